using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        // Lands the hit, with frost worth a quarter of a gauge, on a fresh calm boar 3 m ahead and
        // writes the chill gauge it left into fills[slot]; the boar is taken away after.
        static IEnumerator FillGauge(Player p, Vector3 fwd, float[] fills, HitData hit, int slot)
        {
            Character boar = RcSpawn("Boar", p.transform.position + fwd * 3f, -fwd);
            if (boar == null) { Ac(false, "a boar for the frost gauge did not spawn"); yield break; }
            Calm(new List<Character> { boar });
            boar.m_damageModifiers = default(HitData.DamageModifiers);
            yield return W(0.3f);
            hit.m_damage.m_frost = EnemyDifficulty.BaseMaxHealth(boar) * Ailments.Full * 0.25f;
            hit.m_point = boar.GetCenterPoint();
            hit.m_dir = fwd;
            boar.Damage(hit);
            yield return W(0.3f);
            fills[slot] = AilmentGauges.Level(boar, AilmentGauges.Kind.Chill);
            ZNetScene.instance.Destroy(boar.gameObject);
            yield return W(0.2f);
        }
    }
}
