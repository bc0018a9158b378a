/*
 * Holds a table of boss sigil lines, where each line ties a sigil id to the gear slots it works
 * on, a text template with numbered figures, and builders that turn the scaled figures into Mod
 * arrays. In reads an item's sockets and returns each known sigil with its socket kind and the
 * line for the item's slot. The socket kind and the item's corruption set a multiplier. AddStats
 * adds the player-wide mods of the local player's worn gear, and LocalMods gives the mods that
 * stay on the item itself. Text fills in the figures and wraps them in links whose keys Scale
 * parses back into tooltips, built from Calc steps that CalcsOf caches by line Id.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;

namespace PassiveTree.Loot
{
    /// <summary>
    /// Boss passive sigils: each line names the gear classes it applies on, the text it shows and the mods it grants.
    /// </summary>
    public static class BossSigils
    {
        /// <summary>
        /// Gear classes a line can apply to. SlotOf maps an item's tags onto one of these, and only
        /// a "magical" tag separates MagicWeapon from Weapon.
        /// </summary>
        public enum Slot { Weapon, TowerShield, Buckler, RoundShield, Helmet, Chest, Legs, Cape, MagicWeapon }
        /// <summary>
        /// Lists all nine slots with MagicWeapon placed right after Weapon. This differs from the
        /// enum's declaration order, where MagicWeapon comes last.
        /// </summary>
        public static readonly Slot[] Order = { Slot.Weapon, Slot.MagicWeapon, Slot.TowerShield, Slot.Buckler, Slot.RoundShield, Slot.Helmet, Slot.Chest, Slot.Legs, Slot.Cape };
        /// <summary>
        /// Follows the enum's declaration order, not Order's. "round-shield" sits at index 3, which
        /// is RoundShield's ordinal, and "magic-weapon" sits at index 8, which is MagicWeapon's. So
        /// indexing by (int)slot lines up, and a new Slot needs a name at the same position.
        /// </summary>
        public static readonly string[] PlanTargets = { "weapon", "tower-shield", "buckler", "round-shield", "helmet", "chest", "legs", "cape", "magic-weapon" };

        public const float AirborneEvery = 1.2f, AirborneRadius = 80, RetortSeconds = 1f, RetortRadius = 4, ExplosionRadius = 5;
        public const string FeatherNode = "own11151";

        // A line's text uses {0} {1} for its numbers; Slots are the gear classes it applies on.
        public sealed class Line { public string Sigil; public string Id; public string Text; public float[] Power = new float[0]; public float[] Fixed = new float[0]; public Slot[] Slots; public string Node; public bool Local; public string[] NodeNames; public Func<float[], Mod[]> Build; public Func<float[], Mod[]> LocalBuild; public int[] Steady; }

        /// <summary>
        /// One tooltip step. Title and Unit label the figure. Now takes the character's stats, the
        /// line's base figure and the tooltip being built, may add rows to that tooltip, and
        /// returns the figure as it stands with the current stats. Unit "%" prints a percent, "s"
        /// prints seconds, and any other unit prints metres (see Unit).
        /// </summary>
        public sealed class Calc { public string Title; public string Unit; public Func<StatSet, float, StatText.ScaleTip, float> Now; }

        /// <summary>
        /// Power figures are the numbers shown at multiplier 1, and builders get them through Pct.
        /// For example, first-storm.weapon's 20 becomes a 0.2 GainAsExtra mod, or 0.3 at multiplier
        /// 1.5. Indices listed in Steady keep their base value. Some builders read v[i] without
        /// Pct, so those figures are counts or seconds, such as grave-mire.helmet's +1 poison and
        /// last-flame.cape's 4 s. Build mods of Local lines, and all LocalBuild mods, go to the
        /// item. Other Build mods go to the player. LineFor takes the first match and CalcsOf
        /// caches by Id, so keep one line per sigil and slot, and keep every Id unique.
        /// </summary>
        public static readonly Line[] Lines = new[]
        {
            new Line { Sigil = "PT_SigilFirstStorm",  Id = "first-storm.weapon",   Slots = new[] { Slot.Weapon }, Local = true, Text = "Gain {0}% of this weapon's physical damage as extra lightning damage",
                Power = new[] { 20f }, Build = v => new[] { LocalGain(Pct(v[0]), Subject.Lightning) } },
            new Line { Sigil = "PT_SigilFirstStorm",  Id = "first-storm.cape",     Slots = new[] { Slot.Cape },   Text = "{0}% increased area of auras\n+{1}% lightning resistance",
                Power = new[] { 15f, 8f }, Build = v => new[] { Inc(Stat.AreaPct, Pct(v[0]), Subject.Aura), Share(Stat.ResistancePct, Pct(v[1]), Subject.Lightning) } },
            new Line { Sigil = "PT_SigilAncientRoots", Id = "ancient-roots.weapon", Slots = new[] { Slot.Weapon },   Text = "{0}% of thorns added to attack damage",
                Power = new[] { 35f }, Build = v => new[] { new Mod(Stat.DamagePct, Pct(v[0])) { Form = Form.Flat, From = AffixSource.Stat, Source = Stat.Thorns, Per = 1, Overs = new[] { Subject.Attack } } } },
            new Line { Sigil = "PT_SigilAncientRoots", Id = "ancient-roots.tower",  Slots = new[] { Slot.TowerShield }, Text = "{0}% increased block power of this shield\n{1}% increased thorns",
                Power = new[] { 20f, 15f }, Build = v => new[] { Inc(Stat.Thorns, Pct(v[1])) }, LocalBuild = v => new[] { LocalInc(Stat.BlockPowerPct, Pct(v[0])) } },
            new Line { Sigil = "PT_SigilAncientRoots", Id = "ancient-roots.parry",  Slots = new[] { Slot.Buckler, Slot.RoundShield }, Text = "{0}% increased parry bonus of this shield\n{1}% increased thorns",
                Power = new[] { 25f, 15f }, Build = v => new[] { Inc(Stat.Thorns, Pct(v[1])) }, LocalBuild = v => new[] { LocalInc(Stat.ParryBonusPct, Pct(v[0])) } },
            new Line { Sigil = "PT_SigilAncientRoots", Id = "ancient-roots.chest",  Slots = new[] { Slot.Chest },   Text = "{0}% increased thorns",
                Power = new[] { 25f }, Build = v => new[] { Inc(Stat.Thorns, Pct(v[0])) } },
            new Line { Sigil = "PT_SigilGraveMire",   Id = "grave-mire.shield",    Slots = new[] { Slot.TowerShield, Slot.Buckler, Slot.RoundShield },
                Text = "{0}% of thorns damage converted to poison\n+{1}% poison resistance",
                Power = new[] { 50f, 10f }, Build = v => new[] { Share(Stat.Conversion, Pct(v[0]), Subject.Thorns, Subject.Poison), Share(Stat.ResistancePct, Pct(v[1]), Subject.Poison) } },
            new Line { Sigil = "PT_SigilFrostWing",   Id = "frost-wing.cape",      Slots = new[] { Slot.Cape },     Text = "{0}% reduced fall damage\n{1}% increased movement speed while airborne",
                Power = new[] { 30f, 10f }, Build = v => new[] { Inc(Stat.FallDamagePct, -Pct(v[0])), When(Inc(Stat.MoveSpeedPct, Pct(v[1])), Condition.Airborne) } },
            new Line { Sigil = "PT_SigilFrostWing",   Id = "frost-wing.weapon",    Slots = new[] { Slot.Weapon },  Local = true, Text = "Gain {0}% of this weapon's physical damage as extra frost damage",
                Power = new[] { 15f }, Build = v => new[] { LocalGain(Pct(v[0]), Subject.Frost) } },
            new Line { Sigil = "PT_SigilAshenCrown",  Id = "ashen-crown.chest",    Slots = new[] { Slot.Chest },    Text = "+{0}% to maximum fire resistance\n{1}% increased health regeneration",
                Power = new[] { 3f, 20f }, Build = v => new[] { Flat(Stat.ResistanceCap, Pct(v[0]), Subject.Fire), Inc(Stat.HealthRegenPct, Pct(v[1])) } },
            new Line { Sigil = "PT_SigilLastFlame",   Id = "last-flame.helmet",    Slots = new[] { Slot.Helmet },   Text = "{0}% increased burning damage\nHits penetrate {1}% fire resistance",
                Power = new[] { 25f, 8f }, Build = v => new[] { Inc(Stat.AilmentDamagePct, Pct(v[0]), Subject.Burning), Share(Stat.PenetrationPct, Pct(v[1]), Subject.Fire) } },
            new Line { Sigil = "PT_SigilBrokenChains", Id = "broken-chains.weapon",Slots = new[] { Slot.MagicWeapon }, Text = "{0}% of increases to attack damage also apply to spell damage",
                Power = new[] { 40f }, Build = v => new[] { Share(Stat.ModifierTransferPct, Pct(v[0]), Subject.DamageBonuses, Subject.Spell) } },
            new Line { Sigil = "PT_SigilBrokenChains", Id = "broken-chains.helmet",Slots = new[] { Slot.Helmet },   Text = "{0}% of increases to attack speed also apply to cast speed",
                Power = new[] { 40f }, Build = v => new[] { Share(Stat.ModifierTransferPct, Pct(v[0]), Subject.AttackSpeedBonuses, Subject.Spell) } },
            new Line { Sigil = "PT_SigilFirstOath",   Id = "first-oath.weapon",    Slots = new[] { Slot.Weapon }, Text = "{0}% of current rune shield added to attack damage",
                Power = new[] { 5f }, Build = v => new[] { new Mod(Stat.DamagePct, Pct(v[0])) { Form = Form.Flat, From = AffixSource.Shield, Per = 1, Overs = new[] { Subject.Attack } } } },
            new Line { Sigil = "PT_SigilOathDevourer", Id = "oath-devourer.weapon", Slots = new[] { Slot.Weapon },
                Steady = new[] { 1 }, Text = "Gain {0}% of this weapon's physical damage as extra spirit damage\n{1}% reduced maximum rune shield",
                Power = new[] { 12f, 10f }, LocalBuild = v => new[] { LocalGain(Pct(v[0]), Subject.Spirit) },
                Build = v => new[] { Inc(Stat.ShieldPct, -Pct(v[1])) } },
            new Line { Sigil = "PT_SigilCrimsonBrood", Id = "crimson-brood.helmet",Slots = new[] { Slot.Helmet }, Steady = new[] { 2 },
                Text = "{0}% increased bleeding damage\nBleeding deals its damage {1}% faster\n{2}% reduced healing effect",
                Power = new[] { 25f, 15f, 10f }, Build = v => new[] {
                    Inc(Stat.AilmentDamagePct, Pct(v[0]), Subject.Bleeding),
                    Inc(Stat.DamageOverTimeSpeedPct, Pct(v[1]), Subject.Bleeding),
                    Inc(Stat.HealingEffectPct, -Pct(v[2])) } },
            new Line { Sigil = "PT_SigilMistHive",    Id = "mist-hive.cape",       Slots = new[] { Slot.Cape },
                Text = "{0}% increased area of auras\n{1}% increased effect duration",
                Power = new[] { 15f, 10f }, Build = v => new[] { Inc(Stat.AreaPct, Pct(v[0]), Subject.Aura), Inc(Stat.EffectDurationPct, Pct(v[1])) } },
            new Line { Sigil = "PT_SigilFirstStorm",  Id = "first-storm.helmet",   Slots = new[] { Slot.Helmet },
                Text = "Hits penetrate {0}% lightning resistance\n{1}% increased shock chance",
                Power = new[] { 8f, 20f }, Build = v => new[] { Share(Stat.PenetrationPct, Pct(v[0]), Subject.Lightning), Inc(Stat.AilmentBuildPct, Pct(v[1]), Subject.Shock) } },
            new Line { Sigil = "PT_SigilFirstStorm",  Id = "first-storm.chest",    Slots = new[] { Slot.Chest },
                Text = "{0}% increased attack speed while windy",
                Power = new[] { 10f }, Build = v => new[] { When(Inc(Stat.AttackSpeedPct, Pct(v[0])), Condition.Windy) } },
            new Line { Sigil = "PT_SigilFirstStorm",  Id = "first-storm.legs",     Slots = new[] { Slot.Legs },
                Text = "{0}% increased movement speed\n{1}% reduced stamina cost of running",
                Power = new[] { 6f, 15f }, Build = v => new[] { Inc(Stat.MoveSpeedPct, Pct(v[0])), Inc(Stat.CostPct, -Pct(v[1]), Subject.Run) } },
            new Line { Sigil = "PT_SigilFirstStorm",  Id = "first-storm.shield",   Slots = new[] { Slot.TowerShield, Slot.Buckler, Slot.RoundShield },
                Text = "Gain {0}% of thorns damage as extra lightning damage",
                Power = new[] { 30f }, Build = v => new[] { Share(Stat.GainAsExtra, Pct(v[0]), Subject.Thorns, Subject.Lightning) } },
            new Line { Sigil = "PT_SigilAncientRoots", Id = "ancient-roots.magic",  Slots = new[] { Slot.MagicWeapon }, Text = "{0}% of thorns added to spell damage",
                Power = new[] { 20f }, Build = v => new[] { new Mod(Stat.DamagePct, Pct(v[0])) { Form = Form.Flat, From = AffixSource.Stat, Source = Stat.Thorns, Per = 1, Overs = new[] { Subject.Spell } } } },
            new Line { Sigil = "PT_SigilAncientRoots", Id = "ancient-roots.helmet", Slots = new[] { Slot.Helmet },
                Text = "{0}% increased immobilize chance\n{1}% increased damage against immobilized enemies",
                Power = new[] { 20f, 15f }, Build = v => new[] { Inc(Stat.AilmentBuildPct, Pct(v[0]), Subject.Immobilize), Inc(Stat.DamagePct, Pct(v[1]), Subject.VsImmobilized) } },
            new Line { Sigil = "PT_SigilAncientRoots", Id = "ancient-roots.legs",   Slots = new[] { Slot.Legs },
                Text = "{0}% less knockback taken\n{1}% increased thorns while standing still",
                Power = new[] { 30f, 15f }, Build = v => new[] { Share(Stat.KnockbackTakenPct, Pct(v[0])), When(Inc(Stat.Thorns, Pct(v[1])), Condition.Standing) } },
            new Line { Sigil = "PT_SigilAncientRoots", Id = "ancient-roots.cape",   Slots = new[] { Slot.Cape }, Text = "{0}% of physical damage taken recovered as health",
                Power = new[] { 8f }, Build = v => new[] { Share(Stat.Recoup, Pct(v[0]), Subject.Physical) } },
            new Line { Sigil = "PT_SigilGraveMire",   Id = "grave-mire.weapon",    Slots = new[] { Slot.Weapon },   Local = true, Text = "Gain {0}% of this weapon's physical damage as extra poison damage",
                Power = new[] { 12f }, Build = v => new[] { LocalGain(Pct(v[0]), Subject.Poison) } },
            new Line { Sigil = "PT_SigilGraveMire",   Id = "grave-mire.helmet",    Slots = new[] { Slot.Helmet },
                Text = "Enemies can have +{0} of your poisons at the same time\n{1}% increased poison duration",
                Power = new[] { 1f, 15f }, Steady = new[] { 0 }, Build = v => new[] { Flat(Stat.Limit, v[0], Subject.Poisoning), Inc(Stat.AilmentDurationPct, Pct(v[1]), Subject.Poisoning) } },
            new Line { Sigil = "PT_SigilGraveMire",   Id = "grave-mire.cape",      Slots = new[] { Slot.Cape }, Text = "{0}% of poison damage taken recovered as health",
                Power = new[] { 10f }, Build = v => new[] { Share(Stat.Recoup, Pct(v[0]), Subject.Poison) } },
            new Line { Sigil = "PT_SigilFrostWing",   Id = "frost-wing.helmet",    Slots = new[] { Slot.Helmet },   Text = "{0}% increased chill build-up",
                Power = new[] { 50f }, Build = v => new[] { Inc(Stat.AilmentBuildPct, Pct(v[0]), Subject.Chill) } },
            new Line { Sigil = "PT_SigilFrostWing",   Id = "frost-wing.chest",     Slots = new[] { Slot.Chest },
                Text = "{0}% of physical damage taken as frost damage",
                Power = new[] { 15f }, Build = v => new[] { Share(Stat.Conversion, Pct(v[0]), Subject.Self, Subject.Physical, Subject.Frost) } },
            new Line { Sigil = "PT_SigilAshenCrown",  Id = "ashen-crown.weapon",   Slots = new[] { Slot.Weapon }, Text = "{0}% increased fire damage against burning enemies",
                Power = new[] { 30f }, Build = v => new[] { Inc(Stat.DamagePct, Pct(v[0]), Subject.Fire, Subject.VsBurning) } },
            new Line { Sigil = "PT_SigilAshenCrown",  Id = "ashen-crown.magic",    Slots = new[] { Slot.MagicWeapon }, Text = "Spells penetrate {0}% fire resistance",
                Power = new[] { 10f }, Build = v => new[] { Share(Stat.PenetrationPct, Pct(v[0]), Subject.Fire, Subject.Spell) } },
            new Line { Sigil = "PT_SigilAshenCrown",  Id = "ashen-crown.shield",   Slots = new[] { Slot.TowerShield, Slot.Buckler, Slot.RoundShield },
                Text = "Gain {0}% of thorns damage as extra fire damage",
                Power = new[] { 30f }, Build = v => new[] { Share(Stat.GainAsExtra, Pct(v[0]), Subject.Thorns, Subject.Fire) } },
            new Line { Sigil = "PT_SigilAshenCrown",  Id = "ashen-crown.cape",     Slots = new[] { Slot.Cape }, Text = "{0}% of fire damage taken recovered as health",
                Power = new[] { 10f }, Build = v => new[] { Share(Stat.Recoup, Pct(v[0]), Subject.Fire) } },
            new Line { Sigil = "PT_SigilAshenCrown",  Id = "ashen-crown.legs",     Slots = new[] { Slot.Legs },
                Text = "{0}% increased movement speed while you are burning",
                Power = new[] { 10f }, Build = v => new[] { When(Inc(Stat.MoveSpeedPct, Pct(v[0])), Condition.Burning) } },
            new Line { Sigil = "PT_SigilLastFlame",   Id = "last-flame.weapon",    Slots = new[] { Slot.Weapon }, Text = "Attacks execute burning enemies at or below {0}% of maximum health",
                Power = new[] { 8f }, Build = v => new[] { Share(Stat.Execute, Pct(v[0]), Subject.Attack, Subject.VsBurning) } },
            new Line { Sigil = "PT_SigilLastFlame",   Id = "last-flame.magic",     Slots = new[] { Slot.MagicWeapon }, Text = "Spells execute burning enemies at or below {0}% of maximum health",
                Power = new[] { 8f }, Build = v => new[] { Share(Stat.Execute, Pct(v[0]), Subject.Spell, Subject.VsBurning) } },
            new Line { Sigil = "PT_SigilLastFlame",   Id = "last-flame.chest",     Slots = new[] { Slot.Chest },
                Text = "{0}% increased fire damage while you are burning",
                Power = new[] { 20f }, Build = v => new[] { When(Inc(Stat.DamagePct, Pct(v[0]), Subject.Fire), Condition.Burning) } },
            new Line { Sigil = "PT_SigilLastFlame",   Id = "last-flame.legs",      Slots = new[] { Slot.Legs },
                Text = "{0}% increased movement speed if you killed recently",
                Power = new[] { 15f }, Build = v => new[] { When(Inc(Stat.MoveSpeedPct, Pct(v[0])), Condition.KilledRecent) } },
            new Line { Sigil = "PT_SigilLastFlame",   Id = "last-flame.shield",    Slots = new[] { Slot.TowerShield, Slot.Buckler, Slot.RoundShield },
                Text = "Burning on you lasts {0}% shorter while your shield is up",
                Power = new[] { 50f }, Build = v => new[] { When(Inc(Stat.AilmentDurationPct, -Pct(v[0]), Subject.Burning, Subject.Self), Condition.ShieldUp) } },
            SpellGain("PT_SigilFirstStorm", "first-storm.magic", 15, Subject.Lightning, "lightning"),
            SpellGain("PT_SigilGraveMire", "grave-mire.magic", 12, Subject.Poison, "poison"),
            SpellGain("PT_SigilFrostWing", "frost-wing.magic", 12, Subject.Frost, "frost"),
            new Line { Sigil = "PT_SigilOathDevourer", Id = "oath-devourer.magic", Slots = new[] { Slot.MagicWeapon },
                Steady = new[] { 1 }, Text = "Spells gain {0}% of damage as extra spirit damage\n{1}% reduced maximum rune shield",
                Power = new[] { 12f, 10f }, Build = v => new[] {
                    SpellGainMod(Pct(v[0]), Subject.Spirit),
                    Inc(Stat.ShieldPct, -Pct(v[1])) } },
            new Line { Sigil = "PT_SigilGraveMire",   Id = "grave-mire.chest",     Slots = new[] { Slot.Chest },
                Text = "Poison on you lasts {0}% shorter",
                Power = new[] { 40f }, Build = v => new[] { Inc(Stat.AilmentDurationPct, -Pct(v[0]), Subject.Poisoning, Subject.Self) } },
            new Line { Sigil = "PT_SigilGraveMire",   Id = "grave-mire.legs",      Slots = new[] { Slot.Legs }, Steady = new[] { 0 },
                Text = "You are not slowed while sprinting",
                Power = new[] { 1f }, Build = v => new[] { When(new Mod(Stat.SlowImmunity, v[0]), Condition.Sprinting) } },
            new Line { Sigil = "PT_SigilFrostWing",   Id = "frost-wing.legs",      Slots = new[] { Slot.Legs },
                Text = "Chill on you is {0}% weaker",
                Power = new[] { 30f }, Build = v => new[] { Inc(Stat.AilmentEffectPct, -Pct(v[0]), Subject.Chill, Subject.Self) } },
            new Line { Sigil = "PT_SigilAshenCrown",  Id = "ashen-crown.helmet",   Slots = new[] { Slot.Helmet },
                Text = "Burning on you deals {0}% less damage",
                Power = new[] { 30f }, Build = v => new[] { new Mod(Stat.AilmentDamagePct, -Pct(v[0]), true) { Overs = new[] { Subject.Burning, Subject.Self } } } },
            new Line { Sigil = "PT_SigilLastFlame",    Id = "last-flame.cape",      Slots = new[] { Slot.Cape },
                Text = "Enemies you critically hit cannot regain health for {0} s",
                Power = new[] { 4f }, Build = v => new[] { Flat(Stat.Unhealable, v[0]) } },
            new Line { Sigil = "PT_SigilBrokenChains", Id = "broken-chains.martial",Slots = new[] { Slot.Weapon }, Text = "{0}% of increases to spell damage also apply to attack damage",
                Power = new[] { 40f }, Build = v => new[] { Share(Stat.ModifierTransferPct, Pct(v[0]), Subject.DamageBonuses, Subject.Attack) } },
            new Line { Sigil = "PT_SigilBrokenChains", Id = "broken-chains.cape",  Slots = new[] { Slot.Cape },   Text = "{0}% of increases to cast speed also apply to attack speed",
                Power = new[] { 40f }, Build = v => new[] { Share(Stat.ModifierTransferPct, Pct(v[0]), Subject.CastSpeedBonuses, Subject.Attack) } },
            new Line { Sigil = "PT_SigilBrokenChains", Id = "broken-chains.chest", Slots = new[] { Slot.Chest }, Text = "{0}% of increases to maximum health also apply to maximum eitr",
                Power = new[] { 30f }, Build = v => new[] { Share(Stat.ModifierTransferPct, Pct(v[0]), Subject.HealthBonuses, Subject.OfEitr) } },
            new Line { Sigil = "PT_SigilBrokenChains", Id = "broken-chains.shield",Slots = new[] { Slot.TowerShield, Slot.Buckler, Slot.RoundShield }, Text = "{0}% of increases to block power also apply to parry bonus",
                Power = new[] { 100f }, Build = v => new[] { Share(Stat.ModifierTransferPct, Pct(v[0]), Subject.BlockPowerBonuses) } },
            new Line { Sigil = "PT_SigilOathDevourer", Id = "oath-devourer.helmet",Slots = new[] { Slot.Helmet },
                Steady = new[] { 1 }, Text = "{0}% more spirit damage for each corrupted item equipped\n{1}% reduced maximum rune shield",
                Power = new[] { 10f, 10f }, Build = v => new[] { new Mod(Stat.DamagePct, Pct(v[0]), true) { From = AffixSource.CorruptedEquipped, Per = 1, Overs = new[] { Subject.Spirit } },
                    Inc(Stat.ShieldPct, -Pct(v[1])) } },
            new Line { Sigil = "PT_SigilOathDevourer", Id = "oath-devourer.chest",  Slots = new[] { Slot.Chest },
                Steady = new[] { 1 }, Text = "{0}% more maximum health for each corrupted item equipped\n-{1}% to all resistances",
                Power = new[] { 10f, 8f }, Build = v => new[] { new Mod(Stat.MaxHealthPct, Pct(v[0]), true) { From = AffixSource.CorruptedEquipped, Per = 1 },
                    Share(Stat.ResistancePct, -Pct(v[1])) } },
            new Line { Sigil = "PT_SigilMistHive",    Id = "mist-hive.shield",     Slots = new[] { Slot.TowerShield, Slot.Buckler, Slot.RoundShield },
                Text = "{0}% increased block power while your companion is near",
                Power = new[] { 15f }, Build = v => new[] { new Mod(Stat.BlockPowerPct, Pct(v[0])) { Form = Form.Inc, Gates = new[] { new Gate(Condition.Near, 0f, Subject.Companion) } } } },
            new Line { Sigil = "PT_SigilFrostWing",    Id = "frost-wing.shield",    Slots = new[] { Slot.TowerShield, Slot.Buckler, Slot.RoundShield },
                Text = "Parrying chills the attacker as a frost hit of {0}% of the parried damage",
                Power = new[] { 30f }, Build = v => new[] { Share(Stat.FromDamageShare, Pct(v[0]), Subject.Chill, Subject.ParryResponse) } },
            new Line { Sigil = "PT_SigilCrimsonBrood", Id = "crimson-brood.magic", Slots = new[] { Slot.MagicWeapon }, Steady = new[] { 1 },
                Text = "Spells have {0}% chance to cause bleeding\n{1}% less maximum health",
                Power = new[] { 15f, 10f }, Build = v => new[] {
                    Flat(Stat.AilmentBuildPct, Pct(v[0]), Subject.Bleeding, Subject.Spell),
                    Share(Stat.SourceShare, 1f, Subject.Spell, Subject.FromAllDamage, Subject.Bleeding),
                    new Mod(Stat.MaxHealthPct, -Pct(v[1]), true) } },
            new Line { Sigil = "PT_SigilCrimsonBrood", Id = "crimson-brood.shield", Slots = new[] { Slot.TowerShield, Slot.Buckler, Slot.RoundShield }, Steady = new[] { 1 },
                Text = "{0}% of piercing damage can cause bleeding\n{1}% less block power",
                Power = new[] { 40f, 10f }, Build = v => new[] {
                    Share(Stat.SourceShare, Pct(v[0]), Subject.Piercing, Subject.Bleeding),
                    new Mod(Stat.BlockPowerPct, -Pct(v[1]), true) } },
            new Line { Sigil = "PT_SigilCrimsonBrood", Id = "crimson-brood.cape",  Slots = new[] { Slot.Cape }, Steady = new[] { 1 },
                Text = "Companions and summons deal {0}% increased damage\nCompanions and summons have {1}% less maximum health",
                Power = new[] { 20f, 10f }, Build = v => new[] {
                    Inc(Stat.DamagePct, Pct(v[0]), Subject.Companion), Inc(Stat.DamagePct, Pct(v[0]), Subject.Minion),
                    new Mod(Stat.MaxHealthPct, -Pct(v[1]), true) { Overs = new[] { Subject.Companion } },
                    new Mod(Stat.MaxHealthPct, -Pct(v[1]), true) { Overs = new[] { Subject.Minion } } } },
            new Line { Sigil = "PT_SigilMistHive",    Id = "mist-hive.chest",      Slots = new[] { Slot.Chest }, Text = "Your companion has +{0}% to all resistances",
                Power = new[] { 15f }, Build = v => new[] { Share(Stat.ResistancePct, Pct(v[0]), Subject.Companion) } },
            new Line { Sigil = "PT_SigilBrokenChains", Id = "broken-chains.legs",  Slots = new[] { Slot.Legs }, Steady = new[] { 0 },
                Text = "+{0} projectile",
                Power = new[] { 1f }, Build = v => new[] { Flat(Stat.ExtraProjectiles, v[0]) } },
            new Line { Sigil = "PT_SigilFirstOath",    Id = "first-oath.magic",     Slots = new[] { Slot.MagicWeapon }, Text = "{0}% of current rune shield added to spell damage",
                Power = new[] { 5f }, Build = v => new[] { new Mod(Stat.DamagePct, Pct(v[0])) { Form = Form.Flat, From = AffixSource.Shield, Per = 1, Overs = new[] { Subject.Spell } } } },
            new Line { Sigil = "PT_SigilFirstOath",    Id = "first-oath.chest",     Slots = new[] { Slot.Chest },
                Text = "{0}% increased maximum rune shield\nRune shield recharge starts {1}% sooner",
                Power = new[] { 15f, 15f }, Build = v => new[] { Inc(Stat.ShieldPct, Pct(v[0])), Inc(Stat.ShieldDelayPct, -Pct(v[1])) } },
            new Line { Sigil = "PT_SigilFirstOath",    Id = "first-oath.helmet",    Slots = new[] { Slot.Helmet }, Text = "Recover {0}% of maximum rune shield on kill",
                Power = new[] { 3f }, Build = v => new[] { new Mod(Stat.Restore, Pct(v[0])) { From = AffixSource.MaxShield, Per = 1, Overs = new[] { Subject.OfShield }, Gates = new[] { Gate.On(Trigger.Kill) } } } },
            new Line { Sigil = "PT_SigilFirstOath",    Id = "first-oath.legs",      Slots = new[] { Slot.Legs },
                Text = "{0}% increased movement speed while rune shield is full",
                Power = new[] { 8f }, Build = v => new[] { When(Inc(Stat.MoveSpeedPct, Pct(v[0])), Condition.FullShield) } },
            new Line { Sigil = "PT_SigilFirstOath",    Id = "first-oath.shield",    Slots = new[] { Slot.TowerShield, Slot.Buckler, Slot.RoundShield },
                Text = "{0}% increased block power while rune shield is full",
                Power = new[] { 20f }, Build = v => new[] { When(Inc(Stat.BlockPowerPct, Pct(v[0])), Condition.FullShield) } },
            new Line { Sigil = "PT_SigilFirstOath",    Id = "first-oath.cape",      Slots = new[] { Slot.Cape },
                Text = "{0}% increased rune shield regeneration while rune shield is low",
                Power = new[] { 30f }, Build = v => new[] { When(Inc(Stat.ShieldRegenPct, Pct(v[0])), Condition.LowShield) } },
            new Line { Sigil = "PT_SigilOathDevourer", Id = "oath-devourer.legs",  Slots = new[] { Slot.Legs }, Steady = new[] { 1 },
                Text = "{0}% increased movement speed\n-{1}% to all resistances",
                Power = new[] { 8f,5f }, Build = v => new[] { Inc(Stat.MoveSpeedPct, Pct(v[0])), Share(Stat.ResistancePct, -Pct(v[1])) } },
            new Line { Sigil = "PT_SigilOathDevourer", Id = "oath-devourer.shield",Slots = new[] { Slot.TowerShield, Slot.Buckler, Slot.RoundShield }, Steady = new[] { 1 },
                Text = "Gain {0}% of thorns damage as extra spirit damage\n{1}% reduced block power",
                Power = new[] { 40f, 15f }, Build = v => new[] { Share(Stat.GainAsExtra, Pct(v[0]), Subject.Thorns, Subject.Spirit), Inc(Stat.BlockPowerPct, -Pct(v[1])) } },
            new Line { Sigil = "PT_SigilOathDevourer", Id = "oath-devourer.cape",  Slots = new[] { Slot.Cape }, Steady = new[] { 1 },
                Text = "{0}% increased damage against cursed enemies\n-{1}% to all resistances",
                Power = new[] { 20f, 5f }, Build = v => new[] { Inc(Stat.DamagePct, Pct(v[0]), Subject.VsCursed), Share(Stat.ResistancePct, -Pct(v[1])) } },
            new Line { Sigil = "PT_SigilCrimsonBrood", Id = "crimson-brood.weapon",Slots = new[] { Slot.Weapon }, Steady = new[] { 1 },
                Text = "{0}% increased damage against bleeding enemies\n{1}% less maximum health",
                Power = new[] { 30f, 10f }, Build = v => new[] { Inc(Stat.DamagePct, Pct(v[0]), Subject.VsBleeding), new Mod(Stat.MaxHealthPct, -Pct(v[1]), true) } },
            new Line { Sigil = "PT_SigilCrimsonBrood", Id = "crimson-brood.chest", Slots = new[] { Slot.Chest }, Steady = new[] { 1 },
                Text = "{0}% of physical attack damage leeched as health\n{1}% less health regeneration",
                Power = new[] { 2f, 20f }, Build = v => new[] { new Mod(Stat.ResourceLeechPct, Pct(v[0])) { Form = Form.Flat, Overs = new[] { Subject.OfHealth, Subject.Physical, Subject.Attack } }, new Mod(Stat.HealthRegenPct, -Pct(v[1]), true) } },
            new Line { Sigil = "PT_SigilCrimsonBrood", Id = "crimson-brood.legs",  Slots = new[] { Slot.Legs }, Steady = new[] { 1 },
                Text = "{0}% increased movement speed on low health\n{1}% less maximum health",
                Power = new[] { 10f, 20f }, Build = v => new[] {
                    When(Inc(Stat.MoveSpeedPct, Pct(v[0])), Condition.LowHealth),
                    new Mod(Stat.MaxHealthPct, -Pct(v[1]), true) } },
            new Line { Sigil = "PT_SigilMistHive",    Id = "mist-hive.weapon",     Slots = new[] { Slot.Weapon }, Text = "{0}% increased damage against poisoned enemies",
                Power = new[] { 20f }, Build = v => new[] { Inc(Stat.DamagePct, Pct(v[0]), Subject.VsPoisoned) } },
            new Line { Sigil = "PT_SigilMistHive",    Id = "mist-hive.magic",      Slots = new[] { Slot.MagicWeapon }, Text = "{0}% increased spell area",
                Power = new[] { 20f }, Build = v => new[] { Inc(Stat.AreaPct, Pct(v[0]), Subject.Spell) } },
            new Line { Sigil = "PT_SigilMistHive",    Id = "mist-hive.helmet",     Slots = new[] { Slot.Helmet },
                Text = "{0}% increased effect duration\n{1}% increased cooldown recovery rate",
                Power = new[] { 10f, 8f }, Build = v => new[] { Inc(Stat.EffectDurationPct, Pct(v[0])), Inc(Stat.CooldownRecoveryPct, Pct(v[1])) } },
            new Line { Sigil = "PT_SigilMistHive",    Id = "mist-hive.legs",       Slots = new[] { Slot.Legs }, Text = "{0}% increased evasion rating while running",
                Power = new[] { 30f }, Build = v => new[] { When(Inc(Stat.EvasionRating, Pct(v[0])), Condition.Running) } },
            // Elemental family: maximum resistance on the chest, resistance on armour and shields, and a local weapon line.
            new Line { Sigil = "PT_SigilOfFire",     Id = "fire.chest",      Slots = new[] { Slot.Chest }, Text = "+{0}% to maximum fire resistance", Power = new[] { 2f },
                Build = v => new[] { Flat(Stat.ResistanceCap, Pct(v[0]), Subject.Fire) } },
            new Line { Sigil = "PT_SigilOfFire",     Id = "fire.armour",     Slots = new[] { Slot.Helmet, Slot.Cape, Slot.Legs, Slot.TowerShield, Slot.Buckler, Slot.RoundShield }, Text = "+{0}% fire resistance", Power = new[] { 6f },
                Build = v => new[] { Share(Stat.ResistancePct, Pct(v[0]), Subject.Fire) } },
            Elemental("PT_SigilOfFire",   "fire",    Subject.Fire,    Subject.Burning,    "burning chance"),
            new Line { Sigil = "PT_SigilOfFrost",    Id = "frost.chest",     Slots = new[] { Slot.Chest }, Text = "+{0}% to maximum frost resistance", Power = new[] { 2f },
                Build = v => new[] { Flat(Stat.ResistanceCap, Pct(v[0]), Subject.Frost) } },
            new Line { Sigil = "PT_SigilOfFrost",    Id = "frost.armour",    Slots = new[] { Slot.Helmet, Slot.Cape, Slot.Legs, Slot.TowerShield, Slot.Buckler, Slot.RoundShield }, Text = "+{0}% frost resistance", Power = new[] { 6f },
                Build = v => new[] { Share(Stat.ResistancePct, Pct(v[0]), Subject.Frost) } },
            Elemental("PT_SigilOfFrost",  "frost",   Subject.Frost,   Subject.Chill,      "chill build-up"),
            new Line { Sigil = "PT_SigilOfLightning",Id = "lightning.chest", Slots = new[] { Slot.Chest }, Text = "+{0}% to maximum lightning resistance", Power = new[] { 2f },
                Build = v => new[] { Flat(Stat.ResistanceCap, Pct(v[0]), Subject.Lightning) } },
            new Line { Sigil = "PT_SigilOfLightning",Id = "lightning.armour",Slots = new[] { Slot.Helmet, Slot.Cape, Slot.Legs, Slot.TowerShield, Slot.Buckler, Slot.RoundShield }, Text = "+{0}% lightning resistance", Power = new[] { 6f },
                Build = v => new[] { Share(Stat.ResistancePct, Pct(v[0]), Subject.Lightning) } },
            Elemental("PT_SigilOfLightning","lightning",Subject.Lightning,Subject.Shock,   "shock chance"),
            new Line { Sigil = "PT_SigilOfPoison",   Id = "poison.chest",    Slots = new[] { Slot.Chest }, Text = "+{0}% to maximum poison resistance", Power = new[] { 2f },
                Build = v => new[] { Flat(Stat.ResistanceCap, Pct(v[0]), Subject.Poison) } },
            new Line { Sigil = "PT_SigilOfPoison",   Id = "poison.armour",   Slots = new[] { Slot.Helmet, Slot.Cape, Slot.Legs, Slot.TowerShield, Slot.Buckler, Slot.RoundShield }, Text = "+{0}% poison resistance", Power = new[] { 6f },
                Build = v => new[] { Share(Stat.ResistancePct, Pct(v[0]), Subject.Poison) } },
            Elemental("PT_SigilOfPoison", "poison",  Subject.Poison,  Subject.Poisoning,  "poison chance"),
        };

        /// <summary>
        /// Tooltip steps per line Id. CalcsOf fills this lazily on the first request for a line,
        /// and nothing in this class removes entries.
        /// </summary>
        static readonly Dictionary<string, Calc[]> calcs = new Dictionary<string, Calc[]>();
        /// <summary>
        /// Colour given to the linked figures that Val writes into a line's text.
        /// </summary>
        const string White = "#FFFFFF";
        /// <summary>
        /// English fallback names for SlotName, used when no localisation entry exists for the
        /// slot's key. SlotName indexes this dictionary directly, so a Slot with no entry here
        /// would throw KeyNotFoundException.
        /// </summary>
        static readonly Dictionary<Slot, string> slotWords = new Dictionary<Slot, string>
        {
            { Slot.Weapon, "Martial weapon" }, { Slot.MagicWeapon, "Magic weapon" }, { Slot.TowerShield, "Tower shield" }, { Slot.Buckler, "Buckler" },
            { Slot.RoundShield, "Round shield" }, { Slot.Helmet, "Helmet" }, { Slot.Chest, "Chest" }, { Slot.Legs, "Legs" }, { Slot.Cape, "Cape" },
        };

        /// <summary>
        /// Builds a flat-form mod. When no subjects are passed, Overs is left null rather than set
        /// to an empty array; Inc and Share do the same.
        /// </summary>
        static Mod Flat(Stat s, float v, params Subject[] over) => new Mod(s, v) { Form = Form.Flat, Overs = over.Length > 0 ? over : null };
        /// <summary>
        /// Builds an increased-form mod; Inc(Stat.Thorns, 0.15) backs "15% increased thorns".
        /// Passing a negated value gives the "reduced" lines, such as frost-wing.cape's fall
        /// damage.
        /// </summary>
        static Mod Inc(Stat s, float v, params Subject[] over) => new Mod(s, v) { Form = Form.Inc, Overs = over.Length > 0 ? over : null };
        /// <summary>
        /// Leaves Form at Mod's own default. The table uses it for resistances, penetration,
        /// conversions, recoup, executes and other figures that are worded as neither flat nor
        /// increased.
        /// </summary>
        static Mod Share(Stat s, float v, params Subject[] over) => new Mod(s, v) { Overs = over.Length > 0 ? over : null };
        /// <summary>
        /// Hangs a condition on a mod through Mod.AndWhen, so a line like "while airborne" or
        /// "while you are burning" applies under that state. It returns whatever AndWhen returns.
        /// </summary>
        static Mod When(Mod m, Condition c) => m.AndWhen(c);
        /// <summary>
        /// Converts a shown percent to a fraction: 15 becomes 0.15, and a 1.5-scaled 25 (37.5)
        /// becomes 0.375.
        /// </summary>
        static float Pct(float shown) => shown / 100f;
        /// <summary>
        /// Builds an increased mod whose subject list starts with Subject.Item, which ties it to
        /// the socketed item. LocalInc(Stat.DamagePct, 0.15, Subject.Fire) gives Overs {Item,
        /// Fire}, and LocalInc(Stat.BlockPowerPct, 0.2) gives Overs {Item}.
        /// </summary>
        static Mod LocalInc(Stat st, float v, params Subject[] over) { var all = new Subject[over.Length + 1]; all[0] = Subject.Item; over.CopyTo(all, 1); return new Mod(st, v) { Form = Form.Inc, Overs = all }; }
        /// <summary>
        /// Builds a gain mod scoped to the item's physical damage: Overs is {Item, Physical, to}
        /// and Form stays at its default. LocalGain(0.2, Subject.Lightning) backs "Gain 20% of this
        /// weapon's physical damage as extra lightning damage".
        /// </summary>
        static Mod LocalGain(float v, Subject to) => new Mod(Stat.GainAsExtra, v) { Overs = new[] { Subject.Item, Subject.Physical, to } };
        // A weapon line for an element: increased damage of that element and build-up of its ailment with this weapon's hits.
        static Line Elemental(string sigil, string el, Subject type, Subject ailment, string ailmentWord) => new Line
        { Sigil = sigil, Id = el + ".weapon", Slots = new[] { Slot.Weapon, Slot.MagicWeapon }, Local = true,
          Text = "{0}% increased " + char.ToUpperInvariant(el[0]) + el.Substring(1) + " Damage\n{1}% increased " + ailmentWord + " with this weapon's hits",
          Power = new[] { 15f,        20f },
          Build = v => new[] { LocalInc(Stat.DamagePct, Pct(v[0]), type), LocalInc(Stat.AilmentBuildPct, Pct(v[1]), ailment) } };

        /// <summary>
        /// Spell-wide counterpart of LocalGain, with Overs {Spell, FromAllDamage, to}. It carries
        /// no Item subject, and the lines using it are not Local, so it reaches the player through
        /// AddStats.
        /// </summary>
        static Mod SpellGainMod(float v, Subject to) => new Mod(Stat.GainAsExtra, v) { Overs = new[] { Subject.Spell, Subject.FromAllDamage, to } };
        /// <summary>
        /// Builds a one-figure magic-weapon line. SpellGain(sigil, id, 15, Subject.Lightning,
        /// "lightning") reads "Spells gain 15% of damage as extra lightning damage", and at
        /// multiplier 1.5 it shows 22.5 and builds a 0.225 gain mod.
        /// </summary>
        static Line SpellGain(string sigil, string id, float pct, Subject to, string word) => new Line
        { Sigil = sigil, Id = id, Slots = new[] { Slot.MagicWeapon },
          Text = "Spells gain {0}% of damage as extra " + word + " damage",
          Power = new[] { pct }, Build = v => new[] { SpellGainMod(Pct(v[0]), to) } };

        /// <summary>
        /// Tells whether any line in the table carries this sigil. In uses it to drop socket
        /// contents that match no line here.
        /// </summary>
        public static bool Known(string sigil)
        {
            // Linear scan over Lines with an exact, case-sensitive string comparison; a null sigil
            // matches nothing.
            foreach (var c in Lines) if (c.Sigil == sigil) return true;
            return false;
        }

        /// <summary>
        /// Finds the line a sigil grants on one gear class, or returns null when that sigil has no
        /// line listing the slot.
        /// </summary>
        public static Line LineFor(string sigil, Slot slot)
        {
            // The first match in table order wins, so a second line with the same sigil and slot
            // would never be returned.
            foreach (var c in Lines) if (c.Sigil == sigil && Array.IndexOf(c.Slots, slot) >= 0) return c;
            return null;
        }

        /// <summary>
        /// Collects every line of one sigil in table order, which is the order Describe shows them
        /// in.
        /// </summary>
        public static List<Line> LinesOf(string sigil)
        {
            // An unknown sigil gives an empty list, never null.
            var found = new List<Line>();
            foreach (var l in Lines) if (l.Sigil == sigil) found.Add(l);
            return found;
        }

        // The gear class an item belongs to, read from its tags.
        public static Slot? SlotOf(ItemDrop.ItemData it)
        {
            // A null item or missing shared data gives no slot. In then still yields the item's
            // known sigils, but with Line null.
            var s = it?.m_shared;  if (s == null) return null;
            var t = ItemTags.Of(it);
            // The weapon tag is tested before any shield or armour tag, so an item tagged both
            // counts as a weapon. The "magical" tag alone decides magic versus martial.
            if (t.Has("weapon"))           return t.Has("magical") ? Slot.MagicWeapon : Slot.Weapon;
            // The three shield kinds are tested in the order tower, buckler, round, so an item
            // carrying more than one of these tags takes the first.
            if (t.Has("shield.tower"))     return Slot.TowerShield;
            if (t.Has("shield.buckler"))   return Slot.Buckler;
            if (t.Has("shield.round"))     return Slot.RoundShield;
            // Armour slots come after weapons and shields, so a shield that also carried a slot
            // tag would still count as a shield.
            if (t.Has("slot.helmet"))  return Slot.Helmet;
            if (t.Has("slot.chest"))   return Slot.Chest;
            if (t.Has("slot.legs"))    return Slot.Legs;
            if (t.Has("slot.cape"))    return Slot.Cape;
            // An item with none of these tags has no slot, and no sigil line applies to it.
            return null;
        }

        /// <summary>
        /// Socket kind 'd' scales sigil figures by 1.5 and every other kind leaves them at 1.
        /// AddStats and LocalMods multiply this by ItemCorruption.SigilMult for the item.
        /// </summary>
        public static float Mult(char socket) => socket == 'd' ? 1.5f : 1f;

        // A line's numbers at the given multiplier; steady numbers are never scaled.
        static float[] Scaled(Line l, float mult)
        {
            // Gets one entry per Power figure. Fixed figures are left out because builders only
            // index Power.
            var scaled = new float[l.Power.Length];
            // Steady indices use factor 1. For crimson-brood.helmet (25, 15, 10, Steady {2}) at
            // 1.5, this gives {37.5, 22.5, 10}.
            for (int i = 0; i < scaled.Length; i++) scaled[i] = l.Power[i] * (l.Steady != null && Array.IndexOf(l.Steady, i) >= 0 ? 1 : mult);
            return scaled;
        }

        /// <summary>
        /// Single-figure form of Scaled with the same Steady rule, so the numbers shown in text and
        /// tooltips match the numbers the mods get. i must lie within Power.
        /// </summary>
        public static float Shown(Line l, int i, float mult) => l.Power[i] * (l.Steady != null && Array.IndexOf(l.Steady, i) >= 0 ? 1 : mult);

        /// <summary>
        /// Returns Build's mods at the given multiplier, or an empty array when the line is null or
        /// has no Build. The caller decides from Local whether they go to the player or the item.
        /// </summary>
        public static Mod[] ModsOf(Line l, float mult) => l != null && l.Build != null ? l.Build(Scaled(l, mult)) : Array.Empty<Mod>();

        /// <summary>
        /// Returns LocalBuild's mods from the same scaled figures. For oath-devourer.weapon at 1.5
        /// this is a 0.18 spirit gain on the item, while the steady 10% shield reduction comes from
        /// Build.
        /// </summary>
        public static Mod[] LocalModsOf(Line l, float mult) => l != null && l.LocalBuild != null ? l.LocalBuild(Scaled(l, mult)) : Array.Empty<Mod>();

        /// <summary>
        /// Adds up one stat over the item's own sigil mods, leaving out Form.More mods. A tower
        /// shield with ancient-roots.tower in a 'd' socket and a corruption multiplier of 1 gives
        /// BlockPowerPct 0.3. With no sigils it gives 0.
        /// </summary>
        public static float LocalSum(ItemDrop.ItemData it, Stat stat)
        {
            float sum = 0;
            foreach (var m in LocalMods(it)) if (m.Key == stat && m.Form != Form.More) sum += m.Value;
            return sum;
        }

        /// <summary>
        /// Whole values print without decimals and others print with up to two, using '.' whatever
        /// the user's culture: 30 prints "30", 37.5 prints "37.5", and 2.333 prints "2.33".
        /// Mathf.Approximately lets 29.999998 count as whole and print "30".
        /// </summary>
        static string Num(float v) => v.ToString(Mathf.Approximately(v, Mathf.Round(v)) ? "0" : "0.##", System.Globalization.CultureInfo.InvariantCulture);

        /// <summary>The passive node a line names, by its id or by one of its names.</summary>
        public static Node NodeOf(Line l)
        {
            // A line that names no node gives null, and Text then fills its numbers instead.
            if (l == null || l.Node == null) return null;
            // Tries an exact node id first.
            if (Tree.Nodes.TryGetValue(l.Node, out var n)) return n;
            // Otherwise falls back to display names, returning the first node in Tree.Nodes'
            // enumeration whose Name is in NodeNames.
            if (l.NodeNames != null)
                foreach (var c in Tree.Nodes.Values) if (Array.IndexOf(l.NodeNames, c.Name) >= 0) return c;
            return null;
        }

        // How a line's figure is worked out against the character's current stats, for the tooltip.
        static Calc C(string title, string unit, Func<StatSet, float, StatText.ScaleTip, float> now) => new Calc { Title = title, Unit = unit, Now = now };

        /// <summary>
        /// Step that returns the base figure unchanged and adds no rows, so the tooltip's Base and
        /// Value read the same. CalcsOf uses it for every figure without a dedicated step.
        /// </summary>
        static Calc Fixed_(string title, string unit) => C(title, unit, (s, b, t) => b);

        /// <summary>
        /// Gets a tooltip label from localisation under "sigil.calc.&lt;key&gt;", with the English
        /// text as fallback.
        /// </summary>
        static string W(string key, string en) => L.Id("sigil.calc." + key, en);

        /// <summary>
        /// Step for a figure scaled by the character's increased modifiers to one stat within the
        /// given subjects.
        /// </summary>
        static Calc IncOf(string title, Stat stat, params Subject[] scope) => C(title, "%", (s, b, t) =>
        {
            // Reads the increased-form total for the stat, scoped to the passed subjects, or to
            // Subjects.None when none are passed.
            float inc = s.Alt(stat, Form.Inc, scope.Length > 0 ? Subjects.Of(scope) : Subjects.None);
            t.Add(W("increased", "Increased"), inc, true);
            // A base of 6 with 0.5 increased gives 9. The floor at zero turns 1.5 reduced into 0
            // instead of a negative figure.
            return b * Mathf.Max(0f, 1f + inc);
        });

        /// <summary>
        /// A computed property, so each use builds a new Calc. It divides the base seconds by the
        /// cooldown recovery rate for passive effects.
        /// </summary>
        static Calc Cooldown => C(W("cooldown", "Cooldown"), "s", (s, b, t) =>
        {
            float rate = Cooldowns.Rate(Subject.PassiveEffect);
            // The row shows the rate's distance from 1, so a rate of 1.25 reads as 0.25.
            t.Add(W("cooldown-recovery", "Cooldown recovery rate"), rate - 1f, true);
            // The 0.01 floor keeps a zero or negative rate from dividing by zero or flipping the
            // sign. A rate of 1.25 turns 10 s into 8 s.
            return b / Mathf.Max(0.01f, rate);
        });

        /// <summary>
        /// Radius step that runs the base through RangePct for one subject.
        /// </summary>
        static Calc RangeOf(Subject chip) => C(W("radius", "Radius"), "m", (s, b, t) =>
        {
            float range = s.Apply(Stat.RangePct, b, Subjects.Of(new[] { chip }));
            // The row shows the relative change, so base 4 with a result of 5 gives 0.25. A zero
            // base shows 0 instead of dividing by zero.
            t.Add(W("range", "Range"), b > 0f ? range / b - 1f : 0f, true);
            return range;
        });

        /// <summary>
        /// Radius step like RangeOf but through AreaPct. With no subjects it uses Subjects.None.
        /// </summary>
        static Calc AreaOf(params Subject[] chip) => C(W("radius", "Radius"), "m", (s, b, t) =>
        {
            float area = s.Apply(Stat.AreaPct, b, chip.Length > 0 ? Subjects.Of(chip) : Subjects.None);
            // Uses the same relative-change row and zero-base guard as RangeOf.
            t.Add(W("area", "Area of effect"), b > 0f ? area / b - 1f : 0f, true);
            return area;
        });

        /// <summary>
        /// Duration step for one subject. It scales the base by the effect-duration multiplier.
        /// </summary>
        static Calc DurationOf(Subject chip) => C(W("duration", "Duration"), "s", (s, b, t) =>
        {
            // EffectDuration.Local turns the stat's effect-duration value for the subject into a
            // multiplier.
            float factor = EffectDuration.Local(s.Get(Stat.EffectDurationPct, Subjects.Of(new[] { chip }).Require(chip, Subject.None)));
            t.Add(W("effect-duration", "Effect duration"), factor - 1f, true);
            // A factor of 1.2 turns 5 s into 6 s, and the row shows 0.2.
            return b * factor;
        });

        /// <summary>
        /// Step for a figure scaled by general damage plus each listed subject's own damage bonus.
        /// </summary>
        static Calc DamageOf(string title, params Subject[] chips) => C(title, "%", (s, b, t) =>
        {
            // The unscoped DamagePct total forms the first row and the starting sum.
            float all = s.Get(Stat.DamagePct);
            t.Add(W("damage", "Damage"), all, true);
            float sum = all;
            foreach (var chip in chips)
            {
                // Adds each subject's part, read through Subjects.Of(...).Slotted().
                float part = s.Get(Stat.DamagePct, Subjects.Of(new[] { chip }).Slotted());
                string aim = SubjectText.Aim(chip);
                // The row label names the subject's aim in parentheses when SubjectText.Aim gives
                // one, and otherwise is plain "Damage".
                t.Add(!string.IsNullOrEmpty(aim) ? W("damage", "Damage") + " (" + aim + ")" : W("damage", "Damage"), part, true);
                sum += part;
            }
            // A base of 35 with 0.2 general and 0.3 attack damage gives 35 × 1.5 = 52.5. A
            // negative total floors at 0.
            return b * Mathf.Max(0f, 1f + sum);
        });

        /// <summary>
        /// Picks the steps for each figure of a line and caches them by Id, so a later line reusing
        /// an Id would get the first line's steps.
        /// </summary>
        static Calc[] CalcsOf(Line l)
        {
            // A cached entry returns straight away; the special cases below run once per Id.
            if (calcs.TryGetValue(l.Id, out var cached)) return cached;
            // The family is the Id before its first dot: "fire.chest" gives "fire". An Id without
            // a dot gives an empty family.
            string family = l.Id.Contains(".") ? l.Id.Substring(0, l.Id.IndexOf('.')) : "";
            // Only the four elemental families map to an element. Sigil-named families such as
            // "ashen-crown" give None, so ashen-crown.chest takes the generic branch.
            Subject el = family == "fire" ? Subject.Fire : family == "frost" ? Subject.Frost : family == "lightning" ? Subject.Lightning : family == "poison" ? Subject.Poison : Subject.None;
            Calc[] made;
            // These special cases each cover a single-figure line, so one step is enough. Other
            // elemental Ids such as "fire.weapon" fall through to the generic branch.
            if (l.Id == "ancient-roots.weapon")
                made = new[] { DamageOf(W("thorns-share", "Share of thorns as attack damage"), Subject.Attack) };
            else if (l.Id == "first-oath.weapon")
                made = new[] { DamageOf(W("shield-share", "Share of rune shield as attack damage"), Subject.Attack) };
            else if (l.Id.EndsWith(".chest") && el != Subject.None)
                made = new[] { IncOf(W("max-resist", "Maximum resistance"), Stat.ResistanceCap, el) };
            else if (l.Id.EndsWith(".armour") && el != Subject.None)
                made = new[] { IncOf(W("resist", "Resistance"), Stat.ResistancePct, el) };
            else
            {
                // Builds one plain step per figure, Power first and then Fixed, which matches the
                // index layout Text and Scale use.
                made = new Calc[l.Power.Length + l.Fixed.Length];
                for (int i = 0; i < made.Length; i++) made[i] = Fixed_(W("value", "Value"), "%");
            }
            calcs[l.Id] = made;
            return made;
        }

        static string Unit(Calc c, float v)
        {
            // "%" prints with the percent sign attached, for example "30%".
            if (c.Unit == "%") return Num(v) + "%";
            // Other units print with a space and a localised unit: "s" gives seconds, and anything
            // else gives metres.
            return Num(v) + " " + (c.Unit == "s" ? L.Id("ui.stats.s-2", "s") : L.Id("ui.stats.m", "m"));
        }

        // The tooltip for a linked figure; key is "<line id>:<index>:<multiplier in percent>".
        public static StatText.ScaleTip Scale(string key, StatSet s)
        {
            // A key like "first-storm.weapon:0:150" means figure 0 of that line at multiplier 1.5.
            string[] parts = key.Split(':');
            // Fewer than three parts, or a non-integer index or percent, gives no tooltip.
            if (parts.Length < 3 || !int.TryParse(parts[1], out int index) || !int.TryParse(parts[2], out int pct)) return null;
            Line line = null;
            // Looks up the line by Id; the first match wins.
            foreach (var l in Lines) if (l.Id == parts[0]) { line = l; break; }
            // An unknown Id gives no tooltip.
            if (line == null) return null;
            var steps = CalcsOf(line);
            // The index must fall inside both the step array and the line's figures. Otherwise
            // there is no tooltip.
            if (index < 0 || index >= steps.Length || index >= line.Power.Length + line.Fixed.Length) return null;
            // Power figures are rescaled from pct / 100 with the Steady rule, so 20 at 150 gives
            // 30. Fixed figures are used as stored.
            float value = index < line.Power.Length ? Shown(line, index, pct / 100f) : line.Fixed[index - line.Power.Length];
            var calc = steps[index];
            // Base is the figure as printed on the item. Now runs next and may add rows to this
            // tip before Value is set.
            var tip = new StatText.ScaleTip { Title = calc.Title, Base = Unit(calc, value) };
            // Null stats are replaced with an empty StatSet, so the step works against no
            // modifiers instead of failing.
            tip.Value = Unit(calc, calc.Now(s ?? new StatSet(), value, tip));
            return tip;
        }

        static string Val(Line l, int i, float mult, string shown, bool links)
        {
            // Without links, the figure text is returned bare.
            if (!links) return shown;
            // The part after "pt.scale:sigil:" is exactly the key Scale parses. The multiplier
            // travels as a whole percent, so 1.5 becomes 150, and a multiplier like 1.234 would
            // come back as 1.23.
            return "<link=\"pt.scale:sigil:" + l.Id + ":" + i + ":" + Mathf.RoundToInt(mult * 100f) + "\"><color=" + White + ">" + shown + "</color></link>";
        }

        /// <summary>A line's text with its numbers filled in at the given multiplier, or the node it names.</summary>
        public static string Text(Line l, float mult = 1f, bool links = true)
        {
            // A null line gives an empty string.
            if (l == null) return "";
            // The localised template is looked up under "sigil.<id>", with the line's own Text as
            // fallback; its placeholders must use the same indices.
            string toned = L.Id("sigil." + l.Id, l.Text);
            // Lines that name a node format the node's name into {0} with string.Format, and their
            // figures are not filled.
            if (l.Node != null)
            {
                // Shows the node's title, or the raw Node string when no node resolves.
                var n = NodeOf(l); var name = n != null ? JewelReveal.SourceTitle(n) : l.Node;
                // With links on, registers a wiki entry for the node, using its description or the
                // name when the description is empty, and wraps the name so it points there.
                if (n != null && links) { string id = "node:" + n.Id; Wiki.Ensure(id, name, string.IsNullOrEmpty(n.Description) ? name : n.Description); name = Wiki.Wrap(id, name); }
                return string.Format(toned, name);
            }
            // Builds the figures in index order: scaled Power values first, then Fixed values as
            // they are.
            var nums = new List<string>();
            for (int i = 0; i < l.Power.Length; i++) nums.Add(Num(Shown(l, i, mult)));
            foreach (var f in l.Fixed) nums.Add(Num(f));
            // Also takes a leading '+' and a trailing '%' into the match, so "+{1}%" in
            // first-storm.cape at multiplier 1 turns into one linked "+8%".
            return Regex.Replace(toned, @"(\+?)\{(\d+)\}(%?)", m =>
            {
                int i = int.Parse(m.Groups[2].Value);
                // A placeholder with no figure behind it is left in the text untouched.
                if (i >= nums.Count) return m.Value;
                // The index passed on is the placeholder's index, so the link key points at the
                // same figure Scale will recompute.
                return Val(l, i, mult, m.Groups[1].Value + nums[i] + m.Groups[3].Value, links);
            });
        }

        /// <summary>
        /// The key uses the lower-cased enum name, so TowerShield looks up
        /// "sigil.label.towershield" and falls back to "Tower shield".
        /// </summary>
        public static string SlotName(Slot s) => L.Id("sigil.label." + s.ToString().ToLowerInvariant(), slotWords[s]);

        /// <summary>
        /// Compares as sets without regard to order: the lengths must match and every slot in b
        /// must appear in a.
        /// </summary>
        static bool Same(Slot[] a, params Slot[] b) { if (a.Length != b.Length) return false; foreach (var s in b) if (Array.IndexOf(a, s) < 0) return false; return true; }

        // A line's slots as a name, grouped where they form a whole class.
        public static string Label(Slot[] slots)
        {
            // The six-slot armour set is checked first, so it is never broken into the shield
            // group.
            if (Same(slots, Slot.Helmet, Slot.Cape, Slot.Legs, Slot.TowerShield, Slot.Buckler, Slot.RoundShield))
                return L.Id("sigil.label.armour", "Armour");
            // All three shield kinds together read as one "Shield" label.
            if (Same(slots, Slot.TowerShield, Slot.Buckler, Slot.RoundShield))
                return L.Id("sigil.label.shield", "Shield");
            // Martial and magic weapon together read as "Weapon".
            if (Same(slots, Slot.Weapon, Slot.MagicWeapon))
                return L.Id("sigil.label.weapon-any", "Weapon");
            var items = new List<string>();
            // Any other combination is listed with only the first name capitalised, so
            // ancient-roots.parry's {Buckler, RoundShield} reads "Buckler, round shield" with the
            // English fallbacks.
            for (int i = 0; i < slots.Length; i++) { var n = SlotName(slots[i]); items.Add(i == 0 ? n : n.ToLowerInvariant()); }
            return string.Join(", ", items.ToArray());
        }

        /// <summary>
        /// Gives a (slot label, text) pair for each line of a sigil, shown at multiplier 1 in table
        /// order.
        /// </summary>
        public static List<KeyValuePair<string, string>> Describe(string sigil, bool links = true)
        {
            var g = new List<KeyValuePair<string, string>>();
            // Each line gets its own pair, even if two lines would share a label.
            foreach (var l in LinesOf(sigil)) g.Add(new KeyValuePair<string, string>(Label(l.Slots), Text(l, 1f, links)));
            return g;
        }

        /// <summary>
        /// Prints the slot label in grey with a colon, followed by the line text.
        /// </summary>
        public static string Row(KeyValuePair<string, string> g) => "<color=#9A9A9A>" + g.Key + ":</color> " + g.Value;

        /// <summary>Every known sigil in an item's sockets, with its socket kind and the line for the item's class.</summary>
        public static IEnumerable<(string Sigil, char Socket, Line Line)> In(ItemDrop.ItemData it)
        {
            // Yields nothing for a null item or one that ItemSockets says cannot have sockets.
            if (it == null || !ItemSockets.CanHave(it)) yield break;
            var slot = SlotOf(it);
            // Kinds holds one character per socket and Contents one entry per socket; they are
            // paired by index up to the shorter of the two.
            string kinds = ItemSockets.Kinds(it);
            string[] have = ItemSockets.Contents(it);
            for (int i = 0; i < have.Length && i < kinds.Length; i++)
                if (have[i] != null && Known(have[i]))
                    yield return (have[i], kinds[i], slot.HasValue ? LineFor(have[i], slot.Value) : null);
        }

        /// <summary>
        /// True when the item holds any known sigil, even one with no line for the item's class.
        /// </summary>
        public static bool Has(ItemDrop.ItemData it)
        {
            // Stops at the first yield, so the rest of the sockets are not read.
            foreach (var _ in In(it)) return true;
            return false;
        }

        // Adds the non-local mods of every sigil in the local player's worn gear.
        public static void AddStats(StatSet target, Player player)
        {
            // Only works for the local player; stat sets of other players get nothing here.
            if (target == null || player == null || player != Player.m_localPlayer) return;
            var inv = player.GetInventory();
            if (inv == null) return;
            // The list is created only once a mod turns up, so gear without sigils allocates
            // nothing.
            List<Mod> mods = null;
            foreach (var item in GearEvaluator.Worn(inv))
                foreach (var s in In(item))
                    if (s.Line != null && !s.Line.Local)
                        foreach (var m in ModsOf(s.Line, Mult(s.Socket) * ItemCorruption.SigilMult(item)))
                            (mods ?? (mods = new List<Mod>())).Add(m);
            // Adds nothing when no mod was found.
            if (mods != null) target.AddAll(mods);
        }

        // The mods the sigils in an item grant to that item itself.
        public static IEnumerable<Mod> LocalMods(ItemDrop.ItemData it)
        {
            // Walks the same socket data as AddStats, with the same per-socket multiplier.
            foreach (var s in In(it))
            {
                var line = s.Line;
                // Sigils that have no line for this item's class give nothing.
                if (line == null) continue;
                float mult = Mult(s.Socket) * ItemCorruption.SigilMult(it);
                // A Local line's Build mods belong to the item. Non-local lines only add their
                // LocalBuild mods here.
                if (line.Local)
                    foreach (var m in ModsOf(line, mult)) yield return m;
                foreach (var m in LocalModsOf(line, mult)) yield return m;
            }
        }

        /// <summary>
        /// Adds to into the ids of the passive nodes named by sigils in the player's equipped
        /// items.
        /// </summary>
        public static void Allocated(Player player, HashSet<string> into)
        {
            // A null player or inventory leaves into unchanged.
            var inv = player?.GetInventory();
            if (inv == null) return;
            foreach (var item in inv.GetEquippedItems())
                foreach (var s in In(item))
                {
                    // NodeOf accepts a null Line and gives null, so sigils without a line for the
                    // item are passed over.
                    var n = NodeOf(s.Line);
                    // into must not be null. A node named by several sigils is stored once because
                    // into is a set.
                    if (n != null) into.Add(n.Id);
                }
        }

        public static void Changed(ItemDrop.ItemData it)
        {
            // The item's cached affixes are always cleared. Stats and effects are recomputed only
            // when the local player has the item equipped.
            ItemAffixes.Invalidate(it);
            // Only the local player's stats and effects are refreshed from here.
            var player = Player.m_localPlayer;
            if (it == null || player == null || !it.m_equipped) return;
            // When there is no current progress object, stats are not recomputed, but effects are
            // still refreshed.
            Progress.Current?.RecomputeStats();
            // Runs after the stat recompute, so the refresh sees the recomputed stats.
            Effects.Refresh(player);
        }
    }
}
