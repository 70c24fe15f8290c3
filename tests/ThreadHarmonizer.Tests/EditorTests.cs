/*
 * Tests the editor windows and menus in two ways. Most tests start the host program on a fresh
 * copy of the sample project and give it a row of menu, click and search commands. They then check
 * what each command printed and which files the project holds afterwards. The last three tests
 * build ProjectDataWrapper and UnityDataWrapper rows in memory. They check how a folder or class
 * row's switch follows its children and how the shared log set tracks changed items. In that set,
 * an item that returns to its starting value drops out again.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using CodeRewriter;
using ThreadHarmonizerEditor;
using Xunit;

namespace ThreadHarmonizer.Tests
{
    /// <summary>
    /// The editor jobs run as a user runs them: the host program opens a copy of the sample
    /// project and takes menu, click and search commands. Each run is a fresh editor start, as
    /// Unity's domain is, so every run is its own process.
    /// </summary>
    public class EditorTests
    {
        /// <summary>Runs the host on the project; returns what each command printed (index 0: the start).</summary>
        internal static string[] Host(string project, params string[] args)
        {
            // Runs the built host assembly through the dotnet launcher, so every call is a
            // separate process and no static state carries over between calls.
            var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
            // The host's own assembly path, taken from the type the test project references, so
            // the test always launches the build it was compiled against.
            start.ArgumentList.Add(typeof(UnityHost.Program).Assembly.Location);
            start.ArgumentList.Add(project);
            foreach (string arg in args)
                start.ArgumentList.Add(arg);
            using Process process = Process.Start(start);
            // The whole output is read before waiting for the exit; waiting first could stall if
            // the host fills the redirected output pipe and blocks on writing.
            string output = process.StandardOutput.ReadToEnd();
            // Gives the host five minutes; a host that is still running then fails the test.
            Assert.True(process.WaitForExit(300000));
            // A non-zero exit fails the test and shows everything the host printed as the message.
            Assert.True(process.ExitCode == 0, output);
            // Carriage returns go so Windows line ends still match "\n> ", and the leading "\n"
            // lets a prompt at the very start split too; for "start\n> a\n> b" the result is
            // ["\nstart", "a", "b"], so output[1] is the first command's part.
            return ("\n" + output.Replace("\r", "")).Split("\n> ");
        }

        /// <summary>
        /// The Resources folder is where the editor saves the choice files the tests read back,
        /// ProjectRefiner.json and MainThreadAPIs.json.
        /// </summary>
        static string Resource(string project, string file) => File.ReadAllText(Path.Combine(project, "Assets", "ThreadHarmonizer", "Resources", file));

        /// <summary>
        /// The name may hold a space, as "NewScript 1" does, because the file name is not the class
        /// name.
        /// </summary>
        internal static string Script(string project, string name) => File.ReadAllText(Path.Combine(project, "Assets", "Scripts", name + ".cs"));

        [Fact]
        public void OptimizeScriptMenuRewritesTheSelectedBehaviourAndRefusesTheRest()
        {
            // Every test gets its own copy of the sample project in a new temp folder, so files
            // written here never reach another test.
            string project = OptimizeTests.NewProject();
            // A class with no MonoBehaviour base, to reach the refusal.
            File.WriteAllText(Path.Combine(project, "Assets", "Scripts", "Plain.cs"), "public class Plain { public int Twice(int x) => x * 2; }\n");

            // One process takes four runs of the same menu item: no selection, a text resource,
            // the plain class and Mover; their outputs are output[1] to output[4] in that order.
            string[] output = Host(project,
                "menu", "Assets/Optimize Script",
                "menu", "Assets/Optimize Script", "Assets/ThreadHarmonizer/Resources/01-C# Script (Multithreaded)-NewClass.cs.txt",
                "menu", "Assets/Optimize Script", "Assets/Scripts/Plain.cs",
                "menu", "Assets/Optimize Script", "Assets/Scripts/Mover.cs");

            Assert.Contains("No C# assets selected.", output[1]);
            Assert.Contains("01-C# Script (Multithreaded)-NewClass.cs.txt is not a C# file or does not exist.", output[2]);
            Assert.Contains("Plain.cs does NOT inherit from MonoBehaviour!", output[3]);
            Assert.Contains("Mover.cs optimized to Multithreaded script!", output[4]);
            // Only the last run changes a file; the refused ones leave theirs as they were.
            Assert.Contains("public class Mover : MonoBehaviourMultithreaded", Script(project, "Mover"));
        }

        [Fact]
        public void CreateMenuWritesTheTemplateWithTheClassNamedAndItPlays()
        {
            string project = OptimizeTests.NewProject();

            // With a script selected, the new one goes into the script's folder.
            Host(project, "menu", "Assets/Create/C# Script (Multithreaded)", "Assets/Scripts",
                "menu", "Assets/Create/C# Script (Multithreaded)", "Assets/Scripts/Mover.cs");

            // Both creates land in Assets/Scripts, the second because Mover.cs sits there; the
            // name "NewScript" is taken by then, so the second file is "NewScript 1" and its class
            // drops the space.
            string script = Script(project, "NewScript");
            Assert.Contains("public class NewScript : MonoBehaviourMultithreaded", script);
            Assert.Contains("public class NewScript1 : MonoBehaviourMultithreaded", Script(project, "NewScript 1"));
            Assert.Contains("AddFunction(", script);
            // Played in a new process, so the freshly written scripts are part of what the player
            // loads; joining the pieces checks all of the output.
            string played = string.Join("\n", Host(project, "play", "2"));
            Assert.DoesNotContain("[Compile]", played);
            Assert.DoesNotContain("[Error]", played);
        }

        [Fact]
        public void ProjectOptimizerSearchesAndSavesTheChoiceThatTheNextStartShows()
        {
            string project = OptimizeTests.NewProject();
            // A top-level folder named like a nested one that comes first gets a row of its own.
            foreach (var (folder, name) in new[] { ("Scripts/Tools", "Seeker"), ("Tools", "Patrol") })
            {
                // Makes Assets/Scripts/Tools/Seeker.cs and Assets/Tools/Patrol.cs, so a nested
                // Tools folder is met before the top-level one with the same name.
                Directory.CreateDirectory(Path.Combine(project, "Assets", folder));
                File.WriteAllText(Path.Combine(project, "Assets", folder, name + ".cs"), $"using UnityEngine;\npublic class {name} : MonoBehaviour {{ }}\n");
            }

            // Six commands give output[1] to output[6]: open the window, search "orb", clear the
            // search, Clear All, switch Tracker, Save.
            string[] output = Host(project, "menu", "ThreadHarmonizer/Project Optimizer", "search", "orb", "search", "",
                "click", "Clear All", "click", "Tracker", "click", "Save");

            Assert.Contains("[x] Mover", output[1]);
            // Pins the layout: the top-level Tools row unfolded at nine spaces and its Patrol
            // script four spaces deeper, on a row of its own.
            Assert.Matches(@"\n {9}▼ \[x\] Tools\n {13}\[x\] Patrol\n", output[1]);
            // The "orb" search keeps Orbiter and hides Mover.
            Assert.Contains("[x] Orbiter", output[2]);
            Assert.DoesNotContain("Mover", output[2]);
            // After Clear All, clicking Tracker switches only Tracker back on.
            Assert.Contains("[x] Tracker", output[5]);
            Assert.Contains("[ ] Mover", output[5]);
            // Right after Save nothing differs from the file, so the button shows as disabled.
            Assert.Contains("[Save (disabled)]", output[6]);
            // The saved entry keeps its keys in the order "enabled", then "name".
            Assert.Contains("\"enabled\":true,\"name\":\"Tracker\"", Resource(project, "ProjectRefiner.json"));
            // A new host process is a new editor start, so these rows can come only from the saved
            // file.
            string restarted = Host(project, "menu", "ThreadHarmonizer/Project Optimizer")[1];
            Assert.Contains("[ ] Mover", restarted);
            Assert.Contains("[ ] Orbiter", restarted);
            Assert.Contains("[x] Tracker", restarted);
        }

        /// <summary>Orbiter is chosen too but is multithreaded already, so the rewrite leaves it alone.</summary>
        [Fact]
        public void OptimizeRewritesTheChosenScriptsAndRestoreWritesBackOnlyTheChangedOnes()
        {
            string project = OptimizeTests.NewProject();
            // The texts before any change, compared after Restore.
            string mover = Script(project, "Mover"), tracker = Script(project, "Tracker");

            // Seven commands: open, Clear All, Mover, Orbiter, Save, Optimize and Restore;
            // Optimize's output is output[6] and Restore's output[7].
            string[] output = Host(project, "menu", "ThreadHarmonizer/Project Optimizer", "click", "Clear All",
                "click", "Mover", "click", "Orbiter", "click", "Save", "click", "Optimize", "click", "Restore");

            string optimized = output[6];
            Assert.Contains("-- wrote Assets/Scripts/Mover.cs", optimized);
            Assert.DoesNotContain("-- wrote Assets/Scripts/Orbiter.cs", optimized);
            // The header gives a duration in s or ms, with at most one decimal, and a date written
            // as dd.dd.dddd.
            Assert.Matches(@"Action:  Optimization Duration:  \d+(\.\d)? m?s At:  \d\d\.\d\d\.\d{4}", optimized);
            // The changed-scripts list sits between the header and the Optimize button.
            string changed = optimized.Substring(optimized.IndexOf("Action:"), optimized.IndexOf("[Optimize]") - optimized.IndexOf("Action:"));
            // The cut runs from "Action:" to "[Optimize]"; with "Action:" at 100 and "[Optimize]"
            // at 180 it holds the 80 characters between them.
            Assert.Contains("Mover", changed);
            Assert.DoesNotContain("Orbiter", changed);
            Assert.Contains("[Restore]", optimized);
            Assert.Contains("Action:  Restore", output[7]);
            // Restore puts Mover back exactly; Tracker was never chosen and is still as it was.
            Assert.Equal(mover, Script(project, "Mover"));
            Assert.Equal(tracker, Script(project, "Tracker"));
        }

        [Fact]
        public void UnityApiWindowSavesASwitchedOffMemberAndReloadUndoesTheRest()
        {
            string project = OptimizeTests.NewProject();

            // Ten commands give output[1] to output[10]: open, search, unfold Transform, switch
            // position, Save, switch get_position, Reload, then Optimize Mover, search "get_pos"
            // and switch get_position again.
            string[] output = Host(project, "menu", "ThreadHarmonizer/UnityAPI", "search", "position", "click", "Transform",
                "click", "position", "click", "Save", "click", "get_position", "click", "Reload",
                "menu", "Assets/Optimize Script", "Assets/Scripts/Mover.cs", "search", "get_pos", "click", "get_position");

            // At the start the class rows are shown folded with ▶; clicking Transform lists its
            // members.
            Assert.Contains("▶ [x] GameObject", output[1]);
            Assert.Contains("▶ [x] Transform", output[1]);
            Assert.Contains("[x] position", output[3]);
            Assert.Contains("[x] get_position", output[3]);
            Assert.Contains("[ ] position", output[4]);
            // Save writes the switched-off property to the resource file.
            Assert.Contains("{\"enabled\":false,\"name\":\"position\"}", Resource(project, "MainThreadAPIs.json"));
            Assert.Contains("[ ] get_position", output[6]);
            // Reload undoes the unsaved get_position change but keeps position off as saved, so
            // nothing is left to save.
            Assert.Contains("[x] get_position", output[7]);
            Assert.Contains("[ ] position", output[7]);
            Assert.Contains("[Save (disabled)]", output[7]);
            // Mover's Update uses only Transform.position and Time.deltaTime; with position no
            // longer main-thread only, nothing of it has to wait for the main thread.
            Assert.Contains("Mover.cs optimized to Multithreaded script!", output[8]);
            // The optimize runs in the same process after Reload, so it uses the saved choice.
            Assert.DoesNotContain("GetFromMainThread", Script(project, "Mover"));
            // The only match switched off, the class stays on for set_position, which is still on.
            Assert.Contains("▼ [x] Transform", output[10]);
        }

        /// <summary>
        /// The editor start reads both files beside the template: saved flags are kept by name,
        /// scripts, classes and members that the files lack come in switched on.
        /// </summary>
        [Fact]
        public void EditorStartLoadsTheSavedChoicesAndAddsWhatTheFilesLack()
        {
            string project = OptimizeTests.NewProject();
            string resources = Path.Combine(project, "Assets", "ThreadHarmonizer", "Resources");
            // The folder may exist in the sample already; CreateDirectory does nothing then.
            Directory.CreateDirectory(resources);
            // The saved FilePath is not where Mover lies, so Mover staying off shows that the path
            // plays no part in matching.
            File.WriteAllText(Path.Combine(resources, "ProjectRefiner.json"),
                "{\"Scripts\":[{\"FilePath\":\"Assets/Old/Mover.cs\",\"enabled\":false,\"name\":\"Mover\"}]}");
            // The API file names only Transform, with no functions and one property switched off.
            string apis = "{\"Classes\":[{\"ClassInfo\":{\"enabled\":true,\"name\":\"Transform\"},\"Functions\":[],\"Properties\":[{\"enabled\":false,\"name\":\"position\"}]}]}";
            File.WriteAllText(Path.Combine(resources, "MainThreadAPIs.json"), apis);

            // Four commands: Project Optimizer, UnityAPI, search "position", unfold Transform.
            string[] output = Host(project, "menu", "ThreadHarmonizer/Project Optimizer",
                "menu", "ThreadHarmonizer/UnityAPI", "search", "position", "click", "Transform");

            Assert.Contains("[ ] Mover", output[1]);
            Assert.Contains("[x] Orbiter", output[1]);
            // GameObject is not in the file and still comes in switched on.
            Assert.Contains("▶ [x] GameObject", output[2]);
            Assert.Contains("[ ] position", output[4]);
            // get_position is missing from the empty Functions list and comes in switched on.
            Assert.Contains("[x] get_position", output[4]);
            // Loading adds the missing entries in memory only; the file stays byte for byte as
            // written.
            Assert.Equal(apis, Resource(project, "MainThreadAPIs.json"));
        }

        [Fact]
        public void FolderRowIsOnWhileAScriptUnderItIsAndSwitchesTheWholeFolder()
        {
            // The log is shared by every row; it holds the items whose flag now differs from its
            // starting value.
            var log = new HashSet<APIItem>();
            // A folder row: switched on, named Scripts, with no parent.
            var folder = new ProjectDataWrapper(true, "Scripts", null, log);
            var a = new ProjectDataWrapper(new ProjectScriptItem { name = "A", enabled = true }, folder, log);
            var b = new ProjectDataWrapper(new ProjectScriptItem { name = "B", enabled = true }, folder, log);

            // With B still on, the folder stays on.
            a.Enabled = false;
            Assert.True(folder.Enabled);
            b.Enabled = false;
            Assert.False(folder.Enabled);
            // The two scripts and the folder row itself have all left their starting value.
            Assert.Equal(3, log.Count);
            // Switching the folder sets every script under it.
            folder.Enabled = true;
            Assert.True(a.Enabled && b.Enabled);
            // Every item is back where it started, so nothing is left to save.
            Assert.Empty(log);
        }

        [Fact]
        public void FilterKeepsTheFoldersAboveAMatchAndACollapsedFolderHidesItsRows()
        {
            var log = new HashSet<APIItem>();
            var scripts = new ProjectDataWrapper(true, "Scripts", null, log);
            var ai = new ProjectDataWrapper(true, "AI", scripts, log);
            var enemy = new ProjectDataWrapper(new ProjectScriptItem { name = "Enemy", FilePath = "Assets/Scripts/AI/Enemy.cs" }, ai, log);
            var mover = new ProjectDataWrapper(new ProjectScriptItem { name = "Mover", FilePath = "Assets/Scripts/Mover.cs" }, scripts, log);

            // The match ignores case: "ENEMY" finds Enemy, two levels down, so the call reports a
            // match.
            Assert.True(scripts.ApplyFilter("ENEMY"));
            // Both folders above the match stay visible; Mover, with no match, is hidden.
            Assert.True(scripts.Visible && ai.Visible && enemy.Visible);
            Assert.False(mover.Visible);
            // Collapsing the top folder hides every row below it, grandchildren too.
            scripts.Foldout = false;
            Assert.False(ai.Visible || enemy.Visible);
            scripts.Foldout = true;
            // An empty filter shows every row again.
            scripts.ApplyFilter("");
            Assert.True(mover.Visible && enemy.Visible);
            // Rows that no match hid come back once the filter is cleared.
            Assert.False(scripts.ApplyFilter("zzz"));
            scripts.ApplyFilter("");
            Assert.True(mover.Visible && enemy.Visible);
        }

        [Fact]
        public void ClassRowSwitchesItsMembersAndIsOffOnlyWhenAllMembersAre()
        {
            var log = new HashSet<APIItem>();
            var position = new APIItem { name = "position", enabled = true };
            var getPosition = new APIItem { name = "get_position", enabled = true };
            var transform = new UnityClassData { ClassInfo = new APIItem { name = "Transform", enabled = true } };
            transform.Properties.Add(position);
            transform.Functions.Add(getPosition);
            // The class row is built from the class data; each member row takes its item together
            // with the class it belongs to.
            var header = new UnityDataWrapper(transform, log);
            var positionRow = new UnityDataWrapper(position, transform, log);
            var getPositionRow = new UnityDataWrapper(getPosition, transform, log);

            positionRow.Enabled = false;
            // One member is still on, so the class row stays on.
            Assert.True(header.Enabled);
            getPositionRow.Enabled = false;
            Assert.False(header.Enabled);
            positionRow.Enabled = true;
            Assert.True(header.Enabled);
            // position and the class went back to their saved values, so only get_position is unsaved.
            Assert.Equal(new[] { getPosition }, log);
            // Switching the class row sets the flag on every member's item.
            header.Enabled = false;
            Assert.False(position.enabled || getPosition.enabled);
        }
    }
}
