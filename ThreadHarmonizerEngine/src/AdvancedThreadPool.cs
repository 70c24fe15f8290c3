using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Debug = UnityEngine.Debug;
namespace ThreadHarmonizerCore
{
    /// <summary>
    /// Runs every enabled node once a frame on a fixed set of worker threads, and serves the
    /// workers' requests for the main thread while the frame runs.
    /// </summary>
    public static class AdvancedThreadPool
    {
        /// <summary>
        /// A piece of work for the main thread; a worker that waits for it holds done.
        /// </summary>
        sealed class MainThreadRequest
        {
            public Action action;
            public ManualResetEventSlim done;
        }

        static readonly object s_lock = new object();
        static List<Node>[] s_buckets = new List<Node>[0];
        static Thread[] s_workers = new Thread[0];
        static SemaphoreSlim[] s_frameStart = new SemaphoreSlim[0];
        static readonly ConcurrentQueue<Action> s_onceQueue = new ConcurrentQueue<Action>();
        static readonly ConcurrentQueue<MainThreadRequest> s_mainQueue = new ConcurrentQueue<MainThreadRequest>();
        // Set by a worker that finished its frame or asked for the main thread.
        static readonly AutoResetEvent s_mainSignal = new AutoResetEvent(false);
        static Thread s_mainThread;
        static int s_pending;
        static bool s_frameRunning;
        static int s_interval;
        static int s_frameCount;
        static volatile bool s_disposed = true;

        /// <summary>
        /// Starts the worker threads. Every interval frames the nodes are spread again over the
        /// threads by their measured cost.
        /// </summary>
        public static void Initialize(int threadCount, int interval)
        {
            Dispose();
            lock (s_lock)
            {
                s_mainThread = Thread.CurrentThread;
                s_interval = Math.Max(1, interval);
                s_frameCount = 0;
                s_frameRunning = false;
                s_disposed = false;
                s_buckets = new List<Node>[threadCount];
                s_workers = new Thread[threadCount];
                s_frameStart = new SemaphoreSlim[threadCount];
                for (int i = 0; i < threadCount; i++)
                {
                    s_buckets[i] = new List<Node>();
                    s_frameStart[i] = new SemaphoreSlim(0);
                    SemaphoreSlim start = s_frameStart[i];
                    List<Node> bucket = s_buckets[i];
                    s_workers[i] = new Thread(() => WorkerLoop(start, bucket)) { IsBackground = true, Name = "ThreadHarmonizer Worker " + i };
                    s_workers[i].Start();
                }
            }
        }

        /// <summary>
        /// Schedules the node on the least loaded thread. A node already in the pool stays where it is.
        /// </summary>
        public static void Add(Node node)
        {
            lock (s_lock)
            {
                if (!node.enabled || s_buckets.Length == 0 || s_buckets.Any(b => b.Contains(node)))
                    return;
                s_buckets.OrderBy(b => b.Sum(n => n.cost)).ThenBy(b => b.Count).First().Add(node);
            }
        }

        public static void Remove(Node node)
        {
            lock (s_lock)
            {
                foreach (List<Node> bucket in s_buckets)
                    bucket.Remove(node);
            }
        }

        /// <summary>
        /// Clears every node of every behaviour from the pool.
        /// </summary>
        public static void ResetMultithreading()
        {
            lock (s_lock)
            {
                foreach (List<Node> bucket in s_buckets)
                    bucket.Clear();
            }
        }

        /// <summary>
        /// Runs the action once on a worker, with the next frame's nodes.
        /// </summary>
        public static void ExecuteOnce(Action action)
        {
            s_onceQueue.Enqueue(action);
        }

        /// <summary>
        /// Queues the action for the main thread and returns at once.
        /// </summary>
        public static void EnqueueOnMainThread(Action action)
        {
            s_mainQueue.Enqueue(new MainThreadRequest { action = action });
            s_mainSignal.Set();
        }

        /// <summary>
        /// Runs the action on the main thread and returns after it ran. On the main thread itself
        /// it runs at once, since waiting there would never end.
        /// </summary>
        public static void GetFromMainThread(Action action)
        {
            if (Thread.CurrentThread == s_mainThread || s_disposed)
            {
                action();
                return;
            }

            var request = new MainThreadRequest { action = action, done = new ManualResetEventSlim(false) };
            s_mainQueue.Enqueue(request);
            s_mainSignal.Set();
            // Dispose frees the waiting worker, so a quit never hangs on a request nobody serves.
            while (!request.done.Wait(50) && !s_disposed)
            {
            }
        }

        /// <summary>
        /// Lets the workers run this frame's nodes, after serving what they asked for since the last frame.
        /// </summary>
        public static void StartFrame()
        {
            RunMainThreadQueue();
            lock (s_lock)
            {
                if (s_disposed || s_frameRunning)
                    return;
                if (++s_frameCount % s_interval == 0)
                    Rebalance();
                s_frameRunning = true;
                s_pending = s_workers.Length;
                foreach (SemaphoreSlim start in s_frameStart)
                    start.Release();
            }
        }

        /// <summary>
        /// Returns once every node of the frame has run, serving the workers' main-thread requests meanwhile.
        /// </summary>
        public static void FinishFrame()
        {
            while (s_frameRunning && !s_disposed && Volatile.Read(ref s_pending) > 0)
            {
                RunMainThreadQueue();
                s_mainSignal.WaitOne(50);
            }
            s_frameRunning = false;
            RunMainThreadQueue();
        }

        /// <summary>
        /// Stops the workers and frees any worker that waits on the main thread.
        /// </summary>
        public static void Dispose()
        {
            Thread[] workers;
            lock (s_lock)
            {
                if (s_disposed)
                    return;
                s_disposed = true;
                workers = s_workers;
                foreach (SemaphoreSlim start in s_frameStart)
                    start.Release();
                while (s_mainQueue.TryDequeue(out MainThreadRequest request))
                    request.done?.Set();
                s_buckets = new List<Node>[0];
                s_workers = new Thread[0];
                s_frameStart = new SemaphoreSlim[0];
            }
            foreach (Thread worker in workers)
                worker.Join(1000);
        }

        static void RunMainThreadQueue()
        {
            while (s_mainQueue.TryDequeue(out MainThreadRequest request))
            {
                try
                {
                    request.action();
                }
                catch (Exception e)
                {
                    Debug.LogError(e);
                }
                finally
                {
                    request.done?.Set();
                }
            }
        }

        static void WorkerLoop(SemaphoreSlim start, List<Node> bucket)
        {
            var watch = new Stopwatch();
            while (true)
            {
                start.Wait();
                if (s_disposed)
                    return;
                Node[] nodes;
                lock (s_lock)
                    nodes = bucket.ToArray();
                foreach (Node node in nodes)
                {
                    if (!node.enabled)
                        continue;
                    watch.Restart();
                    Run(node.GetFunction());
                    node.cost = watch.ElapsedTicks;
                }
                while (s_onceQueue.TryDequeue(out Action action))
                    Run(action);
                Interlocked.Decrement(ref s_pending);
                s_mainSignal.Set();
            }
        }

        static void Run(Action action)
        {
            try
            {
                action();
            }
            catch (Exception e)
            {
                Debug.LogError(e);
            }
        }

        /// <summary>
        /// Spreads the nodes over the threads again, costliest first onto the least loaded thread.
        /// </summary>
        static void Rebalance()
        {
            List<Node> nodes = s_buckets.SelectMany(b => b).OrderByDescending(n => n.cost).ToList();
            long[] loads = new long[s_buckets.Length];
            foreach (List<Node> bucket in s_buckets)
                bucket.Clear();
            foreach (Node node in nodes)
            {
                int least = Array.IndexOf(loads, loads.Min());
                s_buckets[least].Add(node);
                loads[least] += node.cost;
            }
        }
    }
}
