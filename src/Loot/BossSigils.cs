/*
 * Holds the table of boss sigil lines and turns each line into modifiers and tooltip text. A
 * lookup starts from a socketed sigil entry. Its root name and version pick the matching Line, and
 * Read swaps in old numbers for versions below OldBefore. PowerIn then sets the multiplier from
 * the sigil's stage, the socket kind, the item's corruption and its grip. ModsOf and LocalModsOf
 * scale the Power numbers, except Steady ones, and run the line's builders. AddStats gathers the
 * non-local modifiers from worn gear, while LocalMods yields an item's own ones. Text writes the
 * line with links whose keys Scale parses back to show how a number scales with the current stats.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using UnityEngine;

namespace PassiveTree.Loot {
  // Boss sigils: socketed into gear, each adds a line of modifiers that
  // depends on the slot the gear is made for.
  public static class BossSigils {
    /// <summary>
    /// The gear kinds a line can be made for. SlotOf maps an item's tags to one of them, and
    /// slotWords holds the English label for each.
    /// </summary>
    public enum Slot {
      Weapon, TowerShield, Buckler, RoundShield, Helmet, Chest, Legs, Cape,
      MagicWeapon, MagicShield
    }
    /// <summary>
    /// Every Slot value once, weapons first, then the four shields, then the armour pieces.
    /// </summary>
    public static readonly Slot[] Order = { Slot.Weapon, Slot.MagicWeapon,
      Slot.TowerShield, Slot.Buckler, Slot.RoundShield, Slot.MagicShield,
      Slot.Helmet, Slot.Chest, Slot.Legs, Slot.Cape };
    // The words a plan names a target slot with.
    public static readonly string[] PlanTargets = { "weapon", "tower-shield",
      "buckler", "round-shield", "helmet", "chest", "legs", "cape",
      "magic-weapon" };
    // One line of what a sigil does in the slots it is made for: its
    // text, its numbers and the modifiers it builds from them.
    public sealed class Line {
      /// <summary>
      /// Sigil is the root name that LineFor, LinesOf and Known compare against. Id must be unique
      /// per line, because it keys the translation ("sigil." + Id), the scaling link and the calcs
      /// cache. Text is the English fallback whose {n} holes Text() fills in.
      /// </summary>
      public string Sigil, Id, Text;
      // The slots this line is made for.
      public Slot[] Slots;
      // The numbers that scale with the sigil's power.
      public float[] Power = { };
      // Numbers shown after those in Power, never scaled.
      public float[] Fixed = { };
      /// <summary>
      /// When set, Text formats the line with this node's title in place of numbers, and Allocated
      /// reports the node NodeOf finds for it.
      /// </summary>
      public string Node = null;
      /// <summary>
      /// A local line's Build modifiers reach the character only through LocalMods on the item the
      /// sigil sits in; AddStats skips the line entirely.
      /// </summary>
      public bool Local;
      /// <summary>
      /// Fallback names that NodeOf matches against tree node names when Node is not a key in
      /// Tree.Nodes.
      /// </summary>
      public string[] NodeNames = null;
      /// <summary>
      /// Gets the numbers from Scaled, one per Power entry and in the same order, and returns the
      /// modifiers. Fixed values are never passed to it.
      /// </summary>
      public System.Func<float[], Mod[]> Build = null;
      /// <summary>
      /// Modifiers that LocalMods yields for the item whether or not the line is Local. The tower
      /// and parry lines use it for the shield's own block power or parry, while their Build
      /// carries the global thorns increase.
      /// </summary>
      public System.Func<float[], Mod[]> LocalBuild = null;
      // Indexes into Power of the numbers that do not scale with power.
      public int[] Steady = null;
      // The versions a line is read at: from Since on, and before Until
      // where that is not 0.
      public int Since = 0, Until = 0;
      // The numbers read at versions below OldBefore, where set.
      public float[] Old = null;
      // Set on a line read at its old numbers.
      public bool Legacy;
      // Whether this line's numbers grow with the item's socket count.
      public bool Grip;
      /// <summary>
      /// Example: a line with Since 0 and Until 2 reads at version 1 but not at 2 or 3, and its
      /// ".v2" replacement with Since 2 reads from 2 onward. So the two never both match one
      /// version, and LineFor cannot pick the wrong one.
      /// </summary>
      public bool Reads(int version) {
        return version >= Since && (Until == 0 || version < Until);
      }
      /// <summary>
      /// Versions below this read Old instead of Power. It is 2 by default and 3 on the
      /// oath-devourer helmet and chest lines, so those keep their old numbers at version 2 as
      /// well.
      /// </summary>
      public int OldBefore = 2;
    }
    /// <summary>
    /// How one shown number scales. Title and Unit label it. Now takes the stats, the base value
    /// and the tip to fill with its factors, and returns the value after scaling.
    /// </summary>
    public sealed class Calc {
      public string Title, Unit;
      public System.Func<StatSet, float, StatText.ScaleTip, float> Now;
    }
    /// <summary>
    /// Colour of the linked numbers that Val writes into a line's text.
    /// </summary>
    const string White = "#FFFFFF";
    public const float AirborneEvery = 1.2f;
    public const float AirborneRadius = 80;
    public const float RetortSeconds = 1;
    public const float RetortRadius = 4;
    public const float ExplosionRadius = 5;
    public const string FeatherNode = "own11151";
    /// <summary>
    /// Searched in table order by LineFor, so if two lines ever shared a sigil, a slot and a
    /// version, the first would win. Power holds numbers as shown in percent; each Build turns them
    /// into fractions with Pct, so 7.5 becomes 0.075.
    /// </summary>
    public static readonly Line[] Lines = {
      new Line {
        // Local and Grip together: the gain is scoped to this weapon through Subject.Item, and
        // GripOf can multiply it by the item's socket multiplier. At version 1, Read swaps the 7.5
        // for the Old 20.
        Sigil = "PT_SigilFirstStorm", Id = "first-storm.weapon",
        Slots = new[] { Slot.Weapon }, Local = true, Grip = true,
        Text = "Gain {0}% of this weapon's physical damage as extra lightning damage",
        Power = new[] { 7.5f }, Old = new[] { 20f },
        Build = v => new[] { LocalGain(Pct(v[0]), Subject.Lightning) } },
      new Line {
        Sigil = "PT_SigilFirstStorm", Id = "first-storm.cape",
        Slots = new[] { Slot.Cape }, Until = 2,
        Text = "{0}% increased area of auras\n+{1}% lightning resistance",
        Power = new[] { 15f, 8f },
        Build = v => new[] { Inc(Stat.AreaPct, Pct(v[0]), Subject.Aura),
          Share(Stat.ResistancePct, Pct(v[1]), Subject.Lightning) } },
      new Line {
        Sigil = "PT_SigilAncientRoots", Id = "ancient-roots.weapon",
        Slots = new[] { Slot.Weapon },
        Text = "{0}% of thorns added to attack damage",
        Power = new[] { 35f },
        Build = v => new[] { new Mod(Stat.DamagePct, Pct(v[0]), false) {
          // The amount comes from the Thorns stat (From Stat, Source Thorns, Per 1) and is limited
          // to attacks by Overs. CalcsOf gives this id its own thorns-share calculation for the
          // scaling link.
          Form = Form.Flat, From = AffixSource.Stat, Source = Stat.Thorns,
          Per = 1f, Overs = new[] { Subject.Attack } } } },
      new Line {
        Sigil = "PT_SigilAncientRoots", Id = "ancient-roots.tower",
        Slots = new[] { Slot.TowerShield },
        Text = "{0}% increased block power of this shield\n{1}% increased thorns",
        Power = new[] { 20f, 15f },
        LocalBuild = v => new[] { LocalInc(Stat.BlockPowerPct, Pct(v[0])) },
        Build = v => new[] { Inc(Stat.Thorns, Pct(v[1])) } },
      new Line {
        Sigil = "PT_SigilAncientRoots", Id = "ancient-roots.parry",
        Slots = new[] { Slot.Buckler, Slot.RoundShield },
        Text = "{0}% increased parry bonus of this shield\n{1}% increased thorns",
        Power = new[] { 25f, 15f },
        LocalBuild = v => new[] { LocalInc(Stat.ParryBonusPct, Pct(v[0])) },
        Build = v => new[] { Inc(Stat.Thorns, Pct(v[1])) } },
      new Line {
        Sigil = "PT_SigilAncientRoots", Id = "ancient-roots.chest",
        Slots = new[] { Slot.Chest },
        Text = "{0}% increased thorns",
        Power = new[] { 25f },
        Build = v => new[] { Inc(Stat.Thorns, Pct(v[0])) } },
      new Line {
        Sigil = "PT_SigilGraveMire", Id = "grave-mire.shield",
        Slots = new[] { Slot.TowerShield, Slot.Buckler, Slot.RoundShield, Slot.MagicShield },
        Until = 2,
        Text = "{0}% of thorns damage converted to poison\n+{1}% poison resistance",
        Power = new[] { 50f, 10f },
        Build = v => new[] { Share(Stat.Conversion, Pct(v[0]), Subject.Thorns, Subject.Poison),
          Share(Stat.ResistancePct, Pct(v[1]), Subject.Poison) } },
      new Line {
        Sigil = "PT_SigilFrostWing", Id = "frost-wing.cape",
        Slots = new[] { Slot.Cape },
        Text = "{0}% reduced fall damage\n{1}% increased movement speed while airborne",
        Power = new[] { 30f, 10f },
        Build = v => new[] { Inc(Stat.FallDamagePct, -Pct(v[0])),
          When(Inc(Stat.MoveSpeedPct, Pct(v[1])), Condition.Airborne) } },
      new Line {
        Sigil = "PT_SigilFrostWing", Id = "frost-wing.weapon",
        Slots = new[] { Slot.Weapon }, Local = true, Grip = true,
        Text = "Gain {0}% of this weapon's physical damage as extra frost damage",
        Power = new[] { 7.5f }, Old = new[] { 15f },
        Build = v => new[] { LocalGain(Pct(v[0]), Subject.Frost) } },
      new Line {
        Sigil = "PT_SigilAshenCrown", Id = "ashen-crown.chest",
        Slots = new[] { Slot.Chest }, Until = 2,
        Text = "+{0}% to maximum fire resistance\n{1}% increased health regeneration",
        Power = new[] { 3f, 20f },
        Build = v => new[] { Flat(Stat.ResistanceCap, Pct(v[0]), Subject.Fire),
          Inc(Stat.HealthRegenPct, Pct(v[1])) } },
      new Line {
        Sigil = "PT_SigilLastFlame", Id = "last-flame.helmet",
        Slots = new[] { Slot.Helmet },
        Text = "{0}% increased burning damage\nHits penetrate {1}% fire resistance",
        Power = new[] { 25f, 8f },
        Build = v => new[] { Inc(Stat.AilmentDamagePct, Pct(v[0]), Subject.Burning),
          Share(Stat.PenetrationPct, Pct(v[1]), Subject.Fire) } },
      new Line {
        Sigil = "PT_SigilBrokenChains", Id = "broken-chains.weapon",
        Slots = new[] { Slot.MagicWeapon },
        Text = "{0}% of increases to attack damage also apply to spell damage",
        Power = new[] { 40f },
        Build = v => new[] { Share(Stat.ModifierTransferPct, Pct(v[0]),
          Subject.DamageBonuses, Subject.Spell) } },
      new Line {
        Sigil = "PT_SigilBrokenChains", Id = "broken-chains.helmet",
        Slots = new[] { Slot.Helmet },
        Text = "{0}% of increases to attack speed also apply to cast speed",
        Power = new[] { 40f },
        Build = v => new[] { Share(Stat.ModifierTransferPct, Pct(v[0]),
          Subject.AttackSpeedBonuses, Subject.Spell) } },
      new Line {
        Sigil = "PT_SigilFirstOath", Id = "first-oath.weapon",
        Slots = new[] { Slot.Weapon },
        Text = "{0}% of current rune shield added to attack damage",
        Power = new[] { 5f },
        Build = v => new[] { new Mod(Stat.DamagePct, Pct(v[0]), false) {
          // Same shape as the thorns line, but From Shield draws the amount from rune shield, and
          // CalcsOf gives this id a shield-share calculation.
          Form = Form.Flat, From = AffixSource.Shield, Per = 1f,
          Overs = new[] { Subject.Attack } } } },
      new Line {
        Sigil = "PT_SigilOathDevourer", Id = "oath-devourer.weapon",
        Slots = new[] { Slot.Weapon }, Steady = new[] { 1 }, Grip = true,
        Text = "Gain {0}% of this weapon's physical damage as extra spirit damage\n{1}% reduced maximum rune shield",
        Power = new[] { 7.5f, 10f }, Old = new[] { 12f, 10f },
        LocalBuild = v => new[] { LocalGain(Pct(v[0]), Subject.Spirit) },
        Build = v => new[] { Inc(Stat.ShieldPct, -Pct(v[1])) } },
      new Line {
        Sigil = "PT_SigilCrimsonBrood", Id = "crimson-brood.helmet",
        Slots = new[] { Slot.Helmet }, Steady = new[] { 2 },
        Text = "{0}% increased bleeding damage\nBleeding deals its damage {1}% faster\n{2}% reduced healing effect",
        Power = new[] { 25f, 15f, 10f },
        Build = v => new[] { Inc(Stat.AilmentDamagePct, Pct(v[0]), Subject.Bleeding),
          Inc(Stat.DamageOverTimeSpeedPct, Pct(v[1]), Subject.Bleeding),
          Inc(Stat.HealingEffectPct, -Pct(v[2])) } },
      new Line {
        Sigil = "PT_SigilMistHive", Id = "mist-hive.cape",
        Slots = new[] { Slot.Cape },
        Text = "{0}% increased area of auras\n{1}% increased effect duration",
        Power = new[] { 15f, 10f },
        Build = v => new[] { Inc(Stat.AreaPct, Pct(v[0]), Subject.Aura),
          Inc(Stat.EffectDurationPct, Pct(v[1])) } },
      new Line {
        Sigil = "PT_SigilFirstStorm", Id = "first-storm.helmet",
        Slots = new[] { Slot.Helmet }, Until = 2,
        Text = "Hits penetrate {0}% lightning resistance\n{1}% increased shock chance",
        Power = new[] { 8f, 20f },
        Build = v => new[] { Share(Stat.PenetrationPct, Pct(v[0]), Subject.Lightning),
          Inc(Stat.AilmentBuildPct, Pct(v[1]), Subject.Shock) } },
      new Line {
        Sigil = "PT_SigilFirstStorm", Id = "first-storm.chest",
        Slots = new[] { Slot.Chest },
        Text = "{0}% increased attack speed while windy",
        Power = new[] { 10f },
        Build = v => new[] { When(Inc(Stat.AttackSpeedPct, Pct(v[0])), Condition.Windy) } },
      new Line {
        Sigil = "PT_SigilFirstStorm", Id = "first-storm.legs",
        Slots = new[] { Slot.Legs },
        Text = "{0}% increased movement speed\n{1}% reduced stamina cost of running",
        Power = new[] { 6f, 15f },
        Build = v => new[] { Inc(Stat.MoveSpeedPct, Pct(v[0])),
          Inc(Stat.CostPct, -Pct(v[1]), Subject.Run) } },
      new Line {
        Sigil = "PT_SigilFirstStorm", Id = "first-storm.shield",
        Slots = new[] { Slot.TowerShield, Slot.Buckler, Slot.RoundShield, Slot.MagicShield },
        Text = "Gain {0}% of thorns damage as extra lightning damage",
        Power = new[] { 30f },
        Build = v => new[] { Share(Stat.GainAsExtra, Pct(v[0]), Subject.Thorns, Subject.Lightning) } },
      new Line {
        Sigil = "PT_SigilAncientRoots", Id = "ancient-roots.magic",
        Slots = new[] { Slot.MagicWeapon },
        Text = "{0}% of thorns added to spell damage",
        Power = new[] { 20f },
        Build = v => new[] { new Mod(Stat.DamagePct, Pct(v[0]), false) {
          // The spell twin of ancient-roots.weapon. CalcsOf has no case for this id, so its
          // scaling link shows a plain value.
          Form = Form.Flat, From = AffixSource.Stat, Source = Stat.Thorns,
          Per = 1f, Overs = new[] { Subject.Spell } } } },
      new Line {
        Sigil = "PT_SigilAncientRoots", Id = "ancient-roots.helmet",
        Slots = new[] { Slot.Helmet },
        Text = "{0}% increased immobilize chance\n{1}% increased damage against immobilized enemies",
        Power = new[] { 20f, 15f },
        Build = v => new[] { Inc(Stat.AilmentBuildPct, Pct(v[0]), Subject.Immobilize),
          Inc(Stat.DamagePct, Pct(v[1]), Subject.VsImmobilized) } },
      new Line {
        Sigil = "PT_SigilAncientRoots", Id = "ancient-roots.legs",
        Slots = new[] { Slot.Legs },
        Text = "{0}% less knockback taken\n{1}% increased thorns while standing still",
        Power = new[] { 30f, 15f },
        Build = v => new[] { Share(Stat.KnockbackTakenPct, Pct(v[0])),
          When(Inc(Stat.Thorns, Pct(v[1])), Condition.Standing) } },
      new Line {
        Sigil = "PT_SigilAncientRoots", Id = "ancient-roots.cape",
        Slots = new[] { Slot.Cape },
        Text = "{0}% of physical damage taken recovered as health",
        Power = new[] { 8f },
        Build = v => new[] { Share(Stat.Recoup, Pct(v[0]), Subject.Physical) } },
      new Line {
        Sigil = "PT_SigilGraveMire", Id = "grave-mire.weapon",
        Slots = new[] { Slot.Weapon }, Local = true, Grip = true,
        Text = "Gain {0}% of this weapon's physical damage as extra poison damage",
        Power = new[] { 7.5f }, Old = new[] { 12f },
        Build = v => new[] { LocalGain(Pct(v[0]), Subject.Poison) } },
      new Line {
        Sigil = "PT_SigilGraveMire", Id = "grave-mire.helmet",
        Slots = new[] { Slot.Helmet },
        Text = "Enemies can have +{0} of your poisons at the same time\n{1}% increased poison duration",
        Power = new[] { 1f, 15f }, Steady = new[] { 0 },
        Build = v => new[] { Flat(Stat.Limit, v[0], Subject.Poisoning),
          Inc(Stat.AilmentDurationPct, Pct(v[1]), Subject.Poisoning) } },
      new Line {
        Sigil = "PT_SigilGraveMire", Id = "grave-mire.cape",
        Slots = new[] { Slot.Cape },
        Text = "{0}% of poison damage taken recovered as health",
        Power = new[] { 8.5f }, Old = new[] { 10f },
        Build = v => new[] { Share(Stat.Recoup, Pct(v[0]), Subject.Poison) } },
      new Line {
        Sigil = "PT_SigilFrostWing", Id = "frost-wing.helmet",
        Slots = new[] { Slot.Helmet }, Until = 2,
        Text = "{0}% increased chill build-up",
        Power = new[] { 50f },
        Build = v => new[] { Inc(Stat.AilmentBuildPct, Pct(v[0]), Subject.Chill) } },
      new Line {
        Sigil = "PT_SigilFrostWing", Id = "frost-wing.chest",
        Slots = new[] { Slot.Chest },
        Text = "{0}% of incoming physical damage converted to frost damage",
        Power = new[] { 15f },
        Build = v => new[] { Share(Stat.Conversion, Pct(v[0]),
          Subject.Self, Subject.Physical, Subject.Frost) } },
      new Line {
        Sigil = "PT_SigilAshenCrown", Id = "ashen-crown.weapon",
        Slots = new[] { Slot.Weapon }, Until = 2,
        Text = "{0}% increased fire damage against burning enemies",
        Power = new[] { 30f },
        Build = v => new[] { Inc(Stat.DamagePct, Pct(v[0]), Subject.Fire, Subject.VsBurning) } },
      new Line {
        Sigil = "PT_SigilAshenCrown", Id = "ashen-crown.magic",
        Slots = new[] { Slot.MagicWeapon },
        Text = "Spells penetrate {0}% fire resistance",
        Power = new[] { 10f },
        Build = v => new[] { Share(Stat.PenetrationPct, Pct(v[0]), Subject.Fire, Subject.Spell) } },
      new Line {
        Sigil = "PT_SigilAshenCrown", Id = "ashen-crown.shield",
        Slots = new[] { Slot.TowerShield, Slot.Buckler, Slot.RoundShield, Slot.MagicShield },
        Text = "Gain {0}% of thorns damage as extra fire damage",
        Power = new[] { 30f },
        Build = v => new[] { Share(Stat.GainAsExtra, Pct(v[0]), Subject.Thorns, Subject.Fire) } },
      new Line {
        Sigil = "PT_SigilAshenCrown", Id = "ashen-crown.cape",
        Slots = new[] { Slot.Cape },
        Text = "{0}% of fire damage taken recovered as health",
        Power = new[] { 8.5f }, Old = new[] { 10f },
        Build = v => new[] { Share(Stat.Recoup, Pct(v[0]), Subject.Fire) } },
      new Line {
        Sigil = "PT_SigilAshenCrown", Id = "ashen-crown.legs",
        Slots = new[] { Slot.Legs },
        Text = "{0}% increased movement speed while you are burning",
        Power = new[] { 10f },
        Build = v => new[] { When(Inc(Stat.MoveSpeedPct, Pct(v[0])), Condition.Burning) } },
      new Line {
        Sigil = "PT_SigilLastFlame", Id = "last-flame.weapon",
        Slots = new[] { Slot.Weapon },
        Text = "Attacks execute burning enemies at or below {0}% of maximum health",
        Power = new[] { 8f },
        Build = v => new[] { Share(Stat.Execute, Pct(v[0]), Subject.Attack, Subject.VsBurning) } },
      new Line {
        Sigil = "PT_SigilLastFlame", Id = "last-flame.magic",
        Slots = new[] { Slot.MagicWeapon },
        Text = "Spells execute burning enemies at or below {0}% of maximum health",
        Power = new[] { 8f },
        Build = v => new[] { Share(Stat.Execute, Pct(v[0]), Subject.Spell, Subject.VsBurning) } },
      new Line {
        Sigil = "PT_SigilLastFlame", Id = "last-flame.chest",
        Slots = new[] { Slot.Chest }, Until = 2,
        Text = "{0}% increased fire damage while you are burning",
        Power = new[] { 20f },
        Build = v => new[] { When(Inc(Stat.DamagePct, Pct(v[0]), Subject.Fire), Condition.Burning) } },
      new Line {
        Sigil = "PT_SigilLastFlame", Id = "last-flame.legs",
        Slots = new[] { Slot.Legs },
        Text = "{0}% increased movement speed if you killed recently",
        Power = new[] { 15f },
        Build = v => new[] { When(Inc(Stat.MoveSpeedPct, Pct(v[0])), Condition.KilledRecent) } },
      new Line {
        Sigil = "PT_SigilLastFlame", Id = "last-flame.shield",
        Slots = new[] { Slot.TowerShield, Slot.Buckler, Slot.RoundShield, Slot.MagicShield },
        Text = "Burning on you lasts {0}% shorter while your shield is up",
        Power = new[] { 50f },
        Build = v => new[] { When(Inc(Stat.AilmentDurationPct, -Pct(v[0]),
          Subject.Burning, Subject.Self), Condition.ShieldUp) } },
      SpellGain("PT_SigilFirstStorm", "first-storm.magic", 15f, Subject.Lightning, "lightning"),
      SpellGain("PT_SigilGraveMire", "grave-mire.magic", 12f, Subject.Poison, "poison"),
      SpellGain("PT_SigilFrostWing", "frost-wing.magic", 12f, Subject.Frost, "frost"),
      new Line {
        Sigil = "PT_SigilOathDevourer", Id = "oath-devourer.magic",
        Slots = new[] { Slot.MagicWeapon }, Steady = new[] { 1 }, Grip = true,
        Text = "Spells gain {0}% of damage as extra spirit damage\n{1}% reduced maximum rune shield",
        Power = new[] { 7.5f, 10f }, Old = new[] { 12f, 10f },
        Build = v => new[] { SpellGainMod(Pct(v[0]), Subject.Spirit),
          Inc(Stat.ShieldPct, -Pct(v[1])) } },
      new Line {
        Sigil = "PT_SigilGraveMire", Id = "grave-mire.chest",
        Slots = new[] { Slot.Chest },
        Text = "Poison on you lasts {0}% shorter",
        Power = new[] { 40f },
        Build = v => new[] { Inc(Stat.AilmentDurationPct, -Pct(v[0]),
          Subject.Poisoning, Subject.Self) } },
      new Line {
        Sigil = "PT_SigilGraveMire", Id = "grave-mire.legs",
        Slots = new[] { Slot.Legs }, Steady = new[] { 0 },
        Text = "You are not slowed while sprinting",
        Power = new[] { 1f },
        Build = v => new[] { When(new Mod(Stat.SlowImmunity, v[0], false), Condition.Sprinting) } },
      new Line {
        Sigil = "PT_SigilFrostWing", Id = "frost-wing.legs",
        Slots = new[] { Slot.Legs },
        Text = "Chill on you is {0}% weaker",
        Power = new[] { 30f },
        Build = v => new[] { Inc(Stat.AilmentEffectPct, -Pct(v[0]), Subject.Chill, Subject.Self) } },
      new Line {
        Sigil = "PT_SigilAshenCrown", Id = "ashen-crown.helmet",
        Slots = new[] { Slot.Helmet },
        Text = "Burning on you deals {0}% less damage",
        Power = new[] { 30f },
        Build = v => new[] { new Mod(Stat.AilmentDamagePct, -Pct(v[0]), true) {
          // The third Mod argument is true on each line whose text says "more" or "less" and false
          // on the "increased" ones. Here it carries the "less" damage of burning on the player.
          Overs = new[] { Subject.Burning, Subject.Self } } } },
      new Line {
        Sigil = "PT_SigilLastFlame", Id = "last-flame.cape",
        Slots = new[] { Slot.Cape },
        Text = "Enemies you critically hit cannot regain health for {0} s",
        Power = new[] { 4f },
        Build = v => new[] { Flat(Stat.Unhealable, v[0]) } },
      new Line {
        Sigil = "PT_SigilBrokenChains", Id = "broken-chains.martial",
        Slots = new[] { Slot.Weapon },
        Text = "{0}% of increases to spell damage also apply to attack damage",
        Power = new[] { 40f },
        Build = v => new[] { Share(Stat.ModifierTransferPct, Pct(v[0]),
          Subject.DamageBonuses, Subject.Attack) } },
      new Line {
        Sigil = "PT_SigilBrokenChains", Id = "broken-chains.cape",
        Slots = new[] { Slot.Cape },
        Text = "{0}% of increases to cast speed also apply to attack speed",
        Power = new[] { 40f },
        Build = v => new[] { Share(Stat.ModifierTransferPct, Pct(v[0]),
          Subject.CastSpeedBonuses, Subject.Attack) } },
      new Line {
        Sigil = "PT_SigilBrokenChains", Id = "broken-chains.chest",
        Slots = new[] { Slot.Chest },
        Text = "{0}% of increases to maximum health also apply to maximum eitr",
        Power = new[] { 30f },
        Build = v => new[] { Share(Stat.ModifierTransferPct, Pct(v[0]),
          Subject.HealthBonuses, Subject.OfEitr) } },
      new Line {
        Sigil = "PT_SigilBrokenChains", Id = "broken-chains.shield",
        Slots = new[] { Slot.TowerShield, Slot.Buckler, Slot.RoundShield, Slot.MagicShield },
        Text = "{0}% of increases to block power also apply to parry bonus",
        Power = new[] { 100f },
        Build = v => new[] { Share(Stat.ModifierTransferPct, Pct(v[0]), Subject.BlockPowerBonuses) } },
      new Line {
        Sigil = "PT_SigilOathDevourer", Id = "oath-devourer.helmet",
        Slots = new[] { Slot.Helmet }, Steady = new[] { 1 },
        Text = "{0}% more spirit damage for each corrupted item equipped\n{1}% reduced maximum rune shield",
        Power = new[] { 3f, 10f }, Old = new[] { 10f, 10f }, OldBefore = 3,
        Build = v => new[] { new Mod(Stat.DamagePct, Pct(v[0]), true) {
            // From CorruptedEquipped with Per 1 ties the bonus to corrupted items worn. Because
            // OldBefore is 3, versions 1 and 2 still read Old 10 in place of 3.
            From = AffixSource.CorruptedEquipped, Per = 1f, Overs = new[] { Subject.Spirit } },
          Inc(Stat.ShieldPct, -Pct(v[1])) } },
      new Line {
        Sigil = "PT_SigilOathDevourer", Id = "oath-devourer.chest",
        Slots = new[] { Slot.Chest }, Steady = new[] { 1 },
        Text = "{0}% more maximum health for each corrupted item equipped\n-{1}% to all resistances",
        Power = new[] { 3f, 8f }, Old = new[] { 10f, 8f }, OldBefore = 3,
        Build = v => new[] { new Mod(Stat.MaxHealthPct, Pct(v[0]), true) {
            // Same scaling as the helmet line but on maximum health. The resistance loss at index
            // 1 is Steady, so stage and socket never change it.
            From = AffixSource.CorruptedEquipped, Per = 1f },
          Share(Stat.ResistancePct, -Pct(v[1])) } },
      new Line {
        Sigil = "PT_SigilMistHive", Id = "mist-hive.shield",
        Slots = new[] { Slot.TowerShield, Slot.Buckler, Slot.RoundShield, Slot.MagicShield },
        Text = "{0}% increased block power while your companion is near",
        Power = new[] { 15f },
        Build = v => new[] { new Mod(Stat.BlockPowerPct, Pct(v[0]), false) {
          // Built by hand rather than through When, because the gate needs the Companion subject
          // that When's AndWhen call cannot pass.
          Form = Form.Inc,
          Gates = new[] { new Gate(Condition.Near, 0f, Subject.Companion) } } } },
      new Line {
        Sigil = "PT_SigilFrostWing", Id = "frost-wing.shield",
        Slots = new[] { Slot.TowerShield, Slot.Buckler, Slot.RoundShield, Slot.MagicShield },
        Text = "Parrying chills the attacker as a frost hit of {0}% of the parried damage",
        Power = new[] { 30f },
        Build = v => new[] { Share(Stat.FromDamageShare, Pct(v[0]),
          Subject.Chill, Subject.ParryResponse) } },
      new Line {
        Sigil = "PT_SigilCrimsonBrood", Id = "crimson-brood.magic",
        Slots = new[] { Slot.MagicWeapon }, Steady = new[] { 1 },
        Text = "Spells have {0}% chance to cause bleeding\n{1}% less maximum health",
        Power = new[] { 15f, 10f },
        Build = v => new[] { Flat(Stat.AilmentBuildPct, Pct(v[0]), Subject.Bleeding, Subject.Spell),
          Share(Stat.SourceShare, 1f, Subject.Spell, Subject.FromAllDamage, Subject.Bleeding),
          new Mod(Stat.MaxHealthPct, -Pct(v[1]), true) } },
      new Line {
        Sigil = "PT_SigilCrimsonBrood", Id = "crimson-brood.shield",
        Slots = new[] { Slot.TowerShield, Slot.Buckler, Slot.RoundShield, Slot.MagicShield },
        Steady = new[] { 1 },
        Text = "{0}% of piercing damage can cause bleeding\n{1}% less block power",
        Power = new[] { 40f, 10f },
        Build = v => new[] { Share(Stat.SourceShare, Pct(v[0]), Subject.Piercing, Subject.Bleeding),
          new Mod(Stat.BlockPowerPct, -Pct(v[1]), true) } },
      new Line {
        Sigil = "PT_SigilCrimsonBrood", Id = "crimson-brood.cape",
        Slots = new[] { Slot.Cape }, Steady = new[] { 1 },
        Text = "Companions and summons deal {0}% increased damage\nCompanions and summons have {1}% less maximum health",
        Power = new[] { 20f, 10f },
        Build = v => new[] { Inc(Stat.DamagePct, Pct(v[0]), Subject.Companion),
          Inc(Stat.DamagePct, Pct(v[0]), Subject.Minion),
          new Mod(Stat.MaxHealthPct, -Pct(v[1]), true) { Overs = new[] { Subject.Companion } },
          new Mod(Stat.MaxHealthPct, -Pct(v[1]), true) { Overs = new[] { Subject.Minion } } } },
      new Line {
        Sigil = "PT_SigilMistHive", Id = "mist-hive.chest",
        Slots = new[] { Slot.Chest },
        Text = "Your companion has +{0}% to all resistances",
        Power = new[] { 15f },
        Build = v => new[] { Share(Stat.ResistancePct, Pct(v[0]), Subject.Companion) } },
      new Line {
        Sigil = "PT_SigilOtherSide", Id = "other-side.weapon",
        Slots = new[] { Slot.Weapon },
        Text = "{0}% chance to cause a phantom strike\nPhantom strikes also hit the nearest other enemy",
        Power = new[] { 10f },
        Build = v => new[] { Share(Stat.PhantomStrikeChance, Pct(v[0])),
          Flat(Stat.StrikeTargets, 1f, Subject.PhantomStrike) } },
      new Line {
        Sigil = "PT_SigilOtherSide", Id = "other-side.cape",
        Slots = new[] { Slot.Cape },
        Text = "Your next melee hit after a dodge is repeated as a reflected strike",
        Build = v => new[] { new Mod(Stat.RepeatChance, 1f, false) {
          // This line has no Power, so Scaled passes an empty array and Text finds no numbers to
          // fill. The fixed 1 is gated on the next attack after a dodge.
          Overs = new[] { Subject.ReflectedStrike },
          Gates = new[] { new Gate { When = Condition.NextAttackAfter, After = Trigger.Dodge } } } } },
      new Line {
        Sigil = "PT_SigilOtherSide", Id = "other-side.shield",
        Slots = new[] { Slot.TowerShield, Slot.Buckler, Slot.RoundShield, Slot.MagicShield },
        Text = "A successful parry reflects {0}% of the parried hit's damage to the attacker",
        Power = new[] { 100f },
        Build = v => new[] { When(Share(Stat.ReflectPct, Pct(v[0])), Condition.Parrying) } },
      new Line {
        Sigil = "PT_SigilOtherSide", Id = "other-side.magic",
        Slots = new[] { Slot.MagicWeapon },
        Text = "Spells have {0}% chance to repeat as reflected casts",
        Power = new[] { 15f },
        Build = v => new[] { Share(Stat.RepeatChance, Pct(v[0]),
          Subject.ReflectedStrike, Subject.Spell) } },
      new Line {
        Sigil = "PT_SigilBrokenChains", Id = "broken-chains.legs",
        Slots = new[] { Slot.Legs },
        Text = "+{0} projectile",
        Power = new[] { 1f }, Steady = new[] { 0 },
        Build = v => new[] { Flat(Stat.ExtraProjectiles, v[0]) } },
      new Line {
        Sigil = "PT_SigilFirstOath", Id = "first-oath.magic",
        Slots = new[] { Slot.MagicWeapon },
        Text = "{0}% of current rune shield added to spell damage",
        Power = new[] { 5f },
        Build = v => new[] { new Mod(Stat.DamagePct, Pct(v[0]), false) {
          // Spell version of first-oath.weapon. CalcsOf has no case for this id, so its link shows
          // a plain value.
          Form = Form.Flat, From = AffixSource.Shield, Per = 1f,
          Overs = new[] { Subject.Spell } } } },
      new Line {
        Sigil = "PT_SigilFirstOath", Id = "first-oath.chest",
        Slots = new[] { Slot.Chest },
        Text = "{0}% increased maximum rune shield\nRune shield recharge starts {1}% sooner",
        Power = new[] { 15f, 15f },
        Build = v => new[] { Inc(Stat.ShieldPct, Pct(v[0])),
          Inc(Stat.ShieldDelayPct, -Pct(v[1])) } },
      new Line {
        Sigil = "PT_SigilFirstOath", Id = "first-oath.helmet",
        Slots = new[] { Slot.Helmet },
        Text = "Recover {0}% of maximum rune shield on kill",
        Power = new[] { 3f },
        Build = v => new[] { new Mod(Stat.Restore, Pct(v[0]), false) {
          // Restore measured against maximum rune shield (From MaxShield, Per 1), applied to
          // shield and gated on a kill trigger.
          From = AffixSource.MaxShield, Per = 1f, Overs = new[] { Subject.OfShield },
          Gates = new[] { Gate.On(Trigger.Kill, 0f, Subject.None) } } } },
      new Line {
        Sigil = "PT_SigilFirstOath", Id = "first-oath.legs",
        Slots = new[] { Slot.Legs },
        Text = "{0}% increased movement speed while rune shield is full",
        Power = new[] { 8f },
        Build = v => new[] { When(Inc(Stat.MoveSpeedPct, Pct(v[0])), Condition.FullShield) } },
      new Line {
        Sigil = "PT_SigilFirstOath", Id = "first-oath.shield",
        Slots = new[] { Slot.TowerShield, Slot.Buckler, Slot.RoundShield, Slot.MagicShield },
        Text = "{0}% increased block power while rune shield is full",
        Power = new[] { 20f },
        Build = v => new[] { When(Inc(Stat.BlockPowerPct, Pct(v[0])), Condition.FullShield) } },
      new Line {
        Sigil = "PT_SigilFirstOath", Id = "first-oath.cape",
        Slots = new[] { Slot.Cape },
        Text = "{0}% increased rune shield regeneration while rune shield is low",
        Power = new[] { 30f },
        Build = v => new[] { When(Inc(Stat.ShieldRegenPct, Pct(v[0])), Condition.LowShield) } },
      new Line {
        Sigil = "PT_SigilOathDevourer", Id = "oath-devourer.legs",
        Slots = new[] { Slot.Legs }, Steady = new[] { 1 },
        Text = "{0}% increased movement speed\n-{1}% to all resistances",
        Power = new[] { 8f, 5f },
        Build = v => new[] { Inc(Stat.MoveSpeedPct, Pct(v[0])),
          Share(Stat.ResistancePct, -Pct(v[1])) } },
      new Line {
        Sigil = "PT_SigilOathDevourer", Id = "oath-devourer.shield",
        Slots = new[] { Slot.TowerShield, Slot.Buckler, Slot.RoundShield, Slot.MagicShield },
        Steady = new[] { 1 },
        Text = "Gain {0}% of thorns damage as extra spirit damage\n{1}% reduced block power",
        Power = new[] { 40f, 15f },
        Build = v => new[] { Share(Stat.GainAsExtra, Pct(v[0]), Subject.Thorns, Subject.Spirit),
          Inc(Stat.BlockPowerPct, -Pct(v[1])) } },
      new Line {
        Sigil = "PT_SigilOathDevourer", Id = "oath-devourer.cape",
        Slots = new[] { Slot.Cape }, Steady = new[] { 1 },
        Text = "{0}% increased damage against cursed enemies\n-{1}% to all resistances",
        Power = new[] { 20f, 5f },
        Build = v => new[] { Inc(Stat.DamagePct, Pct(v[0]), Subject.VsCursed),
          Share(Stat.ResistancePct, -Pct(v[1])) } },
      new Line {
        Sigil = "PT_SigilCrimsonBrood", Id = "crimson-brood.weapon",
        Slots = new[] { Slot.Weapon }, Steady = new[] { 1 },
        Text = "{0}% increased damage against bleeding enemies\n{1}% less maximum health",
        Power = new[] { 30f, 10f },
        Build = v => new[] { Inc(Stat.DamagePct, Pct(v[0]), Subject.VsBleeding),
          new Mod(Stat.MaxHealthPct, -Pct(v[1]), true) } },
      new Line {
        Sigil = "PT_SigilCrimsonBrood", Id = "crimson-brood.chest",
        Slots = new[] { Slot.Chest }, Steady = new[] { 1 },
        Text = "{0}% of physical attack damage leeched as health\n{1}% less health regeneration",
        Power = new[] { 2f, 20f },
        Build = v => new[] { new Mod(Stat.ResourceLeechPct, Pct(v[0]), false) {
            // Flat leech scoped to health, physical damage and attacks together. The paired
            // regeneration penalty at index 1 is Steady and a "less" modifier.
            Form = Form.Flat, Overs = new[] { Subject.OfHealth, Subject.Physical, Subject.Attack } },
          new Mod(Stat.HealthRegenPct, -Pct(v[1]), true) } },
      new Line {
        Sigil = "PT_SigilCrimsonBrood", Id = "crimson-brood.legs",
        Slots = new[] { Slot.Legs }, Steady = new[] { 1 },
        Text = "{0}% increased movement speed on low health\n{1}% less maximum health",
        Power = new[] { 10f, 20f },
        Build = v => new[] { When(Inc(Stat.MoveSpeedPct, Pct(v[0])), Condition.LowHealth),
          new Mod(Stat.MaxHealthPct, -Pct(v[1]), true) } },
      new Line {
        Sigil = "PT_SigilMistHive", Id = "mist-hive.weapon",
        Slots = new[] { Slot.Weapon },
        Text = "{0}% increased damage against poisoned enemies",
        Power = new[] { 20f },
        Build = v => new[] { Inc(Stat.DamagePct, Pct(v[0]), Subject.VsPoisoned) } },
      new Line {
        Sigil = "PT_SigilMistHive", Id = "mist-hive.magic",
        Slots = new[] { Slot.MagicWeapon },
        Text = "{0}% increased spell area",
        Power = new[] { 20f },
        Build = v => new[] { Inc(Stat.AreaPct, Pct(v[0]), Subject.Spell) } },
      new Line {
        Sigil = "PT_SigilMistHive", Id = "mist-hive.helmet",
        Slots = new[] { Slot.Helmet },
        Text = "{0}% increased effect duration\n{1}% increased cooldown recovery rate",
        Power = new[] { 10f, 8f },
        Build = v => new[] { Inc(Stat.EffectDurationPct, Pct(v[0])),
          Inc(Stat.CooldownRecoveryPct, Pct(v[1])) } },
      new Line {
        Sigil = "PT_SigilMistHive", Id = "mist-hive.legs",
        Slots = new[] { Slot.Legs },
        Text = "{0}% increased evasion rating while running",
        Power = new[] { 30f },
        Build = v => new[] { When(Inc(Stat.EvasionRating, Pct(v[0])), Condition.Running) } },
      new Line {
        Sigil = "PT_SigilFirstStorm", Id = "first-storm.cape.v2",
        Slots = new[] { Slot.Cape }, Since = 2,
        Text = "{0}% increased area of auras\n{1}% of lightning damage taken recovered as health",
        Power = new[] { 15f, 8.5f },
        Build = v => new[] { Inc(Stat.AreaPct, Pct(v[0]), Subject.Aura),
          Share(Stat.Recoup, Pct(v[1]), Subject.Lightning) } },
      new Line {
        Sigil = "PT_SigilFirstStorm", Id = "first-storm.helmet.v2",
        Slots = new[] { Slot.Helmet }, Since = 2,
        Text = "Hits penetrate {0}% lightning resistance\n{1}% increased effect of shock",
        Power = new[] { 8f, 28f },
        Build = v => new[] { Share(Stat.PenetrationPct, Pct(v[0]), Subject.Lightning),
          Inc(Stat.AilmentEffectPct, Pct(v[1]), Subject.Shock) } },
      new Line {
        Sigil = "PT_SigilGraveMire", Id = "grave-mire.shield.v2",
        Slots = new[] { Slot.TowerShield, Slot.Buckler, Slot.RoundShield, Slot.MagicShield },
        Since = 2, Grip = true,
        Text = "{0}% of thorns damage converted to poison\n{1}% reduced damage taken on low health",
        Power = new[] { 50f, 12f },
        Build = v => new[] { Share(Stat.Conversion, Pct(v[0]), Subject.Thorns, Subject.Poison),
          When(Inc(Stat.DamageTakenPct, -Pct(v[1])), Condition.LowHealth) } },
      new Line {
        Sigil = "PT_SigilFrostWing", Id = "frost-wing.helmet.v2",
        Slots = new[] { Slot.Helmet }, Since = 2,
        Text = "{0}% increased effect of chill\n{1}% increased chill duration",
        Power = new[] { 30f, 20f },
        Build = v => new[] { Inc(Stat.AilmentEffectPct, Pct(v[0]), Subject.Chill),
          Inc(Stat.AilmentDurationPct, Pct(v[1]), Subject.Chill) } },
      new Line {
        Sigil = "PT_SigilAshenCrown", Id = "ashen-crown.chest.v2",
        Slots = new[] { Slot.Chest }, Since = 2,
        Text = "{0}% of incoming physical damage converted to fire damage\n{1}% increased health regeneration",
        Power = new[] { 15f, 20f },
        Build = v => new[] { Share(Stat.Conversion, Pct(v[0]),
            Subject.Self, Subject.Physical, Subject.Fire),
          Inc(Stat.HealthRegenPct, Pct(v[1])) } },
      new Line {
        Sigil = "PT_SigilAshenCrown", Id = "ashen-crown.weapon.v2",
        Slots = new[] { Slot.Weapon }, Local = true, Since = 2, Grip = true,
        Text = "Gain {0}% of this weapon's physical damage as extra fire damage",
        Power = new[] { 7.5f },
        Build = v => new[] { LocalGain(Pct(v[0]), Subject.Fire) } },
      new Line {
        Sigil = "PT_SigilLastFlame", Id = "last-flame.chest.v2",
        Slots = new[] { Slot.Chest }, Since = 2,
        Text = "{0}% more fire damage while you are burning",
        Power = new[] { 10f },
        Build = v => new[] { When(new Mod(Stat.DamagePct, Pct(v[0]), true) {
          Overs = new[] { Subject.Fire } }, Condition.Burning) } },
      new Line {
        Sigil = "PT_SigilOfFire", Id = "fire.chest",
        Slots = new[] { Slot.Chest },
        Text = "+{0}% to maximum fire resistance",
        Power = new[] { 2f },
        Build = v => new[] { Flat(Stat.ResistanceCap, Pct(v[0]), Subject.Fire) } },
      new Line {
        Sigil = "PT_SigilOfFire", Id = "fire.armour",
        Slots = new[] { Slot.Helmet, Slot.Cape, Slot.Legs, Slot.TowerShield,
          Slot.Buckler, Slot.RoundShield, Slot.MagicShield },
        Text = "+{0}% fire resistance",
        Power = new[] { 22f }, Old = new[] { 6f },
        Build = v => new[] { Share(Stat.ResistancePct, Pct(v[0]), Subject.Fire) } },
      Elemental("PT_SigilOfFire", "fire", Subject.Fire, Subject.Burning, "burning chance"),
      new Line {
        Sigil = "PT_SigilOfFrost", Id = "frost.chest",
        Slots = new[] { Slot.Chest },
        Text = "+{0}% to maximum frost resistance",
        Power = new[] { 2f },
        Build = v => new[] { Flat(Stat.ResistanceCap, Pct(v[0]), Subject.Frost) } },
      new Line {
        Sigil = "PT_SigilOfFrost", Id = "frost.armour",
        Slots = new[] { Slot.Helmet, Slot.Cape, Slot.Legs, Slot.TowerShield,
          Slot.Buckler, Slot.RoundShield, Slot.MagicShield },
        Text = "+{0}% frost resistance",
        Power = new[] { 22f }, Old = new[] { 6f },
        Build = v => new[] { Share(Stat.ResistancePct, Pct(v[0]), Subject.Frost) } },
      Elemental("PT_SigilOfFrost", "frost", Subject.Frost, Subject.Chill, "chill build-up"),
      new Line {
        Sigil = "PT_SigilOfLightning", Id = "lightning.chest",
        Slots = new[] { Slot.Chest },
        Text = "+{0}% to maximum lightning resistance",
        Power = new[] { 2f },
        Build = v => new[] { Flat(Stat.ResistanceCap, Pct(v[0]), Subject.Lightning) } },
      new Line {
        Sigil = "PT_SigilOfLightning", Id = "lightning.armour",
        Slots = new[] { Slot.Helmet, Slot.Cape, Slot.Legs, Slot.TowerShield,
          Slot.Buckler, Slot.RoundShield, Slot.MagicShield },
        Text = "+{0}% lightning resistance",
        Power = new[] { 22f }, Old = new[] { 6f },
        Build = v => new[] { Share(Stat.ResistancePct, Pct(v[0]), Subject.Lightning) } },
      Elemental("PT_SigilOfLightning", "lightning", Subject.Lightning, Subject.Shock, "shock chance"),
      new Line {
        Sigil = "PT_SigilOfPoison", Id = "poison.chest",
        Slots = new[] { Slot.Chest },
        Text = "+{0}% to maximum poison resistance",
        Power = new[] { 2f },
        Build = v => new[] { Flat(Stat.ResistanceCap, Pct(v[0]), Subject.Poison) } },
      new Line {
        Sigil = "PT_SigilOfPoison", Id = "poison.armour",
        Slots = new[] { Slot.Helmet, Slot.Cape, Slot.Legs, Slot.TowerShield,
          Slot.Buckler, Slot.RoundShield, Slot.MagicShield },
        Text = "+{0}% poison resistance",
        Power = new[] { 22f }, Old = new[] { 6f },
        Build = v => new[] { Share(Stat.ResistancePct, Pct(v[0]), Subject.Poison) } },
      Elemental("PT_SigilOfPoison", "poison", Subject.Poison, Subject.Poisoning, "poison chance"),
      new Line {
        Sigil = "PT_SigilOfSpirit", Id = "spirit.chest",
        Slots = new[] { Slot.Chest },
        Text = "+{0}% to maximum spirit resistance",
        Power = new[] { 2f },
        Build = v => new[] { Flat(Stat.ResistanceCap, Pct(v[0]), Subject.Spirit) } },
      new Line {
        Sigil = "PT_SigilOfSpirit", Id = "spirit.armour",
        Slots = new[] { Slot.Helmet, Slot.Cape, Slot.Legs, Slot.TowerShield,
          Slot.Buckler, Slot.RoundShield, Slot.MagicShield },
        Text = "+{0}% spirit resistance",
        Power = new[] { 22f }, Old = new[] { 6f },
        Build = v => new[] { Share(Stat.ResistancePct, Pct(v[0]), Subject.Spirit) } },
      new Line {
        Sigil = "PT_SigilOfSpirit", Id = "spirit.weapon",
        Slots = new[] { Slot.Weapon, Slot.MagicWeapon }, Local = true,
        Text = "{0}% increased Spirit Damage",
        Power = new[] { 37f }, Old = new[] { 25f },
        Build = v => new[] { LocalInc(Stat.DamagePct, Pct(v[0]), Subject.Spirit) } },
    };
    /// <summary>
    /// Old-number copies made by Read, keyed by the table's Line objects. Line does not override
    /// equality, so the lookup goes by reference and each table line has at most one copy.
    /// </summary>
    static readonly Dictionary<Line, Line> legacy
      = new Dictionary<Line, Line>();
    /// <summary>
    /// Scaling calculations by line Id, filled lazily by CalcsOf. A legacy copy has the same Id, so
    /// it shares its line's entry.
    /// </summary>
    static readonly Dictionary<string, Calc[]> calcs
      = new Dictionary<string, Calc[]>();
    /// <summary>
    /// English fallbacks for SlotName. Every Slot needs an entry, or SlotName throws on the
    /// dictionary lookup.
    /// </summary>
    static readonly Dictionary<Slot, string> slotWords
      = new Dictionary<Slot, string> {
      { Slot.Weapon, "Martial weapon" }, { Slot.MagicWeapon, "Magic weapon" },
      { Slot.TowerShield, "Tower shield" }, { Slot.Buckler, "Buckler" },
      { Slot.RoundShield, "Round shield" }, { Slot.MagicShield, "Magic shield" },
      { Slot.Helmet, "Helmet" }, { Slot.Chest, "Chest" }, { Slot.Legs, "Legs" },
      { Slot.Cape, "Cape" } };
    /// <summary>
    /// Empty subjects become a null Overs rather than an empty array, so an unscoped modifier
    /// carries no scope. Inc and Share follow the same rule.
    /// </summary>
    static Mod Flat(Stat s, float v, params Subject[] over) {
      return new Mod(s, v, false) { Form = Form.Flat, Overs = over.Length > 0 ? over : null };
    }
    static Mod Inc(Stat s, float v, params Subject[] over) {
      return new Mod(s, v, false) { Form = Form.Inc, Overs = over.Length > 0 ? over : null };
    }
    /// <summary>
    /// Sets no Form, leaving whatever the Mod constructor gives. Lines use it for shares, chances
    /// and resistances instead of the increase and flat forms.
    /// </summary>
    static Mod Share(Stat s, float v, params Subject[] over) {
      return new Mod(s, v, false) { Overs = over.Length > 0 ? over : null };
    }
    /// <summary>
    /// Adds the condition with a threshold of 0 and returns what AndWhen gives back.
    /// </summary>
    static Mod When(Mod m, Condition c) {
      return m.AndWhen(c, 0f);
    }
    /// <summary>
    /// Turns a shown percent into a fraction: 15 becomes 0.15, and -Pct(30) becomes -0.3 for a
    /// reduction.
    /// </summary>
    static float Pct(float shown) {
      return shown / 100f;
    }
    // An increase that only applies to the item the sigil is in.
    static Mod LocalInc(Stat st, float v, params Subject[] over) {
      // Subject.Item goes first, then the given subjects. For example, LocalInc(DamagePct, 0.37,
      // Spirit) is scoped to {Item, Spirit}, which keeps it on the socketed item.
      var scope = new Subject[over.Length + 1];
      scope[0] = Subject.Item;
      over.CopyTo(scope, 1);
      return new Mod(st, v, false) { Form = Form.Inc, Overs = scope };
    }
    /// <summary>
    /// Gains extra damage of type "to" from this item's physical damage. The scope is {Item,
    /// Physical, to}, so the gain stays on the weapon.
    /// </summary>
    static Mod LocalGain(float v, Subject to) {
      return new Mod(Stat.GainAsExtra, v, false) {
        Overs = new[] { Subject.Item, Subject.Physical, to } };
    }
    /// <summary>
    /// Builds the weapon line of an elemental sigil. "fire" gives id "fire.weapon" and text
    /// starting "{0}% increased Fire Damage"; el must not be empty, or el[0] throws. Its prefix is
    /// what CalcsOf reads back as the element.
    /// </summary>
    static Line Elemental(string sigil, string el, Subject type,
      Subject ailment, string ailmentWord) {
      return new Line {
        Sigil = sigil, Id = el + ".weapon",
        Slots = new[] { Slot.Weapon, Slot.MagicWeapon }, Local = true,
        Text = "{0}% increased " + char.ToUpperInvariant(el[0]) + el.Substring(1)
          + " Damage\n{1}% increased " + ailmentWord + " with this weapon's hits",
        Power = new[] { 37f, 48f }, Old = new[] { 15f, 20f },
        Build = v => new[] { LocalInc(Stat.DamagePct, Pct(v[0]), type),
          LocalInc(Stat.AilmentBuildPct, Pct(v[1]), ailment) } };
    }
    /// <summary>
    /// Spell-only gain drawn from all spell damage (Spell, FromAllDamage) rather than from a
    /// weapon's physical damage.
    /// </summary>
    static Mod SpellGainMod(float v, Subject to) {
      return new Mod(Stat.GainAsExtra, v, false) {
        Overs = new[] { Subject.Spell, Subject.FromAllDamage, to } };
    }
    /// <summary>
    /// A magic-weapon line with Grip. It always reads 7.5, and the given number is only its Old
    /// value for version 1.
    /// </summary>
    static Line SpellGain(string sigil, string id, float old, Subject to, string word) {
      return new Line {
        Sigil = sigil, Id = id, Slots = new[] { Slot.MagicWeapon }, Grip = true,
        Text = "Spells gain {0}% of damage as extra " + word + " damage",
        Power = new[] { 7.5f }, Old = new[] { old },
        Build = v => new[] { SpellGainMod(Pct(v[0]), to) } };
    }
    /// <summary>
    /// Matches on the root name, so any stage of a sigil counts, and a sigil with only
    /// version-limited lines is still known.
    /// </summary>
    public static bool Known(string sigil) {
      sigil = SigilStages.Root(sigil);
      foreach (var l in Lines) if (l.Sigil == sigil) return true;
      return false;
    }
    /// <summary>
    /// Reads at version 3, which every line without an Until reaches and which is at or above every
    /// OldBefore, so the current numbers apply.
    /// </summary>
    public static Line LineFor(string sigil, Slot slot) {
      return LineFor(sigil, slot, 3);
    }
    /// <summary>
    /// Reads at the version the socketed entry carries, as SigilStages.LinesOf reports it, so an
    /// older socketed sigil keeps its older line.
    /// </summary>
    public static Line LineIn(string entry, Slot slot) {
      return LineFor(entry, slot, SigilStages.LinesOf(entry));
    }
    /// <summary>
    /// Returns the first table line with the same root, read at this version and made for this
    /// slot, passed through Read. Returns null when no line matches, for example a sigil with no
    /// legs line asked for Legs.
    /// </summary>
    public static Line LineFor(string sigil, Slot slot, int version) {
      sigil = SigilStages.Root(sigil);
      foreach (var l in Lines)
        if (l.Sigil == sigil && l.Reads(version)
          && System.Array.IndexOf(l.Slots, slot) >= 0) return Read(l, version);
      return null;
    }
    // A line as it reads at a version: below OldBefore, a copy with its
    // old numbers, made once and kept.
    public static Line Read(Line l, int version) {
      // The table line itself comes back when there are no old numbers or the version is at or
      // above OldBefore. A copy's Old is null, so Read on a copy also returns it unchanged.
      if (l == null || l.Old == null || version >= l.OldBefore) return l;
      Line read;
      // The copy shares every array with its line except Power, which becomes Old. Legacy is set
      // so Val adds "@1" to the link, and OldBefore keeps its default because it is not copied.
      if (!legacy.TryGetValue(l, out read)) legacy[l] = read = new Line {
        Sigil = l.Sigil, Id = l.Id, Text = l.Text, Slots = l.Slots,
        Power = l.Old, Fixed = l.Fixed, Node = l.Node, Local = l.Local,
        NodeNames = l.NodeNames, Build = l.Build, LocalBuild = l.LocalBuild,
        Steady = l.Steady, Since = l.Since, Until = l.Until, Grip = l.Grip,
        Legacy = true };
      return read;
    }
    // How much the item's sockets multiply a gripping line's numbers.
    public static float GripOf(ItemDrop.ItemData it, string entry, Line l) {
      // Any of these gives 1: no line, a line without Grip, an entry whose version is below 2, or
      // an item without shared data. So old sigils never take the socket multiplier.
      if (l == null || !l.Grip || SigilStages.LinesOf(entry) < 2
        || it?.m_shared == null) return 1;
      // The multiplier LootRoller.SlotMult gives for the item's tags.
      return LootRoller.SlotMult(ItemTags.Of(it));
    }
    // How much a sigil's numbers are worth in a socket of an item: by its
    // stage, the socket, the item's corruption and its grip.
    public static float PowerIn(ItemDrop.ItemData it, string entry, char socket, Line l) {
      // A product of three factors. For example, a stage worth 1 in a 'd' socket gives 1.5, which
      // a corruption factor of 1.2 and a grip of 1 take to 1.8.
      return Power(entry, socket) * ItemCorruption.SigilMult(it) * GripOf(it, entry, l);
    }
    /// <summary>
    /// Reads at version 3, like the two-argument LineFor.
    /// </summary>
    public static List<Line> LinesOf(string sigil) {
      return LinesOf(sigil, 3);
    }
    /// <summary>
    /// Keeps table order, so Describe lists the lines in the order they are declared.
    /// </summary>
    public static List<Line> LinesOf(string sigil, int version) {
      sigil = SigilStages.Root(sigil);
      var lines = new List<Line>();
      foreach (var l in Lines)
        if (l.Sigil == sigil && l.Reads(version)) lines.Add(Read(l, version));
      return lines;
    }
    /// <summary>
    /// The weapon tag is checked before any shield or armour tag, and "magical" alone splits the
    /// two weapon slots. Shield tags go tower, buckler, magic, round, so an item tagged both magic
    /// and round becomes MagicShield. An untagged item gives null, and In then pairs it with no
    /// line.
    /// </summary>
    public static Slot? SlotOf(ItemDrop.ItemData it) {
      if (it?.m_shared == null) return null;
      var tags = ItemTags.Of(it);
      if (tags.Has("weapon")) return tags.Has("magical") ? Slot.MagicWeapon : Slot.Weapon;
      if (tags.Has("shield.tower")) return Slot.TowerShield;
      if (tags.Has("shield.buckler")) return Slot.Buckler;
      if (tags.Has("shield.magic")) return Slot.MagicShield;
      if (tags.Has("shield.round")) return Slot.RoundShield;
      if (tags.Has("slot.helmet")) return Slot.Helmet;
      if (tags.Has("slot.chest")) return Slot.Chest;
      if (tags.Has("slot.legs")) return Slot.Legs;
      if (tags.Has("slot.cape")) return Slot.Cape;
      return null;
    }
    /// <summary>
    /// Only a 'd' socket raises power; any other kind character gives 1.
    /// </summary>
    public static float Mult(char socket) {
      return socket == 'd' ? 1.5f : 1f;
    }
    /// <summary>
    /// The stage's in-socket value times the socket factor: 1.2 in a 'd' socket gives 1.8.
    /// </summary>
    public static float Power(string entry, char socket) {
      return SigilStages.InSocket(entry) * Mult(socket);
    }
    /// <summary>
    /// Steady indexes keep their base number. For Power {7.5, 10}, Steady {1} and mult 2, the
    /// result is {15, 10}, so a penalty does not grow with power.
    /// </summary>
    static float[] Scaled(Line l, float mult) {
      var power = new float[l.Power.Length];
      for (int i = 0; i < power.Length; i++) power[i] = l.Power[i]
        * (l.Steady != null && System.Array.IndexOf(l.Steady, i) >= 0
          ? 1 : mult);
      return power;
    }
    // One of a line's numbers at a power - what ModsOf builds on, and
    // what a scaling link reads.
    public static float Shown(Line l, int i, float mult) {
      return l.Power[i] * (l.Steady != null
        && System.Array.IndexOf(l.Steady, i) >= 0 ? 1 : mult);
    }
    /// <summary>
    /// Gives an empty array when the line is null or has no Build, so callers can loop without
    /// checks.
    /// </summary>
    public static Mod[] ModsOf(Line l, float mult) {
      if (l != null && l.Build != null) return l.Build(Scaled(l, mult));
      return new Mod[0];
    }
    /// <summary>
    /// Same as ModsOf, but for LocalBuild.
    /// </summary>
    public static Mod[] LocalModsOf(Line l, float mult) {
      if (l != null && l.LocalBuild != null) return l.LocalBuild(Scaled(l, mult));
      return new Mod[0];
    }
    // The sum of an item's local modifiers on a stat, "more" ones left out.
    public static float LocalSum(ItemDrop.ItemData it, Stat stat) {
      // Adds the Value of each local modifier on the stat across every sigil in the item.
      // Modifiers in Form.More are skipped, so only additive values are summed; with none found,
      // the result is 0.
      float sum = 0;
      foreach (var m in LocalMods(it))
        if (m.Key == stat && m.Form != Form.More) sum += m.Value;
      return sum;
    }
    // A whole number keeps no decimals, any other up to two.
    static string Num(float v) {
      // 15 prints "15", 7.5 prints "7.5" and 3.333 prints "3.33". The invariant culture keeps the
      // decimal point a dot in every locale.
      return v.ToString(Mathf.Approximately(v, Mathf.Round(v)) ? "0" : "0.##",
        CultureInfo.InvariantCulture);
    }
    // The node a line's node is in the tree, matched by id then by the
    // names in NodeNames, else nothing.
    public static Node NodeOf(Line l) {
      // The id lookup comes first. The name scan goes through Tree.Nodes.Values and returns the
      // first match in that dictionary's enumeration order.
      if (l == null || l.Node == null) return null;
      Node node;
      if (Tree.Nodes.TryGetValue(l.Node, out node)) return node;
      if (l.NodeNames != null)
        foreach (var n in Tree.Nodes.Values)
          if (System.Array.IndexOf(l.NodeNames, n.Name) >= 0) return n;
      return null;
    }
    /// <summary>
    /// Shorthand for building a Calc from its three parts.
    /// </summary>
    static Calc C(string title, string unit,
      System.Func<StatSet, float, StatText.ScaleTip, float> now) {
      return new Calc { Title = title, Unit = unit, Now = now };
    }
    // A number with no stat behind it: shown as it is.
    static Calc Fixed_(string title, string unit) {
      return C(title, unit, (s, b, t) => b);
    }
    // A calculation word, translated where a translation exists, else
    // the English one.
    static string W(string key, string en) {
      return L.Id("sigil.calc." + key, en);
    }
    /// <summary>
    /// Reads the increases on the stat for the scope, records them in the tip, and scales the base.
    /// For example, an increase of 0.5 on a base of 22 gives 33; a total at or below -1 clamps the
    /// result to 0.
    /// </summary>
    static Calc IncOf(string title, Stat stat, params Subject[] scope) {
      return C(title, "%", (s, b, t) => {
        float inc = s.Alt(stat, Form.Inc, scope.Length > 0 ? Subjects.Of(scope) : Subjects.None);
        t.Add(W("increased", "Increased"), inc, true);
        return b * Mathf.Max(0, 1 + inc);
      });
    }
    /// <summary>
    /// Divides the base by the passive-effect recovery rate, floored at 0.01 so a zero rate cannot
    /// divide by zero. A rate of 1.25 turns 10 s into 8 s and shows +25%.
    /// </summary>
    static Calc Cooldown {
      get { return C(W("cooldown", "Cooldown"), "s", (s, b, t) => {
        float rate = Cooldowns.Rate(Subject.PassiveEffect);
        t.Add(W("cooldown-recovery", "Cooldown recovery rate"), rate - 1, true);
        return b / Mathf.Max(0.01f, rate);
      }); }
    }
    /// <summary>
    /// Runs the base through the stat's own range scaling. The tip shows the relative change, for
    /// example 4 m to 5 m shown as 0.25; a base of 0 shows 0 to avoid dividing by zero.
    /// </summary>
    static Calc RangeOf(Subject chip) {
      return C(W("radius", "Radius"), "m", (s, b, t) => {
        float v = s.Apply(Stat.RangePct, b, Subjects.Of(chip));
        t.Add(W("range", "Range"), b > 0 ? v / b - 1 : 0, true);
        return v;
      });
    }
    /// <summary>
    /// Same as RangeOf but for area. With no subjects given, it scales by unscoped area only.
    /// </summary>
    static Calc AreaOf(params Subject[] chip) {
      return C(W("radius", "Radius"), "m", (s, b, t) => {
        float v = s.Apply(Stat.AreaPct, b, chip.Length > 0 ? Subjects.Of(chip) : Subjects.None);
        t.Add(W("area", "Area of effect"), b > 0 ? v / b - 1 : 0, true);
        return v;
      });
    }
    /// <summary>
    /// Reads the effect-duration stat for the subject and converts it to a factor through
    /// EffectDuration.Local, which multiplies the base. The tip shows that factor minus 1.
    /// </summary>
    static Calc DurationOf(Subject chip) {
      return C(W("duration", "Duration"), "s", (s, b, t) => {
        float v = EffectDuration.Local(s.Get(Stat.EffectDurationPct,
          Subjects.Of(chip).Require(chip, Subject.None)));
        t.Add(W("effect-duration", "Effect duration"), v - 1, true);
        return b * v;
      });
    }
    /// <summary>
    /// Adds unscoped damage and each subject's slotted damage into one total, then scales by it.
    /// With 0.2 global, 0.3 attack and a base of 3.5, the result is 3.5 × 1.5 = 5.25.
    /// </summary>
    static Calc DamageOf(string title, params Subject[] chips) {
      return C(title, "%", (s, b, t) => {
        float g = s.Get(Stat.DamagePct);
        t.Add(W("damage", "Damage"), g, true);
        float total = g;
        foreach (var chip in chips) {
          float v = s.Get(Stat.DamagePct, Subjects.Of(chip).Slotted());
          string aim = SubjectText.Aim(chip);
          t.Add(aim != null && aim.Length > 0 ? W("damage", "Damage") + " (" + aim + ")" : W("damage", "Damage"), v, true);
          total += v;
        }
        return b * Mathf.Max(0, 1 + total);
      });
    }
    // How each of a line's numbers scales, built once per line id.
    static Calc[] CalcsOf(Line l) {
      Calc[] cs;
      if (calcs.TryGetValue(l.Id, out cs)) return cs;
      Calc[] built;
      string element = l.Id.Contains(".")
        ? l.Id.Substring(0, l.Id.IndexOf('.')) : "";
      Subject chip = element == "fire" ? Subject.Fire
        : element == "frost" ? Subject.Frost
        : element == "lightning" ? Subject.Lightning
        : element == "poison" ? Subject.Poison : Subject.None;
      switch (l.Id) {
        case "ancient-roots.weapon":
          built = new[] { DamageOf(W("thorns-share", "Share of thorns as attack damage"), Subject.Attack) };
          break;
        case "first-oath.weapon":
          built = new[] { DamageOf(W("shield-share", "Share of rune shield as attack damage"), Subject.Attack) };
          break;
        default:
          if (l.Id.EndsWith(".chest") && chip != Subject.None)
            built = new[] { IncOf(W("max-resist", "Maximum resistance"), Stat.ResistanceCap, chip) };
          else if (l.Id.EndsWith(".armour") && chip != Subject.None)
            built = new[] { IncOf(W("resist", "Resistance"), Stat.ResistancePct, chip) };
          else {
            // One calculation per shown number, Power first and then Fixed, which is the order
            // Text numbers its holes and Scale indexes them.
            built = new Calc[l.Power.Length + l.Fixed.Length];
            for (int i = 0; i < built.Length; i++) built[i] = Fixed_(W("value", "Value"), "%");
          }
          break;
      }
      // Stored under the Id, so later calls and the legacy copy reuse the same array.
      return calcs[l.Id] = built;
    }
    /// <summary>
    /// A "%" unit prints "15%". An "s" unit prints the translated seconds word, and any other unit
    /// prints the translated metres word.
    /// </summary>
    static string Unit(Calc c, float v) {
      return c.Unit == "%" ? Num(v) + "%"
        : Num(v) + " " + (c.Unit == "s" ? L.Id("ui.stats.s-2", "s") : L.Id("ui.stats.m", "m"));
    }
    // What a sigil's scaling link shows - key is `id:index:percent`, with
    // `@1` after the id for a line read at its old numbers.
    public static StatText.ScaleTip Scale(string key, StatSet s) {
      // Example key: "frost-wing.weapon@1:0:150" splits into the id with its legacy mark, index 0
      // and 150 percent power. Any key with fewer than three parts or a part that is not a number
      // gives null.
      var p = key.Split(':');
      if (p.Length < 3 || !int.TryParse(p[1], out int i) || !int.TryParse(p[2], out int pct))
        return null;
      // "@1" marks a line read at its old numbers. It is cut off before searching, because the
      // table holds only base ids.
      bool legacy = p[0].EndsWith("@1");
      string id = legacy ? p[0].Substring(0, p[0].Length - 2) : p[0];
      Line l = null;
      // Version 1 is below every OldBefore, so Read hands back the old-number copy, the same
      // object the text was written from, or the line itself when it has no Old.
      foreach (var line in Lines) if (line.Id == id) { l = legacy ? Read(line, 1) : line; break; }
      if (l == null) return null;
      var calcs = CalcsOf(l);
      // The index must fit both the calculation array and the line's numbers, or the link shows
      // nothing.
      if (i < 0 || i >= calcs.Length || i >= l.Power.Length + l.Fixed.Length) return null;
      // The link's percent scales a Power number that is not Steady: 7.5 at 150 gives 11.25.
      // Steady and Fixed numbers take no percent.
      float baseValue = i < l.Power.Length
        ? Shown(l, i, pct / 100f) : l.Fixed[i - l.Power.Length];
      var c = calcs[i];
      var tip = new StatText.ScaleTip { Title = c.Title, Base = Unit(c, baseValue) };
      // A null stat set is replaced by an empty one, so Now can always read stats. The tip gathers
      // factors while the value is computed.
      tip.Value = Unit(c, c.Now(s ?? new StatSet(), baseValue, tip));
      return tip;
    }
    /// <summary>
    /// The part after "pt.scale:sigil:" has the id:index:percent form that Scale reads. The power
    /// is rounded to whole percent, so 1.5 becomes 150 and 1.234 becomes 123.
    /// </summary>
    static string Val(Line l, int i, float mult, string shown, bool links) {
      return links ? "<link=\"pt.scale:sigil:" + l.Id + (l.Legacy ? "@1" : "")
        + ":" + i + ":" + Mathf.RoundToInt(mult * 100) + "\"><color=" + White
        + ">" + shown + "</color></link>" : shown;
    }
    public static string Text(Line l, float mult = 1, bool links = true) {
      if (l == null) return "";
      // A translation under "sigil." + Id replaces the English text but must keep the same {n}
      // holes.
      string text = L.Id("sigil." + l.Id, l.Text);
      if (l.Node != null) {
        var node = NodeOf(l);
        string title = node != null ? JewelReveal.SourceTitle(node) : l.Node;
        // The node's name, as an entry the wiki links can open.
        if (node != null && links) {
          string key = "node:" + node.Id;
          Wiki.Ensure(key, title, string.IsNullOrEmpty(node.Description)
            ? title : node.Description);
          title = Wiki.Wrap(key, title);
        }
        // A node line fills {0} with the node's title, linked when the node exists and links are
        // on, and shows no numbers.
        return string.Format(text, title);
      }
      var nums = new List<string>();
      // Power values come first, at the given power with Steady ones unscaled, and then the Fixed
      // ones, so {n} indexes both in one run.
      for (int i = 0; i < l.Power.Length; i++) nums.Add(Num(Shown(l, i, mult)));
      foreach (float f in l.Fixed) nums.Add(Num(f));
      // The pattern takes an optional "+" before the hole and "%" after it, so "+{0}%" at 22
      // becomes one link around "+22%" and the whole shown figure is clickable.
      return Regex.Replace(text, @"(\+?)\{(\d+)\}(%?)", m => {
          int i = int.Parse(m.Groups[2].Value);
          // A hole with no matching number is left as written rather than throwing, as
          // string.Format would.
          return i < nums.Count ? Val(l, i, mult,
            m.Groups[1].Value + nums[i] + m.Groups[3].Value, links) : m.Value;
        });
    }
    public static string SlotName(Slot s) {
      // The key uses the lowercased enum name, for example "sigil.label.towershield", with the
      // slotWords entry as fallback.
      return L.Id("sigil.label." + s.ToString().ToLowerInvariant(), slotWords[s]);
    }
    /// <summary>
    /// Compares as sets by length and membership. This holds only while neither array repeats a
    /// slot.
    /// </summary>
    static bool Same(Slot[] a, params Slot[] b) {
      if (a.Length != b.Length) return false;
      foreach (var s in b) if (System.Array.IndexOf(a, s) < 0) return false;
      return true;
    }
    /// <summary>
    /// The seven-slot armour set is tested before the four-slot shield set. Any other combination
    /// is listed, for example Buckler and RoundShield give "Buckler, round shield".
    /// </summary>
    public static string Label(Slot[] slots) {
      if (Same(slots, Slot.Helmet, Slot.Cape, Slot.Legs,
        Slot.TowerShield, Slot.Buckler, Slot.RoundShield, Slot.MagicShield))
        return L.Id("sigil.label.armour", "Armour");
      if (Same(slots, Slot.TowerShield, Slot.Buckler,
        Slot.RoundShield, Slot.MagicShield))
        return L.Id("sigil.label.shield", "Shield");
      if (Same(slots, Slot.Weapon, Slot.MagicWeapon))
        return L.Id("sigil.label.weapon-any", "Weapon");
      var names = new List<string>();
      for (int i = 0; i < slots.Length; i++) {
        string n = SlotName(slots[i]);
        names.Add(i == 0 ? n : n.ToLowerInvariant());
      }
      return string.Join(", ", names.ToArray());
    }
    // A sigil's lines as label and text pairs, at the power it has in a
    // socket or as an item.
    public static List<KeyValuePair<string, string>> Describe(string sigil,
      bool links = true, bool inSocket = false) {
      // In a socket, the sigil uses its in-socket power and the entry's own version. As an item,
      // it uses its item power and version 3, so a loose sigil shows its current lines.
      var fields = new List<KeyValuePair<string, string>>();
      float perSlot = inSocket
        ? SigilStages.InSocket(sigil) : SigilStages.OfItem(sigil);
      foreach (var l in LinesOf(sigil, inSocket ? SigilStages.LinesOf(sigil) : 3))
        fields.Add(new KeyValuePair<string, string>(Label(l.Slots),
          Text(l, perSlot, links)));
      return fields;
    }
    /// <summary>
    /// The label is grey and followed by a colon, and the text keeps its own colours and links.
    /// </summary>
    public static string Row(KeyValuePair<string, string> g) {
      return "<color=#9A9A9A>" + g.Key + ":</color> " + g.Value;
    }
    // Every boss sigil in an item's sockets, with the socket's kind and
    // the line it has in the item's slot.
    public static IEnumerable<(string sigil, char kind, Line l)> In(
      ItemDrop.ItemData it) {
      // Items that cannot have sockets yield nothing, before any tag or socket data is read.
      if (it == null || !ItemSockets.CanHave(it)) yield break;
      var slot = SlotOf(it);
      string kinds = ItemSockets.Kinds(it);
      var have = ItemSockets.Contents(it);
      // Socket kinds and contents are paired by index up to the shorter list. Empty sockets and
      // unknown entries are skipped.
      for (int i = 0; i < have.Length && i < kinds.Length; i++)
        if (have[i] != null && Known(have[i]))
          yield return (have[i], kinds[i],
            slot.HasValue ? LineIn(have[i], slot.Value) : null);
    }
    /// <summary>
    /// True as soon as In yields one sigil, even one whose line is null.
    /// </summary>
    public static bool Has(ItemDrop.ItemData it) {
      foreach (var _ in In(it)) return true;
      return false;
    }
    // Everything the local player's worn sigils build on the character's
    // stats, local lines left out.
    public static void AddStats(StatSet target, Player player) {
      // Builds only for the local player's own stats; any other player or a missing target does
      // nothing.
      if (target == null || player == null || player != Player.m_localPlayer) return;
      if (player.GetInventory() == null) return;
      List<Mod> built = null;
      foreach (var item in GearEvaluator.WornGear(player))
        foreach (var (sigil, kind, l) in In(item))
          if (l != null && !l.Local) {
            // The list is made only when the first modifier appears, so gear without sigils
            // allocates nothing and AddAll is never called.
            foreach (var m in ModsOf(l, PowerIn(item, sigil, kind, l))) (built ??= new List<Mod>()).Add(m);
          }
      // Adds everything in one call after all worn items are read.
      if (built != null) target.AddAll(built);
    }
    /// <summary>
    /// Yields a Local line's Build modifiers and every line's LocalBuild ones, each at that
    /// socket's power. Lines that are not Local give only their LocalBuild here, while AddStats
    /// handles their Build.
    /// </summary>
    public static IEnumerable<Mod> LocalMods(ItemDrop.ItemData it) {
      foreach (var (sigil, kind, l) in In(it)) {
        if (l == null) continue;
        float mult = PowerIn(it, sigil, kind, l);
        if (l.Local) foreach (var m in ModsOf(l, mult)) yield return m;
        foreach (var m in LocalModsOf(l, mult)) yield return m;
      }
    }
    // The tree nodes named by the sigils in the player's equipped items.
    public static void Allocated(Player player, HashSet<string> into) {
      // Reads equipped items from the inventory rather than GearEvaluator.WornGear, and does
      // nothing without a player or an inventory.
      var inv = player?.GetInventory();
      if (inv == null) return;
      foreach (var item in inv.GetEquippedItems())
        foreach (var (_, _, l) in In(item)) {
          var n = NodeOf(l);
          if (n != null) into.Add(n.Id);
        }
    }
    // A sigil was inserted or removed: an equipped item that can hold sigils
    // has the player's stats and effects recomputed.
    public static void Changed(ItemDrop.ItemData it) {
      // The item's cached affixes are invalidated first, for any item and even when nothing else
      // runs.
      ItemAffixes.Invalidate(it);
      var player = Player.m_localPlayer;
      if (it == null || player == null) return;
      if (!it.m_equipped) return;
      if (!ItemSockets.CanHave(it)) return;
      // Stats are recomputed before effects are refreshed, so the effects are built from the new
      // stats.
      Progress.Current?.RecomputeStats();
      Effects.Refresh(player);
    }
  }
}
