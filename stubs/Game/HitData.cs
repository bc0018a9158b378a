// Stand-in for the host game: HitData (one hit's damage and its kinds), as the plug-in uses and patches it.
using System;
using System.Collections.Generic;
using UnityEngine;

public class HitData
{
    public short m_variant;
    public float m_eitrAdd;
    public void ApplyModifier(float multiplier) { m_damage.Modify(multiplier); }
    /// <summary>
    /// Does nothing here; the game scales the blockable damage kinds down by the share left after
    /// the blocked amount.
    /// </summary>
    public void BlockDamage(float damage) { }
    public float GetTotalBlockableDamage() { return m_damage.GetTotalBlockableDamage(); }
    public DamageTypes m_damage;
    public Vector3 m_point;
    public Vector3 m_dir;
    public HitType m_hitType;
    public bool m_ranged;
    public Skills.SkillType m_skill;
    public float m_staggerMultiplier = 1f;
    public float m_pushForce;
    public short m_toolTier;
    public Collider m_hitCollider;
    public float m_skillRaiseAmount = 1f;
    public bool m_blockable;
    public bool m_dodgeable;
    public int m_statusEffectHash;
    public float m_skillLevel;
    public float m_backstabBonus = 1f;
    public short m_itemLevel;
    public byte m_itemWorldLevel;
    public bool m_ignorePVP;
    public short m_weakSpot = -1;
    public float m_healthReturn;
    public float m_radius;
    public ZDOID m_attacker;

    public HitData() { }
    public HitData(float damage) { m_damage.m_damage = damage; }

    /// <summary>
    /// Writes nothing here; the game writes each hit field into the package so the hit can travel
    /// over the network, and Deserialize reads them back in the same order.
    /// </summary>
    public void Serialize(ref ZPackage pkg) { }
    public void Deserialize(ref ZPackage pkg) { }
    public HitData Clone() { return (HitData)MemberwiseClone(); }
    public void ApplyArmor(float ac) { m_damage.ApplyArmor(ac); }
    public void SetAttacker(Character attacker) { m_attacker = attacker != null ? attacker.GetZDOID() : default; }
    public Character GetAttacker()
    {
        GameObject go = m_attacker.IsNone() || ZNetScene.instance == null ? null : ZNetScene.instance.FindInstance(m_attacker);
        return go != null ? go.GetComponent<Character>() : null;
    }
    public bool HaveAttacker() { return !m_attacker.IsNone(); }
    public float GetTotalDamage() { return m_damage.GetTotalDamage(); }
    /// <summary>
    /// Always Normal, with no change to the damage, here; the game applies each damage kind's
    /// modifier to its amount and reports the most significant one.
    /// </summary>
    public DamageModifier ApplyResistance(DamageModifiers modifiers, out DamageModifier significantModifier) { significantModifier = DamageModifier.Normal; return DamageModifier.Normal; }
    public bool CheckToolTier(int minToolTier, bool alwaysAllowTierZero = false) { return m_toolTier >= minToolTier; }

    public enum DamageType { Damage = 1, Blunt = 2, Slash = 4, Pierce = 8, Chop = 16, Pickaxe = 32, Fire = 64, Frost = 128, Lightning = 256, Poison = 512, Spirit = 1024 }
    public enum DamageModifier { Normal, Resistant, Weak, Immune, Ignore, VeryResistant, VeryWeak, SlightlyResistant, SlightlyWeak }
    public enum HitType : byte { Undefined, EnemyHit, PlayerHit, Fall, Burning, Frozen, Poisoned, EdgeOfWorld, Impact, Tree, Self, Structural, Turret, Catapult, Freezing, StatusEffect, DoT }

    public struct DamageModPair
    {
        public DamageType m_type;
        public DamageModifier m_modifier;
    }

    public struct DamageModifiers
    {
        public DamageModifier m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit, m_nonPlayer;

        public DamageModifiers Clone() { return this; }
        public void Apply(List<DamageModPair> modifiers)
        {
            if (modifiers == null) return;
            foreach (DamageModPair p in modifiers) Set(p.m_type, p.m_modifier);
        }
        public DamageModifier GetModifier(DamageType type)
        {
            switch (type)
            {
                case DamageType.Blunt: return m_blunt;
                case DamageType.Slash: return m_slash;
                case DamageType.Pierce: return m_pierce;
                case DamageType.Chop: return m_chop;
                case DamageType.Pickaxe: return m_pickaxe;
                case DamageType.Fire: return m_fire;
                case DamageType.Frost: return m_frost;
                case DamageType.Lightning: return m_lightning;
                case DamageType.Poison: return m_poison;
                case DamageType.Spirit: return m_spirit;
            }
            return DamageModifier.Normal;
        }
        private void Set(DamageType type, DamageModifier m)
        {
            switch (type)
            {
                case DamageType.Blunt: m_blunt = m; break;
                case DamageType.Slash: m_slash = m; break;
                case DamageType.Pierce: m_pierce = m; break;
                case DamageType.Chop: m_chop = m; break;
                case DamageType.Pickaxe: m_pickaxe = m; break;
                case DamageType.Fire: m_fire = m; break;
                case DamageType.Frost: m_frost = m; break;
                case DamageType.Lightning: m_lightning = m; break;
                case DamageType.Poison: m_poison = m; break;
                case DamageType.Spirit: m_spirit = m; break;
            }
        }
    }

    public struct DamageTypes
    {
        public void IncreaseEqually(float totalDamageIncrease, bool seedByTotal = false) { }
        public float m_damage, m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit, m_nonPlayer;

        public DamageTypes Clone() { return this; }
        public float GetTotalPhysicalDamage() { return m_blunt + m_slash + m_pierce; }
        public float GetTotalElementalDamage() { return m_fire + m_frost + m_lightning; }
        public float GetTotalStaggerDamage() { return m_blunt + m_slash + m_pierce + m_lightning; }
        public float GetTotalBlockableDamage() { return m_blunt + m_slash + m_pierce + m_fire + m_frost + m_lightning + m_poison + m_spirit; }
        public float GetTotalDamage() { return m_damage + m_blunt + m_slash + m_pierce + m_chop + m_pickaxe + m_fire + m_frost + m_lightning + m_poison + m_spirit; }
        public void Add(DamageTypes other, int multiplier = 1)
        {
            m_damage += other.m_damage * multiplier; m_blunt += other.m_blunt * multiplier; m_slash += other.m_slash * multiplier;
            m_pierce += other.m_pierce * multiplier; m_chop += other.m_chop * multiplier; m_pickaxe += other.m_pickaxe * multiplier;
            m_fire += other.m_fire * multiplier; m_frost += other.m_frost * multiplier; m_lightning += other.m_lightning * multiplier;
            m_poison += other.m_poison * multiplier; m_spirit += other.m_spirit * multiplier;
        }
        public void Modify(float multiplier)
        {
            m_damage *= multiplier; m_blunt *= multiplier; m_slash *= multiplier; m_pierce *= multiplier; m_chop *= multiplier;
            m_pickaxe *= multiplier; m_fire *= multiplier; m_frost *= multiplier; m_lightning *= multiplier; m_poison *= multiplier; m_spirit *= multiplier;
        }
        /// <summary>
        /// Leaves damage unchanged here, and the static overload returns its input; the game lowers
        /// the damage kinds by the armor value.
        /// </summary>
        public void ApplyArmor(float ac) { }
        public static float ApplyArmor(float dmg, float ac) { return dmg; }
    }
}
