#if !CODEREWRITER_ALONE
namespace Microsoft.CodeAnalysis
{
	internal sealed class EmbeddedAttribute : System.Attribute { }
}
#endif
