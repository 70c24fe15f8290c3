namespace CodeRewriter
{
    using Microsoft.CodeAnalysis;
    using Microsoft.CodeAnalysis.CSharp;
    using Microsoft.CodeAnalysis.CSharp.Syntax;
    using Microsoft.CodeAnalysis.Editing;
    using Microsoft.CodeAnalysis.FindSymbols;
    using Microsoft.CodeAnalysis.Text;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;

    internal class Inliner
    {
        // Input:
        //  solution = current solution
        //  declDocId = DocumentId of the document holding the declaration
        //  declAnnotation = annotation marking the declaration
        //  rhsAnnotation = annotation marking the RHS source
        public static async Task<Solution> InlineMemberEverywhereAsync(
            Solution solution,
            DocumentId declDocId,
            SyntaxAnnotation declAnnotation,
            SyntaxAnnotation rhsAnnotation,
            CancellationToken ct)
        {
            var declCtx = await ResolveDeclarationContextAsync(
                solution,
                declDocId,
                declAnnotation,
                rhsAnnotation,
                ct).ConfigureAwait(false);

            var refs = await SymbolFinder.FindReferencesAsync(
                declCtx.Symbol,
                solution,
                cancellationToken: ct).ConfigureAwait(false);

            // Paths are collected from the original references before any edit, so each C# file
            // holding a reference is visited once. Case is ignored because the same file can be
            // reported with different casing, and references without a file path are dropped.
            var changedPaths = refs
                .SelectMany(r => r.Locations)
                .Where(l => l.Document.Project.Language == "C#")
                .Select(l => l.Document.FilePath)
                .Where(p => !string.IsNullOrEmpty(p))
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            // The declaration and its writes stay until every read is inlined: the reference spans
            // belong to this tree, and FieldAnalyzer removes both afterwards by their annotations.
            var currentSolution = solution;

            foreach (var path in changedPaths)
            {
                // The document is looked up again in currentSolution by path, so each file is
                // rewritten on top of the edits already made. Only the first document id for a
                // path is used, so linked documents sharing one file get a single rewrite.
                var doc = currentSolution.GetDocument(currentSolution.GetDocumentIdsWithFilePath(path).First());
                if (doc == null)
                    continue;

                var model = await doc.GetSemanticModelAsync(ct).ConfigureAwait(false);
                var root = await doc.GetSyntaxRootAsync(ct).ConfigureAwait(false);
                if (model == null || root == null)
                    continue;

                var locationsInFile = refs
                    .SelectMany(r => r.Locations)
                    .Where(l => string.Equals(l.Document.FilePath, path, StringComparison.OrdinalIgnoreCase))
                    .Select(l => l.Location.SourceSpan)
                    .Distinct()
                    .ToList();

                // Keys are nodes of the current root. Values are the parenthesized value carrying
                // the target's trivia.
                var toReplace = new Dictionary<ExpressionSyntax, ExpressionSyntax>();

                foreach (var span in locationsInFile)
                {
                    var node = root.FindNode(span, getInnermostNodeForTie: true);
                    if (node == null)
                        continue;

                    if (IsInsideNameof(node))
                        continue;

                    if (IsWriteContext(node))
                        continue;

                    // The trivia of the replaced node is copied onto the value, so the spacing and
                    // comments around the reference stay where they were.
                    var rhs = ParenthesizeIfNeeded(declCtx.RhsExpression);

                    var replaceTarget = GetReplaceTargetByFqn(model, node, declCtx.Symbol, ct);
                    if (replaceTarget == null)
                        continue;
                    // `a?.x` keeps its null check and its nullable type: `(a is null ? default(T) : value)`.
                    if (replaceTarget is ConditionalAccessExpressionSyntax cond)
                        rhs = SyntaxFactory.ParenthesizedExpression(SyntaxFactory.ParseExpression(
                            $"{cond.Expression} is null ? default({model.GetTypeInfo(cond, ct).Type.ToMinimalDisplayString(model, cond.SpanStart)}) : {rhs}"));

                    // Several reference spans can widen to the same member access. Only the first
                    // replacement for a node is kept.
                    if (!toReplace.ContainsKey(replaceTarget))
                        toReplace.Add(replaceTarget, rhs.WithTriviaFrom(replaceTarget));
                }

                // Files where every reference was skipped keep their document unchanged.
                if (toReplace.Count == 0)
                    continue;

                // ReplaceNodes swaps every collected node in one pass. All keys must come from
                // this same root, which is why they are gathered before any rewrite.
                var newRoot = root.ReplaceNodes(
                    toReplace.Keys,
                    (oldNode, rewrittenNode) => toReplace[oldNode]);

                currentSolution = currentSolution.WithDocumentSyntaxRoot(doc.Id, newRoot);
            }

            return currentSolution;
        }

        /// <summary>
        /// This holds everything resolved from the declaration document, so the rewrite loop does
        /// not have to look it up again.
        /// </summary>
        private sealed class DeclarationContext
        {
            public Document Document { get; }
            public SyntaxNode DeclarationNode { get; }   // field/property/var declarator that gets deleted
            public SyntaxNode RhsSourceNode { get; }     // node containing rhs extraction
            public SemanticModel SemanticModel { get; }
            public ISymbol Symbol { get; }
            public ExpressionSyntax RhsExpression { get; }

            public DeclarationContext(
                Document document,
                SyntaxNode declarationNode,
                SyntaxNode rhsSourceNode,
                SemanticModel semanticModel,
                ISymbol symbol,
                ExpressionSyntax rhsExpression)
            {
                Document = document;
                DeclarationNode = declarationNode;
                RhsSourceNode = rhsSourceNode;
                SemanticModel = semanticModel;
                Symbol = symbol;
                RhsExpression = rhsExpression;
            }
        }

        private static async Task<DeclarationContext> ResolveDeclarationContextAsync(
            Solution solution,
            DocumentId declDocId,
            SyntaxAnnotation declAnnotation,
            SyntaxAnnotation rhsAnnotation,
            CancellationToken ct)
        {
            // Failing to find the declaration, its symbol or its value throws, and then the
            // solution is never modified.
            var declDoc = solution.GetDocument(declDocId)
                ?? throw new InvalidOperationException("Declaration document not found.");

            var declRoot = await declDoc.GetSyntaxRootAsync(ct).ConfigureAwait(false);
            var model = await declDoc.GetSemanticModelAsync(ct).ConfigureAwait(false);

            if (declRoot == null || model == null)
                throw new InvalidOperationException("Could not obtain declaration root/model.");

            var declNode = declRoot.GetAnnotatedNodes(declAnnotation).FirstOrDefault()
                ?? throw new InvalidOperationException("Annotated declaration not found.");

            // Only field declarators and property declarations resolve to a symbol. Any other
            // annotated node kind leaves this null, and the method throws below.
            ISymbol symbol = null;

            // Field with initializer
            if (declNode is VariableDeclaratorSyntax vds)
                symbol = model.GetDeclaredSymbol(vds, ct);

            // Property with initializer
            else if (declNode is PropertyDeclarationSyntax pds)
                symbol = model.GetDeclaredSymbol(pds, ct);

            if (symbol == null)
                throw new InvalidOperationException("Unable to resolve declared symbol from annotation.");

            // The explicit RHS annotation wins. The fallback search runs only when no node carries
            // that annotation.
            var rhsSourceNode = declRoot.GetAnnotatedNodes(rhsAnnotation).FirstOrDefault();
            if (rhsSourceNode == null)
                rhsSourceNode = FindFallbackRhsSourceNode(declNode, symbol, model, ct);

            if (rhsSourceNode == null)
                throw new InvalidOperationException("Annotated RHS source not found.");

            var rhsExpr = ExtractRhsExpression(rhsSourceNode);
            if (rhsExpr == null)
                throw new InvalidOperationException("Could not extract current RHS from annotation.");

            return new DeclarationContext(
                declDoc,
                declNode,
                rhsSourceNode,
                model,
                symbol,
                rhsExpr);
        }

        private static ExpressionSyntax ExtractRhsExpression(SyntaxNode rhsSourceNode)
        {
            // Several declaration shapes are supported; all of them are logically
            // "the current RHS assigned to this member/variable".
            if (rhsSourceNode is AssignmentExpressionSyntax aes) return aes.Right;                    // x = value
            if (rhsSourceNode is EqualsValueClauseSyntax evc) return evc.Value;                       // int x = value;
            if (rhsSourceNode is ArrowExpressionClauseSyntax arrow) return arrow.Expression;         // int X => value;
            // A bare expression is taken as the value itself.
            if (rhsSourceNode is ExpressionSyntax expr) return expr;
            return null;
        }

        /// <summary>
        /// The search order is: the declarator initializer, then the property initializer, then the
        /// expression body, then the first simple assignment to the member in the containing type.
        /// </summary>
        private static SyntaxNode FindFallbackRhsSourceNode(
            SyntaxNode declNode,
            ISymbol symbol,
            SemanticModel model,
            CancellationToken ct)
        {
            if (declNode == null || symbol == null || model == null)
                return null;

            // Field or local with initializer
            if (declNode is VariableDeclaratorSyntax vds && vds.Initializer != null)
                return vds.Initializer;

            // Property with initializer or expression body
            if (declNode is PropertyDeclarationSyntax pds)
            {
                if (pds.Initializer != null)
                    return pds.Initializer;

                if (pds.ExpressionBody != null)
                    return pds.ExpressionBody;
            }

            // Otherwise look for a simple assignment to the member inside the containing type.
            var typeDecl = declNode.FirstAncestorOrSelf<TypeDeclarationSyntax>();
            if (typeDecl == null)
                return null;

            // Assignments are scanned in document order, so the first simple assignment that binds
            // to the member wins. Compound assignments never supply the value.
            foreach (var assignment in typeDecl.DescendantNodes().OfType<AssignmentExpressionSyntax>())
            {
                if (!assignment.IsKind(SyntaxKind.SimpleAssignmentExpression))
                    continue;

                var assignedSymbol = model.GetSymbolInfo(assignment.Left, ct).Symbol;
                if (SymbolEqualityComparer.Default.Equals(assignedSymbol, symbol))
                    return assignment;
            }

            return null;
        }

        private static bool IsWriteContext(SyntaxNode node)
        {
            // NOTE:
            // This method guards against producing invalid replacements such as:
            //     (new Vector3(1f, 1f, 1f)) = someValue;
            // or:
            //     (ChannelColor)target.blendHashColor = list[0];
            //
            // Those shapes represent WRITE-access of an identifier or a member access.
            // Replacing the *target* of an assignment with an arbitrary expression is semantically
            // incorrect.
            //
            // Therefore, we only permit READ contexts. Any node that is the Left/operand/LValue of a
            // modifying construct is skipped.
            var parentNode = node.Parent;
            // A qualified reference (`this.x`, `other.x`) is written through its member access.
            if (parentNode is MemberAccessExpressionSyntax qualified && qualified.Name == node)
            {
                node = qualified;
                parentNode = qualified.Parent;
            }

            // Any assignment kind counts, including compound ones such as `+=`, whenever the
            // reference lies inside the left side.
            if (parentNode is AssignmentExpressionSyntax assignExpr
                && assignExpr.Left != null
                && (assignExpr.Left.Span.Contains(node.Span)))
                return true;

            if (parentNode is PrefixUnaryExpressionSyntax prefixExpr
                && (prefixExpr.IsKind(SyntaxKind.PreIncrementExpression)
                    || prefixExpr.IsKind(SyntaxKind.PreDecrementExpression))
                && prefixExpr.Operand == node)
                return true;

            if (parentNode is PostfixUnaryExpressionSyntax postfixExpr
                && (postfixExpr.IsKind(SyntaxKind.PostIncrementExpression)
                    || postfixExpr.IsKind(SyntaxKind.PostDecrementExpression))
                && postfixExpr.Operand == node)
                return true;

            // Any keyword on the argument (ref, out or in) makes it a write context here. A value
            // expression cannot be passed by reference.
            if (parentNode is ArgumentSyntax argNode
                && argNode.RefOrOutKeyword.Kind() != SyntaxKind.None)
                return true;

            return false;
        }

        private static bool IsInsideNameof(SyntaxNode node)
        {
            // Only the nearest enclosing invocation is checked. A reference nested in a call
            // inside `nameof(...)` is not recognised as being inside nameof.
            var invocation = node.FirstAncestorOrSelf<InvocationExpressionSyntax>();
            if (invocation == null)
                return false;

            // nameof is matched by its identifier text because it parses as an ordinary
            // invocation.
            if (invocation.Expression is IdentifierNameSyntax ins &&
                string.Equals(ins.Identifier.ValueText, "nameof", StringComparison.Ordinal))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Wrapping keeps the inlined value atomic inside its new context. For example, `a + b`
        /// placed into `x * 2` must become `(a + b) * 2`.
        /// </summary>
        private static ExpressionSyntax ParenthesizeIfNeeded(ExpressionSyntax rhs)
        {
            // Keep parentheses only for expression kinds that truly need it.
            if (rhs is ParenthesizedExpressionSyntax)
                return rhs;

            // If the RHS is already a simple atom, don't wrap it.
            // Wrapping e.g. `colorField1` would produce `(colorField1)` and `(ChannelColor)((colorField1))`.
            if (rhs is IdentifierNameSyntax
                || rhs is LiteralExpressionSyntax
                || rhs is InvocationExpressionSyntax
                || rhs is MemberAccessExpressionSyntax
                || rhs is ElementAccessExpressionSyntax
                || rhs is TypeOfExpressionSyntax
                || rhs is DefaultExpressionSyntax ||
                IsNameofInvocation(rhs))
            {
                return rhs;
            }

            // Trivia is removed before wrapping and reapplied outside the parentheses, so `(a +
            // b)` does not end up with leading spaces inside the brackets.
            return SyntaxFactory.ParenthesizedExpression(rhs.WithoutTrivia())
                .WithTriviaFrom(rhs);
        }

        private static bool IsNameofInvocation(ExpressionSyntax expr)
        {
            if (expr is InvocationExpressionSyntax invocation)
            {
                if (invocation.Expression is IdentifierNameSyntax ins &&
                    string.Equals(ins.Identifier.ValueText, "nameof", StringComparison.Ordinal))
                {
                    return true;
                }
            }
            return false;
        }

        private static ExpressionSyntax GetReplaceTargetFromReference(SyntaxNode node)
        {
            var exprAtSpan = (node as ExpressionSyntax)
                ?? node.FirstAncestorOrSelf<ExpressionSyntax>();

            if (exprAtSpan == null)
                return null;

            // If this reference is the name of a member access, replace the whole member access.
            // Example with span on `ChannelColor`:
            //   target.blendHashColor.ChannelColor  -> replace full member access
            //   anime.targetMaterial.color          -> replace full member access
            if (exprAtSpan.Parent is MemberAccessExpressionSyntax ma && ma.Name == exprAtSpan)
                return ma;

            // For a member binding inside a conditional access, replace the whole conditional access.
            if (exprAtSpan.Parent is MemberBindingExpressionSyntax)
            {
                var condAccess = exprAtSpan.Parent.Parent as ConditionalAccessExpressionSyntax;
                if (condAccess != null)
                    return condAccess;
            }

            return exprAtSpan;
        }

        /// <summary>
        /// Members match on kind, name and fully qualified containing type rather than on symbol
        /// identity. This lets symbols from different compilations or projects match. Type
        /// arguments are part of the display string, so `Foo&lt;int&gt;.x` and `Foo&lt;T&gt;.x` do
        /// not match.
        /// </summary>
        private static bool IsSameMemberByFqn(ISymbol candidate, ISymbol target)
        {
            if (candidate == null || target == null)
                return false;

            if (candidate.Kind != target.Kind)
                return false;

            if (!string.Equals(candidate.Name, target.Name, StringComparison.Ordinal))
                return false;

            var cType = candidate.ContainingType;
            var tType = target.ContainingType;
            if (cType == null || tType == null)
                return false;

            var cFqn = cType.ToDisplayString(SymbolDisplayFormat.FullyQualifiedFormat);
            var tFqn = tType.ToDisplayString(SymbolDisplayFormat.FullyQualifiedFormat);

            return string.Equals(cFqn, tFqn, StringComparison.Ordinal);
        }

        private static ExpressionSyntax GetReplaceTargetByFqn(
            SemanticModel model,
            SyntaxNode node,
            ISymbol target,
            CancellationToken ctok)
        {
            var exprAtSpan = (node as ExpressionSyntax)
                ?? node.FirstAncestorOrSelf<ExpressionSyntax>();
            if (exprAtSpan == null)
                return null;

            // Expand to full conditional/member chain first.
            // Example:
            //   target.blendHashColor.ChannelColor
            //   anime.targetMaterial.color
            ExpressionSyntax replaceNode = exprAtSpan;

            // Climb the member-access chain only while each parent still binds to the target
            // member. With the span on `x`, `this.x` becomes the replace target. `a.x.y` binds to
            // `y`, so the climb stops at `a.x`.
            while (replaceNode.Parent is MemberAccessExpressionSyntax ma)
            {
                var parentSymbol = model.GetSymbolInfo(ma, ctok).Symbol;
                if (!IsSameMemberByFqn(parentSymbol, target))
                    break;

                replaceNode = ma;
            }

            // A conditional access is taken as the target only when it binds to the same member.
            // Otherwise the `?.` chain is left as it is. The name of `a?.x` sits in a member binding
            // below the conditional access, and only that binding has a symbol, so the access is
            // returned here rather than checked below.
            if (replaceNode.Parent is MemberBindingExpressionSyntax binding
                && binding.Parent is ConditionalAccessExpressionSyntax cond && cond.WhenNotNull == binding)
            {
                var parentSymbol = model.GetSymbolInfo(binding, ctok).Symbol;
                if (IsSameMemberByFqn(parentSymbol, target))
                    return cond;
            }

            // Verify the final node binds to the target by FQN.
            var finalSymbol = model.GetSymbolInfo(replaceNode, ctok).Symbol
                ?? model.GetDeclaredSymbol(replaceNode, ctok);

            if (IsSameMemberByFqn(finalSymbol, target))
                return replaceNode;

            // Fallback to old deeper node if expanded node doesn't bind.
            var fallbackSymbol = model.GetSymbolInfo(exprAtSpan, ctok).Symbol
                ?? model.GetDeclaredSymbol(exprAtSpan, ctok);

            if (IsSameMemberByFqn(fallbackSymbol, target))
                return exprAtSpan;

            return null;
        }
    }
}
