/*
 * Runs the starter gem lesson end to end on the live player as a coroutine, checking after each
 * action that the lesson reached its expected step. First it saves the gear module toggle, the
 * serialized board, the lesson's custom-data keys, the two tutorial flags, and level and XP. It
 * then resets everything to a fresh start and drives the game: two kills, a right-click on a
 * blank, a cut, a drag onto a board cell, the same again for the support, then binding the skill
 * to a button and equipping the sword. The order of actions matters because each expected
 * GemStarter.Step or GemTutorial.Step only follows from the action before it. Every piece of state
 * touched is put back in the finally block, even when the run leaves early.
 */
using HarmonyLib;
using PassiveTree.Gear;
using PassiveTree.Gems;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;

namespace PassiveTree
{
    /// <summary>
    /// The starter gem lesson walked through on a real player: monsters are killed until the two
    /// first gem blanks go into the bag, and then the lesson runs step by step on the blank gem and the support cut next to it.
    /// Our own data is put aside before and given back after; errors logged during the run are reported at the end.
    /// </summary>
    public static partial class SelfTest
    {
        /// <summary>
        /// Each step acts, yields so the game can update its windows and lesson state, then checks
        /// the result. A yield break inside the try still runs the finally block, so an early exit
        /// also restores the player.
        /// </summary>
        static IEnumerator GemStart1204Step(Player p)
        {
            ErrStart();
            // Cleared here so the summary at the end counts only this run's failures.
            acBad = 0;

            var gui = InventoryGui.instance;
            var inv = p.GetInventory();
            // A missing config entry counts as on. The restore at the end also skips a missing
            // entry, so only an existing toggle is ever changed back.
            var wasOn = PassiveTree.Gear.Module.Enabled == null || PassiveTree.Gear.Module.Enabled.Value;
            if (PassiveTree.Gear.Module.Enabled != null && !wasOn)
            {
                PassiveTree.Gear.Module.Enabled.Value = true;
                yield return W(0.6f);
            }

            // Kept as a string and parsed back with BoardState.Parse in the finally block, so the
            // test can freely replace the live board.
            var savedBoard = GemPlayer.State.Serialize();
            var saved = new Dictionary<string, string>();
            // Only keys that exist are saved. The restore writes back only these, after
            // GemStarter.Reset has run.
            foreach (var k in new[] { "pt.gem.starter", "pt.tut.starter", "pt.tut.starter.skill",
                                      "pt.tut.starter.support", "pt.tut.starter.done", "pt.tut.staff-gem" })
                if (p.m_customData.TryGetValue(k, out var v)) saved[k] = v;
            // Kept as bools because the restore treats them differently: an unfinished tutorial is
            // reset, and a finished binding lesson gets its pt.tut.buttons key set again.
            bool savedTutDone = GemTutorial.Done(p);
            bool savedBindDone = GemTutorial.BindDone(p);
            var progress = Progress.Current;
            int savedLvl = progress.Level;
            float savedXp = progress.Xp;
            ItemDrop.ItemData sword = null;
            var savedGems = new List<ItemDrop.ItemData>();
            // OnRightClickItem is reached by reflection. The local function below passes the item
            // and a zero grid position as its two arguments, the way the inventory's own
            // right-click would.
            var rightClick = AccessTools.Method(typeof(InventoryGui), "OnRightClickItem");
            void RightClick(ItemDrop.ItemData item) => rightClick.Invoke(gui, new object[] { item, Vector2Int.zero });

            try
            {
                // Fresh board, reset starter, pt.tut.staff-gem set to "1" and the binding lesson
                // reset together put the player at the very start of the lesson.
                GemPlayer.TestSet(BoardState.Fresh());
                GemStarter.Reset(p);
                p.m_customData["pt.tut.staff-gem"] = "1";
                GemTutorial.ResetBind(p);

                // A blank bag and one bronze sword, put in the first free slot of the top row.
                savedGems = inv.GetAllItems().Where(i => GemItems.Any(i)).ToList();
                foreach (var it in savedGems) inv.RemoveItem(it);
                sword = inv.AddItem("SwordBronze", 1, 1, 0, 0L, "", false, false);
                if (sword != null)
                {
                    // The first empty column of 0 to 7 is used, or -1 when none is empty. For
                    // example, with columns 0 and 1 taken, free is 2; with the whole top row full,
                    // the sword stays where AddItem put it.
                    var free = Enumerable.Range(0, 8).Where(x => inv.GetItemAt(x, 0) == null).DefaultIfEmpty(-1).First();
                    if (free >= 0) sword.m_gridPos = new Vector2i(free, 0);
                    // The grid position was written directly, so the inventory is told it changed.
                    inv.Changed(false, false);
                }
                // Level 1 for the run; the lesson gem and support are later checked to need at
                // most level 1, and the saved level comes back in finally.
                progress.Level = 1;

                Ac(!inv.GetAllItems().Any(i => GemItems.IsUncut(i)) && !GemStarter.Waiting(p), "before any kill: no first gems yet");
                yield return KillOne(p);

                // Both blanks are found by drop prefab name. uncutBefore is counted after the
                // first kill so it can serve as the baseline for the second.
                var skillItem = inv.GetAllItems().FirstOrDefault(i => i.m_dropPrefab?.name == "PT_GemUncutEffect");
                var supportItem = inv.GetAllItems().FirstOrDefault(i => i.m_dropPrefab?.name == "PT_GemUncutSupport");
                var uncutBefore = inv.GetAllItems().Count(i => GemItems.IsUncut(i));

                // A second kill: nothing more, the two blanks are already in the bag.
                yield return KillOne(p);
                // An equal count means the second kill added no blank.
                Ac(inv.GetAllItems().Count(i => GemItems.IsUncut(i)) == uncutBefore, "a second kill gives nothing more");

                // 1 The first kill put both blanks into the bag, and the lesson waits.
                Ac(skillItem != null && supportItem != null && GemStarter.Waiting(p),
                    $"the first kill: into the bag: skill blank {skillItem != null}, support blank {supportItem != null}, lesson waits {GemStarter.Waiting(p)}");
                Ac(LootFilter.Of(skillItem) == LootFilter.Group.Rare,
                    $"uncut gems are rare drops in the loot filter: {LootFilter.Of(skillItem)}");

                // 2 The bag shows the blank, with the board's skills hidden.
                gui.Show(null, 1);
                yield return W(0.8f);
                // With skills hidden the checks expect the lesson to stay at OpenBlank; showing
                // them again later is what moves it on to TakeGem. The null-conditional lets the
                // run go on when there is no sheet.
                var compSheet = Module.CurrentSheet;
                compSheet?.ShowSkills(false);
                yield return W(0.4f);
                Ac(GemStarter.Step == GemStarter.Steps.OpenBlank && !GemStarter.SupportPart, $"step 1 - right-click the blank: {GemStarter.Step}");
                yield return TutShot("s1-right-click-the-blank");

                RightClick(skillItem);
                yield return W(0.6f);
                Ac(GemCutWindow.IsOpen && GemCutWindow.OnSuitable && GemCutWindow.SuitableCount > 0,
                    $"the window opens on Suitable: open {GemCutWindow.IsOpen}, suitable {GemCutWindow.SuitableCount}");
                Ac(GemStarter.Step == GemStarter.Steps.Choose, $"step 2 - choose a suitable gem: {GemStarter.Step}");
                Line("  suitable for a bronze sword: " + string.Join(AgComma, GemCutWindow.TestShown.Select(g => g.Id).ToArray()));
                yield return TutShot("s2-choose-a-suitable-gem");

                // 3 Another tab is refused, and the lesson's gem is the only one offered.
                GemCutWindow.ShowSuitable();
                yield return W(ArenaBumpsMax);
                GemCutWindow.TestPick(GemCutWindow.Cat.All);
                yield return W(ArenaBumpsMax);
                Ac(GemCutWindow.OnSuitable, $"the lesson keeps the window on Suitable: other tab refused {GemCutWindow.OnSuitable}");
                // The first shown gem with no reason from GemCut.WhyNot is the one that can be cut
                // now.
                var pick = GemCutWindow.TestShown.FirstOrDefault(g => GemCut.WhyNot(g) == null);
                if (pick == null) { Ac(false, "nothing suitable can be cut"); yield break; }
                // Distinct lets repeated entries of the same gem still match the single expected
                // id.
                Ac(GemCutWindow.TestShown.Select(g => g.Id).Distinct().SequenceEqual(new[] { "tech-heavy-strike" }) && GemCatalog.Find("tech-heavy-strike").Level <= 1,
                    $"the lesson offers its own gem only: {string.Join(AgComma, GemCutWindow.TestShown.Select(g => g.Id).Distinct().ToArray())} (want tech-heavy-strike, level {GemCatalog.Find("tech-heavy-strike").Level})");
                GemCutWindow.TestChoose(pick.Id);
                yield return W(ArenaBumpsMax);
                Ac(GemCutWindow.ChosenId == pick.Id && GemStarter.Step == GemStarter.Steps.CutIt,
                    $"step 3 - the Cut button: chosen {GemCutWindow.ChosenId}, {GemStarter.Step}");
                yield return TutShot("s3-press-cut");
                // The Cut button is pressed through its own click event.
                GemCutWindow.CutButtonRect.GetComponent<UnityEngine.UI.Button>().onClick.Invoke();
                yield return W(0.6f);
                // The item matched by GemItems.IsUncut after the cut is taken as the new skill
                // gem. Its Iid must equal the value the lesson stored under pt.tut.starter.skill.
                var skill = inv.GetAllItems().FirstOrDefault(i => GemItems.IsUncut(i));
                var skillGemId = GemItems.InstanceOf(skill)?.Iid;
                Ac(skill != null && !GemCutWindow.IsOpen && p.m_customData.TryGetValue("pt.tut.starter.skill", out var skillIid) && skillIid == skillGemId,
                    $"cut: {pick.Id} in the bag, the lesson keeps it {(skillGemId != null)}");
                yield return W(ArenaBumpsMax);
                Ac(GemStarter.Step == GemStarter.Steps.OpenBoard, $"step 4 - open the board: {GemStarter.Step}");
                yield return TutShot("s4-open-the-board");

                compSheet?.ShowSkills(true);
                yield return W(0.6f);
                Ac(GemStarter.Step == GemStarter.Steps.TakeGem, $"step 5 - take the gem: {GemStarter.Step}");
                yield return TutShot("s5-take-the-gem");
                // Starts a drag of one item, as if the player had picked it up.
                gui.SetupDragItem(skill, inv, 1);
                yield return W(0.4f);
                Ac(GemStarter.Step == GemStarter.Steps.PutGem, $"step 6 - an empty cell: {GemStarter.Step}");
                yield return TutShot("s6-put-it-in-a-cell");

                // The first empty cell in reading order.
                var panel = GemBoardPanel.Current;
                var st = GemPlayer.State;
                // The first non-hub cell with nothing on it, in the order GemBoard.Cells lists
                // them.
                var cell = GemBoard.Cells.FirstOrDefault(c => c.IsHub == false && st.At(c.Id) == null);
                panel.Click(cell.Id, PointerEventData.InputButton.Left);
                yield return W(0.6f);
                Ac(GemPlayer.State.At(cell.Id)?.Iid == skillGemId, "the skill gem on the board: " + GemPlayer.State.At(cell.Id)?.Def.Id);

                // The lesson's gem can't be taken off the board while the lesson runs.
                GemPlayer.CombatLockOff = true;
                var leftOnBoard = GemPlayer.Remove(cell.Id);
                Ac(leftOnBoard != null && GemPlayer.State.At(cell.Id)?.Iid == skillGemId, "the lesson's gem stays on the board: refused «" + leftOnBoard + "»");

                // The support blank: another right-click opens the support part of the same window.
                yield return W(ArenaBumpsMax);
                Ac(GemStarter.Step == GemStarter.Steps.OpenBlank && GemStarter.SupportPart,
                    $"step 7 - the support blank: {GemStarter.Step}, support part {GemStarter.SupportPart}");
                yield return TutShot("s7-right-click-the-support");
                RightClick(supportItem);
                yield return W(0.6f);
                // A title with no match gives the default section, whose names are null; the
                // checks test for that before counting.
                var sections = GemCutWindow.TestSections;
                Line("  support sections: " + string.Join("; ", sections.Select(s => s.title + ": " + string.Join(AgComma, s.names.ToArray())).ToArray()));
                // The support list is grouped under a title equal to the label of the cell holding
                // the skill gem.
                var bySuit = sections.FirstOrDefault(s => s.title == cell.Label);
                Ac(GemCutWindow.OnSuitable && bySuit.names != null && bySuit.names.Count > 0,
                    $"Suitable supports grouped under the board's gem {pick.Id}: {bySuit.names?.Count ?? 0}");
                Ac(GemStarter.Step == GemStarter.Steps.Choose, $"step 8 - choose a support: {GemStarter.Step}");
                yield return TutShot("s8-choose-a-support");

                // 4 Only the lesson's own support is offered.
                GemCutWindow.ShowSuitable();
                yield return W(ArenaBumpsMax);
                Ac(bySuit.names != null && bySuit.names.SequenceEqual(new[] { "knockback" }) && GemCatalog.Find("knockback").Level <= 1,
                    "the lesson offers its own support only: " + string.Join(AgComma, (bySuit.names ?? new List<string>()).ToArray()) + " (want knockback)");
                // Each name is looked up in the catalog, and unknown names are skipped. The first
                // support that GemCut.WhyNot allows is cut.
                var sup = (bySuit.names ?? new List<string>()).Select(GemCatalog.Find).FirstOrDefault(g => g != null && GemCut.WhyNot(g) == null);
                if (sup == null) { Ac(false, "no support can be cut"); yield break; }
                GemCutWindow.TestChooseAndCut(sup.Id);
                yield return W(0.6f);
                var supItem = inv.GetAllItems().FirstOrDefault(i => GemItems.IsUncut(i));
                Ac(supItem != null, "support cut: " + sup.Id);
                gui.SetupDragItem(supItem, inv, 1);
                yield return W(0.4f);
                Ac(GemStarter.Step == GemStarter.Steps.PutGem, $"step 9 - a cell beside the skill gem: {GemStarter.Step}");
                yield return TutShot("s9-put-the-support-beside");

                st = GemPlayer.State;
                // The support must sit in a free non-hub cell next to the skill gem so the two can
                // link.
                var beside = GemBoard.Neighbours(GemBoard.CellOf(cell.Id)).First(c => c.IsHub == false && st.At(c.Id) == null);
                panel.Click(beside.Id, PointerEventData.InputButton.Left);
                yield return W(0.8f);
                // 5 The two gems link, and the lesson ends hidden.
                Ac(GemStarter.Step == GemStarter.Steps.Link, $"step 10 - the link: {GemStarter.Step}");
                yield return TutShot("s10-the-link");
                // The long pause covers the link step before the end state is checked.
                yield return W(6.5f);
                Ac(!GemStarter.Waiting(p) && GemStarter.Step == GemStarter.Steps.Hidden && GemTutorial.Step == GemTutorial.Steps.TakeButton,
                    $"step 11 - the lesson ends, the button steps go on: waits {GemStarter.Waiting(p)}, starter {GemStarter.Step}, button step {GemTutorial.Step}");
                yield return TutShot("s11-put-it-on-a-button");

                // The first button opens its list, with a row for the new gem.
                panel.Buttons[0].TestClick();
                yield return W(0.4f);
                Ac(GemTutorial.Step == GemTutorial.Steps.PickList && SkillButtonsView.Picker.RowOf(skillGemId) != null, $"step 12 - the button's list, Mighty Blow's row points: {GemTutorial.Step}");

                // Picking it puts the gem on the attack button.
                SkillButtonsView.Picker.Pick(skillGemId);
                yield return W(0.4f);
                // A place value of 0 marks the attack button. The binding lesson must also read as
                // done and switch itself off.
                Ac(SkillButtons.PlacesOf(skillGemId).Any(x => x.Value == 0) && GemTutorial.BindDone(p) && GemTutorial.Step == GemTutorial.Steps.Off,
                    $"on the attack button: {SkillButtons.PlacesOf(skillGemId).Any(x => x.Value == 0)}, button lesson learnt {GemTutorial.BindDone(p)}");

                // The sword is equipped so that its effective primary attack reflects the bound
                // gem.
                p.EquipItem(sword, true);
                yield return W(0.5f);
                var skill2 = AltAttacks.EffectivePrimary(sword, Progress.Current.Stats);
                Ac(skill2 != null && AltAttacks.MadeBy(skill2)?.GemId == "tech-heavy-strike", "the sword's attack is Mighty Blow: " + AltAttacks.MadeBy(skill2)?.Id);

                // Mighty Blow: 60 % more damage, twice the stagger, half again the stamina, 30 % slower.
                var baseA = AltAttacks.OwnPrimary(sword.m_shared);
                Ac(skill2 != null && Mathf.Abs(skill2.m_damageMultiplier - baseA.m_damageMultiplier * 1.6f) < 0.01f
                    && Mathf.Abs(skill2.m_staggerMultiplier - baseA.m_staggerMultiplier * 2f) < 0.01f
                    && Mathf.Abs(skill2.m_attackStamina - baseA.m_attackStamina * 1.5f) < 0.01f
                    && Mathf.Abs(MeleeSkillsB.AnimFactor(p, skill2, 1f) - 0.7f) < 0.01f,
                    $"Mighty Blow's numbers: damage ×{(skill2?.m_damageMultiplier ?? 0f) / Mathf.Max(0.01f, baseA.m_damageMultiplier):0.00}, stagger ×{(skill2?.m_staggerMultiplier ?? 0f) / Mathf.Max(0.01f, baseA.m_staggerMultiplier):0.00}, stamina ×{(skill2?.m_attackStamina ?? 0f) / Mathf.Max(0.01f, baseA.m_attackStamina):0.00}, speed ×{(skill2 != null ? MeleeSkillsB.AnimFactor(p, skill2, 1f) : 0f):0.00}");

                // Bare fists get the attack as well.
                var fists = p.m_unarmedWeapon != null ? p.m_unarmedWeapon.m_itemData : null;
                var unarmedSkill = fists != null ? AltAttacks.EffectivePrimary(fists, Progress.Current.Stats) : null;
                Ac(unarmedSkill != null && AltAttacks.MadeBy(unarmedSkill)?.GemId == "tech-heavy-strike"
                    && SkillButtons.Fits(GemCatalog.Find("tech-heavy-strike"), p, fists), "bare fists strike it too: " + AltAttacks.MadeBy(unarmedSkill)?.Id);

                // After the lesson the gem can be taken off the board.
                var left = GemPlayer.Remove(cell.Id);
                Ac(left == null, "after the lesson the gem leaves the board: «" + left + "»");
            }
            finally
            {
                // Restoring runs from UI to data: clear the lock flag, close the window, hide the
                // bag, then remove the sword and every gem item before the saved board comes back.
                GemPlayer.CombatLockOff = false;
                GemCutWindow.Close();
                if (InventoryGui.IsVisible()) gui.Hide();
                if (sword != null) inv.RemoveItem(sword);
                foreach (var it in inv.GetAllItems().Where(i => GemItems.Any(i)).ToList()) inv.RemoveItem(it);
                foreach (var it in savedGems) inv.AddItem(it);
                GemPlayer.TestSet(BoardState.Parse(savedBoard));
                GemStarter.Reset(p);
                // Written after GemStarter.Reset so the saved values win over whatever the reset
                // sets.
                foreach (var kv in saved) p.m_customData[kv.Key] = kv.Value;
                if (!saved.ContainsKey("pt.tut.staff-gem")) p.m_customData.Remove("pt.tut.staff-gem");
                // Only an unfinished tutorial is reset; one that was already done keeps its state.
                if (!savedTutDone) GemTutorial.Reset(p);
                if (savedBindDone) p.m_customData["pt.tut.buttons"] = "1";
                // Button places made during the run are cleared before level, XP and the module
                // toggle go back.
                SkillButtons.TestClear();
                progress.Level = savedLvl;
                progress.Xp = savedXp;
                if (PassiveTree.Gear.Module.Enabled != null) PassiveTree.Gear.Module.Enabled.Value = wasOn;

                // Reached on every exit, the early ones included. ErrStop closes the error capture
                // opened by ErrStart at the start.
                Line("  gemstart1204: " + (acBad == 0 ? "OK" : acBad + " FAIL(s)") + "; errors: " + ErrStop());
            }
        }
    }
}
