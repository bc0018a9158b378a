/*
 * Two coroutines check the skill tree's effects in game and print a pass or fail line for each
 * check. Items1109Portal fills a new chest with the wooden portal's materials. It then asks
 * HaveRequirements four times under different Mod sets, with the materials first in the bag and
 * then in the box. Items1112Step runs three checks in turn: ballista arming, first shot and
 * retargeting, timed by polling each frame; food time and health after feasts, compared with the
 * stat-derived multipliers; and a brand previewed and applied on a crystal battleaxe. Each step
 * removes what it spawned and resets its Mods before the next one starts.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using PassiveTree.Loot;
using UnityEngine;
namespace PassiveTree
{
public static partial class SelfTest
{
	/// <summary>
	/// Without a bench, the portal's outcome depends only on where the materials are and which of
	/// Field Portal and box building is active. The four HaveRequirements calls expect false, true,
	/// true and false in that order.
	/// </summary>
	private static IEnumerator Items1109Portal(Player p)
	{
		Clear(p);
		yield return W(0.2f);
		var portalP = ZNetScene.instance.GetPrefab("portal_wood")?.GetComponent<Piece>();
		Ac(portalP != null && portalP.m_craftingStation != null, "t2178 portal piece, station " + (portalP as Piece)?.m_craftingStation?.m_name);
		// Ends the coroutine early, because every later step needs the station name.
		if (portalP == null || portalP.m_craftingStation == null) yield break;
		// The checks assume no station is in range; a nearby workbench would make every case
		// buildable, so the test is skipped rather than failed.
		if (CraftingStation.HaveBuildStationInRange(portalP.m_craftingStation.m_name, p.transform.position) != null)
		{
			Line("  t2178 SKIP: a workbench is in range of the arena");
			yield break;
		}
		var inv = p.GetInventory();
		// A portal's worth of materials put in the bag (true) or taken out of it (false).
		void MaterialsInBag(bool add) { var a = new th { portal = portalP, inv = inv }; izk(add, ref a); }
		var box = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("piece_chest_wood"), p.transform.position + Fw(p) * 2f, Quaternion.identity);
		box.GetComponent<Piece>()?.SetCreator(p.GetPlayerID(), Splatform.PlatformManager.DistributionPlatform.LocalUser.PlatformUserID);
		var container = box.GetComponent<Container>();
		yield return W(1.3f);
		// Adds each resource at its recipe amount, so the box holds exactly one portal's worth.
		// Entries without an item are skipped.
		foreach (var res in portalP.m_resources)
			if (res.m_resItem != null)
			{
				var it = Template(res.m_resItem.name);
				it.m_dropPrefab = ObjectDB.instance.GetItemPrefab(res.m_resItem.name);
				it.m_stack = res.m_amount;
				container.GetInventory().AddItem(it);
			}
		MaterialsInBag(true);
		Rows();
		yield return W(0.4f);
		// The first pair of calls runs with MaterialsInBag(true). The only change between them is
		// the Field Portal Mod, so any difference comes from that mastery.
		var noMastery = p.HaveRequirements(portalP, (Player.RequirementMode)0);
		Rows(new Mod(Stat.FieldPortal, 1f, false) { Form = Form.Flat });
		yield return W(0.4f);
		var withPortal = p.HaveRequirements(portalP, (Player.RequirementMode)0);
		Ac(!noMastery && withPortal, "t2178 materials in the bag, no bench: without the mastery " + noMastery + ", with Field Portal " + withPortal + " (expected false, true)");
		MaterialsInBag(false);
		// With MaterialsInBag(false), the box beside the player becomes the only source, so both
		// Mods together are expected to allow building.
		Rows(new Mod(Stat.FieldPortal, 1f, false) { Form = Form.Flat }, new Mod(Stat.ChestsBuilding, 1f, false) { Form = Form.Flat });
		yield return W(1.3f);
		var boxBoth = p.HaveRequirements(portalP, (Player.RequirementMode)0);
		Ac(boxBoth, "t2178 materials in a box beside the player, Field Portal and box building: can build " + boxBoth + " (expected true)");
		// Drops Field Portal but keeps box building. Building must then fail, which shows the box
		// alone does not stand in for a bench.
		Rows(new Mod(Stat.ChestsBuilding, 1f, false) { Form = Form.Flat });
		yield return W(1.3f);
		var boxOnly = p.HaveRequirements(portalP, (Player.RequirementMode)0);
		Ac(!boxOnly, "t2178 the same box without Field Portal and no bench: can build " + boxOnly + " (expected false)");
		Rows();
		// Empties the box before destroying it, so its materials are not left behind with the
		// piece.
		container.GetInventory().RemoveAll();
		ZNetScene.instance.Destroy(box);
		Clear(p);
	}

	private static IEnumerator Items1112Step(Player p)
	{
		ErrStart();
		// Resets the failure count that the summary line at the end reports, so only this run's
		// failures are counted.
		acBad = 0;
		Clear(p);
		Rows();
		yield return ToArena(p);
		p.SetGodMode(true);
		var inv = p.GetInventory();

		// Removes ballistas the player built earlier, so the search after placing finds only the
		// new one.
		foreach (var b in BallistaPiece.All.ToArray())
			if (b != null && b.Builder == p.GetPlayerID()) ZNetScene.instance.Destroy(b.gameObject);
		// ToList copies the matching bolts first, so removing them does not change the sequence
		// being walked. An equipped stack is unequipped before it is removed.
		foreach (var ammoB in inv.GetAllItems().Where(i => i.m_shared.m_ammoType == "$ammo_bolts").ToList())
		{
			if (p.GetAmmoItem() == ammoB) p.UnequipItem(ammoB, false);
			inv.RemoveItem(ammoB);
		}
		var xbp = Give(p, "CrossbowArbalest");
		var xb = Kit(xbp);
		OnHotbar(p, xb);
		var bolts = inv.AddItem("BoltIron", 100, 1, 0, 0, "", false, false);
		p.EquipItem(bolts);
		yield return W(ArenaBumpsMax);

		// Enemy on a clear line from the spot where the ballista will stand: look from there, not only
		// from the player, so the test proves the frame's shot and no obstacle in between.
		var mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "viewblock");
		var fwd = Fw(p);
		var at = Ground(p.transform.position + fwd * 3f);
		var chosenSpot = Vector3.zero;
		var chosenView = false;
		// Tries eight directions 45° apart (0, 45, … 315) for a spot 3 m from the player. From
		// each spot it tests points 11 m away at ±120°, and stops at the first one with no
		// obstacle on the mask layers.
		for (int i = 0; i < 8 && !chosenView; i++)
		{
			var dir = Quaternion.AngleAxis(i * 45f, Vector3.up) * Fw(p);
			var spot = Ground(p.transform.position + dir * 3f);
			foreach (var side in new[] { 120f, -120f })
			{
				var to = Ground(spot + Quaternion.AngleAxis(side, Vector3.up) * dir * 11f);
				// Casts from 1 m above the ballista spot to 0.6 m above the enemy spot, roughly
				// from the frame's height to the enemy's body, so flat ground does not count as a
				// block.
				if (!UnityEngine.Physics.Linecast(spot + UnityEngine.Vector3.up * 1f, to + UnityEngine.Vector3.up * 0.6f, mask, QueryTriggerInteraction.Ignore))
				{
					fwd = dir;
					at = spot;
					chosenSpot = to;
					chosenView = true;
					break;
				}
			}
		}
		// If no direction had a clear line, the enemy goes 120° off the first forward direction
		// anyway. The logged "clear view False" then explains a failed shot check.
		if (!chosenView) chosenSpot = Ground(at + UnityEngine.Quaternion.AngleAxis(120f, UnityEngine.Vector3.up) * fwd * 11f);
		Line(string.Format("  info t2252 enemy spot: clear view {0}, {1:0} degrees off the frame's facing, {2:0.0} m", chosenView, UnityEngine.Vector3.Angle(fwd, chosenSpot - at), UnityEngine.Vector3.Distance(at, chosenSpot)));
		var foe = SpawnFoe(chosenSpot);
		yield return W(0.6f);

		// A normally built ballista piece (the game's own build path): the frame arms it on its own.
		p.PlacePiece(Ballista.PiecePrefab.GetComponent<Piece>(), at, Quaternion.LookRotation(fwd), false, false);
		float buildTime = UnityEngine.Time.time;
		var setUpMs = SiegeMaster.NowMs;
		BallistaPiece bal = null;
		// The last matching ballista in the list wins; the earlier cleanup leaves only one.
		foreach (var b in BallistaPiece.All) if (IsArenaBallista(b)) bal = b;
		if (bal == null)
		{
			Ac(false, "t2252 no ballista set up");
		}
		else
		{
			var balNet = bal.GetComponent<ZNetView>().GetZDO();
			// One frame passes before pt_bal_next is read from the ZDO.
			yield return null;
			// Milliseconds between placement and the stored next-action time, converted to
			// seconds. For example, 1500 ms apart gives 1.5 s, which the check below expects
			// within 0.05 s.
			var assembleSeconds = (balNet.GetLong("pt_bal_next", 0) - setUpMs) / 1000f;
			float foundSeconds = -1f;
			float firedSeconds = -1f;
			var shotsAtFoeBefore = bal.ShotsFired;
			// Waits up to the arming time plus 5 s, so 6.5 s for a 1.5 s arming. It stops early
			// once a shot beyond the count taken before the wait is seen.
			while (UnityEngine.Time.time - buildTime < assembleSeconds + 5f && firedSeconds < 0f)
			{
				if (foundSeconds < 0f && bal.Target == foe) foundSeconds = UnityEngine.Time.time - buildTime;
				if (bal.ShotsFired > shotsAtFoeBefore) firedSeconds = UnityEngine.Time.time - buildTime;
				// Keep the enemy on its spot.
				if (foe != null)
				{
					var wander = foe.transform.position - chosenSpot;
					// 0.25 is the squared distance, so the enemy is put back once it strays more
					// than 0.5 m. It is set 0.2 m up with zero velocity so it does not drift off
					// again.
					if (wander.sqrMagnitude > 0.25f)
					{
						foe.transform.position = chosenSpot + UnityEngine.Vector3.up * 0.2f;
						foe.m_body.velocity = UnityEngine.Vector3.zero;
					}
				}
				yield return null;
			}
			Line(string.Format("  info t2252 armed {0:0.00} s after set-up (the frame's arming and assembly), state {1}, last refusal {2}", assembleSeconds, bal.CurrentState, bal.LastRefusal ?? AgNone));
			Ac(Near(assembleSeconds, 1.5f, 0.05f), string.Format("t2252 a plain ballista is armed {0:0.00} s after set-up (owner 12.11.2026: 1.5 s for everyone, siege.assemble-seconds {1:0.##})", assembleSeconds, Tunables.Of("siege.assemble-seconds")));
			Ac(foundSeconds >= 0f && foundSeconds <= 0.35f, string.Format("t2252 the ballista found its enemy {0:0.00} s after it stood (at once: within 0.35 s)", foundSeconds));
			// The turn starts while arming, so the first shot comes as soon as it is armed.
			Ac(firedSeconds >= 0f && firedSeconds <= assembleSeconds + 0.5f, string.Format("t2252 first shot {0:0.00} s after set-up, armed at {1:0.00} s: it turned while arming and fired as it was armed (within 0.5 s)", firedSeconds, assembleSeconds));
			if (foe != null) ZNetScene.instance.Destroy(foe.gameObject);
			yield return W(0.5f);

			// With nobody to look at it looks again: the next enemy that comes up is taken at once.
			var newAt = Ground(at + UnityEngine.Quaternion.AngleAxis(-60f, UnityEngine.Vector3.up) * (chosenSpot - at));
			// The second enemy stands at the first spot turned 60° around the ballista. If that
			// line is blocked, it falls back to the first enemy's spot, which is known to be
			// clear.
			if (UnityEngine.Physics.Linecast(at + UnityEngine.Vector3.up * 1f, newAt + UnityEngine.Vector3.up * 0.6f, mask, QueryTriggerInteraction.Ignore)) newAt = chosenSpot;
			var fresh = SpawnFoe(newAt);
			float retargetStart = UnityEngine.Time.time;
			float retargetSeconds = -1f;
			while (UnityEngine.Time.time - retargetStart < 3f && retargetSeconds < 0f)
			{
				if (bal != null && bal.Target == fresh) retargetSeconds = UnityEngine.Time.time - retargetStart;
				yield return null;
			}
			Ac(retargetSeconds >= 0f && retargetSeconds <= 0.4f, string.Format("t2252 with no target it looks again within {0:0.##} s: the next enemy taken {1:0.00} s after it came", 0.2f, retargetSeconds));
			if (fresh != null) ZNetScene.instance.Destroy(fresh.gameObject);
			if (bal != null) ZNetScene.instance.Destroy(bal.gameObject);
		}
		if (p.GetAmmoItem() == bolts) p.UnequipItem(bolts, false);
		Clear(p);
		yield return W(ArenaBumpsMax);

		// t2264: food duration and nourishment from cooked meat, a meadows feast and a cooked feast.
		var feastPiece = ZNetScene.instance.GetPrefab("FeastMeadows")?.GetComponent<Piece>();
		// A feast placed in front of the character from a material with these stamps.
		Feast SetFeast(Dictionary<string, string> stamps) { var a = new ti { p = p, inv = inv }; var b = new tl { feastPiece = feastPiece }; return izo(stamps, ref a, ref b); }
		var meatData = ObjectDB.instance.GetItemPrefab("CookedMeat")?.GetComponent<ItemDrop>()?.m_itemData;
		if (feastPiece == null || meatData == null)
		{
			Ac(false, string.Format("t2264 no feast piece ({0}) or cooked meat ({1}) in this game", feastPiece != null, meatData != null));
		}
		else
		{
			// The +50% duration is limited to food effects and the +50% power is unlimited. Both
			// are active while the plain meat and the meadows feast are eaten.
			var dur = new Mod(Stat.DurationPct, 0.5f, false) { Form = Form.Inc, Overs = new[] { Subject.FoodEffect } };
			var hp = new Mod(Stat.FoodPowerPct, 0.5f, false) { Form = Form.Inc };
			Rows(dur, hp);
			yield return W(0.4f);

			// Empties the stomach and recomputes, so only this test's foods count toward the
			// totals below.
			p.ClearFood();
			Effects.RecomputeFood(p);
			var meat = meatData.Clone();
			meat.m_dropPrefab = ObjectDB.instance.GetItemPrefab("CookedMeat");
			try { p.EatFood(meat); }
			catch (System.Exception e) { Line("  ! t2264 eating cooked meat: " + e.Message); }
			yield return W(ArenaBumpsMax);
			var eaten = EatenFood(meatData.m_shared.m_name);
			// Stored time over the food's burn time gives the duration factor. For example, 1800 s
			// left of a 1200 s meat gives x1.5. If the meat was not eaten, the factor is 0 and the
			// check fails.
			float cookedT = eaten != null ? eaten.m_time / meatData.m_shared.m_foodBurnTime : 0f;
			var table = SetFeast(null);
			yield return W(0.4f);
			var tableFood = FeastFood(table);
			var feastName = tableFood?.m_shared?.m_name;
			float feastBurn = tableFood?.m_shared?.m_foodBurnTime ?? 0f;
			Ac(table != null && tableFood != null, string.Format("t2264 a meadows feast set up in front of the character: {0}, it feeds {1:0}/{2:0} for {3:0} s", table != null, tableFood?.m_shared?.m_food, tableFood?.m_shared?.m_foodStamina, feastBurn));
			if (table != null && tableFood != null)
			{
				try { table.Interact(p, false, false); }
				catch (System.Exception e) { Line("  ! t2264 eating from the table: " + e.Message); }
				float waited = 0f;
				// Polls every 0.05 s for up to 1.5 s, about 30 tries, until the feast shows among
				// eaten foods. The extra 0.2 s wait after that lets the eaten entry settle.
				while (waited < 1.5f && EatenFood(feastName) == null)
				{
					yield return W(0.05f);
					waited += 0.05f;
				}
				yield return W(0.2f);

				var eatenFeast = EatenFood(feastName);
				// The feastBurn > 0 guard avoids dividing by zero when the feast has no burn time.
				float feastT = eatenFeast != null && feastBurn > 0f ? eatenFeast.m_time / feastBurn : 0f;
				var faU = EffectDuration.Local(Progress.Current.Stats.Get(Stat.FoodDurationPct));
				Ac(Near(cookedT, faU, LumClipMax) && Near(feastT, faU, LumClipMax), string.Format("t2264 +50% food duration: cooked meat x{0:0.###}, the feast x{1:0.###} (expected x{2:0.###} for both; the feast {3:0} s of its {4:0})", cookedT, feastT, faU, eatenFeast != null ? eatenFeast.m_time : 0f, feastBurn));

				var totals = FoodMasteries.Total(p, Progress.Current.Stats);
				var baseMultiplier = FoodMasteries.BaseMultiplier;
				var nourishment = FoodNourishment.Multiplier(Progress.Current.Stats, Subject.OfHealth);
				// Expected health is both foods' base health times the base multiplier times the
				// nourishment factor. For example, (20 + 30) × 1 × 1.5 = 75, checked within 1
				// point.
				var expectedHealth = (meatData.m_shared.m_food + tableFood.m_shared.m_food) * baseMultiplier * nourishment;
				Ac(eatenFeast != null && Near(totals.Health, expectedHealth, 1f), string.Format("t2264 +50% nourishment: health from the two foods {0:0.#} (expected {1:0.#} = ({2:0} + {3:0}) x{4:0.##} x{5:0.##})", totals.Health, expectedHealth, meatData.m_shared.m_food, tableFood.m_shared.m_food, baseMultiplier, nourishment));
			}
			// Clears the Mods before the cooked feast, so its duration check measures the table's
			// stamp on top of the player's own FoodDurationPct only.
			Rows();
			yield return W(0.4f);

			p.ClearFood();
			Effects.RecomputeFood(p);
			// These values are passed to SetFeast; the ZDO keys pt.served.food and
			// pt.served.fooddur are read back from the placed table below.
			var served = new Dictionary<string, string> { { "pt.food", "0.3" }, { "pt.fooddur", "0.4" } };
			var cookedFeast = SetFeast(served);
			yield return W(0.4f);
			var zn = cookedFeast != null ? cookedFeast.GetComponentInParent<ZNetView>() : null;
			var zdo = zn != null && zn.IsValid() ? zn.GetZDO() : null;
			float servedFood = zdo != null ? zdo.GetFloat("pt.served.food", 0f) : 0f;
			float servedDur = zdo != null ? zdo.GetFloat("pt.served.fooddur", 0f) : 0f;
			Ac(Near(servedFood, ArenaBumpsMax, 0.001f) && Near(servedDur, 0.4f, 0.001f), string.Format("t2264 the cook's stamps went onto the table: nourishment {0:0.##}, duration {1:0.##}", servedFood, servedDur));
			if (cookedFeast != null && tableFood != null)
			{
				try { cookedFeast.Interact(p, false, false); }
				catch (System.Exception e) { Line("  ! t2264 eating the cooked feast: " + e.Message); }
				float waited = 0f;
				while (waited < 1.5f && EatenFood(feastName) == null)
				{
					yield return W(0.05f);
					waited += 0.05f;
				}
				yield return W(0.2f);

				var eatenCooked = EatenFood(feastName);
				float cookedFeastT = eatenCooked != null && feastBurn > 0f ? eatenCooked.m_time / feastBurn : 0f;
				// Adds the table's 0.4 stamp to the player's FoodDurationPct before converting.
				// With a zero stat this becomes the factor for +40%.
				var expectedCooked = EffectDuration.Local(Progress.Current.Stats.Get(Stat.FoodDurationPct) + 0.4f);
				var cookNourishment = FoodDouble.Crafted(p, eatenCooked != null ? eatenCooked.m_name : null);
				Ac(Near(cookedFeastT, expectedCooked, LumClipMax) && Near(cookNourishment, ArenaBumpsMax, 0.001f), string.Format("t2264 a cooked feast: duration x{0:0.###} (expected x{1:0.###}), cook's nourishment {2:0.##} (expected 0.3)", cookedFeastT, expectedCooked, cookNourishment));
			}

			// Both tables are destroyed through their parent ZNetView, the same object their ZDO
			// was read from. Null or invalid ones are skipped.
			foreach (var chosen in new[] { table, cookedFeast })
				if (chosen != null)
				{
					var gob = chosen.GetComponentInParent<ZNetView>();
					if (gob != null && gob.IsValid()) ZNetScene.instance.Destroy(gob.gameObject);
				}
			p.ClearFood();
			Effects.RecomputeFood(p);
		}

		// t2260: Mother's Brand on a crystal battleaxe.
		var axe = GiveRaw(p, "BattleaxeCrystal");
		if (axe == null)
		{
			Ac(false, "t2260 no crystal battleaxe");
		}
		else
		{
			Ac(ItemAscension.Targets.TryGetValue("PT_BrandModer", out var moderLand) && moderLand == Heightmap.Biome.Plains, string.Format("t2260 Mother's Brand (Moder, Mountains) raises to {0} (Plains: the boss's land + 1)", moderLand));
			// The base damage for comparison comes from level 1 with no extra factor. Every brand
			// preview in the loop is measured against this same value.
			float damage = ItemAscension.CombatDamage(axe.GetDamage(1, 0f));
			Line(string.Format("  info t2260 crystal battleaxe: land {0}, damage {1:0.#}", ItemAscension.BiomeOf(axe), damage));
			// Only logs reference damage, per-level step and previewed result for three brands; no
			// pass or fail is recorded here.
			foreach (var brand in new[] { "PT_BrandModer", "PT_BrandYagluth", "PT_BrandQueen" })
			{
				var land = ItemAscension.Targets[brand];
				ItemAscension.ReferenceDamage(axe, land, out float refDamage, out float perLevel);
				ItemAscension.Reference(axe, land, out _, out _, out string refName);
				var previewed = ItemAscension.Preview(brand, axe, out float raised, out _, out bool curve);
				Line(string.Format("  info t2260 {0} -> {1}: reference {2} {3:0.#} (+{4:0.#}/level), the axe {5:0.#} -> {6:0.#}{7}", brand, land, refName, refDamage, perLevel, damage, previewed ? raised : 0f, curve ? " (curve)" : ""));
			}
			// Requires a rise of more than 0.5 beyond the unbranded damage, so rounding noise
			// cannot pass as a raise.
			Ac(ItemAscension.Preview("PT_BrandModer", axe, out float branded, out _, out _) && branded > damage + 0.5f, string.Format("t2260 Mother's Brand on a crystal battleaxe: damage {0:0.#} -> {1:0.#} (more than {2:0.#} at Plains)", damage, branded, damage));
			// The brand is applied to a second axe, so the first one stays unbranded.
			var freshAxe = GiveRaw(p, "BattleaxeCrystal");
			if (freshAxe != null)
			{
				float before = ItemAscension.CombatDamage(freshAxe.GetDamage());
				bool applied = ItemAscension.Apply("PT_BrandModer", freshAxe, out string refusal);
				string said = applied ? ItemAscension.Result(freshAxe, before) : refusal;
				float after = ItemAscension.CombatDamage(freshAxe.GetDamage());
				// The result text must contain the new damage rounded to a whole number. For
				// example, an after value of 123.6 must appear as "124".
				Ac(applied && after > before + 0.5f && said != null && said.Contains(after.ToString("0")), string.Format("t2260 the brand used: {0:0.#} -> {1:0.#}, it says «{2}»", before, after, (said ?? "").Replace('\n', ' ')));
				var brandItem = Give(p, "PT_BrandModer");
				string tooltip = brandItem != null ? Runes.ActionOf(brandItem) : null;
				Ac(tooltip != null && tooltip.Contains("always rise"), "t2260 the brand's tooltip: «" + tooltip + "»");
				inv.RemoveItem(freshAxe);
				if (brandItem != null) inv.RemoveItem(brandItem);
			}
			inv.RemoveItem(axe);
		}

		Clear(p);
		Rows();
		// Reports OK when no check failed, otherwise the failure count, followed by whatever
		// ErrStop returns for the errors since ErrStart.
		SelfTest.Line("  items1112: " + (SelfTest.acBad == 0 ? "OK" : SelfTest.acBad + " FAIL(s)") + "; errors: " + SelfTest.ErrStop());
	}
	// The arena's ballista is the one the local player built.
	private static bool IsArenaBallista(BallistaPiece b)
	{
		return b != null && Player.m_localPlayer != null && b.Builder == Player.m_localPlayer.GetPlayerID();
	}

	// The local player's food slot for the food with this name, or null when it is not eaten.
	private static Player.Food EatenFood(string name)
	{
		return Player.m_localPlayer?.GetFoods().FirstOrDefault(f => f.m_name == name);
	}

	// The item a feast table serves.
	private static ItemDrop.ItemData FeastFood(Feast feast)
	{
		return feast != null && feast.m_foodItem != null ? feast.m_foodItem.m_itemData : null;
	}
	// A sturdy foe on the given spot, facing the local player.
	private static Character SpawnFoe(Vector3 at)
	{
		var face = Player.m_localPlayer != null ? Player.m_localPlayer.transform.position - at : Vector3.forward;
		face.y = 0f;
		var f = RcSpawn("Greydwarf", at, face);
		if (f != null) { f.SetMaxHealth(2000f); f.SetHealth(2000f); }
		return f;
	}
}
}
