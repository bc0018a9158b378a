using System;

namespace PassiveTree;

/// <summary>
/// Bit flags; one hit can carry several, so each value must stay a distinct single bit.
/// </summary>
[Flags]
public enum HitTag
{
  None = 0,
  Slam = 1,
  Aftershock = 2,
  Strike = 4,
  StrikeCopy = 8,
  Area = 16, // 0x00000010
  Spore = 32, // 0x00000020
  Created = 64, // 0x00000040
  Transferred = 128, // 0x00000080
  Repeated = 256, // 0x00000100
  Phantom = 512, // 0x00000200
  Blast = 1024, // 0x00000400
  FirstLoadedShot = 2048, // 0x00000800
  LastLoadedShot = 4096, // 0x00001000
  /// <summary>
  /// Bits 13 to 19 are unused; the values jump to bit 20.
  /// </summary>
  Spectral = 1048576, // 0x00100000
  /// <summary>
  /// Bit 26, placed out of order; the values are not ascending.
  /// </summary>
  LivingSteel = 67108864, // 0x04000000
  Echo = 2097152, // 0x00200000
  Mine = 4194304, // 0x00400000
  ChainSecond = 8388608, // 0x00800000
  AmmoSwitched = 16777216, // 0x01000000
  AmmoRepeated = 33554432, // 0x02000000
  /// <summary>
  /// Bit 29 is the highest used; bits 27 and 28 are left free.
  /// </summary>
  Resonance = 536870912, // 0x20000000
  Gem = 134217728, // 0x08000000
}

public enum HitSource
{
  Secondary,
  Attack,
  Spell,
}

/// <summary>
/// Each field holds one contribution form, matching the Form enum by name.
/// </summary>
public struct SourcePart
{
  public float Native;
  public float Flat;
  public float Inc;
  public float More;
}

/// <summary>
/// Names match the SourcePart fields.
/// </summary>
public enum Form { Native, Flat, Inc, More }

public enum DmgType { Blunt, Slash, Pierce, Fire, Frost, Lightning, Poison, Spirit }

public enum DefenceBase { Armour, Evasion, RuneShield, ArmourEvasion, ArmourRuneShield, EvasionRuneShield }

public enum ShieldKind { Round, Tower, Buckler }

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

public enum BrewKind { None, Potion, Mead, Oil }

[Flags]
public enum EquipmentProfessions
{
  None = 0,
  /// <summary>
  /// Bit flags, so one item can need several professions.
  /// </summary>
  Smith = 1 << 0,
  Tanner = 1 << 1,
  Runecarver = 1 << 2,
  Builder = 1 << 3,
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
  /// Count marks the number of slots and is not a slot itself.
  /// </summary>
  Count,
}

public enum Condition
{
  None, Airborne, InWater, Standing, Comfort, Fed,
  Night, Rested, FullHealth, Running, CritRecent, HurtRecent,
  KilledRecent, BlockedRecent, OnTrail, Gathered, OnShip,
  LowHealth, LowStamina, LowEitr, LowShield,
  FullStamina, FullEitr, FullShield,
  Blocking, Parrying,
  ChoppedRecent, MinedRecent,
  OnRoad, OutOfCombat, Crafting, Building,
  HitRecent, ShieldUp, Attacking, Casting, Sitting,
  Sprinting, Sneaking, Day, Raining, ClearSky, Windy,
  Near, Wet, ParriedRecent, TorchLit, Moving, Sheltered,
  ComboFinisher, EmptyShield, NextHitAfterParry, NextHitOnBrokenTarget,
  OffHandFree, Encumbered, MeadEffectActive, NearFullAdrenaline,
  OnBurningGround, OnChilledGround, OnShockedGround, OnPoisonedGround,
  Burning, Recovering, NextAttackAfter, AmmoSwitched, FlightWas,
  ReceiverLowHealth, ReceiverFullDurability, ReceiverNotFiring
}

public enum DangerTheme { Physical, Fire, Frost, Lightning, Poison, Spirit }

public enum CreatedKind { None, Spore, IceCrystal, ArmourShard, Bell }

/// <summary>
/// Declared in ascending order; trader rolls start from Common.
/// </summary>
public enum ItemRarity
{
  Common,
  Magic,
  Rare,
  Unique,
  Legendary,
}

public enum NodeSize { Root, Small, Notable, Keystone, Mastery, Travel, Cross, Socket, Portal, Starter }

public enum AttrUnit { Quantity, Percent, Rate }

public enum AffixKind { Standard, Conditional, PerStat }

public enum AffixSource
{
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
}

public enum GlowKind { Effect, Area, Warn, Beacon }

public enum CombatCategory { None, Spell, Melee, Ranged }

public enum GroundSource { Spell, EmberTrail, WoundToGround, EarthMemory }

public enum GroundType { Fire, Frost, Lightning, Poison, Physical }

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

public static class Panel
{
  public const string Home = "";
}

public static class LinkWarden
{
  public const string Key = "asc-link-warden";
}

public static class RuneZone
{
  /// <summary>
  /// A constant, so code branching on it is fixed at compile time.
  /// </summary>
  public const bool Enabled = false;
}

public static class Caps
{
  /// <summary>
  /// Named as a lower bound on damage taken, as a fraction.
  /// </summary>
  public const float DamageTakenFloor = 0.4f;
  /// <summary>
  /// Negative, named as a cap on stamina cost reduction.
  /// </summary>
  public const float StaminaCost = -0.85f;
  /// <summary>
  /// Named as the resistance cap, as a fraction.
  /// </summary>
  public const float Resist = 0.75f;
}
