/*
 * Hooks the game's inventory tooltip and redraws it with this mod's item layout, using the static
 * tables and colours declared here. Two prefixes record which item a UITooltip is describing: one
 * runs when the grid builds a tooltip and one runs on hover. The UpdateTextElements postfix then
 * renders that item. The LateUpdate prefix drives the compare and gear-hint ticks, runs limited
 * "settle" re-renders, re-renders when the detail mode changes, and pins the tooltip while
 * Holding() is true by skipping vanilla LateUpdate and HideTooltip. WikiTip draws one floating
 * card for stat, socket and wiki terms, and the small sealed classes carry parsed tooltip data.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using PassiveTree.RunicCraft;
using PassiveTree.UI;
using PassiveTree.Loot;
using PassiveTree.Encounters;
namespace PassiveTree.UI
{
public static partial class ItemTooltip
{
/// <summary>
/// Each entry maps an item to a use hint, or to null when the hint does not apply; the list is
/// public and mutable, so other code can add entries.
/// </summary>
public static readonly List<Func<ItemDrop.ItemData, string>> UseHints = new List<Func<ItemDrop.ItemData, string>>
{
    it => Runes.ActionOf(it) != null ? L.Id("ui.item.rune-use", "Right-click to use, then left-click the target item") : null,
    it => it != null && it.m_dropPrefab != null && EnchantLoot.IsScroll(it.m_dropPrefab.name) ? L.Id("enchant.scroll.use", "Right-click to learn") : null,
    it =>
    {
        // Treasure maps get the "read" hint unless their state is Taken, Lost or OtherWorld; the
        // out value from StateOf is discarded.
        if (!TreasureMaps.IsMap(it)) return null;
        var state = TreasureMaps.StateOf(it, out _);
        return state == TreasureMaps.Reading.Taken || state == TreasureMaps.Reading.Lost || state == TreasureMaps.Reading.OtherWorld
            ? null : L.Id("enc.tmap.use", "Right-click to read the map");
    },
};
/// <summary>
/// A ConditionalWeakTable does not keep its UITooltip keys alive, so an entry disappears with its
/// tooltip and never has to be removed by hand.
/// </summary>
static readonly ConditionalWeakTable<UITooltip, Owner> owners = new ConditionalWeakTable<UITooltip, Owner>();
static readonly List<TextMeshProUGUI> linked = new List<TextMeshProUGUI>();
static readonly List<KeyValuePair<Image, string>> glyphs = new List<KeyValuePair<Image, string>>();
static readonly WikiTip wiki = new WikiTip();
/// <summary>
/// Public list of providers, each yielding label/value pairs for an item.
/// </summary>
public static readonly List<Func<ItemDrop.ItemData, IEnumerable<KeyValuePair<string, string>>>> PropertyRows = new List<Func<ItemDrop.ItemData, IEnumerable<KeyValuePair<string, string>>>>();
/// <summary>
/// Compared against Time.frameCount in the LateUpdate prefix so at most one settle render runs per
/// frame; -1 matches no real frame.
/// </summary>
static int settleFrame = -1;
static readonly Color Label = RefinedUI.Ink, Dim = RefinedUI.Muted, Val = Hex("#F58E3C");
static readonly Color Second = Hex("#E2D56D"), Bad = Hex("#D86854");
static readonly Color RuleC = Hex("#4A4437"), BarBack = Hex("#2A2318"), BarFill = Hex("#E0B75A");
static readonly Color AffixNormal = Hex("#E9DDAE"), AffixNormalEdge = Hex("#CDB56E");
static readonly Color Runic = Hex("#48DFFF"), Abyss = Hex("#69F06B"), Plus = Hex("#9BD36A");
/// <summary>
/// Each Desc is token, then optional icon, wiki key and short name, with null meaning none; several
/// tokens share an icon, e.g. every pov_res_* row uses the resist wiki key.
/// </summary>
static readonly Desc[] Registry = new Desc[]
{
    new Desc("pov_evasion", null, "evade"),
    new Desc("$item_weight", "weight", "weight"),
    new Desc("$item_quality", "quality", "quality"),
    new Desc("$item_onehanded"), new Desc("$item_twohanded"),
    new Desc("$item_value", "value"),
    new Desc("$item_noteleport", "no-portal"),
    new Desc("$pt_timed", "temporary"),
    new Desc("$inventory_damage", "damage", shortName: "Damage"),
    new Desc("$inventory_blunt", "blunt", "blunt", "Blunt"),
    new Desc("$inventory_slash", "slash", "slash", "Slash"),
    new Desc("$inventory_pierce", "pierce", "pierce", "Piercing"),
    new Desc("$inventory_fire", "fire", "burn", "Fire"),
    new Desc("$inventory_frost", "frost", "frost", "Frost"),
    new Desc("$inventory_lightning", "lightning", "shock", "Lightning"),
    new Desc("$inventory_poison", "poison", "poison", "Poison"),
    new Desc("$inventory_spirit", "spirit", "spirit-damage", "Spirit"),
    new Desc("pov_res_blunt", "blunt", "resist"), new Desc("pov_res_slash", "slash", "resist"),
    new Desc("pov_res_pierce", "pierce", "resist"), new Desc("pov_res_fire", "fire", "resist"),
    new Desc("pov_res_frost", "frost", "resist"), new Desc("pov_res_lightning", "lightning", "resist"),
    new Desc("pov_res_poison", "poison", "resist"), new Desc("pov_res_spirit", "spirit", "resist"),
    new Desc("pov_weak_blunt", "blunt", "damage-taken"), new Desc("pov_weak_slash", "slash", "damage-taken"),
    new Desc("pov_weak_pierce", "pierce", "damage-taken"), new Desc("pov_weak_fire", "fire", "damage-taken"),
    new Desc("pov_weak_frost", "frost", "damage-taken"), new Desc("pov_weak_lightning", "lightning", "damage-taken"),
    new Desc("pov_weak_poison", "poison", "damage-taken"), new Desc("pov_weak_spirit", "spirit", "damage-taken"),
    new Desc("pov_res_warm", null, "cold"),
    new Desc("$item_durability", "durability", "durability", "Durability"),
    new Desc("$item_repairlevel", "repair"),
    new Desc("$item_crafter", "crafter"),
    new Desc("$item_staminause", "atk-stamina", "stamina", "Stamina"),
    new Desc("$item_eitruse", "eitr-cost", "eitr", "Eitr"),
    new Desc("$item_healthuse", "hp", null, "Health"),
    new Desc("pov_minion_health", "hp"),
    new Desc("pov_minion_damage", "damage"),
    new Desc("pov_minion_life", "temporary"),
    new Desc("pov_minion_reserve", "eitr-cost"),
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
    new Desc("$item_damagemultipliertotal"), new Desc("$item_damagemultiplierhp"),
    new Desc("$item_tamedonly", null, "taming"),
    new Desc("$item_movement_modifier", null, "equipment-mobility", "Speed"),
    new Desc("$item_heat_modifier"), new Desc("$base_item_modifier"),
    new Desc("$se_jumpstamina", null, "jump"), new Desc("$se_attackstamina", null, "stamina"),
    new Desc("$se_blockstamina", null, "block"), new Desc("$se_dodgestamina", null, "dodge"),
    new Desc("$se_swimstamina", null, "swimming"), new Desc("$se_sneakstamina", null, "stealth"),
    new Desc("$se_runstamina", null, "sprint"),
    new Desc("$item_maxadrenaline", "adrenaline"),
    new Desc("$item_eitrregen_modifier", null, "eitr"),
    new Desc("$item_food_health", "hp"), new Desc("$item_food_stamina", "atk-stamina"),
    new Desc("$item_food_eitr", "eitr-cost"), new Desc("$item_food_duration"), new Desc("$item_food_regen"),
};
/// <summary>
/// Static initializers run in textual order, so Registry above already holds its array when Index()
/// runs; moving this field above Registry would change that.
/// </summary>
static readonly Dictionary<string, Desc> ByToken = Index();
/// <summary>
/// Resistance tokens run from very weak to immune, followed by the generic dmgmod token.
/// </summary>
static readonly string[] Resists =
{
    "$inventory_veryweak", "$inventory_weak", "$inventory_slightlyweak", "$inventory_slightlyresistant",
    "$inventory_resistant", "$inventory_veryresistant", "$inventory_immune", "$inventory_dmgmod",
};
static int wornCount = -1;
static readonly string[] DamageTokens =
{
    "$inventory_damage", "$inventory_blunt", "$inventory_slash", "$inventory_pierce", "$inventory_fire",
    "$inventory_frost", "$inventory_lightning", "$inventory_poison", "$inventory_spirit",
};
static readonly List<List<HitData.DamageModPair>> ownLists = new List<List<HitData.DamageModPair>>();
static readonly string[] ModTokens =
{
    "$item_heat_modifier", "$base_item_modifier", "$se_jumpstamina", "$se_attackstamina", "$se_blockstamina",
    "$se_dodgestamina", "$se_swimstamina", "$se_sneakstamina", "$se_runstamina",
    "$item_maxadrenaline", "$item_eitrregen_modifier",
};
static readonly Color LootTint = new Color(0.53f, 0.78f, 1f);
static readonly Color EnchantTint = new Color(0.84f, 0.95f, 1f);
static readonly Color AffixText = Hex("#8888FF"), AffixBullet = Color.white;
static readonly Color NumWhite = Hex("#8888FF"), NumModified = new Color(0.56f, 0.83f, 1f);
static readonly Color WarnText = new Color(0.88f, 0.34f, 0.24f);
static readonly Color MarkText = Hex("#D8C3A0");
/// <summary>
/// Matches an optional sign (+, ASCII minus, Unicode minus or ×), digits, an optional decimal part
/// with '.' or ',', and an optional '%'; "+12.5%", "×2" and "3,5" each match whole.
/// </summary>
static readonly Regex Numbers = new Regex(@"[+\-−×]?\d+(?:[.,]\d+)?%?");
/// <summary>
/// Builds one labelled line from subjects, preferring each subject's adjective and falling back to
/// SubjectText.Say; duplicate and empty words are dropped in first-seen order. Two subjects that
/// both give "fiery" yield "Label: fiery". It returns null when no word survives, including for an
/// empty list, so callers can skip the line.
/// </summary>
internal static string gut(string label, List<Subject> list)
{
    var seen = new List<string>();
    foreach (var s in list)
    {
        var w = SubjectText.Adjective(s);
        if (string.IsNullOrEmpty(w)) w = SubjectText.Say(s);
        if (!string.IsNullOrEmpty(w) && !seen.Contains(w)) seen.Add(w);
    }
    return seen.Count == 0 ? null
        : "<color=#" + ColorUtility.ToHtmlStringRGB(Dim) + ">" + label + ":</color> " + string.Join(", ", seen.ToArray());
}
/// <summary>
/// Adds the row to AttackTags on a.m only when it is non-null; a is passed by ref.
/// </summary>
static void guu(string row, ref emf a) { if (row != null) a.m.AttackTags.Add(row); }
/// <summary>
/// Boxes the item in a class so it can be a ConditionalWeakTable value, which must be a reference
/// type.
/// </summary>
sealed class Owner { public ItemDrop.ItemData Item; }
[HarmonyPatch(typeof(InventoryGrid), "CreateItemTooltip")]
static class Grid_CreateItemTooltip
{
    /// <summary>
    /// Replaces the ref item with ItemBaseRolls.RecipePreview's result before the original method
    /// runs, so vanilla builds its tooltip from that item, and records the same item as the
    /// tooltip's owner.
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
    /// Field accessor for the grid's private m_inventory, read on every hover.
    /// </summary>
    static readonly AccessTools.FieldRef<InventoryGrid, Inventory> gridInv = AccessTools.FieldRefAccess<InventoryGrid, Inventory>("m_inventory");

    /// <summary>
    /// Acts only when the hovered object's InventoryElement uses this exact tooltip. It reads the
    /// item at that element's grid position, and an empty slot returns early, leaving any earlier
    /// owner in place.
    /// </summary>
    static void Prefix(UITooltip __instance, GameObject go)
    {
        if (__instance == null || go == null) return;
        var element = go.GetComponentInParent<InventoryElement>();
        if (element == null || element.m_tooltip != __instance) return;
        var grid = go.GetComponentInParent<InventoryGrid>();
        var inv = grid != null ? gridInv(grid) : null;
        if (inv == null) return;
        var item = inv.GetItemAt(element.Position.x, element.Position.y);
        if (item == null) return;
        SetOwner(__instance, item);
    }
}
[HarmonyPatch(typeof(UITooltip), "UpdateTextElements")]
static class UITooltip_UpdateTextElements
{
    static void Postfix(UITooltip __instance)
    {
        // Runs after vanilla has filled its text, with false as the second argument; the
        // LateUpdate settle and detail re-renders pass true instead.
        Render(__instance, false);
    }
}
[HarmonyPatch(typeof(UITooltip), "OnPointerEnter")]
static class UITooltip_OnPointerEnter
{
    static bool Prefix(UITooltip __instance)
    {
        // While a pinned tooltip is open with Alt held, entering another pointer target is ignored
        // if the cursor is over the tooltip (false skips vanilla); otherwise the pin is released
        // and vanilla proceeds.
        if (!Wanted || !AltHeld || !pinned) return true;
        if (OverTooltip()) return false;
        Unpin();
        return true;
    }
}
[HarmonyPatch(typeof(UITooltip), "LateUpdate")]
static class UITooltip_LateUpdate
{
    static bool Prefix(UITooltip __instance)
    {
        // Compare and GearHint tick only for the tooltip that is currently shown.
        if (__instance != null && __instance == UITooltip.m_current)
        {
            Compare.Tick(__instance);
            GearHint.Tick(__instance);
        }
        // Settle pass: guarded by settleFrame to once per frame, it counts down settlePasses and
        // only runs while the tooltip object is active and not pinned.
        if (Wanted && !pinned && __instance == settleOwner && settlePasses > 0
            && settleFrame != Time.frameCount && UITooltip.m_tooltip != null && UITooltip.m_tooltip.activeSelf)
        {
            settleFrame = Time.frameCount; settlePasses--;
            settling = true;
            // The settling flag is cleared in finally, so an exception from Render cannot leave it
            // set.
            try { Render(__instance, true); } finally { settling = false; }
        }
        // Re-renders when Details differs from the last applied mode, then reattaches if pinned so
        // the pinned copy matches the new layout.
        if (Wanted && Details != detailed && sheetGo != null && __instance != null && __instance == UITooltip.m_current
            && OwnerOf(__instance) != null)
        {
            detailed = Details;
            Render(__instance, true);
            if (pinned) Attach();
        }
        // Returning true lets vanilla LateUpdate run; while held, false skips it so vanilla cannot
        // move or hide the pinned tooltip.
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
    static bool Prefix()
    {
        // When not held, compare boxes and settle state are reset and vanilla hides the tooltip;
        // otherwise the hide is blocked and remembered in hideAsked.
        if (!Holding()) { Compare.Clear(); settleOwner = null; settlePasses = 0; return true; }
        hideAsked = true;
        return false;
    }
}
/// <summary>
/// Reuses a single panel, rebuilding it only when the target canvas changes; Shown holds the title
/// of the last plain card.
/// </summary>
sealed class WikiTip : IWikiHost
{
    RectTransform panel;
    TextMeshProUGUI title, body;
    RectTransform area;
    public static string Shown;

    public void ShowWikiTip(string key, Vector2 screenPos)
    {
        // Lookup order is stat scale text, then socket tip, then wiki term; with none of them
        // found, the card is hidden.
        var malf = StatText.Scale(key, Progress.Current?.Stats);
        if (malf != null) { Plain(malf.Title, TreeWindow.ScaleBody(malf), screenPos); return; }
        if (ItemTooltip.SocketTip(key, out var slot, out var text)) { Plain(slot, text, screenPos); return; }
        var term = Wiki.Find(key);
        if (term == null) { HideWikiTip(); return; }
        var tip = UITooltip.m_tooltip;
        if (tip == null) return;
        var canvasObj = tip.GetComponentInParent<Canvas>();
        if (canvasObj == null) return;
        var rt = canvasObj.transform as RectTransform;
        if (rt == null) return;
        // The old panel is destroyed before a new one is built on another canvas, so two cards
        // never coexist.
        if (panel == null || area != rt)
        {
            if (panel != null) UnityEngine.Object.Destroy(panel.gameObject);
            area = rt;
            panel = RefinedUI.Plate(rt, "PT_WikiTip", 320f, out title, out body);
            // Bottom-left anchors with a top-left pivot make anchoredPosition measure from the
            // canvas's bottom-left corner, with the panel hanging downward from it.
            panel.anchorMax = panel.anchorMin = new Vector2(0f, 0f); panel.pivot = new Vector2(0f, 1f);
        }
        panel.gameObject.SetActive(true);
        panel.SetAsLastSibling();
        title.text = term.Shown;
        body.text = Wiki.Article(term);
        WikiArticleStack.Attach(panel, title, body, area).Open(term);
        RefinedUI.LayoutPlate(panel, title, body, 320f);
        // A null camera fits a Screen Space Overlay canvas; the local point is relative to the
        // canvas centre.
        RectTransformUtility.ScreenPointToLocalPointInRectangle(area, screenPos, null, out var local);
        var size = area.rect.size;
        // Adding half the size moves the origin to the bottom-left corner; the offset puts the
        // card 18 right of the cursor and its bottom 14 above it. On a 1920×1080 canvas with the
        // cursor at local (900, 500), x is 900+960+18 = 1878.
        Vector2 at = local + size * 0.5f + new Vector2(18f, 14f + panel.sizeDelta.y);
        // Keeps the 320-wide card 8 units inside the right edge: with a width of 1920, 1878 is
        // clamped to 1592.
        at.x = Mathf.Min(at.x, size.x - 320f - 8f);
        // Keeps the card's top edge 8 units below the top of the canvas.
        at.y = Mathf.Min(at.y, size.y - 8f);
        panel.anchoredPosition = at;
    }

    // The card over a plate that has no Wiki term (a stat's own malf, a socket hint).
    void Plain(string t, string b, Vector2 screenPos)
    {
        // Falls back to the inventory GUI when no tooltip exists, and goes up to the root canvas,
        // unlike ShowWikiTip.
        var host = UITooltip.m_tooltip != null ? UITooltip.m_tooltip.transform
            : InventoryGui.instance != null ? InventoryGui.instance.transform : null;
        if (host == null) return;
        var canvasObj = host.GetComponentInParent<Canvas>(); if (canvasObj == null) return;
        canvasObj = canvasObj.rootCanvas;
        var rt = canvasObj.transform as RectTransform; if (rt == null) return;
        if (panel == null || area != rt)
        {
            if (panel != null) UnityEngine.Object.Destroy(panel.gameObject);
            area = rt;
            panel = RefinedUI.Plate(rt, "PT_WikiTip", 320f, out title, out body);
            panel.anchorMax = panel.anchorMin = new Vector2(0f, 0f); panel.pivot = new Vector2(0f, 1f);
        }
        // Closes any open article stack so the plain text is not drawn under stacked wiki
        // articles.
        panel.GetComponent<WikiArticleStack>()?.CloseNow();
        panel.gameObject.SetActive(true);
        panel.SetAsLastSibling();
        title.text = t; body.text = b;
        RefinedUI.LayoutPlate(panel, title, body, 320f);
        RectTransformUtility.ScreenPointToLocalPointInRectangle(area, screenPos, null, out var local);
        var size = area.rect.size;
        Vector2 at = local + size * 0.5f + new Vector2(18f, 14f + panel.sizeDelta.y);
        at.x = Mathf.Min(at.x, size.x - 320f - 8f);
        at.y = Mathf.Min(at.y, size.y - 8f);
        panel.anchoredPosition = at;
        // Set only here and cleared in CloseNow.
        Shown = t;
    }

    /// <summary>
    /// Hides the card at once and clears Shown.
    /// </summary>
    public void CloseNow()
    {
        if (panel == null) return;
        panel.GetComponent<WikiArticleStack>()?.CloseNow();
        panel.gameObject.SetActive(false);
        Shown = null;
    }

    /// <summary>
    /// With an article stack present, it is asked to close via RequestClose(0); otherwise the panel
    /// is just deactivated. Shown is left unchanged here.
    /// </summary>
    public void HideWikiTip()
    {
        if (panel == null) return;
        var stepped = panel.GetComponent<WikiArticleStack>();
        if (stepped != null) stepped.RequestClose(0);
        else panel.gameObject.SetActive(false);
    }
}
sealed class Desc
{
    public string Token, Icon, Wiki, Short;
    public Desc(string token, string icon = null, string wiki = null, string shortName = null)
    { Token = token; Icon = icon; Wiki = wiki; Short = shortName; }
}
/// <summary>
/// Weight defaults to 1 and Own to true for rows that don't set them.
/// </summary>
sealed class Core
{
    public string Token, Label, Value, Second;
    public bool Timed, SecondBad, Master;
    public float Weight = 1f;
    public bool Own = true;
}
sealed class Row
{
    public string Token, Label, Value;
    public Color Tone;
    public Row(string token, string label, string value, Color tone) { Token = token; Label = label; Value = value; Tone = tone; }
}
sealed class Section
{
    public string Title;
    public readonly List<Row> Rows = new List<Row>();
}
sealed class Affix
{
    public string Name, Effect, Kind;
    public Color Tint, Accent;
    public bool Glow, Modified, Warn, PlainEffect, Mark, Enchanted;
    public Sprite Socket;
    public string SocketKey;
    public bool Sealed;
    /// <summary>
    /// Starts at 999 for cards that never set it.
    /// </summary>
    public float SealedAge = 999f;
}
sealed class Model
{
    public string Kind, Weight, Desc, Name, Tags, Plus;
    public Color LoreTint;
    public string UseHint;
    public bool NoRarity, Legacy, Corrupted;
    public string TypeKey, TypeWord;
    public ItemRarity Rare;
    public Sort Sort;
    public float Durability, MaxDurability;
    public string Total, Bonus, Range;
    public bool BonusBad;
    public Core Right;
    public readonly List<string> AttackTags = new List<string>();
    public readonly List<Core> Types = new List<Core>();
    public readonly List<Core> Usage = new List<Core>();
    public readonly List<Core> Main = new List<Core>();
    public readonly List<Core> Facts = new List<Core>();
    public readonly List<Section> Sections = new List<Section>();
    public readonly List<Affix> Implicits = new List<Affix>();
    public readonly List<Affix> Affixes = new List<Affix>();
    public readonly List<Core> Meta = new List<Core>();
    public readonly List<string> Unknown = new List<string>();
}
/// <summary>
/// One line of source text, tagged with its block index and a Taken flag.
/// </summary>
sealed class Line
{
    public string Text;
    public int Block;
    public bool Taken;
    public Line(string text, int block) { Text = text; Block = block; }
}
internal static class GearHint
{
    /// <summary>
    /// The hint keeps showing until both Shift and Alt have each been counted 10 times for this
    /// player.
    /// </summary>
    const int Need = 10;
    const string ShiftKey = "pt.hint.shift", AltKey = "pt.hint.alt";
    static bool shiftWas, altWas;

    static int Uses(Player p, string key)
    {
        // Counts live as strings in the player's m_customData; a missing or unparsable entry
        // counts as 0.
        if (!p.m_customData.TryGetValue(key, out var raw)) return 0;
        return int.TryParse(raw, out var n) ? n : 0;
    }
    /// <summary>
    /// Increments and writes back as a string, creating the key on first use.
    /// </summary>
    static void Used(Player p, string key) => p.m_customData[key] = (Uses(p, key) + 1).ToString();

    internal static string Text =>
        L.Id("ui.item.gear-hint", "Hold Shift to compare · Hold Alt for details");

    internal static bool For(ItemDrop.ItemData item)
    {
        var p = Player.m_localPlayer;
        // Only equipment that is not a jewel qualifies, and only while either count is below Need.
        return p != null && item?.m_shared != null && Equipment(item) && !Jewels.Is(item)
            && (Uses(p, ShiftKey) < Need || Uses(p, AltKey) < Need);
    }

    internal static void Tick(UITooltip owner)
    {
        // A press is counted only on the frame a key goes down: shiftWas and altWas update every
        // tick, so holding a key across frames or hovers adds nothing more.
        bool shift = Compare.ShiftHeld, alt = Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt);
        var p = Player.m_localPlayer; var shown = OwnerOf(owner); var go = UITooltip.m_tooltip;
        if (p != null && shown?.m_shared != null && go != null && go.activeSelf
            && Equipment(shown) && !Jewels.Is(shown))
        {
            // Shift counts only when Compare.Worn returns at least one item to compare against.
            if (shift && !shiftWas && Compare.Worn(p, shown).Count > 0) Used(p, ShiftKey);
            if (alt && !altWas) Used(p, AltKey);
        }
        shiftWas = shift; altWas = alt;
    }
}
internal static partial class Compare
{
    static float spacing;
    internal static bool ForceShift;
    internal static bool ShiftHeld => Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
    internal static int Count => shown.Count;
    /// <summary>
    /// Destroys each non-null object in shown, then empties shown and boxes and resets signature to
    /// "".
    /// </summary>
    internal static void Clear()
    {
        foreach (var t in shown) if (t != null) UnityEngine.Object.Destroy(t);
        shown.Clear(); boxes.Clear(); signature = "";
    }
}
}
}
