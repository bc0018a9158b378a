using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using PassiveTree.Encounters;
using PassiveTree.Encounters.Halls;
using PassiveTree.Encounters.HallMaps;

namespace PassiveTree
{
public static partial class SelfTest
{
    private static IEnumerator HmPlanStep(Player p)
    {
        ErrStart();
        // acBad is reset so the summary counts only this step's failed checks.
        acBad = 0;
        try
        {
            // --- The tags: shape, evaluation, anchors. --------------------------
            int sotee = 0;
            for (int m = 0; m < 16; m++)
            {
                // Bit i of m stands for side i, so s is the number of open sides.
                int s = 0; for (int i = 0; i < 4; i++) { if ((m & (1 << i)) != 0) { s++; } }
                CellShape want = s == 4 ? CellShape.Cross :
                                 s == 3 ? CellShape.Tee :
                                 s == 1 ? CellShape.End :
                                 s == 0 ? CellShape.None :
                                 (m == 5 || m == 10) ? CellShape.Line : CellShape.Corner;
                if (HallMapTags.ShapeOf(m) != want) { sotee++; }
            }
            Ac(sotee == 0, $"shape by mask for all 16 masks ({sotee} wrong)");

            var ctx = default(CellCtx);
            // Bits 0 and 2 are opposite sides, so this context is a Line. The second case opens
            // bits 0 and 1, a Corner, so the Line tag must fail there.
            ctx.Open = (1 << 0) | (1 << 2);
            Ac(HallMapTags.Part("oN+kLine", ctx) == true &&
               HallMapTags.Part("oN+kLine", new CellCtx { Open = (1 << 0) | (1 << 1) }) == false &&
               HallMapTags.Part("shut0", new CellCtx { Open = 1 << 0 }) == null &&
               HallMapTags.Part("cS+room", new CellCtx {Open=1<<0, Room=false}) == false,
               "tag evaluation: all keys must hold, an old tag keeps its old meaning");
            Ac(HallMapTags.Anchor("#g2#oN", new CellCtx { Open = 0 }) == false &&
               HallMapTags.Anchor("#g2#oN", new CellCtx { Open = 1 << 0 }) == true &&
               HallMapTags.Group("#g7#oE") == 7,
               "anchor tags gate (#g2#oN) and carry the group number");

            // --- Every biome layout is complete and closed. ---------------------
            foreach (Theme t in HallMapDefs.Biomes)
            {
                Layout l = HallMapLayouts.Cell(t);
                int bad = 0;
                string firstBad = "";
                // Mask 0, with no open side, is not checked.
                for (int mask = 1; mask < 16; mask++)
                {
                    ctx = new CellCtx { Open = mask, Room = true };
                    List<Layout.Part> parts = HallMapBuilder.PartsFor(l, ctx, false);
                    foreach (Side s in Enum.GetValues(typeof(Side)))
                    {
                        bool opened = ctx.IsOpen(s);
                        string o = "o" + s;
                        string c = "c" + s;
                        bool stub = parts.Any(x => x.Tag != null && x.Tag.Split('+').Contains(o));
                        bool cap = parts.Any(x => x.Tag != null && x.Tag.Split('+').Contains(c));
                        // A side is bad if an open side lacks its stub, or if its "o" and "c" tags
                        // agree. So a side with both a stub and a cap fails, and so does a side
                        // with neither.
                        if (opened != stub || opened == cap) { bad++; if (firstBad.Length == 0) { firstBad = $"mask {mask} side {s}: stub {stub}, cap {cap}"; } }
                    }
                }
                bool doors = Enum.GetValues(typeof(Side)).Cast<Side>().All(s =>
                    l.AnchorsWhere("door").Any(a => HallMapTags.DoorSide(a.Tags) == s));
                int groups = l.AnchorsWhere("spawn").Select(a => HallMapTags.Group(a.Tags)).Distinct().Count();
                Ac(bad == 0 && doors && groups >= 6,
                   $"{t} cell ({(HallMapLayouts.IsStandIn(l) ? "stand-in" : "Unity layout")}, {l.Parts.Count} parts): every mask builds a stub on each open side and a cap on each closed one{(bad > 0 ? " - " + firstBad : "")}; doors N/E/S/W {doors}; spawn groups {groups}");
            }

            // --- The seams: one for every pair of biomes, in both directions. ---
            int seams = 0;
            foreach (Theme a in HallMapDefs.Biomes) { foreach (Theme b in HallMapDefs.Biomes)
            {
                Layout X = HallMapLayouts.Seam(a, b);
                Layout Y = HallMapLayouts.Seam(b, a);
                // For two different biomes, both directions must give the same seam. For a biome
                // paired with itself, the seam only has to exist. Seven biomes give 7 x 7 = 49
                // pairs.
                if (X == null || Y == null || (a != b && X != Y)) { seams++; }
            } }
            Ac(seams == 0, $"a seam for every biome pair in both directions (49 pairs, {seams} missing/asymmetric); neutral seam: {(HallMapLayouts.IsStandIn(HallMapLayouts.Seam(Theme.Forest, Theme.Swamp)) ? "stand-in" : "Unity layout")}");

            // --- The plan of the demo map. --------------------------------------
            var demo = HallMapPlan.Of(HallMapDemo.Make());
            var fallback = demo.Verify();
            Ac(fallback.Count == 0, "demo map verifies" + (fallback.Count > 0 ? ": " + string.Join("; ", fallback) : ""));
            var shapes = demo.Cells.Select(c => (c: c.C, r: c.R, k: c.Ctx.Shape)).ToList();
            Ac(shapes.All(s => HallMapDemo.Shapes.TryGetValue((s.c, s.r), out var want) && want == s.k),
               "demo shapes: " + string.Join(", ", shapes.Select(s => $"{s.c},{s.r} {s.k}")));
            Ac(new[] { CellShape.End, CellShape.Corner, CellShape.Line, CellShape.Tee, CellShape.Cross }
                   .All(k => shapes.Any(s => s.k == k)),
               "demo shows a dead end, a corner, a corridor, a T and a cross");
            // Entry cells are left out, so only rooms count toward the seven biomes.
            Ac(demo.Cells.Where(c => !c.Entry).Select(c => c.Biome).Distinct().Count() == 7,
               "demo has a room of each of the 7 biomes");
            // There are 9 seams between the cells and the arena, plus 1 to the lobby hall. At
            // least 8 of them must join two different biomes.
            Ac(demo.Seams.Count == 10 && demo.Seams.Count(s => s.A != s.B) >= 8,
               $"demo seams: {demo.Seams.Count} (10 expected: 9 between cells and the arena, 1 to the lobby hall), between different biomes {demo.Seams.Count(s => s.A != s.B)}");
            Ac(demo.MainPath().Count >= 6, "demo main path " + string.Join(">", demo.MainPath()));

            // Random connected boards: anything the player can walk, that the
            // plan accepts has to be buildable: no one-way doorway, no refusal.
            var rng = new System.Random(4242);
            int okays = 0, trouble = 0; string worst = null;
            for (int t = 0; t < 400; t++)
            {
                HallMap board = HmRandom(rng);
                var errs = HallMapPlan.Of(board).Verify();
                if (errs.Count == 0) { okays++; } else if (worst == null) { worst = errs[0]; }
                for (int r = 0; r < board.H; r++) { for (int c = 0; c < board.W; c++)
                {
                    foreach (Side s in Enum.GetValues(typeof(Side)))
                    {
                        if (!board.Connected(c, r, s)) { continue; }
                        var (dc, dr) = HallMap.Delta(s);
                        // Every connection must be mirrored from the neighbour's opposite side.
                        // Otherwise the doorway works only one way.
                        if (!board.Connected(c + dc, r + dr, HallMapPlan.Opposite(s))) { trouble++; }
                    }
                } }
            }
            Ac(okays == 400 && trouble == 0, $"400 random connected boards: {okays} verify, {trouble} one-way connections{(worst != null ? ", first error: " + worst : "")}");

            // A built room that no biome's rules know is a red card.
            var rogue = HallMapDemo.Make();
            rogue.Cells.Add(new MapCell { C = 0, R = 3, Room = "PT_HallRoom_Nope_Mist" });
            // A room inside an arena row belongs to nobody who can reach it.
            var walled = HallMapDemo.Make();
            walled.Cells.Add(new MapCell { C = 4, R = 5, Room = walled.Cells[0].Room });
            // An Entry with no cell under it is a boss that can never be reached.
            var lost = HallMapDemo.Make();
            // Removing row 4 leaves the Entry with no cell beneath it.
            lost.Cells.RemoveAll(c => c.R == 4);
            // The lobby hall is built for the Deep North too.
            var deep = HallMapDemo.Make(Theme.North);
            Ac(HallMapPlan.Of(rogue).Verify().Count > 0 &&
               HallMapPlan.Of(walled).Verify().Count > 0 &&
               HallMapPlan.Of(lost).Verify().Count > 0 &&
               HallMapPlan.Of(deep).Verify().Count == 0,
               "refused: unknown room (" + HallMapPlan.Of(rogue).Verify().FirstOrDefault() +
               "), room in the arena row (" + HallMapPlan.Of(walled).Verify().FirstOrDefault() +
               "), boss cut off (" + HallMapPlan.Of(lost).Verify().FirstOrDefault() +
               "); a Deep North entrance builds (" + (HallMapPlan.Of(deep).Verify().FirstOrDefault() ?? "no error") + ")");

            // --- The launch: one map, one run, before anything is taken. --------
            var unbuildable = HallMapDemo.Make();
            // Without row 3 the demo cannot be built. The launch must fail at the "build:" stage,
            // count as done once, and leave no record.
            unbuildable.Cells.RemoveAll(c => c.R == 3);
            // Maps added here are removed by HmCleanup in the finally block, even if a check
            // throws.
            hmTestMaps.Add(unbuildable.Id);
            var refused = HmLaunch(unbuildable, p.GetPlayerID());
            Ac(!refused.ok && refused.done == 1 && refused.error.StartsWith("build:") && HmRecords(unbuildable.Id) == 0,
               $"a map that cannot be built is refused before anything is reserved: {refused.ok} '{refused.error}', done x{refused.done}, records with it {HmRecords(unbuildable.Id)} - the map stays the book's");
            var map = HallMapDemo.Make();
            hmTestMaps.Add(map.Id);
            var first = HmLaunch(map, p.GetPlayerID());
            // A second launch of the same map must return the same run id and must not add a
            // second record.
            var again = HmLaunch(map, p.GetPlayerID());
            var rec = HallMapDemo.FindRecord(map.Id);
            Ac(first.ok && first.done == 1 && first.error == HallMapRun.RunIdOf(map.Id) &&
               again.ok && again.done == 1 && again.error == first.error &&
               HmRecords(map.Id) == 1 && rec != null && rec.GetInt("hm.status", 0) == 2,
               $"launch: {first.error} (done x{first.done}), again: {again.error} (done x{again.done}) - one map, one run, {HmRecords(map.Id)} record, status {rec?.GetInt("hm.status", 0)}");
            if (rec != null)
            {
                // Status 1 stands for a launch cut off midway. Launching again must resume the
                // same run and set the status back to 2.
                rec.Set("hm.status", 1);
                var retry = HmLaunch(map, p.GetPlayerID());
                Ac(retry.ok && retry.error == first.error && HmRecords(map.Id) == 1 && rec.GetInt("hm.status", 0) == 2,
                   $"after a crash in Launching the same map resumes the same run: {retry.ok} {retry.error}, records {HmRecords(map.Id)}");
            }
            if (rec != null)
            {
                // Status 4 marks a spent map, which must be refused with the error "spent".
                rec.Set("hm.status", 4);
                var spent = HmLaunch(map, p.GetPlayerID());
                Ac(!spent.ok && spent.error == "spent" && spent.done == 1, "a spent map is refused: " + spent.error);
            }
        }
        finally
        {
            // Cleanup runs inside finally, so test maps and records never outlive a failed check.
            HmCleanup();
            Line("  hmapplan: " + (acBad == 0 ? "OK" : acBad + " problem(s)") + "; errors: " + ErrStop());
        }
        yield break;
    }

    private static void HmDropLoot(Player p)
    {
        // The items are copied to an array first, because RemoveItem changes the inventory while
        // it is being looped over.
        foreach (ItemDrop.ItemData i in p.GetInventory().GetAllItems().ToArray())
        {
            // Equipped items always stay. An item with no drop prefab is never in hmKeep, so it is
            // removed.
            if (i.m_equipped) { continue; }
            if (i.m_dropPrefab == null || !hmKeep.Contains(i.m_dropPrefab.name))
            {
                p.GetInventory().RemoveItem(i);
            }
        }
    }
}
}
