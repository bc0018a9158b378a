/*
 * Runs five timed checks one after another on the player's strikes, each following the same
 * pattern: set stat rows with Rows, spawn mobs with 100000 health, calm and face them, swing, wait
 * in real time, then print one Line with the observed counts beside the expected ones.
 * Strikes.Made is snapshotted before each swing and differenced afterwards, and raHits is cleared
 * before the swings whose hits are read. Each check removes its mobs with Gone and pauses before
 * the next one starts. Only the first check appends a FAIL marker; the others print their
 * expectations for reading.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace PassiveTree;

public static partial class SelfTest
{
    /// <summary>
    /// t922's Strikes: a horizontal sword swing makes none, extra strikes land on the swing's neighbours
    /// with the same weapon, Critical Echo doubles once per attack, Focused Strikes stay on the first
    /// target and stop once that target died.
    /// </summary>
    private static IEnumerator StrikeSwings(Player p)
    {
        // Two extra strikes are set even for the sword, so a zero strike count here comes from the
        // swing itself, not from a missing stat.
        Clear(p);
        var sword = Give(p, "SwordIron");
        p.EquipItem(sword, true);
        Rows(new[] { new Mod(Stat.ExtraStrikes, 2f, false) });
        yield return new WaitForSecondsRealtime(0.3f);

        var boars = Boars(p, 6, 1.6f, LumShare);
        foreach (var b in boars)
        {
            // Raising both maximum and current health keeps every boar alive through the swing, so
            // deaths cannot cut the hit and strike counts short.
            b.SetMaxHealth(100000f);
            b.SetHealth(100000f);
        }
        yield return new WaitForSecondsRealtime(ArenaFlat);

        Calm(boars);
        Face(p, boars[2]);
        raHits.Clear();
        int before = Strikes.Made;
        // The returned flag is kept as started and is part of the pass condition below.
        bool started = RaSwing(p, false);
        yield return new WaitForSecondsRealtime(2f);

        // swingHit counts distinct C values among hits without the StrikeCopy flag, and tagged
        // counts any hit carrying Strike. The check passes only if the swing started, hit
        // something, produced no Strike-tagged hit and left Strikes.Made unchanged.
        int swingHit = raHits.Where(x => (x.Tags & HitTag.StrikeCopy) == 0).Select(x => x.C).Distinct().Count();
        int tagged = raHits.Count(x => (x.Tags & HitTag.Strike) != 0);
        Line("  t922 horizontal sword swing makes no strikes: started " + started
            + ", swing hit " + swingHit
            + ", Strike-tagged hits " + tagged
            + ", strikes made +" + (Strikes.Made - before)
            + " (expected a hit, 0 tagged, +0)"
            + (started && swingHit > 0 && tagged == 0 && Strikes.Made == before ? "" : "  ! FAIL"));
        Gone(boars);
        yield return new WaitForSecondsRealtime(0.5f);

        p.UnequipItem(sword, true);
        var mace = Give(p, "MaceIron");
        // Yielding on Wield makes the coroutine wait for it to finish before the stat rows are set
        // again below.
        yield return Wield(p, mace, 4f);

        Rows(new[] { new Mod(Stat.ExtraStrikes, 2f, false) });
        yield return new WaitForSecondsRealtime(0.3f);

        var crowd = Boars(p, 6, 1.6f, LumShare);
        foreach (var b in crowd)
        {
            b.SetMaxHealth(100000f);
            b.SetHealth(100000f);
        }
        yield return new WaitForSecondsRealtime(ArenaFlat);

        Calm(crowd);
        Face(p, crowd[2]);
        raHits.Clear();
        int made = Strikes.Made;
        bool maceStarted = RaSwing(p, true);
        yield return new WaitForSecondsRealtime(2f);

        // orig holds the distinct C values of original Strike hits, and copies holds every
        // StrikeCopy hit. fresh counts copy targets the swing did not hit: if the swing hits boars
        // 2 and 3 and the copies land on 1 and 4, fresh is 2. clubs also requires at least one
        // copy, because All alone would report True for an empty list.
        var orig = raHits.Where(x => (x.Tags & HitTag.Strike) != 0 && (x.Tags & HitTag.StrikeCopy) == 0)
            .Select(x => x.C).Distinct().ToList();
        var copies = raHits.Where(x => (x.Tags & HitTag.StrikeCopy) != 0).ToList();
        int fresh = copies.Select(x => x.C).Distinct().Count(c => !orig.Contains(c));
        bool clubs = copies.Count > 0 && copies.All(x => x.Skill == Skills.SkillType.Clubs && x.Total > 0f);
        Line("  t922 extra strikes hit neighbours with the same weapon: started " + maceStarted
            + ", swing hit " + orig.Count
            + ", strikes made +" + (Strikes.Made - made)
            + ", strike hits " + copies.Count
            + " on " + fresh
            + " new enemies, all Clubs with damage " + clubs
            + " (expected +2, 2 hits on 2 different enemies the swing did not hit, True)");
        Gone(crowd);
        yield return new WaitForSecondsRealtime(0.5f);

        Rows(new[]
        {
            new Mod(Stat.ExtraStrikes, 2f, false),
            new Mod(Stat.StrikeCritDouble, 1f, false),
            new Mod(Stat.CritChance, 1f, false),
        });
        yield return new WaitForSecondsRealtime(0.3f);

        crowd = Boars(p, 8, 1.6f, LumShare);
        foreach (var b in crowd)
        {
            b.SetMaxHealth(100000f);
            b.SetHealth(100000f);
        }
        yield return new WaitForSecondsRealtime(ArenaFlat);

        Calm(crowd);
        // Each of the two swings records its own Strikes.Made delta. +4 on both means the doubling
        // is applied per attack rather than carried into the second attack, which would give 8.
        // lastCrit shows whether any crit was seen at all.
        var perAttack = new List<int>();
        float lastCrit = Effects.LastCritTime;
        for (int n = 0; n < 2; n++)
        {
            Face(p, crowd[3]);
            made = Strikes.Made;
            RaSwing(p, true);
            yield return new WaitForSecondsRealtime(2.2f);
            perAttack.Add(Strikes.Made - made);
        }
        Line("  t922 Critical Echo doubles once per attack: attack 1 +" + perAttack[0]
            + ", attack 2 +" + perAttack[1]
            + ", crits seen " + (Effects.LastCritTime > lastCrit)
            + " (expected +4 and +4: 2 doubled once per attack, never 8)");
        Gone(crowd);
        yield return new WaitForSecondsRealtime(0.5f);

        Rows(new[] { new Mod(Stat.ExtraStrikes, 3f, false), new Mod(Stat.StrikeFocusFire, 1f, false) });
        yield return new WaitForSecondsRealtime(0.3f);

        Vector3 fwd = RaFwd(p);
        // side is the horizontal perpendicular to fwd. The troll stands 2.4 ahead, and the two
        // boars stand 4.2 ahead and 1.5 to either side.
        Vector3 side = Vector3.Cross(Vector3.up, fwd);
        Character troll = RaMob("Troll", p.transform.position + fwd * 2.4f, 100000f);
        var others = new List<Character>
        {
            RaMob("Boar", p.transform.position + fwd * 4.2f + side * 1.5f, 100000f),
            RaMob("Boar", p.transform.position + fwd * 4.2f - side * 1.5f, 100000f),
        };
        // Copies others and adds the troll, so Calm and Gone cover all three mobs.
        var focusMobs = new List<Character>(others) { troll };
        yield return new WaitForSecondsRealtime(ArenaFlat);

        Calm(focusMobs);
        Face(p, troll);
        raHits.Clear();
        made = Strikes.Made;
        RaSwing(p, true);
        yield return new WaitForSecondsRealtime(2.5f);

        // Sorting by T makes each gap the difference between consecutive strikes. ratio divides
        // the mean copy Total by the first original hit's Total, for example 30 against 60 gives
        // 0.50. It prints "-" when either list is empty or the original Total is zero.
        var onTroll = raHits.Where(x => x.C == troll && (x.Tags & HitTag.StrikeCopy) != 0).OrderBy(x => x.T).ToList();
        var trollOrig = raHits.Where(x => x.C == troll && (x.Tags & HitTag.StrikeCopy) == 0).ToList();
        int elsewhere = raHits.Count(x => x.C != troll && (x.Tags & HitTag.StrikeCopy) != 0);
        var gaps = new List<string>();
        for (int s = 1; s < onTroll.Count; s++)
            gaps.Add((onTroll[s].T - onTroll[s - 1].T).ToString("0.00"));
        string ratio = trollOrig.Count > 0 && onTroll.Count > 0 && trollOrig[0].Total > 0f
            ? (onTroll.Average(x => x.Total) / trollOrig[0].Total).ToString("0.00")
            : "-";
        Line("  t922 Focused Strikes on the first target: made +" + (Strikes.Made - made)
            + ", on the troll " + onTroll.Count
            + ", on other enemies " + elsewhere
            + ", gaps [" + string.Join(AgComma, gaps)
            + "] s, strike/original damage " + ratio
            + " (expected 3 on the troll, 0 elsewhere, gaps ~" + Tunables.Of("strike.interval").ToString("0.00")
            + " s, ratio ~" + Tunables.Of("strike.focus-damage").ToString("0.00")
            + ")");
        Gone(focusMobs);
        yield return new WaitForSecondsRealtime(0.5f);

        Character target = RaMob("Boar", p.transform.position + RaFwd(p) * 1.6f, 100000f);
        yield return new WaitForSecondsRealtime(ArenaFlat);

        Calm(new List<Character> { target });
        Face(p, target);
        made = Strikes.Made;
        RaSwing(p, true);
        bool dead = false;
        int killedAt = 0;
        // Polls every frame for up to 3 seconds of unscaled time. On the first frame Strikes.Made
        // exceeds the snapshot while the target still exists, it deals 1e7 damage, records the
        // count and ends the loop.
        for (float waited = 0f; waited < 3f && !dead; waited += Time.unscaledDeltaTime)
        {
            if (Strikes.Made > made && target != null)
            {
                RaHurt(p, target, new HitData.DamageTypes { m_damage = 1e7f });
                dead = true;
                killedAt = Strikes.Made - made;
            }
            yield return null;
        }
        // Read in the same frame as the kill. Any later rise in Strikes.Made counts as strikes after death.
        if (!dead)
            killedAt = Strikes.Made - made;
        yield return new WaitForSecondsRealtime(ArenaFlat);

        // Strikes after the kill are the total delta minus killedAt, so killedAt 1 with a total
        // delta of 1 prints 0.
        Line("  t922 Focused Strikes stop when the target died: killed after strike " + killedAt
            + " (" + dead
            + "), target " + RaHp(target)
            + ", strikes after the kill " + (Strikes.Made - made - killedAt)
            + " (expected killed after 1, dead, 0 after)");
        // Checked first because the kill may already have removed the target.
        if (target != null)
            Gone(new List<Character> { target });
        p.UnequipItem(mace, true);
    }
}
