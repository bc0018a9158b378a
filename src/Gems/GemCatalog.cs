/*
 * Builds one process-wide catalogue of gem definitions in the static constructor, then serves
 * lookups, tooltip text, tag words, colours and rank-scaled numbers from it. Definitions come from
 * three sources: the built-in array, static OwnGems methods found by reflection, and GemGrants.
 * They may be trimmed by PreviewBuild, then receive cut levels, hand-set overrides, delivery tags
 * and the defaults of Finish, and only then is GemWeapons told the catalogue is built. Find and
 * OfPrefab fill lazy dictionaries that also alias merged old ids; Register appends late gems to
 * the shared list and clears both caches so the next lookup rebuilds them. Value turns a base
 * parameter into its number at a rank, and Describe uses it to fill the {param} placeholders of a
 * gem's text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using PassiveTree.Ravens;
using UnityEngine;

namespace PassiveTree.Gems {
  /// The built-in gems: their definitions, tags, colours, tooltips and the cut ladder.
  public static class GemCatalog {
    // -- The per-rank scale.
    public const float RankStep = 0.1f, CountStep = 0.35f, DrawbackStep = 0.05f, CooldownStep = 0.1f;
    /// <summary>
    /// MaxRank caps the steps that ordinary gems gain, because Above clamps rank - 1 to 0..4. With
    /// RankStep 0.1, rank 5 and every higher rank give 1 + 0.4 = 1.4 times the base. MergedRank
    /// also uses MaxRank as its tier loop bound.
    /// </summary>
    public const int MaxRank = 5, SkillMaxRank = 15;
    /// <summary>
    /// Skill gems use these smaller steps and no step cap. At rank 15 a value is 1 + 0.05 × 14 =
    /// 1.7 times its base, and a drawback is 1 - 0.025 × 14 = 0.65 times its base.
    /// </summary>
    public const float SkillRankStep = 0.05f, SkillDrawbackStep = 0.025f;
    public const int BonusLevels = 5;

    // Supports that only fit a caster's own skills leave these out.
    const Tag Fight = Tag.Minion | Tag.Construct | Tag.SelfHarm;

    /// <summary>
    /// own holds the built-in and reflected gems, granted holds the GemGrants gems, and all holds
    /// both plus every gem added later by Register. Register appends only to all, so Own and
    /// Granted never list a late gem.
    /// </summary>
    static readonly List<GemDef> own = new List<GemDef>();
    static readonly List<GemDef> granted = new List<GemDef>();
    static readonly List<GemDef> all = new List<GemDef>();

    /// <summary>
    /// Every placeholder such as {gain} in a text is filled by Describe from the parameter or count
    /// of the same name at the gem's rank. The chained calls register those parameters. Static
    /// field initialisers run before the static constructor body, so this array is complete by the
    /// time the constructor copies it into own.
    /// </summary>
    static readonly GemDef[] Builtin = {
      T("activate-hit", "On Hit", TriggerEvent.Hit, Ctx.Target | Ctx.Position | Ctx.Weapon | Ctx.Projectile, "v2:strikes", "Each blow that hits an enemy adds {gain} <link=\"meta-energy\">energy</link>, once per blow. At {energy} energy it triggers the next spell next to it, in turn.").Span("gain", 15f, 25f, false).Num("energy", 100f, false).Num("cooldown", 1f, false),
      T("activate-crit", "On Critical Hit", TriggerEvent.Crit, Ctx.Target | Ctx.Position | Ctx.Weapon | Ctx.Projectile | Ctx.Crit, "v2:crit", "Each blow that hits an enemy critically adds {gain} <link=\"meta-energy\">energy</link>, once per blow. At {energy} energy it triggers the next spell next to it, in turn.").Span("gain", 30f, 50f, false).Num("energy", 100f, false).Num("cooldown", 1f, false),
      T("activate-block", "On Block", TriggerEvent.Block, Ctx.Target | Ctx.Position | Ctx.Weapon | Ctx.Incoming, "v2:block", "Each block that stops a hit adds {gain} <link=\"meta-energy\">energy</link>. At {energy} energy it triggers the next spell next to it, in turn.").Span("gain", 15f, 25f, false).Num("energy", 100f, false).Num("cooldown", 1f, false),
      T("activate-parry", "On Parry", TriggerEvent.Parry, Ctx.Target | Ctx.Position | Ctx.Weapon | Ctx.Incoming, "v2:parry", "Each parry that stops a hit adds {gain} <link=\"meta-energy\">energy</link>; an ordinary block does not. At {energy} energy it triggers the next spell next to it, in turn.").Span("gain", 45f, 60f, false).Num("energy", 100f, false).Num("cooldown", 1f, false),
      T("activate-kill-burning", "On Killing a Burning Enemy", TriggerEvent.KillBurning, Ctx.Position | Ctx.Weapon | Ctx.Death, "v2:fire", "Each <link=\"kill\">kill</link> of a burning enemy - by a hit or by your own damage over time - adds {gain} <link=\"meta-energy\">energy</link>. At {energy} energy it triggers the next spell next to it at the corpse, in turn.").Span("gain", 21f, 35f, false).Num("energy", 100f, false).Num("cooldown", 1f, false),
      T("activate-kill-bleeding", "On Killing a Bleeding Enemy", TriggerEvent.KillBleeding, Ctx.Position | Ctx.Weapon | Ctx.Death | Ctx.BleedLeft, "v2:bleed", "Each <link=\"kill\">kill</link> of a bleeding enemy - by a hit or by your own damage over time - adds {gain} <link=\"meta-energy\">energy</link>. At {energy} energy it triggers the next spell next to it at the corpse, in turn.").Span("gain", 21f, 35f, false).Num("energy", 100f, false).Num("cooldown", 1f, false),
      T("activate-ignite", "On Ignite", TriggerEvent.Ignite, Ctx.Target | Ctx.Position | Ctx.Weapon, "v2:fire", "Each ignite you apply to an enemy adds {gain} <link=\"meta-energy\">energy</link>, once per blow. At {energy} energy it triggers the next spell next to it at the burning enemy, in turn.").Span("gain", 20f, 35f, false).Num("energy", 100f, false).Num("cooldown", 1f, false),
      T("activate-shock", "On Shock", TriggerEvent.Shock, Ctx.Target | Ctx.Position | Ctx.Weapon, "v2:shock", "Each shock you apply to an enemy adds {gain} <link=\"meta-energy\">energy</link>, once per blow. At {energy} energy it triggers the next spell next to it at the shocked enemy, in turn.").Span("gain", 15f, 25f, false).Num("energy", 100f, false).Num("cooldown", 1f, false),
      T("activate-freeze", "On Freeze", TriggerEvent.Freeze, Ctx.Target | Ctx.Position | Ctx.Weapon, "v2:cold", "Each freeze you apply to an enemy adds {gain} <link=\"meta-energy\">energy</link>, once per blow. At {energy} energy it triggers the next spell next to it at the frozen enemy, in turn.").Span("gain", 45f, 60f, false).Num("energy", 100f, false).Num("cooldown", 1f, false),
      Curse("curse-elements", "Broken Seals", "v2:elemental", "Curses the target: {resist} fire, frost and lightning resistance for {duration} s.", "resist", -0.15f),
      Curse("curse-poison", "Rotten Blood", "v2:poison", "Curses the target: {resist} poison resistance for {duration} s.", "resist", -0.2f),
      Curse("curse-spirit", "Bared Soul", "v2:spirit", "Curses the target: {resist} spirit resistance for {duration} s.", "resist", -0.2f),
      Curse("curse-enfeeble", "Broken Will", "v2:damage-mitigation", "Curses the target: it deals {less} less damage for {duration} s. Bosses: {boss} of the effect.", "less", 0.2f),
      Curse("curse-time", "Norns' Fetters", "v2:movement", "Curses the target: {slow} less action speed (attacks, casts and movement) for {duration} s. Bosses: {boss} of the effect.", "slow", 0.2f),
      Curse("curse-armour", "Bared Steel", "v2:armour", "Curses the target: {armour} less armour against hits for {duration} s. Works on creatures as on players.", "armour", 0.25f),
      Curse("curse-stagger", "Trembling Bones", "v2:stagger", "Curses the target: it takes {more} more stagger build-up for {duration} s. Does not stagger by itself.", "more", 0.3f),
      Curse("curse-break", "Shattered Mail", "v2:armour-break", "Curses the target: it takes {more} more armour break build-up for {duration} s.", "more", 0.3f),
      S("extra-projectile", "Branching", Tag.Projectile, "v2:additional-projectiles", "Supported projectiles: {extra}; every projectile deals {less} less damage.").Count("extra", 2f, Stat.AdditionalProjectileChance).Drawback("less", 0.3f, true),
      S("chain", "Leap", Tag.Projectile | Tag.Link, "v2:chain", "Supported chains: {extra}; each strike after the first deals {less} less damage.").Count("extra", 2f, Stat.ProjectileChainChance).Drawback("less", 0.15f, true),
      S("pierce", "Through the Ranks", Tag.Projectile, "v2:projectiles", "Supported projectiles: {extra}; they deal {less} less damage.").Count("extra", 2f, Stat.ProjectilePierceChance).Drawback("less", 0.1f, true),
      S("wide", "Wide Echo", Tag.Area, "v2:area", "Supported areas: {area} increased area, {less} less damage or effect.").Num("area", 0.4f, true).Drawback("less", 0.2f, true),
      S("duration", "Long Seal", Tag.Duration | Tag.Curse, "v2:effect-duration", "Supported effects last {longer} longer and cost {cost} more.").Num("longer", 0.4f, true).Drawback("cost", 0.2f, true),
      S("buildup", "Deep Wound", Tag.Ailment, "v2:general-ailments", "Supported hits: {more} more ailment build-up and chance, {less} less damage. A kind of damage never gains another kind's ailment.").Num("more", 0.5f, true).Drawback("less", 0.2f, true),
      S("economy", "Thrifty Facet", Tag.Damage | Tag.Area | Tag.Minion | Tag.BuffAura | Tag.Curse | Tag.Heal | Tag.Periodic, "v2:capacity", "Supported gems cost {cheaper} less stamina or eitr; their triggers rest {slower} longer between activations.").Num("cheaper", 0.25f, true).Drawback("slower", 0.25f, true),
      S("minion-life", "Sturdy Shell", Tag.Minion | Tag.Construct, "v2:minions", "Supported minions and constructs: {life} increased maximum health, {less} less damage.").Num("life", 0.5f, true).Drawback("less", 0.15f, true),
      S("knockback", "Heavy Impulse", Tag.Knockback, "v2:knockback", "Supported hits push {push} harder; their triggers rest {slower} longer between activations.").Benefit("push", 1f, true).Drawback("slower", 0.1f, true),
      S("aura-self", "Inner Circle", Tag.BuffAura, "v2:auras", "A supported buff aura affects only its bearer, with {more} more effect.").Num("more", 0.3f, true),
      S("ailment-burst", "Shrapnel Burst", Tag.Projectile, "v2:bombs", "A supported projectile bursts where its flight ends: {share} of its damage to enemies within {radius} m.").Num("share", 0.4f, true).Num("radius", 3f, false),
      S("echo", "Echoing Shaft", Tag.Projectile, "v2:echo", "A supported projectile that hits an enemy is followed by a shaft of light that strikes it again for {share} of that hit.").Num("share", 0.35f, true),
      S("support-shock", "Storm Saturation", Tag.Lightning, "v2:shock", "Supported hits: {more} more shock chance.").Num("more", 0.5f, true),
      S("support-heart", "Blazing Heart", Tag.Fire, "v2:torch", "Supported hits add fire damage equal to {life} of the bearer's maximum health. The bearer takes {self} of the damage they deal as fire damage.").Num("life", 0.04f, true).Drawback("self", 0.2f, true),
      S("support-weapon-fire", "Borrowed Flame", Tag.Spell, "v2:fire", "Supported spells also take the fire damage of your weapon: {share} of it.").Span("share", 0.5f, 1f, true),
      S("support-weapon-cold", "Borrowed Frost", Tag.Spell, "v2:cold", "Supported spells also take the cold damage of your weapon: {share} of it.").Span("share", 0.5f, 1f, true),
      S("support-weapon-lightning", "Borrowed Thunder", Tag.Spell, "v2:shock", "Supported spells also take the lightning damage of your weapon: {share} of it.").Span("share", 0.5f, 1f, true),
      S("support-weapon-poison", "Borrowed Venom", Tag.Spell, "v2:poison", "Supported spells also take the poison damage of your weapon: {share} of it.").Span("share", 0.5f, 1f, true),
      S("support-weapon-spirit", "Borrowed Spirit", Tag.Spell, "v2:spirit", "Supported spells also take the spirit damage of your weapon: {share} of it.").Span("share", 0.5f, 1f, true),
      S("support-curse-power", "Heavy Word", Tag.Curse, "v2:skill-limit", "Supported curses: {more} more effect, {shorter} shorter duration. On an aura: more reserved eitr instead.").Num("more", 0.25f, true).Drawback("shorter", 0.3f, true),
      Meta(S("meta-surge", "Surging Current", Tag.Attack | Tag.Block | Tag.Kill | Tag.MetaSpell, "v2:shock", "Supported meta gems and Meta-Spell gems gain {gain} increased <link=\"meta-energy\">energy</link>.").Span("gain", 0.25f, 0.45f, true)),
      Meta(S("meta-spare", "Spare Spark", Tag.Attack | Tag.Block | Tag.Kill | Tag.MetaSpell, "v2:capacity", "Supported meta gems and Meta-Spell gems: {keep} chance not to spend their <link=\"meta-energy\">energy</link> when they trigger or cast a spell.").Span("keep", 0.1f, 0.2f, true)),
      S("support-link-reach", "Far-reaching Bond", Tag.Link, "v2:link", "Supported links and beams reach {farther} farther.").Num("farther", 0.3f, true).Gives(Stat.LinkRangePct, Form.Inc, "farther", 1f).Need(Tag.None, Fight | Tag.Aura),
      S("support-link-fork", "Forked Bond", Tag.Link, "v2:link", "Supported links: {extra}; they deal {less} less damage. An ally link reaches one more ally, an enemy link strikes one more enemy, never one it already strikes.").Count("extra", 1f, Stat.ForkChance).Drawback("less", 0.15f, true).Gives(Stat.DamagePct, Form.More, "less", -1f).Need(Tag.None, Fight),
      S("support-aftershock", "Earth Rebound", Tag.Slam, "v2:slam", "Supported slams: {chance} chance to cause an <link=\"aftershock\">aftershock</link>.").Benefit("chance", 0.25f, true).Gives(Stat.AftershockChance, Form.Flat, "chance", 1f).Need(Tag.Melee, Fight),
      S("support-armour-break", "Sundered Mail", Tag.Physical, "v2:armour-break", "Supported hits: {build} increased armour break build-up.").Num("build", 0.5f, true).Gives(Stat.AilmentBuildPct, Form.Inc, "build", 1f, new[] { Subject.Corrosion }).Need(Tag.Damage | Tag.Hit, Fight),
      S("support-phantom-strike", "Ancestor's Strike", Tag.Melee, "v2:echo", "Supported melee hits: {chance} chance to cause a <link=\"phantom-strikes\">phantom strike</link>.").Benefit("chance", 0.3f, true).Gives(Stat.PhantomStrikeChance, Form.Flat, "chance", 1f).Need(Tag.Hit, Tag.Area | Fight),
      S("support-elemental-force", "Elemental Concord", Tag.Lightning | Tag.Fire | Tag.Cold, "v2:elemental", "Supported skills deal {more} more fire, cold and lightning damage and {less} less physical damage.").Num("more", 0.25f, true).Drawback("less", 0.15f, true).Gives(Stat.DamagePct, Form.More, "more", 1f, new[] { Subject.Elemental }).Gives(Stat.DamagePct, Form.More, "less", -1f, new[] { Subject.Physical }).Need(Tag.Damage, Fight),
      S("support-physical-force", "Unyielding Steel", Tag.Physical, "v2:physical-blunt", "Supported skills deal {more} more physical damage and no damage of any other type.").Num("more", 0.35f, true).Gives(Stat.DamagePct, Form.More, "more", 1f, new[] { Subject.Physical }).GivesFixed(Stat.DamagePct, Form.More, -1f, new[] { Subject.Elemental, Subject.Poison, Subject.Spirit }).Need(Tag.Damage, Fight),
      S("support-lasting-torment", "Unfading Torment", Tag.Periodic, "v2:ground-burning", "Supported skills: their own damage over time is {more} more, their effects last {shorter} shorter. Ailments are not changed.").Num("more", 0.3f, true).Drawback("shorter", 0.2f, true).Gives(Stat.DamagePct, Form.More, "more", 1f, new[] { Subject.Periodic }).Gives(Stat.EffectDurationPct, Form.More, "shorter", -1f).Need(Tag.Damage, Fight),
      S("support-ailment-potency", "Deep Affliction", Tag.Ailment, "v2:general-ailments", "Supported skills: their ailments deal {more} more damage and have {effect} increased effect; the skills deal {less} less damage.").Num("more", 0.25f, true).Num("effect", 0.2f, true).Drawback("less", 0.15f, true).Gives(Stat.AilmentDamagePct, Form.More, "more", 1f).Gives(Stat.AilmentEffectPct, Form.Inc, "effect", 1f).Gives(Stat.DamagePct, Form.More, "less", -1f).Need(Tag.Damage, Fight),
      S("support-ailment-consume", "Affliction Harvest", Tag.Periodic, "v2:general-ailments", "When a supported skill's own damage over time reaches an enemy, every stack of one random ailment already on that enemy is consumed, and that damage over time deals {more} more damage to it. Nothing consumed, nothing more.").Num("more", 0.35f, true).GivesOn(Stat.Siphon, Form.Flat, "more", Trigger.DotApplied).Need(Tag.Damage, Fight),
      S("support-combo-finish", "Combo Culmination", Tag.Melee, "v2:strikes", "Supported melee skills deal {per} more damage for each hit of your current <link=\"series\">combo</link>.").Num("per", 0.12f, true).GivesPer(Stat.DamagePct, Form.More, "per", AffixSource.StreakLinks, 1f).Need(Tag.Damage | Tag.Hit, Fight),
      S("support-leech-life", "Blood Tribute", Tag.Hit, "v2:life-leech", "Supported skills: {leech} of their hit damage leeched as health.").Num("leech", 0.02f, true).Gives(Stat.ResourceLeechPct, Form.Flat, "leech", 1f, new[] { Subject.OfHealth }).Need(Tag.Damage, Fight),
      S("support-leech-ward", "Runic Tribute", Tag.Hit, "v2:rune-shield", "Supported skills: {leech} of their hit damage leeched as rune shield.").Num("leech", 0.02f, true).Gives(Stat.ResourceLeechPct, Form.Flat, "leech", 1f, new[] { Subject.OfShield }).Need(Tag.Damage, Fight),
      S("support-leech-eitr", "Eitr Tribute", Tag.Hit, "v2:eitr", "Supported skills: {leech} of their hit damage leeched as eitr.").Num("leech", 0.01f, true).Gives(Stat.ResourceLeechPct, Form.Flat, "leech", 1f, new[] { Subject.OfEitr }).Need(Tag.Damage, Fight),
      S("support-aura-life", "Grove's Breath", Tag.Aura, "v2:healing", "Supported buff auras also grant {regen} increased health regeneration.").Num("regen", 0.35f, true).Shares(Stat.HealthRegenPct, Form.Inc, "regen").Need(Tag.BuffAura, Tag.None),
      S("support-aura-ward", "Runic Mantle", Tag.Aura, "v2:rune-shield", "Supported buff auras also recharge {recharge} of maximum rune shield per second, after the shield's recharge delay.").Num("recharge", 0.005f, true).SharesPer(Stat.ShieldRegenFlat, Form.Flat, "recharge", AffixSource.MaxShield, 1f).Need(Tag.BuffAura, Tag.None),
      S("support-aura-damage", "Battle Chant", Tag.Aura, "v2:damage", "Supported buff auras also grant {damage} increased damage.").Num("damage", 0.12f, true).Shares(Stat.DamagePct, Form.Inc, "damage").Need(Tag.BuffAura, Tag.None),
      S("support-aura-resistance", "Threefold Covenant", Tag.Aura, "v2:elemental", "Supported buff auras also grant +{resist} fire, frost and lightning resistance.").Num("resist", 0.08f, true).Shares(Stat.ResistancePct, Form.Flat, "resist", new[] { Subject.Elemental }).Need(Tag.BuffAura, Tag.None),
      S("support-aura-movement", "Following Wind", Tag.Aura, "v2:movement", "Supported buff auras also grant {haste} increased movement speed.").Num("haste", 0.06f, true).Shares(Stat.MoveSpeedPct, Form.Inc, "haste").Need(Tag.BuffAura, Tag.None),
      S("support-aura-attack", "Warband Rhythm", Tag.Aura, "v2:skill-speed", "Supported buff auras also grant {attack} increased attack speed.").Num("attack", 0.06f, true).Shares(Stat.AttackSpeedPct, Form.Inc, "attack").Need(Tag.BuffAura, Tag.None),
      S("support-aura-evasion", "Mist Veil", Tag.Aura, "v2:evasion", "Supported buff auras also grant {evasion} increased evasion rating.").Num("evasion", 0.15f, true).Shares(Stat.EvasionRatingPct, Form.Inc, "evasion").Need(Tag.BuffAura, Tag.None),
      S("support-aura-armour", "Oath of Shields", Tag.Aura, "v2:armour", "Supported buff auras also grant {armour} increased armour.").Num("armour", 0.15f, true).Shares(Stat.ArmorPct, Form.Inc, "armour").Need(Tag.BuffAura, Tag.None),
      S("support-aura-mead", "Feast's Blessing", Tag.Aura, "v2:auras", "Supported buff auras also grant {mead} increased effect of the meads you drink while in them.").Num("mead", 0.1f, true).Shares(Stat.ConsumedBrewEffectPct, Form.Inc, "mead").Need(Tag.BuffAura, Tag.None),
      A("rune-aura", "Rune Veil", Tag.Area | Tag.BuffAura, "v2:rune-shield", "The bearer and allies within {radius} m have +{shield} maximum rune shield. Entering the aura raises the maximum, it does not fill it.").Num("shield", 30f, false).Num("radius", 8f, false).Num("reserve-share", 0.25f, true),
      A("poison-aura", "Plague Breath", Tag.Damage | Tag.Area | Tag.Ailment | Tag.Poison | Tag.Periodic, "v2:poison", "Enemies within {radius} m take {dps} poison damage per second, and its ticks can poison them, by your chance to poison. The bearer breathes it too: {self} of it per second.").Num("dps", 6f, false).Num("radius", 6f, false).Drawback("self", 0.15f, true).Num("reserve-share", 0.25f, true),
      A("renewal-aura", "Warm Hearth", Tag.Area | Tag.BuffAura | Tag.Heal, "v2:healing", "The bearer and allies within {radius} m regenerate {regen} health per second.").Num("regen", 2f, false).Num("radius", 8f, false).Num("reserve-share", 0.25f, true),
      A("endurance-aura", "Steadfast Circle", Tag.Area | Tag.BuffAura, "v2:steadfast", "The bearer and allies within {radius} m have {more} increased endurance.").Num("more", 0.3f, true).Num("radius", 8f, false).Num("reserve-share", 0.5f, true),
      A("block-aura", "Hird's Bulwark", Tag.Area | Tag.BuffAura, "v2:block", "The bearer and allies within {radius} m have {more} more block power. A parry is block power times the parry bonus, so parries are {more} stronger too.").Num("more", 0.3f, true).Keep(new[] { "more" }).Benefit("radius", 8f, false).Num("reserve-share", 0.5f, true).Lore("The shield holds the line. The true moment turns the blow back."),
      A("activate-aura", "Circle of Gifts", Tag.Area | Tag.BuffAura, "v2:auras", "Turns the supports next to it into their aura forms and grants them, with their drawbacks, to the bearer and allies within {radius} m. Takes no effects or curses.").Num("radius", 8f, false).Num("reserve-share", 0.5f, true).Num("per-support", 6f, false),
      A("activate-air-aura", "Storm Crown", Tag.Damage | Tag.Hit | Tag.Area | Tag.Ailment | Tag.Lightning | Tag.Link, "v2:air", "After {after} s in the air, and while the bearer stays airborne, every {every} s a bolt strikes a random enemy within {radius} m for {share} of the weapon's base damage as lightning damage. On the ground and in short jumps the crown is quiet; its eitr stays reserved.").Num("after", 1f, false).Num("every", 1.2f, false).Num("radius", 30f, false).Num("share", 0.4f, true).Num("targets", 1f, false).Num("reserve-share", 0.15f, true),
      A("effect-retort", "Answering Heat", Tag.Damage | Tag.Area | Tag.Duration | Tag.Fire | Tag.Periodic | Tag.Spell, "v2:ground-burning", "<link=\"incoming-damage\">Incoming</link> fire or ignite damage feeds a burning ring. For {duration} s, enemies within {radius} m take {share} of the fire or ignite damage <link=\"incoming-damage\">incoming</link> in the last second, per second. Damage is counted before reductions. The ring deals damage only while fueled by <link=\"incoming-damage\">incoming</link> fire or ignite damage. The ring can ignite enemies. Aura effect scales the ring’s damage.").Num("share", 0.5f, true).Num("duration", 1f, false).Num("radius", 4f, false).Num("reserve-share", 0.15f, true),
      A("effect-rain", "Rain Underfoot", Tag.Area | Tag.Duration, "v2:wet", "A rain cloud follows the bearer: everything within {radius} m beneath it gets wet, as in rain. No levitation, no damage.").Benefit("radius", 3f, false).Num("reserve-share", 0.15f, true),
      A("aura-curses", "Circle of Malice", Tag.Area | Tag.Curse, "v2:skill-limit", "Keeps the curses next to it on enemies within {radius} m while they stay inside. Every curse counts against the curse limit on each enemy.").Benefit("radius", 8f, false).Num("reserve-share", 0.5f, true).Num("per-curse", 10f, false),
      Q("tech-ground-strike", "Ground Strike", ActionSlot.Attack, "Clubs and staves", Tag.Damage | Tag.Hit | Tag.Area | Tag.Ailment | Tag.Knockback | Tag.Physical, new[] { Subject.Slam }, "v2:slam", "A ground slam: it strikes every enemy around the point of impact. A one-handed club slams with an overhead blow; a staff slams with its whole damage instead of casting.",
        Flag(Stat.GroundPound, Subject.Clubs), Flag(Stat.GroundPound, Subject.ElementalMagic), Flag(Stat.GroundPound, Subject.BloodMagic)),
      OneHanded(Dmg(Q("tech-axe-throw", "Throw the Axe", ActionSlot.Attack, "One-handed axes", Tag.Damage | Tag.Hit | Tag.Projectile | Tag.Ailment | Tag.Physical | Tag.Channeling | Tag.Ethereal, new[] { Subject.Throwing, Subject.Axes }, "v2:weapon-axes", "Throws the axe (paired axes such as Berserkir are not thrown). It flies straight, piercing every enemy, until it sticks into what stops it. Hold block to call it back for eitr every second: on the way back it deals its full damage again. Out of eitr, it falls where it is; walk up to it and it flies back into your hand. Its additional projectiles are ethereal.",
        Flag(Stat.RecallThrow, Subject.Axes), Flag(Stat.GhostVolley, Subject.Throwing, Subject.Axes)), 0.65f), WeaponKind.Axes),
      OneHanded(Dmg(Q("tech-club-throw", "Throw the Club", ActionSlot.Attack, "One-handed clubs", Tag.Damage | Tag.Hit | Tag.Area | Tag.Projectile | Tag.Ailment | Tag.Physical | Tag.Channeling | Tag.Ethereal, new[] { Subject.Throwing, Subject.Clubs }, "v2:weapon-clubs", "Throws the club. It flies straight until it strikes something: it bounces off the ground and walls while it has bounces, and every landing is a slam; off an enemy it drops. Hold block to call it back for eitr every second: on the way back it deals its full damage again. Out of eitr, it falls where it is; walk up to it and it flies back into your hand. Its additional projectiles are ethereal.",
        Flag(Stat.RecallThrow, Subject.Clubs), Flag(Stat.GhostVolley, Subject.Throwing, Subject.Clubs)), 0.65f), WeaponKind.Clubs),
      Q("tech-cyclone", "Cyclone", ActionSlot.Attack, "Polearms, axes, swords, clubs and staves", Tag.Damage | Tag.Hit | Tag.Area | Tag.Ailment | Tag.Physical | Tag.Channeling, new[] { Subject.Channeling }, "v2:weapon-polearms", "While held, you spin, striking every enemy around you once a turn. The faster your attacks, the faster you spin; while spinning your attack speed and movement speed are slowed, and you walk where the camera looks - it steers you, you cannot stand still. Area increases widen the circle. Spinning costs your weapon's attack stamina every second. A staff spins with its melee swing instead of casting.",
        Flag(Stat.Cyclone, Subject.Polearms), Flag(Stat.Cyclone, Subject.Axes), Flag(Stat.Cyclone, Subject.Swords), Flag(Stat.Cyclone, Subject.Clubs), Flag(Stat.Cyclone, Subject.ElementalMagic), Flag(Stat.Cyclone, Subject.BloodMagic)),
      Q("tech-red-crescent", "Red Crescent", ActionSlot.Attack, "Swords", Tag.Damage | Tag.Hit | Tag.Ailment | Tag.Physical | Tag.Attack | Tag.Melee, new[] { Subject.Wave, Subject.Swords }, "v2:bleed", "Every swing releases a blood <link=\"wave\">wave</link>: it flies ahead through every enemy in its way and strikes each one once. Its damage is physical.",
        new Mod(Stat.BladeWaveChance, 1f, false) { Form = Form.Flat, Overs = new[] { Subject.Swords } }),
      Q("tech-dominating-blow", "Dominating Blow", ActionSlot.None, "Swords, axes, clubs, knives, polearms, fists and staves", Tag.Damage | Tag.Hit | Tag.Duration | Tag.Minion | Tag.Physical, new[] { Subject.Melee, Subject.Minion }, "v2:minions", "Your melee hits - a casting weapon's melee swing too - dominate the enemy for a few seconds. An enemy that dies dominated rises at once as your <link=\"dominate\">Sentinel of Dominance</link>: the same creature, your minion, ghostly, fighting for you for a while and leaving no loot. You keep a few plain sentinels, fewer one-star and one two-star; a new one sends the oldest of its kind away. Bosses are never dominated. Duration rows lengthen the sentinels' time; minion rows strengthen them.",
        Flag(Stat.DominatingBlow, Subject.Swords), Flag(Stat.DominatingBlow, Subject.Axes), Flag(Stat.DominatingBlow, Subject.Clubs), Flag(Stat.DominatingBlow, Subject.Knives), Flag(Stat.DominatingBlow, Subject.Polearms), Flag(Stat.DominatingBlow, Subject.Fists), Flag(Stat.DominatingBlow, Subject.ElementalMagic), Flag(Stat.DominatingBlow, Subject.BloodMagic)),
      OneHanded(Q("tech-dagger-throw", "Dagger Throw", ActionSlot.AltAttack, "One-handed knives", Tag.Damage | Tag.Hit | Tag.Projectile | Tag.Ailment | Tag.Physical, new[] { Subject.Throwing, Subject.Knives }, "v2:weapon-knives", "Throws the knife (paired knives such as Skoll and Hati are not thrown). The knife itself flies and falls where its flight ends.",
        Flag(Stat.WeaponThrow, Subject.Knives)), WeaponKind.Knives),
      OnShield(Q("tech-shield-throw", "Shield Throw", ActionSlot.Attack, "A shield, no weapon beside it (a second shield is fine)", Tag.Damage | Tag.Hit | Tag.Projectile | Tag.Physical, new[] { Subject.Throwing }, "v2:throwing", "With no other weapon in your hands, throws your shield: blunt damage equal to {shield.throw-damage} of its block power. With a shield in each hand the left one flies first.",
        Flag(Stat.ShieldThrow)), ShieldOps.Beside.Free),
      OnShield(Q("tech-shield-bash", "Shield Instead of Blade", ActionSlot.AltAttack, "A shield with a one-handed weapon, a torch, a second shield or an empty hand", Tag.None, null, "v2:block", "A shove with the shield: blunt damage equal to {bash.damage} of its block power.",
        Flag(Stat.MasteryBlock2)).GrowsKnobs(new[] { "bash.damage" }), ShieldOps.Beside.OneHand),
      OnShield(Q("tech-battle-medic", "Battle Medic", ActionSlot.AltAttack, "Shields", Tag.None, null, "v2:healing", "After a block, its next use heals allies in a cone in front of you instead of hurting anything: {medic.heal-per-block} health for each point of the shield's block power.",
        Flag(Stat.MasteryHealing2)).GrowsKnobs(new[] { "medic.heal-per-block" }), ShieldOps.Beside.Any),
      Q("tech-curse-cast", "Curse Cast", ActionSlot.AltAttack, "Staves", Tag.None, null, "v2:skill-limit", "Casts the curse gem next to this one at the enemy under the aim, for {gem.staff.eitr} eitr. With no enemy in sight nothing is cast and nothing is spent. Beside a meta gem it is triggered instead, with any weapon: the curse lands on the enemy the trigger struck, or the nearest one within {gem.staff.range} m, and the meta gem reserves its eitr. The curse it casts has {effect} increased effect - more with each level of this gem."),
      Q("tech-hook", "Hook", ActionSlot.AltAttack, "Pickaxes", Tag.Damage | Tag.Movement, new[] { Subject.Pickaxes }, "v2:weapon-pickaxes", "A hit with the pickaxe pulls you to the target.",
        Flag(Stat.MasteryPickaxes1)),
      OnShield(Q("tech-shield-charge", "Shield Charge", ActionSlot.BlockSprint, "Shields", Tag.Movement, null, "v2:block", "While held, you charge behind the shield: each enemy in the way is hit once, for blunt damage equal to {charge.damage} of your block power and ×{charge.stagger} stagger, for {charge.stamina} stamina per second.",
        Flag(Stat.MasteryBlock1)).PaysOwn("charge.stamina", "second").GrowsKnobs(new[] { "charge.damage" }), ShieldOps.Beside.Any),
      OnShield(Q("tech-shield-mark", "Shield Mark", ActionSlot.BlockAlt, "Shields", Tag.None, null, "v2:companions", "Marks the enemy under the aim as your companion's target. Your companion deals {damage} more damage to the enemy you marked last - more with each level of this gem.",
        Flag(Stat.MasteryCompanions1)).Span("damage", 0f, 0.7f, true).Levels(), ShieldOps.Beside.Any),
    };

    // -- Deliveries added after the definitions.
    static readonly string[] MeleeSkills = {
      "tech-ground-strike", "tech-cyclone", "tech-red-crescent", "tech-shield-bash", "tech-hook", "tech-crossing-cuts",
      "tech-flurry-of-steel", "tech-blade-dash", "tech-viper-fang", "tech-cleave", "tech-haul", "tech-rage-whirl",
      "tech-storm-flurry", "tech-final-palm", "tech-rock-spikes", "tech-quake", "tech-rending-line", "tech-bonebreaker",
      "tech-rapid-thrusts", "tech-disengage", "tech-polevault", "tech-thunder-thrust", "tech-gale", "granted-dash-punch",
      "granted-behind-the-guard", "granted-leap-slam"
    };
    /// <summary>
    /// ApplyDeliveries ORs these lists into the named gems' tags: melee gems gain Melee, slam gems
    /// gain Slam, and link gems gain Link. Ids that are not in the catalogue are skipped without a
    /// warning.
    /// </summary>
    static readonly string[] SlamSkills = { "tech-ground-strike", "granted-leap-slam" };
    static readonly string[] LinkSkills = { "granted-nearby-links" };

    /// <summary>
    /// null means stale. Find builds this map from All plus the merged aliases on first use, and
    /// Register sets it back to null so the next Find sees the new gem. When two gems share an id,
    /// the later one in All wins, so a granted gem would shadow an own gem of the same id.
    /// </summary>
    static Dictionary<string, GemDef> byId;
    /// <summary>
    /// Keyed by each gem's PrefabId and filled lazily like byId. Merged old ids enter under the
    /// prefab name that MergedPrefab derives for them, pointing at the gem they merged into.
    /// </summary>
    static Dictionary<string, GemDef> byPrefab;

    /// <summary>
    /// RoleColour returns these two colours for the Gift and Technique roles before it consults the
    /// role table.
    /// </summary>
    static readonly Color GiftColour = new Color(0.9f, 0.74f, 0.33f);
    static readonly Color TechniqueColour = new Color(0.93f, 0.42f, 0.36f);

    /// <summary>
    /// Each row ties a flag to a stable key and an English word. The key is parsed by TagOf and
    /// builds the localisation id "gem.tag.&lt;key&gt;"; the word is the fallback text. The row
    /// order is the order in which TagsOf, TagWords and TagLine list tags. A flag without a row,
    /// such as Slam, is never listed, and TagWord falls back to the enum name for it.
    /// </summary>
    static readonly (Tag tag, string key, string word)[] tagWords = {
      (Tag.Attack, "attack", "Attack"), (Tag.Block, "block", "Block"), (Tag.Kill, "kill", "Kill"), (Tag.Aura, "aura", "Aura"),
      (Tag.Spell, "spell", "Spell"), (Tag.MetaSpell, "meta-spell", "Meta-Spell"), (Tag.Damage, "damage", "Damage"),
      (Tag.Hit, "hit", "Hit"), (Tag.Area, "area", "Area"), (Tag.Projectile, "projectile", "Projectile"),
      (Tag.Chain, "chain", "Chain"), (Tag.Duration, "duration", "Duration"), (Tag.Ailment, "ailment", "Ailment"),
      (Tag.Minion, "minion", "Minion"), (Tag.Construct, "construct", "Construct"), (Tag.Knockback, "knockback", "Knockback"),
      (Tag.BuffAura, "buff", "Buff"), (Tag.Periodic, "periodic", "Periodic"), (Tag.Lightning, "lightning", "Lightning"),
      (Tag.Fire, "fire", "Fire"), (Tag.Cold, "cold", "Cold"), (Tag.Physical, "physical", "Physical"),
      (Tag.Poison, "poison", "Poison"), (Tag.Spirit, "spirit", "Spirit"), (Tag.Curse, "curse", "Curse"),
      (Tag.Heal, "heal", "Healing"), (Tag.Retaliation, "retaliation", "Retaliation"), (Tag.Channeling, "channeling", "Channeling"),
      (Tag.Ethereal, "ethereal", "Ethereal"), (Tag.Link, "link", "Link"), (Tag.Movement, "movement", "Movement"),
      (Tag.Triggered, "triggered", "Triggered"), (Tag.Melee, "melee", "Melee"), (Tag.SelfHarm, "self-harm", "Self-harm"),
      (Tag.Raven, "raven", "Raven"), (Tag.Transformation, "transformation", "Transformation")
    };

    // Params that do not scale with rank unless a gem says they grow.
    static readonly HashSet<string> rankFree = new HashSet<string> {
      "cooldown", "radius", "range", "targets", "count", "limit", "every", "capacity", "reserve-share", "energy",
      "per-support", "per-curse", "cost", "chance", "duration", "speed", "boss", "push", "length", "width", "angle",
      "size", "stone", "link", "reach", "attach", "seek", "jump", "travel", "hop", "apex", "height", "spread", "fan",
      "touch", "fuse", "delay", "second", "time", "after", "over", "immune", "taunt", "rate", "grow", "catch", "fall",
      "pull", "interval", "jumps", "pierce", "blades", "spikes", "stacks", "charges", "corpses"
    };

    /// <summary>
    /// Indexed by the role's numeric value, clamped into the array. Any value past the fourth index
    /// gets the last colour, while Gift and Technique are answered earlier by RoleColour.
    /// </summary>
    static readonly Color[] roleColours = {
      new Color(1f, 0.581f, 0.26f), new Color(0.4f, 0.662f, 1f), new Color(0.318f, 0.86f, 0.732f), new Color(0.763f, 0.655f, 0.95f)
    };

    /// <summary>
    /// Per-gem colours, matched by exact ordinal id. Colour prefers a gem's own Tint over this
    /// table, and this table over the role colour.
    /// </summary>
    static readonly Dictionary<string, Color> gemColours = new Dictionary<string, Color>(StringComparer.Ordinal) {
      { "effect-retort", new Color(1f, 0.494f, 0.3f) },
      { "poison-aura", new Color(0.897f, 1f, 0.3f) },
      { "renewal-aura", new Color(1f, 0.569f, 0.3f) },
      { "support-aftershock", new Color(1f, 0.674f, 0.3f) },
      { "support-aura-mead", new Color(1f, 0.7f, 0.3f) },
      { "support-heart", new Color(1f, 0.448f, 0.3f) },
      { "support-leech-life", new Color(1f, 0.3f, 0.356f) },
      { "support-weapon-cold", new Color(0.3f, 0.733f, 1f) },
      { "support-weapon-fire", new Color(1f, 0.493f, 0.3f) },
      { "support-weapon-lightning", new Color(0.363f, 0.3f, 1f) },
      { "support-weapon-poison", new Color(0.732f, 1f, 0.3f) },
    };

    // -- The cut ladder: the level at which each gem is kept.
    public static readonly int[] CutLadder = { 1, 3, 8, 14, 20, 30, 45, 60, 80, 90, 100, 115, 125 };

    /// <summary>
    /// ApplyCutLevels writes each listed level into the gem's Level. Ids are resolved through Find,
    /// so a merged old id sets the level of the gem it merged into. An unknown id only logs a
    /// warning, and an id listed twice keeps the last level. A gem that appears nowhere here keeps
    /// whatever Level its definition gave it.
    /// </summary>
    static readonly (int level, string[] ids)[] cutLevels = {
      (1, new[] { "renewal-aura", "support-aura-life", "tech-heavy-strike", "knockback" }),
      (3, new[] { "activate-hit", "duration", "effect-fire", "spell-frostbolt", "tech-cleave", "tech-ground-strike", "tech-shield-bash", "tech-haul", "tech-dagger-throw" }),
      (8, new[] { "activate-block", "wide", "spell-arc", "ice-shards", "parry-heal", "activate-aura", "tech-barrage", "tech-blade-dash", "tech-storm-flurry", "tech-torch-breath", "tech-shield-charge", "tech-hook", "tech-rapid-thrusts" }),
      (14, new[] { "activate-parry", "economy", "spell-flame-wall", "storm-proc", "activate-air-aura", "spell-feather-cloak", "curse-enfeeble", "tech-curse-cast", "endurance-aura", "tech-updraft", "tech-final-palm", "tech-club-throw", "tech-axe-throw", "tech-crossing-cuts", "tech-battle-medic", "tech-javelin-burst" }),
      (20, new[] { "support-aftershock", "support-leech-life", "support-aura-armour", "support-aura-evasion", "block-aura", "activate-crit", "activate-ignite", "activate-shock", "pierce", "buildup", "ice-on-adrenaline", "spell-wandering-sparks", "spell-steel-skin", "spell-muninn-mark", "curse-armour", "tech-infernal-cry", "tech-rock-spikes", "tech-earth-dive", "tech-escape-shot", "tech-shield-throw", "tech-bonebreaker", "tech-disengage", "tech-thunder-thrust" }),
      (30, new[] { "support-armour-break", "support-elemental-force", "support-physical-force", "support-aura-damage", "support-aura-ward", "activate-freeze", "minion-life", "chain", "spell-blade-vortex", "spell-firestorm", "spell-hydrosphere", "spell-wind-at-heel", "spell-unbinding", "spell-tar-barrel", "curse-poison", "rune-aura", "tech-frost-glide", "tech-shield-wall", "tech-cyclone", "tech-war-banner", "tech-viper-fang", "tech-fan-of-knives", "tech-rending-line", "tech-polevault" }),
      (45, new[] { "support-link-reach", "support-phantom-strike", "support-lasting-torment", "support-combo-finish", "support-leech-ward", "support-aura-resistance", "support-aura-movement", "echo", "extra-projectile", "spell-contagion", "spell-mire-bloom", "spell-storm-orb", "spell-ice-wall", "aura-murder", "spell-living-bomb", "curse-elements", "poison-aura", "tech-ember-rush", "tech-steel-splinters", "tech-flurry-of-steel", "tech-spore-arrow", "tech-resonating-shield", "tech-grapnel-bolt", "tech-scatter-bolt", "tech-shield-mark", "tech-quake", "tech-gale" }),
      (60, new[] { "support-link-fork", "support-ailment-potency", "support-leech-eitr", "support-aura-attack", "support-aura-mead", "aura-self", "support-curse-power", "support-weapon-fire", "support-weapon-cold", "support-weapon-lightning", "support-weapon-poison", "support-weapon-spirit", "spell-rot-brand", "spell-shatter", "spell-spirit-lance", "spell-volatile-dead", "curse-break", "aura-curses", "tech-lightning-step", "tech-red-crescent", "tech-rage-whirl", "tech-ap-rounds", "tech-cooked-fuse", "tech-flash-powder" }),
      (80, new[] { "support-ailment-consume", "support-heart", "support-shock", "bat-proc", "spell-bonestorm", "spell-raven-storm", "curse-spirit", "tech-bone-swap", "tech-pitch-grenade", "tech-cluster-charge" }),
      (90, new[] { "ailment-burst", "spell-comet", "spell-ragnarok-brand", "curse-stagger", "tech-raven-flight", "tech-hallowed-ground" }),
      (100, new[] { "meta-spare", "effect-target-life", "tech-dominating-blow" }),
      (115, new[] { "meta-surge", "curse-time", "effect-retort" }),
      (125, new[] { "effect-rain", "effect-death-bleed", "activate-kill-bleeding", "effect-death-fire", "activate-kill-burning" }),
    };

    /// <summary>
    /// The order of these steps matters. The lists must be full before the first Find builds byId.
    /// The special flags and the curse-cast rewrite must come before Finish, which reads Role,
    /// Gifts and Malice to pick default capacity. GemWeapons runs last, on the finished
    /// definitions.
    /// </summary>
    static GemCatalog() {
      // The built-in array is copied first, so it keeps its order ahead of the reflected gems,
      // which Collect sorts by declaring type.
      own.AddRange(Builtin);
      own.AddRange(Collect("OwnGems"));
      granted.AddRange(GemGrants.Defs());
      // The preview filter runs before all is assembled, so in a preview build the removed gems
      // are invisible to Find, OfPrefab, Knobs and cut levels alike.
      if (PreviewBuild.On) {
        own.RemoveAll(g => !PreviewBuild.Gem(g.Id));
        granted.RemoveAll(g => !PreviewBuild.Gem(g.Id));
      }
      // own goes before granted, so in the lazy maps a granted gem with a taken id or prefab
      // overwrites the own one.
      all.AddRange(own);
      all.AddRange(granted);
      // This is the first Find in the constructor, so it builds byId from the complete all list.
      ApplyCutLevels();
      // Both ids must survive the preview filter. Find returns null otherwise, and this unguarded
      // dereference would fail the type's initialisation. The flags must be set before Finish,
      // which gives Gifts and Malice gems a default capacity of 4 instead of 3.
      Find("activate-aura").Gifts = true;
      Find("aura-curses").Malice = true;
      // Curse Cast is declared with the technique shape, then turned into an effect here. Its tags
      // are replaced by Spell alone, its kinds are limited to the two staff magics, it gets an
      // "effect" span from 0 to 0.7, and its cost, run check and run all come from StaffCurse.
      // Finish therefore treats it as an effect when picking its capacity.
      GemDef curseCast = Find("tech-curse-cast");
      if (curseCast != null) {
        curseCast.Role = Role.Effect;
        curseCast.Tags = Tag.Spell;
        curseCast.ByRows = true;
        curseCast.OnKinds = new[] { Subject.ElementalMagic, Subject.BloodMagic };
        curseCast.Span("effect", 0f, 0.7f, true);
        curseCast.CostOf = _ => StaffCurse.BaseCost();
        curseCast.SpellCanRun = StaffCurse.CanTrigger;
        curseCast.SpellRun = StaffCurse.RunTriggered;
      }
      // Delivery tags are added after the definitions and before Finish. Finish replaces the whole
      // tag set of non-custom triggers, so any tag given to such a trigger here would be lost;
      // none of the listed ids is a trigger.
      ApplyDeliveries();
      // This runs after every Dmg call, so a gem flagged EtherealVolley ends at the full weapon
      // share of 1 whatever Dmg set. The throws set 0.65 through Dmg.
      EtherealVolleyFull();
      // All is used rather than own, so the granted gems get the same trigger tags, payment and
      // capacity defaults.
      foreach (var g in All) Finish(g);
      // CurseHost is set only after the Finish pass has run over the gem.
      if (curseCast != null) curseCast.CurseHost = true;
      // These two lookups are unguarded, so both ids must exist in every build.
      Find("tech-cyclone").PaysWeapon("cyclone.stamina", "second", false);
      Find("tech-dominating-blow").PaysNone();
      // The Own rows replace anything the gem held. Bleeding ailment build-up gets a flat 0.3, and
      // bleeding ailment damage gets 0.4 increased.
      GemDef crescent = Find("tech-red-crescent");
      if (crescent != null) {
        crescent.Own = new[] {
          new Mod(Stat.AilmentBuildPct, 0.3f, false) { Form = Form.Flat, Overs = new[] { Subject.Bleeding } },
          new Mod(Stat.AilmentDamagePct, 0.4f, false) { Form = Form.Inc, Overs = new[] { Subject.Bleeding } },
        };
      }
      // The flag is raised before ApplyAll, so weapon code can tell a full pass from a single late
      // Apply, which Register performs.
      GemWeapons.CatalogBuilt = true;
      GemWeapons.ApplyAll();
    }

    // -- Definition shapes.
    static GemDef T(string id, string name, TriggerEvent ev, Ctx provides, string glyph, string text) {
      // Only the event and the context it provides are set here. Finish later derives the
      // trigger's tags and its payment from the event.
      return new GemDef { Id = id, Name = name, Role = Role.Trigger, Event = ev, Provides = provides, Glyph = glyph, Text = text };
    }

    static GemDef E(string id, string name, Tag tags, Ctx needs, Ctx any, string glyph, string text) {
      // Only Curse uses this shape here, with no required context and Target as the any-of
      // context.
      return new GemDef { Id = id, Name = name, Role = Role.Effect, Tags = tags, Needs = needs, NeedsAny = any, Glyph = glyph, Text = text };
    }

    /// A support; one that accepts chains accepts projectiles too.
    static GemDef S(string id, string name, Tag accepts, string glyph, string text) {
      // For example, a support accepting only Chain ends with Chain | Projectile. "chain" already
      // lists Projectile, so OR-ing it again changes nothing.
      return new GemDef {
        Id = id, Name = name, Role = Role.Support, Accepts = (accepts & Tag.Chain) != 0 ? accepts | Tag.Projectile : accepts,
        Glyph = glyph, Text = text
      };
    }

    /// <summary>
    /// Techniques keep their weapon phrase and chips. A null chip array becomes an empty one;
    /// grants are passed through as given.
    /// </summary>
    static GemDef Q(string id, string name, ActionSlot slot, string weapons, Tag tags, Subject[] chips, string glyph, string text,
        params Mod[] grants) {
      return new GemDef {
        Id = id, Name = name, Role = Role.Technique, Replaces = slot, Weapons = weapons, Tags = tags,
        Chips = chips ?? new Subject[0], Glyph = glyph, Text = text, Grants = grants
      };
    }

    /// Sets the share of the weapon's damage a technique deals.
    static GemDef Dmg(GemDef d, float weaponDamage) { d.WeaponDamage = weaponDamage; return d; }

    /// Valid while a shield is in hand, with the given company beside it.
    static GemDef OnShield(GemDef d, ShieldOps.Beside beside = ShieldOps.Beside.Any) {
      // The check ignores the player argument and looks only at whether the item is a shield.
      // ShieldHands records what the other hand may hold.
      d.TechApplies = (p, it) => HandSkills.IsShield(it);
      d.ShieldHands = beside;
      return d;
    }

    /// Valid with one weapon kind in one hand.
    static GemDef OneHanded(GemDef d, WeaponKind kind) {
      // The id is copied into a local when the gem is wrapped, and the check passes that copy to
      // GemWeapons.OneHand every time it runs.
      string id = d.Id;
      d.TechApplies = (p, it) => GemWeapons.OneHand(it, kind, id);
      return d;
    }

    /// <summary>
    /// Marks the gem as a meta gem; both surge and spare are wrapped this way.
    /// </summary>
    static GemDef Meta(GemDef d) { d.Meta = true; return d; }

    /// A granted gem: hidden and never dropped.
    public static GemDef Grant(string id, string name, Role role, Stat grantedBy, ActionSlot slot,
        string weapons, Tag tags, Subject[] chips, string glyph, string text,
        params Mod[] grants) {
      // Unlike Q, a null grants array also becomes empty here. Every gem built here is hidden and
      // kept out of drops.
      return new GemDef {
        Id = id, Name = name, Role = role, GrantedBy = grantedBy, Replaces = slot, Weapons = weapons,
        Tags = tags, Chips = chips ?? new Subject[0], Glyph = glyph, Text = text, Grants = grants ?? new Mod[0],
        Hidden = true, NotInDrops = true
      };
    }
    /// A flag row: the stat at 1, over the given subjects.
    public static Mod Flag(Stat s, params Subject[] over) { return new Mod(s, 1f, false) { Overs = over.Length != 0 ? over : null }; }

    /// An aura.
    static GemDef A(string id, string name, Tag tags, string glyph, string text) {
      // Aura is always OR-ed in, so every gem built here carries Aura beside its own tags, even
      // Plague Breath, whose listed tags are all damage kinds.
      return new GemDef { Id = id, Name = name, Role = Role.Aura, Tags = tags | Tag.Aura, Glyph = glyph, Text = text };
    }

    // -- The set ---------------------------------------------------------------------------
    public static IReadOnlyList<GemDef> All => all;              // own + granted
    /// <summary>
    /// Own excludes granted gems and gems added later through Register; All includes both.
    /// </summary>
    public static IReadOnlyList<GemDef> Own => own;
    /// <summary>
    /// Counts only the literal array, not the reflected gems, even before the preview filter.
    /// </summary>
    public static int BuiltinCount => Builtin.Length;

    /// The gems that types of this assembly define through a parameterless static method of
    /// the given name, ordered by the type's full name.
    internal static IEnumerable<GemDef> Collect(string method) {
      // Any type in this assembly qualifies if it has a static method of that name, of any
      // visibility, that takes no parameters and returns something assignable to
      // IEnumerable<GemDef>. A call that throws is logged with the type name and skipped. An
      // iterator method runs its body only when enumerated in the loop below, which is outside the
      // try.
      var found = new List<(string file, GemDef gem)>();
      foreach (var t in typeof(GemCatalog).Assembly.GetTypes()) {
        var m = t.GetMethod(method, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
        if (m == null || !typeof(IEnumerable<GemDef>).IsAssignableFrom(m.ReturnType)) continue;
        IEnumerable<GemDef> defs = null;
        try { defs = (IEnumerable<GemDef>)m.Invoke(null, null); }
        catch (Exception e) { Plugin.Log?.LogWarning($"[Gems] {method} of {t.Name}: {e.Message}"); }
        if (defs == null) continue;
        foreach (var d in defs) { if (d != null) found.Add((t.FullName, d)); }
      }
      // OrderBy is stable and ordinal. Types come out sorted by full name, while the gems of one
      // type keep the order they were yielded in, so the result does not depend on GetTypes order.
      return found.OrderBy(x => x.file, StringComparer.Ordinal).Select(x => x.gem);
    }

    /// <summary>
    /// Only GemGrants gems remain here, after the preview filter.
    /// </summary>
    public static IReadOnlyList<GemDef> Granted => granted;

    /// A curse on the target for {duration} s; bosses take the {boss} share.
    static GemDef Curse(string id, string name, string glyph, string text, string param, float value) {
      // Every curse needs only a target, lasts 6 s and has a 0.5 boss share. Duration and boss are
      // in rankFree, so they stay fixed; the main parameter takes the generic rank path. For
      // example, Rotten Blood's -0.2 at rank 5 becomes -0.2 × 1.4 = -0.28, which Describe shows as
      // "-28%".
      var d = E(id, name, Tag.Duration | Tag.Curse, Ctx.None, Ctx.Target, glyph, text);
      d.Curse = id;
      d.Num(param, value, true).Num("duration", 6, false).Num("boss", 0.5f, true);
      return d;
    }

    /// <summary>
    /// Runs over all, so granted gems flagged EtherealVolley are also raised to the full weapon
    /// share.
    /// </summary>
    static void EtherealVolleyFull() {
      foreach (var g in all) {
        if (g.EtherealVolley) g.WeaponDamage = 1f;
      }
    }

    /// <summary>
    /// Only gems that exist receive delivery tags. The bits are OR-ed in, so gems that already
    /// carry Melee, Slam or Link are unchanged.
    /// </summary>
    static void ApplyDeliveries() {
      foreach (var id in MeleeSkills) {
        var g = Find(id);
        if (g != null) g.Tags |= Tag.Melee;
      }
      foreach (var id in SlamSkills) {
        var g = Find(id);
        if (g != null) g.Tags |= Tag.Slam;
      }
      foreach (var id in LinkSkills) {
        var g = Find(id);
        if (g != null) g.Tags |= Tag.Link;
      }
    }

    /// <summary>
    /// Gives every gem the defaults it did not set itself. Register runs it too, so late gems get
    /// the same treatment.
    /// </summary>
    static void Finish(GemDef g) {
      // Non-custom triggers get their tags from the event, replacing anything set before. Block
      // and Parry give Block, the two kill events give Kill | Attack, and every other event gives
      // Attack. For example, On Killing a Bleeding Enemy shows Kill and Attack.
      if (g.Role == Role.Trigger && g.Event != TriggerEvent.Custom) {
        g.Tags = g.Event == TriggerEvent.Block || g.Event == TriggerEvent.Parry ? Tag.Block
          : g.Event == TriggerEvent.KillBurning || g.Event == TriggerEvent.KillBleeding ? Tag.Kill | Tag.Attack
          : Tag.Attack;
      }
      // A trigger without Ext is paid according to its event: by block for block and parry, custom
      // for custom, and by attack otherwise. A trigger with Ext keeps the payment it was given.
      if (g.Role == Role.Trigger && g.Ext == null) {
        g.Paid = g.Event == TriggerEvent.Block || g.Event == TriggerEvent.Parry ? PaidBy.Block
          : g.Event == TriggerEvent.Custom ? PaidBy.Custom
          : PaidBy.Attack;
      }
      // Capacity is added only when absent. Triggers and on-button gems get 2, supports 1, Gifts
      // or Malice gems 4, and everything else 3. Capacity is rank-free, so it does not grow with
      // rank.
      if (!g.Params.Exists(p => p.Key == "capacity")) {
        g.Num("capacity", g.Role == Role.Trigger || g.OnButton ? 2f : g.Role == Role.Support ? 1f : g.Gifts || g.Malice ? 4f : 3f, false);
      }
    }

    /// Adds a gem after the catalog is built; why tells what stopped it.
    internal static bool Register(GemDef g, out string why) {
      // The id is checked before the prefab name. Both lookups also match merged old ids, so a new
      // gem cannot take an id or prefab that is aliased to another gem. A null gem returns false
      // with why left null, because both lookups return null for a null key.
      why = Find(g?.Id) != null ? "the id is taken"
        : OfPrefab(g?.PrefabId) != null ? "its item name " + g.PrefabId + " is taken"
        : null;
      if (g == null || why != null) return false;
      // Finish runs before the append, so the gem is complete when GemWeapons, Tunables and
      // GemItems see it.
      Finish(g);
      // Only all grows, so Own and Granted stay as the constructor built them.
      all.Add(g);
      // Clearing both caches makes the next Find or OfPrefab rebuild from All, including this gem
      // and the merged aliases.
      byId = null;
      byPrefab = null;
      GemWeapons.Apply(g);
      // Each parameter of the late gem becomes a tunable under the same key scheme that Knobs uses
      // for catalogue gems.
      Tunables.AddLate(KnobsOf(g));
      if (g.ImportedSkill == null) GemItems.MakeLate();
      return true;
    }

    /// <summary>
    /// Real ids are entered first. A merged old id is aliased only when it is not itself a live gem
    /// and its target exists, and the alias points at the same object as the target.
    /// </summary>
    public static GemDef Find(string id) {
      if (byId == null) {
        byId = new Dictionary<string, GemDef>();
        foreach (var g in All) byId[g.Id] = g;
        foreach (var merged in Merged) {
          if (!byId.ContainsKey(merged.Key) && byId.TryGetValue(merged.Value.Item1, out var to)) byId[merged.Key] = to;
        }
      }
      // A null or unknown id returns null rather than throwing.
      return id != null && byId.TryGetValue(id, out var found) ? found : null;
    }

    /// <summary>
    /// Merged old ids are reachable through their derived prefab names. Resolving a target goes
    /// through Find, so this may also build byId. A live gem's prefab is never overwritten by an
    /// alias.
    /// </summary>
    public static GemDef OfPrefab(string prefab) {
      if (byPrefab == null) {
        byPrefab = new Dictionary<string, GemDef>();
        foreach (var g in All) byPrefab[g.PrefabId] = g;
        foreach (var merged in Merged) {
          var to = Find(merged.Value.Item1);
          if (to != null && !byPrefab.ContainsKey(MergedPrefab(merged.Key))) byPrefab[MergedPrefab(merged.Key)] = to;
        }
      }
      return prefab != null && byPrefab.TryGetValue(prefab, out var found) ? found : null;
    }

    // -- Old gem ids merged into others.
    public static IReadOnlyDictionary<string, (string, bool)> Merged => RavenGems.Merged;

    /// <summary>
    /// Dashes become underscores behind a fixed prefix; "old-gem", for example, gives
    /// "PT_Gem_old_gem".
    /// </summary>
    public static string MergedPrefab(string oldId) { return "PT_Gem_" + oldId.Replace("-", "_"); }

    /// <summary>
    /// A linear scan over the merged table that returns the old id whose derived prefab matches, or
    /// null when none does.
    /// </summary>
    public static string MergedOfPrefab(string prefab) {
      foreach (var merged in Merged) {
        if (MergedPrefab(merged.Key) == prefab) return merged.Key;
      }
      return null;
    }

    /// <summary>
    /// Converts a stored rank into a rank of the gem it now maps to. Rankless or missing targets
    /// give 1, and an id that is not merged is just clamped to 1..TopRank.
    /// </summary>
    public static int MergedRank(string oldId, GemDef to, int rank, int rev) {
      if (to == null || to.Rankless) return 1;
      if (!Merged.TryGetValue(oldId, out var merged)) return Mathf.Clamp(rank, 1, to.TopRank);
      // Under rev 2, or when the merge's flag is false, a skill target reads the stored number as
      // a tier and converts it to a level through GemItems.LevelOfTier; other targets clamp.
      if (rev < 2 || !merged.Item2) {
        return to.IsSkill ? GemItems.LevelOfTier(to, rank) : Mathf.Clamp(rank, 1, to.TopRank);
      }
      // Otherwise the stored number is already in the target's own scale when the target is a
      // skill, and is only clamped.
      if (to.IsSkill) return Mathf.Clamp(rank, 1, to.TopRank);
      // For a non-skill target the number is treated as a skill level and mapped back to a tier,
      // using the ladder of the first ranked skill gem. The tier is the highest t from 1 to 5
      // whose level is at most the number, so a number lying between the levels of tiers 3 and 4
      // gives tier 3.
      int tier = 1;
      var skill = All.FirstOrDefault(g => g.IsSkill && !g.Rankless);
      for (int t = 1; t <= MaxRank; t++) {
        if (GemItems.LevelOfTier(skill, t) <= rank) tier = t;
      }
      return Mathf.Clamp(tier, 1, to.TopRank);
    }

    /// <summary>
    /// Filters All, so gems added through Register are included.
    /// </summary>
    public static IEnumerable<GemDef> OfRole(Role r) { return All.Where(g => g.Role == r); }

    // -- Tunables.
    static IEnumerable<Tunables.Knob> KnobsOf(GemDef g) {
      // Each key is "gem.<id>.<param>", with the definition's value as the default. For example,
      // On Hit's energy becomes "gem.activate-hit.energy" with default 100. A parameter counts as
      // a percentage only when PctParam marks it so.
      foreach (var p in g.Params) {
        yield return new Tunables.Knob("gem." + g.Id + "." + p.Key, Stat.Limit, "Skill gem " + g.Name + ": " + p.Key, p.Value,
          g.PctParam.TryGetValue(p.Key, out bool pct) && pct, null);
      }
    }

    /// <summary>
    /// Every gem's parameters come first, then the board, cost, curse and drop knobs. Consumers
    /// read all of them by these literal keys through Tunables.
    /// </summary>
    public static IEnumerable<Tunables.Knob> Knobs() {
      foreach (var g in All) {
        foreach (var k in KnobsOf(g)) yield return k;
      }
      yield return new Tunables.Knob("gem.board.capacity", Stat.Limit, "Skill board: base capacity", 8f, false, null);
      yield return new Tunables.Knob("gem.board.capacity-per-points", Stat.Limit, "Skill board: passive points earned per +1 capacity", 14f, false, null);
      yield return new Tunables.Knob("gem.board.capacity-growth-max", Stat.Limit, "Skill board: most capacity gained from passive points", 12f, false, null);
      // This knob and the aura-reserve and per-level cost knobs below are percentage knobs; the
      // rest are plain numbers.
      yield return new Tunables.Knob("gem.board.support-cost", Stat.Limit, "Skill board: extra stamina cost share of each support link on a trigger's effect", 0.03f, true, null);
      yield return new Tunables.Knob("gem.board.support-reserve-inc", Stat.Limit, "Skill board: increased reserve of an aura for each support linked to it (they add up)", 0.2f, true, null);
      yield return new Tunables.Knob("gem.cost.per-level", Stat.Limit, "Skill gems: eitr and stamina cost of a skill, more per level above the first (working level, bonus levels included)", 0.04f, true, null);
      // The last argument is the unit shown with the value: seconds here, metres for the staff's
      // reach.
      yield return new Tunables.Knob("gem.board.aura-pulse", Stat.Limit, "Skill board: how often gem auras refresh", 0.5f, false, "s");
      // The two Curse Cast knobs use Stat.Hex where all the others use Stat.Limit.
      yield return new Tunables.Knob("gem.staff.eitr", Stat.Hex, "Curse Cast: eitr of the staff's curse", 15f, false, null);
      yield return new Tunables.Knob("gem.staff.range", Stat.Hex, "Curse Cast: reach of the aim", 30f, false, "m");
      yield return new Tunables.Knob("gem.curse.limit", Stat.Limit, "Curses: base curses one player keeps on one enemy", 1f, false, null);
      // Consumers read this value through Tunables under the key "gem.rank.drop-step".
      yield return new Tunables.Knob("gem.rank.drop-step", Stat.Limit, "Uncut gems: creature level per rank of a dropped gem", 15f, false, null);
    }

    // -- Names, roles and colours.
    public static string Name(GemDef g) {
      // An imported skill's own name wins. Otherwise the localised string keyed by the gem id is
      // used, with the definition's name as fallback; a null gem gives "".
      if (g == null) return "";
      return g.ImportedSkill?.Name ?? L.Id("gem." + g.Id + ".name", g.Name);
    }

    /// <summary>
    /// The Technique role is displayed as "Attack". The default branch covers Aura and any value
    /// not listed.
    /// </summary>
    public static string RoleName(Role r) {
      switch (r) {
        case Role.Trigger: return L.Id("gem.role.trigger", "Trigger");
        case Role.Effect: return L.Id("gem.role.effect", "Effect");
        case Role.Support: return L.Id("gem.role.support", "Support");
        case Role.Technique: return L.Id("gem.role.technique", "Attack");
        case Role.Gift: return L.Id("gem.role.gift", "Gift");
        default: return L.Id("gem.role.aura", "Aura");
      }
    }

    /// <summary>
    /// Curse is checked before spell, so a curse that is also a spell is labelled Curse. A gem
    /// tagged Meta-Spell is labelled Spell even when its role is a trigger.
    /// </summary>
    public static string RoleLabel(GemDef g) {
      if (g == null) return "";
      if (g.IsCurse) return L.Id("gem.role.curse", "Curse");
      if (g.IsSpell || (g.Tags & Tag.MetaSpell) != 0) return L.Id("gem.role.spell", "Spell");
      return RoleName(g.Role);
    }

    /// <summary>
    /// Gift and Technique have fixed colours; other roles index the table with a clamp.
    /// </summary>
    public static Color RoleColour(Role r) {
      switch (r) {
        case Role.Gift: return GiftColour;
        case Role.Technique: return TechniqueColour;
      }
      return roleColours[Mathf.Clamp((int)r, 0, roleColours.Length - 1)];
    }

    /// <summary>
    /// The order is Tint, then the per-id table, then the role colour. A null gem gives gray.
    /// </summary>
    public static Color Colour(GemDef g) {
      if (g == null) return Color.gray;
      if (g.Tint.HasValue) return g.Tint.Value;
      return gemColours.TryGetValue(g.Id, out var c) ? c : RoleColour(g.Role);
    }

    // -- Tags.
    public static Tag ShownTags(GemDef d) {
      // A null gem shows no tags.
      if (d == null) return Tag.None;
      Tag tags = d.Tags;
      // Imported skills show their tags exactly as stored, without the technique adjustments
      // below.
      if (d.ImportedSkill != null) return tags;
      // && binds before ||, so this applies to any spell, and to a technique tagged Spell.
      // Likewise & binds before |, so Attack is cleared and then Spell is set. Any other technique
      // gains Attack, which is why Ground Strike shows Attack although its definition omits it.
      if (d.IsSpell || d.Role == Role.Technique && (tags & Tag.Spell) != 0) tags = tags & ~Tag.Attack | Tag.Spell;
      else if (d.Role == Role.Technique) tags |= Tag.Attack;
      return tags;
    }

    /// <summary>
    /// Matches the key exactly and case-sensitively against the table. Null, empty or unknown keys
    /// return false with tag None.
    /// </summary>
    internal static bool TagOf(string key, out Tag tag) {
      tag = Tag.None;
      if (string.IsNullOrEmpty(key)) return false;
      foreach (var w in tagWords) {
        if (w.key == key) { tag = w.tag; return true; }
      }
      return false;
    }

    /// <summary>
    /// The keys come out in table order, the same order TagsOf uses.
    /// </summary>
    internal static IEnumerable<string> TagKeys => tagWords.Select(w => w.key);

    /// <summary>
    /// Only a single flag that has a row gets a localised word. A combined or unlisted value falls
    /// back to Tag.ToString.
    /// </summary>
    public static string TagWord(Tag t) {
      foreach (var w in tagWords) {
        if (w.tag == t) return L.Id("gem.tag." + w.key, w.word);
      }
      return t.ToString();
    }

    /// <summary>
    /// Yields each table flag that shares a bit with the input, in table order. Bits with no row
    /// are dropped silently.
    /// </summary>
    public static IEnumerable<Tag> TagsOf(Tag all) {
      foreach (var w in tagWords) {
        if ((all & w.tag) != 0) yield return w.tag;
      }
    }

    /// <summary>
    /// Joins localised words, whereas TagWordsEnglish below always uses the English words from the
    /// table.
    /// </summary>
    public static string TagWords(Tag all) { return string.Join(", ", TagsOf(all).Select(TagWord).ToArray()); }

    public static string TagWordsEnglish(Tag all) {
      return string.Join(", ", tagWords.Where(w => (all & w.tag) != 0).Select(w => w.word).ToArray());
    }

    /// <summary>
    /// Each localised word is wrapped in the same fixed colour tag, separated by commas.
    /// </summary>
    public static string TagLine(Tag all) {
      return string.Join(", ", TagsOf(all).Select(t => "<color=#d9c79a>" + TagWord(t) + "</color>").ToArray());
    }

    /// <summary>
    /// Alpha is dropped, so white gives "#FFFFFF".
    /// </summary>
    public static string Hex(Color c) { return "#" + ColorUtility.ToHtmlStringRGB(c); }

    // -- Rank scaling.
    public static int Above(int rank) { return Mathf.Clamp(rank - 1, 0, MaxRank - 1); }

    /// <summary>
    /// Skill gems have no upper clamp, so rank 15 gives 14 steps. Rank 0 or below gives 0 for every
    /// gem.
    /// </summary>
    public static int Above(GemDef g, int rank) {
      if (g == null || !g.IsSkill) return Above(rank);
      return Mathf.Max(0, rank - 1);
    }

    /// <summary>
    /// For example, 10 at rank 3 gives 10 × 1.2 = 12. Rank 5 gives 14, and so does rank 9, because
    /// Above caps the steps at 4.
    /// </summary>
    public static float Rank(float v, int rank) { return v * (1f + RankStep * Above(rank)); }

    /// <summary>
    /// Drawbacks shrink with rank and never go below zero. A 0.3 drawback at rank 5 gives 0.3 × (1
    /// - 0.05 × 4) = 0.24.
    /// </summary>
    public static float Soften(float v, int rank) { return v * Mathf.Max(0f, 1f - DrawbackStep * Above(rank)); }

    /// <summary>
    /// Skill gems use the 0.05 step with uncapped steps, so 10 at rank 15 is 17; other gems and
    /// null fall back to the capped rule.
    /// </summary>
    public static float Rank(GemDef g, float v, int rank) {
      if (g == null || !g.IsSkill) return Rank(v, rank);
      return v * (1f + SkillRankStep * Above(g, rank));
    }

    /// <summary>
    /// A skill gem's drawback of 0.2 at rank 15 is 0.2 × 0.65 = 0.13; at rank 41 the factor would
    /// be 0 and stay there.
    /// </summary>
    public static float Soften(GemDef g, float v, int rank) {
      if (g == null || !g.IsSkill) return Soften(v, rank);
      return v * Mathf.Max(0f, 1f - SkillDrawbackStep * Above(g, rank));
    }

    /// <summary>
    /// Negative units count as zero before the per-rank growth is added. Branching's 2 extra
    /// projectiles at rank 5 give 2 + 0.35 × 4 = 3.4.
    /// </summary>
    public static float CountChance(float units, int rank) { return Mathf.Max(0f, units) + CountStep * Above(rank); }

    /// <summary>
    /// A trigger with a chance of 1 or more always fires. For such a trigger, Value keeps the
    /// chance as it is and instead shortens the cooldown with rank.
    /// </summary>
    public static bool SureTrigger(GemDef g) { return g.Role == Role.Trigger && g.P("chance") >= 1f; }

    /// <summary>
    /// The checks are ordered, and the first that matches decides: skill cost, drawback, count,
    /// trigger chance and cooldown, top, fixed, rank-free, then the generic rank step. A rankless
    /// gem is always read at rank 1.
    /// </summary>
    public static float Value(GemDef g, string param, int rank) {
      float v = g.P(param);
      if (g.Rankless) rank = 1;
      if (g.IsSkill && g.CostParams.Contains(param)) return v * GemCost.Factor(g, rank);
      if (g.Drawbacks.Contains(param)) return Soften(g, v, rank);
      if (g.Counts.ContainsKey(param)) return CountChance(v, rank);
      // A trigger whose chance is below 1 grows and is capped at 1. For example, 0.8 at rank 5 is
      // 0.8 × 1.4 = 1.12, capped to 1.
      if (g.Role == Role.Trigger && param == "chance") return SureTrigger(g) ? v : Mathf.Min(1f, Rank(v, rank));
      // Only sure triggers get shorter cooldowns, by 0.1 per step: 1 s at rank 5 becomes 0.6 s.
      // Other triggers keep their base cooldown.
      if (g.Role == Role.Trigger && param == "cooldown") {
        return SureTrigger(g) ? v * Mathf.Max(0.1f, 1f - CooldownStep * Above(rank)) : v;
      }
      // A parameter with a top value moves linearly from base to top across the ranks. For
      // example, base 0.5 and top 1 at rank 3 of an ordinary gem gives 0.5 + 0.5 × 2/4 = 0.75. The
      // ordinary step count is clamped to 9 while the span has 4 steps, and the lerp is unclamped,
      // so ranks above 5 carry past the top.
      if (g.Tops.TryGetValue(param, out float top)) {
        int steps = g.IsSkill ? g.TopRank - 1 : MaxRank - 1;
        if (steps <= 0) return v;
        int at = g.IsSkill ? Above(g, rank) : Mathf.Clamp(rank - 1, 0, 9);
        return Mathf.LerpUnclamped(v, top, (float)at / steps);
      }
      // Fixed parameters never scale. Rank-free names scale only when the gem lists them in Grows.
      if (g.Fixed.Contains(param)) return v;
      if (!g.Grows.Contains(param) && rankFree.Contains(param)) return v;
      return Rank(g, v, rank);
    }

    /// <summary>
    /// Only count parameters become rows. Each row is a flat mod of the count's stat, with the rank
    /// value from CountChance.
    /// </summary>
    public static Mod? Row(GemDef g, string param, int rank) {
      if (g == null || !g.Counts.TryGetValue(param, out Stat stat)) return null;
      return new Mod(stat, Value(g, param, rank), false) { Form = Form.Flat };
    }

    /// <summary>
    /// One flat row per count parameter, in the dictionary's key order.
    /// </summary>
    public static IEnumerable<Mod> Rows(GemDef g, int rank) {
      foreach (var param in g.Counts.Keys) {
        var row = Row(g, param, rank);
        if (row.HasValue) yield return row.Value;
      }
    }

    // -- Tooltip text.
    static string Num(float v) {
      // Whole numbers print without decimals and others print with up to two, always with a dot.
      // For example, 3 gives "3", 1.2 gives "1.2" and 1.234 gives "1.23".
      return v.ToString(Mathf.Approximately(v, Mathf.Round(v)) ? "0" : "0.##", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Imported skills return their own description untouched. Otherwise the localised text is
    /// filled in three passes: cost knobs, growing knobs, then parameter placeholders.
    /// </summary>
    public static string Describe(GemDef g, int rank, bool colour = true) {
      if (g == null) return "";
      if (g.ImportedSkill != null) return g.ImportedSkill.Description;
      string text = L.Id("gem." + g.Id + ".text", g.Text);
      // Each cost knob is the tunable value times the gem's cost factor at this rank.
      foreach (var knob in g.CostKnobs) {
        text = text.Replace("{" + knob + "}", Num(Tunables.Of(knob) * GemCost.Factor(g, rank)));
      }
      // Growing knobs scale like a skill value: Rank(g, 1, rank) gives the multiplier. Percentage
      // knobs are shown multiplied by 100, with a percent sign.
      foreach (var knob in g.GrowKnobs) {
        float v = Tunables.Of(knob) * Rank(g, 1f, rank);
        var k = Tunables.Find(knob);
        text = text.Replace("{" + knob + "}", k != null && k.Pct ? Num(v * 100f) + "%" : Num(v));
      }
      // The live wiki pass runs before parameter substitution, so it sees the raw {param}
      // placeholders.
      text = Wiki.Live(text);
      Func<string, string> gold = x => "<color=#e8c06a>" + x + "</color>";
      // The pattern accepts only lowercase letters and dashes, so dotted knob placeholders such as
      // {gem.staff.eitr} must already be filled by the passes above. Count parameters are rendered
      // as full stat rows through StatText; all others go through Value.
      string result = Regex.Replace(text, @"\{([a-z\-]+)\}", m => {
        string param = m.Groups[1].Value;
        var row = Row(g, param, rank);
        if (row.HasValue) return StatText.DescribeHead(row.Value, colour ? gold : null) + StatText.DescribeTail(row.Value);
        float v = Value(g, param, rank);
        bool pct = g.PctParam.TryGetValue(param, out bool isPct) && isPct;
        // Percentages are printed as absolute values, so the text's own wording carries the sign.
        // For resist the minus is restored: Broken Seals at rank 1 shows "-15%", while Broken
        // Will's "less" of 0.2 shows "20%".
        string shown = pct ? Num(Mathf.Abs(v) * 100f) + "%" : Num(v);
        if (pct && v < 0f && param == "resist") shown = "-" + shown;
        return colour ? gold(shown) : shown;
      });
      // Granted gems get a second live wiki pass over the finished text.
      return g.IsGranted ? Wiki.Live(result) : result;
    }

    /// <summary>
    /// Called once from the static constructor, after all is complete, so every lookup here can see
    /// granted and reflected gems.
    /// </summary>
    static void ApplyCutLevels() {
      foreach (var (level, ids) in cutLevels) {
        foreach (var id in ids) {
          var g = Find(id);
          if (g != null) g.Level = level;
          else Plugin.Log?.LogWarning("[Gems] cut level of an unknown gem: " + id);
        }
      }
    }
  }
}
