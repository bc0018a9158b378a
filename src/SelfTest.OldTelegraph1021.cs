/*
 * Runs a staged visual self-test of ground telegraph circles as a coroutine. It saves the HUD,
 * camera, god mode, depth of field, post-processing and time-of-day settings, then forces fixed
 * values for them. It moves the player to a flat meadow, or stays where the player stands, places
 * props and modded creatures, and checks that the runecarver, blast, rotten and reeking mods spawn
 * telegraphs with the configured reach that lie on the terrain. Between checks it takes
 * screenshots of themes, a slope, snow and night. Every failed Check raises `bad`, and the closing
 * block restores the saved state and prints the count with the error log.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        /// <summary>
        /// The restore block at the end runs only if the caller drives the enumerator to
        /// completion, so stopping it midway leaves god mode, the hidden HUD and the disabled game
        /// camera as they are.
        /// </summary>
        public static IEnumerator Tg(Player player)
        {
            ErrStart();
            int bad = 0;
            // A failed check only counts and logs; it never aborts, so every later step still runs
            // and the summary reports the total.
            void Check(bool ok, string what)
            {
                if (!ok) { bad++; }
                Line((ok ? "  ok: " : "  FAIL: ") + what);
            }
            // Every prop and creature spawned through TgProp and TgMob is handed this list, and
            // the restore loop destroys its entries.
            var props = new List<GameObject>();
            // Stays null unless a mountain spot is found; the night scene then falls back to the
            // arena.
            Vector3? snowAt = null;
            var cam = GameCamera.instance;
            var mainCam = Camera.main;
            var hudRoot = Hud.instance != null ? Hud.instance.m_rootObject : null;
            // Recorded before the HUD is hidden, so restore can return it to exactly this state.
            bool hudWasOn = hudRoot != null && hudRoot.activeSelf;
            var envTest = EnvMan.instance;
            // The 65 fallback is used only when there is no main camera, and restore then skips
            // the field of view anyway.
            float fovBefore = mainCam != null ? mainCam.fieldOfView : 65f;
            // Saved before god mode is forced on, and written back at the end.
            bool godWasOn = player.InGodMode();
            player.SetGodMode(true);
            Clear(player);
            // Traverse reads the private m_dof field by name, so no public accessor is needed.
            var dofFx = CameraEffects.instance != null ? Traverse.Create(CameraEffects.instance).Field("m_dof").GetValue<Behaviour>() : null;
            bool dofWasOn = dofFx != null && dofFx.enabled;
            if (dofFx != null)
            {
                dofFx.enabled = false;
            }
            // The depth of field and motion blur of the post-processing profile go off for the pictures.
            var shotProfile = CameraEffects.instance != null
                ? Traverse.Create(CameraEffects.instance).Field("m_postProcessing").Field("profile") : null;
            // Holds only the effects whose enabled property was found, so restore writes back
            // exactly those and nothing else.
            var profileWas = new Dictionary<string, bool>();
            if (shotProfile != null)
            {
                foreach (string fx in new[] { "depthOfField", "motionBlur" })
                {
                    var eff = shotProfile.Field(fx).Property("enabled");
                    // Profiles without one of these effects are skipped instead of set.
                    if (eff.PropertyExists())
                    {
                        profileWas[fx] = eff.GetValue<bool>();
                        eff.SetValue(false);
                    }
                }
            }
            // A debug time of 0.5 and a forced Clear environment give repeatable light; the slope,
            // snow and night scenes change m_debugTime again later.
            if (envTest != null)
            {
                envTest.m_debugTimeOfDay = true;
                Traverse.Create(envTest).Field("m_debugTime").SetValue(0.5f);
                envTest.SetForceEnvironment("Clear");
            }

            // If the shared material or the main camera is missing, the whole scene is skipped and
            // control goes straight to restore.
            Check(GroundTelegraph.Shared != null, "telegraph shader from the bundle: " + (GroundTelegraph.Shared != null ? GroundTelegraph.Shared.shader.name : "missing"));
            if (GroundTelegraph.Shared != null && mainCam != null)
            {
                var spot = TgFlatMeadow(player.transform.position);
                if (spot != null)
                {
                    // The player lands 1.5 m above the spot. The loop then yields in 0.25 steps
                    // until teleporting ends and the zone is loaded, with SweepRadius as the cap
                    // on t.
                    player.TeleportTo(spot.Value + Vector3.up * 1.5f, Quaternion.identity, true);
                    for (float t = 0f; t < SweepRadius && (player.IsTeleporting() || !ZoneSystem.instance.IsZoneLoaded(spot.Value)); t += 0.25f) { yield return W(0.25f); }
                    yield return W(3f);
                    Vector3 meadow = spot.Value;
                    // The ground height is read again after the zone has loaded, instead of
                    // trusting the y of the found spot.
                    meadow.y = TgGround(meadow);
                    Move(player, meadow + Vector3.up * 0.1f);
                    Line(string.Format("  meadow at {0}, cleared {1} trees/rocks/creatures", meadow.ToString("F0"), ClearArena(meadow)));
                    yield return W(1f);
                }
                else
                {
                    Line("  ! no flat meadow found, the scene stays where the character stands");
                }

                // The arena is the player's current position in both cases, so a failed meadow
                // search still gives a usable centre.
                Vector3 arena = player.transform.position;
                arena.y = TgGround(arena);
                // World forward and right form the arena frame; every placement below is an offset
                // along these two axes.
                Vector3 arenaFwd = Vector3.forward;
                Vector3 arenaRight = Vector3.right;
                Line(string.Format("  knobs: rune {0:0.#} m / {1:0.##} s, blast {2:0.#} m / {3:0.##} s, pool {4:0.#} m / {5:0} s, cloud {6:0.#} m",
                    RarityMods2.CarveReach, RarityMods2.CarveDelay, RarityMods2.BlastReach, RarityMods2.BlastDelay, RarityMods2.PoolReach, RarityMods2.PoolLife, RarityMods2.ReekReach));
                // The props stand 8 m ahead of the arena centre, each on its own ground height.
                Vector3 propBase = arena + arenaFwd * 8f;
                propBase.y = TgGround(propBase);
                // TgProp receives several prefab names as alternatives, and the result can be
                // null, so every later use of rock is guarded.
                GameObject rock = TgProp(props, propBase + arenaRight * 1.4f + arenaFwd * 0.4f, "rock4_forest", "Rock_4", "Rock_3", "rock2_heath", "Rock_7");
                if (rock != null)
                {
                    // The rock is scaled down to at most 1.3 m tall.
                    var ext = new Bounds(rock.transform.position, Vector3.zero);
                    var rockParts = rock.GetComponentsInChildren<Renderer>();
                    for (int i = 0; i < rockParts.Length; i++)
                    {
                        ext.Encapsulate(rockParts[i].bounds);
                    }
                    float fit = Mathf.Clamp(1.3f / Mathf.Max(0.1f, ext.size.y), 0.05f, 1f);
                    rock.transform.localScale *= fit;
                }
                GameObject tree = TgProp(props, propBase - arenaRight * 1.7f - arenaFwd * 0.6f,
                    "Beech1", "Birch1", "Oak1", "FirTree", "Pinetree_01");
                TgProp(props, propBase + arenaRight * 0.2f - arenaFwd * 2f, "Bush01", "Bush02_en", "shrub_2");
                yield return W(ArenaFlat);
                // The rock top comes from the solid height at the rock. Without a rock it falls
                // back to the prop base height, so the logged height above ground is then about
                // zero.
                float rockTop = rock != null && ZoneSystem.instance.GetSolidHeight(rock.transform.position, out float rockTopRef, 1000) ? rockTopRef : propBase.y;
                Line(string.Format("  props: rock {0} (top {1:0.00} m above the ground), tree {2}",
                    rock != null ? rock.name : AgNone, rockTop - TgGround(rock != null ? rock.transform.position : propBase),
                    tree != null ? tree.name : AgNone));
                // The HUD and the game camera are switched off before the staged shots; restore
                // turns both back on.
                if (hudRoot != null) { hudRoot.SetActive(false); }
                if (cam != null) { cam.enabled = false; }
                Move(player, propBase + Vector3.up * 0.05f);
                player.transform.rotation = Quaternion.LookRotation(-arenaFwd);
                // A runecarver Greydwarf stands 14 m ahead and 4 m right, facing back toward the
                // player.
                var sameMob = TgMob(props, "Greydwarf", arena + arenaFwd * 14f + arenaRight * 4f, -arenaFwd, RarityMods.Mod.Runecarver);
                yield return W(0.8f);

                // Living is counted before the carve so the check can require growth. TestCarve
                // aims at the player, and two frames pass before the newest non-zone telegraph is
                // taken as the carve.
                int before = GroundTelegraph.Living;
                RarityMods2.Element? shape = sameMob != null ? RarityMods2.TestCarve(sameMob, player.transform.position) : (RarityMods2.Element?)null;
                yield return null;
                yield return null;
                GroundTelegraph carve = GroundTelegraph.All.LastOrDefault(t => t != null && !t.IsZone);
                Check(GroundTelegraph.Living > before && carve != null, string.Format("runecarver: a telegraph appears with the rune ({0} new), element {1}", GroundTelegraph.Living - before, shape));
                if (carve != null)
                {
                    var carveMesh = carve.GetComponent<MeshRenderer>();
                    Mesh m = carve.Mesh;
                    // The log shows the render state of the carve, including whether the camera
                    // culling mask has the telegraph's layer bit (mask & (1 << layer)).
                    Line(string.Format("  render: active {0}, renderer {1}, material {2}, layer {3} (camera mask has it {4}), verts {5}, bounds {6}, at {7}, player at {8}",
                        carve.gameObject.activeInHierarchy, carveMesh != null && carveMesh.enabled,
                        carveMesh != null && carveMesh.sharedMaterial != null
                            ? carveMesh.sharedMaterial.shader.name + " supported " + carveMesh.sharedMaterial.shader.isSupported + " queue " + carveMesh.sharedMaterial.renderQueue
                            : AgNone,
                        carve.gameObject.layer, (mainCam.cullingMask & (1 << carve.gameObject.layer)) != 0,
                        m != null ? m.vertexCount : 0, carveMesh != null ? carveMesh.bounds.ToString() : "-",
                        carve.transform.position.ToString("F2"), player.transform.position.ToString("F2")));
                    // A radius within 0.01 of CarveReach counts as matching.
                    Check(Mathf.Abs(carve.Radius - RarityMods2.CarveReach) < 0.01f, string.Format("runecarver: circle radius {0:0.00} = rune reach {1:0.00}", carve.Radius, RarityMods2.CarveReach));
                    // The rock position is passed so TgLift can report the circle height under the
                    // rock. The check needs triangles and a highest point less than 0.25 m above
                    // the terrain.
                    float carveLift = TgLift(carve, out _, out float terrainHigh, rock != null ? (Vector3?)rock.transform.position : null);
                    Check(carve.Triangles > 0 && carveLift < 0.25f,
                        string.Format("runecarver: {0} triangles over {1} cells, highest point {2:0.00} m above the terrain (rock top {3:0.00} m, under the rock the circle is at {4:0.00} m) - lies on the ground, not on the rock or the tree",
                            carve.Triangles, carve.Cells, carveLift, rockTop - propBase.y, terrainHigh));
                    TgCam(propBase + Vector3.up * 0.3f, arenaFwd * 1f + arenaRight * 0.8f + Vector3.up * 0.95f, 8.5f, 50f);
                    yield return W(0.45f);
                    Line(string.Format("  runecarver: progress at the shot {0:0.00}", carve.Progress));
                    yield return Shot("telegraph-runecarver", 0f);
                    Line(string.Format("  render after the shot: visible {0}, progress {1:0.00}", carve.GetComponent<MeshRenderer>().isVisible, carve.Progress));
                    yield return W(1.6f);

                    // After the shot and 1.6 s more, the carve must be inactive or at progress
                    // 0.99 or more.
                    Check(!carve.gameObject.activeSelf || carve.Progress >= 0.99f, string.Format("runecarver: gone after the blow (active {0})", carve.gameObject.activeSelf));
                }
                if (sameMob != null)
                {
                    // A second carve at the prop base is only for the top-down screenshot and is
                    // not checked.
                    RarityMods2.TestCarve(sameMob, propBase);
                    TgCam(propBase, Vector3.up + arenaFwd * 0.35f + arenaRight * 0.35f, 9f, 50f);
                    yield return W(0.8f);
                    yield return Shot("telegraph-top", 0f);
                    yield return W(1.4f);
                }

                // The late client: a telegraph received 1 s into its wind-up.
                var late = GroundTelegraph.Windup(arena + arenaRight * 30f, 2f, 2f, DangerTheme.Fire, 1f, null);
                yield return null;
                Check(late != null && late.Progress > 0.45f && late.Progress < 0.6f,
                    string.Format("late client: a telegraph received 1 s into a 2 s wind-up starts at {0:0.00} (expected ~0.5)", late != null ? late.Progress : -1f));
                late?.Release();

                // The same circle is shot twice: once with its own material, and once with a plain
                // magenta Sprites/Default material.
                var debug = GroundTelegraph.Windup(propBase, 3f, 30f, DangerTheme.Fire, 12f, null);
                if (debug != null)
                {
                    TgCam(propBase + Vector3.up * 0.3f, arenaFwd + arenaRight * 0.8f + Vector3.up * 1.1f, 9f, 50f);
                    yield return Shot("telegraph-debug-shader", 0.5f);
                    var debugRend = debug.GetComponent<MeshRenderer>();
                    var debugMat = debugRend.sharedMaterial;
                    var plainMat = new Material(GameShaders.Find("Sprites/Default")) { color = new Color(1f, 0f, 1f, 0.6f) };
                    debugRend.sharedMaterial = plainMat;
                    // Clearing the property block removes per-renderer overrides, so the plain
                    // material's colour shows unchanged.
                    debugRend.SetPropertyBlock(null);
                    yield return Shot("telegraph-debug-plain", 0.3f);
                    // The original material goes back before Release, and the temporary material
                    // is destroyed to free it.
                    debugRend.sharedMaterial = debugMat;
                    Object.Destroy(plainMat);
                    debug.Release();
                }

                // The player steps 2 m behind the arena centre, clear of the Surtling placed 5 m
                // right and 3 m ahead.
                Move(player, arena - arenaFwd * 2f + Vector3.up * 0.05f);
                Vector3 surtSpot = arena + arenaRight * 5f + arenaFwd * 3f;
                var surt = TgMob(props, "Surtling", surtSpot, -arenaRight, RarityMods.Mod.Blast);
                yield return W(0.8f);
                if (surt != null)
                {
                    before = GroundTelegraph.Living;
                    // The blast circle appears where the Surtling falls. It must be a new non-zone
                    // telegraph with a radius within 0.01 of BlastReach.
                    TgKill(surt, player);
                    yield return W(0.15f);
                    GroundTelegraph spread = GroundTelegraph.All.LastOrDefault(t => t != null && !t.IsZone);
                    Check(GroundTelegraph.Living > before && spread != null && Mathf.Abs(spread.Radius - RarityMods2.BlastReach) < 0.01f, string.Format("blast: a fuse circle of {0:0.0} m (reach {1:0.0}) appears where it fell", spread != null ? spread.Radius : 0f, RarityMods2.BlastReach));
                    TgCam(surtSpot + Vector3.up * 0.3f, -arenaFwd + -arenaRight * 0.35f + Vector3.up * 0.8f, 10f, 50f);
                    yield return W(0.55f);
                    // Two shots 0.75 s apart catch the fuse circle and then the moment of impact.
                    yield return Shot("telegraph-blast", 0f);
                    yield return W(0.75f);
                    yield return Shot("telegraph-blast-impact", 0f);
                    yield return W(1f);
                }

                // Rotten: a pool circle on the ground; reeking: a steady circle that follows the creature.
                var rotBlob = TgMob(props, "Blob", arena - arenaRight * 5f + arenaFwd * 4f, arenaRight, RarityMods.Mod.Rotten);
                var reek = TgMob(props, "Greydwarf", arena - arenaRight * 0.5f + arenaFwd * 4.5f, -arenaFwd, RarityMods.Mod.Reeking);
                yield return W(1.5f);
                // The reeking cloud is found as the zone telegraph whose Follows is that creature.
                // The check passes outright when the creature failed to spawn.
                var cloud = GroundTelegraph.All.FirstOrDefault(t => t != null && t.IsZone && t.Follows == reek);
                Check(reek == null || cloud != null && Mathf.Abs(cloud.Radius - RarityMods2.ReekReach) < 0.01f,
                    string.Format("reeking: a steady circle follows the creature (radius {0:0.0}, cloud reach {1:0.0})", cloud != null ? cloud.Radius : 0f, RarityMods2.ReekReach));
                if (rotBlob != null)
                {
                    before = GroundTelegraph.Living;
                    TgKill(rotBlob, player);
                    yield return W(0.6f);
                    // The pool is taken as the newest zone telegraph that follows nothing, which
                    // tells it apart from the reeking cloud.
                    var pool = GroundTelegraph.All.LastOrDefault(t => t != null && t.IsZone && t.Follows == null);
                    Check(GroundTelegraph.Living > before && pool != null,
                        string.Format("rotten: a pool circle of {0:0.0} m (reach {1:0.0})", pool != null ? pool.Radius : 0f, RarityMods2.PoolReach));
                }
                if (reek != null)
                {
                    // The creature is moved 2 m right, and its body is set too so that body and
                    // transform agree. The cloud must then be less than 0.5 m away on the flat
                    // plane.
                    reek.transform.position += arenaRight * 2f;
                    if (reek.m_body != null) { reek.m_body.position = reek.transform.position; }
                    yield return W(0.5f);
                    Check(cloud != null && TgFlat(cloud.transform.position - reek.transform.position).magnitude < 0.5f,
                        string.Format("reeking: the circle moved with the creature ({0:0.00} m off)", cloud != null ? TgFlat(cloud.transform.position - reek.transform.position).magnitude : -1f));
                }
                TgCam(arena + arenaFwd * 4f - arenaRight * 2.5f, -arenaFwd + arenaRight * 0.3f + Vector3.up * 0.75f, 10f, 50f);
                yield return Shot("telegraph-pool-cloud", 0.6f);
                if (reek != null)
                {
                    TgKill(reek, player);
                    yield return W(0.8f);
                    // After death, a destroyed cloud compares equal to null, and a surviving one
                    // must have its Follows cleared.
                    Check(cloud == null || cloud.Follows == null, string.Format("reeking: the circle goes out when the creature dies (dead {0})", reek == null || reek.IsDead()));
                }

                // Every theme in a row behind the arena.
                foreach (float debugTime in new[] { 0.5f })
                {
                    if (envTest != null) { Traverse.Create(envTest).Field("m_debugTime").SetValue(debugTime); }
                    Vector3 row = arena - arenaFwd * 16f;
                    for (int i = 0; i < 6; i++)
                    {
                        // The six circles sit 5.2 m apart, centred on the row: i = 0 gives -13 m
                        // and i = 5 gives +13 m. (DangerTheme)i covers theme values 0 to 5, and
                        // the last argument rises from 6 × 0.25 = 1.5 to 6 × 0.9 = 5.4.
                        Vector3 at = row + arenaRight * (i - 2.5f) * 5.2f;
                        at.y = TgGround(at);
                        GroundTelegraph.Windup(at, 2.3f, 6f, (DangerTheme)i, 6f * (0.25f + 0.13f * i), null);
                    }
                    TgCam(row + Vector3.up * 0.2f, -arenaFwd + Vector3.up * 0.75f, 15f, 55f);
                    yield return Shot(debugTime < 0.2f ? "telegraph-themes-night" : "telegraph-themes", debugTime < 0.2f ? 2.5f : ArenaFlat);
                    // Releasing iterates a snapshot of All and leaves zone telegraphs such as the
                    // pool alone.
                    foreach (var b in GroundTelegraph.All.ToArray()) { if (b != null && !b.IsZone) { b.Release(); } }
                }
                // The debug time goes back to 0.5 for the slope scene.
                if (envTest != null) { Traverse.Create(envTest).Field("m_debugTime").SetValue(0.5f); }

                // A forest hillside: the circle has to follow the slope.
                var slope = FindSlope(arena);
                if (slope == null)
                {
                    Line("  slope: no forest hillside found near the arena");
                }
                else
                {
                    Vector3 slopeSpot = slope.Value;
                    Line(string.Format("  slope at {0} ({1})", slopeSpot.ToString("F0"), WorldGenerator.instance.GetBiome(slopeSpot.x, slopeSpot.z, LumClipMax, false)));
                    player.TeleportTo(slopeSpot + Vector3.up * 2f, Quaternion.identity, true);
                    // The same bounded load wait as for the meadow, followed by a longer settle.
                    for (float t = 0f; t < SweepRadius && (player.IsTeleporting() || !ZoneSystem.instance.IsZoneLoaded(slopeSpot)); t += 0.25f) { yield return W(0.25f); }
                    yield return W(6f);
                    slopeSpot.y = TgGround(slopeSpot);
                    // The player stands 5 m south of the spot and 0.5 m up, facing the circles
                    // from below or above the slope.
                    Move(player, slopeSpot - Vector3.forward * 5f + Vector3.up * 0.5f);
                    yield return W(1f);
                    var blast = GroundTelegraph.Windup(slopeSpot, RarityMods2.BlastReach, 6f, DangerTheme.Physical, 3.2f, null);
                    GroundTelegraph.Windup(slopeSpot + Vector3.right * 7f, RarityMods2.CarveReach, 6f, DangerTheme.Lightning, 2f, null);
                    yield return null;
                    if (blast != null)
                    {
                        float blastLift = TgLift(blast, out _, out _, null);
                        int blastHits = 0;
                        // Colliders of trees, destructibles or the static_solid layer inside the
                        // blast reach are only counted for the log. The check itself needs
                        // triangles and a highest point less than 0.25 m above the terrain.
                        var around = Physics.OverlapSphere(slopeSpot, RarityMods2.BlastReach);
                        for (int i = 0; i < around.Length; i++)
                        {
                            var col = around[i];
                            if (col != null && (col.GetComponentInParent<TreeBase>() != null || col.GetComponentInParent<Destructible>() != null || col.gameObject.layer == LayerMask.NameToLayer("static_solid"))) { blastHits++; }
                        }
                        Check(blast.Triangles > 0 && blastLift < 0.25f, string.Format("slope: {0} triangles, highest point {1:0.00} m above the terrain, {2} trees/rocks/bushes colliders inside the circle", blast.Triangles, blastLift, blastHits));
                    }
                    Vector3 downhill = Vector3.zero;
                    // The eight directions are 45° apart. Each one wins if the ground 6 m out lies
                    // lower than the current best. With the zero start vector, the first
                    // comparison is against the spot itself.
                    for (int i = 0; i < 8; i++)
                    {
                        Vector3 dir = Quaternion.Euler(0f, i * 45f, 0f) * Vector3.forward;
                        if (TgGround(slopeSpot + dir * 6f) < TgGround(slopeSpot + downhill * 6f)) { downhill = dir; }
                    }
                    // If no direction is lower than the spot, the camera falls back to looking
                    // from the south.
                    if (downhill == Vector3.zero) { downhill = -Vector3.forward; }
                    TgCam(slopeSpot + Vector3.right * 3f + Vector3.up * 0.3f, downhill + Vector3.up * 1.25f, 14f, 52f);
                    yield return W(0.5f);
                    TgSay("slope");
                    yield return Shot("telegraph-slope", 0.1f);
                    TgCam(slopeSpot + Vector3.right * 3f, Vector3.up + downhill * LumClipMax, 16f, 50f);
                    yield return Shot("telegraph-slope-top", 0.3f);
                    foreach (var b in GroundTelegraph.All.ToArray()) { if (b != null && !b.IsZone) { b.Release(); } }
                }

                // Snow on a mountain.
                var snow = FindBiome(arena, Heightmap.Biome.Mountain, 3500f);
                if (snow == null)
                {
                    Line("  snow: no mountain within reach");
                }
                else
                {
                    Vector3 snowSpot = snow.Value;
                    snowAt = snowSpot;
                    Line("  snow at " + snowSpot.ToString("F0"));
                    player.TeleportTo(snowSpot + Vector3.up * 2f, Quaternion.identity, true);
                    for (float t = 0f; t < SweepRadius && (player.IsTeleporting() || !ZoneSystem.instance.IsZoneLoaded(snowSpot)); t += 0.25f) { yield return W(0.25f); }
                    yield return W(6f);
                    snowSpot.y = TgGround(snowSpot);
                    Move(player, snowSpot - Vector3.forward * 4f + Vector3.up * 0.5f);
                    yield return W(1f);
                    // The snow scene is shot at debug time 0.7, set before the 3 s settle.
                    if (envTest != null) { Traverse.Create(envTest).Field("m_debugTime").SetValue(0.7f); }
                    yield return W(3f);
                    // Three themes stand at -7.5, 0 and +7.5 m along world x, each at its own
                    // stage value.
                    GroundTelegraph.Windup(snowSpot, RarityMods2.CarveReach, 6f, DangerTheme.Frost, 3f, null);
                    GroundTelegraph.Windup(snowSpot + Vector3.right * 7.5f, RarityMods2.CarveReach, 6f, DangerTheme.Spirit, 4.2f, null);
                    GroundTelegraph.Windup(snowSpot - Vector3.right * 7.5f, RarityMods2.CarveReach, 6f, DangerTheme.Fire, 1.5f, null);
                    TgCam(snowSpot + Vector3.up * 0.3f, -Vector3.forward + Vector3.up * 0.8f, 13f, 55f);
                    yield return W(0.5f);
                    TgSay("snow");
                    yield return Shot("telegraph-snow", 0.1f);
                    foreach (var b in GroundTelegraph.All.ToArray()) { if (b != null && !b.IsZone) { b.Release(); } }
                }

                // Night, on the snow if there was any, otherwise on the arena.
                Vector3 nightAt = snowAt ?? arena;
                if (envTest != null) { Traverse.Create(envTest).Field("m_debugTime").SetValue(LumClipMax); }
                var nightThemes = new[] { DangerTheme.Fire, DangerTheme.Frost, DangerTheme.Poison };
                for (int i = 0; i < 3; i++)
                {
                    // Three circles stand 7.5 m apart around nightAt. The stage values are 8 ×
                    // (0.3 + 0.25 i): 2.4, 4.4 and 6.4.
                    Vector3 at = nightAt + Vector3.right * (i - 1) * 7.5f;
                    at.y = TgGround(at);
                    GroundTelegraph.Windup(at, RarityMods2.CarveReach, 8f, nightThemes[i], 8f * (0.3f + 0.25f * i), null);
                }
                TgCam(nightAt + Vector3.up * 0.3f, -Vector3.forward + Vector3.up * 0.8f, 14f, 55f);
                yield return W(2.5f);
                TgSay("night");
                yield return Shot("telegraph-night", 0.3f);
                foreach (var b in GroundTelegraph.All.ToArray()) { if (b != null && !b.IsZone) { b.Release(); } }
            }

            // Restore.
            foreach (GameObject t in props)
            {
                // Entries already destroyed, such as killed creatures, compare equal to null and
                // are skipped.
                if (t == null) { continue; }
                var nv = t.GetComponent<ZNetView>();
                // Networked objects are claimed first and then removed through ZNetScene; other
                // objects are destroyed locally.
                if (nv != null && nv.IsValid()) { nv.ClaimOwnership(); ZNetScene.instance.Destroy(t); }
                else { Object.Destroy(t); }
            }
            // Renderers listed in tgHidden are switched back on, and the list is cleared so the
            // next run starts empty.
            foreach (Renderer r in tgHidden) { if (r != null) { r.enabled = true; } }
            tgHidden.Clear();
            if (cam != null) { cam.enabled = true; }
            if (mainCam != null) { mainCam.fieldOfView = fovBefore; }
            if (hudRoot != null) { hudRoot.SetActive(hudWasOn); }
            player.SetGodMode(godWasOn);
            // Debug time of day is turned off and the forced environment is cleared.
            if (envTest != null) { envTest.m_debugTimeOfDay = false; envTest.SetForceEnvironment(""); }
            // The DOF stays where a player left it.
            if (dofFx != null) { dofFx.enabled = dofWasOn; }
            // profileWas has entries only when shotProfile was found, so shotProfile is never null
            // inside this loop.
            foreach (var kv in profileWas) { shotProfile.Field(kv.Key).Property("enabled").SetValue(kv.Value); }
            // The summary prints OK or the number of failed checks, followed by the errors
            // collected since ErrStart.
            Line("  telegraph1021: " + (bad == 0 ? "OK" : bad + " problem(s)"));
            Line("  errors: " + ErrStop());
        }
    }
}
