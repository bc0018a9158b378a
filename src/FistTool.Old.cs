/*
 * Works out the tool tier a bare fist gets against a tree, log, rock, building piece or
 * destructible. The earned tier is a base of 2 plus the rounded `UnarmedToolTier` stat plus
 * `Dungeons.BossesSlain`. It is capped by the best hand-held axe or pickaxe in the item database
 * whose damage type the target does not ignore. Those database caps are rescanned lazily, and only
 * when the database instance or its item count changes.
 */
namespace PassiveTree;

using HarmonyLib;
using UnityEngine;

/// Bare-handed tool tiers
public static class FistTool
{
	// Item DB tool caps
	static ObjectDB cachedDb;

	/// <summary>
	/// Starts at -1 to match the count seen with no database, so calls before the database exists
	/// return early and leave both caps at -1.
	/// </summary>
	static int cachedCount = -1;

	static int axeCap = -1;

	static int pickCap = -1;

	/// the fist tool the player has earned
	public static int Grown(StatSet s)
	{
		if (s is null) return 0;

		// For example, a stat of 1.4 rounds to 1, and with two bosses slain the fist reaches 2 + 1
		// + 2 = 5.
		return 2 +
			Mathf.RoundToInt(s.Get(Stat.UnarmedToolTier)) +
			Dungeons.BossesSlain;
	}

	static void Refresh()
	{
		var db = ObjectDB.instance;
		int n = db != null && db.m_items != null ? db.m_items.Count : -1;
		if (db == cachedDb && n == cachedCount) return;
		cachedDb = db;
		cachedCount = n;
		// Reset before the scan so a cap from the previous database cannot outlive it; -1 stays
		// when no matching tool exists.
		axeCap = pickCap = -1;
		if (n < 0) return;
		foreach (var go in db.m_items)
		{
			var sh = go != null ? go.GetComponent<ItemDrop>()?.m_itemData?.m_shared : null;
			if (sh == null || !IsHeldTool(sh)) continue;
			if (sh.m_skillType == Skills.SkillType.Axes && sh.m_damages.m_chop > 0f)
				axeCap = Mathf.Max(axeCap, sh.m_toolTier);
			if (sh.m_skillType == Skills.SkillType.Pickaxes && sh.m_damages.m_pickaxe > 0f)
				pickCap = Mathf.Max(pickCap, sh.m_toolTier);
		}
	}

	public static int AxeCap { get { Refresh(); return axeCap; } }
	public static int PickCap { get { Refresh(); return pickCap; } }

	/// the high-water its axe/pick affinity entitles it to: the better tool's tier
	public static int CapFor(Collider c)
	{
		bool axe = true, pick = true;
		// A collider without any recognised component is treated as taking both chop and pickaxe
		// damage.
		if (Modifiers(c, out var m))
		{
			axe = Takes(m.m_chop);
			pick = Takes(m.m_pickaxe);
		}
		// For example, a rock immune to chop with a best pickaxe tier of 4 gives max(-1, 4) = 4; a
		// target that takes neither gives -1.
		return Mathf.Max(axe ? AxeCap : -1, pick ? PickCap : -1);
	}

	/// the fist's tool tier against this collider, or -1 when no tool can harm it
	public static int TierFor(StatSet s, Collider c)
	{
		int cap = CapFor(c);
		return cap < 0 ? -1 : Mathf.Min(Grown(s), cap);
	}

	static bool Takes(HitData.DamageModifier m)
	{
		return m != HitData.DamageModifier.Ignore && m != HitData.DamageModifier.Immune;
	}

	/// <summary>
	/// Checks parents in a fixed order and the first component found supplies the modifiers, so a
	/// `TreeBase` wins over a `Destructible` on the same object.
	/// </summary>
	static bool Modifiers(Collider c, out HitData.DamageModifiers m)
	{
		m = new HitData.DamageModifiers();
		if (c == null) return false;
		var tb = c.GetComponentInParent<TreeBase>();
		if (tb != null) { m = tb.m_damageModifiers; return true; }
		var tl = c.GetComponentInParent<TreeLog>();
		if (tl != null) { m = tl.m_damages; return true; }
		var mr = c.GetComponentInParent<MineRock5>();
		if (mr != null) { m = mr.m_damageModifiers; return true; }
		var m0 = c.GetComponentInParent<MineRock>();
		if (m0 != null) { m = m0.m_damageModifiers; return true; }
		var wn = c.GetComponentInParent<WearNTear>();
		if (wn != null) { m = wn.m_damages; return true; }
		var ds = c.GetComponentInParent<Destructible>();
		if (ds != null) { m = ds.m_damages; return true; }
		return false;
	}

	/// whether the item is held in the hands like a weapon or tool
	static bool IsHeldTool(ItemDrop.ItemData.SharedData sh)
	{
		return sh.m_itemType is ItemDrop.ItemData.ItemType.OneHandedWeapon or
			ItemDrop.ItemData.ItemType.TwoHandedWeapon or
			ItemDrop.ItemData.ItemType.Tool or
			ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft;
	}
}
