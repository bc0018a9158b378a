/*
 * Turns a sword's attack into a wide horizontal multi-hit cut and chains a crossing backhand after
 * it, for the local player only. Provider hands Fits, Make and a damage factor to
 * MeleeSkillsA.Provider. Before each trigger of such an attack, Arc's prefix sets its reach and
 * pushes an area hit tag. Its postfix draws slashes over those struck and records the first cut's
 * targets in a State kept per Attack. Chain checks every FixedUpdate and fires the backhand
 * animation once Gap has passed; a later trigger of the same Attack, with Arcs at 1, marks targets
 * also in First with the cross. NoLunge strips all but downward root motion while the cut runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using PassiveTree.Gems;
using UnityEngine;

namespace PassiveTree;

/// <summary>Crossing Cuts: a sword swing becomes a wide horizontal cut, and after a short gap a
/// backhand follows whose arc crosses the first. The cut does not lunge.</summary>
public static class CrossingCuts
{
    public const string Id = "tech-crossing-cuts";
    /// <summary>
    /// Cuts counts every cut the local player triggers; Doubles counts each character hit by both
    /// cuts, tallied on the second trigger.
    /// </summary>
    public static int Cuts, Doubles;

    /// <summary>Per-attack progress of the two cuts.</summary>
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Attack, State> states = new();

    private sealed class State
    {
        /// <summary>
        /// Triggers handled so far by the postfix: 0 before the first cut, 1 after it, 2 or more
        /// after the backhand.
        /// </summary>
        public int Arcs;
        /// <summary>
        /// Time.time after which the backhand may fire; set only when the first cut is handled.
        /// </summary>
        public float Next;
        /// <summary>Set once the backhand has been triggered, so it fires only once.</summary>
        public bool Second;
        /// <summary>
        /// Characters struck by the first cut; later triggers test membership here to choose arcs
        /// and the cross effect.
        /// </summary>
        public readonly HashSet<Character> First = new();
    }

    /// <summary>
    /// Read through Tunables.Of on every access rather than stored, so each use takes the current
    /// value.
    /// </summary>
    public static float Angle => Tunables.Of("cuts.angle");
    public static float Range => Tunables.Of("cuts.range");
    public static float Gap => Tunables.Of("cuts.gap");

    private static readonly Color Pale = new(1f, 0.78f, 0.75f, 1f);

    /// <summary>
    /// Accepted when the weapon is listed for this gem or is of the sword kind.
    /// </summary>
    private static bool Fits(ItemDrop.ItemData it) =>
        GemWeapons.Listed(it, Id) || MeleeSkillsA.Kind(it, WeaponKind.Swords);

    /// <summary>The arc: the weapon's own swing turned into a wide, multi-hit horizontal cut
    /// with no chain, projectile, reload or item cost.</summary>
    private static Attack Make(ItemDrop.ItemData it, Attack own)
    {
        // Everything not set below comes from the weapon's own attack through Clone, so its
        // animation and effects carry over.
        Attack a = own.Clone();
        a.m_attackType = Attack.AttackType.Horizontal;
        a.m_attackAngle = Angle;
        a.m_attackRange = Range;
        // Widths are floors only: an own width of 0.4 becomes 0.6, while 0.8 stays 0.8.
        a.m_attackRayWidth = Mathf.Max(own.m_attackRayWidth, 0.6f);
        a.m_attackRayWidthCharExtra = Mathf.Max(own.m_attackRayWidthCharExtra, 0.3f);
        a.m_multiHit = true;
        a.m_lowerDamagePerHit = false;
        a.m_hitThroughWalls = false;
        a.m_attackChainLevels = 0;
        a.m_attackRandomAnimations = 0;
        a.m_damageMultiplier = 1f;
        a.m_attackProjectile = null;
        a.m_spawnOnTrigger = null;
        a.m_consumeItem = false;
        a.m_requiresReload = false;
        return a;
    }

    /// <summary>The arc-one attack, for the resolvers that must tell the two cuts apart.</summary>
    public static bool Is(Attack a) => a != null && AltAttacks.MadeBy(a) == Provider;

    /// <summary>The crossing stroke for the weapon in hand: the backhand a longsword has always
    /// had, the slam a greatsword owns.</summary>
    private static string Backhand(Attack a) =>
        a?.m_weapon?.m_shared is { m_itemType: ItemDrop.ItemData.ItemType.TwoHandedWeapon }
            ? "greatsword1"
            : "swing_longsword1";

    private static StatSet S => Progress.Current?.Stats;

    /// <summary>The alternate attack for swords; the factor rises once the first cut has landed.</summary>
    public static readonly AltAttacks.Provider Provider = MeleeSkillsA.Provider(
        Id,
        false,
        Fits,
        Make,
        a => states.TryGetValue(a, out State s) && s.Arcs >= 1 ? 1.3f : 1f);

    /// <summary>
    /// Harmony runs the high-priority prefix before lower-priority prefixes and the low-priority
    /// postfix after the others.
    /// </summary>
    [HarmonyPatch(typeof(Attack), nameof(Attack.OnAttackTrigger))]
    private static class Arc
    {
        // The pushed hit tag travels in __state so the finalizer can pop it.
        [HarmonyPriority(Priority.High)]
        private static void Prefix(Attack __instance, out HitTag? __state)
        {
            // Null until the tag is pushed, so an early return leaves the finalizer nothing to
            // pop.
            __state = null;
            if (__instance.m_character != Player.m_localPlayer || !Is(__instance)) { return; }
            // Creates the State on the first trigger; later triggers of the same Attack reuse it.
            states.GetValue(__instance, _ => new State());
            // Reach is the cut's own range scaled by the area bonuses.
            __instance.m_attackRange = Range * MeleeSkillsA.ExtraArea(__instance, true, HitTag.Area);
            __instance.m_attackAngle = Angle;
            // Hits made during the trigger carry the area tag; the finalizer pops it even if the
            // trigger throws.
            __state = HitContext.Push(HitTag.Area);
            Humanoid man = __instance.m_character;
            Vector3 fwd = MeleeSkillsA.Forward(man);
            WaveFx.Play(WaveFx.Cue.CutArc, man.GetCenterPoint(), fwd);
            Cuts++;
        }

        [HarmonyPriority(Priority.Low)]
        private static void Postfix(Attack __instance)
        {
            // Needs the State the prefix created; without it the postfix does nothing.
            if (__instance.m_character != Player.m_localPlayer || !Is(__instance)
                || !states.TryGetValue(__instance, out State st)) { return; }
            Humanoid man = __instance.m_character;
            Vector3 fwd = MeleeSkillsA.Forward(man);

            // A slash over each of the first three struck; with none, one in front of the chest.
            int canvases = 0;
            foreach (Character c in Blasts.Struck)
            {
                // Null entries take no slot, and once three slashes are drawn the rest are passed
                // over.
                if (c == null || canvases >= 3) { continue; }
                canvases++;
                Vector3 away = c.GetCenterPoint() - man.GetCenterPoint();
                away.y = 0f;
                // Flattened direction from player to target; a target almost on top of the player
                // (squared length 0.001 or less) falls back to facing.
                away = away.sqrMagnitude > 0.001f ? away.normalized : fwd;
                // Set on the player's side of the target, by its radius capped at 0.8 plus 0.35:
                // radius 0.5 gives 0.85. Arc choice: first cut 0, backhand on a first-cut target
                // 2, backhand on a new target 1.
                Slash(c.GetCenterPoint() - away * (Mathf.Min(0.8f, c.GetRadius()) + 0.35f), away,
                    st.Arcs == 0 ? 0 : st.First.Contains(c) ? 2 : 1);
            }
            // A miss still shows one slash 2.2 ahead of the chest: arc 0 on the first cut, arc 1
            // afterwards.
            if (canvases == 0) { Slash(MeleeSkillsA.Chest(man) + fwd * 2.2f, fwd, Mathf.Min(1, st.Arcs)); }
            if (st.Arcs == 0)
            {
                foreach (Character c in Blasts.Struck) { if (c != null) { st.First.Add(c); } }
                // A Gap below 0.05 is raised to 0.05 seconds.
                st.Next = Time.time + Mathf.Max(0.05f, Gap);
            }
            else if (st.Arcs == 1)
            {
                // Those hit by both cuts show the cross.
                foreach (Character c in Blasts.Struck)
                {
                    // Only characters struck by both cuts get the cross and count toward Doubles.
                    if (c == null || !st.First.Contains(c)) { continue; }
                    WaveFx.Play(WaveFx.Cue.CutCross, c.GetCenterPoint(), Vector3.up);
                    Doubles++;
                }
            }
            // Incremented last so the branches above see the count from before this trigger.
            st.Arcs++;
        }

        /// <summary>Two mirrored arcs, each red behind white.
        /// Which=0 the first arc alone, 1 the second alone, 2 both.</summary>
        private static void Slash(Vector3 at, Vector3 toward, int which)
        {
            void One(Vector3 bulge, float life)
            {
                // The red arc sits 0.05 further along toward and is sized 2.42 against the white's
                // 2.20, giving the red edge behind the white.
                SkillArcFx.ArcIn(at + toward * 0.05f, bulge, toward, 2.42f, life, SkillArcFx.BleedRed);
                SkillArcFx.ArcIn(at, bulge, toward, 2.20f, life, SkillArcFx.White);
            }
            // Horizontal side axis; each bulge leans up and to one side, so the two arcs mirror
            // each other.
            Vector3 plane = Vector3.Cross(Vector3.up, toward).normalized;
            // The first arc lasts 0.9 seconds alone but 0.7 when drawn with the second.
            if (which != 1) { One((-plane + Vector3.up).normalized, which == 0 ? 0.9f : 0.7f); }
            if (which != 0) { One((plane + Vector3.up).normalized, 0.7f); }
        }

        /// <summary>
        /// Runs even when the trigger throws; returning the exception unchanged lets it propagate
        /// as before.
        /// </summary>
        private static Exception Finalizer(Exception __exception, HitTag? __state)
        {
            if (__state.HasValue) { HitContext.Pop(__state.Value); }
            return __exception;
        }
    }

    /// <summary>No lunge: while the cut runs, root motion keeps only its downward part.</summary>
    [HarmonyPatch(typeof(Character), nameof(Character.AddRootMotion))]
    private static class NoLunge
    {
        private static void Prefix(Character __instance, ref Vector3 vel)
        {
            if (__instance != Player.m_localPlayer) { return; }
            Attack a = (__instance as Humanoid)?.m_currentAttack;
            if (!Is(a) || a.IsDone()) { return; }
            // Horizontal motion and any rise are dropped: (2, 0.5, 3) becomes zero, (1, -2, 0)
            // becomes (0, -2, 0).
            vel = new Vector3(0f, Mathf.Min(0f, vel.y), 0f);
        }
    }

    /// <summary>The backhand: once the gap after the first cut has passed, the crossing
    /// stroke's animation is triggered.</summary>
    [HarmonyPatch(typeof(Player), "FixedUpdate")]
    private static class Chain
    {
        private static void Postfix(Player __instance)
        {
            if (__instance != Player.m_localPlayer) { return; }
            Attack a = __instance.m_currentAttack;
            if (!Is(a) || a.IsDone() || !states.TryGetValue(a, out State st)) { return; }
            // Waits until exactly one cut is done, the backhand has not been tried and the gap has
            // passed.
            if (st.Arcs != 1 || st.Second || Time.time < st.Next) { return; }
            st.Second = true; // set before the checks below, so the backhand is tried only once
            // A stagger or death at that moment loses the backhand for this attack.
            if (__instance.IsStaggering() || __instance.IsDead()) { return; }
            __instance.m_zanim.SetTrigger(Backhand(a));
        }
    }
}
