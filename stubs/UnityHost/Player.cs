// Stand-in for Unity's player: compiles the project's runtime scripts, runs the
// [RuntimeInitializeOnLoadMethod] methods, puts each behaviour on a GameObject of its own and
// drives the frames the way Unity's player loop does.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using UnityEngine;

namespace UnityHost
{
    public static class Player
    {
        public const float FixedDeltaTime = 0.02f;

        /// <summary>Plays the project for the given frames and quits; false when its scripts do not compile.</summary>
        public static bool Play(string projectDir, int frames)
        {
            Directory.SetCurrentDirectory(projectDir);
            Assembly project = Compile(projectDir);
            if (project == null)
                return false;

            UnityThread.main = Thread.CurrentThread;
            // Fixed for every frame; Unity measures the real time each frame took.
            Time.deltaTime = FixedDeltaTime;
            Scene.Reset();
            var startup = new[] { typeof(ThreadHarmonizerEngine.MonoBehaviourMultithreaded).Assembly, project };
            RunInitializeMethods(startup, RuntimeInitializeLoadType.SubsystemRegistration, RuntimeInitializeLoadType.AfterAssembliesLoaded,
                RuntimeInitializeLoadType.BeforeSplashScreen, RuntimeInitializeLoadType.BeforeSceneLoad);
            foreach (Type type in project.GetTypes().Where(t => typeof(MonoBehaviour).IsAssignableFrom(t) && !t.IsAbstract && !t.IsGenericTypeDefinition))
                new GameObject(type.Name).AddComponent(type);
            RunInitializeMethods(startup, RuntimeInitializeLoadType.AfterSceneLoad);

            // Each frame sends only Start, Update and LateUpdate; Unity's player loop also runs
            // FixedUpdate and coroutines.
            for (int frame = 0; frame < frames; frame++)
            {
                foreach (MonoBehaviour behaviour in Ordered().Where(b => !b.m_started))
                {
                    behaviour.m_started = true;
                    behaviour.SendMessage("Start");
                }
                foreach (MonoBehaviour behaviour in Ordered())
                    behaviour.SendMessage("Update");
                foreach (MonoBehaviour behaviour in Ordered())
                    behaviour.SendMessage("LateUpdate");
                Scene.DestroyPending();
            }

            foreach (MonoBehaviour behaviour in Ordered())
                behaviour.SendMessage("OnApplicationQuit");
            foreach (GameObject gameObject in Ordered().Select(b => b.gameObject).Distinct().ToList())
                Scene.DestroyNow(gameObject);
            UnityThread.main = null;
            return true;
        }

        /// <summary>Compiles Assets/**/*.cs outside Editor folders, as Unity's Assembly-CSharp.</summary>
        internal static Assembly Compile(string projectDir)
        {
            string assets = Path.Combine(projectDir, "Assets");
            // Assembly definition files and Plugins folders get no separate assemblies here,
            // unlike Unity; everything outside Editor folders lands in one assembly.
            var trees = Directory.EnumerateFiles(assets, "*.cs", SearchOption.AllDirectories)
                .Where(f => !Path.GetRelativePath(assets, f).Replace('\\', '/').Split('/').Contains("Editor"))
                .Select(f => CSharpSyntaxTree.ParseText(File.ReadAllText(f), new CSharpParseOptions(LanguageVersion.Latest), f));
            var references = ((string)AppContext.GetData("TRUSTED_PLATFORM_ASSEMBLIES")).Split(Path.PathSeparator)
                .Concat(new[] { typeof(MonoBehaviour).Assembly.Location, typeof(ThreadHarmonizerEngine.MonoBehaviourMultithreaded).Assembly.Location })
                .Distinct()
                .Select(p => MetadataReference.CreateFromFile(p));
            var compilation = CSharpCompilation.Create("Assembly-CSharp", trees, references, new CSharpCompilationOptions(OutputKind.DynamicallyLinkedLibrary));
            using var image = new MemoryStream();
            var result = compilation.Emit(image);
            foreach (Diagnostic error in result.Diagnostics.Where(d => d.Severity == DiagnosticSeverity.Error))
                Console.WriteLine($"[Compile] {error}");
            return result.Success ? Assembly.Load(image.ToArray()) : null;
        }

        static void RunInitializeMethods(Assembly[] assemblies, params RuntimeInitializeLoadType[] stages)
        {
            var methods = assemblies.SelectMany(a => a.GetTypes())
                .SelectMany(t => t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                .Select(m => (method: m, attribute: m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>()))
                .Where(m => m.attribute != null)
                .ToList();
            foreach (RuntimeInitializeLoadType stage in stages)
                foreach (var (method, _) in methods.Where(m => m.attribute.loadType == stage))
                    method.Invoke(null, null);
        }

        static List<MonoBehaviour> Ordered() => Scene.behaviours
            .OrderBy(b => b.GetType().GetCustomAttribute<DefaultExecutionOrderAttribute>()?.order ?? 0)
            .ToList();
    }
}
