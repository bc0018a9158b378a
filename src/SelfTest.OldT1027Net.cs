/*
 * Holds the cleanup steps of the monolith self-test routine and a coroutine that tests network
 * throttling. The cleanup methods undo what a monolith run left behind: world keys, uniques and
 * custom data on afnb.p, the spawned object, guard characters, and the dungeon key with its renew
 * value, reading their targets from the routine's fields. NetworkThrottle routes DifficultyAdmin's
 * outgoing queue into a capturing sink, then counts ConfigSync and DifficultyAdmin broadcasts
 * under bursts and steady per-frame requests. Each failed check is recorded on a NetProbe, and a
 * summary is printed with the errors gathered between ErrStart and ErrStop.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        private sealed partial class MonolithRoutine : IEnumerator<object>, IDisposable, IEnumerator
        {
            private void CleanupMonolith()
            {
                afmz = -1;
                if (MonolithGuards.Live)
                {
                    MonolithGuards.Drop();
                }
                // All three keys are built from afnb's place and position, and each one is removed
                // only if it is present.
                foreach (string key in new string[]{"pov_mono_gen_" + afnb.place, "pov_mono_drained_" + afnb.place, MonolithGuards.WorldKeyAt(afnb.at)})
                {
                    if (WorldKeys.Has(key))
                    {
                        WorldKeys.Remove(key);
                    }
                }
                // Only uniques that afnb.IsOwnUnique accepts are dropped, so any other entries in
                // the set stay.
                afnb.p.m_uniques.RemoveWhere(new System.Predicate<string>(afnb.IsOwnUnique));
                afnb.p.m_customData.Remove("pt.mono.stale." + afnb.place);
                // When the network view is still valid, the object is destroyed through the
                // network scene after claiming ownership. Otherwise only the local afnc object is
                // destroyed.
                if (afnd != null && afnd.View != null && afnd.View.IsValid())
                {
                    afnd.View.ClaimOwnership();
                    ZNetScene.instance.Destroy(afnd.View.gameObject);
                }
                else if (afnc != null)
                {
                    UnityEngine.Object.Destroy(afnc);
                }
                // The null-conditional call skips the refresh when there is no current progress.
                Progress.Current?.AfterChange();
            }

            private void DespawnGuards()
            {
                afmz = -3;
                // Null guards and guards whose view is no longer valid are skipped. Only live
                // networked guards are destroyed.
                foreach (Character guard in afnp)
                {
                    if (guard != null && guard.m_nview != null && guard.m_nview.IsValid())
                    {
                        ZNetScene.instance.Destroy(guard.gameObject);
                    }
                }
            }

            private void RestoreDungeonKey()
            {
                afmz = -1;
                // afnl decides whether afnj ends up set or removed.
                if (afnl)
                {
                    WorldKeys.Set(afnj);
                }
                else
                {
                    WorldKeys.Remove(afnj);
                }
                // The ZDO value is zeroed only when this client owns the view. On any other client
                // the stored value is left as it is.
                if (afni != null && afni.m_nview != null && afni.m_nview.IsValid() && afni.m_nview.IsOwner())
                {
                    afni.m_nview.GetZDO().Set("pt.dungeon.renew-until", 0f);
                }
            }

            object IEnumerator<object>.Current
            {
                [System.Diagnostics.DebuggerHidden]
                get
                {
                    return afna;
                }
            }

            /// <summary>
            /// The routine can't be rewound, so a new instance is needed to run it again.
            /// </summary>
            [System.Diagnostics.DebuggerHidden]
            void IEnumerator.Reset()
            {
                throw new NotSupportedException();
            }

            object IEnumerator.Current
            {
                [System.Diagnostics.DebuggerHidden]
                get
                {
                    return afna;
                }
            }
        }

        private static IEnumerator NetworkThrottle()
        {
            var probe = new NetProbe();
            ErrStart();
            probe.bad = 0;
            probe.sent = new List<string>();
            // The queue is reset and all sends are captured in probe.sent, so nothing leaves the
            // process and counts start from zero.
            DifficultyAdmin.ResetOutgoingForTest();
            DifficultyAdmin.OutgoingSink = new Action<string>(probe.Record);
            // If the coroutine is stopped while inside this block, the finally still runs and
            // unhooks the sink.
            try
            {
                // Queues 50 values v0..v49 for one key. Only v0 should go out at once, and the
                // rest should collapse into one later send carrying v49.
                for (int d = 0; d < 50; d++)
                {
                    DifficultyAdmin.QueueForTest("t1027net/probe", "v" + d.ToString());
                }
                probe.Check(probe.sent.Count == 1 && probe.sent[0] == "t1027net/probe=v0", string.Format("burst of 50: one immediate send (sent {0}, first '{1}')", probe.sent.Count, probe.sent.Count > 0 ? probe.sent[0] : "-"));
                DifficultyAdmin.PumpForTest();
                probe.Check(probe.sent.Count == 1, string.Format("pump inside 0.25 s sends nothing more (sent {0})", probe.sent.Count));
                yield return W(0.35f);

                DifficultyAdmin.PumpForTest();
                probe.Check(probe.sent.Count == 2 && probe.sent[1] == "t1027net/probe=v49", string.Format("after 0.25 s one more send with the last value (sent {0}, last '{1}')", probe.sent.Count, probe.sent.Count > 0 ? probe.sent[probe.sent.Count - 1] : "-"));
                DifficultyAdmin.PumpForTest();
                probe.Check(probe.sent.Count == 2, string.Format("nothing left in the queue (sent {0})", probe.sent.Count));
                yield return W(0.3f);

                // Expected trace: a=1 is sent at once. The loop then overwrites a with 2..11 and b
                // with 0..9, so one pump sends a=11 and b=9, three sends in all.
                probe.sent.Clear();
                DifficultyAdmin.QueueForTest("t1027net/a", "1");
                for (int e = 0; e < 10; e++)
                {
                    DifficultyAdmin.QueueForTest("t1027net/a", (e + 2).ToString());
                    DifficultyAdmin.QueueForTest("t1027net/b", e.ToString());
                }
                yield return W(0.35f);

                DifficultyAdmin.PumpForTest();
                probe.Check(probe.sent.Count == 3 && probe.sent.Contains("t1027net/a=11") && probe.sent.Contains("t1027net/b=9"), "two keys: first send + one per key with the last values (" + string.Join(AgComma, probe.sent) + ")");
            }
            finally
            {
                DifficultyAdmin.OutgoingSink = null;
                DifficultyAdmin.ResetOutgoingForTest();
            }

            // A failed check here doesn't stop the run, so the broadcast counts below may still be
            // reported.
            probe.Check(ZNet.instance != null && ZNet.instance.IsServer(), "local game is the server (broadcast checks need it)");
            yield return W(0.6f);

            // Counts are read as differences from a baseline, so earlier broadcasts don't affect
            // the result.
            int configBefore = ConfigSync.BroadcastsSent;
            for (int g = 0; g < 50; g++)
            {
                ConfigSync.BroadcastWorldSettings();
            }
            yield return W(0.1f);

            probe.Check(ConfigSync.BroadcastsSent - configBefore <= 1, string.Format("config: 50 requests in a frame -> at most one snapshot right away ({0})", ConfigSync.BroadcastsSent - configBefore));
            yield return W(0.7f);

            probe.Check(ConfigSync.BroadcastsSent - configBefore == 1, string.Format("config: the burst gives exactly one snapshot ({0})", ConfigSync.BroadcastsSent - configBefore));
            yield return W(0.6f);

            int steadyBefore = ConfigSync.BroadcastsSent;
            // Time.unscaledTime keeps the 1.5 s loop independent of the game's time scale. A count
            // between 3 and 5 passes.
            float until = Time.unscaledTime + 1.5f;
            while (Time.unscaledTime < until)
            {
                ConfigSync.BroadcastWorldSettings();
                yield return null;
            }
            yield return W(0.6f);

            int steady = ConfigSync.BroadcastsSent - steadyBefore;
            probe.Check(steady >= 3 && steady <= 5, string.Format("config: requests every frame for 1.5 s -> 3..5 snapshots ({0})", steady));
            yield return W(0.6f);

            int difficultyBefore = DifficultyAdmin.BroadcastsSent;
            for (int h = 0; h < 50; h++)
            {
                DifficultyAdmin.BroadcastForTest();
            }
            yield return W(0.8f);

            probe.Check(DifficultyAdmin.BroadcastsSent - difficultyBefore == 1, string.Format("difficulty: 50 requests -> one snapshot ({0})", DifficultyAdmin.BroadcastsSent - difficultyBefore));
            ConfigEntry<float> entry = Plugin.DeathXpLossPct;
            probe.Check(entry != null && DifficultyAdmin.CanEdit, "Experience lost on death is bound and editable here");
            // The Set phase runs only when the entry is bound and editable. Otherwise only the
            // failed check above is reported.
            if (entry != null && DifficultyAdmin.CanEdit)
            {
                float original = entry.Value;
                yield return W(0.6f);

                int setBefore = ConfigSync.BroadcastsSent;
                try
                {
                    for (int j = 0; j < 50; j++)
                    {
                        // With j = 0..49 the values run 1.00..1.49. Rounding to hundredths keeps j
                        // = 49 at 1.49 for the comparison below.
                        DifficultyAdmin.Set<float>(entry, Mathf.Round((1f + j * 0.01f) * 100f) / 100f);
                    }
                    probe.Check(Mathf.Approximately(entry.Value, 1.49f), string.Format("50 Set calls: the last value wins ({0:0.00}, expected 1.49)", entry.Value));
                    yield return W(0.8f);

                    int snapshots = ConfigSync.BroadcastsSent - setBefore;
                    probe.Check(snapshots >= 1 && snapshots <= 2, string.Format("50 Set calls: 1..2 full snapshots instead of 50+ ({0})", snapshots));
                }
                finally
                {
                    DifficultyAdmin.Set<float>(entry, original);
                }
                yield return W(0.6f);

                probe.Check(Mathf.Approximately(entry.Value, original), string.Format("setting restored ({0:0.00})", entry.Value));
            }

            // Prints OK when probe.bad is zero, otherwise the number of failed checks.
            Line("  t1027net: " + (probe.bad == 0 ? "OK" : probe.bad.ToString() + " problem(s)"));
            Line("  errors: " + ErrStop());
        }
    }
}
