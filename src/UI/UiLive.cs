using System.Collections.Generic;
using UnityEngine;

namespace PassiveTree.UI
{
    // Shortcuts own pointers to scene objects the engine may discard without telling us. Unity's
    // C# wrapper deliberately reports a discarded Object as missing, so comparing the wrapper is
    // the supported check; testing whether its InstanceID is zero is not.
    internal static class UiLive
    {
        /// <summary>
        /// True only if every part is still alive; an empty list gives true.
        /// </summary>
        public static bool Whole(params Object[] parts)
        {
            foreach (Object part in parts)
            {
                if (part == null)
                {
                    return false;
                }
            }
            return true;
        }

        public static void Prune<T>(List<T> list) where T : Object
        {
            // Unity's overloaded == also removes entries whose object was destroyed.
            list.RemoveAll(o => o == null);
        }

        /// <summary>
        /// Keys are gathered first because a Dictionary cannot be changed while it is enumerated.
        /// </summary>
        public static void Prune<K, V>(Dictionary<K, V> map)
        {
            dead.Clear();
            foreach (KeyValuePair<K, V> pair in map)
            {
                if (Dead(pair.Key) || Dead(pair.Value))
                {
                    dead.Add(pair.Key);
                }
            }
            foreach (object key in dead)
            {
                map.Remove((K)key);
            }
            dead.Clear();
        }

        /// <summary>
        /// Dead only for a real reference to a destroyed Object; plain null values and non-Object
        /// types are kept.
        /// </summary>
        private static bool Dead(object o)
        {
            var obj = o as Object;
            return (object)obj != null && obj == null;
        }

        /// <summary>
        /// Shared scratch list, so Prune is not reentrant and is for the main thread only.
        /// </summary>
        private static readonly List<object> dead = new List<object>();
    }
}
