/*
 * A coroutine self-test for the passive tree mod, run in the arena with god mode on. It runs five
 * checks in turn: arrow stack size under ammo-capacity mods, the unique-key queue handover,
 * shelter cover for crafting tables, carrying all items through a portal, and turning creatures
 * into beasts. Each check records its outcome through Ac. Each check also puts the game state it
 * touched back in a finally block, so a failing or thrown check does not leak into the next one.
 * The closing line reports the count in acBad together with the errors collected since ErrStart.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using Jotunn.Utils;
using UnityEngine;
using Selnotix.Api;
using static PassiveTree.Plugin;

namespace PassiveTree
{
	public static partial class SelfTest
	{
		private static IEnumerator Misc1112Step(Player p)
		{
			ErrStart();
			// acBad counts failed Ac checks for this step only, so it starts at zero and the
			// summary at the end reads it.
			acBad = 0;
			Clear(p);
			p.SetGodMode(true);
			yield return ToArena(p);

			// The ResourceCells setting is forced on for the stack test, and the old value is put
			// back in the finally block.
			bool oldCells = Plugin.ResourceCells.Value;
			Plugin.ResourceCells.Value = true;
			ItemDrop.ItemData.SharedData arrow = ObjectDB.instance.GetItemPrefab("ArrowWood").GetComponent<ItemDrop>().m_itemData.m_shared;
			try
			{
				ResourceCells.Reset();
				// The first reading is taken with no mods, which gives the game's own stack size.
				// Each change of rows waits 0.6 s and then calls Tick, so the stack size read
				// afterwards reflects the new mods.
				Rows();
				yield return W(0.6f);
				ResourceCells.Tick(p);
				int baseStack = arrow.m_maxStackSize;
				Rows(new Mod(Stat.AmmoCapacityFlat, 2f) { Form = Form.Inc });
				yield return W(0.6f);
				ResourceCells.Tick(p);
				int boosted = arrow.m_maxStackSize;
				Rows(new Mod(Stat.AmmoCapacityFlat, 0.25f) { Form = Form.Inc });
				yield return W(0.6f);
				ResourceCells.Tick(p);
				int plus25 = arrow.m_maxStackSize;
				Rows();
				yield return W(0.6f);
				ResourceCells.Tick(p);
				int none = arrow.m_maxStackSize;
				// Here is a worked case: a game stack of 100 must go above 200 with +200% and be
				// exactly 125 with +25%. It must then return to 100 once the mods are gone.
				Ac(boosted > 200 && plus25 == Mathf.RoundToInt(baseStack * 1.25f) && none == baseStack, string.Format("t2254 wood arrow stack: game {0}, +200% ammo capacity {1}, then +25% {2}, then none {3} (expected >200, {4}, {5})", baseStack, boosted, plus25, none, Mathf.RoundToInt(baseStack * 1.25f), baseStack));
			}
			finally
			{
				Rows();
				ResourceCells.Reset();
				Plugin.ResourceCells.Value = oldCells;
			}

			// This queues a key and checks three things: the handover moves exactly one key, the
			// player then has it, and the queue is left empty.
			Player.m_addUniqueKeyQueue.Add("pt_test_queued_key_1112");
			int moved = Dungeons.HandOverKeyQueue(p);
			Ac(moved == 1 && p.HaveUniqueKey("pt_test_queued_key_1112") && Player.m_addUniqueKeyQueue.Count == 0, string.Format("t2259 queued key handed to the session's character: {0}, has it {1}, queue left {2}", moved, p.HaveUniqueKey("pt_test_queued_key_1112"), Player.m_addUniqueKeyQueue.Count));
			// The key is removed and queued again so that the null-character case below starts
			// from the same state. Without the removal, the "!HaveUniqueKey" check would fail
			// because of the first run.
			p.m_uniques.Remove("pt_test_queued_key_1112");
			Player.m_addUniqueKeyQueue.Add("pt_test_queued_key_1112");
			Dungeons.HandOverKeyQueue(null);
			Ac(Player.m_addUniqueKeyQueue.Count == 0 && !p.HaveUniqueKey("pt_test_queued_key_1112"), "t2259 with no character the queue is dropped, not kept for the next one");

			var made = new List<GameObject>();
			try
			{
				float groundY; Vector3 here = p.transform.position + p.transform.forward * 8f;
				if (ZoneSystem.instance.GetGroundHeight(here, out groundY)) here.y = groundY;
				string open = null;
				string rct = null, bench = null;
				// The open-ground probe is only logged and not asserted, so it serves as a
				// baseline for reading the sheltered result.
				yield return Probe(made, here, "PT_RuneCarverTable", "open", o => open = o);
				Line("  info t2256 open ground: cover/roof/check height/cover at the floor = " + open);
				// Walls stand on the left, the right and the far side, about 1.1 m from the probe
				// point, with a floor 2.15 m up acting as the roof. The near side stays open.
				PlacePiece(made, "woodwall", here + new Vector3(-1.1f, 1f, 0), 90);
				PlacePiece(made, "woodwall", here + new Vector3(1.1f, 1f, 0), 90);
				PlacePiece(made, "woodwall", here + new Vector3(0, 1f, 1.1f), 0);
				PlacePiece(made, "wood_floor", here + new Vector3(0, 2.15f, 0), 0);
				yield return W(0.5f);
				// This syncs the new pieces' transforms into physics so the probes see the walls
				// and roof that were just placed.
				Physics.SyncTransforms();
				yield return Probe(made, here, "PT_RuneCarverTable", "rune carver", s => rct = s);
				yield return Probe(made, here, "piece_workbench", "workbench", s => bench = s);
				// Only the rune carver table is asserted (cover at least 0.70 and roofed). The
				// workbench result appears in the message for comparison.
				Ac(ProbeCover(rct) >= 0.70f && ProbeRoofed(rct), "t2256 three walls and a roof: rune carver table " + rct + ", workbench " + bench + " (cover/roof/check height/cover at the floor; expected rune carver >= 0.70 under roof like the workbench)");
			}
			finally
			{
				foreach (var it in made) if (it != null) ZNetScene.instance.Destroy(it);
			}

			ZoneSystem zones = ZoneSystem.instance;
			bool hadKey = zones.GetGlobalKey(GlobalKeys.TeleportAll);
			try
			{
				if (!hadKey) zones.SetGlobalKey(GlobalKeys.TeleportAll);
				// The key may take effect late, so the loop polls up to 10 times at 0.2 s, which
				// is at most about 2 s.
				for (int tries = 0; tries < 10 && !zones.GetGlobalKey(GlobalKeys.TeleportAll); tries++)
					yield return W(0.2f);
				Clear(p);
				List<string> items = new List<string> { "IronOre", "CopperOre", "SilverOre", "BlackMetalScrap", "FlametalOreNew", "Iron" };
				// Six fixed ores and metals are joined by up to 24 database items of material-like
				// types whose names do not contain "arrow". The count in added includes only the
				// items the inventory accepted.
				items.AddRange(ObjectDB.instance.m_items.Where(i => i.GetComponent<ItemDrop>().m_itemData.m_shared.m_name.Contains("arrow") == false && new[] { ItemDrop.ItemData.ItemType.Material, ItemDrop.ItemData.ItemType.Customization, ItemDrop.ItemData.ItemType.Trophie, ItemDrop.ItemData.ItemType.None, ItemDrop.ItemData.ItemType.OreContainer }.Contains(i.GetComponent<ItemDrop>().m_itemData.m_shared.m_itemType)).Select(i => i.name).Take(24));
				int added = 0;
				foreach (string name in items)
					if (p.GetInventory().AddItem(name, 1, 1, 0, p.GetPlayerID(), p.GetPlayerName(), false, false) != null) added++;
				bool bagPasses = p.GetInventory().IsTeleportable(false);
				bool playerPasses = ((Humanoid)p).IsTeleportable(false);
				Ac(bagPasses && playerPasses, string.Format("t2222 key TeleportAll {0}: {1} items (ores, metal, PoV items a portal refuses) - bag passes {2}, player passes {3}", zones.GetGlobalKey(GlobalKeys.TeleportAll), added, bagPasses, playerPasses));
				if (!zones.GetGlobalKey(GlobalKeys.TeleportAll)) Line("  ! TeleportAll could not be set");
			}
			finally
			{
				// The key is removed only if this test set it, so a world that already had
				// TeleportAll keeps it.
				if (!hadKey && zones.GetGlobalKey(GlobalKeys.TeleportAll)) zones.RemoveGlobalKey(GlobalKeys.TeleportAll);
				Clear(p);
			}

			//t2269 - MakeBeast: turn a catchable creature into a beast. A modded creature is faked as a
			//prefab under an inactive holder instead of spawned. Needs API 1.8.
			ZNetScene scene = ZNetScene.instance;
			GameObject troll = null;
			GameObject shelf = null;
			try
			{
				Ac(Pov.Has("make-beast") && Pov.AtLeast(1, 8), "t2269 feature make-beast, API 1.14.0");

				// The holder is inactive, so the instantiated troll copy is also inactive and acts
				// like a prefab instead of a live creature.
				shelf = new GameObject("PT_TestBeastShelf");
				shelf.SetActive(false);
				troll = UnityEngine.Object.Instantiate(scene.GetPrefab("Troll"), shelf.transform);
				troll.name = "PT_TestBeastTroll1112";
				// The copy is registered in both prefab lists, keyed by the name's stable hash, so
				// MakeBeast can find it by name.
				scene.m_prefabs.Add(troll);
				scene.m_namedPrefabs[("PT_TestBeastTroll1112").GetStableHashCode()] = troll;

				bool converted = Creatures.MakeBeast("PT_TestBeastTroll1112", true);
				Tameable tameable = troll.GetComponent<Tameable>();
				Transform seat = FindBeastSeat(troll);
				Vector3 seatPos = seat == null ? Vector3.zero : troll.transform.InverseTransformPoint(seat.position);
				Ac(converted && tameable != null && seat != null && tameable.m_saddle.name == "PT_AnySaddle" && CraftBeast.Beasts.Contains("PT_TestBeastTroll1112".GetStableHashCode()), string.Format("t2269 a modded troll: made {0}, tameable {1}, Any Saddle seat {2}, counted as an Any Beast", converted, tameable != null, seat != null));

				// A second call must be idempotent: it keeps the same Tameable and leaves exactly
				// one seat. The seat must move up 0.6 and back by ArenaBumpsMax, each within 0.05.
				bool again = Creatures.MakeBeast("PT_TestBeastTroll1112", true, 0.6f, ArenaBumpsMax);
				Transform seat2 = FindBeastSeat(troll);
				Vector3 seatPos2 = seat2 == null ? Vector3.zero : troll.transform.InverseTransformPoint(seat2.position);
				Transform[] allChildren = troll.GetComponentsInChildren<Transform>(includeInactive: true);
				int seats = allChildren.Count(c => c.name.EndsWith("_PT_beast_seat"));
				Ac(again && troll.GetComponent<Tameable>() == tameable && Mathf.Abs((seatPos2.y - seatPos.y) - 0.6f) < 0.05f && Mathf.Abs((seatPos.z - seatPos2.z) - ArenaBumpsMax) < 0.05f && seats == 1, string.Format("t2269 again with seatUp 0.6, seatBack 0.3: same Tameable {0}, seat moved {1}, seats {2}", troll.GetComponent<Tameable>() == tameable, seatPos2 - seatPos, seats));

				bool unsaddled = Creatures.MakeBeast("PT_TestBeastTroll1112", false);
				// With saddle set to false, the Tameable must have no saddle and no child object
				// may still end in "_PT_beast_seat".
				bool noSeat = unsaddled && troll.GetComponent<Tameable>()?.m_saddle == null && troll.GetComponentsInChildren<Transform>(includeInactive: true).All(c => !c.name.EndsWith("_PT_beast_seat"));
				Ac(noSeat, "t2269 saddle=false: no seat left");

				GameObject wolf = scene.GetPrefab("Wolf");
				Tameable wolfTame = wolf.GetComponent<Tameable>();
				bool wolfHadAI = wolf.GetComponent<BeastAI>() != null;
				// The wolf is already tameable, so it must keep its Tameable and its BeastAI
				// state. It must also stay out of CraftBeast.Beasts.
				bool wolfOk = Creatures.MakeBeast("Wolf", true, 0.2f) && wolf.GetComponent<Tameable>() == wolfTame && (wolf.GetComponent<BeastAI>() != null) == wolfHadAI && !CraftBeast.Beasts.Contains("Wolf".GetStableHashCode());
				Ac(wolfOk, "t2269 an already tameable wolf is not converted, only seated");
				Creatures.MakeBeast("Wolf", true);

				// A boss and a name with no prefab must both return false.
				bool boss = Creatures.MakeBeast("Eikthyr", true);
				bool unknown = Creatures.MakeBeast("NoSuchPrefab1112", true);
				Ac(!boss && !unknown, string.Format("t2269 refused: a boss {0}, an unknown prefab {1}", !boss, !unknown));
			}
			finally
			{
				// Every name passed to MakeBeast is forgotten, then the fake troll is unregistered
				// and its holder destroyed, which also removes the troll.
				Creatures.ForgetBeastForTest("PT_TestBeastTroll1112");
				Creatures.ForgetBeastForTest("Wolf");
				Creatures.ForgetBeastForTest("Eikthyr");
				Creatures.ForgetBeastForTest("NoSuchPrefab1112");
				if (troll != null)
				{
					scene.m_prefabs.Remove(troll);
					scene.m_namedPrefabs.Remove(("PT_TestBeastTroll1112").GetStableHashCode());
				}
				if (shelf != null) UnityEngine.Object.Destroy(shelf);
				Clear(p);
				p.SetGodMode(false);
			}

			Line("  misc1112: " + (acBad == 0 ? "OK" : acBad + " FAIL(s)") + "; errors: " + ErrStop());
		}
	}
}
