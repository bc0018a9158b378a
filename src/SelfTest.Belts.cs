/*
 * Runs the belt self-check as a coroutine that waits between actions so that equipping, hotkey
 * drinking and the inventory screen can settle before each result is read. A local Check writes
 * every result as an OK or FAIL line and counts the failures in bad, which the last line reports.
 * All steps share one player and the belts given near the start, and they run in a fixed order.
 * Later checks rely on the cell bindings and equip state that earlier steps leave behind. At the
 * end every belt is given at a rotating rarity, and its tooltip is screenshot while a temporary
 * Harmony prefix on UITooltip.LateUpdate is in place.
 */
using System;
using System.Collections;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree;

public static partial class SelfTest
{
    private static IEnumerator BeltsStep(Player p)
    {
        // Only failures are counted; passes are logged but leave this at zero, and the summary
        // prints "all ok" only when it ends at zero.
        int bad = 0;

        // Check is a local function that captures bad, so every call adds to the same counter,
        // even across the coroutine's yields.
        void Check(string name, bool ok, string detail)
        {
            if (!ok)
                bad++;
            SelfTest.Line((ok ? "  OK   " : "  FAIL ") + name + ": " + detail);
        }

        // Calls SelfTest.Clear and waits ArenaBumpsMax before anything is given; the same pair
        // comes back before the screenshot section.
        SelfTest.Clear(p);
        yield return SelfTest.W(SelfTest.ArenaBumpsMax);

        var db = ObjectDB.instance;
        // Unique kinds are skipped. A pass needs all of these: the prefab, an icon, a recipe for
        // that exact drop, a station named piece_workbench…, a minimum level equal to
        // kind.Station, and as many resources as kind.Recipe has. Only the resource count is
        // compared, not names or amounts.
        foreach (var kind in Belts.All.Where(x => !x.Unique))
        {
            var drop = db.GetItemPrefab(kind.Id)?.GetComponent<ItemDrop>();
            // Takes the first recipe whose m_item is this drop and skips null entries; a missing
            // prefab leaves both drop and recipe null, so the check fails instead of throwing.
            var recipe = drop != null ? db.m_recipes.FirstOrDefault(r => r != null && r.m_item == drop) : null;
            var mats = recipe != null
                ? string.Join(SelfTest.AgComma, recipe.m_resources.Select(r => r.m_amount + " " + r.m_resItem.name).ToArray())
                : "-";
            bool ok = drop != null && drop.m_itemData.GetIcon() != null && recipe != null
                      && recipe.m_craftingStation != null && recipe.m_craftingStation.name.StartsWith("piece_workbench")
                      && recipe.m_minStationLevel == kind.Station && recipe.m_resources.Length == kind.Recipe.Length;
            Check(kind.Id, ok, $"'{(drop != null ? Localization.instance.Localize(drop.m_itemData.m_shared.m_name) : "-")}', "
                                 + $"icon {drop?.m_itemData.GetIcon() != null}, "
                                 + $"{recipe?.m_craftingStation?.name ?? "no recipe"} {recipe?.m_minStationLevel} (expected workbench {kind.Station}), {mats}");
        }

        // Every step is null-propagated, so a missing BeltStrength prefab gives null and fails
        // both checks below.
        var mj = db.GetItemPrefab("BeltStrength")?.GetComponent<ItemDrop>()?.m_itemData;
        Check("Megingjord is a belt", mj != null && Belts.Is(mj) && mj.m_shared.m_equipStatusEffect != null,
            $"is {Belts.Is(mj)}, keeps its status effect {mj?.m_shared.m_equipStatusEffect?.name ?? SelfTest.AgNone}");
        // The subtitle must be exactly "" on Megingjord and on every Belts.All prefab; a missing
        // prefab gives null, which is not equal to "", so that case fails too.
        Check("no Utility item subtitle", mj != null && mj.m_shared.m_subtitle == ""
            && Belts.All.All(x => db.GetItemPrefab(x.Id)?.GetComponent<ItemDrop>()?.m_itemData?.m_shared.m_subtitle == ""),
            $"Megingjord '{mj?.m_shared.m_subtitle}' (expected empty, all belts too)");

        var blackForest = SelfTest.Give(p, "PT_BeltBlackForest");
        var plains = SelfTest.Give(p, "PT_BeltPlains");
        var mjWorn = SelfTest.Give(p, "BeltStrength");

        // FoodCells is read twice on the same item: the second read must match the first, and
        // pt.implicit must hold "food:N" for that count, e.g. 2 gives "food:2".
        var food = Belts.FoodCells(blackForest);
        var again = Belts.FoodCells(blackForest);
        var stored = blackForest != null && blackForest.m_customData.TryGetValue("pt.implicit", out var v) ? v : "";
        Check("implicit kept", food >= 1 && food <= 3 && food == again && stored == "food:" + food,
            $"food {food} then {again}, stored '{stored}' (expected 1-3, same, food:N)");
        Check("no potions before the Plains", Belts.PotionCells(blackForest) == 0,
            $"Forest Watch potion cells {Belts.PotionCells(blackForest)} (expected 0)");
        var potion = Belts.PotionCells(plains);
        Check("potions from the Plains", potion >= 1 && potion <= 3,
            $"Sun Steppe food {Belts.FoodCells(plains)}, potion {potion} (expected 1-3)");
        // Megingjord must get 1 to 3 food cells and no potion cells.
        Check("Megingjord food 1-3", Belts.FoodCells(mjWorn) >= 1 && Belts.FoodCells(mjWorn) <= 3
            && Belts.PotionCells(mjWorn) == 0,
            $"food {Belts.FoodCells(mjWorn)}, potion {Belts.PotionCells(mjWorn)} (expected 1-3, 0)");

        // The prefab's own item data must stay unrolled (food 1, no pt.implicit key) after the
        // given belts were read above.
        var template = db.GetItemPrefab("PT_BeltPlains").GetComponent<ItemDrop>().m_itemData;
        Check("template not rolled", Implicits.Value(template, Implicits.Food) == 1 && !template.m_customData.ContainsKey("pt.implicit"),
            $"template food {Implicits.Value(template, Implicits.Food)}, stored {template.m_customData.ContainsKey("pt.implicit")} (expected 1, False)");
        // A fixed seed makes the rolls repeat from run to run; the same rng also feeds the affix
        // pool loop and the rarity rolls, so reordering draws changes what those produce.
        var rng = new System.Random(1210);
        var fresh = template.Clone();
        // Gives the clone its own empty custom data before Roll, so the roll writes into a
        // dictionary that the template cannot hold.
        fresh.m_customData = new System.Collections.Generic.Dictionary<string, string>();
        Implicits.Roll(fresh, rng, false);
        // A Plains belt rolled on loot must carry two implicits, food and potion.
        Check("rolled on loot", Implicits.Of(fresh).Count == 2, $"'{(fresh.m_customData.TryGetValue("pt.implicit", out var fv) ? fv : "")}' (expected food and potion)");

        // In the bag without the effect nothing changes anywhere else.
        Check("no belt", Gear.State.FoodCount(p) == 0 && Gear.State.PotionCount(p) == 0 && !Gear.State.Enabled(p, Gear.Slot.Food0),
            $"food {Gear.State.FoodCount(p)}, potion {Gear.State.PotionCount(p)}, food 1 open {Gear.State.Enabled(p, Gear.Slot.Food0)} (expected 0, 0, False)");

        // Sun Steppe set by hand to two food cells and three potion cells.
        plains.m_customData["pt.implicit"] = "food:2,potion:3";
        p.EquipItem(plains);
        yield return SelfTest.W(SelfTest.ArenaBumpsMax);

        // Slots are zero-based. With 2 food and 3 potion cells, Potion2 (the third potion cell)
        // must be open and Food2 (the third food cell) closed.
        Check("Sun Steppe 2/3 worn", Gear.State.Item(p, Gear.Slot.Belt) == plains && Gear.State.FoodCount(p) == 2 && Gear.State.PotionCount(p) == 3
            && Gear.State.Enabled(p, Gear.Slot.Potion2) && !Gear.State.Enabled(p, Gear.Slot.Food2),
            $"belt cell {Gear.State.Item(p, Gear.Slot.Belt)?.m_dropPrefab?.name ?? "empty"}, food {Gear.State.FoodCount(p)}, potion {Gear.State.PotionCount(p)}, potion 3 open {Gear.State.Enabled(p, Gear.Slot.Potion2)}, food 3 open {Gear.State.Enabled(p, Gear.Slot.Food2)} (expected 2, 3, True, False)");

        // Adds a stack of 3 minor healing meads; the cell is read again after the wait, and later
        // steps use whatever item the cell then holds.
        var mead = ((Humanoid)p).GetInventory().AddItem("MeadHealthMinor", 3, 1, 0, p.GetPlayerID(), p.GetPlayerName());
        var assigned = mead != null && Gear.State.Assign(p, Gear.Slot.Potion0, mead);
        yield return SelfTest.W(0.2f);
        mead = Gear.State.Bound(p, Gear.Slot.Potion0);
        Check("potion into its cell", assigned && mead != null && mead.m_dropPrefab?.name == "MeadHealthMinor" && mead.m_stack == 3,
            $"assign {assigned}, cell {Gear.State.Bound(p, Gear.Slot.Potion0)?.m_dropPrefab?.name ?? "empty"}");

        var food2 = ((Humanoid)p).GetInventory().AddItem("Raspberry", 5, 1, 0, p.GetPlayerID(), p.GetPlayerName());
        // Food1 is the second food cell, open because the belt gives two. food2Assigned is only
        // checked later, in the belt-off check.
        var food2Assigned = food2 != null && Gear.State.Assign(p, Gear.Slot.Food1, food2);
        yield return SelfTest.W(0.2f);
        food2 = Gear.State.Bound(p, Gear.Slot.Food1);

        // Belt off: the cells stay, closed and locked.
        p.UnequipItem(plains);
        yield return SelfTest.W(0.4f);
        // -1 stands for a missing mead, so the "no change" test then compares the stack with -1.
        int before = mead?.m_stack ?? -1;
        Gear.State.Drink(p, 0);
        yield return SelfTest.W(0.5f);
        // Both cells must still be bound to the very same item objects after the belt comes off.
        var safe = mead != null && Gear.State.Bound(p, Gear.Slot.Potion0) == mead && food2 != null && Gear.State.Bound(p, Gear.Slot.Food1) == food2 && food2Assigned;
        Check("belt off: items stay locked", safe && !Gear.State.Enabled(p, Gear.Slot.Potion0) && !Gear.State.Enabled(p, Gear.Slot.Food1) && mead.m_stack == before,
            $"potion cell {Gear.State.Bound(p, Gear.Slot.Potion0)?.m_dropPrefab?.name ?? "empty"} open {Gear.State.Enabled(p, Gear.Slot.Potion0)}, food 2 {Gear.State.Bound(p, Gear.Slot.Food1)?.m_dropPrefab?.name ?? "empty"} open {Gear.State.Enabled(p, Gear.Slot.Food1)}, "
            + $"hotkey drink {before} -> {mead?.m_stack} (expected kept, False, kept, False, no change)");

        // Belt on: the hotkey drinks from the locked cell.
        p.EquipItem(plains);
        yield return SelfTest.W(0.4f);
        // Read from the cell again after re-equipping. With 3 meads it expects 3 -> 2. An emptied
        // cell reads 0 and fails, and -1 would need -2.
        before = Gear.State.Bound(p, Gear.Slot.Potion0)?.m_stack ?? -1;
        Gear.State.Drink(p, 0);
        yield return SelfTest.W(0.8f);
        int after = Gear.State.Bound(p, Gear.Slot.Potion0)?.m_stack ?? 0;
        Check("belt on: hotkey drinks", after == before - 1, $"{before} -> {after} (expected one fewer)");
        // Belt comes off again, so the removal below runs on a locked cell.
        p.UnequipItem(plains);
        yield return SelfTest.W(SelfTest.ArenaBumpsMax);

        // Taking a locked item out: the cell empties and the item stays in the bag.
        mead = Gear.State.Bound(p, Gear.Slot.Potion0);
        // Clearing a locked cell must empty it and still leave the item in the inventory.
        Gear.State.Clear(p, Gear.Slot.Potion0);
        yield return SelfTest.W(0.2f);
        Check("locked item can be taken out", mead != null && ((Humanoid)p).GetInventory().ContainsItem(mead) && Gear.State.Bound(p, Gear.Slot.Potion0) == null,
            $"cell {Gear.State.Bound(p, Gear.Slot.Potion0)?.m_dropPrefab?.name ?? "empty"}, still in bag {((Humanoid)p).GetInventory().ContainsItem(mead)}");

        // A belt is tagged as jewellery, not utility.
        var tags = Loot.ItemTags.Of(blackForest);
        // A belt must carry the tags belt and jewellery and must not carry utility.
        Check("tags", tags.Has("belt") && tags.Has("jewellery") && !tags.Has("utility"),
            $"[{tags}] (expected belt, jewellery, no utility)");

        // No sockets on belts.
        Check("no sockets", !Loot.ItemSockets.CanHave(blackForest) && !Loot.ItemSockets.CanHave(mjWorn),
            $"belt {Loot.ItemSockets.CanHave(blackForest)}, Megingjord {Loot.ItemSockets.CanHave(mjWorn)} (expected False, False)");

        // A belt rolls its own pool: belt.* affixes only.
        var rarePool = new System.Collections.Generic.HashSet<string>();
        // rolled counts successful Generate calls; leaks counts affix defs without the belt.
        // prefix.
        int rolled = 0, leaks = 0;
        // Forty rare rolls, each on a fresh clone of the Plains template with its own custom data.
        for (int i = 0; i < 40; i++)
        {
            var pick = template.Clone();
            pick.m_customData = new System.Collections.Generic.Dictionary<string, string>();
            // A failed Generate is skipped and not counted. A roll with no envelope counts as
            // rolled but adds no affixes.
            if (!Loot.LootRoller.Generate(pick, 140, ItemRarity.Rare, 0f, rng, "selftest", out _))
                continue;
            rolled++;
            var envelope = Loot.GearEnvelope.Of(pick);
            if (envelope == null)
                continue;
            foreach (var affix in envelope.Affixes)
            {
                rarePool.Add(affix.Def);
                if (!affix.Def.StartsWith("belt.")) leaks++;
            }
        }

        // A pass needs at least one roll, at least 8 distinct affix defs and no foreign ones.
        Check("affix pool", rolled > 0 && rarePool.Count >= 8 && leaks == 0,
            $"{rolled} rares, {rarePool.Count} kinds, foreign {leaks}: {string.Join(" ", rarePool.OrderBy(x => x).ToArray())}");

        // plains still holds "food:2,potion:3" from above. The Contains tests are loose: any "2"
        // in the first line and any "3" in the second will pass.
        var plainsTip = PassiveTree.UI.ItemTooltip.ImplicitProbe(plains);
        Check("tooltip implicits", plainsTip.Count == 2 && plainsTip[0].Contains("2") && plainsTip[1].Contains("3"),
            "[" + string.Join(" | ", plainsTip.ToArray()) + "] (expected food 2, potion 3)");

        var mjTip = PassiveTree.UI.ItemTooltip.ImplicitProbe(mjWorn);
        // The first line must show Megingjord's own food count, the second must contain 150, and
        // the kind line must include the localized Jewellery group name.
        Check("Megingjord tooltip", mjTip.Count == 2 && mjTip[0].Contains(Belts.FoodCells(mjWorn).ToString()) && mjTip[1].Contains("150")
            && PassiveTree.UI.ItemTooltip.KindProbe(mjWorn).Contains(L.Id("ui.item.group.jewellery", "Jewellery")),
            $"[{string.Join(" | ", mjTip.ToArray())}], kind '{PassiveTree.UI.ItemTooltip.KindProbe(mjWorn)}' (expected +{Belts.FoodCells(mjWorn)} food slots, +150 carry weight, Jewellery)");

        var tipKind = PassiveTree.UI.ItemTooltip.KindProbe(blackForest);
        Check("tooltip group", tipKind.Contains(L.Id("ui.item.group.jewellery", "Jewellery")), $"kind line '{tipKind}'");

        // A belt upgrades to quality 3, with a cost every level.
        var deep = SelfTest.Give(p, "PT_BeltDeepNorth");
        // The recipe is found by the crafted item's prefab name, not by comparing ItemDrop
        // instances.
        var up = ObjectDB.instance.m_recipes.FirstOrDefault(r => r != null && r.m_item != null && r.m_item.gameObject.name == "PT_BeltDeepNorth");
        // Needs max quality 3, a cost above zero per level for every resource, and a station level
        // of at most 5 for quality 3.
        Check("upgradable", deep != null && deep.m_shared.m_maxQuality == 3 && up != null && up.m_resources.All(r => r.m_amountPerLevel > 0) && up.GetRequiredStationLevel(3) <= 5,
            $"max quality {deep?.m_shared.m_maxQuality}, per-level costs [{(up != null ? string.Join(",", up.m_resources.Select(r => r.m_amountPerLevel)) : "-")}], station for q3 {up?.GetRequiredStationLevel(3)} (expected 3, all >0, <=5)");

        // Without the Deep North belt the upgrade check is skipped and counts as neither pass nor
        // fail.
        if (deep != null)
        {
            // Quality 3 adds food power and potion duration lines; the character's stats pick them up.
            var q1Keys = Implicits.Of(deep).Select(x => x.Item1.Id).ToList();
            // q1Keys was read before this line, so it reflects the original quality; only the
            // lines for quality 3 are read after it.
            deep.m_quality = 3;
            var q3Keys = Implicits.Of(deep).Where(x => x.Item1 == Belts.FoodPower || x.Item1 == Belts.PotionDuration).Select(x => x.Item1.Id + " " + x.Item2).ToList();

            // Stats are read before equipping and again after the equip wait, the explicit
            // AfterChange and a further wait. Duration must rise by exactly 0.1 (to within 0.001);
            // food power only has to rise.
            var before2 = Progress.Current;
            var powerBefore = before2.Stats.Get(Stat.FoodPowerPct);
            var durationBefore = before2.Stats.Get(Stat.PotionDurationPct);
            p.EquipItem(deep);
            yield return SelfTest.W(SelfTest.ArenaBumpsMax);
            before2.AfterChange();
            yield return SelfTest.W(0.2f);
            var powerAfter = before2.Stats.Get(Stat.FoodPowerPct);
            var durationAfter = before2.Stats.Get(Stat.PotionDurationPct);
            Check("upgrade lines", !q1Keys.Contains(Belts.FoodPower.Id) && q3Keys.Count == 2
                                         && Mathf.Abs(durationAfter - durationBefore - 0.1f) < 0.001f && powerAfter > powerBefore,
                $"q1 lines [{string.Join(",", q1Keys)}], q3 lines [{string.Join(SelfTest.AgComma, q3Keys)}], "
                + $"food power {powerBefore:0.###} -> {powerAfter:0.###}, mead duration {durationBefore:0.###} -> {durationAfter:0.###} "
                + $"(expected no upgrade line at q1; food 10, mead 10; mead +0.10)");
            p.UnequipItem(deep);
            Clear(p);
            yield return SelfTest.W(0.2f);
        }

        SelfTest.Clear(p);
        yield return SelfTest.W(SelfTest.ArenaBumpsMax);
        // Covers every belt, unique ones included, plus Megingjord.
        var every = Belts.All.Select(k => k.Id).Concat(new[] { "BeltStrength" }).ToList();
        var held = new System.Collections.Generic.List<ItemDrop.ItemData>();
        int rarity = 0;
        foreach (var id in every)
        {
            var stack = SelfTest.Give(p, id);
            if (stack == null)
                continue;
            // The rarity cycles Common, Magic, Rare and advances only when Give succeeded, so the
            // third belt given is Rare; Common belts get no Generate roll.
            var tier = rarity % 3 == 0 ? ItemRarity.Common : rarity % 3 == 1 ? ItemRarity.Magic : ItemRarity.Rare;
            rarity++;
            if (tier != ItemRarity.Common)
                Loot.LootRoller.Generate(stack, 150, tier, 0f, rng, "selftest", out _);
            Implicits.Of(stack);
            held.Add(stack);
        }

        InventoryGui.instance?.Show(null);
        yield return SelfTest.W(1);
        // bag is null when there is no InventoryGui; it is still passed to SgShow.
        var bag = InventoryGui.instance != null ? InventoryGui.instance.m_playerGrid : null;
        var harmony = new Harmony("pov.selftest.belts");
        try
        {
            // sgFreeze is set only after Patch returns, so a failed patch leaves it false. The
            // error is logged and the screenshots are still taken.
            harmony.Patch(AccessTools.Method(typeof(UITooltip), "LateUpdate"), prefix: new HarmonyMethod(typeof(SelfTest), nameof(SelfTest.SgFreezeTip)));
            SelfTest.sgFreeze = true;
        }
        catch (Exception ex)
        {
            SelfTest.Line("  ! patch: " + ex.Message);
        }

        // This finally runs when the iteration ends or the enumerator is disposed. It clears the
        // freeze flag, hides the tooltip and removes this Harmony id's patches.
        try
        {
            yield return SelfTest.Shot("belts-bag");
            foreach (var stack in held)
            {
                yield return SelfTest.SgShow(bag, stack);
                // Each shot is named after the belt's prefab, after SgShow has put up its tooltip.
                yield return SelfTest.Shot("belt-tip-" + stack.m_dropPrefab.name);
            }
        }
        finally
        {
            SelfTest.sgFreeze = false;
            UITooltip.HideTooltip();
            harmony.UnpatchSelf();
        }

        InventoryGui.instance?.Hide();
        yield return SelfTest.W(SelfTest.ArenaBumpsMax);
        // Reports how many belts were given for screenshots; belts whose Give returned null are
        // not included.
        SelfTest.Line($"  belts left in the bag: {held.Count}");
        SelfTest.Line(bad == 0 ? "  belts: all ok" : $"  belts: {bad} FAIL");
    }
}
