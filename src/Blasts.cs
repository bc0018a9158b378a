/*
 * Enlarges the local player's melee swings, area attacks, projectile blasts and area objects by
 * area and range stat factors, and keeps their visuals in step. Harmony patches on the attack
 * trigger multiply the attack's range and ray width for the length of the trigger, record which
 * effect lists and slam to scale, and put the values back in a finalizer. While that runs, the
 * effect-creation patch multiplies the scale of new effects by a shared visual factor. A shared
 * struck set is cleared at each trigger and filled from each character the local player damages
 * while swinging, so the extra reach passes never hit anyone twice. Area objects are grown once at
 * setup and remember their factor on a component, which the initiate and hit patches load back
 * into the visual factor.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    public static class Blasts
    {
        /// <summary>
        /// Nesting count of area damage calls. Each area hit and trigger prefix raises it, its
        /// finalizer lowers it with a floor of zero, and tearing down the network scene resets it
        /// to zero.
        /// </summary>
        static int depth;
        /// <summary>
        /// When set, Grow logs each area's size before and after it is grown.
        /// </summary>
        public static bool Trace;
        /// <summary>
        /// The attack trigger, weapon trigger, weapon terrain-hit and attack terrain-hit effect
        /// lists of the swing being widened. The create patch scales only these by the swing
        /// factor, or fits them to a slam ring, and the trigger finalizer clears them.
        /// </summary>
        static EffectList swingA, swingW, swingT, swingT2;
        /// <summary>
        /// Shrink passed to the slam ring fit: 0 when no slam is being widened, 0.45 for a slam,
        /// and 0.6 for a slam that is also a leap.
        /// </summary>
        static float slamShrink;
        /// <summary>
        /// slamOf is the attack whose slam effects are being fitted. widened is the attack whose
        /// hit points prefer damageable objects; it is set only when that attack did not already
        /// hit through walls.
        /// </summary>
        static Attack slamOf, widened;
        /// <summary>
        /// True from the start of the local player's attack trigger until its finalizer, so the
        /// character damage patch records who was hit.
        /// </summary>
        static bool swinging;
        // True while an area is dealing its damage
        public static bool Now => depth > 0;
        /// <summary>
        /// Multiplies an area's damage radius, its use-collider box and each other sphere, box and
        /// capsule collider under it by the factor, floored at 0.1. A null area or a factor of
        /// about 1 changes nothing. Growing twice compounds: factors of 1.5 and then 2 leave a
        /// stored Grown factor of 3.
        /// </summary>
        public static void Grow(Aoe aoe, float factor)
        {
            if (aoe == null || Mathf.Approximately(factor, 1f)) return;
            factor = Mathf.Max(0.1f, factor);
            string before = Trace ? Size(aoe) : null;
            // The real damage, and everything Valheim reads it from
            aoe.m_radius *= factor;
            if (aoe.m_useCollider != null) aoe.m_useCollider.size *= factor;
            foreach (var c in aoe.GetComponentsInChildren<Collider>())
            {
                // The use collider was already scaled above, so it is skipped here to keep it from
                // growing twice.
                if (c == null || c == aoe.m_useCollider) continue;
                if (c is SphereCollider sc) sc.radius *= factor;
                else if (c is BoxCollider bc) bc.size *= factor;
                else if (c is CapsuleCollider cc) { cc.radius *= factor; cc.height *= factor; }
            }
            // Remembered on the area, so the effects it creates later are drawn at the same size
            var g = aoe.GetComponent<Grown>() ?? aoe.gameObject.AddComponent<Grown>();
            g.Factor *= factor;
            // And the look of it, in place rather than with Aoe's scale: a particle system
            // under another particle system would otherwise grow twice.
            foreach (var fx in aoe.GetComponentsInChildren<ParticleSystem>(true))
            {
                // Hierarchy scaling makes each particle system follow its transform's scale, so
                // the localScale change below shows up in what it emits.
                var main = fx.main; main.scalingMode = ParticleSystemScalingMode.Hierarchy;
                Transform t = fx.transform.parent;
                bool child = false;
                // Walks up from the parent to the area root looking for an enclosing particle
                // system. Only the outermost systems are rescaled; nested ones inherit that scale
                // through the hierarchy.
                while (t != null && t != aoe.transform) { if (t.GetComponent<ParticleSystem>() != null) { child = true; break; } t = t.parent; }
                // A system on the area root itself keeps its scale, because scaling the root
                // transform would also scale the colliders that were already grown.
                if (!child && fx.transform != aoe.transform) fx.transform.localScale *= factor;
            }
            if (Trace) Plugin.Log?.LogInfo($"[Взрыв] {aoe.name}: x{factor:0.##}; было {before}; стало {Size(aoe)}");
        }
        /// <summary>
        /// Overload that reads the area stat under an empty scope. The formula is (1 + additive
        /// AreaPct) × its multiplier, floored at 0.1: +50% with a multiplier of 1 gives 1.5.
        /// </summary>
        public static float AreaFactor(StatSet s) => AreaFactor(s, Subjects.None);

        /// <summary>
        /// Reads RangePct under the scope with Melee required and returns (1 + additive) ×
        /// multiplier, floored at 0.1. For example, +30% with a multiplier of 1.2 gives 1.3 × 1.2 =
        /// 1.56. A null stat set gives 1.
        /// </summary>
        public static float RangeFactor(StatSet s, Subjects scope)
        { return s == null ? 1f : Mathf.Max(0.1f, (1 + s.Get(Stat.RangePct, scope.Require(Subject.Melee))) * s.MulOf(Stat.RangePct, scope.Require(Subject.Melee))); }

        /// <summary>
        /// Builds a swing's scope from the weapon profile. It always includes Attack, adds
        /// AltAttack for a secondary attack and Slam for a slam. The trigger prefix uses this one
        /// scope for both area and range.
        /// </summary>
        public static Subjects SwingScope(WeaponProfile p, bool alt, bool slam)
        {
            var scope = Subjects.Fighting(p);
            scope.Add(Subject.Attack);
            if (alt) scope.Add(Subject.AltAttack);
            if (slam) scope.Add(Subject.Slam);
            return scope;
        }

        // An area spell's own scope is the damage it does; the scaled area stat
        // it reads is the one scoped to what it is.
        public static float AreaFactor(StatSet s, Subjects scope)
        { return s == null ? 1f : Mathf.Max(0.1f, (1 + s.Get(Stat.AreaPct, scope)) * s.MulOf(Stat.AreaPct, scope)); }

        // Anything a swing can damage: destructibles and characters.
        private static bool Solid(GameObject go) =>
            go != null && (go.GetComponent<IDestructible>() != null || go.GetComponent<Character>() != null);

        /// <summary>
        /// Read-only view of the characters already hit during the current local swing.
        /// </summary>
        public static IEnumerable<Character> Struck => struck;

        // What a widened swing is reaching for, handed to the sweep as it looks
        readonly static Collider[] near = new Collider[64];
        /// <summary>
        /// Extra pass after a widened swing. It searches a sphere at attack height around the
        /// player, with radius equal to the ray width plus the character extra, and damages enemies
        /// not yet struck. It skips the player, dead, tamed and player characters, non-enemies,
        /// anything AreaReach rejects, anything behind the player when the attack angle is under
        /// 180 degrees, and targets dodging a dodgeable weapon.
        /// </summary>
        private static void NearZone(Attack a)
        {
            var me = a.m_character as Player;
            if (me == null || a.m_weapon == null) return;
            float reach = a.m_attackRayWidth + a.m_attackRayWidthCharExtra;
            // A reach of 0.05 m or less adds nothing, so the pass stops.
            if (reach <= 0.05f) return;
            Vector3 o = me.transform.position + Vector3.up * a.m_attackHeight;
            Vector3 f = me.transform.forward;
            int mask = LayerMask.GetMask(new[] { "character", "character_net", "character_ghost", "hitbox", "character_noenv" });
            // The non-allocating query fills at most the 64 slots of the buffer.
            int n = Physics.OverlapSphereNonAlloc(o, reach, near, mask, QueryTriggerInteraction.Ignore);
            // One random skill factor is rolled per pass and shared by every hit in it.
            float skill = me.GetRandomSkillFactor(a.m_weapon.m_shared.m_skillType);
            for (int i = 0; i < n; i++)
            {
                var hit = near[i] == null ? null : Projectile.FindHitObject(near[i]);
                var ch = hit == null ? null : hit.GetComponent<Character>();
                if (ch == null || ch == me || ch.IsDead() || ch.IsTamed() || ch.IsPlayer() || !BaseAI.IsEnemy(me, ch)) continue;
                if (struck.Contains(ch)) continue;
                if (!AreaReach.Reaches(o, ch)) continue;
                Vector3 to = ch.GetCenterPoint() - o;
                // A dot product of zero or less means the target's center is level with or behind
                // the player's facing.
                if (a.m_attackAngle < 180f && Vector3.Dot(to, f) <= 0f) continue;
                if (a.m_weapon.m_shared.m_dodgeable && ch.IsDodgeInvincible()) continue;
                // The character is added before it is damaged, so its other colliders later in the
                // loop find it already struck.
                struck.Add(ch);
                ch.Damage(SwingHit(a, me, ch, o, skill));
            }
        }
        // Scratch buffers for the reach sphere
        readonly static Collider[] touch = new Collider[64];
        /// <summary>
        /// Parallel lists filled by Touching: the nearest surface point of touchC[i] is touchP[i].
        /// </summary>
        readonly static List<Character> touchC = new List<Character>();
        readonly static List<Vector3> touchP = new List<Vector3>();
        /// <summary>
        /// Cached layer masks. A value of 0 means the mask is not built yet, and each property
        /// fills its field on first read.
        /// </summary>
        static int charMask, solidMask, pieceMask, swingMask;
        public static int CharMask => charMask == 0 ? charMask = LayerMask.GetMask("character", "character_net", "character_ghost", "hitbox", "character_noenv") : charMask;
        private static int SolidMask => solidMask == 0 ? solidMask = LayerMask.GetMask("static_solid", "piece") : solidMask;
        // Where a body and a reach meet. Physics finds the closest point only on
        // primitives and convex meshes; a concave mesh answers with its bounds.
        public static Vector3 SurfacePoint(Collider col, Vector3 from)
        { return !(col is MeshCollider mc) || mc.convex ? col.ClosestPoint(from) : col.bounds.ClosestPoint(from); }
        // Characters inside a reach sphere, with the nearest surface point of each
        public static void Touching(Vector3 from, float reach, List<Character> into, List<Vector3> point = null)
        {
            into.Clear(); point?.Clear();
            // Two queries, first on character layers and then on piece layers, so characters whose
            // colliders sit on piece layers are found too. Collect merges both results into the
            // same lists.
            int n = Physics.OverlapSphereNonAlloc(from, reach, touch, CharMask, QueryTriggerInteraction.Ignore);
            Collect(from, n, into, point);
            n = Physics.OverlapSphereNonAlloc(from, reach, touch, PieceMask, QueryTriggerInteraction.Ignore);
            Collect(from, n, into, point);
        }
        static int PieceMask => pieceMask == 0 ? pieceMask = LayerMask.GetMask("piece", "piece_nonsolid") : pieceMask;
        /// <summary>
        /// Resolves each collider to a Character on its hit object. The first collider of a
        /// character adds it; later colliders only replace its point when they are nearer the
        /// origin. A body found at 2.0 m and then at 1.4 m keeps the 1.4 m point.
        /// </summary>
        static void Collect(Vector3 from, int n, List<Character> into, List<Vector3> point)
        {
            for (int i = 0; i < n; i++)
            {
                var c = touch[i]; if (c == null) continue;
                var hit = Projectile.FindHitObject(c);
                var ch = hit == null ? null : hit.GetComponent<Character>();
                if (ch == null) continue;
                Vector3 p = SurfacePoint(c, from);
                int at = into.IndexOf(ch);
                if (at < 0) { into.Add(ch); point?.Add(p); continue; }
                if (point != null && (p - from).sqrMagnitude < (point[at] - from).sqrMagnitude) point[at] = p;
            }
        }
        /// <summary>
        /// Summary of the last traced SurfaceStrike: its reach, its cone and the outcome for each
        /// body.
        /// </summary>
        public static string LastSurface = "-";
        /// <summary>
        /// When set, SurfaceStrike records why each body was or was not hit.
        /// </summary>
        public static bool TraceSurface;
        /// <summary>
        /// Damages each hostile character touching a reach sphere, at its nearest surface point,
        /// and returns how many were hit. A body is skipped if it is the player, already struck,
        /// tamed or not hostile, or dodging a dodgeable weapon. It is also skipped if it lies
        /// outside a flat cone of half the attack angle plus 15 degrees, or behind solid ground or
        /// a piece. A 90 degree attack allows 60 degrees either side.
        /// </summary>
        public static int SurfaceStrike(Attack a, Vector3 origin, Vector3 dir, float reach)
        {
            var me = a?.m_character as Player;
            if (me == null || a.m_weapon == null) return 0;
            Touching(origin, reach, touchC, touchP);
            var log = TraceSurface ? new System.Text.StringBuilder() : null;
            float skill = me.GetRandomSkillFactor(a.m_weapon.m_shared.m_skillType);
            int bodies = 0;
            for (int i = 0; i < touchC.Count; i++)
            {
                var ch = touchC[i]; Vector3 hit = touchP[i];
                Vector3 to = hit - origin;
                float len = to.magnitude;
                // The angle is measured on the horizontal plane; the logged distance keeps the
                // full 3D length.
                to.y = 0f;
                // A point almost straight above or below the origin has no horizontal direction,
                // so it counts as inside the cone.
                float angle = to.sqrMagnitude > 1e-4f ? Vector3.Angle(to, dir) : 0f;
                string because = null;
                if (ch == me) because = "self";
                else if (struck.Contains(ch)) because = "already struck";
                else if (ch.IsTamed() || !HitBuilder.Hostile(me, ch)) because = "not hostile";
                // Only inside the swing's cone, with some slack at its edges
                else if (to.sqrMagnitude > 1e-4f && a.m_attackAngle < 180f && angle > a.m_attackAngle * 0.5f + 15f) because = "outside the swing";
                else if (a.m_weapon.m_shared.m_dodgeable && ch.IsDodgeInvincible()) because = "dodging";
                else if (to.sqrMagnitude > 1e-4f && Physics.Linecast(origin, touchP[i], SolidMask, QueryTriggerInteraction.Ignore)) because = "behind a wall";
                // The player's own body is left out of the log.
                if (log != null && ch != me)
                    log.Append(Utils.GetPrefabName(ch.gameObject)).Append(' ').Append(len.ToString("0.0")).Append(" m ").Append(angle.ToString("0")).Append("deg ").Append(because ?? "HIT").Append("; ");
                if (because != null) continue;
                struck.Add(ch); bodies++;
                HitData hd = SwingHit(a, me, ch, origin, skill);
                // The hit lands where the reach meets the body's surface
                hd.m_point = touchP[i];
                ch.Damage(hd);
            }
            if (log != null) LastSurface = $"reach {reach:0.0} m, cone {a.m_attackAngle * .5f + 15f:0}deg: " + (log.Length > 0 ? log.ToString() : "no bodies");
            return bodies;
        }
        static int SwingMask => swingMask == 0 ? swingMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid",
            "character", "character_net", "character_ghost", "hitbox", "character_noenv", "vehicle") : swingMask;

        // Everything inside the widened cone: characters once each, and
        // destructibles that are not build pieces.
        readonly static Collider[] swingTouch = new Collider[96];
        readonly static HashSet<GameObject> swingSeen = new HashSet<GameObject>();
        /// <summary>
        /// Hits everything in the widened cone, not only characters, and returns how many objects
        /// were damaged. It uses a sphere overlap plus a 0.35 m sphere cast along the swing that
        /// starts 0.3 m behind the origin. Characters follow the same struck, tamed, hostile and
        /// dodge rules as SurfaceStrike. Other destructibles are hit unless they carry WearNTear,
        /// so build pieces are left alone.
        /// </summary>
        public static int SwingStrikeOthers(Attack a, Vector3 origin, Vector3 dir, float reach)
        {
            var me = a?.m_character as Player;
            if (me == null || a.m_weapon == null) return 0;
            int n = Physics.OverlapSphereNonAlloc(origin, reach, swingTouch, SwingMask, QueryTriggerInteraction.Ignore);
            swingSeen.Clear();
            int hit = 0;
            float skill = me.GetRandomSkillFactor(a.m_weapon.m_shared.m_skillType);
            void Consider(Collider c, Vector3 at)
            {
                var hit0 = Projectile.FindHitObject(c);
                // swingSeen.Add returns false for an object already considered, so an object met
                // by both queries, or by several of its colliders, is handled once.
                if (hit0 == null || hit0 == me.gameObject || !swingSeen.Add(hit0)) return;
                Vector3 p = at;
                Vector3 to = p - origin; to.y = 0f;
                // Points almost at the origin pass the cone test, and so does any point when the
                // attack covers 180 degrees or more.
                if (to.sqrMagnitude <= 1e-4f || a.m_attackAngle >= 180f || Vector3.Angle(to, dir) <= a.m_attackAngle * 0.5f + 15f)
                {
                    // Line of sight is checked against solid and piece layers. A blocking collider
                    // that resolves to the target itself does not block it.
                    if (to.sqrMagnitude <= 1e-4f || !Physics.Linecast(origin, p, out var cover, SolidMask, QueryTriggerInteraction.Ignore) || Projectile.FindHitObject(cover.collider) == hit0)
                    {
                        var ch = hit0.GetComponent<Character>();
                        if (ch != null)
                        {
                            if (!struck.Contains(ch) && !ch.IsTamed() && HitBuilder.Hostile(me, ch) && !(a.m_weapon.m_shared.m_dodgeable && ch.IsDodgeInvincible()))
                            { struck.Add(ch); var hd = SwingHit(a, me, p, origin, skill, c); ch.Damage(hd); hit++; }
                            // A character never falls through to the destructible branch, even
                            // when it was skipped.
                            return;
                        }
                        var d = hit0.GetComponent<IDestructible>();
                        if (d != null && hit0.GetComponent<WearNTear>() == null)
                        { var hd = SwingHit(a, me, p, origin, skill, c); d.Damage(hd); hit++; }
                    }
                }
            }
            // Along the swing's direction as well, for what the sphere alone misses
            var rayHits = Physics.SphereCastAll(origin - dir.normalized * 0.30f, 0.35f, dir.normalized, reach + 0.30f,
                SwingMask, QueryTriggerInteraction.Ignore);
            // Overlap results, with their nearest surface points, go first, so the cast only adds
            // objects the sphere missed.
            for (int i = 0; i < n; i++) { var c = swingTouch[i]; if (c == null) continue; Consider(c, SurfacePoint(c, origin)); }
            for (int i = 0; i < rayHits.Length; i++)
            {
                var c = rayHits[i].collider;
                if (c == null) continue;
                // A cast that starts inside a collider reports a zero point, so the collider's
                // bounds center is used instead.
                Consider(c, rayHits[i].point == Vector3.zero ? c.bounds.center : rayHits[i].point);
            }
            return hit;
        }
        /// <summary>
        /// A hit on a character lands at its center point, on its main collider.
        /// </summary>
        static HitData SwingHit(Attack a, Player me, Character victim, Vector3 origin, float skill) =>
            SwingHit(a, me, victim.GetCenterPoint(), origin, skill, victim.GetCollider());
        /// <summary>
        /// Builds a player melee hit from the weapon's shared data and the attack's force, stagger
        /// and skill-raise values. The push force is scaled by the rolled skill factor. The hit
        /// then goes through the attack's own damage modifier and HitBuilder.Outgoing before it is
        /// returned.
        /// </summary>
        static HitData SwingHit(Attack a, Player me, Vector3 at, Vector3 origin, float skill, Collider col)
        {
            ItemDrop.ItemData.SharedData shared = a.m_weapon.m_shared;
            var hd = new HitData
            {
                m_toolTier = (short)shared.m_toolTier,
                m_skillLevel = me.GetSkillLevel(shared.m_skillType),
                m_itemLevel = (short)a.m_weapon.m_quality,
                m_pushForce = shared.m_attackForce * skill * a.m_forceMultiplier,
                m_backstabBonus = shared.m_backstabBonus,
                m_staggerMultiplier = a.m_staggerMultiplier,
                m_dodgeable = shared.m_dodgeable,
                m_blockable = shared.m_blockable,
                m_skill = shared.m_skillType,
                m_skillRaiseAmount = a.m_raiseSkillAmount,
                m_damage = a.m_weapon.GetDamage(),
                m_point = at,
                m_hitType = HitData.HitType.PlayerHit,
                m_ranged = false
            };
            // The attack status effect is applied when its chance is at least 1 or wins a roll.
            // Otherwise an item named Unarmed carries 99999 and any other item 0.
            hd.m_statusEffectHash = shared.m_attackStatusEffect != null && (shared.m_attackStatusEffectChance >= 1f || UnityEngine.Random.Range(0f, 1f) < shared.m_attackStatusEffectChance) ? shared.m_attackStatusEffect.NameHash() : ((shared.m_name == "Unarmed") ? 99999 : 0);
            // The hit direction runs from the swing origin to the hit point.
            hd.m_dir = (hd.m_point - origin).normalized;
            hd.SetAttacker(me);
            hd.m_hitCollider = col;
            // ModifyDamage is called by reflection with the same skill factor; when the method was
            // not found the field is null and this step is skipped.
            modifyDamage?.Invoke(a, new object[] { hd, skill });
            HitBuilder.Outgoing(me, null, hd, a.m_weapon);
            return hd;
        }
        // How much an area has been grown, read again when it draws its effects.
        public class Grown : MonoBehaviour { public float Factor = 1f; }
        // The scale for effects created right now, and the widened swing's own effect scale.
        static float visual = 1f;
        /// <summary>
        /// Multiplier for the widened swing's own trigger effects; it is 1 outside a widened swing.
        /// </summary>
        static float swingFx = 1f;
        // Set by the look pass below: which visual found the slam ring, and how big it came out.
        internal static string LastSlamFit = "";

        /// <summary>
        /// Scales a spawned effect by hand: its root scale, hierarchy scaling on every particle
        /// system below it so they follow, and the range of each light.
        /// </summary>
        static void ScaleVisual(Transform root, float factor)
        {
            root.localScale *= factor;
            foreach (var fx in root.GetComponentsInChildren<ParticleSystem>(true))
            { var main = fx.main; main.scalingMode = ParticleSystemScalingMode.Hierarchy; }
            foreach (var l in root.GetComponentsInChildren<Light>(true)) l.range *= factor;
        }
        /// <summary>
        /// Describes an area for the trace log: its radius, its use-collider box size, and counts
        /// of the other sphere, box and remaining colliders.
        /// </summary>
        static string Size(Aoe aoe)
        {
            var sb = new StringBuilder();
            sb.Append("радиус ").Append(aoe.m_radius.ToString("0.##"));
            if (aoe.m_useCollider != null) sb.Append(", коробка ").Append(aoe.m_useCollider.size.ToString("0.##"));
            int s = 0, b = 0, o = 0;
            foreach (var c in aoe.GetComponentsInChildren<Collider>())
            {
                if (c == null || c == aoe.m_useCollider) continue;
                if (c is SphereCollider) s++; else if (c is BoxCollider) b++; else o++;
            }
            if (s + b + o > 0) sb.Append($", коллайдеры: шаров {s}, коробок {b}, прочих {o}");
            return sb.ToString();
        }
        /// <summary>
        /// Characters the local player has hit during the current attack trigger. The damage patch
        /// and every extra reach pass share it, and it is cleared at trigger start and end.
        /// </summary>
        static readonly HashSet<Character> struck = new HashSet<Character>();
        /// <summary>
        /// Attack.ModifyDamage is looked up by name when the class loads, so SwingHit can apply it
        /// to hits built outside the attack.
        /// </summary>
        static readonly MethodInfo modifyDamage = AccessTools.Method(typeof(Attack), "ModifyDamage", new[] { typeof(HitData), typeof(float) });
        /// <summary>
        /// Harmony finalizers run even when the patched method throws, so depth comes back down.
        /// </summary>
        [HarmonyPatch(typeof(Aoe), nameof(Aoe.OnHit))]
        static class Aoe_OnHit { static void Prefix() => depth++; static void Finalizer() => depth = Mathf.Max(0, depth - 1); }
        [HarmonyPatch(typeof(Aoe), nameof(Aoe.CauseTriggerDamage))]
        static class Aoe_Trigger { static void Prefix() => depth++; static void Finalizer() => depth = Mathf.Max(0, depth - 1); }
        /// <summary>
        /// Resets depth when the scene is torn down, so a count left above zero does not carry into
        /// the next scene.
        /// </summary>
        [HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.OnDestroy))]
        static class Scene_End { static void Postfix() => depth = 0; }
        /// <summary>The area factor of the local player's last swing (read by the self-test).</summary>
        internal static float LastSwingArea = -1f;

        // The local player's swings and area attacks grow with the area and range
        // stats for the duration of the trigger; everything is put back afterwards.
        [HarmonyPatch(typeof(Attack), nameof(Attack.OnAttackTrigger))]
        static class Attack_OnAttackTrigger_Area
        {
            /// <summary>
            /// Only the local player's trigger changes shared state. The struck set is cleared and
            /// swinging is set before the attack type check, so attacks that are not widened still
            /// record their hits.
            /// </summary>
            static void Prefix(Attack __instance, out Saved __state)
            {
                __state = default;
                if (__instance.m_character == null || __instance.m_character != Player.m_localPlayer) return;
                struck.Clear();
                swinging = true;
                var t = __instance.m_attackType;
                // Only horizontal, vertical and area attacks are widened. For other attacks
                // nothing is saved, and the finalizer has nothing to restore.
                if (t != Attack.AttackType.Horizontal && t != Attack.AttackType.Vertical && t != Attack.AttackType.Area) return;
                // Mining keeps the pick's own reach
                if (__instance.m_weapon?.m_shared?.m_skillType == Skills.SkillType.Pickaxes) return;
                // Built once, the same scope for the area and the range of this swing.
                var scope = SwingScope(PassiveTree.WeaponAffixes.For(__instance), PassiveTree.SecondaryAttacks.IsCurrent(__instance.m_character), PassiveTree.Slams.IsSlam(__instance));
                // LastSwingArea records the area factor even when it is 1.
                float growth = AreaFactor(Progress.Current?.Stats, scope);
                LastSwingArea = growth;
                // Area attacks ignore the range stat; their reach factor is 1.
                float reach = t == Attack.AttackType.Area ? 1f : RangeFactor(Progress.Current?.Stats, scope);
                // Range-only case. With an area factor of 1 and a range factor of, say, 1.4, only
                // the attack range is multiplied by 1.4; effects and the wall flag are untouched.
                // RangeOnly also stops the postfix near-zone pass.
                if (Mathf.Approximately(growth, 1f) && t != Attack.AttackType.Area && !Mathf.Approximately(reach, 1f))
                {
                    // Only the reach grows: width and effects stay as they are
                    __state = new Saved { On = true, RangeOnly = true, Range = __instance.m_attackRange, Width = __instance.m_attackRayWidth, Extra = __instance.m_attackRayWidthCharExtra, Visual = visual, Through = __instance.m_hitThroughWalls };
                    __instance.m_attackRange *= reach;
                    return;
                }
                // A non-area attack whose area and range factors are both about 1 is left
                // unchanged.
                if (Mathf.Approximately(growth, 1f) && t != Attack.AttackType.Area) return;
                __state = new Saved { On=true, Range=__instance.m_attackRange, Width=__instance.m_attackRayWidth, Extra=__instance.m_attackRayWidthCharExtra,
                    Visual=visual, Through=__instance.m_hitThroughWalls };
                // Range grows by both factors: area 1.2 and range 1.5 turn a 2 m range into 3.6 m.
                // Width and the character extra grow by area alone.
                if (t != Attack.AttackType.Area) __instance.m_attackRange *= growth * reach;
                __instance.m_attackRayWidth *= growth; __instance.m_attackRayWidthCharExtra *= growth;
                // An area attack always reaches a little into the bodies it meets
                if (t == Attack.AttackType.Area) __instance.m_attackRayWidthCharExtra = Mathf.Max(__instance.m_attackRayWidthCharExtra, 0.05f);
                // The effect lists are remembered so the create patch can scale or fit them while
                // this trigger runs.
                swingFx = growth;
                swingA = __instance.m_triggerEffect;
                swingW = __instance.m_weapon?.m_shared?.m_triggerEffect;
                swingT = __instance.m_weapon?.m_shared?.m_hitTerrainEffect;
                swingT2 = __instance.m_hitTerrainEffect;
                // A slam's effects are fitted to its ring instead of being scaled.
                slamShrink = PassiveTree.Slams.IsSlam(__instance) ? 0.45f : 0f;
                if (slamShrink > 0f && PassiveTree.JotunHeir.IsLeap(__instance)) slamShrink = 0.6f;
                slamOf = slamShrink > 0f ? __instance : null;
                // Hit-point filtering is turned on only for attacks that did not already hit
                // through walls.
                if (!__instance.m_hitThroughWalls) widened = __instance;
                // The reach and the look do not answer to a wall the swing passes through.
                __instance.m_hitThroughWalls = true;
            }
            /// <summary>
            /// After the attack's own hits, a widened non-area swing gets the near-zone pass for
            /// enemies inside its widened ray width.
            /// </summary>
            static void Postfix(Attack __instance, Saved __state)
            {
                if (!__state.On || __state.RangeOnly || __instance.m_attackType == Attack.AttackType.Area) return;
                NearZone(__instance);
            }
            /// <summary>
            /// Runs even if the trigger throws. It restores range, width, character extra, the wall
            /// flag and visual from the saved copy, and clears the swing effect and slam fields.
            /// </summary>
            static void Finalizer(Attack __instance, Saved __state)
            {
                swinging = false;
                struck.Clear();
                if (!__state.On) return;
                __instance.m_attackRange = __state.Range;
                __instance.m_attackRayWidth = __state.Width;
                __instance.m_attackRayWidthCharExtra = __state.Extra;
                visual = __state.Visual;
                swingFx = 1f; swingT2 = null; swingT = null; swingW = null; swingA = null;
                slamShrink = 0f; slamOf = null;
                __instance.m_hitThroughWalls = __state.Through;
                widened = null;
            }
            /// <summary>
            /// Values to restore. On marks that the prefix changed the attack; RangeOnly marks that
            /// only the range changed.
            /// </summary>
            struct Saved { public bool On, Through, RangeOnly; public float Range, Width, Extra, Visual; }
        }
        // While a swing is widened, anything it can damage takes the hit
        // ahead of bare terrain and other objects in the point list.
        [HarmonyPatch(typeof(Attack), "AddHitPoint")]
        static class WidenedHitPoints
        {
            /// <summary>
            /// For the widened attack only. A non-damageable object is added only while the list
            /// holds no damageable one, and adding a damageable object first removes every
            /// non-damageable entry. A list of rock and ground points is emptied when a character
            /// is added, and later ground points are refused.
            /// </summary>
            static bool Prefix(Attack __instance, List<Attack.HitPoint> list, GameObject go)
            {
                if (widened == null || __instance != widened || list == null) return true;
                if (!Solid(go)) return !list.Exists(h => Solid(h.go));
                list.RemoveAll(h => !Solid(h.go));
                return true;
            }
        }
        // Whatever the local player's swing damages is not struck twice by the widened reach.
        [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
        static class Character_Damage_Note
        {
            /// <summary>
            /// Records each character the local player damages during a swing, including the
            /// attack's own hits, so the extra passes skip them.
            /// </summary>
            static void Prefix(Character __instance, HitData hit)
            { if (swinging && __instance != null && hit != null && hit.GetAttacker() == Player.m_localPlayer) struck.Add(__instance); }
        }
        [HarmonyPatch(typeof(Projectile), nameof(Projectile.Setup))]
        static class Projectile_Setup_Area
        {
            /// <summary>
            /// Multiplies a local player's projectile blast radius by the area factor for its
            /// weapon, scoped to Area and Projectile.
            /// </summary>
            static void Postfix(Projectile __instance, Character owner)
            {
                if (owner == null || owner != Player.m_localPlayer || __instance.m_aoe <= 0f) return;
                var scope = Subjects.Fighting(PassiveTree.WeaponAffixes.For(__instance.m_weapon, true, false, null));
                scope.Add(Subject.Area); scope.Add(Subject.Projectile);
                float f = AreaFactor(Progress.Current?.Stats, scope);
                if (!Mathf.Approximately(f, 1f)) __instance.m_aoe *= f;
            }
        }
        [HarmonyPatch(typeof(Projectile), nameof(Projectile.OnHit))]
        static class Projectile_OnHit_Visual
        {
            /// <summary>
            /// Saves visual and multiplies it by the staff hit visual for every projectile. For the
            /// local player's area projectiles it also multiplies by the area factor, so impact
            /// effects match the blast's size. The finalizer restores the saved value.
            /// </summary>
            static void Prefix(Projectile __instance, out float __state)
            {
                __state = visual;
                visual *= PassiveTree.StarterStaves.HitVisual(__instance);
                if (__instance.m_owner == null || __instance.m_owner != Player.m_localPlayer) return;
                // A projectile counts as an area projectile when it has a blast radius or spawns
                // something carrying an Aoe.
                if (!(__instance.m_aoe > 0f || (__instance.m_spawnOnHit != null && __instance.m_spawnOnHit.GetComponent<Aoe>() != null))) return;
                var scope = Subjects.Fighting(PassiveTree.WeaponAffixes.For(__instance.m_weapon, true, false, null));
                scope.Add(Subject.Area); scope.Add(Subject.Projectile);
                visual *= AreaFactor(Progress.Current?.Stats, scope);
            }
            static void Finalizer(float __state) => visual = __state;
        }
        /// <summary>
        /// While an area initiates or hits, visual becomes that area's stored Grown factor, or 1
        /// for an area never grown. The previous value is saved and restored rather than reset, so
        /// nested calls unwind correctly.
        /// </summary>
        [HarmonyPatch(typeof(Aoe), nameof(Aoe.Initiate))]
        static class Aoe_Initiate { static void Prefix(Aoe __instance, out float __state) { __state = visual; visual = __instance.GetComponent<Grown>()?.Factor ?? 1f; } static void Finalizer(float __state) => visual = __state; }
        [HarmonyPatch(typeof(Aoe), nameof(Aoe.OnHit))]
        static class Aoe_OnHit_Visual { static void Prefix(Aoe __instance, out float __state) { __state = visual; visual = __instance.GetComponent<Grown>()?.Factor ?? 1f; } static void Finalizer(float __state) => visual = __state; }
        // The whole visual, not only its scale: a particle emitter sizes what it
        // spawns at the time it runs, and these children listen longer than Aoe.
        [HarmonyPatch(typeof(EffectList), nameof(EffectList.Create))]
        static class EffectList_Create
        {
            // The effects of the slam being widened right now
            static bool SlamLook(EffectList list) =>
                slamShrink > 0f && slamOf != null && list != null && (list == swingA || list == swingW || list == swingT || list == swingT2);
            /// <summary>
            /// Effects are scaled by visual. The widened swing's own trigger lists are also
            /// multiplied by swingFx, unless they belong to a slam, which is fitted instead. The
            /// resulting factor is handed to the postfix.
            /// </summary>
            static void Prefix(EffectList __instance, ref float scale, out float __state)
            {
                float f = visual;
                if (!SlamLook(__instance) && !Mathf.Approximately(swingFx, 1f) && __instance != null
                    && (__instance == swingA || __instance == swingW)) f *= swingFx;
                __state = f;
                // Scale is passed by reference, so the list applies the multiplied value to the
                // entries it scales itself.
                if (!Mathf.Approximately(f, 1f)) scale *= f;
            }
            // A slam's effects are fitted to the slam's ring; the rest that were not
            // already scaled by their list are resized by hand.
            static void Postfix(EffectList __instance, GameObject[] __result, float __state)
            {
                // Slam effects that contain particles are fitted to the slam radius with the
                // shrink value, and the last result is kept in LastSlamFit. A fit that throws is
                // ignored, and nothing else is rescaled for a slam.
                if (__result != null && SlamLook(__instance))
                {
                    float reach = PassiveTree.Slams.Radius(slamOf);
                    foreach (var r in __result)
                    {
                        if (r == null || r.GetComponentInChildren<ParticleSystem>(true) == null) continue;
                        try { float fit = AreaLook.Fit(r, reach, AreaLook.Natural(r.name), slamShrink);
                              Blasts.LastSlamFit = r.name.Replace("(Clone)", "") + " r " + reach.ToString("0.0") + " x" + fit.ToString("0.00"); }
                        catch { }
                    }
                    return;
                }
                // For other effects, each instance whose prefab entry is not marked to take the
                // list's scale is resized by hand. An instance that matches no prefab by name is
                // resized as well.
                if (Mathf.Approximately(__state, 1f) || __result == null || __instance?.m_effectPrefabs == null) return;
                foreach (var r in __result)
                {
                    if (r == null) continue;
                    // Instantiated objects carry a (Clone) suffix, which is removed to match
                    // prefab names.
                    string n = r.name.Replace("(Clone)", "");
                    bool picked = false;
                    foreach (var e in __instance.m_effectPrefabs)
                        if (e != null && e.m_prefab != null && e.m_prefab.name == n) { picked = e.m_scale; break; }
                    if (!picked) ScaleVisual(r.transform, __state);
                }
            }
        }
        // The local player's areas grow with the area stats of the item that made them.
        [HarmonyPatch(typeof(Aoe), nameof(Aoe.Setup))]
        static class Aoe_Area
        {
            /// <summary>
            /// Grows each area the local player sets up by the area factor of its item. The scope
            /// adds Area, plus the Mine and ChainSecond tags when the current hit context carries
            /// them.
            /// </summary>
            static void Postfix(Aoe __instance, Character owner, ItemDrop.ItemData item)
            {
                if (owner == null || owner != Player.m_localPlayer) return;
                var scope = Subjects.Fighting(PassiveTree.WeaponAffixes.For(item, true, false, null));
                scope.Add(Subject.Area); PassiveTree.HitContext.AddSystems(ref scope, PassiveTree.HitContext.Current & (PassiveTree.HitTag.Mine | PassiveTree.HitTag.ChainSecond));
                float f = AreaFactor(Progress.Current?.Stats, scope);
                if (!Mathf.Approximately(f, 1f)) Grow(__instance, f);
            }
        }
    }
}
