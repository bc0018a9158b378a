/*
 * Sets up self-test scenes and checks them. Searches over the world generator's biome and height
 * find a flat meadow, a slope or a flat patch of a biome. The camera, props and rooted rare
 * creatures are then placed there, and ground telegraph meshes are measured against the terrain.
 * Static fields shared across the class's parts carry state between these helpers and the
 * Harmony-shaped hooks: tgHidden, lastMessage, tcOn, tcPointer and dwFilming. The dowsing demo
 * opens the large map, pins the map paper and glides it toward the treasure while DwFilm captures
 * frames and DwTap records sound. It then checks that the treasure is found and marked, and takes
 * its keys and items back out.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Jotunn.Managers;
using PassiveTree.Encounters;
using UnityEngine;

namespace PassiveTree;

public static partial class SelfTest
{
    /// One line on every living ground telegraph: where it is, how many triangles it holds, how
    /// far along it is and how far from the camera, then what the fog and environment are doing,
    /// so a shot that comes out dark explains itself.
    static void TgSay(string where)
    {
        var cam = Camera.main;
        // With no main camera the distance prints as -1, and with no EnvMan the environment prints
        // as "-", so the line is always written.
        Line($"  [{where}] living {GroundTelegraph.Living}: " +
            string.Join("; ", GroundTelegraph.All.Select(t =>
            $"{t.transform.position.ToString("F1")} tris {t.Triangles} p {t.Progress:0.00} cam {(cam != null ? Vector3.Distance(cam.transform.position, t.transform.position) : -1f):0.0} m")) +
            $"; fog {RenderSettings.fogDensity:0.0000} {RenderSettings.fog}, exposure env {(EnvMan.instance != null ? EnvMan.instance.GetCurrentEnvironment()?.m_name : "-")}");
    }

    /// Ground height at a point, whether or not it is generated yet.
    static float TgGround(Vector3 at) =>
        ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(at, out float g) ? g : at.y;

    /// The vector with its height dropped.
    static Vector3 TgFlat(this Vector3 v) { v.y = 0f; return v; }

    /// Put the camera at the given distance from the spot, turned round until the line of sight
    /// is clear, and hide the trees and destructibles around it that are in the way of the shot.
    static void TgCam(Vector3 focus, Vector3 from, float dist, float fov)
    {
        var cam = Camera.main;
        if (cam == null) return;
        cam.fieldOfView = fov;
        // These are the layers that count as blocking the view; trigger colliders are ignored by
        // the cast below.
        int blockers = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "character", "character_net");
        Vector3 best = from.normalized;
        // Up to 16 headings fan out from the requested one and alternate sides. k=0 gives 0°, k=1
        // gives -22.5°, k=2 gives +22.5°, k=3 gives -45°, and k=15 gives -180°. Each is rotated
        // from the original direction, because best changes only on the break.
        for (int k = 0; k < 16; k++)
        {
            Vector3 d = Quaternion.AngleAxis((k % 2 == 0 ? 1 : -1) * ((k + 1) / 2) * 22.5f, Vector3.up) * best;
            // The cast starts 1.2 m out from the focus so whatever stands on the spot itself does
            // not block, and it ends at the camera distance. The first clear heading wins; if none
            // is clear, the requested direction is kept.
            if (!Physics.SphereCast(focus + d * 1.2f, 0.4f, d, out _, dist - 1.2f, blockers, QueryTriggerInteraction.Ignore)) { best = d; break; }
        }
        cam.transform.position = focus + best * dist;
        cam.transform.LookAt(focus);
        // Two spheres are searched: 12 m around the camera and 9 m around the middle of the sight
        // line. A collider found by both is handled once in effect, because already-disabled
        // renderers are skipped.
        var near = new List<Collider>(Physics.OverlapSphere(cam.transform.position, 12f));
        near.AddRange(Physics.OverlapSphere(Vector3.Lerp(cam.transform.position, focus, 0.5f), 9f));
        foreach (var c in near)
        {
            if (c == null) continue;
            // The casts to Component let ?? chain three different types; the first of TreeBase,
            // Destructible or TreeLog found up the parent chain is used.
            var wood = (Component)c.GetComponentInParent<TreeBase>() ?? c.GetComponentInParent<Destructible>() ??
                (Component)c.GetComponentInParent<TreeLog>();
            // Anything under a Character is skipped, so creatures in the shot are never hidden.
            if (wood == null || wood.GetComponentInParent<Character>() != null) continue;
            // Anything standing on the spot itself stays put.
            if ((wood.transform.position - focus).TgFlat().magnitude < 5f) continue;
            // Hidden rather than moved, and the renderers kept in tgHidden so they can be put back.
            foreach (var r in wood.GetComponentsInChildren<Renderer>())
                if (r != null && r.enabled) { r.enabled = false; tgHidden.Add(r); }
        }
    }

    /// A wide, flat circle of meadow on dry ground, searched outward from `near` on what the
    /// world generator says.
    static Vector3? TgFlatMeadow(Vector3 near)
    {
        var wg = WorldGenerator.instance;
        if (wg == null) return null;
        float water = ZoneSystem.instance.m_waterLevel;
        // Rings run from 30 m to 2500 m in 25 m steps, with 24 bearings 15° apart, nearest ring
        // first, so the closest suitable spot is returned.
        for (float rad = 30f; rad < 2500f; rad += 25f)
            for (int k = 0; k < 24; k++)
            {
                float a = k * Mathf.PI / 12f;
                float x = near.x + Mathf.Cos(a) * rad, z = near.z + Mathf.Sin(a) * rad;
                if (wg.GetBiome(x, z) != Heightmap.Biome.Meadows) continue;
                float h = wg.GetHeight(x, z);
                if (h < water + 2.5f) continue;
                bool flat = true;
                // Two rings of 12 points at 7 m and 14 m must each lie within 1.5 m of the centre
                // height and more than 2 m above water. With water at 30 and a centre at 40, a
                // point at 41.4 passes and one at 41.6 fails.
                for (float d = 7f; d <= 14f && flat; d += 7f)
                    for (int i = 0; i < 12 && flat; i++)
                    {
                        float ah = i * Mathf.PI / 6f;
                        float o = wg.GetHeight(x + Mathf.Cos(ah) * d, z + Mathf.Sin(ah) * d);
                        if (Mathf.Abs(o - h) > 1.5f || o < water + 2f) flat = false;
                    }
                // The height is the generator's value, so it holds even where the terrain is not
                // built yet.
                if (flat) return new Vector3(x, h, z);
            }
        // Null is returned when nothing fits, and also at once when there is no world generator.
        return null;
    }

    /// A prop from the game's own prefabs, the first of `names` that exists, set on the ground at
    /// `at` with a random heading.
    static GameObject TgProp(List<GameObject> made, Vector3 at, params string[] names)
    {
        foreach (var nm in names)
        {
            // Only the first name that resolves to a prefab is spawned; the later names are
            // fallbacks.
            var pr = ZNetScene.instance.GetPrefab(nm);
            if (pr == null) continue;
            at.y = TgGround(at);
            var obj = Object.Instantiate(pr, at, Quaternion.Euler(0f, Random.Range(0f, 360f), 0f));
            // The object goes into the caller's made list, which collects everything this scene
            // creates.
            made.Add(obj);
            return obj;
        }
        // When no name resolves, the miss is logged and null returned, so callers must allow for a
        // missing prop.
        Line("  ! no prop among " + string.Join(", ", names));
        return null;
    }

    /// A rare creature at level 2 with the given mods, its AI switched off and rooted to the spot.
    static Character TgMob(List<GameObject> made, string prefab, Vector3 at, Vector3 face, RarityMods.Mod mods)
    {
        var c = RcSpawn(prefab, at, face);
        // A failed spawn returns null before anything is recorded or changed.
        if (c == null) return null;
        made.Add(c.gameObject);
        c.SetLevel(2);
        CreatureRarity.Set(c, ItemRarity.Rare);
        RarityMods.Set(c, mods);
        var ai = c.GetComponent<BaseAI>();
        if (ai != null) ai.enabled = false;
        // Walk, run and base speeds are all zeroed as well as the AI switched off, which together
        // keep it in place.
        c.m_speed = c.m_runSpeed = c.m_walkSpeed = 0f;
        return c;
    }

    /// <summary>
    /// Kills a creature with a single hit credited to `by`, aimed downward at its centre. The
    /// damage is ten times its maximum health plus 1000, so a 200-health creature takes 3000. A
    /// null creature is ignored.
    /// </summary>
    static void TgKill(Character c, Player by)
    {
        if (c == null) return;
        var h = new HitData { m_point = c.GetCenterPoint(), m_dir = Vector3.down };
        h.m_damage.m_damage = c.GetMaxHealth() * 10f + 1000f;
        h.SetAttacker(by);
        c.Damage(h);
    }

    /// How far a telegraph's mesh stands up off the ground: the highest rise of any vertex inside
    /// its radius, with the number of those vertices, and the highest rise within 0.8 m of `rock`.
    static float TgLift(GroundTelegraph t, out int verts, out float atRock, Vector3? rock)
    {
        verts = 0; atRock = 0f; float worst = 0f;
        // With no mesh the result is 99 and verts stays 0.
        var mesh = t.Mesh; if (mesh == null) return 99f;
        var vs = mesh.vertices;
        // The triangle indices go into a set, so a vertex shared by several triangles is counted
        // once.
        foreach (int idx in new HashSet<int>(mesh.triangles))
        {
            var w = t.transform.TransformPoint(vs[idx]);
            if ((w - t.transform.position).TgFlat().magnitude > t.Radius) continue;
            // The rise is measured above the ground at that vertex. Since worst starts at 0,
            // vertices at or below the ground never raise it.
            float g = w.y - TgGround(w);
            verts++;
            if (g > worst) worst = g;
            if (rock != null && (w - rock.Value).TgFlat().magnitude < 0.8f)
                atRock = Mathf.Max(atRock, g);
        }
        return worst;
    }

    /// A flank somewhere that an avalanche can actually go: a meadow slope well above the water,
    /// steep enough to fall away but not a cliff edge.
    static Vector3? FindSlope(Vector3 near)
    {
        var wg = WorldGenerator.instance;
        if (wg == null) return null;
        float water = ZoneSystem.instance.m_waterLevel;
        // Rings run from 40 m to 1200 m in 20 m steps, with 24 bearings, nearest first.
        for (float rad = 40f; rad < 1200f; rad += 20f)
            for (int i = 0; i < 24; i++)
            {
                float a = i * Mathf.PI / 12f;
                float x = near.x + Mathf.Cos(a) * rad, z = near.z + Mathf.Sin(a) * rad;
                var b = wg.GetBiome(x, z);
                if (b != Heightmap.Biome.BlackForest && b != Heightmap.Biome.Meadows) continue;
                float h = wg.GetHeight(x, z);
                // The centre must stand between 3 m and 45 m above the water level.
                if (h < water + 3f || h > water + 45f) continue;
                float lo = h, hi = h;
                // Eight points at 6 m around the centre give the lowest and highest ground; the
                // centre's own height is included.
                for (int j = 0; j < 8; j++)
                {
                    float ja = j * Mathf.PI / 4f;
                    float o = wg.GetHeight(x + Mathf.Cos(ja) * 6f, z + Mathf.Sin(ja) * 6f);
                    lo = Mathf.Min(lo, o); hi = Mathf.Max(hi, o);
                }
                // The spread must be over 2.5 m and under 7 m, and the lowest point more than 1 m
                // above water. With water at 30 and neighbours between 37 and 42, the spread of 5
                // passes.
                if (hi - lo > 2.5f && hi - lo < 7f && lo > water + 1f &&
                    b == Heightmap.Biome.Meadows) return new Vector3(x, h, z);
            }
        return null;
    }

    /// A patch of the biome around `near` that is itself flat enough for it to look like the
    /// biome rather than a cliff edge.
    static Vector3? FindBiome(Vector3 near, Heightmap.Biome biome, float reach)
    {
        var wg = WorldGenerator.instance;
        if (wg == null) return null;
        // Rings start at 100 m and grow by 50 m up to reach, with 32 bearings 11.25° apart; a
        // reach of 100 or less returns null at once.
        for (float rad = 100f; rad < reach; rad += 50f)
            for (int i = 0; i < 32; i++)
            {
                float a = i * Mathf.PI / 16f;
                float x = near.x + Mathf.Cos(a) * rad, z = near.z + Mathf.Sin(a) * rad;
                if (wg.GetBiome(x, z) != biome) continue;
                float h = wg.GetHeight(x, z), lo = h, hi = h;
                for (int j = 0; j < 8; j++)
                {
                    float ja = j * Mathf.PI / 4f;
                    float o = wg.GetHeight(x + Mathf.Cos(ja) * 8f, z + Mathf.Sin(ja) * 8f);
                    lo = Mathf.Min(lo, o); hi = Mathf.Max(hi, o);
                }
                // Flat enough means the eight points at 8 m, together with the centre, span less
                // than 3 m.
                if (hi - lo < 3f) return new Vector3(x, h, z);
            }
        return null;
    }

    /// Keeps the last message the game shows in the middle of the screen.
    static void CatchMessage(MessageHud.MessageType type, string msg)
    {
        // Other message types leave lastMessage as it was.
        if (type == MessageHud.MessageType.Center) lastMessage = msg;
    }

    /// What a swing or a throw costs now, as the game's own maths prices it, and what kind of
    /// attack it is. Read from inside the attack itself, the frame the game asks, so the
    /// stat-half-cost buff and the charged throw are their numbers and not the base.
    static IEnumerator MeasureAttackCost(Player p, bool secondary, CostBox box)
    {
        // These values remain -1 and empty when the attack does not start, which tells the caller
        // nothing was measured.
        box.Value = -1f; box.Kind = "";
        // Stamina is topped up first so the attack's start does not hang on the player's current
        // stamina.
        p.AddStamina(999f);
        bool started = p.StartAttack(null, secondary);
        var a = p.m_currentAttack;
        if (started && a != null)
        {
            // The cost is read through reflection on the live attack object, while its buffs and
            // charge are in force.
            box.Value = (float)AccessTools.Method(typeof(Attack), "GetAttackStamina").Invoke(a, null);
            box.Kind = a.m_attackType.ToString();
        }
        yield return W(2.2f);                      // past the swing or the throw, either way it ends
        // Any attack still running is stopped and cleared, so the next measurement begins from
        // rest.
        if (p.m_currentAttack != null) { p.m_currentAttack.Stop(); p.m_currentAttack = null; }
        yield return W(0.2f);
    }

    /// Where the window's middle has to sit, in the map panel's own units, for the cross on its
    /// sheet to lie on the given spot in the world.
    static Vector2 DwCentreFor(PinnedMap w, TreasureMaps.Record rec, Vector3 world)
    {
        var root = TreasureMapPins.Root;
        // The map point is taken into the root panel's space, then the cross's offset from the
        // window's middle is subtracted. That offset is CrossPixel divided by 384, less 0.5 on
        // each axis, times the window width. A cross at (288,192) in a 400-wide window gives
        // (100,0), so the middle sits 100 units left of the spot.
        return (Vector2)root.InverseTransformPoint(TreasureMapDowse.PointOf(Minimap.instance, world)) -
            (TreasureMapPaper.CrossPixel(rec) / 384f - new Vector2(0.5f, 0.5f)) * w.Rt.sizeDelta.x;
    }

    /// Size the window so the treasure's ground on the sheet matches the map's scale, times `ratio`.
    static void DwSize(PinnedMap w, TreasureMaps.Record rec, float ratio)
    {
        var root = TreasureMapPins.Root;
        float mpu = TreasureMapDowse.MetresPerUnit(Minimap.instance, root);
        // The treasure's ground in panel units, rec.Size / mpu, is scaled by ratio and divided by
        // the panel height. With 120 m, 2 metres per unit, ratio 1 and a 600-high panel, SetSize
        // gets 0.1.
        w.SetSize(rec.Size / mpu * ratio / root.rect.height);
    }

    /// Leftovers from runs that died before the last one could take them back out: their WorldKeys
    /// and inventory, so a site the filming unfound does not read as found forever, and one map
    /// left in a pocket does not read as twenty.
    static void DwSweep(Player p)
    {
        // Records whose ids start "dw" or "dd", compared ordinally, belong to these runs; the demo
        // makes its ids with "dd".
        var ours = TreasureMaps.All().Where(r => r.Id.StartsWith("dw", System.StringComparison.Ordinal) || r.Id.StartsWith("dd", System.StringComparison.Ordinal)).Select(r => r.Id).ToList();
        if (ours.Count == 0) return;
        foreach (var id in ours)
        {
            // Both the view key and the found key go, so a later run starts with the site neither
            // viewed nor found.
            WorldKeys.Remove("pov_tmapview_" + id);
            WorldKeys.Remove("pov_tmapfound_" + id);
        }
        Finish(p, ours);
        Line("  (left by an earlier run and taken out: " + string.Join(", ", ours) + ")");
    }

    /// Move the window on the map panel so its cross lies over the given ground on the world map.
    static void DwPlace(PinnedMap w, TreasureMaps.Record rec, Vector3 world)
    {
        w.MoveTo(DwCentreFor(w, rec, world), true);
    }

    /// Set by the dowsing demo while DwFilm captures, cleared to stop it.
    static bool dwFilming;

    /// Films the screen while dwFilming holds: every 30 ms a frame is captured at the end of the
    /// frame, scaled to 1120 pixels wide, and its JPEG written to `dir` on a worker thread.
    static IEnumerator DwFilm(string dir)
    {
        System.IO.Directory.CreateDirectory(dir);
        var eof = new WaitForEndOfFrame();
        while (dwFilming)
        {
            // The wait uses real time, so a slowed or paused game still films. The capture and
            // encoding come on top of it, so frames land somewhat more than 30 ms apart.
            yield return new WaitForSecondsRealtime(0.030f);
            yield return eof;
            Texture2D full = null, small = null; RenderTexture rt = null;
            try
            {
                full = ScreenCapture.CaptureScreenshotAsTexture();
                // The height keeps the screen's aspect, rounded to an even number of at least 2:
                // 1920×1080 gives 630, and a result of 631 would become 630.
                int w = 1120, h = Mathf.Max(2, Mathf.RoundToInt(full.height * w / (float)full.width) / 2 * 2);
                rt = RenderTexture.GetTemporary(w, h, 0);
                Graphics.Blit(full, rt);
                // The active render texture is swapped to rt so ReadPixels reads the scaled frame,
                // then put back.
                var old = RenderTexture.active; RenderTexture.active = rt;
                small = new Texture2D(w, h, TextureFormat.RGB24, false);
                small.ReadPixels(new Rect(0, 0, w, h), 0, 0);
                small.Apply(false);
                RenderTexture.active = old;
                var bytes = small.EncodeToJPG(86);
                // The name comes from the millisecond clock, so the frames sort in the order they
                // were taken.
                var file = System.IO.Path.Combine(dir, "f" + System.DateTimeOffset.Now.ToUnixTimeMilliseconds() + ".jpg");
                // Encoding stays on the main thread; only the file write goes to the thread pool,
                // and its failures are swallowed.
                System.Threading.ThreadPool.QueueUserWorkItem(_ => { try { System.IO.File.WriteAllBytes(file, bytes); } catch { } });
            }
            catch (System.Exception e) { Debug.LogWarning("[film] " + e.Message); }
            finally
            {
                // Both textures and the temporary render texture are freed every frame, even after
                // a failure, so a long film does not pile them up.
                if (rt != null) RenderTexture.ReleaseTemporary(rt);
                if (full != null) Object.Destroy(full);
                if (small != null) Object.Destroy(small);
            }
        }
    }

    /// Move the window's centre once a frame, eased in and out, so the capture reads as a slope
    /// down rather than a line of jumps.
    static IEnumerator DwGlide(PinnedMap w, TreasureMaps.Record rec, Vector3 from, Vector3 to, float seconds)
    {
        float t = 0f;
        while (t < seconds && w != null)
        {
            // Smoothstep: k=0.25 becomes 0.156, k=0.5 stays 0.5, and k=0.75 becomes 0.844, so the
            // motion starts and ends slowly.
            float k = t / seconds; k = k * k * (3f - 2f * k);
            DwPlace(w, rec, Vector3.Lerp(from, to, k));
            yield return null;
            // Unscaled time keeps the glide at its length whatever the game's time scale is.
            t += Time.unscaledDeltaTime;
        }
        // The loop ends before t reaches the full time, so the window is put exactly on the end
        // point; it stops early if the window is gone.
        if (w != null) DwPlace(w, rec, to);
    }

    /// A filmed demo of dowsing with a treasure map: the paper is walked in from far outside the
    /// range to the treasure, sized to the land on the way, until the treasure is found and marked.
    static IEnumerator TmapDowseDemoStep(Player p)
    {
        // acBad is zeroed so the summary at the end counts only this run's problems.
        ErrStart(); acBad = 0;
        Clear(p);
        p.SetGodMode(true);
        yield return ToArena(p);
        // The items are copied to an array first, so removing maps does not disturb the loop over
        // the inventory.
        foreach (var it in p.GetInventory().GetAllItems().ToArray())
            if (TreasureMaps.IsMap(it)) p.GetInventory().RemoveItem(it);
        p.m_customData.Remove("pt.tmap.open");
        DwSweep(p);
        yield return W(0.5f);

        TreasureMapDowseFx.ShakeAlways = true;
        // The shake's peak is reset here and read after the walk.
        TreasureMapDowseFx.ShakePeak = 0f;
        // A fresh hex id each run, taken from the tick count as unsigned so it has no minus sign.
        // It starts with "dd" so a later DwSweep recognises it.
        string id = "dd" + ((uint)System.Environment.TickCount).ToString("x");
        Vector3 at = p.transform.position, fw = Fw(p), side = Vector3.Cross(fw, Vector3.up);
        // The treasure lies 40 m ahead of the player. The fixed seed makes whatever the record
        // draws from it the same on every run.
        var rec = TreasureMaps.ServerMakeAt(id + "a", at + fw * 40f, new System.Random(21), null);
        var made = new List<string> { rec.Id };
        p.GetInventory().AddItem(TreasureMaps.ItemFor(rec));

        var map = Minimap.instance;
        // Without a minimap the created record is still taken back out before stopping.
        if (map == null) { Finish(p, made); TreasureMapDowseFx.ShakeAlways = false; Line("  errors: " + ErrStop()); yield break; }
        float range = TreasureMapDowse.Range, slack = TreasureMapDowse.ScaleSlack;
        map.SetMapMode(Minimap.MapMode.Large);
        // The large map zoomed in close.
        AccessTools.Field(typeof(Minimap), "m_largeZoom")?.SetValue(map, 0.06f);
        yield return W(1.2f);
        TreasureMapPins.Toggle(rec.Id);
        yield return W(0.8f);
        var w = TreasureMapPins.WindowOf(rec.Id);
        // A missing window counts as a failure, and the map is returned to small before stopping.
        if (w == null) { Ac(false, "the paper lies over the world map"); map.SetMapMode(Minimap.MapMode.Small); Finish(p, made); TreasureMapDowseFx.ShakeAlways = false; Line("  errors: " + ErrStop()); yield break; }
        w.SetAlpha(0.75f);

        // The paper starts oversized and well outside the range.
        Vector3 dir = (fw + side * 0.4f).normalized;
        // The paper starts larger than the land's scale; with a slack of 0.25 the ratio is 1.6.
        DwSize(w, rec, 1f + slack * 2.4f);
        // The start lies 120 m beyond the range along a heading tilted slightly sideways from
        // forward, so the approach is not straight on.
        DwPlace(w, rec, rec.Pos + dir * (range + 120f));

        // A tap on the listener records the game's sound alongside the film.
        var listener = Object.FindObjectOfType<AudioListener>();
        DwTap tap = null;
        if (listener != null) { tap = listener.gameObject.AddComponent<DwTap>(); tap.On = true; }

        // dwFilming must be set before DwFilm starts, because its loop tests it first and would
        // end at once.
        dwFilming = true;
        Host.StartCoroutine(DwFilm(ntBase + "-demo"));
        yield return W(1.5f);
        // Far out: the paper alone is readable and the ring is nothing.
        yield return DwGlide(w, rec, rec.Pos + dir * (range + 120f), rec.Pos + dir * (range * 0.5f), 3f);
        yield return W(2.2f);
        yield return DwGlide(w, rec, rec.Pos + dir * (range * 0.5f), rec.Pos + dir * 3f, 2.5f);
        yield return W(3.2f);
        Line($"  wrong size x{w.Seek.Scale:0.00} on the place: step {w.Seek.Band}, {w.Seek.Pings} pings, ring {w.Seek.Charge:0.00}");

        // Back off the place and shrink the paper toward the land's scale.
        yield return DwGlide(w, rec, rec.Pos + dir * 3f, rec.Pos + dir * (range * 0.55f), 2f);
        // Up to nine wheel steps are taken while the scale stays above 1.06. The window is
        // re-placed after each one, because its width enters DwCentreFor, and resizing moves the
        // cross off the ground.
        for (int i = 0; i < 9 && w.Seek.Scale > 1.06f; i++)
        {
            // Each step is -1, or -1/3.8 when running on macOS.
            w.Wheel(-1f / (Application.platform == RuntimePlatform.OSXPlayer ? 3.8f : 1f));
            DwPlace(w, rec, rec.Pos + dir * (range * 0.55f));
            yield return W(0.28f);
        }
        Line($"  sized to the land: x{w.Seek.Scale:0.00}, fits {w.Seek.Fit}");
        yield return W(2.4f);

        // Then in to the place, step by step.
        yield return DwGlide(w, rec, rec.Pos + dir * (range * 0.55f), rec.Pos + dir * (range * 0.28f), 2f);
        yield return W(2.6f);
        yield return DwGlide(w, rec, rec.Pos + dir * (range * 0.28f), rec.Pos + dir * (range * 0.12f), 2f);
        yield return W(2.4f);
        yield return DwGlide(w, rec, rec.Pos + dir * (range * 0.12f), rec.Pos + dir * 16f, 1.6f);
        yield return W(2.2f);
        Line($"  just off the place: step {w.Seek.Band}, {w.Seek.Pings} pings, shake peak {TreasureMapDowseFx.ShakePeak:0.0}");
        yield return DwGlide(w, rec, rec.Pos + dir * 16f, rec.Pos + dir * 1.5f, 1.2f);
        // The wait for the find lasts at most 5 seconds of real time.
        float w2 = 0f; while (!TreasureMapDowse.Found(rec.Id) && w2 < 5f) { w2 += Time.unscaledDeltaTime; yield return null; }
        Ac(TreasureMapDowse.Found(rec.Id), "the treasure is found");
        // The effect is then given at most 8 seconds to finish before the mark is checked.
        w2 = 0f; while (TreasureMapDowseFx.Playing(rec.Id) && w2 < 8f) { w2 += Time.unscaledDeltaTime; yield return null; }
        yield return W(2f);
        Ac(TreasureMapDowse.Marked(rec.Id), $"the mark stands (shake peak {TreasureMapDowseFx.ShakePeak:0.0})");
        // Filming stops only after both checks, so the find and the mark are on film.
        dwFilming = false;

        // Clean up: the sound saved, the map closed, the keys and the map taken back out.
        yield return W(0.3f);
        if (tap != null)
        {
            // A failed save is logged, and the rest of the clean-up still runs.
            try { tap.Save(ntBase + "-demo.wav"); } catch (System.Exception e) { Line("  sound not saved: " + e.Message); }
            Object.Destroy(tap);
        }
        // The map keys and the open-map entry are removed again, so the demo leaves nothing found
        // or open behind.
        map.SetMapMode(Minimap.MapMode.Small);
        WorldKeys.Remove("pov_tmapview_" + rec.Id);
        WorldKeys.Remove("pov_tmapfound_" + rec.Id);
        p.m_customData.Remove("pt.tmap.open");
        Finish(p, made);
        yield return W(0.5f);
        // ShakeAlways is turned off only after every step, including clean-up, has run.
        TreasureMapDowseFx.ShakeAlways = false;
        Line($"  tmapdowsedemo: {(acBad == 0 ? "OK" : "" + acBad + " problem(s)")}");
        Line("  errors: " + ErrStop());
    }
}
