/*
 * Turns one stat modifier (a Mod) into tooltip text. MechanicSplit and CrossbowRecipeSplit try to
 * word a modifier as one full sentence. When they succeed, they return that sentence as head and a
 * rest modifier with the subjects, source, form or gates the sentence already names removed, so
 * those are not said again. For passive-tree nodes, TreeWords picks a short phrase for each
 * recognised stat and subject combination. TreePhraseHead puts that phrase on the line, and
 * TreePhraseTail hands the unused subjects to AffixSuffix. Small helpers query and filter the
 * modifier's subject list (Overs) and gate list (Gates), and they return null rather than an empty
 * array when nothing is left.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace PassiveTree
{
    public static partial class StatText
    {
        /// <summary>
        /// Each entry pairs a subject that can carry a pierce bonus with an English and a Russian
        /// phrase. Order sets priority: PierceRamp and TreeWords both stop at the first entry the
        /// modifier carries, so a modifier with both DrawSpeed and ItemType is worded by DrawSpeed.
        /// </summary>
        static readonly (Subject s, string en, string ru)[] PierceCarriers = {
            (Subject.ProjectileSpeedBonuses, "increased projectile speed", "увеличения скорости снарядов"),
            (Subject.DrawSpeed, "shooting draw speed", "скорости натяжения выстрела"),
            (Subject.RestMovementSpeed, "movement speed while resting", "скорости движения во время отдыха"),
            (Subject.ItemType, "weapon modifiers", "модификаторов оружия"),
        };

        /// <summary>
        /// Matches only a ModifierTransferPct modifier that carries all four of Self,
        /// ProjectileSpeedBonuses, DamageBonuses and Projectile. It returns true with a full
        /// sentence in head and rest stripped of those four subjects. On every false return, head
        /// is null and rest is still m.
        /// </summary>
        static bool CrossbowRecipeSplit(Mod m, Func<string, string> paint, out string head, out Mod rest)
        {
            head = null;
            rest = m;
            var slots = m.Overs ?? Array.Empty<Subject>();
            bool Has(Subject s) => Array.IndexOf(slots, s) >= 0;
            if (m.Key == Stat.ModifierTransferPct && Has(Subject.Self)
                && Has(Subject.ProjectileSpeedBonuses) && Has(Subject.DamageBonuses) && Has(Subject.Projectile))
            {
                // Once the subject pattern matches, only a Flat or None form is worded. Any other
                // form returns false before rest is touched.
                if (m.Form != Form.Flat && m.Form != Form.Native) return false;
                // Keeps every other subject in order, so further qualifiers still reach the
                // remaining text. An empty array is left here rather than null.
                rest.Overs = slots.Where(s => s != Subject.Self && s != Subject.ProjectileSpeedBonuses && s != Subject.DamageBonuses && s != Subject.Projectile).ToArray();
                // The sign is dropped because the sentence itself says which way the transfer
                // goes.
                var n = Num(Mathf.Abs(m.Value), true);
                head = string.Format(L.Id("affix.transfer.projectile-speed-to-damage", "{0} of increased projectile speed is added to projectile damage"), paint == null ? n : paint(n));
                return true;
            }
            return false;
        }

        // bare number
        static string V(float value, bool pct, Func<string, string> paint)
            => paint != null ? paint(Num(Mathf.Abs(value), pct)) : Num(Mathf.Abs(value), pct);

        /// <summary>
        /// Returns false when Overs is null, so callers can test subjects without a null check of
        /// their own.
        /// </summary>
        static bool HasChip(Mod m, Subject s) => m.Overs != null && Array.IndexOf(m.Overs, s) >= 0;

        /// <summary>
        /// Returns the first subject in Overs whose group is g, so the order of Overs decides which
        /// one wins when several match. Returns Subject.None when Overs is null or nothing matches.
        /// </summary>
        static Subject ChipOf(Mod m, SubjectGroup g)
        {
            if (m.Overs == null) return Subject.None;
            foreach (var c in m.Overs)
                if (SubjectGroups.Of(c) == g) return c;
            return Subject.None;
        }

        /// <summary>
        /// Returns null rather than an empty array when nothing remains. For example, Overs
        /// {Minion} minus Minion gives null, and so does a null Overs. Passing Subject.None removes
        /// nothing unless None is itself listed.
        /// </summary>
        static Subject[] Without(Mod m, params Subject[] used) { var r = (m.Overs ?? Array.Empty<Subject>()).Where(o => Array.IndexOf(used, o) < 0).ToArray(); return r.Length == 0 ? null : r; }

        /// <summary>
        /// Removes only plain event gates for trigger t, meaning gates with no condition and no
        /// object. Gates carrying a condition or an object stay. The result is null when Gates is
        /// null or every gate was removed. The predicate must stay identical to the one in
        /// OnEventGate so that the gate the sentence names is exactly the one dropped.
        /// </summary>
        static Gate[] WithoutEvent(Mod m, Trigger t)
        {
            if (m.Gates == null) return null;
            var r = m.Gates.Where(g => !(g.IsEvent && g.When == Condition.None && g.After == t && g.Over == Subject.None)).ToArray();
            return r.Length == 0 ? null : r;
        }

        // the gate is exactly this event, on the sentence's own object and no one's,
        // so the event names the moment and the sentence repeats neither it nor its object
        static bool OnEventGate(Mod m, Trigger t)
            => m.Gates != null && m.Gates.Any(g => g.IsEvent && g.When == Condition.None && g.After == t && g.Over == Subject.None);

        /// <summary>
        /// True for the four maximum-pool sources. These are the sources whose value the sentences
        /// word as a share of a pool, not as a flat amount.
        /// </summary>
        static bool OfMaximum(AffixSource s) => s == AffixSource.MaxHealth || s == AffixSource.MaxStamina || s == AffixSource.MaxEitr || s == AffixSource.MaxShield;

        /// <summary>
        /// Gives the subject's adjective wording, passed through Wiki.Wrap together with the
        /// subject itself.
        /// </summary>
        static string Adj(Subject s) => Wiki.Wrap(s, SubjectText.Adjective(s));

        /// <summary>
        /// Switches on the canonical stat key. Each case either declines with false, leaving head
        /// null and rest equal to m, or returns true with a whole sentence in head. In the true
        /// case, rest loses whatever the sentence already says: the subject it named, the source,
        /// the form or the matching gates. A case guarded by a when clause that does not hold
        /// matches no case and ends at the final false.
        /// </summary>
        static bool MechanicSplit(Mod m, Func<string, string> paint, out string head, out Mod rest)
        {
            head = null;
            rest = m;
            var key = Attrs.Canon(m.Key);
            switch (key)
            {
                // A More modifier of about −100% multiplies crit chance to zero, so it is worded
                // as a rule. The −0.999 bound tolerates float error: −1 matches, while −0.5 falls
                // through to the final false.
                case Stat.CritChance when m.Form == Form.More && m.Value <= -0.999f:
                    head = L.Id("ui.stats.never-crit", "Your hits are never critical strikes");
                    return true;
                case Stat.Restore:
                case Stat.RestoreOverTime:
                {
                    var resource = ChipOf(m, SubjectGroup.Resource);
                    bool over = key == Stat.RestoreOverTime;
                    // An instant restore of a resource in Inc form is read as a share of that
                    // resource's maximum. The resource is then removed from rest, and the form is
                    // set to Native so the remaining text does not add its own increased or
                    // reduced wording.
                    if (!over && resource != Subject.None && m.Form == Form.Inc)
                    {
                        head = string.Format(L.Id("ui.stats.restore", "Restore {0}"), string.Format(L.Id("ui.stats.share-of-max", "{0} of maximum {1}"), V(m.Value, true, paint), SubjectText.Say(resource)));
                        rest.Overs = Without(m, resource);
                        rest.Form = Form.Native;
                        return true;
                    }
                    // An instant restore that gets this far must have both a resource subject and
                    // a maximum-pool source. A restore over time needs only one of the two, which
                    // the next branches check.
                    if (!over && (resource == Subject.None || !OfMaximum(m.From))) return false;
                    // Over-time restores default to 3 seconds, unless an event gate carries a
                    // positive Threshold. In that case the first such threshold becomes the span.
                    float span = 3f;
                    if (over && m.Gates != null)
                        foreach (var g in m.Gates) if (g.IsEvent && g.Threshold > 0) { span = g.Threshold; break; }
                    string amt;
                    // The value is divided by Per, and Per is clamped to at least 0.0001 so that a
                    // zero Per cannot divide by zero. For example, Value 0.1 with Per 2 shows the
                    // figure for 0.05, followed by the source's name.
                    if (OfMaximum(m.From)) amt = string.Format(L.Id("ui.stats.share-of", "{0} of {1}"), V(m.Value / Mathf.Max(0.0001f, m.Per), true, paint), AffixSources.Name(m.From));
                    else if (m.From == AffixSource.None && resource != Subject.None) amt = V(m.Value, false, paint) + " " + SubjectText.Say(resource);
                    else return false;
                    // Both wordings fill the same amount text, and only the over-time one adds the
                    // span in seconds.
                    head = over ? string.Format(L.Id("ui.stats.restore-over", "Restore {0} over {1} s"), amt, Num(span, false)) : string.Format(L.Id("ui.stats.restore", "Restore {0}"), amt);
                    rest.Overs = Without(m, resource);
                    // The source is already named in the amount, so it is cleared here to keep the
                    // remaining text from repeating it.
                    rest.From = AffixSource.None;
                    return true;
                }
                // Only maximum-pool sources in Flat or None form are worded here. Any other
                // ShieldRegenPct modifier fails the guard and ends at the final false.
                case Stat.ShieldRegenPct when OfMaximum(m.From) && (m.Form == Form.Flat || m.Form == Form.Native):
                    // Recharging from the shield's own maximum needs no "as rune shield" wording.
                    // Any other pool is said to convert into shield, in the wording that follows.
                    if (m.From == AffixSource.MaxShield)
                    {
                        head = string.Format(L.Id("ui.stats.shield-recharge-own", "Recharge {0} per second"), string.Format(L.Id("ui.stats.share-of", "{0} of {1}"), V(m.Value / Mathf.Max(0.0001f, m.Per), true, paint), AffixSources.Name(m.From)));
                        rest.From = AffixSource.None;
                        return true;
                    }
                    head = string.Format(L.Id("ui.stats.shield-recharge-share", "Recharge {0} as rune shield per second"), string.Format(L.Id("ui.stats.share-of", "{0} of {1}"), V(m.Value / Mathf.Max(0.0001f, m.Per), true, paint), AffixSources.Name(m.From)));
                    rest.From = AffixSource.None;
                    return true;
                case Stat.DamageTakenPct:
                {
                    // Projectile takes precedence when both Projectile and Melee are present. More
                    // multipliers are left to the generic wording.
                    Subject style = HasChip(m, Subject.Projectile) ? Subject.Projectile : HasChip(m, Subject.Melee) ? Subject.Melee : Subject.None;
                    if (style == Subject.None || m.Form == Form.More) return false;
                    // V drops the sign, so the direction has to be carried by the word. For
                    // example, −0.1 is shown as the figure for 0.1 with "reduced".
                    string way = m.Value < 0 ? L.Id("ui.stats.reduced", "reduced") : L.Id("ui.stats.increased", "increased");
                    head = style == Subject.Projectile
                        ? string.Format(L.Id("ui.stats.taken-from-projectiles", "{0} {1} damage taken from projectiles"), V(m.Value, true, paint), way)
                        : string.Format(L.Id("ui.stats.taken-from-melee", "{0} {1} damage taken from melee hits"), V(m.Value, true, paint), way);
                    rest.Overs = Without(m, style);
                    return true;
                }
                case Stat.Recoup:
                {
                    var ofType = ChipOf(m, SubjectGroup.DamageType);
                    // The recovery span is not taken from the modifier. It is always the tunable
                    // recoup.seconds.
                    string span = Num(Tunables.Of("recoup.seconds"), false);
                    // Damage taken through a link takes precedence over a damage type. With
                    // neither of them present, the modifier is not worded here.
                    if (HasChip(m, Subject.LinkedAlly))
                        head = string.Format(L.Id("ui.stats.recoup-link", "{0} of damage taken through a link is recovered as health over {1} s"), V(m.Value, true, paint), span);
                    else if (ofType != Subject.None)
                        head = string.Format(L.Id("ui.stats.recoup-type", "{0} of {1} damage taken is recovered as health over {2} s"), V(m.Value, true, paint), Adj(ofType), span);
                    else return false;
                    rest.Overs = Without(m, HasChip(m, Subject.LinkedAlly) ? Subject.None : ofType, Subject.LinkedAlly);
                    return true;
                }
                case Stat.ResistancePct:
                {
                    // A None form is resolved to the stat's native form before checking for Flat.
                    // Any damage-type subject sends the modifier to the generic per-type wording,
                    // so only untyped flat resistance is worded as all resistances.
                    if ((m.Form == Form.Native ? Attrs.NativeForm(key) : m.Form) != Form.Flat || ChipOf(m, SubjectGroup.DamageType) != Subject.None) return false;
                    // The sign is written explicitly because Num receives the absolute value. The
                    // whole signed figure is painted as one unit.
                    string figure = (m.Value < 0 ? "−" : "+") + Num(Mathf.Abs(m.Value), true);
                    head = string.Format(L.Id("ui.stats.all-resistances", "{0} to all resistances"), paint == null ? figure : paint(figure));
                    return true;
                }
                case Stat.HealthRegenPct:
                    // Only Flat regeneration is worded here. Ballistas are checked first, then
                    // non-minion pool regeneration, then minions.
                    if (m.Form != Form.Flat) return false;
                    if (HasChip(m, Subject.Ballista))
                    {
                        head = string.Format(L.Id("ui.stats.ballista-regen", "Ballistas restore {0} of maximum durability per second"), V(m.Value, true, paint));
                        rest.Overs = Without(m, Subject.Ballista);
                        return true;
                    }
                    if (!HasChip(m, Subject.Minion))
                    {
                        // A non-minion regeneration needs a maximum-pool source to be read as a
                        // share of that pool. It uses the same Value/Per division as the restore
                        // case.
                        if (!OfMaximum(m.From)) return false;
                        head = string.Format(L.Id("ui.stats.regen-share", "Regenerate {0} per second"), string.Format(L.Id("ui.stats.share-of", "{0} of {1}"), V(m.Value / Mathf.Max(0.0001f, m.Per), true, paint), AffixSources.Name(m.From)));
                        rest.From = AffixSource.None;
                        return true;
                    }
                    head = string.Format(L.Id("ui.stats.minion-regen", "Minions regenerate {0} of maximum health per second"), V(m.Value, true, paint));
                    rest.Overs = Without(m, Subject.Minion);
                    return true;
                // Only a More damage multiplier for minions that is gated on the receiver's low
                // health is worded here.
                case Stat.DamagePct when m.Form == Form.More && HasChip(m, Subject.Minion) && m.Gates != null && m.Gates.Any(g => g.When == Condition.ReceiverLowHealth):
                {
                    // The multiplier is shown as one plus the value, so 0.5 becomes ×1.5 and −0.2
                    // becomes ×0.8.
                    var word = "×" + Num(1f + m.Value, false);
                    head = string.Format(L.Id("ui.stats.minion-low-damage", "Minions on low health deal {0} damage"), paint == null ? word : paint(word));
                    rest.Overs = Without(m, Subject.Minion);
                    // Every ReceiverLowHealth gate is dropped because "on low health" is now in
                    // the sentence. Other gates survive, and none surviving gives null.
                    var kept = m.Gates.Where(g => g.When != Condition.ReceiverLowHealth).ToArray();
                    rest.Gates = kept.Length != 0 ? kept : null;
                    return true;
                }
                case Stat.Backlash:
                {
                    // An ailment subject is preferred, and a stagger subject is the fallback. With
                    // neither present, nothing is worded here.
                    var ofTrouble = ChipOf(m, SubjectGroup.Ailment);
                    if (ofTrouble == Subject.None) ofTrouble = ChipOf(m, SubjectGroup.Stagger);
                    if (ofTrouble == Subject.None) return false;
                    head = string.Format(L.Id("ui.stats.backlash", "{0} of the {1} build-up of your hits also applies to you"), V(m.Value, true, paint), Adj(ofTrouble));
                    rest.Overs = Without(m, ofTrouble);
                    return true;
                }
                case Stat.IgnoreWetWeakness:
                {
                    // The modifier's value is not shown, because the sentence states a rule for
                    // one damage type.
                    var wetType = ChipOf(m, SubjectGroup.DamageType);
                    if (wetType == Subject.None) return false;
                    head = string.Format(L.Id("ui.stats.wet-keeps-resistance", "Being wet does not lower your {0} resistance"), Adj(wetType));
                    rest.Overs = Without(m, wetType);
                    return true;
                }
                case Stat.LeechToShield:
                {
                    var kindLeech = ChipOf(m, SubjectGroup.DamageType);
                    if (kindLeech == Subject.None) return false;
                    head = string.Format(L.Id("ui.stats.leech-to-shield", "Leech of {0} damage restores rune shield instead of health"), Adj(kindLeech));
                    rest.Overs = Without(m, kindLeech);
                    return true;
                }
                case Stat.SpentShieldToHit:
                {
                    var kindSpend = ChipOf(m, SubjectGroup.DamageType);
                    if (kindSpend == Subject.None) return false;
                    // The spend window comes from the tunable shield.spend-window, not from the
                    // modifier's value.
                    head = string.Format(L.Id("ui.stats.spent-shield-to-hit", "Spent rune shield is added to your next hit within {0} s as {1} damage"), Num(Tunables.Of("shield.spend-window"), false), Adj(kindSpend));
                    rest.Overs = Without(m, kindSpend);
                    return true;
                }
                case Stat.ShieldSpend:
                    // ShieldSpend, and RecoveryGuard after it, always match and leave rest
                    // unchanged, because neither names a subject.
                    head = string.Format(L.Id("ui.stats.shield-spend", "{0} of current rune shield is spent"), V(m.Value, true, paint));
                    return true;
                case Stat.RecoveryGuard:
                    // The value is a count of seconds, so it is formatted without the percentage
                    // flag.
                    head = string.Format(L.Id("ui.stats.recovery-guard", "Rune shield recharge is not interrupted for {0} s"), V(m.Value, false, paint));
                    return true;
                case Stat.ShieldWear:
                {
                    var wornItem = ChipOf(m, SubjectGroup.ItemType);
                    if (wornItem == Subject.None) return false;
                    // The value is the amount absorbed for each point of durability, so it is
                    // formatted without the percentage flag.
                    head = string.Format(L.Id("ui.stats.shield-wear", "Damage absorbed by rune shield wears your {0} instead of hit wear: 1 durability per {1} absorbed"), SubjectText.Say(wornItem), V(m.Value, false, paint));
                    rest.Overs = Without(m, wornItem);
                    return true;
                }
                case Stat.OverflowToShield:
                {
                    var pool = ChipOf(m, SubjectGroup.Resource);
                    if (pool == Subject.None) return false;
                    head = string.Format(L.Id("ui.stats.overflow-to-shield", "Restoring {0} while it is full fills the rune shield instead"), SubjectText.Say(pool));
                    rest.Overs = Without(m, pool);
                    return true;
                }
                // Linkable and Transfer are worded only with the Minion or Curse subject.
                // Otherwise the when guard fails and the modifier ends at the final false.
                case Stat.Linkable when HasChip(m, Subject.Minion):
                    head = L.Id("ui.stats.link-minions", "Links can target your minions");
                    rest.Overs = Without(m, Subject.Minion);
                    return true;
                case Stat.Transfer when HasChip(m, Subject.Curse):
                    head = L.Id("ui.stats.curse-transfer", "Your curses on the slain enemy move to the nearest enemy in your presence");
                    rest.Overs = Without(m, Subject.Curse);
                    return true;
                // Requires both the Transferred and Curse subjects and a Flat or None form, and
                // removes both subjects from rest.
                case Stat.DurationPct when HasChip(m, Subject.Transferred) && HasChip(m, Subject.Curse) && (m.Form == Form.Flat || m.Form == Form.Native):
                    head = string.Format(L.Id("ui.stats.transferred-curse-keep", "Transferred curses keep {0} of their remaining duration"), V(m.Value, true, paint));
                    rest.Overs = Without(m, Subject.Transferred, Subject.Curse);
                    return true;
                case Stat.AilmentSource:
                {
                    // Both Thorns and an ailment subject are needed. The ailment is the build-up
                    // that thorns damage now adds.
                    if (!HasChip(m, Subject.Thorns)) return false;
                    var builds = ChipOf(m, SubjectGroup.Ailment);
                    if (builds == Subject.None) return false;
                    head = string.Format(L.Id("ui.stats.thorns-build", "{0} of thorns damage also builds {1}"), V(m.Value, true, paint), Adj(builds));
                    rest.Overs = Without(m, Subject.Thorns, builds);
                    return true;
                }
                case Stat.Consume:
                {
                    // A plain Crit event gate turns the subject of the sentence into critical
                    // hits. Otherwise the sentence speaks of hits.
                    string onWhat = OnEventGate(m, Trigger.Crit) ? L.Id("ui.stats.consume-crits", "Critical hits") : L.Id("ui.stats.consume-hits", "Hits");
                    // Corrosion is checked before Bleeding. Both subjects are removed from rest
                    // below, whichever one was named.
                    if (HasChip(m, Subject.Corrosion)) head = string.Format(L.Id("ui.stats.consume-break", "{0} consume a fully broken armour and deal {1} more damage"), onWhat, V(m.Value, true, paint));
                    else if (HasChip(m, Subject.Bleeding)) head = string.Format(L.Id("ui.stats.consume-bleed", "{0} consume the target's bleeding, dealing {1} of its remaining damage at once"), onWhat, V(m.Value, true, paint));
                    else return false;
                    rest.Overs = Without(m, Subject.Corrosion, Subject.Bleeding);
                    // The plain Hit and Crit event clauses are dropped, because the sentence's
                    // subject already names the moment. Gates with conditions or objects remain.
                    rest.Gates = WithoutEvent(WithoutEventMod(m, Trigger.Hit), Trigger.Crit);
                    return true;
                }
                // Worded only for attacks that spend stamina and only in Flat or None form, so the
                // value reads as a chance.
                case Stat.RefundChance when HasChip(m, Subject.Attack) && HasChip(m, Subject.OfStamina) && (m.Form == Form.Flat || m.Form == Form.Native):
                    head = string.Format(L.Id("ui.stats.chance-free-attack", "{0} chance to attack without spending stamina"), V(m.Value, true, paint));
                    rest.Overs = Without(m, Subject.Attack, Subject.OfStamina);
                    return true;
                case Stat.Conversion:
                {
                    // Burning plus Spirit is a fixed rule with no figure. The value is not shown.
                    if (HasChip(m, Subject.Burning) && HasChip(m, Subject.Spirit))
                    {
                        head = L.Id("ui.stats.ignite-as-spirit", "Your ignites deal spirit damage instead of fire damage");
                        rest.Overs = Without(m, Subject.Burning, Subject.Spirit);
                        return true;
                    }
                    // Otherwise the modifier must carry Self, and Conversion.DamagePair must find
                    // a source and a non-None target damage type in Overs. This is the case of
                    // incoming damage converted on the wearer.
                    if (!HasChip(m, Subject.Self) || !Conversion.DamagePair(m.Overs, out var tfrom, out var tto) || tto == Subject.None) return false;
                    head = string.Format(L.Id("ui.stats.conversion-taken", "{0} of incoming {1} damage is converted to {2} damage"), V(m.Value, true, paint), Adj(tfrom), Adj(tto));
                    rest.Overs = Without(m, Subject.Self, tfrom, tto);
                    return true;
                }
                case Stat.PierceRamp:
                {
                    string kind = null;
                    var kindOf = Subject.None;
                    // The first carrier in PierceCarriers order decides the wording, and only that
                    // carrier is removed from rest.
                    foreach (var c in PierceCarriers)
                        if (HasChip(m, c.s)) { kind = c.en; kindOf = c.s; break; }
                    if (kind == null) return false;
                    // The localisation key is built from the carrier's enum name, and the English
                    // phrase is the fallback. The cap comes from the tunable pierce.ramp-cap.
                    head = string.Format(L.Id("ui.stats.pierce-ramp", "{0} more damage for each target already pierced by {1}, up to ×{2}"), V(m.Value, true, paint), L.Id("ui.stats.pierce-carrier." + kindOf, kind), Num(Tunables.Of("pierce.ramp-cap"), false));
                    rest.Overs = Without(m, kindOf);
                    return true;
                }
            }
            // Reached by keys with no case and by cases whose when guard fails. The outputs stay
            // as null and m.
            return false;
        }

        // drops a suffix's own event clause when the sentence names it, so it is shown once
        static Mod WithoutEventMod(Mod m, Trigger t) { m.Gates = WithoutEvent(m, t); return m; }

        // tree wording: independent adjective phrases that each start with a lowercase word
        // and say which of the modifier's objects the adjective qualifies
        static bool TreeWords(Mod m, out string word, out Subject[] used)
        {
            // Each rule that matches calls set, which records the phrase pair and adds the
            // subjects the phrase names to skip. skip becomes the used list, which TreePhraseTail
            // keeps out of the remaining text.
            var os = m.Overs ?? Array.Empty<Subject>();
            Func<Subject, bool> h = id => Array.IndexOf(os, id) >= 0;
            string en = null, ru = null;
            var skip = new List<Subject>();
            var cm = Attrs.Canon(m.Key);
            Action<string, string, Subject[]> set = (ea, ra, used2) => { en = ea; ru = ra; skip.AddRange(used2); };
            if (cm == Stat.EffectivenessPct && h(Subject.ItemArmour)) set("armour effectiveness", "эффективности брони", new[] { Subject.ItemArmour });
            if (cm == Stat.EffectivenessPct && h(Subject.SmallPassive)) set("effect of allocated small passives", "эффекта взятых малых узлов", new[] { Subject.SmallPassive });
            // DurationPct gets duration wording, while PotencyPct and ConsumedBrewEffectPct get
            // effect wording. ConsumedBrewEffectPct always takes the mead branch. Both mead
            // subjects are marked used, so neither reaches the remaining text.
            if (cm == Stat.DurationPct || cm == Stat.PotencyPct || cm == Stat.ConsumedBrewEffectPct)
            {
                bool eff = cm != Stat.DurationPct;
                if (h(Subject.ConsumedMead) || cm == Stat.ConsumedBrewEffectPct) set(eff ? "consumed mead effect" : "consumed mead duration", eff ? "эффекта выпитой медовухи" : "длительности выпитой медовухи", new[] { Subject.ConsumedMead, Subject.Mead });
                else if (h(Subject.AppliedOil)) set(eff ? "weapon oil effect" : "weapon oil duration", eff ? "эффекта оружейного масла" : "длительности оружейного масла", new[] { Subject.AppliedOil });
                else if (h(Subject.RestedBonus)) set(eff ? "Rested effect" : "Rested duration", eff ? "эффекта отдыха" : "длительности отдыха", new[] { Subject.RestedBonus });
                else if (h(Subject.Trinket)) set(eff ? "trinket effect" : "trinket duration", eff ? "эффекта тринкетов" : "длительности тринкетов", new[] { Subject.Trinket });
                else if (h(Subject.FoodEffect)) set(eff ? "food effect" : "food duration", eff ? "эффекта еды" : "длительности еды", new[] { Subject.FoodEffect });
            }
            if (cm == Stat.EquipmentAffixEffectPct && h(Subject.Ring))
            {
                // Prefixes take precedence over suffixes, and with neither present the phrase
                // covers all ring affixes. All three subjects are marked used either way.
                bool pre = h(Subject.Prefixes), suf = h(Subject.Suffixes);
                set(pre ? "ring prefix values" : suf ? "ring suffix values" : "ring affix values", pre ? "значений префиксов колец" : suf ? "значений суффиксов колец" : "значений аффиксов колец", new[] { Subject.Ring, Subject.Prefixes, Subject.Suffixes });
            }
            if (cm == Stat.EquipmentAffixEffectPct && h(Subject.Crossbows)) set("crossbow modifier effect", "эффекта модификаторов арбалетов", new[] { Subject.Crossbows });
            if (cm == Stat.EquipmentAffixEffectPct && h(Subject.ItemShield)) set("bonuses from the equipped shield", "бонусов надетого щита", new[] { Subject.ItemShield });
            if (cm == Stat.EquipmentAffixEffectPct)
            {
                // Quiver takes precedence over accessory. With neither present, slot is null and
                // no phrase is set by this block.
                string slot = h(Subject.ItemQuiver) ? "quiver" : h(Subject.ItemAccessory) ? "accessory" : null;
                string slotRu = h(Subject.ItemQuiver) ? "колчана" : "аксессуаров";
                if (slot != null)
                {
                    // The optional category word keeps its trailing space. For example, ItemQuiver
                    // with EquipmentDefensiveAffixes gives "defensive quiver affix effect".
                    string kind = h(Subject.EquipmentOffensiveAffixes) ? "offensive " : h(Subject.EquipmentDefensiveAffixes) ? "defensive " : h(Subject.EquipmentResourceAffixes) ? "resource and recovery " : "";
                    string kindRu = h(Subject.EquipmentOffensiveAffixes) ? "боевых " : h(Subject.EquipmentDefensiveAffixes) ? "защитных " : h(Subject.EquipmentResourceAffixes) ? "ресурсных и восстанавливающих " : "";
                    set(kind + slot + " affix effect", "эффекта " + kindRu + "аффиксов " + slotRu, new[] { Subject.ItemQuiver, Subject.ItemAccessory, Subject.FromEquipped, Subject.EquipmentOffensiveAffixes, Subject.EquipmentDefensiveAffixes, Subject.EquipmentResourceAffixes });
                }
            }
            if (cm == Stat.LinkRegenTransferPct)
            {
                var which = Subject.None;
                // Takes the first of the health, stamina, eitr and shield subjects present. With
                // none present, name stays null and no phrase is set.
                foreach (var wh in new[] { Subject.OfHealth, Subject.OfStamina, Subject.OfEitr, Subject.OfShield }) if (h(wh)) { which = wh; break; }
                string name = which switch { Subject.OfHealth => "health", Subject.OfStamina => "stamina", Subject.OfEitr => "eitr", Subject.OfShield => "rune shield", _ => null };
                string nameRu = which switch { Subject.OfHealth => "здоровья", Subject.OfStamina => "стамины", Subject.OfEitr => "эйтра", Subject.OfShield => "рунного щита", _ => null };
                if (name != null) set(name + " regeneration shared with linked allies", "передаваемой союзникам регенерации " + nameRu, new[] { which });
            }
            // Falloff wording names bows only when crossbows are absent, and crossbows only when
            // bows are absent. Both or neither give the general range phrase.
            if (cm == Stat.RangePct && h(Subject.Falloff))
            {
                bool bows = h(Subject.Bows), cb = h(Subject.Crossbows);
                set(bows && !cb ? "bow shooting effective range" : cb && !bows ? "crossbow shooting effective range" : "shooting effective range", bows && !cb ? "эффективной дальности стрельбы из луков" : cb && !bows ? "эффективной дальности стрельбы из арбалетов" : "эффективной дальности стрельбы", new[] { Subject.Falloff, Subject.Bows, Subject.Crossbows });
            }
            else if (cm == Stat.RangePct && h(Subject.Arrow) && h(Subject.Bolt)) set("arrow and bolt range", "дальности стрел и болтов", new[] { Subject.Arrow, Subject.Bolt });
            // The pierce phrase is used only when no earlier rule set a phrase. It takes the first
            // matching carrier, in table order.
            if (cm == Stat.ProjectilePierce && en == null)
                foreach (var pc in PierceCarriers) if (h(pc.s)) { set("targets pierced by " + pc.en, "числа целей, которые пронзают " + pc.ru, new[] { pc.s }); break; }
            used = skip.ToArray();
            // The localisation key is the English phrase with spaces turned into hyphens. For
            // example, "armour effectiveness" becomes ui.tree.phrase.armour-effectiveness.
            word = en == null ? null : L.Id("ui.tree.phrase." + en.Replace(' ', '-'), en);
            return word != null;
        }

        /// <summary>
        /// HeavyGrip returns two lines, a rule and its stamina cost. Other stats return the tree
        /// phrase through AdjectiveLine, or null when TreeWords has no phrase for the modifier.
        /// </summary>
        static string TreePhraseHead(Mod m, Func<string, string> paint = null)
        {
            // The cost multiplier is one plus the heavygrip.stamina tunable, with a negative
            // tunable clamped to zero. For example, 0.25 shows ×1.25, and −0.1 shows ×1.
            if (Attrs.Canon(m.Key) == Stat.HeavyGrip)
                return L.Id("ui.tree.heavy-grip.rule", "You can hold two-handed weapons in one hand") + "\n" + string.Format(L.Id("ui.tree.heavy-grip.cost", "×{0} attack stamina cost while your other hand is occupied"), paint == null ? Num(1f + Mathf.Max(0f, Tunables.Of("heavygrip.stamina")), false) : paint(Num(1f + Mathf.Max(0f, Tunables.Of("heavygrip.stamina")), false)));
            return TreeWords(m, out var s, out var used) ? AdjectiveLine(m, Subject.None, s, paint) : null;
        }
        /// <summary>
        /// Pairs with TreePhraseHead. An empty string means HeavyGrip leaves nothing for the
        /// remaining text, while null means no tree phrase applies. Otherwise the subjects the
        /// phrase used are removed and the rest goes to AffixSuffix.
        /// </summary>
        static string TreePhraseTail(Mod m)
        {
            if (Attrs.Canon(m.Key) == Stat.HeavyGrip) return "";
            if (!TreeWords(m, out var s, out var used)) return null;
            var c = m;
            // Filters with the used list from this call's own TreeWords run, which matches the
            // phrase the head shows for the same modifier.
            c.Overs = (m.Overs ?? Array.Empty<Subject>()).Where(o => Array.IndexOf(used, o) < 0).ToArray();
            return AffixSuffix(c);
        }
    }
}
