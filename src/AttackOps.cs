/*
 * Applies the local player's attack masteries through per-hit math and Harmony patches. Shape
 * adjusts an outgoing hit: it trades damage for push, and it moves stagger from primary hits to
 * secondary hits. During DoAreaAttack, the prefix resizes the attack's search and publishes a
 * thread-static AreaShape. The Character.Damage prefix uses that shape to drop targets outside a
 * cone or two circles, and the finalizer clears it and restores the attack. On the target's owner,
 * RPC_Damage crushes a primed target once per priming, and RPC_Stagger queues slow-downs that
 * Player.Update winds down.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree;

/// <summary>
/// Attack-side mastery effects: damage traded for push and stagger,
/// cone and twin-circle area attacks, crushing primed targets and
/// lingering staggers.
/// </summary>
public static class AttackOps
{
    /// <summary>
    /// Stagger share banked by primary hits. It stays valid until carryUntil and is claimed by the
    /// first secondary attack that uses it.
    /// </summary>
    private static float carry;
    private static float carryUntil;
    private static Attack carryAttack;

    /// <summary>
    /// Non-null only while DoAreaAttack runs, and ThreadStatic ties it to the thread running that
    /// attack.
    /// </summary>
    [ThreadStatic] private static AreaShape shape;

    /// <summary>
    /// Tiny extra width per character. Area attacks no wider than this are left unshaped.
    /// </summary>
    private const float CreatureSearch = 0.05f;

    private static StatSet S => Progress.Current?.Stats;

    private static bool Has(Stat s) => S?.Has(s) ?? false;

    public static void Shape(HitData hit, StatSet s, WeaponProfile profile, bool secondary, float increased)
    {
        if (hit == null || s == null) return;
        var player = Player.m_localPlayer;
        if (player == null || hit.GetAttacker() != player) return;

        float total = hit.m_damage.GetTotalDamage();
        bool melee = profile.Combat == CombatCategory.Melee && !hit.m_ranged;

        if (s.Has(Stat.MasteryAlternative1) && profile.Combat != CombatCategory.Spell)
        {
            float share = Tunables.Of("alt.stagger-carry");
            if (!secondary)
            {
                hit.m_staggerMultiplier *= 1f - share;
                // The banked share stacks only while the previous window is still open. For
                // example, share 0.3 with cap 0.6 gives 0.3, then 0.6, then stays at 0.6.
                carry = Mathf.Min(Tunables.Of("alt.stagger-cap"), (Time.time < carryUntil ? carry : 0f) + share);
                carryUntil = Time.time + Tunables.Of("alt.stagger-window");
            }
            else if (Time.time < carryUntil && carry > 0f)
            {
                var current = player.m_currentAttack;
                // The first secondary attack claims the carry. Hits from any other attack get
                // nothing until Attack.Stop frees it.
                if (carryAttack == null || carryAttack == current)
                {
                    carryAttack = current;
                    hit.m_staggerMultiplier *= 1f + carry;
                }
            }
        }

        // The stagger carry above still applies to zero-damage hits, but the push trades below
        // need damage to move.
        if (total <= 0f) return;

        float push = 0f;
        if (melee && s.Has(Stat.MasteryMelee2) && increased > 0f)
        {
            // increased/(1+increased) is the part of the damage that comes from the increase. For
            // example, total 100 with increased 0.5 gives 33.3; with a push share of 0.5, 16.7 is
            // moved and damage is scaled by 83.3/100.
            float moved = total * increased / (1f + increased) * Tunables.Of("melee.push-share");
            hit.m_damage.Modify((total - moved) / total);
            total -= moved;
            push += moved * Tunables.Of("melee.push-per-damage");
        }

        if (s.Has(Stat.MasteryArmourattacks1) && profile.Combat != CombatCategory.Spell && hit.m_damage.m_blunt > 0f)
        {
            float fromArmour = s.FromSource(Stat.DamagePct, AffixSource.Armour,
                Subjects.Of(new[] { Subject.Attack, Subject.Blunt }));
            if (fromArmour > 0f)
            {
                // fromArmour over (1+increased) is armour's part of the blunt bonus, clamped to
                // 0..1, so only that portion of the blunt damage turns into push.
                float moved = hit.m_damage.m_blunt
                              * Mathf.Clamp01(fromArmour / (1f + Mathf.Max(0f, increased)))
                              * Tunables.Of("butt.push-share");
                hit.m_damage.m_blunt -= moved;
                push += moved * Tunables.Of("melee.push-per-damage");
            }
        }

        if (secondary && s.Has(Stat.MasteryFort1) && NewResources.Fortification > 0f)
        {
            float spent = NewResources.Fortification * Tunables.Of("fort.push-share");
            // Push is added only when the fortification spend succeeds.
            if (spent > 0f && NewResources.SpendFortification(spent))
                push += spent * Tunables.Of("fort.push-per-point");
        }

        if (push > 0f) hit.m_pushForce += push;
    }

    private static bool Inside(AreaShape sh, Vector3 p) =>
        sh.Cone ? InCone(sh.Apex, sh.Fwd, sh.Len, p) : InTwin(sh.Centre, sh.Right, sh.Len, p);

    public static bool InCone(Vector3 apex, Vector3 fwd, float len, Vector3 p)
    {
        var d = p - apex;
        d.y = 0f;
        float dist = d.magnitude;
        if (dist > len) return false;
        // Points within 0.5 of the apex count as inside, since the direction to a point that close
        // says little.
        if (dist < 0.5f) return true;
        fwd.y = 0f;
        // Allowing 45 degrees either side of forward gives a 90-degree cone, judged on the ground
        // plane.
        return Vector3.Angle(fwd, d) <= 45f;
    }

    public static bool InTwin(Vector3 centre, Vector3 right, float r2, Vector3 p)
    {
        // Circles of radius r2 centred r2 to each side touch at centre, so together they span 4·r2
        // across.
        var left  = centre + right * r2;
        var other = centre - right * r2;
        return Flat(p - left) <= r2 || Flat(p - other) <= r2;
    }

    public static float ConeLength(float r) => 2f * r;

    /// <summary>
    /// Two circles of radius r/√2 cover the same total area as one circle of radius r. For example,
    /// r 4 gives 2.83 each, spanning 11.3 across.
    /// </summary>
    public static float TwinRadius(float r) => r / Mathf.Sqrt(2f);

    private static float Flat(Vector3 v)
    {
        v.y = 0f;
        return v.magnitude;
    }

    public static bool Primed(Character c)
    {
        if (c == null) return false;
        float threshold = c.GetStaggerTreshold();
        // A zero or negative threshold never counts as primed.
        return threshold > 0f && c.m_staggerDamage >= threshold * Tunables.Of("stagger.primed");
    }

    /// <summary>
    /// Packs the instance id and the player id into one key for the crushed set.
    /// </summary>
    private static long Key(Character c, Player p) => ((long)c.GetInstanceID() << 20) ^ p.GetPlayerID();

    /// <summary>
    /// Target-and-player pairs already crushed during their current priming.
    /// </summary>
    private static readonly HashSet<long> crushed = new HashSet<long>();
    private static readonly List<Linger> lingers = new List<Linger>();

    [HarmonyPatch(typeof(Attack), nameof(Attack.Stop))]
    private static class AltSpent
    {
        private static void Postfix(Attack __instance)
        {
            // Only the attack that claimed the carry releases it, and any unused share is dropped.
            if (__instance != carryAttack) return;
            carryAttack = null;
            carry = 0f;
        }
    }

    private sealed class AreaShape
    {
        public Vector3 Apex;
        public Vector3 Fwd;
        public Vector3 Right;
        public Vector3 Centre;
        public float R;
        public float Len;
        public bool Cone;
    }

    [HarmonyPatch(typeof(Attack), nameof(Attack.DoAreaAttack))]
    private static class Area
    {
        /// <summary>
        /// Low priority runs this after other prefixes, so it reads the width they leave behind.
        /// </summary>
        [HarmonyPriority(Priority.Low)]
        private static void Prefix(Attack __instance, out AreaSaved __state)
        {
            __state = default;
            var player = __instance.m_character as Player;
            if (player == null || player != Player.m_localPlayer) return;

            bool cone = Has(Stat.MasteryArea1);
            // The cone wins when both masteries are held.
            bool twin = !cone && Has(Stat.MasteryArea2);
            if (!cone && !twin) return;

            var body = player.transform;
            var origin = __instance.GetAttackOrigin();
            float width = __instance.m_attackRayWidth;
            if (width <= CreatureSearch) return;

            // Values are saved only when the attack will be reshaped. A default AreaSaved has On
            // false, so the finalizer skips it.
            __state = new AreaSaved
            {
                On = true,
                Width = __instance.m_attackRayWidth,
                Extra = __instance.m_attackRayWidthCharExtra,
                Range = __instance.m_attackRange,
            };

            // Centre of the original strike area in front of the player, from which the twin
            // circles are offset sideways.
            var centre = origin.position + Vector3.up * __instance.m_attackHeight
                         + body.forward * __instance.m_attackRange + body.right * __instance.m_attackOffset;
            var sh = new AreaShape { Fwd = body.forward, Right = body.right, R = width, Centre = centre, Cone = cone };

            if (cone)
            {
                sh.Apex = body.position + Vector3.up * __instance.m_attackHeight;
                sh.Len = ConeLength(width);
                // Zero range pulls the search onto the attacker, and a width equal to the cone
                // length reaches the cone's tip. The damage filter then trims the hits to the
                // cone.
                __instance.m_attackRange = 0f;
                __instance.m_attackRayWidth = sh.Len;
                __instance.m_attackRayWidthCharExtra = CreatureSearch;
                WaveFx.Play(WaveFx.Cue.Ridge, sh.Apex + sh.Fwd * width, sh.Fwd, 1f);
                WaveFx.Play(WaveFx.Cue.Ridge, sh.Apex + sh.Fwd * sh.Len * 0.85f, sh.Fwd, 1f);
            }
            else
            {
                float r = TwinRadius(width);
                sh.Len = r;
                // From centre, the farthest point of either circle is 2r away, so this width
                // covers both circles. For example, width 4 gives r 2.83 and a search width of
                // 5.66.
                __instance.m_attackRayWidth = 2f * r;
                __instance.m_attackRayWidthCharExtra = CreatureSearch;
                WaveFx.Area(WaveFx.Cue.SlamImpact, centre + sh.Right * r, Vector3.up, r);
                WaveFx.Area(WaveFx.Cue.SlamImpact, centre - sh.Right * r, Vector3.up, r);
            }

            // Published last, after every early return, so the damage filter only ever sees a
            // complete shape.
            shape = sh;
        }

        /// <summary>
        /// Runs even when DoAreaAttack throws, so the shape never outlives the attack and the
        /// original width, extra width and range always come back.
        /// </summary>
        private static void Finalizer(Attack __instance, AreaSaved __state)
        {
            if (!__state.On) return;
            shape = null;
            __instance.m_attackRayWidth = __state.Width;
            __instance.m_attackRayWidthCharExtra = __state.Extra;
            __instance.m_attackRange = __state.Range;
        }
    }

    [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
    private static class AreaFilter
    {
        /// <summary>
        /// First priority drops targets outside the shape before other Damage prefixes act, and
        /// returning false skips Damage for them.
        /// </summary>
        [HarmonyPriority(Priority.First)]
        private static bool Prefix(Character __instance)
        {
            var sh = shape;
            if (sh == null || __instance == null) return true;
            // Either the body centre or the feet being inside is enough, so targets at the edge
            // still count.
            return Inside(sh, __instance.GetCenterPoint()) || Inside(sh, __instance.transform.position);
        }
    }

    [HarmonyPatch(typeof(Character), nameof(Character.RPC_Damage))]
    private static class Owner
    {
        [HarmonyPriority(Priority.High)]
        private static void Prefix(Character __instance, HitData hit)
        {
            // Only the target's owner applies this, and never to players.
            if (__instance == null || hit == null || __instance.IsPlayer()
                || __instance.m_nview == null || !__instance.m_nview.IsOwner()) return;

            int flags = HitFlags.Of(hit);
            if ((flags & 1) == 0) return;

            var player = hit.GetAttacker() as Player;
            if (player == null) return;

            if (!Primed(__instance))
            {
                // Leaving the primed state clears the pair, so the next priming can be crushed
                // again.
                crushed.Remove(Key(__instance, player));
                return;
            }

            // Add fails for a pair already crushed, so each priming crushes at most once.
            if (ElementalBonuses.Read(player, Stat.MasteryStagger1) > 0f && crushed.Add(Key(__instance, player)))
            {
                hit.m_damage.Modify(Tunables.Of("crush.damage"));
                // Forces the stagger multiplier to at least 100.
                hit.m_staggerMultiplier = Mathf.Max(hit.m_staggerMultiplier, 100f);
                WaveFx.Play(WaveFx.Cue.ParryStun, __instance.GetCenterPoint(), Vector3.up, 0.7f);
            }

            if ((flags & 4) != 0 && ElementalBonuses.Read(player, Stat.MasteryClubs2) > 0f && hit.m_pushForce > 0f)
            {
                float trade = Tunables.Of("club.trade");
                // For example, push 20 with trade 0.5 moves 10: push drops to 10 and stagger is
                // multiplied by 1 + 10 × stagger-per-push.
                float traded = hit.m_pushForce * trade;
                hit.m_pushForce -= traded;
                hit.m_staggerMultiplier *= 1f + traded * Tunables.Of("club.stagger-per-push");
            }
        }
    }

    /// <summary>
    /// One slowed target. End caps the slow, Share is the fraction of the stagger threshold left as
    /// stagger damage afterwards, and Seen records that the stagger was observed.
    /// </summary>
    private sealed class Linger
    {
        public Character C;
        public float End;
        public float Share;
        public float Start;
        public bool Seen;
    }

    [HarmonyPatch(typeof(Character), nameof(Character.RPC_Stagger))]
    private static class Heavy
    {
        private static void Postfix(Character __instance)
        {
            if (__instance == null || __instance.IsPlayer()
                || __instance.m_nview == null || !__instance.m_nview.IsOwner()) return;

            var player = __instance.m_lastHit?.GetAttacker() as Player;
            if (player == null || ElementalBonuses.Read(player, Stat.MasteryStagger2) <= 0f) return;

            // Slows the animation at once; Tick keeps it slowed and later ends the slow.
            __instance.m_zanim?.SetSpeed(Tunables.Of("control.speed"));
            lingers.Add(new Linger
            {
                C = __instance,
                End = Time.time + Tunables.Of("control.max"),
                Share = Tunables.Of("control.linger"),
                Start = Time.time,
            });
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.Update))]
    private static class Tick
    {
        private static void Postfix(Player __instance)
        {
            if (__instance != Player.m_localPlayer || lingers.Count == 0) return;

            // Walking the list backwards lets RemoveAt run without skipping entries.
            for (int i = lingers.Count - 1; i >= 0; i--)
            {
                var l = lingers[i];
                if (l.C == null || l.C.IsDead())
                {
                    lingers.RemoveAt(i);
                    continue;
                }

                bool staggering = l.C.IsStaggering();
                if (staggering) l.Seen = true;

                // The target stays slowed while End has not passed and it is either staggering or,
                // if no stagger has been seen yet, within 0.5 s of the start.
                if (Time.time < l.End && (staggering || !l.Seen && Time.time - l.Start < 0.5f))
                {
                    l.C.m_zanim?.SetSpeed(Tunables.Of("control.speed"));
                    continue;
                }

                // Normal speed comes back on every exit, even when this client is not the owner.
                l.C.m_zanim?.SetSpeed(1f);
                if (l.C.m_nview != null && l.C.m_nview.IsOwner())
                    l.C.m_staggerDamage = Mathf.Max(l.C.m_staggerDamage, l.C.GetStaggerTreshold() * l.Share);
                lingers.RemoveAt(i);
            }
        }
    }

    /// <summary>
    /// Original attack values for the finalizer, with On marking whether the prefix changed them.
    /// </summary>
    private struct AreaSaved
    {
        public bool On;
        public float Width;
        public float Extra;
        public float Range;
    }
}
