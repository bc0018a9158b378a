/*
 * Each coroutine here exercises one feature in the running world, logs what it sees next to the
 * expected value through Line, and captures screenshots with Shot. The steps change live state,
 * such as the window mode, allocated nodes, the world's difficulty level, ZDO records and spawned
 * objects, and most of them put that state back before they finish. Their waits let the world
 * react between an action and its check, so changing the order of steps or yields changes what
 * gets measured. SpawnDump is plain and synchronous: it only reads item prefabs and logs them.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using PassiveTree.UI;

namespace PassiveTree
{
    public static partial class SelfTest
    {

        // ---- per-method timing: which CALLS eat the FPS, and who calls them ----
        static IEnumerator PerfStep(Player p)
        {
            // Spawns two of each of the six prefabs, so twelve creatures at most, each on a random
            // heading at GbClear or GbClear + 4 m; prefabs that are not found are skipped.
            string[] crowd = { "Greyling", "Greydwarf", "Neck", "Boar", "Skeleton", "Greydwarf_Elite" };
            foreach (string pf in crowd) for (int n = 0; n < 2; n++)
                {
                    var prefab = ZNetScene.instance.GetPrefab(pf);
                    if (prefab != null) Object.Instantiate(prefab, p.transform.position
                        + Quaternion.Euler(0f, Random.value * 360f, 0f) * Vector3.forward * (GbClear + n * 4f),
                        Quaternion.identity);
                }
            yield return new WaitForSeconds(3f);
            // Timing wraps are installed only after the crowd has had 3 s to settle, and Start
            // returns how many methods it wrapped.
            int wrapped = PerfDeep.Start();
            Line("  wrapped patch methods: " + wrapped);
            // God mode keeps the crowd from killing the player during the 25 s of per-frame
            // sampling.
            p.SetGodMode(true);
            float until = Time.time + 25f;
            while (Time.time < until) yield return null;       // sample the loaded crowd
            // The report has several lines, and each one is indented to match the log.
            Line("  " + PerfDeep.Report(30).Replace("\n", "\n  "));
            PerfDeep.Stop();
        }
    }
}
