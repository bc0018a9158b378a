/*
 * Builds a fixed table that links item keys to percentage-style stat definitions. Each definition
 * has an Id, a display template with a {0} slot and a Grants function that turns a whole-number
 * value v into a Mod worth v / 100. The value is negated for the "reduced" and "faster start"
 * wordings. The static constructor hands each key, the definition it shares with other keys and a
 * pair of integers to Implicits.Register. Nothing runs until the type is first accessed, and
 * calling the empty Touch method forces that access.
 */
namespace PassiveTree
{
    /// <summary>
    /// Static and never instantiated. Its own state is the private definition fields below;
    /// whatever Register stores lives in Implicits. Because the class declares an explicit static
    /// constructor, the runtime runs the field initializers and the registrations once, on the
    /// first access to a static member, and not before. Code that needs these entries registered
    /// must touch the class first, for example through Touch.
    /// </summary>
    public static class BaseImplicits
    {
        /// <summary>
        /// Scoped to both Subject.Ailment and Subject.Attack, which matches the "with attacks"
        /// wording. One chest key and every knife key except KnifeButcher register it. A value of
        /// 17 gives a Mod of 0.17 on Stat.AilmentBuildPct.
        /// </summary>
        private static readonly Implicits.Def D_ailment_buildup = new()
        {
            Id = "base-ailment-buildup",
            Text = "{0}% increased ailment build-up with attacks",
            Grants = (v) => new Mod(Stat.AilmentBuildPct, v / 100f) { Form = Form.Inc, Overs = new[]{Subject.Ailment,Subject.Attack} }
        };
        /// <summary>
        /// Overs is null here, so unlike D_chill_duration it names no subject. ArmorRootLegs is its
        /// only key and passes 8, 12; those two numbers give Mods of 0.08 and 0.12.
        /// </summary>
        private static readonly Implicits.Def D_ailment_duration = new()
        {
            Id = "base-ailment-duration",
            Text = "{0}% increased ailment duration",
            Grants = (v) => new Mod(Stat.AilmentDurationPct, v / 100f) { Form = Form.Inc, Overs = null }
        };
        /// <summary>
        /// The only projectile-speed entry with a gate, built as new Gate(Condition.Airborne, 0f).
        /// CapeFeather registers it with 12, 20, and v = 20 gives 0.2 on Stat.ProjectileSpeedPct.
        /// D_projectile_speed writes the same stat without a gate.
        /// </summary>
        private static readonly Implicits.Def D_air_projectile_speed = new()
        {
            Id = "base-air-projectile-speed",
            Text = "{0}% increased projectile speed while airborne",
            Grants = (v) => new Mod(Stat.ProjectileSpeedPct, v / 100f) { Form = Form.Inc, Overs = null, Gates = new[]{new Gate(Condition.Airborne, 0f)} }
        };
        /// <summary>
        /// Uses Subject.Corrosion, like D_break_buildup and D_bolt_break; its second subject,
        /// Projectile, is what sets it apart from those two. ArrowSilver is its only key, with 9,
        /// 15, so 9 becomes 0.09.
        /// </summary>
        private static readonly Implicits.Def D_ammo_break = new()
        {
            Id = "base-ammo-break",
            Text = "{0}% increased armour break build-up with projectiles",
            Grants = (v) => new Mod(Stat.AilmentBuildPct, v / 100f) { Form = Form.Inc, Overs = new[]{Subject.Corrosion,Subject.Projectile} }
        };
        /// <summary>
        /// One of five Form.Flat entries, because the value is a chance rather than an increase. 50
        /// gives a flat 0.5 on Stat.ProjectileChainChance and 100 gives 1.0. BowHuntsman alone
        /// registers it, with 50, 100.
        /// </summary>
        private static readonly Implicits.Def D_arrow_chain = new()
        {
            Id = "base-arrow-chain",
            Text = "Arrows have {0}% chance to chain to an additional target",
            Grants = (v) => new Mod(Stat.ProjectileChainChance, v / 100f) { Form = Form.Flat, Overs = new[]{Subject.Arrow} }
        };
        /// <summary>
        /// Same shape as D_arrow_chain but on Stat.ProjectilePierceChance. D_bolt_pierce differs
        /// from it only in using Subject.Bolt. BowSpineSnap passes 50, 100, so a value of 75 would
        /// become a flat 0.75.
        /// </summary>
        private static readonly Implicits.Def D_arrow_pierce = new()
        {
            Id = "base-arrow-pierce",
            Text = "Arrows have {0}% chance to pierce an additional target",
            Grants = (v) => new Mod(Stat.ProjectilePierceChance, v / 100f) { Form = Form.Flat, Overs = new[]{Subject.Arrow} }
        };
        /// <summary>
        /// Unlike D_poison_arrow, which is scoped to Poisoning alone, this entry also requires
        /// Subject.Arrow. BowDraugrFang is its only key, with 12, 20, and 12 becomes 0.12.
        /// </summary>
        private static readonly Implicits.Def D_arrow_poison = new()
        {
            Id = "base-arrow-poison",
            Text = "{0}% increased poison chance with arrows",
            Grants = (v) => new Mod(Stat.AilmentBuildPct, v / 100f) { Form = Form.Inc, Overs = new[]{Subject.Poisoning,Subject.Arrow} }
        };
        /// <summary>
        /// Shares Stat.AreaPct with five other area entries; the Attack subject is what keeps it
        /// apart from aura, fire, link, projectile and slam area. Every THSword key registers it,
        /// with pairs from 5, 8 up to 17, 28.
        /// </summary>
        private static readonly Implicits.Def D_attack_area = new()
        {
            Id = "base-attack-area",
            Text = "{0}% increased area of attacks",
            Grants = (v) => new Mod(Stat.AreaPct, v / 100f) { Form = Form.Inc, Overs = new[]{Subject.Attack} }
        };
        /// <summary>
        /// Negates the value because the text says "reduced": 8 becomes -0.08 on Stat.CostPct under
        /// Form.Inc. D_butcher_cost builds an identical Mod under a different Id, so a change here
        /// does not reach KnifeButcher. All Fist keys use this entry.
        /// </summary>
        private static readonly Implicits.Def D_attack_cost = new()
        {
            Id = "base-attack-cost",
            Text = "{0}% reduced stamina cost of attacks",
            Grants = (v) => new Mod(Stat.CostPct, -v / 100f) { Form = Form.Inc, Overs = new[]{Subject.Attack} }
        };
        /// <summary>
        /// Area scoped to Subject.Aura. Two keys register it: CapeDeepNorthMage with 12, 20 and a
        /// helmet with 6, 10. For the helmet, 10 gives 0.1.
        /// </summary>
        private static readonly Implicits.Def D_aura_area = new()
        {
            Id = "base-aura-area",
            Text = "{0}% increased area of auras",
            Grants = (v) => new Mod(Stat.AreaPct, v / 100f) { Form = Form.Inc, Overs = new[]{Subject.Aura} }
        };
        /// <summary>
        /// Although the text says "chance", the Mod goes on Stat.AilmentBuildPct, the stat every
        /// ailment chance and build-up entry here uses. Subject.Bleeding alone picks the ailment.
        /// Axes, spears, two helmets and two arrows register it; 15 becomes 0.15.
        /// </summary>
        private static readonly Implicits.Def D_bleed_buildup = new()
        {
            Id = "base-bleed-buildup",
            Text = "{0}% increased bleeding chance",
            Grants = (v) => new Mod(Stat.AilmentBuildPct, v / 100f) { Form = Form.Inc, Overs = new[]{Subject.Bleeding} }
        };
        /// <summary>
        /// Stamina cost scoped to Subject.Block and negated like the other cost entries. Every
        /// tower shield key and ShieldSerpentscale register it, so 11 yields -0.11.
        /// </summary>
        private static readonly Implicits.Def D_block_cost = new()
        {
            Id = "base-block-cost",
            Text = "{0}% reduced stamina cost of blocking",
            Grants = (v) => new Mod(Stat.CostPct, -v / 100f) { Form = Form.Inc, Overs = new[]{Subject.Block} }
        };
        /// <summary>
        /// Unscoped increase on Stat.BlockPowerPct. HelmetIron, with 8, 12, is the only key that
        /// uses it.
        /// </summary>
        private static readonly Implicits.Def D_block_power = new()
        {
            Id = "base-block-power",
            Text = "{0}% increased block power",
            Grants = (v) => new Mod(Stat.BlockPowerPct, v / 100f) { Form = Form.Inc, Overs = null }
        };
        /// <summary>
        /// Gated by Gate.On(Trigger.Block, 4f, Subject.None). D_parry_stamina, D_trinket_stamina
        /// and D_burning_regen pass the same 4f and Subject.None each on its own, so changing the
        /// number here leaves them as they are. Most shields other than towers and bucklers
        /// register it; 5 gives 0.05.
        /// </summary>
        private static readonly Implicits.Def D_block_stamina = new()
        {
            Id = "base-block-stamina",
            Text = "{0}% increased stamina regeneration if you blocked recently",
            Grants = (v) => new Mod(Stat.StaminaRegenPct, v / 100f) { Form = Form.Inc, Overs = null, Gates = new[]{Gate.On(Trigger.Block, 4f, Subject.None)} }
        };
        /// <summary>
        /// Corrosion combined with Subject.Bolt. The three CrossbowGold keys share it with 18, 30,
        /// where 30 gives 0.3.
        /// </summary>
        private static readonly Implicits.Def D_bolt_break = new()
        {
            Id = "base-bolt-break",
            Text = "{0}% increased armour break build-up with bolts",
            Grants = (v) => new Mod(Stat.AilmentBuildPct, v / 100f) { Form = Form.Inc, Overs = new[]{Subject.Corrosion,Subject.Bolt} }
        };
        /// <summary>
        /// Form.Flat chance like D_arrow_pierce, but over Subject.Bolt. The four CrossbowRipper
        /// keys pass 50, 100, so 100 gives a flat 1.0.
        /// </summary>
        private static readonly Implicits.Def D_bolt_pierce = new()
        {
            Id = "base-bolt-pierce",
            Text = "Bolts have {0}% chance to pierce an additional target",
            Grants = (v) => new Mod(Stat.ProjectilePierceChance, v / 100f) { Form = Form.Flat, Overs = new[]{Subject.Bolt} }
        };
        /// <summary>
        /// Staggering combined with Subject.Bolt. CrossbowArbalest is its only key. Bolt ammunition
        /// such as BoltIron registers D_stagger_buildup instead, which has no Bolt subject.
        /// </summary>
        private static readonly Implicits.Def D_bolt_stagger = new()
        {
            Id = "base-bolt-stagger",
            Text = "{0}% increased stagger build-up with bolts",
            Grants = (v) => new Mod(Stat.AilmentBuildPct, v / 100f) { Form = Form.Inc, Overs = new[]{Subject.Staggering,Subject.Bolt} }
        };
        /// <summary>
        /// Scoped to Subject.Corrosion only. Every sword and battleaxe key, HelmetFlametal and the
        /// BloodGold arrow and bolt register it. SwordWood at 5 gives 0.05, and SwordGold at 28
        /// gives 0.28.
        /// </summary>
        private static readonly Implicits.Def D_break_buildup = new()
        {
            Id = "base-break-buildup",
            Text = "{0}% increased armour break build-up",
            Grants = (v) => new Mod(Stat.AilmentBuildPct, v / 100f) { Form = Form.Inc, Overs = new[]{Subject.Corrosion} }
        };
        /// <summary>
        /// Unscoped, and on Stat.BuffDurationPct, a stat separate from Stat.DurationPct.
        /// StaffShield alone uses it, with 9, 15.
        /// </summary>
        private static readonly Implicits.Def D_buff_duration = new()
        {
            Id = "base-buff-duration",
            Text = "{0}% increased buff duration",
            Grants = (v) => new Mod(Stat.BuffDurationPct, v / 100f) { Form = Form.Inc, Overs = null }
        };
        /// <summary>
        /// Form.Flat rather than an increase, yet it still divides by 100. Hammer registers 30, 50,
        /// so 30 becomes 0.3 while the template renders "+30 cm".
        /// </summary>
        private static readonly Implicits.Def D_build_range = new()
        {
            Id = "base-build-range",
            Text = "+{0} cm to building range",
            Grants = (v) => new Mod(Stat.BuildRangeFlat, v / 100f) { Form = Form.Flat, Overs = null }
        };
        /// <summary>
        /// Health regeneration gated on Trigger.WasIgnited with the same 4f and Subject.None as the
        /// stamina gates. CapeAsh uses it with 9, 15, so 15 gives 0.15 on the same stat as the
        /// ungated D_health_regen.
        /// </summary>
        private static readonly Implicits.Def D_burning_regen = new()
        {
            Id = "base-burning-regen",
            Text = "{0}% increased health regeneration if you were ignited recently",
            Grants = (v) => new Mod(Stat.HealthRegenPct, v / 100f) { Form = Form.Inc, Overs = null, Gates = new[]{Gate.On(Trigger.WasIgnited, 4f, Subject.None)} }
        };
        /// <summary>
        /// Builds the same Mod as D_attack_cost, Subject.Attack included, under its own Id.
        /// KnifeButcher is its only key and passes 12, 20, so 20 gives -0.2.
        /// </summary>
        private static readonly Implicits.Def D_butcher_cost = new()
        {
            Id = "base-butcher-cost",
            Text = "{0}% reduced stamina cost of attacks",
            Grants = (v) => new Mod(Stat.CostPct, -v / 100f) { Form = Form.Inc, Overs = new[]{Subject.Attack} }
        };
        /// <summary>
        /// Same stat, sign and subject as D_frost_arrow. StaffIceShards uses this entry and
        /// ArrowFrost the other, so each can be changed without touching the other key.
        /// </summary>
        private static readonly Implicits.Def D_chill_buildup = new()
        {
            Id = "base-chill-buildup",
            Text = "{0}% increased chill build-up",
            Grants = (v) => new Mod(Stat.AilmentBuildPct, v / 100f) { Form = Form.Inc, Overs = new[]{Subject.Chill} }
        };
        /// <summary>
        /// Scoped to Subject.Chill on Stat.AilmentDurationPct. StaffFrostOrbs passes 15, 25, and 25
        /// gives 0.25.
        /// </summary>
        private static readonly Implicits.Def D_chill_duration = new()
        {
            Id = "base-chill-duration",
            Text = "{0}% increased chill duration",
            Grants = (v) => new Mod(Stat.AilmentDurationPct, v / 100f) { Form = Form.Inc, Overs = new[]{Subject.Chill} }
        };
        /// <summary>
        /// Maximum health scoped to Subject.Construct; D_minion_life uses the same stat with
        /// Subject.Minion. StaffGreenRoots registers it with 12, 20.
        /// </summary>
        private static readonly Implicits.Def D_construct_life = new()
        {
            Id = "base-construct-life",
            Text = "{0}% increased maximum health of constructs",
            Grants = (v) => new Mod(Stat.MaxHealthPct, v / 100f) { Form = Form.Inc, Overs = new[]{Subject.Construct} }
        };
        /// <summary>
        /// Unscoped Stat.CritDamagePct. ArmorBerserkerUndeadChest is its only key, with 11, 18, and
        /// 11 gives 0.11.
        /// </summary>
        private static readonly Implicits.Def D_crit_damage = new()
        {
            Id = "base-crit-damage",
            Text = "{0}% increased critical damage bonus",
            Grants = (v) => new Mod(Stat.CritDamagePct, v / 100f) { Form = Form.Inc, Overs = null }
        };
        /// <summary>
        /// The curse effect lands on Stat.AilmentEffectPct, with Subject.Curse as its scope.
        /// HelmetDNMage is the only key, with 17, 28, and 17 gives 0.17.
        /// </summary>
        private static readonly Implicits.Def D_curse_effect = new()
        {
            Id = "base-curse-effect",
            Text = "{0}% increased curse effect",
            Grants = (v) => new Mod(Stat.AilmentEffectPct, v / 100f) { Form = Form.Inc, Overs = new[]{Subject.Curse} }
        };
        /// <summary>
        /// Same template and the same Mod as D_dodge_speed, under another Id. HelmetFenring is the
        /// only key that uses this one.
        /// </summary>
        private static readonly Implicits.Def D_dash_speed = new()
        {
            Id = "base-dash-speed",
            Text = "{0}% increased dodge speed",
            Grants = (v) => new Mod(Stat.DodgeSpeedPct, v / 100f) { Form = Form.Inc, Overs = null }
        };
        /// <summary>
        /// Negated cost over Subject.Dodge. ArmorLeatherChest passes 5, 8 and
        /// ArmorTrollLeatherChest 6, 10, so 10 gives -0.1.
        /// </summary>
        private static readonly Implicits.Def D_dodge_cost = new()
        {
            Id = "base-dodge-cost",
            Text = "{0}% reduced stamina cost of dodging",
            Grants = (v) => new Mod(Stat.CostPct, -v / 100f) { Form = Form.Inc, Overs = new[]{Subject.Dodge} }
        };
        /// <summary>
        /// Used by ArmorDeepNorthMediumlegs with 17, 28 and by CapeLinen with 8, 12. For CapeLinen,
        /// 8 gives 0.08 on Stat.DodgeSpeedPct.
        /// </summary>
        private static readonly Implicits.Def D_dodge_speed = new()
        {
            Id = "base-dodge-speed",
            Text = "{0}% increased dodge speed",
            Grants = (v) => new Mod(Stat.DodgeSpeedPct, v / 100f) { Form = Form.Inc, Overs = null }
        };
        /// <summary>
        /// Negated cost scoped to Subject.Draw. Only the plain Bow key uses it, with 6, 10.
        /// </summary>
        private static readonly Implicits.Def D_draw_cost = new()
        {
            Id = "base-draw-cost",
            Text = "{0}% reduced stamina cost of drawing",
            Grants = (v) => new Mod(Stat.CostPct, -v / 100f) { Form = Form.Inc, Overs = new[]{Subject.Draw} }
        };
        /// <summary>
        /// Unscoped draw speed. Two hood keys use it: HelmetAshlandsMediumHood with 15, 24 and
        /// HelmetDNMediumHood with 17, 28.
        /// </summary>
        private static readonly Implicits.Def D_draw_speed = new()
        {
            Id = "base-draw-speed",
            Text = "{0}% increased draw speed",
            Grants = (v) => new Mod(Stat.DrawSpeedPct, v / 100f) { Form = Form.Inc, Overs = null }
        };
        /// <summary>
        /// Writes Stat.EffectDurationPct, which is separate from both DurationPct and
        /// BuffDurationPct. The mage leg keys use it: ArmorMageLegs with 5, 8, and the Ashlands and
        /// DeepNorth variants with 15, 24 and 17, 28.
        /// </summary>
        private static readonly Implicits.Def D_effect_duration = new()
        {
            Id = "base-effect-duration",
            Text = "{0}% increased effect duration",
            Grants = (v) => new Mod(Stat.EffectDurationPct, v / 100f) { Form = Form.Inc, Overs = null }
        };
        /// <summary>
        /// Unscoped. The mage helmet keys and ArmorDeepNorthMageChest use it; HelmetMage at 5 gives
        /// 0.05.
        /// </summary>
        private static readonly Implicits.Def D_eitr_regen = new()
        {
            Id = "base-eitr-regen",
            Text = "{0}% increased eitr regeneration",
            Grants = (v) => new Mod(Stat.EitrRegenPct, v / 100f) { Form = Form.Inc, Overs = null }
        };
        /// <summary>
        /// A Form.Flat chance over Subject.Bows, the only entry that uses that subject. The four
        /// BowAshlands keys pass 60, 100, so 60 gives a flat 0.6.
        /// </summary>
        private static readonly Implicits.Def D_extra_arrow = new()
        {
            Id = "base-extra-arrow",
            Text = "+{0}% surpassing chance to fire an additional arrow",
            Grants = (v) => new Mod(Stat.AdditionalProjectileChance, v / 100f) { Form = Form.Flat, Overs = new[]{Subject.Bows} }
        };
        /// <summary>
        /// Range increase scoped to Subject.Falloff. It is registered by the gold bows with 18, 30,
        /// CapeTrollHide with 8, 12 and HelmetTrollLeather with 6, 10.
        /// </summary>
        private static readonly Implicits.Def D_falloff = new()
        {
            Id = "base-falloff",
            Text = "{0}% increased effective range",
            Grants = (v) => new Mod(Stat.RangePct, v / 100f) { Form = Form.Inc, Overs = new[]{Subject.Falloff} }
        };
        /// <summary>
        /// Area over Subject.Fire. StaffFireball is its only key, with 12, 20.
        /// </summary>
        private static readonly Implicits.Def D_fire_area = new()
        {
            Id = "base-fire-area",
            Text = "{0}% increased area of fire explosions",
            Grants = (v) => new Mod(Stat.AreaPct, v / 100f) { Form = Form.Inc, Overs = new[]{Subject.Fire} }
        };
        /// <summary>
        /// The burning chance is stored as AilmentBuildPct over Subject.Burning. ArrowFire is its
        /// only key, with 9, 15.
        /// </summary>
        private static readonly Implicits.Def D_fire_arrow = new()
        {
            Id = "base-fire-arrow",
            Text = "{0}% increased burning chance",
            Grants = (v) => new Mod(Stat.AilmentBuildPct, v / 100f) { Form = Form.Inc, Overs = new[]{Subject.Burning} }
        };
        /// <summary>
        /// Negated cost over Subject.Fish. Every FishingBait key passes 3, 5, while FishingRod and
        /// HelmetFishingHat pass 6, 10, so 3 gives -0.03.
        /// </summary>
        private static readonly Implicits.Def D_fish_cost = new()
        {
            Id = "base-fish-cost",
            Text = "{0}% reduced stamina cost of fishing",
            Grants = (v) => new Mod(Stat.CostPct, -v / 100f) { Form = Form.Inc, Overs = new[]{Subject.Fish} }
        };
        /// <summary>
        /// Attack speed over Subject.Fists. ArmorFenringChest is the one key, with 9, 15; the fist
        /// weapons themselves register D_attack_cost.
        /// </summary>
        private static readonly Implicits.Def D_fist_speed = new()
        {
            Id = "base-fist-speed",
            Text = "{0}% increased attack speed with fists",
            Grants = (v) => new Mod(Stat.AttackSpeedPct, v / 100f) { Form = Form.Inc, Overs = new[]{Subject.Fists} }
        };
        /// <summary>
        /// Writes Stat.DurationPct scoped to Subject.FoodEffect. Five entries share DurationPct, so
        /// only the subject tells food, fortification, mead, minion and Rested durations apart.
        /// Feaster uses it with 6, 10.
        /// </summary>
        private static readonly Implicits.Def D_food_duration = new()
        {
            Id = "base-food-duration",
            Text = "{0}% increased duration of food",
            Grants = (v) => new Mod(Stat.DurationPct, v / 100f) { Form = Form.Inc, Overs = new[]{Subject.FoodEffect} }
        };
        /// <summary>
        /// DurationPct over Subject.OfFortification, while D_fort_effect writes a different stat.
        /// CapeDeepNorth uses it with 12, 20.
        /// </summary>
        private static readonly Implicits.Def D_fort_duration = new()
        {
            Id = "base-fort-duration",
            Text = "{0}% increased fortification duration",
            Grants = (v) => new Mod(Stat.DurationPct, v / 100f) { Form = Form.Inc, Overs = new[]{Subject.OfFortification} }
        };
        /// <summary>
        /// Writes Stat.FortEffectPct with no subject. ArmorFlametalChest passes 15, 24 and
        /// HelmetLox 11, 18.
        /// </summary>
        private static readonly Implicits.Def D_fort_effect = new()
        {
            Id = "base-fort-effect",
            Text = "{0}% increased fortification effect",
            Grants = (v) => new Mod(Stat.FortEffectPct, v / 100f) { Form = Form.Inc, Overs = null }
        };
        /// <summary>
        /// Builds the same Mod as D_chill_buildup. ArrowFrost uses it with 9, 15.
        /// </summary>
        private static readonly Implicits.Def D_frost_arrow = new()
        {
            Id = "base-frost-arrow",
            Text = "{0}% increased chill build-up",
            Grants = (v) => new Mod(Stat.AilmentBuildPct, v / 100f) { Form = Form.Inc, Overs = new[]{Subject.Chill} }
        };
        /// <summary>
        /// Ungated counterpart of D_burning_regen. ArmorRagsChest passes 5, 8 and ArmorWolfChest 9,
        /// 15.
        /// </summary>
        private static readonly Implicits.Def D_health_regen = new()
        {
            Id = "base-health-regen",
            Text = "{0}% increased health regeneration",
            Grants = (v) => new Mod(Stat.HealthRegenPct, v / 100f) { Form = Form.Inc, Overs = null }
        };
        /// <summary>
        /// Scoped to Subject.Tool, the same subject as D_tool_cost, so for equal values the two
        /// build equal Mods. GrapplingHook passes 6, 10, giving -0.06 at 6.
        /// </summary>
        private static readonly Implicits.Def D_hook_cost = new()
        {
            Id = "base-hook-cost",
            Text = "{0}% reduced stamina cost of the grappling hook",
            Grants = (v) => new Mod(Stat.CostPct, -v / 100f) { Form = Form.Inc, Overs = new[]{Subject.Tool} }
        };
        /// <summary>
        /// Unscoped jump distance. ArmorFenringLegs is its only key, with 9, 15.
        /// </summary>
        private static readonly Implicits.Def D_jump_range = new()
        {
            Id = "base-jump-range",
            Text = "{0}% increased jump distance",
            Grants = (v) => new Mod(Stat.JumpRangePct, v / 100f) { Form = Form.Inc, Overs = null }
        };
        /// <summary>
        /// The knockback taken is reduced, so the value is negated: 17 gives -0.17 on
        /// Stat.KnockbackTakenPct. The heavy leg keys and CapeWolf use it.
        /// </summary>
        private static readonly Implicits.Def D_knockback_res = new()
        {
            Id = "base-knockback-res",
            Text = "{0}% reduced knockback taken",
            Grants = (v) => new Mod(Stat.KnockbackTakenPct, -v / 100f) { Form = Form.Inc, Overs = null }
        };
        /// <summary>
        /// A negated, unscoped cost, gated by new Gate(Condition.Encumbered, 0f); it is the only
        /// cost entry with a gate. BeltStrength uses it with 6, 10.
        /// </summary>
        private static readonly Implicits.Def D_laden_cost = new()
        {
            Id = "base-laden-cost",
            Text = "{0}% reduced stamina costs while encumbered",
            Grants = (v) => new Mod(Stat.CostPct, -v / 100f) { Form = Form.Inc, Overs = null, Gates = new[]{new Gate(Condition.Encumbered, 0f)} }
        };
        /// <summary>
        /// Writes Stat.TorchLightPct. HelmetDverger is its only key, with 9, 15.
        /// </summary>
        private static readonly Implicits.Def D_light_radius = new()
        {
            Id = "base-light-radius",
            Text = "{0}% increased light radius",
            Grants = (v) => new Mod(Stat.TorchLightPct, v / 100f) { Form = Form.Inc, Overs = null }
        };
        /// <summary>
        /// Area over Subject.LinkedAlly. HelmetCarapace uses it with 12, 20.
        /// </summary>
        private static readonly Implicits.Def D_link_area = new()
        {
            Id = "base-link-area",
            Text = "{0}% increased area of links",
            Grants = (v) => new Mod(Stat.AreaPct, v / 100f) { Form = Form.Inc, Overs = new[]{Subject.LinkedAlly} }
        };
        /// <summary>
        /// Movement speed gated by Condition.LowHealth with 0f, the same constructor shape as the
        /// Airborne and Encumbered gates. ArmorBerserkerUndeadLegs uses it with 11, 18.
        /// </summary>
        private static readonly Implicits.Def D_lowlife_speed = new()
        {
            Id = "base-lowlife-speed",
            Text = "{0}% increased movement speed on low health",
            Grants = (v) => new Mod(Stat.MoveSpeedPct, v / 100f) { Form = Form.Inc, Overs = null, Gates = new[]{new Gate(Condition.LowHealth, 0f)} }
        };
        /// <summary>
        /// DurationPct over Subject.ConsumedMead. All four Tankard keys pass 6, 10.
        /// </summary>
        private static readonly Implicits.Def D_mead_duration = new()
        {
            Id = "base-mead-duration",
            Text = "{0}% increased duration of drunk meads",
            Grants = (v) => new Mod(Stat.DurationPct, v / 100f) { Form = Form.Inc, Overs = new[]{Subject.ConsumedMead} }
        };
        /// <summary>
        /// DurationPct over Subject.Minion, the subject D_minion_life pairs with MaxHealthPct.
        /// StaffRedTroll uses it with 12, 20.
        /// </summary>
        private static readonly Implicits.Def D_minion_duration = new()
        {
            Id = "base-minion-duration",
            Text = "{0}% increased minion duration",
            Grants = (v) => new Mod(Stat.DurationPct, v / 100f) { Form = Form.Inc, Overs = new[]{Subject.Minion} }
        };
        /// <summary>
        /// Maximum health scoped to Subject.Minion. StaffSkeleton is its only key, with 12, 20, so
        /// 20 gives 0.2.
        /// </summary>
        private static readonly Implicits.Def D_minion_life = new()
        {
            Id = "base-minion-life",
            Text = "{0}% increased minion maximum health",
            Grants = (v) => new Mod(Stat.MaxHealthPct, v / 100f) { Form = Form.Inc, Overs = new[]{Subject.Minion} }
        };
        /// <summary>
        /// Unlike the other two minion entries, it has no subject and writes Stat.MinionDamagePct
        /// directly. StaffSpiritCaller uses it with 15, 25.
        /// </summary>
        private static readonly Implicits.Def D_minion_spirit = new()
        {
            Id = "base-minion-spirit",
            Text = "{0}% increased minion damage",
            Grants = (v) => new Mod(Stat.MinionDamagePct, v / 100f) { Form = Form.Inc, Overs = null }
        };
        /// <summary>
        /// Ungated counterpart of D_lowlife_speed. Two leg keys pass 4, 6, and 4 gives 0.04.
        /// </summary>
        private static readonly Implicits.Def D_move_speed = new()
        {
            Id = "base-move-speed",
            Text = "{0}% increased movement speed",
            Grants = (v) => new Mod(Stat.MoveSpeedPct, v / 100f) { Form = Form.Inc, Overs = null }
        };
        /// <summary>
        /// Gated on Trigger.Parry with 4f and Subject.None. Every buckler key registers it;
        /// ShieldIronBuckler at 8 gives 0.08.
        /// </summary>
        private static readonly Implicits.Def D_parry_stamina = new()
        {
            Id = "base-parry-stamina",
            Text = "{0}% increased stamina regeneration if you parried recently",
            Grants = (v) => new Mod(Stat.StaminaRegenPct, v / 100f) { Form = Form.Inc, Overs = null, Gates = new[]{Gate.On(Trigger.Parry, 4f, Subject.None)} }
        };
        /// <summary>
        /// Unscoped pickup range. HelmetLeather passes 5, 8, and the lanterns, torches and Sparkler
        /// pass 12, 20.
        /// </summary>
        private static readonly Implicits.Def D_pickup = new()
        {
            Id = "base-pickup",
            Text = "{0}% increased item pickup range",
            Grants = (v) => new Mod(Stat.PickupRangePct, v / 100f) { Form = Form.Inc, Overs = null }
        };
        /// <summary>
        /// Builds the same Mod as D_poison_buildup. ArrowPoison uses this entry and ArmorRootChest
        /// the other.
        /// </summary>
        private static readonly Implicits.Def D_poison_arrow = new()
        {
            Id = "base-poison-arrow",
            Text = "{0}% increased poison chance",
            Grants = (v) => new Mod(Stat.AilmentBuildPct, v / 100f) { Form = Form.Inc, Overs = new[]{Subject.Poisoning} }
        };
        /// <summary>
        /// Scoped to Subject.Poisoning alone. ArmorRootChest is its only key, with 8, 12.
        /// </summary>
        private static readonly Implicits.Def D_poison_buildup = new()
        {
            Id = "base-poison-buildup",
            Text = "{0}% increased poison chance",
            Grants = (v) => new Mod(Stat.AilmentBuildPct, v / 100f) { Form = Form.Inc, Overs = new[]{Subject.Poisoning} }
        };
        /// <summary>
        /// Area over Subject.Projectile. Every Bomb key and Snowball pass 5, 8.
        /// </summary>
        private static readonly Implicits.Def D_projectile_area = new()
        {
            Id = "base-projectile-area",
            Text = "{0}% increased area of projectiles",
            Grants = (v) => new Mod(Stat.AreaPct, v / 100f) { Form = Form.Inc, Overs = new[]{Subject.Projectile} }
        };
        /// <summary>
        /// Ungated projectile speed. It is shared by ArrowWood, BoltBone, BowFineWood, two staffs
        /// and ArmorDeepNorthMediumChest, with pairs from 6, 10 up to 17, 28.
        /// </summary>
        private static readonly Implicits.Def D_projectile_speed = new()
        {
            Id = "base-projectile-speed",
            Text = "{0}% increased projectile speed",
            Grants = (v) => new Mod(Stat.ProjectileSpeedPct, v / 100f) { Form = Form.Inc, Overs = null }
        };
        /// <summary>
        /// Unscoped Stat.RageEffectPct. ArmorBerserkerChest is its only key, with 5, 8.
        /// </summary>
        private static readonly Implicits.Def D_rage_effect = new()
        {
            Id = "base-rage-effect",
            Text = "{0}% increased rage effect",
            Grants = (v) => new Mod(Stat.RageEffectPct, v / 100f) { Form = Form.Inc, Overs = null }
        };
        /// <summary>
        /// DurationPct over Subject.RestedBonus. It is the most widely registered entry: the
        /// numbered dresses, tunics and hats and several other keys pass 3, 5, and a few items pass
        /// 5, 8 or 6, 10.
        /// </summary>
        private static readonly Implicits.Def D_rested_duration = new()
        {
            Id = "base-rested-duration",
            Text = "{0}% increased Rested duration",
            Grants = (v) => new Mod(Stat.DurationPct, v / 100f) { Form = Form.Inc, Overs = new[]{Subject.RestedBonus} }
        };
        /// <summary>
        /// Negated cost over Subject.Run. CapeDeerHide and HelmetSweatBand pass 5, 8, and
        /// CapeAsksvin passes 9, 15.
        /// </summary>
        private static readonly Implicits.Def D_run_cost = new()
        {
            Id = "base-run-cost",
            Text = "{0}% reduced stamina cost of running",
            Grants = (v) => new Mod(Stat.CostPct, -v / 100f) { Form = Form.Inc, Overs = new[]{Subject.Run} }
        };
        /// <summary>
        /// Negated so that the "faster start" wording lowers Stat.ShieldDelayPct: 15 gives -0.15.
        /// ArmorMageChest passes 5, 8 and ArmorMageChest_Ashlands 15, 24.
        /// </summary>
        private static readonly Implicits.Def D_shield_delay = new()
        {
            Id = "base-shield-delay",
            Text = "{0}% faster start of rune shield recharge",
            Grants = (v) => new Mod(Stat.ShieldDelayPct, -v / 100f) { Form = Form.Inc, Overs = null }
        };
        /// <summary>
        /// Positive, on a stat separate from D_shield_delay. ArmorCarapaceChest is its only key,
        /// with 12, 20.
        /// </summary>
        private static readonly Implicits.Def D_shield_regen = new()
        {
            Id = "base-shield-regen",
            Text = "{0}% increased rune shield recharge rate",
            Grants = (v) => new Mod(Stat.ShieldRegenPct, v / 100f) { Form = Form.Inc, Overs = null }
        };
        /// <summary>
        /// The shock chance is stored as AilmentBuildPct over Subject.Shock. StaffLightning passes
        /// 12, 20 and StaffThunderBlood 15, 25.
        /// </summary>
        private static readonly Implicits.Def D_shock_buildup = new()
        {
            Id = "base-shock-buildup",
            Text = "{0}% increased shock chance",
            Grants = (v) => new Mod(Stat.AilmentBuildPct, v / 100f) { Form = Form.Inc, Overs = new[]{Subject.Shock} }
        };
        /// <summary>
        /// Area over Subject.Slam, registered by every Sledge key. The pairs run from 5, 8 for
        /// SledgeWood and SledgeStagbreaker up to 17, 28 for the gold sledges.
        /// </summary>
        private static readonly Implicits.Def D_slam_area = new()
        {
            Id = "base-slam-area",
            Text = "{0}% increased area of slams",
            Grants = (v) => new Mod(Stat.AreaPct, v / 100f) { Form = Form.Inc, Overs = new[]{Subject.Slam} }
        };
        /// <summary>
        /// Scoped to Staggering alone, with no weapon subject. Maces, atgeirs, the club, several
        /// helmets and several arrow and bolt keys register it.
        /// </summary>
        private static readonly Implicits.Def D_stagger_buildup = new()
        {
            Id = "base-stagger-buildup",
            Text = "{0}% increased stagger build-up",
            Grants = (v) => new Mod(Stat.AilmentBuildPct, v / 100f) { Form = Form.Inc, Overs = new[]{Subject.Staggering} }
        };
        /// <summary>
        /// Writes Stat.StaggerResistPct. ArmorIronLegs passes 8, 12 and ArmorWolfLegs 9, 15.
        /// </summary>
        private static readonly Implicits.Def D_stagger_res = new()
        {
            Id = "base-stagger-res",
            Text = "{0}% increased stagger resistance",
            Grants = (v) => new Mod(Stat.StaggerResistPct, v / 100f) { Form = Form.Inc, Overs = null }
        };
        /// <summary>
        /// Ungated counterpart of the block, parry and trinket stamina entries. Several leg keys
        /// use it, from 5, 8 to 11, 18.
        /// </summary>
        private static readonly Implicits.Def D_stamina_regen = new()
        {
            Id = "base-stamina-regen",
            Text = "{0}% increased stamina regeneration",
            Grants = (v) => new Mod(Stat.StaminaRegenPct, v / 100f) { Form = Form.Inc, Overs = null }
        };
        /// <summary>
        /// Registered by several chest keys, ArmorCarapaceLegs and CapeLox.
        /// ArmorDeepNorthHeavyChest at 28 gives 0.28.
        /// </summary>
        private static readonly Implicits.Def D_steadfast = new()
        {
            Id = "base-steadfast",
            Text = "{0}% increased steadfast damage reduction",
            Grants = (v) => new Mod(Stat.SteadfastReductionPct, v / 100f) { Form = Form.Inc, Overs = null }
        };
        /// <summary>
        /// Stat.Thorns, named without a Pct suffix, still receives v / 100 under Form.Inc. The two
        /// root helmet keys pass 8, 12.
        /// </summary>
        private static readonly Implicits.Def D_thorns = new()
        {
            Id = "base-thorns",
            Text = "{0}% increased thorns",
            Grants = (v) => new Mod(Stat.Thorns, v / 100f) { Form = Form.Inc, Overs = null }
        };
        /// <summary>
        /// Negated cost over Subject.Till. Cultivator and Hoe both pass 6, 10.
        /// </summary>
        private static readonly Implicits.Def D_till_cost = new()
        {
            Id = "base-till-cost",
            Text = "{0}% reduced stamina cost of cultivating",
            Grants = (v) => new Mod(Stat.CostPct, -v / 100f) { Form = Form.Inc, Overs = new[]{Subject.Till} }
        };
        /// <summary>
        /// Negated cost over Subject.Tool, used by the pickaxes, Scythe and Shovel. D_hook_cost
        /// builds the same Mod with the same subject.
        /// </summary>
        private static readonly Implicits.Def D_tool_cost = new()
        {
            Id = "base-tool-cost",
            Text = "{0}% reduced stamina cost of tools",
            Grants = (v) => new Mod(Stat.CostPct, -v / 100f) { Form = Form.Inc, Overs = new[]{Subject.Tool} }
        };
        /// <summary>
        /// Gated on Trigger.TrinketActivation. Every Trinket key registers it with 6, 10, whatever
        /// the trinket's own name suggests.
        /// </summary>
        private static readonly Implicits.Def D_trinket_stamina = new()
        {
            Id = "base-trinket-stamina",
            Text = "{0}% increased stamina regeneration after activating a trinket recently",
            Grants = (v) => new Mod(Stat.StaminaRegenPct, v / 100f) { Form = Form.Inc, Overs = null, Gates = new[]{Gate.On(Trigger.TrinketActivation, 4f, Subject.None)} }
        };
        /// <summary>
        /// Runs once, on the first static member access, after every field initializer above, so
        /// Register always receives a non-null definition. Each call names an item key, a shared
        /// definition object and two integers, and in every call here the first integer is below
        /// the second, as in 15 then 24. The same definition instance goes to many keys, so
        /// anything stored on a definition is shared by all of them. If Register throws, type
        /// initialization fails and later access to this class throws TypeInitializationException.
        /// </summary>
        static BaseImplicits()
        {
            // The armour keys pass pairs such as 3, 5 and 17, 28. The higher pairs go with the
            // Ashlands and DeepNorth keys.
            Implicits.Register("ArmorAshlandsMediumChest", D_ailment_buildup, 15, 24);
            Implicits.Register("ArmorAshlandsMediumlegs", D_move_speed, 4, 6);
            Implicits.Register("ArmorBerserkerChest", D_rage_effect, 5, 8);
            Implicits.Register("ArmorBerserkerLegs", D_stamina_regen, 5, 8);
            Implicits.Register("ArmorBerserkerUndeadChest", D_crit_damage, 11, 18);
            Implicits.Register("ArmorBerserkerUndeadLegs", D_lowlife_speed, 11, 18);
            Implicits.Register("ArmorBronzeChest", D_steadfast, 6, 10);
            Implicits.Register("ArmorBronzeLegs", D_stamina_regen, 6, 10);
            Implicits.Register("ArmorCarapaceChest", D_shield_regen, 12, 20);
            Implicits.Register("ArmorCarapaceLegs", D_steadfast, 12, 20);
            Implicits.Register("ArmorDeepNorthHeavyChest", D_steadfast, 17, 28);
            Implicits.Register("ArmorDeepNorthHeavylegs", D_knockback_res, 17, 28);
            Implicits.Register("ArmorDeepNorthMageChest", D_eitr_regen, 17, 28);
            Implicits.Register("ArmorDeepNorthMagelegs", D_effect_duration, 17, 28);
            Implicits.Register("ArmorDeepNorthMediumChest", D_projectile_speed, 17, 28);
            Implicits.Register("ArmorDeepNorthMediumlegs", D_dodge_speed, 17, 28);
            // Keys are in text order, so ArmorDress10 comes right after ArmorDress1. Each numbered
            // dress passes 3, 5, which gives 0.05 at 5.
            Implicits.Register("ArmorDress1", D_rested_duration, 3, 5);
            Implicits.Register("ArmorDress10", D_rested_duration, 3, 5);
            Implicits.Register("ArmorDress2", D_rested_duration, 3, 5);
            Implicits.Register("ArmorDress3", D_rested_duration, 3, 5);
            Implicits.Register("ArmorDress4", D_rested_duration, 3, 5);
            Implicits.Register("ArmorDress5", D_rested_duration, 3, 5);
            Implicits.Register("ArmorDress6", D_rested_duration, 3, 5);
            Implicits.Register("ArmorDress7", D_rested_duration, 3, 5);
            Implicits.Register("ArmorDress8", D_rested_duration, 3, 5);
            Implicits.Register("ArmorDress9", D_rested_duration, 3, 5);
            Implicits.Register("ArmorFenringChest", D_fist_speed, 9, 15);
            Implicits.Register("ArmorFenringLegs", D_jump_range, 9, 15);
            Implicits.Register("ArmorFlametalChest", D_fort_effect, 15, 24);
            Implicits.Register("ArmorFlametalLegs", D_knockback_res, 15, 24);
            Implicits.Register("ArmorHarvester1", D_rested_duration, 3, 5);
            Implicits.Register("ArmorHarvester2", D_rested_duration, 3, 5);
            Implicits.Register("ArmorIronChest", D_steadfast, 8, 12);
            Implicits.Register("ArmorIronLegs", D_stagger_res, 8, 12);
            Implicits.Register("ArmorLeatherChest", D_dodge_cost, 5, 8);
            Implicits.Register("ArmorLeatherLegs", D_stamina_regen, 5, 8);
            Implicits.Register("ArmorLoxChest", D_steadfast, 11, 18);
            Implicits.Register("ArmorLoxLegs", D_knockback_res, 11, 18);
            Implicits.Register("ArmorMageChest", D_shield_delay, 5, 8);
            Implicits.Register("ArmorMageChest_Ashlands", D_shield_delay, 15, 24);
            Implicits.Register("ArmorMageLegs", D_effect_duration, 5, 8);
            Implicits.Register("ArmorMageLegs_Ashlands", D_effect_duration, 15, 24);
            Implicits.Register("ArmorPaddedCuirass", D_steadfast, 11, 18);
            Implicits.Register("ArmorPaddedGreaves", D_stamina_regen, 11, 18);
            Implicits.Register("ArmorRagsChest", D_health_regen, 5, 8);
            Implicits.Register("ArmorRagsLegs", D_stamina_regen, 5, 8);
            Implicits.Register("ArmorRootChest", D_poison_buildup, 8, 12);
            Implicits.Register("ArmorRootLegs", D_ailment_duration, 8, 12);
            Implicits.Register("ArmorTrollLeatherChest", D_dodge_cost, 6, 10);
            Implicits.Register("ArmorTrollLeatherLegs", D_move_speed, 4, 6);
            Implicits.Register("ArmorTunic1", D_rested_duration, 3, 5);
            Implicits.Register("ArmorTunic10", D_rested_duration, 3, 5);
            Implicits.Register("ArmorTunic2", D_rested_duration, 3, 5);
            Implicits.Register("ArmorTunic3", D_rested_duration, 3, 5);
            Implicits.Register("ArmorTunic4", D_rested_duration, 3, 5);
            Implicits.Register("ArmorTunic5", D_rested_duration, 3, 5);
            Implicits.Register("ArmorTunic6", D_rested_duration, 3, 5);
            Implicits.Register("ArmorTunic7", D_rested_duration, 3, 5);
            Implicits.Register("ArmorTunic8", D_rested_duration, 3, 5);
            Implicits.Register("ArmorTunic9", D_rested_duration, 3, 5);
            Implicits.Register("ArmorWolfChest", D_health_regen, 9, 15);
            Implicits.Register("ArmorWolfLegs", D_stagger_res, 9, 15);
            // Ammunition keys. The same definition can appear with different pairs, as
            // D_stagger_buildup does with 6, 10 for ArrowBronze and 12, 20 for ArrowCarapace.
            Implicits.Register("ArrowBloodGold", D_break_buildup, 12, 20);
            Implicits.Register("ArrowBronze", D_stagger_buildup, 6, 10);
            Implicits.Register("ArrowCarapace", D_stagger_buildup, 12, 20);
            Implicits.Register("ArrowCharred", D_stagger_buildup, 12, 20);
            Implicits.Register("ArrowFire", D_fire_arrow, 9, 15);
            Implicits.Register("ArrowFlint", D_stagger_buildup, 6, 10);
            Implicits.Register("ArrowFrost", D_frost_arrow, 9, 15);
            Implicits.Register("ArrowIron", D_stagger_buildup, 6, 10);
            Implicits.Register("ArrowNeedle", D_bleed_buildup, 9, 15);
            Implicits.Register("ArrowObsidian", D_bleed_buildup, 9, 15);
            Implicits.Register("ArrowPoison", D_poison_arrow, 9, 15);
            Implicits.Register("ArrowSilver", D_ammo_break, 9, 15);
            Implicits.Register("ArrowWood", D_projectile_speed, 6, 10);
            // The atgeir keys all share D_stagger_buildup. Their pairs run from 5, 8 for
            // AtgeirWood up to 17, 28 for the gold variants.
            Implicits.Register("AtgeirBlackmetal", D_stagger_buildup, 11, 18);
            Implicits.Register("AtgeirBronze", D_stagger_buildup, 6, 10);
            Implicits.Register("AtgeirGold", D_stagger_buildup, 17, 28);
            Implicits.Register("AtgeirGold_BloodLightning", D_stagger_buildup, 17, 28);
            Implicits.Register("AtgeirGold_FrostFire", D_stagger_buildup, 17, 28);
            Implicits.Register("AtgeirHimminAfl", D_stagger_buildup, 12, 20);
            Implicits.Register("AtgeirIron", D_stagger_buildup, 8, 12);
            Implicits.Register("AtgeirWood", D_stagger_buildup, 5, 8);
            // Every axe key maps to D_bleed_buildup. The Berzerkr variants pass 15, 24, so 24
            // gives 0.24.
            Implicits.Register("AxeBerzerkr", D_bleed_buildup, 15, 24);
            Implicits.Register("AxeBerzerkrBlood", D_bleed_buildup, 15, 24);
            Implicits.Register("AxeBerzerkrLightning", D_bleed_buildup, 15, 24);
            Implicits.Register("AxeBerzerkrNature", D_bleed_buildup, 15, 24);
            Implicits.Register("AxeBlackMetal", D_bleed_buildup, 11, 18);
            Implicits.Register("AxeBronze", D_bleed_buildup, 6, 10);
            Implicits.Register("AxeEarly", D_bleed_buildup, 5, 8);
            Implicits.Register("AxeFlint", D_bleed_buildup, 5, 8);
            Implicits.Register("AxeGold", D_bleed_buildup, 17, 28);
            Implicits.Register("AxeGold_BloodLightning", D_bleed_buildup, 17, 28);
            Implicits.Register("AxeGold_FrostFire", D_bleed_buildup, 17, 28);
            Implicits.Register("AxeIron", D_bleed_buildup, 8, 12);
            Implicits.Register("AxeJotunBane", D_bleed_buildup, 12, 20);
            Implicits.Register("AxeStone", D_bleed_buildup, 5, 8);
            Implicits.Register("AxeWood", D_bleed_buildup, 5, 8);
            // The battleaxe keys all use D_break_buildup, with pairs from 5, 8 up to 17, 28.
            Implicits.Register("Battleaxe", D_break_buildup, 8, 12);
            Implicits.Register("BattleaxeBlackmetal", D_break_buildup, 11, 18);
            Implicits.Register("BattleaxeCrystal", D_break_buildup, 9, 15);
            Implicits.Register("BattleaxeGold", D_break_buildup, 17, 28);
            Implicits.Register("BattleaxeGold_BloodLightning", D_break_buildup, 17, 28);
            Implicits.Register("BattleaxeGold_FrostFire", D_break_buildup, 17, 28);
            Implicits.Register("BattleaxeSkullSplittur", D_break_buildup, 5, 8);
            Implicits.Register("BattleaxeWood", D_break_buildup, 5, 8);
            // BeltStrength's gated cost entry applies only while encumbered, so 10 gives -0.1 only
            // under that gate.
            Implicits.Register("BeltStrength", D_laden_cost, 6, 10);
            // Bolt ammunition mixes stagger, break and speed entries. BoltBone at 10 gives 0.1 on
            // Stat.ProjectileSpeedPct.
            Implicits.Register("BoltBlackmetal", D_stagger_buildup, 6, 10);
            Implicits.Register("BoltBloodGold", D_break_buildup, 12, 20);
            Implicits.Register("BoltBone", D_projectile_speed, 6, 10);
            Implicits.Register("BoltCarapace", D_stagger_buildup, 12, 20);
            Implicits.Register("BoltCharred", D_stagger_buildup, 12, 20);
            Implicits.Register("BoltIron", D_stagger_buildup, 6, 10);
            // Bombs and, later, Snowball share D_projectile_area with 5, 8.
            Implicits.Register("BombBile", D_projectile_area, 5, 8);
            Implicits.Register("BombDynamite", D_projectile_area, 5, 8);
            Implicits.Register("BombLava", D_projectile_area, 5, 8);
            Implicits.Register("BombOoze", D_projectile_area, 5, 8);
            Implicits.Register("BombSmoke", D_projectile_area, 5, 8);
            // The plain Bow uses a negated cost, while the BowAshlands keys use a flat chance with
            // 60, 100, the widest pair in the table.
            Implicits.Register("Bow", D_draw_cost, 6, 10);
            Implicits.Register("BowAshlands", D_extra_arrow, 60, 100);
            Implicits.Register("BowAshlandsBlood", D_extra_arrow, 60, 100);
            Implicits.Register("BowAshlandsRoot", D_extra_arrow, 60, 100);
            Implicits.Register("BowAshlandsStorm", D_extra_arrow, 60, 100);
            Implicits.Register("BowDraugrFang", D_arrow_poison, 12, 20);
            Implicits.Register("BowFineWood", D_projectile_speed, 9, 15);
            Implicits.Register("BowGold", D_falloff, 18, 30);
            Implicits.Register("BowGold_BloodLightning", D_falloff, 18, 30);
            Implicits.Register("BowGold_FrostFire", D_falloff, 18, 30);
            Implicits.Register("BowHuntsman", D_arrow_chain, 50, 100);
            Implicits.Register("BowSpineSnap", D_arrow_pierce, 50, 100);
            // Cape keys each pick a different definition. CapeAsh's is gated on being ignited, and
            // CapeFeather's on being airborne.
            Implicits.Register("CapeAsh", D_burning_regen, 9, 15);
            Implicits.Register("CapeAsksvin", D_run_cost, 9, 15);
            Implicits.Register("CapeDeepNorth", D_fort_duration, 12, 20);
            Implicits.Register("CapeDeepNorthMage", D_aura_area, 12, 20);
            Implicits.Register("CapeDeerHide", D_run_cost, 5, 8);
            Implicits.Register("CapeFeather", D_air_projectile_speed, 12, 20);
            Implicits.Register("CapeLinen", D_dodge_speed, 8, 12);
            Implicits.Register("CapeLox", D_steadfast, 9, 15);
            Implicits.Register("CapeOdin", D_rested_duration, 5, 8);
            Implicits.Register("CapeTrollHide", D_falloff, 8, 12);
            Implicits.Register("CapeWolf", D_knockback_res, 9, 15);
            // Club, then the crossbow keys. The Ripper variants use Form.Flat pierce with 50, 100.
            Implicits.Register("Club", D_stagger_buildup, 5, 8);
            Implicits.Register("CrossbowArbalest", D_bolt_stagger, 12, 20);
            Implicits.Register("CrossbowGold", D_bolt_break, 18, 30);
            Implicits.Register("CrossbowGold_BloodLightning", D_bolt_break, 18, 30);
            Implicits.Register("CrossbowGold_FrostFire", D_bolt_break, 18, 30);
            Implicits.Register("CrossbowRipper", D_bolt_pierce, 50, 100);
            Implicits.Register("CrossbowRipperBlood", D_bolt_pierce, 50, 100);
            Implicits.Register("CrossbowRipperLightning", D_bolt_pierce, 50, 100);
            Implicits.Register("CrossbowRipperNature", D_bolt_pierce, 50, 100);
            // Tool and fishing keys. Every FishingBait variant passes 3, 5 to the same negated
            // fish cost, so 5 gives -0.05.
            Implicits.Register("Cultivator", D_till_cost, 6, 10);
            Implicits.Register("Feaster", D_food_duration, 6, 10);
            Implicits.Register("FishingBait", D_fish_cost, 3, 5);
            Implicits.Register("FishingBaitAshlands", D_fish_cost, 3, 5);
            Implicits.Register("FishingBaitCave", D_fish_cost, 3, 5);
            Implicits.Register("FishingBaitDeepNorth", D_fish_cost, 3, 5);
            Implicits.Register("FishingBaitForest", D_fish_cost, 3, 5);
            Implicits.Register("FishingBaitMistlands", D_fish_cost, 3, 5);
            Implicits.Register("FishingBaitOcean", D_fish_cost, 3, 5);
            Implicits.Register("FishingBaitPlains", D_fish_cost, 3, 5);
            Implicits.Register("FishingBaitSwamp", D_fish_cost, 3, 5);
            Implicits.Register("FishingRod", D_fish_cost, 6, 10);
            // Every fist key maps to D_attack_cost rather than D_fist_speed; FistGold at 28 gives
            // -0.28.
            Implicits.Register("FistBjornClaw", D_attack_cost, 5, 8);
            Implicits.Register("FistBjornUndeadClaw", D_attack_cost, 5, 8);
            Implicits.Register("FistFenrirClaw", D_attack_cost, 9, 15);
            Implicits.Register("FistGold", D_attack_cost, 17, 28);
            Implicits.Register("FistGold_BloodLightning", D_attack_cost, 17, 28);
            Implicits.Register("FistGold_FrostFire", D_attack_cost, 17, 28);
            Implicits.Register("GrapplingHook", D_hook_cost, 6, 10);
            // Hammer's 30, 50 becomes 0.3 to 0.5 through the flat build-range entry.
            Implicits.Register("Hammer", D_build_range, 30, 50);
            // Helmet keys use a wide spread of definitions. The numbered hats pass 3, 5 to
            // D_rested_duration, and a few festive helmets pass 6, 10.
            Implicits.Register("HelmetAshlandsMediumHood", D_draw_speed, 15, 24);
            Implicits.Register("HelmetBerserkerHood", D_stagger_buildup, 5, 8);
            Implicits.Register("HelmetBerserkerUndead", D_bleed_buildup, 11, 18);
            Implicits.Register("HelmetBronze", D_stagger_buildup, 6, 10);
            Implicits.Register("HelmetCarapace", D_link_area, 12, 20);
            Implicits.Register("HelmetCelebration", D_rested_duration, 3, 5);
            Implicits.Register("HelmetCrownofValheim", D_aura_area, 6, 10);
            Implicits.Register("HelmetDNHeavy", D_stagger_buildup, 17, 28);
            Implicits.Register("HelmetDNMage", D_curse_effect, 17, 28);
            Implicits.Register("HelmetDNMediumHood", D_draw_speed, 17, 28);
            Implicits.Register("HelmetDrake", D_bleed_buildup, 9, 15);
            Implicits.Register("HelmetDverger", D_light_radius, 9, 15);
            Implicits.Register("HelmetFenring", D_dash_speed, 9, 15);
            Implicits.Register("HelmetFishingHat", D_fish_cost, 6, 10);
            Implicits.Register("HelmetFlametal", D_break_buildup, 15, 24);
            Implicits.Register("HelmetHat1", D_rested_duration, 3, 5);
            Implicits.Register("HelmetHat10", D_rested_duration, 3, 5);
            Implicits.Register("HelmetHat2", D_rested_duration, 3, 5);
            Implicits.Register("HelmetHat3", D_rested_duration, 3, 5);
            Implicits.Register("HelmetHat4", D_rested_duration, 3, 5);
            Implicits.Register("HelmetHat5", D_rested_duration, 3, 5);
            Implicits.Register("HelmetHat6", D_rested_duration, 3, 5);
            Implicits.Register("HelmetHat7", D_rested_duration, 3, 5);
            Implicits.Register("HelmetHat8", D_rested_duration, 3, 5);
            Implicits.Register("HelmetHat9", D_rested_duration, 3, 5);
            Implicits.Register("HelmetIron", D_block_power, 8, 12);
            Implicits.Register("HelmetLeather", D_pickup, 5, 8);
            Implicits.Register("HelmetLox", D_fort_effect, 11, 18);
            Implicits.Register("HelmetMage", D_eitr_regen, 5, 8);
            Implicits.Register("HelmetMage_Ashlands", D_eitr_regen, 15, 24);
            Implicits.Register("HelmetMidsummerCrown", D_rested_duration, 6, 10);
            Implicits.Register("HelmetOdin", D_rested_duration, 3, 5);
            Implicits.Register("HelmetPadded", D_stagger_buildup, 11, 18);
            Implicits.Register("HelmetPointyHat", D_rested_duration, 3, 5);
            Implicits.Register("HelmetRoot", D_thorns, 8, 12);
            Implicits.Register("HelmetRootCrown", D_thorns, 8, 12);
            Implicits.Register("HelmetStrawHat", D_rested_duration, 3, 5);
            Implicits.Register("HelmetSweatBand", D_run_cost, 5, 8);
            Implicits.Register("HelmetTrollLeather", D_falloff, 6, 10);
            Implicits.Register("HelmetYule", D_rested_duration, 6, 10);
            // Hoe shares D_till_cost and its 6, 10 with Cultivator.
            Implicits.Register("Hoe", D_till_cost, 6, 10);
            // Every knife except KnifeButcher maps to D_ailment_buildup. KnifeButcher uses
            // D_butcher_cost, which builds the same Mod as D_attack_cost.
            Implicits.Register("KnifeBlackMetal", D_ailment_buildup, 11, 18);
            Implicits.Register("KnifeButcher", D_butcher_cost, 12, 20);
            Implicits.Register("KnifeChitin", D_ailment_buildup, 6, 10);
            Implicits.Register("KnifeCopper", D_ailment_buildup, 6, 10);
            Implicits.Register("KnifeFlint", D_ailment_buildup, 5, 8);
            Implicits.Register("KnifeGold", D_ailment_buildup, 17, 28);
            Implicits.Register("KnifeGold_BloodLightning", D_ailment_buildup, 17, 28);
            Implicits.Register("KnifeGold_FrostFire", D_ailment_buildup, 17, 28);
            Implicits.Register("KnifeSilver", D_ailment_buildup, 9, 15);
            Implicits.Register("KnifeSkollAndHati", D_ailment_buildup, 11, 18);
            Implicits.Register("KnifeVoid", D_ailment_buildup, 5, 8);
            Implicits.Register("KnifeWood", D_ailment_buildup, 5, 8);
            // The light-source keys Lantern, Lantern_DN, Torch, TorchMist and Sparkler all pass
            // 12, 20 to D_pickup.
            Implicits.Register("Lantern", D_pickup, 12, 20);
            Implicits.Register("Lantern_DN", D_pickup, 12, 20);
            // The mace keys all use D_stagger_buildup. MaceEldner and its element variants pass
            // 15, 24.
            Implicits.Register("MaceBronze", D_stagger_buildup, 6, 10);
            Implicits.Register("MaceEldner", D_stagger_buildup, 15, 24);
            Implicits.Register("MaceEldnerBlood", D_stagger_buildup, 15, 24);
            Implicits.Register("MaceEldnerLightning", D_stagger_buildup, 15, 24);
            Implicits.Register("MaceEldnerNature", D_stagger_buildup, 15, 24);
            Implicits.Register("MaceGold", D_stagger_buildup, 17, 28);
            Implicits.Register("MaceGold_BloodLightning", D_stagger_buildup, 17, 28);
            Implicits.Register("MaceGold_FrostFire", D_stagger_buildup, 17, 28);
            Implicits.Register("MaceIron", D_stagger_buildup, 8, 12);
            Implicits.Register("MaceNeedle", D_stagger_buildup, 11, 18);
            Implicits.Register("MaceSilver", D_stagger_buildup, 9, 15);
            Implicits.Register("MaceWood", D_stagger_buildup, 5, 8);
            // Pickaxes, Scythe and Shovel share D_tool_cost. PickaxeBlackMetal at 18 gives -0.18.
            Implicits.Register("PickaxeAntler", D_tool_cost, 5, 8);
            Implicits.Register("PickaxeBlackMetal", D_tool_cost, 11, 18);
            Implicits.Register("PickaxeBronze", D_tool_cost, 6, 10);
            Implicits.Register("PickaxeIron", D_tool_cost, 8, 12);
            Implicits.Register("Scythe", D_tool_cost, 6, 10);
            // Shield keys split by kind: bucklers take D_parry_stamina, towers and
            // ShieldSerpentscale take D_block_cost, and the rest take D_block_stamina.
            Implicits.Register("ShieldBanded", D_block_stamina, 8, 12);
            Implicits.Register("ShieldBlackmetal", D_block_stamina, 11, 18);
            Implicits.Register("ShieldBlackmetalTower", D_block_cost, 11, 18);
            Implicits.Register("ShieldBoneTower", D_block_cost, 6, 10);
            Implicits.Register("ShieldBronzeBuckler", D_parry_stamina, 6, 10);
            Implicits.Register("ShieldCarapace", D_block_stamina, 12, 20);
            Implicits.Register("ShieldCarapaceBuckler", D_parry_stamina, 12, 20);
            Implicits.Register("ShieldFlametal", D_block_stamina, 15, 24);
            Implicits.Register("ShieldFlametalTower", D_block_cost, 15, 24);
            Implicits.Register("ShieldGold", D_block_stamina, 17, 28);
            Implicits.Register("ShieldGoldBuckler", D_parry_stamina, 17, 28);
            Implicits.Register("ShieldGoldTower", D_block_cost, 17, 28);
            Implicits.Register("ShieldIronBuckler", D_parry_stamina, 8, 12);
            Implicits.Register("ShieldIronSquare", D_block_stamina, 8, 12);
            Implicits.Register("ShieldIronTower", D_block_cost, 8, 12);
            Implicits.Register("ShieldRoots", D_block_stamina, 8, 12);
            Implicits.Register("ShieldSerpentscale", D_block_cost, 9, 15);
            Implicits.Register("ShieldSilver", D_block_stamina, 9, 15);
            Implicits.Register("ShieldWood", D_block_stamina, 5, 8);
            Implicits.Register("ShieldWoodTower", D_block_cost, 5, 8);
            Implicits.Register("Shovel", D_tool_cost, 6, 10);
            // Every sledge key maps to D_slam_area. SledgeGold at 17 gives 0.17.
            Implicits.Register("SledgeDemolisher", D_slam_area, 12, 20);
            Implicits.Register("SledgeGold", D_slam_area, 17, 28);
            Implicits.Register("SledgeGold_BloodLightning", D_slam_area, 17, 28);
            Implicits.Register("SledgeGold_FrostFire", D_slam_area, 17, 28);
            Implicits.Register("SledgeIron", D_slam_area, 8, 12);
            Implicits.Register("SledgeStagbreaker", D_slam_area, 5, 8);
            Implicits.Register("SledgeWood", D_slam_area, 5, 8);
            Implicits.Register("Snowball", D_projectile_area, 5, 8);
            Implicits.Register("Sparkler", D_pickup, 12, 20);
            // Every spear key maps to D_bleed_buildup, with pairs from 5, 8 for SpearWood and
            // SpearFlint to 17, 28 for the gold spears.
            Implicits.Register("SpearBronze", D_bleed_buildup, 6, 10);
            Implicits.Register("SpearCarapace", D_bleed_buildup, 12, 20);
            Implicits.Register("SpearChitin", D_bleed_buildup, 6, 10);
            Implicits.Register("SpearElderbark", D_bleed_buildup, 8, 12);
            Implicits.Register("SpearFlint", D_bleed_buildup, 5, 8);
            Implicits.Register("SpearGold", D_bleed_buildup, 17, 28);
            Implicits.Register("SpearGold_BloodLightning", D_bleed_buildup, 17, 28);
            Implicits.Register("SpearGold_FrostFire", D_bleed_buildup, 17, 28);
            Implicits.Register("SpearSplitner", D_bleed_buildup, 15, 24);
            Implicits.Register("SpearSplitner_Blood", D_bleed_buildup, 15, 24);
            Implicits.Register("SpearSplitner_Lightning", D_bleed_buildup, 15, 24);
            Implicits.Register("SpearSplitner_Nature", D_bleed_buildup, 15, 24);
            Implicits.Register("SpearWolfFang", D_bleed_buildup, 9, 15);
            Implicits.Register("SpearWood", D_bleed_buildup, 5, 8);
            // Each staff picks its own definition. Several pass 15, 25 instead of 15, 24, so at
            // the top value StaffOrbofAhri gives 0.25.
            Implicits.Register("StaffClusterbomb", D_projectile_speed, 12, 20);
            Implicits.Register("StaffFireball", D_fire_area, 12, 20);
            Implicits.Register("StaffFrostOrbs", D_chill_duration, 15, 25);
            Implicits.Register("StaffGreenRoots", D_construct_life, 12, 20);
            Implicits.Register("StaffIceShards", D_chill_buildup, 12, 20);
            Implicits.Register("StaffLightning", D_shock_buildup, 12, 20);
            Implicits.Register("StaffOrbofAhri", D_projectile_speed, 15, 25);
            Implicits.Register("StaffRedTroll", D_minion_duration, 12, 20);
            Implicits.Register("StaffShield", D_buff_duration, 9, 15);
            Implicits.Register("StaffSkeleton", D_minion_life, 12, 20);
            Implicits.Register("StaffSpiritCaller", D_minion_spirit, 15, 25);
            Implicits.Register("StaffThunderBlood", D_shock_buildup, 15, 25);
            // Every sword key maps to D_break_buildup. SwordDyrnwyn passes 5, 8, the same as
            // SwordWood.
            Implicits.Register("SwordBlackmetal", D_break_buildup, 11, 18);
            Implicits.Register("SwordBronze", D_break_buildup, 6, 10);
            Implicits.Register("SwordDyrnwyn", D_break_buildup, 5, 8);
            Implicits.Register("SwordGold", D_break_buildup, 17, 28);
            Implicits.Register("SwordGold_BloodLightning", D_break_buildup, 17, 28);
            Implicits.Register("SwordGold_FrostFire", D_break_buildup, 17, 28);
            Implicits.Register("SwordIron", D_break_buildup, 8, 12);
            Implicits.Register("SwordMistwalker", D_break_buildup, 12, 20);
            Implicits.Register("SwordNiedhogg", D_break_buildup, 15, 24);
            Implicits.Register("SwordNiedhoggBlood", D_break_buildup, 15, 24);
            Implicits.Register("SwordNiedhoggLightning", D_break_buildup, 15, 24);
            Implicits.Register("SwordNiedhoggNature", D_break_buildup, 15, 24);
            Implicits.Register("SwordSilver", D_break_buildup, 9, 15);
            Implicits.Register("SwordWood", D_break_buildup, 5, 8);
            // All four Tankard keys pass 6, 10 to D_mead_duration.
            Implicits.Register("Tankard", D_mead_duration, 6, 10);
            Implicits.Register("Tankard_dvergr", D_mead_duration, 6, 10);
            Implicits.Register("TankardAnniversary", D_mead_duration, 6, 10);
            Implicits.Register("TankardOdin", D_mead_duration, 6, 10);
            // Every THSword key maps to D_attack_area. THSwordWood's 5, 8 gives 0.05 to 0.08.
            Implicits.Register("THSwordGold", D_attack_area, 17, 28);
            Implicits.Register("THSwordGold_BloodLightning", D_attack_area, 17, 28);
            Implicits.Register("THSwordGold_FrostFire", D_attack_area, 17, 28);
            Implicits.Register("THSwordKrom", D_attack_area, 12, 20);
            Implicits.Register("THSwordSlayer", D_attack_area, 15, 24);
            Implicits.Register("THSwordSlayerBlood", D_attack_area, 15, 24);
            Implicits.Register("THSwordSlayerLightning", D_attack_area, 15, 24);
            Implicits.Register("THSwordSlayerNature", D_attack_area, 15, 24);
            Implicits.Register("THSwordWood", D_attack_area, 5, 8);
            Implicits.Register("Torch", D_pickup, 12, 20);
            Implicits.Register("TorchMist", D_pickup, 12, 20);
            // Every Trinket key maps to D_trinket_stamina with 6, 10.
            Implicits.Register("TrinketBlackDamageHealth", D_trinket_stamina, 6, 10);
            Implicits.Register("TrinketBlackStamina", D_trinket_stamina, 6, 10);
            Implicits.Register("TrinketBloodGoldHealth", D_trinket_stamina, 6, 10);
            Implicits.Register("TrinketBloodGoldStamina", D_trinket_stamina, 6, 10);
            Implicits.Register("TrinketBronzeHealth", D_trinket_stamina, 6, 10);
            Implicits.Register("TrinketBronzeStamina", D_trinket_stamina, 6, 10);
            Implicits.Register("TrinketCarapaceEitr", D_trinket_stamina, 6, 10);
            Implicits.Register("TrinketChitinSwim", D_trinket_stamina, 6, 10);
            Implicits.Register("TrinketFlametalEitr", D_trinket_stamina, 6, 10);
            Implicits.Register("TrinketFlametalStaminaHealth", D_trinket_stamina, 6, 10);
            Implicits.Register("TrinketIronHealth", D_trinket_stamina, 6, 10);
            Implicits.Register("TrinketIronStamina", D_trinket_stamina, 6, 10);
            Implicits.Register("TrinketScaleStaminaDamage", D_trinket_stamina, 6, 10);
            Implicits.Register("TrinketSilverDamage", D_trinket_stamina, 6, 10);
            Implicits.Register("TrinketSilverResist", D_trinket_stamina, 6, 10);
        }
        /// <summary>
        /// Calling it reaches a static member of this class, which makes the runtime run the static
        /// constructor first if it has not yet run. Every registration above is therefore done by
        /// the time the call returns, and later calls do nothing.
        /// </summary>
        public static void Touch() { }
    }
}
