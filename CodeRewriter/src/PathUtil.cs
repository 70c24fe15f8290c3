using System;
using System.Linq;
using System.IO;
using UnityEditor;
using UnityEditor.PackageManager;
using UnityEngine;

namespace CodeRewriter
{
    /// <summary>
    /// Resolution depends on Application.dataPath, so this needs the Unity editor environment.
    /// </summary>
    internal class PathUtil
    {
        // Project root = one folder above "Assets"
        private static string ProjectRoot => Directory.GetParent(Application.dataPath)!.FullName;

        /// <summary>
        /// Resolves canonical Unity paths (Assets/..., Packages/...) or absolute paths
        /// to a normalized absolute path.
        /// </summary>
        public static string ResolveToAbsolute(string path)
        {
            // Whitespace-only input is rejected along with null and empty.
            if (string.IsNullOrWhiteSpace(path))
                throw new ArgumentException("Path is null/empty.", nameof(path));

            // Normalize slashes
            path = path.Replace('\\', '/');

            // Already absolute? (e.g., D:/.../file.cs or /abs/file.cs)
            if (Path.IsPathRooted(path))
                return Path.GetFullPath(path);

            // Project-relative assets
            if (path.StartsWith("Assets/", StringComparison.OrdinalIgnoreCase))
                return Path.GetFullPath(Path.Combine(ProjectRoot, path));

            // Package assets
            if (path.StartsWith("Packages/", StringComparison.OrdinalIgnoreCase))
            {
                // format: Packages/<package-name>/<asset-path...>
                var segs = path.Split('/');
                // Fewer than three segments means no asset part (e.g. "Packages/com.foo"), so
                // package lookup is skipped and the path is resolved from the project root.
                if (segs.Length >= 3)
                {
                    var packageName = segs[1];
                    // Re-joins the remainder, so "Packages/p/a/b.cs" gives packageName "p" and
                    // assetRelative "a/b.cs".
                    var assetRelative = string.Join("/", segs.Skip(2));

                    // Try official resolution (works for embedded & local packages)
                    var pkgInfo = PackageInfo.FindForAssetPath($"Packages/{packageName}");
                    // A package may be found but have no folder on disk; then the cache search
                    // below still runs.
                    if (pkgInfo != null && Directory.Exists(pkgInfo.resolvedPath))
                    {
                        var abs = Path.GetFullPath(Path.Combine(pkgInfo.resolvedPath, assetRelative));
                        // Only an existing file is returned here; otherwise later strategies are
                        // tried.
                        if (File.Exists(abs)) return abs;
                    }

                    // Try the project's package cache (UPM packages installed via URL/git)
                    var cacheDir = Path.Combine(ProjectRoot, "Library/PackageCache");
                    if (Directory.Exists(cacheDir))
                    {
                        // Folders are named "<name>@<suffix>"; the first one holding the file
                        // wins, in the order GetDirectories returns them.
                        foreach (var dir in Directory.GetDirectories(cacheDir, $"{packageName}@*"))
                        {
                            var candidate = Path.GetFullPath(Path.Combine(dir, assetRelative));
                            if (File.Exists(candidate)) return candidate;
                        }
                    }
                }

                // Fallback: project-root-relative (Asset Database style)
                return Path.GetFullPath(Path.Combine(ProjectRoot, path));
            }

            // Unknown relative: treat as project-root relative as a last resort
            return Path.GetFullPath(Path.Combine(ProjectRoot, path));
        }
    }
}
