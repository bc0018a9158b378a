/*
 * Runs scripted in-game checks as coroutines. Each step takes the local player, resets it, sets
 * passive rows or dev affixes, equips items and spawns boars, then writes expected-versus-actual
 * lines through Line and tags mismatches. Waits use real seconds, so time-scale changes do not
 * stretch them. Most checks read running values (Aftershock.Erupted, Rage.Current,
 * Progress.Current.Stats) as deltas from a value taken just before the action. OnLog, ErrStart and
 * ErrStop form a capture bracket: ErrStart resets the shared errCount and errSeen and subscribes
 * to Unity's log, and ErrStop unsubscribes and returns a summary.
 */
using UnityEngine;
using UnityEngine.UI;
using HarmonyLib;
using PassiveTree.UI;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        /// <summary>
        /// Unity log callback that is subscribed only between ErrStart and ErrStop; warnings and
        /// plain logs return at once, so only Error and Exception entries change the shared
        /// counters.
        /// </summary>
        static void OnLog(string msg, string stack, LogType t)
        {
            if (t != LogType.Exception && t != LogType.Error) return;
            errCount++;
            // Only the first six errors are printed, each with newlines turned into " | " and cut
            // to 900 characters. The cut length comes from the unreplaced text, which is never
            // longer than the replaced one, so Substring stays in range; a 1,200-character message
            // prints its first 900.
            if (errCount <= 6)
                Line("  ! error: " + (msg + " @ " + stack).Replace("\n", " | ").Substring(0,
                    Mathf.Min(900, (msg + " @ " + stack).Length)));
            // errSeen keeps at most six entries for the ErrStop summary; newlines become single
            // spaces, so the length is unchanged, and each entry is cut to 220 characters.
            if (errSeen.Count < 6) errSeen.Add((msg + " @ " + stack).Replace("\n", " ")
                .Substring(0, Mathf.Min(220, (msg + " @ " + stack).Length)));
        }
        /// <summary>
        /// Must be matched by one ErrStop so the handler is removed again; the counters are zeroed
        /// before subscribing so errors from earlier steps are not counted.
        /// </summary>
        static void ErrStart()
        {
            errCount = 0;
            errSeen.Clear();
            Application.logMessageReceived += OnLog;
        }
        static string ErrStop()
        {
            // Unsubscribing first stops further errors from changing the values being formatted.
            // With two errors seen the result reads "2 [first @ stack || second @ stack]"; with
            // none it is just "0".
            Application.logMessageReceived -= OnLog;
            return errCount.ToString() + (errSeen.Count > 0 ? " [" + string.Join(" || ", errSeen.ToArray()) + "]" : "");
        }
        // What this test asserts: ailment build-up, the Break scale, and the staggered window.
        static IEnumerator StaggerStep(Player p)
        {
            // The club is equipped before the weapon profile is built, so prof describes a club
            // and club-scoped rows are expected to match it.
            Clear(p); var d = Give(p, "Club");
            p.EquipItem(d);
            var prof = WeaponAffixes.For(d, false, false, null);
            // A pure blunt hit.
            var dmg = new HitData.DamageTypes { m_blunt = 10f };
            // Each case holds a name, the rows to apply and the expected rise in stagger build-up
            // over the no-rows baseline. Rows scoped to Ailment or Bleeding expect 0 on the
            // stagger meter. In the last case only the 0.3 Staggering row counts, because the Axes
            // row does not match the club.
            var cases = new (string, Mod[], float)[]
            {
                ("build-up with clubs", new[] { new Mod(Stat.AilmentBuildPct, 0.5f, false)
                    { Form = Form.Inc, Overs = new[] { Subject.Clubs } } }, 0.5f),
                ("build-up, no chip", new[] { new Mod(Stat.AilmentBuildPct, 0.5f, false)
                    { Form = Form.Inc } }, 0.5f),
                ("ailment build-up with clubs", new[] { new Mod(Stat.AilmentBuildPct, 0.5f, false)
                    { Form = Form.Inc, Overs = new[] { Subject.Clubs, Subject.Ailment } } }, 0f),
                ("ailment build-up", new[] { new Mod(Stat.AilmentBuildPct, 0.5f, false)
                    { Form = Form.Inc, Overs = new[] { Subject.Ailment } } }, 0f),
                // Meters are per type: bleeding fills its own meter, not the stagger.
                ("bleed build-up", new[] { new Mod(Stat.AilmentBuildPct, 0.5f, false)
                    { Form = Form.Inc, Overs = new[] { Subject.Bleeding } } }, 0f),
                ("stagger build-up with clubs", new[] { new Mod(Stat.AilmentBuildPct, 0.5f, false)
                    { Form = Form.Inc, Overs = new[] { Subject.Clubs, Subject.Staggering } } }, 0.5f),
                ("stagger build-up + axes row", new[] {
                    new Mod(Stat.AilmentBuildPct, 0.3f, false) { Form = Form.Inc, Overs = new[] { Subject.Staggering } },
                    new Mod(Stat.AilmentBuildPct, 0.5f, false) { Form = Form.Inc, Overs = new[] { Subject.Axes, Subject.Staggering } } }, 0.3f),
            };
            // Empty rows first give the baseline base0 that every case is measured against; the
            // pause lets the row change settle before the stats are read.
            Rows();
            yield return new WaitForSecondsRealtime(0.3f);
            float base0 = Effects.StaggerInc(prof, Progress.Current.Stats, false, dmg);
            foreach (var c in cases)
            {
                Rows(c.Item2);
                yield return new WaitForSecondsRealtime(0.3f);
                // Subtracting base0 isolates the case's own bonus. A 0.5 rise prints "+50%
                // (expected 50%)", and anything more than 0.001 away gets the MISMATCH tag.
                var inc = Effects.StaggerInc(prof, Progress.Current.Stats, false, dmg) - base0;
                Line("  " + c.Item1 + ": stagger +" + (inc * 100f).ToString("0") + "% (expected " + (c.Item3 * 100f).ToString("0")
                    + "%)" + (Mathf.Abs(inc - c.Item3) < 0.001f ? "" : "  ! MISMATCH"));
            }
            // One 40% Ailment-scoped row, read through the Bleeding and Shock slots, should give
            // 0.4 on each: a general ailment row is expected to reach each specific meter.
            Rows(new[] { new Mod(Stat.AilmentBuildPct, 0.4f, false) { Form = Form.Inc, Overs = new[] { Subject.Ailment } } });
            yield return new WaitForSecondsRealtime(0.3f);
            var b = Progress.Current.Stats.Get(Stat.AilmentBuildPct, Subjects.Of(Subject.Bleeding).Slotted());
            var s = Progress.Current.Stats.Get(Stat.AilmentBuildPct, Subjects.Of(Subject.Shock).Slotted());
            Line("  ailment chip: bleed +" + (b * 100f).ToString("0") + "%, shock +" + (s * 100f).ToString("0")
                + "% (expected 40 / 40)" + (Mathf.Abs(b - 0.4f) < 0.001f && Mathf.Abs(s - 0.4f) < 0.001f ? "" : "  ! MISMATCH"));
            // Reports the group names for reading only; nothing is compared here.
            Line("  group of Staggering: " + SubjectGroups.Name(SubjectGroups.Of(Subject.Staggering))
                + "; of Bleeding: " + SubjectGroups.Name(SubjectGroups.Of(Subject.Bleeding)));
            Rows();
        }
        static IEnumerator WeaponMixStep(Player p)
        {
            Clear(p);
            // A 25% corrosion build-up row that scales per impale stack on the target. With Per =
            // 1 each stack adds one step, so 4 impales give 4 × 25% = 100% and 0 impales give 0%.
            Rows(new[] { new Mod(Stat.AilmentBuildPct, 0.25f, false) { Form = Form.Inc,
                    Overs = new[] { Subject.Corrosion }, From = AffixSource.TargetImpaleStacks, Per = 1f } });
            yield return new WaitForSecondsRealtime(0.3f);
            var stats = Progress.Current.Stats;
            var corr = Subjects.Of(Subject.Corrosion).Slotted();
            var noImp = stats.Get(Stat.AilmentBuildPct, corr);
            // HitTargetImpales is set only for the read that follows and reset to 0 right after,
            // so the faked stack count does not carry into later stat reads.
            AffixSources.HitTargetImpales = 4;
            var fourImp = stats.Get(Stat.AilmentBuildPct, corr);
            AffixSources.HitTargetImpales = 0;
            Line("  wedge: armour-break build-up with 0 impales " + (noImp * 100f).ToString("0") + "%, with 4 impales "
                + (fourImp * 100f).ToString("0") + "% (expected 0 / 100)");
            // A guaranteed aftershock on hit, limited to attacks against armour-broken targets, so
            // the first swing at intact boars should cause none.
            Rows(new[] { new Mod(Stat.AftershockChance, 1f, false)
                { Form = Form.Flat, Gates = new[] { Gate.On(Trigger.Hit, 3f, Subject.None) },
                    Overs = new[] { Subject.Attack, Subject.VsArmourBroken } } });
            var sword = Give(p, "SwordIron");
            p.EquipItem(sword);
            var boars = Boars(p, 3, 1.5f, 0.9f);
            yield return new WaitForSecondsRealtime(ArenaFlat);
            Calm(boars);
            Face(p, boars[1], true);
            // Boars get 5000 health and their MonsterAI switched off, so they survive repeated
            // swings and stay where the player was turned to face them.
            foreach (var b in boars) if (b != null) { b.SetMaxHealth(5000f); b.SetHealth(5000f);
                var ai = b.GetComponent<MonsterAI>(); if (ai) ai.enabled = false; }
            // Aftershock.Erupted is a running total, so every check logs the difference from a
            // value taken just before the swing.
            int before0 = Aftershock.Erupted;
            if (boars[1] != null) Face(p, boars[1], true);
            // Stamina is topped up before every swing so the attack can start; the 1.4 s wait then
            // lets the swing and any aftershock finish before counting.
            p.AddStamina(999f); p.StartAttack(null, false);
            yield return new WaitForSecondsRealtime(1.4f);
            Line("  echo, intact armour: aftershocks +" + (Aftershock.Erupted - before0) + " (expected 0)"
                + "; boars hp " + string.Join(",", boars.Select(b => b != null ? b.GetHealth().ToString("0") : "-")) + "; last: " + Aftershock.Last);
            // break the armour on every boar before the same chain
            foreach (var b in boars) if (b != null) Corrosion.Break(b, 1f, 8f);
            // After Corrosion.Break on every boar, one swing should give exactly one aftershock
            // even with three boars in front; the logged break values show whether the break took.
            before0 = Aftershock.Erupted;
            if (boars[1] != null) Face(p, boars[1], true);
            p.AddStamina(999f); p.StartAttack(null, false);
            yield return new WaitForSecondsRealtime(1.4f);
            Line("  echo, one swing at broken armour (" + boars.Count(b => b != null) + " boars): aftershocks +"
                + (Aftershock.Erupted - before0) + " (expected 1); broken "
                + string.Join(",", boars.Select(b => b != null ? Corrosion.On(b).ToString("0.##") : "-")) + "; last: " + Aftershock.Last);
            // A second swing repeats the check to show the effect fires again and not just once.
            before0 = Aftershock.Erupted;
            if (boars[1] != null) Face(p, boars[1], true);
            p.AddStamina(999f); p.StartAttack(null, false);
            yield return new WaitForSecondsRealtime(1.4f);
            Line("  echo, next swing: aftershocks +" + (Aftershock.Erupted - before0) + " (expected 1)");
            Gone(boars);
            Clear(p);
            // Sledge case: aftershocks always happen, aftershocks always repeat, and repeated
            // aftershocks deal 50% less damage. One slam should give 2 aftershocks (the first plus
            // its repeat) and exactly 1 repeat, meaning the repeat does not repeat again.
            Rows(new[] { new Mod(Stat.AftershockChance, 1f, false), new Mod(Stat.RepeatChance, 1f, false)
                { Form = Form.Flat, Overs = new[] { Subject.Aftershock } },
                new Mod(Stat.DamagePct, -0.5f, false) { Form = Form.More, Overs = new[] { Subject.Aftershock, Subject.Repeated } } });
            var sledge = Give(p, "SledgeIron");
            p.EquipItem(sledge);
            boars = Boars(p, 2, 1.8f, ArenaFlat);
            yield return new WaitForSecondsRealtime(ArenaFlat);
            Calm(boars);
            // Both counters are snapshot before the slam so the logged values are deltas.
            before0 = Aftershock.Erupted; var rep0 = Aftershock.Repeated;
            p.AddStamina(999f);
            // Facing and registration need a couple of frames after the boars load.
            yield return new WaitForSecondsRealtime(0.5f);
            // The start result and stamina are logged so a refused slam can be told apart from one
            // that landed without aftershocks.
            bool slam = p.StartAttack(null, false);
            Line("  slam started " + slam + ", stamina " + p.GetStamina().ToString("0"));
            yield return Shot("weaponmix-slam", 0.5f);
            yield return new WaitForSecondsRealtime(2.4f);
            Line("  rumble, one slam: aftershocks +" + (Aftershock.Erupted - before0) + " (expected 2), repeats +"
                + (Aftershock.Repeated - rep0) + " (expected 1, no chain); weapon "
                + p.GetCurrentWeapon()?.m_dropPrefab?.name + "; last: " + Aftershock.Last);
            Gone(boars);
            Rows();
        }
        static IEnumerator RageStep(Player p)
        {
            Clear(p);
            // Ten rage per hit, gated to after a hit; Rage.Reset runs next so rage left from
            // earlier steps does not carry into the count.
            Rows(new[] { new Mod(Stat.RageGain, 10f, false) { Gates = new[] { new Gate { After = Trigger.Hit } } } });
            Rage.Reset();
            var sword = Give(p, "SwordIron");
            p.EquipItem(sword);
            var boars = Boars(p, 1, 1.5f, 1.4f);
            yield return new WaitForSecondsRealtime(ArenaFlat);
            Calm(boars);
            Face(p, boars[0], true);
            Line("  max rage " + Rage.Max.ToString("0"));
            // Five swings 0.9 s apart; the total is logged against Rage.Max and reaches 50 only if
            // every swing hits and the cap allows.
            for (int i = 0; i < 5; i++) { p.StartAttack(null, false); yield return new WaitForSecondsRealtime(0.9f); }
            float afterHits = Rage.Current;
            Line("  after five hits: " + afterHits.ToString("0.#") + " (cap " + Rage.Max.ToString("0") + ")");
            yield return Shot("rage", 0.1f);
            // The 4.2 s wait lets the hold pass, so the next sample is taken while rage is already
            // falling.
            yield return new WaitForSecondsRealtime(4.2f);
            float drained1 = Rage.Current;
            float t1 = Time.time;
            yield return new WaitForSecondsRealtime(1f);
            // The rate is rage lost divided by game seconds elapsed, because the drain is counted
            // per game second; the 0.01 floor avoids dividing by zero if game time did not
            // advance. For example, falling from 30 to 25 over 1.0 s gives 5.0.
            float measured = (drained1 - Rage.Current) / Mathf.Max(0.01f, Time.time - t1);
            Line("  after the hold: " + drained1.ToString("0.#") + ", drain rate "
                + measured.ToString("0.0") + " per game second (expected 5)");
            Gone(boars);
        }
        static IEnumerator AuraStep(Player p)
        {
            Clear(p);
            // 25% reservation efficiency: the test aura's 50% reservation is divided by 1 + 0.25,
            // so 0.5 / 1.25 = 40% is expected.
            Rows(new[] { new Mod(Stat.ReservationEfficiencyPct, 0.25f, false) });
            // EnsureTest runs before Start so an aura named "test" exists to be started.
            Auras.EnsureTest();
            float maxBefore = p.GetMaxEitr();
            bool ok = Auras.Start("test", out string why);
            yield return new WaitForSecondsRealtime(ArenaFlat);
            // why is shown only when Start returned a reason; the status check looks for the
            // PT_AuraTest effect by name among the player's status effects.
            Line("  started " + ok + (why != null ? " (" + why + ")" : "") + ", reserved "
                + (Auras.Reserved * 100f).ToString("0.#") + "% (expected 0.5/1.25 = 40%), max eitr "
                + maxBefore.ToString("0") + ", status " + p.GetSEMan().GetStatusEffects()
                    .Any(se => se.name == "PT_AuraTest"));
            yield return Shot("aura", 0.2f);
            Auras.Stop("test");
        }
    }
}
