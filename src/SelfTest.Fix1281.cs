/*
 * Runs a coroutine of checks and logs a pass or fail line for each, counting failures in st. The
 * first section sets charge perks with Rows and calls ResetForTest before each scenario so
 * cooldowns from one scenario don't leak into the next. It yields WaitForSeconds so real time can
 * pass a cooldown. A finally block undoes the charge state before the fishing checks run twice,
 * once without and once with the NativeBait row. The minimap label checks come last, and the log
 * ends with the failure count and whatever ErrStop returns after ErrStart.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using TMPro;
using UnityEngine;

namespace PassiveTree;

public static partial class SelfTest
{
	private struct Probe { public Player p; public int bad; }

	private static void Expect(bool ok, string s, ref Probe st) { if (!ok) st.bad++; Line("  " + s + (ok ? "" : "  ! FAIL")); }

	/// <summary>The first fishing float with a live networked record that this player owns, or null.</summary>
	private static FishingFloat FindFloat(ref Probe st)
	{
		foreach (FishingFloat f in FishingFloat.GetAllInstances())
			if (f != null && f.m_nview != null && f.m_nview.GetZDO() != null && f.GetOwner() == st.p) return f;
		return null;
	}

	/// <summary>
	/// It yields WaitForSeconds and nested enumerators, so it only works when Unity drives it as a
	/// coroutine.
	/// </summary>
	private static IEnumerator Fix1281Step(Player p)
	{
		// st is passed by ref to every Expect, so the failure count in st.bad builds up across all
		// checks.
		Probe st = default(Probe);
		st.p = p;
		ErrStart();
		bool errStopped = false;
		try
		{
		st.bad = 0;
		// Installs dodge and crit charge perks for the charge checks. Rows with an empty array
		// clears them again.
		Rows(new Mod[]
		{
			OnEvent(Stat.ChargeNextAttack, 1f, Trigger.Dodge),
			OnEvent(Stat.ChargeNextAttack, 1f, Trigger.Crit)
		});
		// The finally block resets charges, hides the status and clears perks even if a check
		// throws.
		try
		{
			float jumpCooldown = ChargedAttacks.SourceCooldownOf(Trigger.Jump);
			float critCooldown = ChargedAttacks.SourceCooldownOf(Trigger.Crit);
			// Uses a 0.01 tolerance because the values are floats: jump should be 2 s and crit 0.2
			// s. The shared knob is only logged for context.
			Expect(Mathf.Abs(jumpCooldown - 2f) < 0.01f && Mathf.Abs(critCooldown - 0.2f) < 0.01f, string.Format("t1281 cooldown table: jump {0:0.##} s, crit {1:0.##} s, shared knob {2:0.##} s (expected 2, 0.2)", jumpCooldown, critCooldown, Tunables.Of("charge.cooldown")), ref st);

			ChargedAttacks.ResetForTest();
			ChargedAttacks.GrantFrom(Trigger.Jump);
			bool jumpFirst = ChargedAttacks.Ready;
			// Spending the charge before granting again means that a false Ready afterwards comes
			// from the cooldown, not from a charge that is still held.
			ChargedAttacks.SpendForTest();
			ChargedAttacks.GrantFrom(Trigger.Jump);
			bool jumpAgain = ChargedAttacks.Ready;
			// Uses more than 1.5 rather than exactly 2 to allow for time already passed on the 2 s
			// cooldown.
			float jumpLeft = ChargedAttacks.SourceLeft(Trigger.Jump);
			Expect(jumpFirst && !jumpAgain && jumpLeft > 1.5f, string.Format("t1281 jump: first {0}, again at once {1} (left {2:0.00} s) (expected True, False, ~2 s)", jumpFirst, jumpAgain, jumpLeft), ref st);
			ChargedAttacks.SpendForTest();

			ChargedAttacks.ResetForTest();
			ChargedAttacks.GrantFrom(Trigger.Crit);
			bool critFirst = ChargedAttacks.Ready;
			ChargedAttacks.SpendForTest();
			ChargedAttacks.GrantFrom(Trigger.Crit);
			bool critAgain = ChargedAttacks.Ready;
			float critLeft = ChargedAttacks.SourceLeft(Trigger.Crit);
			double critAt = Time.timeAsDouble;
			// Waits 0.25 s, which is longer than the 0.2 s crit cooldown, so the third grant
			// should succeed. critAt records how much time really passed.
			yield return new WaitForSeconds(0.25f);
			ChargedAttacks.GrantFrom(Trigger.Crit);
			bool critLater = ChargedAttacks.Ready;
			ChargedAttacks.SpendForTest();
			Expect(critFirst && !critAgain && critLater, string.Format("t1281 crit: first {0}, again at once {1} (left {2:0.00} s), after {3:0.00} s {4} (expected True, False, True)", critFirst, critAgain, critLeft, Time.timeAsDouble - critAt, critLater), ref st);

			// A 2 s jump cooldown must not block a crit grant 0.25 s later, which shows that
			// cooldowns are kept per trigger.
			ChargedAttacks.ResetForTest();
			ChargedAttacks.GrantFrom(Trigger.Jump);
			ChargedAttacks.SpendForTest();
			yield return new WaitForSeconds(0.25f);
			ChargedAttacks.GrantFrom(Trigger.Crit);
			bool critAfterJump = ChargedAttacks.Ready;
			ChargedAttacks.SpendForTest();
			Expect(critAfterJump, string.Format("t1281 crit 0.25 s after a jump charge: {0} (expected True)", critAfterJump), ref st);

			ChargedAttacks.ResetForTest();
			ChargedAttacks.GrantFrom(Trigger.Dodge);
			bool dodgeFirst = ChargedAttacks.Ready;
			ChargedAttacks.SpendForTest();
			ChargedAttacks.GrantFrom(Trigger.Dodge);
			bool dodgeAgain = ChargedAttacks.Ready;
			float dodgeLeft = ChargedAttacks.SourceLeft(Trigger.Dodge);
			// Clears the flag before the reflected private RPC so it is seen as a fresh hit while
			// dodging. The flag is cleared again afterwards so the player isn't left flagged.
			st.p.m_beenHitWhileDodging = false;
			AccessTools.Method(typeof(Player), "RPC_HitWhileDodging").Invoke(st.p, new object[] { 0L });
			bool perfectDodge = ChargedAttacks.Ready;
			ChargedAttacks.SpendForTest();
			st.p.m_beenHitWhileDodging = false;
			Expect(dodgeFirst && !dodgeAgain && dodgeLeft > 1.5f && perfectDodge, string.Format("t1281 dodge: first {0}, roll again at once {1} (left {2:0.00} s), perfect dodge during the cooldown {3} [{4}] (expected True, False, ~2 s, True)", dodgeFirst, dodgeAgain, dodgeLeft, perfectDodge, ChargedAttacks.LastPerfectDodge), ref st);

			string critText = MasteryPresentation.ChargeLine(OnEvent(Stat.ChargeNextAttack, 1f, Trigger.Crit));
			string dodgeText = MasteryPresentation.ChargeLine(OnEvent(Stat.ChargeNextAttack, 1f, Trigger.Dodge));
			string parryText = MasteryPresentation.ChargeLine(OnEvent(Stat.ChargeNextAttack, 1f, Trigger.Parry));
			string jumpText = MasteryPresentation.ChargeLine(OnEvent(Stat.ChargeNextAttack, 1f, Trigger.Jump));
			// Accepts "0.2" or "0,2" because the decimal separator depends on culture. The dodge
			// line must be longer than the parry line, so it must carry text beyond the shared 2
			// s.
			Expect((critText.Contains("0.2") || critText.Contains("0,2")) && parryText.Contains("2") && jumpText.Contains("2") && dodgeText.Contains("2") && dodgeText.Length > parryText.Length, "t1281 texts: crit «" + critText + "», parry «" + parryText + "», jump «" + jumpText + "», dodge «" + dodgeText + "»", ref st);
		}
		finally
		{
			ChargedAttacks.ResetForTest();
			TimedStatus.Hide("ChargedAttack");
			Rows(Array.Empty<Mod>());
		}

		// Leaves the bag empty except for the rod and 10 ocean bait, so the fish's own bait is
		// never available.
		Clear(st.p);
		ItemDrop.ItemData rod = Give(st.p, "FishingRod");
		st.p.GetInventory().AddItem("FishingBaitOcean", 10, 1, 0, st.p.GetPlayerID(), st.p.GetPlayerName(), false, false);
		Fish perch = ZNetScene.instance.GetPrefab("Fish1")?.GetComponent<Fish>();
		Fish coralCod = ZNetScene.instance.GetPrefab("Fish8")?.GetComponent<Fish>();
		// The float is the projectile of the rod's attack.
		GameObject floatPrefab = rod?.m_shared?.m_attack?.m_attackProjectile;
		// If any setup piece is missing, it counts one failure and skips the fishing checks
		// instead of throwing.
		if (rod == null || perch == null || coralCod == null || floatPrefab == null)
		{
			st.bad++;
			Line(string.Format("  ! FAIL t1282 setup: rod {0}, Fish1 {1}, Fish8 {2}, float {3}", rod != null, perch != null, coralCod != null, floatPrefab != null));
		}
		else
		{
			Line("  t1282 Perch takes: " + BaitList(perch) + "; Coral Cod takes: " + BaitList(coralCod));
			// Logs which types prefix Fish.TestBate, so the result can be read against the patches
			// that are active.
			Patches patchInfo = Harmony.GetPatchInfo(AccessTools.Method(typeof(Fish), "TestBate"));
			Line(string.Format("  t1282 Fish.TestBate prefixes {0} [{1}]", patchInfo == null ? 0 : patchInfo.Prefixes.Count, patchInfo == null ? "" : string.Join(AgComma, patchInfo.Prefixes.Select((Patch x) => x.PatchMethod.DeclaringType?.FullName))));
			// Yielding the nested enumerator runs Wield to the end before casting continues.
			yield return Wield(st.p, rod, 4f);

			// Uses the scene's registered prefab of the same name when there is one, otherwise the
			// projectile asset.
			GameObject floatSource = ZNetScene.instance.GetPrefab(floatPrefab.name) ?? floatPrefab;
			int[] perchBites = new int[2];
			int[] codBites = new int[2];
			bool[] free = new bool[2];
			bool[] hasZdo = new bool[2];
			// Pass 0 runs without the perk and pass 1 with it. Every result array is indexed by
			// pass.
			for (int pass = 0; pass < 2; pass++)
			{
				bool withPerk = pass == 1;
				if (withPerk)
				{
					Rows(new Mod[] { new Mod(Stat.NativeBait, 1f, false) });
				}
				else
				{
					Rows(Array.Empty<Mod>());
				}
				// Gives one frame after the perk change before the float is built.
				yield return null;

				// Removes a leftover float so that a later FindFloat can only return the new one.
				FishingFloat oldFloat = FindFloat(ref st);
				if (oldFloat != null)
				{
					ZNetScene.instance.Destroy(oldFloat.gameObject);
				}
				int baitBefore = st.p.GetInventory().CountItems("$item_fishingbait_ocean", -1, true);
				string how = "instantiated";
				// Places the float 4 m in front of the player and 1 m up.
				GameObject floatObject = UnityEngine.Object.Instantiate(floatSource, st.p.transform.position + st.p.transform.forward * 4f + Vector3.up, Quaternion.identity);
				if (!floatObject.activeSelf)
				{
					floatObject.SetActive(true);
				}
				FishingFloat fishingFloat = floatObject.GetComponent<FishingFloat>();
				ItemDrop.ItemData bait = CraftFisher.CastBait(st.p, rod) ?? st.p.GetInventory().GetAmmoItem(rod.m_shared.m_ammoType, null);
				// Setup needs a float with a network view, a ZDO and bait. Otherwise the code
				// falls back to a real rod cast and polls every 0.1 s, for up to 2.5 s, for a
				// float.
				if (fishingFloat != null && fishingFloat.m_nview != null && fishingFloat.m_nview.GetZDO() != null && bait != null)
				{
					fishingFloat.Setup(st.p, Vector3.zero, 0f, null, rod, bait);
				}
				else
				{
					Line(string.Format("  t1282 {0} perk: instantiated float has no ZDO (float {1}, view {2}) - casting the rod", withPerk ? "with" : "without", fishingFloat != null, fishingFloat?.m_nview != null));
					ZNetScene.instance.Destroy(floatObject);
					how = "cast";
					st.p.StartAttack(null, false);
					float castUntil = Time.time + 2.5f;
					fishingFloat = null;
					while (fishingFloat == null && Time.time < castUntil)
					{
						yield return new WaitForSeconds(0.1f);
						fishingFloat = FindFloat(ref st);
					}
					floatObject = fishingFloat != null ? fishingFloat.gameObject : null;
				}

				ZDO zdo = fishingFloat?.m_nview?.GetZDO();
				hasZdo[pass] = zdo != null;
				free[pass] = CraftFisher.Free(fishingFloat);
				if (zdo != null)
				{
					// Runs 40 trials per fish so counts are compared rather than a single result.
					for (int i = 0; i < 40; i++)
					{
						if (CraftFisher.Bites(perch, fishingFloat))
						{
							perchBites[pass]++;
						}
						if (CraftFisher.Bites(coralCod, fishingFloat))
						{
							codBites[pass]++;
						}
					}
				}
				// Comparing the bait count with the earlier one shows whether making the float
				// used up bait.
				int baitAfter = st.p.GetInventory().CountItems("$item_fishingbait_ocean", -1, true);
				Line(string.Format("  t1282 {0} Native Bait ({1}): zdo {2}, float bait «{3}», free {4}, ocean bait in bag {5} -> {6}; Perch bites {7}/40, Coral Cod bites {8}/40", withPerk ? "with" : "without", how, zdo != null, fishingFloat?.GetBait(), free[pass], baitBefore, baitAfter, perchBites[pass], codBites[pass]));
				if (floatObject != null)
				{
					ZNetScene.instance.Destroy(floatObject);
				}
			}

			// Logs the values read when casting: the current NativeBait stat, the rod's skill and
			// ammo type, and whether the rod counts as a fishing rod.
			Line(string.Format("  t1282 read at cast: NativeBait {0:0.##}, rod skill {1}, ammo type «{2}», fish rod {3}", Progress.Current?.Stats?.Get(Stat.NativeBait), rod.m_shared.m_skillType, rod.m_shared.m_ammoType, ProjectileMods.IsFishingRod(null, rod)));
			// Without the perk, the float must not be free and Perch must never bite on ocean
			// bait. With the perk, the float must be free and both fish must bite at least once.
			Expect(hasZdo[0] && hasZdo[1] && !free[0] && perchBites[0] == 0 && free[1] && perchBites[1] > 0 && codBites[1] > 0, string.Format("t1282 only ocean bait in the bag: without Native Bait free {0}, Perch {1}/40; with it free {2}, Perch {3}/40, Coral Cod {4}/40 (expected False 0; True >0 >0)", free[0], perchBites[0], free[1], perchBites[1], codBites[1]), ref st);
		}
		// Removes the perk and the test items before the label checks.
		Rows(Array.Empty<Mod>());
		Clear(st.p);

		string areaText = XpPenaltyLabel.AreaText(12);
		// Accepts either the English or the Russian text for level 12.
		Expect(areaText == "Lvl 12" || areaText == "Ур. 12", "t1285 minimap label text '" + areaText + "' (expected 'Lvl 12' or the Russian label)", ref st);
		float labelUntil = Time.time + 3f;
		// Waits up to 3 s, one frame at a time, because the label may not be built yet.
		while (XpPenaltyLabel.AreaLabel == null && Time.time < labelUntil)
		{
			yield return null;
		}
		TMP_Text label = XpPenaltyLabel.AreaLabel;
		TMP_Text biomeName = Minimap.instance?.m_biomeNameSmall;
		if (label == null || biomeName == null)
		{
			st.bad++;
			Line(string.Format("  ! FAIL t1285 label not built (label {0}, biome {1})", label != null, biomeName != null));
		}
		else
		{
			// The font size must equal AreaFontSize of the biome name size and be smaller than it.
			// Auto-sizing must be off, because TextMeshPro auto-sizing would change fontSize.
			Expect(!label.enableAutoSizing && Mathf.Abs(label.fontSize - XpPenaltyLabel.AreaFontSize(biomeName.fontSize)) < 0.01f && label.fontSize < biomeName.fontSize, string.Format("t1285 minimap label «{0}» font {1:0.#} vs biome name {2:0.#}, autosize {3} (expected {4:0.#}, smaller, False)", label.text, label.fontSize, biomeName.fontSize, label.enableAutoSizing, XpPenaltyLabel.AreaFontSize(biomeName.fontSize)), ref st);
		}
		// Prints OK only when no check failed, otherwise the number of failures.
		Line("  fix1281: " + (st.bad == 0 ? "OK" : st.bad.ToString() + " problem(s)"));
		errStopped = true;
		Line("  errors: " + ErrStop());
		}
		finally
		{
			// Stops the error capture if the run ended before the summary line.
			if (!errStopped)
			{
				ErrStop();
			}
		}
	}
}
