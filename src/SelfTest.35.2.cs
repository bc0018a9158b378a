using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using BepInEx;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using UnityEngine.SceneManagement;
using PassiveTree.Encounters;
using PassiveTree.Encounters.Halls;
using PassiveTree.Encounters.HallMaps;
using HallMaps = PassiveTree.Encounters.HallMaps;
using Halls = PassiveTree.Encounters.Halls;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        private static IEnumerator HmLookStep(Player p)
        {
            ErrStart();
            acBad = 0;
            Clear(p);
            p.SetGodMode(true);
            yield return ToArena(p);
            HmPurgeMine(p);

            Camera cam = Camera.main;
            // Without a main camera, 65 is kept as the value to restore. The finally block only
            // touches the camera if it exists.
            float fov0 = cam != null ? cam.fieldOfView : 65f;
            GameCamera gc = GameCamera.instance;
            bool hud0 = Hud.instance != null && Hud.instance.m_userHidden;
            // The view tunable is raised for the whole step and cleared in finally, even if the
            // step stops early.
            Tunables.TestSet("hmap.view", 10000f);
            try
            {
                HallMaps.RoomType type;
                // If the name doesn't parse, TryParse leaves type at the enum's default value, and
                // the run goes on with that type.
                Enum.TryParse(hmLookType, true, out type);
                var map = HallMaps.HallMapDemo.Make(Theme.Forest, 200, 0, type);
                hmTestMaps.Add(map.Id);
                var (ok, why, _) = HmLaunch(map, p.GetPlayerID());
                Ac(ok, "look map launched: " + why + ", every room " + type);
                HallMaps.HallMapRun run = null;
                yield return HmEnterLobby(p, map, r =>
                {
                    run = r;
                });
                if (run == null) { Ac(false, "no instance"); yield break; }

                // Clear every fight so the monsters go away
                foreach (var c in run.Plan.Cells.Where(c => c.Fight))
                {
                    // Every fight cell gets its "st" entry set to 2 and its rewards placed before
                    // the grid wait. This way the shots and floor checks run with the fights
                    // already settled.
                    run.Z.Set(run.C(c.Index, "st"), 2);
                    run.PlaceRewards(c);
                }
                yield return Until(() => run.gridBuilt, 60f);
                yield return W(3.0f);
                // Only fight cells are checked. Cells built from the base room are listed as BASE
                // in the message.
                Ac(run.Plan.Cells.Where(c => c.Fight).All(HallMaps.HallMapLayouts.IsVariant), "every room is built from its type variant: "
                    + string.Join(", ", run.Plan.Cells.Where(c => c.Fight).Select(c => c.Biome + (HallMaps.HallMapLayouts.IsVariant(c) ? " " + c.Room.VariantName : " BASE"))));

                if (Hud.instance != null) { Hud.instance.m_userHidden = true; }
                if (gc != null) { gc.enabled = false; }
                string dir = HmLookDir;
                // each room type in its own folder; POV_HMLOOK_SUFFIX picks which take it is
                string subType = type.ToString().ToLowerInvariant() + (Environment.GetEnvironmentVariable("POV_HMLOOK_SUFFIX") ?? "3");
                if (hmLookDirName != null) { subType = hmLookDirName; }
                string dir2 = Path.Combine(dir, subType);
                GameObject vis = Player.m_localPlayer.m_visual;
                if (vis != null) { vis.SetActive(false); }

                // The door of each cell, on whichever side it actually has open
                foreach (var c in run.Plan.Cells.OrderBy(c => c.Entry ? 1 : 0))
                {
                    run.Plan.MainPath();
                    var side = HallMaps.Side.S;
                    // Sides are tried in the order S, W, E, N, and the first open one wins. If
                    // none is open, the door shot still uses S.
                    foreach (var sd in new[] { HallMaps.Side.S, HallMaps.Side.W, HallMaps.Side.E, HallMaps.Side.N })
                    {
                        if (c.Ctx.IsOpen(sd)) { side = sd; break; }
                    }
                    Vector3 din = HallMapPlan.Delta(side);

                    // check the floor along the center lane of the cell: report where a ray
                    // finds no floor or a floor off the cell's own level
                    Player me = Player.m_localPlayer;
                    // The player is placed slightly off the cell center (1.5, 0.3, 1.5).
                    Halls.HallsRun.Place(me, run.World(c.At + new Vector3(1.5f, 0.3f, 1.5f)));
                    yield return W(1.5f);
                    // Disabling the player's renderers keeps the body out of the screenshots.
                    // Colliders are untouched, so the floor rays behave the same. The finally
                    // block turns them all back on.
                    foreach (var rr in me.GetComponentsInChildren<Renderer>(true))
                    {
                        rr.enabled = false;
                    }
                    var holes = new List<string>();
                    // The floor sweep covers z from -13 to 13 in 1-unit steps (27 rows) and x from
                    // -1.6 to 1.6 in 0.1 steps, about 33 columns. That is a narrow lane along the
                    // cell's center, not the whole floor.
                    for (float z = -13f; z <= 13f; z += 1f)
                    {
                        for (float x = -1.6f; x <= 1.6f; x += 0.1f)
                        {
                            // Each ray starts 1.5 above the cell's level and is 3 long, so it
                            // reaches 1.5 below that level. A floor lower than that counts as "no
                            // floor". Triggers are ignored, and only SolidMask layers are hit.
                            if (!Physics.Raycast(run.World(c.At + new Vector3(x, 1.5f, z)), Vector3.down,
                                out RaycastHit rh, 3f, HallMaps.HallMapRun.SolidMask, QueryTriggerInteraction.Ignore))
                            {
                                // Only the first six problems are kept, whether gaps or steps, so
                                // one broken cell can't flood the log.
                                if (holes.Count < 6) { holes.Add($"x {x:0.0} z {z:0}: no floor"); }
                                continue;
                            }
                            float dy = rh.point.y - run.World(c.At).y;
                            // A hit more than 0.03 above or below the cell's own level is
                            // reported, along with the collider's name.
                            if (Mathf.Abs(dy) > 0.03f && holes.Count < 6) { holes.Add($"x {x:0.0} z {z:0}: floor at {dy:0.00} ({rh.collider.name})"); }
                        }
                    }
                    Line($"    floor along the z axis of {c.Biome}{(c.Room != null ? " " + c.Room.TypeKey : " base")}: {(holes.Count == 0 ? "flat, no gap" : string.Join("; ", holes))}");

                    // Entry cells get a "base-" prefix, so their shots don't overwrite the room
                    // cell of the same biome.
                    string name = c.Entry ? "base-" + c.Biome.ToString().ToLowerInvariant() : c.Biome.ToString().ToLowerInvariant();
                    HmScan(run, c, name);
                    // the doorway, seen from outside it at eye height
                    yield return HmShot(cam,
                        run.World(c.At + din * 14.2f + Vector3.up * 1.7f),
                        run.World(c.At + Vector3.up * 1.4f), Path.Combine(dir2, name + "-door.jpg"));
                    // from a corner of the cell, looking across it and down
                    yield return HmShot(cam,
                        run.World(c.At + new Vector3(-12.5f, 3.2f, -12.5f)),
                        run.World(c.At + new Vector3(12f, 1f, 7f)), Path.Combine(dir2, name + "-corner.jpg"));

                    // the ash pillars: material, texture and shader names with their mip state,
                    // only from the room's own object
                    if (c.Biome == Theme.Ash && !c.Entry)
                    {
                        var pillarRoom = run.CellObject(c.Index);
                        var found = new List<string>();
                        var seen = new HashSet<Texture>();
                        if (pillarRoom != null)
                        {
                            foreach (var rr in pillarRoom.GetComponentsInChildren<Renderer>(true))
                            {
                                if (rr == null) { continue; }
                                // A renderer counts as a pillar if its own name contains "pillar",
                                // or its parent's name contains "Pillar", ignoring case either
                                // way.
                                bool pillar = rr.name.IndexOf("pillar", StringComparison.OrdinalIgnoreCase) >= 0
                                    || (rr.transform.parent != null && rr.transform.parent.name.IndexOf("Pillar", StringComparison.OrdinalIgnoreCase) >= 0);
                                if (!pillar) { continue; }
                                foreach (var mat in rr.sharedMaterials)
                                {
                                    if (mat == null || !mat.HasProperty("_MainTex"))
                                    {
                                        continue;
                                    }
                                    Texture2D tx = mat.mainTexture as Texture2D;
                                    // Each texture is reported once, and at most four are listed.
                                    // Later ones are skipped but the loop keeps running.
                                    if (tx == null || !seen.Add(tx)) { continue; }
                                    if (found.Count >= 4) { continue; }
                                    found.Add(mat.name + "/" + tx.name + " " + tx.width + "x" + tx.height
                                        + " mips " + tx.mipmapCount + " streaming " + tx.streamingMipmaps + " loaded " + tx.loadedMipmapLevel
                                        + " desired " + tx.desiredMipmapLevel + " requested " + tx.requestedMipmapLevel
                                        + " shader " + mat.shader.name);
                                }
                            }
                        }
                        Line("    ash pillar textures: " + (found.Count == 0 ? "no pillar renderer found" : string.Join("; ", found)));
                        // The memory figures are bytes divided by 1048576 using integer division,
                        // so the result is truncated to whole MB. For example, 1572864 bytes shows
                        // as 1.
                        Line("    texture streaming: active " + QualitySettings.streamingMipmapsActive
                            + ", budget " + QualitySettings.streamingMipmapsMemoryBudget.ToString("0")
                            + " MB, max reduction " + QualitySettings.streamingMipmapsMaxLevelReduction
                            + ", global mip limit " + QualitySettings.globalTextureMipmapLimit
                            + ", memory current " + (Texture.currentTextureMemory / 1048576).ToString()
                            + " MB desired " + (Texture.desiredTextureMemory / 1048576).ToString()
                            + " MB target " + (Texture.targetTextureMemory / 1048576).ToString() + " MB");
                        if (pillarRoom != null)
                        {
                            var lights = pillarRoom.GetComponentsInChildren<Light>(true).Where(li => li != null && li.enabled && li.gameObject.activeInHierarchy).ToList();
                            // Lights that are on are grouped by their parent's name, or by their
                            // own name if they have no parent. At most ten groups are shown, each
                            // with its count and the color, intensity and range of the first light
                            // in it.
                            Line("    ash room lights: " + lights.Count + " on - " + string.Join(", ", lights.GroupBy(li => li.transform.parent != null ? li.transform.parent.name : li.name).Take(10).Select(g => g.Key + " x" + g.Count() + " (" + g.First().color + " i" + g.First().intensity.ToString("0.0") + " r" + g.First().range.ToString("0") + ")")));
                        }
                    }
                }
            }
            finally
            {
                if (Player.m_localPlayer != null && Player.m_localPlayer.m_visual != null) { Player.m_localPlayer.m_visual.SetActive(true); }
                if (gc != null) { gc.enabled = true; }
                if (cam != null) { cam.fieldOfView = fov0; }
                if (Hud.instance != null) { Hud.instance.m_userHidden = hud0; }
                Tunables.TestSet("hmap.view", null);
                Player alive = Player.m_localPlayer;
                // The player is only sent back to the arena if they are still above 3000 and an
                // arena position is known.
                if (alive != null && alive.transform.position.y > 3000f)
                {
                    if (arena.HasValue) { alive.TeleportTo(arena.Value + Vector3.up, Quaternion.identity, true); }
                }
                HmCleanup();
                if (Player.m_localPlayer != null)
                {
                    foreach (var rr in Player.m_localPlayer.GetComponentsInChildren<Renderer>(true))
                    {
                        rr.enabled = true;
                    }
                }
                // The summary reports acBad, the count of failed checks, along with the errors
                // collected since ErrStart.
                Line("  hmaplook: " + (acBad == 0 ? "OK" : acBad + " problem(s)") + "; errors: " + ErrStop());
            }
        }

        // the door rising in the lobby: screenshots shut, mid-rise and open, and a check
        // that it did open
        private static IEnumerator HmDoorStep(Player p)
        {
            ErrStart();
            acBad = 0;
            Clear(p);
            p.SetGodMode(true);
            yield return ToArena(p);
            HmPurgeMine(p);
            Camera cam = Camera.main;
            float fov0 = cam != null ? cam.fieldOfView : 65f;
            GameCamera gc = GameCamera.instance;
            bool hud0 = Hud.instance != null && Hud.instance.m_userHidden;
            try
            {
                foreach (Theme biome in new[] { Theme.Forest, Theme.Mist, Theme.Ash })
                {
                    // hold it shut first so the first shot is definitely the closed one
                    HallMaps.HallMapRun.HoldDoor = true;
                    var map = HallMaps.HallMapDemo.Make(biome);
                    hmTestMaps.Add(map.Id);
                    Ac(HmLaunch(map, p.GetPlayerID()).Item1, biome + " map launched");
                    HallMaps.HallMapRun run = null;
                    yield return HmEnterLobby(Player.m_localPlayer, map, r =>
                    {
                        run = r;
                    });
                    // A biome whose lobby can't be entered is recorded as a failure, and the loop
                    // moves on to the next biome.
                    if (run == null) { Ac(false, biome + ": no instance"); continue; }
                    yield return Until(() => run.gridBuilt, 40f);
                    yield return W(2f);

                    var lay = HallMaps.HallMapRun.LobbyLayout(biome);
                    // Value throws if this lobby layout has no gate. The throw ends the step, and
                    // the finally block still restores state.
                    Vector3 gate = HallMaps.HallMapLayouts.Gate(lay).Value.Item1;
                    Vector3 eye = run.World(HallMapPlan.Lobby + HallMapRun.Arrive(lay) + Vector3.up * 1.7f);
                    Vector3 look = run.World(HallMapPlan.Lobby + new Vector3(gate.x, 3.5f, gate.z));
                    GameObject vis = Player.m_localPlayer.m_visual;
                    if (vis != null) { vis.SetActive(false); }
                    if (Hud.instance != null) { Hud.instance.m_userHidden = true; }
                    if (gc != null) { gc.enabled = false; }
                    string dir = Path.Combine(HmLookDir, "lobby");
                    string n = biome.ToString().ToLowerInvariant();
                    yield return HmShot(cam, eye, look, Path.Combine(dir, n + "-shut.jpg"));
                    // open it and catch it while it is rising, then once more when it is fully open
                    HallMaps.HallMapRun.HoldDoor = false;
                    // Door 1 is taken as rising and 2 as open. The 2.9 s wait lands the "rise"
                    // shot partway through the movement. Each wait gives up after 10 s, so the
                    // final check catches a door that never opened.
                    yield return Until(() => run.Door == 1, 10f);
                    yield return W(2.9f);
                    yield return HmShot(cam, eye, look, Path.Combine(dir, n + "-rise.jpg"));
                    yield return Until(() => run.Door == 2, 10f);
                    yield return W(0.5f);
                    // The open shot is taken 9 back along -z from the gate, looking toward the
                    // entry cell.
                    yield return HmShot(cam, run.World(HallMapPlan.Lobby + new Vector3(gate.x, 1.7f, gate.z - 9f)), run.World(run.Plan.Entry.At + new Vector3(0f, 1.5f, 0f)), Path.Combine(dir, n + "-open.jpg"));
                    Ac(run.Door == 2, biome + ": the door rose (shut, mid-rise, open shots)");

                    // View state is restored after each biome, so the teleport and the next lobby
                    // start from normal settings. The finally block repeats this in case of an
                    // early exit.
                    if (vis != null) { vis.SetActive(true); }
                    if (gc != null) { gc.enabled = true; }
                    HmCleanup();
                    if (arena.HasValue)
                    {
                        Player.m_localPlayer.TeleportTo(arena.Value + Vector3.up, Quaternion.identity, true);
                        // The next biome waits for the teleport to finish (up to 30 s), so it
                        // doesn't launch while the player is still in transit.
                        yield return Until(() => !Player.m_localPlayer.IsTeleporting(), 30f);
                        yield return W(1f);
                    }
                }
            }
            finally
            {
                HallMaps.HallMapRun.HoldDoor = false;
                if (Player.m_localPlayer != null && Player.m_localPlayer.m_visual != null)
                {
                    Player.m_localPlayer.m_visual.SetActive(true);
                }
                if (gc != null) { gc.enabled = true; }
                if (cam != null) { cam.fieldOfView = fov0; }
                if (Hud.instance != null) { Hud.instance.m_userHidden = hud0; }
                HmCleanup();
                Line("  hmapdoor: " + (acBad == 0 ? "OK" : acBad + " problem(s)") + "; errors: " + ErrStop());
            }
        }

        /// <summary>
        /// This builds a text dump of the first three non-particle renderers under go: each
        /// renderer's mesh, each material's shader and keywords, every bound texture with its
        /// sampling and mip state, and the float or range shader properties whose names mention
        /// scale, tri, tiling or uv.
        /// </summary>
        private static string HmMatInfo(GameObject go)
        {
            var sb = new System.Text.StringBuilder();
            int rn = 0;
            foreach (var rr in go.GetComponentsInChildren<Renderer>(true))
            {
                if (rr is ParticleSystemRenderer) { continue; }
                // rn still counts past three. Later renderers are only skipped, never described.
                if (rn++ >= 3) { continue; }
                {
                    MeshFilter mf = rr.GetComponent<MeshFilter>();
                    sb.Append($"\n      [{rr.name} {rr.GetType().Name} enabled {rr.enabled} mesh {(mf != null && mf.sharedMesh != null ? mf.sharedMesh.name + " v" + mf.sharedMesh.vertexCount : "-")}]");
                    foreach (var m in rr.sharedMaterials)
                    {
                        // Empty material slots are shown as <null>, so slot positions stay
                        // visible.
                        if (m == null) { sb.Append(" <null>"); continue; }
                        sb.Append($"\n        mat {m.name}#{m.GetInstanceID()} shader {m.shader?.name}#{m.shader?.GetInstanceID()} supported {m.shader?.isSupported} lod {m.shader?.maximumLOD} kw [{string.Join(",", m.shaderKeywords)}]");
                        foreach (var prop in m.GetTexturePropertyNames())
                        {
                            Texture t = m.GetTexture(prop);
                            if (t == null) { continue; }
                            Vector2 s = m.GetTextureScale(prop);
                            Vector2 o = m.GetTextureOffset(prop);
                            sb.Append($"\n          {prop}: {t.name} {t.width}x{t.height} filter {t.filterMode} aniso {t.anisoLevel} bias {t.mipMapBias} mips {(t is Texture2D t2 ? t2.mipmapCount + " loaded " + t2.loadedMipmapLevel : "-")} st {s} off {o}");
                        }
                        Shader sh = m.shader;
                        if (sh != null)
                        {
                            for (int pi = 0; pi < sh.GetPropertyCount(); pi++)
                            {
                                string pn = sh.GetPropertyName(pi);
                                UnityEngine.Rendering.ShaderPropertyType pt = sh.GetPropertyType(pi);
                                // Only Float and Range properties are read, since GetFloat applies
                                // to those types.
                                if (pt != UnityEngine.Rendering.ShaderPropertyType.Float && pt != UnityEngine.Rendering.ShaderPropertyType.Range) { continue; }
                                if (pn.IndexOf("scale", StringComparison.OrdinalIgnoreCase) < 0 && pn.IndexOf("tri", StringComparison.OrdinalIgnoreCase) < 0 && pn.IndexOf("tiling", StringComparison.OrdinalIgnoreCase) < 0 && pn.IndexOf("uv", StringComparison.OrdinalIgnoreCase) < 0) { continue; }
                                sb.Append($" {pn}={m.GetFloat(pn):0.###}");
                            }
                        }
                    }
                }
            }
            return sb.ToString();
        }
    }
}
