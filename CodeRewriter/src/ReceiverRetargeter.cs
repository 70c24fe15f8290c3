#nullable enable
using System;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;

namespace CodeRewriter
{
    /// <summary>
    /// Rewrites helper-expression code to be evaluated against a call-site receiver.
    /// 
    /// Rules:
    /// - Keep locals (and any declaration-scope-only identifiers) as-is
    /// - Rewrite implicit instance members of declaringType -> explicit: receiver.Member
    /// - Replace ThisExpression with the call-site receiver
    /// - Leave member access, static type refs, qualified names untouched
    /// </summary>
    internal class ReceiverRetargeter : CSharpSyntaxRewriter
    {
        private readonly SemanticModel _declModel;
        private readonly INamedTypeSymbol _declaringType;
        private readonly ExpressionSyntax _receiver;

        private ReceiverRetargeter(SemanticModel declModel, INamedTypeSymbol declaringType, ExpressionSyntax receiver)
            : base(visitIntoStructuredTrivia: false)
        {
            _declModel = declModel ?? throw new ArgumentNullException(nameof(declModel));
            _declaringType = declaringType ?? throw new ArgumentNullException(nameof(declaringType));
            // Stored parenthesized and trivia-free, so every later clone binds as one operand,
            // e.g. "a + b" becomes "(a + b).Count".
            _receiver = ParenthesizeIfNeeded((receiver ?? throw new ArgumentNullException(nameof(receiver))).WithoutTrivia());
        }

        // ---- Public entry point ----------------------------------------------

        /// <summary>
        /// Rewrite the given expression so it can be safely inlined against <paramref name="useSiteReceiver"/>.
        /// </summary>
        public static ExpressionSyntax? Retarget(ExpressionSyntax? rhsFromDecl, SemanticModel declModel, INamedTypeSymbol declaringType, ExpressionSyntax useSiteReceiver)
        {
            if (rhsFromDecl is null) return null;
            if (declModel is null) throw new ArgumentNullException(nameof(declModel));
            if (declaringType is null) throw new ArgumentNullException(nameof(declaringType));
            if (useSiteReceiver is null) throw new ArgumentNullException(nameof(useSiteReceiver));

            // Symbols are looked up with declModel, and GetSymbolInfo on a node from another tree
            // would fail or give wrong results.
            if (rhsFromDecl.SyntaxTree != declModel.SyntaxTree)
                throw new InvalidOperationException("rhsFromDecl does not belong to declModel.SyntaxTree.");

            var visitor = new ReceiverRetargeter(declModel, declaringType, useSiteReceiver);
            // Visit returns an expression for an expression input, since this and identifier
            // rewrites still produce expressions.
            var rewritten = (ExpressionSyntax)visitor.Visit(rhsFromDecl);
            // The root keeps its original leading and trailing trivia so the caller can splice it
            // in where the source expression stood.
            return rewritten.WithTriviaFrom(rhsFromDecl);
        }

        // ---- Rewrites ----------------------------------------------------------

        public override SyntaxNode VisitThisExpression(ThisExpressionSyntax node)
            => CloneReceiver().WithTriviaFrom(node);

        public override SyntaxNode? VisitIdentifierName(IdentifierNameSyntax node)
        {
            if (node == null) return null;

            // Only reinterpret nodes that belong to the declaration file
            if (node.SyntaxTree != _declModel.SyntaxTree)
                return node;

            // Unbound identifiers (errors, ambiguity) keep their text and are only descended into.
            var sym = _declModel.GetSymbolInfo(node).Symbol;
            if (sym == null)
                return base.VisitIdentifierName(node);

            // Locals, parameters, types and static members are never given a receiver.
            if (!IsRetargetableInstanceMember(sym))
                return base.VisitIdentifierName(node);

            // Make sure this member belongs to declaringType (not a nested type or others)
            if (!SymbolEqualityComparer.Default.Equals(sym.ContainingType, _declaringType))
                return base.VisitIdentifierName(node);

            // Preserve existing syntactic shapes:
            // - If this identifier is the RHS of a member access (e.g., obj.member), leave as is.
            if (node.Parent is MemberAccessExpressionSyntax mae && mae.Name == node)
                return base.VisitIdentifierName(node);

            // - If this identifier is the name part of a member binding (e.g., ?.member), leave as is.
            if (node.Parent is MemberBindingExpressionSyntax)
                return base.VisitIdentifierName(node);

            // Otherwise, convert implicit instance member: E.g. `Count` -> `(receiver).Count`
            // The parent member access keeps its unchanged left side, because only the right-hand
            // name is skipped above.
            return SyntaxFactory.MemberAccessExpression(
                SyntaxKind.SimpleMemberAccessExpression,
                CloneReceiver(),
                node.WithoutTrivia()
            ).WithTriviaFrom(node);
        }

        // A generic member such as `Get<T>()` gets its receiver like a plain identifier does.
        public override SyntaxNode? VisitGenericName(GenericNameSyntax node)
        {
            var visited = (SimpleNameSyntax)base.VisitGenericName(node)!;
            if (node.SyntaxTree != _declModel.SyntaxTree)
                return visited;
            var sym = _declModel.GetSymbolInfo(node).Symbol;
            if (sym == null || !IsRetargetableInstanceMember(sym) || !SymbolEqualityComparer.Default.Equals(sym.ContainingType, _declaringType)
                || node.Parent is MemberAccessExpressionSyntax mae && mae.Name == node || node.Parent is MemberBindingExpressionSyntax)
                return visited;
            return SyntaxFactory.MemberAccessExpression(SyntaxKind.SimpleMemberAccessExpression, CloneReceiver(), visited.WithoutTrivia()).WithTriviaFrom(node);
        }

        // ---- Helpers -----------------------------------------------------------

        private static bool IsRetargetableInstanceMember(ISymbol symbol)
        {
            if (symbol == null || symbol.IsStatic)
                return false;

            switch (symbol.Kind)
            {
                case SymbolKind.Field:
                case SymbolKind.Property:
                case SymbolKind.Event:
                case SymbolKind.Method:
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Each use needs a fresh node; one node instance placed at several spots would carry the
        /// wrong parent and position.
        /// </summary>
        private ExpressionSyntax CloneReceiver()
        {
            // Re-parse to avoid reusing nodes (cheap & fast)
            return SyntaxFactory.ParseExpression(_receiver.WithoutTrivia().ToString());
        }

        private static ExpressionSyntax ParenthesizeIfNeeded(ExpressionSyntax expr)
        {
            switch (expr)
            {
                // These forms already bind tighter than member access or are self-delimited, so no
                // parentheses are added.
                case ParenthesizedExpressionSyntax _:
                case IdentifierNameSyntax _:
                case LiteralExpressionSyntax _:
                case InvocationExpressionSyntax _:
                case MemberAccessExpressionSyntax _:
                case ElementAccessExpressionSyntax _:
                case TypeOfExpressionSyntax _:
                case DefaultExpressionSyntax _:
                    return expr;
                default:
                    // Also keep nameof(...) unchanged
                    if (IsNameofInvocation(expr))
                        return expr;
                    // Casts, binary, conditional, lambda and other loose expressions get
                    // parentheses so the member access applies to the whole thing.
                    return SyntaxFactory.ParenthesizedExpression(expr);
            }
        }

        /// <summary>
        /// Matched by name only, so a user method called nameof is treated the same way.
        /// </summary>
        private static bool IsNameofInvocation(ExpressionSyntax expr)
        {
            if (expr is InvocationExpressionSyntax inv &&
                inv.Expression is IdentifierNameSyntax id &&
                string.Equals(id.Identifier.ValueText, "nameof", StringComparison.Ordinal))
                return true;
            return false;
        }
    }
}
