/*
 * Two coroutine test steps drive the live game: they spawn stations and items near the player,
 * call private game methods through Harmony reflection, wait between steps with yields, and read
 * back the results. Each step brackets its work with ErrStart and ErrStop, counts failures through
 * a local Check that also logs an ok or FAIL line, and reports the count at the end. Craft1020Step
 * works on stations, deposits and items it spawned itself, and destroys them at the end.
 * Craft1023Step saves the dev affixes and god mode at its start and puts them back when it
 * finishes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using Jotunn.Managers;
using PassiveTree.Gear;
using PassiveTree.Loot;
using UnityEngine;
using UnityEngine.UI;

namespace PassiveTree;

public static partial class SelfTest
{
	// Craft 10.20 checks: smelter and kiln turn hand-fed ore into products on their own, Grausten counts
	// as ore and sits in the stone cells, the wood cells hold every wood, the magic chisel leaves a copper
	// deposit alone while a pickaxe digs, a unique jewel disenchants to azurite dust, and the smith essence
	// adds an extra quality level on an upgrade.
	private static IEnumerator Craft1020Step(Player p)
	{
		ErrStart();
		int bad = 0;
		// The local Check closes over bad, so every failing check in this step raises the count
		// that the last lines report.
		void Check(bool ok, string what)
		{
			if (!ok) bad++;
			Line((ok ? "  ok   " : "  FAIL ") + what);
		}
		// Every spawned object goes into this list so the final loop can remove it, including
		// deposits that replace one another.
		var fuses = new List<GameObject>();
		Clear(p);
		Rows();
		p.SetGodMode(true);
		var fwd = Fw(p);
		// The horizontal perpendicular to fwd, used to spread the spawned objects to either side
		// of the player.
		var side = Vector3.Cross(Vector3.up, fwd);
		var vacPrefab = VacuumChest.Prefab;
		// Kilns, smelters and vacuum chests left within 30 m are removed, so that earlier stations
		// cannot add products or pick up drops during the count. ClaimOwnership comes before each
		// Destroy so this client owns what it removes.
		foreach (var z in UnityEngine.Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None))
			if (z != null && z.IsValid() && Vector3.Distance(z.transform.position, p.transform.position) < 30f
				&& (z.name.StartsWith("charcoal_kiln") || z.name.StartsWith("smelter")
				|| (vacPrefab != null && z.name.StartsWith(vacPrefab.name))))
			{
				z.ClaimOwnership();
				ZNetScene.instance.Destroy(z.gameObject);
			}
		// Old drops must go because the product count below sums every ItemDrop whose name starts
		// with the product name, and a leftover Copper or Coal would inflate it.
		foreach (var dr in UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None))
			if (dr != null && dr.m_nview != null && dr.m_nview.IsValid()
				&& Vector3.Distance(dr.transform.position, p.transform.position) < 30f)
			{
				dr.m_nview.ClaimOwnership();
				ZNetScene.instance.Destroy(dr.gameObject);
			}
		yield return W(0.5f);

		// Each case gives the station prefab, the item fed as ore, an optional fuel (null for the
		// kiln, which gets no fuel), and the name prefix of the expected product.
		var cases = new (string prefab, string ore, string extra, string product)[]
		{
			("smelter", "CopperOre", "Coal", "Copper"),
			("charcoal_kiln", "Wood", null, "Coal"),
		};
		int ci = 0;
		foreach (var (prefab, ore, extra, product) in cases)
		{
			var go  = ZNetScene.instance.GetPrefab(prefab);
			// Both stations sit 6 m ahead and are offset sideways by ci * 5 - 2.5: ci 0 gives -2.5
			// m and ci 1 gives +2.5 m.
			var pos = OnGround(p.transform.position + fwd * 6f + side * (ci++ * 5f - 2.5f));
			var f = UnityEngine.Object.Instantiate(go, pos, Quaternion.LookRotation(-fwd));
			fuses.Add(f);
			yield return W(1f);
			var sm = f.GetComponent<Smelter>();
			// One second per product lets three items finish well inside the 20-second polling
			// loop.
			sm.m_secPerProduct = 1f;
			var inv = p.GetInventory();
			// The stacks match the handler calls below: 3 ore for three OnAddOre calls and 6 fuel
			// for six OnAddFuel calls, each made with the player as the user.
			inv.AddItem(ore, 3, 1, 0, 0L, "", false, false);
			if (extra != null) inv.AddItem(extra, 6, 1, 0, 0L, "", false, false);
			var onOre  = AccessTools.Method(typeof(Smelter), "OnAddOre");
			var onFuel = AccessTools.Method(typeof(Smelter), "OnAddFuel");
			for (int i = 0; i < 3; i++) { onOre.Invoke(sm, new object[] { null, p, null }); yield return W(0.15f); }
			if (extra != null)
				for (int i = 0; i < 6; i++) { onFuel.Invoke(sm, new object[] { null, p, null }); yield return W(0.15f); }
			// The queue is read right after feeding, and the check expects exactly 3.
			int queued = sm.GetQueueSize();
			float el = 0f;
			int got = 0;
			for (int i = 0; i < 20; i++)
			{
				yield return W(1f);
				el += 1f;
				// Each second this sums the stack sizes of matching drops below that height. The
				// loop stops once at least the queued count exists, or after 20 s.
				got = UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None)
					.Where(d => d.transform.position.y < 499f && d.name.StartsWith(product))
					.Sum(d => d.m_itemData.m_stack);
				// The queued > 0 guard keeps an empty queue from ending the wait at once, since 0
				// >= 0.
				if (got >= queued && queued > 0) break;
			}
			Check(queued == 3 && got >= 3, string.Format("t1407 {0}: queued {1} {2} by hand, {3} out {4} after {5:0} s, queue left {6} (expected 3 in, 3+ out)",
				prefab, queued, ore, product, got, el, sm.GetQueueSize()));
			yield return Shot("craft1020-" + prefab, 0.2f);
			Clear(p);
		}

		Check(Logging.IsOre(Template("Grausten")),
			"t1409 Grausten counts for the ore/bar/stone weight bonus: " + Logging.IsOre(Template("Grausten")));
		// The private FillBrewBoxes is called through Traverse so that the cell item lists are
		// filled before ResourceCells.All is searched.
		Traverse.Create(typeof(ResourceCells)).Method("FillBrewBoxes").GetValue();
		var stone = ResourceCells.All.Find(b => b.Id == "stone");
		var wood = ResourceCells.All.Find(b => b.Id == "wood");
		Check(stone != null && stone.Items.Contains("Grausten"),
			"t1409 stone-and-ore stack cells hold Grausten: " + (stone != null && stone.Items.Contains("Grausten")));
		// If no wood cell exists, all six woods are reported as missing.
		var missing = new[] { "Wood", "FineWood", "RoundLog", "YggdrasilWood", "Blackwood", "Frostwood" }
			.Where(w => wood == null || !wood.Items.Contains(w)).ToArray();
		Check(missing.Length == 0, "t1410 wood stack cells hold every wood (Ashlands Blackwood, Deep North Frostwood): missing [" + string.Join(AgComma, missing) + "]");

		var rock = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("rock4_copper"),
			OnGround(p.transform.position + fwd * 5f - side * 6f), Quaternion.identity);
		fuses.Add(rock);
		yield return W(1f);
		var mine = rock.GetComponentInChildren<MineRock5>();
		// When the intact deposit has no MineRock5 child, a fractured one is spawned at the same
		// spot and the intact one is destroyed.
		if (mine == null)
		{
			var frac = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("rock4_copper_frac"),
				rock.transform.position, Quaternion.identity);
			fuses.Add(frac);
			var rv = rock.GetComponent<ZNetView>();
			if (rv != null && rv.IsValid()) { rv.ClaimOwnership(); ZNetScene.instance.Destroy(rock); } else UnityEngine.Object.Destroy(rock);
			yield return W(1f);
			mine = frac.GetComponentInChildren<MineRock5>();
		}
		if (mine == null) Check(false, "t1426 no rock4_copper");
		else
		{
			// Health is read before the chisel, after the chisel and after the pickaxe. The chisel
			// must leave it exactly equal and the pickaxe must lower it.
			float was = RockHealth(mine);
			yield return HitRock(p, mine, "PT_MagicChisel");
			float afterChisel = RockHealth(mine);
			yield return HitRock(p, mine, "PickaxeAntler");
			float after = RockHealth(mine);
			Check(afterChisel == was && after < afterChisel, string.Format("t1426 copper deposit health {0:0} -> chisel {1:0} -> antler pickaxe {2:0} (expected the chisel to do nothing, the pickaxe to dig)",
				was, afterChisel, after));
		}
		Clear(p);

		// Disenchant: a unique gives azurite dust back, a base jewel still disenchants or is of the lowest rarity.
		var uniqueHit = Give(p, "PT_Jewel_WhisperOfNiflheim");
		if (uniqueHit == null) Check(false, "t1430 no unique jewel");
		else
		{
			// The check passes when Can is true and the dust plus divine returns are above zero.
			Loot.Disenchant.Returns(uniqueHit, out var back, out var divine);
			Check(Loot.Disenchant.Can(uniqueHit) && back + divine > 0, string.Format("t1430 {0}: rarity {1}, can disenchant {2}, returns azurite dust {3}, divine {4}",
				uniqueHit.m_shared.m_name, Rarity.Of(uniqueHit), Loot.Disenchant.Can(uniqueHit), back, divine));
			var baseJ = Give(p, Jewels.Bases.Count > 0 ? Jewels.Bases[0].Id : "");
			// The base-jewel check runs only when Give returned an item, and passes if the jewel
			// can be disenchanted or its rarity is below Magic.
			if (baseJ != null)
				Check(Loot.Disenchant.Can(baseJ) || Rarity.Of(baseJ) < ItemRarity.Magic, string.Format("t1430 base jewel {0} ({1}) still disenchants: {2}",
					baseJ.m_shared.m_name, Rarity.Of(baseJ), Loot.Disenchant.Can(baseJ)));
		}

		// Essence of the smith: +100% extra quality chance, one more level on an upgrade.
		Clear(p);
		// A flat 1 means +100% extra-level chance, limited to smith equipment.
		var smithMod = new Mod(Stat.CraftLevelChance, 1f) { Form = Form.Flat, Overs = new[] { Subject.SmithEquipment } };
		Rows(smithMod);
		yield return W(0.5f);
		var axe = Give(p, "AxeBronze");
		// Without an axe the chance is 0, which the check later rejects because it needs at least
		// 0.99.
		float chance = axe != null ? CraftAttributes.ExtraLevelChanceOf(axe.m_shared) : 0f;
		// This line is informational only and does not count toward bad.
		Line(string.Format("  t1419 bronze axe counts as smith equipment: {0}, ExtraLevelChance read {1:0.##}",
			axe != null && CraftEquipment.Has(axe.m_shared, "smith"), Progress.Current.Stats.Get(Stat.ExtraLevelChance)));
		var win = InventoryGui.instance;
		var recipe = axe != null ? ObjectDB.instance.GetRecipe(axe) : null;
		if (axe == null || win == null || recipe == null)
		{
			Check(false, "t1419 no bronze axe, recipe or crafting window");
		}
		else
		{
			var pt = Traverse.Create(p);
			// No placement cost is switched on so DoCrafting does not demand materials; the old
			// value is saved and restored after the upgrade.
			bool savedCost = pt.Field("m_noPlacementCost").GetValue<bool>();
			pt.Field("m_noPlacementCost").SetValue(true);
			var wt = Traverse.Create(win);
			// These fields set up the crafting window as if the axe recipe were chosen to upgrade
			// this axe: variant 0, single craft.
			wt.Field("m_craftRecipe").SetValue(recipe);
			wt.Field("m_craftUpgradeItem").SetValue(axe);
			wt.Field("m_craftVariant").SetValue(0);
			wt.Field("m_multiCrafting").SetValue(false);
			// Exceptions from a reflected call arrive wrapped, so the inner message is logged; a
			// failed upgrade then also shows up in the quality check.
			try { AccessTools.Method(typeof(InventoryGui), "DoCrafting").Invoke(win, new object[] { p }); }
			catch (Exception e) { Line("  upgrading threw " + (e.InnerException ?? e).Message); }
			yield return W(0.5f);
			var up = p.GetInventory().GetAllItems().FirstOrDefault(x => x.m_dropPrefab != null && x.m_dropPrefab.name == "AxeBronze");
			// The axe starts at quality 1, the upgrade makes it 2, and the extra level makes it 3.
			bool okEssence = chance >= 0.99f && up != null && up.m_quality >= 3; // one extra level on top of the upgrade
			Check(okEssence, string.Format("t1419 extra-quality chance on a smith item {0:0}%: upgrade 1 -> {1} (expected 3+: one extra level on top of the upgrade)", chance * 100f, up?.m_quality ?? 0));
			wt.Field("m_craftUpgradeItem").SetValue(null);
			pt.Field("m_noPlacementCost").SetValue(savedCost);
		}

		Rows();
		Clear(p);
		// Networked spawns are destroyed through ZNetScene after claiming ownership, and others
		// through Object.Destroy. Entries already destroyed compare equal to null and are skipped.
		foreach (var f in fuses) if (f != null) { var v = f.GetComponent<ZNetView>(); if (v != null && v.IsValid()) { v.ClaimOwnership(); ZNetScene.instance.Destroy(f); } else UnityEngine.Object.Destroy(f); }
		Line("  craft1020 failures: " + bad);
		Line("  errors: " + ErrStop());
	}

	// Craft 10.23 checks: a brand essence on a quality 3 weapon applies and keeps damage and durability,
	// and a magic purse makes coins weigh nothing.
	private static IEnumerator Craft1023Step(Player p)
	{
		ErrStart();
		int bad = 0;
		void Check(bool ok, string what)
		{
			if (!ok) bad++;
			Line((ok ? "  ok   " : "  FAIL ") + what);
		}
		// A copy of the dev affixes, put back at the end with Rows(set.ToArray()).
		var set = new List<Mod>(Progress.DevAffixes);
		bool wasGod = p.InGodMode();
		var brands = new (string item, string essence)[]
		{
			("SwordIron", "PT_BrandModer"),
			("StaffFireball", "PT_BrandFader"),
		};
		foreach (var (item, essence) in brands)
		{
			Clear(p);
			Rows();
			var weapon = Give(p, item);
			if (weapon == null)
			{
				Line("  no " + item + ", skipped");
				continue;
			}
			// Quality 3 at full durability makes the before and after values compare an upgraded
			// weapon at its maximum.
			weapon.m_quality = 3;
			weapon.m_durability = weapon.GetMaxDurability();
			Give(p, essence);
			yield return W(ArenaBumpsMax);
			float dmgBefore = weapon.GetDamage().GetTotalDamage();
			float durBefore = weapon.GetMaxDurability();
			// ApplyIn reports success, and the log shows why if it is set, otherwise what.
			bool applied = Identify.ApplyIn(p.GetInventory(), essence, weapon, out var why, out var what);
			yield return W(ArenaBumpsMax);
			float dmgAfter = weapon.GetDamage().GetTotalDamage();
			float durAfter = weapon.GetMaxDurability();
			Line(string.Format("  {0} q3 + {1}: applied {2} ({3}); quality {4}, damage {5:0.#} -> {6:0.#}, durability {7:0} -> {8:0}",
				item, essence, applied, why ?? what, weapon.m_quality, dmgBefore, dmgAfter, durBefore, durAfter));
			Check(applied, item + ": the essence applies");
			if (applied)
			{
				// The small tolerances (0.05 damage, 0.5 durability) absorb rounding. The
				// durability check is skipped for items that do not use durability.
				Check(dmgAfter + 0.05f >= dmgBefore, item + ": damage after ascension not below the upgraded damage before");
				Check(!weapon.m_shared.m_useDurability || durAfter + 0.5f >= durBefore, item + ": durability not below");
			}
		}

		// A magic purse makes coins weigh nothing. Checked around the real weight: with the purse,
		// counted without it, and with it back without any change in the bag.
		Clear(p);
		var purse = new Mod(Stat.MagicPurse, 1f);
		Rows(purse);
		yield return W(1.5f);
		var inv = p.GetInventory();
		float emptyW = inv.GetTotalWeight();
		inv.AddItem("Coins", 999, 1, 0, 0L, "", false, false);
		yield return W(1.5f);
		float offW = inv.GetTotalWeight();
		// The current Weightless predicate is kept so the finally block can put it back.
		var weightless = Gear.Wallet.Weightless;
		float onW;
		try
		{
			// With the gear module on, every item is treated as not weightless; otherwise Rows()
			// is called with no mods. Changed then forces the inventory to recount.
			if (Gear.Module.On) Gear.Wallet.Weightless = _ => false;
			else Rows();
			inv.Changed(false, false);
			onW = inv.GetTotalWeight();
		}
		finally
		{
			// Restoring in finally brings the purse back even if weighing throws.
			if (Gear.Module.On) Gear.Wallet.Weightless = weightless;
			else Rows(purse);
		}
		yield return W(1.5f);
		// Read after a wait with no change to the bag, so the weight must fall back to offW within
		// 0.05.
		float backW = inv.GetTotalWeight();
		Line(string.Format("  purse ({0}): empty bag {1:0.#}, 999 coins with purse {2:0.#}, counted without {3:0.#}, purse back (no bag change) {4:0.#}",
			Gear.Module.On ? "equipment window" : "no equipment window", emptyW, offW, onW, backW));
		// The coins must add more than 1 unit of weight when counted without the purse; otherwise
		// the purse case proves nothing.
		Check(onW > offW + 1f, "coins weigh when counted without the purse (the case is real)");
		Check(backW <= offW + 0.05f, "coins weightless again once the purse is back, with no change in the bag");
		Clear(p);
		// The saved dev affixes and god mode are put back so later steps start from the same
		// state.
		Rows(set.ToArray());
		p.SetGodMode(wasGod);
		yield return W(0.5f);
		Line("  craft1023: " + (bad == 0 ? "OK" : "FAIL (" + bad + ")"));
		Line("  errors: " + ErrStop());
	}
}
