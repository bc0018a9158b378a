/*
 * A coroutine that runs a series of in-game combat checks one after another on the given player,
 * each time spawning, hitting or equipping something, waiting game time with W, and passing a
 * condition and a report to Check, which records it in one shared Tally. Every spawned object goes
 * into one list that is destroyed at the end, and Rows and Clear are called between sections so
 * one section's mods and items do not carry into the next. ErrStart at the start is paired with
 * ErrStop on the last line, which reports the errors collected in between.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        private static IEnumerator CombatRun(Player p)
        {
            SelfTest.ErrStart();
            // Collects every Check result; its bad count decides the OK or problem line at the
            // end.
            Tally ag = new Tally();
            Clear(p);
            Rows();
            // God mode keeps the player alive next to the boss and the Greyling.
            p.SetGodMode(true);
            yield return W(0.3f);
            // Every spawn below is placed along this forward direction and turned to face the
            // player with -fw.
            Vector3 fw = Fw(p);
            // Everything spawned here is destroyed in the cleanup loop near the end, so each spawn
            // must be added.
            var vlist = new List<GameObject>();

            // t1464 / t1455: the buildable dummy's last-hit and run counters, and the hammer's removal hit
            GameObject vd2 = ZNetScene.instance.GetPrefab("piece_TrainingDummy");
            if (vd2 != null)
            {
                Vector3 v = p.transform.position + fw * 3f;
                // Puts the dummy on the ground height when one is found, and otherwise keeps the
                // player's own height.
                if (ZoneSystem.instance.GetSolidHeight(v, out float vg, 1000)) { v.y = vg; }
                var vo = UnityEngine.Object.Instantiate(vd2, v, Quaternion.LookRotation(-fw));
                vlist.Add(vo);
                yield return W(0.8f);
                Character vc2 = vo.GetComponentInChildren<Character>();
                Dummy dm = vc2 != null ? vc2.GetComponent<Dummy>() : null;
                if (vc2 == null || dm == null)
                {
                    Check(false, "t1464 the buildable dummy has no Dummy component", ref ag);
                }
                else
                {
                    // Each hit deals twice the dummy's maximum health, so with 100 health three
                    // hits of 200 must show a last hit above 100 and a run total above 250 while
                    // health stays at or above 25.
                    float hp = vc2.GetMaxHealth(), dmg = hp * 2f;
                    for (int i = 0; i < 3; i++)
                    {
                        var hit = new HitData();
                        hit.m_damage.m_blunt = dmg;
                        hit.m_point = vc2.GetCenterPoint();
                        hit.m_dir = fw;
                        vc2.Damage(hit);
                        yield return W(0.4f);
                    }
                    float last = dm.ShownLast, tot = dm.ShownTotal, sp = dm.ShownSpan, hLeft = vc2.GetHealth();
                    Check(last > hp && tot > hp * 2.5f && hLeft >= hp * 0.25f, string.Format("t1464 three hits of {0:0} on a dummy of {1:0} health: last hit {2:0}, run total {3:0} in {4:0.0} s, 5 s rate {5:0}/s, health now {6:0} (expected last > {7:0}, total > {8:0}, health kept above a quarter)",
                        dmg, hp, last, tot, sp, dm.Dps5(), hLeft, hp, hp * 2.5f), ref ag);
                    // no hit for another 5 s: a new run starts
                    yield return W(5f);
                    // Five seconds without a hit must end the run, so its total reads 0 again.
                    Check(dm.ShownTotal == 0f, string.Format("t1464 after {0:0} s without hits the run total is {1:0} (expected 0, a new run starts)", 5f, dm.ShownTotal), ref ag);
                    // A hit of 1e10 with no attacker set, which must remove the dummy rather than
                    // leave it with health.
                    vc2.Damage(new HitData(1e10f));
                    yield return W(3f);
                    // Any one of the three counts as gone: the object destroyed, the character
                    // destroyed, or the character dead.
                    bool gone = vo == null || vc2 == null || vc2.IsDead();
                    Check(gone, string.Format("t1455 the hammer's removal hit (1e10, no attacker) on the dummy: gone {0} after 3 s (expected True, no health back)", gone), ref ag);
                }
            }
            else { Line("  t1464/t1455: SKIP, no piece_TrainingDummy in this game"); }

            // t1459 / t1466: Eikthyr's root immunity and the Forsaken power
            Character boss = RcSpawn("Eikthyr", p.transform.position + fw * 8f, -fw), mob = RcSpawn("Greyling", p.transform.position + fw * 5f + UnityEngine.Vector3.Cross(UnityEngine.Vector3.up, fw) * 3f, -fw);
            // Both creatures are listed for cleanup even though the references are cleared further
            // down.
            if (boss != null) { vlist.Add(boss.gameObject); }
            if (mob != null) { vlist.Add(mob.gameObject); }
            // The AI is switched off on both creatures, so it does not drive them while their
            // roots are measured.
            foreach (Character c in new[] { boss, mob }) { MonsterAI ai = c != null ? c.GetComponent<MonsterAI>() : null; if (ai != null) { ai.enabled = false; } }
            yield return W(0.6f);
            // The rest of the root section runs only on a real boss.
            if (boss == null || !boss.IsBoss()) { Check(false, "t1459 no Eikthyr boss to test on", ref ag); }
            else
            {
                boss.GetSEMan();
                Immobilize.Apply(boss, p, 2f);
                yield return W(0.4f);
                bool m1459 = IsImmobile(boss);
                float m1459a = EffectLeft(boss);
                Immobilize.Apply(boss, p, 2f);
                yield return W(0.3f);
                float m1459b = EffectLeft(boss);
                // A second root while the first is still running must not raise the time left.
                Check(m1459 && m1459b <= m1459a, string.Format("t1459 Eikthyr rooted {0} for {1:0.0} s; a second root while rooted leaves {2:0.0} s (expected not lengthened)", m1459, m1459a, m1459b), ref ag);
                yield return W(2f); // the 2 s root ends
                // By now the first 2 s root has ended, so the boss must be free.
                bool m1459c = !IsImmobile(boss);
                Immobilize.Apply(boss, p, 2f);
                yield return W(0.4f);
                // A root right after the first one ends must be refused because of the boss's
                // immunity.
                bool m1459d = !IsImmobile(boss);
                // The wait runs from now to the immunity end, clamped at 0, plus 0.4 s; with the
                // immunity ending 1.5 s from now the wait is 1.9 s.
                float m1459e = Mathf.Max(0f, (float)(Immobilize.ImmuneUntil(boss) - ZNet.instance.GetTimeSeconds())) + 0.4f; //  give the immunity a little longer to end before waiting past it
                yield return W(m1459e);
                Immobilize.Apply(boss, p, 2f);
                yield return W(0.4f);
                bool m1459g = IsImmobile(boss);
                Check(m1459c && m1459d && m1459g, string.Format("t1459 after the root ends: free {0}, a root right after refused {1}, again after the immunity ({2:0.0} s) {3} (expected True, True, True)",
                    m1459c, m1459d, m1459e, m1459g), ref ag);
                // The boss factor must equal one minus the boss-resist setting to within 0.001 and
                // stay below 1; a resist of 0.6 gives 40% of the chance.
                Check(Mathf.Abs(Immobilize.BossChanceFactor - (1f - Tunables.Of("immobilize.boss-resist"))) < 1e-3f && Immobilize.BossChanceFactor < 1f, string.Format("t1459 bosses keep {0:0}% of the immobilize chance (setting immobilize.boss-resist {1:0.##}), immunity {2:0.#} s", Immobilize.BossChanceFactor * 100f, Tunables.Of("immobilize.boss-resist"), Tunables.Of("immobilize.boss-immunity")), ref ag);
                // An ordinary creature rooted for 2 s and then for 4 s must show more time left,
                // unlike the boss.
                if (mob != null) { Immobilize.Apply(mob, p, 2f); yield return W(0.3f); float m1459h = EffectLeft(mob); Immobilize.Apply(mob, p, 4f); yield return W(0.3f); float m1459i0 = EffectLeft(mob); Check((m1459i0 > m1459h), string.Format("t1459 an ordinary creature is still lengthened by a second root: {0:0.0} -> {1:0.0} s", m1459h, m1459i0), ref ag); }
            }
            boss = null; mob = null;

            // The power is set and its cooldown zeroed, so StartGuardianPower is not blocked by an
            // earlier use.
            p.SetGuardianPower("GP_Eikthyr");
            p.m_guardianPowerCooldown = 0f;
            bool m1466;
            // The status effect for the power comes from the HUD query; the 3 s check below looks
            // for it on the player.
            p.GetGuardianPowerHUD(out StatusEffect m1466e, out float m1466b);
            // The key text is only reported, with "?" when there is no input system.
            string m1466c = ZInput.instance != null ? ZInput.instance.GetBoundKeyString("GP", false) : "?";
            yield return W(0.5f);
            m1466 = p.StartGuardianPower();
            yield return W(3f);
            bool m1466d = m1466e != null && p.GetSEMan().HaveStatusEffect(m1466e.NameHash());
            Check(m1466e != null && m1466 && m1466d, string.Format("t1466 Forsaken power: set {0}, key {1}, started {2}, its status on the player {3}, cooldown now {4:0} s (expected set, True, True)",
                m1466e != null ? m1466e.name : AgNone, m1466c, m1466, m1466d, p.m_guardianPowerCooldown), ref ag);
            // The power's status effect and cooldown are reset, so later sections start clean.
            if (m1466e != null) { p.GetSEMan().RemoveStatusEffect(m1466e.NameHash(), true); }
            p.m_guardianPowerCooldown = 0f; m1466e = null; m1466c = null;
            Clear(p); Rows(); yield return W(0.3f);

            // t1251: 50% of the bronze helmet's armour to rune shield, then with +50% rune shield on top
            ItemDrop.ItemData greaves = SelfTest.Give(p, "HelmetBronze");
            if (greaves != null) { p.EquipItem(greaves, true); }
            yield return W(0.5f);
            // Shield before any conversion, the baseline the gains below are measured from.
            float m1251 = EnergyShield.Max;
            Mod m1251d = new Mod(Stat.EquipmentDefenceConversionPct, 0.5f, false) { Overs = new[] { Subject.FromItemArmour, Subject.ToItemRuneShield, Subject.EquipUpperArmour } };
            Rows(m1251d); yield return W(0.5f);
            // Each time the rows change, the defences are invalidated before EnergyShield.Max is
            // read.
            EquipmentDefences.Invalidate();
            float m1251a = EnergyShield.Max;
            Rows(new Mod(Stat.ShieldPct, 0.5f, false) { Form = Form.Inc }); yield return W(0.5f);
            EquipmentDefences.Invalidate();
            float m1251b = EnergyShield.Max;
            Rows(m1251d, new Mod(Stat.ShieldPct, 0.5f, false) { Form = Form.Inc }); yield return W(0.5f);
            EquipmentDefences.Invalidate();
            float m1251c = EnergyShield.Max;
            // The conversion gain without the bonus and with it; a gain of 10 must become 15,
            // within 0.05 plus 10 times LumClipMax.
            float m1251i = m1251a - m1251, m1251j = m1251c - m1251b;
            Check(m1251i > 0 && Mathf.Abs(m1251j - m1251i * 1.5f) < 0.05f + m1251i * LumClipMax, string.Format("t1251 bronze helmet, 50% of its armour to rune shield: +{0:0.##} shield; with +50% rune shield +{1:0.##} (expected x1.5 = {2:0.##})", m1251i, m1251j, m1251i * 1.5f), ref ag);
            // Clears the rows, takes off the helmet and drops the references before the next
            // section.
            Rows(); if (greaves != null) { p.UnequipItem(greaves, true); } greaves = null; m1251d = default(Mod);
            Clear(p);
            Rows(); yield return W(0.3f);

            // t1450: a thorns-per-armour affix written onto the iron greaves
            ItemDrop.ItemData legs = SelfTest.Give(p, "ArmorIronLegs");
            ItemDrop.ItemData chest = SelfTest.Give(p, "ArmorIronChest");
            if (chest != null) { p.EquipItem(chest, true); }
            if (legs != null) { p.EquipItem(legs, true); }
            yield return W(0.5f);
            StatSet def = Progress.Current.Stats;
            // Thorns with the iron chest and legs worn, before the affix is written.
            float m1450 = Combat.Thorns.Amount(def);
            if (legs == null) { Check(false, "t1450 no iron greaves", ref ag); }
            else
            {
                // Writes one prefix affix onto the legs whose single raw mod is Thorns at 0.055.
                new PassiveTree.Loot.GearEnvelope { Guid = "c1021", ItemLevel = 60, Affixes = { new PassiveTree.Loot.GearEnvelope.Affix { Def = "tree.thorns-armour.c", Tier = "T6",
                    Place = PassiveTree.Loot.LootCatalog.Place.Prefix, Target = PassiveTree.Loot.LootCatalog.Target.Character,
                    Mods = { new PassiveTree.Loot.GearEnvelope.RawMod { Stat = (int)Stat.Thorns, Form = 0, Value = 0.055f, Rolled = 0.055f } } } } }
                    .Write(legs);
                ItemAffixes.Invalidate(legs);
                // The affix cache is invalidated and the legs are taken off and put on again, so
                // the new affix counts in the stats read after the wait.
                p.UnequipItem(legs, true); yield return W(0.2f); p.EquipItem(legs, true); yield return W(0.8f);
                def = Progress.Current.Stats;
                float m1450b = p.GetBodyArmor(), m1450c = Combat.Thorns.Amount(def);
                // The first mod of the first affix is read back for the report, or a default Mod
                // when the legs carry no affix.
                var m1450d = PassiveTree.Loot.GearEnvelope.Of(legs).Affixes.Count > 0 ? PassiveTree.Loot.GearEnvelope.Of(legs).Affixes[0].ModAt(0) : default(Mod);
                string m1450e = StatText.DescribeMod(m1450d);
                // The expected gain is 0.055 thorns per point of body armour, so armour 40 gives
                // +2.2.
                float m1450f = 0.055f * m1450b;
                Check(m1450b > 0 && Mathf.Abs((m1450c) - m1450 - (m1450f)) < 0.05f + (m1450f) * LumClipMax,
                    string.Format("t1450 «{0}» on iron greaves, armour {1:0.#}: thorns {2:0.##} -> {3:0.##} (+{4:0.##}, expected +{5:0.##}; row per {6:0.##}, source {7})", m1450e, m1450b, m1450, m1450c, m1450c - m1450, m1450f, m1450d.Per, m1450d.From), ref ag);
            }
            Clear(p); legs = null;
            //  the built dummy, Eikthyr and the Greyling
            foreach (GameObject o in vlist) { if (o != null) { var net = o.GetComponent<ZNetView>(); if (net != null && net.IsValid()) { net.ClaimOwnership(); ZNetScene.instance.Destroy(o); } else { UnityEngine.Object.Destroy(o); } } }
            Clear(p); Rows();
            // Prints OK only when no Check failed, otherwise the count of failures.
            Line("  combat1021: " + (ag.bad == 0 ? "OK" : ag.bad.ToString() + " problem(s)"));
            Line("  errors: " + SelfTest.ErrStop());
        }
    }
}
