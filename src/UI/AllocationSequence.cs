/*
 * Releases queued node ids one at a time, at least Interval seconds apart. Enqueue adds ids while
 * skipping any already waiting, and TryTake, polled with the current time, hands out the next id
 * once its slot is due.
 */
using System;
using System.Collections.Generic;

namespace PassiveTree.UI {
    internal sealed class AllocationSequence {
        private readonly Queue<string> queue=new Queue<string>();
        private readonly HashSet<string> waiting=new HashSet<string>();
        /// <summary>
        /// The earliest time at which TryTake may release the next id.
        /// </summary>
        private double next;
        public const double Interval=0.12;

        public bool Contains(string id) { return waiting.Contains(id); }
        public int Count { get { return queue.Count; } }

        public void Enqueue(IEnumerable<string> ids,double now) {
            bool idle=queue.Count==0;
            foreach(string id in ids) if(waiting.Add(id))queue.Enqueue(id);
            // A dormant queue must not release several dragged nodes immediately; new nodes join the
            // end of an already running queue instead.
            if(idle)next=Math.Max(next,now);
        }

        public bool TryTake(double now,out string id) {
            id=null;
            // The 1e-7 tolerance keeps rounding from rejecting a poll made exactly at next: after
            // a take at 1.0, a poll at 1.12 still succeeds.
            if(queue.Count==0||now+1e-7<next)return false;
            id=queue.Dequeue();
            waiting.Remove(id);
            next=now+Interval;
            return true;
        }
        public void Clear() { queue.Clear(); waiting.Clear(); next=0; }
    }
}
