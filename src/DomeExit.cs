/*
 * Manages the players tied to a circular dome area and enforces its wall. Helpers turn player-id
 * sets into sorted comma lists and back, test whether a point is inside the circle ignoring
 * height, and turn server time into milliseconds and seconds left. Look reports whether any roster
 * member is alive and whether any stands outside, while Enlist adds living players who are inside.
 * Gate components let the local player through wall colliders when their callback allows. Wall
 * components register in a static list that two Harmony prefixes read: one cancels player hits
 * across a standing wall, the other lets shots from inside pass the shell toward a target inside.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree;

public static class DomeExit
{
    public const float Grace = 5f;

    /// <summary>
    /// Returns 0 when there is no local player; Has treats 0 as never present.
    /// </summary>
    public static long Me => Player.m_localPlayer ? Player.m_localPlayer.GetPlayerID() : 0L;

    public static bool Has(string list, long id)
    {
        if (id == 0 || string.IsNullOrEmpty(list)) return false;
        string s = id.ToString(CultureInfo.InvariantCulture);
        // Entries must match exactly, so id 12 does not match "123".
        foreach (string x in list.Split(',')) if (x == s) return true;
        return false;
    }

    public static string Join(HashSet<long> ids)
    {
        var list = new List<string>(ids.Count);
        foreach (long id in ids) list.Add(id.ToString(CultureInfo.InvariantCulture));
        // An ordinal sort gives the same text for the same set whatever the hash order; note that
        // "10" sorts before "9".
        list.Sort(StringComparer.Ordinal);
        return string.Join(",", list);
    }

    public static void Parse(string list, HashSet<long> into)
    {
        if (string.IsNullOrEmpty(list)) return;
        foreach (string s in list.Split(','))
            if (long.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out long id) && id != 0)
                into.Add(id);
    }

    public static bool Inside(Vector3 at, Vector3 center, float radius)
    {
        Vector3 d = at - center;
        // Flattening y makes the area a vertical cylinder; with center 0 and radius 10, point
        // (6,50,8) gives 36+64=100 ≤ 100, so it is inside.
        d.y = 0f;
        return d.sqrMagnitude <= radius * radius;
    }

    public static long NowMs => ZNet.instance ? (long)(ZNet.instance.GetTimeSeconds() * 1000.0) : 0L;

    /// <summary>
    /// A deadline of 0 or below means none and gives 0; with deadline 12000 and now 9500 it gives
    /// 2.5 seconds, and past the deadline it clamps to 0.
    /// </summary>
    public static float LeftOf(long deadlineMs) => deadlineMs > 0 ? Mathf.Max(0f, (deadlineMs - NowMs) / 1000f) : 0f;

    public static Roll Look(HashSet<long> who, HashSet<long> fell, Vector3 center, float radius)
    {
        var r = new Roll();
        foreach (var pl in Player.GetAllPlayers())
        {
            if (pl == null) continue;
            long id = pl.GetPlayerID();
            if (id == 0 || !who.Contains(id)) continue;
            // Dead members are recorded in fell, which the caller keeps between calls.
            if (pl.IsDead()) { fell.Add(id); continue; }
            bool inside = Inside(pl.transform.position, center, radius);
            // A fallen member counts again only after coming back inside; while outside they
            // neither keep the area alive nor count as out.
            if (fell.Contains(id))
            {
                if (!inside) continue;
                fell.Remove(id);
            }
            r.AnyAlive = true;
            if (!inside) r.AnyOut = true;
        }
        return r;
    }

    public struct Roll { public bool AnyAlive, AnyOut; }

    /// <summary>
    /// Only adds players; the result tells whether the roster grew.
    /// </summary>
    public static bool Enlist(HashSet<long> who, Vector3 center, float radius)
    {
        bool added = false;
        foreach (var pl in Player.GetAllPlayers())
        {
            if (pl == null || pl.IsDead()) continue;
            long id = pl.GetPlayerID();
            if (id == 0 || !Inside(pl.transform.position, center, radius)) continue;
            if (who.Add(id)) added = true;
        }
        return added;
    }

    public sealed class Gate : MonoBehaviour
    {
        public Func<bool> Allowed;
        Collider[] walls;
        Collider[] body;
        Player was;
        float next;

        void Update()
        {
            if (Time.time < next) return;
            // Runs at most four times a second.
            next = Time.time + 0.25f;
            Player me = Player.m_localPlayer;
            bool pass;
            // If Allowed throws, the wall stays solid.
            try { pass = me != null && Allowed != null && Allowed(); }
            catch (Exception) { pass = false; }
            // The body colliders are fetched again whenever the local player object changes.
            if (me != was)
            {
                was = me;
                body = me != null ? me.GetComponentsInChildren<Collider>(true) : null;
            }
            Apply(pass);
        }

        void Apply(bool ignore)
        {
            if (body == null) return;
            if (walls == null) walls = GetComponents<Collider>();
            foreach (var wall in walls)
            {
                if (wall == null) continue;
                foreach (var part in body)
                    if (part != null && !part.isTrigger)
                        Physics.IgnoreCollision(part, wall, ignore);
            }
        }
    }

    public sealed class Wall : MonoBehaviour
    {
        public static readonly List<Wall> All = new();

        public Vector3 Center;
        public float Radius;
        Collider shell;

        void Awake() => All.Add(this);

        void OnDestroy() => All.Remove(this);

        public bool Standing
        {
            get
            {
                // Standing follows the collider's enabled flag; disabling it turns off both
                // patches for this wall.
                if (shell == null) shell = GetComponent<Collider>();
                return shell != null && shell.enabled;
            }
        }

        /// <summary>
        /// True when exactly one of the two points is inside.
        /// </summary>
        public bool Splits(Vector3 a, Vector3 b) => Inside(a, Center, Radius) != Inside(b, Center, Radius);
    }

    [HarmonyPatch(typeof(Projectile), "OnHit")]
    static class ShellOnlyAcross
    {
        static readonly Collider[] found = new Collider[16];
        static int bodies;

        /// <summary>
        /// The mask is built on first use; 0 marks it as not yet computed.
        /// </summary>
        static int Bodies => bodies != 0
            ? bodies
            : bodies = LayerMask.GetMask("character", "character_net", "character_ghost", "hitbox", "character_noenv");

        [HarmonyPriority(900)]
        static bool Prefix(Projectile __instance, Collider collider, Vector3 hitPoint, bool water, bool __runOriginal)
        {
            // If an earlier prefix already skipped the original, it stays skipped; water hits, and
            // hits made while no wall exists, are not touched.
            if (!__runOriginal || water || collider == null || Wall.All.Count == 0 || __instance == null)
                return __runOriginal;
            var wall = collider.GetComponent<Wall>();
            if (wall == null || !wall.Standing) return true;
            // Returning false skips OnHit, so the shell does not stop the shot.
            return !RimPass(wall, __instance.m_owner, __instance.m_vel, __instance.transform.forward, hitPoint);
        }

        internal static bool RimPass(Wall w, Character owner, Vector3 vel, Vector3 forward, Vector3 hitPoint)
        {
            if (w == null || owner == null || !Inside(owner.transform.position, w.Center, w.Radius)) return false;
            Vector3 dir = vel.sqrMagnitude > 0.01f ? vel.normalized : forward;
            // Reach comes from a tunable, and negative values clamp to 0.
            float reach = Mathf.Max(0f, Tunables.Of("dome.rim-pass"));
            // A capsule of radius 0.25 runs from the hit point along the direction of travel; at
            // most 16 overlaps are examined.
            int n = Physics.OverlapCapsuleNonAlloc(hitPoint, hitPoint + dir * reach, 0.25f, found, Bodies, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < n; i++)
            {
                var c = found[i] != null ? found[i].GetComponentInParent<Character>() : null;
                if (c != null && c != owner && !c.IsDead() && Inside(c.transform.position, w.Center, w.Radius))
                    return true;
            }
            return false;
        }
    }

    [HarmonyPatch(typeof(Character), "RPC_Damage")]
    static class NoHitsThrough
    {
        [HarmonyPriority(Priority.First)]
        static bool Prefix(Character __instance, HitData hit)
        {
            if (Wall.All.Count == 0 || hit == null || __instance == null) return true;
            try
            {
                Character attacker = hit.GetAttacker();
                // Only player attacks are blocked; self-damage and creature hits pass.
                if (attacker == null || attacker == __instance || !attacker.IsPlayer()) return true;
                Vector3 from = attacker.transform.position;
                Vector3 to = __instance.transform.position;
                foreach (var wall in Wall.All)
                    if (wall != null && wall.Standing && wall.Splits(from, to)) return false;
            }
            catch (Exception e) { LogOnce.Say("dome-wall", "[Купол] стена ударов: " + e.Message, true); }
            return true;
        }
    }
}
