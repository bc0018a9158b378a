/*
 * Runs a coroutine that checks extra-strike passives in five phases: a sword swing, a mace swing,
 * crit doubling, focused strikes, and focused strikes on a target that dies. Each phase applies
 * modifiers through Rows and waits, spawns enemies with huge health, calms them and turns the
 * player toward one, then records Strikes.Made and clears raHits just before RaSwing. After a
 * fixed real-time wait it compares the hits and the change in strike count, writes one result line
 * through Line, and removes the enemies through Gone. The phases share raHits and the Strikes.Made
 * counter, so each must reset them before its own swing.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree;

public static partial class SelfTest
{
    /// <summary>
    /// Every wait uses real time, so the checks follow a fixed number of unscaled seconds whatever
    /// the game's time scale.
    /// </summary>
    private static IEnumerator RaStrikes(Player p)
    {
        Clear(p);
        var sword = Give(p, "SwordIron");
        p.EquipItem(sword);
        Rows(new Mod(Stat.ExtraStrikes, 2f));
        yield return new WaitForSecondsRealtime(ArenaBumpsMax);

        // a horizontal sword swing into a line of boars must not make extra strikes
        var boars = Boars(p, 6, 1.6f, LumShare);
        foreach (var q in boars)
        {
            // The very large health pool keeps every enemy alive through a swing plus its strikes,
            // so hits are counted on live targets.
            q.SetMaxHealth(100000f);
            q.SetHealth(100000f);
        }

        yield return new WaitForSecondsRealtime(ArenaFlat);
        Calm(boars);
        Face(p, boars[2]);
        // The hits list is cleared and the counter read right before the swing, so both results
        // cover only this swing.
        raHits.Clear();
        int before = Strikes.Made;
        var started = RaSwing(p, false);
        yield return new WaitForSecondsRealtime(2f);
        // Counts distinct characters hit by non-copy hits. A swing that touches boars 1, 2 and 3
        // gives 3. A pass needs the swing to start, at least one such target, no Strike-tagged hit
        // and an unchanged counter.
        int nextStrikes = raHits.Where(x => (x.Tags & HitTag.StrikeCopy) == 0).Select(x => x.C).Distinct().Count();
        int direct = raHits.Count(x => (x.Tags & HitTag.Strike) != 0);
        Line(
            $"  t922 horizontal sword swing makes no strikes: started {started}, swing hit {nextStrikes}, Strike-tagged hits {direct}, strikes made +{Strikes.Made - before} (expected a hit, 0 tagged, +0)"
            + (started && nextStrikes > 0 && direct == 0 && Strikes.Made == before ? "" : "  ! FAIL")
        );
        Gone(boars);
        yield return new WaitForSecondsRealtime(0.5f);

        p.UnequipItem(sword);
        var mace = Give(p, "MaceIron");
        yield return Wield(p, mace, 4f);
        Rows(new Mod(Stat.ExtraStrikes, 2f));
        yield return new WaitForSecondsRealtime(ArenaBumpsMax);

        var line = Boars(p, 6, 1.6f, LumShare);
        foreach (var q in line)
        {
            q.SetMaxHealth(100000f);
            q.SetHealth(100000f);
        }

        yield return new WaitForSecondsRealtime(ArenaFlat);
        Calm(line);
        Face(p, line[2]);
        raHits.Clear();
        int before2 = Strikes.Made;
        bool started2 = RaSwing(p, true);
        yield return new WaitForSecondsRealtime(2f);
        // The original targets are the distinct characters hit by Strike-tagged non-copy hits. If
        // the swing hits boar 2 and copies land on boars 1 and 3, orig has 1 entry and others is
        // 2.
        var orig = raHits.Where(x => (x.Tags & HitTag.Strike) != 0 && (x.Tags & HitTag.StrikeCopy) == 0).Select(x => x.C).Distinct().ToList();
        var copies = raHits.Where(x => (x.Tags & HitTag.StrikeCopy) != 0).ToList();
        int others = copies.Select(x => x.C).Distinct().Count(c => !orig.Contains(c));
        // This is false when there are no copies. Otherwise every copy needs the Clubs skill and a
        // positive total.
        bool cloned = copies.Count > 0 && copies.All(x => x.Skill == Skills.SkillType.Clubs && x.Total > 0f);
        Line(
            $"  t922 extra strikes hit neighbours with the same weapon: started {started2}, swing hit {orig.Count}, strikes made +{Strikes.Made - before2}, strike hits {copies.Count} on {others} new enemies, all Clubs with damage {cloned} (expected +2, 2 hits on 2 different enemies the swing did not hit, True)"
        );
        Gone(line);
        yield return new WaitForSecondsRealtime(0.5f);

        // critical echo: the strikes are doubled once per attack, never twice
        Rows(
            new Mod(Stat.ExtraStrikes, 2f),
            new Mod(Stat.StrikeCritDouble, 1f),
            new Mod(Stat.CritChance, 1f)
        );
        yield return new WaitForSecondsRealtime(ArenaBumpsMax);
        var crits = Boars(p, 8, 1.6f, LumShare);
        foreach (var q in crits)
        {
            q.SetMaxHealth(100000f);
            q.SetHealth(100000f);
        }

        yield return new WaitForSecondsRealtime(ArenaFlat);
        Calm(crits);
        // Two identical attacks each store their own counter change. With 2 strikes doubled once,
        // each attack should add 4. A gain of 8 would show a second doubling.
        var gains = new List<int>();
        // A later crit time than this value shows at least one crit happened during the attacks.
        float critBefore = Effects.LastCritTime;
        for (int i = 0; i < 2; i++)
        {
            Face(p, crits[3]);
            before = Strikes.Made;
            RaSwing(p, true);
            yield return new WaitForSecondsRealtime(2.2f);
            gains.Add(Strikes.Made - before);
        }

        Line(
            $"  t922 Critical Echo doubles once per attack: attack 1 +{gains[0]}, attack 2 +{gains[1]}, crits seen {Effects.LastCritTime > critBefore} (expected +4 and +4: 2 doubled once per attack, never 8)"
        );
        Gone(crits);
        yield return new WaitForSecondsRealtime(0.5f);

        // focus fire: three spaced hits on the target, and no copies on anything else
        Rows(new Mod(Stat.ExtraStrikes, 3f), new Mod(Stat.StrikeFocusFire, 1f));
        yield return new WaitForSecondsRealtime(ArenaBumpsMax);
        var fwd = RaFwd(p);
        // Crossing up with forward gives a horizontal sideways vector. The troll stands 2.4 ahead
        // and the two boars 4.2 ahead, 1.5 to either side.
        var right = Vector3.Cross(Vector3.up, fwd);
        var troll = RaMob("Troll", p.transform.position + (fwd * 2.4f), 100000f);
        var others2 = new List<Character>
        {
            RaMob("Boar", p.transform.position + (fwd * 4.2f) + (right * 1.5f), 100000f),
            RaMob("Boar", p.transform.position + (fwd * 4.2f) - (right * 1.5f), 100000f)
        };
        var ring = new List<Character>(others2) { troll };
        yield return new WaitForSecondsRealtime(ArenaFlat);
        Calm(ring);
        Face(p, troll);
        raHits.Clear();
        before = Strikes.Made;
        RaSwing(p, true);
        yield return new WaitForSecondsRealtime(2.5f);
        // Troll hits are sorted by time so the gaps are consecutive intervals. For example, times
        // 0.10, 0.45 and 0.80 give gaps 0.35 and 0.35.
        var onTroll = raHits.Where(x => x.C == troll).OrderBy(x => x.T).ToList();
        var onOthers = raHits.Where(x => others2.Contains(x.C)).ToList();
        // Counts strike copies on every character other than the troll, the two side boars included.
        int rest = raHits.Count(x => x.C != troll && (x.Tags & HitTag.StrikeCopy) != 0);
        var gaps = new List<string>();
        for (int i = 1; i < onTroll.Count; i++)
        {
            gaps.Add((onTroll[i].T - onTroll[i - 1].T).ToString("0.00"));
        }

        // Divides the troll's average hit total by the first recorded hit on a side boar. It shows
        // "-" when either list is empty or that hit's total is zero.
        string ratio = onOthers.Count > 0 && onTroll.Count > 0 && onOthers[0].Total > 0f ? (onTroll.Average(x => x.Total) / onOthers[0].Total).ToString("0.00") : "-";
        Line(
            $"  t922 Focused Strikes on the first target: made +{Strikes.Made - before}, on the troll {onTroll.Count}, on other enemies {rest}, gaps [{string.Join(AgComma, gaps)}] s, strike/original damage {ratio} (expected 3 on the troll, 0 elsewhere, gaps ~{Tunables.Of("strike.interval"):0.00} s, ratio ~{Tunables.Of("strike.focus-damage"):0.00})"
        );
        Gone(ring);
        yield return new WaitForSecondsRealtime(0.5f);

        // focus target dies: the strikes stop and the tracking is dropped
        var fleet = RaMob("Boar", p.transform.position + (RaFwd(p) * 1.6f), 100000f);
        yield return new WaitForSecondsRealtime(ArenaFlat);
        Calm(new List<Character> { fleet });
        Face(p, fleet);
        int know = Strikes.Made;
        RaSwing(p, true);
        bool killed = false;
        float waited = 0f;
        // Polls once per frame for up to 3 unscaled seconds. The first time the counter rises, the
        // target gets a single overwhelming hit, and the flag ends the loop.
        while (waited < 3f && !killed)
        {
            if (Strikes.Made > know && fleet != null)
            {
                RaHurt(p, fleet, new HitData.DamageTypes { m_damage = 10000000f });
                killed = true;
            }

            yield return null;
            waited += Time.unscaledDeltaTime;
        }

        // Strikes counted up to the kill. The extra wait that follows lets any later strikes show
        // up as Strikes.Made minus know minus after.
        int after = Strikes.Made - know;
        yield return new WaitForSecondsRealtime(ArenaFlat);
        Line(
            $"  t922 Focused Strikes stop when the target died: killed after strike {after} ({killed}), target {RaHp(fleet)}, strikes after the kill {Strikes.Made - know - after} (expected killed after 1, dead, 0 after)"
        );
        // Unity's null check also treats a destroyed object as null, so a dead, removed boar is
        // not passed to Gone.
        if (fleet != null)
        {
            Gone(new List<Character> { fleet });
        }

        // The mace is unequipped last, after every phase has finished with it.
        p.UnequipItem(mace);
    }
}
