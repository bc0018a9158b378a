using System.Collections.Generic;
using HarmonyLib;
using PassiveTree.Loot;
using UnityEngine;

namespace PassiveTree
{
    /// <summary>
    /// Wild creatures wear extra body armour. It is added to <see cref="Character.GetBodyArmor"/> and grows
    /// with the creature's strength level. The amount is a share of the weapon damage that the biome at that
    /// level is tuned for.
    /// </summary>
    public static class CreatureArmour
    {
        /// <summary>The biomes the ladder is built from.</summary>
        private static readonly Heightmap.Biome[] Lands =
        {
            Heightmap.Biome.Meadows, Heightmap.Biome.BlackForest, Heightmap.Biome.Swamp,
            Heightmap.Biome.Mountain, Heightmap.Biome.Plains, Heightmap.Biome.Mistlands,
            Heightmap.Biome.AshLands, Heightmap.Biome.DeepNorth,
        };
        /// <summary>
        /// Rows of (strength level, weapon damage), sorted by level with damage never falling. Null
        /// until the first non-empty build.
        /// </summary>
        private static List<(int belt, float w)> ladder;
        /// <summary>
        /// Starts far in the past so the first call always builds.
        /// </summary>
        private static float builtAt = -999f;

        /// <summary>The coefficient. <c>creature.armour</c>.</summary>
        public static float Share => Mathf.Max(0f, Tunables.Of("creature.armour"));

        /// <summary>A wild creature's extra body armour. Zero for players, for anything that is not wild, for
        /// creatures that are left alone, and for creatures without a strength level.</summary>
        public static float Of(Character c)
        {
            // Players never get this armour, and neither do tamed, summoned or left-alone
            // creatures.
            if (c == null || c.IsPlayer() || !EnemyDifficulty.IsWild(c) || Selnotix.Api.Creatures.IsLeftAlone(c)) return 0f;
            int belt = CreatureLevels.StrengthLevel(c);
            return belt <= 0 ? 0f : Share * AtLevel(belt);
        }

        /// <summary>The weapon damage at the given level, log-interpolated between the ladder's rows. Below the
        /// first row it is the first row's value; above the last row the slope of the last step continues.</summary>
        public static float AtLevel(int level)
        {
            List<(int belt, float w)> lad = Ladder();
            // No biome has both a positive level and a positive weapon damage, so there is nothing
            // to scale from.
            if (lad.Count == 0) return 0f;
            if (level <= lad[0].belt) return lad[0].w;
            for (int i = 1; i < lad.Count; i++)
            {
                if (level > lad[i].belt) continue;
                // Guarded to at least 1 so two biomes at the same level cannot divide by zero.
                float t = (float)(level - lad[i - 1].belt) / Mathf.Max(1, lad[i].belt - lad[i - 1].belt);
                // Interpolates in log space. Between rows (10, 20) and (20, 80), level 15 gives t
                // = 0.5 and exp of the mean of the logs, which is 40, not the linear 50.
                return Mathf.Exp(Mathf.Lerp(Mathf.Log(lad[i - 1].w), Mathf.Log(lad[i].w), t));
            }
            int last = lad.Count - 1;
            // A single row gives no slope to extend, so the value stays flat above it.
            if (last == 0) return lad[0].w;
            // Per-level growth of the log between the last two rows. Rows (20, 40) and (30, 80)
            // give ln 2 / 10 per level, so damage doubles every ten levels beyond level 30.
            float slope = Mathf.Log(lad[last].w / lad[last - 1].w) / Mathf.Max(1, lad[last].belt - lad[last - 1].belt);
            return lad[last].w * Mathf.Exp(slope * (level - lad[last].belt));
        }

        /// <summary>The ladder, rebuilt at most every ten seconds: each biome's level and weapon damage, sorted
        /// by level, with the damage never falling from one row to the next.</summary>
        private static List<(int belt, float w)> Ladder()
        {
            // Biome levels and weapon damage can change while the game runs, so the ladder is
            // cached for only ten seconds of unscaled time.
            if (ladder != null && Time.unscaledTime - builtAt < 10f) return ladder;
            var rows = new List<(int belt, float w)>();
            foreach (Heightmap.Biome biome in Lands)
            {
                int belt = BiomeLevels.Of(biome);
                float weapon = ItemAscension.LandWeaponDamage(biome);
                // Rows with a non-positive value are dropped, because Log in AtLevel needs
                // positive damage.
                if (belt > 0 && weapon > 0f) rows.Add((belt, weapon));
            }
            rows.Sort((a, b) => a.belt.CompareTo(b.belt));
            // Raising each row to its predecessor keeps the ratio in the extension slope at 1 or
            // more, so armour never shrinks with level.
            for (int i = 1; i < rows.Count; i++) rows[i] = (rows[i].belt, Mathf.Max(rows[i].w, rows[i - 1].w));
            // An empty result is returned without being cached, so the next call tries the build
            // again.
            if (rows.Count == 0) return rows;
            ladder = rows;
            builtAt = Time.unscaledTime;
            return ladder;
        }

        /// <summary>Every biome with its level and weapon damage.</summary>
        public static IEnumerable<(Heightmap.Biome biome, int belt, float weapon)> Table()
        {
            foreach (Heightmap.Biome biome in Lands)
            {
                int belt = BiomeLevels.Of(biome);
                // Unlike the ladder, this lists every biome, including ones with zero level or
                // damage.
                yield return (biome, belt, ItemAscension.LandWeaponDamage(biome));
            }
        }

        /// <summary>Adds a wild creature's extra armour to its body armour.</summary>
        [HarmonyPatch(typeof(Character), nameof(Character.GetBodyArmor))]
        private static class Body
        {
            /// <summary>
            /// High priority adds the extra armour before lower-priority postfixes read or change
            /// the result.
            /// </summary>
            [HarmonyPriority(Priority.High)]
            private static void Postfix(Character __instance, ref float __result)
            {
                if (__instance == null || __instance is Player) return;
                __result += Of(__instance);
            }
        }

        /// <summary>
        /// On the owner of an armoured wild creature, applies its body armour to the blunt, slash and pierce
        /// of an incoming hit.
        /// </summary>
        [HarmonyPatch(typeof(Character), nameof(Character.RPC_Damage))]
        private static class Hit
        {
            /// <summary>
            /// Low priority runs this prefix after the others on RPC_Damage, so the hit it reduces
            /// is the one they have already adjusted.
            /// </summary>
            [HarmonyPriority(Priority.Low)]
            private static void Prefix(Character __instance, HitData hit)
            {
                if (__instance == null || hit == null || __instance is Player) return;
                ZNetView net = __instance.m_nview;
                // Only the owner of the creature resolves damage, so the reduction is applied once
                // and not on every peer.
                if (net == null || !net.IsValid() || !net.IsOwner()) return;
                if (Of(__instance) <= 0f) return;
                // GetBodyArmor already includes the extra armour through the Body postfix.
                Apply(ref hit.m_damage, __instance.GetBodyArmor());
            }
        }

        /// <summary>Applies the target's body armour to a damage pool: the stock armour split for players,
        /// <see cref="Apply"/> for everything else.</summary>
        public static void Through(Character target, ref HitData.DamageTypes d)
        {
            if (target == null) return;
            if (target.IsPlayer()) { d.ApplyArmor(target.GetBodyArmor()); return; }
            Apply(ref d, target.GetBodyArmor());
        }

        /// <summary>Scales blunt, slash and pierce by the armour reduction of their sum. Armour or damage that
        /// is not positive leaves the pool untouched.</summary>
        public static void Apply(ref HitData.DamageTypes d, float armour)
        {
            if (armour <= 0f) return;
            float raw = d.m_blunt + d.m_slash + d.m_pierce;
            if (raw <= 0f) return;
            // Runs the pooled physical damage through the stock armour curve once, then shares the
            // reduction out. A pool of 60 cut to 30 halves each of blunt, slash and pierce.
            float factor = HitData.DamageTypes.ApplyArmor(raw, armour) / raw;
            d.m_blunt *= factor;
            d.m_slash *= factor;
            d.m_pierce *= factor;
        }
    }
}
