/*
 * Defines every gem of a skill board as one static array, then supplies the rank arithmetic and
 * tooltip text built on it. Small factory helpers create each entry and chained calls attach its
 * numbers; the static constructor then adds boss gates, flags the two pass-through auras, sets
 * trigger tags from their events and gives each gem a capacity, that last step depending on the
 * flags. Find and OfPrefab index the array lazily on first use. Value turns a base number into its
 * number at a rank; Row, Rows and Describe all go through it, while Knobs lists each gem's stored
 * parameters as tunables.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using PassiveTree.Stats;
using static PassiveTree.Gems.StatText;
using static PassiveTree.Stats.Stat;

namespace PassiveTree.Gems
{
    /// <summary>The designed gems, the step sizes of 0.1, 0.35 and 0.05, and their wording.</summary>
    public static class GemCatalog
    {
        /// <summary>Each rank above the first adds this share to every rank-scaled value.</summary>
        public const float RankStep = 0.1f;
        /// <summary>Each rank above the first adds this to a count's chance units.</summary>
        public const float CountStep = 0.35f;
        /// <summary>Each rank above the first shaves this share off a drawback.</summary>
        public const float DrawbackStep = 0.05f;
        /// <summary>Each rank above the first shortens a sure trigger's cooldown by this share.</summary>
        public const float CooldownStep = 0.1f;
        /// <summary>The rule: no gem is above rank 5.</summary>
        public const int MaxRank = 5;

        /// <summary>Every gem of the design: triggers, effects, curses, supports and auras.</summary>
        public static readonly GemDef[] All =
        {
            // ---- How a gem triggers --------------------------------------
            T("activate-hit", "On Hit", TriggerEvent.Hit,
                Ctx.Target | Ctx.Position | Ctx.Weapon | Ctx.Projectile, "v2:strikes",
                "When an attack hits an enemy: {chance} chance to trigger the connected effects. "
                + "Once per attack, at most every {cooldown} s.")
                .Num("chance", 0.25f, true).Num("cooldown", 0.6f).Num("cost", 0.06f, true),

            T("activate-crit", "On Critical Hit", TriggerEvent.Crit,
                Ctx.Target | Ctx.Position | Ctx.Weapon | Ctx.Projectile | Ctx.Crit, "v2:crit",
                "When an attack hits an enemy critically: {chance} chance to trigger the connected "
                + "effects. Once per attack, at most every {cooldown} s.")
                .Num("chance", 0.5f, true).Num("cooldown", 0.4f).Num("cost", 0.06f, true),

            T("activate-block", "On Block", TriggerEvent.Block,
                Ctx.Target | Ctx.Position | Ctx.Weapon | Ctx.Incoming, "v2:block",
                "When a block stops a hit: triggers the connected effects. At most every {cooldown} s.")
                .Num("chance", 1f, true).Num("cooldown", 1f).Num("cost", 0.08f, true),

            T("activate-parry", "On Parry", TriggerEvent.Parry,
                Ctx.Target | Ctx.Position | Ctx.Weapon | Ctx.Incoming, "v2:parry",
                "When a parry stops a hit: triggers the connected effects. "
                + "An ordinary block does not. At most every {cooldown} s.")
                .Num("chance", 1f, true).Num("cooldown", 0.5f).Num("cost", 0.08f, true),

            T("activate-kill-burning", "On Killing a Burning Enemy", TriggerEvent.KillBurning,
                Ctx.Position | Ctx.Weapon | Ctx.Death, "v2:fire",
                "When an attack kills a burning enemy: {chance} chance to trigger the connected "
                + "effects at the corpse.")
                .Num("chance", CountStep, true).Num("cooldown", 0.2f).Num("cost", 0.04f, true),

            T("activate-kill-bleeding", "On Killing a Bleeding Enemy", TriggerEvent.KillBleeding,
                Ctx.Position | Ctx.Weapon | Ctx.Death | Ctx.BleedLeft, "v2:bleed",
                "When an attack kills a bleeding enemy: {chance} chance to trigger the connected "
                + "effects at the corpse.")
                .Num("chance", CountStep, true).Num("cooldown", 0.2f).Num("cost", 0.04f, true),

            // ---- Effects -------------------------------------------------
            E("storm-proc", "Eikthyr's Spark", Tag.Damage | Tag.Hit | Tag.Chain | Tag.Ailment | Tag.Lightning,
                Ctx.None, Ctx.Target | Ctx.Position, "v2:chain",
                "Chain lightning strikes up to {targets} enemies, each for {share} of the weapon's "
                + "base damage as lightning damage.")
                .Num("targets", 3).Num("share", 0.5f, true).Num("range", 8f),

            E("bat-proc", "Night Brood", Tag.Duration | Tag.Minion, Ctx.None, Ctx.None, "v2:minions",
                "Summons {count} bats that fight for {duration} s. Up to {limit} bats live at once; "
                + "the brood rests {cooldown} s between summons.")
                .Num("count", 2).Num("duration", 12).Num("limit", 4).Num("cooldown", 8).Num("health", 1f, true),

            E("ice-on-adrenaline", "Frost Wave", Tag.Damage | Tag.Area | Tag.Ailment | Tag.Knockback | Tag.Cold,
                Ctx.None, Ctx.None, "v2:cold",
                "A wave of cold around the bearer: {share} of the weapon's base damage as frost "
                + "damage to enemies within {radius} m.")
                .Num("share", 0.4f, true).Num("radius", 5f).Num("push", 12f),

            E("parry-heal", "Victor's Blood", Tag.Heal, Ctx.None, Ctx.None, "v2:healing",
                "Heals the bearer for {heal} of maximum health.").Num("heal", 0.08f, true),

            E("mirror", "Shard of Retribution", Tag.Damage | Tag.Hit | Tag.Ailment | Tag.Retaliation,
                Ctx.Incoming, Ctx.None, "v2:reflection",
                "Returns {share} of the stopped hit's damage to the attacker, as the same kinds of "
                + "damage. Only from an incoming hit.")
                .Num("share", 0.4f, true),

            E("echo", "Bowstring Echo", Tag.Damage | Tag.Hit | Tag.Projectile | Tag.Ailment,
                Ctx.Projectile, Ctx.None, "v2:echo",
                "Looses a spectral echo of the triggering shot at the struck enemy for {share} of "
                + "its damage. The echo leaves no ammunition and does not echo again.")
                .Num("share", 0.5f, true).Num("speed", 60f),

            E("ice-shards", "Ice Shards", Tag.Damage | Tag.Hit | Tag.Projectile | Tag.Ailment | Tag.Cold,
                Ctx.None, Ctx.Target | Ctx.Position, "v2:ice-crystals",
                "{count} ice shards burst from the target at the nearest other enemies within {range} m, "
                + "each dealing {share} of the weapon's base damage as frost damage.")
                .Num("count", 3).Num("share", CountStep, true).Num("range", 10f).Num("speed", 40f),

            E("effect-fire", "Fire Burst", Tag.Damage | Tag.Area | Tag.Ailment | Tag.Knockback | Tag.Fire,
                Ctx.None, Ctx.Target | Ctx.Position, "v2:fire",
                "A burst of fire at the target: {share} of the weapon's base damage as fire damage to "
                + "enemies within {radius} m.")
                .Num("share", 0.5f, true).Num("radius", 2.5f).Num("push", 8f),

            E("effect-death-fire", "Flame of the Fallen", Tag.Damage | Tag.Area | Tag.Ailment | Tag.Fire,
                Ctx.Death, Ctx.None, "v2:ground-burning",
                "The corpse explodes for {share} of its maximum health as fire damage to enemies within "
                + "{radius} m. Bosses explode for {boss} of that.")
                .Num("share", 0.06f, true).Num("radius", 5f).Num("boss", 0.25f, true),

            E("effect-death-bleed", "Blood Legacy", Tag.Damage | Tag.Area | Tag.Physical,
                Ctx.BleedLeft, Ctx.None, "v2:blood",
                "The corpse bursts: {share} of its remaining bleeding damage strikes enemies within "
                + "{radius} m as physical damage. No bleed left, no burst.")
                .Num("share", 0.5f, true).Num("radius", 5f),

            E("effect-target-life", "Flesh Rend", Tag.Damage | Tag.Hit, Ctx.Target, Ctx.None, "v2:life-leech",
                "Deals extra damage equal to {share} of the target's maximum health, as the kinds of "
                + "damage of the triggering hit. Bosses take {boss} of it.")
                .Num("share", 0.02f, true).Num("boss", 0.2f, true),

            Curse("curse-elements", "Broken Seals", "v2:elemental",
                "Curses the target: {resist} fire, frost and lightning resistance for {duration} s.", "resist", -0.15f),
            Curse("curse-poison", "Rotten Blood", "v2:poison",
                "Curses the target: {resist} poison resistance for {duration} s.", "resist", -0.2f),
            Curse("curse-spirit", "Bared Soul", "v2:spirit",
                "Curses the target: {resist} spirit resistance for {duration} s.", "resist", -0.2f),
            Curse("curse-enfeeble", "Broken Will", "v2:damage-mitigation",
                "Curses the target: it deals {less} less damage for {duration} s. "
                + "Bosses: {boss} of the effect.", "less", 0.2f),
            Curse("curse-time", "Norns' Fetters", "v2:movement",
                "Curses the target: {slow} less movement and attack speed for {duration} s. "
                + "Bosses: {boss} of the effect.", "slow", 0.2f),
            Curse("curse-armour", "Bared Steel", "v2:armour",
                "Curses the target: {armour} less armour against hits for {duration} s. "
                + "Works on creatures as on players.", "armour", 0.25f),
            Curse("curse-stagger", "Trembling Bones", "v2:stagger",
                "Curses the target: it takes {more} more stagger build-up for {duration} s. "
                + "Does not stagger by itself.", "more", 0.3f),
            Curse("curse-break", "Shattered Mail", "v2:armour-break",
                "Curses the target: it takes {more} more armour break build-up for {duration} s.", "more", 0.3f),

            // ---- Supports --------------------------------------------------
            S("extra-projectile", "Branching", Tag.Projectile, "v2:additional-projectiles",
                "Supported projectiles: {extra}; every projectile deals {less} less damage.")
                .Count("extra", 2f, AdditionalProjectileChance).Drawback("less", 0.3f, true),

            S("chain", "Leap", Tag.Chain, "v2:chain",
                "Supported chains: {extra}; each strike after the first deals {less} less damage.")
                .Count("extra", 2f, ProjectileChainChance).Drawback("less", 0.15f, true),

            S("pierce", "Through the Ranks", Tag.Projectile, "v2:projectiles",
                "Supported projectiles: {extra}; they deal {less} less damage.")
                .Count("extra", 2f, ProjectilePierceChance).Drawback("less", 0.1f, true),

            S("wide", "Wide Echo", Tag.Area, "v2:area",
                "Supported areas: {area} increased area, {less} less damage or effect.")
                .Num("area", 0.4f, true).Drawback("less", 0.2f, true),

            S("duration", "Long Seal", Tag.Duration | Tag.Curse, "v2:effect-duration",
                "Supported effects last {longer} longer and cost {cost} more.")
                .Num("longer", 0.4f, true).Drawback("cost", 0.2f, true),

            S("buildup", "Deep Wound", Tag.Ailment, "v2:general-ailments",
                "Supported hits: {more} more ailment build-up and chance, {less} less damage. "
                + "A kind of damage never gains another kind's ailment.")
                .Num("more", 0.5f, true).Drawback("less", 0.2f, true),

            S("economy", "Thrifty Facet", Tag.Damage | Tag.Area | Tag.Minion | Tag.BuffAura | Tag.Curse | Tag.Heal | Tag.Periodic,
                "v2:capacity",
                "Supported gems cost {cheaper} less stamina or eitr; their triggers rest {slower} longer between activations.")
                .Num("cheaper", 0.25f, true).Drawback("slower", 0.25f, true),

            S("minion-life", "Sturdy Shell", Tag.Minion, "v2:minions",
                "Supported minions: {life} increased maximum health, {less} less damage.")
                .Num("life", 0.5f, true).Drawback("less", 0.15f, true),

            S("knockback", "Heavy Impulse", Tag.Knockback, "v2:knockback",
                "Supported hits push {push} harder; their triggers rest {slower} longer between activations.")
                .Benefit("push", 1f, true).Drawback("slower", 0.1f, true),

            S("aura-self", "Inner Circle", Tag.BuffAura, "v2:auras",
                "A supported buff aura affects only its bearer, with {more} more effect.")
                .Num("more", 0.3f, true),

            S("ailment-burst", "Shrapnel Burst", Tag.Projectile, "v2:bombs",
                "A supported projectile bursts where its flight ends: {share} of its damage to enemies within {radius} m.")
                .Num("share", 0.4f, true).Num("radius", 3f),

            S("support-shock", "Storm Saturation", Tag.Lightning, "v2:shock",
                "Supported hits: {more} more shock chance.").Num("more", 0.5f, true),

            S("support-heart", "Blazing Heart", Tag.Fire, "v2:torch",
                "Supported hits add fire damage equal to {life} of the bearer's maximum health. "
                + "The bearer takes {self} of the damage they deal as fire damage.")
                .Num("life", 0.04f, true).Drawback("self", 0.2f, true),

            S("support-curse-power", "Heavy Word", Tag.Curse, "v2:skill-limit",
                "Supported curses: {more} more effect, {shorter} shorter duration. "
                + "On an aura: more reserved eitr instead.")
                .Num("more", 0.25f, true).Drawback("shorter", 0.3f, true),

            // ---- Auras -------------------------------------------------
            A("rune-aura", "Rune Veil", Tag.Area | Tag.BuffAura, "v2:rune-shield",
                "The bearer and allies within {radius} m have +{shield} maximum rune shield. "
                + "Entering the aura raises the maximum, it does not fill it.")
                .Num("shield", 30f).Num("radius", 8f).Num("reserve-share", 0.25f, true),

            A("poison-aura", "Plague Breath", Tag.Damage | Tag.Area | Tag.Ailment | Tag.Poison | Tag.Periodic,
                "v2:poison",
                "Enemies within {radius} m take {dps} poison damage per second. "
                + "The bearer breathes it too: {self} of it per second.")
                .Num("dps", 6f).Num("radius", 6f).Drawback("self", 0.15f, true)
                .Num("reserve-share", 0.25f, true),

            A("renewal-aura", "Warm Hearth", Tag.Area | Tag.BuffAura | Tag.Heal, "v2:healing",
                "The bearer and allies within {radius} m regenerate {regen} health per second.")
                .Num("regen", 2f).Num("radius", 8f).Num("reserve-share", 0.25f, true),

            A("endurance-aura", "Steadfast Circle", Tag.Area | Tag.BuffAura, "v2:steadfast",
                "The bearer and allies within {radius} m have {more} increased endurance.")
                .Num("more", 0.3f, true).Num("radius", 8f).Num("reserve-share", 0.5f, true),

            A("activate-aura", "Circle of Gifts", Tag.Area | Tag.BuffAura, "v2:auras",
                "Turns the supports next to it into their aura forms and grants them, with their "
                + "drawbacks, to the bearer and allies within {radius} m. Takes no effects or curses.")
                .Num("radius", 8f).Num("reserve-share", 0.5f, true).Num("per-support", 6f),

            A("activate-air-aura", "Storm Crown", Tag.Damage | Tag.Chain | Tag.Ailment | Tag.Lightning | Tag.Periodic,
                "v2:air",
                "After {after} s in the air, and while the bearer stays airborne, every {every} s a bolt "
                + "strikes a random enemy within {radius} m for {share} of the weapon's base damage as "
                + "lightning damage. On the ground and in short jumps the crown is quiet; its eitr stays reserved.")
                .Num("after", 1f).Num("every", 1.2f).Num("radius", 30f).Num("share", 0.4f, true)
                .Num("targets", 1f).Num("reserve-share", 0.15f, true),

            A("effect-retort", "Answering Heat", Tag.Damage | Tag.Area | Tag.Fire | Tag.Periodic | Tag.Spell,
                "v2:ground-burning",
                "Incoming fire feeds a burning ring: for {duration} s enemies within {radius} m take "
                + "{share} of the fire damage incoming in the last second, per second. Incoming fire is "
                + "counted before any reduction. No incoming fire, no damage.")
                .Num("share", 0.5f, true).Num("duration", 1f).Num("radius", 4f)
                .Num("reserve-share", 0.15f, true),

            A("effect-rain", "Rain Underfoot", Tag.Area | Tag.Duration, "v2:wet",
                "A rain cloud follows the bearer: everything within {radius} m beneath it gets wet, "
                + "as in rain. No levitation, no damage.")
                .Benefit("radius", 3f).Num("reserve-share", 0.15f, true),

            A("aura-curses", "Circle of Malice", Tag.Area | Tag.Curse, "v2:skill-limit",
                "Keeps the curses next to it on enemies within {radius} m while they stay inside. "
                + "Every curse counts against the curse limit on each enemy.")
                .Benefit("radius", 8f).Num("reserve-share", 0.5f, true).Num("per-curse", 10f),
        };

        /// <summary>The tag words, in the order the tooltips list them.</summary>
        static readonly (Tag Tag, string Id, string English)[] tagWords =
        {
            (Tag.Attack, "attack", "Attack"),
            (Tag.Block, "block", "Block"),
            (Tag.Kill, "kill", "Kill"),
            (Tag.Aura, "aura", "Aura"),
            (Tag.Spell, "spell", "Spell"),
            (Tag.Damage, "damage", "Damage"),
            (Tag.Hit, "hit", "Hit"),
            (Tag.Area, "area", "Area"),
            (Tag.Projectile, "projectile", "Projectile"),
            (Tag.Chain, "chain", "Chain"),
            (Tag.Duration, "duration", "Duration"),
            (Tag.Ailment, "ailment", "Ailment"),
            (Tag.Minion, "minion", "Minion"),
            (Tag.Knockback, "knockback", "Knockback"),
            (Tag.BuffAura, "buff", "Buff"),
            (Tag.Periodic, "periodic", "Periodic"),
            (Tag.Lightning, "lightning", "Lightning"),
            (Tag.Fire, "fire", "Fire"),
            (Tag.Cold, "cold", "Cold"),
            (Tag.Physical, "physical", "Physical"),
            (Tag.Poison, "poison", "Poison"),
            (Tag.Spirit, "spirit", "Spirit"),
            (Tag.Curse, "curse", "Curse"),
            (Tag.Heal, "heal", "Healing"),
            (Tag.Retaliation, "retaliation", "Retaliation"),
        };

        /// <summary>Parameters that do not grow with rank unless the gem lists them as growing.</summary>
        static readonly HashSet<string> rankFree = new HashSet<string>
        {
            "cooldown", "radius", "range", "targets", "count", "limit", "every",
            "capacity", "reserve-share", "per-support", "per-curse", "cost",
            "chance", "duration", "speed", "boss", "push",
        };

        /// <summary>
        /// One colour per role, picked by RoleColour with the role's integer value as the index;
        /// there are four entries, and the lookup clamps the index rather than trusting the enum's
        /// range.
        /// </summary>
        static readonly Color[] roleColours =
        {
            new Color(1f, 0.569f, 0.26f),
            new Color(0.4f, 0.677f, 1f),
            new Color(0.318f, 0.86f, 0.729f),
            new Color(0.795f, 0.655f, 0.95f),
        };

        /// <summary>Gems whose colour differs from their role's.</summary>
        static readonly Dictionary<string, Color> gemColours = new Dictionary<string, Color>(StringComparer.Ordinal)
        {
            ["effect-retort"] = new Color(1f, 0.494f, 0.3f),
            ["poison-aura"] = new Color(0.897f, 1f, 0.3f),
            ["renewal-aura"] = new Color(1f, 0.569f, 0.3f),
            ["support-heart"] = new Color(1f, 0.448f, 0.3f),
        };

        // ---- Bosses behind the gates -------------------------------------
        // Ties a gem to a boss: the world key of its defeat and the boss's name.
        static void Gate(string id, string key, string boss)
        {
            // Find gives null for an id not in All, so a gate naming an unknown gem is skipped
            // without error.
            GemDef g = Find(id);
            if (g != null)
            {
                // Each call writes only its own gem's fields, so a second Gate call for the same
                // id replaces the first key and name, while gems sharing a key stay independent.
                g.BossKey = key;
                g.BossName = boss;
            }
        }

        /// <summary>
        /// Builds a trigger: role, event and the context it provides are set here, but Tags stay at
        /// their default until the static constructor derives them from the event.
        /// </summary>
        static GemDef T(string id, string name, TriggerEvent ev, Ctx provides, string glyph, string text)
        {
            return new GemDef { Id = id, Name = name, Role = Role.Trigger, Event = ev, Provides = provides, Glyph = glyph, Text = text };
        }

        /// <summary>
        /// Builds an effect; needs and any are stored as given into Needs and NeedsAny, and its
        /// numbers are added afterwards by the chained calls at the call site.
        /// </summary>
        static GemDef E(string id, string name, Tag tags, Ctx needs, Ctx any, string glyph, string text)
        {
            return new GemDef { Id = id, Name = name, Role = Role.Effect, Tags = tags, Needs = needs, NeedsAny = any, Glyph = glyph, Text = text };
        }

        /// <summary>
        /// Builds a support: its tag filter goes into Accepts, not Tags, so a support's own Tags
        /// stay at their default.
        /// </summary>
        static GemDef S(string id, string name, Tag accepts, string glyph, string text)
        {
            return new GemDef { Id = id, Name = name, Role = Role.Support, Accepts = accepts, Glyph = glyph, Text = text };
        }

        /// <summary>
        /// Builds an aura; Tag.Aura is OR-ed into whatever tags are passed, so every aura made here
        /// carries it even when the call site leaves it out.
        /// </summary>
        static GemDef A(string id, string name, Tag tags, string glyph, string text)
        {
            return new GemDef { Id = id, Name = name, Role = Role.Aura, Tags = tags | Tag.Aura, Glyph = glyph, Text = text };
        }

        /// <summary>
        /// Builds a curse as an effect tagged Duration and Curse, with no required context and
        /// Ctx.Target as its any-set, then adds its one named number with the true flag, a
        /// six-second duration and a boss share of 0.5.
        /// </summary>
        static GemDef Curse(string id, string name, string glyph, string text, string param, float value)
        {
            GemDef g = E(id, name, Tag.Duration | Tag.Curse, Ctx.None, Ctx.Target, glyph, text);
            // Curse is set to the gem's own id, so each curse is identified by the id it was built
            // with.
            g.Curse = id;
            // Both duration and boss are in rankFree, so unless the gem lists them as growing they
            // stay at 6 and 0.5 at every rank, while the named number, such as resist, is not
            // rankFree and scales with rank.
            g.Num(param, value, true).Num("duration", 6).Num("boss", 0.5f, true);
            return g;
        }

        /// <summary>
        /// Runs once, after the All initialiser, so every Find call below already sees the full
        /// array.
        /// </summary>
        static GemCatalog()
        {
            // Each line pairs a gem id with the world key of a boss defeat and the boss name shown
            // with the gem; several gems share one key.
            Gate("storm-proc", "defeated_eikthyr", "Eikthyr");
            Gate("activate-air-aura", "defeated_eikthyr", "Eikthyr");
            Gate("effect-retort", "defeated_goblinking", "Yagluth");
            Gate("effect-target-life", "defeated_goblinking", "Yagluth");
            Gate("effect-rain", "defeated_queen", "The Queen");
            Gate("effect-death-bleed", "defeated_queen", "The Queen");
            Gate("activate-kill-bleeding", "defeated_queen", "The Queen");
            Gate("effect-death-fire", "defeated_fader", "Fader");
            Gate("activate-kill-burning", "defeated_fader", "Fader");
            Gate("bat-proc", "defeated_dragon", "Moder");

            // The two auras that work through the gems next to them.
            Find("activate-aura").Gifts = true;
            // Gifts and Malice must both be set before the capacity loop below, which reads them
            // to give these two auras 4 instead of 3.
            Find("aura-curses").Malice = true;

            // Trigger tags come from the event: Block or Parry gives Tag.Block, either kill event
            // gives Kill plus Attack, and every other event, such as Hit and Crit, gives Attack.
            // The assignment replaces the tags, which T never set.
            foreach (GemDef g in All)
            {
                // A trigger's tags follow its event: block, kill or attack.
                if (g.Role == Role.Trigger) g.Tags = g.Event == TriggerEvent.Block || g.Event == TriggerEvent.Parry
                    ? Tag.Block : g.Event == TriggerEvent.KillBurning || g.Event == TriggerEvent.KillBleeding
                    ? Tag.Kill | Tag.Attack : Tag.Attack;
            }

            // Adds capacity to every gem: 2 for a trigger, 1 for a support, 4 for a Gifts or
            // Malice aura and 3 for the rest, effects and curses included. Capacity is rankFree,
            // so it stays fixed across ranks unless the gem lists it as growing.
            foreach (GemDef g in All)
                g.Num("capacity", g.Role == Role.Trigger ? 2f : g.Role == Role.Support ? 1f
                    : g.Gifts || g.Malice ? 4f : 3f);
        }

        /// <summary>
        /// Filled on first use by Find from All; a later gem with the same id would replace an
        /// earlier one in this dictionary.
        /// </summary>
        static Dictionary<string, GemDef> byId;

        /// <summary>The gem with an id, or null.</summary>
        public static GemDef Find(string id)
        {
            // The first call builds the index from All; the static constructor's Gate calls are
            // usually what trigger it.
            if (byId == null) { byId = new Dictionary<string, GemDef>(); foreach (GemDef g in All) byId[g.Id] = g; }
            // A null id short-circuits to null before TryGetValue, which would otherwise throw on
            // a null key.
            return id != null && byId.TryGetValue(id, out GemDef gem) ? gem : null;
        }

        /// <summary>
        /// Same lazy pattern as byId, keyed by each gem's PrefabId instead.
        /// </summary>
        static Dictionary<string, GemDef> byPrefab;

        /// <summary>The gem with a prefab id, or null.</summary>
        public static GemDef OfPrefab(string prefab)
        {
            // Built on the first call; if two gems share a PrefabId, the later one in All is the
            // one returned.
            if (byPrefab == null) { byPrefab = new Dictionary<string, GemDef>(); foreach (GemDef g in All) byPrefab[g.PrefabId] = g; }
            // A null prefab gives null without reaching the dictionary.
            return prefab != null && byPrefab.TryGetValue(prefab, out GemDef gem) ? gem : null;
        }

        /// <summary>The gems of a role.</summary>
        public static IEnumerable<GemDef> OfRole(Role r) => All.Where(g => g.Role == r);

        // ---- Knobs ------------------------------------------------------
        /// <summary>Every gem number, plus the board's own rules and the curse staff's, as tunable values.</summary>
        public static IEnumerable<Tunables.Knob> Knobs()
        {
            // One knob per parameter of every gem, keyed gem.<id>.<param>, such as
            // gem.activate-hit.cooldown. The value is what Params holds, not a ranked number. The
            // percent flag comes from PctParam and is false when the parameter is absent there.
            foreach (GemDef g in All) foreach (var kv in g.Params)
                yield return new Tunables.Knob("gem." + g.Id + "." + kv.Key, Stats.Stat.Limit,
                    "Skill gem " + g.Name + ": " + kv.Key, kv.Value, g.PctParam.TryGetValue(kv.Key, out bool pct) && pct);

            // The board rules follow with fixed defaults rather than gem numbers; among them only
            // support-cost is flagged as a percent value.
            yield return new Tunables.Knob("gem.board.capacity", Stats.Stat.Limit,
                "Skill board: base capacity", 8f, false);
            yield return new Tunables.Knob("gem.board.capacity-per-points", Stats.Stat.Limit,
                "Skill board: passive points spent per +1 capacity", 10f, false);
            yield return new Tunables.Knob("gem.board.capacity-growth-max", Stats.Stat.Limit,
                "Skill board: most capacity gained from passive points", 12f, false);
            yield return new Tunables.Knob("gem.board.support-cost", Stats.Stat.Limit,
                "Skill board: extra stamina cost share of each support link on a trigger's effect", 0.03f, true);
            yield return new Tunables.Knob("gem.board.support-reserve", Stats.Stat.Limit,
                "Skill board: eitr each support link adds to an aura's reserve", 5f, false);
            // The trailing argument gives this knob its unit, seconds, as the staff range below
            // gets metres.
            yield return new Tunables.Knob("gem.board.aura-pulse", Stats.Stat.Limit,
                "Skill board: how often gem auras refresh", 0.5f, false, "s");

            // Written as Stats.Stat.Hex because inside this class the bare name Hex would resolve
            // to the colour method further down, not to the stat.
            yield return new Tunables.Knob("gem.staff.eitr", Stats.Stat.Hex,
                "Curse Cast: eitr of the staff's curse", 15f, false);
            yield return new Tunables.Knob("gem.staff.range", Stats.Stat.Hex,
                "Curse Cast: reach of the aim", 30f, false, "m");
            yield return new Tunables.Knob("gem.curse.limit", Stats.Stat.Limit,
                "Curses: base curses one player keeps on one enemy", 1f, false);
            // Unlike the gem numbers, this value is not per gem: it relates a dropped gem's rank
            // to the creature's level.
            yield return new Tunables.Knob("gem.rank.drop-step", Stats.Stat.Limit,
                "Uncut gems: creature level per rank of a dropped gem", 15f, false);
        }

        // ---- Naming and colour -------------------------------------------
        public static string Name(GemDef g) => g == null ? "" : L.Id("gem." + g.Id + ".name", g.Name);

        /// <summary>
        /// Each role passes its own key and English word to L.Id; the default branch catches Aura
        /// and any other value of Role.
        /// </summary>
        public static string RoleName(Role r)
        {
            switch (r)
            {
                case Role.Trigger: return L.Id("gem.role.trigger", "Trigger");
                case Role.Effect: return L.Id("gem.role.effect", "Effect");
                case Role.Support: return L.Id("gem.role.support", "Support");
                default: return L.Id("gem.role.aura", "Aura");
            }
        }

        /// <summary>The word a gem carries on its chip and in its tooltip.</summary>
        public static string RoleLabel(GemDef g) => g == null ? "" : g.IsCurse ? L.Id("gem.role.curse", "Curse") : RoleName(g.Role);

        /// <summary>
        /// (int)r is clamped into 0..3, so a role value past the array returns the last colour and
        /// a negative one the first, instead of throwing.
        /// </summary>
        public static Color RoleColour(Role r) { return roleColours[Mathf.Clamp((int)r, 0, roleColours.Length - 1)]; }
        /// <summary>
        /// A per-gem entry in gemColours wins over the role colour, so effect-retort, an aura,
        /// shows its own colour; a null gem gets grey.
        /// </summary>
        public static Color Colour(GemDef g) { return g == null ? Color.gray : gemColours.TryGetValue(g.Id, out Color c) ? c : RoleColour(g.Role); }

        /// <summary>
        /// Matches only a single exact flag listed in tagWords; a combined set, or a flag missing
        /// from the table, falls through to the enum's ToString.
        /// </summary>
        public static string TagWord(Tag t)
        {
            foreach ((Tag tag, string id, string english) in tagWords)
                if (tag == t) return L.Id("gem.tag." + id, english);
            return t.ToString();
        }

        /// <summary>
        /// Yields the listed flags present in the set in tagWords order, not bit order, so Damage
        /// is always listed before Area. Bits with no table entry are dropped.
        /// </summary>
        public static IEnumerable<Tag> TagsOf(Tag all)
        {
            foreach ((Tag tag, string _, string _) in tagWords) if ((all & tag) != 0) yield return tag;
        }

        /// <summary>The tag words of a tag set, comma-separated.</summary>
        public static string TagWords(Tag all) { return string.Join(", ", TagsOf(all).Select(TagWord).ToArray()); }

        /// <summary>The tag words of a tag set, each in the listing colour, comma-separated.</summary>
        public static string TagLine(Tag all) { return string.Join(", ", TagsOf(all).Select(t => "<color=#d9c79a>" + TagWord(t) + "</color>").ToArray()); }

        /// <summary>
        /// Gives a leading # and six hex digits for RGB, with alpha left out, in the form a
        /// rich-text color tag takes.
        /// </summary>
        public static string Hex(Color c) { return "#" + ColorUtility.ToHtmlStringRGB(c); }

        /// <summary>
        /// Counts ranks above the first, capped at four: rank 1 or lower gives 0, rank 3 gives 2
        /// and rank 7 gives 4, the same as MaxRank 5.
        /// </summary>
        public static int Above(int rank) { return Mathf.Clamp(rank - 1, 0, MaxRank - 1); }

        /// <summary>A rank-scaled number at a rank.</summary>
        public static float Rank(float v, int rank) { return v * (1f + RankStep * Above(rank)); }
        /// <summary>A drawback number, softened at a rank.</summary>
        public static float Soften(float v, int rank) { return v * Mathf.Max(0f, 1f - DrawbackStep * Above(rank)); }
        /// <summary>A count's chance units at a rank.</summary>
        public static float CountChance(float units, int rank) { return Mathf.Max(0f, units) + CountStep * Above(rank); }

        /// <summary>A trigger whose chance is already certain.</summary>
        public static bool SureTrigger(GemDef g) { return g.Role == Role.Trigger && g.P("chance") >= 1f; }

        /// <summary>What a parameter comes to at a rank, in its own units.</summary>
        public static float Value(GemDef g, string param, int rank)
        {
            // The base number is read through g.P. The checks below run in order and the first
            // match decides, so a parameter that is both counted and listed as a drawback is
            // softened and never gets count steps.
            float v = g.P(param);
            // Drawbacks shrink by 5% of base per rank above the first: a less of 0.3 at rank 3 is
            // 0.3 × 0.9 = 0.27, and rank 5 bottoms out at 0.8 of base, 0.24.
            if (g.Drawbacks.Contains(param)) return Soften(v, rank);
            // Counts add a flat 0.35 chance units per rank instead of scaling: an extra of 2 at
            // rank 4 is 2 + 0.35 × 3 = 3.05.
            if (g.Counts.ContainsKey(param)) return CountChance(v, rank);
            // An active's chance rolls first: rank lifts it toward certainty.
            if (g.Role == Role.Trigger && param == "chance") return SureTrigger(g) ? v : Mathf.Min(1f, Rank(v, rank));
            // On a sure trigger rank shortens the cooldown instead.
            if (g.Role == Role.Trigger && param == "cooldown")
                return SureTrigger(g) ? v * Mathf.Max(0.1f, 1f - CooldownStep * Above(rank)) : v;
            // Trigger chance and cooldown never get this far: a chance of 0.25 at rank 5 became
            // min(1, 0.25 × 1.4) = 0.35, while a sure trigger kept chance 1 and a cooldown of 1
            // fell to 1 × max(0.1, 0.6) = 0.6. Here a rankFree parameter stays at base unless
            // Grows names it.
            if (!g.Grows.Contains(param) && rankFree.Contains(param)) return v;
            // Everything else grows by 10% of base per rank above the first: a share of 0.5 at
            // rank 3 is 0.5 × 1.2 = 0.6, and a resist of -0.15 scales the same way to -0.18,
            // growing in size.
            return Rank(v, rank);
        }

        /// <summary>The gem's count of a stat as a mod row carrying its value at the rank.</summary>
        public static Mod? Row(GemDef g, string param, int rank)
        {
            // Only parameters registered in Counts become rows; any other parameter, or a null
            // gem, gives null, and Describe uses that null to fall back to plain number
            // formatting.
            if (g == null || !g.Counts.TryGetValue(param, out Stat stat)) return null;
            // The row carries the count's ranked chance units as a flat value of the stat tied to
            // that parameter, such as AdditionalProjectileChance for Branching's extra.
            return new Mod(stat, Value(g, param, rank)) { Form = Form.Flat };
        }

        public static IEnumerable<Mod> Rows(GemDef g, int rank)
        {
            // Every key comes from Counts itself, so Row never returns null here and each count
            // yields exactly one row.
            foreach (string p in g.Counts.Keys) { Mod? r = Row(g, p, rank); if (r != null) yield return r.Value; }
        }

        // ---- Tooltip text ------------------------------------------------
        static string Num(float v)
        {
            // Whole numbers print with no decimals and others with up to two, always with a dot as
            // the decimal mark: 18 gives 18, 2.5 gives 2.5 and 0.333 gives 0.33. Approximately
            // absorbs the float noise left by the ×100 percent conversion.
            return v.ToString(Mathf.Approximately(v, Mathf.Round(v)) ? "0" : "0.##", CultureInfo.InvariantCulture);
        }

        /// <summary>The gem text at a rank, with its numbers filled in.</summary>
        public static string Describe(GemDef g, int rank, bool colour = true)
        {
            // A null gem is described as empty text rather than throwing.
            if (g == null) return "";
            // The template comes through L.Id, with the gem's own Text as the second argument.
            string t = L.Id("gem." + g.Id + ".text", g.Text);

            // The same gold markup is used for count rows and plain numbers, so every filled-in
            // value shares one colour; it is handed to DescribeHead only when colour is true.
            Func<string, string> gold = x => "<color=#e8c06a>" + x + "</color>";
            // Placeholders are lowercase letters and hyphens in braces, like {reserve-share};
            // anything else, such as a brace holding digits or capitals, stays literal in the
            // text.
            return Regex.Replace(t, @"\{([a-z\-]+)\}", delegate (Match m)
            {
                string p = m.Groups[1].Value;
                Mod? row = Row(g, p, rank);
                // Count parameters are rendered from their mod row through DescribeHead and
                // DescribeTail, with only the head given the gold wrapper, instead of as a bare
                // number.
                if (row != null) return DescribeHead(row.Value, colour ? gold : null) + DescribeTail(row.Value);
                // Other parameters take their ranked value from the same Value rule Row uses, so
                // the text agrees with the rows at every rank.
                float v = Value(g, p, rank);
                bool pct = g.PctParam.TryGetValue(p, out bool isPct) && isPct;
                // Percent parameters print as their absolute size times 100 with a % sign, so 0.35
                // gives 35%; the rest print in their own units, so a radius of 2.5 prints as 2.5.
                string s = pct ? Num(Mathf.Abs(v) * 100f) + "%" : Num(v);
                // Abs drops the sign and only resist gets it back: a resist of -0.18 prints as
                // -18%, which fills the bare {resist} placeholder in the curse texts.
                if (pct && v < 0f && p == "resist") s = "-" + s;
                // Writes the same gold tag as the wrapper above, inline, and returns the bare
                // string when colour is off.
                return colour ? "<color=#e8c06a>" + s + "</color>" : s;
            });
        }
    }
}
