// Stand-in for the Unity editor's start and main loop: opens a project folder, runs the editor
// assemblies' [InitializeOnLoad] / [InitializeOnLoadMethod] code and pumps EditorApplication.update,
// delayCall and SynchronizationContext posts on the main thread.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using UnityEditor;

namespace UnityHost
{
    public static class EditorHost
    {
        /// <summary>The editor assemblies whose load hooks the editor start runs.</summary>
        static readonly string[] s_editorAssemblies = { "CodeRewriter", "ThreadHarmonizerEditor" };

        /// <summary>Like Unity's: posts queue up and run on the main thread when the editor pumps.</summary>
        sealed class EditorSynchronizationContext : SynchronizationContext
        {
            internal readonly ConcurrentQueue<(SendOrPostCallback, object)> queue = new ConcurrentQueue<(SendOrPostCallback, object)>();

            public override void Post(SendOrPostCallback d, object state) => queue.Enqueue((d, state));

            public override void Send(SendOrPostCallback d, object state)
            {
                if (Thread.CurrentThread.ManagedThreadId == s_mainThreadId)
                {
                    d(state);
                    return;
                }
                using var done = new ManualResetEventSlim();
                Post(_ => { try { d(state); } finally { done.Set(); } }, null);
                done.Wait();
            }

            public override SynchronizationContext CreateCopy() => this;

            // An async void method (a menu or a button handler) counts as running until it returns.
            internal int operations;
            public override void OperationStarted() => Interlocked.Increment(ref operations);
            public override void OperationCompleted() => Interlocked.Decrement(ref operations);
        }

        static readonly EditorSynchronizationContext s_context = new EditorSynchronizationContext();
        static int s_mainThreadId;

        public static string ProjectDir { get; private set; }

        /// <summary>Whether an async void handler started on the main thread has not returned yet.</summary>
        public static bool Busy => Volatile.Read(ref s_context.operations) > 0;

        /// <summary>Opens the project as the editor does and pumps until its start work is done.</summary>
        public static void Open(string projectDir)
        {
            ProjectDir = Path.GetFullPath(projectDir);
            Directory.SetCurrentDirectory(ProjectDir);
            s_mainThreadId = Thread.CurrentThread.ManagedThreadId;
            SynchronizationContext.SetSynchronizationContext(s_context);

            var assemblies = new List<Assembly>();
            foreach (string name in s_editorAssemblies)
            {
                Assembly assembly = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == name);
                try { assembly ??= Assembly.Load(name); }
                catch (FileNotFoundException) { }
                if (assembly != null)
                    assemblies.Add(assembly);
            }

            // Unity runs every [InitializeOnLoad] static constructor before the [InitializeOnLoadMethod] methods.
            var types = assemblies.SelectMany(a => a.GetTypes()).ToList();
            foreach (Type type in types.Where(t => t.IsDefined(typeof(InitializeOnLoadAttribute), false)))
                Run(() => RuntimeHelpers.RunClassConstructor(type.TypeHandle));
            foreach (MethodInfo method in types.SelectMany(t => t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                         .Where(m => m.IsDefined(typeof(InitializeOnLoadMethodAttribute), false)))
                Run(() => method.Invoke(null, null));

            WaitUntilIdle();
        }

        /// <summary>
        /// One editor tick: update, then the delayCall list (taken and cleared before it runs, so
        /// calls added meanwhile wait for the next tick), then the queued posts.
        /// Returns whether a delayCall or a post ran.
        /// </summary>
        public static bool Pump()
        {
            bool ran = false;
            Invoke(EditorApplication.update);

            // Taken in one step: a worker may add to the list while the main thread clears it.
            EditorApplication.CallbackFunction delayed = Interlocked.Exchange(ref EditorApplication.delayCall, null);
            if (delayed != null)
            {
                ran = true;
                Invoke(delayed);
            }

            int count = s_context.queue.Count;
            for (int i = 0; i < count && s_context.queue.TryDequeue(out var post); i++)
            {
                ran = true;
                Run(() => post.Item1(post.Item2));
            }
            UnityEngine.UIElements.ListView.LayOutPending();
            return ran;
        }

        /// <summary>Pumps until a few ticks in a row find nothing to run.</summary>
        public static void WaitUntilIdle(int timeoutMs = 60000)
        {
            var clock = Stopwatch.StartNew();
            for (int idle = 0; idle < 3; idle = Pump() ? 0 : idle + 1)
            {
                if (clock.ElapsedMilliseconds > timeoutMs)
                    throw new TimeoutException("the editor did not become idle");
                Thread.Sleep(1);
            }
        }

        /// <summary>Pumps until the task is complete, then until idle; rethrows what it threw.</summary>
        public static void RunUntil(Task task, int timeoutMs = 180000)
        {
            var clock = Stopwatch.StartNew();
            while (!task.IsCompleted)
            {
                if (clock.ElapsedMilliseconds > timeoutMs)
                    throw new TimeoutException("the editor task did not complete");
                if (!Pump())
                    Thread.Sleep(1);
            }
            WaitUntilIdle();
            task.GetAwaiter().GetResult();
        }

        public static T RunUntil<T>(Task<T> task, int timeoutMs = 180000)
        {
            RunUntil((Task)task, timeoutMs);
            return task.Result;
        }

        static void Invoke(EditorApplication.CallbackFunction callbacks)
        {
            if (callbacks == null)
                return;
            foreach (EditorApplication.CallbackFunction callback in callbacks.GetInvocationList())
                Run(() => callback());
        }

        /// <summary>Unity logs what a callback throws and goes on with the next one.</summary>
        static void Run(Action action)
        {
            try { action(); }
            catch (Exception e) { UnityEngine.Debug.LogError(e); }
        }
    }
}
