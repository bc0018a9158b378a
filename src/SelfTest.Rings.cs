/*
 * Checks the ring recipes, reports how worn rings sit on the fingers, and captures ring
 * screenshots plus ring texts. RingEssences1209Step reads the loaded recipe database and records
 * each check through Ac. The acBad count and the ErrStart/ErrStop pair hold the state shared
 * across one step. Fits measures each finger seat through BodyVertices, and hands skin-worn rings
 * to SkinFit. RingShots and RingShow are coroutines that move the main camera, hide the HUD and
 * restore both between waits, and RingShow ends by quitting the game.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using PassiveTree.Gear;
using PassiveTree.Loot;
using UnityEngine;

namespace PassiveTree;

public static partial class SelfTest
{
    // The ring recipes' essences at the runecarver table.
    private static IEnumerator RingEssences1209Step(Player p)
    {
        ErrStart();
        // Reset here because the summary line reads it as this step's failure count.
        acBad = 0;
        // Each row names the ring prefab, the essence it must need and how many; the count is
        // checked both in the live recipe and in RingRecipes.EssenceCount.
        var wanted = new (string Out, string Ess, int N)[]
        {
            ("PT_Ring_Lightning", "PT_EssenceOfLightning", 5), ("PT_Ring_Poison", "PT_EssenceOfPoison", 6), ("PT_Ring_Frost", "PT_EssenceOfFrost", 7),
            ("PT_Ring_Fire", "PT_EssenceOfFire", 8), ("PT_Ring_Spirit", "PT_EssenceOfSpirit", 10),
        };

        foreach (var row in wanted)
        {
            // The first recipe whose output prefab has the ring's name; null rows and rows without
            // an output are skipped, and a missing recipe leaves null.
            var recipe = ObjectDB.instance.m_recipes.FirstOrDefault(r =>
                r != null && r.m_item != null && r.m_item.gameObject.name == row.Out);
            // Null when the recipe is missing or does not list this essence, so the check below
            // fails instead of throwing.
            var req = recipe?.m_resources?.FirstOrDefault(q => q?.m_resItem != null && q.m_resItem.gameObject.name == row.Ess);
            // Lists every resource as name xamount so a failing line shows what the recipe really
            // asks for.
            var description = recipe == null ? "no recipe"
                : string.Join(", ", recipe.m_resources.Where(q => q?.m_resItem != null).Select(q => q.m_resItem.gameObject.name + " x" + q.m_amount));
            // For example, PT_Ring_Frost passes only if its recipe exists, is enabled, uses the
            // runecarver station component, asks for exactly 7 PT_EssenceOfFrost, and EssenceCount
            // also gives 7.
            Ac(recipe != null && recipe.m_enabled && recipe.m_craftingStation == RuneCarverTable.StationComponent &&
                req != null && req.m_amount == row.N && RingRecipes.EssenceCount(row.Out) == row.N,
                row.Out + ": " + row.N + " " + row.Ess + " at the runecarver table (" + description + ")");
        }

        var spirit = ObjectDB.instance.m_recipes.FirstOrDefault(r =>
            r != null && r.m_item != null && r.m_item.gameObject.name == "PT_Ring_Spirit");
        // A missing spirit recipe fails this check, and so does a carapace amount other than 5.
        Ac(spirit != null && spirit.m_resources.Any(q => q?.m_resItem != null && q.m_resItem.gameObject.name == "Carapace" && q.m_amount == 5),
            "the spirit ring's metal: carapace x5");
        // The spirit ring's recipe is open, so it drops by the crafted rings' rule, not as a drop-only ring.
        Ac(RingRecipes.Craftable("PT_Ring_Spirit") && !Rings.DropsEverywhere("PT_Ring_Spirit"),
            "the spirit ring drops by the crafted rings' rule now (its recipe open), not as a drop-only ring");
        // Waits one frame before the summary is written.
        yield return null;
        // ErrStop closes the error capture that ErrStart opened, so the reported errors are those
        // logged during this step.
        Line("  ringessences1209: " + (acBad == 0 ? "OK" : acBad + " FAIL(s)") + "; errors: " + ErrStop());
    }

    //---------------------------------------------------------------------------------------------

    /// <summary>Where each finger ring actually sits: per seat, the worn ring's hole radius, the
    /// finger's radius measured off the body's verts around the hole, and the ring's local
    /// placement beside its seat's along/width/roll.</summary>
    private static void Fits(Player p, string label)
    {
        Line("  " + label + ":");
        // Baked once and shared by all six seats, so every seat is measured against the same pose.
        var body = BodyVertices(p);
        for (int s = 0; s < 6; s++)
        {
            // Seats run from 0 to 5, and each maps to one finger bone that holds the worn ring.
            string bone = Rings.FingerOfSeat(s);
            var holder = Utils.FindChild(p.transform, bone);
            var ring = holder != null ? holder.Find("PT_WornRing") : null;
            var skin = Utils.FindChild(p.transform, "PT_WornRingSkin_" + bone);
            // With no rigid ring but a skinned ring for this finger, SkinFit measures that
            // instead.
            if (ring == null && skin != null && holder != null)
            {
                Line("    " + SkinFit(skin.GetComponent<SkinnedMeshRenderer>(), holder, s, body));
                continue;
            }
            if (ring == null)
            {
                Line($"    seat {s} {bone}: no ring" + "  " + "! FAIL");
                continue;
            }
            // The next phalanx: holder's first child that isn't a worn ring.
            Transform sibling = null;
            // The phalanx axis runs from the holder to this child, so a holder with only worn-ring
            // children leaves no axis and no finger radius.
            for (int i = 0; i < holder.childCount; i++)
            {
                if (!holder.GetChild(i).name.StartsWith("PT_WornRing")) { sibling = holder.GetChild(i); break; }
            }
            // The worn copy names its model on a component.
            string sm = ring.GetComponent<Rings.WornModel>()?.Name, shape = sm;
            // The seat's along, width and roll are printed beside the ring's actual placement so
            // the two can be compared.
            var seat = Rings.SeatOf(shape, bone);
            var mesh = ring.GetComponent<MeshFilter>().sharedMesh;
            // The xyz of the result is the hole's centre in mesh space and w is its radius; the
            // centre is then moved into world space.
            Vector4 hole = Rings.Hole(mesh, mesh.bounds);
            Vector3 ctr = ring.TransformPoint(new Vector3(hole.x, hole.y, hole.z));
            // The radius is in mesh units, so it is scaled to world size by the ring's x scale
            // alone.
            float hr = hole.w * ring.lossyScale.x;
            // Finger radius: body verts within 0.2 phalanx lengths of the hole's plane and within
            // 1.2 phalanx lengths of the phalanx line; the median of the nearest quarter.
            string rs = "finger -";
            if (sibling != null && body.Count > 0)
            {
                var axis = (sibling.position - holder.position);
                float phal = axis.magnitude;
                // The clamp keeps a zero-length phalanx from dividing by zero.
                axis /= Mathf.Max(1e-6f, phal);
                var rad = new List<float>();
                foreach (var v in body)
                {
                    var rel = v - ctr;
                    float along = Vector3.Dot(rel, axis);
                    // Skips vertices farther than a fifth of the phalanx length from the hole's
                    // plane.
                    if (Mathf.Abs(along) > phal * 0.2f) continue;
                    float r = (rel - axis * along).magnitude;
                    // Distance from the phalanx line; anything beyond 1.2 phalanx lengths counts
                    // as another finger or the palm.
                    if (r < phal * 1.2f) rad.Add(r);
                }
                if (rad.Count >= 4)
                {
                    rad.Sort();
                    // Take the nearest quarter of the samples, never fewer than two. With 40
                    // samples that is the 10 nearest, and the median is band[5], the sixth
                    // smallest; with 4 to 7 samples it is band[1].
                    var band = rad.Take(Mathf.Max(2, rad.Count / 4)).ToList();
                    float hoop = band[band.Count / 2];
                    // Hoop/finger above 1 means the hole is wider than the finger; a 11.0 mm hoop
                    // on a 10.0 mm finger prints 1.10.
                    rs = $"finger r {hoop * 1000:F1} mm, hoop/finger {hr / Mathf.Max(1e-6f, hoop):F2} ({rad.Count} verts)";
                }
            }
            Line($"    seat {s} {bone}: {sm}, hoop r {hr * 1000:F1} mm, {rs}; local pos {ring.localPosition.ToString("F4")}, rot {ring.localEulerAngles.ToString("F1")}, scale {ring.localScale.x:F4}; seat along {seat.Along:F3} width {seat.Width:F3} (x{Rings.SeatFit:F2}) roll {seat.Roll:F1}");
        }
    }

    /// <summary>The skin-worn ring's fit: where its baked centre sits along the phalanx and off
    /// its line, its inner radius, and that over the finger's radius measured off the body's
    /// verts around the ring.</summary>
    private static string SkinFit(SkinnedMeshRenderer smr, Transform bone, int seat, List<Vector3> verts)
    {
        // Returned lines carry the same "! FAIL" marker as Fits uses for a missing ring.
        if (smr == null) return $"seat {seat} {bone.name}: skinned ring without a renderer" + "  " + "! FAIL";
        Transform sibling = null;
        for (int i = 0; i < bone.childCount; i++)
        {
            if (!bone.GetChild(i).name.StartsWith("PT_WornRing")) { sibling = bone.GetChild(i); break; }
        }
        var baked = new Mesh();
        // With scale baked in, the vertices are placed in the world below by rotation and position
        // alone.
        smr.BakeMesh(baked, true);
        var tr = smr.transform;
        var ringV = baked.vertices.Select(v => tr.position + tr.rotation * v).ToList();
        // Only the copied world positions are kept, so the temporary mesh is freed at once.
        UnityEngine.Object.Destroy(baked);
        if (ringV.Count == 0 || sibling == null) return $"seat {seat} {bone.name}: skinned, nothing to measure";
        var ctr = Vector3.zero;
        foreach (var v in ringV) ctr += v;
        // The ring's centre is the plain mean of its baked vertices.
        ctr /= ringV.Count;
        var ax = sibling.position - bone.position;
        float phal = ax.magnitude;
        ax /= Mathf.Max(1e-6f, phal);
        var rel = ctr - bone.position;
        // along is a fraction of the phalanx length, so 0.5 means halfway to the next bone; off is
        // the centre's distance from the phalanx line, in world units.
        float along = Vector3.Dot(rel, ax) / Mathf.Max(1e-6f, phal), off = (rel - ax * Vector3.Dot(rel, ax)).magnitude;
        // the ring's inner radius: its nearest vert to its own centre line
        float innerDist = float.MaxValue;
        foreach (var v in ringV)
        {
            var r = v - ctr;
            // The inner radius is the smallest distance from any ring vertex to the axis through
            // the ring's centre, taken parallel to the phalanx.
            innerDist = Mathf.Min(innerDist, (r - ax * Vector3.Dot(r, ax)).magnitude);
        }
        string arena = "";
        var rad = new List<float>();
        // Same sampling as in Fits: within a fifth of a phalanx length along the axis and 1.2
        // lengths across it, then the median of the nearest quarter.
        foreach (var v in verts)
        {
            var rel2 = v - ctr;
            float a2 = Vector3.Dot(rel2, ax);
            if (Mathf.Abs(a2) > phal * 0.2f) continue;
            float r = (rel2 - ax * a2).magnitude;
            if (r < phal * 1.2f) rad.Add(r);
        }
        if (rad.Count >= 4)
        {
            rad.Sort();
            var band = rad.Take(Mathf.Max(2, rad.Count / 4)).ToList();
            float hoopR = band[band.Count / 2];
            // The ratio of inner radius to finger radius; below 1, the ring is narrower than the
            // finger it sits on.
            arena = $", finger r {hoopR * 1000:F1} mm, ring/finger {innerDist / Mathf.Max(1e-6f, hoopR):F2}";
        }
        return $"seat {seat} {bone.name}: skinned ({smr.sharedMesh?.name}), along {along:F2} of the phalanx, off axis {off * 1000:F1} mm, inner r {innerDist * 1000:F1} mm{arena}";
    }

    /// <summary>The player's body, hand and skin vertices in world space, baked from the enabled
    /// skinned renderers; when none of those match, every enabled skinned renderer's.</summary>
    private static List<Vector3> BodyVertices(Player p)
    {
        var verts = new List<Vector3>();
        // One mesh is reused for every bake and destroyed once at the end.
        var m = new Mesh();
        // Only the body, hand and skin meshes: the cloth stays out.
        foreach (var skr in p.GetComponentsInChildren<SkinnedMeshRenderer>())
        {
            if (skr == null || !skr.enabled || !skr.gameObject.activeInHierarchy) continue;
            string nm = skr.name.ToLowerInvariant();
            // The match is a case-insensitive substring test on the renderer's name.
            if (!nm.Contains("body") && !nm.Contains("hand") && !nm.Contains("skin")) continue;
            // A renderer that throws while baking is skipped, and the rest are still collected.
            try { skr.BakeMesh(m, true); } catch { continue; }
            var tr = skr.transform;
            foreach (var v in m.vertices) verts.Add(tr.TransformPoint(v));
        }
        // When no name matched, every enabled renderer is used, including inactive objects, so the
        // finger measurement still has vertices.
        if (verts.Count == 0)
            foreach (var skr in p.GetComponentsInChildren<SkinnedMeshRenderer>())
            {
                if (skr == null || !skr.enabled) continue;
                try { skr.BakeMesh(m, true); } catch { continue; }
                var tr2 = skr.transform;
                foreach (var v in m.vertices) verts.Add(tr2.TransformPoint(v));
            }
        UnityEngine.Object.Destroy(m);
        return verts;
    }

    // ---------- screenshots ----------

/// <summary>Captures the whole body, then for each hand three close-ups of its ring (from outside,
/// the front and above), with colliders baked from the player's skinned meshes so the view check
/// sees what stands between the camera and the ring.</summary>
private static IEnumerator RingShots(Player p, string bas)
{
    // Gives up before anything is changed when there is no main camera.
    var cam = GameCamera.instance; var m = Camera.main; if (m == null) yield break;
    // The game camera component is switched off so that the main camera's transform can be set
    // directly below.
    if (cam != null) cam.enabled = false;
    var hud = Hud.instance != null ? Hud.instance.m_rootObject : null;
    // Records whether the HUD was shown, so the finally block restores that state and does not
    // simply show it.
    bool hudOn = hud != null && hud.activeSelf; if (hud != null) hud.SetActive(false);
    float fov0 = m.fieldOfView;

    // An invisible backdrop: colliders on the player's own skinned meshes, so the view check
    // is stopped by the skin and cloth in front of a ring.
    var block = new List<GameObject>();
    foreach (var skr in p.GetComponentsInChildren<SkinnedMeshRenderer>())
    {
        if (skr == null || !skr.enabled || !skr.gameObject.activeInHierarchy) continue;
        var baked = new Mesh();
        // A renderer that throws while baking gets no collider, and the loop moves on.
        try { skr.BakeMesh(baked, true); } catch { continue; }
        var b = new GameObject("PT_RingLookBlock");
        b.layer = 31;
        // The baked vertices are in the renderer's frame, so the collider object copies its
        // position and rotation.
        b.transform.SetPositionAndRotation(skr.transform.position, skr.transform.rotation);
        var col = b.AddComponent<MeshCollider>();
        col.sharedMesh = baked;
        block.Add(b);
    }
    try
    {
        m.fieldOfView = 40f;
        var sp = Utils.FindChild(p.transform, "Spine2") ?? p.transform;
        // Body shot from 2.2 in front of the Spine2 bone and slightly above, aimed a little below
        // it; without that bone, the player's root is used.
        m.transform.position = sp.position + p.transform.forward * 2.2f + Vector3.up * 0.2f;
        m.transform.LookAt(sp.position + Vector3.down * 0.25f);
        yield return W(0.4f);
        ScreenCapture.CaptureScreenshot(bas + "-body.png"); yield return W(0.4f);

        // Tight shots of each hand's first ring.
        m.fieldOfView = 6f;
        foreach (var side in new[] { "LeftHand", "RightHand" })
        {
            var hand = Utils.FindChild(p.transform, side);
            if (hand == null) continue;
            // LeftHand becomes LeftHandRing1 and RightHand becomes RightHandRing1; if that child
            // is missing, the shots aim at the hand itself.
            var ring = Utils.FindChild(hand, side.Replace("Hand", "HandRing1"));
            // Outside is the player's left for the left hand and the player's right for the right
            // hand.
            var outside = p.transform.right * (side == "LeftHand" ? -1f : 1f);
            string[] names = { "out", "front", "top" };
            Vector3[] dirs =
            {
                (outside + p.transform.forward * 0.3f).normalized,
                (p.transform.forward + outside * 0.3f).normalized,
                (Vector3.up + outside * 0.6f + p.transform.forward * 0.3f).normalized,
            };
            for (int i = 0; i < 3; i++)
            {
                var at = ring != null ? ring.position : hand.position;
                var dir = dirs[i];
                // turn the view while something stands between it and the ring
                for (int a = 0; a < 12 && !IsVisible(at, dir, 2.5f); a++)
                    dir = (Quaternion.AngleAxis(a % 2 == 0 ? 30f : -60f, Vector3.up) * Vector3.Slerp(dir, outside, 0.25f)).normalized;
                m.transform.position = at + dir * 2.5f;
                m.transform.LookAt(at);
                yield return W(0.3f);
            ScreenCapture.CaptureScreenshot(bas + "-" + side + "-" + names[i] + ".png"); yield return W(0.4f);
            }
        }
    }
    finally
    {
        // Each collider's baked mesh is destroyed along with its object; otherwise the meshes
        // would stay in memory.
        foreach (var bb in block)
        {
            if (bb == null) continue;
            var c = bb.GetComponent<MeshCollider>(); if (c != null) UnityEngine.Object.Destroy(c.sharedMesh);
            UnityEngine.Object.Destroy(bb);
        }
        // The camera and the HUD return even when a capture throws.
        m.fieldOfView = fov0; if (hud != null) hud.SetActive(hudOn); if (cam != null) cam.enabled = true;
    }
}

/// <summary>Not a regression test: every ring kind given plainly and at rare quality, two of
/// them worn, the inventory captured, then one of each dropped in a row and captured on the
/// ground; the rings' texts go to the output file and the game quits.</summary>
private static IEnumerator RingShow(Player p)
{
    var sb = new StringBuilder();
    // Without an output path, the screenshots go under the BepInEx config folder; the text file is
    // written only when Out is set.
    string bas = string.IsNullOrEmpty(Out) ? Path.Combine(BepInEx.Paths.ConfigPath, "pov-ringshow") : Out;
    // Any exception from turning on god mode is ignored.
    try { p.SetGodMode(true); } catch { }
    if (EnvMan.instance != null)
    {
        EnvMan.instance.m_debugTimeOfDay = true;
        EnvMan.instance.m_debugTime = 0.5f;
    }
    Clear(p);
    // A fixed seed makes the rare rolls the same on every run.
    var rng = new System.Random(11);

    // One plain ring of each kind, then one of each rolled at rare quality.
    var given = new List<ItemDrop.ItemData>();
    foreach (var kind in Rings.All)
    {
        var item = Give(p, kind.Id);
        given.Add(item);
        // Each entry shows the localized name, id, biome, description and the Describe text.
        sb.AppendLine("=== " + Localization.instance.Localize(item.m_shared.m_name) + " (" + kind.Id + AgComma + kind.Biome + ")\n  "
            + item.m_shared.m_description + "\n" + Describe(item) + "\n");
    }
    foreach (var kind in Rings.All)
    {
        var context = new LootDrops.Context
        {
            Source = "creature", Biome = kind.Biome.ToString(), Level = 90, Gate = p, Pos = p.transform.position,
        };
        var rewards = new List<LootDrops.Reward>
        {
            new LootDrops.Reward { Prefab = ObjectDB.instance.GetItemPrefab(kind.Id), Gear = true, Rarity = ItemRarity.Rare },
        };
        // A kind that rolls no item is left out of the rare section and the inventory.
        var rolled = LootDrops.Materialize(context, rewards, rng);
        if (rolled.Count == 0) continue;
        p.GetInventory().AddItem(rolled[0]);
        sb.AppendLine("=== rare " + Localization.instance.Localize(kind.Name) + "\n" + Describe(rolled[0]) + "\n");
    }
    // Indexes follow the order of Rings.All, which therefore needs at least five kinds, or this
    // throws.
    UtilitySlots.PutRing(p, given[4]);
    UtilitySlots.PutRing(p, given[1]);

    yield return new WaitForSecondsRealtime(1f);
    // Realtime waits keep the timing the same whatever the game's time scale.
    InventoryGui.instance?.Show(null, 1);
    yield return new WaitForSecondsRealtime(1.5f);
    ScreenCapture.CaptureScreenshot(bas + "-inventory.png");
    yield return new WaitForSecondsRealtime(0.8f);
    InventoryGui.instance?.Hide();
    yield return new WaitForSecondsRealtime(0.3f);
    yield return new WaitForSecondsRealtime(0.5f);

    // One of each kind dropped in a row in front of the player.
    Player.m_enableAutoPickup = false;
    var origin = p.transform.position + p.transform.forward * 4f;
    var right = p.transform.right;
    var dropped = new List<ItemDrop>();
    for (int i = 0; i < Rings.All.Length; i++)
    {
        var data = ObjectDB.instance.GetItemPrefab(Rings.All[i].Id).GetComponent<ItemDrop>().m_itemData.Clone();
        // Spaced 0.3 apart along the player's right; with six kinds the offsets run from -0.75 to
        // +0.75, centred on the point 4 ahead, and the drop starts 0.4 up.
        var drop = ItemDrop.DropItem(data, 1, origin + right * ((i - 2.5f) * 0.3f) + Vector3.up * 0.4f, Quaternion.identity);
        if (drop == null) continue;
        var body = drop.GetComponent<Rigidbody>();
        // Zeroing the starting velocity keeps the rings from scattering out of the row.
        if (body != null) body.linearVelocity = Vector3.zero;
        dropped.Add(drop);
    }
    yield return new WaitForSecondsRealtime(3f);
    // Destroyed drops compare equal to null in Unity and are dropped before they are read.
    dropped.RemoveAll(x => x == null);
    sb.AppendLine("on the ground: " + string.Join(AgComma, dropped.Select(x => x.name + " " + x.transform.position.ToString("F2"))));
    if (dropped.Count > 0)
        origin = dropped.Aggregate(Vector3.zero, (sum, x) => sum + x.transform.position) / dropped.Count;

    var gc = GameCamera.instance;
    var cam = Camera.main;
    var hud = Hud.instance != null ? Hud.instance.m_rootObject : null;
    if (hud != null) hud.SetActive(false);
    var clutter = ClutterSystem.instance;
    if (clutter != null)
    {
        // Clutter is switched off and cleared before the ground shot.
        clutter.m_distance = 0f;
        clutter.ClearAll();
    }
    if (gc != null) gc.enabled = false;
    float fov0 = cam.fieldOfView;
    cam.fieldOfView = 20f;
    // Placed 1.3 behind the row and 0.9 up, with a narrow field of view looking down at the rings.
    cam.transform.position = origin - p.transform.forward * 1.3f + Vector3.up * 0.9f;
    cam.transform.LookAt(origin);
    yield return new WaitForSecondsRealtime(0.5f);
    ScreenCapture.CaptureScreenshot(bas + "-ground.png");
    yield return new WaitForSecondsRealtime(0.5f);
    cam.fieldOfView = fov0;
    if (gc != null) gc.enabled = true;
    if (hud != null) hud.SetActive(true);

    // The texts gathered for every ring are written in one go just before quitting.
    if (!string.IsNullOrEmpty(Out)) File.WriteAllText(Out, sb.ToString());
    Say("inventory written: " + Out);
    Application.Quit();
}
}
