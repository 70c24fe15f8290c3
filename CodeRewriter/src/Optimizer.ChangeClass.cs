/*
 * Rewrites a class so that chosen method calls, property accesses and object creations inside the
 * methods held in parallelFunctions go through generated replacements. ChangeClassAsync drives the
 * whole run: it gets one semantic model, refreshes the function list, walks every node of each
 * function and keeps those that the ShouldCollect predicates accept. It then tracks the kept nodes
 * in the classDeclaration field before handing them to the Replace steps and the cleanup passes.
 * The predicates resolve Roslyn symbols, try candidate symbols when binding fails, and otherwise
 * look the member name up in configured maps along the receiver's base-type chain. The shared
 * state is classDeclaration, parallelFunctions and the variables dictionary.
 */
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;

namespace CodeRewriter
{
    internal sealed partial class Optimizer : BaseScriptChanger
    {

        private async Task ChangeClassAsync(CancellationToken ct = default)
        {
            // The one model fetched here serves every ShouldCollect check and Replace call below,
            // so each node it is asked about must belong to the tree it was built from.
            var model = await GetCurrentModelAsync(ct).ConfigureAwait(false);
            // The list is emptied and refilled in place rather than reassigned, so any other
            // holder of the same list object sees the refreshed methods.
            var currentParallelFunctions = GetCurrentMethods(parallelFunctions);
            parallelFunctions.Clear();
            parallelFunctions.AddRange(currentParallelFunctions);

            NormalizeParallelFunctions();
            ExpandParallelFunctionsWithinCurrentClass(model, ct);
            // Normalization runs a second time so that the list the walk below reads has gone
            // through it after expansion as well.
            NormalizeParallelFunctions();

            var invocationExpressions = new List<InvocationExpressionSyntax>();
            var propertyAccesses = new List<ExpressionSyntax>();
            var objectCreations = new List<ObjectCreationExpressionSyntax>();

            foreach (var function in parallelFunctions)
            {
                // DescendantNodes reaches every nested node, including code inside lambdas. For a
                // call such as a.B(), the callee a.B is also visited on its own and checked as a
                // property access.
                foreach (var node in function.DescendantNodes())
                {
                    if (node is InvocationExpressionSyntax invocation)
                    {
                        if (!ShouldCollectInvocation(invocation, model, ct))
                        {
                            continue;
                        }

                        invocationExpressions.Add(invocation);
                    }
                    else if (node is ObjectCreationExpressionSyntax objectCreation)
                    {
                        if (!ShouldCollectObjectCreation(objectCreation, model, ct))
                        {
                            continue;
                        }

                        objectCreations.Add(objectCreation);
                    }
                    else if (node is MemberAccessExpressionSyntax memberAccess)
                    {
                        if (!ShouldCollectPropertyAccess(memberAccess, model, ct))
                        {
                            continue;
                        }

                        propertyAccesses.Add(memberAccess);
                    }
                    else if (node is IdentifierNameSyntax identifierName)
                    {
                        // For x.Y the name Y is skipped, because the enclosing member access x.Y
                        // is checked as a whole. The left-hand x is still checked, as is any
                        // identifier that stands alone.
                        if (identifierName.Parent is MemberAccessExpressionSyntax parentAccess && parentAccess.Name == identifierName)
                        {
                            continue;
                        }

                        if (ShouldCollectPropertyAccess(identifierName, model, ct))
                        {
                            propertyAccesses.Add(identifierName);
                        }
                    }
                }
            }

            var allNodes = invocationExpressions.Cast<SyntaxNode>()
                            .Concat(propertyAccesses)
                            .Concat(objectCreations);
            // TrackNodes lets the Replace steps find these original nodes again after earlier
            // edits have replaced classDeclaration, since the lists still hold the untouched
            // original nodes.
            classDeclaration = classDeclaration.TrackNodes(allNodes);

            var fieldDeclarations = new List<FieldDeclarationSyntax>();
            // Write-only properties are worked out from the collected accesses before any
            // replacement changes the tree.
            var writeOnlyProperties = ComputeWriteOnlyProperties(propertyAccesses);

            ReplaceMethodCalls(invocationExpressions, model, ref fieldDeclarations);
            ReplaceProperties(propertyAccesses, writeOnlyProperties, ref fieldDeclarations, model);
            ReplaceObjectCreations(objectCreations, model);
            RefreshSynchronousMainThreadWritesWithCurrentSnapshots();
            MergeForeachSnapshotRefreshLoops();

            // Fields are inserted only when a Replace step produced some. Inserting at index 0
            // from last to first keeps their list order. For example, [A, B, C] goes in as C, then
            // B, then A, giving A, B, C ahead of the existing members.
            if (fieldDeclarations.Count > 0)
            {
                var currentMembers = classDeclaration.Members;
                for (var i = fieldDeclarations.Count - 1; i >= 0; i--)
                {
                    currentMembers = currentMembers.Insert(0, fieldDeclarations[i]);
                }

                classDeclaration = classDeclaration.WithMembers(currentMembers);
            }
            // These cleanup passes run after the generated fields are in place and operate on the
            // current classDeclaration.
            SimplifyTemporaryAliases();
            ReuseIdenticalGetFromMainThreadReads();
            InlineReturnedGetFromMainThreadAliases();
            MergeGetFromMainThreadStatementsSeparatedByGeneratedTemps();
            FoldOverlapGetComponentReadsIntoMainThreadBlock();
            MergeAdjacentGetFromMainThreadStatements();
            SinkAdjacentGetFromMainThreadIntoEnqueueStatements();
            MergeAdjacentEnqueueStatements();
            CollapseDuplicateGeneratedLocalCaptures();
        }

        /// <summary>
        /// Returns false when either argument is null. The implicit delta-time test comes before
        /// the receiver type is looked up. If the symbol cannot be resolved, or no rule accepts it,
        /// the configured function map has the last word.
        /// </summary>
        private bool ShouldCollectInvocation(InvocationExpressionSyntax invocation, SemanticModel semanticModel, CancellationToken ct)
        {
            if (invocation == null || semanticModel == null)
            {
                return false;
            }

            var methodSymbol = ResolveMethodSymbol(invocation, semanticModel, ct);
            if (methodSymbol != null)
            {
                if (IsImplicitDeltaTimeUnityInvocation(methodSymbol, invocation))
                {
                    return true;
                }

                var receiverType = GetInvocationReceiverType(invocation, semanticModel, ct);
                if (Helper.ShouldReplaceMethod(methodSymbol, receiverType) ||
                    ShouldWrapSourceMethodCall(methodSymbol))
                {
                    return true;
                }
            }

            // Only calls written as receiver.Name(...) can match here. A bare Foo() call falls
            // through to false.
            return MatchesConfiguredFunctionMap(invocation, semanticModel, ct);
        }

        private bool ShouldCollectPropertyAccess(ExpressionSyntax propertyAccess, SemanticModel semanticModel, CancellationToken ct)
        {
            if (propertyAccess == null || semanticModel == null)
            {
                return false;
            }

            // An access inside a generated null-safe property expression is never collected, even
            // if its property would otherwise match.
            if (IsInsideGeneratedNullSafePropertyExpression(propertyAccess))
            {
                return false;
            }

            var propertySymbol = ResolvePropertySymbol(propertyAccess, semanticModel, ct);
            if (propertySymbol != null)
            {
                var receiverType = GetPropertyReceiverType(propertyAccess, semanticModel, ct);
                if (ShouldReplaceProperty(propertySymbol, receiverType))
                {
                    return true;
                }
            }

            return MatchesConfiguredPropertyMap(propertyAccess, semanticModel, ct);
        }

        private bool ShouldCollectObjectCreation(ObjectCreationExpressionSyntax objectCreation, SemanticModel semanticModel, CancellationToken ct)
        {
            if (objectCreation == null || semanticModel == null)
            {
                return false;
            }

            var typeInfo = semanticModel.GetTypeInfo(objectCreation, ct);
            // When binding fails, Type can be null, so the converted type and then the type
            // written after new are tried in turn. A null objectType is still passed to
            // Helper.ShouldReplaceObjectCreation.
            var objectType = typeInfo.Type ?? typeInfo.ConvertedType;
            if (objectType == null && objectCreation.Type != null)
            {
                objectType = semanticModel.GetTypeInfo(objectCreation.Type, ct).Type;
            }

            return Helper.ShouldReplaceObjectCreation(objectType);
        }

        /// <summary>
        /// Returns the bound method, or else the first method among the candidate symbols, as when
        /// overload resolution is ambiguous. In that case the result is just one of several
        /// possible overloads.
        /// </summary>
        private static IMethodSymbol ResolveMethodSymbol(InvocationExpressionSyntax invocation, SemanticModel semanticModel, CancellationToken ct)
        {
            if (invocation == null || semanticModel == null)
            {
                return null;
            }

            var symbolInfo = semanticModel.GetSymbolInfo(invocation, ct);
            if (symbolInfo.Symbol is IMethodSymbol directMethodSymbol)
            {
                return directMethodSymbol;
            }

            foreach (var candidate in symbolInfo.CandidateSymbols)
            {
                if (candidate is IMethodSymbol candidateMethodSymbol)
                {
                    return candidateMethodSymbol;
                }
            }

            return null;
        }

        /// <summary>
        /// Besides direct property symbols, an accessor method bound in place of its property, such
        /// as a getter, is mapped back through AssociatedSymbol. Candidate symbols are tried in the
        /// same two ways.
        /// </summary>
        private static IPropertySymbol ResolvePropertySymbol(ExpressionSyntax propertyAccess, SemanticModel semanticModel, CancellationToken ct)
        {
            if (propertyAccess == null || semanticModel == null)
            {
                return null;
            }

            var symbolInfo = semanticModel.GetSymbolInfo(propertyAccess, ct);
            if (symbolInfo.Symbol is IPropertySymbol directPropertySymbol)
            {
                return directPropertySymbol;
            }

            if (symbolInfo.Symbol is IMethodSymbol methodSymbol &&
                methodSymbol.AssociatedSymbol is IPropertySymbol associatedPropertySymbol)
            {
                return associatedPropertySymbol;
            }

            foreach (var candidate in symbolInfo.CandidateSymbols)
            {
                if (candidate is IPropertySymbol candidateProperty)
                {
                    return candidateProperty;
                }

                if (candidate is IMethodSymbol candidateMethod &&
                    candidateMethod.AssociatedSymbol is IPropertySymbol associatedProperty)
                {
                    return associatedProperty;
                }
            }

            return null;
        }

        private bool MatchesConfiguredFunctionMap(InvocationExpressionSyntax invocation, SemanticModel semanticModel, CancellationToken ct)
        {
            if (!(invocation?.Expression is MemberAccessExpressionSyntax memberAccess))
            {
                return false;
            }

            // The receiver's type, not the declared container of the member, picks the map entry.
            // A call on a derived-type variable is therefore matched through that type's base
            // chain.
            var receiverType = GetExpressionType(memberAccess.Expression, semanticModel, ct);
            var memberName = memberAccess.Name.Identifier.ValueText;
            return TypeHierarchyContainsConfiguredMember(receiverType, memberName, ThreadHarmonizerEditor.DataIO._functionMap);
        }

        private bool MatchesConfiguredPropertyMap(ExpressionSyntax propertyAccess, SemanticModel semanticModel, CancellationToken ct)
        {
            if (propertyAccess == null)
            {
                return false;
            }

            // Only MemberAccessExpressionSyntax and IdentifierNameSyntax yield a name. Any other
            // expression, or an empty name, returns false before the type lookup.
            var memberName = GetPropertyMemberName(propertyAccess);
            if (string.IsNullOrWhiteSpace(memberName))
            {
                return false;
            }

            var receiverType = GetPropertyReceiverType(propertyAccess, semanticModel, ct);
            return TypeHierarchyContainsConfiguredMember(receiverType, memberName, ThreadHarmonizerEditor.DataIO._propertyMap);
        }

        private static string GetPropertyMemberName(ExpressionSyntax propertyAccess)
        {
            if (propertyAccess is MemberAccessExpressionSyntax memberAccess)
            {
                return memberAccess.Name.Identifier.ValueText;
            }

            if (propertyAccess is IdentifierNameSyntax identifierName)
            {
                return identifierName.Identifier.ValueText;
            }

            return null;
        }

        /// <summary>
        /// For obj.Prop the receiver is obj's type. For a bare Prop there is no receiver
        /// expression, so the property's containing type is used, and null if the property cannot
        /// be resolved.
        /// </summary>
        private ITypeSymbol GetPropertyReceiverType(ExpressionSyntax propertyAccess, SemanticModel semanticModel, CancellationToken ct)
        {
            if (propertyAccess is MemberAccessExpressionSyntax memberAccess)
            {
                return GetExpressionType(memberAccess.Expression, semanticModel, ct);
            }

            var propertySymbol = ResolvePropertySymbol(propertyAccess, semanticModel, ct);
            return propertySymbol?.ContainingType;
        }

        private ITypeSymbol GetInvocationReceiverType(InvocationExpressionSyntax invocation, SemanticModel semanticModel, CancellationToken ct)
        {
            if (!(invocation?.Expression is MemberAccessExpressionSyntax memberAccess))
            {
                return null;
            }

            return GetExpressionType(memberAccess.Expression, semanticModel, ct);
        }

        /// <summary>
        /// Type info is tried first. When it yields nothing, as for a method group, the bound
        /// symbol's declared type or return type is used. An alias to a namespace gives null
        /// through the as cast.
        /// </summary>
        private ITypeSymbol GetExpressionType(ExpressionSyntax expression, SemanticModel semanticModel, CancellationToken ct)
        {
            if (expression == null || semanticModel == null)
            {
                return null;
            }

            var typedSymbol = semanticModel.GetTypeInfo(expression, ct).Type;
            if (typedSymbol != null)
            {
                return typedSymbol;
            }

            var symbol = semanticModel.GetSymbolInfo(expression, ct).Symbol;
            switch (symbol)
            {
                case ILocalSymbol localSymbol:
                    return localSymbol.Type;
                case IParameterSymbol parameterSymbol:
                    return parameterSymbol.Type;
                case IFieldSymbol fieldSymbol:
                    return fieldSymbol.Type;
                case IPropertySymbol propertySymbol:
                    return propertySymbol.Type;
                case IMethodSymbol methodSymbol:
                    return methodSymbol.ReturnType;
                case IAliasSymbol aliasSymbol:
                    return aliasSymbol.Target as ITypeSymbol;
                default:
                    return null;
            }
        }

        /// <summary>
        /// Walks from the receiver type up through BaseType, comparing each type's simple Name with
        /// the map keys, so namespaces are ignored. Interfaces are not visited. An array or type
        /// parameter is not an INamedTypeSymbol, so only the type itself is checked. Example:
        /// Derived inherits Base and the map holds {"Base": {"Run"}}; Derived misses, Base has Run,
        /// and the result is true.
        /// </summary>
        private static bool TypeHierarchyContainsConfiguredMember(
            ITypeSymbol receiverType,
            string memberName,
            Dictionary<string, HashSet<string>> configuredMembers)
        {
            if (receiverType == null || string.IsNullOrWhiteSpace(memberName) || configuredMembers == null)
            {
                return false;
            }

            for (var currentType = receiverType; currentType != null; currentType = (currentType as INamedTypeSymbol)?.BaseType)
            {
                if (configuredMembers.TryGetValue(currentType.Name, out var members) &&
                    members.Contains(memberName))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Strips member accesses from the right: a.b.c gives a. The walk stops at any other node,
        /// so a.b().c gives the call a.b().
        /// </summary>
        private static ExpressionSyntax GetRootReceiverExpression(ExpressionSyntax expression)
        {
            var currentExpression = expression;
            while (currentExpression is MemberAccessExpressionSyntax memberAccess)
            {
                currentExpression = memberAccess.Expression;
            }

            return currentExpression;
        }

        private static string GetRootReceiverText(ExpressionSyntax expression)
        {
            var rootReceiver = GetRootReceiverExpression(expression);
            // Trivia is removed so the text can be compared ordinally with the stored ReceiverText
            // values.
            return rootReceiver?.WithoutTrivia().ToString();
        }

        /// <summary>
        /// Gathers one parsed statement for each variables entry whose ReceiverText exactly equals
        /// receiverText and that has refresh text. The statements follow the dictionary's
        /// enumeration order, and an empty list comes back when receiverText is blank.
        /// </summary>
        private List<StatementSyntax> BuildRefreshStatementsForReceiver(string receiverText)
        {
            var result = new List<StatementSyntax>();
            if (string.IsNullOrWhiteSpace(receiverText))
            {
                return result;
            }

            foreach (var variable in variables.Values)
            {
                if (variable == null ||
                    !string.Equals(variable.ReceiverText, receiverText, StringComparison.Ordinal) ||
                    string.IsNullOrWhiteSpace(variable.RefreshAssignmentText))
                {
                    continue;
                }

                var refreshStatement = SyntaxFactory.ParseStatement(variable.RefreshAssignmentText);
                if (refreshStatement != null)
                {
                    result.Add(refreshStatement);
                }
            }

            return result;
        }

        /// <summary>
        /// Matches only the exact shape getFromMain(() =&gt; { ... }) used as a statement. The
        /// callee must be a bare identifier equal to Helper.getFromMain, with exactly one lambda
        /// argument that has a block body. An awaited or qualified call, or an expression-bodied
        /// lambda, does not match.
        /// </summary>
        private static bool TryGetSynchronousGetFromMainThreadBlock(ExpressionStatementSyntax statement, out BlockSyntax block)
        {
            block = null;

            if (!(statement?.Expression is InvocationExpressionSyntax invocation) ||
                !(invocation.Expression is IdentifierNameSyntax identifierName) ||
                !string.Equals(identifierName.Identifier.ValueText, Helper.getFromMain, StringComparison.Ordinal) ||
                !(invocation.ArgumentList?.Arguments is { Count: 1 } arguments) ||
                !(arguments[0].Expression is LambdaExpressionSyntax lambda) ||
                !(lambda.Body is BlockSyntax lambdaBlock))
            {
                return false;
            }

            block = lambdaBlock;
            return true;
        }

        /// <summary>
        /// Only the block's first statement is inspected. a.b.C(x) and a.b.c = v both yield "a".
        /// Any other first statement leaves sourceExpression null, and GetRootReceiverText then
        /// returns null.
        /// </summary>
        private static string TryGetReceiverTextFromSyncMainThreadBlock(BlockSyntax block)
        {
            if (block == null || block.Statements.Count == 0)
            {
                return null;
            }

            var firstStatement = block.Statements[0];
            ExpressionSyntax sourceExpression = null;

            if (firstStatement is ExpressionStatementSyntax expressionStatement)
            {
                switch (expressionStatement.Expression)
                {
                    case InvocationExpressionSyntax invocation when invocation.Expression is MemberAccessExpressionSyntax memberAccess:
                        sourceExpression = memberAccess.Expression;
                        break;
                    case AssignmentExpressionSyntax assignment when assignment.Left is MemberAccessExpressionSyntax memberAccess:
                        sourceExpression = memberAccess.Expression;
                        break;
                }
            }

            return GetRootReceiverText(sourceExpression);
        }

        /// <summary>
        /// Appends, at the end of each matching main-thread block, the refresh assignments recorded
        /// for that block's receiver that the block does not already contain. The duplicate test
        /// also stops the same refresh text from being added twice from different variables.
        /// </summary>
        private void RefreshSynchronousMainThreadWritesWithCurrentSnapshots()
        {
            // The blocks are all found in one snapshot and replaced together after the loop, since
            // a block replaced alone would leave the later blocks of the snapshot out of the tree.
            var updatedBlocks = new Dictionary<BlockSyntax, BlockSyntax>();
            // ToList fixes the set of statements before any block is rebuilt.
            foreach (var statement in classDeclaration.DescendantNodes().OfType<ExpressionStatementSyntax>().ToList())
            {
                if (!TryGetSynchronousGetFromMainThreadBlock(statement, out var block))
                {
                    continue;
                }

                var receiverText = TryGetReceiverTextFromSyncMainThreadBlock(block);
                if (string.IsNullOrWhiteSpace(receiverText))
                {
                    continue;
                }

                var refreshStatements = BuildRefreshStatementsForReceiver(receiverText);
                // A block is left unchanged when its receiver has no recorded refresh assignments.
                if (refreshStatements is null || refreshStatements.Count == 0)
                {
                    continue;
                }

                // Texts are compared without trivia, so a refresh line that differs from an
                // existing one only in whitespace or comments counts as already present.
                var existingStatementTexts = new HashSet<string>(
                    block.Statements.Select(s => s.WithoutTrivia().ToString()),
                    StringComparer.Ordinal);
                var statementsToAppend = new List<StatementSyntax>();
                foreach (var refreshStatement in refreshStatements)
                {
                    var refreshStatementText = refreshStatement?.WithoutTrivia().ToString();
                    if (string.IsNullOrWhiteSpace(refreshStatementText) ||
                        existingStatementTexts.Contains(refreshStatementText))
                    {
                        continue;
                    }

                    existingStatementTexts.Add(refreshStatementText);
                    // The text is parsed again, so each appended statement is a new node rather
                    // than the one built for the variable.
                    statementsToAppend.Add(SyntaxFactory.ParseStatement(refreshStatementText));
                }

                if (statementsToAppend.Count == 0)
                {
                    continue;
                }

                var updatedBlock = block.WithStatements(block.Statements.AddRange(statementsToAppend));
                updatedBlocks[block] = updatedBlock;
            }

            // Every collected block is swapped in one ReplaceNodes call keyed on the original
            // nodes. When none changed, the dictionary is empty and no block is altered.
            classDeclaration = classDeclaration.ReplaceNodes(updatedBlocks.Keys, (original, _) => updatedBlocks[original]);
        }
    }
}
