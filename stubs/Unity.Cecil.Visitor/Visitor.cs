// Stand-in for the outside visitor library Unity.Cecil.Visitor, which can't be had here: walks an
// assembly and calls a hook for each type reference, method reference operand, custom attribute and
// generic parameter, with a Context whose Data is the thing that holds the reference.
using Mono.Cecil;
using Mono.Cecil.Cil;

namespace Unity.Cecil.Visitor
{
	public class Visitor
	{
		protected virtual void Visit(TypeReference typeReference, Context context)
		{
		}

		protected virtual void Visit(MethodReference methodReference, Context context)
		{
		}

		protected virtual void Visit(CustomAttribute customAttribute, Context context)
		{
		}

		protected virtual void Visit(GenericParameter genericParameter, Context context)
		{
		}

		protected void VisitTypeReference(TypeReference typeReference, Context context)
		{
			switch (typeReference)
			{
				case GenericParameter genericParameter:
					Visit(genericParameter, context);
					break;
				case GenericInstanceType genericInstance:
					Visit(typeReference, context);
					foreach (var argument in genericInstance.GenericArguments)
						VisitTypeReference(argument, context.Child(Role.GenericArgument, genericInstance));
					break;
				case ArrayType or ByReferenceType or PointerType:
					VisitTypeReference(((TypeSpecification)typeReference).ElementType, context);
					break;
				default:
					Visit(typeReference, context);
					break;
			}
		}

		public void Visit(AssemblyDefinition assembly)
		{
			var context = new Context(Role.Assembly, assembly);
			VisitAttributes(assembly, context);
			foreach (var module in assembly.Modules)
				foreach (var type in module.GetTypes())
					VisitType(type, context.Child(Role.Type, type));
		}

		void VisitAttributes(ICustomAttributeProvider provider, Context context)
		{
			foreach (var attribute in provider.CustomAttributes)
				Visit(attribute, context.Child(Role.Attribute, provider));
		}

		void VisitGenericParameters(IGenericParameterProvider provider, Context context)
		{
			foreach (var genericParameter in provider.GenericParameters)
				VisitTypeReference(genericParameter, context.Child(Role.GenericParameter, provider));
		}

		void VisitType(TypeDefinition type, Context context)
		{
			VisitAttributes(type, context);
			if (type.BaseType != null)
				VisitTypeReference(type.BaseType, context.Child(Role.BaseType, type));
			foreach (var implementation in type.Interfaces)
				VisitTypeReference(implementation.InterfaceType, context.Child(Role.Interface, implementation));
			VisitGenericParameters(type, context);

			foreach (var field in type.Fields)
			{
				VisitAttributes(field, context);
				VisitTypeReference(field.FieldType, context.Child(Role.FieldType, field));
			}

			foreach (var property in type.Properties)
			{
				VisitAttributes(property, context);
				VisitTypeReference(property.PropertyType, context.Child(Role.PropertyType, property));
			}

			foreach (var method in type.Methods)
				VisitMethod(method, context.Child(Role.Method, method));
		}

		void VisitSignature(MethodReference method, Context context)
		{
			VisitTypeReference(method.ReturnType, context.Child(Role.ReturnType, method.MethodReturnType));
			foreach (var parameter in method.Parameters)
				VisitTypeReference(parameter.ParameterType, context.Child(Role.ParameterType, parameter));
		}

		void VisitMethod(MethodDefinition method, Context context)
		{
			VisitAttributes(method, context);
			foreach (var parameter in method.Parameters)
				VisitAttributes(parameter, context);
			VisitGenericParameters(method, context);
			VisitSignature(method, context);
			if (!method.HasBody)
				return;

			foreach (var variable in method.Body.Variables)
				VisitTypeReference(variable.VariableType, context.Child(Role.LocalVariable, variable));

			foreach (var instruction in method.Body.Instructions)
			{
				switch (instruction.Operand)
				{
					case TypeReference type:
						VisitTypeReference(type, context.Child(Role.TypeInstructionOperand, instruction));
						break;
					case MethodReference called:
						VisitMethodReference(called, context.Child(Role.MethodInstructionOperand, instruction));
						break;
					case FieldReference field:
						var fieldContext = context.Child(Role.FieldInstructionOperand, field);
						VisitTypeReference(field.DeclaringType, fieldContext);
						VisitTypeReference(field.FieldType, fieldContext);
						break;
				}
			}
		}

		void VisitMethodReference(MethodReference method, Context context)
		{
			Visit(method, context);
			VisitTypeReference(method.DeclaringType, context.Child(Role.DeclaringType, method));
			VisitSignature(method, context);
			if (method is GenericInstanceMethod genericInstance)
				foreach (var argument in genericInstance.GenericArguments)
					VisitTypeReference(argument, context.Child(Role.GenericArgument, genericInstance));
		}
	}
}
