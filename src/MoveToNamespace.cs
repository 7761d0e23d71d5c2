/*
 * Moves type references matched by the configuration into a new namespace, and for rules marked as
 * crossing assemblies also into another assembly. A same-assembly move just changes the namespace
 * during the visit. A cross-assembly move is queued; at post-processing it imports a reference
 * from the target assembly and adds an assembly reference if needed. It then picks where to swap
 * the reference in from the kind of object in context.Data, matching by metadata token. Custom
 * attributes holding matched types are replaced whole, and generic parameters are guarded against
 * revisiting.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using APIUpdater.Framework.Configuration;
using APIUpdater.Framework.Util;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Unity.Cecil.Visitor;

namespace AssemblyUpdater.Steps
{
	public class MoveToNamespace : PostProcessAssemblyUpdaterStepBase
	{
		/// <summary>
		/// Hash codes of generic parameters whose visit is still in progress; a parameter whose
		/// constraints lead back to itself is skipped instead of being visited again.
		/// </summary>
		Stack<long> visitedGenericParameterHashes = new Stack<long>();

		protected override void Visit(TypeReference typeReference, Context context)
		{
			base.Visit(typeReference, context);

			if (typeReference.IsDefinition)
				return;

			var other = typeReference.AsReferenceSpec();
			var config = updateContext.Configuration.MoveToNamespace.FirstOrDefault(cfg => cfg.Source.Matches(other));
			if (config == null)
				return;

			if (config.IsInDifferentAssembly)
			{
				// Deferred to post-processing, so the object holding the reference is changed
				// later rather than during this visit.
				PostProcessors.Add(() =>
				{
					ApplyUpdateIfNotInVerifyMode(() => UpdateTypeReference(typeReference, config, context));
				});
			}
			else
			{
				// This case is way easier, because we basically only have to update the
				// namespace of the TypeReference. No further references have to be
				// updated.
				ApplyUpdateIfNotInVerifyMode(() =>
				{
					typeReference.Namespace = config.Target;
				});
			}
		}

		void UpdateTypeReference(TypeReference typeReference, MoveToNamespaceConfig config, Context context)
		{
			TypeReference updatedTypeReference = UpdatedTypeReferenceFor(typeReference, config);

			AddReferenceIfRequired(updateContext.Assembly.MainModule.AssemblyResolver.Resolve(config.NewAssemblyName).Name);

			// Handlers run in this order, and the first one that returns true stops the chain;
			// each one first checks whether context.Data is the kind of object it handles.
			if (HandleReferenceInInstruction(typeReference, updatedTypeReference, context))
				return;

			if (HandleReferenceInGenericParameterConstraint(typeReference, context, updatedTypeReference))
				return;

			if (HandleReferenceInTypeDefinition(updatedTypeReference, context))
				return;

			// This handler updates a matching return type but returns false in every case, so the
			// checks below still run afterwards.
			if (HandleReferenceInMethodReturnType(typeReference, updatedTypeReference, context))
				return;

			if (HandleReferenceInMethodReference(typeReference, updatedTypeReference, context))
				return;

			if (HandleReferenceInParameter(typeReference, updatedTypeReference, context))
				return;

			if (HandleReferenceInFieldReference(typeReference, updatedTypeReference, context))
				return;

			if (HandleReferenceInLocalVariableDeclaration(typeReference, updatedTypeReference, context))
				return;

			if (HandleReferenceInGenericInstance(typeReference, updatedTypeReference, context.Data))
				return;

			HandleReferenceInPropertyReference(typeReference, updatedTypeReference, context);
		}

		bool HandleReferenceInInstruction(TypeReference originalTypeReference, TypeReference updatedTypeReference, Context context)
		{
			var instruction = context.Data as Instruction;
			if (instruction == null)
				return false;

			var ot = instruction.Operand as TypeReference;
			if (ot == null || ot.MetadataToken != originalTypeReference.MetadataToken)
				return false;

			instruction.Operand = updatedTypeReference;
			return true;
		}

		TypeReference UpdatedTypeReferenceFor(TypeReference typeReference, MoveToNamespaceConfig config)
		{
			var newAssembly = updateContext.Assembly.MainModule.AssemblyResolver.Resolve(config.NewAssemblyName);
			// Builds a reference with the configured namespace and the original type name, scoped
			// to the target assembly's main module, then imports it so the updated module can use
			// it.
			var updatedTypeReference = new TypeReference(config.Target, typeReference.Name, newAssembly.MainModule, newAssembly.MainModule);
			return updateContext.Assembly.MainModule.ImportReference(updatedTypeReference);
		}

		static bool HandleReferenceInGenericParameterConstraint(TypeReference originalTypeReference, Context context, TypeReference updatedTypeReference)
		{
			var parameter = context.Data as GenericParameter;
			if (parameter == null)
				return false;

			// Every constraint with a matching token is replaced; true is returned even when none
			// matched, which still ends the handler chain.
			for (var i = 0; i < parameter.Constraints.Count; i++)
			{
				var c = parameter.Constraints[i];
				if (c.ConstraintType.MetadataToken != originalTypeReference.MetadataToken)
				{
					continue;
				}
				parameter.Constraints[i].ConstraintType = updatedTypeReference;
			}
			return true;
		}

		bool HandleReferenceInPropertyReference(TypeReference typeReference, TypeReference updatedTypeReference, Context context)
		{
			var propertyReference = context.Data as PropertyReference;
			if (propertyReference == null)
				return false;

			// Property type and declaring type are checked independently, so a property whose type
			// is its own declaring type gets both updated.
			if (propertyReference.PropertyType.MetadataToken == typeReference.MetadataToken)
				propertyReference.PropertyType = updatedTypeReference;

			if (propertyReference.DeclaringType.MetadataToken == typeReference.MetadataToken)
				propertyReference.DeclaringType = updatedTypeReference;

			return true;
		}

		bool HandleReferenceInTypeDefinition(TypeReference updatedTypeReference, Context context)
		{
			var typeDefinition = context.Data as TypeDefinition;
			if (typeDefinition == null)
				return false;

			// Sets the base type without comparing tokens, so any TypeDefinition context gets the
			// moved type as its base; ParameterReference below is likewise updated
			// unconditionally.
			typeDefinition.BaseType = updatedTypeReference;
			return true;
		}

		bool HandleReferenceInGenericInstance(TypeReference typeReference, TypeReference updatedTypeReference, object referencer)
		{
			var referencerAsGenericInstance = referencer as IGenericInstance;
			if (referencerAsGenericInstance == null)
				return false;

			var genericArguments = referencerAsGenericInstance.GenericArguments;
			// Every generic argument with a matching token is replaced in place; true is returned
			// for any generic instance, whether or not anything changed.
			for (var j = 0; j < genericArguments.Count; j++)
			{
				if (genericArguments[j].MetadataToken == typeReference.MetadataToken)
					genericArguments[j] = updatedTypeReference;
			}
			return true;
		}

		bool HandleReferenceInParameter(TypeReference typeReference, TypeReference updatedTypeReference, Context context)
		{
			var parameterReference = context.Data as ParameterReference;
			if (parameterReference == null)
				return false;

			parameterReference.ParameterType = updatedTypeReference;
			return true;
		}

		bool HandleReferenceInLocalVariableDeclaration(TypeReference originalTypeReference, TypeReference updatedTypeReference, Context context)
		{
			var variableReference = context.Data as VariableReference;
			if (variableReference == null)
				return false;

			// Handle non-generic references
			if (variableReference.VariableType.MetadataToken == originalTypeReference.MetadataToken)
				variableReference.VariableType = updatedTypeReference;

			// Also covers variables of a generic instance type, such as List<Moved>, by replacing
			// matching generic arguments; the result is ignored.
			HandleReferenceInGenericInstance(originalTypeReference, updatedTypeReference, variableReference.VariableType);

			return true;
		}

		static bool HandleReferenceInMethodReturnType(TypeReference originalTypeReference, TypeReference updatedTypeReference, Context context)
		{
			var returnType = context.Data as MethodReturnType;
			if (returnType == null)
				return false;

			if (returnType.ReturnType.MetadataToken == originalTypeReference.MetadataToken)
				returnType.ReturnType = updatedTypeReference;

			return false;
		}

		bool HandleReferenceInFieldReference(TypeReference originalTypeReference, TypeReference updatedTypeReference, Context context)
		{
			var field = context.Data as FieldReference;
			if (field == null)
				return false;

			// Declaring type is checked first; when it matches, the field type is not examined, so
			// a field whose declaring type and field type both match gets only its declaring type
			// updated.
			if (field.DeclaringType.MetadataToken == originalTypeReference.MetadataToken)
			{
				field.DeclaringType = updatedTypeReference;
				return true;
			}

			if (field.FieldType.MetadataToken == originalTypeReference.MetadataToken)
			{
				field.FieldType = updatedTypeReference;
				return true;
			}

			return false;
		}

		bool HandleReferenceInMethodReference(TypeReference originalTypeReference, TypeReference updatedTypeReference, Context context)
		{
			var method = context.Data as MethodReference;
			if (method == null)
				return false;

			if (method.DeclaringType.MetadataToken == originalTypeReference.MetadataToken)
				method.DeclaringType = updatedTypeReference;

			// Runs for every method reference, so a generic method instance with the moved type as
			// a generic argument is updated too; true is returned regardless.
			HandleReferenceInGenericInstance(originalTypeReference, updatedTypeReference, method);

			return true;
		}

		void AddReferenceIfRequired(AssemblyNameDefinition assemblyName)
		{
			// Compared by full name, so an existing reference to the same assembly identity
			// prevents a duplicate entry.
			if (updateContext.Assembly.MainModule.AssemblyReferences.Any(an => an.FullName == assemblyName.FullName))
				return;

			updateContext.Assembly.MainModule.AssemblyReferences.Add(assemblyName);
		}

		protected override void Visit(CustomAttribute customAttribute, Context context)
		{
			var armed = false;
			// A copy is built in which matched arguments are replaced; unchanged constructor
			// arguments, named properties and all fields are carried over as they are.
			var newCustomAttr = new CustomAttribute(customAttribute.Constructor);
			for (var i = 0; i < customAttribute.ConstructorArguments.Count; i++)
			{
				var newArgument = HandleCustomAttribute(customAttribute.ConstructorArguments[i]);
				if (newArgument == null)
				{
					newCustomAttr.ConstructorArguments.Add(customAttribute.ConstructorArguments[i]);
					continue;
				}

				armed = true;
				newCustomAttr.ConstructorArguments.Add(newArgument.Value);
			}

			for (var j = 0; j < customAttribute.Properties.Count; j++)
			{
				var property = customAttribute.Properties[j];
				var newArgument = HandleCustomAttribute(property.Argument);
				if (newArgument != null)
				{
					property = new CustomAttributeNamedArgument(customAttribute.Properties[j].Name, newArgument.Value);
					armed = true;
				}
				newCustomAttr.Properties.Add(property);
			}
			foreach (var field in customAttribute.Fields)
				newCustomAttr.Fields.Add(field);
			if (!armed)
				return;

			PostProcessors.Add(() =>
			{
				ApplyUpdateIfNotInVerifyMode(() =>
				{
					// Removes the original and appends the copy, so the rewritten attribute ends
					// up last in the provider's attribute list.
					var provider = (ICustomAttributeProvider)context.Data;
					provider.CustomAttributes.Remove(customAttribute);
					provider.CustomAttributes.Add(newCustomAttr);
				});
			});
		}

		CustomAttributeArgument? HandleCustomAttribute(CustomAttributeArgument argument)
		{
			var typeRef = argument.Value as TypeReference;
			if (typeRef == null)
				return null;

			var other = typeRef.AsReferenceSpec();
			var config = updateContext.Configuration.MoveToNamespace.FirstOrDefault(cfg => cfg.Source.Matches(other));
			if (config == null)
				return null;

			// Always builds the reference in the configured new assembly, whatever
			// IsInDifferentAssembly says, and adds no assembly reference here.
			var updatedTypeReference = UpdatedTypeReferenceFor(typeRef, config);
			// The new argument keeps the original argument's type and its value is the updated type
			// reference.
			return new CustomAttributeArgument(argument.Type, updatedTypeReference);
		}

		protected override void Visit(GenericParameter genericParameter, Context context)
		{
			// Returning here stops endless recursion when a constraint refers back to the
			// parameter, for example T constrained to a generic interface of T.
			if (visitedGenericParameterHashes.Contains(genericParameter.GetHashCode()))
				return;

			visitedGenericParameterHashes.Push(genericParameter.GetHashCode());

			// Handle constraints with base visitor call
			base.Visit(genericParameter, context);

			foreach (var constraint in genericParameter.Constraints)
			{
				VisitTypeReference(constraint.ConstraintType, context.GenericParameter(genericParameter));
			}

			// Popped only after the constraints, so the parameter counts as in progress for the
			// whole nested walk.
			visitedGenericParameterHashes.Pop();
		}
	}
}
