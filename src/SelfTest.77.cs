/*
 * Runs as coroutines that drive the player, the scripted camera and spawned encounter objects to
 * test NPCs in the live world, logging each check as pass or fail. NorthRosterStep only reads the
 * Deep North roster. WandLookStep moves the player to the arena, clears it, calls NpcCleanSpot to
 * relocate, raises a wanderer and passes him through NpcShot, NpcWalk, NpcFilm, NpcBodyChecks and
 * NpcHover. Those helpers share the static RagnCam fields: Shoulder, At and Look are set before a
 * shot, so call order matters. WandererDirector.Paused and the spawned ZDO are restored or
 * destroyed in a finally block, even when the step ends early.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using PassiveTree.Encounters;
using PassiveTree.Encounters.HallMaps;
using Splatform;
using UnityEngine;

namespace PassiveTree
{
    // NPC self tests: a clean spot away from encounter objects and built pieces, each NPC filmed
    // from several angles and distances with rig info logged, and its body, hover and gestures checked.
    public static partial class SelfTest
    {
        // The Deep North roster straight from RunicBiomeKin, no arena: the five new kinds present
        // and no Writhan left.
        private static IEnumerator NorthRosterStep(Player p)
        {
            // Paired with ErrStop on the last line, so the error report covers only this step.
            ErrStart();
            int bad = 0;
            // Wraps Ac so that every failure also counts toward the local bad tally used in the
            // summary line.
            void Check(bool ok, string what)
            {
                Ac(ok, what);
                if (!ok) { bad++; }
            }
            // Each entry reads "prefab<-species", so the Writhan search covers both the prefab
            // name and the species name, while the kind search below matches on the prefab prefix.
            var roster = RunicBiomeKin.RosterOf(Heightmap.Biome.DeepNorth).Select(g => Utils.GetPrefabName(g) + "<-" + RunicBiomeKin.Species(g)).ToList();
            bool noWrit = !roster.Any(n => n.Contains("Writhan"));
            int found = 0;
            string[] want = { "Elaking", "Skeleton_DeepNorth", "Frysling", "JotunWarrior", "JotunWitch" };
            foreach (var id in want)
            {
                // A kind counts once however many prefabs share its prefix, so found never exceeds
                // five; for example "Skeleton_DeepNorth" needs a prefab beginning with
                // "PT_Runic_Skeleton_DeepNorth".
                if (roster.Any(n => n.StartsWith("PT_Runic_" + id))) { found++; }
            }
            // Passes only when all five kinds are present and no entry mentions Writhan anywhere.
            Check(noWrit && found == 5, $"Deep North roster: {string.Join(AgComma, roster)} (new kinds found {found}/5, Writhan gone {noWrit})");
            Line("  northroster: " + (bad == 0 ? "OK" : bad + " problem(s)"));
            Line("  errors: " + ErrStop());
            yield break;
        }

        // Land for an NPC test: rings of 25 m around the player, up to 400 m, for generated ground
        // at least `clear` metres from any encounter object or player-built piece, flat enough for
        // the footprint and with nothing solid within `view` metres. The player is moved there.
        private static IEnumerator NpcCleanSpot(Player p, string tag, float clear = 60f, float footprint = 7f, float view = 12f)
        {
            // Collected once before the scan; with an empty list Nearest returns float.MaxValue
            // and AgNone, so every probe passes the clearance test.
            var busy = new List<(Vector3 pos, string what)>();
            float Nearest(Vector3 from, out string name)
            {
                float best = float.MaxValue;
                name = AgNone;
                foreach (var b in busy)
                {
                    float d = Vector3.Distance(from, b.pos);
                    if (d < best) { best = d; name = b.what; }
                }
                return best;
            }

            // The player's own networked object is skipped so that it never counts as busy ground.
            foreach (var nv in UnityEngine.Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None))
            {
                if (nv == null || !nv.IsValid() || nv.GetComponent<Player>() != null) { continue; }
                string name = nv.gameObject.name;
                // Encounter objects are recognised by the PoV_ prefix; any other object counts
                // only as a Piece whose creator id is non-zero, so pieces that have no creator are
                // ignored.
                if (name.StartsWith("PoV_"))
                {
                    busy.Add((nv.transform.position, name.Replace("(Clone)", "")));
                }
                else
                {
                    var piece = nv.GetComponent<Piece>();
                    if (piece != null && piece.GetCreator() != 0L)
                    {
                        busy.Add((nv.transform.position, "piece " + name.Replace("(Clone)", "")));
                    }
                }
            }

            Vector3 start = p.transform.position;
            Vector3 spot = start;
            bool found = false;
            // Ring 0 is one probe at the player, then sixteen rings from 25 to 400 m with twelve
            // probes each, 193 probes at most; nearer rings come first and the first passing probe
            // wins.
            for (float r = 0f; r <= 400f && !found; r += 25f)
            {
                for (int k = 0; k < (r == 0f ? 1 : 12) && !found; k++)
                {
                    // Yaw steps of 30° rotate world forward: k = 3 at r = 50 probes 50 m along
                    // world +X.
                    Vector3 probe = start + Quaternion.Euler(0f, k * 30f, 0f) * Vector3.forward * r;
                    // The cheap tests run first, so Encounter.Ground is only called on generated
                    // land far enough from every busy object.
                    if (!Encounter.Generated(probe) || Nearest(probe, out _) < clear) { continue; }
                    // A fixed seed of 1 makes the ground search give the same result on every run.
                    Vector3? ground = Encounter.Ground(probe, 0f, footprint, 1, new System.Random(1), ArenaFlat, 0f, false);
                    if (ground.HasValue && !Encounter.Obstructed(probe, view, false))
                    {
                        spot = ground.Value;
                        found = true;
                    }
                }
            }

            // Measured even when nothing is found, so the log always reports how crowded the
            // starting point was.
            float here = Nearest(start, out string hereWhat);
            if (!found)
            {
                Line($"  ! {tag}: no clean land within 400 m (Encounter.Ground + nothing solid within {view} m) - staying ({here:0} m from {hereWhat})");
                yield break;
            }
            float near = Nearest(spot, out string nearWhat);
            Line($"  {tag}: clean spot {Vector3.Distance(start, spot):0} m from the arena (Encounter.Ground footprint {footprint} m, nothing solid within {view} m); {busy.Count} encounter objects/pieces around, the nearest {near:0} m away ({nearWhat}); at the arena the nearest was {here:0} m ({hereWhat})");
            // When the ring-0 probe succeeds the spot is within a metre of the start, and the
            // player is not moved.
            if (Vector3.Distance(start, spot) > 1f)
            {
                // The player is dropped half a metre above the spot with his body put to sleep,
                // then placed again 0.1 m above the solid height read afterwards; if no solid
                // height is found he keeps the first position.
                Move(p, spot + Vector3.up * 0.5f);
                p.m_body?.Sleep();
                yield return W(2.5f);
                if (ZoneSystem.instance.GetSolidHeight(p.transform.position, out float gy))
                {
                    Move(p, new Vector3(spot.x, gy + 0.1f, spot.z));
                }
                yield return W(0.5f);
            }
        }

        // Every solid collider on the lines from the camera to the NPC at the given heights (the
        // NPC, its own parts and the player excluded).
        private static List<string> NpcBlockers(Transform npc, Vector3 from, float[] heights)
        {
            // Can hold the same collider several times, once per height and per hit, which is why
            // the log applies Distinct.
            var bad = new List<string>();
            foreach (var hh in heights)
            {
                var to = npc.position + Vector3.up * hh - from;
                // Every layer is tested and triggers are ignored; stopping 0.25 m short of the aim
                // point keeps hits at the target point itself out of the list.
                foreach (var h in Physics.RaycastAll(from, to.normalized, to.magnitude - 0.25f, ~0, QueryTriggerInteraction.Ignore))
                {
                    var c = h.collider.transform;
                    // Colliders on the NPC, on its children or on any player are not counted as
                    // blockers.
                    if (c == npc || c.IsChildOf(npc) || h.collider.GetComponentInParent<Player>() != null) { continue; }
                    bad.Add($"{c.root.name}/{h.collider.name}@{hh:0.0}");
                }
            }
            return bad;
        }

        // One shot at an angle from the way the NPC faces. The camera tries each distance and
        // height until the NPC is in clear sight, otherwise it takes the least blocked spot, and
        // logs whatever still stands between.
        private static IEnumerator NpcShot(Player p, Transform npc, Transform faceOf, string name, float angle, float eye,
            float[] dists, float aimY, float behind, float[] see)
        {
            // Flattened so that the angle is a yaw around the NPC: 0 is in front, 90 beside and
            // 180 behind.
            var fwd = faceOf.forward; fwd.y = 0f; fwd.Normalize();
            var dir = Quaternion.Euler(0f, angle, 0f) * fwd;
            var best = Vector3.zero; List<string> bestBad = null;
            bool clear = false;
            foreach (var d in dists)
            {
                // Each distance is tried at eye height, raised by ArenaBumpsMax, then lowered by
                // 0.15 m; with three distances that is up to nine spots, and the scan stops at the
                // first one with no blockers.
                foreach (var bump in new[] { 0f, ArenaBumpsMax, -0.15f })
                {
                    var at = npc.position + dir * d + Vector3.up * (eye + bump);
                    var b = NpcBlockers(npc, at, see);
                    // The strict comparison keeps the earliest spot when two spots have the same
                    // number of blockers.
                    if (bestBad == null || b.Count < bestBad.Count) { best = at; bestBad = b; }
                    if (b.Count == 0) { clear = true; break; }
                }
                if (clear) { break; }
            }
            // The player stands `behind` metres further out along the camera line, 16 m in every
            // call, at NPC height unless the ground there lies within 5 m of it.
            var pos2 = best + (best - npc.position).normalized * behind;
            pos2.y = npc.position.y;
            if (ZoneSystem.instance.GetSolidHeight(pos2, out float gy) && Mathf.Abs(gy - npc.position.y) < 5f) { pos2.y = gy; }
            Move(p, pos2 + Vector3.up * 0.1f);
            p.m_body?.Sleep();
            p.SetLookDir((npc.position - pos2).normalized, 0f);
            // Fixed-camera mode: position and aim are set before the camera is switched on.
            RagnCam.Shoulder = false;
            RagnCam.At = best;
            RagnCam.Look = npc.position + Vector3.up * aimY;
            RagnCam.On = true;
            yield return W(0.9f);
            yield return Shot(name, 0.2f);
            var rig = npc.GetComponentInChildren<NpcRig>();
            // Camera distance and height are given relative to the NPC's root.
            Line($"  {name}: camera {Vector3.Distance(best, npc.position):0.0} m at {best.y - npc.position.y:0.00} m, {(bestBad.Count == 0 ? "clear sight" : "blocked by " + string.Join(AgComma, bestBad.Distinct()))}; {(rig != null ? rig.Info() : "-")}");
        }

        // The player stepped half a metre at a time along a line from the NPC, on the ground where
        // there is any, looking at the NPC when walking towards it and away from it when leaving.
        private static IEnumerator NpcWalk(Player p, Transform npc, Vector3 dir, float from, float to, float pause = 0.15f)
        {
            // The sign of the step follows the direction: 14 to 2.6 visits 14, 13.5 … 3.0, which
            // is 23 stops, because 2.5 is already past the end.
            float stepLen = to >= from ? 0.5f : -0.5f;
            for (float d = from; stepLen > 0f ? d <= to : d >= to; d += stepLen)
            {
                var spot = npc.position + dir * d;
                // Ground more than 5 m from the NPC's height, such as a roof or a cliff, is
                // ignored and the NPC's height is used instead.
                if (ZoneSystem.instance.GetSolidHeight(spot, out float gy) && Mathf.Abs(gy - npc.position.y) < 5f) { spot.y = gy; } else { spot.y = npc.position.y; }
                Move(p, spot + Vector3.up * 0.1f);
                p.m_body?.Sleep();
                var toN = npc.position - spot; toN.y = 0f;
                // A negative step means walking toward the NPC, so the player looks at him;
                // otherwise the player looks away.
                p.SetLookDir(stepLen < 0f ? toN.normalized : -toN.normalized, 0f);
                yield return W(pause);
            }
        }

        // A series of shots in quick succession, then the rig's state logged.
        private static IEnumerator NpcFilm(Transform npc, string name, int frames, float every)
        {
            // Checked both before and after the burst, because the NPC can be destroyed while the
            // shots are being taken.
            if (npc == null) { Ac(false, name + ": the NPC is gone"); yield break; }
            // Frames are named with two digits, for example wandlook-greet-00 to
            // wandlook-greet-09.
            for (int i = 0; i < frames; i++) { yield return Shot($"{name}-{i:00}", every); }
            if (npc == null) { Ac(false, name + ": the NPC is gone"); yield break; }
            var rig = npc.GetComponentInChildren<NpcRig>();
            Line($"  {name}: {(rig != null ? rig.Info() : "-")}");
        }

        // What an NPC body must be: a human animator with a controller, the target height,
        // facing the way its NPC faces, feet on the ground, a supported shader and no metal.
        private static void NpcBodyChecks(Transform npc, NpcBody.Spec spec)
        {
            var rig = npc.GetComponentInChildren<NpcRig>();
            var anim = rig != null ? rig.GetComponent<Animator>() : null;
            // Passes only with a humanoid animator that also has a runtime controller.
            bool sameAnim = rig != null && anim != null && anim.isHuman && anim.runtimeAnimatorController != null;
            Ac(sameAnim, $"own body ({spec.Dir}): human {anim?.isHuman}, avatar {anim?.avatar?.name}, controller {anim?.runtimeAnimatorController?.name} (from {spec.Source}), scale {spec.Scale:0.00}");
            // Without a rig only the first check is logged; the height, feet and material checks
            // are skipped, not failed.
            if (rig == null) { return; }
            var b = rig.WorldBounds();
            // feet is the lowest point of the body's bounds relative to the NPC root; it must fall
            // between -0.15 and 0.1 m.
            float h = b.size.y, feet = b.min.y - npc.position.y;
            var now = rig.Current();
            // Outside "Map Idle" the height must be within 0.15 m of the target; in that state a
            // body up to 0.25 m shorter also passes, so with a 1.80 m target a 1.60 m body passes
            // only there.
            Ac(Mathf.Abs(h - spec.Height) < 0.15f || (now.StartsWith("Map Idle") && h > spec.Height - 0.25f && h <= spec.Height + 0.15f), $"height {h:0.00} m in {now} (target {spec.Height} standing)");
            Ac(rig.FacingDot > 0.5f || rig.FacingDot > 1.5f, $"the body faces the way its NPC faces (dot {rig.FacingDot:0.00}, turned {rig.Turned})");
            Ac(feet > -0.15f && feet < 0.1f, $"feet on the ground: lowest point {feet:0.00} m");
            var smr = rig.GetComponentInChildren<SkinnedMeshRenderer>();
            var mat = smr != null ? smr.sharedMaterial : null;
            Line("  material: " + RagnModel.MaterialInfo(mat));
            bool shaded = mat != null && mat.shader != null && mat.shader.isSupported;
            Ac(shaded, $"shader {mat?.shader?.name} supported {mat?.shader?.isSupported}, texture {mat?.mainTexture?.name} {mat?.mainTexture?.width}");
            // Each property is checked only if the material has it: the metallic map must be the
            // texture named PoV_Black and the metallic value must be exactly zero.
            Ac(mat != null && (!mat.HasProperty("_MetallicGlossMap") || mat.GetTexture("_MetallicGlossMap")?.name == "PoV_Black") && (!mat.HasProperty("_Metallic") || mat.GetFloat("_Metallic") == 0f), "no metal on the body (black mask, metallic 0)");
        }

        // What the camera's look ray meets (the first five hits by distance) and whether the
        // player's hover object is the NPC.
        private static void NpcHover(Player p, Transform npc, string what)
        {
            var target = p.GetHoverObject();
            GameCamera cam = GameCamera.instance;
            // The ray uses the player's interact mask, reaches 50 m and keeps the five nearest
            // hits.
            IEnumerable<string> look = Physics.RaycastAll(cam.transform.position, cam.transform.forward, 50f, (int)p.m_interactMask).OrderBy(x => x.distance).Take(5).Select(x => $"{x.collider.transform.root.name}/{x.collider.name} {x.distance:0.0} m");
            Line("  hover ray: " + string.Join(" | ", look));
            // Passes when the hover object is the NPC's root or any of its children.
            Ac((target != null && target.transform.IsChildOf(npc)) || target == npc.gameObject, $"hover finds {what}: " + (target != null ? $"{target.transform.root.name}/{target.name}" : "nothing"));
        }

        // The wanderer raised beside the player on clean land: filmed from several sides, greeting
        // as the player walks up, answering Use with a talking gesture, and watched as the player
        // walks away.
        private static IEnumerator WandLookStep(Player p)
        {
            ErrStart();
            // Zeroed here so the failure count read in the finally block starts with this step.
            acBad = 0;
            Clear(p);
            p.SetGodMode(true);
            yield return ToArena(p);
            NoMobs(p.transform.position);
            RagnClean(p.transform.position);
            // Wanderers within 80 m are removed first, so that no other wanderer appears in the
            // shots or catches the hover.
            foreach (var stray in Wanderer.All.ToArray())
            {
                if (stray != null && Vector3.Distance(stray.transform.position, p.transform.position) < 80f && stray.View != null)
                {
                    EncounterWorld.Destroy(stray.View.GetZDO());
                }
            }
            // A smaller footprint (2 m) and view radius (9 m) than the defaults are used for this
            // step.
            yield return NpcCleanSpot(p, "wandlook", 60f, 2f, 9f);
            NoMobs(p.transform.position);
            // Paused for the whole test and released again in the finally block.
            WandererDirector.Paused = true;
            Showcase show = new Showcase(true);
            // Declared outside the try block so that the finally block can destroy the wanderer on
            // every exit path.
            ZDO wz = null;
            try
            {
                Vector3 fw = Fw(p);
                Vector3 home = p.transform.position;
                // The wanderer is raised eight paces ahead, facing the player.
                Vector3 gspot = p.transform.position + fw * 8f;
                if (ZoneSystem.instance.GetSolidHeight(gspot, out float gy)) { gspot.y = gy; }
                // The yaw of LookRotation(-fw) turns the wanderer to face the player.
                wz = EncounterWorld.Create("PoV_Wanderer", gspot, Quaternion.LookRotation(-fw).eulerAngles.y);
                Wanderer w = null;
                // The counter advances 0.25 per pass, so there are at most 24 passes; the spawned
                // wanderer is found by its ZDO and not by position.
                for (float t = 0f; t < 6f && w == null; t += 0.25f)
                {
                    w = Wanderer.All.FirstOrDefault(x => x != null && x.View != null && x.View.IsValid() && x.View.GetZDO() == wz);
                    yield return W(0.25f);
                }
                Ac(w != null, "the wanderer stands at the arena");
                // Leaving here still runs the finally block, which destroys the ZDO and unpauses
                // the director.
                if (w == null) { yield break; }
                yield return W(1.5f);
                Transform npc = w.transform;
                NpcRig rig = npc.GetComponentInChildren<NpcRig>();
                NpcActor actor = npc.GetComponentInChildren<NpcActor>();
                RagnCam.Who = p;
                RagnCam.Ragn = npc;
                NpcBodyChecks(npc, NpcBody.Sagas);
                CapsuleCollider cc = w.GetComponent<CapsuleCollider>();
                Line("  collider: " + (cc != null ? $"capsule h {cc.height:0.00} r {cc.radius:0.00}" : "none"));
                // The rig's parent gives the facing that the shots and walks are measured from;
                // without a rig the wanderer's root is used.
                Transform face = rig != null ? rig.transform.parent : npc;
                yield return W(1.0f);

                // The statue from several sides: front, quarter, side, back and the face.
                float[] far = { 2.8f, 2.4f, 3.3f };
                float[] body = { 0.9f, 1.5f };
                yield return NpcShot(p, npc, face, "wandlook-front", 0f, 1.55f, far, 1.0f, 16f, body);
                yield return NpcShot(p, npc, face, "wandlook-a35", 35f, 1.55f, far, 1.0f, 16f, body);
                yield return NpcShot(p, npc, face, "wandlook-side", 90f, 1.5f, far, 1.0f, 16f, body);
                yield return NpcShot(p, npc, face, "wandlook-back", 180f, 1.6f, far, 1.0f, 16f, body);
                // The face shot is close and slightly off-axis, with one sight line at 1.7 m.
                yield return NpcShot(p, npc, face, "wandlook-face", 8f, 1.75f, new[] { 1.1f, 1.3f }, 1.72f, 16f, new[] { 1.7f });

                // A walk up to him over the shoulder: he greets and stays standing.
                Vector3 dir = face.forward; dir.y = 0f; dir.Normalize();
                RagnCam.Shoulder = true; RagnCam.On = true;
                yield return NpcWalk(p, npc, dir, 14f, 2.6f, 0.2f);
                yield return NpcFilm(npc, "wandlook-greet", 10, 0.25f);
                // Reads the rig's record of played states after the greeting film.
                Ac(rig != null && rig.States.Any(s => s.StartsWith("HaldorGreet")), "greeted (HaldorGreet played)");
                Ac(rig != null && rig.GetComponent<Animator>().GetBool("Stand"), "always standing (Stand=true, no seat on the road)");

                // Conversation seen from behind the player.
                Vector3 toN = npc.position - p.transform.position; toN.y = 0f; toN.Normalize();
                Vector3 right = Vector3.Cross(Vector3.up, toN);
                RagnCam.Shoulder = false;
                RagnCam.At = p.transform.position - toN * 1.9f + right * 0.6f + Vector3.up * 2f;
                RagnCam.Look = npc.position + Vector3.up * 1.2f;
                yield return W(0.8f);
                NpcHover(p, npc, "the wanderer");
                show.Hud(true);
                yield return Shot("wandlook-hover", 0.3f);
                show.Hud(false);

                // Use on the hovered object, as the player's own Interact does it.
                GameObject targ = p.GetHoverObject();
                if (targ == null || (targ != npc.gameObject && !targ.transform.IsChildOf(npc)))
                {
                    Ac(false, "Use skipped: the hovered object is not the wanderer (" + (targ ? targ.transform.root.name : "nothing") + ")");
                }
                else { AccessTools.Method(typeof(Player), "Interact", new[] { typeof(GameObject), typeof(bool), typeof(bool) })
                    ?.Invoke(p, new object[] { targ, false, false }); }
                RagnCam.Shoulder = true;
                yield return NpcFilm(npc, "wandlook-talk", 8, 0.3f);
                Ac(rig != null && rig.States.Any(s => s.StartsWith("HaldorSmallTalk")), "Use: a talking gesture (HaldorSmallTalk played)");
                // Called after the talk film whether or not a window was opened.
                HallMapShopWindow.Close();

                // Walking away, the camera at a fixed spot beside him.
                RagnCam.Shoulder = false;
                // Fixed camera 3.2 m from the wanderer, 25° off his facing and 1.7 m up, while the
                // player walks from 3 to 13 m.
                RagnCam.At = npc.position + Quaternion.Euler(0f, -25f, 0f) * dir * 3.2f + Vector3.up * 1.7f;
                RagnCam.Look = npc.position + Vector3.up * 1.1f;
                yield return NpcWalk(p, npc, dir, 3f, 13f, 0.15f);
                yield return NpcFilm(npc, "wandlook-bye", 8, 0.3f);
                Line("  states: " + (rig != null ? string.Join(" > ", rig.States) : "-"));
                // Returns the player to where the wanderer was raised from.
                Move(p, home);
            }
            finally
            {
                // Runs on every exit, early or normal: the showcase ends, the wanderer is
                // destroyed, the director resumes and the summary is logged.
                show.Done();
                if (wz != null) { EncounterWorld.Destroy(wz); }
                WandererDirector.Paused = false;
                Line("  wandlook: " + (acBad == 0 ? "OK" : acBad + " FAIL(s)") + "; errors: " + ErrStop());
            }
        }
    }
}
