/*
 * A networked trader stall is made by cloning an existing trader prefab into an inactive template
 * when ZNetScene wakes. Zone generation may then place one stall per block of zones, picking the
 * zone from the world seed and block coordinates. Each live stall builds its decor, sets its
 * dialogue, joins the static All list and runs a Tick once per second. Tick keeps the transform on
 * its ZDO position, snaps it to the ground a few times and notes a map pin. While a stall stands
 * in water, its owner searches nearby flat dry land across frames and then moves the stall,
 * defers, or destroys it. Hover text and name are patched only for traders that carry this
 * component.
 */
using System;
using System.Collections.Generic;
using Jotunn.Managers;
using UnityEngine;

namespace PassiveTree.Encounters
{
    public class RagnStall : MonoBehaviour
    {
        public const string PrefabId = "PoV_Ragn";

        private ZNetView nview;
        private Trader trader;
        private Layout layout;
        /// <summary>
        /// Shared template set once by RegisterPrefab; while it is null, Ready is false and both
        /// SpawnAt and Place do nothing.
        /// </summary>
        private static GameObject prefab;

        /// <summary>
        /// Inactive parent kept across scene loads that holds the template, so the clone stays
        /// inactive and does not run as a live stall.
        /// </summary>
        private static Transform shelf;

        public int Level { get { return Encounter.Level(nview); } }
        public string Id { get { return Encounter.Id(nview); } }
        /// <summary>
        /// ZDOID.None whenever the view is missing or invalid, so callers never touch a dead ZDO.
        /// </summary>
        public ZDOID Zid { get { return nview != null && nview.IsValid() ? nview.GetZDO().m_uid : ZDOID.None; } }

        public Trader Trader { get { return trader; } }

        public Vector3 Counter
        {
            get
            {
                // World position of the layout's "buyer" anchor, with local (0, 0, 2.6) passed as
                // its fallback; without a layout, that same local point is used, 2.6 units along
                // the stall's forward axis.
                return transform.TransformPoint(layout != null ? layout.Anchor("buyer", new Vector3(0, 0, 2.6f))
                                                              : new Vector3(0, 0, 2.6f));
            }
        }

        public static bool Ready { get { return prefab != null; } }

        private void Awake()
        {
            nview = GetComponent<ZNetView>();
            trader = GetComponent<Trader>();
            // Instances without a ZDO stop here: they get no dialogue and no decor, never join All
            // and never tick.
            if (nview == null || nview.GetZDO() == null)
            {
                return;
            }
            Lines();

            layout = Layout.Get("ragn-stall");
            if (layout != null)
            {
                // Decor pieces from the "ragn-stall" layout are built under this transform and
                // kept in decor.
                decor.AddRange(layout.Build(transform));
            }
            foreach (GameObject d in decor)
            {
                if (d != null)
                {
                    Settle(d);
                }
            }
            All.Add(this);
            // A random first delay of 0.3 to 1 second staggers the once-per-second ticks of many
            // stalls.
            InvokeRepeating("Tick", UnityEngine.Random.Range(0.3f, 1f), 1f);
        }

        private void OnDestroy()
        {
            // An instance that returned early from Awake was never added, so this removal does
            // nothing for it.
            All.Remove(this);
        }

        /// <summary>
        /// Disables every Cloth, turns on children named "_enabled" and "_enabled_high" and turns
        /// off "_enabled_low". If the piece has no Light anywhere beneath it, every particle system
        /// loses its emission, is stopped and cleared, and has its renderer disabled. Pieces that
        /// do have a light keep their particles.
        /// </summary>
        private static void Settle(GameObject d)
        {
            foreach (Component c in Cloths(d)) SetOn(c, false);
            foreach (Transform t in d.GetComponentsInChildren<Transform>(true))
            {
                if (t.name == "_enabled" || t.name == "_enabled_high") t.gameObject.SetActive(true);
                else if (t.name == "_enabled_low") t.gameObject.SetActive(false);
            }
            if (d.GetComponentInChildren<Light>(true) == null)
            {
                foreach (ParticleSystem ps in d.GetComponentsInChildren<ParticleSystem>(true))
                {
                    var em = ps.emission;
                    em.enabled = false;
                    ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                    ParticleSystemRenderer rr = ps.GetComponent<ParticleSystemRenderer>();
                    if (rr != null) rr.enabled = false;
                }
            }
        }

        public static IEnumerable<Component> Cloths(GameObject go)
        {
            // Cloth is matched by its type name through reflection, and inactive children are
            // included.
            foreach (Component c in go.GetComponentsInChildren<Component>(true))
            {
                if (c != null && c.GetType().Name == "Cloth")
                {
                    yield return c;
                }
            }
        }

        public static bool IsOn(Component c)
        {
            // Reads a public "enabled" property by reflection; returns false when there is no such
            // property or its value is not a bool.
            object v = c.GetType().GetProperty("enabled") == null ? null : c.GetType().GetProperty("enabled").GetValue(c, null);
            return v is bool && (bool)v;
        }

        private static void SetOn(Component c, bool on)
        {
            // Components without an "enabled" property are left unchanged.
            System.Reflection.PropertyInfo p = c.GetType().GetProperty("enabled");
            if (p != null)
            {
                p.SetValue(c, on, null);
            }
        }

        /// <summary>
        /// Replaces every dialogue list of the Trader with localized lines, each pairing a key with
        /// English text, then sets the trader's name. Does nothing when there is no Trader.
        /// </summary>
        private void Lines()
        {
            if (trader == null)
            {
                return;
            }
            trader.m_randomGreets = new List<string> {
                L.Id("enc.ragn.greet1", "Sit, friend. The bones are warm tonight."),
                L.Id("enc.ragn.greet2", "Coin for a bundle. What is inside, the bones decide."),
            };
            trader.m_randomGoodbye = new List<string> {
                L.Id("enc.ragn.bye1", "Luck is a tide. It comes back."),
                L.Id("enc.ragn.bye2", "Mind the rocks, wanderer."),
            };
            trader.m_randomStartTrade = new List<string> {
                L.Id("enc.ragn.trade1", "Pick a kind, pay the price, open the bundle."),
                L.Id("enc.ragn.trade2", "No looking before paying. That is the game."),
            };
            trader.m_randomBuy = new List<string> {
                L.Id("enc.ragn.buy1", "Ha! The bones have spoken."),
                L.Id("enc.ragn.buy2", "Yours now. No returns."),
                L.Id("enc.ragn.buy3", "Another throw?"),
            };
            trader.m_randomSell = new List<string> {
                L.Id("enc.ragn.sold1", "Into the sack with it. The bones may want it yet."),
                L.Id("enc.ragn.sold2", "Small coin for small luck. Fair is fair."),
            };
            trader.m_randomTalk = new List<string> {
                L.Id("enc.ragn.talk1", "Forty winters at sea, and the sea never paid me twice."),
                L.Id("enc.ragn.talk2", "Every bundle holds something. Most hold something small."),
                L.Id("enc.ragn.talk3", "A rare one now and then. Rarer still - the kind with a name."),
            };
            trader.m_randomGiveItemNo = new List<string> {
                L.Id("enc.ragn.no", "Keep it. I trade in luck."),
            };
            trader.m_name = Name;
        }

        /// <summary>
        /// The same key feeds Lines, the template in RegisterPrefab and both hover patches.
        /// </summary>
        public static string Name { get { return L.Id("enc.ragn.name", "Ragn Bone-Lot"); } }

        private void Tick()
        {
            if (nview == null || !nview.IsValid() || nview.GetZDO() == null)
            {
                return;
            }
            // Resettle is attempted on every tick until checkedDry is set; Resettle itself gates
            // on resettling and retryAt.
            if (!checkedDry)
            {
                Resettle();
            }
            if (this == null || nview == null || !nview.IsValid() || nview.GetZDO() == null)
            {
                return;
            }
            ZDO z = nview.GetZDO();
            Vector3 wanted = z.GetPosition();
            // The transform is pulled to the ZDO position and rotation only when it drifts more
            // than 0.5 m on XZ. This is how other peers follow a stall that its owner moved in
            // Resettling.
            if (Utils.DistanceXZ(wanted, transform.position) > 0.5f)
            {
                transform.SetPositionAndRotation(wanted, z.GetRotation());
            }
            // grounded counts only successful snaps, so a failing snap is retried every tick until
            // four have succeeded.
            if (grounded < 4 && Encounter.Snap(nview, transform, 0.3f))
            {
                grounded++;
            }
            Pins.Note(Pins.Kind.Gambler, Id, transform.position, Tunables.Of("ragn.discover"),
                      Name, false, false, Pins.Overlay.None, true);
        }

        /// <summary>
        /// Set once the stall is known to be dry, has been moved, or has been removed; after that
        /// Tick stops calling Resettle.
        /// </summary>
        private bool checkedDry;
        /// <summary>
        /// Guards against starting a second search coroutine while one is running.
        /// </summary>
        private bool resettling;
        /// <summary>
        /// Limits the deferral info log to once per instance.
        /// </summary>
        private bool toldWait;
        private int grounded;
        /// <summary>
        /// Time before which Resettle does nothing; set 30 s ahead after a deferral.
        /// </summary>
        private float retryAt;
        /// <summary>
        /// With step 4, the grid spans 64 steps each way (129 by 129 offsets); only those within
        /// the 256 m circle are kept.
        /// </summary>
        private const float SearchReach = 256f;
        private const float SearchStep = 4f;
        private const float Clearance = 6f;
        private const float Slope = 0.8f;

        /// <summary>
        /// Process-wide tallies across all stalls, bumped once per move, removal or deferral.
        /// </summary>
        internal static int Moved;
        internal static int Removed;
        internal static int Deferred;

        /// <summary>
        /// Only the owner relocates; other peers follow through Tick. Leaves quietly while a search
        /// runs, before retryAt, or before the stall's own zone is loaded. A stall found dry is
        /// marked checked for good.
        /// </summary>
        private void Resettle()
        {
            if (resettling || Time.time < retryAt || !nview.IsOwner() ||
                ZNetScene.instance == null || ZoneSystem.instance == null)
            {
                return;
            }
            if (Encounter.Dry(transform.position, 0f))
            {
                checkedDry = true;
                return;
            }
            if (!ZoneSystem.instance.IsZoneLoaded(transform.position))
            {
                return;
            }
            resettling = true;
            StartCoroutine(Resettling());
        }

        private System.Collections.IEnumerator Resettling()
        {
            Vector3 here = transform.position;
            var spots = new List<Vector2>();
            // reach = ceil(256 / 4) = 64, so x and z run from -64 to 64.
            int reach = Mathf.CeilToInt(SearchReach / SearchStep);
            for (int x = -reach; x <= reach; x++)
                for (int z = -reach; z <= reach; z++)
                {
                    Vector2 o = new Vector2(x * SearchStep, z * SearchStep);
                    if (o.sqrMagnitude <= SearchReach * SearchReach) spots.Add(o);
                }
            // Sorting by distance makes the first spot that passes the nearest one.
            spots.Sort((a, b) => a.sqrMagnitude.CompareTo(b.sqrMagnitude));
            var land = new List<Vector3>();
            int unloaded = 0;
            int budget = 0;
            foreach (Vector2 o in spots)
            {
                Vector3 p = new Vector3(here.x + o.x, 0f, here.z + o.y);
                float lim;
                if (Encounter.LandFits(p, Clearance, Slope, out lim))
                {
                    // LandFits returns the ground height through lim, which becomes the
                    // candidate's y.
                    p.y = lim;
                    land.Add(p);
                }
                // Yields one frame every 400 candidates so the search is spread over frames.
                if (++budget % 400 == 0) yield return null;
            }
            // After yielding, the stall may be gone or owned by another peer; the flag is cleared
            // so a later tick can try again.
            if (this == null || nview == null || !nview.IsValid() || !nview.IsOwner())
            {
                resettling = false;
                yield break;
            }
            Vector3? to = null;
            bool cleared = false;
            // The first pass accepts only spots that are already free. The second allows spots
            // that are blocked by wild objects, and cleared records which pass succeeded. Spots in
            // unloaded zones are counted only in the first pass, so they are not counted twice.
            foreach (bool wild in new bool[] { false, true })
            {
                foreach (Vector3 p in land)
                {
                    if (!ZoneSystem.instance.IsZoneLoaded(p))
                    {
                        if (!wild) unloaded++;
                        continue;
                    }
                    if (Encounter.Free(p, Clearance, 0f, wild))
                    {
                        to = p;
                        cleared = wild;
                        break;
                    }
                    // budget continues from the land scan, so this yields every 200th increment of
                    // the shared count.
                    if (++budget % 200 == 0) yield return null;
                }
                if (to.HasValue) break;
            }
            resettling = false;
            if (this == null || nview == null || !nview.IsValid())
            {
                yield break;
            }
            if (!nview.IsOwner())
            {
                yield break;
            }
            if (!to.HasValue)
            {
                // Dry land exists but none of it is both loaded and free: try again in 30 s,
                // logging only the first time.
                if (land.Count > 0)
                {
                    retryAt = Time.time + 30f;
                    if (!toldWait)
                    {
                        Plugin.Log?.LogInfo(string.Format("[Рагн] стоянка под водой у {0:0},{1:0}: сухой земли " +
                            "рядом {2} точек, загруженной свободной нет ({3} в незагруженных зонах) - позже",
                            here.x, here.z, land.Count, unloaded));
                    }
                    toldWait = true;
                    Deferred++;
                    yield break;
                }
                // No dry flat land within 256 m at all: the stall is marked checked, its Tick is
                // cancelled, and it is destroyed through ZNetScene.
                checkedDry = true;
                Plugin.Log?.LogWarning(string.Format("[Рагн] стоянка под водой у {0:0},{1:0}, " +
                    "сухой ровной земли в {2:0} м нет - убрана", here.x, here.z, SearchReach));
                Removed++;
                CancelInvoke("Tick");
                ZNetScene.instance.Destroy(gameObject);
                yield break;
            }
            checkedDry = true;
            // Wild objects are cleared only when the second pass found the spot, within 8 m
            // (Clearance + 2); the count is logged.
            int trees = cleared ? Encounter.ClearWild(to.Value, Clearance + 2f) : 0;
            transform.position = to.Value;
            // The ZDO is moved as well as the transform so that other peers' Tick moves their
            // copies.
            nview.GetZDO().SetPosition(to.Value);
            Plugin.Log?.LogInfo(string.Format("[Рагн] стоянка под водой у {0:0},{1:0} перенесена на сушу: {2:0},{3:0} ({4:0} м){5}",
                here.x, here.z, to.Value.x, to.Value.z, Utils.DistanceXZ(here, to.Value),
                cleared ? ", убрано деревьев и камней " + trees : ""));
            Moved++;
        }

        /// <summary>
        /// Low-priority postfix on ZNetScene.Awake. The template is built only while prefab is
        /// null, but Content.Prefab is called on every run. Any exception is logged, and prefab
        /// stays null if the failure came before it was set.
        /// </summary>
        [HarmonyLib.HarmonyPatch(typeof(ZNetScene), "Awake")]
        private static class RegisterPrefab
        {
            [HarmonyLib.HarmonyPriority(HarmonyLib.Priority.Low)]
            private static void Postfix(ZNetScene __instance)
            {
                try
                {
                    if (prefab == null)
                    {
                        GameObject hal = __instance.GetPrefab("Haldor");
                        if (hal == null)
                        {
                            Plugin.Log?.LogWarning("[Рагн] нет префаба Haldor - стоянок не будет");
                            return;
                        }
                        if (shelf == null)
                        {
                            GameObject parent = new GameObject("PoV_Merchant_Templates");
                            // Under this inactive parent, the clone's components, including the
                            // RagnStall added below, do not wake while it sits on the shelf.
                            parent.SetActive(false);
                            UnityEngine.Object.DontDestroyOnLoad(parent);
                            shelf = parent.transform;
                        }
                        GameObject p = UnityEngine.Object.Instantiate(hal, shelf, false);
                        p.name = PrefabId;
                        Trader t = p.GetComponent<Trader>();
                        if (t != null)
                        {
                            t.m_name = Name;
                            // The cloned trader keeps its model and behaviour, but its stock, item
                            // uses and conditional talk are emptied.
                            t.m_items = new List<Trader.TradeItem>();
                            t.m_useItems = new List<Trader.TraderUseItem>();
                            t.m_randomTalkConditionals = new List<Trader.ConditionalDialog>();
                        }
                        p.AddComponent<RagnStall>();
                        RagnModel.Dress(p);
                        prefab = p;
                    }
                    Content.Prefab(prefab);
                }
                catch (Exception e)
                {
                    Plugin.Log?.LogWarning("[Рагн] префаб: " + e.Message);
                }
            }
        }

        [HarmonyLib.HarmonyPatch(typeof(Trader), "GetHoverText")]
        private static class Hover
        {
            /// <summary>
            /// For stalls only, the hover text becomes name, level, a short description and a use
            /// prompt; Localize resolves $KEY_Use to the bound key.
            /// </summary>
            private static void Postfix(Trader __instance, ref string __result)
            {
                RagnStall s = __instance != null ?
                    __instance.GetComponent<RagnStall>() : null;
                if (s == null)
                {
                    return;
                }
                __result = Localization.instance.Localize(
                    Name + "  <color=#9A9A9A>" + string.Format(L.Id("enc.level", "Level {0}"), s.Level) + "</color>" +
                    "\n<color=#c9dca8>" + L.Id("enc.ragn.what", "Random equipment of a chosen kind") + "</color>" +
                    "\n[<color=yellow><b>$KEY_Use</b></color>] " + L.Id("enc.ragn.use", "Gamble"));
            }
        }

        [HarmonyLib.HarmonyPatch(typeof(Trader), "GetHoverName")]
        private static class HoverName
        {
            private static void Postfix(Trader __instance, ref string __result)
            {
                // Other traders keep their own hover name.
                if (__instance != null &&
                    __instance.GetComponent<RagnStall>() != null)
                {
                    __result = Name;
                }
            }
        }

        [HarmonyLib.HarmonyPatch(typeof(ZoneSystem), "PlaceZoneCtrl")]
        private static class Place
        {
            /// <summary>
            /// Acts only in Full and Ghost spawn modes. Zones are grouped into cell by cell blocks,
            /// and each block gets a Random seeded from the world seed and the block coordinates.
            /// That Random rolls once against "ragn.chance", then picks one zone in the block.
            /// Every zone in the block rebuilds the same sequence, so they agree on which zone, if
            /// any, gets the stall.
            /// </summary>
            private static void Postfix(Vector2s zoneID, Vector3 zoneCenterPos,
                ZoneSystem.SpawnMode mode, List<GameObject> spawnedObjects)
            {
                switch (mode)
                {
                    case ZoneSystem.SpawnMode.Full:
                    case ZoneSystem.SpawnMode.Ghost:
                        break;
                    default:
                        return;
                }
                WorldGenerator world = WorldGenerator.instance;
                if (world == null || prefab == null)
                {
                    return;
                }
                try
                {
                    // Cell size from "ragn.cell", rounded and at least 1.
                    int cell = Mathf.Max(1, Mathf.RoundToInt(Tunables.Of("ragn.cell")));
                    int cx = FloorDiv(zoneID.x, cell), cy = FloorDiv(zoneID.y, cell);
                    System.Random rng = new System.Random(world.GetSeed()
                        ^ (cx * 73856093) ^ (cy * 19349663) ^ 0x7A6E1);
                    if (rng.NextDouble() >= Tunables.Of("ragn.chance"))
                    {
                        return;
                    }
                    // Example: cell 3 and zone (-1, 4) give block (-1, 1), which covers x -3..-1
                    // and y 3..5. Draws of 2 and 1 select zone (-1, 4), which matches, so
                    // placement goes on.
                    if (zoneID.x != cx * cell + rng.Next(cell) || zoneID.y != cy * cell + rng.Next(cell))
                    {
                        return;
                    }
                    Vector3? spot = Encounter.Ground(zoneCenterPos, 24f, Clearance, 12, rng, Slope, 0f, false);
                    if (!spot.HasValue)
                    {
                        return;
                    }
                    Heightmap.Biome biome = world.GetBiome(spot.Value);
                    // A spot whose biome is None or Ocean gets no stall.
                    if (biome == Heightmap.Biome.None || biome == Heightmap.Biome.Ocean)
                    {
                        return;
                    }
                    // Ghost-mode spawns are wrapped in ghost init and handed back through
                    // spawnedObjects.
                    if (mode == ZoneSystem.SpawnMode.Ghost)
                    {
                        ZNetView.StartGhostInit();
                    }
                    GameObject o = UnityEngine.Object.Instantiate(prefab, spot.Value,
                        Quaternion.Euler(0f, (float)rng.NextDouble() * 360f, 0f));
                    o.GetComponent<RagnStall>()?.Setup();
                    if (mode == ZoneSystem.SpawnMode.Ghost)
                    {
                        spawnedObjects.Add(o);
                        ZNetView.FinishGhostInit();
                    }
                    Plugin.Log?.LogInfo(string.Format("[Рагн] стоянка в зоне {0},{1} ({2})", zoneID.x, zoneID.y, biome));
                }
                catch (Exception e)
                {
                    Plugin.Log?.LogWarning("[Рагн] размещение: " + e.Message);
                }
            }
        }

        /// <summary>
        /// Integer division rounded toward negative infinity, for positive b. Examples: -1 / 3
        /// gives -((1 + 2) / 3) = -1, and -4 / 3 gives -((4 + 2) / 3) = -2, so -3..-1 share one
        /// block.
        /// </summary>
        private static int FloorDiv(int a, int b)
        {
            return a >= 0 ? a / b : -((-a + b - 1) / b);
        }

        /// <summary>
        /// Returns null until the template exists or when the clone lacks the component.
        /// </summary>
        public static RagnStall SpawnAt(Vector3 at, float yaw)
        {
            if (prefab == null)
            {
                return null;
            }
            RagnStall s = UnityEngine.Object.Instantiate(prefab, at, Quaternion.Euler(0f, yaw, 0f))
                .GetComponent<RagnStall>();
            if (s != null)
            {
                s.Setup();
            }
            return s;
        }

        /// <summary>
        /// Runs only on the owner right after instantiation. Level and Id are called with their
        /// results discarded.
        /// </summary>
        public void Setup()
        {
            if (nview == null || !nview.IsOwner())
            {
                return;
            }
            Encounter.Level(nview);
            Encounter.Id(nview);
        }

        /// <summary>
        /// Holds every stall that passed Awake's ZDO check, until it is destroyed.
        /// </summary>
        public static readonly List<RagnStall> All = new List<RagnStall>();
        /// <summary>
        /// Pieces built from the layout in Awake, each passed through Settle.
        /// </summary>
        private readonly List<GameObject> decor = new List<GameObject>();
    }
}
