/*
 * Two coroutine self-test steps for the player. Each one starts error capture, counts failures
 * through a local checker that logs an ok or FAIL line, and ends by logging a tally and the
 * captured errors. ToolBarStep turns the tool cells on, fills them, presses a tool hotkey, hides
 * and then reshows the row through the equipment window, and restores the setting afterwards.
 * Tools1029Step checks that the pickaxe alt attack comes and goes with the Hook mastery row. It
 * then overrides the boss star settings, samples star rolls at caps 7 and 3, repeats the sampling
 * on a spawned Eikthyr, and restores everything at the end. The W waits between actions give the
 * game time to apply each change before its state is read.
 */
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using PassiveTree.Gear;
using Module = PassiveTree.Gear.Module;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace PassiveTree;

public static partial class SelfTest
{

    //t1441, t1443 ── the tools row
    private static IEnumerator ToolBarStep(Player p)
    {
        ErrStart();
        var bad = 0;
        // Each failed check adds to bad, which the summary at the end of the step reports.
        void Gate(bool ok, string what)
        {
            if (!ok) bad++;
            Line((ok ? "  ok   " : "  FAIL ") + what);
        }
        // Gives the prefab name of whatever sits in the player's cell for the given slot.
        string F(Slot s) => State.Prefab(EquipRows.At(p, s));

        Clear(p);
        Rows();
        yield return W(ArenaBumpsMax);

        //give the row its own cells, then put a hammer, an axe and a sword into them
        var enabled = Module.ToolCellsOn;
        try
        {
            // When the config entry is null, nothing is switched and the test runs with the state
            // that already holds.
            if (Module.ToolCells != null) Module.ToolCells.Value = true;

            var hammer = GiveRaw(p, "Hammer");
            var axe = GiveRaw(p, "AxeBronze");
            var sword = GiveRaw(p, "SwordBronze");
            var putHammer = State.Assign(p, Slot.Tool0, hammer);
            var putAxe = State.Assign(p, Slot.Tool5, axe);
            // Cell 2 is expected to refuse the sword, and the gate below also requires that cell
            // to stay empty.
            var toSword = State.Assign(p, Slot.Tool1, sword);
            yield return W(0.5f);
            Gate(putHammer && putAxe && !toSword
            && F(Slot.Tool0) == "Hammer" && F(Slot.Tool5) == "AxeBronze"
            && EquipRows.At(p, Slot.Tool1) == null,
            $"t1443 hammer into cell 1 {putHammer} ({F(Slot.Tool0)}), axe into cell 6 {putAxe} ({F(Slot.Tool5)}), sword into cell 2 {toSword} (expected True, True, False)");
        //a press of the hotkey picks up what lies in its own cell, so this reads back the axe in cell 6
            State.UseTool(p, 5);
            // The long wait gives the equip time to finish before IsItemEquiped is read.
            yield return W(2.5f);
            var eq = EquipRows.At(p, Slot.Tool5);
            Gate(eq != null && ((Humanoid)p).IsItemEquiped(eq) && State.Prefab(eq) == "AxeBronze",
            $"t1443 Alt+6 equips what lies in cell 6: {State.Prefab(eq)} equipped {eq != null && ((Humanoid)p).IsItemEquiped(eq)} (expected AxeBronze, True)");
            ((Humanoid)p).UnequipAllItems();
            yield return W(0.5f);

            InventoryGui.instance.Show(null);
            yield return W(1.5f);
            var win = Module.CurrentSheet;
            // A null sheet means the window never opened, so every row check is reported as a
            // single failure.
            if (win == null) { Gate(false, "t1441 no equipment window"); InventoryGui.instance.Hide(); }
            else
            {
                // The earlier value is recorded so the gate proves that the row actually went from
                // shown to hidden.
                var wasShown = win.ToolsShown;
                win.SetToolCells(false);
                yield return W(0.8f);
                var hiddenRow = !win.ToolsShown;

                var emptied = 0;
                // The loop walks Tool0 through Tool5 in enum order and counts every cell that is
                // still filled; after hiding the row the count must be 0.
                for (var s = Slot.Tool0; s <= Slot.Tool5; s++) if (EquipRows.At(p, s) != null) emptied++;
                var inv = ((Humanoid)p).GetInventory();
                // Exactly one of each is required, so a tool that was lost or copied while the
                // cells emptied fails the check. The sword was never placed in a cell, so it is
                // not checked.
                var keptToolsInBags = inv.CountItems("$item_hammer") == 1 && inv.CountItems("$item_axe_bronze") == 1;
                yield return Shot("toolbar-off", 0.2f);
                InventoryGui.instance.Hide();
                yield return W(0.5f);

                //with the row off the bar under the hotbar stays hidden, even when it is forced to show
                ToolBar.ForceShow = true;
                yield return W(ArenaBumpsMax);
                var barGone = !ToolBar.Shown;
                ToolBar.ForceShow = false;
                Gate(wasShown && hiddenRow && emptied == 0 && keptToolsInBags && barGone,
                    $"t1441 off: row shown before {wasShown}, hidden {hiddenRow}, tools left in the cells {emptied}, hammer and axe still carried {keptToolsInBags}, bar under the hotbar hidden {barGone} (expected True, True, 0, True, True)");

                //with the row off the tool hotkey does nothing
                State.UseTool(p, 0);
                yield return W(0.6f);
                Gate(!((Humanoid)p).IsItemEquiped(hammer),
                    $"t1441 off: tool hotkey does nothing (hammer equipped {((Humanoid)p).IsItemEquiped(hammer)}, expected False)");

                //turn the row back on and put the hammer into cell 3
                InventoryGui.instance.Show(null);
                yield return W(ArenaFlat);
                // The sheet is read again because reopening the window may give a different
                // object.
                win = Module.CurrentSheet;
                if (win != null)
                {
                    win.SetToolCells(true);
                    yield return W(0.6f);
                    var shownAgain = win.ToolsShown;
                    // The hammer is found again by item name because hiding the row moved it into
                    // the bag. If no match is found, the old reference is kept.
                    hammer = inv.GetAllItems().FirstOrDefault(x => x.m_shared.m_name == "$item_hammer") ?? hammer;
                    Line($"  hammer now in the bag at {hammer.m_gridPos}, in the bag {inv.ContainsItem(hammer)}");
                    var backIn = State.Assign(p, Slot.Tool2, hammer);
                    yield return W(0.4f);
                    yield return Shot("toolbar-on", 0.2f);
                    Gate(shownAgain && backIn && State.Prefab(EquipRows.At(p, Slot.Tool2)) == "Hammer",
                        $"t1441 on again: row shown {shownAgain}, hammer into cell 3 {backIn} (expected True, True)");
                }
                else Gate(false, "t1441 no equipment window after turning the row back on");
                InventoryGui.instance.Hide();
                yield return W(ArenaBumpsMax);
            }
        }
        finally
        {
            // Restores the setting saved before the try block.
            if (Module.ToolCells != null) Module.ToolCells.Value = enabled;
            ToolBar.ForceShow = false;
        }

        Clear(p); Rows();
        Line("  toolbar: " + (bad == 0 ? "OK" : bad + " problem(s)"));
        Line("  errors: " + ErrStop());
    }

    //t1909, t1910 ── the Hook mastery gives a pickaxe an alt attack that goes again with the mastery,
    //and boss star rolls stay between two stars and Max stars
    private static IEnumerator Tools1029Step(Player p)
    {
        ErrStart();
        var bad = 0;
        void Check(bool ok, string what)
        {
            if (!ok) bad++;
            Line((ok ? "  ok   " : "  FAIL ") + what);
        }
        void Tally(bool ok)
        {
            if (!ok) bad++;
        }
        Clear(p);
        Rows();
        // God mode keeps the player alive through the arena move and the live boss part.
        p.SetGodMode(true);
        var ground = ToArena(p);
        yield return ground;

        //a pickaxe has no alt until the Hook mastery gives it one
        var pick = Give(p, "PickaxeIron");
        if (pick == null)
        {
            Check(false, "t1909: could not give PickaxeIron");
        }
        else
        {
            yield return Wield(p, pick);
            yield return W(0.4f);
            Check(!pick.HaveSecondaryAttack(), $"t1909 without Hook: PickaxeIron alt {pick.HaveSecondaryAttack()} (expected False)");
            Rows(new Mod(Stat.MasteryPickaxes1, 1f));
            yield return W(0.5f);
            var alt = pick.m_shared.m_secondaryAttack;
            // Having an alt is not enough: it must be the attack made by the hook provider.
            var on = pick.HaveSecondaryAttack() && AltAttacks.MadeBy(alt) == MovementOps.HookProvider;
            Check(on, $"t1909 with Hook: PickaxeIron alt {pick.HaveSecondaryAttack()}, by {AltAttacks.NameOf(alt) ?? "-"}, {alt?.m_attackAnimation} {alt?.m_attackType}, range {alt?.m_attackRange:0.0} m, stamina {alt?.m_attackStamina:0}");
            // Passing Tally lets the pull sub-step add its failures to this step's count without
            // logging its own lines.
            yield return Safe("t1909 pull", Tools1029Pull(p, pick, Tally));
            Rows();
            yield return W(0.5f);
        //take the hook off and the alt has to be gone again
            Check(!pick.HaveSecondaryAttack(), $"t1909 Hook taken off: PickaxeIron alt {pick.HaveSecondaryAttack()} (expected False)");
        }

        Clear(p);
        Rows();
        // Eight settings are saved as one tuple and written back by deconstruction in finally.
        var saved = (BossStars.Enabled.Value, BossStars.AfterFirstKill.Value, EnemyDifficulty.SystemEnabled.Value,
        BossStars.Chance.Value, BossStars.SecondChance.Value, RarityRoll.ExtraStarChance.Value,
        BossStars.ModsPerStar.Value, RarityRoll.MaxStars.Value);
        Character boss = null;
        try
        {
        //stars for every boss, no extra mods per star
            BossStars.Enabled.Value = true;
            BossStars.AfterFirstKill.Value = false;
            EnemyDifficulty.SystemEnabled.Value = true;
            // Both chances at 1 make every boss roll stars, and the high extra-star chance should
            // produce stars above two within 2000 rolls.
            BossStars.Chance.Value = 1f;
            BossStars.SecondChance.Value = 1f;
            RarityRoll.ExtraStarChance.Value = 0.95f;
            BossStars.ModsPerStar.Value = 0;
        //the star roll alone: at least two stars, capped by Max stars
            foreach (var cap in new[] { 7, 3 })
            {
                RarityRoll.MaxStars.Value = cap;
                var xs = new List<int>();
                for (var i = 0; i < 2000; i++) xs.Add(BossStars.Stars());
                var hi = xs.Max();
                var lo = xs.Min();
                var over = xs.Count(x => x > 2);
                // At cap 3 the maximum must equal 3, so the cap has to be reached, not only
                // respected.
                if (cap == 7)
                    Check(lo >= 2 && hi > 2 && hi <= 7,
                        $"t1910 roll x2000 at Max stars 7: min {lo}, max {hi}, above two {over} (expected 2..7, some above two)");
                else
                    Check(lo >= 2 && hi <= 3 && hi == 3,
                        $"t1910 roll x2000 at Max stars 3: min {lo}, max {hi} (expected 2..3, never above 3)");
            }

        //the same on a live Eikthyr, unless its health is fixed
            var fwd = RaFwd(p);
            boss = RaMob("Eikthyr", ((Component)p).transform.position + fwd * 15f);
            yield return W(1f);
            // A missing boss or one with fixed health is logged as a SKIP, not counted as a
            // failure.
            if (boss == null)
                Line("  t1910 live: SKIP, no Eikthyr");
            else if (EnemyDifficulty.FixedHealth(boss))
                Line("  t1910 live: SKIP, Eikthyr has a fixed health budget (no stars)");
            else
            {
                // The boss is pinned on the ground 15 m ahead, facing back toward the player.
                B1027aPin(boss, RaGround(((Component)p).transform.position + fwd * 15f), -fwd);
                var zdo = boss.m_nview.GetZDO();
                foreach (var cap in new[] { 7, 3 })
                {
                    RarityRoll.MaxStars.Value = cap;
                    var xs = new List<int>();
                    for (var i = 0; i < 40; i++)
                    {
                        // On each of the 40 passes the level is reset to 1 and the pt.boss.rolled
                        // key is cleared, so Roll treats the boss as unrolled and BossStars.Of
                        // reads a fresh result.
                        boss.SetLevel(1);
                        zdo.Set("pt.boss.rolled", false);
                        BossStars.Roll(boss);
                        xs.Add(BossStars.Of(boss));
                    }
                    var hi = xs.Max();
                    var lo = xs.Min();
                    if (cap == 7)
                        Check(lo >= 2 && hi > 2 && hi <= 7,
                            $"t1910 BossStars.Roll x40 on Eikthyr at Max stars 7: min {lo}, max {hi} (expected 2..7, some above two)");
                    else
                        Check(lo >= 2 && hi <= 3,
                            $"t1910 BossStars.Roll x40 on Eikthyr at Max stars 3: min {lo}, max {hi} (expected 2..3)");
                }
            }
        }
        finally
        {
            (BossStars.Enabled.Value, BossStars.AfterFirstKill.Value, EnemyDifficulty.SystemEnabled.Value,
                BossStars.Chance.Value, BossStars.SecondChance.Value, RarityRoll.ExtraStarChance.Value,
                BossStars.ModsPerStar.Value, RarityRoll.MaxStars.Value) = saved;
            // The spawned boss is removed even when a check throws.
            if (boss != null) Gone(boss);
        }

        // The final line reports either OK or the number of failed checks.
        Line(bad == 0 ? "tools1029: OK" : $"tools1029: {bad} problem(s)");
        Line("  errors: " + ErrStop());
    }
}
