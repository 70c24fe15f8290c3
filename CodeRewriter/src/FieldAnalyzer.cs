using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;

namespace CodeRewriter
{
    internal static class FieldAnalyzer
    {
        internal static async Task<Solution> AnalyzeAndInlineAsync(
            Document doc, ClassDeclarationSyntax decl,
            CancellationToken ct = default)
        {
            if (doc == null) throw new ArgumentNullException(nameof(doc));
            if (decl == null) throw new ArgumentNullException(nameof(decl));

            var root = (CompilationUnitSyntax)await doc.GetSyntaxRootAsync(ct).ConfigureAwait(false);
            var model = await doc.GetSemanticModelAsync(ct).ConfigureAwait(false);
            if (model == null)
                throw new InvalidOperationException("SemanticModel unavailable.");

            var solution = doc.Project.Solution;

            // Re-anchor decl to the current (possibly restructured) root.
            if (decl.SyntaxTree != root.SyntaxTree)
            {
                var marker = decl.GetAnnotations(Helper.classDeclKey).FirstOrDefault();
                if (marker != null)
                    decl = root.GetAnnotatedNodes(marker)
                               .OfType<ClassDeclarationSyntax>().FirstOrDefault() ?? decl;
                if (decl.SyntaxTree != root.SyntaxTree)
                {
                    var name = decl.Identifier.ValueText;
                    decl = root.DescendantNodes().OfType<ClassDeclarationSyntax>()
                               .FirstOrDefault(c => c.Identifier.ValueText == name) ?? decl;
                }
            }

            // Inline candidates are the class's fields and properties that pass
            // CanConsiderForInlining.
            var memberSymbols = GetMemberSymbols(model, decl);
            if (memberSymbols == null || memberSymbols.Count == 0)
                return solution;

            var plans = new List<InlinePlan>(Math.Max(4, memberSymbols.Count));

            // Collect the per-statement / per-declaration / per-RHS annotations
            // so they can be applied in a single batch.
            var annotateMap = new Dictionary<SyntaxNode, List<SyntaxAnnotation>>();

            foreach (var sym in memberSymbols)
            {
                ct.ThrowIfCancellationRequested();

                // Writes through any receiver count: `other._foo = 1` changes the member as much as
                // `_foo = 1` does, so the member is not fixed.
                var writes = GetWritesForSymbolInClass(model, decl, sym, requireThisOrUnqualified: false);
                if (writes == null || writes.Count == 0)
                    continue;

                var simpleWrites = writes
                    .Where(w => w.WriteKind == AssignmentInfo.Kind.SimpleAssign
                             && w.Right != null
                             && IsSimpleExpression(w.Right))
                    .ToList();
                // The member is skipped if any write is a compound assignment, an increment or
                // decrement, or a non-simple RHS. A single `x += 1` alongside `x = 0` rules it
                // out, because the value is then not fixed.
                if (simpleWrites.Count != writes.Count || simpleWrites.Count == 0)
                    continue;

                var canonicalRhs = simpleWrites[0].Right;

                var firstRhs = ParenthesizeIfNeeded(canonicalRhs.WithoutTrivia());
                bool allIdenticalRhs = true;
                for (int i = 1; i < simpleWrites.Count; i++)
                {
                    var rhsI = ParenthesizeIfNeeded(simpleWrites[i].Right.WithoutTrivia());
                    // Equivalence here is purely syntactic. Two writes `Foo.Bar` and `Bar` that
                    // bind to the same symbol still count as different, and the member is skipped.
                    if (!SyntaxFactory.AreEquivalent(firstRhs.WithoutTrivia(),
                                                    rhsI.WithoutTrivia()))
                    {
                        allIdenticalRhs = false;
                        break;
                    }
                }
                if (!allIdenticalRhs)
                    continue;

                // This check runs on all writes, not only the simple ones. By this point the two
                // sets have the same count, so for source members the single write must be the
                // initializer.
                if (!CanInlineMember(sym, writes, canonicalRhs, model, ct))
                    continue;

                // Tag the member's declaring syntax in this tree.
                SyntaxNode declSyntax = null;
                foreach (var r in sym.DeclaringSyntaxReferences)
                    if (r.SyntaxTree == root.SyntaxTree) { declSyntax = await r.GetSyntaxAsync(ct).ConfigureAwait(false); break; }
                if (declSyntax == null)
                    continue;

                // Capacity is at least 1 so that an empty simpleWrites cannot yield a
                // zero-capacity list. Also, simpleWrites is never empty at this point.
                var writeAnnos = new List<SyntaxAnnotation>(Math.Max(1, simpleWrites.Count));
                foreach (var wi in simpleWrites)
                {
                    // Initializer writes (EqualsValueClauseSyntax) get no write-statement
                    // annotation. They disappear together with the declaration later, not with the
                    // statement removal.
                    if (!(wi.Node is AssignmentExpressionSyntax aes))
                        continue;
                    var exprStmt = aes.FirstAncestorOrSelf<ExpressionStatementSyntax>();
                    if (exprStmt == null)
                        continue;
                    var anno = new SyntaxAnnotation("INLINE_WRITE_STMT");
                    // One node may collect several annotations, for example a statement shared by
                    // many members. The map is keyed by node, so each node is replaced only once
                    // in the batch.
                    if (!annotateMap.TryGetValue(exprStmt, out var writeStmtAnnos))
                        annotateMap[exprStmt] = writeStmtAnnos = new List<SyntaxAnnotation>(1);
                    writeStmtAnnos.Add(anno);
                    writeAnnos.Add(anno);
                }

                var declAnno = new SyntaxAnnotation("INLINE_DECL");

                if (!annotateMap.TryGetValue(declSyntax, out var declAnnos))
                    annotateMap[declSyntax] = declAnnos = new List<SyntaxAnnotation>(1);
                declAnnos.Add(declAnno);

                var rhsSourceNode = GetRhsSourceNode(simpleWrites[0]);
                // If this bails out, declAnno has already been placed in annotateMap but no plan
                // is added. The declaration is tagged yet never deleted.
                if (rhsSourceNode == null)
                    continue;
                var rhsAnno = new SyntaxAnnotation("INLINE_RHS");
                if (!annotateMap.TryGetValue(rhsSourceNode, out var rhsAnnos))
                    annotateMap[rhsSourceNode] = rhsAnnos = new List<SyntaxAnnotation>(1);
                rhsAnnos.Add(rhsAnno);

                plans.Add(new InlinePlan(
                    declDocId: doc.Id,
                    writeAnnos: writeAnnos,
                    declAnno: declAnno,
                    rhsAnno: rhsAnno));
            }

            if (plans.Count == 0)
                return solution;

            // Apply every annotation in a single ReplaceNodes pass.
            var rootAnnotated = root.ReplaceNodes(
                annotateMap.Keys,
                (oldNode, newNode) => newNode.WithAdditionalAnnotations(annotateMap[oldNode].ToArray()));

            solution = solution.WithDocumentSyntaxRoot(doc.Id, rootAnnotated);
            // Annotations survive the document swap. Later steps find nodes by annotation and not
            // by reference, since every edit yields new node instances.
            doc = solution.GetDocument(doc.Id)
                  ?? throw new InvalidOperationException("Document lost after annotation.");

            // Inline each member across the solution in turn.
            for (int i = 0; i < plans.Count; i++)
            {
                ct.ThrowIfCancellationRequested();
                var p = plans[i];

                // Each call receives the solution produced by the previous one. Plans therefore
                // apply in sequence, and markers set up earlier must still resolve after earlier
                // inlining edits.
                solution = await Inliner
                    .InlineMemberEverywhereAsync(
                        solution: solution,
                        declDocId: p.DeclDocId,
                        declAnnotation: p.DeclAnnotation,
                        rhsAnnotation: p.RhsAnnotation,
                        ct: ct)
                    .ConfigureAwait(false);
            }

            // Remove leftover write-only assignment statements.
            Document currentDoc = solution.GetDocument(doc.Id);
            // The root is re-read after inlining. Any node taken from the pre-inlining root would
            // belong to a stale tree and fail in RemoveNodes.
            root = (CompilationUnitSyntax)await currentDoc.GetSyntaxRootAsync(ct).ConfigureAwait(false);

            var allWriteStmtNodes = new List<SyntaxNode>();
            for (int i = 0; i < plans.Count; i++)
            {
                var writeAnns = plans[i].WriteAnnotations;
                if (writeAnns == null) continue;
                for (int j = 0; j < writeAnns.Count; j++)
                {
                    var anno = writeAnns[j];
                    if (anno == null) continue;
                    var raw = root.GetAnnotatedNodes(anno).FirstOrDefault();
                    if (raw == null) continue;

                    var stmt = raw.FirstAncestorOrSelf<ExpressionStatementSyntax>();
                    // If a write statement was rewritten so that it no longer sits inside an
                    // ExpressionStatementSyntax, the annotated node itself is removed instead.
                    allWriteStmtNodes.Add(stmt ?? raw);
                }
            }

            if (allWriteStmtNodes.Count > 0)
            {
                // Removal runs from the end of the file backward, so a later statement's span is
                // taken out before an earlier one. Every node still comes from the same root
                // snapshot. Only leading trivia (comments, indentation) is kept here and below: the
                // line break after a removed line goes with it, so no blank line is left behind.
                allWriteStmtNodes.Sort((a, b) => b.SpanStart.CompareTo(a.SpanStart));
                var rootEdited = root.RemoveNodes(allWriteStmtNodes, SyntaxRemoveOptions.KeepLeadingTrivia);
                solution = solution.WithDocumentSyntaxRoot(currentDoc.Id, rootEdited);
            }

            // Now delete the inlined members' declarations. Deletion happens after
            // inlining so every previously recorded reference has already been rewritten.
            var declAnnosByDoc = new Dictionary<DocumentId, List<SyntaxAnnotation>>();
            for (int i = 0; i < plans.Count; i++)
            {
                var declAnno = plans[i].DeclAnnotation;
                if (declAnno == null) continue;
                // All declarations are grouped under the starting document's id, because every
                // declSyntax was tagged in that document's tree.
                if (!declAnnosByDoc.TryGetValue(doc.Id, out var docDeclAnnos))
                    declAnnosByDoc[doc.Id] = docDeclAnnos = new List<SyntaxAnnotation>(4);
                docDeclAnnos.Add(declAnno);
            }

            foreach (var kvp in declAnnosByDoc)
            {
                currentDoc = solution.GetDocument(kvp.Key);
                root = (CompilationUnitSyntax)await currentDoc.GetSyntaxRootAsync(ct).ConfigureAwait(false);

                foreach (var anno in kvp.Value
                    .Select(a => (a, node: root.GetAnnotatedNodes(a).FirstOrDefault()))
                    .Where(t => t.node != null)
                    .OrderByDescending(t => t.node.SpanStart)
                    .Select(t => t.a)
                    .ToList())
                {
                    // Each iteration re-queries the root. The previous RemoveNode or ReplaceNode
                    // produced a new tree, and the node found by the OrderBy lookup belongs to the
                    // old one.
                    var raw = root.GetAnnotatedNodes(anno).FirstOrDefault();
                    if (raw == null) continue;

                    // Field / default declarator: remove the declarator (or the whole field).
                    if (raw is VariableDeclaratorSyntax declarator)
                    {
                        // A declarator's parent is the VariableDeclaration, and its grandparent is
                        // the field. For a field such as `int a = 1, b = 2;`, only `a` is dropped
                        // and `b` keeps its declaration.
                        if (declarator.Parent?.Parent is FieldDeclarationSyntax fld)
                        {
                            var variables = fld.Declaration.Variables;
                            // The last declarator removes the whole field. A field with zero
                            // variables would not be valid C#.
                            if (variables.Count == 1)
                                root = root.RemoveNode(fld, SyntaxRemoveOptions.KeepLeadingTrivia);
                            else
                            {
                                var newFld = fld.WithDeclaration(
                                    fld.Declaration.WithVariables(variables.Remove(declarator)));
                                root = root.ReplaceNode(fld, newFld);
                            }
                        }
                        else
                        {
                            // This covers declarators that are not part of a field, such as locals
                            // or event fields. Only the declarator is removed there.
                            root = root.RemoveNode(declarator, SyntaxRemoveOptions.KeepLeadingTrivia);
                        }
                    }
                    else if (raw is PropertyDeclarationSyntax prop)
                    {
                        // Every read site has already been inlined.
                        // Remove the remaining property declaration entirely.
                        root = root.RemoveNode(prop, SyntaxRemoveOptions.KeepLeadingTrivia);
                    }
                }

                solution = solution.WithDocumentSyntaxRoot(currentDoc.Id, root);
            }

            return solution;
        }

        // Parenthesize an expression when substituting it at a read site, unless the AST
        // shape makes it safe to inline raw. Currently exempts:
        //   - Literals (`42`, `"foo"`)
        //   - Identifier names
        //   - Member-access expressions / simple name-dot-name (`Type.Field`)
        //   - `default(T)` expressions (inlined raw to avoid `(default(T))` warnings)
        // Every other shape (binary, unary, ternary, cast, invocation, creation,
        // conditional, etc.) is wrapped so precedence at the read site is preserved.
        private static ExpressionSyntax ParenthesizeIfNeeded(ExpressionSyntax expr)
        {
            // Simple / common-safe expressions: never parenthesize.
            if (expr is LiteralExpressionSyntax) return expr;
            if (expr is IdentifierNameSyntax) return expr;
            // A member access binds tighter than any operator it could be substituted into, so
            // `Type.Field` needs no parentheses.
            if (expr is MemberAccessExpressionSyntax) return expr;
            if (expr is DefaultExpressionSyntax) return expr;

            // Everything else (binary, ternary, invocation, creation, cast,
            // conditional, etc.) defaults to parenthesized to be safe.
            return SyntaxFactory.ParenthesizedExpression(expr);
        }

        // true iff the member name carries the tool's registered prefix.
        private static bool IsToolGeneratedMember(ISymbol member)
        {
            // Ordinal comparison keeps the prefix match independent of culture. A null member or
            // name gives false, not an exception.
            return member?.Name?.StartsWith(Helper.namePrefix, StringComparison.Ordinal) == true;
        }

        // Collects the fields and properties of the declared class that may be
        // considered for inlining.
        private static HashSet<ISymbol> GetMemberSymbols(SemanticModel model, ClassDeclarationSyntax decl)
        {
            var result = new HashSet<ISymbol>(SymbolEqualityComparer.Default);
            if (model == null || decl == null) return result;

            // GetDeclaredSymbol on a partial class returns the merged type. GetMembers therefore
            // also lists members declared in other partial parts.
            INamedTypeSymbol target = model.GetDeclaredSymbol(decl);
            if (target == null) return result;

            foreach (var member in target.GetMembers())
            {
                if (!CanConsiderForInlining(member)) continue;

                if (member is IFieldSymbol fs)
                    result.Add(fs);
                else if (member is IPropertySymbol ps)
                    result.Add(ps);
            }
            return result;
        }

        private static bool CanConsiderForInlining(ISymbol member)
        {
            if (member == null) return false;

            // Tool-generated members are always considered.
            if (IsToolGeneratedMember(member)) return true;

            if (member is IFieldSymbol field)
            {
                // Do not inline const fields.
                if (field.IsConst) return false;

                // Public instance fields would already be caught by IsUnitySerializedField. This
                // accessibility check removes them earlier, along with protected and internal
                // fields.
                if (field.DeclaredAccessibility != Accessibility.Private) return false;

                // Unity serialized fields look like normal user-defined fields, but
                // inlining them would delete the persisted Inspector surface and
                // change serialized scene/prefab/ScriptableObject data.
                //
                // We therefore keep ordinary instance fields with
                // [SerializeField] or [SerializeReference] out of the inline pool.
                if (IsUnitySerializedField(field)) return false;

                return true;
            }

            if (member is IPropertySymbol property)
            {
                // Only plain private properties qualify: no indexers, overrides,
                // abstract members or explicit interface implementations.
                if (property.IsIndexer) return false;
                if (property.DeclaredAccessibility != Accessibility.Private) return false;
                if (property.IsOverride || property.IsAbstract) return false;
                if (property.ExplicitInterfaceImplementations.Length > 0) return false;

                return true;
            }

            return false;
        }

        // Predicate: can a member be inlined at its read sites?
        //
        // Tool-generated members allow the "all identical evaluable RHS" shape as long as
        // the RHS does not depend on method-scoped symbols. Other members must have exactly
        // one write, which must be the declaration initializer, with a compile-time-like RHS.
        private static bool CanInlineMember(
            ISymbol member,
            IReadOnlyList<AssignmentInfo> writes,
            ExpressionSyntax canonicalRhs,
            SemanticModel model,
            CancellationToken ct)
        {
            if (member == null || writes == null || writes.Count == 0 || canonicalRhs == null || model == null)
                return false;

            if (IsToolGeneratedMember(member))
            {
                // Reject if RHS depends on method parameters / locals
                // (argument-dependent writers are not replayable because of that).
                return !ReferencesMethodScopedSymbols(canonicalRhs, model, ct);
            }

            // Source members need exactly one write site.
            if (writes.Count != 1) return false;

            // That write must be the initializer at the declaration, and its RHS must be
            // compile-time constant or default(...)-like.
            if (!(writes[0].Node is EqualsValueClauseSyntax)) // field initialized at decl
                return false;

            return IsCompileTimeLikeExpression(canonicalRhs, model, ct);
        }

        // Unity serialized fields are easy to miss because they look like ordinary
        // instance fields. Inlining them deletes the persisted backing field and can
        // silently break designer-authored scene/prefab/ScriptableObject data.
        //
        // We treat a field as Unity-serialized when any of these hold:
        //   - it is an instance field and declared public
        //   - it carries [SerializeField] or [SerializeReference]
        //
        // This deliberately over-protects such fields rather than attempting perfect
        // Unity serialization emulation.
        private static bool IsUnitySerializedField(IFieldSymbol field)
        {
            if (field == null) return false;

            // Static fields are excluded because Unity does not serialize statics, even public
            // ones.
            if (!field.IsStatic && field.DeclaredAccessibility == Accessibility.Public)
                return true;

            foreach (var attr in field.GetAttributes())
            {
                var name = attr.AttributeClass?.Name;
                // The attribute is matched by simple class name, without its namespace. Any
                // attribute type named SerializeFieldAttribute or SerializeReferenceAttribute
                // qualifies.
                if (string.Equals(name, "SerializeFieldAttribute", StringComparison.Ordinal) ||
                    string.Equals(name, "SerializeReferenceAttribute", StringComparison.Ordinal))
                {
                    return true;
                }
            }

            return false;
        }

        // true iff the expression is something the inlining pipeline can safely substitute
        // everywhere:
        //   - literal / const expressions (semantic model reports a compile-time value)
        //   - `default(T)` expressions
        private static bool IsCompileTimeLikeExpression(
            ExpressionSyntax expression,
            SemanticModel model,
            CancellationToken ct)
        {
            if (expression == null || model == null) return false;
            // A semantic model only answers for its own tree. Expressions from another tree are
            // rejected rather than queried.
            if (expression.SyntaxTree == null || expression.SyntaxTree != model.SyntaxTree) return false;

            // Unwrap parentheses; we still treat `(const)` as compile-time.
            expression = UnwrapParens(expression);

            if (expression is DefaultExpressionSyntax) return true;

            // `null` literals and `const` references both report a constant value. `new T()` or a
            // call does not.
            var constant = model.GetConstantValue(expression, ct);
            return constant.HasValue;
        }

        // Reject inline-everywhere for members whose RHS references method-scoped symbols
        // (locals, parameters, range variables, type parameters). Inlining those at a field
        // read site would either fail to compile or capture the wrong binding.
        private static bool ReferencesMethodScopedSymbols(
            ExpressionSyntax expression,
            SemanticModel model,
            CancellationToken ct)
        {
            // Missing input counts as "references method scope" so that the caller refuses to
            // inline.
            if (expression == null || model == null) return true;
            if (expression.SyntaxTree == null || expression.SyntaxTree != model.SyntaxTree) return true;

            var identifiers = expression.DescendantNodesAndSelf().OfType<IdentifierNameSyntax>();
            foreach (var id in identifiers)
            {
                var symbol = model.GetSymbolInfo(id, ct).Symbol
                    ?? model.GetDeclaredSymbol(id, ct);
                if (symbol == null) continue;

                // Type parameters are included because a method's `T` would be unbound at a read
                // site outside that method.
                if (symbol is ILocalSymbol
                    || symbol is IParameterSymbol
                    || symbol is IRangeVariableSymbol
                    || symbol is ITypeParameterSymbol)
                {
                    return true;
                }
            }

            return false;
        }

        // Annotate the maximal node we control; for the initializer case the RHS
        // is an EqualsValueClauseSyntax, not an expression, so we annotate the clause itself.
        private static SyntaxNode GetRhsSourceNode(AssignmentInfo write)
        {
            // A whole assignment expression is annotated rather than its RHS, so the Inliner can
            // reach both sides.
            if (write.Node is AssignmentExpressionSyntax assign) return assign;
            if (write.Node is EqualsValueClauseSyntax evc) return evc;
            return write.Right;
        }

        private static ExpressionSyntax UnwrapParens(ExpressionSyntax expr)
        {
            while (expr is ParenthesizedExpressionSyntax p)
                expr = p.Expression;
            return expr;
        }

        internal struct AssignmentInfo
        {
            public SyntaxNode Node;           // AssignmentExpressionSyntax / EqualsValueClauseSyntax / prefix or postfix unary
            public Kind WriteKind;
            public ExpressionSyntax Right;    // RHS where meaningful

            public enum Kind
            {
                SimpleAssign,
                CompoundAssign,
                Other
            }
        }

        private sealed class InlinePlan
        {
            public readonly DocumentId DeclDocId;
            public readonly IReadOnlyList<SyntaxAnnotation> WriteAnnotations;
            public readonly SyntaxAnnotation DeclAnnotation;
            public readonly SyntaxAnnotation RhsAnnotation;

            public InlinePlan(
                DocumentId declDocId,
                IReadOnlyList<SyntaxAnnotation> writeAnnos,
                SyntaxAnnotation declAnno,
                SyntaxAnnotation rhsAnno)
            {
                DeclDocId = declDocId;
                WriteAnnotations = writeAnnos;
                DeclAnnotation = declAnno;
                RhsAnnotation = rhsAnno;
            }
        }

        // Walk the declaring class in the current syntax tree and collect write-site info
        // for a symbol. When requireThisOrUnqualified is true, accepts only:
        //   - bare unqualified identifier (e.g. `_foo = 1` inside the class)
        //   - `this.X`
        //   - `Type.X` where Type binds to the class (covers static fields)
        // Rejects writes through other receivers (`other._foo`) so cross-instance mutation
        // is not confused with writes to the target member (prevents over-eager inlining).
        //
        // Coverage includes field / property initialisers and method / lambda
        // bodies. Symbol binding (GetSymbolInfo) is the authoritative identity check.
        private static List<AssignmentInfo> GetWritesForSymbolInClass(
            SemanticModel model, ClassDeclarationSyntax decl, ISymbol symbol,
            bool requireThisOrUnqualified)
        {
            var result = new List<AssignmentInfo>();
            if (model == null || decl == null || symbol == null)
                return result;

            ISymbol targetMember = symbol;
            var targetType = symbol.ContainingType;
            var isStatic = symbol.IsStatic;

            // Restrict to the declaring class, nested types included: a nested type can write this
            // class's private member through an instance of it. A same-named member of a nested
            // type never passes BindsToTarget.
            bool IsInThisDecl(SyntaxNode n)
            {
                // Comparison is by reference against decl. This only works while decl comes from
                // the same tree as the nodes being walked, which the re-anchoring at the top
                // ensures.
                return n.AncestorsAndSelf().OfType<TypeDeclarationSyntax>().Contains(decl);
            }

            // Accept null receiver (bare identifier) and `this.X`. For static writes
            // accept `Type.X` where Type is the declaring class.
            bool ReceiverAllowed(ExpressionSyntax lhs)
            {
                switch (lhs)
                {
                    case IdentifierNameSyntax _:
                        return true;
                    case MemberAccessExpressionSyntax mae:
                        // `this.X` is accepted for static members too. The BindsToTarget check has
                        // already fixed which symbol is written.
                        if (mae.Expression is ThisExpressionSyntax)
                            return true;
                        // With the restriction off, any receiver is accepted, including
                        // `other._foo`.
                        if (!requireThisOrUnqualified) return true;
                        if (isStatic)
                        {
                            var recv = model.GetSymbolInfo(mae.Expression).Symbol as INamedTypeSymbol;
                            // OriginalDefinition is compared so that `Foo<int>.X` matches the
                            // generic declaration `Foo<T>`.
                            if (recv != null && targetType != null
                                && SymbolEqualityComparer.Default.Equals(
                                    recv.OriginalDefinition, targetType.OriginalDefinition))
                                return true;
                        }
                        return false;
                    default:
                        return false;
                }
            }

            // GetSymbolInfo is authoritative: catches `_foo = 1` and `this._foo = 1` for
            // the target member, while rejecting writes through other instances.
            bool BindsToTarget(ExpressionSyntax lhs)
            {
                // A null symbol, such as an unresolved or ambiguous binding, never equals the
                // target. Such writes are not counted.
                return SymbolEqualityComparer.Default.Equals(model.GetSymbolInfo(lhs).Symbol, targetMember);
            }

            // Field initializers in decl.
            foreach (var fld in decl.Members.OfType<FieldDeclarationSyntax>())
            {
                var vars = fld.Declaration?.Variables;
                if (vars == null) continue;
                // `vars` is a nullable struct here, hence the `.Value` accesses.
                for (int j = 0; j < vars.Value.Count; j++)
                {
                    var vd = vars.Value[j];
                    if (vd.Initializer == null) continue;
                    var declared = model.GetDeclaredSymbol(vd);
                    if (declared == null) continue;
                    if (!SymbolEqualityComparer.Default.Equals(declared, targetMember)) continue;
                    result.Add(new AssignmentInfo
                    {
                        Node = vd.Initializer,
                        WriteKind = AssignmentInfo.Kind.SimpleAssign,
                        Right = vd.Initializer.Value
                    });
                }
            }

            // Property initializers.
            foreach (var prop in decl.Members.OfType<PropertyDeclarationSyntax>())
            {
                if (prop.Initializer == null) continue;
                var pSym = model.GetDeclaredSymbol(prop);
                if (pSym == null) continue;
                if (!SymbolEqualityComparer.Default.Equals(pSym, targetMember)) continue;
                result.Add(new AssignmentInfo
                {
                    Node = prop.Initializer,
                    WriteKind = AssignmentInfo.Kind.SimpleAssign,
                    Right = prop.Initializer.Value
                });
            }

            // Direct assignments inside this class declaration.
            foreach (var a in decl.DescendantNodes().OfType<AssignmentExpressionSyntax>())
            {
                // DescendantNodes also walks nested types. Their assignments are kept, since
                // `outer._foo = 1` in a nested type writes the member too.
                if (!IsInThisDecl(a)) continue;
                var lhs = a.Left;
                if (!BindsToTarget(lhs)) continue;
                // When restricted to this/unqualified receivers, a fully-qualified
                // instance mutation like `other._foo = 1` would otherwise bind (because
                // it refers to the same field symbol) and block or mis-classify the
                // member. Reject any receiver that is not the class itself or `this`.
                if (requireThisOrUnqualified && !ReceiverAllowed(lhs)) continue;
                var op = a.Kind();
                var w = new AssignmentInfo
                {
                    Node = a,
                    Right = a.Right,
                    WriteKind = AssignmentInfo.Kind.Other,
                };
                if (op == SyntaxKind.SimpleAssignmentExpression)
                    w.WriteKind = AssignmentInfo.Kind.SimpleAssign;
                else if (op == SyntaxKind.AddAssignmentExpression
                      || op == SyntaxKind.SubtractAssignmentExpression
                      || op == SyntaxKind.MultiplyAssignmentExpression
                      || op == SyntaxKind.DivideAssignmentExpression
                      || op == SyntaxKind.ModuloAssignmentExpression
                      || op == SyntaxKind.AndAssignmentExpression
                      || op == SyntaxKind.ExclusiveOrAssignmentExpression
                      || op == SyntaxKind.OrAssignmentExpression
                      || op == SyntaxKind.LeftShiftAssignmentExpression
                      || op == SyntaxKind.RightShiftAssignmentExpression
                      || op == SyntaxKind.UnsignedRightShiftAssignmentExpression)
                    w.WriteKind = AssignmentInfo.Kind.CompoundAssign;
                else
                    w.WriteKind = AssignmentInfo.Kind.Other;
                // Every bound write is recorded, including compound and "Other" kinds. The caller
                // relies on them being present to reject the member.
                result.Add(w);
            }

            // ++ / --
            foreach (var pu in decl.DescendantNodes().OfType<PrefixUnaryExpressionSyntax>())
            {
                if (!IsInThisDecl(pu)) continue;
                var kind = pu.Kind();
                // Other prefix operators such as `-x` or `!x` only read the operand and do not
                // count as writes.
                if (kind != SyntaxKind.PreIncrementExpression
                    && kind != SyntaxKind.PreDecrementExpression)
                    continue;
                var op = pu.Operand;
                if (!BindsToTarget(op)) continue;
                if (requireThisOrUnqualified && !ReceiverAllowed(op)) continue;
                result.Add(new AssignmentInfo
                {
                    Node = pu,
                    WriteKind = AssignmentInfo.Kind.Other,
                    Right = null
                });
            }
            foreach (var sf in decl.DescendantNodes().OfType<PostfixUnaryExpressionSyntax>())
            {
                if (!IsInThisDecl(sf)) continue;
                var kind = sf.Kind();
                if (kind != SyntaxKind.PostIncrementExpression
                    && kind != SyntaxKind.PostDecrementExpression)
                    continue;
                var op = sf.Operand;
                if (!BindsToTarget(op)) continue;
                if (requireThisOrUnqualified && !ReceiverAllowed(op)) continue;
                result.Add(new AssignmentInfo
                {
                    Node = sf,
                    WriteKind = AssignmentInfo.Kind.Other,
                    Right = null
                });
            }

            // ref / out arguments and deconstruction targets such as `(_foo, y) = (1, 2)` write the
            // member. An `in` argument needs a variable as well, so it too keeps the member.
            foreach (var arg in decl.DescendantNodes().OfType<ArgumentSyntax>())
            {
                if (!IsInThisDecl(arg)) continue;
                var outer = arg.Ancestors().FirstOrDefault(n => !(n is TupleExpressionSyntax || n is ArgumentSyntax));
                if (arg.RefKindKeyword.IsKind(SyntaxKind.None)
                    && !(arg.Parent is TupleExpressionSyntax && outer is AssignmentExpressionSyntax da && da.Left.Span.Contains(arg.Span)))
                    continue;
                var op = arg.Expression;
                if (!BindsToTarget(op)) continue;
                if (requireThisOrUnqualified && !ReceiverAllowed(op)) continue;
                result.Add(new AssignmentInfo
                {
                    Node = arg,
                    WriteKind = AssignmentInfo.Kind.Other,
                    Right = null
                });
            }

            return result;
        }

        // A conservative "is this expression a constant or definitely-simple one?"
        // Accepts:
        //   - literal
        //   - identifier
        //   - this
        //   - default(T)
        //   - Qualified names: A.B
        //   - Member access:   A.B
        private static bool IsSimpleExpression(ExpressionSyntax rhs)
        {
            // Parentheses are unwrapped before classifying.
            while (rhs is ParenthesizedExpressionSyntax p) rhs = p.Expression;

            if (rhs is LiteralExpressionSyntax) return true;
            if (rhs is IdentifierNameSyntax) return true;
            if (rhs is ThisExpressionSyntax) return true;
            if (rhs is DefaultExpressionSyntax) return true;

            // QualifiedNameSyntax is a NameSyntax and not an ExpressionSyntax in every position.
            // It is accepted here when the left part is itself simple.
            if (rhs is QualifiedNameSyntax q)
                return IsSimpleExpression(q.Left);

            if (rhs is MemberAccessExpressionSyntax ma)
                return IsSimpleExpression(ma.Expression) && ma.Name is IdentifierNameSyntax;

            return false;
        }
    }
}
