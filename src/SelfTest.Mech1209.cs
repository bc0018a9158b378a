/*
 * Two coroutine self-tests share one pattern: set the active stat rows with Rows, yield, then read
 * Progress.Current.Stats and compare against numbers worked out in the test. Every check goes to
 * jbr or jrl with a message, and the result struct's bad count decides the final PASS/FAIL or OK
 * line. Each run is bracketed by ErrStart and ErrStop so errors logged meanwhile are reported. The
 * first coroutine also depends on one order: a spawned dummy and RavenPool.Peck charges on it must
 * exist before the peck-charge reads.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using PassiveTree.UI;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using PassiveTree.Ravens;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

#pragma warning disable 1591

namespace PassiveTree
{
    public static partial class SelfTest
    {
        /* ------------------------------------------------------------------
         * o1209 SELF-TEST — the weapon attribute mastery: the knob
         * attrs.might-weapon reads the arena value; for each weapon the
         * skill's damage centre with the mastery equals the centre without
         * it at Strength scaled by the knob (no Strength: unchanged); the
         * tooltip reads 1.2. Then the raven own2 row (raven fly speed added
         * to raven damage at 65%) and the own22 rows (crit chance and crit
         * multiplier per peck charge on the target). */

        private static IEnumerator Mech1209Step(Player p)
        {
            // res carries the player and the failure count through every yield, and res.bad alone
            // decides the PASS/FAIL line at the end.
            xt res = default(xt);
            res.p = p;
            ErrStart();
            res.bad = 0;
            // The knob must equal ArenaFlat, so the expected centre later on is built with the
            // same factor the arena uses.
            float knob = Tunables.Of("attrs.might-weapon");
            jbr(Mathf.Approximately(knob, ArenaFlat), "knob attrs.might-weapon = " + jbs(knob), ref res);
            // A missing item counts as one failure and skips to the next name, so one bad prefab
            // name doesn't stop the rest of the loop.
            string[] names = new string[] { "Club", "SwordIron", "Battleaxe", "Bow", "KnifeFlint" };
            foreach (string name in names)
            {
                Clear(res.p);
                ItemDrop.ItemData item = Give(res.p, name);
                if (item == null)
                {
                    jbr(false, "no " + name, ref res);
                    continue;
                }
                res.p.EquipItem(item, true);
                yield return W(ArenaBumpsMax);

                Skills.SkillType skill = item.m_shared.m_skillType;
                StatText.AttrsFor(item, skill, out Stat? first, out Stat? second);
                // This picks the branch of the check: a weapon whose attribute pair lacks Strength
                // must come out unchanged by the mastery.
                bool usesStrength = first == Stat.AttrStrength || second == Stat.AttrStrength;
                Mod strength = new Mod(Stat.AttrStrength, 100f, false);
                // Baseline: a flat 100 Strength row with the mastery turned off, read after the
                // yield.
                Rows(new Mod[] { strength, Off(Stat.MasteryAttrs1) });
                yield return W(ArenaBumpsMax);

                StatSet stats = Progress.Current.Stats;
                float str = StatText.Points(stats, Stat.AttrStrength);
                float attrBefore = StatText.AttrPoints(skill, stats, item);
                float centreBefore = StatText.SkillCenter(skill, stats, item);
                // Expected case without the mastery: the Strength row grows by (knob − 1) × str,
                // so the total becomes knob × str. With knob 1.2 and str 100, the row is 120 and
                // the total Strength is 120.
                Rows(new Mod[] { new Mod(Stat.AttrStrength, 100f + (knob - 1f) * str, false), Off(Stat.MasteryAttrs1) });
                yield return W(ArenaBumpsMax);

                float centreExpected = StatText.SkillCenter(skill, Progress.Current.Stats, item);
                // Real case: the original 100 Strength row plus the mastery at 1; its centre is
                // compared to the hand-scaled one.
                Rows(new Mod[] { strength, new Mod(Stat.MasteryAttrs1, 1f, false) });
                yield return W(ArenaBumpsMax);

                StatSet after = Progress.Current.Stats;
                float attrAfter = StatText.AttrPoints(skill, after, item);
                float centreAfter = StatText.SkillCenter(skill, after, item);
                // Strength weapons must match the expected centre within 0.0001 and strictly beat
                // the baseline. Other weapons must keep both the centre and their attribute
                // points.
                bool ok = usesStrength
                    ? Mathf.Abs(centreAfter - centreExpected) < 0.0001f && centreAfter > centreBefore + 0.0001f
                    : Mathf.Abs(centreAfter - centreBefore) < 1e-05f && Mathf.Abs(attrAfter - attrBefore) < 0.001f;
                jbr(ok, string.Format("{0} ({1}: {2}{3}) Str {4:0}: weapon attribute points {5} -> {6}, damage centre {7} -> {8}",
                        name, skill, first, second.HasValue ? "+" + second : "", str,
                        jbs(attrBefore), jbs(attrAfter), jbs(centreBefore), jbs(centreAfter))
                    + (usesStrength
                        ? " (= Strength x" + jbs(knob) + " without the mastery: " + jbs(centreExpected) + ")"
                        : " (no Strength: unchanged)"), ref res);
            }
            string tip = StatText.Describe(Stat.MasteryAttrs1, 1f);
            jbr(tip.Contains("1.2"), "tooltip: " + tip, ref res);
            Clear(res.p);
            yield return W(0.2f);

            Node own2 = ClassTrees.Of("asc_raven")?.Local("own2")?.Node;
            // Mod is a value type here, so List.Find returns a default Mod when nothing matches,
            // which is why From is tested again below.
            Mod? row = own2 == null ? (Mod?)null : own2.Mods.Find(m => m.From == AffixSource.IncreasesOf);
            bool found = row.HasValue && row.Value.From == AffixSource.IncreasesOf && row.Value.Source == Stat.ProjectileSpeedPct
                && row.Value.Key == Stat.DamagePct && Mathf.Approximately(row.Value.Value, 0.65f);
            // When the tree source isn't "build", a missing row only prints a note and isn't
            // counted as a failure.
            if (!found && ClassTrees.Source != "build")
            {
                Line("  note: own2 row not on the " + ClassTrees.Source + " shelf yet");
            }
            else
            {
                jbr(found, "own2 Black Heralds (" + ClassTrees.Source + "): "
                    + (own2 == null ? "not found" : string.Join(" / ", own2.Mods.ConvertAll(m => StatText.DescribeMod(m)))), ref res);
            }
            // The transfer row is built by hand so the arithmetic checks run whatever the loaded
            // tree holds: 0.65 of ProjectileSpeedPct feeds DamagePct for Raven and Projectile
            // subjects.
            Mod transfer = new Mod(Stat.DamagePct, 0.65f, false)
            {
                Form = Form.Inc,
                Overs = new Subject[] { Subject.Raven, Subject.Projectile },
                From = AffixSource.IncreasesOf,
                Source = Stat.ProjectileSpeedPct,
                Per = 1f
            };
            // Tags are stripped first so markup can't break the StartsWith prefix match.
            string read = ItemTooltip.StripTags(StatText.DescribeMod(transfer));
            jbr(read.StartsWith("Raven fly speed bonuses apply to Raven damage with 65%"), "row reads: " + read, ref res);
            // The damage query adds Minion to Raven and Projectile, matching the subjects the
            // raven damage is read under.
            Subjects ravens = Subjects.Of(new Subject[] { Subject.Raven, Subject.Projectile, Subject.Minion });
            Mod ravenSpeed = new Mod(Stat.ProjectileSpeedPct, ArenaBumpsMax, false) { Form = Form.Inc, Overs = new Subject[] { Subject.Raven } };
            Mod plainSpeed = new Mod(Stat.ProjectileSpeedPct, 0.2f, false) { Form = Form.Inc };
            Mod ravenDamage = new Mod(Stat.DamagePct, 0.1f, false) { Form = Form.Inc, Overs = new Subject[] { Subject.Raven } };
            // One raven-scoped speed row, one unscoped 0.2 speed row, and raven damage, with no
            // transfer yet.
            Rows(new Mod[] { ravenSpeed, plainSpeed, ravenDamage });
            yield return W(ArenaBumpsMax);

            StatSet withSpeed = Progress.Current.Stats;
            float damageBefore = withSpeed.Get(Stat.DamagePct, ravens);
            float speedSum = withSpeed.Get(Stat.ProjectileSpeedPct, Subjects.Of(new Subject[] { Subject.Raven, Subject.Projectile }));
            float plainBefore = withSpeed.Get(Stat.DamagePct, Subjects.Of(new Subject[] { Subject.Projectile }));
            Rows(new Mod[] { ravenSpeed, plainSpeed, ravenDamage, transfer });
            yield return W(ArenaBumpsMax);

            StatSet withTransfer = Progress.Current.Stats;
            float damageAfter = withTransfer.Get(Stat.DamagePct, ravens);
            float plainAfter = withTransfer.Get(Stat.DamagePct, Subjects.Of(new Subject[] { Subject.Projectile }));
            // The gain must be exactly 0.65 × the summed raven projectile speed, and that sum must
            // be at least 0.5. For example, a speedSum of 0.5 must add 0.325.
            jbr(Mathf.Abs(damageAfter - damageBefore - 0.65f * speedSum) < 0.0001f && speedSum >= 0.4999f,
                "raven projectile increased damage " + jbs(damageBefore) + " -> " + jbs(damageAfter)
                + " (+0.65 x raven projectile speed " + jbs(speedSum) + " = +" + jbs(0.65f * speedSum) + ", added to the sum)", ref res);
            // A query with only Projectile must not pick up the Raven-scoped transfer.
            jbr(Mathf.Abs(plainAfter - plainBefore) < 0.0001f,
                "a plain projectile (no Raven chip) untouched: " + jbs(plainBefore) + " -> " + jbs(plainAfter), ref res);
            // Without the speed rows the transfer still converts the character's own speed. When
            // ownSpeed is 0, ownAfter must equal ownBefore.
            Rows(new Mod[] { ravenDamage });
            yield return W(ArenaBumpsMax);

            float ownBefore = Progress.Current.Stats.Get(Stat.DamagePct, ravens);
            float ownSpeed = Progress.Current.Stats.Get(Stat.ProjectileSpeedPct, Subjects.Of(new Subject[] { Subject.Raven, Subject.Projectile }));
            Rows(new Mod[] { ravenDamage, transfer });
            yield return W(ArenaBumpsMax);

            float ownAfter = Progress.Current.Stats.Get(Stat.DamagePct, ravens);
            jbr(Mathf.Abs(ownAfter - ownBefore - 0.65f * ownSpeed) < 0.0001f,
                "without the speed rows: " + jbs(ownBefore) + " -> " + jbs(ownAfter)
                + " (the character's own speed " + jbs(ownSpeed) + " x0.65)", ref res);
            // Rows are cleared and a sword is re-equipped before the dummy spawns, so the crit
            // reads start from no rows.
            Rows(Array.Empty<Mod>());
            Clear(res.p);
            ItemDrop.ItemData sword = Give(res.p, "SwordIron");
            if (sword != null)
            {
                res.p.EquipItem(sword, true);
            }
            yield return W(0.4f);

            res.fwd = res.p.transform.forward;
            // The dummy spawns three units in front of the player, facing back toward them.
            res.dummy = RcSpawn("Greydwarf", res.p.transform.position + res.fwd * 3f, -res.fwd);
            // Without a dummy the peck checks can't run, so the test reports right away. ErrStop's
            // result isn't counted on this path.
            if (res.dummy == null)
            {
                jbr(false, "no dummy", ref res);
                ErrStop();
                Line(res.bad == 0 ? "o1209: PASS" : "o1209: FAIL (" + res.bad + ")");
                yield break;
            }
            // Very large health keeps the dummy alive through any hits during the reads.
            res.dummy.SetMaxHealth(1e+07f);
            res.dummy.SetHealth(1e+07f);
            Calm(new List<Character> { res.dummy });
            // Each peck charge on the target adds 0.002 flat crit chance and 0.08 flat crit damage
            // (Per 1).
            Mod chanceRow = new Mod(Stat.CritChance, 0.002f, false) { Form = Form.Flat, From = AffixSource.TargetPeckedCharges, Per = 1f };
            Mod multRow = new Mod(Stat.CritDamagePct, 0.08f, false) { Form = Form.Flat, From = AffixSource.TargetPeckedCharges, Per = 1f };
            Node own22 = ClassTrees.Of("asc_raven")?.Local("own22")?.Node;
            // FindAll yields an empty list when nothing matches, so hasRows is then false rather
            // than throwing.
            List<Mod> pecked = own22 == null ? new List<Mod>() : own22.Mods.FindAll(m => m.From == AffixSource.TargetPeckedCharges);
            bool hasRows = pecked.Exists(m => m.Key == Stat.CritChance && Mathf.Approximately(m.Value, 0.002f))
                && pecked.Exists(m => m.Key == Stat.CritDamagePct && Mathf.Approximately(m.Value, 0.08f));
            if (!hasRows && ClassTrees.Source != "build")
            {
                Line("  note: own22 rows not on the " + ClassTrees.Source + " shelf yet (the build's resource carries them)");
            }
            else
            {
                jbr(hasRows, "own22 Deadly Peck (" + ClassTrees.Source + "): "
                    + (own22 == null ? "not found" : string.Join(" / ", own22.Mods.ConvertAll(m => StatText.DescribeMod(m)))), ref res);
            }
            jbr(StatText.DescribeMod(chanceRow).Contains("Pecked") && StatText.DescribeMod(multRow).Contains("Pecked"),
                "rows read: «" + StatText.DescribeMod(chanceRow) + "» / «" + StatText.DescribeMod(multRow) + "»", ref res);
            // Charges are cleared first so chanceBase is taken with no rows and no charges.
            RavenPool.Peck.Clear();
            Rows(Array.Empty<Mod>());
            yield return W(ArenaBumpsMax);

            float chanceBase = jbt(ref res);
            Rows(new Mod[] { chanceRow, multRow });
            yield return W(ArenaBumpsMax);

            float chanceNoCharges = jbt(ref res);
            // With the rows active but zero charges, the chance must not move, and the base must
            // not be negative.
            jbr(chanceBase >= 0f && Mathf.Abs(chanceNoCharges - chanceBase) < 1e-05f,
                "no charges: chance " + jbs(chanceBase) + " with the rows " + jbs(chanceNoCharges), ref res);
            // Five pecks are added; the check demands exactly 5 charges, so any cap below five
            // fails the test.
            for (int i = 0; i < 5; i++)
            {
                RavenPool.Peck.Add(res.dummy, HitTag.Raven, null);
            }
            int charges = RavenPool.Peck.Charges(res.dummy);
            // Rows are removed before chanceBefore so the only difference in the next read is the
            // two rows.
            Rows(Array.Empty<Mod>());
            yield return W(ArenaBumpsMax);

            float chanceBefore = jbt(ref res);
            Rows(new Mod[] { chanceRow, multRow });
            yield return W(ArenaBumpsMax);

            float chanceAfter = jbt(ref res);
            // With 5 charges, minGain is 0.002 × 5 = 0.01. Only a lower bound is checked, and the
            // charge count must be unchanged by the reads.
            float minGain = 0.002f * charges;
            jbr(charges == 5 && chanceAfter - chanceBefore >= minGain - 1e-05f && RavenPool.Peck.Charges(res.dummy) == charges,
                string.Format("{0} charges: chance {1} -> {2} (at least +{3}: +0.2% a charge before increases), charges kept {4}",
                    charges, jbs(chanceBefore), jbs(chanceAfter), jbs(minGain), RavenPool.Peck.Charges(res.dummy)), ref res);
            // A chance row of 1 is kept in both reads, so the only difference between multBefore
            // and multAfter is the two rows.
            Mod sureCrit = new Mod(Stat.CritChance, 1f, false);
            Rows(new Mod[] { sureCrit });
            yield return W(ArenaBumpsMax);

            float multBefore = jbu(ref res);
            Rows(new Mod[] { sureCrit, chanceRow, multRow });
            yield return W(ArenaBumpsMax);

            float multAfter = jbu(ref res);
            // The expected multiplier rise is 0.08 × 5 = 0.4, within 0.002.
            jbr(multBefore > 0f && Mathf.Abs(multAfter - multBefore - 0.08f * charges) < 0.002f,
                string.Format("{0} charges: crit multiplier ×{1} -> ×{2} (expected +{3})",
                    charges, jbs(multBefore), jbs(multAfter), jbs(0.08f * charges)), ref res);
            // The rows stay active with the charges cleared, so the multiplier must fall back to
            // multBefore.
            RavenPool.Peck.Clear();
            Rows(new Mod[] { sureCrit, chanceRow, multRow });
            yield return W(ArenaBumpsMax);

            float multGone = jbu(ref res);
            jbr(Mathf.Abs(multGone - multBefore) < 0.002f,
                "charges gone: crit multiplier ×" + jbs(multGone) + " (= ×" + jbs(multBefore) + ")", ref res);
            jbr(AffixSources.HitTargetPecked == 0, "outside a blow the source reads 0", ref res);
            if (res.dummy != null)
            {
                ZNetScene.instance.Destroy(res.dummy.gameObject);
            }
            Rows(Array.Empty<Mod>());
            // Any error summary not starting with "0" adds one failure.
            string errors = ErrStop();
            if (!errors.StartsWith("0"))
            {
                res.bad++;
            }
            Line("  errors: " + errors);
            Line(res.bad == 0 ? "o1209: PASS" : "o1209: FAIL (" + res.bad + ")");
        }
    }
}
