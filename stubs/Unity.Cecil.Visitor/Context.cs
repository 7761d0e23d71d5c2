// Stand-in for the outside visitor library Unity.Cecil.Visitor, which can't be had here: the context
// the walk hands to each hook, with the members that the update steps call.
namespace Unity.Cecil.Visitor
{
	public enum Role
	{
		Assembly, Type, Method, Attribute, BaseType, Interface, GenericParameter, GenericParameterConstraint,
		GenericArgument, FieldType, PropertyType, ReturnType, ParameterType, LocalVariable, DeclaringType,
		TypeInstructionOperand, MethodInstructionOperand, FieldInstructionOperand
	}

	public class Context
	{
		public Context(Role role, object data, Context parent = null)
		{
			Role = role;
			Data = data;
			Parent = parent;
		}

		public Role Role { get; }

		/// <summary>The thing that holds the reference being visited.</summary>
		public object Data { get; }

		public Context Parent { get; }

		public Context Child(Role role, object data)
		{
			return new Context(role, data, this);
		}

		public Context GenericParameter(Mono.Cecil.GenericParameter genericParameter)
		{
			return Child(Role.GenericParameterConstraint, genericParameter);
		}
	}
}
