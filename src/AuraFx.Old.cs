using System;
using System.Linq;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using Jotunn.Managers;
using Jotunn.Utils;

namespace PassiveTree
{
    /// <summary>A bearer's aura is what everyone else sees — so the radius and the colour go onto that
    /// player's ZDO, and every client draws it from there. Nothing is sent over RPC.
    ///
    /// Drawing is a handful of fixed rings and arcs per aura, not a line per point: a persistent shape is
    /// a bright rim, a soft wide band under it, three slowly rotating arcs, and a wave that runs
    /// outward once per cycle. The arcs and the wave read their height from measured terrain samples,
    /// interpolated between them.
    ///
    /// Nothing is allocated per frame: the rigs are built once and kept for the scene, and each draws
    /// through shared position buffers.</summary>
    public static class AuraFx
    {
        static readonly int RadiusKey = "pt.aura.r".GetStableHashCode();
        static readonly int ColourKey = "pt.aura.c".GetStableHashCode();
        const string BearerKey = "pt.aura.b";

        /// <summary>Geometry detail: how many points round the ring, and how many arcs orbit it.</summary>
        const int Points = 64, Arcs = 3, ArcPoints = 8;

        /// <summary>Each rig's own state — its line renderers, the ground height under each ring point,
        /// and the radius those heights were measured for.</summary>
        sealed class Rig
        {
            public GameObject Root;
            public LineRenderer Rim, Soft, Wave;
            public LineRenderer[] Arc = new LineRenderer[Arcs];
            public readonly float[] H = new float[Points];       // terrain height under each ring point
            public int Roll;                                     // next point to re-measure
            public float Radius = -1f;
            public bool Ready;
        }

        static readonly Dictionary<long, Rig> rigs = new Dictionary<long, Rig>();
        static readonly Vector3[] ring = new Vector3[Points], arc = new Vector3[ArcPoints];
        static float lastR = -1f;

        public static void Publish(Player me, float radius, Color colour, Character bearer)
        {
            ZDO zdo = me != null && me.m_nview != null && me.m_nview.IsValid() ? me.m_nview.GetZDO() : null;
            if (zdo == null) return;

            // Each channel becomes 0..255 in its own byte, red highest; values outside 0..1 are
            // not clamped and would spill into the neighbouring byte.
            int packed = ((int)(colour.r * 255f) << 16) | ((int)(colour.g * 255f) << 8) | (int)(colour.b * 255f);

            // The aura plays on the bearer — for your own followers that is the follower, not your player.
            ZDOID who = bearer != null && bearer != me ? bearer.GetZDOID() : ZDOID.None;

            // lastR, lastC and lastB are shared, not kept per player, so this skip is only correct
            // while a single caller publishes.
            if (Mathf.Abs(radius - lastR) < 0.05f && packed == lastC && who == lastB) return;   // nothing changed, nothing is written
            lastR = radius; lastC = packed; lastB = who;

            zdo.Set(RadiusKey, radius);
            zdo.Set(ColourKey, packed);
            // ZDOID.None is written when the bearer is the player itself, which readers take as
            // drawing at the player.
            zdo.Set(BearerKey, who);
        }
        static int lastC;
        static ZDOID lastB;

        static LineRenderer Make(Transform parent, Material m, bool loop)
        {
            GameObject go = new GameObject("l"); go.transform.SetParent(parent, false);
            LineRenderer lr = go.AddComponent<LineRenderer>();
            lr.sharedMaterial = m;
            lr.useWorldSpace = true;
            lr.loop = loop;                               // every ring closes on itself — no gap to jump
            lr.alignment = LineAlignment.View;            // faces the camera
            lr.textureMode = LineTextureMode.Stretch;
            lr.numCapVertices = 2; lr.numCornerVertices = 1;
            lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            lr.receiveShadows = false;
            lr.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
            lr.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
            return lr;
        }

        static Rig Get(long id)
        {
            // A rig whose root was destroyed elsewhere is rebuilt in place under the same id.
            if (rigs.TryGetValue(id, out var found) && found.Root != null) return found;

            // Without the shared line material there is nothing to draw with yet.
            Material m = Lines.Material;
            if (m == null) return null;

            GameObject holder = new GameObject("PT_AuraRing");
            // Rigs outlive scene loads, so SceneEnd has to destroy them itself.
            UnityEngine.Object.DontDestroyOnLoad(holder);
            Rig rig = new Rig
            {
                Root = holder,
                Rim = Make(holder.transform, m, true),
                Soft = Make(holder.transform, m, true),
                Wave = Make(holder.transform, m, true),
            };
            for (int i = 0; i < Arcs; i++) rig.Arc[i] = Make(holder.transform, m, false);

            rigs[id] = rig;
            return rig;
        }

        /// <summary>The height the ring sits at above the terrain beneath it — low enough to hug the
        /// ground.</summary>
        static float Ground(Vector3 p, float feet)
        {
            if (flat) return feet + 0.2f;                          // decided once per draw — no per-point query then
            ZoneSystem zs = ZoneSystem.instance;
            if (zs == null || !zs.GetGroundHeight(p, out float g)) return feet + 0.2f;
            return g + 0.32f;
        }
        /// <summary>
        /// Set by Draw before Heights and WaveHeight run; Ground reads it, so calling Ground
        /// outside a draw uses whatever the last draw left.
        /// </summary>
        static bool flat;                                          // whether the rings are drawn at the feet, worked out once per draw

        /// <summary>A colour with its alpha replaced, clamped to 0..1.</summary>
        static Color Fade(Color c, float a) => new Color(c.r, c.g, c.b, Mathf.Clamp01(a));

        /// <summary>The terrain under every ring point. All of it is measured when the radius changes;
        /// after that a handful are re-measured each frame.</summary>
        const int RollPerFrame = 10;

        static void Heights(Rig r, Vector3 centre, float radius)
        {
            // A change of more than 0.05 restarts measurement; smaller drift keeps the old heights
            // and lets the rolling re-measure catch up.
            if (Mathf.Abs(r.Radius - radius) > 0.05f) { r.Ready = false; r.Radius = radius; }   // radius changed → measure all of it again

            // The first pass measures all 64 points; after that 10 a frame, so the whole ring is
            // refreshed every 7 frames (64 / 10 rounded up).
            int n = r.Ready ? RollPerFrame : Points;
            for (int s = 0; s < n; s++)
            {
                int i = r.Roll; r.Roll = (r.Roll + 1) % Points;
                float ang = i / (float)Points * Mathf.PI * 2f;
                Vector3 p = centre + new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang)) * radius;
                r.H[i] = Ground(p, centre.y);
            }
            r.Ready = true;
        }

        /// <summary>The terrain height under one direction, between the ring points — which is what keeps
        /// the arcs lying on the ground instead of snapping around it.</summary>
        static float HeightAt(Rig r, float angle)
        {
            // Repeat brings any angle, negative or past a full turn, into 0..1 before scaling, so
            // lo stays in 0..63 and lo + 1 wraps to point 0 at the seam.
            float u = Mathf.Repeat(angle / (Mathf.PI * 2f), 1f) * Points;
            int lo = (int)u;
            return Mathf.Lerp(r.H[lo % Points], r.H[(lo + 1) % Points], u - lo);
        }

        static void Draw(Rig r, Vector3 centre, float radius, Color c, float glow = 1f)
        {
            r.Root.SetActive(true);

            // One answer per draw, not one per point: whether the centre stands on the ground at all.
            // When it does not, the per-point terrain query is skipped and the rings sit at the feet.
            ZoneSystem zs = ZoneSystem.instance;
            // True when there is no zone system, no ground under the centre, or the centre is more
            // than 0.4 above it, as when swimming, jumping or on a structure.
            flat = zs == null || !zs.GetGroundHeight(centre, out float under) || centre.y - under > 0.4f;
            Heights(r, centre, radius);
            float t = Time.time;

            // The main ring itself — two strokes, so it has weight.
            float breathe = 0.8f + 0.2f * Mathf.Sin(t * 2.2f);                  // a gentle pulse, never a flicker
            for (int i = 0; i < Points; i++)
            {
                float ang = i / (float)Points * Mathf.PI * 2f;
                Vector3 p = centre + new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang)) * radius;
                p.y = r.H[i];
                ring[i] = p;
            }
            Line(r.Rim, ring, 0.06f, Fade(Color.Lerp(c, Color.white, 0.35f), 0.55f * breathe * glow));

            // A soft wide band along it — mostly alpha. Same positions, wider and fainter.
            Line(r.Soft, ring, 0.42f, Fade(c, 0.09f * breathe * glow));

            // The arcs orbit the ring — three bright segments turning together, evenly spaced. They carry
            // the motion without the ring itself going anywhere.
            for (int k = 0; k < Arcs; k++)
            {
                // The arcs sit a third of a turn apart and the whole set turns at 0.45 radians a
                // second, one full turn in about 14 seconds.
                float spin = t * 0.45f + k * Mathf.PI * 2f / Arcs;
                for (int i = 0; i < ArcPoints; i++)
                {
                    // Each arc spans 0.42 radians, about 24 degrees, from spin to spin + 0.42; the
                    // last point lands exactly at the end because the divisor is ArcPoints - 1.
                    float ang = spin + i / (float)(ArcPoints - 1) * 0.42f;
                    Vector3 p = centre + new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang)) * radius;
                    p.y = HeightAt(r, ang) + 0.02f;
                    arc[i] = p;
                }
                LineRenderer lr = r.Arc[k];
                lr.positionCount = ArcPoints;
                lr.SetPositions(arc);
                lr.startWidth = lr.endWidth = 0.13f;
                lr.startColor = Fade(c, 0.15f * glow);                          // faint at the tail, bright at the leading end
                lr.endColor = Fade(Color.Lerp(c, Color.white, 0.5f), 0.8f * glow);
                lr.enabled = true;
            }

            // The wave — a ring that grows from the middle to the edge and is gone, then starts again,
            // once per cycle. It is what says the aura is doing something rather than just sitting there.
            float cycle = Mathf.Repeat(t / 2.4f, 1f);
            // The wave starts at 0.3, not zero, so it never collapses to a point; over 2.4 seconds
            // it grows to the full radius.
            float wr = Mathf.Lerp(0.3f, radius, cycle);
            for (int i = 0; i < Points; i++)
            {
                float ang = i / (float)Points * Mathf.PI * 2f;
                Vector3 p = centre + new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang)) * wr;
                p.y = WaveHeight(i, centre, wr);
                ring[i] = p;
            }
            // Sin(cycle * PI) is 0 at both ends of the cycle, so the jump back from the rim to the
            // middle happens while the wave is invisible.
            Line(r.Wave, ring, 0.09f, Fade(c, 0.35f * Mathf.Sin(cycle * Mathf.PI) * glow));   // fades in and out over the cycle
        }
        static float waveAt = -1f;

        /// <summary>The wave's height is read from a small fixed number of terrain samples, measured again
        /// only when its radius or place changes.</summary>
        const int WaveSamples = 16;
        /// <summary>
        /// One buffer serves every rig, so with two auras on screen each draw re-measures it for
        /// its own centre.
        /// </summary>
        static readonly float[] waveH = new float[WaveSamples];

        static float WaveHeight(int i, Vector3 centre, float wr)
        {
            // The key folds radius and the centre's x and z into one float, so two different
            // radius and place pairs can share a key and reuse old samples; moving while the wave
            // grows re-measures all sixteen samples that frame.
            if (!Mathf.Approximately(waveAt, wr + centre.x * 7f + centre.z * 13f))       // keyed on radius and place
            {
                waveAt = wr + centre.x * 7f + centre.z * 13f;
                for (int k = 0; k < WaveSamples; k++)
                {
                    float ang = k / (float)WaveSamples * Mathf.PI * 2f;
                    waveH[k] = Ground(centre + new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang)) * wr, centre.y);
                }
            }
            // With 64 ring points and 16 samples, every four ring points share one pair of
            // samples; point 6 lies halfway between samples 1 and 2.
            float pos = i / (float)Points * WaveSamples, fi = pos;
            int lo = (int)fi;
            return Mathf.Lerp(waveH[lo % WaveSamples], waveH[(lo + 1) % WaveSamples], pos - lo);
        }

        static void Line(LineRenderer l, Vector3[] pts, float width, Color c)
        {
            l.positionCount = pts.Length;
            l.SetPositions(pts);
            l.startWidth = l.endWidth = width;
            l.startColor = l.endColor = c;
            l.enabled = true;
        }

        public static void Ring(long id, Vector3 centre, float radius, Color colour, float glow = 1f)
        {
            if (Env.Headless) return;
            Rig rig = Get(id);
            if (rig == null) return;

            // Show hides any rig it did not draw this frame unless this time is still ahead, so a
            // caller must repeat the call at least every quarter second.
            rings[id] = Time.time + 0.25f;                 // held for a quarter second after the last call
            Draw(rig, centre, radius, colour, glow);
        }

        /// <summary>The rigs drawn from player ZDOs this frame — reused every frame rather than
        /// allocated.</summary>
        static readonly HashSet<long> seen = new HashSet<long>();

        /// <summary>Rings drawn through Ring rather than from a player's ZDO. Held with a timeout, because
        /// a ring that is no longer refreshed would otherwise sit on the ground forever.</summary>
        static readonly Dictionary<long, float> rings = new Dictionary<long, float>();

        /// <summary>Forget a ring and take it down.</summary>
        public static void Forget(long id)
        {
            rings.Remove(id);
            if (rigs.TryGetValue(id, out Rig r))
            {
                if (r.Root != null) UnityEngine.Object.Destroy(r.Root);
                rigs.Remove(id);
            }
        }

        [HarmonyPatch(typeof(ZNetScene), "OnDestroy")]
        static class SceneEnd
        {
            /// <summary>The rings belong to the world they were drawn in — taken down when it goes, so the
            /// next world starts without them.</summary>
            static void Postfix()
            {
                foreach (var r in rigs.Values)
                    if (r.Root != null) UnityEngine.Object.Destroy(r.Root);
                rigs.Clear();
                rings.Clear();
                // Resetting lastR makes the next Publish write again in the new world, as the ZDO
                // there carries nothing yet.
                lastR = -1f;
            }
        }

        /// <summary>Drawn from the local player's LateUpdate, after the world has been placed this
        /// frame. It belongs to whoever is looking.</summary>
        [HarmonyPatch(typeof(Player), "LateUpdate")]
        static class Show
        {
            static int frame;

            static void Postfix(Player __instance)
            {
                // Once per frame, and only for the local player.
                if (__instance != Player.m_localPlayer || frame == Time.frameCount || Env.Headless) return;
                frame = Time.frameCount;
                seen.Clear();

                foreach (Player cast in Player.GetAllPlayers())
                {
                    ZDO zo = cast != null && cast.m_nview != null && cast.m_nview.IsValid() ? cast.m_nview.GetZDO() : null;
                    if (zo == null) continue;
                    float radius = zo.GetFloat(RadiusKey);
                    // A radius of 0.1 or less is treated as no aura, so writing zero is how an
                    // aura is switched off.
                    if (radius <= 0.1f || cast.IsDead()) continue;

                    // Drawn around the bearer named on the ZDO when there is one — a follower — and
                    // around the player otherwise.
                    Character bearer = cast;
                    ZDOID was = zo.GetZDOID(BearerKey);
                    if (was != ZDOID.None)
                    {
                        GameObject bo = ZNetScene.instance?.FindInstance(was);
                        Character resolved = bo != null ? bo.GetComponent<Character>() : null;
                        // If the named follower is not loaded on this client, the aura is drawn at
                        // the player instead.
                        if (resolved != null) bearer = resolved;
                    }

                    // A player with no colour written yet falls back to this default.
                    int packed = zo.GetInt(ColourKey, 0x8CC0FF);
                    Color colour = new Color(((packed >> 16) & 255) / 255f, ((packed >> 8) & 255) / 255f, (packed & 255) / 255f, 1f);

                    // The id mixes the ZDO's user and object ids; ids from Ring share the same
                    // dictionary and must not collide with these.
                    long id = zo.m_uid.UserID ^ zo.m_uid.ID;
                    Rig rig = Get(id);

                    if (rig != null)
                    {
                        Draw(rig, bearer.transform.position, radius, colour);
                        seen.Add(id);
                    }
                }

                // Rigs not drawn this frame are hidden, unless a held ring is still within its timeout.
                foreach (var pair in rigs)
                {
                    if (seen.Contains(pair.Key)) continue;
                    if (rings.TryGetValue(pair.Key, out float until) && Time.time < until) continue;   // a held ring, still current

                    // Hidden rigs are kept, not destroyed, so a returning player reuses them; only
                    // Forget and SceneEnd free them.
                    if (pair.Value.Root != null && pair.Value.Root.activeSelf) pair.Value.Root.SetActive(false);
                }
            }
        }
    }
}
