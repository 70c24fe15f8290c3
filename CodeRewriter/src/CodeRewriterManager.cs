using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Microsoft.CodeAnalysis.Formatting;
using Microsoft.CodeAnalysis.Text;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using ThreadHarmonizerEditor;
using UnityEditor;
using UnityEngine;

namespace CodeRewriter
{
    /// <summary>
    /// The editor's way into the rewriter: turns the selected scripts multithreaded (Optimizer) or
    /// back (Normalizer) inside one solution of the whole project, then writes the changed files.
    /// </summary>
    public static class CodeRewriterManager
    {
        /// <summary>
        /// Returns false and that path, writing nothing, when one of the paths holds no class
        /// deriving from a base in <see cref="Helper.baseClassesToCheck"/>; otherwise true and the
        /// full paths of the files written, which can include other scripts that cross-class
        /// rewrites touched.
        /// </summary>
        public static async Task<(bool, List<string>)> ChangeWholeUnityProjectAsync(List<string> paths, bool turnMultithreaded)
        {
            // The API maps are null until the editor start has loaded them.
            await DataIO.EnsureInitializedAsync();
            string dataPath = await EditorMainThread.Run(() => Application.dataPath);

            // Roslyn work is slow, so it runs off the main thread and the editor stays responsive.
            var (success, changedFiles) = await Task.Run(() => RewriteAsync(paths, turnMultithreaded, dataPath)).ConfigureAwait(false);
            if (success && changedFiles.Count > 0)
            {
                await EditorMainThread.Run(() => AssetDatabase.Refresh());
            }

            return (success, changedFiles);
        }

        private static async Task<(bool, List<string>)> RewriteAsync(List<string> paths, bool turnMultithreaded, string dataPath)
        {
            var workspace = new AdhocWorkspace();
            var solution = BuildProjectSolution(workspace, dataPath);
            var original = solution;

            foreach (string path in paths)
            {
                string fullPath = NormalizePath(path);
                var document = solution.Projects.Single().Documents.FirstOrDefault(d => string.Equals(NormalizePath(d.FilePath), fullPath, StringComparison.OrdinalIgnoreCase));
                if (document == null)
                {
                    return (false, new List<string> { path });
                }

                var root = (CompilationUnitSyntax)await document.GetSyntaxRootAsync().ConfigureAwait(false);
                // Classes are remembered by their nesting path, since every rewrite hands back a
                // new tree in which they are found again.
                var classKeys = root.DescendantNodes().OfType<ClassDeclarationSyntax>()
                    .Where(IsBehaviourClass)
                    .Select(GetTypeKey)
                    .ToList();

                if (classKeys.Count == 0)
                {
                    return (false, new List<string> { path });
                }

                foreach (string classKey in classKeys)
                {
                    root = (CompilationUnitSyntax)await solution.GetDocument(document.Id).GetSyntaxRootAsync().ConfigureAwait(false);
                    var classDeclaration = FindClass(root, classKey);
                    if (classDeclaration == null)
                    {
                        continue;
                    }

                    // The changers find their class again by this annotation (UpdateRoot), and only
                    // one class of the file may carry it; a class met before (this loop, or a
                    // cross-class rewrite) gives it up.
                    root = root.ReplaceNodes(root.GetAnnotatedNodes(Helper.classDeclKey), (_, n) => n.WithoutAnnotations(Helper.classDeclKey));
                    root = root.ReplaceNode(FindClass(root, classKey), FindClass(root, classKey).WithAdditionalAnnotations(new SyntaxAnnotation(Helper.classDeclKey, Guid.NewGuid().ToString())));
                    solution = solution.WithDocumentSyntaxRoot(document.Id, root);
                    root = (CompilationUnitSyntax)await solution.GetDocument(document.Id).GetSyntaxRootAsync().ConfigureAwait(false);
                    classDeclaration = FindClass(root, classKey);

                    (solution, root) = turnMultithreaded
                        ? await Optimizer.ApplyChangesAsync(solution, document.Id, classDeclaration).ConfigureAwait(false)
                        : await Normalizer.ApplyChangesAsync(solution, document.Id, classDeclaration).ConfigureAwait(false);

                    classDeclaration = FindClass(root, classKey);
                    if (classDeclaration != null)
                    {
                        Helper.ChangeInheritance(ref root, ref classDeclaration, turnMultithreaded);
                    }

                    root = Helper.ModifyUsingDirective(root, turnMultithreaded);
                    solution = solution.WithDocumentSyntaxRoot(document.Id, root);
                }
            }

            var changedFiles = new List<string>();
            foreach (var documentId in solution.GetChanges(original).GetProjectChanges().SelectMany(p => p.GetChangedDocuments()))
            {
                var before = await original.GetDocument(documentId).GetTextAsync().ConfigureAwait(false);
                var document = solution.GetDocument(documentId);
                string text = await LayOutChangesAsync(workspace, document, before).ConfigureAwait(false);
                if (text == before.ToString())
                {
                    continue;
                }

                // A byte order mark the file had is kept.
                byte[] head = File.ReadAllBytes(document.FilePath).Take(3).ToArray();
                File.WriteAllText(document.FilePath, text, new UTF8Encoding(head.SequenceEqual(new byte[] { 0xEF, 0xBB, 0xBF })));
                changedFiles.Add(NormalizePath(document.FilePath));
            }

            return (true, changedFiles);
        }

        /// <summary>
        /// One project, like Unity's Assembly-CSharp, holding every script under Assets, so
        /// cross-class rewrites can bind their targets. References are the loaded Unity
        /// assemblies, the harmonizer engine and the runtime library.
        /// </summary>
        private static Solution BuildProjectSolution(AdhocWorkspace workspace, string dataPath)
        {
            var loaded = AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic && !string.IsNullOrEmpty(a.Location)).ToList();
            if (!loaded.Any(a => a.GetName().Name == Helper.usingHarmonizer))
            {
                loaded.Add(Assembly.Load(Helper.usingHarmonizer));
            }

            var references = loaded
                .Where(a =>
                {
                    string name = a.GetName().Name;
                    return Helper.unityAssemblyNamePrefixes.Any(prefix => name.StartsWith(prefix, StringComparison.Ordinal)) || name == Helper.usingHarmonizer ||
                           name == "mscorlib" || name == "netstandard" || name.StartsWith("System", StringComparison.Ordinal);
                })
                .Select(a => MetadataReference.CreateFromFile(a.Location));

            var projectId = ProjectId.CreateNewId();
            var solution = workspace.CurrentSolution.AddProject(ProjectInfo.Create(
                projectId, VersionStamp.Create(), "Assembly-CSharp", "Assembly-CSharp", LanguageNames.CSharp,
                compilationOptions: new CSharpCompilationOptions(OutputKind.DynamicallyLinkedLibrary),
                parseOptions: new CSharpParseOptions(LanguageVersion.Latest),
                metadataReferences: references));

            foreach (string file in Directory.EnumerateFiles(dataPath, "*.cs", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal))
            {
                solution = solution.AddDocument(DocumentId.CreateNewId(projectId), Path.GetFileName(file), SourceText.From(File.ReadAllText(file)), filePath: Path.GetFullPath(file));
            }

            return solution;
        }

        private static bool IsBehaviourClass(ClassDeclarationSyntax classDeclaration)
        {
            return classDeclaration.BaseList?.Types.Any(t => Helper.baseClassesToCheck.Contains(t.Type.ToString())) == true;
        }

        private static string GetTypeKey(ClassDeclarationSyntax classDeclaration)
        {
            return string.Join("+", classDeclaration.AncestorsAndSelf().OfType<TypeDeclarationSyntax>().Reverse().Select(t => t.Identifier.ValueText));
        }

        private static ClassDeclarationSyntax FindClass(CompilationUnitSyntax root, string typeKey)
        {
            return root.DescendantNodes().OfType<ClassDeclarationSyntax>().FirstOrDefault(c => GetTypeKey(c) == typeKey);
        }

        /// <summary>
        /// Only the spans the rewrite changed are formatted, in the file's own indentation, and
        /// every line break is given the file's line ending, so untouched lines stay as they were.
        /// Generated nodes often carry no trivia at all, which is why the formatter works on the
        /// tree and not on its text.
        /// </summary>
        private static async Task<string> LayOutChangesAsync(Workspace workspace, Document document, SourceText before)
        {
            string oldText = before.ToString();
            var root = await document.GetSyntaxRootAsync().ConfigureAwait(false);
            var oldTree = CSharpSyntaxTree.ParseText(before);
            string eol = oldText.Contains("\r\n") || !oldText.Contains('\n') ? "\r\n" : "\n";

            // A generated statement or member that shares its line with the code before it gets a
            // line break; a generated method also gets the blank line that sets methods apart.
            var changedSpans = GetChangedSpans(root, oldTree);
            var crowded = root.DescendantNodes()
                .Where(n => (n is StatementSyntax && n.Parent is BlockSyntax) || (n is MemberDeclarationSyntax && n.Parent is TypeDeclarationSyntax))
                .Where(n => changedSpans.Any(s => s.IntersectsWith(n.Span)) && !n.GetLeadingTrivia().Any(t => t.IsKind(SyntaxKind.EndOfLineTrivia)))
                .ToList();
            root = root.ReplaceNodes(crowded, (original, n) =>
            {
                var leading = n.GetLeadingTrivia();
                if (n is MethodDeclarationSyntax)
                    leading = leading.Insert(0, SyntaxFactory.EndOfLine(eol));
                if (!StartsOnOwnLine(original))
                    leading = leading.Insert(0, SyntaxFactory.EndOfLine(eol));
                return n.WithLeadingTrivia(leading);
            });

            // Each changed span grows to the whole statement of the method body it lies in, since a
            // statement that was only wrapped keeps its text while the code around it is new.
            var spans = GetChangedSpans(root, oldTree)
                .Select(s => root.FindNode(s).AncestorsAndSelf()
                    .LastOrDefault(n => n is StatementSyntax && n.Parent is BlockSyntax block && block.Parent is MemberDeclarationSyntax)?.Span is TextSpan statement
                    ? TextSpan.FromBounds(Math.Min(s.Start, statement.Start), Math.Max(s.End, statement.End))
                    : s)
                .ToList();

            // The tokens of those spans lose the indentation they brought along (generated code is
            // laid out at column 0, moved code at its old depth) and are marked for the formatter,
            // which indents them afresh; every other token keeps its trivia.
            var changed = new SyntaxAnnotation();
            var tokens = root.DescendantTokens().Where(t => spans.Any(s => s.IntersectsWith(t.Span) || s.Contains(t.Span)));
            root = root.ReplaceTokens(tokens, (original, token) =>
            {
                var leading = token.LeadingTrivia.Where((t, i) => !t.IsKind(SyntaxKind.WhitespaceTrivia) ||
                    !(i == 0 ? StartsLine(original) : token.LeadingTrivia[i - 1].IsKind(SyntaxKind.EndOfLineTrivia)));
                return token.WithLeadingTrivia(leading).WithAdditionalAnnotations(changed);
            });

            var lines = oldText.Split('\n');
            bool useTabs = lines.Any(l => l.StartsWith('\t'));
            // The first indented line that is no comment continuation gives one level of indent.
            int indentSize = lines
                .Where(l => l.StartsWith(' ') && !l.TrimStart().StartsWith('*') && l.Trim().Length > 0)
                .Select(l => l.Length - l.TrimStart(' ').Length)
                .DefaultIfEmpty(4)
                .First();

            var options = workspace.Options
                .WithChangedOption(FormattingOptions.UseTabs, LanguageNames.CSharp, useTabs)
                .WithChangedOption(FormattingOptions.IndentationSize, LanguageNames.CSharp, useTabs ? 4 : indentSize)
                .WithChangedOption(FormattingOptions.TabSize, LanguageNames.CSharp, useTabs ? 4 : indentSize)
                .WithChangedOption(FormattingOptions.NewLine, LanguageNames.CSharp, eol);

            string text = Formatter.Format(root, changed, workspace, options).ToFullString();
            text = text.Replace("\r\n", "\n");
            return eol == "\n" ? text : text.Replace("\n", "\r\n");
        }

        private static List<TextSpan> GetChangedSpans(SyntaxNode root, SyntaxTree oldTree)
        {
            var spans = new List<TextSpan>();
            int shift = 0;
            foreach (var change in root.SyntaxTree.GetChanges(oldTree))
            {
                spans.Add(new TextSpan(change.Span.Start + shift, change.NewText.Length));
                shift += change.NewText.Length - change.Span.Length;
            }

            return spans;
        }

        private static bool StartsOnOwnLine(SyntaxNode node)
        {
            var first = node.GetFirstToken();
            return first.LeadingTrivia.Any(t => t.IsKind(SyntaxKind.EndOfLineTrivia)) || StartsLine(first);
        }

        /// <summary>The token before it ends its line, or there is none.</summary>
        private static bool StartsLine(SyntaxToken token)
        {
            var previous = token.GetPreviousToken();
            return previous.IsKind(SyntaxKind.None) || previous.TrailingTrivia.Any(t => t.IsKind(SyntaxKind.EndOfLineTrivia));
        }

        private static string NormalizePath(string path)
        {
            return string.IsNullOrWhiteSpace(path) ? string.Empty : Path.GetFullPath(path).Replace('\\', '/');
        }
    }
}
