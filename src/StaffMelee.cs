/*
 * Gives staffs, and weapons with an imported primary skill, a melee primary swing borrowed from a
 * donor weapon. Donor walks a fixed list of weapon prefabs in the live ObjectDB and takes the
 * first whose own primary is a horizontal or vertical swing with an animation. Build clones that
 * attack and strips its costs and side effects. Swing caches the clone per SharedData, keyed also
 * on the donor and the caller's own attack, and Provider offers the same construction to
 * AltAttacks as a fallback. A Damage prefix removes the staff's own status effect from the swing's
 * hits and records each such hit.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;


namespace PassiveTree
{
    // A constructed melee swing for staffs, borrowed from a donor weapon's
    // primary attack.
    public static class StaffMelee
    {
        /// <summary>
        /// The tunable works as a switch: a value of 0.5 or more turns the swing on.
        /// </summary>
        public static bool On => Tunables.Of("staff.melee") >= 0.5f;

        // How much of the staff's own damage the swing carries.
        public static float DamageShare => Mathf.Max(0f, Tunables.Of("staff.melee-damage"));


        // Elemental and blood magic weapons.
        public static bool IsStaff(ItemDrop.ItemData it)
        {
            if (it?.m_shared == null)
                return false;
            // Staff status comes from the kind WeaponAffixes reports, not from the item type.
            var kind = WeaponAffixes.For(it).Kind;
            return kind == WeaponKind.ElementalMagic || kind == WeaponKind.BloodMagic;
        }


        // The donors, in order; the first with a usable melee primary lends its
        // attack. One-handed weapons borrow from one-handed donors. `null` while
        // no ObjectDB is up.
        static readonly string[] Donors = { "Battleaxe", "BattleaxeCrystal", "AtgeirBronze", "AtgeirIron", "AtgeirBlackmetal" };
        static readonly string[] OneHandDonors = { "Club", "SwordBronze" };

        /// <summary>
        /// With no item, as in Animation, the two-handed list is used. A candidate whose prefab is
        /// missing or whose primary is not a swing is skipped.
        /// </summary>
        static Attack Donor(ItemDrop.ItemData it = null)
        {
            var db = ObjectDB.instance;
            if (db == null)
                return null;
            // Either the vanilla item type or the custom grip being one-handed is enough to pick
            // the one-handed list.
            string[] pool = it?.m_shared?.m_itemType == ItemDrop.ItemData.ItemType.OneHandedWeapon ||
                            CustomKinds.Of(it)?.Grip == WeaponGroup.OneHanded
                ? OneHandDonors : Donors;
            foreach (string name in pool)
            {
                var a = AltAttacks.OwnPrimary(db.GetItemPrefab(name)?.GetComponent<ItemDrop>()?.m_itemData?.m_shared);
                if (a != null && !string.IsNullOrEmpty(a.m_attackAnimation) &&
                    (a.m_attackType == Attack.AttackType.Horizontal || a.m_attackType == Attack.AttackType.Vertical))
                    return a;
            }
            return null;
        }

        // The donor's animation name.
        public static string Animation => Donor()?.m_attackAnimation;

        /// <summary>
        /// Works on a clone, so the donor prefab's attack is never changed.
        /// </summary>
        static Attack Build(ItemDrop.ItemData it)
        {
            var donor = Donor(it);
            if (donor == null)
                return null;
            var a = donor.Clone();
            // Full damage here; only Provider.Make scales a staff's swing by DamageShare, so the
            // cached Swing result keeps a multiplier of 1.
            a.m_damageMultiplier = 1f;
            // The swing costs no eitr or health.
            a.m_attackEitr = 0f;
            a.m_attackHealth = 0f;
            a.m_attackHealthPercentage = 0f;
            // No projectiles, spawns or other side effects of the donor.
            a.m_attackProjectile = null;
            a.m_spawnOnTrigger = null;
            a.m_spawnOnHit = null;
            a.m_spawnOnHitChance = 0f;
            a.m_consumeItem = false;
            a.m_requiresReload = false;
            a.m_attackKillsSelf = false;
            a.m_selfDamage = 0;
            a.m_harvest = false;
            a.m_toggleFlying = false;
            a.m_specialHitSkill = Skills.SkillType.None;
            a.m_specialHitType = DestructibleType.None;
            return a;
        }

        // A weapon with an imported primary skill, or a staff without a native
        // melee, uses the swing.
        internal static bool UsesSwing(ItemDrop.ItemData it) =>
            Gems.ImportedWeaponSkills.PrimaryOf(it) != null || IsStaff(it) && !Gems.ImportedWeaponSkills.HasNativeMelee(it);


        // Cached per shared data, donor and own attack, so repeated questions
        // don't build a fresh clone each time.
        static readonly ConditionalWeakTable<ItemDrop.ItemData.SharedData, Made> swings =
            new ConditionalWeakTable<ItemDrop.ItemData.SharedData, Made>();

        sealed class Made
        {
            public Attack Donor, Own, Swing;
        }


        /// <summary>
        /// Returns null when the item does not use the swing or no donor exists. A cached entry is
        /// reused only while both the donor and own are the same references as last time. Any other
        /// donor or own attack builds a new clone and replaces the entry.
        /// </summary>
        public static Attack Swing(ItemDrop.ItemData it, Attack own)
        {
            var shared = it?.m_shared;
            if (shared == null || !UsesSwing(it))
                return null;
            var donor = Donor(it);
            if (donor == null)
                return null;
            if (swings.TryGetValue(shared, out var m) && ReferenceEquals(m.Donor, donor) && ReferenceEquals(m.Own, own) && m.Swing != null)
                return m.Swing;
            var a = Build(it);
            if (a == null)
                return null;
            // Remove comes first because ConditionalWeakTable.Add throws when the key is already
            // present.
            swings.Remove(shared);
            swings.Add(shared, new Made { Donor = donor, Own = own, Swing = a });
            return a;
        }

        // Whether this attack was made by the staff swing provider.
        public static bool Is(Attack a) => a != null && ReferenceEquals(AltAttacks.MadeBy(a), Provider);

        // Whether the holder is currently on a melee alternate attack of this
        // weapon.
        public static bool Swinging(ItemDrop.ItemData it, Humanoid holder = null)
        {
            // Falls back to the local player when no holder is given.
            var h = holder ?? Player.m_localPlayer;
            var c = h != null ? h.m_currentAttack : null;
            // A melee alternate from any provider counts, not only this one.
            return c != null && it != null && ReferenceEquals(c.m_weapon, it) &&
                   (AltAttacks.MadeBy(c)?.Melee ?? false);
        }

        /// <summary>
        /// Make builds a fresh clone on every call, unlike the cached Swing.
        /// </summary>
        public static readonly AltAttacks.Provider Provider = new AltAttacks.Provider
        {
            Id = "staff-melee",
            Primary = true, Melee = true,
            // Used only when nothing else applies.
            Fallback = true,
            Applies = (it, s) => (On || Gems.ImportedWeaponSkills.PrimaryOf(it) != null) && UsesSwing(it) && Donor(it) != null,
            // A staff's swing hits with its damage scaled by staff.melee-damage.
            Make = (it, own) =>
            {
                var a = Build(it);
                if (a != null && IsStaff(it))
                    a.m_damageMultiplier = DamageShare;
                return a;
            },
            Name = () => L.Id("staff.swing.name", "Staff swing"),
        };


        // A staff's own attack status effect must not ride the swing's hit.
        [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
        static class Blow
        {
            /// <summary>
            /// First priority, so the status hash is cleared before other prefixes see the hit.
            /// </summary>
            [HarmonyPriority(Priority.First)]
            static void Prefix(Character __instance, HitData hit)
            {
                var player = Player.m_localPlayer;
                // Only hits by the local player on other characters, and never ranged hits,
                // qualify.
                if (player == null || hit == null || hit.m_ranged || __instance == player)
                    return;
                var a = ((Humanoid)player).m_currentAttack;
                var weapon = a?.m_weapon;
                if (weapon == null || AltAttacks.MadeBy(a)?.Melee != true ||
                    hit.GetAttacker() != player || !UsesSwing(weapon))
                    return;
                // Only the staff's own status effect is cleared; any other effect on the hit
                // stays.
                var status = weapon.m_shared.m_attackStatusEffect;
                if (status != null && hit.m_statusEffectHash == status.NameHash())
                    hit.m_statusEffectHash = 0;
                // Recorded for every qualifying hit, whether or not a status was cleared.
                Hits++;
                LastDamage = hit.m_damage;
                LastSkill = hit.m_skill;
            }
        }

        public static int Hits;
        public static HitData.DamageTypes LastDamage;
        public static Skills.SkillType LastSkill;
    }
}
