/*
 * Turns Cecil type and method references into specs whose text has the same form as rule lines,
 * and copies method references.
 */
using System.Linq;
using APIUpdater.Framework.Configuration;
using Mono.Cecil;

namespace APIUpdater.Framework.Util
{
	public static class ReferenceExtensions
	{
		public static TypeReferenceSpec AsReferenceSpec(this TypeReference type)
		{
			var scope = type.Scope;
			// A type defined in the module being read takes that module's assembly name. A type
			// from a referenced assembly takes the referenced name. Any other scope gives null.
			var assemblyName = scope is ModuleDefinition module ? module.Assembly.Name.Name : (scope as AssemblyNameReference)?.Name;
			return new TypeReferenceSpec(assemblyName, type.FullName);
		}

		public static MemberReferenceSpec AsReferenceSpec(this MethodReference method)
		{
			return new MemberReferenceSpec(
				method.DeclaringType.AsReferenceSpec(),
				method.Name,
				method.ReturnType.FullName,
				method.Parameters.Select(p => p.ParameterType.FullName));
		}

		/// <summary>A new reference to the same method, with a copy of each parameter.</summary>
		public static MethodReference Clone(this MethodReference method)
		{
			// Each parameter becomes a new ParameterDefinition, so callers can edit the clone's
			// parameter list without touching the original.
			var clone = new MethodReference(method.Name, method.ReturnType, method.DeclaringType)
			{
				HasThis = method.HasThis,
				ExplicitThis = method.ExplicitThis,
				CallingConvention = method.CallingConvention
			};
			foreach (var parameter in method.Parameters)
				clone.Parameters.Add(new ParameterDefinition(parameter.Name, parameter.Attributes, parameter.ParameterType));
			return clone;
		}
	}
}
