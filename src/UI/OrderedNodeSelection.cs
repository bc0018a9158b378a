/*
 * Holds a set of node ids that remembers insertion order: the HashSet answers membership and
 * rejects duplicates, while the list enumerates ids in the order they were added.
 */
using System.Collections;
using System.Collections.Generic;

namespace PassiveTree.UI {
    internal sealed class OrderedNodeSelection:IEnumerable<string> {
        private readonly HashSet<string> ids=new HashSet<string>();
        private readonly List<string> order=new List<string>();

        public int Count { get { return order.Count; } }
        public bool Contains(string id) { return ids.Contains(id); }
        public bool Add(string id) { if(!ids.Add(id))return false; order.Add(id); return true; }
        /// <summary>
        /// The list removal is a linear scan, reached only when the id was actually present.
        /// </summary>
        public bool Remove(string id) { if(!ids.Remove(id))return false; order.Remove(id); return true; }
        public void Clear() { ids.Clear(); order.Clear(); }
        public IEnumerator<string> GetEnumerator() { return order.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }
}
