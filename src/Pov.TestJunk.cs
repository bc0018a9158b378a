/*
 * Runs four coroutine checks of the live game against one player and writes one result line per
 * check through Line, usually with the expected values alongside. Each step sets development
 * affixes in Progress.DevAffixes and calls DevAffixesChanged, then waits a fraction of a real-time
 * second before measuring. Where the code does so, it clears the affixes afterwards, so a later
 * check starts from no bonus. Items, boars and placed pieces made for a check are removed or
 * destroyed again where the code does so. Waits use WaitForSecondsRealtime, so they count unscaled
 * time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using HarmonyLib;
using PassiveTree.Loot;
using PassiveTree.UI;


namespace PassiveTree
{
  public static partial class SelfTest
  {
    /// <summary>
    /// Checks run in this order: teleport rules for an egg and for packed crates, wiki titles,
    /// tooltip content, the build save stat, a capture, the tree window, and reawakening the
    /// nearest dungeon. The dungeon part ends the coroutine with yield break when no dungeon,
    /// interior or entrance is found, so it has to stay last.
    /// </summary>
    private static System.Collections.IEnumerator ReviewAllStep(Player p)
    {
      Clear(p);
      ItemDrop.ItemData egg = Give(p, "DragonEgg");
      // Teleportability is read before the portal affix is added, which gives the baseline for the
      // comparison line.
      bool eggNo = p.GetInventory().IsTeleportable();
			Progress.DevAffixes.Clear();
      Progress.DevAffixes.Add(new Mod(Stat.PortalRelics, 1f));
			Progress.DevAffixesChanged();
			// The pause gives the affix change time to apply before the inventory is asked again.
			yield return new WaitForSecondsRealtime(0.3f);
      bool b = p.GetInventory().IsTeleportable();
      Line($"  t977 dragon egg in bag: portal without Relic Passage {eggNo}, with {b} (expected False, True)");
      p.GetInventory().RemoveItem(egg);
      Progress.DevAffixes.Clear();
			Progress.DevAffixesChanged();
			// The crate is the first item prefab whose name starts with PT_PackedShip_; when there
			// is none, the crate checks are replaced by a single note.
			GameObject cratePf = ObjectDB.instance.m_items.FirstOrDefault(g => g != null && g.name.StartsWith("PT_PackedShip_"));
      if (cratePf != null)
		  {
				// The prefab's item data is cloned so the prefab stays untouched; m_dropPrefab is
				// set so the stored copy can be found again by prefab below.
				ItemDrop.ItemData crate = cratePf.GetComponent<ItemDrop>().m_itemData.Clone();
				crate.m_dropPrefab = cratePf;
				crate.m_stack = 1;
				p.GetInventory().AddItem(crate);
				// The crate is read back from the inventory, taking the last match by drop prefab,
				// and that instance is the one whose custom data is edited.
				ItemDrop.ItemData shipped = p.GetInventory().GetAllItems().Last(i => i.m_dropPrefab == cratePf);
				bool empty = p.GetInventory().IsTeleportable();
				// Each hold is a separate 4x4 inventory, saved to a ZPackage and stored as base64
				// under pt.pack.hold, overwriting the previous case. Five copper ore are expected
				// to block teleport and five wood are not.
				var ore = new Inventory("h", null, 4, 4);
				ore.AddItem(ObjectDB.instance.GetItemPrefab("CopperOre"), 5);
				var pkg = new ZPackage(); ore.Save(pkg);
				// m_customData can be null on the clone, so a dictionary is created before
				// writing.
				if (shipped.m_customData == null) shipped.m_customData = new System.Collections.Generic.Dictionary<string, string>();
				shipped.m_customData["pt.pack.hold"] = pkg.GetBase64();
				bool inOre = p.GetInventory().IsTeleportable();
				var wood = new Inventory("h", null, 4, 4);
				wood.AddItem(ObjectDB.instance.GetItemPrefab("Wood"), 5);
				pkg = new ZPackage(); wood.Save(pkg);
				shipped.m_customData["pt.pack.hold"] = pkg.GetBase64();
				bool inWood = p.GetInventory().IsTeleportable();
				Line($"  t992 {cratePf.name}: empty hold passes {empty}, ore in hold {inOre}, wood in hold {inWood} (expected True, False, True)");
				p.GetInventory().RemoveItem(shipped);
			}
			else Line("  t992 no ship crate prefab");
			Line("  t993 titles: " + Wiki.Find("craft-salvage")?.Title + " / " + Wiki.Find("craft-salvage--armor-")?.Title);
			ItemDrop.ItemData sword = MakeItem("SwordIron");
			string tip = sword.GetTooltip(-1);
			// Passes when neither the English nor the Russian wording of the tab name appears in
			// the tooltip.
			Line($"  t1046 salvage hint in the item tooltip: {tip.Contains("Salvage tab") || tip.Contains("Разборка")} (expected False)");

			// t1020/t1042 tooltip cleanup. Sections and tag rows sit in private fields,
			// so both are read back rather than guessed from the text.
			Traverse am = Traverse.Create(typeof(PassiveTree.UI.ItemTooltip));
			// allShown is saved here and restored after the read, so the tooltip setting ends as
			// it started.
			bool wasShowAll = am.Field("allShown").GetValue<bool>();
			am.Field("allShown").SetValue(true);
			// BuildCore is invoked through Traverse with the sword, and its result is read by the
			// field names AttackTags, Sections and Title. A renamed field breaks this at runtime,
			// not at compile time.
			var sm = am.Method("BuildCore", new System.Type[] { typeof(ItemDrop.ItemData) }).GetValue(new object[] { sword });
			Traverse atip = Traverse.Create(sm);
			System.Collections.Generic.List<string> tags = atip.Field("AttackTags").GetValue<System.Collections.Generic.List<string>>();
			System.Collections.IList secs = atip.Field("Sections").GetValue<System.Collections.IList>();
			var names = new System.Collections.Generic.List<string>();
			foreach (object s in secs) names.Add((string)Traverse.Create(s).Field("Title").GetValue<string>());
			am.Field("allShown").SetValue(wasShowAll);
			// Rich-text tags are stripped with a regex before the tag rows are printed.
			Line($"  t1020 sword tooltip: attack tag rows {tags.Count} [{string.Join(" / ", tags.Select(a => Regex.Replace(a, "<[^>]+>", "")).ToArray())}], sections [{string.Join(", ", names.ToArray())}] (expected 2 rows, no TAGS section)");

			// t1033 building economy. With build.saveChance forced to 1, placing a piece
			// keeps its materials and removing it refunds nothing.
			Progress.DevAffixes.Clear();
			Progress.DevAffixes.Add(new Mod(Stat.BuildSaveChance, 1f));
			Progress.DevAffixesChanged();
			yield return new WaitForSecondsRealtime(0.3f);
			// With save chance forced to 1, the wood count after ConsumeResources is expected to
			// equal w0.
			p.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("Wood"), 20);
			int w0 = p.GetInventory().CountItems("$item_wood");
			Piece halfWall = ZNetScene.instance.GetPrefab("wood_wall_half").GetComponent<Piece>();
			var at = p.transform.position + p.transform.forward * 3f;
			p.PlacePiece(halfWall, at, Quaternion.identity);
			p.ConsumeResources(halfWall.m_resources, 0);
			yield return new WaitForSecondsRealtime(0.3f);
			// The placed wall is found by searching all pieces for wood_wall_half and taking the
			// one nearest the placement point 3 m ahead.
			Piece placed = UnityEngine.Object.FindObjectsByType<Piece>(FindObjectsSortMode.None)
				.Where(x => x != null && Utils.GetPrefabName(x.gameObject) == "wood_wall_half")
				.OrderBy(x => (x.transform.position - at).sqrMagnitude).FirstOrDefault();
			int w1 = p.GetInventory().CountItems("$item_wood");
			// A refund of -1 means no wall was found. Otherwise it is the sum of amounts in
			// PaidRequirements, expected to be 0.
			Line($"  t1033 saved build: wood {w0} -> {w1} (kept), refund on dismantle {(placed != null ? BuildingEconomy.PaidRequirements(placed).Sum(r => r != null ? r.m_amount : 0) : -1)} (expected 0)");
			// The wall is destroyed so it does not linger for later checks.
			if (placed != null) ZNetScene.instance.Destroy(placed.gameObject);

			// t1046 diamond frame.
			Progress.DevAffixes.Clear();
			// The affixes are cleared before the capture, so no dev bonus carries into it or into
			// the window checks.
			Progress.DevAffixesChanged();
			yield return Shot("hud-diamond", 0.5f);

			// t1014 colour vision: live check.
			// t1027 the craft window opened three times in a row with no errors.
			// t1017 craft search names.
			var win = TreeWindow.Instance;
			// All window checks are skipped when no TreeWindow instance exists.
			if (win != null)
			{
				// The configured mode is saved, switched to Deuteranopia and then restored with a
				// repaint, so the player's setting and colours come back.
				var vis = Plugin.ColourVisionMode.Value;
				Plugin.ColourVisionMode.Value = ColourVision.Deuteranopia;
				win.Open();
				// Waits up to 80 x 0.25 s = 20 s for the window to finish building.
				for (int i = 0; i < 80 && win.Building; i++) yield return new WaitForSecondsRealtime(0.25f);
				win.RepaintBuildColors();
				yield return Shot("vision-deuteranopia", 1f);
				Line($"  t1014 deuteranopia marks: taken {TreeStyle.TakenMark}, available {TreeStyle.AvailableMark}");
				Plugin.ColourVisionMode.Value = vis;
				win.RepaintBuildColors();

				// The error count from ErrStop covers everything between these calls. Two loop
				// passes plus the final TestCraft(true) open the craft view three times. Each pass
				// waits up to 15 s for building, stays open 2 s and closed 1 s.
				ErrStart();
				for (int i = 0; i < 2; i++)
				{
					win.TestCraft(true);
					for (int w = 0; w < 60 && win.Building; w++) yield return new WaitForSecondsRealtime(0.25f);
					yield return new WaitForSecondsRealtime(2f);
					win.TestCraft(false);
					yield return new WaitForSecondsRealtime(1f);
				}
				win.TestCraft(true);
				yield return new WaitForSecondsRealtime(4f);
				Line("  t1027 craft window opened three times: errors " + ErrStop() + " (expected 0)");
				Node own2294, own2298;
				// A dash is printed when a node id is absent from SearchNodes.
				Line("  t1017 craft names: own2294 '" + (CraftTree.SearchNodes.TryGetValue("own2294", out own2294) ? own2294.Name : "-") + "', own2298 '" + (CraftTree.SearchNodes.TryGetValue("own2298", out own2298) ? own2298.Name : "-") + "'");
				win.TestCraft(false);
				// Toggle is called only while the window is open, so it closes rather than
				// reopens.
				if (TreeWindow.IsOpen) win.Toggle();
			}

      // t1036 reawakening a cleared dungeon.
      // Find the nearest dungeon location. Its prefab name tells what it is.
      ZoneSystem fz = ZoneSystem.instance;
      ZoneSystem.LocationInstance dng = default(ZoneSystem.LocationInstance);
      float dist = float.MaxValue;
      bool found = false;
      // Only prefab names starting with Crypt, TrollCave or SunkenCrypt count, and the nearest by
      // horizontal distance wins. A null location yields an empty name and is skipped.
      foreach (var li in fz.m_locationInstances.Values)
      {
        string n = li.m_location?.m_prefabName ?? "";
        if (!(n.StartsWith("Crypt") || n.StartsWith("TrollCave") || n.StartsWith("SunkenCrypt"))) continue;
        float d = Utils.DistanceXZ(li.m_position, p.transform.position);
        if (d < dist) { dist = d; dng = li; found = true; }
      }
      if (!found) { Line("  t1036 no dungeon in this world"); yield break; }
      Line($"  t1036 nearest dungeon {dng.m_location.m_prefabName} at {dist:0} m");
      p.TeleportTo(dng.m_position + Vector3.up * 2f, Quaternion.identity, true);
      // Polls every 0.5 s, at most 60 times (30 s), until teleporting ends and InteriorOf finds an
      // interior at the location.
      for (int i = 0; i < 60 && (p.IsTeleporting() || Dungeons.InteriorOf(dng.m_position, out _, out _) == null); i++) yield return new WaitForSecondsRealtime(0.5f);
      Bounds box; string key;
      var e = Dungeons.InteriorOf(dng.m_position, out box, out key);
      // The entrance is the Teleport nearest the dungeon position among those below y 1000.
      var tp = UnityEngine.Object.FindObjectsByType<Teleport>(FindObjectsSortMode.None)
        .Where(t => t != null && t.transform.position.y < 1000f)
        .OrderBy(t => (t.transform.position - dng.m_position).sqrMagnitude).FirstOrDefault();
      Line($"  t1036 interior found {e != null}, entrance {tp != null}");
      if (e == null || tp == null) yield break;
			// The entrance offers the reawakening; it is refused until the dungeon is cleared.
			Give(p, "PT_GreatRuneOfAwakening");
			int runes0 = p.GetInventory().CountItems(ObjectDB.instance.GetItemPrefab("PT_GreatRuneOfAwakening").GetComponent<ItemDrop>().m_itemData.m_shared.m_name);
			Line("  t1036 hover: " + Regex.Replace(tp.GetHoverText(), "<[^>]+>", "").Replace("\n", " | "));
			tp.Interact(p, false, true);
			Line("  t1036 not cleared yet: rune kept " + (p.GetInventory().CountItems(ObjectDB.instance.GetItemPrefab("PT_GreatRuneOfAwakening").GetComponent<ItemDrop>().m_itemData.m_shared.m_name) == runes0));
			// Setting the interior's key marks it cleared for the second interaction; the key is
			// removed at the end so the world is not left marked.
			WorldKeys.Set(key);
			yield return new WaitForSecondsRealtime(0.5f);
      // Reawaken is called directly on the interior bounds and its count is printed. The entrance
      // is then used again, which should use up exactly one rune.
      int reawakened = DungeonReawaken.Reawaken(box);
      tp.Interact(p, false, true);
      Line($"  t1036 cleared: objects reawakened {reawakened}, rune used {p.GetInventory().CountItems(ObjectDB.instance.GetItemPrefab("PT_GreatRuneOfAwakening").GetComponent<ItemDrop>().m_itemData.m_shared.m_name) == runes0 - 1}");
      WorldKeys.Remove(key);
		}

		// t1025, t1027, t1032 release-point checks.
		private static System.Collections.IEnumerator ReviewRelStep(Player p)
		{
			Clear(p);
			Progress.DevAffixes.Clear();
      // FistDash is on and both hands are emptied, so the attack is unarmed.
      Progress.DevAffixes.Add(new Mod(Stat.FistDash, 1f));
			Progress.DevAffixesChanged();
			yield return new WaitForSecondsRealtime(0.4f);
      if (p.GetRightItem() != null) p.UnequipItem(p.GetRightItem());
      if (p.GetLeftItem() != null) p.UnequipItem(p.GetLeftItem());
      Vector3 fwd = p.transform.forward; fwd.y = 0f; fwd.Normalize();
      // The boar is spawned 5 m ahead on the horizontal plane with 10000 health, so it survives
      // and the health lost can be measured.
      Character boar = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Boar"), p.transform.position + fwd * 5f, Quaternion.identity).GetComponent<Character>();
      boar.SetMaxHealth(10000f); boar.SetHealth(10000f);
      yield return new WaitForSecondsRealtime(1f);
      Calm(new List<Character> { boar });
      // Aims from the eye point at the boar's centre, and stamina is filled so the attack is not
      // refused for lack of it.
      p.SetLookDir((boar.GetCenterPoint() - p.GetEyePoint()).normalized);
      Vector3 start = p.transform.position;
      p.AddStamina(p.GetMaxStamina());
      bool ok = p.StartAttack(boar, false);
      // The wait length comes from ArenaFlat; distance moved is measured from start.
      yield return new WaitForSecondsRealtime(ArenaFlat);
			Line($"  t1025 fist attack at a boar 5 m away: started {ok}, moved {Vector3.Distance(start, p.transform.position):0.0} m (dash expected ~3-4 m), boar lost {10000f - boar.GetHealth():0.0}");
      ZNetScene.instance.Destroy(boar.gameObject);
			Progress.DevAffixes.Clear();
			Progress.DevAffixesChanged();

      // t1027 the window was opened twice in a row with no errors.
      var win = TreeWindow.Instance;
			if (win != null)
			{
				// The window is opened and built first (up to 20 s), then the craft view is opened
				// twice for 6 s each. ErrStop reports the errors raised in between.
				ErrStart();
				win.Open();
				for (int i = 0; i < 80 && win.Building; i++) yield return new WaitForSecondsRealtime(0.25f);
				for (int i = 0; i < 2; i++)
				{
					win.TestCraft(true);
					for (int w = 0; w < 60 && win.Building; w++) yield return new WaitForSecondsRealtime(0.25f);
					yield return new WaitForSecondsRealtime(6f);
					win.TestCraft(false);
					yield return new WaitForSecondsRealtime(1f);
				}
				Line("  t1032/t1027 release craft window, opened twice for 6 s each: errors " + ErrStop() + " (expected 0)");
				if (TreeWindow.IsOpen) win.Toggle();
			}
    }

		// t1026 three fate runes on the tear.
		private static System.Collections.IEnumerator FateTearStep(Player p)
		{
      ItemDrop.ItemData tear = Give(p, "PT_Jewel_TearOfTheMistMother");
			// When Identify reports the tear unidentified, its pt.unid entry is removed so the
			// runes act on an identified item.
			if (Identify.Unidentified(tear)) tear.m_customData.Remove("pt.unid");
			Line($"  tear: {jrp(tear)}");
      // Three fate runes are applied in turn. Each line shows success, both out strings and the
      // jewel state after that rune.
      for (int i = 0; i < 3; i++)
      {
        bool fok = RuneActions.Apply("PT_GreatRuneOfFate", tear, out string fa, out string fm);
        Line($"  fate #{i + 1}: applied {fok} {fa}{fm} -> " + jrp(tear));
      }
			// The yield break makes this a coroutine with no waits, so it fits the other steps.
			yield break;
		}


    private static System.Collections.IEnumerator BashStep(Player p)
    {
			// t1038 the alternate bash with a club and a buckler against a boar 1.6 m
			// ahead, first without the shield, then with it, with and without the tree.
			Clear(p);
			ItemDrop.ItemData sh = Give(p, "ShieldBronzeBuckler");
			p.EquipItem(sh);
			ItemDrop.ItemData club = Give(p, "MaceBronze");
			p.EquipItem(club);
			// Prints the club's primary and secondary animations and HaveSecondaryAttack, which
			// frame the alt-attack results below.
			Line($"  t1038 weapon {club.m_shared.m_name}: primary anim {club.m_shared.m_attack.m_attackAnimation}, alt anim '{club.m_shared.m_secondaryAttack?.m_attackAnimation}', has alt {club.HaveSecondaryAttack()}");

			Vector3 fwd = p.transform.forward; fwd.y = 0f; fwd.Normalize();
			// The boar stands 1.6 m ahead, within club reach, with 10000 health so the damage
			// dealt can be read off.
			Character boar = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Boar"), p.transform.position + fwd * 1.6f, Quaternion.identity).GetComponent<Character>();
			boar.SetMaxHealth(10000f); boar.SetHealth(10000f);
			yield return new WaitForSecondsRealtime(1f);
			Calm(new List<Character> { boar });
			p.SetLookDir(fwd);

			// Cost first, read on a clone of the attack.
			Attack basam = club.m_shared.m_secondaryAttack.Clone();
			basam.m_character = p; basam.m_weapon = club;
			float cost = Traverse.Create(basam).Method("GetAttackStamina", new Type[0]).GetValue<float>();
			Line($"  t1038 club alt attack stamina: base {club.m_shared.m_secondaryAttack.m_attackStamina:0.#}, with the tree {cost:0.#}; player has {p.GetStamina():0}/{((Character)p).GetMaxStamina():0}");
			// Where the player stands, for reading the results below.
			Line($"  t1038 player: swimming {p.IsSwimming()}, on ground {p.IsOnGround()}, y {p.transform.position.y:0.0}, water {Floating.GetLiquidLevel(p.transform.position, 1f, LiquidType.All):0.0}");

			// Without the shield it can't be used, and must not spend anything or move.
			p.UnequipItem(sh);
			yield return new WaitForSecondsRealtime(0.3f);
			float hp0 = boar.GetHealth();
			// StartAttack with true requests the secondary attack. Without the shield, the boar is
			// expected to lose nothing.
			bool okNoShield = p.StartAttack(boar, true);
			yield return new WaitForSecondsRealtime(1.8f);
			Line($"  t1038 club alone alt attack: started {okNoShield}, boar lost {hp0 - boar.GetHealth():0.0}");
			p.EquipItem(sh);
			yield return new WaitForSecondsRealtime(0.3f);
			List<string> got = new List<string>();
			// Pass false runs without the MasteryBlock2 affix and pass true with it. Each pass
			// refills stamina and samples the boar's health first, and the okNoShield variable is
			// reused here as the pass flag.
			foreach (bool tested in new[] { false, true })
			{
				okNoShield = tested;
				Progress.DevAffixes.Clear();
				if (okNoShield) Progress.DevAffixes.Add(new Mod(Stat.MasteryBlock2, 1f));
				Progress.DevAffixesChanged();
				yield return new WaitForSecondsRealtime(0.4f);
				p.AddStamina(((Character)p).GetMaxStamina());
				hp0 = boar.GetHealth();
				bool ok = p.StartAttack(boar, true);
				yield return new WaitForSecondsRealtime(1.8f);
				got.Add($"{(okNoShield ? "with Shield Instead of Blade" : "without")}: started {ok}, boar lost {hp0 - boar.GetHealth():0.0}");
			}
			// The trailing text gives the expected bash formula: the shield's block power at its
			// quality times the bash.damage tunable.
			Line($"  t1038 alt attack " + string.Join("; ", got.ToArray()) + $" (bash = shield block power {sh.GetBaseBlockPower(sh.m_quality):0} x bash.damage {Tunables.Of("bash.damage"):0.##}, blunt)");
			Progress.DevAffixes.Clear();
			Progress.DevAffixesChanged();
			// Affixes are cleared and the boar is destroyed so no state from this step remains.
			ZNetScene.instance.Destroy(boar.gameObject);
    }
  }
}
