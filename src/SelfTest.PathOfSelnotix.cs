/*
 * A coroutine step of the in-game self test that exercises the rune chest end to end. It first
 * checks the item catalog: every rune, essence and sigil prefab must weigh zero, exactly three
 * families must be present, and the Essences page must list each essence kind once. It then spawns
 * a PT_RuneVault next to the player, opens it, and works the chest window through tab clicks,
 * dragging, stack-all, withdrawing, arming essences and sigils from the chest or bag, and
 * reopening. The finally block undoes all of this, and the last line reports acBad and the errors
 * ErrStart collected.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using PassiveTree.Loot;
using PassiveTree.UI;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        private static IEnumerator RuneChestEss1208Step(Player p)
        {
            // ErrStart pairs with the ErrStop in the summary line; acBad is reset here so the
            // report at the end counts only this step.
            ErrStart();
            acBad = 0;
            // Clear and Rows run again in the finally block, so the player is reset both before
            // and after the step.
            Clear(p);
            Rows();
            yield return ToArena(p);
            LootCatalog.Ensure();

            var weightless = 0;
            var heavier = 0;
            var fams = new Dictionary<Runes.Family, int>();
            // Returns 0 for a family with no kinds, so the summary below can be formatted even
            // when a family is missing.
            int Num(Runes.Family f) => fams.TryGetValue(f, out var c) ? c : 0;
            foreach (var k in Runes.All)
            {
                var fam = Runes.FamilyOf(k);
                if (fam == Runes.Family.None) continue;
                fams[fam] = fams.TryGetValue(fam, out var n) ? n + 1 : 1;
                // The result is null when the prefab or its ItemDrop is missing, and null == 0f is
                // false, so a missing prefab counts as heavier and fails the check.
                float? w = ObjectDB.instance.GetItemPrefab(k.Id)?.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_weight;
                if (w == 0f) { weightless++; continue; }
                heavier++;
                Line("  weighs " + w + ": " + k.Id);
            }
            // fams never holds Family.None, so a count of 3 means all three named families were
            // found.
            Ac(heavier == 0 && fams.Count == 3,
                string.Format("runes {0}, essences {1}, sigils {2}: weightless {3}, heavier {4}",
                    Num(Runes.Family.Rune), Num(Runes.Family.Essence), Num(Runes.Family.Sigil), weightless, heavier));

            var page = RuneChest.Slots(RuneChest.Page.Essences).Select(k => k.Id).ToList();
            var rowsWere = RuneChestWindow.EssenceRows;
            // Flattens the window's rows and keeps only known ids, so blanks or unknown entries in
            // a row are not counted.
            var es = rowsWere.SelectMany(r => r).Where(Runes.ById.ContainsKey).ToList();
            // The check passes only if every essence kind is on the page, the rows hold exactly as
            // many ids as the page with no duplicates, and no id also appears on the Runes page.
            Ac(Runes.All.Where(k => Runes.FamilyOf(k) == Runes.Family.Essence).All(k => page.Contains(k.Id)) && es.Count == page.Count && es.Distinct().Count() == es.Count
               && !page.Intersect(RuneChest.Slots(RuneChest.Page.Runes).Select(k => k.Id)).Any(),
                string.Format("Essences page: {0} kinds in {1} rows, each once, none on the Runes page", page.Count, rowsWere.Length));
            var eik = rowsWere.FirstOrDefault(r => r.Contains("PT_EssenceOfEikthyr"));
            Ac(eik != null && eik.Contains("PT_SigilFirstStorm"),
                "Eikthyr's row: his essence stages and the Sigil of the First Storm's: " + (eik != null ? string.Join(",", eik.Select(N)) : "-"));

            var inv = InventoryGui.instance;
            UnityEngine.GameObject vault = null;
            try
            {
                // Spawned two units to the player's right so it is within reach when its inventory
                // is shown.
                vault = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("PT_RuneVault"),
                    p.transform.position + UnityEngine.Vector3.right * 2f, UnityEngine.Quaternion.identity);
                var vc = vault.GetComponent<Container>();
                inv.Show(vc);
                yield return W(0.5f);
                Ac(RuneChestWindow.Visible && RuneChestWindow.TabOf(RuneChest.Page.Runes) != null
                   && RuneChestWindow.TabOf(RuneChest.Page.Essences) != null,
                    "the chest shows its two tabs");

                RuneChestWindow.TabOf(RuneChest.Page.Essences).GetComponent<UnityEngine.UI.Button>().onClick.Invoke();
                yield return W(0.2f);

                // A snapshot taken right after switching to Essences; CellOf searches this array,
                // so later lookups only find cells of that tab.
                var shown = UnityEngine.Object.FindObjectsByType<RuneChestWindow.Cell>(UnityEngine.FindObjectsSortMode.None);
                RuneChestWindow.Cell CellOf(string id) => shown.FirstOrDefault(c => c.Kind != null && c.Kind.Id == id);
                Ac(RuneChestWindow.Page == RuneChest.Page.Essences && shown.Count(c => c.Kind != null) == page.Count
                   && shown.All(c => c.Kind == null || page.Contains(c.Kind.Id)),
                    string.Format("the Essences tab shows {0} cells, the rune cells hidden", shown.Count(c => c.Kind != null)));

                var essGift = GiveRaw(p, "PT_EssenceOfFire_Raging");
                // essStack is the unit for later checks: one drag gives essStack, three more
                // deposits give 4 × essStack, and one withdrawal leaves 3 × essStack. With a max
                // stack of 50 that is 50, 200, then 150.
                essGift.m_stack = essGift.m_shared.m_maxStackSize;
                var essStack = essGift.m_stack;
                // Puts the whole stack on the cursor as if it were being dragged, so the left
                // click below drops it onto the cell.
                inv.SetupDragItem(essGift, p.GetInventory(), essStack);
                RuneChestWindow.Click(CellOf("PT_EssenceOfFire_Raging"), UnityEngine.EventSystems.PointerEventData.InputButton.Left);
                Ac(RuneChest.Count(vc, "PT_EssenceOfFire_Raging") == essStack && !p.GetInventory().ContainsItem(essGift),
                    "an essence dragged onto its cell is stored: " + RuneChest.Count(vc, "PT_EssenceOfFire_Raging"));

                for (var i = 0; i < 3; i++)
                {
                    var extra = GiveRaw(p, "PT_EssenceOfFire_Raging");
                    extra.m_stack = extra.m_shared.m_maxStackSize;
                    RuneChest.Deposit(vc, p.GetInventory(), extra, extra.m_stack);
                }
                Ac(RuneChest.Count(vc, "PT_EssenceOfFire_Raging") == essStack * 4L,
                    "no limit: " + RuneChest.Count(vc, "PT_EssenceOfFire_Raging"));

                var sigilGift = GiveRaw(p, "PT_SigilOfFire_Smouldering");
                GiveRaw(p, "PT_EssenceOfEikthyr");
                // Stack-all with the chest open must move the sigil and the boss essence into
                // their cells and out of the bag.
                inv.OnStackAll();
                yield return W(0.1f);
                Ac(RuneChest.Count(vc, "PT_SigilOfFire_Smouldering") == 1 && RuneChest.Count(vc, "PT_EssenceOfEikthyr") == 1
                   && !p.GetInventory().ContainsItem(sigilGift),
                    "Place stacks puts a sigil and a boss essence into their cells");

                // With nothing on the cursor, the same left click takes out one full stack.
                RuneChestWindow.Click(CellOf("PT_EssenceOfFire_Raging"), UnityEngine.EventSystems.PointerEventData.InputButton.Left);
                Ac(RuneChest.Count(vc, "PT_EssenceOfFire_Raging") == essStack * 3L
                   && p.GetInventory().GetAllItems().Any(i => i.m_shared.m_name == "PT_EssenceOfFire_Raging" && i.m_stack == essStack),
                    "LMB on the cell withdraws a stack");
                // ToArray takes a copy so items can be removed while iterating; removing them
                // keeps the withdrawn stack out of later counts.
                foreach (var c in p.GetInventory().GetAllItems().Where(i => i.m_shared.m_name == "PT_EssenceOfFire_Raging").ToArray())
                    p.GetInventory().RemoveItem(c);

                var canvas1 = GiveRaw(p, "AxeFlint");
                vc.GetInventory().MoveItemToThis(p.GetInventory(), canvas1);
                // The target is read from cell (0,0), so this relies on the axe landing in the
                // first grid slot.
                var target1 = vc.GetInventory().GetItemAt(0, 0);
                // ForceShift behaves as if Shift were held, which keeps the essence armed after
                // each use so it can be applied twice.
                Identify.ForceShift = true;
                var before1 = RuneChest.Count(vc, "PT_EssenceOfFire_Raging");
                Ac(Identify.ArmFromChest(vc, "PT_EssenceOfFire_Raging"), "RMB arms an essence from its cell");
                Line(string.Format("  target {0} at {1}, open {2}, can {3}, current {4}, msg before '{5}'",
                    target1 != null ? target1.m_dropPrefab?.name : null, (object)target1?.m_gridPos, RuneChest.Open(vc),
                    Identify.CanTargetArmed(target1), inv.m_currentContainer == vc, (object)MessageHud.instance?.m_messageCenterText?.text));
                inv.OnSelectedItem(inv.m_containerGrid, target1, target1.m_gridPos, InventoryGrid.Modifier.Select);
                Line(string.Format("  after the first: armed {0}, count {1}, msg '{2}'",
                    Identify.Armed, RuneChest.Count(vc, "PT_EssenceOfFire_Raging"), (object)MessageHud.instance?.m_messageCenterText?.text));
                // Records whether the essence stayed armed after the first use; the second use
                // must leave it armed as well.
                var stayed = Identify.Armed;
                inv.OnSelectedItem(inv.m_containerGrid, target1, target1.m_gridPos, InventoryGrid.Modifier.Select);
                // Two uses must take exactly two essences from the chest and leave an essence
                // affix on the axe.
                Ac(stayed && Identify.Armed && RuneChest.Count(vc, "PT_EssenceOfFire_Raging") == before1 - 2
                   && LootRoller.EssenceAffix(target1) != null,
                    string.Format("Shift: two essences in a row from the chest ({0} -> {1}), still armed", before1, RuneChest.Count(vc, "PT_EssenceOfFire_Raging")));
                Identify.ForceShift = false; Identify.CancelRune();

                var bagEss = GiveRaw(p, "PT_EssenceOfFire_Raging");
                // With a stack of 3, two uses from the bag must leave 1.
                bagEss.m_stack = 3;
                var bagCanvas = GiveRaw(p, "AxeFlint");
                Identify.ForceShift = true;
                inv.OnRightClickItem(inv.m_playerGrid, bagEss, bagEss.m_gridPos);
                inv.OnSelectedItem(inv.m_playerGrid, bagCanvas, bagCanvas.m_gridPos, InventoryGrid.Modifier.Select);
                inv.OnSelectedItem(inv.m_playerGrid, bagCanvas, bagCanvas.m_gridPos, InventoryGrid.Modifier.Select);
                Ac(Identify.Armed && bagEss.m_stack == 1, "Shift: two essences in a row from the bag, left " + bagEss.m_stack);
                Identify.ForceShift = false; Identify.CancelRune();
                // Empties the chest grid so the sword moved in next becomes the item at (0,0).
                vc.GetInventory().RemoveAll();

                var gear = Give(p, "SwordIron");
                // Gives the sword socket data so the sigil has a socket to go into.
                gear.m_customData["pt.sockets"] = "r";
                vc.GetInventory().MoveItemToThis(p.GetInventory(), gear);
                var target2 = vc.GetInventory().GetItemAt(0, 0);
                Ac(Identify.ArmFromChest(vc, "PT_SigilOfFire_Smouldering"), "RMB arms a sigil from its cell");
                inv.OnSelectedItem(inv.m_containerGrid, target2, target2.m_gridPos, InventoryGrid.Modifier.Select);
                Ac(RuneChest.Count(vc, "PT_SigilOfFire_Smouldering") == 0 && ItemSockets.Contents(target2).Any(k => k == "PT_SigilOfFire_Smouldering"),
                    "the sigil went into the socket: " + string.Join(",", ItemSockets.Contents(target2)));

                // The balance is taken after all the moves above, so the reopen check compares
                // against the current count, not essStack.
                var afterMoves = RuneChest.Count(vc, "PT_EssenceOfFire_Raging");
                inv.Hide();
                yield return W(ArenaBumpsMax);
                inv.Show(vc);
                yield return W(0.4f);
                Ac(RuneChest.Count(vc, "PT_EssenceOfFire_Raging") == afterMoves && RuneChestWindow.Page == RuneChest.Page.Essences,
                    "closing and reopening keeps the balance and the open tab");

                // Fills every other essence cell with a full stack for the screenshot; a kind
                // GiveRaw can't create is skipped.
                foreach (var id in page.Where(id => id != "PT_EssenceOfFire_Raging"))
                {
                    var stock = GiveRaw(p, id);
                    if (stock == null) continue;
                    stock.m_stack = stock.m_shared.m_maxStackSize;
                    RuneChest.Deposit(vc, p.GetInventory(), stock, stock.m_stack);
                }
                RuneChestWindow.TabOf(RuneChest.Page.Essences).GetComponent<UnityEngine.UI.Button>().onClick.Invoke();
                yield return W(1f);
                yield return GbShot("runechest-essences", 0.5f);
                RuneChestWindow.TabOf(RuneChest.Page.Runes).GetComponent<UnityEngine.UI.Button>().onClick.Invoke();
                yield return W(ArenaBumpsMax);
                // Counts only cells that have a kind, which must match the Runes page after
                // switching back.
                var runeCells = UnityEngine.Object.FindObjectsByType<RuneChestWindow.Cell>(UnityEngine.FindObjectsSortMode.None).Count(c => c.Kind != null);
                Ac(runeCells == RuneChest.Slots(RuneChest.Page.Runes).Count(),
                    "the Runes tab shows the rune cells again");
            }
            finally
            {
                // The finally block also runs when the coroutine is disposed early, so Shift, the
                // armed rune, the open window and the spawned vault are always undone.
                Identify.ForceShift = false; Identify.CancelRune();
                inv.Hide();
                if (vault != null)
                {
                    vault.GetComponent<Container>().GetInventory().RemoveAll();
                    // Overwrites the vault's saved chest data before destroying it, so the stored
                    // contents are discarded with the object.
                    vault.GetComponent<ZNetView>().GetZDO().Set("pt.runevault.v1", "");
                    ZNetScene.instance.Destroy(vault);
                }
                Clear(p);
                Rows();
            }
            // Prints OK only when acBad stayed 0, followed by whatever ErrStop returns.
            Line("  runechestess1208: " + (acBad != 0 ? acBad + " FAIL(s)" : "OK") + "; errors: " + ErrStop());
        }
    }
}
