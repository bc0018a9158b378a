using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree;

/// <summary>
/// <see cref="Stat.DurabilityPct"/> / <see cref="Stat.DurabilityLossPct"/>
/// / <see cref="Stat.Unbreakable"/>: متانة السلاح والدرع.
/// <para>
/// الزيادة % تجمع الجذر على العتاد والصفوف المحلية وصفوف الشخصية؛
/// المسطّح من الصفوف المحلية وحدها؛ تخفيض الاستهلاك يُرجع جزءًا من الخصم بعد كل تآكل.
/// </para>
/// </summary>
public static class DurabilityAffixes
{
    /// <summary>
    /// سلاح أو درع يستهلك المتانة.
    /// <para>
    /// المشاعل والأدوات والبيكيات وعصا الصيد مستثناة.
    /// </para>
    /// </summary>
    public static bool Gear(ItemDrop.ItemData it)
    {
        ItemDrop.ItemData.SharedData shared = it != null ? it.m_shared : null;
        if (shared == null || !shared.m_useDurability)
        {
            return false;
        }

        ItemDrop.ItemData.ItemType kind = shared.m_itemType;
        if (kind == ItemDrop.ItemData.ItemType.Torch || kind == ItemDrop.ItemData.ItemType.Tool)
        {
            return false;
        }

        // Pickaxes and fishing rods use durability but are still left out of the durability
        // affixes.
        if (shared.m_skillType == Skills.SkillType.Pickaxes || ProjectileMods.IsFishingRod(shared))
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// العنصر مجهّز في مخزون اللاعب المحلي، أو سلاح حي.
    /// </summary>
    public static bool Equipped(ItemDrop.ItemData it)
    {
        ItemDrop.ItemData.SharedData shared = it != null ? it.m_shared : null;
        Player me = Player.m_localPlayer;
        // Resurrection items never count as equipped, even when they sit in an equipped slot.
        if (shared == null || me == null || !shared.m_useDurability || Resurrection.Is(it))
        {
            return false;
        }

        // السلاح الحي يُعدّ مجهّزًا دائمًا.
        if (ForgeMaster.LivingWeapon(it))
        {
            return true;
        }

        // The item must both be flagged equipped and be found in the local player's own inventory.
        return it.m_equipped && me.GetInventory()?.ContainsItem(it) == true;
    }

    /// <summary>
    /// رقائق العنصر في خاناتها مع خانة التجهيز.
    /// </summary>
    private static Subjects EquippedChips(ItemDrop.ItemData it)
    {
        Subjects chips = ForgeMaster.ChipsOf(it);
        chips.Add(Subject.FromEquipped);
        // The equipped-slot subject is added before filtering, so rows that demand an equipped
        // item can match.
        return chips.Slotted().Require(Subject.FromEquipped, Subject.None);
    }

    private static float EquippedRows(ItemDrop.ItemData it, Stat stat)
    {
        if (!Equipped(it))
        {
            return 0f;
        }
        StatSet s = Progress.Peek(Player.m_localPlayer)?.Stats;
        return s == null ? 0f : s.Get(stat, EquippedChips(it));
    }

    /// <summary>
    /// % الشخصية والصنعة، بحد أدنى -90%.
    /// </summary>
    public static float CharacterPart(ItemDrop.ItemData it)
    {
        float character = EquippedRows(it, Stat.DurabilityPct)
            + ForgeMaster.OwnedDurability(it)
            + ForgeMaster.ConstructDurability(it);
        // The floor of -90% keeps combined penalties from taking the multiplier to zero or below.
        return Mathf.Max(-0.9f, character);
    }

    /// <summary>
    /// الزيادة % الإجمالية: الجذر على العتاد + المحلي + الشخصية.
    /// </summary>
    public static float Increased(ItemDrop.ItemData it)
    {
        float character = CharacterPart(it);
        ItemDrop.ItemData.SharedData shared = it?.m_shared;
        if (shared == null || !shared.m_useDurability)
        {
            // Items without durability get only the character part, with no root or local bonus.
            return character;
        }

        // The gear root bonus applies only to items that pass Gear, and a negative tunable counts
        // as zero.
        return (Gear(it) ? Mathf.Max(0f, Tunables.Of("durability.base")) : 0f)
            + PassiveTree.Loot.GearEvaluator.Local(it, Stat.DurabilityPct, Form.Inc)
            + character;
    }

    /// <summary>المتانة المسطّحة المضافة من الصفوف المحلية.</summary>
    public static float Flat(ItemDrop.ItemData it)
    {
        ItemDrop.ItemData.SharedData shared = it?.m_shared;
        if (shared == null || !shared.m_useDurability)
        {
            return 0f;
        }
        return PassiveTree.Loot.GearEvaluator.Local(it, Stat.DurabilityPct, Form.Flat);
    }

    /// <summary>
    /// نسبة تخفيض الاستهلاك (0..0.9).
    /// <para>
    /// الصفوف المحلية مع صفوف الشخصية على العنصر المجهّز.
    /// </para>
    /// </summary>
    public static float Saved(ItemDrop.ItemData it)
    {
        if (Unbreakable(it))
        {
            // الثابتة لا تستهلك شيئًا.
            return 1f;
        }
        // Loss-reduction rows are negative, so they are negated and then capped at 90% saved; for
        // example -0.3 locally and -0.2 from character rows give 0.5.
        return Mathf.Clamp(
            -(PassiveTree.Loot.GearEvaluator.Local(it, Stat.DurabilityLossPct) + EquippedRows(it, Stat.DurabilityLossPct)),
            0f, 0.9f);
    }

    /// <summary>
    /// العنصر ثابت لا يفقد متانة.
    /// </summary>
    public static bool Unbreakable(ItemDrop.ItemData it)
    {
        return it != null && PassiveTree.Loot.GearEvaluator.Local(it, Stat.Unbreakable) > 0f;
    }

    /// <summary>
    /// إرجاع الجزء المحفوظ من الخصم بعد الخطوة.
    /// <para>
    /// المتانة تبدأ من قيمة العنصر قبل الخطوة، ويعاد المحفوظ منها
    /// حتى القيمة العظمى.
    /// </para>
    /// </summary>
    private static void Refund(ItemDrop.ItemData it, float before, Character incomingOn = null)
    {
        // Nothing is refunded when the step cost no durability or added some.
        if (it == null || it.m_durability >= before)
        {
            return;
        }
        float consumed = before - it.m_durability;
        // For example, a 10-point loss with 0.4 saved leaves 6 at stake.
        float atStake = consumed * (1f - Saved(it));

        // على اللاعب المحلي تمرّ الخسارة عبر صفوف التحمّل أيضًا.
        if (incomingOn != null && incomingOn == Player.m_localPlayer)
        {
            atStake = Endurance.WearAfter(Progress.Current?.Stats, before, atStake);
        }
        // The refund can only lower the loss, never add to it.
        if (atStake >= consumed)
        {
            return;
        }
        // The refund is capped at max durability, so it cannot push the item above full.
        it.m_durability = Mathf.Min(it.GetMaxDurability(), before - atStake);
    }

    /// <summary>تآكل الوقت (<c>Humanoid.DrainEquipedItemDurability</c>).</summary>
    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.DrainEquipedItemDurability))]
    private static class TimeWear
    {
        private static void Prefix(Humanoid __instance, ItemDrop.ItemData item, ref float dt)
        {
            if (__instance == null || __instance != Player.m_localPlayer || item == null)
            {
                return;
            }
            // Scaling dt scales the time-based drain by the same saved share.
            dt *= 1f - Saved(item);
        }
    }

    /// <summary>تآكل الضربات (<c>Attack.ProjectileAttackTriggered</c> / <c>DoNonAttack</c> / <c>DoAreaAttack</c> / <c>DoMeleeAttack</c>).</summary>
    [HarmonyPatch]
    private static class Weapon
    {
        private static System.Collections.Generic.IEnumerable<MethodBase> TargetMethods()
        {
            foreach (string name in new string[]
            {
                nameof(Attack.ProjectileAttackTriggered), nameof(Attack.DoNonAttack),
                nameof(Attack.DoAreaAttack), nameof(Attack.DoMeleeAttack),
            })
            {
                MethodInfo method = AccessTools.Method(typeof(Attack), name);
                if (method != null)
                {
                    yield return method;
                }
            }
        }

        private static void Prefix(Attack __instance, out float __state)
        {
            // -1 marks a swing with no weapon so Postfix skips the refund; real durability is
            // never negative.
            __state = __instance?.m_weapon != null ? __instance.m_weapon.m_durability : -1f;
        }

        private static void Postfix(Attack __instance, float __state)
        {
            if (__state < 0f)
            {
                return;
            }
            Refund(__instance.m_weapon, __state);
        }
    }

    /// <summary>تآكل الحجب (<c>Humanoid.BlockAttack</c>).</summary>
    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.BlockAttack))]
    private static class Block
    {
        private static void Prefix(Humanoid __instance, out System.ValueTuple<ItemDrop.ItemData, float> __state)
        {
            // The blocker is captured before the call because blocking may change the current
            // blocker.
            ItemDrop.ItemData current = (__instance != null) ? __instance.GetCurrentBlocker() : null;
            __state = new System.ValueTuple<ItemDrop.ItemData, float>(
                current, current != null ? current.m_durability : 0f);
        }

        private static void Postfix(Humanoid __instance, System.ValueTuple<ItemDrop.ItemData, float> __state)
        {
            if (__state.Item1 == null)
            {
                return;
            }
            Refund(__state.Item1, __state.Item2, __instance);
        }
    }

    /// <summary>
    /// تآكل الدروع (<c>Player.DamageArmorDurability</c>: chest → legs → head → shoulder).
    /// <para>
    /// تُلتقط متانة القطع الأربع قبل النداء ويُرجع المحفوظ من كل منها بعده.
    /// </para>
    /// </summary>
    [HarmonyPatch(typeof(Player), nameof(Player.DamageArmorDurability))]
    private static class Armour
    {
        private static void Prefix(Player __instance, out List<System.ValueTuple<ItemDrop.ItemData, float>> __state)
        {
            __state = new List<System.ValueTuple<ItemDrop.ItemData, float>>(4);
            // Null slots are skipped, so Postfix only refunds pieces that existed before the call.
            foreach (ItemDrop.ItemData item in new[]
            {
                __instance.m_chestItem, __instance.m_legItem,
                __instance.m_helmetItem, __instance.m_shoulderItem,
            })
            {
                if (item != null)
                {
                    __state.Add(new System.ValueTuple<ItemDrop.ItemData, float>(item, item.m_durability));
                }
            }
        }

        private static void Postfix(Player __instance, List<System.ValueTuple<ItemDrop.ItemData, float>> __state)
        {
            foreach (System.ValueTuple<ItemDrop.ItemData, float> entry in __state)
            {
                ItemDrop.ItemData item = entry.Item1;
                float before = entry.Item2;
                Refund(item, before, __instance);
            }
        }
    }
}
