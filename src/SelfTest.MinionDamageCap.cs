/*
 * Coroutine that places a dummy ahead of the player, summons a minion, and has that minion land
 * the same 100-blunt hit at +0%, +100% and +300% increased minion damage. It compares the health
 * lost across the hits, then removes both characters and reports the problem count and the errors
 * collected since ErrStart.
 */
using System.Collections;
using UnityEngine;

namespace PassiveTree;

public static partial class SelfTest
{
    private static IEnumerator MinionDamageCapStep(Player p)
    {
        ErrStart();
        Tally tally = default(Tally);
        tally.bad = 0;
        StarterStaves.Call call = StarterStaves.CallOf("PT_StaffBoneCall");
        // Flattening then normalising keeps the spawn offsets horizontal and in whole units.
        Vector3 fwd = p.transform.forward; fwd.y = 0f; fwd.Normalize();
        Character dummy = GhostDummy(p.transform.position + fwd * 6f, -fwd);
        Rows(new Mod(Stat.MaxEitrFlat, 2500f, false) { Form = Form.Flat });
        yield return W(0.6f);

        Effects.RecomputeFood(p);
        p.AddEitr(99999f);
        Character minion;
        StarterStaves.Summon(p, call, 1, p.transform.position + fwd * 2f, out minion, false, 1, null, -1f);
        yield return W(1.5f);

        float[] bonuses = new float[] { 0f, 1f, 3f };
        float[] lost = new float[bonuses.Length];
        for (int i = 0; i < bonuses.Length; i++)
        {
            // Inc bonuses 0, 1 and 3 should give 1x, 2x and 4x damage.
            Rows(new Mod(Stat.MaxEitrFlat, 2500f, false) { Form = Form.Flat },
                 new Mod(Stat.DamagePct, bonuses[i], false) { Form = Form.Inc, Overs = new Subject[] { Subject.Minion } });
            yield return W(2.5f);

            // Each hit starts from full health, so a large hit is not clipped by the dummy dying.
            dummy.SetHealth(dummy.GetMaxHealth());
            float before = dummy.GetHealth();
            HitData hit = new HitData();
            hit.m_damage.m_blunt = 100f;
            hit.m_point = dummy.GetCenterPoint();
            hit.SetAttacker(minion);
            dummy.Damage(hit);
            yield return W(ArenaBumpsMax);

            lost[i] = before - dummy.GetHealth();
            Line($"    +{bonuses[i] * 100f:0}% minion damage: 100 blunt -> {lost[i]:0.#} lost");
        }

        // Damage of 20, 40 and 80 gives x2 and x4 and passes; 20, 40 and 60 gives x3 and fails.
        // Max guards the message against dividing by zero.
        Check(lost[0] > 0f && Mathf.Abs(lost[1] / lost[0] - 2f) < 0.15f && Mathf.Abs(lost[2] / lost[0] - 4f) < 0.25f,
            $"minion damage scales without a cap: x{lost[1] / Mathf.Max(0.01f, lost[0]):0.00} at +100%, x{lost[2] / Mathf.Max(0.01f, lost[0]):0.00} at +300% (expected x2 and x4)",
            ref tally);

        if (minion != null)
            ZNetScene.instance.Destroy(minion.gameObject);
        if (dummy != null)
            ZNetScene.instance.Destroy(dummy.gameObject);
        Rows();
        Line("  miniondmg: " + (tally.bad == 0 ? "OK" : tally.bad + " problem(s)"));
        Line("  errors: " + ErrStop());
    }
}
