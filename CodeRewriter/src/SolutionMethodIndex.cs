/*
 * Carries three lookups built by the caller: method symbol to declaration, signature text to
 * declaration, and method symbol to the semantic model it belongs to.
 */
using System.Collections.Generic;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp.Syntax;

namespace CodeRewriter
{
    // All method declarations across the entire solution, plus a quick lookup table.
    internal sealed class SolutionMethodIndex
    {
        // symbol-keyed lookup
        public Dictionary<IMethodSymbol, MethodDeclarationSyntax> MethodsBySymbol { get; }

        // signature-keyed lookup
        public Dictionary<string, MethodDeclarationSyntax> MethodsBySignature { get; }

        public Dictionary<IMethodSymbol, SemanticModel> SemanticModelBySymbol { get; }

        /// <summary>
        /// Stores the given dictionaries without copying, so later changes to them show through
        /// these properties.
        /// </summary>
        public SolutionMethodIndex(
            Dictionary<IMethodSymbol, MethodDeclarationSyntax> methodsBySymbol,
            Dictionary<string, MethodDeclarationSyntax> methodsBySignature,
            Dictionary<IMethodSymbol, SemanticModel> semanticModelBySymbol)
        {
            MethodsBySymbol = methodsBySymbol;
            MethodsBySignature = methodsBySignature;
            SemanticModelBySymbol = semanticModelBySymbol;
        }
    }
}
