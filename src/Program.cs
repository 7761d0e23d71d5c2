/*
 * Takes either "rules assembly output" or "--verify rules assembly". It loads the rules, reads the
 * assembly with a resolver, and runs four steps in a fixed order over one shared UpdateContext. It
 * then reports whether an update is needed or writes the result. Any exception is printed as its
 * message, with exit code 1.
 */
using System;
using System.IO;
using APIUpdater.Framework.Configuration;
using APIUpdater.Framework.Log;
using AssemblyUpdater.Steps;
using Mono.Cecil;

namespace AssemblyUpdater
{
	public static class Program
	{
		const string Usage = "usage: AssemblyUpdater <rules> <assembly> <output>\n       AssemblyUpdater --verify <rules> <assembly>";

		public static int Main(string[] args)
		{
			// With three arguments, verify mode is chosen only when the first is "--verify".
			// Otherwise the three are taken positionally.
			var verify = args.Length == 3 && args[0] == "--verify";
			if (args.Length != 3)
			{
				Console.Error.WriteLine(Usage);
				return 1;
			}

			var rules = verify ? args[1] : args[0];
			var input = verify ? args[2] : args[1];
			try
			{
				var configuration = Configuration.Load(rules);
				using var resolver = new DefaultAssemblyResolver();
				// Lets Cecil resolve libraries placed beside the input assembly, and also the
				// runtime's own assemblies.
				resolver.AddSearchDirectory(Path.GetDirectoryName(Path.GetFullPath(input)));
				resolver.AddSearchDirectory(Path.GetDirectoryName(typeof(object).Assembly.Location));
				using var assembly = AssemblyDefinition.ReadAssembly(input, new ReaderParameters { AssemblyResolver = resolver });

				var context = new UpdateContext { Assembly = assembly, Configuration = configuration, Listener = new Listener(), VerifyOnly = verify };
				// All steps share one context, so UpdateNeeded accumulates across them, and each
				// step walks the assembly as earlier steps left it.
				var steps = new AssemblyUpdaterStepBase[] { new MoveToNamespace(), new MethodRetargeter(), new MethodSignatureChanger(), new ReplacePropertyGetWithGenericMethod() };
				foreach (var step in steps)
					step.Update(context);

				if (verify)
					Console.WriteLine(context.UpdateNeeded ? "Update needed." : "No update needed.");
				else
				{
					// The output is written only after every step has finished, so a failing rule
					// or step leaves no output file.
					Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(args[2])));
					assembly.Write(args[2]);
				}
				return 0;
			}
			catch (Exception e)
			{
				Console.Error.WriteLine(e.Message);
				return 1;
			}
		}
	}
}
