/*
 * Runs a scripted coroutine that takes the player to an arena, checks the path altar's witness and
 * each path's portrait and start, then forces the player onto the "dreng" path and wins halls boss
 * fights several times through AscWin. Each AscWin call starts a run at a given level, kills the
 * boss, uses the altar, reports whether the class window opened, and picks a class. After each run
 * the outer step checks the chosen class and the granted points. It then takes a class node to end
 * the offer, writes back the saved custom data and the AnyPath flag, and returns the player to the
 * starting position.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using PassiveTree.Encounters;
using PassiveTree.Encounters.Halls;
using PassiveTree.Encounters.HallMaps;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        // The class phase of the ascending run: the halls altar offers the
        // path's own classes, the pick may change until a node is taken, and
        // each win grants its points.
        private static IEnumerator AscRun1106Step(Player p)
        {
            ErrStart();
            // exBad is zeroed before any check, so the final line reports only this step's
            // failures.
            exBad = 0;
            Clear(p);
            Rows();
            p.SetGodMode(true);

            yield return ToArena(p);
            Vector3 start = p.transform.position;
            int witnesses = 0;
            List<ZDO> wz = new List<ZDO>();
            int wzCount = 0;
            // The iterative call is repeated with the same list and wzCount until it returns true,
            // so the empty loop finishes the whole scan within one frame.
            while (!ZDOMan.instance.GetAllZDOsWithPrefabIterative("pov_path_altar", wz, ref wzCount))
            {
                // keep calling until the run of them is done
            }

            witnesses = wz.Count;
            GameObject look = PathAltar.WitnessLook();
            SkinnedMeshRenderer wr =
                look != null ? look.GetComponentInChildren<SkinnedMeshRenderer>(true) : null;
            Ex(witnesses >= 1, "the Oath Witness stands in the world: " + witnesses);
            Ex(wr != null, "his body is the robed model: " +
                           (wr != null ? wr.sharedMaterial?.name : AgNone));

            foreach (TreePaths.Def d in TreePaths.All)
            {
                Ex(d.Face != null && TreePaths.GateOf(d) != null,
                    "path " + d.Key + ": its portrait and its start " + TreePaths.GateOf(d));
            }

            // Two paths sharing a start collapse under Distinct; for example, four paths with
            // three distinct gates give 3 against 4, and the check fails.
            Ex(TreePaths.All.Select(TreePaths.GateOf).Distinct().Count() == TreePaths.All.Count,
                "every path starts elsewhere");

            // Keep the player's path and halls state to put back afterwards.
            p.m_customData.TryGetValue("pt.path", out string origPath);
            p.m_customData.TryGetValue("pt.sub.active", out string origSub);
            p.m_customData.TryGetValue("pt.halls.marks", out string origMarks);
            p.m_customData.TryGetValue("pt.halls.applied", out string origApplied);
            bool origAny = Subclasses.AnyPath;
            // AnyPath stays off for every run and is put back from origAny on both ways out of
            // this method.
            Subclasses.AnyPath = false;
            p.m_customData["pt.path"] = "dreng";
            // With no active subclass and no halls marks, the first win is expected to open the
            // class offer.
            p.m_customData.Remove("pt.sub.active");
            p.m_customData.Remove("pt.halls.marks");
            // Only unlocked classes are kept; classes[0] is the first pick and classes[1] the
            // alternate.
            List<ClassTrees.Def> classes = HallsClassWindow.Classes
                .Where(d => !HallsClassWindow.Locked(d)).ToList();

            // First halls: the class is offered and chosen, and two points are granted.
            bool offer = false;
            // Iterators cannot take ref or out parameters, so the window state comes back through
            // this callback into offer.
            yield return AscWin(p, "19", classes[0].Key, v => offer = v);
            Ex(offer && ClassTrees.Chosen(p) == classes[0].Key &&
                   HallsPoints.Granted(p) == 2,
                $"first halls: class offered {offer}, chosen {ClassTrees.Chosen(p)}, " +
                $"points {HallsPoints.Granted(p)}");

            // A harder tier: two points more.
            yield return AscWin(p, "77", classes[0].Key, v => offer = v);
            // Two points from the first win plus two for the harder tier "77" give 4.
            Ex(HallsPoints.Granted(p) == 4, "a harder tier: points " + HallsPoints.Granted(p));

            // Changing your mind: with no node taken the offer comes back, and
            // the class you pick is the one you end on.
            if (classes.Count > 1)
            {
                // Winning the easiest level again adds nothing, so the total must stay at 4 while
                // the class switches to classes[1].
                yield return AscWin(p, "19", classes[1].Key, v => offer = v);
                Ex(offer && ClassTrees.Chosen(p) == classes[1].Key &&
                       HallsPoints.Granted(p) == 4,
                    $"no node taken, the easiest halls: offered {offer}, class " +
                    $"{ClassTrees.Chosen(p)}, points {HallsPoints.Granted(p)}");
            }

            // ...and one node taken: the offer is over and the class stays.
            ClassTrees.Def a = ClassTrees.Of(ClassTrees.Chosen(p));
            // With no class chosen there is no node to take, so the player is restored and the
            // step ends.
            if (a == null)
            {
                Ex(false, "no class chosen");
                Subclasses.AnyPath = origAny;
                PutBack(p, "pt.path", origPath);
                PutBack(p, "pt.sub.active", origSub);
                PutBack(p, "pt.halls.marks", origMarks);
                PutBack(p, "pt.halls.applied", origApplied);
                float tried = 0;
                while (tried < 8f && !p.TeleportTo(start + Vector3.up, Quaternion.identity, true))
                {
                    yield return W(0.5f);
                    tried += 0.5f;
                }

                yield return Until(() => !p.IsTeleporting(), 30f);
                Clear(p);
                Rows();
                Line($"  ascrun1106: {(exBad == 0 ? "OK" : exBad + " FAIL(s)")}; " +
                     $"errors: {ErrStop()}");
                yield break;
            }

            // The first node that is not the free start is toggled on as the taken node; the second Toggle
            // in the restore block undoes it.
            ClassTrees.ClassNode en = a.Nodes.First(n => !n.Start);
            ClassTrees.Toggle(a, en);
            // Here classes[0] is only a pick that should go unused: the window must not open, and
            // the class stays a.Key.
            yield return AscWin(p, "19", classes[0].Key, v => offer = v);
            Ex(!offer && ClassTrees.Chosen(p) == a.Key,
                $"a node taken: offered {offer}, class stays {ClassTrees.Chosen(p)}");

            // Restore the player.
            p.GetInventory().AddItem("Coins", 999, 1, 0, 0L, "", false, false);
            ClassTrees.Toggle(a, en);
            Subclasses.AnyPath = origAny;
            // Each value saved before the runs is handed back by PutBack; a value is null if its
            // key was absent.
            PutBack(p, "pt.path", origPath);
            PutBack(p, "pt.sub.active", origSub);
            PutBack(p, "pt.halls.marks", origMarks);
            PutBack(p, "pt.halls.applied", origApplied);
            float spent = 0;
            // A failed teleport is retried every half second for up to 8 seconds, which is 16
            // tries.
            while (spent < 8f && !p.TeleportTo(start + Vector3.up, Quaternion.identity, true))
            {
                yield return W(0.5f);
                spent += 0.5f;
            }

            // The step waits up to 30 seconds for the teleport to finish before clearing.
            yield return Until(() => !p.IsTeleporting(), 30f);
            Clear(p);
            Rows();
            Line($"  ascrun1106: {(exBad == 0 ? "OK" : exBad + " FAIL(s)")}; " +
                 $"errors: {ErrStop()}");
        }

        // A saved custom-data value back in place; null means the key was absent.
        private static void PutBack(Player p, string key, string was)
        {
            if (was == null) p.m_customData.Remove(key);
            else p.m_customData[key] = was;
        }

        // One halls run at a level: the boss killed, the altar used, then a
        // class picked from the window and confirmed.
        private static IEnumerator AscWin(Player p, string level, string pick, Action<bool> offered)
        {
            string done = null;
            // The callback fills done with the command's result text; the wait below allows up to
            // 150 seconds for it.
            string msg = HallBossCommand.Run(p, new[] { "forest", "eikthyr", level }, v => done = v);
            Line("    " + msg);
            yield return Until(() => done != null, 150f);
            HallMapRun run = HallMapRun.Mine;
            // Only the text "the boss is awake" together with a run counts as a start; without a
            // run nothing below can proceed.
            Ex(done == "the boss is awake" && run != null, "level " + level + ": " + (done ?? "timeout"));
            if (run == null) yield break;

            // t counts seconds: each pass strikes every living boss-index mob with HKill, then
            // waits one second, for up to 40 passes.
            for (float t = 0; t < 40f && run.Status != HallMapRun.SWon; t++)
            {
                // ToList copies the mobs first, so the Damage calls do not change the sequence
                // being enumerated.
                foreach (Character m in run.Mobs(run.Plan.BossIndex).ToList())
                    if (m != null) m.Damage(HKill(p, m.transform.position));
                yield return W(1f);
            }

            Ex(run.Status == HallMapRun.SWon, "the run is won");
            if (run.Status != HallMapRun.SWon) yield break;

            HallMapProp altar = null;
            // The altar is searched for among the run's props each time Until polls, for up to 15
            // seconds.
            yield return Until(() =>
                {
                    altar = HmProps(run, HmKind.Altar).FirstOrDefault();
                    return altar != null;
                }, 15f);
            Ex(altar != null, "the altar stands");
            if (altar == null) yield break;

            HallMapUse.Interact(altar, p, false);
            yield return W(0.8f);
            offered(HallsClassWindow.IsOpen);
            if (HallsClassWindow.IsOpen)
            {
                List<ClassTrees.Def> shown = HallsClassWindow.Classes;
                Line("    the altar offers: " + string.Join(AgComma,
                        shown.Select(d => d.Key).ToArray()));
                // Each offered class must map through Find and PathOf to "dreng", the path set by
                // the caller.
                Ex(shown.All(d => Subclasses.PathOf(Subclasses.Find(d.Key)) == "dreng"),
                    "only the path's classes");
                HallsClassWindow.Instance.TestSelect(pick);
                yield return W(0.4f);
                HallsClassWindow.Instance.TestConfirm();
            }

            // The last wait gives the confirmed pick time to apply before the caller reads the
            // class and points.
            yield return W(3.5f);
        }
    }
}
