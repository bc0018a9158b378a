/*
 * Measures and photographs worn rings on the player as self-tests. Fits goes through the six
 * finger seats and finds each worn ring, either as a rigid child of the finger bone or as a
 * separate skinned renderer. It compares the ring's hole radius with a finger radius estimated
 * from body vertices that BodyVertices bakes once; SkinFit measures the skinned rings. RingShots,
 * RingShow and FocusShow are coroutines that take over the main camera, hide the HUD and save
 * screenshots. RingShow and FocusShow also give items, pin the time of day, write a text log when
 * Out is set and quit the application.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx;
using HarmonyLib;
using PassiveTree.Loot;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        /// <summary>
        /// Writes one result line per seat, 0 to 5. It looks for a rigid PT_WornRing under the
        /// finger bone first. If that is absent but a PT_WornRingSkin_ object exists for the bone,
        /// the seat is measured by SkinFit. Otherwise the seat is marked FAIL. The body vertices
        /// are baked once and shared by every seat.
        /// </summary>
        private static void Fits(Player p, string label)
        {
            Line("  " + label + ":");
            var body = BodyVertices(p);

            for (var seat = 0; seat < 6; seat++)
            {
                var bone = Rings.FingerOfSeat(seat);
                var fingerT = Utils.FindChild(p.transform, bone);
                // A missing finger bone leaves skin null, and the skinned branch requires the
                // bone, so such a seat ends in the FAIL branch.
                var skin = fingerT != null ? fingerT.Find("PT_WornRing") : null;
                var smr = Utils.FindChild(p.transform, "PT_WornRingSkin_" + bone);

                if (skin == null && smr != null && fingerT != null)
                {
                    Line("    " + SkinFit(smr.GetComponent<SkinnedMeshRenderer>(), fingerT, seat, body));
                    continue;
                }

                if (skin == null)
                {
                    Line("    seat " + seat + " " + bone + ": no ring  ! FAIL");
                    continue;
                }

                var model = skin.GetComponent<Rings.WornModel>()?.Name;
                var seatOf = Rings.SeatOf(model, bone);

                // The next joint is the first child of the finger bone that is not a worn ring.
                // The ring is skipped because it hangs under the same bone.
                Transform prox = null;
                for (var c = 0; c < fingerT.childCount; c++)
                {
                    if (fingerT.GetChild(c).name.StartsWith("PT_WornRing")) continue;
                    prox = fingerT.GetChild(c);
                    break;
                }

                var mesh = skin.GetComponent<MeshFilter>().sharedMesh;
                // Hole gives the hole's centre in the ring mesh's local space in xyz and its
                // radius in w. The centre is carried to world space, and the radius is scaled by
                // the lossy scale's x component.
                var hole = Rings.Hole(mesh, mesh.bounds);
                var center = skin.TransformPoint(new Vector3(hole.x, hole.y, hole.z));
                var radius = hole.w * skin.lossyScale.x;

                var get = "finger -";
                if (prox != null && body.Count > 0)
                {
                    // home becomes the unit axis from this joint toward the next, and span is the
                    // phalanx length. The 1e-6 floor keeps the division finite when the two joints
                    // coincide.
                    var home = prox.position - fingerT.position;
                    var span = home.magnitude;
                    home /= Mathf.Max(1e-6f, span);

                    var rs = new List<float>();
                    foreach (var v in body)
                    {
                        var d = v - center;
                        var along = Vector3.Dot(d, home);
                        // Only body vertices in a slab of ±20% of the phalanx length around the
                        // ring centre count; with a span of 0.03 m that is ±6 mm along the axis.
                        if (Mathf.Abs(along) > span * 0.2f) continue;
                        var rim = (d - home * along).magnitude;
                        // Distances from the axis are kept only below span × ArenaFlat, which
                        // keeps far-off geometry out of the estimate.
                        if (rim < span * ArenaFlat) rs.Add(rim);
                    }
                    // The finger radius is the median of the smallest quarter of the rim
                    // distances, taking at least two. For example, 40 vertices give the 10 nearest
                    // and r = f[5], and 5 vertices give the 2 nearest and r = f[1]. With fewer
                    // than four, the text stays "finger -".
                    if (rs.Count >= 4)
                    {
                        rs.Sort();
                        var f = rs.Take(Mathf.Max(2, rs.Count / 4)).ToList();
                        var r = f[f.Count / 2];
                        // Lengths are multiplied by 1000 and labelled mm. A hoop/finger ratio
                        // above 1 means the hole is wider than the finger.
                        get = $"finger r {r * 1000:F1} mm, hoop/finger {radius / Mathf.Max(1e-6f, r):F2} ({rs.Count} verts)";
                    }
                }

                // Prints the ring's local pose and the seat parameters from Rings.SeatOf next to
                // the measured fit, so the two can be compared on one line.
                Line($"    seat {seat} {bone}: {model}, hoop r {radius * 1000:F1} mm, " +
                     $"{get}; local pos {skin.localPosition.ToString("F4")}, rot {skin.localEulerAngles.ToString("F1")}, scale {skin.localScale.x:F4}; " +
                     $"seat along {seatOf.Along:F3} width {seatOf.Width:F3} (x{Rings.SeatFit:F2}) roll {seatOf.Roll:F1}");
            }
        }

        /// <summary>
        /// Where a skinned ring finally stands, as the mesh actually renders it:
        /// how far along the phalanx its centre is, how far off the bone's axis,
        /// its inner radius, and the finger's own radius beside it.
        /// </summary>
        private static string SkinFit(SkinnedMeshRenderer smr, Transform bone, int seat, List<Vector3> verts)
        {
            if (smr == null)
                return $"seat {seat} {bone.name}: skinned ring without a renderer  ! FAIL";

            // The next joint is chosen the same way as in Fits, skipping any worn-ring child.
            Transform prox = null;
            for (var c = 0; c < bone.childCount; c++)
            {
                if (bone.GetChild(c).name.StartsWith("PT_WornRing")) continue;
                prox = bone.GetChild(c);
                break;
            }

            // BakeMesh with useScale true bakes the current pose with scale, so only the
            // renderer's position and rotation are applied to reach world space. The scratch mesh
            // is destroyed once its vertices are copied.
            var baked = new Mesh();
            smr.BakeMesh(baked, true);
            var tr = smr.transform;
            var world = baked.vertices.Select(v => tr.position + tr.rotation * v).ToList();
            UnityEngine.Object.Destroy(baked);

            // Without vertices, or without a next joint to give the axis, there is nothing to
            // measure.
            if (world.Count == 0 || prox == null) return $"seat {seat} {bone.name}: skinned, nothing to measure";

            // The ring centre is the plain mean of its vertices, so denser parts of the mesh pull
            // it toward themselves.
            var center = Vector3.zero;
            foreach (var w in world) center += w;
            center /= world.Count;

            var home = prox.position - bone.position;
            var span = home.magnitude;
            home /= Mathf.Max(1e-6f, span);
            var d = center - bone.position;
            // along is the centre's place as a fraction of the phalanx: 0 at this joint, 1 at the
            // next, 0.5 midway. off is the perpendicular distance from the bone axis.
            var along = Vector3.Dot(d, home) / Mathf.Max(1e-6f, span);
            var off = (d - home * Vector3.Dot(d, home)).magnitude;

            // The inner radius is the smallest distance of any ring vertex from the axis line
            // through the centre. It is measured across the axis, so the band's width along the
            // finger does not count.
            var inner = float.MaxValue;
            foreach (var w in world)
            {
                var e = w - center;
                inner = Mathf.Min(inner, (e - home * Vector3.Dot(e, home)).magnitude);
            }

            // The finger radius is estimated exactly as in Fits. With fewer than four nearby
            // vertices the suffix stays empty.
            var get = "";
            var rs = new List<float>();
            foreach (var f in verts)
            {
                var e = f - center;
                var a = Vector3.Dot(e, home);
                if (Mathf.Abs(a) > span * 0.2f) continue;
                var rim = (e - home * a).magnitude;
                if (rim < span * ArenaFlat) rs.Add(rim);
            }
            if (rs.Count >= 4)
            {
                rs.Sort();
                var f = rs.Take(Mathf.Max(2, rs.Count / 4)).ToList();
                var r = f[f.Count / 2];
                get = $", finger r {r * 1000:F1} mm, ring/finger {inner / Mathf.Max(1e-6f, r):F2}";
            }

            return $"seat {seat} {bone.name}: skinned ({smr.sharedMesh?.name}), along {along:F2} of the phalanx, " +
                   $"off axis {off * 1000:F1} mm, inner r {inner * 1000:F1} mm{get}";
        }

        /// <summary>
        /// Gathers world-space vertices from enabled, active skinned renderers whose names contain
        /// body, hand or skin. If none qualify, it falls back to every enabled renderer, this time
        /// without checking active state. One scratch mesh is reused for all bakes and destroyed at
        /// the end, and a renderer whose bake throws is skipped.
        /// </summary>
        private static List<Vector3> BodyVertices(Player p)
        {
            var all = new List<Vector3>();
            var mesh = new Mesh();
            foreach (var smr in p.GetComponentsInChildren<SkinnedMeshRenderer>())
            {
                if (smr == null || !smr.enabled || !smr.gameObject.activeInHierarchy) continue;
                var n = smr.name.ToLowerInvariant();
                if (!n.Contains("body") && !n.Contains("hand") && !n.Contains("skin")) continue;
                try { smr.BakeMesh(mesh, true); } catch { continue; }
                var tr = smr.transform;
                foreach (var v in mesh.vertices) all.Add(tr.position + tr.rotation * v);
            }

            if (all.Count == 0)
                foreach (var smr in p.GetComponentsInChildren<SkinnedMeshRenderer>())
                {
                    if (smr == null || !smr.enabled) continue;
                    try { smr.BakeMesh(mesh, true); } catch { continue; }
                    var tr = smr.transform;
                    foreach (var v in mesh.vertices) all.Add(tr.position + tr.rotation * v);
                }

            UnityEngine.Object.Destroy(mesh);
            return all;
        }

        /// <summary>
        /// Takes a body shot, then three close shots of each hand's ring. The camera null check
        /// comes before anything is changed, so an early exit leaves nothing to restore. The
        /// finally block puts back the field of view, HUD visibility and game camera when the
        /// iterator finishes or is disposed.
        /// </summary>
        private static IEnumerator RingShots(Player p, string bas)
        {
            var gc = GameCamera.instance;
            var cam = Camera.main;
            if (cam == null) yield break;
            if (gc != null) gc.enabled = false;

            var hud = Hud.instance != null ? Hud.instance.m_rootObject : null;
            var hudOn = hud != null && hud.activeSelf;
            if (hud != null) hud.SetActive(false);
            var fov = cam.fieldOfView;

            // Each active skinned renderer is baked into a mesh collider on layer 31, placed at
            // the renderer's pose, so the posed body exists as collider geometry while the shots
            // run. A renderer whose bake throws gets no collider.
            var block = new List<GameObject>();
            foreach (var smr in p.GetComponentsInChildren<SkinnedMeshRenderer>())
            {
                if (smr == null || !smr.enabled || !smr.gameObject.activeInHierarchy) continue;
                var mesh = new Mesh();
                try { smr.BakeMesh(mesh, true); } catch { continue; }
                var hider = new GameObject("PT_RingLookBlock");
                hider.layer = 31;
                hider.transform.SetPositionAndRotation(smr.transform.position, smr.transform.rotation);
                hider.AddComponent<MeshCollider>().sharedMesh = mesh;
                block.Add(hider);
            }

            try
            {
                cam.fieldOfView = SweepRadius;

                // The body shot frames the chest bone, or the player root if the bone is missing,
                // from 2.2 m in front and 0.2 m up, aimed 0.25 m below it.
                var chest = Utils.FindChild(p.transform, "Spine2") ?? p.transform;
                cam.transform.position = chest.position + p.transform.forward * 2.2f + Vector3.up * 0.2f;
                cam.transform.LookAt(chest.position + Vector3.down * 0.25f);
                yield return W(0.4f);
                ScreenCapture.CaptureScreenshot(bas + "-body.png");
                yield return W(0.4f);
                // A 6-degree field of view magnifies the hand from the 2.5 m camera distance used
                // below.
                cam.fieldOfView = 6f;

                /* out , flat across the back of the hand , flat across the
                 * knuckles. The three say whether the hole is level with the
                 * line of the bones. */
                foreach (var name in new[] { "LeftHand", "RightHand" })
                {
                    var hand = Utils.FindChild(p.transform, name);
                    if (hand == null) continue;
                    // LeftHand maps to LeftHandRing1 and RightHand to RightHandRing1. Without that
                    // bone, the hand itself is the target.
                    var ring = Utils.FindChild(hand, name.Replace("Hand", "HandRing1"));

                    // outside points away from the body on that hand's side. The three views lean
                    // it toward the side, toward the front, and from above.
                    var outside = p.transform.right * (name == "LeftHand" ? -1f : 1f);
                    var names = new[] { "out", "front", "top" };
                    var dirs = new[]
                    {
                        (outside + p.transform.forward * 0.3f).normalized,
                        (p.transform.forward + outside * 0.3f).normalized,
                        (Vector3.up + outside * 0.6f + p.transform.forward * 0.3f).normalized
                    };

                    for (var i = 0; i < 3; i++)
                    {
                        var target = ring != null ? ring.position : hand.position;
                        var dir = dirs[i];

                        /* Step the view around until the body is out of the
                         * way between the camera and the hand. */
                        for (var spin = 0; spin < 12; spin++)
                        {
                            // Up to 12 tries, each blending the view a quarter of the way toward
                            // outside and turning it about vertical, alternately +30 and −60
                            // degrees, so it swings back and forth while drifting outward. If no
                            // try is clear, the last direction is used anyway.
                            if (HandNotOccluding(target, dir, 2.5f)) break;
                            dir = (Quaternion.AngleAxis(spin % 2 == 0 ? 30f : -60f, Vector3.up) *
                                   Vector3.Slerp(dir, outside, 0.25f)).normalized;
                        }

                        cam.transform.position = target + dir * 2.5f;
                        cam.transform.LookAt(target);
                        yield return W(0.3f);
                        // Files are named base-hand-view.png, for example base-LeftHand-front.png.
                        ScreenCapture.CaptureScreenshot(bas + "-" + name + "-" + names[i] + ".png");
                        yield return W(0.4f);
                    }
                }
            }
            finally
            {
                // Destroying a GameObject does not free a mesh created with new Mesh, so each
                // collider's mesh is destroyed explicitly before its object.
                foreach (var o in block)
                {
                    if (o == null) continue;
                    var col = o.GetComponent<MeshCollider>();
                    if (col != null) UnityEngine.Object.Destroy(col.sharedMesh);
                    UnityEngine.Object.Destroy(o);
                }
                cam.fieldOfView = fov;
                if (hud != null) hud.SetActive(hudOn);
                if (gc != null) gc.enabled = true;
            }
        }

        /// <summary>
        /// Lists every ring, plain and rolled rare, photographs the inventory
        /// with two of them worn and the whole set lying on the ground, writes
        /// the list out and closes the game.
        /// </summary>
        private static IEnumerator RingShow(Player p)
        {
            // Collects the text listing that is written at the end.
            var sb = new StringBuilder();

            // When Out is set, it is both the base name for the screenshots and the path of the
            // text file. Otherwise screenshots go under the config folder and no text is written.
            var bas = string.IsNullOrEmpty(Out)
                ? Path.Combine(Paths.ConfigPath, "pov-ringshow")
                : Out;

            // A failure to set god mode is ignored, so the show runs on regardless.
            try { p.SetGodMode(true); } catch { }

            // Pins the time of day so the lighting is the same in every run.
            if (EnvMan.instance != null)
            {
                EnvMan.instance.m_debugTimeOfDay = true;
                EnvMan.instance.m_debugTime = 0.5f;
            }
            Clear(p);

            // A fixed seed makes the rolled rares come out identical on each run.
            var rng = new System.Random(11);
            var items = new List<ItemDrop.ItemData>();
            foreach (var ring in Rings.All)
            {
                var item = Give(p, ring.Id);
                items.Add(item);
                sb.AppendLine($"=== {Localization.instance.Localize(item.m_shared.m_name)} ({ring.Id}, {ring.Biome})\n" +
                              $"  {item.m_shared.m_description}\n{jrp(item)}\n");
            }
            foreach (var ring in Rings.All)
            {
                // One rare roll per ring, as a level-90 creature drop in the ring's own biome. A
                // roll that yields nothing is skipped, and only the first result is added and
                // logged.
                var rolled = LootDrops.Materialize(new LootDrops.Context
                {
                    Source = "creature",
                    Biome = ring.Biome.ToString(),
                    Level = 90,
                    Gate = p,
                    Pos = p.transform.position
                }, new List<LootDrops.Reward>
                {
                    new LootDrops.Reward { Prefab = ObjectDB.instance.GetItemPrefab(ring.Id), Gear = true, Rarity = ItemRarity.Rare }
                }, rng);
                if (rolled.Count == 0) continue;
                p.GetInventory().AddItem(rolled[0]);
                sb.AppendLine($"=== rare {Localization.instance.Localize(ring.Name)}\n{jrp(rolled[0])}\n");
            }

            // Two plain rings are worn for the inventory shot. Indexing items by position needs at
            // least five entries in Rings.All.
            Gear.UtilitySlots.PutRing(p, items[4]);
            Gear.UtilitySlots.PutRing(p, items[1]);

            yield return new WaitForSecondsRealtime(1.0f);
            InventoryGui.instance?.Show(null, 1);
            yield return new WaitForSecondsRealtime(1.5f);
            ScreenCapture.CaptureScreenshot(bas + "-inventory.png");
            yield return new WaitForSecondsRealtime(0.8f);
            InventoryGui.instance?.Hide();
            yield return new WaitForSecondsRealtime(0.3f);

            yield return new WaitForSecondsRealtime(0.5f);

            /* Auto pickup would take the dropped rings straight back into the
             * inventory, so it is switched off before they are laid out. */
            Player.m_enableAutoPickup = false;

            // The rings are laid in a row 4 m ahead, 0.3 m apart and 0.4 m up. With six rings, the
            // offsets (i − 2.5) × 0.3 run from −0.75 to +0.75 m, centred on the facing point.
            var facing = p.transform.position + p.transform.forward * 4f;
            var across = p.transform.right;
            var dropped = new List<ItemDrop>();
            for (var i = 0; i < Rings.All.Length; i++)
            {
                var spot = facing + across * ((i - 2.5f) * 0.3f) + Vector3.up * 0.4f;
                // Each drop gets a clone of the prefab's item data, and its velocity is zeroed so
                // it falls straight down.
                var drop = ItemDrop.DropItem(
                    ObjectDB.instance.GetItemPrefab(Rings.All[i].Id).GetComponent<ItemDrop>().m_itemData.Clone(), 1, spot,
                    Quaternion.identity);
                if (drop == null) continue;
                var rb = drop.GetComponent<Rigidbody>();
                if (rb != null) rb.linearVelocity = Vector3.zero;
                dropped.Add(drop);
            }

            // After three seconds of settling, drops destroyed in the meantime are removed before
            // their positions are read.
            yield return new WaitForSecondsRealtime(3.0f);
            dropped.RemoveAll(x => x == null);

            sb.AppendLine("on the ground: " + string.Join(", ",
                dropped.Select(x => x.name + " " + x.transform.position.ToString("F2"))));

            // The camera aims at the mean position of the remaining drops, or at the facing point
            // if none remain.
            var spotAt = dropped.Count > 0
                ? dropped.Aggregate(Vector3.zero, (a, x) => a + x.transform.position) / dropped.Count
                : facing;

            var gc2 = GameCamera.instance;
            var cam = Camera.main;
            var hud = Hud.instance != null ? Hud.instance.m_rootObject : null;
            if (hud != null) hud.SetActive(false);

            // Ground clutter is cleared and its draw distance set to zero, so it cannot cover the
            // rings.
            var clutter = ClutterSystem.instance;
            if (clutter != null)
            {
                clutter.m_distance = 0f;
                clutter.ClearAll();
            }
            // Game camera control is switched off so the manual position holds, and a 20-degree
            // field of view tightens the frame.
            if (gc2 != null) gc2.enabled = false;
            var fov2 = cam.fieldOfView;
            cam.fieldOfView = 20f;

            /* The view is down over the pile rather than from standing height:
             * the rim of a band ring is barely there in profile. */
            var from = spotAt - p.transform.forward * 1.3f + Vector3.up * 0.9f;
            cam.transform.position = from;
            cam.transform.LookAt(spotAt);
            yield return new WaitForSecondsRealtime(0.5f);
            ScreenCapture.CaptureScreenshot(bas + "-ground.png");
            yield return new WaitForSecondsRealtime(0.5f);

            // Restores the field of view, camera control and HUD before the file is written and
            // the game quits.
            cam.fieldOfView = fov2;
            if (gc2 != null) gc2.enabled = true;
            if (hud != null) hud.SetActive(true);

            // The text is written only when Out is set.
            if (!string.IsNullOrEmpty(Out)) File.WriteAllText(Out, sb.ToString());
            Say("опись записана: " + Out);
            Application.Quit();
        }

        /// <summary>
        /// The equipment sheet's doll focused on each slot in turn, captured
        /// while it moves and once it has settled, then with items held over
        /// the open backpack.
        /// </summary>
        private static IEnumerator FocusShow(Player p)
        {
            // Uses the same Out rule as RingShow: Out is the screenshot base and the log path,
            // otherwise a config-folder base is used with no log written.
            var bas = string.IsNullOrEmpty(Out)
                ? Path.Combine(Paths.ConfigPath, "pov-focus")
                : Out;

            try { p.SetGodMode(true); } catch { }
            if (EnvMan.instance != null)
            {
                EnvMan.instance.m_debugTimeOfDay = true;
                EnvMan.instance.m_debugTime = 0.5f;
            }
            Clear(p);

            // Bronze armour, a cape, a sword and a shield are each given and wielded in turn. An
            // id that yields no item is skipped.
            foreach (var id in new[]
            {
                "HelmetBronze", "ArmorBronzeChest", "ArmorBronzeLegs", "CapeDeerHide",
                "SwordBronze", "ShieldWood"
            })
            {
                var d = Give(p, id);
                if (d != null) yield return Wield(p, d, 4f);
            }

            foreach (var id in new[] { "PT_Ring_Fire", "PT_Ring_Frost" })
            {
                var d = Give(p, id);
                if (d != null) Gear.UtilitySlots.PutRing(p, d);
            }

            yield return new WaitForSecondsRealtime(1.0f);
            InventoryGui.instance?.Show(null, 1);
            yield return new WaitForSecondsRealtime(2.0f);

            // doll is null when no sheet is current. The log records that, and the Focus calls
            // below then do nothing.
            var doll = Gear.Module.CurrentSheet?.Doll;
            var log = new StringBuilder();
            log.AppendLine($"sheet {Gear.Module.CurrentSheet != null}, doll {doll != null}");

            ScreenCapture.CaptureScreenshot(bas + "-0-whole.png");
            yield return new WaitForSecondsRealtime(0.6f);

            var n = 1;
            // Each stop is shot twice: 0.15 s after Focus while the view moves, and 1.1 s later
            // once settled. n numbers the files from 1, and the closing null stop is saved under
            // the name back.
            var stops = new Gear.Slot?[]
            {
                Gear.Slot.Helmet, Gear.Slot.Chest, Gear.Slot.Cape, Gear.Slot.Belt,
                Gear.Slot.RightHand, Gear.Slot.Ring0, Gear.Slot.Ring2, Gear.Slot.Legs, null
            };
            foreach (var slot in stops)
            {
                doll?.Focus(slot);
                yield return new WaitForSecondsRealtime(0.15f);
                ScreenCapture.CaptureScreenshot(bas + "-" + n + "-" + (slot?.ToString() ?? "back") + "-moving.png");
                /* The field closes over a second after the focus is set. */
                yield return new WaitForSecondsRealtime(1.1f);
                ScreenCapture.CaptureScreenshot(bas + "-" + n + "-" + (slot?.ToString() ?? "back") + ".png");
                yield return new WaitForSecondsRealtime(0.4f);
                n++;
            }

            /* A ring and a helmet held over the open backpack, then nothing. */
            foreach (var id in new[] { "PT_Ring_Spirit", "HelmetLeather" })
            {
                // Each given item is set as the backpack hover test item, and the shot follows a
                // wait of ArenaFlat seconds.
                Gear.BackpackHoverFocus.TestItem = Give(p, id);
                yield return new WaitForSecondsRealtime(ArenaFlat);
                ScreenCapture.CaptureScreenshot(bas + "-" + n + "-bag-" + id + ".png");
                yield return new WaitForSecondsRealtime(0.4f);
                n++;
            }
            // Clearing the test item gives the last shot, with nothing held.
            Gear.BackpackHoverFocus.TestItem = null;
            yield return new WaitForSecondsRealtime(ArenaFlat);
            ScreenCapture.CaptureScreenshot(bas + "-" + n + "-bag-none.png");
            yield return new WaitForSecondsRealtime(0.4f);

            // Only the sheet and doll presence line is logged, and only when Out is set.
            if (!string.IsNullOrEmpty(Out)) File.WriteAllText(Out, log.ToString());
            Application.Quit();
        }
    }
}
