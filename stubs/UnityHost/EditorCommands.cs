// Stand-in for the user at the Unity editor: opens a project with the package's Resources
// imported, then runs commands in a row and prints what each left behind (the log is printed as
// it is written):
//   menu "<path>" [asset paths]   selects those assets and runs the method with that [MenuItem]
//   click "<text>"                a button with that text, or a row whose label has it
//   dblclick "<text>"             a double click on such a row
//   search "<text>"               types the text into the focused window's search field
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using UnityEditor;
using UnityEditor.UIElements;
using UnityEngine.UIElements;
using Object = UnityEngine.Object;

namespace UnityHost
{
    public static class EditorCommands
    {
        static readonly string[] s_verbs = { "menu", "click", "dblclick", "search" };

        /// <summary>Where the editor part's Resources ship, beside its assembly.</summary>
        static string PackageResources => Path.Combine(AppContext.BaseDirectory, "ThreadHarmonizer", "Resources");

        /// <summary>Opens the project and runs the commands; false when one could not be carried out.</summary>
        public static bool Run(string projectDir, IReadOnlyList<string> args)
        {
            Open(projectDir);
            bool ok = true;
            for (int i = 0; i < args.Count;)
            {
                string verb = args[i++];
                string text = i < args.Count ? args[i++] : "";
                var assets = new List<string>();
                while (verb == "menu" && i < args.Count && !s_verbs.Contains(args[i]))
                    assets.Add(args[i++]);
                Console.WriteLine($"> {verb} \"{text}\"{string.Concat(assets.Select(a => " " + a))}");

                Dictionary<string, DateTime> before = Snapshot();
                bool done = verb switch
                {
                    "menu" => Menu(text, assets),
                    "click" => Click(text, 1),
                    "dblclick" => Click(text, 2),
                    "search" => Search(text),
                    _ => Fail($"unknown command '{verb}'")
                };
                ok &= done;
                WaitUntilIdle();
                PrintFilesWritten(before);
                PrintWindows();
            }
            return ok;
        }

        /// <summary>
        /// Imports the package's Resources into the project, as Unity imports a package, and starts
        /// the editor on it with the project's scripts compiled, so MonoScript.GetClass finds them.
        /// </summary>
        public static void Open(string projectDir)
        {
            Player.Compile(projectDir);
            string target = Path.Combine(projectDir, "Assets", "ThreadHarmonizer", "Resources");
            foreach (string file in Directory.EnumerateFiles(PackageResources, "*", SearchOption.AllDirectories))
            {
                string destination = Path.Combine(target, Path.GetRelativePath(PackageResources, file));
                Directory.CreateDirectory(Path.GetDirectoryName(destination));
                File.Copy(file, destination, true);
            }
            EditorHost.Open(projectDir);
        }

        static bool Menu(string path, List<string> assets)
        {
            Selection.objects = assets.Select(a => AssetDatabase.LoadAssetAtPath<Object>(a)).Where(o => o != null).ToArray();
            MethodInfo method = AppDomain.CurrentDomain.GetAssemblies()
                .Where(a => a.GetName().Name is "CodeRewriter" or "ThreadHarmonizerEditor")
                .SelectMany(a => a.GetTypes())
                .SelectMany(t => t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                .FirstOrDefault(m => m.GetCustomAttributes<MenuItem>().Any(item => item.menuItem == path && !item.validate));
            if (method == null)
                return Fail($"no menu item '{path}'");
            try
            {
                method.Invoke(null, null);
            }
            catch (TargetInvocationException e)
            {
                // Unity logs what a menu method throws.
                UnityEngine.Debug.LogError(e.InnerException);
            }
            return true;
        }

        /// <summary>
        /// Clicks the first enabled match in the windows, the focused one first: a clickable element
        /// (a button, a row with a Clickable) or a list row, whose text or whose label's text is the
        /// text; failing that, one whose text contains it. A double click goes to rows that take
        /// mouse-down events rather than a Clickable.
        /// </summary>
        static bool Click(string text, int clickCount)
        {
            var targets = EditorWindow.windows.AsEnumerable().Reverse()
                .SelectMany(w => Descendants(w.rootVisualElement))
                .Where(e => clickCount == 1 ? e.manipulators.OfType<Clickable>().Any() || e.parent is ListView
                    : e.parent is ListView && !e.manipulators.OfType<Clickable>().Any())
                .Where(Shown)
                .ToList();
            VisualElement target = targets.FirstOrDefault(e => Texts(e).Contains(text))
                ?? targets.FirstOrDefault(e => Texts(e).Any(t => t.Contains(text)));
            if (target == null)
                return Fail($"nothing to click with the text '{text}'");
            if (!target.enabledInHierarchy)
                return Fail($"'{text}' is disabled");

            Clickable clickable = target.manipulators.OfType<Clickable>().FirstOrDefault();
            if (clickable != null && clickCount == 1)
                clickable.Invoke();
            else
                target.SendEvent(new MouseDownEvent { button = 0, clickCount = clickCount });
            return true;
        }

        static bool Search(string text)
        {
            ToolbarSearchField field = EditorWindow.windows.LastOrDefault()?.rootVisualElement.Q<ToolbarSearchField>();
            if (field == null)
                return Fail("no search field");
            field.value = text;
            return true;
        }

        static bool Fail(string message)
        {
            Console.WriteLine($"[Host] {message}");
            return false;
        }

        static bool Shown(VisualElement element) => element == null || element.style.display != DisplayStyle.None && Shown(element.parent);

        static IEnumerable<VisualElement> Descendants(VisualElement element) =>
            element.Children().SelectMany(c => Descendants(c).Prepend(c));

        static IEnumerable<string> Texts(VisualElement element) =>
            Descendants(element).Prepend(element).OfType<TextElement>().Select(t => t.text);

        /// <summary>
        /// Pumps the editor until nothing has run on the main thread and no thread-pool work has been
        /// queued or running for a while: longer than the short delays the windows await, so an
        /// operation that is waiting or rewriting on a worker is not taken for finished.
        /// </summary>
        static void WaitUntilIdle()
        {
            // A caller on a pool thread counts itself.
            int own = Thread.CurrentThread.IsThreadPoolThread ? 1 : 0;
            var quiet = Stopwatch.StartNew();
            var clock = Stopwatch.StartNew();
            while (true)
            {
                if (clock.ElapsedMilliseconds > 300000)
                    throw new TimeoutException("the editor did not become idle");
                // Work still running is seen before the pump, so what it leaves for the main
                // thread as it ends is pumped before idle is decided.
                bool active = EditorHost.Busy || ThreadPool.PendingWorkItemCount > 0 || BusyWorkers() > own;
                if (EditorHost.Pump() || active)
                    quiet.Restart();
                // Decided right after a look that found nothing, as a busy machine can hold this
                // thread up for longer than the quiet time.
                else if (quiet.ElapsedMilliseconds >= 250)
                    return;
                else
                    Thread.Sleep(1);
            }
        }

        /// <summary>Pool threads running work, or just done with it and still looking for more.</summary>
        static int BusyWorkers()
        {
            ThreadPool.GetMaxThreads(out int max, out _);
            ThreadPool.GetAvailableThreads(out int available, out _);
            return max - available;
        }

        static Dictionary<string, DateTime> Snapshot() =>
            Directory.EnumerateFiles(EditorHost.ProjectDir, "*", SearchOption.AllDirectories)
                .ToDictionary(f => f, File.GetLastWriteTimeUtc);

        static void PrintFilesWritten(Dictionary<string, DateTime> before)
        {
            foreach (var (file, time) in Snapshot().OrderBy(f => f.Key, StringComparer.Ordinal))
                if (!before.TryGetValue(file, out DateTime old) || old != time)
                    Console.WriteLine($"-- wrote {Path.GetRelativePath(EditorHost.ProjectDir, file).Replace('\\', '/')}");
        }

        /// <summary>Every open window's elements, one line each; a row of plain elements is one line.</summary>
        static void PrintWindows()
        {
            foreach (EditorWindow window in EditorWindow.windows)
            {
                Console.WriteLine($"-- window \"{window.titleContent.text}\" ({window.GetType().Name})"
                    + (window.notification != null ? $" notification: {window.notification}" : ""));
                PrintElement(window.rootVisualElement, 1);
            }
        }

        static void PrintElement(VisualElement element, int depth)
        {
            if (element.style.display == DisplayStyle.None)
                return;
            var children = element.Children().Where(c => c.style.display != DisplayStyle.None).ToList();
            string line = children.Count > 0 && children.All(c => !c.Children().Any())
                ? string.Join(" ", children.Select(Describe).Where(t => t != ""))
                : Describe(element);
            if (line != "")
                Console.WriteLine(new string(' ', 2 * depth) + line);
            if (children.Any(c => c.Children().Any()))
                foreach (VisualElement child in children)
                    PrintElement(child, depth + 1);
        }

        /// <summary>Text, checkbox state, search text, and whether a button can be clicked; indented by the left padding.</summary>
        static string Describe(VisualElement element)
        {
            string text = element switch
            {
                Button button => button.enabledInHierarchy ? $"[{button.text}]" : $"[{button.text} (disabled)]",
                Toggle toggle => toggle.value ? "[x]" : "[ ]",
                ToolbarSearchField search => $"search: {search.value}",
                TextElement label => label.text,
                HelpBox help => $"{help.messageType}: {help.text}",
                _ => ""
            };
            int indent = (int)(element.style.paddingLeft / 10);
            return element is TextElement && indent > 0 ? new string(' ', indent) + text : text;
        }
    }
}
