// NewLooks - effects that exist only for this mod's spells: Hydro's cast, touch and the breaking of
// the sphere; Barrel's roll and its burst; Dead Orb's flight and its burst. Each is built from what the
// game already has. They travel as an RPC because every effect here is something other people see;
// NewSpells reports what happened and where, and this turns that into something seen.

using System;
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using PassiveTree.Ravens;
using UnityEngine;
using Step = PassiveTree.Gems.SpellLooks.Step;

namespace PassiveTree.Gems
{
    public static class NewLooks
    {
        public enum Look
        {
            HydroCast, Hydro, HydroTouch, HydroEnd,
            BarrelCast, Barrel, BarrelBurst,
            DeadOrb, DeadOrbEnd,
            Chain,
            Count
        }

        /// <summary>
        /// Name of the routed RPC that carries every look. Play sends on it and the handler added
        /// in Register receives on it, so both ends must use this same string.
        /// </summary>
        private const string Rpc = "PT_NewSpellLook";
        /// <summary>
        /// The ZRoutedRpc instance the handler was last added to. A fresh instance, as in a new
        /// session, compares unequal, so Register adds the handler again; the Game.Start and
        /// ZNet.Awake hooks reset this to null to force that.
        /// </summary>
        private static ZRoutedRpc registered;
        /// <summary>
        /// Counts every Play call, whether it went out over the network or was shown locally.
        /// </summary>
        public static int Sent;
        // true once a model for its kind was borrowed, and not the stand-in. Read in the verify pass, so
        // the log says what it looked like.
        public static bool SphereBody, BarrelModel, OrbPicture;

        // glass bodies for the sphere. Found as the material under fx_shield_start_frost's centralball,
        // and copied live. If the copy cannot be had the sphere shows only its vfx and light.
        private static readonly Color Water = new Color(0.30f, 0.60f, 0.92f, .34f);
        /// <summary>
        /// Colour of the inner, swirling ball and of the swirl material.
        /// </summary>
        private static readonly Color Deep = new Color(0.55f, 0.80f, 1.00f, .6f);
        private static readonly Color WaterLight = new Color(0.45f, 0.75f, 1f);
        // prefabs whose model stands in for the rolling barrel, first found wins
        private static readonly string[] BarrelDonors = { "piece_chest_barrel", "barrell", "dvergrprops_barrel", "hildir_barrel" };
        /// <summary>
        /// Tried in this order by VanillaLook.Play for the flying orb, and pictured ahead of time
        /// by Prewarm.
        /// </summary>
        private static readonly string[] OrbDonors = { "Imp_fireball_projectile", "projectile_fireball" };
        /// <summary>
        /// Built once by Glass() and cached for the session; HookNet clears both so they are
        /// rebuilt from the new scene's prefab.
        /// </summary>
        private static Material glass, swirl;

        /// <summary>
        /// Shorthand that forwards to SpellLooks.S so the recipe table below stays readable.
        /// </summary>
        private static Step S(float scale, bool tint, bool fit, params string[] names)
            => SpellLooks.S(scale, tint, fit, names);

        /// <summary>
        /// Steps that SpellLooks.Steps plays at a look's position after its custom visuals. Hydro
        /// and Barrel have no entry: their whole look comes from Body and Roll in the switch in
        /// Show.
        /// </summary>
        private static readonly Dictionary<Look, Step[]> recipes = new Dictionary<Look, Step[]>
        {
            { Look.HydroCast, new[] {
                S(.5f, false, false, "fx_float_hitwater", "vfx_frostarrow_hit").Cut(.4f, .4f),
                S(.8f, false, false, "sfx_land_water", "sfx_footstep_water") } },
            { Look.HydroTouch, new[] {
                S(.8f, false, false, "fx_float_hitwater", "vfx_frostarrow_hit").Cut(.35f, .35f).Thin(.6f, .6f),
                S(.4f, false, false, "sfx_footstep_water", "sfx_land_water") } },
            { Look.HydroEnd, new[] {
                S(.35f, false, false, "fx_WaterImpact_Big", "vfx_WaterImpact_Raft").Cut(.7f, .7f).Thin(.7f, .7f),
                S(1f, false, false, "sfx_land_water", "sfx_footstep_water") } },
            { Look.BarrelCast, new[] { S(.7f, false, false, "sfx_build_hammer_wood", "sfx_wood_hit") } },
            { Look.BarrelBurst, new[] {
                S(1f, false, true, "vfx_BombBlob_explode_tar", "vfx_blobtar_death").Nat(2.5f).Cut(.7f, .6f).Dim(.3f),
                S(.8f, false, false, "vfx_blobtar_death", "fx_blobtar_tarball_hit").Cut(1.2f, .8f).Thin(.6f, .7f),
                S(1f, false, false, "sfx_wood_destroyed", "sfx_wood_break"),
                S(.8f, false, false, "sfx_oozebomb_explode", "sfx_blobtar_attack_spit") } },
            // Dead Orb is a thrown projectile: its launch sound, then the fireball's explosion when it goes off
            { Look.DeadOrb, new[] { S(.6f, false, false, "sfx_imp_fireball_launch", "sfx_fireball_launch") } },
            { Look.DeadOrbEnd, new[] {
                S(1f, false, true, "fx_fireball_staff_explosion").Nat(6f).Cut(.3f, .5f).Thin(.5f, .6f).Dim(.4f),
                S(.8f, false, false, "sfx_imp_fireball_explode", "sfx_fireball_explode") } }
        };

        // how many showings of each happened, to report at kill time what was seen
        public static readonly int[] Shown = new int[(int)Look.Count];

        // looks that repeat quickly in the same place are shown at most once per "fx.repeat" seconds there
        private static readonly HashSet<Look> throttled = new HashSet<Look> { Look.HydroTouch };
        /// <summary>
        /// Time and place of the last showing of each look, indexed by its enum value. Only looks
        /// in throttled read or write them.
        /// </summary>
        private static readonly float[] lastAt = new float[(int)Look.Count];
        private static readonly Vector3[] lastPos = new Vector3[(int)Look.Count];
        /// <summary>
        /// Ids of barrels and orbs whose burst has arrived. Roll and Orb check this every frame and
        /// end their loops when their id is in it. The whole set is cleared once it passes 128
        /// entries.
        /// </summary>
        private static readonly HashSet<int> stopped = new HashSet<int>();
        /// <summary>
        /// Roots of every barrel and orb built here, so Sweep can remove them. Entries are never
        /// removed one by one; objects destroyed elsewhere become null and Sweep skips them.
        /// </summary>
        private static readonly List<GameObject> held = new List<GameObject>();

        /// <summary>
        /// Adds the RPC handler at most once per ZRoutedRpc instance. It is called from Play and at
        /// player spawn, so a receiver is ready before a look arrives.
        /// </summary>
        private static void Register()
        {
            if (ZRoutedRpc.instance == null || registered == ZRoutedRpc.instance) return;
            ZRoutedRpc.instance.Register<ZPackage>(Rpc, (long sender, ZPackage pkg) =>
            {
                // An exception in Show is logged through LogOnce and goes no further than this
                // handler.
                try { Show(pkg); } catch (Exception e) { LogOnce.Say("[NewLooks]", e.Message, true); }
            });
            registered = ZRoutedRpc.instance;
        }

        /// <summary>
        /// Packs a look into a ZPackage and sends it. The write order here (look, at, dir, size,
        /// tone, actor, seconds, to, a, id, then the optional raven) must match the read order in
        /// Show field for field.
        /// </summary>
        public static void Play(Look look, Vector3 at, Vector3 dir, float size, SpellLooks.Tone tone,
                                Character actor = null, float seconds = 0f, Vector3 to = default, float a = 0f,
                                int id = 0, bool raven = false)
        {
            Register();
            var pkg = new ZPackage();
            pkg.Write((int)look); pkg.Write(at); pkg.Write(dir); pkg.Write(size); pkg.Write((int)tone);
            // Sends the actor's ZDOID only when it has a valid network view, so each receiver can
            // find its own copy; otherwise it sends ZDOID.None and receivers get a null actor.
            pkg.Write(actor != null && actor.m_nview != null && actor.m_nview.IsValid() ? actor.GetZDOID() : ZDOID.None);
            pkg.Write(seconds); pkg.Write(to); pkg.Write(a); pkg.Write(id);
            // Only Barrel and DeadOrb carry the raven flag. Show reads it only when bytes remain,
            // so every other look reads false.
            if (look == Look.Barrel || look == Look.DeadOrb) pkg.Write(raven);
            Sent++;
            // With no routed RPC the package is shown here. SetPos(0) rewinds it first, because
            // the writes above left the read position at the end.
            if (ZRoutedRpc.instance != null) ZRoutedRpc.instance.InvokeRoutedRPC(0L, Rpc, new object[] { pkg });
            else { pkg.SetPos(0); Show(pkg); }
        }

        /// <summary>
        /// An id of 0 means no id and is ignored. Clearing at 129 entries keeps the set bounded.
        /// </summary>
        private static void Stop(int id) { if (id != 0) { stopped.Add(id); if (stopped.Count > 128) stopped.Clear(); } }

        /// <summary>
        /// Runs on each receiver. It reads the package in Play's order and updates the sphere and
        /// stop state. Only then, on a rendering client near enough to the camera, does it build
        /// visuals and play the recipe.
        /// </summary>
        private static void Show(ZPackage pkg)
        {
            var look = (Look)pkg.ReadInt();
            Vector3 at = pkg.ReadVector3(), dir = pkg.ReadVector3();
            float size = pkg.ReadSingle();
            var tone = (SpellLooks.Tone)pkg.ReadInt();
            var who = pkg.ReadZDOID();
            // The actor is null when none was sent or when this peer has no instance of it loaded.
            GameObject actorGo = who == ZDOID.None || ZNetScene.instance == null ? null : ZNetScene.instance.FindInstance(who);
            Character actor = actorGo != null ? actorGo.GetComponent<Character>() : null;
            float seconds = pkg.ReadSingle(); Vector3 to = pkg.ReadVector3(); float a = pkg.ReadSingle();
            int id = pkg.ReadInt();
            // The && short-circuits, so ReadBool runs only when unread bytes remain.
            bool raven = pkg.GetPos() < pkg.Size() && pkg.ReadBool();
            // An out-of-range look is dropped only after the whole package has been read.
            if ((int)look < 0 || (int)look >= (int)Look.Count) return;

            // The sphere bookkeeping and the stops come before the headless and distance checks.
            // That way NewSpells and the running loops stay current on every peer, including ones
            // that draw nothing.
            NewSpells.Sphere sphere = null;
            if (look == Look.Hydro) sphere = NewSpells.SphereSeen(at, to, seconds, size, actor, id);
            if (look == Look.HydroEnd) NewSpells.SphereEnded(id);
            if (look == Look.BarrelBurst || look == Look.DeadOrbEnd) Stop(id);
            if (Env.Headless) return;

            var cam = GameCamera.instance;
            // Looks farther than fx.audible from the camera are skipped; both sides of the test
            // are squared, which avoids a square root. With no camera, no distance check is made.
            if (cam != null && (cam.transform.position - at).sqrMagnitude > Tunables.Of("fx.audible") * Tunables.Of("fx.audible")) return;

            int j = (int)look;
            if (throttled.Contains(look))
            {
                // Dropped when the same look came less than fx.repeat seconds ago within about
                // 0.71 m (squared distance 0.5). For example, a HydroTouch 0.1 s after one 0.3 m
                // away is skipped whenever fx.repeat is above 0.1.
                if (Time.time - lastAt[j] < Tunables.Of("fx.repeat") && (lastPos[j] - at).sqrMagnitude < 0.5f) return;
                lastAt[j] = Time.time; lastPos[j] = at;
            }
            // Counts only showings that passed every check above.
            Shown[j]++;

            switch (look)
            {
                // The body is built only when SphereSeen returned a sphere.
                case Look.Hydro: if (sphere != null) Body(sphere.gameObject, size); break;
                case Look.Barrel: SpellLooks.Runner.Go(Roll(at, dir, a, seconds, id, raven)); break;
                case Look.DeadOrb: SpellLooks.Runner.Go(Orb(at, actor, a, seconds, id, raven)); break;
            }
            // Runs after the switch, so a look can have both its own visuals and a recipe.
            if (recipes.TryGetValue(look, out var steps)) SpellLooks.Steps(steps, at, dir, size, tone, seconds);
        }

        internal static void Sweep()
        {
            // removes every barrel and orb still in the world
            foreach (var o in held) if (o != null) UnityEngine.Object.Destroy(o);
            held.Clear();
        }

        // the sphere's material, copied once from the frost shield's central ball and made into clear water
        private static Material Glass()
        {
            // Cached after the first successful build.
            if (glass != null) return glass;
            var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("fx_shield_start_frost") : null;
            // Without the prefab there is no material, and Body shows only the wet vfx and light.
            if (prefab == null) return null;
            foreach (var r in prefab.GetComponentsInChildren<Renderer>(true))
                foreach (var m in r.sharedMaterials)
                    if (m != null && m.name.StartsWith("fx_shield_frost_centralball", StringComparison.Ordinal)) { glass = new Material(m); break; }
            if (glass == null) return null;
            // The swirl copy is taken before glass loses its texture, so the inner ball keeps the
            // texture for Wobble's UV drift.
            swirl = new Material(glass); swirl.color = Deep;
            glass.mainTexture = null;
            glass.color = Water;
            // Shader properties are set only where the shader has them, so another shader does not
            // break the copy.
            if (glass.HasProperty("_Glossiness")) glass.SetFloat("_Glossiness", .95f);
            if (glass.HasProperty("_Metallic")) glass.SetFloat("_Metallic", .1f);
            foreach (var m in new[] { glass, swirl })
            {
                if (m.HasProperty("_EmissionColor")) { m.EnableKeyword("_EMISSION"); m.SetColor("_EmissionColor", new Color(.06f, .18f, .32f)); }
                // The transparent queue draws both balls after opaque geometry, so the tints show
                // their alpha.
                m.renderQueue = (int)UnityEngine.Rendering.RenderQueue.Transparent;
            }
            return glass;
        }

        private static GameObject Ball(Transform root, float radius, Material m, Color tint)
        {
            // A primitive sphere with its collider destroyed, so the ball never blocks movement or
            // hits.
            var x = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            var c = x.GetComponent<Collider>();
            if (c != null) { c.enabled = false; UnityEngine.Object.Destroy(c); }
            x.name = "water"; x.layer = 0;
            x.transform.SetParent(root, false);
            // The primitive has a diameter of 1, so a radius of 3 gives a scale of 6.
            x.transform.localScale = Vector3.one * radius * 2;
            var r = x.GetComponent<MeshRenderer>();
            r.sharedMaterial = m;
            // Reading r.material makes a per-renderer copy, so the tint does not change the shared
            // glass or swirl.
            r.material.color = tint;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;
            return x;
        }

        // A body of water the size of the barrier: an outer surface and an inner one that turn and
        // pulse, wet vfx around it and a blue light off it.
        private static void Body(GameObject root, float radius)
        {
            // When Glass() returns null no balls are built, there is no Wobble, and SphereBody
            // stays false.
            var m = Glass();
            if (m != null)
            {
                var outer = Ball(root.transform, radius, m, Water);
                // The inner ball is 0.82 of the radius; Wobble later drives it to radius × 1.64,
                // the same size.
                var inner = Ball(root.transform, radius * .82f, swirl ?? m, Deep);
                root.AddComponent<Wobble>().Set(outer.transform, inner.transform, radius);
                SphereBody = true;
            }
            var vfx = VanillaLook.Play(new[] { "vfx_Wet" }, root.transform.position, Quaternion.identity, false, root.transform);
            // The wet vfx is scaled to 1.6 times the radius; for radius 2 that gives 3.2.
            if (vfx != null) VanillaLook.Scale(vfx, radius * 1.6f);
            var l = root.AddComponent<Light>();
            // The light reaches twice the radius, so it lights the ground just past the sphere.
            l.type = LightType.Point; l.color = WaterLight; l.range = radius * 2f; l.intensity = .7f;
            l.shadows = LightShadows.None;
        }

        // A barrel rolling along the ground with a tar veil, along the path NewSpells gives, until its
        // time is up or it bursts. The barrel is a donor prefab's mesh laid on its side, spun as it rolls.
        private static IEnumerator Roll(Vector3 start, Vector3 flat, float speed, float secs, int id, bool raven)
        {
            // Three levels: root moves and faces the roll direction, spin turns about its local x
            // axis as it rolls, and lay turns the model 90° about z to lie on its side.
            var root = new GameObject("PT_TarBarrel"); root.transform.position = start; held.Add(root);
            root.transform.rotation = Quaternion.LookRotation(flat);
            var spin = new GameObject("spin"); spin.transform.SetParent(root.transform, false);
            var lay = new GameObject("lay"); lay.transform.SetParent(spin.transform, false);
            lay.transform.localRotation = Quaternion.Euler(0, 0, 90);
            var scene = ZNetScene.instance;
            GameObject donor = null;
            if (scene != null)
                foreach (var name in BarrelDonors) { donor = scene.GetPrefab(name); if (donor != null) break; }
            // The barrel's radius. It sets the model's 0.76 width and converts rolled distance
            // into spin.
            const float rim = .38f;
            // with the raven, its small model rides along in place of the barrel
            GameObject thrown = raven ? RavenLooks.Crow(start, root.transform.rotation, 1.25f, false) : null;
            // The crow keeps its world placement when it is parented to the moving root.
            if (thrown != null) thrown.transform.SetParent(root.transform, true);
            else if (donor != null)
            {
                var b = CreatedTargets.BuildVisual(lay.transform, donor.transform, 1f,
                                                   new Vector3(rim * 2, 1f, rim * 2), -.5f);   // ends flush with it
                // the report says whether a visible model was built
                BarrelModel = b != null && b.GetComponentInChildren<MeshRenderer>() != null;
            }
            var veil = VanillaLook.Play(new[] { "vfx_Tared" }, start, Quaternion.identity, false, root.transform);
            if (veil != null) VanillaLook.Scale(veil, .7f);

            float t0 = Time.time, came = 0;
            // Ends when Sweep destroyed the root, 0.3 s after secs have run out, or when a burst
            // for this id has arrived.
            while (root != null && Time.time - t0 < (float)secs + .3f && !stopped.Contains(id))
            {
                // Distance is capped at speed × secs. With speed 4 and secs 2 it reaches 8 m at 2
                // s, then holds there for the last 0.3 s.
                came = Mathf.Min(speed * (Time.time - t0), speed * (float)secs);
                root.transform.position = NewSpells.BarrelAt(start, flat, came);
                // Roll angle is distance over radius in radians: 1 m gives 1/0.38 ≈ 2.63 rad,
                // about 151°.
                spin.transform.localRotation = Quaternion.Euler(came / rim * Mathf.Rad2Deg, 0, 0);
                yield return null;
            }
            if (root != null) UnityEngine.Object.Destroy(root);
        }

        // A short rise, then homing on the target's centre until its time is up or it bursts
        private static IEnumerator Orb(Vector3 from, Character target, float speed, float life, int id, bool raven)
        {
            // with the raven, its small model flies in place of the orb; otherwise the vanilla
            // fireball is the stand-in
            var bird = raven ? RavenLooks.Crow(from, Quaternion.identity, 1.25f, false) : null;
            // The crow when raven is set and one was made; otherwise the first orb donor
            // VanillaLook.Play can build.
            var go = bird ?? VanillaLook.Play(OrbDonors, from, Quaternion.identity, true);
            // When the first try fails, tries once more a frame later; after that the coroutine
            // ends with nothing shown.
            if (go == null) { yield return null; go = VanillaLook.Play(OrbDonors, from, Quaternion.identity, true); }
            if (go == null) yield break;
            // Set whenever anything flies, crow or fireball.
            OrbPicture = true;
            held.Add(go);
            VanillaLook.Scale(go, .7f);
            VanillaLook.Dim(go, .4f);
            var l = go.AddComponent<Light>();
            l.type = LightType.Point; l.color = new Color(1f, .55f, .2f); l.range = 3f; l.intensity = 1.4f;
            l.shadows = LightShadows.None;

            Vector3 pos = from;
            // The climb lasts 0.35 s at 2.5 m/s, about 0.875 m up.
            float t0 = Time.time, rise = Time.time + .35f;   // a moment shot upward, then to the target
            while (go != null && Time.time - t0 < life && !stopped.Contains(id))
            {
                yield return null;
                if (go == null) break;
                if (Time.time < rise) pos += Vector3.up * 2.5f * Time.deltaTime;
                else
                {
                    // With no target, or a dead one, pos stops changing and the orb hangs in place
                    // until its life ends or it is stopped.
                    if (target != null && !target.IsDead())
                    {
                        Vector3 dTo = target.GetCenterPoint() - pos;   // to the centre, not the feet
                        // The step is capped at the remaining distance, so it never overshoots. At
                        // speed 10 and a 0.02 s frame it moves 0.2 m, or less when closer.
                        pos += dTo.normalized * Mathf.Min(dTo.magnitude, speed * Time.deltaTime);
                    }
                }
                Vector3 heading = pos - go.transform.position;
                // Only the crow is turned. The threshold avoids LookRotation on a near-zero vector
                // when the orb did not move.
                if (bird != null && heading.sqrMagnitude > 1e-6f) bird.transform.rotation = Quaternion.LookRotation(heading);
                go.transform.position = pos;
                // PerlinNoise returns values near 0 to 1, so the light flickers between about 1.1
                // and 1.9.
                l.intensity = 1.1f + Mathf.PerlinNoise(Time.time * 8f, .7f) * .8f;
            }
            // Fades over 0.25 s, then is destroyed at 0.5 s.
            if (go != null) { VanillaLook.Cut(go, 0f, .25f); UnityEngine.Object.Destroy(go, .5f); }
        }

        // A barrier globe that turns and breathes: two copies, the outer one larger and
        // turning one way, the inner turning the other, and both meshes' UVs drifting. The
        // scale rises from nothing over .4 seconds so it reads as appearing.
        private sealed class Wobble : MonoBehaviour
        {
            /// <summary>
            /// Outer and inner are set by Set; until then Update does nothing.
            /// </summary>
            private Transform outer, inner;
            private float radius, t0;
            private Renderer ro, ri;
            public void Set(Transform o, Transform i, float r)
            { outer = o; inner = i; radius = r; t0 = Time.time;
              ro = o.GetComponent<Renderer>(); ri = i.GetComponent<Renderer>(); }

            private void OnDestroy()
            {
                // Each ball holds its own material copy, made when Ball tinted it.
                if (ro != null && ro.sharedMaterial != null) Destroy(ro.sharedMaterial);
                if (ri != null && ri.sharedMaterial != null) Destroy(ri.sharedMaterial);
            }

            private void Update()
            {
                // Ends each frame early once the outer ball is gone.
                if (outer == null) return;
                float t = Time.time - t0;
                // rises to its size quickly, then holds; the two copies pulse against each other
                float rise = Mathf.Clamp01(t / .4f);
                float puOuter = Mathf.Sin(t * 3.1f) * .05f, puInner = Mathf.Sin(t * 2.3f + 1f) * .04f;
                // Opposite signs on y and x/z squash one axis while the others stretch; the inner
                // ball uses a different rate and phase, so the two pulse out of step.
                outer.localScale = new Vector3(1 + puOuter, 1 - puOuter, 1 + puOuter) * (radius * 2) * rise;
                if (inner != null)
                {
                    inner.localScale = new Vector3(1 - puInner, 1 + puInner, 1 - puInner) * (radius * 1.64f) * rise;
                    inner.Rotate(0, -25f * Time.deltaTime, 8f * Time.deltaTime, Space.World);
                }
                outer.Rotate(0, 18f * Time.deltaTime, 0, Space.World);
                // Offsets that grow with time scroll each texture in its own direction. Reading
                // material gives each renderer its own copy.
                if (ro != null) ro.material.mainTextureOffset = new Vector2(t * .05f, t * .11f);
                if (ri != null) ri.material.mainTextureOffset = new Vector2(-t * .07f, t * .04f);
            }
        }

        [HarmonyPatch(typeof(Player), "OnSpawned")]
        private static class Prewarm
        {
            /// <summary>
            /// Register runs for every spawned player; only the local player on a rendering client
            /// prepares the orb pictures and the glass ahead of the first cast.
            /// </summary>
            private static void Postfix(Player __instance)
            {
                Register();
                if (__instance != Player.m_localPlayer || Env.Headless) return;
                // prepares the orb pictures and the sphere's material at spawn
                try { foreach (var n in OrbDonors) VanillaLook.Picture(n); Glass(); }
                catch (Exception e) { Plugin.Log?.LogWarning("[NewLooks] prewarm: " + e.Message); }
            }
        }

        /// <summary>
        /// On Game.Start the next Register call adds the handler again.
        /// </summary>
        [HarmonyPatch(typeof(Game), "Start")] private static class Hook { private static void Postfix() => registered = null; }
        /// <summary>
        /// ZNet.Awake also drops the cached materials, so Glass() rebuilds them from the new
        /// scene's prefab.
        /// </summary>
        [HarmonyPatch(typeof(ZNet), "Awake")]
        private static class HookNet { private static void Postfix() { registered = null; glass = null; swirl = null; } }
    }
}
