/*
 * Runs a coroutine self-test of settings-sync throttling. It routes queued difficulty messages
 * into a local list, floods queues and broadcast requests, waits in real time between pumps, and
 * compares send counts with the expected merging. Expect tallies and logs each failure, and
 * ErrStart and ErrStop bracket the run so errors logged during it are reported at the end. Finally
 * blocks reset the sink and queue and restore the edited setting, so later tests start from clean
 * state.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        private static IEnumerator T1027NetStep(Player p)
        {
            ErrStart();
            int bad = 0;
            var sent = new List<string>();
            System.Action<bool, string> Expect = (ok, msg) =>
            {
                if (!ok) { bad++; Line("  FAIL: " + msg); }
            };

            // Reset first so entries queued by earlier code cannot show up in the captured list.
            DifficultyAdmin.ResetOutgoingForTest();
            DifficultyAdmin.OutgoingSink = s => sent.Add(s);
            try
            {
                for (int i = 0; i < 50; i++) DifficultyAdmin.QueueForTest("t1027net/probe", "v" + i);
                // Only the first change to a key goes out at once; the other 49 overwrite one
                // pending value, so "v0" is the only send.
                Expect(sent.Count == 1 && sent[0] == "t1027net/probe=v0", "burst of 50: one immediate send (sent " + sent.Count + ", first '" + (sent.Count > 0 ? sent[0] : "-") + "')");
                DifficultyAdmin.PumpForTest();
                Expect(sent.Count == 1, "pump inside 0.25 s sends nothing more (sent " + sent.Count + ")");
                // 0.35 s passes the 0.25 s window, so the next pump flushes the pending value,
                // which is v49.
                yield return W(0.35f);
                DifficultyAdmin.PumpForTest();
                Expect(sent.Count == 2 && sent[1] == "t1027net/probe=v49", "after 0.25 s one more send with the last value (sent " + sent.Count + ", last '" + (sent.Count > 0 ? sent[sent.Count - 1] : "-") + "')");
                DifficultyAdmin.PumpForTest();
                Expect(sent.Count == 2, "nothing left in the queue (sent " + sent.Count + ")");
                yield return W(ArenaBumpsMax);

                sent.Clear();
                DifficultyAdmin.QueueForTest("t1027net/a", "1");
                for (int i = 0; i < 10; i++)
                {
                    DifficultyAdmin.QueueForTest("t1027net/a", (i + 2).ToString());
                    DifficultyAdmin.QueueForTest("t1027net/b", i.ToString());
                }
                // Three sends are expected: a=1 at once, then one per key with its last value:
                // a=11 (i=9 gives 9+2) and b=9.
                yield return W(0.35f);
                DifficultyAdmin.PumpForTest();
                Expect(sent.Count == 3 && sent.Contains("t1027net/a=11") && sent.Contains("t1027net/b=9"), "two keys: first send + one per key with the last values (" + string.Join(AgComma, sent) + ")");
            }
            finally
            {
                // Disposing a stopped coroutine runs this finally too, so the sink never stays
                // hooked to the test list.
                DifficultyAdmin.OutgoingSink = null;
                DifficultyAdmin.ResetOutgoingForTest();
            }

            // The broadcast counters below are checked against the local game acting as server.
            Expect(ZNet.instance != null && ZNet.instance.IsServer(), "local game is the server (broadcast checks need it)");
            yield return W(0.6f);

            int b4 = ConfigSync.BroadcastsSent;
            for (int i = 0; i < 50; i++) ConfigSync.BroadcastWorldSettings();
            yield return W(0.1f);
            // Fifty requests in one frame may send at most one snapshot before the wait.
            Expect(ConfigSync.BroadcastsSent - b4 <= 1, "config: 50 requests in a frame -> at most one snapshot right away (" + (ConfigSync.BroadcastsSent - b4) + ")");
            yield return W(0.7f);
            Expect(ConfigSync.BroadcastsSent - b4 == 1, "config: the burst gives exactly one snapshot (" + (ConfigSync.BroadcastsSent - b4) + ")");
            yield return W(0.6f);

            // Changes every frame for 1.5 s.
            int b5 = ConfigSync.BroadcastsSent;
            float end = Time.unscaledTime + 1.5f;
            // Yielding null waits one frame, so a request arrives every frame for 1.5 s of
            // unscaled time, regardless of time scale.
            while (Time.unscaledTime < end) { ConfigSync.BroadcastWorldSettings(); yield return null; }
            yield return W(0.6f);
            int b5d = ConfigSync.BroadcastsSent - b5;
            // The 3..5 range leaves room for frame timing at the window edges.
            Expect(b5d >= 3 && b5d <= 5, "config: requests every frame for 1.5 s -> 3..5 snapshots (" + b5d + ")");
            yield return W(0.6f);

            // Difficulty: one snapshot after quiet, same shape.
            int d0 = DifficultyAdmin.BroadcastsSent;
            for (int i = 0; i < 50; i++) DifficultyAdmin.BroadcastForTest();
            yield return W(0.8f);
            Expect(DifficultyAdmin.BroadcastsSent - d0 == 1, "difficulty: 50 requests -> one snapshot (" + (DifficultyAdmin.BroadcastsSent - d0) + ")");
            // Set: the editor path itself. Fifty different values, and the last one wins.
            var de = Plugin.DeathXpLossPct;
            Expect(de != null && DifficultyAdmin.CanEdit, "Experience lost on death is bound and editable here");
            if (de != null && DifficultyAdmin.CanEdit)
            {
                float db = de.Value;
                yield return W(0.6f);
                int d2 = ConfigSync.BroadcastsSent;
                // Inside try, so an interruption mid-burst cannot leave the
                // setting between two values.
                try
                {
                    // The values run 1.00, 1.01 … 1.49; rounding to hundredths stops float drift,
                    // and i=49 gives 1.49.
                    for (int i = 0; i < 50; i++) DifficultyAdmin.Set(de, Mathf.Round((1f + i * 0.01f) * 100f) / 100f);
                    Expect(Mathf.Approximately(de.Value, 1.49f), "50 Set calls: the last value wins (" + de.Value.ToString("0.00") + ", expected 1.49)");
                    yield return W(0.8f);
                    int d3 = ConfigSync.BroadcastsSent - d2;
                    Expect(d3 >= 1 && d3 <= 2, "50 Set calls: 1..2 full snapshots instead of 50+ (" + d3 + ")");
                }
                finally
                {
                    // Restores the value read before the burst, even if the coroutine stops during
                    // a wait.
                    DifficultyAdmin.Set(de, db);
                }
                yield return W(0.6f);
                // The wait lets the restoring change settle before the value is compared with the
                // saved one.
                Expect(Mathf.Approximately(de.Value, db), "setting restored (" + de.Value.ToString("0.00") + ")");
            }
            // Reports OK or the failure count, then any errors logged since ErrStart.
            Line("  t1027net: " + (bad == 0 ? "OK" : bad + " problem(s)"));
            Line("  errors: " + ErrStop());
        }
    }
}
