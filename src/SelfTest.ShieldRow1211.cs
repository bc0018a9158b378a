/*
 * Runs one coroutine step that checks how a shield, a sword and three skills behave on the skill
 * button rows, and restores the player's state afterward. It saves the player's board, the saved
 * "pt.sb" data and the gear switch, then gives a fresh board with every cell unlocked and places
 * the items on fixed hotbar cells. It then moves the items between hands and cells, checks each
 * result with Ac, and drives button presses, the stats window and the lens. The finally block
 * undoes the setup in reverse order, and a summary line reports the failed checks and the errors.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        /// <summary>
        /// Shield and sword skills on the button rows: the shield alone in hand, the stats window
        /// and the lens, the sword beside the shield, and a skill that does not fit the shield alone.
        /// </summary>
        private static IEnumerator ShieldRow1211Step(Player p)
        {
            // Two mods are passed to Rows before the test; the finally block calls Rows with no
            // arguments.
            Mod[] oldRows = new[]
            {
                new Mod(Stat.MaxStaminaFlat, 500f, false),
                new Mod(Stat.SkillBoardCapacity, 40f, false) { Form = Form.Flat }
            };
            // ErrStart pairs with ErrStop in the summary line, and acBad is zeroed so the summary
            // counts only the failed Ac checks of this step.
            ErrStart();
            acBad = 0;
            Clear(p);
            Rows(oldRows);
            p.SetGodMode(true);

            // The board, the saved "pt.sb" value and the gear switch are read before anything
            // changes, so the finally block can put them back.
            var raw0 = PassiveTree.Gems.GemPlayer.Raw;
            string sb0 = p.m_customData != null && p.m_customData.TryGetValue("pt.sb", out var sbSaved) ? sbSaved : null;
            // A missing switch counts as on, so the finally block then has nothing to restore.
            bool gearWas = PassiveTree.Gear.Module.Enabled == null || PassiveTree.Gear.Module.Enabled.Value;
            var win = InventoryGui.instance;
            var ctrl = p.GetComponent<PlayerController>();
            try
            {
                // The gear module is switched on for the test only if it exists and is off; the
                // wait gives it time before the board is built.
                if (PassiveTree.Gear.Module.Enabled != null && !gearWas)
                {
                    PassiveTree.Gear.Module.Enabled.Value = true;
                    yield return W(0.6f);
                }

                // Every board cell is unlocked so that Ready below can place the three skills.
                var state = PassiveTree.Gems.BoardState.Fresh();
                foreach (var cell in PassiveTree.Gems.GemBoard.Cells)
                    state.Unlocked.Add(cell.Id);
                PassiveTree.Gems.GemPlayer.TestSet(state);
                PassiveTree.Gems.SkillButtons.TestClear();
                PassiveTree.Gems.GemPlayer.Invalidate();
                PassiveTree.Gems.GemRuntime.SchemeChanged();
                PassiveTree.Gems.ItemGrants.Forget();
                // The combat lock and the player controller are turned off here and turned back on
                // in the finally block.
                PassiveTree.Gems.GemPlayer.CombatLockOff = true;
                if (ctrl != null) ctrl.enabled = false;
                yield return W(ArenaBumpsMax);

                var inv = p.GetInventory();
                var shield = Give(p, "ShieldIronTower");
                var sword = Give(p, "SwordIron");
                var hammer = Give(p, "Hammer");
                var wood = Give(p, "Wood");
                // If any item is missing, the step jumps to the summary line, and the finally block
                // below still restores the player's state.
                if (shield == null || sword == null || hammer == null || wood == null)
                {
                    Ac(false, "an item could not be given: shield " + (shield != null) +
                        ", sword " + (sword != null) + ", hammer " + (hammer != null) +
                        ", wood " + (wood != null));
                    goto summary;
                }
                // The grid x sets the hotbar slot: x 0 is slot 1 and x 4 is slot 5. The shield on
                // slot 1 gives row index 0, while wood and the hammer on slots 2 and 3 give no
                // row.
                shield.m_gridPos = new Vector2i(0, 0);
                wood.m_gridPos = new Vector2i(1, 0);
                hammer.m_gridPos = new Vector2i(2, 0);
                sword.m_gridPos = new Vector2i(4, 0);   // a free cell between the shield and the sword
                // The positions were written directly, so the inventory is told that it changed
                // before the wait.
                inv.Changed(false, false);
                yield return W(0.5f);

                var charge = PassiveTree.Gems.GemCatalog.Find("tech-shield-charge");
                var bash = PassiveTree.Gems.GemCatalog.Find("tech-shield-bash");
                var cleave = PassiveTree.Gems.GemCatalog.Find("tech-cleave");
                // Ready returns null when a skill could not be placed; otherwise its string is
                // later passed to State.At and Reg.
                string ch = Ready(charge, ref inv);
                string ba = Ready(bash, ref inv);
                string cl = Ready(cleave, ref inv);
                yield return W(0.4f);
                Ac(ch != null && ba != null && cl != null, "the board: Shield Charge " + ch +
                    ", Shield Instead of Blade " + ba + ", Cleave " + cl);
                Ac(PassiveTree.Gems.SkillButtons.RowItem(shield) && PassiveTree.Gems.SkillButtons.RowItem(sword) &&
                    !PassiveTree.Gems.SkillButtons.RowItem(hammer) && !PassiveTree.Gems.SkillButtons.RowItem(wood),
                    "row items: shield " + PassiveTree.Gems.SkillButtons.RowItem(shield) +
                    ", sword " + PassiveTree.Gems.SkillButtons.RowItem(sword) + ", hammer " +
                    PassiveTree.Gems.SkillButtons.RowItem(hammer) + ", wood " + PassiveTree.Gems.SkillButtons.RowItem(wood) +
                    " (expected True True False False)");
                // ItemOfSet is checked for row indexes 0 to 2: only the shield's slot gives a row.
                Ac(PassiveTree.Gems.SkillButtons.ItemOfSet(p, 0) == shield &&
                    PassiveTree.Gems.SkillButtons.ItemOfSet(p, 1) == null &&
                    PassiveTree.Gems.SkillButtons.ItemOfSet(p, 2) == null,
                    "slot 1's row takes the shield (" +
                    PassiveTree.Gems.SkillButtons.ItemOfSet(p, 0)?.m_shared.m_name +
                    "), wood and the hammer give no row");
                // Button index 2 is the RMB button and index 1 the MMB button, as the messages
                // below name them.
                PassiveTree.Gems.SkillButtons.Set(0, 2, PassiveTree.Gems.GemPlayer.State.At(ch));
                PassiveTree.Gems.SkillButtons.Set(0, 1, PassiveTree.Gems.GemPlayer.State.At(ba));
                yield return W(0.2f);

                // the shield alone in hand: both skills rise
                if (p.GetCurrentWeapon() != null && p.GetCurrentWeapon() != p.m_unarmedWeapon?.m_itemData)
                    p.UnequipItem(p.GetCurrentWeapon(), true);
                // Any weapon already in hand was unequipped first, so the shield goes into the
                // left hand with nothing beside it.
                yield return Wield(p, shield, 4f);
                yield return W(0.6f);
                // ActiveSet is zero-based, so a result of 0 is reported as row 1.
                Ac(p.m_leftItem == shield &&
                    PassiveTree.Gems.SkillButtons.ActiveSet(p) == 0,
                    "the shield alone in hand: row " + (PassiveTree.Gems.SkillButtons.ActiveSet(p) + 1) +
                    " (expected 1), left hand " + p.m_leftItem?.m_shared.m_name);
                Ac(PassiveTree.Gems.SkillButtons.LookOf(p, 0, 2) == PassiveTree.Gems.SkillButtons.Look.Live &&
                    PassiveTree.Gems.SkillButtons.LookOf(p, 0, 1) == PassiveTree.Gems.SkillButtons.Look.Live &&
                    PassiveTree.Gems.SkillButtons.IsLive(Reg(ch)),
                    "Shield Charge on RMB " + PassiveTree.Gems.SkillButtons.LookOf(p, 0, 2) +
                    ", the bash on MMB " + PassiveTree.Gems.SkillButtons.LookOf(p, 0, 1) + " (expected Live Live)");
                Ac(PassiveTree.Gems.SkillButtons.Unfit(p, shield).Count == 0,
                    "the shield's hotbar cell has no red mark (" + PassiveTree.Gems.SkillButtons.Unfit(p, shield).Count + ")");
                // RMB presses Shield Charge
                int before0 = PassiveTree.Gems.SkillButtons.Routed;
                DriveBlockInput(false, false, true);
                // VirtualRun and Routed are read while the input is still driven, before
                // StopBlockInput ends it.
                bool virtualRun = PassiveTree.Gems.SkillButtons.VirtualRun;
                int routed0 = PassiveTree.Gems.SkillButtons.Routed - before0;
                StopBlockInput();
                yield return W(0.1f);
                Ac(routed0 == 1 && virtualRun, "RMB presses Shield Charge: routed " + routed0 +
                    ", block with sprint held " + virtualRun);
                // MMB presses Shield Instead of Blade
                before0 = PassiveTree.Gems.SkillButtons.Routed;
                DriveBlockInput(false, true, false);
                // PressedSecondary is read before the input stops; the check expects the MMB press
                // to map to AltAttack.
                var press0 = PassiveTree.Gems.SkillButtons.PressedSecondary;
                int routed1 = PassiveTree.Gems.SkillButtons.Routed - before0;
                StopBlockInput();
                // The step waits for up to 3 seconds until the overlay reports that row 0, button
                // 1 was used.
                yield return SpWait(() => PassiveTree.Gems.SkillBoardOverlay.Current != null &&
                    PassiveTree.Gems.SkillBoardOverlay.Current.UseEffect(0, 1), 3f);
                yield return W(0.2f);
                Ac(routed1 == 1 && press0 == PassiveTree.Gems.ActionSlot.AltAttack,
                    "MMB presses Shield Instead of Blade: routed " + routed1 + ", the press " + press0);
                Ac(PassiveTree.Gems.SkillButtons.UsedBy(charge, p, shield) == shield &&
                    PassiveTree.Gems.SkillButtons.UsedBy(bash, p, shield) == shield,
                    "the shield skills work with the shield");

                // the skill stats window
                win.Show(null);
                yield return W(0.6f);
                PassiveTree.Gear.Sheet sheetP = PassiveTree.Gear.Module.CurrentSheet;
                // If there is no sheet, nothing is shown, and the null check on the board panel
                // below reports it.
                sheetP?.ShowSkills(true);
                yield return W(0.6f);
                var boardP = PassiveTree.Gems.GemBoardPanel.Current;
                // Each string is looked up by id with an English fallback; none of the three
                // notices may appear in a stats text where the skill works.
                var noFitP = L.Id("gem.button.no-fit3", "This row's item does not fit this skill: the button does the weapon's own action");
                var asleepP = string.Format(L.Id("gem.stats.slot-empty2",
                    "Hotbar slot {0} holds no weapon or shield: the numbers are the skill's own"), 1);
                var realP = L.Id("gem.stats.asleep", "The skill does not work with this weapon now: the numbers are the skill's own");
                var nameShield = Localization.instance.Localize(shield.m_shared.m_name);
                // Buttons must have at least three entries because Buttons[2] is clicked below.
                if (boardP == null || boardP.Stats == null || boardP.Buttons.Length < 3)
                {
                    Ac(false, "no skill board window");
                }
                else
                {
                    var stats = boardP.Stats;
                    boardP.Buttons[2].Knob.Click();   // the shield skill in hand's own row
                    yield return W(0.5f);
                    var text = stats.Text;
                    var weapon = stats.WeaponText;
                    // The stats must be open on row 0, button 2, the weapon line must name the
                    // shield, and the text must have more than 20 characters.
                    Ac(stats.Open && stats.Set == 0 && stats.Index == 2 &&
                       !text.Contains(noFitP) && !text.Contains(asleepP) && !text.Contains(realP) &&
                       weapon.Contains(nameShield) && text.Length > 20,
                        "stats of Shield Charge, the shield in hand: weapon line «" + Flat(weapon, 60) +
                        "», text " + Flat(text, 140));

                    // the sword alone
                    p.UnequipItem(shield, true);
                    yield return Wield(p, sword, 4f);
                    yield return W(0.6f);
                    // Slot 5 gives no row, so ActiveSet is -1, and Shield Charge shows Ready
                    // instead of Live.
                    Ac(PassiveTree.Gems.SkillButtons.ActiveSet(p) == -1 &&
                        PassiveTree.Gems.SkillButtons.LookOf(p, 0, 2) == PassiveTree.Gems.SkillButtons.Look.Ready,
                        "the sword of slot 5 alone: no row (" + PassiveTree.Gems.SkillButtons.ActiveSet(p) +
                        "), Shield Charge waits " + PassiveTree.Gems.SkillButtons.LookOf(p, 0, 2));
                    // Entered is a counter; the click with the shield out of hand must raise it,
                    // and On must be false again once the text is read.
                    var beforeLens = PassiveTree.Gems.SkillLens.Entered;
                    stats.Close();
                    boardP.Buttons[2].Knob.Click();   // the shield skill out of hand
                    yield return W(0.5f);
                    var text0 = stats.Text;
                    var weapon0 = stats.WeaponText;
                    Ac(PassiveTree.Gems.SkillLens.Entered > beforeLens && !PassiveTree.Gems.SkillLens.On &&
                       !text0.Contains(noFitP) && !text0.Contains(asleepP) && !text0.Contains(realP) &&
                       weapon0.Contains(nameShield),
                        "through the lens (entered " + (PassiveTree.Gems.SkillLens.Entered - beforeLens) +
                        "): weapon line «" + Flat(weapon0, 80) + "», text " + Flat(text0, 140));
                    bool fit0 = false, blocks0 = false, swings0 = false;
                    // The lens is entered by hand for the shield. The finally block always calls
                    // Leave, even if a check throws, so the lens never stays on.
                    if (PassiveTree.Gems.SkillLens.Enter(p, shield))
                    {
                        try
                        {
                            // Inside the lens, the shield's row must be active, the shield must be
                            // the blocker and the sword must stay the current weapon.
                            fit0 = PassiveTree.Gems.SkillButtons.ActiveSet(p) == 0 &&
                                PassiveTree.Gems.SkillButtons.Fits(charge, p, shield);
                            blocks0 = p.GetCurrentBlocker() == shield;
                            swings0 = p.GetCurrentWeapon() == sword;
                        }
                        finally { PassiveTree.Gems.SkillLens.Leave(); }
                    }
                    // The extra check after Leave confirms that the sword is still in hand once
                    // the lens is gone.
                    Ac(fit0 && blocks0 && swings0 && p.GetCurrentWeapon() == sword,
                        "the lens of the shield's row: row and fit " + fit0 + ", blocker the shield " + blocks0 +
                        ", the sword swings beside it " + swings0);
                    stats.Close();
                }

                // the shield back in hand beside the sword
                yield return Wield(p, shield, 4f);
                yield return W(0.5f);
                Ac(p.m_leftItem == shield && p.GetCurrentWeapon() == sword &&
                    PassiveTree.Gems.SkillButtons.ActiveSet(p) == 0 &&
                    PassiveTree.Gems.SkillButtons.IsLive(Reg(ch)),
                    "sword (slot 5) and shield: row " + (PassiveTree.Gems.SkillButtons.ActiveSet(p) + 1) +
                    " (expected 1), Shield Charge live " + PassiveTree.Gems.SkillButtons.IsLive(Reg(ch)));
                // the sword moves to slot 2 and the bash goes on row 2's MMB
                sword.m_gridPos = new Vector2i(1, 0);
                wood.m_gridPos = new Vector2i(6, 0);
                inv.Changed(false, false);
                yield return W(0.5f);
                PassiveTree.Gems.SkillButtons.Set(1, 1, PassiveTree.Gems.GemPlayer.State.At(ba));
                yield return W(ArenaBumpsMax);
                // The shield's row shows Ready, not Live, while row 2's MMB, which holds the bash,
                // shows Live.
                Ac(PassiveTree.Gems.SkillButtons.ActiveSet(p) == 1 &&
                    PassiveTree.Gems.SkillButtons.LookOf(p, 0, 2) == PassiveTree.Gems.SkillButtons.Look.Ready &&
                    PassiveTree.Gems.SkillButtons.LookOf(p, 1, 1) == PassiveTree.Gems.SkillButtons.Look.Live,
                    "sword (slot 2) and shield: row " + (PassiveTree.Gems.SkillButtons.ActiveSet(p) + 1) +
                    " (expected 2), the shield's Shield Charge " + PassiveTree.Gems.SkillButtons.LookOf(p, 0, 2) +
                    " (Ready), the bash on the sword's MMB " + PassiveTree.Gems.SkillButtons.LookOf(p, 1, 1) + " (Live)");
                // the sword's MMB presses the bash
                before0 = PassiveTree.Gems.SkillButtons.Routed;
                DriveBlockInput(false, true, false);
                var routed2 = PassiveTree.Gems.SkillButtons.Routed - before0;
                StopBlockInput();
                yield return SpWait(() => PassiveTree.Gems.SkillBoardOverlay.Current != null &&
                    PassiveTree.Gems.SkillBoardOverlay.Current.UseEffect(1, 1), 3f);
                yield return W(0.2f);
                // The bash is pressed from the sword's row, and the sword's hotbar cell must carry
                // no red mark.
                Ac(routed2 == 1 && PassiveTree.Gems.SkillButtons.Unfit(p, sword).Count == 0,
                    "the sword's MMB presses the shield's bash: routed " + routed2 +
                    ", sword marks " + PassiveTree.Gems.SkillButtons.Unfit(p, sword).Count);
                // The sword goes back to slot 5, so the active row comes from the shield again.
                sword.m_gridPos = new Vector2i(4, 0);
                inv.Changed(false, false);
                // Cleave on the shield's row with the sword beside it
                PassiveTree.Gems.SkillButtons.Set(0, 0, PassiveTree.Gems.GemPlayer.State.At(cl));
                yield return W(ArenaBumpsMax);
                Ac(PassiveTree.Gems.SkillButtons.ActiveSet(p) == 0 &&
                    PassiveTree.Gems.SkillButtons.LookOf(p, 0, 0) == PassiveTree.Gems.SkillButtons.Look.Live,
                    "Cleave on the shield's row with the sword beside it: " + PassiveTree.Gems.SkillButtons.LookOf(p, 0, 0) + " (Live)");
                // Without the sword, Cleave shows NoFit. Unfit lists one entry for the shield
                // whose value is cleave, which is the red mark on its hotbar cell.
                p.UnequipItem(sword, true);    // the shield alone keeps its row
                yield return W(0.5f);
                var u = PassiveTree.Gems.SkillButtons.Unfit(p, shield);
                Ac(PassiveTree.Gems.SkillButtons.ActiveSet(p) == 0 &&
                    PassiveTree.Gems.SkillButtons.LookOf(p, 0, 0) == PassiveTree.Gems.SkillButtons.Look.NoFit &&
                    u.Count == 1 && u[0].Value == cleave,
                    "Cleave on the shield's row, the shield alone: " + PassiveTree.Gems.SkillButtons.LookOf(p, 0, 0) +
                    " (NoFit), the shield's mark names " + string.Join(",", u.Select(kv => kv.Value)));
            }
            finally
            {
                // Cleanup runs on every exit, including the early jump, and undoes the
                // setup in reverse order.
                if (InventoryGui.IsVisible()) win.Hide();
                PassiveTree.Gems.SkillButtons.TestDown = null;
                StopBlockInput();
                if (ctrl != null) ctrl.enabled = true;
                PassiveTree.Gems.GemPlayer.CombatLockOff = false;
                Rows();
                PassiveTree.Gems.SkillButtons.TestClear();
                // The saved "pt.sb" value is written back and reloaded only if it existed when the
                // step began.
                if (sb0 != null && p.m_customData != null)
                {
                    p.m_customData["pt.sb"] = sb0;
                    PassiveTree.Gems.SkillButtons.TestReload();
                }
                // The saved board is parsed back; if there was none, a fresh board takes its
                // place.
                PassiveTree.Gems.GemPlayer.TestSet(raw0 != null
                    ? PassiveTree.Gems.BoardState.Parse(raw0)
                    : PassiveTree.Gems.BoardState.Fresh());
                PassiveTree.Gems.GemPlayer.Invalidate();
                PassiveTree.Gems.GemRuntime.SchemeChanged();
                Clear(p);
                // The gear switch returns to its value from before the test.
                if (PassiveTree.Gear.Module.Enabled != null) PassiveTree.Gear.Module.Enabled.Value = gearWas;
            }

            // Prints OK when no Ac check failed, or the number of failures otherwise, followed by
            // ErrStop's result.
            summary:
            string line = "  shieldrow1211: " + (acBad == 0 ? "OK" : acBad + " FAIL(s)") +
                "; errors: " + ErrStop();
            Line(line);
        }
    }
}
