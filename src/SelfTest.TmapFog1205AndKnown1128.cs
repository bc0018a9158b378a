/*
 * Two coroutine self-tests check where treasure-map chests are buried relative to the land the
 * player has uncovered. Each one starts error capture, clears the player, moves them to the arena,
 * runs its checks through t.ok, and removes the maps it made with ServerDiscard. It then prints
 * t.bad as the problem count, followed by the captured errors. The first test hands the server a
 * fog folded into a byte mask by FogMask and read back through FogOf. The second hands it a list
 * of spots gathered by Known. Long searches yield now and then so the game keeps drawing frames.
 */
using System;
using System.Collections;
using System.Linq;
using System.Collections.Generic;
using UnityEngine;
using Jotunn.Entities;
using Jotunn.Managers;
using PassiveTree.Encounters;

namespace PassiveTree {

public static partial class SelfTest {
    /// <summary>
    /// Passes a byte mask of known cells to ServerMake, so the server chooses the chest spot
    /// itself.
    /// </summary>
    static IEnumerator TmapFog1205Step(Player p) {
        ErrStart();
        var t = new T { bad = 0 }; Clear(p);
        yield return ToArena(p);

        // The game's own fog reader against a point it covered. If this ever fails, the rest of the
        // file proves nothing - the fog it reads could be inverted and every test still pass.
        var pos = new Vector3(p.transform.position.x, 0f, p.transform.position.z);
        var fog = TreasureMaps.Fog();
        var made = TreasureMaps.FogMask(fog);
        var seen = TreasureMaps.FogOf(made);
        // lit counts known cells by sampling each cell centre of an n by n grid of 96 m cells
        // whose corner is at -10560; for example, c = 0 samples x = -10512.
        int n = TreasureMaps.FogN, lit = 0;
        if (seen != null)
            for (int r = 0; r < n; r++)
                for (int c = 0; c < n; c++)
                    if (seen(new Vector3(-10560f + (c + 0.5f) * 96f, 0f, -10560f + (r + 0.5f) * 96f))) lit++;
        t.ok(fog != null && fog(pos) && made != null && seen != null && seen(pos),
            $"the game's fog folded to {made?.Length ?? 0} bytes: the fog is off under the feet ({fog?.Invoke(pos).ToString() ?? "no fog"}) and the feet are in a known cell ({seen?.Invoke(pos).ToString() ?? "no mask"}); {lit} of {n * n} cells known" +
            (lit > n * n * 9 / 10 ? " - this character has the whole map uncovered" : ""));
        // x = -10610 lies 50 m west of the grid's corner, so no cell can hold it.
        t.ok(seen == null || !seen(new Vector3(-10610f, 0f, 0f)), "a point off the map is never a known cell");

        // A made-up fog: a half ring east of a source point, tried at the arena and then around it
        // until the server's own search finds room for some biome inside it.
        var src = pos; Heightmap.Biome biome = Heightmap.Biome.Meadows;
        byte[] fogmap = null; Func<Vector3, bool> farSeen = null; TreasureMaps.Record farSrc = null;
        for (int tryAt = 0; tryAt < 33 && farSrc == null; tryAt++)
        {
            // Try 0 is at the arena, tries 1 to 8 are 2000 m out on eight bearings 45° apart, and
            // tries 9 to 16 are 4000 m out, because (tryAt - 1) / 8 is integer division; the last
            // tries, 25 to 32, reach 8000 m.
            src = tryAt == 0 ? pos : pos + Quaternion.Euler(0f, tryAt * 45f, 0f) * Vector3.forward * (2000f + (tryAt - 1) / 8 * 2000f);
            // The lambda captures s, a fresh local for each try, so each mask is built around that
            // try's source. The known region is a half ring 300 to 900 m out, east of the source.
            Vector3 s = src; Func<Vector3, bool> open = q => { float d = Utils.DistanceXZ(q, s); return d > 300f && d < 900f && q.x > s.x; };
            fogmap = TreasureMaps.FogMask(open);
            farSeen = TreasureMaps.FogOf(fogmap);
            foreach (var b in TreasureMaps.Lands) { biome = b;
                // Biomes are tried in order and the first one with room wins; seeding with tryAt
                // makes each try repeatable.
                farSrc = TreasureMaps.FindSeen("probe1205-" + b + tryAt, s, b, new System.Random(tryAt), farSeen, 250f, 1400f);
                if (farSrc != null) break; }
            if (tryAt % 4 == 3) yield return null;
        }
        Line($"  the source of the test map: {Mathf.RoundToInt(Utils.DistanceXZ(src, pos))} m from the arena, {biome}");
        // Counts the set bits across the mask, one bit per known cell.
        int under = fogmap != null ? fogmap.Sum(x => Convert.ToString(x, 2).Count(ch => ch == '1')) : 0;
        // The probes check the ring's shape: 600 m east falls inside it, 600 m west fails the east
        // test, and 1200 m north lies past the 900 m rim.
        t.ok(fogmap != null && under > 40 && farSeen(src + new Vector3(600f, 0f, 0f)) && !farSeen(src - new Vector3(600f, 0f, 0f)) && !farSeen(src + new Vector3(0f, 0f, 1200f)),
            $"the made-up fog folded: {under} known cells; east of the source known, west and far north not");
        var name = "f1205" + UnityEngine.Random.Range(0, 99999);
        var withFog = TreasureMaps.ServerMake(name, src, 1, biome, "", null, fogmap);
        bool spotOk = withFog != null && farSeen != null && farSeen(withFog.Pos);
        // When no search found room, only a chest in state 1 is required, which accepts the
        // fallback placement.
        t.ok(withFog != null && withFog.State == 1 && (farSrc != null ? spotOk : true),
             "the server buried the chest " + (spotOk ? "in the known land" : "by the old search")
             + ": " + (withFog == null ? "-" : Mathf.RoundToInt(Utils.DistanceXZ(withFog.Pos, src)) + " m away, state " + withFog.State));
        t.ok(farSrc != null, "the known land here has room by the server's own search (else this run proved only the fallback)");

        t.c = pos + new Vector3(0f, 0f, 3000f);
        Func<Vector3, bool> covered = TreasureMaps.FogOf(TreasureMaps.FogMask(t.covered));
        TreasureMaps.Record far = null; Heightmap.Biome farb = default;
        foreach (var b in TreasureMaps.Lands)
        { far = TreasureMaps.FindSeen("far1205-" + b, pos, b, new System.Random(7), covered, 250f, 1400f);
            if (far != null) { farb = b; break; } }
        // A chest found here must stand in the covered land and within 796 m of t.c.
        t.ok(far == null || (covered(far.Pos) && Utils.DistanceXZ(far.Pos, t.c) < 796f),
            "known land 3 km away: " + (far == null ? "no room in it for any biome (crowded test world)" : "the chest of " + farb + " inside it, " + Mathf.RoundToInt(Utils.DistanceXZ(far.Pos, pos)) + " m from the source"));

        // A known spot with no room of its own for the biome: the chest goes to the nearest place
        // past its edge.
        t.spot = pos;
        Func<Vector3, bool> uncovered = TreasureMaps.FogOf(TreasureMaps.FogMask(t.open));
        TreasureMaps.Record disc = null; Heightmap.Biome discb = default;
        foreach (var b in TreasureMaps.Lands)
        {
            // Biomes that already have room inside the spot are skipped; only a biome that has to
            // go past the edge tests this case.
            if (TreasureMaps.FindSeen("edge1205s-" + b, t.spot, b, new System.Random(3), uncovered, 250f, 1400f) != null) continue;
            disc = TreasureMaps.FindNearSeen("edge1205-" + b, t.spot, b, new System.Random(3), uncovered, 250f, 24);
            if (disc != null) { discb = b; break; }
            yield return null;
        }
        var off = disc != null ? Utils.DistanceXZ(disc.Pos, t.spot) : -1f;
        t.ok(disc != null && !uncovered(disc.Pos) && off < 3606f,
            $"no room for {discb} in a known spot of 150 m: the chest lies past its edge, {Mathf.RoundToInt(off)} m from the spot");

        // An Ashlands map with only a spot of another biome known.
        var bio = WorldGenerator.instance.GetBiome(t.spot.x, t.spot.z, LumClipMax, false);
        var name2 = "h1205" + UnityEngine.Random.Range(0, 99999);
        var high = TreasureMaps.ServerMake(name2, pos, 240, Heightmap.Biome.AshLands, "", null, TreasureMaps.FogMask(t.open));
        // The chest must follow the known land rather than the requested biome, while keeping at
        // least the requested level.
        t.ok(bio == Heightmap.Biome.AshLands || (high != null && high.State == 1 && uncovered(high.Pos) && high.Biome != Heightmap.Biome.AshLands && high.Level >= 240),
             $"an Ashlands map, only a spot of {bio} known: the chest in the known spot ({(high == null ? "-" : high.Biome + AgComma + Mathf.RoundToInt(Utils.DistanceXZ(high.Pos, t.spot)) + " m from its middle, level " + high.Level)})");

        // no mask: the old search decides alone
        var name3 = "g1205" + UnityEngine.Random.Range(0, 99999);
        // A fog that is nowhere lifted; only a non-null record is required.
        var none = TreasureMaps.ServerMake(name3, pos, 1, biome, "", null, TreasureMaps.FogMask(q => false));
        t.ok(none != null, "nothing known: no mask, the old search decides alone (state " + (none == null ? (int?)null : none.State) + ")");

        // Removes all three maps this step made, whatever the checks found.
        foreach (var m in new[] { name, name3, name2 }) { TreasureMaps.ServerDiscard(m, 0, out string _); }
        Clear(p);
        Line("  tmapfog1205: " + (t.bad == 0 ? "OK" : t.bad + " problem(s)"));
        Line("  errors: " + ErrStop());
        yield break;
    }

    // A land offered only from known ground. Asserts what the player can see, against what was
    // asked.
    static IEnumerator TmapKnown1128Step(Player p) {
        ErrStart();
        var t = new T { bad = 0 }; Clear(p);
        yield return ToArena(p);
        t.o = new Vector3(p.transform.position.x, 0f, p.transform.position.z);

        var fog = TreasureMaps.Fog();
        t.ok(fog != null && fog(t.o), "the game's own fog test answers, and the ground under the feet is uncovered");
        var arena = t.o;
        t.seen = null; t.want = Heightmap.Biome.Meadows;
        var spots = new List<Vector3>();
        // The loop stops as soon as one offered spot passes t.fit, or after 33 tries on the same
        // ring pattern as the fog test.
        for (int tryAt = 0; tryAt < 33 && !spots.Any(t.fit); tryAt++)
        {
            t.o = tryAt == 0 ? arena : arena + Quaternion.Euler(0f, tryAt * 45f, 0f) * Vector3.forward * (2000f + (tryAt - 1) / 8 * 2000f);
            Vector3 at = t.o;
            // The same half ring as the fog test, but kept on t so that the checks further down
            // test against it.
            t.seen = q => { float d = Utils.DistanceXZ(q, at); return d > 300f && d < 900f && q.x > at.x; };
            foreach (var b in TreasureMaps.Lands)
            {
                t.want = b;
                spots = TreasureMaps.Known("k1128-" + b + tryAt, at, b, t.seen, 250f, 1400f);
                // Stops at the first biome where at least one offered spot passes the server's
                // Valid test.
                if (spots.Any(s => TreasureMaps.Valid(s, b, out float _, out string _, null))) break;
            }
            if (tryAt % 4 == 3) yield return null;
        }
        Line($"  the source of the test map: {Mathf.RoundToInt(Utils.DistanceXZ(t.o, arena))} m from the arena, {t.want}");
        t.ok(spots.Count > 0 && spots.Count <= 24 && spots.All(t.seenFit),
            $"{spots.Count} spot(s) of {t.want} offered, every one under lifted fog and on fit ground");
        t.id = "k1128" + UnityEngine.Random.Range(0, 99999);
        // Tallies identical verdicts, so the line reads, for example, "3 A, 1 B" for whatever
        // verdict strings t.verdict returns.
        var verdict = spots.Select(t.verdict).GroupBy(x => x).Select(g => g.Count() + " " + g.Key);
        int fit = spots.Count(t.serverFit);
        Line("  the server's verdict on the spots: " + string.Join(AgComma, verdict));
        // This time the server gets a spot list and no fog mask.
        t.rec = TreasureMaps.ServerMake(t.id, t.o, 1, t.want, "", spots, null);
        bool atSpot = t.rec != null && t.seen(t.rec.Pos) && spots.Any(t.atRec);
        // With fit spots, the chest must sit on one of them. With none, it must not, which shows
        // that the old search chose the place.
        t.ok(t.rec != null && t.rec.State == 1 && (fit > 0 ? atSpot : !atSpot),
            $"{fit} spot(s) fit for the server -> the chest {(atSpot ? "at an offered spot" : "by the old search")}: {(t.rec == null ? "-" : Mathf.RoundToInt(Utils.DistanceXZ(t.rec.Pos, t.o)) + " m away, state " + t.rec.State)}");
        t.ok(fit > 0, "at least one offered spot is fit for the server here (else this run proved only the fallback)");

        t.o = arena;
        t.c = t.o + new Vector3(0f, 0f, 3000f);
        t.farSeen = t.farLand;
        // Takes the biome that t.rank ranks highest.
        var most = TreasureMaps.Lands.OrderByDescending(t.rank).First();
        var far = TreasureMaps.Known("f1128-" + most, t.o, most, t.farSeen, 250f, 1400f);
        t.ok(far.Count == 0 || far.All(t.farSeen), $"known land 3 km away: {far.Count} spot(s) of {most}, all inside it");

        // nothing uncovered: no spots offered, the old search decides alone
        var nothing = TreasureMaps.Known("n1128", t.o, t.want, q => false, 250f, 1400f);
        var idNone = "n1128" + UnityEngine.Random.Range(0, 99999);
        // An empty spot list with no mask leaves the choice to the old search.
        var fallback = TreasureMaps.ServerMake(idNone, t.o, 1, t.want, "", nothing, null);
        t.ok(nothing.Count == 0 && fallback != null,
            $"nothing uncovered: no spots offered, the old search decides alone (state {fallback?.State}{(fallback != null && fallback.State == 9 ? " - this crowded test world has no free land of the biome near the arena" : "")})");

        foreach (var m in new[] { t.id, idNone }) { TreasureMaps.ServerDiscard(m, 0, out string _); }
        Clear(p);
        Line("  tmapknown: " + (t.bad == 0 ? "OK" : t.bad + " problem(s)"));
        Line("  errors: " + ErrStop());
        yield break;
    }
}

}
