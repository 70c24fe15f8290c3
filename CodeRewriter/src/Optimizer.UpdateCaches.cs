/*
 * Finds and reshapes cache variables in the update method held in normalUpdate, working on the
 * Roslyn trees in normalUpdate and classDeclaration and replacing them with rebuilt nodes, since
 * syntax nodes are immutable. RefreshExistingUpdateCacheFieldNames picks out hand-written class
 * fields that the update method assigns as snapshots and that other members also mention.
 * IsKnownUpdateCacheName then accepts those names alongside names carrying Helper.namePrefix, and
 * SeedExistingUpdateCaches records each such assignment in the variables map, keyed by the
 * expression it caches. HoistGeneratedUpdateCacheLocalsToFields turns prefixed locals into class
 * fields with plain assignments. MoveUserUpdateStatementsToParallel keeps only the cache refresh
 * statements in the update method and appends the rest to a second method.
 */
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CodeRewriter
{
    sealed internal partial class Optimizer : BaseScriptChanger
    {
        /// <summary>
        /// Walks only the top-level statements of normalUpdate, so declarations nested in blocks,
        /// loops or lambdas stay locals. In each local declaration, declarators with a generated
        /// cache name leave the declaration. Each becomes a field of the declared type at the head
        /// of the class, plus an assignment of its initializer at the same spot. Other declarators
        /// stay in a trimmed declaration. For example, with pX a prefixed name, `float a = 1, pX =
        /// b.c;` becomes `float a = 1;` then `pX = b.c;`, and a float field pX is added.
        /// </summary>
        private void HoistGeneratedUpdateCacheLocalsToFields()
        {
            if (normalUpdate?.Body == null)
            {
                return;
            }

            // Seeded with the current field names, so a cache name that is already a field, or one
            // declared twice in the update method, yields at most one field declaration; Add
            // returning false is the duplicate check.
            HashSet<string> existingFieldNames = new HashSet<string>(
                classDeclaration.Members
                    .OfType<FieldDeclarationSyntax>()
                    .SelectMany(f => f.Declaration?.Variables ?? default)
                    .Select(v => v.Identifier.ValueText),
                StringComparer.Ordinal);

            List<StatementSyntax> rewrittenStatements = new List<StatementSyntax>();
            List<FieldDeclarationSyntax> generatedFields = new List<FieldDeclarationSyntax>();

            foreach (StatementSyntax statement in normalUpdate.Body.Statements)
            {
                // Only local declarations can hold generated caches; every other statement is kept
                // unchanged and in order.
                if (!(statement is LocalDeclarationStatementSyntax localDeclarationStatement) || localDeclarationStatement.Declaration == null)
                {
                    rewrittenStatements.Add(statement);
                    continue;
                }

                List<VariableDeclaratorSyntax> retainedVariables = new List<VariableDeclaratorSyntax>();
                List<StatementSyntax> delayedAssignments = new List<StatementSyntax>();
                bool sawGeneratedCacheVariable = false;

                // One type text serves every declarator in the statement, since C# gives them all
                // the same type. Blank type text means no field is generated, though the
                // assignment is still emitted.
                string fieldTypeNameBase = localDeclarationStatement.Declaration.Type?.WithoutTrivia().ToString();

                foreach (VariableDeclaratorSyntax variable in localDeclarationStatement.Declaration.Variables)
                {
                    string variableName = variable.Identifier.ValueText;

                    if (!IsGeneratedCacheName(variableName))
                    {
                        retainedVariables.Add(variable);
                        continue;
                    }

                    sawGeneratedCacheVariable = true;
                    // The name is marked in usedNames even when no field is created because one
                    // already exists.
                    usedNames.Add(variableName);

                    if (!string.IsNullOrWhiteSpace(fieldTypeNameBase) && existingFieldNames.Add(variableName))
                    {
                        generatedFields.Add(Helper.CreateFieldDeclaration(variableName, fieldTypeNameBase));
                    }

                    ExpressionSyntax initializerValue = variable.Initializer?.Value;

                    // A missing initializer produces no assignment, because the local had to be
                    // assigned before any read; a default value is assigned like any other, so the
                    // field is reset on each call as the local was.
                    if (initializerValue == null)
                    {
                        continue;
                    }

                    // Each assignment copies the trivia of the whole declaration, so its
                    // indentation and attached comments carry over; a declaration with two cache
                    // declarators repeats that trivia on both assignments.
                    delayedAssignments.Add(
                        SyntaxFactory.ExpressionStatement(
                            SyntaxFactory.AssignmentExpression(
                                SyntaxKind.SimpleAssignmentExpression,
                                SyntaxFactory.IdentifierName(variableName),
                                initializerValue))
                            .WithTriviaFrom(localDeclarationStatement));
                }

                // A declaration with no cache name is kept as the original node, not a rebuilt
                // copy.
                if (!sawGeneratedCacheVariable)
                {
                    rewrittenStatements.Add(statement);
                    continue;
                }

                // When every declarator was a cache, the declaration disappears and only the
                // assignments remain; otherwise the trimmed declaration comes first, then the
                // assignments.
                if (retainedVariables.Count > 0)
                {
                    LocalDeclarationStatementSyntax retainedLocal = localDeclarationStatement.WithDeclaration(
                        localDeclarationStatement.Declaration.WithVariables(
                            SyntaxFactory.SeparatedList(retainedVariables)));

                    rewrittenStatements.Add(retainedLocal);
                }

                rewrittenStatements.AddRange(delayedAssignments);
            }

            if (generatedFields.Count > 0)
            {
                SyntaxList<MemberDeclarationSyntax> members = classDeclaration.Members;

                // Inserting at index 0 from last to first keeps the fields in the order they were
                // found: for [a, b], b goes in first and a then lands before it, giving a, b ahead
                // of all older members.
                for (int i = generatedFields.Count - 1; i >= 0; i--)
                {
                    members = members.Insert(0, generatedFields[i]);
                }

                classDeclaration = classDeclaration.WithMembers(members);
            }

            // The body is rebuilt even when nothing changed; untouched statements keep their
            // original nodes.
            normalUpdate = normalUpdate.WithBody(
                normalUpdate.Body.WithStatements(SyntaxFactory.List(rewrittenStatements)));
        }

        /// <summary>
        /// Treats null (after stripping parentheses), the default literal and default(T) as default
        /// values; any other expression, including the literals 0 or null, gives false.
        /// </summary>
        private static bool IsDefaultValueExpression(ExpressionSyntax expression)
        {
            expression = WalkDownParentheses(expression);

            if (expression == null)
            {
                return true;
            }

            if (expression.IsKind(SyntaxKind.DefaultLiteralExpression))
            {
                return true;
            }

            return expression.IsKind(SyntaxKind.DefaultExpression);
        }

        /// <summary>
        /// Splits the update body in two. Cache refresh statements stay in updateMethod, and all
        /// others are appended after parallelMethod's existing statements, each group keeping its
        /// relative order. Both methods are passed by ref so the caller gets the rebuilt nodes
        /// back. Nothing changes when either body is missing, the update body is empty, or every
        /// statement is a refresh.
        /// </summary>
        private void MoveUserUpdateStatementsToParallel(ref MethodDeclarationSyntax updateMethod, ref MethodDeclarationSyntax parallelMethod)
        {
            if (updateMethod?.Body == null || parallelMethod?.Body == null)
            {
                return;
            }

            SyntaxList<StatementSyntax> statements = updateMethod.Body.Statements;

            if (statements.Count == 0)
            {
                return;
            }

            List<StatementSyntax> movableStatements = new List<StatementSyntax>();
            List<StatementSyntax> retainedStatements = new List<StatementSyntax>();

            foreach (StatementSyntax statement in statements)
            {
                if (IsUpdateCacheRefreshStatement(statement))
                {
                    retainedStatements.Add(statement);
                }
                else
                {
                    movableStatements.Add(statement);
                }
            }

            if (movableStatements.Count == 0)
            {
                return;
            }

            parallelMethod = parallelMethod.WithBody(
                parallelMethod.Body.WithStatements(
                    parallelMethod.Body.Statements.AddRange(movableStatements)));

            updateMethod = updateMethod.WithBody(
                updateMethod.Body.WithStatements(SyntaxFactory.List(retainedStatements)));
        }

        /// <summary>
        /// A statement is a refresh if it is a foreach snapshot statement, or a plain `=`
        /// assignment to a known cache name that is either generated or assigned a snapshot-like
        /// value. Compound forms such as `+=` never count. For example `this.t = go.transform;` is
        /// a refresh when t is known, but `t = other;` is not unless t carries the generated
        /// prefix.
        /// </summary>
        private bool IsUpdateCacheRefreshStatement(StatementSyntax statement)
        {
            if (IsExistingForeachSnapshotCacheStatement(statement))
            {
                return true;
            }

            if (!(statement is ExpressionStatementSyntax expressionStatement))
            {
                return false;
            }

            if (!(expressionStatement.Expression is AssignmentExpressionSyntax assignment) ||
                !assignment.IsKind(SyntaxKind.SimpleAssignmentExpression))
            {
                return false;
            }

            string name = GetAssignedIdentifierName(assignment.Left);

            if (!IsKnownUpdateCacheName(name))
            {
                return false;
            }

            return IsGeneratedCacheName(name) || IsLikelySnapshotCacheExpression(assignment.Right);
        }

        /// <summary>
        /// Strips any number of nested parentheses, so ((x)) yields x; null passes through as null.
        /// </summary>
        private static ExpressionSyntax WalkDownParentheses(ExpressionSyntax expression)
        {
            while (expression is ParenthesizedExpressionSyntax ps)
            {
                expression = ps.Expression;
            }

            return expression;
        }

        /// <summary>
        /// Returns the name for `x`, `this.x` and `base.x`. Any other target, such as `other.x`, an
        /// element access or a generic name, gives null, so the statement is not taken as a cache
        /// assignment.
        /// </summary>
        private static string GetAssignedIdentifierName(ExpressionSyntax expression)
        {
            expression = WalkDownParentheses(expression);

            if (expression is IdentifierNameSyntax id)
            {
                return id.Identifier.ValueText;
            }

            if (expression is MemberAccessExpressionSyntax ma &&
                ma.Name is IdentifierNameSyntax ma_id &&
                (ma.Expression is ThisExpressionSyntax || ma.Expression is BaseExpressionSyntax))
            {
                return ma_id.Identifier.ValueText;
            }

            return null;
        }

        private static bool IsGeneratedCacheName(string name)
        {
            // Case-sensitive prefix test; null or blank names never match.
            return !string.IsNullOrWhiteSpace(name) && name.StartsWith(Helper.namePrefix, StringComparison.Ordinal);
        }

        private bool IsKnownUpdateCacheName(string name)
        {
            // Hand-written names come from existingUpdateCacheFieldNames, so they are recognised
            // only after RefreshExistingUpdateCacheFieldNames has filled that set.
            return IsGeneratedCacheName(name) || (!string.IsNullOrWhiteSpace(name) && existingUpdateCacheFieldNames.Contains(name));
        }

        /// <summary>
        /// Registers cache assignments already in the update body so later steps can reuse them.
        /// Only top-level plain assignments to known cache names with a non-blank key are taken.
        /// When two assignments give the same key, the first keeps the entry in variables, but both
        /// names go into usedNames. Foreach snapshot caches are seeded after this scan.
        /// </summary>
        private void SeedExistingUpdateCaches()
        {
            if (normalUpdate?.Body == null)
            {
                return;
            }

            foreach (StatementSyntax statement in normalUpdate.Body.Statements)
            {
                if (!(statement is ExpressionStatementSyntax es))
                {
                    continue;
                }

                if (!(es.Expression is AssignmentExpressionSyntax assignment))
                {
                    continue;
                }

                if (!assignment.IsKind(SyntaxKind.SimpleAssignmentExpression))
                {
                    continue;
                }

                string cacheName = GetAssignedIdentifierName(assignment.Left);

                if (!IsKnownUpdateCacheName(cacheName))
                {
                    continue;
                }

                string cacheKey = TryGetExistingCacheKey(assignment.Right);

                if (string.IsNullOrWhiteSpace(cacheKey))
                {
                    continue;
                }

                if (!variables.ContainsKey(cacheKey))
                {
                    // The entry keeps the full statement text, guard included, while the receiver
                    // text comes from the value extracted from inside any ternary or && guard.
                    variables[cacheKey] = new VariableInfo(cacheName, true)
                    {
                        RefreshAssignmentText = statement.WithoutTrivia().ToString(),
                        ReceiverText = GetRootReceiverTextFromCacheExpression(assignment.Right)
                    };
                }

                usedNames.Add(cacheName);
            }

            SeedExistingForeachSnapshotCaches();
        }

        /// <summary>
        /// Rebuilds the set from scratch on each call, so names from an earlier class shape never
        /// survive. A field qualifies when it is a class field and the update body assigns it a
        /// snapshot-style value with a usable key at top level. It must also not share its name
        /// with any local or foreach variable in the update method, and some other member must
        /// mention it. Foreach snapshot names skip the shadowing test.
        /// </summary>
        private void RefreshExistingUpdateCacheFieldNames()
        {
            existingUpdateCacheFieldNames = new HashSet<string>(StringComparer.Ordinal);

            if (normalUpdate?.Body == null)
            {
                return;
            }

            HashSet<string> classFieldNames = GetClassFieldNames();

            if (classFieldNames.Count == 0)
            {
                return;
            }

            HashSet<string> localNames = GetMethodLocalNames(normalUpdate);
            // These sets let the loops below filter by plain lookups; the early exits leave the
            // set empty when the class has no fields or none is mentioned outside the update
            // method.
            HashSet<string> accessedFieldNames = GetFieldNamesReferencedOutsideUpdate(classFieldNames);

            if (accessedFieldNames.Count == 0)
            {
                return;
            }

            foreach (StatementSyntax statement in normalUpdate.Body.Statements)
            {
                if (!TryGetUpdateCacheAssignment(statement, out string cacheName, out string cacheKey))
                {
                    continue;
                }

                if (!classFieldNames.Contains(cacheName) || localNames.Contains(cacheName) || !accessedFieldNames.Contains(cacheName))
                {
                    continue;
                }

                existingUpdateCacheFieldNames.Add(cacheName);
            }

            foreach (string cacheName in CollectForeachSnapshotCacheNames(normalUpdate.Body.Statements))
            {
                if (!classFieldNames.Contains(cacheName) || !accessedFieldNames.Contains(cacheName))
                {
                    continue;
                }

                existingUpdateCacheFieldNames.Add(cacheName);
            }
        }

        /// <summary>
        /// Same shape test as IsUpdateCacheRefreshStatement, but without requiring the name to be
        /// known already, and it also demands a non-blank key. On false the out values are partial:
        /// cacheName can hold a name while cacheKey is null.
        /// </summary>
        private bool TryGetUpdateCacheAssignment(StatementSyntax statement, out string cacheName, out string cacheKey)
        {
            cacheName = null;
            cacheKey = null;

            if (!(statement is ExpressionStatementSyntax expressionStatement))
            {
                return false;
            }

            if (!(expressionStatement.Expression is AssignmentExpressionSyntax assignment) ||
                !assignment.IsKind(SyntaxKind.SimpleAssignmentExpression))
            {
                return false;
            }

            cacheName = GetAssignedIdentifierName(assignment.Left);

            if (string.IsNullOrWhiteSpace(cacheName))
            {
                return false;
            }

            cacheKey = TryGetExistingCacheKey(assignment.Right);

            if (string.IsNullOrWhiteSpace(cacheKey))
            {
                return false;
            }

            return IsGeneratedCacheName(cacheName) || IsLikelySnapshotCacheExpression(assignment.Right);
        }

        /// <summary>
        /// Collects every declarator name of every field declaration, const and static included,
        /// compared case-sensitively.
        /// </summary>
        private HashSet<string> GetClassFieldNames()
        {
            return classDeclaration.Members
                .OfType<FieldDeclarationSyntax>()
                .SelectMany(field => field.Declaration?.Variables ?? default)
                .Select(variable => variable.Identifier.ValueText)
                .Where(name => !string.IsNullOrWhiteSpace(name))
                .ToHashSet(StringComparer.Ordinal);
        }

        /// <summary>
        /// Gathers names declared anywhere in the method, nested blocks and lambdas included, plus
        /// foreach iteration variables. Parameters, out variables and pattern designations are not
        /// declarators, so they are not collected. A null method yields an empty set.
        /// </summary>
        private static HashSet<string> GetMethodLocalNames(MethodDeclarationSyntax method)
        {
            HashSet<string> names = new HashSet<string>(StringComparer.Ordinal);

            if (method == null)
            {
                return names;
            }

            foreach (VariableDeclaratorSyntax variable in method.DescendantNodes().OfType<VariableDeclaratorSyntax>())
            {
                if (variable.Parent?.Parent is FieldDeclarationSyntax)
                {
                    continue;
                }

                string name = variable.Identifier.ValueText;

                if (!string.IsNullOrWhiteSpace(name))
                {
                    names.Add(name);
                }
            }

            foreach (ForEachStatementSyntax foreachStatement in method.DescendantNodes().OfType<ForEachStatementSyntax>())
            {
                string name = foreachStatement.Identifier.ValueText;

                if (!string.IsNullOrWhiteSpace(name))
                {
                    names.Add(name);
                }
            }

            return names;
        }

        /// <summary>
        /// A field counts when any member other than a method named Helper.update contains an
        /// identifier with its name. Matching is by text only, so a same-named local in another
        /// method also counts, and every method with the update name is skipped.
        /// </summary>
        private HashSet<string> GetFieldNamesReferencedOutsideUpdate(HashSet<string> fieldNames)
        {
            HashSet<string> references = new HashSet<string>(StringComparer.Ordinal);

            if (fieldNames == null || fieldNames.Count == 0)
            {
                return references;
            }

            foreach (MemberDeclarationSyntax member in classDeclaration.Members)
            {
                if (member is MethodDeclarationSyntax method &&
                    string.Equals(method.Identifier.ValueText, Helper.update, StringComparison.Ordinal))
                {
                    continue;
                }

                foreach (IdentifierNameSyntax identifier in member.DescendantNodes().OfType<IdentifierNameSyntax>())
                {
                    string name = identifier.Identifier.ValueText;

                    if (fieldNames.Contains(name))
                    {
                        references.Add(name);
                    }
                }

                foreach (MemberAccessExpressionSyntax memberAccess in member.DescendantNodes().OfType<MemberAccessExpressionSyntax>())
                {
                    if (!(memberAccess.Name is IdentifierNameSyntax id))
                    {
                        continue;
                    }

                    if (!(memberAccess.Expression is ThisExpressionSyntax || memberAccess.Expression is BaseExpressionSyntax))
                    {
                        continue;
                    }

                    string name = id.Identifier.ValueText;

                    if (fieldNames.Contains(name))
                    {
                        references.Add(name);
                    }
                }
            }

            return references;
        }

        /// <summary>
        /// After unwrapping, a member access, call or indexer counts as a snapshot source, while a
        /// bare identifier, literal or arithmetic does not. For `x ? a.b : null` the checked part
        /// is a.b, so the result is true.
        /// </summary>
        private static bool IsLikelySnapshotCacheExpression(ExpressionSyntax expression)
        {
            ExpressionSyntax normalizedExpression = ExtractCachedValueExpression(expression);

            if (normalizedExpression == null)
            {
                return false;
            }

            if (normalizedExpression is MemberAccessExpressionSyntax)
            {
                return true;
            }

            if (normalizedExpression is InvocationExpressionSyntax)
            {
                return true;
            }

            if (normalizedExpression is ElementAccessExpressionSyntax)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Builds the key naming what a cache holds. Only outer trivia is dropped, so
        /// Time.deltaTime written with inner spaces misses the special key. Calls are keyed by
        /// their full text with a methodcall: prefix, so Foo(1) and Foo(2) stay apart; everything
        /// else goes through Helper.GetNormalizedName.
        /// </summary>
        private static string TryGetExistingCacheKey(ExpressionSyntax rhs)
        {
            ExpressionSyntax expression = ExtractCachedValueExpression(rhs);

            if (expression == null)
            {
                return null;
            }

            string normalized = expression.WithoutTrivia().ToString();

            if (normalized == "Time.deltaTime")
            {
                return ImplicitDeltaTimeCacheKey;
            }

            if (expression is InvocationExpressionSyntax)
            {
                return "methodcall:" + normalized;
            }

            return Helper.GetNormalizedName(expression);
        }

        /// <summary>
        /// Looks through one guard layer: for a ternary it takes the true branch, and for `a
        /// &amp;&amp; b` the right operand, each with parentheses stripped. For `(go != null) ?
        /// (go.transform) : null` this returns go.transform. The result is not unwrapped again, and
        /// other forms such as `??` are returned whole.
        /// </summary>
        private static ExpressionSyntax ExtractCachedValueExpression(ExpressionSyntax rhs)
        {
            rhs = WalkDownParentheses(rhs);

            if (rhs == null)
            {
                return null;
            }

            if (rhs is ConditionalExpressionSyntax conditional)
            {
                return WalkDownParentheses(conditional.WhenTrue);
            }

            if (rhs is BinaryExpressionSyntax binary && binary.IsKind(SyntaxKind.LogicalAndExpression))
            {
                return WalkDownParentheses(binary.Right);
            }

            return rhs;
        }

        /// <summary>
        /// Applies the same unwrapping before calling GetRootReceiverText, so a guarded assignment
        /// yields the receiver of the guarded value; a null right side is passed on as null.
        /// </summary>
        private static string GetRootReceiverTextFromCacheExpression(ExpressionSyntax rhs)
        {
            ExpressionSyntax expression = ExtractCachedValueExpression(rhs);
            return GetRootReceiverText(expression);
        }
    }
}
