/*
 * Self-test coroutines and a helper for hall-map runs. HmDeathStep takes a solo demo run through
 * the death of its only member, then checks where the player respawns and where the grave lands,
 * the run's status, the lobby door and the RunEnded callback. HmShot saves a downscaled screenshot
 * and logs its brightness and colour. HmScan logs the renderers around a cell, grouped by what
 * made them. HmDeathStep resets the shared acBad counter, reports it at the end, and must restore
 * RunEnded and LetDie in its finally block even when it leaves early.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using PassiveTree.Encounters;
using PassiveTree.Encounters.Halls;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        private static IEnumerator HmDeathStep(Player p)
        {
            // acBad is zeroed so the closing line counts only this step's problems; god mode keeps
            // the player alive until the fall is staged on purpose.
            ErrStart(); acBad = 0; Clear(p); p.SetGodMode(true);
            yield return ToArena(p);
            HmPurgeMine(p);
            var ended = new List<(string, bool)>();
            // The previous handler is kept and chained, so other listeners still fire while every
            // call is recorded in `ended` for the count check below.
            var endedWas = Encounters.HallMaps.HallMapApi.RunEnded;
            Encounters.HallMaps.HallMapApi.RunEnded = (id, v) => { ended.Add((id, v)); endedWas?.Invoke(id, v); };
            try
            {
                // A solo demo run, launched over the seams, standing in one room so the verification later has
                // something to prove.
                var run = Encounters.HallMaps.HallMapDemo.Make(Encounters.Halls.Theme.Ash, 0, 0);
                hmTestMaps.Add(run.Id);
                var lob = HmLaunch(run, p.GetPlayerID());
                Ac(lob.Item1, "demo launched: " + lob.Item2);
                Encounters.HallMaps.HallMapRun inst = null;
                yield return HmEnterLobby(p, run, x => inst = x);
                // A yield break here still runs the finally block, so the handler and LetDie are
                // restored.
                if (inst == null) { Ac(false, "no instance"); yield break; }
                yield return Until(() => inst.Door == 2, 12f);
                // First throws if no cell matches, which ends the coroutine through the finally
                // block.
                var room = inst.Plan.Cells.First(c => c.C == 2 && c.R == 1);
                // Stands the player 3 m off the room's centre on x and z and half a metre up.
                Move(Player.m_localPlayer, inst.World(room.At + new Vector3(-3f, .5f, -3f)));
                yield return Until(() => inst.CellState(room.Index) == 1, 6f);
                yield return W(3f);
                // The fall.
                LetDie = true;
                // God mode must be off or the damage below would not kill.
                var me = Player.m_localPlayer; me.SetGodMode(false);
                var kept = ObjectDB.instance.GetItemPrefab("Wood");
                // Five Wood are carried so the death leaves something in a grave.
                if (kept != null) me.GetInventory().AddItem(kept, 5);
                me.Damage(new HitData { m_damage = new HitData.DamageTypes { m_damage = 10000000f }, m_point = me.transform.position });
                // This first waits for the death, or for the player object to vanish. It then
                // waits up to 60 s for a living, non-teleporting player above y 3000, the height
                // this test treats as run space.
                yield return Until(() => Player.m_localPlayer == null || Player.m_localPlayer.IsDead(), 5f);
                yield return Until(() => Player.m_localPlayer != null && !Player.m_localPlayer.IsDead()
                                         && !Player.m_localPlayer.IsTeleporting() && Player.m_localPlayer.transform.position.y > 3000f, 60f);
                // Respawn can produce a new Player object, so `me` is re-read before it is used
                // for owner checks.
                me = Player.m_localPlayer; LetDie = false;
                Ac(me != null && inst.InLobby(me.transform.position), "respawned in the run's lobby: " + (me != null ? inst.Local(me.transform.position).ToString("0") : "-"));
                if (me != null) me.SetGodMode(true);
                // The grave: in the lobby, the tombstone seam ran, and the run ends.
                var before = new List<ZDO>(); int cb = 0;
                // The iterative query returns false until it has walked all ZDOs, with cb as its
                // cursor. This first pass is discarded, and the list is rebuilt after 4 s so a
                // grave spawned late is caught.
                while (!ZDOMan.instance.GetAllZDOsWithPrefabIterative("Player_tombstone", before, ref cb)) { }
                yield return W(4f);
                before.Clear(); cb = 0;
                while (!ZDOMan.instance.GetAllZDOsWithPrefabIterative("Player_tombstone", before, ref cb)) { }
                // Keeps graves owned by this player within 450 m flat of the run root that are
                // either up in run space or within SweepRadius of the lobby spawn.
                var mine = before.Where(z => me != null && z.GetLong(ZDOVars.s_owner, 0) == me.GetPlayerID()
                                          && HallsRooms.Flat(z.GetPosition(), inst.Root) < 450f
                                          && (z.GetPosition().y > 3000f
                                              || HallsRooms.Flat(z.GetPosition(), inst.LobbySpawnWorld) < SweepRadius)).ToList();
                // Loaded TombStone objects are added when the ZDO scan missed them; Contains
                // prevents counting the same ZDO twice.
                foreach (var t in UnityEngine.Object.FindObjectsByType<TombStone>(FindObjectsSortMode.None))
                {
                    var nz = t.GetComponent<ZNetView>();
                    if (me != null && nz != null && nz.IsValid() && nz.GetZDO().GetLong(ZDOVars.s_owner, 0) == me.GetPlayerID() && !mine.Contains(nz.GetZDO()))
                        mine.Add(nz.GetZDO());
                }
                // Passes only with at least one grave and every grave inside the lobby, so an
                // empty list fails.
                Ac(mine.Count >= 1 && mine.All(z => inst.InLobby(z.GetPosition())),
                   "the grave is in the lobby: " + string.Join(", ", mine.Select(z => Utils.GetPrefabName(ZNetScene.instance.GetPrefab(z.GetPrefab())) + " " + inst.Local(z.GetPosition()).ToString("0.0"))));
                // Graves inside the run are gathered now so they can be destroyed at the end of
                // the step.
                var graves = UnityEngine.Object.FindObjectsByType<TombStone>(FindObjectsSortMode.None).Where(t => inst.Inside(t.transform.position)).ToList();
                Ac(inst.Status == 5, $"the only member fell: the run failed (status {inst.Status})");
                // The door: it does not open for the fallen one standing at it, and RunEnded comes as a loss.
                var gate = inst.World(Encounters.HallMaps.HallMapPlan.Lobby + Encounters.HallMaps.HallMapLayouts.Gate(Encounters.HallMaps.HallMapRun.LobbyLayout(inst.Theme)).Value.Item1);
                // Places the player 4.2 m below and 3 m in front of the gate point.
                if (Player.m_localPlayer != null) Move(Player.m_localPlayer, gate + new Vector3(0f, -4.2f, -3f));
                yield return W(5f);
                Ac(inst.Door == 0 || inst.Door == 3,
                   $"the door does not open for the fallen standing at it: door {inst.Door}");
                yield return Until(() => ended.Count > 0, 10f);
                // Exactly one RunEnded call is expected, with a false flag; a second call or a
                // success flag fails the check.
                Ac(ended.Count == 1 && !ended[0].Item2, "RunEnded once with failure: " + string.Join(", ", ended.Select(e => e.Item1 + ":" + e.Item2)));
                // Clean up what the fall left.
                foreach (var t in graves) { var nz = t.GetComponent<ZNetView>(); if (nz != null && nz.IsValid()) { nz.ClaimOwnership(); ZNetScene.instance.Destroy(t.gameObject); } }
            }
            finally
            {
                // The handler is restored before anything else so a failure in the rest of the
                // cleanup cannot leave it chained.
                Encounters.HallMaps.HallMapApi.RunEnded = endedWas; LetDie = false;
                var pl = Player.m_localPlayer;
                // A player still above y 3000 is sent back to the arena. A zero vector stands for
                // no arena position, and then no teleport happens.
                if (pl != null && pl.transform.position.y > 3000f)
                {
                    var to = arena ?? Vector3.zero;
                    if (to != Vector3.zero) pl.TeleportTo(to + Vector3.up, Quaternion.identity, true);
                }
                HmCleanup();
                Line($"  hmapdeath: {(acBad == 0 ? "OK" : acBad + " problem(s)")}; errors: {ErrStop()}");
            }
        }

        private static IEnumerator HmShot(Camera cam, Vector3 at, Vector3 lookAt, string file,
            float fov = 65f, Action<Texture2D> look = null)
        {
            // Points the camera from `at` towards `lookAt`, grabs the screen, scales it to 1920 wide, writes it as a
            // JPG and reports its mean brightness and colour; `look` gets the pixels.
            cam.transform.position = at;
            cam.transform.rotation = Quaternion.LookRotation(lookAt - at);
            cam.fieldOfView = fov;
            // The pause lets the scene settle at the new pose. Waiting for end of frame is needed
            // because CaptureScreenshotAsTexture must run after rendering has finished.
            yield return W(0.6f);
            yield return new WaitForEndOfFrame();
            var tex = ScreenCapture.CaptureScreenshotAsTexture();
            RenderTexture low = null; Texture2D small = null;
            try
            {
                const int W = 1920;
                // Height keeps the aspect ratio; for example, a 2560x1440 capture becomes
                // 1920x1080.
                int h = Mathf.RoundToInt(tex.height * (float)W / tex.width);
                // Blit does the scaling on the GPU. ReadPixels reads from the active render
                // texture, so it is switched to `low` and then restored.
                low = RenderTexture.GetTemporary(W, h); Graphics.Blit(tex, low);
                var keep = RenderTexture.active; RenderTexture.active = low;
                small = new Texture2D(W, h, TextureFormat.RGB24, false);
                small.ReadPixels(new Rect(0, 0, W, h), 0, 0); small.Apply(false);
                RenderTexture.active = keep;
                float lum = 0f, r = 0f, g = 0f, b = 0f; int n = 0;
                var px = small.GetPixels(0, 0, W, h);
                // Sampling every 97th pixel keeps the loop cheap. Luminance uses the Rec. 709
                // weights.
                for (int i = 0; i < px.Length; i += 97) { lum += .2126f * px[i].r + .7152f * px[i].g + .0722f * px[i].b; r += px[i].r; g += px[i].g; b += px[i].b; n++; }
                // Max stops a divide by zero when no pixel was sampled.
                n = Mathf.Max(1, n); lum /= n; r /= n; g /= n; b /= n;
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                File.WriteAllBytes(file, small.EncodeToJPG(88));
                look?.Invoke(small);
                // A mean brightness under 0.06 is flagged DARK.
                Line($"  shot {Path.GetFileName(Path.GetDirectoryName(file))}/{Path.GetFileName(file)}: mean brightness {lum:0.000}, mean colour R {r:0.000} G {g:0.000} B {b:0.000}{(lum < .06f ? " - DARK" : "")}");
                Line("    renderer: " + Encounters.HallMaps.HallMapAtmo.Probe());
            }
            finally { if (low != null) RenderTexture.ReleaseTemporary(low); UnityEngine.Object.Destroy(tex); if (small != null) UnityEngine.Object.Destroy(small); }
        }

        // Counts the renderers around a cell that are not part of it, by what made them, together with the cell's own
        // runtime props; its long parts high up near ±7.5 get a second line.
        private static void HmScan(Encounters.HallMaps.HallMapRun run, Encounters.HallMaps.PlacedCell c, string name)
        {
            // The cell's object may be null; then every nearby renderer counts as not part of the
            // cell.
            var cellGo = run.CellObject(c.Index);
            // Names a renderer's source. Inside the cell, it walks up to the ancestor directly
            // under the cell object and labels it by prefix. Outside, it checks creature, ragdoll,
            // item drop and networked object, in that order.
            string Maker(Transform t)
            {
                if (cellGo != null && t.IsChildOf(cellGo.transform))
                {
                    var top = t; while (top.parent != null && top.parent != cellGo.transform) top = top.parent;
                    return (top.name.StartsWith("PT_HMapProps") ? "runtime props: " : top.name.StartsWith("PT_HMap") ? "runtime " : "layout part ") + top.name;
                }
                if (t.GetComponentInParent<Character>() != null) return "creature " + Utils.GetPrefabName(t.GetComponentInParent<Character>().gameObject);
                if (t.GetComponentInParent<Ragdoll>() != null) return "ragdoll " + t.root.name;
                if (t.GetComponentInParent<ItemDrop>() != null) return "item drop " + Utils.GetPrefabName(t.GetComponentInParent<ItemDrop>().gameObject);
                var nz = t.GetComponentInParent<ZNetView>();
                // Networked objects whose ZDO has a non-empty pt.hmap.live string are marked as
                // live parts.
                if (nz != null) return "networked " + Utils.GetPrefabName(nz.gameObject) + (nz.GetZDO() != null && nz.GetZDO().GetString("pt.hmap.live", "").Length > 0 ? " (live part)" : "");
                return "other " + t.root.name;
            }
            var centre = run.World(c.At);
            var stray = new Dictionary<string, int>();
            var overRoom = new Dictionary<string, int>();
            foreach (var r in UnityEngine.Object.FindObjectsByType<Renderer>(FindObjectsSortMode.None))
            {
                // Disabled or inactive renderers and particle renderers are ignored.
                if (r == null || !r.enabled || !r.gameObject.activeInHierarchy || r is ParticleSystemRenderer) continue;
                var off = r.bounds.center - centre;
                // Only bounds centres within 19.5 m of the cell centre on x and z, and from 3 m
                // below to 25 m above it, are counted.
                if (Mathf.Abs(off.x) > 19.5f || Mathf.Abs(off.z) > 19.5f || off.y < -3f || off.y > 25f) continue;
                if (cellGo == null || !r.transform.IsChildOf(cellGo.transform))
                {
                    var mk = Maker(r.transform);
                    stray[mk] = stray.TryGetValue(mk, out var n1) ? n1 + 1 : 1;
                    continue;
                }
                // A long part of the cell raised high near ±7.5 on either axis.
                if (off.y > 6f && (Mathf.Abs(Mathf.Abs(off.x) - 7.5f) < ArenaFlat || Mathf.Abs(Mathf.Abs(off.z) - 7.5f) < ArenaFlat))
                {
                    // The bounds diagonal must exceed 6 m for a part to count as long.
                    if (r.bounds.size.magnitude > 6f)
                    {
                        var key = Maker(r.transform) + " / " + r.name + " (" + r.sharedMaterial?.name + ")";
                        overRoom[key] = overRoom.TryGetValue(key, out var n2) ? n2 + 1 : 1;
                    }
                }
                // The cell's own runtime props.
                if (Maker(r.transform).StartsWith("runtime props"))
                {
                    var pk = Maker(r.transform) + " / " + r.transform.parent?.name + "/" + r.name;
                    // Counted under an "in-cell" key so these props sort among the strays.
                    stray["in-cell " + pk] = stray.TryGetValue(("in-cell " + pk), out var n3) ? n3 + 1 : 1;
                }
            }
            // Lists the twelve most frequent sources, highest count first.
            Line($"    scan {name}: not of the layout: " + (stray.Count == 0 ? "nothing" : string.Join("; ", stray.OrderByDescending(kv => kv.Value).Take(12).Select(kv => kv.Key + " x" + kv.Value))));
            // Lists at most ten entries, in dictionary order.
            if (overRoom.Count > 0) Line($"    scan {name}: high long parts near +-7.5: " + string.Join("; ", overRoom.Take(10).Select(kv => kv.Key + " x" + kv.Value)));
        }
    }
}
