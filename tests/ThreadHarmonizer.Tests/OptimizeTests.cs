using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using CodeRewriter;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using ThreadHarmonizerEditor;
using UnityHost;
using Xunit;

namespace ThreadHarmonizer.Tests
{
    /// <summary>
    /// Optimize as the editor runs it: the host opens a copy of a project (editor start, Resources
    /// imported) and CodeRewriterManager rewrites the chosen scripts while the editor pumps.
    /// </summary>
    public class OptimizeTests
    {
        /// <summary>A temp copy of examples/SampleProject plus the given scripts (name, text) in Assets/Scripts.</summary>
        internal static string NewProject(params (string Name, string Text)[] scripts)
        {
            string sample = SampleProject();
            string project = Path.Combine(Path.GetTempPath(), "th-optimize-" + Guid.NewGuid().ToString("N"));
            foreach (string file in Directory.GetFiles(sample, "*", SearchOption.AllDirectories))
            {
                string target = Path.Combine(project, Path.GetRelativePath(sample, file));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target);
            }
            foreach (var (name, text) in scripts)
                File.WriteAllText(ScriptPath(project, name), text);
            return project;
        }

        static string SampleProject([CallerFilePath] string here = "") =>
            Path.GetFullPath(Path.Combine(Path.GetDirectoryName(here), "..", "..", "examples", "SampleProject"));

        internal static string ScriptPath(string project, string name) => Path.Combine(project, "Assets", "Scripts", name + ".cs");

        /// <summary>Opens the project in the host's editor and runs the rewrite on the named scripts.</summary>
        internal static (bool, List<string>) Change(string project, bool turnMultithreaded, params string[] names)
        {
            EditorCommands.Open(project);
            var paths = names.Select(n => "Assets/Scripts/" + n + ".cs").ToList();
            return EditorHost.RunUntil(CodeRewriterManager.ChangeWholeUnityProjectAsync(paths, turnMultithreaded));
        }

        /// <summary>Plays the project in the host's player; returns the lines it logged.</summary>
        internal static string Play(string project, int frames = 30)
        {
            var log = new StringWriter();
            TextWriter console = Console.Out;
            Console.SetOut(log);
            try
            {
                Assert.True(Player.Play(project, frames), log.ToString());
            }
            finally
            {
                Console.SetOut(console);
            }
            Assert.DoesNotContain("Exception", log.ToString());
            return string.Join("\n", log.ToString().Split('\n').Where(l => l.StartsWith("[Log]")).OrderBy(l => l));
        }

        static MethodDeclarationSyntax Method(string source, string name, int index = 0) =>
            CSharpSyntaxTree.ParseText(source).GetRoot().DescendantNodes().OfType<MethodDeclarationSyntax>().Where(m => m.Identifier.Text == name).ElementAt(index);

        static bool OnlyOnMainThread(IdentifierNameSyntax name) =>
            name.Ancestors().OfType<InvocationExpressionSyntax>().Any(i => i.Expression.ToString() is "GetFromMainThread" or "EnqueueOnMainThread");

        [Fact]
        public void OptimizeTurnsThePlainBehavioursMultithreadedAndTheyPlayTheSame()
        {
            string project = NewProject();
            string expected = Play(project);
            string orbiter = File.ReadAllText(ScriptPath(project, "Orbiter"));

            var (ok, changed) = Change(project, true, "Mover", "Tracker", "Orbiter");

            Assert.True(ok);
            Assert.Equal(new[] { "Mover.cs", "Tracker.cs" }, changed.Select(Path.GetFileName).OrderBy(n => n));
            Assert.Equal(orbiter, File.ReadAllText(ScriptPath(project, "Orbiter")));
            foreach (string name in new[] { "Mover", "Tracker" })
            {
                string script = File.ReadAllText(ScriptPath(project, name));
                Assert.Contains("using ThreadHarmonizerEngine;", script);
                Assert.Contains($"public class {name} : MonoBehaviourMultithreaded", script);
                Assert.Contains("AddFunction(ParallelUpdate);", Method(script, "Start").ToString());
                Assert.Contains("EnableMultithreading();", Method(script, "OnEnable").ToString());
                Assert.Contains("DisableMultithreading();", Method(script, "OnDisable").ToString());
                // Update keeps nothing but refreshes of generated caches.
                Assert.All(Method(script, "Update").Body.Statements, s => Assert.StartsWith("th_", s.ToString()));
                var mainThreadOnly = Method(script, "ParallelUpdate").DescendantNodes().OfType<IdentifierNameSyntax>()
                    .Where(n => n.Identifier.Text is "transform" or "GetComponent" or "Time" or "position").ToList();
                Assert.NotEmpty(mainThreadOnly);
                Assert.All(mainThreadOnly, n => Assert.True(OnlyOnMainThread(n), n.Parent.ToString()));
            }
            Assert.Equal(expected, Play(project));

            // A second optimize finds its own work (ParallelUpdate, the caches) and still plays the same.
            Assert.True(Change(project, true, "Mover", "Tracker").Item1);
            Assert.Equal(2, File.ReadAllText(ScriptPath(project, "Mover")).Split("AddFunction").Length);
            Assert.Equal(expected, Play(project));
        }

        [Fact]
        public void AFileWithoutABehaviourGivesFalseAndNothingIsWritten()
        {
            const string plain = "public class Plain\r\n{\r\n    public int Twice(int x) => x * 2;\r\n}\r\n";
            string project = NewProject(("Plain", plain));
            string mover = File.ReadAllText(ScriptPath(project, "Mover"));

            var (ok, changed) = Change(project, true, "Mover", "Plain");

            Assert.False(ok);
            Assert.Equal(new[] { "Assets/Scripts/Plain.cs" }, changed);
            Assert.Equal(plain, File.ReadAllText(ScriptPath(project, "Plain")));
            Assert.Equal(mover, File.ReadAllText(ScriptPath(project, "Mover")));
        }

        /// <summary>
        /// What the UnityAPI window saves decides what is wrapped: with Transform.position off,
        /// the position is read on the worker, from the cached transform, as is Time.deltaTime.
        /// </summary>
        [Fact]
        public void AMemberSwitchedOffInTheApiDataIsLeftUnwrapped()
        {
            string project = NewProject(("Spinner",
                "using UnityEngine;\n\nnamespace Game;\n\npublic class Spinner : MonoBehaviour\n{\n\tfloat angle;\n\n\tvoid Update()\n\t{\n" +
                "\t\tangle += transform.position.x + 90f * Time.deltaTime;\n\t}\n}\n\npublic class Counter : MonoBehaviour { int n; void Update() { n++; } }\n"));
            EditorCommands.Open(project);
            EditorHost.RunUntil(DataIO.EnsureInitializedAsync());
            APIItem position = DataIO.unityData.Single(c => c.ClassInfo.name == "Transform").Properties.Single(p => p.name == "position");
            position.enabled = false;
            DataIO.AnalyzeUnityData();
            try
            {
                Assert.True(Change(project, true, "Spinner").Item1);
            }
            finally
            {
                position.enabled = true;
                DataIO.AnalyzeUnityData();
            }

            string script = File.ReadAllText(ScriptPath(project, "Spinner"));
            // The file's tabs and line feeds are kept for the generated code as well.
            Assert.Contains("\tvoid ParallelUpdate()\n\t{\n\t\tangle += th_transform.position.x + 90f * th_Time_deltaTime;\n\t}", script);
            Assert.Contains("\t\tth_Time_deltaTime = Time.deltaTime;", Method(script, "Update").ToFullString());
            Assert.DoesNotContain("\r", script);
            // Every behaviour of the file is rewritten, each found again in its namespace.
            Assert.Contains("public class Counter : MonoBehaviourMultithreaded", script);
            Assert.Contains("n++;", Method(script, "ParallelUpdate", 1).ToString());
        }

        /// <summary>
        /// A Unity call that reads Time.deltaTime by itself gets the cached value; a call into a
        /// plain class that touches the Transform is sent to the main thread, while a method of a
        /// multithreaded class is rewritten where it is declared and called as before.
        /// </summary>
        [Fact]
        public void ImplicitDeltaTimeAndCallsIntoOtherClassesAreMadeSafe()
        {
            string project = NewProject(("Follower", @"using UnityEngine;

public class Follower : MonoBehaviour
{
    Vector3 velocity;
    Vector3 at;
    Probe probe = new Probe();

    void Update()
    {
        Vector3 next = Vector3.SmoothDamp(at, new Vector3(3f, 0f, 0f), ref velocity, 0.3f);
        float gap = Mathf.Clamp(3f - next.x, 0f, 3f);
        at = next;
        probe.Count(this);
        if (Beacon.instance != null)
            Beacon.instance.Ping();
        transform.position = at;
        at.y = gap;
    }

    void OnApplicationQuit()
    {
        Debug.Log($""Follower at {at}, {probe.seen} seen"");
    }
}

public class Probe
{
    public int seen;
    public void Count(Follower f) { if (f.transform.position == Vector3.zero) seen++; }
}
"), ("Beacon", @"using ThreadHarmonizerEngine;
using UnityEngine;

public class Beacon : MonoBehaviourMultithreaded
{
    public static Beacon instance;
    int pings;

    void Start() { instance = this; }

    public void Ping()
    {
        pings++;
        transform.position = transform.position + Vector3.right;
    }

    void OnApplicationQuit()
    {
        Debug.Log($""Beacon: {pings} pings, at {transform.position}"");
    }
}
"));
            string expected = Play(project);

            var (ok, changed) = Change(project, true, "Follower");

            Assert.True(ok);
            Assert.Contains(changed, p => p.EndsWith("/Beacon.cs"));
            var parallel = Method(File.ReadAllText(ScriptPath(project, "Follower")), "ParallelUpdate");
            Assert.Contains("Vector3.SmoothDamp(at, new Vector3(3f, 0f, 0f), ref velocity, 0.3f, deltaTime: th_Time_deltaTime)", parallel.ToString());
            Assert.True(OnlyOnMainThread(parallel.DescendantNodes().OfType<IdentifierNameSyntax>().Single(n => n.Identifier.Text == "Count")));
            Assert.False(OnlyOnMainThread(parallel.DescendantNodes().OfType<IdentifierNameSyntax>().Single(n => n.Identifier.Text == "Ping")));
            // A statement that became several (a split declaration, a capture) leaves the next on a line of its own.
            Assert.DoesNotMatch(@"\}\);[ \t]*\S", parallel.ToFullString());
            var ping = Method(File.ReadAllText(ScriptPath(project, "Beacon")), "Ping");
            Assert.All(ping.DescendantNodes().OfType<IdentifierNameSyntax>().Where(n => n.Identifier.Text == "transform"), n => Assert.True(OnlyOnMainThread(n)));
            Assert.Equal(expected, Play(project));
        }

        /// <summary>
        /// A cache stays current after each synchronous write of its receiver; a th_ local set to
        /// default in Update is reset each frame as a field; a loop that hands a value on is not
        /// queued for a property read in an inner while; and each multithreaded class of a file
        /// that the worker calls into is rewritten, not only the first.
        /// </summary>
        [Fact]
        public void CachesResetsLoopsAndCalledClassesStayRightOnTheWorker()
        {
            string project = NewProject(("Stepper", @"using UnityEngine;

public class Stepper : MonoBehaviour
{
    float total;
    int frame;
    int hits;

    void Update()
    {
        int th_pick = default;
        if (++frame % 3 == 0)
            th_pick = frame;
        if (th_pick != 0)
            hits++;
        transform.position = transform.position + Vector3.right;
        total += transform.position.x;
        transform.position = transform.position + Vector3.up;
        total += transform.position.y;
        if (Lamp.instance != null)
            Lamp.instance.Ping();
        if (Bell.instance != null)
            Bell.instance.Ring();
    }

    void OnApplicationQuit()
    {
        Debug.Log($""Stepper: {total} {hits}"");
    }
}
"), ("Booster", @"using UnityEngine;

public class Booster : MonoBehaviour
{
    ParticleSystem[] systems;
    float sum;

    void Start()
    {
        systems = new ParticleSystem[] { gameObject.AddComponent<ParticleSystem>() };
    }

    void Update()
    {
        float lo = 0f, hi = 1f;
        for (int i = 0; i < systems.Length; i++)
        {
            ParticleSystem ps = systems[i];
            (lo, hi) = (hi, lo + hi);
            int n = 0;
            while (n < 2)
            {
                var main = ps.main;
                main.startSpeedMultiplier += 0.5f;
                n++;
            }
        }
        sum += lo + hi;
    }

    void OnApplicationQuit()
    {
        Debug.Log($""Booster: {sum} {systems[0].main.startSpeedMultiplier}"");
    }
}
"), ("Others", @"using ThreadHarmonizerEngine;
using UnityEngine;

public class Lamp : MonoBehaviourMultithreaded
{
    public static Lamp instance;

    void Start() { instance = this; }

    public void Ping() { transform.position = transform.position + Vector3.right; }
}

public class Bell : MonoBehaviourMultithreaded
{
    public static Bell instance;

    void Start() { instance = this; }

    public void Ring() { transform.position = transform.position + Vector3.up; }

    void OnApplicationQuit()
    {
        Debug.Log($""Bell at {transform.position}"");
    }
}
"));
            string expected = Play(project, 10);

            Assert.True(Change(project, true, "Stepper", "Booster").Item1);

            Assert.Equal(expected, Play(project, 10));
        }
    }
}
