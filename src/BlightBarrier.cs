using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    /// <summary>
    /// The wall around a blight zone:
    ///
    /// - blighted creatures near the edge of their zone are pushed back in,
    ///   and their movement targets are pulled inside;
    /// - blighted creatures forget targets outside their zone;
    /// - hits across the edge are refused with a spark;
    /// - projectiles crossing the edge bounce off it.
    /// </summary>
    public static class BlightBarrier
    {
        /// <summary>Depth inside the zone below which a blighted creature is
        /// pushed back in.</summary>
        private const float Margin = 1.5f;
        /// <summary>
        /// Next time the hold check may run. It runs every 0.2 s.
        /// </summary>
        private static float nextHold;

        public static void HoldTick()
        {
            if (Time.time < nextHold || CorruptZones.Live.Count == 0) return;
            nextHold = Time.time + 0.2f;
            var all = Character.GetAllCharacters();
            if (all == null) return;
            foreach (var c in all)
            {
                if (c == null || c.IsPlayer() || c.IsDead()) continue;
                // Only the owner moves a creature, so its position syncs and other peers do not
                // fight over it.
                if (!BlightMist.IsBlighted(c) || !c.m_nview.IsOwner()) continue;
                CorruptZone zone = Home(c);
                if (zone == null) continue;
                float depth = zone.Shape.Depth(c.transform.position);
                if (depth >= Margin) continue;
                // Push back toward the center, and give up any velocity that
                // was carrying it further out.
                Vector3 out_ = zone.Shape.Center - c.transform.position;
                out_.y = 0f;
                Vector3 n = out_.normalized;
                var rb = c.GetComponent<Rigidbody>();
                // The creature moves inward to 0.3 m past the margin. For example, at depth 0.5 it
                // moves 1.3 m and ends at depth 1.8 if depth rises one for one toward the center.
                Vector3 to = c.transform.position + n * (Margin - depth + 0.3f);
                if (rb != null)
                {
                    rb.position = to;
                    Vector3 v = rb.velocity;
                    float outSpeed = Vector3.Dot(v, -n);
                    // Only the outward part of the velocity is removed, and movement along the
                    // wall is kept.
                    if (outSpeed > 0f) rb.velocity = v + n * outSpeed;
                }
                c.transform.position = to;
            }
        }

        /// <summary>The zone a creature belongs to, or the zone it stands in.</summary>
        private static CorruptZone Home(Character c)
        {
            // The stored zone wins. When it is missing or has no shape, the zone the creature
            // stands in is used, which may be null.
            CorruptZone zone = BlightMist.Find(c.m_nview.GetZDO().GetString(BlightMist.ZoneKey, ""));
            if (zone == null || zone.Shape == null)
                return CorruptZones.At(c.transform.position);
            return zone;
        }

        /// <summary>
        /// Depth at or below zero counts as outside, so a point exactly on the edge is outside.
        /// </summary>
        private static bool Outside(Character who, CorruptZone zone) =>
            who != null && zone != null && zone.Shape.Depth(who.transform.position) <= 0f;

        private static readonly HarmonyLib.AccessTools.FieldRef<MonsterAI, Character> target =
            AccessTools.FieldRefAccess<MonsterAI, Character>("m_targetCreature");
        private static readonly HarmonyLib.AccessTools.FieldRef<Projectile, Vector3> vel =
            AccessTools.FieldRefAccess<Projectile, Vector3>("m_vel");
        private static readonly HarmonyLib.AccessTools.FieldRef<Projectile, bool> didHit =
            AccessTools.FieldRefAccess<Projectile, bool>("m_didHit");
        private static readonly HarmonyLib.AccessTools.FieldRef<Projectile, ZNetView> view =
            AccessTools.FieldRefAccess<Projectile, ZNetView>("m_nview");

        private const float Inner = 4f;

        /// <summary>A blighted creature's movement target closer than
        /// {Inner} m to its zone's edge is pulled inward along the same
        /// direction from the center, to {Inner} m inside the edge.</summary>
        [HarmonyPatch(typeof(BaseAI), "MoveTo")]
        private static class StayInside
        {
            private static void Prefix(BaseAI __instance, ref Vector3 point)
            {
                if (CorruptZones.Live.Count == 0) return;
                var self = __instance.GetComponent<Character>();
                if (self == null || !BlightMist.IsBlighted(self)) return;
                CorruptZone zone = BlightBarrier.Home(self);
                if (zone == null || zone.Shape == null) return;
                // When the center is within Inner of the edge, allowed is 0 and the point
                // collapses to the center.
                if (zone.Shape.Depth(point) >= Inner) return;
                // The edge along the way out, minus the margin - never
                // negative, so the point lands inside or at worst at the center.
                var s = zone.Shape;
                Vector3 from = point - s.Center;
                from.y = 0f;
                float angle = Mathf.Atan2(from.z, from.x);
                Vector3 edgePoint = s.Edge(angle) - s.Center;
                edgePoint.y = 0f;
                float allowed = Mathf.Max(0f, edgePoint.magnitude - Inner);
                // A target at the center has no direction, so a fixed one is used. Its length is
                // zero anyway.
                Vector3 dir = from.sqrMagnitude > 0.01f ? from.normalized : Vector3.forward;
                Vector3 to = s.Center + dir * Mathf.Min(from.magnitude, allowed);
                // Keeps the target's own height, since only the horizontal position is limited.
                to.y = point.y;
                point = to;
            }
        }

        /// <summary>A blighted creature forgets a target that is outside its
        /// zone.</summary>
        [HarmonyPatch(typeof(MonsterAI), "UpdateTarget")]
        private static class Blind
        {
            private static void Postfix(MonsterAI __instance,
                ref bool canHearTarget, ref bool canSeeTarget)
            {
                Character self = __instance.m_character;
                if (!BlightMist.IsBlighted(self)) return;
                Character t = target(__instance);
                if (t == null) return;
                CorruptZone zone = Home(self);
                if (zone != null && Outside(t, zone))
                {
                    // Clearing the private field through the accessor drops the target from the AI
                    // state that UpdateTarget has just set.
                    target(__instance) = null;
                    canHearTarget = canSeeTarget = false;
                }
            }
        }

        /// <summary>Hits across the wall are refused: a player or an
        /// unblighted attacker outside the zone of its target, and a blighted
        /// attacker hitting something outside its own zone.</summary>
        [HarmonyPatch(typeof(Character), "RPC_Damage")]
        private static class Wall
        {
            /// <summary>
            /// Runs before other prefixes, so a refused hit stops all of the base game's damage
            /// handling and other patches' prefixes.
            /// </summary>
            [HarmonyPriority(Priority.First)]
            private static bool Prefix(Character __instance, HitData hit)
            {
                if (hit == null || __instance == null || CorruptZones.Live.Count == 0) return true;
                Character attacker = hit.GetAttacker();
                if (attacker == null || attacker == __instance) return true;
                CorruptZone zone = CorruptZones.At(__instance.transform.position);
                if (zone != null && Outside(attacker, zone))
                {
                    // A blighted attacker outside the target's zone is not stopped here. Its own
                    // home zone is checked next.
                    if (attacker.IsPlayer() || !BlightMist.IsBlighted(attacker)) { Spark(hit.m_point); return false; }
                }
                if (BlightMist.IsBlighted(attacker))
                {
                    CorruptZone home = Home(attacker);
                    if (home != null && Outside(__instance, home)) { Spark(hit.m_point); return false; }
                }
                return true;
            }
        }

        /// <summary>A hit spark where the wall stopped something, at most one
        /// every 0.1 s.</summary>
        private static void Spark(Vector3 at)
        {
            // Time since the last spark is used, so a barrage makes at most ten sparks per second.
            if (Env.Headless || Time.time - lastSpark < 0.1f) return;
            lastSpark = Time.time;
            var pre = WaveFx.Resolve("vfx_HitSparks") ?? WaveFx.Resolve("vfx_clubhit");
            if (pre != null) UnityEngine.Object.Instantiate(pre, at, Quaternion.identity);
        }
        private static float lastSpark;

        /// <summary>A projectile whose next step would cross a zone's edge
        /// bounces off it.</summary>
        [HarmonyPatch(typeof(Projectile), "FixedUpdate")]
        private static class Bounce
        {
            private static void Prefix(Projectile __instance)
            {
                if (CorruptZones.Live.Count == 0) return;
                ZNetView nv = view(__instance);
                // Only the owner bends a projectile, and one that has already hit is left alone.
                if (nv == null || !nv.IsValid() || !nv.IsOwner() || didHit(__instance)) return;
                Vector3 at = __instance.transform.position;
                Vector3 v = vel(__instance);
                Vector3 next = at + v * Time.fixedDeltaTime;
                foreach (var zone in CorruptZones.Live)
                {
                    if (zone == null || zone.Shape == null) continue;
                    float da = zone.Shape.Depth(at), db = zone.Shape.Depth(next);
                    // It bounces only when this step crosses the edge in either direction. A step
                    // that starts or ends exactly on the edge counts as outside.
                    if ((da > 0f) == (db > 0f)) continue;
                    // Reflect the horizontal velocity off the wall and damp it.
                    Vector3 n = at - zone.Shape.Center; n.y = 0f; n.Normalize();
                    Vector3 hv = new Vector3(v.x, 0f, v.z);
                    Vector3 r = hv - 2f * Vector3.Dot(hv, n) * n;
                    vel(__instance) = new Vector3(r.x, v.y, r.z) * 0.6f;
                    Spark(at);
                    // Only the first zone crossed is handled in a frame.
                    return;
                }
            }
        }
    }
}
