/*
 * Dev console commands for the treasure-map and halls encounters, each returning the text shown in
 * the console. Maps buries up to eight map chests on dry, unbuilt ground around the player, gives
 * the maps and a pickaxe, and teleports the player beside the first chest. Seek creates maps for
 * the current area level, reveals the whole world map and forces the dowsing shake. Keys hands out
 * every vault key and delegates placing an entrance to HallsEntranceKit. A Harmony postfix
 * registers all three with DevKits when the terminal starts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using PassiveTree.Encounters.Halls;
using UnityEngine;

namespace PassiveTree.Encounters
{
    /// <summary>
    /// Dev commands for the treasure-maps encounter (host or server admin only):
    /// «pt_maps [n]» - treasure maps with their chests buried around the player and the tool to dig them;
    /// «pt_seek [n]» - real maps in the bag, the whole world map open, to test seeking with the map in hand;
    /// «pt_keys [biome]» - the three keys and a halls entrance in front of the player, with its rooms.
    /// </summary>
    public static class EncounterKits
    {
        /// <summary>«pt_maps [n]» - the result text.</summary>
        public static string Maps(Player p, string[] args)
        {
            if (p == null || ZNet.instance == null || ObjectDB.instance == null) return "no character";
            if (!ZNet.instance.LocalPlayerIsAdminOrHost())
                return "only the server's admin or host can bury treasure";
            // The count defaults to 3 and is clamped to 1..8; a missing or non-numeric argument
            // gives the default.
            int n = args != null && args.Length > 0 && int.TryParse(args[0], out int a) ? Mathf.Clamp(a, 1, 8) : 3;
            System.Random rng = new System.Random(Environment.TickCount);
            float sea = ZoneSystem.instance.m_waterLevel;
            Vector3 at0 = p.transform.position;
            List<TreasureMaps.Record> made = new List<TreasureMaps.Record>();
            for (int m = 0; m < n; m++)
            {
                Vector3? spot = null;
                // Each map gets up to 30 tries to find ground; a map that finds none is skipped,
                // so fewer than n maps can come back.
                for (int t = 0; t < 30 && !spot.HasValue; t++)
                {
                    // Each map gets its own sector of the circle, plus -25..24 degrees of jitter
                    // (Next's upper bound is exclusive). With n = 3 the sectors are centred at 0,
                    // 120 and 240 degrees, and the distance is 25 to 45 m.
                    Vector3 dir = Quaternion.Euler(0f, m * 360f / n + rng.Next(-25, 25), 0f) * Vector3.forward;
                    Vector3 q = at0 + dir * (25f + (float)rng.NextDouble() * 20f);
                    // A spot must stand at least 0.5 m above the water level and have no building
                    // within 4 m.
                    if (ZoneSystem.instance.GetGroundHeight(q, out float gh) && gh >= sea + 0.5f && !TreasureMaps.BuiltOver(q, 4f))
                    {
                        q.y = gh;
                        spot = q;
                    }
                }
                if (!spot.HasValue) continue;
                // The id is 8 hex digits from one draw plus 4 from the low 16 bits of another, 12
                // characters in all.
                TreasureMaps.Record rec = TreasureMaps.ServerMakeAt(
                    ((uint)rng.Next()).ToString("x8") + ((uint)(rng.Next() & 0xffff)).ToString("x4"),
                    spot.Value, rng, null);
                if (rec == null) continue;
                ItemDrop.ItemData map = TreasureMaps.ItemFor(rec);
                if (map == null) continue;
                // When the inventory is full, the map is dropped just in front of the player at
                // chest height instead of being lost.
                if (!p.GetInventory().AddItem(map))
                    ItemDrop.DropItem(map, 1, p.transform.position + p.transform.forward + Vector3.up, Quaternion.identity);
                made.Add(rec);
            }
            if (made.Count == 0) return "no dry open ground around - stand on open land and try again";
            // The first pickaxe whose prefab exists, best listed first; the player only gets one
            // if they carry none of that same kind.
            string pickaxe = new[] { "PickaxeBlackMetal", "PickaxeIron", "PickaxeBronze", "PickaxeAntler" }
                .FirstOrDefault(x => ObjectDB.instance.GetItemPrefab(x) != null);
            if (pickaxe != null &&
                p.GetInventory().CountItems(ObjectDB.instance.GetItemPrefab(pickaxe).GetComponent<ItemDrop>().m_itemData.m_shared.m_name) == 0)
                KitTools.Item(p, pickaxe, 1, ItemRarity.Common);
            // The player is placed 5 m from the first chest, on the side they stood on, facing it.
            // If they stood on the chest's spot, the side defaults to behind it.
            Vector3 dug = made[0].Pos;
            Vector3 out0 = at0 - dug;
            out0.y = 0f;
            out0 = out0.sqrMagnitude < 0.01f ? Vector3.back : out0.normalized;
            Vector3 dug0 = dug + out0 * 5f;
            // The height is lifted 0.2 m above the ground when the ground is found; otherwise the
            // chest's own height is kept.
            if (ZoneSystem.instance.GetGroundHeight(dug0, out float h)) dug0.y = h + 0.2f;
            KitTools.Teleport(p, dug0, Quaternion.LookRotation(-out0));
            return $"{made.Count} treasure map(s), chests {string.Join(", ", made.Select(s => Mathf.RoundToInt(Vector3.Distance(at0, s.Pos)) + " m"))} from where you stood; " +
                   $"{pickaxe ?? "no pickaxe"}; you stand 5 m from the first cross - read the map, dig at the cross";
        }

        /// <summary>«pt_seek [n]» - the result text.</summary>
        public static string Seek(Player p, string[] args)
        {
            if (p == null || ZNet.instance == null || ObjectDB.instance == null || Minimap.instance == null) return "no character";
            if (!ZNet.instance.LocalPlayerIsAdminOrHost())
                return "only the server's admin or host can make maps";
            // The count defaults to 2 and is clamped to 1..5.
            int n = args != null && args.Length > 0 && int.TryParse(args[0], out int a) ? Mathf.Clamp(a, 1, 5) : 2;
            // Every map is made for the level of the area the player stands in, at the player's
            // position.
            int level = Encounter.LevelAt(p.transform.position);
            int made = 0;
            System.Random rng = new System.Random(Environment.TickCount);
            for (int m = 0; m < n; m++)
            {
                ItemDrop.ItemData map = TreasureMaps.Make(level, p.transform.position, rng);
                if (map == null) continue;
                if (!p.GetInventory().AddItem(map))
                    ItemDrop.DropItem(map, 1, p.transform.position + p.transform.forward + Vector3.up, Quaternion.identity);
                made++;
            }
            if (made == 0) return "no map could be made here";
            // Revealing the whole map and setting the static ShakeAlways flag let a map be laid
            // and dowsed at once; this method does not reset the flag.
            Minimap.instance.ExploreAll();
            TreasureMapDowseFx.ShakeAlways = true;
            Minimap.instance.SetMapMode(Minimap.MapMode.Large);
            return $"{made} treasure map(s) of level {level} in the bag, the whole world map shown. Click a map in the strip at the left to lay its paper, " +
                   $"drag it and size it with the wheel to the land it shows: its cross pings within {TreasureMapDowse.Range:0} m of the treasure when the size fits, " +
                   $"and locks when held within {TreasureMapDowse.Exact:0} m. The map shakes here whatever the game's camera shake setting is ({(PlatformPrefs.GetInt("CameraShake", 1) == 1 ? "on" : "off")}).";
        }

        /// <summary>«pt_keys [biome]» - the result text.</summary>
        public static string Keys(Player p, string[] args)
        {
            if (p == null || ObjectDB.instance == null) return "no character";
            int made = 0;
            // Three of each key id are given, and made counts key kinds, not items.
            foreach (string key in HallsKeys.Ids)
            {
                KitTools.Item(p, key, 3, ItemRarity.Common);
                made++;
            }
            // The biome defaults to "forest" and is passed as the only argument to the entrance
            // command, whose text is appended.
            string biome = args != null && args.Length > 0 ? args[0] : "forest";
            string entrance = HallsEntranceKit.Run(p, new[] { biome });
            return $"{made} kinds of vault keys (3 each); " + entrance;
        }

        [HarmonyPatch(typeof(Terminal), nameof(Terminal.InitTerminal))]
        private static class Register
        {
            private static void Postfix()
            {
                DevKits.Register("maps", "[count] - treasure maps with their chests buried around you, a pickaxe, you at the first cross", Maps);
                DevKits.Register("seek", "[count] - real treasure maps in the bag and the whole world map open: lay a map over it and seek its treasure", Seek);
                DevKits.Register("keys", "[biome] - the three vault keys and a halls entrance in front of you with its rooms", Keys);
            }
        }
    }
}
