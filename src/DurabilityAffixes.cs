/*
 * Lets gear stats raise an item's durability and cut the wear it takes. Increased, Flat and
 * CharacterPart build durability bonuses from the item's own rolls, a configured baseline and rows
 * that apply only while the item is equipped. Saved turns the item's loss stat into a share of
 * wear to skip, and every wear patch reads it. Placement cost and time drain are scaled before the
 * game applies them. Repair, attack, block and armour wear are instead snapshotted in a Prefix and
 * partly given back through Refund in the Postfix.
 */
using HarmonyLib;
using PassiveTree.Loot;
using UnityEngine;

namespace PassiveTree;

/// <summary>
/// ilvl gear carries explicit <see cref="Stat.DurabilityPct"/> and
/// <see cref="Stat.DurabilityLossPct"/>; negative loss rolls reduce the wear taken.
/// </summary>
public static class DurabilityAffixes
{
    /// <summary>Gear that uses durability, apart from torches, tools, pickaxes and fishing rods.</summary>
    public static bool Gear(ItemDrop.ItemData it)
    {
        var s = it?.m_shared;
        if (s == null || !s.m_useDurability) return false;
        var t = s.m_itemType;
        if (t == ItemDrop.ItemData.ItemType.Torch || t == ItemDrop.ItemData.ItemType.Tool)
            return false;
        // Pickaxes and fishing rods carry no durability baseline
        if (s.m_skillType == Skills.SkillType.Pickaxes || ProjectileMods.IsFishingRod(s)) return false;
        return true;
    }

    /// <summary>Only gear actually in a hand and still in the character's inventory.</summary>
    public static bool Equipped(ItemDrop.ItemData it)
    {
        var s = it?.m_shared;
        var p = Player.m_localPlayer;
        // Items for which Resurrection.Is holds never count, and this is checked before the
        // living-weapon exception.
        if (s == null || p == null || !s.m_useDurability || Resurrection.Is(it)) return false;
        // Living weapons always count as equipped
        if (ForgeMaster.LivingWeapon(it)) return true;
        // The item needs both the equipped flag and presence in the local player's inventory; a
        // missing inventory counts as not held.
        return it.m_equipped && (p.GetInventory()?.ContainsItem(it) ?? false);
    }

    /// <summary>The forge's chips plus the equipped subject, limited to equipped rows.</summary>
    private static Subjects EquippedChips(ItemDrop.ItemData it)
    {
        var subjects = ForgeMaster.ChipsOf(it);
        subjects.Add(Subject.FromEquipped);
        return subjects.Slotted().Require(Subject.FromEquipped);
    }

    private static float EquippedRows(ItemDrop.ItemData it, Stat stat)
    {
        // Unequipped items get no equipped rows, and a player without progress data also yields 0.
        if (!Equipped(it)) return 0f;
        var set = Progress.Peek(Player.m_localPlayer)?.Stats;
        return set == null ? 0f : set.Get(stat, EquippedChips(it));
    }

    /// <summary>
    /// Character-tied increased durability: equipped rows plus owned and construct
    /// durability. Used both on gear and as the whole of <see cref="Increased"/> for
    /// items without durability.
    /// </summary>
    public static float CharacterPart(ItemDrop.ItemData it)
    {
        float p = EquippedRows(it, Stat.DurabilityPct);
        p += ForgeMaster.OwnedDurability(it);
        p += ForgeMaster.ConstructDurability(it);
        // The sum is floored at -0.9, so stacked negative sources can lower increased durability
        // by at most 90%.
        return Mathf.Max(-0.9f, p);
    }

    /// <summary>
    /// Increased durability: the configured baseline for durability gear, plus the
    /// item's own increased durability, plus the character part above. Items without
    /// durability get only the character part.
    /// </summary>
    public static float Increased(ItemDrop.ItemData it)
    {
        float gear = CharacterPart(it);
        // Items without durability get no item rolls. Torches, tools, pickaxes and fishing rods
        // keep their rolls but, per Gear, not the baseline.
        bool armed = !(it?.m_shared == null || !it.m_shared.m_useDurability);
        float ilvl = !armed ? 0f : GearEvaluator.Local(it, Stat.DurabilityPct, Form.Inc);
        // Baseline only for durability gear
        float baseline = Gear(it) ? Mathf.Max(0f, Tunables.Of("durability.base")) : 0f;
        // For example, a baseline of 0.2, an item roll of 0.1 and a character part of 0.05 sum to
        // 0.35.
        return baseline + ilvl + gear;
    }

    /// <summary>
    /// Flat max-durability affixes. Items without durability never carry it.
    /// </summary>
    public static float Flat(ItemDrop.ItemData it)
    {
        if (it?.m_shared == null || !it.m_shared.m_useDurability) return 0f;
        return GearEvaluator.Local(it, Stat.DurabilityPct, Form.Flat);
    }

    /// <summary>
    /// Share of wear that is not taken: the negated <c>DurabilityLossPct</c> from the
    /// item and equipped rows, clamped to 0..90%, or all of it when unbreakable.
    /// Every wear path below reads this.
    /// </summary>
    public static float Saved(ItemDrop.ItemData it)
        => Unbreakable(it) ? 1f : Mathf.Clamp(-(GearEvaluator.Local(it, Stat.DurabilityLossPct)
               + EquippedRows(it, Stat.DurabilityLossPct)), 0f, 0.9f);

    /// <summary>
    /// <c>Unbreakable</c>: the item never loses durability.
    /// </summary>
    public static bool Unbreakable(ItemDrop.ItemData it)
        => it != null && GearEvaluator.Local(it, Stat.Unbreakable) > 0f;

    /// <summary>
    /// Vanilla took its wear; give back the saved share. Wear from hits on the local
    /// player also passes through endurance.
    /// </summary>
    private static void Refund(ItemDrop.ItemData it, float before, Character incomingOn = null)
    {
        if (it == null || it.m_durability >= before) return;   // no use landed (or it was repaired meanwhile)
        // For example, with durability 100 before, 90 now and Saved at 0.3, wear is 10 and kept is
        // 7, so durability is set back to 93.
        var wear = before - it.m_durability;
        var kept = wear * (1f - Saved(it));
        // Only the local player's own incoming wear goes through endurance
        if (incomingOn != null && incomingOn == Player.m_localPlayer)
            kept = Endurance.WearAfter(Progress.Current?.Stats, before, kept);
        // Nothing is given back when endurance or a zero saving leaves all the wear kept.
        if (kept >= wear) return;
        // The result is capped at max durability, so a refund never overfills the item.
        it.m_durability = Mathf.Min(it.GetMaxDurability(), before - kept);
    }

    /// <summary>Building with a tool: the durability cost per placement is cut by the saving.</summary>
    [HarmonyPatch(typeof(Player), "GetPlaceDurability")]
    private static class PlaceWear
    {
        private static void Postfix(ItemDrop.ItemData tool, ref float __result)
        {
            // Zero or negative costs are left as they are; a 0.9 saving turns a cost of 10 into 1.
            if (__result > 0f) __result *= 1f - Saved(tool);
        }
    }

    /// <summary>Repairing with a tool: the tool's wear is cut by the saving.</summary>
    [HarmonyPatch(typeof(Player), nameof(Player.Repair), new[] { typeof(ItemDrop.ItemData), typeof(Piece) })]
    private static class RepairWear
    {
        // This snapshots the tool's durability before the repair, so Postfix can measure what the
        // repair cost.
        private static void Prefix(ItemDrop.ItemData toolItem, out float __state)
            => __state = toolItem.m_durability;

        private static void Postfix(ItemDrop.ItemData toolItem, float __state)
            => Refund(toolItem, __state);
    }

    /// <summary>
    /// Equipped gear (torches especially) uses up over time; the wear per second
    /// is cut by the saving. Local player only.
    /// </summary>
    [HarmonyPatch(typeof(Humanoid), "DrainEquipedItemDurability")]
    private static class TimeWear
    {
        private static void Prefix(Humanoid __instance, ItemDrop.ItemData item, ref float dt)
        {
            if (__instance == null || __instance != Player.m_localPlayer || item == null) return;
            // Scaling dt shrinks the drain for this tick; an unbreakable item gets a dt of 0 and
            // does not drain at all.
            dt *= 1f - Saved(item);
        }
    }

    /// <summary>Every attack entry that spends weapon durability; missing names are skipped.</summary>
    [HarmonyPatch]
    private static class Weapon
    {
        private static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            // A missing name is simply not patched
            string[] names =
            {
                "ProjectileAttackTriggered",
                "DoNonAttack",
                "DoAreaAttack", "DoMeleeAttack",
            };
            foreach (var n in names)
            {
                var m = AccessTools.Method(typeof(Attack), n);
                if (m != null) yield return m;
            }
        }

        /// <summary>
        /// A -1 snapshot marks an attack without a weapon, which Postfix skips.
        /// </summary>
        private static void Prefix(Attack __instance, out float __state)
            => __state = __instance?.m_weapon != null ? __instance.m_weapon.m_durability : -1f;

        private static void Postfix(Attack __instance, float __state)
        {
            if (__state >= 0f) Refund(__instance.m_weapon, __state);
        }
    }

    /// <summary>Block wear on the current blocker.</summary>
    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.BlockAttack))]
    private static class Block
    {
        private static void Prefix(Humanoid __instance, out (ItemDrop.ItemData, float) __state)
        {
            // The blocker and its durability are taken before the game applies block wear; with no
            // blocker, Postfix does nothing.
            var blocker = __instance != null ? __instance.GetCurrentBlocker() : null;
            __state = (blocker, blocker?.m_durability ?? 0f);
        }

        private static void Postfix(Humanoid __instance, (ItemDrop.ItemData, float) __state)
        {
            // Passing the blocking humanoid lets Refund apply endurance only when that humanoid is
            // the local player.
            if (__state.Item1 != null)
                Refund(__state.Item1, __state.Item2, __instance);
        }
    }

    /// <summary>Armour wear after you are hit — whichever pieces you carried.</summary>
    [HarmonyPatch(typeof(Player), nameof(Player.DamageArmorDurability))]
    private static class Armour
    {
        private static void Prefix(Player __instance,
            out System.Collections.Generic.List<(ItemDrop.ItemData, float)> __state)
        {
            // There is one entry per occupied armour slot (chest, legs, helmet, shoulders),
            // recorded before the game wears them.
            __state = new System.Collections.Generic.List<(ItemDrop.ItemData, float)>(4);
            foreach (var piece in new[]
            {
                __instance.m_chestItem, __instance.m_legItem, __instance.m_helmetItem, __instance.m_shoulderItem,
            })
                if (piece != null) __state.Add((piece, piece.m_durability));
        }

        private static void Postfix(Player __instance, System.Collections.Generic.List<(ItemDrop.ItemData, float)> __state)
        {
            // Each piece is refunded against its own snapshot. Endurance applies only when the hit
            // player is the local one.
            foreach (var (piece, before) in __state) Refund(piece, before, __instance);
        }
    }
}
