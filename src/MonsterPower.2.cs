using System;
using System.Collections.Generic;
using System.Text;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace PassiveTree
{
    // The crowd that follows once boss trophies are offered, per biome stage: creature and boss strength, and the
    // ambient hostile population. A world with no offerings spawns unchanged.
    public static class MonsterPower
    {
        /// <summary>
        /// Each stage's count is stored as one world key, this prefix plus the stage index, with
        /// the value after a space as ReceiveOffer writes it.
        /// </summary>
        const string KeyPrefix = "pov_mpower_";              // + (int)EnemyDifficulty.Stage
        const string OfferRpc = "PoV_MonsterPowerOffer";
        const string ResetRpc = "PoV_MonsterPowerReset";

        static readonly int Stages = 8;        // the biome stages counted
        static readonly int[] counts = new int[8];
        static int total;
        static int readKeys = -1;              // WorldKeys.Version the counts were last read at
        static float readAt = -1f;             // the counts are re-read at least once a second

        public static float Step => Mathf.Max(0f, Tunables.Of("monster-power.step"));
        public static float BiomeStep => Mathf.Max(0f, Tunables.Of("monster-power.biome-step"));
        public static float Max => Mathf.Max(1f, Tunables.Of("monster-power.max"));            // hard ceiling

        static void Read()                                       // counts cost one WorldKeys scan: cached for the key version, and for a second besides
        {
            // With no world loaded every count reads as zero, so nothing is scaled.
            if (ZoneSystem.instance == null) { Array.Clear(counts, 0, counts.Length); total = 0; return; }
            int version = WorldKeys.Version;
            // The scan is skipped only while the key version is unchanged and the one-second
            // window is still open; a change on either side forces a fresh read.
            if (version == readKeys && Time.time < readAt) return;
            readKeys = version; readAt = Time.time + 1f;
        total = 0;
        for (int i = 0; i < Stages; i++)
        {
            // A missing, unparseable or negative value counts as zero offerings. Parsing is
            // culture-invariant so it matches how the value is written.
            counts[i] = WorldKeys.Get(KeyPrefix + i, out var v) && int.TryParse(v, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var n)
                ? Mathf.Max(0, n) : 0;
            total += counts[i];
        }
    }

        public static int Offerings(EnemyDifficulty.Stage stage)
        {
            Read();
            int s = (int)stage;
            // A stage outside the counted range, None included, reports zero offerings.
            return s >= 0 && s < Stages ? counts[s] : 0;
        }

        // The population factor for a spawner: +5% per offering made for the biome the place stands in.
        internal static float Population(Heightmap.Biome mask, Heightmap.Biome localBiome)
        {
            int bits = (int)mask;
            // A mask with exactly one bit set names its own biome. A mask of several biomes, or
            // none, falls back to the biome at the spawner's position.
            Heightmap.Biome home = bits != 0 && (bits & (bits - 1)) == 0 ? mask : localBiome;  // the biome the place stands in
            // A spawner that doesn't work in the home biome, or whose home is Ocean or None, keeps
            // its population unchanged.
            if (((int)mask & (int)home) == 0 || home == Heightmap.Biome.Ocean || home == Heightmap.Biome.None) return 1f;
            // For example, 4 offerings in the home biome give 1 + 0.05 × 4 = 1.2.
            return 1f + 0.05f * Offerings(EnemyDifficulty.FromBiome(home));
        }

        public static int Total { get { Read(); return total; } }

        public static float Factor(EnemyDifficulty.Stage stage)
        {
            Read();
            int s = (int)stage;
            // Both steps are added per offering. With a step of 0.1, a biome step of 0.05 and 3
            // offerings, that is 1 + 0.15 × 3 = 1.45, then capped at Max, which is never below 1.
            float f = 1f + (s >= 0 && s < Stages ? (Step + BiomeStep) * counts[s] : 0f);
            return Mathf.Min(f, Max);
        }

        // Of a character's creature: wild ones only, by the stage EnemyDifficulty assigns them.
        public static float Of(Character c)
        {
            if (c == null || !EnemyDifficulty.IsWild(c)) return 1f;
            return Factor(EnemyDifficulty.DefenceStage(c));
        }

        /// <summary>
        /// The small tolerance lets a float product that lands a hair under the cap still count as
        /// reaching it.
        /// </summary>
        public static bool AtMax(EnemyDifficulty.Stage stage) => Factor(stage) >= Max - 0.0001f;

        public static string Summary()
        {
            if (ZoneSystem.instance == null) return L.Id("power.summary-loading", "Monster power · world data is still loading");
            Read();
            var sb = new StringBuilder(string.Format(L.Id("power.summary-biome", "Monster power by biome · creature and boss health and damage; +5% ambient hostile population per offering · {0} boss trophies offered"), total));
            for (int i = 0; i < Stages; i++)
            if (counts[i] != 0) sb.Append("\n").Append(BiomeName((EnemyDifficulty.Stage)i)).Append(": +").Append(Mathf.RoundToInt((Factor((EnemyDifficulty.Stage)i) - 1f) * 100f)).Append('%');
        return sb.ToString();
    }

        static readonly string[] biomeTokens = new[] { "$biome_meadows", "$biome_blackforest", "$biome_swamp", "$biome_mountain", "$biome_plains", "$biome_mistlands", "$biome_ashlands", "$biome_deepnorth" };

        public static string BiomeName(EnemyDifficulty.Stage stage)  // the world's own (language-mod translations included)
        {
            int i = (int)stage;
            return i >= 0 && i < biomeTokens.Length ? (Localization.instance?.Localize(biomeTokens[i]) ?? biomeTokens[i]) : "?";
        }

        // Offering. Server authoritative: the server writes the count onto the world; it comes back through Read()
        // like everything else that is shared.
        static ZRoutedRpc registered;

        static void Register()
        {
            var rpc = ZRoutedRpc.instance;                   // Awake is too early — instance is still null there
            // Registering is skipped while the same RPC instance is live; a new instance registers
            // again.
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
            if (rpc == null) return;
            // On the server, or a host, the offer is applied directly without a network round
            // trip.
            if (ZNet.instance != null && ZNet.instance.IsServer()) { ReceiveOffer(rpc.m_id, (int)stage); return; }
            rpc.InvokeRoutedRPC(rpc.GetServerPeerID(), OfferRpc, (int)stage);
        }

        static void ReceiveOffer(long sender, int stage)
        {
            var net = ZNet.instance;
            var zs = ZoneSystem.instance;
            if (net == null || !net.IsServer() || zs == null || stage < 0 || stage >= Stages) return;
            // The server checks the cap again itself, so a client's stale view can't push a stage
            // past Max.
            if (AtMax((EnemyDifficulty.Stage)stage)) return;  // the client thought it still needed one
            // A forced fresh read means the increment builds on the current world value, not a
            // cached count.
            readKeys = -1; Read();
            int n = counts[stage] + 1;
            // The written value is "prefix+stage n", formatted invariantly so Read parses it back.
            WorldKeys.Set(KeyPrefix + stage + " " + n.ToString(System.Globalization.CultureInfo.InvariantCulture));
            // The cache is updated in place and the next scan is pushed a second out, so the write
            // isn't immediately re-scanned.
            counts[stage] = n; total++; readAt = Time.time + 1f;
            Plugin.Log?.LogInfo($"[Сила монстров] подношение: {(EnemyDifficulty.Stage)stage} {n}, всего {total}");
        }

        // Back to no offerings for the stage. Server decides — it owns the counts.
        public static void RequestReset(EnemyDifficulty.Stage stage)
        {
            Register();
            Link.Count("power.reset." + stage, 1);
            var rpc = ZRoutedRpc.instance;
            if (rpc == null) return;
            if (ZNet.instance != null && ZNet.instance.IsServer()) { ReceiveReset(rpc.m_id, (int)stage); return; }
            rpc.InvokeRoutedRPC(rpc.GetServerPeerID(), ResetRpc, (int)stage);
        }

        static void ReceiveReset(long sender, int stage)
        {
            var net = ZNet.instance;
            var zs = ZoneSystem.instance;
            if (net == null || !net.IsServer() || zs == null || stage < 0 || stage >= Stages) return;
            readKeys = -1; Read();
            // A stage already at zero writes nothing.
            if (counts[stage] <= 0) return;
            WorldKeys.Set(KeyPrefix + stage + " 0");
            total -= counts[stage]; counts[stage] = 0; readAt = Time.time + 1f;
            Plugin.Log?.LogInfo($"[Сила монстров] сброс: {(EnemyDifficulty.Stage)stage}, всего {total}");
        }

        // What a stage takes: a boss trophy of that stage — vanilla names are mapped, any other mod's boss trophy
        // counts through the prefab list.
        public static bool Accepts(ItemDrop.ItemData item, EnemyDifficulty.Stage stage)
        {
            if (item?.m_shared == null || item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Trophy || item.m_dropPrefab == null) return false;
            Map();
            return trophies != null && trophies.TryGetValue(item.m_dropPrefab.name, out var s) && s.Contains(stage);
        }
        static Dictionary<string, HashSet<EnemyDifficulty.Stage>> trophies;

        static void Map()
        {
            // Only a non-empty map is kept; an empty one is rebuilt on the next call.
            if (trophies != null && trophies.Count > 0) return;    // an empty read was taken before the prefab list was complete — take it again
            var net = ZNetScene.instance;
            if (net == null) return;
            trophies = new Dictionary<string, HashSet<EnemyDifficulty.Stage>>();
            foreach (var prefab in net.m_prefabs)                // every creature, any mod's included: its boss and its drop
            {
                if (prefab == null) continue;
                var level = EnemyDifficulty.Classify(prefab.name);
                if (level == EnemyDifficulty.Stage.None) continue;
                var ch = prefab.GetComponent<Character>();
                var drop = prefab.GetComponent<CharacterDrop>();
                if (ch == null || drop == null || !ch.m_boss || drop.m_drops == null) continue;
                foreach (var dr in drop.m_drops)
                {
                    // Only drops whose prefab name begins with "Trophy" are counted as the boss's
                    // trophy.
                    if (dr?.m_prefab == null || !dr.m_prefab.name.StartsWith("Trophy")) continue;
                    if (!trophies.TryGetValue(dr.m_prefab.name, out var s)) trophies[dr.m_prefab.name] = s = new HashSet<EnemyDifficulty.Stage>();
                    s.Add(level);
                }
            }
            foreach (var (trophy, biome) in VanillaBosses)       // vanilla boss trophies sometimes don't resolve through CharacterDrop; the mapping stays
            {
                if (!trophies.TryGetValue(trophy, out var s)) trophies[trophy] = s = new HashSet<EnemyDifficulty.Stage>();
                s.Add(biome);
            }
        }

        /// <summary>
        /// Deep North has no entry here, so that stage can be matched only through the prefab scan
        /// in Map.
        /// </summary>
        static readonly (string, EnemyDifficulty.Stage)[] VanillaBosses =
            { ("TrophyEikthyr", EnemyDifficulty.Stage.Meadows), ("TrophyTheElder", EnemyDifficulty.Stage.BlackForest),
              ("TrophyBonemass", EnemyDifficulty.Stage.Swamp), ("TrophyDragonQueen", EnemyDifficulty.Stage.Mountain),
              ("TrophyGoblinKing", EnemyDifficulty.Stage.Plains), ("TrophySeekerQueen", EnemyDifficulty.Stage.Mistlands),
              ("TrophyFader", EnemyDifficulty.Stage.Ashlands) };

        public static string BossTrophyName(EnemyDifficulty.Stage stage)   // the name to print — the world's own translation, not ours
        {
            Map();
            string name = null;
            foreach (var (trophy, biome) in VanillaBosses)
                if (biome == stage) { name = trophy; break; }
            // Dictionary order is unspecified, so with several candidate trophies the one picked
            // is whichever comes first.
            if (name == null && trophies != null) foreach (var kv in trophies)
                if (kv.Value.Contains(stage)) { name = kv.Key; break; }
            var prefab = name != null && ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name)?.GetComponent<ItemDrop>() : null;
            // Returns null when no item prefab resolves for the stage.
            return prefab == null ? null : Localization.instance.Localize(prefab.m_itemData.m_shared.m_name);
        }

        /// <summary>
        /// The price rises by one per offering: the first costs 1 trophy, and after 3 offerings the
        /// next costs 4.
        /// </summary>
        public static int Price(EnemyDifficulty.Stage stage) => Offerings(stage) + 1;

        public static int CountTrophies(Inventory inv, EnemyDifficulty.Stage stage)
        {
            int n = 0;
            if (inv == null) return 0;
            foreach (var it in inv.GetAllItems()) if (Accepts(it, stage)) n += it.m_stack;
            return n;
        }

        public static bool TakeTrophies(Inventory inv, EnemyDifficulty.Stage stage, int n)
        {
            // The full amount is checked up front, so removal begins only when enough accepted
            // trophies are present.
            if (inv == null || n <= 0 || CountTrophies(inv, stage) < n) return false;
            // This iterates over a copy because RemoveItem changes the inventory's own list.
            foreach (var it in new List<ItemDrop.ItemData>(inv.GetAllItems()))
            {
                if (n <= 0) break;
                if (!Accepts(it, stage)) continue;
                int take = Mathf.Min(n, it.m_stack);
                if (!inv.RemoveItem(it, take)) return false;
                n -= take;
            }
            return n <= 0;
        }

        public static ItemDrop.ItemData FindTrophy(Inventory inv, EnemyDifficulty.Stage stage)
        {
            if (inv == null) return null;
            foreach (var it in inv.GetAllItems())
                if (Accepts(it, stage)) return it;
            return null;
        }

        // — The crowd —
        // Spawners of a biome with offerings are replaced by clones with a larger allowance and a shorter interval;
        // the list handed back is a copy, the originals stay untouched. Bosses, friendlies and player-owned creatures
        // are not the crowd and keep their spawners as they are.
        [HarmonyPatch(typeof(SpawnSystem), nameof(SpawnSystem.UpdateSpawnList))]
        static class PopulationSpawns
        {
            static void Prefix(SpawnSystem __instance, ref List<SpawnSystem.SpawnData> spawners, bool eventSpawners)
            {
                if (eventSpawners || spawners == null) return;                       // a world event is not the crowd
                // The spawner's position fixes its home biome when its mask names several biomes.
                var biome = (Heightmap.Biome)(WorldGenerator.instance != null ? (int)WorldGenerator.instance.GetBiome(__instance.transform.position) : 0);  // None until worldgen is up
                List<SpawnSystem.SpawnData> list = null;
                for (int i = 0; i < spawners.Count; i++)
                {
                    var sp = spawners[i];
                    var prefab = sp?.m_prefab != null ? sp.m_prefab.GetComponent<Character>() : null;
                    if (prefab == null || prefab.m_boss) continue;                   // a boss stays singular
                    if (prefab.m_faction == Character.Faction.Players || prefab.m_faction == Character.Faction.PlayerSpawned
                        || prefab.m_faction == Character.Faction.Dverger || prefab.m_faction == Character.Faction.AnimalsVeg) continue;  // a friendly, not the crowd
                    float f = Population(sp.m_biome, biome);
                    if (f == 1f) continue;                                           // nothing offered in the biome this spawner works in
                    // The copy is made only on the first change, so the caller's list stays
                    // untouched when nothing scales.
                    list ??= new List<SpawnSystem.SpawnData>(spawners);
                    var scaled = sp.Clone();
                    // With a max of 3 and f = 1.2, 3.6 rounds to 4. Any positive allowance stays
                    // at least 1.
                    scaled.m_maxSpawned = sp.m_maxSpawned <= 0 ? sp.m_maxSpawned : Mathf.Max(1, Mathf.RoundToInt(sp.m_maxSpawned * f));  // zero and below stay as they are
                    // The interval shrinks by the same factor, for example 100 s / 1.2 ≈ 83 s, and
                    // never drops below one second.
                    scaled.m_spawnInterval = Mathf.Max(1f, sp.m_spawnInterval / f);
                    list[i] = scaled;
                }
                if (list != null) spawners = list;
            }
        }

        [HarmonyPatch(typeof(Game), nameof(Game.Start))]
        static class GameStart
        {
            static void Postfix() { registered = null; readKeys = -1; Register(); }  // a new world comes with a new ZRoutedRpc
        }

        [HarmonyPatch(typeof(Game), nameof(Game.Update))]
        static class Poll
        {
            static void Postfix()
            {
                Register();                  // Start does not fire again for a multiplayer join — the RPCs still need registering when they exist
                PowerAltar.ServerTick();
                PowerAltar.CatchUp();
            }
        }
    }
}
