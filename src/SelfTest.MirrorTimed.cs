/*
 * Drives the timed mirror clock through MirrorTimed's test hooks instead of waiting for real play:
 * it sets the time left and the second-mirror value, advances the clock with and without players,
 * and counts new mirror records against a set taken at the start. Tunables first force the
 * second-mirror roll to win and then to lose, and the clock is written and read back to check the
 * world's record. A finally block restores the tunables and the clock and removes every mirror
 * record the test made, even when the step ends early.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using PassiveTree.Encounters.Mirror;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        // mirrortimed — the world's Looking-Glass clock. It moves only with
        // play; at its time one Looking-Glass surfaces and the next interval
        // (70 minutes) begins. A roll decides on a second one, which waits
        // while the first stands unbeaten; no third comes in the interval.
        // The world keeps the clock and its second's as its record.
        private static IEnumerator MirrorTimedStep(Player p)
        {
            ErrStart();
            acBad = 0;
            // The clock is saved here so the finally block can write it back.
            float savedLeft = MirrorTimed.Left, savedSecond = MirrorTimed.Second;
            // Records already in the world are noted first; NewMirrorRecords counts only those
            // outside this set, so older mirrors do not skew the counts.
            var before = new HashSet<ZDOID>(MirrorRecords().Where(z => z != null).Select(z => z.m_uid));
            try
            {
                Tunables.TestSet("mirror.timed.spare", 100f);
                // A chance of 1 makes the second-mirror roll always succeed.
                Tunables.TestSet("mirror.timed.second", 1f);
                // Tunables are in minutes and the clock is in seconds, hence the factor of 60; max
                // is clamped to at least min. At 70 minutes both become 4200 s.
                float min = Tunables.Of("mirror.timed.min") * 60f;
                float max = Mathf.Max(min, Tunables.Of("mirror.timed.max") * 60f);
                float secondMin = Tunables.Of("mirror.timed.second-min") * 60f;
                float secondMax = Mathf.Max(secondMin, Tunables.Of("mirror.timed.second-max") * 60f);
                Ac(Mathf.Approximately(min, 4200f) && Mathf.Approximately(max, 4200f),
                    string.Format("the interval is 70 minutes of play: {0:0}-{1:0}", min / 60f, max / 60f));

                // A negative Second means no second mirror is pending, as the checks below read
                // it.
                MirrorTimed.TestSet(10f, -1f);
                // The last argument says whether anyone is playing; with false, five seconds pass
                // and Left stays at 10.
                MirrorTimed.Advance(5f, Time.unscaledTime, false);
                Ac(Mathf.Approximately(MirrorTimed.Left, 10f), "nobody in the world: the clock stands");
                MirrorTimed.Advance(5f, Time.unscaledTime, true);
                Ac(NewMirrorRecords(before).Count == 0 && Mathf.Abs(MirrorTimed.Left - 5f) < 0.01f,
                    string.Format("play moves the clock, nothing surfaces before its time: {0:0.#} s left", MirrorTimed.Left));
                // From 5 s left, a 6 s advance crosses zero, so one mirror surfaces and Left
                // restarts inside the interval bounds, with 1 s of slack.
                Ac(MirrorsSurface(6f, 1, before) && NewMirrorRecords(before).Count == 1 && MirrorTimed.Left >= min - 1f && MirrorTimed.Left <= max + 1f,
                    string.Format("its time: one Looking-Glass surfaces ({0}), the next in {1:0.#} min", NewMirrorRecords(before).Count, MirrorTimed.Left / 60f));
                Ac(MirrorTimed.Second >= secondMin - 1f && MirrorTimed.Second <= secondMax + 1f,
                    string.Format("the roll taken (chance 1): a second one follows in {0:0.#} min ({1:0}-{2:0})", MirrorTimed.Second / 60f, secondMin / 60f, secondMax / 60f));
                yield return W(0.5f);

                // Advancing past the second's time while the first stands must leave Second at
                // zero: due, but held.
                Ac(!MirrorsSurface(MirrorTimed.Second + 1f, 2, before) && MirrorTimed.Second == 0f,
                    string.Format("the second waits while the first stands unbeaten near the player: {0} mirror(s)", NewMirrorRecords(before).Count));
                BeatMirrors(before);
                // Left is kept so the next check can show that the second's arrival does not move
                // the interval's clock.
                float left = MirrorTimed.Left;
                Ac(MirrorsSurface(0f, 2, before) && NewMirrorRecords(before).Count == 2 && MirrorTimed.Second < 0f && Mathf.Abs(MirrorTimed.Left - left) < 0.01f,
                    string.Format("the first beaten: the second surfaces ({0}), rolls nothing, the interval's clock goes on ({1:0.#} min)", NewMirrorRecords(before).Count, MirrorTimed.Left / 60f));
                yield return W(0.5f);

                BeatMirrors(before);
                // Advancing to one minute before the interval ends must bring no third mirror.
                Ac(!MirrorsSurface(MirrorTimed.Left - 60f, 3, before) && NewMirrorRecords(before).Count == 2,
                    string.Format("no third one in the interval: {0} mirror(s), {1:0} s left", NewMirrorRecords(before).Count, MirrorTimed.Left));
                Tunables.TestSet("mirror.timed.second", 0f);
                // From 60 s left, a 61 s advance crosses into the next interval and raises one
                // mirror; with a chance of 0, no second is rolled.
                Ac(MirrorsSurface(61f, 3, before) && NewMirrorRecords(before).Count == 3 && MirrorTimed.Second < 0f,
                    string.Format("the next interval's mirror surfaces ({0}); the roll lost (chance 0): no second", NewMirrorRecords(before).Count));

                // Between Write and Read the clock is set to other values, so the check passes
                // only if Read loads the saved record.
                MirrorTimed.TestSet(1234f, 567f);
                MirrorTimed.Write();
                MirrorTimed.TestSet(1f, -1f);
                MirrorTimed.Read();
                Ac(Mathf.Approximately(MirrorTimed.Left, 1234f) && Mathf.Approximately(MirrorTimed.Second, 567f),
                    string.Format("the world keeps the clock: {0:0} s and {1:0} s read back", MirrorTimed.Left, MirrorTimed.Second));
                MirrorTimed.TestSet(900f, -1f);
                MirrorTimed.Write();
                // Second is written as -1 and must read back as negative, not as the 5 set before
                // reading.
                MirrorTimed.TestSet(1f, 5f);
                MirrorTimed.Read();
                Ac(Mathf.Approximately(MirrorTimed.Left, 900f) && MirrorTimed.Second < 0f, "no second one coming is kept as none");
                // With the pov_mirror_clock record gone, Read must start a fresh full interval
                // with no second pending.
                WorldKeys.Remove("pov_mirror_clock");
                MirrorTimed.Read();
                Ac(MirrorTimed.Left >= min - 1f && MirrorTimed.Left <= max + 1f && MirrorTimed.Second < 0f,
                    string.Format("a world without the record starts a whole interval: {0:0.#} min", MirrorTimed.Left / 60f));
            }
            finally
            {
                // The clock and the tunables are written back afterwards, and
                // the mirrors this test raised are removed.
                Tunables.TestSet("mirror.timed.spare", null);
                Tunables.TestSet("mirror.timed.second", null);
                // Records still loaded as objects are destroyed through ZNetScene; the rest are
                // taken over by this session and destroyed as ZDOs.
                foreach (ZDO ring in NewMirrorRecords(before))
                {
                    var net = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(ring) : null;
                    if (net != null)
                        ZNetScene.instance.Destroy(net.gameObject);
                    else
                    {
                        ring.SetOwner(ZDOMan.GetSessionID());
                        ZDOMan.instance.DestroyZDO(ring);
                    }
                }
                // The saved clock is set and written back, so the world's record ends as it began.
                MirrorTimed.TestSet(savedLeft, savedSecond);
                MirrorTimed.Write();
            }
            Line("  mirrortimed: " + (acBad == 0 ? "OK" : acBad + " FAIL(s)") + "; errors: " + ErrStop());
        }

        // The mirror records made since the ids in before were taken.
        private static List<ZDO> NewMirrorRecords(HashSet<ZDOID> before) =>
            MirrorRecords().Where(z => z != null && z.IsValid() && !before.Contains(z.m_uid)).ToList();

        // dt seconds of play pass on the clock, with the retry pause cleared so a due mirror is
        // tried at once; true when exactly count new mirrors then stand.
        private static bool MirrorsSurface(float dt, int count, HashSet<ZDOID> before)
        {
            MirrorTimed.TestSet(MirrorTimed.Left, MirrorTimed.Second);
            MirrorTimed.Advance(dt, Time.unscaledTime, true);
            return NewMirrorRecords(before).Count == count;
        }

        // Every mirror this test raised counts as beaten (state 2), so none blocks the next.
        private static void BeatMirrors(HashSet<ZDOID> before)
        {
            foreach (ZDO z in NewMirrorRecords(before)) z.Set("pt.enc.state", 2);
        }
    }
}
