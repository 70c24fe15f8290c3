/*
 * Declares the attribute that the C# compiler looks up by name to record nullable annotations,
 * with one flag byte per type position.
 */
using static System.AttributeTargets;

namespace System.Runtime.CompilerServices
{
	#pragma warning disable IDE1006 // Naming Styles
	[AttributeUsage(Class | Event | Property | Field | Parameter | ReturnValue | GenericParameter, AllowMultiple = false, Inherited = false)]
	internal sealed partial class NullableAttribute : Attribute
	{
		public readonly byte[] NullableFlags;

		public NullableAttribute(byte c)
		{
			// A single byte gives the same nullability to every position in the annotated type.
			NullableFlags = new[] { c };

		}

		public NullableAttribute(byte[] c)
		{
			NullableFlags = c;
		}
	}
	#pragma warning restore IDE1006 // Naming Styles
}
