/*
 * Measures how long an attack's animation runs in real seconds by replaying it on a hidden copy of
 * the local player's animator. The copy is stepped in fixed slices, and the "Speed" and "Chain"
 * events found in its clips are applied along the way. Interval caches each positive result per
 * animation setup. Measure chooses between chained, random-variant and single-trigger attacks, and
 * Run drives the animator and records in Marks the times at which each chain trigger fired and the
 * attack ended. Whenever the player's controller changes, the probe is rebuilt and the cache
 * cleared, and every Run overwrites Marks.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    /// <summary>Wall-clock length of an attack: its animation clip(s), the speed the swing runs at, and every place it
    /// stops retriggering itself to wait for another press.</summary>
    public static class SwingClips
    {
        /// <summary>
        /// The hidden animator and the controller it was cloned from, compared on each Probe call
        /// to detect a controller change.
        /// </summary>
        private static Animator probe;
        private static RuntimeAnimatorController probedFor;
        /// <summary>
        /// Keyed by "animation|chainLevels|randomAnimations", for example "atk|3|0".
        /// </summary>
        private static readonly Dictionary<string, float> cache = new Dictionary<string, float>();
        private static readonly int AttackTag = Animator.StringToHash("attack");
        /// <summary>
        /// Filled by the latest Run with the elapsed seconds at each chain trigger and at the
        /// attack's end, and cleared at the start of the next Run.
        /// </summary>
        internal static readonly List<float> Marks = new List<float>();
        /// <summary>
        /// One simulated frame is 1/120 s, so Run's 2400-step limit allows 20 seconds of swing.
        /// </summary>
        private const float Step = 1f / 120f;

        /// <summary>The attack's clip length per swing, s. 0 when the clips can't be read.</summary>
        public static float Interval(Attack a)
        {
            if (a == null || string.IsNullOrEmpty(a.m_attackAnimation)) { return 0f; }
            string key = a.m_attackAnimation + "|" + a.m_attackChainLevels + "|" + a.m_attackRandomAnimations;
            if (cache.TryGetValue(key, out float v)) { return v; }
            v = Measure(a);
            // Zero results are not stored, so a measurement that failed, for instance before a
            // player exists, is tried again on the next call.
            if (v > 0f) { cache[key] = v; }
            return v;
        }

        public static void Forget() { cache.Clear(); }

        private static Animator Probe()
        {
            Player player = Player.m_localPlayer;
            Animator source = player != null ? player.GetComponentInChildren<Animator>() : null;
            RuntimeAnimatorController controller = source != null ? source.runtimeAnimatorController : null;
            if (controller == null) { return null; }
            if (probe == null || probedFor != controller)
            {
                if (probe != null) { Object.Destroy(probe.gameObject); }
                // HideAndDontSave and DontDestroyOnLoad keep the probe out of the scene hierarchy
                // and alive across scene loads.
                GameObject go = new GameObject("PoV swing probe") { hideFlags = HideFlags.HideAndDontSave };
                Object.DontDestroyOnLoad(go);
                probe = go.AddComponent<Animator>();
                probe.runtimeAnimatorController = controller;
                probe.avatar = source.avatar;
                // Events are not dispatched to game handlers; Run reads the clips' event lists
                // itself.
                probe.fireEvents = false;
                probe.applyRootMotion = false;
                probe.cullingMode = AnimatorCullingMode.AlwaysAnimate;
                probedFor = controller;
                cache.Clear();
                // The probe stays inactive between measurements; Measure activates it only for the
                // duration of a run.
                go.SetActive(false);
            }
            return probe;
        }

        // Drive the probe the way the game does: an attack with attackChainLevels sends the next trigger of the chain
        // whenever an animation marks itself "Chain", until the attack state is left.
        private static float Measure(Attack a)
        {
            Animator an = Probe();
            if (an == null) { return 0f; }
            HashSet<string> triggers = new HashSet<string>();
            an.gameObject.SetActive(true);
            try
            {
                // Trigger names are collected so that an attack whose trigger is missing yields 0
                // instead of sending a trigger nothing listens to.
                foreach (AnimatorControllerParameter p in an.parameters)
                {
                    if (p.type == AnimatorControllerParameterType.Trigger) { triggers.Add(p.name); }
                }
                string n = a.m_attackAnimation;
                if (a.m_attackChainLevels > 1)
                {
                    // Chain triggers are the animation name plus an index: "atk" with 3 levels
                    // gives "atk0", "atk1", "atk2", and every one must exist.
                    List<string> chain = Enumerable.Range(0, a.m_attackChainLevels).Select(i => n + i).ToList();
                    if (!chain.All(triggers.Contains)) { return 0f; }
                    float sum = Run(an, chain);
                    // The whole chain is run once and the result is averaged per swing, so a 2.4 s
                    // three-step chain gives 0.8 s.
                    return sum > 0f ? sum / chain.Count : 0f;
                }
                // Each existing variant is measured on its own, and the average covers only
                // variants that returned a positive time.
                if (a.m_attackRandomAnimations >= 2)
                {
                    float sum = 0f; int count = 0;
                    for (int i = 0; i < a.m_attackRandomAnimations; i++)
                    {
                        if (!triggers.Contains(n + i)) { continue; }
                        float t = Run(an, new List<string> { n + i });
                        if (t > 0f) { sum += t; count++; }
                    }
                    return count > 0 ? sum / count : 0f;
                }
                return triggers.Contains(n) ? Run(an, new List<string> { n }) : 0f;
            }
            catch (System.Exception e)
            {
                Plugin.Log?.LogWarning("[SwingClips] " + a.m_attackAnimation + ": " + e.Message);
                return 0f;
            }
            finally
            {
                // Runs on every return and on exceptions, so the probe is always left inactive.
                an.gameObject.SetActive(false);
            }
        }

        private static float Run(Animator an, List<string> triggers)
        {
            // Rebind resets the animator, and the zero-length Update applies that reset before the
            // first trigger is sent.
            an.Rebind();
            an.speed = 1f;
            an.Update(0f);
            // Speed scales only the time fed to the animator, while asked counts unscaled seconds,
            // so a "Speed" event of 2 halves the measured time of what follows.
            float speed = 1f;
            Marks.Clear();
            an.SetTrigger(triggers[0]);
            int chain = 0, stateHash = 0;
            float asked = 0f, prev = 0f;
            bool left = false, pending = false;
            for (int i = 0; i < 2400; i++)
            {
                an.Update(Step * speed);
                asked += Step;
                bool inTransition = an.IsInTransition(0);
                AnimatorStateInfo cur = an.GetCurrentAnimatorStateInfo(0);
                AnimatorStateInfo next = inTransition ? an.GetNextAnimatorStateInfo(0) : default;
                // The attack counts as running while the current state, or the state being
                // transitioned into, carries the "attack" tag.
                bool onAttack = cur.tagHash == AttackTag || (inTransition && next.tagHash == AttackTag);
                // Before the attack state has first been reached, the animator gets up to 1 s to
                // enter it; after that the measurement fails with 0.
                if (!left)
                {
                    if (!onAttack)
                    {
                        if (asked <= 1f) { continue; }
                        return 0f;
                    }
                    left = true;
                }
                bool toAttack = inTransition && next.tagHash == AttackTag;
                // During a transition into an attack state, the incoming state and its clips are
                // read so that the new clip's events are not missed.
                AnimatorStateInfo now = toAttack ? next : cur;
                if (now.tagHash == AttackTag)
                {
                    var clips = toAttack ? an.GetNextAnimatorClipInfo(0) : an.GetCurrentAnimatorClipInfo(0);
                    AnimationClip clip = null;
                    float weight = -1f;
                    // Only the clip with the highest blend weight is used for event timing.
                    foreach (AnimatorClipInfo c in clips)
                    {
                        if (c.clip == null || c.weight <= weight) { continue; }
                        clip = c.clip;
                        weight = c.weight;
                    }
                    if (clip != null && clip.length > 0f)
                    {
                        if (now.fullPathHash != stateHash)
                        {
                            stateHash = now.fullPathHash;
                            // On entering a new state, prev is set just below zero so that events
                            // at time 0 fall inside the window (prev, t].
                            prev = -0.0001f;
                        }
                        float t = now.normalizedTime * clip.length;
                        foreach (AnimationEvent e in clip.events)
                        {
                            // Each event fires once, in the step where its time first falls
                            // between the previous and current clip positions.
                            if (e.time <= prev || e.time > t) { continue; }
                            // The clamp keeps a zero or negative speed from freezing the
                            // simulation.
                            if (e.functionName == "Speed") { speed = Mathf.Max(0.0001f, e.floatParameter); }
                            else if (e.functionName == "Chain") { pending = true; }
                        }
                        prev = t;
                    }
                }
                // A "Chain" event sends the next trigger only while triggers remain; the continue
                // skips the end check for that step.
                if (pending && chain + 1 < triggers.Count)
                {
                    chain++;
                    pending = false;
                    Marks.Add(asked);
                    an.SetTrigger(triggers[chain]);
                    continue;
                }
                if (!onAttack)
                {
                    // The attack state has been left after being entered, so the total elapsed
                    // time is the result and is recorded as the final mark.
                    Marks.Add(asked);
                    return asked;
                }
            }
            return 0f;
        }

        internal static string Describe(Attack a)
        {
            if (a == null) { return "-"; }
            // A chain level of 0 is shown as 1, giving text such as "atk x1 = 0.8 s".
            return a.m_attackAnimation + " x" + Mathf.Max(1, a.m_attackChainLevels) + " = " + Interval(a).ToString("0.###") + " s";
        }
    }
}
