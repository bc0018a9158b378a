/*
 * Drives a scripted trailer shoot. A static entry point creates one MirrorFilm object, and its
 * Start coroutine runs the shots in order. LateUpdate runs late in the frame and places the main
 * camera each frame from the camPos and camLook the shots set. Shots reach the camera only through
 * camPos, camLook, drive and snap, and move the character with Put or teleports. The character's
 * renderers, the hud, god mode, RuneReveal.Muted and, for the altar film, ghost mode are taken
 * over at the start and handed back in OnDestroy, so destroying the object at any moment restores
 * them; while a film runs, three Harmony prefixes keep MessageHud messages off screen.
 */
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using PassiveTree.UI;
using UnityEngine;

namespace PassiveTree.Encounters.Mirror
{
    /// <summary>
    /// Films the mirrors for a trailer, with the hud and the character hidden and the camera on shots of its own: a
    /// mirror raised in the world with a horde behind it, a boss's Reflection, a harvest, the totems taken at the
    /// bosses' altars and a last mirror that holds every boss.  <see cref="BeginBlight"/> films a Blight Mist altar instead.
    /// </summary>
    [DefaultExecutionOrder(32000)]
    public sealed class MirrorFilm : MonoBehaviour
    {
        /// <summary>
        /// The one running film. Unity's bool conversion treats a destroyed object as absent, so On
        /// and the guards in Begin, BeginBlight and Stop turn false once the object is destroyed.
        /// </summary>
        static MirrorFilm one;
        public static bool On => one;

        /// <summary>the same kind of film, but of a Blight Mist's altar - pt_blight film stop ends it at once</summary>
        public static string BeginBlight(Player p)
        {
            if (one) return "a film runs already (pt_blight film stop)";
            if (!p) return "no character";
            one = new GameObject("PoV_MirrorFilm").AddComponent<MirrorFilm>();
            one.pl = p; one.blight = true;
            return "the altar's film starts in 3 s: start recording; it ends by itself in about 80 s (pt_blight film stop - at once)";
        }

        /// <summary>
        /// Uses the same guards as BeginBlight; pl is set straight after AddComponent and before
        /// Start runs, and every shot depends on it.
        /// </summary>
        public static string Begin(Player p)
        {
            if (one) return "the film runs already (pt_mirror film stop)";
            if (!p) return "no character";
            one = new GameObject("PoV_MirrorFilm").AddComponent<MirrorFilm>();
            one.pl = p;
            return "the film starts in 3 s: start recording; it ends by itself (pt_mirror film stop - at once)";
        }

        /// <summary>
        /// Destroying the object ends its coroutines with it and runs OnDestroy, which puts back
        /// what the film changed.
        /// </summary>
        public static string Stop()
        {
            if (!one) return "no film runs";
            Destroy(one.gameObject);
            return "the film stopped";
        }

        /// <summary>
        /// Fixed at creation: it picks the branch in Start and decides whether OnDestroy restores
        /// ghost mode.
        /// </summary>
        bool blight;
        /// <summary>
        /// Written only by BlightAltarShot, the only shot that changes ghost mode.
        /// </summary>
        bool ghostWas;
        Player pl;

        // the film's own hand on the camera: after everything else in the frame the main camera is put where the shot
        // wants it, eased there unless the shot snaps, and pulled in front of any wall between it and what it looks at
        void LateUpdate()
        {
            // Catches renderers that turn on after the first Hide, checking at most every half
            // second. hideAt starts at zero, so the first frame hides at once.
            if (pl && Time.time >= hideAt) { hideAt = Time.time + hideEvery; Hide(); }
            // Forced every frame rather than once, so the hud stays hidden even if something else
            // shows it again; the earlier value waits in hudWas.
            if (Hud.instance) Hud.instance.m_userHidden = true;
            var cam = Utils.GetMainCamera();
            // Until a shot has aimed, drive is false and the game's own camera is left alone.
            if (!drive || !cam) return;
            // A cut places the camera at once and clears the flag, so the following frames ease
            // from there.
            if (snap) { sPos = camPos; sLook = camLook; snap = false; }
            else
            {
                // Frame-rate independent easing: k = 1 - e^(-3.5·dt). At 60 fps dt is about
                // 0.0167, so k is about 0.057, and after one second of frames about 97% of the gap
                // is closed at any frame rate. Unscaled time keeps the easing going whatever the
                // time scale.
                var k = 1 - Mathf.Exp(-Time.unscaledDeltaTime * 3.5f);
                sPos = Vector3.Lerp(sPos, camPos, k);
                sLook = Vector3.Lerp(sLook, camLook, k);
            }
            var pos = sPos;
            var back = sPos - sLook;
            var len = back.magnitude;
            // A 0.35 m sphere is cast from the looked-at point back toward the camera. If it meets
            // solid geometry, the camera moves to 0.4 m short of the hit, but never closer than
            // 1.2 m to the target. For example, a wall 3 m behind the target on an 8 m arm puts
            // the camera 2.6 m out. Arms of 0.5 m or less skip the test.
            if (len > 0.5f && Physics.SphereCast(sLook, 0.35f, back / len, out var hit, len, Solid, QueryTriggerInteraction.Ignore))
                pos = sLook + back / len * Mathf.Max(1.2f, hit.distance - 0.4f);
            var look = sLook - pos;
            // Stops LookRotation from getting a zero vector when the camera sits on its target.
            if (look.sqrMagnitude < 0.001f) look = Vector3.forward;
            cam.transform.SetPositionAndRotation(pos, Quaternion.LookRotation(look));
        }

        /// <summary>
        /// Cached mask, built on first use; zero means not yet built.
        /// </summary>
        static int solid;
        static int Solid => solid != 0 ? solid
            : solid = LayerMask.GetMask("Default", "static_solid", "terrain", "Default_small", "piece", "vehicle");

        // the character is hidden again every so often, for renderers that turn on later
        const float hideEvery = 0.5f;
        /// <summary>
        /// Next time Hide runs; see hideEvery.
        /// </summary>
        float hideAt;
        /// <summary>where the shot wants the camera, and what it looks at</summary>
        Vector3 camPos, camLook;
        // where the camera is, easing after camPos and camLook
        Vector3 sPos, sLook;
        /// <summary>
        /// Set by Aim and Dolly and never cleared, so once the film has aimed it holds the camera
        /// until the object is gone.
        /// </summary>
        bool drive;
        /// <summary>what the film turns off, put back when it ends</summary>
        bool hudWas, godWas, runeMuted;
        /// <summary>
        /// Includes inactive children and records only renderers it turned off itself. OnDestroy
        /// then re-enables exactly those and leaves renderers that were already off as they were.
        /// </summary>
        void Hide()
        {
            foreach (var r in pl.GetComponentsInChildren<Renderer>(true))
                if (r && r.enabled) { r.enabled = false; hidden.Add(r); }
        }
        /// <summary>
        /// A renderer is added only while it is enabled, so one that stays off is not added twice.
        /// </summary>
        readonly List<Renderer> hidden = new();

        // a point set on the ground, raised by lift
        static Vector3 Ground(Vector3 at, float lift = 0)
        {
            // Without a zone system or a known ground height, the point keeps its own y.
            if (ZoneSystem.instance is var z && z && z.GetGroundHeight(at, out var h)) at.y = h;
            return at + Vector3.up * lift;
        }

        // the camera h above the ground at a point, never below floor
        void Aim(Vector3 at, float h, Vector3 look, float floor = float.MinValue)
        {
            // The floor keeps a camera from dropping below a given height. Orbit passes the
            // centre's y + 1, so over ground that falls away the camera still stays a metre above
            // the centre.
            var sp = Ground(at, h); sp.y = Mathf.Max(sp.y, floor);
            camPos = sp; camLook = look; drive = true;
        }

        /// <summary>
        /// Horizontal angle in degrees, measured from +x toward +z, matching the cos-for-x,
        /// sin-for-z arcs in Orbit and the altar shot. For example, from the origin to (0,0,5)
        /// gives 90.
        /// </summary>
        static float Yaw(Vector3 from, Vector3 to)
        {
            var d = to - from;
            return Mathf.Atan2(d.z, d.x) * Mathf.Rad2Deg;
        }

        /// <summary>the camera on an arc around a point, for <paramref name="secs"/> or until
        ///     <paramref name="until"/> says so</summary>
        IEnumerator Orbit(System.Func<Vector3> centre, float r0, float r1, float h,
                          float a0, float a1, float secs, float lookUp = 1.4f, System.Func<bool> until = null)
        {
            // Angle and radius move together along a smoothstep of elapsed time, so the arc starts
            // and ends slowly; halfway through secs, u is 0.5, giving the middle angle and radius.
            // centre is read each frame, so a moving subject is followed. The orbit ends after
            // secs, or as soon as until returns true, leaving the camera where it got to.
            var t0 = Time.time;
            while (Time.time - t0 < secs && (until == null || !until()))
            {
                var u = Mathf.SmoothStep(0, 1, (Time.time - t0) / secs);
                var ang = Mathf.Lerp(a0, a1, u) * Mathf.Deg2Rad;
                var r = Mathf.Lerp(r0, r1, u);
                var c = centre();
                // The camera stands h above the ground at the arc point, but at least a metre
                // above the centre, and looks lookUp above the centre.
                Aim(c + new Vector3(Mathf.Cos(ang), 0, Mathf.Sin(ang)) * r, h, c + Vector3.up * lookUp, c.y + 1);
                yield return null;
            }
        }

        /// <summary>
        /// Writes camPos directly, without ground height, so from and to must already be placed.
        /// The look target is read each frame, and LateUpdate still eases the move.
        /// </summary>
        IEnumerator Dolly(Vector3 from, Vector3 to, System.Func<Vector3> look, float secs)
        {
            var t0 = Time.time;
            while (Time.time - t0 < secs)
            {
                var u = Mathf.SmoothStep(0, 1, (Time.time - t0) / secs);
                camPos = Vector3.Lerp(from, to, u);
                camLook = look();
                drive = true;
                yield return null;
            }
        }

        /// <summary>
        /// Sets both the transform and the rigidbody and zeroes velocity, then calls SyncTransforms
        /// so physics queries in the same frame see the new position. A facing with no horizontal
        /// part leaves the rotation alone.
        /// </summary>
        void Put(Vector3 at, Vector3 face)
        {
            at = Ground(at, 0.05f);
            pl.transform.position = at;
            face.y = 0; if (face.sqrMagnitude > 0.01f) { pl.transform.rotation = Quaternion.LookRotation(face.normalized); pl.SetLookDir(face.normalized, 0); }
            var rb = pl.GetComponent<Rigidbody>();
            if (rb) { rb.position = at; rb.velocity = Vector3.zero; }
            Physics.SyncTransforms();
        }
        /// <summary>
        /// Stands the character at the current set's origin, facing F.
        /// </summary>
        void Home() => Put(O, F);
        /// <summary>
        /// O and F are the current set's origin and flat facing, and Side is F turned to the right.
        /// home and homeF keep the very first O and F for the last mirror.
        /// </summary>
        Vector3 O, F, Side, home, homeF;

        // the mirror's living characters, players aside - read from a copy, as slaying them changes the list
        static IEnumerable<Character> Of() { foreach (var c in new List<Character>(Character.GetAllCharacters())) if (c && !c.IsDead() && !(c is Player) && MirrorRules.OfMirror(c)) yield return c; }

        /// <summary>
        /// Waits after seconds, then slays the non-boss mirror character nearest the character, one
        /// every every seconds, until the caller's flag flips. Bosses are left for their own shots.
        /// </summary>
        IEnumerator Reaper(float every, float after, System.Func<bool> until)
        {
            yield return new WaitForSeconds(after);
            while (!until())
            {
                Character b = null; var best = float.MaxValue;
                foreach (var c in Of()) if (!MirrorBoss.Is(c))
                    { var d = Vector3.Distance(c.transform.position, pl.transform.position); if (d < best) { best = d; b = c; } }
                if (b) MirrorShowcase.Slay(b, pl);
                yield return new WaitForSeconds(every);
            }
        }

        // the camera goes around the mirror first and then walks in through it - so the trailer shows the glass in
        // its own right and the room as the other side of it, and never cuts
        IEnumerator Grow(System.Func<MirrorGlass> glass, float secs)
        {
            // Waits up to 3 s for the glass to appear, since it may not exist on the frame it was
            // spawned; with no glass the shot is skipped.
            MirrorGlass g = null; float t0 = Time.time;
            while (!g && Time.time - t0 < 3) { g = glass(); yield return null; }
            if (!g) yield break;
            // around the glass, starting from the side the film stands on
            var a0 = Yaw(g.Centre, O);
            yield return Orbit(() => Ground(g.transform.position, 0),
                               10, 7.5f, 2, a0 - 55, a0 + 25, secs, 2.4f);
            // then in through it: from seven metres before the glass to just in front of it
            var from = g.transform.position + g.Normal * 7; from = Ground(from, 2.2f);
            // The dolly starts 2.2 m above the ground. Its end, 0.6 m off the glass's centre along
            // its normal, is not grounded.
            yield return Dolly(from, g.Centre + g.Normal * 0.6f, () => g.Centre, 2.4f);
        }

        /// <summary>
        /// Stands the character 1.2 m in front of the glass, facing it, and sends it across through
        /// the passage; snap makes the next aim jump instead of sweeping through the wall. Returns
        /// null with no glass or passage, and otherwise whatever MirrorRoom.Active holds after the
        /// crossing.
        /// </summary>
        MirrorRoom Enter(MirrorGlass g)
        {
            if (!g) return null;
            var p = g.GetComponent<MirrorPassage>();
            if (!p) return null;
            var n = g.Normal;
            Put(g.transform.position + n * 1.2f, -n);
            p.Cross(pl);
            snap = true;
            return MirrorRoom.Active;
        }

        /// <summary>
        /// With no active room it does nothing, and the caller's Home still runs. Otherwise the
        /// pauses let the slaying, clearing and crossing each take effect before the next step.
        /// </summary>
        IEnumerator Out()
        {
            // the room's characters slain, its record cleared, and the character back out through the glass
            var room = MirrorRoom.Active;
            if (!room) yield break;
            foreach (var c in Of()) MirrorShowcase.Slay(c, pl);
            // The record is looked up while the room's glass is still known, before the waits.
            var rec = MirrorEncounter.Of(room.Glass);
            yield return new WaitForSeconds(1.5f);
            if (rec && !rec.Cleared) rec.MarkCleared();
            yield return new WaitForSeconds(1.5f);
            // The glass may be gone by now; then the character is not moved.
            var p = room.Glass ? room.Glass.GetComponent<MirrorPassage>() : null;
            if (p) p.Cross(pl);
            yield return new WaitForSeconds(1.5f);
            // Clears 120 m around wherever the character stands after the crossing.
            MirrorShowcase.ClearAround(pl.transform.position, 120f);
            yield return new WaitForSeconds(0.5f);
        }

        // the glass nearest the point it was raised at
        static MirrorGlass Newest(Vector3 near) => MirrorGlass.Nearest(near);

        /// <summary>
        /// Writes to the plugin log only; with no logger it does nothing.
        /// </summary>
        static void Say(string what) => Plugin.Log?.LogInfo("[Mirror] film: " + what);

        /// <summary>
        /// Runs whether the film ended by itself or was stopped, and puts back what Start recorded.
        /// Horde is set off outright. one is cleared only while it still points here, so another
        /// film's reference is kept.
        /// </summary>
        void OnDestroy()
        {
            foreach (var r in hidden) if (r) r.enabled = true;
            if (Hud.instance) Hud.instance.m_userHidden = hudWas;
            RuneReveal.Muted = runeMuted;
            if (pl) pl.SetGodMode(godWas);
            if (pl && blight) pl.SetGhostMode(ghostWas);
            MirrorFight.Horde = false;
            if (one == this) one = null;
        }

        /// <summary>
        /// Finds an untaken altar within 600 m. If there is none, it raises a mist where the
        /// character stands and polls for up to 20 s. It then teleports near the altar, waits for
        /// the altar object to load and circles it for about a minute.
        /// </summary>
        IEnumerator BlightAltarShot()
        {
            ghostWas = pl.InGhostMode(); pl.SetGhostMode(true);
            var at = Vector3.zero;
            // the nearest altar not yet taken, within 600 m
            Vector3? Altar()
            {
                // The iterative query is pumped in a tight loop until it reports done, capped at 2
                // s of real time, all within one frame.
                var zdos = new List<ZDO>(); var index = 0; var t = Time.realtimeSinceStartup;
                while (!ZDOMan.instance.GetAllZDOsWithPrefabIterative("PT_BlightShrine", zdos, ref index) && Time.realtimeSinceStartup - t < 2) { }
                // Distances are compared in x-z only; the starting bound of 600 keeps farther
                // altars out.
                Vector3? best = null; var near = 600f;
                foreach (var z in zdos)
                    if (z != null && !z.GetBool(BlightShrines.TakenKey, false))
                    {
                        var d = Utils.DistanceXZ(z.GetPosition(), pl.transform.position);
                        if (d < near) { near = d; best = z.GetPosition(); }
                    }
                return best;
            }
            var found = Altar();
            if (!found.HasValue)
            {
                // If no mist can be raised, the reason is logged and shown and the shot ends;
                // Start then destroys the film, which restores everything.
                if (!CorruptZones.Spawn(pl.transform.position, 0, true, out var why))
                {
                    Say("no mist: " + why);
                    pl.Message(MessageHud.MessageType.Center, "no Blight Mist: " + why);
                    yield break;
                }
                Say("a mist raised here for its altars");
                var waited = Time.time;
                while (!found.HasValue && Time.time - waited < 20) { yield return new WaitForSeconds(1); found = Altar(); }
                if (!found.HasValue) { Say("the mist's altars did not come"); yield break; }
            }
            at = found.Value;
            // dir points horizontally from the altar to the character, with world forward when
            // they are within 1 m. The character lands 6 m out on that side, facing the altar.
            var dir = pl.transform.position - at; dir.y = 0;
            if (dir.sqrMagnitude < 1) dir = Vector3.forward;
            dir.Normalize();
            pl.TeleportTo(Ground(at + dir * 6, 0.5f), Quaternion.LookRotation(-dir), true);
            // A half-second wait lets the teleport begin; then the shot waits up to 40 s in all
            // for it to finish.
            var t0 = Time.time;
            yield return new WaitForSeconds(0.5f);
            while (pl.IsTeleporting() && Time.time - t0 < 40) yield return null;
            // the altar itself, once its zone has loaded
            BlightShrines.Shrine shrine = null; t0 = Time.time;
            // Looks for up to 10 s for a Shrine within 3 m (x-z) of the found spot; its exact
            // position then replaces the stored one.
            while (!shrine && Time.time - t0 < 10)
            {
                foreach (var s in FindObjectsByType<BlightShrines.Shrine>(FindObjectsSortMode.None))
                    if (Utils.DistanceXZ(s.transform.position, at) < 3) shrine = s;
                yield return null;
            }
            if (shrine) at = shrine.transform.position;
            // Placed again after loading, in case the ground or the altar position changed the
            // spot.
            Put(at + dir * 6, -dir);
            Hide();
            // The first view is 40° round from the character's side at 9 m. Then come two orbits:
            // 220° closing from 9 to 5.5 m over 50 s, and a 40° rise to 5 m height, widening to 11
            // m, over 14 s; with the pauses that is about 68 s after arrival.
            var yaw = Yaw(at, at + dir) + 40;
            Aim(at + new Vector3(Mathf.Cos(yaw * Mathf.Deg2Rad), 0, Mathf.Sin(yaw * Mathf.Deg2Rad)) * 9, 2.2f, at + Vector3.up * 1.3f, float.MinValue);
            snap = true;
            yield return new WaitForSeconds(3);
            Say("the Altar of the Pact");
            yield return Orbit(() => at, 9, 5.5f, 1.8f, yaw, yaw + 220, 50, 1.3f);
            yield return Orbit(() => at, 5.5f, 11, 5, yaw + 220, yaw + 260, 14, 1.1f);
            yield return new WaitForSeconds(1);
        }

        /// <summary>
        /// The altar variant records and takes over the same state as the main film and hands off
        /// to BlightAltarShot. Otherwise Start runs five numbered sets in order, each placed from O
        /// and F, which the sets move, and the film ends by destroying itself.
        /// </summary>
        IEnumerator Start()
        {
            if (blight)
            {
                hudWas = Hud.instance && Hud.instance.m_userHidden;
                godWas = pl.InGodMode(); pl.SetGodMode(true);
                runeMuted = RuneReveal.Muted; RuneReveal.Muted = true;
                O = pl.transform.position;
                // The forward is flattened, with world forward used when the character looks
                // straight up or down.
                F = pl.transform.forward; F.y = 0; F = F.sqrMagnitude < 0.01f ? Vector3.forward : F.normalized;
                Side = Vector3.Cross(Vector3.up, F);
                Hide();
                yield return BlightAltarShot();
                Destroy(gameObject);
                yield break;
            }

            hudWas = Hud.instance && Hud.instance.m_userHidden;
            godWas = pl.InGodMode(); pl.SetGodMode(true);
            MirrorLooks.Ensure();
            MirrorShowcase.ClearAround(pl.transform.position, 120);
            runeMuted = RuneReveal.Muted; RuneReveal.Muted = true;
            // home and homeF are kept for the last set, since O moves 80 m sideways between sets.
            O = home = pl.transform.position;
            F = pl.transform.forward; F.y = 0; F = F.sqrMagnitude < 0.01f ? Vector3.forward : F.normalized;
            Side = Vector3.Cross(Vector3.up, F);
            homeF = F;
            Hide();

            // First frame: 4 m behind and 2 m beside the character, 3 m up, looking 8 m ahead. It
            // is held for 3 s so recording can start.
            Aim(O - F * 4 + Side * 2, 3, O + F * 8 + Vector3.up * 2, float.MinValue);
            snap = true;
            yield return new WaitForSeconds(3);
            Say("1 a mirror of the world, a horde behind it");

            var at = Ground(O + F * 9, 0);
            MirrorShowcase.ClearAround(at, 80);
            // The mirror stands 9 m ahead, turned back toward the origin; level and born state are
            // set only if the spawn worked.
            var fight = MirrorEncounter.SpawnAt(at, Quaternion.LookRotation(-F).eulerAngles.y);
            if (fight) { fight.SetLevel(MirrorEncounter.LevelFor(at)); fight.SetBorn(); }
            MirrorFight.Horde = true;           // the fight behind this mirror is a horde
            Put(O - F * 6, F);                  // stand back from the mirror as it is raised
            // The camera circles for 8.5 s and then walks in for 2.4 s.
            yield return Grow(() => Newest(at), 8.5f);
            var room = Enter(Newest(at));
            yield return new WaitForSeconds(0.4f);

            if (room)
            {
                // done stops the Reaper after the first orbit. From 9 s in, the Reaper slays one
                // non-boss every 0.55 s.
                var done = false;
                var n = -room.Glass.Normal;
                // Inside, the character stands 7 m from the room's centre on the glass's side,
                // facing the centre.
                Put(room.Centre + n * 7, -n);
                var face = pl.transform.position;
                var aim = Yaw(face, room.Centre);
                StartCoroutine(Reaper(0.55f, 9, () => done));
                // A 200° circle around the character widens from 11 to 14 m over 30 s; once the
                // reaping stops, the camera closes to 9 m over 4 s.
                yield return Orbit(() => pl.transform.position, 11, 14, 4.5f, aim + 40, aim + 240, 30, 1f);
                done = true;
                yield return Orbit(() => pl.transform.position, 14, 9, 3, aim + 240, aim + 280, 4, 1f);
            }
            yield return Out();

            Home();
            Say("2 the altar's mirror, the Reflection");
            // The second set moves 80 m to the right onto unused ground. The harvest moves back
            // the same amount, onto the first set's ground.
            O = Ground(O + Side * 80, 0);
            Home();
            yield return new WaitForSeconds(0.8f);
            at = Ground(O + F * 9, 0);
            MirrorShowcase.ClearAround(at, 80);
            var reflection = MirrorEncounter.SpawnBossMirror(at, Quaternion.LookRotation(-F).eulerAngles.y,
                                                             MirrorEncounter.LevelFor(at), 2);
            if (reflection) reflection.SetBorn();
            Put(O - F * 6, F);
            yield return Grow(() => Newest(at), 7);
            var room2 = Enter(Newest(at));
            yield return new WaitForSeconds(0.4f);
            if (room2)
            {
                var n = -room2.Glass.Normal;
                Put(room2.Centre + n * 9, -n);
                // For up to 12 s, the camera holds a low view 3 m aside and 2 m inward while it
                // waits for the boss to appear.
                Character boss = null; var at0 = Time.time;
                var eye = pl.transform.position + Side * 3 + n * 2;
                while (!boss && Time.time - at0 < 12)
                {
                    foreach (var c in Of()) if (MirrorBoss.Is(c)) boss = c;
                    Aim(eye, 1.6f, room2.Centre + Vector3.up * 2.5f, float.MinValue);
                    yield return null;
                }
                if (boss)
                {
                    var aim2 = Yaw(boss.transform.position, pl.transform.position);
                    // The orbit follows the boss while it exists and falls back to the room's
                    // centre.
                    yield return Orbit(() => boss ? boss.transform.position : room2.Centre,
                                       9, 6.5f, 1.4f, aim2 - 30, aim2 + 60, 16, 2.6f);
                    var slain = Time.time;
                    // Slays again every 0.4 s, for at most 3 s, until the boss is dead or gone.
                    while (boss && !boss.IsDead() && Time.time - slain < 3)
                    {
                        MirrorShowcase.Slay(boss, pl);
                        yield return new WaitForSeconds(0.4f);
                    }
                    // Taken once, so the closing orbit stays in place even after the body is
                    // removed.
                    var last = boss ? boss.transform.position : room2.Centre;
                    yield return Orbit(() => last, 6.5f, 8, 1.6f, aim2 + 60, aim2 + 80, 4.5f, 2);
                }
            }
            yield return Out();

            Home();
            Say("3 harvest");
            O = Ground(O - Side * 80, 0);
            Home(); yield return new WaitForSeconds(1);
            // The shorter KillEvery is used only for the harvest and is set back to 0.55
            // afterwards.
            MirrorShowcase.KillEvery = 0.22f;
            MirrorShowcase.Run(pl, new[] { "harvest", "24" });
            var watcher = Ground(O + F * 14, 0);
            var harvestAim = Yaw(watcher, O);
            // The wide orbit ends after 22 s, or as soon as the object named PoV_MirrorShowHarvest
            // is gone, whichever comes first.
            yield return Orbit(() => watcher, 24, 17, 9, harvestAim - 30, harvestAim + 50, 22, 1f,
                               until: () => GameObject.Find("PoV_MirrorShowHarvest") == null);
            MirrorShowcase.KillEvery = 0.55f;
            yield return Orbit(() => watcher, 17, 9, 3, harvestAim + 50, harvestAim + 70, 3.5f, 1.4f);

            // at each boss's altar the boss is called up and slain, and a totem stands beside it; each totem carries
            // the record of the one before, and the last one stays
            MirrorTotemStand stand = null;
            // Carries each stand's Record into the next stand's spawn; empty for the first.
            string ampTile = "";
            foreach (var it in new[] {
                         ("Eikthyrnir", "Eikthyr"), ("Bonemass", "Bonemass"), ("GoblinKing", "GoblinKing") })
            {
                // Item1 is the location name looked up in the zone system; Item2 is the boss
                // prefab name.
                var world = it.Item1; var bossName = it.Item2;
                Say($"4 {bossName} at {world}");
                // Used when the location is missing: 160 m to the side of O.
                var bowlAt = Ground(O + Side * 160, 0);
                if (ZoneSystem.instance && ZoneSystem.instance.FindClosestLocation(world, pl.transform.position,
                                                                                   out var loc))
                    bowlAt = loc.m_position;
                else
                    Say($"no {world} in this world: the boss is called up here");
                // The character teleports 26 m along F from the altar, facing back toward it,
                // while the camera has already cut to a side view.
                var from = Ground(bowlAt + F * 26, 0);
                Aim(bowlAt + Side * 18 + F * 10, 7, bowlAt + Vector3.up * 3, float.MinValue);
                snap = true;
                pl.TeleportTo(from + Vector3.up * 0.5f, Quaternion.LookRotation(-F), true);
                var t0 = Time.time;
                yield return new WaitForSeconds(0.5f);
                while (pl.IsTeleporting() && Time.time - t0 < 40) yield return null;
                yield return new WaitForSeconds(1.5f);

                // the altar's own bowl calls the boss up if one is near; otherwise the boss is spawned here
                OfferingBowl bowl = null; var best = 70f;
                // Picks the nearest OfferingBowl within 70 m (x-z) whose boss prefab has the
                // wanted name.
                foreach (var ob in FindObjectsOfType<OfferingBowl>())
                {
                    var d = Utils.DistanceXZ(ob.transform.position, bowlAt);
                    if (d < best && ob.m_bossPrefab && Utils.GetPrefabName(ob.m_bossPrefab) == bossName) { best = d; bowl = ob; }
                }
                var spawn = Ground(bowlAt + F * 6, 0);
                if (bowl)
                {
                    // GetSpawnPosition and SpawnBoss are reached through reflection. If reading
                    // the spawn point fails, the default 6 m along F is kept; if spawning fails,
                    // bowl is cleared so the prefab is placed directly instead.
                    try { spawn = (Vector3)AccessTools.Method(typeof(OfferingBowl), "GetSpawnPosition").Invoke(bowl, null); }
                    catch { }
                    bowl.m_spawnBossDelay = 2.5f;
                    try { AccessTools.Method(typeof(OfferingBowl), "SpawnBoss").Invoke(bowl, new object[] { spawn }); }
                    catch (System.Exception e) { Say("bowl: " + e.Message); bowl = null; }
                }
                if (!bowl)
                {
                    // With no bowl, the prefab is placed 0.3 m above the spawn point, facing the
                    // arrival point; an unknown name places nothing.
                    var prefab = ZNetScene.instance.GetPrefab(bossName);
                    if (prefab) Instantiate(prefab, spawn + Vector3.up * 0.3f, Quaternion.LookRotation(from - spawn));
                }
                // The stand goes 9 m from the boss toward the arrival point, turned along that
                // line, after 80 m around it is cleared.
                var towards = from - spawn; towards.y = 0; towards.Normalize();
                var tAt = Ground(spawn + towards * 9, 0);
                var across = Vector3.Cross(Vector3.up, towards);
                MirrorShowcase.ClearAround(tAt, 80);
                stand = MirrorTotemStand.SpawnAt(tAt, Quaternion.LookRotation(towards).eulerAngles.y, 200, ampTile);
                var mid = (spawn + tAt) * 0.5f;

                // For 9 s the camera holds a view 21 m across and 8 m along the line from the
                // midpoint. Each frame it searches for a living boss within 30 m of the spawn
                // until one is found; once a boss is found, the wait ends after 5.5 s.
                Character boss = null; t0 = Time.time;
                while (Time.time - t0 < 9)
                {
                    Aim(mid + across * 21 + towards * 8, 9, mid + Vector3.up * 3, float.MinValue);
                    if (!boss)
                        foreach (var c in Character.GetAllCharacters())
                            if (c && !c.IsDead() && Utils.GetPrefabName(c.gameObject) == bossName && Utils.DistanceXZ(c.transform.position, spawn) < 30) boss = c;
                    if (boss && Time.time - t0 > 5.5f) break;
                    yield return null;
                }
                if (boss)
                {
                    var t1 = Time.time;
                    // Slays every 0.3 s, for at most 3 s, until the boss is dead or gone.
                    while (boss && !boss.IsDead() && Time.time - t1 < 3)
                    {
                        MirrorShowcase.Slay(boss, pl);
                        yield return new WaitForSeconds(0.3f);
                    }
                }
                // Eases from wherever the camera aim was to a view 11 m across and 5 m along from
                // the stand, looking at it.
                yield return Dolly(camPos, Ground(tAt + across * 11 + towards * 5, 5), () => tAt + Vector3.up * 2.4f, 4.5f);
                // The record is read before the stand may be destroyed, so the next stand gets it.
                if (stand) ampTile = stand.Record;
                // Every stand but the GoblinKing one is removed after its shot, with network
                // ownership claimed first, so only the last stand reaches set 5.
                if (world != "GoblinKing" && stand)
                {
                    var nv = stand.GetComponent<ZNetView>();
                    if (nv && nv.IsValid()) { nv.ClaimOwnership(); ZNetScene.instance.Destroy(stand.gameObject); }
                    stand = null;
                }
            }

            Say("5 the totem taken up, the bosses' mirror");
            // Without a stand, the orbit centre falls back to 8 m ahead of the character.
            var tp = stand ? stand.transform.position : Ground(pl.transform.position + F * 8, 0);
            if (stand)
            {
                // The character interacts with the last stand while the camera swings 70° around
                // it for 5 s.
                stand.Interact(pl, false, false);
                yield return Orbit(() => tp, 8, 6, 2.2f, Yaw(tp, pl.transform.position) - 40,
                                   Yaw(tp, pl.transform.position) + 30, 5, 2.6f);
            }
            // the totem the stand dropped is not left lying there
            foreach (var item in new List<ItemDrop>(ItemDrop.s_instances))
                if (item && Utils.GetPrefabName(item.gameObject) == "PT_MirrorTotem" && Utils.DistanceXZ(item.transform.position, tp) < 15)
                {
                    // The list is copied before the loop, so destroying drops cannot disturb the
                    // enumeration. Each PT_MirrorTotem drop within 15 m is destroyed after
                    // claiming ownership.
                    var nv = item.GetComponent<ZNetView>();
                    if (nv && nv.IsValid()) { nv.ClaimOwnership(); ZNetScene.instance.Destroy(item.gameObject); }
                }
            // The camera cuts to 30 m straight above home, looking down, while the character
            // teleports back.
            Aim(home, 30, home, float.MinValue);
            snap = true;
            pl.TeleportTo(home + Vector3.up * 0.5f, Quaternion.LookRotation(homeF), true);
            var t2 = Time.time;
            yield return new WaitForSeconds(0.5f);
            while (pl.IsTeleporting() && Time.time - t2 < 40) yield return null;
            yield return new WaitForSeconds(1.2f);

            // the last mirror, at home: every boss the game has, the last one a level higher
            O = home; F = homeF; Side = Vector3.Cross(Vector3.up, F);
            Home();
            at = Ground(O + F * 9, 0);
            // The last mirror faces the character, using -F when the two points coincide.
            var toMe = O - at; toMe.y = 0;
            if (toMe.sqrMagnitude < 0.01f) toMe = -F;
            var level = MirrorEncounter.LevelFor(at);
            var roster = new List<MirrorTotem.One>();
            // Only boss prefabs the scene knows are added. Only the last name in the array gets
            // one extra level, so at level 5 SeekerQueen comes at 6; if SeekerQueen is unknown, no
            // boss gets the extra level.
            var bosses = new[] { "Eikthyr", "gd_king", "Bonemass", "Dragon", "GoblinKing", "SeekerQueen" };
            for (var i = 0; i < bosses.Length; i++)
                if (ZNetScene.instance.GetPrefab(bosses[i]))
                    roster.Add(new MirrorTotem.One { Prefab = bosses[i], Level = level + (i == bosses.Length - 1 ? 1 : 0), Stars = 0 });
            MirrorShowcase.ClearAround(at, 80);
            var finale = MirrorEncounter.SpawnAt(at, Quaternion.LookRotation(toMe.normalized).eulerAngles.y);
            if (finale)
            {
                finale.SetLevel(level);
                finale.SetRoster(MirrorTotem.Write(roster));
                finale.SetGear("");
                finale.SetBorn();
                // Set only when the last mirror was actually spawned.
                MirrorFight.Rush = true;
            }
            yield return Grow(() => Newest(at), 6);
            room = Enter(Newest(at));
            yield return new WaitForSeconds(0.6f);

            // Waits up to 4 s for any MirrorEventTotem in the scene.
            MirrorEventTotem totem = null; var t3 = Time.time;
            while (!totem && Time.time - t3 < 4)
            {
                totem = FindObjectOfType<MirrorEventTotem>();
                yield return null;
            }
            if (room && totem)
            {
                var tq = totem.transform.position;
                var away = room.Glass.transform.position - tq; away.y = 0; away.Normalize();
                // The character stands 26 m from the totem on the glass's side, facing it.
                Put(tq + away * 26, -away);
                var ty = Yaw(tq, pl.transform.position);
                yield return Orbit(() => tq, 16, 15, 6, ty - 30, ty - 20, 2, 2.4f);
                // The interaction comes between a short 10° orbit and a 20 s, 80° pull-back to 22
                // m.
                totem.Interact(pl, false, false);
                MirrorEncounter.Of(room.Glass);
                yield return Orbit(() => tq, 15, 22, 8, ty - 20, ty + 60, 20, 2.5f);
            }
            yield return Out();
            Say("the end");
            Destroy(gameObject);
        }

        /// <summary>
        /// Starts true, so the film's first aim places the camera at once. Every cut sets it again,
        /// and LateUpdate clears it after use.
        /// </summary>
        bool snap = true;  // the next aim puts the camera there at once instead of easing it there

        /// <summary>
        /// Each prefix returns false while a film runs, which tells Harmony to skip the original
        /// MessageHud method. This keeps centre messages, biome notices and unlock messages off the
        /// recording.
        /// </summary>
        [HarmonyPatch(typeof(MessageHud), "ShowMessage")]
        static class NoMessage { static bool Prefix() => !On; }

        [HarmonyPatch(typeof(MessageHud), "ShowBiomeFoundMsg")]
        static class NoBiome { static bool Prefix() => !On; }

        [HarmonyPatch(typeof(MessageHud), "QueueUnlockMsg")]
        static class NoUnlock { static bool Prefix() => !On; }
    }
}
