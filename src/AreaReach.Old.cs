using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    /// <summary>
    /// Whether an area effect reaches something on the other side of a wall.
    ///
    /// Applied to what the player and tamed creatures own, so no other source of area effect changes.
    /// </summary>
    public static class AreaReach
    {
        static int mask;
        const float Pull = 0.2f;
        /// <summary>Targets an area effect did not reach.</summary>
        public static int Stopped;

        /// <summary>The layers a ray looks for walls in: the land and what is built.</summary>
        public static int Mask
        {
            get
            {
                if (mask == 0)
                    mask = LayerMask.GetMask("Default", "static_solid", "piece", "terrain");
                return mask;
            }
        }

        public static bool Applies(Character by) => by != null && (by.IsPlayer() || by.IsTamed());

        const float Lift = 0.4f;
        const float PropSize = 1.5f;
        const float PropHeight = 1.8f;

        /// <summary>Whether open ground lies between the centre and the target's chest or head, asked from the centre and again from a little above it.</summary>
        public static bool Reaches(Vector3 centre, Character c, Transform self = null)
        {
            if (c == null)
                return false;
            Vector3 chest = c.GetCenterPoint(), head = Vector3.Lerp(chest, c.GetTopPoint(), 0.75f);
            if (Clear(centre, chest, self) || Clear(centre, head, self))
                return true;
            // A centre that rests on or just under the ground can have every ray blocked by the
            // land, so the same asks are repeated from Lift higher.
            Vector3 raised = centre + Vector3.up * Lift;
            if (Clear(raised, chest, self) || Clear(raised, head, self))
                return true;
            // Counted only when all four rays are blocked.
            Stopped++;
            return false;
        }

        static readonly RaycastHit[] hits = new RaycastHit[16];

        /// <summary>Per-source memo of <see cref="Reaches(Vector3, Character, Transform)"/>: the answer stands for a quarter second.</summary>
        static readonly Dictionary<long, (float until, bool reaches)> memo = new Dictionary<long, (float, bool)>();
        static readonly Dictionary<int, bool> props = new Dictionary<int, bool>();

        /// <summary>Who is swinging and from where, while the swing runs.</summary>
        static Character swingBy;
        static Vector3 swingFrom;
        /// <summary>The swing's own stamp, so the memo keeps one swing's answers apart from another's.</summary>
        static int swingId;

        /// <summary>A player's area swing: its search for who it struck keeps only those it reaches.</summary>
        [HarmonyPatch(typeof(Attack), "DoAreaAttack")]
        static class AreaSwing
        {
            static void Prefix(Attack __instance, out bool __state)
            {
                __state = false;
                Humanoid on = __instance.m_character;
                if (on == null || !Applies(on))
                    return;
                Transform body = on.transform;
                swingFrom = __instance.GetAttackOrigin().position + Vector3.up * __instance.m_attackHeight + body.forward * __instance.m_attackRange + body.right * __instance.m_attackOffset;
                swingBy = on;
                // The high bit is forced on, so a swing stamp is always negative and can never
                // equal a non-negative instance ID handed to the memo by an area effect.
                swingId = swingId + 1 | int.MinValue;
                __state = true;
            }

            /// <summary>
            /// A finalizer runs even when the swing throws, so swingBy never stays set to leak into
            /// a later, unrelated overlap search.
            /// </summary>
            static void Finalizer(bool __state)
            {
                if (__state)
                    swingBy = null;
            }

            static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> code)
            {
                MethodInfo overlap = AccessTools.Method(typeof(Physics), nameof(Physics.OverlapSphereNonAlloc), new[] { typeof(Vector3), typeof(float), typeof(Collider[]), typeof(int), typeof(QueryTriggerInteraction) });
                MethodInfo ours = AccessTools.Method(typeof(AreaReach), nameof(SwingOverlap));
                int placed = 0;
                foreach (CodeInstruction c in code)
                {
                    // Every matching call is redirected, not just the first; placed counts them so
                    // a game update that removes the call is reported once.
                    if (c.Calls(overlap))
                    {
                        c.operand = ours;
                        placed++;
                    }
                    yield return c;
                }
                if (placed == 0)
                    Plugin.Log?.LogWarning("[AreaReach] the area swing's search not found: walls do not stop it");
            }
        }

        /// <summary>An area effect's own hit test: what it would hit is dropped when a wall stands between.</summary>
        [HarmonyPatch(typeof(Aoe), "ShouldHit")]
        static class AoeWalls
        {
            [HarmonyPriority(Priority.Low)]
            static void Postfix(Aoe __instance, Collider collider, ref bool __result)
            {
                // A result already false is left alone, so this only ever removes hits and never
                // adds them.
                if (!__result || __instance == null || !Applies(__instance.m_owner))
                    return;
                Character target = Projectile.FindHitObject(collider)?.GetComponent<Character>();
                if (target == null || target == __instance.m_owner)
                    return;
                Transform self = __instance.transform;
                // With a collider, its centre is taken relative to the effect's position without
                // rotation or scale.
                Vector3 centre = __instance.m_useCollider != null ? self.position + __instance.m_useCollider.center : self.position;
                if (!Reaches(__instance.GetInstanceID(), centre, target, self))
                    __result = false;
            }
        }

        public static bool Reaches(int source, Vector3 centre, Character c, Transform self = null)
        {
            if (c == null)
                return false;
            // The source fills the high 32 bits and the target's ID the low 32; the uint cast
            // keeps a negative target ID from sign-extending over the source half.
            long key = ((long)source << 32) ^ (uint)c.GetInstanceID();
            float now = Time.time;
            if (memo.TryGetValue(key, out var m) && m.until > now)
                return m.reaches;
            // Past 2048 entries the whole memo is dropped rather than pruned, so stale answers
            // cannot pile up; the next asks simply recompute.
            if (memo.Count > 2048)
                memo.Clear();
            bool r = Reaches(centre, c, self);
            memo[key] = (now + 0.25f, r);
            return r;
        }

        /// <summary>Everyone within the radius that the effect reaches.</summary>
        public static void InRange(Vector3 centre, float radius, List<Character> into)
        {
            Character.GetCharactersInRange(centre, radius, into);
            Filter(centre, into);
        }

        /// <summary>Drops from the list whoever the effect does not reach.</summary>
        public static void Filter(Vector3 centre, List<Character> list)
        {
            for (int i = list.Count - 1; i >= 0; i--)
            {
                if (list[i] == null || !Reaches(centre, list[i]))
                    list.RemoveAt(i);
            }
        }

        /// <summary>The area swing's search, keeping only the bodies the swing reaches.</summary>
        public static int SwingOverlap(Vector3 at, float radius, Collider[] into, int layers, QueryTriggerInteraction triggers)
        {
            int n = Physics.OverlapSphereNonAlloc(at, radius, into, layers, triggers);
            // Outside a patched swing the search passes through unchanged.
            if (swingBy == null)
                return n;
            int kept = 0;
            for (int i = 0; i < n; i++)
            {
                Collider col = into[i];
                Character hit = col != null ? Projectile.FindHitObject(col)?.GetComponent<Character>() : null;
                // Colliders that are not characters, and the swinger himself, are kept, so only
                // other characters behind walls are dropped; kept entries are packed to the front.
                if (hit == null || hit == swingBy || Reaches(swingId, swingFrom, hit))
                    into[kept++] = col;
            }
            return kept;
        }

        /// <summary>What a ray stops for: anything solid that is neither a body nor a prop.</summary>
        static bool Solid(Vector3 from, Vector3 dir, float length, Transform self)
        {
            int n = Physics.RaycastNonAlloc(from, dir, hits, length, Mask, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < n; i++)
            {
                Collider col = hits[i].collider;
                if (col == null)
                    continue;
                // The effect's own colliders never block its rays.
                if (self != null && col.transform.IsChildOf(self))
                    continue;
                if (col.GetComponentInParent<Character>() != null)
                    continue;
                if (Prop(col))
                    continue;
                return true;
            }
            return false;
        }

        /// <summary>What does not stop an effect: furniture, stations, containers, drops and anything small and low. Remembered per collider.</summary>
        internal static bool Prop(Collider col)
        {
            int id = col.GetInstanceID();
            if (props.TryGetValue(id, out bool p))
                return p;
            // Past 8192 colliders the cache is emptied whole; collider IDs of destroyed objects
            // would otherwise linger.
            if (props.Count > 8192)
                props.Clear();
            bool prop;
            Piece piece = col.GetComponentInParent<Piece>();
            Piece.PieceCategory cat = piece != null ? piece.m_category : Piece.PieceCategory.Max;
            // Crafting stations, furniture and food are props; what is built from a workbench or stonecutter is not.
            if (cat == Piece.PieceCategory.Furniture || cat == Piece.PieceCategory.Crafting || cat == Piece.PieceCategory.Feasts || cat == Piece.PieceCategory.Food || cat == Piece.PieceCategory.Meads)
                prop = true;
            else if (cat == Piece.PieceCategory.BuildingWorkbench || cat == Piece.PieceCategory.BuildingStonecutter || cat == Piece.PieceCategory.BuildingBlackMarble)
                prop = false;
            // A container, a drop or a pickable.
            else if (col.GetComponentInParent<Container>() != null || col.GetComponentInParent<ItemDrop>() != null || col.GetComponentInParent<Pickable>() != null)
                prop = true;
            // The land: never.
            else if (col.gameObject.layer == LayerMask.NameToLayer("terrain") || col.GetComponentInParent<Heightmap>() != null)
                prop = false;
            // Whatever is left is a prop when it is small and low.
            else
            {
                Vector3 s = col.bounds.size;
                // For example a box 1.2 wide and 1.0 tall is a prop; one 1.6 wide, or 1.9 tall,
                // blocks.
                prop = Mathf.Max(s.x, s.z) < PropSize && s.y < PropHeight;
            }

            props[id] = prop;
            return prop;
        }

        /// <summary>Across open ground, asked from each end.</summary>
        static bool Clear(Vector3 from, Vector3 to, Transform self)
        {
            Vector3 off = to - from;
            float dist = off.magnitude;
            // Within Lift of each other the ends count as touching, which also keeps len positive
            // after Pull is taken off below.
            if (dist <= Lift)
                return true;
            Vector3 dir = off / dist;
            // Starting Pull past the centre keeps the ray from stopping on a surface the centre
            // itself sits against, such as the floor a blast lands on.
            Vector3 start = from + dir * Pull;
            float len = dist - Pull;
            // A ray started inside a collider does not report that collider, so the ray is cast
            // from both ends and either one meeting something solid blocks.
            return !Solid(start, dir, len, self) &&
                   !Solid(to, -dir, len, self);
        }
    }
}
