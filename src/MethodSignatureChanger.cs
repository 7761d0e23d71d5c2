using System;
using System.Linq;
using APIUpdater.Framework.Util;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Unity.Cecil.Visitor;

namespace AssemblyUpdater.Steps
{
	class MethodSignatureChanger : PostProcessAssemblyUpdaterStepBase
	{
		protected override void Visit(MethodReference methodReference, Context context)
		{
			if (context.Role != Role.MethodInstructionOperand)
				return;

			var candidate = methodReference.AsReferenceSpec();

			// SingleOrDefault throws if more than one configured change matches the same call.
			var config = updateContext.Configuration.MethodSignatureChanges.SingleOrDefault(c => c.Source.Matches(candidate));
			if (config == null)
				return;

			var ilCall = (Instruction)context.Data;
			if (ilCall.OpCode.Code != Code.Call
					&& ilCall.OpCode.Code != Code.Calli
					&& ilCall.OpCode.Code != Code.Callvirt) return;

			PostProcessors.Add(() => ApplyUpdateIfNotInVerifyMode(() =>
			{
				var updatedMethodReference = methodReference.Clone();
				// Removals are applied from the highest index down, so removing one parameter does
				// not shift the indices still to be removed; for example, [0, 2] removes 2 and
				// then 0.
				var removalsRemaining = config.Removals
					.OrderBy(i => i)
					.Reverse()
					.ToList();

				foreach (var removal in removalsRemaining)
				{
					updatedMethodReference.Parameters.RemoveAt(removal);
				}

				var body = ((MethodDefinition)context.Parent.Data).Body;
				var il = body.GetILProcessor();

				var remainingParameters = new System.Collections.Generic.List<VariableDefinition>();
				// store all params in order in variables
				for (var index = methodReference.Parameters.Count - 1; index >= 0; index--)
				{
					var methodParam = methodReference.Parameters[index];
					var paramType = methodParam.ParameterType;
					var paramVariable = new VariableDefinition(paramType);
					body.Variables.Add(paramVariable);
					il.InsertBefore(ilCall, il.Create(OpCodes.Stloc, paramVariable));

					// if this is a parameter that was to be removed, don't reload it for the new call
					if (!removalsRemaining.Remove(index))
					{
						remainingParameters.Add(paramVariable);
					}
				}

				// reload the parameter values from variables for the new call
				foreach (var remainingParameter in remainingParameters.AsEnumerable().Reverse())
				{
					il.InsertBefore(ilCall, il.Create(OpCodes.Ldloc, remainingParameter));
				}

				// The reference without the removed parameters must resolve, or the call would
				// point to a method that does not exist.
				var resolved = updatedMethodReference.Resolve();

				// assumption: if the method reference can't be resolved, then the method
				// wasn't found by signature.
				if (resolved == null)
				{
					throw new Exception($"Failed to resolve method after removing arguments. Original: {methodReference}, Updated: {updatedMethodReference}");
				}

				ilCall.Operand = updatedMethodReference;
			}));
		}
	}
}
