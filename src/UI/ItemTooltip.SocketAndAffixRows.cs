/*
 * Turns an item into a tooltip model and draws gem cards. Collect runs the game's GetTooltip once
 * in plain mode and splits the text into numbered blocks of Line records. Take, TokenOf and Tail
 * pull token-led lines out of block 0 and mark them Taken, so lines this code has placed itself
 * are consumed and not shown twice. ImplicitRows and Affixes fill Model.Implicits and
 * Model.Affixes in a fixed order, and Meta fills the meta rows and the durability readout. GemBody
 * and MetricRow lay a card out on a Sheet: each section is bracketed by Open and Done, and s.Y is
 * advanced by every measured line's height.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using PassiveTree.Gems;
using TMPro;
using static PassiveTree.Gems.SkillButtons;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace PassiveTree.UI;

public static partial class ItemTooltip
{
    /// <summary>
    /// The sockets, each an affix row: the sigil it holds spelled out for this item, or, when the
    /// socket is empty, the kind of socket it is.
    /// </summary>
    private static void SocketRows(Model m, ItemDrop.ItemData item)
    {
        // Items that cannot have sockets get no rows. Kinds and contents are read as parallel
        // arrays indexed by socket, so contents must be at least as long as kinds; a null entry is
        // an empty socket.
        if (!Loot.ItemSockets.CanHave(item)) return;
        var kinds = Loot.ItemSockets.Kinds(item);
        var contents = Loot.ItemSockets.Contents(item);
        // Nullable: when the item has no sigil slot, every known sigil it holds shows the grey "No
        // effect" row.
        var slot = Loot.BossSigils.SlotOf(item);
        for (var i = 0; i < kinds.Length; i++)
        {
            var held = contents[i];
            // The 'd' kind is a divine socket, which adds the gold +50% tag.
            var divine = kinds[i] == 'd';
            string body;
            // An empty socket shows its kind in grey.
            if (held == null) body = "<color=#9A9A9A>" + Loot.ItemSockets.Describe(kinds[i]) + "</color>";
            else if (Loot.BossSigils.Known(held))
            {
                // Null either when there is no slot or when the sigil has no line for that slot;
                // both cases fall to the grey no-effect text.
                var line = slot.HasValue ? Loot.BossSigils.LineIn(held, slot.Value) : null;
                // THIS ITEM's roll, at the power the item gives it.
                body = line == null ? "<color=#808080>" + L.Id("sigil.no-effect", "No effect in this item") + "</color>"
                    : Loot.BossSigils.Text(line, Loot.BossSigils.PowerIn(item, held, kinds[i], line), true);
                // The divine tag is only added when the sigil actually does something in this
                // item.
                if (divine && line != null) body += "  <size=80%><color=#E8C770>+50%</color></size>";
            }
            else body = Loot.ItemSockets.NameOf(held) + (divine ? "  <color=#E8C770>+50%</color>" : "");
            // The key is SigilKey plus the prefab name for a held sigil, or SocketKeyOf plus the
            // kind character for an empty one; SocketTip parses these same prefixes back. A held
            // sigil without its own icon falls back to the socket kind's sprite.
            m.Affixes.Add(new Affix
            {
                Name = body, Effect = "", PlainEffect = true, Kind = "",
                SocketKey = held != null ? SigilKey + held : SocketKeyOf + kinds[i],
                Tint = LootTint, Accent = LootTint,
                Socket = held != null ? (Loot.ItemSockets.IconOf(held) ?? Loot.ItemSockets.Sprite(kinds[i])) : Loot.ItemSockets.Sprite(kinds[i]),
            });
        }
    }

    /// <summary>
    /// A sigil's own rows: the blight line when it is one, then what the sigil does in each kind of item.
    /// </summary>
    private static void BossSigilRows(Model m, ItemDrop.ItemData item)
    {
        // Only runs for an item whose drop prefab is a known sigil; a missing item, missing prefab
        // or unknown name adds nothing.
        var pref = item?.m_dropPrefab != null ? item.m_dropPrefab.name : null;
        if (pref == null || !Loot.BossSigils.Known(pref)) return;
        // A blight sigil's red line comes before its per-item lines.
        if (Loot.ItemSockets.IsBlight(pref))
            m.Affixes.Add(new Affix
            {
                Name = "<color=#E0503C>" + Loot.ItemSockets.BlightLine + "</color>",
                Effect = "", PlainEffect = true, Kind = "",
            });
        var lines = Loot.BossSigils.Describe(pref, true);
        // With no lines at all, one grey row is added instead and nothing else follows.
        if (lines.Count == 0)
        {
            m.Affixes.Add(new Affix { Name = "<color=#808080>" + L.Id("sigil.no-lines", "No effect yet in any item") + "</color>", Effect = "", PlainEffect = true, Kind = "" });
            return;
        }
        foreach (var line in lines)
            m.Affixes.Add(new Affix { Name = Loot.BossSigils.Row(line), Effect = "", PlainEffect = true, Kind = "", Tint = LootTint, Accent = LootTint });
    }

    /// <summary>
    /// The title and body for a socket row's key: a held sigil's name and its lines, or an empty
    /// socket's kind and what it takes.
    /// </summary>
    private static bool SocketTip(string key, out string title, out string body)
    {
        // Both outputs stay null whenever false is returned.
        title = body = null;
        // Held-sigil keys are tested first; the text after the prefix is the prefab name, which is
        // looked up for the title and the lines.
        if (key.StartsWith(SigilKey, StringComparison.Ordinal))
        {
            var pref = key.Substring(SigilKey.Length);
            title = Loot.ItemSockets.NameOf(pref);
            var wrote = new System.Text.StringBuilder();
            foreach (var line in Loot.BossSigils.Describe(pref, true, true))
                wrote.Append(wrote.Length > 0 ? "\n" : "").Append(Loot.BossSigils.Row(line));
            body = wrote.Length > 0 ? wrote.ToString() : "<color=#808080>" + L.Id("sigil.no-lines", "No effect yet in any item") + "</color>";
            return true;
        }
        // The length check guarantees that a kind character follows the prefix before it is
        // indexed.
        if (key.StartsWith(SocketKeyOf, StringComparison.Ordinal) && key.Length > SocketKeyOf.Length)
        {
            var kind = key[SocketKeyOf.Length];
            title = Loot.ItemSockets.Describe(kind);
            // 'd' is divine and 'c' is corrupted; any other character gets the runic text.
            body = kind == 'd' ? L.Id("socket.fits.divine", "Takes a sigil; its bonus here is 50% stronger")
                 : kind == 'c' ? L.Id("socket.fits.corrupted", "Takes a Sigil of Blight")
                 : L.Id("socket.fits.runic", "Takes a sigil; its bonus depends on the item type");
            return true;
        }
        // Keys of neither form are not socket keys.
        return false;
    }

    /// <summary>The implicit rows: the lines an item carries, above the affixes it rolls.</summary>
    private static void ImplicitRows(Model m, ItemDrop.ItemData item, List<Line> lines = null)
    {
        // A mirror vow item states its explicit limit: a gift count of 2 gives the two-modifier
        // line, and any other count gives the one-modifier line.
        if (Jewels.IsMirrorVow(item?.m_dropPrefab?.name))
        {
            var mcs = Jewels.MirrorGiftCount(item);
            var vowLine = mcs == 2
                ? L.Id("item.mirror-perfection.two-explicits", "Can have only two explicit modifiers")
                : L.Id("item.mirror-facet.one-explicit", "Can have only one explicit modifier");
            m.Implicits.Add(new Affix { Name = vowLine, Effect = "", PlainEffect = true, Kind = "" });
        }
        // Item's ascension — one line.
        var asc = Loot.ItemAscension.Line(item);
        if (asc != null)
            m.Implicits.Add(new Affix { Name = "<color=#E8C66A>" + asc + "</color>", Effect = "", PlainEffect = true, Kind = "" });
        var gift = Gems.ItemGrants.Line(item);
        if (gift != null)
            m.Implicits.Add(new Affix { Name = gift, Effect = "", PlainEffect = true, Kind = "" });
        // The socket boost in the item's custom data is parsed with the invariant culture, and
        // only a positive fraction counts. For example, "0.5" gives a multiplier of 1.5, so a roll
        // of 4 shows as 6.
        var divine = 1f;
        if (item?.m_customData != null && item.m_customData.TryGetValue(SocketBoostKey, out var boostText)
            && float.TryParse(boostText, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var boostFraction) && boostFraction > 0f)
            divine = 1f + boostFraction;
        foreach (var (def, lo, hi, rolled, applied) in Implicits.Rows(item))
        {
            // The carry-weight implicit claims the game's own equip-effect lines so they are not
            // drawn again; this is skipped when no collected lines are passed.
            if (def == Implicits.CarryWeight && lines != null)
                TakeEquipCarry(item, lines);
            var range = Implicits.Range(lo, hi);
            var dim = range.Length > 0 ? "<color=#FFFFFF>" + range + "</color>" : "";
            // A boosted value is formatted to at most two decimals; an unboosted one is printed
            // exactly as rolled.
            var value = divine > 1f
                ? (rolled * divine).ToString("0.##", CultureInfo.InvariantCulture)
                : rolled.ToString(CultureInfo.InvariantCulture);
            // An applied row shows its value, plus the white range only with Details on. A row not
            // applied shows its range, or the value when there is no range. For example, applied 6
            // with range "5-8" shows just "6" while Details is off.
            var shown = applied ? value + (Details ? dim : "") : dim.Length > 0 ? dim : value;
            m.Implicits.Add(new Affix { Name = Implicits.Line(def, shown), Effect = "", PlainEffect = true, Kind = "" });
        }

        // THIS hall map item's own implicit.
        var mapLine = Encounters.HallMaps.HallMapItems.ImplicitLine(item);
        if (mapLine != null)
            m.Implicits.Add(new Affix { Name = mapLine, Effect = "", PlainEffect = true, Kind = "" });

        // Mirror totem: one line per remembered entry.
        if (Encounters.Mirror.MirrorTotem.Any(item))
        {
            var facetLines = Encounters.Mirror.MirrorTotem.Remembered(item);
            // Each newline-separated part of the remembered text becomes its own implicit row.
            foreach (var fl in facetLines.Split(new[] { '\n' }))
                m.Implicits.Add(new Affix { Name = fl, Effect = "", PlainEffect = true, Kind = "" });
        }

        // The mod's corruption — what an item CARRIES, above whatever it rolls.
        var corruption = ItemCorruption.ImplicitLine(item);
        // Corruption is drawn in red; the unique's implicits below reuse the same colour, and
        // entries with a null Def are skipped.
        if (corruption != null)
            m.Implicits.Add(new Affix { Name = "<color=#EB3B42>" + corruption + "</color>", Effect = "", PlainEffect = true, Kind = "" });
        // A unique's own implicits, in the same colour.
        foreach (var u in ItemCorruption.UniqueImplicits(item))
            if (u.Def != null)
                m.Implicits.Add(new Affix { Name = "<color=#EB3B42>" + LootAffixes.Describe(item, u, Details) + "</color>", Effect = "", PlainEffect = true, Kind = "" });
    }

    /// <summary>
    /// Marks the item's equip effect lines as taken: the carry-weight line, the effect's name and
    /// its tooltip.
    /// </summary>
    private static void TakeEquipCarry(ItemDrop.ItemData item, List<Line> lines)
    {
        // Without an equip status effect there is nothing to claim.
        var se = item?.m_shared?.m_equipStatusEffect;
        if (se == null) return;
        // The effect's name is matched as the game prints it, wrapped in the orange tag. The
        // tooltip is trimmed, and an empty tooltip never matches; lines already taken are left
        // alone.
        var name = "<color=orange>" + se.m_name + "</color>";
        var tip = (se.m_tooltip ?? "").Trim();
        foreach (var l in lines)
            if (!l.Taken && l.Text != null
                && ((TokenOf(l.Text) == "$se_max_carryweight")
                    || l.Text == name
                    || (tip.Length > 0 && l.Text == tip)))
                l.Taken = true;
    }

    /// <summary>
    /// Row order: rune action, carved-into line, gem rows, runic craft lines, sigil rows, loot,
    /// gear, sockets, rolled mods, oil, brewing, then maker durability.
    /// </summary>
    private static void Affixes(Model m, ItemDrop.ItemData item, int quality)
    {
        var rune = Runes.ActionOf(item);
        // A known sigil prefab does not get the rune action line, because BossSigilRows lists what
        // it does instead.
        bool carved = item?.m_dropPrefab != null && Loot.BossSigils.Known(item.m_dropPrefab.name);
        if (rune != null && !carved)
            m.Affixes.Add(new Affix { Name = Wiki.Mark(rune), Effect = "", Kind = "" });
        var carvedInto = Runes.CarvedInto(item);
        if (carvedInto != null)
            m.Affixes.Add(new Affix { Name = carvedInto, Effect = "", Kind = "" });
        foreach (var line in Gems.GemText.Rows(item))
            m.Affixes.Add(new Affix { Name = Wiki.Mark(line), Effect = "", Kind = "" });
        foreach (var line in RunicCraft.ItemLines.Of(item))
            m.Affixes.Add(new Affix { Name = line, Effect = "", Kind = "" });
        BossSigilRows(m, item);
        LootRows(m, item);
        GearRows(m, item);
        SocketRows(m, item);
        foreach (var mod in ItemAffixes.Mods(item))
            m.Affixes.Add(Craft(StatText.DescribeMod(mod), ""));

        // A null first element means no oil is applied.
        var oil = Oils.On(item);
        var oilKind = oil.Item1;
        if (oilKind != null)
        {
            var left = Oils.Left(item);
            // The seconds left are split into minutes and seconds and clamped at zero. For
            // example, 125.4 gives 2 and 5, which prints as "2:05" through the {2:00} format.
            var minutes = Mathf.Max(0, Mathf.FloorToInt(left / 60f));
            var seconds = Mathf.Max(0, Mathf.FloorToInt(left % 60f));
            m.Affixes.Add(new Affix
            {
                Name = oilKind.Shown,
                Kind = L.Id("ui.item.oil", "Oil"),
                Tint = oilKind.Tint,
                Accent = oilKind.Tint,
                Effect = string.Format(L.Id("ui.item.damage-2-00-left", "+{0} damage, {1}:{2:00} left"), Mathf.RoundToInt(Oils.Amount(item)), minutes, seconds),
            });
        }

        // Food never shows brewing rows.
        if (m.Sort != Sort.Food)
        {
            var brew = Brewing.Kind(item);
            var power = Brewing.Power(item);
            if (power > 0f)
            {
                var brewed = L.Id("ui.item.brewed-by-a-master", "Brewed by a master");
                // Any brew kind other than Mead or Potion uses the oil-strength text. A power of
                // 0.25 prints as +25%.
                var format = brew == BrewKind.Mead ? L.Id("ui.item.mead-strength", "+{0}% mead strength")
                    : brew == BrewKind.Potion ? L.Id("ui.item.potion-power", "+{0}% potion power")
                    : L.Id("ui.item.oil-strength", "+{0}% oil strength");
                m.Affixes.Add(Craft(brewed, string.Format(format, Mathf.RoundToInt(power * 100f))));
            }
            var keep = Brewing.Keep(item);
            if (keep > 0f)
                m.Affixes.Add(Craft(L.Id("ui.item.aged-by-a-master", "Aged by a master"), string.Format(L.Id("ui.item.duration", "+{0}% duration"), Mathf.RoundToInt(keep * 100f))));
        }

        // Maker durability only applies to items that wear down and have a non-zero crafter, and
        // only when no rolled CraftDurabilityPct mod already shows a durability bonus.
        if (item.m_shared.m_useDurability && item.m_crafterID != 0L && !ItemAffixes.Has(item, Stat.CraftDurabilityPct))
        {
            var made = Crafting.MakersDurability(item);
            // Fractions at or below 0.005, half a percent, are not shown.
            if (made > 0.005f)
                m.Affixes.Add(Craft(L.Id("ui.item.master-s-work", "Master's work"), string.Format(L.Id("ui.item.durability", "+{0}% durability"), Mathf.RoundToInt(made * 100f))));
        }
    }

    /// <summary>An effect the player forged beside a crafted item's own one.</summary>
    private static Affix Craft(string name, string effect) => new()
    {
        Name = string.IsNullOrEmpty(effect) ? name : string.Format(L.Id("ui.item.mark-line", "{0}: {1}"), name, effect),
        Effect = "", Kind = L.Id("ui.item.master", "Master"),
        Tint = AffixNormal, Accent = AffixNormalEdge, Mark = true,
    };

    /// <summary>
    /// Crafter and repair lines are taken even when Details is off, so they are consumed from the
    /// collected lines either way but only listed with Details.
    /// </summary>
    private static void Meta(Model m, List<Line> lines)
    {
        var by = Take(lines, "$item_crafter");
        if (by != null && Details) m.Meta.Add(new() { Token = "$item_crafter", Label = L.Id("ui.item.crafter", "Crafter"), Value = T(Tail(by)) });
        var rep = Take(lines, "$item_repairlevel");
        if (rep != null && Details) m.Meta.Add(new() { Token = "$item_repairlevel", Label = L.Id("ui.item.repair", "Repair"), Value = L.Id("ui.item.workbench", "workbench") + " " + StripTags(T(Tail(rep))) });

        // Durability: the numbers at right.
        if (m.MaxDurability > 0f)
        {
            // The fraction is clamped to 0..1, so the percentage stays within 0..100. For example,
            // 45 of 60 reads "45 / 60 · 75%". The MaxDurability > 0 check also keeps the division
            // from being by zero.
            var f = Mathf.Clamp01(m.Durability / m.MaxDurability);
            m.Right = new() { Token = "$item_durability", Label = LabelOf("$item_durability"),
                Value = m.Durability.ToString("0") + " / " + m.MaxDurability.ToString("0") + "  ·  " + (f * 100f).ToString("0") + "%" };
        }

        var val = Take(lines, "$item_value");
        // The label is the localized token, and the value is the localized text after the colon.
        if (val != null) m.Meta.Add(new() { Token = "$item_value", Label = T("$item_value"), Value = T(Tail(val)) });

        var np = Take(lines, "$item_noteleport");
        // The no-teleport notice is a single label with no value.
        if (np != null) m.Meta.Add(new() { Token = "$item_noteleport", Label = T(np), Value = null });
    }

    /// <summary>
    /// Runs GetTooltip once in plain mode, drops the item's description from its start and splits
    /// the rest into lines, starting a new block after each run of blank lines.
    /// </summary>
    private static List<Line> Collect(ItemDrop.ItemData item, int quality, float world)
    {
        // Plain and ownLists are shared static state set only for the duration of GetTooltip. The
        // finally block resets both even if the call throws, so they never carry over into the
        // next tooltip.
        Plain = true;
        ownLists.Clear();
        string raw;
        var own = GearResists(item);
        if (own != null) ownLists.Add(own);
        var ownStatus = StatusResists(item);
        if (ownStatus != null) ownLists.Add(ownStatus);
        try { raw = ItemDrop.ItemData.GetTooltip(item, quality, false, world); }
        finally { Plain = false; ownLists.Clear(); }
        var desc = item.m_shared.m_description ?? "";
        // The description is cut only when the raw text starts with it exactly, compared
        // ordinally.
        if (desc.Length > 0 && raw.StartsWith(desc, StringComparison.Ordinal)) raw = raw.Substring(desc.Length);

        var lines = new List<Line>();
        var block = 0;
        var pendingBreak = false;        // a blank seen between blocks
        var opened = false;              // at least one real line already emitted
        // Blank lines before the first real line are ignored, and each run of blanks counts once.
        // For example, "a\n\n\nb\nc\n\nd" gives a in block 0, b and c in block 1 and d in block 2.
        // Take only looks at block 0.
        foreach (var rawLine in raw.Split('\n'))
        {
            var line = rawLine.Trim();
            if (line.Length == 0)
            {
                if (opened && !pendingBreak) { block++; pendingBreak = true; }
                continue;
            }
            pendingBreak = false;
            opened = true;
            lines.Add(new Line(line, block));
        }
        return lines;
    }

    /// <summary>
    /// Returns the leading $token up to the first ':', space or '&lt;', or the whole line if none
    /// follows. For example, "$se_max_carryweight: 150" gives "$se_max_carryweight". Lines not
    /// starting with '$' give null.
    /// </summary>
    private static string TokenOf(string line)
    {
        if (string.IsNullOrEmpty(line) || line[0] != '$') return null;
        var sep = line.IndexOfAny(new[] { ':', ' ', '<' });
        return sep > 0 ? line.Substring(0, sep) : line;
    }

    /// <summary>
    /// Returns the first untaken block-0 line that starts with the token and marks it taken, so a
    /// second call finds the next match or null.
    /// </summary>
    private static string Take(List<Line> lines, string token)
    {
        foreach (var l in lines)
            if (!l.Taken && l.Block == 0 && l.Text.StartsWith(token, StringComparison.Ordinal))
            { l.Taken = true; return l.Text; }
        return null;
    }
    /// <summary>
    /// Returns the trimmed text after the first colon; the whole line comes back when there is no
    /// colon, the colon is first or the colon is last. For example, "$item_value: 25" gives "25".
    /// </summary>
    private static string Tail(string line)
    {
        var i = line.IndexOf(':');
        return i > 0 && i + 1 < line.Length ? line.Substring(i + 1).Trim() : line;
    }

    /// <summary>Localizes a token; the token itself while no localization is up.</summary>
    private static string T(string token) =>
        Localization.instance != null ? Localization.instance.Localize(token) : token;

    /// <summary>Localize + link the wiki entry (tokens only; display name when none).</summary>
    private static string Named(string token)
    {
        var text = T(token);
        var id = WikiOf(token);
        // Wraps the text in a TextMeshPro link tag carrying the wiki id, so the text can be
        // matched to its entry; with no id it stays plain.
        return id == null ? text : "<link=\"" + id + "\">" + text + "</link>";
    }

    private static string Linked(string text, string token)
    {
        var id = WikiOf(token);
        // Same wrapping as Named, but around text the caller already has rather than the localized
        // token.
        return id == null ? text : "<link=\"" + id + "\">" + text + "</link>";
    }

    /// <summary>The base game's hand notice for each kind of held item.</summary>
    private static string Handed(ItemDrop.ItemData.ItemType t) => t switch
    {
        ItemDrop.ItemData.ItemType.OneHandedWeapon or ItemDrop.ItemData.ItemType.Shield or ItemDrop.ItemData.ItemType.Torch => "$item_onehanded",
        ItemDrop.ItemData.ItemType.Bow or ItemDrop.ItemData.ItemType.TwoHandedWeapon or ItemDrop.ItemData.ItemType.Tool or ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft => "$item_twohanded",
        _ => null,
    };

    /// <summary>What a held item's view depends on: the current weapon and, for hand-held items,
    /// the counters that change what it shows.</summary>
    private static (ItemDrop.ItemData weapon, int buttons, int mods, int count, int packs) HeldSig(ItemDrop.ItemData item)
    {
        // The weapon is null when there is no local player. Items that are not hand-held return
        // zeroed counters, so for them only the weapon can change the signature.
        var weapon = ((Humanoid)Player.m_localPlayer)?.GetCurrentWeapon();
        if (item?.m_shared == null || !HandHeld(item.m_shared.m_itemType))
            return (weapon, 0, 0, 0, 0);
        return (weapon, SkillButtons.Revision, GemPlayer.Changes, Progress.RecomputeCount, InventoryFrameCache.Stamp);
    }

    /// <summary>A gem card's body: metrics, description, rules, rows, details when asked, warning,
    /// board and capacity, each measured into the sheet in turn.</summary>
    private static void GemBody(Sheet s, PassiveTree.Gems.GemText.GemCard g)
    {
        // MetricRow places its rows and advances s.Y itself, so only Done follows it.
        if (g.Metrics.Count > 0)
        {
            MetricRow(s, g.Metrics);
            s.Done();
        }
        if (!string.IsNullOrEmpty(g.Description))
        {
            s.Open();
            // CardsV2 switches the colour and alignment; the description is inset by 0.3F on both
            // sides.
            var txt = s.Line(Wiki.Mark(g.Description), s.F * 0.92f, CardsV2 ? Label : AffixText,
                CardsV2 ? TextAlignmentOptions.TopLeft : TextAlignmentOptions.Top, s.F * 0.3f, s.W - s.F * 0.6f, s.Y);
            s.Y += txt.rectTransform.sizeDelta.y + s.F * 0.15f;
            s.Done();
        }
        foreach (var l in g.Rules)
        {
            s.Open();
            var txt = s.Line(Wiki.Mark(l), s.F * 0.9f, Label, TextAlignmentOptions.TopLeft, 0f, s.W, s.Y);
            s.Y += txt.rectTransform.sizeDelta.y;
            s.Done();
        }
        if (g.Rows.Count > 0)
        {
            var rows = new List<Affix>();
            foreach (var r in g.Rows) rows.Add(new Affix { Name = r, Effect = "", Kind = "" });
            s.Open();
            AffixRows(s, rows);
        }
        if (Details)
        {
            var lines = new List<string>();
            var pairs = new[]
            {
                (head: L.Id("gem.card.requires", "Requires"), text: g.Requires),
                (head: L.Id("gem.card.damage-types", "Damage types"), text: g.DamageTypes),
                (head: L.Id("ui.item.tags", "Tags"), text: g.Tags),
            };
            var dimHex = ColorUtility.ToHtmlStringRGB(Dim);
            // Under CardsV2, with at least one non-empty pair, the pairs become a two-column grid
            // with labels in the left 30%. Otherwise they become "Head: text" lines with a dim
            // head, and the card's Details lines are appended to that same list.
            if (CardsV2 && Array.Exists(pairs, p => !string.IsNullOrEmpty(p.text)))
            {
                s.Open();
                var half = s.W * 0.3f;
                foreach (var (head, text) in pairs)
                {
                    if (string.IsNullOrEmpty(text)) continue;
                    var lab = s.Line(head, s.F * 0.86f, Dim, TextAlignmentOptions.TopLeft, 0f, half - s.F * 0.4f, s.Y);
                    var v = s.Line(Wiki.Mark(text), s.F * 0.86f, Label, TextAlignmentOptions.TopLeft, half, s.W - half, s.Y);
                    // Each grid row is as tall as the taller of its label and value.
                    s.Y += Mathf.Max(lab.rectTransform.sizeDelta.y, v.rectTransform.sizeDelta.y) + s.F * 0.12f;
                }
                s.Done();
            }
            else
                foreach (var (head, text) in pairs)
                {
                    if (string.IsNullOrEmpty(text)) continue;
                    lines.Add("<color=#" + dimHex + ">" + head + ":</color> " + Wiki.Mark(text));
                }
            lines.AddRange(g.Details);
            if (lines.Count > 0)
            {
                s.Open();
                foreach (var l in lines)
                {
                    var t = s.Line(l, s.F * 0.86f, Label, TextAlignmentOptions.TopLeft, 0f, s.W, s.Y);
                    s.Y += t.rectTransform.sizeDelta.y + s.F * 0.12f;
                }
                s.Done();
            }
        }
        if (!string.IsNullOrEmpty(g.Warning))
        {
            s.Open();
            var t = s.Line(g.Warning, s.F * 0.9f, WarnText, TextAlignmentOptions.Top, 0f, s.W, s.Y);
            s.Y += t.rectTransform.sizeDelta.y + s.F * 0.1f;
            s.Done();
        }
        if (!string.IsNullOrEmpty(g.Board))
        {
            s.Open();
            var t = s.Line(g.Board, s.F * 0.9f, Label, TextAlignmentOptions.Top, 0f, s.W, s.Y);
            s.Y += t.rectTransform.sizeDelta.y + s.F * 0.1f;
            s.Done();
        }
        s.Open();
        // Capacity sits in the left 62%. With Details off, a right-aligned hint occupies the right
        // 60% at nearly the same height, and the section takes whichever is taller.
        var capH = s.Line(Linked(g.Capacity, null), s.F * 0.86f, Dim, TextAlignmentOptions.TopLeft,
            0f, s.W * 0.62f, s.Y).rectTransform.sizeDelta.y;
        if (!Details)
        {
            var alt = s.Line(L.Id("gem.card.alt", "Alt · Details"), s.F * 0.78f, new Color(Dim.r, Dim.g, Dim.b, 0.7f),
                TextAlignmentOptions.TopRight, s.W * 0.4f, s.W * 0.6f, s.Y + s.F * 0.05f);
            capH = Mathf.Max(capH, alt.rectTransform.sizeDelta.y);
        }

        s.Y += capH + s.F * 0.1f;
        s.Done();
    }

    /// <summary>The gem card's metrics as rows of cells, each a label above its value: all on one row
    /// when they fit, two by two when four don't, otherwise wrapped; a row's cells share its width by
    /// their measured text. Returns the number of rows.</summary>
    private static int MetricRow(Sheet s, List<KeyValuePair<string, string>> metrics)
    {
        // Sizes scale with s.F: labels at 0.74F, values at 1.02F, and a 0.7F gap per cell.
        var lab = s.F * 0.74f;
        var val = s.F * 1.02f;
        var gap = s.F * 0.7f;
        // A throwaway text object used only to measure preferred widths without wrapping; it is
        // destroyed before any cell is placed.
        var probe = UiKit.Text(s.Root, "MetricProbe", "", lab, Dim, TextAlignmentOptions.TopLeft, false);
        float Width(string text, float size) { probe.fontSize = size; return probe.GetPreferredValues(text, 9999f, 0f).x; }
        if (CardsV2) CardType(probe, false);
        probe.textWrappingMode = TextWrappingModes.NoWrap;
        var want = new List<float>(); // the cell's width: its widest word below, its value beside
        foreach (var pair in metrics)
        {
            var labW = 0f;
            // A label may wrap at spaces, so only its widest word must fit; the value is measured
            // whole. A cell's wanted width is the larger of the two plus the gap.
            foreach (var word in StripTags(pair.Key).Split(' ')) labW = Mathf.Max(labW, Width(word, lab));
            want.Add(Mathf.Max(labW, Width(pair.Value, val)) + gap);
        }
        UnityEngine.Object.Destroy(probe.gameObject);
        var rows = new List<List<int>>();
        float total = 0;
        foreach (var w in want) total += w;
        // For example, with W 300 and wants 80, 90 and 100 (total 270), everything fits on one
        // row. Four metrics that overflow go two by two. Otherwise rows are filled greedily, and a
        // cell wider than W still gets a row of its own.
        if (total <= s.W) rows.Add(System.Linq.Enumerable.ToList(System.Linq.Enumerable.Range(0, metrics.Count)));
        else if (metrics.Count == 4)
        {
            rows.Add(new() { 0, 1 });
            rows.Add(new() { 2, 3 });
        }
        else
        {
            var cur = new List<int>();
            float width = 0f;
            for (var i = 0; i < metrics.Count; i++)
            {
                // A new row starts only once the current one has a cell, so the loop always moves
                // forward.
                if (cur.Count > 0 && width + want[i] > s.W) { rows.Add(cur); cur = new(); width = 0f; }
                cur.Add(i);
                width += want[i];
            }
            if (cur.Count > 0) rows.Add(cur);
        }
        for (var rowIdx = 0; rowIdx < rows.Count; rowIdx++)
        {
            var row = rows[rowIdx];
            float sum = 0;
            foreach (var i in row) sum += want[i];
            // The two-by-two layout splits width evenly. Other rows share W in proportion to
            // wanted widths: with a sum of 270 and W 300, a 90 cell gets 100.
            var boxed = rows.Count > 1 && metrics.Count == 4;
            var start = s.Y;
            float tallest = 0;
            var xs = new List<float>();
            var ws = new List<float>();
            float x = 0;
            foreach (var i in row)
            {
                var w = boxed ? s.W / row.Count : want[i] * s.W / Mathf.Max(1f, sum);
                xs.Add(x);
                ws.Add(w);
                x += w;
            }

            // All labels are placed first so the tallest one sets a shared top for every value in
            // the row.
            for (var c = 0; c < row.Count; c++)
            {
                // Cells after the first are shifted right by half the gap, and every cell is half
                // a gap narrower.
                var txt = s.Line(metrics[row[c]].Key, lab, Dim, TextAlignmentOptions.TopLeft,
                    xs[c] + (c > 0 ? gap * 0.5f : 0f), ws[c] - gap * 0.5f, start);
                tallest = Mathf.Max(tallest, txt.rectTransform.sizeDelta.y);
            }

            var values = start + tallest + s.F * 0.05f;
            float rowH = 0;
            for (var c = 0; c < row.Count; c++)
            {
                var value = s.FitLine(metrics[row[c]].Value, val, Val, TextAlignmentOptions.TopLeft,
                    xs[c] + (c > 0 ? gap * 0.5f : 0f), ws[c] - gap * 0.5f, values);
                rowH = Mathf.Max(rowH, value.rectTransform.sizeDelta.y);
                // A 1-unit divider at the left edge of each cell after the first spans the label
                // and value height.
                if (c > 0) s.Box(xs[c], start, 1f, tallest + rowH + s.F * 0.05f, RuleC);
            }

            // Rows are spaced 0.3F apart, and 0.15F follows the last one.
            s.Y = values + rowH + s.F * (rowIdx < rows.Count - 1 ? 0.3f : 0.15f);
        }

        // GemBody does not use the returned row count.
        return rows.Count;
    }
}
