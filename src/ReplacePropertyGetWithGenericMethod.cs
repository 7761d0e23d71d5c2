/*
 * Replaces calls to configured property getters with a call to the declaring type's generic
 * GetComponent method, instantiated with the getter's return type. The visited instruction's
 * operand is swapped at once rather than deferred, and each replacement is logged at verbose
 * level.
 */
using System;
using System.Linq;
using APIUpdater.Framework.Configuration;
using APIUpdater.Framework.Util;
using Mono.Cecil;

namespace AssemblyUpdater.Steps
{
	public class ReplacePropertyGetWithGenericMethod : AssemblyUpdaterStepBase
	{
		protected override void Visit(MethodReference methodReference, Unity.Cecil.Visitor.Context context)
		{
			var other = methodReference.AsReferenceSpec();
			// A getter matches through a spec built from the rule's declaring type, the name get_
			// plus the member name, and its element type; SingleOrDefault throws if more than one
			// rule matches.
			var config = updateContext.Configuration.PropertiesToReplace.SingleOrDefault(c => MemberToReplaceFor(c, "get_" + c.Source.MemberName).Matches(other));
			if (config == null)
				return;

			ApplyUpdateIfNotInVerifyMode(() =>
			{
				var instruction = (Mono.Cecil.Cil.Instruction)context.Data;
				instruction.Operand = updateContext.Assembly.MainModule.ImportReference(GetGetComponentMethodFor(methodReference));

				var methodDef = (MethodDefinition)context.Parent.Data; 
				updateContext.Listener.Log(APIUpdater.Framework.Log.LogLevel.Verbose, "Property access to '{0}' in '{1}' replaced with '{2}'.", methodReference.FullName, methodDef.FullName, instruction.Operand);
			}, config.ForceUpdateRound);
		}

		GenericInstanceMethod GetGetComponentMethodFor(MethodReference originalMethod)
		{
			var correspondingType = originalMethod.DeclaringType.Resolve();
			// Only methods declared directly on the resolved type are searched; for a getter
			// returning type X, the result is GetComponent<X>.
			var getComponentMethod = correspondingType.Methods.SingleOrDefault(m => m.Name == "GetComponent" && m.HasGenericParameters);
			if (getComponentMethod == null)
			{
				throw new Exception("Cannot find method GetComponent<T>() on " + correspondingType.FullName);
			}
			var method = new GenericInstanceMethod(getComponentMethod);
			method.GenericArguments.Add(originalMethod.ReturnType);

			return method;
		}

		static MemberReferenceSpec MemberToReplaceFor(PropertyGetReplacementConfig config, string propertyGetterMethod)
		{
			return new MemberReferenceSpec(
				new TypeReferenceSpec(config.Source.DeclaringType),
				propertyGetterMethod,
				config.Source.ElementType);
		}
	}
}
