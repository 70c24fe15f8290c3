/*
 * Tests the frame-based worker pool, first through a play of the sample project and then through
 * the static AdvancedThreadPool API. Each pool test calls Initialize, adds Node objects and drives
 * frames with StartFrame and FinishFrame. The test thread serves as the main thread while the pool
 * runs. Every test ends with Dispose, because the pool is static and shared by every test that
 * uses it.
 */
using System.Threading;
using ThreadHarmonizerCore;
using Xunit;

namespace ThreadHarmonizer.Tests
{
    public class EngineTests
    {
        [Fact]
        public void PlayModeRunsTheMultithreadedBehaviourOnWorkers()
        {
            // Twelve frames; Play returns only the [Log] lines, sorted.
            string output = OptimizeTests.Play(OptimizeTests.NewProject(), 12);
            // Each frame a worker reads the position through GetFromMainThread and the write made
            // through EnqueueOnMainThread lands before the next frame reads it.
            Assert.Contains("Orbiter: 12 runs on worker threads", output);
            Assert.Contains("Orbiter: moved 13.42 to (12.00, 6.00, 0.00)", output);
            Assert.Contains("Mover: 12 steps, ended at (0.48, 0.00, 0.24)", output);
        }

        /// <summary>
        /// Each frame is one StartFrame and FinishFrame pair on the calling thread.
        /// </summary>
        static void RunFrames(int frames)
        {
            for (int i = 0; i < frames; i++)
            {
                AdvancedThreadPool.StartFrame();
                AdvancedThreadPool.FinishFrame();
            }
        }

        [Fact]
        public void EveryNodeOfAFrameRunsOnceBeforeFinishFrameReturns()
        {
            AdvancedThreadPool.Initialize(3, 2);
            int runs = 0;
            var nodes = new Node[8];
            for (int i = 0; i < nodes.Length; i++)
            {
                // The short sleep keeps each run busy long enough that several overlap across
                // workers; the count uses Interlocked because workers add to it at once.
                nodes[i] = new Node(() => { Thread.Sleep(1); Interlocked.Increment(ref runs); });
                AdvancedThreadPool.Add(nodes[i]);
            }
            // Adding a node the pool holds already changes nothing.
            AdvancedThreadPool.Add(nodes[0]);

            for (int frame = 1; frame <= 5; frame++)
            {
                RunFrames(1);
                // After frame n the count is 8 × n, 40 after the fifth; counting the duplicate add
                // as well would give 9 × n.
                Assert.Equal(8 * frame, Volatile.Read(ref runs));
            }
            AdvancedThreadPool.Dispose();
        }

        [Fact]
        public void GetFromMainThreadRunsTheActionOnTheMainThreadAndReturnsItsValue()
        {
            Thread main = Thread.CurrentThread;
            AdvancedThreadPool.Initialize(2, 5);
            bool onMain = false, workerSawValue = false;
            AdvancedThreadPool.Add(new Node(() =>
            {
                int value = 0;
                // The worker blocks here until the main thread has run the action, so value is 42
                // when the call returns.
                AdvancedThreadPool.GetFromMainThread(() => { onMain = Thread.CurrentThread == main; value = 42; });
                workerSawValue = value == 42;
            }));
            RunFrames(1);
            Assert.True(onMain);
            Assert.True(workerSawValue);

            // Called on the main thread itself it runs at once.
            bool ran = false;
            // On the main thread nothing has to be queued, so the action has run before the call
            // returns.
            AdvancedThreadPool.GetFromMainThread(() => ran = true);
            Assert.True(ran);
            AdvancedThreadPool.Dispose();
        }

        [Fact]
        public void RemovedDisabledAndResetNodesDoNotRunAndExecuteOnceRunsOnce()
        {
            AdvancedThreadPool.Initialize(2, 5);
            int removed = 0, disabled = 0, kept = 0, once = 0;
            var removedNode = new Node(() => Interlocked.Increment(ref removed));
            var disabledNode = new Node(() => Interlocked.Increment(ref disabled));
            AdvancedThreadPool.Add(removedNode);
            AdvancedThreadPool.Add(disabledNode);
            AdvancedThreadPool.Add(new Node(() => Interlocked.Increment(ref kept)));
            AdvancedThreadPool.Remove(removedNode);
            // Switched off through its field, with no pool call.
            disabledNode.enabled = false;
            AdvancedThreadPool.ExecuteOnce(() => Interlocked.Increment(ref once));

            RunFrames(3);
            // Over three frames the kept node runs three times and the ExecuteOnce action only
            // once.
            Assert.Equal((0, 0, 3, 1), (removed, disabled, kept, once));

            AdvancedThreadPool.ResetMultithreading();
            // After the reset the kept node is not run again: its count stays at three over two
            // more frames.
            RunFrames(2);
            Assert.Equal(3, kept);
            AdvancedThreadPool.Dispose();
        }

        [Fact]
        public void DisposeFreesAWorkerThatWaitsOnTheMainThread()
        {
            AdvancedThreadPool.Initialize(1, 5);
            var asked = new ManualResetEventSlim();
            var returned = new ManualResetEventSlim();
            AdvancedThreadPool.Add(new Node(() =>
            {
                asked.Set();
                AdvancedThreadPool.GetFromMainThread(() => { });
                returned.Set();
            }));
            // The frame starts, but nothing on the main thread serves the request before the quit.
            AdvancedThreadPool.StartFrame();
            // Dispose must come while the worker is inside the node and about to wait.
            Assert.True(asked.Wait(5000));
            AdvancedThreadPool.Dispose();
            // The worker gets past GetFromMainThread after Dispose instead of waiting forever;
            // each wait gives up after five seconds.
            Assert.True(returned.Wait(5000));
        }
    }
}
