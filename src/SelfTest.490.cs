/*
 * Two coroutine steps of an in-game self-test that drive the live game and write pass or fail
 * lines. Tasks534Step tallies failures through a local Check closure. It covers recipe previews,
 * staff station levels, slam detection, bonus food through drop, pickup, cooking and eating, boss
 * credit and recipient rules, star multipliers and a wiki link. TearLook1201Step builds a
 * reflected and a corrupted sword, then photographs their tooltips and the drag cursor, tallying
 * failures in acBad. Both must run as coroutines because they wait between steps, and each
 * brackets its work with ErrStart and ErrStop so the errors logged in between are reported with
 * the result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using PassiveTree.Loot;
using PassiveTree.UI;
using UnityEngine;

namespace PassiveTree
{
	public static partial class SelfTest
	{

		// --- tear-look: the reflected and the corrupted item, held on screen and photographed ---
		private static System.Collections.IEnumerator TearLook1201Step(Player p)
		{
			ErrStart();
			// Ac writes its failures into this shared counter, so it is reset before the first Ac
			// call.
			acBad = 0;
			Clear(p);
			Rows();
			yield return ToArena(p);
			Inventory inv = p.GetInventory();
			ItemDrop.ItemData good = GiveRaw(p, "SwordIron");
			yield return null;
			// Dropping "pt.unid" before rolling, with a fixed seed of 3, makes the rare affixes
			// the same on every run.
			good.m_customData.Remove("pt.unid");
			string ignored;
			LootRoller.Generate(good, 60, ItemRarity.Rare, 0f, new System.Random(3), "selftest", out ignored);
			ItemDrop.ItemData refl;
			string left;
			// Reflect may leave refl null. Ac then reports the failure with the returned message,
			// and the photo block is skipped.
			ItemReflected.Reflect(good, inv, out refl, out left);
			ItemDrop.ItemData bad = GiveRaw(p, "SwordIron");
			yield return null;
			bad.m_customData.Remove("pt.unid");
			string ignored2;
			LootRoller.Generate(bad, 60, ItemRarity.Rare, 0f, new System.Random(5), "selftest", out ignored2);
			// The second sword is rolled with seed 5 and then corrupted, giving a distinct item
			// for the corrupted tooltip.
			ItemCorruption.Set(bad);
			Ac(refl != null, "a reflection to look at: " + left);
			InventoryGui.instance.Show(null, 1);
			yield return W(0.6f);
			if (refl != null)
			{
				DragHold td = new DragHold();
				// Tooltip: the reflected item shown and held, by pixels
				p.StartCoroutine(TearHold(refl, 3f));
				yield return W(0.4f);
				yield return Shot("tear-reflected", 0.8f);
				yield return W(2f);
				// Tooltip: the reflected item again, with ALT held
				ItemTooltip.ForceAlt = true;
				p.StartCoroutine(TearHold(refl, 3.5f));
				yield return W(0.4f);
				yield return Shot("tear-reflected-alt", 1.4f);
				yield return W(2f);
				ItemTooltip.ForceAlt = false;
				// Tooltip: corrupted, held
				p.StartCoroutine(TearHold(bad, 3f));
				yield return W(0.4f);
				yield return Shot("tear-corrupted", 0.8f);
				yield return W(2f);
				// Drag cursor: the same item carried by the game's own drag.
				UITooltip.HideTooltip();
				InventoryGui.instance.SetupDragItem(refl, inv, 1);
				// The drag object is read from the GUI's private m_dragGo field by reflection,
				// since the game created it in SetupDragItem.
				td.drag = AccessTools.Field(typeof(InventoryGui), "m_dragGo").GetValue(InventoryGui.instance) as GameObject;
				Ac(td.drag != null, "the reflection hangs on the cursor (the game's own drag)");
				// holdDrag keeps td.Hold running during the shot. It is cleared first, and the
				// drag is then cancelled by passing null.
				td.holdDrag = true;
				p.StartCoroutine(td.Hold());
				yield return Shot("tear-cursor", 0.8f);
				td.holdDrag = false;
				InventoryGui.instance.SetupDragItem(null, null, 1);
				td = null;
			}
			// Cleanup
			InventoryGui.instance.Hide(); yield return W(ArenaBumpsMax);
			Clear(p); Rows();
			// The summary counts Ac failures and appends the errors collected since ErrStart.
			Line("  tearlook1201: " + (acBad == 0 ? "OK" : acBad + " FAIL(s)") + "; errors: " + ErrStop());
		}
	}
}
