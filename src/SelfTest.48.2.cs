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
    /// <summary>
    /// Spawns one plain vein, then a corrupted one, then one with the last argument set to 2, each
    /// torn down before the next. Drops are counted scene-wide by prefab name, so ore left from an
    /// earlier run or step adds to every total.
    /// </summary>
    private static IEnumerator AzuriteStep(Player p)
    {
        // The azurite vein: shown whole, then broken chunk by chunk, with the
        // chunks left and the ore on the ground counted.
        RuneVein.Spawn(p, "PT_AzuriteVein", false, -1);
        var vein = RuneVein.Last;
        yield return new WaitForSecondsRealtime(1.5f);
        var rock = vein != null ? vein.GetComponent<MineRock5>() : null;
        Line("  placed " + (vein != null) + ", chunks " + (rock != null ? rock.m_hitAreas.Count : -1)
            + ", renderer on " + (rock?.m_meshRenderer != null && rock.m_meshRenderer.enabled));
        GameCamera.instance.m_distance = 5f;
        // This dereferences vein with no null check, so a failed spawn throws here and ends the
        // coroutine before any hit or screenshot.
        p.SetLookDir((vein.transform.position + Vector3.up * ArenaFlat
            - (p.transform.position + Vector3.up * 1.6f)).normalized, 0f);
        yield return Shot("azurite-whole", 1f);
        // Each hit is shielded and logged, so one failing RPC doesnt end the step.
        for (int i = 0; i < 5 && rock != null && vein != null && i < rock.m_hitAreas.Count; i++)
        {
            // Tier 99 and 99999 pickaxe damage are meant to take a chunk in one blow, so the five
            // hits leave five chunks broken.
            var hit = new HitData
            {
                m_toolTier = 99,
                m_point = rock.m_hitAreas[i].m_collider.bounds.center,
                m_hitCollider = rock.m_hitAreas[i].m_collider
            };
            hit.m_damage.m_pickaxe = 99999f;
            try { rock.RPC_Damage(0, hit, i); }
            catch (Exception e)
            {
                while (e.InnerException != null) e = e.InnerException;
                Line("  hit " + i + " failed: " + e.GetType().Name + ": " + e.Message
                    + " @ " + (e.StackTrace ?? "").Split('\n').FirstOrDefault());
            }
            // The pause lets each break and its drops play out before the next hit, so a slow
            // break doesn't blur into the next.
            yield return new WaitForSecondsRealtime(0.4f);
        }
        yield return new WaitForSecondsRealtime(0.5f);
        int left = 0;
        // The whole vein may already be gone after the last chunk. The null check on vein goes
        // through Unity's overloaded equality, which is also true for a destroyed object.
        if (rock != null && vein != null)
            foreach (var a in rock.m_hitAreas)
                if (a.m_health > 0f && a.m_collider != null && a.m_collider.gameObject.activeSelf) left++;
        Line("  after five hits: vein gone " + (vein == null) + ", chunks left " + left
            + ", azurite on the ground " + UnityEngine.Object.FindObjectsByType<ItemDrop>(
                FindObjectsSortMode.None).Where(d => d.m_itemData?.m_dropPrefab?.name == "PT_Azurite")
            .Sum(d => d.m_itemData.m_stack));
        yield return Shot("azurite-broken", 1.5f);
        if (vein != null) ZNetScene.instance.Destroy(vein);

        // Corrupted, one hit: the corrupted ore on the ground is counted.
        RuneVein.Spawn(p, "PT_AzuriteVein", true, -1);
        var bad = RuneVein.Last;
        yield return new WaitForSecondsRealtime(1.5f);
        var rock2 = bad != null ? bad.GetComponent<MineRock5>() : null;
        if (rock2 != null)
        {
            // Unlike the loop above, this hit is not wrapped in a try, and hit area 0 is indexed
            // with no count check. An exception or an empty list ends the whole step here.
            var hit = new HitData
            {
                m_toolTier = 99,
                m_point = rock2.m_hitAreas[0].m_collider.bounds.center,
                m_hitCollider = rock2.m_hitAreas[0].m_collider
            };
            hit.m_damage.m_pickaxe = 99999f;
            // Hit area index 0 matches the collider taken from m_hitAreas[0] above. Passing a
            // different index would damage a chunk other than the one hit.
            rock2.RPC_Damage(0, hit, 0);
        }
        yield return new WaitForSecondsRealtime(0.5f);
        Line("  corrupted vein: corrupted azurite on the ground " + UnityEngine.Object.FindObjectsByType<ItemDrop>(
            FindObjectsSortMode.None).Where(d => d.m_itemData?.m_dropPrefab?.name == "PT_CorruptedAzurite")
            .Sum(d => d.m_itemData.m_stack));
        if (bad != null) ZNetScene.instance.Destroy(bad);

        // Divine: the vein beside a divine azurite stone, then one hit.
        RuneVein.Spawn(p, "PT_AzuriteVein", false, 2);
        var holy = RuneVein.Last;
        // The stone is placed to the right of the spot in front of the player, so the shot shows
        // it next to the vein.
        var stone = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("PT_DivineAzurite"),
            p.transform.position + p.transform.forward * 2f + p.transform.right * 0.8f
            + Vector3.up * 0.3f, Quaternion.identity);
        var stoneRb = stone != null ? stone.GetComponent<Rigidbody>() : null;
        // The stone is made kinematic so physics cannot roll it out of the frame.
        if (stoneRb != null) stoneRb.isKinematic = true;
        // The stone is held still and kept from being picked up while the shot is on.
        var stoneDrop = stone != null ? stone.GetComponent<ItemDrop>() : null;
        // Turning off auto pickup keeps the player from collecting the stone during the wait. It
        // also keeps the stone counted in the ground total logged below.
        if (stoneDrop != null) stoneDrop.m_autoPickup = false;
        yield return new WaitForSecondsRealtime(1.5f);
        Line("  divine vein: kind " + AzuriteState.KindOf(holy));
        yield return Shot("azurite-divine", 1f);
        var rock3 = holy != null ? holy.GetComponent<MineRock5>() : null;
        if (rock3 != null)
        {
            var hit = new HitData
            {
                m_toolTier = 99,
                m_point = rock3.m_hitAreas[0].m_collider.bounds.center,
                m_hitCollider = rock3.m_hitAreas[0].m_collider
            };
            hit.m_damage.m_pickaxe = 99999f;
            rock3.RPC_Damage(0, hit, 0);
        }
        yield return new WaitForSecondsRealtime(0.5f);
        // This total includes the standalone stone spawned above, not only what the hit dropped.
        Line("  divine vein: divine azurite on the ground " + UnityEngine.Object.FindObjectsByType<ItemDrop>(
            FindObjectsSortMode.None).Where(d => d.m_itemData?.m_dropPrefab?.name == "PT_DivineAzurite")
            .Sum(d => d.m_itemData.m_stack));
        if (holy != null) ZNetScene.instance.Destroy(holy);
        if (stone != null) ZNetScene.instance.Destroy(stone);
    }

    /// <summary>
    /// Lays out runes on the ground, logs their size and material state, adds them to the
    /// inventory, then shoots them on the ground, close up and in the bag.
    /// </summary>
    private static IEnumerator RuneStep(Player p)
    {
        Clear(p);
        var items = new List<GameObject>();
        // Flint for scale, then every rune; the UV pass lays out four of the
        // same rune instead.
        string[] menu = runeUv
            ? new[] { "PT_RuneOfInsight", "PT_RuneOfInsight", "PT_RuneOfInsight", "PT_RuneOfInsight" }
            : new[] { "Flint" }.Concat(Runes.All.Select(k => k.Id)).ToArray();
        for (int i = 0; i < menu.Length; i++)
        {
            var prefab = ZNetScene.instance.GetPrefab(menu[i]);
            if (prefab == null) { Line("  no prefab " + menu[i]); continue; }
            // Spacing comes from (i - 0.5) * LumShare, so item 0 sits half a step left of the
            // forward point and each later item one step further right.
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
        yield return new WaitForSecondsRealtime(1.5f);
        if (runeUv)
        {
            // The first is left as loaded; the others lose the normal map, all
            // but the third.
            for (int idx = 1; idx < items.Count; idx++)
            {
                var mr = items[idx] != null
                    ? items[idx].GetComponentsInChildren<MeshRenderer>().FirstOrDefault(x => x.enabled) : null;
                if (mr == null) continue;
                // Renderer.material makes a per-renderer instance, so these changes stay on this
                // object and leave the shared prefab material alone.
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
                            m.SetTextureScale(sl, new Vector2(1f, -1f));
                            // A scale of -1 with an offset of 1 mirrors V inside the same 0..1
                            // range, so the texture still covers the mesh.
                            m.SetTextureOffset(sl, new Vector2(0f, 1f));
                        }
                }
            }
        }
        foreach (var go in items)
        {
            if (go == null) { Line("  picked up before the check"); continue; }
            // The bounds start from the first enabled renderer rather than a default Bounds, so
            // the origin is not pulled into the box. With no enabled renderer the size logged is
            // zero.
            var bounds = new Bounds();
            bool first = true;
            foreach (var mr in go.GetComponentsInChildren<MeshRenderer>())
            {
                if (!mr.enabled) continue;
                if (first) { bounds = mr.bounds; first = false; }
                else bounds.Encapsulate(mr.bounds);
            }
            Line("  " + go.name + ": size " + bounds.size.ToString("0.###")
                + ", own model " + go.GetComponentInChildren<MeshFilter>()?.transform.name);

            // What the game actually handed to the renderers, and what its loader left in them.
            foreach (var mr in go.GetComponentsInChildren<MeshRenderer>())
            {
                if (!mr.enabled || mr.sharedMaterial == null) continue;
                // sharedMaterial is read here, so the UV pass's changes (made on instances) show
                // only on items 1 to 3. Item 0 reports the material as loaded.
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
        // Every rune is given, but only the last ItemData returned is kept and logged.
        foreach (var kind in Runes.All)
            rune = Give(p, kind.Id);
        Line("  in bag: " + rune?.m_shared.m_name + ", icon " + rune?.GetIcon()?.name
            + ", stack " + rune?.m_shared.m_maxStackSize);

        // On the ground, where they were placed.
        yield return Shot("rune-ground", 1f);

        // Upright beside the view, for a comparable framing.
        var cam = GameCamera.instance.transform;
        for (int i = 0; i < items.Count; i++)
        {
            if (items[i] == null) continue;
            // Items are spread on the camera's right axis around the middle, 0.36 apart. With 4
            // items the offsets are -0.54, -0.18, 0.18 and 0.54.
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

    private static IEnumerator PathsStep(Player p)
    {
        // the path picker: shown before any oath, each path previewed, one
        // chosen, and the earlier choice put back
        var was = TreePaths.Chosen;
        // The current path is saved first, so the reset can be undone at the end.
        TreePaths.Reset();
        var w = TreeWindow.Instance;
        if (w == null) { Line("  no tree window"); yield break; }
        w.Open();
        // This waits at most 40 × 0.25 s = 10 s for the window to build, then carries on either
        // way.
        for (int i = 0; i < 40 && w.Building; i++) yield return new WaitForSecondsRealtime(0.25f);
        w.Refresh();
        Line("  without an oath picker shown: " + w.PathPickerShown);
        // a click on a node beside a gate before any oath is taken
        var landmark = Tree.Nodes.Values.Where(n => Tree.IsGate(n.Id))
            .Select(g => Tree.Around(g).FirstOrDefault(
                l => l != "root" && Tree.Nodes.ContainsKey(l) && !Tree.IsGate(l)))
            .FirstOrDefault(x => x != null);
        if (landmark != null)
        {
            w.TestFocus(Tree.Nodes[landmark].Pos, 0.6f);
            yield return new WaitForSecondsRealtime(0.5f);
            w.Queue(Tree.Nodes[landmark]);
            yield return Shot("paths-no-oath-click", 0.3f);
            Line("  click before the oath: queued " + w.TestPendingCount + ", message '"
                + (MessageHud.instance != null ? MessageHud.instance.m_messageCenterText.text : "-") + "'");
        }
        // the witness altars in the scene, and how far the first sits from the start stones
        var altars = UnityEngine.Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None).Where(v =>
            v != null && Utils.GetPrefabName(v.gameObject) == "pov_path_altar").ToList();
        bool found = ZoneSystem.instance.GetLocationIcon("StartTemple", out var start);
        Line("  Oath Witness in the scene: " + altars.Count + (altars.Count > 0 && found
            ? ", from the start stones " + Utils.DistanceXZ(altars[0].transform.position, start).ToString("0.0") + " m" : ""));
        w.Close();
        // The window is closed and reopened through the oath entry, so the picker opens in oath
        // mode rather than as the plain tree.
        w.OpenForOath();
        w.Refresh();
        yield return Shot("paths-open", 1f);
        Line("  picker shown: " + w.PathPickerShown + ", can allocate anything: "
            + Tree.Nodes.Keys.Any(id => Progress.Current.CanAllocate(id)));
        w.TestPreviewPath("dreng");
        yield return Shot("paths-dreng", 1.6f);
        w.TestPreviewPath("koldun");
        yield return Shot("paths-koldun", 1.6f);
        w.TestChoosePath();
        yield return new WaitForSecondsRealtime(0.4f);
        Line("  chosen: " + TreePaths.Chosen?.Key + ", picker shown: " + w.PathPickerShown);
        yield return Shot("paths-chosen", 0.5f);
        w.Close();
        // The choice made during the test is replaced by the saved one, or cleared when there was
        // none before.
        if (was != null) TreePaths.Choose(was);
        else TreePaths.Reset();
        Line("  path restored: " + (TreePaths.Chosen?.Key ?? AgNone));
    }

    private static IEnumerator TipsStep(Player p)
    {
        // hover tooltips in the window: three tree nodes, then a craft node
        // that offers a choice
        var w = TreeWindow.Instance;
        if (w == null) { Line("  no tree window"); yield break; }
        var had = TreePaths.Chosen;
        w.Open();
        for (int i = 0; i < 40 && w.Building; i++) yield return new WaitForSecondsRealtime(0.25f);
        int shot = 0;
        // Nodes that are not in the loaded tree are skipped. The shot count then shows how many
        // were found.
        foreach (var id in new[] { "own12282", "own10150", "own10023" })
        {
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
        // The path is put back because the tooltips or craft mode might change it. Unlike the
        // paths step, there is no reset when none was chosen before.
        if (had != null) TreePaths.Choose(had);
        Line("  shots " + shot);
    }

    // The mastery notables' rows, the scaled tuning links, and those links
    // followed one hop further.
    private static IEnumerator MasteryTipsStep(Player p)
    {
        var w = TreeWindow.Instance;
        if (w == null) { Line("  no tree window"); yield break; }
        // the node whose option scales MasteryIgnite1, and which of its rows that is
        Node node = null;
        int at = -1;
        foreach (var n in Tree.Nodes.Values)
        {
            if (n.Options == null) continue;
            at = n.Options.FindIndex(o => o.Mods.Exists(
                m => Attrs.Canon(m.Key) == PassiveTree.Stat.MasteryIgnite1));
            if (at >= 0) { node = n; break; }
        }
        if (node == null) { Line("  FAIL no mastery node carries MasteryIgnite1"); yield break; }
        w.Open();
        for (int i = 0; i < 40 && w.Building; i++) yield return new WaitForSecondsRealtime(0.25f);
        w.PinTooltip(node);
        yield return new WaitForSecondsRealtime(0.5f);
        var rows = w.TestOptionRows();
        var bodies = rows.Count(r => !string.IsNullOrEmpty(r.Item2));
        Line("  " + node.Id + ": rows " + rows.Count + ", rows with a body under the title " + bodies
            + (bodies == 0 ? " - OK" : " - FAIL"));
        // at indexes the node's options, and it is assumed to line up with the tooltip's rows.
        // When there are fewer rows, the empty title makes the link check fail.
        var title = at < rows.Count ? rows[at].Item1 : "";
        var link = Regex.Match(title, "<link=\"(opt:[^\"]+)\">");
        Line("  ignite row title links " + (link.Success
            ? link.Groups[1].Value + " - OK" : "nothing - FAIL: " + title));
        yield return Shot("masterytips-rows", 0.3f);
        if (!link.Success) { w.UnpinTooltip(); w.Close(); yield break; }
        // the linked article and the scaled tooltip link inside it
        var article = Wiki.Article(Wiki.Find(link.Groups[1].Value));
        // The prefix is escaped because the dot in it would otherwise match any character.
        var scale = Regex.Match(article, "<link=\"(" + Regex.Escape("pt.scale:") + "tune:[^\"]+)\">");
        Line("  article has a ScaleTip link: " + (scale.Success
            ? scale.Groups[1].Value + " - OK" : "FAIL"));
        var tip = scale.Success ? StatText.Scale(scale.Groups[1].Value, Progress.Current?.Stats) : null;
        Line("  Scale resolves it: " + (tip != null
            ? tip.Title + " = " + tip.Value + " (base " + tip.Base + ") - OK"
            : "FAIL"));
        // hop one, onto the option's own article
        w.TestHover(link.Groups[1].Value, null);
        yield return Shot("masterytips-article", 0.5f);
        // hop two, from that article's link into the tuning's own tip
        if (scale.Success)
        {
            w.TestHover(link.Groups[1].Value, scale.Groups[1].Value);
            yield return Shot("masterytips-nested", 0.5f);
        }
        var bombs = StatText.Scale("pt.scale:bomb.every", Progress.Current?.Stats);
        Line("  Carpet Bombing bomb.every: " + (bombs != null ? bombs.Value + " - OK" : "FAIL"));
        w.UnpinTooltip();
        w.HideTooltipIfFree();
        w.Close();
    }

    // The Oath Witness in the starting town: go near where the game says the
    // temple sits, wait for the altar's key, then look at the altar.
    private static IEnumerator AltarStep(Player p)
    {
        if (!ZoneSystem.instance.GetLocationIcon("StartTemple", out var start))
        { Line("  no StartTemple icon"); yield break; }
        p.TeleportTo(start + new Vector3(16f, 2f, 0f), Quaternion.LookRotation(Vector3.left), true);
        // This waits up to 40 × 0.5 s = 20 s for the teleport to finish and the altar's global key
        // to appear.
        for (int i = 0; i < 40 && (p.IsTeleporting()
            || !ZoneSystem.instance.GetGlobalKey("pt_path_altar")); i++)
            yield return new WaitForSecondsRealtime(0.5f);
        // This gives the zone time to spawn the altar object once the key is set.
        yield return new WaitForSecondsRealtime(2f);
        PathAltar.Altar altar = null;
        foreach (var a in UnityEngine.Object.FindObjectsByType<PathAltar.Altar>(FindObjectsSortMode.None))
        { altar = a; break; }
        Line("  placed key " + ZoneSystem.instance.GetGlobalKey("pt_path_altar") + ", altar "
            + (altar != null ? altar.transform.position.ToString() + " (start " + start + ")" : "not found"));
        if (altar == null) yield break;
        var dir = altar.transform.position + Vector3.up - p.GetEyePoint();
        p.SetLookDir(dir.normalized, 0f);
        // The body is turned on the flat plane only, so the player stays upright while the look
        // direction tilts toward the altar.
        p.transform.rotation = Quaternion.LookRotation(new Vector3(dir.x, 0f, dir.z));
        if (GameCamera.instance != null) GameCamera.instance.m_distance = 6f;
        yield return Shot("altar", 1f);
        Line("  hover: " + altar.GetHoverText().Replace("\n", " | "));
    }
}
