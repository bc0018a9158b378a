/*
 * Holds the tunables and the shared server-side state of room-map runs, and hooks them into the
 * game. When ZNetScene wakes, a hidden, persistent networked template carrying a HallMapRun is
 * built once and registered, and ServerLaunch is handed to HallMapApi. From then on every ZNet
 * update drives ServerWatch, and each Game.Start wires the leave, loot and secret-loot hooks. Two
 * prefixes keep objects that sit at or above a height of 3000 and carry the live mark from being
 * snapped to the ground or run through static physics.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree.Encounters.HallMaps
{
    // Authored runs - a built dungeon of full rooms instead of the
    // oath cycle.
    public partial class HallMapRun : MonoBehaviour
    {
        // Tunables: whether the gates open a map instead of the oath cycle
        // (halls.maps), the stand-in rooms of the runtime (hmap.standins)
        // and the budgets of the build, the fights and the view.
        internal static readonly Tunables.Knob[] Knobs = new[]
        {
            new Tunables.Knob("halls.maps", Stat.ItemQuantityPct,
                "Halls: the gates lead to the room maps (book, board, map, launch) instead of the oath cycle (1 on, 0 the old halls)", 1f, false, ""),
            new Tunables.Knob("hmap.standins", Stat.ItemQuantityPct,
                "Halls room maps: build the runtime's stand-in rooms even where composed layouts exist (1 on)", 0f, false, ""),
            new Tunables.Knob("hmap.max-cells", Stat.ItemQuantityPct,
                "Halls room maps: cells a dungeon may have at most (the build budget)", 40f),
            new Tunables.Knob("hmap.room-mobs", Stat.ItemQuantityPct,
                "Halls room maps: enemies of a fight room for one player in all, reinforcements included (party scaling on top)", 28f),
            new Tunables.Knob("hmap.first-wave", Stat.ItemQuantityPct,
                "Halls room maps: enemies alive at once in a room for one player - the first wave, kept up by reinforcements (party scaling on top)", 18f),
            new Tunables.Knob("hmap.cap", Stat.ItemQuantityPct,
                "Halls room maps: live enemies of a room at most at a time (any party)", 32f),
            new Tunables.Knob("hmap.mono-kin", Stat.ItemQuantityPct,
                "Halls room maps: rune kin of one monolith trial in the Hall of Three Monoliths (party scales it)", 5f),
            new Tunables.Knob("hmap.blight-unique", Stat.ItemQuantityPct,
                "Halls room maps: chance of a «corrupted» unique in each chest of the Blighted Hall", 0.2f),
            new Tunables.Knob("hmap.elites", Stat.ItemQuantityPct,
                "Halls room maps: elites in a fight room (the map's racks affix adds its own)", 2f, false, ""),
            new Tunables.Knob("hmap.build-ms", Stat.ItemQuantityPct,
                "Halls room maps: milliseconds of building per frame (the dungeon goes up over frames)", 6f, false, "ms"),
            new Tunables.Knob("hmap.view", Stat.ItemQuantityPct,
                "Halls room maps: cells farther than this from the player are switched off (geometry, lights, fx)", 150f, false, "m"),
            new Tunables.Knob("hmap.ballista-fold", Stat.ItemQuantityPct,
                "Halls room maps: a construct (ballista) in a cleared room the party has left is taken down (1 on, 0 off)", 1f, false, ""),
            new Tunables.Knob("hmap.shadows", Stat.ItemQuantityPct,
                "Halls room maps: how many of a cell's lights keep their shadows (the strongest; 99 = all; hmapperf 10.11: two take a fight in a room from 23-25 ms to 18 ms a frame)", 2f),
            new Tunables.Knob("hmap.batch", Stat.ItemQuantityPct,
                "Halls room maps: each built cell's decoration static-batched (1 on, 0 off; hmapperf 04.11: batching cost frame time - 13.8 -> 24.9 ms in a fight - so off)", 0f, false, ""),
            new Tunables.Knob("hmap.light-cull", Stat.ItemQuantityPct,
                "Halls room maps: lights, particles and sounds only in the player's cell and the cells next to it (1 on, 0 off)", 1f, false, ""),
            new Tunables.Knob("hmap.lobby-idle", Stat.ItemQuantityPct,
                "Halls room maps: seconds an empty lobby waits before it closes", 900f, false, "s"),
            new Tunables.Knob("hmap.run-idle", Stat.ItemQuantityPct,
                "Halls room maps: seconds a started run waits with none of its living members online before it fails and frees the halls", 900f, false, "s")
        };

        static readonly string[] CellKeys =
        {
            "st", "ids", "plan", "sp", "pt", "ch", "chm", "rk", "rkm", "vn", "vnm", "vh",
            "brk", "brkm", "urn", "urnm", "fg", "fgm", "mn", "mnm", "boss", "wave", "pm", "pre"
        };

        public static readonly List<HallMapRun> Runs = new List<HallMapRun>();

        // ---- server: who died / left ----------------------------------------

        static readonly HashSet<string> endedSent = new HashSet<string>();
        /// <summary>
        /// Static, so these sets and maps are shared by every run in the process and outlive any
        /// single run object.
        /// </summary>
        private static readonly HashSet<string> downSent = new HashSet<string>();
        private static readonly Dictionary<string, float> staleSince = new Dictionary<string, float>();
        private static readonly Dictionary<ZDOID, double> serverGridSeen = new Dictionary<ZDOID, double>();
        /// <summary>
        /// Vector3 keys compare exactly, component by component, so a lookup finds an entry only
        /// with the very same position it was stored under.
        /// </summary>
        private static readonly Dictionary<Vector3, GameObject> Kept = new Dictionary<Vector3, GameObject>();
        private static readonly string[] breakables = { "=prop-break-barrel", "=prop-break-crate", "=prop-break-basket" };
        internal static readonly string[] RackShows = { "SwordIron", "AxeIron", "MaceIron", "AtgeirIron", "SpearBronze", "Battleaxe", "SwordSilver", "KnifeSilver" };
        internal static readonly Vector3 ArenaExitBeside = new Vector3(4.5f, 0f, 0f);
        private static readonly List<Collider> veils = new List<Collider>();
        private static readonly Dictionary<Collider, Vector3> veilInside = new Dictionary<Collider, Vector3>();
        /// <summary>
        /// Starts at -1, which as a layer mask selects every layer.
        /// </summary>
        private static int floorMask = -1;
        /// <summary>
        /// Pairs listed by ascending number.
        /// </summary>
        private static readonly (int, string)[] Alloys =
        {
            (1, "Copper"), (19, "Bronze"), (43, "Iron"), (77, "Silver"), (97, "BlackMetal"), (181, "FlametalNew")
        };
        internal static readonly string[] Traders = { "Haldor", "Hildir", "BogWitch" };
        internal static readonly Vector3 PortalSpot = new Vector3(0f, 0f, 3f);
        internal static readonly Vector3 BackSpot = new Vector3(0f, 0f, -12f);
        private static int solidMask = -1;

        [HarmonyPatch(typeof(ZNetScene), "Awake")]
        static class RegisterPrefab
        {
            static void Postfix()
            {
                try
                {
                    // ZNetScene.Awake runs again on every world load, but the template is built
                    // only the first time, while Content.Prefab and the ServerLaunch hook below
                    // are repeated on each load.
                    if (prefab == null)
                    {
                        if (shelf == null)
                        {
                            var holder = new GameObject("PoV_HallMapRun_Templates");
                            // The holder is inactive, so components added under it get no Awake.
                            // The template's ZNetView therefore never creates or registers a ZDO
                            // of its own.
                            holder.SetActive(false);
                            // Keeps the holder, and with it the static prefab reference, alive
                            // across scene changes.
                            UnityEngine.Object.DontDestroyOnLoad(holder);
                            shelf = holder.transform;
                        }
                        var go = new GameObject(PrefabId);
                        go.transform.SetParent(shelf, false);
                        var nv = go.AddComponent<ZNetView>();
                        // Persistent makes the object's ZDO save with the world, and distant flags
                        // it for syncing beyond the normal zone range.
                        nv.m_persistent = true;
                        nv.m_type = ZDO.ObjectType.Default;
                        nv.m_distant = true;
                        go.AddComponent<HallMapRun>();
                        prefab = go;
                    }
                    Content.Prefab(prefab);
                    HallMapApi.ServerLaunch = ServerLaunch;
                }
                catch (Exception e) { Plugin.Log?.LogWarning("[Halls/maps] run prefab: " + e.Message); }
            }
        }

        [HarmonyPatch(typeof(ZNet), "Update")]
        static class Watch
        {
            static void Postfix()
            {
                // A throw here is caught so it cannot escape into ZNet.Update, which runs every
                // frame, and is reported through LogOnce.
                try { ServerWatch(); }
                catch (Exception e) { LogOnce.Say("[Halls/maps]", "server watch: " + e.Message, true); }
            }
        }

        [HarmonyPatch(typeof(Game), "Start")]
        static class LeaveOnGame
        {
            /// <summary>
            /// Runs on every Game.Start, so leave handling is set up again for each session.
            /// </summary>
            static void Postfix() { RegisterLeave(); }
        }

        // a cell's addons: the lights with their fills, the particles, the
        // sources
        sealed class CellFx
        {
            /// <summary>
            /// A cell's effects count as switched on from the moment it is built.
            /// </summary>
            public bool On = true;
            public readonly List<Light> Lights = new List<Light>();
            public readonly List<GameObject> Fills = new List<GameObject>();
            public readonly List<ParticleSystem> Ps = new List<ParticleSystem>();
            public readonly List<AudioSource> Au = new List<AudioSource>();
        }

        [HarmonyPatch(typeof(Game), "Start")]
        static class OnGameLoot
        {
            static void Postfix() { HookLoot(); }
        }

        // objects placed high above the world that carry the live mark are
        // neither snapped to the ground nor left to fall
        [HarmonyPatch(typeof(SnapToGround), "Snap")]
        static class NoSnap
        {
            /// <summary>
            /// Returning false skips the original Snap. That happens only when the object is at or
            /// above 3000 and its ZDO has a non-empty pt.hmap.live string. For example, y = 3200
            /// with a live mark skips the snap, while y = 2999, a missing ZNetView or ZDO, or an
            /// empty mark all let Snap run.
            /// </summary>
            static bool Prefix(SnapToGround __instance)
            {
                if (__instance.transform.position.y < 3000f) return true;
                var z = __instance.GetComponent<ZNetView>()?.GetZDO();
                return z == null || z.GetString("pt.hmap.live", "").Length == 0;
            }
        }

        [HarmonyPatch(typeof(StaticPhysics), "SUpdate")]
        static class NoFall
        {
            /// <summary>
            /// Uses the same test as NoSnap, so a marked object high up is left out of static
            /// physics and does not fall.
            /// </summary>
            static bool Prefix(StaticPhysics __instance)
            {
                if (__instance.transform.position.y < 3000f) return true;
                var z = __instance.GetComponent<ZNetView>()?.GetZDO();
                return z == null || z.GetString("pt.hmap.live", "").Length == 0;
            }
        }

        [HarmonyPatch(typeof(Game), "Start")]
        static class OnGameSecret
        {
            /// <summary>
            /// Three separate Game.Start postfixes each wire one hook, so every one of them runs on
            /// each game start.
            /// </summary>
            static void Postfix() { HookSecretLoot(); }
        }

        // ---- the FxList kinds ------------------------------------------------

        public enum FxKind { Message, Mark, Rock, Mine, Cleared, Sealed }

        internal sealed class Affx
        {
            /// <summary>
            /// Each value starts at 0, so an affix that is never set adds nothing.
            /// </summary>
            public float Racks, Elites, ChestQty, Health, Rarity, Damage, Veins, Rockfall, ExtraGear, Undead, Gold, Mines;
        }

        sealed class Pending
        {
            public double At;
            public string Id;
            public Vector3 Pos;
            public int Cell, Role, Native;
            /// <summary>
            /// Slot starts at -1 while the other ints start at 0, which tells an unset slot apart
            /// from slot 0.
            /// </summary>
            public int Slot = -1;
        }

        /// <summary>
        /// These enums take their values 0, 1, 2 and so on from their order, so reordering or
        /// inserting a member shifts the number of every later member wherever such a number is
        /// cast or stored.
        /// </summary>
        public enum Act { Enter, Died, Quit, Open, Take, Break, Hit, Urn, Forge, Altar, Mine, Back }
        public enum Src { Chest, Rack, Vein, Urn, Breakable, Forge }
        public enum Dest { Entry, ArenaSafe, Lobby, Here }
    }
}
