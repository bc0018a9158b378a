/*
 * Runs a chain of ailment scenarios against a player with an iron sword and four Greydwarfs:
 * burning passed on at death, bleed handed on by a kill, the alternate attack flaring off burning,
 * ember patches while running, a cleansed bleed left on the ground, shield soaking build-up,
 * over-cap fire resistance shortening burning, slash hits breaking armour, and the effect of
 * broken armour. Each scenario sets its mods through Rows, places mobs with PutAt, reads state
 * back from Ailments, Combat, Corrosion and EnergyShield, and prints one Line of measured against
 * expected values built from Tunables. The scenarios share the same mobs, so their order matters:
 * g1 dies first, g2 is reused as the nearest target, and g3 and g4 serve as distant or probe
 * targets. At the end the oil is removed, the mobs are passed to Gone and Rows gets an empty
 * array.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        // t931: the ailment behaviours, each driven through real hits and reported as measured against expected.
        private static IEnumerator AilmentBehaviours(Player p)
        {
            Clear(p);
            // The two ignite masteries and the first bleed mastery, each at 1, serve the first two
            // scenarios.
            Rows(new Mod[] { new Mod(Stat.MasteryIgnite1, 1f, false), new Mod(Stat.MasteryIgnite2, 1f, false), new Mod(Stat.MasteryBleed1, 1f, false) });
            // Give can return null, so the sword is only equipped when present, and the Cleaving
            // Breach report reads its damage only if it is not null.
            ItemDrop.ItemData sword = Give(p, "SwordIron");
            if (sword != null)
            {
                p.EquipItem(sword, true);
            }
            // The oil is kept so the cleanup at the end can take it back out of the inventory.
            ItemDrop.ItemData oil = Give(p, "PT_OilFire");
            yield return W(0.5f);

            Vector3 fwd = Fw(p);
            Vector3 right = Rt(p);
            Vector3 at0 = p.transform.position;
            // g1 and g2 start 2.5 m apart, while g3 sits 9 m to one side and g4 12 m to the other,
            // so only g2 is near g1 and g3/g4 are the farther ones expected to stay at 0 burning.
            Character g1 = Mob(p, "Greydwarf", at0 + fwd * 3f);
            Character g2 = Mob(p, "Greydwarf", at0 + fwd * 3f + right * 2.5f);
            Character g3 = Mob(p, "Greydwarf", at0 + fwd * 3f - right * 9f);
            Character g4 = Mob(p, "Greydwarf", at0 + fwd * 3f + right * 12f);
            var mobs = new List<Character> { g1, g2, g3, g4 };
            Tough(mobs);
            yield return W(ArenaFlat);

            // Ash to Ash: a burning enemy's death passes a share of its burning to the nearest enemy.
            Hold(mobs);
            // The player is the source, so g1 burns as a player-caused ignite of 300.
            AilmentOps.Give(g1, AilmentGauges.Kind.Ignite, 300f, p);
            yield return W(0.3f);

            // The burning left is read before the kill because it is the base of the expected
            // share that the death should pass on.
            float deadLeft = Ailments.FireLeft(g1.GetSEMan().GetStatusEffect(SEMan.s_statusEffectBurning) as SE_Burning);
            // Moving g2 to 1.3 m makes it clearly the nearest; SyncTransforms makes physics
            // queries see the moved transform without waiting for the next physics step.
            PutAt(g2, g1.transform.position + right * 1.3f);
            Physics.SyncTransforms();
            float nearBefore = Ailments.FireLeft(g2.GetSEMan().GetStatusEffect(SEMan.s_statusEffectBurning) as SE_Burning);
            // LastDeath is reset so the report shows only what this death wrote, or "-" if nothing
            // did.
            AilmentOps.LastDeath = "-";
            // 99999 blunt kills in one hit, and the PlayerHit type with the player as attacker
            // makes the death count as the player's kill.
            var kill = new HitData { m_point = g1.GetCenterPoint(), m_hitType = HitData.HitType.PlayerHit };
            kill.m_damage.m_blunt = 99999f;
            kill.SetAttacker(p);
            g1.Damage(kill);
            yield return W(0.4f);

            float nearAfter = Ailments.FireLeft(g2.GetSEMan().GetStatusEffect(SEMan.s_statusEffectBurning) as SE_Burning);
            // Lists the distance from g1's spot of every living character that is still burning,
            // to show where the spread landed.
            string[] burning = Character.GetAllCharacters()
                .Where(c => c != null && c.GetSEMan().HaveStatusEffect(SEMan.s_statusEffectBurning))
                .Select(c => F(Vector3.Distance(at0 + fwd * 3f, c.transform.position), "0.#") + " m")
                .ToArray();
            // Expected nearest is deadLeft times ignite.spread-share, e.g. 120 left with a share
            // of 0.5 gives about 60; nearBefore is shown so any burning g2 already had can be told
            // apart from the spread.
            Line("  t931 Ash to Ash: dead " + (g1 == null || g1.IsDead()).ToString()
                + ", at death [" + AilmentOps.LastDeath
                + "], burning now [" + string.Join(AgComma, burning)
                + "]; dead enemy had " + F(deadLeft, "0.#")
                + " burning left; nearest enemy (1.3 m) burning " + F(nearBefore, "0.#") + " -> " + F(nearAfter, "0.#")
                + ", farther ones " + F(Ailments.FireLeft(g3.GetSEMan().GetStatusEffect(SEMan.s_statusEffectBurning) as SE_Burning), "0.#")
                + "/" + F(Ailments.FireLeft(g4.GetSEMan().GetStatusEffect(SEMan.s_statusEffectBurning) as SE_Burning), "0.#")
                + " (expected nearest ~" + F(deadLeft * Tunables.Of("ignite.spread-share"), "0.#")
                + " = " + F(Tunables.Of("ignite.spread-share") * 100f, "0") + "% of what was left, farther ones 0)");

            // Wound Transfer: a bleeding enemy killed by a primary attack hands its bleed on.
            Character g5 = Mob(p, "Greydwarf", at0 + fwd * 3f);
            Tough(new List<Character> { g5 });
            yield return W(1f);

            Hold(new List<Character> { g5 });
            // g5 and g2 are set 1.3 m apart again, the same layout as the burning case.
            PutAt(g5, at0 + fwd * 3f);
            PutAt(g2, at0 + fwd * 3f + right * 1.3f);
            Physics.SyncTransforms();
            // g2's wound is closed first so any bleed it shows afterwards can only have come from
            // the transfer.
            Combat.CloseWound(g2);
            Combat.GiveWound(g5, 200f, p);
            float woundLeft = Combat.WoundLeft(g5);
            var finish = new HitData { m_point = g5.GetCenterPoint(), m_hitType = HitData.HitType.PlayerHit };
            finish.m_damage.m_blunt = 99999f;
            finish.SetAttacker(p);
            // The hit is given flag 1 before Damage, and the flags are read back from g5's
            // m_lastHit right after, before the wait, to report what the killing hit carried.
            HitFlags.Set(finish, 1);
            g5.Damage(finish);
            int killFlags = HitFlags.Of(g5 != null ? g5.m_lastHit : null);
            yield return W(0.4f);

            string[] bleeding = Character.GetAllCharacters()
                .Where(c => c != null && Combat.WoundLeft(c) > 0f)
                .Select(c => F(Vector3.Distance(at0 + fwd * 3f, c.transform.position), "0.#") + " m")
                .ToArray();
            Line("  t931 Wound Transfer: dead " + (g5 == null || g5.IsDead()).ToString()
                + ", killing-hit flags " + killFlags
                + ", dead enemy had " + F(woundLeft, "0.#")
                + " bleeding left; nearest enemy (1.3 m) now bleeds " + F(Combat.WoundLeft(g2), "0.#")
                + ", bleeding now [" + string.Join(AgComma, bleeding)
                + "] (expected ~" + F(woundLeft * Tunables.Of("bleed.transplant-share"), "0.#") + ", a primary-attack kill)");
            // Closes g2's wound so it does not carry into the later scenarios.
            Combat.CloseWound(g2);

            // Flare: the alternate attack burns off a share of the target's burning at once.
            var flare = new List<string>();
            // The primary attack runs first, then the alternate, each from the same setup so the
            // two drops in burning can be compared.
            foreach (bool alt in new[] { false, true })
            {
                PutAt(g2, at0 + fwd * 1.6f);
                Look(p, g2.transform.position);
                // Burning is cleared from the player each pass so it does not carry on between
                // passes.
                p.GetSEMan().RemoveStatusEffect(SEMan.s_statusEffectBurning, true);
                // Each pass gives g2 400 ignite, so both attacks start from about the same
                // burning.
                AilmentOps.Give(g2, AilmentGauges.Kind.Ignite, 400f, p);
                yield return W(0.2f);

                float before = Ailments.FireLeft(g2.GetSEMan().GetStatusEffect(SEMan.s_statusEffectBurning) as SE_Burning);
                // Started is read between Go and Done to record which attack actually began.
                yield return Go(p, g2, alt, 4f, true);
                string started = Started();
                yield return Done(p, 4f);

                float after = Ailments.FireLeft(g2.GetSEMan().GetStatusEffect(SEMan.s_statusEffectBurning) as SE_Burning);
                // With a flash-share of 0.5, the alternate should take 400 to about 200, while the
                // primary only loses the normal ticks.
                flare.Add((alt ? "alternate" : "primary") + " (started " + started + "): burning " + F(before, "0") + " -> " + F(after, "0"));
                yield return W(0.5f);
            }
            Line("  t931 Flare: " + string.Join("; ", flare)
                + " (expected the alternate hit removes ~" + F(Tunables.Of("ignite.flash-share") * 100f, "0")
                + "% of the burning at once, the primary only the ticks)");

            // Ember Trail: running while burning leaves burning patches on the ground.
            Rows(new Mod[] { new Mod(Stat.MasteryFire1, 1f, false) });
            yield return W(0.3f);

            // The player ignites themselves with no attacker so there is burning to spend while
            // running.
            AilmentOps.Give(p, AilmentGauges.Kind.Ignite, 300f, null);
            yield return W(0.2f);

            IList pools = Pools();
            // A null pool list is reported as -1, the same convention used for the ground areas
            // later.
            int poolsBefore = pools != null ? pools.Count : -1;
            float burnBefore = Ailments.FireLeft(p.GetSEMan().GetStatusEffect(SEMan.s_statusEffectBurning) as SE_Burning);
            Vector3 from = p.transform.position;
            // dRun is held true for about 2.2 s of frames; stamina is topped up each frame so
            // running does not stop, and ran records whether IsRunning was ever true.
            dRun = true;
            bool ran = false;
            for (float t = 0f; t < 2.2f; t += Time.deltaTime)
            {
                p.AddStamina(999f);
                if (p.IsRunning())
                {
                    ran = true;
                }
                yield return null;
            }
            dRun = false;
            int poolsAfter = pools != null ? pools.Count : -1;
            float burnAfter = Ailments.FireLeft(p.GetSEMan().GetStatusEffect(SEMan.s_statusEffectBurning) as SE_Burning);
            Line("  t931 Ember Trail: ran " + ran.ToString() + " " + F(Vector3.Distance(from, p.transform.position), "0.0")
                + " m, ground patches " + poolsBefore + " -> " + poolsAfter
                + ", your burning " + F(burnBefore, "0") + " -> " + F(burnAfter, "0")
                + " (expected ~" + F(2.2f / Tunables.Of("ember.interval"), "0")
                + " patches, each spending " + F(Tunables.Of("ember.share") * 100f, "0") + "% of the burning)");
            // The player goes back to the start so later scenarios are placed from at0 again.
            Move(p, at0);
            yield return W(0.5f);

            // Wound to the Ground: cleansing a bleed leaves a bleeding area that hurts enemies on it.
            Rows(new Mod[] { new Mod(Stat.MasteryBleed2, 1f, false) });
            // These listed effects are removed from the player before the bleed is added and
            // cleansed.
            foreach (int effect in new int[] { SEMan.s_statusEffectBurning, SEMan.s_statusEffectPoison, SEMan.s_statusEffectFrost, SEMan.s_statusEffectLightning, SEMan.s_statusEffectWet, SEMan.s_statusEffectSmoked, SEMan.s_statusEffectTared })
            {
                p.GetSEMan().RemoveStatusEffect(effect, true);
            }
            yield return W(0.5f);

            // g3 is put 0.6 m in front of the player, where the bleeding area should land.
            PutAt(g3, p.transform.position + Fw(p) * 0.6f);
            Combat.GiveWound(p, 100f, null);
            float yourBleed = Combat.WoundLeft(p);
            float standingBefore = Hp(g3);
            int areasBefore = Pools()?.Count ?? -1;
            // Areas are counted right before and after RemoveOne, but the enemy's health is read
            // only after the next wait, giving the area time to hurt it.
            bool cleansed = Cleanse.RemoveOne(p);
            int areasAfter = Pools()?.Count ?? -1;
            yield return W(2.5f);

            Line("  t931 Wound to the Ground: your bleed " + F(yourBleed, "0.#")
                + ", cleansed " + cleansed.ToString() + " (wound now " + F(Combat.WoundLeft(p), "0.#")
                + "), ground areas " + areasBefore + " -> " + areasAfter
                + ", enemy standing there " + F(standingBefore, "0") + " -> " + F(Hp(g3), "0")
                + " (expected one bleeding area of " + F(Tunables.Of("bleed.ground-share") * 100f, "0") + "% of the bleed, hurting the enemy on it)");

            // Build-up Barrier: the energy shield soaks part of the ailment build-up.
            var barrier = new List<string>();
            foreach (bool withMastery in new[] { false, true })
            {
                // Each pass sets 200 flat shield; without the mastery its row is switched Off.
                Rows(new Mod[] { new Mod(Stat.ShieldFlat, 200f, false), withMastery ? new Mod(Stat.MasteryAilmentres1, 1f, false) : Off(Stat.MasteryAilmentres1) });
                yield return W(0.5f);

                // ShieldWasFull is set only around the direct Incoming call and cleared right
                // after; Incoming gets 0.4 build-up for 20 dealt.
                EnergyShield.Reset();
                Ailments.ShieldWasFull = true;
                float shieldBefore = EnergyShield.Current;
                float buildUp = AilmentOps.Incoming(p, AilmentGauges.Kind.Ignite, 0.4f, 20f);
                float spent = shieldBefore - EnergyShield.Current;
                Ailments.ShieldWasFull = false;
                p.GetSEMan().RemoveStatusEffect(SEMan.s_statusEffectBurning, true);
                yield return W(3f);

                // The shield is reset again so the real hit starts from the same shield as the
                // direct check.
                EnergyShield.Reset();
                float gaugeBefore = AilmentGauges.Level(p, AilmentGauges.Kind.Ignite);
                float shieldAtHit = EnergyShield.Current;
                // An undodgeable, unblockable 15-fire enemy hit from g4 tests the same soaking
                // through the normal damage path.
                var fireHit = new HitData
                {
                    m_point = p.GetCenterPoint(),
                    m_dir = -Fw(p),
                    m_hitType = HitData.HitType.EnemyHit,
                    m_dodgeable = false,
                    m_blockable = false
                };
                fireHit.m_damage.m_fire = 15f;
                fireHit.SetAttacker(g4);
                p.Damage(fireHit);
                yield return W(0.2f);

                barrier.Add((withMastery ? "with" : "without") + ": direct build-up 0.4 -> " + F(buildUp, "0.###")
                    + ", shield spent " + F(spent, "0.#")
                    + "; real 15-fire hit: gauge +" + F(AilmentGauges.Level(p, AilmentGauges.Kind.Ignite) - gaugeBefore, "0.###")
                    + ", shield " + F(shieldAtHit, "0") + " -> " + F(EnergyShield.Current, "0"));
            }
            Line("  t931 Build-up Barrier: " + string.Join("; ", barrier)
                + " (expected with: build-up x" + F(1f - Tunables.Of("barrier.share"))
                + " and " + F(20f * Tunables.Of("barrier.share") * Tunables.Of("barrier.cost"), "0.#")
                + " shield spent for 20 dealt; the real hit's gauge gain about halved)");
            p.GetSEMan().RemoveStatusEffect(SEMan.s_statusEffectBurning, true);

            // Residual Resistance: fire resistance over the cap shortens burning.
            float overCap = 0f;
            float durationWithout = 0f;
            float durationWith = 0f;
            foreach (bool withMastery in new[] { false, true })
            {
                Rows(new Mod[] { new Mod(Stat.FireResistPct, ArenaFlat, false), withMastery ? new Mod(Stat.MasteryResists1, 1f, false) : Off(Stat.MasteryResists1) });
                yield return W(0.4f);

                p.GetSEMan().RemoveStatusEffect(SEMan.s_statusEffectBurning, true);
                yield return W(0.3f);

                // The duration is the m_ttl of the burning just added; -1 marks a failed add, and
                // a non-positive duration without the mastery prints the ratio as "-".
                StatusEffect added = p.GetSEMan().AddStatusEffect(SEMan.s_statusEffectBurning, true, 0, 0f, -1);
                float ttl = added != null ? added.m_ttl : -1f;
                if (withMastery)
                {
                    durationWith = ttl;
                }
                else
                {
                    durationWithout = ttl;
                }
                StatSet stats = Progress.Current.Stats;
                // overCap is a fraction over the cap, printed times 100 as points; it is computed
                // in both passes and the second pass's value is used.
                overCap = Resistances.Over(stats, Subject.Fire, stats.Get(Stat.FireResistPct));
                p.GetSEMan().RemoveStatusEffect(SEMan.s_statusEffectBurning, true);
            }
            // Expected ratio is max(floor, 1 - overCap * per-point), e.g. 0.3 over with 1 per
            // point and a floor of 0.5 gives max(0.5, 0.7) = 0.7.
            float expectedRatio = Mathf.Max(Tunables.Of("residual.floor"), 1f - overCap * Tunables.Of("residual.per-point"));
            Line("  t931 Residual Resistance: fire resistance over the cap " + F(overCap * 100f, "0")
                + " points; burning duration without " + F(durationWithout) + " s, with " + F(durationWith)
                + " s, ratio " + (durationWithout > 0f ? F(durationWith / durationWithout, "0.###") : "-")
                + " (expected ratio " + F(expectedRatio, "0.###") + ")");

            // Cleaving Breach: slashing hits with the mastery break the target's armour.
            PutAt(g2, at0 - fwd * 12f);
            PutAt(g3, at0 - fwd * 14f + right * 3f);
            Physics.SyncTransforms();
            var breach = new List<string>();
            foreach (bool withMastery in new[] { false, true })
            {
                // The break from the previous pass is forgotten so each pass measures only its own
                // swing.
                Corrosion.Forget();
                if (withMastery)
                {
                    Rows(new Mod[] { Chip(Stat.AilmentSource, 1f, new Subject[] { Subject.Slashing, Subject.Corrosion }), Chip(Stat.AilmentEffectPct, 1f, new Subject[] { Subject.Corrosion }) });
                }
                else
                {
                    Rows(new Mod[] { Off(Stat.AilmentSource) });
                }
                yield return W(0.4f);

                PutAt(g4, at0 + fwd * 1.6f);
                Physics.SyncTransforms();
                Look(p, g4.transform.position);
                // dHits is cleared so the hit count on g4 refers to this swing alone.
                dHits.Clear();
                float hpBefore = Hp(g4);
                yield return Go(p, g4, false, 4f, true);
                string started = Started();
                yield return Done(p, 4f);

                // The swing's break is read first, then forgotten, so the 55-slash probe through
                // Strike is measured on its own.
                float broken = Corrosion.On(g4);
                Corrosion.Forget();
                var probe = new HitData();
                probe.m_damage.m_slash = 55f;
                probe.SetAttacker(p);
                Corrosion.Strike(g4, probe, false);
                breach.Add((withMastery ? "with" : "without") + " (started " + started
                    + ", hits on g4 " + dHits.Count(h => h.target == g4)
                    + ", hp " + F(hpBefore, "0") + "->" + F(Hp(g4), "0")
                    + "): armour break " + F(broken * 100f, "0.##")
                    + "%, direct 55-slash probe " + F(Corrosion.On(g4) * 100f, "0.##") + "%");
            }
            Line("  t931 Cleaving Breach: SwordIron (slash " + F(sword != null ? sword.GetDamage().m_slash : 0f, "0")
                + ", blunt " + F(sword != null ? sword.GetDamage().m_blunt : 0f, "0") + ") " + string.Join("; ", breach)
                + " (expected without 0%, with > 0% - small, g4 is tough: about 55 / base health / 0.625)");

            // Armour break effect: a broken armour adds its broken share to incoming slashing.
            Corrosion.Forget();
            // dArmourOn and dArmour are set for g3 here and dArmourOn is cleared after the report.
            dArmourOn = g3;
            dArmour = 50f;
            // The break is applied once, before both passes, at 0.5 for 8.
            Corrosion.Break(g3, 0.5f, 8f);
            // Bite is fetched through reflection; if it is not found, bite?.Invoke does nothing
            // and the slash stays 20.
            MethodInfo bite = AccessTools.Method(typeof(Corrosion), "Bite");
            var bites = new List<string>();
            foreach (bool withMastery in new[] { false, true })
            {
                if (withMastery)
                {
                    Rows(new Mod[] { Chip(Stat.AilmentEffectPct, 1f, new Subject[] { Subject.Corrosion }) });
                }
                else
                {
                    Rows(Array.Empty<Mod>());
                }
                yield return W(0.3f);

                var slash = new HitData();
                slash.m_damage.m_slash = 20f;
                slash.SetAttacker(p);
                // Bite changes slash in place, so its m_slash read next shows the result: 20 + 50
                // x 0.5 = 45 without, and 20 + 50 x 1.0 = 70 when the corrosion effect is raised
                // by 1.
                bite?.Invoke(null, new object[] { g3, slash, Corrosion.On(g3) });
                bites.Add((withMastery ? "with AilmentEffectPct=1@Corrosion" : "without") + ": slash 20 -> " + F(slash.m_damage.m_slash, "0.#"));
            }
            Line("  t931 armour break effect: target armour " + F(g3 != null ? g3.GetBodyArmor() : -1f, "0")
                + ", broken " + F(Corrosion.On(g3) * 100f, "0") + "%; " + string.Join("; ", bites)
                + " (expected without 20+50x0.5 = 45, with 20+50x1.0 = 70)");
            // Cleared so armour for g3 is no longer set once this scenario ends.
            dArmourOn = null;

            // Cleanup runs in order: the oil if it was given, all mobs including g5, then an empty
            // set of mods.
            if (oil != null)
            {
                p.GetInventory().RemoveItem(oil);
            }
            Gone(mobs);
            Gone(new List<Character> { g5 });
            Rows(Array.Empty<Mod>());
        }
    }
}
