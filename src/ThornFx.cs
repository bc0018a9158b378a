/*
 * Shows a hit flash and sound on a body when the local player's thorn hits land, and draws thorn
 * spikes that fly from a point to a target. A Harmony prefix on Character.Damage passes the local
 * player's own thorn hits on others to Hit. Hit drops repeat flashes on the same body, picks a
 * point inside it and broadcasts it through a routed rpc, or shows it locally when no rpc instance
 * exists. Show then spawns one prefab per stage and Dress scales it. ThornVisuals reuses a ring of
 * 32 flights built on a shared mesh and tinted materials; Launch fills the next slot, and Tick
 * moves each one until it arrives.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    /// <summary>Thorn hit flash, for everyone.</summary>
    public static class ThornFx
    {
        /// <summary>Raw hit from one swing, with its reflected size. One per victim.</summary>
        static void Hit(Character target, HitData hit, float size)
        {
            // Keyed by Unity instance id, so a body's record lasts across swings until the
            // 256-entry cap empties the maps.
            var id = target.GetInstanceID();
            var now = Time.time;

            // One swing can reach one body more than once: a pass under the
            // belly, another across the shoulders, the same collider behind
            // the legs.
            //
            // Two flashes of the same size, with their own spread, land as two
            // starbursts: not one line, not two, but a good deal more busy
            // than the amount of damage warrants. A larger flash asks for
            // what was withheld.
            if (LastAt.TryGetValue(id, out var last) && now - last < Gap && size <= LastSize[id])
            {
                // With Gap 0.15: a size 1 flash at 10.00 s followed by another size 1 at 10.10 s
                // is dropped, since 0.10 < 0.15 and 1 <= 1; a 1.4 riposte at 10.10 s passes and
                // becomes the new record.
                return;
            }
            // Both maps are written together on every accepted flash, so any id in LastAt also has
            // a LastSize entry for the lookup above.
            LastAt[id] = now;
            LastSize[id] = size;
            // Past 256 bodies both maps are emptied at once, so the next hit on any body flashes
            // without regard to its last one.
            if (LastAt.Count > 256) { LastAt.Clear(); LastSize.Clear(); }

            // The body, not where the blade swept.
            var at = target.GetCenterPoint();

            // Away from the local player; without one, along the hit's own
            // direction.
            var player = Player.m_localPlayer;
            // Points from the player to the target and is not normalized; only its direction is
            // used, here and in Show.
            var dir = player != null ? at - player.GetCenterPoint() : hit.m_dir;

            // Half the way across the target, capped at 0.6 m, back along
            // the entry direction.
            if (dir.sqrMagnitude > 1e-4f)
            {
                // Moves the point toward the player's side of the body. A radius of 0.8 gives 0.4
                // m; a radius of 2 gives 1.0 m, capped to 0.6 m.
                at -= dir.normalized * Mathf.Min(0.5f * target.GetRadius(), 0.6f);
            }

            var poison = Combat.Thorns.IsPoison(hit);
            // Counts flashes that got past the repeat check, whether broadcast or shown locally.
            Sent++;

            // Registering before sending lets this peer handle its own broadcast.
            Register();

            // Sent to everyone, the sender included; without a routed rpc it
            // is shown locally.
            if (ZRoutedRpc.instance != null)
            {
                // The four arguments must keep the order and types of the Register<Vector3,
                // Vector3, float, bool> handler.
                ZRoutedRpc.instance.InvokeRoutedRPC(0L, Rpc, at, dir, size, poison);
            }
            else
            {
                Show(at, dir, size, poison);
            }
        }

        /// <summary>
        /// Runs on every receiver; any exception is reported, so a bad prefab stops only this flash
        /// and leaves the rpc handler working.
        /// </summary>
        internal static void Show(Vector3 at, Vector3 dir, float size, bool poison)
        {
            try
            {
                // A headless process spawns nothing.
                if (Env.Headless)
                {
                    return;
                }

                var camera = GameCamera.instance;
                var range = Tunables.Of("fx.audible");
                // Compares squared distances. With no camera the range check is skipped and the
                // flash is shown.
                if (camera != null && (camera.transform.position - at).sqrMagnitude > range * range)
                {
                    return;
                }

                // Faces the effect back along the incoming direction. A near-zero direction falls
                // back to no rotation.
                var rot = dir.sqrMagnitude > 1e-4f ? Quaternion.LookRotation(-dir.normalized) : Quaternion.identity;
                // Size is clamped only on the showing side, so any sent value works: a 1.4 riposte
                // is unchanged, 3 becomes 2 and 0.2 becomes 0.5.
                size = Mathf.Clamp(size, 0.5f, 2f);

                // Each stage lists several names, and the first one the
                // installed game carries plays.
                foreach (var stage in poison ? Poison : Physical)
                {
                    foreach (var name in stage)
                    {
                        // A name the installed game lacks resolves to null and the next name in
                        // the stage is tried.
                        var prefab = WaveFx.Resolve(name);
                        if (prefab == null)
                        {
                            continue;
                        }

                        var go = Fx.Local(prefab, at, rot);
                        if (go == null)
                        {
                            // A failed spawn ends this stage without trying its later names.
                            break;
                        }

                        Dress(go, name, size, poison);
                        break;
                    }
                }
            }
            catch (System.Exception e)
            {
                Guard.Report("шипы: показ вспышки", e);
            }
        }

        /// <summary>
        /// Sets each spawned stage's final scale. At size 1 the sparks get 0.7 and the nature burst
        /// 0.6; at size 1.4 they get 0.98 and 0.84. Other prefabs, sounds included, take the size
        /// as it is.
        /// </summary>
        static void Dress(GameObject go, string name, float size, bool poison)
        {
            var scale = size;

            if (name == FxImpact)
            {
                // Only the sparks are tinted: green for poison, a warm bone colour otherwise.
                Smite.Tint(go, poison ? Venom : Bone);

                scale *= 0.7f;
            }
            else if (name == FxImplode)
            {
                scale *= 0.6f;
            }

            // A scale within 1% of 1 leaves the prefab untouched, scaling mode included.
            if (Mathf.Abs(scale - 1f) < 0.01f)
            {
                return;
            }

            // Hierarchy scaling, so the root's scale reaches every emitter
            // under it.
            foreach (var system in go.GetComponentsInChildren<ParticleSystem>(true))
            {
                var main = system.main;
                // Under the default Local mode an emitter ignores its parents' scale, so scaling
                // the root alone would not grow child particles.
                main.scalingMode = ParticleSystemScalingMode.Hierarchy;
            }

            // Multiplies whatever scale the spawned object already has rather than setting an
            // absolute one.
            go.transform.localScale *= scale;
        }

        const string FxImplode = "fx_natureweapon_hit";
        const string FxImpact = "vfx_HitSparks";
        const string FxVines = "fx_vines_hit";
        const string FxBlood = "vfx_BloodHit";
        const string SfxArrow = "sfx_arrow_hit";
        const string SfxSpear = "sfx_spear_hit";
        const string SfxHit = "sfx_hit";

        /// <summary>
        /// Three stages, each playing at most one prefab: a hit effect, sparks, then a sound.
        /// </summary>
        static readonly string[][] Physical =
        {
            new[] { FxVines, FxBlood },
            new[] { FxImpact },
            new[] { SfxArrow, SfxSpear, SfxHit }
        };

        // The poison answer adds the nature burst ahead of the sparks.
        static readonly string[][] Poison =
        {
            new[] { FxVines, FxBlood },
            new[] { FxImplode, FxImpact },
            new[] { SfxArrow, SfxSpear, SfxHit }
        };

        static readonly Color Bone = new Color(1f, 0.78f, 0.42f);
        static readonly Color Venom = new Color(0.35f, 1f, 0.15f);

        /// <summary>
        /// The rpc is registered and invoked by this name, so it must be the same on every peer.
        /// </summary>
        const string Rpc = "PT_ThornFx";

        /// <summary>Seconds between flashes on one body.</summary>
        public const float Gap = 0.15f;

        /// <summary>A riposte's flash size.</summary>
        public const float Riposte = 1.4f;

        /// <summary>
        /// The flash size the damage prefix passes for each thorn hit; it starts at 1.
        /// </summary>
        internal static float Next = 1f;
        public static int Sent;

        static readonly Dictionary<int, float> LastAt = new Dictionary<int, float>();
        static readonly Dictionary<int, float> LastSize = new Dictionary<int, float>();
        /// <summary>
        /// The rpc instance the handler was last registered on. Comparing by reference lets a new
        /// instance trigger a fresh registration.
        /// </summary>
        static ZRoutedRpc registered;

        static void Register()
        {
            // Returns early when there is no instance or this one already has the handler, so
            // repeated calls register once per instance.
            if (ZRoutedRpc.instance == null || registered == ZRoutedRpc.instance)
            {
                return;
            }

            ZRoutedRpc.instance.Register<Vector3, Vector3, float, bool>(Rpc,
                (sender, at, dir, size, poison) => Show(at, dir, size, poison));
            registered = ZRoutedRpc.instance;
        }

        /// <summary>
        /// A flash for each thorn hit the local player deals to another
        /// living body.
        /// </summary>
        [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
        static class Character_Damage
        {
            /// <summary>
            /// Runs before the damage lands, so IsDead reflects the body before this hit and a
            /// killing thorn hit still flashes.
            /// </summary>
            static void Prefix(Character __instance, HitData hit)
            {
                try
                {
                    if (__instance == null || hit == null || __instance.IsDead() || !Combat.Thorns.IsHit(hit))
                    {
                        return;
                    }

                    var player = Player.m_localPlayer;
                    // A thorn hit landing on the local player itself shows nothing.
                    if (player == null || __instance == player)
                    {
                        return;
                    }

                    // Its own hits only.
                    if (hit.m_attacker != player.GetZDOID())
                    {
                        return;
                    }

                    // Every accepted hit uses the current Next as its size.
                    Hit(__instance, hit, Next);
                }
                catch (System.Exception e)
                {
                    Guard.Report("шипы: вспышка", e);
                }
            }
        }

        /// <summary>So the first hit of the day is not the one that pays the
        /// load cost.</summary>
        [HarmonyPatch(typeof(Player), nameof(Player.OnSpawned))]
        static class Prewarm
        {
            /// <summary>
            /// Only the local player's own spawn on a process that can show effects does this work.
            /// </summary>
            static void Postfix(Player __instance)
            {
                if (__instance != Player.m_localPlayer || Env.Headless)
                {
                    return;
                }

                // Registering here lets flashes broadcast by other players show before this player
                // lands a hit.
                Register();

                try
                {
                    // Only the first name of each stage and the poison burst are warmed; the
                    // fallback names load on first use.
                    Fx.Prewarm(FxVines, FxImpact, FxImplode, SfxArrow);
                }
                catch (System.Exception e)
                {
                    // A failed prewarm is only logged, and spawning goes on.
                    Plugin.Log?.LogWarning("[ThornFx] prewarm: " + e.Message);
                }
            }
        }

        /// <summary>The routed registration does not survive a new game or a
        /// new connection to someone else's; without it the rpc is for
        /// nobody and the flash dies quietly.</summary>
        [HarmonyPatch(typeof(Game), "Start")]
        static class Hook
        {
            static void Postfix()
            {
                // The next Register call registers again. The repeat-check maps are emptied too,
                // so ids from the previous session no longer suppress flashes.
                ThornFx.registered = null;
                LastAt.Clear();
                LastSize.Clear();
            }
        }

        /// <summary>A new network brings a new routed rpc instance to
        /// register with.</summary>
        [HarmonyPatch(typeof(ZNet), nameof(ZNet.Awake))]
        static class HookNet
        {
            static void Postfix()
            {
                // Only the registration is forgotten; the repeat-check maps stay as they are.
                ThornFx.registered = null;
            }
        }
    }

    /// <summary>The combat object thorn shots look like in flight.</summary>
    public static class ThornVisuals
    {
        /// <summary>
        /// Flight time is distance / Speed, clamped: 16 m gives 0.5 s, 1 m gives 0.1 s instead of
        /// 0.03 s, and 40 m gives 0.8 s instead of 1.25 s.
        /// </summary>
        const int Limit = 32;
        const float Speed = 32f;
        const float MinDuration = 0.1f;
        const float MaxDuration = 0.8f;

        /// <summary>
        /// One pooled spike. Active tells TickCore whether to move it; From, To, Started and
        /// Duration fix its path when it launches.
        /// </summary>
        sealed class Flight
        {
            public GameObject Root;
            public TrailRenderer Trail;
            public ParticleSystem Venom;
            public Vector3 From;
            public Vector3 To;
            public float Started;
            public float Duration;
            public bool Active;
        }

        /// <summary>
        /// Ring buffer of flights. The slot at next is reused even if still flying, so a 33rd
        /// launch within one flight time cuts the oldest flight short.
        /// </summary>
        static readonly Flight[] flights = new Flight[Limit];
        static Mesh mesh;
        static Material bone;
        static Material venom;
        static Material trail;
        /// <summary>
        /// The local player at the last launch; TickCore tears everything down when the local
        /// player changes.
        /// </summary>
        static Player owner;
        static int next;
        /// <summary>
        /// Set after any exception in launching or ticking, and stops all further work until a
        /// later Clear resets it.
        /// </summary>
        static bool failed;

        // The first mesh material found on a few item prefabs; it is tinted
        // for the shot's body.
        static Material ItemMaterial()
        {
            // Returns the first shared material on a child MeshRenderer of the first listed prefab
            // that has one. It returns null when there is no scene or no material, and then Ensure
            // fails and tries again next time.
            var scene = ZNetScene.instance;
            if (scene == null)
            {
                return null;
            }

            foreach (var name in new[] { "BoneFragments", "Wood", "ArrowWood" })
            {
                var item = scene.GetPrefab(name);
                if (item == null)
                {
                    continue;
                }

                foreach (var renderer in item.GetComponentsInChildren<MeshRenderer>(true))
                {
                    if (renderer.sharedMaterial != null)
                    {
                        return renderer.sharedMaterial;
                    }
                }
            }
            return null;
        }

        static Material ParticleMaterial()
        {
            var scene = ZNetScene.instance;
            if (scene == null)
            {
                return null;
            }

            foreach (var name in new[] { "vfx_Poison", "vfx_poison", "vfx_HitSparks" })
            {
                var effect = scene.GetPrefab(name);
                if (effect == null)
                {
                    continue;
                }
                foreach (var rs in effect.GetComponentsInChildren<ParticleSystemRenderer>(true))
                {
                    if (rs.sharedMaterial != null) return rs.sharedMaterial;
                }
            }
            // Ensure sets bone before it calls this, so the fallback is the freshly tinted bone
            // material, which is copied again.
            return bone;
        }

        static Material Tint(Material source, Color color, string name)
        {
            // A copy, so the prefab's own material is never changed. Only properties the shader
            // has are set, and emission runs at half the colour.
            var material = new Material(source) { name = name };
            if (material.HasProperty("_Color"))
            {
                material.SetColor("_Color", color);
            }
            if (material.HasProperty("_EmissionColor"))
            {
                material.SetColor("_EmissionColor", color * 0.5f);
                material.EnableKeyword("_EMISSION");
            }
            return material;
        }

        // A six-sided spike: a hexagonal ring, a tip ahead of it and a back
        // point at its centre.
        static Mesh Spike()
        {
            // Vertices 0-5 form a ring of radius 0.035 at z = 0, vertex 6 is the tip at z = 0.38,
            // and vertex 7 is the back point at the origin. Six ring edges, each with two
            // triangles of three indices, give 36 indices.
            var vertices = new Vector3[8];
            var uv = new Vector2[8];
            var triangles = new int[36];

            vertices[6] = new Vector3(0f, 0f, 0.38f);
            vertices[7] = Vector3.zero;
            uv[6] = new Vector2(0.5f, 1f);
            for (var i = 0; i < 6; i++)
            {
                var angle = i * Mathf.PI * 2f / 6f;
                vertices[i] = new Vector3(Mathf.Cos(angle) * 0.035f, Mathf.Sin(angle) * 0.035f, 0f);
                uv[i] = new Vector2(i / 6f, 0f);
                var index = i * 6;
                triangles[index] = i;
                triangles[index + 1] = (i + 1) % 6;
                triangles[index + 2] = 6;
                // The ring edge is listed in reverse for the back triangle, so the back cap winds
                // opposite to the cone toward the tip.
                triangles[index + 3] = (i + 1) % 6;
                triangles[index + 4] = i;
                triangles[index + 5] = 7;
            }
            var result = new Mesh { name = "PT_ThornSpike", vertices = vertices, uv = uv, triangles = triangles };
            result.RecalculateNormals();
            result.RecalculateBounds();
            return result;
        }

        /// <summary>Builds the shared mesh and materials before the first launch needs them.</summary>
        public static void Warm()
        {
            Ensure();
        }

        static bool Ensure()
        {
            // Only mesh and bone are checked; venom and trail are built in the same try and are
            // present whenever these are.
            if (mesh != null && bone != null)
            {
                return true;
            }

            var source = ItemMaterial();
            if (source == null)
            {
                return false;
            }

            try
            {
                bone = Tint(source, new Color(0.80f, 0.70f, 0.48f), "PT_ThornBone");
                venom = Tint(source, new Color(0.25f, 0.90f, 0.12f), "PT_ThornVenom");
                trail = Tint(ParticleMaterial(), new Color(0.25f, 1f, 0.1f), "PT_ThornTrail");
                mesh = Spike();
                return true;
            }
            catch
            {
                // Destroys whatever was half-built, so the next call starts from nothing.
                Clear();
                return false;
            }
        }

        static Flight Create()
        {
            var root = new GameObject("PT_ThornFlight");
            try
            {
                // Built inactive, so nothing shows until LaunchCore has placed it.
                root.SetActive(false);
                root.AddComponent<MeshFilter>().sharedMesh = mesh;
                var render = root.AddComponent<MeshRenderer>();
                render.sharedMaterial = bone;

                var trailRenderer = root.AddComponent<TrailRenderer>();
                trailRenderer.sharedMaterial = trail;
                trailRenderer.time = 0.06f;
                trailRenderer.startWidth = 0.035f;
                trailRenderer.endWidth = 0f;
                trailRenderer.minVertexDistance = 0.035f;
                trailRenderer.emitting = false;
                trailRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                trailRenderer.receiveShadows = false;

                var venomObject = new GameObject("Venom");
                venomObject.transform.SetParent(root.transform, false);
                var emitter = venomObject.AddComponent<ParticleSystem>();
                // A newly added system may already be running; it is stopped and cleared so it
                // plays only when a poison flight starts.
                emitter.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                var main = emitter.main;
                main.playOnAwake = false;
                main.startLifetime = 0.18f;
                main.startSize = 0.035f;
                main.startSpeed = 0.05f;
                main.startColor = new Color(0.25f, 0.95f, 0.12f, 0.65f);
                main.maxParticles = 16;
                // World space leaves the drops behind as the spike moves, forming a venom trail.
                main.simulationSpace = ParticleSystemSimulationSpace.World;
                var emission = emitter.emission;
                emission.rateOverTime = 25f;
                var shape = emitter.shape;
                shape.shapeType = ParticleSystemShapeType.Sphere;
                shape.radius = 0.025f;
                var particleRenderer = emitter.GetComponent<ParticleSystemRenderer>();
                particleRenderer.sharedMaterial = trail;

                return new Flight { Root = root, Trail = trailRenderer, Venom = emitter };
            }
            catch
            {
                Object.Destroy(root);
                // The root is destroyed and the exception rethrown, so the launching caller clears
                // everything and sets failed.
                throw;
            }
        }

        public static void Launch(Character from, Vector3 targetPoint, bool poison)
        {
            // Only the local player can launch from a character.
            if (failed || from == null || from != Player.m_localPlayer)
            {
                return;
            }

            try
            {
                LaunchCore(from.GetCenterPoint(), targetPoint, poison);
            }
            catch
            {
                Clear();
                failed = true;
            }
        }

        public static void LaunchFrom(Vector3 from, Vector3 targetPoint, bool poison)
        {
            // Takes any origin point, but still needs a local player, who becomes the owner.
            if (failed || Player.m_localPlayer == null)
            {
                return;
            }

            try
            {
                LaunchCore(from, targetPoint, poison);
            }
            catch
            {
                Clear();
                failed = true;
            }
        }

        static void LaunchCore(Vector3 origin, Vector3 targetPoint, bool poison)
        {
            if (!Ensure())
            {
                return;
            }

            // A slot's Flight is created the first time that slot comes up and reused after that.
            var flight = flights[next] ?? (flights[next] = Create());
            next = (next + 1) % Limit;
            // The slot is reset before reuse, so the old trail and particles do not streak from
            // the previous position.
            flight.Root.SetActive(false);
            flight.Trail.Clear();
            flight.Venom.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            flight.From = origin;
            flight.To = targetPoint;
            var delta = flight.To - flight.From;
            // Targets closer than about 0.03 m, the square root of 0.001, launch nothing, though
            // the ring index has already moved on.
            if (delta.sqrMagnitude < 0.001f)
            {
                return;
            }

            flight.Root.transform.position = flight.From;
            // The spike's tip lies along +z, so this turns the tip toward the target.
            flight.Root.transform.rotation = Quaternion.LookRotation(delta.normalized);
            flight.Root.GetComponent<MeshRenderer>().sharedMaterial = poison ? venom : bone;
            flight.Started = Time.time;
            flight.Duration = Mathf.Clamp(delta.magnitude / Speed, MinDuration, MaxDuration);
            flight.Active = true;
            owner = Player.m_localPlayer;
            flight.Root.SetActive(true);
            // Only poison spikes leave a trail and drops; physical spikes show the mesh alone.
            flight.Trail.emitting = poison;
            if (poison)
            {
                flight.Venom.Play();
            }
        }

        /// <summary>
        /// Nothing moves unless this is called every frame; any exception tears everything down.
        /// </summary>
        public static void Tick()
        {
            if (failed)
            {
                return;
            }
            try
            {
                TickCore();
            }
            catch
            {
                Clear();
                failed = true;
            }
        }

        static void TickCore()
        {
            // The mesh check keeps this from clearing again on every frame once nothing is built.
            if (Player.m_localPlayer == null && mesh != null)
            {
                Clear();
                return;
            }

            if (owner != null && owner != Player.m_localPlayer)
            {
                Clear();
                return;
            }

            for (var i = 0; i < Limit; i++)
            {
                var flight = flights[i];
                if (flight == null || !flight.Active)
                {
                    continue;
                }

                // A root destroyed from outside reads as null; the slot is emptied and rebuilt on
                // its next launch.
                if (flight.Root == null)
                {
                    flights[i] = null;
                    continue;
                }

                // With Duration 0.5, 0.25 s after launch progress is 0.5 and the spike sits
                // halfway.
                var progress = (Time.time - flight.Started) / flight.Duration;
                if (progress >= 1f)
                {
                    flight.Active = false;
                    flight.Root.SetActive(false);
                    flight.Trail.emitting = false;
                    flight.Trail.Clear();
                    flight.Venom.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                    continue;
                }

                // A straight line to the point fixed at launch; a target that moves is not
                // followed.
                flight.Root.transform.position = Vector3.Lerp(flight.From, flight.To, progress);
            }
        }

        /// <summary>
        /// Destroys every pooled object and the shared mesh and materials, then resets the index,
        /// owner and failed flag, so the next launch rebuilds everything through Ensure.
        /// </summary>
        public static void Clear()
        {
            for (var i = 0; i < Limit; i++)
            {
                if (flights[i]?.Root != null)
                {
                    Object.Destroy(flights[i].Root);
                }
                flights[i] = null;
            }
            if (mesh != null)
            {
                Object.Destroy(mesh);
            }
            if (bone != null)
            {
                Object.Destroy(bone);
            }
            if (venom != null)
            {
                Object.Destroy(venom);
            }
            if (trail != null)
            {
                Object.Destroy(trail);
            }
            mesh = null;
            trail = null;
            venom = null;
            bone = null;
            owner = null;
            next = 0;
            failed = false;
        }

        [HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.OnDestroy))]
        static class Scene_End
        {
            static void Postfix()
            {
                // Scene teardown destroys every flight and shared asset.
                ThornVisuals.Clear();
            }
        }
    }
}
