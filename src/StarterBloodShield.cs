using System;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using Object = UnityEngine.Object;
using BepInEx.Bootstrap;

namespace PassiveTree
{
    /// <summary>
    /// Shield whose absorb amount is the larger of the shield's remaining absorb
    /// (<c>m_totalAbsorbDamage - m_damage</c>) and the skill level. Damage taken is
    /// reset, per-level and world-level scaling are switched off and the duration
    /// is fixed at 30 seconds.
    /// </summary>
    public class StarterBloodShield : SE_Shield
    {
        public override void SetLevel(int itemLevel, float skillLevel)
        {
            // Keeps whatever absorb is left from the current shield when it exceeds the skill
            // level; a spent or overdrawn shield contributes zero, never a negative amount.
            m_absorbDamage = Mathf.Max(Mathf.Max(0f,
                m_totalAbsorbDamage - m_damage), skillLevel);
            // Cleared after the carry-over is read, so the next reapplication starts its
            // remaining-absorb count from the new amount.
            m_damage = 0f;
            m_absorbDamagePerSkillLevel = 0f;
            m_absorbDamageWorldLevel = 0f;
            m_ttlPerItemLevel = 0;
            m_ttl = 30f;
            // Zero level and skill here so the base scaling, already switched off above, cannot
            // add to the absorb or duration.
            base.SetLevel(0, 0f);
        }
    }
}
