/*
 * Extends bomb weapons for the local player with bonuses read from the current progress stats.
 * Each bomb blast the game sets up gains radius, flat and percentage damage, and a chance to spawn
 * a delayed twin marked with Echo; the twin takes only damage bonuses and spawns no twin of its
 * own. Crafting a bomb can give bonus copies, and throwing can skip using one up. With the mine
 * stat, a bomb that strikes terrain is planted through Mines instead of bursting.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    public static class Bombs
    {
        /// <summary>
        /// True only while InventoryGui.DoCrafting runs for a bomb recipe that isn't an upgrade,
        /// because the patch below sets its field in the prefix and clears it in the postfix.
        /// </summary>
        internal static bool MakingBomb { get { return InventoryGui_DoCrafting_Bombs.MakingBomb; } }

        /// <summary>
        /// Null when no progress is loaded; the Get overloads then return 0, so every stat reads as
        /// absent.
        /// </summary>
        private static StatSet S { get { return Progress.Current?.Stats; } }
        private static float Get(Stat s) { var set = S; return set != null ? set.Get(s) : 0f; }
        private static float Get(Stat s, Subjects doing) { var set = S; return set != null ? set.Get(s, doing) : 0f; }

        /// <summary>
        /// Adds the item's flat damage affix to the blast's main damage, passing the same amount as
        /// both arguments; a total of 0 or less adds nothing.
        /// </summary>
        private static void BombFlat(Aoe aoe, ItemDrop.ItemData item, StatSet s)
        {
            var affixes = WeaponAffixes.For(item);
            var flat = WeaponAffixes.DamageFlat(affixes, s);
            if (flat > 0f) Effects.AddToMain(ref aoe.m_damage, flat, flat);
        }

        public static bool IsEcho(Aoe aoe)
        {
            return aoe != null && (aoe.GetComponent<Echo>() != null || aoe.GetComponent<ReturningBombs.ReturnEcho>() != null);
        }

        private static bool IsBomb(ItemDrop.ItemData item)
        {
            var affixes = WeaponAffixes.For(item);
            return affixes.Kind == WeaponKind.Bombs;
        }

        private class Echo : MonoBehaviour { }

        private class Mine : MonoBehaviour { }

        public static bool MineFiring(Projectile p)
        {
            return Mines.Firing(p);
        }

        [HarmonyPatch(typeof(Aoe), "Setup")]
        [HarmonyPriority(Priority.Low)]
        private static class Aoe_Setup
        {
            /// <summary>
            /// Runs after the game's setup, so the Aoe already holds its hit data when bonuses are
            /// layered on. The damage bonus is the affix bonus plus 0.0025 per point of spirit: 40
            /// spirit adds 0.1.
            /// </summary>
            private static void Postfix(Aoe __instance,
                Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
            {
                if (owner == null || owner != Player.m_localPlayer) return;
                if (!IsBomb(item)) return;

                var s = S;
                if (s == null) return;

                var echo = __instance.GetComponent<Echo>() != null;
                ReturningBombs.Configure(__instance, owner, velocity, hitNoise, hitData, item, ammo, echo);

                if (echo)
                {
                    // A twin gets damage bonuses only when it uses attack settings, and it never
                    // grows or rolls for another twin.
                    if (__instance.m_useAttackSettings)
                    {
                        var add = WeaponAffixes.DamageBonus(WeaponAffixes.For(item), s) + s.Get(Stat.AttrSpirit) * 0.0025f;
                        BombFlat(__instance, item, s);
                        if (add > 0f) CriticalHits.LayerBlast(__instance, add);
                    }
                    return;
                }

                // The radius stat is clamped by its stat rules first. A value of 0.3 grows the
                // blast to 1.3 times its size, and a value of about 0 skips the call.
                var radius = StatText.Clamp(Stat.BlastRadiusPct, s.Get(Stat.BlastRadiusPct));
                if (!Mathf.Approximately(radius, 0f)) Blasts.Grow(__instance, 1f + radius);

                var plus = WeaponAffixes.DamageBonus(WeaponAffixes.For(item), s) + s.Get(Stat.AttrSpirit) * 0.0025f;
                BombFlat(__instance, item, s);
                if (plus > 0f) CriticalHits.LayerBlast(__instance, plus);

                if (echo || __instance.GetComponent<ReturningBombs.ReturnEcho>() != null) return;

                // The roll passes when Random.value, which lies in 0..1, is below the clamped
                // chance: at 0.25, about one throw in four doubles.
                var chance = StatText.Clamp(Stat.DoubleBlastChance, s.Get(Stat.DoubleBlastChance));
                if (chance <= 0f || UnityEngine.Random.value >= chance) return;

                var scene = ZNetScene.instance;
                if (scene == null) return;

                var prefab = scene.GetPrefab(Utils.GetPrefabName(__instance.gameObject));
                if (prefab == null) return;

                var twin = UnityEngine.Object.Instantiate(prefab,
                    __instance.transform.position, __instance.transform.rotation);
                // The marker must be added before Setup. Setup reruns this postfix on the twin,
                // which then takes the echo branch instead of rolling again, so twins never chain.
                twin.AddComponent<Echo>();

                var aoe = twin.GetComponent<Aoe>();
                if (aoe == null)
                {
                    scene.Destroy(twin);
                    return;
                }

                aoe.Setup(owner, velocity, hitNoise, hitData, item, ammo);
                aoe.m_activationTimer = 0.45f;
            }
        }

        [HarmonyPatch(typeof(InventoryGui), "DoCrafting")]
        private static class InventoryGui_DoCrafting_Bombs
        {
            private static GameObject product;

            internal static bool MakingBomb { get { return product != null; } }

            private static void Prefix(InventoryGui __instance)
            {
                product = null;
                if (__instance.m_craftUpgradeItem != null) return;
                if (__instance.m_craftRecipe == null) return;
                var item = __instance.m_craftRecipe.m_item;
                if (item != null && IsBomb(item.m_itemData)) product = item.gameObject;
            }

            private static void Postfix(InventoryGui __instance, Player player)
            {
                var made = product;
                product = null;
                if (made == null || player != Player.m_localPlayer) return;

                var rolls = Gathering.Rolls(Get(Stat.ExtraChance, Subjects.Of(Subject.BombMade).Slotted()));
                if (rolls <= 0) return;

                Gathering.BonusDrop(player, made, null, rolls, player.transform.position, false, Crafting.CraftedCopy(__instance, player));
            }
        }

        [HarmonyPatch(typeof(Attack), "ConsumeItem")]
        private static class Attack_ConsumeItem
        {
            /// <summary>
            /// Returning false skips the game's consume step, so the bomb is kept when Saved
            /// succeeds; other characters and weapons consume as usual.
            /// </summary>
            private static bool Prefix(Attack __instance)
            {
                var self = __instance.m_character;
                if (self != Player.m_localPlayer) return true;
                if (!IsBomb(__instance.m_weapon)) return true;
                return !Saved();
            }
        }

        internal static float SaveChanceForTest()
        {
            return ThrownAmmo.Chance(Subject.Bombs);
        }

        internal static bool Saved()
        {
            return ThrownAmmo.Saved(Subject.Bombs);
        }

        // mines: bombs that stick where they hit instead of going off.
        [HarmonyPatch(typeof(Projectile), "OnHit")]
        private static class Projectile_OnHit_Mine
        {
            [HarmonyPriority(Priority.First)]
            private static bool Prefix(Projectile __instance, Collider collider, Vector3 hitPoint, bool water, bool __runOriginal)
            {
                if (!__runOriginal) return false;
                if (Mines.Is(__instance)) return Mines.Firing(__instance);

                // Stuck projectiles, water hits, other owners, non-bombs and players without the
                // mine stat all fall through to the normal hit.
                if (ProjectileOps.IsStuck(__instance)) return true;

                if (water || __instance.m_owner == null || __instance.m_owner != Player.m_localPlayer) return true;
                if (!IsBomb(__instance.m_weapon)) return true;

                var s = S;
                if (s == null || s.Get(Stat.BombMine) <= 0f) return true;

                // a bomb that meets a creature goes off as before
                if (collider != null && collider.GetComponentInParent<Character>() != null)
                {
                    return true;
                }

                // Marking the hit and moving the projectile to the contact point stops it where it
                // landed; its lifetime becomes the mine-life tunable.
                __instance.m_didHit = true;
                __instance.transform.position = hitPoint;
                __instance.m_ttl = Tunables.Of("bomb.mine-life");

                var aoe = __instance.m_spawnOnHit != null ? __instance.m_spawnOnHit.GetComponent<Aoe>() : null;
                // The planted radius matches the blast the bomb would spawn, or 3 if it spawns no
                // Aoe. Returning false skips the original hit, so nothing explodes now.
                Mines.Plant(__instance, hitPoint, aoe != null ? aoe.m_radius : 3f);
                return false;
            }
        }
    }
}
