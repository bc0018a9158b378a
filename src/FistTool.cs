/*
 * Decides how far a bare fist can harvest. Refresh scans the item catalog once per catalog
 * instance and item count. It keeps the highest tier among held axes that deal chop damage and
 * among held pickaxes that deal pickaxe damage. CapFor reads the damage modifiers of whatever a
 * collider belongs to and picks the caps that apply. TierFor then clamps that against Grown, the
 * tier from stats. No setup is needed, because every cap read refreshes itself first.
 */
using UnityEngine;

namespace PassiveTree;

/// <summary>Lets a bare fist work as a harvest tool. It chops and mines up to the best axe and
/// pickaxe tier found among the held tools in the item catalog. It is clamped at the tier the
/// tree has grown the bare hand to.</summary>
public static class FistTool
{
    /// <summary>
    /// Cache key for the caps. Starting at null and -1 matches the no-catalog state, so reads
    /// before any catalog exists return -1 without scanning.
    /// </summary>
    private static ObjectDB cachedDb;
    private static int cachedCount = -1;
    private static int axeCap = -1, pickCap = -1;

    /// <summary>The tool tier the tree has grown the bare hand to; 0 without stats.</summary>
    public static int Grown(StatSet s) => s == null
        ? 0 : 2 + Mathf.RoundToInt(s.Get(Stat.UnarmedToolTier)) + Dungeons.BossesSlain;

    /// <summary>The highest tier among the held axes and pickaxes in the item catalog. It is
    /// cached and recomputed when the catalog instance or its item count changes.</summary>
    public static int AxeCap { get { Refresh(); return axeCap; } }
    public static int PickCap { get { Refresh(); return pickCap; } }

    /// <summary>
    /// Comparing both the instance and the item count means a new catalog, or items appended to the
    /// current one, trigger a full rescan.
    /// </summary>
    private static void Refresh() {
        ObjectDB db = ObjectDB.instance;
        int count = db != null && db.m_items != null ? db.m_items.Count : -1;
        if (db == cachedDb && count == cachedCount) return;
        // Both caps reset to -1 before the scan. A tool kind with no qualifying item therefore
        // stays -1, which CapFor and TierFor treat as unable to harvest.
        cachedDb = db; cachedCount = count; axeCap = -1; pickCap = -1;
        if (count < 0) return;
        foreach (GameObject prefab in db.m_items) {
            // Prefabs without an ItemDrop or item data fall out through the null-conditional chain
            // and are skipped.
            ItemDrop.ItemData.SharedData sh = prefab != null ? prefab.GetComponent<ItemDrop>()?.m_itemData?.m_shared : null;
            if (sh == null || !IsHeldTool(sh)) continue;
            // An axe counts only if it really deals chop damage. For example, qualifying axes of
            // tier 1 and 3 leave axeCap at 3.
            if (sh.m_skillType == Skills.SkillType.Axes && sh.m_damages.m_chop > 0f)
                axeCap = Mathf.Max(axeCap, sh.m_toolTier);
            if (sh.m_skillType == Skills.SkillType.Pickaxes && sh.m_damages.m_pickaxe > 0f)
                pickCap = Mathf.Max(pickCap, sh.m_toolTier);
        }
    }

    /// <summary>Item types held in the hands: one- and two-handed weapons and tools.</summary>
    private static bool IsHeldTool(ItemDrop.ItemData.SharedData sh) => sh.m_itemType is
        ItemDrop.ItemData.ItemType.OneHandedWeapon or ItemDrop.ItemData.ItemType.TwoHandedWeapon
        or ItemDrop.ItemData.ItemType.Tool or ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft;

    /// <summary>The highest tier the fist reaches against what the collider belongs to: the axe
    /// cap where it takes chop damage, the pick cap where it takes pickaxe damage, or -1 if
    /// neither. Anything without a damage-modifier model takes both.</summary>
    public static int CapFor(Collider c) {
        // Both default to true, so a collider with no recognized damage model is measured against
        // both caps.
        bool takesAxe = true, takesPick = true;
        if (Modifiers(c, out HitData.DamageModifiers m)) {
            takesAxe = Takes(m.m_chop);
            takesPick = Takes(m.m_pickaxe);
        }
        // Example: a rock immune to chop but taking pickaxe damage gives max(-1, PickCap), which
        // is the pick cap alone.
        return Mathf.Max(takesAxe ? AxeCap : -1, takesPick ? PickCap : -1);
    }

    /// <summary>What a fist with these stats can take off the collider: that cap clamped at
    /// its grown strength; -1 if it can't.</summary>
    public static int TierFor(StatSet s, Collider c) {
        int cap = CapFor(c);
        // Example: UnarmedToolTier 1.4 rounds to 1, and with BossesSlain 2 Grown is 2+1+2=5; a cap
        // of 3 then gives 3. A cap of -1 returns -1 whatever the stats.
        return cap < 0 ? -1 : Mathf.Min(Grown(s), cap);
    }

    /// <summary>
    /// Resistant, weak and other modifiers still count as taking damage; only Immune and Ignore
    /// rule a damage type out.
    /// </summary>
    private static bool Takes(HitData.DamageModifier m) => m != HitData.DamageModifier.Immune && m != HitData.DamageModifier.Ignore;

    /// <summary>
    /// Parents are checked in a fixed order and the first match wins, so an object carrying several
    /// of these components is judged by the earliest, such as TreeBase before Destructible.
    /// </summary>
    private static bool Modifiers(Collider c, out HitData.DamageModifiers m) {
        m = default;
        if (c == null) return false;
        if (c.GetComponentInParent<TreeBase>() is TreeBase tb) { m = tb.m_damageModifiers; return true; }
        if (c.GetComponentInParent<TreeLog>() is TreeLog tl) { m = tl.m_damages; return true; }
        if (c.GetComponentInParent<MineRock5>() is MineRock5 r5) { m = r5.m_damageModifiers; return true; }
        if (c.GetComponentInParent<MineRock>() is MineRock r4) { m = r4.m_damageModifiers; return true; }
        if (c.GetComponentInParent<WearNTear>() is WearNTear wnt) { m = wnt.m_damages; return true; }
        if (c.GetComponentInParent<Destructible>() is Destructible d) { m = d.m_damages; return true; }
        return false;
    }
}
