/*
 * Shows two looping effects on characters: a fire jet from a player's torch, and a small flame
 * over a struck character's head. Breath sends the on/off state through a routed RPC. Its handler,
 * ShowBreath, finds the player by ZDOID and adds or removes a BreathJet component. That component
 * builds the jet and follows the player's aim each frame until it is destroyed. HeadFlame adds or
 * extends a HeadFlameLook component, which destroys itself when its time runs out. The RPC handler
 * is registered lazily, both at player spawn and before each send, once per RPC instance.
 */
using HarmonyLib;
using UnityEngine;

namespace PassiveTree.Gems;

/// <summary>The hand skills' effects: the <see cref="BreathJet"/> fire jet and the flame-touched
/// glow.</summary>
public static class HandSkillsFx
{
    private const string Jet = "fx_fenring_flames";
    private const string Loop = "sfx_fire_loop";
    private const string Flame = "fx_fenring_burning_hand";

    // Fire Breath. Turning the jet on or off goes to every peer by RPC.
    private const string BreathRpc = "PT_TorchBreath";
    /// <summary>
    /// Holds the RPC instance that already has the handler, so the handler is registered once per
    /// instance and registered again when a new instance replaces it.
    /// </summary>
    private static ZRoutedRpc breathOn;

    private static void BreathRegister()
    {
        if (ZRoutedRpc.instance == null || breathOn == ZRoutedRpc.instance)
            return;
        ZRoutedRpc.instance.Register<ZDOID, bool>(BreathRpc,
            (_, who, on) => ShowBreath(who, on));
        breathOn = ZRoutedRpc.instance;
    }

    public static void Breath(Player p, ItemDrop.ItemData torch, bool on)
    {
        if (p == null) return;
        BreathRegister();
        // With an RPC instance present, the effect is shown only through the registered handler;
        // ShowBreath is called directly only when there is no instance.
        if (ZRoutedRpc.instance != null)
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, BreathRpc,
                p.GetZDOID(), on);
        else
            ShowBreath(p.GetZDOID(), on);
    }

    private static void ShowBreath(ZDOID who, bool on)
    {
        // Headless processes, and moments without a scene, show nothing; the on/off state is not
        // stored anywhere, so a later call must repeat it.
        if (Env.Headless || ZNetScene.instance == null) return;
        var go = ZNetScene.instance.FindInstance(who);
        var p = go != null ? go.GetComponent<Player>() : null;
        if (p == null) return;
        var jet = p.GetComponent<BreathJet>();
        // Repeated on calls keep the single existing jet; off destroys the component, whose
        // OnDestroy removes the jet and restores the torch flame.
        if (on) { if (jet == null) p.gameObject.AddComponent<BreathJet>(); }
        else if (jet != null) Object.Destroy(jet);
    }

    /// <summary>The player's active breath jet, if any.</summary>
    internal static BreathJet JetOf(Player p)
        => p != null ? p.GetComponent<BreathJet>() : null;

    /// <summary>Keeps a flame over the character's head for at least the given seconds.</summary>
    public static void HeadFlame(Character c, float seconds)
    {
        if (c == null || Env.Headless || seconds <= 0f) return;
        var look = c.GetComponent<HeadFlameLook>();
        if (look == null) look = c.gameObject.AddComponent<HeadFlameLook>();
        // Hits only lengthen the flame: with Until at 10 and the time at 8, two seconds keeps
        // Until at 10, while five seconds moves it to 13.
        look.Until = Mathf.Max(look.Until, Time.time + seconds);
    }

    // ---------------------------------------------------------------
    // Fire Breath - a looping fire jet at the torch's tip, aimed along
    // the player's look direction, with a quieter fire loop on it.
    // ---------------------------------------------------------------
    public sealed class BreathJet : MonoBehaviour
    {
        /// <summary>
        /// The jet's reach, set once when the jet is built, from the range tunable times the blast
        /// range factor, or times 1 when HandSkills.S is null.
        /// </summary>
        public float Reach;
        /// <summary>
        /// Each torch particle system whose size was doubled, paired with its size multiplier
        /// before doubling, kept so OnDestroy can restore it.
        /// </summary>
        private readonly System.Collections.Generic.List<(ParticleSystem ps, float mul)> doubled = new();

        private Player p;
        private GameObject jet, loop;
        private ItemDrop.ItemData torch;

        private void Awake() { p = GetComponent<Player>(); }

        private ItemDrop.ItemData Torch()
        {
            if (p == null) return null;
            if (HandSkills.IsTorch(p.m_rightItem)) return p.m_rightItem;
            if (HandSkills.IsTorch(p.m_leftItem)) return p.m_leftItem;
            return null;
        }

        private void Update()
        {
            if (p == null) { Destroy(this); return; }
            // Searched each frame until a torch is found in either hand, right hand first, then
            // kept.
            if (torch == null) torch = Torch();
            var pos = torch != null ? HandSkills.Tip(p, torch)
                                    : p.GetCenterPoint() + p.transform.forward * 0.6f;
            var look = p.GetLookDir();
            // A near-zero look direction would give an invalid rotation, so the body's forward is
            // used instead.
            if (look.sqrMagnitude < 0.0001f) look = p.transform.forward;
            var rot = Quaternion.LookRotation(look);

            // The jet is built on the first frame its prefab resolves and spawns; until then each
            // frame returns early and tries again.
            if (jet == null)
            {
                var prefab = WaveFx.Resolve(HandSkillsFx.Jet);
                if (prefab == null) return;   // not available yet: retry next frame
                jet = Fx.Local(prefab, pos, rot);
                if (jet == null) return;      // retry next frame
                Reach = Tunables.Of("firebreath.range")
                      * (HandSkills.S != null ? Blasts.RangeFactor(HandSkills.S, Subjects.Of(Subject.Torch, Subject.Channeling)) : 1f);

                // the jet lives as long as this component, not on a timer
                foreach (var td in jet.GetComponentsInChildren<TimedDestruction>(true))
                    Object.Destroy(td);
                // the jet's own sounds are silenced; the loop below carries the sound
                foreach (var sfx in jet.GetComponentsInChildren<ZSFX>(true))
                    Object.Destroy(sfx);

                // Any remaining audio sources are stopped and disabled so that only the quieter
                // loop is heard.
                foreach (var a in jet.GetComponentsInChildren<AudioSource>(true))
                {
                    a.Stop();
                    a.enabled = false;
                }
                foreach (var ps in jet.GetComponentsInChildren<ParticleSystem>(true))
                {
                    var m = ps.main;
                    m.loop = true;

                    // particles are sped up or slowed so they travel about the reach
                    float spd = m.startSpeed.constant, life = m.startLifetime.constant;
                    // Distance travelled is speed times lifetime, so speed is scaled by reach over
                    // that distance. Speed 10, lifetime 1 and reach 20 give a factor of 2 and a
                    // speed of 20. The factor is held between 0.15 and 3, and systems whose
                    // constant speed or lifetime reads 0.01 or less are left as they are.
                    if (spd > 0.01f && life > 0.01f)
                        m.startSpeedMultiplier = spd * Mathf.Clamp(Reach / (spd * life), 0.15f, 3f);
                    if (!ps.isPlaying) ps.Play();
                }

                // a fire loop on the jet, at reduced volume
                var loopPrefab = WaveFx.Resolve(HandSkillsFx.Loop);
                if (loopPrefab != null)
                {
                    // Created with the jet's transform passed in, and never destroyed on its own
                    // in OnDestroy.
                    loop = Fx.Local(loopPrefab, pos, rot, jet.transform);
                    if (loop != null)
                        foreach (var zsfx in loop.GetComponentsInChildren<ZSFX>(true))
                            zsfx.SetVolumeModifier(zsfx.GetVolumeModifier() * 0.4f);
                }

                // the held torch's flame is doubled in size while breathing;
                // the original sizes are restored in OnDestroy
                var held = torch != null ? HandSkills.Held(p, torch) : null;
                if (held != null)
                    foreach (var ps in held.GetComponentsInChildren<ParticleSystem>(true))
                    {
                        var m = ps.main;
                        // The multiplier is saved before doubling, so OnDestroy can set it back
                        // exactly rather than halving it.
                        doubled.Add((ps, m.startSizeMultiplier));
                        m.startSizeMultiplier *= 2f;
                    }
            }

            jet.transform.position = pos;
            jet.transform.rotation = rot;
        }

        private void OnDestroy()
        {
            if (jet != null) Destroy(jet);
            // Only systems that still exist are restored; ones destroyed along with the torch are
            // skipped.
            foreach (var (ps, mul) in doubled)
                if (ps != null) { var m = ps.main; m.startSizeMultiplier = mul; }
            doubled.Clear();
        }
    }

    // ---------------------------------------------------------------
    // A small looping flame over the head of a flame-touched character,
    // kept until Until.
    // ---------------------------------------------------------------
    public sealed class HeadFlameLook : MonoBehaviour
    {
        private Character c;
        private GameObject fx;
        public float Until;

        private void Awake() { c = GetComponent<Character>(); }

        private void Update()
        {
            // The flame ends when the character is gone, is dead, or Until has passed; OnDestroy
            // then removes the effect.
            if (c == null || c.IsDead() || Time.time > Until) { Destroy(this); return; }
            // Characters without a head transform use their top point; either way the flame sits
            // 0.35 above that point.
            var pos = (c.m_head != null ? c.GetHeadPoint() : c.GetTopPoint())
                    + Vector3.up * 0.35f;
            // Built on the first frame the prefab resolves and spawns; until then each frame
            // returns early and retries.
            if (fx == null)
            {
                var prefab = WaveFx.Resolve(HandSkillsFx.Flame);
                if (prefab == null) return;
                fx = Fx.Local(prefab, pos, Quaternion.identity);
                if (fx == null) return;
                foreach (var td in fx.GetComponentsInChildren<TimedDestruction>(true))
                    Object.Destroy(td);
                foreach (var ps in fx.GetComponentsInChildren<ParticleSystem>(true))
                {
                    var m = ps.main;
                    m.loop = true;
                    if (!ps.isPlaying) ps.Play();
                }
                WaveFx.Shrink(fx, 0.35f);
            }
            fx.transform.position = pos;
        }

        private void OnDestroy() { if (fx != null) Destroy(fx); }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.OnSpawned))]
    private static class Hook
    {
        /// <summary>
        /// Runs on every player spawn, so peers that never send still get the handler; the guard in
        /// BreathRegister keeps this to one registration per RPC instance.
        /// </summary>
        private static void Postfix(Player __instance)
        {
            BreathRegister();
            // Effects are preloaded only on the local player's own spawn, and never on a headless
            // process.
            if (__instance == Player.m_localPlayer && !Env.Headless)
                Fx.Prewarm(HandSkillsFx.Jet, HandSkillsFx.Loop, HandSkillsFx.Flame);
        }
    }
}
