/*
 * Keeps a registry of stat rows per base prefab, rolls each row inside its min–max band, stores
 * the rolls in the item's custom data, and turns them into displayed values and granted mods. A
 * lookup runs KeyOf to get the prefab name, then TryRows to get registered rows or rows copied
 * from the closest registered base, then Span, the stored rolls from Read, and Effective scaling
 * by stage and slot. Of rolls and saves missing values when it reads them, Roll fills gaps from a
 * supplied random source, Reroll overwrites them, and StoredMods only reads. Every registration
 * change and SetAutomatic clears the cache of copied rows, so it is rebuilt on the next lookup.
 */
using System;
using System.Collections.Generic;
using PassiveTree.Loot;

namespace PassiveTree
{
    // ── Implicits ────────────────────────────────────────────────────────────
    // The stat line every base item carries, granted whenever worn in a slot,
    // and rolled inside the base's own band rather than fixed there.
    //
    // The rolled values live on the item as instance data under `Key`, and a
    // base names its own stat by registering a row for itself.
    public static class Implicits
    {
        /// <summary>
        /// Only the grip bits of a weapon's groups are compared when matching an unregistered
        /// weapon to a donor, so other group bits never count as a mismatch.
        /// </summary>
        private const WeaponGroup GripMask =
            WeaponGroup.OneHanded | WeaponGroup.TwoHanded | WeaponGroup.Paired;

        // Rows derived for equipment nobody registered, cached until the item
        // database or the custom kinds change.
        private static ObjectDB automaticDb;
        /// <summary>
        /// These two fields hold the item count and the CustomKinds.Generation from when the cache
        /// was last valid. TryRows empties automaticRows when either differs or when
        /// ObjectDB.instance is a different object.
        /// </summary>
        private static int automaticItemCount;
        private static int automaticKinds;

        // Custom-data key of the rolled values, stored as `id:value` pairs.
        public const string Key = "pt.implicit";

        // How many items have had their stored rolls dropped by Settle.
        internal static int Settled;

        // Items carrying this key show no implicits while QaMuteOn is set.
        public const string QaMuteKey = "pt.qa.noimplicit";
        /// <summary>
        /// Muted checks this switch first; while it is off, the mute key on items is ignored and
        /// implicits show as normal.
        /// </summary>
        internal static bool QaMuteOn;

        // Prefabs whose rows were deliberately removed from the automatic
        // registration.
        private static readonly System.Collections.Generic.HashSet<string> automaticDisabled =
            new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal);
        /// <summary>
        /// Per prefab, holds either the copied rows or null when the search found no donor. A
        /// failed search is therefore cached too, and it is not repeated until the cache is
        /// cleared.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<string,
            System.Collections.Generic.List<(Def Def, int Min, int Max)>>
            automaticRows =
            new System.Collections.Generic.Dictionary<string,
                System.Collections.Generic.List<(Def, int, int)>>(System.StringComparer.Ordinal);

        /// <summary>
        /// Ids are the keys under which rolls are saved in custom data. Renaming an Id leaves
        /// values stored under the old id unread, and a new value is rolled.
        /// </summary>
        public static readonly Def Food = new Def {Id = "food", Text = "+{0} food slots"};
        public static readonly Def Potion = new Def {Id = "potion", Text = "+{0} potion slots"};
        /// <summary>
        /// Shown is set, so the value is read live from the item's equip effect through
        /// EquipCarryWeight. It is never rolled or stored, and CanCopy keeps it off unregistered
        /// bases.
        /// </summary>
        public static readonly Def CarryWeight = new Def
        {
            Id = "carry",
            Text = "+{0} carry weight",
            Shown = EquipCarryWeight
        };

        /// <summary>
        /// Registered rows per prefab name, compared ordinally. Each list holds at most one row per
        /// Def.Id, because Register removes the old row first. Min and Max are the band before Span
        /// and Effective adjust it.
        /// </summary>
        private static readonly Dictionary<string, List<(Def Def, int Min, int Max)>> bases =
            new Dictionary<string, List<(Def Def, int Min, int Max)>>(StringComparer.Ordinal);

        // Eight damage stages, indexed by the item's implicit stage.
        private static readonly float[] damageScale =
            {1f, 1.32f, 1.65f, 2.13f, 2.68f, 3.19f, 3.84f, 4.55f};

        /// <summary>
        /// KeyOf's memo from shared item data to prefab name. Only successful lookups are stored,
        /// so a miss is searched again on every call.
        /// </summary>
        private static readonly Dictionary<ItemDrop.ItemData.SharedData, string> bySharedData =
            new Dictionary<ItemDrop.ItemData.SharedData, string>();

        /// <summary>
        /// Weak set of item data marked by MarkPreview. Only the presence of an entry is read, and
        /// entries do not keep items alive.
        /// </summary>
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<ItemDrop.ItemData, object> previews =
            new System.Runtime.CompilerServices.ConditionalWeakTable<ItemDrop.ItemData, object>();

        /// <summary>
        /// Turns copied rows on or off for one prefab. Registered rows are unaffected, since
        /// TryRows checks bases before the disabled set. The cache is cleared either way, so an
        /// earlier cached result is recomputed.
        /// </summary>
        internal static void SetAutomatic(string prefab, bool enabled)
        {
            if (enabled)
            {
                automaticDisabled.Remove(prefab);
            }
            else
            {
                automaticDisabled.Add(prefab);
            }
            automaticRows.Clear();
        }

        /// <summary>
        /// True for weapons and for items that EquipmentDefences reports a base for. A null item or
        /// null shared data gives false.
        /// </summary>
        private static bool EquipmentCandidate(ItemDrop.ItemData item)
        {
            return item?.m_shared != null && (item.IsWeapon() || EquipmentDefences.HasBase(item));
        }

        /// <summary>
        /// Registered rows win outright. Otherwise the item must be a weapon or defence, not listed
        /// by IsNotWeapon, not disabled, and accepted by IsAddonItem; then FindAutomaticRows runs
        /// once and its result, null included, is cached. A false return means no rows apply, and
        /// rows may be null.
        /// </summary>
        private static bool TryRows(ItemDrop.ItemData item, string key,
            out List<(Def Def, int Min, int Max)> rows)
        {
            if (bases.TryGetValue(key, out rows))
            {
                return true;
            }
            ObjectDB db = ObjectDB.instance;
            if (db == null || !EquipmentCandidate(item)
                || WeaponAffixes.IsNotWeapon(key) || automaticDisabled.Contains(key))
            {
                return false;
            }
            // A new ObjectDB, a changed item count or a new custom-kind generation drops every
            // cached entry, since the possible donors and their families may have changed.
            if (!ReferenceEquals(automaticDb, db) || automaticItemCount != db.m_items.Count
                || automaticKinds != CustomKinds.Generation)
            {
                automaticDb = db;
                automaticItemCount = db.m_items.Count;
                automaticKinds = CustomKinds.Generation;
                automaticRows.Clear();
            }
            // A cached null means the search already failed, so the key is not searched again.
            if (automaticRows.TryGetValue(key, out rows))
            {
                return rows != null;
            }
            // The item's own prefab link is preferred; the database is asked by name only when
            // that link is missing.
            UnityEngine.GameObject prefab = item.m_dropPrefab != null
                ? item.m_dropPrefab : db.GetItemPrefab(key);
            // Only items that IsAddonItem accepts get copied rows; any other unregistered item
            // gets none.
            if (!PassiveTree.Gems.ImportedWeaponSkills.IsAddonItem(prefab))
            {
                return false;
            }
            rows = FindAutomaticRows(db, prefab);
            automaticRows[key] = rows;
            return rows != null;
        }

        // The prefab's own item data, or a copy pointing back at the prefab
        // when the data names a different one.
        private static ItemDrop.ItemData BaseItem(UnityEngine.GameObject prefab)
        {
            ItemDrop.ItemData data = prefab?.GetComponent<ItemDrop>()?.m_itemData;
            if (data?.m_shared == null || data.m_dropPrefab == prefab)
            {
                return data;
            }
            // Cloning leaves the prefab's own item data untouched, while the copy's m_dropPrefab
            // makes later lookups on it resolve to this prefab.
            data = data.Clone();
            data.m_dropPrefab = prefab;
            return data;
        }

        // Prefer the closest family shape: same slot and kind of defence, or
        // same weapon kind and grip, then the nearest craft level. Weapons with
        // no match fall back to the spell row, a bow or a club; null leaves
        // the item without rows.
        private static List<(Def Def, int Min, int Max)> FindAutomaticRows(ObjectDB db,
            UnityEngine.GameObject prefab)
        {
            ItemDrop.ItemData item = BaseItem(prefab);
            if (!EquipmentCandidate(item))
            {
                return null;
            }
            // Defence items are matched by slot and defence kind; everything else is profiled as a
            // weapon.
            bool defence = EquipmentDefences.HasBase(item);
            EquipSlot slot = EquipmentDefences.SlotOf(item);
            DefenceBase defenceKind = defence ? EquipmentDefences.Kind(item) : default(DefenceBase);
            WeaponProfile profile = !defence
                ? WeaponAffixes.For(item, false, false, null)
                : default(WeaponProfile);

            // The weapon kind comes from the custom profile's BonusesFrom or else the profile's
            // Kind, then from SkillsFrom. If it is still default and the profile's combat category
            // equals the one CombatCategories gives for the item's skill, the kind is taken from
            // that skill.
            WeaponKind kind = profile.Custom?.BonusesFrom ?? profile.Kind;
            if (kind == default(WeaponKind))
            {
                kind = profile.Custom?.SkillsFrom ?? default(WeaponKind);
            }
            Skills.SkillType skill = item.m_shared.m_skillType;
            if (kind == default(WeaponKind) && profile.Combat == CombatCategories.For(skill, false))
            {
                kind = WeaponAffixes.KindForSkill(skill);
            }
            // Craft level only breaks ties by distance, after the family mismatch has been
            // compared.
            int level = PassiveTree.Loot.CraftLevel.OfPrefab(prefab.name);

            // The lowest mismatch wins, then the smallest craft-level distance, then the ordinal
            // name, so the pick does not depend on dictionary order. Example: two donors with
            // mismatch 0 at levels 3 and 5, for an item at level 4, both have distance 1, so the
            // one whose name sorts first wins.
            string best = null;
            int bestMismatch = int.MaxValue;
            int bestDistance = int.MaxValue;
            foreach (KeyValuePair<string, List<(Def Def, int Min, int Max)>> pair in bases)
            {
                UnityEngine.GameObject other = db.GetItemPrefab(pair.Key);
                // A donor must exist in the database, must not be an addon item, must carry no
                // unique, and must have at least one row that CanCopy accepts.
                if (other == null || PassiveTree.Gems.ImportedWeaponSkills.IsAddonItem(other)
                    || LootAffixes.HasUnique(pair.Key) || !pair.Value.Exists(CanCopy))
                {
                    continue;
                }
                ItemDrop.ItemData candidate = BaseItem(other);
                if (candidate?.m_shared == null
                    || candidate.m_shared.m_itemType == ItemDrop.ItemData.ItemType.None)
                {
                    continue;
                }
                int mismatch;
                // A different slot never matches. Within the slot, shields compare shield kind and
                // other pieces compare defence kind, and a difference costs one mismatch.
                if (defence)
                {
                    if (EquipmentDefences.SlotOf(candidate) != slot)
                    {
                        continue;
                    }
                    bool differs = slot == EquipSlot.Shield
                        ? EquipmentDefences.ShieldKindOf(candidate) != EquipmentDefences.ShieldKindOf(item)
                        : EquipmentDefences.Kind(candidate) != defenceKind;
                    mismatch = differs ? 1 : 0;
                }
                else
                {
                    // A weapon needs a known kind and a candidate of exactly that kind; only the
                    // grip decides the mismatch.
                    if (kind == default(WeaponKind) || !candidate.IsWeapon())
                    {
                        continue;
                    }
                    WeaponProfile candidateProfile = WeaponAffixes.For(candidate, false, false, null);
                    if (candidateProfile.Kind != kind)
                    {
                        continue;
                    }
                    mismatch = (profile.Groups & GripMask) == (candidateProfile.Groups & GripMask) ? 0 : 1;
                }
                int distance = Math.Abs(PassiveTree.Loot.CraftLevel.OfPrefab(pair.Key) - level);
                if (mismatch < bestMismatch
                    || mismatch == bestMismatch && (distance < bestDistance
                        || distance == bestDistance && string.CompareOrdinal(pair.Key, best) < 0))
                {
                    best = pair.Key;
                    bestMismatch = mismatch;
                    bestDistance = distance;
                }
            }
            if (best != null)
            {
                // Only copyable rows of the winner are returned. FindAll builds a new list, so the
                // cache never shares a list with the registry.
                return bases[best].FindAll(CanCopy);
            }
            // A defence item with no donor in the same slot stays without rows.
            if (defence)
            {
                return null;
            }

            // Fallbacks for weapons: the spell category, or a primary attack that costs Eitr, gets
            // one spell-damage row of 8 to 14. A ranged category or a projectile primary copies
            // BowFineWood, and everything else copies Club. A donor with no registration gives
            // null.
            Attack primary = AltAttacks.OwnPrimary(item.m_shared);
            if (profile.Combat == CombatCategory.Spell || primary != null && primary.m_attackEitr > 0f)
            {
                return new List<(Def Def, int Min, int Max)> {(StaffImplicits.SpellDamage, 8, 14)};
            }
            bool shoots = primary != null
                && (primary.m_attackType == Attack.AttackType.Projectile
                    || primary.m_attackType == Attack.AttackType.TriggerProjectile);
            string donor = profile.Combat == CombatCategory.Ranged || shoots ? "BowFineWood" : "Club";
            if (!bases.TryGetValue(donor, out List<(Def Def, int Min, int Max)> donorRows))
            {
                return null;
            }
            return donorRows.FindAll(CanCopy);
        }

        /// <summary>
        /// Shown rows and the staff-shotgun row are never copied onto another base.
        /// </summary>
        private static bool CanCopy((Def Def, int Min, int Max) row)
        {
            return row.Def.Shown == null && row.Def.Id != "staff-shotgun";
        }

        /// <summary>
        /// Reads the carry bonus of the item's equip effect when that effect is an SE_Stats,
        /// rounded to a whole number, so 49.6 shows as 50. Otherwise it gives 0, which Of and Rows
        /// drop.
        /// </summary>
        public static int EquipCarryWeight(ItemDrop.ItemData item)
        {
            return item?.m_shared?.m_equipStatusEffect is SE_Stats en
                ? UnityEngine.Mathf.RoundToInt(en.m_addMaxCarryWeight)
                : 0;
        }

        // ---- custom registration ----------------------------------------

        public static void RegisterShown(string prefab, Def def)
        {
            // The band 0–0 has no effect, because Shown rows are never rolled; their value always
            // comes from the Shown delegate.
            Register(prefab, def, 0, 0);
        }

        // Copies every row of `donor` onto `prefab`.
        public static void Inherit(string prefab, string donor)
        {
            // Every entry point touches these five types, in this order, before it reads bases; a
            // new entry point should do the same.
            Belts.Touch();
            Rings.Touch();
            JewelImplicits.Touch();
            StaffImplicits.Touch();
            BaseImplicits.Touch();
            // A null or unregistered donor does nothing. Rows are copied one by one through
            // Register, so a row already on the prefab with the same id is replaced, and each copy
            // clears the automatic cache.
            if (donor == null || !bases.TryGetValue(donor, out List<(Def Def, int Min, int Max)> rows))
            {
                return;
            }
            foreach ((Def def, int min, int max) in rows)
            {
                Register(prefab, def, min, max);
            }
        }

        // Declare that a base carries `def`, replacing any row of the same id.
        public static void Register(string prefab, Def def, int min, int max)
        {
            // The prefab's list is created on first use. Registering an id again replaces the old
            // row and moves it to the end, which also changes the order in which Of returns rows.
            // Clearing automaticRows forces copies to be recomputed, since a new registration may
            // be a better donor.
            if (!bases.TryGetValue(prefab, out List<(Def Def, int Min, int Max)> rows))
            {
                bases[prefab] = rows = new List<(Def Def, int Min, int Max)>();
            }
            rows.RemoveAll(x => x.Def.Id == def.Id);
            rows.Add((def, min, max));
            automaticRows.Clear();
        }

        // ---- rolling --------------------------------------------------

        public static (int Min, int Max) Span(ItemDrop.ItemData item, int min, int max)
        {
            // Stackable items take the midpoint, so every stack reads the same.
            if (max <= min || !StackRules.Stackable(item))
            {
                return (min, max);
            }
            // The midpoint rounds up: min 3 and max 8 give (3+8+1)/2 = 6 for both ends, so the
            // value is fixed. A band with max <= min is returned unchanged.
            int stacked = (min + max + 1) / 2;
            return (stacked, stacked);
        }

        // ---- power scales with the item's stage ----------

        internal static int Effective(Def def, int raw, int stage, float slot = 1f)
        {
            // Shown rows and rows that grant no mod are returned raw. Spell-curve rows use the
            // damageScale table, and rows whose ids start with base-, ring- or jewel- grow 12% per
            // stage. Any other id is returned raw, whatever the stage or slot.
            if (def.Shown != null || def.Grants == null && def.GrantsMany == null)
            {
                return raw;
            }
            // The stage is clamped to 0..7, so a negative stage acts as 0 and a higher one as the
            // last entry.
            int index = UnityEngine.Mathf.Min(UnityEngine.Mathf.Max(stage, 0), damageScale.Length - 1);
            float scale;
            if (SpellCurve(def))
            {
                scale = damageScale[index];
            }
            else if (def.Id.StartsWith("base-", StringComparison.Ordinal)
                || def.Id.StartsWith("ring-", StringComparison.Ordinal)
                || def.Id.StartsWith("jewel-", StringComparison.Ordinal))
            {
                // Example: stage 3 gives 1 + 0.12 × 3 = 1.36.
                scale = 1f + 0.12f * index;
            }
            else
            {
                return raw;
            }
            // Example: a base- row with raw 5 at stage 2 and slot 1.5 gives RoundToInt(5 × 1.24 ×
            // 1.5) = RoundToInt(9.3) = 9.
            int scaled = UnityEngine.Mathf.RoundToInt(raw * scale * slot);
            // Example: raw 1 with slot 0.3 rounds to 0, so Sign returns 1 instead; raw -1 gives
            // -1.
            if (scaled != 0 || raw == 0)
            {
                return scaled;
            }
            // A non-zero roll never scales away to nothing.
            return Math.Sign(raw);
        }

        /// <summary>
        /// Only base- rows are weighted, by the multiplier LootRoller gives for the item's tags. A
        /// null item or any other row uses 1.
        /// </summary>
        private static float Slot(ItemDrop.ItemData item, Def def)
        {
            if (item == null || !def.Id.StartsWith("base-", StringComparison.Ordinal))
            {
                return 1f;
            }
            return PassiveTree.Loot.LootRoller.SlotMult(PassiveTree.Loot.ItemTags.Of(item));
        }

        /// <summary>
        /// Items without a prefab link, or that are neither current by Identify nor templates,
        /// count as stage 0 and get no stage scaling.
        /// </summary>
        private static int Stage(ItemDrop.ItemData item)
        {
            if (item?.m_dropPrefab != null && Modern(item))
            {
                return PassiveTree.Loot.ItemAscension.ImplicitStage(item);
            }
            return 0;
        }

        private static bool Modern(ItemDrop.ItemData item)
        {
            return !Identify.Unidentified(item) || IsTemplate(item);
        }

        private static bool SpellCurve(Def def)
        {
            return def.DamageCurve || CasterDamage(def);
        }

        private static bool CasterDamage(Def def)
        {
            return def.Id.StartsWith("caster-", StringComparison.Ordinal)
                && def.Id.EndsWith("spell-damage", StringComparison.Ordinal);
        }

        /// <summary>
        /// CurrentOnly rows and caster spell-damage rows apply only to items that are current or
        /// templates; every other row always applies.
        /// </summary>
        private static bool Available(ItemDrop.ItemData item, Def def)
        {
            return !def.CurrentOnly && !CasterDamage(def) || Modern(item);
        }

        // Stackable items take fixed values, so their stored rolls are dropped.
        public static bool Settle(ItemDrop.ItemData item)
        {
            // Only stackable items with a prefab link and stored rolls are affected. Templates,
            // items that ItemCorruption.Overwrites reports, and prefabs without rows keep their
            // data. Settled grows only when a key is actually removed.
            if (!StackRules.Stackable(item) || item.m_dropPrefab == null
                || item.m_customData == null || !item.m_customData.ContainsKey(Key))
            {
                return false;
            }
            if (IsTemplate(item))
            {
                return false;
            }
            Belts.Touch();
            Rings.Touch();
            JewelImplicits.Touch();
            StaffImplicits.Touch();
            BaseImplicits.Touch();
            if (ItemCorruption.Overwrites(item)
                || !TryRows(item, item.m_dropPrefab.name, out List<(Def Def, int Min, int Max)> _))
            {
                return false;
            }
            // Removing the key is enough: for stackables, Of and StoredMods fall back to the fixed
            // Span value when nothing is stored.
            item.m_customData.Remove(Key);
            Settled++;
            return true;
        }

        /// <summary>
        /// True when the item resolves to rows and at least one of them applies to it. Unlike Of,
        /// it never rolls and ignores muting and corruption.
        /// </summary>
        public static bool Has(ItemDrop.ItemData item)
        {
            Belts.Touch();
            Rings.Touch();
            JewelImplicits.Touch();
            StaffImplicits.Touch();
            BaseImplicits.Touch();
            string key = KeyOf(item);
            return key != null
                && TryRows(item, key, out List<(Def Def, int Min, int Max)> rows)
                && rows.Exists(x => Available(item, x.Def));
        }

        // The prefab name behind an item, also for loose item data whose
        // prefab link is missing; found by its shared data and remembered.
        private static string KeyOf(ItemDrop.ItemData item)
        {
            if (item == null)
            {
                return null;
            }
            if (item.m_dropPrefab != null)
            {
                return item.m_dropPrefab.name;
            }
            if (item.m_shared == null)
            {
                return null;
            }
            // Registered prefabs are searched first, then the whole item list, but only for
            // weapons and defences. A prefab matches when its shared data is the very same object
            // as the item's.
            if (bySharedData.TryGetValue(item.m_shared, out string cached))
            {
                return cached;
            }
            string found = null;
            ObjectDB db = ObjectDB.instance;
            if (db != null)
            {
                foreach (string name in bases.Keys)
                {
                    ItemDrop drop = db.GetItemPrefab(name)?.GetComponent<ItemDrop>();
                    if (drop != null && ReferenceEquals(drop.m_itemData.m_shared, item.m_shared))
                    {
                        found = name;
                        break;
                    }
                }
            }
            if (found == null && db != null && EquipmentCandidate(item))
            {
                foreach (UnityEngine.GameObject prefab in db.m_items)
                {
                    if (prefab == null)
                    {
                        continue;
                    }
                    if (ReferenceEquals(prefab.GetComponent<ItemDrop>()?.m_itemData?.m_shared, item.m_shared))
                    {
                        found = prefab.name;
                        break;
                    }
                }
            }
            if (found != null)
            {
                bySharedData[item.m_shared] = found;
            }
            return found;
        }

        /// <summary>
        /// Implicits are hidden only when the global switch and the item's key are both present;
        /// either one alone leaves them shown.
        /// </summary>
        private static bool Muted(ItemDrop.ItemData item)
        {
            return QaMuteOn && item?.m_customData != null && item.m_customData.ContainsKey(QaMuteKey);
        }

        // Every row of the item with its current value. A row with no stored
        // roll is rolled and saved here, unless the item is a template or
        // stackable.
        public static List<(Def Def, int Value)> Of(ItemDrop.ItemData item)
        {
            var result = new List<(Def Def, int Value)>();
            Belts.Touch();
            Rings.Touch();
            JewelImplicits.Touch();
            StaffImplicits.Touch();
            BaseImplicits.Touch();
            // Corruption that overwrites implicits and QA muting both give an empty list rather
            // than an error.
            if (ItemCorruption.Overwrites(item) || Muted(item))
            {
                return result;
            }
            string key = KeyOf(item);
            if (key == null || !TryRows(item, key, out List<(Def Def, int Min, int Max)> rows))
            {
                return result;
            }
            Dictionary<string, int> stored = Read(item);
            bool template = IsTemplate(item);
            int stage = Stage(item);
            bool changed = false;
            foreach ((Def def, int min, int max) in rows)
            {
                if (!Available(item, def))
                {
                    continue;
                }
                if (def.Shown != null)
                {
                    int shown = def.Shown(item);
                    if (shown != 0)
                    {
                        result.Add((def, shown));
                    }
                    continue;
                }
                (int low, int high) = Span(item, min, max);
                // When no roll is stored, templates and stackables show the low end without
                // saving, so previews never gain custom data. Other items roll evenly inside the
                // band; Random.Range excludes its upper bound, hence high + 1, so a band of 4–9
                // picks one of 4..9.
                if (!stored.TryGetValue(def.Id, out int value))
                {
                    if (template || StackRules.Stackable(item))
                    {
                        value = low;
                    }
                    else
                    {
                        value = low >= high ? low : UnityEngine.Random.Range(low, high + 1);
                        stored[def.Id] = value;
                        changed = true;
                    }
                }
                // Stored values are clamped to the current band before scaling, so a band narrowed
                // after rolling pulls old rolls inside it. Example: a stored 12 with a band of 4–9
                // reads as 9.
                result.Add((def, Effective(def, UnityEngine.Mathf.Clamp(value, low, high), stage, Slot(item, def))));
            }
            // Data is written once after the loop, and only if something was rolled, so reading an
            // item whose rolls are all present leaves its data unchanged.
            if (changed)
            {
                Write(item, stored);
            }
            return result;
        }

        /// <summary>
        /// Goes through Of, so asking for one value may roll and save the missing rows. Gives 0
        /// when the item lacks the row or Of leaves it out.
        /// </summary>
        public static int Value(ItemDrop.ItemData item, Def def)
        {
            foreach ((Def rowDef, int value) in Of(item))
            {
                if (rowDef.Id == def.Id)
                {
                    return value;
                }
            }
            return 0;
        }

        // The granted mods from stored rolls only; nothing is rolled here.
        public static List<Mod> StoredMods(ItemDrop.ItemData item)
        {
            var result = new List<Mod>();
            Belts.Touch();
            Rings.Touch();
            JewelImplicits.Touch();
            StaffImplicits.Touch();
            BaseImplicits.Touch();
            if (ItemCorruption.Overwrites(item) || Muted(item))
            {
                return result;
            }
            string key = KeyOf(item);
            if (key == null || !TryRows(item, key, out List<(Def Def, int Min, int Max)> rows))
            {
                return result;
            }
            Dictionary<string, int> stored = Read(item);
            int stage = Stage(item);
            foreach ((Def def, int min, int max) in rows)
            {
                // Shown rows and rows that grant no mod are skipped. A missing roll counts as the
                // band's low end, and a zero value adds nothing.
                if (!Available(item, def) || def.Grants == null && def.GrantsMany == null || def.Shown != null)
                {
                    continue;
                }
                (int low, int high) = Span(item, min, max);
                int value = stored.TryGetValue(def.Id, out int saved)
                    ? UnityEngine.Mathf.Clamp(saved, low, high)
                    : low;
                if (value != 0)
                {
                    Add(result, def, Effective(def, value, stage, Slot(item, def)));
                }
            }
            return result;
        }

        /// <summary>
        /// Adds the unique implicits stored under pt.corrupt.uimp to Of's non-zero rows, skipping
        /// jewels, muted items and rolled defs without ModRef. Because it uses Of, it may roll and
        /// save missing values.
        /// </summary>
        public static List<Mod> Mods(ItemDrop.ItemData item)
        {
            var result = new List<Mod>();
            foreach ((Def def, int value) in Of(item))
            {
                if (value != 0)
                {
                    Add(result, def, value);
                }
            }
            if (!Muted(item) && !Jewels.Is(item) && item != null
                && item.m_customData?.ContainsKey("pt.corrupt.uimp") == true)
            {
                foreach (LootAffixes.Rolled rolled in ItemCorruption.UniqueImplicits(item))
                {
                    if (rolled.Def?.ModRef ?? false)
                    {
                        result.Add(LootAffixes.ModOf(rolled));
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// A def may grant one mod, several mods, or both, and each delegate that is set
        /// contributes.
        /// </summary>
        private static void Add(List<Mod> res, Def def, int v)
        {
            if (def.Grants != null)
            {
                res.Add(def.Grants(v));
            }
            if (def.GrantsMany != null)
            {
                res.AddRange(def.GrantsMany(v));
            }
        }

        // Rolls every row that has no stored value yet.
        public static void Roll(ItemDrop.ItemData item, System.Random rng, bool newborn = false)
        {
            Belts.Touch();
            Rings.Touch();
            JewelImplicits.Touch();
            StaffImplicits.Touch();
            BaseImplicits.Touch();
            // Items without a prefab link and stackables are never rolled here. With newborn set,
            // rows that Available would skip are filled too, so their values exist if the item
            // later becomes current or a template.
            if (item?.m_dropPrefab == null || StackRules.Stackable(item)
                || !TryRows(item, item.m_dropPrefab.name, out List<(Def Def, int Min, int Max)> rows))
            {
                return;
            }
            Dictionary<string, int> stored = Read(item);
            bool changed = false;
            foreach ((Def def, int min, int max) in rows)
            {
                if (!newborn && !Available(item, def))
                {
                    continue;
                }
                (int low, int high) = Span(item, min, max);
                if (def.Shown == null && !stored.ContainsKey(def.Id))
                {
                    // System.Random.Next excludes its upper bound, so high + 1 includes high.
                    // Values already stored are kept.
                    stored[def.Id] = low >= high ? low : rng.Next(low, high + 1);
                    changed = true;
                }
            }
            if (changed)
            {
                Write(item, stored);
            }
        }

        /// <summary>
        /// True if the room implicit allows it, or if some applicable non-Shown row still has a
        /// band wider than one value after Span. Stackables therefore never qualify through their
        /// rows, since Span fixes their band to one value.
        /// </summary>
        public static bool Rerollable(ItemDrop.ItemData item)
        {
            if (PassiveTree.Encounters.HallMaps.RoomImplicit.Rerollable(item))
            {
                return true;
            }
            Belts.Touch();
            Rings.Touch();
            JewelImplicits.Touch();
            StaffImplicits.Touch();
            BaseImplicits.Touch();
            if (item?.m_dropPrefab == null || ItemCorruption.Overwrites(item)
                || !TryRows(item, item.m_dropPrefab.name, out List<(Def Def, int Min, int Max)> rows))
            {
                return false;
            }
            foreach ((Def def, int min, int max) in rows)
            {
                if (!Available(item, def))
                {
                    continue;
                }
                (int low, int high) = Span(item, min, max);
                if (def.Shown == null && high > low)
                {
                    return true;
                }
            }
            return false;
        }

        // Rolls every available row afresh, overwriting stored values.
        public static void Reroll(ItemDrop.ItemData item, System.Random rng)
        {
            Belts.Touch();
            Rings.Touch();
            JewelImplicits.Touch();
            StaffImplicits.Touch();
            BaseImplicits.Touch();
            if (item?.m_dropPrefab == null || StackRules.Stackable(item)
                || !TryRows(item, item.m_dropPrefab.name, out List<(Def Def, int Min, int Max)> rows))
            {
                return;
            }
            Dictionary<string, int> stored = Read(item);
            bool changed = false;
            foreach ((Def def, int min, int max) in rows)
            {
                if (!Available(item, def))
                {
                    continue;
                }
                (int low, int high) = Span(item, min, max);
                // Unlike Roll, this replaces every applicable row, even one with a fixed band.
                // Rows that Available skips keep whatever was stored.
                if (def.Shown == null)
                {
                    stored[def.Id] = low >= high ? low : rng.Next(low, high + 1);
                    changed = true;
                }
            }
            if (changed)
            {
                Write(item, stored);
            }
        }

        // ---- tooltips: a real range --------------------------------

        public static Dictionary<string, (int Min, int Max)> Ranges(ItemDrop.ItemData item)
        {
            var result = new Dictionary<string, (int Min, int Max)>();
            Belts.Touch();
            Rings.Touch();
            JewelImplicits.Touch();
            StaffImplicits.Touch();
            BaseImplicits.Touch();
            string key = KeyOf(item);
            if (key == null || !TryRows(item, key, out List<(Def Def, int Min, int Max)> rows))
            {
                return result;
            }
            int stage = Stage(item);
            foreach ((Def def, int min, int max) in rows)
            {
                if (!Available(item, def))
                {
                    continue;
                }
                (int low, int high) = Span(item, min, max);
                // Each end is scaled on its own, so the tooltip range matches what a stored roll
                // at either end would show. Shown rows get (0, 0), which Range turns into an empty
                // string.
                result[def.Id] = (Effective(def, low, stage, Slot(item, def)),
                    Effective(def, high, stage, Slot(item, def)));
            }
            return result;
        }

        /// <summary>
        /// The number is formatted with the invariant culture, so values never gain locale-specific
        /// characters.
        /// </summary>
        public static string Line(Def def, int value)
        {
            return Line(def, value.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// TextNow, when set, replaces the text completely. Otherwise L.Id is asked for
        /// implicit.&lt;id&gt; with Text passed along, and {0} is filled with the shown value.
        /// </summary>
        public static string Line(Def def, string shown)
        {
            return string.Format(
                def.TextNow != null
                    ? def.TextNow()
                    : L.Id("implicit." + def.Id, def.Text),
                shown);
        }

        /// <summary>
        /// Returns a copy of the registered prefab names; prefabs with only copied rows are not
        /// included.
        /// </summary>
        internal static List<string> Registered()
        {
            Belts.Touch();
            Rings.Touch();
            JewelImplicits.Touch();
            StaffImplicits.Touch();
            BaseImplicits.Touch();
            return new List<string>(bases.Keys);
        }

        /// <summary>
        /// A null prefab does nothing. After removal, the prefab can receive copied rows again if
        /// it qualifies.
        /// </summary>
        public static void Clear(string prefab)
        {
            Belts.Touch();
            Rings.Touch();
            JewelImplicits.Touch();
            StaffImplicits.Touch();
            BaseImplicits.Touch();
            if (prefab != null)
            {
                bases.Remove(prefab);
                automaticRows.Clear();
            }
        }

        // Each row with its range, its current value, and whether that value
        // was rolled (false on templates, which show the low end).
        public static List<(Def Def, int Min, int Max, int Value, bool Rolled)> Rows(ItemDrop.ItemData item)
        {
            var result = new List<(Def Def, int Min, int Max, int Value, bool Rolled)>();
            Belts.Touch();
            Rings.Touch();
            JewelImplicits.Touch();
            StaffImplicits.Touch();
            BaseImplicits.Touch();
            if (ItemCorruption.Overwrites(item) || Muted(item))
            {
                return result;
            }
            string key = KeyOf(item);
            if (key == null || !TryRows(item, key, out List<(Def Def, int Min, int Max)> rows))
            {
                return result;
            }
            bool template = IsTemplate(item);
            // Non-templates take their values from Of, which may roll and save missing values.
            // Templates show the scaled low end and report Rolled as false.
            List<(Def Def, int Value)> current = template ? null : Of(item);
            int stage = Stage(item);
            foreach ((Def def, int min, int max) in rows)
            {
                if (!Available(item, def))
                {
                    continue;
                }
                if (def.Shown != null)
                {
                    int shown = def.Shown(item);
                    if (shown != 0)
                    {
                        result.Add((def, shown, shown, shown, true));
                    }
                    continue;
                }
                (int low, int high) = Span(item, min, max);
                // The ends are scaled the same way as values, so Min, Max and Value share one
                // scale.
                low = Effective(def, low, stage, Slot(item, def));
                high = Effective(def, high, stage, Slot(item, def));
                int value = low;
                if (current != null)
                {
                    // The scan does not stop at a match; ids are unique within a list, so the
                    // match it keeps is the only one.
                    foreach ((Def rowDef, int rowValue) in current)
                    {
                        if (rowDef.Id == def.Id)
                        {
                            value = rowValue;
                        }
                    }
                }
                result.Add((def, low, high, value, !template));
            }
            return result;
        }

        /// <summary>
        /// Gives an empty string for a single-value or inverted band, so fixed rows show no range.
        /// Example: (3, 7) gives "(3-7)".
        /// </summary>
        public static string Range(int min, int max)
        {
            if (min < max)
            {
                return "(" + min.ToString(System.Globalization.CultureInfo.InvariantCulture) + "-"
                    + max.ToString(System.Globalization.CultureInfo.InvariantCulture) + ")";
            }
            return "";
        }

        // Marks item data as a preview, so it reads as a template and is
        // never rolled.
        public static void MarkPreview(ItemDrop.ItemData item)
        {
            if (item != null)
            {
                // The entry is removed before Add because ConditionalWeakTable.Add throws when the
                // key is already present, so marking an item twice does no harm. The table itself
                // is used as the value, since only presence is read.
                previews.Remove(item);
                previews.Add(item, previews);
            }
        }

        /// <summary>
        /// An item counts as a template when it is marked as a preview, has no prefab link, or is
        /// the very item data held by its prefab's ItemDrop, compared by reference.
        /// </summary>
        private static bool IsTemplate(ItemDrop.ItemData item)
        {
            if (previews.TryGetValue(item, out object _))
            {
                return true;
            }
            if (item.m_dropPrefab == null)
            {
                return true;
            }
            ItemDrop drop = item.m_dropPrefab.GetComponent<ItemDrop>();
            return drop != null && ReferenceEquals(drop.m_itemData, item);
        }

        private static Dictionary<string, int> Read(ItemDrop.ItemData item)
        {
            var result = new Dictionary<string, int>(StringComparer.Ordinal);
            // Parses comma-separated id:value pairs. Pieces without a colon, with an empty id or
            // with an unparsable number are skipped, and a later duplicate id wins. Example:
            // "food:2,potion:x" reads as food = 2 only.
            if (item.m_customData == null || !item.m_customData.TryGetValue(Key, out string raw)
                || string.IsNullOrEmpty(raw))
            {
                return result;
            }
            foreach (string part in raw.Split(','))
            {
                int colon = part.IndexOf(':');
                if (colon > 0 && int.TryParse(part.Substring(colon + 1),
                        System.Globalization.NumberStyles.Integer,
                        System.Globalization.CultureInfo.InvariantCulture, out int value))
                {
                    result[part.Substring(0, colon)] = value;
                }
            }
            return result;
        }

        /// <summary>
        /// Replaces the whole stored string with every pair in the dictionary, and creates custom
        /// data when it is absent. Ids must not contain ',' or ':', or Read will not parse them
        /// back.
        /// </summary>
        private static void Write(ItemDrop.ItemData item, Dictionary<string, int> d)
        {
            if (item.m_customData == null)
            {
                item.m_customData = new Dictionary<string, string>();
            }
            var parts = new List<string>();
            foreach (KeyValuePair<string, int> pair in d)
            {
                parts.Add(pair.Key + ":" + pair.Value.ToString(System.Globalization.CultureInfo.InvariantCulture));
            }
            item.m_customData[Key] = string.Join(",", parts.ToArray());
        }

        /// <summary>
        /// Which delegates are set decides how a row behaves. Shown makes it live and never rolled,
        /// Grants and GrantsMany turn its value into mods, and TextNow overrides its display text.
        /// CurrentOnly limits it to current items and templates, and DamageCurve puts it on the
        /// stage damage table.
        /// </summary>
        public sealed class Def
        {
            public string Id;
            public int Min;
            public int Max;
            public bool CurrentOnly;
            public bool DamageCurve;
            public string Text;
            public Func<ItemDrop.ItemData, int> Shown;
            public Func<int, Mod> Grants;
            public Func<int, Mod[]> GrantsMany;
            public Func<string> TextNow;
        }
    }
}
