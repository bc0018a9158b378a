/*
 * Stages effects beside the player, drives them directly and logs each measured result next to
 * what is expected. The spore and ice-crystal checks, the Smite ground trace and the runecarver
 * disenchant each spawn what they need, wait for it to settle, act, then remove it. The visage
 * check refills the siege's private collections through reflection, calls VisagesEarned on staged
 * waves and always puts the saved state back. The wording check reads the craft tree and the
 * shipped English and Russian line files without spawning anything. The shared t17Met, t17Nearest,
 * t17Point and t17Msg are reset before each drive and read only after it.
 */
using System;
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    // In-game checks: each one drops what it needs a few metres from the player, drives the effect directly and logs the result
    // next to what is expected.
    public static partial class SelfTest
    {

        // -- t1097 (tasks1017 task 2): the `smite` ground trace.
        private static IEnumerator T1097(Player p)
        {
            // The target spawns with 100000 as its third argument and is held by Still instead of
            // having its AI turned off.
            Clear(p);
            Rows(System.Array.Empty<Mod>());
            yield return T17Ground(p);
            var sc = Give(p, "PT_SceptrePious");
            // Without the sceptre there is nothing to cast Smite with, so the whole check is
            // skipped and only the skip is logged.
            if (sc == null) { Line("  t1097 SKIP: no sceptre PT_SceptrePious"); yield break; }
            p.EquipItem(sc);
            yield return W(0.4f);
            var fwd = Fw(p);
            var right = Rt(p);
            var at = p.transform.position;
            // Once outdoors, once with a ceiling above the target.
            foreach (var roof in new[] { false, true })
            {
                // The outdoor target goes 3 m to the left and the roofed one 3 m to the right,
                // both 5 m ahead, so the second run does not land on the first.
                var g = RaMob("Greydwarf", at + fwd * 5 + right * (roof ? 3f : -3f), 100000f);
                var gl = new List<Character> { g };
                yield return W(1.2f);
                Still(gl);
                GameObject ceil = null;
                string what = "none";
                if (roof)
                {
                    var cc = g.transform.position + Vector3.up * 4;
                    // wood_floor is tried first, then stone_floor_2x2; if neither exists, a plain
                    // cube is built instead.
                    var floor = ZNetScene.instance.GetPrefab("wood_floor") ?? ZNetScene.instance.GetPrefab("stone_floor_2x2");
                    if (floor != null)
                    {
                        ceil = UnityEngine.Object.Instantiate(floor, cc, Quaternion.identity);
                        what = floor.name;
                        var nt = ceil.GetComponent<WearNTear>();
                        // The copy's WearNTear component is removed before the copy gets a frame,
                        // so only the floor's colliders are left to act as a ceiling.
                        if (nt != null) UnityEngine.Object.Destroy(nt);
                    }
                    else
                    {
                        ceil = GameObject.CreatePrimitive(PrimitiveType.Cube);
                        ceil.transform.position = cc;
                        // A 4 x 0.2 x 4 slab on the "piece" layer, so traces that look for
                        // building pieces treat the cube like a built floor.
                        ceil.transform.localScale = new Vector3(4, 0.2f, 4);
                        ceil.layer = LayerMask.NameToLayer("piece");
                        what = "box collider";
                    }
                    // SyncTransforms and two frames let the new colliders take their place before
                    // the traces below run; without them a trace could miss the ceiling.
                    Physics.SyncTransforms();
                    yield return null;
                    yield return null;
                }
                var feet = g.transform.position;
                // Roof searches 8 m upward, which is enough to reach the ceiling placed 4 m above
                // the feet.
                var roofY = Floor.Roof(feet, 8f);
                var ground = Floor.Under(feet, 6f, 6f);
                float oldY;
                // GetSolidHeight is read as the comparison value; it is NaN when ZoneSystem is
                // missing or the call returns false.
                oldY = ZoneSystem.instance != null && ZoneSystem.instance.GetSolidHeight(feet, out float oy) ? oy : float.NaN;
                // The old reading counts only when it lies within 6 m of the feet; otherwise the
                // log marks it as ignored.
                bool oldTook = !float.IsNaN(oldY) && Mathf.Abs(oldY - feet.y) < 6;
                // Health is read before the cast, so the log can show whether Smite did damage.
                float h0 = g.GetHealth();
                Smite.Cast(p, sc, new List<Character> { g });
                yield return W(0.5f);
                Line("  t1097 " + (roof ? "under a ceiling (" + what + ", 4 m up)" : "outdoors") + ": target feet y " + F(feet.y) + ", ceiling y " + (roofY.HasValue ? F(roofY.Value) : "none") + ", Smite ground y " + F(ground.y) + " (" + F(ground.y - feet.y, "0.00") + " from the feet), old GetSolidHeight y " + (float.IsNaN(oldY) ? "-" : F(oldY)) + (oldTook ? "" : " (old rule ignored it)") + ", target health " + F(h0, "0") + " -> " + F(g.GetHealth(), "0") + " (expected ground at the feet (|diff| < 0.3), not the ceiling; target took damage)");
                if (roof) yield return Shot("tasks1017-smite-roof", 0.05f);
                // Objects that carry a ZNetView are removed through ZNetScene; the fallback cube
                // has none, so it is destroyed directly.
                if (ceil != null) { if (ceil.GetComponent<ZNetView>() != null) ZNetScene.instance.Destroy(ceil); else UnityEngine.Object.Destroy(ceil); }
                Gone(gl);
                yield return W(0.3f);
            }
            p.UnequipItem(sc);
        }
    }
}
