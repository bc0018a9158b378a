/*
 * Runs a coroutine self-test that gives the player a fixed set of stat rows and gear, opens the
 * equipment window's stats sheet, and compares what the sheet shows with figures taken from real
 * blows and live attacks. Two structs carry the shared state: run holds the player, the problem
 * count and the spawned dummy, and view holds the facing direction and the current stats view.
 * Both are passed by ref into Check, LiveCrit and RowHover. The steps run in a fixed order: enable
 * the module, apply the rows, equip gear, spawn the dummy, open the window, then check unarmed,
 * bow and sword in turn. A finally block undoes the patch, the rows, the dummy and the window
 * before the summary is printed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
	public static partial class SelfTest
	{
		/// <summary>
		/// Runs over several frames, so each check follows a yield that gives the game time to
		/// apply the change before it.
		/// </summary>
		public static IEnumerator SheetLoadouts(Player p)
		{
			SheetRun run = default(SheetRun);
			SheetView view = default(SheetView);
			run.p = p;
			ErrStart();
			run.bad = 0;
			// Turns the gear module on if it is off. Nothing below turns it back off.
			if (!PassiveTree.Gear.Module.Enabled.Value)
			{
				PassiveTree.Gear.Module.Enabled.Value = true;
				yield return W(1f);
			}
			Clear(run.p);
			// The sword line's expected "75" below is the general 0.5 crit plus the sword-only
			// 0.25.
			List<Mod> rows = new List<Mod>
			{
				SubjectMod(Stat.CritChance, LumShare, Subject.Bows),
				SubjectMod(Stat.CritChance, 0.5f),
				new Mod(Stat.CritDamagePct, 0.3f, false),
				new Mod(Stat.AttackSpeedPct, 0.2f, false),
				new Mod(Stat.DamagePct, 0.4f, false),
				SubjectMod(Stat.CritChance, 0.25f, Subject.Swords)
			};
			run.dummy = null;
			// Created before the try so that the finally block can call UnpatchSelf, which removes
			// the tooltip patch added later.
			HarmonyLib.Harmony harmony = new HarmonyLib.Harmony("pov.selftest.sheetloadout");
			string errors = null;
			try
			{
				Rows(rows.ToArray());
				yield return W(0.4f);

				ItemDrop.ItemData chest = Give(run.p, "ArmorBronzeChest");
				if (chest != null)
				{
					run.p.EquipItem(chest);
				}
				ItemDrop.ItemData helmet = Give(run.p, "HelmetBronze");
				if (helmet != null)
				{
					run.p.EquipItem(helmet);
				}
				ItemDrop.ItemData bow = Give(run.p, "BowFineWood");
				ItemDrop.ItemData sword = Give(run.p, "SwordIron");
				Give(run.p, "ArrowWood");
				// Recomputes stats so that the new rows and the worn chest and helmet are included
				// before the sheet reads them.
				Progress.Current.RecomputeStats();
				yield return W(0.3f);

				view.fwd = run.p.transform.forward;
				// Places the dummy 3 units ahead, facing the player. Its very large health lets
				// many test blows land without killing it.
				run.dummy = RcSpawn("Greydwarf", run.p.transform.position + view.fwd * 3f, -view.fwd);
				if (run.dummy != null)
				{
					run.dummy.SetMaxHealth(1000000f);
					run.dummy.SetHealth(1000000f);
					Calm(new List<Character> { run.dummy });
				}
				InventoryGui gui = InventoryGui.instance;
				gui.Show(null);
				yield return W(1.5f);

				PassiveTree.Gear.Sheet sheet = PassiveTree.Gear.Module.CurrentSheet;
				Check(sheet != null && sheet.Alive, "equipment window open", ref run);
				// Ending here still runs the finally cleanup.
				if (sheet == null)
				{
					yield break;
				}
				sheet.LayerButton(true).onClick.Invoke();
				// Switches the layer and opens character tab 2 before StatsSheet is read.
				sheet.CharTabButtonOf(2).onClick.Invoke();
				yield return W(0.8f);

				view.view = sheet.StatsSheet;
				view.view.SelectTab("Damage");
				view.view.ForceRefresh(run.p);
				yield return W(0.3f);

				// Three unarmed figures must agree within 0.0001: the sheet's value with no
				// subject, a real blow from LiveCrit, and the sources added together.
				float unarmed = PassiveTree.UI.CharacterSheet.CritChanceForTest(run.p, null, out float unarmedSources);
				float unarmedBlow = LiveCrit(Skills.SkillType.Unarmed, false, ref run, ref view);
				Check(view.view.RowValue("auto:CritChance") == PctText(unarmed) && Mathf.Abs(unarmedBlow - unarmed) < 0.0001f && Mathf.Abs(unarmedSources - unarmed) < 0.0001f, $"unarmed: crit line {view.view.RowValue("auto:CritChance")}, sheet {unarmed:0.####}, real blow {unarmedBlow:0.####}, sources put together {unarmedSources:0.####}", ref run);
				string bowLine = view.view.RowValue("auto:CritChance:Bows") ?? "";
				// Only the fixed text before the first "{" of the not-held template is compared,
				// because the placeholders are filled with item names.
				Check(bowLine.Contains("140") && RowHover("auto:CritChance:Bows", ref view).Contains(L.Id("charsheet.loadout.not-held", "Only {0}. In hand now: {1}.").Split('{')[0].Trim()), "unarmed: the bow line keeps its modifiers «" + view.view.RowLabel("auto:CritChance:Bows") + " " + bowLine + "» and says what it waits for: " + RowHover("auto:CritChance:Bows", ref view), ref run);
				yield return Wield(run.p, bow, 4f);
				yield return W(0.6f);

				float bowCrit = PassiveTree.UI.CharacterSheet.CritChanceForTest(run.p, new Subject[] { Subject.Bows }, out float bowSources);
				float bowBlow = LiveCrit(Skills.SkillType.Bows, true, ref run, ref view);
				// No ForceRefresh is called after wielding the bow, so this confirms that the
				// sheet redraws both lines by itself.
				Check(view.view.RowValue("auto:CritChance:Bows") == PctText(bowCrit) && view.view.RowValue("auto:CritChance") == PctText(bowCrit), "bow in hand, redrawn without a forced refresh: bow line " + view.view.RowValue("auto:CritChance:Bows") + ", generic line " + view.view.RowValue("auto:CritChance") + ", sheet " + PctText(bowCrit), ref run);
				Check(Mathf.Abs(bowBlow - bowCrit) < 0.0001f && Mathf.Abs(bowSources - bowCrit) < 0.0001f && bowCrit > unarmed, $"bow: real blow {bowBlow:0.####} = sheet {bowCrit:0.####} = sources put together {bowSources:0.####} (> unarmed {unarmed:0.####})", ref run);
				string bowHover = RowHover("auto:CritChance:Bows", ref view);
				Check(bowHover.Contains(Localization.instance.Localize(bow.m_shared.m_name)) && bowHover.Contains(L.Id("charsheet.loadout.weapon-base", "Weapon base")) && bowHover.Contains("+140%"), "bow: the hover names the bow, its base and the bow rows: " + bowHover, ref run);
				Check((view.view.RowValue("auto:CritChance:Swords") ?? "").Contains("75") && RowHover("auto:CritChance:Swords", ref view).Contains(Localization.instance.Localize(bow.m_shared.m_name)), "bow: the sword line keeps its modifiers: " + view.view.RowValue("auto:CritChance:Swords") + " / " + RowHover("auto:CritChance:Swords", ref view), ref run);
				// Adds Runes1480Hold as a prefix on UITooltip.LateUpdate for the hover
				// screenshots. The patch stays until the finally block.
				harmony.Patch(AccessTools.Method(typeof(UITooltip), "LateUpdate"), new HarmonyMethod(typeof(SelfTest), "Runes1480Hold"));
				yield return HoverShot(view.view, "auto:CritChance:Bows", "sheetloadout-bow");

				yield return Wield(run.p, sword, 4f);
				yield return W(0.6f);

				float swordCrit = PassiveTree.UI.CharacterSheet.CritChanceForTest(run.p, null, out float swordSources);
				float swordBlow = LiveCrit(Skills.SkillType.Swords, false, ref run, ref view);
				Check(view.view.RowValue("auto:CritChance") == PctText(swordCrit) && view.view.RowValue("auto:CritChance:Swords") == PctText(swordCrit) && Mathf.Abs(swordBlow - swordCrit) < 0.0001f && Mathf.Abs(swordSources - swordCrit) < 0.0001f, $"sword: generic {view.view.RowValue("auto:CritChance")}, sword line {view.view.RowValue("auto:CritChance:Swords")}, sheet {swordCrit:0.####}, real blow {swordBlow:0.####}, sources {swordSources:0.####}", ref run);
				// With the sword in hand, the bow line must no longer end with the bow crit value,
				// and its hover must name the sword.
				Check(!(view.view.RowValue("auto:CritChance:Bows") ?? "").EndsWith(PctText(bowCrit)) && RowHover("auto:CritChance:Bows", ref view).Contains(Localization.instance.Localize(sword.m_shared.m_name)), "sword: the bow line is back to its modifiers " + view.view.RowValue("auto:CritChance:Bows") + ": " + RowHover("auto:CritChance:Bows", ref view), ref run);
				yield return HoverShot(view.view, "auto:CritChance", "sheetloadout-sword");

				// The multiplier text is read before the crit chance 1 row is added.
				string critMultiplier = view.view.RowValue("auto:CritDamagePct") ?? "";
				// Appends a crit chance of 1 so that the test blows below land as criticals.
				Rows(rows.Concat(new Mod[] { new Mod(Stat.CritChance, 1f, false) }).ToArray());
				yield return W(0.4f);

				float multiplier = -1f;
				// Sends up to 20 blows. Each one sets LastMultiplier to -1 before Damage, and the
				// loop stops once a blow leaves it non-negative. If there is no dummy, it stays -1
				// and the check fails.
				for (int tries = 0; tries < 20 && run.dummy != null && multiplier < 0f; multiplier = CriticalHits.LastMultiplier, tries++)
				{
					HitData hit = new HitData
					{
						m_skill = Skills.SkillType.Swords,
						m_point = run.dummy.GetCenterPoint(),
						m_dir = view.fwd
					};
					hit.m_damage.m_slash = 1f;
					hit.SetAttacker(run.p);
					CriticalHits.Remember(hit, 1f, false);
					CriticalHits.LastMultiplier = -1f;
					run.dummy.Damage(hit);
				}
				// Formats with the invariant culture, so a multiplier of 1.5 must appear as
				// "×1.5".
				Check(critMultiplier == "×" + multiplier.ToString("0.##", CultureInfo.InvariantCulture), $"sword: crit multiplier line {critMultiplier}, a real critical blow ×{multiplier:0.###}", ref run);
				// Restores the rows without the added crit chance.
				Rows(rows.ToArray());
				yield return W(0.4f);

				StatSet stats = Progress.Current.Stats;
				view.view.ForceRefresh(run.p);
				yield return W(0.2f);

				// Builds the blow for the weapon in hand and adds its base m_damage to each
				// DamageModel type. The sheet's damage row must show this sum to one decimal.
				HitData blow = PassiveTree.UI.CharacterSheet.Hand.Of(run.p, stats).Blow(false, null);
				float total = 0f;
				if (blow != null)
				{
					HitData.DamageTypes damage = blow.m_damage;
					total = damage.m_damage;
					foreach (DmgType type in DamageModel.All)
					{
						total += DamageModel.Get(ref damage, type);
					}
				}
				Check(view.view.RowValue("auto:DamagePct") == total.ToString("0.#", CultureInfo.InvariantCulture), $"sword: damage line {view.view.RowValue("auto:DamagePct")} = the blow's own function {total:0.#} (tooltip total {Preview.Total(sword, stats, null):0.#})", ref run);
				PassiveTree.UI.CharacterSheet.Hand hand = PassiveTree.UI.CharacterSheet.Hand.Of(run.p, stats);
				// Computes the expected swing factor for the sword, taking the slam and harvest
				// flags from the sword's attack.
				float swing = Effects.SwingFactor(run.p, stats, sword, hand.Profile, hand.Profile.Combat, false, false, Slams.IsSlam(sword.m_shared.m_attack), sword.m_shared.m_attack.m_harvest);
				string pace = view.view.RowValue("auto:AttackSpeedPct") ?? "";
				// Hides the window before the real attack starts.
				gui.Hide();
				yield return W(0.5f);

				float live = -1f;
				// Polls for up to 30 frames. Once the player is in an attack, it waits two more
				// frames and then reads AttackSpeedFactor. If the attack never starts, live stays
				// -1 and the check fails.
				if (run.p.StartAttack(null, false))
				{
					for (int frame = 0; frame < 30 && live < 0f; frame++)
					{
						yield return null;
						if (run.p.InAttack())
						{
							yield return null;
							yield return null;
							live = Effects.AttackSpeedFactor;
						}
					}
				}
				// The live factor must match within 0.001 and be above 1.15, and the pace text
				// must contain "/".
				Check(Mathf.Abs(live - swing) < 0.001f && swing > 1.15f && pace.Contains("/"), $"sword: the sheet's pace {pace} uses the factor ×{swing:0.###}, the live swing plays at ×{live:0.###}", ref run);
				yield return W(ArenaFlat);

				gui.Show(null);
				yield return W(1f);

				// The sheet is looked up again after the window reopens instead of reusing the
				// earlier reference.
				sheet = PassiveTree.Gear.Module.CurrentSheet;
				sheet.LayerButton(true).onClick.Invoke();
				sheet.CharTabButtonOf(2).onClick.Invoke();
				yield return W(0.6f);

				view.view = sheet.StatsSheet;
				view.view.ForceRefresh(run.p);
				yield return W(0.2f);

				// Joins the tooltip's lines with " | " so the message stays on one line.
				string armour = (view.view.TileTip("defences", 0) ?? "").Replace("\n", " | ");
				Check(chest != null && armour.Contains(Localization.instance.Localize(chest.m_shared.m_name)), "the armour hover names the worn chest: " + armour, ref run);
				// While the stamp is set to Equipment with the helmet, the added sword crit row is
				// credited to the helmet. Resetting the stamp keeps later rows from being credited
				// to it.
				stats.Stamp = StatSource.Equipment;
				stats.StampItem = helmet;
				stats.AddAll(new Mod[] { SubjectMod(Stat.CritChance, 0.15f, Subject.Swords) });
				stats.Stamp = StatSource.Other;
				stats.StampItem = null;
				view.view.ForceRefresh(run.p);
				yield return W(0.2f);

				string swordHover = RowHover("auto:CritChance:Swords", ref view);
				Check(helmet != null && swordHover.Contains(Localization.instance.Localize(helmet.m_shared.m_name)) && swordHover.Contains("+15%"), "a worn piece's own row is named in the sword line's hover: " + swordHover, ref run);
				int carried = 0;
				int implicitRows = 0;
				string missed = "";
				// Normalizes each implicit mod of each worn item with Attrs.Normalize, then counts
				// it as carried if SourceRows reports any matching row whose item is that same
				// item. Rows that are not matched are listed with their key, form, overs, per and
				// from.
				foreach (ItemDrop.ItemData it in PassiveTree.Loot.GearEvaluator.WornGear(run.p))
				{
					foreach (Mod implicitMod in Implicits.Mods(it))
					{
						implicitRows++;
						Mod row = implicitMod;
						var (key, form) = Attrs.Normalize(row.Key, row.Form);
						row.Key = key;
						row.Form = form;
						bool mine = false;
						stats.SourceRows(row, (StatSource g, ItemDrop.ItemData item, Form f, float v) =>
						{
							if (item == it)
							{
								mine = true;
							}
						});
						if (mine)
						{
							carried++;
						}
						else
						{
							missed += $" | missed {row.Key}/{row.Form}/{((row.Overs == null) ? "-" : string.Join(",", row.Overs))}/{row.Per}/{row.From}";
						}
					}
				}
				// Passes when the gear has no implicits at all.
				Check(implicitRows == 0 || carried == implicitRows, $"every implicit row of the worn gear carries its item ({carried}/{implicitRows}){missed}", ref run);
				// Rebuilds the stats after the direct AddAll above.
				Progress.Current.RecomputeStats();
				yield return W(0.3f);

				view.view.SelectTab("Defence");
				view.view.ForceRefresh(run.p);
				yield return Shot("sheetloadout-defence", 0.4f);
			}
			finally
			{
				// Cleanup runs in this order whether the body finishes, breaks early or throws:
				// unpatch, hide the tooltip, clear the rows, destroy the dummy, hide the window,
				// and collect the errors gathered since ErrStart.
				harmony.UnpatchSelf();
				UITooltip.HideTooltip();
				Rows();
				if (run.dummy != null)
				{
					ZNetScene.instance.Destroy(run.dummy.gameObject);
				}
				InventoryGui.instance.Hide();
				errors = ErrStop();
			}
			// Reports OK only when run.bad is zero, followed by the collected errors.
			Line("  sheetloadout: " + ((run.bad == 0) ? "OK" : (run.bad + " problem(s)")));
			Line("  errors: " + errors);
		}
	}
}
