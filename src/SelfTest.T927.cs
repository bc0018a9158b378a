/*
 * A coroutine that runs a chain of combat checks against four greydwarfs spawned around the
 * player, and logs each measured result beside its expected value. Each stage calls Rows with a
 * set of stat mods, waits, and rereads Progress.Current.Stats before computing expectations,
 * because values read before that wait would reflect the previous mod set. The stages share the
 * spawned enemies, the player's god mode and health, EnergyShield.Current, the rbStaggered,
 * rbRolls and rbGlances collections and counters, and the private Glancing fields. A Harmony patch
 * on Endurance.ReduceHit stays active from the endurance stage until the rune bulwark hit.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        /// <summary>
        /// The stages must run in this order: the Sharp Reply expectation reuses blockDamage from
        /// the bare-hand stage, and the rune bulwark stage reads the enduranceIn and enduranceOut
        /// values captured by the patch applied in the endurance stage.
        /// </summary>
        private static IEnumerator T927(Player p)
        {
            Clear(p);
            var shield = Give(p, "ShieldBronzeBuckler");
            p.EquipItem(shield, true);
            yield return new WaitForSecondsRealtime(0.4f);
            var fwd = Fwd(p);
            var side = Right(p);
            var ppos = p.transform.position;
            // The attacker stands 1.6 m ahead of the player. The neighbours stand 1.5 m to either
            // side of the attacker, which puts them inside the 4 m base stun radius. The far enemy
            // stands 7 m beyond the attacker, which puts it outside that radius unless the area
            // stats raise it.
            var aAt = ppos + fwd * 1.6f;
            var bAt = aAt + side * 1.5f;
            var cAt = aAt - side * 1.5f;
            var dAt = aAt + fwd * 7f;
            var gd = Spawn("Greydwarf", aAt, bAt, cAt, dAt);
            yield return new WaitForSecondsRealtime(ArenaFlat);
            Still(gd);
            Rows(Quiet(new Mod(Stat.ParryStunArea, 1f), Off(Stat.ParryThorns), Off(Stat.ParryDoubleThorns)));
            yield return new WaitForSecondsRealtime(0.4f);
            ArenaMove(p);
            yield return new WaitForSecondsRealtime(0.2f);
            var stunStats = Progress.Current.Stats;
            // The radius grows additively and multiplicatively with area. For example, AreaPct
            // 0.25 with a multiplier of 1 gives 4 × 1.25 × 1 = 5 m. The far enemy is only reached
            // once (1 + AreaPct) × multiplier reaches 1.75.
            var radius = 4f * (1f + stunStats.Get(Stat.AreaPct)) * stunStats.MulOf(Stat.AreaPct);
            var hp0 = gd.Select(c => c.GetHealth()).ToList();
            // The collection is cleared so that the staggered flags read below come only from this
            // parry.
            rbStaggered.Clear();
            p.SetHealth(p.GetMaxHealth());
            Take(p, gd[0], 10f, 2);
            // Take runs synchronously, so a parry event less than 0.05 s old can only have come
            // from that hit.
            var parried = Events.Since(Trigger.Parry) < 0.05f;
            var staggered = gd.Select(c => rbStaggered.Contains(c)).ToList();
            yield return new WaitForSecondsRealtime(0.5f);
            var drops = gd.Select((c, i) => hp0[i] - c.GetHealth()).ToList();
            Line("  t927 Stunning Answer: parry " + parried + ", radius " + F(radius) +
                 " m; staggered attacker/left/right/far(7 m) " +
                 string.Join("/", staggered) + "; health lost neighbours " + F(drops[1]) + "/" + F(drops[2]) +
                 ", far " + F(drops[3]) + ", attacker " + F(drops[0]) + " (expected parry True, staggered True/True/True/False, neighbours and far lose 0 - no thorns; attacker loses only own-tree thorns if any)");
            yield return Shot("t927-stun", 0.1f);
            yield return new WaitForSecondsRealtime(2.5f);
            Rows(Quiet(new Mod(Stat.Thorns, 20f) { Form = Form.Flat }, new Mod(Stat.ParryDoubleThorns, 1f), Off(Stat.ParryThorns), Off(Stat.ParryStunArea), Off(Stat.ShieldBlockThorns)));
            yield return new WaitForSecondsRealtime(0.4f);
            // The stats are reread after the new thorns mods settle, so that the window and
            // multiplier expectations below use Thorns = 20.
            stunStats = Progress.Current.Stats;
            ArenaMove(p);
            yield return new WaitForSecondsRealtime(ArenaBumpsMax);
            hp0 = gd.Select(c => c.GetHealth()).ToList();
            Take(p, gd[0], 10f, 1);
            var blockParry = Events.Since(Trigger.Parry) < 0.05f;
            yield return new WaitForSecondsRealtime(ArenaBumpsMax);
            // Each enemy's thorns damage is its health drop across the hit. The log reads index 0
            // as the attacker.
            var blockThorns = gd.Select((c, i) => hp0[i] - c.GetHealth()).ToList();
            yield return new WaitForSecondsRealtime(ArenaFlat);
            ArenaMove(p);
            yield return new WaitForSecondsRealtime(ArenaBumpsMax);
            hp0 = gd.Select(c => c.GetHealth()).ToList();
            Take(p, gd[0], 10f, 2);
            var parryParry = Events.Since(Trigger.Parry) < 0.05f;
            yield return new WaitForSecondsRealtime(ArenaBumpsMax);
            var parryThorns = gd.Select((c, i) => hp0[i] - c.GetHealth()).ToList();
            var share = Tunables.Of("thorns.riposte.share");
            var blockWindow = Combat.Thorns.WindowBase(stunStats, false);
            var parryWindow = Combat.Thorns.WindowBase(stunStats, true);
            // The ratio compares parry thorns with late-block thorns. The Mathf.Max floor of 0.01
            // keeps a zero block response from dividing by zero, and the same floor is applied to
            // the measured ratio in the log.
            var expectedRatio = Combat.Thorns.ResponseMultiplier(true, true, true, stunStats) * parryWindow / Mathf.Max(0.01f,
                Combat.Thorns.ResponseMultiplier(true, true, false, stunStats) * blockWindow);
            Line("  t927 Barbed Riposte (Thorns=20): thorns amount " + F(Combat.Thorns.Amount(stunStats)) +
                 "; late block (parry " + blockParry + ") attacker -" + F(blockThorns[0]) +
                 ", parry (parry " + parryParry + ") attacker -" + F(parryThorns[0]) +
                 ", ratio " + F(parryThorns[0] / Mathf.Max(0.01f, blockThorns[0])) + "; neighbours on parry -" +
                 F(parryThorns[1]) + "/-" + F(parryThorns[2]) + " (expected ratio " + F(expectedRatio) +
                 " = thorns.riposte.share " + F(share) + " x parry-window thorns " + F(parryWindow) + " / block-window thorns " + F(blockWindow) + ", neighbours 0)");
            yield return new WaitForSecondsRealtime(2.5f);
            p.UnequipAllItems();
            yield return new WaitForSecondsRealtime(0.4f);
            // When the player has no unarmed weapon this stays null, and the log prints "-" in
            // place of the timed block bonus.
            var barehands = p.m_unarmedWeapon != null ? p.m_unarmedWeapon.m_itemData : null;
            Rows(Quiet(Off(Stat.ParryStunArea), Off(Stat.ParryThorns)));
            yield return new WaitForSecondsRealtime(0.4f);
            ArenaMove(p);
            yield return new WaitForSecondsRealtime(ArenaBumpsMax);
            // The shield is emptied and god mode turned off so that the open 20-damage hit shows
            // up fully as a health loss. That loss, blockDamage, is the base of the glancing reply
            // expectation later.
            EnergyShield.Current = 0f;
            p.SetGodMode(false);
            p.SetHealth(p.GetMaxHealth());
            var hpAt = p.GetHealth();
            Take(p, gd[0], 20f, 0);
            var blockDamage = hpAt - p.GetHealth();
            p.SetHealth(p.GetMaxHealth());
            yield return new WaitForSecondsRealtime(2.5f);
            ArenaMove(p);
            yield return new WaitForSecondsRealtime(ArenaBumpsMax);
            Take(p, gd[0], 20f, 2);
            var bareParry = Events.Since(Trigger.Parry) < 0.05f;
            p.SetGodMode(true);
            p.SetHealth(p.GetMaxHealth());
            Line("  t927 bare hands parry (vanilla, unarmed timed bonus " +
                 (barehands != null ? F(barehands.m_shared.m_timedBlockBonus) : "-") +
                 "): parry " + bareParry + " (expected True)");
            yield return new WaitForSecondsRealtime(2.5f);
            var shield2 = Give(p, "ShieldBronzeBuckler");
            p.EquipItem(shield2, true);
            var blade = Give(p, "SwordIron");
            p.EquipItem(blade, true);
            yield return new WaitForSecondsRealtime(0.4f);
            var glancing = new[]
            {
                new Mod(Stat.GlancingChance, 1f),
                new Mod(Stat.MasteryGlancing1, 1f),
                new Mod(Stat.MasteryGlancing2, 1f),
                new Mod(Stat.EvasionRatingPct, -1f, true),
                Off(Stat.ParryStunArea),
                Off(Stat.ParryThorns)
            };
            Rows(glancing);
            yield return new WaitForSecondsRealtime(0.4f);
            ArenaMove(p);
            yield return new WaitForSecondsRealtime(ArenaBumpsMax);
            // Traverse reaches the static fields "stored" and "until" on Glancing. stored is
            // zeroed first so that the value read after the open hit comes from that hit alone.
            var fld = Traverse.Create(typeof(Glancing));
            fld.Field("stored").SetValue(0f);
            var hitStats = new List<string>();
            // Each hit's entry is the difference in the roll and glance counters across that one
            // Take call. The log expects one roll and glance on the open hit, none on the fully
            // blocked one, and one on the block-breaking 400 hit.
            var r0 = rbRolls;
            var g0 = rbGlances;
            Take(p, gd[0], 20f, 0);
            hitStats.Add("open hit " + (rbRolls - r0) + "/" + (rbGlances - g0));
            var gStored = fld.Field("stored").GetValue<float>();
            // For example, with blockDamage 20, a cut of 0.5 and a reply share of 0.5, the
            // expected stored reply is 20 × 0.5 × 0.5 = 5.
            var gExpected = blockDamage * Glancing.Cut(Progress.Current.Stats) * Tunables.Of("glancing.reply-share");
            r0 = rbRolls;
            g0 = rbGlances;
            Take(p, gd[0], 1f, 1);
            hitStats.Add("fully blocked hit " + (rbRolls - r0) + "/" + (rbGlances - g0));
            p.SetHealth(p.GetMaxHealth());
            r0 = rbRolls;
            g0 = rbGlances;
            Take(p, gd[0], 400f, 1);
            hitStats.Add("block broken through (Edge) " + (rbRolls - r0) + "/" + (rbGlances - g0));
            p.SetHealth(p.GetMaxHealth());
            Line("  t927 glancing one check per hit (GlancingChance=1, Edge of the Block): rolls/glances " + string.Join(AgComma, hitStats) + " (expected 1/1, 0/0, 1/1)");
            var spent = 0f;
            // The loop waits in 0.1 s steps, up to about 4 s, for the player to finish staggering
            // or attacking. It exits as soon as both are false, so the swing below can start.
            while (spent < 4f && (p.IsStaggering() || p.InAttack()))
            {
                yield return new WaitForSecondsRealtime(0.1f);
                spent += 0.1f;
            }
            // Stagger built up by the three hits is dropped so that it cannot stagger the player
            // during the reply swing.
            p.m_staggerDamage = 0f;
            ArenaMove(p);
            Look(p, gd[0]);
            yield return new WaitForSecondsRealtime(0.1f);
            // The measured stored value is written back, and until is set 3 s ahead, so the reply
            // is still pending when the primary swing lands. The log then expects stored to read 0
            // once the swing has spent it.
            fld.Field("stored").SetValue(gStored);
            fld.Field("until").SetValue(Time.time + 3f);
            var gHpL = gd[0].GetHealth();
            yield return Go(p, gd[0], false, 4f, true);
            var gStarted = Started();
            yield return Done(p, 4f);
            Line("  t927 Sharp Reply: stored after the glancing hit " + F(gStored) + " (expected " + F(gExpected) + " = " + F(blockDamage) + " x cut " + F(Glancing.Cut(Progress.Current.Stats)) + " x glancing.reply-share); after a primary swing (started " + gStarted + ", target -" + F(gHpL - gd[0].GetHealth()) + "): stored " + F(fld.Field("stored").GetValue<float>()) + " (expected 0 - spent)");
            yield return new WaitForSecondsRealtime(2.5f);
            // The list repeats the mastery and evasion entries and ends with
            // Off(Stat.MasteryGlancing1). This is the case the log calls a broken block without
            // Edge of the Block, and it expects no roll.
            Rows(new[] { glancing[1], glancing[2], glancing[3], glancing[4], glancing[5], new Mod(Stat.GlancingChance, 1f), Off(Stat.MasteryGlancing1) });
            yield return new WaitForSecondsRealtime(0.4f);
            ArenaMove(p);
            yield return new WaitForSecondsRealtime(ArenaBumpsMax);
            var r1 = rbRolls;
            var g1 = rbGlances;
            Take(p, gd[0], 400f, 1);
            p.SetHealth(p.GetMaxHealth());
            Line("  t927 glancing behind a broken block without Edge of the Block: rolls " + (rbRolls - r1) + " (expected 0)");
            yield return new WaitForSecondsRealtime(2.5f);
            p.UnequipAllItems();
            yield return new WaitForSecondsRealtime(ArenaBumpsMax);
            // The extra 400 max health lets the player be set to 300 hp and above for the
            // threshold checks. thorTake is the landed damage of a 20 blow at 300 hp before any
            // endurance mods apply.
            var heavy = new Mod(Stat.MaxHealthFlat, 400f);
            Rows(Quiet(heavy));
            yield return new WaitForSecondsRealtime(0.6f);
            ArenaMove(p);
            yield return new WaitForSecondsRealtime(ArenaBumpsMax);
            var thorTake = HitAt(300f, 20f);
            Rows(Quiet(heavy, new Mod(Stat.SteadfastReductionPct, ArenaBumpsMax), new Mod(Stat.SteadfastThresholdFlat, 100f)));
            yield return new WaitForSecondsRealtime(0.6f);
            stunStats = Progress.Current.Stats;
            var sRed = Endurance.Reduction(stunStats);
            var sThr = Endurance.Threshold(stunStats);
            // The prefix and postfix record the hit value going into and out of
            // Endurance.ReduceHit. Only the patch with this id is removed later, by UnpatchSelf
            // after the rune bulwark hit.
            var fix = new Harmony("pov.selftest.t927.endurance");
            var target = AccessTools.Method(typeof(Endurance), "ReduceHit");
            fix.Patch(target, new HarmonyMethod(typeof(SelfTest), nameof(EnduranceIn)),
                new HarmonyMethod(typeof(SelfTest), nameof(EnduranceOut)));
            Line("  t927 endurance threshold: threshold " + F(sThr) + " (expected 100), reduction " + F(sRed) +
                 " (expected 0.26 = base " + F(Tunables.Of("endurance.base")) + " x 1.3); blow 20 lands for " + F(thorTake) + " without; " +
                 HitAtLine(95f) + "; " + HitAtLine(110f) + "; " + HitAtLine(300f));
            // The same 95 hp hit runs twice, first without SteadfastStaggerGuard and then with it.
            // Stagger damage is zeroed before and after each hit, so each entry holds only that
            // hit's build-up.
            var bursts = new List<float>();
            foreach (var guarded in new[] { false, true })
            {
                Rows(Quiet(heavy, new Mod(Stat.SteadfastReductionPct, ArenaBumpsMax), new Mod(Stat.SteadfastThresholdFlat, 100f), guarded ? new Mod(Stat.SteadfastStaggerGuard, 1f) : Off(Stat.SteadfastStaggerGuard)));
                yield return new WaitForSecondsRealtime(0.5f);
                p.m_staggerDamage = 0f;
                HitAt(95f, 20f);
                bursts.Add(p.m_staggerDamage);
                p.m_staggerDamage = 0f;
            }

            // The expected ratio is 1 - reduction. For example, with a reduction of 0.26 the
            // guarded build-up should be 0.74 of the unguarded one.
            Line("  t927 Unshaken: stagger build-up at 95 hp without " + F(bursts[0]) + ", with " + F(bursts[1]) +
                 ", ratio " + F(bursts[1] / Mathf.Max(0.001f, bursts[0])) + " (expected " + F(1f - sRed) + ")");
            // With SteadfastRuneThreshold and 100 flat shield, endurance is checked in two states.
            // At 50 hp with a full shield, the log expects it to be active only when the shield
            // max is below 100. At 300 hp with 50 shield, it expects it to be active.
            Rows(Quiet(heavy, new Mod(Stat.SteadfastReductionPct, ArenaBumpsMax), new Mod(Stat.SteadfastThresholdFlat, 100f), new Mod(Stat.SteadfastRuneThreshold, 1f), new Mod(Stat.ShieldFlat, 100f) { Form = Form.Flat }));
            yield return new WaitForSecondsRealtime(0.6f);
            stunStats = Progress.Current.Stats;
            var u = EnergyShield.Max;
            p.SetHealth(50f);
            EnergyShield.Current = u;
            var flatOn = Endurance.Active(p, stunStats);
            p.SetHealth(300f);
            EnergyShield.Current = 50f;
            var fractionOn = Endurance.Active(p, stunStats);
            p.SetGodMode(false);
            var e0 = EnergyShield.Current;
            var h0 = p.GetHealth();
            // The -1 markers remain if ReduceHit is never reached. In that case the enduranceIn >
            // 0 test reports FAIL.
            enduranceIn = enduranceOut = -1f;
            Take(p, gd[0], 20f, 0);
            fix.UnpatchSelf();
            // For example, with enduranceIn 20 and a reduction of 0.26, the expected output is 20
            // × 0.74 = 14.8.
            var rEx = enduranceIn * (1f - sRed);
            var shLost = e0 - EnergyShield.Current;
            var hpLost = h0 - p.GetHealth();
            p.SetGodMode(true);
            p.SetHealth(p.GetMaxHealth());
            // PASS needs three things: the patch must have seen a positive input, the output must
            // be within 0.01 of rEx, and health must have lost less than 0.01, meaning the shield
            // absorbed the reduced blow.
            Line("  t927 Rune Bulwark (ShieldFlat=100, shield max " + F(u) + "): active at 50 hp with a full shield " + flatOn +
                 " (expected " + (u < 100f) + "), at 300 hp with 50 shield " + fractionOn +
                 " (expected True); blow 20 at 300 hp / 50 shield: endurance " + F(enduranceIn) + " -> " + F(enduranceOut) +
                 " (expected " + F(rEx) + AgComma + (enduranceIn > 0f && Mathf.Abs(enduranceOut - rEx) < 0.01f && hpLost < 0.01f ? "PASS" : "FAIL") + "), shield -" + F(shLost) + ", health -" + F(hpLost) + " (expected 0)");
            // The enemies are removed, and Rows is called with no mods after the last stage that
            // applied them.
            Gone(gd);
            Rows();

            // Puts the player back on the arena spot and the greydwarfs on theirs, facing the
            // attacker, so every stage starts from the distances set at spawn.
            void ArenaMove(Player who)
            {
                Move(who, ppos);
                var spots = new[] { aAt, bAt, cAt, dAt };
                for (int i = 0; i < gd.Count && i < spots.Length; i++)
                    Put(gd[i], spots[i], who);
                Look(who, gd[0]);
            }

            // The health lost to an unblocked blow taken at the given health, god mode off for
            // the hit only.
            float HitAt(float hp, float blow)
            {
                bool god = p.InGodMode();
                p.SetHealth(hp);
                p.SetGodMode(false);
                Take(p, gd[0], blow, 0);
                float lost = hp - p.GetHealth();
                p.SetGodMode(god);
                p.SetHealth(p.GetMaxHealth());
                return lost;
            }

            // Only the part of the open blow that takes health below the threshold is reduced.
            string HitAtLine(float hp)
            {
                float expected = thorTake - Mathf.Clamp(thorTake - (hp - sThr), 0f, thorTake) * sRed;
                return "at " + F(hp) + " hp " + F(HitAt(hp, 20f)) + " (expected " + F(expected) + ")";
            }
        }
    }
}
