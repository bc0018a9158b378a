/*
 * Runs as a coroutine that walks through one sigil case after another. Each case resets the
 * player, wields a socketed item, sets stat rows, sometimes creates boars, then triggers the power
 * or reads stats and writes one log line of measured values followed by the expected ones in
 * parentheses. Every boar goes into the shared mine list so the finally block hands all of them to
 * Gone, and some later cases reuse boars from earlier ones. Counters and health are read just
 * before each trigger so the log shows deltas, and the static Conditions flags are cleared again
 * in finally.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using PassiveTree.Loot;
using UnityEngine;

namespace PassiveTree
{
    // Runtime checks for systems that need the game loop to run.
    public static partial class SelfTest
    {
        /// <summary>
        /// Yields between steps so that equipping, stat recalculation and damage have game frames
        /// to take effect before values are read; the order of steps inside each case matters for
        /// that reason.
        /// </summary>
        private static IEnumerator SgMechanics(Player p)
        {
            // Declared outside the try so the finally block can reach every boar added so far,
            // even when a case throws partway through.
            List<Character> mine = new List<Character>();
            try
            {
                Clear(p);
                var sword = SgSocketed(p, "SwordIron", "PT_SigilFirstStorm", 'r');
                yield return Wield(p, sword, 4f);
                // The flat 0.84 row is expected to bring the chance to exactly 1 with the sigil's
                // own share, so the single hit below should always cast.
                Rows(new Mod(Stat.EikthyrChainChance, 0.84f, false) { Form = Form.Flat });
                var source = SgBoar(p, 3f, 0f, 10000f);
                var hit = SgBoar(p, 4.5f, 1.5f, 10000f);
                mine.Add(source);
                mine.Add(hit);
                yield return W(1f);
                Calm(mine);
                // The cast counter and the second boar's health are captured before the hit so the
                // log reports only what this one hit caused.
                int cast = ChainLightning.Casts;
                float lost = hit.GetHealth();
                source.Damage(SgHit(p, source, 40f, Skills.SkillType.Swords));
                yield return W(0.4f);
                Line("  chain lightning on hit: chance " + F(Progress.Current.Stats.Get(Stat.EikthyrChainChance))
                    + ", casts +" + (ChainLightning.Casts - cast) + ", second boar lost " + F(lost - hit.GetHealth())
                    + " (expected 1, >= 1, > 0)");

                Clear(p);
                Rows();
                var cape = SgSocketed(p, "CapeDeerHide", "PT_SigilFirstStorm", 'r');
                yield return Wield(p, cape, 4f);
                // The cape case keeps source from the first case alive and measures its health,
                // because the airborne tick is expected to strike one of the boars already placed.
                yield return W(ArenaBumpsMax);
                var st = Progress.Current.Stats;
                int casts = BossSigilPowers.AirCasts;
                float lostA = source.GetHealth();
                bool took = BossSigilPowers.AirTick(p, true);
                yield return W(0.4f);
                // The chance is read under the periodic subject, which the log expects to be 0
                // while the player stands on the ground.
                Line("  airborne chain: chance when airborne row " + F(st.Get(Stat.EikthyrChainChance, Subjects.Of(Subject.Periodic).Slotted()))
                    + " (0 on the ground), radius " + F(BossSigilPowers.AirRadius(st)) + " m, every " + F(BossSigilPowers.AirEvery)
                    + " s; forced tick cast " + B(took) + ", casts +" + (BossSigilPowers.AirCasts - casts)
                    + ", nearest boar lost " + F(lostA - source.GetHealth())
                    + " (expected radius 80, every 1.2, True, 1, damage on one of the boars)");

                // These rows are applied while the cape is still worn, because the scaling check
                // needs the airborne power active. The expected 0.8 is 1.2 divided by 1.5 from
                // +50% cooldown recovery, and 100 is 80 times 1.25 from 25% increased range.
                Rows(
                    new Mod(Stat.CooldownRecoveryPct, 0.5f, false),
                    new Mod(Stat.RangePct, 0.25f, false) { Overs = new Subject[] { Subject.ChainLightning } });
                Line("  airborne chain scaling: every " + F(BossSigilPowers.AirEvery)
                    + " s with +50% cooldown recovery, radius " + F(BossSigilPowers.AirRadius(Progress.Current.Stats))
                    + " m with 25% increased range (Chain Lightning) (expected 0.8, 100)");
                Clear(p);

                Rows(new Mod(Stat.Thorns, 50f, false) { Form = Form.Flat });
                var axe = SgSocketed(p, "SwordIron", "PT_SigilAncientRoots", 'r');
                yield return Wield(p, axe, 4f);
                var tp = Progress.Current.Stats;
                // The log expects 17.5 flat attack damage from 50 thorns, that is 35% of thorns.
                Line("  thorns to attack damage: thorns " + F(tp.Get(Stat.Thorns)) + ", flat attack damage "
                    + F(tp.Flat(Stat.DamagePct, Subjects.Of(Subject.Attack).Slotted())) + " (expected 50, 17.5)");
                Clear(p);

                Rows(new Mod(Stat.Thorns, 20f, false) { Form = Form.Flat });
                var tower = SgSocketed(p, "ShieldWoodTower", "PT_SigilAncientRoots", 'r');
                yield return Wield(p, tower, 4f);
                yield return W(ArenaBumpsMax);
                var ts = Progress.Current.Stats;
                var postBlock = new HitData();
                float blockWindow = Combat.Thorns.WindowBase(ts, false);
                // Blocking is set only around the first Fill so that the block window is used. It
                // is cleared before the idle Fill, otherwise both responses would be boosted and
                // the 1.25 ratio could not show.
                Conditions.NowBlocking = true;
                Combat.Thorns.Fill(postBlock, blockWindow, ts);
                Conditions.NowBlocking = false;
                var postIdle = new HitData();
                Combat.Thorns.Fill(postIdle, Combat.Thorns.Amount(ts), ts);
                Line("  tower shield thorns on block: response " + F(postBlock.m_damage.GetTotalDamage())
                    + " vs idle " + F(postIdle.m_damage.GetTotalDamage())
                    + " (expected block = idle x 1.25 before other increases)");
                Clear(p);

                Rows(new Mod(Stat.Thorns, 20f, false) { Form = Form.Flat });
                var buckler = SgSocketed(p, "ShieldBronzeBuckler", "PT_SigilAncientRoots", 'r');
                yield return Wield(p, buckler, 4f);
                yield return W(ArenaBumpsMax);
                var bs = Progress.Current.Stats;
                // Parrying is switched off while blocking stays on, so the second read covers a
                // held block without a parry; the log expects 0.5 then 0.
                Conditions.NowBlocking = true;
                Conditions.NowParrying = true;
                float parry = bs.Alt(Stat.Thorns, Form.Inc);
                Conditions.NowParrying = false;
                float block = bs.Alt(Stat.Thorns, Form.Inc);
                Conditions.NowBlocking = false;
                Line("  buckler thorns: increased on parry " + F(parry) + ", on a held block " + F(block)
                    + " (expected 0.5, 0)");
                Clear(p);

                Rows(new Mod(Stat.Thorns, 20f, false) { Form = Form.Flat });
                var graveBuckler = SgSocketed(p, "ShieldBronzeBuckler", "PT_SigilGraveMire", 'r');
                yield return Wield(p, graveBuckler, 4f);
                yield return W(ArenaBumpsMax);
                // Calls the conversion directly with the same 20 thorns as the row, and the log
                // expects an even split of 10 poison and 10 pierce.
                var cov = Conversion.Thorns(20f, Progress.Current.Stats);
                Line("  thorns to poison (buckler): poison " + F(cov.m_poison) + ", pierce " + F(cov.m_pierce)
                    + " (expected 10, 10)");
                Clear(p);

                Rows();
                var crown = SgSocketed(p, "ArmorLeatherChest", "PT_SigilAshenCrown", 'r');
                yield return Wield(p, crown, 4f);
                yield return W(ArenaBumpsMax);
                var cs = Progress.Current.Stats;
                var fear = SgBoar(p, 2f, 0f, 10000f);
                mine.Add(fear);
                yield return W(0.8f);
                Calm(mine);
                float fearLost = fear.GetHealth();
                int exploded = BossSigilPowers.RetortTicks;
                // Feeds 40 fire damage straight in. The expected 20 dps is the 0.5 share of 40,
                // and the 1.4 s wait is longer than the expected 1 s duration, so the aura should
                // be inactive when read.
                BossSigilPowers.OnFireTaken(40f);
                float start = BossSigilPowers.RetortDuration(cs);
                float area = BossSigilPowers.RetortArea(cs);
                yield return W(1.4f);
                Line("  fire aura: share " + F(BossSigilPowers.RetortShare(cs)) + ", dps " + F(BossSigilPowers.LastRetortDps)
                    + ", duration " + F(start) + " s, radius " + F(area) + " m, ticks on the boar "
                    + (BossSigilPowers.RetortTicks - exploded) + ", boar lost " + F(fearLost - fear.GetHealth())
                    + ", active after 1.4 s " + B(BossSigilPowers.RetortActive)
                    + " (expected 0.5, 20, 1, 4, 4, about 20 after its fire resistance, False)");
                // Added while the crown is still worn, before Clear. 100% increased aura duration
                // doubles 1 s to 2, and 50% increased area turns 4 m into 6.
                Rows(
                    new Mod(Stat.EffectDurationPct, 1f, false) { Overs = new Subject[] { Subject.Aura } },
                    new Mod(Stat.AreaPct, 0.5f, false) { Overs = new Subject[] { Subject.Aura } });
                var fs = Progress.Current.Stats;
                Line("  fire aura scaling: duration " + F(BossSigilPowers.RetortDuration(fs))
                    + " s with 100% increased aura duration, radius " + F(BossSigilPowers.RetortArea(fs))
                    + " m with 50% increased aura area (expected 2, 6)");
                Clear(p);

                Rows();
                var scale = SgSocketed(p, "HelmetLeather", "PT_SigilLastFlame", 'r');
                yield return Wield(p, scale, 4f);
                yield return W(ArenaBumpsMax);
                var ss = Progress.Current.Stats;
                // The pool boar's health of 1000 sets the burst size, and the log expects 5% of
                // it, 50. The neighbour is placed beside it to show that the explosion spreads.
                var pool = SgBoar(p, 3f, 0f, 1000f);
                var neighbour = SgBoar(p, 3.5f, ArenaFlat, 10000f);
                mine.Add(pool);
                mine.Add(neighbour);
                yield return W(0.8f);
                Calm(mine);
                float neighbourHealth = neighbour.GetHealth();
                // Burning explosions pass 0 remaining bleed, while the bleeding case below passes
                // 200, of which half, 100, is expected.
                float burstD = BossSigilPowers.Explode(pool, p, Subject.VsBurning, 0f, true);
                yield return W(ArenaBumpsMax);
                Line("  burning explosion: chance " + F(ss.Get(Stat.KillExplosionChance, Subjects.Of(Subject.VsBurning).Slotted()))
                    + ", share " + F(ss.Get(Stat.KillExplosionShare, Subjects.Of(Subject.VsBurning).Slotted())) + ", damage "
                    + F(burstD) + ", neighbour lost " + F(neighbourHealth - neighbour.GetHealth())
                    + " (expected 0.15, 0.05, 50 = 5% of 1000 before increases, > 0)");
                Clear(p);

                Rows();
                var heart = SgSocketed(p, "HelmetLeather", "PT_SigilCrimsonBrood", 'c');
                yield return Wield(p, heart, 4f);
                yield return W(ArenaBumpsMax);
                var bs2 = Progress.Current.Stats;
                // The neighbour's health is read again because the burning burst has already
                // lowered it.
                float neighbourHealth2 = neighbour.GetHealth();
                float burstB = BossSigilPowers.Explode(pool, p, Subject.VsBleeding, 200f, true);
                yield return W(ArenaBumpsMax);
                Line("  bleeding explosion: chance " + F(bs2.Get(Stat.KillExplosionChance, Subjects.Of(Subject.VsBleeding).Slotted()))
                    + ", damage from 200 remaining bleed " + F(burstB) + ", neighbour lost "
                    + F(neighbourHealth2 - neighbour.GetHealth()) + " (expected 0.25, 100 before increases, > 0)");
                Clear(p);

                Rows();
                var shield = SgSocketed(p, "SwordIron", "PT_SigilFirstOath", 'r');
                yield return Wield(p, shield, 4f);
                // Sets the shield directly instead of waiting for it to charge; the expected 10
                // flat attack damage is 5% of 200.
                EnergyShield.Current = 200f;
                var ms = Progress.Current.Stats;
                Line("  rune shield to attack damage: shield 200, flat attack damage "
                    + F(ms.Flat(Stat.DamagePct, Subjects.Of(Subject.Attack).Slotted())) + " (expected 10)");
                Clear(p);

                var devour = SgSocketed(p, "SwordIron", "PT_SigilOathDevourer", 'c');
                yield return Wield(p, devour, 4f);
                // Unlike the other cases, this row is added after wielding. The 0.982 row plus the
                // sigil's 0.018 is expected to make a chance of 1, so the one 10-damage hit should
                // add 90, which is 1.8% of 5000 health.
                Rows(new Mod(Stat.MaxHealthHitChance, 0.982f, false) { Form = Form.Flat });
                var big = SgBoar(p, 3f, -1.2f, 5000f);
                mine.Add(big);
                yield return W(0.8f);
                Calm(mine);
                int beforeHit = BossSigilPowers.HealthHits;
                big.Damage(SgHit(p, big, 10f, Skills.SkillType.Swords));
                yield return W(ArenaBumpsMax);
                Line("  max health hit: chance " + F(Progress.Current.Stats.Get(Stat.MaxHealthHitChance)) + ", share "
                    + F(Progress.Current.Stats.Get(Stat.MaxHealthHitShare), "0.###") + ", hits +"
                    + (BossSigilPowers.HealthHits - beforeHit) + ", extra damage "
                    + F(BossSigilPowers.LastHealthHit) + " (expected 1, 0.018, 1, 90 = 1.8% of 5000)");
                Clear(p);

                // These rows touch only melee damage and attack speed, so the spell bonuses read
                // below are expected to equal the gifts alone.
                Rows(
                    new Mod(Stat.DamagePct, 0.5f, false) { Overs = new Subject[] { Subject.Melee } },
                    new Mod(Stat.AttackSpeedPct, ArenaBumpsMax, false));
                var broken = SgSocketed(p, "SwordIron", "PT_SigilBrokenChains", 'r');
                yield return Wield(p, broken, 4f);
                // The same sigil is socketed twice, once into a sword and once into a helmet, and
                // both are wielded before the stats are read.
                var kall = SgSocketed(p, "HelmetLeather", "PT_SigilBrokenChains", 'r');
                yield return Wield(p, kall, 4f);
                yield return W(ArenaBumpsMax);
                var ks = Progress.Current.Stats;
                Line("  Kall: spell damage gift " + F(BossSigilPowers.SpellDamageGift(ks)) + ", cast speed gift "
                    + F(BossSigilPowers.CastSpeedGift(ks)) + ", spell damage bonus "
                    + F(CombatCategories.DamageBonus(Skills.SkillType.ElementalMagic, false, ks)) + ", spell speed bonus "
                    + F(CombatCategories.SpeedBonus(CombatCategory.Spell, ks)) + " (expected 0.2, 0.12, 0.2, 0.12 with no other spell rows)");
                Clear(p);

                Rows();
                // The jump stat and prior ownership of the node are captured before the cape goes
                // on, so the log can show the +0.15 change and whether the node was bought on its
                // own.
                float freeJump = Progress.Current.Stats.Get(Stat.JumpPct);
                bool alreadyHad = Progress.Current.Allocated.Contains("own11151");
                var wing = SgSocketed(p, "CapeDeerHide", "PT_SigilFrostWing", 'r');
                yield return Wield(p, wing, 4f);
                yield return W(ArenaBumpsMax);
                var line = BossSigils.LineFor("PT_SigilFrostWing", BossSigils.Slot.Cape);
                // The ?? fallback prints MISSING instead of throwing when the sigil line maps to
                // no node.
                Line("  Allocates: node " + (BossSigils.NodeOf(line)?.Id ?? "MISSING") + " '" + Plain(BossSigils.Text(line, 1f, true))
                    + "', bought before " + B(alreadyHad) + ", allocated now "
                    + B(Progress.Current.IsAllocated("own11151")) + ", jump " + F(freeJump)
                    + " -> " + F(Progress.Current.Stats.Get(Stat.JumpPct))
                    + " (expected own11151 'Allocates Feather', False, True, +0.15)");
                // Removing the cape should drop the node again unless it was bought, which is why
                // alreadyHad was captured earlier.
                p.UnequipItem(wing, true);
                yield return W(ArenaBumpsMax);
                Line("  cape off: allocated " + B(Progress.Current.IsAllocated("own11151"))
                    + " (expected False unless bought)");
            }
            finally
            {
                // Null entries are filtered out before the list is passed to Gone.
                Gone(mine.Where(x => x != null).ToList());
                // Both flags are static and shared with combat code, so they are reset here as
                // well in case a case failed between setting and clearing them.
                Conditions.NowBlocking = false;
                Conditions.NowParrying = false;
            }
        }
    }
}
