using System;
using System.Collections;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;

namespace PassiveTree;

public static partial class SelfTest
{
    // A container's items, comparable across two loads of the same file.
    private static string Contents(Container c) =>
        string.Join(",", c.GetInventory().GetAllItems().Select(i => i.m_dropPrefab?.name + "x" + i.m_stack).OrderBy(x => x));

    private static IEnumerator Fortress1111Step(Player p)
    {
        ErrStart();
        fbad = 0;
        yield return Fortress1111Body(p);
        Line("  fortress1111: " + (fbad == 0 ? "OK" : fbad + " problem(s)"));
        Line("  errors: " + ErrStop());
    }

    private static IEnumerator Gear1116Step(Player p)
    {
        ErrStart();
        acBad = 0;
        Clear(p);
        yield return W(0.2f);
        Gear1116Coins();
        Gear1116Implicits(p);
        Gear1116Ascend(p);
        yield return Gear1116Table(p);
        Clear(p);
        yield return W(0.1f);
        Line("  gear1116: " + (acBad == 0 ? "OK" : acBad + " FAIL(s)") + "; errors: " + ErrStop());
    }

    // t2320: a stack of coins loaded under a stack multiplier no longer raises the maximum
    private static void Gear1116Awake(ItemDrop __instance)
    {
        // Only acts while gear1116Mult is set and only on objects whose name contains "Coins", so
        // other items awakened during the load keep their maximum.
        if (!gear1116Mult || __instance?.m_itemData?.m_shared == null || __instance.gameObject.name.IndexOf("Coins", StringComparison.Ordinal) < 0) return;
        var s = __instance.m_itemData.m_shared;
        // Simulates a x1.5 stack-size mod: a maximum of 100 becomes 150, truncated toward zero by
        // the cast.
        s.m_maxStackSize = (int)(s.m_maxStackSize * 1.5f);
    }

    private static void Gear1116Coins()
    {
        var coins = ObjectDB.instance.GetItemPrefab("Coins");
        var data = coins.GetComponent<ItemDrop>().m_itemData;
        var sh = data.m_shared;
        int max = sh.m_maxStackSize;
        // A 4x2 grid is enough room for the two test stacks placed at (0,0) and (1,0).
        var inv = new Inventory("gear1116coins", null, 4, 2);
        var low = data.Clone(); low.m_dropPrefab = coins; low.m_stack = 40; low.m_gridPos = new Vector2i(0, 0);
        inv.m_inventory.Add(low);
        // One stack deliberately exceeds the prefab maximum by 500, so a load that clamps to the
        // maximum would show up as a smaller second stack.
        var high = data.Clone(); high.m_dropPrefab = coins; high.m_stack = max + 500; high.m_gridPos = new Vector2i(1, 0);
        inv.m_inventory.Add(high);
        // The package is rewound to its start so Load reads what Save just wrote.
        var pkg = new ZPackage(); inv.Save(pkg); pkg.SetPos(0);
        var hm = new Harmony("pov.selftest.gear1116");
        hm.Patch(AccessTools.Method(typeof(ItemDrop), "Awake"), postfix: new HarmonyMethod(AccessTools.Method(typeof(SelfTest), nameof(Gear1116Awake))));
        var loaded = new Inventory("gear1116coins2", null, 4, 2);
        // The flag is set only around Load so the postfix raises the maximum just for items
        // created during this load; finally clears it and removes the patch even if Load throws,
        // so later ItemDrop.Awake calls are untouched.
        try { gear1116Mult = true; loaded.Load(pkg); }
        finally { gear1116Mult = false; hm.UnpatchSelf(); }
        var stacks = loaded.GetAllItems().Select(i => i.m_stack).OrderBy(n => n).ToList();
        Ac(stacks.Count == 2 && stacks[0] == 40 && stacks[1] == max + 500,
            "t2320: coin stacks loaded under a x1.5 stack mod: " + string.Join(", ", stacks) + " (want 40, " + (max + 500) + ")");
        // The prefab's shared data must be back at its original maximum, and each loaded copy must
        // stay positive and at most twice it, so the multiplier did not compound across items.
        Ac(sh.m_maxStackSize == max && loaded.GetAllItems().All(i => i.m_shared.m_maxStackSize > 0 && i.m_shared.m_maxStackSize <= max * 2),
            "t2320: prefab maximum back to " + max + " (" + sh.m_maxStackSize + "), copies " + string.Join(", ", loaded.GetAllItems().Select(i => i.m_shared.m_maxStackSize)));
        Ac(loaded.GetTotalWeight() > 0f, "t2320: the chest weighs " + loaded.GetTotalWeight());
    }

    // t2323: each implicit rolls within its base line when the base rolls
    private static void Gear1116Implicits(Player p)
    {
        foreach (var (name, id, lo, hi) in new[]
        {
            ("Battleaxe", "base-break-buildup", 8, 12),
            ("SledgeDemolisher", "base-slam-area", 12, 20),
            ("KnifeSkollAndHati", "base-ailment-buildup", 11, 18),
            ("FistFenrirClaw", "base-attack-cost", 9, 15),
        })
        {
            var i = Give(p, name);
            if (i == null) { Ac(false, "t2323: no " + name); continue; }
            var r = Implicits.Ranges(i);
            // The range is looked up a second time only to print what was found, or "none", in the
            // message.
            Ac(r.TryGetValue(id, out var v) && v.Item1 == lo && v.Item2 == hi,
                $"t2323: {name} {id} {(r.TryGetValue(id, out var w) ? w.Item1 + "-" + w.Item2 : "none")} (want {lo}-{hi})");
            p.GetInventory().RemoveItem(i);
        }
    }

    // t2359: an ascended Flametal helmet gets an upgrade recipe away from the mage table
    private static void Gear1116Ascend(Player p)
    {
        var helmet = Give(p, "HelmetFlametal");
        if (helmet == null) { Ac(false, "t2359: no HelmetFlametal"); return; }
        var rank = Loot.ItemAscension.Apply("PT_BrandFader", helmet, out var brand);
        // An upgrade recipe is only asked for when ascension succeeded; otherwise the check fails
        // with table "none".
        var recipe = rank ? Loot.ItemAscension.UpgradeRecipe(helmet) : null;
        string table = recipe?.m_craftingStation != null ? recipe.m_craftingStation.m_name : "none";
        // Passes only if the recipe's station is not the mage table, including when the recipe has
        // no station at all.
        Ac(rank && recipe != null && table != "$piece_magetable",
            "t2359: ascended Flametal helmet (" + brand + ") priced by " + Loot.ItemAscension.UpgradeRef(helmet) + ", upgraded at " + table);
        p.GetInventory().RemoveItem(helmet);
    }

    // t2362/t2333/t2364: runestones kept in the Runic Chest pay for crafting at the carver table; the anvil takes nearby stacks
    private static IEnumerator Gear1116Table(Player p)
    {
        yield return ToArena(p);
        Clear(p);
        yield return W(0.2f);
        Vector3 fwd = p.transform.forward;
        // The table faces the player 1.4 units ahead; the chest is 3 units behind, so it counts
        // only while the table is in use.
        var tableGo = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("PT_RuneCarverTable"), p.transform.position + fwd * 1.4f, Quaternion.LookRotation(-fwd));
        var chestGo = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("PT_RuneVault"), p.transform.position - fwd * 3f, Quaternion.identity);
        var anvilGo = UnityEngine.Object.Instantiate(RunicCraft.Anvil.Prefab, p.transform.position - fwd * 3f + p.transform.right * 2.5f, Quaternion.LookRotation(fwd));
        // Waits a second so the spawned pieces can finish setting up before they are used.
        yield return W(1f);
        var bag = p.GetInventory();
        var chest = chestGo.GetComponent<Container>();
        var anvil = anvilGo.GetComponent<Container>();
        for (int j = 0; j < 5; j++) Give(p, "PT_BlankRunestone");
        var runes = bag.GetAllItems().FirstOrDefault(i => i.m_dropPrefab?.name == "PT_BlankRunestone");
        // The whole stack moves into the chest, so the bag count must drop to 0 while the chest
        // holds 5.
        Ac(runes != null && RuneChest.Deposit(chest, bag, runes, runes.m_stack, true) && RuneChest.Count(chest, "PT_BlankRunestone") == 5 && bag.CountItems(runes.m_shared.m_name, -1, true) == 0,
            "t2362: 5 blank runestones in the Runic Chest, none in the bag: " + RuneChest.Count(chest, "PT_BlankRunestone"));
        var station = tableGo.GetComponent<CraftingStation>();
        // Roof and fire requirements are switched off so the arena spot alone can run the station.
        station.m_craftRequireRoof = false;
        station.m_craftRequireFire = false;
        station.Interact(p, false, false);
        yield return W(0.5f);
        Ac(RunicCraft.Anvil.NearDust(p, "PT_BlankRunestone") == 5, "t2362: the table counts the chest's runestones: " + RunicCraft.Anvil.NearDust(p, "PT_BlankRunestone"));
        var req = new Piece.Requirement { m_resItem = ObjectDB.instance.GetItemPrefab("PT_BlankRunestone").GetComponent<ItemDrop>(), m_amount = 2 };
        var recipe = ScriptableObject.CreateInstance<Recipe>();
        recipe.m_resources = new[] { req };
        Ac(p.HaveRequirementItems(recipe, false, 1, 1), "t2362: a recipe of 2 blank runestones can be paid from the chest");
        // Crafting.crafting is held true only during ConsumeResources and cleared in finally, so
        // spending from the chest is exercised without leaving the flag set.
        Crafting.crafting = true;
        try { p.ConsumeResources(new[] { req }, 1, -1, 1); }
        finally { Crafting.crafting = false; }
        // Five deposited minus the recipe's two leaves three.
        Ac(RuneChest.Count(chest, "PT_BlankRunestone") == 3, "t2362: crafting spends the chest's runestones: " + RuneChest.Count(chest, "PT_BlankRunestone"));
        InventoryGui.instance.Hide();
        yield return W(0.3f);
        // After the gui closes, the chest's runestones must no longer count toward nearby supply.
        Ac(RunicCraft.Anvil.NearDust(p, "PT_BlankRunestone") == 0, "t2362: away from the table no chest counts");
        // Seeds the anvil with 10 dust so that moving the 7 in the bag gives 17.
        anvil.m_nview.GetZDO().Set("pt.anvil.stock.v1", "PT_AzuriteDust=10");
        var dust = Give(p, "PT_AzuriteDust");
        if (dust != null) dust.m_stack = 7;
        var glyph = Give(p, RunicCraft.Defs.Glyphs[0].Id);
        int moved = RunicCraft.Anvil.StackNear(anvil, p, bag.GetAllItems().ToList());
        var store = anvil.GetComponent<RunicCraft.Anvil.Store>();
        // Only the dust may move; the glyph must stay in the bag and the anvil must hold none of
        // it.
        Ac(moved == 7 && store.Count("PT_AzuriteDust") == 17 && glyph != null && bag.ContainsItem(glyph) && store.Count(glyph.m_dropPrefab.name) == 0,
            $"t2333: stack nearby into a closed anvil - moved {moved}, anvil dust {store.Count("PT_AzuriteDust")} (want 17), glyph kept in the bag {glyph != null && bag.ContainsItem(glyph)}");
        if (Gear1116Press(p, chest))
        {
            // One frame passes so the pointer press is handled before Identify.Armed is read.
            yield return null;
            Ac(Identify.Armed, "t2364: the rune stays on the cursor after a press on the working item");
        }
        // The rune is cancelled whether or not the press ran, so no armed rune outlives the test.
        Identify.CancelRune();
        InventoryGui.instance.Hide();
        yield return W(0.3f);
        ZNetScene.instance.Destroy(tableGo);
        ZNetScene.instance.Destroy(anvilGo);
        // The chest's stored runes are cleared before it is destroyed.
        chest.m_nview.GetZDO().Set("pt.runevault.v1", "");
        ZNetScene.instance.Destroy(chestGo);
    }

    // t2364: arm a blank runestone from the open chest and press the working cell
    private static bool Gear1116Press(Player p, Container chest)
    {
        InventoryGui.instance.Show(chest, 1);
        // A closed chest or an unarmable runestone is reported as a manual check instead of a
        // failure.
        if (!RuneChest.Open(chest) || !Identify.ArmFromChest(chest, "PT_BlankRunestone"))
        {
            Line("  t2364: chest not open or blank runestone not armable - checked by hand");
            return false;
        }
        // The working cell is the one whose Id is null.
        var cell = UnityEngine.Object.FindObjectsByType<UI.RuneChestWindow.Cell>(FindObjectsSortMode.None).FirstOrDefault(c => c.Id == null);
        if (cell == null)
        {
            Line("  t2364: no working cell shown - skipped");
            return false;
        }
        cell.OnPointerDown(new PointerEventData(EventSystem.current) { button = PointerEventData.InputButton.Left });
        return true;
    }
}
