/*
 * Stores, per biome stage, how many boss trophies have been offered, and turns those counts into
 * monster multipliers. The counts live in world keys and are cached in a static array that Read
 * refreshes when the world-key version changes or a second has passed. Factor turns a count into
 * the health and damage multiplier, and Population into the ambient spawn multiplier used by the
 * UpdateSpawnList prefix. Offers and resets go over routed RPCs that are registered on Game Start
 * and Update, and only the server handler writes the key. Trophy checks use a lazily built map
 * from boss drop tables, merged with the fixed VanillaBosses list; the inventory helpers count,
 * find and take matching trophies.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Jotunn.Managers;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    // Boss trophies offered per biome raise that biome's monster power.
    //   Network contract: SERVER-AUTHORITATIVE. Count, increment and reset are written by the server only;
    //   clients read the counts back from the world keys.
    public static partial class MonsterPower
    {
        /// <summary>
        /// Stage i is stored under the world key KeyPrefix + i; the setters pass the name and the
        /// value in one string separated by a space.
        /// </summary>
        private const string KeyPrefix = "pov_mpower_";

        // how many offerings, per stage; re-read when the world keys change, at most once a second otherwise.
        private static readonly int Stages = 8;
        /// <summary>
        /// Indexed by stage ordinal, 0 to Stages - 1; Read clamps every entry to zero or more.
        /// </summary>
        private static readonly int[] counts = new int[8];
        /// <summary>
        /// Time after which Read re-reads even if the key version has not changed; -1 makes the
        /// first call read.
        /// </summary>
        private static float readAt = -1f;
        /// <summary>
        /// World-key version seen at the last read; setting it to -1 forces the next Read to
        /// reload.
        /// </summary>
        private static int readKeys = -1;
        private static int total;
        private const string OfferRpc = "PoV_MonsterPowerOffer", ResetRpc = "PoV_MonsterPowerReset";

        /// <summary>
        /// Clamped to zero or more and Max to at least 1, so Factor always stays between 1 and Max.
        /// </summary>
        public static float Step { get { return Mathf.Max(0f, Tunables.Of("monster-power.step")); } }
        public static float BiomeStep { get { return Mathf.Max(0f, Tunables.Of("monster-power.biome-step")); } }
        public static float Max { get { return Mathf.Max(1f, Tunables.Of("monster-power.max")); } }

        private static void Read()
        {
            if (ZoneSystem.instance == null) { Array.Clear(counts, 0, counts.Length); total = 0; return; }
            int version = WorldKeys.Version;
            // Returns the cache only while the version is unchanged and the one-second window is
            // still open.
            if (version == readKeys && Time.time < readAt) return;
            readKeys = version; readAt = Time.time + 1f;
            total = 0;
            for (int i = 0; i < Stages; i++)
            {
                string value;
                int n;
                // A missing key or an unparsable value counts as 0, and a negative value is
                // clamped to 0; parsing uses the invariant culture to match how the server writes
                // the value.
                counts[i] = WorldKeys.Get(KeyPrefix + i, out value) && int.TryParse(value, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out n) ? Mathf.Max(0, n) : 0;
                total += counts[i];
            }
        }

        public static int Offerings(EnemyDifficulty.Stage stage)
        {
            Read();
            int i = (int)stage;
            // Stages outside 0..7, such as None if it casts out of range, count as no offerings.
            return i < 0 || i >= Stages ? 0 : counts[i];
        }

        // Ambient hostile population, +5% per offering in the biome the spawn belongs to. A single-biome mask
        // names that biome; otherwise the spawner's local biome decides.
        internal static float Population(Heightmap.Biome mask, Heightmap.Biome localBiome)
        {
            // bits & (bits - 1) is zero only when exactly one bit is set, so a mask of Meadows
            // alone names Meadows, while Meadows|BlackForest falls back to the local biome.
            int bits = (int)mask;
            Heightmap.Biome r = bits != 0 && (bits & (bits - 1)) == 0 ? mask : localBiome;
            // A local biome that the spawn's mask does not include, Ocean, or None leaves the
            // population unscaled.
            if ((mask & r) == 0 || r == Heightmap.Biome.Ocean || r == Heightmap.Biome.None) return 1f;
            // For example, 3 offerings in that biome's stage give 1 + 0.05 * 3 = 1.15.
            return 1f + 0.05f * Offerings(EnemyDifficulty.FromBiome(r));
        }

        public static int Total { get { Read(); return total; } }

        // 1 is normal; each offering adds Step + BiomeStep, capped at Max.
        public static float Factor(EnemyDifficulty.Stage stage)
        {
            Read();
            int i = (int)stage;
            // With Step 0.1, BiomeStep 0.05 and 4 offerings, this gives 1 + 0.15 * 4 = 1.6, unless
            // Max is lower. An out-of-range stage gives 1.
            return Mathf.Min(1f + (i >= 0 && i < Stages ? (Step + BiomeStep) * counts[i] : 0f), Max);
        }

        public static float Of(Character c)
        {
            // Null or non-wild characters are never scaled.
            return c == null || !EnemyDifficulty.IsWild(c) ? 1f : Factor(EnemyDifficulty.DefenceStage(c));
        }

        // At the cap the next offering buys nothing.
        public static bool AtMax(EnemyDifficulty.Stage stage)
        {
            // The small tolerance keeps float rounding from leaving a stage just under the cap.
            return Factor(stage) >= Max - 0.0001f;
        }

        public static string Summary()
        {
            if (ZoneSystem.instance == null) return L.Id("power.summary-loading", "Monster power · world data is still loading");
            Read();
            // Only stages with a nonzero count get a line, and each shows (Factor - 1) as a
            // rounded percentage.
            var b = new StringBuilder(string.Format(L.Id("power.summary-biome", "Monster power by biome · creature and boss health and damage; +5% ambient hostile population per offering · {0} boss trophies offered"), total));
            for (int i = 0; i < Stages; i++)
                if (counts[i] != 0) b.Append("\n").Append(BiomeName((EnemyDifficulty.Stage)i)).Append(": +").Append(Mathf.RoundToInt((Factor((EnemyDifficulty.Stage)i) - 1f) * 100f)).Append('%');
            return b.ToString();
        }

        /// <summary>
        /// The order must match the stage ordinals 0..7, because BiomeName indexes this array by
        /// stage.
        /// </summary>
        private static readonly string[] biomeTokens =
        {
            "$biome_meadows", "$biome_blackforest", "$biome_swamp", "$biome_mountain",
            "$biome_plains", "$biome_mistlands", "$biome_ashlands", "$biome_deepnorth"
        };

        public static string BiomeName(EnemyDifficulty.Stage stage)
        {
            int i = (int)stage;
            // Falls back to the raw token when there is no Localization instance.
            return i < 0 || i >= biomeTokens.Length ? "?"
                : Localization.instance?.Localize(biomeTokens[i]) ?? biomeTokens[i];
        }

        // Scales the ambient hostile spawn lists: more at once and shorter intervals.
        [HarmonyPatch(typeof(SpawnSystem), "UpdateSpawnList")]
        private static class PopulationSpawns
        {
            /// <summary>
            /// Leaves the incoming list and its entries untouched. When any entry needs scaling, it
            /// swaps the ref argument for a copied list that holds scaled clones.
            /// </summary>
            private static void Prefix(SpawnSystem __instance, ref List<SpawnSystem.SpawnData> spawners, bool eventSpawners)
            {
                // Event spawn lists and a null list pass through unscaled.
                if (eventSpawners || spawners == null) return;
                Heightmap.Biome local = WorldGenerator.instance != null ? WorldGenerator.instance.GetBiome(__instance.transform.position) : Heightmap.Biome.None;
                List<SpawnSystem.SpawnData> scaled = null;
                for (int i = 0; i < spawners.Count; i++)
                {
                    var data = spawners[i];
                    var character = data?.m_prefab != null ? data.m_prefab.GetComponent<Character>() : null;
                    // Bosses, prefabs without a Character, and the factions below are never
                    // scaled.
                    if (character == null || character.m_boss) continue;
                    var faction = character.m_faction;
                    if (faction == Character.Faction.AnimalsVeg || faction == Character.Faction.Dverger
                        || faction == Character.Faction.Players || faction == Character.Faction.PlayerSpawned) continue;
                    float factor = Population(data.m_biome, local);
                    if (factor == 1f) continue;
                    // The copy is made lazily, on the first entry that changes; entries that are
                    // not replaced still point to the original SpawnData objects.
                    if (scaled == null) scaled = new List<SpawnSystem.SpawnData>(spawners);
                    var copy = data.Clone();
                    // A limit of zero or less is kept as it is. Otherwise, with a factor of 1.15,
                    // a limit of 2 becomes round(2.3) = 2 and a limit of 4 becomes 5, and it never
                    // drops below 1.
                    copy.m_maxSpawned = data.m_maxSpawned <= 0 ? data.m_maxSpawned : Mathf.Max(1, Mathf.RoundToInt(data.m_maxSpawned * factor));
                    // With a factor of 1.15, an interval of 100 becomes about 87, and it never
                    // goes below 1 second.
                    copy.m_spawnInterval = Mathf.Max(1f, data.m_spawnInterval / factor);
                    scaled[i] = copy;
                }
                if (scaled != null) spawners = scaled;
            }
        }

        // Register once per routed RPC instance; the client sends, the server checks and writes.
        private static ZRoutedRpc registered;
        [HarmonyPatch(typeof(Game), "Start")] private static class GameStart
        { private static void Postfix() { registered = null; readKeys = -1; Register(); } }
        [HarmonyPatch(typeof(Game), "Update")] private static class Poll
        { private static void Postfix() { Register(); PowerAltar.ServerTick(); PowerAltar.CatchUp(); } }

        private static void Register()
        {
            var rpc = ZRoutedRpc.instance;
            // Register is called every frame from Update, and this check makes that cheap.
            if (rpc == null || registered == rpc) return;
            rpc.Register<int>(OfferRpc, ReceiveOffer);
            rpc.Register<int>(ResetRpc, ReceiveReset);
            registered = rpc;
        }

        public static void RequestOffer(EnemyDifficulty.Stage stage)
        {
            Register();
            Link.Count("power.offer." + stage, 1);
            var rpc = ZRoutedRpc.instance;
            if (rpc == null) { return; }
            // On the server, the handler runs directly with its own id; a client routes the
            // request to the server peer.
            if (ZNet.instance != null && ZNet.instance.IsServer()) ReceiveOffer(rpc.m_id, (int)stage);
            else rpc.InvokeRoutedRPC(rpc.GetServerPeerID(), OfferRpc, (int)stage);
        }

        private static void ReceiveOffer(long sender, int stage)
        {
            ZNet net = ZNet.instance; ZoneSystem zs = ZoneSystem.instance;
            // Runs only on the server with a live ZoneSystem, and ignores out-of-range stages from
            // the network.
            if (net == null || !net.IsServer() || zs == null || stage < 0 || stage >= Stages) return;
            if (AtMax((EnemyDifficulty.Stage)stage)) return;
            readKeys = -1; Read(); // fresh count rather than the one cached up to a second ago
            int next = counts[stage] + 1;
            // Writes the new count as a string in the invariant culture, matching what Read
            // parses.
            WorldKeys.Set(KeyPrefix + stage + " " + next.ToString(System.Globalization.CultureInfo.InvariantCulture));
            // The cache is updated in place and its one-second window restarted, so local readers
            // see the new count at once.
            counts[stage] = next; total++; readAt = Time.time + 1;
            Plugin.Log?.LogInfo("[Monster power] offering: " + (EnemyDifficulty.Stage)stage + " " + next + ", total " + total);
        }

        public static void RequestReset(EnemyDifficulty.Stage stage)
        {
            Register();
            Link.Count("power.reset." + stage, 1);
            var rpc = ZRoutedRpc.instance;
            if (rpc == null) { return; }
            if (ZNet.instance != null && ZNet.instance.IsServer()) ReceiveReset(rpc.m_id, (int)stage);
            else rpc.InvokeRoutedRPC(rpc.GetServerPeerID(), ResetRpc, (int)stage);
        }

        /// <summary>
        /// Same checks as ReceiveOffer; a stage that already has no offerings is left untouched.
        /// </summary>
        private static void ReceiveReset(long sender, int stage)
        {
            ZNet net = ZNet.instance; ZoneSystem zs = ZoneSystem.instance;
            if (net == null || !net.IsServer() || zs == null || stage < 0 || stage >= Stages) return;
            readKeys = -1; Read();
            if (counts[stage] <= 0) return;
            // The key is written as 0 rather than removed, which Read treats the same as a missing
            // key.
            WorldKeys.Set(KeyPrefix + stage + " 0");
            total -= counts[stage]; counts[stage] = 0; readAt = Time.time + 1;
            Plugin.Log?.LogInfo("[Monster power] reset: " + (EnemyDifficulty.Stage)stage + ", total " + total);
        }

        // trophy prefab name -> the stages it pays for, built from the bosses' drop tables.
        private static Dictionary<string, HashSet<EnemyDifficulty.Stage>> trophies;

        /// <summary>
        /// Only items of Trophy type that have a drop prefab qualify; the match is by prefab name,
        /// against the stages that trophy is mapped to.
        /// </summary>
        public static bool Accepts(ItemDrop.ItemData item, EnemyDifficulty.Stage stage)
        {
            if (item?.m_shared == null || item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Trophy || item.m_dropPrefab == null) { return false; }
            Map();
            HashSet<EnemyDifficulty.Stage> e;
            return trophies != null && trophies.TryGetValue(item.m_dropPrefab.name, out e) && e.Contains(stage);
        }

        private static void Map()
        {
            // Built once. If ZNetScene does not exist yet, Map returns without building, so a
            // later call tries again.
            if (trophies != null && trophies.Count != 0) { return; }
            var scene = ZNetScene.instance;
            if (scene == null) { return; }
            trophies = new Dictionary<string, HashSet<EnemyDifficulty.Stage>>();
            foreach (var prefab in scene.m_prefabs)
            {
                if (prefab == null) { continue; }
                // Only prefabs that the name classifier puts in a stage are scanned, and only
                // bosses with a CharacterDrop count.
                var stage = EnemyDifficulty.Classify(prefab.name);
                if (stage == EnemyDifficulty.Stage.None) { continue; }
                var character = prefab.GetComponent<Character>();
                var set = prefab.GetComponent<CharacterDrop>();
                if (character == null || set == null || !character.m_boss || set.m_drops == null) { continue; }
                foreach (var drop in set.m_drops)
                {
                    // Drop prefabs whose names do not start with "Trophy" are ignored. One trophy
                    // can map to several stages.
                    if (drop?.m_prefab == null || !drop.m_prefab.name.StartsWith("Trophy")) { continue; }
                    HashSet<EnemyDifficulty.Stage> owned;
                    if (!trophies.TryGetValue(drop.m_prefab.name, out owned)) { trophies[drop.m_prefab.name] = owned = new HashSet<EnemyDifficulty.Stage>(); }
                    owned.Add(stage);
                }
            }
            // Merges in the fixed list. Its seven entries also keep the map non-empty, so once it
            // is built it is not rebuilt.
            foreach (var known in VanillaBosses)
            {
                HashSet<EnemyDifficulty.Stage> owned;
                if (!trophies.TryGetValue(known.trophy, out owned)) { trophies[known.trophy] = owned = new HashSet<EnemyDifficulty.Stage>(); }
                owned.Add(known.stage);
            }
        }

        // Which boss trophy pays for which stage.
        private static readonly (string trophy, EnemyDifficulty.Stage stage)[] VanillaBosses =
        {
            ("TrophyEikthyr", EnemyDifficulty.Stage.Meadows), ("TrophyTheElder", EnemyDifficulty.Stage.BlackForest),
            ("TrophyBonemass", EnemyDifficulty.Stage.Swamp), ("TrophyDragonQueen", EnemyDifficulty.Stage.Mountain),
            ("TrophyGoblinKing", EnemyDifficulty.Stage.Plains), ("TrophySeekerQueen", EnemyDifficulty.Stage.Mistlands),
            ("TrophyFader", EnemyDifficulty.Stage.Ashlands),
        };

        public static string BossTrophyName(EnemyDifficulty.Stage stage)
        {
            Map();
            string holder = null;
            // A VanillaBosses entry wins. Otherwise the first map entry that covers the stage is
            // used, in dictionary order. DeepNorth has no fixed entry, so it relies on the map.
            foreach (var known in VanillaBosses) { if (known.stage == stage) { holder = known.trophy; break; } }
            if (holder == null && trophies != null)
                foreach (var pair in trophies) { if (pair.Value.Contains(stage)) { holder = pair.Key; break; } }
            var item = holder != null && ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(holder)?.GetComponent<ItemDrop>() : null;
            // Returns null when no trophy is known or ObjectDB does not exist.
            return item != null ? Localization.instance.Localize(item.m_itemData.m_shared.m_name) : null;
        }

        public static int Price(EnemyDifficulty.Stage stage)
        {
            // The price rises with each offering: a stage with 2 offerings asks for 3 trophies.
            return Offerings(stage) + 1;
        }

        public static int CountTrophies(Inventory inv, EnemyDifficulty.Stage stage)
        {
            int n = 0;
            if (inv == null) { return 0; }
            foreach (var item in inv.GetAllItems())
            {
                // Sums whole stack sizes of every accepted item.
                if (Accepts(item, stage)) { n += item.m_stack; }
            }
            return n;
        }

        public static bool TakeTrophies(Inventory inv, EnemyDifficulty.Stage stage, int n)
        {
            // Does nothing and returns false unless the inventory holds at least n matching
            // trophies.
            if (inv == null || n <= 0 || CountTrophies(inv, stage) < n) { return false; }
            // Iterates over a snapshot, because RemoveItem can change the inventory's own list
            // during the loop.
            foreach (var item in new List<ItemDrop.ItemData>(inv.GetAllItems()))
            {
                if (n <= 0) { break; }
                if (!Accepts(item, stage)) { continue; }
                var take = Mathf.Min(n, item.m_stack);
                // Takes from each stack in inventory order, and stops with false on the first
                // removal that fails.
                if (!inv.RemoveItem(item, take)) { return false; }
                n -= take;
            }
            return n <= 0;
        }

        public static ItemDrop.ItemData FindTrophy(Inventory inv, EnemyDifficulty.Stage stage)
        {
            if (inv == null) { return null; }
            foreach (var item in inv.GetAllItems())
            {
                // Returns the first accepted item in inventory order.
                if (Accepts(item, stage)) { return item; }
            }
            return null;
        }
    }
}
