using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree;

/// <summary>
/// Every object buffs and maps walk in the world, kept live as the game creates and
/// destroys them, instead of searching the scene for them every pass.
/// </summary>
public static class Registry
{
    // How many dead entries a list may hold before it is swept: a chunk falling out of
    // range destroys its objects, and with them the entries, without anything saying so.
    private const int SweepAt = 512;

    private static float nextSweep;
    private static int sweep;

    public static readonly List<Container> Chests = new List<Container>();
    public static readonly List<Fireplace> Fires = new List<Fireplace>();
    public static readonly List<Door> Doors = new List<Door>();
    public static readonly List<Pickable> Pickables = new List<Pickable>();
    public static readonly List<ItemDrop> Drops = new List<ItemDrop>();
    public static readonly List<WearNTear> Pieces = new List<WearNTear>();
    public static readonly List<DungeonGenerator> Dungeons = new List<DungeonGenerator>();
    public static readonly List<TombStone> Graves = new List<TombStone>();
    public static readonly List<SpawnArea> SpawnAreas = new List<SpawnArea>();
    public static readonly List<CreatureSpawner> Spawners = new List<CreatureSpawner>();
    public static readonly List<Beehive> Hives = new List<Beehive>();
    public static readonly List<MineRock5> Veins = new List<MineRock5>();
    public static readonly List<MineRock> Rocks = new List<MineRock>();
    public static readonly List<Bed> Beds = new List<Bed>();
    public static readonly List<CraftingStation> Stations = new List<CraftingStation>();

    // Trees, logs and everything breakable, with ore deposits kept apart as well.
    public static readonly List<TreeBase> Trees = new List<TreeBase>();
    public static readonly List<TreeLog> TreeLogs = new List<TreeLog>();
    public static readonly List<Destructible> Destructibles = new List<Destructible>();
    public static readonly List<Destructible> OreDeposits = new List<Destructible>();

    /// <summary>
    /// Each counter starts at the sweep threshold and is handed by reference to
    /// ObjectIndexMaintenance on every add and prune; the same starting value is restored when a
    /// scene ends.
    /// </summary>
    private static int nChests = SweepAt, nFires = SweepAt, nDoors = SweepAt,
        nPick = SweepAt, nDrops = SweepAt, nPieces = SweepAt, nDng = SweepAt,
        nGraves = SweepAt, nAreas = SweepAt, nSpawners = SweepAt, nHives = SweepAt,
        nVeins = SweepAt, nRocks = SweepAt, nBeds = SweepAt, nStations = SweepAt,
        nTrees = SweepAt, nTreeLogs = SweepAt,
        nDestructibles = SweepAt, nOreDeposits = SweepAt;

    /// <summary>
    /// The living entries of a list, copied into a buffer the caller keeps. Dead entries
    /// found on the way are dropped from the list itself.
    /// </summary>
    public static List<T> Live<T>(List<T> all, List<T> buf) where T : Component
    {
        // The buffer is cleared first, so the caller may reuse one list across calls without stale
        // entries carrying over.
        buf.Clear();
        int dead = 0;
        for (int i = 0; i < all.Count; i++)
        {
            T item = all[i];
            // Unity's == on a Component is true for a destroyed object as well as a real null,
            // which is how dead entries are detected here.
            if (item == null)
            {
                dead++;
            }
            else
            {
                buf.Add(item);
            }
        }
        // RemoveAll runs only when a dead entry was actually seen, so a list with none is walked
        // once and never rewritten.
        if (dead > 0)
        {
            all.RemoveAll(c => c == null);
        }
        return buf;
    }

    /// <summary>
    /// The living entries of a list within a range of a point, copied into a buffer the
    /// caller keeps. Dead entries found on the way are dropped from the list itself.
    /// </summary>
    public static List<T> Near<T>(List<T> all, List<T> buf, Vector3 around, float range) where T : Component
    {
        buf.Clear();
        // Distances are compared squared to avoid a square root per entry; a range of 10 compares
        // against 100.
        float rangeSq = range * range;
        bool anyDead = false;
        for (int i = 0; i < all.Count; i++)
        {
            T item = all[i];
            if (item == null)
            {
                anyDead = true;
            }
            else if ((item.transform.position - around).sqrMagnitude <= rangeSq)
            {
                buf.Add(item);
            }
        }
        // The buffer holds only living entries, so dropping the dead from the source list
        // afterwards leaves the result untouched.
        if (anyDead)
        {
            all.RemoveAll(c => c == null);
        }
        return buf;
    }

    [HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.OnDestroy))]
    private static class Scene_End
    {
        // A scene unloading takes every object with it without destroying anyone, so
        // nothing else would clear these.
        private static void Postfix()
        {
            Chests.Clear();
            Fires.Clear();
            Doors.Clear();
            Pickables.Clear();
            Drops.Clear();
            Pieces.Clear();
            Dungeons.Clear();
            Graves.Clear();
            SpawnAreas.Clear();
            Spawners.Clear();
            Hives.Clear();
            Veins.Clear();
            Rocks.Clear();
            Beds.Clear();
            Stations.Clear();
            Trees.Clear();
            TreeLogs.Clear();
            Destructibles.Clear();
            OreDeposits.Clear();
            // The counters go back to their starting value along with the lists, so a new scene
            // starts from the same state as the first one.
            nOreDeposits = nDestructibles = nTreeLogs = nTrees = nStations = nBeds = nRocks = nVeins = SweepAt;
            nHives = nSpawners = nAreas = nGraves = nDng = nPieces = nDrops = nPick = nDoors = nFires = nChests = SweepAt;
            // A zero next-sweep time lets the first Tick after a new scene sweep at once instead
            // of waiting out the old schedule.
            nextSweep = 0f;
            // Setting the cycle back to zero makes the next sweep start at the first list again.
            sweep = 0;
        }
    }

    // The object's own moment of being created, instead of a pass over every object in
    // the world once a second.
    [HarmonyPatch(typeof(Container), nameof(Container.Awake))]
    private static class Container_Awake
    {
        private static void Postfix(Container __instance) => Add(Chests, ref nChests, __instance);
    }

    [HarmonyPatch(typeof(Fireplace), nameof(Fireplace.Awake))]
    private static class Fireplace_Awake
    {
        private static void Postfix(Fireplace __instance) => Add(Fires, ref nFires, __instance);
    }

    [HarmonyPatch(typeof(Door), nameof(Door.Awake))]
    private static class Door_Awake
    {
        private static void Postfix(Door __instance) => Add(Doors, ref nDoors, __instance);
    }

    [HarmonyPatch(typeof(Pickable), nameof(Pickable.Awake))]
    private static class Pickable_Awake
    {
        private static void Postfix(Pickable __instance) => Add(Pickables, ref nPick, __instance);
    }

    [HarmonyPatch(typeof(MineRock5), nameof(MineRock5.Awake))]
    private static class MineRock5_Awake
    {
        private static void Postfix(MineRock5 __instance) => Add(Veins, ref nVeins, __instance);
    }

    /// <summary>
    /// Rocks are taken at Start rather than Awake, as are crafting stations below.
    /// </summary>
    [HarmonyPatch(typeof(MineRock), nameof(MineRock.Start))]
    private static class MineRock_Start
    {
        private static void Postfix(MineRock __instance) => Add(Rocks, ref nRocks, __instance);
    }

    [HarmonyPatch(typeof(Beehive), nameof(Beehive.Awake))]
    private static class Beehive_Awake
    {
        private static void Postfix(Beehive __instance) => Add(Hives, ref nHives, __instance);
    }

    [HarmonyPatch(typeof(Bed), nameof(Bed.Awake))]
    private static class Bed_Awake
    {
        private static void Postfix(Bed __instance) => Add(Beds, ref nBeds, __instance);
    }

    [HarmonyPatch(typeof(CraftingStation), nameof(CraftingStation.Start))]
    private static class Station_Awake
    {
        private static void Postfix(CraftingStation __instance) => Add(Stations, ref nStations, __instance);
    }

    [HarmonyPatch(typeof(TreeBase), nameof(TreeBase.Awake))]
    private static class Tree_Awake
    {
        private static void Postfix(TreeBase __instance) => Add(Trees, ref nTrees, __instance);
    }

    [HarmonyPatch(typeof(TreeLog), nameof(TreeLog.Awake))]
    private static class TreeLog_Awake
    {
        private static void Postfix(TreeLog __instance) => Add(TreeLogs, ref nTreeLogs, __instance);
    }

    // Every breakable is kept, and the ore deposits among them are picked out as they wake.
    [HarmonyPatch(typeof(Destructible), nameof(Destructible.Awake))]
    private static class Destructible_Awake
    {
        private static void Postfix(Destructible __instance)
        {
            Add(Destructibles, ref nDestructibles, __instance);
            // An ore deposit goes into both lists, so it sits in Destructibles as well as
            // OreDeposits.
            if (MapSight.IsOreDeposit(__instance))
            {
                Add(OreDeposits, ref nOreDeposits, __instance);
            }
        }
    }

    [HarmonyPatch(typeof(ItemDrop), nameof(ItemDrop.Awake))]
    private static class ItemDrop_Awake
    {
        private static void Postfix(ItemDrop __instance) => Add(Drops, ref nDrops, __instance);
    }

    [HarmonyPatch(typeof(WearNTear), nameof(WearNTear.Awake))]
    private static class WearNTear_Awake
    {
        private static void Postfix(WearNTear __instance) => Add(Pieces, ref nPieces, __instance);
    }

    [HarmonyPatch(typeof(TombStone), nameof(TombStone.Awake))]
    private static class TombStone_Awake
    {
        private static void Postfix(TombStone __instance) => Add(Graves, ref nGraves, __instance);
    }

    [HarmonyPatch(typeof(DungeonGenerator), nameof(DungeonGenerator.Awake))]
    private static class DungeonGenerator_Awake
    {
        private static void Postfix(DungeonGenerator __instance) => Add(Dungeons, ref nDng, __instance);
    }

    [HarmonyPatch(typeof(SpawnArea), nameof(SpawnArea.Awake))]
    private static class SpawnArea_Awake
    {
        private static void Postfix(SpawnArea __instance) => Add(SpawnAreas, ref nAreas, __instance);
    }

    [HarmonyPatch(typeof(CreatureSpawner), nameof(CreatureSpawner.Awake))]
    private static class CreatureSpawner_Awake
    {
        private static void Postfix(CreatureSpawner __instance) => Add(Spawners, ref nSpawners, __instance);
    }

    private static void Add<T>(List<T> list, ref int due, T item) where T : Component
    {
        // A destroyed or missing instance is never recorded, so every list begins with live
        // entries only.
        if (item == null)
        {
            return;
        }
        ObjectIndexMaintenance.Add(list, ref due, item, c => c == null);
    }

    /// <summary>
    /// An object the game destroyed on its own, falling out of range or its spot being
    /// cleared, leaves a dead entry behind and nothing announces it. This sweeps one of
    /// the lists once a second, slowly enough to cost nothing.
    /// </summary>
    public static void Tick()
    {
        // Unscaled time keeps sweeps running while the game is paused or time is slowed.
        if (Time.unscaledTime < nextSweep)
        {
            return;
        }
        nextSweep = Time.unscaledTime + 1f;

        // There are 19 lists, one per case from 0 to 18, so each list is swept once every 19
        // seconds; adding a list needs a new case and a larger divisor.
        switch (sweep++ % 19)
        {
            case 0: Prune(Chests, ref nChests); break;
            case 1: Prune(Fires, ref nFires); break;
            case 2: Prune(Doors, ref nDoors); break;
            case 3: Prune(Pickables, ref nPick); break;
            case 4: Prune(Drops, ref nDrops); break;
            case 5: Prune(Pieces, ref nPieces); break;
            case 6: Prune(Dungeons, ref nDng); break;
            case 7: Prune(Graves, ref nGraves); break;
            case 8: Prune(SpawnAreas, ref nAreas); break;
            case 9: Prune(Spawners, ref nSpawners); break;
            case 10: Prune(Hives, ref nHives); break;
            case 11: Prune(Veins, ref nVeins); break;
            case 12: Prune(Rocks, ref nRocks); break;
            case 13: Prune(Beds, ref nBeds); break;
            case 14: Prune(Stations, ref nStations); break;
            case 15: Prune(Trees, ref nTrees); break;
            case 16: Prune(TreeLogs, ref nTreeLogs); break;
            case 17: Prune(Destructibles, ref nDestructibles); break;
            case 18:
                // Setting the cycle to zero after the last list keeps the counter from climbing
                // without bound.
                Prune(OreDeposits, ref nOreDeposits);
                sweep = 0;
                break;
        }
    }

    private static void Prune<T>(List<T> list, ref int due) where T : Component
        => ObjectIndexMaintenance.Prune(list, ref due, c => c == null);

    /// <summary>How many records each list holds, and how many of them are dead.</summary>
    public static string Report()
    {
        int dead = 0;
        // Only these eleven lists are counted, so the dead total leaves out rocks, veins, beds,
        // stations, trees and the breakables.
        foreach (var all in new System.Collections.IEnumerable[]
        {
            Chests, Fires, Doors, Pickables, Drops, Pieces, Dungeons, SpawnAreas, Spawners, Graves, Hives
        })
        {
            foreach (object o in all)
            {
                // The cast back to Component is what brings in Unity's destroyed-object check;
                // comparing the plain object against null would miss destroyed entries.
                if ((Component)o == null)
                {
                    dead++;
                }
            }
        }
        return $"сундуки {Chests.Count}, костры {Fires.Count}, двери {Doors.Count}, ягоды {Pickables.Count}, "
             + $"предметы {Drops.Count}, постройки {Pieces.Count}, подземелья {Dungeons.Count}, "
             + $"спавнеры {SpawnAreas.Count + Spawners.Count}, могилы {Graves.Count}, ульи {Hives.Count}; из них мёртвых {dead}";
    }
}
