/*
 * Tracks an armour-break share from 0 to 1 for each target. Hits build the share from their
 * damage, stats and modifiers. While it lasts, part of the target's body armour is added to
 * incoming physical damage. Local marks live in a dictionary keyed by ZDOID, and each value and
 * its expiry are also written to the target's ZDO. Reads take the larger of the shared and local
 * values. A full share fires break events, a visual cue and an optional stagger once per mark.
 * Spend and Consume draw the share down, and local marks are cleared on session reset or scene
 * teardown.
 */
using System.Collections.Generic;
using HarmonyLib;
using PassiveTree.Gems;
using PassiveTree.Loot;
using UnityEngine;

namespace PassiveTree
{
    public static class Corrosion
    {
        /// <summary>
        /// Base mark length: Duration scales it, and Spend resets the expiry to it unscaled.
        /// </summary>
        public const float Seconds = 8f;
        private const string ShareKey = "pt.corr";
        private const string UntilKey = "pt.corr.till";

        /// <summary>
        /// A local mark: Value is the share, Until is its Time.time expiry, and the flags keep the
        /// break effects, stun and shatter cue to one firing each until Spend clears them or the
        /// mark is replaced.
        /// </summary>
        private sealed class State
        {
            public float Value;
            public float Until;
            public bool Stunned;
            public bool Broke;
            public bool Shown;
        }

        private static readonly Dictionary<ZDOID, State> marks = new Dictionary<ZDOID, State>();
        private static readonly List<ZDOID> stale = new List<ZDOID>();
        /// <summary>
        /// Time.time before which Sweep does nothing, so the expiry scan runs at most every 8
        /// seconds.
        /// </summary>
        private static float sweepAt;

        /// <summary>
        /// Extra build for ranged bow or crossbow hits, read from stats requiring both corrosion
        /// and that weapon subject. Any other hit adds nothing.
        /// </summary>
        private static float ShotBuild(StatSet s, HitData hit)
        {
            if (s == null || hit == null || !hit.m_ranged)
            {
                return 0f;
            }
            Subject kind = hit.m_skill == Skills.SkillType.Bows ? Subject.Bows
                : hit.m_skill == Skills.SkillType.Crossbows ? Subject.Crossbows
                : Subject.None;
            return kind == Subject.None ? 0f
                : s.Get(Stat.AilmentBuildPct, Subjects.Of(Subject.Corrosion, kind).Require(Subject.Corrosion, kind));
        }

        public static float Duration(StatSet s)
        {
            // A +50% duration stat gives 8 × 1.5 = 12 s. The 0.1 floor keeps at least 0.8 s
            // however negative the stat is.
            return Seconds * Mathf.Max(0.1f, 1f + (s == null ? 0f : s.Get(Stat.AilmentDurationPct, Subjects.Of(Subject.Corrosion).Slotted())));
        }

        static Corrosion()
        {
            MemoryWatch.Watch("разрушение брони", () => marks.Count);
            // Marks are keyed by ZDOID, so they are dropped whenever the ZDO session resets.
            ZdoSession.Reset += Forget;
        }

        private static StatSet S { get { return Progress.Current?.Stats; } }
        /// <summary>
        /// Network time is used when available so ZDO expiry stamps compare across peers.
        /// </summary>
        private static double Now { get { return ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.timeAsDouble; } }

        private static bool Shared(Character target, out float share)
        {
            share = 0f;
            ZNetView nv = target != null ? target.m_nview : null;
            if (nv == null || !nv.IsValid()) { return false; }
            ZDO z = nv.GetZDO();
            long till = z.GetLong(UntilKey, 0);
            // The expiry is stored in milliseconds, so a stamp of 125000 stays active until Now
            // reaches 125 s. A zero or passed stamp means no shared mark.
            if (till <= 0 || Now * 1000d >= till) { return false; }
            share = z.GetFloat(ShareKey, 0f);
            return share > 0f;
        }

        private static void Publish(Character target, float share, float seconds)
        {
            ZNetView nv = target != null ? target.m_nview : null;
            if (nv == null || !nv.IsValid()) { return; }
            AilmentShare.Write(nv, ShareKey, share, UntilKey, (long)((Now + seconds) * 1000d));
        }

        /// <summary>
        /// Returns the larger of the shared ZDO share and an unexpired local mark. A null target
        /// yields 0.
        /// </summary>
        public static float On(Character target)
        {
            float remote;
            Shared(target, out remote);
            float own = target != null && marks.TryGetValue(target.GetZDOID(), out State s) && Time.time < s.Until
                ? s.Value : 0f;
            return Mathf.Max(remote, own);
        }

        /// <summary>
        /// Sets a share directly, without any build calculation. It only raises the value (capped
        /// at 1) and only extends the expiry, starting fresh if the old mark lapsed. It fires no
        /// break events, only the shatter cue.
        /// </summary>
        public static void Break(Character target, float share, float seconds)
        {
            if (target == null || target.IsDead() || share <= 0f) { return; }
            Sweep();
            ZDOID id = target.GetZDOID();
            if (!marks.TryGetValue(id, out State st) || Time.time >= st.Until)
            {
                marks[id] = st = new State();
            }
            st.Value = Mathf.Clamp01(Mathf.Max(st.Value, share));
            st.Until = Mathf.Max(st.Until, Time.time + seconds);
            Publish(target, st.Value, seconds);
            Shatter(target, st);
        }

        /// <summary>
        /// Handles one hit, where thorns marks a reflected hit. When this hit cannot build, the
        /// method either stops or falls back to Carry, which still applies the existing share.
        /// </summary>
        public static void Strike(Character target, HitData hit, bool thorns)
        {
            StatSet s = S;
            if (target == null || hit == null || target.IsDead()) { return; }
            // An open wound skips this hit entirely, so even the held share is not applied.
            if (!thorns && Berserker.OpenWound(target, hit)) { return; }
            if (!thorns && Berserker.SpentThisAction(target, hit)) { Carry(target, hit); return; }
            if (CritAilments.Blocked(hit)) { Carry(target, hit); return; }

            Subjects subjects = Subjects.Of(Subject.Corrosion);
            subjects.AddAll(Subjects.TypesOn(hit.m_damage));
            subjects.AddAll(TargetSubjects.Of(target, hit));
            float build;
            // The target's impale count is visible to affix sources only during the stat reads,
            // and finally resets it even if a read throws.
            AffixSources.HitTargetImpales = Impale.On(target);
            try
            {
                // Sums the slotted build for this hit's damage and target subjects, the
                // unconditional build stat, the charged bonus and the ranged bonus. With no stats,
                // only the charged bonus remains.
                build = (s == null ? 0f : s.Get(Stat.AilmentBuildPct, subjects.Slotted())
                    + s.Get(Stat.AilmentBuildPct))
                    + ChargedAilments.Bonus(hit) + ShotBuild(s, hit);
            }
            finally { AffixSources.HitTargetImpales = 0; }
            if (!thorns) { build += Berserker.ExtraBuild(target, hit); }

            float raw;
            if (thorns)
            {
                float capacity = s == null ? 0f : s.Get(Stat.AilmentSource, Subjects.Of(Subject.Thorns, Subject.Corrosion).Require(Subject.Thorns, Subject.None));
                if (s == null || (s.Get(Stat.CorrosionThorns) <= 0f && capacity <= 0f))
                {
                    Carry(target, hit);
                    return;
                }
                // A CorrosionThorns stat makes a reflected hit add its build directly, clamped to
                // 1. Otherwise the thorns damage, scaled by capacity, is gripped like a normal
                // source.
                raw = s.Get(Stat.CorrosionThorns) > 0f ? Mathf.Clamp01(build) : Ailments.Grip(Combat.Thorns.Hurtful(hit) * capacity, target, build);
            }
            else
            {
                float source = AilmentDamage.Component(hit.m_damage, Subject.Corrosion);
                // A stat linking slashing to corrosion also lets the hit's bleeding component feed
                // corrosion.
                if (s != null && s.Get(Stat.AilmentSource, Subjects.Of(Subject.Slashing, Subject.Corrosion).Require(Subject.Corrosion, Subject.None)) > 0f)
                {
                    source += AilmentDamage.Component(hit.m_damage, Subject.Bleeding);
                }
                source = Berserker.RendBase(hit, source);
                if (source <= 0f) { Carry(target, hit); return; }
                // Only the local player's melee hits are scaled by the equipped weapon's break
                // coefficient.
                if (hit != null && hit.GetAttacker() == Player.m_localPlayer && !hit.m_ranged)
                {
                    source *= ItemBaseRolls.BreakCoefficient(((Humanoid)Player.m_localPlayer).GetCurrentWeapon());
                }
                raw = Ailments.Grip(source, target, build);
            }
            // Curses on the target scale the gain, and a zero result leaves the mark untouched.
            raw *= Curses.BreakTaken(target);
            if (raw <= 0f) { Carry(target, hit); return; }

            Sweep();
            ZDOID id = target.GetZDOID();
            if (!marks.TryGetValue(id, out State st) || Time.time >= st.Until)
            {
                marks[id] = st = new State();
            }
            // Building continues from the larger of the shared and local share, so a higher shared
            // value is not overwritten. For example, remote 0.4, local 0.3 and raw 0.25 give 0.65.
            float carried = Shared(target, out float remote) ? Mathf.Max(remote, st.Value) : st.Value;
            st.Value = Mathf.Clamp01(carried + raw);
            float duration = Duration(s);
            // Unlike Break, each building hit resets the expiry to a full duration from now.
            st.Until = Time.time + duration;
            Publish(target, st.Value, duration);
            // Berserker is credited only the gain left after clamping, so 0.9 plus 0.25 credits
            // 0.1.
            Berserker.Built(target, hit, st.Value - carried);
            // Bite runs after the update, so the hit that builds the share already benefits from
            // it.
            Bite(target, hit, st.Value);
            Shatter(target, st);
            // Break events fire once per mark, because Broke stays set until Spend or Consume
            // clears it or the mark is replaced.
            if (st.Value >= 1f && !st.Broke)
            {
                st.Broke = true;
                Tokens.Broke(target);
                Shards.Broke(Player.m_localPlayer, target);
                EventNet.Local(Trigger.ArmourBroken, true, Subject.None, 0);
                Berserker.Broke(target, hit);
            }
            if (st.Value >= 1f && !st.Stunned && s != null && s.Get(Stat.CorrosionStun) > 0f)
            {
                st.Stunned = true;
                // The stun is delivered by raising this hit's stagger multiplier to at least 100.
                hit.m_staggerMultiplier = Mathf.Max(hit.m_staggerMultiplier, 100f);
            }
        }

        /// <summary>
        /// Scale is the target radius × 1.6, clamped to 0.6..3 and divided by 3, so a radius-1
        /// target gets about 0.53.
        /// </summary>
        private static void Shatter(Character target, State st)
        {
            if (st.Value < 1f || st.Shown) { return; }
            st.Shown = true;
            WaveFx.Play(WaveFx.Cue.ArmourBreak, target.GetCenterPoint(), Vector3.zero,
                Mathf.Clamp(target.GetRadius() * 1.6f, 0.6f, 3f) / 3f);
        }

        /// <summary>
        /// Applies the existing share to a hit that builds none.
        /// </summary>
        private static void Carry(Character target, HitData hit)
        {
            float held = On(target);
            if (held > 0f) { Bite(target, hit, held); }
        }

        private static void Bite(Character target, HitData hit, float share)
        {
            StatSet s = S;
            // The corrosion effect stat scales the share before clamping.
            if (s != null) { share = Mathf.Clamp01(share * Mathf.Max(0f, 1f + s.Get(Stat.AilmentEffectPct, Subjects.Of(Subject.Corrosion)))); }
            float ripe = target.GetBodyArmor() * Mathf.Clamp01(share);
            if (ripe <= 0f) { return; }
            HitData.DamageTypes d = hit.m_damage;
            float body = d.m_blunt + d.m_slash + d.m_pierce;
            if (body <= 0f) { hit.m_damage.m_blunt += ripe; return; }
            // Armour × share is spread over blunt, slash and pierce in proportion: 30 physical
            // plus 15 extra gives k = 1.5, raising each part by 50%. A hit with no physical damage
            // gets the extra as blunt.
            float k = (body + ripe) / body;
            hit.m_damage.m_blunt *= k;
            hit.m_damage.m_slash *= k;
            hit.m_damage.m_pierce *= k;
        }

        /// <summary>
        /// Collects keys first, because a dictionary cannot be modified while it is enumerated.
        /// </summary>
        private static void Sweep()
        {
            if (Time.time < sweepAt) { return; }
            sweepAt = Time.time + 8f;
            stale.Clear();
            foreach (KeyValuePair<ZDOID, State> kv in marks)
            {
                if (Time.time >= kv.Value.Until) { stale.Add(kv.Key); }
            }
            foreach (ZDOID id in stale) { marks.Remove(id); }
        }

        internal static void BiteNow(Character target, HitData hit)
        {
            float held = On(target);
            if (held > 0f) { Bite(target, hit, held); }
        }

        /// <summary>
        /// Subtracts mine (negatives count as 0) from the larger of the shared and local share, so
        /// 0.8 − 0.3 leaves 0.5. It restarts the mark for the unscaled Seconds, re-arms the break
        /// events, stun and cue, and sends the subtraction to the ZDO. Returns the remainder.
        /// </summary>
        internal static float Spend(Character target, float mine)
        {
            if (target == null) { return 0f; }
            Sweep();
            ZDOID id = target.GetZDOID();
            float remote;
            Shared(target, out remote);
            if (!marks.TryGetValue(id, out State st) || Time.time >= st.Until)
            {
                marks[id] = st = new State();
            }
            float rest = Mathf.Clamp01(Mathf.Max(remote, st.Value) - Mathf.Max(0f, mine));
            st.Value = rest;
            st.Until = Time.time + Seconds;
            st.Broke = false;
            st.Stunned = false;
            st.Shown = false;
            ZNetView nv = target.m_nview;
            if (nv != null && nv.IsValid()) { AilmentShare.Spend(nv, ShareKey, Mathf.Max(0f, mine)); }
            return rest;
        }

        /// <summary>
        /// Zeroes and expires any local mark and spends a full share on the ZDO. With no local
        /// mark, only the ZDO changes.
        /// </summary>
        public static void Consume(Character target)
        {
            if (target == null) { return; }
            ZDOID id = target.GetZDOID();
            if (marks.TryGetValue(id, out State st)) { st.Value = 0f; st.Broke = false; st.Until = 0f; }
            ZNetView nv = target.m_nview;
            if (nv != null && nv.IsValid()) { AilmentShare.Spend(nv, ShareKey, 1f); }
        }

        /// <summary>
        /// Clears local marks and the sweep throttle. Shares stored on ZDOs are left as they are.
        /// </summary>
        public static void Forget()
        {
            marks.Clear();
            stale.Clear();
            sweepAt = 0f;
        }

        /// <summary>
        /// Local marks are dropped at scene teardown, since they are keyed by that scene's ZDOIDs.
        /// </summary>
        [HarmonyPatch(typeof(ZNetScene), "OnDestroy")]
        private static class Leave
        {
            private static void Prefix()
            {
                Corrosion.Forget();
            }
        }
    }
}
