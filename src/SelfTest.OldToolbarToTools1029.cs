/*
 * Three hand-written coroutine state machines run in-game self-tests. In ckq and cks, each
 * MoveNext runs one switch case picked by an integer state, stores what to yield and the next
 * case, and returns true until a final step prints the tally and returns false. ckq turns the
 * tool-cell setting on, puts tools into cells, presses tool hotkeys, then switches the row off and
 * on in the equipment window while checking the bag and the bar. cks checks a pickaxe's alt attack
 * with and without a mastery row, then overrides the boss-star settings, rolls stars both offline
 * and on a spawned Eikthyr, and puts every setting back. ckt holds the fields and disposal of a
 * third such machine.
 */
using PassiveTree.Gear;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace PassiveTree
{
public static partial class SelfTest
{
    private sealed partial class ckq : IEnumerator<object>, IDisposable, IEnumerator
    {
        /// <summary>
        /// Runs one step through Step. The settled flag is set only after Step returns, so an
        /// exception from any step leaves it false and the finally block disposes the machine
        /// before the exception reaches the caller.
        /// </summary>
        bool IEnumerator.MoveNext()
        {
            bool settled = false;
            try
            {
                bool more = Step();
                settled = true;
                return more;
            }
            finally
            {
                if (!settled) ((IDisposable)this).Dispose();
            }
        }

        /// <summary>
        /// Stores the object to yield (a wait or a screenshot routine) and the case to run on the
        /// next MoveNext. Returning true tells the caller the sequence goes on. For example,
        /// Wait(W(0.3f), 1) yields the 0.3 s wait and then runs case 1.
        /// </summary>
        private bool Wait(object wait, int next)
        {
            ahvy = wait;
            ahvx = next;
            return true;
        }

        /// <summary>
        /// Each case first moves the state away from its own number, so a step is never replayed.
        /// Cases run in order from 0 to 15, except that 5 and 11 jump to CloseWindow and then 15
        /// when no sheet exists. Any other state, such as -1, -2 or -3, ends the sequence.
        /// </summary>
        private bool Step()
        {
            switch (ahvx)
            {
                case 0:
                {
                    ahvx = -1;
                    // The check helpers receive ahvz by ref, and its bad count is what Finish
                    // reports.
                    ahvz.p = p;
                    ErrStart();
                    ahvz.bad = 0;
                    Clear(ahvz.p);
                    // Starts from a cleared player with no modifier rows, so items or rows from
                    // before do not affect the checks.
                    Rows(Array.Empty<Mod>());
                    return Wait(W(0.3f), 1);
                }
                case 1:
                {
                    ahvx = -1;
                    // Saves the current tool-cell setting, which ahwm writes back. The state goes
                    // to -3 before the setting changes, and ahwm sets it to -1 afterwards.
                    ahwa = Module.ToolCellsOn;
                    ahvx = -3;
                    // When the setting entry is null, nothing is switched on here and ahwm skips
                    // the write-back as well.
                    if (Module.ToolCells != null) Module.ToolCells.Value = true;
                    ahwb = GiveRaw(ahvz.p, "Hammer");
                    ItemDrop.ItemData axe = GiveRaw(ahvz.p, "AxeBronze");
                    ItemDrop.ItemData sword = GiveRaw(ahvz.p, "SwordBronze");
                    // The three Assign results are kept for case 2, which expects Tool0 and Tool5
                    // to accept the hammer and axe and Tool1 to refuse the sword.
                    ahwc = State.Assign(ahvz.p, Slot.Tool0, ahwb);
                    ahwd = State.Assign(ahvz.p, Slot.Tool5, axe);
                    ahwe = State.Assign(ahvz.p, Slot.Tool1, sword);
                    return Wait(W(0.5f), 2);
                }
                case 2:
                {
                    ahvx = -3;
                    // Precedence groups this as (ahwc & ahwd) && !ahwe && ..., so the check passes
                    // only if both tools landed, the sword was refused, the cells hold the right
                    // prefabs and Tool1 stayed empty.
                    gjs(ahwc & ahwd && !ahwe && gjt(Slot.Tool0, ref ahvz) == "Hammer" && gjt(Slot.Tool5, ref ahvz) == "AxeBronze" && EquipRows.At(ahvz.p, Slot.Tool1) == null,
                        string.Format("t1443 hammer into cell 1 {0} ({1}), axe into cell 6 {2} ({3}), sword into cell 2 {4} (expected True, True, False)", ahwc, gjt(Slot.Tool0, ref ahvz), ahwd, gjt(Slot.Tool5, ref ahvz), ahwe), ref ahvz);
                    // Fires the tool hotkey for index 5. Case 3 expects this to equip the item
                    // lying in Tool5.
                    State.UseTool(ahvz.p, 5);
                    return Wait(W(2.5f), 3);
                }
                case 3:
                {
                    ahvx = -3;
                    ItemDrop.ItemData inCell6 = EquipRows.At(ahvz.p, Slot.Tool5);
                    bool equipped = inCell6 != null && ahvz.p.IsItemEquiped(inCell6);
                    gjs(equipped && State.Prefab(inCell6) == "AxeBronze",
                        string.Format("t1443 Alt+6 equips what lies in cell 6: {0} equipped {1} (expected AxeBronze, True)", State.Prefab(inCell6), equipped), ref ahvz);
                    // Unequips everything so that the later hammer-hotkey check starts with
                    // nothing equipped.
                    ahvz.p.UnequipAllItems();
                    return Wait(W(0.5f), 4);
                }
                case 4:
                {
                    ahvx = -3;
                    // Opens the inventory window, which the following steps need for
                    // Module.CurrentSheet.
                    InventoryGui.instance.Show(null, 1);
                    return Wait(W(1.5f), 5);
                }
                case 5:
                {
                    ahvx = -3;
                    // The sheet is kept in ahwf across steps. A null sheet fails the check and
                    // goes straight to closing the window and finishing.
                    ahwf = Module.CurrentSheet;
                    if (ahwf == null)
                    {
                        gjs(false, "t1441 no equipment window", ref ahvz);
                        return CloseWindow();
                    }
                    // ahwg records that the row was visible before it was switched off, one of the
                    // five conditions checked in case 9.
                    ahwg = ahwf.ToolsShown;
                    ahwf.SetToolCells(false);
                    return Wait(W(0.8f), 6);
                }
                case 6:
                {
                    ahvx = -3;
                    // Collects the off-state facts for case 9: ahwh says the row is hidden, ahwi
                    // counts the Tool0..Tool5 cells still holding an item (expected 0), and ahwj
                    // says exactly one hammer and one axe remain in the bag, counted by their name
                    // keys.
                    ahwh = !ahwf.ToolsShown;
                    ahwi = 0;
                    for (Slot cell = Slot.Tool0; cell <= Slot.Tool5; cell++)
                    {
                        if (EquipRows.At(ahvz.p, cell) != null) ahwi++;
                    }
                    Inventory bag = ahvz.p.GetInventory();
                    ahwj = bag.CountItems("$item_hammer", -1, true) == 1 && bag.CountItems("$item_axe_bronze", -1, true) == 1;
                    // Shot's routine is yielded like a wait, taking the screenshot with the row
                    // off.
                    return Wait(Shot("toolbar-off", 0.2f), 7);
                }
                case 7:
                {
                    ahvx = -3;
                    InventoryGui.instance.Hide();
                    return Wait(W(0.5f), 8);
                }
                case 8:
                {
                    ahvx = -3;
                    // Forces the bar under the hotbar to show. Case 9 still expects it hidden
                    // while the cells are off, and it clears the flag right after reading the bar.
                    ToolBar.ForceShow = true;
                    return Wait(W(0.3f), 9);
                }
                case 9:
                {
                    ahvx = -3;
                    bool barHidden = !ToolBar.Shown;
                    ToolBar.ForceShow = false;
                    // Mixing & and && here still requires all five conditions: (ahwg & ahwh &&
                    // ahwi == 0) & ahwj & barHidden.
                    gjs((ahwg & ahwh && ahwi == 0) & ahwj & barHidden,
                        string.Format("t1441 off: row shown before {0}, hidden {1}, tools left in the cells {2}, hammer and axe still carried {3}, bar under the hotbar hidden {4} (expected True, True, 0, True, True)", ahwg, ahwh, ahwi, ahwj, barHidden), ref ahvz);
                    // Presses the hotkey for cell 0, where the hammer sat. With the cells off,
                    // case 10 expects the hammer not to be equipped.
                    State.UseTool(ahvz.p, 0);
                    return Wait(W(0.6f), 10);
                }
                case 10:
                {
                    ahvx = -3;
                    bool hammerEquipped = ahvz.p.IsItemEquiped(ahwb);
                    gjs(!hammerEquipped, string.Format("t1441 off: tool hotkey does nothing (hammer equipped {0}, expected False)", hammerEquipped), ref ahvz);
                    InventoryGui.instance.Show(null, 1);
                    return Wait(W(ArenaFlat), 11);
                }
                case 11:
                {
                    ahvx = -3;
                    // The sheet is read again because the window was hidden and reopened since
                    // ahwf was last set.
                    ahwf = Module.CurrentSheet;
                    if (ahwf != null)
                    {
                        ahwf.SetToolCells(true);
                        return Wait(W(0.6f), 12);
                    }
                    gjs(false, "t1441 no equipment window after turning the row back on", ref ahvz);
                    return CloseWindow();
                }
                case 12:
                {
                    ahvx = -3;
                    ahwk = ahwf.ToolsShown;
                    Inventory bag = ahvz.p.GetInventory();
                    // Looks the hammer up again in the bag by its name key and keeps the earlier
                    // reference if no match is found. The logged grid position and ContainsItem
                    // show where it ended up.
                    ahwb = bag.GetAllItems().FirstOrDefault(x => x.m_shared.m_name == "$item_hammer") ?? ahwb;
                    Line(string.Format("  hammer now in the bag at {0}, in the bag {1}", ahwb.m_gridPos, ahvz.p.GetInventory().ContainsItem(ahwb)));
                    // Assigns the hammer to cell 3 (Tool2). Case 14 checks both this result and
                    // the prefab now in that cell.
                    ahwl = State.Assign(ahvz.p, Slot.Tool2, ahwb);
                    return Wait(W(0.4f), 13);
                }
                case 13:
                {
                    ahvx = -3;
                    return Wait(Shot("toolbar-on", 0.2f), 14);
                }
                case 14:
                {
                    ahvx = -3;
                    gjs(ahwk & ahwl && State.Prefab(EquipRows.At(ahvz.p, Slot.Tool2)) == "Hammer",
                        string.Format("t1441 on again: row shown {0}, hammer into cell 3 {1} (expected True, True)", ahwk, ahwl), ref ahvz);
                    return CloseWindow();
                }
                case 15:
                {
                    ahvx = -3;
                    return Finish();
                }
                default:
                    return false;
            }
        }

        /// <summary>
        /// Shared exit for the window steps: hides the inventory and routes the next MoveNext to
        /// case 15, so Finish runs on the normal path and on both no-sheet paths.
        /// </summary>
        private bool CloseWindow()
        {
            InventoryGui.instance.Hide();
            return Wait(W(0.3f), 15);
        }

        /// <summary>
        /// Drops the held item and sheet, restores settings through ahwm, clears the player again
        /// and prints OK or the problem count, so bad = 2 prints "2 problem(s)". Returning false
        /// ends the sequence.
        /// </summary>
        private bool Finish()
        {
            ahwb = null;
            ahwf = null;
            ahwm();
            Clear(ahvz.p);
            Rows(Array.Empty<Mod>());
            Line("  toolbar: " + (ahvz.bad == 0 ? "OK" : ahvz.bad.ToString() + " problem(s)"));
            Line("  errors: " + ErrStop());
            return false;
        }

        /// <summary>
        /// Writes back the tool-cell setting saved in case 1, drops the forced bar, and sets the
        /// state to -1.
        /// </summary>
        private void ahwm()
        {
            ahvx = -1;
            if (Module.ToolCells != null) Module.ToolCells.Value = ahwa;
            ToolBar.ForceShow = false;
        }

        object IEnumerator<object>.Current => ahvy;

        /// <summary>
        /// Restarting is not supported, so running the test again needs a new instance.
        /// </summary>
        void IEnumerator.Reset()
        {
            throw new NotSupportedException();
        }

        object IEnumerator.Current => ahvy;
    }

    /// <summary>
    /// The state holds -3, or 7 while waiting for the live check, whenever the boss-star settings
    /// are overridden. Dispose tests exactly those values to decide whether to restore.
    /// </summary>
    private sealed class cks : IEnumerator<object>, IDisposable, IEnumerator
    {
        private int state;
        private object current;
        public Player p;
        /// <summary>
        /// Created fresh in case 0, so each run starts its problem count at zero.
        /// </summary>
        private yo checks;
        private ItemDrop.ItemData pickaxe;
        /// <summary>
        /// These fields hold copies of the eight settings changed in StartBossStars, and Restore
        /// writes them back.
        /// </summary>
        private bool bossEnabled;
        private bool afterFirstKill;
        private bool difficultyEnabled;
        private float bossChance;
        private float secondChance;
        private float extraStarChance;
        private int modsPerStar;
        private int maxStars;
        private Character boss;
        /// <summary>
        /// Captured before spawning so that CheckLiveBoss pins the boss at the same spot, 15 m
        /// ahead of the player.
        /// </summary>
        private Vector3 forward;

        public cks(int state)
        {
            this.state = state;
        }

        /// <summary>
        /// Restores settings only when the state shows they are overridden: -3 during a boss step,
        /// or 7 during the 1 s wait before the live check. Restore sets -1, so a finished run is
        /// not restored twice, and -2 makes later MoveNext calls return false.
        /// </summary>
        void IDisposable.Dispose()
        {
            if (state == -3 || state == 7) Restore();
            checks = null;
            pickaxe = null;
            boss = null;
            state = -2;
        }

        /// <summary>
        /// If a step throws, the machine is disposed; with the state at -3 or 7, that also puts the
        /// boss-star settings back.
        /// </summary>
        bool IEnumerator.MoveNext()
        {
            bool settled = false;
            try
            {
                bool more = Step();
                settled = true;
                return more;
            }
            finally
            {
                if (!settled) ((IDisposable)this).Dispose();
            }
        }

        private bool Wait(object wait, int next)
        {
            current = wait;
            state = next;
            return true;
        }

        /// <summary>
        /// Steps 0 to 6 test the pickaxe; if the pickaxe is missing, the sequence jumps straight to
        /// StartBossStars. Step 7 runs the live boss check.
        /// </summary>
        private bool Step()
        {
            switch (state)
            {
                case 0:
                {
                    state = -1;
                    checks = new yo();
                    ErrStart();
                    checks.bad = 0;
                    Clear(p);
                    Rows(Array.Empty<Mod>());
                    p.SetGodMode(true);
                    return Wait(ToArena(p), 1);
                }
                case 1:
                {
                    state = -1;
                    pickaxe = Give(p, "PickaxeIron");
                    // Without a pickaxe, the alt-attack checks would have nothing to inspect, so
                    // the failure is recorded and the boss-star part still runs.
                    if (pickaxe == null)
                    {
                        checks.qho(false, "t1909: could not give PickaxeIron");
                        return StartBossStars();
                    }
                    return Wait(Wield(p, pickaxe, 4f), 2);
                }
                case 2:
                {
                    state = -1;
                    return Wait(W(0.4f), 3);
                }
                case 3:
                {
                    state = -1;
                    checks.qho(!pickaxe.HaveSecondaryAttack(), string.Format("t1909 without Hook: PickaxeIron alt {0} (expected False)", pickaxe.HaveSecondaryAttack()));
                    // Adds one rank of the pickaxe mastery row. Step 4 expects the pickaxe to gain
                    // a secondary attack.
                    Rows(new Mod[] { new Mod(Stat.MasteryPickaxes1, 1f, false) });
                    return Wait(W(0.5f), 4);
                }
                case 4:
                {
                    state = -1;
                    Attack alt = pickaxe.m_shared.m_secondaryAttack;
                    // The maker must be MovementOps.HookProvider itself, so an alt attack from any
                    // other source fails. The null-conditional reads keep the message from
                    // throwing when alt is null.
                    bool hooked = pickaxe.HaveSecondaryAttack() && object.ReferenceEquals(AltAttacks.MadeBy(alt), MovementOps.HookProvider);
                    checks.qho(hooked, string.Format("t1909 with Hook: PickaxeIron alt {0}, by {1}, {2} {3}, range {4:0.0} m, stamina {5:0}",
                        pickaxe.HaveSecondaryAttack(), AltAttacks.NameOf(alt) ?? "-", alt?.m_attackAnimation, alt?.m_attackType, alt?.m_attackRange, alt?.m_attackStamina));
                    return Wait(Safe("t1909 pull", Tools1029Pull(p, pickaxe, checks.qhp)), 5);
                }
                case 5:
                {
                    state = -1;
                    // Removing all rows must take the alt attack away again, and step 6 checks
                    // this.
                    Rows(Array.Empty<Mod>());
                    return Wait(W(0.5f), 6);
                }
                case 6:
                {
                    state = -1;
                    checks.qho(!pickaxe.HaveSecondaryAttack(), string.Format("t1909 Hook taken off: PickaxeIron alt {0} (expected False)", pickaxe.HaveSecondaryAttack()));
                    return StartBossStars();
                }
                case 7:
                {
                    state = -3;
                    return CheckLiveBoss();
                }
                default:
                    return false;
            }
        }

        /// <summary>
        /// Saves the eight settings and sets the state to -3, so a throw from here on restores
        /// them. It then forces star rolls with chance and second chance at 1, extra-star chance at
        /// 0.95 and no mods per star.
        /// </summary>
        private bool StartBossStars()
        {
            Clear(p);
            Rows(Array.Empty<Mod>());
            bossEnabled = BossStars.Enabled.Value;
            afterFirstKill = BossStars.AfterFirstKill.Value;
            difficultyEnabled = EnemyDifficulty.SystemEnabled.Value;
            bossChance = BossStars.Chance.Value;
            secondChance = BossStars.SecondChance.Value;
            extraStarChance = RarityRoll.ExtraStarChance.Value;
            modsPerStar = BossStars.ModsPerStar.Value;
            maxStars = RarityRoll.MaxStars.Value;
            boss = null;
            state = -3;
            BossStars.Enabled.Value = true;
            BossStars.AfterFirstKill.Value = false;
            EnemyDifficulty.SystemEnabled.Value = true;
            BossStars.Chance.Value = 1f;
            BossStars.SecondChance.Value = 1f;
            RarityRoll.ExtraStarChance.Value = 0.95f;
            BossStars.ModsPerStar.Value = 0;
            // Rolls 2000 times at each cap. At cap 7, the minimum must be at least 2 and some roll
            // must go above 2 without passing 7. At cap 3, the maximum must be exactly 3.
            foreach (int cap in new int[] { 7, 3 })
            {
                RarityRoll.MaxStars.Value = cap;
                List<int> rolls = new List<int>();
                for (int i = 0; i < 2000; i++)
                {
                    rolls.Add(BossStars.Stars());
                }
                int most = rolls.Max();
                int least = rolls.Min();
                int aboveTwo = rolls.Count(x => x > 2);
                if (cap == 7)
                {
                    checks.qho(least >= 2 && most > 2 && !(most > 7), string.Format("t1910 roll x2000 at Max stars 7: min {0}, max {1}, above two {2} (expected 2..7, some above two)", least, most, aboveTwo));
                }
                else
                {
                    checks.qho(least >= 2 && most <= 3 && most == 3, string.Format("t1910 roll x2000 at Max stars 3: min {0}, max {1} (expected 2..3, never above 3)", least, most));
                }
            }
            forward = RaFwd(p);
            // The boss spawns 15 m ahead of the player, and step 7 runs after a 1 s wait.
            boss = RaMob("Eikthyr", p.transform.position + forward * 15f, 0f);
            return Wait(W(1f), 7);
        }

        /// <summary>
        /// Prints a SKIP line instead of a failure when no boss spawned or its health is fixed;
        /// otherwise it rerolls on the live boss. Either way it restores the settings and prints
        /// the tally, and returning false ends the sequence.
        /// </summary>
        private bool CheckLiveBoss()
        {
            if (boss == null)
            {
                Line("  t1910 live: SKIP, no Eikthyr");
            }
            else if (EnemyDifficulty.FixedHealth(boss))
            {
                Line("  t1910 live: SKIP, Eikthyr has a fixed health budget (no stars)");
            }
            else
            {
                // Pins the boss to the ground at the spawn spot, facing back toward the player.
                B1027aPin(boss, RaGround(p.transform.position + forward * 15f), -forward);
                ZDO zdo = boss.m_nview.GetZDO();
                foreach (int cap in new int[] { 7, 3 })
                {
                    RarityRoll.MaxStars.Value = cap;
                    List<int> stars = new List<int>();
                    for (int i = 0; i < 40; i++)
                    {
                        // Each of the 40 tries resets the level to 1 and clears the
                        // "pt.boss.rolled" entry in the ZDO before calling Roll, so every call
                        // starts from an unrolled boss.
                        boss.SetLevel(1);
                        zdo.Set("pt.boss.rolled", false);
                        BossStars.Roll(boss);
                        stars.Add(BossStars.Of(boss));
                    }
                    int most = stars.Max();
                    int least = stars.Min();
                    if (cap == 7)
                    {
                        checks.qho(least >= 2 && most > 2 && !(most > 7), string.Format("t1910 BossStars.Roll x40 on Eikthyr at Max stars 7: min {0}, max {1} (expected 2..7, some above two)", least, most));
                    }
                    else
                    {
                        // Unlike the offline cap-3 check, this one does not require a 3 to appear;
                        // it only requires no value below 2 or above 3.
                        checks.qho(least >= 2 && !(most > 3), string.Format("t1910 BossStars.Roll x40 on Eikthyr at Max stars 3: min {0}, max {1} (expected 2..3)", least, most));
                    }
                }
            }
            Restore();
            Line(checks.bad == 0 ? "tools1029: OK" : string.Format("tools1029: {0} problem(s)", checks.bad));
            Line("  errors: " + ErrStop());
            return false;
        }

        /// <summary>
        /// Sets the state to -1 first so that Dispose does not restore again. It then writes back
        /// all eight saved values and removes the spawned boss, if there is one.
        /// </summary>
        private void Restore()
        {
            state = -1;
            BossStars.Enabled.Value = bossEnabled;
            BossStars.AfterFirstKill.Value = afterFirstKill;
            EnemyDifficulty.SystemEnabled.Value = difficultyEnabled;
            BossStars.Chance.Value = bossChance;
            BossStars.SecondChance.Value = secondChance;
            RarityRoll.ExtraStarChance.Value = extraStarChance;
            BossStars.ModsPerStar.Value = modsPerStar;
            RarityRoll.MaxStars.Value = maxStars;
            if (boss != null)
            {
                Gone(boss);
            }
        }

        object IEnumerator<object>.Current => current;

        void IEnumerator.Reset()
        {
            throw new NotSupportedException();
        }

        object IEnumerator.Current => current;
    }

    private sealed partial class ckt : IEnumerator<object>, IDisposable, IEnumerator
    {
        private int ahxm;
        private object ahxn;
        public Player p;
        private yp ahxo;
        private Vector3 ahxp;
        private Vector3 ahxq;
        private string ahxr;
        private List<string> ahxs;
        private float ahxt;
        private int ahxu;
        private ItemDrop.ItemData ahxv;
        private string ahxw;
        private Heightmap ahxx;
        private bool ahxy;
        private GameObject ahxz;
        private int ahya;
        private ZDO ahyb;
        private bool ahyc;
        private List<ItemDrop> ahyd;
        private List<ItemDrop.ItemData> ahye;
        private int ahyf;
        private bool ahyg;
        private int ahyh;
        private ItemDrop.ItemData ahyi;
        private GameObject ahyj;
        private ItemDrop.ItemData ahyk;
        private float ahyl;

        /// <summary>
        /// The constructor only records the starting state.
        /// </summary>
        public ckt(int state)
        {
            ahxm = state;
        }

        /// <summary>
        /// Drops every reference field and sets the state to -2; value fields keep their values,
        /// and unlike cks, no settings are restored here.
        /// </summary>
        void IDisposable.Dispose()
        {
            ahxo = null;
            ahxr = null;
            ahxs = null;
            ahxv = null;
            ahxw = null;
            ahxx = null;
            ahxz = null;
            ahyb = null;
            ahyd = null;
            ahye = null;
            ahyi = null;
            ahyj = null;
            ahyk = null;
            ahxm = -2;
        }
    }
}
}
