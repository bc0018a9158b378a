/*
 * Runs a self-test of the hall-map code as a coroutine and reports the results in one summary
 * line. It checks the shape picked for each open-side mask, how tags and anchors are read, the
 * part, door and spawn layout of every biome cell, and the seams between biomes. It then checks
 * the fixed demo map, 400 seeded random boards and maps broken on purpose, and finally the launch
 * path: refusal, repeat launches, resuming after Launching, and Spent. A finally block always runs
 * the cleanup and prints the count from acBad, even when a check throws.
 */
using System.Collections;
using System.Linq;
using PassiveTree.Encounters.HallMaps;
using PassiveTree.Encounters.Halls;

namespace PassiveTree
{
  public static partial class SelfTest
  {
    /// <summary>
    /// All work happens on the first MoveNext, because the only yield is the final yield break;
    /// acBad is zeroed first so the summary counts only this run's problems.
    /// </summary>
    static IEnumerator HmPlanStep(Player p)
    {
      ErrStart(); acBad = 0;
      try
      {
        // =======================================================================
        //  A. Room types.
        // =======================================================================
        var badShapes = 0;
        // For each 4-bit mask the expected shape comes from the number of set bits; with two bits,
        // only 5 (bits 0 and 2) and 10 (bits 1 and 3) are Line, so bits k and k+2 are treated as
        // opposite sides, and e.g. mask 3 must be Corner.
        for (var m = 0; m < 16; m++)
        {
          var open = 0; for (var k = 0; k < 4; k++) if ((m & (1 << k)) != 0) open++;
          var want = open == 0 ? CellShape.None : open == 1 ? CellShape.End : open == 4 ? CellShape.Cross
            : open == 3 ? CellShape.Tee : (m == 5 || m == 10) ? CellShape.Line : CellShape.Corner;
          if (HallMapTags.ShapeOf(m) != want) badShapes++;
        }
        Ac(badShapes == 0, $"shape by mask for all 16 masks ({badShapes} wrong)");

        var tagCtx = new CellCtx { Open = 5 };
        // Tag keys are joined with '+' and all must hold: "oN+kLine" is true with Open 5 and false
        // with Open 3; "shut0" must give null rather than false.
        Ac(HallMapTags.Part("oN+kLine", tagCtx) == true && HallMapTags.Part("oN+kLine", new CellCtx { Open = 3 }) == false
           && HallMapTags.Part("shut0", new CellCtx { Open = 1 }) == null
           && HallMapTags.Part("cS+room", new CellCtx { Open = 1, Room = false }) == false,
           "tag evaluation: all keys must hold, an old tag keeps its old meaning");
        // The same "#g2#oN" anchor must fail with no open side and pass with Open 1, and Group
        // must read the number after "#g", here 7.
        Ac(HallMapTags.Anchor("#g2#oN", new CellCtx { Open = 0 }) == false
           && HallMapTags.Anchor("#g2#oN", new CellCtx { Open = 1 }) == true && HallMapTags.Group("#g7#oE") == 7,
           "anchor tags gate (#g2#oN) and carry the group number");

        foreach (var t in HallMapDefs.Biomes)
        {
          var layout = HallMapLayouts.Cell(t);
          var broken = 0; var firstBad = "";
          // Mask 0 is skipped, so only cells with at least one opening are built.
          for (var mask = 1; mask < 16; mask++)
          {
            var ctx = new CellCtx { Open = mask, Room = true };
            var parts = HallMapBuilder.PartsFor(layout, ctx, false);
            foreach (Side s in System.Enum.GetValues(typeof(Side)))
            {
              var open = ctx.IsOpen(s);
              var stub = "o" + s;
              var cap = "c" + s;
              // Tags are split on '+' and compared whole, so a stub tag like "oN" must appear as
              // its own key, not as part of a longer one.
              var hasStub = parts.Any(x => x.Tag != null && x.Tag.Split('+').Contains(stub));
              var hasCap = parts.Any(x => x.Tag != null && x.Tag.Split('+').Contains(cap));
              // A side counts as broken if it is open without a stub, or if it has a cap exactly
              // when it is open; e.g. an open side with both stub and cap fails.
              if (open != hasStub || open == hasCap)
              {
                broken++;
                // Only the first failure is kept for the message; the rest only raise the count.
                if (firstBad.Length == 0) firstBad = $"mask {mask} side {s}: stub {hasStub}, cap {hasCap}";
              }
            }
          }
          // Every side needs at least one door anchor, and the cell needs at least six distinct
          // spawn group numbers.
          var everySide = System.Enum.GetValues(typeof(Side)).Cast<Side>()
            .All(s => layout.AnchorsWhere("door").Any(a => HallMapTags.DoorSide(a.Tags) == s));
          var groups = layout.AnchorsWhere("spawn").Select(a => HallMapTags.Group(a.Tags)).Distinct().Count();
          Ac(broken == 0 && everySide && groups >= 6,
             $"{t} cell ({(HallMapLayouts.IsStandIn(layout) ? "stand-in" : "Unity layout")}, {layout.Parts.Count} parts): every mask builds a stub on each open side and a cap on each closed one" + (broken > 0 ? " - " + firstBad : "") + $"; doors N/E/S/W {everySide}; spawn groups {groups}");
        }

        var funnyCount = 0;
        foreach (var a in HallMapDefs.Biomes)
          foreach (var b in HallMapDefs.Biomes)
          {
            var one = HallMapLayouts.Seam(a, b);
            var the = HallMapLayouts.Seam(b, a);
            // Both orders of each pair are looked up, so an asymmetric pair is counted twice, once
            // as (a,b) and once as (b,a); a biome paired with itself only needs a seam to exist.
            if (one == null || the == null || (a != b && one != the)) funnyCount++;
          }
        Ac(funnyCount == 0, $"a seam for every biome pair in both directions (49 pairs, {funnyCount} missing/asymmetric); neutral seam: {(HallMapLayouts.IsStandIn(HallMapLayouts.Seam(Theme.Forest, Theme.Swamp)) ? "stand-in" : "Unity layout")}");

        // =======================================================================
        //  B. The demo map.
        // =======================================================================
        var demo = HallMapPlan.Of(HallMapDemo.Make(Theme.Ash, 0));
        var demoErrors = demo.Verify();
        Ac(demoErrors.Count == 0, "demo map verifies" + (demoErrors.Count > 0 ? ": " + string.Join("; ", demoErrors) : ""));
        // Each cell becomes (column, row, shape); a cell missing from HallMapDemo.Shapes fails the
        // check just like a wrong shape.
        var shapes = demo.Cells.Select(c => (x: c.C, y: c.R, shape: c.Ctx.Shape)).ToList();
        Ac(shapes.All(s => HallMapDemo.Shapes.TryGetValue((s.x, s.y), out var want) && want == s.shape),
           "demo shapes: " + string.Join(", ", shapes.Select(s => $"{s.x},{s.y} {s.shape}")));
        // Dead is left out of this list, so the demo need not contain a fully closed cell.
        Ac(new[] { CellShape.End, CellShape.Corner, CellShape.Line, CellShape.Tee, CellShape.Cross }
           .All(k => shapes.Any(s => s.shape == k)), "demo shows a dead end, a corner, a corridor, a T and a cross");
        Ac(demo.Cells.Where(c => !c.Entry).Select(c => c.Biome).Distinct().Count() == 7, "demo has a room of each of the 7 biomes");
        // At most two of the ten seams may join cells of the same biome.
        Ac(demo.Seams.Count == 10 && demo.Seams.Count(s => s.A != s.B) >= 8,
           $"demo seams: {demo.Seams.Count} (10 expected: 9 between cells and the arena, 1 to the lobby hall), between different biomes {demo.Seams.Count(s => s.A != s.B)}");
        Ac(demo.MainPath().Count >= 6, "demo main path " + string.Join(">", demo.MainPath()));

        // =======================================================================
        //  C. Hundreds of random boards: no dead ends, no doors into nothing.
        // =======================================================================
        var random = new System.Random(4242);
        var good = 0; var brokenDoor = 0; string firstError = null;
        for (var i = 0; i < 400; i++)
        {
          var m = HmRandom(random);
          var errs = HallMapPlan.Of(m).Verify();
          if (errs.Count == 0) good++; else if (firstError == null) firstError = errs[0];
          // For every side a cell reports as connected, the neighbour found through Delta must
          // report the link back on the opposite side; each one-way link adds one.
          for (var y = 0; y < m.H; y++) for (var x = 0; x < m.W; x++) foreach (Side s in System.Enum.GetValues(typeof(Side)))
            if (m.Connected(x, y, s))
            {
              (int dx, int dy) d = HallMap.Delta(s);
              if (!m.Connected(x + d.dx, y + d.dy, HallMapPlan.Opposite(s))) brokenDoor++;
            }
        }
        Ac(good == 400 && brokenDoor == 0, $"400 random connected boards: {good} verify, {brokenDoor} one-way connections" + (firstError != null ? ", first error: " + firstError : ""));

        var badType = HallMapDemo.Make(Theme.Ash, 0);
        // Each of these copies of the demo is changed in one way so that Verify has a single thing
        // to refuse, while the Deep North copy is unchanged and must verify.
        badType.Cells.Add(new MapCell { C = 0, R = 3, Room = "PT_HallRoom_Nope_Mist" });
        var roomInSeam = HallMapDemo.Make(Theme.Ash, 0);
        roomInSeam.Cells.Add(new MapCell { C = 4, R = 5, Room = roomInSeam.Cells[0].Room });
        var noBoss = HallMapDemo.Make(Theme.Ash, 0);
        noBoss.Cells.RemoveAll(c => c.R == 4);
        var okDeep = HallMapDemo.Make(Theme.North, 0);
        Ac(HallMapPlan.Of(badType).Verify().Count > 0 && HallMapPlan.Of(roomInSeam).Verify().Count > 0
           && HallMapPlan.Of(noBoss).Verify().Count > 0 && HallMapPlan.Of(okDeep).Verify().Count == 0,
           "refused: unknown room (" + (HallMapPlan.Of(badType).Verify().FirstOrDefault()) + "), room in the arena row (" + (HallMapPlan.Of(roomInSeam).Verify().FirstOrDefault()) + "), boss cut off (" + (HallMapPlan.Of(noBoss).Verify().FirstOrDefault()) + "); a Deep North entrance builds (" + (HallMapPlan.Of(okDeep).Verify().FirstOrDefault() ?? "no error") + ")");

        // =======================================================================
        //  E. Launching. A map that cannot be built must be refused before
        //     anything is reserved, and the same record must never be two runs.
        // =======================================================================
        var bad = HallMapDemo.Make(Theme.Ash, 0);
        // Removing row 3 makes the map unbuildable; the result must start with "build:", done must
        // be 1, and HmRecords must find no record for the id.
        bad.Cells.RemoveAll(c => c.R == 3);
        hmTestMaps.Add(bad.Id);
        (bool ok, string reason, int done) refused = HmLaunch(bad, p.GetPlayerID());
        Ac(!refused.ok && refused.done == 1 && refused.reason.StartsWith("build:") && HmRecords(bad.Id) == 0,
           $"a map that cannot be built is refused before anything is reserved: {refused.ok} '{refused.reason}', done x{refused.done}, records with it {HmRecords(bad.Id)} - the map stays the book's");

        var run = HallMapDemo.Make(Theme.Ash, 0);
        hmTestMaps.Add(run.Id);
        (bool ok, string name, int done) first = HmLaunch(run, p.GetPlayerID());
        (bool ok, string name, int done) same = HmLaunch(run, p.GetPlayerID());
        var record = HallMapDemo.FindRecord(run.Id);
        // Launching the same map twice must return the same run name, derived by RunIdOf from the
        // map id, leave exactly one record, and set its status to Running.
        Ac(first.ok && first.done == 1 && first.name == HallMapRun.RunIdOf(run.Id)
           && same.ok && same.done == 1 && same.name == first.name && HmRecords(run.Id) == 1 && record != null && record.GetInt("hm.status", 0) == HallMapRun.SReady,
           $"launch: {first.name} (done x{first.done}), again: {same.name} (done x{same.done}) - one map, one run, {HmRecords(run.Id)} record, status {record?.GetInt("hm.status", 0)}");

        // Skipped when no record was found; the check above has already failed in that case.
        if (record != null)
        {
          // Setting the status back to Launching mimics a crash in mid-launch; the relaunch must
          // reuse the run and record and end at Running again.
          record.Set("hm.status", HallMapRun.SLaunching);
          (bool ok, string name, int done) crashed = HmLaunch(run, p.GetPlayerID());
          Ac(crashed.ok && crashed.name == first.name && HmRecords(run.Id) == 1 && record.GetInt("hm.status", 0) == HallMapRun.SReady,
             $"after a crash in Launching the same map resumes the same run: {crashed.ok} {crashed.name}, records {HmRecords(run.Id)}");
        }
        if (record != null)
        {
          // A Spent record must be refused with the exact reason "spent".
          record.Set("hm.status", HallMapRun.SWon);
          (bool ok, string reason, int done) spent = HmLaunch(run, p.GetPlayerID());
          Ac(!spent.ok && spent.reason == "spent" && spent.done == 1, "a spent map is refused: " + spent.reason);
        }
      }
      finally
      {
        // Cleanup runs before the summary so it happens even if a check above threw.
        HmCleanup();
        Line("  hmapplan: " + (acBad == 0 ? "OK" : acBad + " problem(s)") + "; errors: " + ErrStop());
      }
      yield break;
    }
  }
}
