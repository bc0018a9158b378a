/*
 * Runs the flurry sword alt attack as a small state machine for the local player. Swing runs on
 * each attack trigger: it adds a stage, or, for an attack marked as a release, widens the hit and
 * spends the stages. Tick runs every physics step. It notices the hold ending, arms a pending
 * release that keeps an attack queued, and fades stages after Decay seconds. Shape catches the
 * next attack start while a release is armed, reshapes it and records it in a weak table that
 * Swing and the provider read. The stage count is mirrored to the player's ZDO, which Glints reads
 * on every client.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree;

/// <summary>Flurry of Steel is a sword alt attack. Each swing while the attack is held adds a
/// stage, up to a cap. Letting go turns the next swing into a wide release whose damage is
/// multiplied by the stage count. Stages fade when slashing stops. Swings and releases draw an
/// arc over the strike, and glints circle the hand, one per stage.</summary>
public static class FlurryOfSteel
{
    public const string Id = "tech-flurry-of-steel";
    /// <summary>
    /// Name of the ZDO field carrying the stage count; SetStages writes it and Glints reads it.
    /// </summary>
    internal const string Key = "pt.flurry";

    /// <summary>Debug counters: swings counted, releases thrown, and the stage count the last
    /// release carried.</summary>
    public static int Slashes, Releases, LastReleaseStages;

    /// <summary>Makes the attack look held so the repeat can be checked without a mouse: swinging
    /// then stops and the next clip is the release.</summary>
    public static bool TestHold;

    /// <summary>
    /// Time of the last counted swing; the decay countdown runs from here.
    /// </summary>
    private static float lastSlash;
    /// <summary>
    /// releasePending is armed by Tick when the hold ends and consumed by Shape. testHeld remembers
    /// that TestHold forced the hold, so Tick clears the hold exactly once when TestHold is turned
    /// off.
    /// </summary>
    private static bool releasePending, testHeld;
    /// <summary>
    /// Deadline for the armed release, set 1.5 seconds after arming.
    /// </summary>
    private static float pendingUntil;
    /// <summary>
    /// The weapon the stages were built with. A release only fires while this same item stays in
    /// hand.
    /// </summary>
    private static ItemDrop.ItemData pendingWeapon;

    /// <summary>The speed the provider gives the held swings.</summary>
    public static float Speed => Tunables.Of("flurry.speed");
    /// <summary>The speed factor set on the flurry's attack.</summary>
    public static float Move => Tunables.Of("flurry.move");
    /// <summary>The stage cap: the tunable plus the extra count from slotted gems that apply to
    /// the attack; at least 1.</summary>
    public static int MaxStages(StatSet s, Attack a) => Mathf.Max(1,
        Mathf.RoundToInt(Tunables.Of("flurry.stages")) + (a != null ? Gems.MeleeSkillsA.ExtraCount(Stat.Limit, a, false, HitTag.Channelled, Subjects.None.Slotted()) : 0));

    /// <summary>The release's cone and reach.</summary>
    public static float ReleaseAngle => Tunables.Of("flurry.release-angle");
    public static float ReleaseRange => Tunables.Of("flurry.release-range");

    /// <summary>Seconds without a swing before the stages fade unthrown.</summary>
    public static float Decay => Tunables.Of("flurry.decay");

    /// <summary>How many stages the next release carries: built in Swing, spent by the release.</summary>
    public static int Stages { get; private set; }

    /// <summary>A weapon that lists this gem, or any sword.</summary>
    private static bool Fits(ItemDrop.ItemData it) =>
        Gems.GemWeapons.Listed(it, Id) || Gems.MeleeSkillsA.Kind(it, WeaponKind.Swords);

    /// <summary>Its attack: a clone of the weapon's own with the flurry's speed factor, a plain
    /// damage multiplier and no projectile or spawn.</summary>
    private static Attack Make(ItemDrop.ItemData it, Attack own)
    {
        Attack a = own.Clone();
        a.m_speedFactor = Move;
        // Reset to 1 so that Shape's multiplication by Stages starts from a plain base.
        a.m_damageMultiplier = 1f;
        a.m_attackProjectile = null;
        a.m_spawnOnTrigger = null;
        return a;
    }
    /// <summary>
    /// The last argument gives the speed per attack: marked releases run at 1, held swings at
    /// Speed. Is compares attacks against this same instance.
    /// </summary>
    public static readonly AltAttacks.Provider Provider = Gems.MeleeSkillsA.Provider(Id, true, Fits, Make, a => IsRelease(a) ? 1f : Speed);

    public static bool Is(Attack a) => a != null && AltAttacks.MadeBy(a) == Provider;

    // release marks kept weakly, so a finished attack is collected along with its mark
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Attack, object> releases =
        new System.Runtime.CompilerServices.ConditionalWeakTable<Attack, object>();
    /// <summary>
    /// One shared value for every entry, because only the presence of the key matters.
    /// </summary>
    private static readonly object Marker = new object();

    /// <summary>Whether this attack was shaped into a release.</summary>
    public static bool IsRelease(Attack a) => a != null && releases.TryGetValue(a, out _);

    /// <summary>
    /// Two-handed swords get the greatsword secondary clip; other weapons, and a missing weapon,
    /// get the sword clip.
    /// </summary>
    private static string ReleaseClip(Attack a) =>
        a?.m_weapon?.m_shared is { m_itemType: ItemDrop.ItemData.ItemType.TwoHandedWeapon }
            ? "greatsword_secondary" : "sword_secondary";

    private static StatSet S => Progress.Current?.Stats;

    // the stage count, also written to the player's ZDO so every client can show the glints
    private static void SetStages(Player p, int n)
    {
        // Negative requests clamp to 0. The ZDO is written only through a valid view, and only the
        // local player's status panel is updated.
        Stages = Mathf.Max(0, n);
        if (p?.m_nview is { } nv && nv.IsValid()) nv.GetZDO().Set(Key, Stages);
        if (p == Player.m_localPlayer) StageStatus(p);
    }

    /// <summary>The status shown while stages live: their count, and how long until they fade.
    /// The timer stays full while attacking or while a release is pending.</summary>
    internal const string StatusKey = "Flurry.stages";
    /// <summary>
    /// Next time the status panel is redrawn; Tick refreshes it every 0.25 seconds while stages
    /// live.
    /// </summary>
    private static float statusAt;
    private static void StageStatus(Player p)
    {
        // At zero stages the status is hidden and the refresh time is left alone.
        if (Stages <= 0) { TimedStatus.Hide(StatusKey); return; }
        statusAt = Time.time + 0.25f;
        Gems.GemDef gem = Gems.GemCatalog.Find(Id);
        if (gem == null) return;
        // Example: with Decay 3, the last swing 1 second ago and no attack running, 2 seconds are
        // shown. The 0.1 floor keeps the timer positive once decay is overdue.
        float left = p.InAttack() || releasePending ? Decay : Mathf.Max(0.1f, Decay - (Time.time - lastSlash));
        TimedStatus.Show(StatusKey, Gems.GemCatalog.Name(gem),
            L.Id("status.Flurry.stages.tip",
                "Stages of the flurry: let go of the attack to release them in one wide cut. They fade if you stop slashing."),
            Gems.GemArt.StatusKey(gem), left, false, Stages.ToString());
    }

    // Each trigger of the flurry's attack: a swing adds a stage and draws an arc, a release
    // widens to the release cone, draws the release arcs and spends the stages. Both push the
    // Channelled hit tag for the trigger's hits.
    [HarmonyPatch(typeof(Attack), nameof(Attack.OnAttackTrigger))]
    private static class Swing
    {
        /// <summary>
        /// High priority runs this before lower-priority prefixes on the trigger, so the tag and
        /// reach are already in place.
        /// </summary>
        [HarmonyPriority(Priority.High)]
        private static void Prefix(Attack __instance, out HitTag? __state)
        {
            __state = null;
            // Only the local player's flurry attacks pass. For anything else __state stays null,
            // so the Finalizer pops nothing.
            if (__instance.m_character != Player.m_localPlayer || !Is(__instance)) return;
            var p = (Player)__instance.m_character;
            Vector3 heading = Gems.MeleeSkillsA.Forward(p);
            if (IsRelease(__instance)) // the release: wide arcs, then the stages are spent
            {
                __state = HitContext.Push(HitTag.Channelled);
                // Shape set the base reach; here the gem area factor scales it. For example, a
                // range of 4 times 1.25 gives 5.
                __instance.m_attackRange = ReleaseRange * Gems.MeleeSkillsA.ExtraArea(__instance, false, HitTag.Channelled);
                __instance.m_attackAngle = ReleaseAngle;
                // Read before SetStages zeroes it below.
                int stages = Stages;
                LastReleaseStages = stages;
                Releases++;
                // The arc sits ahead of the chest at 0.8 of the reach plus 0.3, but at least 1.6
                // away. Its colour reaches full pale gold at 6 stages, so 3 stages is halfway.
                SkillArcFx.Arc(Gems.MeleeSkillsA.Chest(p) + heading * Mathf.Max(1.6f, __instance.m_attackRange * 0.8f + 0.3f), heading,
                    __instance.m_attackRange * 1.6f, 0f, 0.3f, 170f, Color.Lerp(SkillArcFx.White, SkillArcFx.PaleGold, Mathf.Clamp01(stages / 6f)));
                // From 4 stages a second, slightly raised pale-gold arc is drawn on top of the
                // first.
                if (stages >= 4)
                    SkillArcFx.Arc(Gems.MeleeSkillsA.Chest(p) + heading * Mathf.Max(1.6f, __instance.m_attackRange * 0.75f + 0.3f) + Vector3.up * 0.15f,
                        heading, __instance.m_attackRange * 1.5f, 0f, 0.3f, 170f, SkillArcFx.PaleGold);
                WaveFx.Play(WaveFx.Cue.FlurryRelease, p.GetCenterPoint() + heading, heading);
                // Spending the stages also clears the ZDO count, so the glints vanish on every
                // client.
                SetStages(p, 0);
                return;
            }
            __state = HitContext.Push(HitTag.Channelled);
            int max = MaxStages(S, __instance);
            // True only while there is room for another stage, so the stage cue plays only when a
            // stage is really added.
            bool cap = Stages < max;
            // Example: at cap 5 with 5 stages the count stays 5, but the swing still counts and
            // still draws its arc.
            SetStages(p, Mathf.Min(max, Stages + 1));
            lastSlash = Time.time;
            Slashes++;
            // a slash arc at a random roll, paling toward gold as stages build
            float roll = UnityEngine.Random.Range(-40f, 40f);
            // Color.Lerp clamps its factor, so counts above 6 stay pale gold.
            SkillArcFx.Arc(Gems.MeleeSkillsA.Chest(p) + heading * UnityEngine.Random.Range(1.0f, 1.8f)
                + Vector3.up * UnityEngine.Random.Range(-0.3f, 0.3f), heading, 2.1f, roll, 0.25f, 100f,
                Color.Lerp(SkillArcFx.White, SkillArcFx.PaleGold, Stages / 6f));
            if (Slashes % 2 == 0) // the slash cue on every other swing
                WaveFx.Play(WaveFx.Cue.FlurrySlash, p.GetCenterPoint(), heading, 0.6f);
            if (cap) WaveFx.Play(WaveFx.Cue.FlurryStage, p.GetCenterPoint() + Vector3.up * 0.4f, Vector3.up, 0.3f);
        }

        // pops the hit tag even when the trigger threw
        private static System.Exception Finalizer(System.Exception __exception, HitTag? __state)
        {
            // Pops only what Prefix pushed. Returning __exception passes any exception on
            // unchanged.
            if (__state.HasValue) HitContext.Pop(__state.Value);
            return __exception;
        }
    }

    [HarmonyPatch(typeof(Player), "FixedUpdate")]
    private static class Tick
    {
        private static void Prefix(Player __instance)
        {
            // Stages, the pending release and the status are local state, so other players are
            // ignored.
            if (__instance != Player.m_localPlayer) return;
            // TestHold forces the hold every step and queues an attack while idle, so swings
            // repeat without input.
            if (TestHold) { __instance.m_attackHold = true; testHeld = true; if (!__instance.InAttack()) __instance.m_queuedAttackTimer = 0.5f; }
            else if (testHeld) { testHeld = false; __instance.m_attackHold = false; }
            // hold released with stages up: the next swing of the same weapon is the release
            // A lapsed release is not armed again until a new swing is counted.
            if (!(TestHold || __instance.m_attackHold) && !releasePending && Stages > 0 && lastSlash + 1.5f > pendingUntil
                && (__instance.m_currentAttack ?? __instance.m_previousAttack) is Attack cur && Is(cur)
                && !IsRelease(cur))
            { releasePending = true; pendingUntil = Time.time + 1.5f; pendingWeapon = cur.m_weapon; }
            // While a release is armed, the stages never fade. Otherwise they fade only once Decay
            // has passed since the last swing and no attack is running; for example, with Decay 3,
            // a last swing 3.2 seconds ago clears them.
            if (releasePending)
            {
                // the pending release lapses on timeout, a weapon change or death; until then
                // it keeps an attack queued
                if (Time.time > pendingUntil || __instance.GetCurrentWeapon() != pendingWeapon || __instance.IsDead())
                { releasePending = false; return; }
                // Refreshed every step, so the queued attack stays alive until Shape consumes the
                // release or it lapses.
                __instance.m_queuedAttackTimer = 0.5f;
            }
            else if (Stages > 0 && Time.time - lastSlash > Decay && !__instance.InAttack()) SetStages(__instance, 0);
            // Redraws the countdown at most every 0.25 seconds.
            if (Stages > 0 && Time.time >= statusAt) StageStatus(__instance);
        }
    }

    /// <summary>Turns the attack that starts while a release is pending into the release. It gets a
    /// single secondary clip, the release cone and reach, multi-hit at full damage per hit, and
    /// its damage multiplied by the stage count.</summary>
    [HarmonyPatch(typeof(Attack), nameof(Attack.Start))]
    private static class Shape
    {
        private static void Prefix(Attack __instance, Humanoid character)
        {
            // Requires an armed release, the local player, a flurry attack and stages to multiply.
            // Otherwise the start is left untouched, and the release stays armed until Tick lapses
            // it.
            if (!releasePending || character != (Humanoid)Player.m_localPlayer || !Is(__instance) || Stages <= 0) return;
            // Disarmed first, so only one attack start is reshaped per release.
            releasePending = false;
            __instance.m_attackAnimation = ReleaseClip(__instance);
            __instance.m_attackChainLevels = 0;   // no combo clips
            __instance.m_attackRandomAnimations = 0;  // and a single clip
            __instance.m_attackType = Attack.AttackType.Horizontal;
            __instance.m_attackAngle = ReleaseAngle;
            __instance.m_attackRange = ReleaseRange;
            // Widens the hit rays to at least 0.6 and never narrows a wider weapon.
            __instance.m_attackRayWidth = Mathf.Max(__instance.m_attackRayWidth, 0.6f);
            __instance.m_multiHit = true;
            __instance.m_lowerDamagePerHit = false;
            // Multiplies on top of the 1 set in Make, so 5 stages give five times the damage.
            __instance.m_damageMultiplier *= Stages;
            // Overrides the flurry's Move factor for the release.
            __instance.m_speedFactor = 1f;
            // The mark makes IsRelease true for this attack, which switches the provider speed to
            // 1 and sends its trigger down the release branch in Swing.
            releases.Add(__instance, Marker);
        }
    }

    /// <summary>Leaving the world drops the stages, any pending release and the test hold.</summary>
    [HarmonyPatch(typeof(ZNet), nameof(ZNet.Shutdown))]
    private static class Exit
    {
        private static void Prefix()
        {
            // Resetting statusAt lets the next session draw the status right away; the debug
            // counters are kept.
            Stages = 0; releasePending = false; TestHold = false; statusAt = 0f;
        }
    }

    /// <summary>Glints circling a player's right hand, one per stage. They are read off the shared
    /// stage count, so every client sees them.</summary>
    public sealed class Glints : MonoBehaviour
    {
        /// <summary>
        /// The owner, assigned by Add right after the component is created.
        /// </summary>
        private Player p;
        private readonly List<GameObject> glints = new List<GameObject>();
        /// <summary>
        /// How many glints were built for the current count; 0 while no hand is found.
        /// </summary>
        private int shown;
        /// <summary>
        /// Spin angle in degrees, shared by all glints and growing without bound.
        /// </summary>
        private float angle;

        public int Shown => shown;

        /// <summary>Rebuilds the glints when the count or the hand changes, then spins them around
        /// the hand.</summary>
        private void LateUpdate()
        {
            // Waits until the owner has a valid network view, since the count lives in its ZDO.
            if (p == null || p.m_nview == null || !p.m_nview.IsValid()) return;
            int count = p.m_nview.GetZDO().GetInt(Key, 0);
            VisEquipment vis = p.GetComponent<VisEquipment>();
            Transform hand = vis != null ? vis.m_rightHand : null;
            // Also rebuilds while the hand is missing, so shown stays 0 and the first frame with a
            // hand builds the glints.
            if (count != shown || hand == null)
            {
                foreach (GameObject g in glints)
                    if (g != null) Destroy(g);
                glints.Clear();
                shown = hand != null ? count : 0;
                for (int i = 0; i < shown; i++)
                {
                    // Later glints are paler gold and larger: glint 0 is white at 0.13, glint 5
                    // pale gold at 0.23.
                    GameObject g = SkillArcFx.Glint(hand, Color.Lerp(SkillArcFx.White, SkillArcFx.PaleGold, i / 5f), 0.13f + 0.02f * i, true);
                    if (g != null) glints.Add(g);
                }
            }
            if (glints.Count == 0) return;
            // 540 degrees a second is one and a half turns.
            angle += Time.deltaTime * 540f;
            for (int i = 0; i < glints.Count; i++)
            {
                if (glints[i] == null) continue;
                // Glints are evenly spaced, so 4 of them sit 90 degrees apart.
                float rad = (angle + 360f * i / glints.Count) * Mathf.Deg2Rad;
                // They circle the hand at radius 0.28 and bob about 0.034 up and down, twice per
                // turn.
                glints[i].transform.position = hand.position
                    + new Vector3(Mathf.Cos(rad), 0.12f * Mathf.Sin(rad * 2f), Mathf.Sin(rad)) * 0.28f;
            }
        }

        [HarmonyPatch(typeof(Player), nameof(Player.Awake))]
        private static class Add
        {
            private static void Postfix(Player __instance)
            {
                // Every player gets one, not only the local one, so remote stage counts show too.
                // The check keeps it to a single component per player.
                if (__instance.GetComponent<Glints>() == null)
                    __instance.gameObject.AddComponent<Glints>().p = __instance;
            }
        }
    }
}
