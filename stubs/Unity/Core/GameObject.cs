// Stand-in for the Unity engine: GameObject, Component, Behaviour and the component lookups.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum SendMessageOptions { RequireReceiver, DontRequireReceiver }
    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

    public sealed class GameObject : Object
    {
        internal List<Component> m_components = new List<Component>();
        internal bool m_active = true;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, Type.EmptyTypes) { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            AddComponent(typeof(Transform));
            foreach (var t in components) AddComponent(t);
        }

        public Transform transform => m_components.Count > 0 ? (Transform)m_components[0] : null;
        public GameObject gameObject => this;
        public int layer { get; set; }
        /// <summary>
        /// Any string can be set or compared as a tag here, whereas Unity rejects a tag that is not
        /// defined in the project.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        public bool isStatic { get; set; }
        /// <summary>
        /// This stub gives the active scene, not the scene the object belongs to as Unity does.
        /// </summary>
        public SceneManagement.Scene scene => SceneManagement.SceneManager.GetActiveScene();
        public bool activeSelf => m_active;
        public bool activeInHierarchy => m_active && !m_destroyed && (transform?.parent == null || transform.parent.gameObject.activeInHierarchy);
        public bool CompareTag(string tag) => this.tag == tag;

        public void SetActive(bool value)
        {
            if (m_active == value) return;
            var before = Behaviours().Where(b => b.isActiveAndEnabled).ToList();
            m_active = value;
            if (value) AwakeTree();
            else foreach (var b in before) b.CallOff();
        }

        internal IEnumerable<Behaviour> Behaviours() => transform.SelfAndBelow().SelectMany(t => t.gameObject.m_components.OfType<Behaviour>()).ToList();

        internal void AwakeTree()
        {
            foreach (var t in transform.SelfAndBelow().ToList())
            {
                if (!t.gameObject.activeInHierarchy) continue;
                foreach (var c in t.gameObject.m_components.ToList()) c.Wake();
            }
        }

        public Component AddComponent(Type componentType)
        {
            if (componentType == typeof(Transform) || componentType == typeof(RectTransform))
            {
                var old = transform;
                if (old != null && old.GetType() == componentType) return old;
                var nt = (Transform)Activator.CreateInstance(componentType, true);
                nt.m_gameObject = this;
                if (old != null) { nt.TakeFrom(old); m_components[0] = nt; old.m_destroyed = true; s_all.Remove(old); }
                else m_components.Add(nt);
                return nt;
            }
            foreach (RequireComponent r in componentType.GetCustomAttributes(typeof(RequireComponent), true))
                foreach (var t in new[] { r.m_Type0, r.m_Type1, r.m_Type2 })
                    if (t != null && !t.IsAbstract && GetComponent(t) == null) AddComponent(t);
            var c = (Component)Activator.CreateInstance(componentType, true);
            c.m_gameObject = this;
            m_components.Add(c);
            if (activeInHierarchy) c.Wake();
            return c;
        }
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component GetComponent(Type type) => m_components.FirstOrDefault(c => Alive(c) && type.IsInstanceOfType(c));
        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(string type) => m_components.FirstOrDefault(c => Alive(c) && c.GetType().Name == type);
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null; }
        public bool TryGetComponent(Type type, out Component component) { component = GetComponent(type); return component != null; }
        public Component[] GetComponents(Type type) => m_components.Where(c => Alive(c) && type.IsInstanceOfType(c)).ToArray();
        public T[] GetComponents<T>() => GetComponents(typeof(T)).Cast<T>().ToArray();
        public void GetComponents<T>(List<T> results) { results.Clear(); results.AddRange(GetComponents<T>()); }
        public void GetComponents(Type type, List<Component> results) { results.Clear(); results.AddRange(GetComponents(type)); }

        public Component[] GetComponentsInChildren(Type type, bool includeInactive = false) =>
            transform.SelfAndBelow().Where(t => includeInactive || t.gameObject.activeInHierarchy).SelectMany(t => t.gameObject.GetComponents(type)).ToArray();
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => GetComponentsInChildren(typeof(T), includeInactive).Cast<T>().ToArray();
        public void GetComponentsInChildren<T>(List<T> results) => GetComponentsInChildren(false, results);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) { results.Clear(); results.AddRange(GetComponentsInChildren<T>(includeInactive)); }
        public Component GetComponentInChildren(Type type, bool includeInactive = false) => GetComponentsInChildren(type, includeInactive).FirstOrDefault();
        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => (T)(object)GetComponentInChildren(typeof(T), includeInactive);

        public Component[] GetComponentsInParent(Type type, bool includeInactive = false)
        {
            var r = new List<Component>();
            for (var t = transform; t != null; t = t.parent)
                if (includeInactive || t.gameObject.activeInHierarchy) r.AddRange(t.gameObject.GetComponents(type));
            return r.ToArray();
        }
        public T[] GetComponentsInParent<T>() => GetComponentsInParent<T>(false);
        public T[] GetComponentsInParent<T>(bool includeInactive) => GetComponentsInParent(typeof(T), includeInactive).Cast<T>().ToArray();
        public void GetComponentsInParent<T>(bool includeInactive, List<T> results) { results.Clear(); results.AddRange(GetComponentsInParent<T>(includeInactive)); }
        public Component GetComponentInParent(Type type, bool includeInactive = false) => GetComponentsInParent(type, includeInactive).FirstOrDefault();
        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) => (T)(object)GetComponentInParent(typeof(T), includeInactive);

        public void SendMessage(string methodName, object value = null, SendMessageOptions options = SendMessageOptions.RequireReceiver)
        {
            // options is ignored, so a missing receiver goes unreported, whereas Unity reports an
            // error when RequireReceiver finds no such method.
            foreach (var c in m_components.OfType<MonoBehaviour>().ToList()) Runtime.Call(c, methodName, value);
        }
        public void SendMessage(string methodName, SendMessageOptions options) => SendMessage(methodName, null, options);
        public void BroadcastMessage(string methodName, object parameter = null, SendMessageOptions options = SendMessageOptions.RequireReceiver)
        {
            foreach (var t in transform.SelfAndBelow().ToList()) t.gameObject.SendMessage(methodName, parameter, options);
        }

        /// <summary>
        /// The name is matched as a whole, whereas Unity also accepts a path with '/' to search
        /// down the hierarchy.
        /// </summary>
        public static GameObject Find(string name) => Live(typeof(GameObject), false).Cast<GameObject>().FirstOrDefault(g => g.name == name);
        public static GameObject FindWithTag(string tag) => FindGameObjectWithTag(tag);
        public static GameObject FindGameObjectWithTag(string tag) => FindGameObjectsWithTag(tag).FirstOrDefault();
        public static GameObject[] FindGameObjectsWithTag(string tag) => Live(typeof(GameObject), false).Cast<GameObject>().Where(g => g.tag == tag).ToArray();
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var g = new GameObject(type.ToString());
            // This stub assigns no mesh and adds no collider, whereas Unity's primitive comes with
            // the matching mesh and a collider.
            g.AddComponent<MeshFilter>(); g.AddComponent<MeshRenderer>();
            return g;
        }

        internal override void MarkDestroyed()
        {
            if (m_destroyed) return;
            foreach (var b in Behaviours().Where(b => b.isActiveAndEnabled).ToList()) b.CallOff();
            foreach (var t in transform.SelfAndBelow().ToList())
                foreach (var c in t.gameObject.m_components.ToList())
                {
                    if (c is MonoBehaviour mb && mb.m_awoken) Runtime.Call(mb, "OnDestroy");
                    c.m_destroyed = true; s_all.Remove(c);
                    if (!ReferenceEquals(t, transform)) { t.gameObject.m_destroyed = true; s_all.Remove(t.gameObject); }
                }
            transform.DetachFromParent();
            base.MarkDestroyed();
        }

        internal override Object CloneObject(Transform parent)
        {
            var g = (GameObject)base.CloneObject(parent);
            g.m_components = new List<Component>();
            foreach (var c in m_components)
            {
                var cc = (Component)c.CloneObject(null);
                cc.m_gameObject = g;
                if (cc is MonoBehaviour mb) mb.ResetRuntime();
                g.m_components.Add(cc);
            }
            var t = g.transform;
            t.m_children = new List<Transform>();
            t.m_parent = null;
            if (parent != null) t.SetParent(parent, false);
            foreach (var ch in transform.m_children) ch.gameObject.CloneObject(t);
            return g;
        }
    }

    public class Component : Object
    {
        internal GameObject m_gameObject;
        internal bool m_awoken;
        public GameObject gameObject => m_gameObject;
        public Transform transform => m_gameObject?.transform;
        public override string name { get => m_gameObject?.name ?? ""; set { if (m_gameObject != null) m_gameObject.name = value; } }
        public string tag { get => m_gameObject?.tag; set => m_gameObject.tag = value; }
        public bool CompareTag(string tag) => m_gameObject != null && m_gameObject.tag == tag;

        internal virtual void Wake() { m_awoken = true; }

        public Component GetComponent(Type type) => m_gameObject.GetComponent(type);
        public T GetComponent<T>() => m_gameObject.GetComponent<T>();
        public Component GetComponent(string type) => m_gameObject.GetComponent(type);
        public bool TryGetComponent<T>(out T component) => m_gameObject.TryGetComponent(out component);
        public bool TryGetComponent(Type type, out Component component) => m_gameObject.TryGetComponent(type, out component);
        public Component[] GetComponents(Type type) => m_gameObject.GetComponents(type);
        public T[] GetComponents<T>() => m_gameObject.GetComponents<T>();
        public void GetComponents<T>(List<T> results) => m_gameObject.GetComponents(results);
        public Component GetComponentInChildren(Type t, bool includeInactive = false) => m_gameObject.GetComponentInChildren(t, includeInactive);
        public T GetComponentInChildren<T>() => m_gameObject.GetComponentInChildren<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => m_gameObject.GetComponentInChildren<T>(includeInactive);
        public Component[] GetComponentsInChildren(Type t, bool includeInactive = false) => m_gameObject.GetComponentsInChildren(t, includeInactive);
        public T[] GetComponentsInChildren<T>() => m_gameObject.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => m_gameObject.GetComponentsInChildren<T>(includeInactive);
        public void GetComponentsInChildren<T>(List<T> results) => m_gameObject.GetComponentsInChildren(results);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) => m_gameObject.GetComponentsInChildren(includeInactive, results);
        public Component GetComponentInParent(Type t, bool includeInactive = false) => m_gameObject.GetComponentInParent(t, includeInactive);
        public T GetComponentInParent<T>() => m_gameObject.GetComponentInParent<T>();
        public T GetComponentInParent<T>(bool includeInactive) => m_gameObject.GetComponentInParent<T>(includeInactive);
        public T[] GetComponentsInParent<T>() => m_gameObject.GetComponentsInParent<T>();
        public T[] GetComponentsInParent<T>(bool includeInactive) => m_gameObject.GetComponentsInParent<T>(includeInactive);
        public void GetComponentsInParent<T>(bool includeInactive, List<T> results) => m_gameObject.GetComponentsInParent(includeInactive, results);
        public void SendMessage(string methodName, object value = null, SendMessageOptions options = SendMessageOptions.RequireReceiver) => m_gameObject.SendMessage(methodName, value, options);
        public void BroadcastMessage(string methodName, object parameter = null, SendMessageOptions options = SendMessageOptions.RequireReceiver) => m_gameObject.BroadcastMessage(methodName, parameter, options);

        internal override void MarkDestroyed()
        {
            if (m_destroyed) return;
            if (this is Transform) { m_gameObject?.MarkDestroyed(); return; }
            if (this is Behaviour b && b.isActiveAndEnabled) b.CallOff();
            if (this is MonoBehaviour mb && mb.m_awoken) Runtime.Call(mb, "OnDestroy");
            m_gameObject?.m_components.Remove(this);
            base.MarkDestroyed();
        }
    }

    public class Behaviour : Component
    {
        bool m_enabled = true;
        public bool enabled
        {
            get => m_enabled;
            set
            {
                if (m_enabled == value) return;
                bool was = isActiveAndEnabled;
                m_enabled = value;
                if (!was && isActiveAndEnabled) Wake();
                else if (was && !isActiveAndEnabled) CallOff();
            }
        }
        public bool isActiveAndEnabled => m_enabled && !m_destroyed && m_gameObject != null && m_gameObject.activeInHierarchy;
        internal virtual void CallOff() { }
    }
}
