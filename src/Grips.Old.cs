/*
 * Lets the local player hold two-handed weapons in one hand (Heavy Grip) and pair two one-handable
 * weapons (Free Dual-Wield, or an axe pair allowed by Berserker). The Equip patch hides one hand
 * before the game's EquipItem and restores or moves items afterwards, stamping each equip so the
 * older half of a full pair is the one replaced. While a pair is held, PairStance and PairSwing
 * switch to dual animations and widen the swing, registering the attack in pairAttacks.
 * OffHandBlow reads that registration on each attack trigger and strikes every struck hostile with
 * the left-hand weapon.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    // Heavy Grip: двуручное оружие держится одной рукой рядом со щитом, факелом или вторым оружием,
    // и тогда его атака стоит больше выносливости. Free Dual-Wield: два оружия, которые держатся одной рукой,
    // образуют пару; удар основной руки дополняется ударом второй по тем же врагам.
    public static class Grips
    {
        /// <summary>
        /// Null when no progress is loaded, so every stat check below then reads false.
        /// </summary>
        private static StatSet S { get { return Progress.Current?.Stats; } }
        private static bool Has(Stat s) { return S?.Has(s) ?? false; }

        public static bool Heavy { get { return Has(Stat.HeavyGrip); } }
        public static bool Free { get { return Has(Stat.FreeDualWield); } }

        private static ItemDrop.ItemData.ItemType TypeOf(ItemDrop.ItemData it)
        { return it?.m_shared == null ? ItemDrop.ItemData.ItemType.None : it.m_shared.m_itemType; }

        private static bool IsOneHand(ItemDrop.ItemData it) { return TypeOf(it) == ItemDrop.ItemData.ItemType.OneHandedWeapon; }

        /// <summary>
        /// Fist weapons are typed two-handed but never count as two-handers here.
        /// </summary>
        private static bool IsTwoHand(ItemDrop.ItemData it)
        { return TypeOf(it) == ItemDrop.ItemData.ItemType.TwoHandedWeapon && !WeaponAffixes.IsFistWeapon(it); }

        /// <summary>
        /// A null item is not NoAttack, so Equip's first branch needs a real right-hand item that
        /// is a whistle or lacks a usable attack.
        /// </summary>
        private static bool NoAttack(ItemDrop.ItemData it)
        { return it?.m_shared != null && (Companions.IsWhistle(it) || it.m_shared.m_attack == null || it.m_shared.m_attack.m_attackType == Attack.AttackType.None); }
        private static bool IsShield(ItemDrop.ItemData it) { return TypeOf(it) == ItemDrop.ItemData.ItemType.Shield; }
        private static bool IsTorch(ItemDrop.ItemData it) { return TypeOf(it) == ItemDrop.ItemData.ItemType.Torch; }

        public static bool IsStaff(ItemDrop.ItemData it)
        {
            if (it == null) return false;
            WeaponKind kind = WeaponAffixes.For(it).Kind;
            return kind == WeaponKind.ElementalMagic || kind == WeaponKind.BloodMagic;
        }

        /// <summary>
        /// One-handed, or two-handed while Heavy Grip is held.
        /// </summary>
        private static bool OneHandable(ItemDrop.ItemData it) { return IsOneHand(it) || IsTwoHand(it) && Heavy; }

        public static bool HeldInOneHand(ItemDrop.ItemData it) { return Heavy && IsTwoHand(it) && !IsStaff(it); }
        /// <summary>
        /// Same test against a given stat set instead of the current one; a null set gives false.
        /// </summary>
        public static bool HeldInOneHand(ItemDrop.ItemData it, StatSet s)
        { return s != null && s.Has(Stat.HeavyGrip) && IsTwoHand(it) && !IsStaff(it); }

        // Два посоха парой не бывают.
        private static bool PairAllowed(ItemDrop.ItemData a, ItemDrop.ItemData b) { return Free || Berserker.AxePair(a, b); }

        /// <summary>
        /// Two distinct non-null items, both one-handable, at most one of them a staff. Example:
        /// without Heavy Grip a two-hander and a sword never pair; with it they can.
        /// </summary>
        private static bool Pairable(ItemDrop.ItemData a, ItemDrop.ItemData b)
        { return PairAllowed(a, b) && a != null && b != null && a != b && OneHandable(a) && OneHandable(b) && (!IsStaff(a) || !IsStaff(b)); }

        public static bool FitsBeside(Humanoid h, ItemDrop.ItemData item)
        {
            // Only a single occupied hand can take a partner; both empty or both full give false,
            // as does an occupied trinket hand.
            if (h == null || item == null || Trinkets.HandOccupied) return false;
            ItemDrop.ItemData r = h.m_rightItem, l = h.m_leftItem;
            // With only the left hand filled, that item must itself be a weapon, not a shield or
            // torch.
            if (r == null && l != null) return Pairable(item, l) && (IsOneHand(l) || IsTwoHand(l));
            if (l == null && r != null) return Pairable(item, r);
            return false;
        }

        public static ItemDrop.ItemData OffHand(Humanoid h)
        {
            if (h == null) return null;
            ItemDrop.ItemData l = h.m_leftItem, r = h.m_rightItem;
            // Both hands must hold one- or two-handed weapons; an empty hand has type None and
            // yields null.
            return (IsOneHand(l) || IsTwoHand(l)) && (IsOneHand(r) || IsTwoHand(r)) ? l : null;
        }

        // Порядковый номер надевания каждого предмета: из полной пары уступает место тот, что надет раньше.
        private static readonly ConditionalWeakTable<ItemDrop.ItemData, float[]> equippedAt = new ConditionalWeakTable<ItemDrop.ItemData, float[]>();
        /// <summary>
        /// Counter behind the stamps; the first stamp is 1, so 0 from EquippedAt means never
        /// stamped.
        /// </summary>
        private static int stampSeq;
        /// <summary>
        /// Remove comes first because ConditionalWeakTable.Add throws on an existing key; the
        /// one-element array is there because the table needs reference-type values.
        /// </summary>
        private static void Stamp(ItemDrop.ItemData it) { equippedAt.Remove(it); equippedAt.Add(it, new[] { (float)(++stampSeq) }); }
        public static float EquippedAt(ItemDrop.ItemData it) { float[] t; return it != null && equippedAt.TryGetValue(it, out t) ? t[0] : 0f; }

        // Набор заточек поменялся, пока оружие уже в руках: лишняя левая рука снимается.
        public static void Refresh()
        {
            Player p = Player.m_localPlayer;
            if (p == null) return;
            ItemDrop.ItemData l = p.m_leftItem, r = p.m_rightItem;
            // Two weapons that no longer pair lose the left one; otherwise a right-hand two-hander
            // without Heavy Grip drops whatever is in the left.
            if ((IsOneHand(l) || IsTwoHand(l)) && r != null && (IsOneHand(r) || IsTwoHand(r)) && !Pairable(r, l)) p.UnequipItem(l);
            else if (IsTwoHand(r) && l != null && !Heavy) p.UnequipItem(l);
        }

        private static bool Melee(Attack a) { return a != null && (a.m_attackType == Attack.AttackType.Horizontal || a.m_attackType == Attack.AttackType.Vertical); }

        /// <summary>
        /// Maps each Attack started as a pair swing to its off-hand item; entries go away with the
        /// Attack.
        /// </summary>
        private static readonly ConditionalWeakTable<Attack, ItemDrop.ItemData> pairAttacks = new ConditionalWeakTable<Attack, ItemDrop.ItemData>();
        public static bool IsPairAttack(Attack a) { ItemDrop.ItemData t; return a != null && pairAttacks.TryGetValue(a, out t); }

        /// <summary>
        /// Private animation setter looked up by name; when it is missing, PairStance does nothing.
        /// </summary>
        private static readonly MethodInfo setState = AccessTools.Method(typeof(Humanoid), "SetAnimationState");
        /// <summary>
        /// Incremented once per attack trigger in which any off-hand hit was delivered, not once
        /// per victim.
        /// </summary>
        public static int OffHandBlows;
        private static readonly List<Character> victims = new List<Character>();

        [HarmonyPatch(typeof(Attack), "GetAttackStamina")]
        private static class HeavyGripCost
        {
            /// <summary>
            /// Runs last so the multiplier scales the cost after other postfixes have changed it.
            /// </summary>
            [HarmonyPriority(Priority.Last)]
            private static void Postfix(Attack __instance, ref float __result)
            {
                Humanoid h = __instance?.m_character;
                if (__result <= 0f || h == null || h != Player.m_localPlayer || !Heavy) return;
                ItemDrop.ItemData weapon = __instance.m_weapon;
                if (!IsTwoHand(weapon)) return;
                ItemDrop.ItemData other = h.m_rightItem == weapon ? h.m_leftItem : h.m_rightItem;
                // The other hand must hold a different item; an empty other hand adds nothing.
                if (other == null || other == weapon) return;
                // Negative tunables clamp to 0. Example: a tunable of 0.5 turns a cost of 20 into
                // 30.
                __result *= 1f + Mathf.Max(0f, Tunables.Of("heavygrip.stamina"));
            }
        }

        /// <summary>
        /// Item hidden by Equip's prefix for its postfix to restore; ToLeft and TorchLeft mean the
        /// newly equipped item should end up in the left hand.
        /// </summary>
        private sealed class Kept
        {
            public ItemDrop.ItemData Right;
            public ItemDrop.ItemData Left;
            public bool ToLeft;
            public bool TorchLeft;
        }

        // Перед надеванием одна из рук временно прячется, чтобы игра не сняла её; после надевания она возвращается.
        [HarmonyPatch(typeof(Humanoid), "EquipItem")]
        private static class Equip
        {
            private static void Prefix(Humanoid __instance, ItemDrop.ItemData item, out Kept __state)
            {
                __state = null;
                // Only the local player; thrown-slot-locked items and items without shared data
                // are left to the game.
                if (__instance != Player.m_localPlayer || item?.m_shared == null || ThrownSlots.Locked(item)) return;
                ItemDrop.ItemData r = __instance.m_rightItem, l = __instance.m_leftItem;
                if (r == item || l == item) return;
                // Branches are tried in order and the first match wins. Here a non-attacking
                // right-hand item is replaced by an attacking one, while the left weapon that
                // pairs with it is kept.
                if (!Trinkets.HandOccupied && Free && NoAttack(r) && !NoAttack(item) && l != null && (IsOneHand(l) || IsTwoHand(l)) && Pairable(item, l))
                {
                    __state = new Kept { Left = l };
                    __instance.m_leftItem = null;
                    return;
                }
                // A full pair where all three items pair: the hand equipped earlier gives way.
                // Example: right stamped 3, left 5, so left is hidden and the new item takes the
                // right hand.
                if (!Trinkets.HandOccupied && l != null && !NoAttack(r) && !NoAttack(l) && Pairable(item, r) && Pairable(item, l) && Pairable(r, l) && EquippedAt(r) < EquippedAt(l))
                {
                    __state = new Kept { Left = l };
                    __instance.m_leftItem = null;
                    return;
                }
                // Also reached when the right item is newer (right 7, left 5): right is hidden,
                // the game puts the new item in the right hand, and the postfix moves it left,
                // dropping the old left and restoring the right. With an empty left it simply
                // joins the right.
                if (!Trinkets.HandOccupied && Pairable(item, r) && (l == null || IsOneHand(l) || IsTwoHand(l)))
                {
                    __state = new Kept { Right = r, ToLeft = true };
                    __instance.m_rightItem = null;
                    return;
                }
                // Empty right hand beside a pairable left weapon: the left is kept while the new
                // item goes right.
                if (!Trinkets.HandOccupied && r == null && Pairable(item, l) && (IsOneHand(l) || IsTwoHand(l)))
                {
                    __state = new Kept { Left = l };
                    __instance.m_leftItem = null;
                    return;
                }
                if (!Heavy) return;
                // A two-hander being equipped keeps a shield, torch or pairable weapon already in
                // the left hand.
                if (IsTwoHand(item) && l != null && (IsShield(l) || IsTorch(l) || Pairable(item, l)))
                {
                    __state = new Kept { Left = l };
                    __instance.m_leftItem = null;
                    return;
                }
                // A two-hander already in the right stays when a shield is added, or a torch while
                // the left is empty or holds a torch.
                if (IsTwoHand(r) && (IsShield(item) || IsTorch(item) && (l == null || IsTorch(l))))
                {
                    __state = new Kept { Right = r, TorchLeft = IsTorch(item) };
                    __instance.m_rightItem = null;
                }
            }

            private static void Postfix(Humanoid __instance, ItemDrop.ItemData item, bool __result, Kept __state)
            {
                // Every successful local equip is stamped, whether or not any hand was hidden.
                if (__result && item != null && __instance == Player.m_localPlayer) Stamp(item);
                if (__state == null) return;
                if (__state.ToLeft || __state.TorchLeft)
                {
                    // The new item moves left only if the game put it in the right hand; any other
                    // left item is unequipped first.
                    if (__result && __instance.m_rightItem == item)
                    {
                        ItemDrop.ItemData old = __instance.m_leftItem;
                        if (old != null && old != item) __instance.UnequipItem(old, false);
                        __instance.m_leftItem = item;
                    }
                    // The hidden right item comes back even when the equip failed.
                    __instance.m_rightItem = __state.Right;
                    if (__state.Right != null) __state.Right.m_equipped = true;
                }
                else if (__state.Right != null)
                {
                    __instance.m_rightItem = __state.Right;
                    __state.Right.m_equipped = true;
                }
                else if (__state.Left != null && __instance.m_leftItem == null)
                {
                    // The hidden left item returns only if the left hand is still empty, so an
                    // item the game just placed there is not overwritten.
                    __instance.m_leftItem = __state.Left;
                    __state.Left.m_equipped = true;
                }
                // Hands were set through fields directly, so equipment setup reruns to match them.
                __instance.SetupEquipment();
            }
        }

        [HarmonyPatch(typeof(Humanoid), "SetupAnimationState")]
        private static class PairStance
        {
            private static void Postfix(Humanoid __instance)
            {
                if (setState == null || __instance == null || __instance.m_nview == null || !__instance.m_nview.IsOwner()) return;
                ItemDrop.ItemData off = OffHand(__instance), main = __instance.m_rightItem;
                if (off == null || main == null || off == main) return;
                bool knives = WeaponAffixes.For(main).Kind == WeaponKind.Knives && WeaponAffixes.For(off).Kind == WeaponKind.Knives;
                // Runs after the original setup, so the dual state replaces whatever it chose; the
                // knives state needs both weapons to be knives.
                setState.Invoke(__instance, new object[] { knives ? ItemDrop.ItemData.AnimationState.Knives : ItemDrop.ItemData.AnimationState.DualAxes });
            }
        }

        // Замах пары: анимация парных ножей или топоров, дальность и угол не меньше, чем у второй руки,
        // и добавочная выносливость за второй клинок.
        [HarmonyPatch(typeof(Attack), "Start")]
        private static class PairSwing
        {
            [HarmonyPriority(Priority.Low)]
            private static void Prefix(Attack __instance, Humanoid character, ItemDrop.ItemData weapon)
            {
                // Only the local player's right-hand weapon starts a pair swing, and both it and
                // the off-hand primary must be horizontal or vertical attacks.
                if (character != Player.m_localPlayer || weapon == null || weapon != character.m_rightItem) return;
                ItemDrop.ItemData off = OffHand(character);
                if (off == null || !PairAllowed(weapon, off) || !Melee(__instance) || !Melee(off.m_shared.m_attack)) return;
                Attack secondary = weapon.m_shared.m_secondaryAttack;
                // The secondary attack is recognized by its animation name, and only when that
                // differs from the primary's.
                bool second = secondary != null && __instance.m_attackAnimation == secondary.m_attackAnimation && secondary.m_attackAnimation != weapon.m_shared.m_attack.m_attackAnimation;
                bool knives = WeaponAffixes.For(weapon).Kind == WeaponKind.Knives && WeaponAffixes.For(off).Kind == WeaponKind.Knives;
                __instance.m_attackAnimation = knives ? (second ? "dual_knives_secondary" : "dual_knives") : (second ? "dualaxes_secondary" : "dualaxes");
                // Chain length: none for the secondary, 3 for knives, 4 otherwise.
                __instance.m_attackChainLevels = second ? 0 : knives ? 3 : 4;
                __instance.m_attackRandomAnimations = 0;
                Attack offAttack = off.m_shared.m_attack;
                __instance.m_attackRange = Mathf.Max(__instance.m_attackRange, offAttack.m_attackRange);
                // Range and angle only grow. Example: main range 2 and off-hand range 2.5 give
                // 2.5; the angle floor is 60 for knives, 90 otherwise.
                __instance.m_attackAngle = Mathf.Max(__instance.m_attackAngle, knives ? 60f : 90f);
                // Example: base 10, off-hand stamina 8 and tunable 0.5 give 14.
                __instance.m_attackStamina += offAttack.m_attackStamina * Tunables.Of("dual.offhand-stamina");
                // Removed first because Add throws on a key already present.
                pairAttacks.Remove(__instance);
                pairAttacks.Add(__instance, off);
            }
        }

        // Удар второй руки: каждый враг, задетый замахом, получает удар оружием левой руки.
        [HarmonyPatch(typeof(Attack), "OnAttackTrigger")]
        private static class OffHandBlow
        {
            [HarmonyPriority(Priority.Low)]
            private static void Postfix(Attack __instance)
            {
                ItemDrop.ItemData off;
                if (!pairAttacks.TryGetValue(__instance, out off)) return;
                Humanoid self = __instance.m_character;
                // Skipped if the off-hand item was swapped out since the swing started.
                if (self == null || self != Player.m_localPlayer || off == null || self.m_leftItem != off) return;
                victims.Clear();
                // Targets struck by this trigger are filtered to hostiles the off-hand weapon can
                // hurt.
                foreach (Character c in Blasts.Struck)
                    if (HitBuilder.Hostile(self, c) && ThrownWeapons.WeaponCanHurt(off, c)) victims.Add(c);
                if (victims.Count == 0) return;
                // Hits are built from a copy of the off-hand primary attack, bound to this player
                // and weapon.
                Attack blow = off.m_shared.m_attack.Clone();
                blow.m_character = self;
                blow.m_weapon = off;
                bool landed = false;
                // Affix reads point at the off-hand item during delivery; finally clears this even
                // if a hit throws.
                WeaponAffixes.Override = off;
                try
                {
                    foreach (Character c in victims)
                    {
                        Vector3 dir = c.GetCenterPoint() - self.GetCenterPoint();
                        // The hit point sits on the line to the attacker, pulled in from the
                        // target's center by its radius capped at 0.6. Example: radius 1 gives
                        // 0.6, radius 0.4 gives 0.4.
                        Vector3 point = c.GetCenterPoint() - dir.normalized * Mathf.Min(c.GetRadius(), 0.6f);
                        HitData hit = HitBuilder.Make(blow, c, point, dir, 1f, HitTag.None);
                        hit.m_damage.Modify(Tunables.Of("dual.offhand-damage"));
                        off.m_shared.m_hitEffect.Create(point, Quaternion.identity, null, 1f, -1, self.GetZDOID());
                        HitBuilder.Deliver(c, hit, HitTag.None);
                        landed = true;
                    }
                }
                finally
                {
                    WeaponAffixes.Override = null;
                }
                if (landed) OffHandBlows++;
                // Durability drops once per trigger however many victims were hit. Example: drain
                // 1, rate 1 and a saved fraction of 0.25 cost 0.75.
                if (landed && off.m_shared.m_useDurability)
                    off.m_durability -= off.m_shared.m_useDurabilityDrain * Game.m_durabilityRate * (1f - DurabilityAffixes.Saved(off));
            }
        }
    }
}
