/*
 * Declares the attribute that the C# compiler uses to give a default nullability flag to the
 * members of a type or method that carry no NullableAttribute of their own.
 */
using static System.AttributeTargets;

namespace System.Runtime.CompilerServices
{
	#pragma warning disable IDE1006 // Naming Styles
	[AttributeUsage(Class | Struct | Method | Interface | AttributeTargets.Delegate, AllowMultiple = false, Inherited = false)]
	internal sealed partial class NullableContextAttribute : Attribute
	{
		public readonly byte Flag;

		public NullableContextAttribute(byte c)
		{
			Flag = c;
		}
	}
	#pragma warning restore IDE1006 // Naming Styles
}
