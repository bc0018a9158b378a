/*
 * Runs two coroutine self-tests against a live Player, each tallying failures and printing a
 * summary between ErrStart and ErrStop. The first snapshots the board, button bindings, the seen
 * flag and the auto-placement switch, then unlocks every cell and puts Cleave on the board. It
 * wields Fireball staffs in turn to check automatic placement, that a hand-set binding survives,
 * that the switch off places nothing, and that a reload without the seen flag marks a staff
 * already owned; its finally block restores the snapshot. The second strikes spawned veins with
 * chisels and checks strike chances by biome, with waits letting the game apply each change.
 */
namespace PassiveTree;

using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using PassiveTree.Gear;
using PassiveTree.Gems;
using TMPro;
using UnityEngine;

public static partial class SelfTest
{
	/// <summary>
	/// Failures are counted in the shared acBad field through Ac, so acBad is zeroed first; if the
	/// staff cannot be given, the coroutine ends after the finally block without printing the
	/// summary.
	/// </summary>
	private static IEnumerator AutoWeaponGem1211Step(Player p)
	{
		ErrStart();
		acBad = 0;
		Clear(p);
		// Applies one flat SkillBoardCapacity modifier of 40 for the test; the finally block
		// clears it again with an empty Rows call.
		Rows(new Mod[] { new Mod(Stat.SkillBoardCapacity, 40f, false) { Form = Form.Flat } });
		p.SetGodMode(true);
		// Snapshots are taken before the try so the finally block can restore them; savedButtons
		// is null when there is no "pt.sb" entry, and then the bindings stay cleared afterwards.
		string raw = GemPlayer.Raw;
		string savedButtons = p.m_customData != null && p.m_customData.TryGetValue("pt.sb", out string sb) ? sb : null;
		string savedSeen = p.m_customData != null && p.m_customData.TryGetValue("pt.sbauto.seen", out string seen) ? seen : null;
		bool autoWas = AutoWeaponGem.Enabled;
		try
		{
			BoardState state = BoardState.Fresh();
			foreach (Cell cell in GemBoard.Cells)
			{
				state.Unlocked.Add(cell.Id);
			}
			// Installs the fully unlocked state and clears all buttons, then notifies GemPlayer
			// and GemRuntime before any step reads the board.
			GemPlayer.TestSet(state);
			SkillButtons.TestClear();
			GemPlayer.Invalidate();
			GemRuntime.SchemeChanged();
			ItemGrants.Forget();
			GemPlayer.CombatLockOff = true;
			AutoWeaponGem.Enabled = true;
			// Marks the first-login pass as done; the last case removes this flag to exercise the
			// first-login path.
			p.m_customData["pt.sbauto.seen"] = "1";
			yield return W(ArenaBumpsMax);

			Inventory inv = p.GetInventory();
			// Any real weapon is unequipped so that each later Wield is a fresh equip; the unarmed
			// weapon is left alone.
			if (p.GetCurrentWeapon() != null && p.GetCurrentWeapon() != p.m_unarmedWeapon?.m_itemData)
			{
				p.UnequipItem(p.GetCurrentWeapon(), true);
			}
			GemDef cleave = GemCatalog.Find("tech-cleave");
			ItemDrop.ItemData gem = GemItems.ItemOf(new GemInstance { Def = cleave, Iid = GemInstance.NewIid(), Rank = 1 });
			var st0 = GemPlayer.State;
			// With every cell unlocked this is the board's last cell; it holds Cleave and is the
			// target of every hand-made binding below.
			Cell cfree = GemBoard.Cells.Last(c => st0.Unlocked.Contains(c.Id));
			// err is "no item" when the gem is missing or AddItem fails; otherwise it is Insert's
			// result, where null means success.
			string err = gem == null || !inv.AddItem(gem) ? "no item" : GemPlayer.Insert(gem, cfree.Id);
			Ac(err == null, "Cleave on the board: " + (err ?? "ok"));

			ItemDrop.ItemData staff = Give(p, "StaffFireball");
			if (staff == null)
			{
				Ac(false, "no staff");
				yield break;
			}
			// Each staff gets its own grid slot (x 0, 1, 2), and its check reads button set 0, 1
			// or 2, which the messages call rows 1 to 3.
			staff.m_gridPos = new Vector2i(0, 0);
			inv.Changed(false, false);
			yield return W(0.4f);

			Ac(!AutoWeaponGem.Taken(staff, p), "the new staff carries no mark");
			// Placed is expected to rise by exactly one on this wield, and the staff to carry the
			// mark afterwards.
			int placed = AutoWeaponGem.Placed;
			yield return Wield(p, staff, 4f);
			yield return W(0.6f);

			SkillButtons.Bind? lmb = SkillButtons.AtSet(0, 0);
			Ac(lmb.HasValue && lmb.Value.Def == "spell-fireball" && AutoWeaponGem.Placed == placed + 1 && AutoWeaponGem.Taken(staff, p),
				string.Format("new staff taken: row 1 LMB {0} (expected spell-fireball), placed {1}, marked {2}", lmb?.Def ?? "empty", AutoWeaponGem.Placed - placed, AutoWeaponGem.Taken(staff, p)));
			Ac(SkillButtons.LookOf(p, 0, 0) == SkillButtons.Look.Live, string.Format("Fireball on LMB works: {0} (expected Live)", SkillButtons.LookOf(p, 0, 0)));

			// This block only logs and screenshots the opt-out checkbox: it enables Module if
			// needed, switches to English and opens the skills sheet, then restores the language
			// and Module setting.
			bool gearWas = Module.Enabled?.Value ?? true;
			string lang = Localization.instance.GetSelectedLanguage();
			if (Module.Enabled != null && !gearWas)
			{
				Module.Enabled.Value = true;
				yield return W(0.6f);
			}
			Localization.instance.SetLanguage("English");
			yield return W(0.4f);

			InventoryGui gui = InventoryGui.instance;
			gui.Show(null, 1);
			yield return W(0.6f);
			Module.CurrentSheet?.ShowSkills(true);
			yield return W(0.8f);

			RectTransform box = GemBoardPanel.Current?.AutoCheckRect;
			if (box != null)
			{
				Canvas canvas = box.GetComponentInParent<Canvas>();
				// An overlay canvas needs a null camera for RectTransformUtility; other render
				// modes use the canvas's world camera.
				Camera cam = canvas == null || canvas.renderMode == RenderMode.ScreenSpaceOverlay ? null : canvas.worldCamera;
				Vector3[] corners = new Vector3[4];
				box.GetWorldCorners(corners);
				Vector2 lo = RectTransformUtility.WorldToScreenPoint(cam, corners[0]);
				Vector2 hi = RectTransformUtility.WorldToScreenPoint(cam, corners[2]);
				TMP_Text label = box.GetComponentInChildren<TMP_Text>();
				// Scales the label's local preferred width to screen pixels, e.g. 120 local on a
				// 200-wide box spanning 300 pixels gives 180; Max(1) avoids dividing by zero.
				float labelWidth = label != null ? label.preferredWidth * (hi.x - lo.x) / Mathf.Max(1f, box.rect.width) : 0f;
				Line(string.Format("  checkbox screen rect: {0:F0} {1:F0} {2:F0} {3:F0} screen {4}x{5} label width {6:F0} text «{7}»",
					lo.x, lo.y, hi.x, hi.y, Screen.width, Screen.height, labelWidth, label?.text));
			}
			yield return Shot("board-checkbox", 0.4f);

			gui.Hide();
			yield return W(ArenaBumpsMax);
			Localization.instance.SetLanguage(lang);
			yield return W(ArenaBumpsMax);
			if (Module.Enabled != null)
			{
				Module.Enabled.Value = gearWas;
			}

			// Binds set 0 LMB to Cleave by hand; re-wielding the already marked staff must leave
			// that binding in place.
			SkillButtons.Set(0, 0, BindTo(cfree));
			yield return W(0.2f);
			p.UnequipItem(staff, true);
			yield return W(0.4f);
			yield return Wield(p, staff, 4f);
			yield return W(0.6f);

			lmb = SkillButtons.AtSet(0, 0);
			Ac(lmb.HasValue && lmb.Value.Def == cleave.Id, "LMB changed by hand, staff taken again: row 1 LMB " + (lmb?.Def ?? "empty") + " (expected " + cleave.Id + ")");
			p.UnequipItem(staff, true);
			yield return W(ArenaBumpsMax);

			// With the switch off, a new staff must get no binding in set 1 and no mark.
			AutoWeaponGem.Enabled = false;
			ItemDrop.ItemData staff2 = Give(p, "StaffFireball");
			staff2.m_gridPos = new Vector2i(1, 0);
			inv.Changed(false, false);
			yield return W(0.4f);
			yield return Wield(p, staff2, 4f);
			yield return W(0.6f);

			SkillButtons.Bind? row2 = SkillButtons.AtSet(1, 0);
			Ac(!row2.HasValue && !AutoWeaponGem.Taken(staff2, p), "checkbox off, new staff taken: row 2 LMB " + (SkillButtons.AtSet(1, 0)?.Def ?? "empty") + " (expected empty)");
			p.UnequipItem(staff2, true);
			yield return W(ArenaBumpsMax);

			AutoWeaponGem.Enabled = true;
			ItemDrop.ItemData staff3 = Give(p, "StaffFireball");
			staff3.m_gridPos = new Vector2i(2, 0);
			inv.Changed(false, false);
			yield return W(0.4f);
			// First-login case: set 2 is bound by hand, the seen flag removed and the buttons
			// reloaded; the reload is expected to mark staff3 and write the flag back, so wielding
			// it keeps Cleave.
			SkillButtons.Set(2, 0, BindTo(cfree));
			yield return W(0.2f);
			p.m_customData.Remove("pt.sbauto.seen");
			SkillButtons.Reload();
			yield return W(0.2f);

			Ac(AutoWeaponGem.Taken(staff3, p) && p.m_customData.ContainsKey("pt.sbauto.seen"), string.Format("first login with buttons bound: the old staff marked {0}", AutoWeaponGem.Taken(staff3, p)));
			yield return Wield(p, staff3, 4f);
			yield return W(0.6f);

			SkillButtons.Bind? row3 = SkillButtons.AtSet(2, 0);
			Ac(row3.HasValue && row3.Value.Def == cleave.Id, "old staff, LMB taken: row 3 LMB " + (row3?.Def ?? "empty") + " (expected " + cleave.Id + ")");
			p.UnequipItem(staff3, true);
			yield return W(ArenaBumpsMax);
		}
		finally
		{
			// Restores in order: switch, seen flag, combat lock, modifiers, then buttons, reloaded
			// only when a saved string exists, then the board from raw or a fresh state.
			AutoWeaponGem.Enabled = autoWas;
			if (savedSeen != null)
			{
				p.m_customData["pt.sbauto.seen"] = savedSeen;
			}
			else
			{
				p.m_customData.Remove("pt.sbauto.seen");
			}
			GemPlayer.CombatLockOff = false;
			Rows(Array.Empty<Mod>());
			SkillButtons.TestClear();
			if (savedButtons != null && p.m_customData != null)
			{
				p.m_customData["pt.sb"] = savedButtons;
				SkillButtons.TestReload();
			}
			GemPlayer.TestSet(raw != null ? BoardState.Parse(raw) : BoardState.Fresh());
			GemPlayer.Invalidate();
			GemRuntime.SchemeChanged();
			Clear(p);
		}
		Line("  autoweapongem1211: " + (acBad != 0 ? acBad + " FAIL(s)" : "OK") + "; errors: " + ErrStop());
	}

	/// <summary>
	/// Uses its own bad counter through the local Check, not acBad, and has no finally block, so
	/// cleanup runs only when the coroutine reaches its end.
	/// </summary>
	// The gem that sits in the board cell, for a hand-made skill-button binding.
	private static GemInstance BindTo(Cell c) => GemPlayer.State.At(c.Id);

	// Spawns a rune vein of the given kind (0 plain, 1 corrupted, 2 divine) and hands its rock
	// to got after a settle wait; null when nothing spawned.
	private static IEnumerator SpawnVein(Player p, Vector3 fwd, int kind, Action<MineRock5> got)
	{
		RuneVein.Spawn(p, "PT_AzuriteVein", false, kind);
		GameObject go = RuneVein.Last;
		yield return W(ArenaFlat);
		got(go != null ? go.GetComponent<MineRock5>() : null);
	}

	private static IEnumerator Azurite1481Step(Player p)
	{
		ErrStart();
		int bad = 0;
		Clear(p);
		Rows(Array.Empty<Mod>());
		p.SetGodMode(true);
		Vector3 fwd = Fw(p);
		MineRock5 spawned = null;

		void Check(bool ok, string what)
		{
			if (!ok)
			{
				bad++;
			}
			Line((ok ? "  ok   " : "  FAIL ") + what);
		}

		// SpawnVein reports the vein through the callback; it is copied to a local because the
		// next spawn reuses spawned.
		yield return SpawnVein(p, fwd, 2, v => spawned = v);
		MineRock5 divine = spawned;
		if (divine == null)
		{
			Check(false, "no divine vein spawned");
		}
		else
		{
			float before = VeinHealth(divine);
			yield return HitRock(p, divine, "PT_MagicChisel");
			float after = VeinHealth(divine);
			Check(after < before, string.Format("bronze chisel on a divine vein: health {0:0} -> {1:0} (expected it to dig)", before, after));
			ZNetScene.instance.Destroy(divine.gameObject);
		}

		yield return SpawnVein(p, fwd, 1, v => spawned = v);
		MineRock5 corrupted = spawned;
		if (corrupted == null)
		{
			Check(false, "no corrupted vein spawned");
		}
		else
		{
			float before = VeinHealth(corrupted);
			yield return HitRock(p, corrupted, "PT_MagicChisel");
			float bronze = VeinHealth(corrupted);
			yield return HitRock(p, corrupted, "PT_IronChisel");
			float iron = VeinHealth(corrupted);
			// Exact equality is intended: the bronze chisel must leave corrupted health unchanged,
			// while iron must lower it.
			Check(bronze == before && iron < bronze, string.Format("corrupted vein: bronze {0:0} -> {1:0}, iron -> {2:0} (expected bronze nothing, iron digs)", before, bronze, iron));
			ZNetScene.instance.Destroy(corrupted.gameObject);
		}

		float meadows = AzuriteState.BaseStrikeChance(Heightmap.Biome.Meadows);
		float blackForest = AzuriteState.BaseStrikeChance(Heightmap.Biome.BlackForest);
		float swamp = AzuriteState.BaseStrikeChance(Heightmap.Biome.Swamp);
		float mountain = AzuriteState.BaseStrikeChance(Heightmap.Biome.Mountain);
		float plains = AzuriteState.BaseStrikeChance(Heightmap.Biome.Plains);
		float mistlands = AzuriteState.BaseStrikeChance(Heightmap.Biome.Mistlands);
		// For example, Plains 0.1 must give Swamp and Mountain 0.05, Mistlands 0.1, and Meadows
		// and Black Forest 0.
		Check(meadows == 0f && blackForest == 0f && Mathf.Approximately(swamp, plains * 0.5f) && Mathf.Approximately(mountain, plains * 0.5f) && plains > 0f && Mathf.Approximately(mistlands, plains),
			string.Format("strike chance by biome: Meadows {0:0.###}, Black Forest {1:0.###}, Swamp {2:0.###}, Mountain {3:0.###}, Plains {4:0.###}, Mistlands {5:0.###} (expected 0, 0, half, half, default, default)",
				meadows, blackForest, swamp, mountain, plains, mistlands));

		// The second argument must add linearly, e.g. 0.05 here becomes 0.10 with the +0.05 bonus.
		float here = AzuriteState.StrikeChanceAt(p.transform.position, 0f);
		float withBonus = AzuriteState.StrikeChanceAt(p.transform.position, 0.05f);
		Check(Mathf.Approximately(withBonus - here, 0.05f), string.Format("taken chance adds on top: here {0:0.###} -> {1:0.###} with +5% (biome {2})", here, withBonus, WorldGenerator.instance?.GetBiome(p.transform.position)));

		// Sets DivineChance for Azurite to 1, so one bronze-chisel strike on a plain vein (kind 0)
		// is expected to turn it divine (kind 2).
		Rows(new Mod[] { Mod.Over_(Stat.DivineChance, 1f, new Subject[] { Subject.Azurite }) });
		yield return W(ArenaBumpsMax);

		yield return SpawnVein(p, fwd, 0, v => spawned = v);
		MineRock5 plain = spawned;
		if (plain == null)
		{
			Check(false, "no plain vein spawned");
		}
		else
		{
			yield return HitRock(p, plain, "PT_MagicChisel");
			int kind = AzuriteState.KindOf(plain.gameObject);
			Check(kind == 2, "Divine Touch at 100% with a bronze chisel: the vein is now " + (kind == 2 ? "divine" : kind == 1 ? "corrupted" : "plain") + " (expected divine)");
			ZNetScene.instance.Destroy(plain.gameObject);
		}

		Rows(Array.Empty<Mod>());
		Clear(p);
		Line("  azurite1481: " + (bad == 0 ? "OK" : bad + " problem(s)"));
		Line("  errors: " + ErrStop());
	}
}
