/*
 * Photographs the dungeon entrance variants of seven biomes in day, night and court views as JPG
 * files, and counts problems found in the frames and in the Ash-theme cliff materials. For each
 * biome it finds the known entrance site of that biome nearest to the starting position, teleports
 * the player beside it and picks a dry, flat spot. It then removes nearby non-player characters
 * and hides what the player would see, and spawns, shoots, inspects and destroys one gate per
 * variant. The finally block restores the environment, HUD, camera, body and messages when the
 * coroutine finishes or is disposed. After that the player returns home and god mode ends.
 * ErrStart opens the error count that ErrStop closes and reports at the very end.
 */
using System.Collections;
using System.IO;
using System.Linq;
using PassiveTree.Encounters;
using PassiveTree.Encounters.Halls;
using UnityEngine;
namespace PassiveTree
{
public static partial class SelfTest
{
    // ------------------------------------------------------------------------
    // hmapentrances
    // ------------------------------------------------------------------------
    // One picture per entrance and light (day, night, court), in Clear weather.
    // Everything the player would not see is switched off: the enemies nearby,
    // the player's body, the HUD, the game camera and the hovering messages.
    public static IEnumerator HmApEntrances(Player p)
    {
        ErrStart();
        int shots = 0, problems = 0;
        Clear(p);
        p.SetGodMode(true);
        var cam = Camera.main;
        var cam0 = GameCamera.instance;
        // The HUD, time-of-day and debug-time values are saved so the finally block can put them
        // back; tm0 falls back to 0.5 when there is no environment manager.
        bool hud0 = Hud.instance != null && Hud.instance.m_userHidden;
        var env = EnvMan.instance;
        bool te0 = env != null && env.m_debugTimeOfDay;
        float tm0 = env != null ? env.m_debugTime : 0.5f;
        var viz = ((Character)p).m_visual;
        Vector3 home = ((Component)p).transform.position;
        string dir = Path.Combine(HmLookDir, "entrances");
        HallsGate gate = null;
        // Old JPGs are deleted so the folder holds only this run's shots.
        if (Directory.Exists(dir)) foreach (string f in Directory.GetFiles(dir, "*.jpg")) File.Delete(f);

        try
        {
            if (env != null) { env.m_debugTimeOfDay = true; env.m_debugTime = 0.5f; env.SetForceEnvironment("Clear"); }
            var sites = HallsGate.KnownSites();
            var biomes = new[]
                {
                    Heightmap.Biome.BlackForest,
                    Heightmap.Biome.Swamp,
                    Heightmap.Biome.Mountain,
                    Heightmap.Biome.Plains,
                    Heightmap.Biome.Mistlands,
                    Heightmap.Biome.AshLands,
                    Heightmap.Biome.DeepNorth,
                };
            for (int bi = 0; bi < biomes.Length; bi++)
            {
                Heightmap.Biome biome = biomes[bi];
                Theme th = HallsDefs.ThemeOf(biome);
                string key = HallsDefs.ThemeKey(th);
                // Only variants 'a' and 'b' that have an entrance layout for the Watch trial are
                // kept; if only 'a' exists, one gate is built for that biome.
                var entries = new[] { 'a', 'b' }.Where(e => HallsRooms.Get(HallsRooms.Kind.Entrance, th, Trial.Watch, e) != null).ToList();
                if (entries.Count == 0) { Line("  " + key + ": no entrance of the new contract yet - skipped"); continue; }
                // Sites are ranked by horizontal distance from the starting position, not from
                // where the previous biome left the player.
                var site = sites.Where(s => (Heightmap.Biome)s.biome == biome).OrderBy(s => Utils.DistanceXZ(s.Pos, home)).FirstOrDefault();
                if (site == null) { Line("  ! " + key + ": no entrance site of this biome in the world"); problems++; continue; }
                Vector3 place = site.Pos + new Vector3(32f, 0f, 0f);
                // Up to 40 teleport attempts 0.25 s apart, about 10 s in all, then up to 120 waits
                // of 0.5 s (60 s) for the teleport to end and the zone to load.
                for (int i = 0; i < 40; i++) { if (((Character)p).TeleportTo(place + Vector3.up * 2f, Quaternion.identity, true)) break; yield return W(0.25f); }
                for (int i = 0; i < 120 && (((Character)p).IsTeleporting() || !ZoneSystem.instance.IsZoneLoaded(place)); i++) yield return W(0.5f);
                yield return W(2f);

                var rng = new System.Random(key.GetHashCode());
                Vector3? spot = null;
                float water = ZoneSystem.instance.m_waterLevel;
                // Offsets are tried in order, and the first ground found more than 0.5 above the
                // water level is used.
                foreach (Vector3 off in new[] { Vector3.zero, new Vector3(0f, 0f, 32f), new Vector3(-64f, 0f, 0f), new Vector3(0f, 0f, -32f), new Vector3(-32f, 0f, 32f) })
                {
                    Vector3? ground = Encounter.Ground(place + off, 30f, 8f, 60, rng, 1.6f, 0f, false);
                    if (ground.HasValue && ground.Value.y > water + 0.5f) { spot = ground; break; }
                }
                // The fallback takes the generator's terrain height at the site point itself, with
                // no water or flatness check.
                if (!spot.HasValue)
                {
                    Vector3 slope = place;
                    slope.y = WorldGenerator.instance.GetHeight(slope.x, slope.z);
                    spot = slope;
                    Line(string.Format("  {0}: no flat spot near the site - shot on the slope at {1}", key, slope));
                }
                // ToList takes a snapshot so that destroying characters does not change the
                // collection being looped over.
                foreach (Character c in Character.GetAllCharacters().ToList())
                {
                    if (c != null && !c.IsPlayer() && Vector3.Distance(((Component)c).transform.position, spot.Value) < 60f)
                        ZNetScene.instance.Destroy(((Component)c).gameObject);
                }
                // HUD and messages stay hidden for the whole run; the game camera and body are
                // switched back on after each biome and hidden again here.
                if (Hud.instance != null) Hud.instance.m_userHidden = true;
                if (cam0 != null) cam0.enabled = false;
                ShowMessages(false);
                if (viz != null) viz.SetActive(false);

                foreach (char v in entries)
                {
                    // For key k, variant 'a' and "night", the file name is k-a-night.jpg.
                    string Shot(string what) => Path.Combine(dir, key + "-" + v + "-" + what + ".jpg");

                    gate = HallsGate.SpawnAt(spot.Value, 0f);
                    // Variant 'b' is built with index 1 and every other variant with index 0.
                    gate.Setup(th, v == 'b' ? 1 : 0, "shot-" + key + "-" + v);
                    yield return W(1.5f);

                    var l = HallsRooms.Get(HallsRooms.Kind.Entrance, th, Trial.Watch, v);
                    Transform t = ((Component)gate).transform;
                    Vector3 At(Vector3 local) => t.TransformPoint(local);
                    // The player stands 26 units along the gate's negative local z, away from the
                    // frames.
                    HallsRun.Place(p, At(new Vector3(0f, 0.5f, -26f)));
                    yield return W(1f);

                    Vector3 gatePos = At(l.Anchor("gate", new Vector3(0f, 1.4f, 0f)));
                    float gs = l.SizeOf("gate", 0);
                    BoxCollider box = ((Component)gate).GetComponent<BoxCollider>();
                    // A null result means no free camera position was found, and the out text
                    // describing the attempt is logged on the next line.
                    Vector3? front = FreeCamera(t, box, new Vector3(-6f, 2.4f, -22f), new Vector3(0f, 3.5f, 0f), gatePos, out string o1);
                    Vector3? court = FreeCamera(t, box, new Vector3(-0.8f, 2f, -8f), new Vector3(0f, 2.3f, 0f), gatePos, out string o2);
                    Line(string.Format("  {0}-{1} camera: day/night {2}; court {3}", key, v, o1, o2));
                    Vector3 frontLook = At(new Vector3(0f, 3.5f, 0f));
                    Vector3 courtLook = At(new Vector3(0f, 2.3f, 0f));
                    string why = null;
                    // If either position is missing, none of the three frames for this variant are
                    // taken.
                    if (!front.HasValue || !court.HasValue)
                    {
                        Line(string.Format("  ! {0}-{1}: no free camera spot - frames not taken", key, v));
                        problems++;
                    }
                    else
                    {
                        // The waits after each time change let the lighting settle before
                        // capturing.
                        if (env != null) { env.m_debugTime = 0.5f; yield return W(1.5f); }
                        // One ClearView covers both the day and night shots from the front
                        // position, and Restore undoes it before the court view is cleared.
                        var vis = ClearView(t, front.Value, gatePos);
                        // The callback stores the frame check result in why, which is reset before
                        // each shot so that one frame's problem is not reported again for the
                        // next.
                        yield return HmShot(cam, front.Value, frontLook, Shot("day"), 55f, img => why = FrameProblem(img, l, gs));
                        shots++;
                        if (why != null) { Line(string.Format("  ! {0}-{1} day: {2}", key, v, why)); problems++; }
                        if (env != null) { env.m_debugTime = 0.9583333f; yield return W(2f); }
                        why = null;
                        yield return HmShot(cam, front.Value, frontLook, Shot("night"), 55f, img => why = FrameProblem(img, l, gs));
                        shots++;
                        Restore(vis);
                        if (why != null) { Line(string.Format("  ! {0}-{1} night: {2}", key, v, why)); problems++; }
                        why = null;
                        vis = ClearView(t, court.Value, gatePos);
                        yield return HmShot(cam, court.Value, courtLook, Shot("court"), 55f, img => why = FrameProblem(img, l, gs));
                        shots++;
                        Restore(vis);
                        if (why != null) { Line(string.Format("  ! {0}-{1} court: {2}", key, v, why)); problems++; }
                    }
                    // Time goes back to the day value so the next variant starts from the same
                    // light, including when no frames were taken.
                    if (env != null) env.m_debugTime = 0.5f;

                    if (th == Theme.Ash)
                    {
                        // Inactive renderers are included, so hidden cliff pieces are checked as
                        // well.
                        var pieces = ((Component)gate).GetComponentsInChildren<Renderer>(true).Where(r => r != null && r.name.Contains("cliff_ashlands8")).ToList();
                        if (pieces.Count == 0) Line(string.Format("  ash-{0}: no cliff_ashlands8 renderer in the built entrance", v));
                        // Materials are grouped by shader name, with AgNone standing for a missing
                        // shader; a group counts as broken when its shader is the error shader or
                        // missing.
                        foreach (var grp in pieces.SelectMany(r => r.sharedMaterials).Where(x => x != null).GroupBy(x => x.shader != null ? x.shader.name : AgNone))
                        {
                            var m = grp.First();
                            var col = m.HasProperty("_Color") ? m.GetColor("_Color") : Color.white;
                            bool bad = grp.Key.Contains("InternalErrorShader") || grp.Key == AgNone;
                            Line(string.Format("  ash-{0} cliff_ashlands8: shader '{1}' x{2}, material '{3}', colour {4}{5}", v, grp.Key, grp.Count(), m.name, col, bad ? " - BROKEN (pink/black)" : ""));
                            if (bad) problems++;
                        }
                    }
                    // The gate is set to null after destruction so the finally block does not
                    // destroy it a second time.
                    ZNetScene.instance.Destroy(((Component)gate).gameObject);
                    gate = null;
                    yield return W(0.5f);
                }
                if (viz != null) viz.SetActive(true);
                if (cam0 != null) cam0.enabled = true;
            }
        }
        finally
        {
            if (gate != null) ZNetScene.instance.Destroy(((Component)gate).gameObject);
            // Passing an empty name ends the forced Clear weather.
            if (env != null) { env.m_debugTimeOfDay = te0; env.m_debugTime = tm0; env.SetForceEnvironment(""); }
            if (Hud.instance != null) Hud.instance.m_userHidden = hud0;
            if (cam0 != null) cam0.enabled = true;
            if (viz != null) viz.SetActive(true);
            ShowMessages(true);
        }

        // The return trip also makes up to 40 teleport attempts, then waits up to 80 × 0.5 s, 40
        // s, for the teleport to finish before god mode is switched off.
        for (int i = 0; i < 40; i++) { if (((Character)p).TeleportTo(home + Vector3.up * 1f, Quaternion.identity, true)) break; yield return W(0.25f); }
        for (int i = 0; i < 80 && ((Character)p).IsTeleporting(); i++) yield return W(0.5f);
        p.SetGodMode(false);
        Line("  " + shots + " shots in " + dir);
        Line("  hmapentrances: " + (problems == 0 ? "OK" : problems + " problem(s)"));
        Line("  errors: " + ErrStop());
    }

}
}
