/*
 * Rewrites one class inside a Roslyn solution and carries the effects into other classes.
 * ApplyChangesAsync is the entry point. It first runs FieldAnalyzer inlining. It then rebinds the
 * document, root and class to the inlined tree, prepares name generation and update caches,
 * rewrites the class and writes the final root back into m_solution.
 * ChangeOtherAffectedClassesAsync groups affected methods by document and by nested type name. It
 * reloads each such class from the current m_solution and runs a child Optimizer limited to those
 * methods. m_solution is the working state: each step reads it and replaces it, so later steps see
 * earlier edits.
 */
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
    internal sealed partial class Optimizer : BaseScriptChanger
    {
        /// <summary>
        /// Methods this instance works on; ChangeOtherAffectedClassesAsync overwrites it on each
        /// child Optimizer with the methods found in that child's class.
        /// </summary>
        private List<MethodDeclarationSyntax> parallelFunctions = new();
        private readonly List<MethodDeclarationSyntax> methodsToReplace = new();
        /// <summary>
        /// Working solution, replaced after every document edit so that later document lookups see
        /// the edits made before them.
        /// </summary>
        private Solution m_solution;
        private CancellationToken m_token;
        private HashSet<string> usedNames = new();
        private HashSet<string> existingUpdateCacheFieldNames = new(StringComparer.Ordinal);
        /// <summary>
        /// Keyed with SymbolEqualityComparer.Default so that equal symbols obtained through
        /// different lookups share one cached decision.
        /// </summary>
        private readonly Dictionary<IMethodSymbol, bool> externalWrapDecisionCache = new(SymbolEqualityComparer.Default);

        private Optimizer(CompilationUnitSyntax root, ClassDeclarationSyntax @class, Document document, Solution solution, CancellationToken ct)
            : base(root, @class, document)
        {
            m_solution = solution;
            m_token = ct;
        }

        /// <summary>
        /// Changes other classes that depend on the previously optimized <see cref="parallelFunctions"/>.
        /// This updates those classes to ensure compatibility with the newly optimized methods.
        /// </summary>
        /// <param name="affectedMethods">Methods whose declaring classes need to be rewritten.</param>
        /// <param name="ct">Cancellation token.</param>
        private async Task ChangeOtherAffectedClassesAsync(IEnumerable<MethodDeclarationSyntax> affectedMethods, CancellationToken ct = default)
        {
            // The contexts leave out this optimizer's own class, so only other classes are
            // rewritten here.
            var rewriteContexts = await BuildRewriteContextsAsync(affectedMethods, ct).ConfigureAwait(false);

            foreach (var context in rewriteContexts)
            {
                // Re-fetched from m_solution because an earlier iteration may have replaced the
                // solution; a document that no longer exists is skipped.
                var currentDoc = m_solution.GetDocument(context.DocumentId);
                if (currentDoc == null) continue;

                var refreshedRoot = (CompilationUnitSyntax) await currentDoc.GetSyntaxRootAsync(ct).ConfigureAwait(false);
                if (refreshedRoot == null) continue;

                // Matches on the nested type key, for example "Outer+Inner", and only the first
                // class declaration with that key is rewritten.
                var classDecl = refreshedRoot
                    .DescendantNodes()
                    .OfType<ClassDeclarationSyntax>()
                    .FirstOrDefault(c => GetContainingTypeKey(c) == context.TypeKey);

                if (classDecl == null) continue;

                // Annotating produces a new root, so the document and m_solution are rebuilt from
                // refreshedRoot before classDecl is used further.
                classDecl = EnsureTrackedClassAnnotation(ref refreshedRoot, classDecl);
                currentDoc = currentDoc.WithSyntaxRoot(refreshedRoot);
                m_solution = currentDoc.Project.Solution;

                // Grouping by signature key before ToDictionary keeps the first method of each
                // duplicate signature and avoids a duplicate-key exception.
                var methodLookup = classDecl
                    .DescendantNodes()
                    .OfType<MethodDeclarationSyntax>()
                    .GroupBy(BuildMethodSignatureKey)
                    .ToDictionary(g => g.Key, g => g.First());

                // Methods are found again by signature in the refreshed tree, because nodes from
                // the older trees do not belong to refreshedRoot.
                List<MethodDeclarationSyntax> localParallelFunctions = context.MethodSignatureKeys
                    .Select(signature =>
                    {
                        methodLookup.TryGetValue(signature, out var method);
                        return method;
                    })
                    .Where(method => method != null)
                    .ToList();

                if (localParallelFunctions.Count == 0) continue;

                // Unlike ApplyChangesAsync, the child gets only the name generator set up, with no
                // field inlining, cache seeding or SetupBasicFunctions.
                var changer = new Optimizer(refreshedRoot, classDecl, currentDoc, m_solution, ct);
                changer.parallelFunctions = localParallelFunctions;
                changer.SetupVariableNameGenerator();

                // Pass a solution context if available; child sees the correct document and can use it as needed.
                await changer.ChangeClassAsync(ct).ConfigureAwait(false);

                // A replacement update method is spliced into the class only when the child
                // produced one.
                if (changer.normalUpdate != null)
                {
                    changer.ReplaceMethodInClass(changer.normalUpdate);
                }

                // UpdateRoot runs before GetRoot so the child's class edits are included in the
                // root written back.
                changer.UpdateRoot();

                // Apply child result back to the solution to keep it synchronized.
                m_solution = m_solution.WithDocumentSyntaxRoot(currentDoc.Id, changer.GetRoot());
            }
        }

        /// <summary>
        /// Builds one context per distinct pair of document and type key. For example, methods
        /// Outer.Inner.M, Outer.Inner.M again and A.N in document D give two contexts: (D,
        /// "Outer+Inner") with one signature key after Distinct, and (D, "A") with one.
        /// </summary>
        private async Task<List<DocumentRewriteContext>> BuildRewriteContextsAsync(IEnumerable<MethodDeclarationSyntax> affectedMethods, CancellationToken ct = default)
        {
            // The map is built from m_solution, so it reflects the solution as it is when this
            // method is called.
            var syntaxTreeToDocumentId = await BuildSyntaxTreeToDocumentIdMapAsync(ct).ConfigureAwait(false);
            var currentTypeKey = GetContainingTypeKey(classDeclaration);

            return affectedMethods
                .Where(method => method?.SyntaxTree != null)
                .Select(method =>
                {
                    // When the method's tree is not part of the solution, documentId stays null
                    // and the next Where drops the method.
                    syntaxTreeToDocumentId.TryGetValue(method.SyntaxTree, out var documentId);
                    return new
                    {
                        Method = method,
                        DocumentId = documentId,
                        TypeKey = GetContainingTypeKey(method)
                    };
                })
                .Where(x => x.DocumentId != null)
                .Where(x => !(x.DocumentId == document.Id && x.TypeKey == currentTypeKey))
                .GroupBy(x => new { x.DocumentId, x.TypeKey })
                .Select(g => new DocumentRewriteContext
                {
                    DocumentId = g.Key.DocumentId!,
                    TypeKey = g.Key.TypeKey,
                    MethodSignatureKeys = g.Select(x => BuildMethodSignatureKey(x.Method))
                                            .Distinct()
                                            .ToList()
                })
                .ToList();
        }

        /// <summary>
        /// Maps each syntax tree to its document so that a MethodDeclarationSyntax can be traced
        /// back to a DocumentId through its SyntaxTree.
        /// </summary>
        private async Task<Dictionary<SyntaxTree, DocumentId>> BuildSyntaxTreeToDocumentIdMapAsync(CancellationToken ct = default)
        {
            var result = new Dictionary<SyntaxTree, DocumentId>();
            foreach (var project in m_solution.Projects)
            {
                foreach (var doc in project.Documents)
                {
                    // Cancellation is checked once per document, before its syntax root is loaded.
                    ct.ThrowIfCancellationRequested();
                    var root = await doc.GetSyntaxRootAsync(ct).ConfigureAwait(false);
                    if (root?.SyntaxTree == null) continue;
                    // If several documents share a tree, the first one seen keeps the entry.
                    if (!result.ContainsKey(root.SyntaxTree))
                    {
                        result[root.SyntaxTree] = doc.Id;
                    }
                }
            }

            return result;
        }

        private static string GetContainingTypeKey(ClassDeclarationSyntax classDecl)
        {
            // The cast picks the TypeDeclarationSyntax overload, so the class's own name ends the
            // key.
            return GetContainingTypeKey((TypeDeclarationSyntax)classDecl);
        }

        /// <summary>
        /// Joins the names of the enclosing types from outermost to innermost: Ancestors yields
        /// innermost first, hence Reverse. A method in Inner nested in Outer gives "Outer+Inner",
        /// the same key as that class. Namespaces and type parameters are not part of the key.
        /// </summary>
        private static string GetContainingTypeKey(MethodDeclarationSyntax methodDecl)
        {
            var ancestors = methodDecl.Ancestors()
                .OfType<TypeDeclarationSyntax>()
                .Reverse()
                .ToList();
            return string.Join("+", ancestors.Select(t => t.Identifier.ValueText));
        }

        private static string GetContainingTypeKey(TypeDeclarationSyntax typeDecl)
        {
            // Same ordering as the method overload, with the type's own name appended afterwards.
            var ancestors = typeDecl.Ancestors()
                .OfType<TypeDeclarationSyntax>()
                .Reverse()
                .Select(t => t.Identifier.ValueText);

            var names = ancestors.Concat(new[] { typeDecl.Identifier.ValueText });
            return string.Join("+", names);
        }

        private const string ImplicitDeltaTimeCacheKey = "property:UnityEngine.Time.deltaTime";
        private const string ImplicitDeltaTimeBaseName = "Time_deltaTime";

        /// <summary>
        /// Indexes every method declaration in the solution three ways: symbol to declaration,
        /// signature key to declaration, and symbol to semantic model. For duplicate keys the first
        /// declaration seen wins.
        /// </summary>
        private static async Task<SolutionMethodIndex> BuildSolutionMethodIndexAsync(Solution solution, CancellationToken ct)
        {
            var methodsBySymbol = new Dictionary<IMethodSymbol, MethodDeclarationSyntax>(SymbolEqualityComparer.Default);
            var methodsBySignature = new Dictionary<string, MethodDeclarationSyntax>();
            var semanticModelBySymbol = new Dictionary<IMethodSymbol, SemanticModel>(SymbolEqualityComparer.Default);

            foreach (var project in solution.Projects)
            {
                foreach (var doc in project.Documents)
                {
                    ct.ThrowIfCancellationRequested();
                    var root = await doc.GetSyntaxRootAsync(ct).ConfigureAwait(false);
                    if (root == null) continue;

                    var model = await doc.GetSemanticModelAsync(ct).ConfigureAwait(false);
                    if (model == null) continue;

                    foreach (var methodDecl in root.DescendantNodes().OfType<MethodDeclarationSyntax>())
                    {
                        var symbol = model.GetDeclaredSymbol(methodDecl, ct);
                        if (symbol == null) continue;

                        // OriginalDefinition folds constructed generic methods onto their
                        // definition so that they share index entries.
                        symbol = symbol.OriginalDefinition;

                        if (!methodsBySymbol.ContainsKey(symbol))
                        {
                            methodsBySymbol[symbol] = methodDecl;
                        }

                        if (!semanticModelBySymbol.ContainsKey(symbol))
                        {
                            semanticModelBySymbol[symbol] = model;
                        }

                        // Signature keys can coincide across types, in which case only the first
                        // declaration seen is reachable by signature.
                        var signatureKey = BuildMethodSignatureKey(methodDecl);
                        if (!methodsBySignature.ContainsKey(signatureKey))
                        {
                            methodsBySignature[signatureKey] = methodDecl;
                        }
                    }
                }
            }

            return new SolutionMethodIndex(methodsBySymbol, methodsBySignature, semanticModelBySymbol);
        }

        /// <summary>
        /// Resolves in two steps: the signature key gives the indexed declaration, then a linear
        /// scan of MethodsBySymbol finds the symbol whose declaration is that same node by
        /// reference. Null is returned for a null input, an unknown signature or no matching node.
        /// </summary>
        private static IMethodSymbol? ResolveMethodSymbolFromIndex(MethodDeclarationSyntax methodDecl, SolutionMethodIndex index)
        {
            if (methodDecl == null)
            {
                return null;
            }

            var signature = BuildMethodSignatureKey(methodDecl);
            if (!index.MethodsBySignature.TryGetValue(signature, out var decl))
            {
                return null;
            }

            foreach (var kvp in index.MethodsBySymbol)
            {
                if (ReferenceEquals(kvp.Value, decl))
                {
                    return kvp.Key;
                }
            }

            return null;
        }

        /// <summary>
        /// Returns classDeclaration when it already carries the annotation. Otherwise another class
        /// of the root gives the annotation up (only one may carry it), the class gets a fresh
        /// unique annotation and root is replaced through the ref parameter, so the caller must
        /// use both the returned node and the new root.
        /// </summary>
        private static ClassDeclarationSyntax EnsureTrackedClassAnnotation(ref CompilationUnitSyntax root, ClassDeclarationSyntax classDeclaration)
        {
            var existingTracked = root.GetAnnotatedNodes(Helper.classDeclKey).OfType<ClassDeclarationSyntax>().FirstOrDefault();
            if (existingTracked == classDeclaration)
            {
                return existingTracked;
            }

            var classDeclKeyAnnotation = new SyntaxAnnotation(Helper.classDeclKey, Guid.NewGuid().ToString());
            // Every node already holding the key, together with the target, is replaced in one
            // pass: the target gets the new GUID-valued annotation and the others have the key
            // removed. The unique GUID is what lets Single locate the rewritten target in the new
            // root.
            root = root.ReplaceNodes(root.GetAnnotatedNodes(Helper.classDeclKey).Append(classDeclaration),
                (original, node) => original == classDeclaration ? node.WithAdditionalAnnotations(classDeclKeyAnnotation) : node.WithoutAnnotations(Helper.classDeclKey));
            return root.GetAnnotatedNodes(classDeclKeyAnnotation).OfType<ClassDeclarationSyntax>().Single();
        }

        internal static async Task<(Solution, CompilationUnitSyntax)> ApplyChangesAsync(Solution solution, DocumentId documentId, ClassDeclarationSyntax @class, CancellationToken ct = default)
        {
            // Throws ArgumentException when the document id is not in the given solution.
            var document = solution.GetDocument(documentId) ?? throw new ArgumentException("Document not found in solution.", nameof(documentId));
            var root = (CompilationUnitSyntax) await document.GetSyntaxRootAsync(ct).ConfigureAwait(false);

            var opt = new Optimizer(root, @class, document, solution, ct);

            // Run field analysis and inlining BEFORE any syntax-based transformations so the updated
            // Document/Solution/Root are used when performing methods/cache edits.
            var inlinedSolution = await FieldAnalyzer.AnalyzeAndInlineAsync(opt.document, opt.classDeclaration, ct).ConfigureAwait(false);

            // Update the document and root from the potentially rewritten solution
            var updatedDoc = inlinedSolution.GetDocument(opt.document.Id) ?? opt.document;
            var updatedRoot = (CompilationUnitSyntax) await updatedDoc.GetSyntaxRootAsync(ct).ConfigureAwait(false);
            // Re-locates the class by simple name only and takes the first match; First throws if
            // the rewritten tree has no class of that name.
            var updatedClassDecl = updatedRoot.DescendantNodes().OfType<ClassDeclarationSyntax>()
                .First(c => c.Identifier.ValueText == opt.classDeclaration.Identifier.ValueText);

            // Re-bind the classDeclaration/root documents before running syntax transformations
            opt.document = updatedDoc;
            opt.root = updatedRoot;
            opt.classDeclaration = updatedClassDecl;
            // Invocation list captured again from the rewritten class so that later steps do not
            // see calls from the older tree.
            opt.functionCalls = updatedClassDecl.DescendantNodes().OfType<InvocationExpressionSyntax>();

            // Keep the new solution as the current working solution
            opt.m_solution = inlinedSolution;

            // Refresh tracked class/method nodes after running field analyzer rewrites
            opt.RefreshUpdateTracking();

            // Prepare generator and runtime caches now that the classDeclaration refers to the updated tree
            opt.SetupVariableNameGenerator();
            // Order matters: the existing cache field names are collected before
            // SeedExistingUpdateCaches and SetupBasicFunctions, and the queued node replacements
            // are applied before ChangeClassAsync.
            opt.RefreshExistingUpdateCacheFieldNames();
            opt.SeedExistingUpdateCaches();
            await opt.SetupBasicFunctions().ConfigureAwait(false);
            opt.BatchReplaceNodes();

            // Apply class changes and push final root back into solution
            await opt.ChangeClassAsync(ct).ConfigureAwait(false);
            if (opt.normalUpdate != null)
            {
                opt.ReplaceMethodInClass(opt.normalUpdate);
            }

            opt.UpdateRoot();
            // Writes the final root into the working solution, which is returned together with
            // opt.root.
            opt.m_solution = opt.m_solution.WithDocumentSyntaxRoot(opt.document.Id, opt.GetRoot());

            return (opt.m_solution, opt.root);
        }
    }
}
