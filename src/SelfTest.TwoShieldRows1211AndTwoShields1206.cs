/*
 * Two coroutine test steps drive the player through scripted scenarios, waiting real time between
 * actions so the game can settle, and tally every failed check for a one-line report. The first
 * unlocks a whole skill board and puts a Shield Charge gem on button 2 of rows 1 and 2. It equips
 * two shields, then checks the rows, button looks, gem card, right-click routing and per-row
 * stats. It then drops the shields one at a time, and a finally block puts back the module
 * setting, saved buttons and board. The second measures the blocked amount for each shield alone
 * and for both, and compares the sheet's and skills' block power. Both steps bracket their work
 * with ErrStart and ErrStop, and share the acBad and RMB flag fields with the helpers.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Managers;
using Jotunn.Configs;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using UnityEngine.InputSystem;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Text = UnityEngine.UI.Text;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        private static IEnumerator TwoShieldRows1211Step(Player p)
        {
            // acBad is zeroed so the report at the end counts only this step's failed checks.
            ErrStart(); acBad = 0;
            // The Two Shields modifier allows a shield in each hand; only the board-capacity
            // modifier is given the Flat form.
            var row = new[] { new Mod(Stat.DualShield, 1f), new Mod(Stat.MaxStaminaFlat, 500f),
                new Mod(Stat.SkillBoardCapacity, 40f) { Form = Form.Flat } };
            Clear(p); Rows(row);
            p.SetGodMode(true);

            // The board string and the saved button layout under "pt.sb" are read before anything
            // changes, so the finally block can put them back; null means there was nothing to
            // restore.
            string raw = PassiveTree.Gems.GemPlayer.Raw; string savedSkills =
                p.m_customData != null && p.m_customData.TryGetValue("pt.sb", out string savedSkills0) ? savedSkills0 : null;
            // A missing config entry counts as enabled, and this value is written back at the end.
            bool moduleOn = PassiveTree.Gear.Module.Enabled == null || PassiveTree.Gear.Module.Enabled.Value;
            InventoryGui inv = InventoryGui.instance;
            PlayerController pc = p.GetComponent<PlayerController>();
            // The RMB flags are reset so the later checks see only presses made in this step.
            rmbCharged = false; rmbRouted = 0;
            try
            {
                if (PassiveTree.Gear.Module.Enabled != null && !moduleOn)
                {
                    PassiveTree.Gear.Module.Enabled.Value = true;
                    yield return W(0.6f);
                }
                // Every cell is unlocked so the first skill cell found can take the gem; the
                // invalidate and scheme calls make the runtime pick up the swapped board.
                var board = PassiveTree.Gems.BoardState.Fresh();
                foreach (var boardCell in PassiveTree.Gems.GemBoard.Cells) board.Unlocked.Add(boardCell.Id);
                PassiveTree.Gems.GemPlayer.TestSet(board);
                PassiveTree.Gems.SkillButtons.TestClear();
                PassiveTree.Gems.GemPlayer.Invalidate();
                PassiveTree.Gems.GemRuntime.SchemeChanged();
                PassiveTree.Gems.ItemGrants.Forget();
                PassiveTree.Gems.GemPlayer.CombatLockOff = true;
                // The controller is switched off during the scripted presses and switched back on
                // in the finally block.
                if (pc != null) pc.enabled = false;
                yield return W(ArenaBumpsMax);

                Inventory bag = p.GetInventory();
                ItemDrop.ItemData tower = Give(p, "ShieldIronTower"), buckler = Give(p, "ShieldBronzeBuckler");
                // The yield break still runs the finally block, so state is restored even when a
                // shield cannot be given.
                if (tower == null || buckler == null) { Ac(false, "a shield could not be given"); yield break; }
                tower.m_gridPos = new Vector2i(0, 0);
                buckler.m_gridPos = new Vector2i(1, 0);
                // The grid positions are set by hand, so the inventory is told it changed.
                bag.Changed(false, false);
                yield return W(0.4f);

                var def = PassiveTree.Gems.GemCatalog.Find("tech-shield-charge");
                var gem = new PassiveTree.Gems.GemInstance { Def = def, Iid = PassiveTree.Gems.GemInstance.NewIid(), Rank = 1 };
                ItemDrop.ItemData gemItem = PassiveTree.Gems.GemItems.ItemOf(gem);
                // cell stays null if the gem item could not be made or added to the bag; otherwise
                // it is the first skill cell's id.
                string cell = gemItem == null || !bag.AddItem(gemItem) ? null : PassiveTree.Gems.GemBoard.Cells.FirstOrDefault(IsSkillCell)?.Id;
                // Insert's result is null on success and a reason text otherwise.
                string why = cell == null ? "no cell" : PassiveTree.Gems.GemPlayer.Insert(gemItem, cell);
                yield return W(ArenaBumpsMax);
                Ac(why == null, "Shield Charge on the board: " + (why ?? cell));
                var charge = PassiveTree.Gems.GemPlayer.State.At(cell);
                // Slot 2 of each row is the third button; the panel lays out three per row, so row
                // i's button sits at index i*3+2.
                PassiveTree.Gems.SkillButtons.Set(0, 2, charge);
                PassiveTree.Gems.SkillButtons.Set(1, 2, charge);
                yield return W(0.2f);
                p.EquipItem(tower);
                yield return W(ArenaBumpsMax);
                p.EquipItem(buckler);
                yield return W(0.6f);

                // SetOf returns a negative row when the item has none, so both rows must be
                // non-negative and different; messages add 1 for display.
                bool both = ShieldOps.IsShield(p.m_leftItem) && ShieldOps.IsShield(p.m_rightItem);
                int leftRow = PassiveTree.Gems.SkillButtons.SetOf(p, p.m_leftItem), rightRow = PassiveTree.Gems.SkillButtons.SetOf(p, p.m_rightItem);
                Ac(both && leftRow >= 0 && rightRow >= 0 && leftRow != rightRow,
                    string.Format("both shields in hand: left {0} (row {1}), right {2} (row {3})",
                        p.m_leftItem?.m_dropPrefab?.name, leftRow + 1, p.m_rightItem?.m_dropPrefab?.name, rightRow + 1));
                // With both shields held the left shield's row leads: its charge button should be
                // Live while the right row's is only Ready.
                Ac(PassiveTree.Gems.SkillButtons.ActiveSet(p) == leftRow &&
                    PassiveTree.Gems.SkillButtons.LookOf(p, leftRow, 2) == PassiveTree.Gems.SkillButtons.Look.Live &&
                    PassiveTree.Gems.SkillButtons.LookOf(p, rightRow, 2) == PassiveTree.Gems.SkillButtons.Look.Ready,
                    $"the left shield's row leads ({PassiveTree.Gems.SkillButtons.ActiveSet(p) + 1}): its Shield Charge {PassiveTree.Gems.SkillButtons.LookOf(p, leftRow, 2)}, the right row's {PassiveTree.Gems.SkillButtons.LookOf(p, rightRow, 2)} (expected Live, Ready)");
                // An empty Unfit list means the skill fits that shield.
                Ac(PassiveTree.Gems.SkillButtons.Unfit(p, tower).Count == 0 && PassiveTree.Gems.SkillButtons.Unfit(p, buckler).Count == 0,
                    "no red mark on either shield's hotbar cell");
                var card = PassiveTree.Gems.GemText.Card(PassiveTree.Gems.GemItems.ItemOf(charge));
                Ac(card != null && string.IsNullOrEmpty(card.Warning), "the gem card warns of nothing: «" + card?.Warning + "»");
                yield return RmbPress(p);
                // RmbPress sets rmbRouted and rmbCharged as it runs; both must show the press
                // reached the charge.
                Ac(rmbRouted > 0 & rmbCharged, $"RMB with both shields: routed {rmbRouted}, the charge started {rmbCharged}");

                // The inventory is shown and the sheet switched to skills so the gem board panel
                // exists to be read.
                inv.Show(null, 1);
                yield return W(0.6f);
                PassiveTree.Gear.Sheet sk = PassiveTree.Gear.Module.CurrentSheet;
                if (sk != null) sk.ShowSkills(true);
                yield return W(0.6f);

                var panel = PassiveTree.Gems.GemBoardPanel.Current;
                // Both texts carry a fallback; the stats text must contain neither, meaning the
                // skill is treated as fitting and active.
                string noFit = L.Id("gem.button.no-fit3", "This row's item does not fit this skill: the button does the weapon's own action");
                string asleep = L.Id("gem.stats.asleep", "The skill does not work with this weapon now: the numbers are the skill's own");
                // Six buttons are needed because row 2's charge button is index 1*3+2 = 5.
                if (panel == null || panel.Buttons.Length < 6) Ac(false, "no skill board window");
                else
                {
                    var stats = panel.Stats;
                    (int, ItemDrop.ItemData)[] shots = { (0, tower), (1, buckler) };
                    foreach (var shot in shots)
                    {
                        int i = shot.Item1; ItemDrop.ItemData held = shot.Item2;
                        // Closing first makes Open and Set reflect only the click that follows.
                        stats.Close();
                        panel.Buttons[i * 3 + 2].Knob.Click();
                        yield return W(0.5f);
                        string text = stats.Text, weaponLine = stats.WeaponText;
                        // The shield's localized display name must appear in the stats' weapon
                        // line.
                        string weapon = Localization.instance.Localize(held.m_shared.m_name);
                        Ac(stats.Open && stats.Set == i && !text.Contains(noFit) && !text.Contains(asleep) &&
                            weaponLine.Contains(weapon) && text.Length > 20,
                            $"stats of row {i + 1}'s Shield Charge: weapon line «{Flat(weaponLine, 80)}», text {Flat(text, 120)}");
                    }
                    stats.Close(); stats = null;
                }
                if (InventoryGui.IsVisible()) inv.Hide();
                yield return W(ArenaBumpsMax);

                // The right shield is kept before the left is dropped, so its row can be looked up
                // afterwards.
                ItemDrop.ItemData rightHeld = p.m_rightItem;
                p.UnequipItem(p.m_leftItem);
                yield return W(0.5f);
                int alone = PassiveTree.Gems.SkillButtons.SetOf(p, rightHeld);
                // With one shield left, its own row must become the active set and its charge
                // button Live.
                Ac(p.m_leftItem == null && ShieldOps.IsShield(p.m_rightItem) && PassiveTree.Gems.SkillButtons.ActiveSet(p) == alone && alone >= 0 &&
                    PassiveTree.Gems.SkillButtons.LookOf(p, alone, 2) == PassiveTree.Gems.SkillButtons.Look.Live,
                    string.Format("the right shield alone: right {0}, row {1} (expected {2}), Shield Charge {3}",
                        p.m_rightItem?.m_dropPrefab?.name, PassiveTree.Gems.SkillButtons.ActiveSet(p) + 1, alone + 1,
                        alone < 0 ? "-" : PassiveTree.Gems.SkillButtons.LookOf(p, alone, 2).ToString()));
                card = PassiveTree.Gems.GemText.Card(PassiveTree.Gems.GemItems.ItemOf(charge));
                Ac(card != null && string.IsNullOrEmpty(card.Warning), "the gem card with the right shield alone warns of nothing: «" + card?.Warning + "»");
                yield return RmbPress(p);
                Ac(rmbRouted > 0 & rmbCharged, $"RMB with the right shield alone: routed {rmbRouted}, the charge started {rmbCharged}");
                p.UnequipItem(rightHeld);
                yield return W(0.4f);
                card = PassiveTree.Gems.GemText.Card(PassiveTree.Gems.GemItems.ItemOf(charge));
                // With no shield held, the card must carry a warning.
                Ac(card != null && !string.IsNullOrEmpty(card.Warning), "no shield in hand: the card asks for one «" + card?.Warning + "»");
            }
            finally
            {
                PassiveTree.Gems.SkillButtons.TestDown = null;
                // These steps run after the early exit too, undoing test hooks, input state and
                // modifiers before reloading saved data.
                if (InventoryGui.IsVisible()) inv.Hide();
                RmbRelease();
                if (pc != null) pc.enabled = true;
                PassiveTree.Gems.GemPlayer.CombatLockOff = false;
                Rows(Array.Empty<Mod>()); Equipment.Refresh();
                PassiveTree.Gems.SkillButtons.TestClear();
                // The saved layout is written back before TestReload so the reload reads it.
                if (savedSkills != null && p.m_customData != null) { p.m_customData["pt.sb"] = savedSkills; PassiveTree.Gems.SkillButtons.TestReload(); }
                // Without a saved board string the player gets a fresh board.
                if (raw != null) PassiveTree.Gems.GemPlayer.TestSet(PassiveTree.Gems.BoardState.Parse(raw));
                else PassiveTree.Gems.GemPlayer.TestSet(PassiveTree.Gems.BoardState.Fresh());
                PassiveTree.Gems.GemPlayer.Invalidate();
                PassiveTree.Gems.GemRuntime.SchemeChanged();
                Clear(p);
                if (PassiveTree.Gear.Module.Enabled != null) PassiveTree.Gear.Module.Enabled.Value = moduleOn;
            }
            // The result line counts failures from acBad and appends the errors caught since
            // ErrStart.
            Line("  twoshieldrows1211: " + (SelfTest.acBad == 0 ? "OK" : SelfTest.acBad + " FAIL(s)") + "; errors: " + SelfTest.ErrStop());
        }

        private static IEnumerator TwoShields1206Step(Player p)
        {
            ErrStart();
            int bad = 0;
            // The first boar, if any, serves as the attacker passed to every block measurement.
            List<Character> boars = Boars(p, 1, 4f, 1.4f);
            yield return new WaitForSecondsRealtime(0.8f);
            Calm(boars);
            Character dummy = boars.Count > 0 ? boars[0] : null;
            // The stagger factor is read before the modifiers are cleared and is passed to each
            // measurement.
            float staggerOfBoar = p.m_staggerDamageFactor;
            Clear(p);
            Rows(new[] { new Mod(Stat.DualShield, 1f) });

            yield return new WaitForSecondsRealtime(ArenaBumpsMax);
            ItemDrop.ItemData woodItem = Give(p, "ShieldWood"), bucklerItem = Give(p, "ShieldBronzeBuckler");
            if (woodItem == null || bucklerItem == null)
            {
                Check1206(false, "t2624 a shield could not be given", ref bad);
                Gone(boars); Clear(p); Rows(Array.Empty<Mod>());
                Line("  twoshields1206: " + bad + " problem(s); errors: " + SelfTest.ErrStop());
                yield break;
            }
            p.EquipItem(woodItem);
            yield return new WaitForSecondsRealtime(ArenaBumpsMax);
            float solo = Blocked1206(p, dummy, staggerOfBoar, ref bad);
            // Wood is swapped for the buckler to measure it alone; equipping wood again afterwards
            // leaves both shields in hand.
            p.UnequipItem(woodItem); p.EquipItem(bucklerItem);
            yield return new WaitForSecondsRealtime(ArenaBumpsMax);
            float buckler = Blocked1206(p, dummy, staggerOfBoar, ref bad);
            p.EquipItem(woodItem);
            yield return new WaitForSecondsRealtime(ArenaBumpsMax);
            Check1206(ShieldOps.IsShield(p.m_leftItem) && ShieldOps.IsShield(p.m_rightItem),
                "t2624 both shields in hand: left " + p.m_leftItem?.m_dropPrefab?.name + ", right " + p.m_rightItem?.m_dropPrefab?.name, ref bad);
            float blocked = Blocked1206(p, dummy, staggerOfBoar, ref bad);
            StatSet ps = Progress.Current?.Stats;
            // blockFactor is the flat BlockPowerPct scaled by one plus the buckler's block
            // percent, or 0 without stats.
            float blockFactor = ps != null ? ps.Flat(Stat.BlockPowerPct) * (1f + ShieldOps.BlockPct(ps, bucklerItem)) : 0f;
            // Example: wood 40, buckler 30, blockFactor 5 gives 65, and the check accepts 63.05 to
            // 66.95 (3%).
            float expect = solo + buckler - blockFactor;
            Check1206(solo > 0f && buckler > 0f && blocked > 0f && Mathf.Abs(blocked - expect) <= 0.03f * expect,
                $"t2624 blocked of a {2000f:0} blow: wood alone {solo:0.#}, buckler alone {buckler:0.#}, both {blocked:0.#} (expected {expect:0.#} - the sum)", ref bad);

            // The character sheet's block power: the sum the shields make in combat; the skills'
            // block power must match the sheet's.
            ItemDrop.ItemData heldNow = p.GetCurrentBlocker();
            float sheet = heldNow != null ? Preview.HeldBlock(heldNow, heldNow.m_quality, ps) : 0f;
            float expectSheet = Preview.Block(woodItem, woodItem.m_quality, ps) + Preview.Block(bucklerItem, bucklerItem.m_quality, ps) - blockFactor;
            // The 1% tolerance has a floor: when the expected value is below 1, the allowed gap is
            // 0.01.
            Check1206(Mathf.Abs(sheet - expectSheet) <= 0.01f * Mathf.Max(1f, expectSheet), $"t2624 character sheet block power {sheet:0.#} (expected both shields {expectSheet:0.#})", ref bad);
            float skillSheet = heldNow != null ? ShieldOps.Power(ps, heldNow) : 0f;
            // The skills' block power must match the sheet's figure for the held blocker.
            Check1206(Mathf.Abs(skillSheet - sheet) <= 0.01f * Mathf.Max(1f, sheet), $"twoshields skills' block power {skillSheet:0.#} (expected the sheet's {sheet:0.#}, both shields)", ref bad);

            // Removing Two Shields should drop back to one shield.
            Rows(Array.Empty<Mod>());
            Equipment.Refresh();
            yield return new WaitForSecondsRealtime(ArenaBumpsMax);
            float back = Blocked1206(p, dummy, staggerOfBoar, ref bad);
            ItemDrop.ItemData left = p.m_leftItem;
            // mine is -1 if the left item is neither shield, so the check fails: the gap back+1
            // exceeds the 0.03 allowance.
            float mine = left == woodItem ? solo : left == bucklerItem ? buckler : -1f;
            Check1206(!ShieldOps.IsShield(p.m_rightItem) && back > 0f && Mathf.Abs(back - mine) <= 0.03f * Mathf.Max(1f, mine),
                $"t2624 without Two Shields: right {p.m_rightItem?.m_dropPrefab?.name ?? "-"}, blocked {back:0.#} (expected {mine:0.#}, one shield)", ref bad);

            Gone(boars);
            Clear(p);
            Rows(Array.Empty<Mod>());
            // bad counts failed checks from Check1206 and Blocked1206.
            Line("  twoshields1206: " + (bad == 0 ? "OK" : bad + " problem(s)") + "; errors: " + SelfTest.ErrStop());
        }
    }
}
