using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using UnityEngine;

namespace CodeRewriter
{
	internal sealed partial class Optimizer : BaseScriptChanger
	{
		/// <summary>
		/// Evaluates whether a property access would require wrapping and whether the
		/// containing loop can be safely lifted to the main thread. This does not
		/// perform any rewriting; callers typically use the result to enqueue the
		/// containing loop.
		/// </summary>
		private bool ShouldEnqueueContainingLoopForPropertyAccess(ExpressionSyntax propertyAccess, SemanticModel semanticModel)
		{
			if (propertyAccess == null || semanticModel == null)
				return false;

			// GetTypeInfo and GetSymbolInfo throw when the node belongs to a different tree than
			// the semantic model, so a node taken from an already rewritten class must be rejected
			// here.
			if (propertyAccess.SyntaxTree == null || propertyAccess.SyntaxTree != semanticModel.SyntaxTree)
				return false;

			var typeInfo = semanticModel.GetTypeInfo(propertyAccess, m_token);
			var propertyType = typeInfo.Type;

			if (!IsUnityProxyStruct(propertyType))
				return false;

			var rootReceiver = GetPropertyAccessRootReceiver(propertyAccess);

			if (rootReceiver == null || !ReceiverRequiresCallSiteWrapping(rootReceiver, semanticModel))
				return false;

			// The nearest enclosing for or foreach loop decides the answer, as it is the loop that
			// gets enqueued; a while or do loop inside it is lifted along with it.
			var containingLoop = propertyAccess.AncestorsAndSelf()
				.OfType<StatementSyntax>()
				.FirstOrDefault(s => s is ForStatementSyntax || s is ForEachStatementSyntax || s is ForEachVariableStatementSyntax);

			if (containingLoop == null)
				return false;

			return CanLiftRegionToMainThread(containingLoop, semanticModel);
		}

		/// <summary>
		/// Wraps the property access once by enqueuing its containing loop onto the worker.
		/// Uses the same heuristics as the initial wrapping so call sites stay consistent.
		/// </summary>
		private bool TryEnqueueContainingLoopForPropertyAccess(ExpressionSyntax originalPropertyAccess, ExpressionSyntax currentPropertyAccess, SemanticModel semanticModel)
		{
			if (originalPropertyAccess == null || currentPropertyAccess == null)
				return false;

			if (!ShouldEnqueueContainingLoopForPropertyAccess(originalPropertyAccess, semanticModel))
				return false;

			// The loop is searched in the current tree, and as in the check on the original node
			// only for, foreach and deconstructing foreach count here.
			var containingLoop = currentPropertyAccess.AncestorsAndSelf()
				.OfType<StatementSyntax>()
				.FirstOrDefault(s => s is ForStatementSyntax || s is ForEachStatementSyntax || s is ForEachVariableStatementSyntax);

			if (containingLoop == null)
				return false;

			// Replacing the loop with an enqueue call requires a statement slot inside a block; a
			// loop that is the body of an if without braces is left alone.
			if (!(containingLoop.Parent is BlockSyntax))
				return false;

			// Moving text that holds #if or #region directives into another statement would split
			// the directive pairs, so such loops are not enqueued.
			if (ContainsPreprocessorDirectives(containingLoop))
				return false;

			return TryReplaceStatementWithEnqueue(containingLoop);
		}

		/// <summary>
		/// If the current occurrence of the property is used as the receiver of a
		/// method invocation whose return value is not used (e.g. `Time.deltaTime.ToString();`),
		/// enqueue the whole invocation so the method runs there.
		/// </summary>
		private bool TryEnqueueReceiverInvocationForPropertyAccess(ExpressionSyntax originalPropertyAccess, ExpressionSyntax currentPropertyAccess, SemanticModel semanticModel)
		{
			if (originalPropertyAccess == null || currentPropertyAccess == null || semanticModel == null)
				return false;

			// Ensure the current property access is being used as the receiver of a member access inside an invocation
			if (!(currentPropertyAccess.Parent is MemberAccessExpressionSyntax currentMemberAccess) || currentMemberAccess.Expression != currentPropertyAccess)
				return false;

			if (!(currentMemberAccess.Parent is InvocationExpressionSyntax currentInvocation) || currentInvocation.Expression != currentMemberAccess)
				return false;

			// Also ensure the original property access was used in the same way so we don't mass-enqueue unrelated code
			if (!(originalPropertyAccess.Parent is MemberAccessExpressionSyntax originalMemberAccess) || originalMemberAccess.Expression != originalPropertyAccess)
				return false;

			if (!(originalMemberAccess.Parent is InvocationExpressionSyntax originalInvocation) || originalInvocation.Expression != originalMemberAccess)
				return false;

			var symInfo = semanticModel.GetSymbolInfo(originalInvocation, m_token);
			var methodSymbol = symInfo.Symbol as IMethodSymbol ?? symInfo.CandidateSymbols.OfType<IMethodSymbol>().FirstOrDefault();
			if (methodSymbol == null)
				return false;

			// Skip non-void methods whose return value is consumed
			if (!methodSymbol.ReturnsVoid && IsReturnValueUsed(originalInvocation))
				return false;

			// Enqueue only the invocation (without trailing trivia) so formatting of the surrounding block is preserved
			var invocationWithoutTrivia = originalInvocation.WithoutTrivia().ToString();
			// The current invocation node is replaced while the text comes from the original node,
			// so edits already made to the current tree inside the call are not carried into the
			// enqueued text.
			EnqueueStatement(currentInvocation, invocationWithoutTrivia, true);
			return true;
		}

		/// <summary>
		/// Determines whether the property access should be hoisted to the call-site wrapper.
		/// </summary>
		private bool ShouldWrapPropertyAccessAtCallSite(ExpressionSyntax propertyAccess, SemanticModel semanticModel)
		{
			if (propertyAccess == null || semanticModel == null)
				return false;

			if (propertyAccess.SyntaxTree == null || propertyAccess.SyntaxTree != semanticModel.SyntaxTree)
				return false;

			var rootReceiver = GetPropertyAccessRootReceiver(propertyAccess);
			if (rootReceiver == null)
				return false;

			if (ReceiverRequiresCallSiteWrapping(rootReceiver, semanticModel))
				return true;

			// A receiver that does not require wrapping still qualifies when its symbol is scoped
			// to the method, such as a local or parameter.
			var receiverSymbol = semanticModel.GetSymbolInfo(rootReceiver, m_token).Symbol;
			return IsMethodScopedSymbol(receiverSymbol);
		}

		/// <summary>
		/// Replaces the property access with a lambda wrapper so the worker thread can evaluate it
		/// safely.  The wrapper is enqueued and the resulting value (or variable) is substituted at
		/// the original call site.
		/// </summary>
		private void WrapPropertyAccessAtCallSite(ExpressionSyntax originalPropertyAccess, ExpressionSyntax currentPropertyAccess, SemanticModel semanticModel)
		{
			if (originalPropertyAccess == null || currentPropertyAccess == null)
				return;

			// Handle simple assignment: `x = <prop>` => enqueue `x = prop` on main thread
			if (currentPropertyAccess.Parent is AssignmentExpressionSyntax assignParent && assignParent.Left == currentPropertyAccess)
			{
				// If the containing statement has preprocessor directives, attempt to re-enqueue that statement
				if (assignParent.Parent is StatementSyntax assignParentStmt && ContainsPreprocessorDirectives(assignParentStmt))
				{
					// When the directive-bearing statement cannot be enqueued as a whole, this
					// falls through and enqueues the assignment alone.
					if (TryReplaceStatementWithEnqueue(assignParentStmt))
						return;
				}

				var assignText = assignParent.ToString();
				EnqueueStatement(assignParent, assignText, true);
				return;
			}

			// Handle increment/decrement on this property access: `++<prop>` etc => enqueue the unary expression
			if (currentPropertyAccess.Parent is PrefixUnaryExpressionSyntax prefixUnary && (prefixUnary.IsKind(SyntaxKind.PreIncrementExpression) || prefixUnary.IsKind(SyntaxKind.PreDecrementExpression)))
			{
				if (currentPropertyAccess.Parent.Parent is StatementSyntax unaryStmt && ContainsPreprocessorDirectives(unaryStmt))
				{
					if (TryReplaceStatementWithEnqueue(unaryStmt))
						return;
				}
				var unaryText = currentPropertyAccess.Parent.ToString();
				// The property node, not the unary node, is passed as the location, while the text
				// passed in covers the full increment or decrement.
				EnqueueStatement(currentPropertyAccess, unaryText, true);
				return;
			}

			if (currentPropertyAccess.Parent is PostfixUnaryExpressionSyntax postfixUnary && (postfixUnary.IsKind(SyntaxKind.PostIncrementExpression) || postfixUnary.IsKind(SyntaxKind.PostDecrementExpression)))
			{
				if (currentPropertyAccess.Parent.Parent is StatementSyntax unaryStmt && ContainsPreprocessorDirectives(unaryStmt))
				{
					if (TryReplaceStatementWithEnqueue(unaryStmt))
						return;
				}
				var unaryText = currentPropertyAccess.Parent.ToString();
				EnqueueStatement(currentPropertyAccess, unaryText, true);
				return;
			}

			// The first enclosing statement that sits directly in a block is where the temporary
			// and its main-thread fetch are inserted, so the fetch runs just before that
			// statement.
			var statement = currentPropertyAccess.AncestorsAndSelf()
				.OfType<StatementSyntax>()
				.FirstOrDefault(s => s.Parent is BlockSyntax);

			if (statement == null)
				return;

			// If the statement contains embedded preprocessor directives, leave it untouched.
			if (ContainsPreprocessorDirectives(statement))
				return;

			// Use an annotation to preserve statement identity across intermediate edits.
			var annotation = new SyntaxAnnotation("TH_GET_PROP_STMT", Guid.NewGuid().ToString());

			// Insert the annotation on the original statement node into the current tree
			classDeclaration = classDeclaration.ReplaceNode(statement, statement.WithAdditionalAnnotations(annotation));

			// Find the annotated statement node in the current syntax tree
			var annotatedStatement = classDeclaration.GetAnnotatedNodes(annotation).OfType<StatementSyntax>().FirstOrDefault();
			if (annotatedStatement == null)
				return;

			if (!(annotatedStatement.Parent is BlockSyntax block))
				return;

			// The index is read only to bail out early; the later replacement changes the tree, so
			// the index is recomputed below before inserting.
			var insertIndex = block.Statements.IndexOf(annotatedStatement);
			if (insertIndex < 0)
				return;

			// Use the node currently present in the annotated statement so we don't rely on syntax location equality
			currentPropertyAccess = classDeclaration.GetCurrentNode(originalPropertyAccess);
			if (currentPropertyAccess == null)
				return;

			// For safety, ensure the found property belongs to the same syntax tree as the original property access
			if (originalPropertyAccess.SyntaxTree == null || originalPropertyAccess.SyntaxTree != semanticModel.SyntaxTree)
				return;

			var typeInfo = semanticModel.GetTypeInfo(originalPropertyAccess, m_token);
			var propertyType = typeInfo.Type;
			var typeName = Helper.GetParsableTypeName(propertyType);

			// Without a type name that parses, no local can be declared, so the access is left in
			// place.
			if (string.IsNullOrWhiteSpace(typeName))
				return;

			// For example the statement `x = t.position;` becomes `T ret_prop = default;
			// getFromMain(() => { ret_prop = t.position; }); x = ret_prop;`, where T is the parsed
			// type name and the variable name may carry a suffix to stay unique.
			var variableName = GenerateUniqueVariableName("ret_prop");
			var localDecl = SyntaxFactory.LocalDeclarationStatement(
				SyntaxFactory.VariableDeclaration(SyntaxFactory.ParseTypeName(typeName))
					.WithVariables(SyntaxFactory.SingletonSeparatedList(
						SyntaxFactory.VariableDeclarator(SyntaxFactory.Identifier(variableName))
							.WithInitializer(SyntaxFactory.EqualsValueClause(SyntaxFactory.LiteralExpression(SyntaxKind.DefaultLiteralExpression)))
					))
			);

			// Trivia is stripped so comments or line breaks around the access are not copied into
			// the lambda.
			var propertyCopyExpression = originalPropertyAccess.WithoutTrivia().ToString();
			var assignmentLambda = SyntaxFactory.ParenthesizedLambdaExpression()
				.WithBlock(SyntaxFactory.Block(
					SyntaxFactory.ExpressionStatement(
						SyntaxFactory.AssignmentExpression(
							SyntaxKind.SimpleAssignmentExpression,
							SyntaxFactory.IdentifierName(variableName),
							SyntaxFactory.ParseExpression(propertyCopyExpression)
						)
					)
				));

			var setupStatement = SyntaxFactory.ExpressionStatement(
				SyntaxFactory.InvocationExpression(SyntaxFactory.IdentifierName(Helper.getFromMain))
					.WithArgumentList(SyntaxFactory.ArgumentList(
						SyntaxFactory.SingletonSeparatedList(
							SyntaxFactory.Argument(assignmentLambda)
						)
					))
			);

			// Replace the current property access with the generated variable identifier
			classDeclaration = classDeclaration.ReplaceNode(currentPropertyAccess, SyntaxFactory.IdentifierName(variableName).WithTriviaFrom(currentPropertyAccess));

			// Re-find the annotated statement (tree changed after the replacement) then get its parent block.
			annotatedStatement = classDeclaration.GetAnnotatedNodes(annotation).OfType<StatementSyntax>().FirstOrDefault();
			if (annotatedStatement == null)
				return;

			if (!(annotatedStatement.Parent is BlockSyntax updatedBlock))
				return;

			// Find the index of the annotated statement in the updated block.
			insertIndex = updatedBlock.Statements.IndexOf(annotatedStatement);
			if (insertIndex < 0)
				return;

			// Build the new statements list and insert declarations and setup before the original statement.
			var originalStatements = updatedBlock.Statements;
			var newStatements = originalStatements.Insert(insertIndex, localDecl);
			// The declaration goes first and the fetch second, both ahead of the original
			// statement, so the variable exists before the lambda assigns it and holds the value
			// before it is used.
			newStatements = newStatements.Insert(insertIndex + 1, setupStatement);
			var newBlock = updatedBlock.WithStatements(newStatements);

			classDeclaration = classDeclaration.ReplaceNode(updatedBlock, newBlock);
		}

		/// <summary>
		/// Returns true when the current property access is the left-hand side of an assignment.
		/// Unless it is a plain `=` assignment, a cache refresh statement for the tracked variable
		/// is added once to normalUpdate.
		/// </summary>
		bool CheckForAssignment(ExpressionSyntax originalPropertyAccess, ExpressionSyntax currentPropertyAccess, string variableName, string normalizedPropertyName, SemanticModel semanticModel)
		{
			bool isAssignmentTarget = false;
			bool isStrictlySimpleAssignment = false;

			// If currentPropertyAccess is the left-hand side of an AssignmentExpression, mark it
			if (currentPropertyAccess?.Parent is AssignmentExpressionSyntax currentAssign && currentAssign.Left == currentPropertyAccess)
			{
				isAssignmentTarget = true;
				isStrictlySimpleAssignment = currentAssign.IsKind(SyntaxKind.SimpleAssignmentExpression);
			}

			// Plain `=` writes are skipped; any other access, including compound assignments and
			// reads, adds the refresh statement to Update once, guarded by InUpdate, so the cached
			// field is re-read each frame.
			if (!isStrictlySimpleAssignment && variables.TryGetValue(normalizedPropertyName, out VariableInfo storedVariable) && !storedVariable.InUpdate && normalUpdate != null)
			{
				// Without a semantic model the type is null and
				// BuildUpdateCacheAssignmentStatement decides whether that still yields a
				// statement.
				var propertyTypeInfo = semanticModel != null ? semanticModel.GetTypeInfo(originalPropertyAccess, m_token) : default;
				var propertyType = propertyTypeInfo.Type;
				var cacheStatement = BuildUpdateCacheAssignmentStatement(variableName, originalPropertyAccess, propertyType, semanticModel);
				if (cacheStatement != null)
				{
					normalUpdate = normalUpdate.AddBodyStatements(cacheStatement);
					storedVariable.InUpdate = true;
					storedVariable.RefreshAssignmentText = cacheStatement.WithoutTrivia().ToString();
					if (string.IsNullOrWhiteSpace(storedVariable.ReceiverText))
						storedVariable.ReceiverText = GetRootReceiverText(originalPropertyAccess);
				}
			}

			// The result reports any assignment to the property, compound ones included, not only
			// plain `=`.
			return isAssignmentTarget;
		}

		async Task SetupBasicFunctions()
		{
			bool hasExistingUpdateStatements = normalUpdate != null && HasExecutableBody(normalUpdate);
			var startFn = FindMethodByName("Start");

			// A Start method is created only when Update already has statements to move; otherwise
			// a missing Start stays missing.
			if (startFn == null && hasExistingUpdateStatements)
				startFn = GetMethod("Start");

			FindParallelFunctions(startFn, hasExistingUpdateStatements);
			FindSingleExecutionFunctions();
			NormalizeParallelFunctions();

			// With no parallel functions there is nothing to run on a worker, so no lifecycle
			// hooks are added.
			if (parallelFunctions.Count == 0)
				return;

			// Earlier passes replaced nodes in the class, so the stored method references are
			// refreshed before they are edited again.
			parallelFunctions = GetCurrentMethods(parallelFunctions);
			normalUpdate = GetCurrentMethod(normalUpdate);
			NormalizeParallelFunctions();

			// The first parallel function receives the statements moved out of Update.
			var threadFn = parallelFunctions[0];

			if (normalUpdate != null)
			{
				HoistGeneratedUpdateCacheLocalsToFields();
				RefreshExistingUpdateCacheFieldNames();
				MoveUserUpdateStatementsToParallel(ref normalUpdate, ref threadFn);
				parallelFunctions[0] = threadFn;
			}

			// The class is written into the solution before crawling so CrawlMethod works against
			// the updated syntax and semantic model.
			await FlushCurrentClassIntoSolutionAsync().ConfigureAwait(false);

			await CrawlMethod().ConfigureAwait(false);

			// Re-normalize after rewrites overwrite node references embedded in parallel entries.
			NormalizeParallelFunctions();

			// Ensure the lifecycle bridges exist.
			var onEnable = GetMethod("OnEnable");
			var onDisable = GetMethod("OnDisable");
			// OnEnable starts the parallel work and OnDisable stops it; both methods are fetched
			// or created before the calls are added.
			AddFunctionCall(onEnable, Helper.enableMult, null);
			AddFunctionCall(onDisable, Helper.disableMult, null);
		}
	}
}
