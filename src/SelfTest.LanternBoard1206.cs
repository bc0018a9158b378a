/*
 * Runs one coroutine check of the lantern gem. It saves the player's board, unlocks every cell and
 * moves the gem to the first cell. It then fires lanterns at spawned greydwarfs under several stat
 * setups and records each outcome in a shared failure tally. A finally block always restores god
 * mode, the stat rows, the spawned characters and the saved board. The rows set by each Rows call
 * replace the previous set, and each check compares counters snapshotted just before the action.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using PassiveTree.Gems;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        private struct StepTally { public int bad; }
        private static void StepCheck(bool ok, string s, ref StepTally a) { if (!ok) a.bad++; Line("  " + s + (ok ? "" : "  ! FAIL")); }

        /// <summary>
        /// Coroutine: each yield waits for the game to settle before a check reads counters; any
        /// nonzero tally.bad reports FAIL at the end.
        /// </summary>
        private static IEnumerator LanternBoard1206Step(Player p)
        {
            // Paired with ErrStop on the last line, whose result is appended to the summary.
            ErrStart();
            StepTally tally = default(StepTally);
            tally.bad = 0;
            // Raw board snapshot taken before anything changes, so the finally block can put it
            // back, or a fresh board if it was null.
            string ownHome = GemPlayer.Raw;
            var owns = new List<Character>();
            try
            {
                yield return ToArena(p);

                // Builds a board with every cell unlocked so the gem can be moved to any cell.
                GemGrants.RowsAlone = false;
                var arenaTest = BoardState.Fresh();
                foreach (var arenaCell in GemBoard.Cells)
                {
                    arenaTest.Unlocked.Add(arenaCell.Id);
                }
                GemPlayer.TestSet(arenaTest);
                // After TestSet the cached state is invalidated and the runtime told, otherwise
                // stale stats would be used.
                GemPlayer.Invalidate();
                GemRuntime.SchemeChanged();
                Rows(new Mod(Stat.SoulLantern, 1f), new Mod(Stat.MaxHealthFlat, 2000f));
                yield return W(1f);

                var def = GemGrants.Of(Stat.SoulLantern);
                var home = GemPlayer.State.Cells.FirstOrDefault(kv => kv.Value != null && kv.Value.Def == def);
                string homeId = home.Key;
                // Move is treated as successful when it returns null; any string is an error
                // message.
                string err = homeId == null ? "no home" : GemPlayer.Move(homeId, GemBoard.At(0, 0).Id);
                GemPlayer.Invalidate();
                GemRuntime.SchemeChanged();
                yield return W(0.8f);

                var node = GemGrants.NodeOf(Stat.SoulLantern);
                // The base setup must yield exactly 2 lanterns for this check to pass.
                StepCheck(def != null && err == null && node != null && GemGrants.Working(Stat.SoulLantern)
                    && Soulrotten.Count(Progress.Current.Stats) == 2,
                    String.Format("the lantern gem on the board: home {0}, move {1}, node {2}, lanterns {3}",
                        homeId ?? "-", err ?? "ok", node == null ? AgNone : "working " + node.Works, Soulrotten.Count(Progress.Current.Stats)), ref tally);

                // The facing is flattened to the ground plane; if it was nearly vertical (squared
                // length under 0.01), world forward is used instead.
                Vector3 dir = p.transform.forward;
                dir.y = 0f;
                dir = (dir.sqrMagnitude < 0.01f) ? Vector3.forward : dir.normalized;
                owns.AddRange(Spawn("Greydwarf", new[] { p.transform.position + dir * 1.8f }));
                yield return W(ArenaFlat);

                Still(owns);
                foreach (var c in owns)
                {
                    // Clearing damage modifiers keeps resistances from hiding beam damage.
                    if (c != null) { c.m_damageModifiers = default(HitData.DamageModifiers); }
                }
                Character foe = owns.FirstOrDefault();
                // Leaving the try by goto still runs the finally cleanup before the summary line.
                if (foe == null) { StepCheck(false, "no greydwarf", ref tally); goto summary; }
                // 5000 health keeps the foe alive through every following check.
                foe.SetMaxHealth(5000f);
                foe.SetHealth(5000f);
                float foeHp = foe.GetHealth();
                int beams = Soulrotten.Beams;
                int built = GemCast.Built;
                Soulrotten.Fire(p, 200f);
                yield return W(0.5f);

                // Two lanterns give two beams for one Fire, and the foe must lose more than 1
                // health.
                StepCheck(Soulrotten.Beams == beams + 2 && foe.GetHealth() < foeHp - 1f,
                    String.Format("200 taken: beams {0}, sent {1:0.#} (built {2:0.#}, {3} built), foe {4:0} -> {5:0}",
                        Soulrotten.Beams - beams, Soulrotten.LastSent,
                        GemCast.LastDamage, GemCast.Built - built,
                        foeHp, foe.GetHealth()), ref tally);

                p.SetGodMode(false);
                p.SetHealth(p.GetMaxHealth());
                // Adds spirit degeneration at LumClipMax; the check needs self-taken damage to
                // rise and beams to fire on their own over 3 seconds.
                Rows(new Mod(Stat.SoulLantern, 1f), new Mod(Stat.MaxHealthFlat, 2000f), new Mod(Stat.Degeneration, LumClipMax) { Overs = new[] { Subject.Spirit } });
                foeHp = foe.GetHealth();
                beams = Soulrotten.Beams;
                float selfBefore = Soulrotten.SelfTaken;
                yield return W(3f);

                StepCheck(Soulrotten.SelfTaken > selfBefore && Soulrotten.Beams > beams && foe.GetHealth() < foeHp - 1f,
                    String.Format("degeneration {0:0.#} taken: beams {1}, sent {2:0.#}, foe {3:0} -> {4:0}",
                        Soulrotten.SelfTaken - selfBefore, Soulrotten.Beams - beams, Soulrotten.LastSent,
                        foeHp, foe.GetHealth()), ref tally);

                var oldM2 = new Mod(Stat.SoulLantern, 1f);
                var oldM11 = new Mod(Stat.MaxHealthFlat, 2000f);
                // A flat +2 limit should raise the lantern count from 2 to 4, so one Fire gives 4
                // beams.
                var achM2 = new Mod(Stat.Limit, 2f) { Form = Form.Flat };
                Rows(oldM2, oldM11, achM2);
                yield return W(0.65f);

                beams = Soulrotten.Beams;
                Soulrotten.Fire(p, 200f);
                yield return W(0.4f);

                StepCheck(Soulrotten.Count(Progress.Current.Stats) == 4 && Soulrotten.Beams == beams + 4,
                    String.Format("+2 skill limit: {0} lanterns, {1} beams",
                        Soulrotten.Count(Progress.Current.Stats), Soulrotten.Beams - beams), ref tally);

                // Armor, a -0.5 damage-taken row and fire resistance shrink the health actually
                // lost, while the pooled amount is expected to stay at the raw hit.
                Rows(oldM2, oldM11, new Mod(Stat.ArmorFlat, 100f) { Form = Form.Flat }, new Mod(Stat.DamageTakenPct, -0.5f), new Mod(Stat.FireResistPct, 0.5f));
                yield return W(0.65f);

                foeHp = foe.GetHealth();
                beams = Soulrotten.Beams;
                int fired = Soulrotten.Fired;
                float youBefore = p.GetHealth();
                var mixed = new HitData
                {
                    m_damage = new HitData.DamageTypes { m_blunt = 60f, m_fire = 60f },
                    m_point = p.GetCenterPoint(),
                    m_dir = -dir,
                    m_hitType = HitData.HitType.EnemyHit,
                    m_blockable = false,
                    m_dodgeable = false
                };
                // Reset so a value left over from an earlier hit cannot satisfy the 120 check.
                Soulrotten.LastRpcGathered = 0f;
                mixed.SetAttacker(foe);
                // 60 blunt + 60 fire = 120 raw; passing needs pooled ≈ 120, health lost under 119,
                // one firing and two beams.
                p.Damage(mixed);
                yield return W(0.8f);

                float lost = youBefore - p.GetHealth();
                StepCheck(Soulrotten.Fired == fired + 1 && Soulrotten.Beams == beams + 2 && foe.GetHealth() < foeHp - 1f
                    && Mathf.Abs(Soulrotten.LastRpcGathered - 120f) < 0.1f && lost < 119f,
                    String.Format("mixed hit: raw 120, health lost {0:0.##}, pooled {1:0.##}, beams {2}",
                        lost, Soulrotten.LastRpcGathered, Soulrotten.Beams - beams), ref tally);

                var periodic = new HitData
                {
                    m_damage = new HitData.DamageTypes { m_spirit = 20f },
                    m_point = p.GetCenterPoint(),
                    m_hitType = HitData.HitType.Burning
                };
                // The packet carries 20 spirit while RawAppliedDamage is set to 80 for the
                // duration of the call; the check expects 80 pooled, the raw figure.
                var savedRaw = DamageNet.RawAppliedDamage;
                beams = Soulrotten.Beams;
                try
                {
                    DamageNet.RawAppliedDamage = new HitData.DamageTypes { m_spirit = 80f };
                    p.ApplyDamage(periodic, true, false, HitData.DamageModifier.Normal);
                }
                finally
                {
                    // Restored in finally so a throw inside ApplyDamage cannot leave the override
                    // in place.
                    DamageNet.RawAppliedDamage = savedRaw;
                }
                // Read before yielding so later hits cannot overwrite it.
                float pooled = Soulrotten.LastGathered;
                yield return W(0.65f);

                StepCheck(Soulrotten.Beams == beams + 2 && Mathf.Abs(pooled - 80f) < 0.1f,
                    String.Format("periodic: raw 80, reduced packet 20, pooled {0:0.##}", pooled), ref tally);

                var tree = ClassTrees.Of("asc-soulkeeper");
                var rows = new List<Mod> { new Mod(Stat.SoulLantern, 1f), new Mod(Stat.MaxHealthFlat, 2000f) };
                if (tree != null)
                {
                    foreach (var classNode in tree.Nodes)
                    {
                        foreach (var m in classNode.Node.Mods)
                        {
                            // Tree lantern and degeneration rows are skipped, so the lantern count
                            // comes only from the base row and no self-drain runs during this
                            // check.
                            if (m.Key != Stat.Degeneration && m.Key != Stat.SoulLantern)
                            {
                                rows.Add(m);
                            }
                        }
                    }
                }
                Rows(rows.ToArray());
                yield return W(0.8f);

                foeHp = foe.GetHealth();
                beams = Soulrotten.Beams;
                Soulrotten.Fire(p, 200f);
                yield return W(0.5f);

                StepCheck(Soulrotten.Beams > beams && foe.GetHealth() < foeHp - 1f,
                    String.Format("with the whole Soulkeeper tree ({0} rows): beams {1}, sent {2:0.#}, foe {3:0} -> {4:0}",
                        rows.Count - 2, Soulrotten.Beams - beams, Soulrotten.LastSent, foeHp, foe.GetHealth()), ref tally);
                // When the foe took no damage, every row is printed to help trace which one blocks
                // the beams.
                if (foe.GetHealth() >= foeHp - 1f)
                {
                    foreach (var m in rows)
                    {
                        Line("    row " + m.Key + " " + m.Value + " [" + string.Join(",", (m.Overs ?? new Subject[0]).Select(s => s.ToString()).ToArray()) + "]");
                    }
                }
                Rows(oldM2, oldM11);
                yield return W(0.65f);

                var crowd = new List<Character>();
                // Removed from owns first so the finally block does not destroy it a second time.
                owns.Remove(foe);
                ZNetScene.instance.Destroy(foe.gameObject);
                for (int i = 0; i < 14; i++)
                {
                    // 14 foes on a ring of radius 2.15, spaced 360/14 ≈ 25.7 degrees apart,
                    // starting from the flattened facing.
                    Vector3 d = Quaternion.AngleAxis(i * (360f / 14f), Vector3.up) * dir;
                    foreach (var c in Spawn("Greydwarf", new[] { p.transform.position + d * 2.15f }))
                    {
                        if (c != null)
                        {
                            // Frozen so none drifts out of range before the volley.
                            c.m_body.constraints = RigidbodyConstraints.FreezeRotation | RigidbodyConstraints.FreezePosition;
                            crowd.Add(c);
                            owns.Add(c);
                        }
                    }
                }
                Still(crowd);
                yield return W(0.6f);

                foreach (var c in crowd)
                {
                    c.m_damageModifiers = default(HitData.DamageModifiers);
                    c.SetMaxHealth(5000f);
                    c.SetHealth(5000f);
                }
                beams = Soulrotten.Beams;
                int drawn = Soulrotten.Drawn;
                int launches = Soulrotten.LaunchesHeard;
                int impacts = Soulrotten.ImpactsHeard;
                // Deltas are taken right after Fire, before yielding, so later activity is not
                // counted. With 2 lanterns and 14 foes a full volley is 28 beams.
                Soulrotten.Fire(p, 2000f);
                int volley = Soulrotten.Beams - beams;
                int shown = Soulrotten.Drawn - drawn;
                launches = Soulrotten.LaunchesHeard - launches;
                impacts = Soulrotten.ImpactsHeard - impacts;
                yield return W(0.45f);

                // Any health below 4999.6 counts as hit, allowing for rounding just under the 5000
                // set above.
                int hit = crowd.Count(c => c.GetHealth() < 4999.6f);
                // Visible beams are only checked when not headless, since nothing is drawn there.
                StepCheck(crowd.Count == 14 && hit == 14 && volley == 28 && (Env.Headless || shown == 28),
                    String.Format("crowd in range: {0}/{1} took damage, {2} beams, {3} visible", hit, crowd.Count, volley, shown), ref tally);
                // A whole volley should produce exactly one launch sound and one impact sound, not
                // one per beam.
                StepCheck(Env.Headless || (launches == 1 && impacts == 1),
                    String.Format("crowd volley audio: {0} launch, {1} impact", launches, impacts), ref tally);
            }
            finally
            {
                p.SetGodMode(true);
                // Clears every stat row set during the test.
                Rows(Array.Empty<Mod>());
                foreach (var c in owns)
                {
                    // Only characters whose network view is still valid are destroyed; ones
                    // already gone are skipped.
                    if (c != null && c.m_nview != null && c.m_nview.IsValid())
                    {
                        ZNetScene.instance.Destroy(c.gameObject);
                    }
                }
                if (ownHome != null)
                {
                    GemPlayer.TestSet(BoardState.Parse(ownHome));
                }
                else
                {
                    GemPlayer.TestSet(BoardState.Fresh());
                }
                GemPlayer.Invalidate();
                GemRuntime.SchemeChanged();
            }
            summary:
            Line("lanternboard1206: " + (tally.bad != 0 ? "FAIL (" + tally.bad + ")" : "OK") + "; errors: " + ErrStop());
        }
    }
}
