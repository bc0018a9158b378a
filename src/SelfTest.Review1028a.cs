/*
 * Runs one coroutine step of live in-game checks against the player. Each block sets up a
 * condition, yields so the game can update, reads back the state and passes a boolean plus a
 * message to the shared sc checker. The blocks share the player and run strictly in order, so each
 * one restores what it changed before the next begins: health, items, rows, a Harmony patch, a
 * timed status and open windows. ErrStart and ErrStop bracket the whole step, and the last lines
 * log sc.bad and the captured errors.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using PassiveTree.Gear;
using UnityEngine;
using Selnotix.Api;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        /// <summary>
        /// Nothing after the first yield runs unless the caller keeps iterating the enumerator, for
        /// example through StartCoroutine. Each yielded wait lets the game's update loops apply a
        /// change before it is measured.
        /// </summary>
        private static IEnumerator Review1028aStep(Player p)
        {
            ErrStart();
            var sc = new SafeTally();
            var ob = ObjectDB.instance;
            // This is null when no progress is loaded, and it is passed to OwnBurnPerSecond
            // unchanged.
            var set = Progress.Current?.Stats;

            // The keystone's own burn is a share of current health, not of maximum:
            // at half health a second takes half as much.
            var ownHp = p.GetHealth();
            // The current health is saved first so that it can be restored after both probes.
            var ownMax = p.GetMaxHealth();
            p.SetHealth(ownMax);
            var atFull = Keystones.OwnBurnPerSecond(p, set);
            p.SetHealth(ownMax * 0.5f);
            var atHalf = Keystones.OwnBurnPerSecond(p, set);
            p.SetHealth(ownHp);
            // A burn of 12/s at full and 6/s at half gives a ratio of 0.5, which passes. The check
            // tolerates LumClipMax either way. atFull > 0 keeps the division meaningful and fails
            // the check when no burn applies at all.
            sc.OK(atFull > 0f && Mathf.Abs(atHalf / atFull - 0.5f) < LumClipMax,
                $"t1617 Eternal Pyre own burn: at full health {ownMax:0} -> {atFull:0.##}/s, " +
                $"at half -> {atHalf:0.##}/s (expected half as much: share of current health, not maximum)");

            // Every bow and crossbow that can be crafted, by a recipe or at a station,
            // must carry the Tanner profession.
            var bows = new List<string>();
            // The two names stay "missing" when those prefabs are absent or skipped as
            // uncraftable.
            var crafted = 0;
            var dungeonStart = "missing";
            var teleporter = "missing";

            // A cooking station's products have no recipe, so its conversions
            // count as a way to craft them too.
            var forged = new HashSet<string>();
            // Cooking stations live among the scene prefabs, not the item list, so they are
            // scanned separately. Their outputs are stored by game object name so they match
            // pf.name below.
            foreach (var st in ZNetScene.instance.m_prefabs)
            {
                var c = st != null ? st.GetComponent<CookingStation>() : null;
                if (c?.m_conversion == null) continue;
                foreach (var conv in c.m_conversion)
                    if (conv != null && conv.m_to != null)
                        forged.Add(conv.m_to.gameObject.name);
            }

            foreach (var pf in ob.m_items)
            {
                var drop = pf != null ? pf.GetComponent<ItemDrop>() : null;
                var shared = drop?.m_itemData?.m_shared;
                if (shared == null) continue;
                // Only items trained by the bow or crossbow skill are considered.
                // CraftEquipment.IsEquipment then narrows them further.
                if (shared.m_skillType != Skills.SkillType.Bows
                    && shared.m_skillType != Skills.SkillType.Crossbows)
                    continue;
                if (!CraftEquipment.IsEquipment(shared)) continue;
                // The recipe lookup and the profession query both run on a clone whose
                // m_dropPrefab points back at the prefab.
                var d = drop.m_itemData.Clone();
                d.m_dropPrefab = pf;
                // Items with neither a recipe nor a station conversion are neither counted nor
                // checked.
                if (ob.GetRecipe(d) == null && !forged.Contains(pf.name)) continue;
                crafted++;
                var skillName = CraftEquipment.Of(d);
                if (pf.name == "BowAshlands") dungeonStart = skillName.ToString();
                if (pf.name == "BowGold") teleporter = skillName.ToString();
                // The professions form a flag set. Any combination that includes Tanner passes, so
                // only items lacking the Tanner bit are listed.
                if ((skillName & EquipmentProfessions.Tanner) == 0) bows.Add(pf.name + "=" + skillName);
            }
            // crafted > 0 stops an empty or fully filtered item list from passing silently.
            sc.OK(crafted > 0 && bows.Count == 0,
                $"t1649 craftable bows and crossbows {crafted}: Ash Fang (BowAshlands) {dungeonStart}, " +
                $"cooled gold bow (BowGold) {teleporter}; without the armorer's craft [{string.Join(AgComma, bows)}] (expected none)");

            // Refunding Heavy Grip with a battleaxe and a shield in hand keeps the
            // battleaxe and takes off the shield.
            Clear(p);
            // Heavy Grip is granted at value 1 before equipping. The argument-less Rows() inside
            // the else branch is the refund being tested.
            Rows(new Mod(Stat.HeavyGrip, 1f));
            yield return W(0.4f);
            var axe = Give(p, "Battleaxe");
            var shield = Give(p, "ShieldWood");
            yield return Wield(p, axe, 4f);
            yield return Wield(p, shield, 4f);
            yield return W(ArenaBumpsMax);
            // When either item is missing or the two could not be held together, the refund cannot
            // be observed. The case is then logged as skipped rather than failed.
            if (axe == null || shield == null || !p.IsItemEquiped(axe) || !p.IsItemEquiped(shield))
                Line($"  t1418 SKIP: Heavy Grip setup - battleaxe held {axe != null && p.IsItemEquiped(axe)}, shield held {shield != null && p.IsItemEquiped(shield)} (the two did not go together)");
            else
            {
                Rows();
                yield return W(0.6f);
                sc.OK(p.IsItemEquiped(axe) && !p.IsItemEquiped(shield),
                    $"t1418 Heavy Grip refunded with a battleaxe and a shield in hand: battleaxe held {p.IsItemEquiped(axe)}, shield held {p.IsItemEquiped(shield)} (expected True, False)");
            }

            // This cleanup runs on both branches, so the next block starts without the Heavy Grip
            // row or the test items.
            Rows();
            Clear(p);

            // A requirement amount such as «270/250» has to fit the game's amount box
            // on one line, no larger than the game's own font size.
            {
                var ld = InventoryGui.instance;
                var etc = ld != null && ld.m_recipeRequirementList != null
                    ? ld.m_recipeRequirementList.FirstOrDefault(x => x != null) : null;
                // FitOneLine is a method on a nested type, found by reflection. A rename makes fit
                // null, and the setup check reports it.
                var fit = AccessTools.Method(AccessTools.Inner(typeof(Conveniences), "InventoryGui_SetupRequirement_Chests"), "FitOneLine");
                if (etc == null || fit == null)
                    sc.OK(false, $"t1652 setup: requirement element {etc != null}, FitOneLine {fit != null}");
                else
                {
                    // The overlay canvas gives the cloned row a real layout, so rect widths and
                    // text bounds are measured at screen scale without touching the live crafting
                    // panel.
                    var probe = new GameObject("PT_SelfTest1652", typeof(RectTransform), typeof(Canvas));
                    probe.GetComponent<Canvas>().renderMode = RenderMode.ScreenSpaceOverlay;
                    try
                    {
                        // The first non-null requirement element is cloned as a template, so the
                        // game's own row keeps its text and size.
                        var row = UnityEngine.Object.Instantiate(etc, probe.transform, false);
                        row.SetActive(true);
                        var amt = row.transform.Find("res_amount")?.GetComponent<TMPro.TMP_Text>();
                        if (amt == null) sc.OK(false, "t1652 no res_amount in the requirement element");
                        else
                        {
                            // The original size is kept so that FitOneLine may shrink the font but
                            // is caught if it grows it.
                            var baseSize = amt.fontSize;
                            amt.text = "270/250";
                            amt.ForceMeshUpdate();
                            // baseLines only appears in the message; it shows whether the text
                            // wrapped before fitting.
                            var baseLines = amt.textInfo.lineCount;

                            // The target is null because the method is static. The mesh is rebuilt
                            // afterwards so lineCount and textBounds reflect the fitted size.
                            fit.Invoke(null, new object[] { amt });
                            amt.ForceMeshUpdate();
                            var width = amt.textBounds.size.x;
                            var box = amt.rectTransform.rect.width;

                            // The width check allows 1 unit over the box for rounding.
                            sc.OK(amt.textInfo.lineCount == 1 && width <= box + 1f && amt.fontSize <= baseSize + 0.01f,
                                $"t1652 «270/250» in the game's amount box {box:0} wide: lines {baseLines} -> " +
                                $"{amt.textInfo.lineCount}, text width {width:0}, font {baseSize:0.#} -> {amt.fontSize:0.#} (expected one line inside the box, no larger than the game's size)");
                        }
                    }
                    finally { UnityEngine.Object.Destroy(probe); }
                }
            }

            // With a timed status showing, the buff strip stays over the stamina bar
            // when the eitr bar is lifted well above it.
            var hud = Hud.instance;
            // When the strip is off, claimed by another mod, or either bar is missing, there is
            // nothing to measure, so the check is skipped.
            if (!Plugin.StatusStrip.Value || HudPieces.Claimed("buffs") || hud == null || hud.m_eitrBarRoot == null || hud.m_staminaBar2Root == null)
                Line("  t1630 buff strip SKIP: strip off, placed by another mod, or no eitr/stamina bar");
            else
            {
                var eitrRoot = hud.m_eitrBarRoot;
                // A dedicated Harmony id lets UnpatchSelf remove only this test's patch.
                var lift = new Harmony("pov.selftest.t1630lift");
                // A 30-second timed status is shown first so that the strip has a reason to be
                // visible when it is measured.
                TimedStatus.Show("SelfTest1630", "Self-test", "", "onslaught", 30f, false, null, false, false, null, null);
                try
                {
                    yield return W(0.4f);
                    // The postfix on Hud.Update is patched in with first priority. t1630Lift is
                    // set only after patching and is cleared in finally before unpatching.
                    lift.Patch(AccessTools.Method(typeof(Hud), "Update"),
                        postfix: new HarmonyMethod(typeof(SelfTest), nameof(T1630Lift)) { priority = Priority.First });
                    t1630Lift = Screen.height * 0.35f;
                    yield return W(ArenaBumpsMax);

                    var strip = Traverse.Create(typeof(PassiveTree.UI.BuffStrip)).Field("strip").GetValue<RectTransform>();
                    var c = new Vector3[4];
                    // GetWorldCorners returns the corners bottom-left, top-left, top-right,
                    // bottom-right, so averaging corners 1 and 2 gives the y of each bar's top
                    // edge.
                    eitrRoot.GetWorldCorners(c); var eitrNow = (c[1].y + c[2].y) * 0.5f;
                    hud.m_staminaBar2Root.GetWorldCorners(c); var stamina = (c[1].y + c[2].y) * 0.5f;
                    if (strip == null || !strip.gameObject.activeInHierarchy)
                        sc.OK(false, $"t1630 buff strip not shown with a timed status (strip {strip != null})");
                    else
                    {
                        // The strip counts as over stamina when it sits nearer the stamina bar than the lifted eitr bar.
                        var stripY = strip.position.y;
                        // The first condition proves the lift took effect. On a 1080-pixel screen
                        // the lift is 378 px, and the gap must exceed 216 px. Only then is the
                        // strip's distance to each bar compared.
                        sc.OK(eitrNow - stamina > Screen.height * 0.2f && Mathf.Abs(stripY - stamina) < Mathf.Abs(stripY - eitrNow),
                            $"t1630 eitr bar root moved {Screen.height * 0.35f:0} px up: strip bottom " +
                            $"{stripY:0}, stamina top {stamina:0}, moved eitr top {eitrNow:0} (expected the strip over stamina, not dragged up with eitr)");
                    }
                }
                finally
                {
                    // The finally block also runs if the coroutine is stopped mid-wait, so the
                    // patch and the status do not outlive the test.
                    t1630Lift = 0f;
                    lift.UnpatchSelf();
                    TimedStatus.Hide("SelfTest1630");
                }
            }

            Clear(p);
            var helm = Give(p, "HelmetLeather");
            // The helmet is equipped only if Give returned one.
            if (helm != null) p.EquipItem(helm);

            // Hovering a look shows its name on the name line, inside the line,
            // and leaving it puts the line back.
            var gui = InventoryGui.instance;
            var sheet = Module.CurrentSheet;
            if (gui == null || sheet == null) { Line("  t1503 SKIP: no equipment window (system off or hosted by another mod)"); }
            else
            {
                // The inventory window is opened first and the appearance view second, with a wait
                // after each so the UI can build.
                gui.Show(null);
                yield return W(0.4f);
                sheet.ShowAppearance(true);
                yield return W(0.6f);
                try
                {
                    // The prefix is localized, so the name line is found by its current language
                    // text.
                    var prefix = PassiveTree.Gear.Words.Get("look") + ": ";
                    var line = UnityEngine.Object.FindObjectsByType<TMPro.TMP_Text>(FindObjectsSortMode.None)
                        .Where(t => t != null && t.isActiveAndEnabled && t.text != null && t.text.StartsWith(prefix)).FirstOrDefault();
                    // Hover components are matched by runtime type name. If nothing matches, names
                    // is empty and the check fails instead of skipping.
                    var names = UnityEngine.Object.FindObjectsByType<MonoBehaviour>(FindObjectsSortMode.None)
                        .Where(m => m != null && m.isActiveAndEnabled && m.GetType().Name == "LookHover").ToList();
                    if (line == null || names.Count == 0)
                        sc.OK(false, $"t1503 look name line {(line != null ? "«" + line.text + "»" : "missing")}, hoverable looks {names.Count} (expected a «{prefix}…» line and looks)");
                    else
                    {
                        var start = line.text;
                        var swapped = 0;
                        var spilled = 0;
                        var spilledName = "";
                        foreach (var mb in names)
                        {
                            var look = Traverse.Create(mb).Field("Name").GetValue<string>();
                            ((UnityEngine.EventSystems.IPointerEnterHandler)mb).OnPointerEnter(null);
                            // This is exact equality, so the line must show the look's name alone
                            // while it is hovered.
                            if (line.text == look) swapped++;

                            // A name wider than the line's rect spills past it - measured off the glyphs.
                            line.ForceMeshUpdate();
                            // A glyph width more than 2 px beyond the line's rect counts as
                            // spilling. Only the last spilling name is kept for the message.
                            if (line.textBounds.size.x - line.rectTransform.rect.width > 2f)
                                { spilled++; spilledName = look; }

                            ((UnityEngine.EventSystems.IPointerExitHandler)mb).OnPointerExit(null);
                        }
                        // All three must hold: every look swapped the line, the line returned to
                        // its starting text, and no name spilled.
                        sc.OK(swapped == names.Count && line.text == start && spilled == 0,
                            $"t1503 look line «{start}»: hover shows the hovered look {swapped}/{names.Count}, back to «{line.text}» on exit, names spilling out of the line {spilled}{(spilled > 0 ? $" (e.g. «{spilledName}»)" : "")} (expected all, the same, 0)");
                    }
                }
                finally { sheet.ShowAppearance(false); gui.Hide(); }
                // The wait after closing lets the UI settle before the next Clear.
                yield return W(ArenaBumpsMax);
            }
            Clear(p);

            // These cases are only logged as skipped, with the reason each one is left out here.
            foreach (var s in new[]
            {
                "t1618/t1368 SKIP: covered by review1026a (prefix before EquipInventoryItems, idempotent on the live player); replaying a save load would move the live rows",
                "t1580/t1581/t1650 SKIP: covered by ui1024 (tooltip off the hovered cell, click goes through, weapon panel = tooltip total)",
                "t1513 SKIP: covered by world1021 and ui1024 (dungeon keys kept in the character copy); the report itself is about a dedicated server",
                "t1356 SKIP: needs a real Alt hold on a pinned tooltip",
                "t1348 SKIP: colour readability is a visual judgement",
                "t1401/t1423 SKIP: stutters in a large explored world - long play and the player's log (soak exists)",
                "t1231/t1339 SKIP: dedicated server",
                "t1316/t1303 SKIP: needs a second player",
            }) Line("  " + s);
            // The verdict depends only on sc.bad. Skipped cases are logged but never counted as
            // problems.
            Line("  review1028a: " + (sc.bad == 0 ? "OK" : sc.bad + " problem(s)"));
            // ErrStop closes the capture that ErrStart opened, and its result is logged as the
            // error summary.
            Line("  errors: " + ErrStop());
        }

        // Review 1028a's tally: a failed line is marked and counted in bad.
        private sealed class SafeTally
        {
            public int bad;
            public void OK(bool ok, string s) { if (!ok) bad++; Line("  " + s + (ok ? "" : "  ! FAIL")); }
        }
    }
}
