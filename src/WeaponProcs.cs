using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using HarmonyLib;
using ItemDataSpace = ItemDrop.ItemData;
using UnityEngine;

namespace PassiveTree
{
    // Weapon procs, read from the item database rather than left on the items.
    // Two kinds: a chain-lightning spawn on hit, and an immobilizing status the
    // weapon would otherwise apply itself. Both are removed from the item and
    // kept as per-weapon, per-slot chances.
    public static class WeaponProcs
    {
        // The procs an item's authored vocabulary names, per slot: one
        // projection over the offer field and one effect field, read beside
        // the attacks that carry them. Scanned once since the effect payloads
        // are in the item database at load.
        static readonly Dictionary<ItemDataSpace.SharedData, Chances> chain =
            new Dictionary<ItemDataSpace.SharedData, Chances>();

        /// <summary>
        /// Keyed by the shared-data object, so every clone sharing it reads the same chances.
        /// </summary>
        static readonly Dictionary<ItemDataSpace.SharedData, Chances> immobilize =
            new Dictionary<ItemDataSpace.SharedData, Chances>();

        /// <summary>
        /// A missing item or unscanned weapon reads 0.
        /// </summary>
        public static float Chain(ItemDataSpace item, bool secondary) => Read(chain, item, secondary);
        public static float Immobilize(ItemDataSpace item, bool secondary) => Read(immobilize, item, secondary);

        /// <summary>
        /// True when either slot has a positive chance.
        /// </summary>
        public static bool HasChain(ItemDataSpace item) =>
            Chain(item, false) > 0f || Chain(item, true) > 0f;

        public static bool HasImmobilize(ItemDataSpace item) =>
            Immobilize(item, false) > 0f || Immobilize(item, true) > 0f;

        // Exact identity, falling back to the canonical form: a clone's authored
        // seed weapon may be the database's object without being this exact one.
        static float Read(Dictionary<ItemDataSpace.SharedData, Chances> map, ItemDataSpace item, bool secondary)
        {
            // Lookup first by the exact shared object, then by its canonical form.
            var shared = item?.m_shared;
            if (shared == null) return 0f;
            if (!map.TryGetValue(shared, out var chances))
            {
                // The canonical form is tried only when the exact object misses, and a null
                // canonical form reads zero.
                shared = SharedItemGuard.Canon(item);
                if (shared == null || !map.TryGetValue(shared, out chances)) return 0f;
            }
            // The secondary slot reads its own chance, independently of the primary.
            return secondary ? chances.Secondary : chances.Primary;
        }

        // Same identity rule as Read: exact object first, then the canonical
        // clone, so callers resolve what the combat path does.
        public static (float primary, float secondary) ChainOf(ItemDataSpace item) =>
            (Chain(item, false), Chain(item, true));

        public static (float primary, float secondary) ImmobilizeOf(ItemDataSpace item) =>
            (Immobilize(item, false), Immobilize(item, true));

        /// <summary>
        /// Matches either by name or by an Aoe that can chain and deals lightning.
        /// </summary>
        static bool IsChainLightning(GameObject go)
        {
            if (go == null) return false;
            // The name match is case-insensitive.
            if (go.name.IndexOf("ChainLightning", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            var aoe = go.GetComponentInChildren<global::Aoe>();
            // Both a chain-start chance and lightning damage are needed for the component match.
            return aoe != null && aoe.m_chainStartChance > 0f && aoe.m_damage.m_lightning > 0f;
        }

        /// <summary>
        /// A case-insensitive name fragment match; a null effect is never immobilize.
        /// </summary>
        static bool IsImmobilize(StatusEffect se) =>
            se != null && se.name.IndexOf("Immobiliz", StringComparison.OrdinalIgnoreCase) >= 0;

        [HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.Awake))]
        static class OnAwake
        {
            /// <summary>
            /// Runs after every other Awake postfix, so it sees items those have already added.
            /// </summary>
            [HarmonyPriority(Priority.Last)]
            static void Postfix(ObjectDB __instance) => Scan(__instance);
        }

        // Server DBs arrive through CopyOtherDB, never Awake, so post-copy weapons read zero until a
        // scan runs here too; a client's copy re-syncs the server payloads removed by the first scan,
        // so the later scan has none and changes nothing.
        [HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.CopyOtherDB))]
        static class OnCopy
        {
            /// <summary>
            /// Last again, so the scan follows other copy handlers.
            /// </summary>
            [HarmonyPriority(Priority.Last)]
            static void Postfix(ObjectDB __instance) => Scan(__instance);
        }

        // The database is scanned again when the player spawns.
        [HarmonyPatch(typeof(Player), nameof(Player.OnSpawned))]
        static class OnSpawn
        {
            /// <summary>
            /// ObjectDB.instance may be null here; Scan ignores a null database.
            /// </summary>
            static void Postfix() => Scan(ObjectDB.instance);
        }

        /// <summary>
        /// Per-slot probabilities; a missing entry reads as zero in both slots.
        /// </summary>
        struct Chances
        {
            public float Primary;
            public float Secondary;
        }

        /// <summary>
        /// Counts every extraction across all scans: a chain entry and an immobilize entry each add
        /// one.
        /// </summary>
        public static int Moved { get; private set; }


        // Reads each weapon's authered procs into the ledgers, and strips the
        // authering itself: what is not removed the attack would apply too.
        // Runs on every database load and copy, and again when the player spawns.
        static void Scan(ObjectDB db)
        {
            // A null database or item list is skipped.
            if (db == null || db.m_items == null) return;
            foreach (var go in db.m_items)
            {
                // Entries without an ItemDrop are skipped.
                var shared = go?.GetComponent<ItemDrop>()?.m_itemData?.m_shared;
                // Items without an icon are left untouched, keeping their procs on the item.
                if (!PlayerItem(shared)) continue;
                var item = shared;
                // Take zeroes the attack's spawn chance as it reads it, so a later scan of the
                // same object finds nothing and leaves the entry already recorded in place.
                float primary = Take(shared.m_attack);
                float secondary = Take(shared.m_secondaryAttack);
                // The ledger only records items with a positive chance in at least one slot.
                if (primary > 0f || secondary > 0f)
                {
                    chain[item] = new Chances { Primary = primary, Secondary = secondary };
                    Moved++;
                }
                // The chance there was, whether or not the bonus rolled: any immobilize chance
                // is owned by the owner's own immobilize offer and its cap from here.
                if (IsImmobilize(shared.m_attackStatusEffect) && shared.m_attackStatusEffectChance > 0f)
                {
                    // The chance is clamped to 0..1 and applied to both slots alike.
                    float chance = Mathf.Clamp01(shared.m_attackStatusEffectChance);
                    immobilize[item] = new Chances { Primary = chance, Secondary = chance };
                    // Clearing the effect stops the item applying it itself. A rescan then fails
                    // IsImmobilize and keeps the earlier entry.
                    shared.m_attackStatusEffect = null;
                    Moved++;
                }
            }
        }

        // An item the player can hold: one with an icon.
        static bool PlayerItem(ItemDataSpace.SharedData sh) =>
            sh != null && sh.m_icons != null && sh.m_icons.Length > 0;

        /// <summary>
        /// Returns the removed chance, or 0 when the slot has no chain-lightning spawn.
        /// </summary>
        static float Take(Attack at)
        {
            if (at == null || at.m_spawnOnHitChance <= 0f || !IsChainLightning(at.m_spawnOnHit)) return 0f;
            float chance = at.m_spawnOnHitChance;
            // Only the chance is cleared; the spawn prefab stays on the attack.
            at.m_spawnOnHitChance = 0f;
            return chance;
        }
    }
}
