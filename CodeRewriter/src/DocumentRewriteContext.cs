using System.Collections.Generic;
using Microsoft.CodeAnalysis;

namespace CodeRewriter
{
    // One class in one document whose affected methods must be rewritten together.
    internal sealed class DocumentRewriteContext
    {
        public DocumentId DocumentId { get; set; }

        // Nesting path of the class, as GetContainingTypeKey builds it.
        public string TypeKey { get; set; }

        public List<string> MethodSignatureKeys { get; set; }
    }
}
