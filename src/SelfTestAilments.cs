/*
 * Checks chance-based ailments by hitting spawned dummies with identical damage under different
 * mod rows and comparing what each dummy carries afterwards. AilChance1027Step prepares the player
 * and arena, then runs AcChance for bleeding and poison and AcLayers for the flammability, tar and
 * conductivity gauges, each wrapped in Safe. Both fill an AcResult array through AcCase, one slot
 * per case, and judge only after every case has run. Every verdict goes through Ac, which counts
 * failures in the shared acBad tally that the step zeroes at its start and reports at its end.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {

        /// <summary>
        /// Prints one PASS or FAIL line indented by two spaces and bumps acBad on failure; callers
        /// zero acBad and read it for their summary.
        /// </summary>
        static void Ac(bool ok, string text)
        {
            if (!ok) acBad++;
            Line("  " + (ok ? "PASS " : "FAIL ") + text);
        }

        // Chance to inflict bleeding and poison, then flammability, tar and conductivity
        static IEnumerator AilChance1027Step(Player p)
        {
            // ErrStart and ErrStop bracket the step, and ErrStop's result goes into the summary
            // line.
            ErrStart();
            // acBad is shared with other steps that use Ac, so it must be zeroed before the first
            // check here.
            acBad = 0;
            Clear(p);
            Rows(new Mod[0]);
            p.SetGodMode(true);
            yield return ToArena(p);
            yield return Safe("bleeding and poison by chance", AcChance(p));
            yield return Safe("flammability, tar and conductivity", AcLayers(p));
            // Clearing again afterwards keeps this step's rows and player state out of the next
            // step.
            Clear(p);
            Rows(new Mod[0]);
            Line("  ailchance1027: " + (acBad == 0 ? "OK" : acBad + " FAIL(s)") + "; errors: " + ErrStop());
        }

        // identical hits shaped by the case's rows alone, always with the keystone that
        // takes the crit bonus away; reads the dummy's bleeding, poison, burn and gauges
        static IEnumerator AcCase(Player p, AcResult[] into, int i, HitData.DamageTypes dmg,
            int hits, bool tar, params Mod[] rows)
        {
            // The case's rows are copied into an array one longer so CritNoBonus can be appended
            // without touching the caller's array; two rows become three.
            Mod[] crit = new Mod[rows.Length + 1];
            rows.CopyTo(crit, 0);
            crit[rows.Length] = new Mod(Stat.CritNoBonus, 1, false);
            Rows(crit);
            yield return W(0.4f);
            Vector3 fwd = p.transform.forward;
            var t = RcSpawn("Greydwarf", p.transform.position + fwd * 3f, -fwd);
            if (t == null) { into[i] = default; yield break; }
            t.SetMaxHealth(3000f);
            t.SetHealth(3000f);
            Calm(new List<Character> { t });
            // Damage modifiers go back to their default so the hits land without the creature's
            // own modifiers, and damage types compare fairly.
            t.m_damageModifiers = default(HitData.DamageModifiers);
            yield return W(0.3f);
            try
            {
                // Tar goes on before any hit, so every hit of the case sees it.
                if (tar) t.GetSEMan().AddStatusEffect(SEMan.s_statusEffectTared, true);
                for (int h = 0; h < hits; h++)
                {
                    // Health is refilled before each hit, so repeated hits never kill the dummy
                    // and each one lands on a full 3000.
                    t.SetHealth(3000f);
                    var hit = new HitData
                    {
                        m_skill = Skills.SkillType.Unarmed,
                        m_point = t.GetCenterPoint(),
                        m_dir = fwd,
                        m_damage = dmg
                    };
                    hit.SetAttacker(p);
                    // Results are read once after the last hit, so multi-hit cases report the
                    // state built up over all of them.
                    t.Damage(hit);
                }
                into[i] = new AcResult
                {
                    Ok = true,
                    Bleed = Combat.BleedLeft(t),
                    PoisonLeft = DamagingAilments.PacketsLeft(t, Subject.Poisoning),
                    Poisons = DamagingAilments.Count(t, Subject.Poisoning),
                    Ignite = AilmentGauges.Level(t, AilmentGauges.Kind.Ignite),
                    Roll = AilmentGauges.RollChance(t, AilmentGauges.Kind.Ignite),
                    Shock = AilmentGauges.Level(t, AilmentGauges.Kind.Shock),
                    Shocked = ShockAilment.Current(t),
                    Burn = DamagingAilments.PacketsLeft(t, Subject.Burning)
                };
            }
            finally
            {
                ZNetScene.instance.Destroy(t.gameObject);
            }
            yield return W(0.2f);
        }

        /// <summary>
        /// Builds a flat AilmentBuildPct row aimed at one ailment; the checks read value 1 as +100%
        /// chance and 2.5 as 250%.
        /// </summary>
        static Mod AcFlat(Subject ail, float v)
        {
            return new Mod(Stat.AilmentBuildPct, v, false) { Form = Form.Flat, Overs = new[] { ail } };
        }

        static IEnumerator AcChance(Player p)
        {
            // Nine cases, read by index below: 0 to 4 are bleeding from slash or pierce, 5 to 8
            // are poison.
            var acRes = new AcResult[9];
            var slash = new HitData.DamageTypes { m_slash = 40f };
            var pierce = new HitData.DamageTypes { m_pierce = 40f };
            var poison = new HitData.DamageTypes { m_poison = 40f };
            // Case 0 is six slashing hits with no added chance, to show the base bleed chance is
            // 0.
            yield return AcCase(p, acRes, 0, slash, 6, false);
            yield return AcCase(p, acRes, 1, slash, 1, false, AcFlat(Subject.Bleeding, 1f));
            // Case 2 is 50% flat with 100% increased, 0.5 × 2 = 100%, so a single hit must bleed.
            yield return AcCase(p, acRes, 2, slash, 1, false, AcFlat(Subject.Bleeding, 0.5f), new Mod(Stat.AilmentBuildPct, 1, false) { Form = Form.Inc, Overs = new[] { Subject.Bleeding } });
            // Case 3 is piercing with full bleed chance but no source row, and must leave no
            // wound.
            yield return AcCase(p, acRes, 3, pierce, 3, false, AcFlat(Subject.Bleeding, 1f));
            // Case 4 adds an AilmentSource row aimed at Piercing and Bleeding; its bleed is
            // compared with case 1's slashing bleed.
            yield return AcCase(p, acRes, 4, pierce, 1, false, AcFlat(Subject.Bleeding, 1f), new Mod(Stat.AilmentSource, 1, false) { Overs = new[] { Subject.Piercing, Subject.Bleeding } });
            yield return AcCase(p, acRes, 5, poison, 6, false);
            // Cases 6 to 8 use 250% and 900% flat poison chance, the last with a +2 Limit row for
            // poisoning.
            yield return AcCase(p, acRes, 6, poison, 1, false, AcFlat(Subject.Poisoning, 2.5f));
            yield return AcCase(p, acRes, 7, poison, 1, false, AcFlat(Subject.Poisoning, 9f));
            yield return AcCase(p, acRes, 8, poison, 1, false, AcFlat(Subject.Poisoning, 9f), new Mod(Stat.Limit, 2, false) { Overs = new[] { Subject.Poisoning } });
            Rows(new Mod[0]);
            foreach (var r in acRes)
            {
                // One missing dummy ends the checks with a single failure, because the comparisons
                // by index would read empty slots.
                if (!r.Ok) { Ac(false, "a dummy did not spawn"); yield break; }
            }
            Ac(acRes[0].Bleed == 0f,
                string.Format("6 slashing hits without bleeding chance: no wound ({0:0.#} left) - base chance is 0%",
                    acRes[0].Bleed));
            Ac(acRes[1].Bleed > 0f,
                string.Format("+100% bleeding chance: one slashing hit bleeds ({0:0.#} to come)", acRes[1].Bleed));
            Ac(acRes[2].Bleed > 0f,
                string.Format("+50% chance with 100% increased = 100%: one hit bleeds ({0:0.#})", acRes[2].Bleed));
            Ac(acRes[3].Bleed == 0f,
                string.Format("piercing alone does not bleed even with +100% chance ({0:0.#})", acRes[3].Bleed));
            // share is the piercing bleed over the slashing bleed for equal 40 damage; 12 over 40
            // gives 0.3, which must sit within 0.05 of the pierce-share tunable. It is 0 when case
            // 1 did not bleed, which avoids dividing by zero.
            float share = acRes[1].Bleed > 0f ? acRes[4].Bleed / acRes[1].Bleed : 0f;
            Ac(acRes[4].Bleed > 0f
                && Mathf.Abs(share - Tunables.Of("ailment.bleeding.pierce-share")) <= 0.05f,
                string.Format("Piercing Wounds: 40 piercing bleeds {0:0.#}, ×{1:0.##} of 40 slashing (expected ×{2:0.##})",
                    acRes[4].Bleed, share, Tunables.Of("ailment.bleeding.pierce-share")));
            Ac(acRes[5].Poisons == 0,
                string.Format("6 poison hits without poison chance: {0} poisons", acRes[5].Poisons));
            // The check allows 2 or 3 stacks at 250%, matching two whole stacks plus a partial
            // chance at a third.
            Ac(acRes[6].Poisons == 2 || acRes[6].Poisons == 3,
                string.Format("250% poison chance: {0} stacks from one hit (expected 2 or 3)", acRes[6].Poisons));
            // At 900% the count must stop at 3, the base limit, and with the +2 Limit row case 8
            // must reach exactly 5.
            Ac(acRes[7].Poisons == 3,
                string.Format("900% poison chance at the base limit: {0} stacks (expected 3)", acRes[7].Poisons));
            Ac(acRes[8].Poisons == 5,
                string.Format("900% poison chance with +2 poison limit: {0} stacks (expected 5)", acRes[8].Poisons));
            // Poison left per stack is total packets over stack count. The 900% and 250% values
            // must agree within 5% of the 250% one, showing each stack carries the hit's damage
            // whatever the chance. A zero stack count gives 0, which fails.
            float dripAt9 = acRes[7].Poisons > 0 ? acRes[7].PoisonLeft / acRes[7].Poisons : 0f;
            float dripAt2 = acRes[6].Poisons > 0 ? acRes[6].PoisonLeft / acRes[6].Poisons : 0f;
            Ac(dripAt9 > 0f && dripAt2 > 0f && Mathf.Abs(dripAt9 - dripAt2) <= dripAt2 * 0.05f,
                string.Format("each poison stack carries the hit's own damage: {0:0.#} left per stack at 900%, {1:0.#} at 250%",
                    dripAt9, dripAt2));
        }

        // Flammability, tar and conductivity - fire and lightning put layers on the
        // victim's gauge, tar adds to what one fire hit rolls
        static IEnumerator AcLayers(Player p)
        {
            // Six cases: fire 0 to 3 (one hit, three hits, tarred, +100% flammability) and
            // lightning 4 to 5 (+100% conductivity, then also +100% shock effect).
            var acRes = new AcResult[6];
            var fire = new HitData.DamageTypes { m_fire = 300f };
            var bolt = new HitData.DamageTypes { m_lightning = 300f };
            yield return AcCase(p, acRes, 0, fire, 1, false);
            yield return AcCase(p, acRes, 1, fire, 3, false);
            yield return AcCase(p, acRes, 2, fire, 1, true);
            yield return AcCase(p, acRes, 3, fire, 1, false, AcFlat(Subject.Burning, 1f));
            yield return AcCase(p, acRes, 4, bolt, 1, false, AcFlat(Subject.Shock, 1f));
            yield return AcCase(p, acRes, 5, bolt, 1, false, AcFlat(Subject.Shock, 1f), new Mod(Stat.AilmentEffectPct, 1, false) { Form = Form.Inc, Overs = new[] { Subject.Shock } });
            Rows(new Mod[0]);
            foreach (var r in acRes)
            {
                if (!r.Ok) { Ac(false, "a dummy did not spawn"); yield break; }
            }
            // Expected gauge from one hit is per-threshold × damage ÷ (max health × threshold).
            // With per-threshold 0.1 and threshold 0.1 that is 0.1 × 300 ÷ 300 = 0.1, or 10%.
            float one = Tunables.Of("ailment.flammability.per-threshold") * 300f / (3000f * Tunables.Of("ailment.threshold"));
            Ac(Mathf.Abs(acRes[0].Ignite - one) <= 0.005f,
                string.Format("one 300 fire hit leaves {0:0.#}% flammability (expected {1:0.#}%)", acRes[0].Ignite * 100f, one * 100f));
            // Three hits must give three times the one-hit layer, within a wider 0.01.
            Ac(Mathf.Abs(acRes[1].Ignite - 3f * one) <= 0.01f,
                string.Format("three hits stack the layers: {0:0.#}% (expected {1:0.#}%)", acRes[1].Ignite * 100f, 3f * one * 100f));
            float tar = Tunables.Of("ailment.flammability.tared");
            // On the tarred dummy the roll must equal its layers plus the tar tunable, capped at
            // 1; on the clean dummy it must equal the one-hit layer alone.
            Ac(Mathf.Abs(acRes[2].Roll - Mathf.Min(1f, acRes[2].Ignite + tar)) <= 0.005f
                && Mathf.Abs(acRes[0].Roll - one) <= 0.005f,
                string.Format("tar adds flammability: a hit rolls {0:0.#}% on a tarred target ({1:0.#}% layers + {2:0}% tar), {3:0.#}% on a clean one (expected {4:0.#}%)",
                    acRes[2].Roll * 100f, acRes[2].Ignite * 100f, tar * 100f, acRes[0].Roll * 100f, one * 100f));
            Ac(acRes[3].Burn > 0f,
                string.Format("+100% flammability: one fire hit ignites ({0:0.#} burning to come)", acRes[3].Burn));
            // The shock amount must equal shock.base exactly, whatever the hit size, and case 5's
            // +100% increased effect must double it.
            Ac(Mathf.Abs(acRes[4].Shocked - Tunables.Of("shock.base")) <= 0.001f,
                string.Format("+100% conductivity: shocked for {0:0.#}% (expected the fixed {1:0}%)", acRes[4].Shocked * 100f, Tunables.Of("shock.base") * 100f));
            Ac(Mathf.Abs(acRes[5].Shocked - Tunables.Of("shock.base") * 2f) <= 0.001f,
                string.Format("+100% shock effect: {0:0.#}% (expected {1:0}%)", acRes[5].Shocked * 100f, Tunables.Of("shock.base") * 200f));
            // The conductivity layer on the gauge is checked apart from the shock it produced.
            Ac(acRes[4].Shock > 0f,
                string.Format("lightning leaves a conductivity layer on the gauge: {0:0.#}%", acRes[4].Shock * 100f));
        }
    }
}
