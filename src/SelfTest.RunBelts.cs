/*
 * Runs an in-game coroutine that checks belts and reports how many checks failed. It checks, in
 * order, the crafting recipes and icons, the implicit food and potion cells, how cells behave as a
 * belt is worn and removed, tags and sockets, the affix pool, tooltip lines and the quality 3
 * upgrade. Finally it photographs each belt's tooltip while a Harmony patch holds the tooltip
 * still. The steps share the player, one seeded generator and items made in earlier steps, such as
 * beltA, beltB, beltC and beltTemplate, so their order matters.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using PassiveTree.Gear;
using PassiveTree.Loot;
using PassiveTree.UI;
using UnityEngine;
using Random = System.Random;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        /// <summary>
        /// This is an iterator, so nothing runs until a caller steps through it. Each yield hands
        /// control back between steps so that equip, assign and drink calls can take effect before
        /// the next read.
        /// </summary>
        public static IEnumerator RunBelts(Player p)
        {
            // Counts failed checks; the summary line at the end reports all ok only when this is
            // still zero.
            int bad = 0;

            void Check(string name, bool ok, string detail)
            {
                // The local function captures bad, so each failing Check adds one and each passing
                // Check adds nothing.
                bad += ok ? 0 : 1;
            }

            // ---------------------------------------------------------------- belts

            Clear(p);
            yield return W(0.3f);

            ObjectDB db = ObjectDB.instance;

            // Every belt that is not unique has an icon and a workbench recipe at its station level.
            {
                // Only belts not marked Unique are checked here, since the rules below apply to
                // crafted belts; BeltStrength is checked on its own further down.
                foreach (Belts.Kind k in Belts.All.Where(x => !x.Unique))
                {
                    ItemDrop drop = db.GetItemPrefab(k.Id)?.GetComponent<ItemDrop>();
                    // The recipe is matched by reference to the prefab's ItemDrop and the first
                    // match wins; with no ItemDrop the recipe is taken as null.
                    Recipe r = drop != null ? db.m_recipes.FirstOrDefault(x => x != null && x.m_item == drop) : null;
                    // Lists the recipe's resources as amount and name pairs for the detail text,
                    // or "-" when there is no recipe; the ok test below does not use it.
                    string station = r != null ? string.Join(AgComma, r.m_resources.Select(x => x.m_amount + " " + x.m_resItem.name).ToArray()) : "-";
                    // Passes only with an icon, a station whose name starts with piece_workbench,
                    // a minimum level equal to k.Station, and as many resources as k.Recipe has;
                    // the resources themselves are only counted, not compared.
                    bool ok = drop != null && drop.m_itemData.GetIcon() != null && r != null
                              && r.m_craftingStation != null && r.m_craftingStation.name.StartsWith("piece_workbench")
                              && r.m_minStationLevel == k.Station && r.m_resources.Length == k.Recipe.Length;
                    Check(k.Id + " recipe", ok, $"'{(drop != null ? Localization.instance.Localize(drop.m_itemData.m_shared.m_name) : "-")}', icon {drop?.m_itemData.GetIcon() != null}, {r?.m_craftingStation?.name ?? "no recipe"} {r?.m_minStationLevel} (expected workbench {k.Station}), {station}");
                }
            }

            ItemDrop.ItemData strength = db.GetItemPrefab("BeltStrength")?.GetComponent<ItemDrop>()?.m_itemData;
            Check("Megingjord is a belt", strength != null && Belts.Is(strength) && strength.m_shared.m_equipStatusEffect != null,
                $"is {Belts.Is(strength)}, keeps its status effect {strength?.m_shared.m_equipStatusEffect?.name ?? AgNone}");
            // The subtitle must equal the empty string exactly, on BeltStrength and on every entry
            // of Belts.All, so a missing prefab yields null and fails.
            Check("no Utility item subtitle", strength != null && strength.m_shared.m_subtitle == "" && Belts.All.All(q => db.GetItemPrefab(q.Id)?.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_subtitle == ""),
                "Megingjord '" + (strength != null ? strength.m_shared.m_subtitle : null) + "' (expected empty, all belts too)");

            ItemDrop.ItemData beltA = Give(p, "PT_BeltBlackForest");
            ItemDrop.ItemData beltB = Give(p, "PT_BeltPlains");
            ItemDrop.ItemData beltC = Give(p, "BeltStrength");
            // FoodCells is read twice to prove the roll happens once and is stored; a first read
            // of 2 must give 2 again and leave "food:2" under pt.implicit.
            int aFood = Belts.FoodCells(beltA);
            int aFood2 = Belts.FoodCells(beltA);
            string aBonus = beltA != null && beltA.m_customData.TryGetValue("pt.implicit", out string v) ? v : "";
            Check("implicit kept", aFood >= 1 && aFood <= 3 && aFood == aFood2 && aBonus == "food:" + aFood,
                $"food {aFood} then {aFood2}, stored '{aBonus}' (expected 1-3, same, food:N)");
            // The Black Forest belt must roll no potion cells; potion cells are expected only from
            // the Plains belt on.
            Check("no potions before the Plains", Belts.PotionCells(beltA) == 0,
                $"Forest Watch potion cells {Belts.PotionCells(beltA)} (expected 0)");

            int bPotion = Belts.PotionCells(beltB);
            Check("potions from the Plains", bPotion >= 1 && bPotion <= 3,
                $"Sun Steppe food {Belts.FoodCells(beltB)}, potion {bPotion} (expected 1-3)");
            Check("Megingjord food 1-3", Belts.FoodCells(beltC) >= 1 && Belts.FoodCells(beltC) <= 3 && Belts.PotionCells(beltC) == 0,
                $"food {Belts.FoodCells(beltC)}, potion {Belts.PotionCells(beltC)} (expected 1-3, 0)");

            // A belt as it drops rolls its cells once.
            ItemDrop.ItemData beltTemplate = db.GetItemPrefab("PT_BeltPlains").GetComponent<ItemDrop>().m_itemData;
            // The prefab's own item data must stay unrolled, with a food value of 1 and no stored
            // pt.implicit entry.
            Check("template not rolled", Implicits.Value(beltTemplate, Implicits.Food) == 1 && !beltTemplate.m_customData.ContainsKey("pt.implicit"),
                $"template food {Implicits.Value(beltTemplate, Implicits.Food)}, stored {beltTemplate.m_customData.ContainsKey("pt.implicit")} (expected 1, False)");
            // The fixed seed makes the rolls repeatable; the same generator is reused by the affix
            // and shot steps, so later results depend on how many draws came before.
            var rng = new Random(1210);
            ItemDrop.ItemData rolled = beltTemplate.Clone();
            // The clone gets a dictionary of its own that starts empty, so Roll writes into the
            // clone and not into the template's data.
            rolled.m_customData = new Dictionary<string, string>();
            Implicits.Roll(rolled, rng);
            // A Plains belt should roll exactly two implicits, food and potion.
            Check("rolled on loot", Implicits.Of(rolled).Count == 2,
                $"'{(rolled.m_customData.TryGetValue("pt.implicit", out string rb) ? rb : "")}' (expected food and potion)");

            // No belt, no food or potion cells, and the keys stay shut.
            Check("no belt", State.FoodCount(p) == 0 && State.PotionCount(p) == 0 && !State.Enabled(p, Slot.Food0),
                $"food {State.FoodCount(p)}, potion {State.PotionCount(p)}, food 1 open {State.Enabled(p, Slot.Food0)} (expected 0, 0, False)");

            // ---------------------------------------------------------------- belt items in the bag

            // On, then assign both a potion and a food to their cells.
            beltB.m_customData["pt.implicit"] = "food:2,potion:3";
            // The stored string forces two food and three potion cells, so Food0 and Food1 open
            // while Food2 stays shut, and Potion0 through Potion2 open.
            p.EquipItem(beltB);
            yield return W(0.3f);
            Check("Sun Steppe 2/3 worn", State.Item(p, Slot.Belt) == beltB && State.FoodCount(p) == 2 && State.PotionCount(p) == 3
                && State.Enabled(p, Slot.Potion2) && !State.Enabled(p, Slot.Food2),
                $"belt cell {State.Item(p, Slot.Belt)?.m_dropPrefab?.name ?? "empty"}, food {State.FoodCount(p)}, potion {State.PotionCount(p)}, potion 3 open {State.Enabled(p, Slot.Potion2)}, food 3 open {State.Enabled(p, Slot.Food2)} (expected 2, 3, True, False)");

            ItemDrop.ItemData potion = p.GetInventory().AddItem("MeadHealthMinor", 3, 1, 0, p.GetPlayerID(), p.GetPlayerName(), false, false);
            // Assign is tried only when AddItem returned a stack of three.
            bool assigned = potion != null && State.Assign(p, Slot.Potion0, potion);
            yield return W(0.2f);
            // The cell's item is read back so that later checks compare against what the cell
            // actually holds.
            potion = State.Bound(p, Slot.Potion0);
            Check("potion into its cell", assigned && potion != null && potion.m_dropPrefab?.name == "MeadHealthMinor" && potion.m_stack == 3,
                $"assign {assigned}, cell {State.Bound(p, Slot.Potion0)?.m_dropPrefab?.name ?? "empty"}");

            ItemDrop.ItemData food = p.GetInventory().AddItem("Raspberry", 5, 1, 0, p.GetPlayerID(), p.GetPlayerName(), false, false);
            bool assignedFood = food != null && State.Assign(p, Slot.Food1, food);
            yield return W(0.2f);
            food = State.Bound(p, Slot.Food1);

            // With the belt off, its cells close while the bindings should stay in place.
            p.UnequipItem(beltB);
            yield return W(0.4f);
            // The stack is saved before the drink so the check can prove a closed cell drinks
            // nothing; it is -1 when no potion was bound.
            int potionAfter = potion != null ? potion.m_stack : -1;
            State.Drink(p, 0);
            yield return W(0.5f);
            // Both bindings must still point to the same objects after unequipping, and the food
            // assignment must have succeeded.
            bool stillLocked = potion != null && State.Bound(p, Slot.Potion0) == potion
                             && food != null && State.Bound(p, Slot.Food1) == food && assignedFood;
            Check("belt off: items stay locked", stillLocked && !State.Enabled(p, Slot.Potion0) && !State.Enabled(p, Slot.Food1)
                && potion.m_stack == potionAfter,
                $"potion cell {State.Bound(p, Slot.Potion0)?.m_dropPrefab?.name ?? "empty"} open {State.Enabled(p, Slot.Potion0)}, food 2 {State.Bound(p, Slot.Food1)?.m_dropPrefab?.name ?? "empty"} open {State.Enabled(p, Slot.Food1)}, " +
                $"hotkey drink {potionAfter} -> {potion?.m_stack} (expected kept, False, kept, False, no change)");

            p.EquipItem(beltB);
            yield return W(0.4f);
            // A missing cell reads -1 here but 0 after the drink, so an empty cell can never pass;
            // a stack of 1 that drinks down to an emptied cell passes as 1 to 0.
            int onBefore = State.Bound(p, Slot.Potion0)?.m_stack ?? -1;
            State.Drink(p, 0);
            yield return W(0.8f);
            int onAfter = State.Bound(p, Slot.Potion0)?.m_stack ?? 0;
            // With the belt worn, drink index 0 must use exactly one potion, for example 3 to 2.
            Check("belt on: hotkey drinks", onAfter == onBefore - 1, $"{onBefore} -> {onAfter} (expected one fewer)");

            p.UnequipItem(beltB);
            yield return W(0.3f);
            potion = State.Bound(p, Slot.Potion0);
            // Clearing works even while the cell is closed; the potion must leave the cell but
            // stay in the inventory.
            State.Clear(p, Slot.Potion0);
            yield return W(0.2f);
            Check("locked item can be taken out", potion != null && p.GetInventory().ContainsItem(potion) && State.Bound(p, Slot.Potion0) == null,
                $"cell {State.Bound(p, Slot.Potion0)?.m_dropPrefab?.name ?? "empty"}, still in bag {p.GetInventory().ContainsItem(potion)}");

            // ---------------------------------------------------------------- belt grants
            ItemTags tags = ItemTags.Of(beltA);
            // A belt must carry the belt and jewellery tags and must not carry utility.
            Check("tags", tags.Has("belt") && tags.Has("jewellery") && !tags.Has("utility"), $"[{tags}] (expected belt, jewellery, no utility)");
            Check("no sockets", !ItemSockets.CanHave(beltA) && !ItemSockets.CanHave(beltC), $"belt {ItemSockets.CanHave(beltA)}, Megingjord {ItemSockets.CanHave(beltC)} (expected False, False)");

            {
                // The affix pool holds 8+ kinds, all of them belt affixes.
                var kinds = new HashSet<string>();
                int rares = 0;
                int foreign = 0;
                // Tries 40 rare rolls at level 140 from the Plains template; failed rolls and
                // items without an envelope are skipped, so rares counts only successful rolls.
                for (int i = 0; i < 40; i++)
                {
                    ItemDrop.ItemData rolledB = beltTemplate.Clone();
                    rolledB.m_customData = new Dictionary<string, string>();
                    if (!LootRoller.Generate(rolledB, 140, ItemRarity.Rare, 0f, rng, "selftest", out _))
                    {
                        continue;
                    }
                    rares++;
                    GearEnvelope env = GearEnvelope.Of(rolledB);
                    if (env == null)
                    {
                        continue;
                    }
                    foreach (GearEnvelope.Affix a in env.Affixes)
                    {
                        kinds.Add(a.Def);
                        // Any affix whose Def lacks the belt. prefix counts as foreign, and a
                        // single one fails the check.
                        if (!a.Def.StartsWith("belt."))
                        {
                            foreign++;
                        }
                    }
                }
                // The pool needs at least one rare, at least 8 distinct affix defs, and no foreign
                // affix.
                Check("affix pool", rares > 0 && kinds.Count >= 8 && foreign == 0,
                    $"{rares} rares, {kinds.Count} kinds, foreign {foreign}: {string.Join(" ", kinds.OrderBy(x => x).ToArray())}");
            }

            {
                List<string> lines = ItemTooltip.ImplicitProbe(beltB);
                // This depends on beltB still holding the forced food:2,potion:3 string, with food
                // on the first line and potion on the second; it only tests that each line
                // contains that digit.
                Check("tooltip implicits", lines.Count == 2 && lines[0].Contains("2") && lines[1].Contains("3"), "[" + string.Join(" | ", lines.ToArray()) + "] (expected food 2, potion 3)");
                List<string> lines2 = ItemTooltip.ImplicitProbe(beltC);
                // BeltStrength's second implicit line must mention 150, and its kind line must
                // contain the localised jewellery group name.
                Check("Megingjord tooltip", lines2.Count == 2 && lines2[0].Contains(Belts.FoodCells(beltC).ToString()) && lines2[1].Contains("150")
                    && ItemTooltip.KindProbe(beltC).Contains(L.Id("ui.item.group.jewellery", "Jewellery")),
                    "[" + string.Join(" | ", lines2.ToArray()) + "], kind '" + ItemTooltip.KindProbe(beltC) + "' (expected +" + Belts.FoodCells(beltC) + " food slots, +150 carry weight, Jewellery)");
                string kind = ItemTooltip.KindProbe(beltA);
                Check("tooltip group", kind.Contains(L.Id("ui.item.group.jewellery", "Jewellery")), "kind line '" + kind + "'");
            }

            // A belt upgrades to quality 3; there it gains food power and potion duration lines.
            {
                ItemDrop.ItemData beltD = Give(p, "PT_BeltDeepNorth");
                // The recipe is found by the name of the item's GameObject, not by reference as in
                // the first loop.
                Recipe beltRecipe = ObjectDB.instance.m_recipes.FirstOrDefault(x => x != null && x.m_item != null && x.m_item.gameObject.name == "PT_BeltDeepNorth");
                // A belt passes only with a maximum quality of 3, a per-level cost above zero for
                // every resource, and a required station level of at most 5 at quality 3.
                Check("upgradable", beltD != null && beltD.m_shared.m_maxQuality == 3 && beltRecipe != null
                    && beltRecipe.m_resources.All(x => x.m_amountPerLevel > 0) && beltRecipe.GetRequiredStationLevel(3) <= 5,
                    $"max quality {beltD?.m_shared.m_maxQuality}, per-level costs [{(beltRecipe != null ? string.Join(",", beltRecipe.m_resources.Select(x => x.m_amountPerLevel)) : "-")}], station for q3 {beltRecipe?.GetRequiredStationLevel(3)} (expected 3, all >0, <=5)");
                if (beltD != null)
                {
                    var upAt1 = Implicits.Of(beltD).Select(x => x.Item1.Id).ToList();
                    // Quality is set directly rather than crafted, so the implicits read next
                    // reflect quality 3 alone.
                    beltD.m_quality = 3;
                    var upAt3 = Implicits.Of(beltD).Where(x => ReferenceEquals(x.Item1, Belts.FoodPower)
                        || ReferenceEquals(x.Item1, Belts.PotionDuration)).Select(x => x.Item1.Id + " " + x.Item2).ToList();
                    // Stats are read before equipping and again after equipping and AfterChange,
                    // so each check is a difference between the two.
                    Progress beltPlayer = Progress.Current;
                    float beltFood = beltPlayer.Stats.Get(Stat.FoodPowerPct);
                    float beltMead = beltPlayer.Stats.Get(Stat.PotionDurationPct);
                    p.EquipItem(beltD);
                    yield return W(0.3f);
                    beltPlayer.AfterChange();
                    yield return W(0.2f);
                    float beltFood3 = beltPlayer.Stats.Get(Stat.FoodPowerPct);
                    float beltMead3 = beltPlayer.Stats.Get(Stat.PotionDurationPct);
                    // Neither upgrade line may appear at quality 1 and both must appear at quality
                    // 3; mead duration must rise by 0.10 within 0.001, while food power only has
                    // to rise.
                    Check("upgrade lines", !upAt1.Contains(Belts.FoodPower.Id) && !upAt1.Contains(Belts.PotionDuration.Id) && upAt3.Count == 2
                        && Mathf.Abs(beltMead3 - beltMead - 0.10f) < 0.001f && beltFood3 > beltFood,
                        $"q1 lines [{string.Join(",", upAt1)}], q3 lines [{string.Join(AgComma, upAt3)}], food power {beltFood:0.###} -> {beltFood3:0.###}, mead duration {beltMead:0.###} -> {beltMead3:0.###} (expected no upgrade line at q1; food 10, mead 10; mead +0.10)");
                    p.UnequipItem(beltD);
                    Clear(p);
                    yield return W(0.2f);
                }
            }

            Clear(p);
            yield return W(0.3f);

            // ---------------------------------------------------------------- shots

            var everyBelt = new List<ItemDrop.ItemData>();
            // spin cycles rarities across the belts that exist: the first is Common, the second
            // Magic, the third Rare, the fourth Common again.
            int spin = 0;
            // BeltStrength is added to the ids from Belts.All so it is photographed too.
            foreach (string prefab in Belts.All.Select(k => k.Id).Concat(new[] { "BeltStrength" }))
            {
                ItemDrop.ItemData it = Give(p, prefab);
                if (it == null)
                {
                    continue;
                }
                ItemRarity r = spin % 3 == 0 ? ItemRarity.Common : spin % 3 == 1 ? ItemRarity.Magic : ItemRarity.Rare;
                spin++;
                if (r != ItemRarity.Common)
                {
                    // Common belts are left as given; the result of Generate is not checked, so a
                    // failed roll still gets photographed.
                    LootRoller.Generate(it, 150, r, 0f, rng, "selftest", out _);
                }
                // The return value is discarded; only the call itself matters at this point.
                Implicits.Of(it);
                everyBelt.Add(it);
            }

            InventoryGui.instance?.Show(null, 1);
            yield return W(1f);
            // ig stays null when there is no InventoryGui instance.
            InventoryGrid ig = InventoryGui.instance != null ? InventoryGui.instance.m_playerGrid : null;

            // The tooltip is held in place while the shots are taken.
            var probe = new HarmonyLib.Harmony("pov.selftest.belts");
            {
                try
                {
                    probe.Patch(AccessTools.Method(typeof(UITooltip), "LateUpdate"),
                        new HarmonyMethod(typeof(SelfTest), nameof(SgFreezeTip)));
                    // The freeze flag is set only after the patch succeeds; if patching throws,
                    // the message is logged and the shots are still taken.
                    sgFreeze = true;
                }
                catch (Exception e)
                {
                    Line("  ! patch: " + e.Message);
                }
            }

            try
            {
                // The first shot shows the whole bag before any single tooltip.
                yield return Shot("belts-bag", 0.4f);

                foreach (ItemDrop.ItemData it in everyBelt)
                {
                    // Each belt's tooltip is shown through the player grid and then captured under
                    // a name built from the prefab.
                    yield return SgShow(ig, it);
                    yield return Shot("belt-tip-" + it.m_dropPrefab.name, 0.4f);
                }
            }
            finally
            {
                // finally also runs when the iterator is disposed early, so the flag is reset, the
                // tooltip hidden and the patch removed even if the shots stop partway.
                sgFreeze = false;
                UITooltip.HideTooltip();
                // UnpatchSelf removes only the patches registered under this Harmony id.
                probe.UnpatchSelf();
            }

            InventoryGui.instance?.Hide();
            yield return W(0.3f);

            // Reports how many belts Give returned for the shot loop.
            Line($"  belts left in the bag: {everyBelt.Count}");
            // bad also counts checks that failed in the earlier sections, not only in the shots.
            Line(bad == 0 ? "  belts: all ok" : $"  belts: {bad} FAIL");
            yield break;
        }
    }
}
