/*
 * Runs one coroutine step that checks the implicit bonus lines produced by the item tooltip, then
 * stages a crafting bench for a screenshot. It gives the player a belt with a fixed implicit
 * string and compares the tooltip probe, with and without Alt, against lines built by
 * Implicits.Line. It then checks a cloned crafting preview, the prefab template and, when present,
 * the BeltStrength template. Failures are counted through the local Check and reported with Line.
 * The bench part teaches every enabled recipe, spawns a workbench, opens crafting, selects the
 * belt recipe, hovers its grid cell and calls Shot, and the finally block destroys the spawned
 * bench.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using PassiveTree.UI;
using Object = UnityEngine.Object;

namespace PassiveTree
{
    /// <summary>
    /// In-game verification harness. The tooltip is probed directly for the rolled and ranged implicit
    /// lines, and the crafting bench check comes back as a screenshot.
    /// </summary>
    public static partial class SelfTest
    {
        /// <summary>
        /// ErrStart is paired with ErrStop at both exits: the early break after a failed give and
        /// the end of the step.
        /// </summary>
        static IEnumerator ImplicitsStep(Player p)
        {
            ErrStart();
            int bad = 0;
            // Only failures print, and bad feeds the summary at the end.
            void Check(string what, bool ok, string detail)
            {
                if (ok) return;
                bad++;
                Line("  FAIL " + what + ": " + detail);
            }
            // The implicit lines of a tooltip probe on one line, for the failure detail.
            string ProbeText(List<string> rows) => "[" + string.Join(" | ", rows) + "]";
            Clear(p);
            var db = ObjectDB.instance;
            var beltA = Give(p, "PT_BeltPlains");
            // A missing belt is recorded as a failure, and errors are reported before leaving, so
            // the range summary line is never printed on this path.
            if (beltA == null) { Check("give", false, "no PT_BeltPlains"); Line($"  errors: {ErrStop()}"); yield break; }
            // Rolled values 2 and 3 are what the expected lines below contain, and with Alt each
            // value must be followed by the range (1-3).
            beltA.m_customData["pt.implicit"] = "food:2,potion:3";

            // The hover text. The tooltip gets called directly and what it produced is what the player
            // would see; holding Alt adds the range behind each rolled value.
            var plain = ItemTooltip.ImplicitProbe(beltA, false);
            var alt = ItemTooltip.ImplicitProbe(beltA, true);
            var shownBoth = new List<string> { Implicits.Line(Implicits.Food, "2"), Implicits.Line(Implicits.Potion, "3") };
            var altBoth = new List<string> { Implicits.Line(Implicits.Food, "2<color=#FFFFFF>(1-3)</color>"),
                Implicits.Line(Implicits.Potion, "3<color=#FFFFFF>(1-3)</color>") };
            // SequenceEqual needs the same lines in the same order, so food must come before
            // potion.
            Check("rolled, no Alt", plain.SequenceEqual(shownBoth),
                ProbeText(plain) + " (expected " + ProbeText(shownBoth) + ")");
            Check("rolled, Alt", alt.SequenceEqual(altBoth),
                ProbeText(alt) + " (expected " + ProbeText(altBoth) + ")");

            // What it costs on a bench. The crafting preview shows the range only and never gets rolled,
            // and the template is drawn the same way.
            var recipeItem = db.GetItemPrefab("PT_BeltPlains").GetComponent<ItemDrop>().m_itemData;
            // The preview starts from recipeItem.Clone() with quality 1, and m_dropPrefab falls
            // back to the PT_BeltPlains prefab when it is null.
            var crafted = recipeItem.Clone();
            crafted.m_quality = 1;
            crafted.m_dropPrefab = recipeItem.m_dropPrefab ?? db.GetItemPrefab("PT_BeltPlains");
            Implicits.MarkPreview(crafted);
            var crafting = new List<string>
                { Implicits.Line(Implicits.Food, "<color=#FFFFFF>(1-3)</color>"), Implicits.Line(Implicits.Potion, "<color=#FFFFFF>(1-3)</color>") };
            // Both Alt states must give the same range-only lines, and neither probe may leave
            // pt.implicit in the preview's custom data.
            foreach (bool alted in new[] { false, true })
            {
                var got = ItemTooltip.ImplicitProbe(crafted, alted);
                Check("crafting preview" + (alted ? ", Alt" : ""),
                    got.SequenceEqual(crafting) && !crafted.m_customData.ContainsKey("pt.implicit"),
                    ProbeText(got) + ", rolled into the preview " + crafted.m_customData.ContainsKey("pt.implicit")
                    + " (expected " + ProbeText(crafting) + ", False)");
            }
            // The template is probed without Alt and must also match the range-only lines without
            // gaining pt.implicit.
            var fresh = ItemTooltip.ImplicitProbe(recipeItem, false);
            Check("template", fresh.SequenceEqual(crafting) && !recipeItem.m_customData.ContainsKey("pt.implicit"),
                ProbeText(fresh) + " (expected " + ProbeText(crafting) + ")");

            // The null-conditionals skip this check when the BeltStrength prefab or its ItemDrop
            // is absent; the expected carry weight is whatever EquipCarryWeight returns, as text.
            var belt0 = db.GetItemPrefab("BeltStrength")?.GetComponent<ItemDrop>()?.m_itemData;
            if (belt0 != null)
            {
                var got = ItemTooltip.ImplicitProbe(belt0, true);
                var want = new List<string> { Implicits.Line(Implicits.Food, "<color=#FFFFFF>(1-3)</color>"),
                    Implicits.Line(Implicits.CarryWeight, Implicits.EquipCarryWeight(belt0).ToString()) };
                Check("Megingjord template (food 1-3, shown carry weight)", got.SequenceEqual(want),
                    "Megingjord " + ProbeText(got) + " (expected " + ProbeText(want) + ")");
            }

            // The whole thing at the bench: every recipe known, a workbench placed in front of the player,
            // the crafting tab open, the belt recipe selected and its grid cell hovered. The screenshot is
            // the layout check.
            var keepCells = new List<GameObject>();
            // keepCells collects spawned objects so the finally block can destroy them.
            try
            {
                foreach (var recipe in db.m_recipes)
                    if (recipe != null && recipe.m_item != null && recipe.m_enabled) p.AddKnownRecipe(recipe);
                // 2.5 units ahead of the player, with y snapped to the ground, rotated along
                // -forward so the bench faces the player.
                var at = p.transform.position + p.transform.forward * 2.5f;
                at.y = ZoneSystem.instance.GetGroundHeight(at);
                var bench = Object.Instantiate(ZNetScene.instance.GetPrefab("piece_workbench"), at,
                    Quaternion.LookRotation(-p.transform.forward));
                keepCells.Add(bench);
                yield return W(1.5f);
                bench.GetComponent<CraftingStation>().Interact(p, false, false);
                yield return W(1.5f);

                var inv = InventoryGui.instance;
                if (!inv.InCraftTab())
                {
                    // An exception from the tab switch is swallowed so the step goes on.
                    try { inv.OnTabCraftPressed(); } catch { }
                    yield return W(0.5f);
                }

                // The PT_BeltPlains recipe is searched by item name first, then any recipe whose
                // item passes Belts.Is; if both miss, idx stays -1, and selection and screenshot
                // are skipped.
                var idx = inv.m_availableRecipes.FindIndex(r => r.Recipe != null && r.Recipe.m_item != null
                    && r.Recipe.m_item.name == "PT_BeltPlains");
                if (idx < 0)
                    idx = inv.m_availableRecipes.FindIndex(r => r.Recipe != null && r.Recipe.m_item != null
                        && Belts.Is(r.Recipe.m_item.m_itemData));
                Line($"  implicits bench: station {p.GetCurrentCraftingStation()?.m_name ?? AgNone}, recipes {inv.m_availableRecipes.Count}, belt recipe index {idx}, category grid {CraftCategories.GridShown}");
                if (idx >= 0)
                {
                    var recipe = inv.m_availableRecipes[idx].Recipe;
                    AccessTools.Method(typeof(InventoryGui), "SetRecipe").Invoke(inv, new object[] { idx, false });
                    yield return W(0.6f);

                    // The static cells field is read by reflection; if it holds another type, the
                    // as cast gives null and no cell is found.
                    var cells = AccessTools.Field(typeof(CraftCategories), "cells").GetValue(null)
                        as List<(GameObject, Recipe)>;
                    // With no matching pair, FirstOrDefault returns the default tuple, whose Item1
                    // is null.
                    var cell = cells?.FirstOrDefault(c => c.Item2 == recipe).Item1;
                    var tip = cell != null
                        ? (cell.GetComponent<InventoryElement>()?.m_tooltip ?? cell.GetComponentInChildren<UITooltip>())
                        : null;
                    if (tip != null)
                    {
                        // After the hover starts, the tooltip is forced active and placed at
                        // corners[2], the top-right corner in GetWorldCorners order, shifted by
                        // GbClear along x, then clamped to the screen and refreshed.
                        tip.OnHoverStart(tip.gameObject);
                        if (UITooltip.m_tooltip != null)
                        {
                            UITooltip.m_tooltip.SetActive(true);
                            var rect = tip.transform as RectTransform;
                            var corners = new Vector3[4];
                            rect.GetWorldCorners(corners);
                            UITooltip.m_tooltip.transform.position = corners[2] + new Vector3(GbClear, 0f, 0f);
                            Utils.ClampUIToScreen(UITooltip.m_tooltip.transform.GetChild(0) as RectTransform);
                            ItemTooltip.RefreshCurrent();
                        }
                    }
                    else
                    {
                        // The screenshot is still taken on this path.
                        Line("  implicits bench: no grid cell for the belt recipe (category grid off?) - shot of the vanilla description");
                    }
                    yield return Shot("implicits-craft", 0.8f);
                }
                // Both hides run whether or not a belt recipe was found, but are skipped if an
                // exception escapes the steps above.
                UITooltip.HideTooltip();
                inv.Hide();
            }
            finally
            {
                // The null check passes over objects that are already destroyed.
                foreach (var c in keepCells) if (c != null) ZNetScene.instance.Destroy(c);
            }
            Line("  implicits ranges: " + (bad == 0 ? "OK" : bad + " problem(s)"));
            Line($"  errors: {ErrStop()}");
        }
    }
}
