/*
 * Builds and animates a flock of ghost figures that circles a centre point. Raise adds the
 * component to the room and runs Build. Build clones the animated part of the Ghost and Wraith
 * prefabs, strips their behaviour, recolours them with a copy of the shroud material and gives
 * each a fixed orbit from a seeded random source. Every LateUpdate then moves each figure around
 * its circle: the close band follows sampled terrain height, and the other bands float above the
 * centre. Each figure is turned to face its direction of travel.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;

namespace PassiveTree.Encounters.Mirror {
    /// <summary>
    /// The mist above the open country - a thin sky of ghosts, drifting.
    ///
    /// Seen across the room the whole corridor is a dreamworld bounded below by the ground: its
    /// horizon is the ground and nothing else. This gives it another - a high one, tall in air
    /// several of the same lost shapes circle, up and down and round, so that looking out across
    /// the veil is no longer looking at everything it owns. They are the same ghost the hunters
    /// and the old men are drawn with, carrying the same shroud: in the mist this world is made
    /// of, which is exactly how several of them look when you are meant to look twice and find
    /// nothing but grey.
    ///
    /// The far horizon - the close range included, now - no longer ends at the ground but rides up into a
    /// silhouetted bank of the same mist, and at night it is drawn crisp right against the moon.
    /// What the veil shows of itself is no longer only a snag of ground where distance ran out.
    ///
    /// A ghost kneels at the edge of your eye, dissolves if you LOOK at it, and is not there when you
    /// come back - the veil's window from the outside, and the one thing on this islet that is not
    /// an old man or a repainted monster. They wander apart, pause, turn and settle again.
    /// </summary>
    public sealed class MirrorSky : MonoBehaviour {
        /// <summary>
        /// Of these, the first NearCount form the close band, the next MiddleCount the middle band,
        /// and the remaining 16 the far band.
        /// </summary>
        private const int Number = 64;
        /// <summary>
        /// Prefab names cycle by index, so two of every three figures are Ghost.
        /// </summary>
        private static readonly string[] Kinds = { "Ghost", "Wraith", "Ghost" };
        private const int NearCount = 26;
        private const int MiddleCount = 22;

        private sealed class One {
            public Transform Body;
            /// <summary>
            /// Ring, Height, Speed (radians per second), Bob, Phase and Lean are fixed in Build;
            /// Angle advances every frame.
            /// </summary>
            public float Ring, Height, Angle, Speed, Bob, Phase, Lean;
            /// <summary>
            /// Terrain holds the last sampled ground height and SampleAt the time of the next
            /// sample; only the close band uses them.
            /// </summary>
            public float Terrain, SampleAt;
            public bool NearGround;
        }

        private readonly List<One> flock = new List<One>();
        private Vector3 centre;
        private float span;
        private Material mist;

        /// <summary>Raise the sky above <paramref name="centre"/>. Called once, from the build.</summary>
        public static void Raise(GameObject room, Vector3 centre, float radius) {
            // Nothing is built without graphics, a room or the prefab registry.
            if (Env.Headless || room == null || ZNetScene.instance == null) return;
            var s = room.AddComponent<MirrorSky>();
            s.centre = centre;
            // Scales with the room, but not ALL the way: at the widest the flock is left behind rather
            // than stretched 1.4x beyond its tuning - it was pushed past the veil's own fog there.
            s.span = Mathf.Lerp(1f, radius / MirrorRoom.BaseRadius, 0.65f);
            // If Build throws, the message is logged and the root stays inactive, so no half-built
            // flock is drawn.
            try { s.Build(); }
            catch (Exception e) { Plugin.Log?.LogWarning("[Mirror] sky: " + e.Message); }
        }

        private void Build() {
            // Borrowed and discarded exactly as the illusion is: a throwaway hierarchy stands in for
            // the one open in front of the player, the properties are copied out of it, and its name
            // never enters this file. The copies are repainted into the veil's own colours.
            var shelf = new GameObject("PoV_MirrorSkyShelf");
            // Clones are made under this inactive shelf, so their scripts do not wake before they
            // are stripped. The shelf is destroyed once every figure has moved to the root.
            shelf.SetActive(false);
            shelf.transform.SetParent(transform, false);

            var root = new GameObject("PoV_MirrorSky");
            // Parked dormant: inactive roots are asleep, and a broken sky is removed outright rather than shown.
            root.SetActive(false);
            root.transform.SetParent(transform, false);

            // The recoloured material is a copy this component owns and destroys in OnDestroy.
            // When no shroud material exists, the figures keep their own materials.
            var vei = MirrorShroud.Look;
            if (vei != null) {
                mist = new Material(vei) { name = "PoV_MirrorSkyShroud" };
                mist.SetColor("_Color", new Color(0.66f, 0.74f, 0.86f, 1f));
                mist.SetFloat("_Veil", 0.5f);
                mist.SetFloat("_Rim", 1.4f);
            }

            // A fixed seed gives the same layout on every build while the order of draws stays the
            // same. A figure whose prefab is missing makes none of its draws, which shifts every
            // later figure's values.
            var rng = new System.Random(977);
            float Range(float a, float b) => Mathf.Lerp(a, b, (float)rng.NextDouble());

            for (int i = 0; i < Number; i++) {
                var prefab = ZNetScene.instance.GetPrefab(Kinds[i % Kinds.Length]);
                var anim = prefab != null ? prefab.GetComponentInChildren<Animator>(true) : null;
                if (anim == null) continue;

                var go = Object.Instantiate(anim.gameObject, shelf.transform);
                go.name = "PoV_MirrorSkyGhost";
                foreach (var mb in go.GetComponentsInChildren<MonoBehaviour>(true)) Object.DestroyImmediate(mb);
                foreach (var l in go.GetComponentsInChildren<LODGroup>(true)) Object.DestroyImmediate(l);
                foreach (var c in go.GetComponentsInChildren<Collider>(true)) Object.DestroyImmediate(c);
                foreach (var l in go.GetComponentsInChildren<Light>(true)) Object.DestroyImmediate(l);
                foreach (var a in go.GetComponentsInChildren<AudioSource>(true)) Object.DestroyImmediate(a);
                foreach (var r in go.GetComponentsInChildren<Rigidbody>(true)) Object.DestroyImmediate(r);
                foreach (var r in go.GetComponentsInChildren<Renderer>(true)) {
                    // See MirrorDuplicate: an inherited flame survives the scripting strip and
                    // would burn per-vertex among the poser.
                    if (r is ParticleSystemRenderer || r is TrailRenderer || r is LineRenderer) { r.gameObject.SetActive(false); continue; }
                    r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                    r.receiveShadows = false;
                }
                if (mist != null) MirrorShroud.Wrap(go, null, mist);

                var animGo = go.GetComponent<Animator>();
                if (animGo != null) {
                    animGo.applyRootMotion = false;
                    // A ghost out of view is not animated at all.
                    animGo.cullingMode = AnimatorCullingMode.CullCompletely;
                    animGo.speed = Range(0.6f, 1.1f);
                }

                // Close ghosts: dozens of metres off, head massing at the fog
                // line. These are what the eye lands on when it turns away.
                // Three distances, not two. The gap between the near ring and the twelve far ones
                // left the horizon to one lonely ghost - the far sky read BARE even at point-blank,
                // because there were never enough ghosts between the fog line and the tiny horizon
                // band to fill it. The middle ring is a third radius FIRST DRAWN over the direction
                // camera - the exile's street reflections, where every ghost back there went
                // near-total-invisible, so the far sky read EMPTY from the front.
                bool near = i < NearCount;
                bool middle = !near && i < NearCount + MiddleCount;
                // an is the figure's slot within its band and cn is that band's size; the far
                // band's 16 equals 64 − 26 − 22.
                int an = near ? i : middle ? i - NearCount : i - NearCount - MiddleCount;
                int cn = near ? NearCount : middle ? MiddleCount : 16;
                float ring = (near ? Range(9f, 15.5f)
                              : middle ? Range(11.5f, 17.5f)
                              : Range(5f, 18f)) * span;
                // Slots are spaced evenly around the full circle, with jitter of up to a third of
                // a slot. Each band is turned by its own offset (0, 0.6 or 1.4 radians) so the
                // bands do not line up. Close figure 13 of 26 sits near π, opposite figure 0.
                float angle = (an + Range(-0.32f, 0.32f)) / cn * Mathf.PI * 2f + (near ? 0f : middle ? 0.6f : 1.4f);

                // Travel speed is 1.8 to 3.1 m/s, reversed for about one figure in five.
                float direction = Range(1.8f, 3.1f) * (rng.Next(5) == 0 ? -1f : 1f);
                float scale = near ? Range(1.05f, 1.7f)
                            : middle ? Range(1.25f, 2.1f) : Range(1.5f, 2.45f);
                // Dividing travel speed by the ring radius gives an angular speed: 2.5 m/s on a
                // 12.5 m ring is 0.2 rad/s, about 31 s a lap. Terrain holds the centre height
                // until the first sample.
                var rec = new One {
                    Body = go.transform,
                    Ring = ring,
                    // Ten metres under the round horizon before, with the whole 65 m distance
                    // normalisation and its 2 m floor keeping them visible down there - the high
                    // ring now starts where the hills were.
                    Height = near ? Range(1.8f, 4.5f)
                           : middle ? Range(4.5f, 11f) : Range(11f, 26f),
                    Angle = angle,
                    Speed = direction / ring,
                    Bob = near ? Range(0.45f, 1.25f) : Range(0.7f, 2.2f),
                    Phase = Range(0f, 20f),
                    Lean = Range(12f, 34f),
                    // The close ring walks the ground now, and the high one floats where the
                    // flat world had to keep it above 30 m - the ground rises that far where
                    // several of them stand.
                    NearGround = near,
                    Terrain = centre.y
                };
                go.transform.SetParent(root.transform, false);
                // Scale multiplies the source's world scale, so figures are 1.05 to 2.45 times
                // normal size, larger in the outer bands.
                go.transform.localScale = anim.transform.lossyScale * scale;
                flock.Add(rec);
            }

            // One LateUpdate before the root is shown puts every figure in place. The root is
            // still inactive then, so close figures snap to their height instead of easing.
            LateUpdate();
            root.SetActive(true);
            Object.Destroy(shelf);
            Plugin.Log?.LogInfo($"[Mirror] the far side's mist: {flock.Count} ghosts");
        }

        private void OnDestroy() {
            if (mist != null) Destroy(mist);
        }

        private void LateUpdate() {
            float dt = Time.deltaTime;
            float tt = Time.time;
            foreach (var r in flock) {
                if (r.Body == null) continue;
                r.Angle += r.Speed * dt;
                // The radius breathes by ±1.35 m on a slow sine, offset for each figure by its
                // Phase.
                float radius = r.Ring + Mathf.Sin(tt * 0.21f + r.Phase) * 1.35f;
                var p = centre + new Vector3(Mathf.Cos(r.Angle) * radius, 0f, Mathf.Sin(r.Angle) * radius);
                // Terrain under the close ring, sampled a few times a second per ghost - a
                // step an animation cross-fount already tolerates, and not for every frame.
                if (r.NearGround && tt >= r.SampleAt) {
                    // Samples are spaced 0.25 s apart plus up to 0.16 s from Phase, which spreads
                    // the lookups across frames. SampleAt starts at 0, so the first pass always
                    // samples. If a lookup fails, the previous height stays.
                    r.SampleAt = tt + 0.25f + r.Phase * 0.008f;
                    if (Heightmap.GetHeight(p, out var y)) r.Terrain = y;
                }
                float bob = Mathf.Sin(tt * 0.37f + r.Phase * 1.7f) * r.Bob;
                // Close figures sit Height above the sampled ground and the rest Height above the
                // centre, each bobbing by up to Bob metres.
                float height = r.NearGround ? r.Terrain + r.Height + bob
                                            : centre.y + r.Height + bob;
                // An active close figure eases toward its target by dt × 5 each frame, which
                // smooths the jump when a new sample lands. It is never placed lower than 1.2 m
                // above the ground.
                p.y = r.NearGround && r.Body.gameObject.activeInHierarchy
                    ? Mathf.Max(r.Terrain + 1.2f, Mathf.Lerp(r.Body.position.y, height, Mathf.Clamp01(dt * 5f)))
                    : height;
                // The circle's tangent, flipped for reversed figures, gives the heading. The
                // figure then pitches by its Lean and rolls 14 degrees, with the roll's sign
                // following its direction.
                var heading = new Vector3(-Mathf.Sin(r.Angle), 0f, Mathf.Cos(r.Angle)) * Mathf.Sign(r.Speed);
                r.Body.SetPositionAndRotation(p,
                    Quaternion.LookRotation(heading) * Quaternion.Euler(r.Lean, 0f, -14f * Mathf.Sign(r.Speed)));
            }
        }
    }
}
