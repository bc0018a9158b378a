/*
 * Grants timed player bonuses from slain foes' bestiary modifiers. When the jewel is armed and a
 * non-player creature of Rare rarity or higher dies, one of its modifiers that has a player value
 * is picked at random. Its expiry time is then stored in a static map that belongs to a single
 * local player. Stat recomputation reads the map through AddStats, which turns each unexpired
 * entry into stat mods via Grants. A Harmony postfix on Player.Update prunes lapsed entries at
 * most every quarter second and recomputes stats when any are removed.
 */
using System.Collections.Generic;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    /// <summary>Hugin's Memory: killing a rare or stronger foe gives one of its modifiers to the player for a while.
    /// This class also turns a bestiary modifier into the stats it grants.</summary>
    public static class HuginsMemory
    {
        public const string JewelId = "PT_Jewel_HuginsMemory";
        public const float Seconds = 20f;
        /// <summary>
        /// Expiry in Time.time seconds, one entry per modifier, so gaining the same modifier again
        /// replaces its timer rather than stacking it.
        /// </summary>
        private static readonly Dictionary<RarityMods.Mod, float> until = new Dictionary<RarityMods.Mod, float>();
        /// <summary>
        /// The player the map belongs to; readers compare it with the current local player so
        /// entries never carry over to another player.
        /// </summary>
        private static Player owner;
        /// <summary>
        /// Time.time before which the Update postfix skips its scan.
        /// </summary>
        private static float nextLook;

        /// <summary>
        /// An empty params array is stored as null Overs, meaning no subject restriction.
        /// </summary>
        private static Mod Inc(Stat s, float v, params Subject[] over)
        {
            return new Mod(s, v) { Form = Form.Inc, Overs = over.Length > 0 ? over : null };
        }

        private static Mod Flat(Stat s, float v, params Subject[] over)
        {
            return new Mod(s, v) { Form = Form.Flat, Overs = over.Length > 0 ? over : null };
        }

        private static Mod Native(Stat s, float v, params Subject[] over)
        {
            // Leaves Form as the Mod constructor sets it.
            return new Mod(s, v) { Overs = over.Length > 0 ? over : null };
        }

        /// <summary>What a bestiary modifier is worth to the player. Null means it is worth nothing for a player.</summary>
        public static Mod[] Grants(RarityMods.Mod bit)
        {
            // Each call builds new arrays, so AddStats gets fresh Mod objects on every recompute;
            // for example, Piercing yields four flat 0.10 penetration mods, one per element.
            switch (bit)
            {
                case RarityMods.Mod.Unstoppable: return new[] { Inc(Stat.MoveSpeedPct, 0.15f) };
                case RarityMods.Mod.Charger: return new[] { Inc(Stat.MoveSpeedPct, 0.25f) };
                case RarityMods.Mod.Quickened: return new[] { Native(Stat.CooldownRecoveryPct, 0.20f) };
                case RarityMods.Mod.Stoneform: return new[] { Native(Stat.ArmorPct, 0.30f) };
                case RarityMods.Mod.Warded: return new[] { Inc(Stat.ShieldFlat, 0.30f) };
                case RarityMods.Mod.Hardy: return new[] { Inc(Stat.HealthRegenPct, 0.50f) };
                case RarityMods.Mod.Burning: return new[] { Native(Stat.GainAsExtra, 0.10f, Subject.Fire) };
                case RarityMods.Mod.Chilling: return new[] { Native(Stat.GainAsExtra, 0.10f, Subject.Frost) };
                case RarityMods.Mod.Shocking: return new[] { Native(Stat.GainAsExtra, 0.10f, Subject.Lightning) };
                case RarityMods.Mod.Venomous: return new[] { Native(Stat.GainAsExtra, 0.10f, Subject.Poison) };
                case RarityMods.Mod.Greedy: return new[] { Flat(Stat.LifestealPct, 0.02f) };
                case RarityMods.Mod.Steadfast: return new[] { Native(Stat.StaggerResistPct, 0.30f) };
                case RarityMods.Mod.Piercing: return new[]
                {
                    Flat(Stat.PenetrationPct, 0.10f, Subject.Fire), Flat(Stat.PenetrationPct, 0.10f, Subject.Frost),
                    Flat(Stat.PenetrationPct, 0.10f, Subject.Lightning), Flat(Stat.PenetrationPct, 0.10f, Subject.Poison),
                };
                case RarityMods.Mod.Unbreakable: return new[] { Inc(Stat.DamageTakenPct, -0.10f) };
                case RarityMods.Mod.Headsman: return new[] { Flat(Stat.MaxHealthHitChance, 0.10f), Native(Stat.MaxHealthHitShare, 0.03f) };
                case RarityMods.Mod.Critical: return new[] { Inc(Stat.CritChance, 0.30f), Native(Stat.CritDamagePct, 0.15f) };
                case RarityMods.Mod.Bloodcaller: return new[] { Inc(Stat.CritChance, 0.20f), Native(Stat.CritDamagePct, 0.10f) };
                case RarityMods.Mod.Sparing: return new[] { Inc(Stat.AttackSpeedPct, 0.15f) };
                case RarityMods.Mod.Warcaller: return new[] { Inc(Stat.DamagePct, 0.15f) };
                case RarityMods.Mod.Windcaller: return new[] { Inc(Stat.MoveSpeedPct, 0.10f), Inc(Stat.AttackSpeedPct, 0.10f) };
                case RarityMods.Mod.Stonecaller: return new[] { Inc(Stat.DamageTakenPct, -0.08f) };
                case RarityMods.Mod.Backstabber: return new[] { Native(Stat.BackstabPct, 0.30f) };
                case RarityMods.Mod.Volley: return new[] { Native(Stat.AdditionalProjectileChance, 0.25f) };
                case RarityMods.Mod.Ricochet: return new[] { Native(Stat.ProjectileChainChance, 0.25f) };
                // Unlisted modifiers are worth nothing; OnKill leaves them out of the pool and
                // Gain returns early for them.
                default: return null;
            }
        }

        public static bool Armed(Progress pr) { return RadiusJewels.Armed(pr, JewelId); }

        /// <summary>Called when a monster dies. One modifier of it is given, chosen at random. Returns the modifier given.</summary>
        public static RarityMods.Mod OnKill(Character c)
        {
            Player p = Player.m_localPlayer;
            Progress pr = Progress.Current;
            if (c == null || p == null || c.IsPlayer() || !Armed(pr)) return RarityMods.Mod.None;
            // Normal and magic foes give nothing.
            if (CreatureRarity.Of(c) < ItemRarity.Rare) return RarityMods.Mod.None;

            List<RarityMods.Mod> gives = new List<RarityMods.Mod>();
            // Only modifiers with a player value enter the pool, so a foe whose modifiers are all
            // unlisted gives None.
            foreach (RarityMods.Mod bit in RarityMods.Each(RarityMods.On(c)))
                if (Grants(bit) != null) gives.Add(bit);
            if (gives.Count == 0) return RarityMods.Mod.None;

            // The integer Random.Range excludes its upper bound, so with three candidates the
            // index is 0, 1 or 2.
            RarityMods.Mod got = gives[Random.Range(0, gives.Count)];
            Gain(got, Seconds);
            return got;
        }

        /// <summary>Add (or refresh) one modifier for the local player.</summary>
        public static void Gain(RarityMods.Mod bit, float seconds)
        {
            Player p = Player.m_localPlayer;
            Mod[] mods = Grants(bit);
            if (p == null || mods == null) return;
            // The first gain after the local player changes discards every earlier entry.
            if (owner != p) { until.Clear(); owner = p; }
            // This assigns rather than keeping the later time: an entry ending at 125, regained at
            // 100 with 20 seconds, now ends at 120.
            until[bit] = Time.time + seconds;

            string id = RarityMods.IdOf(bit);
            StringBuilder tip = new StringBuilder(L.Id("status.hugin.tip", "Hugin's Memory: a modifier of a fallen foe."));
            foreach (Mod m in mods) tip.Append('\n').Append(StatText.DescribeMod(m));
            // The status key is built from the modifier id, so Clear can hide it with the same
            // key.
            TimedStatus.Show("hugin:" + id, RarityMods.Names(bit), tip.ToString(), RarityMods.Icon(bit), seconds);
            if (Link.Collecting) Link.Count("hugin.gain." + id, 1);
            // Recompute runs after the map is updated so AddStats already sees the new entry.
            Progress.Current?.RecomputeStats();
            Effects.Refresh(p);
        }

        /// <summary>Seconds left on one modifier. Zero when it has lapsed.</summary>
        public static float Left(RarityMods.Mod bit)
        {
            float t;
            // Max clamps a lapsed entry that has not been pruned yet to zero.
            return owner == Player.m_localPlayer && until.TryGetValue(bit, out t) ? Mathf.Max(0f, t - Time.time) : 0f;
        }

        /// <summary>Every modifier still running.</summary>
        public static IEnumerable<RarityMods.Mod> Active()
        {
            // Unlike Left and AddStats, this does not check the owner.
            foreach (KeyValuePair<RarityMods.Mod, float> kv in until) if (kv.Value > Time.time) yield return kv.Key;
        }

        /// <summary>Stat-set interface: each running modifier is fed as the one it is worth.</summary>
        public static void AddStats(StatSet target, Player who)
        {
            // Stats are fed only when the requested player is both the recorded owner and the
            // current local player.
            if (target == null || until.Count == 0 || owner == null || who != owner || owner != Player.m_localPlayer) return;
            float now = Time.time;
            foreach (KeyValuePair<RarityMods.Mod, float> kv in until)
                if (kv.Value > now) target.AddAll(Grants(kv.Key));
        }

        public static void Clear()
        {
            if (until.Count == 0) return;
            // Hides every shown status before the map is emptied, since the keys come from the
            // map.
            foreach (RarityMods.Mod bit in new List<RarityMods.Mod>(until.Keys)) TimedStatus.Hide("hugin:" + RarityMods.IdOf(bit));
            until.Clear();
            Progress.Current?.RecomputeStats();
        }

        /// <summary>Drops modifiers that have lapsed and refreshes the stats when any did.</summary>
        [HarmonyPatch(typeof(Player), "Update")]
        private static class Player_Update
        {
            private static void Postfix(Player __instance)
            {
                // Throttles the scan to at most four times a second, and only for the local
                // player.
                if (until.Count == 0 || __instance != Player.m_localPlayer || Time.time < nextLook) return;
                nextLook = Time.time + 0.25f;
                // A new local player empties the map without recomputing or hiding statuses.
                if (owner != __instance) { until.Clear(); return; }
                List<RarityMods.Mod> gone = null;
                foreach (KeyValuePair<RarityMods.Mod, float> kv in until)
                    if (kv.Value <= Time.time) (gone ?? (gone = new List<RarityMods.Mod>())).Add(kv.Key);
                if (gone == null) return;
                foreach (RarityMods.Mod bit in gone) until.Remove(bit);
                // Recompute and effect refresh run only when at least one entry lapsed.
                Progress.Current?.RecomputeStats();
                Effects.Refresh(__instance);
            }
        }
    }
}
