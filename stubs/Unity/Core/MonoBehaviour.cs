// Stand-in for the Unity engine: MonoBehaviour with its messages, coroutines and Invoke, and the frame loop (Stub.Frame).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class MonoBehaviour : Behaviour
    {
        internal bool m_started, m_on;
        public bool useGUILayout { get; set; } = true;

        internal void ResetRuntime() { m_awoken = false; m_started = false; m_on = false; }

        internal override void Wake()
        {
            if (!m_awoken) { m_awoken = true; Runtime.Call(this, "Awake"); }
            if (!m_on && isActiveAndEnabled) { m_on = true; Runtime.Call(this, "OnEnable"); }
        }
        internal override void CallOff()
        {
            if (!m_on) return;
            m_on = false;
            Runtime.Call(this, "OnDisable");
            // Disabling the behaviour here also drops all of its coroutines. In Unity, disabling a
            // MonoBehaviour leaves its coroutines running; only deactivating its GameObject or
            // destroying it stops them.
            Runtime.s_coroutines.RemoveAll(c => c.m_owner == this);
        }

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            var c = new Coroutine { m_owner = this, m_routine = routine };
            c.m_stack.Push(routine);
            Runtime.s_coroutines.Add(c);
            c.Step();
            return c;
        }
        public Coroutine StartCoroutine(string methodName) => StartCoroutine(methodName, null);
        public Coroutine StartCoroutine(string methodName, object value) => StartCoroutine((IEnumerator)Runtime.Call(this, methodName, value));
        public void StopCoroutine(Coroutine routine) { if (routine != null) { routine.m_done = true; Runtime.s_coroutines.Remove(routine); } }
        public void StopCoroutine(IEnumerator routine) { foreach (var c in Runtime.s_coroutines.Where(c => c.m_owner == this && c.m_routine == routine).ToList()) StopCoroutine(c); }
        /// <summary>
        /// Stopping by method name does nothing in this stub. Unity stops the coroutines this
        /// behaviour started under that name.
        /// </summary>
        public void StopCoroutine(string methodName) { }
        public void StopAllCoroutines() { foreach (var c in Runtime.s_coroutines.Where(c => c.m_owner == this).ToList()) StopCoroutine(c); }

        public void Invoke(string methodName, float time) => Runtime.s_invokes.Add(new Runtime.Invocation { m_owner = this, m_method = methodName, m_at = Time.time + time, m_repeat = -1 });
        public void InvokeRepeating(string methodName, float time, float repeatRate) => Runtime.s_invokes.Add(new Runtime.Invocation { m_owner = this, m_method = methodName, m_at = Time.time + time, m_repeat = repeatRate });
        public void CancelInvoke() => Runtime.s_invokes.RemoveAll(i => i.m_owner == this);
        public void CancelInvoke(string methodName) => Runtime.s_invokes.RemoveAll(i => i.m_owner == this && i.m_method == methodName);
        public bool IsInvoking() => Runtime.s_invokes.Any(i => i.m_owner == this);
        public bool IsInvoking(string methodName) => Runtime.s_invokes.Any(i => i.m_owner == this && i.m_method == methodName);

        public static void print(object message) => Debug.Log(message);
    }

    public class YieldInstruction { }
    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour m_owner;
        internal IEnumerator m_routine;
        internal readonly Stack<IEnumerator> m_stack = new Stack<IEnumerator>();
        internal object m_wait;
        internal bool m_done;
        internal int m_frame = -1;

        bool Waiting()
        {
            switch (m_wait)
            {
                case WaitForSeconds w: return Time.time < w.m_until;
                case WaitForSecondsRealtime w: return Time.realtimeSinceStartup < w.m_until;
                case CustomYieldInstruction cy: return cy.keepWaiting;
                case Coroutine c: return !c.m_done;
                default: return false;
            }
        }

        internal void Step()
        {
            if (m_done || m_frame == Time.frameCount || Waiting()) return;
            m_frame = Time.frameCount;
            m_wait = null;
            while (m_stack.Count > 0)
            {
                var top = m_stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); m_done = true; Runtime.s_coroutines.Remove(this); return; }
                if (m_done) return;
                if (!more) { m_stack.Pop(); continue; }
                var cur = top.Current;
                if (cur is IEnumerator inner) { m_stack.Push(inner); continue; }
                if (cur is WaitForSeconds ws) ws.m_until = Time.time + ws.m_seconds;
                if (cur is WaitForSecondsRealtime wr) wr.m_until = Time.realtimeSinceStartup + wr.waitTime;
                m_wait = cur;
                return;
            }
            m_done = true;
            Runtime.s_coroutines.Remove(this);
        }
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal float m_seconds, m_until;
        public WaitForSeconds(float seconds) { m_seconds = seconds; }
    }
    /// <summary>
    /// Yielding this resumes the coroutine on the next frame's coroutine pass in this stub, not at
    /// the end of the current frame as in Unity.
    /// </summary>
    public sealed class WaitForEndOfFrame : YieldInstruction { }
    /// <summary>
    /// This also resumes on the next frame's coroutine pass, because Frame runs no fixed-update
    /// step to wait for.
    /// </summary>
    public sealed class WaitForFixedUpdate : YieldInstruction { }
    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public void Reset() { }
    }
    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        internal float m_until;
        public float waitTime { get; set; }
        public WaitForSecondsRealtime(float time) { waitTime = time; m_until = Time.realtimeSinceStartup + time; }
        public override bool keepWaiting => Time.realtimeSinceStartup < m_until;
    }
    public sealed class WaitUntil : CustomYieldInstruction
    {
        readonly Func<bool> m_p;
        public WaitUntil(Func<bool> predicate) { m_p = predicate; }
        public override bool keepWaiting => !m_p();
    }
    public sealed class WaitWhile : CustomYieldInstruction
    {
        readonly Func<bool> m_p;
        public WaitWhile(Func<bool> predicate) { m_p = predicate; }
        public override bool keepWaiting => m_p();
    }

    internal static class Runtime
    {
        internal class Invocation { public MonoBehaviour m_owner; public string m_method; public float m_at, m_repeat; }
        internal static readonly List<Coroutine> s_coroutines = new List<Coroutine>();
        internal static readonly List<Invocation> s_invokes = new List<Invocation>();
        internal static readonly List<(Object, float)> s_later = new List<(Object, float)>();

        static readonly Dictionary<(Type, string, bool), MethodInfo> s_found = new Dictionary<(Type, string, bool), MethodInfo>();
        internal static MethodInfo Find(Type type, string name, bool withArg)
        {
            if (s_found.TryGetValue((type, name, withArg), out var m)) return m;
            for (var t = type; t != null && m == null && t != typeof(MonoBehaviour); t = t.BaseType)
                m = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                     .Where(x => x.Name == name && x.GetParameters().Length <= (withArg ? 1 : 0)).OrderByDescending(x => x.GetParameters().Length).FirstOrDefault();
            return s_found[(type, name, withArg)] = m;
        }
        internal static object Call(MonoBehaviour target, string name, object arg = null)
        {
            var m = Find(target.GetType(), name, arg != null);
            if (m == null) return null;
            try { return m.Invoke(target, m.GetParameters().Length == 1 ? new[] { arg } : null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); return null; }
        }
    }

    public static class Stub
    {
        // Set by Application.Quit: the game is ending, so the frame loop that drives it stops.
        public static bool Quitting;

        // Only behaviours whose type has the frame's message take part: the rest do nothing in it.
        static bool Has(MonoBehaviour b, string message) => Runtime.Find(b.GetType(), message, false) != null;
        static IEnumerable<MonoBehaviour> Running(Func<MonoBehaviour, bool> which) => Object.s_all.OfType<MonoBehaviour>().Where(b => which(b) && b.isActiveAndEnabled).ToList();

        /// <summary>
        /// Unlike Unity's player loop, a frame here sends only the Start, Update and LateUpdate
        /// messages, so FixedUpdate and OnGUI are never called.
        /// </summary>
        public static void Frame(float dt = 1f / 60f, params KeyCode[] held)
        {
            Time.Advance(dt);
            Input.SetHeld(held);
            foreach (var b in Running(x => !x.m_started && (Has(x, "Start") || Has(x, "Update") || Has(x, "LateUpdate"))))
                if (!b.m_started && b.isActiveAndEnabled) { b.m_started = true; if (Runtime.Call(b, "Start") is IEnumerator e) b.StartCoroutine(e); }
            foreach (var b in Running(x => x.m_started && Has(x, "Update"))) if (b.isActiveAndEnabled && b.m_started) Runtime.Call(b, "Update");
            foreach (var i in Runtime.s_invokes.ToList())
            {
                if (!Object.Alive(i.m_owner)) { Runtime.s_invokes.Remove(i); continue; }
                if (Time.time < i.m_at || !i.m_owner.isActiveAndEnabled) continue;
                if (i.m_repeat < 0) Runtime.s_invokes.Remove(i); else i.m_at += Mathf.Max(i.m_repeat, 1e-4f);
                Runtime.Call(i.m_owner, i.m_method);
            }
            foreach (var c in Runtime.s_coroutines.ToList())
            {
                if (!Object.Alive(c.m_owner) || !c.m_owner.gameObject.activeInHierarchy) { Runtime.s_coroutines.Remove(c); continue; }
                c.Step();
            }
            foreach (var b in Running(x => x.m_started && Has(x, "LateUpdate"))) if (b.isActiveAndEnabled && b.m_started) Runtime.Call(b, "LateUpdate");
            foreach (var d in Runtime.s_later.ToList()) if (Time.time >= d.Item2) { Runtime.s_later.Remove(d); Object.Destroy(d.Item1); }
        }
    }
}
