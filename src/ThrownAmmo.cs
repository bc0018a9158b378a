using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    public static class ThrownAmmo
    {
        /// <summary>
        /// Thrown ammo and the generic Throwing, plus the projectile's own
        /// kind when one is given.
        /// </summary>
        public static Subjects Scope(Subject kind = Subject.None)
        {
            var subjects = Subjects.Of(Subject.ThrownAmmo, Subject.Throwing);
            // Adding None is assumed to leave the set as thrown ammo and throwing.
            subjects.Add(kind);
            return subjects;
        }

        /// <summary>
        /// How often a thrown weapon comes back, read at the point of use.
        /// </summary>
        public static float Chance(Subject kind = Subject.None)
        {
            var stats = Progress.Current?.Stats;
            return stats != null ? StatText.Clamp(Stat.RefundChance, stats.Get(Stat.RefundChance, Scope(kind))) : 0f;
        }

        /// <summary>
        /// Rolls the refund chance; true when the thrown item is kept.
        /// </summary>
        public static bool Saved(Subject kind = Subject.None)
        {
            var chance = Chance(kind);
            // Random.value is in [0, 1], so a chance of 1 always keeps the item and 0 never does.
            if (chance <= 0f || UnityEngine.Random.value >= chance)
            {
                return false;
            }

            Kept++;
            if (Plugin.NotifyCombat.Value)
            {
                Player.m_localPlayer?.Message(MessageHud.MessageType.TopLeft, L.Id("ui.thrown-ammo.saved", $"Ammunition saved!"));
            }
            return true;
        }

        public static int Kept;
    }

    /// <summary>
    /// What a hurled weapon does the moment it is down.
    /// </summary>
    public static class ThrownImpact
    {
        enum Action
        {
            None,
            Slam,
            Spell
        }

        /// <summary>One thing happens per landing, not one per thing: a weapon
        /// that brought itself back is not also slammed on the way down.</summary>
        sealed class Landed : MonoBehaviour
        {
        }

        /// <summary>
        /// A thrown weapon landing on anything but a body: a club slams the
        /// ground there, a sceptre casts there.
        /// </summary>
        [HarmonyPatch(typeof(Projectile), nameof(Projectile.OnHit))]
        static class OnLanding
        {
            // Nothing happens when another patch skipped the original.
            [HarmonyPriority(900)]
            static void Postfix(Projectile __instance, Collider collider, Vector3 hitPoint, bool water, bool __runOriginal)
            {
                // Only a real hit on solid ground counts; water and hits the original skipped do
                // nothing.
                if (!__runOriginal || water || collider == null || !__instance.m_didHit)
                {
                    return;
                }

                var player = __instance.m_owner as Player;
                if (player == null || player != Player.m_localPlayer || player.IsDead())
                {
                    return;
                }

                // The marker makes a second OnHit on the same projectile a no-op, so one landing
                // does one thing.
                if (__instance.GetComponent<Landed>() != null)
                {
                    return;
                }

                // A weapon on its way back is not slammed.
                var mods = __instance.GetComponent<ProjMods>();
                if (mods != null && mods.Returning)
                {
                    return;
                }

                var hitObject = Projectile.FindHitObject(collider);
                // Bodies are handled by the normal projectile hit; this path is for ground and
                // objects only.
                if (hitObject != null && hitObject.GetComponent<Character>() != null)
                {
                    return;
                }

                var action = Classify(__instance, out var weapon);
                if (action == Action.None)
                {
                    return;
                }

                // Added before the action runs, so even an action that throws counts as this
                // projectile's one landing.
                __instance.gameObject.AddComponent<Landed>();
                var mult = mods != null ? mods.DamageMult : 1f;

                try
                {
                    if (action == Action.Spell)
                    {
                        Sceptres.CastOnGround(player, weapon, mult, hitPoint);
                    }
                    else
                    {
                        Slam(player, weapon, mult, hitPoint);
                    }
                }
                catch (System.Exception e)
                {
                    Guard.Report("бросок: удар о землю", e);
                }
            }

            static Action Classify(Projectile p, out ItemDrop.ItemData weapon)
            {
                weapon = p != null ? p.m_weapon : null;
                // Ammo items are never slammed or cast, even when their kind would match.
                if (weapon?.m_shared == null || weapon.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Ammo)
                {
                    return Action.None;
                }

                var config = WeaponAffixes.For(weapon, true);
                if (config.Kind == WeaponKind.Scepters)
                {
                    return Action.Spell;
                }

                if (config.Kind == WeaponKind.Clubs)
                {
                    return Action.Slam;
                }

                return Action.None;
            }
        }

        /// <summary>
        /// Fixed buffers: an overlap with more colliders than 96 or 128 only handles the first ones
        /// found.
        /// </summary>
        static readonly Collider[] Buffer = new Collider[96];
        static readonly Collider[] Things = new Collider[128];

        /// <summary>
        /// A club down on its head: hostile bodies and destructible things
        /// around the landing spot take a share of the weapon's damage.
        /// </summary>
        static void Slam(Player me, ItemDrop.ItemData weapon, float factor, Vector3 point)
        {
            // Weapons marked for tamed targets only never slam.
            if (weapon?.m_shared != null && weapon.m_shared.m_tamedOnly)
            {
                return;
            }

            Slams++;
            var stats = Progress.Current?.Stats;
            var subjects = Subjects.Fighting(WeaponAffixes.For(weapon, true));
            subjects.Add(Subject.Slam);
            subjects.Add(Subject.Area);

            var radius = Tunables.Of("slam.ground-radius") * Blasts.AreaFactor(stats, subjects.Slotted());
            // Slams and effects are centred on the floor found under the landing point, not the
            // raw hit point.
            var feet = Floor.Under(point, 3f, 8f);
            WaveFx.Area(WaveFx.Cue.SlamImpact, feet, Vector3.up, radius);

            var damage = Tunables.Of("throw.slam-damage") * factor;
            var sh = weapon.m_shared;

            HitData Blow(Character victim, Vector3 hitAt, Vector3 dir)
            {
                var skill = me.GetRandomSkillFactor(sh.m_skillType);
                var hit = new HitData
                {
                    m_toolTier = (short)sh.m_toolTier,
                    m_skillLevel = me.GetSkillLevel(sh.m_skillType),
                    m_itemLevel = (short)weapon.m_quality,
                    m_itemWorldLevel = (byte)weapon.m_worldLevel,
                    m_pushForce = sh.m_attackForce * skill,
                    m_backstabBonus = sh.m_backstabBonus,
                    m_dodgeable = sh.m_dodgeable,
                    m_blockable = sh.m_blockable,
                    m_skill = sh.m_skillType,
                    m_skillRaiseAmount = 0f,
                    m_point = hitAt,
                    m_dir = dir.sqrMagnitude > 1e-4f ? dir.normalized : Vector3.down,
                    m_hitType = HitData.HitType.PlayerHit,
                    m_ranged = false
                };
                hit.m_damage.Add(weapon.GetDamage());
                // The weapon's own damage is rescaled by the skill roll times the slam tunable
                // times the return share; with a tunable of 0.5, a share of 1 and a skill roll of
                // 1 each damage type halves.
                hit.m_damage.Modify(skill * damage);
                hit.SetAttacker(me);
                HitBuilder.Outgoing(me, victim, hit, weapon, HitTag.Slam | HitTag.Area);
                return hit;
            }

            // Creatures: the attack's character mask.
            var count = Physics.OverlapSphereNonAlloc(feet, radius, Buffer, Attack.m_attackMaskCharacters, QueryTriggerInteraction.Ignore);
            // A creature with several colliders is hit once.
            var done = new HashSet<Character>();
            for (var i = 0; i < count; i++)
            {
                var body = Buffer[i] != null ? Projectile.FindHitObject(Buffer[i])?.GetComponent<Character>() : null;
                if (body == null || !done.Add(body) || !HitBuilder.Hostile(me, body) || !AreaReach.Reaches(feet, body))
                {
                    continue;
                }

                // Dodging bodies are skipped only when the weapon is dodgeable.
                if (sh.m_dodgeable && body.IsDodgeInvincible())
                {
                    continue;
                }

                var toward = body.transform.position - feet;
                // Flattened so the push is sideways; directly under a body it falls back to
                // straight down.
                toward.y = 0f;
                HitBuilder.Deliver(body, Blow(body, body.GetCenterPoint(), toward), HitTag.Slam | HitTag.Area);
            }

            // Everything else a swing can hit, bar bodies and building
            // pieces: one hit per object, through its IDestructible.
            var things = Physics.OverlapSphereNonAlloc(feet, radius, Things, Attack.m_attackMask, QueryTriggerInteraction.Ignore);
            var picked = new HashSet<GameObject>();
            for (var i = 0; i < things; i++)
            {
                var where0 = Things[i] != null ? Projectile.FindHitObject(Things[i]) : null;
                // The thrower, bodies already handled above, and building pieces are never struck
                // by this pass.
                if (where0 == null || where0 == me.gameObject || where0.GetComponent<Character>() != null || where0.GetComponent<WearNTear>() != null)
                {
                    continue;
                }

                if (!picked.Add(where0))
                {
                    continue;
                }

                // A view that is no longer valid is left alone.
                var netView = where0.GetComponent<ZNetView>();
                if (netView != null && !netView.IsValid())
                {
                    continue;
                }

                var destructible = where0.GetComponent<IDestructible>();
                if (destructible == null)
                {
                    continue;
                }

                // The point of the collider nearest the landing spot.
                var surface = Things[i] is MeshCollider mesh && !mesh.convex
                    ? Things[i].ClosestPointOnBounds(feet)
                    : Things[i].ClosestPoint(feet);
                var away = surface - feet;
                away.y = 0f;
                var hit = Blow(null, surface, away);
                hit.m_hitCollider = Things[i];

                // The hit is delivered inside its own slam context.
                var slot = HitContext.Push(HitTag.Slam | HitTag.Area);
                try
                {
                    destructible.Damage(hit);
                }
                finally
                {
                    // Popped in finally so a throwing Damage call cannot leave the slam context on
                    // the stack.
                    HitContext.Pop(slot);
                }
            }

            CreatedTargets.HitArea(me, feet, radius, HitTag.Slam | HitTag.Area);
        }

        public static int Slams;
    }
}
