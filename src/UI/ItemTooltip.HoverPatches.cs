/*
 * Draws every item tooltip as a card built from layered images and text, while the game's own
 * tooltip stays alive underneath with its text hidden. Harmony patches record which item each
 * tooltip belongs to, both when the grid creates the tooltip and when hovering starts. They draw
 * the card after the game fills in its text, and in LateUpdate they run a limited number of extra
 * redraws. They also redraw when the detail mode or the held state changes, and they freeze the
 * card in place while the hold key is down. The patches share their state through static fields:
 * the owner table, the settle counters, the pin flags and the link and glyph lists. UseHints and
 * PropertyRows are open lists through which other code can add lines for an item, and WikiTip
 * shows a term's explanation in a separate panel.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using PassiveTree.RunicCraft;
using PassiveTree.Loot;
using PassiveTree.Encounters;

namespace PassiveTree.UI
{
    /// <summary>One interface for every item tooltip in the game.
    ///
    /// Vanilla builds its own text; we keep that text but hide it for as long
    /// as we are on screen and draw over it.</summary>
    public static partial class ItemTooltip
    {
        /// <summary>
        /// Frame sprites are loaded once, on first use of the class; Plate passes a density and a
        /// border vector with the same margin on all four edges.
        /// </summary>
        internal static class CardArt
        {
            internal static readonly Sprite Stock = Plate("card-stock", 200f, 24f);
            internal static readonly Sprite Stone = Plate("card-slate", 1200f, 216f);
            internal static readonly Sprite Metal = Plate("card-iron", 400f, 120f);
            /// <summary>
            /// The knot and corner plates pass a zero border, so they get no stretch margins,
            /// unlike the stock, slate and iron plates.
            /// </summary>
            internal static readonly Sprite CopperKnot = Plate("card-copper-knot", 100f, 0f);
            internal static readonly Sprite EnamelCorner = Plate("card-enamel-corner", 100f, 0f);
            static Sprite Plate(string key, float density, float border)
            { return UiKit.LoadSprite("PassiveTree.cards." + key + ".png", density, new Vector4(border, border, border, border)); }

            /// <summary>
            /// Static initialisers run in textual order, so this runs after the five plates above
            /// have loaded.
            /// </summary>
            static readonly Sprite[] seals = CreateSeals();

            // Five equal slices, top to bottom, one per rarity.
            static Sprite[] CreateSeals()
            {
                // The seal sheet is loaded like any other plate, but it is only used as a source
                // texture for the five slices cut below.
                var sheet = Plate("card-seals", 400f, 0f);
                var o = new Sprite[5];
                // With no sheet or texture, all five entries stay null, so Seal returns null for
                // every rarity and callers must handle a missing seal.
                if (sheet == null || sheet.texture == null) return o;
                var texture = sheet.texture;
                // Integer division: a 1003-pixel-high sheet gives slices 200 high, cut from the
                // top down, and the bottom 3 rows go unused.
                int h = texture.height / o.Length;
                for (int i = 0; i < o.Length; i++)
                    o[i] = Sprite.Create(texture, new Rect(0f, texture.height - (i + 1) * h, texture.width, h), Vector2.one * 0.5f, 400f);
                return o;
            }

            /// <summary>
            /// The rarity's integer value is the slice index, so only values 0 through 4 map to a
            /// seal, following the top-to-bottom order.
            /// </summary>
            internal static Sprite Seal(ItemRarity rarity) { return seals[(int)rarity]; }
        }

        /// <summary>
        /// ConditionalWeakTable needs a reference-type value, so the item is boxed in this holder,
        /// one per tooltip.
        /// </summary>
        sealed class Owner
        {
            public ItemDrop.ItemData Item;
        }

        // --------------------------------------------------------- rows

        static void MetaRows(Sheet s, Model m)
        {
            // Value rows come first: an optional potential line, then every meta entry that has a
            // value; entries without a value are drawn further down as notes.
            var rows = new List<Core>();
            if (m.Potential != null)
                rows.Add(new Core { Token = "pov_potential", Label = m.Potential, Value = "" });
            foreach (var c in m.Meta)
                if (c.Value != null) rows.Add(c);
            // The durability figure sits beside the repair row, or the last row.
            int anchor = rows.Count - 1;
            // The last repair-level row becomes the anchor; for rows potential, weight, repair,
            // crafter the anchor is 2, and an empty list leaves it at -1 so nothing matches.
            for (int i = 0; i < rows.Count; i++)
                if (rows[i].Token == "$item_repairlevel") anchor = i;
            for (int i = 0; i < rows.Count; i++)
            {
                var c = rows[i];
                // The potential row shows only its label, while other rows read as a linked label,
                // a colon and the value in the Val colour.
                string text = c.Token == "pov_potential" ? c.Label
                    : Linked(c.Label, c.Token) + ": <color=#" + ColorUtility.ToHtmlStringRGB(Val) + ">" + c.Value + "</color>";
                // Label text is limited to 60% of the width so the right-aligned durability figure
                // can share the row.
                float h = s.Line(text, s.F * 0.86f, Dim, TextAlignmentOptions.TopLeft, 0f, s.W * 0.6f, s.Y).rectTransform.sizeDelta.y;
                // The anchor row takes the taller of its label and the durability line, so the
                // next row clears both.
                if (i == anchor && m.Right != null)
                    h = Mathf.Max(h, Durability(s, m.Right, s.Y));
                s.Y += h + s.F * 0.1f;
            }
            // With no value rows at all, durability still gets its own line instead of being
            // dropped.
            if (rows.Count == 0 && m.Right != null)
                s.Y += Durability(s, m.Right, s.Y) + s.F * 0.1f;
            // Second pass over the same entries: those without a value become note lines, indented
            // only when their icon was actually drawn.
            foreach (var c in m.Meta)
            {
                if (c.Value != null) continue;
                float size = s.F * 0.95f;
                float top = s.Y;
                float indent = s.Icon(c.Token, 0f, top, size, Dim) != null ? size + s.F * 0.35f : 0f;
                var line = s.Line(c.Label, s.F * 0.86f, Dim, TextAlignmentOptions.TopLeft, indent, s.W - indent, top);
                // The next note starts below the taller of the wrapped text and the icon square,
                // plus a small gap.
                s.Y = top + Mathf.Max(line.rectTransform.sizeDelta.y, size) + s.F * 0.1f;
            }
            s.Y += s.F * 0.05f;
            s.Done();
        }

        static void Crest(Sheet s, Model m)
        {
            CardHeading(s, m);
        }

        /// <summary>
        /// Cuts one piece from the rarity sheet with no border and returns null when the piece is
        /// missing, leaving a gap in the rail instead of failing.
        /// </summary>
        static Image HeaderPiece(Sheet s, string id, Rect source, float x, float y, float w, float h)
        {
            var sprite = UiKit.RarityPiece(id, source, Vector4.zero);
            if (sprite == null) return null;
            var img = s.Box(x, y, w, h, Color.white);
            img.sprite = sprite;
            // Unique pieces, with either capitalisation of the id, are tinted a muted warm grey,
            // while every other rarity keeps white.
            if (id.StartsWith("unique-", StringComparison.Ordinal) || id.StartsWith("Unique-", StringComparison.Ordinal))
                img.color = new Color(0.8f, 0.78f, 0.74f, 1f);
            // Simple type stretches the whole piece over the box without nine-slicing, which is
            // what lets the rails stretch.
            img.type = Image.Type.Simple;
            return img;
        }

        /// <summary>Five pieces cut from one row of the rarity sheet: two ends,
        /// two stretched rails and a fixed centre.</summary>
        static void HeaderRail(Sheet s, ItemRarity kind, float y, float scale)
        {
            // Each rarity has its own strip on the sheet, given by its row, its height and the
            // bounds of the fixed centre ornament; Legendary's centre is wider.
            float row, height, centreLeft, centreRight;
            switch (kind)
            {
                case ItemRarity.Magic:
                    row = 412f; height = 34f; centreLeft = 538f; centreRight = 567f;
                    break;
                case ItemRarity.Unique:
                    row = 940f; height = 29f; centreLeft = 538f; centreRight = 567f;
                    break;
                case ItemRarity.Rare:
                    row = 658f; height = 41f; centreLeft = 538f; centreRight = 567f;
                    break;
                case ItemRarity.Legendary:
                    row = 1216f; height = 40f; centreLeft = 524f; centreRight = 581f;
                    break;
                default:
                    row = 169f; height = 22f; centreLeft = 538f; centreRight = 567f;
                    break;
            }
            // Ends keep their 48-pixel source width times the scale, and the two rails split
            // whatever width remains equally.
            float endW = 48f * scale;
            float centreW = (centreRight - centreLeft) * scale;
            // Example with W 400 and scale 1: centreW is 29 and railW is (400-29)/2-48 = 137.5, so
            // pieces start at 0, 48, 185.5, 214.5 and 352.
            float railW = (s.W - centreW) * 0.5f - endW;
            float h = height * scale;
            // Piece ids start with the rarity name, so each rarity's cuts have distinct ids.
            string prefix = kind.ToString();
            HeaderPiece(s, prefix + "-end-l-v4", new Rect(29f, row, 48f, height), 0f, y, endW, h);
            // The left rail's source runs from x 77 up to centreLeft, and the right rail's from
            // centreRight up to 1030, where the right end begins.
            HeaderPiece(s, prefix + "-rail-l-v4", new Rect(77f, row, centreLeft - 29f - 48f, height), endW, y, railW, h);
            HeaderPiece(s, prefix + "-rail-c-v4", new Rect(centreLeft, row, centreRight - centreLeft, height), endW + railW, y, centreW, h);
            HeaderPiece(s, prefix + "-rail-r-v4", new Rect(centreRight, row, 1030f - centreRight, height), endW + railW + centreW, y, railW, h);
            HeaderPiece(s, prefix + "-end-r-v4", new Rect(1030f, row, 48f, height), s.W - endW, y, endW, h);
        }

        /// <summary>
        /// Places a named rarity sprite scaled to height h; it returns null when the name or the
        /// sprite is missing.
        /// </summary>
        static Image Art(Sheet s, string name, float cx, float cy, float h, bool centred)
        {
            if (name == null) return null;
            var sprite = UiKit.Rarity(name, null);
            if (sprite == null) return null;
            // Width follows the sprite's aspect, with the height floored at 1 to avoid dividing by
            // zero; a 200×100 sprite at h 30 gives w 60.
            float w = h * (sprite.rect.width / Mathf.Max(1f, sprite.rect.height));
            // The image is always centred horizontally on cx; cy is the vertical centre when
            // centred is set, otherwise the top edge.
            var img = s.Box(cx - w * 0.5f, centred ? cy - h * 0.5f : cy, w, h, Color.white);
            img.sprite = sprite;
            img.preserveAspect = true;
            return img;
        }

        /// <summary>
        /// Draws the durability line right-aligned across the full width at y and returns its
        /// height, without moving s.Y, so MetaRows can merge it with a row.
        /// </summary>
        static float Durability(Sheet s, Core c, float y)
        {
            return s.Line(Linked(c.Label, c.Token) + "  <color=#" + ColorUtility.ToHtmlStringRGB(Second) + ">" + c.Value + "</color>",
                s.F * 0.86f, Dim, TextAlignmentOptions.TopRight, 0f, s.W, y).rectTransform.sizeDelta.y;
        }

        /// <summary>
        /// Leftover lines are passed through T and joined with newlines, with none trailing, into a
        /// single wrapped text block.
        /// </summary>
        static void Unknown(Sheet s, List<string> rest)
        {
            var text = new StringBuilder();
            foreach (var line in rest)
            {
                if (text.Length > 0) text.Append('\n');
                text.Append(T(line));
            }
            var shown = s.Line(text.ToString(), s.F * 0.88f, Label, TextAlignmentOptions.TopLeft, 0f, s.W, s.Y);
            // Y advances even when the list is empty, by the block's height plus a small gap.
            s.Y += shown.rectTransform.sizeDelta.y + s.F * 0.15f;
            s.Done();
        }

        // --------------------------------------------------------- hooks

        public static readonly List<Func<ItemDrop.ItemData, string>> UseHints = new List<Func<ItemDrop.ItemData, string>>
        {
            it =>
            {
                // Each hint returns null when it does not apply; this one only applies when
                // Runes.ActionOf finds an action for the item.
                if (Runes.ActionOf(it) == null) return null;
                return L.Id("ui.item.rune-use", "Right-click to use, then left-click the target item");
            },
            it =>
            {
                // Scrolls are recognised by their drop prefab's name, so the item and its prefab
                // are null-checked before the name is read.
                if (it == null || it.m_dropPrefab == null || !EnchantLoot.IsScroll(it.m_dropPrefab.name)) return null;
                return L.Id("enchant.scroll.use", "Right-click to learn");
            },
            it =>
            {
                if (!TreasureMaps.IsMap(it)) return null;
                TreasureMaps.Record record;
                var reading = TreasureMaps.StateOf(it, out record);
                // Maps that are taken, lost or belonging to another world get no open hint.
                if (reading == TreasureMaps.Reading.Taken || reading == TreasureMaps.Reading.Lost
                    || reading == TreasureMaps.Reading.OtherWorld)
                    return null;
                return L.Id("enc.tmap.use", "Right-click to open it on the world map");
            },
        };

        /// <summary>
        /// Starts empty; each entry maps an item to extra key/value pairs.
        /// </summary>
        public static readonly List<Func<ItemDrop.ItemData, IEnumerable<KeyValuePair<string, string>>>> PropertyRows
            = new List<Func<ItemDrop.ItemData, IEnumerable<KeyValuePair<string, string>>>>();

        /// <summary>
        /// Weak keys let a tooltip and its owner entry be collected together; the table never keeps
        /// a tooltip alive.
        /// </summary>
        static readonly ConditionalWeakTable<UITooltip, Owner> owners = new ConditionalWeakTable<UITooltip, Owner>();

        // --------------------------------------------------------- colour sets

        static readonly Color Label = RefinedUI.Ink;
        static readonly Color Dim = RefinedUI.Muted;
        static readonly Color Val = Hex("#F58E3C");
        static readonly Color Second = Hex("#E2D56D");
        static readonly Color Bad = Hex("#D86854");
        static readonly Color RuleC = Hex("#4A4437");
        static readonly Color BarBack = Hex("#2A2318");
        static readonly Color BarFill = Hex("#E0B75A");

        static readonly Color AffixNormal = Hex("#E9DDAE");
        static readonly Color AffixNormalEdge = Hex("#CDB56E");

        static readonly Color Runic = Hex("#48DFFF");
        static readonly Color Abyss = Hex("#69F06B");

        static readonly Color Plus = Hex("#9BD36A");

        static readonly List<TextMeshProUGUI> linked = new List<TextMeshProUGUI>();
        static readonly List<KeyValuePair<Image, string>> glyphs = new List<KeyValuePair<Image, string>>();
        static readonly WikiTip wiki = new WikiTip();
        /// <summary>
        /// Frame of the last settle redraw, -1 before any; it limits settle redraws to one per
        /// frame even if several tooltips run LateUpdate.
        /// </summary>
        static int settleFrame = -1;

        // --------------------------------------------------------- text scanning

        sealed partial class Desc
        {
            /// <summary>
            /// Token is the lookup key; Icon, Wiki and Short may each be null when the token has no
            /// icon, wiki term or short label.
            /// </summary>
            public string Token;
            public string Icon;
            public string Wiki;
            public string Short;
        }

        /// <summary>Icon, wiki term and short label for each tooltip token.</summary>
        static readonly Desc[] Registry = new[]
        {
            new Desc("pov_evasion", null, "evade", null),
            new Desc("$item_weight", "weight", "weight", null),
            new Desc("$item_quality", "quality", "quality", null),
            new Desc("$item_onehanded", null, null, null),
            new Desc("$item_twohanded", null, null, null),
            new Desc("$item_value", "value", null, null),
            new Desc("$item_noteleport", "no-portal", null, null),
            new Desc("$pt_timed", "temporary", null, null),
            new Desc("$inventory_damage", "damage", null, "Damage"),
            new Desc("$inventory_blunt", "blunt", "blunt", "Blunt"),
            new Desc("$inventory_slash", "slash", "slash", "Slash"),
            new Desc("$inventory_pierce", "pierce", "pierce", "Piercing"),
            new Desc("$inventory_fire", "fire", "burn", "Fire"),
            new Desc("$inventory_frost", "frost", "frost", "Frost"),
            new Desc("$inventory_lightning", "lightning", "shock", "Lightning"),
            new Desc("$inventory_poison", "poison", "poison", "Poison"),
            new Desc("$inventory_spirit", "spirit", "spirit-damage", "Spirit"),
            new Desc("pov_res_blunt", "blunt", "resist", null),
            new Desc("pov_res_slash", "slash", "resist", null),
            new Desc("pov_res_pierce", "pierce", "resist", null),
            new Desc("pov_res_fire", "fire", "resist", null),
            new Desc("pov_res_frost", "frost", "resist", null),
            new Desc("pov_res_lightning", "lightning", "resist", null),
            new Desc("pov_res_poison", "poison", "resist", null),
            new Desc("pov_res_spirit", "spirit", "resist", null),
            new Desc("pov_weak_blunt", "blunt", "damage-taken", null),
            new Desc("pov_weak_slash", "slash", "damage-taken", null),
            new Desc("pov_weak_pierce", "pierce", "damage-taken", null),
            new Desc("pov_weak_fire", "fire", "damage-taken", null),
            new Desc("pov_weak_frost", "frost", "damage-taken", null),
            new Desc("pov_weak_lightning", "lightning", "damage-taken", null),
            new Desc("pov_weak_poison", "poison", "damage-taken", null),
            new Desc("pov_weak_spirit", "spirit", "damage-taken", null),
            new Desc("pov_res_warm", null, "cold", null),
            new Desc("$item_durability", "durability", "durability", "Durability"),
            new Desc("$item_repairlevel", "repair", null, null),
            new Desc("$item_crafter", "crafter", null, null),
            new Desc("$item_staminause", "atk-stamina", "stamina", "Stamina"),
            new Desc("$item_eitruse", "eitr-cost", "eitr", "Eitr"),
            new Desc("$item_healthuse", "hp", null, "Health"),
            new Desc("pov_minion_health", "hp", null, null),
            new Desc("pov_minion_damage", "damage", null, null),
            new Desc("pov_minion_life", "temporary", null, null),
            new Desc("pov_minion_reserve", "eitr-cost", null, null),
            new Desc("$item_staminahold", "draw-stamina", "bow-draw", "Draw"),
            new Desc("$item_armor", "armor", "armor", "Armour"),
            new Desc("$item_blockarmor", "block", "block", "Block"),
            new Desc("$item_blockforce", "block-force", "block-force", "Knockback force"),
            new Desc("$item_parrybonus", "parry", "parry", "Parry"),
            new Desc("$item_parryadrenaline", "adrenaline", "parry-adrenaline", "Adrenaline"),
            new Desc("$item_backstab", "backstab", "backstab", "Backstab"),
            new Desc("$item_knockback", "knockback", "knockback", "Knockback"),
            new Desc("$item_healthhitreturn", null, "lifesteal", "Health return"),
            new Desc("$item_eitrhitreturn", null, "eitr", "Eitr return"),
            new Desc("$item_damagemultipliertotal", null, null, null),
            new Desc("$item_damagemultiplierhp", null, null, null),
            new Desc("$item_tamedonly", null, "taming", null),
            new Desc("$item_movement_modifier", null, "equipment-mobility", "Speed"),
            new Desc("$item_heat_modifier", null, null, null),
            new Desc("$base_item_modifier", null, null, null),
            new Desc("$se_jumpstamina", null, "jump", null),
            new Desc("$se_attackstamina", null, "stamina", null),
            new Desc("$se_blockstamina", null, "block", null),
            new Desc("$se_dodgestamina", null, "dodge", null),
            new Desc("$se_swimstamina", null, "swimming", null),
            new Desc("$se_sneakstamina", null, "stealth", null),
            new Desc("$se_runstamina", null, "sprint", null),
            new Desc("$item_maxadrenaline", "adrenaline", null, null),
            new Desc("$item_eitrregen_modifier", null, "eitr", null),
            new Desc("$item_food_health", "hp", null, null),
            new Desc("$item_food_stamina", "atk-stamina", null, null),
            new Desc("$item_food_eitr", "eitr-cost", null, null),
            new Desc("$item_food_duration", null, null, null),
            new Desc("$item_food_regen", null, null, null),
        };

        /// <summary>
        /// Built during type initialisation from Registry, so Registry must stay declared above
        /// this field.
        /// </summary>
        static readonly Dictionary<string, Desc> ByToken = Index();

        /// <summary>
        /// The game's resistance wording tokens, from very weak up to immune, followed by the
        /// generic damage-modifier token.
        /// </summary>
        static readonly string[] Resists = new[]
        {
            "$inventory_veryweak", "$inventory_weak", "$inventory_slightlyweak",
            "$inventory_slightlyresistant", "$inventory_resistant", "$inventory_veryresistant",
            "$inventory_immune", "$inventory_dmgmod",
        };

        static int wornCount = -1;

        /// <summary>
        /// The damage tokens, matching the damage entries in Registry.
        /// </summary>
        static readonly string[] DamageTokens = new[]
        {
            "$inventory_damage", "$inventory_blunt", "$inventory_slash", "$inventory_pierce",
            "$inventory_fire", "$inventory_frost", "$inventory_lightning", "$inventory_poison", "$inventory_spirit",
        };

        static readonly List<List<HitData.DamageModPair>> ownLists = new List<List<HitData.DamageModPair>>();

        /// <summary>
        /// "Weight: &lt;color=orange&gt;3.0&lt;/color&gt;" gives group 1 "Weight" and group 2
        /// "3.0"; the lazy first group lets the colon and spaces before the colour tag fall outside
        /// it.
        /// </summary>
        static readonly Regex OrangeValue = new Regex("^(.*?)[:\\s]*<color=orange>(.*?)</color>\\s*$");
        /// <summary>
        /// Modifier tokens, each of which also has a Registry entry.
        /// </summary>
        static readonly string[] ModTokens = new[]
        {
            "$item_heat_modifier", "$base_item_modifier", "$se_jumpstamina", "$se_attackstamina",
            "$se_blockstamina", "$se_dodgestamina", "$se_swimstamina", "$se_sneakstamina",
            "$se_runstamina", "$item_maxadrenaline", "$item_eitrregen_modifier",
        };
        static readonly Color LootTint = new Color(0.53f, 0.78f, 1f);
        static readonly Color EnchantTint = new Color(0.84f, 0.95f, 1f);
        static readonly Color AffixText = Hex("#8888FF");
        static readonly Color AffixBullet = Color.white;
        // Flat stat numbers are #8888FF.
        static readonly Color NumWhite = Hex("#8888FF");
        static readonly Color NumModified = new Color(0.56f, 0.83f, 1f);
        static readonly Color WarnText = new Color(0.88f, 0.34f, 0.24f);
        static readonly Color MarkText = Hex("#D8C3A0");
        /// <summary>
        /// Matches "+12.5%", "−3" with a Unicode minus, "×2" and "1,5"; in "10-20" the hyphen is
        /// taken as the sign of "-20".
        /// </summary>
        static readonly Regex Numbers = new Regex("[+\\-−×]?\\d+(?:[.,]\\d+)?%?");

        // --------------------------------------------------------- patches

        [HarmonyPatch(typeof(InventoryGrid), "CreateItemTooltip")]
        static class Grid_CreateItemTooltip
        {
            /// <summary>
            /// The item is replaced through ref before the game builds its text, so both the game's
            /// text and the card describe the recipe preview.
            /// </summary>
            static void Prefix(ref ItemDrop.ItemData item, UITooltip tooltip)
            {
                if (tooltip == null || item == null) return;
                item = ItemBaseRolls.RecipePreview(item);
                SetOwner(tooltip, item);
            }
        }

        [HarmonyPatch(typeof(UITooltip), "OnHoverStart")]
        static class Tooltip_HoverStart
        {
            /// <summary>
            /// Gives access to the grid's private inventory field.
            /// </summary>
            static readonly AccessTools.FieldRef<InventoryGrid, Inventory> gridInv
                = AccessTools.FieldRefAccess<InventoryGrid, Inventory>("m_inventory");

            /// <summary>
            /// Only acts when the hovered element's own tooltip is this one; the item is read from
            /// the grid inventory at that element's slot.
            /// </summary>
            static void Prefix(UITooltip __instance, GameObject go)
            {
                if (__instance == null || go == null) return;
                var element = go.GetComponentInParent<InventoryElement>();
                if (element == null || element.m_tooltip != __instance) return;
                var grid = go.GetComponentInParent<InventoryGrid>();
                var inventory = grid != null ? gridInv(grid) : null;
                if (inventory == null) return;
                var item = inventory.GetItemAt(element.Position.x, element.Position.y);
                if (item == null) return;
                SetOwner(__instance, item);
            }
        }

        [HarmonyPatch(typeof(UITooltip), "UpdateTextElements")]
        static class UITooltip_UpdateTextElements
        {
            /// <summary>
            /// Runs after the game has set its text, so the card is drawn over text that is already
            /// complete.
            /// </summary>
            static void Postfix(UITooltip __instance)
            {
                Render(__instance, false);
            }
        }

        [HarmonyPatch(typeof(UITooltip), "OnPointerEnter")]
        static class UITooltip_OnPointerEnter
        {
            /// <summary>
            /// While pinned with Alt held, pointer entry is swallowed if the pointer is over the
            /// tooltip; otherwise the pin is dropped and the game handles the entry as usual.
            /// </summary>
            static bool Prefix(UITooltip __instance)
            {
                if (!Wanted || !AltHeld || !pinned) return true;
                if (OverTooltip()) return false;
                Unpin();
                return true;
            }
        }

        [HarmonyPatch(typeof(UITooltip), "LateUpdate")]
        static class UITooltip_LateUpdate
        {
            /// <summary>
            /// Order matters: the compare and gear ticks run, then settle redraws, then change
            /// redraws, and the hold check last, whose false return skips the game's LateUpdate.
            /// </summary>
            static bool Prefix(UITooltip __instance)
            {
                if (__instance != null && __instance == UITooltip.m_current)
                {
                    Compare.Tick(__instance);
                    GearHint.Tick(__instance);
                }
                // Settle redraws run only for settleOwner, while unpinned and while the game
                // tooltip is active; settlePasses counts down, so they are finite.
                if (Wanted && !pinned && __instance == settleOwner && settlePasses > 0 && settleFrame != Time.frameCount
                    && UITooltip.m_tooltip != null && UITooltip.m_tooltip.activeSelf)
                {
                    settleFrame = Time.frameCount;
                    settlePasses--;
                    settling = true;
                    // The finally block clears settling even if Render throws, so later renders
                    // are not stuck in settle mode.
                    try { Render(__instance, true); }
                    finally { settling = false; }
                }
                if (Wanted && sheetGo != null && __instance != null && __instance == UITooltip.m_current)
                {
                    var item = OwnerOf(__instance);
                    // Redraws when the detail toggle differs from the last draw or the held
                    // signature changed; detailed is updated first, so the next frame does not
                    // redraw again.
                    if (item != null && (Details != detailed || !heldSig.Equals(HeldSig(item))))
                    {
                        detailed = Details;
                        Render(__instance, true);
                    }
                }
                // When not holding, an active pin is released and the game's LateUpdate runs;
                // while holding, the pin is set once and the game's text is kept clear every
                // frame.
                if (!Holding())
                {
                    if (pinned) Unpin();
                    return true;
                }
                if (!pinned) Pin();
                KeepVanillaClear();
                return false;
            }
        }

        [HarmonyPatch(typeof(UITooltip), "HideTooltip")]
        static class UITooltip_HideTooltip
        {
            /// <summary>
            /// When not holding, the hidden plate, the comparison and the settle state are cleared
            /// before the game hides its tooltip.
            /// </summary>
            static bool Prefix()
            {
                if (!Holding())
                {
                    SetHiddenPlate(null);
                    Compare.Clear();
                    settleOwner = null;
                    settlePasses = 0;
                    return true;
                }
                // While holding, the hide request is recorded in hideAsked and the game's hide is
                // blocked.
                hideAsked = true;
                return false;
            }
        }

        /// <summary>
        /// One panel is reused and rebuilt only when the target canvas changes; it anchors at the
        /// canvas's bottom-left corner, with a top-left pivot.
        /// </summary>
        sealed class WikiTip : IWikiHost
        {
            RectTransform panel; TextMeshProUGUI title, body; RectTransform area;
            /// <summary>
            /// The key is looked up in order, first as a stat scaling, then as a socket tip, then
            /// as a wiki entry; a key matching none hides the tip.
            /// </summary>
            public void ShowWikiTip(string key, Vector2 screenPos)
            {
                // One vocabulary with the tree window: a stat's scaling question
                // gets its ladder, an inline keyword its plain rule.
                var scale = StatText.Scale(key, Progress.Current?.Stats);
                if (scale != null) { Plain(scale.Title, TreeWindow.ScaleBody(scale), screenPos); return; }
                string socketTitle;
                string socketBody;
                if (SocketTip(key, out socketTitle, out socketBody)) { Plain(socketTitle, socketBody, screenPos); return; }
                var t = Wiki.Find(key);
                if (t == null) { HideWikiTip(); return; }
                // The panel goes on the game tooltip's nearest canvas, and nothing is shown while
                // no game tooltip exists.
                var game = UITooltip.m_tooltip;
                if (game == null) return;
                var cv = game.GetComponentInParent<Canvas>();
                if (cv == null) return;
                var canvas = cv.transform as RectTransform;
                if (canvas == null) return;
                if (panel == null || area != canvas)
                {
                    if (panel != null) UnityEngine.Object.Destroy(panel.gameObject);
                    area = canvas;
                    panel = RefinedUI.Plate(canvas, "PT_WikiTip", 320f, out title, out body);
                    panel.anchorMin = panel.anchorMax = new Vector2(0f, 0f);
                    panel.pivot = new Vector2(0f, 1f);
                }
                panel.gameObject.SetActive(true); panel.SetAsLastSibling();
                title.text = t.Shown; body.text = Wiki.Article(t);
                // The article stack is attached on each show and opened on the found entry before
                // the plate is laid out.
                WikiArticleStack.Attach(panel, title, body, area, null).Open(t);
                RefinedUI.LayoutPlate(panel, title, body, 320f);
                TipSurface.NearPointer(panel, area, screenPos, null); TipSurface.Mark(panel, TipSurface.Readable, null);
            }
            /// <summary>
            /// Uses the root canvas, falling back to the inventory when there is no game tooltip;
            /// because ShowWikiTip uses the nearest canvas, switching between the two rebuilds the
            /// panel whenever they differ.
            /// </summary>
            void Plain(string t, string b, Vector2 screenPos)
            {
                var area = UITooltip.m_tooltip != null ? UITooltip.m_tooltip.transform
                    : InventoryGui.instance != null ? InventoryGui.instance.transform : null;
                if (area == null) return;
                var c = area.GetComponentInParent<Canvas>();
                if (c == null) return;
                c = c.rootCanvas;
                var canvas = c.transform as RectTransform;
                if (canvas == null) return;
                if (panel == null || this.area != canvas)
                {
                    if (panel != null) UnityEngine.Object.Destroy(panel.gameObject);
                    this.area = canvas;
                    panel = RefinedUI.Plate(canvas, "PT_WikiTip", 320f, out title, out body);
                    panel.anchorMin = panel.anchorMax = new Vector2(0f, 0f);
                    panel.pivot = new Vector2(0f, 1f);
                }
                // Any open article stack is closed first, so its navigation does not sit over the
                // plain text.
                var old = panel.GetComponent<WikiArticleStack>();
                if (old != null) old.CloseNow();
                panel.gameObject.SetActive(true); panel.SetAsLastSibling();
                title.text = t; body.text = b;
                RefinedUI.LayoutPlate(panel, title, body, 320f);
                TipSurface.NearPointer(panel, this.area, screenPos, null); TipSurface.Mark(panel, TipSurface.Readable, null);
                // Only plain tips set Shown; article tips leave it as it was.
                Shown = t;
            }
            /// <summary>Vanish at once.</summary>
            public void CloseNow()
            {
                // Closes the article stack and hides the panel in the same call, then clears
                // Shown.
                if (panel == null) return;
                var stack = panel.GetComponent<WikiArticleStack>();
                if (stack != null) stack.CloseNow();
                panel.gameObject.SetActive(false); Shown = null;
            }
            public void HideWikiTip()
            {
                if (panel == null) return;
                var stack = panel.GetComponent<WikiArticleStack>();
                // When an article stack exists, it is asked to close and handles the hiding
                // itself; Shown is left untouched here.
                if (stack != null) { stack.RequestClose(0); return; }
                panel.gameObject.SetActive(false);
            }
            /// <summary>
            /// Static, so it is shared by every instance; it holds the title of the last plain tip
            /// and is null after CloseNow.
            /// </summary>
            public static string Shown;
        }
    }
}
