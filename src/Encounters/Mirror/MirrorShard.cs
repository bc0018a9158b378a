/*
 * Turns a shard's stored gear envelope into arena modifiers and wires them into creature scaling
 * and kill loot. Read decodes the raw "pt.gear" text, keeps only known modifiers, and converts the
 * sums into a Mods record. Hook subscribes three handlers once. The first scales creatures by the
 * life or damage share stored on their ZDO. The second raises quantity and rarity for kills near
 * the active room, using the Mods held by that room's MirrorFight. The third adds the star, totem
 * and boss rewards, then the boss uniques.
 */
using System;
using System.Collections.Generic;
using PassiveTree.Loot;
using UnityEngine;

namespace PassiveTree.Encounters.Mirror
{
    /// <summary>
    /// Reflection Shards are an ordinary item that carries a crafted piece's gear
    /// envelope. The envelope's known modifiers set the keeper's extra life and
    /// damage, the loot quantity and rarity of kills inside the room, and the
    /// stars, levels and elements of the run.
    /// </summary>
    public static class MirrorShard
    {
        public const string HpKey = "pt.mirror.hp";          // extra life share
        public const string DmgKey = "pt.mirror.dmg";        // extra damage share
        // Reward events for the horde kill and the final-boss kill.
        private const string TotemJewelEvent = "mirror-totem-kill-jewel";
        private const string WorldBossEvent = "mirror-world-boss";
        public const string BossEvent = "mirror-boss"; // boss uniques

        /// <summary>Stamp a crafted shard's envelope with its item level.</summary>
        public static void Stamp(ItemDrop.ItemData shard, int level)
        {
            // An existing envelope is never overwritten, so a shard keeps its first Guid and
            // level. The level is clamped to at least 1, so 0 becomes 1.
            if (shard == null || GearEnvelope.Has(shard)) return;
            new GearEnvelope { Guid = Guid.NewGuid().ToString("N"), Origin = "mirror", ItemLevel = Mathf.Max(1, level) }.Write(shard);
        }
        public static string Raw(ItemDrop.ItemData shard)
        {
            // A null shard, missing custom data or a missing "pt.gear" entry all give an empty
            // string, which Read treats as no modifiers.
            string g = null; shard?.m_customData?.TryGetValue("pt.gear", out g);
            return g ?? "";
        }

        // ---- reading the shard's modifiers --
        private static StatSet Stats(string raw)
        {
            StatSet st = new StatSet();
            if (string.IsNullOrEmpty(raw)) return st;
            GearEnvelope env = GearEnvelope.Decode(raw);
            // Text that fails to decode gives an empty set, so every modifier reads as zero.
            if (env == null) return st;
            List<Mod> kept = new List<Mod>();
            // Mods not flagged Known are skipped. Each kept one comes from ModAt(i) rather than
            // the raw list entry.
            foreach (GearEnvelope.Affix a in env.Affixes)
                for (int i = 0; i < a.Mods.Count; i++)
                    if (a.Mods[i].Known) kept.Add(a.ModAt(i));
            st.AddAll(kept);
            return st;
        }
        // A plain sum of the stat, scoped to the first chip, divided by the scale.
        private static float Number(StatSet s, Stat stat, float scale, params Subject[] chips)
        {
            // With chips, the sum is restricted to the first chip; without chips it uses
            // Subjects.None. A scale of 0.01 multiplies by 100, so a summed 0.25 quantity reads as
            // 25.
            Subjects scope = chips.Length != 0 ? Subjects.Of(chips).Require(chips[0], Subject.None) : Subjects.None;
            return s.Get(stat, scope) / scale;
        }
        // One chip's "more" share, as a percentage.
        private static float More(StatSet s, Stat stat, Subject chip)
        {
            // The stat is normalized to its "more" form first. The share is then turned into a
            // percentage, so a 0.5 share gives 50.
            var k = Attrs.Normalize(stat, Form.More);
            return s.MoreShare(k.Item1, Subjects.Of(chip).Require(chip, Subject.None)) * 100f;
        }

        public static Mods Read(string raw)
        {
            Mods m = new Mods();
            if (string.IsNullOrEmpty(raw)) return m;
            // If any step throws, the fields already set keep their values and the rest stay zero,
            // so callers always get a usable Mods.
            try
            {
                StatSet st = Stats(raw);
                m.Life = More(st, Stat.MaxHealthPct, Subject.HallsEnemy);
                m.Damage = More(st, Stat.DamagePct, Subject.HallsEnemy);
                m.Quantity = Number(st, Stat.ItemQuantityPct, 0.01f, Subject.HallsKill);
                m.Rarity = Number(st, Stat.ItemRarityPct, 0.01f, Subject.HallsKill);
                m.Twice = Number(st, Stat.ExtraChance, 0.01f, Subject.HallsEnemy);
                // Star and level counts use scale 1 and are rounded, so a sum of 2.6 gives 3.
                m.Stars = Mathf.RoundToInt(Number(st, Stat.MapStars, 1));
                m.StrongestStars = Mathf.RoundToInt(Number(st, Stat.MapStars, 1, Subject.FinalBoss));
                m.StrongestMore = Mathf.RoundToInt(Number(st, Stat.MapExtra, 1, Subject.ExtraBoss));
                m.Levels = Mathf.RoundToInt(Number(st, Stat.MapExtra, 1, Subject.HallsEnemy));
                m.Elements = ElementHost.FromStats(st);
            }
            catch (Exception e) { Plugin.Log?.LogWarning($"[Mirror] shard properties: {e.Message}"); }
            return m;
        }

        /// <summary>The shard's kill rewards inside the room: a horde kill (not the
        /// keeper) pays the totem jewel rewards, any other boss pays the world-boss
        /// rewards, and every two stars add reflection visages on top.</summary>
        internal static void KillRewards(LootDrops.Context ctx, List<ItemDrop.ItemData> items, bool inside, bool fromTotem)
        {
            // Kills outside the room, or a missing context or item list, add nothing.
            if (!inside || ctx == null || items == null) return;
            bool keeper = MirrorBoss.Is(ctx.Creature);
            // The room's keeper never counts as a boss here, even when its source is "boss".
            bool boss = !keeper && ctx.Source == "boss";
            // Stars are clamped at zero and halved with integer division: 5 stars give 2, and 1
            // star gives 0.
            int halves = Mathf.Max(0, ctx.Stars) / 2;
            bool jewel = fromTotem && !keeper;            // the horde's natural spawns only
            if (!jewel && !boss && halves == 0) return;
            // The seed comes from the event id, so the same kill event always rolls the same
            // rewards. The ":mirror" suffix keeps this stream apart from the boss-unique roll.
            System.Random rng = new System.Random(LootDrops.SeedOf(ctx.EventId + ":mirror"));
            // The jewel rewards draw from rng first, so they shift what the world-boss roll gets.
            if (jewel) AddRewards(ctx, items, TotemJewelEvent, rng);
            List<LootDrops.Reward> drops = boss ? LootDrops.EventRewards(WorldBossEvent, ctx, rng)
                                                : new List<LootDrops.Reward>();
            if (halves > 0)
            {
                // The halves always become a separate visage stack of that size, next to any
                // world-boss rewards.
                drops.Add(new LootDrops.Reward { Prefab = LootDrops.ItemPrefab("PT_ReflectionVisage"), Stack = halves });
            }
            items.AddRange(LootDrops.Materialize(ctx, drops, rng));
        }
        /// <summary>Rolls the mirror-reflection rewards.</summary>
        internal static void ReflectionRewards(LootDrops.Context ctx, List<ItemDrop.ItemData> items, System.Random rng)
        {
            AddRewards(ctx, items, "mirror-reflection", rng);
        }
        private static void AddRewards(LootDrops.Context ctx, List<ItemDrop.ItemData> items, string kind, System.Random rng)
        {
            items.AddRange(LootDrops.Materialize(ctx, LootDrops.EventRewards(kind, ctx, rng), rng));
        }

        /// <summary>Bosses laid low inside the room roll the mirror-boss rewards
        /// for their uniques.</summary>
        internal static void BossUniques(LootDrops.Context ctx, List<ItemDrop.ItemData> items, bool inside)
        {
            if (ctx == null || items == null || !inside || string.IsNullOrEmpty(ctx.Creature)
                || !MirrorTotem.IsBoss(ctx.Creature)) return;
            // The counter rises before the roll, so it counts attempts even when nothing drops.
            BossUniqueRolls++;
            // The ":mirror-boss" suffix gives an RNG stream separate from KillRewards for the same
            // event.
            System.Random rng = new System.Random(LootDrops.SeedOf(ctx.EventId + ":mirror-boss"));
            List<ItemDrop.ItemData> gear = LootDrops.Materialize(ctx, LootDrops.EventRewards(BossEvent, ctx, rng), rng);
            if (gear.Count == 0) return;
            items.AddRange(gear);
            Plugin.Log?.LogInfo($"[Mirror] the boss {ctx.Creature} (level {ctx.Level}) leaves {gear.Count} of the Looking-Glass uniques");
        }
        internal static int BossUniqueRolls;

        private static bool hooked;
        internal static void Hook()
        {
            // The flag stops a second call from subscribing duplicate handlers, which would apply
            // every bonus twice.
            if (hooked) return; hooked = true;
            // the shard's life and damage shares stored on the creature's ZDO
            CreatureLevels.Extra += (Character c, bool hp) => {
                ZNetView z = c != null ? c.m_nview : null;
                // The multiplier falls back to 1 when there is no valid network view or no
                // positive share. A stored 1.5 returns 1.5, and a stored 0 returns 1.
                if (z == null || !z.IsValid()) return 1f;
                float share = z.GetZDO().GetFloat(hp ? MirrorShard.HpKey : MirrorShard.DmgKey, 0f);
                return share > 0f ? share : 1f;
            };
            // extra Quantity / Rarity for every kill inside the room
            LootDrops.KillScope += (LootDrops.Context ctx) => {
                MirrorRoom r = MirrorRoom.Active;
                if (ctx == null || r == null) return;
                // Kills count as inside up to 8 units past the room radius.
                if (Utils.DistanceXZ(ctx.Pos, r.Centre) > MirrorRoom.Radius + 8f) return;
                MirrorFight fight = r.GetComponent<MirrorFight>();
                MirrorShard.Mods mods = fight != null ? fight.Shard : null;
                if (mods == null) return;
                // Mods holds percentages, so a Quantity of 25 adds 0.25 to the context.
                ctx.Quantity += mods.Quantity / 100f;
                ctx.Rarity += mods.Rarity / 100f;
            };
            // the kill rewards and boss uniques
            LootDrops.KillExtra += (ctx, items) => {
                MirrorRoom p = MirrorRoom.Active;
                if (ctx == null || p == null) return;
                // This uses the same distance test as the quantity hook, so both handlers agree on
                // which kills are inside.
                bool inside = Utils.DistanceXZ(ctx.Pos, p.Centre) <= MirrorRoom.Radius + 8f;
                // A kill only counts as a totem kill when the room's glass maps to a
                // MirrorEncounter with OfTotem set.
                bool totem = inside && MirrorEncounter.Of(p.Glass) is MirrorEncounter me && me.OfTotem;
                // Kill rewards are appended before boss uniques, which fixes their order in items.
                MirrorShard.KillRewards(ctx, items, inside, totem);
                MirrorShard.BossUniques(ctx, items, inside);
            };
        }

        /// <summary>
        /// Life and Damage are "more" percentages. Quantity, Rarity and Twice are sums scaled by
        /// 100. The integer fields are rounded sums.
        /// </summary>
        public sealed class Mods
        {
            public float Life, Damage, Quantity, Rarity, Twice;
            public int Stars, StrongestStars, StrongestMore, Levels;
            /// <summary>The shard's element sums.</summary>
            internal ContentRules.Sums Elements = new ContentRules.Sums();
            /// <summary>
            /// Percentages are printed as whole numbers, so 24.6 shows as 25.
            /// </summary>
            public override string ToString()
                => $"life +{Life:0}%, damage +{Damage:0}%, quantity +{Quantity:0}%, rarity +{Rarity:0}%, twice {Twice:0}%, stars +{Stars}, strongest stars +{StrongestStars}, strongest more {StrongestMore}, levels +{Levels}, elements [{Elements.Pack()}]";
        }
    }
}
