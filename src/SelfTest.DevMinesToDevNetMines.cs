/*
 * Runs two developer self-test coroutines for the mine mechanic, the second step of each needing
 * the first to have settled before it starts. DevMinesStep builds a passive setup in which bombs
 * become mines and empties an arena. It then works through phases: arming, enemy trigger and
 * chaining, passive rows, the mine limit and detonate-all. Each phase resets the mine readings, so
 * the counters it checks belong to that phase alone. DevNetMinesStep plants three mines while a
 * helper client watches, then checks from the helper's report that it received every state message
 * sent and hung a ring for each mine.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        private static IEnumerator DevMinesStep(Player p)
        {
            // ErrStart is paired with the ErrStop at the end, whose result is printed in the
            // summary line.
            ErrStart();
            // MinesScope is a struct, so it is passed by ref to Check and PlantAt; otherwise the
            // failure count in m.bad would be lost between calls.
            MineScope m = default(MineScope);
            m.p = p;
            m.bad = 0;
            Clear(m.p);
            Rows();
            m.p.SetGodMode(true);
            RcRelease();

            Line("  build: release");
            m.fwd = RcOpen(m.p, 16f);
            Vector3 side = Vector3.Cross(Vector3.up, m.fwd);
            m.bomb = GiveRaw(m.p, "BombOoze");
            m.flight = m.bomb?.m_shared?.m_attack?.m_attackProjectile;
            // Without the bomb or its projectile nothing can be planted, so the step records one
            // failure and ends here.
            if (m.bomb == null || m.flight == null)
            {
                Expect(false, "no BombOoze or its projectile", ref m);
                yield break;
            }

            Mod mod = new Mod(Stat.BombMine, 1f, false);   // bombs become mines
            m.made = new List<Character>();
            Vector3 arena = m.p.transform.position + m.fwd * 6f;
            float fuse = Tunables.Of("mine.fuse");

            // Removes every non-player character within 40 m of the arena (1600 is 40 squared), so
            // no stray creature can trip the mines and upset the counts.
            foreach (Character character in Character.GetAllCharacters().ToList())
            {
                // clear the spot we plant in of everything but players
                if (character != null && !character.IsPlayer()
                    && character.m_nview != null && character.m_nview.IsValid()
                    && (character.transform.position - arena).sqrMagnitude < 1600f)
                    ZNetScene.instance.Destroy(character.gameObject);
            }

            // Only the bomb-to-mine mod is active in this phase, so blast, fuse and trigger radius
            // come out at their base values.
            Rows(new Mod[] { mod });
            Mines.ClearReadings();
            yield return W(ArenaBumpsMax);

            // plant three mines in a row beside the arena
            DropBomb(arena, ref m);
            DropBomb(arena + side * ArenaFlat, ref m);
            DropBomb(arena + side * 2.4f, ref m);
            yield return W(0.6f);

            // All three mines should still be arming 0.6 s after planting, since the arm time has
            // not yet passed.
            List<Mines.Mine> list = Mines.All.ToList<Mines.Mine>();
            Expect(Mines.Planted == 3 && list.All((Mines.Mine mine) => mine.St == Mines.State.Arming),
                string.Format("planted {0}, states {1}, blast {2:0.00} m, trigger radius {3:0.00} m (expected 3 arming)",
                Mines.Planted,
                string.Join(",", list.Select((Mines.Mine mine) => mine.St.ToString()).ToArray<string>()),
                list.FirstOrDefault<Mines.Mine>()?.Blast, Mines.LastSensor), ref m);

            // The target is placed 2.5 m beyond the trigger radius last read, so it stays out of
            // range while the mines arm; no explosion is expected during this wait.
            Character target = SpawnTarget(arena + m.fwd * (Mines.LastSensor + 2.5f), ref m);
            yield return W(Tunables.Of("mine.arm") + 0.5f);

            Expect(Mines.Armed == 3 && Mines.Exploded == 0,
                string.Format("after {0:0.##} s: armed {1}, exploded {2} (expected 3, 0){3}",
                Tunables.Of("mine.arm"), Mines.Armed, Mines.Exploded,
                (Mines.Exploded > 0) ? ("; set off by " + Mines.LastBy) : ""),
                ref m);

            // The target is moved next to the first mine, and the time from this point until the
            // chain finishes is measured.
            float time = Time.time;
            RcPut(target, arena - side * 0.5f);
            float waited = 0f;
            // Polls every 0.05 s until all three mines have exploded or 5 s of requested waits
            // have passed; waited counts the waits asked for, not actual elapsed time.
            for (; ; )
            {
                if (waited >= 5f || Mines.Exploded >= 3)
                    break;
                yield return W(0.05f);
                waited += 0.05f;
            }

            float chainTime = Time.time - time;
            // The expected log order is one trigger followed by two chain links, with only the
            // second entry tagged ChainSecond, which marks every second link.
            Expect(Mines.Exploded == 3 && Mines.Chained == 2 && Mines.Log.Count == 3
                && Mines.Log[1].Contains("ChainSecond") && !Mines.Log[0].Contains("ChainSecond")
                && !Mines.Log[2].Contains("ChainSecond"),
                string.Format("enemy in range: exploded {0}, chained {1} in {2:0.00} s (fuse {3:0.##} s, gap {4:0.##} s); ",
                new object[]
                {
                    Mines.Exploded, Mines.Chained, chainTime, fuse,
                    Tunables.Of("mine.chain-gap")
                }) + string.Join(" | ", Mines.Log.ToArray<string>()), ref m);
            // Three links in sequence should take at least two fuse lengths, so a shorter time
            // means some mines went off together instead of one after another.
            Expect(chainTime >= fuse * 2f,
                string.Format("three links took {0:0.00} s, at least two fuses ({1:0.00} s)",
                chainTime, 2f * fuse), ref m);

            // the state messages the mine node sends to everyone else in the zone, and receives too
            Expect(Mines.FxSent >= 12,
                string.Format("state messages to other clients: {0} sent (3 mines x arming/armed/triggered/exploded, expected 12+), {1} received here",
                Mines.FxSent, Mines.FxReceived),
                ref m);

            ClearMade(ref m);
            yield return W(0.5f);

            // a plain mine first, to read its blast and fuse without the rows
            target = null;
            // This baseline phase uses only the mine mod again, so the blast and fuse read next
            // are the reference for the ratios checked below.
            Rows(new Mod[] { mod });
            Mines.ClearReadings();
            yield return W(ArenaBumpsMax);

            DropBomb(arena, ref m);
            yield return W(0.6f);

            float blast = Mines.All.FirstOrDefault<Mines.Mine>()?.Blast ?? 0f;
            float baseFuse = Mines.Fuse(Progress.Current.Stats);
            // The baseline mine is removed so that a fresh mine is planted under the new rows and
            // its blast is computed from the changed stats.
            ClearMade(ref m);
            yield return W(ArenaBumpsMax);

            // the passive rows: mine area and trigger delay x1.5, poison build-up x1.5 on every
            // second link, mine damage +25%, bomb area +12%
            Rows(new Mod[]
            {
                mod,
                new Mod(Stat.AreaPct, 0.5f, false)  { Form = Form.More, Overs = new Subject[] { Subject.Mines } },
                new Mod(Stat.DelayPct, 0.5f, false) { Form = Form.More, Overs = new Subject[] { Subject.Mines } },
                new Mod(Stat.AilmentBuildPct, 0.5f, false) { Form = Form.More, Overs = new Subject[] { Subject.Mines, Subject.ChainSecond } },
                new Mod(Stat.DamagePct, 0.25f, false) { Form = Form.Inc, Overs = new Subject[] { Subject.Mines } },
                new Mod(Stat.AreaPct, 0.12f, false) { Form = Form.Inc, Overs = new Subject[] { Subject.Bombs } }
            });
            Mines.ClearReadings();
            yield return W(ArenaBumpsMax);

            DropBomb(arena, ref m);
            yield return W(0.6f);

            StatSet statSet = Progress.Current.Stats;
            float rowsBlast = Mines.All.FirstOrDefault<Mines.Mine>()?.Blast ?? 0f;
            float rowsFuse = Mines.Fuse(statSet);
            // The expected ratio is the mine area More x1.5 multiplied by the bomb area Inc +12%:
            // 1.5 × 1.12 = 1.68. Dividing by at least 0.01 avoids dividing by zero when no mine
            // was read and blast fell back to 0.
            Expect(Mathf.Abs(rowsBlast / Mathf.Max(0.01f, blast) - 1.6800001f) < LumClipMax,
                string.Format("mine area x1.5 (and +12% bomb area): blast {0:0.00} -> {1:0.00} m (x{2:0.###}, expected x{3:0.###})",
                blast, rowsBlast, rowsBlast / Mathf.Max(0.01f, blast), 1.6800001f), ref m);
            Expect(Mathf.Abs(rowsFuse / baseFuse - 1.5f) < 0.01f,
                string.Format("mine trigger delay x1.5: fuse {0:0.###} -> {1:0.###} s",
                baseFuse, rowsFuse), ref m);

            // poison build-up: x1.5 on every second link of a chain
            WeaponProfile weaponProfile = WeaponAffixes.For(m.bomb, true, false, (Humanoid)null);
            Subjects mineHit = HitContext.Of(weaponProfile, HitSource.Secondary, false, true, false,
                HitTag.Area | HitTag.Blast | HitTag.Mine);
            Subjects chainHit = HitContext.Of(weaponProfile, HitSource.Secondary, false, true, false,
                HitTag.Area | HitTag.Blast | HitTag.Mine | HitTag.ChainSecond);
            Subjects bombHit = HitContext.Of(weaponProfile, HitSource.Secondary, false, true, false,
                HitTag.Area | HitTag.Blast);
            // MoreFor gives the extra fraction, so 0.5 means x1.5. Only the chain hit carries
            // ChainSecond as well as Mine, so it alone should get 0.5; the plain mine hit and the
            // bomb hit should get 0.
            float oddMore = CrossAilments.MoreFor(mineHit, Subject.Poisoning, statSet);
            float evenMore = CrossAilments.MoreFor(chainHit, Subject.Poisoning, statSet);
            float bombMore = CrossAilments.MoreFor(bombHit, Subject.Poisoning, statSet);
            Expect(Mathf.Abs(evenMore - 0.5f) < 0.001f && Mathf.Abs(oddMore) < 0.001f && Mathf.Abs(bombMore) < 0.001f,
                string.Format("x1.5 poison build-up for every second link: even link x{0:0.###}, odd link x{1:0.###}, a plain bomb x{2:0.###} (expected 1.5, 1, 1)",
                1f + evenMore, 1f + oddMore, 1f + bombMore), ref m);

            // damage: the mine row reaches a mine but not a plain bomb
            float mineDamage = statSet.Get(Stat.DamagePct, HitContext.ExceptTyped(mineHit, false, Array.Empty<Subjects>()));
            float bombDamage = statSet.Get(Stat.DamagePct, HitContext.ExceptTyped(bombHit, false, Array.Empty<Subjects>()));
            Expect(Mathf.Abs(mineDamage - 0.25f) < 0.001f && Mathf.Abs(bombDamage) < 0.001f,
                string.Format("mine damage row: a mine's blast reads +{0:0.#}%, a plain bomb's +{1:0.#}% (expected 25, 0)",
                mineDamage * 100f, bombDamage * 100f), ref m);

            // The target starts 10 m ahead, out of range, and is moved onto the mine only after
            // arming, so the measured time covers the trigger delay alone.
            target = SpawnTarget(arena + m.fwd * 10f, ref m);
            yield return W(Tunables.Of("mine.arm") + 0.4f);
            // When no target was spawned, both health readings are 0 and the reported loss is 0.
            float healthBefore = (target != null) ? target.GetHealth() : 0f;
            float startTime = Time.time;
            RcPut(target, arena);
            float waitedRows = 0f;
            for (; ; )
            {
                if (waitedRows >= 4f || Mines.Exploded >= 1)
                    break;
                yield return W(0.05f);
                waitedRows += 0.05f;
            }

            float tripTime = Time.time - startTime;
            yield return W(ArenaBumpsMax);
            // The trigger delay under the rows must not be much shorter than the scaled fuse;
            // LumShare sets the share of rowsFuse that is accepted.
            Expect(Mines.Exploded == 1 && tripTime >= rowsFuse * LumShare,
                string.Format("with the rows: exploded {0} after {1:0.00} s (fuse {2:0.##} s), enemy lost {3:0.#} health; ", new object[]
                {
                    Mines.Exploded, tripTime, rowsFuse,
                    healthBefore - ((target != null) ? target.GetHealth() : 0f)
                }) + string.Join(" | ", Mines.Log.ToArray<string>()), ref m);

            ClearMade(ref m);
            yield return W(0.5f);

            // the cap: a further mine fizzles
            target = null;
            // The flat Limit mod adds 2 minus the base limit, so the total is always 2; with a
            // base limit of 3, for example, the mod adds -1.
            Rows(new Mod[]
            {
                mod,
                new Mod(Stat.Limit, 2f - Tunables.Of("mine.limit"), false) { Form = Form.Flat, Overs = new Subject[] { Subject.Mines } }
            });
            Mines.ClearReadings();
            yield return W(ArenaBumpsMax);

            // The pauses between plants let each mine register before the next one, so the third
            // plant finds the limit already reached and fizzles.
            DropBomb(arena, ref m);
            yield return W(0.4f);
            DropBomb(arena + side * ArenaFlat, ref m);
            yield return W(0.4f);
            DropBomb(arena + side * 2.4f, ref m);
            yield return W(0.6f);

            Expect(Mines.Live == 2 && Mines.Fizzled == 1 && Mines.Exploded == 0,
                string.Format("limit 2: live {0}, fizzled {1}, exploded {2} (expected 2, 1, 0)",
                Mines.Live, Mines.Fizzled, Mines.Exploded), ref m);

            // the detonate command sets the two live ones off, and they chain along
            yield return W(Tunables.Of("mine.arm") + 0.4f);
            // DetonateAll returns how many mines it set off; the fizzled third mine is not live,
            // so 2 is expected.
            int detonated = Mines.DetonateAll(arena);
            float waitedDetonate = 0f;
            for (; ; )
            {
                if (waitedDetonate >= 4f || Mines.Exploded >= 2)
                    break;
                yield return W(0.05f);
                waitedDetonate += 0.05f;
            }

            // The second detonation is expected to be logged as a ChainSecond link, showing that
            // detonate-all also sets off mines through the chain.
            Expect(detonated == 2 && Mines.Exploded == 2 && Mines.Log.Count == 2
                && Mines.Log[1].Contains("ChainSecond"),
                string.Format("detonation command: {0} set off, exploded {1}; ", detonated, Mines.Exploded)
                + string.Join(" | ", Mines.Log.ToArray<string>()), ref m);

            // Removes mines, items and rows so that later steps start without this step's
            // leftovers.
            ClearMade(ref m);
            Clear(m.p);
            Rows();
            Line("  mines: " + ((m.bad == 0) ? "OK" : (m.bad.ToString() + " problem(s)")));
            Line("  errors: " + ErrStop());
        }

        // ---------------- the MP transport of the mine node ----------------

        private struct NetMinesScope { public int bad; }

        private static void CheckNet(bool ok, string s, ref NetMinesScope a) { if (!ok) a.bad++; Line("  " + s + (ok ? "" : "  ! FAIL")); }

        // three mines with a helper client watching: after the detonation the helper should have
        // received every state message that was sent and hung a ring for each mine
        private static IEnumerator DevNetMinesStep(Player p)
        {
            NetMinesScope s = default(NetMinesScope);
            ErrStart();
            s.bad = 0;

            NetQAResult findR = new NetQAResult();
            // If no helper client answers, the networked part cannot be checked, so the step
            // records a failure and ends.
            yield return NetQA.Find(p, findR, 120f);
            if (!findR.Answered) { CheckNet(false, "no helper client", ref s); yield break; }

            Clear(p);
            p.SetGodMode(true);
            ItemDrop.ItemData bomb = GiveRaw(p, "BombOoze");
            GameObject proj = bomb?.m_shared?.m_attack?.m_attackProjectile;
            Rows(new Mod(Stat.BombMine, 1f, false));
            Mines.ClearReadings();
            yield return W(ArenaBumpsMax);

            Vector3 fwd = RcOpen(p, GbClear), side = Vector3.Cross(Vector3.up, fwd);
            Vector3 arena = p.transform.position + fwd * 5f;
            NetQAResult sp = new NetQAResult();
            // A Greyling is spawned 15 m behind the player for the helper to inspect; its Id is
            // used in both inspections below.
            yield return NetQA.Spawn("Greyling", p.transform.position - fwd * 15f, true, 1000f, sp, 15f, 0f, true, false, false);
            // Three bombs are shot straight down from ArenaFlat above the ground, spaced ArenaFlat
            // apart sideways, so they land as three separate mines in a row.
            for (int i = 0; i < 3; i++)
            {
                Vector3 at = arena + side * ArenaFlat * i;
                at.y = RcGround(at);
                Shoot(p, bomb, null, proj, at + Vector3.up * ArenaFlat, Vector3.down * 6f);
            }

            // Waits past the arm time so that all three mines are armed before the first
            // inspection and the detonation.
            yield return W(Tunables.Of("mine.arm") + 0.8f);
            NetQAResult ins = new NetQAResult();
            yield return NetQA.Inspect(sp.Id, ins, 5f);

            int bangs = Mines.DetonateAll(arena);
            yield return W(3f);
            NetQAResult ins2 = new NetQAResult();
            yield return NetQA.Inspect(sp.Id, ins2, 5f);

            Line("  helper before the detonation: " + ins.Note);
            Line("  helper after: " + ins2.Note);
            int rx = 0, rings = 0;
            // The helper reports its counts in its note as "mines rx N rings N". If the pattern is
            // missing, rx and rings stay 0 and the check fails.
            System.Text.RegularExpressions.Match rm = System.Text.RegularExpressions.Regex.Match(ins2.Note ?? "", @"mines rx (\d+) rings (\d+)");
            if (rm.Success) { rx = int.Parse(rm.Groups[1].Value); rings = int.Parse(rm.Groups[2].Value); }
            // rx must be at least FxSent, meaning the helper received every state message sent
            // here, and there must be at least one ring for each of the three mines.
            CheckNet(rm.Success && rx >= Mines.FxSent && rings >= 3,
                string.Format("sent {0} state messages for 3 mines ({1} detonated), the helper received {2} and hung {3} rings (expected all, 3)",
                Mines.FxSent, bangs, rx, rings), ref s);

            Clear(p);
            Rows();
            // NetQA.Done closes the session with the helper after the local cleanup.
            NetQA.Done();
            Line("  netmines: " + ((s.bad == 0) ? "OK" : (s.bad.ToString() + " problem(s)")));
            Line("  errors: " + ErrStop());
        }
    }
}
