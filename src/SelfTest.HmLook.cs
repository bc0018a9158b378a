/*
 * Two coroutine steps of the in-game self-test build sample hall maps, gather evidence and log it,
 * and a helper formats renderer material details as text. HmLookStep makes one map whose rooms are
 * all of one type and settles its fights. For each room it probes the floor with a grid of
 * downward raycasts, takes a door shot and a corner shot, and for ash rooms logs pillar textures,
 * streaming settings and lights. HmDoorStep builds a lobby for each of three themes with the door
 * held, then shoots it shut, rising and open. Both steps save the camera field of view, the game
 * camera's enabled state and the HUD hidden flag before their try block. They hide the player's
 * visual and disable the game camera for the shots, and restore all of it in finally, which also
 * runs when a step leaves early through yield break.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using PassiveTree.Encounters.Halls;
using PassiveTree.Encounters.HallMaps;
using UnityEngine;
using UnityEngine.UI;

namespace PassiveTree {
    // In-game self-test. Command: povselftest.
    public static partial class SelfTest {
        // Hall maps: the geometry check. Each room's floor is probed
        // across its width, so a chain that is not flush shows as a
        // floor step or a hole.
        private static IEnumerator HmLookStep(Player p) {
			// ErrStart pairs with the ErrStop in the closing summary line, and acBad is zeroed so
			// the OK or problem count there covers only this step.
			ErrStart();
            acBad = 0;
            Clear(p); p.SetGodMode(true);
            yield return ToArena(p);
            HmPurgeMine(p);
            var cam = Camera.main;
            // Saved before any shot so finally can put it back; 65 stands in when there is no main
            // camera.
            float fov0 = cam != null ? cam.fieldOfView : 65f;
            var gc = GameCamera.instance;
            bool hud0 = Hud.instance != null && Hud.instance.m_userHidden;
            // Set for the whole step and cleared again with null in finally.
            Tunables.TestSet("hmap.view", 10000f);
            try {
            // hmLookType picks the room type; hmLookDirName names the
            // folder, and null picks a type-and-number folder.
            RoomType type;
            // The return value is ignored, so an hmLookType that does not parse leaves type at the
            // enum's default value and the map is built with that.
            Enum.TryParse(hmLookType, true, out type);
            var map = HallMapDemo.Make(Theme.Forest, 200, 0, type, "");
            hmTestMaps.Add(map.Id);
            var sub = HmLaunch(map, p.GetPlayerID());
            Ac(sub.Item1, "look map launched: " + sub.Item2 + ", every room " + type);
            HallMapRun run = null;
            // The run comes back only through the callback; if it stays null the step ends here,
            // and finally still restores the camera, HUD and player.
            yield return HmEnterLobby(p, map, delegate(HallMapRun x) { run = x; });
            if (run == null) { Ac(false, "no instance"); yield break; }
            // Every fight settled as won, its rewards already down.
            foreach (var fc in run.Plan.Cells.Where(delegate(PlacedCell c) { return c.Fight; })) {
                run.Z.Set(run.C(fc.Index, "st"), 2);
                run.PlaceRewards(fc);
            }
            // The fight query is lazy, so it is evaluated again for the check below, after the
            // grid is built.
            yield return Until(delegate { return run.gridBuilt; }, 60f);
            yield return W(3f);
            // The check passes only if every fight cell is a variant; the message lists each fight
            // cell as its biome followed by its variant name, or by BASE when it is not a variant.
            Ac(run.Plan.Cells.Where(delegate(PlacedCell c) { return c.Fight; }).All(HallMapLayouts.IsVariant),
                "every room is built from its type variant: " + string.Join(AgComma, run.Plan.Cells.Where(
                    delegate(PlacedCell c) { return c.Fight; }).Select(delegate(PlacedCell c) {
                    return c.Biome + (HallMapLayouts.IsVariant(c) ? " " + c.Room.VariantName : " BASE"); }).ToArray()));
            if (Hud.instance != null) Hud.instance.m_userHidden = true;
            if (gc != null) gc.enabled = false;
            string parent = HmLookDir;
            string leaf = hmLookDirName;
            // With no folder name set, the folder is the lower-case type plus the
            // POV_HMLOOK_SUFFIX environment value, or "3" when that is unset; a type X gives "x3".
            if (leaf == null) leaf = type.ToString().ToLowerInvariant()
                + (Environment.GetEnvironmentVariable("POV_HMLOOK_SUFFIX") ?? "3");
            string dir = Path.Combine(parent, leaf);
            // The entry room goes last.
            var vis = Player.m_localPlayer.m_visual;
            if (vis != null) vis.SetActive(false);
            // OrderBy is stable, so the other cells keep plan order and the entry cell, keyed 1,
            // comes after all of them.
            var ordered = run.Plan.Cells.OrderBy(delegate(PlacedCell c) {
                return c.Entry ? 1 : 0; }).ToList();
            foreach (var c in ordered) {
                run.Plan.MainPath();
                var ins = Side.S;
                // The door shot looks in from the first open side in the order S, W, E, N, and
                // falls back to S when no side is open.
                foreach (var s in new[] { Side.S, Side.W, Side.E, Side.N }) if (c.Ctx.IsOpen(s)) { ins = s; break; }
                var din = HallMapPlan.Delta(ins);
                var me = Player.m_localPlayer;
				HallsRun.Place(me, run.World(c.At + new Vector3(1.5f, ArenaBumpsMax, 1.5f)));
                yield return W(1.5f);
                // The player's renderers are turned off so its body is absent from the shots;
                // finally turns every renderer under the player back on.
                foreach (var r in me.GetComponentsInChildren<Renderer>(true)) r.enabled = false;
                var found = new List<string>();
                // Scans z from -13 to 13 in steps of 1 and x from -1.6 to 1.6 in float steps of
                // 0.1. Each ray starts 1.5 above the cell origin and reaches 3 down, so only floor
                // within 1.5 of the origin height is found.
                for (float across = -13f; across <= 13f; across += 1f) {
                    for (float along = -1.6f; along <= 1.6f; along += 0.1f) {
                        var t = run.World(c.At + new Vector3(along, 1.5f, across));
                        RaycastHit h;
                        if (!Physics.Raycast(t, Vector3.down, out h, 3f, HallMapRun.SolidMask,
                                QueryTriggerInteraction.Ignore)) {
                            // Only the first six findings are kept, but every point is still
                            // probed.
                            if (found.Count < 6) found.Add(string.Format(
                                "x {0:0.0} z {1:0}: no floor", along, across));
                            continue;
                        }
                        // Height is measured against the cell origin; a hit 0.05 above it exceeds
                        // the 0.03 tolerance and is logged as "floor at 0.05" with the collider's
                        // name.
                        float lift = h.point.y - run.World(c.At).y;
                        if (Mathf.Abs(lift) > 0.03f && found.Count < 6) found.Add(string.Format(
                            "x {0:0.0} z {1:0}: floor at {2:0.00} ({3})", along, across, lift,
                            h.collider.name));
                    }
                }
                // Floor findings are only written to the log and never go to Ac, so they do not
                // raise acBad.
                Line("    floor along the z axis of " + c.Biome + (c.Room != null ? " " + c.Room.TypeKey : " base")
                    + ": " + (found.Count == 0 ? "flat, no gap" : string.Join("; ", found.ToArray())));
                // The entry cell's files get a "base-" prefix, so an entry forest cell is saved as
                // "base-forest-door.jpg".
                string name = (c.Entry ? "base-" : "") + c.Biome.ToString().ToLowerInvariant();
                HmScan(run, c, name);
                // The camera stands 14.2 out on the chosen open side at height 1.7 and looks at
                // the room centre 1.4 up.
                yield return HmShot(cam, run.World(c.At + din * 14.2f + Vector3.up * 1.7f),
                    run.World(c.At + Vector3.up * 1.4f), Path.Combine(dir, name + "-door.jpg"), 65f, null);
                yield return HmShot(cam, run.World(c.At + new Vector3(-12.5f, 3.2f, -12.5f)),
                    run.World(c.At + new Vector3(GbClear, 1f, 7f)), Path.Combine(dir, name + "-corner.jpg"), 65f, null);
                if (c.Biome == Theme.Ash && !c.Entry) {
                    // Show which textures the pillars carry.
                    var roomGo = run.CellObject(c.Index);
                    var seen = new List<string>();
                    var seenTex = new HashSet<Texture>();
                    if (roomGo != null) foreach (var r in roomGo.GetComponentsInChildren<Renderer>(true)) {
                            if (r == null) continue;
                            // A renderer counts as a pillar when its own name or its parent's name
                            // contains "pillar", ignoring case.
                            if (r.name.IndexOf("pillar", StringComparison.OrdinalIgnoreCase) < 0
                                && (r.transform.parent == null
                                        || r.transform.parent.name.IndexOf("Pillar", StringComparison.OrdinalIgnoreCase) < 0)) continue;
                        foreach (var m in r.sharedMaterials) {
                            var t = m != null && m.HasProperty("_MainTex") ? m.mainTexture as Texture2D : null;
                            // seenTex skips a texture already met on an earlier material. Once
                            // four lines are logged, later textures still enter the set but are
                            // not listed.
                            if (t == null || !seenTex.Add(t)) continue;
                            if (seen.Count >= 4) continue;
                            seen.Add(string.Format("{0}/{1} {2}x{3} mips {4} streaming {5} loaded {6} desired {7} requested {8} shader {9}",
                                m.name, t.name, t.width, t.height, t.mipmapCount, t.streamingMipmaps,
                                t.loadedMipmapLevel, t.desiredMipmapLevel, t.requestedMipmapLevel, m.shader.name));
                        }
                    }
                    Line("    ash pillar textures: " + (seen.Count == 0 ? "no pillar renderer found"
                        : string.Join("; ", seen.ToArray())));
                    // Texture memory counts are divided by 1048576 as integers, so megabytes are
                    // truncated: 1.9 MB shows as 1.
                    Line($"    texture streaming: active {QualitySettings.streamingMipmapsActive}, budget {QualitySettings.streamingMipmapsMemoryBudget:0} MB, max reduction {QualitySettings.streamingMipmapsMaxLevelReduction}, global mip limit {QualitySettings.globalTextureMipmapLimit}, memory current {Texture.currentTextureMemory / 1048576} MB desired {Texture.desiredTextureMemory / 1048576} MB target {Texture.targetTextureMemory / 1048576} MB");
                    if (roomGo != null) {
                        // Only lights that are enabled and active in the hierarchy are counted.
                        // They are grouped by parent name, or by their own name at the root, with
                        // at most ten groups, each showing its first light's colour, intensity and
                        // range.
                        var lights = roomGo.GetComponentsInChildren<Light>(true).Where(
                            delegate(Light li) { return li != null && li.enabled && li.gameObject.activeInHierarchy; }).ToList();
                        Line("    ash room lights: " + lights.Count + " on - " + string.Join(AgComma, lights.GroupBy(
                            delegate(Light li) { return li.transform.parent != null
                                ? li.transform.parent.name : li.name; }).Take(10).Select(delegate(IGrouping<string, Light> g) {
                                return g.Key + " x" + g.Count() + " (" + g.First().color + " i"
                                    + g.First().intensity.ToString("0.0") + " r" + g.First().range.ToString("0") + ")"; }).ToArray()));
                    }
                }
            }
            } finally {
                if (Player.m_localPlayer != null && Player.m_localPlayer.m_visual != null)
                    Player.m_localPlayer.m_visual.SetActive(true);
                if (gc != null) gc.enabled = true;
                if (cam != null) cam.fieldOfView = fov0;
                if (Hud.instance != null) Hud.instance.m_userHidden = hud0;
                Tunables.TestSet("hmap.view", null);
                Player lp = Player.m_localPlayer;
                // If the player's height is above 3000 and an arena position is known, the player
                // is teleported back to one unit above it.
                if (lp != null && lp.transform.position.y > 3000f && arena.HasValue) lp.TeleportTo(arena.Value + Vector3.up, Quaternion.identity, true);
                HmCleanup();
                if (Player.m_localPlayer != null)
            foreach (var r in Player.m_localPlayer.GetComponentsInChildren<Renderer>(true)) r.enabled = true;
                Line("  hmaplook: " + (acBad == 0 ? "OK" : acBad + " problem(s)") + "; errors: " + ErrStop());
            }
        }

		// The material dump: the first three renderers under go,
		// particles left out, with their meshes, materials, shaders,
		// keywords and textures.
        private static string HmMatInfo(GameObject go) {
			var sb = new StringBuilder();
            int meshShown = 0;
            foreach (var r in go.GetComponentsInChildren<Renderer>(true)) {
                if (r is ParticleSystemRenderer) continue;
                // meshShown counts every non-particle renderer, so all renderers are still walked
                // but only the first three are written; with five, the last two add nothing.
                if (meshShown++ >= 3) continue;
                var mfm = r.GetComponent<MeshFilter>();
                sb.Append(string.Format("\n      [{0} {1} enabled {2} mesh {3}]", r.name, r.GetType().Name,
                    r.enabled, mfm != null && mfm.sharedMesh != null ? mfm.sharedMesh.name + " v" + mfm.sharedMesh.vertexCount : "-"));
                foreach (var m in r.sharedMaterials) {
                    // A null material slot is printed as <null> so the slot order stays visible.
                    if (m == null) { sb.Append(" <null>"); continue; }
                    sb.Append(string.Format("\n        mat {0}#{1} shader {2}#{3} supported {4} lod {5} kw [{6}]",
                        m.name, m.GetInstanceID(), m.shader?.name, m.shader?.GetInstanceID(), m.shader?.isSupported, m.shader?.maximumLOD,
                        string.Join(",", m.shaderKeywords)));
                    foreach (var tp in m.GetTexturePropertyNames()) {
                        var t = m.GetTexture(tp);
                        // Unassigned texture slots are skipped; mip count and loaded level are
                        // shown only for Texture2D and as "-" for other textures.
                        if (t == null) continue;
                        var sc = m.GetTextureScale(tp);
                        var off = m.GetTextureOffset(tp);
                        sb.Append(string.Format("\n          {0}: {1} {2}x{3} filter {4} aniso {5} bias {6} mips {7} st {8} off {9}",
                            tp, t.name, t.width, t.height, t.filterMode, t.anisoLevel, t.mipMapBias,
                            t is Texture2D t2 ? t2.mipmapCount + " loaded " + t2.loadedMipmapLevel : "-", sc, off));
                    }
                    // Float and range properties whose names speak of
                    // scale, tri, tiling or uv.
                    var sh = m.shader;
                    if (sh != null) for (int i = 0; i < sh.GetPropertyCount(); i++) {
                        string pn = sh.GetPropertyName(i);
                        var pt = sh.GetPropertyType(i);
                        if (pt != UnityEngine.Rendering.ShaderPropertyType.Float && pt != UnityEngine.Rendering.ShaderPropertyType.Range) continue;
                        if (pn.IndexOf("scale", StringComparison.OrdinalIgnoreCase) < 0
                                && pn.IndexOf("tri", StringComparison.OrdinalIgnoreCase) < 0
                                && pn.IndexOf("tiling", StringComparison.OrdinalIgnoreCase) < 0
                                && pn.IndexOf("uv", StringComparison.OrdinalIgnoreCase) < 0) continue;
                        // Values print with up to three decimals, so 0.25 gives "0.25" and 2 gives
                        // "2".
                        sb.Append(string.Format(" {0}={1:0.###}", pn, m.GetFloat(pn)));
                    }
                }
            }
            return sb.ToString();
        }
   }
}
