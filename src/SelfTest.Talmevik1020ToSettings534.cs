/*
 * Two coroutine self-tests drive live game objects and report through a shared Run whose bad count
 * becomes a summary line, with ErrStart and ErrStop bracketing each test. Build resizes the
 * backpack through Api.Equipment and checks that the worn helmet follows its slot cell, that a
 * simulated load with 4 rows gets reverted and that shrinking moves items instead of dropping
 * them. It then checks that lock cells saved under "talmevik.locks" stop QuickStack's sort, and
 * what TalmeVik.OwnsPostfix does to its flag. Settings clicks the real Reset button on the
 * Creatures page and checks the world admin dropdowns. W waits between steps so the game can apply
 * each change.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using PassiveTree.Compat;
using PassiveTree.Gear;
using HarmonyLib;
using PassiveTree.UI;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Selnotix;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        /// <summary>
        /// Runs in two halves. The row checks run only when the gear module can own the inventory;
        /// the lock and postfix checks always run.
        /// </summary>
        static IEnumerator Build(Player p)
        {
            ErrStart();
            Run run = new Run();
            Clear(p);
            Rows();
            yield return W(0.3f);

            Inventory inv = p.GetInventory();
            // When the rows cannot be checked, one failed Check is recorded in their place, so the
            // summary still reports a problem.
            if (!Gear.Module.On || !EquipRows.Owns(inv))
            {
                Check(false, "equipment system off here - the rows half cannot run", run);
            }
            else
            {
                // The starting row count is kept so the shrink step can return to it.
                int rows = Api.Equipment.BackpackRows(p);
                ItemDrop.ItemData gear = Give(p, "HelmetBronze");
                if (gear != null) p.EquipItem(gear, false);
                yield return W(1f);
                // (-1,-1) stands in the message when no helmet could be given.
                Vector2i was = gear != null ? gear.m_gridPos : new Vector2i(-1, -1);

                bool asked = Api.Equipment.SetBackpackRows(p, 8);
                yield return W(1f);
                Vector2i gearCell = EquipRows.Pos(inv, Slot.Helmet);
                // With 8 rows, a width of 8 gives the expected 64 cells. The helmet's slot cell
                // must be on row 8, the first row after backpack rows 0 to 7, and the helmet must
                // still be worn.
                Check(asked && Api.Equipment.BackpackRows(p) == 8 && inv.GetWidth() * 8 == 64
                        && gear != null && gear.m_gridPos == gearCell && gearCell.y == 8 && p.IsItemEquiped(gear) && inv.GetHeight() == 16,
                    "backpack rows " + rows + " -> " + Api.Equipment.BackpackRows(p) + " (" + inv.GetWidth() + "x"
                        + Api.Equipment.BackpackRows(p) + " cells), helmet " + was + " -> " + gear?.m_gridPos + " (its cell " + gearCell + "), worn "
                        + (gear != null && p.IsItemEquiped(gear)) + ", height " + inv.GetHeight() + " (expected 8 rows, helmet in row 8 and worn)", run);

                // -- a game load resets the row count to 4; it must go back (t356 Reassert)

                EquipRows.PlaceForTest(p, 4);
                yield return W(0.5f);
                // PlaceForTest(p, 4) acts like a load that sets 4 rows. After half a second the
                // count must be 8 again, with the helmet still in its slot cell.
                Check(Api.Equipment.BackpackRows(p) == 8 && gear != null && gear.m_gridPos == EquipRows.Pos(inv, Slot.Helmet),
                    "after a load with the game's 4 rows: backpack rows " + Api.Equipment.BackpackRows(p) + ", helmet in its cell " + (gear != null && gear.m_gridPos == EquipRows.Pos(inv, Slot.Helmet)) + " (expected 8, True)", run);

                // -- shrinking puts the extra rows' items where there is room (t371 IAmGone / t356 Shrink7)

                ItemDrop.ItemData far = GiveRaw(p, "Wood");
                // Row 6 only exists in the enlarged backpack. When the starting count is 6 or
                // less, the shrink must relocate this wood.
                if (far != null) far.m_gridPos = new Vector2i(3, 6);
                // Wood drops on the ground are counted before and after the shrink. A positive
                // difference in lost means the wood was dropped rather than placed.
                int drops = UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None).Count(d => d.m_itemData?.m_dropPrefab?.name == "Wood");
                bool shrunk = Api.Equipment.SetBackpackRows(p, rows);
                yield return W(0.5f);
                int lost = UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None).Count(d => d.m_itemData?.m_dropPrefab?.name == "Wood") - drops;
                Check(shrunk && Api.Equipment.BackpackRows(p) == rows && far != null && inv.ContainsItem(far) && far.m_gridPos.y < rows && lost <= 0
                        && gear != null && gear.m_gridPos == EquipRows.Pos(inv, Slot.Helmet),
                    "back to " + rows + " rows: done " + shrunk + ", wood from row 6 now at " + far?.m_gridPos + ", on the ground " + lost + ", helmet in its cell " + (gear != null && gear.m_gridPos == EquipRows.Pos(inv, Slot.Helmet)), run);
                // The player is cleared inside the branch and again below, so both paths reach the
                // lock test empty.
                Clear(p);
            }
            Clear(p);
            yield return W(0.2f);

            // -- saved locks count as locks (TalmeVik + t316 follows-vanilla; -1t443 split)
            // Put stuff on the rows TalmeVik keeps, save it locked, and check QuickStack agrees.

            ItemDrop.ItemData aWood = GiveRaw(p, "Wood"), aStone = GiveRaw(p, "Stone"), aRoot = GiveRaw(p, "Resin");
            if (aWood == null || aStone == null || aRoot == null)
            {
                Check(false, "no test items", run);
            }
            else
            {
                // Wood and resin sit side by side on row 3, and the stone sits on row 2, so the
                // sort has items to move.
                aWood.m_gridPos = new Vector2i(7, 3);
                aStone.m_gridPos = new Vector2i(5, 2);
                aRoot.m_gridPos = new Vector2i(6, 3);
                Vector2i locked = aWood.m_gridPos, emptyLocked = new Vector2i(0, 1);

                // Cells are written as "x.y" pairs joined by commas; here the string is "7.3,0.1",
                // one cell holding wood and one empty cell.
                p.m_customData["talmevik.locks"] = locked.x + "." + locked.y + "," + emptyLocked.x + "." + emptyLocked.y;
                // The lock is registered under "pov.selftest", and the finally block releases it
                // and removes the saved key whatever the checks do.
                Api.QuickStack.Lock("pov.selftest", TalmeVik.LockedByTalmeVik);
                try
                {
                    // (5,2) is not in the saved string, so the stone's cell must read as unlocked.
                    bool mine = Api.QuickStack.IsLocked(p, locked) && Api.QuickStack.IsLocked(p, emptyLocked) && !Api.QuickStack.IsLocked(p, aStone.m_gridPos);

                    // Sort is called by reflection as a static method, with the player as its only
                    // argument.
                    AccessTools.Method(typeof(QuickStack), "Sort").Invoke(null, new object[] { p });
                    yield return W(0.3f);
                    // Expected after the sort: wood still at (7,3), cell (0,1) still empty, and
                    // the stone moved off (5,2).
                    Check(mine && aWood.m_gridPos == locked && inv.GetItemAt(emptyLocked.x, emptyLocked.y) == null && aStone.m_gridPos != new Vector2i(5, 2),
                        "locks read from 'talmevik.locks' " + mine + "; after the sort: locked wood stays at " + aWood.m_gridPos + " (was " + locked + "), locked empty cell " + emptyLocked + " holds " + (inv.GetItemAt(emptyLocked.x, emptyLocked.y)?.m_shared?.m_name ?? "nothing")
                            + ", stone moved to " + aStone.m_gridPos + ", resin to " + aRoot.m_gridPos, run);
                }
                finally
                {
                    Api.QuickStack.Unlock("pov.selftest");
                    p.m_customData.Remove("talmevik.locks");
                }
            }

            Clear(p);
            // its 'PoV keeps the rows' must come out true only while the gear system is on
            // and no other equipment mod is present
            bool keeps = true;
            // Starting from true, the result must equal Module.On.
            TalmeVik.OwnsPostfix(ref keeps);
            string was2 = Module.TestForeign;
            // TestForeign pretends another equipment mod is present, and it is restored right
            // after the call.
            Module.TestForeign = "ExtraSlots";
            bool otherMod = true;
            TalmeVik.OwnsPostfix(ref otherMod);
            Module.TestForeign = was2;
            // A flag that starts false must not come back true.
            bool absent = false;
            TalmeVik.OwnsPostfix(ref absent);
            Check(keeps == Module.On && !otherMod && !absent,
                "its 'PoV keeps the rows': system on -> " + keeps + ", another equipment mod -> " + otherMod + ", already false -> " + absent + " (expected " + Module.On + ", False, False)", run);

            Clear(p);
            Rows();
            Line("  talmevik1020: " + (run.bad == 0 ? "OK" : run.bad.ToString() + " problem(s)"));
            Line("  errors: " + ErrStop());
        }

        // genuine UI callbacks, not a synthesized settings value
        static IEnumerator Settings()
        {
            ErrStart();
            Run run = new Run();
            SetupWizard.CloseForTest();
            TreeWindow.Ensure();
            TreeWindow tree = TreeWindow.Instance;
            tree.Open();
            yield return W(2f);
            while (tree.Building) yield return W(0.2f);
            SetupWizard.CloseForTest();
            // The settings window is toggled on the tree's private root object, which is read by
            // reflection.
            SettingsWindow.Toggle(((GameObject)AccessTools.Field(typeof(TreeWindow), "root").GetValue(tree)).transform);
            SettingsWindow settings = SettingsWindow.Instance;
            Check(settings != null && settings.OpenPage("creatures"), "t1833 real Creatures settings page opens", run);
            yield return W(0.4f);
            // These values are set so the Reset click below has something to put back to each
            // DefaultValue.
            EnemyDifficulty.SystemEnabled.Value = true;
            RarityRoll.Enabled.Value = true;
            RarityRoll.StarHealth.Value = 3f;
            RarityRoll.ModsPerStar.Value = 3;
            RarityRoll.MaxStars.Value = 20;
            // Buttons are found including inactive ones, then filtered to visible ones whose label
            // matches the localized Reset text, and the first match is taken.
            Button reset = settings.GetComponentsInChildren<Button>(true).FirstOrDefault(b => b.gameObject.activeInHierarchy
                && b.GetComponentInChildren<TextMeshProUGUI>()?.text == L.Id("ui.settings.reset", "Reset"));
            Check(reset != null, "t1833 actual section Reset button present", run);
            // Invoking onClick runs the button's real listeners, not a direct settings write.
            if (reset != null) reset.onClick.Invoke();
            yield return W(0.3f);
            // DefaultValue is typed as object, so it is cast to float or int before comparing.
            Check(RarityRoll.StarHealth.Value == (float)RarityRoll.StarHealth.DefaultValue
                && RarityRoll.ModsPerStar.Value == (int)RarityRoll.ModsPerStar.DefaultValue
                && RarityRoll.MaxStars.Value == (int)RarityRoll.MaxStars.DefaultValue,
                "t1833 actual reset callback restores floats and integer dropdown values", run);
            settings.ScrollTo(0f);
            yield return Shot("t1833-creatures-reset", 0.2f);
            Check(settings.OpenPage("world-admin"), "t1852 world admin page opens", run);
            settings.ScrollTo(0.5f);
            yield return Shot("t1852-award-recipients", 0.2f);
            // At least 4 visible labels must show the localized "Everyone online" text, one for
            // each recipient dropdown.
            Check(settings.GetComponentsInChildren<TextMeshProUGUI>(true).Count(t =>
                t.gameObject.activeInHierarchy && t.text == L.Id("settings.awards.online", "Everyone online")) >= 4,
                "t1852 all four recipient dropdowns show default online mode", run);
            // The settings window and the tree are closed before the summary, so later tests do
            // not start with them open.
            SettingsWindow.Hide();
            tree.Close();
            Line("  settings534: " + (run.bad == 0 ? "OK" : run.bad + " problem(s)"));
            Line("  errors: " + ErrStop());
        }
    }
}
