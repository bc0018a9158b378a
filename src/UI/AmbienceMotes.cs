/*
 * Animates background motes as a MaskableGraphic. Update advances a per-kind particle list in ps
 * and marks the vertices dirty every frame, and OnPopulateMesh then rebuilds the whole mesh from
 * that list and Time.unscaledTime. Positions are computed in closed form from each particle's
 * spawn time, start point and velocity, so Update only spawns and retires particles and never
 * steps them. Most kinds live in a circle of the given radius around the rect's local origin and
 * fade before its rim. Stars and FeatherSky instead wrap a fixed field across the rect, shifted by
 * the follow anchor, and Lanterns keep no particles and are drawn from the clock alone.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace PassiveTree.UI
{
    // twinkling background motes drawn as a canvas graphic, so they ride with the scaled
    // canvas and the map; mesh colour is plain vertex colour.
    public class AmbienceMotes : MaskableGraphic
    {
        /// <summary>
        /// Each kind selects both a spawn routine in Update and a drawing branch in OnPopulateMesh.
        /// Pollen and Runes share the generic spawn loop, and Lanterns has no spawn routine at all.
        /// </summary>
        public enum Kind { Stars, Pollen, Runes, Sparks, Bubbles, InnerRunes, Wisps, Lanterns,
                           Feathers, FeatherBurst, FeatherSky }
        /// <summary>
        /// Read every frame; a change is noticed by comparing against seenKind at the next Update.
        /// </summary>
        public Kind kind;
        /// <summary>
        /// Scale for nearly everything: spawn areas, speeds, sizes, rim fades and the rune and
        /// lantern ring radii are all multiples of it, in the rect's local units.
        /// </summary>
        public float radius = 1000f;
        /// <summary>
        /// lit is the main tint for most kinds; dim is blended in only by Stars and the rune ring,
        /// as their darkest colour.
        /// </summary>
        public Color lit = Color.white;
        public Color dim = Color.white;
        /// <summary>
        /// Sampled with each quad's 0..1 UVs; when left null, mainTexture supplies a white texture
        /// so quads show flat vertex colour.
        /// </summary>
        public Texture tex;

        // optional anchor whose position the wrapping layers (stars, feather sky) parallax against.
        public RectTransform follow;
        public float parallax;

        /// <summary>
        /// One particle. The field names stay the same across kinds but their meaning shifts: flash
        /// is a flash time, burst power, sway, pulse or spin rate, a bubble marker or a parallax
        /// factor, and life doubles as a twinkle or sway speed for the wrapping fields.
        /// </summary>
        private struct P
        {
            /// <summary>
            /// For circle kinds pos is the spawn point and vel a constant velocity in local units
            /// per second; for Stars and FeatherSky pos is a 0..1 fraction of the rect and vel,
            /// where set, a fraction per second.
            /// </summary>
            public Vector2 pos, vel;
            /// <summary>
            /// born is the Time.unscaledTime at spawn; with life it gives the age fraction u = age
            /// / life used by the fades, and particles past their life are removed.
            /// </summary>
            public float born, life, size, phase, flash;
            /// <summary>
            /// Glyph index, 0 to 27 as spawned, passed on to RuneQuad.Add; other kinds leave it
            /// zero.
            /// </summary>
            public int glyph;
        }

        /// <summary>
        /// Written by Update and read by OnPopulateMesh; the removal loops walk it backwards so
        /// RemoveAt never skips the element after a removed one.
        /// </summary>
        private readonly List<P> ps = new List<P>();
        /// <summary>
        /// Next scheduled spawn and burst times on the unscaled clock, reset to the current time
        /// when the kind changes.
        /// </summary>
        private float nextSpawn, nextBurst;
        /// <summary>
        /// Starts at the enum default, Stars, so a component set to any other kind counts as a
        /// change on its first frame, which clears an already empty list.
        /// </summary>
        private Kind seenKind;

        /// <summary>
        /// Caps on live feathers for the trickles; FeatherBurst showers may push the count past
        /// FeatherBurstMax, up to 62.
        /// </summary>
        private const int FeathersMax = 26;
        private const int FeatherBurstMax = 46;
        private const int FeatherSkyCount = 42;
        /// <summary>
        /// Spawns per second for the feather trickles; 2.2 gives one about every 0.45 s.
        /// </summary>
        private const float FeathersRate = 2.2f;
        private const float FeatherBurstRate = 3.2f;
        /// <summary>
        /// Peak alpha for Feathers and FeatherBurst; the same 0.95 is also the radius fraction at
        /// which Feathers finish fading out and at which burst showers start.
        /// </summary>
        private const float FeatherAlpha = 0.95f;
        private const float FeatherSkyAlpha = 0.7f;

        public override Texture mainTexture => tex != null ? tex : Texture2D.whiteTexture;

        /// <summary>
        /// Runs each frame to spawn and retire particles for the current kind and to flag the mesh
        /// for rebuilding, since every kind animates continuously.
        /// </summary>
        private void Update()
        {
            // The unscaled clock keeps motes moving while Time.timeScale is zero, and
            // OnPopulateMesh reads the same clock, so ages agree between the two.
            float t = Time.unscaledTime;
            // layers swap kinds while alive. rewrite every particle rather than carrying
            // over velocities and glyphs that mean different things per kind.
            if (kind != seenKind)
            {
                ps.Clear();
                seenKind = kind;
                // Setting both timers to now means nothing spawns this frame, because the loops
                // need nextSpawn < t. The first spawn and burst come one frame later, with no
                // backlog carried over from the old kind's schedule.
                nextSpawn = nextBurst = t;
            }

            // Each of these kinds runs its own spawner and returns early, so it never reaches the
            // shared Pollen and Runes loop below.
            if (kind == Kind.Sparks)
            {
                // gold sparks that arc up, then fall.
                SpawnSparks(t);
                SetVerticesDirty();
                return;
            }
            if (kind == Kind.Bubbles)
            {
                SpawnBubbles(t);
                SetVerticesDirty();
                return;
            }
            if (kind == Kind.InnerRunes)
            {
                SpawnInnerRunes(t);
                SetVerticesDirty();
                return;
            }
            if (kind == Kind.Wisps)
            {
                SpawnWisps(t);
                SetVerticesDirty();
                return;
            }
            if (kind == Kind.Lanterns)
            {
                // pure maths, drawn every frame
                SetVerticesDirty();
                return;
            }
            if (kind == Kind.Feathers)
            {
                SpawnFeathers(t);
                SetVerticesDirty();
                return;
            }
            if (kind == Kind.FeatherBurst)
            {
                SpawnFeatherBurst(t);
                SetVerticesDirty();
                return;
            }
            if (kind == Kind.FeatherSky)
            {
                // a fixed wrapping field of feathers, one in six drawn larger.
                if (ps.Count == 0)
                {
                    // Built once: the list empties only on a kind change and wrapping makes the
                    // field endless, so these particles are never retired. born stays zero and the
                    // draw uses absolute time rather than age.
                    for (int i = 0; i < FeatherSkyCount; i++)
                        ps.Add(new P {
                            pos = new Vector2(Random.value, Random.value),
                            vel = new Vector2(Random.Range(-0.012f, 0.012f), -Random.Range(0.006f, 0.018f)),
                            size = Random.Range(9f, 22f) * (i % 6 == 0 ? 1.6f : 1f),
                            phase = Random.value * 20f, life = Random.Range(0.4f, 1.1f),
                            flash = i % 2 == 0 ? 0.04f : 0.09f // flash = parallax here
                        });
                }
                SetVerticesDirty();
                return;
            }
            // Only Pollen and Runes reach here, since every other kind returned above. Runes spawn
            // 2 per second up to 40, Pollen 14 per second up to 120.
            if (kind != Kind.Stars)
            {
                bool falling = kind == Kind.Runes;
                while (nextSpawn < t && ps.Count < (falling ? 40 : 120))
                {
                    // Catch-up is clamped to one second: after a long stall nextSpawn restarts
                    // from t - 1, so with Pollen's spacing of about 0.071 s roughly fifteen motes
                    // appear at once, not one for every missed interval.
                    nextSpawn = Mathf.Max(nextSpawn, t - 1f) + 1f / (falling ? 2f : 14f);
                    Vector2 spot;
                    if (falling)
                    {
                        // start on the lower slice of the outer ring and drift outward and down.
                        float a = Random.Range(215f, 325f) * Mathf.Deg2Rad;
                        Vector2 n = new Vector2(Mathf.Cos(a), Mathf.Sin(a));
                        ps.Add(new P
                        {
                            pos = n * radius * Random.Range(0.9f, 1f),
                            vel = (n * Random.Range(0.05f, 0.11f) + Vector2.down * Random.Range(0.03f, 0.07f)) * radius,
                            born = t, life = Random.Range(6f, 11f),
                            size = radius * Random.Range(0.045f, 0.085f),
                            phase = Random.value * 10f, flash = Random.Range(-0.5f, 0.5f),
                            glyph = Random.Range(0, 28)
                        });
                    }
                    else
                    {
                        spot = Random.insideUnitCircle * radius * 0.85f;
                        // lower half only.
                        spot.y = -Mathf.Abs(spot.y) * 0.9f;
                        // Pollen rises at 0.06 to 0.14 radius per second with a slight sideways
                        // drift. About 7% get a flash time between 30% and 80% of their life; the
                        // rest get -1, which the draw skips.
                        ps.Add(new P
                        {
                            pos = spot,
                            vel = new Vector2(Random.Range(-0.04f, 0.04f), Random.Range(0.06f, 0.14f)) * radius,
                            born = t, life = Random.Range(5f, 10f),
                            size = radius * Random.Range(0.012f, 0.03f),
                            phase = Random.value * 10f,
                            flash = Random.value < 0.07f ? Random.Range(0.3f, 0.8f) : -1f
                        });
                    }
                }
                // Expired particles are removed after spawning. The draw's life fade already
                // reaches zero at u = 1, so a removed particle was invisible anyway.
                for (int i = ps.Count - 1; i >= 0; i--)
                    if (t - ps[i].born > ps[i].life) ps.RemoveAt(i);
            }
            else if (ps.Count == 0)
            {
                // Stars are created once, 160 of them, with every fifth scaled by 1.8. born and
                // vel stay zero because stars never move or expire, and life is reused as a
                // twinkle speed.
                for (int i = 0; i < 160; i++)
                    ps.Add(new P {
                        pos = new Vector2(Random.value, Random.value),
                        size = Random.Range(2f, 7f) * (i % 5 == 0 ? 1.8f : 1f),
                        phase = Random.value * 20f, life = Random.Range(0.35f, 1.4f),
                        flash = i % 2 == 0 ? 0.04f : 0.09f // flash = parallax factor here
                    });
            }
            SetVerticesDirty();
        }

        /// <summary>
        /// Runs the Sparks schedule: a trickle of 9 per second along a line at -0.78 radius, capped
        /// at 90, and every 2.2 to 4.5 seconds a burst of 18 to 29 faster sparks that may take the
        /// count up to 130.
        /// </summary>
        private void SpawnSparks(float t)
        {
            // steady trickle from below the centre, plus an occasional burst.
            while (nextSpawn < t && ps.Count < 90)
            {
                nextSpawn = Mathf.Max(nextSpawn, t - 1f) + 1f / 9f;
                Spark(t, new Vector2(Random.Range(-0.45f, 0.45f), -0.78f) * radius, 1f);
            }

            // occasional shower from a spot below the centre
            if (nextBurst < t)
            {
                nextBurst = t + Random.Range(2.2f, 4.5f);
                // The burst source sits 0.48 to 0.62 radius below the centre, within 0.25 radius
                // sideways, so above the trickle line.
                Vector2 src = new Vector2(Random.Range(-0.25f, 0.25f), Random.Range(-0.62f, -0.48f)) * radius;
                int n = Random.Range(18, 30);
                for (int i = 0; i < n && ps.Count < 130; i++)
                    Spark(t, src, 1.45f);
            }

            for (int i = ps.Count - 1; i >= 0; i--)
                if (t - ps[i].born > ps[i].life) ps.RemoveAt(i);
        }

        /// <summary>
        /// Adds one spark at the given point, thrown upward, and stores power in flash. The draw
        /// applies gravity of 0.9 radius per second squared: with radius 1000, a spark launched
        /// straight up at 800 peaks after about 0.89 s, some 355 units higher.
        /// </summary>
        private void Spark(float t, Vector2 at, float power)
        {
            // upward fan, a little sideways on some
            float a = Random.Range(55f, 125f) * Mathf.Deg2Rad;
            ps.Add(new P
            {
                pos = at,
                vel = new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * radius * Random.Range(0.45f, 1.05f) * power,
                born = t, life = Random.Range(0.8f, 1.9f),
                size = radius * Random.Range(0.008f, 0.016f),
                phase = Random.value * 10f,
                flash = power // records the burst power
            });
        }

        /// <summary>
        /// Runs the Bubbles schedule: four per second rising through the lower disc, up to 50.
        /// Every 3 to 6 seconds it adds one swelling bubble marked by flash -9 and 14 to 23 small
        /// ones marked by flash -1; this burst has no cap of its own.
        /// </summary>
        private void SpawnBubbles(float t)
        {
            // rising bubbles in the lower half, with an occasional burst of small ones from near the bottom.
            while (nextSpawn < t && ps.Count < 50)
            {
                nextSpawn = Mathf.Max(nextSpawn, t - 1f) + 0.25f;
                Vector2 spot = Random.insideUnitCircle * radius * 0.8f;
                spot.y = -Mathf.Abs(spot.y) * 0.95f;
                ps.Add(new P
                {
                    pos = spot,
                    vel = new Vector2(Random.Range(-0.02f, 0.02f), Random.Range(0.045f, 0.1f)) * radius,
                    born = t,
                    life = Random.Range(6f, 11f),
                    size = radius * Random.Range(0.016f, 0.045f),
                    phase = Random.value * 10f,
                    // flash = sway speed
                    flash = Random.Range(0.4f, 1.1f)
                });
            }
            if (nextBurst < t)
            {
                nextBurst = t + Random.Range(3f, 6f);
                Vector2 col = new Vector2(Random.Range(-0.35f, 0.35f), Random.Range(-0.7f, -0.55f)) * radius;
                // one larger bubble that swells and fades
                ps.Add(new P { pos = col, born = t, life = 0.45f, size = radius * 0.16f, flash = -9f });
                int n = Random.Range(14, 24);
                for (int i = 0; i < n; i++)
                {
                    // 35 to 145 degrees is an upward fan; gravity in the draw then brings these
                    // back down.
                    float a = Random.Range(35f, 145f) * Mathf.Deg2Rad;
                    ps.Add(new P
                    {
                        pos = col,
                        vel = new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * radius * Random.Range(0.35f, 0.85f),
                        born = t,
                        life = Random.Range(1.1f, 1.8f),
                        size = radius * Random.Range(0.012f, 0.026f),
                        phase = Random.value * 10f,
                        flash = -1f // small burst bubbles
                    });
                }
            }
            for (int i = ps.Count - 1; i >= 0; i--)
                if (t - ps[i].born > ps[i].life) ps.RemoveAt(i);
        }

        /// <summary>
        /// Runs the InnerRunes schedule: about 2.6 per second up to 22, each with a glyph from 0 to
        /// 27 and a rotation rate in flash.
        /// </summary>
        private void SpawnInnerRunes(float t)
        {
            // rising runes in the lower half of the circle.
            while (nextSpawn < t && ps.Count < 22)
            {
                nextSpawn = Mathf.Max(nextSpawn, t - 1f) + 1f / 2.6f;
                Vector2 spot = Random.insideUnitCircle * radius * 0.75f;
                spot.y = -Mathf.Abs(spot.y) * 0.9f;
                ps.Add(new P
                {
                    pos = spot,
                    vel = new Vector2(Random.Range(-0.02f, 0.02f), Random.Range(0.05f, 0.11f)) * radius,
                    born = t, life = Random.Range(5f, 9f),
                    size = radius * Random.Range(0.035f, 0.07f),
                    phase = Random.value * 10f,
                    flash = Random.Range(-0.6f, 0.6f),
                    glyph = Random.Range(0, 28)
                });
            }
            for (int i = ps.Count - 1; i >= 0; i--)
                if (t - ps[i].born > ps[i].life) ps.RemoveAt(i);
        }

        // wisps: soft motes that drift in dumb wandering and pulse on their own, so the field
        // reads as life rather than a hum.
        private void SpawnWisps(float t)
        {
            // Spawns 2.2 per second up to 18. With 5 to 10 second lives, about 16 are alive on
            // average, just under the cap.
            while (nextSpawn < t && ps.Count < 18)
            {
                nextSpawn = Mathf.Max(nextSpawn, t - 1f) + 1f / 2.2f;
                Vector2 spot = Random.insideUnitCircle * radius * 0.75f;
                spot.y = -Mathf.Abs(spot.y) * 0.85f;
                ps.Add(new P
                {
                    pos = spot,
                    vel = new Vector2(Random.Range(-0.03f, 0.03f), Random.Range(0.04f, 0.09f)) * radius,
                    born = t, life = Random.Range(5f, 10f),
                    size = radius * Random.Range(0.025f, 0.055f),
                    phase = Random.value * 10f,
                    flash = Random.Range(0.5f, 1.2f) // pulse speed
                });
            }
            for (int i = ps.Count - 1; i >= 0; i--)
                if (t - ps[i].born > ps[i].life) ps.RemoveAt(i);
        }

        // feathers: they sink slowly and sway, tinted from cream to pink.
        private void SpawnFeathers(float t)
        {
            // spawned in the upper part of the circle
            while (nextSpawn < t && ps.Count < FeathersMax)
            {
                nextSpawn = Mathf.Max(nextSpawn, t - 1f) + 1f / FeathersRate;
                // Spots come from a rectangle 0.7 radius to each side and 0.2 to 0.85 radius above
                // the centre, not from the disc. Its corners lie beyond 0.95 radius, where the
                // draw's rim fade is already zero.
                Vector2 spot = new Vector2(Random.Range(-0.7f, 0.7f), Random.Range(0.2f, 0.85f)) * radius;
                ps.Add(new P
                {
                    pos = spot,
                    vel = new Vector2(Random.Range(-0.02f, 0.02f), -Random.Range(0.05f, 0.1f)) * radius,
                    born = t, life = Random.Range(7f, 12f),
                    size = radius * Random.Range(0.035f, 0.065f),
                    phase = Random.value * 10f,
                    flash = Random.Range(0.9f, 1.6f) // sway speed
                });
            }
            for (int i = ps.Count - 1; i >= 0; i--)
                if (t - ps[i].born > ps[i].life) ps.RemoveAt(i);
        }

        // bursts: heavier feathers, each thrown along a direction, decelerating to a drift.
        private void SpawnFeatherBurst(float t)
        {
            // A trickle of 3.2 per second up to 46, each starting at 0.88 to 0.98 radius in a
            // random direction and thrown outward along it.
            while (nextSpawn < t && ps.Count < FeatherBurstMax)
            {
                nextSpawn = Mathf.Max(nextSpawn, t - 1f) + 1f / FeatherBurstRate;
                float a = Random.value * Mathf.PI * 2f;
                Vector2 dir = new Vector2(Mathf.Cos(a), Mathf.Sin(a));
                FeatherOut(t, dir * radius * Random.Range(0.88f, 0.98f), dir, 1f);
            }
            if (nextBurst < t)
            {
                nextBurst = t + Random.Range(3.5f, 6.5f);
                float a = Random.Range(200f, 340f) * Mathf.Deg2Rad; // a burst from the lower rim
                Vector2 at = new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * radius * FeatherAlpha;
                // Adds 8 to 13 feathers, each aimed within 1.1 radians of the outward direction at
                // that point, at 1.6 times trickle speed. The burst stops early once 62 are alive.
                int n = Random.Range(8, 14);
                for (int i = 0; i < n && ps.Count < 62; i++)
                {
                    float s = a + Random.Range(-1.1f, 1.1f);
                    FeatherOut(t, at, new Vector2(Mathf.Cos(s), Mathf.Sin(s)), 1.6f);
                }
            }
            for (int i = ps.Count - 1; i >= 0; i--)
                if (t - ps[i].born > ps[i].life) ps.RemoveAt(i);
        }

        /// <summary>
        /// Adds one burst feather. The tangent is perpendicular to dir with up to 0.35 of its
        /// length, so speed varies by at most about 6%. flash holds a spin rate that the draw uses
        /// once the feather slows.
        /// </summary>
        private void FeatherOut(float t, Vector2 at, Vector2 dir, float power)
        {
            // spin the throw direction so they fan rather than clump on one axis
            Vector2 tangent = new Vector2(-dir.y, dir.x) * Random.Range(-0.35f, 0.35f);
            ps.Add(new P
            {
                pos = at,
                vel = (dir + tangent) * radius * Random.Range(0.22f, 0.45f) * power,
                born = t, life = Random.Range(4.5f, 8f),
                size = radius * Random.Range(0.03f, 0.055f),
                phase = Random.value * 10f,
                // flash: spin rate
                flash = Random.Range(-2.5f, 2.5f)
            });
        }

        /// <summary>
        /// Picks a feather's tint. phase fixes whether it is one of the pinkish ones (Repeat(phase
        /// * 7.31, 1) below 0.35, so about a third), and sheen slides between the two colours of
        /// that pair frame by frame. The alpha is then replaced outright.
        /// </summary>
        private static Color FeatherColor(float sheen, float alpha, float phase)
        {
            // almost all cream to white, with the odd white-pink to make sure pink is a thing
            Color tint = (Mathf.Repeat(phase * 7.31f, 1f) < 0.35f)
                ? Color.Lerp(new Color(0.9f, 0.9f, 1f), new Color(0.94f, 0.72f, 1f), sheen)
                : Color.Lerp(new Color(0.85f, 0.87f, 0.9f), Color.white, sheen);
            tint.a = alpha;
            return tint;
        }

        /// <summary>
        /// Rebuilds the whole mesh whenever the vertices are dirty, which Update makes happen every
        /// frame. Each branch draws one kind from ps and the clock.
        /// </summary>
        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            // Same unscaled clock as Update, so t - born is the particle's age.
            float t = Time.unscaledTime;

            if (kind == Kind.Feathers)
            {
                for (int i = 0; i < ps.Count; i++)
                {
                    P p = ps[i];
                    float age = t - p.born;
                    float u = age / p.life;
                    // flash is the sway rate. The sway shifts x by up to 0.07 radius, lifts the
                    // feather slightly at both extremes and tilts it.
                    float sway = Mathf.Sin(t * p.flash + p.phase);
                    Vector2 c = p.pos + p.vel * age
                        + new Vector2(sway * radius * 0.07f, Mathf.Abs(sway) * radius * 0.012f);
                    // Fades in over the first 1.2 s and out over the last 35% of life. It also
                    // drops to zero across a 0.15 radius band ending at 0.95 radius, so feathers
                    // sinking toward the rim vanish before crossing it.
                    float fade = Mathf.Clamp01(age / 1.2f) * Mathf.Clamp01((1f - u) / 0.35f)
                        * Mathf.Clamp01((radius * FeatherAlpha - c.magnitude) / (radius * 0.15f));
                    if (fade <= 0f) continue;
                    float bank = 0.5f + 0.5f * Mathf.Sin(t * 1.3f + p.phase * 2f);
                    // The quad is a quarter as wide as it is tall; its rotation is the sway times
                    // 0.75 about a fixed tilt of about 0.25 radians.
                    QuadRect(vh, c, p.size * 0.25f, p.size, sway * 0.75f + 0.25132743f,
                             FeatherColor(bank, FeatherAlpha * fade, p.phase));
                }
                return;
            }
            if (kind == Kind.FeatherBurst)
            {
                for (int i = 0; i < ps.Count; i++)
                {
                    P p = ps[i];
                    float age = t - p.born;
                    float u = age / p.life;
                    // deceleration, then a slow downward drift
                    float travel = (1f - Mathf.Exp(-0.9f * age)) / 0.9f;
                    Vector2 c = p.pos + p.vel * travel + Vector2.down * radius * 0.035f * age
                        + new Vector2(Mathf.Sin(t * 1.4f + p.phase) * radius * 0.03f * Mathf.Clamp01(age), 0f);
                    // Unlike the other kinds, this fade is zero inside 0.82 radius and full from
                    // 0.94 radius outward, so burst feathers show only around and beyond the rim.
                    // It also fades in over 0.4 s and out over the last 40% of life.
                    float fade = Mathf.Clamp01(age / 0.4f) * Mathf.Clamp01((1f - u) / 0.4f)
                        * Mathf.Clamp01((c.magnitude - radius * 0.82f) / (radius * 0.12f));
                    if (fade <= 0f) continue;
                    // point along the flight while fast, tumble once slowed
                    Vector2 heading = p.vel * Mathf.Exp(-0.9f * age);
                    // heading is the current, decayed velocity. With radius 1000 and a launch
                    // speed of 300, it drops under the 50 threshold after ln 6 / 0.9, about 2 s,
                    // and the feather switches from pointing along its path to tumbling at its
                    // flash rate. Subtracting a quarter turn aligns the quad's long local y axis
                    // with the heading.
                    float ang = heading.magnitude > radius * 0.05f
                        ? Mathf.Atan2(heading.y, heading.x) - Mathf.PI * 0.5f + p.flash * 0.1f
                        : p.flash * age * 0.3f + Mathf.Sin(t * 1.4f + p.phase) * 0.5f;
                    float bank = 0.5f + 0.5f * Mathf.Sin(t * 1.7f + p.phase * 2f);
                    QuadRect(vh, c, p.size * 0.25f, p.size, ang,
                             FeatherColor(bank, FeatherAlpha * fade, p.phase));
                }
                return;
            }
            if (kind == Kind.FeatherSky)
            {
                // Wraps within the rect itself rather than a circle, so the field fills whatever
                // area the graphic covers.
                Rect ar = rectTransform.rect;
                Vector2 parent = follow != null ? follow.anchoredPosition : Vector2.zero;
                for (int i = 0; i < ps.Count; i++)
                {
                    P p = ps[i];
                    float sway = Mathf.Sin(t * p.life + p.phase); // life repurposed as sway speed
                    // Uses absolute time, not age: pos plus vel times t in rect fractions is
                    // scaled to the width, then sway and a parallax shift (follow position times
                    // flash, 0.04 or 0.09) are added. Repeat wraps the result into 0..width, and
                    // xMin moves it to the rect's left edge.
                    float x = Mathf.Repeat((p.pos.x + p.vel.x * t) * ar.width + sway * p.size * 1.5f
                        + parent.x * p.flash, ar.width) + ar.xMin;
                    float y = Mathf.Repeat((p.pos.y + p.vel.y * t) * ar.height + parent.y * p.flash,
                        ar.height) + ar.yMin;
                    float bank = 0.5f + 0.5f * Mathf.Sin(t * 0.9f + p.phase * 3f);
                    // Alpha also takes the Graphic's color alpha, so fading the graphic's colour
                    // fades this layer.
                    QuadRect(vh, new Vector2(x, y), p.size * 0.25f, p.size, sway * 0.7f + p.phase,
                             FeatherColor(bank, FeatherSkyAlpha * color.a * (0.75f + 0.25f * bank), p.phase));
                }
                return;
            }

            if (kind == Kind.Sparks)
            {
                for (int i = 0; i < ps.Count; i++)
                {
                    P p = ps[i];
                    float age = t - p.born;
                    float u = age / p.life;
                    // simple ballistic arc under gravity
                    Vector2 v = p.vel + Vector2.down * radius * 0.9f * age; // current velocity
                    // Closed-form projectile position under gravity of 0.9 radius per second
                    // squared, matching the velocity above.
                    Vector2 c = p.pos + p.vel * age + Vector2.down * radius * 0.9f * 0.5f * age * age;
                    // Full strength for the first half of life, then linear to zero; also zero
                    // beyond 0.97 radius, with a 0.1 radius ramp before it.
                    float fade = Mathf.Clamp01((1f - u) / 0.5f) * Mathf.Clamp01((radius * 0.97f - c.magnitude) / (radius * 0.1f));
                    if (fade <= 0f) continue;

                    // white flash as they leave, amber while they arc, through orange to red as they fall
                    Color col = u < 0.3f
                        ? Color.Lerp(new Color(1f, 0.97f, 0.8f), lit, u / 0.3f)
                        : Color.Lerp(lit, new Color(0.7f, 0.18f, 0.05f), (u - 0.3f) / 0.7f);
                    col.a = 0.8f * fade * (0.75f + 0.25f * Mathf.Sin(t * 30f + p.phase)); // fast flicker

                    float spd = v.magnitude;
                    // A spark hanging at its apex has near-zero speed, so it falls back to
                    // pointing up instead of dividing by that speed.
                    Vector2 dir = spd > 0.01f ? v / spd : Vector2.up;
                    // long along travel, thin across. fast ones streak.
                    float len = p.size * (1.5f + Mathf.Min(6f, spd / radius * 6f));
                    QuadDir(vh, c, dir, len, p.size, col);
                }
                return;
            }

            if (kind == Kind.Bubbles)
            {
                Color bhue = Color.Lerp(lit, new Color(1f, 0.62f, 0.12f), 0.25f); // bubbles run gold, a touch toward orange
                for (int i = 0; i < ps.Count; i++)
                {
                    P p = ps[i];
                    float age = t - p.born;
                    float u = age / p.life;

                    // Tested before the general negative case, since -9 would also match flash <
                    // 0.
                    if (p.flash == -9f)
                    {
                        // the larger bubble that swells and fades
                        Color c0 = Color.Lerp(bhue, Color.white, 0.3f);
                        c0.a = 0.5f * (1f - u) * (1f - u);
                        // Grows from 0.6 to 1.4 times its size over its 0.45 s life while alpha
                        // falls as (1 - u) squared.
                        Quad(vh, p.pos, p.size * (0.6f + 0.8f * u), c0, 0f);
                        continue;
                    }
                    if (p.flash < 0f)
                    {
                        // small burst bubbles, thrown up then falling
                        Vector2 v = p.vel + Vector2.down * radius * 1.15f * age;
                        Vector2 fall = p.pos + p.vel * age + Vector2.down * radius * 1.15f * 0.5f * age * age;
                        float f = Mathf.Clamp01((1f - u) / 0.35f) * Mathf.Clamp01((radius * 0.97f - fall.magnitude) / (radius * 0.08f));
                        if (f <= 0f) continue;
                        // white bubble on the way out, settling to the gold as it falls
                        Color co = Color.Lerp(Color.Lerp(bhue, Color.white, 0.35f), bhue,
                            Mathf.Clamp01(u * 2f));
                        co.a = 0.85f * f;
                        float spd = v.magnitude;
                        Vector2 dir = spd > 0.01f ? v / spd : Vector2.down;
                        QuadDir(vh, fall, dir, p.size * (1.4f + Mathf.Min(2.2f, spd / radius * 2.5f)), p.size, co);
                        continue;
                    }
                    // For rising bubbles flash is the sway speed, moving them up to 0.03 radius
                    // side to side.
                    Vector2 c = p.pos + p.vel * age + new Vector2(Mathf.Sin(t * p.flash + p.phase) * radius * 0.03f, 0f);
                    float fade = Mathf.Clamp01(age / 1.2f) * Mathf.Clamp01((1f - u) / 0.4f)
                        * Mathf.Clamp01((radius * 0.95f - c.magnitude) / (radius * 0.15f)); // fade as they reach the rim
                    if (fade <= 0f) continue;

                    float wobble = 0.75f + 0.25f * Mathf.Sin(t * 1.7f + p.phase * 3f); // so some read brighter, some dimmer
                    // gold shading toward pale with the wobble
                    Color col = Color.Lerp(bhue, new Color(1f, 0.93f, 0.7f), 0.3f * wobble);
                    col.a = 0.5f * fade * wobble;
                    Quad(vh, c, p.size * (0.85f + 0.15f * wobble), col, 0f);
                }
                return;
            }

            if (kind == Kind.Stars)
            {
                Rect ar = rectTransform.rect;
                Vector2 parent = follow != null ? follow.anchoredPosition : Vector2.zero;
                for (int i = 0; i < ps.Count; i++)
                {
                    P p = ps[i];
                    // wrap across the rect, each half of the field parallaxing at its own rate
                    // against the follow anchor.
                    float x = Mathf.Repeat(p.pos.x * ar.width + parent.x * p.flash, ar.width) + ar.xMin;
                    float y = Mathf.Repeat(p.pos.y * ar.height + parent.y * p.flash, ar.height) + ar.yMin;

                    // life, between 0.35 and 1.4 for stars, acts as twinkle speed: the wave
                    // repeats every 2π / (2.4 life), about 1.9 to 7.5 seconds.
                    float tw = 0.5f + 0.5f * Mathf.Sin(t * p.life * 2.4f + p.phase);
                    tw = tw * tw * tw; // mostly dark with sharp spikes, reads as crisp points
                    // Runs from dim at rest to a half-white lit at the peak; alpha also follows
                    // the Graphic's color alpha.
                    Color col = Color.Lerp(dim, Color.Lerp(lit, Color.white, 0.5f), tw);
                    col.a = 0.4f * color.a * (0.25f + 0.75f * tw);

                    // Quad takes a half-size, which grows from 0.7 to 1.2 times size with the
                    // twinkle.
                    Quad(vh, new Vector2(x, y), p.size * (0.7f + 0.5f * tw), col, 0f);
                }
            }
            else if (kind == Kind.Wisps)
            {
                Color wp = Color.Lerp(lit, Color.white, 0.45f);
                for (int i = 0; i < ps.Count; i++)
                {
                    P p = ps[i];
                    float age = t - p.born;
                    float u = age / p.life;
                    // slight differential side to side, each its own speed, so they wander past one another
                    Vector2 c = p.pos + p.vel * age + new Vector2(
                        Mathf.Sin(t * p.flash + p.phase) * radius * 0.05f,
                        Mathf.Sin(t * p.flash * 2f + p.phase) * radius * 0.015f);
                    // Fades in over 1.5 s and out over the last 45% of life, and across a wide
                    // 0.18 radius band before 0.93 radius.
                    float fade = Mathf.Clamp01(age / 1.5f) * Mathf.Clamp01((1f - u) / 0.45f)
                        * Mathf.Clamp01((radius * 0.93f - c.magnitude) / (radius * 0.18f));
                    if (fade <= 0f) continue;

                    // The product of two sines at different rates makes pulse wander between 0.4
                    // and 1 with an irregular beat for each wisp.
                    float pulse = 0.7f + 0.3f * Mathf.Sin(t * 7f + p.phase * 5f) * Mathf.Sin(t * 3.1f + p.phase);
                    Color col = Color.Lerp(lit, wp, 0.4f * pulse);
                    col.a = 0.55f * fade * pulse;
                    // a streak along the drift, with a brighter core behind it
                    Vector2 dir = new Vector2(Mathf.Sin(t * p.flash + p.phase) * 0.35f, 1f).normalized;
                    QuadDir(vh, c, dir, p.size * (1.9f + 0.4f * pulse), p.size, col);
                    Color core = Color.Lerp(wp, Color.white, 0.5f);
                    core.a = col.a * 0.8f;
                    // The core sits 0.35 size back along dir, toward the streak's longer tail, and
                    // is drawn after the streak so it lies on top.
                    Quad(vh, c - dir * p.size * 0.35f, p.size * 0.55f, core, 0f);
                }
                return;
            }
            else if (kind == Kind.Lanterns)
            {
                // three lights circling just outside the ring, each bobbing in and out
                // with a fading trail behind it.
                const int count = 3;
                // The ring sits at 1.14 radius, outside the circle that the particle kinds fade
                // before reaching.
                float ringR = radius * 1.14f;
                Color wp = Color.Lerp(lit, Color.white, 0.5f);
                for (int w = 0; w < count; w++)
                {
                    // Lanterns advance 0.09 radians per second, about 70 seconds per circuit, a
                    // third of a turn apart.
                    float baseA = t * 0.09f + w * Mathf.PI * 2f / count;
                    // bend is the in-and-out bob, up to 0.02 radius, with its own phase for each
                    // lantern.
                    float bend = Mathf.Sin(t * 1.3f + w * 2.1f) * radius * 0.02f;
                    // trail: the same head drawn on behind, one segment back per echo
                    for (int seg = 9; seg >= 0; seg--)
                    {
                        // Segments go from oldest to newest, so each later one draws over the
                        // earlier ones; seg 9 trails 0.252 radians behind the head.
                        float a = baseA - seg * 0.028f;
                        // The bob shrinks toward the tail, so older segments sit closer to the
                        // plain ring radius.
                        Vector2 c = new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * (ringR + bend * (1f - seg / 10f));
                        float back = 1f - seg / 10f;
                        Color col = Color.Lerp(lit, wp, seg == 0 ? 0.7f : 0.1f);
                        // back squared makes the tail fade fast: seg 5 gets 0.25 of full alpha
                        // before the 0.55 factor, seg 9 only 0.01.
                        col.a = 0.7f * back * back * (seg == 0 ? 1f : 0.55f);
                        // seg 0 is a large glow of 0.075 radius at the head's position; trail
                        // segments shrink from 0.04 radius toward about half that.
                        Quad(vh, c, radius * (seg == 0 ? 0.075f : 0.04f * (0.5f + 0.5f * back)), col, 0f);
                    }
                    float twinkle = 0.75f + 0.25f * Mathf.Sin(t * 2.4f + w);
                    Color head = Color.Lerp(wp, Color.white, 0.6f);
                    head.a = 0.7f * twinkle;
                    // A small bright point drawn last, on top of the seg 0 glow and at the same
                    // centre.
                    Quad(vh, new Vector2(Mathf.Cos(baseA), Mathf.Sin(baseA)) * (ringR + bend),
                         radius * 0.03f, head, 0f);
                }
                return;
            }
            else if (kind == Kind.InnerRunes)
            {
                for (int i = 0; i < ps.Count; i++)
                {
                    P p = ps[i];
                    float age = t - p.born;
                    float u = age / p.life;
                    // A small sideways drift of 0.02 radius at a common rate, offset for each rune
                    // by phase.
                    Vector2 c = p.pos + p.vel * age + new Vector2(Mathf.Sin(t * 0.8f + p.phase) * radius * 0.02f, 0f);
                    float fade = Mathf.Clamp01(age / 1.4f) * Mathf.Clamp01((1f - u) / 0.4f)
                        * Mathf.Clamp01((radius * 0.93f - c.magnitude) / (radius * 0.15f));
                    if (fade <= 0f) continue;

                    // The twinkle runs from 0.1 to 1 and sets brightness, alpha and a slight
                    // change in size.
                    float tw = 0.55f + 0.45f * Mathf.Sin(t * 2.1f + p.phase * 1.7f);
                    // brighter toward white as they twinkle
                    Color col = Color.Lerp(lit, Color.white, 0.25f + 0.45f * tw);
                    col.a = 0.6f * fade * (0.6f + 0.4f * tw);
                    // slow spin by flash
                    RuneQuad.Add(vh, c, p.size * (0.9f + 0.12f * tw),
                                 p.flash * age * 0.15f, p.glyph, col, float.MaxValue, float.MinValue);
                }
                return;
            }
            else if (kind == Kind.Runes)
            {
                // a ring of runes turning slowly.
                const int count = 24;
                // The ring sits at 1.12 radius, just outside the band where falling runes start.
                float r = radius * 1.12f;
                float ring = t * 0.05f; // ~2 min/revolution
                for (int i = 0; i < count; i++)
                {
                    float a = ring + i * Mathf.PI * 2f / count;
                    Vector2 c = new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * r;
                    // a lit sweep circling the ring, so the set reads as a living ring not a fixed necklace
                    float lit01 = Mathf.Pow(0.5f + 0.5f * Mathf.Cos(a - t * 0.9f), 6f);
                    Color col = Color.Lerp(dim, Color.Lerp(lit, Color.white, 0.6f), 0.25f + 0.75f * lit01);
                    col.a = 0.5f * (0.3f + 0.7f * lit01);
                    RuneQuad.Add(vh, c, radius * 0.07f * (1f + 0.15f * lit01), a - Mathf.PI * 0.5f, i * 7 % 28,
                                 col, float.MaxValue, float.MinValue);
                }

                // The falling runes from the generic spawn loop are drawn after the ring, over it.
                for (int i = 0; i < ps.Count; i++)
                {
                    P p = ps[i];
                    float age = t - p.born;
                    float u = age / p.life;
                    Vector2 c = p.pos + p.vel * age + new Vector2(Mathf.Sin(t * 0.9f + p.phase) * radius * 0.012f, 0f);
                    // No rim fade here: falling runes start near the rim and move outward, so they
                    // fade only by age.
                    float fade = Mathf.Clamp01(age / 1.2f) * Mathf.Clamp01((1f - u) / 0.4f);
                    float tw = 0.55f + 0.45f * Mathf.Sin(t * 2.3f + p.phase * 1.7f);
                    // pale twinkle
                    Color col = Color.Lerp(lit, Color.Lerp(lit, Color.white, 0.8f), tw * 0.6f);
                    col.a = 0.5f * fade * (0.55f + 0.45f * tw);
                    // flash, spawned between -0.5 and 0.5, turns each rune slowly in either
                    // direction.
                    RuneQuad.Add(vh, c, p.size * (0.9f + 0.15f * tw), p.flash * age * 0.12f, p.glyph, col,
                                 float.MaxValue, float.MinValue);
                }
                return;
            }
            else
            {
                // Only Pollen reaches this branch.
                for (int i = 0; i < ps.Count; i++)
                {
                    P p = ps[i];
                    float age = t - p.born;
                    float u = age / p.life;
                    Vector2 c = p.pos + p.vel * age;
                    // slow rotation of the drift about the centre
                    float ss = age * 0.02f * (p.phase > 5f ? 1f : -1f);
                    float cs = Mathf.Cos(ss), sn = Mathf.Sin(ss);
                    c = new Vector2(c.x * cs - c.y * sn, c.x * sn + c.y * cs)
                        + new Vector2(Mathf.Sin(t * 0.7f + p.phase) * radius * 0.02f, 0f); // whole field drifts
                    // fade out approaching the rim so they leave as they get there
                    float fade = Mathf.Clamp01(age / 0.8f) * Mathf.Clamp01((1f - u) / 0.35f)
                        * Mathf.Clamp01((radius * 0.97f - c.magnitude) / (radius * 0.15f));
                    if (fade <= 0f) continue;

                    float tw = 0.65f + 0.35f * Mathf.Sin(t * 5f + p.phase * 3f);
                    float sz = p.size;
                    Color col = Color.Lerp(lit, Color.white, 0.35f * tw); // pale tick, reusing the glow colour
                    if (p.flash > 0f)
                    {
                        // a single bright flash at that point of the lifetime
                        float f = Mathf.Exp(-Mathf.Pow((u - p.flash) * 12f, 2f));
                        sz *= 1f + 2.5f * f;
                        col = Color.Lerp(col, Color.white, f);
                        tw += f;
                    }
                    col.a = 0.55f * fade * tw;
                    // tumble with them
                    Quad(vh, c, sz, col, p.phase + age * 0.4f);
                }
            }
        }

        // rect of half-extents, rotated; same two-triangle quad as Quad, oriented
        private static void QuadRect(VertexHelper vh, Vector2 c, float halfW, float halfH, float rot, Color col)
        {
            // Appends a rotated rectangle with halfW along the rotated x axis and halfH along the
            // rotated y axis. Indices start at currentVertCount, so quads already in vh keep
            // theirs.
            int i = vh.currentVertCount;
            float cs = Mathf.Cos(rot), sn = Mathf.Sin(rot);
            Vector2 ax = new Vector2(cs, sn) * halfW, ay = new Vector2(-sn, cs) * halfH;
            vh.AddVert(c - ax - ay, col, new Vector2(0, 0));
            vh.AddVert(c - ax + ay, col, new Vector2(0, 1));
            vh.AddVert(c + ax + ay, col, new Vector2(1, 1));
            vh.AddVert(c + ax - ay, col, new Vector2(1, 0));
            // The two triangles share the 0 to 2 diagonal and cover the four corners in order.
            vh.AddTriangle(i, i + 1, i + 2);
            vh.AddTriangle(i, i + 2, i + 3);
        }

        // a rectangle laid along a travel direction, for sparks and streaks
        private static void QuadDir(VertexHelper vh, Vector2 c, Vector2 dir, float len, float wid, Color col)
        {
            // Appends a quad whose long axis follows dir, which needs unit length for len and wid
            // to keep their meaning. It reaches len behind the centre but only 0.35 len ahead, so
            // most of the streak trails behind c.
            int i = vh.currentVertCount;
            Vector2 along = dir * len, across = new Vector2(-dir.y, dir.x) * wid;
            vh.AddVert(c - along - across, col, new Vector2(0, 0));
            vh.AddVert(c - along + across, col, new Vector2(0, 1));
            vh.AddVert(c + along * 0.35f + across, col, new Vector2(1, 1));
            vh.AddVert(c + along * 0.35f - across, col, new Vector2(1, 0));
            vh.AddTriangle(i, i + 1, i + 2);
            vh.AddTriangle(i, i + 2, i + 3);
        }

        /// <summary>
        /// Appends a square of side 2s rotated by rot around c, with rot 0 giving an axis-aligned
        /// square; the UVs map the full texture onto each quad.
        /// </summary>
        private static void Quad(VertexHelper vh, Vector2 c, float s, Color col, float rot)
        {
            int i = vh.currentVertCount;
            // optional tumble
            float cs = Mathf.Cos(rot) * s, sn = Mathf.Sin(rot) * s;
            Vector2 ax = new Vector2(cs, sn), ay = new Vector2(-sn, cs);
            vh.AddVert(c - ax - ay, col, new Vector2(0, 0));
            vh.AddVert(c - ax + ay, col, new Vector2(0, 1));
            vh.AddVert(c + ax + ay, col, new Vector2(1, 1));
            vh.AddVert(c + ax - ay, col, new Vector2(1, 0));
            vh.AddTriangle(i, i + 1, i + 2);
            vh.AddTriangle(i, i + 2, i + 3);
        }
    }
}
