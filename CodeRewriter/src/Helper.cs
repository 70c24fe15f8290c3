/*
 * Static helpers for a Roslyn rewriter that moves Unity scripts to and from a multithreaded base
 * class. The syntax edits swap the base type, add or remove the ThreadHarmonizerEngine using, drop
 * empty methods and build private fields. Roslyn trees are immutable, so each edit returns a new
 * node or writes one back through ref, and callers must keep root and class in step. The symbol
 * predicates decide whether a call, creation or member reference hits a configured Unity API. They
 * walk base-type chains against DataIO._functionMap and match assembly names against
 * unityAssemblyNamePrefixes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using ThreadHarmonizerEditor;
namespace CodeRewriter
{
    internal static class Helper
    {
        /// <summary>
        /// Index order is relied on: ChangeInheritance treats 0 as the plain base, 1 as the short
        /// multithreaded name it writes, and 2 as the qualified multithreaded name it also
        /// recognises.
        /// </summary>
        internal static string[] baseClassesToCheck = ["MonoBehaviour", "MonoBehaviourMultithreaded", "ThreadHarmonizerEngine.MonoBehaviourMultithreaded"];
        /// <summary>
        /// Each key also appears as one of the single-name string fields below.
        /// </summary>
        internal static Dictionary<string, int> AllHarmonizerFunctions = new() {
        { "EnableMultithreading", 0 },
        { "DisableMultithreading", 0 },
        { "AddFunction", 1 },
        { "EnqueueOnWorker", 1 },
        { "ExecuteFunctionOnce", 1 },
        { "EnqueueOnMainThread", 1 },
        { "GetFromMainThread", 1 },
        { "ResetMultithreading", 0 },
        { "RemoveFunction", 1 }
    };
        /// <summary>
        /// Compared by ordinal StartsWith with each type's containing assembly name, so
        /// "UnityEngine" also covers assemblies such as UnityEngine.CoreModule.
        /// </summary>
        public static HashSet<string> unityAssemblyNamePrefixes = new HashSet<string>
{
    "UnityEngine", // Most common
    "Unity.",      // Catches all Unity packages (Unity.Mathematics, Unity.Burst, etc.)
    "TMPro",       // TextMeshPro often has a separate assembly name
	"UnityEditor"
};

        internal static string namePrefix = "th_";
        internal static string addFunc = "AddFunction";
        internal static string executeFunc = "EnqueueOnWorker";
        internal static string legacyExecuteFunc = "ExecuteFunctionOnce";
        internal static string disableMult = "DisableMultithreading";
        internal static string enableMult = "EnableMultithreading";
        internal static string enqueue = "EnqueueOnMainThread";
        internal static string getFromMain = "GetFromMainThread";
        internal static string reset = "ResetMultithreading";
        internal static string remove = "RemoveFunction";

        internal static string update = "Update";
        internal static string parUpdate = "ParallelUpdate";
        internal static string usingHarmonizer = "ThreadHarmonizerEngine";
        internal static string classDeclKey = "currentClassKey";
        #region UTILS
        /// <summary>
        /// Swaps the first base-list entry whose source text matches a name to replace, writing the
        /// new class and new root back through ref. Example: turning on ": MonoBehaviour, IFoo"
        /// gives ": MonoBehaviourMultithreaded, IFoo", while a class already written with the short
        /// multithreaded name matches nothing and is left as is. classDeclaration must be a node of
        /// root on entry.
        /// </summary>
        internal static void ChangeInheritance(ref CompilationUnitSyntax root, ref ClassDeclarationSyntax classDeclaration, bool turnMultithreaded)
        {
            var oldClassDeclaration = classDeclaration;
            BaseTypeSyntax baseTypeToChange;
            string inheritanceName = "";
            if (turnMultithreaded)
            {
                // Matching compares source text, so a written "UnityEngine.MonoBehaviour" is not
                // found; with no base list the ?. yields null and the method returns early.
                baseTypeToChange = classDeclaration.BaseList?.Types.FirstOrDefault(baseType =>
                    baseType.Type.ToString() == baseClassesToCheck[0] ||
                    baseType.Type.ToString() == baseClassesToCheck[2]);
                inheritanceName = baseClassesToCheck[1];
            }
            else
            {
                baseTypeToChange = classDeclaration.BaseList?.Types.FirstOrDefault(baseType =>
                    baseType.Type.ToString() == baseClassesToCheck[2] ||
                    baseType.Type.ToString() == baseClassesToCheck[1]);
                inheritanceName = baseClassesToCheck[0];
            }

            if (baseTypeToChange == null)
                return;

            var newBaseType = SyntaxFactory.SimpleBaseType(
                SyntaxFactory.ParseTypeName(inheritanceName)
            );

            // Replace the base type
            var updatedBaseTypes = classDeclaration.BaseList.Types.Replace(baseTypeToChange, newBaseType);
            var updatedBaseList = classDeclaration.BaseList.WithTypes(updatedBaseTypes);

            // Afterwards classDeclaration is the detached rebuilt node, and the copy placed in the
            // new root is a different instance, so later edits against root must find the class
            // there again.
            classDeclaration = classDeclaration.WithBaseList(updatedBaseList);

            root = root.ReplaceNode(oldClassDeclaration, classDeclaration);
        }
        // Check if we should change the using (if necessary)
        internal static CompilationUnitSyntax ModifyUsingDirective(
            CompilationUnitSyntax root,
            bool turnMultithreaded
        )
        {
            // Compared by name text, so only a directive written exactly as ThreadHarmonizerEngine
            // is found; it is added only when absent and removed only when present.
            UsingDirectiveSyntax existingUsing = root.Usings.
                FirstOrDefault(u => u.Name.ToString() == usingHarmonizer);

            if (!turnMultithreaded)
            {
                if (existingUsing != null)
                    root = root.RemoveNode(existingUsing, SyntaxRemoveOptions.KeepNoTrivia);
            }
            else
            {
                if (existingUsing == null)
                {
                    // The new directive is normalized on its own to four-space indent and CRLF,
                    // matching what the rest of the rewriter emits, and ends its own line, so a
                    // blank line between the usings and the code is kept.
                    var usingToAdd = SyntaxFactory.UsingDirective(SyntaxFactory.ParseName(usingHarmonizer))
                    .NormalizeWhitespace(indentation: "    ", eol: "\r\n").WithTrailingTrivia(SyntaxFactory.ElasticCarriageReturnLineFeed);
                    // AddUsings appends after any existing usings and returns a new root that the
                    // caller must keep.
                    root = root.AddUsings(usingToAdd);
                }
            }

            return root;
        }
        /// <summary>
        /// Removes methods whose block body has no statements or whose expression body is the
        /// literal null; bodiless declarations such as abstract ones match neither test. Only the
        /// class written back through ref changes, not any root.
        /// </summary>
        internal static void RemoveEmptyMethods(ref ClassDeclarationSyntax classDeclaration)
        {
            var emptyMethods = classDeclaration.Members
                .OfType<MethodDeclarationSyntax>()
                .Where(method =>
                (method.Body != null && !method.Body.Statements.Any()) || (method.ExpressionBody != null && method.ExpressionBody.Expression.IsKind(SyntaxKind.NullLiteralExpression)))
                .ToList();

            // Every RemoveNode builds a new tree, so after the first removal the collected nodes
            // are no longer in classDeclaration; tracking lets GetCurrentNode map each one to its
            // counterpart in the latest tree.
            classDeclaration = classDeclaration.TrackNodes(emptyMethods);

            foreach (var emptyMethod in emptyMethods)
            {
                var currentMethod = classDeclaration.GetCurrentNode(emptyMethod);
                if (currentMethod != null)
                {
                    classDeclaration = classDeclaration.RemoveNode(currentMethod, SyntaxRemoveOptions.KeepNoTrivia);
                }
            }
        }
        // Returns the expression text without a leading "gameObject." or "this." prefix, or the identifier name
        internal static string GetNormalizedName(ExpressionSyntax expr)
        {
            // Stripping works on text: "this.transform.position" becomes "transform.position" and
            // "gameObject.name" becomes "name".
            if (expr is MemberAccessExpressionSyntax memberAccess)
            {
                string fullExpressionText = memberAccess.ToString();

                string[] prefixesToRemove = { "gameObject.", "this." };

                foreach (var prefix in prefixesToRemove)
                {
                    if (fullExpressionText.StartsWith(prefix))
                    {
                        fullExpressionText = fullExpressionText.Substring(prefix.Length);
                    }
                }

                return fullExpressionText;
            }
            if (expr is IdentifierNameSyntax id)
            {
                return id.Identifier.ValueText;
            }
            // Any other expression kind, such as an invocation or element access, gives null.
            return null;
        }

        /// <summary>
        /// Each character other than a letter, digit or underscore becomes an underscore, runs of
        /// underscores collapse to one, and outer underscores are trimmed. Example:
        /// "enemy.health[0]" gives "enemy_health_0"; "--" trims to empty and so gives "value", as
        /// does null or empty input. A leading digit is kept.
        /// </summary>
        internal static string MakeSafeIdentifier(string raw)
        {
            if (string.IsNullOrEmpty(raw))
            {
                return "value";
            }

            var safe = new StringBuilder(raw.Length);
            bool lastWasUnderscore = false;

            foreach (char ch in raw)
            {
                char normalized = char.IsLetterOrDigit(ch) || ch == '_' ? ch : '_';
                if (normalized == '_')
                {
                    if (lastWasUnderscore)
                    {
                        continue;
                    }

                    lastWasUnderscore = true;
                }
                else
                {
                    lastWasUnderscore = false;
                }

                safe.Append(normalized);
            }

            string normalizedName = safe.ToString().Trim('_');
            return string.IsNullOrEmpty(normalizedName) ? "value" : normalizedName;
        }

        /// <summary>
        /// Builds text ParseTypeName can read back. Special types become C# keywords, arrays,
        /// pointers and Nullable&lt;T&gt; are rebuilt around their recursively named element, and
        /// type parameters use their bare name. Other named types go through BuildNamedTypeName,
        /// and any other kind falls back to the minimally qualified display string.
        /// </summary>
        internal static string GetParsableTypeName(ITypeSymbol typeSymbol)
        {
            if (typeSymbol == null)
            {
                return null;
            }

            if (typeSymbol is IArrayTypeSymbol arraySymbol)
            {
                // Rank 1 gives no commas and rank 2 one, so int[,] comes back as "int[,]"; a
                // jagged int[][] recurses on its int[] element and also yields "int[][]".
                string rankPart = new string(',', Math.Max(0, arraySymbol.Rank - 1));
                return GetParsableTypeName(arraySymbol.ElementType) + "[" + rankPart + "]";
            }

            if (typeSymbol is IPointerTypeSymbol pointerSymbol)
            {
                return GetParsableTypeName(pointerSymbol.PointedAtType) + "*";
            }

            if (typeSymbol is ITypeParameterSymbol typeParameterSymbol)
            {
                return typeParameterSymbol.Name;
            }

            if (typeSymbol.SpecialType == SpecialType.System_Void)
            {
                return "void";
            }

            if (typeSymbol.SpecialType == SpecialType.System_Object)
            {
                return "object";
            }

            if (typeSymbol.SpecialType == SpecialType.System_String)
            {
                return "string";
            }

            if (typeSymbol.SpecialType == SpecialType.System_Boolean)
            {
                return "bool";
            }

            if (typeSymbol.SpecialType == SpecialType.System_Char)
            {
                return "char";
            }

            if (typeSymbol.SpecialType == SpecialType.System_Single)
            {
                return "float";
            }

            if (typeSymbol.SpecialType == SpecialType.System_Double)
            {
                return "double";
            }

            if (typeSymbol.SpecialType == SpecialType.System_Decimal)
            {
                return "decimal";
            }

            if (typeSymbol.SpecialType == SpecialType.System_Byte)
            {
                return "byte";
            }

            if (typeSymbol.SpecialType == SpecialType.System_SByte)
            {
                return "sbyte";
            }

            if (typeSymbol.SpecialType == SpecialType.System_Int16)
            {
                return "short";
            }

            if (typeSymbol.SpecialType == SpecialType.System_UInt16)
            {
                return "ushort";
            }

            if (typeSymbol.SpecialType == SpecialType.System_Int32)
            {
                return "int";
            }

            if (typeSymbol.SpecialType == SpecialType.System_UInt32)
            {
                return "uint";
            }

            if (typeSymbol.SpecialType == SpecialType.System_Int64)
            {
                return "long";
            }

            if (typeSymbol.SpecialType == SpecialType.System_UInt64)
            {
                return "ulong";
            }

            if (typeSymbol is INamedTypeSymbol namedType)
            {
                // int? is Nullable<int>, whose original definition is Nullable<T>, so it prints as
                // "int?" instead of a qualified System.Nullable<int>.
                if (namedType.OriginalDefinition.SpecialType == SpecialType.System_Nullable_T &&
                    namedType.TypeArguments.Length == 1)
                {
                    return GetParsableTypeName(namedType.TypeArguments[0]) + "?";
                }

                return BuildNamedTypeName(namedType);
            }

            return typeSymbol.ToDisplayString(SymbolDisplayFormat.MinimallyQualifiedFormat);
        }

        /// <summary>
        /// Example: List&lt;Vector3&gt; gives "System.Collections.Generic.List&lt;Vector3&gt;",
        /// since UnityEngine gets no prefix; a nested Outer.Inner in the global namespace gives
        /// "Outer.Inner". An unbound generic prints as its bare name.
        /// </summary>
        private static string BuildNamedTypeName(INamedTypeSymbol typeSymbol)
        {
            string containerPrefix = GetContainingTypeOrNamespacePrefix(typeSymbol);

            string typeName = typeSymbol.Name;
            if (!typeSymbol.IsUnboundGenericType && typeSymbol.TypeArguments.Length > 0)
            {
                typeName += "<" + string.Join(", ", typeSymbol.TypeArguments.Select(GetParsableTypeName)) + ">";
            }

            return string.IsNullOrEmpty(containerPrefix)
                ? typeName
                : containerPrefix + "." + typeName;
        }

        /// <summary>
        /// A nested type takes the full name of its container, which recurses outward; otherwise
        /// the namespace is used, except the global namespace and UnityEngine, which give null so
        /// no prefix is written.
        /// </summary>
        private static string GetContainingTypeOrNamespacePrefix(INamedTypeSymbol typeSymbol)
        {
            if (typeSymbol.ContainingType != null)
            {
                return BuildNamedTypeName(typeSymbol.ContainingType);
            }

            string namespaceName = typeSymbol.ContainingNamespace?.ToDisplayString();
            if (string.IsNullOrWhiteSpace(namespaceName) || namespaceName == "<global namespace>")
            {
                return null;
            }

            // Keep references minimal for UnityEngine types.
            if (string.Equals(namespaceName, "UnityEngine", StringComparison.Ordinal))
            {
                return null;
            }

            return namespaceName;
        }


        /// <summary>
        /// Returns a standalone "private &lt;type&gt; &lt;name&gt;;" normalized to four-space
        /// indent and CRLF and ending its own line; the type is parsed as written, so it should be
        /// text such as GetParsableTypeName produces.
        /// </summary>
        internal static FieldDeclarationSyntax CreateFieldDeclaration(string name, string type)
        {
            // Build: private List<Vector3> stored_vertices;
            var field = SyntaxFactory.FieldDeclaration(
                 SyntaxFactory.VariableDeclaration(
                SyntaxFactory.ParseTypeName(type))
                .AddVariables(SyntaxFactory.VariableDeclarator(SyntaxFactory.Identifier(name)))
)
            .AddModifiers(SyntaxFactory.Token(SyntaxKind.PrivateKeyword));

            return field.NormalizeWhitespace(indentation: "    ", eol: "\r\n").WithTrailingTrivia(SyntaxFactory.ElasticCarriageReturnLineFeed);
        }
        /// <summary>
        /// Foo() and a.b.Foo() give "Foo", as does a.Foo&lt;int&gt;() through the member's Name; a
        /// bare Foo&lt;int&gt;() or a conditional a?.Foo() has neither shape and gives the empty
        /// string.
        /// </summary>
        internal static string GetMethodName(InvocationExpressionSyntax invocation)
        {
            if (invocation.Expression is IdentifierNameSyntax identifier)
                return identifier.Identifier.Text;
            if (invocation.Expression is MemberAccessExpressionSyntax member)
                return member.Name.Identifier.Text;
            return string.Empty;
        }

        /// <summary>
        /// Walks from typeSymbol up its BaseType chain and stops at the first type whose simple
        /// Name maps to a set holding memberName; namespaces and generic arguments are ignored and
        /// interfaces are not visited. Example: with an entry Component → {GetComponent}, a class
        /// Player deriving from Component matches GetComponent. A type parameter has only itself
        /// checked.
        /// </summary>
        internal static bool TypeHierarchyContainsConfiguredMember(
            ITypeSymbol typeSymbol,
            string memberName,
            Dictionary<string, HashSet<string>> configuredMembers
        )
        {
            if (typeSymbol == null || string.IsNullOrWhiteSpace(memberName) || configuredMembers == null)
            {
                return false;
            }

            ITypeSymbol currentType = typeSymbol;
            while (currentType != null)
            {
                if (configuredMembers.TryGetValue(currentType.Name, out HashSet<string> members) &&
                    members.Contains(memberName))
                {
                    return true;
                }

                currentType = (currentType as INamedTypeSymbol)?.BaseType;
            }

            return false;
        }

        /// <summary>
        /// True if the type or any base type lives in an assembly named with a listed prefix, so a
        /// user script deriving from a Unity class counts too; null gives false.
        /// </summary>
        internal static bool IsUnityAssemblyType(ITypeSymbol typeSymbol)
        {
            if (typeSymbol == null)
            {
                return false;
            }

            ITypeSymbol currentType = typeSymbol;
            while (currentType != null)
            {
                string assemblyName = currentType.ContainingAssembly?.Name;
                if (!string.IsNullOrEmpty(assemblyName) &&
                    unityAssemblyNamePrefixes.Any(prefix => assemblyName.StartsWith(prefix, StringComparison.Ordinal)))
                {
                    return true;
                }

                currentType = (currentType as INamedTypeSymbol)?.BaseType;
            }

            return false;
        }

        /// <summary>
        /// A creation qualifies only for a reference type that passes IsUnityAssemblyType and whose
        /// own namespace does not start with System, so value types are always left alone.
        /// </summary>
        internal static bool ShouldReplaceObjectCreation(
                    ITypeSymbol createdType
        )
        {
            if (createdType == null)
            {
                return false;
            }

            if (!createdType.IsReferenceType)
            {
                return false;
            }

            // Only target types from known Unity/TextMeshPro assemblies.
            if (!IsUnityAssemblyType(createdType))
            {
                return false;
            }

            string typeNamespace = createdType.ContainingNamespace?.ToDisplayString() ?? string.Empty;
            if (typeNamespace.StartsWith("System", StringComparison.Ordinal))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Tries four paths in order against DataIO._functionMap: ToString alone, then the
        /// receiver's chain, then the declaring type's chain, then the original definition's
        /// declaring type. Each needs its type to pass IsUnityAssemblyType, so with no receiverType
        /// the ToString and receiver paths fail.
        /// </summary>
        internal static bool ShouldReplaceMethod(
                    IMethodSymbol methodSymbol,
                    ITypeSymbol receiverType = null
        )
        {
            if (methodSymbol == null)
            {
                return false;
            }

            INamedTypeSymbol methodType = methodSymbol.ContainingType;
            IMethodSymbol original = methodSymbol.OriginalDefinition;
            INamedTypeSymbol originalMethodType = original?.ContainingType;
            bool receiverIsUnity = IsUnityAssemblyType(receiverType);
            bool methodTypeIsUnity = IsUnityAssemblyType(methodType);
            bool originalTypeIsUnity = IsUnityAssemblyType(originalMethodType);

            // ToString() is intentionally broad and should only be treated as Unity API
            // when the receiver type comes from a Unity assembly.
            if (string.Equals(methodSymbol.Name, "ToString", StringComparison.Ordinal))
            {
                if (!receiverIsUnity)
                {
                    return false;
                }

                return TypeHierarchyContainsConfiguredMember(
                    receiverType,
                    methodSymbol.Name,
                    DataIO._functionMap
                );
            }

            // Receiver path. Require the receiver to come from a Unity assembly
            // to avoid matching user-defined helpers that happen to share the same method name.
            if (receiverIsUnity &&
                TypeHierarchyContainsConfiguredMember(
                    receiverType,
                    methodSymbol.Name,
                    DataIO._functionMap
                ))
            {
                return true;
            }

            // Fallback when Roslyn can resolve the concrete member but Unity is the declaring type.
            if (methodTypeIsUnity &&
                TypeHierarchyContainsConfiguredMember(methodType, methodSymbol.Name, DataIO._functionMap))
            {
                return true;
            }

            // For generic methods, resolve through definition and inspect its declaring type.
            if (original != null && !SymbolEqualityComparer.Default.Equals(original, methodSymbol))
            {
                if (originalTypeIsUnity &&
                    TypeHierarchyContainsConfiguredMember(
                        originalMethodType,
                        original.Name,
                        DataIO._functionMap
                    ))
                {
                    return true;
                }
            }

            return false;
        }
        private static bool IsUnityEditorAssemblyType(ITypeSymbol type)
        {
            if (type == null) return false;

            string assemblyName = type.ContainingAssembly?.Name;
            if (string.IsNullOrEmpty(assemblyName)) return false;

            return assemblyName.StartsWith("UnityEditor", StringComparison.Ordinal);
        }

        /// <summary>
        /// Matches by name along the containing type's chain without the Unity assembly check the
        /// other predicates use; a symbol with no containing type gives false.
        /// </summary>
        internal static bool ShouldReplaceSymbol(
                    ISymbol symbol
        )
        {
            if (symbol == null)
            {
                return false;
            }

            return TypeHierarchyContainsConfiguredMember(symbol.ContainingType, symbol.Name, DataIO._functionMap);
        }

        #endregion
    }
}
