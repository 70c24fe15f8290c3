/*
 * Keeps a working copy of one class declaration from a Roslyn syntax tree, lets subclasses edit
 * its methods, and writes the result back into the compilation unit and the Document. Because
 * syntax nodes are immutable, each edit replaces classDeclaration with a new, detached node, so
 * method nodes held earlier go stale and are found again by name, parameter count or annotation.
 * UpdateRoot splices the working class into root. GetCurrentModelAsync then pushes root into the
 * Document and re-locates root and the class in the Document's tree before returning a semantic
 * model. A signature key links method declarations to symbols held in a SolutionMethodIndex.
 */
using System;
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;

namespace CodeRewriter
{
    internal abstract class BaseScriptChanger
    {
        protected CompilationUnitSyntax root;
        protected ClassDeclarationSyntax classDeclaration;
        /// <summary>
        /// Not read or written by any member shown here.
        /// </summary>
        protected readonly Dictionary<string, VariableInfo> variables = new Dictionary<string, VariableInfo>();
        /// <summary>
        /// The Update method carrying a Helper.update annotation, or null when the class has no
        /// method of that name.
        /// </summary>
        protected MethodDeclarationSyntax normalUpdate = null;
        /// <summary>
        /// Bound to the class node passed to the constructor, so later edits to classDeclaration
        /// never show up when this is enumerated.
        /// </summary>
        protected IEnumerable<InvocationExpressionSyntax> functionCalls;
        protected Document document;
        // Taken while the class still sits in its tree; an edited class is detached, so its own
        // path would lack the namespaces and containing types.
        private readonly string classPath;

        /// <summary>
        /// The arguments are null-checked in the order document, root, class, so the first missing
        /// one is the one named in the exception.
        /// </summary>
        internal BaseScriptChanger(CompilationUnitSyntax root, ClassDeclarationSyntax @class, Document document)
        {
            this.document = document ?? throw new ArgumentNullException(nameof(document));
            this.root = root ?? throw new ArgumentNullException(nameof(root));
            classDeclaration = @class ?? throw new ArgumentNullException(nameof(@class));
            // Computed before RefreshUpdateTracking, which can replace classDeclaration with a
            // detached copy.
            classPath = GetContainingPath(@class);

            functionCalls = classDeclaration
                .DescendantNodes()
                .OfType<InvocationExpressionSyntax>();

            RefreshUpdateTracking();
        }

        /// <summary>
        /// Searches all descendants, so the first method named Helper.update in document order
        /// wins, even one inside a nested type.
        /// </summary>
        protected void RefreshUpdateTracking()
        {
            var currentUpdate = FindMethodByName(Helper.update);
            if (currentUpdate == null)
            {
                normalUpdate = null;
                return;
            }

            // Annotate so we can re-locate after unrelated edits inside this changer.
            var annotation = new SyntaxAnnotation(Helper.update);
            var annotated = currentUpdate.WithAdditionalAnnotations(annotation);
            // ReplaceNode returns a new class, so the working class stops being part of root until
            // UpdateRoot runs.
            classDeclaration = classDeclaration.ReplaceNode(currentUpdate, annotated);

            normalUpdate = annotated;
        }

        /// <summary>
        /// Returns null when methodDecl is null, when its key is not in the index, or when no
        /// symbol maps to the declaration stored under that key.
        /// </summary>
        protected static IMethodSymbol ResolveMethodSymbolFromIndex(MethodDeclarationSyntax methodDecl, SolutionMethodIndex index)
        {
            if (methodDecl == null)
                return null;

            string key = BuildMethodSignatureKey(methodDecl);

            if (!index.MethodsBySignature.TryGetValue(key, out var canonicalDecl))
                return null;

            // Prefer returning the symbol that maps to this exact record
            foreach (var kvp in index.MethodsBySymbol)
            {
                if (kvp.Value == canonicalDecl)
                    return kvp.Key;
            }

            return null;
        }
        /// <summary>
        /// For void Foo&lt;T&gt;(ref int a, string b) this yields "Foo#1(ref:int|:string)".
        /// Parameter names and the return type are left out, and types are compared as written, so
        /// int and Int32 give different keys.
        /// </summary>
        protected static string BuildMethodSignatureKey(MethodDeclarationSyntax method)
        {
            string parms = string.Join("|", method.ParameterList.Parameters.Select(p =>
            {
                string mods = p.Modifiers.ToString().Trim();
                string type = p.Type?.ToString() ?? "";
                return $"{mods}:{type}";
            }));

            int arity = method.TypeParameterList?.Parameters.Count ?? 0;
            return $"{method.Identifier.Text}#{arity}({parms})";
        }


        /// <summary>
        /// Holds the edits only up to the last UpdateRoot or document refetch.
        /// </summary>
        internal CompilationUnitSyntax GetRoot() { return root; }

        /// <summary>
        /// Matching goes through GetCurrentMethod, so among overloads with the same parameter count
        /// the first in the class is the one replaced.
        /// </summary>
        protected void ReplaceMethodInClass(MethodDeclarationSyntax method)
        {
            if (method is null) throw new ArgumentNullException(nameof(method));

            var current = GetCurrentMethod(method);
            if (current == null)
                throw new InvalidOperationException($"Could not locate method '{method.Identifier.Text}' in current class.");

            classDeclaration = classDeclaration.ReplaceNode(current, method);
        }

        /// <summary>
        /// Gets (or creates) a method by name.
        /// </summary>
        protected MethodDeclarationSyntax GetMethod(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                throw new ArgumentException("Method name cannot be null or empty.", nameof(name));
            }

            MethodDeclarationSyntax method = FindMethodByName(name);
            if (method != null)
            {
                return method;
            }

            // AddMembers returns a new class, so the annotation, keyed by the method name, is how
            // the added method is found inside it.
            var annotation = new SyntaxAnnotation(name);
            // The new method has no modifiers and no parameters.
            var methodCreate = SyntaxFactory
                .MethodDeclaration(SyntaxFactory.ParseTypeName("void"), name)
                .WithBody(SyntaxFactory.Block()) // empty body
                .WithAdditionalAnnotations(annotation);

            classDeclaration = classDeclaration.AddMembers(methodCreate);

            return classDeclaration
                .GetAnnotatedNodes(name)
                .OfType<MethodDeclarationSyntax>()
                .First();
        }

        /// <summary>
        /// Only plain identifier calls match: this.Foo() or Foo&lt;T&gt;() are rejected. With a
        /// null or empty argument the call must have no arguments; otherwise it must have exactly
        /// one whose text equals argument, so Foo(a+b) does not match "a + b".
        /// </summary>
        protected static bool InvocationMatches(InvocationExpressionSyntax invocation, string methodName, string argument = null)
        {
            if (invocation.Expression is not IdentifierNameSyntax identifier || identifier.Identifier.Text != methodName)
                return false;

            var arguments = invocation.ArgumentList.Arguments;

            if (string.IsNullOrEmpty(argument))
                return arguments.Count == 0;

            return arguments.Count == 1 && arguments[0].Expression.ToString() == argument;
        }

        /// <summary>
        /// Finds a method by name in the class.
        /// </summary>
        protected MethodDeclarationSyntax FindMethodByName(string methodName)
        {
            if (string.IsNullOrEmpty(methodName))
                return null;

            return classDeclaration
                .DescendantNodes()
                .OfType<MethodDeclarationSyntax>()
                .FirstOrDefault(m => m.Identifier.ValueText == methodName);
        }

        /// <summary>
        /// Finds the current version of a method in the class.
        /// Useful after modifications when tracking nodes directly.
        /// </summary>
        protected MethodDeclarationSyntax GetCurrentMethod(MethodDeclarationSyntax oldMethod)
        {
            if (oldMethod == null)
                return null;

            return classDeclaration
                .DescendantNodes()
                .OfType<MethodDeclarationSyntax>()
                .FirstOrDefault(m => m.Identifier.Text == oldMethod.Identifier.Text &&
                                     m.ParameterList.Parameters.Count == oldMethod.ParameterList.Parameters.Count);
        }

        /// <summary>
        /// Moves the statements of <paramref name="start"/> to the end of the body of
        /// <paramref name="goal"/>, and leaves <paramref name="start"/> with an empty body.
        /// </summary>
        protected void MoveMethodBody(ref MethodDeclarationSyntax start, ref MethodDeclarationSyntax goal)
        {
            if (start?.Body == null || goal?.Body == null)
                return;

            // Merge statements
            var mergedStatements = goal.Body.Statements
                .AddRange(start.Body.Statements);

            // Preserve close brace trivia (comments closing start's body); the line break after
            // start's brace stays out, or it would leave a blank line before goal's brace.
            var closeBraceTrivia = start.Body.CloseBraceToken.LeadingTrivia
                                    .AddRange(goal.Body.CloseBraceToken.LeadingTrivia);

            // For start { a; // x } and goal { b; }, goal becomes { b; a; // x }.
            var newCloseBrace = goal.Body.CloseBraceToken.WithLeadingTrivia(closeBraceTrivia);

            // Create new body with goal’s open brace + merged statements + new close brace
            var newBody = SyntaxFactory.Block(
                goal.Body.OpenBraceToken,
                mergedStatements,
                newCloseBrace
            );

            // Apply new body to goal method
            goal = goal.WithBody(newBody);

            // Strip out the old body from start
            start = start.WithBody(SyntaxFactory.Block());
        }
        /// <summary>
        /// Looks first for the class annotated with Helper.classDeclKey; SingleOrDefault throws if
        /// more than one node carries it.
        /// </summary>
        protected void UpdateRoot()
        {
            var trackedClass = root.GetAnnotatedNodes(Helper.classDeclKey)
                .OfType<ClassDeclarationSyntax>()
                .SingleOrDefault();

            if (trackedClass == null)
            {
                string className = classDeclaration?.Identifier.ValueText;
                var wantedPath = classDeclaration is not null ? classPath : null;

                // Try name+path (most robust against having two root class declarations)
                trackedClass = root.DescendantNodes()
                    .OfType<ClassDeclarationSyntax>()
                    .FirstOrDefault(c => c.Identifier.ValueText == className &&
                                         GetContainingPath(c) == wantedPath);
            }

            if (trackedClass == null)
                throw new InvalidOperationException("Could not locate the tracked class in the current root.");

            // The node placed in root is a new instance; classDeclaration itself stays detached.
            root = root.ReplaceNode(trackedClass, classDeclaration);
        }
        
        /// <summary>
        /// UpdateRoot must run first, or the Document would receive a root without the latest class
        /// edits.
        /// </summary>
        protected async Task<SemanticModel> GetCurrentModelAsync(CancellationToken ct = default)
        {
            UpdateRoot();
            await SyncDocumentToWorkingRootAsync(ct).ConfigureAwait(false);

            if (!document.SupportsSemanticModel)
                throw new InvalidOperationException("This document doesn't support a SemanticModel.");

            var model = await document.GetSemanticModelAsync(ct).ConfigureAwait(false);
            if (model == null)
                throw new InvalidOperationException("Failed to obtain SemanticModel.");

            return model;
        }

        private async Task SyncDocumentToWorkingRootAsync(CancellationToken ct)
        {
            if (root == null)
                return;

            var docRoot = (CompilationUnitSyntax)await document.GetSyntaxRootAsync(ct).ConfigureAwait(false);
            // Only when root differs from the Document's tree is a new Document made and
            // everything re-fetched.
            if (!ReferenceEquals(docRoot, root))
            {
                document = document.WithSyntaxRoot(root);
                await RefetchFromDocumentAsync(ct).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Re-fetches the SyntaxRoot and re-locates the tracked ClassDeclarationSyntax.
        /// Uses name + containing-type/namespace path to pick the right class,
        /// so it doesn't clash when multiple types share the same name.
        /// </summary>
        private async Task RefetchFromDocumentAsync(CancellationToken ct = default)
        {
            var docRoot = await document.GetSyntaxRootAsync(ct).ConfigureAwait(false);
            root = (CompilationUnitSyntax)docRoot ?? throw new InvalidOperationException("Document has no syntax root.");

            ClassDeclarationSyntax found = null;

            // Preferred: match by identifier + container path
            var currentName = classDeclaration?.Identifier.ValueText;
            if (!string.IsNullOrEmpty(currentName))
            {
                var candidates = root.DescendantNodes()
                    .OfType<ClassDeclarationSyntax>()
                    .Where(cd => cd.Identifier.ValueText == currentName)
                    .ToList();

                // A single class with the name is taken without checking its path.
                if (candidates.Count == 1)
                {
                    found = candidates[0];
                }
                else if (candidates.Count > 1 && classDeclaration != null)
                {
                    // Use the closest match by ancestor path (namespaces + containing types)
                    string wantedNsPath = GetContainingPath(classDeclaration);
                    // The path of the working class is compared with each candidate's path in the
                    // new tree.
                    found = candidates.FirstOrDefault(cd => GetContainingPath(cd) == wantedNsPath);
                }
            }

            if (found == null)
            {
                // The last resort accepts only a file with exactly one class; with several,
                // SingleOrDefault throws.
                found = root.DescendantNodes()
                    .OfType<ClassDeclarationSyntax>()
                    .SingleOrDefault();
            }

            classDeclaration = found ?? throw new InvalidOperationException("Could not re-fetch the class declaration from the document.");

        }

        // Builds a '.' separated path of enclosing namespaces + parent types (outer to inner).
        private static string GetContainingPath(SyntaxNode node)
        {
            var parts = new Stack<string>();
            for (var n = node; n != null; n = n.Parent)
            {
                switch (n)
                {
                    case ClassDeclarationSyntax cd: parts.Push(cd.Identifier.ValueText); break;
                    case StructDeclarationSyntax sd: parts.Push(sd.Identifier.ValueText); break;
                    case RecordDeclarationSyntax rd: parts.Push(rd.Identifier.ValueText); break;
                }

                switch (n)
                {
                    case NamespaceDeclarationSyntax nds: parts.Push(nds.Name.ToString()); break;
                    case FileScopedNamespaceDeclarationSyntax fsns: parts.Push(fsns.Name.ToString()); break;
                }
            }

            return string.Join(".", parts);
        }

    }
}
