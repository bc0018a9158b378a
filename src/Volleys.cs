/*
 * Groups projectiles, and the areas they spawn, into volleys so that each creature is struck by at
 * most one member of a volley. Next hands out a volley number with an empty creature-to-member map
 * and keeps only the newest 48. Join and JoinBoard tag a projectile with a VolleyShot component.
 * Harmony patches on the projectile and area hit paths ask Blocked before a hit and record Struck
 * after it. Thread-static fields carry the current volley from DoAOE into IsValidTarget, and from
 * SpawnOnHit into Aoe.Setup. With the VolleyShotgun stat nothing is blocked, though strikes are
 * still recorded.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    // Every fired projectile carries the identity of its volley, and of the creatures
    // it has actually struck - the first member to strike a creature is the one that
    // counts, no other member of the volley can strike it again.
    public static class Volleys
    {
        /// <summary>
        /// Older volleys are forgotten. A projectile whose volley has been dropped is never
        /// blocked, and Struck records nothing for it.
        /// </summary>
        const Int32 Kept = 48;

        static Int32 serial;
        /// <summary>
        /// Maps a volley number to each creature it struck and the member that struck that creature
        /// first.
        /// </summary>
        static readonly Dictionary<Int32, Dictionary<Character, Int32>> struck = new Dictionary<Int32, Dictionary<Character, Int32>>();
        /// <summary>
        /// Holds volley numbers in creation order so the oldest can be evicted first.
        /// </summary>
        static readonly Queue<Int32> order = new Queue<Int32>();

        // non-zero so 0 can mean "no volley"
        public static Int32 Next()
        {
            var n = ++serial;
            // If the increment passes Int32.MaxValue and goes negative, numbering restarts at 1,
            // which keeps 0 free.
            if (n <= 0) { n = serial = 1; }
            // This is an assignment rather than Add, so a number that comes round again starts
            // with an empty map.
            struck[n] = new Dictionary<Character, Int32>();
            order.Enqueue(n);
            // For example, the 49th call leaves 49 numbers queued, so volley 1 is dequeued and its
            // map removed.
            while (order.Count > Kept) { struck.Remove(order.Dequeue()); }
            return n;
        }

        // how many strikes were held back
        public static Int32 HeldBack;

        /// <summary>
        /// While this is true, Blocked always answers false and every member may hit the same
        /// creature.
        /// </summary>
        static Boolean Free => Progress.Current?.Stats?.Has(Stat.VolleyShotgun) == true;

        // the projectiles one board gem fires in the same frame share one volley
        static object boardGem;
        /// <summary>
        /// Starting at -1 means the first JoinBoard call can never match the current frame.
        /// </summary>
        static Int32 boardFrame = -1;
        static Int32 boardVolley;

        /// <summary>
        /// Reuses the projectile's VolleyShot or adds one, then overwrites its volley, its member
        /// id (the projectile's instance id) and whether the Direct patch checks its hits. Volley 0
        /// leaves the projectile untouched.
        /// </summary>
        public static VolleyShot Join(Projectile p, Int32 volley, Boolean direct)
        {
            if (p == null || volley == 0) { return null; }

            var v = p.GetComponent<VolleyShot>() ?? p.gameObject.AddComponent<VolleyShot>();
            v.Volley = volley;
            v.Member = p.GetInstanceID();
            v.Direct = direct;
            return v;
        }

        // the projectile a board cast fires carries the cast's own volley
        public static void JoinBoard(Projectile p, Gems.Node e)
        {
            if (p == null || e == null) { return; }
            // A new volley starts when the gem differs, the frame has moved on, or no volley
            // exists yet. For example, gem A firing three projectiles in frame 100 gives all three
            // one volley, and in frame 101 it gets a new one.
            if (!ReferenceEquals(e, boardGem) || boardFrame != Time.frameCount || boardVolley == 0)
            {
                boardGem = e;
                boardFrame = Time.frameCount;
                boardVolley = Next();
            }

            // Direct comes from whether Gems.GemCast.Spell accepts the gem's definition.
            Join(p, boardVolley, Gems.GemCast.Spell(e.Def));
        }

        public static VolleyShot Of(GameObject go) => go == null ? null : go.GetComponent<VolleyShot>();

        public static VolleyShot Of(Projectile p) => p == null ? null : p.GetComponent<VolleyShot>();

        // another member of the volley has already struck this creature
        public static Boolean Blocked(VolleyShot v, Character c)
        {
            // Only a different member is refused. A creature this same member struck before
            // passes, so one projectile may hit it again. Unknown or evicted volleys never block.
            if (v == null || c == null || v.Volley == 0 || Free) { return false; }

            return struck.TryGetValue(v.Volley, out var s) && s.TryGetValue(c, out var m) && m != v.Member;
        }

        public static void Struck(VolleyShot v, Character c)
        {
            if (v == null || c == null || v.Volley == 0) { return; }

            // The first strike wins: an existing entry is never overwritten.
            if (struck.TryGetValue(v.Volley, out var s) && !s.ContainsKey(c)) { s[c] = v.Member; }
        }

        /// <summary>
        /// Checks and records in one step and counts refusals in HeldBack. It is used where the
        /// game picks several targets inside a single call.
        /// </summary>
        public static Boolean Strike(VolleyShot v, Character c)
        {
            if (Blocked(v, c)) { HeldBack++; return false; }

            Struck(v, c);
            return true;
        }

        // the creature behind a collider, by the game's own resolution
        static Character CharacterOf(Collider collider)
        {
            var go = collider != null ? Projectile.FindHitObject(collider) : null;
            return go != null ? go.GetComponent<Character>() : null;
        }

        // a direct member of a volley does not hit a creature another member has
        // already struck
        [HarmonyPatch(typeof(Projectile), "OnHit")]
        static class Direct
        {
            [HarmonyPriority(Priority.First)]
            static Boolean Prefix(Projectile __instance, Collider collider, Boolean __runOriginal)
            {
                // If an earlier prefix already skipped the original, it stays skipped.
                if (!__runOriginal) { return false; }

                var v = Volleys.Of(__instance);
                // Only direct members are filtered here, but every member with a VolleyShot still
                // records strikes in the postfix.
                if (v == null || !v.Direct) { return true; }

                var c = CharacterOf(collider);
                // The projectile's own owner is never checked.
                if (c != null && c != __instance.m_owner && Volleys.Blocked(v, c)) { Volleys.HeldBack++; return false; }

                return true;
            }

            // a landed hit marks its non-player creature struck; a creature already
            // marked keeps its first member
            [HarmonyPriority(Priority.First)]
            static void Postfix(Projectile __instance, Collider collider, Boolean water, Boolean __runOriginal)
            {
                // Only a hit the game reports as landed, and not on water, is recorded.
                if (!__runOriginal || water || !__instance.m_didHit) { return; }

                var v = Volleys.Of(__instance);
                if (v == null) { return; }

                var c = CharacterOf(collider);
                // This path never records players or the owner.
                if (c != null && c != __instance.m_owner && !c.IsPlayer()) { Volleys.Struck(v, c); }
            }
        }

        // a blast hits several creatures inside one call, so each creature it picks
        // is marked struck as the game picks it - and creatures another member of the
        // volley already struck are left out
        [HarmonyPatch(typeof(Projectile), "DoAOE")]
        static class Blast
        {
            static void Prefix(Projectile __instance, out VolleyShot __state)
            {
                // The previous value is saved and restored in the finalizer, so a nested blast
                // gets the right volley back. The finalizer restores it even when DoAOE throws.
                __state = blasting;
                blasting = Volleys.Of(__instance);
            }

            /// <summary>
            /// Returning __exception unchanged lets any exception continue once the field is
            /// restored.
            /// </summary>
            static Exception Finalizer(Exception __exception, VolleyShot __state) { blasting = __state; return __exception; }
        }

        /// <summary>
        /// Set only while DoAOE runs on this thread; otherwise null, and IsValidTarget is left
        /// alone.
        /// </summary>
        [ThreadStatic] static VolleyShot blasting;

        // the same pass decides which creatures the blast may hit at all
        [HarmonyPatch(typeof(Projectile), "IsValidTarget")]
        static class BlastTarget
        {
            static void Postfix(IDestructible destr, ref Boolean __result)
            {
                // Only targets the game already accepted, and only Characters, are checked.
                if (!__result || blasting == null || !(destr is Character c)) { return; }
                // Strike records the creature as soon as it is judged, so later members see it as
                // taken. A second check by this same blast passes because the member matches.
                if (!Volleys.Strike(blasting, c)) { __result = false; }
            }
        }

        // what a projectile spawns when it lands carries its volley
        [HarmonyPatch(typeof(Projectile), "SpawnOnHit")]
        static class Spawn
        {
            static void Prefix(Projectile __instance, out VolleyShot __state)
            {
                __state = spawning;
                spawning = Volleys.Of(__instance);
            }

            static Exception Finalizer(Exception __exception, VolleyShot __state) { spawning = __state; return __exception; }
        }

        /// <summary>
        /// Set only during SpawnOnHit on this thread, so only areas created inside that call
        /// inherit a volley.
        /// </summary>
        [ThreadStatic] static VolleyShot spawning;

        // every area a volley member spawns joins that volley as a direct member
        [HarmonyPatch(typeof(Aoe), "Setup")]
        static class AreaSetup
        {
            static void Postfix(Aoe __instance)
            {
                if (Volleys.spawning == null || __instance == null) { return; }

                // The area takes the projectile's member id, not its own, so area and projectile
                // count as one member. The area may therefore hit a creature its projectile
                // already struck.
                var v = __instance.GetComponent<VolleyShot>() ?? __instance.gameObject.AddComponent<VolleyShot>();
                v.Volley = Volleys.spawning.Volley;
                v.Member = Volleys.spawning.Member;
                // Direct is set on whatever the projectile's own flag was.
                v.Direct = true;
            }
        }

        [HarmonyPatch(typeof(Aoe), "ShouldHit")]
        static class AreaShould
        {
            static void Postfix(Aoe __instance, Collider collider, ref Boolean __result)
            {
                // This patch only ever removes hits and never turns a refused hit into an accepted
                // one.
                if (!__result) { return; }
                var v = Volleys.Of(__instance.gameObject);
                if (v == null) { return; }

                var c = CharacterOf(collider);
                // Unlike the projectile prefix, there is no exception for the owner here.
                if (c != null && Volleys.Blocked(v, c)) { Volleys.HeldBack++; __result = false; }
            }
        }

        [HarmonyPatch(typeof(Aoe), "OnHit")]
        static class AreaHit
        {
            static void Postfix(Aoe __instance, Collider collider, Boolean __result)
            {
                if (!__result) { return; }
                var v = Volleys.Of(__instance.gameObject);
                if (v == null) { return; }

                var c = CharacterOf(collider);
                // Unlike the projectile postfix, players are recorded here too.
                if (c != null) { Volleys.Struck(v, c); }
            }
        }
    }
}
