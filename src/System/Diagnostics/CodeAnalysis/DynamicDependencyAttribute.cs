/*
 * Attribute that records a Type together with a set of member kinds; the constructor stores both
 * and the two properties only read them back.
 */
namespace System.Diagnostics.CodeAnalysis
{
	internal class DynamicDependencyAttribute : Attribute
	{
		private DynamicallyAccessedMemberTypes _MemberTypes;
		private Type _Type;

		public DynamicDependencyAttribute(DynamicallyAccessedMemberTypes MemberType, Type Type)
		{
			_MemberTypes = MemberType;
			_Type = Type;
		}

		public Type Type { get => _Type; }

		public DynamicallyAccessedMemberTypes MemberType { get => _MemberTypes; }
	}
}
