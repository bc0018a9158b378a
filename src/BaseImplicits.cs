/*
 * Builds a fixed table of implicit-bonus templates and binds each one to item prefab names with a
 * pair of roll bounds. Every static readonly Implicits.Def field below is created by a field
 * initializer, and C# runs all of those initializers before the static constructor body, so every
 * Register call receives a fully built Def. A Def's Grants lambda is the only place where an
 * integer roll becomes a Mod: it scales the roll to one hundredth, picks the Stat, Form, subject
 * list and optional gates, and allocates a new Mod on each call. Many prefabs share one Def
 * object, and calling the empty Touch method is enough to make the whole registration run.
 */
using PathOfSelnotix;

namespace PassiveTree
{
    // Catalogue of base implicits. Each Def is a template that turns an integer tier roll
    // into a Mod via a delegate; the static constructor registers the templates per item
    // prefab with their roll range.
    public static class BaseImplicits
    {
        /// <summary>
        /// Sets the pattern that every Def below follows. Grants divides the roll by 100f, so a
        /// roll of 7 becomes a Mod value of 0.07, and the float literal keeps the division from
        /// being integer division. Overs = null gives the Mod no subject list. Every Grants in this
        /// class passes false as the Mod constructor's third argument. Text is separate from Grants
        /// and carries a {0} slot; Grants never reads it.
        /// </summary>
        private static readonly Implicits.Def D_accuracy = new Implicits.Def {
            Id = "base-accuracy", Text = "{0}% increased shot accuracy",
            Grants = v => new Mod(Stat.AccuracyPct, v / 100f, false) { Form = Form.Native, Overs = null } };

        /// <summary>
        /// An unconditional Def with no subject list. Its only registrations are two trinkets with
        /// bounds 11 and 19, so the Mod values they produce run from 0.11 to 0.19.
        /// </summary>
        private static readonly Implicits.Def D_adrenaline_gain = new Implicits.Def {
            Id = "base-adrenaline-gain", Text = "{0}% increased adrenaline gain",
            Grants = v => new Mod(Stat.AdrenalineGainPct, v / 100f, false) { Form = Form.Native, Overs = null } };

        /// <summary>
        /// This is the first Def with DamageCurve = true. The flag is set on the Def, not on the
        /// Mod that Grants returns. Every build-up Def in the class sets it, and so do the damage
        /// Defs (minion, throw and the vs-enemy Defs). The duration, cost, area and regeneration
        /// Defs leave it unset.
        /// </summary>
        private static readonly Implicits.Def D_ailment_buildup = new Implicits.Def {
            Id = "base-ailment-buildup", Text = "{0}% increased ailment build-up", DamageCurve = true,
            Grants = v => new Mod(Stat.AilmentBuildPct, v / 100f, false) { Form = Form.Native,
                Overs = new[] { Subject.Ailment } } };

        /// <summary>
        /// Grants the same AilmentDurationPct stat as D_chill_duration but with Overs = null, while
        /// D_chill_duration passes Subject.Chill. RootLegs and BombSmoke roll it at 8 to 14, which
        /// gives 0.08 to 0.14.
        /// </summary>
        private static readonly Implicits.Def D_ailment_duration = new Implicits.Def {
            Id = "base-ailment-duration", Text = "{0}% increased ailment duration",
            Grants = v => new Mod(Stat.AilmentDurationPct, v / 100f, false) { Form = Form.Native, Overs = null } };

        /// <summary>
        /// Conditional Defs add a Gates array, here one Gate built from Condition.Airborne and 0f.
        /// Each Grants call builds a new Gates array inside the lambda, so two Mods never share
        /// one. Form is Inc, while D_projectile_speed grants the same ProjectileSpeedPct stat with
        /// Form.Native, so the two Mods differ in Form as well as in the gate.
        /// </summary>
        private static readonly Implicits.Def D_air_projectile_speed = new Implicits.Def {
            Id = "base-air-projectile-speed", Text = "{0}% increased projectile speed while airborne",
            Grants = v => new Mod(Stat.ProjectileSpeedPct, v / 100f, false) { Form = Form.Inc, Overs = null,
                Gates = new[] { new Gate(Condition.Airborne, 0f) } } };

        /// <summary>
        /// The chance Defs use Form.Flat. BowHuntsman rolls this one at 29 to 43, which gives 0.29
        /// to 0.43 on ProjectileChainChance with Subject.Arrow as the only entry in Overs.
        /// </summary>
        private static readonly Implicits.Def D_arrow_chain = new Implicits.Def {
            Id = "base-arrow-chain", Text = "Arrows have {0}% chance to chain to an additional target",
            Grants = v => new Mod(Stat.ProjectileChainChance, v / 100f, false) { Form = Form.Flat,
                Overs = new[] { Subject.Arrow } } };

        /// <summary>
        /// Same shape as D_arrow_chain but for ProjectilePierceChance. D_bolt_pierce repeats it
        /// with Subject.Bolt. BowSpineSnap and CrossbowRipper, the only users of the two, both roll
        /// 36 to 51.
        /// </summary>
        private static readonly Implicits.Def D_arrow_pierce = new Implicits.Def {
            Id = "base-arrow-pierce", Text = "Arrows have {0}% chance to pierce an additional target",
            Grants = v => new Mod(Stat.ProjectilePierceChance, v / 100f, false) { Form = Form.Flat,
                Overs = new[] { Subject.Arrow } } };

        /// <summary>
        /// Seven Defs grant AreaPct: attack, aura, fire, link, projectile, reap and slam. Only the
        /// single Subject in Overs and the Id/Text tell them apart, so a change to the stat or Form
        /// of one does not carry over to the others.
        /// </summary>
        private static readonly Implicits.Def D_attack_area = new Implicits.Def {
            Id = "base-attack-area", Text = "{0}% increased area of attacks",
            Grants = v => new Mod(Stat.AreaPct, v / 100f, false) { Form = Form.Native, Overs = new[] { Subject.Attack } } };

        /// <summary>
        /// The reduction Defs negate before they divide. Unary minus binds tighter than /, so a
        /// roll of 8 gives -8 / 100f = -0.08. The Mod value is negative while Text says "reduced".
        /// Each cost Def repeats this negation on its own, so changing the sign here affects only
        /// attack cost.
        /// </summary>
        private static readonly Implicits.Def D_attack_cost = new Implicits.Def {
            Id = "base-attack-cost", Text = "{0}% reduced stamina cost of attacks",
            Grants = v => new Mod(Stat.CostPct, -v / 100f, false) { Form = Form.Native, Overs = new[] { Subject.Attack } } };

        /// <summary>
        /// Registered for CapeDeepNorthMage and HelmetCrownofValheim at 11 to 19. Subject.Aura is
        /// the only entry in Overs.
        /// </summary>
        private static readonly Implicits.Def D_aura_area = new Implicits.Def {
            Id = "base-aura-area", Text = "{0}% increased area of auras",
            Grants = v => new Mod(Stat.AreaPct, v / 100f, false) { Form = Form.Native, Overs = new[] { Subject.Aura } } };

        /// <summary>
        /// Registered only for KnifeWood, with the highest bounds in the table, 47 to 66. Grants
        /// turns those into BackstabPct values from 0.47 to 0.66, with no subject list.
        /// </summary>
        private static readonly Implicits.Def D_backstab = new Implicits.Def {
            Id = "base-backstab", Text = "{0}% increased sneak attack damage",
            Grants = v => new Mod(Stat.BackstabPct, v / 100f, false) { Form = Form.Native, Overs = null } };

        /// <summary>
        /// Every build-up Def grants AilmentBuildPct and differs only in its Overs subject.
        /// Bleeding here stands where the generic Def uses Subject.Ailment. This Def is bound to
        /// many weapons and helmets, always at 14 to 18.
        /// </summary>
        private static readonly Implicits.Def D_bleed_buildup = new Implicits.Def {
            Id = "base-bleed-buildup", Text = "{0}% increased bleeding chance", DamageCurve = true,
            Grants = v => new Mod(Stat.AilmentBuildPct, v / 100f, false) { Form = Form.Native,
                Overs = new[] { Subject.Bleeding } } };

        /// <summary>
        /// The fourth cost Def on CostPct. It is negated the same way, and Subject.Block narrows
        /// it. The tower shields roll it at 7 to 11, which gives -0.07 to -0.11.
        /// </summary>
        private static readonly Implicits.Def D_block_cost = new Implicits.Def {
            Id = "base-block-cost", Text = "{0}% reduced stamina cost of blocking",
            Grants = v => new Mod(Stat.CostPct, -v / 100f, false) { Form = Form.Native, Overs = new[] { Subject.Block } } };

        /// <summary>
        /// An unconditional positive percentage with no subject. It is registered once, for
        /// HelmetIron at 11 to 16.
        /// </summary>
        private static readonly Implicits.Def D_block_power = new Implicits.Def {
            Id = "base-block-power", Text = "{0}% increased block power",
            Grants = v => new Mod(Stat.BlockPowerPct, v / 100f, false) { Form = Form.Native, Overs = null } };

        /// <summary>
        /// The trigger gates use Gate.On with a Trigger, the constant 3f and Subject.None. The same
        /// 3f and Subject.None appear in all six trigger-gated Defs (block, parry, ignited and the
        /// three trinket Defs), so a change to one of them has to be repeated for the rest to stay
        /// alike.
        /// </summary>
        private static readonly Implicits.Def D_block_stamina = new Implicits.Def {
            Id = "base-block-stamina", Text = "{0}% increased stamina regeneration if you blocked recently",
            Grants = v => new Mod(Stat.StaminaRegenPct, v / 100f, false) { Form = Form.Native, Overs = null,
                Gates = new[] { Gate.On(Trigger.Block, 3f, Subject.None) } } };

        /// <summary>
        /// Overs holds two subjects, Corrosion first and then Bolt. D_bolt_stagger uses the same
        /// shape with Staggering, so in both two-subject Defs the ailment subject comes before the
        /// ammunition subject.
        /// </summary>
        private static readonly Implicits.Def D_bolt_break = new Implicits.Def {
            Id = "base-bolt-break", Text = "{0}% increased armour break build-up with bolts", DamageCurve = true,
            Grants = v => new Mod(Stat.AilmentBuildPct, v / 100f, false) { Form = Form.Native,
                Overs = new[] { Subject.Corrosion, Subject.Bolt } } };

        /// <summary>
        /// Registered only for CrossbowRipper, at 36 to 51. See D_arrow_pierce for the shared
        /// shape.
        /// </summary>
        private static readonly Implicits.Def D_bolt_pierce = new Implicits.Def {
            Id = "base-bolt-pierce", Text = "Bolts have {0}% chance to pierce an additional target",
            Grants = v => new Mod(Stat.ProjectilePierceChance, v / 100f, false) { Form = Form.Flat,
                Overs = new[] { Subject.Bolt } } };

        /// <summary>
        /// Bound to BoltCarapace, BoltIron and CrossbowGold at 14 to 18. A roll of 16 yields an
        /// AilmentBuildPct of 0.16 over Staggering and Bolt.
        /// </summary>
        private static readonly Implicits.Def D_bolt_stagger = new Implicits.Def {
            Id = "base-bolt-stagger", Text = "{0}% increased stagger build-up with bolts", DamageCurve = true,
            Grants = v => new Mod(Stat.AilmentBuildPct, v / 100f, false) { Form = Form.Native,
                Overs = new[] { Subject.Staggering, Subject.Bolt } } };

        /// <summary>
        /// Subject.Corrosion is the subject for the armour break build-up that Text describes.
        /// D_bolt_break reuses the same subject together with Subject.Bolt.
        /// </summary>
        private static readonly Implicits.Def D_break_buildup = new Implicits.Def {
            Id = "base-break-buildup", Text = "{0}% increased armour break build-up", DamageCurve = true,
            Grants = v => new Mod(Stat.AilmentBuildPct, v / 100f, false) { Form = Form.Native,
                Overs = new[] { Subject.Corrosion } } };

        /// <summary>
        /// BuffDurationPct is a separate stat from the EffectDurationPct of D_effect_duration and
        /// from the DurationPct that the subject-scoped duration Defs use. Only StaffShield carries
        /// it, at 7 to 13.
        /// </summary>
        private static readonly Implicits.Def D_buff_duration = new Implicits.Def {
            Id = "base-buff-duration", Text = "{0}% increased buff duration",
            Grants = v => new Mod(Stat.BuffDurationPct, v / 100f, false) { Form = Form.Native, Overs = null } };

        /// <summary>
        /// The only flat distance Def. Hammer rolls it at 30 to 50, and Grants stores 0.30 to 0.50
        /// in BuildRangeFlat while Text speaks of centimetres. The same divide-by-100 rule applies
        /// here as to the percentages.
        /// </summary>
        private static readonly Implicits.Def D_build_range = new Implicits.Def {
            Id = "base-build-range", Text = "+{0} cm to building range",
            Grants = v => new Mod(Stat.BuildRangeFlat, v / 100f, false) { Form = Form.Flat, Overs = null } };

        /// <summary>
        /// Used by ArrowFire, BombLava and SwordDyrnwyn, all at 14 to 18. Subject.Burning is the
        /// only entry in Overs.
        /// </summary>
        private static readonly Implicits.Def D_burning_buildup = new Implicits.Def {
            Id = "base-burning-buildup", Text = "{0}% increased burning chance", DamageCurve = true,
            Grants = v => new Mod(Stat.AilmentBuildPct, v / 100f, false) { Form = Form.Native,
                Overs = new[] { Subject.Burning } } };

        /// <summary>
        /// Gated on Trigger.WasIgnited. It grants the same HealthRegenPct stat that D_health_regen
        /// grants without a gate. A CapeAsh roll of 20 produces 0.20, attached to that gate.
        /// </summary>
        private static readonly Implicits.Def D_burning_regen = new Implicits.Def {
            Id = "base-burning-regen", Text = "{0}% increased health regeneration if you were ignited recently",
            Grants = v => new Mod(Stat.HealthRegenPct, v / 100f, false) { Form = Form.Native, Overs = null,
                Gates = new[] { Gate.On(Trigger.WasIgnited, 3f, Subject.None) } } };

        /// <summary>
        /// Registered on every _FrostFire weapon at 14 to 18, but on StaffIceShards at 3 to 5. The
        /// same Def object therefore yields 0.14 to 0.18 on one item and 0.03 to 0.05 on another.
        /// </summary>
        private static readonly Implicits.Def D_chill_buildup = new Implicits.Def {
            Id = "base-chill-buildup", Text = "{0}% increased chill build-up", DamageCurve = true,
            Grants = v => new Mod(Stat.AilmentBuildPct, v / 100f, false) { Form = Form.Native,
                Overs = new[] { Subject.Chill } } };

        /// <summary>
        /// Differs from D_ailment_duration only by Subject.Chill in Overs. StaffFrostOrbs is its
        /// one registration, at 7 to 13.
        /// </summary>
        private static readonly Implicits.Def D_chill_duration = new Implicits.Def {
            Id = "base-chill-duration", Text = "{0}% increased chill duration",
            Grants = v => new Mod(Stat.AilmentDurationPct, v / 100f, false) { Form = Form.Native,
                Overs = new[] { Subject.Chill } } };

        /// <summary>
        /// Grants MaxHealthPct for Subject.Construct. D_minion_life uses the same stat with
        /// Subject.Minion.
        /// </summary>
        private static readonly Implicits.Def D_construct_life = new Implicits.Def {
            Id = "base-construct-life", Text = "{0}% increased maximum health of constructs",
            Grants = v => new Mod(Stat.MaxHealthPct, v / 100f, false) { Form = Form.Native,
                Overs = new[] { Subject.Construct } } };

        /// <summary>
        /// CritChance is granted with Form.Inc. D_throw_crit grants the same stat and Form with
        /// Subject.Throwing added, and unlike the throw damage Def it does not set DamageCurve.
        /// </summary>
        private static readonly Implicits.Def D_crit_chance = new Implicits.Def {
            Id = "base-crit-chance", Text = "{0}% increased critical hit chance",
            Grants = v => new Mod(Stat.CritChance, v / 100f, false) { Form = Form.Inc, Overs = null } };

        /// <summary>
        /// Registered for several heavy weapons and two armour pieces at 16 to 27. Grants turns the
        /// roll into CritDamagePct from 0.16 to 0.27.
        /// </summary>
        private static readonly Implicits.Def D_crit_damage = new Implicits.Def {
            Id = "base-crit-damage", Text = "{0}% increased critical damage bonus",
            Grants = v => new Mod(Stat.CritDamagePct, v / 100f, false) { Form = Form.Native, Overs = null } };

        /// <summary>
        /// Curse effect is expressed through AilmentEffectPct with Subject.Curse. HelmetDNMage and
        /// KnifeVoid roll it at 8 to 12.
        /// </summary>
        private static readonly Implicits.Def D_curse_effect = new Implicits.Def {
            Id = "base-curse-effect", Text = "{0}% increased curse effect",
            Grants = v => new Mod(Stat.AilmentEffectPct, v / 100f, false) { Form = Form.Native,
                Overs = new[] { Subject.Curse } } };

        /// <summary>
        /// Negated like the other cost Defs. The leather chests roll it at 5 to 9, which gives
        /// -0.05 to -0.09 on CostPct for Subject.Dodge.
        /// </summary>
        private static readonly Implicits.Def D_dodge_cost = new Implicits.Def {
            Id = "base-dodge-cost", Text = "{0}% reduced stamina cost of dodging",
            Grants = v => new Mod(Stat.CostPct, -v / 100f, false) { Form = Form.Native, Overs = new[] { Subject.Dodge } } };

        /// <summary>
        /// Shared by a medium leg piece, a linen cape and a helmet, all at 8 to 13.
        /// </summary>
        private static readonly Implicits.Def D_dodge_speed = new Implicits.Def {
            Id = "base-dodge-speed", Text = "{0}% increased dodge speed",
            Grants = v => new Mod(Stat.DodgeSpeedPct, v / 100f, false) { Form = Form.Native, Overs = null } };

        /// <summary>
        /// Bow is the only user, at 7 to 11. Subject.Draw is the only entry in Overs.
        /// </summary>
        private static readonly Implicits.Def D_draw_cost = new Implicits.Def {
            Id = "base-draw-cost", Text = "{0}% reduced stamina cost of drawing",
            Grants = v => new Mod(Stat.CostPct, -v / 100f, false) { Form = Form.Native, Overs = new[] { Subject.Draw } } };

        /// <summary>
        /// DrawSpeedPct, no subject. Both hoods roll it at 9 to 13.
        /// </summary>
        private static readonly Implicits.Def D_draw_speed = new Implicits.Def {
            Id = "base-draw-speed", Text = "{0}% increased draw speed",
            Grants = v => new Mod(Stat.DrawSpeedPct, v / 100f, false) { Form = Form.Native, Overs = null } };

        /// <summary>
        /// EffectDurationPct is granted unconditionally to the mage leg pieces at 14 to 22.
        /// </summary>
        private static readonly Implicits.Def D_effect_duration = new Implicits.Def {
            Id = "base-effect-duration", Text = "{0}% increased effect duration",
            Grants = v => new Mod(Stat.EffectDurationPct, v / 100f, false) { Form = Form.Native, Overs = null } };

        /// <summary>
        /// EitrRegenPct with no gate. D_trinket_eitr grants the same stat only behind a
        /// trinket-activation gate.
        /// </summary>
        private static readonly Implicits.Def D_eitr_regen = new Implicits.Def {
            Id = "base-eitr-regen", Text = "{0}% increased eitr regeneration",
            Grants = v => new Mod(Stat.EitrRegenPct, v / 100f, false) { Form = Form.Native, Overs = null } };

        /// <summary>
        /// Text reads "+{0}%" and Form is Flat. The bounds 4 to 7 become 0.04 to 0.07 on
        /// ResistancePct over Subject.Elemental. Two shields and one trinket share this Def.
        /// </summary>
        private static readonly Implicits.Def D_elemental_res = new Implicits.Def {
            Id = "base-elemental-res", Text = "+{0}% to elemental resistances",
            Grants = v => new Mod(Stat.ResistancePct, v / 100f, false) { Form = Form.Flat,
                Overs = new[] { Subject.Elemental } } };

        /// <summary>
        /// The subject here is Subject.Bows, not Subject.Arrow. BowAshlands rolls 29 to 51, which
        /// gives 0.29 to 0.51 on AdditionalProjectileChance.
        /// </summary>
        private static readonly Implicits.Def D_extra_arrow = new Implicits.Def {
            Id = "base-extra-arrow", Text = "+{0}% surpassing chance to fire an additional arrow",
            Grants = v => new Mod(Stat.AdditionalProjectileChance, v / 100f, false) { Form = Form.Flat,
                Overs = new[] { Subject.Bows } } };

        /// <summary>
        /// RangePct with Form.Inc, limited to Subject.Falloff. One bow, one cape and one helmet use
        /// it at 7 to 14.
        /// </summary>
        private static readonly Implicits.Def D_falloff = new Implicits.Def {
            Id = "base-falloff", Text = "{0}% increased effective range",
            Grants = v => new Mod(Stat.RangePct, v / 100f, false) { Form = Form.Inc, Overs = new[] { Subject.Falloff } } };

        /// <summary>
        /// An AreaPct over Subject.Fire. StaffFireball is its only registration, at 7 to 13.
        /// </summary>
        private static readonly Implicits.Def D_fire_area = new Implicits.Def {
            Id = "base-fire-area", Text = "{0}% increased area of fire explosions",
            Grants = v => new Mod(Stat.AreaPct, v / 100f, false) { Form = Form.Native, Overs = new[] { Subject.Fire } } };

        /// <summary>
        /// Registered for nine bait prefabs, the rod and the fishing hat, all at the narrow 4 to 6,
        /// so every Mod lands between -0.04 and -0.06.
        /// </summary>
        private static readonly Implicits.Def D_fish_cost = new Implicits.Def {
            Id = "base-fish-cost", Text = "{0}% reduced stamina cost of fishing",
            Grants = v => new Mod(Stat.CostPct, -v / 100f, false) { Form = Form.Native, Overs = new[] { Subject.Fish } } };

        /// <summary>
        /// DurationPct is shared by the food, fortification, mead, minion and rested Defs. Only the
        /// Subject in Overs separates them, so retargeting the stat here would not move the others.
        /// </summary>
        private static readonly Implicits.Def D_food_duration = new Implicits.Def {
            Id = "base-food-duration", Text = "{0}% increased duration of food",
            Grants = v => new Mod(Stat.DurationPct, v / 100f, false) { Form = Form.Native, Overs = new[] { Subject.FoodEffect } } };

        /// <summary>
        /// Only CapeDeepNorth uses it, at 16 to 24. Subject.OfFortification is the only entry in
        /// Overs.
        /// </summary>
        private static readonly Implicits.Def D_fort_duration = new Implicits.Def {
            Id = "base-fort-duration", Text = "{0}% increased fortification duration",
            Grants = v => new Mod(Stat.DurationPct, v / 100f, false) { Form = Form.Native,
                Overs = new[] { Subject.OfFortification } } };

        /// <summary>
        /// Unlike D_fort_duration it grants its own FortEffectPct stat and has no subject.
        /// FlametalChest and HelmetLox roll it at 8 to 14.
        /// </summary>
        private static readonly Implicits.Def D_fort_effect = new Implicits.Def {
            Id = "base-fort-effect", Text = "{0}% increased fortification effect",
            Grants = v => new Mod(Stat.FortEffectPct, v / 100f, false) { Form = Form.Native, Overs = null } };

        /// <summary>
        /// An ungated HealthRegenPct. Two armour chests roll it at 11 to 16.
        /// </summary>
        private static readonly Implicits.Def D_health_regen = new Implicits.Def {
            Id = "base-health-regen", Text = "{0}% increased health regeneration",
            Grants = v => new Mod(Stat.HealthRegenPct, v / 100f, false) { Form = Form.Native, Overs = null } };

        /// <summary>
        /// Uses Subject.Tool like D_tool_cost but Form.Inc instead of Form.Native. GrapplingHook (6
        /// to 10) and Shovel (4 to 6) therefore produce CostPct Mods on the same subject that
        /// differ in Form and in size.
        /// </summary>
        private static readonly Implicits.Def D_hook_cost = new Implicits.Def {
            Id = "base-hook-cost", Text = "{0}% reduced stamina cost of the grappling hook",
            Grants = v => new Mod(Stat.CostPct, -v / 100f, false) { Form = Form.Inc, Overs = new[] { Subject.Tool } } };

        /// <summary>
        /// Bound to impaling ammunition and spears, plus AtgeirIron, at 14 to 18.
        /// </summary>
        private static readonly Implicits.Def D_impale_buildup = new Implicits.Def {
            Id = "base-impale-buildup", Text = "{0}% increased impale build-up", DamageCurve = true,
            Grants = v => new Mod(Stat.AilmentBuildPct, v / 100f, false) { Form = Form.Native,
                Overs = new[] { Subject.Impale } } };

        /// <summary>
        /// The two Fenring pieces roll JumpRangePct at 5 to 8, with no subject.
        /// </summary>
        private static readonly Implicits.Def D_jump_range = new Implicits.Def {
            Id = "base-jump-range", Text = "{0}% increased jump distance",
            Grants = v => new Mod(Stat.JumpRangePct, v / 100f, false) { Form = Form.Native, Overs = null } };

        /// <summary>
        /// A negated value with Form.Inc. A roll of 20 gives KnockbackTakenPct -0.20, while Text
        /// shows a reduction.
        /// </summary>
        private static readonly Implicits.Def D_knockback_res = new Implicits.Def {
            Id = "base-knockback-res", Text = "{0}% reduced knockback taken",
            Grants = v => new Mod(Stat.KnockbackTakenPct, -v / 100f, false) { Form = Form.Inc, Overs = null } };

        /// <summary>
        /// A Condition gate with 0f, like the airborne and low-health Defs. Overs is null, so the
        /// CostPct Mod carries only the Encumbered gate and no subject. BeltStrength rolls it at 8
        /// to 14.
        /// </summary>
        private static readonly Implicits.Def D_laden_cost = new Implicits.Def {
            Id = "base-laden-cost", Text = "{0}% reduced stamina costs while encumbered",
            Grants = v => new Mod(Stat.CostPct, -v / 100f, false) { Form = Form.Native, Overs = null,
                Gates = new[] { new Gate(Condition.Encumbered, 0f) } } };

        /// <summary>
        /// TorchLightPct with Form.Inc. Torches, a lantern and HelmetDverger share the bounds 9 to
        /// 15.
        /// </summary>
        private static readonly Implicits.Def D_light_radius = new Implicits.Def {
            Id = "base-light-radius", Text = "{0}% increased light radius",
            Grants = v => new Mod(Stat.TorchLightPct, v / 100f, false) { Form = Form.Inc, Overs = null } };

        /// <summary>
        /// HelmetCarapace is the only user, at 16 to 24. Subject.LinkedAlly is the only entry in
        /// Overs.
        /// </summary>
        private static readonly Implicits.Def D_link_area = new Implicits.Def {
            Id = "base-link-area", Text = "{0}% increased area of links",
            Grants = v => new Mod(Stat.AreaPct, v / 100f, false) { Form = Form.Native, Overs = new[] { Subject.LinkedAlly } } };

        /// <summary>
        /// Grants the same MoveSpeedPct as D_move_speed, but behind Condition.LowHealth. Its
        /// bounds, 5 to 8, are higher than the ungated Def's 3 to 4.
        /// </summary>
        private static readonly Implicits.Def D_lowlife_speed = new Implicits.Def {
            Id = "base-lowlife-speed", Text = "{0}% increased movement speed on low health",
            Grants = v => new Mod(Stat.MoveSpeedPct, v / 100f, false) { Form = Form.Native, Overs = null,
                Gates = new[] { new Gate(Condition.LowHealth, 0f) } } };

        /// <summary>
        /// All four tankards roll 14 to 22 on DurationPct for Subject.ConsumedMead.
        /// </summary>
        private static readonly Implicits.Def D_mead_duration = new Implicits.Def {
            Id = "base-mead-duration", Text = "{0}% increased duration of drunk meads",
            Grants = v => new Mod(Stat.DurationPct, v / 100f, false) { Form = Form.Native, Overs = new[] { Subject.ConsumedMead } } };

        /// <summary>
        /// PickaxeAntler is its only registration, at 4 to 6, which gives -0.04 to -0.06.
        /// </summary>
        private static readonly Implicits.Def D_mine_cost = new Implicits.Def {
            Id = "base-mine-cost", Text = "{0}% reduced stamina cost of mining",
            Grants = v => new Mod(Stat.CostPct, -v / 100f, false) { Form = Form.Native, Overs = new[] { Subject.Mine } } };

        /// <summary>
        /// DamagePct with Subject.VsOre. Unlike the other damage Defs it does not set DamageCurve.
        /// </summary>
        private static readonly Implicits.Def D_mine_damage = new Implicits.Def {
            Id = "base-mine-damage", Text = "{0}% increased damage to ore",
            Grants = v => new Mod(Stat.DamagePct, v / 100f, false) { Form = Form.Native, Overs = new[] { Subject.VsOre } } };

        /// <summary>
        /// Mining speed is granted through AttackSpeedPct with Subject.Mine, not through a stat of
        /// its own.
        /// </summary>
        private static readonly Implicits.Def D_mine_speed = new Implicits.Def {
            Id = "base-mine-speed", Text = "{0}% increased mining speed",
            Grants = v => new Mod(Stat.AttackSpeedPct, v / 100f, false) { Form = Form.Native, Overs = new[] { Subject.Mine } } };

        /// <summary>
        /// The minion duration, life and damage Defs all use Subject.Minion and differ in the stat
        /// they grant.
        /// </summary>
        private static readonly Implicits.Def D_minion_duration = new Implicits.Def {
            Id = "base-minion-duration", Text = "{0}% increased minion duration",
            Grants = v => new Mod(Stat.DurationPct, v / 100f, false) { Form = Form.Native, Overs = new[] { Subject.Minion } } };

        /// <summary>
        /// MaxHealthPct with Subject.Minion. StaffSkeleton rolls it at 7 to 13.
        /// </summary>
        private static readonly Implicits.Def D_minion_life = new Implicits.Def {
            Id = "base-minion-life", Text = "{0}% increased minion maximum health",
            Grants = v => new Mod(Stat.MaxHealthPct, v / 100f, false) { Form = Form.Native, Overs = new[] { Subject.Minion } } };

        /// <summary>
        /// Grants DamagePct for Subject.Minion with DamageCurve set. StaffSpiritCaller rolls it at
        /// only 3 to 5, which gives 0.03 to 0.05.
        /// </summary>
        private static readonly Implicits.Def D_minion_spirit = new Implicits.Def {
            Id = "base-minion-spirit", Text = "{0}% increased minion damage", DamageCurve = true,
            Grants = v => new Mod(Stat.DamagePct, v / 100f, false) { Form = Form.Native, Overs = new[] { Subject.Minion } } };

        /// <summary>
        /// The narrowest bounds in the table, 3 and 4, so a Mod from this Def is either 0.03 or
        /// 0.04 when the roll stays within them.
        /// </summary>
        private static readonly Implicits.Def D_move_speed = new Implicits.Def {
            Id = "base-move-speed", Text = "{0}% increased movement speed",
            Grants = v => new Mod(Stat.MoveSpeedPct, v / 100f, false) { Form = Form.Native, Overs = null } };

        /// <summary>
        /// Shields at 11 to 19. It has no gate, unlike D_parry_stamina.
        /// </summary>
        private static readonly Implicits.Def D_parry_bonus = new Implicits.Def {
            Id = "base-parry-bonus", Text = "{0}% increased parry bonus",
            Grants = v => new Mod(Stat.ParryBonusPct, v / 100f, false) { Form = Form.Native, Overs = null } };

        /// <summary>
        /// Identical to D_block_stamina except for Trigger.Parry. Both bucklers that use it roll 16
        /// to 24.
        /// </summary>
        private static readonly Implicits.Def D_parry_stamina = new Implicits.Def {
            Id = "base-parry-stamina", Text = "{0}% increased stamina regeneration if you parried recently",
            Grants = v => new Mod(Stat.StaminaRegenPct, v / 100f, false) { Form = Form.Native, Overs = null,
                Gates = new[] { Gate.On(Trigger.Parry, 3f, Subject.None) } } };

        /// <summary>
        /// Shared by HelmetLeather, Lantern and Sparkler at 10 to 19.
        /// </summary>
        private static readonly Implicits.Def D_pickup = new Implicits.Def {
            Id = "base-pickup", Text = "{0}% increased item pickup range",
            Grants = v => new Mod(Stat.PickupRangePct, v / 100f, false) { Form = Form.Native, Overs = null } };

        /// <summary>
        /// Immobilize is the subject. AtgeirGold and SpearChitin roll it at 14 to 18.
        /// </summary>
        private static readonly Implicits.Def D_pin_buildup = new Implicits.Def {
            Id = "base-pin-buildup", Text = "{0}% increased immobilize build-up", DamageCurve = true,
            Grants = v => new Mod(Stat.AilmentBuildPct, v / 100f, false) { Form = Form.Native,
                Overs = new[] { Subject.Immobilize } } };

        /// <summary>
        /// Bound to the Nature, Root and poison-themed variants throughout, always at 14 to 18.
        /// </summary>
        private static readonly Implicits.Def D_poison_buildup = new Implicits.Def {
            Id = "base-poison-buildup", Text = "{0}% increased poison chance", DamageCurve = true,
            Grants = v => new Mod(Stat.AilmentBuildPct, v / 100f, false) { Form = Form.Native,
                Overs = new[] { Subject.Poisoning } } };

        /// <summary>
        /// Only the bombs use it, at 11 to 19, with Subject.Projectile as the narrowing subject.
        /// </summary>
        private static readonly Implicits.Def D_projectile_area = new Implicits.Def {
            Id = "base-projectile-area", Text = "{0}% increased area of projectiles",
            Grants = v => new Mod(Stat.AreaPct, v / 100f, false) { Form = Form.Native, Overs = new[] { Subject.Projectile } } };

        /// <summary>
        /// The same Def is registered at 8 to 14 on armour, arrows and bolts, and at 9 to 14 on two
        /// staffs. The lowest possible Mod value therefore depends on which item holds it.
        /// </summary>
        private static readonly Implicits.Def D_projectile_speed = new Implicits.Def {
            Id = "base-projectile-speed", Text = "{0}% increased projectile speed",
            Grants = v => new Mod(Stat.ProjectileSpeedPct, v / 100f, false) { Form = Form.Native, Overs = null } };

        /// <summary>
        /// RageEffectPct with Form.Inc. BerserkerChest and AxeBerzerkr roll it at 8 to 14.
        /// </summary>
        private static readonly Implicits.Def D_rage_effect = new Implicits.Def {
            Id = "base-rage-effect", Text = "{0}% increased rage effect",
            Grants = v => new Mod(Stat.RageEffectPct, v / 100f, false) { Form = Form.Inc, Overs = null } };

        /// <summary>
        /// Scythe is its only registration, at 5 to 8.
        /// </summary>
        private static readonly Implicits.Def D_reap_area = new Implicits.Def {
            Id = "base-reap-area", Text = "{0}% increased reaping area",
            Grants = v => new Mod(Stat.AreaPct, v / 100f, false) { Form = Form.Native, Overs = new[] { Subject.Reap } } };

        /// <summary>
        /// CrossbowArbalest rolls ReloadSpeedPct at 9 to 16.
        /// </summary>
        private static readonly Implicits.Def D_reload_speed = new Implicits.Def {
            Id = "base-reload-speed", Text = "{0}% increased reload speed",
            Grants = v => new Mod(Stat.ReloadSpeedPct, v / 100f, false) { Form = Form.Native, Overs = null } };

        /// <summary>
        /// This one Def object is registered for dozens of clothing and hat prefabs, all at 14 to
        /// 22. An edit to its Grants or Text changes every one of them at once.
        /// </summary>
        private static readonly Implicits.Def D_rested_duration = new Implicits.Def {
            Id = "base-rested-duration", Text = "{0}% increased Rested duration",
            Grants = v => new Mod(Stat.DurationPct, v / 100f, false) { Form = Form.Native,
                Overs = new[] { Subject.RestedBonus } } };

        /// <summary>
        /// Two capes and a sweat band roll it at 8 to 14, negated like the other cost Defs.
        /// </summary>
        private static readonly Implicits.Def D_run_cost = new Implicits.Def {
            Id = "base-run-cost", Text = "{0}% reduced stamina cost of running",
            Grants = v => new Mod(Stat.CostPct, -v / 100f, false) { Form = Form.Native, Overs = new[] { Subject.Run } } };

        /// <summary>
        /// Negated even though Text says "faster". A roll of 11 to 16 becomes ShieldDelayPct -0.11
        /// to -0.16, the same sign handling as the reduced-cost Defs.
        /// </summary>
        private static readonly Implicits.Def D_shield_delay = new Implicits.Def {
            Id = "base-shield-delay", Text = "{0}% faster start of rune shield recharge",
            Grants = v => new Mod(Stat.ShieldDelayPct, -v / 100f, false) { Form = Form.Native, Overs = null } };

        /// <summary>
        /// The positive recharge-rate counterpart to D_shield_delay. CarapaceChest rolls it at 11
        /// to 16.
        /// </summary>
        private static readonly Implicits.Def D_shield_regen = new Implicits.Def {
            Id = "base-shield-regen", Text = "{0}% increased rune shield recharge rate",
            Grants = v => new Mod(Stat.ShieldRegenPct, v / 100f, false) { Form = Form.Native, Overs = null } };

        /// <summary>
        /// Every _BloodLightning and Lightning variant uses it at 14 to 18. StaffLightning and
        /// StaffThunderBlood use it at only 3 to 5.
        /// </summary>
        private static readonly Implicits.Def D_shock_buildup = new Implicits.Def {
            Id = "base-shock-buildup", Text = "{0}% increased shock chance", DamageCurve = true,
            Grants = v => new Mod(Stat.AilmentBuildPct, v / 100f, false) { Form = Form.Native,
                Overs = new[] { Subject.Shock } } };

        /// <summary>
        /// Three sledges share 8 to 14 on AreaPct with Subject.Slam.
        /// </summary>
        private static readonly Implicits.Def D_slam_area = new Implicits.Def {
            Id = "base-slam-area", Text = "{0}% increased area of slams",
            Grants = v => new Mod(Stat.AreaPct, v / 100f, false) { Form = Form.Native, Overs = new[] { Subject.Slam } } };

        /// <summary>
        /// Subject.Staggering appears here on its own and in D_bolt_stagger together with
        /// Subject.Bolt.
        /// </summary>
        private static readonly Implicits.Def D_stagger_buildup = new Implicits.Def {
            Id = "base-stagger-buildup", Text = "{0}% increased stagger build-up", DamageCurve = true,
            Grants = v => new Mod(Stat.AilmentBuildPct, v / 100f, false) { Form = Form.Native,
                Overs = new[] { Subject.Staggering } } };

        /// <summary>
        /// A positive StaggerResistPct, unlike the negated knockback Def. Two leg pieces and two
        /// shields roll it at 11 to 19.
        /// </summary>
        private static readonly Implicits.Def D_stagger_res = new Implicits.Def {
            Id = "base-stagger-res", Text = "{0}% increased stagger resistance",
            Grants = v => new Mod(Stat.StaggerResistPct, v / 100f, false) { Form = Form.Native, Overs = null } };

        /// <summary>
        /// Ungated StaminaRegenPct. Four leg pieces roll it at 8 to 14, and the trinket Def grants
        /// the same stat behind a gate.
        /// </summary>
        private static readonly Implicits.Def D_stamina_regen = new Implicits.Def {
            Id = "base-stamina-regen", Text = "{0}% increased stamina regeneration",
            Grants = v => new Mod(Stat.StaminaRegenPct, v / 100f, false) { Form = Form.Native, Overs = null } };

        /// <summary>
        /// A Flat Form with "+{0}%" Text. Bounds 3 to 5 become SteadfastReductionPct values from
        /// 0.03 to 0.05.
        /// </summary>
        private static readonly Implicits.Def D_steadfast = new Implicits.Def {
            Id = "base-steadfast", Text = "+{0}% endurance",
            Grants = v => new Mod(Stat.SteadfastReductionPct, v / 100f, false) { Form = Form.Flat, Overs = null } };

        /// <summary>
        /// Swimming speed is MoveSpeedPct with Subject.Swim and Form.Inc. TrinketChitinSwim rolls
        /// it at 5 to 11.
        /// </summary>
        private static readonly Implicits.Def D_swim_speed = new Implicits.Def {
            Id = "base-swim-speed", Text = "{0}% increased swimming speed",
            Grants = v => new Mod(Stat.MoveSpeedPct, v / 100f, false) { Form = Form.Inc, Overs = new[] { Subject.Swim } } };

        /// <summary>
        /// Thorns with Form.Inc and no subject. The root helmets and two shields roll it at 16 to
        /// 24.
        /// </summary>
        private static readonly Implicits.Def D_thorns = new Implicits.Def {
            Id = "base-thorns", Text = "{0}% increased thorns",
            Grants = v => new Mod(Stat.Thorns, v / 100f, false) { Form = Form.Inc, Overs = null } };

        /// <summary>
        /// SpearCarapace is its only registration, at 16 to 23.
        /// </summary>
        private static readonly Implicits.Def D_throw_crit = new Implicits.Def {
            Id = "base-throw-crit", Text = "{0}% increased critical hit chance with throws",
            Grants = v => new Mod(Stat.CritChance, v / 100f, false) { Form = Form.Inc, Overs = new[] { Subject.Throwing } } };

        /// <summary>
        /// SpearSplitner and SpearWood roll DamagePct for Subject.Throwing at 16 to 28, with
        /// DamageCurve set.
        /// </summary>
        private static readonly Implicits.Def D_throw_damage = new Implicits.Def {
            Id = "base-throw-damage", Text = "{0}% increased damage with throws", DamageCurve = true,
            Grants = v => new Mod(Stat.DamagePct, v / 100f, false) { Form = Form.Native, Overs = new[] { Subject.Throwing } } };

        /// <summary>
        /// Form.Inc on CostPct with Subject.Till. Cultivator and Hoe roll it at 6 to 10.
        /// </summary>
        private static readonly Implicits.Def D_till_cost = new Implicits.Def {
            Id = "base-till-cost", Text = "{0}% reduced stamina cost of cultivating",
            Grants = v => new Mod(Stat.CostPct, -v / 100f, false) { Form = Form.Inc, Overs = new[] { Subject.Till } } };

        /// <summary>
        /// Form.Native on Subject.Tool. Shovel rolls it at 4 to 6.
        /// </summary>
        private static readonly Implicits.Def D_tool_cost = new Implicits.Def {
            Id = "base-tool-cost", Text = "{0}% reduced stamina cost of tools",
            Grants = v => new Mod(Stat.CostPct, -v / 100f, false) { Form = Form.Native, Overs = new[] { Subject.Tool } } };

        /// <summary>
        /// The three trinket Defs share the same TrinketActivation gate and differ only in the
        /// regeneration stat they grant, so a trinket's Mod depends on which of them its prefab is
        /// registered with.
        /// </summary>
        private static readonly Implicits.Def D_trinket_eitr = new Implicits.Def {
            Id = "base-trinket-eitr", Text = "{0}% increased eitr regeneration after activating a trinket recently",
            Grants = v => new Mod(Stat.EitrRegenPct, v / 100f, false) { Form = Form.Native, Overs = null,
                Gates = new[] { Gate.On(Trigger.TrinketActivation, 3f, Subject.None) } } };

        /// <summary>
        /// Registered for the four Health trinkets at 16 to 24.
        /// </summary>
        private static readonly Implicits.Def D_trinket_health = new Implicits.Def {
            Id = "base-trinket-health", Text = "{0}% increased health regeneration after activating a trinket recently",
            Grants = v => new Mod(Stat.HealthRegenPct, v / 100f, false) { Form = Form.Native, Overs = null,
                Gates = new[] { Gate.On(Trigger.TrinketActivation, 3f, Subject.None) } } };

        /// <summary>
        /// Registered for five trinkets at 16 to 24, including TrinketFlametalStaminaHealth.
        /// </summary>
        private static readonly Implicits.Def D_trinket_stamina = new Implicits.Def {
            Id = "base-trinket-stamina", Text = "{0}% increased stamina regeneration after activating a trinket recently",
            Grants = v => new Mod(Stat.StaminaRegenPct, v / 100f, false) { Form = Form.Native, Overs = null,
                Gates = new[] { Gate.On(Trigger.TrinketActivation, 3f, Subject.None) } } };

        /// <summary>
        /// Form.Inc, while D_vs_staggered uses Form.Native for the same DamagePct. Only the Form
        /// and the VsBleeding subject set this one apart.
        /// </summary>
        private static readonly Implicits.Def D_vs_bleeding = new Implicits.Def {
            Id = "base-vs-bleeding", Text = "{0}% increased damage against bleeding enemies", DamageCurve = true,
            Grants = v => new Mod(Stat.DamagePct, v / 100f, false) { Form = Form.Inc, Overs = new[] { Subject.VsBleeding } } };

        /// <summary>
        /// Used only by BattleaxeBlackmetal, at 16 to 28.
        /// </summary>
        private static readonly Implicits.Def D_vs_broken = new Implicits.Def {
            Id = "base-vs-broken", Text = "{0}% increased damage against enemies with broken armour", DamageCurve = true,
            Grants = v => new Mod(Stat.DamagePct, v / 100f, false) { Form = Form.Inc, Overs = new[] { Subject.VsArmourBroken } } };

        /// <summary>
        /// Shared by ArrowSilver, KnifeSilver and SwordSilver at 16 to 28.
        /// </summary>
        private static readonly Implicits.Def D_vs_rare = new Implicits.Def {
            Id = "base-vs-rare", Text = "{0}% increased damage against rare or unique enemies", DamageCurve = true,
            Grants = v => new Mod(Stat.DamagePct, v / 100f, false) { Form = Form.Inc, Overs = new[] { Subject.VsRareOrUnique } } };

        /// <summary>
        /// Club and BattleaxeSkullSplittur roll it at 16 to 28, with Form.Native.
        /// </summary>
        private static readonly Implicits.Def D_vs_staggered = new Implicits.Def {
            Id = "base-vs-staggered", Text = "{0}% increased damage against staggered enemies", DamageCurve = true,
            Grants = v => new Mod(Stat.DamagePct, v / 100f, false) { Form = Form.Native, Overs = new[] { Subject.VsStaggered } } };

        /// <summary>
        /// Runs once per application domain, on first access to any static member, after every
        /// field initializer above. If a Register call throws, the type initialization fails, the
        /// calls after it never run, and every later access to BaseImplicits throws
        /// TypeInitializationException again.
        /// </summary>
        static BaseImplicits()
        {
            // Each call passes a prefab name, one Def and two bounds, lower first. For example, a
            // roll of 16 for ArmorAshlandsMediumChest would pass through Grants to AilmentBuildPct
            // 0.16 over Subject.Ailment.
            Implicits.Register("ArmorAshlandsMediumChest", D_ailment_buildup, 14, 18);
            // The narrow 3 to 4 bounds of D_move_speed recur on ArmorTrollLeatherLegs.
            Implicits.Register("ArmorAshlandsMediumlegs", D_move_speed, 3, 4);
            Implicits.Register("ArmorBerserkerChest", D_rage_effect, 8, 14);
            Implicits.Register("ArmorBerserkerLegs", D_stamina_regen, 8, 14);
            Implicits.Register("ArmorBerserkerUndeadChest", D_crit_damage, 16, 27);
            Implicits.Register("ArmorBerserkerUndeadLegs", D_lowlife_speed, 5, 8);
            // Four chests, a leg piece and a cape all bind D_steadfast at 3 to 5, so they share
            // the same Def instance and bounds.
            Implicits.Register("ArmorBronzeChest", D_steadfast, 3, 5);
            Implicits.Register("ArmorBronzeLegs", D_stamina_regen, 8, 14);
            Implicits.Register("ArmorCarapaceChest", D_shield_regen, 11, 16);
            Implicits.Register("ArmorCarapaceLegs", D_steadfast, 3, 5);
            Implicits.Register("ArmorDeepNorthHeavyChest", D_steadfast, 3, 5);
            Implicits.Register("ArmorDeepNorthHeavylegs", D_knockback_res, 16, 24);
            Implicits.Register("ArmorDeepNorthMageChest", D_eitr_regen, 16, 24);
            Implicits.Register("ArmorDeepNorthMagelegs", D_effect_duration, 14, 22);
            Implicits.Register("ArmorDeepNorthMediumChest", D_projectile_speed, 8, 14);
            Implicits.Register("ArmorDeepNorthMediumlegs", D_dodge_speed, 8, 13);
            // The names are in ordinal order, so ArmorDress10 sorts before ArmorDress2. All ten
            // dresses bind the same Def object with identical bounds.
            Implicits.Register("ArmorDress1", D_rested_duration, 14, 22);
            Implicits.Register("ArmorDress10", D_rested_duration, 14, 22);
            Implicits.Register("ArmorDress2", D_rested_duration, 14, 22);
            Implicits.Register("ArmorDress3", D_rested_duration, 14, 22);
            Implicits.Register("ArmorDress4", D_rested_duration, 14, 22);
            Implicits.Register("ArmorDress5", D_rested_duration, 14, 22);
            Implicits.Register("ArmorDress6", D_rested_duration, 14, 22);
            Implicits.Register("ArmorDress7", D_rested_duration, 14, 22);
            Implicits.Register("ArmorDress8", D_rested_duration, 14, 22);
            Implicits.Register("ArmorDress9", D_rested_duration, 14, 22);
            Implicits.Register("ArmorFenringChest", D_jump_range, 5, 8);
            Implicits.Register("ArmorFenringLegs", D_jump_range, 5, 8);
            Implicits.Register("ArmorFlametalChest", D_fort_effect, 8, 14);
            Implicits.Register("ArmorFlametalLegs", D_knockback_res, 16, 24);
            Implicits.Register("ArmorHarvester1", D_rested_duration, 14, 22);
            Implicits.Register("ArmorHarvester2", D_rested_duration, 14, 22);
            Implicits.Register("ArmorIronChest", D_steadfast, 3, 5);
            Implicits.Register("ArmorIronLegs", D_stagger_res, 11, 19);
            Implicits.Register("ArmorLeatherChest", D_dodge_cost, 5, 9);
            Implicits.Register("ArmorLeatherLegs", D_stamina_regen, 8, 14);
            Implicits.Register("ArmorLoxChest", D_steadfast, 3, 5);
            Implicits.Register("ArmorLoxLegs", D_knockback_res, 16, 24);
            // Each _Ashlands mage piece repeats its base piece's Def and bounds exactly.
            Implicits.Register("ArmorMageChest", D_shield_delay, 11, 16);
            Implicits.Register("ArmorMageChest_Ashlands", D_shield_delay, 11, 16);
            Implicits.Register("ArmorMageLegs", D_effect_duration, 14, 22);
            Implicits.Register("ArmorMageLegs_Ashlands", D_effect_duration, 14, 22);
            Implicits.Register("ArmorPaddedCuirass", D_steadfast, 3, 5);
            Implicits.Register("ArmorPaddedGreaves", D_stamina_regen, 8, 14);
            Implicits.Register("ArmorRagsChest", D_health_regen, 11, 16);
            Implicits.Register("ArmorRagsLegs", D_stamina_regen, 8, 14);
            Implicits.Register("ArmorRootChest", D_poison_buildup, 14, 18);
            Implicits.Register("ArmorRootLegs", D_ailment_duration, 8, 14);
            Implicits.Register("ArmorTrollLeatherChest", D_dodge_cost, 5, 9);
            Implicits.Register("ArmorTrollLeatherLegs", D_move_speed, 3, 4);
            Implicits.Register("ArmorTunic1", D_rested_duration, 14, 22);
            Implicits.Register("ArmorTunic10", D_rested_duration, 14, 22);
            Implicits.Register("ArmorTunic2", D_rested_duration, 14, 22);
            Implicits.Register("ArmorTunic3", D_rested_duration, 14, 22);
            Implicits.Register("ArmorTunic4", D_rested_duration, 14, 22);
            Implicits.Register("ArmorTunic5", D_rested_duration, 14, 22);
            Implicits.Register("ArmorTunic6", D_rested_duration, 14, 22);
            Implicits.Register("ArmorTunic7", D_rested_duration, 14, 22);
            Implicits.Register("ArmorTunic8", D_rested_duration, 14, 22);
            Implicits.Register("ArmorTunic9", D_rested_duration, 14, 22);
            Implicits.Register("ArmorWolfChest", D_health_regen, 11, 16);
            Implicits.Register("ArmorWolfLegs", D_stagger_res, 11, 19);
            // Every arrow except Needle, Silver and Wood takes a build-up Def at 14 to 18, chosen
            // to match the arrow's element or damage.
            Implicits.Register("ArrowBloodGold", D_impale_buildup, 14, 18);
            Implicits.Register("ArrowBronze", D_bleed_buildup, 14, 18);
            Implicits.Register("ArrowCarapace", D_break_buildup, 14, 18);
            Implicits.Register("ArrowCharred", D_break_buildup, 14, 18);
            Implicits.Register("ArrowFire", D_burning_buildup, 14, 18);
            Implicits.Register("ArrowFlint", D_stagger_buildup, 14, 18);
            Implicits.Register("ArrowFrost", D_chill_buildup, 14, 18);
            Implicits.Register("ArrowIron", D_stagger_buildup, 14, 18);
            // ArrowNeedle takes D_crit_chance at 16 to 23, the same bounds as the knives and
            // swords that use it.
            Implicits.Register("ArrowNeedle", D_crit_chance, 16, 23);
            Implicits.Register("ArrowObsidian", D_bleed_buildup, 14, 18);
            Implicits.Register("ArrowPoison", D_poison_buildup, 14, 18);
            Implicits.Register("ArrowSilver", D_vs_rare, 16, 28);
            Implicits.Register("ArrowWood", D_projectile_speed, 8, 14);
            // Wooden and blackmetal atgeirs bind D_attack_area at 8 to 14, while the other atgeirs
            // take build-up Defs.
            Implicits.Register("AtgeirBlackmetal", D_attack_area, 8, 14);
            Implicits.Register("AtgeirBronze", D_stagger_buildup, 14, 18);
            Implicits.Register("AtgeirGold", D_pin_buildup, 14, 18);
            // Across every weapon family in this table, a _BloodLightning suffix pairs with
            // D_shock_buildup and a _FrostFire suffix pairs with D_chill_buildup, always at 14 to
            // 18.
            Implicits.Register("AtgeirGold_BloodLightning", D_shock_buildup, 14, 18);
            Implicits.Register("AtgeirGold_FrostFire", D_chill_buildup, 14, 18);
            Implicits.Register("AtgeirHimminAfl", D_shock_buildup, 14, 18);
            Implicits.Register("AtgeirIron", D_impale_buildup, 14, 18);
            Implicits.Register("AtgeirWood", D_attack_area, 8, 14);
            // The Blood, Lightning and Nature variants of AxeBerzerkr map to bleed, shock and
            // poison build-up. MaceEldner, CrossbowRipper, SpearSplitner, SwordNiedhogg and
            // THSwordSlayer repeat this mapping.
            Implicits.Register("AxeBerzerkr", D_rage_effect, 8, 14);
            Implicits.Register("AxeBerzerkrBlood", D_bleed_buildup, 14, 18);
            Implicits.Register("AxeBerzerkrLightning", D_shock_buildup, 14, 18);
            Implicits.Register("AxeBerzerkrNature", D_poison_buildup, 14, 18);
            Implicits.Register("AxeBlackMetal", D_vs_bleeding, 16, 28);
            Implicits.Register("AxeBronze", D_break_buildup, 14, 18);
            Implicits.Register("AxeEarly", D_bleed_buildup, 14, 18);
            Implicits.Register("AxeFlint", D_bleed_buildup, 14, 18);
            Implicits.Register("AxeGold", D_bleed_buildup, 14, 18);
            Implicits.Register("AxeGold_BloodLightning", D_shock_buildup, 14, 18);
            Implicits.Register("AxeGold_FrostFire", D_chill_buildup, 14, 18);
            Implicits.Register("AxeIron", D_crit_damage, 16, 27);
            Implicits.Register("AxeJotunBane", D_poison_buildup, 14, 18);
            Implicits.Register("AxeStone", D_stagger_buildup, 14, 18);
            // A roll of 8 to 14 for AxeWood yields CostPct -0.08 to -0.14 on Subject.Attack.
            Implicits.Register("AxeWood", D_attack_cost, 8, 14);
            Implicits.Register("Battleaxe", D_bleed_buildup, 14, 18);
            Implicits.Register("BattleaxeBlackmetal", D_vs_broken, 16, 28);
            Implicits.Register("BattleaxeCrystal", D_chill_buildup, 14, 18);
            Implicits.Register("BattleaxeGold", D_break_buildup, 14, 18);
            Implicits.Register("BattleaxeGold_BloodLightning", D_shock_buildup, 14, 18);
            Implicits.Register("BattleaxeGold_FrostFire", D_chill_buildup, 14, 18);
            Implicits.Register("BattleaxeSkullSplittur", D_vs_staggered, 16, 28);
            Implicits.Register("BattleaxeWood", D_break_buildup, 14, 18);
            // BeltStrength is the only prefab bound to the Encumbered-gated Def.
            Implicits.Register("BeltStrength", D_laden_cost, 8, 14);
            // Blackmetal and charred bolts take the two-subject break Def, while carapace and iron
            // bolts take the two-subject stagger Def.
            Implicits.Register("BoltBlackmetal", D_bolt_break, 14, 18);
            Implicits.Register("BoltBloodGold", D_impale_buildup, 14, 18);
            Implicits.Register("BoltBone", D_projectile_speed, 8, 14);
            Implicits.Register("BoltCarapace", D_bolt_stagger, 14, 18);
            Implicits.Register("BoltCharred", D_bolt_break, 14, 18);
            Implicits.Register("BoltIron", D_bolt_stagger, 14, 18);
            // The bombs mix ailment build-up, projectile area and ailment duration, each at its
            // Def's usual bounds.
            Implicits.Register("BombBile", D_poison_buildup, 14, 18);
            Implicits.Register("BombDynamite", D_projectile_area, 11, 19);
            Implicits.Register("BombLava", D_burning_buildup, 14, 18);
            Implicits.Register("BombOoze", D_projectile_area, 11, 19);
            Implicits.Register("BombSmoke", D_ailment_duration, 8, 14);
            // The bows spread over draw cost, accuracy, falloff, chain, pierce and extra arrow.
            // Their bounds vary far more than those of the melee weapons.
            Implicits.Register("Bow", D_draw_cost, 7, 11);
            // The 29 to 51 bounds give D_extra_arrow a Mod of 0.29 to 0.51 on
            // AdditionalProjectileChance.
            Implicits.Register("BowAshlands", D_extra_arrow, 29, 51);
            Implicits.Register("BowAshlandsBlood", D_bleed_buildup, 14, 18);
            Implicits.Register("BowAshlandsRoot", D_poison_buildup, 14, 18);
            Implicits.Register("BowAshlandsStorm", D_shock_buildup, 14, 18);
            Implicits.Register("BowDraugrFang", D_poison_buildup, 14, 18);
            Implicits.Register("BowFineWood", D_accuracy, 7, 14);
            Implicits.Register("BowGold", D_falloff, 7, 14);
            Implicits.Register("BowGold_BloodLightning", D_shock_buildup, 14, 18);
            Implicits.Register("BowGold_FrostFire", D_chill_buildup, 14, 18);
            Implicits.Register("BowHuntsman", D_arrow_chain, 29, 43);
            Implicits.Register("BowSpineSnap", D_arrow_pierce, 36, 51);
            // The capes each take a different utility Def. CapeAsh is the only prefab bound to the
            // WasIgnited gate.
            Implicits.Register("CapeAsh", D_burning_regen, 16, 24);
            Implicits.Register("CapeAsksvin", D_run_cost, 8, 14);
            Implicits.Register("CapeDeepNorth", D_fort_duration, 16, 24);
            Implicits.Register("CapeDeepNorthMage", D_aura_area, 11, 19);
            Implicits.Register("CapeDeerHide", D_run_cost, 8, 14);
            // CapeFeather is the only prefab bound to the Airborne-gated projectile speed Def.
            Implicits.Register("CapeFeather", D_air_projectile_speed, 14, 22);
            Implicits.Register("CapeLinen", D_dodge_speed, 8, 13);
            Implicits.Register("CapeLox", D_steadfast, 3, 5);
            Implicits.Register("CapeOdin", D_rested_duration, 14, 22);
            Implicits.Register("CapeTrollHide", D_falloff, 7, 14);
            Implicits.Register("CapeWolf", D_knockback_res, 16, 24);
            Implicits.Register("Club", D_vs_staggered, 16, 28);
            Implicits.Register("CrossbowArbalest", D_reload_speed, 9, 16);
            Implicits.Register("CrossbowGold", D_bolt_stagger, 14, 18);
            Implicits.Register("CrossbowGold_BloodLightning", D_shock_buildup, 14, 18);
            Implicits.Register("CrossbowGold_FrostFire", D_chill_buildup, 14, 18);
            Implicits.Register("CrossbowRipper", D_bolt_pierce, 36, 51);
            Implicits.Register("CrossbowRipperBlood", D_bleed_buildup, 14, 18);
            Implicits.Register("CrossbowRipperLightning", D_shock_buildup, 14, 18);
            Implicits.Register("CrossbowRipperNature", D_poison_buildup, 14, 18);
            // Cultivator and Hoe share D_till_cost at 6 to 10.
            Implicits.Register("Cultivator", D_till_cost, 6, 10);
            Implicits.Register("Feaster", D_food_duration, 5, 7);
            // All fishing bait variants repeat D_fish_cost at 4 to 6 and share one Def object with
            // FishingRod and HelmetFishingHat.
            Implicits.Register("FishingBait", D_fish_cost, 4, 6);
            Implicits.Register("FishingBaitAshlands", D_fish_cost, 4, 6);
            Implicits.Register("FishingBaitCave", D_fish_cost, 4, 6);
            Implicits.Register("FishingBaitDeepNorth", D_fish_cost, 4, 6);
            Implicits.Register("FishingBaitForest", D_fish_cost, 4, 6);
            Implicits.Register("FishingBaitMistlands", D_fish_cost, 4, 6);
            Implicits.Register("FishingBaitOcean", D_fish_cost, 4, 6);
            Implicits.Register("FishingBaitPlains", D_fish_cost, 4, 6);
            Implicits.Register("FishingBaitSwamp", D_fish_cost, 4, 6);
            Implicits.Register("FishingRod", D_fish_cost, 4, 6);
            Implicits.Register("FistBjornClaw", D_bleed_buildup, 14, 18);
            Implicits.Register("FistBjornUndeadClaw", D_poison_buildup, 14, 18);
            Implicits.Register("FistFenrirClaw", D_crit_chance, 16, 23);
            Implicits.Register("FistGold", D_attack_cost, 8, 14);
            Implicits.Register("FistGold_BloodLightning", D_shock_buildup, 14, 18);
            Implicits.Register("FistGold_FrostFire", D_chill_buildup, 14, 18);
            // GrapplingHook binds D_hook_cost at 6 to 10, which gives CostPct -0.06 to -0.10 with
            // Form.Inc.
            Implicits.Register("GrapplingHook", D_hook_cost, 6, 10);
            // A roll of 40 gives Hammer a BuildRangeFlat of 0.40.
            Implicits.Register("Hammer", D_build_range, 30, 50);
            // The helmets split between build-up, utility and rested-duration Defs.
            Implicits.Register("HelmetAshlandsMediumHood", D_draw_speed, 9, 13);
            Implicits.Register("HelmetBerserkerHood", D_stagger_buildup, 14, 18);
            Implicits.Register("HelmetBerserkerUndead", D_bleed_buildup, 14, 18);
            Implicits.Register("HelmetBronze", D_stagger_buildup, 14, 18);
            Implicits.Register("HelmetCarapace", D_link_area, 16, 24);
            Implicits.Register("HelmetCelebration", D_rested_duration, 14, 22);
            Implicits.Register("HelmetCrownofValheim", D_aura_area, 11, 19);
            Implicits.Register("HelmetDNHeavy", D_stagger_buildup, 14, 18);
            Implicits.Register("HelmetDNMage", D_curse_effect, 8, 12);
            Implicits.Register("HelmetDNMediumHood", D_draw_speed, 9, 13);
            Implicits.Register("HelmetDrake", D_bleed_buildup, 14, 18);
            Implicits.Register("HelmetDverger", D_light_radius, 9, 15);
            Implicits.Register("HelmetFenring", D_dodge_speed, 8, 13);
            Implicits.Register("HelmetFishingHat", D_fish_cost, 4, 6);
            Implicits.Register("HelmetFlametal", D_break_buildup, 14, 18);
            // HelmetHat1 to HelmetHat10 follow the same ordinal ordering and shared Def as the
            // dresses and tunics.
            Implicits.Register("HelmetHat1", D_rested_duration, 14, 22);
            Implicits.Register("HelmetHat10", D_rested_duration, 14, 22);
            Implicits.Register("HelmetHat2", D_rested_duration, 14, 22);
            Implicits.Register("HelmetHat3", D_rested_duration, 14, 22);
            Implicits.Register("HelmetHat4", D_rested_duration, 14, 22);
            Implicits.Register("HelmetHat5", D_rested_duration, 14, 22);
            Implicits.Register("HelmetHat6", D_rested_duration, 14, 22);
            Implicits.Register("HelmetHat7", D_rested_duration, 14, 22);
            Implicits.Register("HelmetHat8", D_rested_duration, 14, 22);
            Implicits.Register("HelmetHat9", D_rested_duration, 14, 22);
            Implicits.Register("HelmetIron", D_block_power, 11, 16);
            Implicits.Register("HelmetLeather", D_pickup, 10, 19);
            Implicits.Register("HelmetLox", D_fort_effect, 8, 14);
            Implicits.Register("HelmetMage", D_eitr_regen, 16, 24);
            Implicits.Register("HelmetMage_Ashlands", D_eitr_regen, 16, 24);
            Implicits.Register("HelmetMidsummerCrown", D_rested_duration, 14, 22);
            Implicits.Register("HelmetOdin", D_rested_duration, 14, 22);
            Implicits.Register("HelmetPadded", D_stagger_buildup, 14, 18);
            Implicits.Register("HelmetPointyHat", D_rested_duration, 14, 22);
            // Both root helmets bind D_thorns at 16 to 24, matching ShieldRoots and
            // ShieldBoneTower.
            Implicits.Register("HelmetRoot", D_thorns, 16, 24);
            Implicits.Register("HelmetRootCrown", D_thorns, 16, 24);
            Implicits.Register("HelmetStrawHat", D_rested_duration, 14, 22);
            Implicits.Register("HelmetSweatBand", D_run_cost, 8, 14);
            Implicits.Register("HelmetTrollLeather", D_falloff, 7, 14);
            Implicits.Register("HelmetYule", D_rested_duration, 14, 22);
            Implicits.Register("Hoe", D_till_cost, 6, 10);
            Implicits.Register("KnifeBlackMetal", D_crit_damage, 16, 27);
            Implicits.Register("KnifeButcher", D_vs_bleeding, 16, 28);
            Implicits.Register("KnifeChitin", D_poison_buildup, 14, 18);
            Implicits.Register("KnifeCopper", D_bleed_buildup, 14, 18);
            Implicits.Register("KnifeFlint", D_crit_chance, 16, 23);
            Implicits.Register("KnifeGold", D_crit_chance, 16, 23);
            Implicits.Register("KnifeGold_BloodLightning", D_shock_buildup, 14, 18);
            Implicits.Register("KnifeGold_FrostFire", D_chill_buildup, 14, 18);
            Implicits.Register("KnifeSilver", D_vs_rare, 16, 28);
            Implicits.Register("KnifeSkollAndHati", D_ailment_buildup, 14, 18);
            Implicits.Register("KnifeVoid", D_curse_effect, 8, 12);
            // KnifeWood's 47 to 66 is the highest pair of bounds in the table.
            Implicits.Register("KnifeWood", D_backstab, 47, 66);
            Implicits.Register("Lantern", D_pickup, 10, 19);
            Implicits.Register("Lantern_DN", D_light_radius, 9, 15);
            Implicits.Register("MaceBronze", D_stagger_buildup, 14, 18);
            Implicits.Register("MaceEldner", D_attack_area, 8, 14);
            Implicits.Register("MaceEldnerBlood", D_bleed_buildup, 14, 18);
            Implicits.Register("MaceEldnerLightning", D_shock_buildup, 14, 18);
            Implicits.Register("MaceEldnerNature", D_poison_buildup, 14, 18);
            Implicits.Register("MaceGold", D_stagger_buildup, 14, 18);
            Implicits.Register("MaceGold_BloodLightning", D_shock_buildup, 14, 18);
            Implicits.Register("MaceGold_FrostFire", D_chill_buildup, 14, 18);
            Implicits.Register("MaceIron", D_break_buildup, 14, 18);
            Implicits.Register("MaceNeedle", D_bleed_buildup, 14, 18);
            Implicits.Register("MaceSilver", D_chill_buildup, 14, 18);
            Implicits.Register("MaceWood", D_stagger_buildup, 14, 18);
            // The four pickaxes bind three different mining Defs: cost, damage against ore, and
            // speed.
            Implicits.Register("PickaxeAntler", D_mine_cost, 4, 6);
            Implicits.Register("PickaxeBlackMetal", D_mine_damage, 10, 15);
            Implicits.Register("PickaxeBronze", D_mine_damage, 10, 15);
            Implicits.Register("PickaxeIron", D_mine_speed, 5, 8);
            Implicits.Register("Scythe", D_reap_area, 5, 8);
            // The shields spread over block stamina, parry stamina, parry bonus, block cost,
            // stagger resistance, thorns, knockback and elemental resistance.
            Implicits.Register("ShieldBanded", D_block_stamina, 16, 24);
            Implicits.Register("ShieldBlackmetal", D_block_stamina, 16, 24);
            Implicits.Register("ShieldBlackmetalTower", D_stagger_res, 11, 19);
            Implicits.Register("ShieldBoneTower", D_thorns, 16, 24);
            Implicits.Register("ShieldBronzeBuckler", D_parry_stamina, 16, 24);
            Implicits.Register("ShieldCarapace", D_stagger_res, 11, 19);
            Implicits.Register("ShieldCarapaceBuckler", D_parry_stamina, 16, 24);
            // ShieldFlametal and ShieldSilver share D_elemental_res at 4 to 7 with
            // TrinketSilverResist.
            Implicits.Register("ShieldFlametal", D_elemental_res, 4, 7);
            Implicits.Register("ShieldFlametalTower", D_block_cost, 7, 11);
            Implicits.Register("ShieldGold", D_block_stamina, 16, 24);
            Implicits.Register("ShieldGoldBuckler", D_parry_bonus, 11, 19);
            Implicits.Register("ShieldGoldTower", D_block_cost, 7, 11);
            Implicits.Register("ShieldIronBuckler", D_parry_bonus, 11, 19);
            Implicits.Register("ShieldIronSquare", D_parry_bonus, 11, 19);
            Implicits.Register("ShieldIronTower", D_block_cost, 7, 11);
            Implicits.Register("ShieldRoots", D_thorns, 16, 24);
            Implicits.Register("ShieldSerpentscale", D_knockback_res, 16, 24);
            Implicits.Register("ShieldSilver", D_elemental_res, 4, 7);
            Implicits.Register("ShieldWood", D_block_stamina, 16, 24);
            Implicits.Register("ShieldWoodTower", D_block_cost, 7, 11);
            Implicits.Register("Shovel", D_tool_cost, 4, 6);
            Implicits.Register("SledgeDemolisher", D_break_buildup, 14, 18);
            Implicits.Register("SledgeGold", D_slam_area, 8, 14);
            Implicits.Register("SledgeGold_BloodLightning", D_shock_buildup, 14, 18);
            Implicits.Register("SledgeGold_FrostFire", D_chill_buildup, 14, 18);
            Implicits.Register("SledgeIron", D_slam_area, 8, 14);
            Implicits.Register("SledgeStagbreaker", D_stagger_buildup, 14, 18);
            Implicits.Register("SledgeWood", D_slam_area, 8, 14);
            Implicits.Register("Snowball", D_chill_buildup, 14, 18);
            Implicits.Register("Sparkler", D_pickup, 10, 19);
            Implicits.Register("SpearBronze", D_impale_buildup, 14, 18);
            Implicits.Register("SpearCarapace", D_throw_crit, 16, 23);
            Implicits.Register("SpearChitin", D_pin_buildup, 14, 18);
            Implicits.Register("SpearElderbark", D_poison_buildup, 14, 18);
            Implicits.Register("SpearFlint", D_bleed_buildup, 14, 18);
            Implicits.Register("SpearGold", D_impale_buildup, 14, 18);
            Implicits.Register("SpearGold_BloodLightning", D_shock_buildup, 14, 18);
            Implicits.Register("SpearGold_FrostFire", D_chill_buildup, 14, 18);
            Implicits.Register("SpearSplitner", D_throw_damage, 16, 28);
            Implicits.Register("SpearSplitner_Blood", D_bleed_buildup, 14, 18);
            Implicits.Register("SpearSplitner_Lightning", D_shock_buildup, 14, 18);
            Implicits.Register("SpearSplitner_Nature", D_poison_buildup, 14, 18);
            Implicits.Register("SpearWolfFang", D_bleed_buildup, 14, 18);
            Implicits.Register("SpearWood", D_throw_damage, 16, 28);
            // Several staffs take lower bounds than other items that use the same Def.
            // StaffIceShards and StaffLightning roll chill and shock build-up at 3 to 5, against
            // 14 to 18 on weapons.
            Implicits.Register("StaffClusterbomb", D_projectile_speed, 9, 14);
            Implicits.Register("StaffFireball", D_fire_area, 7, 13);
            Implicits.Register("StaffFrostOrbs", D_chill_duration, 7, 13);
            Implicits.Register("StaffGreenRoots", D_construct_life, 7, 13);
            Implicits.Register("StaffIceShards", D_chill_buildup, 3, 5);
            Implicits.Register("StaffLightning", D_shock_buildup, 3, 5);
            Implicits.Register("StaffOrbofAhri", D_projectile_speed, 9, 14);
            Implicits.Register("StaffRedTroll", D_minion_duration, 7, 13);
            Implicits.Register("StaffShield", D_buff_duration, 7, 13);
            Implicits.Register("StaffSkeleton", D_minion_life, 7, 13);
            // StaffSpiritCaller binds D_minion_spirit at 3 to 5, which gives DamagePct 0.03 to
            // 0.05 for Subject.Minion.
            Implicits.Register("StaffSpiritCaller", D_minion_spirit, 3, 5);
            Implicits.Register("StaffThunderBlood", D_shock_buildup, 3, 5);
            Implicits.Register("SwordBlackmetal", D_crit_chance, 16, 23);
            Implicits.Register("SwordBronze", D_break_buildup, 14, 18);
            Implicits.Register("SwordDyrnwyn", D_burning_buildup, 14, 18);
            Implicits.Register("SwordGold", D_vs_bleeding, 16, 28);
            Implicits.Register("SwordGold_BloodLightning", D_shock_buildup, 14, 18);
            Implicits.Register("SwordGold_FrostFire", D_chill_buildup, 14, 18);
            Implicits.Register("SwordIron", D_bleed_buildup, 14, 18);
            Implicits.Register("SwordMistwalker", D_chill_buildup, 14, 18);
            Implicits.Register("SwordNiedhogg", D_crit_damage, 16, 27);
            Implicits.Register("SwordNiedhoggBlood", D_bleed_buildup, 14, 18);
            Implicits.Register("SwordNiedhoggLightning", D_shock_buildup, 14, 18);
            Implicits.Register("SwordNiedhoggNature", D_poison_buildup, 14, 18);
            Implicits.Register("SwordSilver", D_vs_rare, 16, 28);
            Implicits.Register("SwordWood", D_stagger_buildup, 14, 18);
            Implicits.Register("THSwordGold", D_crit_damage, 16, 27);
            Implicits.Register("THSwordGold_BloodLightning", D_shock_buildup, 14, 18);
            Implicits.Register("THSwordGold_FrostFire", D_chill_buildup, 14, 18);
            Implicits.Register("THSwordKrom", D_crit_chance, 16, 23);
            Implicits.Register("THSwordSlayer", D_attack_area, 8, 14);
            Implicits.Register("THSwordSlayerBlood", D_bleed_buildup, 14, 18);
            Implicits.Register("THSwordSlayerLightning", D_shock_buildup, 14, 18);
            Implicits.Register("THSwordSlayerNature", D_poison_buildup, 14, 18);
            Implicits.Register("THSwordWood", D_stagger_buildup, 14, 18);
            // All four tankards, including Tankard_dvergr with its lowercase suffix, share
            // D_mead_duration at 14 to 22.
            Implicits.Register("Tankard", D_mead_duration, 14, 22);
            Implicits.Register("TankardAnniversary", D_mead_duration, 14, 22);
            Implicits.Register("TankardOdin", D_mead_duration, 14, 22);
            Implicits.Register("Tankard_dvergr", D_mead_duration, 14, 22);
            // Torch and TorchMist repeat the 9 to 15 light radius bounds of Lantern_DN and
            // HelmetDverger.
            Implicits.Register("Torch", D_light_radius, 9, 15);
            Implicits.Register("TorchMist", D_light_radius, 9, 15);
            // The trinkets mostly bind one of the three TrinketActivation-gated regeneration Defs
            // at 16 to 24.
            Implicits.Register("TrinketBlackDamageHealth", D_trinket_health, 16, 24);
            Implicits.Register("TrinketBlackStamina", D_trinket_stamina, 16, 24);
            Implicits.Register("TrinketBloodGoldHealth", D_trinket_health, 16, 24);
            Implicits.Register("TrinketBloodGoldStamina", D_trinket_stamina, 16, 24);
            Implicits.Register("TrinketBronzeHealth", D_trinket_health, 16, 24);
            Implicits.Register("TrinketBronzeStamina", D_trinket_stamina, 16, 24);
            Implicits.Register("TrinketCarapaceEitr", D_trinket_eitr, 16, 24);
            // TrinketChitinSwim is the only prefab bound to D_swim_speed.
            Implicits.Register("TrinketChitinSwim", D_swim_speed, 5, 11);
            Implicits.Register("TrinketFlametalEitr", D_trinket_eitr, 16, 24);
            Implicits.Register("TrinketFlametalStaminaHealth", D_trinket_stamina, 16, 24);
            Implicits.Register("TrinketIronHealth", D_trinket_health, 16, 24);
            Implicits.Register("TrinketIronStamina", D_trinket_stamina, 16, 24);
            // The two damage trinkets share D_adrenaline_gain at 11 to 19.
            Implicits.Register("TrinketScaleStaminaDamage", D_adrenaline_gain, 11, 19);
            Implicits.Register("TrinketSilverDamage", D_adrenaline_gain, 11, 19);
            // The final entry reuses D_elemental_res. The static constructor ends here, with every
            // registration done before any member of the class can be used.
            Implicits.Register("TrinketSilverResist", D_elemental_res, 4, 7);
        }

        /// <summary>
        /// BaseImplicits declares an explicit static constructor, so C# runs it before the first
        /// call to any static method. Calling Touch is therefore enough to make sure every Register
        /// call above has run. Later calls do nothing.
        /// </summary>
        public static void Touch() { }
    }
}
