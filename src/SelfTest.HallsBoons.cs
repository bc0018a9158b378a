/*
 * Runs as a coroutine that checks the Halls boon rules on staged runs and writes each result as a
 * line through Ac and a summary at the end. First it draws 1000 currencies from the level-200 pool
 * with a fixed seed and compares draw counts with the catalogue weights. Then it checks the
 * promise amounts and the Keeper's offers. It enters a real run and restages it three times: a
 * solved room, a solved guardian room and two failures, clearing HallsBoons.Log before each so
 * only that stage's payouts are inspected. The finally block restores the test tunables and cleans
 * up even when the run is missing.
 */
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using PassiveTree.Encounters.Halls;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        // Puts these deals on the run, all of them in force.
        private static void HSetDeals(HallsRun run, params Deal[] deals)
        {
            run.Z.Set(HallsRun.KDeals, Deal.Join(deals));
            run.Z.Set(HallsRun.KDc, deals.Length);
        }

        // The halls keys lying on the ground, all stacks together.
        private static int HGroundKeys(HallsRun run) =>
            UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None)
                .Where(d => d != null && HallsKeys.Ids.Contains(Utils.GetPrefabName(d.gameObject))).Sum(d => d.m_itemData.m_stack);

        // A rune lying within 3 m (on the ground plane) of the spot.
        private static bool HRuneAtSpot(ItemDrop d, Vector3 spot) =>
            d != null && Utils.GetPrefabName(d.gameObject).StartsWith("PT_RuneOf", StringComparison.Ordinal) && HallsRooms.Flat(d.transform.position, spot) < 3f;

        /// <summary>
        /// The Halls boons rules on staged runs: the offer weights of the currency pool, the amounts (x1/5/10),
        /// the Keeper's offers, the payouts of a finished room and of a guardian, and the promises on a failed run.
        /// </summary>
        private static IEnumerator HallsBoonsStep(Player p)
        {
            // ErrStart is paired with ErrStop in the summary line, and acBad starts at zero, so
            // the problem count covers only this step.
            ErrStart();
            acBad = 0;
            Clear(p);
            p.SetGodMode(true);
            yield return ToArena(p);
            HPurgeMine(p);

            HTests(true);
            // Both tunables are set for the length of the test and reset to null in the finally
            // block.
            Tunables.TestSet("halls.boon.key-per-room", 1f);
            Tunables.TestSet("halls.boon.keep-on-death", 1f);

            try
            {
                // The currency pool at level 200 and 1000 seeded draws from it.
                var pool = HallsBoons.Pool(200);
                // The fixed seed makes the 1000 draws, and so the printed counts, the same on
                // every run.
                var rng = new System.Random(4242);
                var drawn = new Dictionary<string, int>();
                for (int i = 0; i < 1000; i++)
                {
                    string id = HallsBoons.Draw(200, rng);
                    // For an id not yet drawn, TryGetValue leaves n at 0, so its first draw stores
                    // 1.
                    drawn.TryGetValue(id, out var n);
                    drawn[id] = n + 1;
                }
                {
                    // Each share is its weight over this sum; for example, weight 30 in a pool
                    // summing to 600 prints 5.0%.
                    float sum = pool.Sum(c => c.Weight);
                    Line("  currency pool at level 200 (id, catalogue weight / tier = offer weight, expected share, drawn of 1000):");
                    foreach (var cur in pool.OrderByDescending(c => c.Weight))
                    {
                        Line(string.Format("    {0,-30} tier {1}  weight {2,8:0.0}  share {3,5:0.0}%  drawn {4}  base stack {5}",
                            cur.Id, cur.Tier, cur.Weight, cur.Weight / sum * 100f, drawn.TryGetValue(cur.Id, out var d) ? d : 0, cur.Base));
                    }
                    var hi = pool.OrderByDescending(c => c.Weight).First();
                    var lo = pool.OrderBy(c => c.Weight).First();
                    int hiDrawn = drawn.TryGetValue(hi.Id, out var hd) ? hd : 0;
                    int loDrawn = drawn.TryGetValue(lo.Id, out var ld) ? ld : 0;
                    // The check needs at least 20 currencies, and the heaviest must be drawn more
                    // than five times as often as the lightest. If the lightest was drawn 3 times,
                    // the heaviest needs 16 or more; if it was never drawn, one draw is enough.
                    Ac(pool.Count >= 20 && hiDrawn > loDrawn * 5,
                        string.Format("rarer currencies are offered less: {0} {1} vs {2} {3} of 1000 ({4} currencies)", hi.Id, hiDrawn, lo.Id, loDrawn, pool.Count));
                }

                // The amounts: x1 -> x5 -> x10.
                bool amt = HallsBoons.Amount("PT_RuneOfInsight", Bonus.PromiseRoom, 1) == 1 && HallsBoons.Amount("PT_RuneOfInsight", Bonus.PromiseFloor, 1) == 5 && HallsBoons.Amount("PT_RuneOfInsight", Bonus.PromiseHalls, 1) == 10;
                // All three amounts use base 1 for the same rune, so the expected values are
                // exactly 1, 5 and 10.
                Ac(amt, string.Format("x1 / x5 / x10: {0} / {1} / {2}", HallsBoons.Amount("PT_RuneOfInsight", Bonus.PromiseRoom, 1), HallsBoons.Amount("PT_RuneOfInsight", Bonus.PromiseFloor, 1), HallsBoons.Amount("PT_RuneOfInsight", Bonus.PromiseHalls, 1)));

                var gate = HGate(p, 80);
                yield return W(1f);
                yield return HEnter(Player.m_localPlayer, gate, false);

                // Later steps read Player.m_localPlayer again instead of keeping the reference
                // from before entering the gate.
                p = Player.m_localPlayer;
                var run = HallsRun.Mine;
                if (run == null)
                {
                    Ac(false, "no run");
                    // yield break inside the try still runs the finally block, so the tunables are
                    // restored.
                    yield break;
                }
                // The Keeper: three offers, all promises, every currency promise naming its currency.
                var offers = Offers.Make(new Offers.Ctx { Route = run.Route, Node = run.Route.Start[0], Theme = run.Theme, Level = run.Level }, new System.Random(7));
                // Every offer's bonus must be a promise according to HallsDefs, and each currency
                // promise must carry a non-empty Param.
                bool promisesOnly = offers.Count == 3 && offers.All(o => HallsDefs.Of(o.Bonus).Promise)
                    && offers.Where(o => HallsBoons.IsCurrency(o.Bonus)).All(o => o.Param.Length > 0);
                Ac(promisesOnly, "the Keeper offers promises only: " + string.Join("; ", offers.Select(o => o.Bonus.ToString() + (o.Param.Length > 0 ? "(" + o.Param + ")" : "") + " + " + o.Hazard.ToString())));

                long boonsPid = p.GetPlayerID();
                run.TestStage(HRoute(1, Trial.Watch, Trial.Seals), 0, boonsPid, p.GetPlayerName());
                HSetDeals(run,
                    new Deal { Bonus = Bonus.PromiseRoom, Hazard = Hazard.StoneFlesh, Param = "PT_RuneOfInsight" },
                    new Deal { Bonus = Bonus.KeyPerRoom,  Hazard = Hazard.SwiftShadows });
                HallsBoons.Log.Clear();
                // The key count on the ground is taken before the room, so the check can require
                // that the KeyPerRoom deal added no key.
                int keys0 = HGroundKeys(run);
                yield return HIntoRoom(run, 25f);
                yield return HSolve(Player.m_localPlayer, run, 120f);
                yield return W(2f);
                int keys1 = HGroundKeys(run);
                var spot = HallsBoons.RoomSpot(run, 0);
                int spotRunes = UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None).Count(d => HRuneAtSpot(d, spot));
                // Passing needs exactly one room payout of PT_RuneOfInsight x1, unchanged ground
                // keys and at least one rune lying at room 0's reward spot.
                Ac(HallsBoons.Log.Count(x => x.Item1 == "room" && x.Item2 == "PT_RuneOfInsight" && x.Item3 == 1) == 1 && keys1 == keys0 && spotRunes >= 1,
                    string.Format("the finished room paid once for the party (no vault key from an old Key of the Threshold deal), on the ground at its reward spot: {0}, rune at the spot {1}, keys on the ground {2} -> {3}",
                        string.Join(AgComma, HallsBoons.Log.Select(x => x.Item1 + ":" + x.Item2 + "x" + x.Item3.ToString())), spotRunes, keys0, keys1));

                // The guardian: a solved boss room pays the floor and the halls promises.
                run.TestStage(HRoute(1, Trial.Boss), 0, boonsPid, Player.m_localPlayer.GetPlayerName());
                HSetDeals(run,
                    new Deal { Bonus = Bonus.PromiseFloor, Hazard = Hazard.StoneFlesh, Param = "PT_AzuriteDust" },
                    new Deal { Bonus = Bonus.PromiseHalls,  Hazard = Hazard.GrimOath,   Param = "PT_RuneOfSpark" });
                HallsBoons.Log.Clear();
                yield return HIntoRoom(run, 25f);
                yield return HSolve(Player.m_localPlayer, run, 120f);
                yield return W(2f);
                // The floor amount comes from Amount rather than a literal, so it follows whatever
                // amount rule applies to the dust, while the halls payout is compared against 10.
                int dust = HallsBoons.Amount("PT_AzuriteDust", Bonus.PromiseFloor, 1);
                Ac(
                    HallsBoons.Log.Any(x => x.Item1 == "floor" && x.Item2 == "PT_AzuriteDust" && x.Item3 == dust) &&
                    HallsBoons.Log.Any(x => x.Item1 == "halls" && x.Item2 == "PT_RuneOfSpark" && x.Item3 == 10),
                    string.Format("the guardian paid the floor (x{0}) and the halls (x10): {1}", dust, string.Join(AgComma, HallsBoons.Log.Select(x => x.Item1 + ":" + x.Item2 + "x" + x.Item3.ToString()))));

                // The failure: the promises die with the run; Oath beyond Death keeps one.
                run.TestStage(HRoute(1, Trial.Watch, Trial.Seals), 0, boonsPid, Player.m_localPlayer.GetPlayerName());
                HSetDeals(run, new Deal { Bonus = Bonus.PromiseRoom, Hazard = Hazard.StoneFlesh, Param = "PT_RuneOfInsight" });
                HallsBoons.Log.Clear();
                HallsBoons.OnFail(run);
                // With only a promise deal and no keep-on-death deal, the failure must log nothing
                // at all.
                bool lost = HallsBoons.Log.Count == 0;
                run.TestStage(HRoute(1, Trial.Watch, Trial.Seals), 0, boonsPid, Player.m_localPlayer.GetPlayerName());
                HSetDeals(run,
                    new Deal { Bonus = Bonus.PromiseRoom, Hazard = Hazard.StoneFlesh, Param = "PT_RuneOfInsight" },
                    new Deal { Bonus = Bonus.KeepOnDeath,  Hazard = Hazard.SwiftShadows });
                // h.paid is cleared before the second failure, so that OnFail call does not start
                // from a value left by the earlier stages.
                run.Z.Set("h.paid", "");
                HallsBoons.Log.Clear();
                HallsBoons.OnFail(run);
                bool kept = HallsBoons.Log.Any(x => x.Item1 == "fail");
                // Both operands are already bools, so the non-short-circuit & gives the same
                // result as &&.
                Ac(lost & kept, string.Format("a failed run loses its promises ({0}); Oath beyond Death keeps one ({1})", lost, kept));
            }
            finally
            {
                // Passing null resets each tunable that was set at the start.
                Tunables.TestSet("halls.boon.key-per-room", null);
                Tunables.TestSet("halls.boon.keep-on-death", null);
                HTests(false);
                HCleanup();

                // The summary reports OK only when acBad is still zero and always includes what
                // ErrStop returns.
                Line("  hallsboons: " + (acBad == 0 ? "OK" : acBad.ToString() + " problem(s)") + "; errors: " + ErrStop());
            }

            var local = Player.m_localPlayer;
            // When the local player is still above y 3000 after cleanup, the test returns them to
            // the arena.
            if (local != null && local.transform.position.y > 3000f)
                yield return ToArena(local);
        }
    }
}
