/*
 * Finds hostile characters for the skill swings and hits them. Gather and GatherBox collect
 * hostiles around a point or inside a rotated box. Cone, Sphere and Line narrow the gathered set
 * by shape, line of sight and dodging, and then Strike builds, shapes and delivers each hit. The
 * collider buffer and the near list are static and reused by every query, so a query's gathered
 * set lasts only until the next one. Each shape returns how many characters it struck.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using PassiveTree.Gems;
namespace PassiveTree {
    // Sphere, box, cone and line queries plus damage delivery for the skill swings.
    internal static class SkillBlows
    {
        /// <summary>
        /// Holds 128 colliders per mask; the non-alloc overlap drops any beyond that.
        /// </summary>
        static readonly Collider[] buf = new Collider[128];
        static readonly List<Character> near = new List<Character>();

        public static void Gather(Character me, Vector3 at, float radius, List<Character> into)
        {
            into.Clear();
            // Queried once per mask, and the Contains check keeps a character found in both passes
            // from being added twice.
            foreach (int mask in new[] { Attack.m_attackMaskCharacters, Attack.m_attackMask })
            {
                int n = Physics.OverlapSphereNonAlloc(at, radius, buf, mask, QueryTriggerInteraction.UseGlobal);
                for (int i = 0; i < n; i++)
                {
                    // Colliders are mapped through Projectile.FindHitObject and kept only when
                    // that object carries a Character other than the caster.
                    var go = buf[i] != null ? Projectile.FindHitObject(buf[i]) : null;
                    var c = go != null ? go.GetComponent<Character>() : null;
                    if (c == null || c == me || into.Contains(c)) continue;
                    if (HitBuilder.Hostile(me, c)) into.Add(c);
                }
            }
        }

        // Hostile characters inside a box, each with the collider that was found,
        // so callers can place the impact on it.
        public static void GatherBox(Character me, Vector3 centre, Vector3 half,
            Quaternion rot, List<KeyValuePair<Character, Collider>> into)
        {
            into.Clear();
            foreach (int mask in new[] { Attack.m_attackMaskCharacters, Attack.m_attackMask })
            {
                int n = Physics.OverlapBoxNonAlloc(centre, half, buf, rot, mask, QueryTriggerInteraction.UseGlobal);
                for (int i = 0; i < n; i++)
                {
                    var go = buf[i] != null ? Projectile.FindHitObject(buf[i]) : null;
                    var c = go != null ? go.GetComponent<Character>() : null;
                    if (c == null || c == me || !HitBuilder.Hostile(me, c)) continue;
                    bool seen = false;
                    // The first collider found for a character is kept and later ones for the same
                    // character are ignored; the search through the list is linear.
                    foreach (var kv in into) if (kv.Key == c) { seen = true; break; }
                    if (!seen) into.Add(new KeyValuePair<Character, Collider>(c, buf[i]));
                }
            }
        }

        static bool Dodged(Attack a, Character c)
        {
            // A hit counts as dodged only for a weapon marked dodgeable while the target is
            // dodge-invincible.
            return a.m_weapon != null && a.m_weapon.m_shared.m_dodgeable && c.IsDodgeInvincible();
        }

        public static HitData Strike(Attack a, Character c, Vector3 point, Vector3 dir, float factor,
            HitTag tags, Action<Character, HitData> shape)
        {
            // The hit is built first, then the optional shape callback may alter it before
            // delivery, and it is returned for the caller to inspect.
            var hit = HitBuilder.Make(a, c, point, dir, factor, tags);
            if (shape != null) shape(c, hit);
            HitBuilder.Deliver(c, hit, tags);
            return hit;
        }

        public static int Cone(Attack a, Vector3 origin, Vector3 dir, float reach, float angle, float factor,
            HitTag tags, Action<Character, HitData> shape = null, List<Character> struck = null)
        {
            var me = a != null ? a.m_character : null;
            if (me == null) return 0;
            // The cone lies flat on the ground plane; a near-vertical direction falls back to the
            // caster's facing.
            dir.y = 0f; if (dir.sqrMagnitude < 0.0001f) dir = me.transform.forward;
            dir.Normalize();
            // The search sphere is centred on the origin with a 2 m margin beyond the reach. With
            // reach 6 it has radius 8, which covers the apex and every edge however wide the cone.
            Gather(me, origin, reach + 2f, near);
            int n = 0; float half = angle * 0.5f;
            foreach (var c in near)
            {
                var to = c.GetCenterPoint() - origin; to.y = 0f;
                // Distance to the body's edge rather than to its centre, so a large creature
                // counts as in reach sooner.
                float d = to.magnitude - c.GetRadius();
                if (d > reach) continue;
                // A body's width widens the cone by the angle it subtends at its distance, capped at 25 degrees.
                float widened = Mathf.Clamp(Mathf.Atan2(c.GetRadius(), Mathf.Max(0.5f, d)) * Mathf.Rad2Deg, 0f, 25f);
                // With a 90 degree cone, a body of radius 1 at 2 m would widen it by about 26.6
                // degrees; this is clamped to 25, so the body is hit up to 70 degrees off the
                // axis.
                if (Vector3.Angle(to, dir) > half + widened) continue;
                if (!AreaReach.Reaches(origin, c, null)) continue; // Not through a wall.
                if (Dodged(a, c)) continue;
                // The hit direction points toward the target, or along the cone axis when the
                // target stands on the origin.
                Strike(a, c, c.GetCenterPoint(), to.sqrMagnitude > 0.0001f ? to.normalized : dir, factor, tags, shape);
                if (struck != null) struck.Add(c);
                n++;
            }
            return n;
        }
        
        // Strikes everything around, measured from `at`, except `except`.
        public static int Sphere(Attack a, Vector3 at, float radius, float factor, HitTag tags,
            Character except = null, Action<Character, HitData> shape = null, List<Character> struck = null)
        {
            var me = a != null ? a.m_character : null;
            if (me == null) return 0;
            Gather(me, at, radius, near);
            int n = 0;
            foreach (var c in near)
            {
                if (c == except) continue;
                if (!AreaReach.Reaches(at + Vector3.up * 0.6f, c, null)) continue; // Not through a wall.
                if (Dodged(a, c)) continue;
                // The hit direction runs outward from the centre, flattened to the ground.
                var d = c.transform.position - at; d.y = 0f;
                Strike(a, c, c.GetCenterPoint(), d, factor, tags, shape);
                if (struck != null) struck.Add(c);
                n++;
            }
            return n;
        }

        // A narrow strip from `from` along `dir`. Nobody is struck twice: `seen` is
        // the hit list shared by the whole swing.
        public static int Line(Attack a, Vector3 from, Vector3 dir, float length, float width, float factor,
            HitTag tags, HashSet<Character> seen, Action<Character, HitData> shape = null)
        {
            var me = a != null ? a.m_character : null;
            // A zero or negative length strikes nothing.
            if (me == null || length <= 0f) return 0;
            dir.y = 0f; if (dir.sqrMagnitude < 0.0001f) dir = me.transform.forward;
            dir.Normalize();
            var mid = from + dir * (length * 0.5f) + Vector3.up * 0.8f;
            // One sphere around the strip's middle covers the whole strip: half its length plus
            // its width plus a metre.
            Gather(me, mid, length * 0.5f + width + 1f, near);
            int n = 0;
            // Horizontal sideways axis of the strip, used to measure how far a body stands off the
            // line.
            var flat = Vector3.Cross(Vector3.up, dir);
            foreach (var c in near)
            {
                if (seen != null && seen.Contains(c)) continue;   // Already struck this swing.
                var to = c.transform.position - from;
                float along = Vector3.Dot(to, dir);
                float off = Mathf.Abs(Vector3.Dot(to, flat)) - c.GetRadius();
                // A body counts while any of it lies within half the width of the line and within
                // its radius of either end. With width 2, a body of radius 0.5 standing 1.3 m to
                // the side has an offset of 0.8, under the limit of 1.
                if (along < -c.GetRadius() || along > length + c.GetRadius() || off > width * 0.5f) continue;
                // Line of sight is checked from the nearest point on the strip, clamped between
                // its ends.
                if (!AreaReach.Reaches(from + dir * Mathf.Clamp(along, 0f, length) + Vector3.up * 0.6f, c, null)) continue;
                if (Dodged(a, c)) continue;
                // The character is marked before the blow, so later segments of the same swing
                // that share this set skip it.
                if (seen != null) seen.Add(c);
                Strike(a, c, c.GetCenterPoint(), dir, factor, tags, shape);
                n++;
            }
            return n;
        }
    }
}
