/*
 * Runs an in-game check that increased minion damage multiplies a minion's hits without a cap. It
 * places a ghost dummy six units ahead of the player on the flat plane, summons a bone-call minion
 * two units ahead, and then applies three minion damage bonuses in turn, measuring the health the
 * dummy loses each time. Rows replaces the active mods on each call.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        /// <summary>Summons a bone minion next to a ghost dummy and checks that
        /// increased minion damage scales the damage it deals without a cap.</summary>
        private static IEnumerator MinionDamageTest(Player p)
        {
            ErrStart();
            Acc tally = default(Acc);
            tally.bad = 0;
            StarterStaves.Call call = StarterStaves.CallOf("PT_StaffBoneCall");
            Vector3 forward = p.transform.forward;
            // Zeroing y keeps the dummy and the minion on the player's horizontal plane, even when
            // the player is looking up or down.
            forward.y = 0f;
            forward.Normalize();
            Character dummy = GhostDummy(p.transform.position + forward * 6f, -forward);
            Rows(new Mod[] { new Mod(Stat.MaxEitrFlat, 2500f, false) { Form = Form.Flat } });
            yield return W(0.6f);

            Effects.RecomputeFood(p);
            p.AddEitr(99999f);
            Character minion;
            StarterStaves.Summon(p, call, 1, p.transform.position + forward * 2f, out minion, false, 1, null, -1f);
            yield return W(1.5f);

            // Bonuses are fractions: +100% and +300% increased give multipliers 1+1=2 and 1+3=4.
            float[] bonuses = new float[] { 0f, 1f, 3f };
            float[] lost = new float[bonuses.Length];
            for (int i = 0; i < bonuses.Length; i++)
            {
                // The max-eitr row is repeated because every Rows call replaces the whole set.
                Rows(new Mod[]
                {
                    new Mod(Stat.MaxEitrFlat, 2500f, false) { Form = Form.Flat },
                    new Mod(Stat.DamagePct, bonuses[i], false) { Form = Form.Inc, Overs = new Subject[] { Subject.Minion } }
                });
                yield return W(2.5f);

                // Refilling health means each hit is measured from the same full bar.
                dummy.SetHealth(dummy.GetMaxHealth());
                float before = dummy.GetHealth();
                HitData hit = new HitData();
                hit.m_damage.m_blunt = 100f;
                hit.m_point = dummy.GetCenterPoint();
                // The dummy takes the hit as coming from the minion, so the minion damage modifier
                // is what scales it.
                hit.SetAttacker(minion);
                dummy.Damage(hit);
                yield return W(0.3f);

                lost[i] = before - dummy.GetHealth();
                Line(string.Format("    +{0:0}% minion damage: 100 blunt -> {1:0.#} lost", bonuses[i] * 100f, lost[i]));
            }

            // Example: losses of 50, 100 and 200 give ratios 2.00 and 4.00, within the 0.15 and
            // 0.25 tolerances.
            F(lost[0] > 0f && Mathf.Abs(lost[1] / lost[0] - 2f) < 0.15f && Mathf.Abs(lost[2] / lost[0] - 4f) < 0.25f,
                string.Format("minion damage scales without a cap: x{0:0.00} at +100%, x{1:0.00} at +300% (expected x2 and x4)",
                    lost[1] / Mathf.Max(0.01f, lost[0]), lost[2] / Mathf.Max(0.01f, lost[0])),
                ref tally);
            if (minion != null) ZNetScene.instance.Destroy(minion.gameObject);
            if (dummy != null) ZNetScene.instance.Destroy(dummy.gameObject);
            // An empty set clears every test mod, including the max-eitr bonus.
            Rows(Array.Empty<Mod>());
            Line("  miniondmg: " + (tally.bad == 0 ? "OK" : tally.bad.ToString() + " problem(s)"));
            Line("  errors: " + ErrStop());
        }
    }
}
