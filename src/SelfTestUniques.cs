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
static partial class SelfTest
{
	// === the uniques ==========================================================

	// Every definition must exist as a prefab with its own shared data on a
	// vanilla donor, its own icon, the unique rarity and no recipe. Reading an
	// empty ledger revives all 38 and none of them is loot; after reloading the
	// catalogue none is revived. Twenty drops per unique carry its rows in range
	// and keep them on a second roll; a save round trip keeps rows and implicit;
	// the tooltip shows every row; the loot entry matches the definition; worn,
	// every row's stat reaches the character. The retextured ones use their own
	// material, leave the donor untouched and are screenshotted front and side.
	// Afterwards no unique recipe is offered and a direct craft is refused.
	System.Collections.IEnumerator UniquesStep(Player p)
	{
		ErrStart();
		acBad = 0;
		Clear(p);
		Rows(Array.Empty<Mod>());
		p.SetGodMode(true);
		var db = ObjectDB.instance;
		var inv = p.GetInventory();

		var all = PassiveTree.Loot.UniqueGear.All.ToList();
		// The package plus Oath of Embers and Circlet of Frozen Embers: 38.
		Ac(all.Count == 38, $"definitions: {all.Count} (expected 38: the 36 of the package + Oath of Embers + Circlet of Frozen Embers)");

		// An empty ledger revives every unique as a tombstone, none of them in loot.
		PassiveTree.Loot.UniqueGear.Read(new Dictionary<string, object>(), new List<string>());
		// The tombstone count has to be taken before the catalogue reload, since Load resets
		// Revived; after it the same 38 definitions must remain with none revived.
		int tombstones = PassiveTree.Loot.UniqueGear.Revived.Count;
		int inLoot = PassiveTree.Loot.UniqueGear.All.Count(d => d.Loot);
		PassiveTree.Loot.LootCatalog.Load();
		all = PassiveTree.Loot.UniqueGear.All.ToList();
		Ac(tombstones == 38 && inLoot == 0 && PassiveTree.Loot.UniqueGear.Revived.Count == 0 && all.Count == 38,
			$"tombstones: {tombstones} revived from the ledger with an empty catalogue, {inLoot} of them in loot (expected 38, 0); after reload {all.Count} definitions, {PassiveTree.Loot.UniqueGear.Revived.Count} revived");

		// One fixed creature context and a seeded generator (311) make the twenty drops per unique
		// repeat the same way on every run.
		var ctx = new PassiveTree.Loot.LootDrops.Context
			{ Source = "creature", Level = 150, Biome = "Mistlands", Creature = "Seeker", Pos = p.transform.position };
		var rng = new System.Random(311);

		foreach (var d in all)
		{
			var go = db.GetItemPrefab(d.Id);
			var donor = db.GetItemPrefab(d.Donor);
			var it = go?.GetComponent<ItemDrop>()?.m_itemData;
			var dn = donor?.GetComponent<ItemDrop>()?.m_itemData;
			if (it == null || dn == null) { Ac(false, $"{d.Id}: prefab {go != null}, donor {d.Donor} {donor != null}"); continue; }
			// Own shared data means the prefab's m_shared is not the donor's object, and its
			// attack, when set, is not the donor's either; writing stats or a look into a shared
			// instance would change the vanilla donor too.
			bool own = it.m_shared != dn.m_shared && (it.m_shared.m_attack == null || it.m_shared.m_attack != dn.m_shared.m_attack);
			Ac(own && it.m_shared.m_itemType == dn.m_shared.m_itemType && Rarity.Of(it) == ItemRarity.Unique
					&& it.GetIcon() != null
					&& db.m_recipes.All(r => r == null || r.m_item?.gameObject != go),
				$"{d.Id} on {d.Donor}: own shared data {own}, type {it.m_shared.m_itemType}, rarity {Rarity.Of(it)}, icon {it.GetIcon() != null}, no recipe");

			int good = 0;
			string bad = null;
			for (int k = 0; k < 20; k++)
			{
				var drop = PassiveTree.Loot.LootDrops.Materialize(ctx,
					new List<PassiveTree.Loot.LootDrops.Reward> { new() { Prefab = go, Unique = true, Rarity = ItemRarity.Unique } },
					rng).FirstOrDefault();
				var env = PassiveTree.Loot.GearEnvelope.Of(drop);
				if (env == null) { bad = "no envelope"; continue; }
				var gear = drop.m_customData["pt.gear"];
				// Both calls must report nothing to do on a drop already rolled; a true from
				// either means a second roll would replace the rows, so such a drop does not count
				// as good.
				bool rerolled = PassiveTree.Loot.UniqueGear.EnsureRolled(drop) || LootAffixes.EnsureRolled(drop);
				bool kept = env.Affixes.Count == d.Rows.Count && env.Origin == $"unique:{d.Key}@{d.Rev}" && env.Guid.Length > 0;
				bool inRange = env.Affixes.All(a =>
				{
					var t = a.Definition?.Tier(a.Tier);
					// Rolled values are allowed 0.001 past either tier bound so float rounding at
					// the edges is not taken for an out-of-range roll.
					return t != null && a.Tier == d.TierId && a.Mods.Count > 0 && a.Mods[0].Rolled >= t.Min - 0.001f && a.Mods[0].Rolled <= t.Max + 0.001f;
				});

				// Comparing the stored "pt.gear" value with the one read before EnsureRolled
				// proves the second roll left the envelope as it was.
				if (kept && inRange && !rerolled && drop.m_customData["pt.gear"] == gear && !LootAffixes.Legacy(drop)) good++;
				else bad = $"rows {env.Affixes.Count}/{d.Rows.Count} origin {env.Origin} within {inRange} rerolled {rerolled} legacy {LootAffixes.Legacy(drop)}";
			}
			Ac(good == 20, $"{d.Id}: 20 drops with its {d.Rows.Count} rows in range, kept on a second roll ({good}/20){(bad == null ? "" : " - " + bad)}");

			var item = Give(p, d.Id);
			if (item == null) { continue; }
			// An item without "pt.gear" is compared as an empty string, so the round trip must
			// still come back without it.
			var gearVal = item.m_customData.TryGetValue("pt.gear", out var gv) ? gv : "";

			var keep = new ZPackage();
			inv.Save(keep);
			// Loading into a fresh inventory of the same size, from a copy of the saved bytes,
			// checks what a real save and load would bring back rather than the live items.
			var back = new Inventory("rt", null, inv.GetWidth(), inv.GetHeight());
			back.Load(new ZPackage(keep.GetArray()));
			var again = back.GetAllItems().FirstOrDefault(x => x.m_dropPrefab == go);
			Ac(again != null && again.m_customData.TryGetValue("pt.gear", out var gv2) && gv2 == gearVal && Implicits.Of(again).Count == Implicits.Of(item).Count,
				$"{d.Id}: save round trip keeps rows and implicit");

			var probe = ItemTooltip.AffixProbe(item);
			var imp = ItemTooltip.ImplicitProbe(item);
			Ac(probe.Count >= d.Rows.Count && (d.Implicit == null || imp.Count > 0) && !probe.Any(l => l.Contains("Unknown property")),
				$"{d.Id}: tooltip rows {probe.Count}/{d.Rows.Count}, implicits {imp.Count}: {string.Join(" | ", probe.Select(ItemTooltip.StripTags))} || {string.Join(" | ", imp.Select(ItemTooltip.StripTags))}");

			bool inTable = PassiveTree.Loot.LootCatalog.Uniques.Any(u => u.Id == d.Id)
				|| PassiveTree.Loot.LootCatalog.Tables.Any(t => t.Entries.Any(e => e.Id == d.Id));
			// A unique in loot must have no pending note; one kept out of loot may have one.
			Ac(inTable == d.Loot && (!d.Loot || string.IsNullOrEmpty(d.Pending)),
				$"{d.Id}: in loot {inTable} (definition {d.Loot}){(string.IsNullOrEmpty(d.Pending) ? "" : "; pending: " + d.Pending)}");

			// Ring cells are emptied first so PutRing has room, and a failed placement shows up as
			// worn false.
			if (d.Kind == "ring") EmptyRingCells(p);
			bool worn = d.Kind == "ring" ? UtilitySlots.PutRing(p, item) : p.EquipItem(item);
			// The wait lets the equip settle before the stats are recomputed; reading them at once
			// could miss a row.
			yield return W(0.15f);
			Progress.Current?.RecomputeStats();
			var s = Progress.Current?.Stats;
			var worn_env = PassiveTree.Loot.GearEnvelope.Of(item);
			// Without an envelope or stats the single entry "no stats" makes the check fail
			// instead of passing with nothing to compare.
			var missing = worn_env != null && s != null
				? worn_env.Affixes.SelectMany(a => a.Mods).Where(m => m.Known && !HasStat(s, (Stat)m.Stat)).Select(m => ((Stat)m.Stat).ToString()).ToList()
				: new List<string> { "no stats" };
			Ac(worn && missing.Count == 0, $"{d.Id}: worn {worn}, row stats on the character{(missing.Count > 0 ? " - missing " + string.Join(",", missing) : "")}");

			// A ring may land in any of the eight ring cells, so every cell is checked and only
			// the one holding this item is emptied.
			if (d.Kind == "ring") for (var s0 = Slot.Ring0; s0 <= Slot.Ring7; s0++) { if (Cells.At(p, s0) == item) Cells.MoveOut(p, s0); }
			else p.UnequipItem(item);
			inv.RemoveItem(item);
			yield return W(0.1f);
		}

		foreach (int lv in new[] { 19, 43, 77, 80, 97, 130 })
		{
			Line($"  wanderer pool at {lv}: {Wanderer.Pool(lv, Heightmap.Biome.Meadows).Count} (needs 6)");
		}

		var retryRig = OpsChecks(p);
		// The operator checks are stepped by hand so an exception in one fails a check and ends
		// that part without stopping the rest of this step; a yield cannot sit inside a try with a
		// catch.
		while (true)
		{
			object next;
			try { if (!retryRig.MoveNext()) { break; } next = retryRig.Current; }
			catch (Exception e) { Ac(false, $"operator checks threw: {e.GetType().Name}: {e.Message} @ {(e.StackTrace ?? "").Split('\n')[0].Trim()}"); break; }
			yield return next;
		}

		// The two wearing angles per unique with its own material, back to the
		// arena for the shots. A unique without an albedo has nothing to show.
		Rows(Array.Empty<Mod>());
		yield return ToArena(p);
		var cam = GameCamera.instance;
		foreach (var d in all.Where(x => !string.IsNullOrEmpty(x.Albedo)))
		{
			var go = db.GetItemPrefab(d.Id);
			var donor = db.GetItemPrefab(d.Donor);
			var tex = PassiveTree.Loot.UniqueLook.Albedo(d.Albedo);
			PassiveTree.Loot.UniqueLook.Swapped.TryGetValue(d.Id, out var swapped);
			swapped ??= new();
			// Coupled needs at least one swapped slot, and on each one the new material must be
			// its own instance carrying the unique's albedo, while the old one keeps a texture
			// from the albedo source.
			bool coupled = swapped.Count > 0 && swapped.All(x => x.New != x.Old
				&& x.New.GetTexture("_MainTex") == tex && x.Old.GetTexture("_MainTex") != tex
				&& x.Old.GetTexture("_MainTex").name.StartsWith(d.AlbedoSource, StringComparison.OrdinalIgnoreCase));
			// The donor's armor material is not found among its renderers, so it is added to the
			// list checked for the unique's texture.
			var donorMats = donor.GetComponentsInChildren<Renderer>(true).SelectMany(r => r.sharedMaterials).ToList();
			var donorShared = donor.GetComponent<ItemDrop>().m_itemData.m_shared;
			if (donorShared.m_armorMaterial != null) donorMats.Add(donorShared.m_armorMaterial);
			bool untouched = !donorMats.Any(m => m != null && m.HasProperty("_MainTex") && m.GetTexture("_MainTex") == tex);
			Ac(coupled && untouched, $"{d.Id}: {swapped.Count} retextured slots [{string.Join(AgComma, swapped.Select(x => x.Name))}], own instances with the new _MainTex {coupled}, donor {d.Donor} untouched {untouched}");

			//a unique with its own glow map carries it on every retextured slot;
			//the donor's materials never get it
			var glow = PassiveTree.Loot.UniqueLook.Emission(d.Albedo);
			if (glow != null)
			{
				Ac(swapped.Count > 0 && swapped.All(x => x.New.HasProperty("_EmissionMap") && x.New.GetTexture("_EmissionMap") == glow
						&& x.Old.GetTexture("_EmissionMap") != glow)
					&& !donorMats.Any(m => m != null && m.HasProperty("_EmissionMap") && m.GetTexture("_EmissionMap") == glow),
					$"{d.Id}: own emission mask on {swapped.Count} slot(s), donor's emission untouched");
			}

			if (d.Key == "magazine")
			{
				Ac(swapped.Any(x => x.Name.Contains("Loaded")) && swapped.Any(x => x.Name.Contains("Unloaded")),
					"magazine: Loaded and Unloaded both retextured, bolt kept");
			}

			var item = Give(p, d.Id);
			yield return Wield(p, item, 2f);
			yield return W(0.4f);
			// An armor piece drawn through m_armorMaterial may not appear among the visual
			// renderers, so a swapped slot of that name is taken instead.
			Ac(p.m_visEquipment.GetComponentsInChildren<Renderer>(true).Any(r => r.sharedMaterials.Any(m => swapped.Any(x => x.New == m)))
					|| (donorShared.m_armorMaterial != null && swapped.Any(x => x.Name == "m_armorMaterial")),
				$"{d.Id}: the worn / held model draws our material");

			if (cam != null) cam.m_distance = 2.4f;
			var fw = Fw(p);
			// The body faces the camera while looking forward, giving the front shot; the side
			// shot turns the forward direction by 90 degrees about the vertical axis.
			p.transform.rotation = Quaternion.LookRotation(-fw);
			p.SetLookDir(fw);
			yield return W(0.4f);
			yield return Shot($"unique-{d.Key}-front", 0.2f);
			p.transform.rotation = Quaternion.LookRotation(Quaternion.Euler(0, 90, 0) * fw);
			yield return W(0.3f);
			yield return Shot($"unique-{d.Key}-side", 0.2f);
			// The facing is restored so the next unique starts from the same pose.
			p.transform.rotation = Quaternion.LookRotation(fw);

			p.UnequipItem(item);
			inv.RemoveItem(item);
		}

		Clear(p);
		Rows(Array.Empty<Mod>());
		// God mode goes off before the crafting check, which then runs as an ordinary player.
		p.SetGodMode(false);

		// A unique is not crafted: no recipe with a unique result is offered to
		// the player, and a direct craft of one is refused.
		var offer = new List<Recipe>();
		p.GetAvailableRecipes(ref offer);
		int inDb = PassiveTree.Loot.UniqueNoCraft.RecipesInDb();
		int offered = offer.Count(PassiveTree.Loot.UniqueNoCraft.IsUnique);
		// The direct craft uses a unique recipe still in the database even though none is offered,
		// and it is refused when the count of that item in the inventory does not change.
		var probeRecipe = ObjectDB.instance.m_recipes.FirstOrDefault(PassiveTree.Loot.UniqueNoCraft.IsUnique);
		Line($"  recipes with a unique result: in the database {inDb}, offered to the player {offered}");
		Ac(offered == 0, "no unique recipe is offered to the player");
		if (probeRecipe != null)
		{
			var gui = InventoryGui.instance;
			gui.m_craftRecipe = probeRecipe;
			int held = p.GetInventory().CountItems(probeRecipe.m_item.m_itemData.m_shared.m_name);
			// DoCrafting is not public, so it is reached through reflection.
			AccessTools.Method(typeof(InventoryGui), "DoCrafting").Invoke(gui, new object[] { p });
			Ac(p.GetInventory().CountItems(probeRecipe.m_item.m_itemData.m_shared.m_name) == held, "a direct craft of a unique is refused");
			gui.m_craftRecipe = null;
		}

		Line("  uniques: " + (acBad == 0 ? "OK" : acBad + " problem(s)") + "; errors: " + ErrStop());
	}

	// An item's first rolled value of the given affix, NaN without one.
	private static float U3Roll(ItemDrop.ItemData it, string def)
	{
		var env = PassiveTree.Loot.GearEnvelope.Of(it);
		var a = env?.Affixes.FirstOrDefault(x => x.Def == def);
		// NaN marks a missing affix or an affix with no mods, so no real value can be mistaken for
		// one.
		return a != null && a.Mods.Count > 0 ? a.Mods[0].Rolled : float.NaN;
	}

	// Gives an item, rolls its affixes and marks it identified.
	private static ItemDrop.ItemData U3Give(Player p, string id)
	{
		var it = Give(p, id);
		// Removing "pt.unid" marks the item identified so its rows can be read.
		if (it != null) { LootAffixes.EnsureRolled(it); it.m_customData.Remove("pt.unid"); }
		return it;
	}

	// A unique in loot shows one tooltip row per row of its definition.
	private static void U3Tooltip(ItemDrop.ItemData it, PassiveTree.Loot.UniqueGear.Def d)
	{
		var rows = ItemTooltip.AffixProbe(it);
		bool ok = d != null && d.Loot && string.IsNullOrEmpty(d.Pending)
			&& rows.Count == d.Rows.Count;
		Ac(ok, $"{d?.Id}: in loot {d?.Loot}, rows {rows.Count}/{d?.Rows.Count}: {string.Join(" | ", rows.Select(ItemTooltip.StripTags))} || implicit: {string.Join(" | ", ItemTooltip.ImplicitProbe(it).Select(ItemTooltip.StripTags))}");
	}

	// ---- Uniques: operators ---------------------------------------------------

	private static long U3Now => (long)(ZNet.instance.GetTimeSeconds() * 1000);

	// Holds the block with the block timer at the given value and hits for 5
	// blunt, up to eight times until a hit is blocked; result gets the blocks and
	// the parries counted meanwhile.
	private static IEnumerator U3Blow(Player p, Character mob, float timer, int[] result)
	{
		int blocks0 = Combat.BlockCount, parries0 = Combat.ParryCount;

		// The loop ends early once the block count rises; after eight unblocked hits it stops
		// anyway.
		for (int t = 0; t < 8 && Combat.BlockCount == blocks0; t++)
		{
			p.m_blocking = true;
			// m_blockTimer is not public; setting it each hit fixes the time since the block
			// began, which decides whether a blocked hit counts as a parry.
			Traverse.Create(p).Field("m_blockTimer").SetValue(timer);
			// Stamina and health are topped up each hit so a failed block neither ends the block
			// nor kills the player.
			p.AddStamina(999);
			p.SetHealth(p.GetMaxHealth());             //keep the run going
			var hit = new HitData { m_point = p.GetCenterPoint(), m_dir = -p.transform.forward,
				m_hitType = HitData.HitType.EnemyHit, m_blockable = true, m_dodgeable = false };
			hit.m_damage.m_blunt = 5;
			hit.SetAttacker(mob);
			p.Damage(hit);
			yield return null;
			yield return W(0.15f);
		}

		p.m_blocking = false;
		result[0] = Combat.BlockCount - blocks0;
		// Counts are taken as differences from the values at entry, so earlier blocks and parries
		// are not counted.
		result[1] = Combat.ParryCount - parries0;
	}
}
