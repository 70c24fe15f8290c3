// Stand-in for Unity's editor asset services (AssetDatabase, MonoScript, EditorApplication,
// PackageInfo) working on the project folder on disk; a GUID is a hash of the asset's path.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;
using Object = UnityEngine.Object;

namespace UnityEditor
{
    [AttributeUsage(AttributeTargets.Class)]
    public class InitializeOnLoadAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Method)]
    public class InitializeOnLoadMethodAttribute : Attribute { }

    public static class EditorApplication
    {
        public delegate void CallbackFunction();

        public static CallbackFunction update;
        public static CallbackFunction delayCall;
        /// <summary>
        /// Fixed at false here; in Unity it is true while scripts compile.
        /// </summary>
        public static bool isCompiling => false;
        public static bool isUpdating => false;
    }

    [Flags]
    public enum ImportAssetOptions
    {
        Default = 0,
        ForceUpdate = 1
    }

    public class DefaultAsset : Object { }

    public class MonoScript : TextAsset
    {
        public MonoScript(string text) : base(text) { }

        /// <summary>The class named like the script in the compiled project scripts, if any.</summary>
        public Type GetClass() => AppDomain.CurrentDomain.GetAssemblies()
            .Where(a => a.GetName().Name == "Assembly-CSharp")
            .Select(a => a.GetTypes().FirstOrDefault(t => t.Name == name))
            .LastOrDefault(t => t != null);
    }

    public static class AssetDatabase
    {
        static readonly Dictionary<Object, string> s_paths = new Dictionary<Object, string>();
        static string ProjectRoot => Path.GetDirectoryName(Application.dataPath);

        static IEnumerable<string> AllAssetPaths() => Directory.Exists(Application.dataPath)
            ? Directory.EnumerateFileSystemEntries(Application.dataPath, "*", SearchOption.AllDirectories)
                .Where(p => !p.EndsWith(".meta"))
                .Select(p => Path.GetRelativePath(ProjectRoot, p).Replace('\\', '/'))
                .OrderBy(p => p, StringComparer.Ordinal)
            : Enumerable.Empty<string>();

        static bool IsOfType(string path, string type) => type switch
        {
            "MonoScript" => path.EndsWith(".cs"),
            "TextAsset" => File.Exists(Path.Combine(ProjectRoot, path)) && new[] { ".cs", ".txt", ".json", ".bytes" }.Contains(Path.GetExtension(path)),
            "Folder" or "DefaultAsset" => Directory.Exists(Path.Combine(ProjectRoot, path)),
            _ => false
        };

        /// <summary>Name words match part of the file name; "t:Type" words match the asset's type.</summary>
        public static string[] FindAssets(string filter)
        {
            string[] words = filter.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            var types = words.Where(w => w.StartsWith("t:")).Select(w => w.Substring(2)).ToList();
            var names = words.Where(w => !w.StartsWith("t:")).ToList();
            return AllAssetPaths()
                .Where(p => types.Count == 0 || types.Any(t => IsOfType(p, t)))
                .Where(p => names.All(n => Path.GetFileNameWithoutExtension(p).Contains(n, StringComparison.OrdinalIgnoreCase)))
                .Select(AssetPathToGUID)
                .ToArray();
        }

        /// <summary>
        /// Unity takes the GUID stored in the asset's .meta file; here it is an MD5 of the path, so
        /// any string gets one, whether or not an asset exists there.
        /// </summary>
        public static string AssetPathToGUID(string path) =>
            Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(path.Replace('\\', '/')))).ToLowerInvariant();

        public static string GUIDToAssetPath(string guid) => AllAssetPaths().FirstOrDefault(p => AssetPathToGUID(p) == guid) ?? "";

        public static T LoadAssetAtPath<T>(string path) where T : Object
        {
            string full = Path.Combine(ProjectRoot, path);
            Object asset;
            // Each call builds a new object, where Unity hands back the same loaded asset for the
            // same path.
            if (Directory.Exists(full))
                asset = new DefaultAsset();
            else if (!File.Exists(full))
                return null;
            else if (path.EndsWith(".cs"))
                asset = new MonoScript(File.ReadAllText(full));
            else
                asset = new TextAsset(File.ReadAllText(full));
            asset.name = Path.GetFileNameWithoutExtension(path);
            lock (s_paths)
                s_paths[asset] = path.Replace('\\', '/');
            return asset as T;
        }

        public static Object LoadAssetAtPath(string path, Type type) => LoadAssetAtPath<Object>(path) is Object asset && type.IsInstanceOfType(asset) ? asset : null;

        public static string GetAssetPath(Object asset)
        {
            lock (s_paths)
                if (asset != null && s_paths.TryGetValue(asset, out string path))
                    return path;
            // Resources.Load hands out its text assets without the database: the file of that name in a Resources folder.
            return asset is TextAsset ? AllAssetPaths().FirstOrDefault(p => p.Contains("/Resources/") && Path.GetFileNameWithoutExtension(p) == asset.name) ?? "" : "";
        }

        /// <summary>
        /// Empty here; Unity imports or reimports the asset at that path.
        /// </summary>
        public static void ImportAsset(string path, ImportAssetOptions options = ImportAssetOptions.Default) { }

        /// <summary>
        /// Does nothing here; Unity rescans the project for changed files.
        /// </summary>
        public static void Refresh() { }

        /// <summary>Adds " 1", " 2", ... before the extension until no asset has the path.</summary>
        public static string GenerateUniqueAssetPath(string path)
        {
            string folder = Path.GetDirectoryName(path).Replace('\\', '/'), name = Path.GetFileNameWithoutExtension(path), ext = Path.GetExtension(path);
            string candidate = path;
            for (int i = 1; File.Exists(Path.Combine(ProjectRoot, candidate)) || Directory.Exists(Path.Combine(ProjectRoot, candidate)); i++)
                candidate = $"{folder}/{name} {i}{ext}";
            return candidate;
        }

        /// <summary>Unity hands the asset to the external editor; the stand-in says which file it opened.</summary>
        public static bool OpenAsset(Object target)
        {
            Console.WriteLine($"[Editor] opened {GetAssetPath(target)}");
            return true;
        }
    }
}

namespace UnityEditor.PackageManager
{
    public sealed class PackageInfo
    {
        public string resolvedPath { get; private set; }

        /// <summary>A package that lies in the project's Packages folder.</summary>
        public static PackageInfo FindForAssetPath(string assetPath)
        {
            string[] parts = assetPath.Replace('\\', '/').Split('/');
            if (parts.Length < 2 || parts[0] != "Packages")
                return null;
            string folder = Path.Combine(Path.GetDirectoryName(Application.dataPath), "Packages", parts[1]);
            return Directory.Exists(folder) ? new PackageInfo { resolvedPath = folder } : null;
        }
    }
}
