/*
 * Two coroutine self-tests run in the arena under god mode. Each saves the player's raw gem board
 * and installs test boards, always calling TestSet, then Invalidate, then SchemeChanged, then
 * waiting. Each then spawns foes, drives hits or ailments, and records every check through Ac,
 * which counts failures in acBad. Dominate1120Step compares Dominate's counters and sentinel lists
 * before and after swings. DotKillStep walks a table of cases and compares the growth of
 * GemRuntime.Fed for the first cell with an expected count. Both restore the saved board in a
 * finally block, then print a summary that ends with ErrStop's text.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Bootstrap;
using HarmonyLib;
using PassiveTree.Gems;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        /// <summary>
        /// Dominating Blow: a sword hit marks the foe, a lethal blow raises it as a sentinel whose life is the
        /// mark's seconds, two-star sentinels keep to their limit, a duration gem beside it stretches the life,
        /// and without the gem nothing is marked.
        /// </summary>
        private static IEnumerator Dominate1120Step(Player p)
        {
            ErrStart ();
            // Reset so the summary counts only failures from this step.
            acBad = 0;

            Clear(p);
            Rows();
            p.SetGodMode(true);
            yield return ToArena(p);

            // Read before the try so the finally block can put it back; a null raw board is
            // restored as a fresh one.
            string raw = GemPlayer.Raw;
            List<Character> foes = [];

            try
            {
                // Dominating Blow alone
                GemPlayer.TestSet(GbBoard((GbAt(0, 0).Id, "tech-dominating-blow")));
                // The new board is followed by Invalidate, SchemeChanged and a short wait before
                // any hit, so the swings meet the board just set.
                GemPlayer.Invalidate();
                GemRuntime.SchemeChanged();
                yield return W(0.4f);
                ItemDrop.ItemData p1 = Give(p, "SwordIron");
                yield return Wield(p, p1, 4f);

                // Flattened to the horizontal, so spawn placement and swings along fwd ignore any
                // pitch of the player.
                Vector3 fwd = p.transform.forward;
                fwd.y = 0f;
                fwd.Normalize();
                p.StartAttack(null, false);
                yield return W(ArenaFlat);

                // Only the wielded weapon is required; the message shows its attack animation, or
                // AgNone when there is none.
                Ac(Equipped(p) != null, "a swing to build blows from: " + (Equipped(p)?.m_attackAnimation ?? AgNone));

                Character f1 = Spawn(2f, 1, p, fwd);
                foes.Add(f1);
                yield return W(0.5f);

                // Counters are snapshotted so later checks compare deltas rather than totals
                // carried over from earlier swings.
                int marks1 = Dominate.Marks, raised1 = Dominate.Raised;
                // The LumClipMax swing must only mark; the 5_000 swings further down are the
                // lethal ones.
                SwingAt(f1, LumClipMax, p, fwd);
                yield return W(ArenaBumpsMax);
                Ac(Dominate.Marks > marks1 && Dominate.IsMarked(f1), $"a sword hit dominated it: marks { Dominate.Marks - marks1}, marked { Dominate.IsMarked(f1)}");

                // A lethal blow raises it as a sentinel
                SwingAt(f1, 5_000f, p, fwd);
                yield return W(0.6f);
                // Read after the wait, so it names the sentinel raised from f1, if any.
                Character r1 = Dominate.LastSentinel;

                yield return Shot("dominate-sentinel", 0.6f);
                yield return Shot("dominate-sentinel-later", 2.5f);
                // Raised must grow by exactly one, and the sentinel must exist and be alive.
                Ac(Dominate.Raised == raised1 + 1 && r1 && !r1.IsDead(), $"it rose: raised { Dominate.Raised - raised1}, sentinel {(r1 ? r1.name : "-")}");

                // The checks below dereference r1, so they run only when a sentinel was raised.
                if (r1)
                {
                    ZDO z = r1.m_nview.GetZDO();
                    MinionLife m = r1.GetComponent<MinionLife>();
                    // The keeper stored under pt_minion_keeper must equal this player's ID, and
                    // the sentinel must carry no CharacterDrop.
                    Ac(Dominate.IsSentinel(r1) && r1.IsTamed() && Minions.Is(r1) && r1.GetLevel() == 1 && z.GetLong("pt_minion_keeper", 0L) == p.GetPlayerID() && !r1.GetComponent<CharacterDrop>(), $"a sentinel: tamed { r1.IsTamed ()}, minion { Minions.Is (r1)}, level { r1.GetLevel ()}, keeper { z.GetLong ("pt_minion_keeper", 0L) == p.GetPlayerID ()}, drops { (bool)r1.GetComponent<CharacterDrop>()}");
                    // Life must be within half a second of Dominate.Seconds; with 30 s, for
                    // instance, anything from 29.6 to 30.4 passes.
                    Ac(m && Mathf.Abs(m.Life - Dominate.Seconds) < 0.5f, $"its life is the knob: {m?.Life:0.#} s of {Dominate.Seconds:0.#}");
                    Ac(TamingHunting.Keeper(r1) == p, "the minion system knows its keeper");
                }

                // Two two-star foes raised in turn: the first sentinel is sent away
                Character f2 = Spawn(3f, 3, p, fwd), f3 = Spawn(4f, 3, p, fwd);
                foes.AddRange(new[] { f2, f3 });
                yield return W(0.5f);

                // Both foes are marked first, so each lethal blow below can raise one.
                foreach (Character fn in new[] { f2, f3 })
                {
                    SwingAt(fn, LumClipMax, p, fwd);
                }

                yield return W(0.2f);
                // f2 dies first; its sentinel becomes two1, the one that should later be sent
                // away.
                SwingAt(f2, 5_000f, p, fwd);
                yield return W(0.5f);

                Character two1 = Dominate.LastSentinel;
                int atTwo = Dominate.Raised;
                // Kept only for the message, to tell a foe already dead before its blow from one
                // killed by it.
                bool f3DeadBefore = !f3 || f3.IsDead();
                // Stars are read from the pt.sentinel.stars ZDO key, with -1 when two1 is gone.
                Line($"  diag: f2 level {f2?.GetLevel()} dead { !f2 || f2.IsDead ()}; two1 level {two1?.GetLevel()} hp {two1?.GetHealth():0}/{two1?.GetMaxHealth():0} dead { !two1 || two1.IsDead ()} stars {((bool)two1 ? two1.m_nview.GetZDO().GetInt("pt.sentinel.stars", -1) : -1)}; f3 level {f3?.GetLevel()} hp {f3?.GetHealth():0}/{f3?.GetMaxHealth():0}");
                SwingAt(f3, 5_000f, p, fwd);
                yield return W(0.8f);

                Line($"  diag: after the blow f3 hp {f3?.GetHealth():0}/{f3?.GetMaxHealth():0} dead { !f3 || f3.IsDead ()}; two1 dead { !two1 || two1.IsDead ()}");
                // Counts this player's two-star sentinels after f3's blow.
                int now = Dominate.Sentinels(p.GetPlayerID(), 2).Count();
                // Sent away means two1 is destroyed, dead, or no longer among the two-star
                // sentinels.
                bool away = !two1 || two1.IsDead() || !Dominate.Sentinels(p.GetPlayerID(), 2).Contains(two1);

                // Passes only when one two-star sentinel is alive, it is not two1, and two1 is
                // gone: f3's sentinel replaced f2's.
                Ac(now == 1 && Dominate.LastSentinel != two1 && away, $"two-star limit { Dominate.Limit (2)}: { now} alive, the first sent away { away}; raised +{ Dominate.Raised - atTwo}, f3 dead before { f3DeadBefore} / after { !f3 || f3.IsDead ()}, two1 {((bool)two1 ? two1.GetLevel().ToString() : "-")}, last {((bool)Dominate.LastSentinel ? Dominate.LastSentinel.GetInstanceID().ToString() : "-")} vs {((bool)two1 ? two1.GetInstanceID().ToString() : "-")}");

                // Long Seal, beside Dominating Blow: the seconds stretch
                GemPlayer.TestSet(GbBoard((GbAt(0, 0).Id, "tech-dominating-blow"), (GbAt(1, 0).Id, "duration")));
                GemPlayer.Invalidate();
                GemRuntime.SchemeChanged();
                yield return W(0.4f);
                Character f4 = Spawn(2f, 1, p, fwd);
                foes.Add(f4);
                yield return W(0.4f);
                SwingAt(f4, LumClipMax, p, fwd);
                yield return W(0.2f);
                SwingAt(f4, 5_000f, p, fwd);
                yield return W(0.6f);
                Character r4 = Dominate.LastSentinel;
                MinionLife m4 = r4 ? r4.GetComponent<MinionLife>() : null;
                // Life must beat Seconds by more than 10%; with 20 s it must exceed 22 s.
                Ac(m4 && m4.Life > Dominate.Seconds * 1.1f, $"with Long Seal beside it: {m4?.Life:0.#} s (> {Dominate.Seconds:0.#})");

                // Off again: the same sword, the board bare
                GemPlayer.TestSet(BoardState.Fresh());
                GemPlayer.Invalidate();
                GemRuntime.SchemeChanged();
                yield return W(0.4f);
                Character f5 = Spawn(2f, 1, p, fwd);
                foes.Add(f5);
                yield return W(0.4f);
                int offM = Dominate.Marks;
                SwingAt(f5, LumClipMax, p, fwd);
                yield return W(ArenaBumpsMax);
                Ac(Dominate.Marks == offM && !Dominate.IsMarked(f5), "without the gem nothing is dominated");
            }
            finally
            {
                foreach (Character c in foes)
                {
                    if (c && !c.IsDead())
                    {
                        ZNetScene.instance.Destroy(c.gameObject);
                    }
                }

                // Walks a copy, since destroying characters can change the live list; only
                // sentinels whose view is valid and owned here are destroyed.
                foreach (Character c in Character.GetAllCharacters().ToArray())
                {
                    if (Dominate.IsSentinel(c) && c.m_nview && c.m_nview.IsValid() && c.m_nview.IsOwner())
                    {
                        ZNetScene.instance.Destroy(c.gameObject);
                    }
                }

                // Restores the board saved at the start, even when the try body threw.
                GemPlayer.TestSet(raw != null ? BoardState.Parse(raw) : BoardState.Fresh());
                GemPlayer.Invalidate();
                GemRuntime.SchemeChanged();
            }

            Clear(p);
            Rows();
            // Zero failures prints OK, otherwise the count, followed by ErrStop's text.
            Line("  dominate1120: " + (acBad == 0 ? "OK" : acBad.ToString() + " FAIL(s)") + "; errors: " + ErrStop());
        }

        /// <summary>
        /// The kill trigger fed by ignite, poison and bleed ticks and by a strike on a burning foe, counted once
        /// per kill or once per killing blow, with Onslaught at 100%.
        /// </summary>
        private static IEnumerator DotKillStep(Player p)
        {
            ErrStart ();
            acBad = 0;
            p.SetGodMode(true);
            yield return ToArena(p);
            yield return W(ArenaBumpsMax);

            List<Character> foes = [];
            string raw = GemPlayer.Raw;
            GemDef node = GemCatalog.Find("activate-kill-burning");
            // node.Kill is changed for every case, so its value is saved here and put back in
            // finally.
            KillCredit.KillKind was = node.Kill;
            // The tested gem always sits in the first cell, even the bleeding one, and Fed is read
            // for that cell; the second cell holds storm-proc.
            Cell burning = GbAt(0, 0), bleeding = GbAt(1, 0);

            try
            {
                (string socketed, string blow, KillCredit.KillKind kill, int exact)[] tests =
                [
                    // The ignite tick
                    ("activate-kill-burning", "ignite tick", KillCredit.KillKind.Kill, 1),

                    // The poison tick on a burning foe
                    ("activate-kill-burning", "poison tick on a burning foe", KillCredit.KillKind.Kill, 1),

                    // The bleeding tick
                    ("activate-kill-bleeding", "bleeding tick", KillCredit.KillKind.Kill, 1),

                    // The ignite tick, counted on killing blows only
                    ("activate-kill-burning", "ignite tick", KillCredit.KillKind.KillingBlow, 0),

                    // The weapon's own strike on a burning foe
                    ("activate-kill-burning", "strike on a burning foe", KillCredit.KillKind.KillingBlow, 1),
                ];

                // Each case gives the gem, a blow label that picks the ailments and the kill path,
                // the kill kind, and the exact growth expected in Fed. The ignite tick expects 1
                // under Kill but 0 under KillingBlow, while the strike expects 1 under
                // KillingBlow.
                foreach ((string socketed, string blow, KillCredit.KillKind kill, int exact) test in tests)
                {
                    Clear(p);
                    // OnslaughtChance 1 is the 100% that the Onslaught check below relies on; the
                    // other rows raise skill-board capacity and max eitr.
                    Rows(
                        new Mod(Stat.CapacityFlat, 100f, false) { Form = Form.Flat, Overs = [Subject.SkillBoard] },
                        new Mod(Stat.MaxEitrFlat, 3000f, false),
                        new Mod(Stat.OnslaughtChance, 1f, false));
                    // Set before the board is installed, so the runtime meets the case's kill
                    // kind.
                    node.Kill = test.kill;
                    GemPlayer.TestSet(GbBoard((burning.Id, test.socketed), (bleeding.Id, "storm-proc")));
                    GemPlayer.Invalidate();
                    GemRuntime.SchemeChanged();
                    yield return W(0.5f);

                    string key = $"{test.socketed} ({test.kill}), {test.blow}";
                    Character foe = GbFoe(p, 3f, 0f);
                    yield return W(0.6f);

                    // A missing foe counts as a failure and skips the case without touching Fed.
                    if (!foe)
                    {
                        Ac(false, $"{key}: no greydwarf");
                        continue;
                    }

                    foes.Add(foe);
                    // Reset to default so the prefab's resistances do not change the ticks or the
                    // strike.
                    foe.m_damageModifiers = default;

                    // A burn already up before the tick or the hit
                    if (test.blow.StartsWith("ignite") || test.blow.Contains("burning foe"))
                    {
                        AilmentOps.Give(foe, AilmentGauges.Kind.Fire, (test.blow.StartsWith("poison") ? LumClipMax : 400f), p);
                    }

                    if (test.blow.StartsWith("poison"))
                    {
                        AilmentOps.Give(foe, AilmentGauges.Kind.Poison, 400f, p);
                    }

                    if (test.blow.StartsWith("bleeding"))
                    {
                        AilmentOps.Give(foe, AilmentGauges.Kind.Bleed, 400f, p);
                    }

                    yield return W(0.4f);

                    // Taken before the kill and shown only in the message.
                    bool burningUp = DamageNet.Has(foe, SEMan.s_statusEffectBurning);
                    float bleedLeft = Combat.BleedLeft(foe);
                    // Baseline for the Fed delta, with 0 when the cell has no entry yet.
                    int fed = GemRuntime.Fed.TryGetValue(burning.Id, out int fed1) ? fed1 : 0;

                    // Pushed into the past so the Onslaught check reflects only this case's kill.
                    Effects.OnslaughtUntil = -100f;
                    HitData last = null;

                    if (test.blow.StartsWith("strike"))
                    {
                        // One 50,000 blunt player hit with the Swords skill and the player as
                        // attacker, meant to kill outright.
                        HitData hd = new()
                        {
                            m_point = foe.GetCenterPoint(),
                            m_dir = p.transform.forward,
                            m_hitType = HitData.HitType.PlayerHit,
                            m_skill = Skills.SkillType.Swords
                        };

                        hd.m_damage.m_blunt = 50_000;
                        hd.SetAttacker(p);
                        foe.Damage(hd);
                        yield return W(0.4f);
                    }
                    else
                    {
                        // Left at 0.5 health so the next ailment tick is the killing one.
                        foe.SetHealth(0.5f);
                        float elapsed = 0;

                        // Waits at most 4 seconds of frame time, keeping each frame's last hit
                        // until the foe is dead or destroyed.
                        while (elapsed < 4 && foe && !foe.IsDead())
                        {
                            last = foe.m_lastHit;
                            yield return null;
                            elapsed += Time.deltaTime;
                        }

                        // Read once more after the loop, since the killing hit can land on the
                        // frame that ends it.
                        if (foe && foe.m_lastHit != null)
                        {
                            last = foe.m_lastHit;
                        }

                        yield return W(0.4f);
                    }

                    bool dead = !foe || foe.IsDead();
                    // Only the growth since the baseline counts, so feeds from earlier cases are
                    // ignored.
                    int got = (GemRuntime.Fed.TryGetValue(burning.Id, out int f2) ? f2 : 0) - fed;

                    string describe =
                        last != null
                            ? $"{last.m_hitType}, tick {KillCredit.IsTick (last)}, poison {last.m_damage.m_poison:0.#}, fire {last.m_damage.m_fire:0.#}, slash {last.m_damage.m_slash:0.#}"
                            : "-";

                    Ac(
                        dead && got == test.exact,
                        $"{key}: dead {dead}, burning {burningUp}, bleed left {bleedLeft:0.#}, last hit [{describe}], trigger fed {got} (expected {test.exact})");

                    // Only Kill cases must grant Onslaught; KillingBlow cases are not checked
                    // here.
                    if (test.kill == KillCredit.KillKind.Kill)
                    {
                        Ac(
                            Effects.Onslaught,
                            $"{key}: the tree's on kill row (Onslaught 100%) took it: {Effects.Onslaught}");
                    }
                }
            }
            finally
            {
                node.Kill = was;

                // Destroys every spawned foe whose view is still valid, dead or not.
                foreach (Character c in foes)
                {
                    if (c && c.m_nview && c.m_nview.IsValid())
                    {
                        ZNetScene.instance.Destroy(c.gameObject);
                    }
                }

                GemPlayer.TestSet(raw != null ? BoardState.Parse(raw) : BoardState.Fresh());
                GemPlayer.Invalidate();
                GemRuntime.SchemeChanged();
            }

            Clear(p);
            Rows();
            // Same summary as the other step: OK, or the failure count, followed by ErrStop's
            // text.
            Line("  dotkill: " + (acBad != 0 ? acBad.ToString() + " FAIL(s)" : "OK") + "; errors: " + ErrStop());
        }
    }
}
