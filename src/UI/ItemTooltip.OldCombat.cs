/*
 * Fills a tooltip model for one item with its damage, consumable, combat, defence, modifier,
 * projectile and loot data. Each builder reads the item's own data and a preview under TipStats,
 * then appends facts, damage types, titled sections of rows or affix cards to the shared Model.
 * Several builders read the game's own tooltip lines and claim them with Take or by setting
 * Line.Taken, so no value prints twice. Delta, FactorDelta and Bonus turn a current value and a
 * previewed value into text, showing the difference in the gain or loss colour. The crit preview
 * briefly sets GearEvaluator.TooltipItem and clears it in a finally block.
 */
using BepInEx;
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using PassiveTree.Loot;

namespace PassiveTree.UI
{
    // RENDERS AN ITEM'S HOVER/SHOW POPUP UI.
    // Vanilla builds this dialog into a pre-pooled TEXT box, so a bordered,
    // sectioned panel of our own is injected instead.

    public static partial class ItemTooltip
    {
        /// <summary>
        /// Maps a tooltip damage token to the matching field of a damage struct. Any other token
        /// gives 0, so the damage loop skips it unless the preview has damage of that type.
        /// </summary>
        private static float Of(HitData.DamageTypes d, string token)
        {
            switch (token)
            {
                case "$inventory_damage":    return d.m_damage;
                case "$inventory_blunt":     return d.m_blunt;
                case "$inventory_slash":     return d.m_slash;
                case "$inventory_pierce":    return d.m_pierce;
                case "$inventory_fire":      return d.m_fire;
                case "$inventory_frost":     return d.m_frost;
                case "$inventory_lightning": return d.m_lightning;
                case "$inventory_poison":    return d.m_poison;
                case "$inventory_spirit":    return d.m_spirit;
                default:                     return 0f;
            }
        }

        // Brew and food strengths, one fact per stamped bonus.
        private static void ConsumableFacts(Model m, ItemDrop.ItemData item)
        {
            // Power and Keep are fractions, so a power of 0.25 shows as "+25%". A potion labels it
            // Strength and any other brew labels it Potency. A fact is added only for a positive
            // value.
            BrewKind kind = Brewing.Kind(item);
            float pow = Brewing.Power(item);
            if (pow > 0f) m.Facts.Add(new Core { Token = "$pt_consumable_power", Label = kind == BrewKind.Potion ? L.Id("ui.item.strength", "Strength") : L.Id("ui.item.potency", "Potency"), Value = "+" + Mathf.RoundToInt(pow * 100f) + "%", Own = false, Master = true });

            // Brew duration. Like power, it is added only when positive.
            float keep = Brewing.Keep(item);
            if (keep > 0f) m.Facts.Add(new Core { Token = "$pt_consumable_duration", Label = L.Id("ui.item.duration-label", "Duration"), Value = "+" + Mathf.RoundToInt(keep * 100f) + "%", Own = false, Master = true });

            // The food sliders, stamped per instance by the crafting pass.
            float food = Crafting.Stamped(item, "pt.food");
            // Food values are stamped on each item as fractions. A satiety stamp of 0.1 shows
            // "+10%".
            if (food > 0f) m.Facts.Add(new Core { Token = "$pt_food_satiety", Label = L.Id("ui.item.satiety", "Satiety"), Value = "+" + Mathf.RoundToInt(food * 100f) + "%", Own = false, Master = true });
            float foodDur = Crafting.Stamped(item, "pt.fooddur");
            // Uses the same token and label as the brew duration row.
            if (foodDur > 0f) m.Facts.Add(new Core { Token = "$pt_consumable_duration", Label = L.Id("ui.item.duration-label", "Duration"), Value = "+" + Mathf.RoundToInt(foodDur * 100f) + "%", Own = false, Master = true });

            // Freshness works as a flag: any positive stamp shows a sentence instead of a number.
            if (Crafting.Stamped(item, "pt.foodfresh") > 0f)
                m.Facts.Add(new Core { Token = "$pt_food_fresh", Label = L.Id("ui.item.freshness", "Freshness"), Value = L.Id("ui.item.does-not-fade", "does not fade"), Own = false, Master = true });
        }

        // The damage per type, with the previewed bonus beside it and the skill range below.
        private static void Damage(Model m, ItemDrop.ItemData item, int quality, float world)
        {
            // LinkStaves items get no damage rows, no range and no total.
            if (LinkStaves.Is(item)) return;
            ItemDrop.ItemData.SharedData s = item.m_shared;
            // vanilla is the game's damage at this quality and world level. cut is the same damage
            // plus any active oil element. persession is the damage previewed under the tooltip's
            // stat set.
            HitData.DamageTypes vanilla = item.GetDamage(quality, world);
            HitData.DamageTypes cut = vanilla;
            LocalAdd(item, ref cut);
            HitData.DamageTypes persession = Preview.Typed(item, TipStats, null);
            // Both bounds start at 1, so with no plan and no local player the range is the
            // unscaled previewed total.
            float lo = 1f, hi = 1f;
            // A planned weapon prices at the planned skill center.
            Player player = Player.m_localPlayer;
            StatSet planned = TipStats;
            // With a planned stat set and a skill that has an attribute, the range is the planned
            // skill center ±0.15, with the low end floored at 0. For example, a center of 0.5
            // gives 0.35–0.65 and a center of 0.1 gives 0–0.25.
            if (planned != null && StatText.HasAttribute(s.m_skillType))
            {
                float c = StatText.SkillCenter(s.m_skillType, planned, item);
                lo = Mathf.Max(0f, c - 0.15f);
                hi = c + 0.15f;
            }
            else if (player != null) player.GetSkills().GetRandomSkillRange(out lo, out hi, s.m_skillType);
            bool timed = Timed(item);
            float total = 0f, range = 0f;
            foreach (string t in DamageTokens)
            {
                float v = Of(cut, t);
                float full = Of(vanilla, t);
                float per = Of(persession, t);
                // A type is shown only when it has current damage or a preview of at least 0.5.
                if (v == 0f && per < 0.5f) continue;
                total += v;
                range += Mathf.Max(0f, per);
                // A type counts as upgraded when the oil moved it by at least 0.5. It is then not
                // marked Own, and it is marked Timed only when an oil is active and the vanilla
                // damage for that type was under 0.5.
                bool upgraded = Mathf.Abs(v - full) >= 0.5f;
                // The second value is the preview minus the current damage. For example, 40 now
                // and 52 previewed gives "+12", while a preview of 35 gives a red "−5".
                float second = Mathf.Max(0f, per) - v;   // negative lands red, positive stays cyan
                m.Types.Add(new Core { Token = t, Label = LabelOf(t), Own = !upgraded, Timed = upgraded && full < 0.5f && timed,
                    Value = Mathf.RoundToInt(v).ToString(), Second = Bonus(second), SecondBad = second < 0f });
            }
            // With no damage rows, no range and no total are written.
            if (m.Types.Count == 0) return;
            // range sums the positive previewed damage and is scaled by the skill bounds. For
            // example, 60 with bounds 0.35 and 0.65 gives "(21–39)".
            m.Range = "(" + Mathf.RoundToInt(range * lo) + "–" + Mathf.RoundToInt(range * hi) + ")";
            // A total and its bonus appear only when there is more than one damage type. The bonus
            // is the previewed sum minus the current sum.
            if (m.Types.Count > 1)
            {
                float bonus = range - total;
                m.Total = Mathf.RoundToInt(total).ToString(); m.Bonus = Bonus(bonus); m.BonusBad = bonus < 0f;
            }
        }

        // A thrown mead's damage, shown only while the bottle-in-hand stat is held.
        private static void MeadThrow(Model m, ItemDrop.ItemData item)
        {
            // Mead throw damage needs a current progress, the BottleInHand stat and a mead item.
            StatSet set = Progress.Current?.Stats;
            if (set == null || !set.Has(Stat.BottleInHand) || !MeadJarl.IsMead(item)) return;
            // The preview uses TipStats when it is set and falls back to the live stat set
            // otherwise.
            StatSet view = TipStats; if (view == null) view = set;
            // Both the base and the previewed damage are taken at a factor of 1. The rows compare
            // them type by type.
            HitData.DamageTypes m4 = MeadJarl.BaseDamage(item, 1f);
            HitData.DamageTypes m5 = MeadJarl.PreviewDamage(view, item, 1f);
            foreach (DmgType t in DamageModel.All)
            {
                float v = DamageModel.Get(ref m4, t);
                // Only types with positive base damage get a row.
                if (v <= 0f) continue;
                // The token comes from the lowercased type name, so it shares labels with the
                // weapon damage rows.
                string token = "$inventory_" + t.ToString().ToLowerInvariant();
                float second = Mathf.Max(0f, DamageModel.Get(ref m5, t)) - v;
                m.Types.Add(new Core { Token = token, Label = LabelOf(token), Value = Mathf.RoundToInt(v).ToString(), Second = Bonus(second), SecondBad = second < 0f });
            }
            // The slow fact clamps the tunable to 0..1, so 0.3 shows "−30%". It then adds the
            // duration in seconds with at most one decimal.
            if (MeadJarl.Slows(item)) m.Facts.Add(new Core { Token = "$item_movement_modifier", Label = L.Id("ui.item.mead-slow", "Slows the enemy hit"), Value = "−" + Mathf.RoundToInt(Mathf.Clamp01(Tunables.Of("meadjarl.slow")) * 100f) + "% " + Tunables.Of("meadjarl.slow-seconds").ToString("0.#") + " s" });
        }

        // A signed whole number, or null when it rounds to nothing.
        private static string Bonus(float v)
        {
            // A value under 0.5 in size would round to nothing, so null is returned and no second
            // value is drawn. For example, 12.6 gives "+13" and −3.2 gives "−3", using the minus
            // sign character.
            if (Mathf.Abs(v) < 0.5f) return null;
            return (v > 0f ? "+" : "−") + Mathf.Abs(Mathf.RoundToInt(v));
        }

        // The current number, then the swing to the full one in the gain or loss colour.
        private static string Delta(float own, float full, string fmt = "0.#", string prefix = "", string suffix = "", bool lowerIsBetter = false)
        {
            // The own value is always printed, with the prefix and suffix around it.
            string s = prefix + own.ToString(fmt) + suffix;
            float d = full - own;
            // Differences are hidden when under 0.5 for whole-number formats and under 0.05
            // otherwise.
            if (Mathf.Abs(d) < (fmt == "0" ? 0.5f : 0.05f)) return s;
            string sign = d > 0f ? "+" : "−";
            // With lowerIsBetter set, a drop counts as a gain. For example, own 1.2 and full 1.0
            // gives "1.2 s" followed by "−0.2 s" in the gain colour.
            bool good = lowerIsBetter ? d < 0f : d > 0f;
            return s + "  <color=#" + ColorUtility.ToHtmlStringRGB(good ? Plus : Bad) + ">" + sign + prefix + Mathf.Abs(d).ToString(fmt) + suffix + "</color>";
        }

        // The same as Delta, for a multiplier.
        private static string FactorDelta(float own, float full)
        {
            // Multipliers hide differences under 0.005, and a rise always counts as a gain. For
            // example, own 1.5 and full 1.75 gives "×1.5" followed by "+0.25".
            float d = full - own;
            string s = "×" + own.ToString("0.##");
            if (Mathf.Abs(d) < 0.005f) return s;
            return s + "  <color=#" + ColorUtility.ToHtmlStringRGB(d > 0f ? Plus : Bad) + ">" + (d > 0f ? "+" : "−") + Mathf.Abs(d).ToString("0.##") + "</color>";
        }

        // Adds an active oil's element to the damage.
        private static void LocalAdd(ItemDrop.ItemData item, ref HitData.DamageTypes d)
        {
            // Item1 of the Oils.On result is the active oil, and with none the damage is left
            // unchanged. Only the four elements listed add anything; an oil of any other type adds
            // nothing.
            Oils.Kind active = Oils.On(item).Item1; if (active == null) return;
            float amount = Oils.Amount(item);
            switch (active.Type)
            {
                case HitData.DamageType.Fire: d.m_fire += amount; return;
                case HitData.DamageType.Frost: d.m_frost += amount; return;
                case HitData.DamageType.Lightning: d.m_lightning += amount; return;
                case HitData.DamageType.Poison: d.m_poison += amount; return;
            }
        }

        /// <summary>
        /// An item's damage counts as timed whenever an oil is active on it.
        /// </summary>
        private static bool Timed(ItemDrop.ItemData item) { return Oils.On(item).Item1 != null; }

        // The elemental rows tint themselves, and the neutral kinds stay plain.
        private static UnityEngine.Color TintOf(string token)
        {
            // Fire, frost, lightning, poison and spirit take the damage-number tint, and every
            // other token uses the plain label colour.
            switch (token)
            {
                case "$inventory_fire":      return DamageNumbers.Tint(DamageNumbers.Kind.Fire);
                case "$inventory_frost":     return DamageNumbers.Tint(DamageNumbers.Kind.Frost);
                case "$inventory_lightning": return DamageNumbers.Tint(DamageNumbers.Kind.Lightning);
                case "$inventory_poison":    return DamageNumbers.Tint(DamageNumbers.Kind.Poison);
                case "$inventory_spirit":    return DamageNumbers.Tint(DamageNumbers.Kind.Spirit);
                default:                     return Label;
            }
        }

        // COMBAT: gear's own combat modifiers, together with the usage rows.
        private static void Combat(Model m, ItemDrop.ItemData item, int quality)
        {
            // Shows one percentage when both odds match, or "x% / y% alt" when they differ.
            string Pct((float, float) odds)
            {
                string text = Mathf.RoundToInt(odds.Item1 * 100f) + "%";
                if (Mathf.Approximately(odds.Item1, odds.Item2)) return text;
                return text + " / " + Mathf.RoundToInt(odds.Item2 * 100f) + "% " + L.Id("ui.item.alt-short", "alt");
            }

            // Shields return before Usage is touched, so their usage rows stay in the model.
            // Without Details, Usage is cleared and no combat section is built.
            ItemDrop.ItemData.SharedData s = item.m_shared;
            // Shields get nothing here.
            if (s.m_itemType == ItemDrop.ItemData.ItemType.Shield) return;

            // A quiet tooltip shows no sections at all. Plain vanilla.
            if (!Details) { m.Usage.Clear(); return; }

            // The usage rows move into this section and Usage is cleared, so they appear only
            // once.
            Section sec = new Section { Title = L.Id("ui.item.combat", "COMBAT") };
            foreach (Core c in m.Usage) sec.Rows.Add(new Row(c.Token, c.Label, c.Value, Val));
            m.Usage.Clear();   // rebuilt as one section with the weapon facts

            // Effective block strength and parry force, including the block-power rolls.
            float blockScale = 1f + PassiveTree.Loot.GearEvaluator.Local(item, Stat.BlockPowerPct);
            // The block-power rolls scale the base block. For example, a local bonus of 0.2 makes
            // 40 into 48. The dim bracketed number scales the game's block tooltip value by the
            // same factor.
            float block = item.GetBaseBlockPower(quality) * blockScale;
            if (block > 1f)
                sec.Rows.Add(new Row("$item_blockarmor", LabelOf("$item_blockarmor"),
                    Delta(block, Preview.Block(item, quality, TipStats), "0") + "  <color=#" + ColorUtility.ToHtmlStringRGB(Second) + ">(" + (item.GetBlockPowerTooltip(quality) * blockScale).ToString("0") + ")</color>", Val));
            float force = item.GetDeflectionForce(quality);
            // Deflection force is shown plainly, with no preview.
            if (force > 1f) sec.Rows.Add(new Row("$item_blockforce", LabelOf("$item_blockforce"), force.ToString("0"), Val));
            // The parry multiplier is shown only above ×1, with the previewed parry as its
            // difference.
            if (s.m_timedBlockBonus > 1f) sec.Rows.Add(new Row("$item_parrybonus", LabelOf("$item_parrybonus"), FactorDelta(s.m_timedBlockBonus, Preview.Parry(item, TipStats)), Val));
            if (s.m_perfectBlockAdrenaline > 0f) sec.Rows.Add(new Row("$item_parryadrenaline", LabelOf("$item_parryadrenaline"), s.m_perfectBlockAdrenaline.ToString("0.#"), Val));

            // The affix profile is built with the projectile flag of this weapon's attack. The
            // crit, speed and spell checks below all read it.
            WeaponProfile profile = WeaponAffixes.For(item, ProjectileMods.IsProjectileAttack(s.m_attack), false, null);
            // The crit chance the hit is rolled with - base plus the worn armor's crit.
            if (SortOf(item) == DamageBucket.Melee)
            {
                // The rows from here to the speed row appear only for items sorted into the Melee
                // bucket. Base crit is the flat base plus flat local crit, times one plus percent
                // local crit. For example, (0.05 + 0.02) × 1.1 = 0.077, shown as 7.7%.
                float critBase = (CritBase.Of(profile) + PassiveTree.Loot.GearEvaluator.LocalForm(item, Stat.CritChance, true))
                    * (1f + PassiveTree.Loot.GearEvaluator.LocalForm(item, Stat.CritChance, false));
                // TooltipItem is set only around the crit preview and is cleared in finally, so an
                // exception in the preview cannot leave it set.
                PassiveTree.Loot.GearEvaluator.TooltipItem = item;   // the worn body adds on top of this preview
                float critNow;
                try { critNow = Mathf.Clamp01(CriticalHits.Weapon(profile, TipStats, Subjects.None)); }
                finally { PassiveTree.Loot.GearEvaluator.TooltipItem = null; }
                sec.Rows.Add(new Row("$item_crit", L.Id("ui.crit-base.crit-chance", "Crit chance"),
                    Delta(critBase * 100f, critNow * 100f, "0.#", "", "%"), Val));
                Player drawChar = Player.m_localPlayer;
                // With no local player the skill factor is 0.
                float skill = drawChar != null ? drawChar.GetSkillFactor(s.m_skillType) : 0f;
                StatSet tipStats = TipStats;
                // Each time is computed with no stats and with the tooltip stats. lowerIsBetter
                // makes a shorter time show in the gain colour. A row appears only when its base
                // time is positive.
                float drawBase = ProjectileMods.DrawTime(item, null, skill);
                float drawNow = ProjectileMods.DrawTime(item, tipStats, skill);
                if (drawBase > 0f) sec.Rows.Add(new Row("pt_draw_time", L.Id("ui.item.draw-time", "Draw time"), Delta(drawBase, drawNow, "0.##", "", " s", true), Val));
                float reloadBase = ProjectileMods.ReloadTime(item, null, skill);
                float reloadNow = ProjectileMods.ReloadTime(item, tipStats, skill);
                if (reloadBase > 0f) sec.Rows.Add(new Row("pt_reload_time", L.Id("ui.item.reload-time", "Reload time"), Delta(reloadBase, reloadNow, "0.##", "", " s", true), Val));
                if (CrossbowMagazine.Is(item))
                {
                    float stock;
                    // capacity is a whole count and stock is the fractional loaded amount. The row
                    // shows 1 and the difference to capacity, so a capacity of 3 shows "1" and
                    // "+2".
                    int capacity = CrossbowMagazine.Capacity(item, tipStats, false, out stock);
                    string cap = Delta(1f, capacity, "0");
                    // The fractional part of stock becomes a chance. For example, a stock of 3.4
                    // adds "+40% chance for one more".
                    float edge = stock - Mathf.Floor(stock);
                    if (edge > 0.001f) cap += "  " + string.Format(L.Id("ui.item.loaded-bolts-chance", "+{0}% chance for one more"), Mathf.RoundToInt(edge * 100f));
                    sec.Rows.Add(new Row("pt_loaded_bolts", Wiki.Wrap("loaded-bolts", L.Id("ui.item.loaded-bolts", "Loaded bolts")), cap, Val));
                    // The fire rate compares the rate with no stats to the rate under the tooltip
                    // stats.
                    float fireBase = CrossbowMagazine.FireRate(item, null);
                    float fireNow = CrossbowMagazine.FireRate(item, tipStats);
                    sec.Rows.Add(new Row("pt_fire_rate", Wiki.Wrap("crossbow-fire-rate", L.Id("ui.item.fire-rate", "Fire rate")), Delta(fireBase, fireNow, "0.##", "", L.Id("ui.item.per-second", "/s")), Val));
                }
                // Spells show the cast speed, everything else the attack speed.
                bool tipCast = profile.Combat == CombatCategory.Spell;
                // The subjects are for a spell or a melee hit, depending on the profile, with the
                // projectile flag of this attack.
                Subjects tipWho = HitContext.Of(profile, tipCast ? HitSource.Spell : HitSource.Melee,
                    false, s.m_attack != null && ProjectileMods.IsProjectileAttack(s.m_attack)).Slotted();
                // withItem is the item's speed factor minus 1, so 1.15 shows "+15%". rolled is the
                // affix bonus under the tooltip stats. The row appears when either value is over
                // 0.0005, and the rolled part is drawn only from 0.005.
                float withItem = ItemAffixes.SpeedFactor(item, tipCast ? Stat.CastSpeedPct : Stat.AttackSpeed, tipWho) - 1f;
                float rolled = WeaponAffixes.SpeedBonus(profile, TipStats);
                if (Mathf.Abs(withItem) > 0.0005f || Mathf.Abs(rolled) > 0.0005f)
                {
                    string t = (withItem >= 0f ? "+" : "−") + Mathf.Abs(Mathf.RoundToInt(withItem * 100f)) + "%";
                    if (Mathf.Abs(rolled) >= 0.005f)
                    {
                        // The bonus on its own: a gain in the bonus colour, a loss red.
                        t += "  <color=#" + ColorUtility.ToHtmlStringRGB(rolled > 0f ? Plus : Bad) + ">"
                            + (rolled > 0f ? "+" : "−") + Mathf.Abs(Mathf.RoundToInt(rolled * 100f)) + "%</color>";
                    }
                    sec.Rows.Add(new Row("$item_attackspeed", tipCast ? StatText.ShortName(Stat.CastSpeedPct) : L.Id("ui.item.attack-speed", "Attack speed"), t, Val));
                }
            }

            // Proc rows show the chance through Pct, so differing alternate odds are shown beside
            // it.
            if (WeaponProcs.HasChain(item))
                sec.Rows.Add(new Row("pt_chain", string.Format(L.Id("ui.item.cast-on-hit", "Chance to cast {0} on hit"), ChainLightning.Link(L.Id("perk.chain-lightning.name", "Chain Lightning"))), Pct(WeaponProcs.ChainOf(item)), Val));
            if (WeaponProcs.HasImmobilize(item))
                sec.Rows.Add(new Row("pt_immobilize", string.Format(L.Id("ui.item.chance-on-hit", "Chance to {0} on hit"), Wiki.Wrap("immobilize", L.Id("ui.item.immobilize", "immobilize"))), Pct(WeaponProcs.ImmobilizeOf(item)), Val));

            Attack atk = s.m_attack;
            if (atk != null)
            {
                // Each attack field is shown only when positive. The two multipliers are fractions
                // shown as whole percents, so 0.25 shows 25%.
                if (atk.m_attackHealthReturnHit > 0f) sec.Rows.Add(new Row("$item_healthhitreturn", LabelOf("$item_healthhitreturn"), atk.m_attackHealthReturnHit.ToString("0.#"), Val));
                if (atk.m_damageMultiplierByTotalHealthMissing > 0f) sec.Rows.Add(new Row("$item_damagemultipliertotal", LabelOf("$item_damagemultipliertotal"), (atk.m_damageMultiplierByTotalHealthMissing * 100f).ToString("0") + "%", Val));
                if (atk.m_damageMultiplierPerMissingHP > 0f) sec.Rows.Add(new Row("$item_damagemultiplierhp", LabelOf("$item_damagemultiplierhp"), (atk.m_damageMultiplierPerMissingHP * 100f).ToString("0") + "%", Val));
            }

            // Tamed-only is a dim label with no value.
            if (s.m_tamedOnly) sec.Rows.Add(new Row("$item_tamedonly", LabelOf("$item_tamedonly"), "", Dim));

            if (s.m_movementModifier != 0f)
            {
                // Effective worn modifier, when it differs, in the dim companion slot.
                string eff = "";
                // When the local player's total equipment movement modifier differs from this
                // item's own value, it is added dimmed in brackets.
                Player mc = Player.m_localPlayer;
                if (mc != null)
                {
                    float worn = mc.GetEquipmentMovementModifier();
                    if (!Mathf.Approximately(worn, s.m_movementModifier))
                        eff = " <color=#" + ColorUtility.ToHtmlStringRGB(Dim) + ">(" + (worn * 100f).ToString("+0;−0") + "%)</color>";
                }
                // The "+0;−0" format gives each sign its own section, so −0.05 shows "−5%". A
                // negative value colours the whole row as a loss.
                sec.Rows.Add(new Row("$item_movement_modifier", LabelOf("$item_movement_modifier"), (s.m_movementModifier * 100f).ToString("+0;−0") + "%" + eff, s.m_movementModifier < 0f ? Bad : Val));
            }

            // A section is added only when it has rows; the same rule holds for every builder
            // below.
            if (sec.Rows.Count > 0) m.Sections.Add(sec);
        }

        // DEFENCE: the game's own armor, block-armor and deflection rows.
        private static void Defence(Model m, List<Line> lines)
        {
            Section sec = new Section { Title = L.Id("ui.item.defence", "DEFENCE") };
            // Take is called until it returns null, so every line for each resist token is
            // claimed. Each becomes a label-only row.
            foreach (string t in Resists) { string raw; while ((raw = Take(lines, t)) != null) sec.Rows.Add(new Row(t, T(raw), "", Label)); }
            if (sec.Rows.Count > 0) m.Sections.Add(sec);
        }

        // A plain tooltip takes none of our own resist lists.
        internal static bool OwnResistList(List<HitData.DamageModPair> list)
        {
            // Only a Plain tooltip matches, and it matches by reference against the lists in
            // ownLists.
            if (!Plain) return false;
            foreach (List<HitData.DamageModPair> own in ownLists) if (own == list) return true;
            return false;
        }

        private static List<HitData.DamageModPair> GearResists(ItemDrop.ItemData item)
        {
            // Shields and the four armor slots give the item's own damage modifiers. Every other
            // type gives null, which One ignores.
            switch (item.m_shared.m_itemType)
            {
                case ItemDrop.ItemData.ItemType.Shield: case ItemDrop.ItemData.ItemType.Helmet:
                case ItemDrop.ItemData.ItemType.Chest: case ItemDrop.ItemData.ItemType.Legs:
                case ItemDrop.ItemData.ItemType.Shoulder:
                    return item.m_shared.m_damageModifiers;
                default: return null;
            }
        }

        private static List<HitData.DamageModPair> StatusResists(ItemDrop.ItemData item)
        {
            ItemDrop.ItemData.SharedData s = item.m_shared;
            // A consume effect is preferred over an equip effect. Its mods are read only when the
            // item has no attack status effect and the effect is an SE_Stats.
            StatusEffect se = s.m_consumeStatusEffect != null ? s.m_consumeStatusEffect : s.m_equipStatusEffect;
            if (s.m_attackStatusEffect == null && se is SE_Stats st) return st.m_mods;
            return null;
        }

        private static void OwnResists(Model m, ItemDrop.ItemData item)
        {
            Section defence = new Section { Title = L.Id("ui.item.defence", "DEFENCE") };

            // Each resist or weakness becomes a main fact. Modifiers whose type has no word, or
            // that are neither a resist nor a weakness, are skipped.
            void One(List<HitData.DamageModPair> list, bool whileBlocking)
            {
                if (list == null) return;
                foreach (HitData.DamageModPair r in list)
                {
                    string word = VanillaResists.Word(r.m_type);
                    if (word == null) continue;
                    if (VanillaResists.IsResist(r.m_modifier))
                    {
                        string name = VanillaResists.Label(r.m_type);
                        m.Main.Add(new Core { Token = "pov_res_" + word,
                            Label = whileBlocking ? VanillaResists.Blocking(name) : name,
                            Value = VanillaResists.PointsValue(VanillaResists.Points(r.m_modifier)) });
                        // A frost resist that warms adds a warmth row to the DEFENCE section,
                        // except on the blocking list.
                        if (!whileBlocking && r.m_type == HitData.DamageType.Frost && VanillaResists.Warms(r.m_modifier))
                            defence.Rows.Add(new Row("pov_res_warm", VanillaResists.Warmth, "", Label));
                    }
                    else if (VanillaResists.IsWeak(r.m_modifier))
                    {
                        // Weakness values are wrapped in the loss colour.
                        m.Main.Add(new Core { Token = "pov_weak_" + word, Label = VanillaResists.WeakLabel(r.m_type),
                            Value = "<color=#" + ColorUtility.ToHtmlStringRGB(Bad) + ">" + VanillaResists.WeakValue(VanillaResists.Weakness(r.m_modifier)) + "</color>" });
                    }
                }
            }

            // Only a shield's gear resists are labelled as applying while blocking. Status resists
            // are always passive.
            bool blocking = item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield;
            One(GearResists(item), blocking);
            One(StatusResists(item), false); // use effects stay passive
            if (defence.Rows.Count > 0) m.Sections.Add(defence);
        }
        /// <summary>
        /// Shows the item's movement modifier, then claims one game line per ModTokens entry, in
        /// that list's order.
        /// </summary>
        private static void Modifiers(Model m, ItemDrop.ItemData item, List<Line> lines)
        {
            Section sec = new Section { Title = L.Id("ui.item.modifiers", "MODIFIERS") };
            // The item's movement modifier, which the base game never renders.
            if (item.m_shared.m_movementModifier != 0f)
                sec.Rows.Add(new Row("$item_movement_modifier", LabelOf("$item_movement_modifier"), (item.m_shared.m_movementModifier * 100f).ToString("+0;−0") + "%", item.m_shared.m_movementModifier < 0f ? Bad : Val));
            // The game's own rows - weight first, then quality / durability.
            foreach (string t in ModTokens)
            {
                string raw = Take(lines, t);
                if (raw != null) sec.Rows.Add(new Row(t, LabelOf(t), T(Tail(raw)), Val));
            }
            if (sec.Rows.Count > 0) m.Sections.Add(sec);
        }

        // PROJECTILE. The game's own projectile tooltip, grouped under a header.
        // Any item flagged for it whose attack or on-hit spawn carries a projectile.
        internal static bool HasProjectile(ItemDrop.ItemData item)
        {
            // A spawned object counts as shooting when it is not null and has an IProjectile
            // component.
            System.Func<GameObject, bool> shoots = go => go != null && go.GetComponent<IProjectile>() != null;
            ItemDrop.ItemData.SharedData s = item == null ? null : item.m_shared;
            // Items without the projectile-tooltip flag return false, even if they fire
            // projectiles.
            if (s == null || !s.m_projectileToolTip) return false;
            return shoots(s.m_attack?.m_attackProjectile)
                || shoots(s.m_spawnOnHit);
        }

        private static void Projectile(Model m, ItemDrop.ItemData item, List<Line> lines)
        {
            if (!HasProjectile(item)) return;
            Section sec = new Section { Title = L.Id("ui.item.projectile", "PROJECTILE") };
            foreach (Line line in lines)
            {
                // Lines already taken and lines in block 0 are left alone.
                if (line.Taken || line.Block == 0) continue;
                string tok = TokenOf(line.Text);
                if (tok == null || !ByToken.ContainsKey(tok)) continue;
                // Only known tokens are taken: inventory ones and knockback. Each is marked taken
                // so the vanilla text does not repeat it.
                if (!tok.StartsWith("$inventory_", StringComparison.Ordinal) && tok != "$item_knockback") continue;
                line.Taken = true;
                sec.Rows.Add(new Row(tok, LabelOf(tok), T(Tail(line.Text)), Val));
            }
            if (sec.Rows.Count > 0) m.Sections.Add(sec);
        }

        // EPIC LOOT. Rarity, effects, sockets and set progress are read from the bridge,
        // and the lines that mod wrote into the vanilla text are claimed so nothing prints twice.
        private static void Loot(Model m, ItemDrop.ItemData item, List<Line> lines)
        {
            // With no bridge info the item is left as the game shows it. own collects every text
            // read, for the claiming pass at the end.
            EpicLootBridge.Info info = EpicLootBridge.Of(item, Details);
            if (info == null) return;
            List<string> own = new List<string>();
            if (!string.IsNullOrEmpty(info.DisplayName)) m.Name = info.DisplayName;
            if (!string.IsNullOrEmpty(info.RarityName))
            {
                string tag = "<color=#" + ColorUtility.ToHtmlStringRGB(info.RarityTint) + ">" + info.RarityName + "</color>";
                // The tinted rarity goes in front of any existing kind, separated by a dot.
                m.Kind = string.IsNullOrEmpty(m.Kind) ? tag : tag + "  ·  " + m.Kind;
                own.Add(info.RarityName);
            }
            foreach (EpicLootBridge.Effect e in info.Effects)
            {
                m.Affixes.Add(new Affix { Name = e.Text, Effect = e.Detail ?? "", Kind = e.Kind, Tint = e.Tint, Accent = e.Tint });
                own.Add(e.Text);
            }
            if (info.Socketed.Count > 0)
            {
                Section sec = new Section { Title = string.Format(L.Id("ui.item.sockets", "SOCKETS  {0}/{1}"), info.Used, info.Sockets) };
                foreach (EpicLootBridge.Effect g in info.Socketed)
                {
                    // Empty sockets are greyed and show no kind.
                    string text = g.Empty ? "<color=#808080>" + g.Text + "</color>" : g.Text;
                    sec.Rows.Add(new Row(null, text, g.Empty ? "" : g.Kind, g.Tint));
                    own.Add(g.Text);
                }
                m.Sections.Add(sec);
            }
            if (info.AnySet)
            {
                Section setSec = new Section { Title = string.Format(L.Id("ui.item.set", "SET · {0}  {1}/{2}"), info.SetName, info.SetWorn, info.SetSize) };
                foreach (EpicLootBridge.SetPiece p in info.SetPieces)
                {
                    // Pieces not worn are greyed.
                    setSec.Rows.Add(new Row(null, p.Worn ? p.Name : "<color=#808080>" + p.Name + "</color>", "", Label));
                    own.Add(p.Name);
                }
                m.Sections.Add(setSec);
                own.Add(info.SetName);
                foreach (EpicLootBridge.SetBonus b in info.SetBonuses)
                {
                    // Bonuses not yet reached are grey, and reached ones take the set tint.
                    Color tint = b.Reached ? info.SetTint : new Color(0.5f, 0.5f, 0.5f);
                    m.Affixes.Add(new Affix { Name = b.Text, Effect = "", Tint = tint, Accent = tint, Kind = string.Format(L.Id("ui.item.set-pieces", "set {0}"), b.Need) });
                    own.Add(b.Text);
                }
            }
            // Claim every line not yet taken that says what was read above.
            foreach (Line l in lines)
            {
                if (l.Taken) continue;
                string said = Said(l.Text);
                // Any line naming the epic loot mod is claimed outright.
                if (said.IndexOf("mod_epicloot", StringComparison.OrdinalIgnoreCase) >= 0) { l.Taken = true; continue; }
                // Otherwise a line is claimed when it contains one of the texts read above. Texts
                // under four characters never claim a line.
                foreach (string o in own) { string os = Said(o); if (os.Length >= 4 && said.IndexOf(os, StringComparison.Ordinal) >= 0) { l.Taken = true; break; } }
            }
        }

        // What a line actually says - localized, tags stripped, so the subtraction above compares words.
        private static string Said(string raw)
        {
            // Null or empty gives "". Text is localized only when a localization instance exists.
            if (string.IsNullOrEmpty(raw)) return "";
            return StripTags(Localization.instance != null ? Localization.instance.Localize(raw) : raw).Trim();
        }

        private static void LootRows(Model m, ItemDrop.ItemData item)
        {
            // An unidentified item shows one warning card and none of its rolls.
            if (Identify.Unidentified(item))
            {
                // The warning card replaces every rolled affix.
                m.Affixes.Add(new Affix { Name = L.Id("ui.item.unidentified", "Unidentified"), Effect = "", Kind = "", Warn = true });
                return;
            }
            // A jewel with a fixed radius shows no radius roll.
            Jewels.Kind plug = item != null && item.m_dropPrefab != null ? Jewels.Find(item.m_dropPrefab.name) : null;
            foreach (LootAffixes.Rolled r in LootAffixes.Of(item))
            {
                LootAffixes.Def def = r.Def; if (def == null) continue;
                // A jewel whose FixedRadius is 0 or more skips the radius roll. A negative value
                // keeps it.
                if (plug != null && plug.FixedRadius >= 0 && r.Id == LootAffixes.JewelRadius.Id) continue;
                // With Details on, each line gets a P or S tag for prefix or suffix.
                string line = LootAffixes.Describe(item, r, Details) + (Details ? "  " + PlaceTag(def.Place == AffixPlace.Prefix ? "P" : "S") : "");
                string gives = Details ? LootAffixes.NodeGives(r) : "";
                // The corrupt magic effect replaces its node text with the count of corrupted
                // magic jewels in the current tree.
                if (r.Id == LootAffixes.CorruptMagicEffect.Id && Progress.Current != null)
                    gives = string.Format(L.Id("ui.item.tear-boosted", "Corrupted magic jewels in your tree: {0}"), GemEffects.CorruptMagicCount(Progress.Current));
                // A node-reference affix and the corrupt effect mark their effect text as plain.
                m.Affixes.Add(new Affix { Name = line, Effect = gives, PlainEffect = def.NodeRef || r.Id == LootAffixes.CorruptMagicEffect.Id, Kind = def.Place == AffixPlace.Prefix ? L.Id("ui.item.prefix", "Prefix") : L.Id("ui.item.suffix", "Suffix"), Tint = LootTint, Accent = LootTint });
            }
        }

        // The known mods of an affix, scaled and described, joined by commas.
        private static string AutoLine(GearEnvelope.Affix a, float f = 1f)
        {
            var parts = new List<string>();
            // Only known mods are described, each with its value multiplied by f first. For
            // example, with f = 0.5 a value of 10 is described as 5.
            for (int m = 0; m < a.Mods.Count; m++) if (a.Mods[m].Known) { Mod mod = a.ModAt(m); mod.Value *= f; parts.Add(StatText.DescribeMod(mod)); }
            return string.Join(", ", parts.ToArray());
        }

        // An affix whose every mod is known and inert.
        private static bool Inert(GearEnvelope.Affix a)
        {
            // An affix with no mods is not inert. One unknown or non-inert mod also makes it not
            // inert.
            if (a.Mods.Count == 0) return false;
            for (int m = 0; m < a.Mods.Count; m++)
                if (!a.Mods[m].Known || !PassiveTree.Loot.LootCatalog.Inert(a.ModAt(m))) return false;
            return true;
        }
    }
}
