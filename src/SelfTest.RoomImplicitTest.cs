/*
 * Runs as a coroutine that checks how a rune rerolls the type of a hall-map room item, and how the
 * rerolled item behaves afterwards. It moves the player to the arena and marks every biome's boss
 * as defeated through HallMapDefs.TestKeys. It then checks, in order: one reroll, 400 rerolls in a
 * row, type frequencies against the pool weights, boss gating, refusals, the cursor, the equipment
 * module switched off, a save and load, the tooltip lines, screenshots with the tooltip held
 * still, and placing a rerolled room on a hall-map board. Shared static state changed along the
 * way (TestKeys, the gear module toggle, NoSave, the test gate, the Harmony patch, sgFreeze) is
 * put back in the finally block, and the run ends with one summary line.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using PassiveTree.Encounters;
using PassiveTree.Encounters.HallMaps;
using PassiveTree.Encounters.Halls;
using PassiveTree.Gear;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        #region "room-implicit self-test"
#pragma warning disable CS0162, CS0219, CS0649, CS1998, CS0168, IDE0060

        private static IEnumerator RoomImplicitTest(Player p)
        {
            ErrStart();
            // acBad is reported in the closing line as the number of failures, so it is reset here
            // before any check runs.
            acBad = 0;
            Clear(p);
            p.SetGodMode(true);
            yield return ToArena(p);
            // After ToArena the local player is read again, so later steps act on whichever Player
            // object is local at that point.
            p = Player.m_localPlayer;
            PassiveTree.Loot.LootCatalog.Ensure();
            Inventory inv = p.GetInventory();
            string rune = "PT_GreatRuneOfFirstEssence";
            // DefeatKeyOf is applied to every biome, and biomes that give null are dropped, so the
            // set holds only real boss keys.
            var biomeKeys = new System.Collections.Generic.HashSet<string>(
                PassiveTree.Encounters.HallMaps.HallMapDefs.Biomes.Select(PassiveTree.Encounters.HallMaps.HallMapDefs.DefeatKeyOf).Where(k => k != null));
            PassiveTree.Encounters.HallMaps.HallMapDefs.TestKeys = biomeKeys; // every biome's boss counts as defeated
            // Unity's integer Random.Range excludes its maximum, so the suffix runs from 10000 to
            // 99998; the tag names the temporary gate, session and server records cleared in
            // finally.
            string tag = "roomimpl" + Random.Range(10000, 99999);
            // The module toggle is saved here so that both the equipment-off section and the
            // finally block can restore it.
            bool prev = PassiveTree.Gear.Module.Enabled.Value;
            // UnpatchSelf later removes only the patches registered under this id.
            var harmony = new HarmonyLib.Harmony("pov.selftest.roomimplicit");
            try
            {
                // ----- a room is a target: a rune rerolls its type -----
                ItemDrop.ItemData plan = Give("PT_HallRoom_Armory_Forest");
                Ac(Implicits.Rerollable(plan) && PassiveTree.Loot.RuneActions.CanTarget(rune, plan),
                    "a room counts as having a rollable implicit: the rune targets it");
                // The definition before the reroll is kept so the type can be compared afterwards.
                RoomDef before = Def(plan);
                bool ok = UseRune(plan, out string why);
                // A good reroll changes the type, keeps the Forest biome and leaves the stack at
                // one.
                Ac(ok && Def(plan) != null && Def(plan).Type != before.Type
                        && Def(plan).Biome == PassiveTree.Encounters.Halls.Theme.Forest && plan.m_stack == 1,
                    "one rune on one room: " + before.Id + " -> " + Def(plan)?.Id + ", ok " + ok + " (" + why + ")");
                // This is a reference check, not a value check: after the reroll the item must
                // point at the new prefab's own shared data object.
                Ac(object.ReferenceEquals(plan.m_shared,
                        ObjectDB.instance.GetItemPrefab(Def(plan).Id).GetComponent<ItemDrop>().m_itemData.m_shared),
                    "the item shares its new prefab's data (name, icon, stack size)");

                // ----- rerolled 400 times: never the same type, the biome holds every time -----
                System.Random rnd = new System.Random(4242);
                // The loop counts rerolls that kept the type, rerolls that changed the biome, and
                // rerolls that succeeded; ran stays below 400 if any reroll is refused.
                int same = 0, biomeMoved = 0, ran = 0;
                ItemDrop.ItemData ritem = plan;
                for (int i = 0; i < 400; i++)
                {
                    // Reroll changes ritem in place, so the definition has to be read before each
                    // call to compare the before and after states.
                    var from = Def(ritem);
                    if (!PassiveTree.Encounters.HallMaps.RoomImplicit.Reroll(null, ritem, rnd, out var old, out var oldWhy)) { Ac(false, "a reroll refused at " + from.Id); break; }
                    ran++;
                    if (Def(ritem).Type == from.Type) same++;
                    if (Def(ritem).Biome != from.Biome) biomeMoved++;
                }
                Ac(same == 0 && biomeMoved == 0 && ran == 400, "400 rerolls in a row: same type " + same + ", other biome " + biomeMoved);

                // ----- the measured type frequencies against the catalogue weights -----
                RoomDef armory = PassiveTree.Encounters.HallMaps.HallMapDefs.Get("PT_HallRoom_Armory_Forest");
                var pool = PassiveTree.Encounters.HallMaps.RoomImplicit.Pool(armory);
                var counts = new Dictionary<string, int>();
                for (int i = 0; i < 20000; i++)
                {
                    // Each sample starts from a fresh Armory item, so the counts measure the odds
                    // of a single step from the Armory and not a chain of rerolls.
                    ItemDrop.ItemData it = Make("PT_HallRoom_Armory_Forest");
                    PassiveTree.Encounters.HallMaps.RoomImplicit.Reroll(null, it, rnd, out _, out _);
                    string id = Def(it).Id;
                    counts[id] = counts.TryGetValue(id, out int c) ? c + 1 : 1;
                }
                // Expected share = weight / total; for example, pool weights 3 and 1 would give
                // wants of 0.75 and 0.25.
                float weight = pool.Sum(x => x.weight);
                float worst = 0;
                foreach ((RoomDef r, float w) in pool)
                {
                    float want = w / weight, got = counts.TryGetValue(r.Id, out int c) ? c / 20000f : 0;
                    // With 20000 samples the standard error of a share near 0.5 is about 0.0035,
                    // so the 0.015 limit allows roughly four standard errors.
                    worst = Mathf.Max(worst, Mathf.Abs(want - got));
                    Line("    " + r.Id + ": want " + want.ToString("0.000") + ", got " + got.ToString("0.000"));
                }
                // Three conditions must hold: the frequencies match, the boss room is in the pool
                // while its key is present, and the Armory never rolls into itself.
                Ac(worst < 0.015f && pool.Any(x => x.def.Type == RoomType.BossRoom) && !counts.ContainsKey("PT_HallRoom_Armory_Forest"),
                    "20000 rolls follow the catalogue weights (largest gap " + worst.ToString("0.0000") + "), boss room included, never the Armory");
                // The boss room's weight is compared with the smallest weight among the ordinary
                // rooms.
                float rarest = pool.First(x => x.def.Type == RoomType.BossRoom).weight;
                Ac(rarest < pool.Where(x => x.def.Type != RoomType.BossRoom).Min(x => x.weight), "the boss room stays the rarest: weight " + rarest);

                // ----- gated by the boss, as a pool -----
                PassiveTree.Encounters.HallMaps.HallMapDefs.TestKeys = new System.Collections.Generic.HashSet<string>();
                // With an empty key set no boss counts as fallen, so the pool must still have
                // entries but no boss room.
                var locked = PassiveTree.Encounters.HallMaps.RoomImplicit.Pool(armory);
                Ac(locked.Count > 0 && locked.All(x => x.def.Type != RoomType.BossRoom),
                    "no boss room before its boss fell: " + string.Join(AgComma, locked.Select(x => x.def.TypeKey)));
                ItemDrop.ItemData cart = Give("PT_HallRoom_Cartographer_Meadows");
                Ac(!Implicits.Rerollable(cart),
                    "the Meadows' cartographer has nothing to become before Eikthyr fell (its ordinary rooms have no catalogue row)");
                // The keys are restored here so the Meadows pool can contain the boss room again.
                PassiveTree.Encounters.HallMaps.HallMapDefs.TestKeys = biomeKeys;
                Ac(Implicits.Rerollable(cart) && PassiveTree.Encounters.HallMaps.RoomImplicit.Pool(PassiveTree.Encounters.HallMaps.HallMapDefs.Get("PT_HallRoom_Cartographer_Meadows")).All(x => x.def.Type == RoomType.BossRoom),
                    "after Eikthyr the Meadows offer only the boss room");
                inv.RemoveItem(cart);

                // ----- refused, said why, nothing changed -----
                foreach (ItemDrop.ItemData it in inv.GetAllItems().Where(PassiveTree.Encounters.HallMaps.HallMapItems.IsRoom).ToList()) inv.RemoveItem(it);
                // A stack of five is used to test the rule that a rune acts on one room only.
                ItemDrop.ItemData stack = Give("PT_HallRoom_Armory_Forest", 5);
                ok = UseRune(stack, out why);
                // The refusal reason must equal the localized room-stack note, and both the count
                // and the room id must be unchanged.
                Ac(!ok && why == L.Id("rune.why.room-stack", "Take one room out of the stack first") && stack.m_stack == 5
                        && Def(stack).Id == "PT_HallRoom_Armory_Forest",
                    "a stack of 5 is refused with a note, nothing changes: why «" + why + "», stack " + stack.m_stack);
                Ac(Implicits.Rerollable(stack), "a stack stays a target: the click gives the note, not a dim cell");
                inv.RemoveItem(stack);
                // Every room whose type does not roll is placed in the bag, hit with the rune,
                // checked for an unchanged prefab and stack, and removed again.
                foreach (RoomDef r in PassiveTree.Encounters.HallMaps.HallMapDefs.Rooms.Where(r => !r.TypeRolls))
                {
                    ItemDrop.ItemData u = Give(r.Id);
                    string was = u.m_dropPrefab.name; int n = u.m_stack;
                    ok = UseRune(u, out why);
                    Ac(!ok && u.m_dropPrefab.name == was && u.m_stack == n && !Implicits.Rerollable(u), r.Id + " is refused: " + why);
                    inv.RemoveItem(u);
                }
                // The pools of all rolling rooms are gathered together, and none of their entries
                // may be a room that does not roll.
                Ac(PassiveTree.Encounters.HallMaps.HallMapDefs.Rooms.Where(r => r.TypeRolls).SelectMany(r => PassiveTree.Encounters.HallMaps.RoomImplicit.Pool(r)).Select(x => x.def).Where(r => !r.TypeRolls).ToList().Count == 0,
                    "no pool holds a unique or Hildir's room");

                // ----- a room on the cursor is no target -----
                ItemDrop.ItemData cur = Give("PT_HallRoom_Forge_Forest", 2);
                // The inventory is opened and given time to settle before an item is put on the
                // cursor.
                InventoryGui.instance.Show(null, 1);
                yield return W(0.4f);
                // While the item is held on the cursor it must not be a target; clearing the drag
                // with null puts it back in the bag.
                InventoryGui.instance.SetupDragItem(cur, inv, 2);
                Ac(!PassiveTree.Loot.RuneActions.CanTarget(rune, cur), "a room on the cursor is not targeted");
                InventoryGui.instance.SetupDragItem(null, null, 1);
                Ac(PassiveTree.Loot.RuneActions.CanTarget(rune, cur), "back in the bag it is");
                InventoryGui.instance.Hide();
                yield return W(0.3f);

                // ----- equipment system off: the rune still rerolls -----
                PassiveTree.Gear.Module.Enabled.Value = false;
                yield return W(0.5f);
                ItemDrop.ItemData treas = Give("PT_HallRoom_Burial_Forest");
                RoomDef tb = Def(treas);
                ok = UseRune(treas, out why);
                Ac(ok && Def(treas).Type != tb.Type, "the same with the equipment system off: " + tb.TypeKey + " -> " + Def(treas).TypeKey);
                // The toggle is restored right away; finally restores it again in case an earlier
                // step threw.
                PassiveTree.Gear.Module.Enabled.Value = prev;
                yield return W(0.5f);

                // ----- kept through save and load -----
                Inventory other = new Inventory("pt_roomimplicit", null, 8, 4);
                ItemDrop.ItemData item = Make("PT_HallRoom_Forge_Forest");
                PassiveTree.Encounters.HallMaps.RoomImplicit.Reroll(null, item, rnd, out _, out _);
                // The prefab name after the reroll is the value the loaded copy must match.
                string after = item.m_dropPrefab.name;
                other.AddItem(item);
                ZPackage pkg = new ZPackage();
                other.Save(pkg);
                // The package is rewound to the start before it is read back.
                pkg.SetPos(0);
                Inventory other2 = new Inventory("pt_roomimplicit2", null, 8, 4);
                other2.Load(pkg);
                // The loaded copy needs both its drop prefab name and its resolved definition to
                // match the rerolled room.
                Ac(other2.GetAllItems().Count == 1 && other2.GetAllItems()[0].m_dropPrefab?.name == after
                        && Def(other2.GetAllItems()[0]).Id == after,
                    "saved and loaded as " + other2.GetAllItems().FirstOrDefault()?.m_dropPrefab?.name);

                foreach (ItemDrop.ItemData it in inv.GetAllItems().Where(PassiveTree.Encounters.HallMaps.HallMapItems.IsRoom).ToList()) inv.RemoveItem(it);

                // ----- the tooltip lists the type as an implicit and the biome as the base -----
                ItemDrop.ItemData res = Give("PT_HallRoom_Treasury_Plains");
                // The implicit list must hold exactly one line: the localized room-type line.
                List<string> shown = PassiveTree.UI.ItemTooltip.ImplicitProbe(res);
                string byline = L.Id("enc.hmap.tip.type", "Room type") + ": " + PassiveTree.Encounters.HallMaps.HallMapItems.TypeName(RoomType.Treasury);
                Ac(shown.Count == 1 && shown[0] == byline, "the card lists the type among the implicits: [" + string.Join("; ", shown) + "]");
                string kind = PassiveTree.UI.ItemTooltip.KindProbeDetails(res);
                string bybiome = L.Id("enc.hmap.tip.biome", "Biome") + ": " + PassiveTree.Encounters.HallMaps.HallMapItems.BiomeName(PassiveTree.Encounters.Halls.Theme.Plains);
                Ac(kind.Contains(bybiome), "the biome is the base in the kind line: " + kind);
                // Rich-text tags are stripped before the prefix test, so colour markup cannot hide
                // a duplicate type or biome line.
                Ac(PassiveTree.UI.ItemTooltip.UnknownProbe(res).Select(x => System.Text.RegularExpressions.Regex.Replace(x, "<[^>]+>", "")).ToList()
                            .All(x => !x.StartsWith(L.Id("enc.hmap.tip.type", "Room type")) && !x.StartsWith(L.Id("enc.hmap.tip.biome", "Biome"))),
                    "no second type or biome line below");
                // The tooltip without the custom card must still name both the type and the biome.
                string full = res.GetTooltip(-1);
                Ac(full.Contains(PassiveTree.Encounters.HallMaps.HallMapItems.TypeName(RoomType.Treasury))
                        && full.Contains(PassiveTree.Encounters.HallMaps.HallMapItems.BiomeName(PassiveTree.Encounters.Halls.Theme.Plains)),
                    "a vanilla tooltip keeps both lines");
                Ac(PassiveTree.UI.ItemTooltip.ImplicitProbe(Give("PT_HallRoomU_MarinerTomb")).Count == 0,
                    "a unique room shows no type implicit");

                // ----- in the open bag: the tooltip before and after the reroll, and the rune's own -----
                string act = Runes.ActionOf(ObjectDB.instance.GetItemPrefab(rune).GetComponent<ItemDrop>().m_itemData);
                Ac(act != null && act.Length > 0, "the rune's action: " + act);
                InventoryGui.instance.Show(null, 1);
                yield return W(1f);
                InventoryGui igui = InventoryGui.instance;
                InventoryGrid grid = igui.m_playerGrid;
                // sgFreeze is set right after this prefix is added and cleared before unpatching,
                // both here and in finally.
                harmony.Patch(AccessTools.Method(typeof(UITooltip), "LateUpdate"),
                    prefix: new HarmonyMethod(typeof(SelfTest), nameof(SgFreezeTip)));
                sgFreeze = true;
                ItemDrop.ItemData runeItem = Give(rune);
                // The screenshots before and after the reroll show the same item's tooltip; the
                // third shows the rune's own tooltip.
                yield return SgShow(grid, res);
                yield return Shot("room-implicit-before", 0.4f);
                ok = UseRune(res, out why);
                yield return W(0.2f);
                yield return SgShow(grid, res);
                yield return Shot("room-implicit-after", 0.4f);
                Ac(ok, "rerolled in the open bag: " + Def(res).Id);
                yield return SgShow(grid, runeItem);
                yield return Shot("room-implicit-rune", 0.4f);

                // This is the normal teardown of the tooltip freeze; finally repeats the same
                // steps.
                sgFreeze = false;
                UITooltip.HideTooltip();
                harmony.UnpatchSelf();
                InventoryGui.instance.Hide();
                yield return W(0.3f);

                // ---------- set a gate, open its book, place the rerolled room ----------
                PassiveTree.Encounters.HallMaps.HallMapServer.TestGates[tag] = new PassiveTree.Encounters.HallMaps.HallMapServer.GateInfo
                {
                    Found = true, Level = 200, Biome = PassiveTree.Encounters.Halls.Theme.Ash, Pos = p.transform.position,
                };
                // NoSave is set for the placement section and cleared in finally.
                PassiveTree.Encounters.HallMaps.HallMapClient.NoSave = true;
                foreach (ItemDrop.ItemData it in inv.GetAllItems().Where(PassiveTree.Encounters.HallMaps.HallMapItems.IsRoom).ToList())
                    inv.RemoveItem(it);
                PassiveTree.Encounters.HallMaps.HallMapWindow.Open(tag);
                // Waits until the window's Session appears, with 6 seconds given as the limit,
                // then pauses briefly.
                yield return Until(() => PassiveTree.Encounters.HallMaps.HallMapWindow.Session != null, 6f);
                yield return W(0.6f);
                var s = PassiveTree.Encounters.HallMaps.HallMapWindow.Session;
                Ac(s != null, "the book opened");
                // If the book did not open, the placement section is skipped; the failed check
                // above already records it.
                if (s != null)
                {
                    (int rx, int ry) = PassiveTree.Encounters.HallMaps.HallMapBoard.OpenRoute(s.Board).Skip(1).First();
                    ItemDrop.ItemData roll = Give("PT_HallRoom_Armory_Ash");
                    // reroll until it is neither a boss room nor untyped
                    for (int i = 0; i < 40; i++)
                    {
                        // The rune is used up to 40 times, stopping at the first type that is
                        // neither a boss room nor None; if none comes up, the last roll stands and
                        // the next check reports it.
                        UseRune(roll, out _);
                        if (Def(roll).Type != RoomType.BossRoom && Def(roll).Type != RoomType.None) break;
                    }
                    string moved = roll.m_dropPrefab.name;
                    Ac(Def(roll).Type != RoomType.BossRoom, "the rerolled room for the board: " + moved);
                    // WhyNotPlace returns null when the board accepts the room at that cell.
                    string refusal = PassiveTree.Encounters.HallMaps.HallMapBoard.WhyNotPlace(s.Board, rx, ry, Def(roll));
                    Ac(refusal == null, "the board accepts it: " + refusal);
                    // The count in the bag is taken before placing, so the check can expect
                    // exactly one fewer.
                    int had = Have(p, moved);
                    PassiveTree.Encounters.HallMaps.HallMapWindow.PlaceFrom(s, inv, roll, rx, ry);
                    yield return Settled(p);
                    // The session is read again after placement, because the window may hold a new
                    // Session object.
                    s = PassiveTree.Encounters.HallMaps.HallMapWindow.Session;
                    // The cell must hold the room's prefab name, the bag must have one fewer, and
                    // nothing may be left pending.
                    Ac(s.Board.RoomAt(rx, ry) == moved && Have(p, moved) == had - 1 && Pend(p) == 0,
                        "placed as " + s.Board.RoomAt(rx, ry) + ", bag " + had + " -> " + Have(p, moved) + ", pending " + Pend(p));
                    Ac(!inv.GetAllItems().Any(it => it.m_dropPrefab?.name == moved), "the placed room left the bag");
                }
            }
            finally
            {
                // Runs whether the body finishes or throws, and puts back every static switch and
                // temporary record set above.
                sgFreeze = false;
                UITooltip.HideTooltip();
                harmony.UnpatchSelf();
                PassiveTree.Encounters.HallMaps.HallMapDefs.TestKeys = null;
                PassiveTree.Gear.Module.Enabled.Value = prev;
                PassiveTree.Encounters.HallMaps.HallMapClient.NoSave = false;
                PassiveTree.Encounters.HallMaps.HallMapWindow.Close();
                // The server's record of the test gate for this player is removed along with the
                // gate itself.
                PassiveTree.Encounters.HallMaps.HallMapServer.Forget(tag, Player.m_localPlayer.GetPlayerID());
                PassiveTree.Encounters.HallMaps.HallMapServer.TestGates.Remove(tag);
                PassiveTree.Encounters.HallMaps.HallMapClient.Sessions.Remove(tag);
                // These three custom-data keys on the player are cleared so hall-map state from
                // the test does not stay on the character.
                Player.m_localPlayer.m_customData.Remove("pt.hmap.txn");
                Player.m_localPlayer.m_customData.Remove("pt.hmap.got");
                Player.m_localPlayer.m_customData.Remove("pt.hmap.gates");
            }
            Clear(Player.m_localPlayer);
            // The summary prints OK when acBad is zero, otherwise the failure count, followed by
            // the errors gathered since ErrStart.
            Line("  roomimplicit: " + (acBad == 0 ? "OK" : acBad + " FAIL(s)") + "; errors: " + ErrStop());
        }
#pragma warning restore CS0162, CS0219, CS0649, CS1998, CS0168, IDE0060
        #endregion
    }
}
