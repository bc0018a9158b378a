/*
 * Decides which defence base each helmet, chest, leg and shoulder item and each shield uses:
 * armour, evasion rating, rune shield or a mix. It then turns the game's armour value into those
 * defences. Kind resolves the base, Of splits the raw armour, Own adds the item's local modifiers,
 * and Local applies passive-tree stats and the armour/rune-shield conversion. Refresh caches
 * per-slot and total values for one player per frame. Harmony patches replace GetArmor's result
 * only while GetBodyArmor or the tooltip runs, which conversionDepth tracks; rawDepth lets this
 * class read unconverted armour.
 */
using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
namespace PassiveTree
{
    // Equipment defence bases. Item custom data takes priority, followed by shield kind, ordered prefab rules, metadata, and same-family chest siblings.
    public static class EquipmentDefences
    {
        /// <summary>
        /// Custom-data key whose value, if it parses as a DefenceBase name ignoring case, fixes an
        /// item's base ahead of every other rule.
        /// </summary>
        public const string ProfileKey = "pov.defence.base";
        static ConfigEntry<bool> enabled;
        static ConfigEntry<string> overrides;
        /// <summary>
        /// Rule list used as the default of the rules setting and whenever that setting is unbound.
        /// Each entry is pattern=base, and the first matching entry wins.
        /// </summary>
        const string Defaults = "ArmorMage*=RuneShield;HelmetMage*=RuneShield;ArmorRags*=Evasion;ArmorLeather*=Evasion;HelmetLeather=Evasion;ArmorTroll*=Evasion;HelmetTrollLeather=Evasion;ArmorFenring*=Evasion;HelmetFenring=Evasion;ArmorRoot*=ArmourEvasion;HelmetRoot=ArmourEvasion";
        public static void Bind(ConfigFile config)
        {
            enabled = RuntimeSettings.Bind(config, "2. Balance", "Equipment defence bases", true,
                new ConfigDescription("Convert wearable armour bases into armour, evasion rating or rune shield. Applies to vanilla and modded items without changing their prefabs."));
            overrides = RuntimeSettings.Bind(config, "2. Balance", "Equipment defence base rules", Defaults,
                new ConfigDescription("Semicolon-separated prefab patterns=Armour/Evasion/RuneShield/ArmourEvasion/ArmourRuneShield/EvasionRuneShield. * matches any suffix. Item custom data pov.defence.base takes priority; otherwise metadata and set siblings determine the base."));
        }
        /// <summary>
        /// Counts as on until Bind has run, so lookups made before configuration still convert.
        /// </summary>
        public static bool Enabled => enabled == null || enabled.Value;
        /// <summary>
        /// Above zero while this class reads raw armour, so the GetArmor postfix passes the game's
        /// value through.
        /// </summary>
        [ThreadStatic] static int rawDepth;
        /// <summary>
        /// Above zero inside GetBodyArmor or GetTooltip; only then does the GetArmor postfix
        /// convert.
        /// </summary>
        [ThreadStatic] static int conversionDepth;
        /// <summary>
        /// Helmet, chest, legs and shoulder count as worn armour; shields are not included here.
        /// </summary>
        public static bool Wear(ItemDrop.ItemData i)
            => i != null && (i.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Helmet ||
               i.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Chest ||
               i.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Legs ||
               i.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shoulder);
        /// <summary>
        /// A negative world level means the item's own m_worldLevel. The try/finally restores
        /// rawDepth even if GetArmor throws.
        /// </summary>
        public static float OriginalArmour(ItemDrop.ItemData item, int quality, float world = -1f)
        {
            if (item == null) return 0f;
            rawDepth++;
            try { return DefenceMath.Safe(item.GetArmor(quality, world < 0f ? item.m_worldLevel : world)); }
            finally { rawDepth--; }
        }
        /// <summary>
        /// Prefers the drop prefab's name, which the rule patterns are matched against, then the
        /// shared name, then an empty string.
        /// </summary>
        static string Name(ItemDrop.ItemData i)
            => i?.m_dropPrefab ? Utils.GetPrefabName(i.m_dropPrefab) : i?.m_shared?.m_name ?? "";
        /// <summary>
        /// A trailing * turns the pattern into a case-insensitive prefix, so ArmorMage* matches
        /// ArmorMageChest; without it the whole name must match, ignoring case.
        /// </summary>
        static bool Match(string name, string pattern)
        {
            if (pattern.EndsWith("*", StringComparison.Ordinal))
                return name.StartsWith(pattern.Substring(0, pattern.Length - 1), StringComparison.OrdinalIgnoreCase);
            return string.Equals(name, pattern, StringComparison.OrdinalIgnoreCase);
        }
        /// <summary>
        /// A set name groups pieces directly. Otherwise the leading prefix and trailing slot word
        /// are stripped, so ArmorBronzeChest and HelmetBronze both give Bronze.
        /// </summary>
        static string Family(ItemDrop.ItemData i)
        {
            if (!string.IsNullOrEmpty(i.m_shared.m_setName)) return "set:" + i.m_shared.m_setName;
            string n = Regex.Replace(Name(i), "^(Armor|Helmet|Hood)", "", RegexOptions.IgnoreCase);
            return Regex.Replace(n, "(Chest|Legs|Pants|Helmet|Hood|Cuirass|Greaves|Tunic)$", "", RegexOptions.IgnoreCase);
        }
        /// <summary>
        /// An item counts as magic if its equip or set effect raises eitr regeneration above 1, or
        /// if SharedData has an m_eitrRegenModifier field above zero. That field is looked up by
        /// reflection, so the check also works where the field does not exist.
        /// </summary>
        static bool Magic(ItemDrop.ItemData i)
        {
            foreach (var e in new StatusEffect[] { i.m_shared.m_equipStatusEffect, i.m_shared.m_setStatusEffect })
                if (e is SE_Stats se && se.m_eitrRegenMultiplier > 1f) return true;
            var f = typeof(ItemDrop.ItemData.SharedData).GetField("m_eitrRegenModifier");
            return f != null && f.GetValue(i.m_shared) is float e2 && e2 > 0f;
        }
        static DefenceBase Metadata(ItemDrop.ItemData i)
        {
            // A movement modifier of -0.04 or lower marks the item heavy. For example, -0.05 gives
            // Armour, or ArmourRuneShield when the item is also magic; lighter items give Evasion
            // or RuneShield.
            bool troll = i.m_shared.m_movementModifier <= -0.04f;
            if (Magic(i)) return troll ? DefenceBase.ArmourRuneShield : DefenceBase.RuneShield;
            return troll ? DefenceBase.Armour : DefenceBase.Evasion;
        }
        public static bool IsShield(ItemDrop.ItemData i) => i?.m_shared != null && i.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield;
        public static ShieldKind ShieldKindOf(ItemDrop.ItemData item) => ShieldKindOf(item.m_shared, item.m_dropPrefab != null ? item.m_dropPrefab.name : "");
        public static ShieldKind ShieldKindOf(ItemDrop.ItemData.SharedData s, string id)
        {
            id = id ?? "";
            // Tower is tested first, so a timed block bonus of 1 or less, or Tower in the name,
            // wins over Buckler. A bonus of 2 or more, or Buckler in the name, gives Buckler; 1.5
            // with neither word gives Round.
            if (s.m_timedBlockBonus <= 1f || id.IndexOf("Tower", StringComparison.OrdinalIgnoreCase) >= 0) return ShieldKind.Tower;
            if (s.m_timedBlockBonus >= 2f || id.IndexOf("Buckler", StringComparison.OrdinalIgnoreCase) >= 0) return ShieldKind.Buckler;
            return ShieldKind.Round;
        }
        public static DefenceBase ShieldBase(ShieldKind kind)
        {
            switch (kind)
            {
                case ShieldKind.Buckler: return DefenceBase.Evasion;
                case ShieldKind.Tower: return DefenceBase.Armour;
            }
            return DefenceBase.ArmourEvasion;
        }
        public static bool HasBase(ItemDrop.ItemData item) => Wear(item) || IsShield(item);
        /// <summary>
        /// Records the rules string, item name and ObjectDB item count under which a result was
        /// computed; a change in any of them forces a recompute.
        /// </summary>
        sealed class Cached { public string Rules, Name; public int Count; public DefenceBase Kind; }
        /// <summary>
        /// Keyed by SharedData, so all items sharing one shared-data object share one entry, and an
        /// entry is dropped when its key is collected.
        /// </summary>
        static readonly ConditionalWeakTable<ItemDrop.ItemData.SharedData, Cached> cache = new ConditionalWeakTable<ItemDrop.ItemData.SharedData, Cached>();
        public static DefenceBase Kind(ItemDrop.ItemData item)
        {
            if (!Enabled || !HasBase(item)) return DefenceBase.Armour;
            // Custom-data and shield results return before the cache is consulted, so they are
            // never stored in it.
            if (item.m_customData != null && item.m_customData.TryGetValue(ProfileKey, out var raw) && Enum.TryParse(raw, true, out DefenceBase registered)) return registered;
            if (IsShield(item)) return ShieldBase(ShieldKindOf(item));
            string rules = overrides?.Value ?? Defaults;
            string name = Name(item);
            var db = ObjectDB.instance;
            // The item count is part of the cache key because the sibling search below depends on
            // which items ObjectDB holds.
            int count = db != null ? db.m_items.Count : 0;
            var cached = cache.GetOrCreateValue(item.m_shared);
            if (cached.Rules == rules && cached.Count == count && cached.Name == name) return cached.Kind;
            cached.Rules = rules;
            cached.Count = count;
            cached.Name = name;
            foreach (var rule in rules.Split(';'))
            {
                var pair = rule.Split('=');
                if (pair.Length == 2 && Match(name, pair[0].Trim()) && Enum.TryParse(pair[1].Trim(), true, out DefenceBase kind))
                    return cached.Kind = kind;
            }
            // Chests, legs and any magic piece with no matching rule use their own metadata, so
            // only non-magic helmets and shoulders reach the sibling search.
            if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Chest ||
                item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Legs || Magic(item))
                return cached.Kind = Metadata(item);
            string family = Family(item);
            // A helmet or shoulder takes the base of the first chest in ObjectDB with the same
            // family. A chest never reaches this search itself, so the recursive Kind call goes
            // only one level deep.
            if (db != null && !string.IsNullOrEmpty(family))
                foreach (var p in db.m_items)
                {
                    var other = p != null ? p.GetComponent<ItemDrop>()?.m_itemData : null;
                    if (other != null && other.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Chest && Family(other) == family)
                        return cached.Kind = Kind(other);
                }
            return cached.Kind = DefenceBase.Armour;
        }
        /// <summary>
        /// Splits the raw armour by base using the item's evasion coefficient and the tuned
        /// rune-shield coefficient and kept-armour share. No item or passive modifiers are applied
        /// at this stage.
        /// </summary>
        public static DefenceValues Of(ItemDrop.ItemData item, int quality, float world = -1f)
            => DefenceValues.Split(OriginalArmour(item, quality, world), Kind(item), PassiveTree.Loot.ItemBaseRolls.EvasionCoefficient(item), Tunables.Of("equipment.rune-shield.coefficient"), Tunables.Of("equipment.armour.kept"));
        /// <summary>
        /// The enum values double as indices into cachedSlots. A type not listed here becomes
        /// Quiver when Quivers.Is says so, otherwise None.
        /// </summary>
        public static EquipSlot SlotOf(ItemDrop.ItemData item) =>
            (item?.m_shared?.m_itemType ?? ItemDrop.ItemData.ItemType.None) switch
            {
                ItemDrop.ItemData.ItemType.Helmet => EquipSlot.Helmet,
                ItemDrop.ItemData.ItemType.Chest => EquipSlot.Body,
                ItemDrop.ItemData.ItemType.Legs => EquipSlot.Legs,
                ItemDrop.ItemData.ItemType.Shoulder => EquipSlot.Shoulder,
                ItemDrop.ItemData.ItemType.Shield => EquipSlot.Shield,
                ItemDrop.ItemData.ItemType.Utility => EquipSlot.Utility,
                _ => Quivers.Is(item) ? EquipSlot.Quiver : EquipSlot.None,
            };
        /// <summary>
        /// Builds the subject set that stats are filtered by: FromEquipped for any real slot, then
        /// the item-type subjects, then the equipment-slot subjects. Helmet and body count as upper
        /// armour and legs do not; shoulders count only as armour items.
        /// </summary>
        public static Subjects ChipsOf(EquipSlot slot)
        {
            Subjects s = default;
            if (slot != EquipSlot.None) s.Add(Subject.FromEquipped);
            switch (slot)
            {
                case EquipSlot.Helmet: s.Add(Subject.ItemHelmet); s.Add(Subject.ItemArmour); break;
                case EquipSlot.Body: s.Add(Subject.ItemBody); s.Add(Subject.ItemArmour); break;
                case EquipSlot.Legs: s.Add(Subject.ItemLegs); s.Add(Subject.ItemArmour); break;
                case EquipSlot.Shoulder: s.Add(Subject.ItemCape); s.Add(Subject.ItemArmour); break;
                case EquipSlot.Shield: s.Add(Subject.ItemShield); break;
                case EquipSlot.Utility: s.Add(Subject.ItemAccessory); break;
                case EquipSlot.Quiver: s.Add(Subject.ItemQuiver); break;
            }
            switch (slot)
            {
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
        public static DefenceValues Own(ItemDrop.ItemData item, int quality, float world = -1f)
        {
            var v = Of(item, quality, world);
            v.Armour = OwnValue(item, v.Armour, Stat.ArmorPct);
            v.Evasion = OwnValue(item, v.Evasion, Stat.EvasionRatingPct);
            v.RuneShield = OwnValue(item, v.RuneShield, Stat.ShieldPct);
            return v;
        }
        /// <summary>
        /// The LocalForm values with true for the stat, plus both forms of its paired stat, add to
        /// the base. The false forms of the stat and of DefencesPct add up as one increase.
        /// Example: base 40, flat 10, increases 0.3 and 0.2 give 50 × 1.5 = 75.
        /// </summary>
        static float OwnValue(ItemDrop.ItemData item, float basis, Stat inc)
        {
            float flat = PassiveTree.Loot.GearEvaluator.LocalForm(item, inc, true);
            var pair = Attrs.PairFlat(inc);
            if (pair.HasValue) flat += PassiveTree.Loot.GearEvaluator.LocalForm(item, pair.Value, true) + PassiveTree.Loot.GearEvaluator.LocalForm(item, pair.Value, false);
            float inc2 = PassiveTree.Loot.GearEvaluator.LocalForm(item, inc, false) + PassiveTree.Loot.GearEvaluator.LocalForm(item, Stat.DefencesPct, false);
            return DefenceMath.Safe((basis + flat) * (1f + inc2));
        }
        public static DefenceValues Local(ItemDrop.ItemData item, StatSet stats)
        {
            var v = Own(item, item.m_quality);
            // Without stats, or for an item with no slot, only the item's own modifiers apply and
            // no conversion is made.
            if (stats == null) return v;
            var slot = SlotOf(item);
            if (slot == EquipSlot.None) return v;
            var chips = ChipsOf(slot).Slotted();
            v.Armour = DefenceMath.Safe(stats.Apply(Stat.ArmorPct, v.Armour, chips));
            v.Evasion = DefenceMath.Safe(stats.Apply(Stat.EvasionRatingPct, v.Evasion, chips));
            v.RuneShield = DefenceMath.Safe(stats.Apply(Stat.ShieldPct, v.RuneShield, chips));
            return Convert(v, stats, slot);
        }
        // Converts armour to rune shield or back; when both directions are open, nothing moves.
        public static DefenceValues Convert(DefenceValues v, StatSet stats, EquipSlot slot)
        {
            Subjects toRune = ChipsOf(slot); toRune.Add(Subject.FromItemArmour); toRune.Add(Subject.ToItemRuneShield);
            Subjects toArmour = ChipsOf(slot); toArmour.Add(Subject.FromItemRuneShield); toArmour.Add(Subject.ToItemArmour);
            // Both fractions are clamped to 0..1, so at most all of one defence moves.
            float toRT = Mathf.Clamp01(stats.Get(Stat.EquipmentDefenceConversionPct, toRune.Slotted()));
            float toAT = Mathf.Clamp01(stats.Get(Stat.EquipmentDefenceConversionPct, toArmour.Slotted()));
            if (toRT > 0f && toAT > 0f) return v;
            // The floor keeps the reverse division finite. Example with coefficient 0.5: armour
            // 100 at fraction 0.3 becomes armour 70 and adds 15 rune shield; rune shield 20 at
            // fraction 0.5 adds 20 armour.
            float coefficient = Mathf.Max(0.0001f, Tunables.Of("equipment.rune-shield.coefficient"));
            if (toRT > 0f)
            {
                float moved = v.Armour * toRT; v.Armour -= moved; v.RuneShield += moved * coefficient;
            }
            else if (toAT > 0f)
            {
                float moved = v.RuneShield * toAT; v.RuneShield -= moved; v.Armour += moved / coefficient;
            }
            return v;
        }
        /// <summary>
        /// Per-frame cache shared by Total and Slot; Refresh fills it, and Invalidate forces the
        /// next call to rebuild it.
        /// </summary>
        static Player cachedFor;
        static StatSet cachedStats;
        static DefenceValues cachedTotal;
        static void Refresh(Player player)
        {
            var stats = Progress.Current?.Stats;
            int version = stats?.Version ?? -1;
            // The cache is reused only within one frame, for the same player, the same stat-set
            // object and the same stat version.
            if (cachedFrame == Time.frameCount && cachedFor == player && ReferenceEquals(cachedStats, stats) && cachedVersion == version) return;
            cachedFrame = Time.frameCount;
            cachedFor = player;
            cachedStats = stats;
            cachedVersion = version;
            // All slots and the total are cleared before rebuilding, so unequipped items leave no
            // stale values.
            for (int i = 0; i < cachedSlots.Length; i++) cachedSlots[i] = default(DefenceValues);
            cachedTotal = default(DefenceValues);
            if (player == null || !Enabled) return;
            foreach (var item in player.GetInventory().GetEquippedItems())
            {
                if (!Wear(item)) continue;
                // Passive-tree stats apply only to the local player; other players get their
                // items' own values. Shields are skipped by Wear.
                var v = Local(item, player == Player.m_localPlayer ? stats : null);
                cachedSlots[(int)SlotOf(item)].Add(v);
                cachedTotal.Add(v);
            }
        }
        public static DefenceValues Total(Player player)
        {
            Refresh(player);
            return cachedTotal;
        }
        public static DefenceValues Slot(Player player, EquipSlot slot)
        {
            Refresh(player);
            // Guards the array bound of 8; None and out-of-range slots read as empty values.
            if (slot <= EquipSlot.None || (int)slot >= 8) return default(DefenceValues);
            return cachedSlots[(int)slot];
        }
        /// <summary>
        /// A frame of -1 never equals Time.frameCount, so the next Total or Slot call rebuilds.
        /// </summary>
        public static void Invalidate() { cachedFrame = -1; }
        static float LocalArmour(ItemDrop.ItemData item)
        {
            // Holds rawDepth for the whole computation, so every GetArmor call inside it returns
            // the unconverted value instead of being converted again.
            rawDepth++;
            try { return Local(item, Progress.Current?.Stats).Armour; }
            finally { rawDepth--; }
        }
        static int cachedFrame = -1, cachedVersion = -1;
        static readonly DefenceValues[] cachedSlots = new DefenceValues[8];
        [HarmonyPatch(typeof(Player), nameof(Player.GetBodyArmor))]
        static class PlayerArmourContext
        {
            /// <summary>
            /// The Finalizer restores the saved depth even when GetBodyArmor throws, so the counter
            /// cannot stay raised.
            /// </summary>
            static void Prefix(out int __state)
            { __state = conversionDepth; conversionDepth++; }
            static void Finalizer(int __state) => conversionDepth = __state;
        }
        [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetArmor), new[] { typeof(int), typeof(float) })]
        static class ItemArmour
        {
            // Runs after other postfixes, so their changes are part of the value being split.
            [HarmonyPriority(Priority.Last)]
            static void Postfix(ItemDrop.ItemData __instance, ref float __result)
            {
                // Raw reads, calls outside GetBodyArmor or the tooltip, and non-armour items pass
                // the game's value through.
                if (rawDepth > 0 || conversionDepth <= 0 || !Enabled || !Wear(__instance)) return;
                var p = Player.m_localPlayer;
                // An item worn by the local player reports its fully modified and converted
                // armour, replacing the game's result.
                if (p != null && p.IsItemEquiped(__instance)) { __result = LocalArmour(__instance); return; }
                // Any other item keeps only the armour part of the split of the game's value.
                __result = DefenceValues.Split(__result, Kind(__instance), PassiveTree.Loot.ItemBaseRolls.EvasionCoefficient(__instance), Tunables.Of("equipment.rune-shield.coefficient"), Tunables.Of("equipment.armour.kept")).Armour;
            }
        }
        [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetTooltip),
            new[] { typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool) })]
        static class NativeTooltip
        {
            // Uses the same depth bookkeeping as GetBodyArmor, so armour read while the tooltip is
            // built is the converted value.
            static void Prefix(out int __state) { __state = conversionDepth; conversionDepth++; }
            static void Finalizer(int __state) => conversionDepth = __state;
            static void Postfix(ItemDrop.ItemData item, int qualityLevel, float worldLevel, ref string __result)
            {
                if (!Wear(item) || UI.ItemTooltip.Plain || !Enabled) return;
                // Tooltip lines use the base split only, without item modifiers or passives.
                // Values of zero or less add no line, and 12.34 prints as 12.3.
                var v = Of(item, qualityLevel, worldLevel);
                if (v.Evasion > 0f) __result += "\n" + L.Id("ui.item.evasion-rating", "Evasion rating") + ": " + v.Evasion.ToString("0.#");
                if (v.RuneShield > 0f) __result += "\n" + L.Id("ui.item.rune-shield", "Rune shield") + ": " + v.RuneShield.ToString("0.#");
            }
        }
    }
}
