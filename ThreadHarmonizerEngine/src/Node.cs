using System;
namespace ThreadHarmonizerCore
{
    /// <summary>
    /// A function scheduled on the pool, with the cost the pool measured for it.
    /// </summary>
    public class Node
    {
        readonly Action function;

        /// <summary>
        /// A disabled node stays in its behaviour's list but is skipped by the workers.
        /// </summary>
        public volatile bool enabled = true;

        /// <summary>
        /// Ticks of the last run, read when the pool rebalances its threads.
        /// </summary>
        internal long cost;

        public Node(Action function)
        {
            this.function = function;
        }

        public Action GetFunction()
        {
            return function;
        }
    }
}
