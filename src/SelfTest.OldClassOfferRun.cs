/*
 * A self-test coroutine that checks that Oath Witness altar objects exist and that every path has
 * a portrait and its own start. It then sets the player to the "dreng" path and runs halls at two
 * levels to check the class offered, the points granted and the end of the offer once a class node
 * is taken. The player's halls and path keys and the AnyPath flag are saved first and put back at
 * the end, so the test leaves the player as it found them. ClassAltarContinue plays one run from
 * boss wake to class pick. Each Ex result feeds exBad, and the last line reports it together with
 * the errors gathered since ErrStart.
 */
using Jotunn.Extensions;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

using PassiveTree;
using PassiveTree.Encounters.Halls;
using PassiveTree.Encounters.HallMaps;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        /// The Oath Witness, the paths' portraits and starts, and the class the halls offer by tier
        /// until a node of that class is taken.
        private static IEnumerator ClassOfferRun(Player p)
        {
            ErrStart(); exBad = 0;
            Clear(p);
            Rows();
            p.SetGodMode(true);
            yield return ToArena(p);
            var at = p.transform.position;

            // THE WITNESS STANDS IN THE WORLD, so a signer can reach him

            int at2 = 0;
            List<ZDO> ws = new List<ZDO>();
            // The iterative search fills ws in steps, and the empty loop keeps calling it until it
            // reports that it has finished.
            do { } while (!ZDOMan.instance.GetAllZDOsWithPrefabIterative("pov_path_altar", ws, ref at2));
            int stand = ws.Count;
            var man = PathAltar.WitnessLook();
            var smr = man != null ? man.GetComponentInChildren<SkinnedMeshRenderer>(true) : null;
            Ex(stand >= 1, "the Oath Witness stands in the world: " + stand);

            // HE WEARS THE ROBED MODEL

            Ex(smr != null, "his body is the robed model: " + (smr != null ? smr.sharedMaterial?.name : AgNone));

            // EVERY PATH HAS ITS PORTRAIT AND ITS OWN START

            foreach (var d in TreePaths.All)
                Ex(d.Face != null && TreePaths.GateOf(d) != null, "path " + d.Key + ": its portrait and its start " + TreePaths.GateOf(d));
            // If two paths share a gate, Distinct drops one, and the count falls below the number
            // of paths.
            Ex(TreePaths.All.Select(TreePaths.GateOf).Distinct().Count() == TreePaths.All.Count, "every path starts elsewhere");

            // THE HALLS OFFER A CLASS OF THE PATH, with points by tier

            p.m_customData.TryGetValue("pt.path", out var prePath);
            // TryGetValue leaves null for a missing key, and Restore reads that null as "remove
            // the key again".
            p.m_customData.TryGetValue("pt.sub.active", out var preSub);
            p.m_customData.TryGetValue("pt.halls.marks", out var preHalls);
            p.m_customData.TryGetValue("pt.halls.applied", out var preApplied);
            var anyP = Subclasses.AnyPath;
            // The old flag is kept in anyP, and both the normal end and the early exit set it
            // back.
            Subclasses.AnyPath = false;
            p.m_customData["pt.path"] = "dreng";
            p.m_customData.Remove("pt.sub.active");
            p.m_customData.Remove("pt.halls.marks");
            // Only classes that are not locked can be picked, so names[0] and names[1] are real
            // offers.
            var names = HallsClassWindow.Classes.Where(d => !HallsClassWindow.Locked(d)).ToList();
            bool offered = false;
            yield return AscWin(p, "19", names[0].Key, sel => offered = sel);
            // Worked from the checks: the first "19" run should grant 2 points, the "77" run
            // brings the total to 4, and a later "19" run leaves it at 4, so points do not fall
            // with an easier tier.
            Ex(offered && ClassTrees.Chosen(p) == names[0].Key && HallsPoints.Granted(p) == 2,
                $"first halls: class offered {offered}, chosen {ClassTrees.Chosen(p)}, points {HallsPoints.Granted(p)}");

            // A HARDER HALLS OFFERS THE SAME CLASS AGAIN until a node is taken; taking one stops the offer

            yield return AscWin(p, "77", names[0].Key, sel => offered = sel);
            Ex(HallsPoints.Granted(p) == 4, "a harder tier: points " + HallsPoints.Granted(p));
            if (names.Count > 1)
            {
                yield return AscWin(p, "19", names[1].Key, sel => offered = sel);
                Ex(offered && ClassTrees.Chosen(p) == names[1].Key && HallsPoints.Granted(p) == 4,
                    $"no node taken, the easiest halls: offered {offered}, class {ClassTrees.Chosen(p)}, points {HallsPoints.Granted(p)}");
            }
            var cd = ClassTrees.Of(ClassTrees.Chosen(p));
            // AnyPath and the saved customData keys are restored before the early exit.
            if (cd == null) { Ex(false, "no class chosen"); Subclasses.AnyPath = anyP; Restore("pt.path", prePath); Restore("pt.sub.active", preSub); Restore("pt.halls.marks", preHalls); Restore("pt.halls.applied", preApplied); yield break; }
            // The node is the first non-root node that is not already among ClassPassives.List.
            // First throws if there is no such node.
            var first = cd.Nodes.First(n => n.Kind != ClassTrees.NodeKind.Root
                && !ClassPassives.List.Any(q => q.Node == n.Name));
            // Taking this node should stop later runs from offering a class.
            ClassTrees.Toggle(cd, first);
            bool offered2 = false;
            yield return AscWin(p, "19", names[0].Key, sel => offered2 = sel);
            Ex(!offered2 && ClassTrees.Chosen(p) == cd.Key,
                $"a node taken: offered {offered2}, class stays {ClassTrees.Chosen(p)}");
            p.GetInventory().AddItem("Coins", 999, 1, 0, 0L, "", false, false);
            // The second toggle undoes the first, so the tree is as it was before the test.
            ClassTrees.Toggle(cd, first);
            Subclasses.AnyPath = anyP;
            void Restore(string key, string was)
            {
                if (was == null) p.m_customData.Remove(key);
                else p.m_customData[key] = was;
            }
            Restore("pt.path", prePath);
            Restore("pt.sub.active", preSub);
            Restore("pt.halls.marks", preHalls);
            Restore("pt.halls.applied", preApplied);
            // The teleport is retried every half second, for up to sixteen tries, until it is
            // accepted.
            for (float t = 0; t < 8f && !p.TeleportTo(at + Vector3.up, Quaternion.identity, true); t += 0.5f) yield return W(0.5f);
            // The test waits up to 30 seconds for the officiant sprite and strip colour to read
            // their expected values before it cleans up.
            yield return Until(() => Visualize.OfficiantSprite() == "scoutsprite"
                && Subclasses.WantedColor == KitRun.SilverStrip, 30f);
            Clear(p);
            Rows();
                SelfTest.Line("  ascrun1106: " + (exBad == 0 ? "OK" : exBad + " FAIL(s)") + "; errors: " + ErrStop());
        }

        /// One halls run at a difficulty: wake the boss, kill it, use the altar and take the offered class.
        private static IEnumerator ClassAltarContinue(Player p, string level, Action<bool> offered, string pick)
        {
            HallMapRun run = null; Altar altar = null; string done = null;
            // The boss command reports its progress through the callback into done, and the wait
            // below reads that value.
            string said = HallBossCommand.Run(p, new[] { "forest", "eikthyr", level }, r => done = r);
            Line("    " + said);
            yield return Until(() => done == "the boss is awake", 150f);
            run = HallMapRun.Mine;
            Ex(done == "the boss is awake" && run != null, $"level {level}: {done ?? "timeout"}");
            if (run == null) yield break;
            // The loop runs at most SweepRadius passes of one second each and stops as soon as the
            // run is won.
            for (float t = 0; t < SweepRadius && run.Status != RunStatus.Won; t += 1f)
            {
                // The boss group's mobs are copied to a list before each one is hit with HKill
                // damage at its own position.
                foreach (var m in run.Mobs(run.Plan.BossIndex).ToList())
                    if (m != null) m.Damage(HKill(p, m.transform.position));
                yield return W(1f);
            }
            Ex(run.Status == RunStatus.Won, "the run is won");
            if (run.Status != RunStatus.Won) yield break;
            altar = null;
            // The lambda assigns altar as it polls, so the variable holds the altar once the wait
            // ends.
            yield return Until(() => (altar = HallMapRun.Mine?.Altar) != null, 15f);
            Ex(altar != null, "the altar stands");
            if (altar == null) yield break;
            HallMapUse.Interact(altar, p, false);
            yield return W(0.8f);
            // The caller learns through offered whether the class window opened 0.8 seconds after
            // the altar was used.
            offered(HallsClassWindow.IsOpen);
            if (HallsClassWindow.IsOpen)
            {
                var offers = HallsClassWindow.Classes;
                Line("    the altar offers: " + string.Join(AgComma, offers.Select(d => d.Key).ToArray()));
                // Every offered class must belong to "dreng", the path set at the start of the
                // test.
                Ex(offers.All(d => Subclasses.PathOf(Subclasses.Find(d.Key)) == "dreng"),
                    "only the path's classes");
                HallsClassWindow.Instance.TestSelect(pick);
                yield return W(0.4f); HallsClassWindow.Instance.TestConfirm();
            }
            yield return W(3.5f);
        }
    }
}
