/*
 * Stages a ring of six elite Greydwarf shamans in Black Forest under forced debug time, measures
 * ModGlow values for several glow kinds at midnight and noon from a close and a far camera, and
 * saves screenshots of each view. Camera, HUD, depth-of-field and post-processing state is
 * captured and the blur effects are switched off before the search for a flat forest spot and the
 * teleport there. Every spawned object, totems included, goes into one list so the cleanup can
 * destroy it, and every captured setting is put back only after both passes finish. bad is passed
 * by ref to each check and reported at the end with the ErrStart/ErrStop summary.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using static PassiveTree.RarityMods;
using static PassiveTree.RarityMods2;
using static PassiveTree.RarityMods3;

namespace PassiveTree;

public static partial class SelfTest
{
    /// <summary>
    /// Runs as a coroutine; the captured settings are restored only when iteration reaches the end,
    /// so a runner that stops it early leaves the scene changed.
    /// </summary>
    private static IEnumerator ModsNightStep(Player p)
    {
        ErrStart();
        var bad = 0;
        var spawned = new List<GameObject>();
        var gc = GameCamera.instance;
        var cam = Camera.main;
        var env = EnvMan.instance;
        var hudRoot = Hud.instance != null ? Hud.instance.m_rootObject : null;
        var hudWas = hudRoot != null && hudRoot.activeSelf;
        // 65 is only a fallback for a missing camera; the restore also checks for a camera, so it
        // is never applied.
        var fov0 = cam != null ? cam.fieldOfView : 65f;
        p.SetGodMode(true);
        Clear(p);
        // m_dof is reached by name through Traverse, and when dof is null nothing is switched off
        // or restored.
        var dof = CameraEffects.instance != null
            ? Traverse.Create(CameraEffects.instance).Field("m_dof").GetValue<Behaviour>() : null;
        var dofWas = dof != null && dof.enabled;
        if (dof != null) dof.enabled = false;
        var prof = CameraEffects.instance != null
            ? Traverse.Create(CameraEffects.instance).Field("m_postProcessing").Field("profile") : null;
        // Only properties that exist are recorded, so the restore loop touches exactly the effects
        // that were switched off and gives each its earlier value.
        var profWas = new Dictionary<string, bool>();
        if (prof != null)
            foreach (var name in new[] { "depthOfField", "motionBlur" })
            {
                var t = prof.Field(name).Property("enabled");
                if (!t.PropertyExists()) continue;
                profWas[name] = t.GetValue<bool>();
                t.SetValue(false);
            }
        var wg = WorldGenerator.instance;
        var waterLevel = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
        Vector3? spot = null;
        var here = p.transform.position;
        // Probes rings every 40 m from 200 m out to 3960 m, 40 points per ring (9 degrees apart),
        // and stops at the first accepted point; the first probe lies 200 m along +x from the
        // player.
        for (var dist = 200f; dist < 4000f && spot == null; dist += 40f)
        for (var i = 0; i < 40 && spot == null; i++)
        {
            var a = i * Mathf.PI * 2f / 40;
            var x = here.x + Mathf.Cos(a) * dist;
            var z = here.z + Mathf.Sin(a) * dist;
            var sp = new Vector3(x, 0f, z);
            sp.y = wg.GetHeight(x, z);
            // Points below or less than 4 m above the water level, outside Black Forest, or not in
            // forest are skipped.
            if (sp.y < waterLevel + 4f || wg.GetBiome(x, z) != Heightmap.Biome.BlackForest ||
                !WorldGenerator.InForest(sp))
                continue;
            // Roughness is the largest height difference to eight points 14 m away at 45-degree
            // steps, so a spot is accepted only if all of them lie within 4 m of it.
            var roughness = 0f;
            for (var k = 0; k < 8; k++)
            {
                var an = k * Mathf.PI / 4f;
                roughness = Mathf.Max(roughness,
                    Mathf.Abs(wg.GetHeight(x + Mathf.Cos(an) * 14f, z + Mathf.Sin(an) * 14f) - sp.y));
            }

            if (roughness < 4f) spot = sp;
        }

        if (spot != null)
        {
            p.TeleportTo(spot.Value + Vector3.up * 1.5f, Quaternion.identity, true);
            // Counts up to 60 s in 0.25 s steps until the teleport ends and the zone is loaded,
            // then waits 5 s more.
            for (var t = 0f; t < 60f && (p.IsTeleporting() || !ZoneSystem.instance.IsZoneLoaded(spot.Value)); t += 0.25f)
                yield return W(0.25f);
            yield return W(5f);
            Line("  forest spot " + spot.Value.ToString("F0") + " (" + wg.GetBiome(spot.Value) + ", forest factor " +
                 WorldGenerator.GetForestFactor(spot.Value).ToString("0.00") + ")");
        }
        else
        {
            Line("  ! no Black Forest found nearby - the scene stays where the character stands");
        }

        wg = null;
        if (env != null)
        {
            // Debug time and the forced mist hold the light fixed while the pack spawns; the
            // passes below change only m_debugTime.
            env.m_debugTimeOfDay = true;
            Traverse.Create(env).Field("m_debugTime").SetValue(0.5f);
            env.SetForceEnvironment("DeepForest Mist");
        }

        var ground = p.transform.position;
        ground.y = TgGround(ground);
        var fwd = Vector3.forward;
        var right = Vector3.right;
        Move(p, ground + Vector3.up * ArenaBumpsMax);
        // The pack centre is 11 m along world +z; the six mobs stand on a 1.5 m circle around it,
        // 60 degrees apart, each facing -fwd.
        var pack = ground + fwd * 11f;
        pack.y = TgGround(pack);
        // Entries 1 and 2 both carry Totemic, which the totem wait below relies on by checking
        // mobs[1] and mobs[2].
        var kinds = new[]
        {
            Mod.Deathward, Mod.Totemic, Mod.Totemic | Mod.Deathward,
            Mod.Reeking, Mod.Warcaller | Mod.Bloodcaller, Mod.Magmatic
        };
        var mobs = new List<Character>();
        for (var i = 0; i < kinds.Length; i++)
        {
            var a = i * Mathf.PI * 2f / kinds.Length;
            var sp = pack + (right * Mathf.Cos(a) + fwd * Mathf.Sin(a)) * 1.5f;
            sp.y = TgGround(sp);
            var c = TgMob(spawned, "Greydwarf_Shaman", sp, -fwd, kinds[i]);
            if (c == null) continue;
            EnemyDifficulty.SetScaledMaxHealth(c, 100000f);
            c.SetHealth(100000f);
            mobs.Add(c);
        }

        Jff(mobs.Count == kinds.Length, "the pack stands: " + mobs.Count, ref bad);
        // God mode, set earlier, keeps the player alive while every MonsterAI targets it.
        foreach (var c in mobs)
            if (c.GetBaseAI() is MonsterAI ai)
                ai.m_targetCreature = p;
        yield return W(1f);
        // Waits at most 40 half-second steps, ending once both Totemic mobs report at least one
        // totem.
        for (var t = 0; t < 40 && (mobs.Count < 3 || TotemsOf(mobs[1]) == 0 || TotemsOf(mobs[2]) == 0); t++)
            yield return W(0.5f);
        // Totems are added to spawned so the cleanup destroys them with the mobs.
        foreach (var tm in Totem.All)
            if (tm != null)
                spawned.Add(tm.gameObject);
        yield return W(0.5f);
        Line("  totems up: " + Totem.All.Count + ", Greydwarf_Shaman radius " +
             (mobs.Count > 0 ? mobs[0].GetRadius().ToString("0.0") : "?"));

        // Free the camera and put the HUD away, so no window covers the picture.
        if (gc != null) gc.enabled = false;
        if (hudRoot != null) hudRoot.SetActive(false);
        if (cam == null)
        {
            Line("  ! no camera");
        }
        else
        {
            var times = new[] { "midnight", "noon" };
            // Pass 0 sets LumClipMax as debug time and pass 1 sets 0.5; times and lum are read by
            // the same index, and the checks are keyed on pass, so both arrays must stay in this
            // order.
            var lum = new[] { LumClipMax, 0.5f };
            for (var pass = 0; pass < 2; pass++)
            {
                if (env != null) Traverse.Create(env).Field("m_debugTime").SetValue(lum[pass]);
                // Ground markers that follow nothing are released before each pass.
                foreach (var g in GroundTelegraph.All.ToArray())
                    if (g != null && g.Follows == null) g.Release();
                Jfg(ref bad);
                yield return W(3.5f);
                foreach (var shot in new[] { ("close", 8.5f), ("far", 42f) })
                {
                    // Item2 goes to TgCam as its third argument and also picks the upward tilt:
                    // 0.28 for the 42 shot, 0.34 for the 8.5 shot.
                    TgCam(pack + Vector3.up * 1.1f, -fwd * 1f + Vector3.up * (shot.Item2 > 20f ? 0.28f : 0.34f),
                        shot.Item2);
                    yield return W(0.4f);
                    var f = pack + Vector3.up * 1.1f;
                    var eff = ModGlow.Of(f, GlowKind.Effect, ArenaFlat);
                    var area = ModGlow.Of(f, GlowKind.Area, 3f);
                    var warn = ModGlow.Of(f, GlowKind.Warn, 3f);
                    var beacon = ModGlow.Of(f, GlowKind.Beacon, 0.5f);
                    // alone is sampled 3 m ahead of and 2 m right of the camera, away from the
                    // pack.
                    var alone = ModGlow.Of(cam.transform.position + cam.transform.forward * 3f + cam.transform.right * 2f,
                        GlowKind.Effect, 0.5f);
                    Line($"  {times[pass]} {shot.Item1}: darkness {ModGlow.Darkness:0.00}, " +
                         $"sun {(env != null && env.m_dirLight != null ? env.m_dirLight.intensity : 0f):0.00}, " +
                         $"ambient {RenderSettings.ambientLight.r:0.00}; " +
                         $"effect {eff:0.00}, area {area:0.00}, warn {warn:0.00}, beacon {beacon:0.00}, " +
                         $"alone near camera {alone:0.00}");
                    // Midnight checks run on both shots, noon checks only on the close one; the
                    // area floor subtracts 0.001 to allow for rounding.
                    if (pass == 0)
                    {
                        Jff(ModGlow.Darkness > LumShare, "midnight is dark for the rule: " + ModGlow.Darkness.ToString("0.00"),
                            ref bad);
                        Jff(eff <= ArenaBumpsMax, "an ordinary effect dims at midnight: " + eff.ToString("0.00"),
                            ref bad);
                        Jff(warn >= 0.549f, "a warning stays readable at midnight (floor): " + warn.ToString("0.00"),
                            ref bad);
                        Jff(area >= 0.35f - 0.001f, "a harmful area stays visible at midnight (floor): " + area.ToString("0.00"),
                            ref bad);
                    }
                    else if (shot.Item1 == "close")
                    {
                        Jff(ModGlow.Darkness < 0.05f, "noon is day for the rule: " + ModGlow.Darkness.ToString("0.00"),
                            ref bad);
                        Jff(alone >= 0.995f, "by day, close, alone: untouched (1.00), got " + alone.ToString("0.00"),
                            ref bad);
                    }

                    yield return Shot("mods-" + times[pass] + "-" + shot.Item1, ArenaBumpsMax);
                }

                // first only gates the burst: Explode runs 5 m right of the pack when at least one
                // mob spawned.
                var first = mobs.FirstOrDefault();
                if (first != null)
                    Visual.Explode(pack + right * 5f, 4f, Element.Fire);
                TgCam(pack + Vector3.up * 1.1f, -fwd * 1f + Vector3.up * 0.34f, 8.5f);
                yield return Shot("mods-" + times[pass] + "-burst", 0.25f);
                yield return W(ArenaFlat);
            }
        }

        // Objects with a valid ZNetView are claimed before ZNetScene destroys them; the rest are
        // destroyed locally.
        foreach (var go in spawned)
            if (go != null)
            {
                var zv = go.GetComponent<ZNetView>();
                if (zv != null && zv.IsValid())
                {
                    zv.ClaimOwnership();
                    ZNetScene.instance.Destroy(go);
                }
                else
                {
                    Object.Destroy(go);
                }
            }

        // Renderers hidden for the scene are shown again.
        foreach (var r in tgHidden)
            if (r != null) r.enabled = true;
        // Cleared so a later step starts with no hidden renderers.
        tgHidden.Clear();
        if (gc != null) gc.enabled = true;
        if (cam != null) cam.fieldOfView = fov0;
        if (hudRoot != null) hudRoot.SetActive(hudWas);
        if (env != null)
        {
            env.m_debugTimeOfDay = false;
            env.SetForceEnvironment("");
        }

        if (dof != null) dof.enabled = dofWas;
        // prof is never null here when profWas has entries, since entries are added only inside
        // the prof check.
        foreach (var kv in profWas)
            prof.Field(kv.Key).Property("enabled").SetValue(kv.Value);
        Line("  modsnight: " + (bad == 0 ? "OK" : bad + " problem(s)"));
        Line("  errors: " + ErrStop());
    }
}
