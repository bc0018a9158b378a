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
    }
}
