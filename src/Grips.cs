/*
 * Lets the local player hold items in each hand that the game would not allow, and makes a held
 * pair of weapons strike twice. Harmony patches do the work. The EquipItem prefix picks an item to
 * set aside, based on the hands, the passives and the equip stamps, and the postfix puts it back
 * and stamps the new item. When a paired melee attack starts, PairSwing records it in pairAttacks,
 * and PairCost and HeavyGripCost raise its stamina. OffHandBlow's prefix opens a window in which
 * SwingVictims gathers the swing's targets, and its postfix strikes them with the off-hand weapon.
 * The swinging and victims fields are shared state that lasts only through one OnAttackTrigger
 * call.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;
using PassiveTree.UI;

namespace PassiveTree
{
    /// <summary>
    /// Weapon grips for the local player.
    ///
    /// With Heavy Grip a two-handed weapon can be carried next to a shield, a torch or a second weapon;
    /// <see cref="HeavyGripCost" /> makes such a swing cost more stamina. With Staff and Shield a staff
    /// may be held next to a shield. Two one-handed weapons that may pair swing together: the off-hand
    /// weapon strikes what the main swing hit (<see cref="OffHandBlow" />).
    /// </summary>
    public static class Grips
    {
        /// <summary>Recursion guard for <see cref="InPair" />.</summary>
        [ThreadStatic]
        private static bool asking;

        /// <summary>
        /// The order in which items were equipped. <see cref="Equip" /> uses this to tell the older of
        /// two held weapons from the newer one.
        /// </summary>
        private static readonly ConditionalWeakTable<ItemDrop.ItemData, float[]> equippedAt =
            new ConditionalWeakTable<ItemDrop.ItemData, float[]>();
        /// <summary>
        /// Counter behind the equip stamps. Each successful equip takes the next value, so a larger
        /// stamp always means a later equip. The stamps are stored as floats, which hold whole
        /// numbers exactly only up to 2^24.
        /// </summary>
        private static int stampSeq;

        /// <summary>
        /// The paired swing whose hits are being collected. Set by <see cref="OffHandBlow" />'s prefix,
        /// read by <see cref="SwingVictims" />, and cleared once the off-hand blow has been delivered.
        /// </summary>
        private static Attack swinging;

        /// <summary>Hits of these kinds are not part of the swing itself.</summary>
        private const HitTag NotTheSwing = HitTag.Aftershock | HitTag.Strike | HitTag.StrikeCopy | HitTag.Spore
                                           | HitTag.Created | HitTag.Transferred | HitTag.Repeated
                                           | HitTag.Phantom | HitTag.Blast | HitTag.Spectral
                                           | HitTag.Echo | HitTag.Resonance | HitTag.Gem;

        /// <summary>Collected while the main swing hits, struck by the off-hand blow.</summary>
        private static readonly List<Character> victims = new List<Character>();

        /// <summary>Off-hand blows the local player has landed, and the hits they dealt.</summary>
        public static int OffHandBlows;
        /// <summary>
        /// Raised only in OffHandBlow's postfix: OffHandBlows by one for each blow that struck at
        /// least one target, and OffHandHits by the number of targets struck. Nothing in this class
        /// resets them.
        /// </summary>
        public static int OffHandHits;

        // ====================================================================
        // Whether a grip passive is taken
        // ====================================================================

        /// <summary>The local player's stats.</summary>
        private static StatSet S => Progress.Current?.Stats;

        /// <summary>
        /// With no current progress or no stat set, every passive reads as not taken, so no grip
        /// rule applies before a character is loaded.
        /// </summary>
        private static bool Has(Stat s) => S?.Has(s) ?? false;

        /// <summary>
        /// Read afresh from the current stats on every call, so the grip rules follow the passive
        /// as soon as it is gained or lost.
        /// </summary>
        public static bool Heavy => Has(Stat.HeavyGrip);
        public static bool StaffShield => Has(Stat.StaffShield);

        /// <summary>A staff in one hand with a shield in the other, allowed by the Staff and Shield passive.</summary>
        private static bool StaffWithShield(ItemDrop.ItemData weapon, ItemDrop.ItemData other) =>
            StaffShield && IsStaff(weapon) && IsShield(other);

        /// <summary>Free Pair: any two one-handed weapons may be wielded together.</summary>
        public static bool Free => Has(Stat.FreeDualWield);

        // ====================================================================
        // Which items it applies to
        // ====================================================================

        private static ItemDrop.ItemData.ItemType TypeOf(ItemDrop.ItemData it) =>
            it?.m_shared == null ? ItemDrop.ItemData.ItemType.None : it.m_shared.m_itemType;

        /// <summary>A one-handed weapon.</summary>
        private static bool IsOneHand(ItemDrop.ItemData it) => TypeOf(it) == ItemDrop.ItemData.ItemType.OneHandedWeapon;

        /// <summary>A two-handed weapon that is not a fist weapon.</summary>
        private static bool IsTwoHand(ItemDrop.ItemData it) =>
            TypeOf(it) == ItemDrop.ItemData.ItemType.TwoHandedWeapon && !WeaponAffixes.IsFistWeapon(it);

        /// <summary>
        /// Not a thing to swing: a whistle, or an item whose attack is absent or of no type.
        /// </summary>
        private static bool NoAttack(ItemDrop.ItemData it) =>
            it?.m_shared != null
            && (Companions.IsWhistle(it) || it.m_shared.m_attack == null
                || it.m_shared.m_attack.m_attackType == Attack.AttackType.None);

        /// <summary>A shield.</summary>
        private static bool IsShield(ItemDrop.ItemData it) => TypeOf(it) == ItemDrop.ItemData.ItemType.Shield;

        /// <summary>A torch.</summary>
        private static bool IsTorch(ItemDrop.ItemData it) => TypeOf(it) == ItemDrop.ItemData.ItemType.Torch;

        /// <summary>
        /// A staff to channel through.
        /// </summary>
        public static bool IsStaff(ItemDrop.ItemData it)
        {
            // A null item is not a staff. Otherwise the weapon kind decides, so any item that
            // WeaponAffixes classes as elemental or blood magic counts as a staff, whatever its
            // item type.
            if (it == null)
            {
                return false;
            }

            WeaponKind kind = WeaponAffixes.For(it, false, false, null).Kind;
            return kind == WeaponKind.ElementalMagic || kind == WeaponKind.BloodMagic;
        }

        /// <summary>A weapon one hand can manage alone.</summary>
        private static bool OneHandable(ItemDrop.ItemData it) => IsOneHand(it) || (Heavy && IsTwoHand(it));

        /// <summary>
        /// Whether the local player holds <paramref name="it" /> in one hand: a two-handed weapon other
        /// than a staff, with Heavy Grip taken.
        /// </summary>
        public static bool HeldInOneHand(ItemDrop.ItemData it) => Heavy && IsTwoHand(it) && !IsStaff(it);

        /// <summary>
        /// The same question asked with the stats in <paramref name="s" /> instead of the player's.
        /// </summary>
        public static bool HeldInOneHand(ItemDrop.ItemData item, StatSet s) =>
            s != null && s.Has(Stat.HeavyGrip) && IsTwoHand(item) && !IsStaff(item);

        /// <summary>
        /// True when a passive allows the pair: Free Pair, or Berserker's axe pair.
        /// </summary>
        private static bool PairAllowed(ItemDrop.ItemData a, ItemDrop.ItemData b)
        {
            // With Free Pair taken, any two items pass this check. Without it, only what
            // Berserker.AxePair accepts. Pairable adds the checks on the items themselves.
            return Free || Berserker.AxePair(a, b);
        }

        /// <summary>
        /// Two distinct weapons, each manageable with one hand, that may be held together. Two staves
        /// never pair.
        /// </summary>
        private static bool Pairable(ItemDrop.ItemData a, ItemDrop.ItemData b)
        {
            // PairAllowed is asked first. A pair fails on a null item, on the same item twice, on
            // an item that is neither one-handed nor a two-hander under Heavy Grip, and on two
            // staves. Example: without Heavy Grip, a one-handed sword and a two-handed axe fail,
            // because the axe is not one-handable, even when Free Pair is taken.
            return PairAllowed(a, b) && a != null && b != null && a != b
                   && OneHandable(a) && OneHandable(b) && !(IsStaff(a) && IsStaff(b));
        }

        /// <summary>
        /// Whether <paramref name="item" /> would pair with the single weapon already in the player's
        /// hands.
        /// </summary>
        public static bool FitsBeside(Humanoid h, ItemDrop.ItemData item)
        {
            // With a trinket in the hand, or no humanoid or item, nothing fits beside.
            if (h == null || item == null || Trinkets.HandOccupied) return false;

            // Only the left hand is filled, so the new item would join the left-hand item.
            if (h.m_rightItem == null && h.m_leftItem != null)
            {
                return Pairable(item, h.m_leftItem) && (IsOneHand(h.m_leftItem) || IsTwoHand(h.m_leftItem));
            }

            // Only the right hand is filled, so the new item would join the right-hand weapon.
            if (h.m_leftItem == null && h.m_rightItem != null)
            {
                return Pairable(item, h.m_rightItem);
            }

            // With both hands full or both empty, there is no single held weapon to fit beside.
            return false;
        }

        // ====================================================================
        // While a pair is up
        // ====================================================================

        /// <summary>
        /// Whether <paramref name="item" /> is one half of a pair the humanoid holds.
        /// </summary>
        public static bool InPair(Humanoid h, ItemDrop.ItemData item)
        {
            // The asking flag is set while PairAllowed runs. If that call leads back into InPair,
            // the inner call returns false instead of recursing.
            if (asking || h == null || item == null) return false;

            ItemDrop.ItemData right = h.m_rightItem;
            ItemDrop.ItemData off = OffHand(h);
            // The item must be one of the two distinct weapons now held.
            if (off == null || right == null || off == right || (item != off && item != right))
            {
                return false;
            }

            asking = true;
            try
            {
                return PairAllowed(right, off);
            }
            finally
            {
                // Cleared in finally, so an exception thrown from PairAllowed cannot leave every
                // later call on this thread answering false.
                asking = false;
            }
        }

        /// <summary>
        /// The off-hand (left) item, if two one-handed weapons are up.
        /// </summary>
        public static ItemDrop.ItemData OffHand(Humanoid h)
        {
            if (h == null) return null;

            ItemDrop.ItemData left = h.m_leftItem;
            ItemDrop.ItemData right = h.m_rightItem;

            // Both hands must hold a one-handed weapon or a non-fist two-hander. No passive is
            // checked here, so the left item is returned even for a pair that PairAllowed would
            // reject. Callers check that themselves.
            return (left != null) && (IsOneHand(left) || IsTwoHand(left))
                   && (right != null) && (IsOneHand(right) || IsTwoHand(right))
                ? left
                : null;
        }

        /// <summary>
        /// Remove comes before Add because ConditionalWeakTable.Add throws on a key already
        /// present. Equipping the same item again gives it a fresh, higher stamp.
        /// </summary>
        private static void Stamp(ItemDrop.ItemData it)
        {
            equippedAt.Remove(it);
            // Boxed in a one-element array because ConditionalWeakTable values must be reference
            // types.
            equippedAt.Add(it, new float[] { ++stampSeq });
        }

        /// <summary>When <paramref name="it" /> was last equipped, in equip order; 0 if never.</summary>
        public static float EquippedAt(ItemDrop.ItemData it)
        {
            // An item never stamped reads 0. Stamps start at 1, so such an item counts as older
            // than any equipped one in Equip's comparison.
            if (it == null || !equippedAt.TryGetValue(it, out float[] stamp))
            {
                return 0f;
            }

            return stamp[0];
        }

        // ====================================================================
        // Filling and emptying the hands
        // ====================================================================
        /// <summary>
        /// Unequips the left-hand item when it no longer fits beside what is in the right hand: a
        /// weapon that does not pair, or anything beside a two-hander without Heavy Grip (unless it is a
        /// shield beside a staff with Staff and Shield).
        /// </summary>
        public static void Refresh()
        {
            // Does nothing when there is no local player.
            Player player = Player.m_localPlayer;
            if (player == null) return;

            ItemDrop.ItemData left = player.m_leftItem;
            ItemDrop.ItemData right = player.m_rightItem;

            // Two held weapons that no longer pair, for example after Free Pair is lost: the left
            // one is unequipped.
            if ((IsOneHand(left) || IsTwoHand(left))
                && (IsOneHand(right) || IsTwoHand(right))
                && !Pairable(right, left))
            {
                player.UnequipItem(left, true);
            }
            else if (IsTwoHand(right) && left != null
                     && !Heavy && !StaffWithShield(right, left))
            {
                // Without Heavy Grip, anything beside a two-hander is unequipped, except a shield
                // beside a staff while Staff and Shield is taken. With Heavy Grip, a shield or
                // torch beside a two-hander stays.
                player.UnequipItem(left, true);
            }
        }

        /// <summary>A melee attack: horizontal, vertical or area.</summary>
        private static bool Melee(Attack a)
        {
            // Area attacks count as melee but not as a swing. PairSwing still records them as
            // paired, but Swing leaves them out, so they keep their own animation and arc.
            return a != null && (a.m_attackType == Attack.AttackType.Horizontal
                                 || a.m_attackType == Attack.AttackType.Vertical
                                 || a.m_attackType == Attack.AttackType.Area);
        }

        /// <summary>A swing: horizontal or vertical.</summary>
        private static bool Swing(Attack a)
        {
            return a != null && (a.m_attackType == Attack.AttackType.Horizontal
                                 || a.m_attackType == Attack.AttackType.Vertical);
        }

        /// <summary>
        /// The melee attack the off-hand weapon swings with: its secondary if asked for and melee,
        /// otherwise its primary; null if neither is melee.
        /// </summary>
        private static Attack OwnSwing(ItemDrop.ItemData off, bool secondary)
        {
            // Example: a secondary is asked for but the off-hand weapon's secondary is ranged, so
            // it falls back to the primary. If the primary is not melee either, the result is
            // null, and the weapon cannot join a paired swing.
            ItemDrop.ItemData.SharedData shared = off?.m_shared;
            if (shared == null)
            {
                return null;
            }

            // The secondary comes from AltAttacks.Own. For the fallback, a primary from
            // AltAttacks.OwnPrimary takes precedence over the shared m_attack.
            Attack attack = secondary ? AltAttacks.Own(shared) : null;
            if (!Melee(attack))
            {
                attack = AltAttacks.OwnPrimary(shared) ?? shared.m_attack;
            }

            return Melee(attack) ? attack : null;
        }

        /// <summary>Whether <paramref name="a" /> is a paired swing.</summary>
        public static bool IsPairAttack(Attack a)
        {
            // Being in pairAttacks, which PairSwing's prefix fills, is what marks an attack as
            // paired.
            return a != null && pairAttacks.TryGetValue(a, out _);
        }

        /// <summary>The off-hand weapon that swings along with <paramref name="a" />, if any.</summary>
        public static ItemDrop.ItemData PairedOff(Attack a)
        {
            // A null attack, or one never recorded by PairSwing, has no paired weapon.
            if (a == null || !pairAttacks.TryGetValue(a, out Pair pair))
            {
                return null;
            }

            return pair.Off;
        }

        /// <summary>
        /// The weapon in the other hand that swings together with <paramref name="item" />, if the two
        /// form a pair that both can swing.
        /// </summary>
        public static ItemDrop.ItemData SwingsWith(Humanoid h, ItemDrop.ItemData item)
        {
            ItemDrop.ItemData off = OffHand(h);
            ItemDrop.ItemData right = h?.m_rightItem;
            // The humanoid must hold two distinct weapons, and item must be one of them.
            if (off == null || right == null || off == right || item == null || (item != off && item != right))
            {
                return null;
            }

            // Three conditions must hold: a passive allows the pair, the off-hand weapon has a
            // melee swing of its own, and the right-hand weapon's primary is melee. The right-hand
            // weapon's secondary is never consulted here.
            if (!PairAllowed(right, off) || OwnSwing(off, false) == null
                || !Melee(AltAttacks.OwnPrimary(right.m_shared) ?? right.m_shared.m_attack))
            {
                return null;
            }

            // Returns the other hand's weapon: the off-hand weapon when asked about the right, and
            // the right weapon when asked about the off-hand.
            return item != right ? right : off;
        }

        /// <summary>The stamina the off-hand weapon's own swing costs.</summary>
        public static float OffCost(Humanoid h, ItemDrop.ItemData off, bool secondary)
        {
            // Wraps the arguments in a Pair so callers outside this class get the same costing
            // that PairCost uses.
            return OffCost(h, new Pair { Off = off, Secondary = secondary });
        }

        private static float OffCost(Humanoid h, Pair pair)
        {
            // No melee swing, or one that costs nothing, adds no stamina.
            Attack attack = OwnSwing(pair.Off, pair.Secondary);
            if (attack == null || attack.m_attackStamina <= 0f)
            {
                return 0f;
            }

            // Costed as an attack made by the off-hand weapon, so its own discounts apply.
            Attack probe = attack.Clone();
            probe.m_character = h;
            probe.m_weapon = pair.Off;
            // The previous values are saved and restored, not cleared, so a costing nested inside
            // another override gives the outer value back.
            ItemDrop.ItemData previousOverride = WeaponAffixes.Override;
            bool? previousAssume = SecondaryAttacks.Assume;
            WeaponAffixes.Override = pair.Off;
            // Assume is true only when the chosen attack is a real secondary. If OwnSwing fell
            // back to the primary, Assume is false even though the paired swing was a secondary.
            SecondaryAttacks.Assume = pair.Secondary
                                      && attack != (AltAttacks.OwnPrimary(pair.Off.m_shared) ?? pair.Off.m_shared.m_attack);
            try
            {
                // HeavyGripCost's postfix also runs on this call. So with Heavy Grip, a two-handed
                // off-hand weapon held beside a right-hand weapon adds its surcharge to this cost
                // too. Clamped so a negative result never lowers the paired swing's cost.
                return Mathf.Max(0f, probe.GetAttackStamina());
            }
            finally
            {
                // Restored in finally, so an exception in the costing cannot leave the off-hand
                // override in force for later costs and hits.
                WeaponAffixes.Override = previousOverride;
                SecondaryAttacks.Assume = previousAssume;
            }
        }

        /// <summary>Tooltip row naming the weapon an equipped item swings along with.</summary>
        private static IEnumerable<KeyValuePair<string, string>> PairRows(ItemDrop.ItemData item)
        {
            Player player = Player.m_localPlayer;
            // Only an equipped item with a local player present gets the row. Other tooltips get
            // none.
            if (player == null || item == null || !item.m_equipped)
            {
                yield break;
            }

            ItemDrop.ItemData partner = SwingsWith(player, item);
            if (partner == null)
            {
                yield break;
            }

            // Label and value come from L.Id with English fallbacks. The partner's m_name is
            // passed through Localization.instance.Localize before it fills the value.
            yield return new KeyValuePair<string, string>(
                L.Id("grips.pair.label", "Paired swing"),
                string.Format(L.Id("grips.pair.value", "hits along with {0}"),
                    Localization.instance.Localize(partner.m_shared.m_name)));
        }

        /// <summary>
        /// A two-hander swung while the other hand holds something costs more stamina with Heavy Grip.
        /// </summary>
        [HarmonyPatch(typeof(Attack), nameof(Attack.GetAttackStamina))]
        private static class HeavyGripCost
        {
            /// <summary>
            /// Runs last among the postfixes on GetAttackStamina. Free attacks, other characters
            /// and players without Heavy Grip keep their cost unchanged.
            /// </summary>
            [HarmonyPriority(Priority.Last)]
            private static void Postfix(Attack __instance, ref float __result)
            {
                Humanoid character = __instance?.m_character;
                if (__result <= 0f || character == null || character != Player.m_localPlayer || !Heavy)
                {
                    return;
                }

                ItemDrop.ItemData weapon = __instance.m_weapon;
                if (!IsTwoHand(weapon))
                {
                    return;
                }

                // The other hand is the left when the weapon is in the right, and otherwise the
                // right. An empty other hand, or the same item in both, means no surcharge.
                ItemDrop.ItemData other = character.m_rightItem == weapon ? character.m_leftItem : character.m_rightItem;
                if (other == null || other == weapon)
                {
                    return;
                }

                // Example: a tunable of 0.5 turns a cost of 20 into 30. A negative tunable is
                // clamped to 0, so this step never lowers the cost.
                __result *= 1f + Mathf.Max(0f, Tunables.Of("heavygrip.stamina"));
            }
        }

        /// <summary>
        /// The prefix takes an item out of a hand field before the game's equip runs and records it
        /// in a Kept. The postfix writes it back and restores its m_equipped flag.
        /// </summary>
        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.EquipItem))]
        private static class Equip
        {
            /// <summary>
            /// Right or Left holds the item set aside. ToLeft marks a new weapon meant for the left
            /// hand; TorchLeft marks a torch meant for the left beside a two-hander.
            /// </summary>
            private sealed class Kept
            {
                public ItemDrop.ItemData Right;
                public ItemDrop.ItemData Left;
                public bool ToLeft;
                public bool TorchLeft;
            }

            private static void Prefix(Humanoid __instance, ItemDrop.ItemData item, out Kept __state)
            {
                // A null state tells the postfix there is nothing to restore.
                __state = null;

                // Only the local player is handled. Items that ThrownSlots.Locked reports are left
                // to the game.
                if (__instance != Player.m_localPlayer || item?.m_shared == null || ThrownSlots.Locked(item))
                {
                    return;
                }

                ItemDrop.ItemData right = __instance.m_rightItem;
                ItemDrop.ItemData left = __instance.m_leftItem;

                // Already held: nothing to rearrange.
                if (right == item || left == item)
                {
                    return;
                }

                // Free Pair with a no-attack item in the right hand: the left weapon is set aside
                // while the new one is equipped, then put back.
                if (!Trinkets.HandOccupied && Free && NoAttack(right) && !NoAttack(item)
                    && left != null && (IsOneHand(left) || IsTwoHand(left)) && Pairable(item, left))
                {
                    // Only the hand field is cleared. The postfix writes the left weapon back if
                    // the left hand is still empty afterwards.
                    __state = new Kept { Left = left };
                    __instance.m_leftItem = null;
                    return;
                }

                // Both hands hold weapons that pair with the new one: the older right-hand weapon is
                // replaced, the left one is set aside and put back.
                if (!Trinkets.HandOccupied && left != null && !NoAttack(right) && !NoAttack(left)
                    && Pairable(item, right) && Pairable(item, left) && Pairable(right, left)
                    && EquippedAt(right) < EquippedAt(left))
                {
                    // Example: the right weapon is stamped 3 and the left 5, so the right is
                    // older; the new weapon replaces it and the left is kept. Were the left older,
                    // this case is skipped, and the next one sends the new weapon to the left in
                    // its place.
                    __state = new Kept { Left = left };
                    __instance.m_leftItem = null;
                    return;
                }

                // The new weapon pairs with the right-hand one: it goes to the left hand.
                if (!Trinkets.HandOccupied && Pairable(item, right)
                    && (left == null || IsOneHand(left) || IsTwoHand(left)))
                {
                    // The right weapon is taken out of its field. If the new item lands in the
                    // right hand, the postfix moves it to the left, unequipping whatever was
                    // there, and then restores the right weapon.
                    __state = new Kept { Right = right, ToLeft = true };
                    __instance.m_rightItem = null;
                    return;
                }

                // Right hand empty and the new weapon pairs with the left one: the left one is
                // set aside and put back.
                if (!Trinkets.HandOccupied && right == null && Pairable(item, left)
                    && (IsOneHand(left) || IsTwoHand(left)))
                {
                    // The left weapon returns to the left hand after the new one is equipped, so
                    // the new weapon ends up on the right.
                    __state = new Kept { Left = left };
                    __instance.m_leftItem = null;
                    return;
                }

                // A weapon that could have paired but did not: say why.
                if (OneHandable(item) && (IsOneHand(right) || IsTwoHand(right)) && right != item
                    && !NoAttack(right))
                {
                    // The message is shown only when a trinket blocks a pair that would otherwise
                    // form. Under Free Pair, any other failure is logged once with the details.
                    if (Pairable(item, right) && Trinkets.HandOccupied)
                    {
                        __instance.Message(MessageHud.MessageType.TopLeft,
                            L.Id("ui.trinket.hand-busy",
                                "The trinket occupies the shield hand."));
                    }
                    else if (Free)
                    {
                        LogOnce.Say("[Grips] no pair", $"Free Pair held, but {item.m_shared.m_name} ({TypeOf(item)}) "
                            + $"did not pair with {right.m_shared.m_name} ({TypeOf(right)}): "
                            + $"pairable {Pairable(item, right)}, staves {IsStaff(item)}/{IsStaff(right)}, "
                            + $"off hand {(left != null ? left.m_shared.m_name + " (" + TypeOf(left) + ")" : "-")}, "
                            + $"trinket in hand {Trinkets.HandOccupied}, heavy grip {Heavy}", false);
                    }
                }

                // Without either grip passive, the two-hander cases below never apply, and the
                // game equips as usual.
                if (!Heavy && !StaffShield)
                {
                    return;
                }

                // A two-hander coming up keeps what is in the left hand.
                if (IsTwoHand(item) && left != null
                    && (Heavy
                        ? (IsShield(left) || IsTorch(left) || Pairable(item, left))
                        : StaffWithShield(item, left)))
                {
                    // With Heavy Grip, a shield, a torch or a weapon that pairs stays in the left
                    // hand. With only Staff and Shield, just a shield beside a staff stays.
                    __state = new Kept { Left = left };
                    __instance.m_leftItem = null;
                    return;
                }

                // A shield or torch coming up beside a two-hander keeps the two-hander in the right hand.
                if (IsTwoHand(right) && (Heavy
                        ? (IsShield(item) || (IsTorch(item) && (left == null || IsTorch(left))))
                        : StaffWithShield(right, item)))
                {
                    // A shield always qualifies. A torch qualifies only when the left hand is
                    // empty or already holds a torch. TorchLeft sends the postfix down the same
                    // move-left path as ToLeft. For a shield only the right weapon is restored,
                    // and the shield stays where the game put it.
                    __state = new Kept { Right = right, TorchLeft = IsTorch(item) };
                    __instance.m_rightItem = null;
                }
            }

            /// <summary>
            /// Puts the set-aside item back: the new item moves to the left hand when it was meant to
            /// go there, and the kept item returns to its hand.
            /// </summary>
            private static void Postfix(Humanoid __instance, ItemDrop.ItemData item, bool __result, Kept __state)
            {
                // Every successful equip by the local player is stamped, whether or not a hand was
                // rearranged.
                if (__result && item != null && __instance == Player.m_localPlayer)
                {
                    Stamp(item);
                }

                if (__state == null)
                {
                    return;
                }

                // ToLeft and TorchLeft share one path: the new item moves left, and the kept right
                // weapon returns.
                if (__state.ToLeft || __state.TorchLeft)
                {
                    // The new item landed in the right hand: move it to the left, unequipping
                    // whatever was there.
                    if (__result && __instance.m_rightItem == item)
                    {
                        ItemDrop.ItemData stray = __instance.m_leftItem;
                        if (stray != null && stray != item)
                        {
                            __instance.UnequipItem(stray, false);
                        }

                        // The item is assigned directly, so no equip rule runs for the left hand.
                        __instance.m_leftItem = item;
                    }

                    // The right weapon is restored even when the equip failed, so it is not left
                    // out of the hand. Its m_equipped flag is set to match the hand field.
                    __instance.m_rightItem = __state.Right;
                    if (__state.Right != null)
                    {
                        __state.Right.m_equipped = true;
                    }
                }
                else if (__state.Right != null)
                {
                    // A shield came up beside a two-hander, so only the right weapon needs
                    // restoring.
                    __instance.m_rightItem = __state.Right;
                    __state.Right.m_equipped = true;
                }
                else if (__state.Left != null && __instance.m_leftItem == null)
                {
                    // The kept left item returns only if the left hand is still empty after the
                    // equip.
                    __instance.m_leftItem = __state.Left;
                    __state.Left.m_equipped = true;
                }

                // Called once all the hand fields are final.
                __instance.SetupEquipment();
            }
        }

        /// <summary>
        /// Looked up once. PairStance does nothing if the method is not found.
        /// </summary>
        private static readonly MethodInfo setState =
            AccessTools.Method(typeof(Humanoid), "SetAnimationState");

        /// <summary>A pair is held in the dual-knives or dual-axes stance.</summary>
        [HarmonyPatch(typeof(Humanoid), "SetupAnimationState")]
        private static class PairStance
        {
            private static void Postfix(Humanoid __instance)
            {
                // Only the owner of the network view sets the stance.
                if (setState == null || __instance == null || __instance.m_nview == null
                    || !__instance.m_nview.IsOwner())
                {
                    return;
                }

                ItemDrop.ItemData off = OffHand(__instance);
                ItemDrop.ItemData right = __instance.m_rightItem;
                if (off == null || right == null || off == right)
                {
                    return;
                }

                // The knives stance is used only when both weapons are knives. Any other pair uses
                // the dual-axes stance.
                bool knives = WeaponAffixes.For(right, false, false, null).Kind == WeaponKind.Knives
                              && WeaponAffixes.For(off, false, false, null).Kind == WeaponKind.Knives;
                setState.Invoke(__instance, new object[]
                {
                    knives ? ItemDrop.ItemData.AnimationState.Knives : ItemDrop.ItemData.AnimationState.DualAxes
                });
            }
        }

        [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Awake))]
        private static class RegisterRows
        {
            private static void Postfix()
            {
                // The Contains check keeps repeated Awake calls from adding PairRows twice.
                if (!ItemTooltip.PropertyRows.Contains(PairRows))
                {
                    ItemTooltip.PropertyRows.Add(PairRows);
                }
            }
        }

        // ====================================================================
        // A weapon in each hand is two swings
        // ====================================================================

        /// <summary>The off-hand weapon of a paired swing, and whether the swing is a secondary.</summary>
        private sealed class Pair
        {
            public ItemDrop.ItemData Off;
            /// <summary>
            /// True when PairSwing judged the right-hand attack to be a secondary. OffCost then
            /// prefers the off-hand weapon's secondary.
            /// </summary>
            public bool Secondary;
        }

        /// <summary>
        /// Keyed weakly by Attack, so a record lasts only as long as its attack object and needs no
        /// cleanup.
        /// </summary>
        private static readonly ConditionalWeakTable<Attack, Pair> pairAttacks =
            new ConditionalWeakTable<Attack, Pair>();

        [HarmonyPatch(typeof(Attack), nameof(Attack.Start))]
        private static class PairSwing
        {
            /// <summary>
            /// Marks a melee attack of the right-hand weapon as a paired swing when the left hand holds
            /// a weapon it pairs with, and plays it with the dual-knives or dual-axes animation.
            /// </summary>
            [HarmonyPriority(Priority.Low)]
            private static void Prefix(Attack __instance, Humanoid character, ItemDrop.ItemData weapon)
            {
                // Only the local player's melee attacks with the right-hand weapon are considered.
                if (character != Player.m_localPlayer || weapon == null
                    || weapon != character.m_rightItem || !Melee(__instance))
                {
                    return;
                }

                ItemDrop.ItemData off = OffHand(character);
                // The pair must be allowed by a passive, and the off-hand weapon needs a melee
                // primary of its own.
                if (off == null || !PairAllowed(weapon, off) || OwnSwing(off, false) == null)
                {
                    return;
                }

                // An attack made by AltAttacks keeps its own animation.
                bool guard = AltAttacks.MadeBy(__instance) != null;

                // Whether this is the weapon's secondary attack.
                Attack secondary = guard ? null : weapon.m_shared.m_secondaryAttack;
                // Without AltAttacks, a secondary is recognised by its animation: it must match
                // the weapon's secondary and differ from its primary. A weapon whose two attacks
                // share one animation therefore always counts as a primary.
                bool doing = secondary != null && __instance.m_attackAnimation == secondary.m_attackAnimation
                             && secondary.m_attackAnimation != weapon.m_shared.m_attack.m_attackAnimation;
                if (guard)
                {
                    // For an attack made by AltAttacks, it counts as a secondary when it is the
                    // weapon's secondary itself or shares its animation.
                    doing = ReferenceEquals(__instance, weapon.m_shared.m_secondaryAttack) ||
                            (weapon.m_shared.m_secondaryAttack != null
                             && __instance.m_attackAnimation == weapon.m_shared.m_secondaryAttack.m_attackAnimation);
                }

                // Area attacks and AltAttacks attacks keep their own animation, chain and arc.
                if (!guard && Swing(__instance))
                {
                    bool knifeRight = WeaponAffixes.For(weapon, false, false, null).Kind == WeaponKind.Knives
                                      && WeaponAffixes.For(off, false, false, null).Kind == WeaponKind.Knives;
                    __instance.m_attackAnimation = knifeRight
                        ? (doing ? "dual_knives_secondary" : "dual_knives")
                        : (doing ? "dualaxes_secondary" : "dualaxes");
                    // A secondary plays as one unchained swing. A primary chains 3 steps for
                    // knives and 4 for other pairs. The arc below widens, for example from 45 to
                    // 60 degrees with knives or to 90 with axes, and a wider arc is kept.
                    __instance.m_attackChainLevels = doing ? 0 : knifeRight ? 3 : 4;
                    __instance.m_attackRandomAnimations = 0;
                    // A swing of two weapons covers a wider arc.
                    __instance.m_attackAngle = Mathf.Max(__instance.m_attackAngle, knifeRight ? 60f : 90f);
                }

                // Remove comes before Add because Add throws on a key already present, as when the
                // same Attack object starts again.
                pairAttacks.Remove(__instance);
                pairAttacks.Add(__instance, new Pair { Off = off, Secondary = doing });
            }
        }

        [HarmonyPatch(typeof(Attack), nameof(Attack.GetAttackStamina))]
        private static class PairCost
        {
            /// <summary>
            /// A paired swing also costs the off-hand weapon's own swing, scaled by a tunable.
            /// </summary>
            [HarmonyPriority(Priority.Last)]
            private static void Postfix(Attack __instance, ref float __result)
            {
                // Only attacks that PairSwing recorded pay the extra cost.
                if (__result <= 0f || !pairAttacks.TryGetValue(__instance, out Pair pair))
                {
                    return;
                }

                Humanoid character = __instance.m_character;
                if (character == null || character != Player.m_localPlayer)
                {
                    return;
                }

                // Example: a main cost of 15, an off-hand swing of 10 and a tunable of 0.5 give
                // 20. A negative tunable is clamped to 0.
                __result += OffCost(character, pair) * Mathf.Max(0f, Tunables.Of("dual.offhand-stamina"));
            }
        }

        [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
        private static class SwingVictims
        {
            /// <summary>
            /// Collects what the paired swing itself hits, so the off-hand blow can strike the same
            /// targets.
            /// </summary>
            [HarmonyPriority(Priority.First)]
            private static void Prefix(Character __instance, HitData hit)
            {
                // Collects only while a paired swing is open. Ranged hits are skipped, and so are
                // hits dealt while WeaponAffixes.Override is set; OffHandBlow sets that override
                // while the off-hand weapon delivers its own hits.
                if (swinging == null || __instance == null || hit == null || hit.m_ranged
                    || WeaponAffixes.Override != null)
                {
                    return;
                }

                Humanoid character = swinging.m_character;
                // The hit must come from the swinging character, and the current context must
                // carry no NotTheSwing tag, so follow-up hits add no targets.
                if (character == null || hit.GetAttacker() != character
                    || (HitContext.Current & NotTheSwing) != 0)
                {
                    return;
                }

                // Each target is recorded once, however many hits it takes.
                if (!victims.Contains(__instance))
                {
                    victims.Add(__instance);
                }
            }
        }

        [HarmonyPatch(typeof(Attack), nameof(Attack.OnAttackTrigger))]
        private static class OffHandBlow
        {
            /// <summary>
            /// Remembers the paired swing while its hits are being dealt.
            /// </summary>
            [HarmonyPriority(Priority.First)]
            private static void Prefix(Attack __instance)
            {
                // Clears whatever the last trigger left, so only this trigger's hits are
                // collected.
                victims.Clear();
                swinging = null;
                if (pairAttacks.TryGetValue(__instance, out _) && __instance.m_character == Player.m_localPlayer)
                {
                    swinging = __instance;
                }
            }

            /// <summary>
            /// The off-hand weapon strikes every hostile target the main swing hit, with its own damage
            /// and hit effect. The last swing of a chain hits harder and pushes further. Raises the
            /// off-hand weapon's skill and wears it down.
            /// </summary>
            [HarmonyPriority(Priority.Low)]
            private static void Postfix(Attack __instance)
            {
                // Acts only for the trigger that opened the window. Clearing swinging at once
                // stops the off-hand weapon's own hits from being collected.
                if (swinging != __instance || !pairAttacks.TryGetValue(__instance, out Pair pair))
                {
                    return;
                }

                swinging = null;

                Humanoid h = __instance.m_character;
                ItemDrop.ItemData off = pair.Off;
                // The off-hand weapon must still be in the left hand when the swing lands.
                if (h == null || h != Player.m_localPlayer || off == null || h.m_leftItem != off)
                {
                    return;
                }

                List<Character> targets = new List<Character>();
                foreach (Character victim in victims)
                {
                    // Targets are filtered again before the off-hand blow. The dead, non-hostile
                    // targets, those the off-hand weapon cannot hurt, and those in a dodge against
                    // a dodgeable weapon are skipped.
                    if (victim != null && !victim.IsDead() && HitBuilder.Hostile(h, victim)
                        && ThrownWeapons.WeaponCanHurt(off, victim)
                        && (!off.m_shared.m_dodgeable || !victim.IsDodgeInvincible()))
                    {
                        targets.Add(victim);
                    }
                }

                victims.Clear();

                bool sceptre = Sceptres.Is(off);
                // A sceptre still gets OffHandSmite, with an empty list, when the swing hit no
                // one.
                if (targets.Count == 0)
                {
                    if (sceptre)
                    {
                        Sceptres.OffHandSmite(h as Player, off, targets);
                    }

                    return;
                }

                // The blow is a clone of the main attack with the off-hand weapon set, so each hit
                // is built from the off-hand weapon.
                Attack blow = __instance.Clone();
                blow.m_weapon = off;
                // Example: with 4 chain levels, level 3 is the finisher. With 0 or 1 levels, as a
                // paired secondary has, no swing is a finisher.
                bool finisher = __instance.m_attackChainLevels > 1
                                && __instance.m_currentAttackCainLevel == __instance.m_attackChainLevels - 1;
                // A negative tunable is clamped to 0, which zeroes the damage of each hit that is
                // still delivered.
                float scale = Mathf.Max(0f, Tunables.Of("dual.offhand-damage"));
                int hits = 0;
                Character last = null;
                List<Character> struck = new List<Character>();

                ItemDrop.ItemData previousOverride = WeaponAffixes.Override;
                WeaponAffixes.Override = off;
                try
                {
                    foreach (Character target in targets)
                    {
                        if (target == null || target.IsDead())
                        {
                            continue;
                        }

                        // The hit point lies between the target's center and the player, moved off
                        // the center toward the player by the target's radius but by at most 0.6.
                        // Example: a radius of 1.0 places it 0.6 short of the center.
                        Vector3 direction = target.GetCenterPoint() - h.GetCenterPoint();
                        Vector3 point = target.GetCenterPoint()
                                        - direction.normalized * Mathf.Min(target.GetRadius(), 0.6f);
                        HitData hit = HitBuilder.Make(blow, target, point, direction, finisher ? 2f : 1f, HitTag.None);
                        if (sceptre)
                        {
                            hit.m_damage = Sceptres.PhysicalOf(hit.m_damage);
                        }

                        if (finisher)
                        {
                            hit.m_pushForce *= 1.2f;
                        }

                        // The damage is scaled only when the tunable is not 1.
                        if (!Mathf.Approximately(scale, 1f))
                        {
                            hit.m_damage.Modify(scale);
                        }

                        off.m_shared.m_hitEffect.Create(point, Quaternion.identity, null, 1f, -1, h.GetZDOID());
                        HitBuilder.Deliver(target, hit, HitTag.None);
                        // Adrenaline uses the main attack's value times each target's multiplier,
                        // once per target struck.
                        if (__instance.m_attackAdrenaline > 0f)
                        {
                            h.AddAdrenaline(__instance.m_attackAdrenaline * target.m_enemyAdrenalineMultiplier);
                        }

                        hits++;
                        last = target;
                        struck.Add(target);
                    }
                }
                finally
                {
                    // Restored in finally, so a failing delivery cannot leave later hits counted
                    // as off-hand hits.
                    WeaponAffixes.Override = previousOverride;
                }

                if (sceptre)
                {
                    // A sceptre receives the list of targets actually struck.
                    Sceptres.OffHandSmite(h as Player, off, struck);
                }

                // With nothing struck, the counters, skill and durability are left as they are.
                if (hits == 0)
                {
                    return;
                }

                OffHandBlows++;
                OffHandHits += hits;

                if (last != null)
                {
                    // The skill rises by 1.5 times the main attack's raise amount, once per blow,
                    // however many targets were struck.
                    h.RaiseSkill(off.m_shared.m_skillType, __instance.m_raiseSkillAmount * 1.5f);
                }

                if (off.m_shared.m_useDurability)
                {
                    // Wear is taken once per blow. Example: a drain of 1, a durability rate of 1
                    // and Saved of 0.25 remove 0.75.
                    off.m_durability -= off.m_shared.m_useDurabilityDrain * Game.m_durabilityRate
                                        * (1f - DurabilityAffixes.Saved(off));
                }
            }

            /// <summary>
            /// Harmony runs the finalizer whether or not OnAttackTrigger threw, so an exception
            /// cannot leave a swing window open for later Damage calls.
            /// </summary>
            private static void Finalizer(Attack __instance)
            {
                if (swinging == __instance)
                {
                    swinging = null;
                }
            }
        }
    }
}
