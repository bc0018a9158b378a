/*
 * Gives the local player a bag full of dungeon room items from a console command. Registration is
 * a Harmony postfix on the terminal's setup, and the command's words are handed to Run. Run reads
 * an optional region key or "all" and an optional stack count. It then picks its rooms from the
 * room list and adds one stack per room through DevKits.Put. When that fails, the item lands on
 * the ground. The result comes back as a one-line summary.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using PassiveTree.Encounters.Halls;
using UnityEngine;

namespace PassiveTree.Encounters.HallMaps
{
    /// <summary>Console: drops one room per kind into the personal bag, without emptying it.</summary>
    public static class HallRoomsCommand
    {
        // There are many rooms, and one player does not need all of them at once: the mix
        // holds a limited number, drawn from every stage.
        private const int MixSize = 16;

        /// <summary>One random room per type, plus a unique one, plus a few others,
        /// up to MixSize in total (if there are that many).</summary>
        private static List<RoomDef> Mix(System.Random rng)
        {
            // Shuffles once by giving each room a random sort key; every step below draws from
            // this same order, so "first" means a random room.
            List<RoomDef> order = HallMapDefs.Rooms.OrderBy(_ => rng.Next()).ToList();
            // GroupBy keeps the order in which groups first appear, so g.First() is a random room
            // of each type.
            List<RoomDef> pick  = order.GroupBy(r => r.Type).Select(g => g.First()).ToList();
            RoomDef unique      = order.FirstOrDefault(r => r.Unique);
            // The Contains check keeps the unique room from going in twice when it was already
            // drawn as the first of its type.
            if (unique != null && !pick.Contains(unique)) pick.Add(unique);
            // Tops up to MixSize with rooms not yet picked. Example: 10 types plus 1 unique gives
            // 11, so 5 more are added. Max(0, …) turns a negative gap into Take(0) when the types
            // alone exceed 16.
            pick.AddRange(order.Where(r => !pick.Contains(r)).Take(Mathf.Max(0, MixSize - pick.Count)));
            return pick;
        }

        internal static string Run(Player p, string[] args)
        {
            if (p == null || ObjectDB.instance == null) return "no character";

            string what = args.Length > 0 ? args[0].ToLowerInvariant() : "";
            // The first number is the count in the stack: pt_rooms 99, pt_rooms a 50.
            int cnt = 2;
            bool haveCount = false;
            // A number in the first position means the count, plus a mix: "pt_rooms 99" gives cnt
            // 99 and what "". Without any number, cnt stays 2.
            if (int.TryParse(what, out int first)) { cnt = first; haveCount = true; what = ""; }
            else if (args.Length > 1 && int.TryParse(args[1], out int second)) { cnt = second; haveCount = true; }
            if (haveCount) cnt = Mathf.Clamp(cnt, 1, 999);

            // No argument — a mix of rooms from all the stages. "all" — the whole game's stock.
            List<RoomDef> list;
            // Seeded from the tick count, so each call draws a different mix.
            if (what == "") list = Mix(new System.Random(Environment.TickCount));
            else if (what == "all") list = HallMapDefs.Rooms;
            else
            {
                string[] biomes = HallMapDefs.Biomes.Select(HallsKeyOf).ToArray();
                // Any key outside the known region keys returns a usage line and gives nothing.
                if (Array.IndexOf(biomes, what) < 0)
                    return "unknown «" + what + "»; pt_rooms [all|" + string.Join("|", biomes) + "] [count]";
                list = HallMapDefs.Rooms.Where(r => r.BiomeKey == what).ToList();
            }

            int done = 0, skipped = 0;
            List<string> missing = new List<string>();

            foreach (RoomDef d in list)
            {
                GameObject prefab = ObjectDB.instance.GetItemPrefab(d.Id);
                if (prefab == null) { missing.Add(d.Id); continue; }

                ItemDrop.ItemData data = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
                data.m_dropPrefab = prefab;
                // Clamped to the item's own stack limit. Max(1, …) keeps a zero max stack from
                // giving an empty stack, so pt_rooms 999 on a 50-stack item gives 50.
                data.m_stack      = Mathf.Clamp(cnt, 1, Mathf.Max(1, data.m_shared.m_maxStackSize));
                done++;
                // done counts every kind handed out; skipped is the part of it that could not go
                // into the bag.
                if (!DevKits.Put(p, data)) skipped++;   // the bag is full — on the ground in front
            }

            return $"{done} kind(s) of rooms" +
                   (skipped > 0 ? $", {skipped} on the ground in front (the bag is full)" : "") +
                   (missing.Count > 0 ? "; no item for " + string.Join(", ", missing) : "");
        }

        private static string HallsKeyOf(Halls.Theme t) { return HallsDefs.ThemeKey(t); }

        [HarmonyPatch(typeof(Terminal), "InitTerminal")]
        private static class Register
        {
            private static void Postfix()
            {
                // Returns early if the command is already registered, so a repeated InitTerminal
                // does not add it twice.
                if (Terminal.commands != null && Terminal.commands.ContainsKey("pt_rooms")) return;
                new Terminal.ConsoleCommand("pt_rooms",
                    "[biome|all] [count] - various halls rooms into the bag, the bag is not cleared",
                    a =>
                    {
                        List<string> ra = new List<string>();
                        // Skips a[0], so Run receives only the words that follow it.
                        for (int i = 1; i < a.Length; i++) ra.Add(a[i]);
                        a.Context?.AddString(Run(Player.m_localPlayer, ra.ToArray()));
                    });
            }
        }
    }
}
