/*
 * Runs one coroutine self-test that unlocks every board cell and gives the player two staves. It
 * deploys one spell from each staff onto the board, binds them to skill buttons 0 and 2, then
 * presses them in turn and checks each cast or summon. All state-changing setup sits inside the
 * try, and the finally block undoes it even when the step exits early with yield break. It
 * destroys summons, re-enables the controller and combat lock, and restores the buttons and board
 * from copies taken beforehand. Failures accumulate in acBad and are reported with captured errors
 * on the last line.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using Jotunn.Managers;
using PassiveTree.Gems;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        private static IEnumerator TwoStaffSpells1211Step(Player p)
        {
            ErrStart();
            // Reset so the final report counts only failures from this step.
            acBad = 0;
            Mod[] mods = new Mod[]
            {
                new Mod(Stat.MaxStaminaFlat, 500f, false),
                new Mod(Stat.MaxEitrFlat, 600f, false),
                new Mod(Stat.SkillBoardCapacity, 40f, false) { Form = Form.Flat },
            };
            Clear(p);
            Rows(mods);
            p.SetGodMode(true);
            PinSkillRoll();
            yield return ToArena(p);

            // Snapshot the board and the saved button string before anything changes; the finally
            // block restores from these copies.
            string rawBoard = GemPlayer.Raw;
            // Null when there is no custom data or no saved key, in which case the buttons are
            // left cleared afterwards.
            string savedButtons = p.m_customData != null && p.m_customData.TryGetValue("pt.sb", out string buttons) ? buttons : null;
            PlayerController controller = p.GetComponent<PlayerController>();
            List<Character> summoned = new List<Character>();
            try
            {
                HashSet<Character> before = null;
                int wardCasts0 = 0;
                int wardCasts1 = 0;

                // A fresh board with every cell unlocked lets SpDeploy place gems regardless of
                // the player's real progress.
                BoardState board = BoardState.Fresh();
                foreach (Cell cell in GemBoard.Cells)
                {
                    board.Unlocked.Add(cell.Id);
                }
                GemPlayer.TestSet(board);
                SkillButtons.TestClear();
                // After swapping the state, invalidate and signal a scheme change so the runtime
                // recomputes from the new board.
                GemPlayer.Invalidate();
                GemRuntime.SchemeChanged();
                ItemGrants.Forget();
                GemPlayer.CombatLockOff = true;
                if (controller != null)
                {
                    // Disabled so live input cannot interfere with the simulated key presses.
                    controller.enabled = false;
                }
                yield return W(ArenaBumpsMax);

                Inventory inventory = p.GetInventory();
                ItemDrop.ItemData bloodStaff = Give(p, "PT_StaffBloodSeal");
                ItemDrop.ItemData boneStaff = Give(p, "PT_StaffBoneCall");
                // If either grant fails the step stops here; the finally block still runs.
                if (bloodStaff == null || boneStaff == null)
                {
                    Ac(false, "the staves could not be given");
                    yield break;
                }
                bloodStaff.m_gridPos = new Vector2i(0, 0);
                boneStaff.m_gridPos = new Vector2i(3, 0);
                // Notify the inventory after moving both staves to fixed grid slots.
                inventory.Changed(false, false);
                yield return W(0.8f);

                GemDef wardDef = StaffSpells.All.First(IsBloodWard).Def;
                GemDef swarmDef = StaffSpells.All.First(IsSwarmCall).Def;
                string wardCell = SpDeploy(bloodStaff, wardDef);
                yield return W(0.2f);

                string swarmCell = SpDeploy(boneStaff, swarmDef);
                yield return W(ArenaBumpsMax);

                Ac(wardCell != null && swarmCell != null, "Blood Ward and Swarm Call on the board (" + wardCell + AgComma + swarmCell + ")");
                // Both cells are needed for the button bindings, so the step ends if either deploy
                // failed.
                if (wardCell == null || swarmCell == null)
                {
                    yield break;
                }
                // Instance ids let PressSkill confirm which gem each button fires.
                string wardIid = GemPlayer.State.At(wardCell).Iid;
                string swarmIid = GemPlayer.State.At(swarmCell).Iid;
                SkillButtons.Set(0, 0, GemPlayer.State.At(wardCell));
                SkillButtons.Set(0, 2, GemPlayer.State.At(swarmCell));
                yield return W(ArenaBumpsMax);

                yield return Wield(p, bloodStaff, 4f);
                yield return W(0.5f);

                // Summons are detected as characters absent from this snapshot, and casts by
                // comparing the counter with this starting value.
                before = new HashSet<Character>(Character.GetAllCharacters());
                wardCasts0 = StaffSpells.Casts;
                yield return PressSkill(p, 0, wardIid, "Blood Ward (LMB)", () => WardCastSince(wardCasts0));
                yield return PressSkill(p, 2, swarmIid, "Swarm Call (RMB, waiting behind Blood Ward)", () => SwarmSince(before));

                // Record the new characters so the finally block can remove them.
                summoned.AddRange(Character.GetAllCharacters().Where(c => IsNewCharacter(c, before)));
                wardCasts1 = StaffSpells.Casts;
                // The counter is re-read so the second Ward press is judged only by casts after
                // this point.
                yield return PressSkill(p, 0, wardIid, "Blood Ward again (LMB)", () => WardCastSince(wardCasts1));
            }
            finally
            {
                ReleaseSkillKeys(p);
                foreach (Character character in summoned)
                {
                    // Only still-valid networked objects are destroyed; summons that already died
                    // are skipped.
                    if (character != null && character.m_nview != null && character.m_nview.IsValid())
                    {
                        ZNetScene.instance.Destroy(character.gameObject);
                    }
                }
                if (controller != null)
                {
                    controller.enabled = true;
                }
                GemPlayer.CombatLockOff = false;
                Rows(Array.Empty<Mod>());
                SkillButtons.TestClear();
                // Button data is written back only if it existed before the test.
                if (savedButtons != null && p.m_customData != null)
                {
                    p.m_customData["pt.sb"] = savedButtons;
                    SkillButtons.TestReload();
                }
                // Without a saved board the player gets a fresh, empty one.
                if (rawBoard != null)
                {
                    GemPlayer.TestSet(BoardState.Parse(rawBoard));
                }
                else
                {
                    GemPlayer.TestSet(BoardState.Fresh());
                }
                GemPlayer.Invalidate();
                GemRuntime.SchemeChanged();
                Clear(p);
            }

            // Prints OK or the failure count, followed by whatever ErrStop collected since
            // ErrStart.
            Line("  twostaffspells1211: " + (acBad != 0 ? acBad.ToString() + " FAIL(s)" : "OK") + "; errors: " + ErrStop());
        }
    }
}
