/*
 * Runs three coroutine self-test steps against a player. Each step starts error capture with
 * ErrStart, counts failures through a local Check that prints a FAIL line, and ends by printing a
 * summary and the ErrStop result. The planting step spawns real building pieces, calls the
 * mass-plant ghost postfix and preview directly, places a bed, and restores every global it
 * touched in a finally block. The portal step fills the destination map with twenty synthetic
 * gates and operates the dropdown through buttons read from private static fields. The punch step
 * runs seeded statistical trials on socket punching, then checks affix catalogue entries and
 * jewellery slot multipliers.
 */
#pragma warning disable 1591
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using PassiveTree.Loot;
using Splatform;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        /// <summary>
        /// Tests two building prefabs at three yaw angles each. For every pair it checks ghost
        /// snapping for five snap-point indexes, places a real bed and verifies its grid and saved
        /// angle, then checks free placement out of range, the priority of an existing crop grid,
        /// the room-to-grow block and the behaviour without mastery. Every value it mutates is
        /// captured before the try, so the finally block can restore it even if the coroutine stops
        /// early.
        /// </summary>
        private static IEnumerator AdminPlantSnap1025Step(Player p)
        {
            ErrStart();
            int bad = 0;
            // Resets the player and clears the mod rows before moving to the arena, so earlier
            // steps cannot leak mastery into this one.
            Clear(p);
            Rows(Array.Empty<Mod>());
            yield return ToArena(p);

            // Takes whichever of the two sapling prefab names resolves first.
            GameObject prefab = ZNetScene.instance.GetPrefab("Beech_Sapling") ?? ZNetScene.instance.GetPrefab("Sapling_Beech");
            Plant plant = prefab.GetComponent<Plant>();
            Piece piece = prefab.GetComponent<Piece>();
            // The grow radius belongs to the shared prefab component, so changing it affects every
            // placement until finally restores it.
            float oldRadius = plant.m_growRadius;
            // The field reference gives read and write access to the private placement rotation,
            // which is why it can be assigned as rotation(p) = 2.
            AccessTools.FieldRef<Player, int> rotation = AccessTools.FieldRefAccess<Player, int>("m_placeRotation");
            int oldRotation = rotation(p);
            int oldWidth = Plugin.MassPlantWidth.Value;
            int oldLength = Plugin.MassPlantLength.Value;
            int oldSnap = MassPlant.snapPoint;
            bool oldNoCost = p.m_noPlacementCost;
            GameObject building = null;
            GameObject crop = null;
            // Snapshot of every plant already in the scene, so NewPlants can isolate those created
            // by this test.
            HashSet<Plant> oldPlants = new HashSet<Plant>(UnityEngine.Object.FindObjectsByType<Plant>(FindObjectsSortMode.None));
            // The postfix of the nested patch class is reflected and invoked with the player, so
            // the snapping logic runs at once instead of waiting for the next placement update.
            MethodInfo ghostPostfix = AccessTools.Method(AccessTools.Inner(typeof(MassPlant), "Player_UpdatePlacementGhost"), "Postfix");

            void Check(bool ok, string label)
            {
                if (ok)
                {
                    return;
                }
                bad++;
                Line("  FAIL " + label);
            }

            // Leaves out the deliberately placed crop, because it stands for an existing bed
            // rather than a planted result.
            List<Plant> NewPlants()
            {
                return UnityEngine.Object.FindObjectsByType<Plant>(FindObjectsSortMode.None)
                    .Where(x => !oldPlants.Contains(x) && x.gameObject != crop)
                    .ToList();
            }

            // Drops height so snap checks compare only the horizontal position; ghost and anchor
            // can sit at different ground heights.
            Vector3 Flat(Vector3 v)
            {
                return new Vector3(v.x, 0f, v.z);
            }

            try
            {
                plant.m_growRadius = 0.15f;
                Plugin.MassPlantWidth.Value = 3;
                Plugin.MassPlantLength.Value = 3;
                p.m_noPlacementCost = true;
                // A MassPlant row grants the mastery. It is removed and re-added later to test the
                // behaviour without it.
                Rows(new[] { new Mod(Stat.MassPlant, 1f, false) });
                ItemDrop.ItemData cultivator = GiveRaw(p, "Cultivator");
                p.EquipItem(cultivator, false);
                yield return W(0.5f);

                // The build category is set first so the seedling's piece can be selected from the
                // current category.
                p.m_buildPieces.SetCategory((int)piece.m_category);
                Check(p.SetSelectedPiece(piece), "massplant native seedling selected");
                GameObject ghost = p.m_placementGhost;
                Check(ghost != null && ghost.GetComponent<Plant>() != null, "massplant native placement ghost exists");
                List<Transform> seedlingSnaps = new List<Transform>();
                piece.GetSnapPoints(seedlingSnaps);
                Line("  native seedling snap points: " + seedlingSnaps.Count);
                Vector3 spot = p.transform.position + Vector3.forward * 4f;
                spot.y = ZoneSystem.instance.GetGroundHeight(spot);

                foreach (string name in new[] { "wood_floor", "woodwall" })
                {
                    foreach (float angle in new[] { 0f, 22.5f, 67.5f })
                    {
                        building = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab(name), spot, Quaternion.Euler(0f, angle, 0f));
                        Piece wall = building.GetComponent<Piece>();
                        wall.SetCreator(p.GetPlayerID(), default(PlatformUserID));
                        List<Transform> snaps = new List<Transform>();
                        wall.GetSnapPoints(snaps);
                        Check(snaps.Count > 0, "massplant real " + name + " has native snap points at " + angle);
                        // Uses the lowest snap point as the anchor. The building is then shifted
                        // vertically so this point sits 0.25 below local ground: with ground at 30
                        // and the point at 30.5, the shift is 30 - 0.25 - 30.5 = -0.75, leaving it
                        // at 29.75.
                        Transform low = snaps.OrderBy(x => x.position.y).First();
                        building.transform.position += Vector3.up * (ZoneSystem.instance.GetGroundHeight(low.position) - 0.25f - low.position.y);
                        // Syncing transforms lets physics queries see the moved building before
                        // the preview runs.
                        Physics.SyncTransforms();
                        Vector3 anchor = low.position;
                        // Aims slightly off the anchor (about 0.16 horizontally), close enough
                        // that snapping should pull both ghost and rows back onto it.
                        Vector3 aim = anchor + new Vector3(0.12f, 0f, 0.1f);
                        aim.y = ZoneSystem.instance.GetGroundHeight(aim);

                        // Rotation is forced to 2 on each pass. Every snap-point index must still
                        // centre the ghost and the rows on the anchor, with the row angle equal to
                        // the building's yaw.
                        for (int s = 0; s < 5; s++)
                        {
                            MassPlant.snapPoint = s;
                            rotation(p) = 2;
                            ghost.transform.position = aim;
                            ghost.SetActive(true);
                            ghostPostfix.Invoke(null, new object[] { p });
                            Check(Flat(ghost.transform.position - anchor).magnitude < 0.01f, "massplant native ghost anchor " + s + " snaps to building at " + angle + " degrees");
                            Vector3 start = MassPlant.TestPreview(aim, plant, out float startAngle);
                            Check(Flat(start - anchor).magnitude < 0.01f && Mathf.Abs(Mathf.DeltaAngle(startAngle, angle)) < 0.01f, "massplant anchor " + s + " rows align to building at " + angle);
                        }

                        // Snap index 1 is used for the real placement. Its preview centre and
                        // angle become the reference for the checks below.
                        MassPlant.snapPoint = 1;
                        Vector3 centre = MassPlant.TestPreview(aim, plant, out float shown);
                        float step = MassPlant.TestStep;
                        // Stamina is topped up and placement cost is disabled, so PlacePiece
                        // cannot be refused for either reason.
                        p.AddStamina(99999f);
                        p.PlacePiece(piece, centre, Quaternion.identity, false, false);
                        yield return W(ArenaBumpsMax);

                        List<Plant> planted = NewPlants();
                        // Each planted position is rotated into the bed's frame by the inverse of
                        // the shown yaw. Both local axes must then be whole multiples of step;
                        // with step 0.5, a local x of 1.004 gives 2.008, which is 0.008 from 2 and
                        // passes.
                        Quaternion inv = Quaternion.Inverse(Quaternion.Euler(0f, shown, 0f));
                        bool onGrid = planted.All(x =>
                        {
                            Vector3 local = inv * (x.transform.position - centre);
                            return Mathf.Abs(local.x / step - Mathf.Round(local.x / step)) < 0.01f
                                && Mathf.Abs(local.z / step - Mathf.Round(local.z / step)) < 0.01f;
                        });
                        // Each planted seedling must have the shown bed angle stored in its ZDO
                        // under PT_BedAngle.
                        bool savedRotation = planted.All(x => Mathf.Abs(Mathf.DeltaAngle(x.GetComponent<ZNetView>().GetZDO().GetFloat("PT_BedAngle"), shown)) < 0.01f);
                        Check(planted.Count >= 3 & onGrid & savedRotation, "massplant actual snapped bed by " + name + " at " + angle + ": planted=" + planted.Count + ", on grid=" + onGrid + ", saved rotation=" + savedRotation);
                        foreach (Plant r in planted)
                        {
                            ZNetScene.instance.Destroy(r.gameObject);
                        }
                        yield return W(0.2f);

                        Physics.SyncTransforms();
                        // Four units to the right is treated as outside building snap range. The
                        // preview must return the point unchanged, and rotation 2 must give an
                        // angle of 45 degrees.
                        Vector3 outside = aim + Vector3.right * 4f;
                        outside.y = ZoneSystem.instance.GetGroundHeight(outside);
                        rotation(p) = 2;
                        Vector3 free = MassPlant.TestPreview(outside, plant, out float freeAngle);
                        Check(Flat(free - outside).magnitude < 0.001f && Mathf.Abs(Mathf.DeltaAngle(freeAngle, 45f)) < 0.01f, "massplant outside building snap range remains free");
                        // A crop is placed 0.4 from the anchor along the 22.5-degree direction,
                        // with bed angle 22.5 and step 0.4 stored on it. A preview near the
                        // building must then adopt that crop's grid: angle 22.5 and offsets that
                        // are whole multiples of 0.4.
                        crop = UnityEngine.Object.Instantiate(prefab, anchor + Quaternion.Euler(0f, 22.5f, 0f) * Vector3.left * 0.4f, Quaternion.identity);
                        ZDO zdo = crop.GetComponent<ZNetView>().GetZDO();
                        zdo.Set("PT_BedAngle", 22.5f);
                        zdo.Set("PT_BedStep", 0.4f);
                        Physics.SyncTransforms();
                        Vector3 near = MassPlant.TestPreview(aim, plant, out float nearAngle);
                        Vector3 offset = Quaternion.Inverse(Quaternion.Euler(0f, 22.5f, 0f)) * (near - crop.transform.position);
                        Check(Mathf.Abs(Mathf.DeltaAngle(nearAngle, 22.5f)) < 0.01f
                            && Mathf.Abs(offset.x / 0.4f - Mathf.Round(offset.x / 0.4f)) < 0.01f
                            && Mathf.Abs(offset.z / 0.4f - Mathf.Round(offset.z / 0.4f)) < 0.01f, "massplant existing crop grid keeps priority near buildings");
                        ZNetScene.instance.Destroy(crop);
                        crop = null;
                        yield return W(0.2f);

                        // The private Free check is called at the building's own position and must
                        // report no room, so snapping does not bypass collision with the piece.
                        Check(!(bool)AccessTools.Method(typeof(MassPlant), "Free").Invoke(null, new object[] { plant, building.transform.position }), "massplant solid building still blocks room-to-grow check");
                        // With the mod rows cleared, the postfix must leave the ghost exactly at
                        // aim. Exact equality is intended here, since no adjustment should happen
                        // at all.
                        Rows(Array.Empty<Mod>());
                        ghost.transform.position = aim;
                        ghost.SetActive(true);
                        ghostPostfix.Invoke(null, new object[] { p });
                        Check(ghost.transform.position == aim, "massplant without mastery does not move the seedling");
                        // Restores mastery for the next prefab and angle combination before the
                        // building is destroyed.
                        Rows(new[] { new Mod(Stat.MassPlant, 1f, false) });
                        ZNetScene.instance.Destroy(building);
                        building = null;
                        yield return W(0.2f);
                    }
                }
            }
            finally
            {
                // Cleanup destroys any seedlings still left from a failed or interrupted pass. The
                // null check skips Unity objects that were already destroyed.
                foreach (Plant left in NewPlants())
                {
                    if (left != null)
                    {
                        ZNetScene.instance.Destroy(left.gameObject);
                    }
                }
                if (building != null)
                {
                    ZNetScene.instance.Destroy(building);
                }
                if (crop != null)
                {
                    ZNetScene.instance.Destroy(crop);
                }
                plant.m_growRadius = oldRadius;
                rotation(p) = oldRotation;
                Plugin.MassPlantWidth.Value = oldWidth;
                Plugin.MassPlantLength.Value = oldLength;
                MassPlant.snapPoint = oldSnap;
                p.m_noPlacementCost = oldNoCost;
                Clear(p);
                Rows(Array.Empty<Mod>());
            }

            Line("  adminplantsnap1025: " + (bad == 0 ? "OK" : bad + " problem(s)"));
            Line("  errors: " + ErrStop());
        }

        /// <summary>
        /// Spawns a gate three units to the player's right and opens its destination map. It fills
        /// twenty synthetic gates and checks that the dropdown lists them in a scrolling view, that
        /// selecting one closes the list and updates the name without writing a link, that an
        /// outside click closes the list, and that an empty list disables the dropdown.
        /// </summary>
        private static IEnumerator AdminPortal1024Step(Player p)
        {
            ErrStart();
            int bad = 0;

            void Check(bool ok, string label)
            {
                if (ok)
                {
                    return;
                }
                bad++;
                Line("  FAIL " + label);
            }

            // The gate is created before the try, so finally can always close the map and destroy
            // it.
            GameObject gate = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("PT_GoldlightGate"), p.transform.position + p.transform.right * 3f, Quaternion.identity);
            try
            {
                yield return W(0.5f);

                GoldlightGateMap.Open(gate.GetComponent<TeleportWorld>());
                yield return W(1f);

                List<GoldlightGate.Gate> gates = new List<GoldlightGate.Gate>();
                // Gate ids 1 to 20 share one fixed user part. Even ids get "Northern harbour"
                // tags, and positions step 100 units forward, so gate 20 lies 2000 units away.
                for (uint i = 1u; i <= 20u; i++)
                {
                    gates.Add(new GoldlightGate.Gate
                    {
                        Id = new ZDOID(87654321L, i),
                        Tag = i % 2u == 0u ? "Northern harbour " + i : "Лесная база " + i,
                        Pos = p.transform.position + p.transform.forward * (i * 100f),
                        Rot = Quaternion.identity
                    });
                }
                GoldlightGateMap.Fill(gates, true);
                yield return W(ArenaBumpsMax);

                // The dropdown button is read from a private static field of the map, because the
                // test operates it by invoking its click handlers.
                Button choose = (Button)AccessTools.Field(typeof(GoldlightGateMap), "choose").GetValue(null);
                Check(choose != null && choose.interactable, "t1725 selected portal name is a selectable dropdown");
                choose.onClick.Invoke();
                yield return W(ArenaBumpsMax);

                GameObject choices = (GameObject)AccessTools.Field(typeof(GoldlightGateMap), "choices").GetValue(null);
                ScrollRect list = choices.GetComponentInChildren<ScrollRect>();
                // Expects one row per gate, with content taller than the viewport, so the list has
                // to scroll.
                Check(list != null && list.content.childCount == 20 && list.content.rect.height > list.viewport.rect.height, "t1725 all twenty destinations are available in a scrollable list");
                yield return Shot("t1725-list", ArenaBumpsMax);

                // Child 19 is the last row, gate 20, whose even id gives the tag "Northern harbour
                // 20" checked below.
                list.content.GetChild(19).GetComponent<Button>().onClick.Invoke();
                yield return W(0.6f);

                // The static choices field goes back to null once the list is closed.
                Check(AccessTools.Field(typeof(GoldlightGateMap), "choices").GetValue(null) == null, "t1725 selecting closes the list");
                Check(choose.GetComponentInChildren<TextMeshProUGUI>().text.Contains("Northern harbour 20"), "t1725 selecting distant destination updates the selected name");
                Check(!GoldlightGate.LinkOf(gate.GetComponent<ZNetView>().GetZDO()).Valid, "t1725 choosing a destination does not inscribe a link");
                choose.onClick.Invoke();
                yield return W(0.2f);

                choices = (GameObject)AccessTools.Field(typeof(GoldlightGateMap), "choices").GetValue(null);
                // The list's root object carries its own Button, which acts as the outside-click
                // backdrop.
                choices.GetComponent<Button>().onClick.Invoke();
                yield return W(0.2f);

                Check(AccessTools.Field(typeof(GoldlightGateMap), "choices").GetValue(null) == null, "t1725 outside click closes the list");
                GoldlightGateMap.Fill(new List<GoldlightGate.Gate>(), true);
                Check(!choose.interactable, "t1725 empty destination list disables dropdown");
            }
            finally
            {
                AccessTools.Method(typeof(GoldlightGateMap), "Close").Invoke(null, null);
                if (gate != null)
                {
                    ZNetScene.instance.Destroy(gate);
                }
            }

            Line("  adminportal1024: " + (bad == 0 ? "OK" : bad + " problem(s)"));
            Line("  errors: " + ErrStop());
        }

        /// <summary>
        /// Works on a clone of the flint axe with fresh custom data, where pt.sockets holds one
        /// character per socket. It measures punch outcomes over many seeded trials, then checks
        /// sigil blocking, ring affix definitions and jewellery slot multipliers.
        /// </summary>
        private static IEnumerator AdminPunch1024Step(Player p)
        {
            ErrStart();
            int bad = 0;

            void Check(bool ok, string label)
            {
                if (ok)
                {
                    return;
                }
                bad++;
                Line("  FAIL " + label);
            }

            GameObject axe = ObjectDB.instance.GetItemPrefab("AxeFlint");
            ItemDrop.ItemData item = axe.GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_dropPrefab = axe;
            item.m_customData = new Dictionary<string, string>();
            // A fixed seed keeps the frequency windows below reproducible between runs.
            System.Random rng = new System.Random(1771);

            // For start counts 0 to 3, every punch must land on start plus or minus one, clamped
            // to 0..3. From 3 the only allowed results are 3 and 2; from 0 they are 1 and 0.
            for (int start = 0; start <= 3; start++)
            {
                bool inBounds = true;
                int raised = 0;
                for (int i = 0; i < 10000; i++)
                {
                    item.m_customData["pt.sockets"] = new string('r', start);
                    ItemSockets.Punch(item, 'r', rng, 0f, 0f);
                    int count = ItemSockets.Count(item);
                    inBounds &= count >= 0 && count <= 3 && (count == Mathf.Clamp(start + 1, 0, 3) || count == Mathf.Clamp(start - 1, 0, 3));
                    if (count > start)
                    {
                        raised++;
                    }
                }
                Check(inBounds, "t1771 socket bounds from " + start);
                if (start == 2)
                {
                    // From two sockets, gaining one must happen 33 to 37 percent of the time, that
                    // is, about one third.
                    Check(raised > 3300 && raised < 3700, "t1771 base +1 frequency=" + raised + "/10000");
                }
            }

            item.m_customData["pt.sockets"] = "r";
            // With both trailing chance arguments at 1, punching a single ordinary socket must
            // produce exactly "rd".
            ItemSockets.Punch(item, 'r', rng, 1f, 1f);
            Check(ItemSockets.Kinds(item) == "rd", "t1771 Runecarver extra and divine bonuses preserved");

            foreach (char kind in new[] { 'd', 'c' })
            {
                int[] counts = new int[4];
                bool valid = true;
                // Recolouring "rrr" must give 1, 2 or 3 sockets of the new kind with roughly equal
                // frequency: 9000 trials give about 3000 each, and each count must fall within
                // 2700..3300. Zero hits is rejected by valid, and counts[0] is never checked.
                for (int i = 0; i < 9000; i++)
                {
                    item.m_customData["pt.sockets"] = "rrr";
                    ItemSockets.Punch(item, kind, rng, 0f, 0f);
                    string kinds = ItemSockets.Kinds(item);
                    int hits = kinds.Count(c => c == kind);
                    valid &= kinds.Length == 3 && hits >= 1 && hits <= 3;
                    counts[hits]++;
                }
                Check(valid && counts.Skip(1).All(x => x > 2700 && x < 3300), "t1771 recolour " + kind + " uniformly 1..3: " + string.Join(",", counts.Skip(1)));
                // From "dcr" only the ordinary socket may change. After that no ordinary socket
                // remains, so CanPunch must refuse that kind.
                item.m_customData["pt.sockets"] = "dcr";
                ItemSockets.Punch(item, kind, rng, 0f, 0f);
                Check(ItemSockets.Kinds(item) == "dc" + kind, "t1771 preserves existing special sockets");
                Check(!ItemSockets.CanPunch(item, kind), "t1771 no ordinary sockets blocks special punch");
            }

            item.m_customData["pt.sockets"] = "rr";
            // Any non-empty sigil data, even an unrecognised id, must make every punch kind fail
            // and leave the sockets untouched.
            item.m_customData["pt.sigils"] = "unknown-saved-sigil|";
            foreach (char kind in new[] { 'r', 'd', 'c' })
            {
                Check(!ItemSockets.Punch(item, kind, rng, 1f, 1f) && ItemSockets.Kinds(item) == "rr", "t1771 installed sigil blocks " + kind);
            }

            foreach (string id in new[] { "ring.jump-height", "ring.jump-range" })
            {
                Check(LootCatalog.ById.TryGetValue(id, out LootCatalog.AffixDef affix) && affix.Generation && affix.Mods.Count == 1, "t1769 separate generated property " + id);
            }
            // The combined jump affix must stay in the catalogue for saved items, while being
            // excluded from generation.
            Check(LootCatalog.ById.TryGetValue("ring.jump", out LootCatalog.AffixDef combined) && !combined.Generation && combined.Mods.Count == 2, "t1769 saved combined affix still readable");

            foreach (GameObject prefab in ObjectDB.instance.m_items)
            {
                ItemDrop.ItemData data = prefab.GetComponent<ItemDrop>()?.m_itemData;
                if (data != null)
                {
                    // A clone with its drop prefab set is passed to Rings.Is and Belts.Is. Rings
                    // must get a slot multiplier of 0.5 and belts 0.7.
                    ItemDrop.ItemData copy = data.Clone();
                    copy.m_dropPrefab = prefab;
                    if (Rings.Is(copy) || Belts.Is(copy))
                    {
                        Check(Mathf.Approximately(LootRoller.SlotMult(ItemTags.Of(copy)), Rings.Is(copy) ? 0.5f : 0.7f), "t1769 jewellery multiplier " + prefab.name);
                    }
                }
            }

            // This is the method's only yield, so everything above runs within a single frame.
            yield return W(0.1f);

            Line("  adminpunch1024: " + (bad == 0 ? "OK" : bad + " problem(s)"));
            Line("  errors: " + ErrStop());
        }
    }
}
