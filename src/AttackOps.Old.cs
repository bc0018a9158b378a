/*
 * Reshapes the local player's hits and area attacks through Harmony patches. Shape cuts part of a
 * primary strike's stagger and banks it as carry, which a later secondary attack claims; it also
 * moves part of the damage into push force. An area-attack prefix reshapes the query into a cone
 * or twin circles and publishes the shape in a thread-static field that the Character.Damage
 * prefix reads to drop targets outside it, and a finalizer restores the fields. On the owning
 * instance, RPC_Damage applies a crush once per priming and trades push for stagger, while
 * RPC_Stagger queues slowdowns that the local Player.Update ticks down.
 */
using System.Collections.Generic;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    /// <summary>Passive's attack-shape work.</summary>
    public static class AttackOps
    {
        /// <summary>
        /// Null when no progress is loaded, in which case Has returns false for every stat.
        /// </summary>
        static StatSet S => Progress.Current?.Stats;
        static bool Has(Stat s) => S?.Has(s) ?? false;

        /// <summary>Reshapes a hit the local player dealt: stagger carry, and push from damage, armour and fortification.</summary>
        public static void Shape(HitData hit, StatSet s, WeaponProfile profile, bool secondary,
                                 float increased)
        {
            if (hit == null || s == null) return;
            Player p = Player.m_localPlayer;
            // Only hits whose attacker is the local player are reshaped; all others leave
            // unchanged.
            if (p == null || hit.GetAttacker() != (Character)p) return;
            float damage = hit.m_damage.GetTotalDamage();
            bool melee = profile.Combat == CombatCategory.Melee && !hit.m_ranged;
            if (s.Has(Stat.MasteryAlternative1) && profile.Combat != CombatCategory.Spell)
            {
                float share = Tunables.Of("alt.stagger-carry");
                // A primary strike gives up a share of its stagger and banks it. Carry adds up
                // across primaries inside the window, up to the cap: with a share of 0.3 and a cap
                // of 0.5, two quick primaries give min(0.5, 0.3 + 0.3) = 0.5.
                if (!secondary)
                {
                    hit.m_staggerMultiplier *= 1f - share;
                    carry = Mathf.Min(Tunables.Of("alt.stagger-cap"),
                        (Time.time < carryUntil ? carry : 0f) + share);
                    // Each primary restarts the window, so a steady chain of primaries keeps the
                    // carry alive.
                    carryUntil = Time.time + Tunables.Of("alt.stagger-window");
                }
                else if (Time.time < carryUntil && carry > 0f)
                {
                    Attack current = p.m_currentAttack;
                    // The first secondary Attack to use the carry claims it, and every later hit
                    // of that same attack is boosted again, because carry is not reduced here.
                    // Other attacks get nothing until AltSpent clears the claim.
                    if (carryAttack == null || carryAttack == current)
                    {
                        carryAttack = current;
                        hit.m_staggerMultiplier *= 1f + carry;
                    }
                }
            }
            // The stagger changes above apply even to hits with no damage; the push steps below
            // need damage, which also keeps the division on the next lines from hitting zero.
            if (damage <= 0f) return;
            float push = 0f;
            if (melee && s.Has(Stat.MasteryMelee2) && increased > 0f)
            {
                // The bonus part of damage is damage times increased over one plus increased. With
                // damage 150 and increased 0.5, 50 is bonus, and a push share of 0.4 moves 20. The
                // Modify call then scales every damage type by the remaining 130/150.
                float moved = damage * increased / (1f + increased) * Tunables.Of("melee.push-share");
                hit.m_damage.Modify((damage - moved) / damage);
                damage -= moved;
                push += moved * Tunables.Of("melee.push-per-damage");
            }
            if (s.Has(Stat.MasteryArmourattacks1) && profile.Combat != CombatCategory.Spell
                && hit.m_damage.m_blunt > 0f)
            {
                // Only the damage percent that comes from armour affixes for blunt attacks counts
                // here.
                float src = s.FromSource(Stat.DamagePct, AffixSource.Armour,
                    Subjects.Of(Subject.Attack, Subject.Blunt));
                if (src > 0f)
                {
                    // Armour's part of the total increase, clamped to at most 1, picks the
                    // fraction of blunt damage moved. With src 0.2 and increased 0.6, that is 0.2
                    // / 1.6 = 0.125 of the blunt damage before the push share.
                    float moved = hit.m_damage.m_blunt
                        * Mathf.Clamp01(src / (1f + Mathf.Max(0f, increased))) * Tunables.Of("butt.push-share");
                    hit.m_damage.m_blunt -= moved;
                    push += moved * Tunables.Of("melee.push-per-damage");
                }
            }
            // Fortification turns into push only on secondary attacks, and only when the spend
            // succeeds.
            if (secondary && s.Has(Stat.MasteryFort1) && NewResources.Fortification > 0f)
            {
                float round = NewResources.Fortification * Tunables.Of("fort.push-share");
                if (round > 0f && NewResources.SpendFortification(round))
                    push += round * Tunables.Of("fort.push-per-point");
            }
            // The push is added on top of any push force the hit already carries.
            if (push > 0f) hit.m_pushForce += push;
        }

        /// <summary>Targets already crushed while primed; a target leaves the set once it is no longer primed.</summary>
        static readonly HashSet<long> crushed = new HashSet<long>();
        static readonly List<Linger> lingers = new List<Linger>();

        /// <summary>Stagger carried from a primary strike into the secondary attack that follows it.</summary>
        static float carry, carryUntil;
        /// <summary>
        /// The secondary attack that claimed the carry; null means no attack has claimed it yet.
        /// </summary>
        static Attack carryAttack;
        /// <summary>
        /// Set only between the Area prefix and its finalizer on the same thread; AreaFilter treats
        /// null as no reshaping in progress.
        /// </summary>
        [System.ThreadStatic] static AreaShape shape;

        [HarmonyPatch(typeof(Attack), "Stop")]
        static class AltSpent
        {
            /// <summary>
            /// Clears the carry when the claiming attack stops, so the next secondary attack cannot
            /// reuse it.
            /// </summary>
            static void Postfix(Attack __instance)
            { if (ReferenceEquals(__instance, carryAttack)) { carryAttack = null; carry = 0f; } }
        }

        /// <summary>
        /// Ray widths at or below this are left alone, and it becomes the per-character extra width
        /// while a shape is active.
        /// </summary>
        const float CreatureSearch = 0.05f;

        /// <summary>The reshaped area of an area attack: a cone or two circles.</summary>
        sealed class AreaShape
        {
            public Vector3 Apex, Fwd, Right, Centre;
            public float R, Len;
            public bool Cone;
        }

        [HarmonyPatch(typeof(Attack), "DoAreaAttack")]
        static class Area
        {
            /// <summary>
            /// Low priority makes this prefix run after prefixes of normal priority.
            /// </summary>
            [HarmonyPriority(Priority.Low)]
            static void Prefix(Attack __instance, out Saved __state)
            {
                // With On false, the finalizer restores nothing for attacks this prefix skips.
                __state = default;
                Player p = __instance.m_character as Player;
                if (p == null || p != Player.m_localPlayer) return;
                // The cone takes precedence when both stats are held.
                bool cone = Has(Stat.MasteryArea1), twin = !cone && Has(Stat.MasteryArea2);
                if (!cone && !twin) return;
                Transform the = p.transform;
                Transform orig = __instance.GetAttackOrigin();
                float r = __instance.m_attackRayWidth;
                if (r <= CreatureSearch) return;
                __state = new Saved { On = true, Width = __instance.m_attackRayWidth,
                    Extra = __instance.m_attackRayWidthCharExtra, Range = __instance.m_attackRange };
                // Centre of the original area: the origin raised by the attack height, moved
                // forward by the range and sideways by the offset.
                Vector3 c = orig.position + Vector3.up * __instance.m_attackHeight
                    + the.forward * __instance.m_attackRange + the.right * __instance.m_attackOffset;
                AreaShape sh = new AreaShape { Fwd = the.forward, Right = the.right, R = r, Centre = c, Cone = cone };
                if (cone)
                {
                    sh.Apex = the.position + Vector3.up * __instance.m_attackHeight;
                    sh.Len = ConeLength(r);
                    // With range zero and width set to the cone's length, the query reaches as far
                    // as the cone, and AreaFilter then rejects targets outside its angle.
                    __instance.m_attackRange = 0f;
                    __instance.m_attackRayWidth = sh.Len;
                    __instance.m_attackRayWidthCharExtra = CreatureSearch;
                    WaveFx.Play(WaveFx.Cue.Ridge, sh.Apex + sh.Fwd * r, sh.Fwd, 1f);
                    WaveFx.Play(WaveFx.Cue.Ridge, sh.Apex + sh.Fwd * sh.Len * 0.85f, sh.Fwd, 1f);
                }
                else
                {
                    /* Two circles of r over root two, side by side across the centre. */
                    float rt = TwinRadius(r);
                    // Each circle gets half the original area: 2·π(r/√2)² = πr². For r = 2, rt ≈
                    // 1.41 and the width becomes about 2.83.
                    sh.Len = rt;
                    __instance.m_attackRayWidth = 2f * rt;
                    __instance.m_attackRayWidthCharExtra = CreatureSearch;
                    WaveFx.Area(WaveFx.Cue.SlamImpact, c + sh.Right * rt, Vector3.up, rt);
                    WaveFx.Area(WaveFx.Cue.SlamImpact, c - sh.Right * rt, Vector3.up, rt);
                }
                shape = sh;
            }

            /// <summary>
            /// A Harmony finalizer runs even when DoAreaAttack throws, so the shape is cleared and
            /// the fields are restored in every case.
            /// </summary>
            static void Finalizer(Attack __instance, Saved __state)
            {
                if (!__state.On) return;
                shape = null;
                __instance.m_attackRayWidth = __state.Width;
                __instance.m_attackRayWidthCharExtra = __state.Extra;
                __instance.m_attackRange = __state.Range;
            }
        }

        /// <summary>Whether a point lies in the current shape.</summary>
        static bool Inside(AreaShape sh, Vector3 p)
        {
            return sh.Cone ? InCone(sh.Apex, sh.Fwd, sh.Len, p) : InTwin(sh.Centre, sh.Right, sh.Len, p);
        }

        [HarmonyPatch(typeof(Character), "Damage")]
        static class AreaFilter
        {
            /// <summary>
            /// First priority runs this before other prefixes; returning false skips Damage for a
            /// target outside the shape.
            /// </summary>
            [HarmonyPriority(Priority.First)]
            static bool Prefix(Character __instance)
            {
                AreaShape sh = shape;
                if (sh == null || __instance == null) return true;
                // Either the centre point or the root position being inside is enough, so tall or
                // offset creatures still count.
                return Inside(sh, __instance.GetCenterPoint()) || Inside(sh, __instance.transform.position);
            }
        }

        /// <summary>The simulating instance applies the hit; it deserializes a copy, so its flags are the only seam to shape there.</summary>
        [HarmonyPatch(typeof(Character), "RPC_Damage")]
        static class Owner
        {
            [HarmonyPriority(Priority.High)]
            static void Prefix(Character __instance, HitData hit)
            {
                // Works only on non-player characters whose network view is owned here.
                if (__instance == null || hit == null || __instance.IsPlayer()
                    || __instance.m_nview == null || !__instance.m_nview.IsOwner()) return;
                int f = HitFlags.Of(hit);
                // Only hits with the lowest flag bit go on; the value 4 further gates the club
                // trade below.
                if ((f & 1) == 0) return;
                Player p = hit.GetAttacker() as Player;
                if (p == null) return;
                // Dropping the key once the target is no longer primed lets a later priming crush
                // again.
                if (!Primed(__instance)) { crushed.Remove(Key(__instance, p)); return; }
                // HashSet.Add returns false for a pair already present, so the crush applies once
                // per priming for each target and attacker.
                if (ElementalBonuses.Read(p, Stat.MasteryStagger1) > 0f && crushed.Add(Key(__instance, p)))
                {
                    hit.m_damage.Modify(Tunables.Of("crush.damage"));
                    hit.m_staggerMultiplier = Mathf.Max(hit.m_staggerMultiplier, 100f);
                    WaveFx.Play(WaveFx.Cue.ParryStun, __instance.GetCenterPoint(), Vector3.up, 0.7f);
                }
                if ((f & 4) != 0 && ElementalBonuses.Read(p, Stat.MasteryClubs2) > 0f
                    && hit.m_pushForce > 0f)
                {
                    /* Trade part of the push force for stagger. */
                    float converted = Tunables.Of("club.trade");
                    // With a push of 40 and a trade of 0.25, 10 moves: push falls to 30 and
                    // stagger is multiplied by 1 + 10 times the per-push rate.
                    float moved = hit.m_pushForce * converted;
                    hit.m_pushForce -= moved;
                    hit.m_staggerMultiplier *= 1f + moved * Tunables.Of("club.stagger-per-push");
                }
            }
        }

        /// <summary>Key for a target and the player attacking it.</summary>
        static long Key(Character c, Player p) { return ((long)c.GetInstanceID() << 20) ^ p.GetPlayerID(); }

        /// <summary>Primed to break: over what stagger leaves it open to, with a table value behind it.</summary>
        public static bool Primed(Character c)
        {
            if (c == null) return false;
            float stagger = c.GetStaggerTreshold();
            // A zero or negative threshold never primes. With a threshold of 100 and a primed
            // factor of 0.8, stagger damage of 80 or more counts.
            return stagger > 0f && c.m_staggerDamage >= stagger * Tunables.Of("stagger.primed");
        }

        sealed class Linger
        {
            public Character C;
            /// <summary>
            /// End is a hard deadline, Share is the fraction of the stagger threshold left behind,
            /// and Start is when the record was made.
            /// </summary>
            public float End, Share, Start;
            /// <summary>
            /// Set once the target is seen staggering; after that, the slowdown ends as soon as the
            /// stagger does.
            /// </summary>
            public bool Seen;
        }

        [HarmonyPatch(typeof(Character), "RPC_Stagger")]
        static class Heavy
        {
            static void Postfix(Character __instance)
            {
                if (__instance == null || __instance.IsPlayer()
                    || __instance.m_nview == null || !__instance.m_nview.IsOwner()) return;
                // The attacker is taken from the target's last hit; only players holding the stat
                // trigger the slowdown.
                Player p = __instance.m_lastHit?.GetAttacker() as Player;
                if (p == null || ElementalBonuses.Read(p, Stat.MasteryStagger2) <= 0f) return;
                /* Slow the target while it stays staggered. */
                __instance.m_zanim?.SetSpeed(Tunables.Of("control.speed"));
                lingers.Add(new Linger { C = __instance, End = Time.time + Tunables.Of("control.max"),
                    Share = Tunables.Of("control.linger"), Start = Time.time });
            }
        }

        /// <summary>Holds the slowdown while the target is staggered, then leaves a share of its stagger behind.</summary>
        [HarmonyPatch(typeof(Player), "Update")]
        static class Tick
        {
            static void Postfix(Player __instance)
            {
                // Only the local player's Update drives the list, so it advances once per frame
                // and not once per player. The backward loop keeps RemoveAt from skipping entries.
                if (__instance != Player.m_localPlayer || lingers.Count == 0) return;
                for (int i = lingers.Count - 1; i >= 0; i--)
                {
                    Linger L = lingers[i];
                    if (L.C == null || L.C.IsDead()) { lingers.RemoveAt(i); continue; }
                    /* The stagger may start a few frames after it was recorded; wait briefly for it. */
                    bool stag = L.C.IsStaggering();
                    if (stag) L.Seen = true;
                    // The slowdown holds until End, while the target is staggering or, before any
                    // stagger is seen, for up to 0.5 seconds after the record.
                    if (Time.time < L.End && (stag || (!L.Seen && Time.time - L.Start < 0.5f)))
                    { L.C.m_zanim?.SetSpeed(Tunables.Of("control.speed")); continue; }
                    L.C.m_zanim?.SetSpeed(1f);
                    // Only the owner raises stagger damage, to at least Share of the threshold:
                    // with a threshold of 100 and a share of 0.4, it becomes at least 40.
                    if (L.C.m_nview != null && L.C.m_nview.IsOwner())
                        L.C.m_staggerDamage = Mathf.Max(L.C.m_staggerDamage,
                            L.C.GetStaggerTreshold() * L.Share);
                    lingers.RemoveAt(i);
                }
            }
        }

        /// <summary>Whether a point is in the cone: within the length, and either very near the apex or within
        /// 45 degrees of forward on the flat.</summary>
        public static bool InCone(Vector3 apex, Vector3 fwd, float len, Vector3 p)
        {
            // Height is dropped, so the test is made on the horizontal plane.
            Vector3 d = p - apex; d.y = 0f;
            float m = d.magnitude;
            if (m > len) return false;
            if (m < 0.5f) return true;
            fwd.y = 0f;
            // 45 degrees either side of forward gives a cone 90 degrees wide.
            return Vector3.Angle(fwd, d) <= 45f;
        }

        /// <summary>Whether a point is inside either of the twin circles, measured on the flat.</summary>
        public static bool InTwin(Vector3 centre, Vector3 right, float r2, Vector3 p)
        {
            // The circles sit r2 to either side of the centre, so they touch at the centre.
            Vector3 a = centre + right * r2, b = centre - right * r2;
            return Flat(p - a) <= r2 || Flat(p - b) <= r2;
        }

        /// <summary>The cone's length: twice the radius.</summary>
        public static float ConeLength(float r) { return 2f * r; }

        /// <summary>Each twin circle's radius, so together they cover exactly what one of radius <paramref name="r"/> would.</summary>
        public static float TwinRadius(float r) { return r / Mathf.Sqrt(2f); }

        static float Flat(Vector3 v) { v.y = 0f; return v.magnitude; }

        /// <summary>
        /// Original width, extra width and range; On marks whether the prefix changed them.
        /// </summary>
        struct Saved { public bool On; public float Width, Extra, Range; }
    }
}
