using System;
using System.Collections.Generic;
using ThreadHarmonizerCore;
using UnityEngine;
namespace ThreadHarmonizerEngine
{
    /// <summary>
    /// A MonoBehaviour that allows the execution of multithreaded functions.
    /// </summary>
    public class MonoBehaviourMultithreaded : MonoBehaviour
    {
        // Makes sure the manager exists before the first scene loads.
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void LoadManager()
        {
            // Runs before any scene object wakes, so the pool is already initialized when a
            // derived behaviour calls AddFunction.
            ThreadHarmonizerManager.AutoInit();
        }
        /// <summary>
        /// The list of functions that will be executed in this behaviour.
        /// </summary>
        readonly List<Node> functionList = new List<Node>();

        /// <summary>
        /// This method adds a function to the thread pool and also registers it in the functionList.
        /// </summary>
        /// <param name="func">The function to add. This function will be executed on a separate thread from Unity's thread.</param>
        protected void AddFunction(Action func)
        {
            // Create a new node with the function 
            Node node = new Node(func);
            // Add it to the pool
            AdvancedThreadPool.Add(node);
            // and also to the function list
            functionList.Add(node);
        }

        /// <summary>
        /// This method will execute a function only once from a multithreaded context.
        /// </summary>
        /// <param name="function">The function to be executed once.</param>
        protected void EnqueueOnWorker(Action function)
        {
            // Self management
            AdvancedThreadPool.ExecuteOnce(function);
        }

        /// <summary>
        /// Legacy alias. Kept temporarily to avoid breaking in old scripts.
        /// </summary>
        [Obsolete("Use EnqueueOnWorker instead.")]
        protected void ExecuteFunctionOnce(Action function)
        {
            // Behaves exactly like EnqueueOnWorker; the function is not tracked in functionList,
            // so RemoveFunction and the enable or disable calls cannot affect it.
            EnqueueOnWorker(function);
        }

        /// <summary>
        /// This method will remove a function from the thread pool schedule.
        /// </summary>
        /// <param name="func">The function to remove.</param>
        protected void RemoveFunction(Action func)
        {
            // Grab the node from the function list
            Node foundNode = null;
            // Matches by delegate equality, so only the first node wrapping an equal delegate is
            // removed; duplicates added earlier stay scheduled.
            foreach (Node item in functionList)
            {
                if (item.GetFunction() == func)
                {
                    foundNode = item;
                    break;
                }
            }
            // Null check
            if (foundNode == null)
            {
                // A function that was never added, or was already removed, is ignored.
                return;
            }

            // Disable this node
            foundNode.enabled = false;

            // Remove it from the pool.
            AdvancedThreadPool.Remove(foundNode);

            // Remove it from the list.
            functionList.Remove(foundNode);
        }

        /// <summary>
        /// Enables the multithreading loop.
        /// </summary>
        protected void EnableMultithreading()
        {
            // Loop through every node in this instance
            foreach (Node item in functionList)
            {
                // Enables it
                item.enabled = true;
                // Readds it to the pool.
                AdvancedThreadPool.Add(item);
            }
        }

        /// <summary>
        /// Disables the multithreading loop.
        /// </summary>
        protected void DisableMultithreading()
        {
            // Loop throug every node in this instance
            foreach (Node item in functionList)
            {
                // If its already disabled, skip it to avoid the 
                // remove call
                if (!item.enabled)
                {
                    // Without this skip, a second disable would call Remove on nodes the pool no
                    // longer holds.
                    continue;
                }

                // Disables it
                item.enabled = false;
                // Remove it from the pool
                AdvancedThreadPool.Remove(item);
            }
        }

        /// <summary>
        /// Resets the multithreading configuration.
        /// </summary>
        protected void ResetMultithreading()
        {
            // This acts on the shared pool, not only on this behaviour's nodes, so every derived
            // behaviour is affected.
            AdvancedThreadPool.ResetMultithreading();
        }

        /// <summary>
        /// Add a function to be executed from the main thread. 
        /// Said function can be executed by the startframe if possible,
        /// or by either the middle or finalframe.
        /// </summary>
        /// <param name="function">The function to be executed.</param>
        protected void GetFromMainThread(Action function)
        {
            // The pool chooses which frame stage runs the function; the summary above lists
            // startframe, middle or finalframe.
            AdvancedThreadPool.GetFromMainThread(function);
        }

        /// <summary>
        /// Hands the function to the pool's main-thread queue; unlike GetFromMainThread it names no
        /// frame stage.
        /// </summary>
        protected void EnqueueOnMainThread(Action function)
        {
            AdvancedThreadPool.EnqueueOnMainThread(function);
        }
    }
}
