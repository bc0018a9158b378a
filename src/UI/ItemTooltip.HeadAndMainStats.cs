/*
 * Builds the display model for one item's tooltip card. Head fills the name, the kind line (limit,
 * item level, radius), potential, weight, description and status flags. MainStats fills the main
 * figures, usage costs and facts, depending on the item type and the Sort, and hands weapons on to
 * Damage and MinionStats. MeadThrow and ConsumableFacts add thrown-bottle damage and brewing or
 * cooking stamps. Most figures are read twice: once normally and once through BareOf, which raises
 * ItemAffixes.Bare around the read. Delta and Bonus then render the gap between the two. TypeWord
 * and Head share lastTypeKey, so Head must read that field straight after calling TypeWord.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using PassiveTree.Gems;
using PassiveTree.Loot;
using PassiveTree.RunicCraft;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace PassiveTree.UI
{
    /// <summary>
    /// One item, one card. The order is its name (rarity-tinted), its kind and a short flavour
    /// line. Then come the main figures (damage, defence, food), the usage costs and the facts.
    ///
    /// The card reads the game's effective figures. Each one is shown against the same figure
    /// read from the bare item, so the mod's own additions appear as a signed bonus.
    /// </summary>
    public static partial class ItemTooltip
    {
        /// <summary>The first type chip, by the item's actual shape.</summary>
        static string TypeWord(ItemDrop.ItemData item)
        {
            // Head copies lastTypeKey into the model right after this call. Clearing it first
            // keeps a key from an earlier item from being left on a card whose path never sets it.
            lastTypeKey = null;
            // The mod's own item families are tested before the game's item type, in this fixed
            // order. An item that matches two tests takes the word of the earlier one.
            if (Jewels.Is(item)) return Word("ui.item.type.jewel", "Jewel");
            if (GemItems.Any(item)) return GemText.TypeWord(item);
            if (Runes.IsCurrency(item)) return Word("ui.item.type.currency", "Currency");
            if (Runes.IsTrophy(item)) return Word("ui.item.type.trophy", "Trophy");
            if (RuneVein.ChiselOf(item) != null) return Word("ui.item.type.chisel", "Chisel");
            if (Belts.Is(item)) return Word("ui.item.type.belt", "Belt");
            if (Rings.Is(item)) return Word("ui.item.type.ring", "Ring");
            if (Trinkets.Is(item)) return Word("ui.item.type.trinket", "Trinket");
            // Only items outside every family above reach the vanilla item type.
            var s = item.m_shared;
            switch (s.m_itemType)
            {
                case ItemDrop.ItemData.ItemType.OneHandedWeapon:
                case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                case ItemDrop.ItemData.ItemType.Bow:
                case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                    // a custom weapon kind names itself first
                    var custom = CustomKinds.Of(item);
                    if (custom != null)
                    {
                        var word = CustomKinds.WordsOf(custom).Single;
                        if (!string.IsNullOrEmpty(word)) return word;
                    }
                    // An item reads as a sceptre if its affix-derived kind is Scepters, or if
                    // Scepters is the kind registered for its drop prefab name. A missing prefab
                    // passes a null name to that lookup.
                    if (WeaponAffixes.For(item).Kind == WeaponKind.Scepters
                        || WeaponAffixes.RegisteredKind(item.m_dropPrefab?.name) == WeaponKind.Scepters)
                        return Word("ui.item.type.sceptre", "Sceptre");
                    // The weapon word follows the skill. Elemental and blood magic both read as
                    // Staff, and any unlisted skill gets the generic Weapon word.
                    switch (s.m_skillType)
                    {
                        case Skills.SkillType.Swords: return Word("ui.item.type.sword", "Sword");
                        case Skills.SkillType.Axes: return Word("ui.item.type.axe", "Axe");
                        case Skills.SkillType.Clubs: return Word("ui.item.type.club", "Club");
                        case Skills.SkillType.Knives: return Word("ui.item.type.knife", "Knife");
                        case Skills.SkillType.Spears: return Word("ui.item.type.spear", "Spear");
                        case Skills.SkillType.Polearms: return Word("ui.item.type.polearm", "Polearm");
                        case Skills.SkillType.Bows: return Word("ui.item.type.bow", "Bow");
                        case Skills.SkillType.Crossbows: return Word("ui.item.type.crossbow", "Crossbow");
                        case Skills.SkillType.ElementalMagic:
                        case Skills.SkillType.BloodMagic:
                            return Word("ui.item.type.staff", "Staff");
                        case Skills.SkillType.Pickaxes: return Word("ui.item.type.pickaxe", "Pickaxe");
                        case Skills.SkillType.Unarmed: return Word("ui.item.type.fist", "Fist weapon");
                        default: return Word("ui.item.type.weapon", "Weapon");
                    }
                case ItemDrop.ItemData.ItemType.Shield: return Word("ui.item.type.shield", "Shield");
                case ItemDrop.ItemData.ItemType.Helmet: return Word("ui.item.type.helmet", "Helmet");
                case ItemDrop.ItemData.ItemType.Chest: return Word("ui.item.type.chest", "Chest armour");
                case ItemDrop.ItemData.ItemType.Legs: return Word("ui.item.type.legs", "Leg armour");
                case ItemDrop.ItemData.ItemType.Shoulder: return Word("ui.item.type.cape", "Cape");
                case ItemDrop.ItemData.ItemType.Utility: return Word("ui.item.type.accessory", "Accessory");
                case ItemDrop.ItemData.ItemType.Ammo:
                case ItemDrop.ItemData.ItemType.AmmoNonEquipable:
                    return Word("ui.item.type.ammo", "Ammo");
                case ItemDrop.ItemData.ItemType.Torch: return Word("ui.item.type.torch", "Torch");
                case ItemDrop.ItemData.ItemType.Tool: return Word("ui.item.type.tool", "Tool");
                case ItemDrop.ItemData.ItemType.Consumable: return Word("ui.item.type.consumable", "Consumable");
                case ItemDrop.ItemData.ItemType.Material: return Word("ui.item.type.material", "Material");
                case ItemDrop.ItemData.ItemType.Trophy: return Word("ui.item.type.trophy", "Trophy");
                case ItemDrop.ItemData.ItemType.Fish: return Word("ui.item.type.fish", "Fish");
                // An unrecognised item type yields null, so the model's TypeWord is left empty.
                default: return null;
            }
        }

        /// <summary>
        /// Adds an INFLUENCE section with one row per influence, coloured text plus the row colour.
        /// No section is added when the item has none. ToHtmlStringRGB drops alpha, so pure red
        /// becomes "FF0000".
        /// </summary>
        static void Influence(Model m, ItemDrop.ItemData item)
        {
            var inf = Influences.Of(item);
            if (inf.Count == 0) return;
            var s = new Section { Title = L.Id("ui.item.influence", "INFLUENCE") };
            foreach (var i in inf)
                s.Rows.Add(new Row(null,
                    "<color=#" + ColorUtility.ToHtmlStringRGB(i.Color) + ">" + i.Shown + "</color>", "",
                    i.Color));
            m.Sections.Add(s);
        }

        static void Head(Model m, ItemDrop.ItemData item, int quality, List<Line> lines, Sort sort)
        {
            var s = item.m_shared;

            // Weights strictly between 0 and 0.05 use general format, so 0.02 reads "0.02" rather
            // than "0.0". All other weights get one decimal, so 12.34 reads "12.3".
            string FormatWeight(float weight) => weight.ToString(weight > 0.000f && weight < 0.05f ? "G" : "0.0");
            // Collects the kind line. Later pieces are joined with "  ·  " when something already
            // precedes them, and the radius goes on a new line.
            var base_ = new System.Text.StringBuilder();
            m.Tags = TagsOf(item);
            if (Jewellery.Is(item)) base_.Append(L.Id("ui.item.group.jewellery", "Jewellery"));
            {
                // The braces only scope floorLine. A hall map line is appended with no separator
                // in front of it.
                var floorLine = PassiveTree.Encounters.HallMaps.HallMapItems.BaseLine(item);
                if (floorLine != null) base_.Append(floorLine);
            }
            // The jewel definition is looked up by drop prefab name. It is null when the item has
            // no prefab or is not a jewel, and that skips both the limit and the radius below.
            var typeKind = item?.m_dropPrefab != null ? Jewels.Find(item.m_dropPrefab.name) : null;
            var limit = Jewels.LimitFor(Jewels.Gem.Of(item));
            // A limit shows only for jewels with a positive limit. The family wording is chosen
            // when the definition has a positive FamilyLimit.
            if (typeKind != null && limit > 0)
            {
                if (base_.Length > 0) base_.Append("  ·  ");
                base_.Append(string.Format(typeKind.FamilyLimit > 0
                    ? L.Id("ui.item.family-limit", "Family limit: {0}")
                    : L.Id("ui.item.limit", "Limit: {0}"), limit));
            }

            // item level - enveloped gear shows its rolled level, plain gear its craft level
            var itemEnv = Details ? GearEnvelope.Of(item) : null;
            // The level is picked in order: the envelope's rolled level, then a positive unique
            // level, then the craft level. The craft level is used only with Details on, for items
            // that can have rarity, sit below Magic and are not jewels. Example: a normal sword
            // with neither envelope nor unique level shows its craft level, while a magic one
            // shows no level at all. With Details off, ilvl is always 0.
            var uniqueLevel = Details ? Loot.UniqueLevel.Of(item) : 0;
            var ilvl = itemEnv != null ? itemEnv.ItemLevel
                : uniqueLevel > 0 ? uniqueLevel
                : Details && Rarity.CanHave(item)
                  && Rarity.Of(item) < ItemRarity.Magic
                  && Jewels.Find(item?.m_dropPrefab?.name) == null
                    ? Loot.CraftLevel.Of(item)
                    : 0;
            if (ilvl > 0)
            {
                if (base_.Length > 0) base_.Append("  ·  ");
                base_.Append(string.Format(L.Id("ui.item.item-level", "Item level {0}"), ilvl));
            }
            // Shows the potential left over the banked amount. It is blue while some remains and
            // red at zero or below, so "3 / 5" is blue and "0 / 5" is red.
            if (RunicCraft.Potential.Eligible(item))
            {
                RunicCraft.Potential.Of(item, out var potLeft, out var potBank);
                m.Potential = string.Format(L.Id("ui.item.potential", "Potential {0}"),
                    (potLeft > 0 ? "<color=#9fd8ff>" : "<color=#ff8070>") + potLeft + " / " + potBank + "</color>");
            }
            // The radius line appears only for jewel definitions with a positive Zone.
            if (typeKind != null && typeKind.Zone > 0f)
            {
                // a fixed radius shows as is, a rolled one reads as variable, else the default
                var jewelR = false; var ringR = false;
                // Scans the rolled affixes for the jewel-radius and ring-radius ids. Both flags
                // can end up set.
                foreach (var r in LootAffixes.Of(item))
                {
                    if (r.Id == LootAffixes.JewelRadius.Id) jewelR = true;
                    if (r.Id == LootAffixes.RingRadius.Id) ringR = true;
                }
                // A FixedRadius of zero or more counts as fixed and is shown. A negative one reads
                // Variable when either radius affix rolled, or otherwise shows a radius of 2.
                var zone = typeKind.FixedRadius >= 0
                    ? LootAffixes.RadiusShown(typeKind.FixedRadius)
                    : jewelR || ringR
                        ? L.Id("ui.item.radius-variable", "Variable")
                        : LootAffixes.RadiusShown(2f);
                if (base_.Length > 0) base_.Append('\n');
                // The "Ring:" label follows the ring-radius affix alone, even when the shown value
                // comes from FixedRadius.
                base_.Append(string.Format(ringR
                    ? L.Id("ui.item.ring", "Ring: {0}")
                    : L.Id("ui.item.radius", "Radius: {0}"),
                    "<color=#FFFFFF>" + zone + "</color>"));
            }
            m.Kind = base_.ToString();
            // Weight shows only with Details on and a positive total. A stackable item shows one
            // unit's weight, then the stack total in parentheses: a stack of 20 at 0.5 each reads
            // "0.5  (10.0)".
            if (Details)
            {
                var weight = item.GetWeight();
                if (weight > 0f)
                    m.Weight = s.m_maxStackSize > 1
                        ? FormatWeight(item.GetNonStackedWeight()) + "  (" + FormatWeight(weight) + ")"
                        : FormatWeight(weight);
            }
            // Whetstones take their live wiki description. Every other item takes its rune lore
            // text.
            m.Desc = CraftItems.IsWhet(item?.m_dropPrefab?.name)
                ? Wiki.Live(s.m_description)
                : Runes.Lore(item);
            // TypeWord has to run before lastTypeKey is read on the next line.
            m.TypeWord = TypeWord(item);
            m.TypeKey = lastTypeKey;
            m.Corrupted = ItemCorruption.Is(item);
            m.Reflected = Loot.ItemReflected.Is(item);
            m.Inactive = SoleUnique.InactiveNote(item);
            m.Legacy = !Identify.Unidentified(item) && LootAffixes.Legacy(item);
            m.NoRarity = !Rarity.ShowsRarity(item);
            // Magic and higher items tint the lore by their tier entry. Lower tiers use Dim.
            m.LoreTint = Rarity.Of(item) >= ItemRarity.Magic ? Rarity.Of(Rarity.Of(item)).Name : Dim;

            m.Name = T(s.m_name);
            // Mirror vow jewels replace the name and description with ids built from the jewel id.
            // They fall back to the definition's own name and flavour text.
            if (typeKind != null && Jewels.IsMirrorVow(typeKind.Id))
            {
                m.Name = L.Id("item." + typeKind.Id + ".name", typeKind.Name);
                m.Desc = L.Id("item." + typeKind.Id + ".flavor", typeKind.Flavor);
            }

            // The shown grade adds the loot quality bonus. Because && binds tighter than ||, the
            // plus shows when a multi-level item is above quality 1, or when the bonus raises the
            // grade. Example: quality 3 with bonus 1 shows " +4", while quality 1 with no bonus
            // shows nothing.
            var g = quality + Loot.ItemQuality.Bonus(item);
            if (s.m_maxQuality > 1 && quality > 1 || g > quality) m.Plus = " +" + g;
            m.Rare = Rarity.Of(item);
            // These game tokens are passed to Take along with the lines only once the head is
            // fully built.
            Take(lines, "$item_onehanded"); Take(lines, "$item_twohanded");
            Take(lines, "$item_quality"); Take(lines, "$item_weight"); Take(lines, "$item_durability");
        }

        /// <summary>
        /// Armour pieces and shields show their defences. Shields return early, and weapons go on
        /// to damage and minion figures. Only non-shields reach the food, cost and knockback rows
        /// further down.
        /// </summary>
        static void MainStats(Model m, ItemDrop.ItemData item, int quality, float world, Sort sort) {
            var s = item.m_shared;

            if (s.m_itemType == ItemDrop.ItemData.ItemType.Helmet
                || s.m_itemType == ItemDrop.ItemData.ItemType.Chest
                || s.m_itemType == ItemDrop.ItemData.ItemType.Legs
                || s.m_itemType == ItemDrop.ItemData.ItemType.Shoulder) {
                // Own is the item's full defence and stock is the same read on the bare item. Each
                // row appears only when the own value is positive. It shows the stock figure with
                // the gain beside it: stock armour 20 and own 26 read "20  +6".
                var d = EquipmentDefences.Own(item, quality, world);
                var stock = BareOf(() => EquipmentDefences.Of(item, quality, world));
                if (d.Armour > 0f) m.Main.Add(new Core {
                    Token = "$item_armor", Label = LabelOf("$item_armor"),
                    Value = Delta(stock.Armour, d.Armour)
                });
                if (d.Evasion > 0f) m.Main.Add(new Core {
                    Token = "pov_evasion", Label = L.Id("ui.item.evasion-rating", "Evasion rating"),
                    Value = Delta(stock.Evasion, d.Evasion)
                });
                if (d.RuneShield > 0f) m.Main.Add(new Core {
                    Token = "pov_shield", Label = L.Id("ui.item.rune-shield", "Rune shield"),
                    Value = Delta(stock.RuneShield, d.RuneShield)
                });
            }
            else if (s.m_itemType == ItemDrop.ItemData.ItemType.Shield) {
                var d = EquipmentDefences.Own(item, quality, world);
                // Shields repeat the armour and rune shield rows but have no evasion row.
                var stock = BareOf(() => EquipmentDefences.Of(item, quality, world));
                if (d.Armour > 0f) m.Main.Add(new Core {
                    Token = "$item_armor", Label = LabelOf("$item_armor"),
                    Value = Delta(stock.Armour, d.Armour)
                });
                if (d.RuneShield > 0f) m.Main.Add(new Core {
                    Token = "pov_shield", Label = L.Id("ui.item.rune-shield", "Rune shield"),
                    Value = Delta(stock.RuneShield, d.RuneShield)
                });
                // the stock figures are measured on the bare item
                var block = OwnBlock(item, quality);
                var stockBlock = BareOf(() => item.GetBaseBlockPower(quality));
                if (block > 1f) m.Main.Add(new Core { Token = "$item_blockarmor",
                    Label = LabelOf("$item_blockarmor"), Value = Delta(stockBlock, block, "0") });
                var deflect = item.GetDeflectionForce(quality);
                // Deflection is read twice, normally and bare, so any affix effect on it shows as
                // the bonus. The "0" format hides gaps under 0.5.
                var stockD = BareOf(() => item.GetDeflectionForce(quality));
                if (deflect > 1f) m.Main.Add(new Core { Token = "$item_blockforce",
                    Label = LabelOf("$item_blockforce"), Value = Delta(stockD, deflect, "0") });
                // The parry multiplier comes straight from the shared data, so 1.5 reads "×1.5". A
                // value of 1 or less is hidden.
                if (s.m_timedBlockBonus > 1f) m.Main.Add(new Core { Token = "$item_parrybonus",
                    Label = LabelOf("$item_parrybonus"), Value = "×" + s.m_timedBlockBonus.ToString("0.##") });
                // Shields stop here, so they never get food, cost or knockback rows.
                return;
            }
            else if (sort == Sort.Weapon) { Damage(m, item, quality, world); MinionStats(m, item); }

            // Food values are scaled by the mastery base multiplier and rounded to whole numbers.
            // Each row is added only when its raw value is positive.
            if (sort == Sort.Food && s.m_food > 0f)
                m.Main.Add(new Core { Token = "$item_food_health", Label = LabelOf("$item_food_health"), Value = (s.m_food * FoodMasteries.BaseMultiplier).ToString("0") });
            if (sort == Sort.Food && s.m_foodStamina > 0f)
                m.Main.Add(new Core { Token = "$item_food_stamina", Label = LabelOf("$item_food_stamina"), Value = (s.m_foodStamina * FoodMasteries.BaseMultiplier).ToString("0") });
            if (sort == Sort.Food && s.m_foodEitr > 0f)
                m.Main.Add(new Core { Token = "$item_food_eitr", Label = LabelOf("$item_food_eitr"), Value = (s.m_foodEitr * FoodMasteries.BaseMultiplier).ToString("0") });
            // Duration and regen are added only when at least one food row was added. The burn
            // time is rounded to whole minutes, so 1500 s reads "25:00" and 1520 s also reads
            // "25:00".
            if (sort == Sort.Food && m.Main.Count > 0) {
                // the burn time as whole minutes
                var minutes = UnityEngine.Mathf.RoundToInt(s.m_foodBurnTime / 60f);
                m.Facts.Add(new Core { Token = "$item_food_duration", Label = LabelOf("$item_food_duration"), Value = minutes + ":00" });
                if (s.m_foodRegen > 0f)
                    m.Facts.Add(new Core { Token = "$item_food_regen", Label = LabelOf("$item_food_regen"), Value = s.m_foodRegen.ToString("0.#") });
            }

            // Costs come from the primary attack, and only weapons have them.
            var w = sort == Sort.Weapon ? s.m_attack : null;
            if (w != null) {
                // The stamina cost is shown against its affix-scaled value, with lowerIsBetter so
                // that a cheaper cost is coloured as a gain. Example: cost 10 with factor 0.8
                // gives "10  −2" in the Plus colour.
                var costPct = ItemAffixes.Factor(item, Stat.CostPct, Subject.Attack);
                if (w.m_attackStamina > 0f) m.Usage.Add(new Core {
                    Token = "$item_staminause", Label = LabelOf("$item_staminause"),
                    Value = Delta(w.m_attackStamina, w.m_attackStamina * costPct, lowerIsBetter: true)
                });
                // Eitr and health costs are shown raw, without the affix factor.
                if (w.m_attackEitr > 0f) m.Usage.Add(new Core { Token = "$item_eitruse", Label = LabelOf("$item_eitruse"), Value = w.m_attackEitr.ToString("0.#") });
                if (w.m_attackHealth > 0f) m.Usage.Add(new Core { Token = "$item_healthuse", Label = LabelOf("$item_healthuse"), Value = w.m_attackHealth.ToString("0.#") });
                if (w.m_drawStaminaDrain > 0f)
                    m.Usage.Add(new Core { Token = "$item_staminahold", Label = LabelOf("$item_staminahold"), Value = w.m_drawStaminaDrain.ToString("0.#") + "/s" });
            }
            // Knockback comes from the shared attack force and is rounded to a whole number.
            if (sort == Sort.Weapon && s.m_attackForce > 0f)
                m.Usage.Add(new Core { Token = "$item_knockback", Label = LabelOf("$item_knockback"), Value = s.m_attackForce.ToString("0") });
        }

        /// <summary>
        /// Both sheets are read with TipStats, the tip's projected stats.
        /// </summary>
        static void MinionStats(Model m, ItemDrop.ItemData item)
        {
            // a sown staff reads the sapling's own sheet
            var sapling = StarterStaves.SownSheet(item, TipStats);
            if (sapling != null)
            {
                m.Main.Add(new Core { Token = "pov_root_damage",
                    Label = L.Id("ui.item.root-damage", "Root damage"),
                    Value = sapling.Damage.ToString("0") });
                m.Main.Add(new Core { Token = "pov_root_health",
                    Label = L.Id("ui.item.root-health", "Root health"),
                    Value = sapling.Health.ToString("0") });
                // A sown staff shows only its root rows and never the minion rows.
                return;
            }

            var sheet = StarterStaves.SheetOf(item, TipStats);
            if (sheet != null)
            {
                m.Main.Add(new Core { Token = "pov_minion_health",
                    Label = L.Id("ui.item.minion-health", "Minion health"),
                    Value = sheet.Health.ToString("0") });
                m.Main.Add(new Core { Token = "pov_minion_damage",
                    Label = L.Id("ui.item.minion-damage", "Minion damage"),
                    Value = sheet.Damage.ToString("0") });
                m.Main.Add(new Core { Token = "pov_minion_life",
                    Label = L.Id("ui.item.minion-life", "Minion lifetime"),
                    Value = sheet.Endless ? L.Id("ui.item.minion-endless", "Endless")
                        : sheet.Life.ToString("0") + " s" });
                m.Usage.Add(new Core { Token = "pov_minion_reserve",
                    Label = L.Id("ui.item.minion-reserve", "Eitr held per minion"),
                    Value = sheet.Reserve.ToString("0.#") });
                m.Usage.Add(new Core { Token = "pov_minion_sacrifice",
                    Label = L.Id("ui.item.alt-cast", "Second cast"),
                    Value = L.Id("ui.item.minion-sacrifice", "Sacrifice a minion") });
            }
        }

        /// <summary>
        /// Every stamp is a fraction shown as a rounded percent, so 0.25 reads "+25%". Each row is
        /// flagged Own = false and Master = true. Potions label their power Strength, and other
        /// brews label it Potency.
        /// </summary>
        static void ConsumableFacts(Model m, ItemDrop.ItemData item) {
            var kind = Brewing.Kind(item);
            var power = Brewing.Power(item);
            if (power > 0f)
                m.Facts.Add(new Core { Token = "$pt_consumable_power",
                    Label = kind == BrewKind.Potion ? L.Id("ui.item.strength", "Strength") : L.Id("ui.item.potency", "Potency"),
                    Value = "+" + Mathf.RoundToInt(power * 100f) + "%", Own = false, Master = true });
            var keep = Brewing.Keep(item);
            if (keep > 0f)
                m.Facts.Add(new Core { Token = "$pt_consumable_duration", Label = L.Id("ui.item.duration-label", "Duration"),
                    Value = "+" + Mathf.RoundToInt(keep * 100f) + "%", Own = false, Master = true });
            // cooking stamps read on the finished dish
            var cooked = Crafting.Stamped(item, "pt.food");
            if (cooked > 0f)
                m.Facts.Add(new Core { Token = "$pt_food_satiety", Label = L.Id("ui.item.satiety", "Satiety"),
                    Value = "+" + Mathf.RoundToInt(cooked * 100f) + "%", Own = false, Master = true });
            // The cooking duration stamp reuses the brewing duration token, so a card can carry
            // two Duration rows.
            var lasting = Crafting.Stamped(item, "pt.fooddur");
            if (lasting > 0f)
                m.Facts.Add(new Core { Token = "$pt_consumable_duration", Label = L.Id("ui.item.duration-label", "Duration"),
                    Value = "+" + Mathf.RoundToInt(lasting * 100f) + "%", Own = false, Master = true });
            // For freshness only a positive stamp matters; its size is never shown.
            if (Crafting.Stamped(item, "pt.foodfresh") > 0f)
                m.Facts.Add(new Core { Token = "$pt_food_fresh", Label = L.Id("ui.item.freshness", "Freshness"),
                    Value = L.Id("ui.item.does-not-fade", "does not fade"), Own = false, Master = true });
        }

        /// <summary>
        /// Maps a game damage token to its field in the damage struct. An unlisted token reads 0,
        /// so it never adds a row in Damage.
        /// </summary>
        static float Of(HitData.DamageTypes d, string token)
        {
            switch (token)
            {
                case "$inventory_damage": return d.m_damage;
                case "$inventory_blunt": return d.m_blunt;
                case "$inventory_slash": return d.m_slash;
                case "$inventory_pierce": return d.m_pierce;
                case "$inventory_fire": return d.m_fire;
                case "$inventory_frost": return d.m_frost;
                case "$inventory_lightning": return d.m_lightning;
                case "$inventory_poison": return d.m_poison;
                case "$inventory_spirit": return d.m_spirit;
            }
            return 0f;
        }

        static void Damage(Model m, ItemDrop.ItemData item, int quality, float world)
        {
            // Link staves show no damage rows here.
            if (LinkStaves.Is(item)) return;
            // the bare read is the reference the bonus is measured against
            var baseDamage = BareOf(() => item.GetDamage(quality, world));
            var d = item.GetDamage(quality, world);
            LocalAdd(item, ref d);                      // an applied oil
            var timed = Timed(item);
            float sum = 0f, baseTotal = 0f;
            foreach (var tk in DamageTokens)
            {
                var newValue = Of(d, tk);
                var baseValue = Of(baseDamage, tk);
                // A type is skipped when both the bare and full values are under 0.5. Otherwise
                // its row shows the rounded bare value, with the gap as a signed bonus. Example:
                // bare slash 40 and full 46 read "40" with "+6".
                if (newValue < 0.5f && baseValue < 0.5f) continue;
                baseTotal += baseValue;
                sum += newValue;

                var delta = newValue - baseValue;
                // Timed marks a type absent from the bare item while an oil is on, such as oil
                // fire reading "0" with "+10".
                m.Types.Add(new Core {
                    Token = tk, Label = LabelOf(tk), Own = true,
                    Timed = baseValue < 0.5f & timed, Value = Mathf.RoundToInt(baseValue).ToString(),
                    Second = Bonus(delta), SecondBad = delta < 0f
                });
            }
            // A total shows when there are several damage types or IsWeaponCard holds. It is the
            // bare sum with the summed gap. Example: slash 40→46 and fire 0→10 give total "40"
            // with bonus "+16".
            if (m.Types.Count == 0) return;
            if (m.Types.Count > 1 || IsWeaponCard(m)) { m.Total = Mathf.RoundToInt(baseTotal).ToString(); var total = sum - baseTotal; m.Bonus = Bonus(total); m.BonusBad = total < 0f; }
        }

        /// <summary>A thrown mead bottle's damage and its slow. It shows only when the character
        /// can throw bottles and the item is a mead. It reads the tip's projected stats, or the
        /// character's own stats when there are none.</summary>
        static void MeadThrow(Model m, ItemDrop.ItemData item)
        {
            var character = Progress.Current?.Stats;
            if (character == null || !character.Has(Stat.BottleInHand) || !MeadJarl.IsMead(item))
                return;
            // TipStats is preferred. The character's own stats are only the fallback.
            var stats = TipStats ?? character;
            var baseDamage = MeadJarl.BaseDamage(item);
            var preview = MeadJarl.PreviewDamage(stats, item);
            foreach (var type in DamageModel.All)
            {
                // Each damage type with a positive base value gets a row. Its token is built from
                // the type name, so Fire becomes "$inventory_fire".
                var baseValue = DamageModel.Get(ref baseDamage, type);
                if (baseValue <= 0f) continue;
                var token = "$inventory_" + type.ToString().ToLowerInvariant();
                // The preview is floored at 0 before the base is subtracted, so the bonus can
                // never be lower than minus the base.
                var delta = Mathf.Max(0f, DamageModel.Get(ref preview, type)) - baseValue;
                m.Types.Add(new Core {
                    Token = token, Label = LabelOf(token), Value = Mathf.RoundToInt(baseValue).ToString(),
                    Second = Bonus(delta), SecondBad = delta < 0f
                });
            }
            // The slow fraction is clamped to 0–1 and shown as a percent with its seconds, so 0.3
            // over 2 s reads "−30% 2 s".
            if (!MeadJarl.Slows(item)) return;
            m.Facts.Add(new Core
            {
                Token = "$item_movement_modifier",
                Label = L.Id("ui.item.mead-slow", "Slows the enemy hit"),
                Value = "−" + Mathf.RoundToInt(Mathf.Clamp01(Tunables.Of("meadjarl.slow")) * 100f)
                        + "% " + Tunables.Of("meadjarl.slow-seconds").ToString("0.#") + " s"
            });
        }

        /// <summary>Second-column bonus text, signed and rounded. Null = nothing to show.</summary>
        static string Bonus(float v)
        {
            // Gaps under 0.5 either way give null, so 0.4 shows nothing. Otherwise the sign is
            // followed by the rounded magnitude: 2.6 reads "+3" and −2.7 reads "−3", using the
            // Unicode minus sign.
            if (Mathf.Abs(v) < 0.5f) return null;
            return (v > 0 ? "+" : "−") + Mathf.Abs(Mathf.RoundToInt(v));
        }

        /// <summary>
        /// Base block power is scaled by the item's local block percentage, so 40 with 0.25 gives
        /// 50.
        /// </summary>
        static float OwnBlock(ItemDrop.ItemData item, int quality)
        => item.GetBaseBlockPower(quality)
           * (1f + GearEvaluator.Local(item, Stat.BlockPowerPct));

        /// <summary>Reads a figure from the bare item, with the item's own affixes held off
        /// (see ItemAffixes.Bare).</summary>
        static T BareOf<T>(Func<T> read)
        {
            // Bare is a counter rather than a flag, so nested BareOf calls stack. The finally
            // clause lowers it again even when the read throws.
            ItemAffixes.Bare++;
            try { return read(); } finally { ItemAffixes.Bare--; }
        }

        /// <summary>Renders the value plus a signed delta (full - own). The delta is coloured by
        /// whether the change is good for that stat. lowerIsBetter only flips the colour, so a
        /// cost increase reads as a penalty without changing the magnitude.</summary>
        internal static string Delta(float own, float full,
            string fmt = "0.#", string prefix = "", string suffix = "", bool lowerIsBetter = false)
        {
            // The head shows the first figure. A gap smaller than the format can show is dropped:
            // 0.5 for "0", 0.05 otherwise. The prefix and suffix are repeated on the gap, so a
            // percentage gap keeps its unit.
            var head = prefix + own.ToString(fmt) + suffix;
            var d = full - own;
            if (Mathf.Abs(d) < (fmt == "0" ? 0.5f : 0.05f)) return head;
            var sign = d > 0 ? "+" : "−";
            // The colour flips with lowerIsBetter, but the sign always follows the raw gap.
            var positive = lowerIsBetter ? d < 0 : d > 0;
            return head + "  <color=#" + ColorUtility.ToHtmlStringRGB(positive ? Plus : Bad)
                   + ">" + sign + prefix + Mathf.Abs(d).ToString(fmt) + suffix + "</color>";
        }

        /// <summary>An applied oil's damage, added to the item's own figure.</summary>
        static void LocalAdd(ItemDrop.ItemData item, ref HitData.DamageTypes d)
        {
            // Only fire, frost, lightning and poison oils add damage. An oil of any other type
            // leaves the struct unchanged, and the second tuple item is ignored.
            var (oil, _) = Oils.On(item);
            if (oil == null) return;
            var amount = Oils.Amount(item);
            switch (oil.Type)
            {
                case HitData.DamageType.Fire: d.m_fire += amount; break;
                case HitData.DamageType.Frost: d.m_frost += amount; break;
                case HitData.DamageType.Lightning: d.m_lightning += amount; break;
                case HitData.DamageType.Poison: d.m_poison += amount; break;
            }
        }

        /// <summary>True while an oil sits on the weapon.</summary>
        static bool Timed(ItemDrop.ItemData item) => Oils.On(item).Item1 != null;

        /// <summary>The element's own hit colour, read from DamageNumbers. Other types use
        /// <see cref="Label"/>.</summary>
        static Color TintOf(string token)
        {
            // Spirit has an element tint here, even though no oil adds spirit damage.
            switch (token)
            {
                case "$inventory_fire": return DamageNumbers.Tint(DamageNumbers.Kind.Fire);
                case "$inventory_frost": return DamageNumbers.Tint(DamageNumbers.Kind.Frost);
                case "$inventory_lightning": return DamageNumbers.Tint(DamageNumbers.Kind.Lightning);
                case "$inventory_poison": return DamageNumbers.Tint(DamageNumbers.Kind.Poison);
                case "$inventory_spirit": return DamageNumbers.Tint(DamageNumbers.Kind.Spirit);
            }
            return Label;
        }
    }
}
