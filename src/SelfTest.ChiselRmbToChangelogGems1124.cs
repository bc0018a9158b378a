/*
 * Runs in-game self-test steps as coroutines. Each step resets the error capture and the acBad
 * failure count, waits through W, records checks through Ac, and ends with one summary line built
 * from acBad and ErrStop. Steps that rewrite the character's cell records or the gem board first
 * save those values, then restore them in a finally block, so a failed check or an exception
 * leaves the character as it was. Small helpers dress the player, fill and reload a container, set
 * up a still target to cast at, and read shield values. The catalogue export builds its JSON by
 * hand with ClJ and ClPlain, switching the forced language for each entry.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using HarmonyLib;
using PassiveTree.UI;
using PassiveTree.Gear;
using PassiveTree.Gems;
using PassiveTree.Loot;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        /// <summary>
        /// Gives and places a fixed kit: three armour pieces are equipped, food and two tools go
        /// into their slot cells through ElPut and ElTool, and three items get fixed grid
        /// positions; B6Worn and B6WornOk read the result back.
        /// </summary>
        private static void B6Dress(Player p)
        {
            // The inventory starts empty, so the readout afterwards reflects only this kit.
            Clear(p);
            foreach (string n in new[] { "HelmetLeather", "CapeDeerHide", "BeltStrength" })
            {
                ItemDrop.ItemData it = Give(p, n);
                // A null from Give is skipped, so a missing item leaves its slot empty and
                // B6WornOk then returns false rather than the step throwing.
                if (it != null) p.EquipItem(it, false);
            }

            ItemDrop.ItemData food = Give(p, "CookedMeat");
            // The stack is set before ElPut, so the food cell holds 4; B6Worn reports that number.
            if (food != null) { food.m_stack = 4; ElPut(p, food, Slot.Food0); }

            ElTool(p, "Hammer", Slot.Tool5);
            ElTool(p, "PickaxeAntler", Slot.Tool0);

            // The rest goes to the main grid.
            ItemDrop.ItemData axe = Give(p, "AxeBronze");
            // Positions are written straight onto the items: axe at (0,0), torch at (1,0), ten
            // wood at (2,1).
            if (axe != null) axe.m_gridPos = new Vector2i(0, 0);
            ItemDrop.ItemData torch = Give(p, "Torch");
            if (torch != null) torch.m_gridPos = new Vector2i(1, 0);
            ItemDrop.ItemData wood = Give(p, "Wood");
            if (wood != null) { wood.m_stack = 10; wood.m_gridPos = new Vector2i(2, 1); }
            // The positions were set directly on the items, so the inventory is told it changed
            // and anything listening sees the new layout.
            p.GetInventory().Changed(false, false);
        }

        /// <summary>
        /// Adds one of each name in b6Names, then calls the container's save through the reflected
        /// b6Save, so its ZDO holds the filled inventory before a B6Reload reads it back.
        /// </summary>
        private static void B6Fill(Container c)
        {
            foreach (string n in b6Names)
                c.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab(n), 1);
            b6Save.Invoke(c, null);
        }

        /// <summary>
        /// One report line for the worn kit: "-" stands for an empty armour slot, 0 for a missing
        /// food cell, and the tool cells show as True or False. A full kit reads e.g. "food cell 4,
        /// hammer cell True, pickaxe cell True".
        /// </summary>
        private static string B6Worn(Player p)
        {
            ItemDrop.ItemData food = EquipRows.At(p, Slot.Food0);
            ItemDrop.ItemData hammer = EquipRows.At(p, Slot.Tool5);
            ItemDrop.ItemData pick = EquipRows.At(p, Slot.Tool0);
            return $"helmet {p.m_helmetItem?.m_shared.m_name ?? "-"}, cape {p.m_shoulderItem?.m_shared.m_name ?? "-"}, belt {p.m_utilityItem?.m_shared.m_name ?? "-"}, food cell {(food != null ? food.m_stack : 0)}, hammer cell {hammer != null}, pickaxe cell {pick != null}";
        }

        /// <summary>
        /// True only when all three armour slots and all three slot cells hold an item; the food
        /// stack size is not checked here, only that the cell is filled.
        /// </summary>
        private static bool B6WornOk(Player p)
        {
            ItemDrop.ItemData food = EquipRows.At(p, Slot.Food0);
            return p.m_helmetItem != null && p.m_shoulderItem != null && p.m_utilityItem != null
                && food != null
                && EquipRows.At(p, Slot.Tool5) != null && EquipRows.At(p, Slot.Tool0) != null;
        }

        /// <summary>
        /// Reloads the container's inventory from its ZDO through the reflected b6Load. The in-use
        /// flag is cleared through Traverse beforehand, because it is a private field.
        /// </summary>
        private static void B6Reload(Container c)
        {
            // Changing the ZDO before the load makes Load build a fresh m_inventory
            // from the ZDO rather than resume the one already in memory.
            c.m_nview.GetZDO().Set("pt.b6.bump", UnityEngine.Random.Range(1, 1000000));
            Traverse.Create(c).Field("m_inUse").SetValue(false);
            b6Load.Invoke(c, null);
        }

        /// <summary>
        /// Returns null when the spawn fails; B10Cast then logs "no target" and reports zero loss.
        /// </summary>
        private static Character B10Target(Player p, Vector3 at)
        {
            Character c = Mob(p, "Draugr", OnGround(at));
            if (c == null) return null;
            // A sitting target, 100'000 hp so nothing the spells deal kills it. The
            // behaviour is switched off first, so the wander the spawn gave it
            // cannot walk it off between frames.
            foreach (BaseAI a in c.GetComponents<BaseAI>()) a.enabled = false;
            // The maximum is raised before the health, so the health value fits under the new
            // maximum.
            c.SetMaxHealth(100000f);
            c.SetHealth(100000f);
            return c;
        }

        // Yaw and look straight at the target.
        private static void B10Face(Player p, Vector3 at)
        {
            // The height is dropped so the body turns only about the vertical axis.
            Vector3 d = at - p.transform.position;
            d.y = 0f;
            // Within 0.1 m horizontally (squared length 0.01) there is no usable direction to turn
            // to, so the player is left as is.
            if (d.sqrMagnitude < 0.01f) return;
            p.transform.rotation = Quaternion.LookRotation(d.normalized);
            // The look direction keeps its height part, measured from the eye point, so the aim
            // tilts up or down to the point it is given.
            Vector3 dir = at - p.GetEyePoint();
            p.SetLookDir(dir.normalized, 0f);
        }

        // Casts onto the sitting Draugr until one lands, up to five tries: each try
        // first waits for the last swing to end, gives the player 9999 eitr and
        // stamina, and faces the target.
        private static IEnumerator B10Cast(Player p, Character target, float[] lost, string what)
        {
            // The result goes out through a one-element array because an iterator method cannot
            // take ref or out parameters; callers read lost[0] once the coroutine ends.
            lost[0] = 0f;
            if (target == null) { Line("  " + what + ": no target"); yield break; }
            StringBuilder tries = new StringBuilder();
            // The loop stops as soon as any try has cost the target health; otherwise it runs five
            // tries.
            for (int i = 0; i < 5 && lost[0] <= 0f; i++)
            {
                float idle = Time.time;
                while (p.InAttack() && Time.time - idle < 2f) yield return null;
                p.AddEitr(9999f);
                p.AddStamina(9999f);
                // Full health and sitting still, so a cast is the only way this
                // number can fall.
                target.SetHealth(target.GetMaxHealth());
                float h0 = target.GetHealth();
                B10Face(p, target.GetCenterPoint());
                bool started = p.StartAttack(null, false);
                // For 1.6 s of frames the player is turned toward the target again every frame,
                // keeping the aim while the spell travels.
                for (float t = 0f; t < 1.6f; t += Time.deltaTime)
                {
                    B10Face(p, target.GetCenterPoint());
                    yield return null;
                }
                // The loss counts only from this try's full health. lost keeps the largest loss
                // seen: tries losing 0 and then 37 give lost[0] = 37, the loop ends, and the log
                // shows " [cast 0] [cast 37]".
                float fell = h0 - target.GetHealth();
                lost[0] = Mathf.Max(lost[0], fell);
                tries.Append($" [{(started ? "cast" : "no cast")} {fell:0}]");
            }
            Line($"  {what}: target {Vector3.Distance(p.transform.position, target.transform.position):0.0} m off, active {target.gameObject.activeInHierarchy}, casts:{tries}");
            // Health is restored so the next caller starts from full.
            target.SetHealth(target.GetMaxHealth());
        }

        /// <summary>
        /// Runs the GemChiselRmb check under a fresh error capture and acBad count, then hides the
        /// inventory window it left open.
        /// </summary>
        private static IEnumerator ChiselRmbStep(Player p)
        {
            ErrStart();
            acBad = 0;
            InventoryGui gui = InventoryGui.instance;
            yield return GemChiselRmb(p, gui);
            gui.Hide();
            Line($"  chiselrmb: {(acBad == 0 ? "OK" : $"{acBad} FAIL(s)")}; errors: {ErrStop()}");
        }

        // The shield's block power and its timed-block power, read while blocking.
        private static (float, float) BwRead(Player p, ItemDrop.ItemData shield)
        {
            // blockingFlag is a static field reached by reflection (hence the null target); it
            // stays set only for the reads, and the finally clears it even if a read throws.
            blockingFlag.SetValue(null, true);
            try
            {
                float power = shield.GetBlockPower(p.GetSkillFactor(global::Skills.SkillType.Blocking));
                // The timed value is the block power times the shield's bonus, then changed by
                // reference by the status effects. Example: power 30 and bonus 1.5 give 45 before
                // any effect changes it.
                float timed = power * shield.m_shared.m_timedBlockBonus;
                p.GetSEMan().ModifyTimedBlockBonus(ref timed);
                return (power, timed);
            }
            finally
            {
                blockingFlag.SetValue(null, false);
            }
        }

        // ------------------------------------------------- 12.0.8 cells

        /// <summary>
        /// 12.0.8: stills of the skills board on a fresh scheme and of the tooltips
        /// of its locked cells, for a character with no boss record and part of the
        /// monolith and mirror records.
        /// </summary>
        private static IEnumerator CellLooks1208Step(Player p)
        {
            ErrStart();
            acBad = 0;

            Clear(p);
            // Waits after clearing, so the inventory change has settled before the board state is
            // swapped.
            yield return W(ArenaBumpsMax);

            // The raw board and the three record keys are saved; a key that is absent is stored as
            // null, so the finally removes it rather than writing an empty value.
            string keepBoard = GemPlayer.Raw;
            string[] recKeys = { "pt.cells.bosses", "pt.cells.monoliths", "pt.cells.mirrors" };
            var keepRec = recKeys.ToDictionary(k => k, k => p.m_customData.TryGetValue(k, out string v) ? v : null);

            InventoryGui gui = InventoryGui.instance;
            // Both patches live only inside the try, and UnpatchSelf in the finally takes them off
            // by this Harmony id. The pointer patch is given tcPointer and tcOn, which are set for
            // each cell below.
            var h = new Harmony("pov.selftest.celllooks");
            h.Patch(AccessTools.Method(typeof(ZInput), "Internal_GetPointerPosition"),
                postfix: new HarmonyMethod(typeof(SelfTest), nameof(TcPointer)));
            h.Patch(AccessTools.Method(typeof(UITooltip), "LateUpdate"),
                prefix: new HarmonyMethod(typeof(SelfTest), nameof(HoldCutTip)));
            try
            {
                // No boss record, two monoliths and seven mirrors, so the tooltips
                // carry progress text.
                p.m_customData.Remove("pt.cells.bosses");
                p.m_customData["pt.cells.monoliths"] = "look-a@1,look-b@1";
                p.m_customData["pt.cells.mirrors"] = "7";

                // A fresh board replaces the saved one, and Invalidate follows so the new state is
                // what gets read.
                GemPlayer.TestSet(BoardState.Fresh());
                GemPlayer.Invalidate();
                yield return W(0.2f);

                // The inventory window opens first and the skills page after it, each with a wait.
                gui.Show(null, 1);
                yield return W(0.6f);
                Module.ShowSkills();
                yield return W(ArenaFlat);
                GemBoardPanel board = GemBoardPanel.Current;
                // Without a board only the failure is recorded; no stills are taken, and the
                // finally still restores everything.
                Ac(board != null, "the skills board is open");
                if (board != null)
                {
                    yield return Shot("cells-locked-board", 0.4f);
                    foreach (string cell in new[] { "c06", "c12", "c16", "c18", "c02" })
                    {
                        board.TestHover(cell);
                        yield return W(0.4f);
                        UITooltip tip = board.TestHexTip(cell);
                        // A cell without a tooltip is logged and skipped, and the loop goes on
                        // with the next cell.
                        if (tip == null) { Line($"  ! no tooltip on {cell}"); continue; }
                        RectTransform r = board.HexRect(cell);
                        // The pointer is placed at the screen centre of the cell's hex, and tcOn
                        // turns the override on before the hover starts.
                        if (r != null) { tcPointer = TooltipBeside.ScreenRect(r).center; tcOn = true; }
                        tip.OnHoverStart(tip.gameObject);
                        UITooltip.m_tooltip?.SetActive(true);
                        yield return W(0.5f);
                        // Logs the task text on one line, with breaks shown as " | ", or "-" when
                        // How returns null.
                        Line($"  {cell}: {(CellTasks.How(cell) ?? "-").Replace("\n", " | ")}");
                        yield return Shot($"cells-tip-{cell}", ArenaBumpsMax);
                        // The tooltip, the pointer override and the hover are all undone, so the
                        // next cell starts from a clean state.
                        UITooltip.HideTooltip();
                        tcOn = false;
                        board.TestHover(null);
                        yield return W(0.2f);
                    }
                }

                gui.Hide();
                yield return W(ArenaBumpsMax);
                // Reaching this line counts as a pass, whatever the stills show.
                Ac(true, "stills taken");
            }
            finally
            {
                tcOn = false;
                h.UnpatchSelf();
                UITooltip.HideTooltip();
                foreach (KeyValuePair<string, string> kv in keepRec)
                {
                    if (kv.Value != null) p.m_customData[kv.Key] = kv.Value; else p.m_customData.Remove(kv.Key);
                }
                // With no saved board the character gets a fresh one; after the restore,
                // SchemeChanged lets the game pick up the board again.
                if (keepBoard != null) GemPlayer.TestSet(BoardState.Parse(keepBoard));
                else GemPlayer.TestSet(BoardState.Fresh());
                GemPlayer.Invalidate();
                GemRuntime.SchemeChanged();
            }
            Line($"  celllooks1208: {(acBad == 0 ? "OK" : $"{acBad} FAIL(s)")}; errors: {ErrStop()}");
        }

        /// <summary>
        /// 12.0.8: a locked cell opens when its task is done. Checked: the nine tasks
        /// cover exactly the nine locked cells, each with its padlock art; a cell is
        /// open exactly when its task is done by the character's record; a cell that
        /// opened before stays open; Rungard opens his cell only at the altar level;
        /// monoliths and Looking-Glasses count up to their cells; a sealed cell never
        /// opens; Morgrim's tooltip names the altar level; chisels in the bag are
        /// taken, and the loot catalogue holds no chisel.
        /// </summary>
        private static IEnumerator CellTasks1208Step(Player p)
        {
            ErrStart();
            acBad = 0;

            Clear(p);
            yield return W(ArenaBumpsMax);

            string keepBoard = GemPlayer.Raw;
            string[] recKeys = { "pt.cells.bosses", "pt.cells.monoliths", "pt.cells.mirrors" };
            var keepRec = recKeys.ToDictionary(k => k, k => p.m_customData.TryGetValue(k, out string v) ? v : null);

            try
            {
                // All three records are removed, so only what this step records can count toward a
                // task.
                foreach (string n in recKeys) p.m_customData.Remove(n);
                // c18 open already, as if a chisel had opened it before.
                var board = BoardState.Fresh();
                board.Unlocked.Add("c18");
                GemPlayer.TestSet(board);
                GemPlayer.Invalidate();
                yield return W(0.2f);

                // Check runs on the empty records, so each cell should be open only if its task is
                // already done.
                CellTasks.Check(p);
                yield return W(0.2f);
                BoardState st = GemPlayer.State;
                Ac(CellTasks.All.Length == 9 && CellTasks.All.All(t => !GemBoard.IsSealed(t.Cell) && !GemBoard.CellOf(t.Cell).StartOpen),
                    "nine tasks, one for each locked cell");
                var noLock = CellTasks.All.Where(t => CellTasks.LockOf(t.Cell) == null).Select(t => t.Cell).ToList();
                Ac(noLock.Count == 0, "every task cell has its own padlock art: " + (noLock.Count == 0 ? "all 9" : "missing " + string.Join(" ", noLock)));
                // c18 is left out because it was opened by hand above. The message lists each cell
                // with + for open and - for locked, e.g. "c02- c06- c18+".
                Ac(CellTasks.All.Where(t => t.Cell != "c18" && st.IsOpen(t.Cell) != CellTasks.Done(p, t)).Select(t => t.Cell).ToList().Count == 0,
                    "each cell is open exactly when its task is done (old victories count by the character's record): " + string.Join(" ", CellTasks.All.Select(t => t.Cell + (st.IsOpen(t.Cell) ? "+" : "-"))));
                Ac(st.IsOpen("c18") && !CellTasks.Done(p, CellTasks.Of("c18")),
                    "a cell opened by a chisel before stays open");

                // A victory at the wrong level must not open its cell
                bool c10was = st.IsOpen("c10");
                CellTasks.SawBoss(p, "PT_Rungard", 5);
                yield return W(0.1f);
                // The non-short-circuit | passes when c10 stays locked, or when it was already
                // open before the level-5 win.
                Ac(!GemPlayer.State.IsOpen("c10") | c10was, "Rungard at level 5 does not open its cell");
                CellTasks.SawBoss(p, "PT_Rungard", CellTasks.AltarBossLevel);
                yield return W(0.1f);
                Ac(GemPlayer.State.IsOpen("c10"), $"Rungard at level {CellTasks.AltarBossLevel} opens c10");

                // Four different stones plus a repeat of stone 0: only distinct stones count, so
                // the text should read 4/5.
                for (int i = 0; i < 4; i++) CellTasks.MonolithWon(p, $"test-stone-{i}@1");
                CellTasks.MonolithWon(p, "test-stone-0@1");
                string t1 = CellTasks.How("c06");
                Ac(!GemPlayer.State.IsOpen("c06") && t1.Contains("4/5"), "four monoliths (one twice): c06 still locked, the tooltip says: " + t1.Replace("\n", " | "));
                CellTasks.MonolithWon(p, "test-stone-4@1");
                yield return W(0.1f);
                Ac(GemPlayer.State.IsOpen("c06"), "the fifth monolith opens c06");

                // 24 wins should show "24/25", and the 25th opens c12.
                for (int i = 0; i < 24; i++) CellTasks.MirrorBeaten(p);
                string t2 = CellTasks.How("c12");
                Ac(!GemPlayer.State.IsOpen("c12") && t2.Contains("24/25"), "24 Looking-Glasses: c12 still locked: " + t2.Replace("\n", " | "));
                CellTasks.MirrorBeaten(p);
                yield return W(0.1f);
                Ac(GemPlayer.State.IsOpen("c12"), "the 25th Looking-Glass opens c12");

                Ac(!GemPlayer.OpenByTask("c07") && !GemPlayer.State.IsOpen("c07"), "a sealed cell never opens");

                string t4 = CellTasks.How("c16");
                // Requires a real text longer than 10 characters that contains the altar level
                // number.
                Ac(t4.Length > 10 && t4.Contains(CellTasks.AltarBossLevel.ToString()), "Morgrim's cell tooltip: " + t4.Replace("\n", " | "));

                // A stack of three chisels goes into the bag and must be taken from it;
                // the loot catalogue must hold no chisel.
                GameObject pf = ObjectDB.instance.GetItemPrefab("PT_GemPatternChisel");
                // Without the prefab, no chisel is added and the next check fails on pf != null.
                if (pf != null)
                {
                    // The prefab's item data is cloned, so setting the stack and drop prefab does
                    // not change the prefab itself.
                    ItemDrop.ItemData chisel = pf.GetComponent<ItemDrop>().m_itemData.Clone();
                    chisel.m_dropPrefab = pf;
                    chisel.m_stack = 3;
                    p.GetInventory().AddItem(chisel);
                }
                // Waits 3.5 s, giving the game time to take the chisels out of the bag before it
                // is checked.
                yield return W(3.5f);
                Ac(pf != null && !p.GetInventory().GetAllItems().Any(GemItems.IsChisel), "chisels in the bag are taken");
                // Ensure runs before the catalogue is read, so Currency and Tables are filled.
                LootCatalog.Ensure();
                Ac(!LootCatalog.Currency.Any(c => c.Id == "PT_GemPatternChisel") && !LootCatalog.Tables.Any(t => t.Entries.Any(e => e.Id == "PT_GemPatternChisel")),
                    "no chisel in the loot catalogue");
            }
            finally
            {
                foreach (KeyValuePair<string, string> kv in keepRec)
                {
                    if (kv.Value != null) p.m_customData[kv.Key] = kv.Value; else p.m_customData.Remove(kv.Key);
                }
                if (keepBoard != null) GemPlayer.TestSet(BoardState.Parse(keepBoard));
                else GemPlayer.TestSet(BoardState.Fresh());
                GemPlayer.Invalidate();
                GemRuntime.SchemeChanged();
            }
            // Clears again, since the chisel check may have left items in the bag.
            Clear(p);
            Line($"  celltasks1208: {(acBad == 0 ? "OK" : $"{acBad} FAIL(s)")}; errors: {ErrStop()}");
        }

        // ------------------------------------------------- 12.0.5

        /// <summary>
        /// 12.0.5: the first-gems centre message is wrapped at 52 characters with
        /// every word and rich-text tag whole, a short text or one with its own breaks
        /// is left alone, and the HUD's centre text shows the breaks.
        /// </summary>
        private static IEnumerator CenterWrap1205Step(Player p)
        {
            ErrStart();
            acBad = 0;

            // The message comes from the localization table, with the English text as the
            // fallback.
            string says25 = L.Id("gem.starter.got2", "Your first skill gems are in your bag: an uncut skill gem and an uncut support gem. Right-click one to cut it");
            string wr25 = CenterMessageWrap.Lines(says25, 52);
            string[] lines25 = wr25.Split('\n');
            // Needs at least two lines, none over 52 characters; the message reports the line
            // count and the longest line.
            Ac(lines25.Length >= 2 && lines25.All(l => l.Length <= 52), $"the first-gems message wraps into {lines25.Length} lines, the longest {lines25.Max(l => l.Length)} chars (limit {52})");
            // Putting spaces back in place of the breaks must give the original text exactly,
            // which holds only if every break replaced one space and no word was split.
            Ac(wr25.Replace("\n", " ") == says25, "no word lost or cut");
            // A rich-text tag stays whole across the cut, and a short one is untouched
            string cut = CenterMessageWrap.Lines("Press <color=#ffd36a>Cut</color> to make the blank into this gem, then put it onto the board beside a support gem of your choice", 52);
            Ac(cut.Contains("<color=#ffd36a>Cut</color>") && cut.Contains("\n"), "a rich-text tag stays whole across the wrap");
            // "Short" must come back unchanged; a text that already has a break is returned as is,
            // even with an 80-character run that is over the limit.
            Ac(CenterMessageWrap.Lines("Short", 52) == "Short" && CenterMessageWrap.Lines("a\nb " + new string('x', 80), 52) == "a\nb " + new string('x', 80), "a short text and a text with its own breaks are left alone");

            // What the player sees: the same message through the game's HUD
            MessageHud hud = MessageHud.instance;
            if (hud != null)
            {
                hud.ShowMessage(MessageHud.MessageType.Center, says25, 0, null, false, true);
                // One frame passes so the HUD has taken the message before its text is read.
                yield return null;
                Ac(hud.m_messageCenterText != null && hud.m_messageCenterText.text.Contains("\n"),
                    "the HUD's centre text carries the breaks after ShowMessage");
            }
            else Line("  no MessageHud here");

            Line($"  centerwrap1205: {(acBad == 0 ? "OK" : $"{acBad} problem(s)")}; errors: {ErrStop()}");
        }

        // Rich-text tags out, runs of blanks to one space, trimmed.
        private static string ClPlain(string s)
        {
            // Null or empty gives "". Example: "<b>Fire</b>   Damage\t " gives "Fire Damage". Only
            // spaces and tabs are merged, so line breaks stay.
            if (string.IsNullOrEmpty(s)) return "";
            return Regex.Replace(Regex.Replace(s, "<[^>]+>", ""), "[ \\t]+", " ").Trim();
        }

        // A JSON string literal; control characters other than a line break become spaces.
        private static string ClJ(string s)
        {
            // Quote and backslash are escaped, a line break becomes \n, and any other character
            // below a space (a tab or \r) becomes a space. Null is written as "", and non-ASCII is
            // kept as is because the file is written as UTF-8.
            var sb = new StringBuilder("\"");
            string text = s ?? "";
            foreach (char ch in text)
            {
                if (ch == '"' || ch == '\\') sb.Append('\\').Append(ch);
                else if (ch == '\n') sb.Append("\\n");
                else if (ch < ' ') sb.Append(' ');
                else sb.Append(ch);
            }
            return sb.Append('"').ToString();
        }

        /// <summary>
        /// The gem catalogue, granted gems included, in every language of
        /// <c>ClLangs</c>: each gem's name, type line, properties and own rows with
        /// the tooltip markup stripped. Written beside the report, its path plus
        /// <c>-clgems.json</c>.
        /// </summary>
        private static IEnumerator ChangelogGems1124Step(Player p)
        {
            ErrStart();
            acBad = 0;

            Clear(p);
            yield return W(ArenaBumpsMax);

            // Granted gems are added after the catalogue, nulls are dropped, and for a repeated Id
            // the first entry wins.
            var all = GemCatalog.All.Concat(GemCatalog.Granted).Where(d => d != null).GroupBy(d => d.Id).Select(g => g.First()).ToList();

            // The forced language is saved and restored in the finally, with a Reload, so the game
            // returns to the player's language even if an export throws.
            string keep = L.Force;
            var sb = new StringBuilder("{\n");
            int n = 0;
            try
            {
                bool first = true;
                foreach (GemDef d in all)
                {
                    int rank = 1;
                    // The item is built only for the warning at the end of this gem's entry; rank
                    // 1 is used throughout the entry.
                    ItemDrop.ItemData ir = GemItems.ItemOf(new GemInstance { Def = d, Iid = "clgems", Rank = rank });
                    // A comma goes before every gem but the first, so the object stays valid JSON.
                    if (!first) sb.Append(",\n"); first = false;
                    sb.Append("  ").Append(ClJ(d.Id))
                      .Append(": {\"prefab\": ").Append(ClJ(d.PrefabId))
                      .Append(", \"role\": ").Append(ClJ(d.Role.ToString()))
                      .Append(", \"spell\": ").Append(d.IsSpell ? "true" : "false")
                      .Append(", \"granted\": ").Append(d.IsGranted ? "true" : "false")
                      .Append(", \"hidden\": ").Append(d.Hidden ? "true" : "false");
                    // Each ClLangs row gives the JSON key in row[0] and the language to force in
                    // row[1]; Reload follows each switch so the texts below come out in that
                    // language.
                    foreach (var row in ClLangs)
                    {
                        L.Force = row[1];
                        L.Reload();
                        string nm = GemCatalog.Name(d);
                        string ty = string.Format(L.Id("ui.item.type.gem", "Skill gem - {0}"), GemCatalog.RoleLabel(d));
                        // ForceAlt is on only while the properties are built, and the finally
                        // turns it off even if Properties throws.
                        ItemTooltip.ForceAlt = true;
                        List<KeyValuePair<string, string>> props;
                        try
                        {
                            props = GemText.Properties(d, rank, null).ToList();
                        }
                        finally
                        {
                            ItemTooltip.ForceAlt = false;
                        }
                        var rows = new List<string>();
                        // The description comes first among the rows; rows that are empty once
                        // stripped are dropped when written.
                        rows.Add(GemCatalog.Describe(d, GemLevels.Working(new GemInstance { Def = d, Rank = rank }), true));
                        foreach (Mod mod in d.Own) rows.Add(GemText.OwnRow(d, mod));
                        sb.Append(AgComma).Append(ClJ(row[0])).Append(": {\"name\": ").Append(ClJ(ClPlain(nm)))
                          .Append(", \"type\": ").Append(ClJ(ClPlain(ty)))
                          .Append(", \"props\": [")
                          .Append(string.Join(AgComma, props
                              .Select(kv => "[" + ClJ(ClPlain(kv.Key)) + AgComma + ClJ(ClPlain(kv.Value)) + "]")))
                          .Append("], \"rows\": [")
                          .Append(string.Join(AgComma, rows.Where(r => ClPlain(r).Length > 0).Select(r => ClJ(ClPlain(r)))))
                          .Append("]}");
                    }
                    // Closes this gem's object after all its language entries.
                    sb.Append('}');
                    n++;
                    if (ir == null && !d.IsGranted) Line("  ! no item for " + d.Id);
                }
            }
            finally
            {
                L.Force = keep;
                L.Reload();
            }
            sb.Append("\n}\n");

            // The file goes next to the report: Out plus "-clgems.json", or "out.txt-clgems.json"
            // in the persistent data folder when Out is empty.
            string path = (string.IsNullOrEmpty(Out) ? Path.Combine(Application.persistentDataPath, "out.txt") : Out) + "-clgems.json";
            // Written as UTF-8 without a byte-order mark.
            File.WriteAllText(path, sb.ToString(), new UTF8Encoding(false));
            // Passes only when more than 50 gems were written.
            Ac(n > 50, $"{n} gems written to {path}");
            Line($"  clgems1124: {(acBad == 0 ? "OK" : $"{acBad} FAIL(s)")}; errors: {ErrStop()}");
        }
    }
}
