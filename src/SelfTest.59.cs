/*
 * Self-test coroutines that each reset the failure counter and start error capture, build the
 * objects they need, check values computed by the mod's own functions, then remove what they built
 * and print a one-line summary. The area-reach step finds a flat, open lane, places a still
 * greydwarf at its far end, and puts pieces between it and the area centre one at a time. The item
 * steps check mead and food rules, where the repair hammer sits in the equipment window, and
 * quick-stacking into a spawned rune vault. The rune step writes everything it prints to a
 * transcript file. The steps share acBad and the transcript builder, so a caller must run them one
 * after another.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using ItemData = ItemDrop.ItemData;
using PassiveTree.Gear;
using PassiveTree.Loot;

namespace PassiveTree
{
	// PATH OF SELNOTIX :: SELF-TEST.
	// Drives the game's own machinery and reports PASS/FAIL on numbers the game computed, not on
	// pictures it drew. Each test builds what it needs, reads the result, and takes it back off
	// again.
	public static partial class SelfTest
	{
		/// <summary>
		/// Looks for a lane in four directions (forward, back, and both sides), trying 4, 10, 18
		/// and 26 m out, and takes the first spot that is flat and passes the line-of-sight check.
		/// The area centre sits ArenaBumpsMax above that ground, and the greydwarf stands 4 m
		/// further along.
		/// </summary>
		private static System.Collections.IEnumerator Inbox1119eStep(Player p)
		{
			ErrStart(); acBad = 0; Clear(p); Rows(); yield return ToArena(p);
			var fw = Fw(p);
			var centre = Vector3.zero;
			var target = Vector3.zero;
			var found = false;
			foreach (var dir in new[] { fw, -fw, Vector3.Cross(Vector3.up, fw), -Vector3.Cross(Vector3.up, fw) })
			{
				foreach (var dist in new[] { 4f, 10f, 18f, 26f })
				{
					var g = Ground(p.transform.position + dir * dist);
					var h = Ground(g + dir * 4f);
					// The ground 4 m further on must be within 0.4 m of this spot. For example,
					// g.y = 12.0 and h.y = 12.5 differ by 0.5, so the 4 m spot is skipped and 10 m
					// is tried next.
					if (Mathf.Abs(h.y - g.y) > 0.4f) continue;
					if (!HasLineOfSight(g, dir)) continue;
					centre = g + Vector3.up * ArenaBumpsMax;
					target = h;
					// fw takes the chosen direction, so the pieces placed later and the
					// greydwarf's facing follow the lane that was actually found.
					fw = dir;
					found = true;
					break;
				}
				if (found) break;
			}
			Line("  info a lane clear of solids: " + (found ? "found" : "NOT found") + ", "
				+ (found ? Vector3.Distance(centre, p.transform.position) : 0f).ToString("0") + " m from the character");
			// With no clear lane, the checks still run on whatever ground lies 4 m ahead, with the
			// centre 0.6 m above it. The lane report above says the results may be affected by
			// terrain.
			if (!found)
			{
				centre = Ground(p.transform.position + fw * 4f) + Vector3.up * 0.6f;
				target = Ground(centre + fw * 4f);
			}
			// Iterates a copy, because characters are destroyed during the loop. Every non-player
			// within 40 m is removed, so the spawned greydwarf is the only possible target.
			foreach (var c in Character.GetAllCharacters().ToList())
				if (c != null && !c.IsPlayer() && Vector3.Distance(c.transform.position, p.transform.position) < 40f)
					ZNetScene.instance.Destroy(c.gameObject);
			var prefab = ZNetScene.instance.GetPrefab("Greydwarf");
			var foe = UnityEngine.Object.Instantiate(prefab, target, Quaternion.LookRotation(-fw))
				.GetComponent<Character>();
			// Its AI is turned off so the greydwarf stays on the target point instead of walking
			// into or around the pieces.
			foe.GetComponent<BaseAI>().enabled = false;
			yield return W(.5f);
			Line("  info open ground: " + Blockers(centre, foe));
			// This baseline must pass for the blocked cases below to mean anything; a failure here
			// points at the lane, not at a piece.
			Ac(AreaReach.Reaches(centre, foe), "open ground: the area reaches the greydwarf");
			// Only the wall is expected to stop the area. The chest, barrel and table are expected
			// to let it reach.
			foreach (var plan in new[] {
				new { prefab = "piece_chest_wood", solid = false },
				new { prefab = "barrell", solid = false },
				new { prefab = "piece_table", solid = false },
				new { prefab = "woodwall", solid = true } })
			{
				var pf = ZNetScene.instance.GetPrefab(plan.prefab);
				if (pf == null) { Line("  info no prefab " + plan.prefab); continue; }
				// The target is 4 m from the lane spot, so a piece 2 m along the lane stands
				// halfway between the centre and the greydwarf.
				var mid = Ground(centre + fw * 2f);
				var go = UnityEngine.Object.Instantiate(pf, mid, Quaternion.LookRotation(new Vector3(fw.x, 0f, fw.z)));
				// Stand the piece's lowest solid collider on the ground rather than its origin.
				var cols = go.GetComponentsInChildren<Collider>().Where(c => !c.isTrigger).ToArray();
				// Raises the piece by the gap between the ground and the bottom of its lowest
				// solid collider. For example, ground at 10.0 and a collider bottom at 9.7 moves
				// the piece up 0.3 m. A piece with no solid collider is left where it was placed.
				if (cols.Length > 0)
					go.transform.position += Vector3.up * (mid.y - cols.Min(c => c.bounds.min.y));
				yield return W(ArenaBumpsMax);
				var blocked = !AreaReach.Reaches(centre, foe);
				Line("  info " + plan.prefab + " stands " + (cols.Length > 0 ? cols.Min(c => c.bounds.min.y) - mid.y : 0f).ToString("0.0")
					+ ".." + (cols.Length > 0 ? cols.Max(c => c.bounds.max.y) - mid.y : 0f).ToString("0.0")
					+ " m over the ground, the body's head " + (foe.GetTopPoint().y - target.y).ToString("0.0") + " m");
				Line("  info " + plan.prefab + ": " + Blockers(centre, foe));
				// Takes the largest size on each axis across the solid colliders, compared axis by
				// axis, so the three numbers can come from different colliders. The result is zero
				// when there are no colliders.
				var big = cols.Where(c => !c.isTrigger).Select(c => c.bounds.size)
					.DefaultIfEmpty(Vector3.zero).Aggregate(Vector3.Max);
				// The check passes when the outcome matches the plan: stopped for the wall,
				// reached for the others.
				Ac(blocked == plan.solid,
					plan.prefab + " between centre and enemy: " + (blocked ? "stopped" : "reached")
					+ " (expected " + (plan.solid ? "stopped" : "reached")
					+ "; largest collider " + big.x.ToString("0.0") + "x" + big.y.ToString("0.0") + "x" + big.z.ToString("0.0") + ")");
				// Each piece is destroyed before the next is placed, so every check sees only one
				// obstacle.
				ZNetScene.instance.Destroy(go);
				yield return W(.2f);
			}
			if (foe != null) ZNetScene.instance.Destroy(foe.gameObject);
			Clear(p); Rows();
			Line("  inbox1119e: " + (acBad == 0 ? "OK" : acBad + " FAIL(s)") + "; errors: " + ErrStop());
		}

		private static System.Collections.IEnumerator Items1104Step(Player p)
		{
			ErrStart(); acBad = 0; Clear(p);
			var odb = ObjectDB.instance;
			// Meads that only restore health, stamina or eitr are expected to count as
			// restore-only; the resistance meads are not.
			foreach (var plan in new[] {
				new { name = "MeadHealthMinor", keep = true },
				new { name = "MeadStaminaMinor", keep = true },
				new { name = "MeadEitrMinor", keep = true },
				new { name = "MeadFrostResist", keep = false },
				new { name = "MeadPoisonResist", keep = false } })
			{
				var item = odb.GetItemPrefab(plan.name);
				var se = item?.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_consumeStatusEffect;
				// A mead missing from the game is logged and skipped, and does not count as a
				// failure.
				if (se == null) { Line("  ? " + plan.name + ": no effect in this game"); continue; }
				Ac(Meads.RestoreOnly(se) == plan.keep,
					"t1964 " + plan.name + ": restore only " + Meads.RestoreOnly(se) + " (" + plan.keep + " expected)");
			}

			var minor = odb.GetItemPrefab("MeadHealthMinor")?.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_consumeStatusEffect;
			if (minor != null)
			{
				var baseTtl = minor.m_ttl;
				// Puts the prefab's effect on the player and compares the live timer with the
				// prefab's timer, within 0.01 s.
				var live = p.GetSEMan().AddStatusEffect(minor, true);
				yield return W(.2f);
				Ac(live != null && Mathf.Abs(live.m_ttl - baseTtl) < 0.01f,
					"t1964 a healing mead on the player keeps the game's wait: " + live?.m_ttl.ToString("0.##")
					+ " s (" + baseTtl.ToString("0.##") + " expected)");
				p.GetSEMan().RemoveStatusEffect(minor.NameHash(), true);
			}

			// t1981: feast materials are cook's food with no food of their own; bread is, wood is not.
			foreach (var name in new[] { "FeastMeadows_Material", "FeastBlackforest_Material" })
			{
				// Feast materials must count as cooked food while carrying zero food value of
				// their own.
				var shared = odb.GetItemPrefab(name)?.GetComponent<ItemDrop>()?.m_itemData?.m_shared;
				if (shared == null) { Line("  ? " + name + ": not in this game"); continue; }
				Ac(ServedFood.Cooked(shared) && shared.m_food <= 0f,
					"t1981 " + name + ": cook's food " + ServedFood.Cooked(shared) + " (its own food " + shared.m_food + ")");
			}
			var bread = odb.GetItemPrefab("Bread")?.GetComponent<ItemDrop>()?.m_itemData?.m_shared;
			var wood = odb.GetItemPrefab("Wood")?.GetComponent<ItemDrop>()?.m_itemData?.m_shared;
			// If bread or wood is missing, this check fails rather than being skipped.
			Ac(bread != null && ServedFood.Cooked(bread) && wood != null && !ServedFood.Cooked(wood),
				"t1981 bread is cook's food, wood is not");

			// t1851: every part of the repair hammer lands inside the equipment window and over no cell.
			var gearWas = Module.Enabled.Value;
			if (!gearWas) { Module.Enabled.Value = true; yield return W(1f); }
			var gui = InventoryGui.instance;
			gui.Show(null, 1);
			yield return W(ArenaFlat);
			var sheet = Module.CurrentSheet;
			var hammer = sheet?.TestRepair;
			// A missing equipment window or repair hammer counts as a single failure, and the
			// per-part checks are not run.
			if (sheet == null || hammer == null)
				Ac(false, "t1851 equipment window " + (sheet != null) + ", repair hammer found " + (hammer != null));
			else
			{
				var box = Box(sheet.TestRoot);
				foreach (var part in sheet.TestRepairParts())
				{
					var b = Box(part);
					// Counts the active cells whose rectangle overlaps this part; hidden cells do
					// not count.
					var under = sheet.TestCellRects().Count(c => c.gameObject.activeInHierarchy && Box(c).Overlaps(b));
					// A part passes only when both corners of its box lie inside the window's box
					// and it overlaps no active cell.
					Ac(box.Contains(b.min) && box.Contains(b.max) && under == 0,
						"t1851 " + part.name + " " + b + " inside the window " + box + ": " + (box.Contains(b.min) && box.Contains(b.max))
						+ ", over cells " + under + " (0 expected)");
				}
			}
			gui.Hide();
			yield return W(.6f);
			if (!gearWas) { Module.Enabled.Value = false; yield return W(.5f); }
			Clear(p);
			Line("  items1104: " + (acBad == 0 ? "OK" : acBad + " FAIL(s)") + "; errors: " + ErrStop());
		}

		/// <summary>
		/// Runs the three sub-steps in order. They share acBad, so the summary counts failures from
		/// all of them.
		/// </summary>
		private static System.Collections.IEnumerator Items1109Step(Player p)
		{
			ErrStart(); acBad = 0;
			yield return Items1109RuneCell(p);
			yield return Items1109Chest(p);
			yield return Items1109Portal(p);
			Line("  items1109: " + (acBad == 0 ? "OK" : acBad + " FAIL(s)") + "; errors: " + ErrStop());
		}

		/// <summary>
		/// Builds the item from its template and appends it straight to the inventory list at the
		/// given cell with the given stack size, so this code does no merging and no search for a
		/// free cell. Changed is then called so the inventory notices. Returns null when there is
		/// no template.
		/// </summary>
		private static ItemData Items1109Put(Inventory to, string prefab, int n, Vector2i at)
		{
			var it = Template(prefab);
			if (it == null) return null;
			it.m_dropPrefab = ObjectDB.instance.GetItemPrefab(prefab);
			it.m_stack = n;
			it.m_gridPos = at;
			to.m_inventory.Add(it);
			to.Changed(false, false);
			return it;
		}

		private static System.Collections.IEnumerator Items1109RuneCell(Player p)
		{
			Clear(p);
			yield return W(.2f);
			var pos = p.transform.position + Fw(p) * 2f;
			// Spawns the vault 2 m in front of the player.
			var go = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("PT_RuneVault"), pos, Quaternion.identity);
			// Sealed to the test's own player.
			go.GetComponent<Piece>()?.SetCreator(p.GetPlayerID(), Splatform.PlatformManager.DistributionPlatform.LocalUser.PlatformUserID);
			var c = go.GetComponent<Container>();
			var inv = p.GetInventory();
			var cell = c.GetInventory();
			var rune = RuneChest.Slots().First().Id;
			// Run is looked up by reflection and invoked with the player, the same way for each
			// case below.
			var run = AccessTools.Method(typeof(QuickStack), "Run");
			yield return W(.6f);

			// One dust in the cell tells quick-stack which item the cell holds. The bag holds 30
			// dust, 7 divine dust and 3 runes. Expected result: 1 + 30 = 31 dust in the cell and
			// in its saved state, the divine dust left in the bag, and the 3 runes moved to the
			// ledger.
			Items1109Put(cell, "PT_AzuriteDust", 1, new Vector2i(0, 0));
			Items1109Put(inv, "PT_AzuriteDust", 30, new Vector2i(0, 1));
			Items1109Put(inv, "PT_DivineAzuriteDust", 7, new Vector2i(1, 1));
			Items1109Put(inv, rune, 3, new Vector2i(2, 1));
			run.Invoke(null, new object[] { p });
			yield return W(1.5f);
			Ac(QsCount(inv, "PT_AzuriteDust") == 0 && QsCount(cell, "PT_AzuriteDust") == 31 && QsSaved(c, "PT_AzuriteDust") == 31,
				"t2172 dust on the working cell: bag " + QsCount(inv, "PT_AzuriteDust") + ", cell " + QsCount(cell, "PT_AzuriteDust")
				+ ", saved " + QsSaved(c, "PT_AzuriteDust") + " (expected 0, 31, 31)");
			Ac(QsCount(inv, "PT_DivineAzuriteDust") == 7,
				"t2172 divine dust the cell does not hold stays in the bag: " + QsCount(inv, "PT_DivineAzuriteDust"));
			Ac(QsCount(inv, rune) == 0 && RuneChest.Count(c, rune) == 3L,
				"t2172 the rune still goes to the ledger: bag " + QsCount(inv, rune) + ", ledger " + RuneChest.Count(c, rune));

			// A cell near its stack has room for what fits and nothing else.
			Clear(p);
			cell.RemoveAll();
			// 499 dust in the cell leaves room for one more under the expected 500 cap, so 30 in
			// the bag should become 29 in the bag and 500 in the cell.
			Items1109Put(cell, "PT_AzuriteDust", 499, new Vector2i(0, 0));
			Items1109Put(inv, "PT_AzuriteDust", 30, new Vector2i(0, 1));
			run.Invoke(null, new object[] { p });
			yield return W(1.5f);
			Ac(QsCount(inv, "PT_AzuriteDust") == 29 && QsCount(cell, "PT_AzuriteDust") == 500,
				"t2172 a nearly full cell takes what fits: bag " + QsCount(inv, "PT_AzuriteDust") + ", cell " + QsCount(cell, "PT_AzuriteDust") + " (expected 29, 500)");

			// An empty cell names nothing and leaves the bag alone.
			Clear(p);
			cell.RemoveAll();
			// The cell is empty, so nothing should move and the 5 dust stay in the bag.
			Items1109Put(inv, "PT_AzuriteDust", 5, new Vector2i(0, 1));
			run.Invoke(null, new object[] { p });
			yield return W(1f);
			Ac(QsCount(inv, "PT_AzuriteDust") == 5 && cell.NrOfItems() == 0,
				"t2172 an empty cell stays empty: bag " + QsCount(inv, "PT_AzuriteDust") + ", cell " + cell.NrOfItems());
			Clear(p);
			// The vault's saved state and its cell are emptied before the vault is destroyed.
			c.m_nview.GetZDO().Set("pt.runevault.v1", "");
			cell.RemoveAll();
			yield return W(.2f);
			ZNetScene.instance.Destroy(go);
		}

		// A magic sword with `add` random modifiers, chosen by rolling until the count lands.
		private static ItemData JarlMagic(Player p, int add, System.Random rng)
		{
			var it = Give(p, "SwordIron");
			if (it == null) return null;
			var guard = 0;
			do
			{
				// The gear data is removed before each roll, so every attempt starts from a plain
				// sword.
				it.m_customData.Remove("pt.gear");
				LootRoller.Generate(it, 77, ItemRarity.Magic, 0f, rng, "test", out _);
				// Stops after 80 attempts and returns the last roll, so the affix count may differ
				// from add. The state line printed by the caller shows the actual count.
				if (++guard >= 80) break;
			} while ((GearEnvelope.Of(it)?.Affixes.Count ?? 0) != add);
			return it;
		}

		/// <summary>
		/// Gives the rarity followed by the affix count, for example "Rare 2".
		/// </summary>
		private static string JarlState(ItemData it)
			=> Rarity.Of(it) + " " + (GearEnvelope.Of(it)?.Affixes.Count ?? 0);

		/// <summary>
		/// Apply is called only when CanTarget allows the rune. The result reads like "RuneOfJarl
		/// applied -&gt; Rare 2", or "not allowed", or "FAILED" with the reason Apply gave.
		/// </summary>
		private static string JarlApply(string rune, ItemData it)
		{
			var allowed = RuneActions.CanTarget(rune, it);
			string why = null, line = null;
			var ok = allowed && RuneActions.Apply(rune, it, out why, out line);
			return rune.Replace("PT_", "") + (ok ? " applied" : allowed ? " FAILED (" + why + ")" : " not allowed")
				+ " -> " + JarlState(it);
		}

		// The caps, the upgrades and the refusals, traced through the functions that apply them.
		private static System.Collections.IEnumerator JarlMechanics(Player p)
		{
			// A fixed seed makes the rolled swords the same on every run. These checks only print
			// expected and actual values side by side; they do not touch acBad.
			var rng = new System.Random(1017);
			Line("  caps: magic prefix " + LootRoller.Capacity(ItemRarity.Magic, LootCatalog.Place.Prefix)
				+ "/suffix " + LootRoller.Capacity(ItemRarity.Magic, LootCatalog.Place.Suffix)
				+ ", rare prefix " + LootRoller.Capacity(ItemRarity.Rare, LootCatalog.Place.Prefix)
				+ "/suffix " + LootRoller.Capacity(ItemRarity.Rare, LootCatalog.Place.Suffix)
				+ " (expected 1/1, 2/2)");

			// The one-modifier sword goes from Magic 1 to Rare 2 with the Jarl rune, then up by
			// one with each Ascent rune until the rare cap of 2 + 2 = 4 is reached, after which
			// Ascent is refused.
			var a = JarlMagic(p, 1, rng);
			Line("  magic sword with one modifier: " + JarlState(a) + " (expected Magic 1)");
			Line("    " + JarlApply("PT_RuneOfJarl", a) + " (expected Rare 2)");
			Line("    " + JarlApply("PT_RuneOfAscent", a) + " (expected Rare 3)");
			Line("    " + JarlApply("PT_RuneOfAscent", a) + " (expected Rare 4)");
			Line("    " + JarlApply("PT_RuneOfAscent", a) + " (expected not allowed, Rare 4 - full)");

			var b = JarlMagic(p, 2, rng);
			Line("  magic sword with two modifiers: " + JarlState(b) + " (expected Magic 2)");
			Line("    " + JarlApply("PT_RuneOfJarl", b) + " (expected Rare 3)");
			Line("    " + JarlApply("PT_RuneOfAscent", b) + " (expected Rare 4)");
			Line("    " + JarlApply("PT_RuneOfJarl", b) + " (expected not allowed - rare)");

			// A sword given without a roll has no gear data, so the Jarl rune is expected to be
			// refused.
			var c = Give(p, "SwordBronze");
			Line("  common sword: " + JarlApply("PT_RuneOfJarl", c) + " (expected not allowed)");
			yield break;
		}

		// No rune description may hold a counting word.
		private static System.Collections.IEnumerator JarlTexts()
		{
			var each = 0;
			foreach (var k in Runes.All)
			{
				// Only entries in the rune, great and corrupted categories that have an action
				// text are checked.
				if (k.Action == null || (k.Cat != Runes.RuneCat.Rune && k.Cat != Runes.RuneCat.Great && k.Cat != Runes.RuneCat.Corrupted)) continue;
				var prefab = ObjectDB.instance.GetItemPrefab(k.Id)?.GetComponent<ItemDrop>()?.m_itemData;
				var text = prefab != null ? Runes.ActionOf(prefab) : k.Action;
				var name = Localization.instance != null && prefab != null ? Localization.instance.Localize(prefab.m_shared.m_name) : k.Name;
				// Checks both the text the item shows and the catalog action, so a match in either
				// one counts. A missing shown text is treated as an empty string.
				var bad = JarlCounting.IsMatch(text ?? "") || JarlCounting.IsMatch(k.Action);
				if (bad) each++;
				Line("  " + k.Id + " '" + name + "': " + text + (bad ? "  ! FAIL: counting word" : ""));
			}
			Line("  counting words: " + each + " (expected 0)");
			yield break;
		}

		private static System.Collections.IEnumerator JarlItem()
		{
			var db = ObjectDB.instance;
			var prefab = db.GetItemPrefab("PT_RuneOfJarl");
			var it = prefab?.GetComponent<ItemDrop>()?.m_itemData;
			if (it == null) { Line("  ! no prefab PT_RuneOfJarl"); yield break; }
			var rune = Runes.Of(it);

			// A translation file beside the mod is reported, and whether it holds the rune's name.
			try
			{
				// The translation file counts as current only if it has this exact line, key then
				// a tab then the English name.
				var eng = Path.Combine(L.Dir, "english.txt");
				var exists = File.Exists(eng);
				var current = exists && File.ReadAllText(eng).Contains(
					"@item.PT_RuneOfJarl.name\tGreat Rune of the Jarl");
				Line("  translations: " + (exists
					? eng + (current ? " (current)" : "  ! STALE: copy assets/localization/*.txt next to the DLL")
					: "embedded in the DLL"));
			}
			catch (Exception e) { Line("  ! translations: " + e.Message); }

			// The game's English: what it actually holds in its own strings table.
			var name = Localization.instance != null ? Localization.instance.Localize(it.m_shared.m_name) : it.m_shared.m_name;
			Line("  name '" + name + "', category " + rune?.Cat + ", very rare resource " + B(rune != null && rune.RareResource)
				+ " (expected 'Great Rune of the Jarl', Great, True)");

			var icon = it.GetIcon();
			Line("  icon: " + (icon != null ? icon.name + " " + icon.rect.width + "x" + icon.rect.height
				+ ", texture " + icon.texture?.name : "NO ICON")
				+ " (expected the 64x64 picture PassiveTree.item.PT_RuneOfJarl.png)");

			Recipe recipe = null;
			// The recipe is matched by the prefab object itself, not by its name.
			foreach (var r in db.m_recipes)
				if (r != null && r.m_item != null && r.m_item.gameObject == prefab)
				{
					recipe = r;
					break;
				}
			if (recipe == null)
				Line("  ! no recipe (the rune carver table may not be registered yet)");
			else
				Line("  recipe at " + (recipe.m_craftingStation != null ? recipe.m_craftingStation.m_name : "-")
					+ ": " + string.Join(", ", recipe.m_resources.Select(q =>
						(q.m_resItem != null ? q.m_resItem.name : "?") + " x" + q.m_amount).ToArray())
					+ " (expected PT_BlankRunestone x1, PT_DivineAzuriteDust x40)");

			// The catalog is prepared first so that its currency list is filled before the
			// lookups.
			LootCatalog.Ensure();
			var jarl = LootCatalog.Currency.Find(x => x.Id == "PT_RuneOfJarl");
			var ascent = LootCatalog.Currency.Find(x => x.Id == "PT_RuneOfAscent");
			if (jarl == null || ascent == null)
				Line("  ! currency rows missing: jarl " + (jarl != null) + ", ascent " + (ascent != null));
			else
				Line("  drop weight: Jarl " + jarl.Weight + " tier " + jarl.Tier + " from level " + jarl.MinLevel
					+ "; Ascent " + ascent.Weight + " tier " + ascent.Tier + " from level " + ascent.MinLevel
					+ (jarl.Weight == ascent.Weight && jarl.MinLevel == ascent.MinLevel
						? " (equal - ok)" : "  ! FAIL: not equal"));
		}

		private static System.Collections.IEnumerator JarlStep(Player p)
		{
			// The transcript goes to the output base, or beside the config folder when none is set.
			if (nt == null) nt = new System.Text.StringBuilder();
			// For example, with no Out set, the transcript is written to the config folder as
			// pov-newtry-jarl.txt.
			if (string.IsNullOrEmpty(ntBase)) ntBase = string.IsNullOrEmpty(Out) ? Path.Combine(Paths.ConfigPath, "pov-newtry") : Out;

			// The player is kept alive for the run.
			p.SetGodMode(true);
			ErrStart();
			// The finally block clears the scene even if the iteration ends early.
			try
			{
				yield return Safe("jarl: item, icon, recipe, drop weight", JarlItem());
				yield return Safe("rune descriptions", JarlTexts());
				Clear(p); Rows();
				yield return Safe("jarl mechanics", JarlMechanics(p));
				Clear(p); Rows();
				yield return Safe("jarl on the ground and its tooltip", JarlShots(p));
			}
			finally { Clear(p); Rows(); }
			Line("  errors: " + ErrStop());
			// Any error writing the transcript is ignored, so a failed write never stops the test.
			try { File.WriteAllText(ntBase + "-jarl.txt", nt.ToString()); } catch { }
		}
	}
}
