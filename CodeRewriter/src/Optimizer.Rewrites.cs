#nullable enable

using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Microsoft.CodeAnalysis.Formatting;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace CodeRewriter
{
    internal sealed partial class Optimizer : BaseScriptChanger
    {
        /// <summary>
        /// Methods of other classes that CrawlMethod handed to a child optimizer, keyed by type
        /// key and signature key; they are thread-safe now, so calls to them are not wrapped.
        /// </summary>
        private readonly HashSet<string> crawledMethodKeys = new(StringComparer.Ordinal);

        /// <summary>
        /// Every identifier the class already spells is taken, whatever it names, so a generated
        /// name can shadow nothing.
        /// </summary>
        private void SetupVariableNameGenerator()
        {
            usedNames = new HashSet<string>(
                classDeclaration.DescendantTokens()
                    .Where(t => t.IsKind(SyntaxKind.IdentifierToken))
                    .Select(t => t.ValueText),
                StringComparer.Ordinal);
        }

        /// <summary>
        /// Returns baseName, or baseName1, baseName2, ... when it is taken, and reserves the name
        /// so two calls never hand out the same one.
        /// </summary>
        private string GenerateUniqueVariableName(string baseName)
        {
            string name = baseName;
            for (int i = 1; usedNames.Contains(name); i++)
            {
                name = baseName + i;
            }

            usedNames.Add(name);
            return name;
        }

        /// <summary>
        /// Methods no longer in the class are dropped.
        /// </summary>
        private List<MethodDeclarationSyntax> GetCurrentMethods(List<MethodDeclarationSyntax> methods)
        {
            return methods
                .Select(GetCurrentMethod)
                .Where(m => m != null)
                .Select(m => m!)
                .ToList();
        }

        /// <summary>
        /// Duplicates are told apart by signature key, so one method listed twice (say, added with
        /// AddFunction and enqueued on a worker as well) is rewritten once.
        /// </summary>
        private void NormalizeParallelFunctions()
        {
            var seen = new HashSet<string>(StringComparer.Ordinal);
            parallelFunctions = parallelFunctions
                .Where(m => m != null)
                .Select(m => GetCurrentMethod(m) ?? m)
                .Where(m => seen.Add(BuildMethodSignatureKey(m)))
                .ToList();
        }

        private static bool HasExecutableBody(MethodDeclarationSyntax method)
        {
            return method?.Body != null && method.Body.Statements.Count > 0;
        }

        /// <summary>
        /// Functions already registered with AddFunction in Start run on workers. When Update has
        /// statements, they go to ParallelUpdate, which is created and registered once and then
        /// found again on a second optimize; it is put first because the caller moves Update's
        /// statements into parallelFunctions[0].
        /// </summary>
        private void FindParallelFunctions(MethodDeclarationSyntax? startFn, bool hasExistingUpdateStatements)
        {
            if (startFn != null)
            {
                parallelFunctions.AddRange(FindFunctionArguments(startFn, Helper.addFunc));
            }

            if (!hasExistingUpdateStatements || startFn == null)
            {
                return;
            }

            var parallelUpdate = GetMethod(Helper.parUpdate);
            AddFunctionCall(startFn, Helper.addFunc, Helper.parUpdate);

            parallelFunctions.RemoveAll(m => m.Identifier.ValueText == Helper.parUpdate && m.ParameterList.Parameters.Count == 0);
            parallelFunctions.Insert(0, parallelUpdate);
        }

        /// <summary>
        /// A function enqueued once on a worker from anywhere in the class runs on a worker too.
        /// </summary>
        private void FindSingleExecutionFunctions()
        {
            parallelFunctions.AddRange(FindFunctionArguments(classDeclaration, Helper.executeFunc));
            parallelFunctions.AddRange(FindFunctionArguments(classDeclaration, Helper.legacyExecuteFunc));
        }

        /// <summary>
        /// The methods of this class passed by name (a method group, not a lambda) to the given
        /// harmonizer call inside scope.
        /// </summary>
        private List<MethodDeclarationSyntax> FindFunctionArguments(SyntaxNode scope, string harmonizerFunction)
        {
            var result = new List<MethodDeclarationSyntax>();
            foreach (var invocation in scope.DescendantNodes().OfType<InvocationExpressionSyntax>())
            {
                if (!(invocation.Expression is IdentifierNameSyntax name) ||
                    name.Identifier.ValueText != harmonizerFunction ||
                    invocation.ArgumentList.Arguments.Count != 1)
                {
                    continue;
                }

                var argument = invocation.ArgumentList.Arguments[0].Expression;
                if (argument is MemberAccessExpressionSyntax { Expression: ThisExpressionSyntax } thisAccess)
                {
                    argument = thisAccess.Name;
                }

                if (argument is IdentifierNameSyntax functionName)
                {
                    var method = classDeclaration.Members
                        .OfType<MethodDeclarationSyntax>()
                        .FirstOrDefault(m => m.Identifier.ValueText == functionName.Identifier.ValueText && m.ParameterList.Parameters.Count == 0);
                    if (method != null)
                    {
                        result.Add(method);
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// A method of this class that a parallel function calls runs on the same worker, so it is
        /// rewritten as well; the walk repeats over the methods it adds. Partial parts in other
        /// files are left out, since only this class is rewritten here.
        /// </summary>
        private void ExpandParallelFunctionsWithinCurrentClass(SemanticModel model, CancellationToken ct)
        {
            if (model == null || classDeclaration.SyntaxTree != model.SyntaxTree)
            {
                return;
            }

            var classSymbol = model.GetDeclaredSymbol(classDeclaration, ct);
            var found = new HashSet<MethodDeclarationSyntax>(parallelFunctions);
            var pending = new Queue<MethodDeclarationSyntax>(parallelFunctions.Where(m => m.SyntaxTree == model.SyntaxTree));

            while (pending.Count > 0)
            {
                var function = pending.Dequeue();
                foreach (var invocation in function.DescendantNodes().OfType<InvocationExpressionSyntax>())
                {
                    var symbol = ResolveMethodSymbol(invocation, model, ct);
                    if (symbol == null || !SymbolEqualityComparer.Default.Equals(symbol.ContainingType, classSymbol))
                    {
                        continue;
                    }

                    var declaration = symbol.OriginalDefinition.DeclaringSyntaxReferences
                        .Select(r => r.GetSyntax(ct))
                        .OfType<MethodDeclarationSyntax>()
                        .FirstOrDefault(m => m.SyntaxTree == model.SyntaxTree && classDeclaration.Span.Contains(m.Span));

                    if (declaration != null && declaration.Body != null && found.Add(declaration))
                    {
                        parallelFunctions.Add(declaration);
                        pending.Enqueue(declaration);
                    }
                }
            }
        }

        /// <summary>
        /// The detached copies of the parallel functions and of Update are put into the class
        /// first, so the document holds the moved statements that CrawlMethod binds against.
        /// </summary>
        private async Task FlushCurrentClassIntoSolutionAsync()
        {
            methodsToReplace.AddRange(parallelFunctions);
            if (normalUpdate != null)
            {
                methodsToReplace.Add(normalUpdate);
            }

            BatchReplaceNodes();

            // This rebuilds the document from the working root and fetches the class again; the
            // document's solution then is the working solution with this class written in.
            await GetCurrentModelAsync(m_token).ConfigureAwait(false);
            m_solution = document.Project.Solution;

            parallelFunctions = GetCurrentMethods(parallelFunctions);
            normalUpdate = GetCurrentMethod(normalUpdate);
        }

        /// <summary>
        /// Follows the calls of the parallel functions, transitively, into methods of other
        /// classes. Only classes that already derive from MonoBehaviourMultithreaded can host the
        /// main-thread calls their rewrite produces; calls into any other class are wrapped at the
        /// call site instead (ShouldWrapSourceMethodCall).
        /// </summary>
        private async Task CrawlMethod()
        {
            var model = await document.GetSemanticModelAsync(m_token).ConfigureAwait(false);
            if (model == null)
            {
                return;
            }

            var index = await BuildSolutionMethodIndexAsync(m_solution, m_token).ConfigureAwait(false);
            var currentTypeKey = GetContainingTypeKey(classDeclaration);
            var affected = new List<MethodDeclarationSyntax>();
            var visited = new HashSet<string>(StringComparer.Ordinal);
            var pending = new Queue<(MethodDeclarationSyntax Method, SemanticModel Model)>(parallelFunctions.Select(m => (m, model)));

            while (pending.Count > 0)
            {
                var (function, functionModel) = pending.Dequeue();
                if (function.SyntaxTree != functionModel.SyntaxTree)
                {
                    continue;
                }

                foreach (var invocation in function.DescendantNodes().OfType<InvocationExpressionSyntax>())
                {
                    var symbol = ResolveMethodSymbol(invocation, functionModel, m_token);
                    var declaration = symbol?.OriginalDefinition.DeclaringSyntaxReferences
                        .Select(r => r.GetSyntax(m_token))
                        .OfType<MethodDeclarationSyntax>()
                        .FirstOrDefault();

                    if (declaration?.Body == null || !DerivesFromMultithreadedBehaviour(symbol!.ContainingType))
                    {
                        continue;
                    }

                    var key = GetContainingTypeKey(declaration) + "|" + BuildMethodSignatureKey(declaration);
                    if (GetContainingTypeKey(declaration) == currentTypeKey && declaration.SyntaxTree == classDeclaration.SyntaxTree || !visited.Add(key))
                    {
                        continue;
                    }

                    // The index shares this compilation, so the symbol itself finds its entry; the
                    // signature lookup, which cannot tell two classes' Ping() apart, is the fallback.
                    var indexedSymbol = index.MethodsBySymbol.ContainsKey(symbol.OriginalDefinition)
                        ? symbol.OriginalDefinition
                        : ResolveMethodSymbolFromIndex(declaration, index);
                    if (indexedSymbol == null || !index.SemanticModelBySymbol.TryGetValue(indexedSymbol, out var declarationModel))
                    {
                        continue;
                    }

                    affected.Add(index.MethodsBySymbol[indexedSymbol]);
                    pending.Enqueue((index.MethodsBySymbol[indexedSymbol], declarationModel));
                }
            }

            if (affected.Count == 0)
            {
                return;
            }

            await ChangeOtherAffectedClassesAsync(affected, m_token).ConfigureAwait(false);
            crawledMethodKeys.UnionWith(visited);

            // The working document follows the solution, so later semantic models see the other
            // classes as rewritten; the class root itself is unchanged by the crawl.
            document = m_solution.GetDocument(document.Id) ?? document;
        }

        private static bool DerivesFromMultithreadedBehaviour(INamedTypeSymbol? type)
        {
            for (var current = type; current != null; current = current.BaseType)
            {
                if (current.Name == Helper.baseClassesToCheck[1] && current.ContainingNamespace?.ToDisplayString() == Helper.usingHarmonizer)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Methods are matched to the class by name and parameter count (GetCurrentMethod), and
        /// all are swapped in one ReplaceNodes call, so no replacement invalidates another.
        /// </summary>
        private void BatchReplaceNodes()
        {
            var replacements = new Dictionary<MethodDeclarationSyntax, MethodDeclarationSyntax>();
            foreach (var method in methodsToReplace)
            {
                var current = GetCurrentMethod(method);
                if (current != null)
                {
                    replacements[current] = method;
                }
            }

            methodsToReplace.Clear();
            if (replacements.Count == 0)
            {
                return;
            }

            classDeclaration = classDeclaration.ReplaceNodes(replacements.Keys, (original, _) => replacements[original]);
        }

        /// <summary>
        /// Appends `name(argument);` to the method as it is now in the class, unless the call is
        /// already there, so a second optimize adds nothing.
        /// </summary>
        private void AddFunctionCall(MethodDeclarationSyntax method, string name, string? argument)
        {
            var current = GetCurrentMethod(method);
            if (current?.Body == null)
            {
                return;
            }

            if (current.Body.DescendantNodes().OfType<InvocationExpressionSyntax>().Any(i => InvocationMatches(i, name, argument)))
            {
                return;
            }

            var call = SyntaxFactory.ParseStatement($"{name}({argument});")
                .WithAdditionalAnnotations(Microsoft.CodeAnalysis.Formatting.Formatter.Annotation);
            classDeclaration = classDeclaration.ReplaceNode(current, current.AddBodyStatements(call));
        }

        /// <summary>
        /// A call into the project's own code outside this class is sent to the main thread when
        /// the called method reaches main-thread-only API itself, directly or through the source
        /// methods it calls. Methods this class runs on workers and methods CrawlMethod rewrote
        /// are safe already.
        /// </summary>
        private bool ShouldWrapSourceMethodCall(IMethodSymbol methodSymbol)
        {
            methodSymbol = methodSymbol.OriginalDefinition;
            if (externalWrapDecisionCache.TryGetValue(methodSymbol, out bool cached))
            {
                return cached;
            }

            // Recursive calls meet the entry written here and stop.
            externalWrapDecisionCache[methodSymbol] = false;

            var declaration = methodSymbol.DeclaringSyntaxReferences
                .Select(r => r.GetSyntax(m_token))
                .OfType<MethodDeclarationSyntax>()
                .FirstOrDefault();

            if (declaration == null ||
                (GetContainingTypeKey(declaration) == GetContainingTypeKey(classDeclaration) && declaration.SyntaxTree == classDeclaration.SyntaxTree) ||
                crawledMethodKeys.Contains(GetContainingTypeKey(declaration) + "|" + BuildMethodSignatureKey(declaration)) ||
                !document.Project.TryGetCompilation(out var compilation) ||
                !compilation.ContainsSyntaxTree(declaration.SyntaxTree))
            {
                return false;
            }

            var model = compilation.GetSemanticModel(declaration.SyntaxTree);
            bool decision = false;
            foreach (var node in declaration.DescendantNodes())
            {
                decision = node switch
                {
                    InvocationExpressionSyntax invocation => ShouldCollectInvocation(invocation, model, m_token),
                    ObjectCreationExpressionSyntax creation => ShouldCollectObjectCreation(creation, model, m_token),
                    MemberAccessExpressionSyntax access => ShouldCollectPropertyAccess(access, model, m_token),
                    IdentifierNameSyntax identifier when !(identifier.Parent is MemberAccessExpressionSyntax parent && parent.Name == identifier)
                        => ShouldCollectPropertyAccess(identifier, model, m_token),
                    _ => false
                };

                if (decision)
                {
                    break;
                }
            }

            externalWrapDecisionCache[methodSymbol] = decision;
            return decision;
        }

        /// <summary>
        /// The property counterpart of <see cref="Helper.ShouldReplaceMethod"/>: the property is
        /// enabled in the configured map for the Unity receiver type or for the Unity type that
        /// declares it.
        /// </summary>
        private bool ShouldReplaceProperty(IPropertySymbol propertySymbol, ITypeSymbol? receiverType)
        {
            if (propertySymbol == null)
            {
                return false;
            }

            var propertyMap = ThreadHarmonizerEditor.DataIO._propertyMap;
            if (Helper.IsUnityAssemblyType(receiverType) &&
                Helper.TypeHierarchyContainsConfiguredMember(receiverType, propertySymbol.Name, propertyMap))
            {
                return true;
            }

            var declaringType = propertySymbol.OriginalDefinition.ContainingType;
            return Helper.IsUnityAssemblyType(declaringType) &&
                   Helper.TypeHierarchyContainsConfiguredMember(declaringType, propertySymbol.Name, propertyMap);
        }

        /// <summary>
        /// A Unity method with an optional `deltaTime` parameter that the call leaves out reads
        /// Time.deltaTime itself (Vector3.SmoothDamp and kin), which only works on the main thread.
        /// </summary>
        private bool IsImplicitDeltaTimeUnityInvocation(IMethodSymbol methodSymbol, InvocationExpressionSyntax invocation)
        {
            if (methodSymbol == null || invocation == null || !Helper.IsUnityAssemblyType(methodSymbol.ContainingType))
            {
                return false;
            }

            var deltaTime = methodSymbol.Parameters.FirstOrDefault(p => p.Name == "deltaTime" && p.IsOptional);
            if (deltaTime == null)
            {
                return false;
            }

            var arguments = invocation.ArgumentList.Arguments;
            bool named = arguments.Any(a => a.NameColon?.Name.Identifier.ValueText == "deltaTime");
            bool positional = arguments.Count > deltaTime.Ordinal && arguments.Take(deltaTime.Ordinal + 1).All(a => a.NameColon == null);
            return !named && !positional;
        }

        /// <summary>
        /// A struct nested in a Unity class that is only a handle on its owner's native data, like
        /// ParticleSystem.MainModule; writing to a copy of it still changes the owner.
        /// </summary>
        private static bool IsUnityProxyStruct(ITypeSymbol? type)
        {
            return type != null &&
                   type.TypeKind == TypeKind.Struct &&
                   type.Name.EndsWith("Module", StringComparison.Ordinal) &&
                   type.ContainingType != null &&
                   type.ContainingType.IsReferenceType &&
                   Helper.IsUnityAssemblyType(type.ContainingType);
        }

        /// <summary>
        /// The leftmost expression of a member-access chain (`a` in a.b.c, `GetComponent&lt;T&gt;()`
        /// in GetComponent&lt;T&gt;().b); a bare identifier has no receiver and gives null.
        /// </summary>
        private static ExpressionSyntax? GetPropertyAccessRootReceiver(ExpressionSyntax expression)
        {
            if (!(expression is MemberAccessExpressionSyntax))
            {
                return null;
            }

            var receiver = GetRootReceiverExpression(expression);
            while (receiver is ParenthesizedExpressionSyntax parenthesized)
            {
                receiver = GetRootReceiverExpression(parenthesized.Expression);
            }

            return receiver;
        }

        /// <summary>
        /// True when a refresh in Update could not evaluate the receiver: anything but a name,
        /// `this` or `base` (calls, element access, casts, ...), a method-scoped name (local,
        /// parameter, foreach variable) and the generated `ret_` temporaries. Fields, properties
        /// and type names give false.
        /// </summary>
        private bool ReceiverRequiresCallSiteWrapping(ExpressionSyntax receiver, SemanticModel semanticModel)
        {
            if (receiver == null)
            {
                return false;
            }

            if (receiver is ThisExpressionSyntax || receiver is BaseExpressionSyntax || receiver is PredefinedTypeSyntax)
            {
                return false;
            }

            if (!(receiver is SimpleNameSyntax name))
            {
                return true;
            }

            if (name.Identifier.ValueText.StartsWith("ret_", StringComparison.Ordinal))
            {
                return true;
            }

            if (semanticModel == null || receiver.SyntaxTree != semanticModel.SyntaxTree)
            {
                return false;
            }

            var symbolInfo = semanticModel.GetSymbolInfo(receiver, m_token);
            return IsMethodScopedSymbol(symbolInfo.Symbol ?? symbolInfo.CandidateSymbols.FirstOrDefault());
        }

        private static bool IsMethodScopedSymbol(ISymbol? symbol)
        {
            return symbol is ILocalSymbol || symbol is IParameterSymbol || symbol is IRangeVariableSymbol;
        }

        /// <summary>
        /// A region can run later on the main thread as one enqueued action only when nothing after
        /// it needs what it computes: no local it writes is read afterwards, no jump leaves it, and
        /// it neither awaits, yields nor calls the harmonizer itself.
        /// </summary>
        private bool CanLiftRegionToMainThread(StatementSyntax statement, SemanticModel semanticModel)
        {
            if (statement == null || semanticModel == null || statement.SyntaxTree != semanticModel.SyntaxTree)
            {
                return false;
            }

            if (statement.DescendantNodesAndSelf().Any(n => n is AwaitExpressionSyntax || n is YieldStatementSyntax ||
                    (n is InvocationExpressionSyntax invocation && Helper.AllHarmonizerFunctions.ContainsKey(Helper.GetMethodName(invocation)))))
            {
                return false;
            }

            var controlFlow = semanticModel.AnalyzeControlFlow(statement);
            if (controlFlow == null || !controlFlow.Succeeded || controlFlow.ExitPoints.Length > 0)
            {
                return false;
            }

            var dataFlow = semanticModel.AnalyzeDataFlow(statement);
            return dataFlow != null && dataFlow.Succeeded && dataFlow.DataFlowsOut.Length == 0;
        }

        /// <summary>
        /// A value is unused only when the call stands as a statement of its own (also inside a
        /// for header, behind ?. or a discard); anything else counts as used.
        /// </summary>
        private static bool IsReturnValueUsed(InvocationExpressionSyntax invocation)
        {
            SyntaxNode node = invocation;
            while (node.Parent is ParenthesizedExpressionSyntax ||
                   (node.Parent is ConditionalAccessExpressionSyntax conditional && conditional.WhenNotNull == node))
            {
                node = node.Parent;
            }

            switch (node.Parent)
            {
                case ExpressionStatementSyntax:
                    return false;
                case ForStatementSyntax forStatement when node is ExpressionSyntax expression && forStatement.Incrementors.Contains(expression):
                    return false;
                case AssignmentExpressionSyntax assignment when assignment.Right == node &&
                                                                assignment.Left is IdentifierNameSyntax { Identifier.ValueText: "_" } &&
                                                                assignment.Parent is ExpressionStatementSyntax:
                    return false;
                default:
                    return true;
            }
        }

        private static bool ContainsPreprocessorDirectives(SyntaxNode node)
        {
            return node != null && node.ContainsDirectives;
        }

        /// <summary>
        /// Marks the main-thread statements written by this run, so later passes only reshape
        /// generated code and never move a call the user wrote.
        /// </summary>
        private const string GeneratedStatementKind = "TH_GENERATED";

        /// <summary>
        /// The names in use before this run rewrote anything; a name handed out since then is a
        /// generated one, and only those are renamed or dropped by the clean-up passes.
        /// </summary>
        private HashSet<string>? namesBeforeRewrite;
        private readonly HashSet<string> generatedCaptureNames = new(StringComparer.Ordinal);

        /// <summary>
        /// A read temp of this run (`ret_...`), as opposed to a capture or a cache field.
        /// </summary>
        private bool IsGeneratedTemp(string name)
        {
            return namesBeforeRewrite != null && usedNames.Contains(name) && !namesBeforeRewrite.Contains(name) &&
                   !generatedCaptureNames.Contains(name) && !IsGeneratedCacheName(name);
        }

        #region Shapes

        /// <summary>
        /// Matches `name(() => { ... });` and hands back the lambda block.
        /// </summary>
        private static bool IsMainThreadLambdaCall(StatementSyntax? statement, string name, out BlockSyntax? body)
        {
            body = null;
            if (statement is ExpressionStatementSyntax { Expression: InvocationExpressionSyntax { Expression: IdentifierNameSyntax id } invocation } &&
                id.Identifier.ValueText == name &&
                invocation.ArgumentList.Arguments.Count == 1 &&
                invocation.ArgumentList.Arguments[0].Expression is ParenthesizedLambdaExpressionSyntax { ParameterList.Parameters.Count: 0, Block: { } block })
            {
                body = block;
            }

            return body != null;
        }

        private bool IsGeneratedMainThreadCall(StatementSyntax? statement, string name, out BlockSyntax? body)
        {
            return IsMainThreadLambdaCall(statement, name, out body) &&
                   (statement!.HasAnnotations(GeneratedStatementKind) || (name == Helper.getFromMain && IsGeneratedReadBlock(statement, out _)));
        }

        private static StatementSyntax BuildMainThreadStatement(string name, IEnumerable<StatementSyntax> statements)
        {
            var lambda = SyntaxFactory.ParenthesizedLambdaExpression()
                .WithBlock(SyntaxFactory.Block(statements.Select(s => s.WithoutLeadingTrivia().WithoutTrailingTrivia())));
            var call = SyntaxFactory.InvocationExpression(SyntaxFactory.IdentifierName(name))
                .WithArgumentList(SyntaxFactory.ArgumentList(SyntaxFactory.SingletonSeparatedList(SyntaxFactory.Argument(lambda))));
            return Generated(SyntaxFactory.ExpressionStatement(call));
        }

        /// <summary>
        /// Generated statements are laid out on their own; the formatter annotation lets the
        /// manager indent them like the file around them.
        /// </summary>
        private static StatementSyntax Generated(StatementSyntax statement)
        {
            return statement.NormalizeWhitespace().WithAdditionalAnnotations(Formatter.Annotation, new SyntaxAnnotation(GeneratedStatementKind));
        }

        private static bool IsInsideMainThreadLambda(SyntaxNode node)
        {
            return node.Ancestors().OfType<AnonymousFunctionExpressionSyntax>().Any(lambda =>
                lambda.Parent is ArgumentSyntax { Parent: ArgumentListSyntax { Parent: InvocationExpressionSyntax { Expression: IdentifierNameSyntax id } } } &&
                (id.Identifier.ValueText == Helper.getFromMain || id.Identifier.ValueText == Helper.enqueue));
        }

        private bool IsInsideGeneratedNullSafePropertyExpression(ExpressionSyntax expression)
        {
            // Code already handed to the main thread, by this run or an earlier one, is not
            // wrapped again.
            if (IsInsideMainThreadLambda(expression))
            {
                return true;
            }

            // The null-safe refresh `th_x = r != null ? r.p : default;` reads on the main thread.
            var conditional = expression.FirstAncestorOrSelf<ConditionalExpressionSyntax>();
            return conditional?.Parent is AssignmentExpressionSyntax assignment &&
                   assignment.Right == conditional &&
                   IsGeneratedCacheName(GetAssignedIdentifierName(assignment.Left));
        }

        /// <summary>
        /// The same key as the Update caches use (see TryGetExistingCacheKey), so a read and a
        /// write of one property meet under one entry of <see cref="BaseScriptChanger.variables"/>.
        /// </summary>
        private static string? GetPropertyCacheKey(ExpressionSyntax propertyAccess)
        {
            return TryGetExistingCacheKey(propertyAccess);
        }

        /// <summary>
        /// Unlike Helper.GetMethodName this also names generic calls such as GetComponent&lt;T&gt;().
        /// </summary>
        private static string GetInvokedName(InvocationExpressionSyntax invocation)
        {
            return invocation.Expression switch
            {
                MemberAccessExpressionSyntax memberAccess => memberAccess.Name.Identifier.ValueText,
                SimpleNameSyntax simpleName => simpleName.Identifier.ValueText,
                _ => "call"
            };
        }

        private static bool IsWrittenAccess(ExpressionSyntax access)
        {
            switch (access.Parent)
            {
                case AssignmentExpressionSyntax assignment:
                    return assignment.Left == access;
                case PrefixUnaryExpressionSyntax prefix:
                    return prefix.IsKind(SyntaxKind.PreIncrementExpression) || prefix.IsKind(SyntaxKind.PreDecrementExpression);
                case PostfixUnaryExpressionSyntax postfix:
                    return postfix.IsKind(SyntaxKind.PostIncrementExpression) || postfix.IsKind(SyntaxKind.PostDecrementExpression);
                case ArgumentSyntax argument:
                    return !argument.RefKindKeyword.IsKind(SyntaxKind.None);
                default:
                    return false;
            }
        }

        private HashSet<string> ComputeWriteOnlyProperties(List<ExpressionSyntax> propertyAccesses)
        {
            // A key is write-only when every access is the target of a plain `=`; a compound
            // assignment or increment also reads the old value.
            return propertyAccesses
                .Select(access => (key: GetPropertyCacheKey(access), plainWrite: access.Parent is AssignmentExpressionSyntax assignment &&
                                                                                  assignment.Left == access &&
                                                                                  assignment.IsKind(SyntaxKind.SimpleAssignmentExpression)))
                .Where(x => x.key != null)
                .GroupBy(x => x.key!, StringComparer.Ordinal)
                .Where(g => g.All(x => x.plainWrite))
                .Select(g => g.Key)
                .ToHashSet(StringComparer.Ordinal);
        }

        #endregion

        #region Rewrites

        private void ReplaceMethodCalls(List<InvocationExpressionSyntax> invocations, SemanticModel model, ref List<FieldDeclarationSyntax> fieldDeclarations)
        {
            // This is the first rewrite ChangeClassAsync runs, so every later name is generated.
            namesBeforeRewrite ??= new HashSet<string>(usedNames, StringComparer.Ordinal);
            foreach (var original in invocations)
            {
                // A call that sits inside a statement already moved to the main thread is gone
                // from the tracked tree and needs nothing more.
                var current = classDeclaration.GetCurrentNode(original);
                if (current == null || IsInsideMainThreadLambda(current))
                {
                    continue;
                }

                var methodSymbol = ResolveMethodSymbol(original, model, m_token);
                if (methodSymbol != null && IsImplicitDeltaTimeUnityInvocation(methodSymbol, original) &&
                    TryPassCachedDeltaTime(original, current, methodSymbol, ref fieldDeclarations))
                {
                    continue;
                }

                var name = GetInvokedName(original);
                var isUnityCall = methodSymbol == null || Helper.ShouldReplaceMethod(methodSymbol, GetInvocationReceiverType(original, model, m_token));
                if (current.Parent is ExpressionStatementSyntax)
                {
                    // A project method that reaches Unity may also change fields the worker reads
                    // next, so it runs synchronously; a bare Unity call can be queued.
                    if (isUnityCall)
                    {
                        EnqueueStatement(current, current.WithoutTrivia().ToString(), true);
                    }
                    else
                    {
                        RunStatementOnMainThread(current);
                    }

                    continue;
                }

                HoistToMainThreadRead(current, model.GetTypeInfo(original, m_token).Type, "ret_" + Helper.MakeSafeIdentifier(name));
            }
        }

        /// <summary>
        /// A Unity call that reads Time.deltaTime by itself gets the Update-refreshed cache as its
        /// omitted deltaTime argument, so it can stay on the worker.
        /// </summary>
        private bool TryPassCachedDeltaTime(InvocationExpressionSyntax original, InvocationExpressionSyntax current, IMethodSymbol methodSymbol, ref List<FieldDeclarationSyntax> fieldDeclarations)
        {
            var parameter = methodSymbol.Parameters.LastOrDefault(p => p.IsOptional && p.Name == "deltaTime");
            if (parameter == null || normalUpdate == null)
            {
                return false;
            }

            var name = GetOrAddCacheField(ImplicitDeltaTimeCacheKey, ImplicitDeltaTimeBaseName, "float", ref fieldDeclarations);
            var info = variables[ImplicitDeltaTimeCacheKey];
            if (!info.InUpdate)
            {
                var refresh = SyntaxFactory.ParseStatement($"{name} = Time.deltaTime;");
                normalUpdate = normalUpdate.AddBodyStatements(Generated(refresh));
                info.InUpdate = true;
                info.RefreshAssignmentText = refresh.ToString();
                info.ReceiverText = "Time";
            }

            var argument = SyntaxFactory.Argument(SyntaxFactory.IdentifierName(name))
                .WithNameColon(SyntaxFactory.NameColon(parameter.Name));
            classDeclaration = classDeclaration.ReplaceNode(current, current.AddArgumentListArguments(argument));
            return true;
        }

        private string GetOrAddCacheField(string key, string baseName, string typeName, ref List<FieldDeclarationSyntax> fieldDeclarations)
        {
            if (variables.TryGetValue(key, out var existing))
            {
                return existing.Name;
            }

            var name = GenerateUniqueVariableName(Helper.namePrefix + Helper.MakeSafeIdentifier(baseName));
            variables[key] = new VariableInfo(name);
            fieldDeclarations.Add(Helper.CreateFieldDeclaration(name, typeName));
            return name;
        }

        private void ReplaceProperties(List<ExpressionSyntax> propertyAccesses, HashSet<string> writeOnlyProperties, ref List<FieldDeclarationSyntax> fieldDeclarations, SemanticModel model)
        {
            // The keys each property is written under; a cache is only refreshed after writes under
            // its own key, so a property also written through another receiver (a local alias of
            // the same component, a copied module) is read where it is used instead.
            var writtenKeys = propertyAccesses
                .Where(IsWrittenAccess)
                .Select(access => (symbol: (ISymbol?)ResolvePropertySymbol(access, model, m_token)?.OriginalDefinition, key: GetPropertyCacheKey(access)))
                .Where(x => x.symbol != null)
                .GroupBy(x => x.symbol!, SymbolEqualityComparer.Default)
                .ToDictionary(g => g.Key, g => g.Select(x => x.key).ToHashSet(), SymbolEqualityComparer.Default);

            foreach (var original in propertyAccesses)
            {
                var current = classDeclaration.GetCurrentNode(original);
                if (current == null || IsInsideMainThreadLambda(current))
                {
                    continue;
                }

                if (TryEnqueueReceiverInvocationForPropertyAccess(original, current, model) ||
                    TryEnqueueContainingLoopForPropertyAccess(original, current, model))
                {
                    continue;
                }

                var key = GetPropertyCacheKey(original);
                if (IsWrittenAccess(current))
                {
                    // A property the worker also reads keeps an Update cache; its writes run
                    // synchronously so RefreshSynchronousMainThreadWritesWithCurrentSnapshots can
                    // refresh that cache right after them. Write-only properties are just queued.
                    if (key != null && writeOnlyProperties.Contains(key) && !(current.Parent is ArgumentSyntax))
                    {
                        WrapPropertyAccessAtCallSite(original, current, model);
                    }
                    else
                    {
                        RunStatementOnMainThread(current);
                    }

                    continue;
                }

                var type = model.GetTypeInfo(original, m_token).Type;
                var typeName = Helper.GetParsableTypeName(type);
                var symbol = ResolvePropertySymbol(original, model, m_token)?.OriginalDefinition;
                if (normalUpdate == null || key == null || string.IsNullOrWhiteSpace(typeName) ||
                    (symbol != null && writtenKeys.TryGetValue(symbol, out var keys) && keys.Any(k => k != key)) ||
                    ShouldWrapPropertyAccessAtCallSite(original, model))
                {
                    ReadAtCallSite(original, current, type, model);
                    continue;
                }

                var name = GetOrAddCacheField(key, key == ImplicitDeltaTimeCacheKey ? ImplicitDeltaTimeBaseName : key, typeName!, ref fieldDeclarations);
                classDeclaration = classDeclaration.ReplaceNode(current, SyntaxFactory.IdentifierName(name).WithTriviaFrom(current));
                CheckForAssignment(original, current, name, key, model);
            }

            // A queued Unity call on a receiver whose properties are cached would leave those
            // caches stale for the rest of the frame, so such calls wait for the main thread and
            // get the refresh statements appended after them.
            var staleEnqueues = classDeclaration.DescendantNodes().OfType<ExpressionStatementSyntax>()
                .Where(s => IsGeneratedMainThreadCall(s, Helper.enqueue, out var block) &&
                            BuildRefreshStatementsForReceiver(TryGetReceiverTextFromSyncMainThreadBlock(block)).Count > 0)
                .Select(s => ((InvocationExpressionSyntax)s.Expression).Expression)
                .ToList();
            classDeclaration = classDeclaration.ReplaceNodes(staleEnqueues, (o, n) => SyntaxFactory.IdentifierName(Helper.getFromMain).WithTriviaFrom(n));
        }

        private void ReadAtCallSite(ExpressionSyntax original, ExpressionSyntax current, ITypeSymbol? type, SemanticModel model)
        {
            var statement = current.FirstAncestorOrSelf<StatementSyntax>();
            if (statement?.Parent is BlockSyntax && IsSafeHoistPosition(current, statement) && !UsesByRefParameter(current))
            {
                // The wrap reserves its temp's name only once it goes ahead; when it gives up (a
                // type without a parsable name) the read is hoisted or lifted below instead.
                var namesBefore = usedNames.Count;
                WrapPropertyAccessAtCallSite(original, current, model);
                if (usedNames.Count != namesBefore)
                {
                    return;
                }

                var refreshed = classDeclaration.GetCurrentNode(original);
                if (refreshed == null)
                {
                    return;
                }

                current = refreshed;
            }

            HoistToMainThreadRead(current, type, "ret_prop");
        }

        private StatementSyntax? BuildUpdateCacheAssignmentStatement(string variableName, ExpressionSyntax propertyAccess, ITypeSymbol? propertyType, SemanticModel? semanticModel)
        {
            if (string.IsNullOrWhiteSpace(variableName) || propertyAccess == null)
            {
                return null;
            }

            var accessText = propertyAccess.WithoutTrivia().ToString();

            // A Unity object held in a field may be missing or destroyed; the refresh then keeps
            // the default instead of throwing in Update every frame.
            var receiver = GetRootReceiverExpression(propertyAccess);
            if (semanticModel != null && receiver != propertyAccess && receiver is IdentifierNameSyntax &&
                receiver.SyntaxTree == semanticModel.SyntaxTree &&
                semanticModel.GetSymbolInfo(receiver, m_token).Symbol is IFieldSymbol { Type.IsReferenceType: true })
            {
                return Generated(SyntaxFactory.ParseStatement($"{variableName} = {receiver} != null ? {accessText} : default;"));
            }

            return Generated(SyntaxFactory.ParseStatement($"{variableName} = {accessText};"));
        }

        private void EnqueueStatement(SyntaxNode node, string text, bool wholeStatement)
        {
            var statement = node.FirstAncestorOrSelf<StatementSyntax>();
            if (statement == null || string.IsNullOrWhiteSpace(text))
            {
                return;
            }

            var queued = SyntaxFactory.ParseStatement(text.Trim().TrimEnd(';') + ";");
            if (!(queued is ExpressionStatementSyntax queuedExpression))
            {
                return;
            }

            if (!wholeStatement)
            {
                var captures = CaptureChangingLocals(statement, ref queued);
                InsertBefore(statement, captures.Append(BuildMainThreadStatement(Helper.enqueue, new[] { queued })).ToArray());
                return;
            }

            // The queued text must be all the statement does; a statement doing more, or one
            // reached through a lambda, runs synchronously as a whole instead.
            if (!(statement is ExpressionStatementSyntax expressionStatement) ||
                expressionStatement.Expression.WithoutTrivia().ToString() != queuedExpression.Expression.WithoutTrivia().ToString() ||
                node.Ancestors().TakeWhile(a => a != statement).Any(a => a is AnonymousFunctionExpressionSyntax))
            {
                RunStatementOnMainThread(node);
                return;
            }

            var capturesForWhole = CaptureChangingLocals(statement, ref queued);
            ReplaceStatement(statement, capturesForWhole.Append(BuildMainThreadStatement(Helper.enqueue, new[] { queued })).ToArray());
        }

        private bool TryReplaceStatementWithEnqueue(StatementSyntax statement)
        {
            if (statement == null || !CanLiftStatement(statement))
            {
                return false;
            }

            // A region that assigns plain variables hands results back to the worker, so it has
            // to finish before the worker goes on.
            // Its own loop counters and locals do not count.
            var ownNames = statement.DescendantNodes().OfType<VariableDeclaratorSyntax>().Select(v => v.Identifier.ValueText)
                .Concat(statement.DescendantNodesAndSelf().OfType<ForEachStatementSyntax>().Select(f => f.Identifier.ValueText));
            var writesVariables = GetWrittenNames(statement).Except(ownNames, StringComparer.Ordinal).Any();
            var lifted = SyntaxFactory.ParseStatement(statement.WithoutTrivia().ToString());
            var captures = writesVariables ? new List<StatementSyntax>() : CaptureChangingLocals(statement, ref lifted);
            ReplaceStatement(statement, captures.Append(BuildMainThreadStatement(writesVariables ? Helper.getFromMain : Helper.enqueue, new[] { lifted })).ToArray());
            return true;
        }

        private void ReplaceObjectCreations(List<ObjectCreationExpressionSyntax> objectCreations, SemanticModel model)
        {
            foreach (var original in objectCreations)
            {
                var current = classDeclaration.GetCurrentNode(original);
                if (current == null || IsInsideMainThreadLambda(current))
                {
                    continue;
                }

                if (current.Parent is ExpressionStatementSyntax)
                {
                    EnqueueStatement(current, current.WithoutTrivia().ToString(), true);
                    continue;
                }

                var type = model.GetTypeInfo(original, m_token).Type;
                HoistToMainThreadRead(current, type, "ret_" + Helper.MakeSafeIdentifier(type?.Name ?? "new"));
            }
        }

        /// <summary>
        /// Reads the value on the main thread into a generated local declared just before the
        /// statement, e.g. `T ret_x = default; GetFromMainThread(() => { ret_x = expr; });`. Where
        /// moving the read ahead of the statement would change when it runs (loop conditions,
        /// short-circuit operands, lambdas), the whole statement runs on the main thread instead.
        /// </summary>
        private bool HoistToMainThreadRead(ExpressionSyntax current, ITypeSymbol? type, string baseName)
        {
            var statement = current.FirstAncestorOrSelf<StatementSyntax>();
            var typeName = Helper.GetParsableTypeName(type);
            if (statement == null || UsesByRefParameter(current))
            {
                return false;
            }

            if (string.IsNullOrWhiteSpace(typeName) || type is IErrorTypeSymbol || type!.IsAnonymousType || !IsSafeHoistPosition(current, statement) ||
                current.DescendantNodes().Any(n => n is DeclarationExpressionSyntax || n is SingleVariableDesignationSyntax))
            {
                return RunStatementOnMainThread(current);
            }

            var name = GenerateUniqueVariableName(baseName);
            var declaration = Generated(SyntaxFactory.ParseStatement($"{typeName} {name} = default;"));
            var read = BuildMainThreadStatement(Helper.getFromMain, new[] { SyntaxFactory.ParseStatement($"{name} = {current.WithoutTrivia()};") });

            var marker = new SyntaxAnnotation();
            var rewritten = statement.ReplaceNode(current, SyntaxFactory.IdentifierName(name).WithTriviaFrom(current)).WithAdditionalAnnotations(marker);
            classDeclaration = classDeclaration.ReplaceNode(statement, rewritten);
            InsertBefore(classDeclaration.GetAnnotatedNodes(marker).OfType<StatementSyntax>().Single(), declaration, read);
            return true;
        }

        /// <summary>
        /// Runs the statement holding the node on the main thread and waits for it.
        /// </summary>
        private bool RunStatementOnMainThread(SyntaxNode node)
        {
            var statement = node.FirstAncestorOrSelf<StatementSyntax>();
            if (statement == null || !CanLiftStatement(statement))
            {
                return false;
            }

            var lifted = SyntaxFactory.ParseStatement(statement.WithoutTrivia().ToString());
            ReplaceStatement(statement, BuildMainThreadStatement(Helper.getFromMain, new[] { lifted }));
            return true;
        }

        /// <summary>
        /// A statement can move into a lambda when nothing in it leaves the lambda: no return,
        /// yield, await or goto, no break/continue aimed outside it, no variable it declares that
        /// later statements use, and no ref parameter the lambda could not capture.
        /// </summary>
        private static bool CanLiftStatement(StatementSyntax statement)
        {
            if (statement is LocalDeclarationStatementSyntax || statement is LocalFunctionStatementSyntax || statement is LabeledStatementSyntax ||
                statement.Parent is GlobalStatementSyntax || UsesByRefParameter(statement))
            {
                return false;
            }

            foreach (var node in statement.DescendantNodesAndSelf())
            {
                switch (node)
                {
                    case ReturnStatementSyntax:
                    case YieldStatementSyntax:
                    case AwaitExpressionSyntax:
                    case GotoStatementSyntax:
                        return false;
                    case BreakStatementSyntax:
                    case ContinueStatementSyntax:
                        var owner = node.Ancestors().FirstOrDefault(a => a is ForStatementSyntax || a is CommonForEachStatementSyntax || a is WhileStatementSyntax || a is DoStatementSyntax ||
                                                                         (node is BreakStatementSyntax && a is SwitchStatementSyntax));
                        if (owner == null || !statement.Span.Contains(owner.Span))
                        {
                            return false;
                        }

                        break;
                    case DeclarationExpressionSyntax:
                    case SingleVariableDesignationSyntax:
                        if (statement is ExpressionStatementSyntax)
                        {
                            return false;
                        }

                        break;
                }
            }

            return true;
        }

        private static bool UsesByRefParameter(SyntaxNode region)
        {
            var member = region.FirstAncestorOrSelf<BaseMethodDeclarationSyntax>();
            var byRef = member?.ParameterList.Parameters
                .Where(p => p.Modifiers.Any(m => m.IsKind(SyntaxKind.RefKeyword) || m.IsKind(SyntaxKind.OutKeyword) || m.IsKind(SyntaxKind.InKeyword)))
                .Select(p => p.Identifier.ValueText)
                .ToHashSet(StringComparer.Ordinal);
            return byRef != null && byRef.Count > 0 &&
                   region.DescendantNodesAndSelf().OfType<IdentifierNameSyntax>().Any(id => byRef.Contains(id.Identifier.ValueText));
        }

        private static bool IsSafeHoistPosition(SyntaxNode node, StatementSyntax statement)
        {
            for (SyntaxNode? child = node, parent = node.Parent; parent != null && child != statement; child = parent, parent = parent.Parent)
            {
                switch (parent)
                {
                    case AnonymousFunctionExpressionSyntax:
                    case SwitchExpressionArmSyntax:
                    case WhenClauseSyntax:
                    case CatchFilterClauseSyntax:
                    case QueryExpressionSyntax:
                    case WhileStatementSyntax:
                    case DoStatementSyntax:
                        return false;
                    case ConditionalExpressionSyntax conditional when child != conditional.Condition:
                        return false;
                    case ConditionalAccessExpressionSyntax conditionalAccess when child == conditionalAccess.WhenNotNull:
                        return false;
                    case BinaryExpressionSyntax binary when child == binary.Right &&
                        (binary.IsKind(SyntaxKind.LogicalAndExpression) || binary.IsKind(SyntaxKind.LogicalOrExpression) || binary.IsKind(SyntaxKind.CoalesceExpression)):
                        return false;
                    case AssignmentExpressionSyntax assignment when child == assignment.Right && assignment.IsKind(SyntaxKind.CoalesceAssignmentExpression):
                        return false;
                    case ForStatementSyntax forStatement when child != forStatement.Declaration && !forStatement.Initializers.Contains(child):
                        return false;
                }
            }

            return true;
        }

        /// <summary>
        /// A queued action runs later, so a local the worker changes afterwards (a for counter,
        /// an accumulator) is copied first; the action reads the copy.
        /// </summary>
        private List<StatementSyntax> CaptureChangingLocals(StatementSyntax statement, ref StatementSyntax queued)
        {
            var captures = new List<StatementSyntax>();
            var scope = statement.Ancestors().FirstOrDefault(a => a is BaseMethodDeclarationSyntax || a is LocalFunctionStatementSyntax || a is AnonymousFunctionExpressionSyntax || a is AccessorDeclarationSyntax);
            if (scope == null)
            {
                return captures;
            }

            var forVariables = scope.DescendantNodes().OfType<ForStatementSyntax>()
                .SelectMany(f => f.Declaration?.Variables ?? default)
                .Select(v => v.Identifier.ValueText);
            var declared = scope.DescendantNodes().OfType<VariableDeclaratorSyntax>().Select(v => v.Identifier.ValueText)
                .Concat(scope.DescendantNodes().OfType<ParameterSyntax>().Select(p => p.Identifier.ValueText))
                .ToHashSet(StringComparer.Ordinal);
            var changing = forVariables.Concat(GetWrittenNames(scope)).Where(declared.Contains).ToHashSet(StringComparer.Ordinal);
            // A field the class writes anywhere (a counter, a cache refreshed in Update) may hold
            // another value by the time the main thread runs the action.
            var fields = GetClassFieldNames();
            changing.UnionWith(GetWrittenNames(classDeclaration).Where(fields.Contains));
            // Names the queued statement declares itself (a lifted loop's counter) stay as they are.
            changing.ExceptWith(queued.DescendantNodes().OfType<VariableDeclaratorSyntax>().Select(v => v.Identifier.ValueText));
            changing.ExceptWith(queued.DescendantNodes().OfType<ForEachStatementSyntax>().Select(f => f.Identifier.ValueText));
            changing.ExceptWith(queued.DescendantNodes().OfType<ParameterSyntax>().Select(p => p.Identifier.ValueText));
            // A read temp is assigned once, before the action is queued.
            changing.RemoveWhere(IsGeneratedTemp);
            // A ref parameter cannot be captured at all, so it is always copied.
            changing.UnionWith((scope as BaseMethodDeclarationSyntax)?.ParameterList.Parameters
                .Where(p => p.Modifiers.Any(m => m.IsKind(SyntaxKind.RefKeyword) || m.IsKind(SyntaxKind.OutKeyword) || m.IsKind(SyntaxKind.InKeyword)))
                .Select(p => p.Identifier.ValueText) ?? Enumerable.Empty<string>());

            var renames = new Dictionary<string, string>(StringComparer.Ordinal);
            var targets = queued.DescendantNodes().OfType<IdentifierNameSyntax>()
                .Where(id => changing.Contains(id.Identifier.ValueText) &&
                             !(id.Parent is MemberAccessExpressionSyntax ma && ma.Name == id) &&
                             !(id.Parent is NameColonSyntax))
                .ToList();
            foreach (var id in targets)
            {
                var source = id.Identifier.ValueText;
                if (!renames.ContainsKey(source))
                {
                    var name = GenerateUniqueVariableName("cap_" + source);
                    generatedCaptureNames.Add(name);
                    renames[source] = name;
                    captures.Add(Generated(SyntaxFactory.ParseStatement($"var {name} = {source};")));
                }
            }

            queued = queued.ReplaceNodes(targets, (o, n) => SyntaxFactory.IdentifierName(renames[o.Identifier.ValueText]).WithTriviaFrom(n));
            return captures;
        }

        private static IEnumerable<string> GetWrittenNames(SyntaxNode scope)
        {
            return scope.DescendantNodes().Select(n => n switch
            {
                AssignmentExpressionSyntax a => a.Left,
                PrefixUnaryExpressionSyntax p when !p.IsKind(SyntaxKind.LogicalNotExpression) => p.Operand,
                PostfixUnaryExpressionSyntax p => p.Operand,
                ArgumentSyntax arg when !arg.RefKindKeyword.IsKind(SyntaxKind.None) => arg.Expression,
                _ => null
            }).Select(e => GetAssignedIdentifierName(e!)).OfType<string>();
        }

        private void ReplaceStatement(StatementSyntax statement, params StatementSyntax[] replacement)
        {
            if (replacement.Length == 1)
            {
                classDeclaration = classDeclaration.ReplaceNode(statement, replacement[0].WithTriviaFrom(statement));
            }
            else if (statement.Parent is BlockSyntax || statement.Parent is SwitchSectionSyntax)
            {
                // The last one ends the line as the statement did, so the next keeps its own line.
                replacement[^1] = replacement[^1].WithTrailingTrivia(statement.GetTrailingTrivia());
                classDeclaration = classDeclaration.ReplaceNode(statement, replacement);
            }
            else
            {
                // An embedded statement (the body of an if without braces) becomes a block.
                classDeclaration = classDeclaration.ReplaceNode(statement, SyntaxFactory.Block(replacement).WithTriviaFrom(statement));
            }
        }

        private void InsertBefore(StatementSyntax statement, params StatementSyntax[] statements)
        {
            if (statement.Parent is BlockSyntax || statement.Parent is SwitchSectionSyntax)
            {
                classDeclaration = classDeclaration.InsertNodesBefore(statement, statements);
            }
            else
            {
                classDeclaration = classDeclaration.ReplaceNode(statement,
                    SyntaxFactory.Block(statements.Append(statement.WithoutTrivia())).WithTriviaFrom(statement));
            }
        }

        #endregion

        #region Foreach snapshots

        /// <summary>
        /// A snapshot cache is a generated list that Update rebuilds every frame:
        /// `th_list.Clear();` and `foreach (var x in source) th_list.Add(x.value);`.
        /// </summary>
        private static bool TryGetForeachSnapshotNames(StatementSyntax statement, out List<string> names)
        {
            names = new List<string>();
            if (!(statement is ForEachStatementSyntax loop))
            {
                return false;
            }

            var body = loop.Statement is BlockSyntax block ? block.Statements.ToList() : new List<StatementSyntax> { loop.Statement };
            foreach (var bodyStatement in body)
            {
                if (!(bodyStatement is ExpressionStatementSyntax { Expression: InvocationExpressionSyntax { Expression: MemberAccessExpressionSyntax { Expression: IdentifierNameSyntax list, Name.Identifier.ValueText: "Add" } } }))
                {
                    return false;
                }

                names.Add(list.Identifier.ValueText);
            }

            return names.Count > 0;
        }

        private static string? GetSnapshotClearName(StatementSyntax statement)
        {
            return statement is ExpressionStatementSyntax { Expression: InvocationExpressionSyntax { ArgumentList.Arguments.Count: 0, Expression: MemberAccessExpressionSyntax { Expression: IdentifierNameSyntax list, Name.Identifier.ValueText: "Clear" } } }
                ? list.Identifier.ValueText
                : null;
        }

        private bool IsExistingForeachSnapshotCacheStatement(StatementSyntax statement)
        {
            if (TryGetForeachSnapshotNames(statement, out var names))
            {
                return names.All(IsKnownUpdateCacheName);
            }

            var cleared = GetSnapshotClearName(statement);
            return cleared != null && IsKnownUpdateCacheName(cleared);
        }

        private void SeedExistingForeachSnapshotCaches()
        {
            if (normalUpdate?.Body == null)
            {
                return;
            }

            foreach (var statement in normalUpdate.Body.Statements)
            {
                if (!TryGetForeachSnapshotNames(statement, out var names) || !names.All(IsKnownUpdateCacheName))
                {
                    continue;
                }

                // The cache keeps the key of its refresh loop, so a later run reuses the list
                // instead of declaring a second one.
                foreach (var name in names)
                {
                    usedNames.Add(name);
                    var key = "foreach:" + name;
                    if (!variables.ContainsKey(key))
                    {
                        variables[key] = new VariableInfo(name, true);
                    }
                }
            }
        }

        private IEnumerable<string> CollectForeachSnapshotCacheNames(SyntaxList<StatementSyntax> statements)
        {
            // Only generated names count, so a loop the user wrote that fills a list of their own
            // is never mistaken for a cache and kept in Update.
            return statements
                .SelectMany(s => TryGetForeachSnapshotNames(s, out var names) ? names : Enumerable.Empty<string>())
                .Where(IsGeneratedCacheName)
                .Distinct(StringComparer.Ordinal)
                .ToList();
        }

        private void MergeForeachSnapshotRefreshLoops()
        {
            if (normalUpdate?.Body == null)
            {
                return;
            }

            var statements = normalUpdate.Body.Statements.ToList();
            var changed = false;
            for (var i = 0; i < statements.Count; i++)
            {
                if (!(statements[i] is ForEachStatementSyntax) || !IsExistingForeachSnapshotCacheStatement(statements[i]))
                {
                    continue;
                }

                // Only refresh statements (reads into caches) may lie between two loops that are
                // merged, so moving the later loop's reads earlier changes no value.
                for (var j = i + 1; j < statements.Count && IsUpdateCacheRefreshStatement(statements[j]); j++)
                {
                    var first = (ForEachStatementSyntax)statements[i];
                    if (!(statements[j] is ForEachStatementSyntax second) || !IsExistingForeachSnapshotCacheStatement(second) ||
                        second.Expression.WithoutTrivia().ToString() != first.Expression.WithoutTrivia().ToString() ||
                        second.Type.ToString() != first.Type.ToString())
                    {
                        continue;
                    }

                    TryGetForeachSnapshotNames(second, out var secondNames);
                    var secondBody = (second.Statement is BlockSyntax sb ? sb.Statements.ToList() : new List<StatementSyntax> { second.Statement })
                        .Select(s => RenameIdentifier(s, second.Identifier.ValueText, first.Identifier.ValueText));
                    var firstBody = first.Statement is BlockSyntax fb ? fb.Statements.ToList() : new List<StatementSyntax> { first.Statement };

                    // The later loop's Clear has to run before the merged loop adds to its list.
                    var clears = statements.Skip(i + 1).Take(j - i - 1).Where(s => secondNames.Contains(GetSnapshotClearName(s) ?? "")).ToList();
                    statements[i] = Generated(first.WithStatement(SyntaxFactory.Block(firstBody.Concat(secondBody))));
                    statements.RemoveAt(j);
                    statements.RemoveAll(clears.Contains);
                    statements.InsertRange(i, clears);
                    i += clears.Count;
                    j = i;
                    changed = true;
                }
            }

            if (changed)
            {
                normalUpdate = normalUpdate.WithBody(normalUpdate.Body.WithStatements(SyntaxFactory.List(statements)));
            }
        }

        #endregion

        #region Clean-up passes

        /// <summary>
        /// Applies a statement-list rewrite to every block and switch section of the class,
        /// innermost first.
        /// </summary>
        private void RewriteStatementLists(Func<List<StatementSyntax>, bool> rewrite)
        {
            var lists = classDeclaration.DescendantNodes().Where(n => n is BlockSyntax || n is SwitchSectionSyntax).ToList();
            classDeclaration = classDeclaration.ReplaceNodes(lists, (original, updated) =>
            {
                var statements = (updated is BlockSyntax block ? block.Statements : ((SwitchSectionSyntax)updated).Statements).ToList();
                if (!rewrite(statements))
                {
                    return updated;
                }

                return updated is BlockSyntax b ? b.WithStatements(SyntaxFactory.List(statements)) : ((SwitchSectionSyntax)updated).WithStatements(SyntaxFactory.List(statements));
            });
        }

        /// <summary>
        /// `T ret = default;` for a temp of this run.
        /// </summary>
        private bool IsGeneratedTempDeclaration(StatementSyntax statement, out string name)
        {
            name = "";
            if (statement is LocalDeclarationStatementSyntax { Declaration.Variables.Count: 1 } local &&
                IsGeneratedTemp(local.Declaration.Variables[0].Identifier.ValueText) &&
                IsDefaultValueExpression(local.Declaration.Variables[0].Initializer?.Value))
            {
                name = local.Declaration.Variables[0].Identifier.ValueText;
                return true;
            }

            return false;
        }

        /// <summary>
        /// A main-thread read block: only `temp = value;` assignments to temps of this run.
        /// </summary>
        private bool IsGeneratedReadBlock(StatementSyntax statement, out BlockSyntax? block)
        {
            return IsMainThreadLambdaCall(statement, Helper.getFromMain, out block) &&
                   block!.Statements.All(s => s is ExpressionStatementSyntax { Expression: AssignmentExpressionSyntax { Left: IdentifierNameSyntax left } a } &&
                                              a.IsKind(SyntaxKind.SimpleAssignmentExpression) && IsGeneratedTemp(left.Identifier.ValueText));
        }

        private static int CountUses(IEnumerable<SyntaxNode> nodes, string name)
        {
            return nodes.Sum(n => n.DescendantNodesAndSelf().OfType<IdentifierNameSyntax>().Count(id => id.Identifier.ValueText == name));
        }

        private static StatementSyntax RenameIdentifier(StatementSyntax statement, string from, string to)
        {
            return statement.ReplaceNodes(statement.DescendantNodes().OfType<IdentifierNameSyntax>().Where(id => id.Identifier.ValueText == from),
                (o, n) => SyntaxFactory.IdentifierName(to).WithTriviaFrom(n));
        }

        private static StatementSyntax MergeMainThreadBlocks(StatementSyntax first, BlockSyntax firstBlock, BlockSyntax secondBlock)
        {
            var name = ((IdentifierNameSyntax)((InvocationExpressionSyntax)((ExpressionStatementSyntax)first).Expression).Expression).Identifier.ValueText;
            return BuildMainThreadStatement(name, firstBlock.Statements.Concat(secondBlock.Statements));
        }

        /// <summary>
        /// Two lambda bodies can share one block only when no name is declared in both.
        /// </summary>
        private static bool CanShareBlock(BlockSyntax first, BlockSyntax second)
        {
            static IEnumerable<string> Declared(SyntaxNode node) => node.DescendantNodes().Select(n => n switch
            {
                VariableDeclaratorSyntax v => v.Identifier.ValueText,
                ForEachStatementSyntax f => f.Identifier.ValueText,
                SingleVariableDesignationSyntax d => d.Identifier.ValueText,
                ParameterSyntax p => p.Identifier.ValueText,
                CatchDeclarationSyntax c => c.Identifier.ValueText,
                _ => null
            }).OfType<string>();

            return !Declared(first).Intersect(Declared(second), StringComparer.Ordinal).Any();
        }

        /// <summary>
        /// `T ret = default; GetFromMainThread(() => { ret = value; }); U v = ret;` reads straight
        /// into v when ret is used nowhere else.
        /// </summary>
        private void SimplifyTemporaryAliases()
        {
            RewriteStatementLists(statements =>
            {
                var changed = false;
                for (var i = 0; i + 2 < statements.Count; i++)
                {
                    if (!IsGeneratedTempDeclaration(statements[i], out var temp) || !IsGeneratedReadBlock(statements[i + 1], out var block) ||
                        block!.Statements.Count != 1 ||
                        !(statements[i + 2] is LocalDeclarationStatementSyntax { Declaration.Variables.Count: 1 } alias) ||
                        alias.Modifiers.Count > 0 || alias.Declaration.Type is RefTypeSyntax ||
                        !(alias.Declaration.Variables[0].Initializer?.Value is IdentifierNameSyntax source) || source.Identifier.ValueText != temp ||
                        CountUses(statements, temp) != 2)
                    {
                        continue;
                    }

                    var aliasName = alias.Declaration.Variables[0].Identifier.ValueText;
                    var type = alias.Declaration.Type.IsVar ? ((LocalDeclarationStatementSyntax)statements[i]).Declaration.Type : alias.Declaration.Type;
                    statements[i] = Generated(SyntaxFactory.ParseStatement($"{type.WithoutTrivia()} {aliasName} = default;")).WithTriviaFrom(alias);
                    statements[i + 1] = RenameIdentifier(statements[i + 1], temp, aliasName).WithTrailingTrivia(alias.GetTrailingTrivia());
                    statements.RemoveAt(i + 2);
                    changed = true;
                }

                return changed;
            });
        }

        /// <summary>
        /// A second read of the same property, with only other reads in between, takes the first
        /// temp's value. Calls are never reused, since each call may return something else.
        /// </summary>
        private void ReuseIdenticalGetFromMainThreadReads()
        {
            RewriteStatementLists(statements =>
            {
                var changed = false;
                for (var i = 0; i < statements.Count; i++)
                {
                    if (!IsGeneratedReadBlock(statements[i], out var firstBlock))
                    {
                        continue;
                    }

                    for (var j = i + 1; j < statements.Count; j++)
                    {
                        if (IsGeneratedTempDeclaration(statements[j], out _))
                        {
                            continue;
                        }

                        if (!IsGeneratedReadBlock(statements[j], out var laterBlock))
                        {
                            break;
                        }

                        if (laterBlock!.Statements.Count != 1)
                        {
                            continue;
                        }

                        var later = (AssignmentExpressionSyntax)((ExpressionStatementSyntax)laterBlock.Statements[0]).Expression;
                        var match = firstBlock!.Statements.Select(s => (AssignmentExpressionSyntax)((ExpressionStatementSyntax)s).Expression)
                            .FirstOrDefault(a => SyntaxFactory.AreEquivalent(a.Right, later.Right) &&
                                                 !a.Right.DescendantNodesAndSelf().Any(n => n is InvocationExpressionSyntax || n is ObjectCreationExpressionSyntax || n is ImplicitObjectCreationExpressionSyntax));
                        if (match == null)
                        {
                            continue;
                        }

                        var reused = ((IdentifierNameSyntax)match.Left).Identifier.ValueText;
                        var dropped = ((IdentifierNameSyntax)later.Left).Identifier.ValueText;
                        statements.RemoveAt(j);
                        var declaration = statements.FindIndex(s => IsGeneratedTempDeclaration(s, out var n) && n == dropped);
                        if (declaration >= 0)
                        {
                            statements.RemoveAt(declaration);
                        }

                        for (var k = 0; k < statements.Count; k++)
                        {
                            statements[k] = RenameIdentifier(statements[k], dropped, reused);
                        }

                        changed = true;
                        j = i;
                        IsGeneratedReadBlock(statements[i], out firstBlock);
                    }
                }

                return changed;
            });
        }

        /// <summary>
        /// `var result = ret; return result;` returns the temp itself.
        /// </summary>
        private void InlineReturnedGetFromMainThreadAliases()
        {
            RewriteStatementLists(statements =>
            {
                var changed = false;
                for (var i = 0; i + 1 < statements.Count; i++)
                {
                    if (statements[i] is LocalDeclarationStatementSyntax { Declaration.Variables.Count: 1 } alias && alias.Modifiers.Count == 0 &&
                        alias.Declaration.Type.IsVar &&
                        alias.Declaration.Variables[0].Initializer?.Value is IdentifierNameSyntax source &&
                        IsGeneratedTemp(source.Identifier.ValueText) &&
                        statements[i + 1] is ReturnStatementSyntax { Expression: IdentifierNameSyntax returned } ret &&
                        returned.Identifier.ValueText == alias.Declaration.Variables[0].Identifier.ValueText &&
                        CountUses(statements, returned.Identifier.ValueText) == 1)
                    {
                        statements[i + 1] = ret.WithExpression(source.WithTriviaFrom(returned)).WithLeadingTrivia(alias.GetLeadingTrivia());
                        statements.RemoveAt(i);
                        changed = true;
                    }
                }

                return changed;
            });
        }

        /// <summary>
        /// `GetFromMainThread(a); T ret = default; GetFromMainThread(b);` declares the temp first
        /// so the two reads become neighbours for the merge pass.
        /// </summary>
        private void MergeGetFromMainThreadStatementsSeparatedByGeneratedTemps()
        {
            // A temp declaration only sets a default, so it can move ahead of the first
            // main-thread call; neighbours with nothing between are left to the adjacent merge.
            MergeAcross(Helper.getFromMain, statement => IsGeneratedTempDeclaration(statement, out _), requireBetween: true);
        }

        /// <summary>
        /// A later read that calls the same GetComponent again, with only reads in between, uses
        /// the component already read into a temp.
        /// </summary>
        private void FoldOverlapGetComponentReadsIntoMainThreadBlock()
        {
            RewriteStatementLists(statements =>
            {
                var changed = false;
                var components = new List<(string temp, InvocationExpressionSyntax call)>();
                for (var i = 0; i < statements.Count; i++)
                {
                    if (IsGeneratedTempDeclaration(statements[i], out _))
                    {
                        continue;
                    }

                    // A run of reads that call nothing but GetComponent cannot change which
                    // components the object has; anything else ends the run.
                    if (!IsGeneratedReadBlock(statements[i], out var block) ||
                        block!.DescendantNodes().OfType<InvocationExpressionSyntax>().Any(c => GetInvokedName(c) != "GetComponent"))
                    {
                        components.Clear();
                        continue;
                    }

                    var rewritten = new List<StatementSyntax>();
                    foreach (var statement in block.Statements)
                    {
                        var assignment = (AssignmentExpressionSyntax)((ExpressionStatementSyntax)statement).Expression;
                        var reads = assignment.Right.DescendantNodes().OfType<InvocationExpressionSyntax>()
                            .Where(c => components.Any(x => SyntaxFactory.AreEquivalent(x.call, c)))
                            .ToList();
                        rewritten.Add(statement.ReplaceNodes(reads, (o, n) =>
                            SyntaxFactory.IdentifierName(components.First(x => SyntaxFactory.AreEquivalent(x.call, o)).temp).WithTriviaFrom(n)));
                        changed |= reads.Count > 0;
                        if (assignment.Right is InvocationExpressionSyntax call && GetInvokedName(call) == "GetComponent")
                        {
                            components.Add((((IdentifierNameSyntax)assignment.Left).Identifier.ValueText, call));
                        }
                    }

                    statements[i] = statements[i].ReplaceNode(block, block.WithStatements(SyntaxFactory.List(rewritten)));
                }

                return changed;
            });
        }

        private void MergeAdjacentGetFromMainThreadStatements()
        {
            MergeAdjacent(Helper.getFromMain);
        }

        private void MergeAdjacentEnqueueStatements()
        {
            MergeAdjacent(Helper.enqueue);
        }

        /// <summary>
        /// Neighbouring generated calls of one kind become one call: the main thread runs the
        /// same statements in the same order. Captures between queued calls move ahead, since a
        /// queued call has not run yet when the next capture is taken.
        /// </summary>
        private void MergeAdjacent(string name)
        {
            MergeAcross(name, statement => name == Helper.enqueue && IsGeneratedCapture(statement, out _), requireBetween: false);
        }

        /// <summary>
        /// Merges two generated calls of one kind that only statements which may move ahead of
        /// the first stand between; those statements end up before the merged call.
        /// </summary>
        private void MergeAcross(string name, Func<StatementSyntax, bool> movesAhead, bool requireBetween)
        {
            RewriteStatementLists(statements =>
            {
                var changed = false;
                for (var i = 0; i + 1 < statements.Count; i++)
                {
                    if (!IsGeneratedMainThreadCall(statements[i], name, out var firstBlock))
                    {
                        continue;
                    }

                    var j = i + 1;
                    while (j < statements.Count && movesAhead(statements[j]))
                    {
                        j++;
                    }

                    if ((requireBetween && j == i + 1) || j >= statements.Count || !IsGeneratedMainThreadCall(statements[j], name, out var secondBlock) ||
                        !CanShareBlock(firstBlock!, secondBlock!))
                    {
                        continue;
                    }

                    var between = statements.GetRange(i + 1, j - i - 1);
                    var merged = MergeMainThreadBlocks(statements[i], firstBlock!, secondBlock!).WithTriviaFrom(statements[i]);
                    statements.RemoveRange(i, j - i + 1);
                    statements.InsertRange(i, between.Append(merged));
                    i += between.Count - 1;
                    changed = true;
                }

                return changed;
            });
        }

        /// <summary>
        /// `GetFromMainThread(() => { ret = x; }); EnqueueOnMainThread(() => { ... ret ... });`
        /// reads inside the queued action when nothing else uses the temps: the worker no longer
        /// waits, and the value is still read on the main thread right before it is used.
        /// </summary>
        private void SinkAdjacentGetFromMainThreadIntoEnqueueStatements()
        {
            RewriteStatementLists(statements =>
            {
                var changed = false;
                for (var i = 0; i + 1 < statements.Count; i++)
                {
                    // Captures between the two read no temp, so the read may move past them.
                    var j = i + 1;
                    while (j < statements.Count && IsGeneratedCapture(statements[j], out _))
                    {
                        j++;
                    }

                    if (j >= statements.Count || !IsGeneratedReadBlock(statements[i], out var readBlock) ||
                        !IsGeneratedMainThreadCall(statements[j], Helper.enqueue, out var queuedBlock) ||
                        !CanShareBlock(readBlock!, queuedBlock!))
                    {
                        continue;
                    }

                    var temps = readBlock!.Statements.Select(s => ((IdentifierNameSyntax)((AssignmentExpressionSyntax)((ExpressionStatementSyntax)s).Expression).Left).Identifier.ValueText).ToList();
                    // Each temp is declared, assigned in the read and used only in the queued action.
                    if (temps.Any(t => CountUses(statements, t) != CountUses(new[] { readBlock }, t) + CountUses(new[] { queuedBlock! }, t) ||
                                       !statements.Take(i).Any(s => IsGeneratedTempDeclaration(s, out var n) && n == t)))
                    {
                        continue;
                    }

                    statements[j] = MergeMainThreadBlocks(statements[j], readBlock, queuedBlock!).WithTriviaFrom(statements[j]);
                    statements.RemoveAt(i);
                    changed = true;
                }

                return changed;
            });
        }

        private bool IsGeneratedCapture(StatementSyntax statement, out (string name, string source) capture)
        {
            capture = default;
            if (statement is LocalDeclarationStatementSyntax { Declaration.Variables.Count: 1 } local &&
                generatedCaptureNames.Contains(local.Declaration.Variables[0].Identifier.ValueText) &&
                local.Declaration.Variables[0].Initializer?.Value is IdentifierNameSyntax source)
            {
                capture = (local.Declaration.Variables[0].Identifier.ValueText, source.Identifier.ValueText);
                return true;
            }

            return false;
        }

        /// <summary>
        /// A second capture of the same local, with no write to it in between, reuses the first.
        /// </summary>
        private void CollapseDuplicateGeneratedLocalCaptures()
        {
            RewriteStatementLists(statements =>
            {
                var changed = false;
                for (var i = 0; i < statements.Count; i++)
                {
                    if (!IsGeneratedCapture(statements[i], out var first))
                    {
                        continue;
                    }

                    for (var j = i + 1; j < statements.Count; j++)
                    {
                        if (IsGeneratedCapture(statements[j], out var later) && later.source == first.source)
                        {
                            statements.RemoveAt(j);
                            for (var k = j; k < statements.Count; k++)
                            {
                                statements[k] = RenameIdentifier(statements[k], later.name, first.name);
                            }

                            changed = true;
                            j--;
                            continue;
                        }

                        // Anything that may write the source ends the run; so does a lambda or
                        // local function, which could write it later.
                        if (statements[j].DescendantNodesAndSelf().Any(n => n is LocalFunctionStatementSyntax ||
                                (n is AnonymousFunctionExpressionSyntax && !IsMainThreadLambdaCall(statements[j], Helper.enqueue, out _) && !IsMainThreadLambdaCall(statements[j], Helper.getFromMain, out _)) ||
                                (IsWriteTarget(n) && n is IdentifierNameSyntax id && id.Identifier.ValueText == first.source)))
                        {
                            break;
                        }
                    }
                }

                return changed;
            });
        }

        private static bool IsWriteTarget(SyntaxNode node)
        {
            return node is ExpressionSyntax expression && IsWrittenAccess(expression);
        }

        #endregion
    }
}
