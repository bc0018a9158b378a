/*
 * Switches allocation monitoring on, gives MemoryWatch one tick a second for 65 seconds, and logs
 * whether AllocWatch is still running, expecting it to have stopped after its one-minute sample.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {

        // Switching the allocation watch on must start it, and after its one-minute
        // beat it must no longer be running
        static IEnumerator Alloc1367Step(Player p)
        {
            ErrStart();
            // Start's return value and Running are only logged, never counted as pass or fail.
            bool on = AllocWatch.Start(true);
            Line(string.Format("  alloc1367 started {0}, running {1}", on, AllocWatch.Running));
            // give it a real minute of ticks so the one-minute beat has something to report
            for (float t = 0f; t < 65f; t += 1f)
            {
                MemoryWatch.Tick();
                yield return W(1f);
            }
            Line(string.Format("  alloc1367 after a minute: still running {0} (expected False; the top allocators are in LogOutput.log as '[Memory] one-minute sample')",
                AllocWatch.Running));
            Line("  errors: " + ErrStop());
        }
    }
}
