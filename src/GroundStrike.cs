/*
 * Supplies two alternate-attack providers that turn heavy or pounding weapons into ground slams,
 * plus a root-motion patch that keeps the slam in place. Provider adds a slam to two-handed clubs,
 * axes, polearms and swords once MasterySlam1 is owned, while ClubProvider replaces the primary
 * attack of a weapon whose kind has GroundPound slotted. Both build the attack through
 * Slams.GroundSlam, with a reach of 80% of the weapon's own range and a floor of 1.5. Is
 * recognises an attack from either provider through AltAttacks.MadeBy, and the NoLeap prefix uses
 * it to flatten the local player's root motion until that attack is done.
 */
using HarmonyLib;
using PassiveTree.Loot;
using static Skills;
using UnityEngine;

namespace PassiveTree;

// Ground Strike: once the Slam mastery is owned, heavy two-handed weapons get a ground slam
// as an alternative attack, and weapons that pound get it as their primary attack.
public static class GroundStrike
{
    // Two-handed clubs, axes, polearms and swords.
    static bool Heavy(ItemDrop.ItemData w)
    {
        // A null weapon or null shared data yields false. Only the item type and the skill type
        // are checked, so a one-handed club never counts.
        ItemDrop.ItemData.SharedData s = w?.m_shared;
        if (s == null || s.m_itemType != ItemDrop.ItemData.ItemType.TwoHandedWeapon) return false;
        return s.m_skillType == SkillType.Clubs || s.m_skillType == SkillType.Axes || s.m_skillType == SkillType.Polearms
            || s.m_skillType == SkillType.Swords;
    }

    // A melee weapon (or a staff held in the left-hand two-handed slot) pounds when GroundPound
    // is slotted on its kind.
    internal static bool Pounds(ItemDrop.ItemData w, StatSet s)
    {
        ItemDrop.ItemData.SharedData v = w?.m_shared;
        if (s == null || v == null) return false;
        // A staff passes only as a TwoHandedWeaponLeft item. Every other item type, such as
        // shields or tools, is rejected before the stat lookup.
        if (v.m_itemType != ItemDrop.ItemData.ItemType.OneHandedWeapon &&
            v.m_itemType != ItemDrop.ItemData.ItemType.TwoHandedWeapon &&
            (v.m_itemType != ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft || !StaffMelee.IsStaff(w))) return false;
        // GroundPound is read for the weapon's affix kind as a slotted subject. Any positive
        // amount makes the weapon pound, so the size of the value plays no part here.
        return s.Get(Stat.GroundPound, Subjects.Of(Subjects.OfKind(WeaponAffixes.For(w).Kind)).Slotted()) > 0f;
    }

    /// <summary>
    /// Worked example for the reach lambda: a weapon with attack range 2.5 slams at max(1.5, 2.0) =
    /// 2.0, and one with range 1.5 slams at max(1.5, 1.2) = 1.5.
    /// </summary>
    public static readonly AltAttacks.Provider Provider = new AltAttacks.Provider
    {
        Id = "ground-strike",
        Applies = (it, s) => s.Has(Stat.MasterySlam1) && Heavy(it) && Slams.CanSlam(it.m_shared, AltAttacks.Own(it.m_shared)),
        Make = (it, own) => Slams.GroundSlam(it.m_shared, own, a => Mathf.Max(1.5f, a.m_attackRange * 0.8f)),
        Name = () => L.Id("stat.MasterySlam1.ability", "Ground Strike"),
    };

    // the secondary attack animation of the first one-handed axe that has one
    static string OneHandSlamAnimation()
    {
        ObjectDB db = ObjectDB.instance;
        if (db == null) return null;
        // The prefabs are tried in this order. A missing prefab, component or shared data is
        // skipped by the null-conditional chain, and null comes back when none of them has a named
        // secondary animation.
        foreach (string prefab in new[] { "AxeBronze", "AxeIron", "AxeFlint", "AxeStone" })
        {
            Attack a = db.GetItemPrefab(prefab)?.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_secondaryAttack;
            if (a != null && !string.IsNullOrEmpty(a.m_attackAnimation)) return a.m_attackAnimation;
        }
        return null;
    }

    public static readonly AltAttacks.Provider ClubProvider = new AltAttacks.Provider
    {
        Id = "club-slam",
        // Replaces the primary attack of a weapon that pounds, unless that attack is an area attack.
        Primary = true,
        Melee = true,
        Driver = Stat.GroundPound,
        Applies = (it, s) => Pounds(it, s) && AltAttacks.OwnPrimary(it.m_shared) != null
            && AltAttacks.OwnPrimary(it.m_shared).m_attackType != Attack.AttackType.Area,
        Make = (it, own) =>
        {
            ItemDrop.ItemData.SharedData g = it.m_shared;
            Attack a = Slams.GroundSlam(g, own, b => Mathf.Max(1.5f, b.m_attackRange * 0.8f));
            if (a == null) return null;
            // A one-handed weapon borrows an axe's secondary animation. Without one, no slam is
            // made for it at all.
            if (g.m_itemType == ItemDrop.ItemData.ItemType.OneHandedWeapon)
            {
                string anim = OneHandSlamAnimation();
                if (anim == null) return null;
                a.m_attackAnimation = anim;
            }
            Attack p = AltAttacks.Own(g);
            // The slam costs at least the stamina of the weapon's own attack. For example, a slam
            // cost of 12 against an own cost of 18 gives 18.
            if (p != null) a.m_attackStamina = Mathf.Max(a.m_attackStamina, p.m_attackStamina);
            return a;
        },
        Name = () => L.Id("stat.MasterySlam1.ability", "Ground Strike"),
    };

    public static bool Is(Attack a)
    {
        AltAttacks.Provider k = a != null ? AltAttacks.MadeBy(a) : null;
        // The made-by provider is compared by reference against the two static providers, so
        // attacks from any other provider return false.
        return k != null && (k == Provider || k == ClubProvider);
    }

    // The slam strikes in place: while it lasts, the local player's root motion keeps only
    // its downward part.
    [HarmonyPatch(typeof(Character), "AddRootMotion")]
    static class NoLeap
    {
        static void Prefix(Character __instance, ref Vector3 vel)
        {
            if (__instance != Player.m_localPlayer) return;
            Attack a = (__instance as Humanoid)?.m_currentAttack;
            // Horizontal motion is dropped and any upward part is clamped to zero. A vel of (3, 2,
            // 4) becomes (0, 0, 0), and (3, -1, 4) becomes (0, -1, 0).
            if (Is(a) && !a.IsDone()) vel = new Vector3(0f, Mathf.Min(0f, vel.y), 0f);
        }
    }
}
