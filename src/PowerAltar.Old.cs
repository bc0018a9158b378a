/*
 * Places persistent altars across the world's biomes from the world seed, records their positions
 * as world keys, and marks a biome's nearest altar on the local player's map once that biome's
 * boss is dead. On the server, ServerTick runs at most every 15 s. It calls Spots for candidate
 * positions and creates a ZDO for each one, using the prefab built by the ZNetScene.Awake patch.
 * Publish then writes one key per altar, which Placed parses back. Fresh boss deaths (through the
 * OnDeath patch) and earlier kills (through CatchUp) both go through BossDefeated. Each Altar
 * instance shows a tinted copy of a borrowed model and passes trophy offerings and two-press
 * resets to MonsterPower.
 */
using System;
using System.Collections.Generic;
using System.Text;
using HarmonyLib;
using PassiveTree.UI;
using UnityEngine;

namespace PassiveTree
{
    /// <summary>
    /// Алтарь силы: по несколько мест на каждый биом. Трофей босса биома поднимает силу его монстров
    /// навсегда; убитый босс открывает алтарь своего биома на карте.
    /// </summary>
    public static class PowerAltar
    {
        /// <summary>
        /// Also hashed with GetStableHashCode as the ZDO prefab id, so the prefab object's name and
        /// the ZDO prefab hash must stay the same string.
        /// </summary>
        public const string Name = "PT_PowerAltar";              // = object name (Content / SoftReference)
        /// <summary>
        /// The altars-per-biome count is appended, so changing the tunable gives a different key
        /// and makes ServerTick seed again.
        /// </summary>
        private const string PlacedKey = "pov_power_altars_1_";
        /// <summary>
        /// Followed by KnownPlaces.PlaceOf of the position; Placed expects the part after the
        /// prefix to read as two integers joined by '_'.
        /// </summary>
        private const string AtKey = "pov_power_at_";
        /// <summary>
        /// Set after Publish has written keys for the current altars, so later calls without a list
        /// return at once.
        /// </summary>
        private const string AtDoneKey = "pov_power_at_done_1";
        /// <summary>
        /// Also used as the 30 m horizontal radius in ServerTick: a new spot this close to an
        /// existing altar is skipped, so a repeat seeding does not stack altars on the same place.
        /// </summary>
        private const float Water = 30f;    // не пни посреди реки: под поверхностью :30+
        /// <summary>
        /// Built once by the Register patch; ServerTick does nothing while it is null.
        /// </summary>
        private static GameObject prefab;
        private static Transform shelf;      // неактивный контейнер - телу нельзя просыпаться
        private static GameObject look;      // снятый offeraltar - только для вида
        /// <summary>
        /// Set before the search runs, so a failed or throwing search is not retried and look stays
        /// whatever it became.
        /// </summary>
        private static bool looked;
        /// <summary>
        /// Time.unscaledTime gate for ServerTick; float.MaxValue stops ticks until the WorldStart
        /// patch sets it back to 0.
        /// </summary>
        private static float nextTry;
        private static Sprite pin;
        private static bool pinTried;
        /// <summary>
        /// Player instance CatchUp last ran for; a new instance after respawn or relog runs it
        /// again.
        /// </summary>
        private static Player caughtUp;

        /// <summary>
        /// Shared cache returned by Placed itself, not a copy; callers see it cleared and refilled
        /// on the next refresh.
        /// </summary>
        private static readonly List<Vector3> known = new List<Vector3>();
        private static float knownAt = -999f;

        /// <summary>
        /// Text outcome of the last BossDefeated attempt, overwritten on every path that gets past
        /// the key lookup.
        /// </summary>
        public static string Last = "";

        /// <summary>
        /// Boss global keys mapped to the biome whose altar each kill reveals; keys not listed here
        /// are ignored by BossDefeated.
        /// </summary>
        public static readonly Dictionary<string, Heightmap.Biome> BossBiome = new Dictionary<string, Heightmap.Biome>
        {
            { "defeated_eikthyr", Heightmap.Biome.Meadows },
            { "defeated_gdking", Heightmap.Biome.BlackForest },
            { "defeated_bonemass", Heightmap.Biome.Swamp },
            { "defeated_dragon", Heightmap.Biome.Mountain },
            { "defeated_goblinking", Heightmap.Biome.Plains },
            { "defeated_queen", Heightmap.Biome.Mistlands },
            { "defeated_fader", Heightmap.Biome.AshLands },
        };

        /// <summary>
        /// Only its length is read: Spots aims for per × 8 spots in total.
        /// </summary>
        private static readonly EnemyDifficulty.Stage[] placed =
        {
            EnemyDifficulty.Stage.Meadows, EnemyDifficulty.Stage.BlackForest, EnemyDifficulty.Stage.Swamp,
            EnemyDifficulty.Stage.Mountain, EnemyDifficulty.Stage.Plains, EnemyDifficulty.Stage.Mistlands,
            EnemyDifficulty.Stage.Ashlands, EnemyDifficulty.Stage.DeepNorth,
        };

        public static Sprite PinSprite()
        {
            // Lookup runs once; a null result is cached too, so a missing icon is not searched for
            // again.
            if (!pinTried)
            {
                pinTried = true;
                pin = IconRegistry.Maybe("map:power-altar")
                    ?? UiKit.LoadSprite("PassiveTree.map.sight-sacrificial-stones.png", 100f, default(Vector4?));
            }
            return pin;
        }

        public static string PinLabel(Vector3 at) => L.Id("power.altar", "Altar of Power");

        private static Transform Shelf()
        {
            if (shelf == null)
            {
                // Inactive root that is kept across scene loads: objects under it are kept as
                // templates, and their components do not run Awake or Start while they sit there.
                var go = new GameObject("PT_PowerAltar_Template");
                go.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(go);
                shelf = go.transform;
            }
            return shelf;
        }

        private static readonly (string prefab, string piece)[] sources =
        {
            ("NorthMemorialPlace", "offeraltar_memorialsite"),
            ("Eikthyrnir", "offeraltar_deer"),
        };

        private static GameObject Look()
        {
            // Returns the cached result, which may be null, once a search has been made.
            if (looked) return look;
            var zs = ZoneSystem.instance;
            // While the world is still loading this returns null without setting looked, so the
            // next Altar.Start tries again.
            if (zs == null || zs.m_locations == null) return null;   // мир грузится - следующий заход
            looked = true;
            try
            {
                // Sources are tried in order; the first location whose asset has a child with a
                // matching name prefix wins.
                foreach (var src in sources)
                {
                    foreach (var l in zs.m_locations)
                    {
                        if (l == null || l.m_prefabName != src.prefab || !l.m_prefab.IsValid) continue;
                        // The asset reference has to be loaded before Asset can be read.
                        l.m_prefab.Load();
                        var asset = l.m_prefab.Asset;
                        var piece = asset != null ? Find(asset.transform, src.piece) : null;
                        // The copy is parented under the inactive shelf and stripped of behaviour,
                        // so it stays a template and is never a live networked object.
                        if (piece != null) { look = Strip(UnityEngine.Object.Instantiate(piece.gameObject, Shelf())); break; }
                    }
                    if (look != null) { Plugin.Log?.LogInfo("[PowerAltar] model: " + src.piece); break; }
                }
            }
            catch (Exception ex) { Plugin.Log?.LogWarning("[PowerAltar] model: " + ex.Message); }
            if (look == null)
            {
                // Fallback model when no location yielded an offering altar: the runed table
                // prefab, else the oak table.
                var look0 = ZNetScene.instance?.GetPrefab("piece_table_runed") ?? ZNetScene.instance?.GetPrefab("piece_table_oak");
                if (look0 != null)
                    look = Strip(UnityEngine.Object.Instantiate(look0, Shelf()));
                Plugin.Log?.LogWarning("[PowerAltar] offering altar not found - the runed table stands in");
            }
            if (look != null)
            {
                look.name = "PT_PowerAltar_Look";
                // Reset the transform so copies sit exactly at the Altar's origin when they are
                // instantiated under it.
                look.transform.localPosition = Vector3.zero;
                look.transform.localRotation = Quaternion.identity;
                Dye(look);
            }
            return look;
        }

        private static Transform Find(Transform t, string prefix)
        {
            // Depth-first search over the children; the first transform whose name starts with the
            // prefix wins, including the root itself.
            if (t.name.StartsWith(prefix, StringComparison.Ordinal)) return t;
            for (int i = 0; i < t.childCount; i++)
            {
                var r = Find(t.GetChild(i), prefix);
                if (r != null) return r;
            }
            return null;
        }

        // Без навешанного родного кода: только вид.
        private static GameObject Strip(GameObject go)
        {
            // Behaviour components are destroyed immediately rather than at frame end, so nothing
            // of them is copied when Altar.Start instantiates this template in the same frame.
            foreach (var b in go.GetComponentsInChildren<OfferingBowl>(true)) UnityEngine.Object.DestroyImmediate(b);
            foreach (var i in go.GetComponentsInChildren<Interactable>(true)) if (i is Component c) UnityEngine.Object.DestroyImmediate(c);
            foreach (var h in go.GetComponentsInChildren<Hoverable>(true)) if (h is Component c) UnityEngine.Object.DestroyImmediate(c);
            foreach (var w in go.GetComponentsInChildren<WearNTear>(true)) UnityEngine.Object.DestroyImmediate(w);
            foreach (var p in go.GetComponentsInChildren<Piece>(true)) UnityEngine.Object.DestroyImmediate(p);
            foreach (var z in go.GetComponentsInChildren<ZSyncTransform>(true)) UnityEngine.Object.DestroyImmediate(z);
            // ZNetView is removed last, after the components above.
            foreach (var n in go.GetComponentsInChildren<ZNetView>(true))
                UnityEngine.Object.DestroyImmediate(n);
            return go;
        }

        /// <summary>
        /// Multiplied into each material's _Color; for example, a white base becomes (0.75, 0.22,
        /// 0.20).
        /// </summary>
        private static readonly Color Tint = new Color(0.75f, 0.22f, 0.20f);

        private static void Dye(GameObject go)
        {
            foreach (var r in go.GetComponentsInChildren<Renderer>(true))
            {
                // Particle renderers keep their materials untinted.
                if (r is ParticleSystemRenderer) continue;
                var mats = r.sharedMaterials;
                for (int i = 0; i < mats.Length; i++)
                {
                    if (mats[i] == null) continue;
                    var m = new Material(mats[i]);                       // копия: общий материал не трогать
                    if (m.HasProperty("_Color")) m.color *= Tint;
                    mats[i] = m;
                }
                // The array must be assigned back: sharedMaterials returns a copy, so editing it
                // alone changes nothing.
                r.sharedMaterials = mats;
            }
            // A red point light without shadows, 1.6 m above the base, added once to the template
            // so every copy inherits it.
            var glow = new GameObject("PT_PowerAltar_Glow");
            glow.transform.SetParent(go.transform, false);
            glow.transform.localPosition = new Vector3(0f, 1.6f, 0f);
            var l = glow.AddComponent<Light>();
            l.type = LightType.Point;
            l.color = new Color(1f, 0.25f, 0.15f);
            l.range = 6f;
            l.intensity = 1.6f;
            l.shadows = LightShadows.None;
        }

        // ── Посев ────────────────────────────────────────────────────────────────
        private static int PerBiome => Mathf.Clamp(Mathf.RoundToInt(Tunables.Of("monster-power.altars-per-biome")), 0, 20);

        public static void ServerTick()
        {
            if (Time.unscaledTime < nextTry) return;
            // Set before any check, so a failing check still waits 15 s before the next try.
            nextTry = Time.unscaledTime + 15f;

            var zn = ZNet.instance; var zs = ZoneSystem.instance;
            // Runs only on the server, and only once world generation, ZDO manager and the
            // registered prefab all exist.
            if (zn == null || !zn.IsServer() || zs == null || ZDOMan.instance == null || WorldGenerator.instance == null || prefab == null) return;

            int per = PerBiome;
            if (per <= 0) return;
            string placedKey = PlacedKey + per;
            if (WorldKeys.Has(placedKey))
            {
                // Already seeded for this count: only make sure map keys exist, then stop ticking
                // for this world.
                Publish(zs, null);
                nextTry = float.MaxValue;
                return;
            }

            Vector3 start;
            // Spots needs the start temple position and the location list; without them the next
            // tick retries.
            if (zs.m_locationInstances == null || zs.m_locationInstances.Count == 0 || !StartOf(zs, out start)) return;   // стартовый храм ещё не сгенерён - повторим

            var standing = Standing();
            int added = 0;
            foreach (var at in Spots(per, start))
            {
                // Standing is rebuilt from live ZDOs and grows as altars are added, so later spots
                // in this pass are checked against new altars too.
                if (Near(standing, at, Water)) continue;
                var zdo = ZDOMan.instance.CreateNewZDO(at, Name.GetStableHashCode());
                if (zdo == null) continue;
                // Persistent so the altar is saved with the world; Type is copied from the
                // prefab's ZNetView so the ZDO matches what ZNetScene will spawn.
                zdo.Persistent = true;
                zdo.Type = prefab.GetComponent<ZNetView>().m_type;
                zdo.Distant = false;
                zdo.SetPrefab(Name.GetStableHashCode());
                // Yaw follows the position, so it is the same on every seeding: x = 100, z = 200
                // gives 731 + 634 = 1365, and 1365 % 360 = 285°.
                zdo.SetRotation(Quaternion.Euler(0f, Mathf.Abs(at.x * 7.31f + at.z * 3.17f) % 360f, 0f));
                standing.Add(at);
                added++;
            }
            // Marked done even when nothing was added or fewer spots were found than asked for.
            WorldKeys.Set(placedKey);
            Publish(zs, standing);
            Plugin.Log?.LogInfo("[PowerAltar] поставлено " + added + ", всего в мире " + standing.Count);
        }

        private static void Publish(ZoneSystem zs, List<Vector3> standing)
        {
            // Map keys for an already seeded world are written once; a reseed passes its standing
            // list, so altars it adds with a higher count also get keys here.
            if (standing == null && WorldKeys.Has(AtDoneKey)) return;
            // With no list given, positions come from the ZDOs that exist now.
            if (standing == null) standing = Standing();
            foreach (var at in standing)
            {
                string key = AtKey + KnownPlaces.PlaceOf(at);
                // Already present keys are left alone, so repeated calls do not duplicate entries.
                if (!WorldKeys.Has(key)) WorldKeys.Set(key);
            }
            WorldKeys.Set(AtDoneKey);
            Plugin.Log?.LogInfo("[PowerAltar] места алтарей на карту: " + standing.Count);
        }

        /// <summary>Места всех алтарей мира по ключам pov_power_at_x_z.</summary>
        public static List<Vector3> Placed()
        {
            // Cached for 5 s of unscaled time; the WorldStart patch sets knownAt to -999 so a new
            // world reads at once.
            if (Time.unscaledTime - knownAt < 5f) return known;
            knownAt = Time.unscaledTime;
            known.Clear();
            if (ZoneSystem.instance == null) return known;   // мир не загружен
            foreach (var line in WorldKeys.Lines())
            {
                if (line != null && line.StartsWith(AtKey, StringComparison.OrdinalIgnoreCase))
                {
                    // Everything after the first space is dropped before splitting:
                    // "pov_power_at_1200_-340 x" yields x = 1200 and z = -340, and lines that
                    // don't parse into two integers are skipped.
                    var p = line.Substring(AtKey.Length).Split(' ')[0].Split('_');
                    if (p.Length == 2 && int.TryParse(p[0], out int x) && int.TryParse(p[1], out int z))
                        known.Add(new Vector3(x, WorldGenerator.instance != null ? WorldGenerator.instance.GetHeight(x, z) : 0f, z));
                }
            }
            return known;
        }

        public static void BossDefeated(string key, Vector3 at, bool loud)
        {
            try
            {
                Player player = Player.m_localPlayer;
                Heightmap.Biome biome;
                // Works for the local player only; global keys other than boss keys return without
                // touching Last.
                if (player == null || key == null || !BossBiome.TryGetValue(key, out biome)) return;
                KnownPlaces places = KnownPlaces.PowerAltars;
                // Only one altar is revealed per biome per player: once one is known, further
                // kills there do nothing.
                if (places.KnowsIn(player, biome)) { Last = "already known in " + biome; return; }
                Vector3 altar;
                // The altar nearest the given position in that biome is picked, which is the boss
                // corpse for a live kill and the player for CatchUp.
                if (!places.NearestIn(biome, at, out altar)) { Last = "no altar in " + biome + " (placed " + Placed().Count + ")"; return; }
                if (!places.Reveal(player, altar)) { Last = "already known " + KnownPlaces.PlaceOf(altar); return; }
                Last = "revealed " + KnownPlaces.PlaceOf(altar) + " in " + biome + ", " + Vector3.Distance(at, altar).ToString("0") + " m from the boss";
                // Silent reveals from CatchUp pass loud = false and skip the notification.
                if (loud)
                    RewardNotification.Show(player,
                        string.Format(L.Id("power.altar-revealed", "An Altar of Power in {0} is now marked on your map"),
                            MonsterPower.BiomeName(EnemyDifficulty.FromBiome(biome))),
                        RewardKind.Rune, 0, false);
            }
            catch (Exception ex) { LogOnce.Say("power-altar-reveal", "[PowerAltar] reveal: " + ex.Message, true); }
        }

        /// <summary>Боссы, убитые раньше: их алтари отмечаются молча.</summary>
        internal static void CatchUp()
        {
            var p = Player.m_localPlayer;
            // Waits until altar keys are readable: setting caughtUp before any altar is known
            // would skip this player for good.
            if (p == null || p == caughtUp || Placed().Count == 0) return;
            caughtUp = p;
            int n = 0;
            foreach (var kv in BossBiome)
            {
                // A biome is handled only if the player holds the boss's unique key and has no
                // altar known there yet.
                if (p.HaveUniqueKey(kv.Key) && !KnownPlaces.PowerAltars.KnowsIn(p, kv.Value))
                {
                    BossDefeated(kv.Key, p.transform.position, false);
                    // Counts reveal attempts; BossDefeated may still find no altar or find it
                    // already known.
                    n++;
                }
            }
            if (n > 0)
                Plugin.Log?.LogInfo("[PowerAltar] altars of power marked for bosses killed earlier: " + n);
        }

        private static List<Vector3> Standing()
        {
            var list = new List<Vector3>();
            var zdos = new List<ZDO>();
            int index = 0;
            // The iterative call returns true once every ZDO has been visited; it fills zdos on
            // each pass, and index carries the position between calls.
            while (!ZDOMan.instance.GetAllZDOsWithPrefabIterative(Name, zdos, ref index)) { }
            foreach (var z in zdos)
                if (z != null && z.IsValid()) list.Add(z.GetPosition());
            return list;
        }

        private static bool Near(List<Vector3> list, Vector3 at, float r)
        {
            foreach (var p in list)
            {
                float dx = p.x - at.x, dz = p.z - at.z;
                // Distance in the x/z plane only, with a strict comparison: a point exactly r away
                // is not near.
                if (dx * dx + dz * dz < r * r) return true;
            }
            return false;
        }

        private static bool StartOf(ZoneSystem zs, out Vector3 start)
        {
            start = Vector3.zero;
            // Prefers the location icon position, then scans location instances for the start
            // temple.
            if (zs.GetLocationIcon("StartTemple", out start)) return true;
            foreach (ZoneSystem.LocationInstance li in zs.m_locationInstances.Values)
            {
                if (li.m_location != null && li.m_location.m_prefabName == "StartTemple")
                {
                    start = li.m_position;
                    return true;
                }
            }
            return false;
        }

        private static float Rnd(ref uint state)
        {
            // Linear congruential step on 32-bit wraparound; the top 24 bits divided by 2^24 give
            // a value in [0, 1).
            state = state * 1664525u + 1013904223u;
            return (state >> 8) / 16777216f;
        }

        // Места от зерна мира: не в океане, не у стартового храма, не в воде, не на склоне,
        // не ближе 600м друг к другу и не внутри локаций.
        private static List<Vector3> Spots(int per, Vector3 start)
        {
            var wg = WorldGenerator.instance;
            var zs = ZoneSystem.instance;
            // The state comes from the world seed and is forced odd, so the same seed always
            // yields the same sequence of spots.
            uint state = (uint)((ZNet.World != null ? ZNet.World.m_seed : 0) * 1103515245 + 98495718 | 1);

            var blocked = new List<KeyValuePair<Vector3, float>>();
            foreach (ZoneSystem.LocationInstance li in zs.m_locationInstances.Values)
                blocked.Add(new KeyValuePair<Vector3, float>(li.m_position,
                    (li.m_location != null ? Mathf.Max(li.m_location.m_exteriorRadius, 8f) : 16f) + 6f));

            var perStage = new Dictionary<EnemyDifficulty.Stage, int>();
            var spots = new List<Vector3>();
            // Target of per spots for each of the 8 stages; the 40000-try limit can end the search
            // with fewer.
            int total = per * placed.Length;
            for (int n = 0; spots.Count < total && n < 40000; n++)
            {
                float angle = Rnd(ref state) * Mathf.PI * 2f;
                // The square root spreads candidates evenly by area over a 10200 m disc instead of
                // crowding the centre; a draw of 0.25 gives 5100 m.
                float dist = Mathf.Sqrt(Rnd(ref state)) * 10200f;
                var at = new Vector3(Mathf.Sin(angle) * dist, 0f, Mathf.Cos(angle) * dist);
                var biome = wg.GetBiome(at.x, at.z, 0.02f, false);
                if (biome == Heightmap.Biome.Ocean || biome == Heightmap.Biome.None) continue;
                var st = EnemyDifficulty.FromBiome(biome);
                if (st == EnemyDifficulty.Stage.None) continue;
                // have stays 0 for a stage not seen yet, and that 0 is used when the count is
                // stored below.
                if (perStage.TryGetValue(st, out int have) && have >= per) continue;
                // Keeps a 300 m horizontal gap from the start temple.
                if (Vector3.Distance(new Vector3(start.x, 0f, start.z), at) < 300f) continue;
                float h = wg.GetHeight(at.x, at.z);
                // Ground must stand at least 1.5 m above the water level of 30, so a height of
                // 31.4 is rejected and 31.5 passes.
                if (h - Water < 1.5f) continue;                      // не пни посреди реки
                at.y = h;
                // Height rise within 4 m of the spot; more than 2.5 m counts as a slope.
                wg.GetTerrainDelta(at, 4f, out float rise, out _);
                if (rise > 2.5f) continue;                           // не на склон холма
                // Spots already chosen block 600 m around them, measured horizontally.
                bool taken = Near(spots, at, 600f);
                if (!taken)
                {
                    foreach (var b in blocked)
                    {
                        float dx = b.Key.x - at.x, dz = b.Key.z - at.z;
                        if (dx * dx + dz * dz < b.Value * b.Value) { taken = true; break; }
                    }
                }
                if (taken) continue;
                spots.Add(at);
                perStage[st] = have + 1;
            }
            return spots;
        }

        [HarmonyPatch(typeof(ZNetScene), "Awake")]
        private static class Register
        {
            /// <summary>
            /// Runs on every ZNetScene.Awake: the prefab is built only the first time, but it is
            /// handed to Content.Prefab on every call.
            /// </summary>
            private static void Postfix()
            {
                try
                {
                    if (prefab == null)
                    {
                        var go = new GameObject(Name);
                        // Parented under the inactive shelf, so the template's ZNetView and Altar
                        // do not run; only spawned copies do.
                        go.transform.SetParent(Shelf(), false);
                        go.AddComponent<ZNetView>().m_persistent = true;
                        // Capsule whose bottom sits on the ground: centre 1.1 m with height 2.2 m
                        // spans 0 to 2.2 m.
                        var col = go.AddComponent<CapsuleCollider>();
                        col.radius = 0.9f;
                        col.height = 2.2f;
                        col.center = new Vector3(0f, 1.1f, 0f);
                        go.AddComponent<Altar>();
                        prefab = go;
                    }
                    Content.Prefab(prefab);
                }
                catch (Exception ex) { Plugin.Log?.LogWarning("[PowerAltar] " + ex.Message); }
            }
        }

        [HarmonyPatch(typeof(ZoneSystem), "Start")]
        private static class WorldStart
        {
            private static void Postfix()
            {
                // Lets ServerTick run at once in the newly started world and clears the Placed
                // cache.
                nextTry = 0f;
                knownAt = -999f;
            }
        }

        [HarmonyPatch(typeof(Character), "OnDeath")]
        private static class BossDeath
        {
            private static void Prefix(Character __instance)
            {
                // Only characters that set a global key on death count; nothing happens without a
                // local player.
                if (__instance == null || string.IsNullOrEmpty(__instance.m_defeatSetGlobalKey) || Player.m_localPlayer == null) return;
                // Bosses with several phases reveal only on their final death.
                if (BossPhases.Intermediate(__instance)) return;
                BossDefeated(__instance.m_defeatSetGlobalKey, __instance.transform.position, true);
            }
        }

        public sealed class Altar : MonoBehaviour, Hoverable, Interactable
        {
            /// <summary>
            /// Worked out lazily from the biome at the altar's position; while the result is None
            /// it is worked out again on each read.
            /// </summary>
            private EnemyDifficulty.Stage stage = EnemyDifficulty.Stage.None;
            private float resetAsked = -10f;

            private EnemyDifficulty.Stage Stage
            {
                get
                {
                    if (stage == EnemyDifficulty.Stage.None && WorldGenerator.instance != null)
                    {
                        var p = transform.position;
                        stage = EnemyDifficulty.FromBiome(WorldGenerator.instance.GetBiome(p.x, p.z, 0.02f, false));
                    }
                    return stage;
                }
            }

            private void Start()
            {
                var model = Look();
                // Nothing is added if the model isn't available yet or a copy is already attached.
                if (model == null || transform.Find("PT_PowerAltar_Look") != null) return;
                var copy = Instantiate(model, transform, false);
                copy.name = "PT_PowerAltar_Look";
                copy.SetActive(true);
            }

            public string GetHoverName() => L.Id("power.altar", "Altar of Power");

            public float GetHoverOffset() => 0f;

            /// <summary>
            /// Factor to percent above base: 1.35 gives 35.
            /// </summary>
            private int Percent(float f) => Mathf.RoundToInt((f - 1f) * 100f);

            public string GetHoverText()
            {
                var st = Stage;
                string biome = MonsterPower.BiomeName(st);
                string trophy = MonsterPower.BossTrophyName(st)
                    ?? string.Format(L.Id("power.hover-boss-fallback", "the {0} boss trophy"), biome);
                var sb = new StringBuilder(GetHoverName());
                sb.Append("\n").Append(string.Format(L.Id("power.hover-biome", "Empowers the biome it stands in: {0}"),
                    "<color=#FFD27A>" + biome + "</color>"));
                bool atMax = MonsterPower.AtMax(st);
                // The reset hint appears only after at least one offering in this biome; $KEY_
                // tokens are resolved by the final Localize call.
                string reset = MonsterPower.Offerings(st) > 0
                    ? "\n[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] " + L.Id("power.hover-reset", "Reset monster power to +0%")
                    : "";
                string now = "<color=" + (atMax ? "#FF6B6B" : "#FFD27A") + ">+" + Percent(MonsterPower.Factor(st)) + "%</color>";
                sb.Append("\n").Append(string.Format(L.Id("power.hover-now", "Monster power in {0}: {1}"), biome, now));
                sb.Append("\n").Append(string.Format(L.Id("power.hover-offered", "Trophies offered in {0}: {1}"), biome,
                    "<color=#FFD27A>" + MonsterPower.Offerings(st) + "</color>"));
                sb.Append("\n");
                if (atMax)
                {
                    sb.Append("\n<color=#9A9A9A>").Append(L.Id("power.altar-max", "Monster power is at its peak")).Append("</color>").Append(reset);
                    // At the cap, price, cost and offer lines are left out.
                    return Localization.instance.Localize(sb.ToString());
                }

                // Gain per offering shown as a percent: a combined step of 0.15 gives 15.
                int stepPercent = Mathf.RoundToInt((MonsterPower.Step + MonsterPower.BiomeStep) * 100f);
                sb.Append("\n<color=#9A9A9A>")
                  .Append(string.Format(L.Id("power.hover-per", "Each {0} offered: +{1}% health and damage of {2} creatures and its boss, and +5% ambient hostile population, permanently"),
                      trophy, stepPercent, biome))
                  .Append("</color>");

                int price = MonsterPower.Price(st);
                Inventory inv = Player.m_localPlayer != null ? Player.m_localPlayer.GetInventory() : null;
                // Counts every matching trophy in the inventory, not just one stack, so the price
                // can be met across stacks.
                int carried = MonsterPower.CountTrophies(inv, st);
                string carriedText = "<color=" + (carried >= price ? "#8BE28B" : "#FF6B6B") + ">" + carried + "</color>";
                sb.Append("\n").Append(string.Format(L.Id("power.hover-price", "Next offering costs {0} × {1} (you carry {2}); each offering costs one trophy more than the last"),
                    "<color=#FFD27A>" + price + "</color>", trophy, carriedText));

                var item = MonsterPower.FindTrophy(inv, st);
                if (item != null && carried >= price)
                    sb.Append("\n[<color=yellow><b>1-8</b></color>] ")
                      .Append(string.Format(L.Id("power.hover-offer-n", "Offer {0} × {1} from the hotbar"),
                          price, "<color=#8BE28B>" + Localization.instance.Localize(item.m_shared.m_name) + "</color>"));
                else
                    sb.Append("\n<color=#9A9A9A>").Append(string.Format(L.Id("power.hover-needs-n", "Needs {0} × {1}"), price, trophy)).Append("</color>");
                sb.Append(reset);
                return Localization.instance.Localize(sb.ToString());
            }

            public bool Interact(Humanoid user, bool hold, bool alt)
            {
                // Holding the key and non-local users are ignored; the cast below relies on the
                // local player check.
                if (hold || user != Player.m_localPlayer) return false;
                var player = (Player)user;
                if (alt)
                {
                    var st = Stage;
                    if (st == EnemyDifficulty.Stage.None || MonsterPower.Offerings(st) <= 0)
                    {
                        player.Message(MessageHud.MessageType.Center, L.Id("power.altar-reset-none", "Nothing to reset: no trophies were offered here"));
                        return true;
                    }
                    // Two-press confirm: the first press, or one more than 3 s after the last,
                    // only asks. Pressing at t = 10 and again at t = 12 resets.
                    if (Time.time - resetAsked > 3f)
                    {
                        resetAsked = Time.time;
                        player.Message(MessageHud.MessageType.Center,
                            string.Format(L.Id("power.altar-reset-ask", "Press again to reset monster power in {0} to +0%. Offered trophies are lost"), MonsterPower.BiomeName(st)));
                        return true;
                    }
                    // Cleared after a reset so the next reset needs two presses again.
                    resetAsked = -10f;
                    MonsterPower.RequestReset(st);
                    player.Message(MessageHud.MessageType.Center,
                        string.Format(L.Id("power.altar-reset-done", "Monster power in {0} is back to +0%"), MonsterPower.BiomeName(st)));
                    return true;
                }
                // A plain use only explains how to offer; the offering itself happens through
                // UseItem.
                var found = MonsterPower.FindTrophy(user.GetInventory(), Stage);
                player.Message(MessageHud.MessageType.Center, found == null
                    ? string.Format(L.Id("power.altar-none-boss", "You carry no trophy of the {0} boss"), MonsterPower.BiomeName(Stage))
                    : string.Format(L.Id("power.altar-use-boss", "Use {0} on the altar from the hotbar to offer it"), Localization.instance.Localize(found.m_shared.m_name)));
                return true;
            }

            public bool UseItem(Humanoid user, ItemDrop.ItemData item)
            {
                // Returning false passes items that aren't trophies on; trophies are handled here.
                if (user != Player.m_localPlayer || item == null || item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Trophy) return false;
                if (!MonsterPower.Accepts(item, Stage))
                {
                    ((Player)user).Message(MessageHud.MessageType.Center,
                        string.Format(L.Id("power.altar-wrong-boss", "This altar accepts only the trophy of the {0} boss"), MonsterPower.BiomeName(Stage)));
                    // A wrong trophy still returns true, so the use counts as handled and nothing
                    // else acts on it.
                    return true;
                }
                return Offer((Player)user, item);
            }

            private bool Offer(Player p, ItemDrop.ItemData trophy)
            {
                var st = Stage;
                if (st == EnemyDifficulty.Stage.None) return false;
                // At the cap, nothing is taken from the inventory.
                if (MonsterPower.AtMax(st))
                {
                    p.Message(MessageHud.MessageType.Center, L.Id("power.altar-max", "Monster power is at its peak"));
                    return true;
                }
                if (trophy == null)
                {
                    p.Message(MessageHud.MessageType.Center,
                        string.Format(L.Id("power.altar-none-boss", "You carry no trophy of the {0} boss"), MonsterPower.BiomeName(st)));
                    return true;
                }
                string name = Localization.instance.Localize(trophy.m_shared.m_name);
                int price = MonsterPower.Price(st);
                int carried = MonsterPower.CountTrophies(p.GetInventory(), st);
                // The price grows with each offering, so it is read fresh before checking what the
                // player carries.
                if (carried < price)
                {
                    p.Message(MessageHud.MessageType.Center,
                        string.Format(L.Id("power.altar-short", "This offering takes {0} × {1}; you carry {2}"), price, name, carried));
                    return true;
                }
                // If taking fails, the method returns with no message and no offering.
                if (!MonsterPower.TakeTrophies(p.GetInventory(), st, price)) return true;
                MonsterPower.RequestOffer(st);
                // The value shown is the current factor plus one combined step, capped at Max; for
                // example, 1.20 plus 0.15 gives 1.35, shown as +35%.
                float next = Mathf.Min(MonsterPower.Factor(st) + MonsterPower.Step + MonsterPower.BiomeStep, MonsterPower.Max);

                var vfx = WaveFx.Resolve("vfx_offering");
                // Offering effects are spawned only if they resolve; the visual effect sits 1 m
                // above the base.
                if (vfx != null) Instantiate(vfx, transform.position + Vector3.up, Quaternion.identity);
                var sfx = WaveFx.Resolve("sfx_offering");
                if (sfx != null) Instantiate(sfx, transform.position, Quaternion.identity);

                p.Message(MessageHud.MessageType.Center,
                    string.Format(L.Id("power.altar-done-n", "The altar takes {0} × {1}. Monster power in {2} rises to +{3}%"),
                        price, name, MonsterPower.BiomeName(st), Percent(next)));
                return true;
            }
        }
    }
}
