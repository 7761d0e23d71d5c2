/*
 * Rewrites an instance call so that its first argument becomes the receiver of a configured
 * replacement method and the old receiver becomes the first argument. A queued post-processor
 * stores the stack values into new locals, using stloc inserted before the call. It then reloads
 * them in the new order and points the call at the imported replacement.
 */
using System;
using System.Linq;
using APIUpdater.Framework.Configuration;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Mono.Cecil.Rocks;
using Unity.Cecil.Visitor;

namespace AssemblyUpdater.Steps
{
	public class MethodRetargeter : MemberReferenceReplacer
	{
		protected override System.Collections.Generic.IEnumerable<MemberReferenceReplacementConfig> ConfiguredUpdates
		{
			get { return updateContext.Configuration.MethodRetargets; }
		}

		protected override void ApplyReplacement(
			MethodReference methodReference, MemberReferenceReplacementConfig configuredReplacement,
			Context context, MethodReference replacement, Instruction inst)
		{
			PostProcessors.Add(() =>
			{
				var body = MethodBodyFrom(context);

				var definition = replacement.Resolve();

				// The call is rewritten only when the original has an instance receiver and the
				// replacement is also an instance method; otherwise the queued action leaves the
				// call as it is.
				if (!methodReference.HasThis || definition.IsStatic)
					return;

				var il = body.GetILProcessor();

				// pop arguments and store in variables
				var paramVariables = PopArgumentsFromStack(methodReference, inst, il);

				// pop call target (this instance) from stack
				var thisPopLoc = PopCallTargetReferenceFromStack(methodReference, inst, il);

				// reload target
				il.InsertBefore(inst, il.Create(OpCodes.Ldloc, paramVariables[paramVariables.Count - 1]));
				// The reload order puts the first argument first, as the new target, then the old
				// target, then the remaining arguments in their order.
				il.InsertBefore(inst, il.Create(OpCodes.Ldloc, thisPopLoc));
				// Example: for a.M(x, y), the stores leave y in paramVariables[0], x in
				// paramVariables[1] and a in the target local, so the loads emit x, a, y, which
				// gives x.M'(a, y).
				for (var i = paramVariables.Count - 2; i >= 0; i--)
					il.InsertBefore(inst, il.Create(OpCodes.Ldloc, paramVariables[i]));
				inst.Operand = updateContext.Assembly.MainModule.ImportReference(replacement);
			});
		}

		static VariableDefinition PopCallTargetReferenceFromStack(MethodReference methodReference, Instruction inst, ILProcessor il)
		{
			return PopFromStackStoringInLocalVar(
				methodReference.DeclaringType,
				inst,
				il,
				varName: "newTarget"
				);
		}

		/// <summary>
		/// Pops in reverse parameter order because the last argument is on top of the stack; the
		/// returned list therefore ends with the first parameter.
		/// </summary>
		static System.Collections.Generic.List<VariableDefinition> PopArgumentsFromStack(MethodReference methodReference, Instruction inst, ILProcessor il)
		{
			var variableDefinitions = new System.Collections.Generic.List<VariableDefinition>();
			// pop/store parameters from stack to variables
			foreach (var methodParam in methodReference.Parameters.Reverse())
			{
				var paramType = methodParam.ParameterType;
				var paramVariable = PopFromStackStoringInLocalVar(paramType, inst, il);
				variableDefinitions.Add(paramVariable);
			}
			return variableDefinitions;
		}

		/// <summary>
		/// Stores are inserted just before the call in the order they are requested, so each one
		/// pops whatever is then on top of the stack.
		/// </summary>
		static VariableDefinition PopFromStackStoringInLocalVar(TypeReference variableType, Instruction insertionPoint, ILProcessor il, string varName = null)
		{
			var variableDefinition = new VariableDefinition(variableType);
			il.Body.Variables.Add(variableDefinition);

			// store params in variables
			il.InsertBefore(insertionPoint, il.Create(OpCodes.Stloc, variableDefinition));

			return variableDefinition;
		}
	}
}
