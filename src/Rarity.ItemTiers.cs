/*
 * Defines the five rarity tiers with their display styles, and the rules for which items carry a
 * rarity, how high it may go, and how it is stored and read back. A rarity is read from a pin on
 * the item's drop prefab first, then from the Key entry in the item's custom data, and Common is
 * the default whenever neither applies. Set writes the tier's Id, and Of maps that Id back to a
 * tier, so the Id strings must stay stable. Parse and Words both work from the shown names, so
 * chat or command input follows the game's locale.
 */
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace PassiveTree {
  // Item rarity. Five tiers: Common, Magic, Rare, Unique and Legendary, each with its own colours,
  // wash, rails and painted marks. An item with nothing for rarity to add to carries no rarity
  // (CanHave). An item's rarity is saved in its custom data under Key.
  public static partial class Rarity {
    public const string Key = "pt.rarity";

    /// <summary>
    /// Prefab pins, keyed by drop prefab name; a later Fix for the same name overwrites the earlier
    /// one.
    /// </summary>
    static readonly Dictionary<string, ItemRarity> fixedByPrefab = new Dictionary<string, ItemRarity>();

    // Pin a prefab's rarity for good.
    public static void Fix(string prefab, ItemRarity r) => fixedByPrefab[prefab] = r;
    /// <summary>
    /// When there is no pin, r is set to Common and the result is false.
    /// </summary>
    public static bool Fixed(ItemDrop.ItemData item, out ItemRarity r) {
      r = ItemRarity.Common;
      return item?.m_dropPrefab != null && fixedByPrefab.TryGetValue(item.m_dropPrefab.name, out r);
    }

    public sealed partial class Style {
      public ItemRarity Kind;
      public Color Name, Label;  // the name, and the tier word

      public string Shown => L.Id("rarity." + Id, Title);
    }

    /// <summary>
    /// The order here must match the ItemRarity values, because Of(ItemRarity) looks up a style by
    /// using the tier's number as an index.
    /// </summary>
    public static readonly Style[] All = new[] {
      new Style { Kind = ItemRarity.Common, Id = "common", Title = "Common",
        Name = Hex("#E9DDAE"), Label = Hex("#9A9179"),
        Wash = Wash("#2A2318", 0.03f), Rail = Hex("#8F8064"),
        Motif = "common-diamond" },
      new Style { Kind = ItemRarity.Magic, Id = "magic", Title = "Magic",
        Name = Hex("#78C7F4"), Label = Hex("#78C7F4"),
        Wash = Wash("#102B40", 0.10f), Rail = Hex("#6BA9D0"),
        Endcap = "magic-endcap" },
      new Style { Kind = ItemRarity.Rare, Id = "rare", Title = "Rare",
        Name = Hex("#E7BE55"), Label = Hex("#E7BE55"),
        Wash = Wash("#34260D", 0.10f), Rail = Hex("#E5C36A"), RailLow = Hex("#C99A3B"),
        Double = true, Corner = "rare-corner", Motif = "rare-diamond" },
      new Style { Kind = ItemRarity.Unique, Id = "unique", Title = "Unique",
        Name = Hex("#FF762B"), Label = Hex("#F06B27"),
        Wash = Wash("#3B1508", 0.12f), Rail = Hex("#B84A1B"),
        Corner = "unique-corner", Watermark = "unique-watermark" },
      new Style { Kind = ItemRarity.Legendary, Id = "legendary", Title = "Legendary",
        Name = Hex("#FF2A23"), Label = Hex("#D8191E"),
        Wash = Wash("#0E0202", 0.55f), Rail = Hex("#C3121A"), RailLow = Hex("#140303"),
        Double = true, Embers = true, Endcap = "legendary-endcap",
        Motif = "legendary-crown", Crown = "legendary-crown", Glow = "legendary-diamond-glow" },
    };

    public static Rarity.Style Of(ItemRarity r) => All[(int)r];

    /// <summary>
    /// Byte reads from h after it has been trimmed; a string with six digits gets alpha 1, one with
    /// eight takes alpha from its last pair, and any other length gives Color.clear.
    /// </summary>
    static Color Hex(string h) {
      float Byte(int i) => System.Convert.ToInt32(h.Substring(i, 2), 16) / 255f;
      h = (h ?? "").TrimStart('#');
      if (h.Length != 6 && h.Length != 8) return Color.clear;
      return new Color(Byte(0), Byte(2), Byte(4), h.Length == 8 ? Byte(6) : 1f);
    }
    /// <summary>
    /// Keeps the colour from Hex and replaces its alpha with a.
    /// </summary>
    static Color Wash(string h, float a) { var c = Hex(h); c.a = a; return c; }

    // Does rarity have anything to say about this item? False for utility items, stacks and
    // rune currencies; weapons need a skill and either damage or a magic skill.
    public static bool CanHave(ItemDrop.ItemData item) {
      if (item?.m_shared == null) return false;
      if (PassiveTree.Loot.ItemTags.IsUtility(item)) return false;
      if (item.m_shared.m_maxStackSize > 1) return false;
      // Jewels and full mirror totems are accepted before the stack and currency checks below.
      if (Jewels.Is(item)) return true;
      if (PassiveTree.Encounters.Mirror.MirrorTotem.IsFull(item)) return true;
      // Rune currencies carry no rarity.
      if (Runes.IsCurrency(item)) return false;
      switch (item.m_shared.m_itemType) {
        case ItemDrop.ItemData.ItemType.OneHandedWeapon:
        case ItemDrop.ItemData.ItemType.Bow:
        case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
        case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
          // Weapons with a work role or a custom kind always qualify; otherwise a weapon needs a
          // real skill other than Fishing, plus some damage, or one of the two magic skills.
          if (PassiveTree.Loot.ItemTags.WorkRole(item) != null) return true;
          if (CustomKinds.Of(item) != null) return true;
          {
            var skill = item.m_shared.m_skillType;
            if (skill == Skills.SkillType.Fishing || (int)skill == 0) return false;
            return item.m_shared.m_damages.GetTotalDamage() > 0 ||
              skill == Skills.SkillType.BloodMagic || skill == Skills.SkillType.ElementalMagic;
          }
        case ItemDrop.ItemData.ItemType.Shield:
        case ItemDrop.ItemData.ItemType.Helmet:
        case ItemDrop.ItemData.ItemType.Chest:
        case ItemDrop.ItemData.ItemType.Legs:
        case ItemDrop.ItemData.ItemType.Torch:
        case ItemDrop.ItemData.ItemType.Shoulder:
        case ItemDrop.ItemData.ItemType.Utility:
        case ItemDrop.ItemData.ItemType.Tool:
        case ItemDrop.ItemData.ItemType.Trinket:
          return true;
        default:
          return false;
      }
    }

    // The highest rarity an item may be given: Common for utility items, Magic for mirror vows,
    // Rare for everything else.
    public static ItemRarity MaxFor(ItemDrop.ItemData item) =>
      PassiveTree.Loot.ItemTags.IsUtility(item) ? ItemRarity.Common :
      Jewels.IsMirrorVow(item?.m_dropPrefab?.name) ? ItemRarity.Magic :
      ItemRarity.Rare;

    /// <summary>
    /// A utility item that already carries saved gear data keeps showing and reading its rarity,
    /// even though CanHave rejects it.
    /// </summary>
    static bool HasSavedUtilityRarity(ItemDrop.ItemData item) =>
      PassiveTree.Loot.ItemTags.IsUtility(item) && PassiveTree.Loot.GearEnvelope.Has(item);

    internal static bool ShowsRarity(ItemDrop.ItemData item) =>
      Fixed(item, out _) || CanHave(item) || HasSavedUtilityRarity(item);

    /// <summary>
    /// A rarity above the item's cap is cut down to the cap, but Unique and Legendary always pass
    /// through unchanged; for example, Rare on a mirror vow becomes Magic, and Unique stays Unique.
    /// </summary>
    public static ItemRarity Capped(ItemDrop.ItemData item, ItemRarity r) =>
      (int)r <= (int)MaxFor(item) || (int)r >= (int)ItemRarity.Unique ? r : MaxFor(item);

    public static ItemRarity Of(ItemDrop.ItemData item) {
      // A pin wins over anything saved on the item, and ineligible items read as Common whatever
      // their data holds.
      if (Fixed(item, out var f)) return f;
      if (!CanHave(item) && !HasSavedUtilityRarity(item)) return ItemRarity.Common;
      string saved = null;
      item?.m_customData?.TryGetValue(Key, out saved);
      if (string.IsNullOrEmpty(saved)) return ItemRarity.Common;
      // A saved Id that matches no style is read as Common instead of causing an error.
      foreach (var style in All) if (style.Id == saved) return style.Kind;
      return ItemRarity.Common;
    }

    public static void Set(ItemDrop.ItemData item, ItemRarity r) {
      if (item == null || Fixed(item, out _) || !CanHave(item)) return;
      if (item.m_customData == null) item.m_customData = new Dictionary<string, string>();
      // Common is stored as the absence of the key, which matches how Of reads a missing entry;
      // pinned or ineligible items are never written.
      if (r == ItemRarity.Common) item.m_customData.Remove(Key);
      else item.m_customData[Key] = Of(r).Id;
    }

    // The rarity words as shown, so they cannot drift from Parse.
    public static string Words() {
      var sb = new StringBuilder();
      foreach (var style in All) {
        if (sb.Length > 0) sb.Append(", ");
        // Joined lower-case in tier order; with the English titles this gives "common, magic,
        // rare, unique, legendary".
        sb.Append(style.Shown.ToLowerInvariant());
      }
      return sb.ToString();
    }

    public static bool Parse(string word, out ItemRarity rarity) {
      rarity = ItemRarity.Common;
      if (string.IsNullOrEmpty(word)) return false;
      // Any id, English name or locale's own name, and any stem of one.
      string w = word.Trim().ToLowerInvariant();
      foreach (var style in All) {
        string shown = style.Shown.ToLowerInvariant();
        // Names longer than five letters lose their last two letters to form a stem, so with
        // English names "unique" becomes "uniq" and "legendary" becomes "legenda", while "magic"
        // and "rare" stay whole.
        string stem = shown.Length > 5 ? shown.Substring(0, shown.Length - 2) : shown;
        // Styles are tried in tier order and the first match wins; for example, "rarest" starts
        // with the Id "rare" and parses as Rare, and an unmatched word returns false with Common.
        if (w == style.Id || w == shown || w.StartsWith(style.Id) ||
            (stem.Length >= 4 && w.StartsWith(stem))) {
          rarity = style.Kind;
          return true;
        }
      }
      return false;
    }
  }
}
