/*
 * Runs in-game checks that compare a sword attack on training dummies with and without a linked
 * support gem, and judges each pair of measurements into a PASS, WARN or FAIL line with a note.
 * The damage, status, cost and card-window checks take two observations, one of the skill alone
 * and one with the support linked. For meta gems, the coroutine fires the same swing twice, once
 * with the support, and compares the energy the meta gem holds afterwards. The dagger-throw test
 * finds the passive-tree option that makes knives throwable, then equips several knife setups with
 * and without it and checks whether the started attack is a projectile.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using BepInEx;
using PassiveTree.Gems;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        /// <summary>
        /// Judges one support by comparing observation b, taken with the skill alone, against r,
        /// taken with the support linked. Each check adds to the notes, and the verdict only moves
        /// downwards: Bad always sets FAIL, while Warn changes only a PASS. The probe kind picks
        /// which extra checks run. The return value is the verdict, and note gets every finding
        /// plus a summary of the baseline.
        /// </summary>
        static string SaJudge(GemDef s, SaProbe probe, Gems.Node n, SaObs b, SaObs r, out string note)
        {
            SupportMods m = n.Mods;
            List<string> notes = new List<string>();
            string verdict = "PASS";
            void Bad(string x) { notes.Add("FAIL " + x); verdict = "FAIL"; }
            void Warn(string x) { notes.Add("WARN " + x); if (verdict == "PASS") verdict = "WARN"; }
            void Ok(string x) { notes.Add(x); }
            // This flag is true as soon as any measured quantity differs beyond its tolerance:
            // total damage, counts, resources, minion health, push, ailment sums, status seconds,
            // gains or armour break. If nothing moved, the support is failed at the end whatever
            // the probe checks said.
            bool blunt = Mathf.Abs(SaRatio(r.SumAll, b.SumAll) - 1f) > LumClipMax
                         || r.Shots != b.Shots || r.Foes != b.Foes || r.Blows != b.Blows
                         || Mathf.Abs(SaRatio(r.Eitr, b.Eitr) - 1f) > LumClipMax || Mathf.Abs(SaRatio(r.Stamina, b.Stamina) - 1f) > LumClipMax
                         || Mathf.Abs(SaRatio(r.BornHp, b.BornHp) - 1f) > LumClipMax || Mathf.Abs(SaRatio(r.Push, b.Push) - 1f) > LumClipMax
                         || r.Feed.Sum() != b.Feed.Sum() || r.Chance.Sum() != b.Chance.Sum()
                         || Mathf.Abs(r.SeFoe - b.SeFoe) > 0.05f || Mathf.Abs(r.SeSelf - b.SeSelf) > 0.05f
                         || Mathf.Abs(r.Gain - b.Gain) > 1f || Mathf.Abs(r.Ward - b.Ward) > 1f || Mathf.Abs(r.Self - b.Self) > 0.5f
                         || Mathf.Abs(r.Corr - b.Corr) > 0.001f;

            // Gives the expected factor on the strongest blow, worked out from the support's mods
            // and the baseline, with a short reason for the message.
            float expect = SaDamageExpect(m, b, out string why);
            float blow = SaRatio(r.Max, b.Max);
            // These probe kinds are expected to change the size of a single blow, so the largest
            // hit is held to the predicted factor.
            bool strong = probe == SaProbe.Damage || probe == SaProbe.Typed || probe == SaProbe.Projectiles
                       || probe == SaProbe.Pierce || probe == SaProbe.Area || probe == SaProbe.Ailment
                       || probe == SaProbe.Fork;
            // Relative slack for the blow and window comparisons. A factor of 1.30 against an
            // expected 1.25 passes only if SaNear accepts that gap.
            const float tol = 0.12f;
            if (strong && b.Max > 0f)
            {
                if (SaNear(blow, expect, tol)) Ok("blow ×" + SaN(blow) + " (want ×" + SaN(expect) + " " + why + ")");
                else Bad("blow ×" + SaN(blow) + ", want ×" + SaN(expect) + " " + why + " (" + SaN(b.Max) + " -> " + SaN(r.Max) + ")");
            }
            else if (probe == SaProbe.Chain && b.Max > 0f)
            {
                // Chain should leave the first hit unchanged, so the factor must stay close to 1.
                if (SaNear(blow, 1f, 0.05f)) Ok("first strike ×" + SaN(blow));
                else Bad("first strike ×" + SaN(blow) + ", the card says only the strikes after the first deal less");
            }

            (float, float)? wj = WindowOf(b, "charsheet.gems.hit", "Damage per hit"), cj = WindowOf(r, "charsheet.gems.hit", "Damage per hit");
            // The character-sheet window's "Damage per hit" row is compared only when both windows
            // report it and both fights landed a hit.
            if (wj != null && cj != null && b.Max > 0f && r.Max > 0f)
            {
                float frac = SaRatio(cj.Value.Item2, wj.Value.Item2);
                // The window's change is held to the change measured in the fight, not to the
                // formula, so the sheet and the real hit must agree with each other.
                float want = blow;
                if (strong || probe == SaProbe.Chain)
                {
                    if (SaNear(frac, want, tol)) Ok("window damage ×" + SaN(frac));
                    else Bad("window damage ×" + SaN(frac) + " (" + SaN(wj.Value.Item2) + " -> " + SaN(cj.Value.Item2) + "), the skill ×" + SaN(want));
                }
            }

            switch (probe)
            {
                case SaProbe.Projectiles:
                    // The number of rolled extra projectiles is used only in the failure message.
                    int add = m.Rolled(Stat.ExtraProjectiles, Stat.AdditionalProjectileChance);
                    (float, float)? wp = WindowOf(b, "charsheet.gems.projectiles", "Projectiles"), cp = WindowOf(r, "charsheet.gems.projectiles", "Projectiles");
                    // If the baseline spawned no projectile objects, more blows counts as a pass
                    // instead.
                    if (r.Shots > b.Shots) Ok("shots " + b.Shots + " -> " + r.Shots);
                    else if (b.Shots == 0 && r.Blows > b.Blows) Ok("blows " + b.Blows + " -> " + r.Blows + " (no projectile objects)");
                    else Bad("shots " + b.Shots + " -> " + r.Shots + ", want +" + add + " a cast");
                    if (wp != null && cp != null)
                    {
                        if (cp.Value.Item2 > wp.Value.Item2) Ok("window projectiles " + SaN(wp.Value.Item2) + " -> " + SaN(cp.Value.Item2));
                        else Bad("window projectiles " + SaN(wp.Value.Item2) + " -> " + SaN(cp.Value.Item2));
                    }
                    break;
                case SaProbe.Pierce:
                case SaProbe.Chain:
                case SaProbe.Fork:
                    if (r.Foes > b.Foes || r.Blows > b.Blows) Ok("enemies struck " + b.Foes + " -> " + r.Foes + ", blows " + b.Blows + " -> " + r.Blows);
                    else if (b.Foes >= 3) Warn("all three dummies struck alone already (" + b.Foes + "), blows " + b.Blows + " -> " + r.Blows);
                    else Bad("enemies struck " + b.Foes + " -> " + r.Foes + ", blows " + b.Blows + " -> " + r.Blows);
                    break;
                case SaProbe.Reach:
                    // A reach support passes if it hits a dummy the plain attack missed, or lands
                    // more blows. Otherwise it is only a warning, because the far dummy may simply
                    // be out of range.
                    if (r.Foes > b.Foes || r.Blows > b.Blows) Ok("a dummy past the reach: struck " + b.Foes + " -> " + r.Foes);
                    else Warn("struck " + b.Foes + " -> " + r.Foes + " (the far dummy)");
                    break;
                case SaProbe.Area:
                    (float, float)? wa = WindowOf(b, "charsheet.gems.area", "Area of effect"), ca = WindowOf(r, "charsheet.gems.area", "Area of effect");
                    if (wa != null && ca != null)
                    {
                        float frac = SaRatio(ca.Value.Item2, wa.Value.Item2);
                        // The expected area factor adds the support's increase to the window's
                        // base. For example, a window showing 100 with AreaInc 0.3 expects (1 +
                        // 0.3) / 1 = 1.3, within 0.08.
                        if (SaNear(frac, (wa.Value.Item2 / 100f + m.AreaInc) / (wa.Value.Item2 / 100f), 0.08f)) Ok("window area ×" + SaN(frac));
                        else Bad("window area ×" + SaN(frac));
                    }
                    // The edge dummy only gives a warning when it is missed, since the fight may
                    // not reach it even when the area grew.
                    if (r.Foes > b.Foes) Ok("a dummy at the edge: struck " + b.Foes + " -> " + r.Foes);
                    else Warn("struck " + b.Foes + " -> " + r.Foes + " (no edge dummy reached; area not seen in the fight)");
                    break;
                case SaProbe.Duration:
                    float inc = m.DurationInc;
                    (float, float)? ws = WindowOf(b, "charsheet.gems.seconds", "Lasts"), cs = WindowOf(r, "charsheet.gems.seconds", "Lasts");
                    if (ws != null && cs != null)
                    {
                        float frac = SaRatio(cs.Value.Item2, ws.Value.Item2);
                        // Any growth of more than 5% in the "Lasts" row counts. The rolled
                        // increase is used only in the status message.
                        if (frac > 1.05f) Ok("window lasts ×" + SaN(frac));
                        else Bad("window lasts ×" + SaN(frac));
                    }
                    // The longer of the status on the foe and the status on the self is taken on
                    // each side, so the check works whichever side the status lands on.
                    float se = Mathf.Max(b.SeFoe, b.SeSelf), sn = Mathf.Max(r.SeFoe, r.SeSelf);
                    if (se > 0f)
                    {
                        if (sn > se * 1.05f) Ok("status " + SaN(se) + " -> " + SaN(sn) + " s");
                        else Bad("status " + SaN(se) + " -> " + SaN(sn) + " s, want ×" + SaN(1f + inc) + " or more");
                    }
                    else if (ws == null) Warn("no status or «Lasts» to measure");
                    // Cost is checked only when the baseline spent more than 1 eitr, so a tiny
                    // spend does not give a large ratio.
                    if (b.Eitr > 1f)
                    {
                        float f = SaRatio(r.Eitr, b.Eitr);
                        if (SaNear(f, m.CostMore, 0.1f)) Ok("eitr ×" + SaN(f)); else Bad("eitr ×" + SaN(f) + ", want ×" + SaN(m.CostMore));
                    }
                    break;
                case SaProbe.Cost:
                    // Eitr is preferred. Stamina is the fallback, and a skill that spent neither
                    // is only warned about.
                    if (b.Eitr > 1f)
                    {
                        float f = SaRatio(r.Eitr, b.Eitr);
                        if (SaNear(f, m.CostMore, 0.1f)) Ok("eitr ×" + SaN(f)); else Bad("eitr " + SaN(b.Eitr) + " -> " + SaN(r.Eitr) + " ×" + SaN(f) + ", want ×" + SaN(m.CostMore));
                    }
                    else if (b.Stamina > 1f)
                    {
                        float f = SaRatio(r.Stamina, b.Stamina);
                        if (SaNear(f, m.CostMore, 0.1f)) Ok("stamina ×" + SaN(f)); else Bad("stamina " + SaN(b.Stamina) + " -> " + SaN(r.Stamina) + " ×" + SaN(f) + ", want ×" + SaN(m.CostMore));
                    }
                    else Warn("the skill spent nothing to measure");
                    (float, float)? wc = WindowOf(b, "gem.prop.eitr-cost", "Eitr cost"), cc = WindowOf(r, "gem.prop.eitr-cost", "Eitr cost");
                    if (wc != null && cc != null && b.Eitr > 1f)
                    {
                        // The eitr-cost row of the gem window must move by the same factor as the
                        // eitr actually spent. The test does not compare it with the CostMore
                        // formula.
                        float frac = SaRatio(cc.Value.Item2, wc.Value.Item2), have = SaRatio(r.Eitr, b.Eitr);
                        if (SaNear(frac, have, 0.1f)) Ok("window eitr ×" + SaN(frac));
                        else Bad("window eitr ×" + SaN(frac) + ", the skill ×" + SaN(have));
                    }
                    break;
                case SaProbe.Ailment:
                case SaProbe.Shock:
                    float sumB = 0f, sumR = 0f;
                    // Sums build-up and chance over all five ailment slots, on both sides.
                    for (int ai = 0; ai < 5; ai++) { sumB += b.Feed[ai] + b.Chance[ai]; sumR += r.Feed[ai] + r.Chance[ai]; }
                    // Shock replaces those sums with slot 4 alone.
                    if (probe == SaProbe.Shock) { sumB = b.Feed[4] + b.Chance[4]; sumR = r.Feed[4] + r.Chance[4]; }
                    // With no baseline build-up there is no ratio to take, so this only warns and
                    // reports the supported value if there is one.
                    if (sumB <= 0f) Warn("no ailment build-up alone to compare" + (sumR > 0f ? " (with it " + SaN(sumR) + ")" : ""));
                    else if (sumR > sumB * 1.1f) Ok("build-up " + SaN(sumB) + " -> " + SaN(sumR));
                    else Bad("build-up " + SaN(sumB) + " -> " + SaN(sumR));
                    break;
                case SaProbe.ArmourBreak:
                    // A pass needs a rise of more than 5% and a positive value, so a change from
                    // zero to zero cannot pass.
                    if (r.Corr > b.Corr * 1.05f && r.Corr > 0f) Ok("armour break " + SaN(b.Corr) + " -> " + SaN(r.Corr));
                    else if (b.Corr <= 0f && r.Corr <= 0f) Warn("no armour break at all");
                    else Bad("armour break " + SaN(b.Corr) + " -> " + SaN(r.Corr));
                    break;
                case SaProbe.Minion:
                    if (b.BornHp > 0f)
                    {
                        float f = SaRatio(r.BornHp, b.BornHp);
                        // The minion health factor must exceed ArenaFlat.
                        if (f > ArenaFlat) Ok("minion health ×" + SaN(f)); else Bad("minion health " + SaN(b.BornHp) + " -> " + SaN(r.BornHp));
                    }
                    else Warn("no minion to measure");
                    break;
                case SaProbe.Push:
                    if (b.Push > 0f)
                    {
                        float f = SaRatio(r.Push, b.Push);
                        // Push must rise by more than 30%.
                        if (f > 1.3f) Ok("push ×" + SaN(f)); else Bad("push " + SaN(b.Push) + " -> " + SaN(r.Push));
                    }
                    else Warn("no push alone");
                    break;
                case SaProbe.Burst:
                case SaProbe.Echo:
                case SaProbe.Extra:
                    // These supports add hits, so only the blow count decides the result. Total
                    // damage appears just for context.
                    if (r.Blows > b.Blows) Ok("blows " + b.Blows + " -> " + r.Blows + ", all damage " + SaN(b.SumAll) + " -> " + SaN(r.SumAll));
                    else Bad("blows " + b.Blows + " -> " + r.Blows + ", all damage " + SaN(b.SumAll) + " -> " + SaN(r.SumAll));
                    break;
                case SaProbe.Heart:
                    // The notes read Types slot 3 as fire. A pass needs more than 0.5 extra on the
                    // dummy, and the bearer must also take more than 0.1 extra self fire.
                    if (r.Types[3] > b.Types[3] + 0.5f) Ok("fire on the dummy " + SaN(b.Types[3]) + " -> " + SaN(r.Types[3]));
                    else Bad("fire on the dummy " + SaN(b.Types[3]) + " -> " + SaN(r.Types[3]));
                    if (r.Self > b.Self + 0.1f) Ok("self fire " + SaN(r.Self - b.Self)); else Bad("the bearer took no fire");
                    break;
                case SaProbe.Borrowed:
                    // The damage slot comes from the BorrowedTypes row found by the gem's id.
                    int ti = SaTypeIndex(BorrowedTypes.All[BorrowedTypes.Row(s.Id)].Item2);
                    if (r.Types[ti] > b.Types[ti] + 0.5f) Ok(saTypeNames[ti] + " " + SaN(b.Types[ti]) + " -> " + SaN(r.Types[ti]));
                    else Bad(saTypeNames[ti] + " " + SaN(b.Types[ti]) + " -> " + SaN(r.Types[ti]));
                    break;
                case SaProbe.Leech:
                    // The id picks which pool to compare after the use: rune shield for the ward
                    // variant, eitr for the eitr variant, and health for the rest. A pass needs
                    // more than 1 point of gain.
                    float lg = s.Id == "support-leech-ward" ? b.Ward : s.Id == "support-leech-eitr" ? b.EitrEnd : b.Gain;
                    float lc = s.Id == "support-leech-ward" ? r.Ward : s.Id == "support-leech-eitr" ? r.EitrEnd : r.Gain;
                    string lu = s.Id == "support-leech-ward" ? "rune shield" : s.Id == "support-leech-eitr" ? "eitr" : "health";
                    if (lc > lg + 1f) Ok(lu + " after the use " + SaN(lg) + " -> " + SaN(lc) + " (leech at 50% for the test; damage " + SaN(r.SumAll) + ")");
                    else Bad(lu + " after the use " + SaN(lg) + " -> " + SaN(lc) + " (leech at 50% for the test; damage " + SaN(r.SumAll) + ")");
                    break;
                case SaProbe.Combo:
                    // The largest blow must rise by more than 5%. The text calls this the third
                    // use's blow.
                    if (r.Max > b.Max * 1.05f) Ok("third use's blow ×" + SaN(blow));
                    else Bad("third use's blow ×" + SaN(blow) + " (" + SaN(b.Max) + " -> " + SaN(r.Max) + ")");
                    break;
                case SaProbe.Periodic:
                    (float, float)? wq = WindowOf(b, "charsheet.gems.seconds", "Lasts"), cq = WindowOf(r, "charsheet.gems.seconds", "Lasts");
                    if (wq != null && cq != null)
                    {
                        float frac = SaRatio(cq.Value.Item2, wq.Value.Item2);
                        // This support should shorten the "Lasts" row, so any factor below 0.97
                        // passes.
                        if (frac < 0.97f) Ok("window lasts ×" + SaN(frac));
                        else Bad("window lasts ×" + SaN(frac) + ", the card says shorter");
                    }
                    // A change of more than 3% in total damage counts as seen. Otherwise it warns,
                    // since the damage over time may fall outside the 3 s window.
                    if (Mathf.Abs(SaRatio(r.SumAll, b.SumAll) - 1f) > 0.03f) Ok("all damage " + SaN(b.SumAll) + " -> " + SaN(r.SumAll));
                    else Warn("all damage " + SaN(b.SumAll) + " -> " + SaN(r.SumAll) + " (its damage over time not seen in 3 s)");
                    break;
                case SaProbe.Consume:
                    // Consume is never judged, because the dummy carries no ailment to consume. It
                    // always warns and reports total damage.
                    Warn("needs an ailment already on the dummy; all damage " + SaN(b.SumAll) + " -> " + SaN(r.SumAll));
                    break;
            }
            // Runs after every probe check, so a support that moved nothing measured fails even if
            // a probe check passed.
            if (!blunt) Bad("NO CHANGE: the linked support changed nothing measured");
            // The note lists the findings first, then the baseline's key figures, and includes the
            // diagnostic counts only when they are non-zero.
            note = string.Join("; ", notes.ToArray())
                + " · alone: blow " + SaN(b.Max) + ", blows " + b.Blows + ", foes " + b.Foes + ", shots " + b.Shots
                + ", eitr " + SaN(b.Eitr) + ", stamina " + SaN(b.Stamina)
                + (b.Foreign > 0 ? ", " + b.Foreign + " blow(s) with no attacker of ours" : "")
                + (b.NoAttack > 0 ? ", " + b.NoAttack + " blow(s) of no attack (" + b.Tags + ")" : "")
                + (b.NoGem > 0 ? ", " + b.NoGem + " blow(s) of no gem" : "")
                + (b.Charged ? ", charged" : "") + (r.Stacks > 0 ? ", series " + r.Stacks : "");
            return verdict;
        }

        /// <summary>A meta gem fed by a spell: the energy one sword swing gives, without and with the support.</summary>
        static IEnumerator SaMeta(Player p, GemDef s, List<string> table, Func<List<Mod>, IEnumerator> fresh,
            SaPlaceFn place, Func<string, Gems.Node> nodeAt, Action press, Action release, Func<Vector3, Character> dummy,
            Vector3 home, Vector3 fwd, Action<int> count)
        {
            // Uses the "activate-hit" meta gem, fed by the first damage cast spell in ordinal id
            // order that it can take. The fixed order means the same spell is picked on every run.
            GemDef meta = GemCatalog.Find("activate-hit");
            GemDef spell = GemCatalog.All.Where(e => e.IsCastSpell && (e.Tags & Tag.Damage) != 0
                && meta != null && GemBoard.WhyNotFeed(meta, e) == null
                && e.Ext == null && StaffSpells.Of(e) == null && e.Takes != 0).OrderBy(e => e.Id, StringComparer.Ordinal).FirstOrDefault();
            // Without both gems the row is recorded as SKIP and count gets 2.
            if (meta == null || spell == null)
            {
                table.Add("| " + s.Id + " | - | - | SKIP | no meta gem or spell to feed |");
                count(2);
                yield break;
            }
            // "meta-spare" is judged on energy kept after firing, not on gain. Its test tunable is
            // set here and cleared in finally.
            bool keep = s.Id == "meta-spare";
            if (keep) Tunables.TestSet("gem.meta-spare.keep", 1f);
            float[] res = new float[2];
            // Index 0 holds the run without the support and index 1 the run with it.
            int[] fires = new int[2], kept = new int[2];
            string[] why = new string[2];
            try
            {
                for (int run = 0; run < 2; run++)
                {
                    yield return fresh(new List<Mod>());
                    ItemDrop.ItemData sword = Give(p, "SwordIron");
                    if (sword != null) { sword.m_gridPos = new Vector2i(0, 0); yield return Wield(p, sword, 4f); }
                    // The gems are placed in order: the meta gem, then the spell under its key,
                    // then the support only on run 1. The first failed placement stores its reason
                    // for that run.
                    string key = place(meta, null, out string miss);
                    if (key == null) why[run] = miss;
                    else if (place(spell, key, out string spellMiss) == null) why[run] = spellMiss;
                    else if (run == 1 && place(s, key, out string supportMiss) == null) why[run] = supportMiss;
                    else
                    {
                        // Invalidates GemPlayer and waits before reading the node, so the new
                        // links are taken into account.
                        GemPlayer.Invalidate();
                        yield return W(0.4f);
                        Gems.Node mn = nodeAt(key);
                        if (mn == null || !mn.Works) why[run] = "the meta gem does not work: " + (mn != null ? string.Join(AgComma, mn.Why.ToArray()) : AgNone);
                        else
                        {
                            Character foe = dummy(home + fwd * 1.8f);
                            yield return W(0.4f);
                            MetaEnergy.Clear();
                            // For the keep case the meter starts just under full, so a single
                            // swing fires the meta gem.
                            if (keep) MetaEnergy.Set(mn, MetaEnergy.Full(mn) - 0.01f);
                            // Fires and Kept are running totals, so they are read here and
                            // subtracted later to count only this swing.
                            int f0 = MetaEnergy.Fires, k0 = MetaEnergy.Kept;
                            float t0 = Time.time;
                            // Aims and holds the attack for 0.4 s, then waits until the attack
                            // ends or 3 s pass before reading the energy.
                            while (Time.time - t0 < 0.4f) { SpAim(p, foe); press(); yield return null; }
                            release();
                            yield return SpWait(() => !p.InAttack(), 3f);
                            yield return W(0.5f);
                            Gems.Node nd = nodeAt(key);
                            res[run] = MetaEnergy.Of(nd);
                            fires[run] = MetaEnergy.Fires - f0;
                            kept[run] = MetaEnergy.Kept - k0;
                            // Removes the dummy so the next run spawns a fresh one at the same
                            // spot.
                            if (foe != null) ZNetScene.instance.Destroy(foe.gameObject);
                        }
                    }
                }
            }
            finally { if (keep) Tunables.TestSet("gem.meta-spare.keep", null); }
            string fix = s.Id + " | " + meta.Id + " + " + spell.Id + " | SwordIron";
            // A failure in either run fails the whole row. The reason from run 0 is shown first.
            if (why[0] != null || why[1] != null) { table.Add("| " + fix + " | FAIL | " + (why[0] ?? why[1]) + " |"); acBad++; count(1); yield break; }
            bool good;
            string note;
            if (keep)
            {
                // The keep case passes only if the supported run fired, kept something, and ended
                // with more than 1 energy over the run without it.
                good = fires[1] > 0 && kept[1] > 0 && res[1] > res[0] + 1f;
                note = "full meta gem swung once: fired " + fires[0] + "/" + fires[1] + ", kept " + kept[0] + "/" + kept[1]
                    + ", energy after " + SaN(res[0]) + " -> " + SaN(res[1]) + " (keep at 100% for the test)";
            }
            else
            {
                float f = SaRatio(res[1], res[0]);
                // For example, a "gain" of 0.25 expects ×1.25. Energy going from 10 to 12.6 gives
                // ×1.26, which passes if the 0.08 tolerance covers it.
                float expect = 1f + GemCatalog.Value(s, "gain", 1);
                good = SaNear(f, expect, 0.08f);
                note = "one swing's energy " + SaN(res[0]) + " -> " + SaN(res[1]) + " ×" + SaN(f) + ", want ×" + SaN(expect);
            }
            table.Add("| " + fix + " | " + (good ? "PASS" : "FAIL") + " | " + note + " |");
            if (!good) { acBad++; Line("  FAIL " + fix + ": " + note); }
            // count gets 0 for a pass and 1 for a failure.
            count(good ? 0 : 1);
        }

        /// <summary>
        /// Lists the living characters with a valid network view whose "pt_mono_at" string matches
        /// the key MonolithGuards gives for this position.
        /// </summary>
        static List<Character> GuardsAt(Vector3 at)
        {
            string key = MonolithGuards.KeyAt(at);
            return Character.GetAllCharacters().Where(c => c != null && !c.IsDead() && c.m_nview != null
                && c.m_nview.IsValid() && c.m_nview.GetZDO().GetString("pt_mono_at", "") == key).ToList();
        }

        static IEnumerator T1147Step(Player p)
        {
            ErrStart();
            int bad = 0;
            NodeOption opt = null;
            string home = "-";
            // The first tree node with an option that grants WeaponThrow over Knives becomes the
            // option under test.
            foreach (Node n in Tree.Nodes.Values)
            {
                NodeOption o = n.Options?.FirstOrDefault(x => x != null && x.Mods != null
                    && x.Mods.Any(m => m.Key == Stat.WeaponThrow && m.Overs != null && m.Overs.Contains(Subject.Knives)));
                if (o == null) continue;
                opt = o;
                home = n.Id + " " + o.Id + " '" + o.Name + "'";
                break;
            }
            string rows = opt != null
                ? String.Join(AgComma, opt.Mods.Select(m => m.Key + " " + m.Value + (m.Overs != null
                    ? " [" + String.Join("/", m.Overs.Select(x => x.ToString()).ToArray()) + "]" : "")).ToArray())
                : AgNone;
            // Logs the option's rows so a wrong or missing row can be seen next to the expected
            // WeaponThrow 1 [Knives].
            Line("  t1147 tree option 'Dagger throw': " + home + ", rows [" + rows + "] (expected WeaponThrow 1 [Knives])");
            if (opt == null) { Line("  ! t1147: no Dagger throw option in the tree"); bad++; }
            // Every knife setup is tried with the option and then without it.
            foreach (bool with in new[] { true, false })
            foreach (string id in new[] { "KnifeFlint", "KnifeBlackMetal", "KnifeFlint+KnifeCopper", "KnifeSkollAndHati" })
            {
                Clear(p);
                // Copies the option's mods into a new list, so adding FreeDualWield for the pair
                // case does not change the tree's own list.
                List<Mod> rws = new List<Mod>(with && opt != null ? opt.Mods : new List<Mod>());
                bool pair = id.Contains("+");
                if (pair) rws.Add(new Mod(Stat.FreeDualWield, 1f, false));
                Rows(rws.ToArray());
                // Waits ArenaBumpsMax after setting rows and after each equip before going on.
                yield return W(ArenaBumpsMax);
                string[] ids = id.Split('+');
                ItemDrop.ItemData knife = GiveRaw(p, ids[0]);
                if (knife == null) { Line("  t1147 " + id + ": no such item, skipped"); continue; }
                p.EquipItem(knife, true);
                yield return W(ArenaBumpsMax);
                if (pair)
                {
                    ItemDrop.ItemData other = GiveRaw(p, ids[1]);
                    if (other != null) p.EquipItem(other, true);
                    yield return W(ArenaBumpsMax);
                }
                // Throwing is expected only with the option, and never for KnifeSkollAndHati.
                bool shouldThrow = with && id != "KnifeSkollAndHati";
                WeaponProfile profile = WeaponAffixes.For(knife, false, false, null);
                // Calls ThrownWeapons' non-public "Throws" through reflection, so the mod's own
                // decision is checked as well as the attack the game starts.
                bool throws = (bool)HarmonyLib.AccessTools.Method(typeof(ThrownWeapons), "Throws")
                    .Invoke(null, new object[] { knife });
                // Fills stamina before the attack so a low bar cannot stop it from starting.
                p.AddStamina(999f);
                bool started = p.StartAttack(null, true);
                yield return W(0.25f);
                Attack att = p.m_currentAttack;
                bool projectile = att != null && att.m_attackType == Attack.AttackType.Projectile;
                // A case passes only if the attack started and both the projectile attack type and
                // the Throws result match the expectation.
                bool good = started && projectile == shouldThrow && throws == shouldThrow;
                if (!good) bad++;
                Line("  t1147 " + id + " " + (with ? "with" : "without") + " Dagger throw"
                    + ": kind " + profile.Kind
                    + ", groups " + profile.Groups + ", throws " + throws + ", started " + started + ", "
                    + "attack " + (att != null ? att.m_attackType + "/" + att.m_attackAnimation : AgNone)
                    + " (expected " + (shouldThrow ? "Projectile - the throw" : "the knife's own secondary, not Projectile") + ")"
                    + (pair ? ", hands: right " + p.m_rightItem?.m_dropPrefab?.name + " left " + p.m_leftItem?.m_dropPrefab?.name : "")
                    + (good ? "" : "  ! FAIL"));
                // Waits for the attack to end before the knives are removed.
                yield return W(2.0f);
                // Put the knives away so the next case starts empty-handed.
                foreach (ItemDrop.ItemData it in p.GetInventory().GetAllItems().Where(i => i.m_shared.m_skillType == Skills.SkillType.Knives).ToList())
                {
                    // Each knife is unequipped before it is removed from the inventory.
                    if (p.IsItemEquiped(it)) p.UnequipItem(it, false);
                    p.GetInventory().RemoveItem(it);
                }
            }
            // Clears the test rows so the tree mods do not carry into later tests.
            Rows();
            Line("  t1147 dagger throw: " + (bad == 0 ? "OK" : bad + " problem(s)"));
            Line("  errors: " + ErrStop());
        }
    }
}
