using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    // Shield Throw. With the stat unlocked, a primary attack while no weapon other than a shield
    // is held throws the shield like a spear. The thrown shield deals damage from its block
    // power and flies as the shield itself.
    public static class ShieldThrow
    {
        static Attack current;
        static bool carried;

        static StatSet S => Progress.Current?.Stats;

        static bool IsShield(ItemDrop.ItemData it) => it?.m_shared != null
            && it.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield;

        static bool CanThrow(Player p, out ItemDrop.ItemData shield)
        {
            shield = null;
            if (!(S?.Has(Stat.ShieldThrow) ?? false)) return false;
            var right = p.m_rightItem;
            var left = p.m_leftItem;
            if (right != null && right.IsWeapon() && !IsShield(right)) return false;
            if (left != null && left.IsWeapon() && !IsShield(left)) return false;
            shield = IsShield(left) ? left : IsShield(right) ? right : null;
            return shield != null && !ThrownSlots.Locked(shield);
        }

        static Attack Spear() => ObjectDB.instance?.GetItemPrefab("SpearFlint")
            ?.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_secondaryAttack;

        // A shield in the left hand uses the unarmed animation, otherwise the spear throw's.
        // Dodging, knockback, staggering, minor actions or being unable to move block the throw;
        // a press while already attacking without a queued chain is dropped.
        [HarmonyPatch(typeof(Humanoid), "StartAttack")]
        static class Throw
        {
            [HarmonyPriority(600)]
            static bool Prefix(Humanoid __instance, bool secondaryAttack, ref bool __result)
            {
                if (secondaryAttack || __instance != Player.m_localPlayer) return true;
                var p = (Player)(object)__instance;
                if (!CanThrow(p, out var shield)) return true;
                var spear = Spear();
                if (spear?.m_attackProjectile == null) return true;
                __result = false;
                // Bailing here still returns false with the result false, so a blocked press is
                // swallowed instead of falling through to a normal attack.
                if (p.InAttack() && !p.HaveQueuedChain() || p.InDodge() || !p.CanMove()
                    || p.IsKnockedBack() || p.IsStaggering() || p.InMinorAction()) return false;
                // Work on a clone so the flint spear's shared secondary attack is never changed
                // for real spears.
                var clone = spear.Clone();
                if (shield == p.m_leftItem) clone.m_attackAnimation = "unarmed_attack1";
                clone.m_consumeItem = true;
                // Zero chain levels and random animations keep every throw a single fixed
                // animation.
                clone.m_attackChainLevels = 0;
                clone.m_attackRandomAnimations = 0;
                // One projectile in one burst, so each throw sends out the shield once.
                clone.m_projectiles = 1;
                clone.m_projectileBursts = 1;
                // The tunable scales the spear's stamina cost; a value of 0.5 turns a cost of 20
                // into 10.
                clone.m_attackStamina *= Tunables.Of("shield.throw-stamina");
                ThrownWeapons.ThrowCost(clone, p.m_unarmedWeapon?.m_itemData?.m_shared?.m_attack);
                clone.m_recoilPushback = 0f;
                clone.m_spawnOnTrigger = null;
                // Stop any attack in progress and keep it as the previous one.
                if (p.m_currentAttack != null)
                {
                    p.m_currentAttack.Stop();
                    p.m_previousAttack = p.m_currentAttack;
                    p.m_currentAttack = null;
                }
                // Set before Start, because GetDamage and Projectile.Setup use current to
                // recognise this throw.
                current = clone;
                // Reset so the first projectile of this throw is the one that carries the flight.
                carried = false;
                SecondaryAttacks.ForceNext = true;
                var started = false;
                // ForceNext is cleared in finally so a throwing Start cannot leave it set for
                // later attacks.
                try { started = clone.Start(p, p.m_body, p.m_zanim, p.m_animEvent, p.m_visEquipment,
                    shield, p.m_previousAttack, p.m_timeSinceLastAttack, p.GetAttackDrawPercentage()); }
                finally { SecondaryAttacks.ForceNext = false; }
                if (started)
                {
                    p.ClearActionQueue();
                    p.m_currentAttack = clone;
                    p.m_currentAttackIsSecondary = false;
                    p.m_lastCombatTimer = 0f;
                    __result = true;
                }
                else current = null;
                return false;
            }
        }

        /// <summary>
        /// Matches only while the local player's current attack is still this throw, so blocking or
        /// other uses of the shield keep normal damage.
        /// </summary>
        static bool Throwing(ItemDrop.ItemData item) => current != null && item != null
            && current.m_weapon == item && Player.m_localPlayer != null
            && Player.m_localPlayer.m_currentAttack == current;

        // A thrown shield deals only blunt damage, scaled from its block power and at least one.
        [HarmonyPatch(typeof(ItemDrop.ItemData), "GetDamage",
            new System.Type[] { typeof(int), typeof(float) })]
        static class Damage
        {
            static void Postfix(ItemDrop.ItemData __instance, int quality, ref HitData.DamageTypes __result)
            {
                if (!Throwing(__instance)) return;
                var s = S;
                var block = Preview.Block(__instance, quality, s);
                __result = new HitData.DamageTypes();
                // The floor of one keeps a shield with zero block power doing some damage; block
                // 40 at a tunable of 0.5 gives 20 blunt.
                __result.m_blunt = Mathf.Max(1f, block * Tunables.Of("shield.throw-damage"));
            }
        }

        // The first projectile of a throw carries the shield's flight; later ones only send a
        // returning copy. Runs after other projectile setup patches.
        [HarmonyPatch(typeof(Projectile), "Setup")]
        static class Flight
        {
            /// <summary>
            /// Last priority lets these settings overwrite whatever earlier Setup patches chose.
            /// </summary>
            [HarmonyPriority(Priority.Last)]
            static void Postfix(Projectile __instance, Character owner, HitData hitData, ItemDrop.ItemData item)
            {
                if (owner == null || owner != Player.m_localPlayer || hitData == null
                    || !Throwing(item)) return;
                Projectile proj = __instance;
                if (proj.m_nview == null || !proj.m_nview.IsValid()) return;
                // Show the shield and spawn no item; projectiles that already fly or continue
                // another throw are left alone.
                ThrownWeapons.SetVisual(proj, ThrownWeapons.ShownPrefab((Player)(object)owner, item));
                proj.m_spawnItem = null;
                proj.m_respawnItemOnHit = false;
                proj.m_spawnOnTtl = false;
                ThrownWeapons.DropNoItem(proj);
                // Visual and item suppression apply before this check, so even skipped projectiles
                // show the shield and drop nothing.
                if (proj.GetComponent<ThrownFlight>() != null || ProjMods.IsContinuation(proj)) return;
                var take = ThrownWeapons.ReturnTaken;
                if (carried)
                {
                    // Later projectiles only send a returning copy, and only when return is
                    // enabled.
                    if (take) ThrownWeapons.ReturningCopy(proj, (Player)(object)owner, hitData);
                    return;
                }
                carried = true;
                // With return enabled the lifetime is set to the flight time, so the shield turns
                // back on schedule rather than on the spear's lifetime.
                if (take) proj.m_ttl = ThrownWeapons.FlightTime;
                proj.gameObject.AddComponent<ThrownFlight>()
                    .Initialize(proj, (Player)(object)owner, item, hitData, take, false);
                proj.m_hideOnHit = null;
                proj.m_stopEmittersOnHit = false;
                // Staying after any hit keeps the shield in the world for up to 30 seconds instead
                // of vanishing on impact.
                proj.m_stayAfterHitStatic = proj.m_stayAfterHitDynamic = true;
                proj.m_attachToRigidBody = proj.m_attachToClosestBone = false;
                proj.m_stayTTL = 30f;
                WaveFx.Play(WaveFx.Cue.Throw, owner.GetCenterPoint(), proj.GetVelocity(), 0.8f);
            }
        }
    }
}
