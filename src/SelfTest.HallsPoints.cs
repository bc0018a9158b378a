/*
 * Checks the ascension points owed per halls tier, kept in two customData keys: the player's
 * values are saved and removed to act as a fresh character, Apply is called at several tiers while
 * Missing, Has and Granted are checked, and an old record holding only a "3" mark is then
 * simulated. The saved keys are written back and stats recomputed at the end. Nothing waits, so
 * the final yield break just makes the step fit the coroutine runner.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using PassiveTree.Encounters;
using PassiveTree.Encounters.Halls;
using PassiveTree.Encounters.HallMaps;

namespace PassiveTree
{
    /// <summary>
    /// The owed ascension points above the Depths, from pair I up: the per-pair keys, the
    /// payment and its message, and the migration that catches an old character up on the
    /// next victory in halls III.
    /// </summary>
    public static partial class SelfTest
    {
        static IEnumerator HallsPoints1203Step(Player p)
        {
            ErrStart();
            acBad = 0;
            // TryGetValue leaves null when a key is absent, and a null later means the key is
            // removed instead of restored.
            p.m_customData.TryGetValue("pt.halls.marks", out string keptMarks);
            p.m_customData.TryGetValue("pt.halls.applied", out string keptApplied);
            p.m_customData.Remove("pt.halls.marks");
            p.m_customData.Remove("pt.halls.applied");

            Ac(HallsPoints.Missing(p, 3) == 3 && !HallsPoints.Has(p, 3),
                "a fresh character is owed three pairs in halls III");
            Ac(HallMapUI.Message("altar-taken:6").Contains("6"),
                "the altar's message carries the number: " + HallMapUI.Message("altar-taken:6"));
            Ac(string.Format(L.Id("enc.hmap.use.altar-n", "Take {0} ascension points"), 6).Contains("6"),
                "so does its hint: " + string.Format(L.Id("enc.hmap.use.altar-n", "Take {0} ascension points"), 6));

            // Only halls III recorded: paying the pair grants its own points and nothing of I
            // and II beneath - there is nothing recorded to base them on.
            int now = HallsPoints.Apply(p, "hp1203-a", 3);
            Ac(now == 3 && HallsPoints.Granted(p) == 6,
                string.Format("halls III without I and II: {0} pairs, {1} points (expected 3 and 6)", now, HallsPoints.Granted(p)));
            Ac(HallsPoints.Has(p, 1) && HallsPoints.Has(p, 2) && HallsPoints.Has(p, 3)
                && !HallsPoints.Has(p, 4) && HallsPoints.Missing(p, 4) == 1,
                "tiers I-III are kept, IV still owes its own pair");
            // Each call uses a new id, and a lower or equal tier must return 0 and leave the total
            // at 6.
            Ac(HallsPoints.Apply(p, "hp1203-b", 1) == 0 && HallsPoints.Apply(p, "hp1203-c", 3) == 0
                && HallsPoints.Granted(p) == 6,
                "a lower or the same tier again gives nothing");
            Ac(HallsPoints.Apply(p, "hp1203-d", 4) == 1 && HallsPoints.Granted(p) == 8,
                "halls IV: its own pair, 8 in all");

            // The migration: a character who had come in from before one-two-zero-three keeps a
            // single "halls III" mark - the next victory in halls III pays I and II beneath it,
            // exactly once.
            p.m_customData["pt.halls.marks"] = "3";
            p.m_customData.Remove("pt.halls.applied");
            Ac(!HallsPoints.Has(p, 3) && HallsPoints.Missing(p, 3) == 2
                && HallsPoints.Apply(p, "hp1203-e", 3) == 2
                && HallsPoints.Granted(p) == 6,
                "an old character with pair III alone takes I and II on the next victory in III");

            // Restore the marks, and recompute the character's stats.
            if (keptMarks != null) p.m_customData["pt.halls.marks"] = keptMarks; else p.m_customData.Remove("pt.halls.marks");
            if (keptApplied != null) p.m_customData["pt.halls.applied"] = keptApplied; else p.m_customData.Remove("pt.halls.applied");
            // Run after the keys are restored, so the stats match the player's own record again.
            Progress.Current?.RecomputeStats();
            Line("  hallspoints1203: " + (acBad == 0 ? "OK" : acBad + " problem(s)") + "; errors: " + ErrStop());
            yield break;
        }
    }
}
