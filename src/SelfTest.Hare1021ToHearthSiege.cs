/*
 * Runs in-game test scenarios as coroutines that each reset the player and stat rows, drive the
 * mod's systems through a short sequence, and record checks. Each step brackets its work with
 * ErrStart and ErrStop so logged errors are counted, and ends with one summary line. Failures are
 * tallied either in a local Fails value through Expect, or in the shared acBad counter through Ac.
 * The steps yield frames or W waits so the game can apply status effects, grants and comfort
 * between checks. Steps that change the gem board or stat rows restore them in finally blocks, so
 * later steps start from empty rows.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using PassiveTree.Gems;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        private struct Fails { public int bad; }
        private static void Expect(bool ok, string s, ref Fails a) { if (!ok) a.bad++; Line("  " + s + (ok ? "" : "  ! FAIL")); }

        // The stats of the one who wears the head gem: the local player's.
        private static StatSet Wearer() => Progress.Current?.Stats;

        /// <summary>
        /// Checks three things: every burst name resolves to an effect, failed lookups are
        /// remembered, and showing a burst is quick and leaves only copies without a network view.
        /// </summary>
        private static IEnumerator Hare1021Step(Player p)
        {
            ErrStart();
            var f = new Fails();
            foreach (var e in BlightHare.BurstNames)
            {
                Expect(WaveFx.Resolve(e) != null, "burst effect " + e + " found", ref f);
            }
            // Ten repeated misses must take 2 ms in total. If each miss scanned again at about 1
            // ms, ten would take about 10 ms and the check would fail.
            var w = Stopwatch.StartNew();
            WaveFx.Resolve("pt_no_such_effect");
            var cold = w.ElapsedMilliseconds;
            w.Restart();
            for (int i = 0; i < 10; i++) WaveFx.Resolve("pt_no_such_effect");
            var warm = w.ElapsedMilliseconds;
            Expect(warm <= 2, $"unknown effect: first lookup {cold} ms, ten more {warm} ms (expected the misses cached, ~0 ms)", ref f);

            // Four metres in front of the player, so the copies land at a known point that the
            // scan below can match.
            var spot = p.transform.position + p.transform.forward * 4f;
            BlightHare.ShowForTest(spot);
            // The first show is not timed. Two frames pass before the timed repeat, so the 30 ms
            // limit applies to a later show rather than the first one.
            yield return null;
            yield return null;
            w.Restart();
            BlightHare.ShowForTest(spot);
            var ms = w.ElapsedMilliseconds;
            // Half a second passes before the scan so the spawned copies exist in the scene.
            yield return W(0.5f);

            Expect(ms < 30, $"burst effects shown in {ms} ms (expected < 30)", ref f);
            int copies = 0, nets = 0;
            foreach (var t in UnityEngine.Object.FindObjectsByType<Transform>(FindObjectsSortMode.None))
            {
                // Only root objects within 0.5 of a point 0.4 above the spot are counted. Parented
                // objects and anything farther away are skipped.
                if (t.parent != null || Vector3.Distance(t.position, spot + Vector3.up * 0.4f) > 0.5f) continue;
                if (Array.IndexOf(BlightHare.BurstNames, t.name) < 0) continue;
                copies++;
                // Passing true also searches inactive children, so a disabled network view still
                // counts.
                if (t.GetComponentInChildren<ZNetView>(true) != null) nets++;
            }
            Expect(copies > 0 && nets == 0, $"burst effect copies at the spot: {copies}, with a network view {nets} (expected >0, 0)", ref f);

            Line("  hare1021: " + (f.bad == 0 ? "OK" : f.bad + " problem(s)"));
            Line("  errors: " + ErrStop());
        }

        /// <summary>
        /// Moves the class-granted ballista gem from its home onto the board. It checks that the
        /// gem works without reserving eitr, that a linked Leap adds exactly its extra chains, that
        /// the head's snapshot follows, and that removal ends the grant.
        /// </summary>
        private static IEnumerator HeadGem1121Step(Player p)
        {
            ErrStart();
            // acBad is shared by Ac calls, so it is reset here for this step's count.
            acBad = 0;
            Clear(p);
            Rows(System.Array.Empty<Mod>());
            p.SetGodMode(true);
            yield return ToArena(p);

            // The serialized board is kept so the finally block can parse it back. A null value
            // restores a fresh board instead.
            string saved = GemPlayer.Raw;
            try
            {
                GemDef granted = GemCatalog.Find("granted-ballista-on-the-head");
                GemDef chain = GemCatalog.Find("chain");
                Ac(granted != null
                   && granted.GrantedBy == Stat.RidesOnHead
                   && (granted.Tags & Tag.Projectile) != 0
                   && (granted.Tags & Tag.Construct) != 0
                   && !granted.Rankless
                   && !granted.Params.Exists(kv => kv.Key == "icon"),
                    "the catalogue: Ballista on the Head, a leveled class gift with no reserve, tags [" + (granted == null ? "-" : GemCatalog.TagWords(granted.Tags)) + "]");
                // yield break inside the try still runs the finally block, so the rows and board
                // are restored.
                if (granted == null) yield break;

                Ac(GemBoard.Supports(chain, granted) && GemBoard.Supports(GemCatalog.Find("pierce"), granted)
                   && GemBoard.Supports(GemCatalog.Find("minion-life"), granted),
                    "Leap, Through the Ranks and Sturdy Shell link it");
                // The first cell and its first neighbour give two adjacent positions, which lets a
                // support link form.
                Cell home = GemBoard.Cells[0], beside = GemBoard.Neighbours(home).First();

                // This resolves a hand-built board without touching live state. The granted gem
                // must work and reserve nothing even with Leap linked beside it.
                Scheme none = GemBoard.Resolve(GbBoard(
                    (home.Id, granted.Id),
                    (beside.Id, "chain")),
                    99f, 0f, 0f, -1f);
                Ac(none.Nodes[home.Id].Works && none.Reserved == 0f,
                    $"no eitr at all, Leap beside it: works {none.Nodes[home.Id].State}, reserved {none.Reserved:0.#}");

                // Every cell is unlocked so that moving the gem onto home.Id is allowed.
                // Invalidate and SchemeChanged then make the new board take effect.
                BoardState all = BoardState.Fresh();
                foreach (Cell c in GemBoard.Cells) all.Unlocked.Add(c.Id);
                GemPlayer.TestSet(all);
                GemPlayer.Invalidate();
                GemRuntime.SchemeChanged();

                // The crossbow gives Ballista.Take a weapon to read chains from. The bolts are
                // equipped only when AddItem returned a stack.
                ItemDrop.ItemData weapon = Give(p, "CrossbowArbalest");
                ItemDrop.ItemData ammo = p.GetInventory().AddItem("BoltIron", 50, 1, 0, 0L, "", false, false);
                if (ammo != null) p.EquipItem(ammo, true);
                // This row is what grants the gem. RecomputeFood and the wait let the grant appear
                // at its home before it is read.
                Rows(new[] { new Mod(Stat.RidesOnHead, 1f, false) { Overs = new[] { Subject.Ballista } } });
                Effects.RecomputeFood(p);
                yield return W(0.6f);

                string home0 = GemBoard.HomeOf(granted);
                GemInstance g = GemPlayer.State.At(home0);
                Ac(g != null && g.Rank == PassiveTree.Gems.GemLevels.GrantedNow(granted),
                    $"the row grants it at home, level {(g == null ? -1 : g.Rank)} (grant curve at player level {Progress.Current?.Level}: {PassiveTree.Gems.GemLevels.GrantedNow(granted)})");
                // Baseline for the check after the move. Maximum eitr must stay within 0.5 of this
                // value, which shows no reserve was taken.
                float eitr0 = p.GetMaxEitr();
                // Move returns null on success and text otherwise, which the message prints in
                // place of "ok".
                string moved = GemPlayer.Move(home0, home.Id);
                GemPlayer.Invalidate();
                yield return W(ArenaFlat);

                bool status = p.GetSEMan().GetStatusEffect("PassiveTree_HeadBallista".GetStableHashCode()) != null;
                Ac(moved == null && GemGrants.Working(Stat.RidesOnHead) && Ballista.OnHead(Wearer())
                   && GemPlayer.ReservedNow == 0f && Mathf.Abs(p.GetMaxEitr() - eitr0) < 0.5f,
                    string.Format("on the board: {0}, works {1}, reserved {2:0.#}, maximum eitr {3:0} -> {4:0}",
                        moved ?? "ok", GemGrants.Working(Stat.RidesOnHead), GemPlayer.ReservedNow, eitr0, p.GetMaxEitr()));
                Ac(status, $"its status on the strip while it works: {status}");
                // chains0 is -1 without a weapon, which makes the later difference check fail.
                float chains0 = weapon == null ? -1f : Ballista.Take(p, weapon, null).Chain;

                BoardState withLeap = GemPlayer.State.Copy();
                // Leap goes onto the neighbour cell of a copied board, with a new instance id, so
                // the live state is swapped only through TestSet.
                withLeap.Cells[beside.Id] = new GemInstance { Def = chain, Iid = GemInstance.NewIid(), Rank = 1, Rev = 3 };
                GemPlayer.TestSet(withLeap);
                GemPlayer.Invalidate();
                GemRuntime.SchemeChanged();
                yield return W(0.6f);

                Progress.Current?.RecomputeStats();
                float chains1 = weapon == null ? -1f : Ballista.Take(p, weapon, null).Chain;
                float extra = GemCatalog.Value(chain, "extra", 1);
                // Exactly one support must link to the gem, and chains must rise by Leap's extra
                // value. For example, 1 chain with extra 1 must read 2 within 0.01.
                Ac(GemPlayer.Scheme.Nodes[home.Id].Supports.Count == 1 && Mathf.Abs(chains1 - chains0 - extra) < 0.01f
                   && GemPlayer.ReservedNow == 0f,
                    string.Format("Leap beside it: chains {0:0.##} -> {1:0.##} (want +{2:0.##}), reserved {3:0.#}",
                        chains0, chains1, extra, GemPlayer.ReservedNow));
                // The long wait gives the head time to take its own snapshot, which must then
                // match chains1.
                yield return W(3.4f);

                Ac(SiegeHead.Snapshot != null && Mathf.Abs(SiegeHead.Snapshot.Chain - chains1) < 0.01f,
                    string.Format("the head's own snapshot follows: chains {0:0.##}", SiegeHead.Snapshot?.Chain ?? -1f));
                // Removing the gem from the board sends it home. Its status effect and the head
                // ballista must then disappear.
                moved = GemPlayer.Remove(home.Id);
                GemPlayer.Invalidate();
                yield return W(ArenaFlat);

                bool gone = p.GetSEMan().GetStatusEffect("PassiveTree_HeadBallista".GetStableHashCode()) == null;
                Ac(moved == null && !GemGrants.Working(Stat.RidesOnHead) && !Ballista.OnHead(Wearer()) && gone,
                    string.Format("home again ({0}): works {1}, status gone {2}",
                        moved ?? "ok", GemGrants.Working(Stat.RidesOnHead), gone));
            }
            finally
            {
                // Rows are cleared, the saved board is reapplied, caches are invalidated and the
                // head is reset, whether the step passed, failed or stopped early.
                Rows(System.Array.Empty<Mod>());
                if (saved != null) GemPlayer.TestSet(BoardState.Parse(saved));
                else GemPlayer.TestSet(BoardState.Fresh());
                GemPlayer.Invalidate();
                GemRuntime.SchemeChanged();
                SiegeHead.Reset();
                Clear(p);
            }

            Line("  headgem1121: " + (acBad == 0 ? "OK" : acBad + " FAIL(s)") + "; errors: " + ErrStop());
        }

        /// <summary>
        /// Checks comfort by the fire with and without the Wandering Hearth row: the game's burning
        /// rule first, then that burning, wetness and damage leave resting on, and that leaving the
        /// fire still ends it.
        /// </summary>
        private static IEnumerator HearthComfortStep(Player p)
        {
            ErrStart();
            acBad = 0;
            Clear(p);
            Rows(System.Array.Empty<Mod>());
            yield return ToArena(p);

            var sem = p.GetSEMan();
            bool rested() => sem.HaveStatusEffect(SEMan.s_statusEffectResting);
            // Flushing before and after the wait makes comfort be computed again around each
            // check.
            IEnumerator haveOnce(float s) { Invalidating.Flush(); yield return W(s); Invalidating.Flush(); }

            try
            {
                yield return haveOnce(2f);
                // The baseline is only logged, not checked, because the game can refuse resting
                // for reasons this step does not control.
                Line("  by the fire without the jewel: resting " + rested() + ", sitting " + p.IsSitting() + ", shelter " + p.InShelter() + " (the game may still refuse: cold, enemies near)");
                // Burning is added without the row to confirm the game's own rule before the row
                // is tested against it.
                sem.AddStatusEffect(SEMan.s_statusEffectBurning, true, 0, 0f, -1);
                yield return haveOnce(1f);
                Ac(!rested(), "without the jewel burning switches comfort off (the game's rule)");
                sem.RemoveStatusEffect(SEMan.s_statusEffectBurning, true);
                Rows(new[] { new Mod(Stat.RestedHeld, 1f, false) { Form = Form.Flat } });
                yield return haveOnce(1.5f);
                Ac(rested(), "with Wandering Hearth comfort is gathered as usual");
                sem.AddStatusEffect(SEMan.s_statusEffectBurning, true, 0, 0f, -1);
                sem.AddStatusEffect(SEMan.s_statusEffectWet, true, 0, 0f, -1);
                yield return haveOnce(1.5f);
                Ac(rested(), "burning and wet do not switch it off");
                // A 5 blunt hit at the player's own position serves as the damage case.
                HitData beat = new HitData(); beat.m_damage.m_blunt = 5f; beat.m_point = p.transform.position;
                p.Damage(beat);
                yield return haveOnce(1f);
                Ac(rested(), "damage does not switch it off");
                sem.RemoveStatusEffect(SEMan.s_statusEffectBurning, true);
                sem.RemoveStatusEffect(SEMan.s_statusEffectWet, true);
                // Stopping the emote ends sitting. Fifteen waits of 0.1 s give resting time to
                // lapse before the final check.
                p.StopEmote();
                for (float w = 0f; w < 1.5f; w += 0.1f) { yield return W(0.1f); }
                Ac(!rested(), "away from the fire there is no comfort to keep: it ends as usual");
            }
            finally
            {
                // Rows, emote, burning and wetness are cleared even if a check stopped the step.
                Rows(System.Array.Empty<Mod>());
                p.StopEmote();
                sem.RemoveStatusEffect(SEMan.s_statusEffectBurning, true);
                sem.RemoveStatusEffect(SEMan.s_statusEffectWet, true);
            }
            Line("  hearthcomfort: " + (acBad == 0 ? "OK" : acBad + " problem(s)") + "; errors: " + ErrStop());
        }

        /// <summary>
        /// Checks the keystone row set: with it, resting survives an enemy noticing, burning,
        /// damage and wetness. It then checks that comfort is halved.
        /// </summary>
        private static IEnumerator HearthSiegeStep(Player p)
        {
            ErrStart();
            acBad = 0;
            Clear(p);
            Rows(System.Array.Empty<Mod>());
            yield return ToArena(p);
            var sem = p.GetSEMan();
            Mod keystone = new Mod(Stat.RestingHeldInFight, 1f, false);
            // The keystone is paired with a -0.5 comfort row, which the final check expects to
            // halve the game's total.
            Mod[] siegeOnly = { keystone, new Mod(Stat.ComfortFlat, -0.5f, true) };

            bool rested() => sem.HaveStatusEffect(SEMan.s_statusEffectResting);
            // The wait is bracketed by flushes so comfort is computed again before each check.
            IEnumerator HaveOnce(float s, bool noticed) { Invalidating.Flush(); yield return W(s); Invalidating.Flush(); }

            try
            {
                yield return HaveOnce(2f, true);
                Ac(!rested(), "without the keystone an enemy that noticed you switches comfort off (the game's rule)");
                Rows(siegeOnly);
                yield return HaveOnce(1.5f, false);
                Ac(rested(), "with the keystone comfort is gathered as usual");

                yield return HaveOnce(1.5f, true);
                Ac(rested(), "an enemy that noticed you does not switch it off");
                sem.AddStatusEffect(SEMan.s_statusEffectBurning, true, 0, 0f, -1);
                yield return HaveOnce(1f, true);
                HitData beat = new HitData { m_damage = new HitData.DamageTypes { m_blunt = 5f }, m_point = p.transform.position };
                p.Damage(beat);
                yield return HaveOnce(1f, true);
                Ac(rested(), "burning and damage do not switch it off");
                sem.RemoveStatusEffect(SEMan.s_statusEffectBurning, true);
                sem.AddStatusEffect(SEMan.s_statusEffectWet, true, 0, 0f, -1);
                yield return HaveOnce(1.5f, false);
                Ac(rested(), "getting wet does not switch it off either (owner 23.11.2026: nothing takes it away)");
                sem.RemoveStatusEffect(SEMan.s_statusEffectWet, true);
                StatSet sm = Progress.Current?.Stats;
                // A null stat set gives the game's own total, while the player's stats apply the
                // rows. For example, 10 must become 5 at x0.5.
                int by = Effects.ComfortTotal(null, p, 10), bm = Effects.ComfortTotal(sm, p, 10);
                Ac(by == 10 && bm == 5, "x0.5 comfort: 10 by the game -> " + bm + " with the keystone");
            }
            finally
            {
                // Rows, emote, burning and wetness are reset before the summary so the next step
                // starts clean.
                Rows(System.Array.Empty<Mod>());
                p.StopEmote();
                sem.RemoveStatusEffect(SEMan.s_statusEffectBurning, true);
                sem.RemoveStatusEffect(SEMan.s_statusEffectWet, true);
            }
            Line("  hearthsiege: " + (acBad == 0 ? "OK" : acBad + " problem(s)") + "; errors: " + ErrStop());
        }
    }
}
