/*
 * Checks, as one coroutine step, that a rune rerolls a hall room item's type within its biome by
 * the catalogue weights, and that stacks and rooms that roll no type are refused. The step first
 * moves the player to the arena and treats every biome's boss as defeated. It then runs the
 * lettered checks in order, from single rerolls and weight statistics to the cursor, the config
 * switch, save and load, tooltips and a vault board. Several steps share the seeded random source,
 * the inventory and the saved config value. The finally block restores every global the body
 * changed, wherever it stopped, before the summary line is printed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx;
using HarmonyLib;
using PassiveTree.Encounters.Halls;
using PassiveTree.Encounters.HallMaps;
using PassiveTree.Gear;
using PassiveTree.UI;
using UnityEngine;
using UnityEngine.SceneManagement;
using UE = UnityEngine.Object;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        // The type of a hall room is its implicit: the rune rerolls it within the room's biome, by the
        // catalogue weights. A boss room only rolls once its boss fell. A stack is refused with a note, and a
        // room that rolls no type is refused and left intact.
        static IEnumerator RoomImplicitStep(Player p)
        {
            // ErrStart pairs with ErrStop in the summary line, so only errors raised during this
            // step are reported.
            ErrStart();
            // Reset so the summary reports OK only when this step's own checks left acBad at zero.
            acBad = 0;
            Clear(p);
            p.SetGodMode(true);
            yield return ToArena(p);
            // The rest of the step works on the local player as it is once the arena move has
            // finished, not on the passed reference.
            p = Player.m_localPlayer;
            PassiveTree.Loot.LootCatalog.Ensure();
            Inventory inv = p.GetInventory();
            string rune = "PT_GreatRuneOfFirstEssence";
            // A stack of count rooms of the prefab in the bag, and the rune used on one of them
            // the way a click in the bag uses it.
            ItemDrop.ItemData Grant(string prefab, int count) => inv.AddItem(prefab, count, 1, 0, p.GetPlayerID(), p.GetPlayerName(), false, false);
            bool UseRune(ItemDrop.ItemData it, out string why) => PassiveTree.Loot.RuneActions.Apply(rune, it, out why, out _, inv);
            // Every biome's boss counts as defeated, so the pools may hold the boss rooms.
            HashSet<string> seed = new HashSet<string>(HallMapDefs.Biomes.Select(b => HallMapDefs.DefeatKeyOf(b)).Where(k => k != null));
            // Installed before any pool is built, so the boss rooms are eligible; the finally
            // block sets it back to null.
            HallMapDefs.TestKeys = seed;
            // Unity's integer Random.Range excludes the maximum, so the name gets a number from
            // 10000 to 99998. The same key is used for the test gate, the session and the server
            // record, and all three are cleared in finally.
            string book = "roomimpl" + UnityEngine.Random.Range(10000, 99999);
            // The config value is saved so it can be restored after step (6) and again in finally,
            // even if the body throws.
            bool gate = Module.Enabled.Value;
            // UnpatchSelf on this instance removes only the patches made under this id, which
            // leaves other Harmony patches in place.
            var hh = new Harmony("pov.selftest.roomimplicit");
            try
            {
                // (1) A room counts as having a rollable implicit, and one rune rerolls its type.
                ItemDrop.ItemData d = Grant("PT_HallRoom_Armory_Forest", 1);
                Ac(Implicits.Rerollable(d) && PassiveTree.Loot.RuneActions.CanTarget(rune, d),
                    "a room counts as having a rollable implicit: the rune targets it");
                RoomDef before = RoomOf(d);
                bool one = UseRune(d, out string why1);
                // Three conditions must hold: the type changed, the biome is still Forest, and the
                // stack is still one item.
                Ac(one && RoomOf(d) != null && RoomOf(d).Type != before.Type && RoomOf(d).Biome == Theme.Forest && d.m_stack == 1,
                    "one rune on one room: " + before.Id + " -> " + RoomOf(d)?.Id + ", ok " + one + " (" + why1 + ")");
                // Reference equality, not equal names, proves the item now points at the new
                // prefab's own shared data object.
                Ac(ReferenceEquals(d.m_shared, ObjectDB.instance.GetItemPrefab(RoomOf(d).Id).GetComponent<ItemDrop>().m_itemData.m_shared),
                    "the item shares its new prefab's data (name, icon, stack size)");

                // (2) 400 rerolls in a row: always another type, always within the same biome.
                System.Random rr = new System.Random(4242);
                // The random source is seeded with 4242 so the runs repeat. It is also reused in
                // steps (3) and (7), so their draws depend on how many came before.
                int bad = 0, other = 0, n = 0;
                ItemDrop.ItemData cur = d;
                for (int i = 0; i < 400; i++)
                {
                    RoomDef was = RoomOf(cur);
                    // Stops at the first refusal, so n stays below 400 and the check after the
                    // loop fails too.
                    if (!RoomImplicit.Reroll(null, cur, rr, out _, out _)) { Ac(false, "a reroll refused at " + was.Id); break; }
                    n++;
                    if (RoomOf(cur).Type == was.Type) bad++;
                    if (RoomOf(cur).Biome != was.Biome) other++;
                }
                Ac(bad == 0 && other == 0 && n == 400,
                    "400 rerolls in a row: same type " + bad + ", other biome " + other);

                // (3) The weights: 20 000 rerolls from the Armory follow the catalogue, the boss room is among
                // them and the Armory never appears; the boss room stays the rarest.
                RoomDef armory = HallMapDefs.Get("PT_HallRoom_Armory_Forest");
                // Each pool entry pairs a candidate room with its catalogue weight. The shares
                // below are each weight divided by the sum of all weights.
                List<(RoomDef item1, float item2)> ap = RoomImplicit.Pool(armory);
                Dictionary<string, int> tally = new Dictionary<string, int>();
                for (int i = 0; i < 20000; i++)
                {
                    // A fresh Armory item is made on every pass, so each draw starts from the
                    // Armory instead of chaining from the previous result.
                    ItemDrop.ItemData one20 = FreshCopy("PT_HallRoom_Armory_Forest");
                    RoomImplicit.Reroll(null, one20, rr, out _, out _);
                    string id = RoomOf(one20).Id;
                    tally[id] = tally.TryGetValue(id, out int cv) ? cv + 1 : 1;
                }
                // Example: with weights 3 and 1 the shares are 0.75 and 0.25, and a tally of 14
                // 800 out of 20 000 gives 0.74, a gap of 0.01.
                float tot = ap.Sum(x => x.item2);
                float off = 0f;
                foreach ((RoomDef r, float w) in ap)
                {
                    float share = w / tot;
                    float rolled = tally.TryGetValue(r.Id, out int cn) ? (float)cn / 20000 : 0f;
                    // Only the largest gap is kept. At 20 000 draws a share near 0.5 has a
                    // standard deviation of about 0.0035, so the 0.015 limit is over four
                    // deviations wide.
                    off = Mathf.Max(off, Mathf.Abs(share - rolled));
                    Line("    " + r.Id + ": want " + share.ToString("0.000") + ", got " + rolled.ToString("0.000"));
                }
                // The Armory must never appear, because a reroll always yields another type.
                Ac(off < 0.015f && ap.Any(x => x.item1.Type == RoomType.BossRoom) && !tally.ContainsKey("PT_HallRoom_Armory_Forest"),
                    20000 + " rolls follow the catalogue weights (largest gap " + off.ToString("0.0000") + "), boss room included, never the Armory");
                float wBoss = ap.First(x => x.item1.Type == RoomType.BossRoom).item2;
                // The inequality is strict, so a boss room whose weight equals the lightest
                // ordinary room fails.
                Ac(wBoss < ap.Where(x => x.item1.Type != RoomType.BossRoom).Min(x => x.item2),
                    "the boss room stays the rarest: weight " + wBoss);

                // Without any defeated boss the pool holds no boss room.
                HallMapDefs.TestKeys = new HashSet<string>();
                // Built with an empty key set, so this pool reflects no defeated boss at all.
                List<(RoomDef item1, float item2)> pg = RoomImplicit.Pool(armory);
                Ac(pg.Count > 0 && pg.All(x => x.item1.Type != RoomType.BossRoom),
                    "no boss room before its boss fell: " + string.Join(AgComma, pg.Select(x => x.item1.TypeKey)));

                // The Meadows' cartographer has nothing to become until Eikthyr falls; afterwards its pool
                // holds the boss room only.
                ItemDrop.ItemData cm = Grant("PT_HallRoom_Cartographer_Meadows", 1);
                Ac(!Implicits.Rerollable(cm),
                    "the Meadows' cartographer has nothing to become before Eikthyr fell (its ordinary rooms have no catalogue row)");
                // The full key set is restored before the same item is tested again.
                HallMapDefs.TestKeys = seed;
                Ac(Implicits.Rerollable(cm) && RoomImplicit.Pool(HallMapDefs.Get("PT_HallRoom_Cartographer_Meadows")).All(x => x.Item1.Type == RoomType.BossRoom),
                    "after Eikthyr the Meadows offer only the boss room");
                inv.RemoveItem(cm);
                // The rooms are copied into a list first, so removing them does not change the
                // collection being walked.
                foreach (ItemDrop.ItemData uq in inv.GetAllItems().Where(HallMapItems.IsRoom).ToList()) inv.RemoveItem(uq);

                // (4) A stack stays a target, but the click gives the note and leaves it intact. A room that
                // rolls no type is refused and left as it was.
                ItemDrop.ItemData stack = Grant("PT_HallRoom_Armory_Forest", 5);
                bool claimed = UseRune(stack, out string why2);
                // The refusal must match the localized note exactly, and the stack must keep its
                // size and room id.
                Ac(!claimed && why2 == L.Id("rune.why.room-stack", "Take one room out of the stack first")
                   && stack.m_stack == 5 && RoomOf(stack).Id == "PT_HallRoom_Armory_Forest",
                    "a stack of 5 is refused with a note, nothing changes: why «" + why2 + "», stack " + stack.m_stack);
                Ac(Implicits.Rerollable(stack),
                    "a stack stays a target: the click gives the note, not a dim cell");
                inv.RemoveItem(stack);
                // Every catalogue room that rolls no type is tried in turn, one at a time, and
                // removed again afterwards.
                foreach (RoomDef offRoom in HallMapDefs.Rooms.Where(r => !r.TypeRolls))
                {
                    ItemDrop.ItemData od = Grant(offRoom.Id, 1);
                    // The prefab name and stack size are recorded so the check can prove the
                    // refused click changed neither.
                    string before5 = od.m_dropPrefab.name;
                    int stack5 = od.m_stack;
                    bool c = UseRune(od, out string why);
                    Ac(!c && od.m_dropPrefab.name == before5 && od.m_stack == stack5 && !Implicits.Rerollable(od),
                        offRoom.Id + " is refused: " + why);
                    inv.RemoveItem(od);
                }

                // No pool holds a room that rolls no type.
                Ac(HallMapDefs.Rooms.Where(r => r.TypeRolls).SelectMany(r => RoomImplicit.Pool(r)).Select(x => x.Item1).Where(r => !r.TypeRolls).ToList().Count == 0,
                    "no pool holds a unique or Hildir's room");

                // (5) A room on the cursor is not targeted; back in the bag it is.
                ItemDrop.ItemData on = Grant("PT_HallRoom_Forge_Forest", 2);
                // The bag must be open before an item can be put on the cursor.
                InventoryGui.instance.Show(null);
                yield return W(0.4f);
                // Puts two of the stack on the cursor. The call with null below clears the cursor,
                // and the same item must become a target again.
                InventoryGui.instance.SetupDragItem(on, inv, 2);
                Ac(!PassiveTree.Loot.RuneActions.CanTarget(rune, on), "a room on the cursor is not targeted");
                InventoryGui.instance.SetupDragItem(null, null, 1);
                Ac(PassiveTree.Loot.RuneActions.CanTarget(rune, on), "back in the bag it is");
                InventoryGui.instance.Hide();
                yield return W(ArenaBumpsMax);

                // (6) The same with the equipment system off.
                Module.Enabled.Value = false;
                // The wait lets the config change take effect before the rune is used.
                yield return W(0.5f);
                ItemDrop.ItemData eq = Grant("PT_HallRoom_Burial_Forest", 1);
                RoomDef eqBefore = RoomOf(eq);
                bool eqC = UseRune(eq, out _);
                Ac(eqC && RoomOf(eq).Type != eqBefore.Type,
                    "the same with the equipment system off: " + eqBefore.TypeKey + " -> " + RoomOf(eq).TypeKey);
                // Restored right away, so the save, tooltip and board steps run with the user's
                // setting.
                Module.Enabled.Value = gate;
                yield return W(0.5f);

                // (7) The rerolled item survives a save and a load.
                Inventory scratch = new Inventory("pt_roomimplicit", null, 8, 4);
                // The scratch inventories are local 8 by 4 grids, so the round trip does not touch
                // the player's bag.
                ItemDrop.ItemData sv = FreshCopy("PT_HallRoom_Forge_Forest");
                RoomImplicit.Reroll(null, sv, rr, out _, out _);
                string svPrefab = sv.m_dropPrefab.name;
                scratch.AddItem(sv);
                ZPackage pk = new ZPackage();
                scratch.Save(pk);
                // Rewinds the package so Load reads from the start; otherwise it would begin
                // reading at the end of the written data.
                pk.SetPos(0);
                Inventory back = new Inventory("pt_roomimplicit2", null, 8, 4);
                back.Load(pk);
                // The loaded item must keep the rerolled prefab, and the room looked up from it
                // must carry the same id.
                Ac(back.GetAllItems().Count == 1 && back.GetAllItems()[0].m_dropPrefab?.name == svPrefab
                   && RoomOf(back.GetAllItems()[0]).Id == svPrefab,
                    "saved and loaded as " + back.GetAllItems().FirstOrDefault()?.m_dropPrefab?.name);

                // (8) The tooltip lists the type among the implicits and the biome in the kind line, with no
                // second line for either below; the vanilla tooltip keeps both, and a unique room shows no type.
                foreach (ItemDrop.ItemData leftover in inv.GetAllItems().Where(HallMapItems.IsRoom).ToList()) inv.RemoveItem(leftover);
                // A Plains Treasury gives a known type and biome, so the expected lines can be
                // built from the same localized names.
                ItemDrop.ItemData ts = Grant("PT_HallRoom_Treasury_Plains", 1);
                List<string> imp = ItemTooltip.ImplicitProbe(ts);
                string typeLine = L.Id("enc.hmap.tip.type", "Room type") + ": " + HallMapItems.TypeName(RoomType.Treasury);
                Ac(imp.Count == 1 && imp[0] == typeLine, "the card lists the type among the implicits: [" + string.Join("; ", imp) + "]");
                string det = ItemTooltip.KindProbeDetails(ts);
                string biomeLine = L.Id("enc.hmap.tip.biome", "Biome") + ": " + HallMapItems.BiomeName(Theme.Plains);
                Ac(det.Contains(biomeLine), "the biome is the base in the kind line: " + det);
                // Rich-text tags are stripped before the prefix test, so a colored type or biome
                // line is still caught.
                Ac(ItemTooltip.UnknownProbe(ts).Select(x => Regex.Replace(x, "<[^>]+>", "")).ToList()
                    .All(x => !x.StartsWith(L.Id("enc.hmap.tip.type", "Room type")) && !x.StartsWith(L.Id("enc.hmap.tip.biome", "Biome"))),
                    "no second type or biome line below");
                // The plain item tooltip is read directly and must still name both the type and
                // the biome.
                string tt = ts.GetTooltip(-1);
                Ac(tt.Contains(HallMapItems.TypeName(RoomType.Treasury)) && tt.Contains(HallMapItems.BiomeName(Theme.Plains)),
                    "a vanilla tooltip keeps both lines");
                Ac(ItemTooltip.ImplicitProbe(Grant("PT_HallRoomU_MarinerTomb", 1)).Count == 0,
                    "a unique room shows no type implicit");

                // (9) The rune has an action line.
                string act = Runes.ActionOf(ObjectDB.instance.GetItemPrefab(rune).GetComponent<ItemDrop>().m_itemData);
                Ac(act != null && act.Length > 0, "the rune's action: " + act);

                // (A) In the open bag, with the tooltip held in place: shots of the room before and after the
                // reroll, and of the rune.
                InventoryGui.instance.Show(null);
                yield return W(1f);

                // The prefix on the tooltip's LateUpdate runs only while sgFreeze is set. The flag
                // is cleared here after the shots, and again in finally.
                InventoryGrid playerG = InventoryGui.instance.m_playerGrid;
                hh.Patch(AccessTools.Method(typeof(UITooltip), "LateUpdate"),
                    prefix: new HarmonyMethod(typeof(SelfTest), nameof(SgFreezeTip)));
                sgFreeze = true;
                ItemDrop.ItemData on2 = Grant(rune, 1);
                yield return SgShow(playerG, ts);
                yield return Shot("room-implicit-before", 0.4f);
                // The reroll happens between the two shots of the same room, so they show the
                // tooltip before and after.
                bool claim2 = UseRune(ts, out string why3);
                yield return W(0.2f);
                yield return SgShow(playerG, ts);
                yield return Shot("room-implicit-after", 0.4f);
                Ac(claim2, "rerolled in the open bag: " + RoomOf(ts).Id);
                yield return SgShow(playerG, on2);
                yield return Shot("room-implicit-rune", 0.4f);
                sgFreeze = false;
                UITooltip.HideTooltip();
                hh.UnpatchSelf();
                InventoryGui.instance.Hide();
                yield return W(ArenaBumpsMax);

                // (B) Through the book of a test vault, unsaved: a rerolled room is placed on the board and
                // leaves the bag.
                PassiveTree.Encounters.HallMaps.HallMapServer.TestGates[book] = new PassiveTree.Encounters.HallMaps.HallMapServer.GateInfo
                { Found = true, Level = 200, Biome = Theme.Ash, Pos = p.transform.position };
                // Keeps the test vault unsaved. The flag is set back to false in finally.
                HallMapClient.NoSave = true;
                // The bag is cleared of rooms first, so the bag count below reflects only the
                // granted room.
                foreach (ItemDrop.ItemData leftover in inv.GetAllItems().Where(HallMapItems.IsRoom).ToList()) inv.RemoveItem(leftover);
                HallMapWindow.Open(book);
                // The step waits up to six seconds for the session to appear.
                yield return Until(() => HallMapWindow.Session != null, 6f);
                yield return W(0.6f);

                BuildSession s = HallMapWindow.Session;
                Ac(s != null, "the book opened");
                // The board part runs only when a session exists.
                if (s != null)
                {
                    (int item1, int item2) cell = HallMapBoard.OpenRoute(s.Board).Skip(1).First();
                    ItemDrop.ItemData g = Grant("PT_HallRoom_Armory_Ash", 1);
                    // The rune is used at most 40 times, stopping at the first room whose type is
                    // not BossRoom.
                    for (int i = 0; i < 40; i++) { UseRune(g, out _); if (RoomOf(g).Type != RoomType.BossRoom) break; }
                    string placedId = g.m_dropPrefab.name;
                    Ac(RoomOf(g).Type != RoomType.BossRoom, "the rerolled room for the board: " + placedId);
                    // A null result means the board accepts the room at that cell; any other value
                    // is shown as the reason.
                    string lift = HallMapBoard.WhyNotPlace(s.Board, cell.item1, cell.item2, RoomOf(g));
                    Ac(lift == null, "the board accepts it: " + lift);
                    // The count before placing lets the check require exactly one fewer
                    // afterwards.
                    int had = Have(p, placedId);
                    HallMapWindow.PlaceFrom(s, inv, g, cell.item1, cell.item2);
                    yield return Settled(p);
                    // The session is read again after placing, and the board is checked on the
                    // current session.
                    s = HallMapWindow.Session;
                    Ac(s.Board.RoomAt(cell.item1, cell.item2) == placedId && Have(p, placedId) == had - 1 && Pend(p) == 0,
                        "placed as " + s.Board.RoomAt(cell.item1, cell.item2) + ", bag " + had + " -> " + Have(p, placedId) + ", pending " + Pend(p));
                    Ac(!inv.GetAllItems().Any(z => z.m_dropPrefab != null && z.m_dropPrefab.name == placedId), "the placed room left the bag");
                }
            }
            finally
            {
                // Runs however the body ended, so the patch, test keys, config value, save flag,
                // vault records and player custom data never outlive the step.
                sgFreeze = false;
                UITooltip.HideTooltip();
                hh.UnpatchSelf();
                HallMapDefs.TestKeys = null;
                Module.Enabled.Value = gate;
                HallMapClient.NoSave = false;
                HallMapWindow.Close();
                HallMapServer.Forget(book, Player.m_localPlayer.GetPlayerID());
                HallMapServer.TestGates.Remove(book);
                HallMapClient.Sessions.Remove(book);
                // Removes the vault keys the board step may have written into the player's custom
                // data.
                Player.m_localPlayer.m_customData.Remove("pt.hmap.txn");
                Player.m_localPlayer.m_customData.Remove("pt.hmap.got");
                Player.m_localPlayer.m_customData.Remove("pt.hmap.gates");
            }
            // The bag is cleared only after the globals above are restored.
            Clear(Player.m_localPlayer);
            Line("  roomimplicit: " + (acBad == 0 ? "OK" : acBad + " FAIL(s)") + "; errors: " + ErrStop());
        }
    }
}
