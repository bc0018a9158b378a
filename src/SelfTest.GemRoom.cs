/*
 * Checks the gemcutter treasure room from end to end, then tears down what it built. The first
 * half uses no live run: the per-biome items, tooltip, icon, catalogue rows, merchant levels,
 * currency drops, rune reroll, treasure-map kind and map-chest contents are each checked by one Ac
 * call. The second half puts the Forest room on a demo board, launches and enters that map, and
 * opens the room's chests for skill gems. The Gb helpers share GbClear as both a probe radius and
 * a spacing, and build boards, foes and clear standing room for other steps.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using PassiveTree.Gems;
using PassiveTree.UI;
using PassiveTree.Loot;
using PassiveTree.Encounters;
using PassiveTree.Encounters.HallMaps;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        // The gemcutter's room: its item, its drops, its map and its chests.
        static IEnumerator GemRoomStep(Player p)
        {
            ErrStart();
            // Reset so the summary in the finally block counts only this step's failed checks.
            acBad = 0;
            Clear(p);
            p.SetGodMode(true);
            yield return ToArena(p);
            HmPurgeMine(p);
            // The local player is read again after the arena move; every later check uses this
            // reference.
            p = Player.m_localPlayer;
            LootCatalog.Ensure();

            var rooms = HallMapDefs.Rooms.Where(d => d.Type == RoomType.Gemcutter).ToList();
            // The finally block runs on every exit: an exception, the yield breaks below, or the
            // normal end.
            try
            {
                // Expects one room per biome, each with an id built from its biome and a
                // registered item prefab; only the first two names are printed.
                Ac(rooms.Count == HallMapDefs.Biomes.Length
                   && rooms.All(d => d.Id == "PT_HallRoom_Gemcutter_" + d.Biome
                                     && ObjectDB.instance.GetItemPrefab(d.Id) != null),
                   "a room item for each of the " + HallMapDefs.Biomes.Length + " biomes: "
                   + rooms.Count + " (" + string.Join(", ", rooms.Take(2).Select(HallMapItems.Name)) + " ...)");

                var forest = HallMapDefs.Get("PT_HallRoom_Gemcutter_Forest");
                Ac(Item(forest.Id).GetTooltip(-1).Contains(HallMapItems.Gives(RoomType.Gemcutter))
                   && HallMapItems.Name(forest).Contains(HallMapItems.TypeName(RoomType.Gemcutter))
                   && !HallMapItems.Name(forest).StartsWith("enc."),
                   "the tooltip names what it gives: «" + HallMapItems.Name(forest)
                   + "» - " + HallMapItems.Gives(RoomType.Gemcutter));
                Ac(HallMapItems.ImplicitLine(Item(forest.Id))?.Contains(HallMapItems.TypeName(RoomType.Gemcutter)) == true,
                   "the implicit line: " + HallMapItems.ImplicitLine(Item(forest.Id)));
                var icon = Item(forest.Id).GetIcon();
                Ac(icon != null && icon.texture != null && icon.texture.width == 64
                   && HallMapItems.SignLayer(forest) == "sign-gems"
                   && !HallMapItems.MissingLayers().Contains("sign-gems")
                   && HallMapItems.Layer("sign-gems") != null,
                   "its icon is composed from the registry's layers");

                // Rooms without a catalogue row are dropped here, so the count of seven means
                // exactly one biome's room has no row.
                var rows = rooms
                    .Select(d => new { d, row = HallMapDefs.Row(d.Id) })
                    .Where(x => x.row != null).ToList();
                // Weight and level are compared exactly; a row whose MinLevel differs from its
                // definition fails the check.
                Ac(rows.Count == 7 && rows.All(x => (int)x.d.Biome != 0 && x.row.Weight == 27.6f
                    && x.row.MinLevel == x.d.MinLevel),
                   "seven catalogue rows, none in the Meadows, the treasury's weight: "
                   + string.Join(", ", rows.Select(x => x.d.Biome + "=" + x.row.Weight + "@" + x.row.MinLevel)));
                Ac(!HallMapDefs.Obtainable(HallMapDefs.Get("PT_HallRoom_Gemcutter_Meadows"))
                   && HallMapDefs.Obtainable(forest),
                   "the Meadows' item exists but never comes into the world; the Black Forest's does");
                // Probes the merchant at three levels: at 999 all seven rooms are offered, at 19
                // exactly one, at 18 none, so the lowest room level is 19.
                Ac(HallMapShop.Offerable(999).Count(d => d.Type == RoomType.Gemcutter) == 7
                   && HallMapShop.Offerable(19).Count(d => d.Type == RoomType.Gemcutter) == 1
                   && HallMapShop.Offerable(18).All(d => d.Type != RoomType.Gemcutter),
                   "the room merchant offers it from its biome's level");

                // The result is read as a map from dropped prefab id to count; a Gemcutter room
                // from any other biome fails the check.
                var drops = CurrencyRolls(p, "Swamp", 60, "creature", 4000, 30f);
                Ac(drops.TryGetValue("PT_HallRoom_Gemcutter_Swamp", out int nSwamp) && nSwamp > 0
                   && !drops.Keys.Any(k => k.StartsWith("PT_HallRoom_Gemcutter_") && k != "PT_HallRoom_Gemcutter_Swamp"),
                   "it drops through the common currency roll in its own biome: " + nSwamp + " in 4000 Swamp rolls");

                var armory = RoomImplicit.Pool(HallMapDefs.Get("PT_HallRoom_Armory_Forest"));
                var gemPool = RoomImplicit.Pool(forest);
                // The Armory's implicit pool must be able to produce this room, and this room's
                // own pool must only turn it into other Forest rooms, never another Gemcutter.
                Ac(armory.Any(x => x.Item1 == forest)
                   && gemPool.Count > 0
                   && gemPool.All(x => x.Item1.Type != RoomType.Gemcutter && x.Item1.Biome == Encounters.Halls.Theme.Forest),
                   "a rune can make it and reroll it: " + gemPool.Count + " types to become");
                // A real stack is added so Reroll can change it in place; the fixed seed makes the
                // outcome repeat from run to run.
                var roll = p.GetInventory().AddItem(forest.Id, 1, 1, 0, 0L, "", false, false);
                Ac(RoomImplicit.Reroll(p.GetInventory(), roll, new System.Random(1110), out _, out string why)
                   && HallMapItems.DefOf(roll)?.Type != RoomType.Gemcutter
                   && HallMapItems.DefOf(roll)?.Biome == Encounters.Halls.Theme.Forest,
                   "the Great Rune of First Essence rerolls it: " + HallMapItems.DefOf(roll)?.Id + " (" + why + ")");
                // Removed whether or not the reroll passed, so the item never stays in the
                // inventory.
                p.GetInventory().RemoveItem(roll);

                // One generator feeds both levels in turn, so each loop draws a level-60 roll then
                // a level-18 roll; at 18 not one of 3000 may give "rooms".
                var treasures = new System.Random(1110);
                int nRooms = 0, nRooms18 = 0;
                for (int i = 0; i < 3000; i++)
                {
                    if (LootDrops.RollTreasureKind(treasures, 60) == "rooms") nRooms++;
                    if (LootDrops.RollTreasureKind(treasures, 18) == "rooms") nRooms18++;
                }
                var table = LootDrops.TreasureTable("rooms");
                // The loop counts are checked together with the table's fields, so a missing table
                // fails here before its fields are read; the message uses ?. for the same reason.
                Ac(TreasureMapKinds.Known("rooms") && table != null && table.KindWeight == 8f
                   && table.KindMinLevel == 19 && table.Family == "halls-rooms"
                   && nRooms > 0 && nRooms18 == 0,
                   "the kind rolls at level 60 (" + nRooms + "/3000), not below level 19 ("
                   + nRooms18 + "/3000): weight " + table?.KindWeight + ", family " + table?.Family);
                var name = TreasureMapKinds.Name("rooms");
                var holds = TreasureMapKinds.Holds("rooms");
                // Fails when the name or contents are still untranslated keys, or when the name
                // equals the fallback for an empty kind.
                Ac(!string.IsNullOrEmpty(holds) && !holds.StartsWith("enc.")
                   && !name.StartsWith("enc.") && name != TreasureMapKinds.Name(""),
                   "the map reads: «" + name + "», the chest holds " + holds);
                Ac(IconRegistry.Maybe("item:PoV_TreasureMap_rooms") != null,
                   "the kind has its icon in the registry");

                Vector3 mid = p.transform.position;
                int total = 0, offKind = 0, tight = 0;
                var seen = new HashSet<string>();
                // Twelve chests with seeds 1110 to 1121; each must give at least three items in
                // total, and every item must be a room from a biome other than the Meadows.
                for (int n = 0; n < 12; n++)
                {
                    var ctx = new LootDrops.Context
                    {
                        Source = "chest", Level = 60, Biome = "Mountain", Pos = mid, Gate = p
                    };
                    var rnd = new System.Random(1110 + n);
                    var got = LootDrops.Materialize(ctx, LootDrops.TreasureRewards("rooms", ctx, rnd), rnd);
                    // Sums stack sizes, so one stack of three passes while two single items count
                    // as tight.
                    if (got.Sum(x => x.m_stack) < 3) tight++;
                    foreach (var g in got)
                    {
                        total += g.m_stack;
                        seen.Add(g.m_dropPrefab.name);
                        if (!HallMapItems.IsRoom(g) || HallMapItems.DefOf(g).Biome == Encounters.Halls.Theme.Meadows) offKind++;
                    }
                }
                Ac(total > 0 && offKind == 0 && tight == 0,
                    $"its chest at level 60 in the Mountains: {(float)total / 12:0.0} rooms a chest, "
                    + $"off-kind {offKind}, chests under three {tight} ({string.Join(", ", seen.Take(6))} ...)");

                // The map: a board with the room on it stands, launches and runs.
                var dm = HallMapDemo.Make(Encounters.Halls.Theme.Forest, 0, 0);
                // Registers the demo map's id in hmTestMaps along with the step's other maps.
                hmTestMaps.Add(dm.Id);
                // Empties cell (2,1) first so WhyNotPlace judges a free cell rather than whatever
                // the demo put there.
                dm.Cells.RemoveAll(x => x.C == 2 && x.R == 1);
                Ac(HallMapBoard.WhyNotPlace(dm, 2, 1, forest) == null, "the room goes onto a board cell");
                dm.Cells.Add(new MapCell { C = 2, R = 1, Room = forest.Id });
                var okMine = HallMapBoard.Validate(dm);
                Ac(okMine.Ok, "the board with it stands: " + okMine.Why);
                // Raises the map level to its most demanding room; rooms not found count as 1. A
                // board at level 10 holding a room that needs 19 launches at 19.
                dm.Level = Mathf.Max(dm.Level, dm.Cells.Max(x => HallMapDefs.Get(x.Room)?.MinLevel ?? 1));
                var launch = HmLaunch(dm, p.GetPlayerID());
                Ac(launch.Item1, "launched: " + launch.Item2);
                // The checks below need a running map, so the step ends here; the finally block
                // still cleans up.
                if (!launch.Item1) yield break;

                HallMapRun run = null;
                // HmEnterLobby hands the run over through this callback; it stays null if no lobby
                // was entered.
                yield return HmEnterLobby(p, dm, x => run = x);
                if (run == null) { Ac(false, "no lobby"); yield break; }
                yield return Until(() => run.Door == 2, 60f);
                // Walks to a point 6 m along negative z from the plan's entry, converted to world
                // space by run.World.
                yield return HmWalk(run, run.World(run.Plan.Entry.At + new Vector3(0, 0, -6f)), 40f, (w, s) => { }, true);
                yield return Until(() => run.Status == 3, 10f);

                // Looks up the same (2,1) cell in the built plan, so the run must keep the board's
                // coordinates.
                var cell = run.Plan.Cells.First(c => c.C == 2 && c.R == 1);
                Ac(cell.Room == forest && HallMapLayouts.IsVariant(cell)
                   && cell.Room.VariantName == "halls-cell-forest-treasury"
                   && HallMapLayouts.CellOf(cell).AnchorsOf("chest").Count >= 2,
                   "the run builds it in the treasury's halls: " + cell.Room.VariantName);

                // Its rewards: the two chests, and what ran out of them.
                run.Z.Set(run.C(cell.Index, "st"), 2);
                // Places the rewards after the cell's state has been set just above.
                run.PlaceRewards(cell);
                Ac(run.Count(cell.Index, HallMapRun.Src.Chest) == 2,
                   "a cleared room has two chests: " + run.Count(cell.Index, HallMapRun.Src.Chest));
                bool answeredChest = false, opened = false;
                // Opens chest 0 of the cell; the callback records both the answer and whether it
                // opened, and the wait gives up after 6 s.
                run.Ask(HallMapRun.Act.Open, cell.Index, 0, (o, w) => { opened = o; answeredChest = true; });
                yield return Until(() => answeredChest, 6f);
                Ac(opened, "the first chest opens");
                // Derived from the raised map level, so uncut gems must match the level the run
                // was actually launched at.
                int rank = GemItems.RankForLevel(dm.Level);
                int gemStacks = 0;
                for (int k = 0; k < 2; k++)
                {
                    // Rolls each chest's contents at the cell's world position; every item must be
                    // a gem, and uncut ones must have the level's rank.
                    var items = run.Roll(HallMapRun.Src.Chest, cell.Index, k, run.World(cell.At));
                    gemStacks += items.Sum(x => x.m_stack);
                    Ac(items.Count > 0
                       && items.All(x => GemItems.Any(x))
                       && items.Where(GemItems.IsUncut).All(x => GemItems.RankOf(x) == rank),
                       "chest " + k + ": " + string.Join(", ", items.Select(x =>
                           x.m_dropPrefab.name + " x" + x.m_stack + " r" + GemItems.RankOf(x)))
                       + " (rank " + rank + " at level " + dm.Level + ")");
                }
                // Two chests of at least two gems each make the lower bound of four stack units.
                Ac(gemStacks >= 4, "two rolls a chest, two chests: " + gemStacks + " skill gems");
            }
            finally
            {
                var back = Player.m_localPlayer;
                if (back != null)
                {
                    // Only a player left above 3000 m is returned to the arena; one at ground
                    // level is not moved.
                    if (arena.HasValue && back.transform.position.y > 3000f)
                        back.TeleportTo(arena.Value + Vector3.up, Quaternion.identity, true);
                    HmPurgeMine(back);
                }
                // Prints the failure count and stops the error capture begun by ErrStart.
                Line("  gemroom: " + (acBad == 0 ? "OK" : acBad + " problem(s)") + "; errors: " + ErrStop());
            }
        }

        // When something stands in the way ahead of `p`, moves it to dry, level ground with
        // nothing standing in it, up to 56 m off, facing away from where it stood.
        static IEnumerator GbOpenGround(Player p)
        {
            Vector3 pos = p.transform.position, fwd = p.transform.forward;
            // The look direction is flattened; if it was nearly vertical, world forward is used so
            // the ring directions below stay horizontal.
            fwd.y = 0f;
            fwd = fwd.sqrMagnitude > 0.01f ? fwd.normalized : Vector3.forward;
            var zs = ZoneSystem.instance;
            // Without a ZoneSystem the water level falls back to 30, but then every candidate is
            // skipped and the player stays put.
            float water = zs != null ? zs.m_waterLevel : 30f;
            // The probe is 4 m ahead and 1 m up; when nothing blocks it, the player is not moved.
            string first = GbBlocker(pos + fwd * 4f + Vector3.up);
            if (first == null) { yield break; }
            // Tries five rings from 16 m to 56 m with eight headings 45° apart, starting straight
            // ahead, and takes the first that passes.
            foreach (float radius in new float[] { 16f, 24f, 32f, 44f, 56f })
            {
                for (int i = 0; i < 8; i++)
                {
                    Vector3 dir = Quaternion.AngleAxis(45f * i, Vector3.up) * fwd;
                    Vector3 test = pos + dir * radius;
                    float gy, gy2;
                    // Ground here and 7 m further out must both be 0.5 m above water and within
                    // 1.5 m of each other; a missing height skips the candidate.
                    if (zs == null || !zs.GetGroundHeight(test, out gy)
                        || !zs.GetGroundHeight(test + dir * 7f, out gy2)
                        || gy < water + 0.5f || gy2 < water + 0.5f
                        || Mathf.Abs(gy2 - gy) > 1.5f) { continue; }
                    test.y = gy;
                    // Runs the same 4 m ahead, 1 m up probe that found the first blocker, now from
                    // the candidate point.
                    if (GbBlocker(test + dir * 4f + Vector3.up) != null) { continue; }
                    Move(p, test + Vector3.up * 0.1f);
                    p.transform.rotation = Quaternion.LookRotation(dir);
                    p.SetLookDir(dir);
                    // Gives the move 0.6 s to settle before later checks run.
                    yield return W(0.6f);
                    Line(string.Format(
                        "  open ground for the flying checks: {0:0} m off the arena ({1} stood within {2:0} m there)",
                        radius, first, GbClear));
                    yield break;
                }
            }
            Line("  ! no open ground within 56 m: the flying checks stay beside " + first);
        }

        // What stands in a body's way there: the first solid collider within GbClear that is
        // neither a character nor an item on the ground, named with its root.
        static string GbBlocker(Vector3 mid)
        {
            // Trigger colliders are ignored, and only layers in gbSolid are tested.
            foreach (var col in Physics.OverlapSphere(mid, GbClear, gbSolid, QueryTriggerInteraction.Ignore))
            {
                // Colliders belonging to any character, the player included, and loose item drops
                // are skipped so they never count as obstacles.
                if (col == null || col.GetComponentInParent<Character>() != null
                    || col.attachedRigidbody != null && col.attachedRigidbody.GetComponent<ItemDrop>() != null) { continue; }
                var root = col.transform.root;
                // Returns the first match in the query's result order, named with its root object
                // so the message shows which structure it belongs to.
                return root != null ? root.name + "/" + col.name : col.name;
            }
            return null;
        }

        static void GbKill(params Character[] cs)
        {
            for (int i = 0; i < cs.Length; i++)
            {
                var c = cs[i];
                // Null entries, and characters whose network view is gone or invalid, are skipped,
                // so a list of already dead foes is harmless.
                if (c == null || c.m_nview == null || !c.m_nview.IsValid()) continue;
                ZNetScene.instance.Destroy(c.gameObject);
            }
        }
    }
}
