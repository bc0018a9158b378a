/*
 * A coroutine self-test runs five checks in a row on the live player: cooking credit and bonus
 * stamps on an oven, mass planting against a ghost sapling bed, the scarlet tint on tin inside a
 * corrupted zone, feast duration stamps across a rebuilt object, and bed rotation steps. Each
 * section spawns what it needs, yields so the game can process spawns and RPCs, checks the outcome
 * with a message naming the case, and then destroys what it made. Settings that the planting check
 * changes on the player, the plant and the plugin config are saved first and put back in a finally
 * block. The failure counter acBad is shared by all sections and summed into the closing line.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using PassiveTree.RunicCraft;
using UnityEngine;
using Object = UnityEngine.Object;

namespace PassiveTree;

public static partial class SelfTest
{
    // Leaves exactly n of the seed in the bag: every stack of it is taken out, then n are added.
    private static void SetSeeds(int n, ItemDrop seedItem, Inventory inv, string seed)
    {
        inv.RemoveItem(seed, inv.CountItems(seed, -1, true), -1, true);
        if (n > 0) inv.AddItem(seedItem.gameObject, n);
    }

    private static IEnumerator Inbox1119cStep(Player p)
    {
        ErrStart();
        // Zeroed here because the closing summary treats any non-zero acBad as problems found in
        // this run.
        acBad = 0;

        Clear(p);
        Rows(Array.Empty<Mod>());
        yield return ToArena(p);

        // Flattening the facing and normalising it keeps every spot placed "ahead" level with the
        // player; the cross product with up gives the player's right, so the oven lands 2.5 units
        // to the side.
        var ahead = p.transform.forward;
        ahead.y = 0f;
        ahead.Normalize();
        var away = Vector3.Cross(Vector3.up, ahead);
        var ovenPrefab = ZNetScene.instance.GetPrefab("piece_oven");
        if (ovenPrefab == null) Ac(false, "t2383 no stone oven prefab");
        else
        {
            var oven = Object.Instantiate(ovenPrefab, p.transform.position + away * 2.5f, Quaternion.identity);
            yield return W(0.6f);
            var station = oven.GetComponentInChildren<CookingStation>();
            Credit.Forget(station.m_nview, "food", "fooddur", "fresh", "extra", "cook");
            // Every slot is emptied so the single dough added next is the station's only content.
            for (var i = 0; i < station.m_slots.Length; i++) station.SetSlot(i, "", 0f, CookingStation.Status.NotDone, false, 0L);
            // The dough goes in through the station's own RPC from this client, which is the path
            // the cook check below relies on.
            station.m_nview.InvokeRPC("RPC_AddItem", "BreadDough", false);
            yield return W(ArenaBumpsMax);

            Ac(Credit.Known(station.m_nview) && Credit.Id(station.m_nview) == p.GetPlayerID(), $"t2383 food put in by the station's RPC from this client makes this player the cook: «{Credit.By(station.m_nview)}»");

            // Stamps with extra 0 first, so this case sees exactly one bread and can compare the
            // stamped values directly.
            Credit.Stamp(station.m_nview, p, ("food", 0.66f), ("fooddur", 0.25f), ("fresh", 1), ("extra", 0));
            station.SetSlot(0, "Bread", 0f, CookingStation.Status.Done, false, 0L);
            var chest = new Inventory("pt-test-chest", null, 5, 4);
            // The done-slot check and the AddItem by name run in the same frame while slot 0 holds
            // done Bread, and then the slot is emptied again; the bare case further down depends
            // on this slot being gone.
            var wasDone = station.IsItemDone("Bread");
            var got = chest.AddItem("Bread", 1, 1, 0, 0L, "", false, false);
            station.SetSlot(0, "", 0f, CookingStation.Status.NotDone, false, 0L);

            // Matching against the returned item confirms that the bread AddItem reported is
            // really in the chest, not just a non-null result.
            var stored = chest.GetAllItems().FirstOrDefault(i => i == got);
            var food = stored == null ? 0 : Crafting.Stamped(stored, "pt.food");
            var rem = stored == null ? 0 : Crafting.Stamped(stored, "pt.fooddur");
            // Float stamps are compared with a 0.001 tolerance, since they are read back from item
            // data, not kept as the exact floats written.
            Ac(wasDone && stored != null && Mathf.Abs(food - 0.66f) < 0.001f && Mathf.Abs(rem - 0.25f) < 0.001f && Crafting.Stamped(stored, "pt.foodfresh") > 0 && stored.m_crafterName == p.GetPlayerName(),
                $"t2383 bread stored into a chest by name off a done slot carries the cook: nourishment {food:0.##}, duration {rem:0.##}, cook «{stored?.m_crafterName}»");

            // Same sequence as above, but with extra 1, so one AddItem is expected to leave two or
            // more bread in the fresh chest.
            Credit.Stamp(station.m_nview, p, ("food", 0.66f), ("fooddur", 0.25f), ("fresh", 1), ("extra", 1));
            station.SetSlot(0, "Bread", 0f, CookingStation.Status.Done, false, 0L);
            var chest2 = new Inventory("pt-test-chest2", null, 5, 4);
            // The result is discarded; the call stays so the order of steps matches the first
            // case.
            station.IsItemDone("Bread");
            chest2.AddItem("Bread", 1, 1, 0, 0L, "", false, false);
            station.SetSlot(0, "", 0f, CookingStation.Status.NotDone, false, 0L);
            // Counts by the name of the first case's bread; if that case stored nothing, the name
            // is null, n stays 0 and this check fails as well.
            var n = chest2.GetAllItems().Where(i => i.m_shared.m_name == stored?.m_shared.m_name).Sum(i => i.m_stack);
            var all = chest2.GetAllItems().All(i => Crafting.Stamped(i, "pt.food") > 0);
            Ac(n >= 2 && all, $"t2383 the chance of extra food goes with it: {n} bread in the chest (expected 2+), all stamped {all}");
            // Two frames pass so the done slot of the earlier frames is behind before the no-leak
            // check.
            yield return null;
            yield return null;

            var bare = new Inventory("pt-test-chest3", null, 5, 4);
            // Because of &&, First() runs only when AddItem returned an item, so the empty-chest
            // case never reaches it.
            Ac(bare.AddItem("Bread", 1, 1, 0, 0L, "", false, false) != null && Crafting.Stamped(bare.GetAllItems().First(), "pt.food") <= 0,
                "t2383 bread added by name with no done slot in that frame stays bare (no leak)");

            ZNetScene.instance.Destroy(oven);
        }

        {
            // Two prefab names are tried in turn; the first that exists is used.
            var sapling = ZNetScene.instance.GetPrefab("Beech_Sapling") ?? ZNetScene.instance.GetPrefab("Sapling_Beech");
            var piece = sapling != null ? sapling.GetComponent<Piece>() : null;
            var plant = sapling != null ? sapling.GetComponent<Plant>() : null;
            // The seed is the first resource of the sapling piece with a positive amount.
            var seedItem = piece?.m_resources?.FirstOrDefault(r => r.m_amount > 0)?.m_resItem;
            if (piece == null || plant == null || seedItem == null) Ac(false, "t2388 no sapling piece or its seed");
            else
            {
                // The grow radius, the player's placement-cost flag and the four bed-shape
                // settings are saved here and restored in the finally block below, so a failed
                // step still leaves the game as it was.
                var radius = plant.m_growRadius;
                plant.m_growRadius = 0.4f;
                var noCost = p.m_noPlacementCost;
                p.m_noPlacementCost = false;
                var width = Plugin.MassPlantWidth.Value;
                var length = Plugin.MassPlantLength.Value;
                var centreWidth = Plugin.MassPlantCentreWidth.Value;
                var centreLength = Plugin.MassPlantCentreLength.Value;
                Plugin.MassPlantWidth.Value = 3;
                Plugin.MassPlantLength.Value = 3;
                Plugin.MassPlantCentreWidth.Value = true;
                Plugin.MassPlantCentreLength.Value = true;
                var tool = Give(p, "Cultivator");
                if (tool != null)
                {
                    p.EquipItem(tool, true);
                    yield return W(0.4f);
                }
                // Cleared again in the finally block.
                MassPlant.TestHeld = true;
                Rows(new[] { new Mod(Stat.MassPlant, 1f, false) });
                yield return W(ArenaBumpsMax);

                var inv = p.GetInventory();
                var seed = seedItem.m_itemData.m_shared.m_name;
                GameObject? bed = null;
                try
                {
                    var near = p.transform.position + ahead * 8f;
                    near.y = ZoneSystem.instance.GetGroundHeight(near);
                    // Instantiating with net init switched off gives a local ghost sapling for the
                    // bed with no networked object behind it; the flag is set false again at once
                    // and once more in finally in case Instantiate throws.
                    ZNetView.m_forceDisableInit = true;
                    bed = Object.Instantiate(sapling!, near, Quaternion.identity);
                    ZNetView.m_forceDisableInit = false;
                    // The ghost's colliders are switched off so it does not count as an obstacle
                    // to the cells around it.
                    foreach (var col in bed.GetComponentsInChildren<Collider>(true)) col.enabled = false;
                    p.AddStamina(99999f);
                    SetSeeds(4, seedItem, inv, seed);
                    MassPlant.TestShow(p, bed, plant);
                    var can = MassPlant.Affordable(p, piece, out var why);
                    // With 4 seeds the game's own placement takes one, leaving 3 for the extra
                    // cells, so both the preview and the affordable count must be 3 and seeds must
                    // be the limit.
                    Ac(MassPlant.ShownCells == 3 && can == 3 && why == MassPlant.Short.Seeds, $"t2388 4 seeds, 3x3 bed: the preview draws {MassPlant.ShownCells} beside the game's own (expected 3), affordable {can} ({why})");

                    SetSeeds(0, seedItem, inv, seed);
                    MassPlant.TestShow(p, bed, plant);
                    Ac(MassPlant.ShownCells == 0, $"t2388 no seeds: the preview draws {MassPlant.ShownCells} (expected 0)");

                    // Build stamina is treated as 0 when nothing is held or the player has no
                    // build pieces, and then the stamina case is skipped.
                    var build = p.GetRightItem() != null && p.m_buildPieces != null ? p.GetBuildStamina() : 0f;
                    if (build > 0)
                    {
                        // 50 seeds keep seeds from being the limit; stamina is drained and
                        // refilled to 3.5 plantings, one goes to the game's own, and the remaining
                        // 2.5 buy 2 extra cells.
                        SetSeeds(50, seedItem, inv, seed);
                        p.UseStamina(p.GetStamina());
                        p.AddStamina(build * 3.5f);
                        MassPlant.TestShow(p, bed, plant);
                        var okStam = MassPlant.Affordable(p, piece, out var whyStam);
                        Ac(okStam == 2 && whyStam == MassPlant.Short.Stamina && MassPlant.ShownCells == 2,
                            $"t2388 stamina for 3.5 plantings (cost {build:0.#}): affordable {okStam} ({whyStam}), preview {MassPlant.ShownCells} (expected 2)");
                    }
                    else Line("  info t2388 planting costs no stamina here - the stamina limit is not checked");
                    Object.Destroy(bed);
                    bed = null;

                    SetSeeds(4, seedItem, inv, seed);
                    p.AddStamina(99999f);
                    // The piece is placed at the bed's preview position; the check expects 4
                    // planted and one seed left for the game's own placement, with seeds as the
                    // stated limit.
                    var pos = MassPlant.TestPreview(near, plant, out _);
                    p.PlacePiece(piece, pos, Quaternion.identity, false, false);
                    yield return W(0.6f);
                    var left = inv.CountItems(seed, -1, true);
                    Ac(MassPlant.LastPlanted == 4 && MassPlant.LastShort == MassPlant.Short.Seeds && left == 1,
                        $"t2388 4 seeds, click: planted {MassPlant.LastPlanted} (expected 4), stopped by {MassPlant.LastShort}, seeds left for the game's own plant {left} (expected 1)");
                }
                finally
                {
                    ZNetView.m_forceDisableInit = false;
                    if (bed != null) Object.Destroy(bed);
                    plant.m_growRadius = radius;
                    MassPlant.TestHeld = false;
                    p.m_noPlacementCost = noCost;
                    Plugin.MassPlantWidth.Value = width;
                    Plugin.MassPlantLength.Value = length;
                    Plugin.MassPlantCentreWidth.Value = centreWidth;
                    Plugin.MassPlantCentreLength.Value = centreLength;
                    SetSeeds(0, seedItem, inv, seed);
                    if (tool != null)
                    {
                        p.UnequipItem(tool, false);
                        inv.RemoveItem(tool);
                    }
                }
                // Every plant within 6 units of the bed's centre is destroyed, which takes away
                // both the mass-planted saplings and the game's own.
                foreach (var planted in Object.FindObjectsByType<Plant>(FindObjectsSortMode.None).ToList())
                {
                    if (planted != null && Vector3.Distance(planted.transform.position, p.transform.position + ahead * 8f) < 6f)
                        ZNetScene.instance.Destroy(planted.gameObject);
                }
                Rows(Array.Empty<Mod>());
            }
        }
        // Zones within 2000 units are cleared first so the nearest-zone search below finds the one
        // spawned here, and the same clear runs again at the end of the section.
        CorruptZones.Clear(p.transform.position, 2000f);
        yield return W(1f);

        {
            // A second spawn with the other flag is tried if the first returns null; zoneWhy then
            // holds the reason from the last attempt for the failure message.
            if (CorruptZones.Spawn(p.transform.position, 0f, true, out var zoneWhy) == null)
                CorruptZones.Spawn(p.transform.position, 0f, false, out zoneWhy);
            yield return W(3f);

            CorruptZone? mist = null;
            var best = float.MaxValue;
            // Squared distance keeps the same order as true distance, so the nearest live zone is
            // picked without a square root.
            foreach (var zone in CorruptZones.Live)
            {
                if (zone == null || zone.Shape == null) continue;
                var dist = (zone.Shape.Center - p.transform.position).sqrMagnitude;
                if (dist < best)
                {
                    best = dist;
                    mist = zone;
                }
            }
            var tinPrefab = ZNetScene.instance.GetPrefab("MineRock_Tin");
            if (mist == null || tinPrefab == null)
                Ac(false, $"t2380 set-up: mist {mist != null} ({zoneWhy}), tin prefab {tinPrefab != null}");
            else
            {
                var spot = mist.Shape.Center;
                spot.y = ZoneSystem.instance.GetGroundHeight(spot);
                var rock = Object.Instantiate(tinPrefab, spot, Quaternion.identity);
                var tin = rock.GetComponent<TinMist>();
                // Polls every 0.25 s for up to 5 s, which is 20 polls, fetching the component
                // again each time while it is still missing.
                for (var waited = 0f; waited < 5f && (tin == null || !tin.Red); waited += 0.25f)
                {
                    yield return W(0.25f);
                    tin ??= rock.GetComponent<TinMist>();
                }

                var mats = tin != null ? tin.Worn : null;
                var bad = new List<string>();
                var show = new List<string>();
                if (mats != null)
                {
                    foreach (var a in mats)
                    {
                        if (a == null) continue;
                        // The info line records each material's shader and which of these
                        // properties it has, to read alongside any failure.
                        show.Add($"{a.shader.name}:{string.Join("/", new[] { "_MainTex", "_EmissiveTex", "_EmissionMap", "_EmissionColor", "_MossAlpha" }.Where(a.HasProperty))}");
                        if (!a.name.EndsWith("_scarlet")) bad.Add($"{a.name} not scarlet");
                        if (a.mainTexture == null || !a.mainTexture.name.Contains("scarlet-tin_albedo")) bad.Add($"{a.name} albedo {(a.mainTexture != null ? a.mainTexture.name : AgNone)}");
                        foreach (var prop in new[] { "_EmissiveTex", "_EmissionMap" })
                        {
                            if (a.HasProperty(prop))
                            {
                                if (a.GetTexture(prop) == null || !a.GetTexture(prop).name.Contains("scarlet-tin_emission")) bad.Add($"{a.name} {prop} {(a.GetTexture(prop) != null ? a.GetTexture(prop).name : AgNone)}");
                            }
                        }
                        // A positive moss value on a material also counts as a problem.
                        if (a.HasProperty("_MossAlpha") && a.GetFloat("_MossAlpha") > 0) bad.Add($"{a.name} moss on");
                    }
                }
                Line($"  info t2380 tin materials: {string.Join("; ", show)}");
                // Only the first four problems are shown, to keep the line short.
                Ac(tin != null && tin.Red && mats != null && bad.Count == 0, $"t2380 a tin deposit in the mist wears scarlet on every slot: red {(tin != null ? tin.Red : false)}, problems {bad.Count}{(bad.Count > 0 ? ": " + string.Join(AgComma, bad.Take(4)) : "")}");

                ZNetScene.instance.Destroy(rock);
            }
            CorruptZones.Clear(p.transform.position, 2000f);
        }

        GameObject? feastPrefab = null;
        ItemDrop? meat = null;
        // The first prefab with a Feast whose piece recipe uses a meat from FishMeats is taken,
        // together with that meat.
        foreach (var pre in ZNetScene.instance.m_prefabs)
        {
            if (pre == null || pre.GetComponentInChildren<Feast>(true) == null) continue;
            var cook = pre.GetComponent<Piece>()?.m_resources?.FirstOrDefault(r => r.m_resItem != null && ServedFood.Cooked(r.m_resItem.m_itemData.m_shared));
            if (cook != null)
            {
                feastPrefab = pre;
                meat = cook.m_resItem;
                break;
            }
        }
        if (feastPrefab == null) Ac(false, "t2382 no feast piece with a cooked material");
        else
        {
            var inv = p.GetInventory();
            // One meat is added and stamped by hand with food 0.5 and duration 0.8; the feast
            // built from it should then store 0.8 on its ZDO.
            var loaf = inv.AddItem(meat!.name, 1, 1, 0, 0L, "", false, false);
            if (loaf != null)
            {
                loaf.m_customData["pt.food"] = "0.5";
                loaf.m_customData["pt.fooddur"] = "0.8";
            }
            var at = p.transform.position + ahead * 3f;
            at.y = ZoneSystem.instance.GetGroundHeight(at);
            p.PlacePiece(feastPrefab.GetComponent<Piece>(), at, Quaternion.identity, false, false);
            yield return W(0.5f);

            // The feast nearest to the chosen spot is taken as the one just placed.
            var placed = Object.FindObjectsByType<Feast>(FindObjectsSortMode.None).OrderBy(f => Vector3.Distance(f.transform.position, at)).FirstOrDefault();
            var view = placed != null ? placed.GetComponentInParent<ZNetView>() : null;
            var zdo = view != null ? view.GetZDO() : null;
            var served = zdo == null ? 0f : zdo.GetFloat("pt.served.fooddur".GetStableHashCode(), 0f);
            Ac(zdo != null && Mathf.Abs(served - 0.8f) < 0.001f, $"t2382 the feast set from a stamped dish keeps its duration stamp: {served:0.##}");
            if (zdo != null)
            {
                var scene = ZNetScene.instance;
                // Detaching the ZDO before destroying the object and dropping it from m_instances
                // makes the scene build a fresh instance from the same ZDO, as after a reload; the
                // loop waits up to 4 s for it.
                view!.ResetZDO();
                Object.Destroy(view.gameObject);
                scene.m_instances.Remove(zdo);
                ZNetView? fV = null;
                for (var waited = 0f; waited < 4f && fV == null; waited += 0.25f)
                {
                    yield return W(0.25f);
                    fV = scene.FindInstance(zdo);
                }
                var feast = fV != null ? fV.GetComponentInChildren<Feast>() : null;
                if (feast == null) Ac(false, "t2382 the feast was not made again from its ZDO");
                else
                {
                    p.ClearFood();
                    // Eaten after clearing food, so the only entry with the feast's food name
                    // comes from this call.
                    feast.RPC_EatConfirmation(0L);
                    var fname = feast.m_foodItem.m_itemData.m_shared.m_name;
                    var burn0 = feast.m_foodItem.m_itemData.m_shared.m_foodBurnTime;
                    var eaten = p.GetFoods().FirstOrDefault(a => a.m_name == fname);
                    var extra = Progress.Current?.Stats?.Get(Stat.FoodDurationPct) ?? 0;
                    // Expected time is base × (1 + duration bonus + 0.8), with 2% slack: for 1800
                    // s base and no bonus, 1800 × 1.8 = 3240 s, and anything above 3175.2 s
                    // passes.
                    Ac(eaten != null && eaten.m_time > burn0 * (1 + extra + 0.8f) * 0.98f,
                        $"t2382 eaten after the reload: {(eaten == null ? 0f : eaten.m_time / 60f):0.#} min of {burn0 / 60f:0.#} base (expected about {burn0 * (1 + extra + 0.8f) / 60f:0.#} with the cook's +80%)");
                    p.ClearFood();
                    scene.Destroy(fV!.gameObject);
                }
            }
            // The meat is removed only if placing the feast left it in the inventory.
            if (loaf != null && inv.ContainsItem(loaf)) inv.RemoveItem(loaf);
        }

        Clear(p);
        Rows(Array.Empty<Mod>());
        var rot0 = placeRot(p);
        var angle0 = MassPlant.Angle(p);
        // Turns add up: +1, then +2 and -3. One step is 7.5° with placeRot unchanged, three steps
        // make 22.5° and raise placeRot by exactly 1, and turning three back returns both to where
        // they began.
        MassPlant.Turn(1);
        var angle1 = MassPlant.Angle(p);
        var rot1 = placeRot(p);
        MassPlant.Turn(2);
        var angle2 = MassPlant.Angle(p);
        var rot2 = placeRot(p);
        MassPlant.Turn(-3);
        var angle3 = MassPlant.Angle(p);
        Ac(Mathf.Abs(Mathf.DeltaAngle(angle0, angle1) - 7.5f) < 0.01f && rot1 == rot0,
            $"t2388 one wheel step turns the bed 7.5° ({angle0:0.#} -> {angle1:0.#}), the hammer stays at {rot1 - rot0}");
        Ac(Mathf.Abs(Mathf.DeltaAngle(angle0, angle2) - 22.5f) < 0.01f && rot2 == rot0 + 1,
            $"t2388 three steps make one building step: bed {angle2:0.#}, hammer +{rot2 - rot0}");
        Ac(Mathf.Abs(Mathf.DeltaAngle(angle0, angle3)) < 0.01f && placeRot(p) == rot0,
            $"t2388 three back return it: {angle3:0.#}");
        // The summary shows the failure count for this run, or OK, followed by what ErrStop
        // returns.
        Line($"  inbox1119c: {(acBad != 0 ? acBad + " problem(s)" : "OK")}; errors: {ErrStop()}");
    }
}
