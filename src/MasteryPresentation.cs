/*
 * Builds the player-facing text lines for Mastery node affixes. Rows is the per-mod entry point.
 * It sends charge-next-attack mods to ChargeLine and equipment defence conversion mods to
 * EquipmentConversion. Every other canonical stat is filled in from the static lines table, where
 * each `{name}` token takes the mod's own value or a Tunables value. Body runs Rows over every mod
 * of a NodeOption and falls back to a scalar callback or StatText.DescribeMod for non-flag mods
 * that produce no rows. Every English string goes through L.Id under a stable id so a translation
 * can replace it, and an optional paint callback restyles the numbers afterwards.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace PassiveTree
{
    // Panel lines for Mastery affixes: one line per affix it owns, `{name}` marking
    // a value, `|num` or `|pct` saying how that value is shown. Every `{name}` is
    // either `value` (this node's own affix value) or a `Tunables` key.
    public static class MasteryPresentation
    {
        // The English lines for an affix, un-indexed; null when the stat has none.
        public static string[] Templates(Stat stat)
        {
            // The lookup goes through Attrs.Canon, so an aliased stat finds the same entry that
            // Rows would use. The templates come back raw, with their `{name}` tokens unfilled and
            // without any L.Id lookup. Several entries share a tunable, such as
            // ailment.spread-range, ground.radius, melee.push-per-damage or cleanse.cooldown, so
            // one Tunables value feeds the lines of more than one stat.
            string[] t;
            return lines.TryGetValue(Attrs.Canon(stat), out t) ? t : null;
        }

        // The condition that feeds a charged attack, when an event gate of this
        // mod names one, followed by its cooldown note.
        public static string ChargeLine(Mod mod)
        {
            // The generic sentence carries the mod's affix suffix, but the trigger-specific
            // sentences from ChargeSourceLine do not. It is built up front because both fallbacks
            // below return it.
            string english = L.Id("mastery.charge.next", "Charges your next attack") + StatText.AffixSuffix(mod);
            // A null Gates array is read as empty, so such a mod gets only the generic sentence.
            // Gates are visited in array order and non-event gates are skipped, so the first event
            // gate whose trigger has its own wording decides the line.
            foreach (var gate in mod.Gates ?? new Gate[0])
            {
                if (!gate.IsEvent)
                {
                    continue;
                }
                // ChargeSourceLine returns null for triggers it has no wording for, which moves
                // the loop on to the next gate instead of ending it.
                string source = ChargeSourceLine(mod, gate.After);
                if (source != null)
                {
                    // The cooldown note follows the condition.
                    return source + " " + ChargedAttacks.CooldownNote(gate.After);
                }
            }
            // Check for cooldown on any event gate with a trigger and append it
            foreach (var gate in mod.Gates ?? new Gate[0])
            {
                // This point is reached only when no event gate had a specific wording. The
                // generic sentence then still gets the cooldown note of the first event gate whose
                // trigger is not None. An event gate with Trigger.None adds no note.
                if (gate.IsEvent && gate.After != Trigger.None)
                {
                    return english + " " + ChargedAttacks.CooldownNote(gate.After);
                }
            }
            // The mod has no event gate with a trigger, so the result is the generic sentence and
            // its suffix with no cooldown note.
            return english;
        }

        // A hit names the alternative attack only when the mod is over it.
        static string ChargeSourceLine(Mod mod, Trigger after)
        {
            // Each of the six handled triggers maps to its own full sentence. Any other trigger,
            // Trigger.None included, returns null so that ChargeLine keeps searching.
            switch (after)
            {
                case Trigger.Dodge:
                    return L.Id("mastery.charge.dodge", "Performing a dodge roll charges your next attack");
                case Trigger.Cast:
                    return L.Id("mastery.charge.cast", "Casting a spell charges your next weapon attack");
                case Trigger.Parry:
                    return L.Id("mastery.charge.parry", "A successful parry charges your next attack");
                case Trigger.Crit:
                    return L.Id("mastery.charge.crit", "A critical hit charges your next attack");
                case Trigger.TrinketActivation:
                    return L.Id("mastery.charge.trinket", "Activating a trinket charges your next attack");
                case Trigger.Hit:
                    // A null Overs counts as not being over the alternative attack, which gives
                    // the plain hit sentence.
                    bool altHit = mod.Overs != null && Array.IndexOf(mod.Overs, Subject.AltAttack) >= 0;
                    return altHit
                        ? L.Id("mastery.charge.alt-hit", "An alternative attack hit charges your next attack")
                        : L.Id("mastery.charge.hit", "Hitting an enemy charges your next attack");
                default:
                    return null;
            }
        }

        // Equipment slots qualify the conversion sentence.
        static string EquipmentSlotWord(Subject slot)
        {
            // Six slots have hand-written phrases that include their own preposition. Any other
            // subject falls through to SubjectText.Say, including Subject.None when the mod names
            // no equipment slot.
            return slot == Subject.EquipBody ? L.Id("mastery.equipment.body", "on equipped body armour") :
                   slot == Subject.EquipHelmet ? L.Id("mastery.equipment.helmet", "on your equipped helmet") :
                   slot == Subject.EquipLegs ? L.Id("mastery.equipment.legs", "on equipped leg armour") :
                   slot == Subject.EquipShield ? L.Id("mastery.equipment.shield", "on your equipped shield") :
                   slot == Subject.EquipArmourItems ? L.Id("mastery.equipment.items", "on equipped armour items") :
                   slot == Subject.EquipUpperArmour ? L.Id("mastery.equipment.upper", "on your equipped helmet and body armour") :
                   SubjectText.Say(slot);
        }

        /// <summary>
        /// Builds the one conversion sentence, or returns null when Overs holds neither a complete
        /// armour-to-rune-shield pair nor the reverse pair, in which case Rows adds no line. For
        /// example, Overs {FromItemArmour, ToItemRuneShield, EquipHelmet} with Value -25 gives
        /// "Convert " + Num(25, true) + " of armour on your equipped helmet to rune shield",
        /// followed by the affix suffix.
        /// </summary>
        static string EquipmentConversion(Mod mod, Func<string, string> paint)
        {
            // A null Overs is read as empty, which makes both direction checks false and returns
            // null.
            var subjects = mod.Overs ?? new Subject[0];
            // Each direction needs both its from-subject and its to-subject. When both pairs are
            // present, intoShield is the one that picks the from and to words below.
            bool intoShield = Array.IndexOf(subjects, Subject.FromItemArmour) >= 0 && Array.IndexOf(subjects, Subject.ToItemRuneShield) >= 0;
            bool intoArmour = Array.IndexOf(subjects, Subject.FromItemRuneShield) >= 0 && Array.IndexOf(subjects, Subject.ToItemArmour) >= 0;
            if (!intoShield && !intoArmour)
            {
                return null;
            }
            var slot = Subject.None;
            // When Overs holds several equipment-slot subjects, the last one wins. When it holds
            // none, slot stays Subject.None.
            foreach (var s in subjects)
            {
                if (SubjectGroups.Of(s) == SubjectGroup.EquipmentSlot)
                {
                    slot = s;
                }
            }
            // The sign is dropped because the words already carry the direction. The true argument
            // is the same percent flag that `|pct` sets in Rows.
            var amount = StatText.Num(Math.Abs(mod.Value), true);
            // Only the amount is painted here; the defence names and the slot phrase stay plain
            // text.
            if (paint != null)
            {
                amount = paint(amount);
            }
            var from = intoShield ? L.Id("mastery.equipment.armour-from", "armour") : L.Id("mastery.equipment.rune-from", "rune shield");
            var to = intoShield ? L.Id("mastery.equipment.rune-to", "rune shield") : L.Id("mastery.equipment.armour-to", "armour");
            // The line already said what converted and into what: only the slot's
            // own subject stays in the suffix.
            var suffix = mod;
            // The filter works by group, so subjects from any group other than equipment slot,
            // conversion-from and conversion-to still reach AffixSuffix.
            suffix.Overs = Array.FindAll(subjects, o => SubjectGroups.Of(o) != SubjectGroup.EquipmentSlot
                && SubjectGroups.Of(o) != SubjectGroup.ConversionFrom && SubjectGroups.Of(o) != SubjectGroup.ConversionTo);
            // The placeholders are {0} the amount, {1} the source defence, {2} the slot phrase and
            // {3} the target defence. A translation can reorder them by index.
            return string.Format(L.Id("mastery.equipment-conversion", "Convert {0} of {1} {2} to {3}"), amount, from, EquipmentSlotWord(slot), to)
                   + StatText.AffixSuffix(suffix);
        }


        /// <summary>
        /// Matches `{name}`, `{name|num}` or `{name|pct}`. Group 1 is the name and group 2 is the
        /// format, which is empty when absent; Rows then formats the value as a plain number. A
        /// token with any other suffix, or with a brace inside, does not match and stays in the
        /// text literally.
        /// </summary>
        static readonly Regex token = new Regex(@"\{([^{}|]+)(?:\|(num|pct))?\}");

        // The lines for this mod from the table below; empty when it has none.
        public static List<string> Rows(Mod mod, Func<string, string> paint = null)
        {
            var placed = new List<string>();
            // The key is canonicalised once, so the two special cases and the table lookup all
            // agree on aliased stats.
            Stat key = Attrs.Canon(mod.Key);
            // Charge text depends on the mod's gates rather than on a template, so this branch
            // always returns exactly one row and never reads the table.
            if (key == Stat.ChargeNextAttack)
            {
                placed.Add(ChargeLine(mod));
                return placed;
            }
            // When EquipmentConversion finds no direction, the list comes back empty. Body then
            // treats the mod like any other stat without rows.
            if (key == Stat.EquipmentDefenceConversionPct)
            {
                string conversion = EquipmentConversion(mod, paint);
                if (conversion != null)
                {
                    placed.Add(conversion);
                }
                return placed;
            }
            string[] templates;
            // A stat with no table entry gives an empty list, which Body reads as having no rows.
            if (!lines.TryGetValue(key, out templates))
            {
                return placed;
            }
            // Rows keep the table's order. The index t is part of the localisation id, for example
            // "mastery.affix.MasteryIgnite1.1" for the range line, so inserting or reordering
            // lines in an entry shifts which translation each line picks up.
            for (int t = 0; t < templates.Length; t++)
            {
                // One id per affix row: "mastery.affix.<Stat>.<index>"; English
                // stays the fallback.
                string line = L.Id("mastery.affix." + key + "." + t, templates[t]);
                // When painting, tunable values travel as link placeholders that are
                // resolved after the numbers are painted.
                var knobs = new List<string>();
                // Each matched token becomes formatted text. The name `value` reads mod.Value,
                // which in this table only BleedBurstPct uses. Any other name reads
                // Tunables.Of(name), and a `pct` format picks the percent form.
                string text = token.Replace(line, match =>
                {
                    string name = match.Groups[1].Value;
                    string value = StatText.Num(
                        name == "value" ? mod.Value : Tunables.Of(name),
                        match.Groups[2].Value == "pct");
                    // Without paint, and always for the node's own value, the number goes straight
                    // into the text. With paint, that number is then painted by the digit pass
                    // below like any other number.
                    if (paint == null || name == "value")
                    {
                        return value;
                    }
                    // A tunable becomes a scale link whose text can contain digits. To keep the
                    // digit pass from painting inside the link, the link is parked in knobs and a
                    // private-use marker takes its place.
                    knobs.Add(StatText.ScaleLink("tune:" + name, value));
                    // The character between the markers is 'a' plus the knob's index. For example,
                    // the second tunable in a line becomes marker, 'b', marker, and is later
                    // resolved to knobs[1].
                    return "\uE000" + (char)('a' + knobs.Count - 1) + "\uE001";
                });
                if (paint != null)
                {
                    // Every run of digits, with an optional decimal part and an optional trailing
                    // percent sign, is painted, including fixed numbers written into the template.
                    // For example, the "1" in "+1 additional jump" is painted, and "12.5%" is
                    // painted as one piece.
                    text = Regex.Replace(text, @"\d+(?:[.,]\d+)?%?", match => paint(match.Value));
                }
                if (knobs.Count > 0)
                {
                    // Markers are swapped back only after painting, so each link reaches the
                    // output unpainted. The captured character minus 'a' gives the index into
                    // knobs.
                    text = Regex.Replace(text, "\uE000(.)\uE001", match => knobs[match.Groups[1].Value[0] - 'a']);
                }
                placed.Add(text);
            }
            return placed;
        }

        // The mastery body: each mod's rows, otherwise its scalar or described
        // text unless the mod is a flag.
        public static string Body(NodeOption option, Func<Mod, string> scalar = null, Func<string, string> paint = null)
        {
            // Lines follow the order of option.Mods, and each mod's rows stay together.
            var placed = new List<string>();
            foreach (var mod in option.Mods)
            {
                var rows = Rows(mod, paint);
                // Table rows take precedence over fallback text. A flag mod without rows
                // contributes nothing, so an option made only of such mods yields an empty string.
                if (rows.Count > 0)
                {
                    placed.AddRange(rows);
                }
                else if (!StatText.IsFlag(mod.Key))
                {
                    // When the caller supplies a scalar formatter, it replaces DescribeMod for
                    // mods that have no rows. Paint is not applied to this text here.
                    placed.Add(scalar != null ? scalar(mod) : StatText.DescribeMod(mod));
                }
            }
            // Rows and fallback lines are joined by single newlines, with no trailing newline. An
            // empty list gives an empty string.
            return string.Join("\n", placed);
        }

        // Keyed by `Attrs.Canon`ical stat.
        static readonly Dictionary<Stat, string[]> lines = new Dictionary<Stat, string[]>
        {
            { Stat.GuardAttackTeleportBehind, new[] { "Attacking from block with a charged knife teleports you behind the aimed nearby enemy" } },
            { Stat.MasteryIgnite1, new[] { "On Kill, spread {ignite.spread-share|pct} of the target’s remaining Burning to a nearby enemy",
                "Burning transfer target range: {ailment.spread-range|num} m" } },
            { Stat.MasteryIgnite2, new[] { "Alternative attack hits consume {ignite.flash-share|pct} of your remaining Burning on the target and deal it immediately" } },
            { Stat.JumpDodgeCarry, new[] { "Jumping after {jump.roll-window|num} s of a dodge roll carries its horizontal momentum into the jump" } },
            { Stat.MasteryStagger1, new[] { "Your first primary hit against an enemy with at least {stagger.primed|pct} stagger build-up triggers Heavy Stagger", "×{crush.damage|num} damage with the hit that triggers Crushing Blow" } },
            { Stat.MasteryStagger2, new[] { "Heavy Stagger ends {control.speed|num} times faster", "After Heavy Stagger, the enemy retains at least {control.linger|pct} of its stagger threshold" } },
            { Stat.MasteryBlock1, new[] { "Sprint while blocking to perform Shield Charge", "Shield Charge deals {charge.damage|num} blunt damage and {charge.push|num} knockback per point of block power", "×{charge.stagger|num} Shield Charge stagger build-up",
                "Shield Charge costs {charge.stamina|num} stamina per second", "Shield Charge speed: ×{charge.speed|num} sprint speed; {charge.ramp|pct} additional acceleration over {charge.ramp-time|num} s", "Shield Charge can hit the same target every {charge.rehit|num} s; attack speed shortens this interval",
                "Shield Charge deals {charge.tree-damage|num} chop damage per point of block power; tool tier {charge.tree-tier|num}", "After crashing into an obstacle, Shield Charge cannot restart for {charge.crash-lock|num} s",
                "Shield Charge rolls over enemies up to {ram.light|num}× its carrying weight ({ram.weight-per-power|num} base health per point of block power, stars multiply it); heavier ones cost stamina, and enemies over {ram.heavy|num}× stop it and knock the wielder down" } },
            { Stat.MasteryBlock2, new[] { "Your alternative attack becomes Shield Bash: {bash.damage|num} blunt damage per point of block power" } },
            { Stat.ShieldBlockThorns, new[] { "On a successful shield block, deal {thorns.block.share|pct} of your thorns damage to the attacker" } },
            { Stat.ProvokeOnHit, new[] { "Your hits provoke enemies for {provoke.duration|num} s" } },
            { Stat.ShieldThrow, new[] { "With no other available weapon in your hands, attacks throw your shield",
                "Thrown shields deal {shield.throw-damage|num} blunt damage per point of block power",
                "Thrown shield stamina cost: ×{shield.throw-stamina|num} the spear-throw cost" } },
            { Stat.MasteryClubs2, new[] { "Primary club hits against Primed enemies exchange {club.trade|pct} of their knockback for stagger build-up",
                "Stagger multiplier gains +{club.stagger-per-push|pct} per exchanged point of knockback" } },
            { Stat.MasteryMelee2, new[] { "Replace {melee.push-share|pct} of your extra melee damage with knockback",
                "Gain {melee.push-per-damage|num} knockback per damage exchanged" } },
            { Stat.MasteryAttrs1, new[] { "{attrs.might-covers|pct} of your Strength also counts towards Dexterity requirements of compatible two-handed weapons" } },
            { Stat.MasteryAttrs2, new[] { "Each point of Strength raises your endurance threshold by {endurance.blood-per-strength|num}" } },
            { Stat.MasteryAdrenaline1, new[] { "Activating a trinket charges your next attack", "×{adrenaline.flash-duration|num} trinket effect duration" } },
            { Stat.MasteryAdrenaline2, new[] { "Transfer {link.trinket-share|pct} of your activated trinket effect duration to linked allies instead of receiving it yourself" } },
            { Stat.TrinketAura, new[] { "Activated trinkets grant their native effects and activation affixes to allies in your aura", "Base trinket aura radius: {trinket.aura-radius|num} m" } },
            { Stat.MasteryFort1, new[] { "Alternative attack hits spend {fort.push-share|pct} of your Fortification to knock the target back", "Gain {fort.push-per-point|num} knockback per Fortification spent" } },
            { Stat.MasterySlam1, new[] { "Heavy melee weapons replace their alternative attack with a ground slam", "Base slam radius for weapons without an area attack: {slam.ground-radius|num} m" } },
            { Stat.MasterySlam2, new[] { "Slams cover a line with a base width of {slam.line-width|num} m instead of a circle, preserving total area" } },
            { Stat.MasterySlam3, new[] { "Slamming your created object consumes it and raises an impassable ridge for {slam.ridge-seconds|num} s", "Base ridge length: {slam.ridge-length|num} m", "×{slam.ridge-area|num} area with the slam that raises the ridge" } },
            { Stat.Slide, new[] { "Crouching at {slide.min-speed|pct} of sprint speed starts a slide",
                "×{slide.boost|num} speed when a momentum slide starts",
                "Slide input window after landing: {slide.window|num} s",
                "Slide loses {slide.flat-friction|num} m/s of speed per second on level ground",
                "Momentum slide cooldown: {slide.cooldown|num} s" } },
            { Stat.MasteryComfort1, new[] { "+{comfort.torch-hearth|num} Comfort while holding a lit torch" } },
            { Stat.MasteryComfort2, new[] { "Transfer {link.comfort-share|pct} of your current Comfort to one linked ally instead of retaining it yourself" } },
            { Stat.MasteryFire1, new[] { "While Burning, sprinting leaves a burning patch every {ember.interval|num} s",
                "Each patch consumes {ember.share|pct} of your remaining Burning; its damage equals ×{ember.power|num} the amount consumed",
                "Burning patch base radius: {ground.radius|num} m; duration: {ground.seconds|num} s" } },
            { Stat.MinionSharedGuard, new[] { "After blocking, your rune shield absorbs {minion.guard-share|pct} of your minions’ incoming damage for {minion.guard-seconds|num} s" } },
            { Stat.JumpFromSprint, new[] { "Jumping exchanges {jump.sprint-share|pct} of horizontal sprint momentum for upward momentum",
                "Gain {jump.sprint-lift|num} upward momentum per horizontal momentum exchanged" } },
            { Stat.SprintGuard, new[] { "Raising your block preserves sprint momentum for {sprint.guard-seconds|num} s" } },
            { Stat.MasteryStaggerres2, new[] { "While blocking, redirect {footing.share|pct} of incoming stagger build-up to stamina cost", "Spend {footing.stamina-per-stagger|num} stamina per redirected point of stagger build-up" } },
            { Stat.MasteryTower2, new[] { "Tower shields can block direct spell projectiles", "×{tower.sealed-stamina|num} stamina cost when blocking spell projectiles" } },
            { Stat.MasteryPushres1, new[] { "While blocking, store up to {braced.max|num} incoming knockback for your next shield push",
                "Stored knockback lasts {braced.window|num} s" } },
            { Stat.MasteryPushres2, new[] { "While stationary, crossbow recoil creates a ground crack instead of moving you",
                "The crack deals {crossbow.crack-share|pct} of bolt damage; base radius: {crossbow.crack-radius|num} m" } },
            { Stat.MasteryResists1, new[] { "Excess resistance reduces matching ailment duration by {residual.per-point|num}% per percentage point above the cap",
                "Ailment duration cannot fall below {residual.floor|pct} of its ordinary duration" } },
            { Stat.MasteryEvasion1, new[] { "After evading a hit, preserve rune shield recovery for {evasion.keep-rune|num} additional seconds" } },
            { Stat.MasteryEvasion2, new[] { "After evading a hit, your next primary attack sidesteps {evasion.countermove-distance|num} m away from the incoming blow",
                "Countermove expires after {evasion.countermove-window|num} s" } },
            { Stat.MasteryArmourbreak2, new[] { "Completely breaking armour creates an Armour Shard",
                "Base Armour Shard limit: {shard.limit|num}; lifetime: {shard.life|num} s",
                "Hitting the shard triggers an explosion: {shard.burst|pct} of its burst strength; base radius: {shard.radius|num} m",
                "The explosion breaks {shard.armour-break|pct} of affected enemies’ armour" } },
            { Stat.MasteryCarry1, new[] { "Give up {endurance.carry-share|pct} of your maximum carry weight", "Gain {endurance.carry-to-threshold|num} endurance threshold per carry weight given up" } },
            { Stat.MasteryCarry2, new[] { "Shield Charge knockback equals {charge.carry-push|num} per maximum carry weight instead of scaling with block power" } },
            { Stat.ThornsToArrow, new[] { "Arrow hits also deal your thorns damage", "×{thorns.arrow-speed|num} arrow projectile speed", "×{thorns.arrow-range|num} arrow flight duration" } },
            { Stat.ThornsContact, new[] { "On contact, deal your thorns damage to an enemy; each enemy can take this damage once every {thorns.contact-interval|num} s" } },
            { Stat.SpellBlockAnchor, new[] { "Starting a cast with your shield raised preserves blocking until the spell is released", "×{anchor.eitr|num} eitr cost with anchored casts" } },
            { Stat.MasteryPickaxes2, new[] { "Pickaxe hits shatter created ice crystals in one hit", "×{crystal.pick-burst|num} burst damage from crystals shattered by a pickaxe" } },
            { Stat.MasteryHealth1, new[] { "Gain {overheal.fort-share|num} Fortification per excess health restored" } },
            { Stat.CrystalImpact, new[] { "Ice crystal explosions also build stagger at ×{crystal.impact-stagger|num} their burst strength" } },
            { Stat.AirCastRecoil, new[] { "Airborne casts push you backwards at {air.recoil-per-eitr|num} m/s per eitr spent" } },
            { Stat.StealthDodge, new[] { "Dodging within {stealth.dodge-window|num} s after a kill silences movement for {stealth.silence|num} s" } },
            { Stat.BombBounceBurst, new[] { "Bomb ricochets lose no power: every touch explodes at full power" } },
            { Stat.BombSticky, new[] { "The first enemy hit attaches the bomb to the target; it explodes after {bomb.sticky-fuse|num} s" } },
            { Stat.BombDrop, new[] { "While airborne, drop a carried bomb every {bomb.every|num} s" } },
            { Stat.ThrowInventoryBomb, new[] { "On Dodge, throw a random carried bomb at a nearby enemy within {bomb.inventory-throw-range|num} m", "Inventory bomb throw cooldown: {bomb.inventory-throw-cooldown|num} s" } },
            { Stat.ParryReflectProjectile, new[] { "Parrying a projectile reflects it towards the attacker",
                "Reflected projectile speed: {reflect.speed|num} m/s, accelerating by {reflect.accel|num} m/s each second up to {reflect.max|num} m/s" } },
            { Stat.MasteryBleed1, new[] { "Primary attack killing blows spread {bleed.transplant-share|pct} of remaining Bleeding to another enemy",
                "Bleeding transfer target range: {ailment.spread-range|num} m" } },
            { Stat.MasteryBleed2, new[] { "Cleansing your Bleeding creates ground that carries {bleed.ground-share|pct} of the remaining Bleeding",
                "Bleeding ground base radius: {ground.radius|num} m; duration: {ground.seconds|num} s" } },
            { Stat.ThrownReturnOnImpact, new[] { "Thrown weapons return after their flight; automatic turnaround after {throw.flight-time|num} s",
                "Returning throws deal {throw.return.share|pct} of outgoing damage" } },
            { Stat.StrikeFocusFire, new[] { "Additional strikes may hit the original target at {strike.focus-damage|pct} of their usual damage" } },
            { Stat.MasteryAilmentres1, new[] { "At full rune shield, redirect {barrier.share|pct} of incoming ailment build-up into shield cost", "Spend {barrier.cost|num} rune shield per redirected point" } },
            { Stat.MasteryArmourattacks1, new[] { "Replace {butt.push-share|pct} of the blunt attack damage granted by armour with knockback",
                "Gain {melee.push-per-damage|num} knockback per damage exchanged" } },
            { Stat.MasteryStamina1, new[] { "When you lack stamina to block, pay {debt.health-per-stamina|num} health per missing stamina",
                "Requires health above {debt.health-floor|pct} of maximum health; cooldown: {debt.cooldown|num} s" } },
            { Stat.MasteryStamina2, new[] { "Parry stamina recovery restores eitr instead, at {breath.eitr-per-stamina|num} eitr per stamina" } },
            { Stat.MasteryLink3, new[] { "A willing linked ally hitting your raised shield is launched at {springboard.speed|num} m/s in their chosen direction", "Team Springboard cooldown: {springboard.cooldown|num} s" } },
            { Stat.MasteryFed2, new[] { "Convert {fed.shield-share|pct} of maximum health from active food to rune shield" } },
            { Stat.MasteryOnehand1, new[] { "After blocking, your next primary attack deals {intercept.share|pct} of its damage through the shield" } },
            { Stat.MasteryOnehand2, new[] { "One-handed alternative attacks step {onehand.step|num} m towards your aim" } },
            { Stat.MasteryAlternative1, new[] { "Primary attacks reserve {alt.stagger-carry|pct} of their stagger build-up for your next alternative attack",
                "Maximum stored bonus: +{alt.stagger-cap|pct} alternative attack stagger build-up; storage duration: {alt.stagger-window|num} s" } },
            { Stat.MasteryGlancing2, new[] { "After a Glancing Blow, add {glancing.reply-share|pct} of prevented damage to your next primary hit",
                "Stored damage limit: {glancing.reply-max|num}; expires after {glancing.reply-window|num} s" } },
            { Stat.MasteryOils3, new[] { "Weapon oils also apply to staves", "×{oil.staff-eitr|num} eitr cost with an oiled staff" } },
            { Stat.MasteryAuras2, new[] { "While blocking, your aura pulses at ×{aura.burst-strength|num} strength for {aura.burst-seconds|num} s",
                "Aura pulse cooldown: {aura.burst-cooldown|num} s" } },
            { Stat.MasteryMead1, new[] { "Restore a mead’s recovery evenly over {mead.measured-seconds|num} s instead of its ordinary delivery" } },
            { Stat.MasteryMead2, new[] { "Transfer {link.mead-share|pct} of a consumed mead’s healing to linked allies instead of receiving it yourself" } },
            { Stat.MasteryHealing2, new[] { "After blocking, your next shield alternative attack heals allies instead of dealing damage",
                "Restore {medic.heal-per-block|num} health per point of block power; base cone length: {medic.range|num} m" } },
            { Stat.MasteryCleanse1, new[] { "On Parry, remove 1 ailment from yourself", "Clean Parry cooldown: {cleanse.cooldown|num} s" } },
            { Stat.MasteryCleanse2, new[] { "Your cleanse removes 1 ailment from each linked ally instead of you", "When triggered by Clean Parry, shares its {cleanse.cooldown|num} s cooldown" } },
            { Stat.SporeOnImpact, new[] { "Attacks and spells hitting terrain or obstacles create a Spore",
                "Base Spore limit: {spore.limit|num}; lifetime: {spore.life|num} s",
                "Spore poison deals ×{spore.ailment-damage|num} ailment damage",
                "Spore presence emits {spore.presence|pct} of its strength as poison every {spore.tick|num} s in a base radius of {spore.radius|num} m",
                "Spore destruction spreads its ailments and bursts for {spore.poison|pct} of its strength as poison",
                "Base burst radius: ×{spore.burst-radius|num} presence radius; elemental hits anchor {spore.anchor-share|pct} of their component on the Spore" } },
            { Stat.SporeRelay, new[] { "Bursting Spores trigger your other Spores within ×{spore.relay-radius|num} their burst radius" } },
            { Stat.DrawHover, new[] { "Drawing a bow while airborne suspends you until {draw.hover-after|num} s after the shot",
                "Hovering costs {draw.hover-stamina|num} stamina per second" } },
            { Stat.FreeDualWield, new[] { "You can wield compatible one-handed weapons in both hands",
                "Off-hand strikes deal {dual.offhand-damage|pct} of that weapon’s damage", "Add {dual.offhand-stamina|pct} of the off-hand attack’s stamina cost to the swing" } },
            { Stat.DoubleJump, new[] { "+1 additional jump while airborne" } },
            { Stat.TrinketHandSlot, new[] { "+1 trinket slot while your shield hand is available" } },
            { Stat.DualShield, new[] { "You can wield 2 shields at the same time; both contribute to blocking" } },
            { Stat.DualUtility, new[] { "You can equip 2 utility items simultaneously" } },
            { Stat.StrikeCritDouble, new[] { "Critical strikes double the additional strikes of that attack: ×2" } },
            { Stat.KnockbackWave, new[] { "Your knockback pushes enemies within a base radius of {knockback.wave-radius|num} m at {knockback.wave-share|pct} of its strength" } },
            { Stat.KnockbackStagger, new[] { "Hits with at least {knockback.strong|num} outgoing knockback knock enemies off balance" } },
            { Stat.MasteryArea1, new[] { "Melee area attacks: the circle becomes a 90° cone with twice the original radius" } },
            { Stat.MasteryArea2, new[] { "Melee area attacks: the area splits into 2 zones, each with 50% of its area" } },
            { Stat.BombMine, new[] { "Thrown bombs become mines that last {bomb.mine-life|num} s" } },
            { Stat.BombReturnBlast, new[] { "After its first explosion, the bomb returns and explodes again for 100% of its damage" } },
            { Stat.MasteryHealing1, new[] { "Distribute 100% of excess healing between your linked allies, scaled by link effectiveness" } },
            { Stat.RegenToShield, new[] { "Redirect 100% of health regeneration to rune shield instead of health" } },
            { Stat.FoodNoDecay, new[] { "Food retains 100% of its resource bonuses until it expires" } },
            { Stat.FistDash, new[] { "Charged fist attacks dash towards the aimed target within {fist.dash-range|num} m", "Without an aimed target, charged fist attacks step {fist.free-step|num} m forward" } },
            { Stat.ChargeNextAttack, new[] { "Charges your next attack {event}" } },
            { Stat.BleedBurstPct, new[] { "On death, a bleeding enemy explodes for {value|pct} of its remaining Bleeding as physical damage within {bleed.burst-radius|num} m" } },
        };
    }
}
