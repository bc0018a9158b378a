/*
 * Shared enums, a constants class and one ground struct. Enum values follow declaration order from
 * 0, so inserting or reordering members renumbers every later member and changes any value stored
 * or compared as an int.
 */
using System;
using UnityEngine;

namespace PassiveTree
{
    public enum AffixKind
    {
        Standard,
        Conditional,
        PerStat,
    }

    public enum AffixSource
    {
        /// <summary>
        /// None sits at 0, so it is what default(AffixSource) and an unset field hold.
        /// </summary>
        None,
        Stat,
        FoodHealth,
        FoodStamina,
        FoodEitr,
        Comfort,
        RestedStacks,
        MissingHealthPct,
        Health,
        Stamina,
        Eitr,
        StreakLinks,
        MaxHealth,
        MaxStamina,
        MaxEitr,
        Shield,
        MaxShield,
        Armour,
        Level,
        MissingStaminaPct,
        MissingEitrPct,
        MissingShieldPct,
        Adrenaline,
        MaxAdrenaline,
        Rage,
        MaxRage,
        MissingRagePct,
        Fortification,
        MaxFortification,
        MissingFortificationPct,
        MissingHealth,
        FallHeight,
        MaxCarryCapacity,
        GroundDistance,
        PreventedPhysicalDamage,
        ItemArmourHelmet,
        ItemRuneHelmet,
        ItemArmourBody,
        AdditionalProjectilesFromNode,
        DistinctAmmunitionFiredRecently,
        CriticalChanceFocus,
        CriticalMultiplierFocus,
        TargetImpaleStacks,
        TargetElementalAilments,
        BoltsFiredRecently,
        AdrenalineOverflowPct,
        ReservedEitr,
        BlocksRecently,
        ActiveMeads,
        ItemDurabilityBody,
        OwnShock,
        CorruptedEquipped,
        DistinctMasteries,
        EnergyConsumed,
        CorruptedMagicJewels,
        TargetPeckedCharges,
        IncreasesOf,
    }

    public enum AttrUnit
    {
        Quantity,
        Percent,
        Rate,
    }

    public enum Branch
    {
        Core,
        Melee,
        Defense,
        Survival,
        Building,
        Gathering,
        Exploration,
        Ranged,
        Magic,
        War,
        Steel,
        Flesh,
        Wind,
        Eitr,
        Toil,
    }

    public enum BrewKind
    {
        None,
        Potion,
        Mead,
        Oil,
    }

    public static class Caps
    {
        /// <summary>
        /// Const values are copied into the code that uses them at compile time, so changing one
        /// needs the referencing assemblies rebuilt.
        /// </summary>
        public const float DamageTakenFloor = 0.4f;
        public const float StaminaCost = -0.85f;
        public const float Resist = 0.75f;
    }

    public enum CombatCategory
    {
        /// <summary>
        /// None at 0 is the default, distinct from the three real categories.
        /// </summary>
        None,
        Spell,
        Melee,
        Ranged,
    }

    public enum Condition
    {
        /// <summary>
        /// None at 0 is what an unset Condition holds.
        /// </summary>
        None,
        Airborne,
        InWater,
        Standing,
        Comfort,
        Fed,
        Night,
        Rested,
        FullHealth,
        Running,
        CritRecent,
        HurtRecent,
        KilledRecent,
        BlockedRecent,
        OnTrail,
        Gathered,
        OnShip,
        LowHealth,
        LowStamina,
        LowEitr,
        LowShield,
        FullStamina,
        FullEitr,
        FullShield,
        Blocking,
        Parrying,
        ChoppedRecent,
        MinedRecent,
        OnRoad,
        OutOfCombat,
        Crafting,
        Building,
        HitRecent,
        ShieldUp,
        Attacking,
        Casting,
        Sitting,
        Sprinting,
        Sneaking,
        Day,
        Raining,
        ClearSky,
        Windy,
        Near,
        Wet,
        ParriedRecent,
        TorchLit,
        Moving,
        Sheltered,
        ComboFinisher,
        EmptyShield,
        NextHitAfterParry,
        NextHitOnBrokenTarget,
        OffHandFree,
        Encumbered,
        MeadEffectActive,
        NearFullAdrenaline,
        OnBurningGround,
        OnChilledGround,
        OnShockedGround,
        OnPoisonedGround,
        Burning,
        Recovering,
        NextAttackAfter,
        AmmoSwitched,
        FlightWas,
        ReceiverLowHealth,
        ReceiverFullDurability,
        ReceiverNotFiring,
        InCombat,
        Buffed,
        NotLowHealth,
    }

    public enum CreatedKind
    {
        None,
        Spore,
        IceCrystal,
        ArmourShard,
        Bell,
        RockSpike,
        EarthWall,
    }

    public enum DangerTheme
    {
        Physical,
        Fire,
        Frost,
        Lightning,
        Poison,
        Spirit,
    }

    public enum DefenceBase
    {
        Armour,
        Evasion,
        RuneShield,
        ArmourEvasion,
        ArmourRuneShield,
        EvasionRuneShield,
    }

    public enum DmgType
    {
        Blunt,
        Slash,
        Pierce,
        Fire,
        Frost,
        Lightning,
        Poison,
        Spirit,
    }

    public enum EquipSlot
    {
        None,
        Helmet,
        Body,
        Legs,
        Shoulder,
        Shield,
        Utility,
        Quiver,
        /// <summary>
        /// Count is the last member and equals the number of members before it, 8, so it can size
        /// arrays indexed by slot.
        /// </summary>
        Count,
    }

    /// <summary>
    /// Each profession is a distinct power of two, so several combine in one value: Smith |
    /// Runecarver is 5, and None is 0 with no flag set.
    /// </summary>
    [Flags]
    public enum EquipmentProfessions
    {
        None = 0,
        Smith = 1,
        Tanner = 2,
        Runecarver = 4,
        Builder = 8,
    }

    /// <summary>Native, flat addition, increase or multiplication.</summary>
    public enum Form
    {
        Native,
        Flat,
        Inc,
        More,
    }

    public enum GlowKind
    {
        Effect,
        Area,
        Warn,
        Beacon,
    }

    /// <summary>
    /// GroundLayer is a struct, so assignment copies it, and changing a field on a copy leaves the
    /// stored layer unchanged.
    /// </summary>
    public struct GroundLayer
    {
        public GroundType Type;
        public float Dps;
        public float Build;
        public float BuildBonus;
        public float Effect;
        public float Pen;
        public bool Control;
        public long AilmentOwner;
        public float Infused;
        public float Ref;
    }
}
