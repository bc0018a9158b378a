/*
 * Self-test steps that run as coroutines on the player: each stages a scene, logs what it finds
 * through Line and yields Shot with a label. RuneStep spawns rune drops in front of the player,
 * can alter their materials for a texture check, logs their size and material settings, passes
 * every rune id to Give, and poses the drops on the ground, before the camera and with the bag
 * open before destroying them. TipsStep opens the tree window and pins tooltips for fixed node ids
 * and one craft node offering a choice, then reselects the path chosen beforehand. AltarStep
 * teleports near the start temple's icon, waits for the altar key and turns the view onto the
 * first altar found.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using PassiveTree.UI;

namespace PassiveTree;

public static partial class SelfTest
{

    private static IEnumerator RuneStep(Player p)
    {
        Clear(p);
        var items = new List<GameObject>();
        // Flint for scale, then every rune; the UV pass lays out four of the
        // same rune instead.
        string[] menu = runeUv
            ? new[] { "PT_RuneOfInsight", "PT_RuneOfInsight", "PT_RuneOfInsight", "PT_RuneOfInsight" }
            : new[] { "Flint" }.Concat(Runes.All.Select(k => k.Id)).ToArray();
        // A missing prefab is skipped, so an index in items can differ from its index in menu, and
        // the UV pass below works on items indices.
        for (int i = 0; i < menu.Length; i++)
        {
            var prefab = ZNetScene.instance.GetPrefab(menu[i]);
            if (prefab == null) { Line("  no prefab " + menu[i]); continue; }
            // The offset is not centred: i = 0 sits half a LumShare to the left and i = 3 two and
            // a half to the right.
            var pos = p.transform.position + p.transform.forward * 2.2f
                + p.transform.right * (i - 0.5f) * LumShare + Vector3.up * 0.05f;
            var go = UnityEngine.Object.Instantiate(prefab, pos, Quaternion.identity);
            items.Add(go);
            // Held still for the shot.
            var rb = go.GetComponent<Rigidbody>();
            if (rb != null) rb.isKinematic = true;
            var drop = go.GetComponent<ItemDrop>();
            if (drop != null) drop.m_autoPickup = false;
        }
        // Realtime waits still elapse while the game's timeScale is paused or slowed.
        yield return new WaitForSecondsRealtime(1.5f);
        if (runeUv)
        {
            // The first is left as loaded; the others lose the normal map, all
            // but the third.
            for (int idx = 1; idx < items.Count; idx++)
            {
                // Index 0 stays as loaded; 1 loses the normal map and is unflipped; 2 keeps the
                // normal map and is flipped; 3 loses the normal map and is flipped.
                var mr = items[idx] != null
                    ? items[idx].GetComponentsInChildren<MeshRenderer>().FirstOrDefault(x => x.enabled) : null;
                if (mr == null) continue;
                // Reading material gives this renderer its own instance, so the edits do not reach
                // the other drops sharing the asset.
                var m = mr.material;
                if (idx != 2)
                {
                    m.SetTexture("_BumpMap", null);
                    m.DisableKeyword("_NORMALMAP");
                }

                // From the third on, the textures are flipped vertically.
                if (idx >= 2)
                {
                    foreach (string sl in new[] { "_MainTex", "_BumpMap", "_EmissionMap" })
                        if (m.HasProperty(sl))
                        {
                            // Scale -1 with offset 1 maps v to 1 - v; for example v = 0.25 samples
                            // at 0.75.
                            m.SetTextureScale(sl, new Vector2(1f, -1f));
                            m.SetTextureOffset(sl, new Vector2(0f, 1f));
                        }
                }
            }
        }
        foreach (var go in items)
        {
            // A destroyed Unity object compares equal to null, so a drop removed during the wait
            // is reported and skipped.
            if (go == null) { Line("  picked up before the check"); continue; }
            var bounds = new Bounds();
            bool first = true;
            foreach (var mr in go.GetComponentsInChildren<MeshRenderer>())
            {
                if (!mr.enabled) continue;
                // Starting from the first enabled renderer keeps the origin of the default Bounds
                // out of the union; with no enabled renderer the size logs as zero.
                if (first) { bounds = mr.bounds; first = false; }
                else bounds.Encapsulate(mr.bounds);
            }
            Line("  " + go.name + ": size " + bounds.size.ToString("0.###")
                + ", own model " + go.GetComponentInChildren<MeshFilter>()?.transform.name);

            // What the game actually handed to the renderers, and what its loader left in them.
            foreach (var mr in go.GetComponentsInChildren<MeshRenderer>())
            {
                // After the UV pass, sharedMaterial returns the per-renderer instance, so the
                // logged values include those edits.
                if (!mr.enabled || mr.sharedMaterial == null) continue;
                var m = mr.sharedMaterial;
                Line("    " + mr.name + ": shader " + m.shader.name
                    + ", tex " + (m.mainTexture != null ? m.mainTexture.width + "px" : "none")
                    + ", metallic " + Gad("_Metallic", ref m) + ", gloss " + Gad("_Glossiness", ref m)
                    + ", metal map " + (m.HasProperty("_MetallicGlossMap") && m.GetTexture("_MetallicGlossMap") != null)
                    + ", color " + (m.HasProperty("_Color") ? m.GetColor("_Color").ToString() : "-")
                    + ", keywords " + string.Join(" ", m.shaderKeywords));
            }
        }

        ItemDrop.ItemData rune = null;
        foreach (var kind in Runes.All)
            rune = Give(p, kind.Id);
        // rune holds only the last item Give returned; if Runes.All is empty every part of this
        // line comes out empty.
        Line("  in bag: " + rune?.m_shared.m_name + ", icon " + rune?.GetIcon()?.name
            + ", stack " + rune?.m_shared.m_maxStackSize);

        // On the ground, where they were placed.
        yield return Shot("rune-ground", 1f);

        // Upright beside the view, for a comparable framing.
        var cam = GameCamera.instance.transform;
        for (int i = 0; i < items.Count; i++)
        {
            if (items[i] == null) continue;
            // The drops are centred on the view: with four items the offsets run from -0.54 to
            // +0.54 in steps of 0.36.
            items[i].transform.position = cam.position + cam.forward * 1.6f
                + cam.right * (i - (items.Count - 1) * 0.5f) * 0.36f;
            items[i].transform.rotation = Quaternion.LookRotation(cam.right, Vector3.up)
                * Quaternion.Euler(20f, 0f, 0f);
        }
        yield return Shot("rune-close", 0.5f);
        InventoryGui.instance.Show(null, 1);
        yield return Shot("rune-bag", 1f);
        InventoryGui.instance.Hide();
        foreach (var go in items)
            if (go != null) ZNetScene.instance.Destroy(go);
    }

    private static IEnumerator TipsStep(Player p)
    {
        // hover tooltips in the window: three tree nodes, then a craft node
        // that offers a choice
        var w = TreeWindow.Instance;
        if (w == null) { Line("  no tree window"); yield break; }
        var had = TreePaths.Chosen;
        w.Open();
        // Waits at most 40 × 0.25 = 10 seconds for the window to finish building, then carries on
        // regardless.
        for (int i = 0; i < 40 && w.Building; i++) yield return new WaitForSecondsRealtime(0.25f);
        int shot = 0;
        foreach (var id in new[] { "own12282", "own10150", "own10023" })
        {
            // An id missing from the tree is skipped without a shot, so the final count runs from
            // zero to four.
            if (!Tree.Nodes.TryGetValue(id, out var node)) continue;
            w.PinTooltip(node);
            yield return Shot("tip-" + id, 0.8f);
            shot++;
            w.UnpinTooltip();
            w.HideTooltipIfFree();
        }
        w.TestCraft(true);
        yield return new WaitForSecondsRealtime(1.5f);
        var offer = CraftTree.SearchNodes.Values
            .FirstOrDefault(n => n.Options != null && n.Options.Count >= 2);
        if (offer != null)
        {
            w.PinTooltip(offer);
            yield return Shot("tip-craft-" + offer.Id, 0.8f);
            shot++;
        }
        w.TestCraft(false);
        w.Close();
        // Puts back the path that was chosen before the window opened; nothing is reselected if
        // none was.
        if (had != null) TreePaths.Choose(had);
        Line("  shots " + shot);
    }

    // The Oath Witness in the starting town: go near where the game says the
    // temple sits, wait for the altar's key, then look at the altar.
    private static IEnumerator AltarStep(Player p)
    {
        if (!ZoneSystem.instance.GetLocationIcon("StartTemple", out var start))
        { Line("  no StartTemple icon"); yield break; }
        // Lands 16 units east and 2 up from the icon, facing west back towards it.
        p.TeleportTo(start + new Vector3(16f, 2f, 0f), Quaternion.LookRotation(Vector3.left), true);
        // Waits at most 40 × 0.5 = 20 seconds for the teleport to end and the key to be set, and
        // goes on even if neither happens.
        for (int i = 0; i < 40 && (p.IsTeleporting()
            || !ZoneSystem.instance.GetGlobalKey("pt_path_altar")); i++)
            yield return new WaitForSecondsRealtime(0.5f);
        yield return new WaitForSecondsRealtime(2f);
        PathAltar.Altar altar = null;
        // Takes the first altar returned; the search is unsorted, so with several altars the
        // choice is arbitrary.
        foreach (var a in UnityEngine.Object.FindObjectsByType<PathAltar.Altar>(FindObjectsSortMode.None))
        { altar = a; break; }
        Line("  placed key " + ZoneSystem.instance.GetGlobalKey("pt_path_altar") + ", altar "
            + (altar != null ? altar.transform.position.ToString() + " (start " + start + ")" : "not found"));
        if (altar == null) yield break;
        // Aims one unit above the altar's pivot from the player's eye.
        var dir = altar.transform.position + Vector3.up - p.GetEyePoint();
        p.SetLookDir(dir.normalized, 0f);
        // The vertical part is dropped so the body only turns about the up axis.
        p.transform.rotation = Quaternion.LookRotation(new Vector3(dir.x, 0f, dir.z));
        if (GameCamera.instance != null) GameCamera.instance.m_distance = 6f;
        yield return Shot("altar", 1f);
        // Newlines become separators so the hover text logs on one line.
        Line("  hover: " + altar.GetHoverText().Replace("\n", " | "));
    }
}
