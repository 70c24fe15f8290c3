/*
 * Tests Assets/Normalize Script through the host program. One test optimizes and then normalizes
 * the three sample scripts. It parses them, compiles them without the engine assembly, and plays
 * them against an untouched copy. The other writes fixed multithreaded scripts, a plain
 * MonoBehaviour and a plain class, runs Normalize on them, and compares each result with an
 * expected text.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Xunit;
using static ThreadHarmonizer.Tests.EditorTests;
using static ThreadHarmonizer.Tests.OptimizeTests;

namespace ThreadHarmonizer.Tests
{
    /// <summary>Job 3: `Assets/Normalize Script` turns multithreaded scripts back into plain MonoBehaviour ones.</summary>
    public class NormalizeTests
    {
        /// <summary>
        /// Paths as the host takes them, relative to the project folder.
        /// </summary>
        static readonly string[] Scripts = { "Assets/Scripts/Mover.cs", "Assets/Scripts/Tracker.cs", "Assets/Scripts/Orbiter.cs" };

        /// <summary>
        /// Takes out all whitespace, so a comparison ignores layout and line ends: "a {\n b; }"
        /// becomes "a{b;}".
        /// </summary>
        static string Squash(string code) => Regex.Replace(code, @"\s+", "");

        [Fact]
        public void OptimizedThenNormalizedSampleIsPlainAgainAndPlaysTheSame()
        {
            // Two copies: the first is never changed and gives the play output to compare against.
            string original = NewProject(), project = NewProject();

            // One host process: one Optimize run on the three scripts, then one Normalize run on
            // them, giving output[1] and output[2].
            string[] output = Host(project, new[] { "menu", "Assets/Optimize Script" }.Concat(Scripts)
                .Concat(new[] { "menu", "Assets/Normalize Script" }).Concat(Scripts).ToArray());

            Assert.Contains("Orbiter.cs reversed to normal script!", output[2]);
            // Parsed into syntax trees so they can be compiled below.
            var trees = Scripts.Select(s => CSharpSyntaxTree.ParseText(File.ReadAllText(Path.Combine(project, s)))).ToList();
            foreach (string text in trees.Select(t => t.ToString()))
            {
                // The \s after MonoBehaviour makes MonoBehaviourMultithreaded fail the match.
                Assert.Matches(@"class \w+ : MonoBehaviour\s", text);
                Assert.DoesNotMatch(@"ThreadHarmonizerEngine|th_|AddFunction|EnqueueOn|GetFromMainThread|ExecuteFunctionOnce|Multithreading|RemoveFunction", text);
            }

            // The stand-in alone, with no engine, is enough to build them.
            var references = ((string)AppContext.GetData("TRUSTED_PLATFORM_ASSEMBLIES")).Split(Path.PathSeparator)
                .Where(p => !p.EndsWith("ThreadHarmonizerEngine.dll")).Append(typeof(UnityEngine.MonoBehaviour).Assembly.Location)
                .Distinct().Select(p => MetadataReference.CreateFromFile(p));
            // Compiled against the runtime's platform assemblies minus the engine assembly, plus
            // the UnityEngine assembly the tests reference; any leftover use of the engine shows
            // up as an error.
            var errors = CSharpCompilation.Create("Normalized", trees, references, new CSharpCompilationOptions(OutputKind.DynamicallyLinkedLibrary))
                .GetDiagnostics().Where(d => d.Severity == DiagnosticSeverity.Error);
            Assert.Empty(errors);

            // Orbit runs on the main thread now, so only its worker-run count may differ.
            static string Results(string played) => Regex.Replace(played, @"\d+ runs on worker threads", "runs");
            // Both copies play 30 frames; index 0, the part before any prompt, holds the play
            // output.
            Assert.Equal(Results(Host(original, "play", "30")[0]), Results(Host(project, "play", "30")[0]));
        }

        /// <summary>
        /// Covers each harmonizer call: AddFunction with ParallelUpdate, a named method, an empty
        /// method and a lambda, EnqueueOnWorker, ExecuteFunctionOnce, GetFromMainThread and
        /// EnqueueOnMainThread. It also queues RemoveFunction and ResetMultithreading inside a
        /// lambda, and keeps a th_ cache that Update refreshes.
        /// </summary>
        const string Multithreaded = @"using ThreadHarmonizerEngine;
using UnityEngine;

public class Rules : MonoBehaviourMultithreaded
{
    private float th_Time_deltaTime;
    float total;

    void Update()
    {
        th_Time_deltaTime = Time.deltaTime;
        total += 1f;
    }

    void Start()
    {
        AddFunction(ParallelUpdate);
        AddFunction(Count);
        AddFunction(Idle);
        AddFunction(() => total *= 2f);
        EnqueueOnWorker(Warm);
        ExecuteFunctionOnce(() => { total = 0f; });
    }

    void ParallelUpdate()
    {
        Vector3 ret_prop = default;
        GetFromMainThread(() =>
        {
            ret_prop = transform.position;
        });
        EnqueueOnMainThread(() => transform.position = ret_prop + Vector3.up * th_Time_deltaTime);
        if (total > 3f)
        {
            EnqueueOnMainThread(() => { Debug.Log(th_Time_deltaTime); RemoveFunction(Count); ResetMultithreading(); });
        }
    }

    void Count() { total += th_Time_deltaTime; }

    void Idle() { }

    void Warm() { total = 1f; }

    void OnEnable()
    {
        EnableMultithreading();
    }

    void OnDisable()
    {
        DisableMultithreading();
    }
}
";

        /// <summary>
        /// Traced from Rules: Update keeps total += 1f first, then ParallelUpdate's body with its
        /// wrappers opened and th_Time_deltaTime read as Time.deltaTime. Count() and the lambda's
        /// total *= 2f follow. The queued log keeps only Debug.Log. Idle is gone from both the
        /// calls and the class. Warm and the ExecuteFunctionOnce body move into Start.
        /// </summary>
        const string Normal = @"using UnityEngine;

public class Rules : MonoBehaviour
{
    float total;

    void Update()
    {
        total += 1f;
        Vector3 ret_prop = default;
        ret_prop = transform.position;
        transform.position = ret_prop + Vector3.up * Time.deltaTime;
        if (total > 3f)
        {
            Debug.Log(Time.deltaTime);
        }
        Count();
        total *= 2f;
    }

    void Start()
    {
        Warm();
        total = 0f;
    }

    void Count() { total += Time.deltaTime; }

    void Warm() { total = 1f; }
}
";

        /// <summary>Harmonizer calls that are expression bodies, embedded statements or in a switch section.</summary>
        const string Embedded = @"using ThreadHarmonizerEngine;
using UnityEngine;

public class Pulse : MonoBehaviourMultithreaded
{
    int beats, frame;

    void Start() => AddFunction(Beat);
    void OnEnable() => EnableMultithreading();
    void OnDisable() => DisableMultithreading();

    void Update()
    {
        frame++;
        if (frame == 15)
            RemoveFunction(Beat);
        else if (frame == 20) ResetMultithreading();
        switch (frame)
        {
            case 5:
                EnqueueOnMainThread(() => Debug.Log(beats));
                break;
        }
    }

    void Beat() { beats++; }
}
";

        /// <summary>
        /// A dropped call that was the body of an if or else becomes an empty block, so the if
        /// stays valid. The expression-bodied Start, OnEnable and OnDisable go entirely, and the
        /// log queued in the switch section runs in place.
        /// </summary>
        const string EmbeddedNormal = @"using UnityEngine;

public class Pulse : MonoBehaviour
{
    int beats, frame;

    void Update()
    {
        frame++;
        if (frame == 15) { }
        else if (frame == 20) { }
        switch (frame)
        {
            case 5:
                Debug.Log(beats);
                break;
        }
        Beat();
    }

    void Beat() { beats++; }
}
";

        /// <summary>
        /// ParallelUpdate's statements end Update, other added functions are called after them,
        /// handed-over functions run in place, the other harmonizer calls, the th_ cache and the
        /// emptied methods go; a plain MonoBehaviour stays as it was and a plain class is refused.
        /// </summary>
        [Fact]
        public void NormalizeMovesUnwrapsRemovesAndInlines()
        {
            string project = NewProject();
            string scripts = Path.Combine(project, "Assets", "Scripts");
            // Three inputs: the full multithreaded case, the expression-bodied and embedded case,
            // and a class with no MonoBehaviour base.
            File.WriteAllText(Path.Combine(scripts, "Rules.cs"), Multithreaded);
            File.WriteAllText(Path.Combine(scripts, "Pulse.cs"), Embedded);
            File.WriteAllText(Path.Combine(scripts, "Plain.cs"), "public class Plain { public int Twice(int x) => x * 2; }\n");
            // A plain MonoBehaviour with an empty method and a constant-like field, both of which
            // the Normalize passes would otherwise take away.
            const string still = "using UnityEngine;\n\npublic class Still : MonoBehaviour\n{\n    int limit = 3;\n    void Start() { }\n    void Update() { Debug.Log(limit); }\n}\n";
            File.WriteAllText(Path.Combine(scripts, "Still.cs"), still);

            // The first run takes three files together into output[1]; the plain class goes alone
            // into output[2].
            string[] output = Host(project,
                "menu", "Assets/Normalize Script", "Assets/Scripts/Rules.cs", "Assets/Scripts/Still.cs", "Assets/Scripts/Pulse.cs",
                "menu", "Assets/Normalize Script", "Assets/Scripts/Plain.cs");

            // Compared with whitespace squashed, so only the code has to match, not its layout.
            Assert.Equal(Squash(Normal), Squash(Script(project, "Rules")));
            Assert.Equal(Squash(EmbeddedNormal), Squash(Script(project, "Pulse")));
            Assert.Contains("Still.cs reversed to normal script!", output[1]);
            // Compared exactly, not squashed: the file is left byte for byte as it was.
            Assert.Equal(still, Script(project, "Still"));
            Assert.Contains("Plain.cs does NOT inherit from MonoBehaviour!", output[2]);
        }
    }
}
