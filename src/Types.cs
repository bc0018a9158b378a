/*
 * Holds shared enums, a ground-layer record and cap constants used across the passive tree code.
 * Enum members take implicit sequential values, except EquipmentProfessions, whose flags combine
 * bitwise.
 */
using System;

namespace PassiveTree;

public enum Form { Native, Flat, Inc, More, Ramp }

public enum DmgType { Blunt, Slash, Pierce, Fire, Frost, Lightning, Poison, Spirit }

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
  Agi,
  Ascended,
  Axes,
  Bear,
  Bite,
  Blood,
  BoarSpear,
  Bone,
  Brawn,
  Claw,
  Cold,
  Combat,
  CrownN,
  Death,
  Debilitation,
  Defence,
  Disciple,
  Discipline,
  Dormant,
  Earth,
  East,
  Elegance,
  Emberheart,
  EscapeComfort,
  Etched,
  Evasion,
  Fang,
  Fate,
  Finesse,
  Finesse2,
  Fire,
  FireThunderE,
  Fists,
  Flower,
  Flux,
  Foot,
  Forg,
  Growth,
  Guile,
  Haste,
  Hearth,
  Hunt,
  Instinct,
  Ire,
  Iron,
  Jotun,
  Last,
  Legion,
  Life,
  Marsh,
  Mind,
  MinionEitr,
  Moose,
  Negotiation,
  OwnRouteToEast,
  OwnRouteToSouth,
  OwnRouteToWest,
  PoWS,
  Resistance,
  Rime,
  Rogue,
  Seidr,
  Shield,
  Shock,
  Sky,
  Sorrow,
  Soul,
  South,
  Spark,
  Spell,
  Spirit,
  Stubborn,
  Thunder,
  Tide,
  ToolboxFar,
  Vara,
  Venom,
  WarLess,
  Ward,
  WaterMagic,
  Weave,
  West,
  Whisper,
  Wild,
  Wood,
  Woods,
}

/// <summary>
/// Each profession is one bit, so Smith | Runecarver is 5, and None (0) means no profession.
/// </summary>
[Flags]
public enum EquipmentProfessions
{
  None = 0,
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
  /// Count comes after the last real slot, so its value, 8, equals the number of members before it,
  /// None included.
  /// </summary>
  Count,
}

public enum DangerTheme { Physical, Fire, Frost, Lightning, Poison, Spirit }

public enum AttrUnit { Quantity, Percent, Rate }

public enum AffixKind { Standard, Conditional, PerStat }

/// <summary>
/// None is 0, so a default CombatCategory value means no category.
/// </summary>
public enum CombatCategory { None, Spell, Melee, Ranged }

/// <summary>
/// GroundLayer is a value type, so changing a copy does not change the stored layer.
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

public static class Caps
{
  public const float DamageTakenFloor = 0.4f;
  public const float StaminaCost = -0.85f;
  public const float Resist = 0.75f;
}
