/*
 * Fills one shared Model for an item's hover card: each step either adds a titled Section of rows,
 * queues Core entries, or appends Affix entries. The steps that receive the list of vanilla
 * tooltip Lines also claim the lines they re-show, either through Take or by setting Taken, so
 * later steps and the leftover vanilla text do not repeat them. A section is added to the model
 * only when it ends up with at least one row. The Details flag decides whether combat rows, tier
 * tags, value ranges and node effects appear, and the same socket-boost entry in the item's custom
 * data scales the affix values shown by both affix builders.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using PassiveTree.Gems;
using PassiveTree.Loot;
using PassiveTree.RunicCraft;
using UnityEngine;

namespace PassiveTree.UI
{
    public static partial class ItemTooltip
    {
        /// <summary>
        /// Shields get no combat section. With Details on, the Core entries already queued in
        /// m.Usage become the first rows, followed by block, parry, crit, timing, speed, proc,
        /// attack and movement rows.
        /// </summary>
        private static void Combat(Model m, ItemDrop.ItemData item, int quality)
        {
            ItemDrop.ItemData.SharedData s = item.m_shared;
            if (s.m_itemType == ItemDrop.ItemData.ItemType.Shield)
                return;

            // Without Details the queued usage entries are thrown away, so nothing built from
            // Usage later shows them, and no combat section is made.
            if (!Details)
            {
                m.Usage.Clear();
                return;
            }

            Section combat = new Section { Title = L.Id("ui.item.combat", "COMBAT") };
            foreach (Core c in m.Usage)
                combat.Rows.Add(new Row(c.Token, c.Label, c.Value, Val));
            // Usage is emptied once its entries are copied, so a later step reading it finds
            // nothing to show twice.
            m.Usage.Clear();

            // Block power and deflection are wrapped as delegates because BareOf takes a function
            // rather than a number.
            System.Func<float> block  = () => item.GetBaseBlockPower(quality);
            System.Func<float> force  = () => item.GetDeflectionForce(quality);
            float div        = OwnBlock(item, quality);
            float bare      = BareOf(block);
            // Formats a pair of chances as whole percents, adding the second only when it differs
            // from the first: (0.25, 0.25) gives "25%", and (0.25, 0.4) gives "25% / 40% alt".
            string Pct2((float, float) p)
            {
                string text = Mathf.RoundToInt(p.Item1 * 100f) + "%";
                return Mathf.Approximately(p.Item1, p.Item2) ? text
                     : text + " / " + Mathf.RoundToInt(p.Item2 * 100f) + "% " + L.Id("ui.item.alt-short", "alt");
            }

            // The block row appears only above 1. Delta gets the bare figure and the item's own
            // figure and formats them as whole numbers.
            if (div > 1f) combat.Rows.Add(new Row("$item_blockarmor", LabelOf("$item_blockarmor"), Delta(bare, div, "0", "", "", false), Val));
            float deflect    = item.GetDeflectionForce(quality);
            float bareForce  = BareOf(force);
            if (deflect > 1f) combat.Rows.Add(new Row("$item_blockforce", LabelOf("$item_blockforce"), Delta(bareForce, deflect, "0", "", "", false), Val));
            // The parry bonus is a multiplier, so 1.5 shows as "×1.5" and 2 as "×2". Values of 1
            // or less are left out.
            if (s.m_timedBlockBonus > 1f)    combat.Rows.Add(new Row("$item_parrybonus", LabelOf("$item_parrybonus"), "×" + s.m_timedBlockBonus.ToString("0.##"), Val));
            if (s.m_perfectBlockAdrenaline > 0f)
                combat.Rows.Add(new Row("$item_parryadrenaline", LabelOf("$item_parryadrenaline"), s.m_perfectBlockAdrenaline.ToString("0.#"), Val));

            // The weapon profile is built for every item, but only the weapon branch below reads
            // it.
            WeaponProfile prof = WeaponAffixes.For(item, ProjectileMods.IsProjectileAttack(s.m_attack), false, null);
            if (SortOf(item) == Sort.Weapon)
            {
                float bareCrit = CritBase.Of(prof);
                // The flat local crit is added to the base and then scaled by the increased local
                // crit. For example, base 0.05, flat 0.02 and increased 0.5 give (0.07) × 1.5 =
                // 0.105, shown as 10.5% next to the bare 5%.
                float critChance = (bareCrit + GearEvaluator.LocalForm(item, Stat.CritChance, true))
                         * (1f + GearEvaluator.LocalForm(item, Stat.CritChance, false));
                combat.Rows.Add(new Row("$item_crit", L.Id("ui.crit-base.crit-chance", "Crit chance"), Delta(bareCrit * 100f, critChance * 100f, "0.#", "", "%", false), Val));

                // Without a local player, draw and reload are priced at skill 0.
                float skill = Player.m_localPlayer != null ? Player.m_localPlayer.GetSkillFactor(s.m_skillType) : 0f;
                float draw = ProjectileMods.DrawTime(item, null, skill);
                if (draw > 0f)
                    combat.Rows.Add(new Row("pt_draw_time", L.Id("ui.item.draw-time", "Draw time"), draw.ToString("0.##") + " s", Val));
                float reload = ProjectileMods.ReloadTime(item, null, skill);
                if (reload > 0f)
                    combat.Rows.Add(new Row("pt_reload_time", L.Id("ui.item.reload-time", "Reload time"), reload.ToString("0.##") + " s", Val));
                // Crossbows with a magazine also show how many bolts they hold and how fast they
                // fire. The out value from Capacity is not used here.
                if (CrossbowMagazine.Is(item))
                {
                    int shots = CrossbowMagazine.Capacity(item, null, false, out _);
                    combat.Rows.Add(new Row("pt_loaded_bolts", Wiki.Wrap("loaded-bolts", L.Id("ui.item.loaded-bolts", "Loaded bolts")), shots.ToString("0"), Val));
                    float rate = CrossbowMagazine.FireRate(item, null);
                    combat.Rows.Add(new Row("pt_fire_rate", Wiki.Wrap("crossbow-fire-rate", L.Id("ui.item.fire-rate", "Fire rate")), rate.ToString("0.##") + L.Id("ui.item.per-second", "/s"), Val));
                }

                bool spell = prof.Combat == CombatCategory.Spell;
                // The hit context says whether the speed comes from a spell or a weapon and
                // whether the attack fires a projectile. It is then slotted before SpeedFactor
                // reads it.
                Subjects row = HitContext.Of(prof, spell ? HitSource.Spell : HitSource.Weapon, false,
                    s.m_attack != null && ProjectileMods.IsProjectileAttack(s.m_attack), false, HitTag.None).Slotted();
                // SpeedFactor returns a multiplier, so subtracting 1 leaves the change. A factor
                // of 1.12 shows a green "+12%" and 0.9 shows a red "−10%". Changes below 0.05% are
                // treated as none and get no row.
                float spd = ItemAffixes.SpeedFactor(item, spell ? Stat.CastSpeedPct : Stat.AttackSpeed, row) - 1f;
                if (Mathf.Abs(spd) > 0.0005f)
                {
                    // The minus here is the typographic sign, not a hyphen. Because zero never
                    // reaches this line, the "+" is always paired with the Plus colour.
                    string part = "<color=#" + ColorUtility.ToHtmlStringRGB(spd > 0f ? Plus : Bad) + ">"
                                  + (spd >= 0f ? "+" : "−") + Mathf.Abs(Mathf.RoundToInt(spd * 100f)) + "%</color>";
                    combat.Rows.Add(new Row("$item_attackspeed",
                        spell ? StatText.ShortName(Stat.CastSpeedPct) : L.Id("ui.item.attack-speed", "Attack speed"), part, Val));
                }
            }

            // Both proc rows use Pct2, so the alternative chance is only written when it differs
            // from the main one.
            if (WeaponProcs.HasChain(item))
                combat.Rows.Add(new Row("pt_chain", string.Format(L.Id("ui.item.cast-on-hit", "Chance to cast {0} on hit"), ChainLightning.Link(L.Id("perk.chain-lightning.name", "Chain Lightning"))),
                                        Pct2(WeaponProcs.ChainOf(item)), Val));
            if (WeaponProcs.HasImmobilize(item))
                combat.Rows.Add(new Row("pt_immobilize", string.Format(L.Id("ui.item.chance-on-hit", "Chance to {0} on hit"), Wiki.Wrap("immobilize", L.Id("ui.item.immobilize", "immobilize"))),
                                        Pct2(WeaponProcs.ImmobilizeOf(item)), Val));

            Attack atk = s.m_attack;
            // Items without an attack skip the health-return and missing-health damage rows. Each
            // of those rows appears only for a positive value.
            if (atk != null)
            {
                if (atk.m_attackHealthReturnHit > 0f)
                    combat.Rows.Add(new Row("$item_healthhitreturn", LabelOf("$item_healthhitreturn"), atk.m_attackHealthReturnHit.ToString("0.#"), Val));
                if (atk.m_damageMultiplierByTotalHealthMissing > 0f)
                    combat.Rows.Add(new Row("$item_damagemultipliertotal", LabelOf("$item_damagemultipliertotal"), (atk.m_damageMultiplierByTotalHealthMissing * 100f).ToString("0") + "%", Val));
                if (atk.m_damageMultiplierPerMissingHP > 0f)
                    combat.Rows.Add(new Row("$item_damagemultiplierhp", LabelOf("$item_damagemultiplierhp"), (atk.m_damageMultiplierPerMissingHP * 100f).ToString("0") + "%", Val));
            }
            if (s.m_tamedOnly)
                combat.Rows.Add(new Row("$item_tamedonly", LabelOf("$item_tamedonly"), "", Dim));
            // The "+0;−0" format writes a sign on both sides, so −0.05 becomes "−5%". A slowing
            // modifier is drawn in the Bad colour.
            if (s.m_movementModifier != 0f)
                combat.Rows.Add(new Row("$item_movement_modifier", LabelOf("$item_movement_modifier"),
                                        (s.m_movementModifier * 100f).ToString("+0;−0") + "%",
                                        s.m_movementModifier < 0f ? Bad : Val));

            if (combat.Rows.Count > 0)
                m.Sections.Add(combat);
        }

        /// <summary>
        /// Claims every vanilla line for each resist token, in the order of Resists, and shows each
        /// one as a label-only row.
        /// </summary>
        private static void Defence(Model m, List<Line> lines)
        {
            Section def = new Section { Title = L.Id("ui.item.defence", "DEFENCE") };
            foreach (string token in Resists)
            {
                string raw;
                // Take is called until it returns null, so several lines carrying the same token
                // all move into this section.
                while ((raw = Take(lines, token)) != null)
                    def.Rows.Add(new Row(token, T(raw), "", Label));
            }
            if (def.Rows.Count > 0)
                m.Sections.Add(def);
        }

        /// <summary>
        /// Returns true only while Plain is set and the list is the same instance as one in
        /// ownLists. A different list with equal entries does not count.
        /// </summary>
        internal static bool OwnResistList(List<HitData.DamageModPair> list)
        {
            if (!Plain) return false;
            foreach (List<HitData.DamageModPair> own in ownLists)
                if (ReferenceEquals(own, list)) return true;
            return false;
        }

        /// <summary>
        /// Only shields and armour slots expose their damage modifiers here. Every other item type
        /// gives null, which One skips.
        /// </summary>
        private static List<HitData.DamageModPair> GearResists(ItemDrop.ItemData item)
        {
            switch (item.m_shared.m_itemType)
            {
                case ItemDrop.ItemData.ItemType.Shield:
                case ItemDrop.ItemData.ItemType.Chest:
                case ItemDrop.ItemData.ItemType.Legs:
                case ItemDrop.ItemData.ItemType.Helmet:
                case ItemDrop.ItemData.ItemType.Shoulder:
                    return item.m_shared.m_damageModifiers;
                default: return null;
            }
        }

        /// <summary>
        /// The consume effect wins over the equip effect. The stat mods are returned only when the
        /// item has no attack status effect and the chosen effect is an SE_Stats.
        /// </summary>
        private static List<HitData.DamageModPair> StatusResists(ItemDrop.ItemData item)
        {
            ItemDrop.ItemData.SharedData s = item.m_shared;
            StatusEffect status = s.m_consumeStatusEffect != null ? s.m_consumeStatusEffect : s.m_equipStatusEffect;
            if (s.m_attackStatusEffect == null && status is SE_Stats st) return st.m_mods;
            return null;
        }

        /// <summary>
        /// Turns the item's own damage modifiers into Core entries on m.Main. The only row this
        /// DEFENCE section can hold is the warmth note.
        /// </summary>
        private static void OwnResists(Model m, ItemDrop.ItemData item)
        {
            Section defence = new Section { Title = L.Id("ui.item.defence", "DEFENCE") };
            // Damage types without a Word are skipped. A resisting modifier adds a points entry, a
            // weakening one adds a red weakness entry, and any other modifier adds nothing. Both
            // the gear list and the status list can add an entry for the same damage type.
            void One(List<HitData.DamageModPair> list, bool whileBlocking)
            {
                if (list == null)
                    return;
                foreach (HitData.DamageModPair p in list)
                {
                    string w = VanillaResists.Word(p.m_type);
                    if (w != null)
                    {
                        if (VanillaResists.IsResist(p.m_modifier))
                        {
                            string name = VanillaResists.Label(p.m_type);
                            m.Main.Add(new Core
                            {
                                Token = "pov_res_" + w,
                                Label = whileBlocking ? VanillaResists.Blocking(name) : name,
                                Value = VanillaResists.PointsValue(VanillaResists.Points(p.m_modifier)),
                            });
                            // The warmth row comes only from a frost resist in a list that does
                            // not apply while blocking.
                            if (!whileBlocking && p.m_type == HitData.DamageType.Frost && VanillaResists.Warms(p.m_modifier))
                                defence.Rows.Add(new Row("pov_res_warm", VanillaResists.Warmth, "", Label));
                        }
                        else if (VanillaResists.IsWeak(p.m_modifier))
                            m.Main.Add(new Core
                            {
                                Token = "pov_weak_" + w,
                                Label = VanillaResists.WeakLabel(p.m_type),
                                Value = "<color=#" + ColorUtility.ToHtmlStringRGB(Bad) + ">" + VanillaResists.WeakValue(VanillaResists.Weakness(p.m_modifier)) + "</color>",
                            });
                    }
                }
            }
            bool isShield = item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield;
            // A shield's modifiers are labelled as applying while blocking. The status effect list
            // never is.
            One(GearResists(item), isShield);        // shield block reads from the shield
            One(StatusResists(item), false);
            if (defence.Rows.Count > 0)
                m.Sections.Add(defence);
        }

        /// <summary>
        /// Builds the ON ACTIVATION section from the trinket's full-adrenaline status effect, then
        /// hides the vanilla lines that repeat it. Items without that effect get nothing.
        /// </summary>
        private static void TrinketActivation(Model m, ItemDrop.ItemData item, List<Line> lines)
        {
            StatusEffect se = item?.m_shared?.m_fullAdrenalineSE;
            if (se == null)
                return;

            Section act = new Section
            {
                Title = L.Id("ui.item.trinket-activation", "ON ACTIVATION"),
                OneColumn = TrinketBase.Covers(item),
            };
            // The vanilla max-adrenaline line is claimed even when the amount is zero, so it never
            // shows in the leftover text.
            Take(lines, "$item_maxadrenaline");      // shown as an amount instead
            if (item.m_shared.m_maxAdrenaline > 0f)
                act.Rows.Add(new Row("$item_maxadrenaline", L.Id("ui.item.trinket-adrenaline", "Adrenaline"), item.m_shared.m_maxAdrenaline.ToString("0.#"), Val));

            // When TrinketBase covers the item, its rows replace parsing the effect's tooltip. The
            // tooltip lines are then only collected so they can be hidden.
            bool covered = TrinketBase.Covers(item);
            float seconds = TrinketBase.Seconds(item, se);
            if (seconds > 0f)
                act.Rows.Add(new Row("pov_trinket_duration", L.Id("ui.item.trinket-duration", "Duration"), string.Format(L.Id("ui.item.trinket-seconds", "{0} s"), seconds.ToString("0.#")), Val));

            HashSet<string> produced = new HashSet<string>();
            List<string> textLines = new List<string>();
            // The row count after the adrenaline and duration rows tells whether parsing below
            // added anything.
            int rowsBefore = act.Rows.Count;
            if (covered)
            {
                foreach (Mod mod in TrinketBase.Rows(item))
                    act.Rows.Add(new Row("pov_trinket_text", StripTags(StatText.DescribeMod(mod)), "", Val));
            }

            // A null tooltip is treated as empty. Blank lines are dropped before they are recorded
            // in produced.
            foreach (string raw in (se.GetTooltipString() ?? "").Split('\n'))
            {
                string t = raw.Trim();
                if (t.Length == 0) continue;
                produced.Add(t);
                if (covered) continue;

                Match match = OrangeValue.Match(t);
                // The match counts only when the label part holds no colour tag. Group 1 is used
                // as the label token and group 2 as the value.
                if (match.Success && !match.Groups[1].Value.Contains("<color"))
                {
                    string tok = match.Groups[1].Value.Trim().TrimEnd(':').Trim();
                    string val = StripTags(T(match.Groups[2].Value)).Trim();
                    string lab = StripTags(T(tok)).Trim().TrimEnd(':');

                    // The vanilla time-to-live line is skipped, since the duration row above
                    // covers it.
                    if (tok == "$se_ttl") continue;
                    // Damage tokens read as "X damage". A label that is not a $ token reads as "X
                    // skill".
                    if (tok.StartsWith("$inventory_")) lab = string.Format(L.Id("ui.item.trinket-damage", "{0} damage"), lab);
                    else if (!tok.StartsWith("$"))     lab = string.Format(L.Id("ui.item.trinket-skill", "{0} skill"), lab);

                    // A value starting with a digit gets a plus sign, so "15" becomes "+15".
                    // Values already signed stay as they are.
                    if (val.Length > 0 && char.IsDigit(val[0])) val = "+" + val;
                    act.Rows.Add(new Row(tok.StartsWith("$") ? tok : "pov_trinket_row", lab, val, Val));
                }
                else if (t.Contains("%") || t.Contains("<color"))
                    act.Rows.Add(new Row("pov_trinket_text", StripTags(T(t)), "", Val));
                else
                    textLines.Add(StripTags(T(t)));
            }

            // Plain-text effects keep their own line when nothing else was read.
            if (!covered && act.Rows.Count == rowsBefore)
                foreach (string t in textLines)
                    act.Rows.Add(new Row("pov_trinket_text", t, "", Val));

            // Hides vanilla lines about the full-adrenaline effect, the trinket header, and any
            // line equal to a produced tooltip line.
            foreach (Line l in lines)
            {
                if (l.Taken || l.Text == null) continue;
                string txt = l.Text.Trim();
                if (TokenOf(txt) == "$item_fulladrenaline" || txt.StartsWith("$item_fulladrenaline")
                    || produced.Contains(txt) || StripTags(txt).Trim() == "$item_trinket")
                { l.Taken = true; continue; }
                // Also hides combined lines that mention the full-adrenaline token and end with
                // one of the produced lines.
                foreach (string p in produced)
                    if (txt.EndsWith(p) && txt.Contains("$item_fulladrenaline"))
                    { l.Taken = true; break; }
            }

            if (act.Rows.Count > 0)
                m.Sections.Add(act);
        }

        /// <summary>
        /// Adds the movement row and then the first line for each modifier token. Unlike Defence,
        /// each token is taken only once. The value column is the localised tail of the line.
        /// </summary>
        private static void Modifiers(Model m, ItemDrop.ItemData item, List<Line> lines)
        {
            Section mods = new Section { Title = L.Id("ui.item.modifiers", "MODIFIERS") };
            if (item.m_shared.m_movementModifier != 0f)
                mods.Rows.Add(new Row("$item_movement_modifier", LabelOf("$item_movement_modifier"),
                                      (item.m_shared.m_movementModifier * 100f).ToString("+0;−0") + "%",
                                      item.m_shared.m_movementModifier < 0f ? Bad : Val));
            foreach (string token in ModTokens)
            {
                string raw = Take(lines, token);
                if (raw != null)
                    mods.Rows.Add(new Row(token, LabelOf(token), T(Tail(raw)), Val));
            }
            if (mods.Rows.Count > 0)
                m.Sections.Add(mods);
        }

        /// <summary>
        /// True only when the item's shared data asks for a projectile tooltip and the attack
        /// projectile or spawn-on-hit prefab carries an IProjectile component. A null item, data or
        /// prefab counts as false.
        /// </summary>
        internal static bool HasProjectile(ItemDrop.ItemData item)
        {
            bool Shoots(UnityEngine.GameObject go)
            {
                if (go == null) return false;
                return go.GetComponent<IProjectile>() != null;
            }

            ItemDrop.ItemData.SharedData sh = item?.m_shared;
            return sh != null && sh.m_projectileToolTip
                && (Shoots(sh.m_attack?.m_attackProjectile) || Shoots(sh.m_spawnOnHit));
        }

        private static void Projectile(Model m, ItemDrop.ItemData item, List<Line> lines)
        {
            if (!HasProjectile(item))
                return;

            Section proj = new Section { Title = L.Id("ui.item.projectile", "PROJECTILE") };
            // Only unclaimed lines outside block 0 with a known token are considered, so lines in
            // block 0 are left for other steps.
            foreach (Line l in lines)
            {
                if (l.Taken || l.Block == 0) continue;
                string tok = TokenOf(l.Text);
                if (tok == null || !ByToken.ContainsKey(tok)) continue;
                // Of those lines, damage tokens and knockback move into this section and are
                // claimed. Other known tokens stay where they are.
                if (tok.StartsWith("$inventory_", StringComparison.Ordinal)
                    || tok == "$item_knockback")
                {
                    l.Taken = true;
                    proj.Rows.Add(new Row(tok, LabelOf(tok), T(Tail(l.Text)), Val));
                }
            }
            if (proj.Rows.Count > 0)
                m.Sections.Add(proj);
        }

        /// <summary>
        /// Merges the loot add-on's display name, rarity, effects, sockets and set into the model,
        /// then hides the add-on's own tooltip lines that repeat them. Items without add-on info
        /// are left alone.
        /// </summary>
        private static void EpicLoot(Model m, ItemDrop.ItemData item, List<Line> lines)
        {
            EpicLootBridge.Info info = EpicLootBridge.Of(item, Details);
            if (info == null) return;

            // The strings the model now shows, so their lines do not show a
            // second time in the block EpicLoot still writes.
            List<string> said = new List<string>();

            if (!string.IsNullOrEmpty(info.DisplayName)) m.Name = info.DisplayName;

            if (!string.IsNullOrEmpty(info.RarityName))
            {
                string head = "<color=#" + ColorUtility.ToHtmlStringRGB(info.RarityTint) + ">" + info.RarityName + "</color>";
                // The tinted rarity goes in front of any existing kind text, for example "Magic  ·
                // Sword".
                m.Kind = string.IsNullOrEmpty(m.Kind) ? head : head + "  ·  " + m.Kind;
                said.Add(info.RarityName);
            }

            foreach (EpicLootBridge.Effect e in info.Effects)
            {
                m.Affixes.Add(new Affix { Name = e.Text, Effect = e.Detail ?? "", Kind = e.Kind, Tint = e.Tint, Accent = e.Tint });
                said.Add(e.Text);
            }

            if (info.Socketed.Count > 0)
            {
                // The title shows used over total sockets, such as "SOCKETS  1/3". Empty sockets
                // are drawn grey with no kind text.
                Section sec = new Section { Title = string.Format(L.Id("ui.item.sockets", "SOCKETS  {0}/{1}"), info.Used, info.Sockets) };
                foreach (EpicLootBridge.Effect e in info.Socketed)
                {
                    string name = e.Empty ? "<color=#808080>" + e.Text + "</color>" : e.Text;
                    sec.Rows.Add(new Row(null, name, e.Empty ? "" : e.Kind, e.Tint));
                    said.Add(e.Text);
                }
                m.Sections.Add(sec);
            }

            if (info.AnySet)
            {
                // Set pieces not worn are drawn grey. The set name is also recorded so its header
                // line gets hidden.
                Section sec = new Section { Title = string.Format(L.Id("ui.item.set", "SET · {0}  {1}/{2}"), info.SetName, info.SetWorn, info.SetSize) };
                foreach (EpicLootBridge.SetPiece p in info.SetPieces)
                {
                    sec.Rows.Add(new Row(null, p.Worn ? p.Name : "<color=#808080>" + p.Name + "</color>", "", Label));
                    said.Add(p.Name);
                }
                m.Sections.Add(sec);
                said.Add(info.SetName);

                // The set bonuses sit in the affix list with the set's own
                // colour, or grey while not reached yet.
                foreach (EpicLootBridge.SetBonus b in info.SetBonuses)
                {
                    // A bonus not yet reached is drawn in plain grey and carries the number of
                    // pieces it needs.
                    Color tint = b.Reached ? info.SetTint : new Color(0.5f, 0.5f, 0.5f);
                    m.Affixes.Add(new Affix { Name = b.Text, Effect = "", Tint = tint, Accent = tint, Kind = string.Format(L.Id("ui.item.set-pieces", "set {0}"), b.Need) });
                    said.Add(b.Text);
                }
            }

            foreach (Line l in lines)
            {
                if (l.Taken) continue;
                // Each unclaimed line is compared as displayed. Any line naming mod_epicloot is
                // hidden outright.
                string raw = Said(l.Text);
                if (raw.IndexOf("mod_epicloot", StringComparison.OrdinalIgnoreCase) >= 0)
                { l.Taken = true; continue; }
                foreach (string w in said)
                {
                    string s = Said(w);
                    // Shown strings shorter than four characters are ignored, so a short name like
                    // "Axe" cannot hide an unrelated line that happens to contain it. The match is
                    // an ordinal substring test.
                    if (s.Length >= 4 && raw.IndexOf(s, StringComparison.Ordinal) >= 0)
                    { l.Taken = true; break; }
                }
            }
        }

        // A line as it is displayed: localised, with the colour codes taken
        // out and both ends trimmed. That is what gets compared.
        private static string Said(string raw)
        {
            // Null and empty text compare as "". Without a Localization instance the raw text is
            // used as it is.
            if (string.IsNullOrEmpty(raw)) return "";
            return StripTags(Localization.instance != null ? Localization.instance.Localize(raw) : raw).Trim();
        }

        /// <summary>
        /// Lists the item's rolled loot affixes as Affix entries. An unidentified item gets only a
        /// warning entry.
        /// </summary>
        private static void LootRows(Model m, ItemDrop.ItemData item)
        {
            if (Identify.Unidentified(item))
            {
                m.Affixes.Add(new Affix { Name = L.Id("ui.item.unidentified", "Unidentified"), Effect = "", Kind = "", Warn = true });
                return;
            }

            Jewels.Kind jewel = item?.m_dropPrefab != null ? Jewels.Find(item.m_dropPrefab.name) : null;
            // Items with a reflection entry count their raw affixes, and any affix past that count
            // is treated as reflected. Otherwise the limit is int.MaxValue, so none are.
            int normal = item != null && item.m_customData?.ContainsKey("pt.loot.reflection") == true
                ? LootAffixes.Raw(item).Count : int.MaxValue;
            int shown = 0;

            float mult = 1f;
            // For a Mirror Vow jewel, the socket boost is added to the multiplier, so a stored
            // "0.25" gives 1.25. It is parsed with the invariant culture.
            if (Jewels.IsMirrorVow(jewel?.Id) && item.m_customData != null
                && item.m_customData.TryGetValue(SocketBoostKey, out string sb)
                && float.TryParse(sb, NumberStyles.Float, CultureInfo.InvariantCulture, out float f))
                mult += f;

            foreach (LootAffixes.Rolled r in LootAffixes.Scale(LootAffixes.Of(item), mult))
            {
                // The counter advances before the null check, so skipped entries still count. With
                // 2 raw affixes and 3 scaled ones, the third is marked as signed.
                bool signed = shown++ >= normal;
                LootAffixes.Def d = r.Def;
                if (d == null)
                    continue;

                // A gem with a fixed radius has no radius to show.
                if (jewel != null && jewel.FixedRadius >= 0
                    && r.Id == LootAffixes.JewelRadius.Id)
                    continue;

                // With Details on, unsigned affixes get a grey place tag: "T8" for the mirror
                // gift, "P" for a prefix, and "S" otherwise.
                string line = LootAffixes.Describe(item, r, Details, mult);
                if (!signed && Details)
                    line += "  " + PlaceTag(r.Id == LootAffixes.MirrorGift.Id ? "T8"
                        : d.Place == LootAffixes.Slot.Prefix ? "P" : "S");
                string effect = Details ? LootAffixes.NodeGives(r) : "";
                // The corrupt-magic affix shows the live count from the current progress in place
                // of its node text.
                if (r.Id == LootAffixes.CorruptMagicEffect.Id && Progress.Current != null)
                    effect = string.Format(L.Id("ui.item.tear-boosted", "Corrupted magic jewels in your tree: {0}"), GemEffects.CorruptMagicCount(Progress.Current));
                // The reflection line comes first, and any node text follows on a new line.
                if (r.Id == LootAffixes.JewelReflects.Id && jewel != null && Progress.Current != null)
                {
                    string own = GemEffects.ReflectionLine(Progress.Current, jewel.Id, r.Ref);
                    effect = string.IsNullOrEmpty(effect) ? own : own + "\n" + effect;
                }
                m.Affixes.Add(new Affix
                {
                    Name = line,
                    Effect = effect,
                    Source = r, Reflected = signed, PlainEffect = d.NodeRef || r.Id == LootAffixes.CorruptMagicEffect.Id,
                    Kind = d.Place == LootAffixes.Slot.Prefix ? L.Id("ui.item.prefix", "Prefix") : L.Id("ui.item.suffix", "Suffix"), Tint = LootTint, Accent = LootTint,
                });
            }
        }

        /// <summary>
        /// Joins the text of each known mod, each scaled by f, with commas. Unknown mods are left
        /// out, and an affix with none known gives "".
        /// </summary>
        private static string AutoLine(GearEnvelope.Affix a, float f = 1f)
        {
            List<string> bits = new List<string>();
            for (int i = 0; i < a.Mods.Count; i++)
            {
                if (!a.Mods[i].Known)
                    continue;
                Mod mod = a.ModAt(i);
                mod.Value *= f;
                bits.Add(StatText.DescribeMod(mod));
            }
            return string.Join(", ", bits.ToArray());
        }

        /// <summary>
        /// False for an affix with no mods. True only when every mod is known and LootCatalog calls
        /// it inert.
        /// </summary>
        private static bool Inert(GearEnvelope.Affix a)
        {
            if (a.Mods.Count == 0) return false;
            for (int i = 0; i < a.Mods.Count; i++)
                if (!(a.Mods[i].Known && LootCatalog.Inert(a.ModAt(i)))) return false;
            return true;
        }

        /// <summary>
        /// Wraps a tag in grey at 80% size, for the place and sealed markers.
        /// </summary>
        private static string PlaceTag(string kind)
            => "<color=#8C8C8C><size=80%>" + kind + "</size></color>";

        // Two decimals where there are any and none where there are none.
        private static void GearRows(Model m, ItemDrop.ItemData item)
        {
            // Whole-looking values drop their decimals, so 3.0004 shows as "3" and 2.456 as
            // "2.46". Formatting uses the invariant culture, so the decimal point is always ".".
            string num(float r)
            {
                float aj = Mathf.Round(r);
                return Mathf.Abs(r - aj) < 0.001f
                    ? Mathf.RoundToInt(aj).ToString(CultureInfo.InvariantCulture)
                    : r.ToString("0.##", CultureInfo.InvariantCulture);
            }
            if (Identify.Unidentified(item))
                return;
            GearEnvelope env = GearEnvelope.Of(item);
            if (env == null || env.Affixes.Count == 0)
                return;

            // A boost the view hands over scales every displayed affix.
            float mult = 1f;
            // Only a positive boost counts, and the corruption effect then multiplies the result.
            // For example, boost 0.2 and corruption 1.1 give 1.32.
            if (item.m_customData != null
                && item.m_customData.TryGetValue(SocketBoostKey, out string sb)
                && float.TryParse(sb, NumberStyles.Float, CultureInfo.InvariantCulture, out float f) && f > 0f)
                mult = 1f + f;
            mult *= ItemCorruption.ExplicitEffect(item);

            // The affixes are walked once per place, so prefixes, suffixes and reflected affixes
            // are listed in that order whatever order they are stored in.
            foreach (LootCatalog.Place place in new[] { LootCatalog.Place.Prefix, LootCatalog.Place.Suffix, LootCatalog.Place.Reflected })
            {
                foreach (GearEnvelope.Affix a in env.Affixes)
                {
                    if (a.Place != place || Inert(a))
                        continue;

                    if (Gems.ItemGrants.GrantingAffix(a.Def))
                        continue;     // a socketed gem's grant, not an affix

                    LootCatalog.AffixDef def = a.Definition;
                    LootCatalog.TierDef t = def?.Tier(a.Tier);

                    // The shown value is the first mod's roll times the multiplier. An affix with
                    // no mods shows "?".
                    string val = a.Mods.Count > 0 ? num(a.Mods[0].Rolled * mult) : "?";

                    // The range this roll came from, as a "(min-max)" suffix.
                    float tierMult = LootRoller.MultFor(def, PassiveTree.Loot.ItemTags.Of(item), a.Target);
                    // Each tier bound goes through LootRoller.Final with the tier multiplier and
                    // step, then the same display multiplier as the value. The range is shown only
                    // with Details and when the bounds differ.
                    string range = Details && t != null && !Mathf.Approximately(t.Min, t.Max)
                        ? "<color=#FFFFFF>(" + num(LootRoller.Final(t.Min, tierMult, t.Step) * mult) + "-" + num(LootRoller.Final(t.Max, tierMult, t.Step) * mult) + ")</color>"
                        : "";

                    // An unknown definition names its id. Auto-text affixes describe their mods
                    // with the range after a space. Others put the value and range straight into
                    // the definition's Shown format.
                    string line = def == null
                        ? string.Format(L.Id("loot.affix.unknown", "Unknown property ({0})"), a.Def)
                        : def.AutoText
                            ? AutoLine(a, mult) + (range.Length > 0 ? " " + range : "")
                            : string.Format(def.Shown, val + range);

                    if (a.Target == LootCatalog.Target.Activation && def != null)
                    {
                        // The "On activation" prefix is skipped when the definition's text already
                        // contains "activat" in any case.
                        if ((def.Text ?? "").IndexOf("activat", StringComparison.OrdinalIgnoreCase) < 0)
                            line = string.Format(L.Id("loot.affix.on-activation", "On activation: {0}"), line);
                    }

                    if (def?.DoublesOnTrinket == true && Trinkets.Is(item))
                        line = string.Format(L.Id("loot.affix.trinket-pulse", "{0} (doubled while active)"), line);
                    // The boss name is looked up by localisation id, falling back to the rune's
                    // name and then to the raw id.
                    if (!string.IsNullOrEmpty(def?.BossEssence))
                        line = string.Format(L.Id("loot.affix.boss-source", "{0} · {1}"),
                            L.Id("item." + def.BossEssence + ".name", Runes.All.Find(k => k.Id == def.BossEssence)?.Name ?? def.BossEssence),
                            line);
                    if (!a.Mods.TrueForAll(x => x.Known))
                        line += " <color=#808080>" + L.Id("loot.affix.inactive", "(inactive)") + "</color>";

                    // The kind is "P" or "S" plus the tier, such as "P 3". Reflected affixes fall
                    // under "S".
                    string kind = (place == LootCatalog.Place.Prefix ? "P" : "S")
                                  + (!string.IsNullOrEmpty(a.Tier) ? " " + a.Tier : "");
                    bool isSealed = ItemSeal.Is(item, a);
                    (string, string)? enchant = isSealed || !Enchants.Is(item, a) ? null : Enchants.Of(item);
                    if (enchant.HasValue) kind = (place == LootCatalog.Place.Prefix ? "P" : "S") + " " + string.Format(L.Id("ui.item.enchanted", "Enchanted {0}"), enchant.Value.Item2);

                    bool reflected = place == LootCatalog.Place.Reflected;
                    // Reflected affixes get no place or sealed tags even with Details on.
                    if (Details && !reflected) line += "  " + PlaceTag(kind) + (isSealed ? "  " + PlaceTag(L.Id("ui.item.sealed", "Sealed")) : "");

                    Color tint = reflected ? new Color(0.64f, 0.94f, 0.93f)
                               : enchant.HasValue ? EnchantTint : LootTint;
                    // Modified is set only when the multiplier is above 1, so a corruption below 1
                    // does not mark the affix. Unsealed affixes carry a seal age of 999.
                    m.Affixes.Add(new Affix { Name = line, Effect = "", Source = a, Reflected = reflected, PlainEffect = true, Kind = kind, Tint = tint, Accent = tint,
                        Modified = mult > 1f, Enchanted = enchant.HasValue, Sealed = isSealed, SealedAge = isSealed ? ItemSeal.Since(item) : 999f });
                }
            }
        }
    }
}
