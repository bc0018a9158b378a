/*
 * Runs three in-game checks as coroutine steps on the player: belt models, the colour that stat
 * rows get from whether a value helps, and the corruption marks on sigils. Each step sets state,
 * waits with W so the game can apply it, then reads it, takes screenshots with Shot and writes
 * results with Line. The stat and sigil steps count failures in acBad and blBad, take error
 * capture between ErrStart and ErrStop, and end with one summary line. The Bl helpers judge a
 * sigil by three signals at once: the "pt.corrupt" key in its custom data, ItemCorruption.Is and
 * the tooltip's corrupted banner.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using PassiveTree.Gear;
using PassiveTree.Loot;
using PassiveTree.UI;
using UnityEngine;
using UnityEngine.UI;

namespace PassiveTree;

public static partial class SelfTest
{

    /// <summary>Whether a value helps is judged by its sign and its stat: for costs, weights, delays and losses
    /// the minus is green and the plus is red, a loss stays red, and a shorter ailment helps only on the bearer.</summary>
    private static IEnumerator Benefit1201Step(Player p)
    {
        // acBad is reset here so the summary counts only this step's failures.
        ErrStart();
        acBad = 0;
        // For each of these stats, -0.1 must render only in the good colour and +0.1 only in the
        // bad one. Passing two distinct colour strings lets the check see which one was picked,
        // e.g. WeightPct at -0.1 must contain #00ff00 and no #ff0000.
        foreach (Stat s in new[] { Stat.WeightPct, Stat.ShieldDelayPct, Stat.DurabilityLossPct, Stat.RageLossRatePct, Stat.LightFuelPct })
        {
            string pos = StatText.DescribeRich(s, -0.1f, "#00ff00", "#ff0000");
            string neg = StatText.DescribeRich(s, 0.1f, "#00ff00", "#ff0000");
            Ac(pos.Contains("#00ff00") && !pos.Contains("#ff0000") && neg.Contains("#ff0000") && !neg.Contains("#00ff00"),
                s + ": the minus is green, the plus is red (" + pos + ")");
        }
        // a decreased maximum stamina is a loss and stays red
        string cost = StatText.DescribeRich(Stat.MaxStaminaPct, -0.1f, "#00ff00", "#ff0000");
        // Only the presence of red is checked for the lowered maximum stamina.
        Ac(cost.Contains("#ff0000"), "a loss stays red: " + cost);
        // The two mods differ only in Overs: with Subject.Self in the list the shorter burning
        // must help, without it it must not. decrease is then reused with its value flipped to
        // +0.3.
        Mod decrease = new Mod(Stat.AilmentDurationPct, -0.3f) { Overs = new[] { Subject.Burning, Subject.Self } };
        Mod shortens = new Mod(Stat.AilmentDurationPct, -0.3f) { Overs = new[] { Subject.Burning } };
        Ac(StatText.Helps(decrease) && !StatText.Helps(shortens),
            "a shorter burning on the bearer helps; a shorter burning on enemies does not");
        decrease.Value = 0.3f;
        Ac(!StatText.Helps(decrease), "a longer burning on the bearer does not help");
        // every row that reads as a price, weight, delay or loss must not help when it grows
        string[] cue = { "stamina cost", "eitr cost", " cost of", "fuel consumption", " weight", " delay", " loss" };
        // These stats are skipped before any text is read.
        Stat[] exempts = { Stat.CarryWeightFlat, Stat.RepeatDelaySeconds, Stat.AdrenalineDecayDelaySeconds, Stat.RageLossDelaySeconds, Stat.DelayPct };
        List<string> bad = new List<string>();
        foreach (Stat s in Enum.GetValues(typeof(Stat)))
        {
            if (exempts.Contains(s)) continue;
            string fmt;
            bool over2, rateFolds;
            // A stat whose FormatInfo throws is skipped, not counted; only the format, over2 and
            // rateFolds parts of the tuple are used.
            try
            {
                (fmt, _, over2, rateFolds, _) = StatText.FormatInfo(s);
            }
            catch { continue; }
            // Rows flagged over2 or rateFolds are left out of the text test.
            if (!over2 && !rateFolds && !string.IsNullOrEmpty(fmt) && fmt.StartsWith("{0}", StringComparison.Ordinal)
                && cue.Any(w => fmt.EndsWith(w.TrimEnd(), StringComparison.Ordinal) || fmt.Contains(w + " "))
                && StatText.Helps(s, 0.1f))
            {
                bad.Add(s.ToString());
            }
        }
        // Passes only when no stat was listed; otherwise the names are joined with AgComma into
        // the failure text.
        Ac(bad.Count == 0, bad.Count == 0 ? "every price, weight, delay and loss row is judged «less is better»" : "judged by sign: " + string.Join(AgComma, bad));
        Line("  benefit1201: " + (acBad == 0 ? "OK" : acBad + " problem(s)") + "; errors: " + ErrStop());
        // The step never waits, but it must still be an IEnumerator to run as a step.
        yield break;
    }

    /// <summary>The corrupted sigils: marked when given, in the recipe preview, after a bag change, when spawned,
    /// dropped or thrown out of a bag, and when crafted at the Rune Carver Table; an ordinary sigil stays clean,
    /// a runic socket refuses a corrupted sigil while a corrupted socket takes it, the essences name their recipes,
    /// and the tooltips are shot.</summary>
    private static IEnumerator Blight1111Step(Player p)
    {
        // Counter reset, cleared player, empty rows, god mode and a move to the arena before any
        // sigil is given.
        ErrStart();
        blBad = 0;
        Clear(p);
        Rows(Array.Empty<Mod>());
        p.SetGodMode(true);
        yield return ToArena(p);
        Inventory inv = p.GetInventory();

        // 1) given by name: both sigils are marked, and the tooltip hint names the blight
        foreach (string id in new[] { "PT_SigilCrimsonBrood", "PT_SigilOathDevourer" })
        {
            ItemDrop.ItemData given = GiveRaw(p, id);
            BlCheck(BlOk(given), id + " given by name: " + BlState(given));
            List<string> hint = given != null ? ItemTooltip.AffixProbe(given) : new List<string>();
            // The first hint line is compared in plain text: it must equal BlightLine and must not
            // carry "(corrupted)". An empty hint list gives "".
            string first = hint.Count > 0 ? Plain(hint[0]) : "";
            BlCheck(first == Plain(ItemSockets.BlightLine) && !first.Contains("(corrupted)"),
                id + " tooltip hint: '" + first + "'");
            BlRemoveAll(inv, id);
        }
        // 2) the recipe preview - the prefab's own data, not a fresh copy
        GameObject prefab = ObjectDB.instance.GetItemPrefab("PT_SigilCrimsonBrood");
        // Reads the prefab's own m_itemData, the data a recipe preview shows; here only Is and the
        // banner are checked, not the mark.
        ItemDrop.ItemData preview = prefab != null ? prefab.GetComponent<ItemDrop>().m_itemData : null;
        BlCheck(preview != null && ItemCorruption.Is(preview) && ItemTooltip.CorruptedProbe(preview),
            "the recipe preview (the prefab's own data) shows the banner");
        // 3) an ordinary sigil is left alone
        ItemDrop.ItemData fresh = GiveRaw(p, "PT_SigilFirstStorm");
        BlCheck(fresh != null && !ItemCorruption.Is(fresh) && !ItemTooltip.CorruptedProbe(fresh),
            "an ordinary sigil (First Storm) is not corrupted");
        BlRemoveAll(inv, "PT_SigilFirstStorm");
        // 4a) an old copy without the mark: corrupted by the rule, the mark back after the inventory changes
        ItemDrop.ItemData old = GiveRaw(p, "PT_SigilCrimsonBrood");
        old?.m_customData?.Remove("pt.corrupt");
        bool unmarked = old != null && !BlMarked(old);
        bool beforeCheck = ItemCorruption.Is(old);
        MethodInfo changed = AccessTools.Method(typeof(Inventory), "Changed");
        changed.Invoke(inv, new object[] { false, false });
        BlCheck(unmarked && beforeCheck && BlMarked(old),
            "an old copy without the mark: corrupted by the rule (" + beforeCheck + "), the mark back after the bag changes (" + BlMarked(old) + ")");
        // 4b) old copy + new made copy merging: one stack of 2, both corrupted
        old.m_customData.Remove("pt.corrupt");
        GiveRaw(p, "PT_SigilCrimsonBrood");
        List<ItemDrop.ItemData> stacks = inv.GetAllItems()
            .Where(bp => bp?.m_dropPrefab != null && bp.m_dropPrefab.name == "PT_SigilCrimsonBrood").ToList();
        BlCheck(stacks.Count == 1 && stacks[0].m_stack == 2 && BlOk(stacks[0]),
            "old + new copy: " + stacks.Count + " stack(s), " + string.Join("/", stacks.Select(s => "" + s.m_stack)) +
            " (expected one stack of 2, marked)");
        BlRemoveAll(inv, "PT_SigilCrimsonBrood");
        // 5) spawned, dropped as loot, and thrown out of a bag
        Vector3 pos = p.transform.position + p.transform.forward * 2f + Vector3.up;
        // Instantiated straight from the prefab, with no give; 0.4 s passes before its data is
        // read.
        GameObject spawned = UnityEngine.Object.Instantiate(prefab, pos, Quaternion.identity);
        yield return W(0.4f);
        ItemDrop drop = spawned != null ? spawned.GetComponent<ItemDrop>() : null;
        BlCheck(drop != null && BlOk(drop.m_itemData), "spawned in the world: " + BlState(drop?.m_itemData));
        if (spawned != null)
        {
            ZNetScene.instance.Destroy(spawned);
        }
        ItemDrop.ItemData copy = preview.Clone();
        copy.m_dropPrefab = prefab;
        // With empty custom data, any mark on the dropped item can only come from the DropItem
        // path.
        copy.m_customData = new Dictionary<string, string>();   // the DropItem rule in isolation: no mark on the data
        copy.m_stack = 1;
        ItemDrop dropped = ItemDrop.DropItem(copy, 1, pos, Quaternion.identity);
        yield return W(0.4f);
        BlCheck(dropped != null && BlOk(dropped.m_itemData), "a loot drop (ItemDrop.DropItem): " + BlState(dropped?.m_itemData));
        if (dropped != null)
        {
            ZNetScene.instance.Destroy(dropped.gameObject);
        }
        // an item already picked up once, thrown out of the bag again
        ItemDrop.ItemData outOf = preview.Clone();
        outOf.m_dropPrefab = prefab;
        outOf.m_stack = 1;
        outOf.m_pickedUp = true;
        // m_pickedUp with only a "pt.born" key stands for an item that has already been in a bag
        // and lacks the mark.
        outOf.m_customData = new Dictionary<string, string> { { "pt.born", "1" } };
        ItemDrop down = ItemDrop.DropItem(outOf, 1, pos, Quaternion.identity);
        yield return W(0.4f);
        BlCheck(down != null && BlOk(down.m_itemData), "an old copy thrown out of a bag: " + BlState(down?.m_itemData));
        if (down != null)
        {
            ZNetScene.instance.Destroy(down.gameObject);
        }
        // spawned is cleared so the crafting block can reuse it for the table.
        spawned = null;
        // 6) crafted twice at the Rune Carver Table
        GameObject tablePrefab = ZNetScene.instance.GetPrefab("PT_RuneCarverTable");
        Recipe recipe = ObjectDB.instance.m_recipes.FirstOrDefault(r => r != null && r.m_item != null && r.m_item.name == "PT_SigilCrimsonBrood");
        spawned = null;
        // If the table, the recipe or the window is absent, one failure is recorded and crafting
        // is skipped.
        if (tablePrefab == null || recipe == null || InventoryGui.instance == null)
        {
            BlCheck(false, "the Rune Carver Table, its Crimson Brood recipe and the inventory window are there");
        }
        else
        {
            spawned = UnityEngine.Object.Instantiate(tablePrefab, p.transform.position + p.transform.right * 2f, Quaternion.identity);
            yield return W(1f);
            CraftingStation station = spawned.GetComponentInChildren<CraftingStation>();
            InventoryGui.instance.Show(null, 1);
            yield return W(0.8f);
            foreach (Piece.Requirement r in recipe.m_resources)
            {
                // Twice the level-1 amount of each ingredient is added, enough for the two crafts
                // below.
                inv.AddItem(r.m_resItem.name, r.GetAmount(1) * 2, 1, 0, p.GetPlayerID(), p.GetPlayerName(), false, false);
            }
            // DoCrafting reads the craft settings from private fields, so they are set through
            // Traverse before each call: the recipe, no upgrade item, no multi-craft, variant 0.
            // The recipe field is cleared after each call, and the station is set again on every
            // pass.
            Traverse gui = Traverse.Create(InventoryGui.instance);
            for (int i = 0; i < 2; i++)
            {
                if (station != null)
                {
                    p.SetCraftingStation(station);
                }
                gui.Field("m_craftRecipe").SetValue(recipe);
                gui.Field("m_craftUpgradeItem").SetValue(null);
                gui.Field("m_multiCrafting").SetValue(false);
                gui.Field("m_craftVariant").SetValue(0);
                AccessTools.Method(typeof(InventoryGui), "DoCrafting").Invoke(InventoryGui.instance, new object[] { p });
                gui.Field("m_craftRecipe").SetValue(null);
                yield return W(0.3f);
            }
            List<ItemDrop.ItemData> made = inv.GetAllItems().Where(br => br?.m_dropPrefab != null && br.m_dropPrefab.name == "PT_SigilCrimsonBrood").ToList();
            // Two crafts must end as one marked stack of 2, not two separate stacks.
            BlCheck(made.Count == 1 && made[0].m_stack == 2 && BlOk(made[0]),
                "crafted twice at the Rune Carver Table: " + made.Count + " stack(s) " + string.Join("/", made.Select(s => "" + s.m_stack)) +
                ", " + BlState(made.FirstOrDefault()) + " (expected one stack of 2, corrupted)");
            InventoryGui.instance.Hide();
            // Cleanup order: station cleared, sigils and leftover ingredients removed, table
            // destroyed.
            p.SetCraftingStation(null);
            BlRemoveAll(inv, "PT_SigilCrimsonBrood");
            foreach (Piece.Requirement r in recipe.m_resources)
            {
                BlRemoveAll(inv, r.m_resItem.name);
            }
            ZNetScene.instance.Destroy(spawned);
        }
        Clear(p);
        Rows(Array.Empty<Mod>());
        yield return W(ArenaBumpsMax);
        // The healing baseline is taken after clearing, before any helmet is worn.
        float heal0 = Progress.Current.Stats.Get(Stat.HealingEffectPct);
        // 7) a runic socket refuses the corrupted sigil, a corrupted socket takes it, and worn it works
        ItemDrop.ItemData helmet = GiveRaw(p, "HelmetLeather");
        ItemSockets.Add(helmet, 'c');
        ItemDrop.ItemData plain = GiveRaw(p, "HelmetLeather");
        ItemSockets.Add(plain, 'r');
        ItemDrop.ItemData sigil = GiveRaw(p, "PT_SigilCrimsonBrood");
        // The sigil is offered to the plain helmet first; that call must fail and its refusal text
        // must mention "corrupted", while the insert into helmet must succeed.
        bool intoPlain = ItemSockets.Insert(plain, "PT_SigilCrimsonBrood");
        string refusal = ItemSockets.Refusal(plain, "PT_SigilCrimsonBrood", -1);
        bool inHelm = ItemSockets.Insert(helmet, "PT_SigilCrimsonBrood");
        BlCheck(BlOk(sigil) && inHelm && !intoPlain && refusal.Contains("corrupted"),
            "the corrupted Crimson Brood: into a corrupted socket " + inHelm + ", into a runic one " + intoPlain + " - '" + refusal + "'");
        // Passes when healing drops by more than 0.001 below the baseline, e.g. 0 to -0.3.
        yield return Wield(p, helmet, 4f);
        yield return W(0.5f);
        float heal1 = Progress.Current.Stats.Get(Stat.HealingEffectPct);
        BlCheck(inHelm && heal1 < heal0 - 0.001f,
            "socketed and worn it works: healing effect " + heal0.ToString("0.###") + " -> " + heal1.ToString("0.###") + " (its 'reduced healing effect' row)");
        Clear(p);
        Rows(Array.Empty<Mod>());
        // Each helmet is removed only if the bag still holds it.
        foreach (ItemDrop.ItemData it in new[] { helmet, plain })
        {
            if (it != null && inv.ContainsItem(it))
            {
                inv.RemoveItem(it);
            }
        }
        BlRemoveAll(inv, "PT_SigilCrimsonBrood");

        // 8) every essence names, in its description, the items its recipes at the Rune Carver Table make
        string bench = RuneCarverTable.StationComponent != null ? RuneCarverTable.StationComponent.m_name : null;
        // For each essence, the distinct localised names of enabled recipes at the bench that use
        // it are collected. A pass needs k.Carved, at least one name and every name in the
        // description; newlines become " | " only in the log.
        foreach (Runes.Kind k in Runes.All.Where(x => x.Id.StartsWith("PT_EssenceOf", StringComparison.Ordinal)))
        {
            ItemDrop.ItemData.SharedData shared = ObjectDB.instance.GetItemPrefab(k.Id)?.GetComponent<ItemDrop>()?.m_itemData?.m_shared;
            List<string> names = ObjectDB.instance.m_recipes
                .Where(r => r != null && r.m_enabled && r.m_item != null && r.m_craftingStation != null && r.m_craftingStation.m_name == bench
                    && r.m_resources.Any(q => q?.m_resItem != null && q.m_resItem.name == k.Id))
                .Select(r => Localization.instance.Localize(r.m_item.m_itemData.m_shared.m_name))
                .Distinct().ToList();
            string desc = shared?.m_description ?? "";
            bool named = names.Count > 0 && names.All(n => desc.Contains(n));
            BlCheck(k.Carved && named, k.Id + ": '" + desc.Replace("\n", " | ") + "' (recipes at the table: " + string.Join(AgComma, names) + ")");
        }
        // The Essence of Fire tooltip must contain "Sigil of Fire".
        ItemDrop.ItemData essence = GiveRaw(p, "PT_EssenceOfFire");
        BlCheck(essence != null && ItemTooltip.DescProbe(essence).Contains("Sigil of Fire"),
            "Essence of Fire tooltip: " + (essence != null ? ItemTooltip.DescProbe(essence) : "missing"));
        BlRemoveAll(inv, "PT_EssenceOfFire");

        // 9) the tooltips as the player sees them
        List<ItemDrop.ItemData> shots = new List<ItemDrop.ItemData>
        {
            GiveRaw(p, "PT_SigilCrimsonBrood"), GiveRaw(p, "PT_SigilOathDevourer"), GiveRaw(p, "PT_EssenceOfFire"),
            GiveRaw(p, "PT_EssenceOfMorgrim"),
        };
        InventoryGui.instance?.Show(null, 1);
        yield return W(1f);
        InventoryGrid grid = InventoryGui.instance != null ? InventoryGui.instance.m_playerGrid : null;
        // A temporary Harmony instance prefixes UITooltip.LateUpdate with SgFreezeTip while
        // sgFreeze is true. If patching throws, the error is logged and the shots go ahead without
        // the freeze.
        HarmonyLib.Harmony hs = new HarmonyLib.Harmony("pov.selftest.blight1111");
        try { hs.Patch(AccessTools.Method(typeof(UITooltip), "LateUpdate"), prefix: new HarmonyMethod(typeof(SelfTest), nameof(SgFreezeTip))); sgFreeze = true; }
        catch (Exception e) { Line("  ! patch: " + e.Message); }
        try
        {
            int shotIdx = 0;
            foreach (ItemDrop.ItemData shown in shots)
            {
                // Each item is shown with SgShow, then shot under a running index, 0 to 3.
                yield return SgShow(grid, shown);
                yield return Shot("blight1111-tip-" + (shotIdx++), 0.4f);
            }
        }
        finally { sgFreeze = false; UITooltip.HideTooltip(); hs.UnpatchSelf(); }
        InventoryGui.instance?.Hide();
        foreach (string id in new[] { "PT_SigilCrimsonBrood", "PT_SigilOathDevourer", "PT_EssenceOfFire", "PT_EssenceOfMorgrim" })
        {
            BlRemoveAll(inv, id);
        }
        Clear(p);
        Rows(Array.Empty<Mod>());
        // The summary reports the FAIL count, or OK, and the errors captured since ErrStart.
        Line("  blight1111: " + (blBad == 0 ? "OK" : blBad + " FAIL(s)") + "; errors: " + ErrStop());
    }
}
