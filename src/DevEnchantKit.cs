/*
 * Gives the player everything needed to try enchanting: a Rune Carver Table placed nearby, stacks
 * of two dusts, scrolls built from enchant data, and gear of Magic rarity. Run returns one report
 * line per step. The Terminal patch registers Run as the enchant dev kit and adds pt_enchanttest,
 * which clears the bag and then prints Run's lines to the console.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace PassiveTree;

// Instant access to the enchanting work in progress, without crafting or saving the world first.
// One console command both the Terminal and the rebindable dev keys go through - the code is the
// command, the binding is just how it's spelled.
public static class DevEnchantKit
{
    /// <summary>
    /// Prefab names looked up in ObjectDB; any that are not found are skipped without a line.
    /// </summary>
    static readonly string[] Gear = { "SwordIron", "BowFineWood", "HelmetIron", "ArmorIronChest", "ShieldBanded", "PT_Ring_Fire", "PickaxeIron", "AxeIron", "BeltStrength" };

    public static List<string> Run(Player p)
    {
        var say = new List<string>();
        // Nothing is given without a player and the object and scene databases.
        if (p == null || ObjectDB.instance == null || ZNetScene.instance == null) { say.Add("no character"); return say; }
        say.Add(KitTools.Station(p, "PT_RuneCarverTable", 3f));
        say.Add("azurite dust ×" + Stack(p, "PT_AzuriteDust", 500) + ", divine dust ×" + Stack(p, "PT_DivineAzuriteDust", 200));
        // Counts scrolls whether they went into the bag or were dropped.
        int n = 0;
        // A scroll for every theme that has rows, at level five.
        foreach (RunicCraft.Enchants.Theme th in RunicCraft.Enchants.Themes)
            if (RunicCraft.Enchants.Rows.Exists(r => r.Theme == th) && Scroll(p, "theme:" + th.Id + ":5")) n++;
        // Only bosses that have rows get a scroll, keyed by the tuple's second item.
        foreach (var b in RunicCraft.Enchants.Bosses)
            if (RunicCraft.Enchants.HasBossRows(b.Item2) && Scroll(p, "boss:" + b.Item2)) n++;
        // Only the first three rows with an entry at Tiers[5] yield a t0 scroll.
        foreach (RunicCraft.Enchants.Row r in RunicCraft.Enchants.Rows.Where(r => r.Tiers[5] != null).Take(3))
            if (Scroll(p, "t0:" + r.Id)) n++;
        say.Add(n + " enchant scroll(s): every theme at level V, every boss, three of perfection (T0)");
        foreach (string prefab in Gear)
        {
            GameObject go = ObjectDB.instance.GetItemPrefab(prefab);
            // Each item is given as Magic, and whatever Items.Give reports becomes a line.
            if (go != null) say.Add(Items.Give(p, go, 1, ItemRarity.Magic));
        }
        say.Add("read the scrolls (right click), then use the table");
        return say;
    }

    // Added in full stacks, so the dust takes as few slots as possible.
    static int Stack(Player p, string prefab, int n)
    {
        GameObject go = ObjectDB.instance.GetItemPrefab(prefab);
        ItemDrop drop = go != null ? go.GetComponent<ItemDrop>() : null;
        if (drop == null) return 0;
        // A maximum stack size below 1 is treated as 1, so the loop always moves forward.
        int max = Mathf.Max(1, drop.m_itemData.m_shared.m_maxStackSize);
        int added = 0;
        // For example, 500 dust in stacks of 100 takes five AddItem calls. The first failed add
        // stops the loop, and the return value says how much went in.
        while (added < n)
        {
            int take = Mathf.Min(max, n - added);
            if (p.GetInventory().AddItem(go.name, take, 1, 0, 0L, "") == null) break;
            added += take;
        }
        // Called once after the loop, even when nothing was added.
        p.GetInventory().Changed();
        return added;
    }

    static bool Scroll(Player p, string data)
    {
        // EnchantLoot chooses the scroll prefab from the data string.
        GameObject prefab = ObjectDB.instance.GetItemPrefab(RunicCraft.EnchantLoot.PrefabFor(data));
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null) return false;
        // Always a fresh copy with a stack of one, so each scroll keeps its own data.
        ItemDrop.ItemData scroll = drop.m_itemData.Clone();
        scroll.m_dropPrefab = prefab; scroll.m_stack = 1;
        // Stores the scroll's data and the ID of the player it is meant for.
        scroll.m_customData = new Dictionary<string, string> { { "pt.scroll", data }, { "pt.scroll.for", p.GetPlayerID().ToString() } };
        Inventory inv = p.GetInventory();
        if (inv.CanAddItem(scroll) && inv.AddItem(scroll)) { inv.Changed(); return true; }
        // With no room in the bag, the scroll is dropped 1.5 m ahead of and 1 m above the player,
        // and it still counts as given.
        ItemDrop.DropItem(scroll, 1, p.transform.position + p.transform.forward * 1.5f + Vector3.up, Quaternion.identity);
        return true;
    }

    [HarmonyLib.HarmonyPatch(typeof(Terminal), nameof(Terminal.InitTerminal))]
    static class Register
    {
        /// <summary>
        /// DevKits.Register runs on every InitTerminal. The console command is created only when no
        /// command of that name exists yet.
        /// </summary>
        static void Postfix()
        {
            DevKits.Register("enchant", "the Runecarver Table, dusts, every enchant scroll and items to enchant",
                (Player p, string[] _) => string.Join("\n", DevEnchantKit.Run(p).ToArray()));
            if (Terminal.commands != null && Terminal.commands.ContainsKey("pt_enchanttest")) return;
            new Terminal.ConsoleCommand("pt_enchanttest", "- empties the bag, puts a Rune Carver Table ahead, dust, every enchant scroll and items to enchant",
                EnchantTest, true);
        }

        static void EnchantTest(Terminal.ConsoleEventArgs a)
        {
            Terminal ctx = a.Context;
            try
            {
                // The bag is cleared before Run, so the kit goes into an empty inventory.
                DevKits.ClearBag(Player.m_localPlayer);
                foreach (string s in Run(Player.m_localPlayer)) ctx?.AddString(s);
            }
            catch (System.Exception e)
            {
                // A failure is shown in the console with its message, and the full exception is
                // logged as a warning.
                ctx?.AddString("pt_enchanttest failed: " + e.Message);
                Plugin.Log?.LogWarning("[EnchantTest] " + e);
            }
        }
    }
}
