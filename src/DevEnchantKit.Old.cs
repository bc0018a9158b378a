/*
 * Equips a player for enchant testing and returns one report line for each step. It places a Rune
 * Carver Table, adds two dust stacks and enchant scrolls, then adds a fixed list of gear at Magic
 * rarity. The scrolls are one per theme that has rows, at level 5, one per boss that has rows, and
 * one for each of the first three rows with a T0 tier. A Harmony postfix on Terminal.InitTerminal
 * registers this as the "enchant" kit with DevKits and also as its own pt_enchanttest command.
 * That command clears the bag before running.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using PassiveTree.RunicCraft;
using UnityEngine;

namespace PassiveTree;

/// The enchanting kit: a Rune Carver Table ahead, dusts, every enchant scroll and a few
/// items to try them on.
public static class DevEnchantKit
{
    /// <summary>
    /// Each name is looked up in ObjectDB, and names with no prefab are skipped without a line.
    /// </summary>
    private static readonly string[] Gear =
    {
        "SwordIron", "BowFineWood", "HelmetIron", "ArmorIronChest", "ShieldBanded",
        "PT_Ring_Fire", "PickaxeIron", "AxeIron", "BeltStrength"
    };

    public static List<string> Run(Player p)
    {
        var lines = new List<string>();
        // ObjectDB must exist because Stack, Scroll and the gear loop all read from it.
        if (p == null || ObjectDB.instance == null || ZNetScene.instance == null)
        { lines.Add("no character"); return lines; }

        lines.Add(KitTools.Station(p, "PT_RuneCarverTable", 3f));
        int dust = Stack(p, "PT_AzuriteDust", 500);
        int divine = Stack(p, "PT_DivineAzuriteDust", 200);
        lines.Add("azurite dust ×" + dust + ", divine dust ×" + divine);

        int scrolls = 0;
        // A theme gets a scroll only if some row refers to that exact theme object. Its data
        // string is "theme:<id>:5".
        foreach (Enchants.Theme th in Enchants.Themes)
            if (Enchants.Rows.Exists(r => ReferenceEquals(r.Theme, th)) && Scroll(p, "theme:" + th.Id + ":5"))
                scrolls++;
        foreach (var boss in Enchants.Bosses)
            if (Enchants.HasBossRows(boss.Item2) && Scroll(p, "boss:" + boss.Item2))
                scrolls++;
        // Tiers[5] holds the T0 tier, and the first three rows in list order that have one each
        // get a scroll.
        foreach (Enchants.Row row in Enchants.Rows.Where(r => r.Tiers[5] != null).Take(3))
            if (Scroll(p, "t0:" + row.Id))
                scrolls++;
        lines.Add($"{scrolls} enchant scroll(s): every theme at level V, every boss, three of perfection (T0)");

        foreach (string name in Gear)
        {
            GameObject prefab = ObjectDB.instance.GetItemPrefab(name);
            if (prefab != null) lines.Add(Items.Give(p, prefab, 1, ItemRarity.Magic));
        }
        lines.Add("read the scrolls (right click), then use the table");
        return lines;
    }

    /// <summary>
    /// Adds n items in chunks no larger than the prefab's stack size and stops at the first chunk
    /// the bag refuses. For example, 500 dust with a stack size of 100 is five chunks, and if the
    /// bag fills after three the result is 300. Nothing is dropped on the ground.
    /// </summary>
    private static int Stack(Player p, string prefab, int n)
    {
        GameObject go = ObjectDB.instance.GetItemPrefab(prefab);
        ItemDrop drop = go != null ? go.GetComponent<ItemDrop>() : null;
        if (drop == null) return 0;
        int max = Mathf.Max(1, drop.m_itemData.m_shared.m_maxStackSize);
        int given = 0;
        while (given < n)
        {
            int take = Mathf.Min(max, n - given);
            if (p.GetInventory().AddItem(go.name, take, 1, 0, 0L, "", false, false) == null) break;
            given += take;
        }
        p.GetInventory().Changed(false, false);
        return given;
    }

    private static bool Scroll(Player p, string data)
    {
        GameObject go = ObjectDB.instance.GetItemPrefab(EnchantLoot.PrefabFor(data));
        ItemDrop drop = go != null ? go.GetComponent<ItemDrop>() : null;
        if (drop == null) return false;
        ItemDrop.ItemData it = drop.m_itemData.Clone();
        it.m_dropPrefab = go;
        it.m_stack = 1;
        // pt.scroll carries the scroll's data string, and pt.scroll.for carries the reading
        // player's ID.
        it.m_customData = new Dictionary<string, string>
        {
            { "pt.scroll", data },
            { "pt.scroll.for", p.GetPlayerID().ToString() }
        };
        Inventory inv = p.GetInventory();
        // A scroll that does not fit is dropped 1.5 ahead and 1 up, and it still counts as given
        // in Run's total.
        if (inv.CanAddItem(it) && inv.AddItem(it)) { inv.Changed(false, false); return true; }
        ItemDrop.DropItem(it, 1, p.transform.position + p.transform.forward * 1.5f + Vector3.up,
            Quaternion.identity);
        return true;
    }

    [HarmonyPatch(typeof(Terminal), nameof(Terminal.InitTerminal))]
    private static class Register
    {
        private static void Postfix()
        {
            // The kit ignores its argument array, and DevKits.RunKit clears the bag before calling
            // it.
            DevKits.Register("enchant", "the Runecarver Table, dusts, every enchant scroll and items to enchant",
                (p, _) => string.Join("\n", DevEnchantKit.Run(p).ToArray()));
            // The command is created only if no command of this name exists yet.
            if (Terminal.commands != null && Terminal.commands.ContainsKey("pt_enchanttest")) return;
            new Terminal.ConsoleCommand("pt_enchanttest",
                "- empties the bag, puts a Rune Carver Table ahead, dust, every enchant scroll and items to enchant",
                a =>
                {
                    Terminal t = a.Context;
                    try
                    {
                        // The bag is cleared here because this command does not go through
                        // DevKits.RunKit.
                        DevKits.ClearBag(Player.m_localPlayer);
                        foreach (string line in DevEnchantKit.Run(Player.m_localPlayer)) t?.AddString(line);
                    }
                    catch (Exception e)
                    {
                        t?.AddString("pt_enchanttest failed: " + e.Message);
                        // A failure is shown in the terminal and logged with its full exception,
                        // and it does not escape the command.
                        Plugin.Log?.LogWarning("[EnchantTest] " + e);
                    }
                }, true);
        }
    }
}
