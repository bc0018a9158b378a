/*
 * Drives one long in-game check sequence as an enumerator whose MoveNext runs until it hands back
 * control, then resumes at the stage saved in zrm. Each resumption runs one or more stages in
 * turn. The first part puts dough into a spawned stone oven and checks that bread taken off a done
 * slot carries the cook's stamps. It then checks the mass-plant preview, seed and stamina limits,
 * the scarlet look of tin inside a corrupt zone, and whether a feast's duration stamp survives
 * being rebuilt from its ZDO. It ends with a check of bed rotation steps. Fields named zr* and zs*
 * carry objects and saved settings between resumptions, and later stages clear them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using HarmonyLib;
using PassiveTree.RunicCraft;
using UnityEngine;
using UnityEngine.UI;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        private sealed partial class bso : IEnumerator<object>, IDisposable, IEnumerator
        {
            /// <summary>
            /// Each call either returns true after storing a resume point in zrm, or returns false
            /// once the sequence ends. Any exception disposes the enumerator before it is rethrown.
            /// </summary>
            bool System.Collections.IEnumerator.MoveNext()
            {
                // These stage numbers are only ever held in the local stage and reached by break
                // plus another loop pass. They are never stored in zrm, so they run within the
                // same call. Resume points 1 to 13 are the only values written to zrm besides -1
                // and -3.
                const int SaplingStage = 100;
                const int HeldStage = 101;
                const int PlantingDoneStage = 102;
                const int TinWaitStage = 103;
                const int FeastStage = 104;
                const int RebornWaitStage = 105;
                const int TidyStage = 106;
                const int RotationStage = 107;

                try
                {
                    // The local copy lets one call chain through several stages. The switch is
                    // re-entered after each break, and a stage that returns true ends the call.
                    int stage = zrm;
                    ZNetView reborn = null;
                    while (true)
                    {
                        switch (stage)
                        {
                            // The first resumption empties p's state and sets acBad to zero. That
                            // counter gives the final summary its problem count.
                            case 0:
                                zrm = -1;
                                ErrStart();
                                acBad = 0;
                                Clear(p);
                                Rows(Array.Empty<Mod>());
                                zrn = ToArena(p);
                                zrm = 1;
                                return true;

                            case 1:
                            {
                                zrm = -1;
                                // The horizontal unit forward vector is kept in zrs. Later stages
                                // place the planting bed 8 units ahead and the feast 3 units ahead
                                // along it. The cross product with up gives a sideways direction
                                // for the oven, 2.5 units off.
                                zrs = p.transform.forward;
                                zrs.y = 0f;
                                zrs.Normalize();
                                Vector3 side = Vector3.Cross(Vector3.up, zrs);
                                GameObject prefab = ZNetScene.instance.GetPrefab("piece_oven");
                                // Without the oven prefab, the whole cooking block is skipped and
                                // planting starts in the same call.
                                if (prefab == null)
                                {
                                    Ac(false, "t2383 no stone oven prefab");
                                    stage = SaplingStage;
                                    break;
                                }

                                zro = new axi();
                                zrt = UnityEngine.Object.Instantiate(prefab, p.transform.position + side * 2.5f, Quaternion.identity);
                                zrn = W(0.6f);
                                zrm = 2;
                                return true;
                            }

                            case 2:
                                zrm = -1;
                                zru = zrt.GetComponentInChildren<CookingStation>();
                                // The credit keys are forgotten and every slot emptied first. The
                                // Credit check in the next stage must then reflect only the
                                // RPC_AddItem call made here.
                                Credit.Forget(zru.m_nview, new string[] { "food", "fooddur", "fresh", "extra", "cook" });
                                for (int slot = 0; slot < zru.m_slots.Length; slot++)
                                    zru.SetSlot(slot, "", 0f, CookingStation.Status.NotDone, false, 0L);
                                zru.m_nview.InvokeRPC("RPC_AddItem", "BreadDough", false);
                                zrn = W(0.3f);
                                zrm = 3;
                                return true;

                            case 3:
                            {
                                zrm = -1;
                                // Stage 3 runs three checks. The first is that the station's own
                                // add-item RPC credited this client.
                                Ac(Credit.Known(zru.m_nview) && Credit.Id(zru.m_nview) == p.GetPlayerID(), "t2383 food put in by the station's RPC from this client makes this player the cook: «" + Credit.By(zru.m_nview) + "»");
                                // The station is stamped with food 0.66, duration 0.25 and extra
                                // 0, and slot 0 is set to done bread. IsItemDone is then called
                                // and bread is added to a new chest by name. The stored bread must
                                // carry 0.66 and 0.25 within 0.001, a positive freshness stamp and
                                // this player's name.
                                Credit.Stamp(zru.m_nview, p, new (string, float)[] { ("food", 0.66f), ("fooddur", 0.25f), ("fresh", 1f), ("extra", 0f) });
                                zru.SetSlot(0, "Bread", 0f, CookingStation.Status.Done, false, 0L);
                                Inventory chest = new Inventory("pt-test-chest", null, 5, 4);
                                bool done = zru.IsItemDone("Bread");
                                zro.got = chest.AddItem("Bread", 1, 1, 0, 0L, "", false, false);
                                // The slot is emptied right after the add, so the done bread
                                // exists only between IsItemDone and AddItem.
                                zru.SetSlot(0, "", 0f, CookingStation.Status.NotDone, false, 0L);
                                zro.stored = chest.GetAllItems().FirstOrDefault(zro.sjp);
                                float food = (zro.stored == null) ? 0f : Crafting.Stamped(zro.stored, "pt.food");
                                float foodDur = (zro.stored == null) ? 0f : Crafting.Stamped(zro.stored, "pt.fooddur");
                                Ac(done && zro.stored != null && Mathf.Abs(food - 0.66f) < 0.001f && Mathf.Abs(foodDur - 0.25f) < 0.001f && Crafting.Stamped(zro.stored, "pt.foodfresh") > 0f && zro.stored.m_crafterName == p.GetPlayerName(), $"t2383 bread stored into a chest by name off a done slot carries the cook: nourishment {food:0.##}, duration {foodDur:0.##}, cook «{zro.stored?.m_crafterName}»");
                                // The same steps are repeated with extra set to 1. With extra at 0
                                // one bread was expected. Here the chest must hold 2 or more
                                // bread, and every item must pass the ei.hvp.njj test.
                                Credit.Stamp(zru.m_nview, p, new (string, float)[] { ("food", 0.66f), ("fooddur", 0.25f), ("fresh", 1f), ("extra", 1f) });
                                zru.SetSlot(0, "Bread", 0f, CookingStation.Status.Done, false, 0L);
                                Inventory secondChest = new Inventory("pt-test-chest2", null, 5, 4);
                                zru.IsItemDone("Bread");
                                secondChest.AddItem("Bread", 1, 1, 0, 0L, "", false, false);
                                zru.SetSlot(0, "", 0f, CookingStation.Status.NotDone, false, 0L);
                                int breadCount = secondChest.GetAllItems().Where(zro.sjq).Sum(new Func<ItemDrop.ItemData, int>(ei.hvp.nji));
                                bool allStamped = secondChest.GetAllItems().All(ei.hvp.njj);
                                Ac(breadCount >= 2 & allStamped, $"t2383 the chance of extra food goes with it: {breadCount} bread in the chest (expected 2+), all stamped {allStamped}");
                                // Stage 3 returns with a null zrn, and stage 4 does the same. The
                                // add in stage 5 therefore happens two resumptions after the last
                                // done slot.
                                zrn = null;
                                zrm = 4;
                                return true;
                            }

                            case 4:
                                zrm = -1;
                                zrn = null;
                                zrm = 5;
                                return true;

                            case 5:
                            {
                                zrm = -1;
                                // No slot is done at this point, so bread added by name must carry
                                // no positive food stamp. The oven instance is then destroyed and
                                // its fields cleared.
                                Inventory thirdChest = new Inventory("pt-test-chest3", null, 5, 4);
                                Ac(thirdChest.AddItem("Bread", 1, 1, 0, 0L, "", false, false) != null && Crafting.Stamped(thirdChest.GetAllItems().First(), "pt.food") <= 0f, "t2383 bread added by name with no done slot in that frame stays bare (no leak)");
                                ZNetScene.instance.Destroy(zrt);
                                zro = null;
                                zrt = null;
                                zru = null;
                                stage = SaplingStage;
                                break;
                            }

                            case SaplingStage:
                                // Two prefab names are tried for the sapling. zrt holds the prefab
                                // itself here, not an instance. The seed is the first resource
                                // picked out by ei.hvp.njk.
                                zrt = ZNetScene.instance.GetPrefab("Beech_Sapling") ?? ZNetScene.instance.GetPrefab("Sapling_Beech");
                                zrv = (zrt != null) ? zrt.GetComponent<Piece>() : null;
                                zrw = (zrt != null) ? zrt.GetComponent<Plant>() : null;
                                zrp.seedName = zrv?.m_resources?.FirstOrDefault(ei.hvp.njk)?.m_resItem;
                                if (zrv == null || zrw == null || zrp.seedName == null)
                                {
                                    Ac(false, "t2388 no sapling piece or its seed");
                                    stage = PlantingDoneStage;
                                    break;
                                }

                                // The grow radius, the placement-cost flag and the four mass-plant
                                // settings are saved into zrx, zry and zrz to zsc before being
                                // overridden. The bed is set to 3 by 3 and centred on both axes.
                                zrx = zrw.m_growRadius;
                                zrw.m_growRadius = 0.4f;
                                zry = p.m_noPlacementCost;
                                p.m_noPlacementCost = false;
                                zrz = Plugin.MassPlantWidth.Value;
                                zsa = Plugin.MassPlantLength.Value;
                                zsb = Plugin.MassPlantCentreWidth.Value;
                                zsc = Plugin.MassPlantCentreLength.Value;
                                Plugin.MassPlantWidth.Value = 3;
                                Plugin.MassPlantLength.Value = 3;
                                Plugin.MassPlantCentreWidth.Value = true;
                                Plugin.MassPlantCentreLength.Value = true;
                                // If Give yields nothing, equipping is skipped and the held-tool
                                // stage still runs.
                                zsd = Give(p, "Cultivator");
                                if (zsd == null)
                                {
                                    stage = HeldStage;
                                    break;
                                }

                                p.EquipItem(zsd, true);
                                zrn = W(0.4f);
                                zrm = 6;
                                return true;

                            case 6:
                                zrm = -1;
                                stage = HeldStage;
                                break;

                            case HeldStage:
                                // The bed stage is set on, and a single MassPlant row of 1 is
                                // applied before the preview checks.
                                MassPlant.TestHeld = true;
                                Rows(new Mod[] { new Mod(Stat.MassPlant, 1f, false) });
                                zrn = W(0.3f);
                                zrm = 7;
                                return true;

                            case 7:
                            {
                                zrm = -1;
                                zrq.inv = p.GetInventory();
                                zrq.seed = zrp.seedName.m_itemData.m_shared.m_name;
                                zse = null;
                                zrm = -3;
                                // The bed sits 8 units ahead at ground height.
                                Vector3 bed = p.transform.position + zrs * 8f;
                                bed.y = ZoneSystem.instance.GetGroundHeight(bed);
                                // The flag is set only around Instantiate, so the copy's ZNetView
                                // skips its network setup. The flag is cleared at once so later
                                // spawns behave normally. The copy's colliders are disabled.
                                ZNetView.m_forceDisableInit = true;
                                zse = UnityEngine.Object.Instantiate(zrt, bed, Quaternion.identity);
                                ZNetView.m_forceDisableInit = false;
                                Collider[] colliders = zse.GetComponentsInChildren<Collider>(true);
                                for (int index = 0; index < colliders.Length; index++)
                                    colliders[index].enabled = false;
                                p.AddStamina(99999f);
                                // fxa is called with 4 before the checks whose messages speak of 4
                                // seeds. With a 3 by 3 bed, both the preview and Affordable must
                                // report 3, limited by seeds.
                                fxa(4, ref zrp, ref zrq);
                                MassPlant.TestShow(p, zse, zrw);
                                int affordable = MassPlant.Affordable(p, zrv, out MassPlant.Short shortOf);
                                Ac(MassPlant.ShownCells == 3 && affordable == 3 && shortOf == MassPlant.Short.Seeds, $"t2388 4 seeds, 3x3 bed: the preview draws {MassPlant.ShownCells} beside the game's own (expected 3), affordable {affordable} ({shortOf})");
                                // With fxa given 0, the preview must draw no cells.
                                fxa(0, ref zrp, ref zrq);
                                MassPlant.TestShow(p, zse, zrw);
                                Ac(MassPlant.ShownCells == 0, $"t2388 no seeds: the preview draws {MassPlant.ShownCells} (expected 0)");
                                // The build stamina is read only when a right-hand item and build
                                // pieces are present. A zero cost skips the stamina case and logs
                                // an info line instead.
                                float cost = (p.GetRightItem() == null || !(p.m_buildPieces != null)) ? 0f : p.GetBuildStamina();
                                if (cost > 0f)
                                {
                                    // Seeds are raised to 50 so that only stamina can limit the
                                    // count. Stamina is drained, then set to 3.5 times the cost.
                                    // For example, with a cost of 5 that leaves 17.5. Affordable
                                    // and the preview must both give 2, limited by stamina.
                                    fxa(50, ref zrp, ref zrq);
                                    p.UseStamina(p.GetStamina());
                                    p.AddStamina(cost * 3.5f);
                                    MassPlant.TestShow(p, zse, zrw);
                                    affordable = MassPlant.Affordable(p, zrv, out shortOf);
                                    Ac(affordable == 2 && shortOf == MassPlant.Short.Stamina && MassPlant.ShownCells == 2, $"t2388 stamina for 3.5 plantings (cost {cost:0.#}): affordable {affordable} ({shortOf}), preview {MassPlant.ShownCells} (expected 2)");
                                }
                                else
                                    Line("  info t2388 planting costs no stamina here - the stamina limit is not checked");

                                // The preview copy is destroyed. Seeds are set back to 4 and
                                // stamina refilled before one real placement at the spot
                                // TestPreview returns.
                                UnityEngine.Object.Destroy(zse);
                                zse = null;
                                fxa(4, ref zrp, ref zrq);
                                p.AddStamina(99999f);
                                Vector3 plantAt = MassPlant.TestPreview(bed, zrw, out float _);
                                p.PlacePiece(zrv, plantAt, Quaternion.identity, false, false);
                                zrn = W(0.6f);
                                zrm = 8;
                                return true;
                            }

                            case 8:
                            {
                                zrm = -3;
                                // After the click, LastPlanted must be 4 and LastShort must be
                                // Seeds, with exactly 1 seed still in the inventory.
                                int seedsLeft = zrq.inv.CountItems(zrq.seed, -1, true);
                                Ac(MassPlant.LastPlanted == 4 && MassPlant.LastShort == MassPlant.Short.Seeds && seedsLeft == 1, $"t2388 4 seeds, click: planted {MassPlant.LastPlanted} (expected 4), stopped by {MassPlant.LastShort}, seeds left for the game's own plant {seedsLeft} (expected 1)");
                                zsk();
                                // Plants are copied to a list before any is destroyed. Every plant
                                // within 6 units of the point 8 units ahead is removed.
                                foreach (Plant plant in UnityEngine.Object.FindObjectsByType<Plant>(FindObjectsSortMode.None).ToList())
                                    if (plant != null && Vector3.Distance(plant.transform.position, p.transform.position + zrs * 8f) < 6f)
                                        ZNetScene.instance.Destroy(plant.gameObject);

                                Rows(Array.Empty<Mod>());
                                zrq = default;
                                zsd = null;
                                zse = null;
                                stage = PlantingDoneStage;
                                break;
                            }

                            case PlantingDoneStage:
                                zrp = default;
                                zrt = null;
                                zrv = null;
                                zrw = null;
                                // Corrupt zones within 2000 units are cleared, and one resumption
                                // passes before a new zone is spawned.
                                CorruptZones.Clear(p.transform.position, 2000f);
                                zrn = W(1f);
                                zrm = 9;
                                return true;

                            case 9:
                                zrm = -1;
                                // Spawn is tried with true first, and with false only if that
                                // returns null. Either way the out value goes to zsf for the
                                // failure message.
                                if (CorruptZones.Spawn(p.transform.position, 0f, true, out zsf) == null)
                                    CorruptZones.Spawn(p.transform.position, 0f, false, out zsf);

                                zrn = W(3f);
                                zrm = 10;
                                return true;

                            case 10:
                            {
                                zrm = -1;
                                CorruptZone nearest = null;
                                float best = float.MaxValue;
                                // The nearest live zone is chosen by squared distance to its shape
                                // centre. Null zones and zones without a shape are skipped.
                                foreach (CorruptZone zone in CorruptZones.Live)
                                {
                                    if (!(zone == null) && zone.Shape != null)
                                    {
                                        float distance = (zone.Shape.Center - p.transform.position).sqrMagnitude;
                                        if (distance < best)
                                        {
                                            best = distance;
                                            nearest = zone;
                                        }
                                    }
                                }

                                GameObject tin = ZNetScene.instance.GetPrefab("MineRock_Tin");
                                if (nearest == null || tin == null)
                                {
                                    Ac(false, $"t2380 set-up: mist {nearest != null} ({zsf}), tin prefab {tin != null}");
                                    stage = FeastStage;
                                    break;
                                }

                                Vector3 spot = nearest.Shape.Center;
                                spot.y = ZoneSystem.instance.GetGroundHeight(spot);
                                // A tin rock is placed at ground height under the zone centre. zrx
                                // is reset here to act as an elapsed-time counter for polling.
                                zrt = UnityEngine.Object.Instantiate(tin, spot, Quaternion.identity);
                                zsg = zrt.GetComponent<TinMist>();
                                zrx = 0f;
                                stage = TinWaitStage;
                                break;
                            }

                            // Each poll adds 0.25 to zrx and reads TinMist again if it was
                            // missing.
                            case 11:
                                zrm = -1;
                                zsg = zsg ?? zrt.GetComponent<TinMist>();
                                zrx += 0.25f;
                                stage = TinWaitStage;
                                break;

                            case TinWaitStage:
                            {
                                // Polling goes on while zrx is below 5 and the tin is not yet Red,
                                // so there are at most 20 polls.
                                if (zrx < 5f && (zsg == null || !zsg.Red))
                                {
                                    zrn = W(0.25f);
                                    zrm = 11;
                                    return true;
                                }

                                Material[] worn = (zsg != null) ? zsg.Worn : null;
                                List<string> fails = new List<string>();
                                List<string> values = new List<string>();
                                if (worn != null)
                                {
                                    foreach (Material material in worn)
                                    {
                                        if (material == null)
                                            continue;

                                        // For the info line, each material lists its shader and
                                        // which of five texture and float properties it has.
                                        values.Add(material.shader.name + ":" + string.Join("/", new string[5]
                                        {
                                            "_MainTex",
                                            "_EmissiveTex",
                                            "_EmissionMap",
                                            "_EmissionColor",
                                            "_MossAlpha"
                                        }.Where(material.HasProperty)));
                                        // For each worn material, four things are checked. The
                                        // name must end in _scarlet and the main texture must be
                                        // the scarlet albedo. Any emission texture the shader has
                                        // must be the scarlet emission, and a _MossAlpha property
                                        // must not be above 0.
                                        if (!material.name.EndsWith("_scarlet"))
                                            fails.Add(material.name + " not scarlet");

                                        if (material.mainTexture == null || !material.mainTexture.name.Contains("scarlet-tin_albedo"))
                                            fails.Add(material.name + " albedo " + ((material.mainTexture != null) ? material.mainTexture.name : AgNone));

                                        string[] emissionProperties = new string[2] { "_EmissiveTex", "_EmissionMap" };
                                        foreach (string property in emissionProperties)
                                        {
                                            if (material.HasProperty(property) && (material.GetTexture(property) == null || !material.GetTexture(property).name.Contains("scarlet-tin_emission")))
                                                fails.Add(material.name + " " + property + " " + ((material.GetTexture(property) != null) ? material.GetTexture(property).name : AgNone));
                                        }

                                        if (material.HasProperty("_MossAlpha") && material.GetFloat("_MossAlpha") > 0f)
                                            fails.Add(material.name + " moss on");
                                    }
                                }

                                Line("  info t2380 tin materials: " + string.Join("; ", values));
                                // The check passes only when the tin is Red, Worn is present and
                                // no problem was found. At most four problems are joined into the
                                // message.
                                Ac(zsg != null && zsg.Red && worn != null && fails.Count == 0, $"t2380 a tin deposit in the mist wears scarlet on every slot: red {zsg != null && zsg.Red}, problems {fails.Count}{((fails.Count > 0) ? (": " + string.Join(AgComma, fails.Take(4))) : "")}");
                                ZNetScene.instance.Destroy(zrt);
                                zrt = null;
                                zsg = null;
                                stage = FeastStage;
                                break;
                            }

                            case FeastStage:
                            {
                                // Zones are cleared again before the feast part, and zsf is
                                // dropped.
                                CorruptZones.Clear(p.transform.position, 2000f);
                                zsf = null;
                                GameObject feastPiece = null;
                                ItemDrop dish = null;
                                // The first prefab with a Feast component is used, provided its
                                // piece has a resource that passes ei.hvp.njl. That resource's
                                // item becomes the dish.
                                foreach (GameObject candidate in ZNetScene.instance.m_prefabs)
                                {
                                    if (candidate == null || candidate.GetComponentInChildren<Feast>(true) == null)
                                        continue;

                                    Piece.Requirement cooked = candidate.GetComponent<Piece>()?.m_resources?.FirstOrDefault(ei.hvp.njl);
                                    if (cooked != null)
                                    {
                                        feastPiece = candidate;
                                        dish = cooked.m_resItem;
                                        break;
                                    }
                                }

                                if (feastPiece == null)
                                {
                                    Ac(false, "t2382 no feast piece with a cooked material");
                                    stage = RotationStage;
                                    break;
                                }

                                zrr = new axl();
                                zsh = p.GetInventory();
                                // The dish is added to the inventory with food 0.5 and duration
                                // 0.8 written as strings. The feast piece is then placed at ground
                                // height 3 units ahead.
                                zsd = zsh.AddItem(dish.name, 1, 1, 0, 0L, "", false, false);
                                if (zsd != null)
                                {
                                    zsd.m_customData["pt.food"] = "0.5";
                                    zsd.m_customData["pt.fooddur"] = "0.8";
                                }

                                zrr.at = p.transform.position + zrs * 3f;
                                zrr.at.y = ZoneSystem.instance.GetGroundHeight(zrr.at);
                                p.PlacePiece(feastPiece.GetComponent<Piece>(), zrr.at, Quaternion.identity, false, false);
                                zrn = W(0.5f);
                                zrm = 12;
                                return true;
                            }

                            case 12:
                            {
                                zrm = -1;
                                // The feast used is the first after ordering all feasts by
                                // zrr.sjr. Its ZDO must hold a served duration of 0.8, read by
                                // stable hash key.
                                Feast feast = UnityEngine.Object.FindObjectsByType<Feast>(FindObjectsSortMode.None).OrderBy(new Func<Feast, float>(zrr.sjr)).FirstOrDefault();
                                ZNetView feastView = (feast != null) ? feast.GetComponentInParent<ZNetView>() : null;
                                zsi = (feastView != null) ? feastView.GetZDO() : null;
                                float servedDur = (zsi == null) ? 0f : zsi.GetFloat("pt.served.fooddur".GetStableHashCode(), 0f);
                                Ac(zsi != null && Mathf.Abs(servedDur - 0.8f) < 0.001f, $"t2382 the feast set from a stamped dish keeps its duration stamp: {servedDur:0.##}");
                                // Without a ZDO, the reload part is skipped and cleanup runs.
                                if (zsi == null)
                                {
                                    stage = TidyStage;
                                    break;
                                }

                                zsj = ZNetScene.instance;
                                // The ZDO is detached, the object destroyed and its entry removed
                                // from m_instances. FindInstance then finds nothing until the
                                // scene builds a new object for the same ZDO.
                                feastView.ResetZDO();
                                UnityEngine.Object.Destroy(feastView.gameObject);
                                zsj.m_instances.Remove(zsi);
                                reborn = null;
                                zrx = 0f;
                                stage = RebornWaitStage;
                                break;
                            }

                            // Each poll looks up the instance again and adds 0.25 to zrx.
                            case 13:
                                zrm = -1;
                                reborn = zsj.FindInstance(zsi);
                                zrx += 0.25f;
                                stage = RebornWaitStage;
                                break;

                            case RebornWaitStage:
                            {
                                // Polling stops at 4 units of zrx or when an instance appears, so
                                // there are at most 16 polls.
                                if (zrx < 4f && reborn == null)
                                {
                                    zrn = W(0.25f);
                                    zrm = 13;
                                    return true;
                                }

                                Feast again = (reborn != null) ? reborn.GetComponentInChildren<Feast>() : null;
                                if (again == null)
                                {
                                    Ac(false, "t2382 the feast was not made again from its ZDO");
                                }
                                else
                                {
                                    axm eater = new axm();
                                    // Foods are cleared first so that the food looked up by name
                                    // can only come from this eat call.
                                    p.ClearFood();
                                    again.RPC_EatConfirmation(0L);
                                    eater.foodName = again.m_foodItem.m_itemData.m_shared.m_name;
                                    float baseBurn = again.m_foodItem.m_itemData.m_shared.m_foodBurnTime;
                                    Player.Food eaten = p.GetFoods().FirstOrDefault(eater.sjs);
                                    // The eaten time must exceed base × (1 + bonus + 0.8) × 0.98.
                                    // For example, a 1800 s base with no bonus gives 3240 s
                                    // expected and a threshold of 3175.2 s. The bonus is 0 when no
                                    // progress or stats exist.
                                    float bonus = Progress.Current?.Stats?.Get(Stat.FoodDurationPct) ?? 0f;
                                    Ac(eaten != null && eaten.m_time > baseBurn * (1f + bonus + 0.8f) * 0.98f, $"t2382 eaten after the reload: {((eaten == null) ? 0f : eaten.m_time / 60f):0.#} min of {baseBurn / 60f:0.#} base (expected about {baseBurn * (1f + bonus + 0.8f) / 60f:0.#} with the cook's +80%)");
                                    p.ClearFood();
                                    zsj.Destroy(reborn.gameObject);
                                }

                                zsj = null;
                                stage = TidyStage;
                                break;
                            }

                            case TidyStage:
                                // The dish is removed only if it is still in the inventory, since
                                // placing the feast may have used it up.
                                if (zsd != null && zsh.ContainsItem(zsd))
                                    zsh.RemoveItem(zsd);

                                zrr = null;
                                zsh = null;
                                zsd = null;
                                zsi = null;
                                stage = RotationStage;
                                break;

                            case RotationStage:
                            {
                                Clear(p);
                                Rows(Array.Empty<Mod>());
                                // placeRot is read before and after each turn to show how far the
                                // hammer rotation moves.
                                int noRot = placeRot.Invoke(p);
                                float straight = MassPlant.Angle(p);
                                // One turn must move the bed 7.5° with no hammer change. Two more
                                // make 22.5°, which must move the hammer by exactly 1. Turning
                                // back 3 must return both to the start.
                                MassPlant.Turn(1);
                                float oneStep = MassPlant.Angle(p);
                                int rotAfterStep = placeRot.Invoke(p);
                                MassPlant.Turn(2);
                                float threeSteps = MassPlant.Angle(p);
                                int rotAfterThree = placeRot.Invoke(p);
                                MassPlant.Turn(-3);
                                float back = MassPlant.Angle(p);
                                Ac(Mathf.Abs(Mathf.DeltaAngle(straight, oneStep) - 7.5f) < 0.01f && rotAfterStep == noRot, $"t2388 one wheel step turns the bed 7.5° ({straight:0.#} -> {oneStep:0.#}), the hammer stays at {rotAfterStep - noRot}");
                                Ac(Mathf.Abs(Mathf.DeltaAngle(straight, threeSteps) - 22.5f) < 0.01f && rotAfterThree == noRot + 1, $"t2388 three steps make one building step: bed {threeSteps:0.#}, hammer +{rotAfterThree - noRot}");
                                Ac(Mathf.Abs(Mathf.DeltaAngle(straight, back)) < 0.01f && placeRot.Invoke(p) == noRot, $"t2388 three back return it: {back:0.#}");
                                // The summary gives acBad's count or OK, plus what ErrStop
                                // returns. Returning false here ends the sequence.
                                Line("  inbox1119c: " + ((acBad != 0) ? (acBad + " problem(s)") : "OK") + "; errors: " + ErrStop());
                                return false;
                            }

                            // After the end, zrm is left at -1, so any further MoveNext lands here
                            // and returns false.
                            default:
                                return false;
                        }
                    }
                }
                catch
                {
                    ((IDisposable)this).Dispose();
                    // The exception is rethrown after Dispose so the caller still sees it.
                    throw;
                }
            }
        }
    }
}
