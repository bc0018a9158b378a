/*
 * Runs one self-test coroutine for the ailment-triggered gems and reports its failures and errors.
 * It gives the player a set of stat rows and god mode and moves them to the arena. Then, for each
 * of three gems, it builds a two-cell board that links the gem to spell-unbinding and zeroes that
 * gem's cooldown. It checks the rank-1 energy gain, then strikes two spawned dummies to check feed
 * events, affliction counts and a single trigger at 100 energy. The finally block undoes the
 * cooldowns, the dummies, the board, the energy and the combat-lock change even if the loop exits
 * early.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using PassiveTree.Gems;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        private static IEnumerator MetaAil1204Step(Player p)
        {
            ErrStart();
            // Resets the failure counter, so the result line at the end counts only this step's
            // failed checks.
            acBad = 0;

            Clear(p);
            // These rows stay in effect until Clear and the empty Rows() call after the loop.
            Rows(
                new Mod(Stat.MaxEitrFlat, 600f, false),
                new Mod(Stat.CritNoBonus, 1f, false),
                AcFlat(Subject.Burning, 1f),
                AcFlat(Subject.Shock, 1f),
                new Mod(Stat.AilmentBuildPct, 20f, false) { Form = Form.Inc, Overs = new[] { Subject.Chill } });
            p.SetGodMode(true);
            yield return ToArena(p);

            yield return W(0.4f);
            // Saves the board before any TestSet so the finally block can restore it. A null value
            // restores a fresh board instead.
            string pickPath = GemPlayer.Raw;
            // Holds the dummies that are still alive, so the finally block can kill any that the
            // loop did not remove.
            var started = new List<Character>();
            GemRuntime.ForceProc = false;
            GemRuntime.NoRest = false;
            GemPlayer.CombatLockOff = true;
            (string, float, HitData.DamageTypes)[] visits = new[]
            {
                ("activate-ignite", 20f, new HitData.DamageTypes { m_fire = 300f }),
                ("activate-shock", 15f, new HitData.DamageTypes { m_lightning = 300f }),
                ("activate-freeze", 45f, new HitData.DamageTypes { m_frost = 900f }),
            };
            Cell home = GbAt(0, 0);
            Cell peer = GbAt(1, 0);
            try
            {
                foreach (var visit in visits)
                {
                    // The gem sits at (0,0) and spell-unbinding at (1,0). Invalidate and
                    // SchemeChanged rebuild the scheme, so the node for home.Id can be found after
                    // the wait.
                    GemPlayer.TestSet(GbBoard((home.Id, visit.Item1), (peer.Id, "spell-unbinding")));
                    GemPlayer.Invalidate();
                    GemRuntime.SchemeChanged();
                    yield return W(ArenaBumpsMax);
                    // A zero cooldown lets every strike in the threshold loop feed the gem.
                    Tunables.TestSet("gem." + visit.Item1 + ".cooldown", 0f);

                    GemDef gem = GemCatalog.Find(visit.Item1);
                    PassiveTree.Gems.Node start;
                    if (!GemPlayer.Scheme.Nodes.TryGetValue(home.Id, out start))
                        start = null;
                    // Energy starts at 0, so the count of blows to 100 depends only on the
                    // per-blow gain.
                    MetaEnergy.Clear();
                    MetaEnergy.Set(start, 0f);
                    p.AddEitr(9999f);
                    float gain = MetaEnergy.Gain(start);
                    float per = gem == null ? 0f : Gems.GemCatalog.Value(gem, "gain", gem.TopRank);
                    // The gain must match the expected rank-1 value within 0.01. The gem must also
                    // carry the Attack tag and a positive level.
                    Ac(start != null && start.Works && Mathf.Abs(gain - visit.Item2) < 0.01f && (gem.Tags & Tag.Attack) != 0 && gem.Level > 0,
                        string.Format("{0}: works {1}, +{2:0.#} energy at rank 1 (want {3:0}), {4:0.#} at the top rank, tags {5}, cut level {6}",
                            visit.Item1, start?.Works, gain, visit.Item2, per, gem?.Tags, gem?.Level));

                    Character hitter = MaDummy(p, -1.2f),
                        idler = MaDummy(p, ArenaFlat);
                    started.Add(hitter);
                    started.Add(idler);
                    yield return W(0.4f);

                    // Unity objects are compared through UnityEngine.Object, so a destroyed dummy
                    // also counts as missing.
                    if ((UnityEngine.Object)hitter == (UnityEngine.Object)null || (UnityEngine.Object)idler == (UnityEngine.Object)null)
                    {
                        Ac(false, visit.Item1 + ": a dummy did not spawn");
                        continue;
                    }
                    int events0 = MaFed(home);
                    int firesBefore = MetaEnergy.Fires;
                    int af0 = GemRuntime.Afflictions;
                    MaStrike(p, hitter, visit.Item3);
                    // Both strikes happen in the same frame, so they are expected to make one
                    // event and two afflictions.
                    MaStrike(p, idler, visit.Item3);  // one swing: both afflicted
                    int events1 = MaFed(home) - events0;
                    int afflictions = GemRuntime.Afflictions - af0;
                    Ac(events1 == 1 && afflictions == 2, string.Format("{0}: one blow afflicting two enemies - {1} afflictions, {2} event (want 2 and 1)", visit.Item1, afflictions, events1));

                    // Gives the number of blows that reach 100 energy. A gain of 20 gives
                    // ceil(4.999) = 5 blows, 15 gives 7, and 45 gives 3. The -0.001 stops an exact
                    // division from rounding up. The first blow has already landed, so the loop
                    // adds toThreshold-1 more.
                    int toThreshold = Mathf.CeilToInt(100f / Mathf.Max(1f, gain) - 0.001f);
                    for (int i = 1; i < toThreshold; i++)
                    {
                        // Waiting one frame makes each strike a separate event instead of one
                        // swing.
                        yield return null;
                        MaStrike(p, hitter, visit.Item3);
                    }
                    // The count starts at events0, so it includes the first blow.
                    int feeds = MaFed(home) - events0;
                    int fired = MetaEnergy.Fires - firesBefore;
                    Ac(feeds == toThreshold && fired == 1, string.Format("{0}: {1} blows -> {2} events, the spell triggered {3} time(s) at 100 energy ({4}), energy now {5:0.#}",
                        visit.Item1, toThreshold, feeds, fired, MetaEnergy.LastSpell, MetaEnergy.Of(start)));

                    if (visit.Item1 == "activate-ignite")
                    {
                        events0 = MaFed(home);
                        afflictions = GemRuntime.Afflictions;
                        // The remaining burn is read before the wait, so the check shows that
                        // ticks really ran during those 2.5 s.
                        float left = DamagingAilments.PacketsLeft(hitter, Subject.Burning);
                        yield return W(2.5f);
                        Ac(left > 0f && MaFed(home) == events0 && GemRuntime.Afflictions == afflictions, string.Format("{0}: ignite ticks for 2.5 s ({1:0.#} burning was left) feed nothing: events +{2}, afflictions +{3}", visit.Item1, left, MaFed(home) - events0, GemRuntime.Afflictions - afflictions));

                        // Waits one frame so the lightning hit is its own swing.
                        yield return null;
                        MaStrike(p, idler, new HitData.DamageTypes { m_lightning = 300f });
                        Ac(MaFed(home) == events0, string.Format("{0}: a lightning hit that shocks does not feed On Ignite (events +{1})", visit.Item1, MaFed(home) - events0));
                    }

                    // Null returns the cooldown to its normal value.
                    Tunables.TestSet("gem." + visit.Item1 + ".cooldown", null);
                    GbKill(hitter, idler);
                    // The dummies are removed from the list so the finally block does not kill
                    // them a second time.
                    started.Remove(hitter);
                    started.Remove(idler);
                    yield return W(0.2f);
                }
            }
            finally
            {
                foreach (var visit in visits)
                    Tunables.TestSet("gem." + visit.Item1 + ".cooldown", null);
                foreach (Character c in started)
                    GbKill(c);
                if (pickPath != null)
                    GemPlayer.TestSet(BoardState.Parse(pickPath));
                else
                    GemPlayer.TestSet(BoardState.Fresh());
                GemPlayer.Invalidate();
                GemRuntime.SchemeChanged();
                MetaEnergy.Clear();
                GemPlayer.CombatLockOff = false;
            }

            Clear(p);
            Rows();
            // Reports OK only when no check failed, together with the errors logged since
            // ErrStart.
            Line("  metaail1204: " + (acBad != 0 ? acBad + " FAIL(s)" : "OK") + "; errors: " + ErrStop());
        }
    }
}
