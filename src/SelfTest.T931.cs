/*
 * Runs nine in-game checks of ailment-related notables one after another against the player and a
 * few spawned Greydwarfs, and logs each check as measured numbers beside an expected figure built
 * from Tunables. The enemies are spawned once and then moved between tests with PutAt, so each
 * test depends on where earlier ones left them. g1 and g5 are killed on purpose, which is why g5
 * is spawned only after the first test. Rows is called before most tests to set the active
 * modifiers, and the yields between setup and measurement give the game frames to apply them.
 * Shared state lives in a T931Scene instance and in static fields such as dRun, dHits, dArmourOn
 * and dArmour.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        /// <summary>
        /// Runs as a coroutine, so execution pauses at every yield and the order of steps below is
        /// also their order in time.
        /// </summary>
        static IEnumerator T931(Player p)
        {
            // scene holds the enemies and positions that T931Scene's IsBurning, BurnLabel,
            // IsBleeding, BleedLabel and HitsG4 read, so its fields must be set before those are
            // used in the LINQ queries.
            var scene = new T931Scene();
            Clear(p);
            // The ignite and bleed masteries are set before any enemy exists.
            Rows(new Mod(Stat.MasteryIgnite1, 1), new Mod(Stat.MasteryIgnite2, 1), new Mod(Stat.MasteryBleed1, 1));
            var blade = Give(p, "SwordIron");
            // If Give returns null the sword is not equipped, and the Cleaving Breach line then
            // prints 0 for its slash and blunt.
            if (blade != null)
                p.EquipItem(blade, true);
            var oil = Give(p, "PT_OilFire");

            yield return W(0.5f);
            // The forward and right directions are sampled once here, so every offset below is
            // relative to the facing at this moment even after later Look calls turn the player.
            scene.fwd = Fw(p);
            var right = Rt(p);
            scene.at0 = p.transform.position;
            scene.g1 = Mob(p, "Greydwarf", scene.at0 + scene.fwd * 3f);
            var g2 = Mob(p, "Greydwarf", scene.at0 + scene.fwd * 3f + right * 2.5f);
            // g3 sits 9 m to one side and g4 sits GbClear to the other, so only g2 (later moved to
            // 1.3 m) should be close enough to catch the spread; the log expects the farther ones
            // at 0.
            var g3 = Mob(p, "Greydwarf", scene.at0 + scene.fwd * 3f - right * 9f);
            scene.g4 = Mob(p, "Greydwarf", scene.at0 + scene.fwd * 3f + right * GbClear);
            var mobs = new List<Character>{scene.g1, g2, g3, scene.g4};
            Tough(mobs);
            yield return W(ArenaFlat);

            // ---- test 1: Ash to Ash. The enemy dies while burning; the spread reads what remains
            Hold(mobs);
            AilmentOps.Give(scene.g1, AilmentGauges.Kind.Ignite, 300f, p);
            yield return W(ArenaBumpsMax);
            var ig1 = scene.g1.GetSEMan().GetStatusEffect(SEMan.s_statusEffectBurning) as SE_Burning;
            // Read after the wait, so this is the burning left at death and the base of the
            // expected spread, e.g. 200 left with a spread share of 0.5 expects about 100 on g2.
            float amt1 = Ailments.FireLeft(ig1);
            PutAt(g2, scene.g1.transform.position + right * 1.3f);
            // Syncs physics so that queries made during g1's death see g2 at its new spot in the
            // same frame.
            Physics.SyncTransforms();
            // g21 is g2's burning before the kill, so the spread shows as the step from g21 to
            // g23.
            float g21 = Ailments.FireLeft(g2.GetSEMan().GetStatusEffect(SEMan.s_statusEffectBurning) as SE_Burning);
            // Reset to "-" so a death path that never writes LastDeath shows "-" instead of a
            // stale value.
            AilmentOps.LastDeath = "-";
            var hit1 = new HitData { m_point = scene.g1.GetCenterPoint(), m_hitType = HitData.HitType.PlayerHit };
            // 99999 blunt makes the kill a single hit whatever Tough did to g1.
            hit1.m_damage.m_blunt = 99999f;
            hit1.SetAttacker(p);
            scene.g1.Damage(hit1);
            yield return W(0.4f);
            float g23 = Ailments.FireLeft(g2.GetSEMan().GetStatusEffect(SEMan.s_statusEffectBurning) as SE_Burning);
            var n931 = (Character.GetAllCharacters().Where(scene.IsBurning).Select(scene.BurnLabel)).ToArray();
            Line("  t931 Ash to Ash: dead " + (scene.g1 == null || scene.g1.IsDead()) + ", at death [" + AilmentOps.LastDeath + "], burning now [" + string.Join(AgComma, n931) + "]; dead enemy had " + F(amt1, "0.#") + " burning left; nearest enemy (1.3 m) burning " + F(g21, "0.#") + " -> " + F(g23, "0.#") + ", farther ones " + F(Ailments.FireLeft(g3.GetSEMan().GetStatusEffect(SEMan.s_statusEffectBurning) as SE_Burning), "0.#") + "/" + F(Ailments.FireLeft(scene.g4.GetSEMan().GetStatusEffect(SEMan.s_statusEffectBurning) as SE_Burning), "0.#") + " (expected nearest ~" + F(amt1 * Tunables.Of("ignite.spread-share"), "0.#") + " = " + F(Tunables.Of("ignite.spread-share") * 100f, "0") + "% of what was left, farther ones 0)");
            // g5 is spawned where g1 stood to be the bleed source, since g1 is now dead.
            scene.g5 = Mob(p, "Greydwarf", scene.at0 + scene.fwd * 3f);
            Tough(new List<Character> { scene.g5 });
            yield return W(1f);

            // ---- test 2: Wound Transfer. The bleed crosses on a primary-attack kill
            Hold(new List<Character> { scene.g5 });
            PutAt(scene.g5, scene.at0 + scene.fwd * 3f);
            PutAt(g2, scene.at0 + scene.fwd * 3f + right * 1.3f);
            Physics.SyncTransforms();
            // g2's wound is closed first so any bleed it shows afterwards can only have come from
            // the transfer.
            Combat.CloseWound(g2);
            Combat.GiveWound(scene.g5, 200f, p);
            float wound5 = Combat.WoundLeft(scene.g5);
            var kill = new HitData { m_point = scene.g5.GetCenterPoint(), m_hitType = HitData.HitType.PlayerHit };
            kill.m_damage.m_blunt = 99999f;
            kill.SetAttacker(p);
            // Flag 1 is set on the killing hit because the expected value assumes a primary-attack
            // kill; dyingFlags reads it back from m_lastHit to show it was carried.
            HitFlags.Set(kill, 1);
            scene.g5.Damage(kill);
            // Read before yielding, while g5 still exists; a null g5 passes null to HitFlags.Of.
            int dyingFlags = HitFlags.Of(scene.g5 != null ? scene.g5.m_lastHit : null);
            yield return W(0.4f);
            var n934 = (Character.GetAllCharacters().Where(scene.IsBleeding).Select(scene.BleedLabel)).ToArray();
            Line("  t931 Wound Transfer: dead " + (scene.g5 == null || scene.g5.IsDead()) + ", killing-hit flags " + dyingFlags + ", dead enemy had " + F(wound5, "0.#") + " bleeding left; nearest enemy (1.3 m) now bleeds " + F(Combat.WoundLeft(g2), "0.#") + ", bleeding now [" + string.Join(AgComma, n934) + "] (expected ~" + F(wound5 * Tunables.Of("bleed.transplant-share"), "0.#") + ", a primary-attack kill)");
            Combat.CloseWound(g2);

            // ---- test 3: Flare. A 400 ignite on the enemy, then a primary and an alternate attack;
            // the alternate should take part of the burning at once
            var log3 = new List<string>();
            // The first pass uses the primary attack and the second the alternate, with identical
            // setup so the two results can be compared.
            foreach (bool alt in new[] { false, true })
            {
                PutAt(g2, scene.at0 + scene.fwd * 1.6f);
                Look(p, g2.transform.position);
                ((Character)p).GetSEMan().RemoveStatusEffect(SEMan.s_statusEffectBurning, true);
                // Each pass gives g2 a fresh 400 ignite, and before is read 0.2 s later as the
                // baseline for that pass.
                AilmentOps.Give(g2, AilmentGauges.Kind.Ignite, 400f, p);
                yield return W(0.2f);
                float before = Ailments.FireLeft(g2.GetSEMan().GetStatusEffect(SEMan.s_statusEffectBurning) as SE_Burning);
                yield return Go(p, g2, alt, 4f, true);
                // Started shows whether the attack actually began; a pass that never started
                // explains an unchanged burning.
                string st3 = Started();
                yield return Done(p, 4f);
                float after = Ailments.FireLeft(g2.GetSEMan().GetStatusEffect(SEMan.s_statusEffectBurning) as SE_Burning);
                log3.Add((alt ? "alternate" : "primary") + " (started " + st3 + "): burning " + F(before, "0") + " -> " + F(after, "0"));
                yield return W(0.5f);
            }
            Line("  t931 Flare: " + string.Join("; ", log3) + " (expected the alternate hit removes ~" + F(Tunables.Of("ignite.flash-share") * 100f, "0") + "% of the burning at once, the primary only the ticks)");

            // ---- test 4: Ember Trail. You burn, then run; what is measured is the ground patches
            // the running leaves and how much of your burning they spend
            Rows(new Mod(Stat.MasteryFire1, 1));
            yield return W(ArenaBumpsMax);
            // The player gets 300 ignite with no attacker, and this burning is what the ground
            // patches should spend.
            AilmentOps.Give(p, AilmentGauges.Kind.Ignite, 300f, null);
            yield return W(0.2f);
            var pools = Pools();
            // -1 marks a missing pool list so it can be told apart from zero patches.
            var pools1 = pools != null ? pools.Count : -1;
            var burn0 = Ailments.FireLeft(((Character)p).GetSEMan().GetStatusEffect(SEMan.s_statusEffectBurning) as SE_Burning);
            var pos0 = p.transform.position;
            // dRun stays true only for the length of the running loop and is set back to false
            // right after it.
            dRun = true;
            bool ran = false; float run = 0f;
            while (run < 2.2f)
            {
                ((Character)p).AddStamina(999f);
                if (((Character)p).IsRunning()) ran = true;
                yield return null;
                // deltaTime is added after the yield, so the loop ends on the first frame where
                // the total reaches 2.2 s.
                run += Time.deltaTime;
            }
            dRun = false;
            var pools2 = pools != null ? pools.Count : -1;
            var burn1 = Ailments.FireLeft(((Character)p).GetSEMan().GetStatusEffect(SEMan.s_statusEffectBurning) as SE_Burning);
            // Expected patch count is 2.2 divided by the interval, e.g. an interval of 0.5 gives
            // 4.4, printed as 4.
            Line("  t931 Ember Trail: ran " + ran + " " + F(Vector3.Distance(pos0, p.transform.position), "0.0") + " m, ground patches " + pools1 + " -> " + pools2 + ", your burning " + F(burn0, "0") + " -> " + F(burn1, "0") + " (expected ~" + F(2.2f / Tunables.Of("ember.interval"), "0") + " patches, each spending " + F(Tunables.Of("ember.share") * 100f, "0") + "% of the burning)");
            Move(p, scene.at0);
            yield return W(0.5f);

            // ---- test 5: Wound to the Ground. Cleansing your bleed leaves a bleeding area that
            // hurts the enemy standing on it
            Rows(new Mod(Stat.MasteryBleed2, 1));
            // Seven other status effects are removed so the bleed is the only ailment left when
            // Cleanse.RemoveOne runs.
            foreach (int eff in new[] { SEMan.s_statusEffectBurning, SEMan.s_statusEffectPoison, SEMan.s_statusEffectFrost, SEMan.s_statusEffectLightning, SEMan.s_statusEffectWet, SEMan.s_statusEffectSmoked, SEMan.s_statusEffectTared })
                ((Character)p).GetSEMan().RemoveStatusEffect(eff, true);
            yield return W(0.5f);
            // g3 is placed 0.6 m in front of the player, where the bleeding area should land.
            PutAt(g3, p.transform.position + Fw(p) * 0.6f);
            Combat.GiveWound(p, 100f, null);
            float wound = Combat.WoundLeft(p);
            float hp3 = Hp(g3);
            // The null-conditional gives -1 when Pools returns null, as in the Ember Trail test.
            var areas0 = Pools()?.Count ?? -1;
            bool cleansed = Cleanse.RemoveOne(p);
            var areas1 = Pools()?.Count ?? -1;
            // The 2.5 s wait gives the area time to hurt g3 before its health is read again.
            yield return W(2.5f);
            Line("  t931 Wound to the Ground: your bleed " + F(wound, "0.#") + ", cleansed " + cleansed + " (wound now " + F(Combat.WoundLeft(p), "0.#") + "), ground areas " + areas0 + " -> " + areas1 + ", enemy standing there " + F(hp3, "0") + " -> " + F(Hp(g3), "0") + " (expected one bleeding area of " + F(Tunables.Of("bleed.ground-share") * 100f, "0") + "% of the bleed, hurting the enemy on it)");

            // ---- test 6: Build-up Barrier. 200 shield, with and without the notable: a direct 0.4
            // build-up against 20 dealt, then a real 15-fire hit. Each shows what the barrier took
            var log5 = new List<string>();
            foreach (bool alt in new[] { false, true })
            {
                // Both passes have 200 flat shield; only the Barrier mastery differs, switched off
                // with Off in the first pass.
                Rows(new Mod(Stat.ShieldFlat, 200f), alt ? new Mod(Stat.MasteryAilmentres1, 1) : Off(Stat.MasteryAilmentres1));
                yield return W(0.5f);
                EnergyShield.Reset();
                // ShieldWasFull is true only around the direct Incoming call and is cleared
                // straight after it.
                Ailments.ShieldWasFull = true;
                var shield0 = EnergyShield.Current;
                float before = AilmentOps.Incoming(p, AilmentGauges.Kind.Ignite, 0.4f, 20f);
                // Shield spent is the drop in Current across that call; with a share of 0.5 and a
                // cost of 1, 20 dealt would spend 10.
                float spent = shield0 - EnergyShield.Current;
                Ailments.ShieldWasFull = false;
                ((Character)p).GetSEMan().RemoveStatusEffect(SEMan.s_statusEffectBurning, true);
                yield return W(3f);
                EnergyShield.Reset();
                // The gauge is read before the hit so that the logged gain is only this hit's
                // contribution.
                float igBefore = AilmentGauges.Level(p, AilmentGauges.Kind.Ignite);
                var shield = EnergyShield.Current;
                // The hit is neither dodgeable nor blockable, so all 15 fire reaches the player.
                var hitf = new HitData { m_point = p.GetCenterPoint(), m_dir = -Fw(p), m_hitType = HitData.HitType.EnemyHit, m_dodgeable = false, m_blockable = false };
                hitf.m_damage.m_fire = 15f;
                hitf.SetAttacker(scene.g4);
                p.Damage(hitf);
                yield return W(0.2f);
                log5.Add((alt ? "with" : "without") + ": direct build-up 0.4 -> " + F(before, "0.###") + ", shield spent " + F(spent, "0.#") + "; real 15-fire hit: gauge +" + F(AilmentGauges.Level(p, AilmentGauges.Kind.Ignite) - igBefore, "0.###") + ", shield " + F(shield, "0") + " -> " + F(EnergyShield.Current, "0"));
            }
            Line("  t931 Build-up Barrier: " + string.Join("; ", log5) + " (expected with: build-up x" + F(1f - Tunables.Of("barrier.share")) + " and " + F(20f * Tunables.Of("barrier.share") * Tunables.Of("barrier.cost"), "0.#") + " shield spent for 20 dealt; the real hit's gauge gain about halved)");
            ((Character)p).GetSEMan().RemoveStatusEffect(SEMan.s_statusEffectBurning, true);

            // ---- test 7: Residual Resistance. Fire resistance over the cap; a fresh burning's
            // duration with and without the notable says how much of the overcap it turns into
            float without = 0f, with = 0f, over = 0f;
            foreach (bool alt in new[] { false, true })
            {
                // Fire resistance is the same in both passes; only the Resists mastery changes.
                Rows(new Mod(Stat.FireResistPct, ArenaFlat), alt ? new Mod(Stat.MasteryResists1, 1) : Off(Stat.MasteryResists1));
                yield return W(0.4f);
                ((Character)p).GetSEMan().RemoveStatusEffect(SEMan.s_statusEffectBurning, true);
                yield return W(ArenaBumpsMax);
                // A fresh burning is added so m_ttl is its full duration; -1 records a failed add.
                var st = ((Character)p).GetSEMan().AddStatusEffect(SEMan.s_statusEffectBurning, true);
                float ttl = st != null ? st.m_ttl : -1f;
                if (alt) with = ttl; else without = ttl;
                var s6 = Progress.Current.Stats;
                // over is recomputed each pass, and the value from the last pass feeds the
                // expected ratio.
                over = Resistances.Over(s6, Subject.Fire, s6.Get(Stat.FireResistPct));
                ((Character)p).GetSEMan().RemoveStatusEffect(SEMan.s_statusEffectBurning, true);
            }
            // Expected ratio is max(floor, 1 - over × per-point), e.g. over 0.2, per-point 1 and
            // floor 0.5 give max(0.5, 0.8) = 0.8.
            float expect6 = Mathf.Max(Tunables.Of("residual.floor"), 1f - over * Tunables.Of("residual.per-point"));
            Line("  t931 Residual Resistance: fire resistance over the cap " + F(over * 100f, "0") + " points; burning duration without " + F(without) + " s, with " + F(with) + " s, ratio " + (without > 0f ? F(with / without, "0.###") : "-") + " (expected ratio " + F(expect6, "0.###") + ")");

            // ---- test 8: Cleaving Breach. Two passes, without and with slashing as a corrosion
            // source; the sword's attack on g4, then a direct 55-slash probe
            PutAt(g2, scene.at0 - scene.fwd * GbClear);
            PutAt(g3, scene.at0 - scene.fwd * 14f + right * 3f);
            Physics.SyncTransforms();
            var log7 = new List<string>();
            foreach (bool alt in new[] { false, true })
            {
                // Forget at the start of each pass keeps the previous pass's armour break from
                // carrying over.
                Corrosion.Forget();
                if (alt) Rows(Chip(Stat.AilmentSource, 1f, Subject.Slashing, Subject.Corrosion), Chip(Stat.AilmentEffectPct, 1f, Subject.Corrosion));
                else Rows(Off(Stat.AilmentSource));
                yield return W(0.4f);
                PutAt(scene.g4, scene.at0 + scene.fwd * 1.6f);
                Physics.SyncTransforms();
                Look(p, scene.g4.transform.position);
                // dHits is cleared so the count covers only this swing; HitsG4 filters it to hits
                // on g4.
                dHits.Clear();
                float hp7 = Hp(scene.g4);
                yield return Go(p, scene.g4, false, 4f, true);
                string st7 = Started();
                yield return Done(p, 4f);
                // broken is read before Forget clears it, so the 55-slash probe then starts from
                // zero.
                float broken = Corrosion.On(scene.g4);
                Corrosion.Forget();
                var probe = new HitData();
                probe.m_damage.m_slash = 55f;
                probe.SetAttacker(p);
                Corrosion.Strike(scene.g4, probe, false);
                log7.Add((alt ? "with" : "without") + " (started " + st7 + ", hits on g4 " + dHits.Count(scene.HitsG4) + ", hp " + F(hp7, "0") + "->" + F(Hp(scene.g4), "0") + "): armour break " + F(broken * 100f, "0.##") + "%, direct 55-slash probe " + F(Corrosion.On(scene.g4) * 100f, "0.##") + "%");
            }
            Line("  t931 Cleaving Breach: SwordIron (slash " + F(blade != null ? blade.GetDamage().m_slash : 0f, "0") + ", blunt " + F(blade != null ? blade.GetDamage().m_blunt : 0f, "0") + ") " + string.Join("; ", log7) + " (expected without 0%, with > 0% - small, g4 is tough: about 55 / base health / 0.625)");

            // ---- test 9: armour break effect. Half of a 50-armour target broken; a 20-slash hit
            // through the armour break, with and without the effect increase
            Corrosion.Forget();
            // g3 is paired with a 50 armour value, which the expected figures assume; dArmourOn is
            // set back to null after the test.
            dArmourOn = g3;
            dArmour = 50f;
            Corrosion.Break(g3, 0.5f, 8f);
            // Bite is looked up by name through reflection; if it is missing, bite is null, the
            // Invoke is skipped and slash stays 20 in both passes.
            var bite = AccessTools.Method(typeof(Corrosion), "Bite");
            var log8 = new List<string>();
            foreach (bool alt in new[] { false, true })
            {
                Rows(alt ? new[] { Chip(Stat.AilmentEffectPct, 1f, Subject.Corrosion) } : new Mod[0]);
                yield return W(ArenaBumpsMax);
                var armHit = new HitData();
                armHit.m_damage.m_slash = 20f;
                armHit.SetAttacker(p);
                // Called with a null target, so Bite is static; it is passed g3, the hit and the
                // current break fraction, and its effect is read back from armHit. Expected 20 +
                // 50 × 0.5 = 45 without and 20 + 50 × 1.0 = 70 with.
                bite?.Invoke(null, new object[] { g3, armHit, Corrosion.On(g3) });
                log8.Add((alt ? "with AilmentEffectPct=1@Corrosion" : "without") + ": slash 20 -> " + F(armHit.m_damage.m_slash, "0.#"));
            }
            Line("  t931 armour break effect: target armour " + F(g3 != null ? g3.GetBodyArmor() : -1f, "0") + ", broken " + F(Corrosion.On(g3) * 100f, "0") + "%; " + string.Join("; ", log8) + " (expected without 20+50x0.5 = 45, with 20+50x1.0 = 70)");
            dArmourOn = null;

            // The oil is removed only if Give returned one.
            if (oil != null)
                ((Humanoid)p).GetInventory().RemoveItem(oil);
            Gone(mobs);                                        // nobody bleeding or burning walks off after this
            // g5 is handed to Gone separately because it was spawned after the mobs list was
            // built.
            Gone(new List<Character> { scene.g5 });
            // Rows is called with no modifiers as the last step.
            Rows();
        }

        // The spots and enemies T931's queries read.
        private sealed class T931Scene
        {
            public Vector3 fwd, at0;
            public Character g1, g4, g5;

            public bool IsBurning(Character c) => c != null && c.GetSEMan().HaveStatusEffect(SEMan.s_statusEffectBurning);

            public string BurnLabel(Character c) => F(Vector3.Distance(at0 + fwd * 3f, c.transform.position), "0.#") + " m";

            public bool IsBleeding(Character c) => c != null && Combat.WoundLeft(c) > 0f;

            public string BleedLabel(Character c) => F(Vector3.Distance(at0 + fwd * 3f, c.transform.position), "0.#") + " m";

            public bool HitsG4(DHit h) => h.C == g4;
        }
    }
}
