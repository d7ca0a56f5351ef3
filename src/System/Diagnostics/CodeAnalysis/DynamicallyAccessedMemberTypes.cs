namespace System.Diagnostics.CodeAnalysis
{
	/// <summary>
	/// Flag values combine with bitwise OR. PublicConstructors already contains
	/// PublicParameterlessConstructor, so testing for it also matches the parameterless bit. All is
	/// the complement of zero, so every bit is set, including bits no named member uses.
	/// </summary>
	[Flags]
	internal enum DynamicallyAccessedMemberTypes
	{
		/// <summary>
		/// No members, values MUST NOT be referenced via reflection APIs
		/// </summary>
		None = 0,

		/// <summary>
		/// All members, values MUST be referenced via reflection APIs
		/// </summary>
		All = ~None,

		/// <summary>
		/// Corresponds to parameterless public constructors
		/// </summary>
		PublicParameterlessConstructor = 0x0001,

		/// <summary>
		/// Corresponds to all public constructors.
		///
		/// When applied on an Interface, its assumed that all implementations have a public default constructor
		/// </summary>
		PublicConstructors = 0x0002 | PublicParameterlessConstructor,

		/// <summary>
		/// Corresponds to all non-public constructors
		/// </summary>
		NonPublicConstructors = 0x0004,

		/// <summary>
		/// Corresponds to all public methods
		/// </summary>
		PublicMethods = 0x0008,

		/// <summary>
		/// Corresponds to all non-public methods
		/// </summary>
		NonPublicMethods = 0x0010,

		/// <summary>
		/// Corresponds to all public fields
		/// </summary>
		PublicFields = 0x0020,

		/// <summary>
		///  Corresponds to all non-public fields
		/// </summary>
		NonPublicFields = 0x0040,

		/// <summary>
		/// Corresponds to all public nested types
		/// </summary>
		PublicNestedTypes = 0x0080,

		/// <summary>
		/// Corresponds to all non-public nested types
		/// </summary>
		NonPublicNestedTypes = 0x0100,

		/// <summary>
		/// Corresponds to all public properties
		/// </summary>
		PublicProperties = 0x0200,

		/// <summary>
		/// Corresponds to all non-public properties
		/// </summary>
		NonPublicProperties = 0x0400,

		/// <summary>
		/// Corresponds to all public events
		/// </summary>
		PublicEvents = 0x0800,

		/// <summary>
		/// Corresponds to all non-public events
		/// </summary>
		NonPublicEvents = 0x1000,

		/// <summary>
		/// All interfaces implemented by the type.
		/// </summary>
		Interfaces = 0x2000,
	}
}
