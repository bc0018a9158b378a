/*
 * Two coroutine self-tests of the mines that the BombMine row turns bombs into. The first runs
 * locally through separate phases: planting and arming, a chained detonation, stat rows that scale
 * blast area, fuse, poison build-up and damage, and then the live-mine limit with the detonate-all
 * command. The second asks a helper client whether it received the mines' state messages. Each
 * phase resets rows with Rows(...) and zeroes counters with Mines.ClearReadings, so Planted,
 * Exploded, Log and the like describe only that phase. Between steps, W(...) yields so the game
 * can advance.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        private static IEnumerator<object> TestMines(Player p)
        {
            // run is passed by ref to Check, DropBomb, FreeMonster and ClearMade, so it carries
            // their shared state, including the bad count reported at the end.
            MinesRun run = default(MinesRun);
            run.p = p;
            ErrStart();
            run.bad = 0;
            Clear(run.p);
            Rows();
            run.p.SetGodMode(true);
            RcRelease();
            Line("  build: release");
            run.fwd = RcOpen(run.p, 16f);
            Vector3 side = Vector3.Cross(Vector3.up, run.fwd);
            run.bomb = GiveRaw(run.p, "BombOoze");
            // If the bomb or its projectile is missing, one failed check is recorded and the test
            // ends before any mine is dropped.
            run.flight = run.bomb?.m_shared?.m_attack?.m_attackProjectile;
            if (run.bomb == null || run.flight == null)
            {
                Check(false, "no BombOoze or its projectile", ref run);
                yield break;
            }
            Mod area = new Mod(Stat.BombMine, 1f);
            run.made = new List<Character>();
            Vector3 base_ = run.p.transform.position + run.fwd * 6f;
            float fuse = Tunables.Of("mine.fuse");
            // A copy of the character list is iterated, so destroying characters cannot disturb
            // the enumeration.
            foreach (Character character in Character.GetAllCharacters().ToList())
            {
                // Removes every networked non-player within 40 m of base_ (squared distances
                // compared, 1600), so the monster spawned later is the only one that can trip the
                // mines.
                if (character != null && !character.IsPlayer() && character.m_nview != null && character.m_nview.IsValid() && (character.transform.position - base_).sqrMagnitude < 40f * 40f)
                {
                    ZNetScene.instance.Destroy(character.gameObject);
                }
            }
            // Only the BombMine row is active here, so the mines run on their unmodified stats.
            Rows(area);
            Mines.ClearReadings();
            yield return W(0.3f);
            // Three mines sit in a sideways row at offsets 0, ArenaFlat and 2.4 along side; 0.6 s
            // later all three must be planted and still arming.
            DropBomb(base_, ref run);
            DropBomb(base_ + side * ArenaFlat, ref run);
            DropBomb(base_ + side * 2.4f, ref run);
            yield return W(0.6f);
            List<Mines.Mine> mines = Mines.All.ToList();
            Check(Mines.Planted == 3 && mines.All((Mines.Mine m) => m.St == Mines.State.Arming), string.Format("planted {0}, states {1}, blast {2:0.00} m, trigger radius {3:0.00} m (expected 3 arming)", Mines.Planted, string.Join(",", mines.Select((Mines.Mine m) => m.St.ToString()).ToArray()), mines.FirstOrDefault()?.Blast, Mines.LastSensor), ref run);
            // The monster stands LastSensor + 2.5 m ahead of base_, outside the trigger radius.
            // With a 3 m radius it sits at 5.5 m, so arming should finish with nothing exploded.
            Character pastel = FreeMonster(base_ + run.fwd * (Mines.LastSensor + 2.5f), ref run);
            yield return W(Tunables.Of("mine.arm") + 0.5f);
            Check(Mines.Armed == 3 && Mines.Exploded == 0, string.Format("after {0:0.##} s: armed {1}, exploded {2} (expected 3, 0){3}", Tunables.Of("mine.arm"), Mines.Armed, Mines.Exploded, (Mines.Exploded > 0) ? ("; set off by " + Mines.LastBy) : ""), ref run);
            float t0 = Time.time;
            // The monster is moved half a metre past the first mine on the other side, inside its
            // trigger radius. The loop polls every 0.05 s for at most 5 s until all three have
            // exploded.
            RcPut(pastel, base_ - side * 0.5f);
            // spentBricks sums the nominal waits; the measured time is taken from Time.time
            // instead.
            for (float spentBricks = 0f; spentBricks < 5f && Mines.Exploded < 3; spentBricks += 0.05f)
            {
                yield return W(0.05f);
            }
            float span = Time.time - t0;
            // Three explosions, two of them chained, and only the second log entry tagged
            // ChainSecond, which marks every second link.
            Check(Mines.Exploded == 3 && Mines.Chained == 2 && Mines.Log.Count == 3 && Mines.Log[1].Contains("ChainSecond") && !Mines.Log[0].Contains("ChainSecond") && !Mines.Log[2].Contains("ChainSecond"), string.Format("enemy in range: exploded {0}, chained {1} in {2:0.00} s (fuse {3:0.##} s, gap {4:0.##} s); ", Mines.Exploded, Mines.Chained, span, fuse, Tunables.Of("mine.chain-gap")) + string.Join(" | ", Mines.Log.ToArray()), ref run);
            // The check needs three links to take at least two fuses; a 0.5 s fuse means at least
            // 1.0 s.
            Check(span >= fuse * 2f, string.Format("three links took {0:0.00} s, at least two fuses ({1:0.00} s)", span, 2f * fuse), ref run);
            // Four state messages per mine (arming, armed, triggered, exploded) gives at least 12.
            Check(Mines.FxSent >= 3 * 4, string.Format("state messages to other clients: {0} sent (3 mines x arming/armed/triggered/exploded, expected 12+), {1} received here", Mines.FxSent, Mines.FxReceived), ref run);
            ClearMade(ref run);
            yield return W(0.5f);
            pastel = null;
            Rows(area);
            Mines.ClearReadings();
            yield return W(0.3f);
            DropBomb(base_, ref run);
            yield return W(0.6f);
            // Baseline blast and fuse with only the BombMine row; the ratio checks below divide by
            // these.
            float blast = Mines.All.FirstOrDefault()?.Blast ?? 0f;
            float baseFuse = Mines.Fuse(Progress.Current.Stats);
            ClearMade(ref run);
            yield return W(0.3f);
            // More 50% area, delay and ailment build-up for mines (ailment build-up also names
            // ChainSecond), Inc 25% mine damage and Inc 12% bomb area. The blast should grow by
            // 1.5 × 1.12 = 1.68.
            Rows(area, new Mod(Stat.AreaPct, 0.5f)
            {
                Form = Form.More,
                Overs = new Subject[1] { Subject.Mines }
            }, new Mod(Stat.DelayPct, 0.5f)
            {
                Form = Form.More,
                Overs = new Subject[1] { Subject.Mines }
            }, new Mod(Stat.AilmentBuildPct, 0.5f)
            {
                Form = Form.More,
                Overs = new Subject[2] { Subject.Mines, Subject.ChainSecond }
            }, new Mod(Stat.DamagePct, 0.25f)
            {
                Form = Form.Inc,
                Overs = new Subject[1] { Subject.Mines }
            }, new Mod(Stat.AreaPct, 0.12f)
            {
                Form = Form.Inc,
                Overs = new Subject[1] { Subject.Bombs }
            });
            Mines.ClearReadings();
            yield return W(0.3f);
            DropBomb(base_, ref run);
            yield return W(0.6f);
            StatSet stats = Progress.Current.Stats;
            float grown = Mines.All.FirstOrDefault()?.Blast ?? 0f;
            float longFuse = Mines.Fuse(stats);
            // Mathf.Max(0.01f, ...) keeps the ratio finite when no baseline mine was found and
            // blast is 0.
            Check(Mathf.Abs(grown / Mathf.Max(0.01f, blast) - 1.5f * 1.12f) < LumClipMax, string.Format("mine area x1.5 (and +12% bomb area): blast {0:0.00} -> {1:0.00} m (x{2:0.###}, expected x{3:0.###})", blast, grown, grown / Mathf.Max(0.01f, blast), 1.5f * 1.12f), ref run);
            Check(Mathf.Abs(longFuse / baseFuse - 1.5f) < 0.01f, string.Format("mine trigger delay x1.5: fuse {0:0.###} -> {1:0.###} s", baseFuse, longFuse), ref run);
            // The three hit contexts differ only in tags: a mine, a mine with ChainSecond, and a
            // plain bomb.
            WeaponProfile profile = WeaponAffixes.For(run.bomb, true, false, null);
            Subjects mineHit = HitContext.Of(profile, HitSource.Secondary, false, true, false, HitTag.Area | HitTag.Blast | HitTag.Mine);
            Subjects chainHit = HitContext.Of(profile, HitSource.Secondary, false, true, false, HitTag.Area | HitTag.Blast | HitTag.Mine | HitTag.ChainSecond);
            Subjects bombHit = HitContext.Of(profile, HitSource.Secondary, false, true, false, HitTag.Area | HitTag.Blast);
            // MoreFor returns the extra fraction, so 0.5 is reported as x1.5. Only the ChainSecond
            // hit should get it.
            float oddMore = CrossAilments.MoreFor(mineHit, Subject.Poisoning, stats);
            float evenMore = CrossAilments.MoreFor(chainHit, Subject.Poisoning, stats);
            float bombMore = CrossAilments.MoreFor(bombHit, Subject.Poisoning, stats);
            Check(Mathf.Abs(evenMore - 0.5f) < 0.001f && Mathf.Abs(oddMore) < 0.001f && Mathf.Abs(bombMore) < 0.001f, string.Format("x1.5 poison build-up for every second link: even link x{0:0.###}, odd link x{1:0.###}, a plain bomb x{2:0.###} (expected 1.5, 1, 1)", 1f + evenMore, 1f + oddMore, 1f + bombMore), ref run);
            // The Inc 25% damage row names only Mines, so it should read 0.25 for the mine hit and
            // 0 for the plain bomb.
            float mineDamage = stats.Get(Stat.DamagePct, HitContext.ExceptTyped(mineHit, false));
            float bombDamage = stats.Get(Stat.DamagePct, HitContext.ExceptTyped(bombHit, false));
            Check(Mathf.Abs(mineDamage - 0.25f) < 0.001f && Mathf.Abs(bombDamage) < 0.001f, string.Format("mine damage row: a mine's blast reads +{0:0.#}%, a plain bomb's +{1:0.#}% (expected 25, 0)", mineDamage * 100f, bombDamage * 100f), ref run);
            // The monster waits 10 m out while the new mine arms, and its health is noted to
            // report the damage taken. A missing monster counts as 0.
            pastel = FreeMonster(base_ + run.fwd * 10f, ref run);
            yield return W(Tunables.Of("mine.arm") + 0.4f);
            float health = pastel != null ? pastel.GetHealth() : 0f;
            float t2 = Time.time;
            // Placing the monster on base_ starts the lengthened fuse; the loop waits up to 4 s
            // for the single explosion.
            RcPut(pastel, base_);
            for (float waited = 0f; waited < 4f && Mines.Exploded < 1; waited += 0.05f)
            {
                yield return W(0.05f);
            }
            float took = Time.time - t2;
            yield return W(0.3f);
            // The time to explode must reach longFuse scaled by LumShare.
            Check(Mines.Exploded == 1 && took >= longFuse * LumShare, string.Format("with the rows: exploded {0} after {1:0.00} s (fuse {2:0.##} s), enemy lost {3:0.#} health; ", Mines.Exploded, took, longFuse, health - (pastel != null ? pastel.GetHealth() : 0f)) + string.Join(" | ", Mines.Log.ToArray()), ref run);
            ClearMade(ref run);
            yield return W(0.5f);
            pastel = null;
            // A flat row of 2 minus the default limit brings the mine limit to 2; a default of 3
            // gives a row of -1.
            Rows(area, new Mod(Stat.Limit, 2f - Tunables.Of("mine.limit"))
            {
                Form = Form.Flat,
                Overs = new Subject[1] { Subject.Mines }
            });
            Mines.ClearReadings();
            yield return W(0.3f);
            // The three drops are 0.4 s apart, so they are planted one after another and the third
            // exceeds the limit.
            DropBomb(base_, ref run);
            yield return W(0.4f);
            DropBomb(base_ + side * ArenaFlat, ref run);
            yield return W(0.4f);
            DropBomb(base_ + side * 2.4f, ref run);
            yield return W(0.6f);
            // Exceeding the limit fizzles one mine, leaving two live and none exploded.
            Check(Mines.Live == 2 && Mines.Fizzled == 1 && Mines.Exploded == 0, string.Format("limit 2: live {0}, fizzled {1}, exploded {2} (expected 2, 1, 0)", Mines.Live, Mines.Fizzled, Mines.Exploded), ref run);
            yield return W(Tunables.Of("mine.arm") + 0.4f);
            // DetonateAll returns how many mines it set off. Both must explode within 4 s, and the
            // second log entry must carry ChainSecond.
            int set = Mines.DetonateAll(base_);
            float t1 = 0f;
            while (t1 < 4f && Mines.Exploded < 2)
            {
                yield return W(0.05f);
                t1 += 0.05f;
            }
            Check(set == 2 && Mines.Exploded == 2 && Mines.Log.Count == 2 && Mines.Log[1].Contains("ChainSecond"), string.Format("detonation command: {0} set off, exploded {1}; ", set, Mines.Exploded) + string.Join(" | ", Mines.Log.ToArray()), ref run);
            ClearMade(ref run);
            // Clearing and empty rows return the player to a plain state after the test.
            Clear(run.p);
            Rows();
            Line("  mines: " + ((run.bad == 0) ? "OK" : (run.bad.ToString() + " problem(s)")));
            Line("  errors: " + ErrStop());
        }

        private static IEnumerator<object> TestNetMines(Player p)
        {
            NetMinesRun run = default(NetMinesRun);
            ErrStart();
            run.bad = 0;
            NetQAResult helper = new NetQAResult();
            // Waits up to 120 s for a helper client; without an answer, one failure is recorded
            // and the test stops.
            yield return NetQA.Find(p, helper, 120f);
            if (!helper.Answered)
            {
                NetCheck(false, "no helper client", ref run);
                yield break;
            }
            Clear(p);
            p.SetGodMode(true);
            ItemDrop.ItemData bomb = GiveRaw(p, "BombOoze");
            GameObject flight = bomb?.m_shared?.m_attack?.m_attackProjectile;
            Rows(new Mod(Stat.BombMine, 1f));
            Mines.ClearReadings();
            yield return W(0.3f);
            Vector3 dir = RcOpen(p, 12f);
            Vector3 side = Vector3.Cross(Vector3.up, dir);
            Vector3 spot = p.transform.position + dir * 5f;
            NetQAResult spawned = new NetQAResult();
            // The spawned Greyling is used here only for its Id, which the Inspect calls pass to
            // the helper.
            yield return NetQA.Spawn("Greyling", p.transform.position - dir * 15f, true, 1000f, spawned, 15f, 0f, true, false, false);
            for (int i = 0; i < 3; i++)
            {
                // Mines are spaced ArenaFlat apart and shot down from ArenaFlat above the ground
                // at 6 units per second.
                Vector3 at = spot + side * ArenaFlat * i;
                at.y = RcGround(at);
                Shoot(p, bomb, null, flight, at + Vector3.up * ArenaFlat, Vector3.down * 6f);
            }
            yield return W(Tunables.Of("mine.arm") + 0.8f);
            NetQAResult before = new NetQAResult();
            yield return NetQA.Inspect(spawned.Id, before, 5f);
            // After detonating, a 3 s wait gives the state messages time to reach the helper
            // before its second report.
            int set = Mines.DetonateAll(spot);
            yield return W(3f);
            NetQAResult after = new NetQAResult();
            yield return NetQA.Inspect(spawned.Id, after, 5f);
            Line("  helper before the detonation: " + before.Note);
            Line("  helper after: " + after.Note);
            int received = 0;
            int rings = 0;
            // A null note becomes an empty string, so the match fails, both counts stay 0 and the
            // check fails.
            Match match = Regex.Match(after.Note ?? "", "mines rx (\\d+) rings (\\d+)");
            if (match.Success)
            {
                received = int.Parse(match.Groups[1].Value);
                rings = int.Parse(match.Groups[2].Value);
            }
            // The helper must have received at least as many messages as this client sent, and
            // shown at least three rings.
            NetCheck(match.Success && received >= Mines.FxSent && rings >= 3, string.Format("sent {0} state messages for 3 mines ({1} detonated), the helper received {2} and hung {3} rings (expected all, 3)", Mines.FxSent, set, received, rings), ref run);
            Clear(p);
            Rows();
            NetQA.Done();
            Line("  netmines: " + ((run.bad == 0) ? "OK" : (run.bad.ToString() + " problem(s)")));
            Line("  errors: " + ErrStop());
        }
    }
}
