/*
 * Decides whether area attacks by players and tamed creatures reach a character through walls, and
 * scales player armour during damage. Harmony patches on Aoe.ShouldHit and Attack.DoAreaAttack
 * send each candidate target through Reaches, which casts short rays that ignore characters and
 * small props, and caches answers per source and target. A prefix on Attack.DoAreaAttack records
 * the swinger and the swing's centre in static fields that SwingOverlap reads, and its finalizer
 * clears them. ArmorEffect marks each damage call on a player in thread-static state, so that
 * GetBodyArmor during that call returns armour scaled by settings, stats, the attacker's
 * difficulty and the hit's armour share.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    /// <summary>
    /// Whether an area attack reaches a character: a line from the circle's centre to
    /// the character's body must not be stopped by a wall or terrain. Creatures and
    /// small props never stop it.
    /// </summary>
    public static class AreaReach
    {
        // layers the wall test casts against
        static int mask;

        // how far the test line starts out from its origin
        const float Pull = 0.2f;

        /// <summary>
        /// Counts every Reaches call that found all four test lines blocked; it only ever grows.
        /// </summary>
        public static int Stopped;

        // a line shorter than this is always clear; also the second try's raise of the centre
        const float Lift = 0.4f;

        // the least height a body search reaches above and below its centre
        public const float BodyUp = 2.2f;

        // the band above a player's feet that a weapon skill's horizontal swing covers
        public const float SwingLow = 0.3f;
        public const float SwingHigh = 1.8f;

        // the least extra ray width for such swings, and how long a cached answer holds
        public const float SwingExtra = 0.25f;
        /// <summary>
        /// Cached Reaches answers keyed by source and target; each entry holds the time it expires
        /// and the answer.
        /// </summary>
        static readonly Dictionary<long, (float until, bool reach)> memo = new Dictionary<long, (float, bool)>();
        const float PropSize = 1.5f, PropHeight = 1.8f;

        public static int Mask
        {
            get
            {
                // Zero stands for not yet computed, so the layer lookup runs once, on first use.
                if (mask == 0)
                {
                    return mask = LayerMask.GetMask("Default", "static_solid", "piece", "terrain");
                }
                return mask;
            }
        }

        /// <summary>Area attacks this applies to: a player's own and those of tamed creatures.</summary>
        public static bool Applies(Character by) => by != null && (by.IsPlayer() || by.IsTamed());

        /// <summary>Is <paramref name="c"/> within reach of a circle around <paramref name="centre"/>, with no wall between?</summary>
        /// <param name="centre">The centre of the circle.</param>
        /// <param name="self">The attack's own transform, so none of its own colliders count as a wall.</param>
        public static bool Reaches(Vector3 centre, Character c, Transform self = null)
        {
            if (c == null)
            {
                return false;
            }

            // With a centre point at height 1 and a top at 2, the second target point sits at
            // 1.75.
            Vector3 from = c.GetCenterPoint(), topish = Vector3.Lerp(from, c.GetTopPoint(), 0.75f);

            // the body's centre, or a point three quarters of the way up to its top
            if (Clear(centre, from, self) || Clear(centre, topish, self))
            {
                return true;
            }

            // the same from a centre raised a little, so low ground clutter does not stop it
            Vector3 lifted = centre + Vector3.up * Lift;
            if (Clear(lifted, from, self) || Clear(lifted, topish, self))
            {
                return true;
            }

            // Reached only after all four lines, from two centres to two body points, were
            // blocked.
            Stopped++;
            return false;
        }

        /// <summary>
        /// <see cref="Reaches(Vector3, Character, Transform)"/> cached per source and target
        /// for a short while, for checks asked repeatedly during one attack.
        /// </summary>
        public static bool Reaches(int source, Vector3 centre, Character c, Transform self = null)
        {
            if (c == null)
            {
                return false;
            }

            // The source fills the upper 32 bits and the target's id, taken as unsigned, the lower
            // 32, so the two never mix: source 3 and target id 5 give 3·2³² + 5.
            long key = ((long)source << 32) ^ (uint)c.GetInstanceID();
            float now = Time.time;
            if (memo.TryGetValue(key, out var hit) && hit.until > now)
            {
                return hit.reach;
            }
            // Past 2048 entries the whole cache is dropped rather than trimmed, which keeps memory
            // bounded at the cost of recomputing live entries.
            if (memo.Count > 2048)
            {
                memo.Clear();
            }
            bool reaches = Reaches(centre, c, self);
            // An answer holds for SwingExtra seconds, so one attack's repeated checks on the same
            // target cast rays only once.
            memo[key] = (now + SwingExtra, reaches);
            return reaches;
        }
        /// <summary>
        /// One shared result buffer for all raycasts: a ray records at most 16 hits, and the rest
        /// go unseen.
        /// </summary>
        static readonly RaycastHit[] hits = new RaycastHit[16];
        /// <summary>
        /// Per-collider answers from Prop, keyed by instance id, since a collider's class does not
        /// change between attacks.
        /// </summary>
        static readonly Dictionary<int, bool> props = new Dictionary<int, bool>();

        public static void InRange(Vector3 centre, float radius, List<Character> into, Transform self = null)
        {
            Character.GetCharactersInRange(centre, radius, into);
            Filter(centre, into, self);
        }

        /// <summary>
        /// Adds every character whose body comes within <paramref name="radius"/> of
        /// <paramref name="centre"/> on the flat, and whose body spans a height within
        /// <paramref name="up"/> of it.
        /// </summary>
        public static void Bodies(Vector3 centre, float radius, float up, List<Character> into)
        {
            foreach (var c in Character.GetAllCharacters())
            {
                if (c == null)
                {
                    continue;
                }

                Vector3 body = c.transform.position, heart = c.GetCenterPoint();
                // Both points are moved to the centre's height, so the distances below are flat.
                body.y = heart.y = centre.y;

                // The nearer of feet and centre point, less the body's radius: a body of radius
                // 0.5 whose nearer point is 3 away gives 2.5.
                float close = Mathf.Min(Vector3.Distance(body, centre), Vector3.Distance(heart, centre)) - c.GetRadius(),
                    lowest = Mathf.Min(c.transform.position.y, c.GetCenterPoint().y);

                // too far on the flat, wholly above, or wholly below
                if (close > radius || lowest > centre.y + up || c.GetTopPoint().y < centre.y - up)
                {
                    continue;
                }

                into.Add(c);
            }
        }

        public static void AroundBodies(Vector3 centre, float radius, List<Character> into, Transform self = null)
        {
            // The height allowance is the radius or BodyUp, whichever is larger: radius 1 gives
            // 2.2 and radius 3 gives 3.
            Bodies(centre, radius, Mathf.Max(radius, BodyUp), into);
            Filter(centre, into, self);
        }

        /// <summary>Removes from <paramref name="list"/> those <see cref="Reaches(Vector3, Character, Transform)"/> does not reach.</summary>
        public static void Filter(Vector3 centre, List<Character> list, Transform self = null)
        {
            // Walking backwards keeps RemoveAt from shifting unvisited entries, so none is
            // skipped.
            for (int i = list.Count - 1; i >= 0; i--)
            {
                if (list[i] == null || !Reaches(centre, list[i], self))
                {
                    list.RemoveAt(i);
                }
            }
        }

        static bool Clear(Vector3 from, Vector3 to, Transform self)
        {
            Vector3 step = to - from;
            float drop = step.magnitude;

            // Points this close always count as clear, so a centre inside or touching a body is
            // never blocked.
            if (drop <= Lift)
            {
                return true;
            }

            // Both casts run drop − Pull long: for a drop of 5 the forward ray covers from 0.2 to
            // 5 and the backward one from 5 back to 0.2, so the first Pull of the line is never
            // tested.
            Vector3 dir = step / drop, front = from + dir * Pull;
            float len = drop - Pull;

            // cast both ways, since a ray started inside a collider does not hit it
            return !Solid(front, dir, len, self) && !Solid(to, -dir, len, self);
        }

        /// <summary>
        /// Whether a collider is a prop that does not block: furniture, crafting and food
        /// pieces, containers, dropped items, pickables, and small unplaced objects.
        /// Building pieces and terrain always block.
        /// </summary>
        internal static bool Prop(Collider col)
        {
            // Each collider is judged once; later calls return the stored answer.
            int key = col.GetInstanceID();
            if (props.TryGetValue(key, out bool decided))
            {
                return decided;
            }
            // Past 8192 entries the whole cache is dropped, and answers are worked out afresh.
            if (props.Count > 8192)
            {
                props.Clear();
            }

            bool prop;
            Piece piece = col.GetComponentInParent<Piece>();
            // A collider with no Piece gets a category past Max, which matches none of the
            // category tests below.
            Piece.PieceCategory kind = piece != null ? piece.m_category : Piece.PieceCategory.Max + 1;

            // Category order matters: these categories are props even when a size test would say
            // otherwise.
            if (kind == Piece.PieceCategory.Furniture || kind == Piece.PieceCategory.Crafting || kind == Piece.PieceCategory.Food
                || kind == Piece.PieceCategory.Meads || kind == Piece.PieceCategory.Max)
            {
                prop = true;
            }
            else if (kind == Piece.PieceCategory.BuildingWorkbench || kind == Piece.PieceCategory.BuildingStonecutter || kind == Piece.PieceCategory.Feasts)
            {
                prop = false;
            }
            else if (col.GetComponentInParent<Container>() != null || col.GetComponentInParent<ItemDrop>() != null || col.GetComponentInParent<Pickable>() != null)
            {
                // containers, dropped items and pickables
                prop = true;
            }
            else if (col.gameObject.layer == LayerMask.NameToLayer("terrain") || col.GetComponentInParent<Heightmap>() != null)
            {
                prop = false;
            }
            else
            {
                // Last resort: a footprint under 1.5 and height under 1.8 is a prop, so a 1.0 ×
                // 1.6 crate lets the line through while a 2.0-wide object stops it.
                Vector3 size = col.bounds.size;
                prop = Mathf.Max(size.x, size.z) < PropSize && size.y < PropHeight;
            }

            props[key] = prop;
            return prop;
        }

        static bool Solid(Vector3 from, Vector3 dir, float len, Transform self)
        {
            int count = Physics.RaycastNonAlloc(from, dir, hits, len, Mask, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < count; i++)
            {
                Collider hit = hits[i].collider;
                // A hit blocks only if it is not part of the attack's own transform, not part of
                // any character, and not a prop.
                if (hit != null && (self == null || !hit.transform.IsChildOf(self)) && hit.GetComponentInParent<Character>() == null && !Prop(hit))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Set by the area swing prefix and read by SwingOverlap; null outside a swing means no
        /// filtering.
        /// </summary>
        static Character swingBy;
        static Vector3 swingFrom;
        static int swingId;

        /// <summary>
        /// Area effects owned by a player or a tamed creature do not hit a character
        /// that a wall stands between.
        /// </summary>
        [HarmonyPatch(typeof(Aoe), "ShouldHit")]
        static class AoeWalls
        {
            [HarmonyPriority(Priority.Low)]
            static void Postfix(Aoe __instance, Collider collider, ref bool __result)
            {
                // Runs only on hits the game already allows, owned by a player or tamed creature,
                // whose target is a character other than the owner.
                if (!__result || __instance == null || !AreaReach.Applies(__instance.m_owner)
                    || !(Projectile.FindHitObject(collider)?.GetComponent<Character>() is Character c) || c == __instance.m_owner)
                {
                    return;
                }

                Transform self = __instance.transform;
                // With a collider assigned, the line starts at the collider's centre and not the
                // transform's origin.
                Vector3 from = __instance.m_useCollider != null ? self.position + __instance.m_useCollider.center : self.position;
                // The Aoe's own id is the cache source, so its repeated checks on one target
                // within SwingExtra seconds reuse one answer.
                if (!AreaReach.Reaches(__instance.GetInstanceID(), from, c, self))
                {
                    __result = false;
                }
            }
        }

        /// <summary>
        /// For a player's horizontal weapon-skill swing with no height band of its own,
        /// sets the band to cover from <see cref="SwingLow"/> to <see cref="SwingHigh"/>
        /// above the feet, measured from where the swing starts.
        /// </summary>
        [HarmonyPatch(typeof(Attack), "DoMeleeAttack")]
        static class SkillSwingHeight
        {
            [HarmonyPriority(Priority.Low)]
            static void Prefix(Attack __instance)
            {
                Humanoid origin = __instance?.m_character;
                // Only a player's horizontal swings for which AltAttacks.MadeBy returns an attack
                // are changed.
                if (origin == null || !origin.IsPlayer() || __instance.m_attackType != Attack.AttackType.Horizontal || AltAttacks.MadeBy(__instance) == null)
                {
                    return;
                }
                // A swing that already has a band of its own is left as it is.
                if (__instance.m_attackHeightChar1 != 0f || __instance.m_attackHeightChar2 != 0f)
                {
                    return;
                }

                float drawn = 0f;
                if (!string.IsNullOrEmpty(__instance.m_attackOriginJoint))
                {
                    Transform joint = Utils.FindChild(origin.GetVisual().transform, __instance.m_attackOriginJoint, Utils.IterativeSearchType.DepthFirst);
                    if (joint != null)
                    {
                        // The joint's height above the feet, or zero if the swing has no named
                        // joint or it is not found.
                        drawn = joint.position.y - origin.transform.position.y;
                    }
                }

                // Drawn 1.2 and attack height 0.3 give 1.5, so the band below becomes −1.2 to 0.3
                // around the origin: 0.3 to 1.8 above the feet.
                float reach = drawn + __instance.m_attackHeight;

                // the band is relative to the swing's origin height
                __instance.m_attackHeightChar1 = SwingLow - reach;
                __instance.m_attackHeightChar2 = SwingHigh - reach;
                // Never narrows a wider extra width that is already set.
                __instance.m_attackRayWidthCharExtra = Mathf.Max(__instance.m_attackRayWidthCharExtra, SwingExtra);
            }
        }

        /// <summary>
        /// An area swing's collider search, filtered so that characters behind a wall
        /// from the swing's centre are left out.
        /// </summary>
        [HarmonyPatch(typeof(Attack), "DoAreaAttack")]
        static class AreaSwing
        {
            // remembers who swings and from where, for the search below
            static void Prefix(Attack __instance, out bool __state)
            {
                __state = false;
                Humanoid by = __instance.m_character;
                if (by == null || !AreaReach.Applies(by))
                {
                    return;
                }

                Transform body = by.transform;
                // Mirrors the swing's centre: the origin raised by attack height, moved forward by
                // range and sideways by offset.
                swingFrom = __instance.GetAttackOrigin().position + Vector3.up * __instance.m_attackHeight
                    + body.forward * __instance.m_attackRange + body.right * __instance.m_attackOffset;
                swingBy = by;
                // Each swing takes a new id with the sign bit set, so its cache entries are kept
                // apart from those of earlier swings.
                swingId = swingId + 1 | int.MinValue;

                // Only a swing that set the shared fields marks itself for the finalizer to clear.
                __state = true;
            }

            static void Finalizer(bool __state)
            {
                if (__state)
                {
                    // A finalizer runs even when the attack throws, so swingBy is never left set
                    // for a later unrelated search.
                    swingBy = null;
                }
            }

            /// <summary>Replaces the area attack's sphere search with <see cref="SwingOverlap"/>.</summary>
            static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> code)
            {
                // The replacement has the same parameters and return type, so swapping the call's
                // target leaves the stack as it was.
                MethodInfo overlap = AccessTools.Method(typeof(Physics), nameof(Physics.OverlapSphereNonAlloc),
                        new[] { typeof(Vector3), typeof(float), typeof(Collider[]), typeof(int), typeof(QueryTriggerInteraction) }),
                    ours = AccessTools.Method(typeof(AreaReach), nameof(AreaReach.SwingOverlap));
                int done = 0;
                foreach (var i in code)
                {
                    if (i.Calls(overlap))
                    {
                        i.operand = ours;
                        done++;
                    }
                    yield return i;
                }

                // When no matching call is found, the method runs unchanged and walls do not stop
                // area swings.
                if (done == 0)
                {
                    Plugin.Log?.LogWarning("[AreaReach] the area swing's search not found: walls do not stop it");
                }
            }
        }

        /// <summary>
        /// The collider search for an area swing: the sphere's colliders, less those of
        /// characters other than the swinger that a wall hides from the swing's centre.
        /// </summary>
        public static int SwingOverlap(Vector3 at, float radius, Collider[] into, int layers, QueryTriggerInteraction triggers)
        {
            // Walls are tested only while an area swing is in progress; at all other times this is
            // the plain sphere search.
            int found = Physics.OverlapSphereNonAlloc(at, radius, into, layers, triggers);
            if (swingBy == null)
            {
                return found;
            }

            // Kept colliders are packed to the front of the array, and the returned count tells
            // the caller how many are valid.
            int kept = 0;
            for (int i = 0; i < found; i++)
            {
                Collider col = into[i];
                Character victim = col != null ? Projectile.FindHitObject(col)?.GetComponent<Character>() : null;
                // Colliders that are not characters, and the swinger's own, always stay.
                if (victim == null || victim == swingBy || Reaches(swingId, swingFrom, victim, null))
                {
                    into[kept++] = col;
                }
            }

            return kept;
        }
    }

    /// <summary>
    /// How much of a player's body armour counts against a hit: scaled by the armour
    /// effect setting, the player's armour effectiveness, the attacker's difficulty and
    /// the share of the hit that armour applies to.
    /// </summary>
    public static class ArmorEffect
    {
        /// <summary>How many damage calls on a player are in progress.</summary>
        [System.ThreadStatic]
        private static int playerHit;

        /// <summary>The share of the current hit that armour does not apply to.</summary>
        [System.ThreadStatic]
        private static float penetration;

        /// <summary>The attacker of the current hit.</summary>
        [System.ThreadStatic]
        private static Character attacker;

        /// <summary>The armour multiplier from the armour effect setting and the player's armour effectiveness.</summary>
        public static float Factor(StatSet stats) => UnityEngine.Mathf.Max(0f, Tunables.Of("armor.effect"))
            * UnityEngine.Mathf.Max(0f, stats?.Apply(Stat.EffectivenessPct, 1f, Subjects.Of(Subject.ItemArmour)) ?? 1f);

        /// <summary>
        /// Outside a damage call the armour factor is applied here; inside one, the GetBodyArmor
        /// postfix below has already applied it, so it is not applied twice.
        /// </summary>
        public static float Against(Player p, StatSet stats, Character attacker)
        {
            if (p == null)
            {
                return 0f;
            }

            float armour = p.GetBodyArmor();
            if (playerHit <= 0)
            {
                armour *= Against(stats, attacker);
            }

            // a monster's armour penetration
            if (attacker != null && !attacker.IsPlayer())
            {
                // Subtracted after scaling, and the result is floored at zero.
                armour -= EnemyDifficulty.ArmorPenOf(attacker);
            }

            return UnityEngine.Mathf.Max(0f, armour);
        }

        /// <summary>The armour multiplier against <paramref name="from"/>: <see cref="Factor"/> times the attacker's difficulty factor.</summary>
        public static float Against(StatSet stats, Character from)
            => Factor(stats) * EnemyDifficulty.DifficultyHit(from);

        /// <summary>Marks a damage call on a player, with its attacker and armour share, while it runs.</summary>
        [HarmonyPatch(typeof(Character), "RPC_Damage")]
        static class Character_RPC_Damage_ArmorEffect
        {
            static void Prefix(Character __instance, HitData hit, out (bool, float, Character) __state)
            {
                // The old share and attacker are saved, so nested damage calls restore the outer
                // call's values on exit.
                __state = (__instance is Player, penetration, attacker);
                if (__state.Item1)
                {
                    playerHit++;
                    // penetration is one minus the armour share, so a share of 0.75 gives 0.25.
                    penetration = 1f - EnchantZero.ArmourShare(hit);
                    attacker = hit?.GetAttacker();
                }
            }

            static Exception Finalizer(Exception __exception, (bool, float, Character) __state)
            {
                if (__state.Item1)
                {
                    // The guard keeps the counter from dropping below zero.
                    if (playerHit > 0)
                    {
                        playerHit--;
                    }
                    penetration = __state.Item2;
                    attacker = __state.Item3;
                }
                // Returning the exception unchanged lets it propagate as it would have.
                return __exception;
            }
        }

        [HarmonyPatch]
        static class Player_GetBodyArmor_Effect
        {
            /// <summary>
            /// Targets Player's own GetBodyArmor where one is declared, otherwise Humanoid's.
            /// </summary>
            static MethodBase TargetMethod() => AccessTools.Method(typeof(Player), nameof(Player.GetBodyArmor))
                ?? AccessTools.Method(typeof(Humanoid), nameof(Humanoid.GetBodyArmor));

            [HarmonyPriority(Priority.High)]
            static void Postfix(Character __instance, ref float __result)
            {
                // Scaled only during a damage call on a player, only for the local player and only
                // when armour is positive.
                if (playerHit > 0 && __result > 0f && __instance == Player.m_localPlayer)
                {
                    // Armour 100, factor 0.8 and penetration 0.25 give 100 × 0.8 × 0.75 = 60.
                    __result *= Against(Progress.Current?.Stats, attacker) * (1f - penetration);
                }
            }
        }
    }
}
