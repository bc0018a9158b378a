/*
 * Two coroutine self-tests on the partial SelfTest class. Each is bracketed by ErrStart and
 * ErrStop, counts its failed checks and prints one summary line. The map test buries three chests
 * beside the player, waits for them to spawn, and opens the first one to check its reward and
 * record. It then tries to open that chest again by three routes and breaks the other two chests'
 * records before opening them. The tome test first checks that no cells appear without
 * MagicPlugin. It then fakes the plugin with MagicSlots predicates, equips a tome and an earring,
 * and clears the predicates in a finally block.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Bootstrap;
using HarmonyLib;
using PassiveTree.Encounters;
using PassiveTree.Gear;
using UnityEngine;

namespace PassiveTree
{
    /// <summary>
    /// In-game self-test battery. Each scenario runs inside the real game, in an arena built next to the player,
    /// and asserts against the live state.
    /// </summary>
    public static partial class SelfTest
    {
        /// <summary>
        /// A buried map chest opens without its map and without digging, gives its reward once and marks its
        /// record as opened by this player; a second opening gives nothing, a copy of the map picked up later is
        /// spent, and chests whose record was deleted or never existed still open.
        /// </summary>
        private static IEnumerator TmapOpen1206Step(Player p)
        {
            // State codes this test compares with: chestOpen with the chest's StateNow,
            // recordOpened and recordDeleted with a record's State.
            const int chestOpen = 3, recordOpened = 2, recordDeleted = 8;
            var run = new TmapScene();
            ErrStart();
            acBad = 0;
            Clear(p);
            p.SetGodMode(true);
            yield return ToArena(p);

            // The tag is the tick count as unsigned hex, so runs started at different times get
            // different tags; a tick count of 255 gives "toff", and a negative tick count wraps
            // rather than printing a minus sign.
            run.tag = "to" + ((uint)Environment.TickCount).ToString("x");
            Vector3 pos = p.transform.position;
            Vector3 fwd = Fw(p);
            // Crossing forward with up gives a horizontal vector at right angles to it, so the
            // chests sit 8 m ahead: one centred and one 8 m to each side.
            Vector3 side = Vector3.Cross(fwd, Vector3.up);
            run.made = new List<string>();
            // Put is looked up by name and is later invoked with a null target to write a changed
            // record back.
            var put = AccessTools.Method(typeof(Encounters.TreasureMaps), "Put");

            // run.a is the chest opened normally; left loses its record through a deleted state,
            // and right loses its world key.
            run.a = run.Bury("a", pos + fwd * 8f);
            var left = run.Bury("b", pos + fwd * 8f + side * 8f);
            var right = run.Bury("c", pos + fwd * 8f - side * 8f);
            var chests = new TreasureMapCache[3];
            var recs = new[] { run.a, left, right };

            float waited = 0f;
            // The loop polls for up to 10 s in 0.25 s steps, so at most 40 rounds, and looks up
            // only the chests still missing.
            while (waited < 10f)
            {
                for (int i = 0; i < 3; i++)
                {
                    if (chests[i] == null) chests[i] = TreasureMapCache.Of(recs[i].Id);
                }
                yield return W(0.25f);
                waited += 0.25f;
                if (!chests.Any(x => x == null)) break;
            }
            Ac(chests.All(x => x != null), $"the chests are in the world: {chests.Count(x => x != null)}/3");
            // Every later step indexes all three chests, so the test cleans up and stops if any
            // one is absent.
            if (chests.Any(x => x == null))
            {
                Finish(p, run.made);
                Line("  tmapopen1206: " + (acBad == 0 ? "OK" : acBad + " problem(s)"));
                Line("  errors: " + ErrStop());
                yield break;
            }
            yield return W(1f);

            var chest = chests[0];
            // This is the precondition: the player has no map and the chest is still buried, so a
            // successful open shows it needs neither.
            Ac(!p.GetInventory().GetAllItems().Any(Encounters.TreasureMaps.IsMap) && !chest.Exposed() && chest.Cover() > 0.1f,
                $"the player holds no map and the chest is still under {chest.Cover():0.00} m of earth");
            string hover = chest.GetHoverText();
            Line("  hover: " + hover.Replace("\n", " / "));
            Ac(hover.Contains(L.Id("enc.tmap.open", "Open")), "the hover offers to open it");

            // Interact only starts the opening, so the loop waits up to 20 s for the open state
            // before counting the items.
            bool opened = chest.Interact(p, false, false);
            waited = 0f;
            while (waited < 20f && chest.StateNow != chestOpen) { yield return W(0.25f); waited += 0.25f; }
            int got = ItemsIn(chest);
            Ac(opened && chest.StateNow == chestOpen && got >= 1, $"opened without a map and without digging: its reward came out ({got} items)");
            Ac(Encounters.TreasureMaps.Get(run.a.Id).State == recordOpened && Encounters.TreasureMaps.Get(run.a.Id).By == p.GetPlayerID(), "the map's record is opened by this player");

            // The chest is tried again through Interact directly, then through an Open request,
            // then on the server side as a different player ID; each must refuse.
            bool rpcAgain = chest.Interact(p, false, false);
            // The flag is set true first, so the check after the wait passes only if run.OnOpened
            // has set it false within those 1.5 s.
            run.rpcAgain = true;
            Encounters.TreasureMaps.Open(run.a.Id, chest.GetComponent<ZNetView>().GetZDO().m_uid, (b) => run.OnOpened(b));
            bool otherPlayer = Encounters.TreasureMaps.ServerOpen(run.a.Id, p.GetPlayerID() + 1, ZDOMan.GetSessionID());
            yield return W(1.5f);
            // The chest's item count must still equal the count taken after the first opening.
            Ac(!rpcAgain && !run.rpcAgain && !otherPlayer && ItemsIn(chest) == got, $"a second opening gives nothing: chest {rpcAgain}, request {run.rpcAgain}, another player {otherPlayer}, items {ItemsIn(chest)} (was {got})");

            // A fresh copy of the map is built from the opened record and added, and Fulfil must
            // then remove any map belonging to this run.
            p.GetInventory().AddItem(Encounters.TreasureMaps.ItemFor(Encounters.TreasureMaps.Get(run.a.Id)));
            Encounters.TreasureMaps.Fulfil(p);
            Ac(!p.GetInventory().GetAllItems().Any(run.IsItsMap), "a copy of its map picked up later is spent");

            // A map deleted out from under its chest, and a chest with no record at all, must still open.
            Encounters.TreasureMaps.Record r = Encounters.TreasureMaps.Get(left.Id);
            r.State = recordDeleted;
            put.Invoke(null, new object[] { r });
            // The third chest's ZDO id is saved here, so that chest can be destroyed once the test
            // ends.
            ZDOID delCest = chests[2].GetComponent<ZNetView>().GetZDO().m_uid;
            // This world key is named after the record Id, so removing it leaves the right chest
            // with no record.
            WorldKeys.Remove("pov_tmap_" + right.Id);
            bool openedDeleted = chests[1].Interact(p, false, false);
            bool openedNoRecord = chests[2].Interact(p, false, false);
            waited = 0f;
            // Both chests were asked to open at once, so the loop waits until both reach the open
            // state or 20 s pass.
            while (waited < 20f && (chests[1].StateNow != chestOpen || chests[2].StateNow != chestOpen)) { yield return W(0.25f); waited += 0.25f; }
            Ac(openedDeleted && chests[1].StateNow == chestOpen && ItemsIn(chests[1]) >= 1, $"a deleted map's chest opens and gives its reward ({ItemsIn(chests[1])} items)");
            Ac(openedNoRecord && chests[2].StateNow == chestOpen && ItemsIn(chests[2]) >= 1, $"a chest with no map record opens and gives its reward ({ItemsIn(chests[2])} items)");

            // Made-up chests near the arena drop rewards like any other map chest: leave no trace.
            foreach (TreasureMapCache c in chests) ClearDropsNear(c.LidTop, 8f);
            ZDO zdo = ZDOMan.instance.GetZDO(delCest);
            // Both the ZDO and its scene instance may already be gone, so each is checked for null
            // before destroying.
            if (zdo != null)
            {
                ZNetView destroyed = ZNetScene.instance.FindInstance(zdo);
                if (destroyed != null) ZNetScene.instance.Destroy(destroyed.gameObject);
            }
            Finish(p, run.made);
            yield return W(ArenaBumpsMax);

            // acBad is reset at the start, so zero here means every Ac check in this run passed.
            Line("  tmapopen1206: " + (acBad == 0 ? "OK" : acBad + " problem(s)"));
            Line("  errors: " + ErrStop());
        }

        /// <summary>
        /// Tomes and earrings use the gear layout: one cell each, hidden when no mod provides them; without such
        /// a mod a wishbone keeps the game's utility slot.
        /// </summary>
        private static IEnumerator TomesStep(Player p)
        {
            ErrStart();
            // This test counts its failures in its own Tally, passed by reference to Check,
            // rather than in acBad.
            var a = new Tally();
            a.bad = 0;
            Clear(p);
            Rows(System.Array.Empty<Mod>());
            yield return W(ArenaBumpsMax);

            Inventory inv = p.GetInventory();
            // The plugin is detected by its BepInEx GUID among the loaded plugin infos.
            bool magic = Chainloader.PluginInfos.ContainsKey("blacks7ar.MagicPlugin");
            // Clearing both fakes first stops predicates left over from an earlier run from
            // opening the cells.
            MagicSlots.FakeTome = null;
            MagicSlots.FakeEarring = null;

            // No mod, records installed: nothing offers a tome or an earring, and the wishbone keeps the game's slot.
            if (magic) Line("  MagicPlugin is installed here: the 'no mod' half is skipped");
            else
            {
                ItemDrop.ItemData none = GiveRaw(p, "Wishbone");
                Check(!MagicSlots.HasTome && !MagicSlots.HasEarring && !State.Enabled(p, Slot.Tome) && !State.Enabled(p, Slot.Earring)
                    && State.UtilitySlotFor(none) == Slot.UtilityWishbone,
                    $"without MagicPlugin: tome cell {State.Enabled(p, Slot.Tome)}, earring cell {State.Enabled(p, Slot.Earring)}, the wishbone goes to {State.UtilitySlotFor(none)} (expected False, False, UtilityWishbone)", ref a);
                Clear(p);
            }

            // The saved cells are untouched.
            Vector2i r0 = EquipRows.Pos(inv, Slot.Ring0), r9 = EquipRows.Pos(inv, Slot.Ring9),
                     tome = EquipRows.Pos(inv, Slot.Tome), earring = EquipRows.Pos(inv, Slot.Earring);
            // Eight rows of the inventory width must reach index 62; with width 8 there are 64
            // cells. Tome must sit directly after Ring9 on the same row, and earring directly
            // after tome.
            Check(62 < 8 * inv.m_width && r9.y == tome.y && tome.x == r9.x + 1 && earring.x == tome.x + 1,
                $"saved cells unchanged: Ring0 #48 at {r0}, Ring9 #57 at {r9}, tome #58 at {tome}, earring #59 at {earring}, rows 8x{inv.m_width}", ref a);

            // From here on a Wishbone counts as a tome and a Demister as an earring, as if
            // MagicPlugin supplied them.
            MagicSlots.FakeTome = it => State.Prefab(it) == "Wishbone";
            MagicSlots.FakeEarring = it => State.Prefab(it) == "Demister";
            try
            {
                yield return W(ArenaBumpsMax);

                ItemDrop.ItemData wb = GiveRaw(p, "Wishbone"), dem = GiveRaw(p, "Demister");
                ItemDrop.ItemData sword = GiveRaw(p, "SwordBronze"), belt = GiveRaw(p, "BeltStrength");
                // Each cell must accept only its own kind, and the wishbone must lose its
                // utility-slot and belt roles.
                Check(State.Enabled(p, Slot.Tome) && State.Enabled(p, Slot.Earring)
                    && State.Accepts(Slot.Tome, wb) && !State.Accepts(Slot.Tome, dem) && !State.Accepts(Slot.Tome, sword)
                    && !State.Accepts(Slot.Tome, belt) && State.Accepts(Slot.Earring, dem) && !State.Accepts(Slot.Earring, wb)
                    && !State.Accepts(Slot.UtilityWishbone, wb) && !State.IsBelt(wb),
                    $"with MagicPlugin: cells open {State.Enabled(p, Slot.Tome)}/{State.Enabled(p, Slot.Earring)}; tome cell takes the tome {State.Accepts(Slot.Tome, wb)}, "
                    + $"the earring {State.Accepts(Slot.Tome, dem)}, a sword {State.Accepts(Slot.Tome, sword)}, a belt {State.Accepts(Slot.Tome, belt)}; "
                    + $"earring cell takes the earring {State.Accepts(Slot.Earring, dem)} (expected True/True; True, False, False, False; True)", ref a);

                // A tome and an earring go to their cells, not to the game's utility slot, and the tome's effects count while it is there.
                p.EquipItem(wb, true);
                // These waits let each equip settle before the cells are read.
                yield return W(0.4f);
                p.EquipItem(dem, true);
                yield return W(0.6f);
                Check(Cells.At(p, Slot.Tome) == wb && Cells.At(p, Slot.Earring) == dem && p.m_utilityItem != wb && !(p.m_utilityItem == dem),
                    $"equipped: tome cell {State.Prefab(Cells.At(p, Slot.Tome))}, earring cell {State.Prefab(Cells.At(p, Slot.Earring))}, game's utility slot {State.Prefab(p.m_utilityItem)} (expected Wishbone, Demister, not them)", ref a);

                var eitr = wb.m_shared.m_equipStatusEffect;
                // A tome with no equip status effect passes this check.
                Check(eitr == null || ((Character)p).GetSEMan().HaveStatusEffect(eitr.NameHash()), $"the tome's equip effect {(eitr != null ? eitr.name : AgNone)} is on the character: {eitr == null || ((Character)p).GetSEMan().HaveStatusEffect(eitr.NameHash())}", ref a);
                float off = p.GetEquipmentEitrRegenModifier();
                float old = wb.m_shared.m_eitrRegenModifier;
                // The shared modifier is raised by 0.25 only long enough to read the total, then
                // restored before the check; a difference of 0.25 within 0.001 shows the tome cell
                // counts.
                wb.m_shared.m_eitrRegenModifier = old + 0.25f;
                float on = p.GetEquipmentEitrRegenModifier();
                wb.m_shared.m_eitrRegenModifier = old;
                Check(Mathf.Abs((on - off) - 0.25f) < 0.001f, $"eitr regeneration from the tome cell: +{(on - off):0.###} (expected +0.25)", ref a);

                // Equipping the tome again takes it out of its cell: back to the backpack.
                p.EquipItem(wb, true);
                yield return W(0.4f);
                Check(Cells.At(p, Slot.Tome) == null && inv.ContainsItem(wb) && !EquipRows.InRows(inv, wb), $"equipped again from its cell: tome cell {State.Prefab(Cells.At(p, Slot.Tome))}, in the backpack {inv.ContainsItem(wb) && !EquipRows.InRows(inv, wb)} (expected none, True)", ref a);

                // MagicPlugin gone: both cells close, and their items would go back to the backpack.
                MagicSlots.FakeEarring = null;
                MagicSlots.FakeTome = null;
                // With the real plugin loaded the cells stay open, so closing them is checked only
                // when it is absent.
                if (!magic)
                {
                    // Tick is called directly so the rows react to the removed predicates without
                    // waiting.
                    EquipRows.Tick(p);
                    yield return W(0.5f);
                    Check(!State.Enabled(p, Slot.Earring) && Cells.At(p, Slot.Earring) == null && inv.ContainsItem(dem),
                        $"MagicPlugin gone: earring cell open {State.Enabled(p, Slot.Earring)}, holds {State.Prefab(Cells.At(p, Slot.Earring))}, the earring kept {inv.ContainsItem(dem)} (expected False, none, True)", ref a);
                }
            }
            finally
            {
                // The fakes are cleared again here so they are gone whether the block ends
                // normally or by an exception.
                MagicSlots.FakeEarring = null;
                MagicSlots.FakeTome = null;
            }

            // Clearing the player and calling Rows with no mods again ends the test with the same
            // setup it began with.
            Clear(p);
            Rows(System.Array.Empty<Mod>());
            Line("  tomes: " + (a.bad == 0 ? "OK" : a.bad + " problem(s)"));
            Line("  errors: " + ErrStop());
        }

        // The items a chest has thrown out: the drops lying within 3 m of it.
        private static int ItemsIn(TreasureMapCache chest) =>
            UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None)
                .Count(i => i != null && Vector3.Distance(i.transform.position, chest.transform.position) < 3f);

        // What TmapOpen1206 shares: the run's tag, the records it buried and the chest it opens.
        private sealed class TmapScene
        {
            public string tag;
            public List<string> made;
            public Encounters.TreasureMaps.Record a;
            public bool rpcAgain;

            // A treasure buried at the spot under this run's tag; its id is kept for Finish.
            public Encounters.TreasureMaps.Record Bury(string name, Vector3 at)
            {
                var r = Encounters.TreasureMaps.ServerMakeAt(tag + name, at, new System.Random(), null);
                if (r != null) made.Add(r.Id);
                return r;
            }

            // The answer to the second Open request.
            public void OnOpened(bool ok) => rpcAgain = ok;

            public bool IsItsMap(ItemDrop.ItemData it) => Encounters.TreasureMaps.IsMap(it) && Encounters.TreasureMaps.IdOf(it) == a.Id;
        }
    }
}
