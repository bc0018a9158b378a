/*
 * Gives worn armour and shields a defence base and splits their game armour into armour, evasion
 * rating and rune shield. Kind picks the base in priority order: stored custom data, shield kind,
 * configured prefab patterns, the item's own metadata, then the chest piece of the same family.
 * Own and Local then apply item affixes, local conversion and, for the local player, slot-scoped
 * stats, and Refresh sums the results per slot and in total behind a hashed key of the inputs.
 * Harmony patches add shield armour to body armour and convert GetArmor results only inside a
 * GetBodyArmor or tooltip context tracked by conversionDepth, while rawDepth lets internal reads
 * get the unconverted value. Tooltips also get evasion and rune-shield lines.
 */
using System;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree {
public static class EquipmentDefences {
    public const string ProfileKey = "pov.defence.base";
    static ConfigEntry<bool> enabled;
    static ConfigEntry<string> overrides;
    /// <summary>
    /// Patterns ending in * match any suffix, and Kind takes the first rule that matches, so
    /// earlier entries win over later ones.
    /// </summary>
    const string Defaults = "ArmorMage*=RuneShield;HelmetMage*=RuneShield;ArmorRags*=Evasion;ArmorLeather*=Evasion;HelmetLeather=Evasion;ArmorTroll*=Evasion;HelmetTrollLeather=Evasion;ArmorFenring*=Evasion;HelmetFenring=Evasion;ArmorRoot*=ArmourEvasion;HelmetRoot=ArmourEvasion";
    /// <summary>
    /// Positive while this class reads an item's unconverted armour, so the GetArmor postfix hands
    /// back the game's value instead of converting it again; each thread keeps its own count.
    /// </summary>
    [ThreadStatic] static int rawDepth;
    /// <summary>
    /// Positive inside GetBodyArmor or GetTooltip, and GetArmor results are converted only while it
    /// is above zero.
    /// </summary>
    [ThreadStatic] static int conversionDepth;
    /// <summary>
    /// Keyed on the shared data object, so every item instance sharing it reuses one resolved base,
    /// and an entry is dropped together with its key.
    /// </summary>
    static readonly System.Runtime.CompilerServices.ConditionalWeakTable<ItemDrop.ItemData.SharedData, Cached> cache = new System.Runtime.CompilerServices.ConditionalWeakTable<ItemDrop.ItemData.SharedData, Cached>();
    sealed class Cached { public string Rules, Name; public int Count; public DefenceBase Kind; }

    public static void Bind(ConfigFile config) {
        enabled = RuntimeSettings.Bind(config, "2. Balance", "Equipment defence bases", true, new ConfigDescription("Convert wearable armour bases into armour, evasion rating or rune shield. Applies to vanilla and modded items without changing their prefabs."));
        overrides = RuntimeSettings.Bind(config, "2. Balance", "Equipment defence base rules", Defaults, new ConfigDescription("Semicolon-separated prefab patterns=Armour/Evasion/RuneShield/ArmourEvasion/ArmourRuneShield/EvasionRuneShield. * matches any suffix. Item custom data pov.defence.base takes priority; otherwise metadata and set siblings determine the base."));
    }
    /// <summary>
    /// Before Bind runs, the feature counts as enabled.
    /// </summary>
    public static bool Enabled => enabled == null || enabled.Value;

    /// <summary>
    /// Only chest, helmet, legs and shoulder items count, so shields and utility items are excluded
    /// here.
    /// </summary>
    public static bool Wear(ItemDrop.ItemData i) => i != null && (i.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Chest || i.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Helmet || i.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Legs || i.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shoulder);

    /// <summary>
    /// A negative world level means the item's own world level is used, and the finally block
    /// restores rawDepth even if GetArmor throws.
    /// </summary>
    public static float OriginalArmour(ItemDrop.ItemData item, int quality, float world = -1f) {
        if (item == null) return 0f;
        rawDepth++;
        try { return DefenceMath.Safe(item.GetArmor(quality, world < 0f ? item.m_worldLevel : world)); }
        finally { rawDepth--; }
    }
    /// <summary>
    /// Prefers the drop prefab's name, falls back to the shared display name, and gives an empty
    /// string when the item or its shared data is null.
    /// </summary>
    static string Name(ItemDrop.ItemData i) => i?.m_dropPrefab != null ? Utils.GetPrefabName(i.m_dropPrefab) : i?.m_shared?.m_name ?? "";
    /// <summary>
    /// Both forms ignore case; for example "ArmorMage*" matches "ArmorMageChest", while a pattern
    /// without a trailing star must equal the whole name.
    /// </summary>
    static bool Match(string name, string pattern) { return pattern.EndsWith("*", StringComparison.Ordinal) ? name.StartsWith(pattern.Substring(0, pattern.Length - 1), StringComparison.OrdinalIgnoreCase) : string.Equals(name, pattern, StringComparison.OrdinalIgnoreCase); }
    /// <summary>
    /// A set name wins; otherwise a leading Armor, Helmet or Hood and a trailing piece word are
    /// removed, so "HelmetBronze" and "ArmorBronzeChest" both become "Bronze" and count as one
    /// family.
    /// </summary>
    static string Family(ItemDrop.ItemData i) {
        if (!string.IsNullOrEmpty(i.m_shared.m_setName)) return "set:" + i.m_shared.m_setName;
        string name = Regex.Replace(Name(i), "^(Armor|Helmet|Hood)", "", RegexOptions.IgnoreCase);
        return Regex.Replace(name, "(Chest|Legs|Pants|Helmet|Hood|Cuirass|Greaves|Tunic)$", "", RegexOptions.IgnoreCase);
    }
    /// <summary>
    /// True when the equip or set effect raises eitr regen above 1, or when the shared data has a
    /// public m_eitrRegenModifier float field above zero; without that field, GetField gives null
    /// and the check is false.
    /// </summary>
    static bool Magic(ItemDrop.ItemData i) {
        foreach (var effect in new[] { i.m_shared.m_equipStatusEffect, i.m_shared.m_setStatusEffect }) if (effect is SE_Stats se && se.m_eitrRegenMultiplier > 1f) return true;
        var field = typeof(ItemDrop.ItemData.SharedData).GetField("m_eitrRegenModifier");
        return field != null && field.GetValue(i.m_shared) is float value && value > 0f;
    }
    /// <summary>
    /// A movement modifier of -0.04 or lower counts, so -0.05 is heavy and -0.03 is not, as does
    /// "Heavy" anywhere in the name.
    /// </summary>
    internal static bool Heavy(ItemDrop.ItemData i) => i.m_shared.m_movementModifier <= -.04f || Name(i).IndexOf("Heavy", StringComparison.OrdinalIgnoreCase) >= 0;
    /// <summary>
    /// Magic and heavy gives ArmourRuneShield, magic alone gives RuneShield, heavy alone gives
    /// Armour, and everything else gives Evasion.
    /// </summary>
    static DefenceBase Metadata(ItemDrop.ItemData i) { var heavy = Heavy(i); return Magic(i) ? heavy ? DefenceBase.ArmourRuneShield : DefenceBase.RuneShield : heavy ? DefenceBase.Armour : DefenceBase.Evasion; }
    public static bool IsShield(ItemDrop.ItemData i) => i?.m_shared != null && i.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield;
    public static ShieldKind ShieldKindOf(ItemDrop.ItemData item) { return ShieldKindOf(item.m_shared, item.m_dropPrefab != null ? item.m_dropPrefab.name : ""); }
    /// <summary>
    /// The checks run in order: a magic base, either directly or through a PT_Unique item's donor,
    /// then tower, then buckler, then round. A timed block bonus of 1 makes a tower even when the
    /// name says Buckler, and a bonus of 1.5 with neither word makes a round shield.
    /// </summary>
    public static ShieldKind ShieldKindOf(ItemDrop.ItemData.SharedData s, string id) {
        id = id ?? "";
        if (MagicShield.IsBase(id) || id.StartsWith("PT_Unique", StringComparison.Ordinal) && MagicShield.IsBase(PassiveTree.Loot.UniqueGear.Find(id)?.Donor)) return ShieldKind.Magic;
        if (s.m_timedBlockBonus <= 1f || id.IndexOf("Tower", StringComparison.OrdinalIgnoreCase) >= 0) return ShieldKind.Tower;
        if (s.m_timedBlockBonus >= 2f || id.IndexOf("Buckler", StringComparison.OrdinalIgnoreCase) >= 0) return ShieldKind.Buckler;
        return ShieldKind.Round;
    }
    public static DefenceBase ShieldBase(ShieldKind kind) { return kind == ShieldKind.Magic ? DefenceBase.RuneShield : kind == ShieldKind.Buckler ? DefenceBase.Evasion : kind == ShieldKind.Tower ? DefenceBase.Armour : DefenceBase.ArmourEvasion; }

    public static bool HasBase(ItemDrop.ItemData item) => Wear(item) || IsShield(item);

    /// <summary>
    /// Returns Armour when the feature is off or the item is neither wearable nor a shield.
    /// </summary>
    public static DefenceBase Kind(ItemDrop.ItemData item) {
        if (!Enabled || !HasBase(item)) return DefenceBase.Armour;
        // A parsable value stored under ProfileKey overrides every other rule and is never cached;
        // an unparsable value falls through to the later steps.
        if (item.m_customData != null && item.m_customData.TryGetValue(ProfileKey, out var stored) && Enum.TryParse(stored, true, out DefenceBase profile)) return profile;
        if (IsShield(item)) return ShieldBase(ShieldKindOf(item));
        // The cached result stays valid only while the rule text, the ObjectDB item count and the
        // item name are all unchanged, so editing rules or registering new items forces a fresh
        // lookup.
        var c = overrides?.Value ?? Defaults;
        var name = Name(item);
        var db = ObjectDB.instance;
        var count = db != null ? db.m_items.Count : 0;
        var r = cache.GetOrCreateValue(item.m_shared);
        if (r.Rules == c && r.Count == count && r.Name == name) return r.Kind;
        // The cache key is stamped before the lookup, and every branch below writes Kind before it
        // returns.
        r.Rules = c; r.Count = count; r.Name = name;
        // Entries that don't split into exactly one name and one value, or whose value is not a
        // DefenceBase name, are skipped.
        foreach (var part in c.Split(';')) {
            var kv = part.Split('=');
            if (kv.Length == 2 && Match(name, kv[0].Trim()) && Enum.TryParse(kv[1].Trim(), true, out DefenceBase parsed)) {
                r.Kind = parsed;
                return parsed;
            }
        }
        // Chest and leg pieces, and any magic item, are decided from their own metadata, so the
        // sibling lookup below only handles non-magic helmets and shoulders.
        if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Chest || item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Legs || Magic(item)) {
         r.Kind = Metadata(item);
         return r.Kind;
        }
        var family = Family(item);
        // Takes the first chest in ObjectDB order with the same family; for example, a plain
        // helmet in set X inherits that set's chest base. Chests always resolve at the step above,
        // so the recursive Kind call goes no deeper than one level.
        if (db != null && !string.IsNullOrEmpty(family)) foreach (var prefab in db.m_items) {
            var other = prefab != null ? prefab.GetComponent<ItemDrop>()?.m_itemData : null;
            if (other != null && other.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Chest && Family(other) == family) {
                r.Kind = Kind(other);
                return r.Kind;
            }
        }
        // Without a matching chest the item falls back to Armour.
        r.Kind = DefenceBase.Armour;
        return r.Kind;
    }

    /// <summary>
    /// A shield's armour comes from its block power; only magic shields are split into rune shield,
    /// with an evasion coefficient of 0, and when the feature is disabled they too stay pure
    /// armour.
    /// </summary>
    public static DefenceValues Of(ItemDrop.ItemData item, int quality, float world = -1f) {
        if (IsShield(item)) {
            var armour = ShieldArmour(item, quality);
            return ShieldKindOf(item) == ShieldKind.Magic && Enabled ? DefenceValues.Split(armour, DefenceBase.RuneShield, 0f, Tunables.Of("equipment.rune-shield.coefficient"), 0f, Tunables.Of("equipment.rune-shield.armour-kept")) : new DefenceValues { Armour = armour };
        }
        return DefenceValues.Split(OriginalArmour(item, quality, world), Kind(item), PassiveTree.Loot.ItemBaseRolls.EvasionCoefficient(item), Tunables.Of("equipment.rune-shield.coefficient"), Tunables.Of("equipment.armour.kept"), Tunables.Of("equipment.rune-shield.armour-kept"));
    }
    /// <summary>
    /// Block power is scaled by the shield-armour tunable, floored at 0; for example, power 40 and
    /// a tunable of 0.5 give 20, and non-shields give 0.
    /// </summary>
    public static float ShieldArmour(ItemDrop.ItemData item, int quality) { return IsShield(item) ? DefenceMath.Safe(item.GetBaseBlockPower(quality) * Mathf.Max(0f, Tunables.Of("equipment.shield.armour"))) : 0f; }

    public static bool Counts(ItemDrop.ItemData item) { return Wear(item) || IsShield(item); }

    public static EquipSlot SlotOf(ItemDrop.ItemData item) {
        switch (item?.m_shared?.m_itemType ?? default) {
        case ItemDrop.ItemData.ItemType.Helmet: return EquipSlot.Helmet;
        case ItemDrop.ItemData.ItemType.Chest: return EquipSlot.Body;
        case ItemDrop.ItemData.ItemType.Legs: return EquipSlot.Legs;
        case ItemDrop.ItemData.ItemType.Shoulder: return EquipSlot.Shoulder;
        case ItemDrop.ItemData.ItemType.Shield: return EquipSlot.Shield;
        case ItemDrop.ItemData.ItemType.Utility: return EquipSlot.Utility;
        default: return Quivers.Is(item) ? EquipSlot.Quiver : EquipSlot.None;
        }
    }
    /// <summary>
    /// Any real slot adds FromEquipped plus an item subject and an equip-scope subject; helmet and
    /// body also count as upper armour, and shoulder gets no equip subject of its own. None gives
    /// an empty set.
    /// </summary>
    public static Subjects ChipsOf(EquipSlot slot) {
        var s = new Subjects();
        if (slot != EquipSlot.None) s.Add(Subject.FromEquipped);
        switch (slot) {
        case EquipSlot.Helmet: s.Add(Subject.ItemHelmet); s.Add(Subject.ItemArmour); break;
        case EquipSlot.Body: s.Add(Subject.ItemBody); s.Add(Subject.ItemArmour); break;
        case EquipSlot.Legs: s.Add(Subject.ItemLegs); s.Add(Subject.ItemArmour); break;
        case EquipSlot.Shoulder: s.Add(Subject.ItemCape); s.Add(Subject.ItemArmour); break;
        case EquipSlot.Shield: s.Add(Subject.ItemShield); break;
        case EquipSlot.Utility: s.Add(Subject.ItemAccessory); break;
        case EquipSlot.Quiver: s.Add(Subject.ItemQuiver); break;
        }
        switch (slot) {
        case EquipSlot.Helmet: s.Add(Subject.EquipHelmet); s.Add(Subject.EquipUpperArmour); s.Add(Subject.EquipArmourItems); break;
        case EquipSlot.Body: s.Add(Subject.EquipBody); s.Add(Subject.EquipUpperArmour); s.Add(Subject.EquipArmourItems); break;
        case EquipSlot.Legs: s.Add(Subject.EquipLegs); s.Add(Subject.EquipArmourItems); break;
        case EquipSlot.Shoulder: s.Add(Subject.EquipArmourItems); break;
        case EquipSlot.Shield: s.Add(Subject.EquipShield); break;
        case EquipSlot.Utility: s.Add(Subject.EquipUtility); break;
        case EquipSlot.Quiver: s.Add(Subject.EquipQuiver); break;
        }
        return s;
    }
    // One item's own defence: its base values, local conversion, then its own defence lines folded into that base.
    public static DefenceValues Own(ItemDrop.ItemData item, int quality, float world = -1f) {
        // The base is converted before OwnValue, so flats added later by the item's own lines stay
        // in their own defence and are not moved.
        var v = BaseConvert(item, Of(item, quality, world));
        v.Armour = OwnValue(item, v.Armour, Stat.ArmorPct);
        v.Evasion = OwnValue(item, v.Evasion, Stat.EvasionRatingPct);
        v.RuneShield = OwnValue(item, v.RuneShield, Stat.ShieldPct);
        return v;
    }
    // Local armour-to-rune-shield on the base itself: base armour becomes rune shield before
    // item flats. Magnitude is the item's own armour-to-rune-shield modifier, read straight
    // off explicit affixes.
    static DefenceValues BaseConvert(ItemDrop.ItemData item, DefenceValues v) {
        // Clamping keeps the moved share between none and all of the armour.
        var c = Mathf.Clamp01(LocalConversion(item, Subject.FromItemArmour, Subject.ToItemRuneShield));
        if (c <= 0f || v.Armour <= 0f) return v;
        // For example, armour 100, c 0.3 and a coefficient of 0.5 give moved 30, leaving armour 70
        // and adding 15 rune shield.
        var moved = v.Armour * c;
        v.Armour -= moved;
        v.RuneShield += moved * Mathf.Max(0f, Tunables.Of("equipment.rune-shield.coefficient"));
        return v;
    }
    // One item's own conversion: the explicit affix mods on it that name both subjects, read
    // without stat aggregation and scaled by the item's explicit effect.
    public static float LocalConversion(ItemDrop.ItemData item, Subject from, Subject to) {
        var gearEnvelope = PassiveTree.Loot.GearEnvelope.Of(item);
        if (gearEnvelope == null) return 0f;
        float sum = 0f;
        // Only affixes with Target 0 count, and a mod adds to the sum only when it lists both
        // subjects. The sum is not clamped here; callers clamp it.
        foreach (var affix in gearEnvelope.Affixes) if (affix.Target == 0) for (int i = 0; i < affix.Mods.Count; i++) {
            var mod = affix.Mods[i];
            if (mod.Known && (int)mod.Stat == (int)Stat.EquipmentDefenceConversionPct) {
                var m = affix.ModAt(i);
                if (m.Overs != null && Array.IndexOf(m.Overs, from) >= 0 && Array.IndexOf(m.Overs, to) >= 0) sum += m.Value;
            }
        }
        return sum * PassiveTree.Loot.GearEvaluator.ExplicitEffect(item);
    }
    // Local flats (the family's own and its paired flat line) add to the base; the family's
    // local increase and local defences percent then multiply the sum.
    static float OwnValue(ItemDrop.ItemData item, float basis, Stat inc) {
        // The true form of the family stat counts as flat, the paired flat stat adds both its
        // forms, and the false forms of the family stat and DefencesPct sum into one increase; for
        // example, (50 + 10) × (1 + 0.2 + 0.1) = 78.
        var flats = PassiveTree.Loot.GearEvaluator.LocalForm(item, inc, true);
        var pair = Attrs.PairFlat(inc);
        if (pair.HasValue) flats += PassiveTree.Loot.GearEvaluator.LocalForm(item, pair.Value, true) + PassiveTree.Loot.GearEvaluator.LocalForm(item, pair.Value, false);
        var sum = PassiveTree.Loot.GearEvaluator.LocalForm(item, inc, false) + PassiveTree.Loot.GearEvaluator.LocalForm(item, Stat.DefencesPct, false);
        return DefenceMath.Safe((basis + flats) * (1f + sum));
    }
    // Own(item) with the player's slot conversions and modifiers applied; without stats or a slot it stays Own.
    public static DefenceValues Local(ItemDrop.ItemData item, StatSet stats) {
        // Uses the item's own quality and world level.
        var own = Own(item, item.m_quality);
        if (stats == null) return own;
        var slot = SlotOf(item);
        if (slot == EquipSlot.None) return own;
        own = Convert(own, stats, slot);
        // Each defence then passes through stats.Apply with its own percent stat, scoped to this
        // slot's subjects.
        var s = ChipsOf(slot).Slotted();
        own.Armour = DefenceMath.Safe(stats.Apply(Stat.ArmorPct, own.Armour, s));
        own.Evasion = DefenceMath.Safe(stats.Apply(Stat.EvasionRatingPct, own.Evasion, s));
        own.RuneShield = DefenceMath.Safe(stats.Apply(Stat.ShieldPct, own.RuneShield, s));
        return own;
    }
    // Slot-scoped armour/rune shield conversion; opposing conversions cancel each other out.
    public static DefenceValues Convert(DefenceValues v, StatSet stats, EquipSlot slot) {
        var from = ChipsOf(slot);
        from.Add(Subject.FromItemArmour);
        from.Add(Subject.ToItemRuneShield);
        var to = ChipsOf(slot);
        to.Add(Subject.FromItemRuneShield);
        to.Add(Subject.ToItemArmour);
        var up = Mathf.Clamp01(stats.Get(Stat.EquipmentDefenceConversionPct, from.Slotted()));
        var down = Mathf.Clamp01(stats.Get(Stat.EquipmentDefenceConversionPct, to.Slotted()));
        // When both directions are present, neither is applied, not even their difference.
        if (up > 0f && down > 0f) return v;
        // The floor keeps the division below from dividing by zero.
        var coefficient = Mathf.Max(1e-4f, Tunables.Of("equipment.rune-shield.coefficient"));
        if (up > 0f) {
            var moved = v.Armour * up;
            v.Armour -= moved;
            v.RuneShield += moved * coefficient;
        } else if (down > 0f) {
            // For example, rune shield 40, down 0.25 and a coefficient of 0.5 move 10, leaving
            // rune shield 30 and adding 20 armour.
            var moved = v.RuneShield * down;
            v.RuneShield -= moved;
            v.Armour += moved / coefficient;
        }
        return v;
    }

    /// <summary>
    /// Folds one value into the running hash by XOR, then multiplies by a fixed odd constant.
    /// </summary>
    static long Mix(long h, long v) { return (h ^ v) * 1099511628211L; }
    // Equipment-local key: the state version, tuning and tree versions, the rules, ObjectDB, the
    // world-level armour base and every equipped or wearable item's identity and custom data.
    static long KeyOf(Player player, StatSet stats) {
        long h = -3750763034362895579L;
        h = Mix(h, stats?.Version ?? -1L);
        h = Mix(h, stats?.Situational == true ? 1L : 0L);
        h = Mix(h, Tunables.Version);
        h = Mix(h, ClassTrees.Version);
        h = Mix(h, Enabled ? 1L : 0L);
        // Hashes by reference, so a new string instance with the same text still changes the key
        // and forces a recompute; custom data keys and values below behave the same way.
        h = Mix(h, RuntimeHelpers.GetHashCode(overrides?.Value ?? ""));
        h = Mix(h, ObjectDB.instance != null ? ObjectDB.instance.m_items.Count : 0L);
        h = Mix(h, Game.instance != null ? Game.instance.m_worldLevelGearBaseAC.GetHashCode() : 0L);
        h = Mix(h, (player == Player.m_localPlayer) ? 1L : 0L);
        var inv = player?.GetInventory()?.GetAllItems();
        if (inv != null) for (int i = 0; i < inv.Count; i++) {
            var item = inv[i];
            // Items that are equipped, and worn pieces even when not equipped, both go into the
            // key.
            if (item == null || !item.m_equipped && !Wear(item)) continue;
            h = Mix(h, RuntimeHelpers.GetHashCode(item));
            // Puts the equipped flag in bit 0 and the quality above it, so either one changing
            // alters the key.
            h = Mix(h, (item.m_equipped ? 1L : 0L) | ((long)item.m_quality << 1));
            h = Mix(h, item.m_worldLevel);
            h = Mix(h, RuntimeHelpers.GetHashCode(item.m_shared));
            h = Mix(h, item.m_dropPrefab != null ? item.m_dropPrefab.GetInstanceID() : 0L);
            var custom = item.m_customData;
            if (custom != null) {
                h = Mix(h, custom.Count);
                foreach (var kv in custom) { h = Mix(h, RuntimeHelpers.GetHashCode(kv.Key)); h = Mix(h, RuntimeHelpers.GetHashCode(kv.Value ?? "")); }
            }
        }
        return h;
    }
    /// <summary>
    /// cachedLive records that a live stat touches an equipped item, which forces a recompute even
    /// when the key matches.
    /// </summary>
    static bool cachedValid, cachedLive;
    /// <summary>
    /// keyFrame holds the frame in which the key was last hashed.
    /// </summary>
    static long cachedKey, keyFrame = -1;
    static int cachedVersion = -1;
    static Player cachedFor;
    static StatSet cachedStats;
    /// <summary>
    /// Indexed by the EquipSlot value, which Slot limits to 1 through 7.
    /// </summary>
    static readonly DefenceValues[] cachedSlots = new DefenceValues[8];
    static readonly Stat[] liveStats = { Stat.ArmorPct, Stat.EvasionRatingPct, Stat.ShieldPct, Stat.EquipmentDefenceConversionPct, Stat.DefencesPct };
    static DefenceValues cachedTotal;
    // One shared recompute for Total() and Slot(), keyed on inputs: the key is checked at most once
    // per frame, and the cached values are reused while the key holds and no live stat is involved.
    static void Refresh(Player player) {
        var stats = Progress.Current?.Stats;
        var version = stats?.Version ?? -1;
        // The cache only counts as valid for the same player, the same StatSet instance and the
        // same stat version.
        var valid = cachedValid && cachedFor == player && ReferenceEquals(cachedStats, stats) && cachedVersion == version;
        // Within one frame, a valid cache returns without hashing the inventory again.
        if (valid && keyFrame == Time.frameCount) return;
        var key = KeyOf(player, stats);
        keyFrame = Time.frameCount;
        // On a later frame the key is rehashed, and the cached values are kept only when the key
        // is unchanged and no live stat was involved.
        if (valid && cachedKey == key && !cachedLive) return;
        cachedValid = true; cachedKey = key; cachedFor = player; cachedStats = stats; cachedVersion = version; cachedLive = false;
        // The slots and total must be cleared first, because Add accumulates into them.
        for (int i = 0; i < cachedSlots.Length; i++) cachedSlots[i] = default;
        cachedTotal = default;
        // With no player or the feature off, every slot and the total stay at zero.
        if (player == null || !Enabled) return;
        foreach (var item in player.GetInventory().GetEquippedItems()) {
            if (!Counts(item)) continue;
            // Only the local player's items get the stat set; for anyone else Local returns the
            // item's Own values.
            var local = Local(item, player == Player.m_localPlayer ? stats : null);
            // Once one item is found live, later items are not checked again.
            if (!cachedLive) cachedLive = LiveFor(item, player == Player.m_localPlayer ? stats : null);
            cachedSlots[(int)SlotOf(item)].Add(local);
            cachedTotal.Add(local);
        }
    }
    /// <summary>
    /// Checks each live stat, its canonical form and its paired flat on the item's affixes and on
    /// the stat set; ForgeMasterwork counts when it is live or merely present.
    /// </summary>
    static bool LiveFor(ItemDrop.ItemData item, StatSet stats) {
        foreach (var s in liveStats) {
            var canonical = Attrs.Canon(s);
            var pair = Attrs.PairFlat(s);
            if (ItemAffixes.Live(item, s) || ItemAffixes.Live(item, canonical) || pair.HasValue && ItemAffixes.Live(item, pair.Value)) return true;
            if (stats != null && stats.Live(s) || stats != null && stats.Live(canonical) || pair.HasValue && stats != null && stats.Live(pair.Value))
                return true;
        }
        return stats != null && (stats.Live(Stat.ForgeMasterwork) || stats.Has(Stat.ForgeMasterwork));
    }
    public static DefenceValues Total(Player player) { Refresh(player); return cachedTotal; }
    // Out-of-range slots answer zero.
    public static DefenceValues Slot(Player player, EquipSlot slot) { Refresh(player); return (int)slot is > 0 and < 8 ? cachedSlots[(int)slot] : default; }
    /// <summary>
    /// Forces the next Total or Slot call to recompute, even within the same frame.
    /// </summary>
    public static void Invalidate() { cachedValid = false; }

    [HarmonyPatch(typeof(Player), nameof(Player.GetBodyArmor))]
    static class PlayerArmourContext {
        /// <summary>
        /// Saves the previous depth and target and restores them in the Finalizer, so nested calls
        /// and exceptions never leave the depth raised or a stale player behind.
        /// </summary>
        static void Prefix(Player __instance, out (int, Player) __state) { __state = (conversionDepth, shieldsFor); conversionDepth++; shieldsFor = __instance; }
        static void Finalizer((int, Player) __state) { conversionDepth = __state.Item1; shieldsFor = __state.Item2; }
    }
    /// <summary>
    /// The player whose body armour is being computed; ApplyArmorMods consumes it once.
    /// </summary>
    [ThreadStatic] static Player shieldsFor;
    [HarmonyPatch(typeof(SEMan), nameof(SEMan.ApplyArmorMods))]
    static class ShieldsIntoBodyArmour {
        // Shield armour enters the body total before item modifiers so Addition/Magnification hit it exactly once.
        static void Prefix(SEMan __instance, ref float armor) {
            var p = shieldsFor;
            // Only acts for the same character that GetBodyArmor was called on.
            if (p == null || !Enabled || __instance.m_character != p) return;
            // Cleared before adding, so shield armour enters at most once per GetBodyArmor call,
            // even if ApplyArmorMods runs again.
            shieldsFor = null;
            // The local player's shields get their stat-applied Local armour, while other
            // characters get Own.
            foreach (var item in p.GetInventory().GetEquippedItems()) if (IsShield(item))
                armor += p == Player.m_localPlayer ? Local(item, Progress.Current?.Stats).Armour : Own(item, item.m_quality).Armour;
        }
    }
    [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetArmor), typeof(int), typeof(float))]
    static class ItemArmour {
        /// <summary>
        /// Raises rawDepth so any GetArmor reached while Local runs returns the raw value instead
        /// of re-entering this postfix.
        /// </summary>
        static float LocalArmour(ItemDrop.ItemData item) { rawDepth++; try { return Local(item, Progress.Current?.Stats).Armour; } finally { rawDepth--; } }
        [HarmonyPriority(Priority.Last)]
        static void Postfix(ItemDrop.ItemData __instance, int __0, float __1, ref float __result) {
            // Leaves the result alone during raw reads, outside a conversion context, with the
            // feature off, or for shields.
            if (rawDepth > 0 || conversionDepth <= 0 || !Enabled || !Wear(__instance)) return;
            var local = Player.m_localPlayer;
            // An item equipped by the local player, read at its own quality and world level, gets
            // its full Local armour, discarding the incoming result.
            if (local != null && local.IsItemEquiped(__instance) && __0 == __instance.m_quality && __1 == __instance.m_worldLevel) { __result = LocalArmour(__instance); return; }
            // Any other item keeps only the armour share of the incoming value split by its base.
            __result = DefenceValues.Split(__result, Kind(__instance), PassiveTree.Loot.ItemBaseRolls.EvasionCoefficient(__instance), Tunables.Of("equipment.rune-shield.coefficient"), Tunables.Of("equipment.armour.kept"), Tunables.Of("equipment.rune-shield.armour-kept")).Armour;
        }
    }
    // Equipped/world-drop only: a direct GetArmor caller without the conversion context stays raw, and shields remain out of AC.
    [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetTooltip), typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool))]
    static class NativeTooltip {
        /// <summary>
        /// Raises conversionDepth so GetArmor calls made while the tooltip is built show converted
        /// armour; the Finalizer restores the saved depth.
        /// </summary>
        static void Prefix(out int __state) { __state = conversionDepth; conversionDepth++; }
        static void Finalizer(int __state) { conversionDepth = __state; }
        static void Postfix(ItemDrop.ItemData item, int qualityLevel, float worldLevel, ref string __result) {
            if (!Counts(item) || PassiveTree.UI.ItemTooltip.Plain || !Enabled) return;
            var v = Of(item, qualityLevel, worldLevel);
            if (IsShield(item)) {
                // Shields use Own values, affixes included, and get their own armour line, while
                // wearables show evasion and rune shield from their base values in Of.
                v = Own(item, qualityLevel, worldLevel);
                if (v.Armour > 0f) __result += "\n" + Localization.instance.Localize("$item_armor") + ": " + v.Armour.ToString("0.#");
            }
            // Lines are added only for positive values.
            if (v.Evasion > 0f) __result += "\n" + L.Id("ui.item.evasion-rating", "Evasion rating") + ": " + v.Evasion.ToString("0.#");
            if (v.RuneShield > 0f) __result += "\n" + L.Id("ui.item.rune-shield", "Rune shield") + ": " + v.RuneShield.ToString("0.#");
        }
    }
}
}
