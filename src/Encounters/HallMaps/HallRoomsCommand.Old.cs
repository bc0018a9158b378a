/*
 * Adds a "pt_rooms" console command that gives the local player stacks of hall room items, either
 * a random mix, every room, or the rooms of one biome key. A Harmony postfix on
 * Terminal.InitTerminal registers the command, and its callback passes the arguments after the
 * command word to Run. Run parses the arguments, picks the room list, and clones each room's item
 * prefab data into a stack. DevKits.Put receives each stack. Run reports how many kinds were
 * handed out, how many Put refused, and which room ids had no item prefab.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using PassiveTree.Encounters.Halls;
using UnityEngine;

namespace PassiveTree.Encounters.HallMaps;

public static class HallRoomsCommand
{
    private const int MixSize = 16;

    /// <summary>
    /// Orders the rooms by random keys, keeps the first room of each Type, adds the first Unique
    /// room if it is missing, then tops up from the rest of the shuffle. With 5 types and the
    /// unique room already among them, 11 more are taken to reach 16. The list can pass 16 when
    /// there are more types, and Max(0, …) keeps Take from getting a negative count.
    /// </summary>
    private static List<RoomDef> Mix(System.Random rng)
    {
        List<RoomDef> pool = HallMapDefs.Rooms.OrderBy(_ => rng.Next()).ToList();
        List<RoomDef> pick = pool.GroupBy(r => r.Type).Select(g => g.First()).ToList();
        RoomDef heart = pool.FirstOrDefault(r => r.Unique);
        if (heart != null && !pick.Contains(heart)) pick.Add(heart);
        pick.AddRange(pool.Where(r => !pick.Contains(r)).Take(Mathf.Max(0, MixSize - pick.Count)));
        return pick;
    }

    internal static string Run(Player p, string[] args)
    {
        if (p == null || ObjectDB.instance == null) return "no character";

        // A bare number as the first argument is read as the count, so "pt_rooms 5" gives a random
        // mix of five each.
        string what = args.Length > 0 ? args[0].ToLowerInvariant() : "";
        int count = 2;
        bool hasCount = false;
        if (int.TryParse(what, out int n)) { count = n; hasCount = true; what = ""; }
        else if (args.Length > 1 && int.TryParse(args[1], out int n2)) { count = n2; hasCount = true; }
        // Only a count the player typed is clamped to 1..999, and the default stays 2.
        if (hasCount) count = Mathf.Clamp(count, 1, 999);

        List<RoomDef> room;
        if (what == "") room = Mix(new System.Random(Environment.TickCount));
        else if (what == "all") room = HallMapDefs.Rooms;
        else
        {
            string[] keys = HallMapDefs.Biomes.Select(HallsKeyOf).ToArray();
            // The lowercased argument must match a theme key exactly, and otherwise the usage text
            // lists the valid keys.
            if (Array.IndexOf(keys, what) < 0) return "unknown «" + what + "»; pt_rooms [all|" + string.Join("|", keys) + "] [count]";
            room = HallMapDefs.Rooms.Where(r => r.BiomeKey == what).ToList();
        }

        var kinds = 0; var onTheGround = 0;
        var done = new List<string>();
        foreach (RoomDef r in room)
        {
            GameObject prefab = ObjectDB.instance.GetItemPrefab(r.Id);
            if (prefab == null) { done.Add(r.Id); continue; }
            ItemDrop.ItemData itemData = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
            itemData.m_dropPrefab = prefab;
            // Each stack is clamped to the item's max stack size, and to at least 1 even if that
            // size is 0.
            itemData.m_stack = Mathf.Clamp(count, 1, Mathf.Max(1, itemData.m_shared.m_maxStackSize));
            kinds++;
            // A false result from Put is counted as dropped on the ground, as the summary text
            // reports.
            if (!DevKits.Put(p, itemData)) onTheGround++;
        }
        return $"{kinds} kind(s) of rooms"
            + (onTheGround > 0 ? $", {onTheGround} on the ground in front (the bag is full)" : "")
            + (done.Count > 0 ? "; no item for " + string.Join(", ", done) : "");
    }

    private static string HallsKeyOf(Theme t) { return HallsDefs.ThemeKey(t); }

    [HarmonyPatch(typeof(Terminal), "InitTerminal")]
    private static class Register
    {
        private static void Postfix()
        {
            // Returns early when "pt_rooms" is already registered, so a repeated InitTerminal call
            // adds no second command.
            if (Terminal.commands != null && Terminal.commands.ContainsKey("pt_rooms")) return;
            _ = new Terminal.ConsoleCommand
            (
                "pt_rooms",
                "[biome|all] [count] - various halls rooms into the bag, the bag is not cleared",
                args => args.Context?.AddString(Run(Player.m_localPlayer, args.Args.Skip(1).ToArray())),
                true
            );
        }
    }
}
