/*
 * Defines three club techniques and runs their effects in the world. Each MeleeTech builds its
 * replacement attack from the weapon's own. The static constructor marks Quake and area-type
 * Rending Line blows as slams, and puts QuakeClaim ahead of any earlier aftershock claimer. Quake
 * queues one or two delayed aftershocks plus Burst visuals. Rending Line's postfix starts a Ridge,
 * which the Player.Update postfix advances each frame, striking along the line and then bursting
 * at its end. Bonebreaker's prefix records who was already staggering, and its postfix shatters
 * those or rechecks the rest shortly after. Leaving the world clears every pending list.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using HarmonyLib;
using PassiveTree.Gems;
using UnityEngine;

namespace PassiveTree;

/// <summary>
/// Quake, Rending Line and Bonebreaker: what the blunt giants do. Quake is a heavy
/// overhead that comes back twice - a wider delayed <em>thump</em> follows where it lands,
/// and that thump can answer again. Rending Line sets the weapon down at its feet and
/// sends a ridge of rock across the ground until it hits something: every creature on the
/// line is struck once, and where the ridge ends it bursts around itself. Bonebreaker
/// builds stagger with every swing of a club, and spends it: the blow that <em>staggers</em>
/// an enemy, or lands on one who already is, shatters him - everything near him takes a
/// burst, and so do you.
/// </summary>
public static class ClubSkills
{
    /// <summary>Quake's animation: the two-handed overhead slam every group here has shipped.</summary>
    internal const string QuakeClip = "swing_pickaxe";

    /// <summary>
    /// The lambda gives GroundSlam 1.2 or 60% of the own range, whichever is larger: a 3 m weapon
    /// gives 1.8, a 1.5 m one gives 1.2. No slam means no technique attack.
    /// </summary>
    internal static readonly MeleeTech Quake = MeleeTech.Make("tech-quake", Stat.Quake, true, Club,
        (it, own) =>
        {
            Attack a = Slams.GroundSlam(it.m_shared, own,
                o => Mathf.Max(1.2f, o.m_attackRange * 0.6f));
            if (a == null) { return null; }
            if (!TwoHanded(it)) { a.m_attackAnimation = QuakeClip; }
            // With slam 0.8 and aftershock 1.2 this is about 0.667.
            a.m_damageMultiplier = Share("tech-quake", "slam", "aftershock");
            return a;
        }, true);

    internal static readonly MeleeTech Rending = MeleeTech.Make("tech-rending-line", Stat.RendingLine, false, ClubOrPick,
        (it, own) =>
        {
            ItemDrop.ItemData.SharedData s = it.m_shared;
            /// A pickaxe keeps its own swing and sends the ridge off that.
            if (s.m_skillType == Skills.SkillType.Pickaxes) { return own.Clone(); }
            // Unlike Quake, this is built from the weapon's primary (s.m_attack) rather than from
            // own, with a fixed 1.2.
            Attack a = Slams.GroundSlam(s, s.m_attack, _ => 1.2f);
            if (a == null) { return null; }
            // Caps the ray at 2 and drops the character extra, so the starting slam stays narrow.
            a.m_attackRayWidth = Mathf.Min(a.m_attackRayWidth, 2f);
            a.m_attackRayWidthCharExtra = 0f;
            // If the weapon has another attack with a named animation, a one-handed weapon swings
            // with it. Stamina is never below that attack's cost.
            Attack alt = AltAttacks.Own(s);
            if (!TwoHanded(it) && alt is { m_attackAnimation: { Length: > 0 } }) { a.m_attackAnimation = alt.m_attackAnimation; }
            a.m_attackStamina = Mathf.Max(a.m_attackStamina, alt?.m_attackStamina ?? 0f);
            // With ridge 0.6 and burst 0.9 this is about 0.667.
            a.m_damageMultiplier = Share("tech-rending-line", "ridge", "burst");
            return a;
        }, false);

    /// <summary>
    /// The swing itself is unchanged. All of Bonebreaker's effect lives in BoneBlow.
    /// </summary>
    internal static readonly MeleeTech Bone = MeleeTech.Make("tech-bonebreaker", Stat.Bonebreaker, false, Club, (it, own) => own.Clone(), false);

    /// <summary>
    /// Counters and last values of Quake claims, updated only in QuakeClaim.
    /// </summary>
    public static int Quakes;
    public static int QuakeAftershocks;
    public static float LastQuakeRadius;
    public static float LastQuakeDelay;

    /// <summary>The current character's stats.</summary>
    private static StatSet S => Progress.Current?.Stats;

    private static bool Club(WeaponKind k) => k == WeaponKind.Clubs;
    private static bool ClubOrPick(WeaponKind k) => k is WeaponKind.Clubs or WeaponKind.Pickaxes;
    private static bool TwoHanded(ItemDrop.ItemData it) => it.m_shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeapon;

    /// <summary>
    /// Quake and the ground-slam form of Rending Line count as slams, and Quake claims the
    /// aftershock ahead of whoever claimed it before.
    /// </summary>
    static ClubSkills()
    {
        // && binds before ||, so a Rending Line blow counts as a slam only when it is area-type.
        Slams.AlsoSlams.Add(a => Quake.Is(a) || Rending.Is(a) && a.m_attackType == Attack.AttackType.Area);
        // The earlier claimer is captured before being replaced. It is still asked whenever
        // QuakeClaim declines, so chaining never drops it.
        Func<Attack, StatSet, Vector3, bool> prev = Aftershock.Claim;
        Aftershock.Claim = (a, s, at) => QuakeClaim(a, s, at) || prev != null && prev(a, s, at);
    }

    /// <summary>
    /// A slam's own share of its group's damage. The slam and its delayed blow are one
    /// blow twice over, so the group's single number is shared out between its two parts
    /// here, by whatever the face says; a face whose burst never carries damage keeps the
    /// whole number on the slam itself.
    /// </summary>
    private static float Share(string id, string small, string big)
    {
        GemDef g = GemCatalog.Find(id);
        // An unknown gem gives 1, leaving the attack's damage as it is.
        if (g == null) { return 1f; }
        float b = g.P(big);
        // A burst of zero or less also gives 1, which avoids dividing by zero.
        return b > 0f ? g.P(small) / b : 1f;
    }

    /// <summary>
    /// An empty subject list becomes null rather than an empty array. More does the same.
    /// </summary>
    private static Mod Inc(Stat s, float v, params Subject[] over)
        => new(s, v, false) { Form = Form.Inc, Overs = over.Length != 0 ? over : null };

    private static Mod More(Stat s, float v, params Subject[] over)
        => new(s, v, false) { Form = Form.More, Overs = over.Length != 0 ? over : null };

    /// <summary>The gems of the club and pick techniques.</summary>
    internal static IEnumerable<GemDef> OwnGems()
    {
        GemDef quake = Q("tech-quake", "Quake", ActionSlot.AltAttack, "Clubs", Tag.Damage | Tag.Hit | Tag.Area | Tag.Ailment | Tag.Knockback | Tag.Physical | Tag.Slam, new[] { Subject.Clubs }, "v2:aftershock", "A slam whose aftershock always erupts: {delay} s after the blow, {size} times as wide, for {aftershock} of the weapon's damage (the slam itself deals {slam}). Aftershock chance rows overflow into a second aftershock, at most two; a ring on the ground shows where it comes. A two-handed weapon slams with its own swing, a one-handed one with its overhead blow.",
            GemCatalog.Flag(Stat.Quake, Subject.Clubs));
        quake.WeaponDamage = 1.2f;
        // Each named number fills the matching brace in the text and is read back through Quake.P.
        // The extra one, second, is the added delay of the second aftershock.
        quake.Num("slam", 0.8f, true).Num("aftershock", 1.2f, true).Num("delay", 1.2f, false).Num("size", 1.5f, false).Num("second", 0.6f, false);
        quake.Fixed.Add("slam");
        quake.Fixed.Add("aftershock");
        quake.Own = new Mod[] { Inc(Stat.AreaPct, 0.3f), Inc(Stat.AilmentBuildPct, 0.3f, Subject.Staggering) };
        yield return quake;
        GemDef rending = Q("tech-rending-line", "Rending Line", ActionSlot.Attack, "Clubs and pickaxes", Tag.Damage | Tag.Hit | Tag.Area | Tag.Ailment | Tag.Physical | Tag.Slam, new[] { Subject.Clubs, Subject.Pickaxes, Subject.PrimaryAttack }, "v2:weapon-clubs", "Sends a ridge of rock {length} m forward along the ground: everything on the line is struck once for {ridge} of the weapon's damage, and where the ridge ends it bursts for {burst} within {radius} m. The weapon slams the ground at its feet to start it; one that mines keeps its own swing. The ridge stops at a wall or a cliff.",
            GemCatalog.Flag(Stat.RendingLine, Subject.Clubs),
            GemCatalog.Flag(Stat.RendingLine, Subject.Pickaxes));
        rending.WeaponDamage = 0.9f;
        // speed and width have no brace in the text. Ridges.Start reads them as the ridge's metres
        // per second and the width of its strike band.
        rending.Num("ridge", 0.6f, true).Num("burst", 0.9f, true).Num("length", 8f, false).Num("speed", 16f, false).Num("width", 1.2f, false).Num("radius", 2f, false);
        rending.Fixed.Add("ridge");
        rending.Fixed.Add("burst");
        rending.Own = new Mod[] { Inc(Stat.RangePct, 0.375f), Inc(Stat.KnockbackPct, 0.4f) };
        yield return rending;
        GemDef bone = Q("tech-bonebreaker", "Bonebreaker", ActionSlot.Attack, "Clubs", Tag.Damage | Tag.Hit | Tag.Area | Tag.Ailment | Tag.Knockback | Tag.Physical, new[] { Subject.Clubs, Subject.PrimaryAttack }, "v2:stagger", "The weapon's blows build up more stagger. The blow that staggers an enemy, or lands on one already staggered, shatters him: everything within {radius} m of him takes {burst} of the weapon's damage - and so do you, for {self} of that burst.",
            GemCatalog.Flag(Stat.Bonebreaker, Subject.Clubs));
        bone.WeaponDamage = 1f;
        // self is read in Shatter as a fraction of the burst, clamped to 0–1.
        bone.Num("burst", 0.6f, true).Num("radius", 2.5f, false).Drawback("self", 0.1f, true);
        bone.Fixed.Add("burst");
        bone.Own = new Mod[] { Inc(Stat.AilmentBuildPct, 0.4f, Subject.Staggering), Inc(Stat.AreaPct, 0.3f) };
        yield return bone;
    }

    private static GemDef Q(string id, string name, ActionSlot slot, string weapons, Tag tags, Subject[] chips, string glyph, string text, params Mod[] grants)
        => new() { Id = id, Name = name, Role = Role.Technique, Replaces = slot, Weapons = weapons, Tags = tags, Chips = chips, Glyph = glyph, Text = text, Grants = grants };

    // --- Quake --------------------------------------------------------------------

    private static bool QuakeClaim(Attack a, StatSet s, Vector3 at)
    {
        if (!Quake.Is(a) || a.m_character != Player.m_localPlayer) { return false; }
        // Whatever Phantoms.Count makes of one plus the rolled chance, the clamp holds the result
        // to one or two aftershocks.
        int which = Mathf.Clamp(Phantoms.Count(1f + Aftershock.RollChance(a, s)), 1, 2);
        float radius = Aftershock.GrownRadius(a, s, a.m_attackRayWidth) * Quake.P("size");
        float delay = Quake.P("delay");
        // Makes the aftershock relative to the slam: 1.2 / 0.8 = 1.5. The Max guards a zero slam.
        float mul = Quake.P("aftershock") / Mathf.Max(0.01f, Quake.P("slam"));
        Vector3 point = Floor.Under(at, 3f, 8f);
        Vector3 forward = a.m_character.transform.forward;
        /// Each thump has its own body and its own ring: the second one a little to the
        /// side, so a second aftershock is seen coming rather than just happening.
        for (int i = 0; i < which; i++)
        {
            // The second landing is one metre from the first in a random direction, because
            // Vector3.forward has unit length.
            Vector3 to = i == 0 ? point : Floor.Under(point + Quaternion.AngleAxis(UnityEngine.Random.Range(0f, 360f), Vector3.up) * Vector3.forward, 3f, 8f);
            // With delay 1.2 and second 0.6, the thumps come at 1.2 s and 1.8 s.
            float when = delay + i * Quake.P("second");
            Aftershock.Queue(a, to, when, radius, mul, true, true);
            MeleeBFx.Draw(MeleeBFx.Shape.QuakeRing, a.m_character.GetZDOID(), to, forward, radius, when, MeleeBFx.Earth);
            // Queue and Draw take the relative delay. The burst list stores an absolute time,
            // which Tick compares against Time.time.
            bursts.Add(new Burst {At = to, Radius = radius, When = Time.time + when, Dir = forward});
            QuakeAftershocks++;
        }
        /// The ground's own anticipation warning.
        MeleeBFx.Play(MeleeBFx.Cue.QuakeRumble, point, forward);
        Quakes++;
        LastQuakeRadius = radius;
        LastQuakeDelay = delay;
        return true;
    }

    // --- Rending Line -------------------------------------------------------------

    private sealed class Ridge
    {
        public Attack Attack;
        public Vector3 From, Dir;
        public float Length, Width, Speed;
        public float Ran;
        /// <summary>
        /// Lives as long as the ridge, so a creature already struck on an earlier frame is handed
        /// over again each tick.
        /// </summary>
        public readonly HashSet<Character> Seen = new();
        public float Factor;
        /// Read once at the swing and assumed on every hit the ridge deals.
        public bool Secondary;
        public int Struck;
    }

    private static readonly System.Collections.Generic.List<Burst> bursts = new();
    public static int RidgesRun;
    public static int LastRidgeStruck;
    public static int LastBurstStruck;
    public static float LastRidgeLength;

    private static class Ridges
    {
        private static readonly List<Ridge> running = new();
        /// <summary>
        /// The layers the stopping raycast looks for.
        /// </summary>
        private static readonly int wallMask = LayerMask.GetMask("Default", "static_solid", "piece", "terrain");

        public static void Start(Attack a, Vector3 from, Vector3 dir)
        {
            StatSet s = S;
            // Length is 8 m times the range factor MeleeSkillsB.RangeOf returns for a slam-area
            // blow.
            float length = Rending.P("length") * MeleeSkillsB.RangeOf(s, a, HitTag.Slam | HitTag.Area);
            // Speed never drops below 2 m/s, so the ridge always reaches its end.
            Ridge r = new()
            {
                Attack = a, From = from, Dir = dir, Length = length,
                Width = Rending.P("width"), Speed = Mathf.Max(2f, Rending.P("speed")),
                Factor = 1f,
                Secondary = SecondaryAttacks.Secondary(a)
            };
            running.Add(r);
            RidgesRun++;
            LastRidgeLength = length;
            // Only the newest ridge is reported. Tick rewrites this as ridges strike.
            LastRidgeStruck = 0;
            MeleeBFx.Draw(MeleeBFx.Shape.RidgeRun, a.m_character.GetZDOID(), from, dir, length, r.Speed, MeleeBFx.Earth);
        }

        public static void Tick()
        {
            if (running.Count == 0) { return; }
            // Walks backwards so RemoveAt never shifts a ridge not yet visited.
            for (int j = running.Count - 1; j >= 0; j--)
            {
                Ridge r = running[j];
                Humanoid c = r.Attack.m_character;
                // A ridge whose owner is gone or dead is dropped with no end burst.
                if (c == null || c.IsDead()) { running.RemoveAt(j); continue; }
                /// Grows forward from the weapon until it hits something: a wall or a cliff, or
                /// its own reach.
                float now = Mathf.Min(r.Length, r.Ran + r.Speed * Time.deltaTime);
                Vector3 tip = Floor.Under(r.From + r.Dir * now, 3f, 8f);
                // The ray starts 0.8 m above the last tip and looks 0.3 m past this frame's step.
                // Dir is flat, so the height compared is always the start point's: the ridge stops
                // where the ground is more than 2.5 m above or below where it began.
                bool stopped = Physics.Raycast(r.From + r.Dir * r.Ran + Vector3.up * 0.8f, r.Dir, now - r.Ran + 0.3f, wallMask, QueryTriggerInteraction.Ignore)
                    || Mathf.Abs(tip.y - (r.From + r.Dir * r.Ran).y) > 2.5f;
                // A stopped ridge strikes nothing new this frame, but still bursts below at the
                // distance it had already run.
                if (stopped) { now = r.Ran; }
                // The swing's secondary flag stands in while the ridge strikes, and finally
                // restores whatever was there before, as it does for the pushed tag.
                bool? assume = SecondaryAttacks.Assume;
                SecondaryAttacks.Assume = r.Secondary;
                HitTag tag = HitContext.Push(HitTag.Slam | HitTag.Area);
                try
                {
                    if (now > r.Ran)
                    {
                        r.Struck += SkillBlows.Line(r.Attack, r.From + r.Dir * r.Ran, r.Dir, now - r.Ran,
                            r.Width, r.Factor, HitTag.Slam | HitTag.Area, r.Seen);
                    }
                    /// The feet that reappear under the tip as it moves on: a row of them,
                    /// not a smear - each one's own stamp makes the ridge look placed.
                    for (int k = Mathf.FloorToInt(r.Ran) + 1; k <= Mathf.FloorToInt(now) && k <= r.Length; k++)
                    {
                        MeleeBFx.Play(MeleeBFx.Cue.RidgeTooth, Floor.Under(r.From + r.Dir * k, 3f, 8f), r.Dir, (k % 2 == 0 ? 1f : 0.8f));
                    }
                    r.Ran = now;
                    // The small tolerance lets a float that stops just short of Length still count
                    // as spent.
                    bool spent = stopped || r.Ran >= r.Length - 0.001f;
                    if (spent)
                    {
                        running.RemoveAt(j);
                        float br = Rending.P("radius") * MeleeSkillsB.AreaOf(S, r.Attack, HitTag.Slam | HitTag.Area);
                        // With burst 0.9 and ridge 0.6 this is 1.5, relative to the attack's own
                        // multiplier.
                        float bf = Rending.P("burst") / Mathf.Max(0.01f, Rending.P("ridge"));
                        Vector3 burst = Floor.Under(r.From + r.Dir * r.Ran, 3f, 8f);
                        LastBurstStruck = SkillBlows.Sphere(r.Attack, burst, br, bf, HitTag.Slam | HitTag.Area);
                        MeleeBFx.Play(MeleeBFx.Cue.RidgeEnd, burst, r.Dir);
                        WaveFx.Area(WaveFx.Cue.SlamImpact, burst, Vector3.up, br);
                    }
                }
                catch (Exception e) { Guard.Report("rending line", e); running.Remove(r); }
                finally { HitContext.Pop(tag); SecondaryAttacks.Assume = assume; }
                // With several ridges running, this ends the frame holding the count of the one at
                // index 0.
                LastRidgeStruck = r.Struck;
            }
        }

        public static void Clear() => running.Clear();
    }

    [HarmonyPatch(typeof(Attack), nameof(Attack.OnAttackTrigger))]
    private static class RendingBlow
    {
        /// The blunt weapon's own blow sets the ridge at its feet and sends it off. Run at
        /// low priority, after the chain's own hit damage has been laid down, so the ridge
        /// is the dispatch's last word on that hit.
        [HarmonyPriority(Priority.Low)]
        private static void Postfix(Attack __instance)
        {
            if (__instance.m_character != Player.m_localPlayer || !Rending.Is(__instance)) { return; }
            // Equality with the local player, checked above, makes this cast hold.
            Player p = (Player)(__instance.m_character);
            Vector3 dir = p.GetLookDir();
            // The look direction is flattened. Looking straight up or down leaves almost nothing,
            // so the body's facing is used instead.
            dir.y = 0f;
            if (dir.sqrMagnitude < 0.0001f) { dir = p.transform.forward; }
            dir.Normalize();
            /// At the blow's own feet: a slam hits ahead of the player, the overhead off
            /// the weapon's own sweep, so the ridge starts under the point the blow lands
            /// on rather than at the player's own feet.
            Vector3 at = __instance.m_attackType == Attack.AttackType.Area
                ? Slams.SlamPoint(__instance)
                : p.transform.position + dir * Mathf.Max(1f, __instance.m_attackRange * 0.6f);
            // A failure is reported rather than thrown, so the rest of the attack dispatch still
            // runs.
            try { Ridges.Start(__instance, Floor.Under(at, 3f, 8f), dir); }
            catch (Exception e) { Guard.Report("rending line", e); }
        }
    }

    /// <summary>
    /// A queued aftershock's landing: when it comes due it heaves the ground where it lands
    /// and throws up three bursts around its edge.
    /// </summary>
    private sealed class Burst
    {
        public Vector3 At, Dir;
        public float Radius, When;
    }

    // --- Bonebreaker --------------------------------------------------------------

    /// <summary>
    /// Who stood staggering when each blow was dealt, so the blow that broke him can be
    /// told apart from the one that did not. Judged once, before the hit lands.
    /// </summary>
    private static readonly List<Character> staggered = new();
    public static int Shatters;
    public static int LastShatterStruck;
    public static float LastSelfDamage;
    public static int FillShatters;

    [HarmonyPatch(typeof(Attack), nameof(Attack.OnAttackTrigger))]
    private static class BoneBlow
    {
        [HarmonyPriority(Priority.High)]
        private static void Prefix(Attack __instance)
        {
            // Cleared on every trigger, whoever attacks, so one blow's record never carries into
            // the next.
            staggered.Clear();
            if (__instance.m_character != Player.m_localPlayer || !Bone.Is(__instance)) { return; }
            Humanoid p = __instance.m_character;
            // Looks at least 3 m around, or the reach plus 2: a 2 m reach gives 4 m.
            SkillBlows.Gather(p, p.transform.position, Mathf.Max(3f, __instance.m_attackRange + 2f), staggered);
            // Only those staggering before this hit stay on the list.
            staggered.RemoveAll(c => !c.IsStaggering());
        }

        [HarmonyPriority(Priority.Low)]
        private static void Postfix(Attack __instance)
        {
            if (__instance.m_character != Player.m_localPlayer || !Bone.Is(__instance)) { return; }
            Player p = (Player)(__instance.m_character);
            StatSet s = S;
            try
            {
                // Iterates over a copy, so any change to Blasts.Struck while shattering cannot
                // break the loop.
                foreach (Character c in new System.Collections.Generic.List<Character>(Blasts.Struck))
                {
                    if (c == null) { continue; }
                    /// The club rings on whatever it hit, staggered or not: that much of a
                    /// blow that lands at all.
                    MeleeBFx.Play(MeleeBFx.Cue.BoneHit, c.GetCenterPoint(), p.transform.forward, 0.8f);
                    /// One not yet staggering is looked at again once the blow has settled.
                    if (!staggered.Contains(c)) { p.StartCoroutine(FillOrShatter(__instance, p, c)); continue; }
                    Shatter(__instance, p, c, s);
                }
            }
            catch (Exception e) { Guard.Report("bonebreaker", e); }
        }

        /// <summary>
        /// Looks again shortly after the blow: if he staggers by then he shatters, otherwise
        /// the blow is only shown.
        /// </summary>
        private static IEnumerator FillOrShatter(Attack a, Player p, Character c)
        {
            // Runs on the player's coroutine, so it stops if the player object goes away.
            yield return new WaitForSeconds(0.12f);
            // Unity's null check also catches a destroyed character or player.
            if (c == null || c.IsDead() || p == null || p.IsDead()) { yield break; }
            if (c.IsStaggering())
            {
                try { Shatter(a, p, c, S); FillShatters++; }
                catch (Exception e) { Guard.Report("bonebreaker", e); }
            }
            else { SkillLooks.BoneBlow(p, c); }
        }

        /// <summary>
        /// The blow that broke him: a burst around the one it broke, and the small one the
        /// face costs its hand.
        /// </summary>
        private static void Shatter(Attack a, Player p, Character c, StatSet s)
        {
            // For example, a radius of 2.5 with an area factor of 1.2 gives 3 m.
            float r = Bone.P("radius") * MeleeSkillsB.AreaOf(s, a, HitTag.Area);
            float f = Bone.P("burst");
            Vector3 at = c.GetCenterPoint();
            /// The burst is dealt with the area tag pushed, like every other burst in this
            /// skill.
            HitTag tag = HitContext.Push(HitTag.Area);
            try
            {
                LastShatterStruck = SkillBlows.Sphere(a, at, r, f, HitTag.Area, c);
                /// The drawback's own hit: a share of the burst, taken by the player like
                /// any other self-inflicted blow.
                float self = HitBuilder.Make(a, c, at, p.transform.forward, f, HitTag.Area).GetTotalDamage() * Mathf.Clamp01(GemCatalog.Value(Bone.Def, "self", Bone.Rank));
                // Nothing is dealt to a dead player or one in god mode, though LastSelfDamage
                // still records the amount.
                if (self > 0f && !p.IsDead() && !p.InGodMode())
                {
                    HitData h = HitKinds.SkillSelfHit(p);
                    h.m_damage.m_blunt = self;
                    p.Damage(h);
                }
                LastSelfDamage = self;
            }
            finally { HitContext.Pop(tag); }
            Shatters++;
            MeleeBFx.Play(MeleeBFx.Cue.BoneShatter, at, p.transform.forward, r);
            SkillLooks.BoneShatter(c, r);
            MeleeBFx.Play(MeleeBFx.Cue.BoneSelf, p.GetCenterPoint(), p.transform.forward);
        }
    }

    /// <summary>Leaving the world: ridges, bursts and marks never outlive it.</summary>
    [HarmonyPatch(typeof(ZNet), nameof(ZNet.Shutdown))]
    private static class ExitWorld
    {
        private static void Prefix()
        {
            // Pending visuals, running ridges and the stagger record are all dropped, so nothing
            // fires in the next world.
            bursts.Clear();
            Ridges.Clear();
            staggered.Clear();
        }
    }

    /// <summary>
    /// Everything the skill holds moving is advanced from here, once per frame of the local
    /// player: aftershock landings that have come due, then the running ridges.
    /// </summary>
    [HarmonyPatch(typeof(Player), "Update")]
    private static class Tick
    {
        private static void Postfix(Player __instance)
        {
            if (__instance != Player.m_localPlayer) { return; }
            // Walks backwards so removing a landed burst keeps the rest in place.
            for (int i = bursts.Count - 1; i >= 0; i--)
            {
                Burst b = bursts[i];
                // A burst not yet due is left for a later frame.
                if (Time.time < b.When) { continue; }
                bursts.RemoveAt(i);
                MeleeBFx.Play(MeleeBFx.Cue.QuakeHeave, b.At, Vector3.up);
                for (int k = 0; k < 3; k++)
                {
                    // Three points spaced 120° apart with up to 25° of jitter, each at 0.9 of the
                    // radius out along the rotated swing direction.
                    Vector3 edge = b.At + Quaternion.AngleAxis(120f * k + UnityEngine.Random.Range(-25f, 25f), Vector3.up) * b.Dir * b.Radius * 0.9f;
                    MeleeBFx.Play(MeleeBFx.Cue.QuakeBurst, Floor.Under(edge, 3f, 8f), Vector3.up);
                }
            }
            // Ridges advance after the landed bursts, on every frame of the local player.
            Ridges.Tick();
        }
    }
}
