using System;
using System.IO;
using System.Linq;
using System.Runtime.Loader;
using AssemblyUpdater;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Xunit;

// Each test compiles a library (without and with the symbol V2) and a client against the first,
// puts the second beside the client, runs the program on it and calls the updated client.
public class UpdaterTests
{
	const string WidgetLibrary = @"
#if V2
namespace New.Space { public class Widget { public string Hello() => ""v2""; } }
#else
namespace Old.Space { public class Widget { public string Hello() => ""v1""; } }
#endif";

	const string WidgetClient = @"
using System.Collections.Generic;
using Old.Space;
public class Mark : System.Attribute { public Mark(System.Type type) { Type = type; } public System.Type Type; public System.Type Other { get; set; } public string Note; }
public class Derived : Widget { }
public class Box<T> where T : Widget { public T Item; }
[Mark(typeof(Widget), Other = typeof(Widget), Note = ""kept"")]
public static class Client
{
	static Widget stored = new Derived();
	static Widget Prop => stored;
	static Widget Pass(Widget widget) => widget;
	public static string Run()
	{
		Widget local = Pass(Prop);
		var list = new List<Widget> { local };
		var box = new Box<Widget> { Item = (Widget)(object)list[0] };
		return box.Item.Hello() + "" "" + typeof(Widget).FullName + "" "" + typeof(Client).GetProperty(""Prop"", (System.Reflection.BindingFlags)40).PropertyType.Name;
	}
	public static string Marked()
	{
		var mark = (Mark)typeof(Client).GetCustomAttributes(false)[0];
		return mark.Type.FullName + ""@"" + mark.Type.Assembly.GetName().Name + "" "" + mark.Other.FullName + "" "" + mark.Note;
	}
}";

	const string GameLibrary = @"
namespace Game
{
	public class Body { }
	public class Actor
	{
		public string Name = ""actor"";
#if !V2
		public string Play(Clip clip, float volume) => ""Actor.Play"";
		public string Mix(Clip clip, int a, int b) => ""Actor.Mix"";
		public Body body => null;
#endif
	}
	public class Clip
	{
#if V2
		public string Play(Actor actor, float volume) => ""Clip.Play("" + actor.Name + "","" + volume + "")"";
		public string Mix(Actor actor, int a, int b) => ""Clip.Mix("" + actor.Name + "","" + a + "","" + b + "")"";
#endif
	}
	public class Component
	{
#if V2
		public T GetComponent<T>() where T : new() => new T();
#else
		public Body body => null;
#endif
	}
	public static class Physics
	{
#if V2
		public static string Cast(int layer) => ""Cast("" + layer + "")"";
#else
		public static string Cast(int layer, string tag, bool all) => ""Cast"";
#endif
	}
}";

	const string GameClient = @"
public static class Client
{
	public static string Retarget() => new Game.Actor().Play(new Game.Clip(), 2f);
	public static string Mix() => new Game.Actor().Mix(new Game.Clip(), 1, 2);
	public static string Cast() => Game.Physics.Cast(7, ""a"", true);
	public static string Body() => new Game.Component().body.GetType().Name;
	public static object ActorBody() => new Game.Actor().body;
}";

	static readonly string[] Platform = ((string)AppContext.GetData("TRUSTED_PLATFORM_ASSEMBLIES")).Split(Path.PathSeparator);
	readonly string dir = Directory.CreateTempSubdirectory().FullName;
	string output;

	void Compile(string name, string source, string path, bool v2, params string[] references)
	{
		var tree = CSharpSyntaxTree.ParseText(source, new CSharpParseOptions(preprocessorSymbols: v2 ? new[] { "V2" } : null));
		var compilation = CSharpCompilation.Create(name, new[] { tree },
			Platform.Concat(references).Select(r => MetadataReference.CreateFromFile(r)),
			new CSharpCompilationOptions(OutputKind.DynamicallyLinkedLibrary));
		Directory.CreateDirectory(Path.GetDirectoryName(path));
		var result = compilation.Emit(path);
		Assert.True(result.Success, string.Join("\n", result.Diagnostics));
	}

	// Returns the client compiled against library `oldName`, with library `newName` (V2) beside it.
	string Client(string library, string client, string oldName, string newName)
	{
		var old = Path.Combine(dir, "old", oldName + ".dll");
		Compile(oldName, library, old, false);
		Compile(newName, library, Path.Combine(dir, newName + ".dll"), true);
		Compile("Client", client, Path.Combine(dir, "Client.dll"), false, old);
		return Path.Combine(dir, "Client.dll");
	}

	int Main(string rules, params string[] args)
	{
		var path = Path.Combine(dir, "rules.txt");
		File.WriteAllText(path, rules);
		var writer = new StringWriter();
		Console.SetOut(writer);
		Console.SetError(writer);
		var code = Program.Main(args.Select(a => a ?? path).ToArray());
		output = writer.ToString();
		return code;
	}

	string Update(string rules, string client)
	{
		var updated = Path.Combine(dir, "out", "Client.dll");
		Assert.True(Main(rules, null, client, updated) == 0, output);
		return updated;
	}

	string MoveWidget(string oldName, string newName)
	{
		var client = Client(WidgetLibrary, WidgetClient, oldName, newName);
		return Update($"MoveToNamespace [{oldName}]Old.Space.Widget -> [{newName}]New.Space", client);
	}

	string Call(string assembly, string method)
	{
		var context = new AssemblyLoadContext(null, isCollectible: true);
		context.Resolving += (c, name) => c.LoadFromAssemblyPath(Path.Combine(dir, name.Name + ".dll"));
		try
		{
			return context.LoadFromAssemblyPath(assembly).GetType("Client").GetMethod(method).Invoke(null, null).ToString();
		}
		finally
		{
			context.Unload();
		}
	}

	[Theory]
	[InlineData("Lib", "Lib")]
	[InlineData("OldLib", "NewLib")]
	public void MovedTypeIsUsedFromItsNewNamespace(string oldName, string newName)
	{
		Assert.Equal("v2 New.Space.Widget Widget", Call(MoveWidget(oldName, newName), "Run"));
	}

	[Theory]
	[InlineData("Lib", "Lib")]
	[InlineData("OldLib", "NewLib")]
	public void AttributeArgumentFollowsMovedType(string oldName, string newName)
	{
		Assert.Equal("New.Space.Widget@" + newName + " New.Space.Widget kept", Call(MoveWidget(oldName, newName), "Marked"));
	}

	[Theory]
	[InlineData("System.String Game.Actor::Play(Game.Clip,System.Single) -> System.String Game.Clip::Play(Game.Actor,System.Single)", "Retarget", "Clip.Play(actor,2)")]
	[InlineData("System.String Game.Actor::Mix(Game.Clip,System.Int32,System.Int32) -> System.String Game.Clip::Mix(Game.Actor,System.Int32,System.Int32)", "Mix", "Clip.Mix(actor,1,2)")]
	[InlineData("System.String Game.Physics::Cast(System.Int32,System.String,System.Boolean) remove 1 2", "Cast", "Cast(7)")]
	[InlineData("Game.Body Game.Component::body", "Body", "Body")]
	public void MemberUpdateRunsAgainstNewLibrary(string rule, string method, string expected)
	{
		var kind = method switch { "Retarget" or "Mix" => "MethodRetarget", "Cast" => "MethodSignatureChange", _ => "PropertyGet" };
		var updated = Update($"{kind} {rule}", Client(GameLibrary, GameClient, "Game", "Game"));
		Assert.Equal(expected, Call(updated, method));
		Assert.Equal(kind == "PropertyGet", output.Contains("Property access to 'Game.Body Game.Component::get_body()'"));
	}

	[Theory]
	[InlineData(false, "MoveToNamespace [Lib]Old.Space.Widget -> [Lib]New.Space", "Update needed.")]
	[InlineData(false, "MoveToNamespace [Lib]Old.Space.Gadget -> [Lib]New.Space", "No update needed.")]
	[InlineData(true, "PropertyGet Game.Body Game.Component::body noforce", "No update needed.")]
	[InlineData(true, "MethodSignatureChange System.String Game.Physics::Cast(System.Int32,System.String,System.Boolean) remove 1 2", "Update needed.")]
	public void VerifyTellsWhetherAnUpdateIsNeededAndWritesNothing(bool game, string rules, string expected)
	{
		var client = game ? Client(GameLibrary, GameClient, "Game", "Game") : Client(WidgetLibrary, WidgetClient, "Lib", "Lib");
		var before = File.ReadAllBytes(client);
		Assert.Equal(0, Main(rules, "--verify", null, client));
		Assert.Equal(expected, output.Trim());
		Assert.Equal(before, File.ReadAllBytes(client));
		Assert.Equal(new[] { client }, Directory.GetFiles(dir, "Client.dll", SearchOption.AllDirectories));
	}

	[Theory]
	[InlineData("# rules\n\nMoveToNamespace Old.Space.Widget -> New.Space", "line 3: not a rule")]
	[InlineData("MethodSignatureChange System.String Game.Physics::Cast(System.Int32,System.String,System.Boolean) remove 0 1", "Failed to resolve method after removing arguments")]
	[InlineData("PropertyGet Game.Body Game.Actor::body", "Cannot find method GetComponent<T>() on Game.Actor")]
	public void FailingRuleOrStepIsReported(string rules, string expected)
	{
		var client = Client(GameLibrary, GameClient, "Game", "Game");
		Assert.Equal(1, Main(rules, null, client, Path.Combine(dir, "out.dll")));
		Assert.Contains(expected, output);
		Assert.False(File.Exists(Path.Combine(dir, "out.dll")));
	}
}
