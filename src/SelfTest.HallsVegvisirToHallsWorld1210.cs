/*
 * Runs two coroutine steps of the in-game self-test; each resets the shared error capture and the
 * acBad counter, moves the player to the arena, and ends with one summary line. The first step
 * resets every entrance mark from one site list taken at the start, so each phase starts with no
 * Halls marks counted. It then checks the waystone readings, the pt_halls mark and respawn
 * commands, and the pin counts against the number of sites per biome. The second step compares
 * biome discovery, fog pixels and saved pins after a wait in three places: outside, inside a
 * launched run's lobby, and after the return. It then restores the fog pixels it reset.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Managers;
using PassiveTree.Encounters;
using PassiveTree.Encounters.Halls;
using UnityEngine;
using UObject = UnityEngine.Object;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        private static IEnumerator HallsVegvisirStep(Player p)
        {
            // acBad is read in the last line to choose between OK and a problem count, so it must
            // start at zero for each step.
            ErrStart();
            acBad = 0;
            yield return ToArena(p);

            // The world's entrance sites, counted by biome.
            Vector3 at = p.transform.position;
            // This list is taken once and reused for every later reset and expected count,
            // including after the respawn command.
            List<HallsGate.EntranceSite> sites = HallsGate.KnownSites();
            Line($"  sites: {sites.Count} - " + string.Join(AgComma, sites.GroupBy(s => s.Biome).Select(g => g.Key + " " + g.Count() + " (" + g.Count(s => s.Exact) + " placed)")));
            Ac(sites.Count > 0, "the world has entrance sites");
            foreach (HallsGate.EntranceSite s in sites)
            {
                // Noting every site with known: true leaves Pins.Count(Halls) at zero, as the
                // checks after each such loop expect, so the first reading can be expected to add
                // exactly one mark.
                Pins.Note(Pins.Kind.Halls, s.Key, s.Pos, 1e9f, "", placed: false, known: true);
            }

            // A reading at the Elder's place marks the nearest Black Forest entrance, further readings the rest of that biome.
            ZoneSystem zs = ZoneSystem.instance;
            Heightmap.Biome bf = Heightmap.Biome.BlackForest;
            // mine bounds the loop below and is the expected final count; when it is zero, the
            // first checks pass without any reading having to succeed.
            int mine = MineSites(bf);
            HallsGate.EntranceSite nW = HallsVegvisir.Reveal("GDKing", at);
            // The expected entrance is worked out apart from Reveal: the nearest site that passes
            // ReadAt, by XZ distance from the player, whose key must match the one Reveal
            // returned.
            HallsGate.EntranceSite nN = sites.Where(ReadAt).OrderBy(s => Utils.DistanceXZ(at, s.Pos)).FirstOrDefault();
            bool readingRead = mine == 0 || (nW != null && nN != null && nW.Key == nN.Key && KnownSitesOf(bf) == 1 && Pins.Count(Pins.Kind.Halls) == 1);
            Ac(readingRead, $"GDKing: the nearest Black Forest entrance is marked ({nW?.Key} at {nW?.Pos}, nearest {nN?.Key}), only it ({Pins.Count(Pins.Kind.Halls)} on the map)");
            if (nW != null)
            {
                // The mark's stored position must lie within 1 m of the site on the XZ plane;
                // height is ignored.
                Pins.Where(nW.Key, out Vector3 markAt);
                Ac(Utils.DistanceXZ(markAt, nW.Pos) < 1f, $"the mark stands at the site ({markAt}), exact {nW.Exact}, label «{HallsGate.PinLabel(p, nW.Level)}»");
            }
            // Together with the first reading this makes mine + 1 readings in all. For example,
            // with mine 3, readings two and three mark the rest and the fourth adds nothing, so
            // the count must still be 3.
            for (int k = 0; k < mine; k++)
            {
                HallsVegvisir.Reveal("GDKing", at);
            }
            Ac(KnownSitesOf(bf) == mine && Pins.Count(Pins.Kind.Halls) == mine, $"more readings: every Black Forest entrance one by one ({KnownSitesOf(bf)}/{mine}), nothing of other biomes");
            Ac(mine == 0 || (HallsVegvisir.Reveal("GDKing", at) != null && Pins.Count(Pins.Kind.Halls) == mine), "all of them on the map: the reading shows them again (owner 05.12.2026), nothing new added");

            // Each boss's place marks one entrance of its biome; other places and distant readings mark nothing.
            Heightmap.Biome sw = sites.Any(s => s.Biome == Heightmap.Biome.Meadows) ? Heightmap.Biome.Meadows : Heightmap.Biome.BlackForest;
            // Eikthyrnir expects Meadows only if some Meadows site exists, and otherwise Black
            // Forest. Each boss location is paired with the biome whose entrance it must mark.
            foreach ((string r, Heightmap.Biome want) in new[] { ("Eikthyrnir", sw), ("Bonemass", Heightmap.Biome.Swamp), ("Dragonqueen", Heightmap.Biome.Mountain), ("GoblinKing", Heightmap.Biome.Plains), ("Mistlands_DvergrBossEntrance1", Heightmap.Biome.Mistlands), ("FaderLocation", Heightmap.Biome.AshLands), ("DN_Bossroom", Heightmap.Biome.DeepNorth) })
            {
                int before = Pins.Count(Pins.Kind.Halls);
                // When every site of the biome is already known, the reading may return a site but
                // must add no mark.
                bool already = KnownSitesOf(want) >= MineSites(want);
                HallsGate.EntranceSite f = HallsVegvisir.Reveal(r, at);
                // A biome without sites expects null. Otherwise the count must grow by one, for
                // example from 4 to 5, unless the biome was already fully known.
                bool ok = MineSites(want) == 0 ? f == null : f != null && f.Biome == want && Pins.Count(Pins.Kind.Halls) == before + (already ? 0 : 1);
                Ac(ok, $"{r}: one {want} entrance marked ({f?.Key ?? AgNone}; sites of the biome {MineSites(want)})");
            }
            // This reset brings the count back to zero so that the next two checks can require
            // that nothing at all was marked.
            foreach (HallsGate.EntranceSite s in sites)
            {
                Pins.Note(Pins.Kind.Halls, s.Key, s.Pos, 1e9f, "", placed: false, known: true);
            }
            Ac(HallsVegvisir.Reveal("PlaceofMystery1", at) == null && HallsVegvisir.Reveal("Hildir_crypt", at) == null && Pins.Count(Pins.Kind.Halls) == 0, "other locations (a place of mystery, Hildir's crypt) mark no entrance");
            // The reading point is moved 200 m along x while the player stays put.
            Ac(HallsVegvisir.Reveal("GDKing", at + new Vector3(200f, 0f, 0f)) == null && Pins.Count(Pins.Kind.Halls) == 0, "a reading 200 m away from the player marks nothing");

            // A vegvisir of the Elder used by the player marks through the same reading.
            GameObject vg = new GameObject("PT_TestVegvisir_GDKing");
            // A temporary waystone is placed 2 m in front of the player so Interact can be called
            // on it; it is destroyed after the check.
            vg.transform.position = at + p.transform.forward * 2f;
            Vegvisir vv = vg.AddComponent<Vegvisir>();
            vv.m_locations.Add(new Vegvisir.VegvisrLocation { m_locationName = "GDKing", m_pinName = "$enemy_gdking", m_pinType = Minimap.PinType.Boss, m_showMap = false });
            bool used = vv.Interact(p, hold: false, alt: false);
            // The wait of 1.5 s lets the interaction's effect land before the mark count is read.
            yield return W(1.5f);
            // Since the last reset left no marks, one Black Forest entrance is expected, as with
            // the direct reading.
            Ac(used && (mine == 0 || KnownSitesOf(bf) == 1), $"a vegvisir of the Elder read by the player (Vegvisir.Interact): used {used}, Black Forest entrances on the map {KnownSitesOf(bf)}");
            UObject.Destroy(vg);

            // The same key is noted twice; the second call passes a new position 30 m and 10 m
            // away and must move the mark there, within 0.6 m.
            Pins.Note(Pins.Kind.Halls, "vegtest", at, 1e9f, "t", placed: false, known: false);
            Pins.Note(Pins.Kind.Halls, "vegtest", at + new Vector3(30f, 0f, 10f), 1f, "t", false, false, Pins.Overlay.None, true);
            Pins.Where("vegtest", out Vector3 moved);
            Ac(Utils.DistanceXZ(moved, at + new Vector3(30f, 0f, 10f)) < 0.6f, $"a known mark takes the entrance's own position ({moved})");

            // pt_halls mark: every entrance on the map, a second call adds nothing.
            Pins.Note(Pins.Kind.Halls, "vegtest", at, 1e9f, "", placed: false, known: true);
            // Together with the vegtest key noted known just above, this leaves no Halls marks
            // counted, so MarkMine's return must equal the site count.
            foreach (HallsGate.EntranceSite s in sites)
            {
                Pins.Note(Pins.Kind.Halls, s.Key, s.Pos, 1e9f, "", placed: false, known: true);
            }
            // A second MarkMine call must return 0, because every entrance is marked by then.
            int marked = HallsCommands.MarkMine();
            Ac(marked == sites.Count && Pins.Count(Pins.Kind.Halls) == sites.Count && HallsCommands.MarkMine() == 0, $"pt_halls mark: every entrance on the map ({marked}/{sites.Count}), a second time nothing new");

            // pt_halls respawn: every site reported, no placed entrance lost.
            int exactBefore = sites.Count(s => s.Exact);
            // Only the first line of the report is printed. The check needs that line to start
            // with the site count, and the number of exact sites, read from a fresh KnownSites,
            // must not drop.
            string report = HallsGate.ServerRespawn();
            Line("  " + report.Split(new[] { '\n' })[0]);
            Ac(report.StartsWith($"Halls of Oaths: {sites.Count} sites") && HallsGate.KnownSites().Count(s => s.Exact) >= exactBefore, "pt_halls respawn: every site reported, every placed entrance kept");
            // The final reset leaves no entrance marks behind for the steps that follow.
            foreach (HallsGate.EntranceSite s in sites)
            {
                Pins.Note(Pins.Kind.Halls, s.Key, s.Pos, 1e9f, "", placed: false, known: true);
            }

            Line($"  hallsvegvisir: {(acBad == 0 ? "OK" : acBad + " problem(s)")}; errors: {ErrStop()}");
        }

        // ---------------- hallsworld1210 ----------------
        // The halls' own space: inside, no biome is found, no fog lifts and no saved mark lands on the world map; outside all works as before.
        private static IEnumerator HallsWorld1210Step(Player p)
        {
            ErrStart();
            acBad = 0;
            Clear(p);
            // God mode keeps the player alive through the teleports and waits of this step.
            p.SetGodMode(true);
            yield return ToArena(p);
            // These are reassigned after each move, because the local player and its position
            // change when the run is entered and left.
            Player lp; Vector3 where; long me;
            HmPurgeMine(p);
            lp = Player.m_localPlayer;
            me = lp.GetPlayerID();
            where = lp.transform.position;

            // Outside: a forgotten biome is found again and cleared fog lifts again.
            Minimap mm = Minimap.instance;
            // Each reset fog pixel is stored as y * textureSize + x. For example, with size 2048,
            // x 5 and y 3 give 6149, which the end of the step splits back into 6149 % 2048 = 5
            // and 6149 / 2048 = 3.
            List<int> forgot = new List<int>();
            HallMaps.HallMapRun box = null;
            // Pix does nothing when the minimap or its fog texture is missing, so only pixels it
            // actually changed are recorded for restoring.
            void Pix(int x, int y) { if ((UObject)mm != (UObject)null && mm.m_fogTexture != null) { mm.m_fogTexture.SetPixel(x, y, Color.white); forgot.Add(y * mm.m_textureSize + x); } }
            string world = SelfTest.BiomeName(where);
            try
            {
                // The biome is forgotten and the current biome data cleared, so the wait that
                // follows shows whether discovery happens again.
                lp.m_knownBiome.Remove(world);
                lp.m_currentBiomeData = null;
                SelfTest.FogClear(where, 2, Pix);
                // Radius 2 covers the 5 × 5 block that the messages count as 25 pixels.
                int cleared = SelfTest.FogLifted(where, 2);
                yield return SelfTest.W(3f);
                Ac(lp.m_knownBiome.Contains(world), $"outside: the biome forgotten ({world}) is found again");
                Ac(SelfTest.FogLifted(where, 2) > cleared, $"outside: the fog cleared around the player lifts again ({cleared} -> {SelfTest.FogLifted(where, 2)} of 25 pixels)");

                // A run launched and its lobby entered.
                HallMaps.HallMap map = HmDeepMap();
                // The map id goes into hmTestMaps, the list shared with the other Hm helpers.
                hmTestMaps.Add(map.Id);
                (bool launched, string detail, _) = HmLaunch(map, me);
                Ac(launched, $"a run launched: {detail}");
                // The lobby helper hands back the run through the callback; box stays null if no
                // lobby was reached.
                yield return HmEnterLobby(Player.m_localPlayer, map, r => box = r);
                Ac(box != null, "the run's lobby is here");

                // Inside: biome, fog and saved marks stay as they were.
                if (box != null)
                {
                    lp = Player.m_localPlayer;
                    Vector3 slot = lp.transform.position;
                    Ac(HallsFloor.In(slot) && HallsFloor.Me, $"the player stands in the halls' space (y {slot.y:0})");
                    string biome2 = SelfTest.BiomeName(slot);
                    Heightmap.Biome was = lp.GetCurrentBiome();
                    // Remove returns whether the biome was known. That flag lets it be put back
                    // afterwards, so the test does not leave a biome forgotten.
                    bool preexist = lp.m_knownBiome.Remove(biome2);
                    lp.m_currentBiomeData = null;
                    SelfTest.FogClear(slot, 2, Pix);
                    int clearedIn = SelfTest.FogLifted(slot, 2);
                    int marksBefore = SelfTest.SavedMarks();
                    // The wait inside is twice as long as outside, so a missing discovery is not
                    // just a matter of timing.
                    yield return SelfTest.W(6f);
                    Ac(!lp.m_knownBiome.Contains(biome2), $"inside: the biome under the slot ({biome2}, known before: {preexist}) is not found");
                    Ac(lp.GetCurrentBiome() == was, $"inside: the current biome stays the world's one ({was}, now {lp.GetCurrentBiome()})");
                    Ac(SelfTest.FogLifted(slot, 2) == clearedIn, $"inside: the fog under the player stays ({clearedIn} -> {SelfTest.FogLifted(slot, 2)} of 25 pixels lifted)");
                    Ac(SelfTest.SavedMarks() == marksBefore, $"inside: no saved mark appears on the world map ({marksBefore} -> {SelfTest.SavedMarks()})");
                    // Saved marks in the halls' space are taken off the world's map; a death mark there and a mark on the world's plane stay.
                    if (preexist)
                    {
                        lp.m_knownBiome.Add(biome2);
                    }
                    // Three pins probe Tidy: a normal pin in the halls' space, a death pin 1 m
                    // beside it, and a pin at y 0 on the world's plane. Only the first may be
                    // removed, so taken must be 1.
                    Minimap.PinData pd = mm.AddPin(slot, Minimap.PinType.Icon3, "hallsworld-stray", true, false, 0L, default(Splatform.PlatformUserID));
                    Minimap.PinData pk = mm.AddPin(slot + Vector3.right, Minimap.PinType.Death, "hallsworld-death", true, false, 0L, default(Splatform.PlatformUserID));
                    Minimap.PinData pw = mm.AddPin(new Vector3(slot.x, 0f, slot.z), Minimap.PinType.Icon3, "hallsworld-world", true, false, 0L, default(Splatform.PlatformUserID));
                    int taken = PassiveTree.Encounters.Halls.HallsNoWorld.Tidy(mm);
                    Ac(taken == 1 && !mm.m_pins.Contains(pd) && mm.m_pins.Contains(pk) && mm.m_pins.Contains(pw), $"a saved mark in the halls' space is taken off ({taken} taken), a death mark there and a mark on the world's plane stay");
                    // The stray pin is expected to be gone already, so only the two kept pins are
                    // removed here.
                    mm.RemovePin(pk);
                    mm.RemovePin(pw);
                }
            }
            finally
            {
                // A player still up in the halls' space goes back to where the test began.
                Player back = Player.m_localPlayer;
                // A height above 3000 is taken as still being in the halls' space; the player
                // returns 1 m above the starting point.
                if ((UObject)back != (UObject)null && back.transform.position.y > 3000f)
                {
                    back.TeleportTo(where + Vector3.up, Quaternion.identity, true);
                }
            }

            // Out again: once back in the world, the biome is found and the fog lifts.
            int postExit;
            // The loop waits at most 80 × 0.25 s = 20 s for a local player who is not teleporting
            // and is back below 3000. postExit is reused afterwards as a fog count.
            for (postExit = 0; postExit < 80 && ((UObject)Player.m_localPlayer == (UObject)null || Player.m_localPlayer.IsTeleporting() || Player.m_localPlayer.transform.position.y > 3000f); postExit++)
            {
                yield return SelfTest.W(0.25f);
            }
            lp = Player.m_localPlayer;
            if ((UObject)lp != (UObject)null && !PassiveTree.Encounters.Halls.HallsFloor.Me)
            {
                where = lp.transform.position;
                world = SelfTest.BiomeName(where);
                lp.m_knownBiome.Remove(world);
                lp.m_currentBiomeData = null;
                SelfTest.FogClear(where, 2, Pix);
                postExit = SelfTest.FogLifted(where, 2);
                yield return SelfTest.W(3f);
                Ac(lp.m_knownBiome.Contains(world) && SelfTest.FogLifted(where, 2) > postExit, $"out again: the biome ({world}) is found and the fog lifts ({postExit} -> {SelfTest.FogLifted(where, 2)})");
            }
            else
            {
                Ac(false, "out again: the player did not come back to the world");
            }
            // The recorded indices are turned back into x and y and explored again, undoing every
            // pixel that Pix reset during the step.
            foreach (int i in forgot)
            {
                int ts = mm.m_textureSize;
                mm.Explore(i % ts, i / ts);
            }
            // Apply pushes the pixel changes to the texture; without it, they would stay in memory
            // only.
            mm.m_fogTexture.Apply();
            SelfTest.HmCleanup();
            Clear(Player.m_localPlayer);
            Line($"  hallsworld1210: {(acBad == 0 ? "OK" : acBad + " problem(s)")}; errors: {ErrStop()}");
        }
    }
}
