/*
 * Ability effects travel as one routed call that carries a packed ZPackage. Each receiving client
 * unpacks it, drops it when it is far from the camera, and builds the look locally from procedural
 * crescent meshes, copied prefab parts, line and trail renderers and small MonoBehaviours that
 * animate and then destroy themselves. The handler is registered per ZRoutedRpc instance: the
 * Harmony postfixes clear that record when a game or network session starts, and it is set again
 * on each player spawn and before each send. The materials are built lazily, once, by Materials(),
 * which every drawing path calls first. Crescent meshes are cached by span and thickness, and Fade
 * drives the grow-in and dissolve of every crescent and afterimage.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

// Visual language for the active (class) abilities: a weapon slash becomes a bladed crescent,
// a dash drags motion-blur afterimages, a hook flies visibly on its rope, a vortex turns. Cheap,
// local, and deliberately out of the gameplay path.

namespace PassiveTree
{
    /// <summary>
    /// Static hub for the effect kinds: the public methods pack and send, Show decodes and
    /// dispatches, and the nested behaviours run each effect over time.
    /// </summary>
    public static class SkillArcFx
    {
        /// <summary>
        /// The routed call's name; the arc material and every arc root GameObject are also named
        /// with it.
        /// </summary>
        private const string Rpc = "PT_SkillArc";
        /// <summary>
        /// The ZRoutedRpc the handler was last registered on; comparing it with the current
        /// instance allows one registration per instance, and a fresh instance gets its own.
        /// </summary>
        private static ZRoutedRpc registered;
        /// <summary>
        /// Per-kind counters of effects actually drawn on this machine, indexed by (int)Kind; the
        /// seven kinds fit in its eight slots.
        /// </summary>
        internal static readonly int[] Shown = new int[8];

        private static Material arcMat;
        private static Material glowMat;
        private static Material trailMat;
        private static Material solidMat;
        /// <summary>
        /// Set on the first shader probe, whether or not it succeeds, so a missing shader is looked
        /// for only once.
        /// </summary>
        private static bool tried;

        /// <summary>
        /// The numeric value of a kind is what travels in the package, so sender and receiver must
        /// agree on this order; reordering changes what a received kind means.
        /// </summary>
        public enum Kind { Arc, Dash, Hook, Vortex, Fangs, Rope, ArcPlane }

        public static readonly Color White = new Color(1f, 1f, 1f, 1f);
        public static readonly Color Steel = new Color(0.66f, 0.68f, 0.71f, 1f);
        public static readonly Color BleedRed = new Color(0.85f, 0.27f, 0.22f, 1f);
        public static readonly Color Poison = new Color(0.59f, 0.83f, 0.35f, 1f);
        public static readonly Color PaleGold = new Color(1f, 0.91f, 0.65f, 1f);
        public static readonly Color DashViolet = new Color(0.43f, 0.38f, 0.5f, 1f);
        public static readonly Color BloodDark = new Color(0.7f, 0.15f, 0.12f, 1f);

        [HarmonyPatch(typeof(Game), "Start")]
        private static class HookGame { private static void Postfix() { registered = null; } } // our handler must never survive into the next session
        [HarmonyPatch(typeof(ZNet), "Awake")]
        private static class HookNet { private static void Postfix() { registered = null; } } // a new network session drops the old registration too

        [HarmonyPatch(typeof(Player), "OnSpawned")]
        private static class HookSpawn
        {
            // register on every peer, and warm the effect prefabs for the local player.
            private static void Postfix(Player __instance)
            {
                // Runs on every spawn of any player; Register returns at once when it is already
                // on this instance, so the repeats are harmless.
                Register();
                if (__instance == Player.m_localPlayer && !Env.Headless)
                    Fx.Prewarm("Projectile_GrapplingHook", "fx_fallenfalkyrie_spin", "sfx_frozenking_frozentwirl_tornado",
                        "vfx_Poison", "staff_clusterbombstaff_splinter_projectile");
            }
        }

        /// <summary>
        /// Registers the handler on the current ZRoutedRpc, doing nothing when there is none or
        /// when this instance already has it.
        /// </summary>
        private static void Register()
        {
            if (ZRoutedRpc.instance == null || registered == ZRoutedRpc.instance) return;
            // Errors while showing are caught and logged through LogOnce, so a bad package never
            // throws out of the network dispatch; the sender is ignored.
            ZRoutedRpc.instance.Register<ZPackage>(Rpc, (sender, pkg) => { try { Show(pkg); } catch (Exception e) { LogOnce.Say("[SkillArcFx]", "show: " + e.Message, true); } });
            registered = ZRoutedRpc.instance;
        }

        /// <summary>
        /// Writes a fixed layout: kind as int, three Vector3s, size, the four colour channels, then
        /// two ZDOIDs; Show reads back in exactly this order. The par vector carries per-kind
        /// values: Arc (chord, tilt, life), Dash (distance, seconds, 0), Vortex (radius, seconds,
        /// 0), Fangs (chord, 0, 0), ArcPlane the normal scaled by life.
        /// </summary>
        private static ZPackage Pack(Kind kind, Vector3 at, Vector3 dir, Vector3 par, float size, Color c, ZDOID actor, ZDOID target = default)
        {
            var pkg = new ZPackage();
            pkg.Write((int)kind);
            pkg.Write(at);
            pkg.Write(dir);
            pkg.Write(par);
            pkg.Write(size);
            pkg.Write(c.r);
            pkg.Write(c.g);
            pkg.Write(c.b);
            pkg.Write(c.a);
            pkg.Write(actor);
            pkg.Write(target);
            return pkg;
        }

        private static void Send(ZPackage pkg)
        {
            // Registering first means this peer has the handler in place before it routes the
            // package to ZRoutedRpc.Everybody.
            Register();
            // With no ZRoutedRpc instance the package is shown directly on this machine instead of
            // being sent.
            if (ZRoutedRpc.instance != null)
                ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, Rpc, pkg);
            else Show(pkg);
        }

        /// <summary>
        /// True means skip drawing: always on a headless build, and when the camera is farther than
        /// the "fx.audible" tunable; with no camera at all it is false, so the effect is drawn.
        /// </summary>
        private static bool Far(Vector3 at)
        {
            if (Env.Headless) return true;
            var cam = GameCamera.instance;
            float a = Tunables.Of("fx.audible");
            // Squared lengths avoid a square root: with a limit of 40, a point 50 away gives 2500
            // > 1600 and is skipped.
            return cam != null && (cam.transform.position - at).sqrMagnitude > a * a;
        }

        private static void Show(ZPackage pkg)
        {
            // Rewinds the read position so one package can be read whether it arrived over the
            // network or was handed straight over by Send.
            pkg.SetPos(0);
            Kind kind = (Kind)pkg.ReadInt();
            Vector3 at = pkg.ReadVector3();
            Vector3 dir = pkg.ReadVector3();
            Vector3 par = pkg.ReadVector3();
            float size = pkg.ReadSingle();
            Color c = new Color(pkg.ReadSingle(), pkg.ReadSingle(), pkg.ReadSingle(), pkg.ReadSingle());
            var actor = pkg.ReadZDOID();
            var target = pkg.ReadZDOID();
            // The distance test comes after the full read, so the package is always consumed the
            // same way whatever the outcome.
            if (Far(at)) return;
            // The kind is checked against the array bounds because it comes from another peer;
            // unknown kinds also fall through the switch and draw nothing.
            if ((int)kind >= 0 && (int)kind < Shown.Length) Shown[(int)kind]++;
            switch (kind)
            {
                case Kind.Arc: DrawArc(at, dir, par.x, par.y, par.z, size, c); break;
                case Kind.Dash: DrawDash(actor, at, dir, par.x, par.y, c); break;
                case Kind.Hook: HookFlight.Start(actor, at, size, c); break;
                case Kind.Vortex: WhirlLook.Start(at, par.x, par.y, c); break;
                case Kind.Fangs: DrawFangs(at, dir, par.x, c); break;
                // ArcPlane packs normal times life into par, so the magnitude recovers life and
                // the normalized vector recovers the normal: normal up with life 0.3 gives par (0,
                // 0.3, 0), life 0.3, plane normal up. The span is fixed at 50 degrees.
                case Kind.ArcPlane: DrawArc(at, dir, size, 0f, par.magnitude, 50f, c, par.normalized); break;
                case Kind.Rope: RopeLine.Start(actor, target, size, c); break;
            }
        }

        /// <summary>A procedural crescent at a point, facing a direction and tilted about it;
        /// shown on every peer.</summary>
        public static void Arc(Vector3 at, Vector3 dir, float chord, float tilt, float life, float span, Color c)
            => Send(Pack(Kind.Arc, at, dir, new Vector3(chord, tilt, life), span, c, ZDOID.None));

        /// <summary>
        /// Draws only on this machine, with no package sent, but still obeys the distance cut and
        /// counts in Shown.
        /// </summary>
        public static void ArcLocal(Vector3 at, Vector3 dir, float chord, float tilt, float life, float span, Color c)
        {
            if (Far(at)) return;
            Shown[(int)Kind.Arc]++;
            DrawArc(at, dir, chord, tilt, life, span, c);
        }

        /// <summary>
        /// A null actor is sent as ZDOID.None; receivers then find no character and draw nothing.
        /// </summary>
        public static void Dash(Character actor, Vector3 from, Vector3 dir, float distance, float seconds, Color c)
            => Send(Pack(Kind.Dash, from, dir, new Vector3(distance, seconds, 0f), 0f, c, actor != null ? actor.GetZDOID() : ZDOID.None));

        /// <summary>
        /// The flight time rides in the size slot, and the target point in the position slot.
        /// </summary>
        public static void Hook(Character actor, Vector3 to, float seconds, Color c)
            => Send(Pack(Kind.Hook, to, Vector3.zero, Vector3.zero, seconds, c, actor != null ? actor.GetZDOID() : ZDOID.None));

        public static void Vortex(Vector3 at, float radius, float seconds, Color c)
            => Send(Pack(Kind.Vortex, at, Vector3.up, new Vector3(radius, seconds, 0f), 0f, c, ZDOID.None));

        /// <summary>
        /// Both characters are required. The position sent is the target's centre, but the rope
        /// itself follows live positions on each receiver.
        /// </summary>
        public static void Rope(Character actor, Character target, float seconds, Color c)
        {
            if (actor == null || target == null) return;
            Send(Pack(Kind.Rope, target.GetCenterPoint(), Vector3.zero, Vector3.zero, seconds, c, actor.GetZDOID(), target.GetZDOID()));
        }

        /// <summary>A crescent laid in the plane of the given normal, bulging toward the given
        /// direction; shown on every peer.</summary>
        public static void ArcIn(Vector3 at, Vector3 bulge, Vector3 normal, float chord, float life, Color c)
            => Send(Pack(Kind.ArcPlane, at, bulge, normal.normalized * Mathf.Max(0.05f, life), chord, c, ZDOID.None));

        /// <summary>
        /// Local twin of the ArcPlane branch in Show, with the same 50-degree span and the same
        /// 0.05 s floor on life. A zero normal leaves the plane unset, so DrawArc falls back to the
        /// upright, untilted orientation.
        /// </summary>
        public static void ArcInLocal(Vector3 at, Vector3 bulge, Vector3 normal, float chord, float life, Color c)
        {
            if (Far(at)) return;
            Shown[(int)Kind.ArcPlane]++;
            DrawArc(at, bulge, chord, 0f, Mathf.Max(0.05f, life), 50f, c, normal.normalized);
        }

        public static void Fangs(Vector3 at, Vector3 dir, float chord, Color c)
        {
            // Only the chord is used; DrawFangs derives everything else.
            Send(Pack(Kind.Fangs, at, dir, new Vector3(chord, 0f, 0f), 0f, c, ZDOID.None));
        }

        /// <summary>
        /// Returns true once the additive materials exist. After a failed first probe it returns
        /// false for good, because tried stays set.
        /// </summary>
        private static bool Materials()
        {
            if (arcMat != null) return true;
            if (tried) return false;
            tried = true;
            // probed once: the first shader name found wins.
            var shader = GameShaders.Find("Legacy Shaders/Particles/Additive", "Particles/Standard Unlit", "Sprites/Default");
            if (shader == null) { Plugin.Log?.LogWarning("[SkillArcFx] no additive shader: no arcs"); return false; }
            // All three additive materials share one shader; render queues 3003, 3004 and 3005
            // order trail, then glow, then arc.
            arcMat = new Material(shader) { name = Rpc, renderQueue = 3005 };
            glowMat = new Material(shader) { name = "PT_SkillArcGlow", renderQueue = 3004 };
            trailMat = new Material(shader) { name = "PT_SkillTrail", renderQueue = 3003 };
            foreach (var m in new[] { arcMat, glowMat, trailMat })
                foreach (string prop in new[] { "_TintColor", "_Color" })
                    if (m.HasProperty(prop)) m.SetColor(prop, new Color(0.5f, 0.5f, 0.5f, 0.5f));
            var solid = GameShaders.Find("Sprites/Default", "Legacy Shaders/Particles/Alpha Blended");
            // The solid material is optional: Materials still reports true without it, so every
            // user checks solidMat for null or falls back to trailMat.
            solidMat = solid != null ? new Material(solid) { name = "PT_SkillSolid", renderQueue = 3003 } : null;
            return true;
        }

        // a tinted copy of the solid (alpha-blended) material. NULL while the game is booting
        // (callers own the fallback).
        public static Material Solid(Color c)
        {
            // Null both when materials cannot be built and when no alpha-blended shader was found.
            // Each call makes a new material, so tinting it never touches the shared one, and the
            // caller owns it.
            if (!Materials() || solidMat == null) return null;
            var m = new Material(solidMat);
            foreach (string prop in new[] { "_Color", "_TintColor" })
                if (m.HasProperty(prop)) m.SetColor(prop, c);
            return m;
        }

        // shared materials: NEVER mutate these.
        public static Material SolidShared => Materials() ? solidMat : null;
        /// <summary>
        /// Hands out the trail material, not glowMat, under the glow name.
        /// </summary>
        public static Material GlowShared => Materials() ? trailMat : null;

        /// <summary>
        /// Crescent meshes, keyed by rounded span and thickness, kept for the whole session.
        /// </summary>
        private static readonly Dictionary<int, Mesh> meshes = new Dictionary<int, Mesh>();

        // a flat crescent in the local XZ plane with its apex at the pivot: thick in the
        // middle, tapering at the tips; the inner rim is the brighter. Cached per span and thickness.
        private static Mesh Crescent(float span, float thick)
        {
            // Span in whole degrees times 1000, plus thickness in thousandths. DrawArc clamps
            // thickness to 0.07–0.18, so the second part stays below 1000 and keys cannot collide:
            // span 150 with thickness 0.1 gives 150100.
            int key = Mathf.RoundToInt(span) * 1000 + Mathf.RoundToInt(thick * 1000f);
            // The null test also catches cached meshes that Unity has since destroyed; these are
            // rebuilt.
            if (meshes.TryGetValue(key, out var cached) && cached != null) return cached;
            const int seg = 16;
            float half = span * 0.5f * Mathf.Deg2Rad;
            // The radius is chosen so the tip-to-tip chord is exactly 1 (2r·sin(half) = 1),
            // letting DrawArc scale by the chord in world units. A 60-degree span gives r = 1; a
            // 300-degree span also gives r = 1, with the arc wrapping most of the circle.
            float r = 0.5f / Mathf.Sin(half);
            // Two vertices per step: outer rim at even indices, inner rim at odd ones.
            var verts = new Vector3[(seg + 1) * 2];
            var cols = new Color[verts.Length];
            var uvs = new Vector2[verts.Length];
            var tris = new int[seg * 6];
            for (int i = 0; i <= seg; i++)
            {
                float k = i / (float)seg;
                float a = -half + k * 2f * half;
                // Taper is 1 at the centre and 0 at the tips: halfway out, 1 − 0.5^1.6 ≈ 0.67 of
                // full thickness remains.
                float taper = 1f - Mathf.Pow(Mathf.Abs(a) / half, 1.6f);
                float t = thick * taper;
                // Subtracting r moves the middle of the outer rim to the origin, so the apex sits
                // at the pivot and the tips sweep back along −Z; the bulge therefore points along
                // the root's forward.
                var outer = new Vector3(r * Mathf.Sin(a), 0f, r * Mathf.Cos(a) - r);
                var inner = new Vector3((r - t) * Mathf.Sin(a), 0f, (r - t) * Mathf.Cos(a) - r);
                verts[i * 2] = outer;
                verts[i * 2 + 1] = inner;
                // Brightness runs from 0.15 at the tips to 1 at the centre, with the outer rim at
                // 0.55 of that: at a tip the inner vertex gets alpha 0.15 and the outer 0.0825.
                float edge = Mathf.Clamp01(0.15f + 0.85f * taper);
                cols[i * 2] = new Color(1f, 1f, 1f, edge * 0.55f);
                cols[i * 2 + 1] = new Color(1f, 1f, 1f, edge);
                uvs[i * 2] = new Vector2(k, 1f);
                uvs[i * 2 + 1] = new Vector2(k, 0f);
                if (i < seg)
                {
                    // Two triangles join each pair of neighbouring steps into one quad of the
                    // strip.
                    int o = i * 2, t0 = i * 6;
                    tris[t0] = o; tris[t0 + 1] = o + 2; tris[t0 + 2] = o + 1;
                    tris[t0 + 3] = o + 1; tris[t0 + 4] = o + 2; tris[t0 + 5] = o + 3;
                }
            }
            var mesh = new Mesh { name = "PT_Crescent" + key, vertices = verts, colors = cols, uv = uvs };
            // Every triangle is stored twice, once with reversed winding, so the crescent shows
            // from either side whatever the shader's culling.
            var both = new int[tris.Length * 2];
            tris.CopyTo(both, 0);
            for (int i = 0; i < tris.Length; i += 3) // and the underside, visible from below
            {
                both[tris.Length + i] = tris[i + 2]; both[tris.Length + i + 1] = tris[i + 1]; both[tris.Length + i + 2] = tris[i];
            }
            mesh.triangles = both;
            mesh.RecalculateBounds();
            meshes[key] = mesh;
            return mesh;
        }

        /// <summary>
        /// Builds one child renderer over a shared mesh, with its own copy of the material, so
        /// tinting one part never changes another or the source material.
        /// </summary>
        private static GameObject Part(Transform parent, Mesh mesh, Material mat, Color c, float scale)
        {
            var go = new GameObject("part");
            go.transform.SetParent(parent, false);
            go.transform.localScale = Vector3.one * scale;
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var mr = go.AddComponent<MeshRenderer>();
            var own = new Material(mat);
            mr.material = own;
            go.AddComponent<Owned>().Mat = own;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mr.receiveShadows = false;
            foreach (string prop in new[] { "_TintColor", "_Color" })
                if (mr.material.HasProperty(prop)) mr.material.SetColor(prop, c);
            return go;
        }

        /// <summary>
        /// Releases the material copy and baked mesh that belong to one part when it goes away.
        /// </summary>
        private sealed class Owned : MonoBehaviour
        {
            public Material Mat;
            public Mesh Mesh;
            private void OnDestroy()
            {
                if (Mat != null) Destroy(Mat);
                if (Mesh != null) Destroy(Mesh);
            }
        }

        /// <summary>
        /// A fixed rope brown, used for hook and haul ropes whatever colour the caller passed.
        /// </summary>
        private static readonly Color RopeColour = new Color(0.58f, 0.45f, 0.28f, 1f);

        /// <summary>
        /// Skips drawing when materials are missing, when the direction is near zero or when the
        /// chord is 0.05 or less. With a normal, the local Y axis is aligned to it, so the XZ
        /// crescent lies in the plane that normal defines; without one, the crescent is rolled by
        /// tilt about its forward axis, and 90 stands it upright.
        /// </summary>
        private static void DrawArc(Vector3 at, Vector3 dir, float chord, float tilt, float life, float span, Color c, Vector3 normal = default)
        {
            if (!Materials() || dir.sqrMagnitude < 0.0001f || chord <= 0.05f) return;
            var root = new GameObject(Rpc);
            root.transform.position = at;
            root.transform.rotation = normal.sqrMagnitude > 0.0001f
                ? Quaternion.LookRotation(dir.normalized, normal)                  // laid in the swing plane
                : Quaternion.LookRotation(dir.normalized, Vector3.up) * Quaternion.AngleAxis(tilt, Vector3.forward);
            // a thin blade, not a fat moon
            float thick = Mathf.Clamp(0.45f / Mathf.Max(1f, chord), 0.07f, 0.18f);
            var mesh = Crescent(Mathf.Clamp(span, 30f, 300f), thick);
            var parts = new List<Renderer>();
            var cols = new List<Color>();
            var blend = new List<bool>();               // additive (black adds nothing) vs normal (colour at alpha)
            // Skips a null material, so without the solid material only the additive glow layer is
            // built.
            void Add(Material mat, Color col, float scale, bool solid)
            {
                if (mat == null) return;
                var go = Part(root.transform, mesh, mat, col, scale);
                parts.Add(go.GetComponent<Renderer>());
                cols.Add(col);
                blend.Add(solid);
            }
            // a solid blade first, its edge aglow over it
            var o = new Color(c.r * 0.25f, c.g * 0.25f, c.b * 0.28f, 0.45f);
            // A dark rim 6% larger sits under the coloured blade, and an additive glow 15% larger
            // goes on last; the solid and glow queues draw the glow after the blade.
            Add(solidMat, o, 1.06f, true);
            Add(solidMat, new Color(c.r, c.g, c.b, 0.85f), 1f, true);
            Add(glowMat, new Color(c.r * 0.25f, c.g * 0.25f, c.b * 0.25f, 0.2f), 1.15f, false);
            var fade = root.AddComponent<Fade>();
            fade.Born = Time.time;
            // grows in, hangs, dissolves.
            fade.Life = Mathf.Max(0.05f, life);
            fade.Scale = Vector3.one * chord;
            // Only arcs living longer than 0.15 s grow in, over 0.06 s; shorter ones are set to
            // full size by Fade on its first update.
            fade.Grow = life > 0.15f ? 0.06f : 0f;
            fade.Parts = parts.ToArray();
            fade.Base = cols.ToArray();
            fade.Blend = blend.ToArray();
            // Starts at 70% of the chord, the same value Fade's grow lerp begins at, so the first
            // frame does not jump.
            root.transform.localScale = fade.Scale * 0.7f;
            LastArc = root;
        }

        /// <summary>
        /// The root of the most recently drawn arc; once its Fade finishes, this compares equal to
        /// null in Unity.
        /// </summary>
        internal static GameObject LastArc;

        /// <summary>
        /// Two upright crescents, one each side of the line, 0.35 chord apart sideways and 0.15
        /// apart in height, each bulging toward the other. A vertical dir gives a zero right
        /// vector, and both arcs are then dropped by DrawArc's direction check.
        /// </summary>
        private static void DrawFangs(Vector3 at, Vector3 dir, float chord, Color c)
        {
            if (dir.sqrMagnitude < 0.0001f) dir = Vector3.forward;
            var right = Vector3.Cross(Vector3.up, dir.normalized);
            DrawArc(at + right * chord * 0.35f + Vector3.up * 0.15f, -right, chord, 90f, 0.22f, 150f, c);
            DrawArc(at - right * chord * 0.35f - Vector3.up * 0.15f, right, chord, 90f, 0.22f, 150f, c);
        }

        /// <summary>
        /// One unit quad shared by every glint and built on first use.
        /// </summary>
        private static Mesh quad;

        /// <summary>A small glowing quad that faces the camera; white, callers tint.
        /// NULL while booting.</summary>
        public static GameObject Glint(Transform parent, Color c, float size, bool solid = false)
        {
            if (!Materials()) return null;
            if (quad == null)
            {
                quad = new Mesh { name = "PT_Quad" };
                quad.vertices = new[] { new Vector3(-0.5f, -0.5f, 0), new Vector3(0.5f, -0.5f, 0), new Vector3(0.5f, 0.5f, 0), new Vector3(-0.5f, 0.5f, 0) };
                quad.uv = new[] { new Vector2(0, 0), new Vector2(1, 0), new Vector2(1, 1), new Vector2(0, 1) };
                quad.colors = new[] { Color.white, Color.white, Color.white, Color.white };
                // The second pair of triangles repeats the first with opposite winding, so the
                // quad is two-sided.
                quad.triangles = new[] { 0, 2, 1, 0, 3, 2, 0, 1, 2, 0, 2, 3 };   // both faces
                quad.RecalculateBounds();
            }
            // The solid material is used only when it is both requested and available; otherwise
            // the additive glow is used, and size becomes the uniform scale.
            var go = Part(parent, quad, solid && solidMat != null ? solidMat : glowMat, c, size);
            go.name = "PT_Glint";
            // The round dot texture goes onto this glint's own material instance, never onto the
            // shared solid material.
            if (solid && solidMat != null) go.GetComponent<Renderer>().material.mainTexture = Dot();
            go.AddComponent<Billboard>();
            return go;
        }

        // a soft round dot texture for the solid glint.
        private static Texture2D dot;
        /// <summary>
        /// Built once and cached for the session.
        /// </summary>
        private static Texture2D Dot()
        {
            if (dot != null) return dot;
            dot = new Texture2D(32, 32, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp, name = "PT_GlintDot" };
            var px = new Color[32 * 32];
            for (int y = 0; y < 32; y++) for (int x = 0; x < 32; x++)
                {
                    // u and v map pixel centres to −1..1, and r is the distance from the centre.
                    // Alpha is 1 out to r ≈ 0.83, then falls to 0 at r = 1. The core dims from 1
                    // to about 0.82 at r = 0.72 and drops to 0.35 beyond that: at r = 0.9, alpha
                    // is 0.6 and grey is 0.35.
                    float u = (x + 0.5f) / 32f * 2f - 1f, v = (y + 0.5f) / 32f * 2f - 1f, r = Mathf.Sqrt(u * u + v * v);
                    float a = Mathf.Clamp01((1f - r) * 6f);
                    float core = r > 0.72f ? 0.35f : 1f - 0.25f * r;
                    px[y * 32 + x] = new Color(core, core, core, a);
                }
            dot.SetPixels(px);
            dot.Apply();
            return dot;
        }

        /// <summary>
        /// Tints every renderer under the object through whichever of the two colour properties its
        /// material has; a null object is ignored.
        /// </summary>
        public static void Recolour(GameObject part, Color c)
        {
            if (part == null) return;
            foreach (var r in part.GetComponentsInChildren<Renderer>())
                foreach (string prop in new[] { "_TintColor", "_Color" })
                    if (r.material.HasProperty(prop)) r.material.SetColor(prop, c);
        }

        /// <summary>
        /// Resolves a network id to a live Character on this machine; null for ZDOID.None, when
        /// there is no ZNetScene, or when no instance exists here.
        /// </summary>
        private static Character Actor(ZDOID id)
        {
            if (id == ZDOID.None || ZNetScene.instance == null) return null;
            var go = ZNetScene.instance.FindInstance(id);
            return go == null ? null : go.GetComponent<Character>();
        }

        /// <summary>
        /// The component lives on the character's own object, so it goes away with the character;
        /// each dash adds its own copy. The trail uses the solid material when there is one.
        /// </summary>
        private static void DrawDash(ZDOID actor, Vector3 from, Vector3 dir, float distance, float seconds, Color c)
        {
            var ch = Actor(actor);
            if (ch == null || !Materials()) return;
            ch.gameObject.AddComponent<DashImages>().Init(ch, from, dir.normalized, distance, seconds, c, solidMat ?? trailMat);
        }

        // hook flight: the grappling hook's model flies from the hand to the target point,
        // trailing a streak, with a rope from the hand.
        private sealed class HookFlight : MonoBehaviour
        {
            /// <summary>
            /// The flight reads this character every frame and ends at once when it is gone.
            /// </summary>
            Character ch;
            Transform hand;
            /// <summary>
            /// from is the hand position captured at start; the hook flies from there even if the
            /// character moves, while the rope's near end follows the hand.
            /// </summary>
            Vector3 to, from;
            float seconds, born;
            GameObject hook;
            LineRenderer rope;
            Color c;

            public static void Start(ZDOID actor, Vector3 to, float seconds, Color c)
            {
                var ch = Actor(actor);
                if (ch == null || !Materials()) return;
                var go = new GameObject("PT_HaulHook");
                var f = go.AddComponent<HookFlight>();
                f.ch = ch;
                f.to = to;
                // The 0.05 s floor keeps the division in Update away from zero.
                f.seconds = Mathf.Max(0.05f, seconds);
                f.born = Time.time;
                f.c = c;
                var vis = ch.GetComponent<VisEquipment>();
                // Falls back to the character's root when there is no visible right hand.
                f.hand = vis != null && vis.m_rightHand != null ? vis.m_rightHand : ch.transform;
                f.from = f.hand.position;

                // Without the prototype only the rope is shown.
                var proto = WaveFx.Resolve("Projectile_GrapplingHook");
                if (proto != null)
                {
                    var hook = new GameObject("hook");
                    hook.transform.SetParent(go.transform, false);
                    // copy only the prototype's meshes and build locally: none of its behaviour comes along.
                    foreach (var src in proto.GetComponentsInChildren<MeshFilter>(true))
                    {
                        var mr = src.GetComponent<MeshRenderer>();
                        if (src.sharedMesh == null || mr == null) continue;
                        var part = new GameObject(src.name);
                        part.transform.SetParent(hook.transform, false);
                        part.transform.localPosition = src.transform.localPosition;
                        part.transform.localRotation = src.transform.localRotation;
                        // Each copied part takes the prototype part's world scale as its local
                        // scale under the hook root.
                        part.transform.localScale = src.transform.lossyScale;
                        part.AddComponent<MeshFilter>().sharedMesh = src.sharedMesh;
                        Renderer r = part.AddComponent<MeshRenderer>();
                        // The prototype's materials are shared, not copied.
                        r.sharedMaterials = mr.sharedMaterials;
                        r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                    }
                    hook.transform.position = f.from;
                    hook.transform.rotation = Quaternion.LookRotation(to - f.from);
                    // The overall hook size comes from the "haul.look.hook" tunable.
                    hook.transform.localScale = Vector3.one * Tunables.Of("haul.look.hook");
                    var bloom = hook.AddComponent<TrailRenderer>();
                    bloom.sharedMaterial = trailMat;
                    bloom.time = 0.18f;
                    bloom.minVertexDistance = 0.05f;
                    bloom.widthMultiplier = 0.16f;
                    bloom.widthCurve = new AnimationCurve(new Keyframe(0f, 1f), new Keyframe(1f, 0f));
                    var tgrad = new Gradient();
                    // The streak runs from a pale blue-white head to the caller's colour at the
                    // tail, fading to transparent.
                    tgrad.SetKeys(new[] { new GradientColorKey(new Color(0.9f, 0.93f, 1f), 0f), new GradientColorKey(c, 1f) },
                        new[] { new GradientAlphaKey(0.8f, 0f), new GradientAlphaKey(0f, 1f) });
                    bloom.colorGradient = tgrad;
                    bloom.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                    bloom.receiveShadows = false;
                    f.hook = hook;
                }

                var rope = go.AddComponent<LineRenderer>();
                rope.sharedMaterial = solidMat ?? trailMat;   // a solid line where one exists
                rope.useWorldSpace = true;
                rope.positionCount = 2;
                rope.alignment = LineAlignment.View;
                rope.startWidth = rope.endWidth = Tunables.Of("haul.look.rope");
                rope.numCapVertices = 2;
                rope.startColor = rope.endColor = RopeColour;
                rope.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                rope.receiveShadows = false;
                f.rope = rope;
            }

            /// <summary>
            /// k reaches 1 at the flight time and stays there, so the hook rests on the target
            /// while the rope still tracks the hand. With 0.5 s, the hook is halfway at 0.25 s and
            /// everything is destroyed after 0.85 s.
            /// </summary>
            private void Update()
            {
                if (ch == null) { Destroy(gameObject); return; }
                float u = Time.time - born;
                float k = Mathf.Clamp01(u / seconds);
                var at = Vector3.Lerp(from, to, k);
                if (hook != null)
                {
                    hook.transform.position = at;
                    Vector3 fd = to - from;
                    // The heading stays on the fixed from-to line, and a zero-length flight keeps
                    // the start rotation.
                    if (fd.sqrMagnitude > 0.0001f) hook.transform.rotation = Quaternion.LookRotation(fd);
                }
                if (rope != null)
                {
                    rope.SetPosition(0, hand != null ? hand.position : ch.transform.position);
                    rope.SetPosition(1, at);
                }
                if (u > seconds + 0.35f) Destroy(gameObject);
            }
        }

        // a rope held from the caster's hand to the target's body, alive for the given time
        // while the target lives, and dropped early once the target has been pulled close.
        private sealed class RopeLine : MonoBehaviour
        {
            /// <summary>
            /// The rope ends when either character is gone or the target dies.
            /// </summary>
            Character ch, target;
            Transform hand;
            float until, born;
            float nextDust;
            Vector3 lastPos;
            LineRenderer rope;

            public static void Start(ZDOID actor, ZDOID targetId, float seconds, Color c)
            {
                var ch = Actor(actor);
                if (ch == null || !Materials()) return;
                var target = Actor(targetId);
                if (target == null) return;
                var go = new GameObject("PT_HaulRope");
                var f = go.AddComponent<RopeLine>();
                f.ch = ch;
                f.target = target;
                // Lives at least 0.1 s; born starts the grace period for the early release.
                f.until = Time.time + Mathf.Max(0.1f, seconds);
                f.born = Time.time;
                // Seeds the previous position so the first speed sample is not measured from the
                // origin.
                f.lastPos = target.transform.position;
                var vis = ch.GetComponent<VisEquipment>();
                f.hand = vis != null && vis.m_rightHand != null ? vis.m_rightHand : ch.transform;
                var r = go.AddComponent<LineRenderer>();
                r.sharedMaterial = solidMat ?? trailMat;   // a solid line where one exists
                r.useWorldSpace = true;
                r.positionCount = 2;
                r.alignment = LineAlignment.View;          // a rope faces the eye
                r.startWidth = r.endWidth = Tunables.Of("haul.look.rope");
                r.numCapVertices = 2;
                r.startColor = r.endColor = RopeColour;
                r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                r.receiveShadows = false;
                f.rope = r;
            }

            /// <summary>
            /// Runs after movement, so both rope ends match this frame's positions.
            /// </summary>
            private void LateUpdate()
            {
                if (Time.time > until || ch == null || target == null || target.IsDead()) { Destroy(gameObject); return; }
                // reached-you release: the target standing at melee ends the look early
                if (Time.time > born + 0.25f && Vector3.Distance(ch.transform.position, target.transform.position) <= Tunables.Of("haul.stop") + target.GetRadius() + 0.9f) { Destroy(gameObject); return; }
                rope.SetPosition(0, hand != null ? hand.position : ch.transform.position);
                rope.SetPosition(1, target.GetCenterPoint());
                // dragged-along dust: kicked up at the target's feet while it moves fast
                Vector3 pos = target.transform.position;
                // Speed is this frame's displacement over deltaTime. Above 1 unit per second, dust
                // is kicked at most every 0.1 s, pointed back along the motion.
                Vector3 move = pos - lastPos;
                lastPos = pos;
                if (Time.time >= nextDust && Time.deltaTime > 0f && move.magnitude / Time.deltaTime > 1f)
                {
                    nextDust = Time.time + 0.1f;
                    MeleeBFx.ShowLocal(MeleeBFx.Cue.ThrustDust, pos + Vector3.up * 0.05f, -move, 1f);
                }
            }
        }

        // a looping spin effect, tinted and scaled to the radius, with a quieter tornado hiss;
        // it stops after the given time and is destroyed a second later.
        private sealed class WhirlLook : MonoBehaviour
        {
            /// <summary>
            /// Emission and sound stop at until; the root is destroyed one second later.
            /// </summary>
            float until;
            GameObject fx;

            /// <summary>
            /// The root is created even when the prototype is missing, so Update still runs and
            /// removes it in time; the effect lasts at least 0.3 s.
            /// </summary>
            public static void Start(Vector3 at, float radius, float seconds, Color c)
            {
                var proto = WaveFx.Resolve("fx_fallenfalkyrie_spin");
                var go = new GameObject("PT_RageWhirl");
                go.transform.position = at;
                var w = go.AddComponent<WhirlLook>();
                w.until = Time.time + Mathf.Max(0.3f, seconds);
                if (proto != null)
                {
                    w.fx = Fx.Local(proto, at, Quaternion.identity, go.transform);
                    if (w.fx != null)
                    {
                        // The copy's own sounds and self-destruct timers are stripped so this
                        // component alone controls its lifetime. Every particle system is set to
                        // loop and to scale with the hierarchy, so the localScale below reaches
                        // the particles, then restarted.
                        foreach (var s in w.fx.GetComponentsInChildren<ZSFX>(true)) Destroy(s.gameObject);
                        foreach (var td in w.fx.GetComponentsInChildren<TimedDestruction>(true)) Destroy(td);
                        foreach (var ps in w.fx.GetComponentsInChildren<ParticleSystem>(true))
                        {
                            var m = ps.main;
                            m.loop = true;
                            m.scalingMode = ParticleSystemScalingMode.Hierarchy;
                            ps.Clear(false);
                            ps.Play(false);
                        }
                        Smite.Tint(w.fx, c);
                        // Radius 2.5 gives scale 1, radius 10 is capped at 3, and radius 0.5 gives
                        // 0.2, raised to 0.4.
                        w.fx.transform.localScale = Vector3.one * Mathf.Clamp(radius / 2.5f, 0.4f, 3f);   // scaled to the ring's radius
                    }
                }
                // the tornado's hiss, turned down
                var hiss = WaveFx.Resolve("sfx_frozenking_frozentwirl_tornado");
                if (hiss != null)
                {
                    var s = Fx.Local(hiss, at, Quaternion.identity, go.transform);
                    if (s != null)
                    {
                        // Both the current and the maximum volume are cut to 40%.
                        foreach (var z in s.GetComponentsInChildren<ZSFX>(true)) { z.m_vol *= 0.4f; z.m_maxVol *= 0.4f; }
                        foreach (var td in s.GetComponentsInChildren<TimedDestruction>(true)) Destroy(td);
                    }
                }
            }

            // after the time is up: stop emitting and the sound; the root is destroyed a second later.
            private void Update()
            {
                // Once past until, this runs every frame, stopping emission and every AudioSource
                // under the root until the destroy one second on.
                if (Time.time < until) return;
                if (fx != null)
                    foreach (var ps in fx.GetComponentsInChildren<ParticleSystem>(true))
                        ps.Stop(false, ParticleSystemStopBehavior.StopEmitting);
                foreach (var s in GetComponentsInChildren<AudioSource>(true)) s.Stop();
                if (Time.time > until + 1f) Destroy(gameObject);
            }
        }

        // three ghosts of the body along a dash, fading, baked from its skinned meshes,
        // plus a trail over the body.
        private sealed class DashImages : MonoBehaviour
        {
            Character ch;
            Vector3 from, dir;
            float distance, seconds, born;
            Color c;
            /// <summary>
            /// How many of the three afterimages have been baked so far.
            /// </summary>
            int made;
            readonly List<GameObject> images = new List<GameObject>();
            TrailRenderer trail;
            GameObject trailGo;

            /// <summary>
            /// Stores the dash, with the duration floored at 0.1 s, and hangs a view-facing trail
            /// 1.1 units above the character's origin, narrowing from 0.6 to 0.15 and fading out.
            /// </summary>
            public void Init(Character c0, Vector3 f, Vector3 d, float dist, float sec, Color col, Material mat)
            {
                ch = c0;
                from = f;
                dir = d;
                distance = dist;
                seconds = Mathf.Max(0.1f, sec);
                c = col;
                born = Time.time;
                // the dash's own motion-blur streak, a fading strip over the body
                trailGo = new GameObject("PT_DashTrail");
                trailGo.transform.SetParent(ch.transform, false);
                trailGo.transform.localPosition = Vector3.up * 1.1f;
                trail = trailGo.AddComponent<TrailRenderer>();
                trail.sharedMaterial = mat;
                trail.time = 0.25f;
                trail.minVertexDistance = 0.05f;
                trail.alignment = LineAlignment.View;
                trail.time = 0.45f;
                trail.widthCurve = new AnimationCurve(new Keyframe(0f, 0.6f), new Keyframe(1f, 0.15f));
                var g = new Gradient();
                g.SetKeys(new[] { new GradientColorKey(c, 0f), new GradientColorKey(c, 1f) },
                    new[] { new GradientAlphaKey(0.85f, 0f), new GradientAlphaKey(0f, 1f) });
                trail.colorGradient = g;
                trail.numCapVertices = 2;
                trail.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                trail.receiveShadows = false;
            }

            /// <summary>
            /// Ghost n is baked once t ≥ seconds·(n−1)/3, at from plus (n−1)/3 of the distance. For
            /// 0.3 s over 6 units: at 0 s at from, at 0.1 s 2 units on, at 0.2 s 4 units on. The
            /// loop catches up when one frame passes several thresholds.
            /// </summary>
            private void Update()
            {
                if (ch == null) { Destroy(this); return; }
                float t = Time.time - born;
                while (made < 3 && t >= seconds * made / 3f)
                {
                    made++;
                    var p = from + dir * distance * (made - 1) / 3f;
                    // at the body's current height
                    p.y = ch.transform.position.y;
                    Bake(p);
                }
                // Half a second after the dash, the trail and any ghosts still alive are removed;
                // Destroy(this) removes only this component, never the character.
                if (t > seconds + 0.5f)
                {
                    if (trailGo != null) Destroy(trailGo);
                    foreach (var img in images) if (img != null) Destroy(img);
                    Destroy(this);
                }
            }

            /// <summary>
            /// Snapshots each enabled skinned mesh in its current pose into a new mesh; one that
            /// fails to bake is discarded and skipped.
            /// </summary>
            private void Bake(Vector3 at)
            {
                var go = new GameObject("PT_Afterimage");
                go.transform.position = at;
                go.transform.rotation = ch.transform.rotation;
                var parts = new List<Renderer>();
                var cols = new List<Color>();
                foreach (var smr in (ch.m_visual != null ? ch.m_visual : ch.gameObject).GetComponentsInChildren<SkinnedMeshRenderer>())
                {
                    if (smr == null || smr.sharedMesh == null || !smr.enabled) continue;
                    var mesh = new Mesh();
                    try { smr.BakeMesh(mesh); }
                    catch { Destroy(mesh); continue; }
                    var cs = new Color[mesh.vertexCount];
                    // White vertex colours make the tint come only from the material colour.
                    for (int i = 0; i < cs.Length; i++) cs[i] = Color.white;
                    mesh.colors = cs;
                    var part = new GameObject("img");
                    part.transform.SetParent(go.transform, false);
                    // offset from the body, so each ghost keeps its own bone height
                    part.transform.position = smr.transform.position - ch.transform.position + at;
                    part.transform.rotation = smr.transform.rotation;
                    part.AddComponent<MeshFilter>().sharedMesh = mesh;
                    var own = part.AddComponent<Owned>();
                    own.Mesh = mesh;
                    var mr = part.AddComponent<MeshRenderer>();
                    mr.material = own.Mat = new Material(trailMat);
                    mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                    mr.receiveShadows = false;
                    // The dimmed, slightly blue-shifted tint at 0.55 alpha is what Fade later
                    // scales down.
                    var col = new Color(c.r * 0.55f, c.g * 0.5f, c.b * 0.65f, 0.55f);
                    foreach (string prop in new[] { "_TintColor", "_Color" })
                        if (mr.material.HasProperty(prop)) mr.material.SetColor(prop, col);
                    parts.Add(mr);
                    cols.Add(col);
                }
                // With nothing baked, the empty root is dropped and no ghost is recorded.
                if (parts.Count == 0) { Destroy(go); return; }
                var fade = go.AddComponent<Fade>();
                fade.Born = Time.time;
                fade.Life = 0.6f;
                fade.Grow = 0f;
                fade.Scale = Vector3.one;
                fade.Parts = parts.ToArray();
                fade.Base = cols.ToArray();
                fade.Blend = new bool[parts.Count];
                for (int i = 0; i < fade.Blend.Length; i++) fade.Blend[i] = solidMat != null;
                images.Add(go);
            }
        }

        // grow in, then dissolve; parts are destroyed with the root.
        private sealed class Fade : MonoBehaviour
        {
            /// <summary>
            /// Grow defaults to 0.1 s unless the creator sets it; Drift, when nonzero, moves the
            /// root by that much per second.
            /// </summary>
            public float Born, Life, Grow = 0.1f;
            public Renderer[] Parts;
            public Color[] Base;
            public bool[] Blend;
            public Vector3 Scale;
            public Vector3 Drift;

            /// <summary>
            /// Holds full strength for the first 60% of the life, then falls linearly to zero. With
            /// Life 0.5, strength is full until 0.3 s and 0.5 at 0.4 s; the scale lerps from 0.7 to
            /// 1 over Grow seconds.
            /// </summary>
            private void Update()
            {
                float u = Time.time - Born;
                // Destroying the root takes every part with it.
                if (u >= Life) { Destroy(gameObject); return; }
                float fade = u < Life * 0.6f ? 1f : 1f - (u - Life * 0.6f) / (Life * 0.4f);
                float s = Grow > 0f ? Mathf.Lerp(0.7f, 1f, Mathf.Clamp01(u / Grow)) : 1f;
                transform.localScale = Scale * s;
                if (Drift != Vector3.zero) transform.position += Drift * Time.deltaTime;
                for (int i = 0; i < Parts.Length; i++)
                {
                    if (Parts[i] == null) continue;
                    Color col = Base[i];
                    col.a *= fade;
                    // Parts with no blend flag, or flagged false, are treated as additive, and
                    // their colour channels fade too, since black adds nothing.
                    if (Blend == null || i >= Blend.Length || !Blend[i])
                    {
                        col.r *= fade;
                        col.g *= fade;
                        col.b *= fade;   // additive colours go dark with the fade
                    }                // a normal-blended part's colour never touches its alpha
                    foreach (string prop in new[] { "_TintColor", "_Color" })
                        if (Parts[i].material.HasProperty(prop)) Parts[i].material.SetColor(prop, col);
                }
            }
        }

        // faces the camera entirely: a flat sprite seen edge-on is nothing.
        public sealed class Billboard : MonoBehaviour
        {
            /// <summary>
            /// Copies the camera's rotation instead of looking at its position, so the sprite stays
            /// parallel to the view plane.
            /// </summary>
            private void LateUpdate()
            {
                var cam = Utils.GetMainCamera();
                if (cam != null) transform.rotation = cam.transform.rotation;
            }
        }
    }
}
