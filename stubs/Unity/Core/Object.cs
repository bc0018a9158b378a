// Stand-in for the Unity engine: Object, the root of all engine objects (names, ids, Instantiate, Destroy, Find).
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }
    public enum FindObjectsSortMode { None, InstanceID }
    public enum FindObjectsInactive { Exclude, Include }

    public class Object
    {
        static int s_nextId = 1;
        internal static readonly List<Object> s_all = new List<Object>();
        internal bool m_destroyed;
        int m_id;
        string m_name = "";

        public Object() { m_id = s_nextId++; s_all.Add(this); }

        public virtual string name { get => m_name; set => m_name = value ?? ""; }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => m_id;
        public override int GetHashCode() => m_id;
        public override bool Equals(object other) => other is Object o ? this == o : other == null && !Alive(this);
        public override string ToString() => name + " (" + GetType().FullName + ")";

        internal static bool Alive(Object o) => (object)o != null && !o.m_destroyed;
        public static implicit operator bool(Object o) => Alive(o);
        public static bool operator ==(Object a, Object b)
        {
            bool an = !Alive(a), bn = !Alive(b);
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);

        internal virtual void MarkDestroyed()
        {
            if (m_destroyed) return;
            m_destroyed = true;
            s_all.Remove(this);
        }
        internal virtual Object CloneObject(Transform parent)
        {
            var c = (Object)MemberwiseClone();
            c.m_id = s_nextId++;
            c.m_destroyed = false;
            s_all.Add(c);
            return c;
        }

        /// <summary>
        /// Destruction takes effect at once here, so the object reads as null right after the call.
        /// Unity delays Destroy until after the current Update loop.
        /// </summary>
        public static void Destroy(Object obj) { if (Alive(obj)) obj.MarkDestroyed(); }
        public static void Destroy(Object obj, float t) { if (t <= 0f) Destroy(obj); else if (Alive(obj)) Runtime.s_later.Add((obj, Time.time + t)); }
        public static void DestroyImmediate(Object obj) => Destroy(obj);
        /// <summary>
        /// allowDestroyingAssets is ignored here. Unity refuses to destroy an asset unless it is
        /// true.
        /// </summary>
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets) => Destroy(obj);
        /// <summary>
        /// Does nothing in this stub, which has no scene loading. Unity moves the object to a scene
        /// that survives scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        static T Clone<T>(T original, Transform parent) where T : Object
        {
            if (!Alive(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            var src = original is Component comp ? comp.gameObject : original as GameObject;
            if (src != null)
            {
                var go = (GameObject)src.CloneObject(parent);
                go.name = src.name + "(Clone)";
                var map = new Dictionary<Object, Object>();
                Pair(src, go, map);
                foreach (var t in go.transform.SelfAndBelow().ToList())
                    foreach (var part in t.gameObject.m_components) if (!(part is Transform)) Remap(part, map);
                go.AwakeTree();
                return original is Component c ? (T)(Object)go.m_components[src.m_components.IndexOf(c)] : (T)(Object)go;
            }
            var r = (T)original.CloneObject(parent);
            r.name = original.name + "(Clone)";
            return r;
        }
        // As the engine does, a copy's references to objects inside the copied hierarchy point at
        // their copies.
        static void Pair(GameObject a, GameObject b, Dictionary<Object, Object> map)
        {
            map[a] = b;
            for (int i = 0; i < a.m_components.Count && i < b.m_components.Count; i++) map[a.m_components[i]] = b.m_components[i];
            var ac = a.transform.m_children; var bc = b.transform.m_children;
            for (int i = 0; i < ac.Count && i < bc.Count; i++) Pair(ac[i].gameObject, bc[i].gameObject, map);
        }

        static void Remap(Component c, Dictionary<Object, Object> map)
        {
            const System.Reflection.BindingFlags all = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public
                | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.DeclaredOnly;
            for (var t = c.GetType(); t != null && t != typeof(Component) && t != typeof(Object); t = t.BaseType)
                foreach (var f in t.GetFields(all))
                {
                    if (f.IsInitOnly) continue;
                    var v = f.GetValue(c);
                    if (v is Object o) { if (map.TryGetValue(o, out var n)) f.SetValue(c, n); }
                    else if (v is System.Collections.IList list && !(v is string) && list.Cast<object>().Any(x => x is Object e && map.ContainsKey(e)))
                    {
                        var copy = v is Array arr ? (System.Collections.IList)arr.Clone() : (System.Collections.IList)Activator.CreateInstance(v.GetType(), list);
                        for (int i = 0; i < copy.Count; i++) if (copy[i] is Object e && map.TryGetValue(e, out var n)) copy[i] = n;
                        f.SetValue(c, copy);
                    }
                }
        }

        static T Place<T>(T r, Vector3 position, Quaternion rotation) where T : Object
        {
            var t = r is GameObject g ? g.transform : (r as Component)?.transform;
            if (t != null) { t.position = position; t.rotation = rotation; }
            return r;
        }
        public static T Instantiate<T>(T original) where T : Object => Clone(original, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => Clone(original, parent);
        /// <summary>
        /// worldPositionStays is ignored here. In Unity it decides whether the copy keeps its world
        /// position or its local one under the parent.
        /// </summary>
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => Clone(original, parent);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => Place(Clone(original, null), position, rotation);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => Place(Clone(original, parent), position, rotation);
        public static Object Instantiate(Object original) => Clone(original, null);
        public static Object Instantiate(Object original, Transform parent) => Clone(original, parent);
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation) => Place(Clone(original, null), position, rotation);

        internal static IEnumerable<Object> Live(Type type, bool includeInactive)
        {
            foreach (var o in s_all.ToArray())
            {
                if (o.m_destroyed || !type.IsInstanceOfType(o)) continue;
                if (!includeInactive)
                {
                    if (o is Component c && (c.gameObject == null || !c.gameObject.activeInHierarchy)) continue;
                    if (o is GameObject g && !g.activeInHierarchy) continue;
                }
                yield return o;
            }
        }
        public static T FindObjectOfType<T>() where T : Object => (T)Live(typeof(T), false).FirstOrDefault();
        public static T FindObjectOfType<T>(bool includeInactive) where T : Object => (T)Live(typeof(T), includeInactive).FirstOrDefault();
        public static Object FindObjectOfType(Type type) => Live(type, false).FirstOrDefault();
        public static T[] FindObjectsOfType<T>() where T : Object => Live(typeof(T), false).Cast<T>().ToArray();
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object => Live(typeof(T), includeInactive).Cast<T>().ToArray();
        public static Object[] FindObjectsOfType(Type type) => Live(type, false).ToArray();
        public static Object[] FindObjectsOfType(Type type, bool includeInactive) => Live(type, includeInactive).ToArray();
        public static T FindFirstObjectByType<T>() where T : Object => FindObjectOfType<T>();
        public static T FindAnyObjectByType<T>() where T : Object => FindObjectOfType<T>();
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => FindObjectsOfType<T>();
        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object => FindObjectsOfType<T>(findObjectsInactive == FindObjectsInactive.Include);
        public static Object[] FindObjectsByType(Type type, FindObjectsSortMode sortMode) => FindObjectsOfType(type);
    }
}
