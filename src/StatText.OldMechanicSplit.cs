/*
 * Turns one stat modifier into readable text for special mechanics and for character-tree stats.
 * MechanicSplit switches on the canonical stat key and writes a localized sentence into head.
 * Through rest it hands back the modifier with the subject tags it worded removed, and sometimes
 * also the source or gates, so the caller can render what is left. TreeWords picks a noun phrase
 * and lists the tags it claimed. TreePhraseHead renders that phrase, and TreePhraseTail renders
 * the unclaimed tags. Head and tail each call TreeWords on their own, so they agree only when
 * given the same modifier.
 */
using System.Collections.Generic;
using System.Linq;
using System;

namespace PassiveTree {
  public static partial class StatText {
    /// <summary>
    /// Returns false when no special wording fits. Every false path exits before head or rest is
    /// changed, so the caller then gets head null and rest equal to m.
    /// </summary>
    static bool MechanicSplit (Mod m, Func<string, string> paint, out string head, out Mod rest) {
      head = null;
      rest = m;
      // Canon folds key variants into one Stat, so each case below covers all spellings of its
      // mechanic.
      Stat a = Attrs.Canon(m.Key);
      switch (a) {
        case Stat.Restore:
        case Stat.RestoreOverTime: {
          Subject carrier = ChipOf(m, SubjectGroup.Resource);
          bool persists = a == Stat.RestoreOverTime;
          // A one-off Restore needs both a resource tag and a from-maximum source. The over-time
          // form can fall through to either amount branch below.
          if (!persists && (carrier == Subject.None || !OfMaximum(m.From))) return false;
          // This is the fallback span when no event gate gives a positive threshold.
          float span = 3f;
          // The span is read from the event gate rather than hard-coded.
          if (persists && m.Gates != null) foreach (Gate g in m.Gates) if (g.IsEvent && g.Threshold > 0f) { span = g.Threshold; break; }
          string amount;
          // Value is divided by Per to give a share of the maximum. Per is raised to at least
          // 0.0001, so Per 0 does not divide by zero. For example, Value 0.05 and Per 1 read as
          // the share 0.05 of the source.
          if (OfMaximum(m.From)) amount = string.Format(L.Id("ui.stats.share-of", "{0} of {1}"), V(m.Value / UnityEngine.Mathf.Max(0.0001f, m.Per), true, paint), AffixSources.Name(m.From));
          else if (m.From == AffixSource.None && carrier != Subject.None) amount = V(m.Value, false, paint) + " " + SubjectText.Say(carrier);
          else return false;
          head = persists
            ? string.Format(L.Id("ui.stats.restore-over", "Restore {0} over {1} s"), amount, Num(span))
            : string.Format(L.Id("ui.stats.restore", "Restore {0}"), amount);
          // Only the resource tag is dropped. The source is cleared as well, because the sentence
          // already names it.
          rest.Overs = Without(m, carrier);
          rest.From = AffixSource.None;
          return true;
        }
        case Stat.Recoup: {
          // If both tags are present, the LinkedAlly wording below takes priority over a damage
          // type.
          Subject dt = ChipOf(m, SubjectGroup.DamageType);
          string span = Num(Tunables.Of("recoup.seconds"));
          if (HasChip(m, Subject.LinkedAlly))
            head = string.Format(L.Id("ui.stats.recoup-link", "{0} of damage taken through a link is recovered as health over {1} s"), V(m.Value, true, paint), span);
          else if (dt != Subject.None)
            head = string.Format(L.Id("ui.stats.recoup-type", "{0} of {1} damage taken is recovered as health over {2} s"), V(m.Value, true, paint), Adj(dt), span);
          else return false;
          // Both candidate tags are removed whichever branch wrote the sentence, so neither is
          // labelled again.
          rest.Overs = Without(m, dt, Subject.LinkedAlly);
          return true;
        }
        case Stat.HealthRegenPct: {
          // Only flat regeneration has a special sentence. Other forms fall back to the caller's
          // generic text.
          if (m.Form != Form.Flat) return false;
          // Ballista is tested first. A mod carrying both tags gets the ballista sentence and
          // keeps Minion in rest.
          if (HasChip(m, Subject.Ballista)) {
            head = string.Format(L.Id("ui.stats.ballista-regen", "Ballistas restore {0} of maximum durability per second"), V(m.Value, true, paint));
            rest.Overs = Without(m, Subject.Ballista);
            return true;
          }
          if (!HasChip(m, Subject.Minion)) return false;
          head = string.Format(L.Id("ui.stats.minion-regen", "Minions regenerate {0} of maximum health per second"), V(m.Value, true, paint));
          rest.Overs = Without(m, Subject.Minion);
          return true;
        }
        case Stat.DamagePct: {
          // A More on minion damage behind a low-health test: the condition goes into the sentence.
          if (m.Form != Form.More || !HasChip(m, Subject.Minion) || m.Gates == null || !m.Gates.Any((Gate g) => g.When == Condition.ReceiverLowHealth)) return false;
          // A More multiplier is shown as a factor: Value 0.3 gives "×" followed by Num(1.3).
          string num = "×" + Num(1f + m.Value);
          // The factor is painted here directly, not through V, because it is not a percentage.
          head = string.Format(L.Id("ui.stats.minion-low-damage", "Minions on low health deal {0} damage"), paint == null ? num : paint(num));
          rest.Overs = Without(m, Subject.Minion);
          // Only the low-health gate is worded. Any other gates stay in rest, and an empty set
          // becomes null rather than an empty array.
          Gate[] left = m.Gates.Where(g => g.When != Condition.ReceiverLowHealth).ToArray();
          rest.Gates = left.Length == 0 ? null : left;
          return true;
        }
        case Stat.Backlash: {
          Subject ail = ChipOf(m, SubjectGroup.Ailment);
          // Ailments win over stagger when the mod carries both.
          if (ail == Subject.None) ail = ChipOf(m, SubjectGroup.Stagger);
          if (ail == Subject.None) return false;
          head = string.Format(L.Id("ui.stats.backlash", "{0} of the {1} build-up of your hits also applies to you"), V(m.Value, true, paint), Adj(ail));
          rest.Overs = Without(m, ail);
          return true;
        }
        case Stat.IgnoreWetWeakness: {
          Subject dt = ChipOf(m, SubjectGroup.DamageType);
          if (dt == Subject.None) return false;
          head = string.Format(L.Id("ui.stats.wet-keeps-resistance", "Being wet does not lower your {0} resistance"), Adj(dt));
          rest.Overs = Without(m, dt);
          return true;
        }
        case Stat.LeechToShield: {
          Subject dt = ChipOf(m, SubjectGroup.DamageType);
          if (dt == Subject.None) return false;
          head = string.Format(L.Id("ui.stats.leech-to-shield", "Leech of {0} damage restores rune shield instead of health"), Adj(dt));
          rest.Overs = Without(m, dt);
          return true;
        }
        case Stat.SpentShieldToHit: {
          Subject dt = ChipOf(m, SubjectGroup.DamageType);
          if (dt == Subject.None) return false;
          head = string.Format(L.Id("ui.stats.spent-shield-to-hit", "Spent rune shield is added to your next hit within {0} s as {1} damage"), Num(Tunables.Of("shield.spend-window")), Adj(dt));
          rest.Overs = Without(m, dt);
          return true;
        }
        // This case and RecoveryGuard always succeed and remove no tags, since their sentences
        // name no subject.
        case Stat.ShieldSpend:
          head = string.Format(L.Id("ui.stats.shield-spend", "{0} of current rune shield is spent"), V(m.Value, true, paint));
          return true;
        case Stat.RecoveryGuard:
          // The value is passed with false, the same flag used for plain amounts elsewhere here,
          // unlike the share-style values.
          head = string.Format(L.Id("ui.stats.recovery-guard", "Rune shield recharge is not interrupted for {0} s"), V(m.Value, false, paint));
          return true;
        case Stat.ShieldWear: {
          // The item type names which piece of gear takes the wear. Without one there is no
          // sentence.
          Subject it = ChipOf(m, SubjectGroup.ItemType);
          if (it == Subject.None) return false;
          head = string.Format(L.Id("ui.stats.shield-wear", "Damage absorbed by rune shield wears your {0} instead of hit wear: 1 durability per {1} absorbed"), SubjectText.Say(it), V(m.Value, false, paint));
          rest.Overs = Without(m, it);
          return true;
        }
        case Stat.OverflowToShield: {
          // The resource tag becomes the object of "Restoring". A mod without one falls back to
          // generic text.
          Subject r = ChipOf(m, SubjectGroup.Resource);
          if (r == Subject.None) return false;
          head = string.Format(L.Id("ui.stats.overflow-to-shield", "Restoring {0} while it is full fills the rune shield instead"), SubjectText.Say(r));
          rest.Overs = Without(m, r);
          return true;
        }
        case Stat.Linkable:
          if (!HasChip(m, Subject.Minion)) return false;
          head = L.Id("ui.stats.link-minions", "Links can target your minions");
          rest.Overs = Without(m, Subject.Minion);
          return true;
        case Stat.Transfer:
          if (!HasChip(m, Subject.Curse)) return false;
          head = L.Id("ui.stats.curse-transfer", "Your curses on the slain enemy move to the nearest enemy in your presence");
          rest.Overs = Without(m, Subject.Curse);
          return true;
        case Stat.DurationPct:
          // The form must be Flat or the enum default, which lets mods that never set a form still
          // match.
          if (!HasChip(m, Subject.Transferred) || !HasChip(m, Subject.Curse) || (m.Form != Form.Flat && m.Form != default(Form))) return false;
          head = string.Format(L.Id("ui.stats.transferred-curse-keep", "Transferred curses keep {0} of their remaining duration"), V(m.Value, true, paint));
          rest.Overs = Without(m, Subject.Transferred, Subject.Curse);
          return true;
        case Stat.AilmentSource: {
          if (!HasChip(m, Subject.Thorns)) return false;
          Subject c = ChipOf(m, SubjectGroup.Ailment);
          if (c == Subject.None) return false;
          head = string.Format(L.Id("ui.stats.thorns-build", "{0} of thorns damage also builds {1}"), V(m.Value, true, paint), Adj(c));
          rest.Overs = Without(m, Subject.Thorns, c);
          return true;
        }
        case Stat.Consume: {
          // A crit event gate changes the subject noun. The gate itself is stripped below along
          // with any hit gate.
          string verb = OnEventGate(m, Trigger.Crit) ? L.Id("ui.stats.consume-crits", "Critical hits") : L.Id("ui.stats.consume-hits", "Hits");
          if (HasChip(m, Subject.Corrosion))
            head = string.Format(L.Id("ui.stats.consume-break", "{0} consume a fully broken armour and deal {1} more damage"), verb, V(m.Value, true, paint));
          else if (HasChip(m, Subject.Bleeding))
            head = string.Format(L.Id("ui.stats.consume-bleed", "{0} consume the target's bleeding, dealing {1} of its remaining damage at once"), verb, V(m.Value, true, paint));
          else return false;
          // Both consume tags are removed even though only one chose the sentence.
          rest.Overs = Without(m, Subject.Corrosion, Subject.Bleeding);
          // The hit event gate is removed first, through a temporary modifier, then the crit event
          // gate is removed from that result.
          rest.Gates = WithoutEvent(WithoutEventMod(m, Trigger.Hit), Trigger.Crit);
          return true;
        }
        case Stat.RefundChance:
          // Both Attack and OfStamina are needed, because the sentence is specifically about an
          // attack's stamina cost.
          if (!HasChip(m, Subject.Attack) || !HasChip(m, Subject.OfStamina) || (m.Form != Form.Flat && m.Form != default(Form))) return false;
          head = string.Format(L.Id("ui.stats.chance-free-attack", "{0} chance to attack without spending stamina"), V(m.Value, true, paint));
          rest.Overs = Without(m, Subject.Attack, Subject.OfStamina);
          return true;
        case Stat.Conversion: {
          // Burning plus Spirit is checked before the general pair test, so ignite conversion gets
          // its own wording.
          if (HasChip(m, Subject.Burning) && HasChip(m, Subject.Spirit)) {
            head = L.Id("ui.stats.ignite-as-spirit", "Your ignites deal spirit damage instead of fire damage");
            rest.Overs = Without(m, Subject.Burning, Subject.Spirit);
            return true;
          }
          Subject from, to;
          // The damage-taken form needs the Self tag and a pair whose target type is set.
          if (!HasChip(m, Subject.Self) || !Conversion.DamagePair(m.Overs, out from, out to) || to == Subject.None) return false;
          head = string.Format(L.Id("ui.stats.conversion-taken", "{0} of {1} damage taken is taken as {2} damage"), V(m.Value, true, paint), Adj(from), Adj(to));
          rest.Overs = Without(m, Subject.Self, from, to);
          return true;
        }
        case Stat.PierceRamp: {
          string cap = null;
          Subject carrier = Subject.None;
          // The first entry in PierceCarriers that the mod carries is used, so the table order
          // decides ties.
          foreach ((Subject id, string en, string ru) in PierceCarriers)
            if (HasChip(m, id)) { cap = en; carrier = id; break; }
          if (cap == null) return false;
          // The localization key comes from the carrier's enum name, with the English word as the
          // fallback text. The cap is a tunable shown as a multiplier.
          head = string.Format(L.Id("ui.stats.pierce-ramp", "{0} more damage for each target already pierced by {1}, up to ×{2}"), V(m.Value, true, paint), L.Id("ui.stats.pierce-carrier." + carrier.ToString(), cap), Num(Tunables.Of("pierce.ramp-cap")));
          rest.Overs = Without(m, carrier);
          return true;
        }
        default:
          return false;
      }
    }

    /// <summary>
    /// Wraps WithoutEvent so it can be chained: the returned modifier already lacks one trigger's
    /// gate when the next removal runs on it.
    /// </summary>
    static Mod WithoutEventMod (Mod m, Trigger t) { m.Gates = WithoutEvent(m, t); return m; }

    // The character-tree noun phrases.
    static bool TreeWords (Mod m, out string word, out Subject[] used) {
      // A null tag list is treated as empty, so has() is simply false for every tag.
      Subject[] ovs = m.Overs ?? new Subject[0];
      Func<Subject, bool> has = id => Array.IndexOf(ovs, id) >= 0;
      string en = null, ru = null;
      List<Subject> skip = new List<Subject>();
      // Each claim overwrites the phrase but adds to the claimed tags. For example,
      // EffectivenessPct with both ItemArmour and SmallPassive reads "effect of allocated small
      // passives" and claims both tags.
      Action<string, string, Subject[]> claim = (e, r, s) => { en = e; ru = r; skip.AddRange(s); };
      Stat canon = Attrs.Canon(m.Key);
      if (canon == Stat.EffectivenessPct && has(Subject.ItemArmour)) claim("armour effectiveness", "эффективности брони", new[] { Subject.ItemArmour });
      if (canon == Stat.EffectivenessPct && has(Subject.SmallPassive)) claim("effect of allocated small passives", "эффекта взятых малых узлов", new[] { Subject.SmallPassive });
      // ConsumedBrewEffectPct always takes the mead wording, even without the ConsumedMead tag. In
      // this else-if chain, mead beats oil, rest, trinket and food.
      if ((canon == Stat.DurationPct || canon == Stat.PotencyPct || canon == Stat.ConsumedBrewEffectPct) && (has(Subject.ConsumedMead) || canon == Stat.ConsumedBrewEffectPct)) claim(canon == Stat.DurationPct ? "consumed mead duration" : "consumed mead effect", canon == Stat.DurationPct ? "длительности выпитой медовухи" : "эффекта выпитой медовухи", new[] { Subject.ConsumedMead, Subject.Mead });
      else if ((canon == Stat.DurationPct || canon == Stat.PotencyPct) && has(Subject.AppliedOil)) claim(canon == Stat.DurationPct ? "weapon oil duration" : "weapon oil effect", canon == Stat.DurationPct ? "длительности оружейного масла" : "эффекта оружейного масла", new[] { Subject.AppliedOil });
      else if ((canon == Stat.DurationPct || canon == Stat.PotencyPct) && has(Subject.RestedBonus)) claim(canon == Stat.DurationPct ? "Rested duration" : "Rested effect", canon == Stat.DurationPct ? "длительности отдыха" : "эффекта отдыха", new[] { Subject.RestedBonus });
      else if ((canon == Stat.DurationPct || canon == Stat.PotencyPct) && has(Subject.Trinket)) claim(canon == Stat.DurationPct ? "trinket duration" : "trinket effect", canon == Stat.DurationPct ? "длительности тринкетов" : "эффекта тринкетов", new[] { Subject.Trinket });
      else if ((canon == Stat.DurationPct || canon == Stat.PotencyPct) && has(Subject.FoodEffect)) claim(canon == Stat.DurationPct ? "food duration" : "food effect", canon == Stat.DurationPct ? "длительности еды" : "эффекта еды", new[] { Subject.FoodEffect });
      // Prefixes win over suffixes, and neither gives the generic affix wording. All three tags
      // are claimed either way.
      if (canon == Stat.EquipmentAffixEffectPct && has(Subject.Ring)) {
        bool prefixes = has(Subject.Prefixes);
        bool suffixes = has(Subject.Suffixes);
        claim(prefixes ? "ring prefix values" : suffixes ? "ring suffix values" : "ring affix values",
              prefixes ? "значений префиксов колец" : suffixes ? "значений суффиксов колец" : "значений аффиксов колец",
              new[] { Subject.Ring, Subject.Prefixes, Subject.Suffixes });
      }
      if (canon == Stat.EquipmentAffixEffectPct && has(Subject.Crossbows)) claim("crossbow modifier effect", "эффекта модификаторов арбалетов", new[] { Subject.Crossbows });
      if (canon == Stat.EquipmentAffixEffectPct) {
        // Quiver beats accessory. The Russian slot word is computed even when neither is present,
        // but it is only used inside the check below.
        string equippedSlot = has(Subject.ItemQuiver) ? "quiver" : has(Subject.ItemAccessory) ? "accessory" : null;
        string equippedRu = has(Subject.ItemQuiver) ? "колчана" : "аксессуаров";
        if (equippedSlot != null) {
          // The affix family stays in the noun phrase.
          string family = has(Subject.EquipmentOffensiveAffixes) ? "offensive "
                        : has(Subject.EquipmentDefensiveAffixes) ? "defensive "
                        : has(Subject.EquipmentResourceAffixes) ? "resource and recovery " : "";
          string familyRu = has(Subject.EquipmentOffensiveAffixes) ? "боевых "
                          : has(Subject.EquipmentDefensiveAffixes) ? "защитных "
                          : has(Subject.EquipmentResourceAffixes) ? "ресурсных и восстанавливающих " : "";
          // FromEquipped and every family tag are claimed, so none of them reappears as a suffix.
          claim(family + equippedSlot + " affix effect", "эффекта " + familyRu + "аффиксов " + equippedRu,
                new[] { Subject.ItemQuiver, Subject.ItemAccessory, Subject.FromEquipped,
                        Subject.EquipmentOffensiveAffixes, Subject.EquipmentDefensiveAffixes, Subject.EquipmentResourceAffixes });
        }
      }
      if ((canon == Stat.LinkRegenTransferPct || canon == Stat.ResourceLeechPct) &&
          (has(Subject.OfHealth) || has(Subject.OfStamina) || has(Subject.OfEitr) || has(Subject.OfShield))) {
        Subject resource = Subject.None;
        // The resource is chosen in the fixed order health, stamina, eitr, shield. The guard above
        // ensures one matches.
        foreach (Subject source in new[] { Subject.OfHealth, Subject.OfStamina, Subject.OfEitr, Subject.OfShield }) {
          if (has(source)) { resource = source; break; }
        }
        string enResource;
        // The default branch means rune shield. Given the guard, it is only reached for OfShield.
        switch (resource) { case Subject.OfHealth: enResource = "health"; break; case Subject.OfStamina: enResource = "stamina"; break; case Subject.OfEitr: enResource = "eitr"; break; default: enResource = "rune shield"; break; }
        string ruResource;
        switch (resource) { case Subject.OfHealth: ruResource = "здоровья"; break; case Subject.OfStamina: ruResource = "стамины"; break; case Subject.OfEitr: ruResource = "эйтра"; break; default: ruResource = "рунного щита"; break; }
        // For example, OfStamina gives "stamina regeneration shared with linked allies" for the
        // transfer stat and "stamina leech" for the leech stat.
        claim(canon == Stat.LinkRegenTransferPct ? enResource + " regeneration shared with linked allies" : enResource + " leech",
              canon == Stat.LinkRegenTransferPct ? "передаваемой союзникам регенерации " + ruResource : "похищения " + ruResource,
              new[] { resource });
      }
      if (canon == Stat.RangePct && has(Subject.Falloff)) {
        bool bows = has(Subject.Bows);
        bool crossbows = has(Subject.Crossbows);
        // Only one weapon tag narrows the phrase. Both or neither give the general shooting range.
        claim(bows && !crossbows ? "bow shooting effective range" : crossbows && !bows ? "crossbow shooting effective range" : "shooting effective range",
              bows && !crossbows ? "эффективной дальности стрельбы из луков" : crossbows && !bows ? "эффективной дальности стрельбы из арбалетов" : "эффективной дальности стрельбы",
              new[] { Subject.Falloff, Subject.Bows, Subject.Crossbows });
      } else if (canon == Stat.RangePct && has(Subject.Arrow) && has(Subject.Bolt)) {
        claim("arrow and bolt range", "дальности стрел и болтов", new[] { Subject.Arrow, Subject.Bolt });
      }
      // Pierce wording applies only when no earlier claim set a phrase, and it takes the first
      // listed carrier.
      if (canon == Stat.ProjectilePierce && en == null)
        foreach ((Subject id, string carrier, string carrierRu) in PierceCarriers)
          if (has(id)) { claim("targets pierced by " + carrier, "числа целей, которые пронзают " + carrierRu, new[] { id }); break; }
      used = skip.ToArray();
      // The key is built from the English phrase with spaces turned to hyphens, for example
      // "ui.tree.phrase.consumed-mead-duration".
      word = en == null ? null : L.Id("ui.tree.phrase." + en.Replace(' ', '-'), en);
      return word != null;
    }
    // The words without the gates.
    static string TreePhraseHead (Mod m, Func<string, string> paint = null) {
      // HeavyGrip has no noun phrase, so it gets a fixed two-line rule here.
      Stat canon = Attrs.Canon(m.Key);
      if (canon == Stat.HeavyGrip) {
        // Negative tunables are clamped, so the shown multiplier is at least ×1. For example, a
        // tunable of 0.5 shows ×1.5.
        string cost = Num(1f + Math.Max(0f, Tunables.Of("heavygrip.stamina")));
        if (paint != null) cost = paint(cost);
        return L.Id("ui.tree.heavy-grip.rule", "You can hold two-handed weapons in one hand") + "\n" +
          string.Format(L.Id("ui.tree.heavy-grip.cost", "×{0} attack stamina cost while your other hand is occupied"), cost);
      }
      string word; Subject[] used;
      // Null tells the caller this stat has no tree phrase.
      if (!TreeWords(m, out word, out used)) return null;
      // Subject.None is passed because the phrase itself already names what is affected.
      return AdjectiveLine(m, Subject.None, word, paint);
    }
    // Gate labels for what the words did not claim.
    static string TreePhraseTail (Mod m) {
      // An empty string means HeavyGrip has no suffix. This differs from null, which means there
      // is no tree phrase at all.
      if (Attrs.Canon(m.Key) == Stat.HeavyGrip) return "";
      string word; Subject[] used;
      if (!TreeWords(m, out word, out used)) return null;
      // Only the tags claimed by the phrase are removed. Gates and other tags stay, so AffixSuffix
      // labels just what the phrase left unsaid.
      Mod rest = m; rest.Overs = (m.Overs ?? new Subject[0]).Where(s => Array.IndexOf(used, s) < 0).ToArray();
      return AffixSuffix(rest);
    }
  }
}
