/*
 * Stages an arena of four Greydwarfs around the player and checks block and parry perks by
 * applying stat rows, forcing hits with Take and printing each measured value beside its expected
 * value with Line. Each section applies its mods with Rows, waits real time for them to settle,
 * runs psp to face the attacker, then snapshots health, stagger flags or roll counters before and
 * after a Take call. rbStaggered, rbRolls, rbGlances and Events.Since(Trigger.Parry) are shared
 * with the rest of the SelfTest class and read here as deltas. The sections run in order: shield,
 * then bare hands, then shield and sword, then nothing equipped. The run ends by removing the
 * creatures and clearing all rows.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using Jotunn.Managers;

namespace PassiveTree
{
    // In-game self-tests for blocking and parrying: stunning answer, barbed riposte,
    // bare-hands parry, glancing blows, endurance thresholds and Unshaken poise.
    public static partial class SelfTest
    {
        /// <summary>
        /// Runs as a Unity coroutine. Every pause uses WaitForSecondsRealtime, so the timing does
        /// not depend on the game's time scale.
        /// </summary>
        static IEnumerator tsnArena(Player p)
        {
            Clear(p);
            // The buckler is equipped first because the stunning answer and riposte sections block
            // and parry with a shield.
            var shield = Give(p, "ShieldBronzeBuckler");
            p.EquipItem(shield, true);
            yield return new WaitForSecondsRealtime(0.4f);

            var fwd = Fwd(p);
            var right = Right(p);
            var pos = p.transform.position;
            // The attacker stands 1.6 m ahead, with one creature 1.5 m to each side of it and one
            // 7 m beyond it. Later code indexes gd in this spawn order (attacker, +right, -right,
            // far), so the order of the Spawn arguments matters.
            var aAt = pos + fwd * 1.6f;
            var bAt = aAt + right * 1.5f;
            var cAt = aAt - right * 1.5f;
            var dAt = aAt + fwd * 7f;
            var gd = Spawn("Greydwarf", aAt, bAt, cAt, dAt);
            yield return new WaitForSecondsRealtime(ArenaFlat);
            Still(gd);

            // --- stunning answer: a 4 m radius scaled by AreaPct, thorns off,
            // --- so staggered means the radius hit it.
            var psp = new Action(() => { Look(p, gd[0]); Pinch(gd); Look(p, gd[0]); });
            var stunQuiet = Quiet(new[] { new Mod(Stat.ParryStunArea, 1f), Off(Stat.ParryThorns), Off(Stat.ParryDoubleThorns) });
            Rows(stunQuiet);
            yield return new WaitForSecondsRealtime(0.4f);
            psp();
            yield return new WaitForSecondsRealtime(0.2f);
            var st = Progress.Current.Stats;
            // Mirrors the expected stun radius: 4 m x (1 + AreaPct) x the AreaPct multiplier. With
            // AreaPct 0.25 and a multiplier of 1 this gives 5 m, which covers the neighbours at
            // 1.5 m but not the creature 7 m away.
            float radius = 4 * (1f + st.Get(Stat.AreaPct)) * st.MulOf(Stat.AreaPct);
            // The health snapshot is taken before the hit, so hp1 holds only what this parry cost
            // each creature.
            var hp0 = gd.Select(c => c.GetHealth()).ToList();
            // Cleared so that only staggers from this parry are counted.
            rbStaggered.Clear();
            p.SetHealth(p.GetMaxHealth());
            // A last argument of 2 is what the lines below report as a parry. Further down, 1 is
            // reported as a late block and 0 as an open hit.
            Take(p, gd[0], 10f, 2);
            // A parry event less than 0.05 s old can only have come from the Take call just above.
            bool parry = Events.Since(Trigger.Parry) < 0.05f;
            // Stagger flags are read at once, before the wait below gives them time to change.
            var staggered = gd.Select(c => rbStaggered.Contains(c)).ToList();
            yield return new WaitForSecondsRealtime(0.5f);
            var hp1 = gd.Select((c, i) => hp0[i] - c.GetHealth()).ToList();
            Line("  t927 Stunning Answer: parry " + parry + ", radius " + F(radius) + " m; staggered attacker/left/right/far(7 m) " +
                string.Join("/", staggered) + "; health lost neighbours " + F(hp1[1]) + "/" + F(hp1[2]) + ", far " + F(hp1[3]) +
                ", attacker " + F(hp1[0]) + " (expected parry True, staggered True/True/True/False, neighbours and far lose 0 - no thorns; attacker loses only own-tree thorns if any)");
            yield return Shot("t927-stun", 0.1f);
            // The gap lets the creatures settle before the next section starts.
            yield return new WaitForSecondsRealtime(2.5f);

            // --- barbed riposte against the same attack: a late block, then a parry.
            Rows(Quiet(new[]
            {
                new Mod(Stat.Thorns, 20f) { Form = Form.Flat },
                new Mod(Stat.ParryDoubleThorns, 1f),
                Off(Stat.ParryThorns), Off(Stat.ParryStunArea), Off(Stat.ShieldBlockThorns)
            }));
            yield return new WaitForSecondsRealtime(0.4f);
            // Re-read after the new rows apply, so the expected ratio below uses the riposte mods.
            st = Progress.Current.Stats;
            psp();
            yield return new WaitForSecondsRealtime(0.3f);
            // The late block and the parry both hit gd[0] with 10 damage. Each measures the health
            // lost from its own fresh snapshot.
            hp0 = gd.Select(c => c.GetHealth()).ToList();
            Take(p, gd[0], 10f, 1);
            bool parryLate = Events.Since(Trigger.Parry) < 0.05f;
            yield return new WaitForSecondsRealtime(0.3f);
            var lateDmg = gd.Select((c, i) => hp0[i] - c.GetHealth()).ToList();
            yield return new WaitForSecondsRealtime(ArenaFlat);
            psp();
            yield return new WaitForSecondsRealtime(0.3f);
            hp0 = gd.Select(c => c.GetHealth()).ToList();
            Take(p, gd[0], 10f, 2);
            bool parrySoft = Events.Since(Trigger.Parry) < 0.05f;
            yield return new WaitForSecondsRealtime(0.3f);
            var softDmg = gd.Select((c, i) => hp0[i] - c.GetHealth()).ToList();
            float share = Tunables.Of("thorns.riposte.share");
            // Window factors for the block (false) and the late, parried (true) response. They
            // feed both the expected ratio and the printed breakdown.
            float wNow = Combat.Thorns.WindowBase(st, false), wLate = Combat.Thorns.WindowBase(st, true);
            // The 0.01 floor keeps the division finite if the block-side product is zero. For
            // example, a multiplier ratio of 1.5 with both windows at 1 expects 1.5.
            float expRatio = Combat.Thorns.ResponseMultiplier(true, true, true, st) * wLate
                / Mathf.Max(0.01f, Combat.Thorns.ResponseMultiplier(true, true, false, st) * wNow);
            // The measured ratio also floors the late-block damage at 0.01, so a block that dealt
            // nothing does not divide by zero.
            Line("  t927 Barbed Riposte (Thorns=20): thorns amount " + F(Combat.Thorns.Amount(st)) +
                "; late block (parry " + parryLate + ") attacker -" + F(lateDmg[0]) +
                ", parry (parry " + parrySoft + ") attacker -" + F(softDmg[0]) + ", ratio " +
                F(softDmg[0] / Mathf.Max(0.01f, lateDmg[0])) +
                "; neighbours on parry -" + F(softDmg[1]) + "/-" + F(softDmg[2]) +
                " (expected ratio " + F(expRatio) + " = thorns.riposte.share " + F(share) + " x parry-window thorns " +
                F(wLate) + " / block-window thorns " + F(wNow) + ", neighbours 0)");
            yield return new WaitForSecondsRealtime(2.5f);

            // --- bare hands parry with nothing equipped.
            p.UnequipAllItems();
            yield return new WaitForSecondsRealtime(0.4f);
            // The player may have no unarmed weapon. In that case the printed timed bonus is "-".
            var unarmed = p.m_unarmedWeapon != null ? p.m_unarmedWeapon.m_itemData : null;
            Rows(Quiet(new[] { Off(Stat.ParryStunArea), Off(Stat.ParryThorns) }));
            yield return new WaitForSecondsRealtime(0.4f);
            psp();
            yield return new WaitForSecondsRealtime(0.3f);
            // The energy shield is emptied and god mode switched off, so the open 20-damage hit
            // lands on health. uOpen is reused later as the glancing baseline.
            EnergyShield.Current = 0; p.SetGodMode(false);
            p.SetHealth(p.GetMaxHealth());
            float hpU = p.GetHealth();
            Take(p, gd[0], 20f, 0);
            float uOpen = hpU - p.GetHealth();
            p.SetHealth(p.GetMaxHealth());
            yield return new WaitForSecondsRealtime(2.5f);
            psp();
            yield return new WaitForSecondsRealtime(0.3f);
            Take(p, gd[0], 20f, 2);
            bool parryU = Events.Since(Trigger.Parry) < 0.05f;
            // God mode comes back on right after the parry check, so later sections start from
            // full health.
            p.SetGodMode(true);
            p.SetHealth(p.GetMaxHealth());
            Line("  t927 bare hands parry (vanilla, unarmed timed bonus " + (unarmed != null ? F(unarmed.m_shared.m_timedBlockBonus) : "-") + "): parry " + parryU + " (expected True)");
            yield return new WaitForSecondsRealtime(2.5f);

            // --- glancing blows behind a shield, with an iron sword in hand.
            shield = Give(p, "ShieldBronzeBuckler");
            p.EquipItem(shield, true);
            var sword = Give(p, "SwordIron");
            p.EquipItem(sword, true);
            yield return new WaitForSecondsRealtime(0.4f);
            // Index order matters: [0] chance, [1] and [2] masteries, [3] the EvasionRatingPct
            // mod, [4] and [5] the parry offs. The later no-Edge row reuses [1] to [5].
            var glQuiet = new[] { new Mod(Stat.GlancingChance, 1f), new Mod(Stat.MasteryGlancing1, 1f), new Mod(Stat.MasteryGlancing2, 1f), new Mod(Stat.EvasionRatingPct, -1f, true), Off(Stat.ParryStunArea), Off(Stat.ParryThorns) };
            Rows(glQuiet);
            yield return new WaitForSecondsRealtime(0.4f);
            psp();
            yield return new WaitForSecondsRealtime(0.3f);
            // --- glance Sharp Reply variant: the glance stores a reply, the next primary swing
            // --- spends it.
            var glanceStoreField = Traverse.Create(typeof(Glancing));
            // Zeroed so that replyStored reflects only the open hit that follows.
            glanceStoreField.Field("stored").SetValue(0f);
            var glDetail = new List<string>();
            // Each hit records the change in the roll and glance counters. The expected pattern is
            // one roll and glance for an open hit, none for a full block, and one of each for a
            // broken block.
            int okRolls = rbRolls, okGlances = rbGlances;
            Take(p, gd[0], 20f, 0);
            glDetail.Add("open hit " + (rbRolls - okRolls) + "/" + (rbGlances - okGlances));
            float replyStored = glanceStoreField.Field<float>("stored").Value;
            // Expected reply: open-hit damage x glancing cut x reply share. For example, 20 x 0.5
            // x 0.4 = 4.
            float replyExp = uOpen * Glancing.Cut(Progress.Current.Stats) * Tunables.Of("glancing.reply-share");
            okRolls = rbRolls; okGlances = rbGlances;
            Take(p, gd[0], 1f, 1);
            glDetail.Add("fully blocked hit " + (rbRolls - okRolls) + "/" + (rbGlances - okGlances));
            p.SetHealth(p.GetMaxHealth());
            okRolls = rbRolls; okGlances = rbGlances;
            // 400 damage is used so the block breaks through.
            Take(p, gd[0], 400f, 1);
            glDetail.Add("block broken through (Edge) " + (rbRolls - okRolls) + "/" + (rbGlances - okGlances));
            p.SetHealth(p.GetMaxHealth());
            Line("  t927 glancing one check per hit (GlancingChance=1, Edge of the Block): rolls/glances " + string.Join(AgComma, glDetail) + " (expected 1/1, 0/0, 1/1)");
            // --- wait out any stagger or swing still running
            float swingElapsed = 0;
            // Polls every 0.1 s and gives up after 4 s, so a stuck stagger cannot stall the run.
            while (swingElapsed < 4f && (p.IsStaggering() || p.InAttack())) { yield return new WaitForSecondsRealtime(0.1f); swingElapsed += 0.1f; }
            // Built-up stagger is cleared before the swing.
            p.m_staggerDamage = 0; psp();
            Look(p, gd[0]);
            yield return new WaitForSecondsRealtime(0.1f);
            // --- the reply spends on a primary swing
            glanceStoreField.Field("stored").SetValue(replyStored);
            glanceStoreField.Field("until").SetValue(Time.time + 3f);
            float tgtH = gd[0].GetHealth();
            yield return Go(p, gd[0], false, 4f, true);
            string swingFired = Started();
            yield return Done(p, 4f);
            Line("  t927 Sharp Reply: stored after the glancing hit " + F(replyStored) + " (expected " + F(replyExp) + " = " + F(uOpen) + " x cut " + F(Glancing.Cut(Progress.Current.Stats)) + " x glancing.reply-share); after a primary swing (started " + swingFired + ", target -" + F(tgtH - gd[0].GetHealth()) + "): stored " + F(glanceStoreField.Field<float>("stored").Value) + " (expected 0 - spent)");
            yield return new WaitForSecondsRealtime(2.5f);
            // --- without Edge of the Block, a broken block rolls no glance.
            Rows(new[] { glQuiet[1], glQuiet[2], glQuiet[3], glQuiet[4], glQuiet[5], new Mod(Stat.GlancingChance, 1f), Off(Stat.MasteryGlancing1) });
            yield return new WaitForSecondsRealtime(0.4f);
            psp();
            yield return new WaitForSecondsRealtime(0.3f);
            okRolls = rbRolls; okGlances = rbGlances;
            Take(p, gd[0], 400f, 1); p.SetHealth(p.GetMaxHealth());
            Line("  t927 glancing behind a broken block without Edge of the Block: rolls " + (rbRolls - okRolls) + " (expected 0)");
            yield return new WaitForSecondsRealtime(2.5f);
            // Nothing is equipped for the endurance sections.
            p.UnequipAllItems();
            yield return new WaitForSecondsRealtime(0.3f);

            // --- endurance: the baseline blow with extra max health and nothing equipped.
            var endBig = new Mod(Stat.MaxHealthFlat, 400f);
            Rows(Quiet(new[] { endBig }));
            yield return new WaitForSecondsRealtime(0.6f);
            psp();
            yield return new WaitForSecondsRealtime(0.3f);
            // hpOpen is what pst reports for a 20 blow at 300 health with no Steadfast mods. It is
            // the baseline the later expectations scale.
            float hpOpen = pst(300f, 20f);
            // --- the Steadfast gate: threshold 100, reduction 30 %
            Rows(Quiet(new[] { endBig, new Mod(Stat.SteadfastReductionPct, 0.3f), new Mod(Stat.SteadfastThresholdFlat, 100f) }));
            yield return new WaitForSecondsRealtime(0.6f);
            st = Progress.Current.Stats;
            float red = Endurance.Reduction(st), thr = Endurance.Threshold(st);
            float gated = pst(95f, 20f), notGated = pst(110f, 20f), full = pst(300f, 20f);
            // Below the threshold the whole blow is reduced, for example 20 x (1 - 0.26) = 14.8.
            float expBelow = hpOpen * (1f - red);
            // Only the part of the blow that drops below the threshold is reduced. At 110 hp with
            // threshold 100 and hpOpen 20, the first 10 lands in full and the remaining 10 loses
            // 26 %, giving 17.4. The clamp keeps the reduced part between 0 and the whole blow.
            float expGate = hpOpen - Mathf.Clamp(hpOpen - (110f - thr), 0f, hpOpen) * red;
            Line("  t927 endurance threshold: threshold " + F(thr) + " (expected 100), reduction " + F(red) + " (expected 0.26 = base " + F(Tunables.Of("endurance.base")) + " x 1.3); blow 20 lands for " + F(hpOpen) +
                " without; at 95 hp " + F(gated) + " (expected " + F(expBelow) + "), at 110 hp " + F(notGated) + " (expected " + F(expGate) + "), at 300 hp " + F(full) + " (expected " + F(hpOpen) + ")");
            // --- Unshaken: stagger build-up below the threshold, without and with the guard.
            var poise = new List<float>();
            for (int it = 0; it < 2; it++)
            {
                // The first pass switches the stagger guard off and the second switches it on. The
                // rows are otherwise identical, so the two stagger readings compare directly.
                Rows(Quiet(new[] { endBig, new Mod(Stat.SteadfastReductionPct, 0.3f), new Mod(Stat.SteadfastThresholdFlat, 100f), it == 0 ? Off(Stat.SteadfastStaggerGuard) : new Mod(Stat.SteadfastStaggerGuard, 1) }));
                yield return new WaitForSecondsRealtime(0.5f);
                // Stagger damage is zeroed before and after each blow, so each list entry is that
                // blow's build-up alone.
                p.m_staggerDamage = 0; pst(95f, 20f);
                poise.Add(p.m_staggerDamage);
                p.m_staggerDamage = 0;
            }
            Line("  t927 Unshaken: stagger build-up at 95 hp without " + F(poise[0]) + ", with " + F(poise[1]) + ", ratio " + F(poise[1] / Mathf.Max(0.001f, poise[0])) + " (expected " + F(1f - red) + ")");
            // --- Rune Bulwark: endurance gated on the energy shield.
            Rows(Quiet(new[] { endBig, new Mod(Stat.SteadfastReductionPct, 0.3f), new Mod(Stat.SteadfastThresholdFlat, 100f), new Mod(Stat.SteadfastRuneThreshold, 1), new Mod(Stat.ShieldFlat, 100f) { Form = Form.Flat } }));
            yield return new WaitForSecondsRealtime(0.6f);
            st = Progress.Current.Stats;
            // Read after the rows settle, so it includes the 100 flat shield.
            float shMax = EnergyShield.Max;
            // At 50 hp with a full shield, endurance is expected active only if the shield maximum
            // is below 100.
            p.SetHealth(50); EnergyShield.Current = shMax;
            bool upLow = Endurance.Active(p, st);
            p.SetHealth(300); EnergyShield.Current = 50;
            bool upFull = Endurance.Active(p, st);
            // A real blow needs god mode off. At 300 hp and 50 shield the shield is expected to
            // absorb the reduced blow while health stays unchanged.
            p.SetGodMode(false);
            float shO = EnergyShield.Current, hpO = p.GetHealth();
            Take(p, gd[0], 20f, 0);
            float shDrop = shO - EnergyShield.Current, hpDrop = hpO - p.GetHealth();
            p.SetGodMode(true); p.SetHealth(p.GetMaxHealth());
            Line("  t927 Rune Bulwark (ShieldFlat=100, shield max " + F(shMax) + "): active at 50 hp with a full shield " + upLow + " (expected " + (shMax < 100f) +
                "), at 300 hp with 50 shield " + upFull + " (expected True); blow 20 at 300 hp / 50 shield: shield -" + F(shDrop) + ", health -" + F(hpDrop) +
                " (expected shield -" + F(expBelow) + ", health 0)");

            // The creatures are removed and the rows emptied, so later tests start from a clear
            // arena and no mods.
            Gone(gd);
            Rows(Array.Empty<Mod>());
        }
    }
}
