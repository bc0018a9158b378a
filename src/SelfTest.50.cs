/*
 * Runs in-game checks on hall-map runs and logs their results. HmDeathStep is a coroutine that
 * launches a demo run and kills the lone player inside it. It then asserts where the player and
 * the grave ended up, the run status, the door value and that the RunEnded hook fired once. HmShot
 * aims a camera, captures and downscales a frame, logs its mean brightness and colour and saves it
 * as a JPEG. HmScan tallies visible renderers around one cell by where they came from. The steps
 * share acBad, the LetDie flag and the HallMapApi.RunEnded hook, and each finally block restores
 * them.
 */
#pragma warning disable CS0618

using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using PassiveTree.Encounters.HallMaps;
using PassiveTree.Encounters.Halls;
using UnityEngine;

namespace PassiveTree;

public static partial class SelfTest
{
    static IEnumerator HmDeathStep(Player p)
    {
        // acBad starts at zero here and is read in the finally block, so the reported problem
        // count covers this step only.
        ErrStart(); acBad = 0;
        Clear(p);
        p.SetGodMode(true);
        yield return ToArena(p);
        HmPurgeMine(p);
        var ended = new List<(string, bool)>();
        var endedWas = HallMapApi.RunEnded;
        // The previous handler is chained so other listeners still fire, and the finally block
        // puts it back even after an early yield break.
        HallMapApi.RunEnded = (id, v) => { ended.Add((id, v)); endedWas?.Invoke(id, v); };
        try
        {
            var lay = HallMapDemo.Make(PassiveTree.Encounters.Halls.Theme.Ash, 0, 0);
            hmTestMaps.Add(lay.Id);
            var launched = HmLaunch(lay, p.GetPlayerID());
            Ac(launched.Item1, "demo launched: " + launched.Item2);
            HallMapRun run = null;
            yield return HmEnterLobby(p, lay, x => run = x);
            // yield break still runs the finally block, so cleanup and the report line happen even
            // when no run was produced.
            if (run == null) { Ac(false, "no instance"); yield break; }
            yield return Until(() => run.Door == 2, 60);
            var room = run.Plan.Cells.First(c => c.C == 2 && c.R == 1);
            // Places the player 3 units off the anchor of the cell at column 2, row 1 on x and z,
            // and half a unit above it.
            Move(Player.m_localPlayer, run.World(room.At + new Vector3(-3f, 0.5f, -3f)));
            yield return Until(() => run.CellState(room.Index) == 1, 6);
            yield return W(3f);
            // LetDie is raised before god mode drops, and it is cleared again after respawn and in
            // the finally block.
            LetDie = true;
            var me = Player.m_localPlayer;
            me.SetGodMode(false);
            var wood = ObjectDB.instance.GetItemPrefab("Wood");
            // Gives the inventory some content before the kill, so there is something for the
            // grave to hold.
            if (wood != null) me.GetInventory().AddItem(wood, 5);
            me.Damage(new HitData { m_damage = new HitData.DamageTypes { m_damage = 10000000 }, m_point = me.transform.position });
            // The first wait accepts either a missing player or a dead one; the next waits up to
            // 60 for a living, non-teleporting player above y 3000.
            yield return Until(() => Player.m_localPlayer == null || Player.m_localPlayer.IsDead(), 5);
            yield return Until(() => Player.m_localPlayer != null &&
                !Player.m_localPlayer.IsDead() && !Player.m_localPlayer.IsTeleporting() && Player.m_localPlayer.transform.position.y > 3000f, 60);
            // The player is read again because the one captured before death may no longer be the
            // local player.
            me = Player.m_localPlayer;
            LetDie = false;
            Ac(me != null && run.InLobby(me.transform.position), "respawned in the run's lobby: " + (me != null ? run.Local(me.transform.position).ToString("0") : "-"));
            if (me != null) me.SetGodMode(true);
            // The grave is left; it has to belong to the run's lobby, not to the floor above.
            var zdos = new List<ZDO>(); int cur = 0;
            // The iterative query returns false until it has visited every ZDO. This first pass is
            // thrown away and repeated after waiting 4, so a grave spawned late is included.
            while (!ZDOMan.instance.GetAllZDOsWithPrefabIterative("Player_tombstone", zdos, ref cur)) { }
            yield return W(4f);
            zdos.Clear(); cur = 0;
            while (!ZDOMan.instance.GetAllZDOsWithPrefabIterative("Player_tombstone", zdos, ref cur)) { }
            // Counts only graves owned by this player within 450 flat of the run root, and either
            // above 3000 or within 40 of the lobby spawn, so old graves elsewhere are ignored.
            var mine = zdos.Where(z => z.GetLong(ZDOVars.s_owner, 0L) == me.GetPlayerID() &&
                HallsRooms.Flat(z.GetPosition(), run.Root) < 450f &&
                (z.GetPosition().y > 3000f || HallsRooms.Flat(z.GetPosition(), run.LobbySpawnWorld) < 40f)).ToList();
            // Loaded TombStone objects are added too, deduplicated by ZDO, in case the ZDO scan
            // missed one.
            foreach (var t in UnityEngine.Object.FindObjectsByType<TombStone>(FindObjectsSortMode.None))
            {
                var nv = t.GetComponent<ZNetView>();
                if (nv != null && nv.IsValid() && nv.GetZDO().GetLong(ZDOVars.s_owner, 0L) == me.GetPlayerID() && !mine.Contains(nv.GetZDO()))
                    mine.Add(nv.GetZDO());
            }
            // Fails both when no grave is found and when any grave lies outside the lobby.
            Ac(mine.Count >= 1 && mine.All(z => run.InLobby(z.GetPosition())),
                "the grave is in the lobby: " + string.Join(AgComma, mine.Select(z => Utils.GetPrefabName(ZNetScene.instance.GetPrefab(z.GetPrefab())) + " " + run.Local(z.GetPosition()).ToString("0.0"))));
            // Graves inside the run are gathered now, before the player moves, so they can be
            // removed at the end.
            var graves = UnityEngine.Object.FindObjectsByType<TombStone>(FindObjectsSortMode.None).Where(t => run.Inside(t.transform.position)).ToList();
            Ac(run.Status == 5, "the only member fell: the run failed (status " + run.Status + ")");
            // Gate(...).Value is read without a null check, so the lobby layout must define a
            // gate.
            var gate = run.World(HallMapPlan.Lobby + HallMapLayouts.Gate(HallMapRun.LobbyLayout(run.Theme)).Value.Item1);
            Move(Player.m_localPlayer, gate + new Vector3(0f, -4.2f, -3f));
            yield return W(5f);
            // Either 0 or 3 passes; any other door value counts as a problem.
            Ac(run.Door == 0 || run.Door == 3,
                "the door does not open for the fallen standing at it: door " + run.Door);
            yield return Until(() => ended.Count > 0, 10);
            // Exactly one RunEnded call is expected, and its flag must be false.
            Ac(ended.Count == 1 && !ended[0].Item2, "RunEnded once with failure: " + string.Join(AgComma, ended.Select(e => e.Item1 + ":" + e.Item2)));
            foreach (var t in graves)
            {
                var nv = t.GetComponent<ZNetView>();
                // Ownership is claimed first so that the local peer owns each grave when it
                // destroys it.
                if (nv != null && nv.IsValid()) { nv.ClaimOwnership(); ZNetScene.instance.Destroy(t.gameObject); }
            }
        }
        finally
        {
            HallMapApi.RunEnded = endedWas;
            LetDie = false;
            var me = Player.m_localPlayer;
            // Only a player still above y 3000 is sent back; a missing arena or one at
            // Vector3.zero counts as no target, and the player stays put.
            if (me != null && me.transform.position.y > 3000f) { var a1 = arena;  var ret = a1 ?? Vector3.zero; if (ret != Vector3.zero) me.TeleportTo(ret + Vector3.up, Quaternion.identity, true); }
            HmCleanup();
            Line("  hmapdeath: " + (acBad == 0 ? "OK" : acBad + " problem(s)") + "; errors: " + ErrStop());
        }
    }

    static IEnumerator HmShot(Camera cam, Vector3 at, Vector3 lookAt, string file, float fov = 65f,
        Action<Texture2D> look = null)
    {
        cam.transform.position = at;
        cam.transform.rotation = Quaternion.LookRotation(lookAt - at);
        cam.fieldOfView = fov;
        // The delay and then the end-of-frame wait let the moved camera render a complete frame
        // before capture.
        yield return W(0.6f);
        yield return new WaitForEndOfFrame();
        var shot = ScreenCapture.CaptureScreenshotAsTexture();
        RenderTexture rt = null;
        Texture2D dec = null;
        try
        {
            // Keeps the aspect ratio at a width of 1920: a 2560x1440 capture gives 1920x1080.
            int bw = 1920, bh = Mathf.RoundToInt(shot.height * bw / (float)shot.width);
            rt = RenderTexture.GetTemporary(bw, bh, 0);
            Graphics.Blit(shot, rt);
            // ReadPixels reads from the active render texture, so rt is made active and the
            // previous one is restored afterwards.
            var prev = RenderTexture.active; RenderTexture.active = rt;
            dec = new Texture2D(bw, bh, TextureFormat.RGB24, false);
            dec.ReadPixels(new Rect(0, 0, bw, bh), 0, 0); dec.Apply(false);
            RenderTexture.active = prev;
            float bri = 0f, sr = 0f, sg = 0f, sb = 0f; int n = 0;
            var px = dec.GetPixels(0, 0, bw, bh);
            // Samples every 97th pixel: 2,073,600 pixels at 1920x1080 give 21,378 samples.
            for (int i = 0; i < px.Length; i += 97)
            {
                // Brightness uses the Rec. 709 luma weights on each sample.
                bri += 0.2126f * px[i].r + 0.7152f * px[i].g + 0.0722f * px[i].b;
                sr += px[i].r; sg += px[i].g; sb += px[i].b; n++;
            }
            // Max(1, n) keeps the divisions defined if the pixel array is empty.
            n = Mathf.Max(1, n); bri /= n; sr /= n; sg /= n; sb /= n;
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllBytes(file, dec.EncodeToJPG(88));
            // dec is destroyed in the finally block right after this call, so the callback must
            // not keep the texture.
            look?.Invoke(dec);
            Line($"  shot {Path.GetFileName(Path.GetDirectoryName(file))}/{Path.GetFileName(file)}: mean brightness {bri:0.000}, mean colour R {sr:0.000} G {sg:0.000} B {sb:0.000}{(bri < 0.06f ? " - DARK" : "")}");
            Line("    renderer: " + HallMapAtmo.Probe());
        }
        finally
        {
            // Runs even if saving throws, so the temporary texture is released and both textures
            // are freed.
            if (rt != null) RenderTexture.ReleaseTemporary(rt);
            UnityEngine.Object.Destroy(shot);
            if (dec != null) UnityEngine.Object.Destroy(dec);
        }
    }

    static void HmScan(HallMapRun run, PlacedCell c, string name)
    {
        var cellGo = run.CellObject(c.Index);
        // Labels a transform by origin. Inside the cell it climbs to the cell's direct child and
        // labels it by name prefix. Otherwise it tries creature, ragdoll, item drop and networked
        // object in that order.
        string Maker(Transform t)
        {
            if (cellGo != null && t.IsChildOf(cellGo.transform))
            { var top = t; while (top.parent != null && top.parent != cellGo.transform) top = top.parent;
              return (top.name.StartsWith("PT_HMapProps") ? "runtime props: " : top.name.StartsWith("PT_HMap") ? "runtime " : "layout part ") + top.name; }
            var ch = t.GetComponentInParent<Character>();
            if (ch != null) return "creature " + Utils.GetPrefabName(ch.gameObject);
            var ragdoll = t.GetComponentInParent<Ragdoll>();
            if (ragdoll != null) return "ragdoll " + t.root.name;
            var drop = t.GetComponentInParent<ItemDrop>();
            if (drop != null) return "item drop " + Utils.GetPrefabName(drop.gameObject);
            var nv = t.GetComponentInParent<ZNetView>();
            if (nv != null) return "networked " + Utils.GetPrefabName(nv.gameObject) + (nv.GetZDO() != null && nv.GetZDO().GetString("pt.hmap.live", "").Length > 0 ? " (live part)" : "");
            return "other " + t.root.name;
        }
        Vector3 w = run.World(c.At);
        var outside = new Dictionary<string, int>();
        var medium = new Dictionary<string, int>();
        foreach (var r in UnityEngine.Object.FindObjectsByType<Renderer>(FindObjectsSortMode.None))
        {
            // Disabled, inactive and particle renderers are skipped.
            if (r == null || !r.enabled || !r.gameObject.activeInHierarchy || r is ParticleSystemRenderer) continue;
            var bc = r.bounds.center - w;
            // Keeps bounds centres within 19.5 of the cell anchor on x and z and from -3 to 25 on
            // y.
            if (Mathf.Abs(bc.x) > 19.5f || Mathf.Abs(bc.z) > 19.5f || bc.y < -3f || bc.y > 25f) continue;
            // !cellGo uses Unity's null test, so a missing or destroyed cell object sends every
            // renderer into the outside tally.
            if (!cellGo || !r.transform.IsChildOf(cellGo.transform))
            {
                string k = Maker(r.transform);
                outside[k] = outside.TryGetValue(k, out int v) ? v + 1 : 1;
            }
            else
            {
                // A renderer is listed only if its centre is above 6, its bounds diagonal exceeds
                // 6, and its x or z centre lies within ArenaFlat of ±7.5.
                if (bc.y <= 6f || ((Mathf.Abs(Mathf.Abs(bc.x) - 7.5f) >= ArenaFlat && Mathf.Abs(Mathf.Abs(bc.z) - 7.5f) >= ArenaFlat) || r.bounds.size.magnitude <= 6f)) { }
                else
                { string k = Maker(r.transform) + " / " + r.name + " (" + r.sharedMaterial?.name + ")";
                  medium[k] = medium.TryGetValue(k, out int v) ? v + 1 : 1; }
                // Runtime props inside the cell also enter the outside tally, keyed with an
                // "in-cell" prefix and their parent's name.
                if (Maker(r.transform).StartsWith("runtime props"))
                { string k = Maker(r.transform) + " / " + r.transform.parent?.name + "/" + r.name;
                  outside["in-cell " + k] = outside.TryGetValue("in-cell " + k, out int v) ? v + 1 : 1; }
            }
        }
        // The outside list shows the 12 most frequent keys; the medium list takes 10 in dictionary
        // order, unsorted.
        Line("    scan " + name + ": not of the layout: " + (outside.Count == 0 ? "nothing" : string.Join("; ", outside.OrderByDescending(kv => kv.Value).Take(12).Select(kv => kv.Key + " x" + kv.Value))));
        if (medium.Count > 0) Line("    scan " + name + ": high long parts near +-7.5: " + string.Join("; ", medium.Take(10).Select(kv => kv.Key + " x" + kv.Value)));
    }
}
