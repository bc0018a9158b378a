/*
 * Holds the run's tunable knobs, its enums and the static tables and masks that every hall map run
 * shares. Harmony postfixes hook the game. On ZNetScene.Awake a hidden template is built if none
 * exists yet; it carries a persistent network view and this component, it is registered through
 * Content.Prefab, and HallMapApi.ServerLaunch is pointed at ServerLaunch. On every ZNet.Update the
 * server watch runs, and on Game.Start the leave and loot hooks are registered. Runs and the
 * sent-sets are static, so all runs in the process share them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;
using PassiveTree.Encounters.Halls;
using PassiveTree.Encounters.Instances;
using PassiveTree.Events;
using PassiveTree.Host;
using PassiveTree.Json;
using PassiveTree.Level;
using PassiveTree.Loot;
using PassiveTree.Net;
using PassiveTree.Progression;
using PassiveTree.Stats;

namespace PassiveTree.Encounters.HallMaps
{
    public partial class HallMapRun : MonoBehaviour
    {
        /// <summary>
        /// Every knob uses Stat.ItemQuantityPct, and the number after the description is its
        /// default. Fractions are allowed: 0.20 for the blighted unique chance. The build-time,
        /// view-distance and lobby-idle knobs also pass false and a unit string (ms, m, s).
        /// </summary>
        internal static readonly Tunables.Knob[] Knobs = new Tunables.Knob[]
        {
            new("halls.maps", Stat.ItemQuantityPct, "Halls: the gates lead to the room maps (book, board, map, launch) instead of the oath cycle (1 on, 0 the old halls)", 1),
            new("hmap.standins", Stat.ItemQuantityPct, "Halls room maps: build the runtime's stand-in rooms even where composed layouts exist (1 on)", 0),
            new("hmap.max-cells", Stat.ItemQuantityPct, "Halls room maps: cells a dungeon may have at most (the build budget)", 40),
            new("hmap.room-mobs", Stat.ItemQuantityPct, "Halls room maps: enemies of a fight room for one player in all, reinforcements included (party scaling on top)", 28),
            new("hmap.first-wave", Stat.ItemQuantityPct, "Halls room maps: enemies alive at once in a room for one player - the first wave, kept up by reinforcements (party scaling on top)", 18),
            new("hmap.cap", Stat.ItemQuantityPct, "Halls room maps: live enemies of a room at most at a time (any party)", 32),
            new("hmap.mono-kin", Stat.ItemQuantityPct, "Halls room maps: rune kin of one monolith trial in the Hall of Three Monoliths (party scales it)", 5),
            new("hmap.blight-unique", Stat.ItemQuantityPct, "Halls room maps: chance of a «corrupted» unique in each chest of the Blighted Hall", 0.20f),
            new("hmap.elites", Stat.ItemQuantityPct, "Halls room maps: elites in a fight room (the map's racks affix adds its own)", 2),
            new("hmap.build-ms", Stat.ItemQuantityPct, "Halls room maps: milliseconds of building per frame (the dungeon goes up over frames)", 6, false, "ms"),
            new("hmap.view", Stat.ItemQuantityPct, "Halls room maps: cells farther than this from the player are switched off (geometry, lights, fx)", 150, false, "m"),
            new("hmap.ballista-fold", Stat.ItemQuantityPct, "Halls room maps: a construct (ballista) in a cleared room the party has left is taken down (1 on, 0 off)", 1),
            new("hmap.shadows", Stat.ItemQuantityPct, "Halls room maps: how many of a cell's lights keep their shadows (the strongest; 99 = all; hmapperf 10.11: two take a fight in a room from 23-25 ms to 18 ms a frame)", 2),
            new("hmap.batch", Stat.ItemQuantityPct, "Halls room maps: each built cell's decoration static-batched (1 on, 0 off; hmapperf 04.11: batching cost frame time - 13.8 -> 24.9 ms in a fight - so off)", 0),
            new("hmap.light-cull", Stat.ItemQuantityPct, "Halls room maps: lights, particles and sounds only in the player's cell and the cells next to it (1 on, 0 off)", 1),
            new("hmap.lobby-idle", Stat.ItemQuantityPct, "Halls room maps: seconds an empty lobby waits before it closes", 900, false, "s"),
        };

        public enum Src { Chest, Rack, Vein, Urn, Breakable, Forge }
        /// <summary>
        /// Explicit numbers keep each member's integer value fixed even if members are later
        /// reordered or inserted.
        /// </summary>
        public enum Dest { Entry = 0, ArenaSafe = 1, Lobby = 2 }
        public enum FxKind { Message = 0, Mark = 1, Rock = 2, Mine = 3, Cleared = 4, Sealed = 5 }

        /// <summary>
        /// Act spells out every value from 0 to 11 for the same reason, so new actions must take
        /// fresh numbers rather than shift the old ones.
        /// </summary>
        public enum Act
        {
            Enter = 0, Died = 1, Quit = 2, Open = 3, Take = 4, Break = 5, Hit = 6, Urn = 7,
            Forge = 8, Altar = 9, Mine = 10, Back = 11,
        }

        public static readonly List<HallMapRun> Runs = new();

        /// <summary>
        /// Needs both the player's id in Living and a position inside the grid. IsInGrid checks
        /// position only, so a player missing from Living but standing in the grid passes IsInGrid
        /// and fails this.
        /// </summary>
        private bool LivingInGrid(Player p) { return Living.Contains(p.GetPlayerID()) && InGrid(p.transform.position); }
        private bool IsInGrid(Player p) => InGrid(p.transform.position);

        private static readonly string[] CellKeys = { "st", "ids", "plan", "sp", "pt", "ch", "chm", "rk", "rkm", "vn", "vnm", "vh", "brk", "brkm", "urn", "urnm", "fg", "fgm", "mn", "mnm", "boss", "wave", "pm", "pre" };
        /// <summary>
        /// Being static, the ids added to these sets stay for the life of the process, across every
        /// run.
        /// </summary>
        private static readonly HashSet<string> endedSent = new();
        private static readonly HashSet<string> downSent = new();
        /// <summary>
        /// Formats with at most two decimals and a culture-invariant dot. For example, 3.14159
        /// gives "3.14" and 2 gives "2", whatever the machine's locale.
        /// </summary>
        internal static string Num(float v) { return v.ToString("0.##", CultureInfo.InvariantCulture); }
        private static readonly Dictionary<ZDOID, double> serverGridSeen = new();

        [HarmonyPatch(typeof(ZNetScene), "Awake")]
        private static class RegisterPrefab
        {
            private static void Postfix()
            {
                try
                {
                    // The template is built only on the first Awake. Later calls reuse it but
                    // still register it again and reassign the launch hook.
                    if (prefab == null)
                    {
                        if (shelf == null)
                        {
                            var host = new GameObject("PoV_HallMapRun_Templates");
                            host.SetActive(false); // an inactive parent keeps the parked template asleep
                            // DontDestroyOnLoad keeps the inactive holder, and so the template
                            // under it, alive across scene loads.
                            DontDestroyOnLoad(host); shelf = host.transform;
                        }
                        var made = new GameObject(PrefabId); made.transform.SetParent(shelf, false);
                        // A persistent view keeps the run's network object saved with the world.
                        var nview = made.AddComponent<ZNetView>(); nview.m_persistent = true;
                        nview.m_type = ZDO.ObjectType.Default; nview.m_distant = true;
                        made.AddComponent<HallMapRun>();
                        prefab = made;
                    }
                    Content.Prefab(prefab);
                    HallMapApi.ServerLaunch = ServerLaunch;
                }
                catch (Exception e) { Plugin.Log?.LogWarning("[Чертоги/карты] префаб забега: " + e.Message); }
            }
        }

        // the server's watch over the runs, on every network update
        [HarmonyPatch(typeof(ZNet), "Update")]
        private static class Watch
        {
            private static void Postfix()
            {
                // Catching here keeps a failing watch pass from throwing out of ZNet.Update, which
                // calls it on every network update.
                try { ServerWatch(); }
                catch (Exception e) { LogOnce.Say("[Чертоги/карты]", "наблюдение сервера: " + e.Message, true); }
            }
        }

        /// <summary>
        /// Groups one cell's lights, fill objects, particle systems and audio sources under a
        /// single On flag, which starts true.
        /// </summary>
        private sealed class CellFx
        {
            public bool On = true;
            public readonly List<Light> Lights = new();
            public readonly List<GameObject> Fills = new();
            public readonly List<ParticleSystem> Ps = new();
            public readonly List<AudioSource> Au = new();
        }
        /// <summary>
        /// Keyed by Vector3, so a lookup hits only on exactly equal coordinates.
        /// </summary>
        private static readonly Dictionary<Vector3, GameObject> Kept = new();
        private static readonly string[] breakables = { "=prop-break-barrel", "=prop-break-crate", "=prop-break-basket" };

        [HarmonyPatch(typeof(Game), "Start")]
        private static class LeaveOnGame
        {
            /// <summary>
            /// Harmony runs this postfix and OnGameLoot's as separate postfixes on the same
            /// Game.Start.
            /// </summary>
            private static void Postfix() { RegisterLeave(); }
        }

        internal static readonly string[] RackShows = { "SwordIron", "AxeIron", "MaceIron", "AtgeirIron", "SpearBronze", "Battleaxe", "SwordSilver", "KnifeSilver" };
        [HarmonyPatch(typeof(Game), "Start")]
        private static class OnGameLoot
        {
            private static void Postfix() { HookLoot(); }
        }

        internal sealed class Affx
        {
            /// <summary>
            /// All fields are floats and start at zero until set.
            /// </summary>
            public float Racks, Elites, ChestQty, Health, Rarity, Damage, Veins, Rockfall, ExtraGear, Undead, Gold, Mines;
        }

        /// <summary>
        /// An offset of 4.5 units along the x axis.
        /// </summary>
        internal static readonly Vector3 ArenaExitBeside = new(4.5f, 0f, 0f);

        private static readonly List<Collider> veils = new();
        /// <summary>
        /// Starts at -1, which as a layer mask has every bit set.
        /// </summary>
        private static int floorMask = -1;

        // the forge's metals, lightest first, each with the level from which it is offered
        private static readonly (int lv, string item)[] Alloys = {
            (1, "Copper"), (19, "Bronze"), (43, "Iron"), (77, "Silver"),
            (97, "BlackMetal"), (181, "FlametalNew"),
        };
        /// <summary>
        /// Like floorMask, starts at -1 with every layer bit set.
        /// </summary>
        private static int solidMask = -1;

        private sealed class Pending
        {
            public double At;
            public string Id;
            public Vector3 Pos;
            /// <summary>
            /// Slot starts at -1, while Cell, Role and Native start at 0. At is a double, and Id is
            /// null until set.
            /// </summary>
            public int Cell, Role, Native, Slot = -1;
        }
    }
}
