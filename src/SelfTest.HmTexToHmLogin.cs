/*
 * Diagnostic and test coroutines for the self-test, sharing its acBad problem counter, the
 * ErrStart/ErrStop error capture, and the Line and Ac reporting helpers. HmTexStep spawns stock
 * prefabs beside Decor.Local copies, logs their materials, and photographs walls and beeches under
 * varied triplanar and LOD settings. HmFight drives the local player against one cell's mobs.
 * HmNetCmd, HmNetReply and HmNetState exchange id-tagged text commands and pipe-joined state with
 * a peer over routed RPCs. HmLoginStep checks where a login inside a hall map leaves the
 * character, then stages a login in a slot with no run.
 */
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Globalization;
using HarmonyLib;
using BepInEx;
using Jotunn.Managers;
using UnityEngine;
namespace PassiveTree;

public static partial class SelfTest
{
    private static System.Collections.IEnumerator HmTexStep(Player p)
    {
        // Error capture starts before anything is spawned, so the finally block's ErrStop covers
        // every step, including a failing one.
        ErrStart();
        acBad = 0;
        Clear(p);
        p.SetGodMode(true);
        yield return ToArena(p);
        var decor = new List<GameObject>();
        GameCamera gc = null;
        bool? hud0 = null;
        try
        {
            // Logs the active quality settings first, because mip limit, streaming and LOD bias
            // all change how the screenshots below look.
            Line("  quality: texture mip limit "
                + QualitySettings.globalTextureMipmapLimit + ", aniso "
                + QualitySettings.anisotropicFiltering + ", streaming "
                + QualitySettings.streamingMipmapsActive + ", level "
                + QualitySettings.GetQualityLevel() + " " + QualitySettings.names[QualitySettings.GetQualityLevel()]
                + ", lod bias " + QualitySettings.lodBias + ", max lod " + QualitySettings.maximumLODLevel);
            var rubble = new[] {
                "Ashlands_Ruins_Wall_4x6", "Ashlands_Pillar4", "Ashlands_Ruins_Floor_3x3" };
            int k = 0;
            foreach (string name in rubble)
            {
                var prefab = ZNetScene.instance.GetPrefab(name);
                if (prefab == null) { Line("  no prefab " + name); continue; }
                // Each name moves 6 m further along the player's facing: 8 m, then 14 m, then 20
                // m. Each copy stands 6 m to the right of its reference.
                Vector3 at = p.transform.position + p.transform.forward * (8f + k++ * 6f) + Vector3.up * 0.2f;
                // The real prefab as a reference, our copy beside it.
                var real = UnityEngine.Object.Instantiate(prefab, at, Quaternion.identity);
                decor.Add(real);
                var copy = PassiveTree.Encounters.Decor.Local(name, null, at + p.transform.right * 6f,
                    Quaternion.identity, Vector3.one);
                decor.Add(copy);
                // The wait gives both objects time to finish setting up before their materials are
                // read.
                yield return W(2.5f);
                Line("  " + name + " REAL:" + HmMatInfo(real));
                Line("  " + name + " OUR COPY:" + HmMatInfo(copy));
            }
            var wallShared = ZNetScene.instance.GetPrefab("Ashlands_Ruins_Wall_4x6");
            // Reads the prefab's own shared material, not an instance, so the listed keywords are
            // those of the stock shader.
            var wallRenderer = wallShared != null
                ? wallShared.GetComponentInChildren<MeshRenderer>() : null;
            if (wallRenderer != null)
            {
                Shader s = wallRenderer.sharedMaterial.shader;
                Line("  Custom/Piece keywords: " + string.Join(AgComma, s.keywordSpace.keywordNames));
            }
            Camera cam = Camera.main;
            gc = GameCamera.instance;
            // The game camera is turned off and the HUD hidden so HmShot can place the main camera
            // freely and capture a clean frame. Both are restored in finally.
            if (gc != null) gc.enabled = false;
            // Holds the HUD's previous hidden state. It stays null until this line runs, which
            // tells finally whether there is anything to restore.
            hud0 = Hud.instance != null && Hud.instance.m_userHidden;
            if (Hud.instance != null) Hud.instance.m_userHidden = true;
            Vector3 basePos = p.transform.position + Vector3.up * SweepRadius;
            // A negative scale marks the baseline: that wall keeps its copied materials. Each
            // positive value becomes the _TriplanarScale of that wall's materials.
            var variants = new[] { ("as-scaled", -1f), ("tri-0.25", 0.25f), ("tri-0.5", 0.5f), ("tri-1", 1f) };
            for (int w = 0; w < variants.Length; w++)
            {
                // Walls stand 30 m apart along x, so wall 3 sits at basePos + 90 m and no two
                // share a frame.
                Vector3 at = basePos + Vector3.right * (w * 30f);
                var wall = PassiveTree.Encounters.Decor.Local("Ashlands_Ruins_Wall_4x6", null, at,
                    Quaternion.identity, new Vector3(4f, 4f, 1f));
                decor.Add(wall);
                if (variants[w].Item2 > 0f)
                {
                    foreach (var r in wall.GetComponentsInChildren<Renderer>(true))
                    {
                        // Renderer.materials hands out per-renderer material instances, so these
                        // edits stay on this wall and never reach the shared prefab material.
                        var mats = r.materials;
                        foreach (var m in mats)
                        {
                            if (!m.HasProperty("_TriplanarMap")) continue;
                            m.SetFloat("_TriplanarMap", 1f);
                            m.SetFloat("_TriplanarScale", variants[w].Item2);
                            // Enables every triplanar keyword the shader declares except those
                            // containing LOCAL, leaving only the non-local triplanar path switched
                            // on.
                            foreach (string kw in m.shader.keywordSpace.keywordNames)
                                if (kw.IndexOf("TRIPLANAR", StringComparison.OrdinalIgnoreCase) >= 0
                                    && kw.IndexOf("LOCAL", StringComparison.OrdinalIgnoreCase) < 0)
                                    m.EnableKeyword(kw);
                        }
                        r.materials = mats;
                    }
                }
                // One point light per wall, above and in front of it, so each variant is lit the
                // same way whatever the scene lighting is.
                var sun = new GameObject("light");
                sun.transform.position = at + new Vector3(0f, 6f, -6f);
                var l = sun.AddComponent<Light>();
                l.type = LightType.Point;
                l.range = 30f;
                l.intensity = 1.5f;
                decor.Add(sun);
                // The camera stands 9 m in front of the wall at 6 m height and looks straight at
                // it, which gives every variant the same framing.
                yield return HmShot(cam, at + new Vector3(0f, 6f, -9f),
                    at + new Vector3(0f, 6f, 0f),
                    Path.Combine(HmLookDir, "tex", "wall-" + variants[w].Item1 + ".jpg"), 65f, null);
            }
            // Two beeches side by side: as copied, and with the LODGroup size doubled.
            for (int v = 0; v < 2; v++)
            {
                Vector3 at = basePos + new Vector3(0f, 0f, 60f) + Vector3.right * (v * 30f);
                var tree = PassiveTree.Encounters.Decor.Local("Beech1", null, at, Quaternion.identity,
                    Vector3.one * 0.5f);
                decor.Add(tree);
                if (v == 1)
                {
                    // Raising a LODGroup's size makes it count as larger on screen, so its
                    // detailed levels stay in use from further away.
                    foreach (var lg in tree.GetComponentsInChildren<LODGroup>(true))
                        lg.size *= 2f;
                }
                var sun = new GameObject("light");
                sun.transform.position = at + new Vector3(0f, 8f, -6f);
                var l = sun.AddComponent<Light>();
                l.type = LightType.Point;
                l.range = 30f;
                l.intensity = 1.5f;
                decor.Add(sun);
                // Merges all renderer bounds into one box. Encapsulate changes the copy held in a,
                // which is why the lambda returns a.
                var bounds = tree.GetComponentsInChildren<Renderer>()
                    .Select(r => r.bounds).Aggregate((a, c) => { a.Encapsulate(c); return a; });
                // The camera aims 40% of the half-height above the centre of the merged bounds,
                // from 4 m back.
                Vector3 what = bounds.center + Vector3.up * bounds.extents.y * 0.4f;
                yield return HmShot(cam, what + new Vector3(0f, 0f, -4f), what,
                    Path.Combine(HmLookDir, "tex", "beech-" + (v == 0 ? "as-copied" : "full-detail") + ".jpg"), 65f, null);
                Line("  beech " + (v == 0 ? "as copied" : "full detail") + ": " + ZDoSize(tree) + HmMatInfo(tree));
            }
        }
        finally
        {
            if (gc != null) gc.enabled = true;
            if (hud0 != null && Hud.instance != null) Hud.instance.m_userHidden = hud0.Value;
            foreach (var d in decor)
                if (d != null)
                {
                    // Objects registered on the network are removed through ZNetScene. Anything
                    // else is destroyed as a plain Unity object.
                    var znv = d.GetComponent<ZNetView>();
                    if (znv != null && znv.IsValid()) ZNetScene.instance.Destroy(d);
                    else UnityEngine.Object.Destroy(d);
                }
            // The summary reports OK only when no Ac check failed, and always appends the errors
            // captured since ErrStart.
            Line("  hmaptex: " + (acBad == 0 ? "OK" : acBad + " problem(s)")
                + "; errors: " + ErrStop());
        }
    }

    // Fights the mobs of one cell with the local player: walks to the nearest,
    // swings and dodges, and deals the given share of its max health per hit.
    private static System.Collections.IEnumerator HmFight(PassiveTree.Encounters.HallMaps.HallMapRun run, int cell, float max, float share)
    {
        // Also turns off the player's own controller, so the SetControls calls below are the only
        // input that drives the character.
        Player me = Player.m_localPlayer;
        var pc = me.GetComponent<PlayerController>();
        if (pc != null) pc.enabled = false;
        float t0 = Time.time;
        float nextSwing = 0f;
        // The first dodge is held back 3 s, so the opening approach is not interrupted.
        float nextDodge = Time.time + 3f;
        float nextHit = 0f;
        try
        {
            while (Time.time - t0 < max)
            {
                me = Player.m_localPlayer;
                if (me == null) yield break;
                // The mob list is rebuilt every frame, so mobs that die or spawn mid-fight are
                // handled without extra bookkeeping.
                var alive = run.Mobs(cell).Where(c => c != null && !c.IsDead()).ToList();
                if (alive.Count == 0)
                {
                    // With no living mob left, the fight ends unless the cell state is still 1. In
                    // that case it idles, with controls released, for mobs that may still come.
                    if (run.CellState(cell) != 1) break;
                    me.SetControls(Vector3.zero, false, false, false, false, false, false, false, false, false, false, false);
                    yield return null;
                    continue;
                }
                // Always targets the nearest living mob, comparing squared distances so no square
                // root is needed.
                Character target = alive.OrderBy(c => (c.transform.position - me.transform.position).sqrMagnitude).First();
                Vector3 dir = target.transform.position - me.transform.position;
                dir.y = 0f;
                float dist = dir.magnitude;
                if (dir.sqrMagnitude > 0.01f) me.SetLookDir(dir.normalized, 0f);
                // Swings are limited to one per 0.85 s within 2.8 m, and dodges to one per 3.5–6 s
                // (random) within 4 m.
                bool swing = dist < 2.8f && Time.time >= nextSwing;
                bool dodge = dist < 4f && Time.time >= nextDodge;
                if (swing) nextSwing = Time.time + 0.85f;
                if (dodge) nextDodge = Time.time + UnityEngine.Random.Range(3.5f, 6f);
                // Walks forward while more than 2.2 m away and sets the tenth flag beyond 6 m.
                // Otherwise it stands and fights.
                me.SetControls(dist > 2.2f ? Vector3.forward : Vector3.zero, swing,
                    false, false, false, false, false, false, false, dist > 6f, false, dodge);
                if (swing && dist < 3.2f && Time.time >= nextHit)
                {
                    // Each hit removes a fixed share of max health. With share 0.25 a mob dies on
                    // the fourth landed hit, and hits are at least 0.8 s apart.
                    nextHit = Time.time + 0.8f;
                    target.Damage(new HitData
                    {
                        m_damage = new HitData.DamageTypes { m_damage = target.GetMaxHealth() * share },
                        m_point = target.GetCenterPoint(),
                        m_attacker = me.GetZDOID(),
                        m_dir = dir.normalized
                    });
                }
                yield return null;
            }
        }
        finally
        {
            // Runs when the loop ends, when it breaks, or when the coroutine is stopped, so the
            // character is never left holding inputs.
            if (Player.m_localPlayer != null)
                Player.m_localPlayer.SetControls(Vector3.zero, false, false, false, false, false, false, false, false, false, false, false);
            if (pc != null) pc.enabled = true;
        }
    }

    /// <summary>
    /// Sends back the id of the command it answers, so the asker can match this text to its own
    /// request. A null text is sent as an empty string.
    /// </summary>
    private static void HmNetReply(long to, int id, string text)
    {
        var pkg = new ZPackage();
        pkg.Write(id);
        pkg.Write(text ?? "");
        ZRoutedRpc.instance.InvokeRoutedRPC(to, "PT_QAHMReply", pkg);
    }

    private static string HmNetState(Player p)
    {
        // Eleven fields joined by '|': player id, run id, status, area, position, health, life,
        // height above floor, y, run count, and every PoV_HallMapRun record's position and owner.
        var run = p != null ? PassiveTree.Encounters.HallMaps.HallMapRun.At(p.transform.position) : null;
        if (p == null) return "no player";
        Vector3 pos = p.transform.position;
        var parts = new string[11];
        parts[0] = p.GetPlayerID().ToString(CultureInfo.InvariantCulture);
        parts[1] = run != null ? run.RunId : "-";
        parts[2] = run != null ? run.Status.ToString(CultureInfo.InvariantCulture) : "-";
        parts[3] = run != null && run.InLobby(pos) ? "lobby"
            : run != null && run.InGrid(pos) ? "grid"
            : run != null ? "slot" : "world";
        // Inside a run the position is given relative to it; outside any run it is the world
        // position.
        parts[4] = (run != null ? run.Local(pos) : pos).ToString("0");
        parts[5] = p.GetHealth().ToString("0");
        parts[6] = p.IsDead() ? "dead" : "alive";
        // The ray starts 1 m up, so subtracting 1 gives the height of the feet above the floor: a
        // hit at 1.5 m reports "0.5". With no hit within 12 m it reports "nofloor".
        parts[7] = Physics.Raycast(pos + Vector3.up, Vector3.down, out RaycastHit hit, 12f,
                PassiveTree.Encounters.HallMaps.HallMapRun.SolidMask, QueryTriggerInteraction.Ignore)
            ? (hit.distance - 1f).ToString("0.0", CultureInfo.InvariantCulture) : "nofloor";
        parts[8] = pos.y.ToString("0.0", CultureInfo.InvariantCulture);
        parts[9] = PassiveTree.Encounters.HallMaps.HallMapRun.Runs.Count.ToString(CultureInfo.InvariantCulture);
        parts[10] = string.Join(" ", PassiveTree.Encounters.ZdoRegistry.Of("PoV_HallMapRun", null)
            .Select(z => z.GetPosition().ToString("0") + "/" + z.GetOwner()));
        return string.Join("|", parts);
    }

    private static System.Collections.IEnumerator HmNetCmd(string cmd, Action<string> got, float wait = 90f)
    {
        HmNetRegister();
        // Every command gets a fresh id. Any earlier entry under that id is dropped, so only a
        // reply to this call can end the wait.
        int id = ++hmNetNext;
        hmNetReplies.Remove(id);
        var pkg = new ZPackage();
        pkg.Write(id);
        pkg.Write(cmd);
        ZRoutedRpc.instance.InvokeRoutedRPC(hmNetPeer, "PT_QAHMCmd", pkg);
        // Polls every 0.25 s until the reply arrives or the wait is used up. The default 90 s
        // allows 360 polls.
        for (float t = 0f; t < wait && !hmNetReplies.ContainsKey(id); t += 0.25f)
            yield return W(0.25f);
        string reply = hmNetReplies.TryGetValue(id, out string r) ? r : "(no reply)";
        Line("    B <- " + cmd + ": " + reply);
        // The callback always runs, receiving "(no reply)" on a timeout, so callers can proceed
        // without checking for one.
        got(reply);
    }

    // After a login inside a hall map: the character stands on a floor, alive,
    // and only where it belongs; then a login in a slot with no run is moved out.
    private static System.Collections.IEnumerator HmLoginStep(Player p)
    {
        ErrStart();
        acBad = 0;
        try
        {
            Vector3 pos = p.transform.position;
            var run = PassiveTree.Encounters.HallMaps.HallMapRun.At(pos);
            Line(string.Format("  [hmap] login: at {0:0}, run {1}, dead {2}, hp {3:0}", pos,
                run != null
                    ? run.RunId + " status " + run.Status + " party [" + string.Join(AgComma, run.Party) + "] me " + p.GetPlayerID()
                    : AgNone,
                p.IsDead(), p.GetHealth()));
            // After 8 s the player is fetched again, since the object seen at login may have been
            // replaced by then.
            yield return W(8f);
            p = Player.m_localPlayer;
            pos = p.transform.position;
            run = PassiveTree.Encounters.HallMaps.HallMapRun.At(pos);
            // Counts as standing on a floor when solid geometry lies within 3 m below the feet,
            // measured from 1 m above them.
            bool onFloor = Physics.Raycast(pos + Vector3.up * 1f, Vector3.down, 4f,
                PassiveTree.Encounters.HallMaps.HallMapRun.SolidMask, QueryTriggerInteraction.Ignore);
            // Heights of 3000 and above are treated as the hall slot area, and anything below as
            // the open world.
            string where = run == null ? (pos.y < 3000f ? "the world" : "a hall slot with no run")
                : run.InLobby(pos) ? "the lobby"
                : run.InGrid(pos) ? "the grid" : "the slot";
            Line(string.Format("  [hmap] login after 8 s: at {0:0} in {1}, on a floor {2}, alive {3}",
                pos, where, onFloor, !p.IsDead()));
            bool member = run != null && run.Party.Contains(p.GetPlayerID()) && !run.ClosedTo(p.GetPlayerID());
            // Statuses 2 and 3 are live outright; status 4 is live only while the run is not Over.
            bool live = run != null && (run.Status == 2 || run.Status == 3 || run.Status == 4 && !run.Over);
            Ac(!p.IsDead() & onFloor, "after logging in inside a hall map the character stands on a floor, alive (" + where + ")");
            // Passes in the world, as a party member the run is not closed to in a live run, or
            // anywhere in the run's lobby.
            Ac(pos.y < 3000f || run != null && (member & live || run.InLobby(pos)),
                string.Format("inside a slot only as a member the grid is open to (living in a live run, not fallen in a standing won one), or in its lobby (member {0}, live {1}, {2}); the login path said «{3}»",
                    member, live, where, PassiveTree.Encounters.HallMaps.HallMapRunDeath.LoginLast));
            // The player is moved to a spot 9000 m off on x and z at 4400 m height, inside the
            // slot band where no run is found.
            Vector3 held = new Vector3(pos.x + 9000f, 4400f, pos.z + 9000f);
            p = Player.m_localPlayer;
            p.transform.position = held;
            // Resets the login tracking to this spot: LoginLast is cleared and the private
            // loginSince set to now through reflection, so the spot is handled as a fresh login.
            // If that field is absent, the reflection call quietly does nothing.
            PassiveTree.Encounters.HallMaps.HallMapRunDeath.loginAt = held;
            PassiveTree.Encounters.HallMaps.HallMapRunDeath.LoginLast = "";
            typeof(PassiveTree.Encounters.HallMaps.HallMapRunDeath)
                .GetField("loginSince", BindingFlags.Static | BindingFlags.NonPublic)
                ?.SetValue(null, Time.time);
            yield return W(6f);
            // Samples the height after 6 s. Passing needs it above 4390, meaning the character was
            // held in place while the login check was pending.
            float heldY = Player.m_localPlayer.transform.position.y;
            // Waits up to 30 s for a login outcome to be recorded and any teleport to finish, then
            // 3 s more so the character can settle.
            yield return Until(() => PassiveTree.Encounters.HallMaps.HallMapRunDeath.LoginLast.Length > 0
                && !Player.m_localPlayer.IsTeleporting(), 30f);
            yield return W(3f);
            Vector3 end = Player.m_localPlayer.transform.position;
            // Passes when the character ended up in the world and the recorded outcome contains
            // "out".
            Ac(heldY > 4390f && end.y < 3000f && PassiveTree.Encounters.HallMaps.HallMapRunDeath.LoginLast.Contains("out"),
                string.Format("a login in a slot with no run: held at {0:0} while waiting, then «{1}» to {2:0}",
                    heldY, PassiveTree.Encounters.HallMaps.HallMapRunDeath.LoginLast, end));
        }
        finally
        {
            // Runs even if a step throws, so the verdict and captured errors are always written
            // and error capture is always stopped.
            Line("  hmaplogin: " + (acBad == 0 ? "OK" : acBad + " problem(s)")
                + "; errors: " + ErrStop());
        }
    }
}
