/*
 * Two coroutine self-tests, each opened with ErrStart and closed with ErrStop, that count their
 * own failures in a local bad and end with a summary line. Level compares the craft level of
 * several prefabs with their biome's level, then applies runes to fresh rag tunics and checks the
 * item level in their gear envelope. ImplicitRanges checks the implicit lines that
 * ItemTooltip.ImplicitProbe builds for a rolled belt, a crafting preview, the prefab template and
 * Megingjord. It then spawns a workbench, opens its craft tab, hovers the belt recipe's grid cell
 * and takes a screenshot, destroying the bench afterwards.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using PassiveTree.UI;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        public static IEnumerator Level(Player p)
        {
            ErrStart();
            var bad = 0;
            // Eq counts a failure and marks its log line with FAIL.
            void Eq(bool ok, string what)
            {
                if (!ok) bad++;
                Line("  " + what + (ok ? "" : "  ! FAIL"));
            }
            // Each pair is a prefab name and the biome level its craft level must equal.
            foreach (var (item, want) in new[]{
                ("ArmorRagsChest",      BiomeLevels.Of(Heightmap.Biome.Meadows)),
                ("ArmorLeatherChest",   BiomeLevels.Of(Heightmap.Biome.Meadows)),
                ("ArmorBronzeChest",    BiomeLevels.Of(Heightmap.Biome.BlackForest)),
                ("ArmorWolfChest",      BiomeLevels.Of(Heightmap.Biome.Mountain)),
                ("ArmorMageChest_Ashlands", BiomeLevels.Of(Heightmap.Biome.AshLands)),
                ("HelmetBerserkerHood", BiomeLevels.Of(Heightmap.Biome.BlackForest)),
                ("AxeBronze",           BiomeLevels.Of(Heightmap.Biome.BlackForest)),
                ("CrossbowArbalest",    BiomeLevels.Of(Heightmap.Biome.Mistlands)),
            })
            {
                // A prefab missing from ObjectDB is logged and skipped, and it does not count as a
                // failure.
                if (ObjectDB.instance.GetItemPrefab(item) == null) { Line("  " + item + ": no such item, skipped"); continue; }
                var got = PassiveTree.Loot.CraftLevel.OfPrefab(item);
                Eq(got == want, $"craft level {item}: {got} (expected {want})");
            }
            // Clear and Rows are called both before and after the rune checks, so the two checks
            // sit between the same pair of calls.
            Clear(p);
            Rows();
            yield return W(0.3f);

            var rag = GiveRaw(p, "ArmorRagsChest");
            yield return W(0.2f);
            string reason = null;
            // When GiveRaw returns null, the && stops before Apply, reason stays null and the
            // check below fails.
            bool applied = rag != null && PassiveTree.Loot.RuneActions.Apply("PT_RuneOfSpark", rag, out reason, out _);
            var env = rag != null ? PassiveTree.Loot.GearEnvelope.Of(rag) : null;
            // The check needs a successful Apply and an envelope whose item level equals the
            // Meadows level.
            Eq(applied && env != null && env.ItemLevel == BiomeLevels.Of(Heightmap.Biome.Meadows),
               $"Rune of Spark on a fresh rag tunic: {applied} ({reason}), item level {env?.ItemLevel} (expected 1)");

            var tagged = GiveRaw(p, "ArmorRagsChest");
            yield return W(0.2f);
            if (tagged != null)
            {
                // The envelope gets a new 32-hex-digit guid ("N" format), origin "craft" and item
                // level 246, and the tunic is made Magic, so the rune meets a tunic that already
                // carries a high level.
                new PassiveTree.Loot.GearEnvelope { Guid = Guid.NewGuid().ToString("N"), Origin = "craft", ItemLevel = 246 }.Write(tagged);
                Rarity.Set(tagged, ItemRarity.Magic);
                // Whether Apply succeeds and its reason are only logged; the check passes only if
                // the level ends at 1.
                var still = PassiveTree.Loot.RuneActions.Apply("PT_RuneOfWeaving", tagged, out var why, out _);
                var e2 = PassiveTree.Loot.GearEnvelope.Of(tagged);
                Eq(e2 != null && e2.ItemLevel == 1,
                   $"rag tunic stamped 246 by the old build, after a Rune of Weaving ({still}, {why}): item level {e2?.ItemLevel} (expected 1)");
            }

            Clear(p);
            Rows();
            Line("  ilvl1021: " + (bad == 0 ? "OK" : bad + " problem(s)"));
            Line("  errors: " + ErrStop());
        }

        public static IEnumerator ImplicitRanges(Player p)
        {
            ErrStart();
            var bad = 0;
            // Only failures print, and bad feeds the summary at the end.
            void Check(string what, bool ok, string detail)
            {
                // Passing checks print nothing, so a clean run shows only the summary and error
                // lines.
                if (ok) return;
                bad++;
                Line("  FAIL " + what + ": " + detail);
            }
            Clear(p);
            var db = ObjectDB.instance;
            var belt = Give(p, "PT_BeltPlains");
            if (belt == null)
            {
                // Bailing out here still calls ErrStop, so the ErrStart bracket is closed.
                Check("give", false, "no PT_BeltPlains");
                Line("  errors: " + ErrStop());
                yield break;
            }
            // Writes a fixed roll under "pt.implicit" as comma-separated name:value pairs. Without
            // Alt the expected lines show only the values 2 and 3; with Alt each value is followed
            // by its white (1-3) range.
            belt.m_customData["pt.implicit"] = "food:2,potion:3";
            var plain = ItemTooltip.ImplicitProbe(belt, false);
            var alt = ItemTooltip.ImplicitProbe(belt, true);
            var wantPlain = new List<string> { Implicits.Line(Implicits.Food, "2"), Implicits.Line(Implicits.Potion, "3") };
            var wantAlt = new List<string>
            {
                Implicits.Line(Implicits.Food, "2<color=#FFFFFF>(1-3)</color>"),
                Implicits.Line(Implicits.Potion, "3<color=#FFFFFF>(1-3)</color>")
            };
            Check("rolled, no Alt", plain.SequenceEqual(wantPlain), Joined(plain) + " (expected " + Joined(wantPlain) + ")");
            Check("rolled, Alt", alt.SequenceEqual(wantAlt), Joined(alt) + " (expected " + Joined(wantAlt) + ")");

            var template = db.GetItemPrefab("PT_BeltPlains").GetComponent<ItemDrop>().m_itemData;
            // The preview is a clone of the prefab's item data at quality 1, and its drop prefab
            // falls back to the prefab itself when the template has none.
            var preview = template.Clone();
            preview.m_quality = 1;
            preview.m_dropPrefab = template.m_dropPrefab ?? db.GetItemPrefab("PT_BeltPlains");
            // For a marked preview, both Alt states must show only the (1-3) ranges and must not
            // write a roll into "pt.implicit".
            Implicits.MarkPreview(preview);
            var wantRange = new List<string>
            {
                Implicits.Line(Implicits.Food, "<color=#FFFFFF>(1-3)</color>"),
                Implicits.Line(Implicits.Potion, "<color=#FFFFFF>(1-3)</color>")
            };
            foreach (bool altDown in new[] { false, true })
            {
                var got = ItemTooltip.ImplicitProbe(preview, altDown);
                bool rolled = preview.m_customData.ContainsKey("pt.implicit");
                Check("crafting preview" + (altDown ? ", Alt" : ""), got.SequenceEqual(wantRange) && !rolled,
                    $"{Joined(got)}, rolled into the preview {rolled} (expected {Joined(wantRange)}, False)");
            }
            // The unmarked template must also show ranges only and must stay free of a
            // "pt.implicit" entry.
            var fromTemplate = ItemTooltip.ImplicitProbe(template, false);
            Check("template", fromTemplate.SequenceEqual(wantRange) && !template.m_customData.ContainsKey("pt.implicit"),
                Joined(fromTemplate) + " (expected " + Joined(wantRange) + ")");

            // The null-conditional chain skips this check when BeltStrength or its ItemDrop is
            // absent.
            var megingjord = db.GetItemPrefab("BeltStrength")?.GetComponent<ItemDrop>()?.m_itemData;
            if (megingjord != null)
            {
                var got = ItemTooltip.ImplicitProbe(megingjord, true);
                // Even with Alt down, the carry-weight line shows the plain EquipCarryWeight
                // number with no range, while food shows only its range.
                var want = new List<string>
                {
                    Implicits.Line(Implicits.Food, "<color=#FFFFFF>(1-3)</color>"),
                    Implicits.Line(Implicits.CarryWeight, Implicits.EquipCarryWeight(megingjord).ToString())
                };
                Check("Megingjord template (food 1-3, shown carry weight)", got.SequenceEqual(want),
                    "Megingjord " + Joined(got) + " (expected " + Joined(want) + ")");
            }

            // Each object created here is collected so that the finally block can destroy it when
            // the body finishes or throws.
            var spawned = new List<GameObject>();
            try
            {
                // Learning every enabled recipe that has an item lets the belt recipe appear in
                // the bench's available list.
                foreach (Recipe recipe in db.m_recipes)
                {
                    if (recipe != null && recipe.m_item != null && recipe.m_enabled)
                        p.AddKnownRecipe(recipe);
                }
                // The bench goes 2.5 units in front of the player, at ground height, turned to
                // face the player.
                var at = p.transform.position + p.transform.forward * 2.5f;
                at.y = ZoneSystem.instance.GetGroundHeight(at);
                var bench = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("piece_workbench"), at,
                    Quaternion.LookRotation(-p.transform.forward));
                spawned.Add(bench);
                yield return W(1.5f);

                bench.GetComponent<CraftingStation>().Interact(p, false, false);
                yield return W(1.5f);

                var gui = InventoryGui.instance;
                if (!gui.InCraftTab())
                {
                    // Exceptions from switching to the craft tab are swallowed, and the test goes
                    // on.
                    try { gui.OnTabCraftPressed(); } catch { }
                    yield return W(0.5f);
                }

                // An exact PT_BeltPlains recipe is looked for first, then any recipe whose item
                // Belts.Is accepts. With neither, index stays -1, the selection and the screenshot
                // are skipped, and the UI is still hidden.
                int index = gui.m_availableRecipes.FindIndex(x =>
                    x.Recipe != null && x.Recipe.m_item != null && x.Recipe.m_item.name == "PT_BeltPlains");
                if (index < 0)
                    index = gui.m_availableRecipes.FindIndex(x =>
                        x.Recipe != null && x.Recipe.m_item != null && Belts.Is(x.Recipe.m_item.m_itemData));
                Line(string.Format("  implicits bench: station {0}, recipes {1}, belt recipe index {2}, category grid {3}",
                    p.GetCurrentCraftingStation()?.m_name ?? AgNone, gui.m_availableRecipes.Count, index, CraftCategories.GridShown));

                if (index >= 0)
                {
                    var beltRecipe = gui.m_availableRecipes[index].Recipe;
                    // SetRecipe is reached by name through AccessTools and called with the found
                    // index and false.
                    AccessTools.Method(typeof(InventoryGui), "SetRecipe").Invoke(gui, new object[] { index, false });
                    yield return W(0.6f);

                    // The static cells field of CraftCategories pairs each grid cell with its
                    // recipe. When no pair matches, FirstOrDefault returns a default tuple, so
                    // cell is null.
                    var cells = AccessTools.Field(typeof(CraftCategories), "cells").GetValue(null) as List<(GameObject, Recipe)>;
                    GameObject cell = cells?.FirstOrDefault(c => c.Item2 == beltRecipe).Item1;
                    // The cell's InventoryElement tooltip is used first, else the first UITooltip
                    // among its children.
                    UITooltip tip = cell != null
                        ? (cell.GetComponent<InventoryElement>()?.m_tooltip ?? cell.GetComponentInChildren<UITooltip>())
                        : null;
                    if (tip != null)
                    {
                        tip.OnHoverStart(tip.gameObject);
                        if (UITooltip.m_tooltip != null)
                        {
                            // The tooltip is forced visible and placed 12 units right of the
                            // cell's top-right corner, index 2 of GetWorldCorners. Its first child
                            // is then clamped to the screen and the tooltip content is refreshed.
                            UITooltip.m_tooltip.SetActive(true);
                            var rect = tip.transform as RectTransform;
                            var corners = new Vector3[4];
                            rect.GetWorldCorners(corners);
                            UITooltip.m_tooltip.transform.position = corners[2] + new Vector3(12f, 0f, 0f);
                            Utils.ClampUIToScreen(UITooltip.m_tooltip.transform.GetChild(0).transform as RectTransform);
                            ItemTooltip.RefreshCurrent();
                        }
                    }
                    else
                    {
                        // Without a tooltip, the screenshot below still shows whatever the
                        // crafting panel displays.
                        Line("  implicits bench: no grid cell for the belt recipe (category grid off?) - shot of the vanilla description");
                    }
                    yield return Shot("implicits-craft", 0.8f);
                }

                // Tooltip and inventory UI are closed even when no belt recipe was found.
                UITooltip.HideTooltip();
                gui.Hide();
            }
            finally
            {
                foreach (var go in spawned)
                {
                    if (go != null)
                        ZNetScene.instance.Destroy(go);
                }
            }
            // The summary counts only failed Check calls; ErrStop's result is printed separately.
            Line("  implicits ranges: " + (bad == 0 ? "OK" : bad + " problem(s)"));
            Line("  errors: " + ErrStop());
        }
    }
}
