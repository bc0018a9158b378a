using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    // A thrown bomb's blast sends a projectile back to the thrower, which explodes on them.
    // The return blast must not bounce again.
    public static class ReturningBombs
    {
        /// <summary>
        /// Holds the ticket of the bomb whose hit is being processed, per thread, so an explosion
        /// spawned during that hit can pick it up.
        /// </summary>
        [System.ThreadStatic]
        private static Ticket current;

        private sealed class BombSource : MonoBehaviour
        {
            public Ticket Value;
        }

        /// <summary>
        /// One ticket per thrown bomb; Start succeeds once, so a bomb sends back at most one
        /// projectile even if its blast fires from both Initiate and a trigger hit.
        /// </summary>
        internal sealed class Ticket
        {
            public bool Started;
            public GameObject ProjectilePrefab;

            public bool Start()
            {
                if (Started) return false;
                Started = true;
                return true;
            }
        }

        /// <summary>
        /// Marks a blast that is allowed to hit its own owner.
        /// </summary>
        private sealed class Dangerous : MonoBehaviour { }

        // Marks the blast launched by the returning projectile, so it never bounces again.
        public sealed class ReturnEcho : MonoBehaviour { }

        private sealed class BlastSource : MonoBehaviour
        {
            public Ticket Ticket;
            public Aoe Blast;
            public Character Owner;
            public HitData Hit;
            public ItemDrop.ItemData Item;
            public ItemDrop.ItemData Ammo;
            public float Noise;
            public Vector3 Velocity;
        }

        [HarmonyPatch(typeof(Projectile), nameof(Projectile.Setup))]
        private static class TrackBomb
        {
            /// <summary>
            /// Only the local player's bombs are tracked, and never the returning projectile
            /// itself.
            /// </summary>
            private static void Postfix(Projectile __instance, Character owner, ItemDrop.ItemData item)
            {
                if (owner != Player.m_localPlayer || !Enabled) return;
                if (WeaponAffixes.For(item).Kind != WeaponKind.Bombs) return;
                if (__instance.GetComponent<BombFlight>() != null) return;
                GameObject prefab = item?.m_shared.m_attack?.m_attackProjectile;
                if (prefab == null) return;
                BombSource source = __instance.gameObject.AddComponent<BombSource>();
                source.Value = new Ticket { ProjectilePrefab = prefab };
            }
        }

        [HarmonyPatch(typeof(Projectile), nameof(Projectile.OnHit))]
        private static class HitContext
        {
            /// <summary>
            /// The previous ticket is saved and restored in the finalizer, so nested hits and
            /// exceptions cannot leave a stale ticket behind.
            /// </summary>
            private static bool Prefix(Projectile __instance, out Ticket __state)
            {
                __state = current;
                // A returning projectile skips the normal hit; it explodes only through its own
                // flight step.
                if (__instance.GetComponent<BombFlight>() != null)
                    return false;
                current = __instance.GetComponent<BombSource>()?.Value;
                return true;
            }

            private static void Finalizer(Ticket __state) => current = __state;
        }

        [HarmonyPatch(typeof(Aoe), nameof(Aoe.Initiate))]
        private static class AfterExplosion
        {
            private static void Postfix(Aoe __instance) => Launch(__instance);
        }

        [HarmonyPatch(typeof(Aoe), nameof(Aoe.OnHit))]
        private static class AfterTriggerHit
        {
            private static void Postfix(Aoe __instance, bool __result)
            {
                if (__result) Launch(__instance);
            }
        }

        [HarmonyPatch(typeof(Projectile), nameof(Projectile.FixedUpdate))]
        private static class FlightUpdate
        {
            /// <summary>
            /// Runs first so the normal projectile movement never moves a returning bomb.
            /// </summary>
            [HarmonyPriority(Priority.First)]
            private static bool Prefix(Projectile __instance)
            {
                BombFlight flight = __instance.GetComponent<BombFlight>();
                if (flight == null) return true;
                // Only the network owner moves the projectile; other clients just skip the normal
                // update.
                if (__instance.m_nview != null && __instance.m_nview.IsValid() && __instance.m_nview.IsOwner())
                    flight.Step(Time.fixedDeltaTime);
                return false;
            }
        }

        // A marked blast may hit its own owner.
        [HarmonyPatch(typeof(Aoe), nameof(Aoe.ShouldHit))]
        private static class HitYourself
        {
            private static bool Prefix(Aoe __instance, Collider collider, ref bool __result)
            {
                if (__instance.GetComponent<Dangerous>() == null || __instance.m_owner == null) return true;
                Character hit = Projectile.FindHitObject(collider)?.GetComponent<Character>();
                if (hit != __instance.m_owner) return true;
                // Hitting the owner still respects the blast's character flag and dodge
                // invincibility.
                __result = __instance.m_hitCharacters && (!__instance.m_dodgeable || !hit.IsDodgeInvincible());
                return false;
            }
        }

        private static bool Enabled =>
            Progress.Current?.Stats.Has(Stat.BombReturnBlast) ?? false;

        internal static void Configure(Aoe blast, Character owner, Vector3 velocity, float noise,
            HitData hit, ItemDrop.ItemData item, ItemDrop.ItemData ammo, bool extraEcho)
        {
            // A return blast stays dangerous to its owner even if the passive was turned off
            // mid-flight.
            if (!Enabled && blast.GetComponent<ReturnEcho>() == null) return;
            if (blast.GetComponent<Dangerous>() == null) blast.gameObject.AddComponent<Dangerous>();
            blast.m_hitOwner = true;

            // An extra echo cancels any pending return, so that blast does not send a projectile
            // back.
            if (extraEcho)
            {
                BlastSource pending = blast.GetComponent<BlastSource>();
                if (pending != null) pending.Ticket = null;
                return;
            }
            // The return blast itself never gets a source, which stops it bouncing again.
            if (blast.GetComponent<ReturnEcho>() != null || current == null) return;

            BlastSource source = blast.gameObject.AddComponent<BlastSource>();
            source.Ticket = current;
            source.Blast = blast;
            source.Owner = owner;
            // The hit is cloned so later changes to the caller's hit data do not reach the delayed
            // projectile.
            source.Hit = hit?.Clone();
            source.Item = item;
            source.Ammo = ammo;
            source.Noise = noise;
            source.Velocity = velocity;
        }

        private static void Launch(Aoe aoe)
        {
            BlastSource source = aoe.GetComponent<BlastSource>();
            // Launches only for a living local owner, on the owning client, and only once per
            // ticket.
            if (source == null || source.Ticket == null || source.Owner == null
                || source.Owner != Player.m_localPlayer || source.Owner.IsDead()
                || (aoe.m_nview != null && !aoe.m_nview.IsOwner()) || !source.Ticket.Start()) return;

            // The blast prefab is looked up by name so the return blast is a fresh copy, not the
            // spent instance.
            GameObject blastPrefab = ZNetScene.instance.GetPrefab(Utils.GetPrefabName(aoe.gameObject));
            if (blastPrefab == null)
            {
                Plugin.Log?.LogWarning("Returning bomb: missing registered blast prefab");
                return;
            }

            GameObject flightObject = Object.Instantiate(source.Ticket.ProjectilePrefab, aoe.transform.position, aoe.transform.rotation);
            Projectile flight = flightObject.GetComponent<Projectile>();
            if (flight == null)
            {
                ZNetScene.instance.Destroy(flightObject);
                return;
            }

            BombFlight returning = flightObject.AddComponent<BombFlight>();
            // Setup runs before the fields below are cleared, so those overrides win over what
            // Setup sets.
            flight.Setup(source.Owner, source.Velocity, source.Noise, source.Hit, source.Item, source.Ammo);
            // No item drop or spawned effects, and no gravity or drag; the flight is steered
            // entirely by BombFlight.
            flight.m_spawnItem = null;
            flight.m_respawnItemOnHit = false;
            flight.m_spawnOnHit = null;
            flight.m_randomSpawnOnHit.Clear();
            flight.m_spawnOnTtl = false;
            flight.m_gravity = flight.m_drag = 0f;
            flight.m_ttl = 30f;
            flight.m_attachToRigidBody = flight.m_attachToClosestBone = false;
            returning.Initialize(flight, source.Owner, blastPrefab, source.Hit, source.Item,
                source.Ammo, source.Noise, Mathf.Max(10f, source.Velocity.magnitude));
        }

        public sealed class BombFlight : MonoBehaviour
        {
            private Projectile p;
            private Character owner;
            private GameObject blastPrefab;
            private HitData hit;
            private ItemDrop.ItemData item, ammo;
            private float noise, speed, elapsed;
            private bool done;

            public void Initialize(Projectile projectile, Character character, GameObject blast,
                HitData original, ItemDrop.ItemData source, ItemDrop.ItemData ammunition,
                float hitNoise, float velocity)
            {
                p = projectile;
                owner = character;
                blastPrefab = blast;
                hit = original?.Clone();
                item = source;
                ammo = ammunition;
                noise = hitNoise;
                speed = velocity;
            }

            public void Step(float dt)
            {
                if (done || p == null) return;
                elapsed += dt;
                // Gives up after 30 seconds, matching the projectile's ttl, or when the owner is
                // gone or dead.
                if (owner == null || owner.IsDead() || elapsed >= 30f)
                {
                    done = true;
                    ZNetScene.instance.Destroy(gameObject);
                    return;
                }

                Vector3 before = transform.position;
                Vector3 target = owner.GetCenterPoint();
                Vector3 next = Vector3.MoveTowards(before, target, speed * dt);
                transform.position = next;
                // Velocity is set from the actual move so the rotation and hit direction follow
                // the path; the 0.001 floor avoids dividing by zero.
                p.m_vel = (next - before) / Mathf.Max(0.001f, dt);
                if (p.m_vel.sqrMagnitude > 0.01f) transform.rotation = Quaternion.LookRotation(p.m_vel);
                // Explodes within 0.4 units of the owner's center.
                if (Vector3.Distance(next, target) > 0.4f) return;

                // Set first so a later step in the same frame cannot spawn a second blast.
                done = true;
                GameObject blastObject = Object.Instantiate(blastPrefab, next, Quaternion.identity);
                // Marked as an echo before Setup, so Configure sees it and gives it no source to
                // bounce from.
                blastObject.AddComponent<ReturnEcho>();
                Aoe blast = blastObject.GetComponent<Aoe>();
                if (blast != null)
                {
                    blast.Setup(owner, Vector3.zero, noise, hit, item, ammo);
                    blast.m_useTriggers = false;
                    blast.m_hitAfterTtl = false;
                    // Triggers off and init already run, so the blast hits at once on the spot
                    // instead of waiting for a collider.
                    blast.m_initRun = true;
                    blast.m_activationTimer = 0f;
                    // The self-inflicted blast does not raise skills.
                    blast.m_canRaiseSkill = false;
                }
                else ZNetScene.instance.Destroy(blastObject);
                ZNetScene.instance.Destroy(gameObject);
            }
        }
    }
}
