/*
 * Runs as a coroutine that tests treasure-map seeking on the large world map. It clears the
 * player's old maps, buries three treasures around the player and hands over their map items. It
 * then lays map A's paper over the world map at chosen places and sizes, waits in real time after
 * each move, and checks the seeker's step, ping count, charge and found or marked state. Every
 * check goes through Ac, which adds failures to acBad, and screenshots are taken at key moments.
 * Map B covers a paper moved through a shared world key; map C covers a find by another player,
 * shutting the map mid-flare, relocation and deletion.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using PassiveTree.Encounters;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        /// <summary>
        /// Tests treasure-map dowsing on the world map. It checks the camera
        /// shake setting and the steps of the answer by distance. It checks that
        /// a paper of the wrong size only gives the faint step and never locks,
        /// and that the place is silent past the range and on a quick sweep. It
        /// checks the pings and the shake close by. It checks that the seeking is
        /// told to other players and that their pings show on this player's
        /// paper. It checks the lock, the flare, the sounds and the mark, that the
        /// marked map is spent, and that opening the chest clears the mark. It
        /// covers a paper moved by another player's hand and a map found by
        /// another player. It covers shutting the world map during the flare, and
        /// relocating and deleting a map. At the end it cleans up and reports.
        /// </summary>
        private static System.Collections.IEnumerator TmapDowse1208Step(Player p)
        {
            // ErrStart is paired with ErrStop on the last line. Resetting acBad makes the closing
            // OK or problem count cover this run only.
            SelfTest.ErrStart();
            SelfTest.acBad = 0;
            SelfTest.Clear(p);
            p.SetGodMode(true);
            yield return SelfTest.ToArena(p);
            // The bag is copied to an array first, so RemoveItem does not change the collection
            // the foreach walks. Only the three maps made below stay in the bag.
            ItemDrop.ItemData[] held = p.GetInventory().GetAllItems().ToArray();
            foreach (ItemDrop.ItemData item in held)
            {
                if (TreasureMaps.IsMap(item))
                {
                    p.GetInventory().RemoveItem(item);
                }
            }
            // The custom-data entry under this key is removed here and again before Finish, so the
            // run starts and ends without it.
            p.m_customData.Remove("pt.tmap.open");
            SelfTest.DwSweep(p);
            yield return SelfTest.W(0.5f);
            // With ShakeAlways off, the shake obeys the game's camera-shake setting. When Shakes
            // is on, Shake(5, 0.1) must lift ShakePeak to at least 5; when it is off, the peak
            // must stay at 0. ShakeAlways is then turned on, so later shake checks do not depend
            // on that setting.
            TreasureMapDowseFx.ShakeAlways = false;
            TreasureMapDowseFx.ShakePeak = 0f;
            bool camShake = TreasureMapDowseFx.Shakes;
            TreasureMapDowseFx.Shake(5f, 0.1f);
            SelfTest.Ac(camShake ? (TreasureMapDowseFx.ShakePeak >= 5f) : (TreasureMapDowseFx.ShakePeak <= 0f), "the game's camera shake setting is " + (camShake ? "on" : "off") + ": the map " + (camShake ? "shakes" : "stays still"));
            TreasureMapDowseFx.ShakeAlways = true;
            TreasureMapDowseFx.ShakePeak = 0f;
            yield return SelfTest.W(SelfTest.ArenaBumpsMax);
            // The hex tick count gives this run's treasure ids their own prefix, distinct from ids
            // left by an earlier run.
            string tag = "dw" + ((uint)Environment.TickCount).ToString("x");
            Vector3 here = p.transform.position;
            Vector3 fw = SelfTest.Fw(p);
            Vector3 side = Vector3.Cross(fw, Vector3.up);
            // A lies 40 m ahead, B lies 60 m behind and 30 m aside, and C lies 70 m aside. The
            // fixed Random seeds make each treasure come out the same every run.
            TreasureMaps.Record recA = TreasureMaps.ServerMakeAt(tag + "a", here + fw * 40f, new System.Random(21), null);
            TreasureMaps.Record recB = TreasureMaps.ServerMakeAt(tag + "b", here - fw * 60f + side * 30f, new System.Random(22), null);
            TreasureMaps.Record recC = TreasureMaps.ServerMakeAt(tag + "c", here + side * 70f, new System.Random(23), null);
            // These ids drive Finish and the world-key cleanup at the end.
            var ids = new List<string>
            {
                recA.Id,
                recB.Id,
                recC.Id
            };
            ItemDrop.ItemData itemA = TreasureMaps.ItemFor(recA);
            ItemDrop.ItemData itemB = TreasureMaps.ItemFor(recB);
            ItemDrop.ItemData itemC = TreasureMaps.ItemFor(recC);
            p.GetInventory().AddItem(itemA);
            p.GetInventory().AddItem(itemB);
            p.GetInventory().AddItem(itemC);
            Minimap map = Minimap.instance;
            SelfTest.Ac(map != null, "the world map is here");
            // The world map's root position is kept so that, after the flare, the check can
            // require the shake to leave it exactly where it was.
            Vector3 rootAt = (map != null) ? map.m_largeRoot.transform.localPosition : Vector3.zero;
            yield return SelfTest.W(0.6f);
            // Marks from earlier play are counted and listed here. The final check then compares
            // the count against this number instead of zero.
            int marksBefore = TreasureMapDowse.Marks;
            if (marksBefore > 0)
            {
                SelfTest.Line("  (marks already on this world's map: " + string.Join(SelfTest.AgComma, TreasureMapDowse.MarkIds) + "; found keys: " + string.Join(SelfTest.AgComma, WorldKeys.Names("pov_tmapfound_")) + ")");
            }
            // Without a world map, the run goes straight to the same cleanup as the normal end.
            if (map == null)
            {
                SelfTest.Finish(p, ids);
                TreasureMapDowseFx.ShakeAlways = false;
                SelfTest.Line("  tmapdowse1208: " + ((SelfTest.acBad == 0) ? "OK" : (SelfTest.acBad + " problem(s)")));
                SelfTest.Line("  errors: " + SelfTest.ErrStop());
                yield break;
            }
            // Range, exact and hold are read once and logged together with the ping intervals of
            // step 0 and step 4, so a failed run shows the settings it ran with.
            float range = TreasureMapDowse.Range;
            float exact = TreasureMapDowse.Exact;
            float hold = TreasureMapDowse.Hold;
            SelfTest.Line(string.Format("  knobs: range {0:0} m, exact {1:0.#} m, hold {2:0.##} s, pings {3:0.##}..{4:0.##} s", new object[]
            {
                range,
                exact,
                hold,
                TreasureMapDowse.Interval(0),
                TreasureMapDowse.Interval(4)
            }));
            // Band turns a distance into a step. It must give -1 one metre past the range, 4 at
            // the exact distance, and 0 and 2 at the two fractions of the range named in the
            // message.
            SelfTest.Ac(TreasureMapDowse.Band(range + 1f) == -1 && TreasureMapDowse.Band(range * SelfTest.LumShare) == 0 && TreasureMapDowse.Band(exact) == 4 && TreasureMapDowse.Band(range * SelfTest.ArenaBumpsMax) == 2, $"steps of the answer: past the range {TreasureMapDowse.Band(range + 1f)}, at its edge {TreasureMapDowse.Band(range * SelfTest.LumShare)}, a third in {TreasureMapDowse.Band(range * SelfTest.ArenaBumpsMax)}, on the place {TreasureMapDowse.Band(exact)}");
            map.SetMapMode(Minimap.MapMode.Large);
            // m_largeZoom is a private field reached by reflection. If Harmony's AccessTools finds
            // no such field, it returns null and the ?. skips the set.
            AccessTools.Field(typeof(Minimap), "m_largeZoom")?.SetValue(map, 0.075f);
            yield return SelfTest.W(SelfTest.ArenaFlat);
            // Toggle opens map A's paper over the world map. If no window appears, the map is shut
            // and the run cleans up and stops.
            TreasureMapPins.Toggle(recA.Id);
            yield return SelfTest.W(0.8f);
            PinnedMap paper = TreasureMapPins.WindowOf(recA.Id);
            SelfTest.Ac(paper != null && paper.Paper != null && paper.Look != null, "the paper of map A lies over the world map and can seek");
            if (paper == null)
            {
                map.SetMapMode(Minimap.MapMode.Small);
                SelfTest.Finish(p, ids);
                yield break;
            }
            paper.SetAlpha(0.7f);
            // Dividing by 384 gives the cross as a 0..1 fraction of the paper, as the 1 - x terms
            // assume. Edge is its distance to the nearest side. For a cross at (0.2, 0.5), the
            // four distances are 0.2, 0.8, 0.5 and 0.5, so edge is 0.2, it matches cross.x, and
            // dir is right.
            Vector2 cross = TreasureMapPaper.CrossPixel(recA) / 384f;
            float edge = Mathf.Min(Mathf.Min(cross.x, 1f - cross.x), Mathf.Min(cross.y, 1f - cross.y));
            Vector3 dir = ((edge == cross.x) ? Vector3.right : ((edge == 1f - cross.x) ? Vector3.left : ((edge == cross.y) ? Vector3.forward : Vector3.back)));
            float slack = TreasureMapDowse.ScaleSlack;
            // Far is at least 150 m past the range, and also longer than the near side's span at
            // the oversized scale plus 80 m. A cross that far along dir therefore leaves the
            // treasure off the paper.
            float far = Mathf.Max(range + 150f, edge * recA.Size * (1f + slack * 2.2f) + 80f);
            // Fits accepts scales from 1/(1+slack) to 1+slack and rejects 5% beyond either bound.
            // For a slack of 0.1, 1.1 fits but 1.155 does not.
            SelfTest.Ac(TreasureMapDowse.Fits(1f) && TreasureMapDowse.Fits(1f + slack) && TreasureMapDowse.Fits(1f / (1f + slack)) && !TreasureMapDowse.Fits((1f + slack) * 1.05f) && !TreasureMapDowse.Fits(1f / (1f + slack) / 1.05f), $"the size fits within {slack:P0} either way and not beyond");
            // A factor of 1 + 2.2·slack lies well outside the window; for a slack of 0.1 it is
            // 1.22.
            SelfTest.DwSize(paper, recA, 1f + slack * 2.2f);
            yield return SelfTest.W(SelfTest.ArenaBumpsMax);
            SelfTest.DwPlace(paper, recA, recA.Pos + dir * 2f);
            // The wait is long enough for the hold plus nearly two pings at step 1. The paper
            // should show step 1 with at least one ping, and no charge or find, because the scale
            // does not fit.
            yield return SelfTest.W(hold + TreasureMapDowse.Interval(1) * 1.8f);
            SelfTest.Ac(!paper.Seek.Fit && Mathf.Abs(paper.Seek.Scale - (1f + slack * 2.2f)) < 0.03f && paper.Seek.Metres < exact && paper.Seek.Band == 1 && paper.Seek.Pings >= 1 && paper.Seek.Charge <= 0f && !TreasureMapDowse.Found(recA.Id), $"right on the place but x{paper.Seek.Scale:0.00} of the true size: the faint step {paper.Seek.Band} only ({paper.Seek.Pings} ping(s)), the ring does not close, nothing marked");
            yield return SelfTest.Shot("dowse-misfit", 0.05f);
            // The paper is moved away before it shrinks, so the resize happens off the treasure.
            // The zoom may not allow a small enough paper, so the branch compares the real scale
            // with the lower bound, with a 2% margin.
            SelfTest.DwPlace(paper, recA, recA.Pos + dir * far);
            SelfTest.DwSize(paper, recA, 1f / (1f + slack * 2.2f));
            yield return SelfTest.W(SelfTest.ArenaBumpsMax);
            if (paper.Seek.Scale < 1f / (1f + slack) / 1.02f)
            {
                SelfTest.DwPlace(paper, recA, recA.Pos + dir * 2f);
                yield return SelfTest.W(hold + 0.6f);
                SelfTest.Ac(!paper.Seek.Fit && paper.Seek.Band == 1 && paper.Seek.Charge <= 0f && !TreasureMapDowse.Found(recA.Id), $"too small (x{paper.Seek.Scale:0.00}): the same");
            }
            else
            {
                SelfTest.Line($"  (the paper cannot be made too small at this zoom: x{paper.Seek.Scale:0.00} is its least, and that fits)");
            }
            // Back at the oversized scale, with the cross far along dir, the treasure is no longer
            // under the paper and the answer must be silence. pingsBefore is the baseline for the
            // next count.
            SelfTest.DwSize(paper, recA, 1f + slack * 2.2f);
            yield return SelfTest.W(0.2f);
            SelfTest.DwPlace(paper, recA, recA.Pos + dir * far);
            yield return SelfTest.W(TreasureMapDowse.Interval(0) * 0.8f);
            int pingsBefore = paper.Seek.Pings;
            SelfTest.Ac(!paper.Covers(recA.Pos) && !paper.Seek.Under && paper.Seek.Band == -1, $"the wrong size, {far:0} m off, the place not under the paper: silence");
            // From the cross, the paper reaches (1 - edge)·Size·Scale along dir. Placing the cross
            // at Pos - dir·under puts the treasure that far along dir, at a fraction of the span
            // and never more than three ranges away.
            float under = Mathf.Min((1f - edge) * recA.Size * paper.Seek.Scale * SelfTest.LumShare, range * 3f);
            SelfTest.DwPlace(paper, recA, recA.Pos - dir * under);
            yield return SelfTest.W(TreasureMapDowse.Interval(0) * 1.7f);
            // Only when the treasure lies more than 10 m past the range can the covering rule be
            // told apart from plain distance. Then the expected result is step 0 with one or two
            // pings in 1.7 step-0 intervals.
            if (under > range + 10f)
            {
                SelfTest.Ac(paper.Covers(recA.Pos) && paper.Seek.Under && !paper.Seek.Fit && paper.Seek.Metres > range && paper.Seek.Band == 0 && paper.Seek.Pings - pingsBefore >= 1 && paper.Seek.Pings - pingsBefore <= 2 && paper.Seek.Charge <= 0f, $"the wrong size (x{paper.Seek.Scale:0.00}), the cross {paper.Seek.Metres:0} m off, but the place lies under the paper: the faintest step, {paper.Seek.Pings - pingsBefore} ping(s)");
            }
            else
            {
                SelfTest.Ac(paper.Covers(recA.Pos) && paper.Seek.Under, $"the place lies under the paper {under:0} m off the cross (inside the range at this size - the rule itself is checked next)");
            }
            // Tick is driven directly on a fresh Seeker, with the cross 5 km off and a paper three
            // times the size. The true run, named "under it" in the message, should reach step 0.
            // The false run should stay silent.
            TreasureMapDowse.Seeker seeker = new TreasureMapDowse.Seeker();
            Vector3 faraway = TreasureMapDowse.PointOf(map, recA.Pos + dir * 5000f);
            int pings = 0;
            // Step starts at -2, so a loop that never runs fails the step == 0 check.
            int step = -2;
            float elapsed = 0f;
            while (elapsed < TreasureMapDowse.Interval(0) * 1.7f)
            {
                if (TreasureMapDowse.Tick(seeker, recA, faraway, recA.Size * 3f, true, Time.unscaledDeltaTime, out bool charged) >= 0)
                {
                    pings++;
                }
                step = seeker.Band;
                // A lock adds 100 to the count, so it pushes pings outside the allowed range of 1
                // to 2.
                if (charged)
                {
                    pings += 100;
                }
                yield return null;
                // Time is summed from unscaledDeltaTime after each frame, so the game's time scale
                // does not stretch these waits.
                elapsed += Time.unscaledDeltaTime;
            }
            TreasureMapDowse.Seeker quiet = new TreasureMapDowse.Seeker();
            int quietPings = 0;
            elapsed = 0f;
            while (elapsed < 0.5f)
            {
                if (TreasureMapDowse.Tick(quiet, recA, faraway, recA.Size * 3f, false, Time.unscaledDeltaTime, out bool _) >= 0)
                {
                    quietPings++;
                }
                yield return null;
                elapsed += Time.unscaledDeltaTime;
            }
            SelfTest.Ac(step == 0 && pings >= 1 && pings <= 2 && seeker.Charge <= 0f && quietPings == 0 && quiet.Band == -1, $"a paper three times too big, its cross 5 km away: the place under it - step {step}, {pings} ping(s), no lock; not under it - silence ({quietPings})");
            // Within the fit window (1 + 0.6·slack), farPings is the baseline after the paper
            // settles far away. The second placement at the same spot must add no pings and
            // measure Metres within 6 m of far.
            SelfTest.DwSize(paper, recA, 1f + slack * 0.6f);
            yield return SelfTest.W(0.2f);
            SelfTest.DwPlace(paper, recA, recA.Pos + dir * far);
            yield return SelfTest.W(SelfTest.ArenaFlat);
            int farPings = paper.Seek.Pings;
            SelfTest.DwPlace(paper, recA, recA.Pos + dir * far);
            yield return SelfTest.W(2.4f);
            SelfTest.Ac(Mathf.Abs(paper.Seek.Metres - far) < 6f, $"the cross knows where it lies on the world map: {paper.Seek.Metres:0.0} m from the treasure (laid {far:0} m off)");
            SelfTest.Ac(paper.Seek.Fit && paper.Seek.Band == -1 && paper.Seek.Pings == farPings && !TreasureMapDowse.Found(recA.Id), $"sized right (x{paper.Seek.Scale:0.00}), past the range: silence (step {paper.Seek.Band})");
            // The cross passes a third of the range, sits on the place for 0.08 s, then leaves.
            // That quick sweep must add no ping and no find.
            SelfTest.DwPlace(paper, recA, recA.Pos + dir * (range * SelfTest.ArenaBumpsMax));
            yield return SelfTest.W(0.2f);
            SelfTest.DwPlace(paper, recA, recA.Pos + dir * 2f);
            yield return SelfTest.W(0.08f);
            SelfTest.DwPlace(paper, recA, recA.Pos + dir * far);
            yield return SelfTest.W(0.6f);
            SelfTest.Ac(paper.Seek.Pings == farPings && paper.Seek.Band == -1 && !TreasureMapDowse.Found(recA.Id), $"swept across the very place in a quarter of a second: nothing heard ({paper.Seek.Pings - farPings} pings)");
            // At 0.85 of the range, 1.75 step-0 intervals should give step 0 and one or two pings.
            // edgePings is counted from farPings.
            SelfTest.DwPlace(paper, recA, recA.Pos + dir * (range * 0.85f));
            yield return SelfTest.W(TreasureMapDowse.Interval(0) * 1.75f);
            int edgePings = paper.Seek.Pings - farPings;
            SelfTest.Ac(paper.Seek.Band == 0 && edgePings >= 1 && edgePings <= 2, $"at the edge of the range: the faintest step, {edgePings} ping(s) in {TreasureMapDowse.Interval(0) * 1.75f:0.0} s");
            yield return SelfTest.Shot("dowse-far", 0.05f);
            // ShakePeak is reset and ShakeOff is sampled every frame for 1.6 s at 0.12 of the
            // range. The largest offset, moved, must stay within 1.45 times the peak.
            float moved = 0f;
            TreasureMapDowseFx.ShakePeak = 0f;
            SelfTest.DwPlace(paper, recA, recA.Pos + dir * (range * 0.12f));
            elapsed = 0f;
            while (elapsed < 1.6f)
            {
                moved = Mathf.Max(moved, TreasureMapDowseFx.ShakeOff);
                yield return null;
                elapsed += Time.unscaledDeltaTime;
            }
            // Near pings are whatever came after the far and edge counts.
            int nearPings = paper.Seek.Pings - farPings - edgePings;
            SelfTest.Ac(TreasureMapDowseFx.ShakePeak >= 2.5f && TreasureMapDowseFx.ShakePeak < 4f && moved > SelfTest.ArenaBumpsMax && moved <= TreasureMapDowseFx.ShakePeak * 1.45f, $"close by the world map trembles with each ping: strength {TreasureMapDowseFx.ShakePeak:0.0}, moved {moved:0.00} off its place");
            SelfTest.Ac(paper.Seek.Band == 3 && nearPings >= 3 && paper.Look.Live >= 1, $"close by: step {paper.Seek.Band}, {nearPings} pings in 1.6 s, {paper.Look.Live} ring(s) in the air, the paper swells x{paper.Look.Bump:0.000}");
            yield return SelfTest.Shot("dowse-near", 0.05f);
            // Told counts the seeking messages sent so far; it must be above zero after the pings
            // above.
            int told = TreasureMapDowse.Told;
            SelfTest.Ac(told > 0, $"this player's seeking is told to everybody ({told} messages so far)");
            // Remote hands the seeker to another player, so this game's own answer stops and its
            // rings clear.
            paper.Seek.Remote();
            yield return SelfTest.W(SelfTest.LumShare);
            SelfTest.Ac(!paper.Seek.Mine && paper.Seek.Band == -1 && paper.Look.Live == 0, "the paper in another player's hand: this game's own answer is silent");
            // Hear feeds in the other player's pings: first step 3 with nothing held, which gives
            // one ring; then step 4 held at 0.6, which gives a second ring and sets Held to 0.6.
            // With no further message, Held must fall to 0 within 0.8 s.
            TreasureMapDowse.Hear(recA.Id, 3, 0f, true);
            yield return SelfTest.W(0.15f);
            SelfTest.Ac(paper.Look.Live == 1, $"his ping shows on this player's paper ({paper.Look.Live} ring)");
            TreasureMapDowse.Hear(recA.Id, 4, 0.6f, true);
            yield return SelfTest.W(0.1f);
            SelfTest.Ac(paper.Look.Live == 2 && Mathf.Abs(paper.Look.Held - 0.6f) < 0.01f, $"his closing ring shows too ({paper.Look.Held:0.00})");
            yield return SelfTest.Shot("dowse-echo", SelfTest.LumClipMax);
            yield return SelfTest.W(0.8f);
            SelfTest.Ac(paper.Look.Held <= 0f, "the ring he no longer holds falls back here");
            // Moving the paper to its own spot with true comes before the checks that expect this
            // player's own answers again.
            paper.MoveTo(paper.Rt.localPosition, true);
            // Three metres past exact gives the last step, but the charge stays at 0, so the lock
            // builds only inside exact.
            SelfTest.DwPlace(paper, recA, recA.Pos + dir * (exact + 3f));
            yield return SelfTest.W(hold + 0.8f);
            SelfTest.Ac(paper.Seek.Band == 4 && paper.Seek.Charge <= 0f && !TreasureMapDowse.Found(recA.Id), $"{exact + 3f:0.#} m off: the last step, the lock not held ({paper.Seek.Charge:0.00}), nothing marked");
            // Half the hold should leave the charge partway, above 0.2 and below LumShare.
            SelfTest.DwPlace(paper, recA, recA.Pos + dir * 2f);
            yield return SelfTest.W(hold * 0.5f);
            SelfTest.Ac(paper != null && paper.Seek.Charge > 0.2f && paper.Seek.Charge < SelfTest.LumShare, $"on the place: the ring closes ({((paper != null) ? paper.Seek.Charge : (-1f)):0.00})");
            yield return SelfTest.Shot("dowse-hold", SelfTest.LumClipMax);
            // The sound and play counters are read before the lock, so each later check expects an
            // exact increase.
            int playedBefore = TreasureMapDowseFx.Played;
            float waited = 0f;
            int foundBefore = TreasureMapDowseFx.FoundSounds;
            int stampBefore = TreasureMapDowseFx.StampSounds;
            // This waits up to 3 s for the find, then one more frame so the window's closing
            // shows.
            while (!TreasureMapDowse.Found(recA.Id) && waited < 3f)
            {
                waited += Time.unscaledDeltaTime;
                yield return null;
            }
            SelfTest.Ac(TreasureMapDowse.Found(recA.Id), $"held for {hold:0.##} s: the treasure is found");
            yield return null;
            // Right after the find, the window is gone and one flare plays, but the mark is not
            // yet set; it appears only when the flare ends.
            SelfTest.Ac(TreasureMapPins.WindowOf(recA.Id) == null && !TreasureMapPins.IsOpen(recA.Id) && TreasureMapDowseFx.Playing(recA.Id) && TreasureMapDowseFx.Played == playedBefore + 1 && !TreasureMapDowse.Marked(recA.Id), $"the paper is off the strip's hands and sinks into the map (playing {TreasureMapDowseFx.Playing(recA.Id)}); the mark waits for it ({TreasureMapDowse.Marked(recA.Id)})");
            // heldPeak keeps the shake built during the hold, before the flare raises ShakePeak
            // further.
            float heldPeak = TreasureMapDowseFx.ShakePeak;
            yield return SelfTest.Shot("dowse-1-snap", 0.2f);
            yield return SelfTest.Shot("dowse-2-flare", 0.15f);
            yield return SelfTest.Shot("dowse-3-flare", 0.05f);
            yield return SelfTest.Shot("dowse-4-flare", 0.05f);
            yield return SelfTest.Shot("dowse-5-sink", 0.35f);
            // Mid-flare, exactly one found sound has played and the stamp sound has not.
            SelfTest.Ac(TreasureMapDowseFx.SoundsReady && TreasureMapDowseFx.FoundSounds == foundBefore + 1 && TreasureMapDowseFx.StampSounds == stampBefore, $"the flare has its sound, the cross's own is still to come (both read: {TreasureMapDowseFx.SoundsReady}, found {TreasureMapDowseFx.FoundSounds - foundBefore}, stamp {TreasureMapDowseFx.StampSounds - stampBefore})");
            yield return SelfTest.Shot("dowse-6-sink", 0.35f);
            yield return SelfTest.Shot("dowse-7-sink", SelfTest.ArenaBumpsMax);
            yield return SelfTest.Shot("dowse-8-stamp", 0.1f);
            waited = 0f;
            // This waits up to 8 s for the flare to end. The peak must then reach 20, with the
            // offset at 0 and the root back at rootAt.
            while (TreasureMapDowseFx.Playing(recA.Id) && waited < 8f)
            {
                waited += Time.unscaledDeltaTime;
                yield return null;
            }
            yield return SelfTest.W(0.5f);
            SelfTest.Ac(heldPeak >= 4f && heldPeak < 10f && TreasureMapDowseFx.ShakePeak >= 20f && TreasureMapDowseFx.ShakeOff <= 0f && map.m_largeRoot.transform.localPosition == rootAt, $"the shake grows to the flare: {heldPeak:0.0} while held, {TreasureMapDowseFx.ShakePeak:0.0} at the flare; the map is back where it was ({TreasureMapDowseFx.ShakeOff:0.00} off)");
            SelfTest.Ac(TreasureMapDowseFx.StampSounds == stampBefore + 1, "the cross comes down with its own sound");
            SelfTest.Ac(!TreasureMapDowseFx.Playing(recA.Id) && TreasureMapDowse.Marked(recA.Id), $"the paper is gone, the mark stands on the world map ({TreasureMapDowse.Marks} mark(s))");
            yield return SelfTest.Shot("dowse-9-mark", 0.1f);
            yield return SelfTest.W(1.5f);
            // A spent map is absent from the bag, matched by IdOf, and from the strip's entries.
            SelfTest.Ac(!p.GetInventory().GetAllItems().Any(it => TreasureMaps.IdOf(it) == recA.Id) && !TreasureMapPins.Entries.Any(e => e.Id == recA.Id) && TreasureMapPins.WindowOf(recA.Id) == null, "the marked map is spent: gone from the bag and from the strip");
            TreasureMaps.Record record = TreasureMaps.Get(recA.Id);
            // State 1 is what the message reports as still buried. The record must also keep its
            // cache ZDO, its mark and its found flag.
            bool kept = record != null && record.State == 1 && TreasureMaps.CacheZdo(record) != null && TreasureMapDowse.Marked(recA.Id) && TreasureMapDowse.Found(recA.Id);
            SelfTest.Ac(kept, $"the marked map spent: the treasure stays buried (state {record?.State}), its chest and its mark too");
            // Opening the chest on the server must clear both found and marked for A.
            bool chestOpened = TreasureMaps.ServerOpen(recA.Id, p.GetPlayerID(), ZRoutedRpc.instance.m_id);
            yield return SelfTest.W(SelfTest.ArenaFlat);
            SelfTest.Ac(chestOpened && !TreasureMapDowse.Found(recA.Id) && !TreasureMapDowse.Marked(recA.Id), $"the chest opened: the mark is gone from the world map ({TreasureMapDowse.Marks} mark(s))");
            TreasureMapPins.Toggle(recB.Id);
            yield return SelfTest.W(0.8f);
            PinnedMap paperB = TreasureMapPins.WindowOf(recB.Id);
            SelfTest.Ac(paperB != null, "the paper of map B lies over the world map");
            if (paperB != null)
            {
                // B's paper is first set to the true size and moved away, so only the shared move
                // below brings it onto the place.
                SelfTest.DwSize(paperB, recB, 1f);
                yield return SelfTest.W(0.2f);
                SelfTest.DwPlace(paperB, recB, recB.Pos + dir * far);
                yield return SelfTest.W(SelfTest.ArenaFlat);
                Rect rect = TreasureMapPins.Root.rect;
                // The shared view stores the cross as a clamped 0..1 fraction of the pins root
                // rect. For example, a centre x of 300 in a rect with xMin -400 and width 800
                // gives (300 + 400) / 800 = 0.875.
                Vector2 centre = SelfTest.DwCentreFor(paperB, recB, recB.Pos + dir * 2f);
                TreasureMapShare.View view = paperB.View;
                view.X = Mathf.Clamp01((centre.x - rect.xMin) / rect.width);
                view.Y = Mathf.Clamp01((centre.y - rect.yMin) / rect.height);
                WorldKeys.Set("pov_tmapview_" + recB.Id + " " + view.Write());
                yield return SelfTest.W(hold + SelfTest.ArenaFlat);
                // The paper now lies within exact of the place, but it was moved by another hand,
                // so this game stays silent and nothing is found.
                SelfTest.Ac(paperB != null && paperB.Seek.Metres < exact && paperB.Seek.Band == -1 && !TreasureMapDowse.Found(recB.Id), $"moved onto the place by another player's hand ({((paperB != null) ? paperB.Seek.Metres : (-1f)):0.0} m off): silent here, nothing marked");
                if (paperB != null)
                {
                    // The paper is retaken by this player's hand in place. The message below
                    // expects it to answer and lock within hold + 2 s.
                    paperB.MoveTo(paperB.Rt.localPosition, true);
                }
                waited = 0f;
                while (!TreasureMapDowse.Found(recB.Id) && waited < hold + 2f)
                {
                    waited += Time.unscaledDeltaTime;
                    yield return null;
                }
                SelfTest.Ac(TreasureMapDowse.Found(recB.Id), $"this player's own hand on it: it answers and locks ({waited:0.0} s)");
                waited = 0f;
                while (TreasureMapDowseFx.Playing(recB.Id) && waited < 8f)
                {
                    waited += Time.unscaledDeltaTime;
                    yield return null;
                }
                yield return SelfTest.W(SelfTest.ArenaBumpsMax);
                // The wait for B's flare is capped at 8 s, and the mark must stand once it ends.
                SelfTest.Ac(TreasureMapDowse.Marked(recB.Id), $"map B's mark stands (the paper sank in {waited:0.0} s)");
            }
            TreasureMapPins.Toggle(recC.Id);
            yield return SelfTest.W(0.8f);
            PinnedMap paperC = TreasureMapPins.WindowOf(recC.Id);
            bool hadC = paperC != null;
            if (hadC)
            {
                // C's paper is put past the range plus 100 m, so this player's own seeking is
                // silent before the found key arrives.
                SelfTest.DwPlace(paperC, recC, recC.Pos - dir * (range + 100f));
                yield return SelfTest.W(0.5f);
            }
            playedBefore = TreasureMapDowseFx.Played;
            // Setting the found key for C reports the find as another player's. This player's
            // paper should close, fly to the place and start one flare.
            WorldKeys.Set("pov_tmapfound_" + recC.Id + " 12345");
            yield return SelfTest.W(0.4f);
            // Hushed is read before the map is shut, so the next check can expect exactly one
            // more.
            int hushedBefore = TreasureMapDowseFx.Hushed;
            SelfTest.Ac(hadC && TreasureMapPins.WindowOf(recC.Id) == null && TreasureMapDowseFx.Played == playedBefore + 1 && TreasureMapDowseFx.Playing(recC.Id), "marked by another player: this player's paper flies to the place and sinks there");
            yield return SelfTest.Shot("dowse-10-other", 0.25f);
            // Shutting the world map mid-flare must end the flare at once and count one hush;
            // reopening must show the mark with no replay.
            map.SetMapMode(Minimap.MapMode.Small);
            yield return SelfTest.W(0.4f);
            SelfTest.Ac(!TreasureMapDowseFx.Playing(recC.Id) && TreasureMapDowseFx.Hushed == hushedBefore + 1, "the world map shut in the middle: the flare ends at once, its sound with it");
            map.SetMapMode(Minimap.MapMode.Large);
            yield return SelfTest.W(SelfTest.LumShare);
            SelfTest.Ac(TreasureMapDowse.Marked(recC.Id), "opened again: the mark is simply there");
            // ServerRelocate reports success with a string starting with "moved". Any other reply
            // is printed, and both dependent checks are skipped.
            string relocated = TreasureMaps.ServerRelocate(recC.Id);
            yield return SelfTest.W(0.8f);
            if (relocated.StartsWith("moved"))
            {
                SelfTest.Ac(!TreasureMapDowse.Found(recC.Id) && !TreasureMapDowse.Marked(recC.Id), "the treasure moved by the admin: its old mark is gone");
            }
            else
            {
                SelfTest.Line("  (relocation found no place here: " + relocated + ")");
            }
            // After the item is removed and reported deleted, a relocated, unmarked treasure must
            // reach state 8, which the message calls forgotten.
            p.GetInventory().RemoveItem(itemC);
            AccessTools.Method(typeof(TreasureMaps), "Deleted").Invoke(null, new object[] { itemC });
            yield return SelfTest.W(0.8f);
            if (relocated.StartsWith("moved"))
            {
                SelfTest.Ac(TreasureMaps.Get(recC.Id)?.State == 8, $"an unmarked map deleted: its treasure is forgotten as before (state {TreasureMaps.Get(recC.Id)?.State})");
            }
            map.SetMapMode(Minimap.MapMode.Small);
            // Each test id's view and found keys are removed, so no shared state outlives the run.
            foreach (string id in ids)
            {
                WorldKeys.Remove("pov_tmapview_" + id);
                WorldKeys.Remove("pov_tmapfound_" + id);
            }
            p.m_customData.Remove("pt.tmap.open");
            SelfTest.Finish(p, ids);
            yield return SelfTest.W(0.8f);
            // The mark count must return to the one read at the start. ShakeAlways is then turned
            // back off, having been forced on earlier.
            SelfTest.Ac(TreasureMapDowse.Marks == marksBefore, $"cleaned up: none of the test's marks left ({TreasureMapDowse.Marks} of {marksBefore} before: {string.Join(SelfTest.AgComma, TreasureMapDowse.MarkIds)})");
            TreasureMapDowseFx.ShakeAlways = false;
            // The summary reports OK only if no Ac failed since the reset at the top. ErrStop ends
            // the capture begun by ErrStart.
            SelfTest.Line("  tmapdowse1208: " + ((SelfTest.acBad == 0) ? "OK" : (SelfTest.acBad + " problem(s)")));
            SelfTest.Line("  errors: " + SelfTest.ErrStop());
        }
    }
}
