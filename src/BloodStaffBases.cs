/*
 * Turns the listed blood magic staves into blunt weapons by swapping an item's shared data for a
 * clone that carries blunt base damage and per-level blunt scaling. ObjectDB Awake and CopyOtherDB
 * postfixes record each listed vanilla template with its bonus. Bind runs whenever an item enters
 * an inventory or loads on the ground. It maps any enhanced data back to its template, then either
 * restores the template or attaches the clone. The enhanced and originalOf tables are filled
 * together, so each template only ever has one clone.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
	/// <summary>Blood magic staves that wield as blunt weapons, with the
	/// blunt base damage each one gets.</summary>
	internal static class BloodStaffBases
	{
		/// <summary>
		/// Prefab name to blunt base damage, consulted only for items whose skill is BloodMagic.
		/// </summary>
		private static readonly Dictionary<string, int> blunt = new Dictionary<string, int>
		{
			{ "PT_StaffBloodSeal", 10 }, { "PT_StaffBoneCall", 10 },
			{ "pov_staff_link_wood", 20 }, { "PT_StaffGraveCall", 20 },
			{ "PT_StaffBarrowCall", 30 }, { "PT_StaffFrostboneCall", 42 },
			{ "PT_StaffWarboneCall", 52 }, { "pov_staff_link_runic", 68 },
			{ "StaffShield", 68 }, { "StaffSkeleton", 68 },
			{ "StaffRedTroll", 86 }, { "StaffSpiritCaller", 100 },
			{ "StaffFrostOrbs", 100 }, { "StaffOrbofAhri", 100 },
		};
		/// <summary>
		/// Vanilla templates found in ObjectDB with their bonus, so Bind finds the bonus even
		/// without a drop prefab.
		/// </summary>
		private static readonly Dictionary<ItemDrop.ItemData.SharedData, int> originals =
			new Dictionary<ItemDrop.ItemData.SharedData, int>();
		/// <summary>
		/// Vanilla template to its single enhanced clone; the weak keys do not keep a template
		/// alive.
		/// </summary>
		private static readonly ConditionalWeakTable<ItemDrop.ItemData.SharedData, ItemDrop.ItemData.SharedData> enhanced =
			new ConditionalWeakTable<ItemDrop.ItemData.SharedData, ItemDrop.ItemData.SharedData>();
		/// <summary>Enhanced shared -> the vanilla asset it was cloned from, so
		/// a later rebuild starts from the genuine template instead of
		/// layering onto the enhanced data.</summary>
		private static readonly ConditionalWeakTable<ItemDrop.ItemData.SharedData, ItemDrop.ItemData.SharedData> originalOf =
			new ConditionalWeakTable<ItemDrop.ItemData.SharedData, ItemDrop.ItemData.SharedData>();

		/// <summary>
		/// MemberwiseClone makes a shallow copy, so the clone starts with every field of the
		/// template.
		/// </summary>
		private static readonly MethodInfo clone = AccessTools.Method(typeof(object), "MemberwiseClone");

		internal static bool Has(string prefab) => prefab != null && blunt.ContainsKey(prefab);

		internal static void Bind(ItemDrop.ItemData item, bool preview = false)
		{
			var vanilla = item?.m_shared;
			if (vanilla == null)
			{
				return;
			}
			ItemDrop.ItemData.SharedData source;
			// Already-enhanced data resolves back to its template, so binding twice reuses the one
			// clone rather than cloning a clone.
			if (originalOf.TryGetValue(vanilla, out source))
			{
				vanilla = source;
			}
			// The bonus comes from a registered template first. Failing that, the item needs the
			// BloodMagic skill, a drop prefab and a listed name; anything else is left untouched.
			if (!originals.TryGetValue(vanilla, out var bonus) &&
				(vanilla.m_skillType != Skills.SkillType.BloodMagic || item.m_dropPrefab == null ||
				 !blunt.TryGetValue(item.m_dropPrefab.name, out bonus)))
			{
				return;
			}
			// Levels re-resolve straight from item data, so hover / world
			// preview must read the bond table without stamping it, or the
			// next real load would resolve identified gear as never-seen.
			if (!preview && Identify.Unidentified(item))
			{
				// Unidentified gear reverts to the vanilla template, which also undoes an earlier
				// enhancement.
				item.m_shared = vanilla;
				return;
			}
			if (!enhanced.TryGetValue(vanilla, out var shared))
			{
				shared = (ItemDrop.ItemData.SharedData)clone.Invoke(vanilla, null);
				// The attacks come from AltAttacks when it returns one, otherwise from the
				// template.
				shared.m_attack = AltAttacks.OwnPrimary(vanilla) ?? vanilla.m_attack;
				shared.m_secondaryAttack = AltAttacks.Own(vanilla) ?? vanilla.m_secondaryAttack;
				shared.m_damages.m_blunt = bonus;
				// Per-level blunt is a tenth of the base with a floor of 2: 10 gives 2, 30 gives
				// 3, 86 gives round(8.6) = 9.
				shared.m_damagesPerLevel.m_blunt = Mathf.Max(2f, Mathf.Round(bonus * 0.10f));
				enhanced.Add(vanilla, shared);
				originalOf.Add(shared, vanilla);
			}
			item.m_shared = shared;
		}

		/// <summary>
		/// Only BloodMagic templates are recorded; the indexer overwrites, so repeated database
		/// loads stay harmless.
		/// </summary>
		internal static void Apply(string id, ItemDrop.ItemData.SharedData shared)
		{
			if (shared != null && shared.m_skillType == Skills.SkillType.BloodMagic && blunt.TryGetValue(id, out var bonus))
			{
				originals[shared] = bonus;
			}
		}

		private static void Vanilla(ObjectDB db)
		{
			foreach (var id in blunt.Keys)
			{
				var prefab = db.GetItemPrefab(id);
				// Listed ids with no prefab or no ItemDrop in this database are skipped.
				var drop = prefab == null ? null : prefab.GetComponent<ItemDrop>();
				if (drop != null)
				{
					Apply(id, drop.m_itemData.m_shared);
				}
			}
		}

		/// <summary>A staff is bound to its blunt base whenever it enters an
		/// inventory or is loaded on the ground.</summary>
		[HarmonyPatch(typeof(Inventory), "AddItem", typeof(ItemDrop.ItemData), typeof(int), typeof(int), typeof(int), typeof(bool))]
		private static class InventoryLoad { private static void Prefix(ItemDrop.ItemData item) => Bind(item); }
		[HarmonyPatch(typeof(ItemDrop), "Load")]
		private static class GroundLoad { private static void Postfix(ItemDrop __instance) => Bind(__instance.m_itemData); }

		/// <summary>
		/// Last priority makes this run after other postfixes on the same method.
		/// </summary>
		[HarmonyPatch(typeof(ObjectDB), "Awake")]
		private static class Awake { [HarmonyPriority(Priority.Last)] private static void Postfix(ObjectDB __instance) => Vanilla(__instance); }

		[HarmonyPatch(typeof(ObjectDB), "CopyOtherDB")]
		private static class Copy { [HarmonyPriority(Priority.Last)] private static void Postfix(ObjectDB __instance) => Vanilla(__instance); }
	}
}
