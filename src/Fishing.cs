/*
 * Applies the passive-tree stats to fishing through Harmony patches and gives each caught fish its
 * bonuses only once. A catch by float or a pickup by hand goes through Take, which marks the
 * fish's item data with CaughtKey and records its ItemDrop in a weak table, so a fish already
 * marked returns no Catch. The matching postfix hands that Catch to Landed, which rolls extra
 * fish, treasure and crafting hooks. The other patches raise a value around a vanilla method and
 * put it back afterwards (hook chance, reel speed), or adjust its result (stamina cost, bait
 * refund).
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;
namespace PassiveTree;
public static class Fishing
{
    /// <summary>
    /// Weak keys let destroyed fish drop out on their own; the Load postfix below reads this table
    /// to put the mark back.
    /// </summary>
    private static readonly ConditionalWeakTable<ItemDrop, object> claimed = new();
    private static StatSet S => Progress.Current?.Stats;
    private static float Get(Stat s) => S?.Get(s) ?? 0;
    private static float Get(Stat s, Subjects doing) => S?.Get(s, doing) ?? 0;
    private static bool HaveAngler() => Player.m_localPlayer != null;
    internal const string CaughtKey = "pt.fish.caught";

    /// <summary>
    /// Returns false only when the fish already carries CaughtKey. With no item data there is
    /// nothing to mark, so it returns true and the catch still counts.
    /// </summary>
    private static bool Claim(Fish fish)
    {
        var item = fish != null ? fish.GetComponent<ItemDrop>() : null;
        // Load runs first so the mark check sees the stored state, including a mark restored by
        // the Load postfix.
        item?.Load();
        var data = item != null ? item.m_itemData : null;
        if (data == null) return true;
        data.m_customData ??= new Dictionary<string, string>();
        if (data.m_customData.ContainsKey(CaughtKey)) return false;
        data.m_customData[CaughtKey] = "1";
        return true;
    }

    /// <summary>
    /// Reverses Claim and Remember when a hand pickup fails, so a later pickup of the same fish can
    /// still count.
    /// </summary>
    private static void Unclaim(Fish fish)
    {
        var item = fish != null ? fish.GetComponent<ItemDrop>() : null;
        if (item == null) return;
        claimed.Remove(item);
        item.m_itemData?.m_customData?.Remove(CaughtKey);
    }

    private static void Remember(Fish fish)
    {
        var item = fish != null ? fish.GetComponent<ItemDrop>() : null;
        if (item == null) return;
        // ConditionalWeakTable.Add throws on a key it already holds, so any old entry is removed
        // first.
        claimed.Remove(item);
        claimed.Add(item, null);
        // Only the network owner saves, which writes the mark into the fish's shared data.
        if (item.m_nview != null && item.m_nview.IsValid() && item.m_nview.IsOwner()) item.Save();
    }
    internal sealed class Catch
    {
        public string Name;
        public GameObject Prefab;
        public ItemDrop.ItemData Item;
    }

    private static Catch Take(Fish fish)
    {
        if (fish == null || !Claim(fish)) return null;
        Remember(fish);
        string name = Utils.GetPrefabName(fish.gameObject);
        var pickup = fish.m_pickupItem;
        // The prefab is taken from the pickup item when the fish has one, so extra copies are the
        // pickup item and not the live fish.
        var prefab = ZNetScene.instance?.GetPrefab(Utils.GetPrefabName(pickup != null ? pickup : fish.gameObject));
        return new Catch { Name = name, Prefab = prefab, Item = (pickup != null ? pickup : fish.gameObject).GetComponent<ItemDrop>()?.m_itemData };
    }

    /// <summary>
    /// Adds the extra-chance stat for slotted fish catches to a bonus per rested stack.
    /// </summary>
    internal static float ExtraChance()
        => Get(Stat.ExtraChance, Subjects.Of(new[] { Subject.FishCatch }).Slotted()) + Rested.Of(Stat.RestedFishPerStack);

    private static void Landed(Player p, Catch c)
    {
        if (p == null || c == null) return;
        Events.Mark(Trigger.Catch);
        // ChainRolls.Roll turns the chance into a count of extra fish, and nothing is spawned when
        // it is zero.
        int extra = ChainRolls.Roll(ExtraChance());
        if (extra > 0 && c.Prefab != null) ExtraFish(p, c, extra);
        TradeMechanics.FishTreasure(p, c.Item);
        CraftWorkHooks.FishLanded(p, c.Name);
    }

    /// <summary>
    /// Each extra fish is a one-item clone marked caught and bonus. For example, with extra 3 and
    /// room for one item, added is 1: one is bagged and two are dropped at the player.
    /// </summary>
    private static void ExtraFish(Player p, Catch c, int extra)
    {
        var inv = p.GetInventory();
        int added = 0;
        for (int i = 0; i < extra && inv != null; i++)
        {
            var data = (c.Item ?? c.Prefab.GetComponent<ItemDrop>()?.m_itemData)?.Clone();
            if (data == null) break;
            data.m_stack = 1;
            data.m_equipped = false;
            if (data.m_dropPrefab == null) data.m_dropPrefab = c.Prefab;
            data.m_customData ??= new Dictionary<string, string>();
            data.m_customData[CaughtKey] = "1";
            data.m_customData["pt.bonus"] = "1";
            // A full inventory stops the loop, and the remainder falls to BonusDrop.
            if (!inv.AddItem(data)) break;
            p.ShowPickupMessage(data, 1);
            added++;
        }
        if (added > 0) Gathering.BonusBagged(p, p.transform.position, added);
        if (added < extra) Gathering.BonusDrop(p, c.Prefab, null, extra - added, p.transform.position, true, c.Item);
    }

    [HarmonyPatch(typeof(Fish), nameof(Fish.FindFloat))]
    private static class Fish_FindFloat
    {
        private static float saved;
        private static void Prefix(Fish __instance)
        {
            // The original value is saved before the early return, so the Postfix always restores
            // what it found.
            saved = __instance.m_baseHookChance;
            float bite = StatText.Clamp(Stat.FishBiteChance, Get(Stat.FishBiteChance));
            if (bite <= 0 || !HaveAngler()) return;
            // A bite stat of 0.5 turns a base hook chance of 0.2 into 0.3 only for this call.
            __instance.m_baseHookChance *= 1f + bite;
        }
        private static void Postfix(Fish __instance) => __instance.m_baseHookChance = saved;
    }

    [HarmonyPatch(typeof(Fish), nameof(Fish.GetStaminaUse))]
    private static class Fish_GetStaminaUse
    {
        private static void Postfix(ref float __result)
        {
            float cost = StatText.Clamp(Stat.CostPct, Get(Stat.CostPct, Subjects.Of(new[] { Subject.Fish })));
            if (cost == 0) return;
            // The factor never drops below 0.15. A cost of -0.3 gives 70% stamina, and a cost of
            // -0.95 is held at 15%.
            __result *= Mathf.Max(0.15f, 1f + cost);
        }
    }

    private struct ReelRates { public float Low, High; public bool Changed; }

    [HarmonyPatch(typeof(FishingFloat), nameof(FishingFloat.FixedUpdate))]
    private static class FishingFloat_Update
    {
        private static void Prefix(FishingFloat __instance, out ReelRates __state)
        {
            __state = default;
            var s = S;
            // Only the local player's own float with a fish on the line gets faster reeling, and
            // only on the instance that owns its network view.
            if (s == null || Player.m_localPlayer == null || __instance.GetCatch() == null
                || __instance.GetOwner() != Player.m_localPlayer
                || __instance.m_nview == null || !__instance.m_nview.IsOwner()) return;
            __state = new ReelRates { Low = __instance.m_pullLineSpeed, High = __instance.m_pullLineSpeedMaxSkill, Changed = true };
            __instance.m_pullLineSpeed = Mathf.Max(0f, s.Apply(Stat.FishReelSpeedPct, __state.Low));
            __instance.m_pullLineSpeedMaxSkill = Mathf.Max(0f, s.Apply(Stat.FishReelSpeedPct, __state.High));
        }
        /// <summary>
        /// A finalizer restores the speeds even when FixedUpdate throws, so the boost never stays
        /// on the float.
        /// </summary>
        private static void Finalizer(FishingFloat __instance, ReelRates __state)
        {
            if (!__state.Changed || __instance == null) return;
            __instance.m_pullLineSpeed = __state.Low;
            __instance.m_pullLineSpeedMaxSkill = __state.High;
        }
    }

    [HarmonyPatch(typeof(FishingFloat), nameof(FishingFloat.SetCatch))]
    private static class FishingFloat_SetCatch
    {
        /// <summary>
        /// Records whether bait was consumed before this call, so only bait that SetCatch itself
        /// consumes can be refunded.
        /// </summary>
        private static void Prefix(FishingFloat __instance, out bool __state) => __state = __instance.m_baitConsumed;
        private static void Postfix(FishingFloat __instance, Fish fish, bool __state)
        {
            var me = Player.m_localPlayer;
            if (__state || fish == null || !__instance.m_baitConsumed || me == null || __instance.GetOwner() != me || CraftFisher.Free(__instance)) return;
            float back = StatText.Clamp(Stat.RefundChance, Get(Stat.RefundChance, Subjects.Of(new[] { Subject.Bait })) + Get(Stat.BaitSaveChance));
            // The refund-for-bait chance and the general bait-save chance are added and clamped,
            // then rolled once.
            if (back <= 0 || UnityEngine.Random.value >= back) return;
            var prefab = ZNetScene.instance?.GetPrefab(__instance.GetBait());
            var item = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (item == null) return;
            // When the inventory refuses the bait, it drops one metre above the player.
            if (!me.GetInventory().AddItem(prefab, 1)) ItemDrop.DropItem(item.m_itemData, 1, me.transform.position + Vector3.up, Quaternion.identity);
        }
    }

    [HarmonyPatch(typeof(ItemDrop), nameof(ItemDrop.Load))]
    private static class KeepMarkOnLoad
    {
        private static void Postfix(ItemDrop __instance)
        {
            // Loading can replace the item data, so the mark is written again for every fish still
            // in the table.
            if (__instance == null || !claimed.TryGetValue(__instance, out _) || __instance.m_itemData == null) return;
            __instance.m_itemData.m_customData ??= new Dictionary<string, string>();
            __instance.m_itemData.m_customData[CaughtKey] = "1";
        }
    }

    [HarmonyPatch(typeof(FishingFloat), nameof(FishingFloat.Catch))]
    private static class FishingFloat_Catch
    {
        /// <summary>
        /// The fish is taken before the original Catch runs, while the Fish component is still
        /// there to read.
        /// </summary>
        private static void Prefix(Fish fish, Character owner, out Catch __state)
            => __state = owner != null && owner == Player.m_localPlayer ? Take(fish) : null;
        private static void Postfix(Character owner, Catch __state) => Landed(owner as Player, __state);
    }

    [HarmonyPatch(typeof(Fish), nameof(Fish.Interact))]
    private static class Fish_Interact
    {
        private static void Prefix(Fish __instance, Humanoid character, bool repeat, out Catch __state)
            => __state = repeat || character == null || character != Player.m_localPlayer
                || __instance == null || !__instance.IsOutOfWater() ? null : Take(__instance);
        private static void Postfix(Fish __instance, Humanoid character, bool __result, Catch __state)
        {
            if (__state == null) return;
            // A pickup that fails returns its claim, so the fish is not left marked with nothing
            // gained.
            if (__result) Landed(character as Player, __state);
            else Unclaim(__instance);
        }
    }
}
