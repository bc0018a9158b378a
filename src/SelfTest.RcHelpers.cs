/*
 * Helpers for the arena self-test coroutines: they turn and pitch the player toward a direction or
 * point, place characters on the ground, send a scripted frontal hit and wait for attacks or
 * crossbow reloads to finish. Pitch is written into the private m_lookPitch field through
 * Harmony's Traverse, together with SetLookDir and the transform rotation. Block detection counts
 * on the shared rcBlocks counter being raised while Damage runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using PassiveTree.UI;
using UnityEngine;

namespace PassiveTree {
    ///   povselftest reviewc the live checks for wave 20: auras (t918), the
    ///                      companion and its horn (t920), the shield charge and
    ///                      shield masteries (t926) and the movement changes (t929),
    ///                      each on the arena, reported for review.
    public static partial class SelfTest {

        /// <summary>
        /// Boxed so coroutines can yield it directly; it waits in unscaled time.
        /// </summary>
        private static object RcWait(float s) { return (object)new WaitForSecondsRealtime(s); }
        /// <summary>
        /// Drops the vertical part, e.g. (3, 2, 4) becomes (3, 0, 4); the result is not normalized.
        /// </summary>
        private static Vector3 RcFlat(Vector3 v) { v.y = 0f; return v; }
        private static float RcPitch(Player p) { return Traverse.Create(p).Field("m_lookPitch").GetValue<float>(); }

        private static void RcLook(Player p, Vector3 dir) {
            // A near-zero direction leaves the view unchanged; a straight up or down direction
            // keeps the current facing.
            if (dir.sqrMagnitude < 0.0001f) return;
            dir.Normalize();
            Vector3 flat = RcFlat(dir);
            if (flat.sqrMagnitude < 0.0001f) flat = p.transform.forward;
            p.SetLookDir(flat.normalized, 0f);
            p.transform.rotation = Quaternion.LookRotation(flat.normalized);
            // Pitch is minus the arcsine of the vertical part in degrees, so dir.y = 0.5 gives
            // -30; the clamp keeps Asin in its domain.
            Traverse.Create(p).Field("m_lookPitch").SetValue(-Mathf.Asin(Mathf.Clamp(dir.y, -1f, 1f)) * Mathf.Rad2Deg);
        }

        private static System.Collections.IEnumerator RcAimAt(Player p, Vector3 point) {
            // Each of the four passes recomputes yaw and pitch from current positions, then yields
            // two frames.
            for (int pass = 0; pass < 4; pass++) {
                // Pitch is measured from the camera when one exists, otherwise from the player's
                // eye.
                Vector3 eye = GameCamera.instance != null ? GameCamera.instance.transform.position : p.m_eye.position;
                Vector3 flat = RcFlat(point - p.transform.position);
                if (flat.sqrMagnitude > .001f) {
                    p.SetLookDir(flat.normalized, 0f);
                    p.transform.rotation = Quaternion.LookRotation(flat.normalized);
                }
                Vector3 dir = (point - eye).normalized;
                Traverse.Create(p).Field("m_lookPitch").SetValue(-Mathf.Asin(Mathf.Clamp(dir.y, -1f, 1f)) * Mathf.Rad2Deg);
                yield return null;
                yield return null;
            }
        }

        private static void RcPut(Character c, Vector3 at) {
            if (c == null) return;
            // Keeps x and z and sets the height 0.2 above CreatureGround.
            at.y = CreatureGround(at) + .2f;
            c.transform.position = at;
            // The rigidbody is moved too and its velocity zeroed, so physics does not carry it off
            // the new spot.
            if (c.m_body != null) { c.m_body.position = at; c.m_body.linearVelocity = Vector3.zero; }
        }

        /// <summary>
        /// Sends 10 blunt damage from 0.4 ahead of the player's center, travelling back toward the
        /// player, so it can be blocked or dodged. tweak can change the hit first. Returns true
        /// only if rcBlocks rose during Damage.
        /// </summary>
        private static bool RcHitFront(Player p, Character from, System.Action<HitData> tweak = null) {
            int before = rcBlocks;
            var hit = new HitData {
                m_point = p.GetCenterPoint() + p.transform.forward * .4f,
                m_dir = -p.transform.forward,
                m_blockable = true, m_dodgeable = true,
                m_hitType = HitData.HitType.EnemyHit
            };
            hit.m_damage.m_blunt = 10f;
            if (from != null) hit.SetAttacker(from);
            tweak?.Invoke(hit);
            p.Damage(hit);
            return rcBlocks > before;
        }

        private static System.Collections.IEnumerator RcAttackEnd(Player p, float max = 3f) {
            float t = 0f;
            // t grows by 0.1 per poll rather than by measured time, so max 3 means at most 30
            // polls.
            while (p.InAttack() && t < max) { t += .1f; yield return RcWait(.1f); }
            yield return RcWait(.15f);
        }

        private static System.Collections.IEnumerator RcLoaded(Player p, ItemDrop.ItemData xbow) {
            // Waits up to about 8 seconds while a minor action runs or an unloaded weapon still
            // has queued actions.
            for (float t = 0f; t < 8f && (p.InMinorAction() || (!p.IsWeaponLoaded() && p.m_actionQueue.Count > 0)); t += .1f)
                yield return RcWait(.1f);
            // Then forces the crossbow loaded through the private SetWeaponLoaded method and
            // refills stamina, so the next shot need not wait for a reload.
            if (xbow != null) Traverse.Create(p).Method("SetWeaponLoaded", new Type[] { typeof(ItemDrop.ItemData) }).GetValue(xbow);
            p.AddStamina(999f);
            yield return new WaitForFixedUpdate();
        }

        private static ItemDrop.ItemData RcEquip(Player p, string prefab) {
            var item = Give(p, prefab);
            if (item != null) p.EquipItem(item, triggerEquipEffects: true);
            return item;
        }

        private static Vector3 RcVel(Player p) {
            return p.m_body != null ? p.m_body.linearVelocity : Vector3.zero;
        }

        private static string B(bool v) { return v ? "True" : "False"; }
    }
}
