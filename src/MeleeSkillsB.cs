/*
 * Gathers the helpers that the melee techniques share. A chain of swing-speed steps rescales the
 * animation factor. Other helpers find the world-space tip of the held weapon, aim from the camera
 * at the first hostile or surface and cap the aim at reach, and look up a weapon's kind and
 * element and whether a technique's switch is on. Scope builds hit subjects from an attack's
 * weapon, secondary and projectile flags, the current charge and the skill, and AreaOf and RangeOf
 * pass those subjects to Blasts. The layer mask and the ray buffer are static and shared by every
 * Aim call.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using PassiveTree.Gems;
namespace PassiveTree {
    // Shared helpers for the melee skill gems: swing speed, the weapon's tip,
    // aiming, the weapon's kind and element, and the hit scope of a technique.
    public static class MeleeSkillsB
    {
        /// <summary>
        /// Steps run in the order they were added. Each takes the player, the attack and the factor
        /// so far and returns the new factor, so steps of 1.2 and then 0.5 turn 1.0 into 0.6.
        /// </summary>
        internal static readonly System.Collections.Generic.List<System.Func<Player, Attack, float, float>> Speeds = new System.Collections.Generic.List<System.Func<Player, Attack, float, float>>();

        /// <summary>
        /// Zero means the layer mask has not been built yet; Aim fills it on its first call.
        /// </summary>
        static int aimMask;

        // Swing speed: every registered step in Speeds gets the factor in turn.
        // A step that fails is reported and skipped.
        public static float AnimFactor(Player p, Attack a, float factor)
        {
            // Without a player or an attack the factor passes through untouched and no step runs.
            if (p == null || a == null) return factor;
            foreach (var step in Speeds)
                try { factor = step(p, a, factor); } catch (Exception e) { Guard.Report("skill swing speed", e); }
            return factor;
        }

        // The far end of what the right hand holds: the corner of its renderers'
        // bounds furthest from the hand. Without a hand, a point ahead of the player.
        public static Vector3 TipOf(Player p)
        {
            var hand = p != null && p.m_visEquipment != null ? p.m_visEquipment.m_rightHand : null;
            if (hand == null) return p != null ? (p.GetCenterPoint() + p.transform.forward * 1.2f) : Vector3.zero;
            var best = hand.position;
            // Squared distance of the best corner so far. Starting at zero means that any corner
            // away from the hand replaces the hand position.
            float bd = 0f;
            bool any = false;
            foreach (var r in hand.GetComponentsInChildren<Renderer>())
            {
                // Effect renderers are skipped so that trails and particles do not push the tip
                // past the weapon itself.
                if (r is ParticleSystemRenderer || r is TrailRenderer || r is LineRenderer) continue;
                var b = r.bounds; // World space.
                any = true;
                // The three low bits of i pick the sign on each axis, so 0 to 7 walks all eight
                // box corners; i = 5 gives (+x, -y, +z).
                for (int i = 0; i < 8; i++)
                {
                    var c = b.center + Vector3.Scale(b.extents,
                        new Vector3((i & 1) == 0 ? -1f : 1f, (i & 2) == 0 ? -1f : 1f, (i & 4) == 0 ? -1f : 1f));
                    float d = (c - hand.position).sqrMagnitude;
                    if (d > bd) { bd = d; best = c; }
                }
            }
            // When only effect renderers, or none, hang under the hand, the fallback lies ahead of
            // the hand rather than at it.
            return any ? best : (hand.position + p.transform.forward * 1.2f);
        }

        /// <summary>
        /// Shared by all Aim calls; the non-alloc query keeps at most 24 hits.
        /// </summary>
        static readonly RaycastHit[] rays = new RaycastHit[24];

        // Where the player points, at arm's reach and no further: the first hostile
        // character or surface along the view, else the ground ahead at full reach.
        // Reports the enemy hit, if any. The result is dropped onto the floor below.
        public static Vector3 Aim(Player p, float reach, out Character enemy)
        {
            enemy = null;
            var dir = p.GetLookDir();
            if (dir.sqrMagnitude < 0.0001f) dir = p.transform.forward;
            var cam = GameCamera.instance;
            var origin = cam != null ? cam.transform.position : p.GetEyePoint();
            var ray = cam != null ? cam.transform.forward : dir; // Along the camera's view when there is one.
            if (aimMask == 0) aimMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "character", "character_net", "character_noenv", "vehicle");
            // Every hit along the ray, nearest first.
            int n = Physics.RaycastNonAlloc(origin, ray, rays, reach + Vector3.Distance(origin, p.transform.position) + 2f, aimMask, QueryTriggerInteraction.Ignore);
            // The non-alloc query leaves its hits unordered, so only the first n are sorted here
            // before the loop picks the nearest.
            Array.Sort(rays, 0, n, Comparer<RaycastHit>.Create((x, y) => x.distance.CompareTo(y.distance)));
            Vector3 point = Vector3.zero; bool found = false;
            for (int i = 0; i < n; i++)
            {
                var h = rays[i];
                // Colliders belonging to the player's own hierarchy are passed over.
                if (h.collider == null || h.collider.transform.IsChildOf(p.transform)) continue;
                var c = h.collider.GetComponentInParent<Character>();
                if (c != null)
                {
                    // Dead or friendly characters do not stop the search; it goes on to what lies
                    // behind them.
                    if (c.IsDead() || !HitBuilder.Hostile(p, c)) continue;
                    enemy = c; point = c.transform.position; found = true;
                    break;
                }
                point = h.point; found = true;
                break;
            }
            if (!found)
                point = p.transform.position + Vector3.ProjectOnPlane(ray, Vector3.up).normalized * reach;
            var flat = point - p.transform.position; flat.y = 0f;
            // Only the horizontal distance is capped and the height offset is kept: a point 5 m
            // away on the flat, with reach 3, becomes 3 m out at the same height.
            if (flat.magnitude > reach) point = p.transform.position + flat.normalized * reach + Vector3.up * (point.y - p.transform.position.y);
            return Floor.Under(point, 2f, 6f);
        }

        // The weapon's kind as the affixes see it; none without an item.
        public static WeaponKind KindOf(ItemDrop.ItemData w)
        {
            return w != null && w.m_shared != null ? WeaponAffixes.For(w).Kind : WeaponKind.None;
        }

        // A technique is on when the weapon has a kind and the switch, counted with
        // the gems slotted into the weapon, is above zero.
        public static bool On(StatSet s, Stat sw, ItemDrop.ItemData w) { return s != null && KindOf(w) != WeaponKind.None && s.Get(sw, GemWeapons.SkillChips(w).Slotted()) > 0f; }
        /// <summary>
        /// Both unarmed kinds count as fighting with fists.
        /// </summary>
        public static bool Fists(WeaponKind k) { return k == WeaponKind.Unarmed || k == WeaponKind.BareHands; }

        // The sweeps hit with the weapon's element: only the largest single
        // component of its damage.
        public static MeleeBFx.Element ElementOf(ItemDrop.ItemData w)
        {
            // Without a weapon the element falls back to Physical.
            return w != null ? MeleeBFx.Largest(w.GetDamage()) : MeleeBFx.Element.Physical;
        }

        // The hit scope of an attack: its weapon, whether it is a secondary or a
        // projectile attack, whether it is charged, and its skill.
        public static Subjects Scope(Attack a, HitTag tags)
        {
            // A set ChargedAttacks.Current counts as charged, and the given tags are combined with
            // the context's current tags.
            var s = HitContext.Of(WeaponAffixes.For(a), HitSource.Attack, SecondaryAttacks.Secondary(a), ProjectileMods.IsProjectileAttack(a),
                ChargedAttacks.Current != null, tags | HitContext.Current);
            // The attack's skill is added after the subjects are built, so it joins the weapon's
            // scope.
            SkillReach.AddSkill(ref s, SkillReach.Of(a));
            return s;
        }

        /// <summary>
        /// The item-only scope is never a projectile or charged, and it takes the given tags
        /// without the current context's.
        /// </summary>
        public static Subjects Scope(ItemDrop.ItemData w, bool secondary, HitTag tags)
        {
            return HitContext.Of(WeaponAffixes.For(w), HitSource.Attack, secondary, false, false, tags);
        }

        public static float AreaOf(StatSet s, Attack a, HitTag tags) { return Blasts.AreaFactor(s, Scope(a, tags)); }
        /// <summary>
        /// Without stats the range factor is 1, which leaves range unchanged.
        /// </summary>
        public static float RangeOf(StatSet s, Attack a, HitTag tags) { return s != null ? Blasts.RangeFactor(s, Scope(a, tags)) : 1f; }
    }
}
