using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;
using static ThreadHarmonizer.Tests.EditorTests;
using static ThreadHarmonizer.Tests.OptimizeTests;

namespace ThreadHarmonizer.Tests
{
    /// <summary>
    /// The Optimizer's rewrites and clean-up passes, each seen through `Assets/Optimize Script` on
    /// one script: the output has the expected shape and plays exactly like the input.
    /// </summary>
    public class OptimizerPassTests
    {
        static string Squash(string code) => Regex.Replace(code, @"\s+", "");

        static string Line(string[] played, string name) => played[0].Split('\n').Single(l => l.StartsWith("[Log] " + name + ":"));

        /// <summary>Optimizes the script in a copy of the sample; returns the rewritten code, squashed.</summary>
        static string OptimizeAndPlayTheSame(string name, string code)
        {
            string original = NewProject(), project = NewProject();
            foreach (string folder in new[] { original, project })
                File.WriteAllText(Path.Combine(folder, "Assets", "Scripts", name + ".cs"), code);

            string[] output = Host(project, "menu", "Assets/Optimize Script", "Assets/Scripts/" + name + ".cs");
            Assert.Contains(name + ".cs optimized to Multithreaded script!", output[1]);

            string[] before = Host(original, "play", "10"), after = Host(project, "play", "10");
            Assert.DoesNotContain("[Error]", string.Join("\n", after));
            Assert.DoesNotContain("[Compile]", string.Join("\n", after));
            Assert.Equal(Line(before, name), Line(after, name));
            return Squash(Script(project, name));
        }

        [Fact]
        public void CallsPropertiesAndCreationsReachTheMainThreadThroughCachesReadsAndQueues()
        {
            string code = OptimizeAndPlayTheSame("Probe", @"using UnityEngine;

public class Probe : MonoBehaviour
{
    Transform[] marks;
    GameObject made;
    Vector3 velocity;
    float sum;

    void Start()
    {
        marks = new Transform[2];
        for (int i = 0; i < marks.Length; i++)
            marks[i] = new GameObject(""m"" + i).transform;
    }

    void Update()
    {
        sum += Time.deltaTime;
        if (made == null)
            made = new GameObject(""made"");
        Transform body = GetComponent<Transform>();
        for (int i = 0; i < marks.Length; i++)
            marks[i].name = ""m"" + (i + sum);
        sum += Vector3.SmoothDamp(Vector3.zero, Vector3.one, ref velocity, 0.3f).x;
        sum += body.position.y;
        transform.position = transform.position + Vector3.up;
        sum += transform.position.y;
    }

    void OnApplicationQuit()
    {
        Debug.Log($""Probe: {sum:F2} {marks[1].name} {made.name} {velocity}"");
    }
}
");
            // Reads of `this` and static members become fields that Update refreshes.
            Assert.Contains("voidUpdate(){th_Time_deltaTime=Time.deltaTime;th_transform_position=transform.position;}", code);
            Assert.Contains("sum+=th_Time_deltaTime;", code);
            // Creating a Unity object and calling GetComponent wait for the main thread.
            Assert.Matches(@"if\(made==null\)\{GameObject(\w+)=default;GetFromMainThread\(\(\)=>\{\1=newGameObject\(""made""\);\}\);made=\1;\}", code);
            Assert.Contains("Transformbody=default;GetFromMainThread(()=>{body=GetComponent<Transform>();", code);
            // A property only written is queued; the loop counter and the fields are copied first.
            Assert.Matches(@"\{varcap_marks=marks;varcap_i=i;varcap_sum=sum;EnqueueOnMainThread\(\(\)=>\{cap_marks\[cap_i\]\.name=""m""\+\(cap_i\+cap_sum\);\}\);\}", code);
            // A property also read is written synchronously and its cache refreshed right after.
            Assert.Contains("GetFromMainThread(()=>{transform.position=transform.position+Vector3.up;th_transform_position=transform.position;});sum+=th_transform_position.y;", code);
            // A call that reads Time.deltaTime by itself gets the cache and stays on the worker.
            Assert.Contains("sum+=Vector3.SmoothDamp(Vector3.zero,Vector3.one,refvelocity,0.3f,deltaTime:th_Time_deltaTime).x;", code);
            // A local receiver is read where it is used.
            Assert.Matches(@"Vector3(\w+)=default;GetFromMainThread\(\(\)=>\{\1=body\.position;\}\);sum\+=\1\.y;", code);
        }

        [Fact]
        public void CleanUpPassesReuseFoldSinkMergeAndCollapseGeneratedCode()
        {
            string code = OptimizeAndPlayTheSame("Cleaner", @"using UnityEngine;

public class Cleaner : MonoBehaviour
{
    Transform[] marks;
    float sum;

    void Start()
    {
        marks = new Transform[2];
        for (int i = 0; i < marks.Length; i++)
            marks[i] = new GameObject(""c"" + i).transform;
    }

    void Update()
    {
        Transform body = marks[0];
        sum += body.position.x + body.position.x;
        sum += GetComponent<Transform>().position.y;
        marks[1].position = GetComponent<Transform>().position + Vector3.up;
        for (int i = 0; i < marks.Length; i++)
        {
            marks[i].position = Vector3.right * i;
            marks[marks.Length - 1 - i].position = Vector3.up * i;
        }
        sum += marks[0].position.x;
        transform.position = transform.position + Vector3.up;
        transform.position = transform.position * 2f;
    }

    void OnApplicationQuit()
    {
        Debug.Log($""Cleaner: {sum:F2} {marks[0].position} {marks[1].position} {transform.position}"");
    }
}
");
            // The same property read twice in a row is read once.
            Assert.Matches(@"GetFromMainThread\(\(\)=>\{(\w+)=body\.position;\}\);sum\+=\1\.x\+\1\.x;", code);
            // The second GetComponent folds into the first, and both reads share one call.
            Assert.Matches(@"GetFromMainThread\(\(\)=>\{(\w+)=GetComponent<Transform>\(\);(\w+)=\1\.position;\}\);sum\+=\2\.y;", code);
            // A read only the queued write uses moves into the queued action.
            Assert.Matches(@"EnqueueOnMainThread\(\(\)=>\{(\w+)=GetComponent<Transform>\(\);cap_marks\[1\]\.position=\1\.position\+Vector3\.up;\}\);", code);
            // Neighbouring synchronous writes share one main-thread call.
            Assert.Contains("GetFromMainThread(()=>{transform.position=transform.position+Vector3.up;transform.position=transform.position*2f;});}", code);
            // Two queued writes in the loop share one action and one copy of each variable.
            Assert.Contains("{varcap_marks1=marks;varcap_i=i;EnqueueOnMainThread(()=>{cap_marks1[cap_i].position=Vector3.right*cap_i;" +
                "cap_marks1[cap_marks1.Length-1-cap_i].position=Vector3.up*cap_i;});}", code);
        }

        [Fact]
        public void ForeachSnapshotRefreshesStayInUpdateAndMergeIntoOneLoop()
        {
            string code = OptimizeAndPlayTheSame("Snap", @"using System.Collections.Generic;
using UnityEngine;

public class Snap : MonoBehaviour
{
    List<Transform> items = new List<Transform>();
    List<Vector3> th_items_position;
    List<string> th_items_name;
    float total;

    void Start()
    {
        th_items_position = new List<Vector3>();
        th_items_name = new List<string>(th_items_position.Count);
        for (int i = 0; i < 3; i++)
            items.Add(new GameObject(""s"" + i).transform);
    }

    void Update()
    {
        th_items_position.Clear();
        foreach (var item in items)
            th_items_position.Add(item.position);
        th_items_name.Clear();
        foreach (var other in items)
            th_items_name.Add(other.name);
        total += th_items_position.Count + th_items_name[2].Length;
    }

    void OnApplicationQuit()
    {
        Debug.Log($""Snap: {total}"");
    }
}
");
            Assert.Contains("voidUpdate(){th_items_position.Clear();th_items_name.Clear();foreach(variteminitems){th_items_position.Add(item.position);th_items_name.Add(item.name);}}", code);
            Assert.Contains("voidParallelUpdate(){total+=th_items_position.Count+th_items_name[2].Length;}", code);
        }

        [Fact]
        public void OnlyPrivateFieldsNeverWrittenAfterTheirInitializerAreInlined()
        {
            string code = OptimizeAndPlayTheSame("Fixed", @"using UnityEngine;

public class Fixed : MonoBehaviour
{
    private float step = 0.5f;
    private int level = 1;
    private int bonus = 2;
    private int parsed = 0;
    private int first = 1;
    private int second = 2;
    private float speed = 2f;
    Fixed other;
    float total;

    class Setter
    {
        public void Set(Fixed f) { f.bonus = 3; }
    }

    void Start()
    {
        other = this;
        other.level = 7;
        new Setter().Set(this);
        int.TryParse(""9"", out parsed);
        (first, second) = (4, 5);
    }

    void Update()
    {
        total += step + level + bonus + parsed + first + second + (other?.speed ?? 0f);
    }

    void OnApplicationQuit()
    {
        Debug.Log($""Fixed: {total}"");
    }
}
");
            // Writes through another instance, from a nested class, by out and by deconstruction
            // keep their fields; a read through `?.` keeps its null check.
            Assert.Contains("total+=0.5f+level+bonus+parsed+first+second+((otherisnull?default(float?):2f)??0f);", code);
        }
    }
}
