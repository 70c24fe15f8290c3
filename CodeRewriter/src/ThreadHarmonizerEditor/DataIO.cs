/*
 * Finds, stores and reloads two JSON lists for the editor tooling: Unity API classes with
 * per-member enabled flags, and project MonoBehaviour scripts with enabled flags. After an editor
 * load, startup waits until compiling and asset updating have stopped. It then runs once through a
 * shared task that finds the data folder from the template asset, loads project data, and then
 * loads Unity data. Unity data is read from file and merged with members found by reflection; if
 * the file can't be read, the data is rebuilt from reflection and written. The project list is
 * always rebuilt from an AssetDatabase scan that keeps saved flags by name, and it is written only
 * by SaveProjectFile or DisableProjectScriptsByPaths.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using UnityEditor;
using UnityEngine;
using CodeRewriter;


namespace ThreadHarmonizerEditor
{

    /// <summary>
    /// Manages persistence (loading and saving) of API and project data to/from JSON.
    /// </summary>
    public static class DataIO
    {
        /// <summary>
        /// Every project script found by the last scan, with its enabled flag. The whole list is
        /// replaced on load and is what SaveProjectFile writes.
        /// </summary>
        public static List<ProjectScriptItem> plainProjectData = new List<ProjectScriptItem>();
        /// <summary>
        /// The entries of plainProjectData whose flag is set. It is recomputed only on load and in
        /// SaveProjectFile, so flag edits made elsewhere show up here only after a save.
        /// </summary>
        public static List<ProjectScriptItem> enabledScripts = new List<ProjectScriptItem>();

        /// <summary>
        /// Per-class Unity API entries. They are replaced on load and on rebuild, and _propertyMap
        /// and _functionMap are built from them.
        /// </summary>
        public static List<UnityClassData> unityData = new List<UnityClassData>();

        /// <summary>
        /// Both file names are combined with folderPath for reading and for writing.
        /// </summary>
        public const string projectFileName = "ProjectRefiner.json";
        public const string unityFileName = "MainThreadAPIs.json";

        /// <summary>
        /// The folder holding this template asset decides where both JSON files live. The search
        /// uses the name without its .cs extension.
        /// </summary>
        private const string TemplateFileName = "01-C# Script (Multithreaded)-NewClass.cs";
        /// <summary>
        /// Set by ResolveFolderPathFromTemplate. While it is empty, both reads return false and
        /// SaveFile logs an error instead of writing.
        /// </summary>
        private static string folderPath;

        /// <summary>
        /// Tested with ordinal, case-sensitive StartsWith in IsUnityRuntimeNamespace. For example,
        /// a type in namespace "TMPro" passes through the second entry, while "tmpro" would not.
        /// </summary>
        private static readonly string[] RuntimeNamespacePrefixes = new string[]
        {
            "UnityEngine",
            "TMPro",
            "Unity.Cinemachine",
            "UnityEngine.Localization",
            "UnityEngine.InputSystem",
            "UnityEngine.UIElements",
            "UnityEngine.VFX",
            "UnityEngine.Splines"
        };

        /// <summary>
        /// Tested the same way by IsUnityEditorNamespace, so any namespace beginning with
        /// UnityEditor counts.
        /// </summary>
        private static readonly string[] EditorNamespacePrefixes = new string[] { "UnityEditor" };

        /// <summary>
        /// Runs after each domain reload, but only queues DelayedInitialize for the editor's next
        /// delayCall instead of doing the work during load.
        /// </summary>
        [UnityEditor.InitializeOnLoadMethod]
        private static void OnEditorLoad()
        {
            EditorApplication.delayCall += DelayedInitialize;
        }

        private static async void DelayedInitialize()
        {
            // While scripts compile or assets update, the method queues itself again and returns,
            // so initialization starts only once both flags are clear.
            if (EditorApplication.isCompiling || EditorApplication.isUpdating)
            {
                EditorApplication.delayCall += DelayedInitialize;
                return;
            }

            // Awaited so that a failed start is logged, as Unity logs what an async void method throws.
            await EnsureInitializedAsync();
        }

        /// <summary>
        /// Guards _initTask so that callers racing on the first call all get the same task.
        /// </summary>
        private static readonly object _initLock = new object();
        /// <summary>
        /// Set once and never cleared, so every later caller receives the same task, completed or
        /// faulted.
        /// </summary>
        private static Task _initTask;

        /// <summary>
        /// Callers can await this before reading the data lists. The first call starts
        /// InitializeAsync, and every later call returns that same task.
        /// </summary>
        public static Task EnsureInitializedAsync()
        {
            lock (_initLock)
            {
                return _initTask ?? (_initTask = InitializeAsync());
            }
        }

        private static async Task InitializeAsync()
        {
            await EditorMainThread.SwitchToMainThread();

            // Must come first, because both loaders read from folderPath. Project data then loads
            // before Unity data.
            ResolveFolderPathFromTemplate();

            LoadProjectAPIsFromJson();
            LoadUnityAPIsFromJSON();
        }

        private static void ResolveFolderPathFromTemplate()
        {
            // Once a folder is known, the lookup is skipped, so the first value set decides the
            // folder.
            if (!string.IsNullOrEmpty(folderPath)) return;

            // Searches by the template's name plus a TextAsset type filter. If several assets
            // match, the first GUID returned is used.
            string[] guids = AssetDatabase.FindAssets(Path.GetFileNameWithoutExtension(TemplateFileName) + " t:TextAsset");
            if (guids.Length == 0)
            {
                Debug.LogWarning($"[DataIO] Could not find template '{TemplateFileName}'.");
                // This fallback is the package's own folder, relative to the working directory,
                // which is the project root.
                folderPath = "Assets/ThreadHarmonizer/Resources";
                return;
            }

            string foundPath = AssetDatabase.GUIDToAssetPath(guids[0]);
            // For example, a template at Assets/Tools/Templates/<template>.cs gives folderPath
            // "Assets/Tools/Templates", a project-relative asset path.
            folderPath = Path.GetDirectoryName(foundPath);
        }

        /// <summary>
        /// Builds two maps keyed by class name, each holding the set of enabled member names.
        /// Disabled classes are left out entirely, and disabled members are left out of their
        /// class's set. Both maps use ordinal comparison, so "Transform" and "transform" are
        /// different keys. ToDictionary throws if two enabled entries share a class name.
        /// </summary>
        public static void AnalyzeUnityData()
        {
            // A deferred query, so it is enumerated again by each ToDictionary call below.
            var enabledClasses = unityData.Where(cd => cd.ClassInfo.enabled);

            _propertyMap = enabledClasses.ToDictionary(
                cd => cd.ClassInfo.name,
                cd => new HashSet<string>(cd.Properties.Where(p => p.enabled).Select(p => p.name), StringComparer.Ordinal),
                StringComparer.Ordinal
            );

            _functionMap = enabledClasses.ToDictionary(
                cd => cd.ClassInfo.name,
                cd => new HashSet<string>(cd.Functions.Where(f => f.enabled).Select(f => f.name), StringComparer.Ordinal),
                StringComparer.Ordinal
            );
        }

        /// <summary>
        /// Assigned only by AnalyzeUnityData, so it is null until that first runs.
        /// </summary>
        internal static Dictionary<string, HashSet<string>> _propertyMap;
        internal static Dictionary<string, HashSet<string>> _functionMap;


        private static void LoadUnityAPIsFromJSON()
        {
            // Starting from an empty list means that after a failed read, RebuildUnityJSON has no
            // earlier flags to carry over, and every class and member comes back enabled.
            unityData = new List<UnityClassData>();

            bool readSuccessful = ReadUnityJson();

            // After a successful read the file isn't rewritten here. Newly reflected members are
            // added in memory only, until SaveUnityFile or a rebuild writes them.
            if (!readSuccessful) { RebuildUnityJSON(); return; }
            AugmentUnityDataWithSupportedTypes();
            // The sort here ignores case, unlike the ordinal sort at the end of RebuildUnityJSON.
            // AnalyzeUnityData must run after any change to unityData so the maps match it.
            SortUnityData(); AnalyzeUnityData();
        }

        private static void SortUnityData()
        {
            // Ignoring case, "audio" sorts before "Bounds", whereas plain ordinal order puts every
            // uppercase letter before any lowercase one.
            unityData = unityData.OrderBy(x => x.ClassInfo.name, StringComparer.OrdinalIgnoreCase).ToList();

            foreach (var data in unityData)
            {
                data.Functions = data.Functions.OrderBy(x => x.name, StringComparer.OrdinalIgnoreCase).ToList();
                data.Properties = data.Properties.OrderBy(x => x.name, StringComparer.OrdinalIgnoreCase).ToList();
            }
        }

        private static void LoadProjectAPIsFromJson()
        {
            plainProjectData = new List<ProjectScriptItem>();

            // Whether or not the file loads, the list is rebuilt from a scan. Loaded entries only
            // supply enabled flags.
            ReadProjectJson();
            // The scan replaces plainProjectData: scripts no longer in the project drop out, and
            // new ones come in enabled. Nothing is saved here.
            RebuildProjectJSON();

            enabledScripts = plainProjectData.Where(cd => cd.enabled).ToList();
        }

        /// <summary>
        /// Reads API data from a Unity-formatted JSON file into unityData.
        /// </summary>
        /// <returns>True if API data was successfully read; otherwise, false.</returns>
        private static bool ReadUnityJson()
        {
            // With no folder there is nothing to read. Returning false makes LoadUnityAPIsFromJSON
            // rebuild instead.
            if (string.IsNullOrEmpty(folderPath)) return false;

            string fullPath = Path.Combine(folderPath, unityFileName);
            string jsonString;
            UnityAPIData data;

            // A missing file, an IO error, a parse exception and blank content are all treated
            // alike as an unreadable file.
            try
            {
                jsonString = File.ReadAllText(fullPath);
                if (string.IsNullOrWhiteSpace(jsonString)) return false;
                data = JsonUtility.FromJson<UnityAPIData>(jsonString);
            }
            catch { return false; }

            unityData = data.Classes;
            return true;
        }

        /// <summary>
        /// Same read pattern as ReadUnityJson. On success it fills plainProjectData with the saved
        /// script entries, which only serve as the source of flags for the rebuild.
        /// </summary>
        private static bool ReadProjectJson()
        {
            if (string.IsNullOrEmpty(folderPath)) return false;

            string fullPath = Path.Combine(folderPath, projectFileName);
            string jsonString;
            ProjectAPIData data;

            try
            {
                jsonString = File.ReadAllText(fullPath);
                if (string.IsNullOrWhiteSpace(jsonString)) return false;
                data = JsonUtility.FromJson<ProjectAPIData>(jsonString);
            }
            catch { return false; }

            plainProjectData = data.Scripts;
            return true;
        }

        /// <summary>
        /// Rebuilds the whole Unity API list from reflection. It keeps the enabled flags of classes
        /// and members already in unityData, matched by exact name, then writes the file, sorts and
        /// refreshes the maps. Classes and members that reflection no longer finds are dropped.
        /// </summary>
        public static void RebuildUnityJSON()  
        {
            var allData = new UnityAPIData { Classes = new List<UnityClassData>() };

            // Indexes the earlier entries by class name, skipping null or unnamed ones.
            // ToDictionary throws if two earlier entries share a name.
            var existingByName = (unityData ?? new List<UnityClassData>())
                .Where(c => c != null && c.ClassInfo != null && !string.IsNullOrEmpty(c.ClassInfo.name))
                .ToDictionary(c => c.ClassInfo.name, c => c, StringComparer.Ordinal);

            // Keyed by simple Name, so types with the same name from different namespaces share
            // one entry and their members are merged into it.
            var unityClasses = new Dictionary<string, UnityClassData>(StringComparer.Ordinal);

            foreach (var type in GetSupportedUnityApiTypes())
            {
                string typeName = type.Name;

                // The first time a name is seen, a new class entry is created. Its flag comes from
                // the earlier entry of that name, or is true if there is none.
                if (!unityClasses.TryGetValue(typeName, out UnityClassData classData))
                {
                    existingByName.TryGetValue(typeName, out var existingClass);

                    classData = new UnityClassData
                    {
                        ClassInfo = new ProjectScriptItem
                        {
                            name = typeName,
                            enabled = existingClass?.ClassInfo?.enabled ?? true
                        }
                    };
                    allData.Classes.Add(classData);
                    unityClasses[typeName] = classData;
                }

                // Looked up again for every type, including a second type with an already-seen
                // name, so each merge starts from the earlier member flags.
                existingByName.TryGetValue(typeName, out var existingClassData);
                var existingFunctions = existingClassData?.Functions;
                var existingProperties = existingClassData?.Properties;

                // GetMethods also returns public property accessors such as get_name, so those
                // appear among the functions. FlattenHierarchy adds inherited public static
                // methods.
                AddMembers(type.GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static | BindingFlags.FlattenHierarchy), classData.Functions, existingFunctions);

                // Without FlattenHierarchy, inherited static properties are left out, while
                // inherited public instance properties are still returned.
                AddMembers(type.GetProperties(BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static), classData.Properties, existingProperties);
            }
            // Written before sorting, so the file keeps discovery order while memory gets ordinal
            // name order.
            SaveFile(JsonUtility.ToJson(allData), unityFileName);
            unityData = allData.Classes.OrderBy(g => g.ClassInfo.name, StringComparer.Ordinal).ToList();
            AnalyzeUnityData();
        }

        /// <summary>
        /// Adds each non-obsolete member name at most once, so overloads of a method collapse into
        /// one entry. A new entry copies the flag of the first same-named item in existingList, or
        /// defaults to true. Each Any is a linear scan of targetList.
        /// </summary>
        private static void AddMembers<TMember>(IEnumerable<TMember> members, List<APIItem> targetList, IEnumerable<APIItem> existingList) where TMember : MemberInfo
        {
            foreach (var member in members)
            {
                // Obsolete members are skipped one by one. If only some overloads are obsolete,
                // the name is still added through a non-obsolete one.
                if (member.GetCustomAttribute<ObsoleteAttribute>() != null) continue;
                var name = member.Name;

                if (!targetList.Any(x => x.name == name))
                {
                    // When the caller passes the same list as target and existing, a name that
                    // reached this point is never found here, so it defaults to enabled.
                    bool defaultEnabled = existingList?.FirstOrDefault(x => x.name == name)?.enabled ?? true;
                    targetList.Add(new APIItem { name = name, enabled = defaultEnabled });
                }
            }
        }

        /// <summary>
        /// Merges reflected types into data read from file without removing anything. Missing
        /// classes and members are appended as enabled, and entries that reflection no longer finds
        /// stay in the list.
        /// </summary>
        private static void AugmentUnityDataWithSupportedTypes()
        {
            if (unityData == null)
                unityData = new List<UnityClassData>();

            // Skips null or unnamed entries. Duplicate class names in the file make ToDictionary
            // throw.
            var byName = unityData
                .Where(c => c != null && c.ClassInfo != null && !string.IsNullOrEmpty(c.ClassInfo.name))
                .ToDictionary(c => c.ClassInfo.name, c => c, StringComparer.Ordinal);

            foreach (var type in GetSupportedUnityApiTypes())
            {
                var typeName = type.Name;

                if (!byName.TryGetValue(typeName, out var classData))
                {
                    classData = new UnityClassData
                    {
                        ClassInfo = new ProjectScriptItem
                        {
                            name = typeName,
                            enabled = true
                        }
                    };

                    unityData.Add(classData);
                    byName[typeName] = classData;
                }

                // Same list as target and existing: entries already present keep their flags, and
                // only unseen names are added.
                AddMembers(type.GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static | BindingFlags.FlattenHierarchy), classData.Functions, classData.Functions);

                AddMembers(type.GetProperties(BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static), classData.Properties, classData.Properties);
            }
        }

        /// <summary>
        /// Lazily yields each supported type once, removing duplicates by FullName across all
        /// matching assemblies. Because this is an iterator, the reflection scan runs again each
        /// time the result is enumerated.
        /// </summary>
        private static IEnumerable<Type> GetSupportedUnityApiTypes()
        {
            var seen = new HashSet<string>(StringComparer.Ordinal);

            foreach (var assembly in GetUnityAssemblies())
            {
                foreach (var type in GetLoadableTypes(assembly))
                {
                    if (!IsSupportedUnityApiType(type)) continue;

                    // FullName can be null, for example for generic parameters, in which case Name
                    // serves as the key.
                    var key = type.FullName ?? type.Name;
                    if (string.IsNullOrEmpty(key)) continue;
                    if (!seen.Add(key)) continue;

                    yield return type;
                }
            }
        }

        private static IEnumerable<Assembly> GetUnityAssemblies()
        {
            // Only non-dynamic assemblies are considered, and their names must start with one of
            // Helper.unityAssemblyNamePrefixes. Dynamic assemblies throw on some reflection calls.
            return AppDomain.CurrentDomain.GetAssemblies().Where(a => a != null && !a.IsDynamic && !string.IsNullOrWhiteSpace(a.GetName().Name) && Helper.unityAssemblyNamePrefixes.Any(prefix => a.GetName().Name.StartsWith(prefix, StringComparison.Ordinal)));
        }

        /// <summary>
        /// Handles assemblies that only partly load: ReflectionTypeLoadException.Types holds null
        /// wherever a type failed. Those nulls are removed, and the rest are still returned.
        /// </summary>
        private static IEnumerable<Type> GetLoadableTypes(Assembly assembly)
        {
            if (assembly == null) yield break;

            Type[] types;
            try
            {
                types = assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException ex)
            {
                types = ex.Types.Where(t => t != null).ToArray();
            }

            foreach (var type in types)
            {
                if (type == null) continue;
                yield return type;
            }
        }

        /// <summary>
        /// Rejects any type named Debug in any namespace, obsolete types and open generic
        /// definitions. Classes go on to IsSupportedUnityApiClass. Every other kind of type, such
        /// as structs, enums or interfaces, is accepted only as a ParticleSystem module struct.
        /// </summary>
        private static bool IsSupportedUnityApiType(Type type)
        {
            if (type == null) return false;
            if (type.Name == "Debug") return false;
            if (Attribute.IsDefined(type, typeof(ObsoleteAttribute))) return false;
            if (type.IsGenericTypeDefinition) return false;

            if (type.IsClass) return IsSupportedUnityApiClass(type);

            return IsParticleSystemModuleStruct(type);
        }

        private static bool IsSupportedUnityApiClass(Type type)
        {
            if (type == null) return false;
            // Only the type's own visibility is checked, so a public type nested inside a
            // non-public type still passes.
            if (!(type.IsPublic || type.IsNestedPublic)) return false;

            // Keep this broad: capture public Unity runtime/editor API types without hardcoding a whitelist.
            if (IsUnityObjectBoundType(type)) return true;
            if (IsUnityRuntimeNamespace(type.Namespace)) return true;
            if (IsUnityEditorNamespace(type.Namespace)) return true;

            return false;
        }

        /// <summary>
        /// Any exception from the assignability check gives false instead of stopping the scan.
        /// </summary>
        private static bool IsUnityObjectBoundType(Type type)
        {
            try
            {
                return typeof(UnityEngine.Object).IsAssignableFrom(type);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Case-sensitive prefix test. For example, "UnityEngine.UI" passes through the first
        /// entry, while "Unity.Mathematics" matches none.
        /// </summary>
        private static bool IsUnityRuntimeNamespace(string ns)
        {
            if (string.IsNullOrWhiteSpace(ns)) return false;

            for (int i = 0; i < RuntimeNamespacePrefixes.Length; i++)
                if (ns.StartsWith(RuntimeNamespacePrefixes[i], StringComparison.Ordinal)) return true;

            return false;
        }

        private static bool IsUnityEditorNamespace(string ns)
        {
            if (string.IsNullOrWhiteSpace(ns)) return false;

            for (int i = 0; i < EditorNamespacePrefixes.Length; i++)
                if (ns.StartsWith(EditorNamespacePrefixes[i], StringComparison.Ordinal)) return true;

            return false;
        }

        private static bool IsEditorOnlyType(Type type)
        {
            if (type == null) return false;

            // Classify by namespace first.
            string ns = type.Namespace;
            if (!string.IsNullOrWhiteSpace(ns) && ns.StartsWith("UnityEditor", StringComparison.Ordinal)) return true;

            // Fall back to the assembly name for editor assemblies that don't follow the namespace convention.
            var asm = type.Assembly?.GetName().Name;
            if (string.IsNullOrWhiteSpace(asm)) return false;
            return asm.StartsWith("UnityEditor", StringComparison.Ordinal)
                   || asm.EndsWith(".Editor", StringComparison.Ordinal)
                   || asm.EndsWith("Editor", StringComparison.Ordinal);
        }


        /// <summary>
        /// Accepts only public, non-primitive, non-enum value types declared directly inside
        /// UnityEngine.ParticleSystem whose name ends in "Module", such as
        /// ParticleSystem.MainModule. No other struct passes IsSupportedUnityApiType.
        /// </summary>
        private static bool IsParticleSystemModuleStruct(Type type)
        {
            if (type == null) return false;
            if (!type.IsValueType || type.IsPrimitive || type.IsEnum) return false;
            if (!type.IsNestedPublic) return false;
            if (!type.Name.EndsWith("Module", StringComparison.Ordinal)) return false;

            var declaringType = type.DeclaringType;
            if (declaringType == null) return false;

            return string.Equals(declaringType.Name, "ParticleSystem", StringComparison.Ordinal) && string.Equals(declaringType.Namespace, "UnityEngine", StringComparison.Ordinal);
        }

        /// <summary>
        /// Rebuilds the project script list from the scripts found in the project.
        /// </summary>
        private static void RebuildProjectJSON() 
        {
            // Sorted by FilePath with the default string comparer, which is culture-sensitive,
            // unlike the ordinal comparisons used elsewhere here.
            plainProjectData = BuildProjectAssemblyData(FindProjectScriptEntries(), plainProjectData).Scripts.OrderBy(g => g.FilePath).ToList();
        }

        /// <summary>
        /// Creates fresh entries for the scanned scripts only. Each copies the enabled flag of the
        /// saved entry with the same name (the first one if names repeat), or defaults to true.
        /// Matching goes by name, not path or GUID. So if a saved "Player" is disabled, both
        /// Assets/A/Player.cs and Assets/B/Player.cs come back disabled.
        /// </summary>
        private static ProjectAPIData BuildProjectAssemblyData(List<ProjectScriptItem> scripts, List<ProjectScriptItem> existingData)
        {
            var allData = new ProjectAPIData { Scripts = new List<ProjectScriptItem>() };

            var existingByName = (existingData ?? new List<ProjectScriptItem>())
                .Where(c => c != null && !string.IsNullOrEmpty(c.name))
                .GroupBy(c => c.name, StringComparer.Ordinal)
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);

            foreach (var script in scripts)
            {
                existingByName.TryGetValue(script.name, out var existingClass);

                var classData = new ProjectScriptItem
                {
                    name = script.name,
                    enabled = existingClass != null ? existingClass.enabled : true,
                    FilePath = script.FilePath,
                    AssetGuid = script.AssetGuid
                };

                allData.Scripts.Add(classData);
            }

            return allData;
        }

        /// <summary>
        /// Scans every .cs MonoScript under Assets/. For each it records the compiled type, or
        /// class and base names parsed from the text when there is no compiled type. It then
        /// indexes these by name and returns the non-obsolete scripts that derive from
        /// MonoBehaviour at any depth. Each result is named after its file.
        /// </summary>
        private static List<ProjectScriptItem> FindProjectScriptEntries()
        {
            var infos = new List<ScriptInfo>();
            var scriptPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var scriptGuid in AssetDatabase.FindAssets("t:MonoScript"))
            {
                var scriptPath = AssetDatabase.GUIDToAssetPath(scriptGuid);
                if (string.IsNullOrEmpty(scriptPath)) continue;
                if (!scriptPath.EndsWith(".cs", StringComparison.OrdinalIgnoreCase)) continue;
                // Scripts outside Assets/, such as package scripts, are left out. Both path tests
                // ignore case.
                if (!scriptPath.StartsWith("Assets/", StringComparison.OrdinalIgnoreCase)) continue;
                // Paths are compared case-insensitively, so the same file reached twice is counted
                // once.
                if (!scriptPaths.Add(scriptPath)) continue;

                var script = AssetDatabase.LoadAssetAtPath<MonoScript>(scriptPath);
                if (script == null) continue;

                var classType = script.GetClass();
                string ns = null;
                string parsedClassName = null;
                string baseTypeName = null;
                bool obsoleteHint = false;

                // When GetClass gives no type, the class, namespace and base are read from the
                // file text instead.
                if (classType == null)
                {
                    var code = File.ReadAllText(scriptPath);
                    TryParseClassAndBase(code, out ns, out parsedClassName, out baseTypeName, out obsoleteHint);
                }

                infos.Add(new ScriptInfo
                {
                    Guid = scriptGuid,
                    Path = scriptPath,
                    ResolvedType = classType,
                    ParsedNamespace = ns,
                    ParsedClassName = parsedClassName,
                    ParsedBaseTypeName = baseTypeName,
                    IsObsoleteResolved = classType != null && Attribute.IsDefined(classType, typeof(ObsoleteAttribute)),
                    IsObsoleteTextHint = obsoleteHint
                });
            }

            // Build a rename-safe index by the actual class name found in script text.
            var byFullName = new Dictionary<string, ScriptInfo>(StringComparer.Ordinal);
            // Simple names can repeat across namespaces, so every match is kept here for now.
            var bySimpleName = new Dictionary<string, List<ScriptInfo>>(StringComparer.Ordinal);

            foreach (var info in infos)
            {
                var fullName = GetBestClassFullName(info);
                if (!string.IsNullOrWhiteSpace(fullName))
                    AddPreferred(byFullName, fullName, info);

                var simpleName = GetBestClassName(info);
                if (!string.IsNullOrWhiteSpace(simpleName))
                {
                    if (!bySimpleName.TryGetValue(simpleName, out var list))
                    {
                        list = new List<ScriptInfo>();
                        bySimpleName[simpleName] = list;
                    }
                    list.Add(info);
                }
            }

            // Only names held by exactly one script are kept, so a base-chain lookup through an
            // ambiguous name fails instead of picking one.
            var uniqueBySimpleName = new Dictionary<string, ScriptInfo>(StringComparer.Ordinal);
            foreach (var kv in bySimpleName)
            {
                if (kv.Value.Count == 1)
                    uniqueBySimpleName[kv.Key] = kv.Value[0];
            }

            var results = new List<ProjectScriptItem>();
            foreach (var info in infos)
            {
                // Compiled types are judged by the attribute itself. Uncompiled ones use the text
                // hint, which is set by "[Obsolete" anywhere in the file, ignoring case.
                if (info.ResolvedType != null && info.IsObsoleteResolved) continue;
                if (info.ResolvedType == null && info.IsObsoleteTextHint) continue;

                if (!InheritsFromMonoBehaviourAnyGeneration(info, byFullName, uniqueBySimpleName)) continue;

                // The entry takes the file name, not the class name, and BuildProjectAssemblyData
                // matches saved flags on this name.
                var className = Path.GetFileNameWithoutExtension(info.Path);
                results.Add(new ProjectScriptItem
                {
                    name = className,
                    FilePath = info.Path,
                    AssetGuid = info.Guid
                });
            }
            return results;
        }

        /// <summary>
        /// Keeps the first candidate for a key, unless a later one has a compiled type and the
        /// stored one lacks it.
        /// </summary>
        private static void AddPreferred(Dictionary<string, ScriptInfo> map, string key, ScriptInfo candidate)
        {
            if (string.IsNullOrWhiteSpace(key) || candidate == null) return;
            if (map.TryGetValue(key, out var existing))
            {
                // Compiled type match wins. Otherwise keep first results stable.
                if (existing.ResolvedType == null && candidate.ResolvedType != null)
                    map[key] = candidate;
                return;
            }

            map[key] = candidate;
        }

        /// <summary>
        /// For compiled types this uses FullName with nested '+' turned into '.'; for example,
        /// "Game.Outer+Inner" becomes "Game.Outer.Inner". Otherwise it joins the parsed namespace
        /// and the best class name.
        /// </summary>
        private static string GetBestClassFullName(ScriptInfo info)
        {
            if (info == null) return null;

            if (info.ResolvedType != null)
                return NormalizeQualifiedTypeName(info.ResolvedType.FullName);

            var className = GetBestClassName(info);
            if (string.IsNullOrWhiteSpace(className)) return null;

            if (string.IsNullOrWhiteSpace(info.ParsedNamespace))
                return className;

            return info.ParsedNamespace + "." + className;
        }

        /// <summary>
        /// Compiled types are answered directly by reflection. Otherwise the parsed base chain is
        /// followed, starting with an empty set of visited paths.
        /// </summary>
        private static bool InheritsFromMonoBehaviourAnyGeneration(ScriptInfo info, Dictionary<string, ScriptInfo> byFullName, Dictionary<string, ScriptInfo> bySimpleName)
        {
            if (info == null) return false;

            if (info.ResolvedType != null)
                return typeof(MonoBehaviour).IsAssignableFrom(info.ResolvedType);

            var visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            return InheritsFromMonoBehaviourByBaseChain(info, byFullName, bySimpleName, visited);
        }

        /// <summary>
        /// Takes one base step per call. A revisited path, compared ignoring case, returns false,
        /// which ends cycles. The walk stops with true at a base whose last segment is
        /// MonoBehaviour, lets reflection decide at a base with a compiled type, and returns false
        /// when the base isn't in either index. Example: A : B, with B uncompiled and declared B :
        /// UnityEngine.MonoBehaviour. A's base "B" is found, the walk recurses, and
        /// "UnityEngine.MonoBehaviour" ends it with true.
        /// </summary>
        private static bool InheritsFromMonoBehaviourByBaseChain(ScriptInfo info, Dictionary<string, ScriptInfo> byFullName, Dictionary<string, ScriptInfo> bySimpleName, HashSet<string> visitedPaths)
        {
            if (info == null) return false;

            var pathKey = info.Path;
            if (!visitedPaths.Add(pathKey)) return false;

            var baseName = NormalizeQualifiedTypeName(info.ParsedBaseTypeName);
            if (string.IsNullOrWhiteSpace(baseName)) return false;

            if (IsMonoBehaviourTypeName(baseName)) return true;

            // Try rename-safe type parse index first; fall back to simple name.
            ScriptInfo next = null;
            // The base as written may be unqualified, so the full-name lookup only finds it when
            // the target has no namespace. The unique simple-name map is tried next.
            if (!byFullName.TryGetValue(baseName, out next))
            {
                var simpleName = GetSimpleTypeName(baseName);
                if (string.IsNullOrWhiteSpace(simpleName) || !bySimpleName.TryGetValue(simpleName, out next))
                    return false;
            }

            if (next.ResolvedType != null)
                return typeof(MonoBehaviour).IsAssignableFrom(next.ResolvedType);

            return InheritsFromMonoBehaviourByBaseChain(next, byFullName, bySimpleName, visitedPaths);
        }

        /// <summary>
        /// Example: "global::Game.Units.Enemy&lt;T&gt;" is normalized to "Game.Units.Enemy", and
        /// the text after the last dot gives "Enemy".
        /// </summary>
        private static string GetSimpleTypeName(string typeName)
        {
            if (string.IsNullOrWhiteSpace(typeName)) return null;
            var normalized = NormalizeQualifiedTypeName(typeName);
            if (string.IsNullOrWhiteSpace(normalized)) return null;
            var dot = normalized.LastIndexOf('.');
            return dot >= 0 ? normalized.Substring(dot + 1) : normalized;
        }

        /// <summary>
        /// Only the last segment is compared, so a type named MonoBehaviour in any namespace
        /// counts.
        /// </summary>
        private static bool IsMonoBehaviourTypeName(string baseName)
        {
            var simpleName = GetSimpleTypeName(baseName);
            return string.Equals(simpleName, "MonoBehaviour", StringComparison.Ordinal);
        }

        /// <summary>
        /// Prefers the compiled type's Name, then the parsed class name, then the file name.
        /// </summary>
        private static string GetBestClassName(ScriptInfo info)
        {
            if (info.ResolvedType != null) return info.ResolvedType.Name;
            if (!string.IsNullOrWhiteSpace(info.ParsedClassName)) return info.ParsedClassName;
            return Path.GetFileNameWithoutExtension(info.Path);
        }

        /// <summary>
        /// Heuristic text scan: the namespace is the first "namespace X" match and the class is the
        /// first "class X" match. The base list runs to '{' or to the end of the line, and its
        /// first comma-separated item is taken as the base. Returns false only when no class match
        /// is found. obsoleteHint is set in every case.
        /// </summary>
        private static bool TryParseClassAndBase(string text, out string namespaceName, out string className, out string baseType, out bool obsoleteHint)
        {
            namespaceName = null;
            className = null;
            baseType = null;

            obsoleteHint = text.IndexOf("[Obsolete", StringComparison.OrdinalIgnoreCase) >= 0;

            var nsMatch = Regex.Match(text, @"\bnamespace\s+(?<ns>[A-Za-z_][A-Za-z0-9_\.]*)", RegexOptions.Multiline);
            if (nsMatch.Success)
                namespaceName = nsMatch.Groups["ns"].Value;

            // Example: "public class Enemy : Unit<int>, IDamageable {" gives name "Enemy" and
            // bases "Unit<int>, IDamageable ". The first base, "Unit<int>", is then normalized to
            // "Unit".
            var classRegex = new Regex(@"\bclass\s+(?<name>[A-Za-z_][A-Za-z0-9_]*)\s*(?:\:\s*(?<bases>[^{\r\n]+))?", RegexOptions.Multiline);
            var classMatch = classRegex.Match(text);
            if (!classMatch.Success) return false;

            className = classMatch.Groups["name"].Value;
            if (classMatch.Groups["bases"].Success)
            {
                var basesText = classMatch.Groups["bases"].Value;
                var firstBase = basesText.Split(',').Select(s => s.Trim()).FirstOrDefault();
                baseType = NormalizeQualifiedTypeName(firstBase);
            }

            return true;
        }

        /// <summary>
        /// Trims, drops a "global::" prefix, cuts at the first '&lt;' and then at the first
        /// whitespace, and turns '+' into '.'. Example: " Outer+Inner&lt;T&gt; " becomes
        /// "Outer.Inner". Null or blank input gives null.
        /// </summary>
        private static string NormalizeQualifiedTypeName(string typeName)
        {
            if (string.IsNullOrWhiteSpace(typeName)) return null;
            typeName = typeName.Trim();

            if (typeName.StartsWith("global::", StringComparison.Ordinal))
                typeName = typeName.Substring("global::".Length);

            int generic = typeName.IndexOf('<');
            if (generic >= 0) typeName = typeName.Substring(0, generic);

            int space = typeName.IndexOfAny(new[] { ' ', '\t', '\r', '\n' });
            if (space >= 0) typeName = typeName.Substring(0, space);

            // Keep dotted form for lookup; normalize nested type separators if needed.
            return typeName.Replace('+', '.').Trim();
        }
        /// <summary>
        /// Disables enabled entries whose FilePath resolves through PathUtil.ResolveToAbsolute to
        /// one of the given paths, comparing without case. Returns how many flags changed. Entries
        /// that were already disabled aren't counted. A null argument, or one holding only blank
        /// paths, returns 0 without saving.
        /// </summary>
        internal static int DisableProjectScriptsByPaths(IEnumerable<string> paths)
        {
            if (paths == null) return 0;

            var targetPaths = new HashSet<string>(
                paths
                    .Where(p => !string.IsNullOrWhiteSpace(p))
                    .Select(PathUtil.ResolveToAbsolute),
                StringComparer.OrdinalIgnoreCase);

            if (targetPaths.Count == 0) return 0;

            int changed = 0;
            for (int i = 0; i < plainProjectData.Count; i++)
            {
                var item = plainProjectData[i];
                if (item == null || string.IsNullOrWhiteSpace(item.FilePath)) continue;
                string abs = PathUtil.ResolveToAbsolute(item.FilePath);
                if (!targetPaths.Contains(abs)) continue;
                if (!item.enabled) continue;
                item.enabled = false;
                changed++;
            }

            // Writes only when something changed; SaveProjectFile also refreshes enabledScripts.
            if (changed > 0)
                SaveProjectFile();

            return changed;
        }


        /// <summary>
        /// Saves JSON to the specified file and refreshes the asset database.
        /// </summary>
        /// <param name="json">JSON string to write to a file.</param>
        /// <param name="fileName">Name of the file to write.</param>
        private static void SaveFile(string json, string fileName)
        {
            // Without a folder, this logs and writes nothing.
            if (string.IsNullOrEmpty(folderPath))
            {
                Debug.LogError("[DataIO] folderPath not found, cannot save file.");
                return;
            }

            string fullPath = Path.Combine(folderPath, fileName);
            // folderPath is a project-relative asset path, so fullPath can also be passed to
            // ImportAsset. WriteAllText replaces any existing content, and exceptions from it are
            // not caught.
            File.WriteAllText(fullPath, json);
            AssetDatabase.ImportAsset(fullPath, ImportAssetOptions.ForceUpdate);
        }

        /// <summary>
        /// Writes plainProjectData as it stands, then refreshes enabledScripts. Code that toggles
        /// flags calls this to persist them and update the enabled subset.
        /// </summary>
        public static void SaveProjectFile()
        {
            SaveFile(JsonUtility.ToJson(new ProjectAPIData { Scripts = plainProjectData }), projectFileName);
            enabledScripts = plainProjectData.Where(cd => cd.enabled).ToList();
        }

        /// <summary>
        /// Writes unityData in its current order, then rebuilds the lookup maps so that flag edits
        /// take effect.
        /// </summary>
        public static void SaveUnityFile()
        {
            SaveFile(JsonUtility.ToJson(new UnityAPIData { Classes = unityData }), unityFileName);
            AnalyzeUnityData();
        }

        /// <summary>
        /// One record per scanned script. ResolvedType is set when the script compiled to a class;
        /// otherwise the Parsed fields come from the file text. Path is the asset path and Guid the
        /// asset GUID.
        /// </summary>
        private sealed class ScriptInfo
        {
            public string Path;
            public Type ResolvedType;
            public string ParsedNamespace;
            public string ParsedClassName;
            public string ParsedBaseTypeName;
            public bool IsObsoleteResolved;
            public bool IsObsoleteTextHint;
            public string Guid;
        }
    }
}
