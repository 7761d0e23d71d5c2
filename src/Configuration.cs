/*
 * Parses a rules file into four lists, one per rule kind, and supplies the spec types that update
 * steps compare with Cecil references. Load trims each line, skips blank and '#' lines, and hands
 * the rest to TryAdd, which tries four anchored patterns in turn and appends to the list of the
 * first that matches. A line no pattern matches stops loading with a FormatException. Member specs
 * match by comparing their rendered text, so a rule only matches a reference whose Cecil-style
 * names are spelled exactly the same.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Mono.Cecil;

namespace APIUpdater.Framework.Configuration
{
	/// <summary>
	/// The update rules, read from a file of one rule a line; blank lines and lines starting with
	/// '#' are skipped.
	/// </summary>
	public class Configuration
	{
		/// <summary>
		/// Requires a bracketed assembly before the type, as in "[Lib]Old.Space.Widget", so both
		/// sides of a MoveToNamespace rule must name an assembly.
		/// </summary>
		const string TypeInAssembly = @"(\[[^\]]+\][^\s\[\]]+)";
		/// <summary>
		/// Matches "ReturnType Declaring.Type::Name(P1,P2)" with no spaces inside the parentheses,
		/// for example "System.String
		/// Game.Physics::Cast(System.Int32,System.String,System.Boolean)".
		/// </summary>
		const string Member = @"(\S+ \S+::[^\s(]+\([^)]*\))";

		public List<MoveToNamespaceConfig> MoveToNamespace { get; } = new List<MoveToNamespaceConfig>();
		public List<MemberReferenceReplacementConfig> MethodRetargets { get; } = new List<MemberReferenceReplacementConfig>();
		public List<MethodSignatureChangeConfig> MethodSignatureChanges { get; } = new List<MethodSignatureChangeConfig>();
		public List<PropertyGetReplacementConfig> PropertiesToReplace { get; } = new List<PropertyGetReplacementConfig>();

		public static Configuration Load(string path)
		{
			var configuration = new Configuration();
			var lines = File.ReadAllLines(path);
			for (var i = 0; i < lines.Length; i++)
			{
				var line = lines[i].Trim();
				if (line.Length > 0 && !line.StartsWith("#") && !configuration.TryAdd(line))
					throw new FormatException($"{path}, line {i + 1}: not a rule: {line}");
			}
			return configuration;
		}

		/// <summary>
		/// For "remove 1 2", the captured " 1 2" splits into [1, 2]. A PropertyGet rule has no
		/// parentheses, and its spec gets an empty parameter list. A trailing " noforce" clears
		/// ForceUpdateRound.
		/// </summary>
		bool TryAdd(string line)
		{
			Match m;
			// The first pattern that matches decides the rule kind. Each pattern is anchored at
			// both ends, so extra text makes the line fail.
			if ((m = Regex.Match(line, $@"^MoveToNamespace {TypeInAssembly} -> {TypeInAssembly}$")).Success)
			{
				// The target names a namespace, not a type: "[NewLib]New.Space" gives assembly
				// "NewLib" and Target "New.Space".
				var target = new TypeReferenceSpec(m.Groups[2].Value);
				MoveToNamespace.Add(new MoveToNamespaceConfig
				{
					Source = new TypeReferenceSpec(m.Groups[1].Value),
					Target = target.FullName,
					NewAssemblyName = new AssemblyNameReference(target.AssemblyName, null)
				});
			}
			else if ((m = Regex.Match(line, $@"^MethodRetarget {Member} -> {Member}$")).Success)
				MethodRetargets.Add(new MemberReferenceReplacementConfig
				{
					Source = MemberReferenceSpec.Parse(m.Groups[1].Value),
					Replacement = MemberReferenceSpec.Parse(m.Groups[2].Value)
				});
			else if ((m = Regex.Match(line, $@"^MethodSignatureChange {Member} remove((?: \d+)+)$")).Success)
				MethodSignatureChanges.Add(new MethodSignatureChangeConfig
				{
					Source = MemberReferenceSpec.Parse(m.Groups[1].Value),
					Removals = m.Groups[2].Value.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(int.Parse).ToList()
				});
			else if ((m = Regex.Match(line, @"^PropertyGet (\S+) (\S+)::(\S+?)( noforce)?$")).Success)
				PropertiesToReplace.Add(new PropertyGetReplacementConfig
				{
					Source = new MemberReferenceSpec(new TypeReferenceSpec(m.Groups[2].Value), m.Groups[3].Value, m.Groups[1].Value),
					ForceUpdateRound = !m.Groups[4].Success
				});
			else
				return false;
			return true;
		}
	}

	public class MoveToNamespaceConfig
	{
		public TypeReferenceSpec Source { get; set; }
		public string Target { get; set; }
		public AssemblyNameReference NewAssemblyName { get; set; }
		/// <summary>
		/// Rules from Load always carry both assembly names, so this is a plain name comparison.
		/// "[Lib]… -&gt; [Lib]…" gives false.
		/// </summary>
		public bool IsInDifferentAssembly => Source.AssemblyName != NewAssemblyName.Name;
	}

	public class MemberReferenceReplacementConfig
	{
		public MemberReferenceSpec Source { get; set; }
		public MemberReferenceSpec Replacement { get; set; }
	}

	public class MethodSignatureChangeConfig
	{
		public MemberReferenceSpec Source { get; set; }

		/// <summary>Zero-based indices of the parameters to drop.</summary>
		public List<int> Removals { get; set; }
	}

	public class PropertyGetReplacementConfig
	{
		public MemberReferenceSpec Source { get; set; }
		/// <summary>
		/// In verify mode, only a rule with this set marks the run as needing an update; "noforce"
		/// rules report "No update needed."
		/// </summary>
		public bool ForceUpdateRound { get; set; }
	}

	/// <summary>
	/// A type by full name, "[Assembly]Namespace.Type" or "Namespace.Type"; without an assembly it
	/// matches the type in any assembly.
	/// </summary>
	public class TypeReferenceSpec
	{
		public TypeReferenceSpec(string spec)
		{
			// "[Lib]Old.Space.Widget" gives AssemblyName "Lib" and FullName "Old.Space.Widget".
			// "Game.Actor" gives a null AssemblyName and "Game.Actor".
			var m = Regex.Match(spec, @"^(?:\[([^\]]+)\])?(.+)$");
			AssemblyName = m.Groups[1].Success ? m.Groups[1].Value : null;
			FullName = m.Groups[2].Value;
		}

		public TypeReferenceSpec(string assemblyName, string fullName)
		{
			AssemblyName = assemblyName;
			FullName = fullName;
		}

		public string AssemblyName { get; }
		public string FullName { get; }

		public bool Matches(TypeReferenceSpec other)
		{
			// The test is one-sided. A null AssemblyName here matches any assembly, but a named
			// spec here does not match an other whose AssemblyName is null.
			return FullName == other.FullName && (AssemblyName == null || AssemblyName == other.AssemblyName);
		}
	}

	/// <summary>
	/// A member in the notation of Cecil's MethodReference.FullName:
	/// "ReturnType Declaring.Type::Name(P1,P2)".
	/// </summary>
	public class MemberReferenceSpec
	{
		readonly List<string> parameters;

		public MemberReferenceSpec(TypeReferenceSpec declaringType, string memberName, string elementType, IEnumerable<string> parameters = null)
		{
			// Only the declaring type's full name is kept, so member specs compare without any
			// assembly.
			DeclaringType = declaringType.FullName;
			MemberName = memberName;
			ElementType = elementType;
			this.parameters = parameters?.ToList() ?? new List<string>();
		}

		public string DeclaringType { get; }
		public string MemberName { get; }

		/// <summary>The return type of a method, the type of a property.</summary>
		public string ElementType { get; }

		public static MemberReferenceSpec Parse(string spec)
		{
			// Callers pass text already matched by the Member pattern. "System.String
			// Game.Actor::Play(Game.Clip,System.Single)" gives return "System.String", type
			// "Game.Actor", name "Play" and parameters ["Game.Clip", "System.Single"]. Empty
			// parentheses give no parameters.
			var m = Regex.Match(spec, @"^(\S+) (\S+)::([^\s(]+)\(([^)]*)\)$");
			var parameters = m.Groups[4].Value.Split(',', StringSplitOptions.RemoveEmptyEntries);
			return new MemberReferenceSpec(new TypeReferenceSpec(m.Groups[2].Value), m.Groups[3].Value, m.Groups[1].Value, parameters);
		}

		public bool Matches(MemberReferenceSpec other)
		{
			// Two specs match only if return type, declaring type, name and ordered parameter list
			// all render to identical text.
			return ToString() == other.ToString();
		}

		public override string ToString()
		{
			return $"{ElementType} {DeclaringType}::{MemberName}({string.Join(",", parameters)})";
		}
	}
}
