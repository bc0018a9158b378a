/*
 * Runs as a coroutine that checks crafting in the live game by placing a crafting station and a
 * wooden chest in front of the player, putting Fish1 only in the chest, and pressing Craft through
 * InventoryGui methods looked up by reflection, then comparing the chest, bag and result counts.
 * It then adds a refund chance and accepts either outcome on each of three crafts, and presses
 * once more with the chest stat removed. Last, it builds the invite card twice and times when its
 * close button appears. Every failed check adds to one counter, and the finally block restores
 * settings and destroys the spawned objects.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using PassiveTree.UI;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        private static IEnumerator T1027bBStep(Player p)
        {
            // Paired with ErrStop on the last line, whose result is printed as the error summary.
            ErrStart();
            var bad = 0;
            var gui = InventoryGui.instance;
            var press = AccessTools.Method(typeof(InventoryGui), "OnCraftPressed");
            var craft = AccessTools.Method(typeof(InventoryGui), "DoCrafting");
            GameObject station = null, chestObj = null, card = null;
            // Captured before the try so the finally block can put both settings back whatever
            // happens in between.
            var menuSave = Plugin.NotifyCraft.Value;
            var joinSave = DiscordInvite.JoinPressed;
            try
            {
                // A 'one of' recipe at a crafting station that takes Fish1.
                var recipe = ObjectDB.instance.m_recipes
                    .FirstOrDefault(r => r != null && r.m_enabled && r.m_requireOnlyOneIngredient &&
                                         r.m_craftingStation != null && r.m_resources.Any(q => q?.m_resItem != null && q.m_resItem.name == "Fish1"));
                // Without such a recipe only this failure is recorded, and the run goes straight
                // to the invite card check.
                if (recipe == null)
                {
                    jov(false, "t1882 a 'one of' recipe with Fish1 exists", ref bad);
                }
                else
                {
                    Clear(p);
                    Rows(new Mod(Stat.CraftFromChests, 1f));
                    yield return W(ArenaBumpsMax);
                    // Ingredients are compared by their shared display name, which is what
                    // inventory items carry, so the bag holds none of them before crafting.
                    var ings = recipe.m_resources.Where(q => q?.m_resItem != null).Select(q => q.m_resItem.m_itemData.m_shared.m_name).Distinct().ToArray();
                    // ToList takes a copy so items can be removed while looping, and equipped
                    // items are unequipped before removal.
                    foreach (var bag in p.GetInventory().GetAllItems().Where(i => ings.Contains(i.m_shared.m_name)).ToList())
                    {
                        if (p.IsItemEquiped(bag))
                            p.UnequipItem(bag, false);
                        p.GetInventory().RemoveItem(bag);
                    }
                    // The recipe's station is spawned on the ground 2 m ahead of the player and
                    // the chest 1.5 m to its right, so both stay close to the player.
                    var perfab = ZNetScene.instance.GetPrefab(Utils.GetPrefabName(recipe.m_craftingStation.gameObject));
                    var place = p.transform.position + p.transform.forward * 2f;
                    place.y = ZoneSystem.instance.GetGroundHeight(place);
                    station = UnityEngine.Object.Instantiate(perfab, place, Quaternion.identity);
                    chestObj = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("piece_chest_wood"),
                        place + p.transform.right * 1.5f, Quaternion.identity);
                    // Gives the spawned objects a second to set up before their components are
                    // read.
                    yield return W(1f);
                    var cp = station.GetComponentInChildren<CraftingStation>();
                    var chest = chestObj.GetComponent<Container>();
                    var ing = recipe.m_resources.First(q => q.m_resItem.name == "Fish1");
                    var name = ing.m_resItem.m_itemData.m_shared.m_name;
                    var result = recipe.m_item.m_itemData.m_shared.m_name;
                    chest.GetInventory().AddItem("Fish1", 6, 1, 0, p.GetPlayerID(), p.GetPlayerName(), false, false);
                    chest.Save();
                    // The amount for quality 1, which is what one craft is checked to take.
                    var need = ing.GetAmount(1);
                    var chestBefore = ChestCount(chest);
                    var bagBefore = BagCount(name, p);
                    var resultBefore = ItemCount(result, p);
                    var fault = PressCraft(recipe, gui, press, p);
                    jov(fault == null, "t1882 'Craft' pressed with " + name + " only in the chest (recipe '" + recipe.name + "' at " + cp?.m_name + "): " + (fault ?? "craft started"), ref bad);
                    // The craft is only cancelled when the press reported no fault.
                    if (fault == null)
                        Cancel(gui, p);
                    yield return W(0.4f);
                    var chestAfter = ChestCount(chest);
                    var bagAfter = BagCount(name, p);
                    var resultAfter = ItemCount(result, p);
                    // Passes only if the whole amount came from the chest; with need 2 the chest
                    // must go 6 -> 4 while the bag stays at 0 and the result count rises.
                    jov(chestAfter == chestBefore - need && bagAfter == bagBefore && resultAfter > resultBefore,
                        $"t1882 butchered from the chest: chest {chestBefore} -> {chestAfter} (expected -{need}), bag {bagBefore} -> {bagAfter} (expected unchanged), {result} {resultBefore} -> {resultAfter} (expected up)", ref bad);
                    // With a save chance either the 'Materials saved!' message shows and the fish aren't spent,
                    // or they are spent without it. Over several tries to shrug off a freak miss.
                    Rows(new Mod(Stat.CraftFromChests, 1f), new Mod(Stat.RefundChance, 1f));
                    yield return W(ArenaBumpsMax);
                    Plugin.NotifyCraft.Value = true;
                    var saved = L.Id("ui.crafting.materials-saved", "Materials saved!");
                    var savedRolls = 0;
                    var spentRolls = 0;
                    for (var attempt = 0; attempt < 3; attempt++)
                    {
                        // Read once per attempt so the saved-message count can be compared before
                        // and after the press.
                        var queue = Traverse.Create(MessageHud.instance).Field("m_msgQeue").GetValue() as IEnumerable;
                        var msgBefore = SavedMsgCount(queue, saved);
                        var spentBefore = ChestCount(chest) + BagCount(name, p);
                        var resFirst = ItemCount(result, p);
                        fault = PressCraft(recipe, gui, press, p);
                        if (fault == null)
                            Cancel(gui, p);
                        // Chest and bag are summed, so fish refunded into either place count as
                        // not spent.
                        var spent = spentBefore - (ChestCount(chest) + BagCount(name, p));
                        var msgShown = SavedMsgCount(queue, saved) > msgBefore;
                        var crafted = ItemCount(result, p) > resFirst;
                        if (spent == 0) savedRolls++; else spentRolls++;
                        // A partial spend fails; with need 2, spent must be 0 with the message or
                        // 2 without it, so spent 1 is an error.
                        jov(fault == null & crafted && ((spent == 0 & msgShown) || (spent == need && !msgShown)),
                            $"t1882 with a save chance, craft {attempt + 1}: {fault ?? "started"}, made {crafted}, fish spent {spent}, 'Materials saved!' {msgShown} (expected: spent 0 with the message, or {need} without)", ref bad);
                        yield return W(0.2f);
                    }
                    // The save and spend tallies are only printed, not checked, since either roll
                    // is valid.
                    Line($"  info t1882 save roll: saved {savedRolls}, spent {spentRolls}");
                    // Clearing the rows drops the chest stat; the fish are then taken out of the
                    // bag so only the chest holds them.
                    Rows();
                    yield return W(ArenaBumpsMax);
                    foreach (var bag2 in p.GetInventory().GetAllItems().Where(i => i.m_shared.m_name == name).ToList())
                        p.GetInventory().RemoveItem(bag2);
                    var chestBagOnly = ChestCount(chest);
                    var resultBagOnly = ItemCount(result, p);
                    var faultBagOnly = PressCraft(recipe, gui, press, p);
                    // Resets the craft timer right after the press, then checks that the chest and
                    // result counts did not change and that no exception was reported.
                    gui.m_craftTimer = -1f;
                    jov(!(faultBagOnly ?? "").Contains("Exception") && ChestCount(chest) == chestBagOnly && ItemCount(result, p) == resultBagOnly,
                        $"t1882 without the chest node: press {faultBagOnly ?? "started"} (no exception expected), chest {chestBagOnly} -> {ChestCount(chest)}, result {resultBagOnly} -> {ItemCount(result, p)}", ref bad);
                }
                // Clears the recipe and station before the card test so nothing from the crafting
                // checks carries over.
                gui.m_craftRecipe = null;
                p.SetCraftingStation(null);
                // The invite card's close button must show after its delay: about 3 s, or 1 s once join was pressed.
                card = new GameObject("t1898-canvas", typeof(RectTransform), typeof(Canvas));
                card.GetComponent<Canvas>().renderMode = RenderMode.ScreenSpaceOverlay;
                var build = AccessTools.Method(typeof(DiscordInvite), "Build");
                // Runs once with join not pressed and once with it pressed; Close first so each
                // pass builds a fresh card.
                foreach (var joined in new[] { false, true })
                {
                    DiscordInvite.JoinPressed = joined;
                    DiscordInvite.Close();
                    build.Invoke(null, new object[] { card.transform });
                    var close = card.GetComponentsInChildren<Image>(true)
                        .FirstOrDefault(i => i.name == "CloseHit");
                    // Unscaled time keeps the measurement independent of time scale; the loop
                    // polls every frame for up to 4.5 s, and seen stays -1 if the button never
                    // shows, which fails.
                    var t0 = Time.unscaledTime;
                    var seen = -1f;
                    while (close != null && Time.unscaledTime - t0 < 4.5f)
                    {
                        if (close.gameObject.activeSelf) { seen = Time.unscaledTime - t0; break; }
                        yield return null;
                    }
                    var expected = joined ? 1f : 3f;
                    // Accepts from 0.1 s early to 0.4 s late, so with join pressed the button must
                    // show between 0.9 and 1.4 s.
                    jov(close != null && seen >= expected - 0.1f && seen <= expected + 0.4f,
                        $"t1898 joined flag {joined}: CloseDelay {DiscordInvite.CloseDelay:0.##} s, close line appeared after {seen:0.00} s (expected ~{expected:0} s)", ref bad);
                    DiscordInvite.Close();
                    yield return null;
                }
            }
            finally
            {
                DiscordInvite.Close();
                DiscordInvite.JoinPressed = joinSave;
                Plugin.NotifyCraft.Value = menuSave;
                if (gui != null)
                {
                    gui.m_craftTimer = -1f;
                    gui.m_craftRecipe = null;
                }
                p.SetCraftingStation(null);
                if (card != null) UnityEngine.Object.Destroy(card);
                // The chest and station are removed through ZNetScene because they were spawned
                // from its prefabs, while the card is a plain GameObject.
                if (chestObj != null) ZNetScene.instance.Destroy(chestObj);
                if (station != null) ZNetScene.instance.Destroy(station);
                Rows();
            }
            // Confirms after cleanup that the join flag is back to its saved value.
            Line($"  t1898 flag restored: {DiscordInvite.JoinPressed == joinSave} ({joinSave})");
            Line("  t1027b-b: " + (bad == 0 ? "OK" : bad + " problem(s)"));
            Line("  errors: " + ErrStop());
        }
    }
}
