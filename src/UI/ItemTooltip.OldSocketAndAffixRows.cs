/*
 * Builds the row model for an equipment tooltip, then draws it. Collect captures the game's own
 * tooltip text as trimmed lines grouped into blocks. Take, TokenOf and Tail pull values out of
 * those lines and mark them taken; Meta and TakeEquipCarry work this way. Affixes and ImplicitRows
 * fill the model's affix and implicit lists from the item's loot data, sockets, sigils, oils and
 * crafting. Show then lays the model out band by band on a sheet, with DamageBlock handling the
 * damage grid. The map socket's boost, read from the item's custom data, scales every shown affix
 * and implicit number.
 */
using System;
using System.Collections.Generic;
using PassiveTree.Encounters;
using PassiveTree.Gems;
using PassiveTree.Loot;
using PassiveTree.Meta;
using PassiveTree.RunicCraft;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PassiveTree.UI
{
    // Equipment tooltip. Its content is read through ItemData.GetTooltip and every row is laid
    // out here: the item's implicit lines, affixes, sockets, corruption and enchantments.
    public static partial class ItemTooltip
    {
        // The tag a tooltip's edge line carries for an affix: its place and tier.
        private static string PlaceTag(string kind)
        {
            // The tag is grey and at 80% size, so it reads as a quiet marker after the row text.
            return "<color=#8C8C8C><size=80%>" + kind + "</size></color>";
        }

        // The rolled prefixes and suffixes of a gear item, prefixes first, each with its place,
        // tier and (with details on) its tier's range, weighted by the map socket's boost.
        private static void GearRows(ItemTooltip.Model m, ItemDrop.ItemData item)
        {
            // Whole numbers print with no decimals and other values with up to two: 12.0004 gives
            // "12" and 3.456 gives "3.46". Invariant culture keeps the decimal point the same in
            // every locale.
            string Num(float v) => Mathf.Abs(v - Mathf.Round(v)) < 0.001f
                ? Mathf.RoundToInt(v).ToString(System.Globalization.CultureInfo.InvariantCulture)
                : v.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
            // Unidentified items show no rolled affixes at all.
            if (Identify.Unidentified(item)) return;
            var envelope = GearEnvelope.Of(item);
            if (envelope == null || envelope.Affixes.Count == 0) return;
            float socketMult = 1f;
            string raw;
            float m0;
            // The boost is stored as a string fraction: "0.25" gives a multiplier of 1.25. Values
            // that are missing, unparsable, zero or negative leave it at 1.
            if (item.m_customData != null && item.m_customData.TryGetValue(SocketBoostKey, out raw) &&
                float.TryParse(raw, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out m0) && m0 > 0f)
                socketMult = 1f + m0;
            // Running the outer loop over places, rather than sorting, lists every prefix before
            // any suffix and keeps each group in envelope order. Inert affixes are skipped.
            foreach (var place in new[] { LootCatalog.Place.Prefix, LootCatalog.Place.Suffix })
            {
                foreach (var affix in envelope.Affixes)
                {
                    if (affix.Place != place || Inert(affix)) continue;
                    var def = affix.Definition;
                    var tier = def?.Tier(affix.Tier);
                    // Only the first mod's roll is shown. An affix with no mods shows "?".
                    var rolled = affix.Mods.Count > 0 ? Num(affix.Mods[0].Rolled * socketMult) : "?";
                    var mult = LootRoller.MultFor(def, ItemTags.Of(item));
                    // The tier range appears only when details are on and the tier has real
                    // spread. Both ends go through the same final-value step, tag multiplier and
                    // socket boost as the roll, so the range brackets the shown number.
                    var range = Details && tier != null && !Mathf.Approximately(tier.Min, tier.Max)
                        ? "<color=#FFFFFF>(" + Num(LootRoller.Final(tier.Min, mult, tier.Step) * socketMult) + "-" + Num(LootRoller.Final(tier.Max, mult, tier.Step) * socketMult) + ")</color>"
                        : "";
                    // An unknown definition falls back to its raw id. Auto-text affixes build
                    // their own line and take the range after a space. The others place the roll
                    // and range together into the definition's single format slot.
                    var text = def == null ? string.Format(L.Id("loot.affix.unknown", "Unknown property ({0})"), affix.Def)
                        : def.AutoText ? AutoLine(affix, socketMult) + (range.Length > 0 ? " " + range : "")
                        : string.Format(def.Shown, rolled + range);
                    // The "On activation" prefix is skipped when the definition's text already
                    // mentions activation, so the word does not appear twice.
                    if (affix.Target == LootCatalog.Target.Activation && def != null &&
                        (def.Text ?? "").IndexOf("activat", StringComparison.OrdinalIgnoreCase) < 0)
                        text = string.Format(L.Id("loot.affix.on-activation", "On activation: {0}"), text);
                    // One mod that is not yet known is enough to mark the whole affix inactive.
                    if (!affix.Mods.TrueForAll(x => x.Known))
                        text += " <color=#808080>" + L.Id("loot.affix.inactive", "(inactive)") + "</color>";
                    // Kind reads like "P T3" or "S". A sealed affix never counts as enchanted. An
                    // enchanted one swaps its tier for the enchant's label while keeping the P/S
                    // letter.
                    var kind = (place == LootCatalog.Place.Prefix ? "P" : "S") + (!string.IsNullOrEmpty(affix.Tier) ? " " + affix.Tier : "");
                    var seal = ItemSeal.Is(item, affix);
                    var enchant = seal || !Enchants.Is(item, affix) ? null : Enchants.Of(item);
                    if (enchant.HasValue)
                        kind = (place == LootCatalog.Place.Prefix ? "P" : "S") + " " + string.Format(L.Id("ui.item.enchanted", "Enchanted {0}"), enchant.Value.Item2);
                    // The place and seal tags are appended to the text only with details on. Kind
                    // is also passed on as its own field.
                    if (Details)
                        text += "  " + PlaceTag(kind) + (seal ? "  " + PlaceTag(L.Id("ui.item.sealed", "Sealed")) : "");
                    var tint = enchant.HasValue ? EnchantTint : LootTint;
                    // Modified flags any boost above 1. SealedAge uses 999 when the affix is not
                    // sealed.
                    m.Affixes.Add(new ItemTooltip.Affix { Name = text, Effect = "", PlainEffect = true, Kind = kind, Tint = tint, Accent = tint, Modified = socketMult > 1f, Enchanted = enchant.HasValue, Sealed = seal, SealedAge = seal ? ItemSeal.Since(item) : 999f });
                }
            }
        }

        // One row per socket: empty sockets by their kind, sigils by the line they give this item,
        // anything else by its name; a divine socket marks its +50%.
        private static void SocketRows(ItemTooltip.Model m, ItemDrop.ItemData item)
        {
            // kinds and contents are indexed together, so each socket kind character pairs with
            // the content at the same position, or null when the socket is empty.
            if (!ItemSockets.CanHave(item)) return;
            var kinds = ItemSockets.Kinds(item);
            var contents = ItemSockets.Contents(item);
            var slot = BossSigils.SlotOf(item);
            for (var i = 0; i < kinds.Length; i++)
            {
                var content = contents[i];
                // 'd' is the divine socket kind. SocketTip reads the same character.
                var divine = kinds[i] == 'd';
                string text;
                if (content == null)
                    text = "<color=#9A9A9A>" + ItemSockets.Describe(kinds[i]) + "</color>";
                else if (BossSigils.Known(content))
                {
                    // A sigil's line depends on the item's slot. Without a slot, or without a line
                    // for that slot, the row says the sigil does nothing here.
                    var line = slot.HasValue ? BossSigils.LineFor(content, slot.Value) : null;
                    // The sigil strength combines the socket kind's multiplier with the item's
                    // corruption multiplier. The divine +50% tag is shown only when a line
                    // actually applies.
                    text = line != null
                        ? BossSigils.Text(line, BossSigils.Mult(kinds[i]) * ItemCorruption.SigilMult(item), true)
                        : "<color=#808080>" + L.Id("sigil.no-effect", "No effect in this item") + "</color>";
                    if (divine && line != null) text += "  <size=80%><color=#E8C770>+50%</color></size>";
                }
                else
                    text = ItemSockets.NameOf(content) + (divine ? "  <color=#E8C770>+50%</color>" : "");
                // SocketKey encodes either the sigil name or the socket kind character after a
                // fixed prefix, and SocketTip decodes it for the hover. The icon falls back to the
                // socket's own sprite when the content has none.
                m.Affixes.Add(new ItemTooltip.Affix
                {
                    Name = text, Effect = "", PlainEffect = true, Kind = "", Tint = LootTint, Accent = LootTint,
                    SocketKey = content != null ? SigilKey + content : SocketKeyOf + kinds[i],
                    Socket = content == null ? ItemSockets.Sprite(kinds[i]) : ItemSockets.IconOf(content) ?? ItemSockets.Sprite(kinds[i])
                });
            }
        }

        // A boss sigil's own tooltip: every line it gives, by the item it sits in.
        private static void BossSigilRows(ItemTooltip.Model m, ItemDrop.ItemData item)
        {
            // The item is identified as a boss sigil by its drop prefab's name. Items with no
            // prefab get no sigil rows.
            var name = item?.m_dropPrefab != null ? item.m_dropPrefab.name : null;
            if (name == null || !BossSigils.Known(name)) return;
            // A blight sigil gets its warning line in red, ahead of its effect rows.
            if (ItemSockets.IsBlight(name))
                m.Affixes.Add(new ItemTooltip.Affix { Name = "<color=#E0503C>" + ItemSockets.BlightLine + "</color>", Effect = "", PlainEffect = true, Kind = "" });
            var rows = BossSigils.Describe(name, true);
            // With no effect lines, a single grey notice stands in and nothing else is added.
            if (rows.Count == 0)
            {
                m.Affixes.Add(new ItemTooltip.Affix { Name = "<color=#808080>" + L.Id("sigil.no-lines", "No effect yet in any item") + "</color>", Effect = "", PlainEffect = true, Kind = "" });
                return;
            }
            foreach (var row in rows)
                m.Affixes.Add(new ItemTooltip.Affix { Name = BossSigils.Row(row), Effect = "", PlainEffect = true, Kind = "", Tint = LootTint, Accent = LootTint });
        }

        // The hover text of a socket row: a sigil's lines, or what an empty socket takes.
        private static bool SocketTip(string key, out string title, out string body)
        {
            // The outputs are set to null first, so an unrecognised key returns false with both
            // outputs empty.
            title = body = null;
            // The sigil prefix is tested before the socket prefix, and the key's remainder after
            // it is the sigil's name.
            if (key.StartsWith(SigilKey, StringComparison.Ordinal))
            {
                var sigil = key.Substring(SigilKey.Length);
                title = ItemSockets.NameOf(sigil);
                var rows = new System.Text.StringBuilder();
                foreach (var row in BossSigils.Describe(sigil, true))
                {
                    if (rows.Length > 0) rows.Append('\n');
                    rows.Append(BossSigils.Row(row));
                }
                body = rows.Length > 0 ? rows.ToString() : "<color=#808080>" + L.Id("sigil.no-lines", "No effect yet in any item") + "</color>";
                return true;
            }
            // The length check makes sure a kind character follows the prefix before it is read.
            if (key.StartsWith(SocketKeyOf, StringComparison.Ordinal) && key.Length > SocketKeyOf.Length)
            {
                var kind = key[SocketKeyOf.Length];
                title = ItemSockets.Describe(kind);
                // 'd' and 'c' get their own hints. Every other kind character gets the runic text.
                switch (kind)
                {
                    case 'd': body = L.Id("socket.fits.divine", "Takes a sigil; its bonus here is 50% stronger"); break;
                    case 'c': body = L.Id("socket.fits.corrupted", "Takes a Sigil of Blight"); break;
                    default: body = L.Id("socket.fits.runic", "Takes a sigil; its bonus depends on the item type"); break;
                }
                return true;
            }
            return false;
        }

        private static void ImplicitRows(ItemTooltip.Model m, ItemDrop.ItemData item, List<ItemTooltip.Line> lines = null)
        {
            // The ascension's line comes first.
            string asc = ItemAscension.Line(item);
            // The ascension line is gold and always sits at the top of the implicits.
            if (asc != null)
                m.Implicits.Add(new ItemTooltip.Affix { Name = "<color=#E8C66A>" + asc + "</color>", Effect = "", PlainEffect = true, Kind = "" });
            // the map socket's boost, weighted into every exact value below
            float socketMult = 1f;
            string raw;
            float m0;
            // This is the same boost parse as in GearRows, but it also tolerates a null item.
            if (item?.m_customData != null && item.m_customData.TryGetValue(ItemTooltip.SocketBoostKey, out raw) &&
                float.TryParse(raw, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out m0) && m0 > 0f)
                socketMult = 1f + m0;
            // Each implicit row carries its definition, roll range, rolled value and whether the
            // value is exact.
            foreach (var (d, min, max, rolled, exact) in Implicits.Rows(item))
            {
                // The vanilla over-limit carry rows fold into the carry weight's own row.
                if (ReferenceEquals(d, Implicits.CarryWeight) && lines != null) TakeEquipCarry(item, lines);
                var range = Implicits.Range(min, max);
                var echo = range.Length > 0 ? "<color=#FFFFFF>" + range + "</color>" : "";
                // A boosted value is rounded to two decimals: 10 at a 1.25 boost gives "12.5". An
                // unboosted value prints as it is.
                var shownValue = socketMult > 1f ? (rolled * socketMult).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture)
                    : rolled.ToString(System.Globalization.CultureInfo.InvariantCulture);
                // An inexact row shows its range in place of a value, and uses the value only when
                // there is no range. An exact row shows the value, with the range after it when
                // details are on.
                var shown = !exact ? (echo.Length > 0 ? echo : shownValue) : shownValue + (Details ? echo : "");
                m.Implicits.Add(new ItemTooltip.Affix { Name = Implicits.Line(d, shown), Effect = "", PlainEffect = true, Kind = "" });
            }
            // The hall map line and the red corruption line follow every rolled implicit, in that
            // order.
            var map = PassiveTree.Encounters.HallMaps.HallMapItems.ImplicitLine(item);
            if (map != null) m.Implicits.Add(new ItemTooltip.Affix { Name = map, Effect = "", PlainEffect = true, Kind = "" });
            var corrupted = ItemCorruption.ImplicitLine(item);
            if (corrupted != null) m.Implicits.Add(new ItemTooltip.Affix { Name = "<color=#EB3B42>" + corrupted + "</color>", Effect = "", PlainEffect = true, Kind = "" });
        }

        // The over-limit carry row the edge prints, when the equipped status carries one: taken
        // out of the chrome lines and handed to the edge's own row.
        private static void TakeEquipCarry(ItemDrop.ItemData item, List<ItemTooltip.Line> lines)
        {
            // Items whose equip status is missing leave the lines untouched.
            var status = item?.m_shared?.m_equipStatusEffect;
            if (status == null) return;
            // The header is matched in the exact form the game prints: the status name in orange
            // tags.
            var head = "<color=orange>" + status.m_name + "</color>";
            var tip = (status.m_tooltip ?? "").Trim();
            foreach (var l in lines)
            {
                if (l.Taken || l.Text == null) continue;
                // A line is taken if it carries the max-carry token, equals the header, or equals
                // the trimmed status tooltip. An empty tooltip never matches.
                if (TokenOf(l.Text) == "$se_max_carryweight" || l.Text == head || (tip.Length > 0 && l.Text == tip))
                    l.Taken = true;
            }
        }

        private static void Affixes(ItemTooltip.Model m, ItemDrop.ItemData item, int quality)
        {
            // A rune's item says what carrying it does to the bearer. A boss sigil says the same under its
            // own rows, so it does not get this line.
            var sigil = Runes.ActionOf(item);
            // The boss sigil test uses the same prefab-name check as BossSigilRows.
            var bossSigil = item?.m_dropPrefab != null && BossSigils.Known(item.m_dropPrefab.name);
            if (sigil != null && !bossSigil) m.Affixes.Add(new ItemTooltip.Affix { Name = Wiki.Mark(sigil), Effect = "", Kind = "" });
            foreach (var row in GemText.Rows(item))
                m.Affixes.Add(new ItemTooltip.Affix { Name = Wiki.Mark(row), Effect = "", Kind = "" });
            foreach (var line in ItemLines.Of(item))
                m.Affixes.Add(new ItemTooltip.Affix { Name = line, Effect = "", Kind = "" });
            // This call order is the display order of the affix band: sigil rows, loot rows,
            // rolled gear affixes, sockets, then crafted mods, oil and Master rows.
            BossSigilRows(m, item);
            LootRows(m, item);
            GearRows(m, item);
            SocketRows(m, item);
            foreach (var mod in ItemAffixes.Mods(item))
                m.Affixes.Add(Craft(StatText.DescribeMod(mod), ""));
            var (oil, amount) = Oils.On(item);
            if (oil != null)
            {
                var left = Oils.Left(item);
                // The remaining oil time is in seconds: 125 gives "2:05". Both parts are clamped
                // at zero so an expired oil never shows negatives.
                var mins = Mathf.Max(0, Mathf.FloorToInt(left / 60f));
                var secs = Mathf.Max(0, Mathf.FloorToInt(left % 60f));
                m.Affixes.Add(new ItemTooltip.Affix { Name = oil.Shown, Kind = L.Id("ui.item.oil", "Oil"), Tint = oil.Tint, Accent = oil.Tint, Effect = string.Format(L.Id("ui.item.damage-2-00-left", "+{0} damage, {1}:{2:00} left"), Mathf.RoundToInt(Oils.Amount(item)), mins, secs) });
            }
            // Master brewing and ageing are listed as Master rows.
            if (m.Sort != ItemTooltip.Sort.Food)
            {
                var brewKind = Brewing.Kind(item);
                var brew = Brewing.Power(item);
                // Brew power is a fraction, so 0.15 shows "+15%". Kinds other than mead and potion
                // use the oil wording.
                if (brew > 0f) m.Affixes.Add(Craft(L.Id("ui.item.brewed-by-a-master", "Brewed by a master"), string.Format(brewKind == BrewKind.Mead ? L.Id("ui.item.mead-strength", "+{0}% mead strength") : brewKind == BrewKind.Potion ? L.Id("ui.item.potion-power", "+{0}% potion power") : L.Id("ui.item.oil-strength", "+{0}% oil strength"), Mathf.RoundToInt(brew * 100f))));
                var keep = Brewing.Keep(item);
                if (keep > 0f) m.Affixes.Add(Craft(L.Id("ui.item.aged-by-a-master", "Aged by a master"), string.Format(L.Id("ui.item.duration", "+{0}% duration"), Mathf.RoundToInt(keep * 100f))));
            }
            // "Master's work": the maker's durability bonus, shown only where no such affix is.
            if (item.m_shared.m_useDurability && item.m_crafterID != 0 && !ItemAffixes.Has(item, Stat.CraftDurabilityPct))
            {
                var mine = Crafting.MakersDurability(item);
                // Values under 0.5% would round to "+0%", so they are left out.
                if (mine > 0.005f) m.Affixes.Add(Craft(L.Id("ui.item.master-s-work", "Master's work"), string.Format(L.Id("ui.item.durability", "+{0}% durability"), Mathf.RoundToInt(mine * 100f))));
            }
        }

        // A Master row, saying the stat once in its own row.
        private static ItemTooltip.Affix Craft(string name, string effect)
        {
            // An empty effect leaves the bare name. Otherwise the row reads "name: effect" through
            // the localized pattern. Every Master row shares the normal affix tint and edge and
            // sets the mark flag.
            return new ItemTooltip.Affix { Name = string.IsNullOrEmpty(effect) ? name : string.Format(L.Id("ui.item.mark-line", "{0}: {1}"), name, effect), Effect = "", Kind = L.Id("ui.item.master", "Master"), Tint = AffixNormal, Accent = AffixNormalEdge, Mark = true };
        }

        // The fields under the stats: crafter and repair level (only when details are on),
        // durability on the right, then the price and the teleport lock.
        private static void Meta(ItemTooltip.Model m, List<ItemTooltip.Line> lines)
        {
            // Crafter and repair lines are taken even with details off. This keeps them out of the
            // leftover lines whether or not they are shown.
            var crafter = Take(lines, "$item_crafter");
            if (crafter != null && Details) m.Meta.Add(new ItemTooltip.Core { Token = "$item_crafter", Label = L.Id("ui.item.crafter", "Crafter"), Value = T(Tail(crafter)) });
            var repair = Take(lines, "$item_repairlevel");
            if (repair != null && Details) m.Meta.Add(new ItemTooltip.Core { Token = "$item_repairlevel", Label = L.Id("ui.item.repair", "Repair"), Value = L.Id("ui.item.workbench", "workbench") + " " + StripTags(T(Tail(repair))) });
            if (m.MaxDurability > 0)
            {
                // The fraction is clamped to 0..1: 150 of 200 shows "150 / 200 · 75%".
                var fraction = Mathf.Clamp01(m.Durability / m.MaxDurability);
                m.Right = new ItemTooltip.Core { Token = "$item_durability", Label = LabelOf("$item_durability"), Value = m.Durability.ToString("0") + " / " + m.MaxDurability.ToString("0") + "  \u00b7  " + (fraction * 100f).ToString("0") + "%" };
            }
            var price = Take(lines, "$item_value");
            if (price != null) m.Meta.Add(new ItemTooltip.Core { Token = "$item_value", Label = T("$item_value"), Value = T(Tail(price)) });
            var locked = Take(lines, "$item_noteleport");
            // The no-teleport line becomes a label with no value, the whole line localized.
            if (locked != null) m.Meta.Add(new ItemTooltip.Core { Token = "$item_noteleport", Label = T(locked), Value = null });
        }

        // The text the scratch wrote, split into display lines in the native order, grouped in
        // blocks at blank lines, minus the description.
        private static List<ItemTooltip.Line> Collect(ItemDrop.ItemData item, int quality, float world)
        {
            // Plain and the resistance lists are set only around the GetTooltip call. The finally
            // block resets them even if that call throws.
            Plain = true;
            ownLists.Clear();
            string text;
            // the gear's and the status's resistance lists, in that order
            var carried = GearResists(item);
            if (carried != null) ownLists.Add(carried);
            var status = StatusResists(item);
            if (status != null) ownLists.Add(status);
            try { text = ItemDrop.ItemData.GetTooltip(item, quality, false, world, -1, false); }
            finally { Plain = false; ownLists.Clear(); }
            // the hover opens with the description: cut it off
            var description = item.m_shared.m_description ?? "";
            // The description is cut only when the text begins with it exactly.
            if (description.Length > 0 && text.StartsWith(description, System.StringComparison.Ordinal))
                text = text.Substring(description.Length);
            var list = new List<ItemTooltip.Line>();
            var block = 0;
            var pendingBlank = false;
            var hasLines = false;
            // Lines are trimmed. A run of blank lines between text starts one new block, and
            // blanks before the first line start none: "a\n\n\nb\n\nc" gives a in block 0, b in 1,
            // c in 2.
            foreach (var raw in text.Split('\n'))
            {
                var trimmed = raw.Trim();
                if (trimmed.Length == 0) { if (hasLines && !pendingBlank) { block++; pendingBlank = true; } continue; }
                pendingBlank = false; hasLines = true;
                list.Add(new ItemTooltip.Line(trimmed, block));
            }
            return list;
        }

        // The localization token a line is built on ("$item_weight: 0.5", the colours after it).
        private static string TokenOf(string line)
        {
            // Only lines that begin with '$' carry a token. Other lines yield null.
            if (string.IsNullOrEmpty(line) || line[0] != '$') return null;
            // The token ends at the first colon, space or '<': "$item_weight: 0.5" gives
            // "$item_weight". A line with none of these is all token.
            var cut = line.IndexOfAny(new[] { ':', ' ', '<' });
            return cut > 0 ? line.Substring(0, cut) : line;
        }

        // The first untaken line of the first block built on that token.
        private static string Take(List<ItemTooltip.Line> lines, string token)
        {
            foreach (var line in lines)
            {
                // The search covers only block 0 and matches the token as a prefix of the line. A
                // matching line is marked taken, so a second call finds the next one.
                if (line.Taken || line.Block != 0 || !line.Text.StartsWith(token, StringComparison.Ordinal)) continue;
                line.Taken = true;
                return line.Text;
            }
            return null;
        }

        // The value on a line ("token: value"), or the whole line when it has none.
        private static string Tail(string line)
        {
            var colon = line.IndexOf(':');
            // A colon at the start or at the very end means there is no value, so the whole line
            // comes back: "$item_value: 25" gives "25".
            if (colon <= 0 || colon + 1 >= line.Length) return line;
            return line.Substring(colon + 1).Trim();
        }

        private static string T(string token)
        {
            // Without a localization instance the token is returned unchanged.
            if (Localization.instance == null) return token;
            return Localization.instance.Localize(token);
        }
        // A token's wiki name for a heading, linked when the wiki has its page.
        private static string Named(string token)
        {
            var text = T(token);
            var page = WikiOf(token);
            // The link tag wraps the localized text so a click can open the wiki page. Linked does
            // the same for text that is already built.
            return page == null ? text : "<link=\"" + page + "\">" + text + "</link>";
        }
        // An already-built row's wiki link, for the widened rows.
        private static string Linked(string text, string token)
        {
            var page = WikiOf(token);
            return page == null ? text : "<link=\"" + page + "\">" + text + "</link>";
        }

        // The handed words for an item type.
        private static string Handed(ItemDrop.ItemData.ItemType t)
        {
            // Item types that are not listed have no handedness word.
            switch (t)
            {
                case ItemDrop.ItemData.ItemType.OneHandedWeapon: case ItemDrop.ItemData.ItemType.Shield: case ItemDrop.ItemData.ItemType.Torch: return "$item_onehanded";
                case ItemDrop.ItemData.ItemType.Bow: case ItemDrop.ItemData.ItemType.TwoHandedWeapon: case ItemDrop.ItemData.ItemType.Tool: case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft: return "$item_twohanded";
                default: return null;
            }
        }

        private static void Show(ItemTooltip.Sheet s, ItemTooltip.Model m)
        {
            Crest(s, m);
            // Weight sits flush right with its icon just left of the text's measured width. The
            // kind word goes on the same row, and the row's height is the taller of the two.
            if (!string.IsNullOrEmpty(m.Weight) || !string.IsNullOrEmpty(m.Kind))
            {
                var rowH = 0f;
                if (!string.IsNullOrEmpty(m.Weight))
                {
                    var weighed = s.Line(Linked("<color=#" + ColorUtility.ToHtmlStringRGB(Val) + ">" + m.Weight + "</color>", "$item_weight"), s.F * 0.85f, Dim, TextAlignmentOptions.TopRight, 0f, s.W, s.Y);
                    rowH = weighed.rectTransform.sizeDelta.y;
                    var icon = s.F * 0.9f;
                    var w = weighed.GetPreferredValues(m.Weight, s.W, 0f).x;
                    // The icon's x is the sheet width minus the text width, the icon size and a
                    // quarter-font gap. Its y centres it within the row.
                    s.Icon("$item_weight", s.W - w - icon - s.F * 0.25f, s.Y + (rowH - icon) * 0.5f, icon, Dim);
                }
                if (!string.IsNullOrEmpty(m.Kind))
                {
                    // With a weight after it the type word sits at the far left; without one it is
                    // centred.
                    var kindText = string.IsNullOrEmpty(m.Weight) ? s.Line(m.Kind, s.F * 0.85f, Dim, TextAlignmentOptions.Top, 0f, s.W, s.Y) : s.Line(m.Kind, s.F * 0.85f, Dim, TextAlignmentOptions.TopLeft, 0f, s.W * 0.62f, s.Y);
                    rowH = Mathf.Max(rowH, kindText.rectTransform.sizeDelta.y);
                }
                s.Y += rowH + s.F * 0.25f;
                s.Done();
            }
            // Each band below opens its own section on the sheet before drawing.
            if (m.Types.Count > 0)
            {
                s.Open();
                DamageBlock(s, m);
            }
            // A food's rows are one compact consumable row in place of the usage and main rows.
            if (m.Sort == ItemTooltip.Sort.Food && (m.Main.Count > 0 || m.Facts.Count > 0))
            {
                s.CompactOpen();
                ConsumableRow(s, m.Main, m.Facts);
            }
            else
            {
                if (m.Usage.Count > 0)
                {
                    s.Open();
                    UsageRow(s, m.Usage);
                }
                if (m.Main.Count > 0)
                {
                    s.Open();
                    MainRow(s, m.Main);
                }
            }
            foreach (var section in m.Sections)
            {
                // Empty sections are skipped so they do not open a band.
                if (section.Rows.Count == 0) continue;
                s.Open();
                Table(s, section);
            }
            if (m.Implicits.Count > 0)
            {
                s.Open();
                AffixRows(s, m.Implicits);
            }
            if (m.Affixes.Count > 0)
            {
                s.Open();
                AffixRows(s, m.Affixes);
            }
            if (m.Corrupted)
            {
                s.Open();
                var corruptedTitle = s.Line(L.Id("ui.item.corrupted", "Corrupted"), s.F * 1.3f, new Color(0.92f, 0.23f, 0.26f, 1f), TextAlignmentOptions.Top, 0f, s.W, s.Y);
                CorruptedLabel.Attach(corruptedTitle);
                s.Y += corruptedTitle.rectTransform.sizeDelta.y + s.F * 0.15f; s.Done();
            }
            if (m.Legacy)
            {
                s.Open();
                var legacy = s.Line("Legacy", s.F * 0.85f, Dim, TextAlignmentOptions.Top, 0f, s.W, s.Y);
                s.Y += legacy.rectTransform.sizeDelta.y + s.F * 0.15f; s.Done();
            }
            // With details on, attack tags are shown one per line. The plain tag list appears only
            // when there are no attack tags.
            if (Details && m.AttackTags.Count > 0)
            {
                s.Open();
                foreach (var tag in m.AttackTags)
                {
                    var tagLine = s.Line(tag, s.F * 0.85f, Color.white, TextAlignmentOptions.TopLeft, 0f, s.W, s.Y);
                    s.Y += tagLine.rectTransform.sizeDelta.y + s.F * 0.2f;
                }
                s.Done();
            }
            else if (Details && !string.IsNullOrEmpty(m.Tags))
            {
                s.Open();
                var tags = s.Line("<color=#" + ColorUtility.ToHtmlStringRGB(Label) + ">" + L.Id("ui.item.tags", "Tags") + ":</color> " + m.Tags, s.F * 0.85f, Dim, TextAlignmentOptions.TopLeft, 0f, s.W, s.Y);
                s.Y += tags.rectTransform.sizeDelta.y + s.F * 0.2f; s.Done();
            }
            if (m.Meta.Count > 0 || m.Right != null)
            {
                // Food, materials and other items keep the meta rows compact; the rest get their own band.
                if (m.Sort == ItemTooltip.Sort.Food || m.Sort == ItemTooltip.Sort.Resource || m.Sort == ItemTooltip.Sort.Other) s.CompactOpen();
                else s.Open();
                MetaRows(s, m);
            }
            if (m.Unknown.Count > 0)
            {
                s.Open();
                Unknown(s, m.Unknown);
            }
            // the flavor text last, as one quote
            if (!string.IsNullOrEmpty(m.Desc) && !string.IsNullOrEmpty(T(m.Desc).Trim()))
            {
                s.Open();
                var quoted = string.Format(L.Id("ui.item.lore-quote", "“{0}”"), T(m.Desc).Trim());
                var desc = s.Line("<i>" + quoted + "</i>", s.F * 0.9f, m.LoreTint, TextAlignmentOptions.Top, 0f, s.W, s.Y);
                s.Y += desc.rectTransform.sizeDelta.y + s.F * 0.2f; s.Done();
            }
        }

        // The damage as one block: "DAMAGE" with the total line beside it when there is one, then
        // each damage type with its icon, name and value, in two columns; a single type carries
        // the range itself.
        private static void DamageBlock(ItemTooltip.Sheet s, ItemTooltip.Model m)
        {
            // The heading takes the left 40% of the width. The total line starts at 22% and spans
            // the rest, nudged up by 0.12 of a font size. The heading height then counts that lift
            // back off.
            var head = s.Line(L.Id("ui.item.damage", "DAMAGE"), s.F * 0.78f, Dim, TextAlignmentOptions.TopLeft, 0f, s.W * 0.4f, s.Y);
            var headH = head.rectTransform.sizeDelta.y;
            if (!string.IsNullOrEmpty(m.Total))
            {
                // the range reads at the end of the line, flush right.
                var total = "<color=#" + ColorUtility.ToHtmlStringRGB(Val) + ">" + L.Id("ui.item.total", "Total") + " " + m.Total + "</color>" + (m.Bonus != null ? " <color=#" + ColorUtility.ToHtmlStringRGB(m.BonusBad ? Bad : Plus) + ">" + m.Bonus + "</color>" : "") + "  <color=#" + ColorUtility.ToHtmlStringRGB(Second) + ">" + m.Range + "</color>";
                var line = s.FitLine(Linked(total, "$inventory_damage"), s.F * 0.95f, Val, TextAlignmentOptions.TopRight, s.W * 0.22f, s.W * 0.78f, s.Y - s.F * 0.12f);
                headH = Mathf.Max(headH, line.rectTransform.sizeDelta.y - s.F * 0.12f);
            }
            s.Y += headH + s.F * 0.15f;
            var gap = s.F;
            // Several types share two columns split by one font-size gap: width 300 at font 10
            // gives columns of 145, the second starting at 155.
            var col = m.Types.Count > 1 ? (s.W - gap) / 2f : s.W;
            for (var i = 0; i < m.Types.Count; i += 2)
            {
                var rowY = s.Y;
                var h = 0f;
                // Each row handles up to two types. An odd count leaves the last row with one.
                for (var c = 0; c < 2 && i + c < m.Types.Count; c++)
                {
                    var type = m.Types[i + c];
                    var x = c * (col + gap);
                    // The second value is tinted bad or plus. With a single type, the overall
                    // range is appended to its value, since no total line carries it.
                    var value = type.Value + (type.Second != null ? " <color=#" + ColorUtility.ToHtmlStringRGB(type.SecondBad ? Bad : Plus) + ">" + type.Second + "</color>" : "")
                        + (m.Types.Count == 1 && !string.IsNullOrEmpty(m.Range) ? "  <color=#" + ColorUtility.ToHtmlStringRGB(Second) + ">" + m.Range + "</color>" : "");
                    var num = s.FitLine(Linked(value, type.Token), s.F * 1.05f, type.Own ? Val : Plus, TextAlignmentOptions.TopRight, x, col, rowY);
                    // The value's width is measured without tags and capped at 60% of the column.
                    // The name gets the space that is left.
                    var valueW = Mathf.Min(col * 0.6f, num.GetPreferredValues(StripTags(value), col, 0f).x + 2f);
                    // The type's own icon to the left of its name; the name gets what the value leaves.
                    var iconSize = s.F * 1.1f;
                    var tint = TintOf(type.Token);
                    // The name starts after the icon when an icon exists, or at the column edge
                    // otherwise. Its width never drops below two font sizes.
                    var iconX = s.Icon(type.Token, x, rowY + s.F * 0.08f, iconSize, tint) != null ? x + iconSize + s.F * 0.22f : x;
                    var name = s.Line(Linked(type.Label, type.Token), s.F * 0.95f, tint, TextAlignmentOptions.TopLeft, iconX, Mathf.Max(s.F * 2f, col - (iconX - x) - valueW - s.F * 0.15f), rowY);
                    // A timed type gets a small timer icon after its name.
                    if (type.Timed)
                    {
                        var iconSize2 = s.F * 0.7f;
                        var nameW = name.GetPreferredValues(StripTags(type.Label), col, 0f).x;
                        s.Icon("$pt_timed", iconX + nameW + s.F * 0.2f, rowY + s.F * 0.25f, iconSize2, Plus);
                    }
                    // The row height is the tallest of name, value and icon. For the second column
                    // a one-pixel divider is drawn in the middle of the gap, at 150 in the example
                    // above.
                    h = Mathf.Max(h, Mathf.Max(name.rectTransform.sizeDelta.y, Mathf.Max(num.rectTransform.sizeDelta.y, iconSize)));
                    if (c == 1) s.Box(col + gap * 0.5f, rowY, 1f, h, RuleC);
                }
                s.Y = rowY + h + s.F * 0.1f;
            }
            s.Y += s.F * 0.1f; s.Done();
        }
    }
}
