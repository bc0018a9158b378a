/*
 * Runs a set of in-game checks as Unity coroutines, one per numbered case, and logs a pass or fail
 * line for each. Each check places a creature, item or building piece near the player, or drives
 * equipment, the interface or combat. It then waits so the game can settle across frames and reads
 * the result back. The Triage A and B runners walk a table of labelled steps and reset the
 * character and its rows before each step. Triage B counts failures in the shared tbBad field
 * through TbCheck, zeroes it at the start of the run and reports it at the end.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Splatform;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {

        // 1999: the shut form. Set it open, let it swing shut once, and the face it shows sits shut; shutting an
        // already-shut door again changes nothing. The game's own use toggles, so this check is what keeps a feed
        // landing twice from opening it again - judged on the persisted state the player will load, not the
        // transform that may still be mid-swing.
        private static IEnumerator T1999Door(Player p)
        {
            var go = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("wood_door"), Ground(p.transform.position + p.transform.forward * 6f), Quaternion.identity);
            yield return W(0.6f);
            var d = go.GetComponent<Door>();
            var zdo = d.m_nview.GetZDO();
            // Writing the state straight into the ZDO opens the door without going through the
            // game's toggling use.
            zdo.Set(ZDOVars.s_state, 1); // open
            // The wait gives the door time to swing open before the first shut.
            yield return W(1.5f);
            d.m_nview.InvokeRPC("PT_DoorShut", Array.Empty<object>());
            yield return W(1.5f);
            // The persisted ZDO state is read, not the door's transform, which may still be
            // moving.
            int once = zdo.GetInt(ZDOVars.s_state);
            d.m_nview.InvokeRPC("PT_DoorShut", Array.Empty<object>());
            yield return W(1.5f);
            int twice = zdo.GetInt(ZDOVars.s_state);
            // Both reads must be 0; a second shut that toggled would leave 1 here.
            Ac(once == 0 && twice == 0, $"t1999 shut is idempotent: state after one shut {once}, after a second {twice} (0, 0; the game's use would reopen it)");
            ZNetScene.instance.Destroy(go);
        }

        /// <summary>
        /// Counts entries in WornGear that are this exact instance, so copies of the same prefab
        /// are not counted.
        /// </summary>
        private static int GearEvaluatorCount(Player p, ItemDrop.ItemData it)
            => Loot.GearEvaluator.WornGear(p).Count(x => ReferenceEquals(x, it));

        /// <summary>
        /// Every Triage B step reports through this, so one tbBad total covers the whole run.
        /// </summary>
        private static void TbCheck(bool ok, string text)
        {
            if (!ok) tbBad++;
            Line("  " + text + (ok ? "" : "  ! FAIL"));
        }
    }
}
