/*
 * Adds paced extra melee strikes after a swing. A prefix on Attack.OnAttackTrigger tags eligible
 * swings as strikes in HitContext. Its postfix reads the extra-strike count, collects the hostiles
 * the swing struck and queues one Queue for the attack. The local player's Update postfix steps
 * each due queue once per interval and removes queues whose copies are done. Critical either
 * doubles a queue's total or, when no queue exists yet, parks the attack id in pendingDouble for
 * Step or TakeCritical to claim. A session shutdown clears both.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    /// <summary>Extra strikes as their own pass.
    ///
    /// After an eligible melee swing has dealt its hits, the swing's extra strikes are queued and
    /// land one at a time, paced, as copies of the hit: on the first target struck when focused,
    /// otherwise on the nearest hostile not yet hit. A critical strike doubles the remaining
    /// copies of its swing, once.</summary>
    public static partial class Strikes
    {
        /// <summary>Copies made this session, for diagnostics.</summary>
        public static int Made;

        /// <summary>
        /// Holds one attack id whose double arrived before its queue existed. Zero means none, and
        /// a later id replaces an earlier one.
        /// </summary>
        private static int pendingDouble;

        /// <summary>Local player's melee weapon swings only; slams, scepters and echoes stay out.</summary>
        private static bool Eligible(Attack a)
        {
            return a != null && a.m_character == Player.m_localPlayer && !Slams.IsSlam(a)
                && IsStrikeSwing(a.m_attackType)
                && CombatCategories.For(a) == CombatCategory.Melee && WeaponAffixes.For(a).Kind != WeaponKind.Scepters
                && !Echoes.Claims(a);
        }

        /// <summary>Judged on the attack type, not the weapon.</summary>
        public static bool IsStrikeSwing(Attack.AttackType t) { return t == Attack.AttackType.Vertical; }

        /// <summary>A critical strike or strike copy doubles the copies of its swing. If the swing's
        /// queue is not there yet, the double waits for it.</summary>
        public static void Critical(HitData hit, int attackId, HitTag tags)
        {
            // Only hits tagged as a strike or strike copy with a nonzero attack id qualify.
            if ((tags & (HitTag.Strike | HitTag.StrikeCopy)) == 0 || attackId == 0) { return; }
            var s = S;
            if (s == null || !s.Has(Stat.StrikeCritDouble)) { return; }

            // Smite has already claimed this critical; doubling here too would double twice.
            if (Smite.Critical(attackId)) { return; }

            // Only the first undoubled queue with this id is doubled. If none qualifies, the id is
            // parked instead.
            foreach (var q in queues)
            {
                if (q.AttackId == attackId && !q.Doubled)
                {
                    // Example: a queue with Total 3 becomes 6. Done is unchanged, so copies that
                    // already landed count toward the new total.
                    q.Total = Doubled(q.Total, ref q.Doubled);
                    WaveFx.Play(WaveFx.Cue.StrikeContact, hit.m_point, Vector3.up, 1.3f);
                    return;
                }
            }
            pendingDouble = attackId;
        }

        /// <summary>One-shot read of a pending double for the given attack.</summary>
        internal static bool TakeCritical(int attackId)
        {
            // Returns true once per parked id and clears it. An id of zero never matches.
            if (attackId == 0 || pendingDouble != attackId) { return false; }
            pendingDouble = 0;
            return true;
        }

        /// <summary>Only the first of several doubles applies to the total.</summary>
        public static int Doubled(int total, ref bool doubled)
        {
            if (doubled) { return total; }
            doubled = true;
            // Example: Doubled(3, ref flag) with flag false returns 6 and sets the flag. A second
            // call returns its total unchanged.
            return total * 2;
        }

        private static StatSet S { get { var p = Progress.Current; return p?.Stats; } }

        /// <summary>One queue per swing, dropped once its copies are done.</summary>
        private static readonly List<Queue> queues = new List<Queue>();

        /// <summary>Extra targets and strikes in the given scope.</summary>
        public static int SkillExtra(StatSet s, Subjects scope)
        {
            // Sums the two stats before a single Discrete.Count call. A null set gives 0.
            return s == null ? 0 : Discrete.Count(s.Get(Stat.StrikeTargets, scope) + s.Get(Stat.ExtraStrikes, scope));
        }

        /// <summary>Scratch list for <see cref="Pick"/>.</summary>
        private static readonly List<Character> near = new List<Character>();

        private sealed partial class Queue
        {
            public Attack Attack;
            public int AttackId;
            public int Total;
            public int Done;
            public bool Doubled;
            public bool Focus;
            public float Next;
            public Character First;
            public HashSet<Character> Hit = new HashSet<Character>();
        }

        private static Character Pick(Character me, Queue q)
        {
            near.Clear();
            // The search centres on the first struck target while it exists and on the player
            // otherwise, so copies spread from the swing's first contact.
            Vector3 from = q.First != null ? q.First.transform.position : me.transform.position;
            AreaReach.InRange(from, Tunables.Of("strike.radius"), near);
            Character best = null; float bestD = float.MaxValue;
            foreach (var c in near)
            {
                // Skips targets already struck by this swing or its copies, non-hostiles, and
                // anything beyond strike reach from the player, even when it is close to the
                // search centre.
                if (q.Hit.Contains(c) || !HitBuilder.Hostile(me, c) || Far(me, c)) { continue; }
                float d = (c.transform.position - from).sqrMagnitude;
                // Nearest by squared distance to the centre; this keeps the same ordering without
                // a square root.
                if (d < bestD) { bestD = d; best = c; }
            }
            return best;
        }

        [HarmonyPatch(typeof(Attack), nameof(Attack.OnAttackTrigger))]
        private static class Swing
        {
            [HarmonyPriority(Priority.High)]
            private static void Prefix(Attack __instance, out HitTag __state)
            {
                // The previous context is saved in __state so the finalizer can restore it whether
                // or not the trigger throws.
                __state = HitContext.Current;
                if (Eligible(__instance)) { HitContext.Push(HitTag.Strike); }
            }

            [HarmonyPriority(Priority.Low)]
            private static void Postfix(Attack __instance)
            {
                if (!Eligible(__instance)) { return; }
                var s = S; if (s == null) { return; }

                // The scope is built from the weapon's affixes, the attack source, whether this is
                // a secondary attack, and the Strike tag.
                var scope = HitContext.Of(WeaponAffixes.For(__instance), HitSource.Attack, SecondaryAttacks.Secondary(__instance), false, false, HitTag.Strike);
                int extra = Discrete.Count(s.Get(Stat.ExtraStrikes, scope));
                if (extra <= 0) { return; }

                // The original trigger applies its hits synchronously before returning, so Struck
                // is fully populated by the time we get here.
                Character first = null;
                var mine = new HashSet<Character>();
                // Hostile targets go into the queue's Hit set, so copies never land on a target
                // the swing already struck. The first one becomes the focus target and the search
                // centre.
                foreach (var c in Blasts.Struck) { if (!c || !HitBuilder.Hostile(__instance.m_character, c)) { continue; } mine.Add(c); if (!first) { first = c; } }
                // A swing that struck no hostile arms no copies.
                if (!first) { return; }

                int attackId = Series.CurrentAttack;
                // One queue per attack: a trigger that runs again for the same attack arms nothing new.
                foreach (var q in queues) { if (q.AttackId == attackId && ReferenceEquals(q.Attack, __instance)) { return; } }

                queues.Add(new Queue
                {
                    Attack = __instance,
                    AttackId = attackId,
                    Total = extra,
                    Focus = s.Has(Stat.StrikeFocusFire),
                    First = first,
                    Hit = mine,
                    // Paced: the copies land one interval apart rather than all in this frame.
                    Next = Time.time + Tunables.Of("strike.interval"),
                });
            }

            /// <summary>
            /// The finalizer runs even when the trigger throws, so the Strike tag pushed in Prefix
            /// does not stay on later hits.
            /// </summary>
            private static void Finalizer(HitTag __state) { HitContext.Pop(__state); }
        }

        [HarmonyPatch(typeof(Player), nameof(Player.Update))]
        private static class Tick
        {
            private static void Postfix(Player __instance)
            {
                if (!ReferenceEquals(__instance, Player.m_localPlayer) || queues.Count == 0) { return; }
                // Iterating backward lets RemoveAt drop finished queues without skipping the next
                // entry.
                for (int i = queues.Count - 1; i >= 0; i--)
                {
                    var q = queues[i];
                    // A queue is removed on the first tick after it finishes, including when Step
                    // ended it early by setting Done to Total.
                    if (q.Done >= q.Total) { queues.RemoveAt(i); continue; }
                    if (Time.time < q.Next) { continue; }
                    // Next is reset from the current time, so a late frame delays the later copies
                    // rather than firing several at once.
                    q.Next = Time.time + Tunables.Of("strike.interval");

                    var pushed = HitContext.Push(HitTag.StrikeCopy);
                    HitContext.ActionOverride = q.AttackId;
                    // ActionOverride holds the swing's attack id only while Step runs. The finally
                    // block resets it to 0 and pops the tag even when Step throws.
                    try { Step(q); }
                    catch (System.Exception ex) { Guard.Report("strike", ex); q.Done = q.Total; }
                    finally { HitContext.Pop(pushed); HitContext.ActionOverride = 0; }
                }
            }
        }

        /// <summary>Drop everything still queued when the network session shuts down.</summary>
        [HarmonyPatch(typeof(ZNet), nameof(ZNet.Shutdown))]
        private static class ExitWorld
        {
            private static void Prefix()
            {
                // Queues hold Attack and Character references from the world being left, and the
                // parked double belongs to it too.
                queues.Clear();
                pendingDouble = 0;
            }
        }

        private static void Step(Queue q)
        {
            var a = q.Attack;
            var me = a?.m_character;
            // The swing's owner or weapon can be gone by the time a later copy is due.
            if (!me || me.IsDead() || a.m_weapon == null) { q.Done = q.Total; return; }

            // A critical that arrived before this queue existed: apply its double now.
            if (pendingDouble == q.AttackId && !q.Doubled && S is { } sm && sm.Has(Stat.StrikeCritDouble))
            {
                q.Total = Doubled(q.Total, ref q.Doubled);
                pendingDouble = 0;
            }

            Character c;
            float dmg = 1f;
            if (q.Focus)
            {
                c = q.First;
                // In focus mode the whole queue ends once the first target is gone, dead, no
                // longer hostile or out of reach. Copies never move to another target.
                if (!c || c.IsDead() || !HitBuilder.Hostile(me, c) || Far(me, c)) { q.Done = q.Total; return; }
                // Focused copies are scaled by a tunable damage factor. Unfocused copies keep the
                // 1f default.
                dmg = Tunables.Of("strike.focus-damage");
            }
            else
            {
                c = Pick(me, q);
                // When no valid target is found, the queue ends and the remaining copies are
                // dropped rather than waited for.
                if (!c) { q.Done = q.Total; return; }
            }

            // The target is recorded before the hit lands, so the next unfocused pick skips it.
            q.Hit.Add(c);
            Vector3 ab = c.GetCenterPoint() - me.GetCenterPoint();
            // Example: a target 5 units ahead with radius 1 gets its contact point 0.6 units back
            // from its centre toward the player, because the radius is capped at 0.6.
            Vector3 at = c.GetCenterPoint() - ab.normalized * Mathf.Min(c.GetRadius(), 0.6f);
            var hit = HitBuilder.Make(a, c, at, ab, dmg, HitTag.StrikeCopy);
            a.m_weapon.m_shared.m_hitEffect.Create(at, Quaternion.identity, null, 1f, -1, me.GetZDOID());
            WaveFx.Play(WaveFx.Cue.StrikeContact, at, ab, 0.7f);
            HitBuilder.Deliver(c, hit, HitTag.StrikeCopy);
            q.Done++;
            Made++;
        }

        /// <summary>Whether the target is beyond strike reach plus its own radius.</summary>
        private static bool Far(Character me, Character c)
        {
            // Example: a reach of 2.5 and a target radius of 0.8 allow up to 3.3 units between the
            // two positions.
            return Vector3.Distance(me.transform.position, c.transform.position) > Tunables.Of("strike.reach") + c.GetRadius();
        }
    }
}
