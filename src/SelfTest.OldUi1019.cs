/*
 * Three hand-written iterator state machines drive in-game self tests one step per MoveNext. Each
 * step does its work, puts a wait or screenshot object in its "current" field for the caller to
 * yield, and stores the number of the next case. Checks are reported through Ac or test.qka, and
 * any test setting changed along the way is put back before the run ends. clr summons three
 * minions, wears a unique ring and checks the ring's minion life, minion damage and
 * death-restoration rolls against measured blows and healing. clt checks inventory side plates,
 * Delete mode, the purse, salvage rows and tab, and how fortification gains from overheal behave.
 * clu holds fields and a Dispose that, only in some states, calls aihn before dropping its
 * references.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using HarmonyLib;
using PassiveTree.Gear;
using PassiveTree.Loot;
using PassiveTree.UI;
using UnityEngine;
using UnityEngine.UI;

namespace PassiveTree;

public static partial class SelfTest
{
	private sealed partial class clr : IEnumerator<object>, IDisposable, IEnumerator
	{
		object IEnumerator<object>.Current
		{
			[DebuggerHidden]
			get
			{
				return aifq;
			}
		}

		object IEnumerator.Current
		{
			[DebuggerHidden]
			get
			{
				return aifq;
			}
		}

		bool IEnumerator.MoveNext()
		{
			// Each case first sets aifp to -1, then stores the next yield value in aifq and the
			// next case in aifp. Returning false ends the run, and so does any unknown state,
			// including -1.
			switch (aifp)
			{
			default:
				return false;
			case 0:
				aifp = -1;
				// aifr is passed by ref to gko and gkp, so the player, the measured minion, the
				// forward vector and the foe it carries are shared by all later cases.
				aifr.p = p;
				Line("  -- Memorial Knot");
				Clear(aifr.p);
				EmptyRingCells(aifr.p);
				// A flat +2500 maximum eitr row, together with the 99999 eitr added after it,
				// keeps the staff able to call minions again in case 14.
				Rows(new Mod[1]
				{
					new Mod(Stat.MaxEitrFlat, 2500f)
					{
						Form = Form.Flat
					}
				});
				aifq = W(0.6f);
				aifp = 1;
				return true;
			case 1:
				aifp = -1;
				Effects.RecomputeFood(aifr.p);
				aifr.p.AddEitr(99999f);
				aifs = Give(aifr.p, "PT_StaffGraveCall");
				aifq = Wield(aifr.p, aifs, 4f);
				aifp = 2;
				return true;
			case 2:
				aifp = -1;
				aifq = W(ArenaFlat);
				aifp = 3;
				return true;
			case 3:
				aifp = -1;
				aifq = CallThralls(aifr.p, 3);
				aifp = 4;
				return true;
			case 4:
				aifp = -1;
				// Minions that were destroyed are dropped before counting. Indexes 0 to 2 are used
				// later, which is why at least three must remain.
				aift = called.Where((Character x) => (UnityEngine.Object)x != (UnityEngine.Object)null).ToList();
				foreach (Character minion in aift)
				{
					gkn(minion);
				}
				if (aift.Count < 3)
				{
					Ac(false, $"minions {aift.Count} of 3");
					// With fewer than three minions the run stops here, straight after the failed
					// check.
					return false;
				}
				aifr.m = aift[0];
				aifr.fwd = aifr.p.transform.forward;
				// The goblin stands 6 units ahead of the player, facing back toward it. Its health
				// is raised to 100000 so the blows measured against it never kill it.
				aifr.foe = RcSpawn("Goblin", aifr.p.transform.position + aifr.fwd * 6f, -aifr.fwd);
				Calm(new List<Character> { aifr.foe });
				aifr.foe.SetMaxHealth(100000f);
				aifr.foe.SetHealth(100000f);
				foreach (Character minion2 in aift)
				{
					// Minions stop hunting the player so that only the goblin draws their blows.
					minion2.GetComponent<BaseAI>()?.SetHuntPlayer(false);
				}
				aifr.m.SetHealth(aifr.m.GetMaxHealth());
				aifq = W(0.1f);
				aifp = 5;
				return true;
			case 5:
				aifp = -1;
				// These are the baselines before the ring: aifu is the first minion's blow and
				// aifv its health factor. The three rolls are read from the ring item itself.
				aifu = gko(ref aifr);
				aifv = CreatureBonuses.HealthFactor(aifr.m);
				aifw = U3Give(aifr.p, "PT_Unique_RingLastWatch");
				aifx = U3Roll(aifw, "unique.minion-life");
				aify = U3Roll(aifw, "unique.minion-damage");
				aifz = U3Roll(aifw, "unique.minion-death-restore");
				// If the ring cannot be placed, every later step would measure nothing, so the run
				// records a failure and skips to cleanup.
				if (!UtilitySlots.PutRing(aifr.p, aifw))
				{
					Ac(false, "ring not worn");
					aifq = null;
					aifp = 20;
					return true;
				}
				aifq = W(4f);
				aifp = 6;
				return true;
			case 6:
			{
				aifp = -1;
				U3Tooltip(aifw, UniqueGear.Find("PT_Unique_RingLastWatch"));
				aifr.m.SetHealth(aifr.m.GetMaxHealth());
				aifq = W(0.1f);
				aifp = 7;
				return true;
			}
			case 7:
			{
				aifp = -1;
				aiga = gko(ref aifr);
				// For example, with factor 1.0 before the ring and a 30% life roll, the check
				// expects about 1.3, allowing ±0.1.
				float num = CreatureBonuses.HealthFactor(aifr.m);
				Ac(Mathf.Abs(num - aifv - aifx / 100f) < 0.1f, $"minion health: roll {aifx:0}%, factor ×{aifv:0.##} -> ×{num:0.##} (+{(num - aifv) * 100f:0}%: the row and its implicit's attributes)");
				// The blow gain is compared on a 100 scale. With a blow of 40 before the ring and
				// a 25% roll, the check passes for any new blow from 55 to 75.
				Ac(Mathf.Abs((aiga - aifu) / 100f - aify / 100f) < 0.1f, $"minion damage: roll {aify:0}%, blow {aifu:0.#} -> {aiga:0.#} of 100");
				aifr.m.SetHealth(aifr.m.GetMaxHealth());
				// The player drops to 20% health while the minion stays full. The next check
				// proves the player's low health gives the minion no damage multiplier and no
				// low-health rows.
				aifr.p.SetHealth(aifr.p.GetMaxHealth() * 0.2f);
				aifq = W(ArenaFlat);
				aifp = 8;
				return true;
			}
			case 8:
			{
				aifp = -1;
				float num2 = gko(ref aifr);
				float num3 = CreatureBonuses.DamageMore(aifr.m);
				bool flag = CreatureBonuses.LowHealthRows(aifr.m);
				// The low-health multiplier must be exactly 1, there must be no rows, and the blow
				// must rise by less than 10% over aiga.
				Ac(Mathf.Approximately(num3, 1f) && !flag && num2 / aiga < 1.1f, $"your own low health is not the minion's: ×{num3:0.##}, marked {flag}, blow {num2:0.#} of {aiga:0.#}");
				aifr.p.SetHealth(aifr.p.GetMaxHealth());
				// Now the minion itself drops to 30% health, so its own low-health bonus and mark
				// should apply.
				aifr.m.SetHealth(aifr.m.GetMaxHealth() * 0.3f);
				aifq = W(0.6f);
				aifp = 9;
				return true;
			}
			case 9:
			{
				aifp = -1;
				float num4 = gko(ref aifr);
				aigb = aifr.m.GetComponent<MinionLife>();
				// The blow ratio against the full-health blow must lie within LumClipMax of
				// ArenaFlat, and the minion's MinionLife component must show the mark.
				Ac(Mathf.Abs(num4 / aiga - ArenaFlat) < LumClipMax, $"the minion on low health: blow {num4:0.#}, ×{num4 / aiga:0.##} (expected ×1.2)");
				Ac(CreatureBonuses.LowHealthRows(aifr.m) && aigb.LowMarked, $"its mark burns: rows {CreatureBonuses.LowHealthRows(aifr.m)}, mark {aigb.LowMarked}");
				aifr.m.SetHealth(aifr.m.GetMaxHealth());
				aifq = W(0.6f);
				aifp = 10;
				return true;
			}
			case 10:
				aifp = -1;
				{
					float num5 = gko(ref aifr);
					// After healing to full, the blow must return to within 0.5 of aiga and the
					// mark must clear.
					Ac(Mathf.Abs(num5 - aiga) < 0.5f && !aigb.LowMarked, $"healed: blow {num5:0.#}, mark gone {!aigb.LowMarked}");
					aifr.p.SetHealth(aifr.p.GetMaxHealth() * 0.4f);
					// Cooldowns and UniqueOps are reset here so that earlier activity cannot make
					// the sacrifice look as if it started a restoration.
					OwnerCooldowns.Reset(aifr.p, "cd:", true);
					UniqueOps.Clear();
					MinionSacrifice.Sacrifice(aifr.p, aift[2]);
					aifq = W(0.4f);
					aifp = 11;
					return true;
				}
			case 11:
				aifp = -1;
				Ac(!UniqueOps.Recovering(aifr.p), "sacrifice heals nothing");
				aigc = aift[1];
				// Setting pt_minion_life to 0.01 on the minion's ZDO lets its life run out by
				// itself. That death, like the sacrifice, must not start a restoration.
				aigc.GetComponent<ZNetView>().GetZDO().Set("pt_minion_life", 0.01f);
				aifq = W(0.8f);
				aifp = 12;
				return true;
			case 12:
				aifp = -1;
				Ac(!UniqueOps.Recovering(aifr.p), "a minion that ran out heals nothing (it is " + (((UnityEngine.Object)aigc == (UnityEngine.Object)null) ? "gone" : "still there") + ")");
				// The cue counter at index 46 and the delivered health are snapshotted before the
				// minion is killed, so both later checks measure only what this kill adds.
				aigd = WaveFx.Shown[46];
				aige = UniqueOps.DeliveredHealth;
				gkp(aifr.m, ref aifr);
				aifq = W(0.4f);
				aifp = 13;
				return true;
			case 13:
			{
				aifp = -1;
				string state = UniqueOps.State;
				Ac(UniqueOps.Recovering(aifr.p) && WaveFx.Shown[46] > aigd, $"killed by an enemy: restoration runs ({state}), its cue shown {WaveFx.Shown[46] - aigd}");
				aifq = W(3f);
				aifp = 14;
				return true;
			}
			case 14:
			{
				aifp = -1;
				float num6 = UniqueOps.DeliveredHealth - aige;
				// Expected healing is max health × roll / 100. With 200 maximum health and a 20%
				// roll that is 40, and the check allows 40 × 0.1 + 0.5 = 4.5 either way.
				float num7 = aifr.p.GetMaxHealth() * aifz / 100f;
				Ac(Mathf.Abs(num6 - num7) < num7 * 0.1f + 0.5f, $"{aifz:0}% of maximum health over 3 s: {num6:0.#} of {num7:0.#}");
				aifr.p.AddEitr(99999f);
				aifq = CallThralls(aifr.p, 3);
				aifp = 15;
				return true;
			}
			case 15:
				aifp = -1;
				// A fresh batch of three minions is used for the cooldown test. If fewer than
				// three arrive, the run still waits 3.2 s before cleanup.
				aift = called.Where((Character x) => (UnityEngine.Object)x != (UnityEngine.Object)null).ToList();
				foreach (Character minion3 in aift)
				{
					gkn(minion3);
				}
				if (aift.Count >= 3)
				{
					OwnerCooldowns.Reset(aifr.p, "cd:", true);
					UniqueOps.Clear();
					aifr.p.SetHealth(aifr.p.GetMaxHealth() * 0.4f);
					gkp(aift[0], ref aifr);
					aifq = W(0.25f);
					aifp = 16;
					return true;
				}
				Ac(false, "could not call three more minions");
				aifq = W(3.2f);
				aifp = 20;
				return true;
			case 16:
				aifp = -1;
				aigf = UniqueOps.State;
				gkp(aift[1], ref aifr);
				aifq = W(0.25f);
				aifp = 17;
				return true;
			case 17:
			{
				aifp = -1;
				string state2 = UniqueOps.State;
				// The second death comes 0.25 s after the first. It must leave a single running
				// restoration whose remaining time, read by Left, has only shrunk.
				Ac(aigf.StartsWith("1 running") && state2.StartsWith("1 running") && Left(state2) < Left(aigf), "a death inside the 2 s cooldown adds nothing: " + aigf + " -> " + state2);
				// This wait puts the third death about 2.2 s after the first one: 0.25 + 0.25 +
				// 1.7.
				aifq = W(1.7f);
				aifp = 18;
				return true;
			}
			case 18:
				aifp = -1;
				gkp(aift[2], ref aifr);
				aifq = W(0.25f);
				aifp = 19;
				return true;
			case 19:
			{
				aifp = -1;
				string state3 = UniqueOps.State;
				// Past the cooldown, the third death must refresh the single restoration. Its
				// remaining time must be back to no more than 0.5 s above the first reading.
				Ac(state3.StartsWith("1 running") && Left(state3) <= Left(aigf) + 0.5f, "past the cooldown it refreshes, one restoration: " + state3 + " (first " + aigf + ")");
				aigf = null;
				aifq = W(3.2f);
				aifp = 20;
				return true;
			}
			case 20:
				aifp = -1;
				// Cleanup runs on success and after either early jump. It removes the minions, the
				// goblin, the ring, the staff, and restores the player's health.
				Unsummon(MinionHud.Mine(aifr.p));
				if ((UnityEngine.Object)aifr.foe != (UnityEngine.Object)null)
				{
					ZNetScene.instance.Destroy(aifr.foe.gameObject);
				}
				EmptyRingCells(aifr.p);
				aifr.p.GetInventory().RemoveItem(aifw);
				aifr.p.UnequipItem(aifs, triggerEquipEffects: false);
				aifr.p.GetInventory().RemoveItem(aifs);
				aifr.p.SetHealth(aifr.p.GetMaxHealth());
				return false;
			}
		}

		[DebuggerHidden]
		void IEnumerator.Reset()
		{
			throw new NotSupportedException();
		}
	}

	private sealed class clt : IEnumerator<object>, IDisposable, IEnumerator
	{
		/// <summary>
		/// The state is -1 while a step runs and -2 after Dispose. Cases 24 and 25 are reached only
		/// through Overheal.
		/// </summary>
		private int state;

		private object current;

		public Player p;

		private zv test;

		/// <summary>
		/// The caller's Wallet.Gate is kept here and cleared for the purse test, then put back in
		/// case 15.
		/// </summary>
		private Func<Player, bool> gate;

		private ItemDrop.ItemData wood;

		private ItemDrop.ItemData stone;

		private bool modeOn;

		private bool asked;

		private bool carriedAsked;

		private int coins;

		private PursePlate purse;

		private bool purseTook;

		private GameObject bench;

		private float share;

		private float fortAtOnce;

		private int overheals;

		object IEnumerator<object>.Current
		{
			[DebuggerHidden]
			get
			{
				return current;
			}
		}

		object IEnumerator.Current
		{
			[DebuggerHidden]
			get
			{
				return current;
			}
		}

		[DebuggerHidden]
		public clt(int state)
		{
			this.state = state;
		}

		[DebuggerHidden]
		void IDisposable.Dispose()
		{
			test = null;
			gate = null;
			wood = null;
			stone = null;
			purse = null;
			bench = null;
			state = -2;
		}

		bool IEnumerator.MoveNext()
		{
			switch (state)
			{
			default:
				return false;
			case 0:
				state = -1;
				// ErrStart here pairs with ErrStop in the final case, whose result is printed as
				// the run's error line. test.bad counts failed checks.
				test = new zv();
				test.p = p;
				ErrStart();
				test.bad = 0;
				test.gui = InventoryGui.instance;
				test.inv = test.p.GetInventory();
				Clear(test.p);
				Rows(Array.Empty<Mod>());
				current = W(0.3f);
				state = 1;
				return true;
			case 1:
				state = -1;
				gate = Wallet.Gate;
				Wallet.Gate = null;
				test.gui.Show(null, 1);
				current = W(ArenaFlat);
				state = 2;
				return true;
			case 2:
			{
				state = -1;
				test.weight = (RectTransform)test.gui.m_weight.transform.parent;
				test.panel = test.weight.parent;
				Line($"  plates: columned {SidePlates.Columned}; {test.qkb("TrashMode")}; {test.qkb("Armour")}; {test.qkb("Purse")}; {test.qkb("Weight")}");
				string text = test.qkc("TrashMode");
				string text2 = test.qkc("Purse");
				// gka must accept the raycast result over the Delete plate. For the purse, "-"
				// also passes, which covers the case with no purse plate.
				test.qka(gka(text), "t1359 raycast over Delete: " + text + " (expected the plate first, marked *)");
				test.qka(text2 == "-" || gka(text2), "t1360 raycast over the purse: " + text2 + " (expected the plate first, marked *)");
				current = Shot("ui-plates", 0.3f);
				state = 3;
				return true;
			}
			case 3:
				state = -1;
				wood = Give(test.p, "Wood");
				stone = Give(test.p, "Stone");
				current = W(0.2f);
				state = 4;
				return true;
			case 4:
				state = -1;
				// Press enters Delete mode, Toggle marks the wood, and a second Press opens the
				// question. The null yields let one frame pass between each action.
				TrashMode.Press();
				current = null;
				state = 5;
				return true;
			case 5:
				state = -1;
				modeOn = TrashMode.Active;
				TrashMode.Toggle(wood);
				current = null;
				state = 6;
				return true;
			case 6:
				state = -1;
				TrashMode.Press();
				current = W(0.4f);
				state = 7;
				return true;
			case 7:
				state = -1;
				asked = TrashMode.PopupOpen;
				current = Shot("ui-delete-ask", 0.2f);
				state = 8;
				return true;
			case 8:
				state = -1;
				TrashMode.Accept();
				current = W(0.3f);
				state = 9;
				return true;
			case 9:
				state = -1;
				// Only the marked wood may be gone. The stone must stay, and the mode must switch
				// off after Accept.
				test.qka(modeOn && asked && !test.inv.ContainsItem(wood) && test.inv.ContainsItem(stone) && !TrashMode.Active, $"t1359 Delete: mode on {modeOn}, question {asked}, marked wood gone {!test.inv.ContainsItem(wood)}, stone kept {test.inv.ContainsItem(stone)}, mode off after {!TrashMode.Active}");
				// The whole stone stack is put on the cursor. Pressing Delete while carrying it
				// should mark the stone and ask about it.
				test.gui.SetupDragItem(stone, test.inv, stone.m_stack);
				current = null;
				state = 10;
				return true;
			case 10:
				state = -1;
				TrashMode.Press();
				current = W(0.4f);
				state = 11;
				return true;
			case 11:
				state = -1;
				carriedAsked = TrashMode.PopupOpen && TrashMode.IsMarked(stone);
				TrashMode.Decline();
				TrashMode.Exit();
				// The cursor is emptied after Decline and Exit so that the carried stack does not
				// leak into the purse test.
				test.gui.SetupDragItem(null, null, 1);
				current = null;
				state = 12;
				return true;
			case 12:
				state = -1;
				test.qka(carriedAsked && test.inv.ContainsItem(stone), $"t1359 a stone carried onto Delete is marked and asked about {carriedAsked}, kept after «no» {test.inv.ContainsItem(stone)}");
				test.inv.AddItem("Coins", 40, 1, 0, 0L, "", false, false);
				current = W(0.4f);
				state = 13;
				return true;
			case 13:
			{
				state = -1;
				coins = Wallet.Total(test.p);
				Sheet currentSheet = Module.CurrentSheet;
				// The purse plate is read from the sheet's private "purse" field through Harmony's
				// Traverse. If there is no current sheet, it stays null and the purse check fails.
				purse = ((currentSheet != null) ? Traverse.Create(currentSheet).Field("purse").GetValue<PursePlate>() : null);
				purse?.Press();
				current = W(0.4f);
				state = 14;
				return true;
			}
			case 14:
				state = -1;
				// A purse click counts as taking coins if either coins land on the cursor or the
				// split dialog opens.
				purseTook = (test.gui.m_dragItem != null && Gear.State.Prefab(test.gui.m_dragItem) == "Coins") || (purse != null && purse.SplitOpen);
				current = Shot("ui-purse-take", 0.2f);
				state = 15;
				return true;
			case 15:
				state = -1;
				if (purse != null && purse.SplitOpen)
				{
					test.gui.m_splitDialog.gameObject.SetActive(false);
				}
				test.gui.SetupDragItem(null, null, 1);
				Wallet.Gate = gate;
				// A purse holding no coins passes as long as the plate exists, since a click then
				// has nothing to take.
				test.qka(purse != null && (coins == 0 || purseTook), $"t1360 purse: {coins} coins in it, a click puts coins on the cursor or opens the split {purseTook}");
				test.gui.Hide();
				current = W(0.3f);
				state = 16;
				return true;
			case 16:
			{
				state = -1;
				Clear(test.p);
				GameObject prefab = ZNetScene.instance.GetPrefab("piece_workbench");
				// A workbench is spawned 2 units in front of the player, giving the crafting panel
				// a station for the salvage rows.
				bench = UnityEngine.Object.Instantiate(prefab, test.p.transform.position + Fw(test.p) * 2f, Quaternion.identity);
				current = W(0.8f);
				state = 17;
				return true;
			}
			case 17:
				state = -1;
				test.st = bench.GetComponentInChildren<CraftingStation>();
				test.plain = Give(test.p, "Club");
				test.magic = Give(test.p, "Club");
				test.qke(test.plain, 2, 2);
				test.qke(test.magic, 3, 2);
				// Both items are clubs of the same prefab. Only their rarity differs, so any
				// colour difference between the rows comes from rarity.
				Rarity.Set(test.magic, ItemRarity.Magic);
				Rarity.Set(test.plain, ItemRarity.Common);
				test.qkd();
				test.gui.Show(null, 1);
				current = W(0.4f);
				state = 18;
				return true;
			case 18:
				state = -1;
				test.qkd();
				CraftSalvage.TestSalvaging(true);
				test.gui.UpdateCraftingPanel();
				current = W(0.4f);
				state = 19;
				return true;
			case 19:
			{
				state = -1;
				List<ValueTuple<ItemDrop.ItemData, Color>> source = test.gui.m_availableRecipes.Select((InventoryGui.RecipeDataPair e) => new ValueTuple<ItemDrop.ItemData, Color>(e.ItemData, CraftSalvage.TestRowHue(e.InterfaceElement))).ToList();
				ValueTuple<ItemDrop.ItemData, Color> magicRow = source.FirstOrDefault(test.qkf);
				ValueTuple<ItemDrop.ItemData, Color> plainRow = source.FirstOrDefault(test.qkg);
				// The magic and common rows must both be found and must have different colours.
				test.qka(magicRow.Item1 != null && plainRow.Item1 != null && magicRow.Item2 != plainRow.Item2, $"t1346 salvage rows: magic club colour {magicRow.Item2}, plain club {plainRow.Item2} (expected different)");
				Button tab = CraftSalvage.Tab;
				if ((UnityEngine.Object)tab != (UnityEngine.Object)null && (UnityEngine.Object)test.gui.m_tabUpgrade != (UnityEngine.Object)null)
				{
					float x = test.gui.m_tabUpgrade.GetComponent<RectTransform>().anchoredPosition.x;
					float x2 = tab.GetComponent<RectTransform>().anchoredPosition.x;
					// num3 is the spacing between the Craft and Upgrade tabs. With Craft at 0 and
					// Upgrade at 100, the salvage tab must sit in the range above 100 up to 410.
					float num3 = x - test.gui.m_tabCraft.GetComponent<RectTransform>().anchoredPosition.x;
					test.qka(x2 > x && x2 <= x + num3 * 3.1f, $"t1343 salvage tab at x {x2:0} (Upgrade {x:0}, step {num3:0}; expected right after Upgrade, not past the panel)");
				}
				current = Shot("ui-salvage", 0.3f);
				state = 20;
				return true;
			}
			case 20:
				state = -1;
				CraftSalvage.TestSalvaging(false);
				test.gui.Hide();
				UnityEngine.Object.Destroy(bench);
				Clear(test.p);
				current = W(0.3f);
				state = 21;
				return true;
			case 21:
				state = -1;
				Rows(new Mod[3]
				{
					new Mod(Stat.MasteryHealth1, 1f),
					new Mod(Stat.FortFlat, SweepRadius),
					new Mod(Stat.Restore, 0f)
					{
						Overs = new Subject[1] { Subject.OfFortification }
					}
				});
				current = W(0.4f);
				state = 22;
				return true;
			case 22:
				state = -1;
				// All current fortification is spent and health filled, so every later heal is
				// pure overheal and fortification starts from zero.
				NewResources.SpendFortification(NewResources.Fortification);
				test.p.SetHealth(test.p.GetMaxHealth());
				current = W(ArenaFlat);
				state = 23;
				return true;
			case 23:
				state = -1;
				// share is the tunable fraction of overheal turned into fortification. Overheal
				// then drives four heals of 10, one frame apart.
				share = Tunables.Of("overheal.fort-share");
				overheals = 0;
				return Overheal();
			case 24:
				state = -1;
				overheals++;
				return Overheal();
			case 25:
				state = -1;
				fortAtOnce = NewResources.Fortification;
				current = W(ArenaFlat);
				state = 26;
				return true;
			case 26:
				state = -1;
				// A tiny extra heal after the wait triggers the next gain, which should include
				// anything held back during the one-gain-a-second cooldown.
				test.p.Heal(0.01f, showText: false);
				current = W(0.2f);
				state = 27;
				return true;
			case 27:
			{
				state = -1;
				float num = NewResources.Fortification;
				// Passes if fortification reaches 95% of SweepRadius × share, or if it is within
				// 0.01 of FortMax.
				test.qka(num >= SweepRadius * share * 0.95f || num >= NewResources.FortMax - 0.01f, $"t1345 four overheals of 10 inside one second: fortification {fortAtOnce:0.##} at once, {num:0.##} after the next gain (expected {SweepRadius * share:0.##}: nothing lost to the one-gain-a-second cooldown)");
				Rows(new Mod[4]
				{
					new Mod(Stat.MasteryHealth1, 1f),
					new Mod(Stat.FortFlat, SweepRadius),
					new Mod(Stat.Restore, 0f)
					{
						Overs = new Subject[1] { Subject.OfFortification }
					},
					new Mod(Stat.EffectDurationPct, 1f)
				});
				current = W(1.3f);
				state = 28;
				return true;
			}
			case 28:
			{
				state = -1;
				NewResources.AddFortification(1f);
				// The remaining duration is read from the private "fortification" field's
				// Remaining method. It is 0 when no fortification exists.
				float num2 = ((NewResources.Fortification > 0f) ? Traverse.Create(typeof(NewResources)).Field("fortification").Method("Remaining", Time.time, NewResources.FortMax).GetValue<float>() : 0f);
				// With +100% effect duration, a base duration of 10 s must leave more than 15 s
				// remaining.
				test.qka(num2 > Tunables.Of("fortification.duration") * 1.5f, $"t1345 fortification lasts {num2:0.#} s with +100% effect duration (base {Tunables.Of("fortification.duration"):0.#} s)");
				Rows(Array.Empty<Mod>());
				Line("  t1348 (jewel zone contrast) and t1356 (pinned tooltip with Alt) - look in game; not shot here");
				Clear(test.p);
				Rows(Array.Empty<Mod>());
				Line("  ui1019: " + ((test.bad == 0) ? "OK" : (test.bad + " problem(s)")));
				Line("  errors: " + ErrStop());
				return false;
			}
			}
		}

		/// <summary>
		/// Heals only while fewer than four overheals are done. Starting from 0 in case 23 and
		/// counting up in case 24, the heals happen at counts 0 to 3, then case 25 follows.
		/// </summary>
		private bool Overheal()
		{
			if (overheals < 4)
			{
				test.p.Heal(10f, showText: false);
				current = null;
				state = 24;
				return true;
			}
			current = W(0.3f);
			state = 25;
			return true;
		}

		[DebuggerHidden]
		void IEnumerator.Reset()
		{
			// These iterators cannot be restarted, so Reset always throws.
			throw new NotSupportedException();
		}
	}

	private sealed partial class clu : IEnumerator<object>, IDisposable, IEnumerator
	{
		/// <summary>
		/// This is the clu iterator's state, set by the constructor and set to -2 by Dispose.
		/// </summary>
		private int aigw;

		private object aigx;

		public Player p;

		private zy aigy;

		private ItemDrop.ItemData aigz;

		private ItemDrop.ItemData aiha;

		private ItemDrop.ItemData aihb;

		private ItemDrop.ItemData aihc;

		private Sheet aihd;

		private InventoryGrid aihe;

		private Harmony aihf;

		private float aihg;

		private (Slot, ItemDrop.ItemData)[] aihh;

		private int aihi;

		private Slot aihj;

		private ItemDrop.ItemData aihk;

		private bool aihl;

		private bool aihm;

		[DebuggerHidden]
		public clu(int state)
		{
			aigw = state;
		}

		[DebuggerHidden]
		void IDisposable.Dispose()
		{
			int num = aigw;
			// aihn is called only in state -3 or states 4 to 7, before references are dropped.
			// Every other state just clears the fields.
			if (num == -3 || (num >= 4 && num <= 7))
			{
				aihn();
			}
			aigz = null;
			aiha = null;
			aihb = null;
			aihc = null;
			aihd = null;
			aihe = null;
			aihf = null;
			aihh = null;
			aihk = null;
			aigw = -2;
		}
	}
}
