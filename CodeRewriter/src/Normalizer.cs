using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace CodeRewriter
{
    /// <summary>
    /// The way back from the <see cref="Optimizer"/>: every function the class handed to the
    /// harmonizer runs on the main thread again, in the place it was handed over, so the class
    /// can derive from MonoBehaviour once more.
    /// </summary>
    internal sealed class Normalizer : BaseScriptChanger
    {
        private Normalizer(CompilationUnitSyntax root, ClassDeclarationSyntax @class, Document document)
            : base(root, @class, document)
        {
        }

        internal static async Task<(Solution, CompilationUnitSyntax)> ApplyChangesAsync(Solution solution, DocumentId documentId, ClassDeclarationSyntax @class, CancellationToken ct = default)
        {
            var document = solution.GetDocument(documentId) ?? throw new ArgumentException("Document not found in solution.", nameof(documentId));

            // A plain MonoBehaviour has nothing to turn back; leaving it alone also keeps the
            // inliner and the empty-method pass away from the user's own code.
            if (@class.BaseList?.Types.Any(t => Helper.baseClassesToCheck.Skip(1).Contains(t.Type.ToString())) != true)
                return (solution, (CompilationUnitSyntax)await document.GetSyntaxRootAsync(ct).ConfigureAwait(false));

            // The th_ caches are inlined first, while their refreshes still sit in Update and in
            // the main-thread blocks, so every read gets the expression the cache stood for.
            solution = await FieldAnalyzer.AnalyzeAndInlineAsync(document, @class, ct).ConfigureAwait(false);
            document = solution.GetDocument(documentId);
            var root = (CompilationUnitSyntax)await document.GetSyntaxRootAsync(ct).ConfigureAwait(false);
            var norm = new Normalizer(root, root.DescendantNodes().OfType<ClassDeclarationSyntax>().First(c => c.Identifier.ValueText == @class.Identifier.ValueText), document);

            norm.CallRegisteredFunctionsFromUpdate();
            norm.classDeclaration = (ClassDeclarationSyntax)new HarmonizerCallRemover().Visit(norm.classDeclaration);
            Helper.RemoveEmptyMethods(ref norm.classDeclaration);

            norm.UpdateRoot();
            return (solution.WithDocumentSyntaxRoot(documentId, norm.root), norm.root);
        }

        /// <summary>
        /// ParallelUpdate's statements go to the end of Update; any other function passed to
        /// AddFunction is run from Update instead; both in the order they were added.
        /// </summary>
        private void CallRegisteredFunctionsFromUpdate()
        {
            // functionCalls still reads the class as it came in, before any edit here.
            foreach (var addCall in functionCalls.Where(c => c.Expression is IdentifierNameSyntax id && id.Identifier.ValueText == Helper.addFunc && c.ArgumentList.Arguments.Count == 1).ToList())
            {
                var function = addCall.ArgumentList.Arguments[0].Expression;
                var method = function is IdentifierNameSyntax name ? FindMethodByName(name.Identifier.ValueText) : null;
                var update = GetMethod(Helper.update);
                if (InvocationMatches(addCall, Helper.addFunc, Helper.parUpdate) && method != null)
                {
                    MoveMethodBody(ref method, ref update);
                    ReplaceMethodInClass(method);
                }
                // A registered method with an empty body (the template's) is removed below, so it
                // gets no call. The AddFunction statement lends its layout, since Start's
                // statements sit at the same depth as Update's.
                else if (method?.Body?.Statements.Count != 0 && addCall.Parent is ExpressionStatementSyntax or ArrowExpressionClauseSyntax)
                    update = update.AddBodyStatements(Unwrap(addCall.Parent as ExpressionStatementSyntax ?? SyntaxFactory.ExpressionStatement(addCall), function).ToArray());

                ReplaceMethodInClass(update);
            }
        }

        /// <summary>
        /// The statements a handed-over function stands for, laid out where
        /// <paramref name="statement"/> was: a lambda or anonymous method gives its own
        /// statements, anything else (a method group, a delegate) a call to it.
        /// </summary>
        private static IEnumerable<StatementSyntax> Unwrap(ExpressionStatementSyntax statement, ExpressionSyntax function)
        {
            var statements = function is AnonymousFunctionExpressionSyntax lambda
                ? lambda.Block?.Statements.ToList() ?? new List<StatementSyntax> { SyntaxFactory.ExpressionStatement(lambda.ExpressionBody) }
                : new List<StatementSyntax> { SyntaxFactory.ExpressionStatement(SyntaxFactory.InvocationExpression(function.WithoutTrivia())) };

            // The first statement keeps the leading comments of the call it replaces, the rest
            // only its indentation; each ends the way the call's line ended.
            var indent = statement.GetLeadingTrivia().Where(t => t.IsKind(SyntaxKind.WhitespaceTrivia)).TakeLast(1);
            return statements.Select((s, i) => s.WithLeadingTrivia(i == 0 ? statement.GetLeadingTrivia() : SyntaxFactory.TriviaList(indent))
                .WithTrailingTrivia(statement.GetTrailingTrivia()));
        }

        /// <summary>
        /// Replaces every statement that is a bare harmonizer call: GetFromMainThread,
        /// EnqueueOnMainThread, EnqueueOnWorker and ExecuteFunctionOnce give way to the function
        /// they were handed, the others (AddFunction, RemoveFunction, Enable/Disable/Reset) go.
        /// Inner blocks are visited first, so calls nested in a lambda body are unwrapped too.
        /// </summary>
        private sealed class HarmonizerCallRemover : CSharpSyntaxRewriter
        {
            private static readonly HashSet<string> unwrapped = new() { Helper.getFromMain, Helper.enqueue, Helper.executeFunc, Helper.legacyExecuteFunc };

            public override SyntaxNode VisitBlock(BlockSyntax node)
            {
                var block = (BlockSyntax)base.VisitBlock(node);
                return block.WithStatements(SyntaxFactory.List(block.Statements.SelectMany(Replace)));
            }

            public override SyntaxNode VisitSwitchSection(SwitchSectionSyntax node)
            {
                var section = (SwitchSectionSyntax)base.VisitSwitchSection(node);
                return section.WithStatements(SyntaxFactory.List(section.Statements.SelectMany(Replace)));
            }

            /// <summary>
            /// An embedded call (the body of an if without braces) becomes a block of what
            /// replaces it, an empty one where the call goes.
            /// </summary>
            public override SyntaxNode VisitExpressionStatement(ExpressionStatementSyntax node)
            {
                var statement = (StatementSyntax)base.VisitExpressionStatement(node);
                return node.Parent is BlockSyntax || node.Parent is SwitchSectionSyntax || !IsHarmonizerCall(node.Expression, out _)
                    ? statement
                    : SyntaxFactory.Block(Replace(statement)).WithTriviaFrom(node);
            }

            /// <summary>
            /// A method whose expression body is a call that goes gets the body `null`, so
            /// <see cref="Helper.RemoveEmptyMethods"/> drops it.
            /// </summary>
            public override SyntaxNode VisitArrowExpressionClause(ArrowExpressionClauseSyntax node)
            {
                return node.Parent is MethodDeclarationSyntax && IsHarmonizerCall(node.Expression, out string name) && !unwrapped.Contains(name)
                    ? node.WithExpression(SyntaxFactory.LiteralExpression(SyntaxKind.NullLiteralExpression).WithTriviaFrom(node.Expression))
                    : base.VisitArrowExpressionClause(node);
            }

            private static IEnumerable<StatementSyntax> Replace(StatementSyntax statement)
            {
                return statement is ExpressionStatementSyntax { Expression: InvocationExpressionSyntax call } expressionStatement && IsHarmonizerCall(call, out string name)
                    ? unwrapped.Contains(name) ? Unwrap(expressionStatement, call.ArgumentList.Arguments[0].Expression) : Enumerable.Empty<StatementSyntax>()
                    : new[] { statement };
            }

            private static bool IsHarmonizerCall(ExpressionSyntax expression, out string name)
            {
                name = expression is InvocationExpressionSyntax { Expression: IdentifierNameSyntax id } ? id.Identifier.ValueText : "";
                return Helper.AllHarmonizerFunctions.TryGetValue(name, out int argumentCount)
                    && ((InvocationExpressionSyntax)expression).ArgumentList.Arguments.Count == argumentCount;
            }
        }
    }
}
