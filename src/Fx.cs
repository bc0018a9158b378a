using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree;

/// <summary>
/// A cast effect that plays the instant it is called.
///
/// It builds a local copy of the prefab the first time that prefab is
/// asked for, and every effect after that is a copy of the copy. The copy
/// carries no ZNetView and nothing to sync, and the start delays of its
/// particles, its sounds and its lights' fade-ins are all moved forward by
/// the same amount, so the prefab's look is the same and only the wait is
/// gone.
/// </summary>
public static class Fx
{
    static Transform shelf;
    internal static float LastLead;
    static Transform Shelf()
    {
        if (shelf != null) return shelf;
        var go = new GameObject("PT_LocalFxTemplates");
        go.SetActive(false);
        Object.DontDestroyOnLoad(go);
        return shelf = go.transform;
    }

    sealed class Entry
    {
        public GameObject Source; public GameObject Template;
        public int Ready;
        public bool Checked;     // already judged clean, so not worth looking at again
    }

    static readonly Dictionary<int, Entry> templates = new Dictionary<int, Entry>();
    internal static string LastLeadName = "";

    [HarmonyPatch(typeof(ZNetScene), "OnDestroy")]
    static class SceneEnd { static void Postfix() { Clear(); } }

    /// Build or return the finished template. A template is only handed
    /// out from the frame after it was built, and only once it is
    /// confirmed to have no network component under it.
    static GameObject Template(GameObject prefab)
    {
        int id = prefab.GetInstanceID();
        if (templates.TryGetValue(id, out var e))
        {
            if (e.Source == prefab && e.Template != null)
            {
                // A template built this frame is held back until the next one; Ready is the build
                // frame plus one, so a prefab built on frame 100 is first handed out on frame 101.
                if (Time.frameCount < e.Ready) return null;       // built this frame
                // The network check runs once per template; after it passes, Checked skips it on
                // every later call.
                if (e.Checked || Clean(e.Template)) { e.Checked = true; return e.Template; }
            }
            // A stale entry (a different object now under the same id, a destroyed template, or
            // one that failed the check) is destroyed and rebuilt below.
            if (e.Template != null) Object.Destroy(e.Template);
            templates.Remove(id);
        }

        // Set before Instantiate so the copy's ZNetView does not register itself, and cleared in
        // finally so a throwing Instantiate cannot leave it on for the rest of the game.
        ZNetView.m_forceDisableInit = true;
        try
        {
            // Parenting under the inactive shelf keeps the copy from waking up or playing while it
            // serves as a template.
            var copy = Object.Instantiate(prefab, Shelf());
            copy.name = "PT_LocalFx_" + prefab.name;
            // The copy keeps the prefab's sync transform and ZNetView;
            // both are taken off so nothing of it talks to the network.
            foreach (var s in copy.GetComponentsInChildren<ZSyncTransform>(true))
                Object.Destroy(s);
            foreach (var v in copy.GetComponentsInChildren<ZNetView>(true))
                Object.Destroy(v);
            // Delays are shifted once, on the template, so every later copy starts with them
            // already moved.
            Now(copy);
            templates[id] = new Entry { Source = prefab, Template = copy, Ready = Time.frameCount + 1 };
            return null;                                          // this one still waits
        }
        finally { ZNetView.m_forceDisableInit = false; }
    }

    /// A delay moves along with the whole head of an effect, or its
    /// parts stop setting off together - the core and its smoke stop
    /// being one thing.
    static void Now(GameObject copy)
    {
        // lead is the smallest start delay across all particle systems and play-on-awake sounds;
        // MaxValue stays only when there is nothing to measure.
        float lead = float.MaxValue;
        var systems = copy.GetComponentsInChildren<ParticleSystem>(true);
        var sounds = copy.GetComponentsInChildren<ZSFX>(true);
        foreach (var ps in systems) lead = Mathf.Min(lead, Earliest(ps.main.startDelay));
        // Only play-on-awake sounds count toward the lead, but every sound is shifted below so
        // they stay in step with the particles.
        foreach (var sfx in sounds) if (sfx.m_playOnAwake) lead = Mathf.Min(lead, Mathf.Min(sfx.m_minDelay, sfx.m_maxDelay));
        // Under 0.05s there is no wait worth removing, so the copy is left as it is. Example:
        // delays of 0.4, 0.6 and 0.9 give a lead of 0.4, leaving 0, 0.2 and 0.5.
        if (lead == float.MaxValue || lead < 0.05f) return;

        foreach (var ps in systems)
        {
            var m = ps.main;
            m.startDelay = Earlier(m.startDelay, lead);
        }
        foreach (var sfx in sounds)
        {
            sfx.m_minDelay = Mathf.Max(0f, sfx.m_minDelay - lead);
            sfx.m_maxDelay = Mathf.Max(0f, sfx.m_maxDelay - lead);
        }
        // A light's fade-in is shortened by the same lead.
        foreach (var light in copy.GetComponentsInChildren<LightFlicker>(true))
            light.m_fadeInDuration = Mathf.Max(0f, light.m_fadeInDuration - lead);
        LastLead = lead;
        LastLeadName = copy.name;
    }

    /// <summary>
    /// Curve modes have no single earliest value, so they report 0, which drives the lead below
    /// 0.05 and leaves the whole copy unshifted.
    /// </summary>
    static float Earliest(ParticleSystem.MinMaxCurve c) =>
        c.mode == ParticleSystemCurveMode.Constant ? c.constant
        : c.mode == ParticleSystemCurveMode.TwoConstants ? Mathf.Min(c.constantMin, c.constantMax)
        : 0f;

    /// <summary>
    /// Curve modes come back unchanged; each constant is clamped at zero so a delay shorter than
    /// the lead does not go negative.
    /// </summary>
    static ParticleSystem.MinMaxCurve Earlier(ParticleSystem.MinMaxCurve c, float lead)
    {
        if (c.mode == ParticleSystemCurveMode.Constant)
            return new ParticleSystem.MinMaxCurve(Mathf.Max(0f, c.constant - lead));
        if (c.mode == ParticleSystemCurveMode.TwoConstants)
            return new ParticleSystem.MinMaxCurve(Mathf.Max(0f, c.constantMin - lead), Mathf.Max(0f, c.constantMax - lead));
        return c;
    }

    static bool Clean(GameObject t) =>
        t.GetComponentInChildren<ZNetView>(true) == null &&
        t.GetComponentInChildren<ZSyncTransform>(true) == null;

    /// Ask for the prefabs an effect uses long before it fires, so the
    /// copy built by Local() is made by whatever frame calls this - a
    /// wind-up or a fight, say - and not by the cast that needed it to
    /// be late.
    public static void Prewarm(params string[] names)
    {
        // Names the scene does not know are skipped without a message.
        var scene = ZNetScene.instance; if (scene == null || names == null) return;
        foreach (var n in names) { var p = scene.GetPrefab(n); if (p != null) Template(p); }
    }
    public static void Prewarm(System.Collections.Generic.IEnumerable<GameObject> prefabs)
    {
        if (prefabs == null) return;
        foreach (var p in prefabs) if (p != null) Template(p);
    }

    /// Spawn the copy. The first call for a prefab only builds its template
    /// and returns null, so anything fired that frame has to be an effect
    /// that does not need to be heard half a second later.
    public static GameObject Local(GameObject prefab, Vector3 at, Quaternion rot, Transform parent = null)
    {
        if (prefab == null) return null;
        var t = Template(prefab);
        // Null either on the first call for a prefab or during the frame its template was built;
        // the caller gets no effect on that frame.
        if (t == null) return null;

        // A transform, an audio source, a light - none of them syncs, so
        // the effect is only ever seen locally.
        ZNetView.m_forceDisableInit = true;
        GameObject g;
        // The same init guard as the template build; Destroy is deferred, so a template built this
        // frame could still hold network components, which is why those are never handed out.
        try { g = parent != null ? Object.Instantiate(t, at, rot, parent) : Object.Instantiate(t, at, rot); }
        finally { ZNetView.m_forceDisableInit = false; }
        // The spawned copy takes the prefab's plain name, not the "PT_LocalFx_" name of the
        // template.
        g.name = prefab.name;
        return g;
    }

    static void Clear()
    {
        // Runs when the scene is destroyed; the templates die with the shelf, so entries must not
        // outlive it.
        templates.Clear();
        if (shelf != null) Object.Destroy(shelf.gameObject);
        shelf = null;
    }

    // ---- The named cues, one per usage -------------------------------

    public static void RageGain(Player p, bool full)
    {
        if (p == null) return;
        // A full gain plays at strength 1 and a fragment at 0.6.
        WaveFx.Play(full ? WaveFx.Cue.RageMaxGain : WaveFx.Cue.RageFragmentGain,
                    p.GetCenterPoint(), p.transform.forward, full ? 1f : 0.6f);
    }

    public static void Sidestep(Player p)
    {
        if (p != null)
            WaveFx.Play(WaveFx.Cue.Sidestep, p.transform.position + Vector3.up * 0.2f, default(Vector3), 1f);
    }
}
