/*
 * Drives the restart stages and the gamepad checks for the hall-map drafting book. MapRestart runs
 * one stage per process. Each stage reads the dictionary the stage before it wrote with RsWrite
 * and compares the reopened session's version, cells, map encoding and bag against it. It then
 * records fresh values and ends either through QuitSaved or through Kill, so rs1 to rs5 must run
 * in that order. MapPad steers the book with PadSim presses: Press waits frames, ToGroup cycles
 * the inventory panes, PadPick sets the bag grid's cursor by reflection, and PadTo walks the
 * book's private selection with the D-pad. ClickCell sends a pointer click to one cell.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HarmonyLib;
using PassiveTree.Encounters.HallMaps;
using PassiveTree.Encounters.Halls;
using UnityEngine;
using UnityEngine.EventSystems;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        /// <summary>The restart stages: a draft with a room owed, the packed map and its runes, and kills before a
        /// world save, each stage checked by the next process against what the last one recorded.</summary>
        static IEnumerator MapRestart(Player p, string stage)
        {
            Line("  -- restart " + stage);
            p.SetGodMode(true);
            // NoSave is set false so this run stores its state, which the later stages read back
            // and compare.
            HallMapClient.NoSave = false;
            // RsGate is registered as a found level-200 Ash gate at a fixed point, the same in
            // every stage, so each process reopens the same gate.
            HallMapServer.TestGates[RsGate] = new HallMapServer.GateInfo
            {
                Found = true, Level = 200, Biome = Theme.Ash, Pos = new Vector3(0f, 30f, 0f),
            };
            // Item prefab names shared by all stages. Bag is always given these same seven names
            // in the same order, so the recorded bag string can be compared across processes.
            const string A = "PT_HallRoom_Armory_Ash", O = "PT_HallRoom_OreHall_Ash", B = "PT_HallRoom_Burial_Ash";
            const string Sp = "PT_RuneOfSpark", We = "PT_RuneOfWeaving", Ja = "PT_RuneOfJarl", As = "PT_RuneOfAscent";
            // Holds what the previous stage stored. rs1 replaces it with a fresh dictionary. Later
            // stages index keys that an earlier stage wrote (ver, cells, bag, route, map), so they
            // rely on the stages having run in order.
            var data = RsRead();
            yield return W(6f);

            if (stage == "rs1")
            {
                // A fresh gate, the boards of the earlier tests forgotten.
                Clear(p);
                // Drops any stored session for this gate and player. If Peek still finds one
                // afterwards, the stage records a failure and does nothing more.
                HallMapServer.Forget(RsGate, p.GetPlayerID());
                yield return W(1f);
                if (HallMapServer.Peek(RsGate, p.GetPlayerID()) != null) Ac(false, "the old session could not be removed");
                else
                {
                    // The three custom-data keys are cleared as well, so leftover entries from
                    // earlier tests cannot skew the counts checked later.
                    foreach (var k in new[] { "pt.hmap.txn", "pt.hmap.got", "pt.hmap.gates" })
                        p.m_customData.Remove(k);
                    yield return iwc();
                    var s = HallMapWindow.Session;
                    if (s == null) Ac(false, "no book");
                    else
                    {
                        // Skip(1) leaves out the route's first entry. Each remaining entry is a
                        // (column, row) pair read as Item1 and Item2.
                        var route = HallMapBoard.OpenRoute(s.Board).Skip(1).ToList();
                        // route.Count + 3 Armory rooms are given. With a six-cell route that is 9,
                        // of which the loop below places 5 (every cell but the last), leaving
                        // spares for rs2.
                        p.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab(A), route.Count + 3);
                        p.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab(O), 1);
                        p.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab(B), 1);
                        foreach (var n in new[] { Sp, We, Ja, As }) p.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab(n), 1);
                        Line("    given: " + Bag(p, A, O, B, Sp, We, Ja, As));
                        // Fills every route cell but the last, waiting on Settled after each
                        // placement before the next one.
                        for (int k = 0; k < route.Count - 1; k++)
                        {
                            HallMapWindow.PlaceFrom(HallMapWindow.Session, p.GetInventory(), One(p, A), route[k].Item1, route[k].Item2);
                            yield return Settled(p);
                        }
                        // Clubs are added until no empty slot is left, at most 64 of them, so the
                        // bag is full.
                        for (int k = 0; k < 64 && p.GetInventory().HaveEmptySlot(); k++) Give(p, "Club");
                        // Armory stacks are raised to their maximum, so a returned Armory room
                        // cannot merge into an existing stack either. Taking a room off then has
                        // nowhere to go.
                        foreach (ItemDrop.ItemData it in p.GetInventory().GetAllItems())
                            if (it.m_dropPrefab?.name == A) it.m_stack = it.m_shared.m_maxStackSize;
                        // route[Count - 2] is the last cell the loop placed. Taking it off into
                        // the full bag should leave exactly one room owed, which the check below
                        // expects.
                        var goal = route[route.Count - 2];
                        HallMapWindow.TakeOff(HallMapWindow.Session, goal.Item1, goal.Item2);
                        yield return Settled(p);
                        yield return W(1f);
                        s = HallMapWindow.Session;
                        Ac(s.Owing.Count == 1 && HallMapClient.Waiting(s) == 1, $"a draft of {s.Board.Cells.Count} rooms, one taken off into a full bag: owed {s.Owing.Count}");
                        // The record for rs2: the session version, every cell as column,row,room
                        // joined by semicolons, the bag string, and the route as column,row pairs
                        // joined by semicolons.
                        data = new Dictionary<string, string>
                        {
                            ["ver"] = s.Version.ToString(),
                            ["cells"] = string.Join(";", s.Board.Cells.Select(x => x.C + "," + x.R + "," + x.Room)),
                            ["bag"] = Bag(p, A, O, B, Sp, We, Ja, As),
                            ["route"] = string.Join(";", route.Select(x => x.Item1 + "," + x.Item2)),
                        };
                        RsWrite(data);
                        HallMapWindow.Close();
                        Line($"    recorded: v{data["ver"]}, bag {data["bag"]}, owed {s.Owing.Count}, txn {CD(p, "pt.hmap.txn")}, got {CD(p, "pt.hmap.got")}");
                        Line("  hallmaps " + stage + ": " + (acBad == 0 ? "OK" : acBad + " problem(s)"));
                        // The stage ends through QuitSaved. rs2 expects the owed room and this
                        // exact record to still hold in the next process.
                        yield return QuitSaved();
                    }
                }
            }
            else if (stage == "rs2")
            {
                // Logs the bag and the three custom-data keys as they are at login, before the
                // book is reopened.
                Line("    on login: bag " + Bag(p, A, O, B, Sp, We, Ja, As) + ", txn " + CD(p, "pt.hmap.txn") + ", got " + CD(p, "pt.hmap.got") + ", gates " + CD(p, "pt.hmap.gates"));
                yield return iwc();
                var s = HallMapWindow.Session;
                if (s == null) Ac(false, "no book");
                else
                {
                    Line($"    session: v{s.Version} (recorded {(data.TryGetValue("ver", out var v) ? v : "")}), cells {s.Board.Cells.Count}, owed {s.Owing.Count}, bag now {Bag(p, A, O, B, Sp, We, Ja, As)} (recorded {(data.TryGetValue("bag", out var b) ? b : "")})");
                    // The draft must come back unchanged: Draft phase, the same version, an
                    // identical cell string, one room still owed and the same bag string.
                    Ac(s.Phase == MapPhase.Draft && s.Version.ToString() == data["ver"]
                        && string.Join(";", s.Board.Cells.Select(x => x.C + "," + x.R + "," + x.Room)) == data["cells"]
                        && s.Owing.Count == 1 && Bag(p, A, O, B, Sp, We, Ja, As) == data["bag"],
                        $"after a restart: the same draft v{s.Version} ({s.Board.Cells.Count} rooms), the room still owed, the bag unchanged");
                    // Room in the bag again: the owed room is resent twice and must arrive once.
                    foreach (ItemDrop.ItemData it in p.GetInventory().GetAllItems().Where(z => z.m_dropPrefab?.name == "Club").ToList())
                        p.GetInventory().RemoveItem(it);
                    // With the Clubs gone, slots are free. Armory stacks are cut to 5, so the owed
                    // room can land and runes0 is a small, exact base.
                    foreach (ItemDrop.ItemData it in p.GetInventory().GetAllItems())
                        if (it.m_dropPrefab?.name == A) it.m_stack = 5;
                    // runes0 counts Armory rooms here. One delivery makes the count runes0 + 1; a
                    // second delivery would make it runes0 + 2 and fail the check.
                    int runes0 = Have(p, A);
                    // The owed room is resent twice, with two seconds after each. The check passes
                    // only if the second resend adds nothing and Owing ends empty.
                    HallMapClient.Resend();
                    yield return W(2f);
                    HallMapClient.Resend();
                    yield return W(2f);
                    Ac(Have(p, A) == runes0 + 1 && HallMapWindow.Session.Owing.Count == 0,
                        $"room in the bag: the owed room arrives once ({runes0} -> {Have(p, A)})");
                    // Parses the recorded route back into (column, row) tuples. This relies on the
                    // column,row;column,row form written in rs1.
                    var route = data["route"].Split(';').Select(x => { var t = x.Split(','); return (int.Parse(t[0]), int.Parse(t[1])); }).ToList();
                    // Only route cells that are still empty get a room. After rs1 these are the
                    // cell taken off and the route's last cell.
                    foreach (var c in route)
                        if (HallMapWindow.Session.Board.RoomAt(c.Item1, c.Item2) == null)
                        {
                            HallMapWindow.PlaceFrom(HallMapWindow.Session, p.GetInventory(), One(p, A), c.Item1, c.Item2);
                            yield return Settled(p);
                        }
                    // One Ore Hall room and one Burial room go on open cells chosen by FreeOpen.
                    foreach (var n in new[] { O, B })
                    {
                        var cell = FreeOpen(HallMapWindow.Session.Board);
                        HallMapWindow.PlaceFrom(HallMapWindow.Session, p.GetInventory(), One(p, n), cell.Item1, cell.Item2);
                        yield return Settled(p);
                    }
                    yield return PutTop(p, "PT_HallRoom_BossRoom_Ash");
                    // SaveRequests is sampled before Pack. Exactly one more request must follow,
                    // so packing leads to a single world save request.
                    var saves0 = HallMapServer.SaveRequests;
                    float worst = 0f;
                    HallMapWindow.Pack();
                    // Waits up to 40 frames for the Map phase, keeping the longest unscaled frame
                    // time. For example, a 0.05 s frame is reported as 50 ms.
                    for (int k = 0; k < 40 && HallMapWindow.Session?.Phase != MapPhase.Map; k++)
                    {
                        yield return null;
                        worst = Mathf.Max(worst, Time.unscaledDeltaTime);
                    }
                    // Twenty more frames still feed worst, so a slow frame just after the phase
                    // change is also counted.
                    for (int k = 0; k < 20; k++) { yield return null; worst = Mathf.Max(worst, Time.unscaledDeltaTime); }
                    Ac(HallMapWindow.Session.Phase == MapPhase.Map && HallMapServer.SaveRequests == saves0 + 1,
                        $"packed; the server saved the world at once (next frame, «Sealing the map...» on screen): the worst frame around it {worst * 1000f:0} ms");
                    // Spark and then Weaving are applied; Jarl and Ascent stay in the bag for rs3
                    // and rs4. A missing rune is only logged and skipped, which makes the
                    // two-affix check below fail.
                    string[] order = { Sp, We };
                    for (int k = 0; k < order.Length; k++)
                    {
                        var n = order[k];
                        var inv = One(p, n);
                        if (inv == null) { Line("    no " + n + " in the bag"); continue; }
                        HallMapWindow.ApplyRune(HallMapWindow.Session, p.GetInventory(), inv);
                        yield return Settled(p);
                        Line("    " + n + ": " + HallMapClient.LastWhy);
                    }
                    s = HallMapWindow.Session;
                    Ac(s.Map.Affixes.Count == 2, "two runes on the pinned map");
                    // The encoded map, version and bag are recorded for rs3, which must find them
                    // identical after the restart.
                    data["map"] = s.Map.Encode();
                    data["ver"] = s.Version.ToString();
                    data["bag"] = Bag(p, A, O, B, Sp, We, Ja, As);
                    RsWrite(data);
                    HallMapWindow.Close();
                    Line("  hallmaps " + stage + ": " + (acBad == 0 ? "OK" : acBad + " problem(s)"));
                    yield return QuitSaved();
                }
            }
            else if (stage == "rs3")
            {
                yield return iwc();
                var s = HallMapWindow.Session;
                if (s == null) Ac(false, "no book");
                else
                {
                    // Besides the recorded values, TestMapShown must be true, so the pinned map
                    // must also be on screen.
                    Ac(s.Phase == MapPhase.Map && s.Map.Encode() == data["map"] && s.Version.ToString() == data["ver"]
                        && Bag(p, A, O, B, Sp, We, Ja, As) == data["bag"] && HallMapWindow.TestMapShown,
                        "after a restart: the same pinned map and affixes, the same version, no rune spent twice");
                    // After a saved world, both Receipts and Unapplied must be zero for this
                    // player.
                    Ac(HallMapClient.Receipts(p) == 0 && HallMapClient.Unapplied(p) == 0,
                        $"the saved world settled every receipt ({HallMapClient.Receipts(p)} left)");
                    // A rune spent while its answer is held back, then the process is killed before a world save.
                    HallMapClient.TestHold = true;
                    // Spend runs while TestHold is set, so the Jarl rune's answer is held back.
                    // The flag is cleared right after, so only this one call is affected.
                    HallMapClient.Spend(p.GetInventory(), One(p, Ja), RsGate, HallMapServer.Op.Rune, s.Version, 0, 0, null);
                    HallMapClient.TestHold = false;
                    // The bag is recorded with Jarl already gone, so rs5 can compare against it
                    // once rs4 has rewritten it.
                    data["bag"] = Bag(p, A, O, B, Sp, We, Ja, As);
                    RsWrite(data);
                    // Unapplied at 1 and Jarl at 0 show that the rune left the bag while its
                    // transaction is still waiting.
                    Ac(HallMapClient.Unapplied(p) == 1 && Have(p, Ja) == 0, "the Jarl rune left the bag, its txn waits (character saved)");
                    yield return W(2f);
                    Kill(); // no world save: the Jarl txn is ahead of the world file
                }
            }
            else if (stage == "rs4")
            {
                yield return iwc();
                yield return W(3f); // the login and its saves
                var s = HallMapWindow.Session;
                if (s == null) Ac(false, "no book");
                else
                {
                    // Three affixes mean the waiting Jarl transaction was applied exactly once at
                    // login, and Unapplied must be back to zero.
                    Ac(s.Map.Affixes.Count == 3 && Have(p, Ja) == 0 && HallMapClient.Unapplied(p) == 0,
                        $"after the kill: the waiting Jarl txn applied once on login ({s.Map.Affixes.Count} affixes, Jarl in bag {Have(p, Ja)})");
                    // Ascent is applied the normal way. At least one receipt must remain
                    // afterwards, because the Kill below comes before any world save.
                    HallMapWindow.ApplyRune(HallMapWindow.Session, p.GetInventory(), One(p, As));
                    yield return Settled(p);
                    yield return W(0.5f);
                    s = HallMapWindow.Session;
                    Ac(s.Map.Affixes.Count == 4 && Have(p, As) == 0 && HallMapClient.Receipts(p) >= 1,
                        $"Ascent applied by the server ({s.Map.Affixes.Count} affixes); the client keeps its receipts until a world save ({HallMapClient.Receipts(p)})");
                    // map and bag are rewritten with the fourth affix, and rs5 must find exactly
                    // this map.
                    data["map"] = s.Map.Encode();
                    data["bag"] = Bag(p, A, O, B, Sp, We, Ja, As);
                    RsWrite(data);
                    yield return W(2f);
                    Kill(); // no save: Ascent's receipt is ahead of the world file
                }
            }
            else if (stage == "rs5")
            {
                yield return iwc();
                yield return W(4f); // the login receipts
                var s = HallMapWindow.Session;
                if (s == null) Ac(false, "no book");
                else
                {
                    HallMapServer.Peek(RsGate, p.GetPlayerID());
                    // The map encoding and the bag must equal what rs4 recorded, with nothing left
                    // unapplied. When the encodings differ, the message prints both.
                    Ac(s.Map.Encode() == data["map"] && Bag(p, A, O, B, Sp, We, Ja, As) == data["bag"]
                        && HallMapClient.Unapplied(p) == 0,
                        $"a kill before the world save: the rolled-back server got the receipts on login and holds the same map again ({s.Map.Affixes.Count} affixes; {(s.Map.Encode() == data["map"] ? "identical" : "DIFFERENT: " + s.Map.Encode() + " vs " + data["map"])}), no rune spent twice");
                    // A world save, then the book is closed and reopened, so the receipt count is
                    // read after the save has happened.
                    ZNet.instance.Save(true, false, false);
                    yield return W(2f);
                    HallMapWindow.Close();
                    HallMapWindow.Open(RsGate);
                    yield return W(2f);
                    Ac(HallMapClient.Receipts(p) == 0, $"after a world save the receipts are settled ({HallMapClient.Receipts(p)})");
                    HallMapWindow.Close();
                    // Cleanup: the gate's session, the three custom-data keys and RsFile are
                    // removed so a later rs1 starts fresh. A failed delete is ignored.
                    HallMapServer.Forget(RsGate, p.GetPlayerID());
                    foreach (var k in new[] { "pt.hmap.txn", "pt.hmap.got", "pt.hmap.gates" })
                        p.m_customData.Remove(k);
                    try { File.Delete(RsFile); } catch { }
                }
            }
        }

        /// <summary>
        /// Presses a simulated pad button, then yields three frames before returning so the next
        /// step runs after the press.
        /// </summary>
        static IEnumerator Press(string b)
        {
            PadSim.Press(b);
            yield return null; yield return null; yield return null;
        }

        /// <summary>
        /// True when the active UI group's transform is the crafting panel, where the book is
        /// shown. The bounds test covers a negative ActiveGroup or one past the end of m_uiGroups.
        /// </summary>
        static bool CraftGroup()
        {
            var gui = InventoryGui.instance;
            int g = gui.ActiveGroup;
            return g >= 0 && g < gui.m_uiGroups.Length && gui.m_uiGroups[g].transform == gui.m_crafting;
        }

        /// <summary>
        /// Presses right tab until the crafting group is active, or left tab until group 1, the bag
        /// grid, is active. It stops after 8 presses without failing, which leaves the caller's
        /// checks to catch a pane that was never reached.
        /// </summary>
        static IEnumerator ToGroup(bool craft)
        {
            var gui = InventoryGui.instance;
            for (int i = 0; i < 8 && (craft ? !CraftGroup() : gui.ActiveGroup != 1); i++)
                yield return Press(craft ? "JoyTabRight" : "JoyTabLeft");
        }

        static IEnumerator PadPick(ItemDrop.ItemData it)
        {
            // To the bag grid with the triggers, then the grid's cursor set on the item.
            var gui = InventoryGui.instance;
            yield return ToGroup(false);
            // The grid's private m_selected is set by reflection to the item's grid position, so
            // the next A press acts on that item.
            AccessTools.Field(typeof(InventoryGrid), "m_selected").SetValue(gui.m_playerGrid, it.m_gridPos);
        }

        /// <summary>
        /// Each step reads HallMapWindow's private static sel tuple and presses one D-pad direction
        /// toward (c, r): columns first, then rows, with Up raising the row. For example, from
        /// (1,1) to (3,0) it presses Right, Right, Down. It gives up after 20 steps without
        /// reporting a failure.
        /// </summary>
        static IEnumerator PadTo(int c, int r)
        {
            for (int guard = 0; guard < 20; guard++)
            {
                var (cc, rr) = ((int, int))AccessTools.Field(typeof(HallMapWindow), "sel").GetValue(null);
                if (cc == c && rr == r) yield break;
                yield return Press(cc < c ? "JoyDPadRight" : cc > c ? "JoyDPadLeft" : rr < r ? "JoyDPadUp" : "JoyDPadDown");
            }
        }

        static IEnumerator MapPad(Player p, string g)
        {
            Line("  -- controller");
            // The gate keyed by g is a found level-200 Ash gate at the player's own position.
            HallMapServer.TestGates[g] = new HallMapServer.GateInfo { Found = true, Level = 200, Biome = Theme.Ash, Pos = p.transform.position };
            var gui = InventoryGui.instance;
            HallMapWindow.Open(g);
            yield return Until(() => HallMapWindow.Session != null && HallMapWindow.Session.Gate == g, 6f);
            yield return W(0.6f);
            var s = HallMapWindow.Session;
            if (s == null) { Ac(false, "no book"); yield break; }
            var route = HallMapBoard.OpenRoute(s.Board).Skip(1).ToList();
            const string A = "PT_HallRoom_Armory_Ash", T = "PT_HallRoom_Treasury_Ash";
            // route.Count + 2 Armory rooms cover the later loop over every route cell with two to
            // spare. The two Treasury rooms serve the replace and take-off steps.
            p.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab(A), route.Count + 2);
            p.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab(T), 2);
            // PadSim.On is set only around the pad-driven steps. It is turned off for the scripted
            // placements and again after the launch.
            PadSim.On = true;
            // A on a room in the bag picks it up: the game's own «Use» under a pad.
            yield return PadPick(One(p, A));
            yield return Press("JoyButtonA");
            Ac(gui.m_dragItem != null && gui.m_dragItem.m_dropPrefab.name == A, "A on a room in the bag picks it up (the game's own gamepad path)");
            // To the book, the cell steered with the D-pad, A puts the room down there.
            yield return ToGroup(true);
            Ac(CraftGroup(), "RB switches to the book");
            // runes0 counts Armory rooms here; the pad placement must lower it by exactly one.
            int runes0 = Have(p, A);
            yield return PadTo(route[0].Item1, route[0].Item2);
            yield return Press("JoyButtonA");
            yield return Settled(p);
            Ac(HallMapWindow.Session.Board.RoomAt(route[0].Item1, route[0].Item2) == A && Have(p, A) == runes0 - 1, "D-pad to the cell, A: the room is placed");
            if (gui.m_dragItem != null) gui.SetupDragItem(null, null, 1); // the drag A left under the cursor
            // A room over a taken cell: A again replaces it, and the old room goes back to the bag.
            yield return PadPick(One(p, T));
            yield return Press("JoyButtonA");
            Ac(gui.m_dragItem != null && gui.m_dragItem.m_dropPrefab.name == T, $"back in the bag (LB), A picks up another room ({gui.m_dragItem?.m_dropPrefab?.name}, group {gui.ActiveGroup})");
            yield return ToGroup(true);
            yield return PadTo(route[0].Item1, route[0].Item2);
            yield return Press("JoyButtonA");
            yield return Settled(p);
            yield return W(1f); // the old room's return to the bag
            // After the replace, route[0] must hold the Treasury room and the Armory count must be
            // back to runes0.
            Ac(HallMapWindow.Session.Board.RoomAt(route[0].Item1, route[0].Item2) == T && Have(p, A) == runes0, $"A with another room on a taken cell replaces it, the old room comes back (cell {HallMapWindow.Session.Board.RoomAt(route[0].Item1, route[0].Item2)}, A {Have(p, A)}/{runes0}, group {gui.ActiveGroup})");
            if (gui.m_dragItem != null) gui.SetupDragItem(null, null, 1);
            // room0 is the Treasury count before the take-off, which must raise it by one.
            int room0 = Have(p, T);
            yield return Press("JoyButtonA");   // A with nothing in hand: the room taken off the cell
            yield return Settled(p);
            yield return W(1f); // the bag's return
            Ac(HallMapWindow.Session.Board.RoomAt(route[0].Item1, route[0].Item2) == null && Have(p, T) == room0 + 1 && HallMapWindow.IsOpen,
                "A with nothing in hand takes the room off, back to the bag");
            // Pad off for the scripted part. The book is reopened if no session survived the pad
            // steps.
            PadSim.On = false;
            yield return W(0.5f);
            Line($"    after X: book open {HallMapWindow.IsOpen}, inventory {InventoryGui.IsVisible()}, session {HallMapWindow.Session != null}, popup {UnifiedPopup.IsVisible()}");
            if (HallMapWindow.Session == null)
            {
                HallMapWindow.Open(g);
                yield return Until(() => HallMapWindow.Session != null, 5f);
            }
            // Places Armory rooms on every route cell, including route[0], which is empty again.
            // It records a failure and stops if the bag runs out.
            for (int i = 0; i < route.Count; i++)
            {
                var inv = One(p, A);
                if (inv == null) { Ac(false, "no room left to place"); yield break; }
                HallMapWindow.PlaceFrom(HallMapWindow.Session, p.GetInventory(), inv, route[i].Item1, route[i].Item2);
                yield return Settled(p);
            }
            yield return PutTop(p, "PT_HallRoom_BossRoom_Ash");
            // X is the game's craft key, pressing «Pack the map»; A confirms the game's popup.
            PadSim.On = true;
            yield return ToGroup(true);
            yield return Press("JoyButtonX");
            // Waits ArenaBumpsMax seconds before reading whether the game's popup is showing.
            yield return W(ArenaBumpsMax);
            bool popup = UnifiedPopup.IsVisible();
            yield return Press("JoyButtonA");
            yield return Until(() => HallMapWindow.Session?.Phase == MapPhase.Map, 5f);
            if (HallMapWindow.Session == null) { Ac(false, "the book closed (inventory " + InventoryGui.IsVisible() + ")"); yield break; }
            Ac(popup && HallMapWindow.Session.Phase == MapPhase.Map, $"X (the craft key) presses «Pack the map», A confirms the game's popup (popup {popup}, phase {HallMapWindow.Session.Phase})");
            if (UnifiedPopup.IsVisible()) UnifiedPopup.Pop(); // a popup left open would swallow the next presses
            // A rune on the cursor lands on the pinned map.
            p.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("PT_RuneOfSpark"), 1);
            yield return PadPick(One(p, "PT_RuneOfSpark"));
            yield return Press("JoyButtonX");
            // Identify.ArmedItem being set is taken as the rune sitting on the cursor.
            Ac(Identify.ArmedItem != null, "X on the rune puts it on the cursor");
            yield return ToGroup(true);
            yield return Press("JoyButtonA");
            yield return Settled(p);
            Ac(HallMapWindow.Session.Map.Affixes.Count == 1 && Have(p, "PT_RuneOfSpark") == 0, "A on the book applies it to the pinned map");
            // The launch, with the server's launch stubbed so no gate spot is needed.
            int calls = 0;
            HallMapApi.ServerLaunch = (map, party, done) => { calls++; done(true, "padrun"); };
            yield return Press("JoyButtonX");
            yield return W(1.5f);
            Ac(calls == 1 && HallMapWindow.Session.Phase == MapPhase.Running, $"X presses «Launch the dungeon» ({calls} launch, phase {HallMapWindow.Session.Phase})");
            PadSim.On = false;
            HallMapWindow.Close();
        }

        /// <summary>
        /// Sends a simulated click of button b to one book cell. ExecuteEvents.Execute targets only
        /// the cell's own GameObject and does not bubble to its parents.
        /// </summary>
        static void ClickCell(HallMapWindow.Cell cell, PointerEventData.InputButton b)
        {
            // Through the event system, to all IPointerClickHandler receivers on the object.
            var e = new PointerEventData(EventSystem.current) { button = b };
            ExecuteEvents.Execute(cell.gameObject, e, ExecuteEvents.pointerClickHandler);
        }
    }
}
