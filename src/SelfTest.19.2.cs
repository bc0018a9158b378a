using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Jotunn.Managers;
using PassiveTree.Encounters;
using PassiveTree.Encounters.Halls;
using PassiveTree.Encounters.HallMaps;
using PassiveTree.Gems;
using PassiveTree.Loot;
using PassiveTree.Combat;
using PassiveTree.UI;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        // Gem rooms in halls: the room items, their drops and rerolls, and the skill gems their chests pay.
        private static IEnumerator GemRoomStep(Player p)
        {
            ErrStart(); acBad = 0;
            Clear(p);
            p.SetGodMode(true);
            yield return ToArena(p);
            // Rooms left behind by an earlier run would skew the counts that follow, so the test
            // starts by purging this player's own hall maps.
            HmPurgeMine(p);
            // Re-read the local player after the arena move, since the reference passed in may no
            // longer be the live one once ToArena has run.
            p = Player.m_localPlayer;
            // The catalogue has to be built before any room row, drop table or shop offer is read.
            LootCatalog.Ensure();

            var rooms = HallMapDefs.Rooms.Where(d => d.Type == RoomType.Gemcutter).ToList();
            try
            {
                Ac(rooms.Count == HallMapDefs.Biomes.Length && rooms.All(d => d.Id == "PT_HallRoom_Gemcutter_" + d.Biome
                    && ObjectDB.instance.GetItemPrefab(d.Id) != null),
                    "a room item for each of the " + HallMapDefs.Biomes.Length + " biomes: " + rooms.Count + " ("
                    + string.Join(", ", rooms.Take(2).Select(HallMapItems.Name)) + " ...)");

                var forest = HallMapDefs.Get("PT_HallRoom_Gemcutter_Forest");
                Ac(Ft(forest.Id).GetTooltip(-1).Contains(HallMapItems.Gives(RoomType.Gemcutter))
                    && HallMapItems.Name(forest).Contains(HallMapItems.TypeName(RoomType.Gemcutter))
                    && !HallMapItems.Name(forest).StartsWith("enc."),
                    "the tooltip names what it gives: «" + HallMapItems.Name(forest) + "» - " + HallMapItems.Gives(RoomType.Gemcutter));
                Ac(HallMapItems.ImplicitLine(Ft(forest.Id))?.Contains(HallMapItems.TypeName(RoomType.Gemcutter)) == true,
                    "the implicit line: " + HallMapItems.ImplicitLine(Ft(forest.Id)));

                var iconA = Ft(forest.Id).GetIcon();
                Ac(iconA != null && iconA.texture != null && iconA.texture.width == 64
                    && HallMapItems.SignLayer(forest) == "sign-gems" && !HallMapItems.MissingLayers().Contains("sign-gems")
                    && HallMapItems.Layer("sign-gems") != null,
                    "its icon is composed from the registry's layers");

                // Rooms with no catalogue row are dropped here, so seven rows with all eight
                // biomes listed means exactly one biome has no row. The check requires that one to
                // be the Meadows.
                var rows = rooms.Select(d => (d, HallMapDefs.Row(d.Id))).Where(x => x.Item2 != null).ToList();
                Ac(rows.Count == 7 && rows.All(x => x.Item1.Biome != Theme.Meadows
                    && x.Item2.Weight == 27.6f && x.Item2.MinLevel == x.Item1.MinLevel),
                    "seven catalogue rows, none in the Meadows, the treasury's weight: "
                    + string.Join(", ", rows.Select(x => x.Item1.Biome + "=" + x.Item2.Weight + "@" + x.Item2.MinLevel)));
                Ac(!HallMapDefs.Obtainable(HallMapDefs.Get("PT_HallRoom_Gemcutter_Meadows"))
                    && HallMapDefs.Obtainable(forest),
                    "the Meadows' item exists but never comes into the world; the Black Forest's does");
                // The shop sees a Gemcutter at level 19 but none at 18, so the lowest biome level
                // among the rows is taken to be 19. At level 999 all seven obtainable rooms are
                // offered.
                Ac(HallMapShop.Offerable(999).Count(d => d.Type == RoomType.Gemcutter) == 7
                    && HallMapShop.Offerable(19).Count(d => d.Type == RoomType.Gemcutter) == 1
                    && HallMapShop.Offerable(18).All(d => d.Type != RoomType.Gemcutter),
                    "the room merchant offers it from its biome's level");

                // It rolls among the map's own currency drops, in its own biome.
                var rolls = CurrencyRolls(p, "Swamp", 60, "creature", 4000, 30f);
                // This only counts Swamp rolls. A Gemcutter from any other biome showing up here
                // fails the check, even if the Swamp one dropped as well.
                Ac(rolls.TryGetValue("PT_HallRoom_Gemcutter_Swamp", out int wg) && wg > 0
                    && !rolls.Keys.Any(k => k.StartsWith("PT_HallRoom_Gemcutter_") && k != "PT_HallRoom_Gemcutter_Swamp"),
                    "it drops through the common currency roll in its own biome: " + wg + " in 4000 Swamp rolls");

                // A rune rolls another type of room in the same biome.
                var can = RoomImplicit.Pool(HallMapDefs.Get("PT_HallRoom_Armory_Forest"));
                var never = RoomImplicit.Pool(forest);
                // The Armory's pool must include the Gemcutter, while the Gemcutter's own pool
                // stays in the Forest and never hands back a Gemcutter. So a reroll always changes
                // the type and always keeps the biome.
                Ac(can.Any(x => x.Item1 == forest) && never.Count > 0
                    && never.All(x => x.Item1.Type != RoomType.Gemcutter && x.Item1.Biome == Theme.Forest),
                    "a rune can make it and reroll it: " + never.Count + " types to become");
                var wild = p.GetInventory().AddItem(forest.Id, 1, 1, 0, 0, "", false, false);
                // The fixed seed makes the rerolled result repeat from run to run.
                bool rerolled = RoomImplicit.Reroll(p.GetInventory(), wild, new System.Random(1110), out _, out var re);
                Ac(rerolled && HallMapItems.DefOf(wild)?.Type != RoomType.Gemcutter && HallMapItems.DefOf(wild)?.Biome == Theme.Forest,
                    "the Great Rune of First Essence rerolls it: " + HallMapItems.DefOf(wild)?.Id + " (" + re + ")");
                // The rerolled item is taken out again so it cannot leak into later checks or
                // drops.
                p.GetInventory().RemoveItem(wild);

                // The treasure map kind rolls from level 19 on.
                var rng = new System.Random(1110);
                int atHigh = 0, below = 0;
                // One shared rng alternates the level-60 and level-18 rolls. Below must stay at
                // zero in all 3000 tries, because the kind's minimum level is 19.
                for (int i = 0; i < 3000; i++)
                {
                    if (LootDrops.RollTreasureKind(rng, 60) == "rooms") atHigh++;
                    if (LootDrops.RollTreasureKind(rng, 18) == "rooms") below++;
                }
                var kind = LootDrops.TreasureTable("rooms");
                Ac(TreasureMapKinds.Known("rooms") && kind != null && kind.KindWeight == 8f && kind.KindMinLevel == 19
                    && kind.Family == "halls-rooms" && atHigh > 0 && below == 0,
                    "the kind rolls at level 60 (" + atHigh + "/3000), not below level 19 (" + below + "/3000): weight "
                    + kind?.KindWeight + ", family " + kind?.Family);

                // The map reads as a room's, the chest's popover as a room's, the icon by kind only.
                string ktitle = TreasureMapKinds.Name("rooms"), kholds = TreasureMapKinds.Holds("rooms");
                Ac(!string.IsNullOrEmpty(kholds) && !kholds.StartsWith("enc.") && !ktitle.StartsWith("enc.")
                    && ktitle != TreasureMapKinds.Name(""), "the map reads: «" + ktitle + "», the chest holds " + kholds);
                Ac(IconRegistry.Maybe("item:PoV_TreasureMap_rooms") != null, "the kind has its icon in the registry");

                // The chest: never off-kind, never under three.
                var v = p.transform.position;
                // atMax counts chests that paid fewer than three rooms in all, even though its
                // name says "max". Any such chest fails the check.
                int atMax = 0, off = 0, total = 0;
                var seen = new HashSet<string>();
                for (int chestNo = 0; chestNo < 12; chestNo++)
                {
                    var cx = new LootDrops.Context { Source = "chest", Level = 60, Biome = "Mountain", Pos = v, Gate = p };
                    // Each chest gets its own seed (1110 plus the chest number), so the twelve
                    // chests differ from one another but stay the same between runs.
                    var rr = new System.Random(1110 + chestNo);
                    var rw = LootDrops.TreasureRewards("rooms", cx, rr);
                    var items = LootDrops.Materialize(cx, rw, rr);
                    if (items.Sum(x => x.m_stack) < 3) atMax++;
                    foreach (var it in items)
                    {
                        total += it.m_stack;
                        seen.Add(it.m_dropPrefab.name);
                        // A Meadows room counts as off-kind, because that biome's item never
                        // enters the world.
                        if (!HallMapItems.IsRoom(it) || HallMapItems.DefOf(it).Biome == Theme.Meadows) off++;
                    }
                }
                Ac(total > 0 && off == 0 && atMax == 0,
                    $"its chest at level 60 in the Mountains: {(float)total / 12:0.0} rooms a chest, off-kind {off}, chests under three {atMax} ({string.Join(", ", seen.Take(6))} ...)");

                // A cleared room builds in the treasury's halls; its two chests answer; opening them pays skill gems.
                var m = HallMapDemo.Make(Theme.Forest, 0, 0, null, "");
                hmTestMaps.Add(m.Id);
                // Cell (2,1) is cleared first, so the placement check tests the room alone and not
                // a clash with the cell that was there before.
                m.Cells.RemoveAll(x => x.C == 2 && x.R == 1);
                Ac(HallMapBoard.WhyNotPlace(m, 2, 1, forest) == null, "the room goes onto a board cell");
                m.Cells.Add(new MapCell { C = 2, R = 1, Room = forest.Id });
                var val = HallMapBoard.Validate(m);
                Ac(val.Ok, "the board with it stands: " + val.Why);
                // The map's level is raised to the highest MinLevel among its rooms. Without this
                // the launch could refuse the Forest room, and the gem rank below would follow the
                // wrong level.
                m.Level = Mathf.Max(m.Level, m.Cells.Max(x => HallMapDefs.Get(x.Room)?.MinLevel ?? 1));
                var (ok, why, _) = HmLaunch(m, p.GetPlayerID());
                Ac(ok, "launched: " + why);
                // If the launch fails, the code stops here and goes straight to the finally
                // cleanup, since nothing after this can run without a live run.
                if (!ok) yield break;

                HallMapRun run = null;
                yield return HmEnterLobby(p, m, x => run = x);
                if (run == null) { Ac(false, "no lobby"); yield break; }
                yield return Until(() => run.Door == 2, 60f);
                yield return HmWalk(run, run.World(run.Plan.Entry.At + new Vector3(0, 0, -6)), SweepRadius, (w, s) => { }, true, false);
                yield return Until(() => run.Status == 3, 10f);
                var cell = run.Plan.Cells.First(x => x.C == 2 && x.R == 1);
                Ac(ReferenceEquals(cell.Room, forest) && HallMapLayouts.IsVariant(cell)
                    && cell.Room.VariantName == "halls-cell-forest-treasury" && HallMapLayouts.CellOf(cell).AnchorsOf("chest").Count >= 2,
                    "the run builds it in the treasury's halls: " + cell.Room.VariantName);

                // Setting the cell's "st" state to 2 stands in for clearing the room, so rewards
                // can be placed without fighting.
                run.Z.Set(run.C(cell.Index, "st"), 2);
                run.PlaceRewards(cell);
                Ac(run.Count(cell.Index, HallMapRun.Src.Chest) == 2,
                    "a cleared room has two chests: " + run.Count(cell.Index, HallMapRun.Src.Chest));
                bool a1 = false, open1 = false;
                run.Ask(HallMapRun.Act.Open, cell.Index, 0, (o, _) => { open1 = o; a1 = true; });
                yield return Until(() => a1, 6f);
                Ac(open1, "the first chest opens");

                // Every roll pays skill gems, the uncut ones at the rank of the map's level.
                int rank = GemItems.RankForLevel(m.Level);
                int pays = 0;
                for (int i = 0; i < 2; i++)
                {
                    var loot = run.Roll(HallMapRun.Src.Chest, cell.Index, i, run.World(cell.At));
                    pays += loot.Sum(x => x.m_stack);
                    Ac(loot.Count > 0 && loot.All(GemItems.Any)
                        && loot.Where(GemItems.IsUncut).All(x => GemItems.RankOf(x) == rank),
                        "chest " + i + ": " + string.Join(", ", loot.Select(x => x.m_dropPrefab.name + " x" + x.m_stack + " r" + GemItems.RankOf(x)))
                        + " (rank " + rank + " at level " + m.Level + ")");
                }
                Ac(pays >= 4, "two rolls a chest, two chests: " + pays + " skill gems");
            }
            finally
            {
                var cur = Player.m_localPlayer;
                if (cur != null)
                {
                    // A height above 3000 is taken to mean the player is still up in the hall's
                    // space. In that case the player is brought back to the arena before the
                    // purge.
                    if (arena.HasValue && cur.transform.position.y > 3000f)
                        cur.TeleportTo(arena.Value + Vector3.up, Quaternion.identity, true);
                    HmPurgeMine(cur);
                }
                Line("  gemroom: " + (acBad == 0 ? "OK" : acBad + " problem(s)") + "; errors: " + ErrStop());
            }
        }

        // The air aura's activation delay, and the boss sigil row that turns thorns into attack damage.
        private static IEnumerator GemFix1104Step(Player p)
        {
            ErrStart(); acBad = 0;
            // 1) the gate, and the race's boss sigil's catalogue row.
            var act = GemCatalog.Find("activate-air-aura").P("after");
            // AirSince is shared aura state, so it is saved here and restored in the finally,
            // leaving the live player's aura as it was.
            float keep2 = GemAuras.AirSince;
            try
            {
                GemAuras.AirSince = -1f;
                // The calls form a time sequence starting at 100 s. The ground call at 0.7·act
                // resets the timer, and airborne time restarts at 0.8·act. So only 1.9·act, which
                // is 1.1·act after the restart, passes the delay; 1.7·act is just 0.9·act in.
                bool off0 = GemAuras.Flying(true, 100f, act);
                bool early = GemAuras.Flying(true, 100f + act * 0.6f, act);
                bool ground = GemAuras.Flying(false, 100f + act * 0.7f, act);
                bool again = GemAuras.Flying(true, 100f + act * 0.8f, act);
                bool before = GemAuras.Flying(true, 100f + act * 1.7f, act);
                bool later = GemAuras.Flying(true, 100f + act * 1.9f, act);
                // The message prints LumShare for the 1.7·act point and 1.1·act for the last one.
                // These are the elapsed times since the restart, not the call times.
                Ac(act >= 0.5f && !off0 && !early && !ground && !again && !before && later, $"Storm Crown: after {act} s - off 0 s {off0}, {act * 0.6f:0.##} s {early}, ground, off again {again}, {act * LumShare:0.##} s {before}, {act * 1.1f:0.##} s {later} (only the last true)");
            }
            finally { GemAuras.AirSince = keep2; }
            var line = BossSigils.Lines.FirstOrDefault(l => l.Id == "ancient-roots.weapon");
            if (line == null) Ac(false, "no ancient-roots.weapon row");
            else
            {
                var tagged = Subjects.Of(Subject.Attack).Slotted();
                // The base case has 100 flat thorns and the row's value of 35. The row is expected
                // to turn this into +35 attack damage, one-to-one with thorns.
                var low = new StatSet(); low.AddAll(new[] { new Mod(Stat.Thorns, 100f, false) { Form = Form.Flat } }); low.AddAll(line.Build(new[] { 35f }));
                var high = new StatSet();
                // Adding 50% increased thorns makes 150 effective thorns, which gives 35 × 1.5 =
                // 52.5. This checks that the bonus reads thorns after the increase.
                high.AddAll(new[] { new Mod(Stat.Thorns, 100f, false) { Form = Form.Flat }, new Mod(Stat.Thorns, 0.5f, false) { Form = Form.Inc } });
                high.AddAll(line.Build(new[] { 35f }));
                float a = low.Flat(Stat.DamagePct, tagged), b = high.Flat(Stat.DamagePct, tagged);
                Ac(Mathf.Abs(a - 35f) < 0.5f, $"Ancient Roots: 100 thorns -> +{a:0.##} attack damage (35 expected); Get(Thorns) {low.Get(Stat.Thorns):0.##}");
                Ac(Mathf.Abs(b - 52.5f) < 0.5f, $"Ancient Roots: 100 thorns, 50% increased -> +{b:0.##} attack damage (52.5 expected: thorns as they hit); Get(Thorns) {high.Get(Stat.Thorns):0.##}, Amount {Combat.Thorns.Amount(high):0.##}");
                var now2 = Progress.Current?.Stats;
                Line($"  player now: thorns {now2?.Get(Stat.Thorns) ?? 0:0.##}, attack +flat {now2?.Flat(Stat.DamagePct, tagged) ?? 0:0.##}, skill factor {Effects.LastSkillFactor:0.##}");
            }

            // The step must yield at least once to stay a coroutine, even though nothing here
            // waits.
            yield return null;
            Line("  gemfix1104: " + (acBad == 0 ? "OK" : acBad + " FAIL(s)") + "; errors: " + ErrStop());
        }

        // A fully unlocked gem board with the given gems put into the given cells.
        private static BoardState GbBoard(params (string, string)[] put)
        {
            var b = BoardState.Fresh();
            foreach (var c in GemBoard.Cells) b.Unlocked.Add(c.Id);
            foreach (var (cell, gem) in put)
                b.Cells[cell] = new GemInstance { Def = GemCatalog.Find(gem), Iid = GemInstance.NewIid(), Rank = 1 };
            return b;
        }

        private static Cell GbAt(int q, int r) => GemBoard.At(q, r);

        // A sturdy foe in front of the player, its AI switched off.
        private static Character GbFoe(Player p, float ahead, float side)
        {
            Vector3 fwd = p.transform.forward;
            var f = RcSpawn("Greydwarf", p.transform.position + fwd * ahead + p.transform.right * side, -fwd);
            if (f != null)
            {
                // The foe's health is set to 2000 so it survives a test's hits. Switching off its
                // AI keeps it standing still where it was placed.
                f.SetMaxHealth(2000f); f.SetHealth(2000f);
                var ai = f.GetBaseAI();
                if (ai != null) ai.enabled = false;
            }
            return f;
        }

        private static void GbKill(params Character[] cs)
        {
            // Only characters with a valid network view are destroyed. Null entries and objects
            // already gone are skipped.
            foreach (var char_ in cs) if (char_ != null && char_.m_nview != null && char_.m_nview.IsValid()) ZNetScene.instance.Destroy(char_.gameObject);
        }
    }
}
