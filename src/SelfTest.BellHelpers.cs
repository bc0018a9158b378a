/*
 * Support routines for the bell self-test. They build a honey-limited extra-chance mod, find
 * ground points ahead of the player or in rings around a point, and drive the player's attack with
 * a test target until the bell logic either calls or refuses. They also teleport the player, make
 * characters sturdier and save named screenshots.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using PassiveTree.Gear;
using PassiveTree.Loot;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {

        private static Mod BkChance(float v)
        {
            return new Mod(Stat.ExtraChance, v) { Overs = new[] { Subject.Honey } };
        }

        private static Vector3 BellSpot(Player p, float ahead)
        {
            Vector3 dir = p.transform.forward;
            // Zeroing the height before normalizing keeps looking up or down from shortening the
            // horizontal distance.
            dir.y = 0;
            dir.Normalize();
            return Floor.Under(p.transform.position + dir * ahead, 4, 8);
        }

        private static IEnumerator CallBell(Player p, Vector3 at)
        {
            // There are at most two tries. A try ends the loop once either counter moves, meaning
            // the bell was placed or rejected.
            for (int attempt = 0; attempt < 2; attempt++)
            {
                int wasCalled = Bells.Called;
                int wasRefused = Bells.Refused;
                while (p.InAttack()) yield return null;
                Bells.TestPoint = at;
                p.StartAttack(null, true);
                float t0 = Time.realtimeSinceStartup;
                // Each try waits up to 1.8 real seconds, and always at least 0.15 so the attack
                // can begin.
                while (Time.realtimeSinceStartup - t0 < 1.8f
                    && (p.InAttack() || Bells.Aiming || Time.realtimeSinceStartup - t0 < 0.15f))
                    yield return null;
                Bells.TestPoint = null;
                if (Bells.Called != wasCalled || Bells.Refused != wasRefused) yield break;
            }
        }

        private static Vector3 FreeSpot(Player p, Vector3 around, Vector3 fallback)
        {
            for (int i = 0; i < 24; i++)
            {
                Vector3 dir = Quaternion.Euler(0, i * 45f, 0) * Vector3.forward;
                // Integer division makes rings of eight 45° directions with radii 5, 8 and 11; for
                // example, i=10 gives 90° at radius 8.
                Vector3 spot = Floor.Under(around + dir * (5 + i / 8 * 3f), 4, 8);
                Bells.Spot s = Bells.Evaluate(p, spot);
                if (s.Ok) return s.At;
            }
            return fallback;
        }

        private static void MoveTo(Player p, Vector3 at)
        {
            p.transform.position = at;
            // The rigidbody is moved too and its velocity cleared, so physics doesn't carry the
            // old motion.
            p.m_body.position = at;
            p.m_body.linearVelocity = Vector3.zero;
        }

        private static Character Stout(Character c, float hp)
        {
            c.SetMaxHealth(hp);
            c.SetHealth(hp);
            return c;
        }

        private static void BellShot(string name)
        {
            // Screenshots are taken only when a base name is set.
            if (!string.IsNullOrEmpty(ntBase))
                ScreenCapture.CaptureScreenshot(ntBase + "-bell-" + name + ".png");
        }
    }
}
