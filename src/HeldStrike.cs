/*
 * Keeps a single static record of who is swinging, with which weapon, and which hit the swing
 * armed, so damage code can ask which weapon made a hit. A melee swing sets the swinger and weapon
 * on entry and restores the previous record on exit. SEMan.ModifyAttack marks the hit, Carry moves
 * the mark to a target's clone, and Hand sets all three around one Damage call. Saving and
 * restoring lets these windows nest.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    // Which weapon struck a hit. Set while a melee swing or a handed damage call runs,
    // and restored after it.
    public static class HeldStrike
    {
        private struct Saved
        {
            public Humanoid Who;
            public ItemDrop.ItemData Item;
            public HitData Hit;
        }

        // Applies a hit to a target with the attacker's current weapon in hand.
        internal static void Hand(IDestructible target, HitData hit, Humanoid who)
        {
            // The previous record is kept so a Hand call inside a swing, or inside another Hand
            // call, restores it, even when Damage throws.
            var saved = new Saved { Who = swinger, Item = swingItem, Hit = swingHit };
            swinger = who; swingItem = who?.GetCurrentWeapon(); swingHit = hit;
            try { target.Damage(hit); } finally { swinger = saved.Who; swingItem = saved.Item; swingHit = saved.Hit; }
        }

        #region Everything that reads whose hit is live

        // A hit counts only for the attacker it was stamped with.

        /// <summary>
        /// The weapon that spawned this hit. Only that hit itself decides it, and only
        /// while it is the hit that armed the swing.
        /// </summary>
        public static ItemDrop.ItemData Of(HitData hit)
        {
            // Requires the exact hit object that was marked, not an equal copy, and that its
            // attacker is still the swinger.
            if (hit == null || swingHit == null || hit != swingHit || hit.GetAttacker() != swinger) return null;
            return swingItem;
        }

        /// <summary>
        /// The weapon while the swinger's strike is still open, for any hit from that swinger.
        /// </summary>
        public static ItemDrop.ItemData DuringSwing(HitData hit)
        {
            // Any hit whose attacker is the swinger qualifies, but only once the swing has marked
            // a hit.
            if (hit == null || swinger == null || swingHit == null || hit.GetAttacker() != swinger) return null;
            return swingItem;
        }

        /// <summary>
        /// Hand an open window on to a copy of the hit being applied. Targets clone the
        /// spawned hit before Damage runs, and that clone is what the world reads.
        /// </summary>
        public static void Carry(HitData from, HitData to)
        {
            // Only the marked hit moves; any other from leaves the record alone.
            if (from != null && from == swingHit) swingHit = to;
        }

        #endregion

        [HarmonyPatch(typeof(Attack), nameof(Attack.DoMeleeAttack))]
        private static class Swing
        {
            private static void Prefix(Humanoid ___m_character, ItemDrop.ItemData ___m_weapon, out Saved __state)
            {
                __state = new Saved { Who = swinger, Item = swingItem, Hit = swingHit };
                // The hit starts as null, so Of and DuringSwing return null until ModifyAttack
                // marks one.
                swinger = ___m_character; swingItem = ___m_weapon; swingHit = null;
            }

            private static Exception Finalizer(Exception __exception, Saved __state)
            {
                swinger = __state.Who; swingItem = __state.Item; swingHit = __state.Hit;
                // Returning the exception unchanged lets it propagate after the record is
                // restored.
                return __exception;
            }
        }

        // The hit the swinger's status effects modify is the one the swing armed.
        [HarmonyPatch(typeof(SEMan), nameof(SEMan.ModifyAttack))]
        private static class Mark
        {
            private static void Postfix(Character ___m_character, ref HitData hitData)
            {
                // The postfix sees hitData after the status effects have modified it, and only the
                // swinger's calls mark it.
                if (swinger != null && ___m_character == swinger) swingHit = hitData;
            }
        }

        // Who is swinging, with what, and the hit the swing armed. Null outside a swing.
        private static Humanoid swinger;
        private static ItemDrop.ItemData swingItem;
        private static HitData swingHit;
    }

}
