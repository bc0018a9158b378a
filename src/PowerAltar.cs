/*
 * Places the power altars and handles their use. On the server, ServerTick picks spots seeded from
 * the world seed through Spots, creates a persistent ZDO for each, and records each spot as a
 * world key through Publish. On later world starts it only re-creates altars that are missing,
 * through Restore. Clients read the spots back from those keys in Placed, and the boss-death patch
 * and CatchUp use them to reveal the nearest altar of the boss's land. Each spawned altar shows a
 * red-tinted, stripped copy of an offering-altar model from Look, and its Altar component turns
 * hotbar item use into trophy offerings, brand ascensions and two-press resets.
 */
using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Logging;
using HarmonyLib;
using PassiveTree.UI;
using UnityEngine;

namespace PassiveTree {
    /// <summary>
    /// The Altar of Power: pieces the mod places in the world, a set number per land. Offering
    /// a land's boss trophies on its altar raises monster power in that land, and a boss brand
    /// of a later land ascends it to that land's level. A boss kill marks an altar of its land
    /// on the map.
    /// </summary>
    public static class PowerAltar {
        /// <summary>
        /// Also the prefab name: its stable hash identifies altar ZDOs, so ServerTick, Restore and
        /// Standing all find altars by it.
        /// </summary>
        public const string Name = "PT_PowerAltar";
        /// <summary>
        /// The per-land count is appended, so three per land gives the key "pov_power_altars_1_3".
        /// A changed tunable therefore makes ServerTick run a new placement round, which skips
        /// spots within 30 m of an altar already standing.
        /// </summary>
        private const string PlacedKey = "pov_power_altars_1_";
        /// <summary>
        /// Prefix of one world key per altar spot; Placed parses the place text after it back into
        /// x and z.
        /// </summary>
        private const string AtKey = "pov_power_at_";
        /// <summary>
        /// Once this key is set, Publish returns at once when it is called without a list.
        /// </summary>
        private const string AtDoneKey = "pov_power_at_done_1";
        /// <summary>
        /// Used in two ways: as the radius in metres within which a standing altar counts as the
        /// same spot, and in Spots as the height that ground must clear by at least 1.5.
        /// </summary>
        private const float Water = 30f;

        /// <summary>
        /// The template built in Register. ServerTick waits for it and copies its ZNetView type
        /// into every new ZDO.
        /// </summary>
        private static GameObject prefab;
        private static Transform shelf;
        /// <summary>
        /// Unscaled time before which ServerTick does nothing. It is float.MaxValue after a
        /// finished round, and WorldStart sets it back to 0.
        /// </summary>
        private static float nextTry;

        /// <summary>
        /// Outcome of the latest BossDefeated call as plain text, overwritten on each early return
        /// or success.
        /// </summary>
        public static string Last = "";

        /// <summary>
        /// Lazily creates one inactive holder that survives scene loads. Templates parented under
        /// it stay inactive, so their components don't start and they never appear in the world.
        /// </summary>
        private static Transform Shelf() {
            if (shelf == null) {
                GameObject s = new GameObject("PT_PowerAltar_Template");
                s.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(s);
                shelf = s.transform;
            }
            return shelf;
        }

        /// <summary>
        /// Multiplied into each material colour, so white becomes (0.75, 0.22, 0.2).
        /// </summary>
        private static readonly Color Tint = new Color(0.75f, 0.22f, 0.2f);
        private static GameObject look;
        /// <summary>
        /// Set before the search starts, so a failed search is not repeated and look keeps whatever
        /// the search or the fallback produced.
        /// </summary>
        private static bool looked;

        /// <summary>
        /// The look, built once from an offering altar inside a world location, stripped of its
        /// behaviour and tinted. A runed or oak table stands in when none is found. Every altar
        /// gets its own copy of it.
        /// </summary>
        private static GameObject Look() {
            if (looked) {
                return look;
            }
            ZoneSystem zs = ZoneSystem.instance;
            // Returns without setting looked, so a later Start call tries again once the zone
            // system and its locations exist.
            if (zs == null || zs.m_locations == null) {
                return null;
            }
            looked = true;
            try {
                // Sources are tried in order. Within one source only the first location whose name
                // matches and whose asset reference is valid gets loaded; the inner break leaves
                // after it whether or not a child with the prefix was found.
                foreach ((string room, string prefix) in sources) {
                    foreach (ZoneSystem.ZoneLocation l in zs.m_locations) {
                        if (l == null || l.m_prefabName != room || !l.m_prefab.IsValid) {
                            continue;
                        }
                        l.m_prefab.Load();
                        GameObject p = l.m_prefab.Asset;
                        Transform bowl = p != null ? Find(p.transform, prefix) : null;
                        if (bowl != null) {
                            // The copy sits under the inactive shelf and loses its behaviour, so
                            // it can be neither used nor networked.
                            look = Strip(UnityEngine.Object.Instantiate(bowl.gameObject, Shelf()));
                        }
                        break;
                    }
                    if (look != null) {
                        Plugin.Log?.LogInfo("[PowerAltar] model: " + prefix);
                        break;
                    }
                }
            } catch (Exception e) {
                Plugin.Log?.LogWarning("[PowerAltar] model: " + e.Message);
            }
            // Without ZNetScene or either table, look stays null, Start adds nothing, and altars
            // have only their collider. The warning is logged in both cases.
            if (look == null) {
                GameObject table = ZNetScene.instance?.GetPrefab("piece_table_runed")
                    ?? ZNetScene.instance?.GetPrefab("piece_table_oak");
                if (table != null) {
                    look = Strip(UnityEngine.Object.Instantiate(table, Shelf()));
                }
                Plugin.Log?.LogWarning("[PowerAltar] offering altar not found - the runed table stands in");
            }
            if (look != null) {
                look.name = "PT_PowerAltar_Look";
                // Zeroing the local pose puts each copy at the altar's own origin, because Start
                // instantiates it with the altar as parent.
                look.transform.localPosition = Vector3.zero;
                look.transform.localRotation = Quaternion.identity;
                Dye(look);
            }
            return look;
        }

        /// <summary>
        /// Depth-first, parent before children, returning the first transform whose name starts
        /// with the prefix, or null. The match is ordinal, so case must match.
        /// </summary>
        private static Transform Find(Transform t, string prefix) {
            if (t.name.StartsWith(prefix, StringComparison.Ordinal)) {
                return t;
            }
            for (int i = 0; i < t.childCount; i++) {
                Transform hit = Find(t.GetChild(i), prefix);
                if (hit != null) {
                    return hit;
                }
            }
            return null;
        }

        /// <summary>
        /// Removes offering, interaction, hover, wear, piece, sync and network components from the
        /// whole hierarchy, inactive children included, so only passive visual parts stay.
        /// DestroyImmediate removes them at once, before the object serves as a template.
        /// Interactable and Hoverable are interfaces, hence the cast to Component.
        /// </summary>
        private static GameObject Strip(GameObject go) {
            foreach (OfferingBowl b in go.GetComponentsInChildren<OfferingBowl>(true)) {
                UnityEngine.Object.DestroyImmediate(b);
            }
            foreach (Interactable i in go.GetComponentsInChildren<Interactable>(true)) {
                Component c = i as Component;
                if (c != null) {
                    UnityEngine.Object.DestroyImmediate(c);
                }
            }
            foreach (Hoverable h in go.GetComponentsInChildren<Hoverable>(true)) {
                Component c = h as Component;
                if (c != null) {
                    UnityEngine.Object.DestroyImmediate(c);
                }
            }
            foreach (WearNTear w in go.GetComponentsInChildren<WearNTear>(true)) {
                UnityEngine.Object.DestroyImmediate(w);
            }
            foreach (Piece piece in go.GetComponentsInChildren<Piece>(true)) {
                UnityEngine.Object.DestroyImmediate(piece);
            }
            foreach (ZSyncTransform sync in go.GetComponentsInChildren<ZSyncTransform>(true)) {
                UnityEngine.Object.DestroyImmediate(sync);
            }
            foreach (ZNetView n in go.GetComponentsInChildren<ZNetView>(true)) {
                UnityEngine.Object.DestroyImmediate(n);
            }
            return go;
        }

        /// <summary>
        /// Each non-null material of every non-particle renderer is replaced by a new copy before
        /// tinting, so the source assets keep their colour. Materials without _Color are copied but
        /// left untouched.
        /// </summary>
        private static void Dye(GameObject go) {
            foreach (Renderer r in go.GetComponentsInChildren<Renderer>(true)) {
                if (r is ParticleSystemRenderer) {
                    continue;
                }
                Material[] mats = r.sharedMaterials;
                for (int i = 0; i < mats.Length; i++) {
                    if (mats[i] == null) {
                        continue;
                    }
                    Material m = new Material(mats[i]);
                    if (m.HasProperty("_Color")) {
                        m.color = m.color * Tint;
                    }
                    mats[i] = m;
                }
                r.sharedMaterials = mats;
            }
            // A dim red light above, so it is readable at night.
            GameObject light = new GameObject("PT_PowerAltar_Glow");
            light.transform.SetParent(go.transform, false);
            // 1.6 above the look's origin, inside the tinted copy, so every altar clone carries
            // its own light.
            light.transform.localPosition = new Vector3(0f, 1.6f, 0f);
            Light l = light.AddComponent<Light>();
            l.type = LightType.Point;
            l.color = new Color(1f, 0.25f, 0.15f);
            l.range = 6f;
            l.intensity = 1.6f;
            l.shadows = LightShadows.None;
        }

        /// <summary>
        /// How many altars each land gets, from the tunable, between 0 and 20.
        /// </summary>
        private static int PerBiome {
            // The tunable is rounded, then clamped: 2.6 gives 3, 25 gives 20, and any negative
            // value gives 0, which turns placement off in ServerTick.
            get { return Mathf.Clamp(Mathf.RoundToInt((float)Tunables.Of("monster-power.altars-per-biome")), 0, 20); }
        }

        /// <summary>Which land's altar a boss's defeat key reveals.</summary>
        public static readonly Dictionary<string, Heightmap.Biome> BossBiome =
            new Dictionary<string, Heightmap.Biome> {
                { "defeated_eikthyr", Heightmap.Biome.Meadows },
                { "defeated_gdking", Heightmap.Biome.BlackForest },
                { "defeated_bonemass", Heightmap.Biome.Swamp },
                { "defeated_dragon", Heightmap.Biome.Mountain },
                { "defeated_goblinking", Heightmap.Biome.Plains },
                { "defeated_queen", Heightmap.Biome.Mistlands },
                { "defeated_fader", Heightmap.Biome.AshLands },
            };

        /// <summary>
        /// Server only, at most once per 15 seconds. When the key for the current count exists, it
        /// publishes spots if that was never done, re-creates missing altars once, then parks until
        /// the next world start. Otherwise it waits for the locations and the start temple, creates
        /// a ZDO for each new spot and sets the key, so placement runs once per world and count.
        /// </summary>
        public static void ServerTick() {
            if (Time.unscaledTime < nextTry) {
                return;
            }
            // Set before the checks, so even attempts that return early are throttled.
            nextTry = Time.unscaledTime + 15f;
            ZNet net = ZNet.instance;
            ZoneSystem zs = ZoneSystem.instance;
            if (net == null || !net.IsServer() || zs == null || ZDOMan.instance == null
                || WorldGenerator.instance == null || prefab == null) {
                return;
            }
            int per = PerBiome;
            if (per <= 0) {
                return;
            }
            string key = PlacedKey + per;
            if (WorldKeys.Has(key)) {
                Publish(zs, null);
                Restore();
                // Stops further ticks for this session; only WorldStart reopens them.
                nextTry = float.MaxValue;
                return;
            }
            // Wait until the world's locations exist and the start temple is known.
            if (zs.m_locationInstances == null || zs.m_locationInstances.Count == 0
                || !StartOf(zs, out Vector3 start)) {
                return;
            }
            // Starts from the altars already standing, so a spot within 30 m of one is skipped,
            // and each new spot is added for the checks that follow.
            List<Vector3> placed = Standing();
            int n = 0;
            foreach (Vector3 spot in Spots(per, start)) {
                if (Near(placed, spot, Water)) {
                    continue;
                }
                ZDO zdo = ZDOMan.instance.CreateNewZDO(spot, StringExtensionMethods.GetStableHashCode(Name));
                if (zdo == null) {
                    continue;
                }
                // Persistent keeps the ZDO in the save; the prefab hash lets the world spawn the
                // registered template for it.
                zdo.Persistent = true;
                zdo.Type = prefab.GetComponent<ZNetView>().m_type;
                zdo.Distant = false;
                zdo.SetPrefab(StringExtensionMethods.GetStableHashCode(Name));
                // The yaw comes from the position alone. For a spot at x 100, z 200 it is |731 +
                // 634| = 1365, and 1365 mod 360 = 285 degrees. Restore uses the same formula, so a
                // re-created altar faces the same way.
                zdo.SetRotation(Quaternion.Euler(0f, Mathf.Abs(spot.x * 7.31f + spot.z * 3.17f) % 360f, 0f));
                placed.Add(spot);
                n++;
            }
            // Set even when n is 0, so a round in which every spot was skipped is not retried.
            WorldKeys.Set(key);
            Publish(zs, placed);
            Plugin.Log?.LogInfo("[PowerAltar] placed " + n + ", total in the world " + placed.Count);
        }

        /// <summary>
        /// Records the place of every standing altar as a world key, once per world and again
        /// after each placement round.
        /// </summary>
        private static void Publish(ZoneSystem zs, List<Vector3> standing) {
            if (standing == null && WorldKeys.Has(AtDoneKey)) {
                return;
            }
            // Without a list, positions come from the altar ZDOs that exist now.
            if (standing == null) {
                standing = Standing();
            }
            foreach (Vector3 p in standing) {
                // One key per spot, added only if absent, so a repeat never duplicates keys.
                string k = AtKey + KnownPlaces.PlaceOf(p);
                if (!WorldKeys.Has(k)) {
                    WorldKeys.Set(k);
                }
            }
            WorldKeys.Set(AtDoneKey);
            Plugin.Log?.LogInfo("[PowerAltar] altar spots to the map: " + standing.Count);
        }

        /// <summary>
        /// Shared cache that Placed returns. Callers get this same instance, which is cleared and
        /// refilled on each refresh, so they must not keep or change it.
        /// </summary>
        private static readonly List<Vector3> known = new List<Vector3>();
        /// <summary>
        /// Far in the past so the first call always refreshes; WorldStart sets it back to this
        /// value.
        /// </summary>
        private static float knownAt = -999f;

        /// <summary>Where the altars stand, from the keys (height from the heightmap): client-safe.</summary>
        public static List<Vector3> Placed() {
            // Within 5 seconds of the last refresh, the cached list is returned as is.
            if (Time.unscaledTime - knownAt < 5f) {
                return known;
            }
            knownAt = Time.unscaledTime;
            known.Clear();
            // With no zone system the empty list is returned and kept for the next 5 seconds.
            if (ZoneSystem.instance == null) {
                return known;
            }
            foreach (string line in WorldKeys.Lines()) {
                // The prefix match ignores case, unlike Find.
                if (line == null || !line.StartsWith(AtKey, StringComparison.OrdinalIgnoreCase)) {
                    continue;
                }
                // A key "pov_power_at_120_-340 x" leaves "120_-340 x". Cutting at the first space
                // gives "120_-340", which splits into 120 and -340 and becomes (120, ground
                // height, -340), with height 0 when there is no world generator. Keys of any other
                // shape are skipped.
                string[] xz = line.Substring(AtKey.Length).Split(' ')[0].Split('_');
                if (xz.Length == 2 && int.TryParse(xz[0], out int x) && int.TryParse(xz[1], out int z)) {
                    known.Add(new Vector3(x,
                        WorldGenerator.instance != null ? WorldGenerator.instance.GetHeight(x, z) : 0f, z));
                }
            }
            return known;
        }

        private static Sprite pin;
        private static bool pinTried;

        public static Sprite PinSprite() {
            // Looked up once: the icon registry first, then the embedded image. A null result
            // stays null, because pinTried is already set.
            if (!pinTried) {
                pinTried = true;
                pin = IconRegistry.Maybe("map:power-altar") ?? UiKit.LoadSprite("PassiveTree.map.sight-sacrificial-stones.png", 100f);
            }
            return pin;
        }

        public static string PinLabel(Vector3 at) {
            // The position is not used; every pin gets the same label as the hover name.
            return L.Id("power.altar", "Altar of Power");
        }

        /// <summary>
        /// A boss's defeat reveals the nearest altar of power in that boss's land on the local
        /// player's map, unless one in that land is already known.
        /// </summary>
        public static void BossDefeated(string key, Vector3 at, bool loud) {
            try {
                Player player = Player.m_localPlayer;
                // Only defeat keys listed in BossBiome lead anywhere; any other key returns
                // quietly.
                if (player == null || key == null || !BossBiome.TryGetValue(key, out Heightmap.Biome land)) {
                    return;
                }
                KnownPlaces at2 = KnownPlaces.PowerAltars;
                // Checking for a known altar first means one altar per land is revealed, however
                // far the kill was from the others.
                if (at2.KnowsIn(player, land)) {
                    Last = "already known in " + land;
                    return;
                }
                // Nearest to the given position: the boss's death place, or the player's position
                // when called from CatchUp.
                if (!at2.NearestIn(land, at, out Vector3 altar)) {
                    Last = "no altar in " + land + " (placed " + Placed().Count + ")";
                    return;
                }
                // A false result means the altar was already on the map; Last records that instead
                // of a reveal.
                if (!at2.Reveal(player, altar)) {
                    Last = "already known " + KnownPlaces.PlaceOf(altar);
                    return;
                }
                Last = "revealed " + KnownPlaces.PlaceOf(altar) + " in " + land + ", " + Vector3.Distance(at, altar).ToString("0") + " m from the boss";
                // Only a live kill shows the notice; CatchUp passes false.
                if (loud) {
                    RewardNotification.Show(player,
                        string.Format(L.Id("power.altar-revealed", "An Altar of Power in {0} is now marked on your map"),
                            MonsterPower.BiomeName(EnemyDifficulty.FromBiome(land))),
                        RewardKind.Rune);
                }
            } catch (Exception e) {
                // Errors are logged through LogOnce under a fixed key rather than thrown into the
                // caller.
                LogOnce.Say("power-altar-reveal", "[PowerAltar] reveal: " + e.Message, true);
            }
        }

        /// <summary>
        /// The Player object last caught up. A different local player object runs CatchUp again.
        /// </summary>
        private static Player caughtUp;

        /// <summary>
        /// For bosses the local player beat before, quietly reveals their lands' altars, once
        /// per player.
        /// </summary>
        internal static void CatchUp() {
            Player p = Player.m_localPlayer;
            // Returns before setting caughtUp when no spots are known yet, so a later call retries
            // once the keys arrive.
            if (p == null || p == caughtUp || Placed().Count == 0) {
                return;
            }
            caughtUp = p;
            int n = 0;
            foreach (KeyValuePair<string, Heightmap.Biome> b in BossBiome) {
                // Covers every boss the player holds the unique key for whose land has no known
                // altar. n counts calls, not confirmed reveals.
                if (p.HaveUniqueKey(b.Key) && !KnownPlaces.PowerAltars.KnowsIn(p, b.Value)) {
                    BossDefeated(b.Key, p.transform.position, false);
                    n++;
                }
            }
            if (n > 0) {
                Plugin.Log?.LogInfo("[PowerAltar] altars of power marked for bosses killed earlier: " + n);
            }
        }

        /// <summary>
        /// Server: re-places any altar that is missing at a place the world has recorded.
        /// </summary>
        private static void Restore() {
            try {
                List<Vector3> standing = Standing();
                int n = 0;
                foreach (Vector3 p in Placed()) {
                    if (Near(standing, p, Water)) {
                        continue;
                    }
                    ZDO zdo = ZDOMan.instance.CreateNewZDO(p, StringExtensionMethods.GetStableHashCode(Name));
                    if (zdo == null) {
                        continue;
                    }
                    zdo.Persistent = true;
                    zdo.Type = prefab.GetComponent<ZNetView>().m_type;
                    zdo.Distant = false;
                    zdo.SetPrefab(StringExtensionMethods.GetStableHashCode(Name));
                    zdo.SetRotation(Quaternion.Euler(0f, Mathf.Abs(p.x * 7.31f + p.z * 3.17f) % 360f, 0f));
                    // Adding the new spot keeps two recorded spots within 30 m of each other from
                    // both being re-created.
                    standing.Add(p);
                    n++;
                }
                if (n > 0) {
                    Plugin.Log?.LogWarning("[PowerAltar] " + n + " altar(s) were missing at their recorded places and stand again");
                }
            } catch (Exception e) {
                Plugin.Log?.LogWarning("[PowerAltar] restore: " + e.Message);
            }
        }

        /// <summary>
        /// Collects the positions of every valid ZDO with the altar prefab, scanning the whole
        /// world in one call.
        /// </summary>
        private static List<Vector3> Standing() {
            List<Vector3> found = new List<Vector3>();
            List<ZDO> all = new List<ZDO>();
            int from = 0;
            // The iterative lookup returns false until it has gone through everything, so the
            // empty loop repeats until all matches are in the list.
            while (!ZDOMan.instance.GetAllZDOsWithPrefabIterative(Name, all, ref from)) {
            }
            foreach (ZDO z in all) {
                if (z != null && z.IsValid()) {
                    found.Add(z.GetPosition());
                }
            }
            return found;
        }

        /// <summary>
        /// Horizontal distance only; height is ignored and the test is strict. With r = 30, an
        /// offset of 20 and 20 gives 800 &lt; 900, so the spot is near.
        /// </summary>
        private static bool Near(List<Vector3> list, Vector3 at, float r) {
            foreach (Vector3 p in list) {
                float dx = p.x - at.x;
                float dz = p.z - at.z;
                if (dx * dx + dz * dz < r * r) {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Tries the temple's map icon first, then scans the location instances. On failure start
        /// is zero and the result is false.
        /// </summary>
        private static bool StartOf(ZoneSystem zs, out Vector3 start) {
            start = Vector3.zero;
            if (zs.GetLocationIcon("StartTemple", out start)) {
                return true;
            }
            foreach (ZoneSystem.LocationInstance li in zs.m_locationInstances.Values) {
                if (li.m_location != null && li.m_location.m_prefabName == "StartTemple") {
                    start = li.m_position;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Advances the state, then divides its top 24 bits by 2^24. The largest value is (2^24 −
        /// 1) / 2^24, so the result lies in [0, 1).
        /// </summary>
        private static float Rnd(ref uint state) {
            state = state * 1664525u + 1013904223u;
            return (state >> 8) / 16777216f;
        }

        /// <summary>
        /// Pairs of location name and the child-name prefix Find looks for inside it.
        /// </summary>
        private static readonly (string room, string prefix)[] sources = {
            ("NorthMemorialPlace", "offeraltar_memorialsite"),
            ("Eikthyrnir", "offeraltar_deer"),
        };

        /// <summary>
        /// The lands that get altars; their number times the per-land count is how many spots
        /// are picked.
        /// </summary>
        private static readonly EnemyDifficulty.Stage[] placed = {
            EnemyDifficulty.Stage.Meadows,
            EnemyDifficulty.Stage.BlackForest,
            EnemyDifficulty.Stage.Swamp,
            EnemyDifficulty.Stage.Mountain,
            EnemyDifficulty.Stage.Plains,
            EnemyDifficulty.Stage.Mistlands,
            EnemyDifficulty.Stage.Ashlands,
            EnemyDifficulty.Stage.DeepNorth,
        };

        /// <summary>Land-dry ground, where no other world feature stands, split between the lands.</summary>
        private static List<Vector3> Spots(int per, Vector3 start) {
            // Draws seeded random points on a disk of radius 10200 and keeps the first that meet
            // every rule, until each land in the placed stage list has per spots or the attempts
            // run out. The same seed yields the same spots.
            WorldGenerator wg = WorldGenerator.instance;
            ZoneSystem zs = ZoneSystem.instance;
            // Mixing in the world seed makes the sequence fixed per world; OR-ing with 1 keeps the
            // state odd and nonzero even with no world.
            uint state = (uint)(((ZNet.World != null ? ZNet.World.m_seed : 0) * 1103515245 + 98495718) | 1);
            List<KeyValuePair<Vector3, float>> taken = new List<KeyValuePair<Vector3, float>>();
            foreach (ZoneSystem.LocationInstance li in zs.m_locationInstances.Values) {
                // Each location is a keep-out circle of its exterior radius, at least 8 (16 if the
                // location is missing), plus 6. An exterior radius of 20 keeps spots 26 m away.
                taken.Add(new KeyValuePair<Vector3, float>(li.m_position,
                    (li.m_location != null ? Mathf.Max(li.m_location.m_exteriorRadius, 8f) : 16f) + 6f));
            }
            Dictionary<EnemyDifficulty.Stage, int> count = new Dictionary<EnemyDifficulty.Stage, int>();
            List<Vector3> spots = new List<Vector3>();
            // With 2 per land and eight lands the target is 16. The 40000-attempt limit ends the
            // loop, so a world short of fitting ground returns fewer spots.
            int target = per * placed.Length;
            for (int attempt = 0; spots.Count < target && attempt < 40000; attempt++) {
                float a = Rnd(ref state) * Mathf.PI * 2f;
                // The square root spreads points evenly by area; without it they would bunch
                // toward the centre.
                float d = Mathf.Sqrt(Rnd(ref state)) * 10200f;
                Vector3 v = new Vector3(Mathf.Sin(a) * d, 0f, Mathf.Cos(a) * d);
                Heightmap.Biome biome = wg.GetBiome(v.x, v.z);
                if (biome == Heightmap.Biome.None || biome == Heightmap.Biome.Ocean) {
                    continue;
                }
                EnemyDifficulty.Stage stage = EnemyDifficulty.FromBiome(biome);
                if (stage == EnemyDifficulty.Stage.None || (count.TryGetValue(stage, out int have) && have >= per)) {
                    continue;
                }
                // Horizontal distance only, keeping altars at least 300 m from the start temple.
                if (Vector3.Distance(new Vector3(start.x, 0f, start.z), v) < 300f) {
                    continue;
                }
                float h = wg.GetHeight(v.x, v.z);
                // Ground lower than Water + 1.5 is rejected.
                if (h - Water < 1.5f) {
                    continue;
                }
                v.y = h;
                // A rise over 2.5 within 4 m counts as too steep, and spots keep 600 m from each
                // other.
                wg.GetTerrainDelta(v, 4f, out float rise, out Vector3 normal);
                if (rise > 2.5f || Near(spots, v, 600f)) {
                    continue;
                }
                bool hit = false;
                foreach (KeyValuePair<Vector3, float> t in taken) {
                    float dx = t.Key.x - v.x;
                    float dz = t.Key.z - v.z;
                    if (dx * dx + dz * dz < t.Value * t.Value) {
                        hit = true;
                        break;
                    }
                }
                if (hit) {
                    continue;
                }
                spots.Add(v);
                count[stage] = have + 1;
            }
            return spots;
        }

        /// <summary>
        /// Runs after every ZNetScene.Awake. The template is built only once and sits under the
        /// inactive shelf, so its Altar component never starts there. It is registered again on
        /// every Awake.
        /// </summary>
        [HarmonyPatch(typeof(ZNetScene), "Awake")]
        private static class Register {
            private static void Postfix() {
                try {
                    if (prefab == null) {
                        GameObject go = new GameObject(Name);
                        go.transform.SetParent(Shelf(), false);
                        go.AddComponent<ZNetView>().m_persistent = true;
                        // The capsule's centre at 1.1 with height 2.2 puts its bottom at the
                        // altar's origin. It is the altar's only collider, since the look copy
                        // gets none of its own.
                        CapsuleCollider c = go.AddComponent<CapsuleCollider>();
                        c.radius = 0.9f;
                        c.height = 2.2f;
                        c.center = new Vector3(0f, 1.1f, 0f);
                        go.AddComponent<Altar>();
                        prefab = go;
                    }
                    Content.Prefab(prefab);
                } catch (Exception e) {
                    Plugin.Log?.LogWarning("[PowerAltar] " + e.Message);
                }
            }
        }

        [HarmonyPatch(typeof(ZoneSystem), "Start")]
        private static class WorldStart {
            private static void Postfix() {
                // Reopens ServerTick for the new world and forces Placed to re-read the keys.
                nextTry = 0f;
                knownAt = -999f;
            }
        }

        /// <summary>
        /// A boss's death reveals an altar, unless the death is only an intermediate phase.
        /// </summary>
        [HarmonyPatch(typeof(Character), "OnDeath")]
        private static class BossDeath {
            /// <summary>
            /// As a prefix it runs before the death is processed. Only characters with a defeat key
            /// count, only while a local player exists, and intermediate boss phases are ignored.
            /// </summary>
            private static void Prefix(Character __instance) {
                if (__instance == null || string.IsNullOrEmpty(__instance.m_defeatSetGlobalKey) || Player.m_localPlayer == null) {
                    return;
                }
                if (BossPhases.Intermediate(__instance)) {
                    return;
                }
                BossDefeated(__instance.m_defeatSetGlobalKey, __instance.transform.position, true);
            }
        }

        /// <summary>The altar piece: trophy offerings, brand ascensions and resets.</summary>
        public sealed class Altar : MonoBehaviour, Hoverable, Interactable {
            /// <summary>
            /// Cached land stage of the altar. None means not yet known.
            /// </summary>
            private EnemyDifficulty.Stage stage = EnemyDifficulty.Stage.None;

            private EnemyDifficulty.Stage Stage {
                get {
                    // Worked out from the biome under the altar on first use. While there is no
                    // world generator, or the biome maps to None, it stays None and is tried again
                    // on the next read.
                    if (stage == EnemyDifficulty.Stage.None && WorldGenerator.instance != null) {
                        Vector3 p = transform.position;
                        stage = EnemyDifficulty.FromBiome(WorldGenerator.instance.GetBiome(p.x, p.z));
                    }
                    return stage;
                }
            }

            /// <summary>
            /// The land of the altar's stage.
            /// </summary>
            private Heightmap.Biome Land {
                get {
                    return CreatureLevels.LandOf(Stage);
                }
            }

            /// <summary>
            /// Time of the first reset press. At -10 the first press never confirms, because
            /// Time.time is never negative and the gap always exceeds 3.
            /// </summary>
            private float resetAsked = -10f;

            private void Start() {
                GameObject bowl = Look();
                // Skips when there is no look or the altar already holds a copy, so each altar
                // ever gets one look child.
                if (bowl == null || transform.Find("PT_PowerAltar_Look") != null) {
                    return;
                }
                GameObject view = UnityEngine.Object.Instantiate(bowl, transform, false);
                view.name = "PT_PowerAltar_Look";
                view.SetActive(true);
            }

            /// <summary>A power factor as a percent bonus.</summary>
            private int Percent(float f) {
                // 1.35 gives 35 and 1.0 gives 0.
                return Mathf.RoundToInt((f - 1f) * 100f);
            }

            public string GetHoverName() {
                return L.Id("power.altar", "Altar of Power");
            }

            public float GetHoverOffset() {
                return 0f;
            }

            public string GetHoverText() {
                // Builds the text from these parts: land, current level with any ascension, brand
                // offer or hint, power percent, offerings, then either the peak notice or the
                // price and offer line. The reset line comes last and is added only when there
                // were offerings or an ascension.
                EnemyDifficulty.Stage s = Stage;
                string name = MonsterPower.BiomeName(s);
                string boss = MonsterPower.BossTrophyName(s) ?? string.Format(L.Id("power.hover-boss-fallback", "the {0} boss trophy"), name);
                StringBuilder b = new StringBuilder(GetHoverName());
                b.Append("\n").Append(string.Format(L.Id("power.hover-biome", "Empowers the biome it stands in: {0}"), "<color=#FFD27A>" + name + "</color>"));
                bool full = MonsterPower.AtMax(s);
                Heightmap.Biome land = Land;
                Heightmap.Biome raised = BiomeAscension.Target(land);
                string lift = MonsterPower.Offerings(s) > 0 || raised != Heightmap.Biome.None
                    ? "\n[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] " + (raised != Heightmap.Biome.None
                        ? L.Id("power.hover-reset-all", "Reset monster power to +0% and take the ascension off")
                        : L.Id("power.hover-reset", "Reset monster power to +0%"))
                    : "";
                // The level line gets an ascension note only when BiomeAscension reports a target
                // for this land.
                string ascend = "\n" + string.Format(L.Id("power.hover-level", "Level of {0}: {1}"), name, "<color=#FFD27A>" + BiomeLevels.Now(land) + "</color>")
                    + (raised != Heightmap.Biome.None ? " <color=#C9A0FF>" + string.Format(L.Id("power.hover-ascended", "ascended to {0}"), BiomeAscension.Name(raised)) + "</color>" : "");
                // A carried brand that lifts this land is offered as an ascension.
                ItemDrop.ItemData brand = FindBrand(Player.m_localPlayer != null ? Player.m_localPlayer.GetInventory() : null, land);
                // With a usable brand the offer line shows its target; without one the grey hint
                // appears, except in DeepNorth, where it is left out.
                ascend += brand != null
                    ? "\n[<color=yellow><b>1-8</b></color>] " + string.Format(L.Id("power.hover-ascend-offer", "Offer {0} from the hotbar: all of {1} ascends to the level of {2}"), "<color=#C9A0FF>" + Localization.instance.Localize(brand.m_shared.m_name) + "</color>", name, BiomeAscension.Name(BiomeAscension.BrandTarget(brand)))
                    : s != EnemyDifficulty.Stage.DeepNorth
                        ? "\n<color=#9A9A9A>" + string.Format(L.Id("power.hover-ascend", "A boss brand of a later land offered here ascends all of {0}, everywhere in the world, to that land's level: its creatures, its boss and what they drop"), name) + "</color>"
                        : "";
                b.Append("\n").Append(string.Format(L.Id("power.hover-now", "Monster power in {0}: {1}"), name, "<color=" + (full ? "#FF6B6B" : "#FFD27A") + ">+" + Percent(MonsterPower.Factor(s)) + "%</color>"));
                b.Append("\n").Append(string.Format(L.Id("power.hover-offered", "Trophies offered in {0}: {1}"), name, "<color=#FFD27A>" + MonsterPower.Offerings(s) + "</color>"));
                b.Append(ascend);
                b.Append("\n");
                // At peak the price and offer lines are left out, but the reset line still shows.
                if (full) {
                    return Localization.instance.Localize(b.Append("\n<color=#9A9A9A>").Append(L.Id("power.altar-max", "Monster power is at its peak")).Append("</color>").Append(lift).ToString());
                }
                // The per-offering percent is the two steps summed and rounded; steps of 0.05 and
                // 0.05 would read +10%.
                b.Append("\n<color=#9A9A9A>").Append(string.Format(L.Id("power.hover-per", "Each {0} offered: +{1}% health and damage of {2} creatures and its boss, and +5% ambient hostile population, permanently"), boss, Mathf.RoundToInt((MonsterPower.Step + MonsterPower.BiomeStep) * 100f), name)).Append("</color>");
                int price = MonsterPower.Price(s);
                Inventory inv = Player.m_localPlayer != null ? Player.m_localPlayer.GetInventory() : null;
                int have = MonsterPower.CountTrophies(inv, s);
                // The carried count turns green once it reaches the price, red below it.
                b.Append("\n").Append(string.Format(L.Id("power.hover-price", "Next offering costs {0} × {1} (you carry {2}); each offering costs one trophy more than the last"), "<color=#FFD27A>" + price + "</color>", boss, "<color=" + (have >= price ? "#8BE28B" : "#FF6B6B") + ">" + have + "</color>"));
                ItemDrop.ItemData trophy = MonsterPower.FindTrophy(inv, s);
                if (trophy != null && have >= price) {
                    b.Append("\n[<color=yellow><b>1-8</b></color>] ").Append(string.Format(L.Id("power.hover-offer-n", "Offer {0} × {1} from the hotbar"), price, "<color=#8BE28B>" + Localization.instance.Localize(trophy.m_shared.m_name) + "</color>"));
                } else {
                    b.Append("\n<color=#9A9A9A>").Append(string.Format(L.Id("power.hover-needs-n", "Needs {0} × {1}"), price, boss)).Append("</color>");
                }
                b.Append(lift);
                return Localization.instance.Localize(b.ToString());
            }

            public bool Interact(Humanoid user, bool hold, bool alt) {
                // Holding the button and any user other than the local player are ignored.
                if (hold || user != (Humanoid)Player.m_localPlayer) {
                    return false;
                }
                if (alt) {
                    // Reset, confirmed by a second press within three seconds: monster power in
                    // this biome and any ascension of it.
                    EnemyDifficulty.Stage s = Stage;
                    Player p = (Player)user;
                    bool lifted = BiomeAscension.Is(Land);
                    // Nothing to reset when the stage is unknown, or when there were no offerings
                    // and no ascension.
                    if (s == EnemyDifficulty.Stage.None || (MonsterPower.Offerings(s) <= 0 && !lifted)) {
                        p.Message(MessageHud.MessageType.Center, L.Id("power.altar-reset-none", "Nothing to reset: no trophies were offered here"));
                        return true;
                    }
                    // A press more than 3 seconds after the last one only asks; a second press
                    // within 3 seconds runs the reset.
                    if (Time.time - resetAsked > 3f) {
                        resetAsked = Time.time;
                        p.Message(MessageHud.MessageType.Center,
                            string.Format(lifted ? L.Id("power.altar-reset-ask-all", "Press again to reset monster power in {0} to +0% and take its ascension off. Offered trophies and brands are lost") : L.Id("power.altar-reset-ask", "Press again to reset monster power in {0} to +0%. Offered trophies are lost"), MonsterPower.BiomeName(s)));
                        return true;
                    }
                    // Cleared so a third press starts a new question.
                    resetAsked = -10f;
                    MonsterPower.RequestReset(s);
                    // Called even when the land was not ascended.
                    BiomeAscension.Reset(Land);
                    p.Message(MessageHud.MessageType.Center,
                        string.Format(lifted ? L.Id("power.altar-reset-done-all", "Monster power in {0} is back to +0%, and the biome is back to its own level") : L.Id("power.altar-reset-done", "Monster power in {0} is back to +0%"), MonsterPower.BiomeName(s)));
                    return true;
                }
                // A plain press only tells what to offer; offering happens through UseItem.
                ItemDrop.ItemData trophy = MonsterPower.FindTrophy(user.GetInventory(), Stage);
                ((Player)user).Message(MessageHud.MessageType.Center,
                    trophy == null
                        ? string.Format(L.Id("power.altar-none-boss", "You carry no trophy of the {0} boss"), MonsterPower.BiomeName(Stage))
                        : string.Format(L.Id("power.altar-use-boss", "Use {0} on the altar from the hotbar to offer it"), Localization.instance.Localize(trophy.m_shared.m_name)));
                return true;
            }

            public bool UseItem(Humanoid user, ItemDrop.ItemData item) {
                // Brands are checked before the trophy test, so any item that BrandTarget maps to
                // a land goes to Ascend.
                if (user == (Humanoid)Player.m_localPlayer && BiomeAscension.BrandTarget(item) != Heightmap.Biome.None) {
                    return Ascend((Player)user, item);
                }
                // Only trophies from the local player continue; anything else returns false and is
                // not consumed.
                if (user != (Humanoid)Player.m_localPlayer || item == null || item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Trophy) {
                    return false;
                }
                EnemyDifficulty.Stage s = Stage;
                if (!MonsterPower.Accepts(item, s)) {
                    ((Player)user).Message(MessageHud.MessageType.Center, string.Format(L.Id("power.altar-wrong-boss", "This altar accepts only the trophy of the {0} boss"), MonsterPower.BiomeName(s)));
                    return true;
                }
                return Offer((Player)user, item);
            }

            /// <summary>
            /// The carried brand with the highest level that lifts this land.
            /// </summary>
            private static ItemDrop.ItemData FindBrand(Inventory inv, Heightmap.Biome land) {
                // Among carried items whose target lifts this land, the one with the highest
                // BiomeLevels.Of wins. Ties keep the first found, and a level of 0 is never
                // picked.
                ItemDrop.ItemData best = null;
                int bestLevel = 0;
                if (inv == null) {
                    return null;
                }
                foreach (ItemDrop.ItemData it in inv.GetAllItems()) {
                    Heightmap.Biome t = BiomeAscension.BrandTarget(it);
                    if (!BiomeAscension.Lifts(land, t)) {
                        continue;
                    }
                    // The level of the brand's target land, not of this land.
                    int level = BiomeLevels.Of(t);
                    if (level > bestLevel) {
                        bestLevel = level;
                        best = it;
                    }
                }
                return best;
            }

            /// <summary>
            /// Drop-prefab name of the brand the last ascension question was about; ascendAsked
            /// holds its time.
            /// </summary>
            private string ascendWith;
            private float ascendAsked = -10f;

            /// <summary>
            /// A boss brand of a later land ascends this land to that land's level, once a second
            /// use of the same brand within five seconds confirms it.
            /// </summary>
            private bool Ascend(Player p, ItemDrop.ItemData brand) {
                Heightmap.Biome land = Land;
                Heightmap.Biome to = BiomeAscension.BrandTarget(brand);
                if (land == Heightmap.Biome.None) {
                    return false;
                }
                string here = BiomeAscension.Name(land);
                string there = BiomeAscension.Name(to);
                if (!BiomeAscension.Lifts(land, to)) {
                    p.Message(MessageHud.MessageType.Center,
                        string.Format(L.Id("power.ascend-low", "This brand lifts to the level of {0}: {1} already stands there or higher"), there, here));
                    return true;
                }
                string brandName = brand.m_dropPrefab != null ? brand.m_dropPrefab.name : "";
                // A new question unless the same brand is used again within 5 seconds. Brands
                // without a drop prefab all compare as the empty name.
                if (Time.time - ascendAsked > 5f || ascendWith != brandName) {
                    ascendAsked = Time.time;
                    ascendWith = brandName;
                    p.Message(MessageHud.MessageType.Center,
                        string.Format(L.Id("power.ascend-ask", "Use the brand again to ascend all of {0} to the level of {1}: level {2} → {3}. Its creatures and its boss become that strong everywhere in the world"), here, there, BiomeLevels.Now(land), BiomeLevels.Of(to)));
                    return true;
                }
                ascendAsked = -10f;
                // The brand is taken before the ascension is requested; if it can't be removed,
                // nothing happens.
                if (!p.GetInventory().RemoveItem(brand, 1)) {
                    return true;
                }
                // The effects and the message run only when the ascension is accepted.
                if (!BiomeAscension.Ascend(land, to)) {
                    return true;
                }
                GameObject flame = WaveFx.Resolve("vfx_offering");
                if (flame != null) {
                    UnityEngine.Object.Instantiate(flame, transform.position + Vector3.up, Quaternion.identity);
                }
                GameObject sfx = WaveFx.Resolve("sfx_offering");
                if (sfx != null) {
                    UnityEngine.Object.Instantiate(sfx, transform.position, Quaternion.identity);
                }
                p.Message(MessageHud.MessageType.Center,
                    string.Format(L.Id("power.ascend-done", "The altar takes {0}. All of {1} ascends to the level of {2}"), Localization.instance.Localize(brand.m_shared.m_name), here, there));
                return true;
            }

            private bool Offer(Player p, ItemDrop.ItemData trophy) {
                EnemyDifficulty.Stage s = Stage;
                // Checks run in order: known stage, not at peak, a trophy given, enough carried,
                // trophies taken.
                if (s == EnemyDifficulty.Stage.None) {
                    return false;
                }
                if (MonsterPower.AtMax(s)) {
                    p.Message(MessageHud.MessageType.Center, L.Id("power.altar-max", "Monster power is at its peak"));
                    return true;
                }
                if (trophy == null) {
                    p.Message(MessageHud.MessageType.Center, string.Format(L.Id("power.altar-none-boss", "You carry no trophy of the {0} boss"), MonsterPower.BiomeName(s)));
                    return true;
                }
                string name = Localization.instance.Localize(trophy.m_shared.m_name);
                // The price comes from MonsterPower for this stage; the hover text calls it one
                // trophy more each time.
                int price = MonsterPower.Price(s);
                int have = MonsterPower.CountTrophies(p.GetInventory(), s);
                if (have < price) {
                    p.Message(MessageHud.MessageType.Center, string.Format(L.Id("power.altar-short", "This offering takes {0} × {1}; you carry {2}"), price, name, have));
                    return true;
                }
                // If the trophies can't be taken, nothing is requested.
                if (!MonsterPower.TakeTrophies(p.GetInventory(), s, price)) {
                    return true;
                }
                MonsterPower.RequestOffer(s);
                // The percent shown is the current factor plus one full step, capped at Max.
                float next = Mathf.Min(MonsterPower.Factor(s) + MonsterPower.Step + MonsterPower.BiomeStep, MonsterPower.Max);
                GameObject flame = WaveFx.Resolve("vfx_offering");
                if (flame != null) {
                    UnityEngine.Object.Instantiate(flame, transform.position + Vector3.up, Quaternion.identity);
                }
                GameObject sfx = WaveFx.Resolve("sfx_offering");
                if (sfx != null) {
                    UnityEngine.Object.Instantiate(sfx, transform.position, Quaternion.identity);
                }
                p.Message(MessageHud.MessageType.Center, string.Format(L.Id("power.altar-done-n", "The altar takes {0} × {1}. Monster power in {2} rises to +{3}%"), price, name, MonsterPower.BiomeName(s), Percent(next)));
                return true;
            }
        }
    }
}
