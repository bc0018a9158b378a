/*
 * Coroutines that land one scripted hit on a spawned dummy and check how immobilize behaves next
 * to the crit keystone and next to duration and build-up rows. AgonyCase sets the rows and spawns
 * a Greydwarf ahead of the player. It lifts the dummy to 3000 health, hits it with 60 fire plus 60
 * frost credited to the player, and stores the health lost, burn packets, ignite and chill gauges
 * and immobilize in a shared result slot. AgonyImmobilize runs one such case, then reads
 * Immobilize.Duration and Immobilize.ChanceFor directly under several row sets and passes each
 * verdict to Agony.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {

        // one hit with a keystone and a DoT: the mechanical extremes and the scaling axis
        static IEnumerator AgonyCase(Player p, AgonyResult[] into, int i, Skills.SkillType skill, params Mod[] rows)
        {
            // The rows go in before the spawn and the wait, so the hit below is taken under them.
            Rows(rows);
            yield return W(0.4f);
            Vector3 fwd = p.transform.forward;
            // The dummy stands 3 units ahead, turned to face the player, and fwd is reused as the
            // hit direction.
            var t = RcSpawn("Greydwarf", p.transform.position + fwd * 3f, -fwd);
            if (t == null)
            {
                // A missing dummy leaves the slot at its default and ends the case without any
                // hit.
                into[i] = default;
                yield break;
            }
            // At 3000 health a 120-damage hit is far from lethal, so the dummy lives long enough
            // to have its ailments read.
            t.SetMaxHealth(3000f);
            t.SetHealth(3000f);
            Calm(new List<Character> { t });
            yield return W(0.3f);
            try
            {
                // HpLoss is health before minus health after this one Damage call.
                float before = t.GetHealth();
                var hit = new HitData
                {
                    m_skill = skill,
                    m_point = t.GetCenterPoint(),
                    m_dir = fwd
                };
                // Fire and frost are the types whose burn, ignite and chill results are read
                // below.
                hit.m_damage.m_fire = 60f;
                hit.m_damage.m_frost = 60f;
                // SetAttacker ties the hit to the player.
                hit.SetAttacker(p);
                t.Damage(hit);
                // Everything is read right after the hit, including whether the immobilize status
                // effect is on the dummy at this moment.
                into[i] = new AgonyResult
                {
                    HpLoss = before - t.GetHealth(),
                    Burn = DamagingAilments.PacketsLeft(t, Subject.Burning),
                    Ignite = AilmentGauges.Level(t, AilmentGauges.Kind.Ignite),
                    Chill = AilmentGauges.Level(t, AilmentGauges.Kind.Chill),
                    Ok = true,
                    Immobilized = t.GetSEMan().HaveStatusEffect(Immobilize.Hash)
                };
            }
            finally
            {
                // The finally destroys the dummy even if reading a result throws, so no dummy
                // outlives its case.
                ZNetScene.instance.Destroy(t.gameObject);
            }
            yield return W(0.2f);
        }

        // With crit chance taken to 0 and only crits afflicting, the hit is not a
        // crit, yet the immobilize chance goes on rolling and lands
        static IEnumerator AgonyImmobilize(Player p)
        {
            // The -1 crit chance row keeps the hit from being a crit, so with OnlyCritsAfflict in
            // the set no damaging ailment may come from it.
            var noCrit = new Mod(Stat.CritChance, -1, false);
            var rows = new List<Mod>
            {
                new Mod(Stat.CritNoBonus, 1, false),
                new Mod(Stat.CritMultiplierAsDot, 1, false),
                new Mod(Stat.OnlyCritsAfflict, 1, false),
                noCrit,
                new Mod(Stat.ImmobilizeChance, 1, false)
            };
            var one = new AgonyResult[1];
            // Immobilize.Applied is read before the case, so the difference counts applications
            // during it: a second sign besides the status effect.
            int before = Immobilize.Applied;
            yield return AgonyCase(p, one, 0, Skills.SkillType.Unarmed, rows.ToArray());
            // Passes only if the dummy spawned, immobilize shows by either sign, and burn and
            // chill both stay at 0.
            Agony(one[0].Ok && (one[0].Immobilized || Immobilize.Applied > before) && one[0].Burn == 0f && one[0].Chill == 0f,
                string.Format("keystone non-crit with 100% immobilize chance: immobilized {0} (applied {1}), burn {2:0.#}, chill {3:0.##}",
                    one[0].Immobilized, Immobilize.Applied - before, one[0].Burn, one[0].Chill));

            // general ailment and buff duration leave the immobilize duration standing
            Rows(new Mod[0]);
            yield return W(0.3f);
            // Baselines with no rows; the two duration checks compare against baseDur, while
            // baseChance is only printed.
            float baseDur = Immobilize.Duration(Progress.Current.Stats);
            float baseChance = Immobilize.ChanceFor(null, false, Progress.Current.Stats, Subjects.None);
            // Each row is +100% increased (value 1): general ailment duration, status duration,
            // and ailment duration aimed at Subject.Ailment.
            Rows(new[] { new Mod(Stat.AilmentDurationPct, 1, false) { Form = Form.Inc },
                         new Mod(Stat.StatusDurationPct, 1, false) { Form = Form.Inc },
                         new Mod(Stat.AilmentDurationPct, 1, false) { Form = Form.Inc, Overs = new[] { Subject.Ailment } } });
            yield return W(0.3f);
            float moreDur = Immobilize.Duration(Progress.Current.Stats);
            // Any change above 0.001 s would mean these rows reach immobilize.
            Agony(Mathf.Abs(moreDur - baseDur) < 0.001f,
                string.Format("+100% ailment duration, ailment and buff duration, ailment-chip duration: immobilize {0:0.##} s -> {1:0.##} s (unchanged)", baseDur, moreDur));

            // its own row does scale it - the same way it chips - and on its own name
            Rows(new[] { new Mod(Stat.AilmentDurationPct, 1, false) { Form = Form.Inc, Overs = new[] { Subject.Immobilize } } });
            yield return W(0.3f);
            float ownDur = Immobilize.Duration(Progress.Current.Stats);
            // +100% is checked only as more than half again the base, so a 2 s base must come out
            // above 3 s.
            Agony(ownDur > baseDur * 1.5f,
                string.Format("+100% immobilize duration (its own chip) still works: {0:0.##} s -> {1:0.##} s", baseDur, ownDur));

            // the apply chance is its own number: ailment build-up leaves it standing
            Rows(new[] { new Mod(Stat.ImmobilizeChance, 0.2f, false),
                         new Mod(Stat.AilmentBuildPct, 0.5f, false) { Form = Form.Inc },
                         new Mod(Stat.AilmentBuildPct, 0.5f, false) { Form = Form.Inc, Overs = new[] { Subject.Ailment } } });
            yield return W(0.3f);
            float ailChance = Immobilize.ChanceFor(null, false, Progress.Current.Stats, Subjects.None);
            Rows(new[] { new Mod(Stat.ImmobilizeChance, 0.2f, false),
                         new Mod(Stat.AilmentBuildPct, 0.5f, false) { Form = Form.Inc, Overs = new[] { Subject.Immobilize } } });
            yield return W(0.3f);
            float ownChance = Immobilize.ChanceFor(null, false, Progress.Current.Stats, Subjects.None);
            // Expected numbers: 0.2 with build-up aimed at Ailment stays 0.20, and +50% aimed at
            // Immobilize gives 0.2 × 1.5 = 0.30, each within 0.001.
            Agony(Mathf.Abs(ailChance - 0.20f) < 0.001f && Mathf.Abs(ownChance - 0.30f) < 0.001f,
                string.Format("ailment build-up leaves immobilize chance at 20%: {0:0.#}%; immobilize build-up +50% -> {1:0.#}% (expected 30), base {2:0.#}%",
                    ailChance * 100f, ownChance * 100f, baseChance * 100f));

            // Rows are emptied so later steps start with no mods.
            Rows(new Mod[0]);
        }
    }
}
