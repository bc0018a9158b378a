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
		// --- tasks534: recipe previews, staff levels, slams, bonus food, boss credit, star multipliers ---
		private static System.Collections.IEnumerator Tasks534Step(Player p)
		{
			int bad = 0;
			// Any false condition raises the local tally and marks its line with "!" instead of
			// "+". The tally decides between OK and a problem count in the final summary.
			void Check(bool ok, string what)
			{
				if (!ok) bad++;
				Line((ok ? "    + " : "    ! ") + what);
			}

			ErrStart();
			Clear(p);
			Rows();
			p.SetGodMode(true);
			InventoryGui inv = InventoryGui.instance;
			// Falls back to any recipe whose item name contains "scept" in any case. If neither
			// lookup finds one, a failed check is recorded instead.
			Recipe sceptre = ObjectDB.instance.m_recipes.FirstOrDefault(r => r?.m_item != null && r.m_item.name == "pov_sceptre_wood");
			if (sceptre == null)
				sceptre = ObjectDB.instance.m_recipes.FirstOrDefault(r => r?.m_item != null && r.m_item.name.IndexOf("scept", StringComparison.OrdinalIgnoreCase) >= 0);
			if (sceptre != null)
			{
				// The sceptre recipe is selected in the crafting panel with no upgrade item while
				// the preview is taken, and the selection is cleared again afterwards.
				inv.m_craftUpgradeItem = null;
				inv.m_craftRecipe = sceptre;
				ItemDrop.ItemData template = sceptre.m_item.m_itemData;
				// The template's custom data is flattened to "key=value;…" so the following check
				// can prove RecipePreview wrote nothing into the shared prefab item.
				string before = string.Join(";", template.m_customData.Select(k => k.Key + "=" + k.Value));
				ItemDrop.ItemData preview = ItemBaseRolls.RecipePreview(template);
				Check(!ReferenceEquals(template, preview) && ItemBaseRolls.Damage(preview) < 1f,
					"t1824 recipe clone uses current damage roll: " + sceptre.m_item.name + " factor=" + ItemBaseRolls.Damage(preview));
				Check(before == string.Join(";", template.m_customData.Select(k => k.Key + "=" + k.Value)), "t1824 recipe template unchanged");
				// A clone with both base-damage keys removed stands for an older item. The preview
				// must hand back that same object, and its damage factor must read exactly 1.
				ItemDrop.ItemData legacy = template.Clone();
				legacy.m_dropPrefab = sceptre.m_item.gameObject;
				legacy.m_customData.Remove("pt.base.damage");
				legacy.m_customData.Remove("pt.base.damage-level");
				Check(ReferenceEquals(legacy, ItemBaseRolls.RecipePreview(legacy)) && ItemBaseRolls.Damage(legacy) == 1f,
					"t1824 legacy inventory item never rewritten by preview");
			}
			else Check(false, "t1824 sceptre recipe missing");
			inv.m_craftRecipe = null;

			// Every workbench staff must reach its top quality with the workbench levels there are.
			Recipe[] staffs = ObjectDB.instance.m_recipes.Where(r => r?.m_item != null
				&& r.m_craftingStation?.m_name == "$piece_workbench"
				&& (r.m_item.name.StartsWith("PT_Staff") || r.m_item.name.StartsWith("pov_staff_link_"))).ToArray();
			// For every quality from 1 to the item's maximum, the required workbench level must be
			// 5 or less. An empty staff list also fails this check.
			Check(staffs.Length > 0 && staffs.All(r => Enumerable.Range(1, r.m_item.m_itemData.m_shared.m_maxQuality).All(q => r.GetRequiredStationLevel(q) <= 5)),
				"t1840 all PoV workbench staff quality levels attainable: " + staffs.Length + " recipes");
			// Both attacks are Area type and differ only in animation, so IsSlam must reject the
			// spear secondary and accept the sledge swing.
			Check(!Slams.IsSlam(new Attack { m_attackType = Attack.AttackType.Area, m_attackAnimation = "spear_secondary" })
				&& Slams.IsSlam(new Attack { m_attackType = Attack.AttackType.Area, m_attackAnimation = "swing_sledge" }),
				"t1845 piercing area swing distinguished from native ground slam");

			// Bonus food: dropped, picked up, cooked in a native oven and eaten.
			GameObject oven = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("piece_oven"), p.transform.position + p.transform.right * 3f, Quaternion.identity);
			yield return W(ArenaBumpsMax);
			CookingStation station = oven.GetComponent<CookingStation>();
			foreach (string food in new[] { "LoxPieUncooked", "LoxPie" })
			{
				GameObject prefab = ObjectDB.instance.GetItemPrefab(food);
				ItemDrop.ItemData stamped = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
				// The drop prefab is cleared on the stamped copy, so the later identity check
				// passes only if the drop path restores it from the prefab argument.
				stamped.m_dropPrefab = null;
				stamped.m_customData["pt.food"] = "0.66";
				stamped.m_customData["pt.fooddur"] = "0.81";
				stamped.m_customData["pt.foodfresh"] = "1";
				stamped.m_crafterID = p.GetPlayerID();
				// Gathering.Drop is reached by reflection as a static call, given the prefab, a
				// spot above the player, 0 and the stamped item.
				GameObject dropped = (GameObject)AccessTools.Method(typeof(Gathering), "Drop")
					.Invoke(null, new object[] { prefab, p.transform.position + Vector3.up, 0, stamped });
				ItemDrop drop = dropped.GetComponent<ItemDrop>();
				// Load makes the check read the values carried by the dropped object rather than
				// the copy that was passed in.
				drop.Load();
				ItemDrop.ItemData item = drop.m_itemData;
				Check(item.m_dropPrefab == prefab && Mathf.Abs(Crafting.Stamped(item, "pt.food") - 0.66f) < 0.001f && item.m_crafterID == p.GetPlayerID(),
					"t1830/1838 bonus " + food + " prefab identity and maker metadata retained");
				Check(p.GetInventory().AddItem(item.Clone()), "t1830/1838 bonus item accepted by inventory");
				// AddItem received a clone, so the copy actually held is found again by its shared
				// name.
				ItemDrop.ItemData held = p.GetInventory().GetAllItems().FirstOrDefault(i => i.m_shared.m_name == item.m_shared.m_name);
				if (food.EndsWith("Uncooked"))
				{
					Check((bool)AccessTools.Method(typeof(CookingStation), "CookItem").Invoke(station, new object[] { p, held }),
						"t1830 native oven accepts bonus lox pie");
				}
				else
				{
					// Food is cleared before eating, so only this pie can satisfy the slot check.
					// It is cleared again afterwards so no food slot carries over.
					p.ClearFood();
					p.EatFood(held);
					Check(p.GetFoods().Any(f => f.m_item?.m_shared.m_name == item.m_shared.m_name), "t1838 native EatFood creates lox-pie food slot");
					p.ClearFood();
				}
				ZNetScene.instance.Destroy(dropped);
				Clear(p);
			}
			ZNetScene.instance.Destroy(oven);

			// Boss victory in a world that has already seen the boss fall.
			int bossSetting = ProgressAwards.Boss.Value;
			// The boss award policy is forced to 2 for this block and restored once the boss
			// checks finish.
			ProgressAwards.Boss.Value = 2;
			string key = "defeated_eikthyr";
			// Removing the personal unique key and "pt.bosses" while setting the global key yields
			// a world where the boss has fallen but this player holds no credit.
			p.m_uniques.Remove(key);
			p.m_customData.Remove("pt.bosses");
			ZoneSystem.instance.SetGlobalKey(key);
			Character boss = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Eikthyr"), p.transform.position + p.transform.forward * 8f, Quaternion.identity)
				.GetComponent<Character>();
			yield return W(0.2f);
			// The last hit names the player before OnDeath, so the death can be traced to an
			// attacker.
			boss.m_lastHit = new HitData();
			boss.m_lastHit.SetAttacker(p);
			boss.OnDeath();
			yield return W(0.4f);
			Check(Dungeons.BossSlain(p, key), "t1842/1848/1852 native final boss death credits personal victory in previously defeated world");
			Vector3 at = Vector3.zero;
			// Policy 2 accepts 5000 m. Policy 1 accepts 50 m but rejects 51 m. Policy 0 accepts
			// when the third id equals the first (7 and 7) and rejects 9.
			Check(ProgressAwards.Eligible(2, at, at + Vector3.right * 5000f, 7L, 8L, 9L, 10L)
				&& !ProgressAwards.Eligible(1, at, at + Vector3.right * 51f, 7L, 8L, 9L, 10L)
				&& ProgressAwards.Eligible(1, at, at + Vector3.right * 50f, 7L, 8L, 9L, 10L)
				&& ProgressAwards.Eligible(0, at, at, 7L, 8L, 7L, 10L)
				&& !ProgressAwards.Eligible(0, at, at, 7L, 8L, 9L, 10L),
				"t1852 recipient policies: online, 50m boundary and actor identity");
			Check(!WorldKeys.Lines().Any(l => l.StartsWith("defeated_")), "t1852 boss victory not added to world achievement storage");
			ProgressAwards.Boss.Value = bossSetting;

			// Star multipliers and the preset that restores them.
			RarityRoll.StarHealth.Value = 3f;
			RarityRoll.StarDamage.Value = 2.5f;
			RarityRoll.StarLoot.Value = 6f;
			// The three multipliers were set to deliberately wrong values above, so the check
			// proves Lay overwrites each of them.
			DifficultyPreset.Lay();
			Check(Mathf.Approximately(RarityRoll.StarHealth.Value, ArenaFlat) && Mathf.Approximately(RarityRoll.StarDamage.Value, ArenaFlat) && RarityRoll.StarLoot.Value == 0.5f,
				"t1833/t1940 preset restores star health and damage multipliers (x1.2) and the loot default");
			// 1.2^5 = 2.48832, so a six-star factor equals five steps of 1.2. Creature damage is
			// checked only when CreatureRarity.Working, and 50 loot stars are capped at 8.
			Check(Mathf.Abs(RarityRoll.StarMore(ArenaFlat, 5) - 2.48832f) < 0.001f
				&& (!CreatureRarity.Working || Mathf.Abs(RarityRoll.DamageFactor(6) - 2.48832f) < 0.001f)
				&& Mathf.Abs(BossStars.DamageFactor(6) - 2.48832f) < 0.001f
				&& CreatureStars.LootStars(50) == 8,
				"t1940/t1975 a star multiplies (x1.2 per star: five stars x2.49 damage for creatures and bosses); PoV loot counts at most 8 stars");
			Check(Wiki.Mark("cooldown").Contains("link=\"cooldown\""), "t1834 cooldown links to ability article");
			Line("  tasks534: " + (bad == 0 ? "OK" : bad + " problem(s)"));
			Line("  errors: " + ErrStop());
		}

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
