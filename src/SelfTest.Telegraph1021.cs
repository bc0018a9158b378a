/*
 * Runs one long coroutine that stages ground-telegraph scenes and grades them. It first saves and
 * then overrides the camera, post effects, HUD, time of day and weather. It then moves the Player
 * to a flat meadow, spawns props and modified creatures, and triggers each kind of danger circle.
 * For each circle it checks the count, radius, height above the terrain, progress and lifetime.
 * Every check goes through the local tgCheck, which logs ok or FAIL and counts failures in bad.
 * Later scenes reuse tgArena, and the night row uses the mountain spot when one was found. Spawned
 * objects are kept in uc and changed settings are saved first, so the tail undoes everything in
 * one place whatever scenes ran.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using UnityEngine;
using Object = UnityEngine.Object;
using HarmonyLib;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        /// <summary>
        /// bad counts failed checks only and drives the final OK or "n problem(s)" line; ErrStart
        /// here pairs with ErrStop in the last log line, so the error report covers the whole run.
        /// </summary>
        private static IEnumerator Telegraph1021Step(Player p) { int bad = 0;
            ErrStart();
            // A failed check is logged and counted but never stops the coroutine, so one broken
            // scene does not hide the results of the later ones.
            void tgCheck(bool ok, string what)
            {
                if (!ok) bad++;
                Line((ok ? "  ok: " : "  FAIL: ") + what);
            }
            // uc is handed to every TgProp and TgMob call, and whatever it holds is destroyed at
            // the end, networked objects through ZNetScene and others directly.
            var uc = new List<GameObject>();
            // Stays null unless a mountain is found; the night row then falls back to the meadow
            // arena.
            Vector3? tgFlat = null;

            // ---- scene: a flat meadow ---------------------------------------------
            var tgCamera = GameCamera.instance;
            var tgCam0 = Camera.main;
            var tgHud = Hud.instance != null ? Hud.instance.m_rootObject : null;
            bool tgHudWas = tgHud != null && tgHud.activeSelf;
            var tgEnv = EnvMan.instance;
            // The 65 fallback is only a default; the field of view is written back only when a
            // main camera existed.
            float tgFov0 = tgCam0 != null ? tgCam0.fieldOfView : 65f;
            bool tgGodWas = p.InGodMode();
            p.SetGodMode(true);
            Clear(p);
            // Harmony's Traverse reads the private m_dof field by reflection; the behaviour is
            // switched off for the run and set back from tgDof0Was at the end.
            var tgDof0 = CameraEffects.instance != null ? Traverse.Create(CameraEffects.instance).Field("m_dof").GetValue<Behaviour>() : null;
            bool tgDof0Was = tgDof0 != null && tgDof0.enabled;
            if (tgDof0 != null) tgDof0.enabled = false;
            var tgProfile = CameraEffects.instance != null
                ? Traverse.Create(CameraEffects.instance).Field("m_postProcessing").Field("profile") : null;
            // Records the original enabled flag only for effects whose property exists, so the
            // restore loop at the end touches exactly the effects that were changed.
            var tgFx0 = new Dictionary<string, bool>();
            if (tgProfile != null)
                foreach (var tgEffect in new[] { "depthOfField", "motionBlur" })
                {
                    var tgEffectEnabled = tgProfile.Field(tgEffect).Property("enabled");
                    if (tgEffectEnabled.PropertyExists())
                    {
                        tgFx0[tgEffect] = tgEffectEnabled.GetValue<bool>();
                        tgEffectEnabled.SetValue(false);
                    }
                }
            // Pins the debug clock at 0.5 and forces Clear weather; both are released at the end
            // by turning debug time off and forcing the empty environment.
            if (tgEnv != null)
            {
                tgEnv.m_debugTimeOfDay = true;
                Traverse.Create(tgEnv).Field("m_debugTime").SetValue(0.5f);
                tgEnv.SetForceEnvironment("Clear");
            }
            tgCheck(GroundTelegraph.Shared != null,
                "telegraph shader from the bundle: " + (GroundTelegraph.Shared != null ? GroundTelegraph.Shared.shader.name : "missing"));
            // Without the telegraph shader or a main camera, every scene is skipped and control
            // goes straight to the cleanup, so the saved settings are still restored.
            if (GroundTelegraph.Shared != null && tgCam0 != null)
            {
                Vector3? tgMeadow = TgFlatMeadow(p.transform.position);
                if (tgMeadow.HasValue)
                {
                    p.TeleportTo(tgMeadow.Value + Vector3.up * 1.5f, Quaternion.identity, true);
                    float tgTp = 0f;
                    // Waits until the teleport ends and the zone is loaded, counting 0.25 per pass
                    // and giving up after 40 (160 passes); the scene goes on even if the zone
                    // never reports loaded.
                    while (tgTp < 40f && (p.IsTeleporting() || !ZoneSystem.instance.IsZoneLoaded(tgMeadow.Value)))
                    {
                        yield return W(0.25f); tgTp += 0.25f;
                    }
                    yield return W(3f);
                    // The ground height is read only after the zone has loaded, so the Player is
                    // placed 0.1 m above real terrain rather than the pre-load estimate.
                    Vector3 tgGround = tgMeadow.Value;
                    tgGround.y = TgGround(tgGround);
                    Move(p, tgGround + Vector3.up * 0.1f);
                    Line($"  meadow at {tgGround:F0}, cleared {ClearArena(tgGround)} trees/rocks/creatures");
                    yield return W(1f);
                }
                else Line("  ! no flat meadow found, the scene stays where the character stands");

                // ---- props and creatures ------------------------------------
                Vector3 tgArena = p.transform.position; tgArena.y = TgGround(tgArena);
                // The layout uses fixed world axes, not the Player's facing, so every run frames
                // the same offsets.
                Vector3 tgFwd = Vector3.forward, tgRgt = Vector3.right;
                Line($"  knobs: rune {RarityMods2.CarveReach:0.#} m / {RarityMods2.CarveDelay:0.##} s, blast {RarityMods2.BlastReach:0.#} m / {RarityMods2.BlastDelay:0.##} s, pool {RarityMods2.PoolReach:0.#} m / {RarityMods2.PoolLife:0} s, cloud {RarityMods2.ReekReach:0.#} m");

                Vector3 tgSpot = tgArena + tgFwd * 8f; tgSpot.y = TgGround(tgSpot);
                var tgRock = TgProp(uc, tgSpot + tgRgt * 1.4f + tgFwd * 0.4f, "rock4_forest", "Rock_4", "Rock_3", "rock2_heath", "Rock_7");
                if (tgRock != null)
                {
                    var tgBounds = new Bounds(tgRock.transform.position, Vector3.zero);
                    foreach (var tgRend in tgRock.GetComponentsInChildren<Renderer>()) tgBounds.Encapsulate(tgRend.bounds);
                    // Scales the rock so its rendered height comes to about 1.3 m, and never
                    // enlarges it. A 2.6 m rock gives 1.3 / 2.6 = 0.5 and is halved. A 0.5 m rock
                    // gives 2.6, clamped to 1, so it is unchanged. Heights under 0.1 m count as
                    // 0.1, which caps the factor before the clamp.
                    float tgScale = Mathf.Clamp(1.3f / Mathf.Max(0.1f, tgBounds.size.y), 0.05f, 1f);
                    tgRock.transform.localScale *= tgScale;
                }
                var tgTree = TgProp(uc, tgSpot - tgRgt * 1.7f - tgFwd * 0.6f, "Beech1", "Birch1", "Oak1", "FirTree", "Pinetree_01");
                TgProp(uc, tgSpot + tgRgt * 0.2f - tgFwd * 2f, "Bush01", "Bush02_en", "shrub_2");
                yield return W(ArenaFlat);
                // Takes the highest solid surface above the rock position (probed from 1000 up);
                // with no rock, or no hit, it uses the spot's ground height, so the logged rock
                // top reads as zero.
                float tgRockTop = tgRock != null && ZoneSystem.instance.GetSolidHeight(tgRock.transform.position, out float tgH, 1000) ? tgH : tgSpot.y;
                Line($"  props: rock {(tgRock != null ? tgRock.name : AgNone)} (top {tgRockTop - TgGround(tgRock != null ? tgRock.transform.position : tgSpot):0.00} m above the ground), tree {(tgTree != null ? tgTree.name : AgNone)}");

                // ---- runecarver rune on a creature -------------------------
                if (tgHud != null) tgHud.SetActive(false);
                // The HUD and GameCamera stay off through all the shots and are restored at the
                // end from tgHudWas and by re-enabling the camera.
                if (tgCamera != null) tgCamera.enabled = false;
                Move(p, tgSpot + Vector3.up * 0.05f);
                p.transform.rotation = Quaternion.LookRotation(-tgFwd);
                var tgGreydwarf = TgMob(uc, "Greydwarf", tgArena + tgFwd * 14f + tgRgt * 4f, -tgFwd, RarityMods.Mod.Runecarver);
                yield return W(0.8f);
                // The living count is taken before the carve so the check can require that at
                // least one new telegraph exists afterwards.
                int tgLiving0 = GroundTelegraph.Living;
                RarityMods2.Element? tgElement = tgGreydwarf != null
                    ? RarityMods2.TestCarve(tgGreydwarf, p.transform.position) : (RarityMods2.Element?)null;
                // Two frames pass before the lookup, giving the new telegraph time to register in
                // GroundTelegraph.All.
                yield return null; yield return null;
                // Takes the last non-zone entry in GroundTelegraph.All as the rune circle; zone
                // circles such as pools and follow circles are excluded.
                var tgGreen = GroundTelegraph.All.LastOrDefault(t => t != null && !t.IsZone);
                tgCheck(GroundTelegraph.Living > tgLiving0 && tgGreen != null,
                    $"runecarver: a telegraph appears with the rune ({GroundTelegraph.Living - tgLiving0} new), element {tgElement}");
                if (tgGreen != null)
                {
                    var tgRend = tgGreen.GetComponent<MeshRenderer>();
                    var tgMesh = tgGreen.Mesh;
                    // The camera-mask test shifts 1 by the telegraph's layer and ANDs it with
                    // cullingMask. For layer 9 that is bit 512, and a zero result means the main
                    // camera would never draw it.
                    Line($"  render: active {tgGreen.gameObject.activeInHierarchy}, renderer {tgRend != null && tgRend.enabled}, material {(tgRend != null && tgRend.sharedMaterial != null ? tgRend.sharedMaterial.shader.name + " supported " + tgRend.sharedMaterial.shader.isSupported + " queue " + tgRend.sharedMaterial.renderQueue : AgNone)}, layer {tgGreen.gameObject.layer} (camera mask has it {(tgCam0.cullingMask & (1 << tgGreen.gameObject.layer)) != 0}), verts {(tgMesh != null ? tgMesh.vertexCount : 0)}, bounds {(tgRend != null ? tgRend.bounds.ToString() : "-")}, at {tgGreen.transform.position:F2}, player at {p.transform.position:F2}");
                    // The circle's radius must match the configured rune reach to within 0.01 m.
                    tgCheck(Mathf.Abs(tgGreen.Radius - RarityMods2.CarveReach) < 0.01f,
                        $"runecarver: circle radius {tgGreen.Radius:0.00} = rune reach {RarityMods2.CarveReach:0.00}");
                    // Passing the rock's position lets TgLift also report the circle's height
                    // under the rock; the check then requires triangles and a highest point under
                    // 0.25 m, meaning it hugs the ground instead of climbing the rock or tree.
                    float tgLift = TgLift(tgGreen, out int tgAbove, out float tgUnderRock, tgRock != null ? (Vector3?)tgRock.transform.position : null);
                    tgCheck(tgGreen.Triangles > 0 && tgLift < 0.25f,
                        $"runecarver: {tgGreen.Triangles} triangles over {tgGreen.Cells} cells, highest point {tgLift:0.00} m above the terrain (rock top {tgRockTop - tgSpot.y:0.00} m, under the rock the circle is at {tgUnderRock:0.00} m) - lies on the ground, not on the rock or the tree");

                    TgCam(tgSpot + Vector3.up * ArenaBumpsMax, tgFwd * 1f + tgRgt * 0.8f + Vector3.up * 0.95f, 8.5f, 50f);
                    yield return W(0.45f);
                    Line($"  runecarver: progress at the shot {tgGreen.Progress:0.00}");
                    yield return Shot("telegraph-runecarver");
                    Line($"  render after the shot: visible {tgGreen.GetComponent<MeshRenderer>().isVisible}, progress {tgGreen.Progress:0.00}");
                    yield return W(1.6f);
                    // Passes if the telegraph was deactivated or its progress reached 0.99 or more
                    // after the extra 1.6 s.
                    tgCheck(!tgGreen.gameObject.activeSelf || tgGreen.Progress >= 0.99f, $"runecarver: gone after the blow (active {tgGreen.gameObject.activeSelf})");
                }

                if (tgGreydwarf != null)
                {
                    // A second carve, this time aimed at tgSpot itself, gives a circle centred
                    // under the top-down shot.
                    RarityMods2.TestCarve(tgGreydwarf, tgSpot);
                    TgCam(tgSpot, Vector3.up + tgFwd * 0.35f + tgRgt * 0.35f, 9f, 50f);
                    yield return W(0.8f);
                    yield return Shot("telegraph-top");
                    yield return W(1.4f);
                }

                // ---- a late client: 1 s into the wind-up -------------------
                var tgLate = GroundTelegraph.Windup(tgArena + tgRgt * 30f, 2f, 2f, DangerTheme.Fire, 1f);
                yield return null;
                tgCheck(tgLate != null && tgLate.Progress > 0.45f && tgLate.Progress < 0.6f,
                    $"late client: a telegraph received 1 s into a 2 s wind-up starts at {(tgLate != null ? tgLate.Progress : -1):0.00} (expected ~0.5)");
                // The null-conditional call skips the release when no telegraph was created.
                tgLate?.Release();

                // ---- dev: debug shader vs the plain one --------------------
                var tgDebug = GroundTelegraph.Windup(tgSpot, 3f, 30f, DangerTheme.Fire, GbClear);
                if (tgDebug != null)
                {
                    TgCam(tgSpot + Vector3.up * ArenaBumpsMax, tgFwd + tgRgt * 0.8f + Vector3.up * 1.1f, 9f, 50f);
                    yield return Shot("telegraph-debug-shader", 0.5f);
                    var tgRenderer = tgDebug.GetComponent<MeshRenderer>();
                    var tgOriginal = tgRenderer.sharedMaterial;
                    // A temporary magenta material at 60% alpha replaces the telegraph's own for
                    // one shot. Clearing the property block drops per-renderer overrides so only
                    // the plain colour shows. The original material is put back and the temporary
                    // one destroyed before the release.
                    var tgPlain = new Material(GameShaders.Find("Sprites/Default")) { color = new Color(1f, 0f, 1f, 0.6f) };
                    tgRenderer.sharedMaterial = tgPlain;
                    tgRenderer.SetPropertyBlock(null);
                    yield return Shot("telegraph-debug-plain", ArenaBumpsMax);
                    tgRenderer.sharedMaterial = tgOriginal;
                    UnityEngine.Object.Destroy(tgPlain);
                    tgDebug.Release();
                }

                // ---- blast: a fuse circle where the flask fell -------------
                Move(p, tgArena - tgFwd * 2f + Vector3.up * 0.05f);
                Vector3 tgBlast = tgArena + tgRgt * 5f + tgFwd * 3f;
                var tgFuse = TgMob(uc, "Surtling", tgBlast, -tgRgt, RarityMods.Mod.Blast);
                yield return W(0.8f);
                if (tgFuse != null)
                {
                    // The count before the kill tells a new fuse circle apart from any already
                    // alive; its radius must equal the blast reach within 0.01 m.
                    int tgBlastBefore = GroundTelegraph.Living;
                    TgKill(tgFuse, p);
                    yield return W(0.15f);
                    var tgCircle = GroundTelegraph.All.LastOrDefault(t => t != null && !t.IsZone);
                    tgCheck(GroundTelegraph.Living > tgBlastBefore && tgCircle != null && Mathf.Abs(tgCircle.Radius - RarityMods2.BlastReach) < 0.01f,
                        $"blast: a fuse circle of {(tgCircle != null ? tgCircle.Radius : 0):0.0} m (reach {RarityMods2.BlastReach:0.0}) appears where it fell");
                    TgCam(tgBlast + Vector3.up * ArenaBumpsMax, -tgFwd + -tgRgt * 0.35f + Vector3.up * 0.8f, 10f, 50f);
                    yield return W(0.55f);
                    yield return Shot("telegraph-blast");
                    yield return W(0.75f);
                    yield return Shot("telegraph-blast-impact");
                    yield return W(1f);
                }

                // ---- toxic: a pool in his place ----------------------------
                var tgBlob = TgMob(uc, "Blob", tgArena - tgRgt * 5f + tgFwd * 4f, tgRgt, RarityMods.Mod.Rotten);
                var tgReek = TgMob(uc, "Greydwarf", tgArena - tgRgt * 0.5f + tgFwd * 4.5f, -tgFwd, RarityMods.Mod.Reeking);
                yield return W(1.5f);
                // Found once, before the creature moves or dies; the later follow and shut-off
                // checks reuse this same reference.
                var tgCircleFollow = GroundTelegraph.All.FirstOrDefault(t => t != null && t.IsZone && tgReek != null && t.Follows == tgReek.transform);
                // && binds tighter than ||, so this passes when no reeking creature spawned, or
                // when a follow circle exists with the cloud reach as its radius.
                tgCheck(tgReek == null || tgCircleFollow != null && Mathf.Abs(tgCircleFollow.Radius - RarityMods2.ReekReach) < 0.01f,
                    $"reeking: a steady circle follows the creature (radius {(tgCircleFollow != null ? tgCircleFollow.Radius : 0):0.0}, cloud reach {RarityMods2.ReekReach:0.0})");
                if (tgBlob != null)
                {
                    int tgRottenBefore = GroundTelegraph.Living;
                    TgKill(tgBlob, p);
                    yield return W(0.6f);
                    // A pool is recognised as a zone circle with no transform to follow, which
                    // separates it from the reeking creature's circle.
                    var tgPool = GroundTelegraph.All.LastOrDefault(t => t != null && t.IsZone && t.Follows == null);
                    tgCheck(GroundTelegraph.Living > tgRottenBefore && tgPool != null,
                        $"rotten: a pool circle of {(tgPool != null ? tgPool.Radius : 0):0.0} m (reach {RarityMods2.PoolReach:0.0})");
                }

                // ---- reeking: a circle follows the creature ----------------
                if (tgReek != null)
                {
                    tgReek.transform.position += tgRgt * 2f;
                    // Moving the body as well as the transform keeps the physics position in step
                    // with the 2 m shift before the follow check.
                    if (tgReek.m_body != null) tgReek.m_body.position = tgReek.transform.position;
                    yield return W(0.5f);
                    // Passes when the circle's offset from the creature, measured through TgFlat,
                    // is under 0.5 m after the move.
                    tgCheck(tgCircleFollow != null && TgFlat(tgCircleFollow.transform.position - tgReek.transform.position).magnitude < 0.5f,
                        $"reeking: the circle moved with the creature ({(tgCircleFollow != null ? TgFlat(tgCircleFollow.transform.position - tgReek.transform.position).magnitude : -1f):0.00} m off)");
                }
                TgCam(tgArena + tgFwd * 4f - tgRgt * 2.5f, -tgFwd + tgRgt * ArenaBumpsMax + Vector3.up * 0.75f, 10f, 50f);
                yield return Shot("telegraph-pool-cloud", 0.6f);
                if (tgReek != null)
                {
                    TgKill(tgReek, p);
                    yield return W(0.8f);
                    // Passes when no follow circle was found, or when the circle's follow target
                    // has been cleared after the kill.
                    tgCheck(tgCircleFollow == null || tgCircleFollow.Follows == null,
                        $"reeking: the circle goes out when the creature dies (dead {tgReek == null || tgReek.IsDead()})");
                }

                // ---- themes ------------------------------------------------
                foreach (float tgHour in new[] { 0.5f })
                {
                    if (tgEnv != null) Traverse.Create(tgEnv).Field("m_debugTime").SetValue(tgHour);
                    Vector3 tgSheet = tgArena - tgFwd * 16f;
                    for (int tgI = 0; tgI < 6; tgI++)
                    {
                        Vector3 tgAt = tgSheet + tgRgt * (tgI - 2.5f) * 5.2f;
                        tgAt.y = TgGround(tgAt);
                        // Six themes in a row, centred on the sheet: (i - 2.5) * 5.2 puts them
                        // from -13 m to +13 m. Each is started further into its 6 s wind-up: i = 0
                        // gives 1.5 s (0.25), i = 5 gives 5.4 s (0.9). This is the same
                        // start-offset reading the late-client check relies on.
                        GroundTelegraph.Windup(tgAt, 2.3f, 6f, (DangerTheme)tgI, 6f * (0.25f + 0.13f * tgI));
                    }
                    TgCam(tgSheet + Vector3.up * 0.2f, -tgFwd + Vector3.up * 0.75f, 15f, 55f);
                    yield return Shot(tgHour < 0.2f ? "telegraph-themes-night" : "telegraph-themes", tgHour < 0.2f ? 2.5f : ArenaFlat);
                    // Walks a snapshot from ToArray, so the loop is unaffected if releasing
                    // changes All. Only non-zone telegraphs are released; pools and follow circles
                    // are left.
                    foreach (var tgT in GroundTelegraph.All.ToArray()) if (tgT != null && !tgT.IsZone) tgT.Release();
                }
                // Puts the clock back to noon after the themes loop, which may have changed it.
                if (tgEnv != null) Traverse.Create(tgEnv).Field("m_debugTime").SetValue(0.5f);

                // ---- slope: a circle on a hillside -------------------------
                Vector3? tgSlope = FindSlope(tgArena);
                Vector3 tgLoc = default;
                if (!tgSlope.HasValue) Line("  slope: no forest hillside found near the arena");
                else
                {
                    tgLoc = tgSlope.Value;
                    // Logs the biome at the hillside spot along with its position.
                    Line($"  slope at {tgLoc:F0} ({WorldGenerator.instance.GetBiome(tgLoc.x, tgLoc.z, LumClipMax, false)})");
                    p.TeleportTo(tgLoc + Vector3.up * 2f, Quaternion.identity, true);
                    float tgTp = 0f;
                    while (tgTp < 40f && (p.IsTeleporting() || !ZoneSystem.instance.IsZoneLoaded(tgLoc)))
                    {
                        yield return W(0.25f); tgTp += 0.25f;
                    }
                    // Waits longer here than at the meadow before reading the ground height at the
                    // new spot.
                    yield return W(6f);
                    tgLoc.y = TgGround(tgLoc);
                    Move(p, tgLoc - Vector3.forward * 5f + Vector3.up * 0.5f);
                    yield return W(1f);
                    var tgSlopeT = GroundTelegraph.Windup(tgLoc, RarityMods2.BlastReach, 6f, DangerTheme.Physical, 3.2f);
                    GroundTelegraph.Windup(tgLoc + Vector3.right * 7f, RarityMods2.CarveReach, 6f, DangerTheme.Lightning, 2f);
                    yield return null;
                    if (tgSlopeT != null)
                    {
                        float tgSlopeLift = TgLift(tgSlopeT, out _, out _, null);
                        int tgInside = 0;
                        // Counts colliders inside the blast reach that belong to a tree, a
                        // destructible or the static_solid layer. The number is only reported, not
                        // part of the pass condition.
                        foreach (var tgCol in Physics.OverlapSphere(tgLoc, RarityMods2.BlastReach))
                            if (tgCol != null && (tgCol.GetComponentInParent<TreeBase>() != null || tgCol.GetComponentInParent<Destructible>() != null || tgCol.gameObject.layer == LayerMask.NameToLayer("static_solid")))
                                tgInside++;
                        tgCheck(tgSlopeT.Triangles > 0 && tgSlopeLift < 0.25f,
                            $"slope: {tgSlopeT.Triangles} triangles, highest point {tgSlopeLift:0.00} m above the terrain, {tgInside} trees/rocks/bushes colliders inside the circle");
                    }
                    // Starts at zero, so the first comparison is against the ground at tgLoc
                    // itself; a direction is taken only if its point 6 m out is lower than the
                    // best so far.
                    Vector3 tgDown = Vector3.zero;
                    for (int tgD = 0; tgD < 8; tgD++)
                    {
                        // Eight directions 45° apart around the vertical axis.
                        Vector3 tgDir = Quaternion.Euler(0f, tgD * 45f, 0f) * Vector3.forward;
                        if (TgGround(tgLoc + tgDir * 6f) < TgGround(tgLoc + tgDown * 6f)) tgDown = tgDir;
                    }
                    // On ground that is level or highest at the centre no direction wins, so the
                    // camera looks along -forward instead.
                    if (tgDown == Vector3.zero) tgDown = -Vector3.forward;
                    TgCam(tgLoc + Vector3.right * 3f + Vector3.up * ArenaBumpsMax, tgDown + Vector3.up * 1.25f, 14f, 52f);
                    yield return W(0.5f);
                    TgSay("slope");
                    yield return Shot("telegraph-slope", 0.1f);
                    TgCam(tgLoc + Vector3.right * 3f, Vector3.up + tgDown * LumClipMax, 16f, 50f);
                    yield return Shot("telegraph-slope-top", ArenaBumpsMax);
                    foreach (var tgT in GroundTelegraph.All.ToArray()) if (tgT != null && !tgT.IsZone) tgT.Release();
                }

                // ---- snow: a mountain --------------------------------------
                Vector3? tgSnow = FindBiome(tgArena, Heightmap.Biome.Mountain, 3500f);
                if (!tgSnow.HasValue) Line("  snow: no mountain within reach");
                else
                {
                    tgLoc = tgSnow.Value;
                    // Remembering the mountain spot makes the night row below use snow instead of
                    // the meadow.
                    tgFlat = tgSnow;
                    Line("  snow at " + tgLoc.ToString("F0"));
                    p.TeleportTo(tgLoc + Vector3.up * 2f, Quaternion.identity, true);
                    float tgTp = 0f;
                    while (tgTp < 40f && (p.IsTeleporting() || !ZoneSystem.instance.IsZoneLoaded(tgLoc))) { yield return W(0.25f); tgTp += 0.25f; }
                    yield return W(6f);
                    tgLoc.y = TgGround(tgLoc);
                    Move(p, tgLoc - Vector3.forward * 4f + Vector3.up * 0.5f);
                    yield return W(1f);
                    // Moves the debug clock to 0.7 for the mountain shot.
                    if (tgEnv != null) Traverse.Create(tgEnv).Field("m_debugTime").SetValue(0.7f);
                    yield return W(3f);
                    GroundTelegraph.Windup(tgLoc, RarityMods2.CarveReach, 6f, DangerTheme.Frost, 3f);
                    GroundTelegraph.Windup(tgLoc + Vector3.right * 7.5f, RarityMods2.CarveReach, 6f, DangerTheme.Spirit, 4.2f);
                    GroundTelegraph.Windup(tgLoc - Vector3.right * 7.5f, RarityMods2.CarveReach, 6f, DangerTheme.Fire, 1.5f);
                    TgCam(tgLoc + Vector3.up * ArenaBumpsMax, -Vector3.forward + Vector3.up * 0.8f, 13f, 55f);
                    yield return W(0.5f);
                    TgSay("snow");
                    yield return Shot("telegraph-snow", 0.1f);
                    foreach (var tgT in GroundTelegraph.All.ToArray()) if (tgT != null && !tgT.IsZone) tgT.Release();
                }

                // ---- the three kinds at night ------------------------------
                Vector3 tgBase = tgFlat ?? tgArena;
                if (tgEnv != null) Traverse.Create(tgEnv).Field("m_debugTime").SetValue(LumClipMax);
                for (int tgK = 0; tgK < 3; tgK++)
                {
                    // (k - 1) * 7.5 gives -7.5, 0 and +7.5 m, three circles centred on the base
                    // point.
                    Vector3 tgAt = tgBase + Vector3.right * (tgK - 1) * 7.5f;
                    tgAt.y = TgGround(tgAt);
                    GroundTelegraph.Windup(tgAt, RarityMods2.CarveReach, 8f,
                        new[] { DangerTheme.Frost, DangerTheme.Lightning, DangerTheme.Spirit }[tgK],
                        8f * (ArenaBumpsMax + 0.25f * tgK));
                }
                TgCam(tgBase + Vector3.up * ArenaBumpsMax, -Vector3.forward + Vector3.up * 0.8f, 14f, 55f);
                yield return W(2.5f);
                TgSay("night");
                yield return Shot("telegraph-night", ArenaBumpsMax);
                foreach (var tgT in GroundTelegraph.All.ToArray()) if (tgT != null && !tgT.IsZone) tgT.Release();
            }

            // Networked objects are destroyed through ZNetScene after claiming ownership; anything
            // without a valid ZNetView is destroyed locally. Null entries, such as objects already
            // gone, are skipped.
            foreach (var tgU in uc)
                if (tgU != null)
                {
                    var tgZ = tgU.GetComponent<ZNetView>();
                    if (tgZ != null && tgZ.IsValid()) { tgZ.ClaimOwnership(); ZNetScene.instance.Destroy(tgU); }
                    else UnityEngine.Object.Destroy(tgU);
                }
            // Re-enables every renderer collected in tgHidden and empties the list, so the next
            // run starts with it empty.
            foreach (var tgR in tgHidden) if (tgR != null) tgR.enabled = true;
            tgHidden.Clear();
            if (tgCamera != null) tgCamera.enabled = true;
            if (tgCam0 != null) tgCam0.fieldOfView = tgFov0;
            if (tgHud != null) tgHud.SetActive(tgHudWas);
            if (tgEnv != null) { tgEnv.m_debugTimeOfDay = false; tgEnv.SetForceEnvironment(""); }
            if (tgDof0 != null) tgDof0.enabled = tgDof0Was;
            p.SetGodMode(tgGodWas);
            // Writes back only the effects recorded at the start. tgProfile is non-null whenever
            // tgFx0 has entries.
            foreach (var tgFx in tgFx0) tgProfile.Field(tgFx.Key).Property("enabled").SetValue(tgFx.Value);

            // Reports OK only when no tgCheck failed; errors are reported separately from ErrStop.
            Line("  telegraph1021: " + (bad == 0 ? "OK" : bad + " problem(s)"));
            Line("  errors: " + ErrStop());
        }

    }
}
