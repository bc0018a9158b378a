/*
 * Runs in-game checks as coroutines against the live player, their gem board, inventory and bag
 * window, and records each outcome through Ac or achq and printed lines. Most checks save what
 * they touch, put a fresh or hand-built board in with GemPlayer.TestSet, drive clicks and waits,
 * and then restore everything in a finally block, so a check that stops early still leaves the
 * player's board, flags and skill strip as they were. The step checks share the static acBad
 * counter: it is reset at the start and read for the summary line at the end. The two Harmony
 * postfixes read padOn. RowsG and GrantedOnBoard both move granted gems from their home cells onto
 * free open cells.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HarmonyLib;
using PassiveTree.Gear;
using PassiveTree.Gems;
using PassiveTree.Loot;
using PassiveTree.UI;
using UnityEngine;
using UnityEngine.EventSystems;

namespace PassiveTree;

public static partial class SelfTest
{
    /// <summary>
    /// Checks that a right-click on the chisel opens the board, that a left click on a locked cell
    /// there leaves it locked with the open-cell count unchanged, and that the chisel's use box
    /// carries the how-to text without "Escape".
    /// </summary>
    private static IEnumerator GemChiselRmb(Player p, InventoryGui gui)                          // deterministic: no RNG anywhere
    {
        // AccessTools.Method also finds non-public methods, so the bag's own right-click handler
        // can be invoked directly with the grid, the item and its grid position, in that order.
        var rightClick = AccessTools.Method(typeof(InventoryGui), "OnRightClickItem");
        // The serialized board is kept for the finally block; null means the player had no board,
        // and that case gets a fresh one.
        var keepBoard = GemPlayer.Raw;                                              // whatever the gem test left on the board
        ItemDrop.ItemData chisel = null;
        try
        {
            // Invalidate follows TestSet before State is read. CellTasks.Check runs before the
            // count, so any cell it opens is already in openBefore and cannot be picked as the
            // locked cell.
            GemPlayer.TestSet(BoardState.Fresh());
            GemPlayer.Invalidate();
            CellTasks.Check(p);
            var openBefore = GemPlayer.State.Unlocked.Count;
            // The first cell in GemBoard.Cells order that is neither start-open, sealed nor open;
            // null when every such cell is already open.
            var locked = GemBoard.Cells.FirstOrDefault(c =>
                !c.StartOpen && !c.Sealed && !GemPlayer.State.IsOpen(c.Id));
            if (locked == null) { Ac(false, "no locked cell left to click: every task is done"); yield break; }
            // The bag is shown only when it is hidden, so an open bag is not shown a second time.
            if (!InventoryGui.IsVisible()) { gui.Show(null, 1); yield return W(0.6f); }
            Module.ShowSkills();
            yield return W(0.6f);
            chisel = Give(p, "PT_GemPatternChisel");
            if (chisel == null) { Ac(false, "no Awakening Chisel"); yield break; }
            rightClick.Invoke(gui, new object[] { gui.m_playerGrid, chisel, chisel.m_gridPos });
            yield return null;
            var board = GemBoardPanel.Current;
            // When the board did not appear, no click is sent and the check below fails on its
            // Shown part.
            if (board is { Shown: true })
            {
                board.Click(locked.Id, PointerEventData.InputButton.Left);
            }

            yield return W(ArenaBumpsMax);
            // All three must hold: the board is shown, the clicked cell is still closed, and the
            // open-cell count is unchanged (for example 5 before and still 5 after).
            Ac(board is { Shown: true } && !GemPlayer.State.IsOpen(locked.Id)
                    && GemPlayer.State.Unlocked.Count == openBefore,
                $"chisel right-click, then a click on locked cell {locked.Id}: board shown {board is { Shown: true }}, cell open {GemPlayer.State.IsOpen(locked.Id)}, open cells {openBefore} -> {GemPlayer.State.Unlocked.Count}");
            var hint = GemText.UseHint(chisel);
            Ac(hint != null && hint.Contains(L.Id("gem.chisel.how", "Awakening Chisels are out of the game: a locked cell of the skill board opens by its task - point at the cell to see which. A chisel left in a bag opens nothing.")) && !hint.Contains("Escape"),
                "the chisel's use box: " + hint);
        }
        finally
        {
            // The chisel is removed only while the inventory still holds it.
            if (chisel != null && p.GetInventory().ContainsItem(chisel))
            {
                p.GetInventory().RemoveItem(chisel);
            }

            // The board is the one the player had.
            if (keepBoard != null)
            {
                GemPlayer.TestSet(BoardState.Parse(keepBoard));
            }
            else
            {
                GemPlayer.TestSet(BoardState.Fresh());                              // a player that never had a board is left one
            }

            GemPlayer.Invalidate();
        }

        yield return W(0.4f);
    }

    /// <summary>
    /// Harmony postfixes: while padOn is set they force the patched method's result to true or
    /// false; otherwise the result passes through untouched.
    /// </summary>
    private static void PadYes(ref bool __result) { if (padOn) __result = true; }
    private static void PadNoMouse(ref bool __result) { if (padOn) __result = false; }

    // Every working aura shows on the status bar with its gem's picture
    private static IEnumerator GemUiAuraStatus(Player p)                                         // builds its own board
    {
        // Puts the two aura gems on cells (0,0) and (1,0) and switches both on, so both auras
        // should be working after the wait.
        var b = GbBoard((GbAt(0, 0).Id, "rune-aura"), (GbAt(1, 0).Id, "renewal-aura"));
        b.On.Add(GbAt(0, 0).Id);
        b.On.Add(GbAt(1, 0).Id);
        GemPlayer.TestSet(b);
        p.AddEitr(200f);
        yield return W(2.5f);
        var es = p.GetSEMan();

        var bad = new List<string>();
        foreach (var gid in new[] { "rune-aura", "renewal-aura" })
        {
            // Each aura's status is looked up by the stable hash of its name: for rune-aura, the
            // hash of "PassiveTree_GemAura.own.rune-aura".
            var se = es?.GetStatusEffect(("PassiveTree_GemAura.own." + gid).GetStableHashCode());

            // That gem's own picture, named by its item
            var expect = "PassiveTree.item." + GemCatalog.Find(gid).PrefabId + ".png";
            if (se == null || se.m_icon == null || se.m_icon.texture == null || se.m_icon.texture.name != expect)
            {
                // Each failure records why: no status, no icon, or the texture name it has
                // instead.
                bad.Add(gid + ": " + (se == null ? "no status" : se.m_icon?.texture?.name ?? "no icon"));
            }
        }

        Ac(bad.Count == 0, "working auras on the status bar with their gems' pictures; wrong: [" + string.Join(AgComma, bad) + "]");
        yield return Shot("gemui-aura-status", 0.2f);
        GemPlayer.TestSet(BoardState.Fresh());                                       // the auras go with the board
        yield return W(ArenaBumpsMax);
    }



    /// <summary>
    /// Spawns a greyling four units ahead of the player and facing back toward them, calms it, then
    /// lands one hit of a million blunt damage. The hit's attacker is the player.
    /// </summary>
    private static IEnumerator KillOne(Player p)
    {
        var fwd = p.transform.forward;
        var t = RcSpawn("Greyling", p.transform.position + fwd * 4f, -fwd);
        if (t == null) { Ac(false, "no greyling spawned"); yield break; }
        Calm(new List<Character> { t });
        yield return W(0.4f);
        var h = new HitData { m_point = t.transform.position, m_dir = fwd };
        h.m_damage.m_blunt = 1000000f;
        h.SetAttacker(p);
        t.Damage(h);
        yield return W(1.2f);
    }



    // Three registered techniques: one remakes the knife's attack, one counts the axe's alternative-attack
    // presses, one counts the frames the shield brace is held.
    private static void TechRegister()
    {
        // Only the first id is checked: all three are registered together, so one present means
        // all are.
        if (Selnotix.Api.Gems.IsRegistered("selftest.api.jab"))
        {
            return;                                                                  // the registry outlives one test
        }

        Selnotix.Api.Gems.Register(new Selnotix.Api.CustomGem
        {
            Id = "selftest.api.jab", Role = Selnotix.Api.GemRole.Technique, Name = "Quick Jab",
            Text = "Your knife's attack is a quick jab.", Replaces = "attack", Weapons = "Knives",
            AppliesTo = it => it?.m_shared?.m_skillType == Skills.SkillType.Knives,
            MakeAttack = (it, own) => { var a = own.Clone(); a.m_attackStamina = 1.25f; a.m_attackChainLevels = 0; return a; },
        });
        Selnotix.Api.Gems.Register(new Selnotix.Api.CustomGem
        {
            Id = "selftest.api.howl", Role = Selnotix.Api.GemRole.Technique, Name = "Howl",
            Text = "Your axe's alternative attack is a howl.", Replaces = "alt-attack", Weapons = "Axes",
            AppliesTo = it => it?.m_shared?.m_skillType == Skills.SkillType.Axes,
            OnPress = u => { techPress++; return true; },
        });
        Selnotix.Api.Gems.Register(new Selnotix.Api.CustomGem
        {
            Id = "selftest.api.brace", Role = Selnotix.Api.GemRole.Technique, Name = "Brace",
            Text = "Sprinting with the shield raised braces you.", Replaces = "block-sprint", Weapons = "Shields",
            WhileHeld = _ => { techHold++; },
        });
    }


    /// <summary>The screen as it stands, to disk</summary>
    private static IEnumerator TutShot(string name)
    {
        // CreateDirectory does nothing when the folder already exists.
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal),
            "Documents/ClaudeProjects/PathOfSelnotix/agents/_runs/gemtut-shots");
        Directory.CreateDirectory(dir);
        // The real-time waits also run while the game's time scale is stopped. The wait before the
        // capture lets the screen settle; the wait after gives the capture time to be written.
        yield return new WaitForSecondsRealtime(0.8f);
        ScreenCapture.CaptureScreenshot(Path.Combine(dir, name + ".png"));
        yield return new WaitForSecondsRealtime(0.4f);
    }


    // The lesson on the bag's skills panel, end to end:
    //   -  a fresh character with the staff on the hotbar opens the bag: step 1, the board's opener glowing;
    //   -  the board open: step 2, the staff's gem on its home cell glowing;
    //   -  a left click takes the gem: step 3, the empty open cells glowing;
    //   -  the gem goes to an empty open cell: step 4, the three button cells glowing;
    //   -  a click on a button opens its list: step 5, the gem's own row;
    //   -  a skill is chosen: the gem is on the attack button, the lesson learnt.
    // Then an old character: the board opens at step 4; closed without binding three times, never again;
    // after a reset it binds and never again. At the end an empty board: no lesson.
    private static IEnumerator GemTut1204Step(Player p)
    {
        ErrStart();
        acBad = 0;
        var gui = InventoryGui.instance;
        // gearWas is true when there is no setting, so the finally block only writes the value
        // back when the setting exists.
        var gearWas = Module.Enabled == null || Module.Enabled.Value;
        if (Module.Enabled != null && !gearWas)
        {
            Module.Enabled.Value = true;                              // switched on for the test, put back at the end
            yield return W(0.6f);
        }

        var keep = GemPlayer.State.Serialize();                                      // the player's board and the strip: given back the way they were
        // null means the binding key was absent, and the finally block then removes it instead of
        // writing it back.
        var keepBinds = p.m_customData != null && p.m_customData.TryGetValue("pt.sb", out var kb) ? kb : null;
        // Whether the lesson was learnt before the test, so the finally block resets it only for a
        // player who had not learnt it.
        var learnt = GemTutorial.Done(p);
        // Only flags that held a value are written back at the end; absent keys stay as the test
        // leaves them.
        var flagsWere = new[] { "pt.tut.buttons", "pt.tut.buttons.seen" }
            .ToDictionary(k => k, k => p.m_customData != null && p.m_customData.TryGetValue(k, out var v) ? v : null);
        ItemDrop.ItemData staff = null;
        try
        {
            GemPlayer.TestSet(BoardState.Fresh());                                   // a fresh board
            GemTutorial.Reset(p);
            SkillButtons.TestClear();                                                // every button empty
            var inv = p.GetInventory();
            staff = inv.AddItem("StaffFireball", 1, 1, 0, 0L, "", false, false);
            if (staff == null) { Ac(false, "no Staff of Embers in the bag"); yield break; }

            // The first hotbar column from 0 to 7 in row 0 that is empty or already holds the
            // staff. When none matches the slot is -1 and the check stops without moving the
            // staff.
            var slot = Enumerable.Range(0, 8).Where(i => inv.GetItemAt(i, 0) == null || inv.GetItemAt(i, 0) == staff).DefaultIfEmpty(-1).First();
            if (slot < 0) { Ac(false, "no free hotbar column for the Staff of Embers"); yield break; }
            staff.m_gridPos = new Vector2i(slot, 0);
            // Changed announces the new grid position, and the wait lets the home cell receive the
            // staff's gem.
            inv.Changed(false, false);
            yield return W(1.5f);
            var home = ItemGrants.Homes(p).FirstOrDefault();
            Ac(home != null && GemPlayer.State.At(home) != null,
                "the staff in the hotbar puts its gem under the board: home " + home);

            gui.Show(null, 1);
            yield return W(0.6f);
            var sheet = Module.CurrentSheet;
            // The bag starts on its items panel, so the lesson begins at step 1 with the opener.
            sheet?.ShowSkills(false);                                                // the bag on its items panel
            yield return W(0.5f);
            Ac(GemTutorial.Step == 1, $"the board closed: step {GemTutorial.Step} (1 - the opener glows)");

            yield return TutShot("1-open-the-board");

            sheet?.ShowSkills(true);
            yield return W(0.6f);
            Ac(GemTutorial.Step == 2, $"the board open: step {GemTutorial.Step} (2 - the staff's gem glows)");
            yield return TutShot("2-take-the-gem");
            var board = GemBoardPanel.Current;
            if (board == null || home == null) { Ac(false, "no board or no home cell"); yield break; }

            board.Click(home, PointerEventData.InputButton.Left);                    // the left click on the gem that is asked for
            yield return W(0.4f);
            Ac(GemHand.Lifted == home && GemTutorial.Step == 3,
                $"a left click takes the gem: lifted {GemHand.Lifted}, step {GemTutorial.Step} (3 - the empty cells glow)");

            yield return TutShot("3-put-it-in-an-empty-cell");
            var st = GemPlayer.State;
            // The target must be open, empty and not a home cell, so the gem really leaves its
            // home.
            var empty = GemBoard.Cells.FirstOrDefault(c => st.IsOpen(c.Id) && st.At(c.Id) == null && !GemBoard.IsHome(c.Id));
            if (empty == null) { Ac(false, "no empty open cell on a fresh board"); yield break; }

            // The gem's Iid is taken before the move, so the same gem can be found on its new cell
            // and in the skill list.
            var iid = st.At(home)?.Iid;
            board.Click(empty.Id, PointerEventData.InputButton.Left);                // and putting it down is the same click
            yield return W(0.6f);
            // Steps 1 to 3 are learnt (Done), but the binding lesson is not yet learnt (BindDone),
            // so the lesson sits at step 4.
            Ac(GemPlayer.State.At(empty.Id)?.Iid == iid && GemTutorial.Done(p) && !GemTutorial.BindDone(p)
                    && GemTutorial.Step == 4,
                $"the gem on the board: steps 1-3 learnt {GemTutorial.Done(p)}, step {GemTutorial.Step} (4 - the three button cells), words '{Tutor.Words}'");

            yield return TutShot("4-click-a-button");
            var btn = board.Buttons[0];
            if (btn == null) { Ac(false, "no skill button cell above the board"); yield break; }

            btn.TestClick();
            yield return W(0.5f);
            Ac(SkillButtonsView.Picker.Button == 0 && SkillButtonsView.Picker.RowOf(iid) != null
                    && GemTutorial.Step == 5,
                $"a left click on a button opens its list: open on {SkillButtonsView.Picker.Button}, step {GemTutorial.Step} (5 - the gem's row), words '{Tutor.Words}'");

            yield return TutShot("5-choose-the-skill");
            SkillButtonsView.Picker.Pick(iid);                                       // the skill list picks the gem
            yield return W(0.6f);
            // PlacesOf gives key and value pairs, and a value of 0 means the gem is on button 0,
            // the attack button; the picker must also have closed.
            Ac(SkillButtons.PlacesOf(iid).Any(x => x.Value == 0) && GemTutorial.BindDone(p)
                    && GemTutorial.Step == 0 && !SkillButtonsView.Picker.IsOpen,
                $"the gem on the attack button ends the lesson: buttons {string.Join(",", SkillButtons.PlacesOf(iid).Select(x => $"{x.Key}.{x.Value}"))}, learnt {GemTutorial.BindDone(p)}, step {GemTutorial.Step}");

            gui.Hide();                                                              // it was open by the Show at the top
            yield return W(0.4f);
            SkillButtons.TestClear();
            // ResetBind clears only the binding lesson while Done stays true, so the character now
            // counts as an old one and should open at step 4.
            GemTutorial.ResetBind(p);
            // Each pass opens the bag at step 4 and closes it without a pick. BindDone must stay
            // false after the first and second close and turn true after the third.
            for (var i = 1; i <= 3; i++)
            {
                gui.Show(null, 1);
                yield return W(0.6f);
                Module.CurrentSheet?.ShowSkills(true);
                yield return W(0.5f);
                Ac(GemTutorial.Done(p) && GemTutorial.Step == 4,
                    $"an old character, bag opened ({i}): step {GemTutorial.Step} (4), the staff's lesson learnt {GemTutorial.Done(p)}");

                gui.Hide();                                                          // closed without a pick
                yield return W(0.5f);
                Ac(GemTutorial.BindDone(p) == (i == 3), $"closed without binding ({i}): learnt {GemTutorial.BindDone(p)} (only after the third time)");
            }

            gui.Show(null, 1);
            yield return W(0.6f);
            Ac(GemTutorial.Step == 0, $"three times closed - never again: step {GemTutorial.Step}");

            gui.Hide();
            yield return W(0.4f);
            // The binding lesson is cleared once more, so the old character can finish it by
            // picking from the middle button.
            GemTutorial.ResetBind(p);
            gui.Show(null, 1);
            yield return W(0.6f);
            Module.CurrentSheet?.ShowSkills(true);
            yield return W(0.5f);
            board = GemBoardPanel.Current;
            board?.Buttons[1]?.TestClick();                                          // the middle button this time
            yield return W(0.5f);
            SkillButtonsView.Picker.Pick(iid);
            yield return W(0.6f);
            Ac(GemTutorial.BindDone(p) && GemTutorial.Step == 0,
                $"an old character binds: learnt {GemTutorial.BindDone(p)}, step {GemTutorial.Step}");

            gui.Hide();
            yield return W(0.4f);
            gui.Show(null, 1);
            yield return W(0.6f);
            Ac(GemTutorial.Step == 0, $"bound - never again: step {GemTutorial.Step}");

            gui.Hide();
            yield return W(0.4f);
            // With the staff gone and a fresh board, no skill gem is on the board, so no lesson
            // should show and the binding stays unlearnt.
            inv.RemoveItem(staff);                                                   // the staff off the hotbar
            staff = null;

            yield return W(0.6f);
            SkillButtons.TestClear();
            GemTutorial.ResetBind(p);
            GemPlayer.TestSet(BoardState.Fresh());
            yield return W(1f);
            gui.Show(null, 1);
            yield return W(0.6f);
            Module.CurrentSheet?.ShowSkills(true);
            yield return W(0.5f);
            Ac(GemTutorial.Step == 0 && !GemTutorial.BindDone(p),
                $"no skill gem on the board: step {GemTutorial.Step}, learnt {GemTutorial.BindDone(p)}, cells {string.Join(",", GemPlayer.State.Cells.Select(kv => kv.Key + "=" + (kv.Value?.Def?.Id ?? "-")))}");
        }
        finally
        {
            // Restores in this order: the bag is hidden, the staff removed, the saved board put
            // back, and the tutorial flags, bindings and setting reset to their saved values.
            if (InventoryGui.IsVisible())
            {
                gui.Hide();
            }

            if (staff != null)
            {
                p.GetInventory().RemoveItem(staff);
            }

            GemPlayer.TestSet(BoardState.Parse(keep));
            if (!learnt)
            {
                GemTutorial.Reset(p);
            }

            // ResetBind always runs; the saved flag values written right after it take precedence
            // for those keys.
            GemTutorial.ResetBind(p);
            if (p.m_customData != null)
            {
                foreach (var kv in flagsWere)
                {
                    if (kv.Value != null)
                    {
                        p.m_customData[kv.Key] = kv.Value;
                    }
                }
            }

            if (p.m_customData != null)
            {
                if (keepBinds != null)
                {
                    p.m_customData["pt.sb"] = keepBinds;
                }
                else
                {
                    p.m_customData.Remove("pt.sb");
                }
            }

            // Runs after the binding key has been written back or removed.
            SkillButtons.TestReload();                                               // the strip back to what the player already wore
            if (Module.Enabled != null)
            {
                Module.Enabled.Value = gearWas;
            }
        }

        // One summary line: OK, or the number of failed checks, followed by what ErrStop reports.
        Line($"  gemtut1204: {(acBad == 0 ? "OK" : acBad + " FAIL(s)")}; errors: {ErrStop()}");
    }


    // Glancing rows: every armour slot's armour+evasion base takes some, and of the shields only the banded one
    private static IEnumerator Glancing1209Step(Player p)
    {
        ErrStart();
        acBad = 0;
        LootCatalog.Ensure();
        var levels = new[] { 10, 80, 200 };
        // The catalog's Glancing rows that a base takes at any of the levels.
        int GlancingRows(ItemDrop.ItemData x) => LootCatalog.Affixes.Count(d => d.Id.Contains("glancing") && levels.Any(l => d.Fits(ItemTags.Of(x), l)));
        // For each slot, the first ObjectDB item tagged with that slot and with both def.armour
        // and def.evasion must take more than zero Glancing rows. A slot with no such base prints
        // SKIP and is not counted as a failure.
        var slots = new[] { "slot.helmet", "slot.chest", "slot.legs", "slot.cape" };
        for (var k = 0; k < slots.Length; k++)
        {
            var slot = slots[k];
            var it = ObjectDB.instance.m_items.Where(g => g != null && g.GetComponent<ItemDrop>() != null)
                .Select(FreshItem).FirstOrDefault(x => { var t = ItemTags.Of(x); return t.Has(slot) && t.Has("def.armour") && t.Has("def.evasion"); });
            if (it == null) { Line($"  {slot}: SKIP, no armour+evasion base"); continue; }

            var got = GlancingRows(it);
            Ac(got > 0, $"{slot}: {it.m_dropPrefab.name} (armour+evasion) takes {got} Glancing rows (want > 0)");
        }

        // Of the three shields, only the banded one should take Glancing rows; the tower shield
        // and the buckler must take exactly zero. A missing prefab prints SKIP.
        foreach (var c in new[] { ("ShieldBanded", true), ("ShieldIronTower", false), ("ShieldBronzeBuckler", false) })
        {
            var prefab = ObjectDB.instance.GetItemPrefab(c.Item1);
            if (prefab == null) { Line($"  {c.Item1}: SKIP, no prefab"); continue; }

            var got = GlancingRows(FreshItem(prefab));
            Ac(c.Item2 ? got > 0 : got == 0, $"{c.Item1}: {got} Glancing rows (want {(c.Item2 ? "> 0" : "0")})");
        }

        Line($"  glancing1209: {(acBad == 0 ? "OK" : acBad + " FAIL(s)")}; errors: {ErrStop()}");
        // The check never waits; yield break only lets it run as a coroutine step.
        yield break;
    }

    private static IEnumerator GrantedOnBoard(Stat st)                                           // a granted gem, moved from its home onto a free open cell
    {
        yield return W(0.4f);
        // A stat with no granted gem ends the step with no output.
        var g = GemGrants.Of(st);
        if (g == null)
        {
            yield break;
        }

        var b = GemPlayer.State;
        var home = GemBoard.HomeOf(g);
        // An empty home is reported only when the gem is nowhere on the board; a gem already moved
        // elsewhere ends the step quietly.
        if (b.At(home) == null)
        {
            if (!b.Cells.Values.Any(x => x.Def == g))
            {
                Line($"  granted gem {g.Id}: not at home and not on the board (no row?)");
            }

            yield break;
        }

        string to = null;
        foreach (var c in GemBoard.Cells)
        {
            // The target cell must be open and empty and must not be a key in Dormant.
            if (b.IsOpen(c.Id) && b.At(c.Id) == null && !b.Dormant.ContainsKey(c.Id))
            {
                to = c.Id;
                break;
            }
        }

        if (to == null)
        {
            Line($"  granted gem {g.Id}: no free open cell on the board");
            yield break;
        }

        // Move returns null on success or an error text, which is printed. The board is
        // invalidated and the scheme refreshed after every attempt, failed ones included.
        var err = GemPlayer.Move(home, to);
        if (err != null)
        {
            Line($"  granted gem {g.Id} onto {to}: {err}");
        }

        GemPlayer.Invalidate();
        GemRuntime.SchemeChanged();
        yield return W(0.3f);
    }

    // Rows, then every granted gem moved from its home onto a free open cell
    private static void RowsG(params Mod[] mods)
    {
        Rows(mods);
        var p = Player.m_localPlayer;
        var st = Progress.Current?.Stats;
        if (p == null || st == null)
        {
            return;
        }

        // Grants are synced before they are read, and the list is copied so the loop runs over a
        // fixed set while gems move.
        GemGrants.Sync(p, st);
        foreach (var g in GemGrants.Current(st).ToList())
        {
            var home = GemBoard.HomeOf(g);
            // A gem whose home is empty is skipped.
            if (GemPlayer.State.At(home) == null)
            {
                continue;
            }

            // Unlike GrantedOnBoard, this pick does not leave out dormant cells.
            var free = FreeBoardCell();
            if (free == null)
            {
                Line($"  ! RowsG: no open free cell for {g.Id}");
                continue;
            }

            var e = GemPlayer.Move(home, free);
            if (e != null)
            {
                Line($"  ! RowsG: {g.Id} onto {free}: {e}");
            }
        }
    }

    /// <summary>
    /// Returns the first cell in GemBoard.Cells order that is open and holds no gem, or null when
    /// there is none.
    /// </summary>
    private static string FreeBoardCell()
    {
        var b = GemPlayer.State;
        foreach (var c in GemBoard.Cells)
        {
            if (b.IsOpen(c.Id) && b.At(c.Id) == null)
            {
                return c.Id;
            }
        }

        return null;
    }
}
