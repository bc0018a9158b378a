/*
 * Runs the Misc1112 self-test coroutine against a live player and records each outcome through Ac,
 * which counts failures in acBad. It starts error capture, clears the player and turns on god
 * mode. It then steps through five blocks in order: arrow stack size under ammo-capacity rows, the
 * unique key queue hand-over, station cover under placed walls and a roof, the TeleportAll key
 * with portal-refused items, and MakeBeast conversions. Each block that changes shared game state
 * restores it in its own finally, so the next block starts from a cleared player. The last line
 * reports the failure count and the errors gathered since ErrStart.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Selnotix.Api;

namespace PassiveTree;

public static partial class SelfTest
{
    /// <summary>
    /// Mixed checks: ammo capacity on the wood arrow stack, the queued unique key hand-over,
    /// station cover under walls and a roof, TeleportAll with portal-refused items in the bag
    /// and turning creatures into rideable beasts.
    /// </summary>
    static IEnumerator Misc1112(Player p)
    {
        ErrStart();
        // acBad is zeroed here so the summary at the end counts only this test's failures.
        acBad = 0;
        Clear(p);
        p.SetGodMode(true);
        yield return ToArena(p);

        // The setting's previous value is saved before it is forced on, and the finally block puts
        // it back.
        var cellsWere = Plugin.ResourceCells.Value;
        Plugin.ResourceCells.Value = true;
        // The same shared item data is read after every Tick, so all four values are readings of
        // one object as the rows change.
        var arrow = ObjectDB.instance.GetItemPrefab("ArrowWood").GetComponent<ItemDrop>().m_itemData.m_shared;
        try
        {
            ResourceCells.Reset();
            Rows(Array.Empty<Mod>());
            yield return W(0.6f);
            ResourceCells.Tick(p);
            // With no rows applied, this reading is the baseline that the later values are checked
            // against.
            var game = arrow.m_maxStackSize;

            // Inc 2 is +200%; the check only asks that the result exceed 200.
            Rows(new[] { new Mod(Stat.AmmoCapacityFlat, 2f, false) { Form = Form.Inc } });
            yield return W(0.6f);
            ResourceCells.Tick(p);
            var tripled = arrow.m_maxStackSize;

            // The expected value is RoundToInt(game * 1.25), so a baseline of 100 must give 125.
            Rows(new[] { new Mod(Stat.AmmoCapacityFlat, 0.25f, false) { Form = Form.Inc } });
            yield return W(0.6f);
            ResourceCells.Tick(p);
            var quarter = arrow.m_maxStackSize;

            Rows(Array.Empty<Mod>());
            yield return W(0.6f);
            ResourceCells.Tick(p);
            // Removing every row must bring back the exact baseline, which shows the rows do not
            // pile up across ticks.
            var none = arrow.m_maxStackSize;

            Ac(tripled > 200 && quarter == Mathf.RoundToInt(game * 1.25f) && none == game,
                string.Format("t2254 wood arrow stack: game {0}, +200% ammo capacity {1}, then +25% {2}, then none {3} (expected >200, {4}, {5})",
                    game, tripled, quarter, none, Mathf.RoundToInt(game * 1.25f), game));
        }
        finally
        {
            // Rows are cleared before Reset, and only then is the saved setting restored, even if
            // a step above throws.
            Rows(Array.Empty<Mod>());
            ResourceCells.Reset();
            Plugin.ResourceCells.Value = cellsWere;
        }

        // A key queued for "the next character" must reach the one in this session, or be dropped.
        Player.m_addUniqueKeyQueue.Add("pt_test_queued_key_1112");
        // The return value is checked as the number of keys handed over: one key goes in, so 1 is
        // expected, with the queue left empty.
        var handed = Dungeons.HandOverKeyQueue(p);
        Ac(handed == 1 && p.HaveUniqueKey("pt_test_queued_key_1112") && Player.m_addUniqueKeyQueue.Count == 0,
            string.Format("t2259 queued key handed to the session's character: {0}, has it {1}, queue left {2}",
                handed, p.HaveUniqueKey("pt_test_queued_key_1112"), Player.m_addUniqueKeyQueue.Count));
        // The key is removed from the player directly, so the second case starts from a player
        // without it.
        p.m_uniques.Remove("pt_test_queued_key_1112");
        Player.m_addUniqueKeyQueue.Add("pt_test_queued_key_1112");
        // With no character the queued key must be discarded, leaving the queue empty and the
        // player still without it.
        Dungeons.HandOverKeyQueue(null);
        Ac(Player.m_addUniqueKeyQueue.Count == 0 && !p.HaveUniqueKey("pt_test_queued_key_1112"),
            "t2259 with no character the queue is dropped, not kept for the next one");

        var made = new List<GameObject>();
        try
        {
            // The probe point is 8 units ahead of the player and drops to ground height only when
            // GetGroundHeight finds one; otherwise it keeps the player's height.
            var here = p.transform.position + p.transform.forward * 8f;
            if (ZoneSystem.instance.GetGroundHeight(here, out var ground))
            {
                here.y = ground;
            }

            string open = null;
            // This open-ground probe is only logged as info, as a reference for the covered
            // readings below.
            yield return ProbeStation(made, here, "PT_RuneCarverTable", "open", s => open = s);
            Line("  info t2256 open ground: cover/roof/check height/cover at the floor = " + open);

            // Walls at x ±1.1 and z +1.1 enclose three sides and leave the fourth open; the floor
            // 2.15 up acts as the roof.
            PlacePiece(made, "woodwall", here + new Vector3(-1.1f, 1f, 0f), 90f);
            PlacePiece(made, "woodwall", here + new Vector3(1.1f, 1f, 0f), 90f);
            PlacePiece(made, "woodwall", here + new Vector3(0f, 1f, 1.1f), 0f);
            PlacePiece(made, "wood_floor", here + new Vector3(0f, 2.15f, 0f), 0f);
            yield return W(0.5f);
            // SyncTransforms lets physics queries see the just-placed pieces before the probes
            // run.
            Physics.SyncTransforms();

            string rct = null;
            string bench = null;
            yield return ProbeStation(made, here, "PT_RuneCarverTable", "rune carver", s => rct = s);
            yield return ProbeStation(made, here, "piece_workbench", "workbench", s => bench = s);
            // Only the rune carver table is asserted; the workbench reading is included in the
            // message for comparison.
            Ac(CoverOf(rct) >= 0.7f && RoofedOf(rct),
                "t2256 three walls and a roof: rune carver table " + rct + ", workbench " + bench +
                " (cover/roof/check height/cover at the floor; expected rune carver >= 0.70 under roof like the workbench)");
        }
        finally
        {
            // Pieces that are already gone are skipped before destroying the rest.
            foreach (var piece in made)
            {
                if (piece != null)
                {
                    ZNetScene.instance.Destroy(piece);
                }
            }
        }

        var zones = ZoneSystem.instance;
        // The key's earlier state decides whether the finally removes it, so a world that already
        // had TeleportAll keeps it.
        var hadTeleportAll = zones.GetGlobalKey(GlobalKeys.TeleportAll);
        try
        {
            if (!hadTeleportAll)
            {
                zones.SetGlobalKey(GlobalKeys.TeleportAll);
            }

            // Waits at most ten 0.2-second steps, about 2 seconds, for the key to read as set.
            for (var i = 0; i < 10 && !zones.GetGlobalKey(GlobalKeys.TeleportAll); i++)
            {
                yield return W(0.2f);
            }

            Clear(p);
            var names = new List<string> { "IronOre", "CopperOre", "SilverOre", "BlackMetalScrap", "FlametalOreNew", "Iron" };
            // Adds up to 24 prefabs picked by RefusedByPortal; added counts only items the
            // inventory actually accepted.
            names.AddRange(ObjectDB.instance.m_items.Where(RefusedByPortal).Select(PrefabName).Take(24));
            var added = 0;
            foreach (var name in names)
            {
                if (p.GetInventory().AddItem(name, 1, 1, 0, p.GetPlayerID(), p.GetPlayerName(), false, false) != null)
                {
                    added++;
                }
            }

            var bagPasses = p.GetInventory().IsTeleportable(false);
            var playerPasses = p.IsTeleportable(false);
            // Both the inventory check and the player check must pass while the key is set.
            Ac(bagPasses && playerPasses,
                string.Format("t2222 key TeleportAll {0}: {1} items (ores, metal, PoV items a portal refuses) - bag passes {2}, player passes {3}",
                    zones.GetGlobalKey(GlobalKeys.TeleportAll), added, bagPasses, playerPasses));
            // A key that never took effect is flagged separately, so a failure above can be told
            // apart from a key that was not set.
            if (!zones.GetGlobalKey(GlobalKeys.TeleportAll))
            {
                Line("  ! TeleportAll could not be set");
            }
        }
        finally
        {
            if (!hadTeleportAll && zones.GetGlobalKey(GlobalKeys.TeleportAll))
            {
                zones.RemoveGlobalKey(GlobalKeys.TeleportAll);
            }

            Clear(p);
        }

        var scene = ZNetScene.instance;
        GameObject beast = null;
        GameObject shelf = null;
        try
        {
            Ac(Pov.Has("make-beast") && Pov.AtLeast(1, 8), "t2269 feature make-beast, API 1.9.0");

            // An inactive copy registered as its own prefab stands in for a modded creature.
            shelf = new GameObject("PT_TestBeastShelf");
            shelf.SetActive(false);
            // Copying under an inactive parent keeps the copy inactive, and registering it under
            // the hash of its name lets MakeBeast find it by name like any prefab.
            beast = UnityEngine.Object.Instantiate(scene.GetPrefab("Troll"), shelf.transform);
            beast.name = "PT_TestBeastTroll1112";
            scene.m_prefabs.Add(beast);
            scene.m_namedPrefabs["PT_TestBeastTroll1112".GetStableHashCode()] = beast;

            var madeBeast = Creatures.MakeBeast("PT_TestBeastTroll1112", true, 0f, 0f);
            var tameable = beast.GetComponent<Tameable>();
            var seat = SaddleSeat(beast);
            // The seat is measured in the beast's local space, so the offset comparison below does
            // not depend on where the copy sits.
            var seatAt = seat != null ? beast.transform.InverseTransformPoint(seat.position) : Vector3.zero;
            Ac(madeBeast && tameable != null && seat != null && tameable.m_saddle.name == "PT_AnySaddle" &&
               CraftBeast.Beasts.Contains("PT_TestBeastTroll1112".GetStableHashCode()),
                string.Format("t2269 a modded troll: made {0}, tameable {1}, Any Saddle seat {2}, counted as an Any Beast",
                    madeBeast, tameable != null, seat != null));

            // With seatUp 0.6 and seatBack 0.3, the seat's local y must rise by 0.6 and its z fall
            // by 0.3, within 0.05. The call must reuse the same Tameable and leave exactly one
            // seat point.
            var again = Creatures.MakeBeast("PT_TestBeastTroll1112", true, 0.6f, 0.3f);
            var moved = SaddleSeat(beast);
            var movedAt = moved != null ? beast.transform.InverseTransformPoint(moved.position) : Vector3.zero;
            var seats = beast.GetComponentsInChildren<Transform>(true).Count(IsSeatPoint);
            Ac(again && beast.GetComponent<Tameable>() == tameable &&
               Mathf.Abs(movedAt.y - seatAt.y - 0.6f) < 0.05f && Mathf.Abs(seatAt.z - movedAt.z - 0.3f) < 0.05f && seats == 1,
                string.Format("t2269 again with seatUp 0.6, seatBack 0.3: same Tameable {0}, seat moved {1}, seats {2}",
                    beast.GetComponent<Tameable>() == tameable, movedAt - seatAt, seats));

            // Calling with saddle false must clear the saddle and leave no seat point anywhere
            // under the copy.
            Ac(Creatures.MakeBeast("PT_TestBeastTroll1112", false, 0f, 0f) &&
               beast.GetComponent<Tameable>()?.m_saddle == null &&
               beast.GetComponentsInChildren<Transform>(true).All(IsNotSeatPoint),
                "t2269 saddle=false: no seat left");

            var wolf = scene.GetPrefab("Wolf");
            var wolfTameable = wolf.GetComponent<Tameable>();
            // The wolf's Tameable and whether it has a BeastAI are recorded first, so the check
            // can show it was seated but not converted.
            var hadBeastAI = wolf.GetComponent<BeastAI>() != null;
            Ac(Creatures.MakeBeast("Wolf", true, 0.2f, 0f) && wolf.GetComponent<Tameable>() == wolfTameable &&
               (wolf.GetComponent<BeastAI>() != null) == hadBeastAI && !CraftBeast.Beasts.Contains("Wolf".GetStableHashCode()),
                "t2269 an already tameable wolf is not converted, only seated");
            Creatures.MakeBeast("Wolf", true, 0f, 0f);

            // Both calls must return false, one for a boss and one for a prefab name that does not
            // exist.
            var boss = Creatures.MakeBeast("Eikthyr", true, 0f, 0f);
            var unknown = Creatures.MakeBeast("NoSuchPrefab1112", true, 0f, 0f);
            Ac(!boss && !unknown, string.Format("t2269 refused: a boss {0}, an unknown prefab {1}", !boss, !unknown));
        }
        finally
        {
            // Every name passed to MakeBeast above is forgotten, including the refused ones.
            Creatures.ForgetBeastForTest("PT_TestBeastTroll1112");
            Creatures.ForgetBeastForTest("Wolf");
            Creatures.ForgetBeastForTest("Eikthyr");
            Creatures.ForgetBeastForTest("NoSuchPrefab1112");
            if (beast != null)
            {
                // The copy is removed from both prefab lookups before the shelf is destroyed,
                // which also takes the child copy with it.
                scene.m_prefabs.Remove(beast);
                scene.m_namedPrefabs.Remove("PT_TestBeastTroll1112".GetStableHashCode());
            }

            if (shelf != null)
            {
                UnityEngine.Object.Destroy(shelf);
            }

            Clear(p);
            p.SetGodMode(false);
        }

        // Reports OK or the failure count, followed by the errors gathered since ErrStart.
        Line("  misc1112: " + (acBad != 0 ? acBad + " FAIL(s)" : "OK") + "; errors: " + ErrStop());
    }
}
