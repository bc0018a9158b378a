using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using static EffectArea;
using static SE_Stats;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace PassiveTree
{
    /// An incoming projectile parried at the guard is thrown back at whoever
    /// fired it. The projectile is the same kind the attacker shot, flown
    /// straight and bent a little toward the attacker, until it meets them or
    /// its lifetime runs out. Nothing is saved: a disconnect takes the shot with
    /// it rather than leaving a ghost. Only the machine that owns the projectile
    /// steers it; the ZDO flag marks it so every machine draws its trail.
    public static class ParryReflect
    {
        internal const string Key = "pt.reflect";

        /// The projectile that actually hit the guard is the surest source of the
        /// prefab to throw back, and it is nearby. Failing that, the weapon's own
        /// shot stands in, which is what the game fires from that weapon anyway.
        private static GameObject PrefabOf(Character attacker, Vector3 at)
        {
            // The search keeps only projectiles within 4 units of the hit point, since 16 is
            // compared against squared distance; past that the weapon's shot is used instead.
            Projectile nearest = null;
            float best = 16f;
            foreach (Projectile p in Object.FindObjectsOfType<Projectile>())
            {
                if (p == null || p.m_owner != attacker) continue;
                float d = (p.transform.position - at).sqrMagnitude;
                if (d < best) { best = d; nearest = p; }
            }
            ZNetScene scene = ZNetScene.instance;
            if (scene == null) return null;
            if (nearest != null)
            {
                // Resolving by prefab name means the clone starts from the scene's prefab, not
                // from the live projectile whose state has already been changed by its own flight.
                GameObject byName = scene.GetPrefab(Utils.GetPrefabName(nearest.gameObject));
                if (byName != null) return byName;
            }
            return (attacker as Humanoid)?.GetCurrentWeapon()?.m_shared?.m_attack?.m_attackProjectile;
        }

        private static void Launch(Player p, Character attacker, Pending was)
        {
            GameObject prefab = PrefabOf(attacker, was.Point);
            if (prefab == null || prefab.GetComponent<Projectile>() == null) return;
            Vector3 mid = p.GetCenterPoint();
            Vector3 toward = (attacker.GetCenterPoint() - mid).normalized;
            // Stops the launch when player and attacker share a centre point, because normalizing
            // a near-zero vector leaves no direction to fly in.
            if (toward.sqrMagnitude < 0.01f) return;
            // Starting 0.9 units out along the throw line keeps the spawn clear of the player's
            // own centre.
            Vector3 start = mid + toward * 0.9f;
            GameObject go = Object.Instantiate(prefab, start, Quaternion.LookRotation(toward));
            Projectile shot = go.GetComponent<Projectile>();
            HitData hit = new HitData
            {
                m_damage = was.Damage,
                m_pushForce = was.Push,
                m_blockable = true,
                m_dodgeable = true,
                m_ranged = true,
                m_statusEffectHash = was.Status,
                m_skill = Skills.SkillType.Blocking,
                m_skillRaiseAmount = 0f
            };
            float speed = Tunables.Of("reflect.speed");
            // The player becomes the owner here, so the attacker takes the hit and the parrier
            // gets the credit; a zero skill raise means a reflect trains nothing.
            shot.Setup(p, toward * speed, -1f, hit, null, null);
            // Gravity and drag are cleared so that Flight alone sets the speed; otherwise the shot
            // would sag and slow between fixed steps.
            shot.m_gravity = 0f;
            shot.m_drag = 0f;
            // The shot starts beside the player, so hitting the owner and the owner raytest are
            // turned off to keep it from striking the one who threw it back.
            shot.m_hitOwner = false;
            shot.m_doOwnerRaytest = false;
            // Lifetime is never shortened, only raised to at least 6 seconds, which leaves time
            // for a slow turn to reach the attacker.
            shot.m_ttl = Mathf.Max(shot.m_ttl, 6f);
            // The flag is set once the instance exists, so Projectile_Awake_Trail only sees it on
            // copies other machines build from the ZDO.
            go.GetComponent<ZNetView>()?.GetZDO()?.Set(Key, true);
            go.AddComponent<Flight>().Init(shot, attacker, speed);
            Trail.Add(go);
            Fx("vfx_HitSparks", start);
            Fx("fx_perfectblock", start);
        }

        private static void Fx(string name, Vector3 at)
        {
            GameObject prefab = ZNetScene.instance?.GetPrefab(name);
            // Only prefabs with no ZNetView are spawned, which keeps these effects local and out
            // of the network.
            if (prefab != null && prefab.GetComponent<ZNetView>() == null) Object.Instantiate(prefab, at, Quaternion.identity);
        }

        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.BlockAttack))]
        private static class Humanoid_BlockAttack_Reflect
        {
            private static void Prefix(Humanoid __instance, HitData hit, out Pending __state)
            {
                // Harmony needs the out state assigned on every path; a default Pending has On
                // false, so Postfix does nothing.
                __state = default(Pending);
                if (__instance != Player.m_localPlayer || hit == null || !hit.m_ranged) return;
                if (Progress.Current?.Stats?.Has(Stat.ParryReflectProjectile) != true) return;
                // The hit is copied here in Prefix because BlockAttack may change it before
                // Postfix runs.
                if (!Combat.IsParry(__instance, hit)) return;

                __state = new Pending
                {
                    On = true,
                    Damage = hit.m_damage,
                    Point = hit.m_point,
                    Status = hit.m_statusEffectHash,
                    Push = hit.m_pushForce
                };
            }

            private static void Postfix(Humanoid __instance, Character attacker, bool __result, Pending __state)
            {
                Pending was = __state;
                // Reflecting only when the block succeeded stops a parry that failed from still
                // sending a shot back; the same-character check keeps it from aiming at itself.
                if (!was.On || !__result || !Combat.Alive(attacker) || attacker == __instance) return;
                try
                {
                    Launch((Player)__instance, attacker, was);
                }
                catch (System.Exception e)
                {
                    Plugin.Log?.LogWarning("reflect: " + e.Message);
                }
            }
        }

        /// Carries the projectile back in a straight line, a little bent toward
        /// the attacker. Only the machine that owns the ZDO steers it; the others
        /// see the position the game syncs from there.
        private class Flight : MonoBehaviour
        {
            private Projectile proj;
            private Character target;
            private float speed;
            private ZNetView view;

            public void Init(Projectile p, Character t, float s) { proj = p; target = t; speed = s; view = GetComponent<ZNetView>(); }

            private void FixedUpdate()
            {
                if (proj == null || view == null || !view.IsValid() || !view.IsOwner()) return;
                float dt = Time.fixedDeltaTime;
                // Speed grows by accel times dt and is capped at max. With accel 20 and a step of
                // 0.02s, that adds 0.4 each tick.
                speed = Mathf.Min(speed + Tunables.Of("reflect.accel") * dt, Tunables.Of("reflect.max"));
                Vector3 was = proj.m_vel;
                // A stalled velocity falls back to the facing set at spawn, so the heading is
                // never a zero vector.
                Vector3 heading = was.sqrMagnitude > 0.001f ? was.normalized : transform.forward;
                if (target != null && !target.IsDead())
                {
                    Vector3 toward = (target.GetCenterPoint() - transform.position).normalized;
                    // Turn is given in degrees per second and capped per step. At 90 and 0.02s,
                    // each tick bends the heading by at most 1.8 degrees.
                    heading = Vector3.RotateTowards(heading, toward, Tunables.Of("reflect.turn") * Mathf.Deg2Rad * dt, 0f);
                }

                // Straight, not the bow's parabola.
                proj.m_vel = heading * speed;
            }
        }

        /// A streak behind every projectile that has been thrown back, so the eye
        /// can find it when a whole room is firing. Added to every machine's copy,
        /// since each one draws its own.
        private static class Trail
        {
            /// <summary>
            /// One material is shared by every trail and made on first use; if the shader is
            /// missing, no trail is drawn.
            /// </summary>
            private static Material mat;

            public static void Add(GameObject go)
            {
                // The guard stops a second trail when Launch and the Awake patch both run on the
                // owner's copy.
                if (go == null || go.GetComponent<TrailRenderer>() != null) return;
                if (mat == null)
                {
                    Shader sh = GameShaders.Find("Sprites/Default");
                    if (sh == null) return;
                    mat = new Material(sh);
                }
                TrailRenderer tr = go.AddComponent<TrailRenderer>();
                tr.material = mat;
                tr.time = 0.35f;
                tr.minVertexDistance = 0.1f;
                tr.startWidth = 0.28f;
                tr.endWidth = 0f;
                Gradient g = new Gradient();
                g.SetKeys(
                    new GradientColorKey[] { new GradientColorKey(new Color(1f, 0.93f, 0.62f), 0f), new GradientColorKey(new Color(1f, 0.62f, 0.18f), 1f) },
                    new GradientAlphaKey[] { new GradientAlphaKey(0.95f, 0f), new GradientAlphaKey(0f, 1f) });
                tr.colorGradient = g;
                tr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                tr.receiveShadows = false;
            }
        }

        [HarmonyPatch(typeof(Projectile), "Awake")]
        private static class Projectile_Awake_Trail
        {
            private static void Postfix(Projectile __instance)
            {
                ZDO zdo = __instance.GetComponent<ZNetView>()?.GetZDO();
                // Copies on other machines only know of the reflect through the ZDO flag, so their
                // trails are added here.
                if (zdo != null && zdo.GetBool(Key)) Trail.Add(__instance.gameObject);
            }
        }

        private struct Pending
        {
            public bool On;
            public HitData.DamageTypes Damage;
            public Vector3 Point;
            public int Status;
            public float Push;
        }
    }
}
