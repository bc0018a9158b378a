/*
 * Turns a creature's combat state into a versioned Base64 record and later replays it onto a newly
 * summoned creature. Capture writes the fields in a fixed order, and Read must read them back in
 * exactly that order. Restore first reapplies the remembered state. It then measures how the
 * creature's recomputed health and damage compare with the captured values. Finally it applies the
 * totem's level and stars and stores those ratios, scaled by shard bonuses, in the creature's ZDO.
 */
using System;
using UnityEngine;

namespace PassiveTree.Encounters.Mirror
{
    // Capturing a mob freezes its whole present (level, stars, rarity, ward and
    // difficulty), so a totem's roll replays through here.
    internal static class MirrorMemory
    {
        internal const string StageKey = "pt.mirror.source-stage";
        internal const string StrengthKey = "pt.mirror.strength";
        /// <summary>
        /// Restore writes this only when the memory could be read, so HasRoll reports creatures
        /// rebuilt from a real record.
        /// </summary>
        private const string Rolled = "pt.mirror.remembered";

        /// <summary>
        /// Returns false when the creature or its network view is missing or invalid, so callers
        /// can check before touching the ZDO.
        /// </summary>
        public static bool HasRoll(Character c)
            => c != null && c.m_nview != null && c.m_nview.IsValid()
                && c.m_nview.GetZDO().GetBool(Rolled, false);

        public static string Capture(Character c)
        {
            ZDO zdo = c.m_nview.GetZDO();
            var pkg = new ZPackage();
            // This is the format version, and Read rejects any record whose first int is not 1.
            pkg.Write(1);
            pkg.Write(CreatureLevels.Combat(c));
            pkg.Write(MirrorEncounter.NativeLevel(c));
            pkg.Write(CreatureStars.Of(c));
            pkg.Write(c.GetMaxHealth());
            pkg.Write(EnemyDifficulty.DamageFactor(c));
            pkg.Write((int)CreatureRarity.Of(c));
            pkg.Write((long)RarityMods.Read(zdo));
            pkg.Write(zdo.GetString("pt.cx", ""));
            pkg.Write(zdo.GetString("pt.cx.seen", ""));
            pkg.Write((int)EnemyDifficulty.DefenceStage(c));
            pkg.Write(CreatureLevels.StrengthLevel(c));
            pkg.Write(zdo.GetInt("pt.crar.seed", 0));
            pkg.Write(zdo.GetLong("pt.crfuse", 0));

            // A creature without a ward records a zero pool and no rarity grant.
            RuneWard w = RuneWard.Of(c);
            pkg.Write(w != null ? w.Max : 0f);
            pkg.Write(w != null && w.RarityGranted);
            return Convert.ToBase64String(pkg.GetArray());
        }

        // null rather than a guess: a memory that cannot be read is elided, never invented.
        private static Original Read(string raw)
        {
            if (string.IsNullOrEmpty(raw)) return null;
            try
            {
                var pkg = new ZPackage(Convert.FromBase64String(raw));
                // Records of any other version are treated as no memory.
                if (pkg.ReadInt() != 1) return null;
                var o = new Original
                {
                    Level = pkg.ReadInt(), Native = pkg.ReadInt(), Stars = pkg.ReadInt(),
                    Life = pkg.ReadSingle(), Damage = pkg.ReadSingle(),
                    Rarity = (ItemRarity)pkg.ReadInt(), Mods = (RarityMods.Mod)pkg.ReadLong(),
                    Content = pkg.ReadString(), Seen = pkg.ReadString(),
                    Stage = (EnemyDifficulty.Stage)pkg.ReadInt(), Strength = pkg.ReadInt(),
                    Seed = pkg.ReadInt(), Fusion = pkg.ReadLong(),
                    Ward = pkg.ReadSingle(), RarityWard = pkg.ReadBool(),
                };
                // Anything but a usable body is indistinguishable from no memory.
                return o.Level > 0 && o.Native > 0 && o.Stars >= 0
                    && o.Life > 0 && !float.IsInfinity(o.Life) && o.Damage > 0
                        && !float.IsInfinity(o.Damage) ? o : null;
            }
            // what nothing here can repair: an unreadable memory is no memory at all.
            catch (Exception e) when (e is FormatException or System.IO.IOException or ArgumentException) { return null; }
        }

        public static void Restore(Character c, MirrorTotem.One one, MirrorShard.Mods shard)
        {
            ZDO zdo = c.m_nview.GetZDO();
            Original o = Read(one.Memory);
            // Without a memory, the creature keeps its own native level.
            int nat = o != null ? o.Native : MirrorEncounter.NativeLevel(c);

            float ratio = 1f, dmg = 1f;
            if (o != null)
            {
                zdo.Set(Rolled, true);
                zdo.Set(StageKey, (int)o.Stage);
                EnemyDifficulty.SetEventStage(c, o.Stage);
                // This keeps strength's offset from level. For example, strength 5 captured at
                // level 3 and summoned at level 6 gives 5 + 6 - 3 = 8. The floor keeps the result
                // at least 1.
                zdo.Set(StrengthKey, Mathf.Max(1, o.Strength + one.Level - o.Level));
                zdo.Set("pt.crar.seed", o.Seed);
                zdo.Set("pt.crfuse", o.Fusion);
                zdo.Set("pt.cx", o.Content);
                zdo.Set("pt.cx.seen", o.Seen);
                CreatureLevels.Set(c, o.Level, nat, c.IsBoss());
                SetStars(c, o.Stars);
                CreatureRarity.Set(c, o.Rarity);
                RarityMods.Set(c, o.Mods);
                EnemyDifficulty.Ensure(c);
                // This compares captured values with what this creature now computes for the same
                // state. For example, captured life 1200 against a recomputed 1000 gives 1.2. The
                // 0.01 floor avoids dividing by zero.
                ratio = o.Life / Mathf.Max(0.01f, c.GetMaxHealth());
                dmg = o.Damage / Mathf.Max(0.01f, EnemyDifficulty.DamageFactor(c));
            }

            // The player's level and stars replace the captured ones, and the ratios taken above
            // carry the original's extra strength onto the new body.
            CreatureLevels.Set(c, one.Level, nat, c.IsBoss());
            SetStars(c, one.Stars);
            // What the player rolled beside the totem wins over the copy.
            if (o != null && one.Stars > o.Stars && !c.IsBoss()) CreatureRarity.Set(c, CreatureStars.Tier(one.Stars));
            // Shard bonuses are percentages, so a ratio of 1.2 with a shard life bonus of 50
            // stores 1.8.
            zdo.Set("pt.mirror.hp", ratio * (1f + (shard != null ? shard.Life : 0f) / 100f));
            zdo.Set("pt.mirror.dmg", dmg * (1f + (shard != null ? shard.Damage : 0f) / 100f));
            // This recomputes with the stored multipliers before healing to the new maximum.
            EnemyDifficulty.Ensure(c);
            c.SetHealth(c.GetMaxHealth());
            // This keeps the ward's share of health. For example, 300 ward on 1200 life is 25%, so
            // a new maximum of 2000 restores 500.
            if (o != null) RuneWard.RestorePool(c, o.Ward * c.GetMaxHealth() / o.Life, o.RarityWard);
        }

        /// <summary>
        /// Bosses record their stars under boss keys, while other creatures are flagged as manually
        /// set. The level is then set to stars plus one, only when it differs.
        /// </summary>
        private static void SetStars(Character c, int stars)
        {
            ZDO zdo = c.m_nview.GetZDO();
            if (c.IsBoss()) { zdo.Set("pt.boss.rolled", true); zdo.Set("pt.boss.stars", stars); }
            else zdo.Set("pt.crar.manual", true);
            // m_level on-the-wire so every observer reads the same star
            // through the vanilla display path too.
            if (c.GetLevel() != stars + 1) c.SetLevel(stars + 1);
        }

        /// <summary>
        /// Holds one decoded record, filled by Read in the order Capture wrote it.
        /// </summary>
        private sealed class Original
        {
            public int Level, Native, Stars;
            public float Life, Damage;
            public ItemRarity Rarity; public RarityMods.Mod Mods; public string Content, Seen;
            public EnemyDifficulty.Stage Stage; public int Strength, Seed;
            public long Fusion;
            public float Ward; public bool RarityWard;
        }
    }
}
