/*
 * Lets the local player throw the free shield as a projectile in place of a primary swing. The
 * Throw prefix stages a trimmed clone of the spear's secondary attack and starts it with the
 * shield as the weapon. It records that attack in the shared current field. The Damage and Flight
 * postfixes then act only while that attack is still the player's current one and its weapon is
 * that shield. The carried flag is reset at each throw, so only the first projectile of a throw
 * gets the thrown flight, and later ones at most get a returning copy.
 */
using HarmonyLib;
using PassiveTree.Gems;
using UnityEngine;

namespace PassiveTree;

/// <summary>
/// Throw your shield: with [Shield Throw] learned, the local player's primary attack
/// throws the free shield instead of swinging. The throw is staged from a clone of the
/// SpearFlint secondary attack, priced through [GemCost.OfRow], and started directly
/// with the shield as the weapon. Damage and Flight are gated on Attack.m_weapon and
/// on the staged attack still being the player's current one.
/// </summary>
public static partial class ShieldThrow
{
    /// <summary>
    /// The staged throw attack. It is set just before Start, cleared when Start fails, and compared
    /// by reference in Throwing.
    /// </summary>
    static Attack current;
    /// <summary>
    /// True once a projectile of the current throw has received ThrownFlight. Staging a new throw
    /// resets it to false.
    /// </summary>
    static bool carried;

    /// <summary>
    /// Null while there is no current progress, and CanThrow then refuses.
    /// </summary>
    static StatSet S => Progress.Current?.Stats;

    static bool CanThrow(Player p, out ItemDrop.ItemData shield)
    {
        shield = null;
        // The != true comparison also treats a missing StatSet as not learned, and shield stays
        // null in that case.
        if (S?.Has(Stat.ShieldThrow) != true) return false;
        shield = ShieldOps.For(p, ShieldOps.Beside.Free);
        // A shield that ThrownSlots reports as locked can't be thrown, so the stock attack runs
        // instead.
        return shield != null && !ThrownSlots.Locked(shield);
    }
    // The spear's attack template; null until ObjectDB carries the prefab.
    static Attack Spear() => ObjectDB.instance?.GetItemPrefab("SpearFlint")
        ?.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_secondaryAttack;
    // The same attack survives both patches, StartAttack then the projectile's hits,
    // so Attack.m_weapon is the precise gate.
    static bool Throwing(ItemDrop.ItemData item)
        => current != null && item != null && current.m_weapon == item
        && Player.m_localPlayer != null && Player.m_localPlayer.m_currentAttack == current;

    // START: only the player's primary attack intercepts, and every refusal before
    // staging returns true so the stock attack runs. Blocked states (in an attack,
    // dodging, staggered etc.) return false so the throw bounces.
    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.StartAttack))]
    static class Throw
    {
        [HarmonyPriority(Priority.High)]
        static bool Prefix(Humanoid __instance, bool secondaryAttack, ref bool __result)
        {
            // Secondary attacks and other humanoids keep stock behaviour, and this check is what
            // makes the Player cast on the next line valid.
            if (secondaryAttack || __instance != Player.m_localPlayer) return true;
            var p = (Player)__instance;
            if (!CanThrow(p, out var shield)) return true;
            var template = Spear();
            // Without a projectile on the spear template nothing can be staged, so the stock swing
            // runs.
            if (template?.m_attackProjectile == null) return true;
            __result = false;   // every early return below IS "can't do this right now"

            // Humanoid.CanStartAttack's guards, lifted: we decline first so nothing
            // below runs against the rules.
            if (p.InAttack() && !p.HaveQueuedChain()) return false;
            if (p.InDodge() || !p.CanMove() || p.IsKnockedBack() || p.IsStaggering()
                || p.InMinorAction()) return false;

            // ---- staging (Attack.Clone is a shallow copy: set just what differs
            //      from the spear) ----
            var a = template.Clone();
            // thrown from the off hand: use the unarmed swing animation
            if (shield == p.m_leftItem) a.m_attackAnimation = "unarmed_attack1";
            a.m_consumeItem = true;
            a.m_attackChainLevels = 0;      // no chaining and no random
            a.m_attackRandomAnimations = 0; // animations for the throw
            a.m_projectiles = 1;
            a.m_projectileBursts = 1;
            // The multipliers compound in order: a spear cost of 20 with a tunable of 1.5 becomes
            // 30 before ThrowCost and the gem row factor apply.
            a.m_attackStamina *= Tunables.Of("shield.throw-stamina");
            // throw cost against the unarmed attack, then the gem row's own cost
            ThrownWeapons.ThrowCost(a, ((Humanoid)p).m_unarmedWeapon?.m_itemData?.m_shared?.m_attack);
            a.m_attackStamina *= GemCost.OfRow(Stat.ShieldThrow);
            // no recoil shove and no spawn on trigger
            a.m_recoilPushback = 0f;
            a.m_spawnOnTrigger = null;

            // ---- CancelAttack(): stop the current attack, wire previous ----
            if (p.m_currentAttack != null)
            {
                // Mirrors the stock cancel, so the stopped attack is handed to Start as the
                // previous attack.
                p.m_currentAttack.Stop();
                p.m_previousAttack = p.m_currentAttack;
                p.m_currentAttack = null;
            }

            // ---- Start() as the stock path would run it (current field for the
            //      patches, SecondaryAttacks.ForceNext for the duration of Start) ----
            current = a; carried = false;
            // The finally guarantees ForceNext is reset even if Start throws, so the flag covers
            // only this one Start call.
            SecondaryAttacks.ForceNext = true;
            bool ok;
            try
            {
                ok = a.Start(p, p.m_body, p.m_zanim, p.m_animEvent, p.m_visEquipment,
                    shield, p.m_previousAttack, p.m_timeSinceLastAttack,
                    p.GetAttackDrawPercentage());
            }
            finally { SecondaryAttacks.ForceNext = false; }

            // On failure current is cleared so Damage and Flight ignore the shield. Either way the
            // prefix returns false, so the stock StartAttack never runs for a staged throw.
            if (ok)
            {
                // queue cleared, current set, combat timer restarted
                p.ClearActionQueue();
                p.m_currentAttack = a;
                p.m_currentAttackIsSecondary = false;
                p.m_lastCombatTimer = 0f;
                __result = true;
            }
            else current = null;
            return false;
        }
    }

    // The thrown shield deals only blunt damage, scaled from its block power, at
    // least 1.
    [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetDamage),
        new[] { typeof(int), typeof(float) })]
    static class Damage
    {
        static void Postfix(ItemDrop.ItemData __instance, int quality, ref HitData.DamageTypes __result)
        {
            // Both gates must hold, so GetDamage calls on the shield outside an active throw keep
            // their stock result.
            if (!Throwing(__instance)) return;
            var s = S;
            var block = Preview.Block(__instance, quality, s);
            // Resetting to default drops every other damage type. For example, block 40 with a
            // tunable of 0.5 gives 20 blunt, and block 0 still gives 1.
            __result = default;
            __result.m_blunt = Mathf.Max(1f, block * Tunables.Of("shield.throw-damage"));
        }
    }

    // Flight setup: swap the visual to the shown shield, suppress item drops, then
    // attach the thrown flight to the first shot of the throw.
    [HarmonyPatch(typeof(Projectile), nameof(Projectile.Setup))]
    static class Flight
    {
        [HarmonyPriority(Priority.Last)]
        static void Postfix(Projectile __instance, Character owner, HitData hitData, ItemDrop.ItemData item)
        {
            // local player only
            if (owner == null || owner != Player.m_localPlayer || hitData == null) return;
            if (!Throwing(item)) return;
            var p = __instance;
            // A projectile without a valid network view is left as set up.
            if (p.m_nview == null || !p.m_nview.IsValid()) return;
            ThrownWeapons.SetVisual(p, ThrownWeapons.ShownPrefab((Player)owner, item));
            // no item drops from the projectile itself
            p.m_spawnItem = null;
            p.m_respawnItemOnHit = false;
            p.m_spawnOnTtl = false;
            ThrownWeapons.DropNoItem(p);
            // burst copies and continuations aren't the thrown weapon
            if (p.GetComponent<ThrownFlight>() != null || ProjMods.IsContinuation(p)) return;
            // Read once, this decides both whether a later shot gets a returning copy and whether
            // the first shot's flight returns.
            bool take = ThrownWeapons.ReturnTaken;
            if (carried)
            {
                // another shot in play: only a returning copy rides along
                if (take) ThrownWeapons.ReturningCopy(p, (Player)owner, hitData);
                return;
            }
            // The first qualifying projectile claims the throw, and any later one in the same
            // throw takes the carried branch above.
            carried = true;
            // The TTL is only extended when the return is taken.
            if (take) p.m_ttl = ThrownWeapons.FlightTime;  // refresh the spear-attack TTL
            p.gameObject.AddComponent<ThrownFlight>().Initialize(p, (Player)owner, item, hitData, take, false, false);
            p.m_hideOnHit = null;  // drop the spear's static mesh swap: the shield tumbles
            p.m_stopEmittersOnHit = false;  // keep the look after a hit
            // stay where it lands, unattached, for 30 s
            p.m_stayAfterHitStatic = p.m_stayAfterHitDynamic = true;
            p.m_attachToRigidBody = p.m_attachToClosestBone = false;
            p.m_stayTTL = 30f;
            // Plays the throw cue from the owner's centre along the projectile's velocity.
            WaveFx.Play(WaveFx.Cue.Throw, owner.GetCenterPoint(), p.GetVelocity(), 0.8f);
        }
    }
}
