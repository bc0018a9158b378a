using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using PassiveTree.Encounters;
using PassiveTree.Gear;
using PassiveTree.Loot;
using PassiveTree.UI;
using UnityEngine;

namespace PassiveTree;

// The unique self-test: all 38 definitions (the 36 of the package plus Oath of
// Embers and Circlet of Frozen Embers) - a prefab on its donor, its drops, a save
// round trip, the tooltip, the loot entry and the worn stats; then its own
// material on the held or worn model, a front and a side screenshot, and the
// crafting block.
public static partial class SelfTest
{

	// A unique in loot shows one tooltip row per row of its definition.
	private static void U3Tooltip(ItemDrop.ItemData it, PassiveTree.Loot.UniqueGear.Def d)
	{
		var rows = ItemTooltip.AffixProbe(it);
		bool ok = d != null && d.Loot && string.IsNullOrEmpty(d.Pending)
			&& rows.Count == d.Rows.Count;
		Ac(ok, $"{d?.Id}: in loot {d?.Loot}, rows {rows.Count}/{d?.Rows.Count}: {string.Join(" | ", rows.Select(ItemTooltip.StripTags))} || implicit: {string.Join(" | ", ItemTooltip.ImplicitProbe(it).Select(ItemTooltip.StripTags))}");
	}
}
