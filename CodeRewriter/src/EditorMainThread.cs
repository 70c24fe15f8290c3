/*
 * Runs work on the Unity editor's main thread for code that may be on other threads. Because of
 * InitializeOnLoad, the static constructor runs when the editor loads scripts; it records the main
 * thread's id and hooks Pump into EditorApplication.update. Calls made off the main thread enqueue
 * a closure and get back a task, and the closure completes that task when Pump runs it on a later
 * editor update. Calls already on the main thread run inline.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using UnityEditor;

namespace CodeRewriter
{
    [InitializeOnLoad]
    public static class EditorMainThread
    {
        private static int _mainThreadId;
        private static readonly ConcurrentQueue<Action> _queue = new();

        static EditorMainThread()
        {
            // IsMainThread compares against this id, so it must be captured on the main thread
            // before any other member is used.
            _mainThreadId = Thread.CurrentThread.ManagedThreadId;
            EditorApplication.update += Pump;
        }

        private static void Pump()
        {
            // Drains until empty, so closures enqueued while pumping also run in this same update.
            while (_queue.TryDequeue(out var action))
            {
                action();
            }
        }

        public static bool IsMainThread =>
            Thread.CurrentThread.ManagedThreadId == _mainThreadId;

        public static Task SwitchToMainThread()
        {
            if (IsMainThread) return Task.CompletedTask;

            var tcs = new TaskCompletionSource<object>();
            _queue.Enqueue(() => tcs.TrySetResult(null));
            return tcs.Task;
        }

        public static Task<T> Run<T>(Func<T> func)
        {
            // Runs synchronously here, so an exception reaches the caller directly instead of
            // faulting the returned task.
            if (IsMainThread)
                return Task.FromResult(func());

            var tcs = new TaskCompletionSource<T>();
            _queue.Enqueue(() =>
            {
                try
                {
                    var result = func();
                    tcs.TrySetResult(result);
                }
                catch (Exception ex)
                {
                    // The failure becomes a faulted task for the awaiting caller and does not
                    // escape Pump.
                    tcs.TrySetException(ex);
                }
            });
            return tcs.Task;
        }

        public static Task Run(Action action)
        {
            if (IsMainThread)
            {
                action();
                return Task.CompletedTask;
            }

            var tcs = new TaskCompletionSource<object>();
            _queue.Enqueue(() =>
            {
                try
                {
                    action();
                    tcs.TrySetResult(null);
                }
                catch (Exception ex)
                {
                    tcs.TrySetException(ex);
                }
            });
            return tcs.Task;
        }
    }
}
