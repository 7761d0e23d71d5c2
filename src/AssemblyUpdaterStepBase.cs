using System;
using System.Collections.Generic;
using System.Linq;
using APIUpdater.Framework.Configuration;
using APIUpdater.Framework.Log;
using APIUpdater.Framework.Util;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Unity.Cecil.Visitor;

namespace AssemblyUpdater.Steps
{
	public class UpdateContext
	{
		public AssemblyDefinition Assembly { get; set; }
		public Configuration Configuration { get; set; }
		public Listener Listener { get; set; }
		public bool VerifyOnly { get; set; }

		/// <summary>Set in verify mode when a step finds something to update.</summary>
		public bool UpdateNeeded { get; set; }
	}

	public interface IPostProcessAssemblyUpdaterStep
	{
		void PostProcess();
	}

	public class AssemblyUpdaterStepBase : Visitor
	{
		protected UpdateContext updateContext;

		/// <summary>Walks the context's assembly, then runs what the step deferred.</summary>
		public void Update(UpdateContext context)
		{
			updateContext = context;
			Visit(context.Assembly);
			(this as IPostProcessAssemblyUpdaterStep)?.PostProcess();
		}

		protected void ApplyUpdateIfNotInVerifyMode(Action update, bool forceUpdateRound = true)
		{
			if (!updateContext.VerifyOnly)
				update();
			else if (forceUpdateRound)
				updateContext.UpdateNeeded = true;
		}
	}

	/// <summary>
	/// Replaces each call that matches a configured source method with the configured method, which is
	/// looked up in the module that defines the source method's declaring type.
	/// </summary>
	public abstract class MemberReferenceReplacer : PostProcessAssemblyUpdaterStepBase
	{
		protected abstract IEnumerable<MemberReferenceReplacementConfig> ConfiguredUpdates { get; }

		protected abstract void ApplyReplacement(
			MethodReference methodReference, MemberReferenceReplacementConfig configuredReplacement,
			Context context, MethodReference replacement, Instruction inst);

		protected override void Visit(MethodReference methodReference, Context context)
		{
			if (context.Role != Role.MethodInstructionOperand)
				return;

			var candidate = methodReference.AsReferenceSpec();
			var config = ConfiguredUpdates.FirstOrDefault(c => c.Source.Matches(candidate));
			if (config == null)
				return;

			var module = methodReference.DeclaringType.Resolve().Module;
			var replacement = module.GetType(config.Replacement.DeclaringType)?.Methods
				.FirstOrDefault(m => config.Replacement.Matches(m.AsReferenceSpec()))
				?? throw new Exception($"Cannot find method {config.Replacement} in {module.Name}");

			ApplyUpdateIfNotInVerifyMode(() => ApplyReplacement(methodReference, config, context, replacement, (Instruction)context.Data));
		}

		protected static MethodBody MethodBodyFrom(Context context)
		{
			return ((MethodDefinition)context.Parent.Data).Body;
		}
	}
}
