/*
 * Holds the context of the hit being processed. The prefix on Character.RPC_Damage records the
 * target, the hit, its damage before changes, the attacking player and the target's state, and
 * clears the claim flags. The finalizer clears this context after the call. During the hit, other
 * code reads this context and uses Claim to act once per kind. Patches scale chill damage on the
 * hit target and turn melee fire against trees into chop damage. Helpers reach into private
 * SE_Burning and SE_Poison fields to raise, drain or stretch the remaining damage, then spread it
 * over the ticks left.
 */
using System;
using System.Linq;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    public static class Ailments
    {
        [ThreadStatic] public static bool ShieldWasFull;
        private static Character hitTarget;
        private static Player source;
        private static HitData sourceHit;
        private static HitData.DamageTypes before;
        private static StatSet S => Progress.Current?.Stats;

        public static float Full => Tunables.Of("ailment.threshold");

        public static float Grip(float elemental, Character target, float build)
        {
            if (elemental <= 0f || target == null) return 0f;
            return AilmentDamage.Grip(elemental, EnemyDifficulty.BaseMaxHealth(target), Full, build);
        }

        public static Subjects TargetState { get; private set; }

        private static float Bonus(Stat stat) => ElementalBonuses.Read(source, stat);
        /// <summary>
        /// Sums four sources: the per-ailment elemental bonus, the general elemental bonus, the
        /// bonus for the target's current state, and cross-ailment bonuses from the current hit.
        /// </summary>
        private static float Ail(Stat stat, Subject ail) => ElementalBonuses.Read(source, stat, ail) + Bonus(stat) + AilmentTargets.Read(source, stat, ail, TargetState) + CrossAilments.Read(sourceHit, stat, ail);

        public static Player Source => source;

        internal static void Credit(Player owner)
        {
            // Fills in a missing source only while a hit is in progress; it never replaces a
            // player already recorded.
            if (source == null && owner != null && sourceHit != null) source = owner;
        }

        public static Character Target => hitTarget;
        public static HitData Hit => sourceHit;

        /// <summary>
        /// One flag per kind; Claim returns true only for the first call of a kind within a hit,
        /// and false for indices outside 0..7.
        /// </summary>
        private static readonly bool[] taken = new bool[8];

        public static bool Claim(int kind)
        {
            if (kind < 0 || kind >= taken.Length || taken[kind]) return false;
            taken[kind] = true;
            return true;
        }

        public static float Before(Subject ailment)
            => sourceHit == null ? 0f : AilmentDamage.Component(before, ailment);

        /// <summary>
        /// Sum of all eight damage types of the hit as it arrived, clamped at zero.
        /// </summary>
        public static float BeforeTotal => sourceHit == null ? 0f
            : Mathf.Max(0f, before.m_blunt + before.m_slash + before.m_pierce + before.m_fire
            + before.m_frost + before.m_lightning + before.m_poison + before.m_spirit);

        public static void Note(Character target, HitData hit)
        {
            // Copied before other patches change the hit, so Before and BeforeTotal report the
            // unmodified damage.
            before = hit == null ? default : hit.m_damage;
            sourceHit = hit;
            hitTarget = target;
            // A phantom hit that Phantoms.Builds rejects records no source player.
            source = Phantoms.Is(hit) && !Phantoms.Builds(hit) ? null : hit?.GetAttacker() as Player;
            TargetState = TargetSubjects.Of(target, hit);
            for (int i = 0; i < taken.Length; i++) taken[i] = false;
        }

        /// <summary>
        /// Sets up the context without a target or target state and leaves the claim flags as they
        /// are.
        /// </summary>
        internal static void Show(HitData hit, Player from)
        {
            before = hit == null ? default : hit.m_damage;
            sourceHit = hit;
            hitTarget = null;
            source = from;
            TargetState = Subjects.None;
        }

        public static void Forget()
        {
            hitTarget = null;
            source = null;
            sourceHit = null;
            TargetState = Subjects.None;
            for (int i = 0; i < taken.Length; i++) taken[i] = false;
        }

        [HarmonyPatch(typeof(SE_Frost), nameof(SE_Frost.AddDamage))]
        private static class SE_Frost_AddDamage
        {
            private static void Prefix(SE_Frost __instance, ref float damage)
            {
                // Acts only on the frost effect of the character currently being hit, so chill
                // applied outside a recorded hit is unchanged.
                if (hitTarget == null || __instance == null || __instance.m_character != hitTarget) return;
                damage *= ElementalBonuses.Combined(0f, Ail(Stat.AilmentDamagePct, Subject.Chill));
            }
        }

        [HarmonyPatch(typeof(TreeBase), nameof(TreeBase.RPC_Damage))]
        private static class TreeBase_Kindle { private static void Prefix(HitData hit) => Kindle(hit); }

        [HarmonyPatch(typeof(TreeLog), nameof(TreeLog.RPC_Damage))]
        private static class TreeLog_Kindle { private static void Prefix(HitData hit) => Kindle(hit); }

        private static readonly AccessTools.FieldRef<SE_Burning, float> fireLeft = AccessTools.FieldRefAccess<SE_Burning, float>("m_fireDamageLeft");
        private static readonly AccessTools.FieldRef<SE_Burning, float> firePer = AccessTools.FieldRefAccess<SE_Burning, float>("m_fireDamagePerHit");
        private static readonly AccessTools.FieldRef<SE_Burning, float> spiritLeft = AccessTools.FieldRefAccess<SE_Burning, float>("m_spiritDamageLeft");
        private static readonly AccessTools.FieldRef<SE_Burning, float> spiritPer = AccessTools.FieldRefAccess<SE_Burning, float>("m_spiritDamagePerHit");
        private static readonly AccessTools.FieldRef<SE_Poison, float> poisonLeft = AccessTools.FieldRefAccess<SE_Poison, float>("m_damageLeft");
        private static readonly AccessTools.FieldRef<SE_Poison, float> poisonPer = AccessTools.FieldRefAccess<SE_Poison, float>("m_damagePerHit");

        /// <summary>
        /// Remaining ticks are the time left divided by the interval, with the interval at least
        /// 0.05 and at least one tick. For example, ttl 10, elapsed 4 and interval 1 give 6.
        /// </summary>
        private static int TicksLeft(StatusEffect se, float interval)
            => Mathf.Max(1, (int)(Mathf.Max(0f, se.m_ttl - se.GetDuration()) / Mathf.Max(0.05f, interval)));

        public static void Stronger(SE_Burning b, float total)
        {
            // Only raises the pool; an equal or smaller total is ignored. The timer restarts so
            // the larger pool gets the full duration.
            if (b == null || total <= fireLeft(b)) return;
            fireLeft(b) = total;
            b.ResetTime();
            Respread(b);
        }

        /// <summary>
        /// Includes damage packets tracked by DamagingAilments on the same character.
        /// </summary>
        public static float FireLeft(SE_Burning b) => b == null ? 0f : fireLeft(b) + DamagingAilments.PacketsLeft(b.m_character, Subject.Burning);

        public static void Consume(SE_Burning b, float take)
        {
            if (b == null || take <= 0f) return;
            // The tracked packets absorb the drain first, and only the rest comes from the
            // effect's own pool.
            take -= DamagingAilments.Consume(b.m_character, Subject.Burning, take);
            if (take <= 0f) return;
            float left = fireLeft(b);
            if (left <= 0f) return;
            take = Mathf.Min(take, left);
            float kept = left - take;
            fireLeft(b) = kept;
            float pad = Mathf.Max(0f, b.m_ttl - b.GetDuration());
            // Time left shrinks in proportion to damage kept. For example, left 20 and take 5 keep
            // 15, so a pad of 8 s becomes 6 s.
            b.m_ttl = b.GetDuration() + pad * (kept / left);
            // A nearly empty pool ends the effect now instead of ticking on fractions.
            if (fireLeft(b) <= 0.01f) b.m_ttl = b.GetDuration();
            Respread(b);
        }

        public static float PoisonLeft(SE_Poison p) => p == null ? 0f : poisonLeft(p) + DamagingAilments.PacketsLeft(p.m_character, Subject.Poisoning);

        public static void ConsumePoison(SE_Poison p, float take)
        {
            if (p == null || take <= 0f) return;
            take -= DamagingAilments.Consume(p.m_character, Subject.Poisoning, take);
            if (take <= 0f) return;
            float left = poisonLeft(p);
            if (left <= 0f) return;
            take = Mathf.Min(take, left);
            float kept = left - take;
            poisonLeft(p) = kept;
            float pad = Mathf.Max(0f, p.m_ttl - p.GetDuration());
            p.m_ttl = p.GetDuration() + pad * (kept / left);
            if (poisonLeft(p) <= 0.01f) p.m_ttl = p.GetDuration();
            Respread(p);
        }

        public static void StrongerPoison(SE_Poison p, float total)
        {
            if (p == null || total <= poisonLeft(p)) return;
            poisonLeft(p) = total;
            p.ResetTime();
            Respread(p);
        }

        /// <summary>
        /// Per-tick damage becomes pool / ticks left, so the rest lands evenly over the remaining
        /// time; burning spreads fire and spirit over the same tick count.
        /// </summary>
        public static void Respread(StatusEffect se)
        {
            if (se is SE_Burning b)
            {
                int ticks = TicksLeft(b, b.m_damageInterval);
                firePer(b) = fireLeft(b) / ticks;
                spiritPer(b) = spiritLeft(b) / ticks;
            }
            else if (se is SE_Poison p)
            {
                poisonPer(p) = poisonLeft(p) / TicksLeft(p, p.m_damageInterval);
            }
        }

        /// <summary>
        /// Multiplies the remaining pools by f without touching the timer, so each remaining tick
        /// scales by f as well.
        /// </summary>
        public static void Stretch(StatusEffect se, float f)
        {
            if (se is SE_Burning b)
            {
                fireLeft(b) *= f;
                spiritLeft(b) *= f;
            }
            else if (se is SE_Poison p)
            {
                poisonLeft(p) *= f;
            }
            Respread(se);
        }

        /// <summary>
        /// Ranged, elemental magic and blood magic hits never kindle; anything else counts as a
        /// melee hit here.
        /// </summary>
        internal static bool Kindles(HitData hit)
        {
            if (hit == null) return false;
            if (hit.m_ranged) return false;
            if (hit.m_skill == Skills.SkillType.ElementalMagic) return false;
            if (hit.m_skill == Skills.SkillType.BloodMagic) return false;
            return true;
        }

        /// <summary>
        /// Only the local player's own hits on trees and logs are converted. For example, 20 fire
        /// becomes +10 chop and 0 fire.
        /// </summary>
        private static void Kindle(HitData hit)
        {
            if (hit == null || hit.GetAttacker() != Player.m_localPlayer) return;
            if (!Kindles(hit)) return;
            float fire = hit.m_damage.m_fire;
            if (fire <= 0f) return;
            hit.m_damage.m_chop += fire * FireChops;
            hit.m_damage.m_fire = 0f;
        }

        public const float FireChops = 0.5f;

        [HarmonyPatch(typeof(Character), nameof(Character.RPC_Damage))]
        private static class Character_RPC_Damage_Ailments
        {
            private static void Prefix(Character __instance, HitData hit) => Note(__instance, hit);
            /// <summary>
            /// Returning the exception unchanged lets it propagate, while the context is cleared
            /// whether or not the damage call failed.
            /// </summary>
            private static Exception Finalizer(Exception __exception) { Forget(); return __exception; }
        }
    }
}
