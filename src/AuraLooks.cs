/*
 * Draws each player's active auras from three kinds of values in that player's ZDO: an int mask
 * with one bit per kind plus an aloft bit, an int marking hidden kinds, and one float radius per
 * kind. On the bearer's side, the gems call Begin, then Set for each technique, then Commit; these
 * feed Publish, which writes to the ZDO only when something moved. On every client, the Driver
 * runs Tick each LateUpdate. Tick reads every player's ZDO and keeps one Rig per player and kind
 * in a dictionary, and Update fades, draws and feeds each Rig. Rigs that stop being live are reset
 * and stacked per kind for reuse, and all of them are destroyed when ZNetScene is destroyed.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace PassiveTree {
// Rendering for the ten aura kinds: ground rims and arcs drawn with line
// renderers, particle layers fed per frame, an optional lamp and a crown
// around the head. Each player's active kinds and radii are published
// through the player's ZDO, so every client draws every bearer's auras.
public static class AuraLooks {
    /// <summary>
    /// A kind's position in this enum is its bit in the published mask and its index into
    /// RadiusKeys, want, sent and pool, so reordering it changes what every client reads. Count is
    /// not a kind: every loop stops at KindCount.
    /// </summary>
    public enum Kind {
        RuneVeil, Plague, Hearth, Steadfast, Gifts, Crown, Retort, Rain, Malice, Bulwark, Count
    }

    /// <summary>
    /// Only Puff and Dot layers consult Blend in MatOf; Billow, Ring and Glyph layers get a fixed
    /// material whatever it says.
    /// </summary>
    enum Blend { Alpha, Add }
    /// <summary>
    /// The texture family, which MatOf turns into one of the shared materials.
    /// </summary>
    enum Tex { Puff, Dot, Ring, Glyph, Billow }

    /// <summary>
    /// Must equal the number of kinds before Count: the kind bits are 0 to 9, and the arrays below
    /// are sized by it.
    /// </summary>
    const int KindCount = 10;
    /// <summary>
    /// Bit 10 sits just above the ten kind bits, so loops over kinds never read it. It travels in
    /// the same int as the mask, and for Crown rigs it gates the ground rim through AloftAlpha.
    /// </summary>
    const int AloftBit = 1 << 10;
    /// <summary>
    /// Ring resolution for the ground lines and also the side length of the puff texture.
    /// </summary>
    const int Points = 64;
    const int ArcPoints = 10;
    /// <summary>
    /// Height the arcs ride above the ring; Gap measures the arcs with the same offset.
    /// </summary>
    const float ArcLift = 0.02f;

    /// <summary>
    /// ZDO keys are hashed once from fixed strings, so readers and the writer use the same ints.
    /// </summary>
    static readonly int MaskKey = "pt.auralook.m".GetStableHashCode();
    static readonly int HiddenKey = "pt.auralook.h".GetStableHashCode();
    /// <summary>
    /// Filled by the static constructor, one key per kind index.
    /// </summary>
    static readonly int[] RadiusKeys = new int[KindCount];
    // When set, the local player's hidden kinds are dropped as for any
    // other player.
    public static bool AsOther;

    /// <summary>
    /// Builds the per-kind radius keys by appending the index 0 to 9 to one base string.
    /// </summary>
    static AuraLooks() {
        for (int i = 0; i < KindCount; i++)
            RadiusKeys[i] = ("pt.auralook.r" + i).GetStableHashCode();
    }

    // Written by the aura gems: Begin, then Set per technique, then Commit.
    static readonly float[] want = new float[KindCount];
    /// <summary>
    /// The radii as last written to the ZDO; Publish compares want against these to decide whether
    /// a radius moved.
    /// </summary>
    static readonly float[] sent = new float[KindCount];
    /// <summary>
    /// The value -1 means nothing has been published yet, and it never equals a real mask, so the
    /// first Publish always writes. Aloft does nothing while sentMask is -1. Commit only borrows
    /// the aloft bit when sentMask is above zero, because -1 &amp; AloftBit is 1024 and would
    /// switch aloft on.
    /// </summary>
    static int wantMask, sentMask = -1, wantHidden, sentHidden = -1;
    /// <summary>
    /// Incremented once per Publish call that reaches the ZDO writes.
    /// </summary>
    public static int Writes;          // diagnostics: ZDO writes so far
    /// <summary>
    /// Text of the last write, such as "mask 3-&gt;7 radii", kept for diagnostics.
    /// </summary>
    public static string LastWrite = "";

    // ----- looks ------------------------------------------------------

    sealed class Layer {
        /// <summary>
        /// Also names the particle GameObject, as "PT_AuraP_" plus this name.
        /// </summary>
        public string Name;
        public Tex Tex = Tex.Dot;
        public Blend Blend = Blend.Add;
        /// <summary>
        /// Feed computes the target count as PerM2 times pi r squared, rounds it and clamps it to
        /// [Min, Cap]. For example, glyphs with 0.10 at r = 6 give 113.1 * 0.10, so 11.
        /// </summary>
        public float PerM2;                  // budget against the shape's area
        /// <summary>
        /// Cap is also the system's maxParticles, so births beyond it are not kept.
        /// </summary>
        public int Min = 4, Cap = 24;
        /// <summary>
        /// Range of start lifetime in seconds. Feed uses its mean for the spawn rate, Emit uses its
        /// sum for the inward inset, and MaxLife uses its upper end.
        /// </summary>
        public Vector2 Life;
        /// <summary>
        /// Random start size range; ScaleR multiplies it by a reach factor in Emit.
        /// </summary>
        public Vector2 Size;
        /// <summary>
        /// Range of upward start speed.
        /// </summary>
        public Vector2 Up;
        public float Side;                   // sideways drift
        public float Lift, LiftMax;          // emit height above ground; random up to LiftMax when set
        /// <summary>
        /// Passed straight to gravityModifier; none of the looks below sets it, so it stays 0.
        /// </summary>
        public float Gravity;
        /// <summary>
        /// When Grow differs from 1 by more than 0.01, a size-over-lifetime curve eases from 1 at
        /// birth to Grow at death.
        /// </summary>
        public float Grow = 1f;              // size at death / at birth size
        /// <summary>
        /// Spin bounds a random rotation speed over the particle's lifetime; Rot bounds the random
        /// start rotation on either side of zero.
        /// </summary>
        public float Spin = 0.3f, Rot = 180f;
        /// <summary>
        /// Births closer than Clear * r to the centre have their alpha scaled, from 0.45 at the
        /// centre up to 1 at that distance.
        /// </summary>
        public float Clear;                  // fades births near the centre (fraction of r)
        public bool ScaleR;                  // size grows with reach
        public bool Murk;                    // drawn with the murk material
        public float Inner, Edge;            // emission band over the radius fraction; Edge pulls toward its outer part
        public float Outer = 1f;             // the band's outer fraction
        public float Out;                    // outward drift velocity (negative recedes)
        public float Swirl;                  // tangential drift (signed rotation about up)
        public float FadeIn = 0.2f, FadeOut = 0.65f;
        public Color Tint = Color.white;
        public bool Flat;                    // lies flat on the ground
        public bool AtHead;                  // emission points around the owner's head
    }

    sealed class Look {
        /// <summary>
        /// Array_Find matches on this field, so the order of the looks table does not matter.
        /// </summary>
        public Kind Kind;
        public Color Colour;
        /// <summary>
        /// A zero here makes HasDecorativeRim false, leaving only the base rim line.
        /// </summary>
        public float RimAlpha;
        public float RimWidth = 0.06f;
        /// <summary>
        /// A wide, faint track under the rim, drawn with the same ring points.
        /// </summary>
        public float SoftAlpha, SoftWidth = 0.42f;
        public float CoreAlpha;              // in-rim pale core
        /// <summary>
        /// Depth of the rim's slow pulse. The factor runs from 1 - 2*Breathe up to 1, so 0.12
        /// swings the rim between 0.76 and 1.0 of its alpha.
        /// </summary>
        public float Breathe = 0.12f;
        /// <summary>
        /// Arcs evenly spaced around the ring, each ArcSpan radians long, turning at ArcSpeed
        /// radians per second; a negative speed turns them the other way.
        /// </summary>
        public int Arcs;
        public float ArcSpeed, ArcSpan = 0.4f, ArcAlpha = 0.7f, ArcWidth = 0.12f;
        /// <summary>
        /// Adds a ring that grows from 0.4 to the full radius every 3.4 seconds.
        /// </summary>
        public bool Wave;
        public bool Solid;                   // solid line material; rim neither paled nor dimmed at night
        /// <summary>
        /// Parallel to Rig.Ps and Rig.Owed: index i in all three is the same layer.
        /// </summary>
        public Layer[] Layers = new Layer[0];
        /// <summary>
        /// The lamp is built only when LampIntensity is above zero.
        /// </summary>
        public Color LampColour;
        public float LampIntensity;
        /// <summary>
        /// Adds three jagged arcs around the head and makes the ground rim wait for the aloft bit.
        /// </summary>
        public bool Crown;
    }

    /// <summary>
    /// The live objects for one player and one kind, all parented under Root, so deactivating Root
    /// hides everything. Rigs are recycled through the per-kind pool rather than destroyed.
    /// </summary>
    sealed class Rig {
        public Look Look;
        public GameObject Root;
        /// <summary>
        /// Root's instance id; DrawRim uses it to offset the breathing phase so that rigs do not
        /// pulse in step.
        /// </summary>
        public int Id;
        /// <summary>
        /// Each line is null when the look lacks it or no material exists; Line and Off both accept
        /// null.
        /// </summary>
        public LineRenderer Rim, Soft, Core, Wave;
        public LineRenderer[] Arcs;
        public LineRenderer[] Crown;
        public ParticleSystem[] Ps;
        /// <summary>
        /// Fractional births carried from frame to frame, one entry per layer.
        /// </summary>
        public float[] Owed;
        public Light Lamp;
        /// <summary>
        /// Fade levels in [0, 1]. Alpha follows on/off; AloftAlpha follows aloft while on.
        /// </summary>
        public float Alpha, AloftAlpha;
        /// <summary>
        /// Live is cleared at the start of every Tick and set again only for rigs that are still
        /// wanted; rigs left false are released.
        /// </summary>
        public bool On, Live, Aloft;
        public Player Owner;
        public bool Plain;
        /// <summary>
        /// Three rows, one per crown arc, with CrownSeg offsets each; rerolled every 0.11 s.
        /// </summary>
        public float[,] CrownJitter;
        public float NextJitter;
        /// <summary>
        /// Smoothed ground height; the rig's root sits at this height.
        /// </summary>
        public float GroundY;
        public Vector3 At;
        /// <summary>
        /// Stays -1 until the first radius arrives; Update draws nothing while it is zero or below.
        /// </summary>
        public float Radius = -1f;
        /// <summary>
        /// Time the rig was first seen off, or -1 while it is on; Tick retires the rig once MaxLife
        /// has passed since then.
        /// </summary>
        public float OffAt = -1f;
    }

    /// <summary>
    /// Built once and shared by every rig of a kind; Make looks an entry up by Kind, not by
    /// position.
    /// </summary>
    static Look[] looks = {
        // --- veil: pale blue rim, rune glyphs and motes at the edge.
        new Look {
            Kind = Kind.RuneVeil, Colour = new Color(0.42f, 0.80f, 1.0f),
            RimAlpha = 0.55f, RimWidth = 0.08f, SoftAlpha = 0.14f,
            Arcs = 3, ArcSpan = 0.42f, ArcSpeed = 0.42f,
            Layers = new[] {
                new Layer { Name = "glyphs", Tex = Tex.Glyph, PerM2 = 0.10f, Min = 10, Cap = 34,
                    Life = new Vector2(2.8f, 5.0f), Size = new Vector2(0.45f, 0.80f),
                    Up = new Vector2(0.05f, 0.24f), Side = 0.04f, Lift = 0.5f,
                    Inner = 0.93f, Edge = 1.0f,
                    Tint = new Color(0.72f, 0.96f, 1.0f, 1.0f), Spin = 0.5f, FadeIn = 0.25f },
                new Layer { Name = "motes",
                    PerM2 = 0.10f, Min = 8, Cap = 26,
                    Life = new Vector2(1.2f, 2.4f), Size = new Vector2(0.08f, 0.13f),
                    Up = new Vector2(0.2f, 0.55f), Side = 0.05f, Lift = 0.1f,
                    Inner = 0.72f, Edge = 0.7f,
                    Tint = new Color(0.65f, 0.92f, 1.0f, 0.9f) }
            }
        },
        // --- plague: sickly yellow-green smoke, spores and bubbles.
        new Look {
            Kind = Kind.Plague, Colour = new Color(0.42f, 0.78f, 0.20f),
            Layers = new[] {
                new Layer { Name = "murk", Clear = 0.12f,
                    Tex = Tex.Billow, Blend = Blend.Alpha, Murk = true, ScaleR = true,
                    PerM2 = 0.42f, Min = 14, Cap = 60,
                    Life = new Vector2(5.0f, 8.0f), Size = new Vector2(1.1f, 2.0f),
                    Up = new Vector2(0.01f, 0.05f), Side = 0.14f, Lift = 0.15f, LiftMax = 0.5f,
                    Edge = 0.4f, Grow = 1.25f, Spin = 0.08f, Rot = 20f, Swirl = 0.06f,
                    Tint = new Color(0.50f, 0.56f, 0.12f, 0.5f), FadeIn = 0.22f },
                new Layer { Name = "billows", Clear = 0.12f,
                    Tex = Tex.Billow, Blend = Blend.Alpha, ScaleR = true,
                    PerM2 = 0.6f, Min = 18, Cap = 90,
                    Life = new Vector2(5.5f, 9.0f), Size = new Vector2(1.3f, 2.4f),
                    Up = new Vector2(0.02f, 0.08f), Side = 0.18f, Lift = 0.45f, LiftMax = 1.0f,
                    Edge = 0.4f, Grow = 1.35f, Spin = 0.10f, Rot = 18f, Swirl = 0.10f,
                    Tint = new Color(0.90f, 0.95f, 0.30f, 0.44f), FadeIn = 0.22f },
                new Layer { Name = "wisps", Clear = 0.12f,
                    Tex = Tex.Billow, Blend = Blend.Alpha, ScaleR = true,
                    PerM2 = 0.10f, Min = 6, Cap = 18,
                    Life = new Vector2(4.0f, 6.5f), Size = new Vector2(0.9f, 1.6f),
                    Up = new Vector2(0.05f, 0.16f), Side = 0.12f, Lift = 1.0f, LiftMax = 1.5f,
                    Grow = 1.3f, Spin = 0.10f, Rot = 18f,
                    Tint = new Color(0.92f, 0.96f, 0.45f, 0.22f) },
                new Layer { Name = "spores", Blend = Blend.Alpha,
                    PerM2 = 0.12f, Min = 8, Cap = 22,
                    Life = new Vector2(2.2f, 4.0f), Size = new Vector2(0.09f, 0.17f),
                    Up = new Vector2(0.15f, 0.45f), Side = 0.08f, Lift = 0.3f, LiftMax = 0.9f,
                    Tint = new Color(0.72f, 1.0f, 0.22f, 0.95f) },
                new Layer { Name = "bubbles", Tex = Tex.Ring,
                    PerM2 = 0.05f, Min = 4, Cap = 10,
                    Life = new Vector2(1.2f, 2.2f), Size = new Vector2(0.14f, 0.28f),
                    Up = new Vector2(0.25f, 0.5f), Side = 0.04f, Lift = 0.3f, LiftMax = 0.6f,
                    Grow = 1.2f, Spin = 0f,
                    Tint = new Color(0.8f, 1.0f, 0.35f, 0.85f), FadeOut = 0.7f }
            }
        },
        // --- hearth: warm orange rim, ground glow, haze and embers, with a lamp.
        new Look {
            Kind = Kind.Hearth, Colour = new Color(0.92f, 0.50f, 0.10f),
            Solid = true,
            RimAlpha = 0.8f, RimWidth = 0.10f, SoftAlpha = 0.3f, SoftWidth = 0.55f,
            CoreAlpha = 0.6f, Breathe = 0.10f, LampColour = new Color(1f, 0.62f, 0.3f), LampIntensity = 0.85f,
            Layers = new[] {
                new Layer { Name = "warm ground",
                    Tex = Tex.Puff, Blend = Blend.Alpha, ScaleR = true,
                    PerM2 = 0.07f, Min = 10, Cap = 20,
                    Life = new Vector2(3.0f, 5.0f), Size = new Vector2(3.5f, 5.5f),
                    Lift = 0.08f, Grow = 1.15f, Spin = 0.06f, Outer = 0.75f,
                    Tint = new Color(1f, 0.55f, 0.15f, 0.24f), Flat = true },
                new Layer { Name = "warm haze",
                    Tex = Tex.Puff, Blend = Blend.Alpha, ScaleR = true,
                    PerM2 = 0.12f, Min = 8, Cap = 24,
                    Life = new Vector2(2.6f, 4.4f), Size = new Vector2(1.4f, 2.4f),
                    Up = new Vector2(0.06f, 0.18f), Side = 0.10f, Lift = 0.25f, LiftMax = 0.8f,
                    Inner = 0.2f, Grow = 1.3f, Spin = 0.08f, Rot = 18f,
                    Tint = new Color(1f, 0.68f, 0.28f, 0.2f) },
                new Layer { Name = "embers", Blend = Blend.Alpha,
                    PerM2 = 0.3f, Min = 14, Cap = 60,
                    Life = new Vector2(2.4f, 4.6f), Size = new Vector2(0.12f, 0.22f),
                    Up = new Vector2(0.18f, 0.5f), Side = 0.06f,
                    Lift = 0.12f, LiftMax = 0.5f,
                    Tint = new Color(1f, 0.6f, 0.12f, 1f) }
            }
        },
        // --- steadfast: umber rim with slow arcs, dust at the edge ------
        new Look {
            Kind = Kind.Steadfast, Colour = new Color(0.24f, 0.17f, 0.10f),
            Solid = true,
            RimAlpha = 0.9f, RimWidth = 0.12f, SoftAlpha = 0.34f, SoftWidth = 0.6f,
            CoreAlpha = 0.45f, Breathe = 0.03f, Arcs = 4, ArcSpan = 0.72f,
            ArcAlpha = 1.0f, ArcWidth = 0.32f,
            Layers = new[] {
                new Layer { Name = "dust murk",
                    Tex = Tex.Billow, Blend = Blend.Alpha, Murk = true,
                    PerM2 = 0.3f, Min = 34, Cap = 70,
                    Life = new Vector2(2.4f, 3.8f), Size = new Vector2(0.8f, 1.3f),
                    Up = new Vector2(0.02f, 0.10f), Side = 0.06f, Lift = 0.15f, LiftMax = 0.45f,
                    Inner = 0.9f, Edge = 1.0f, Grow = 1.25f, Rot = 18f,
                    Tint = new Color(0.46f, 0.38f, 0.26f, 0.42f) },
                new Layer { Name = "dust",
                    Tex = Tex.Billow, Blend = Blend.Alpha,
                    PerM2 = 0.2f, Min = 22, Cap = 50,
                    Life = new Vector2(2.0f, 3.4f), Size = new Vector2(0.7f, 1.2f),
                    Up = new Vector2(0.05f, 0.14f), Side = 0.08f, Lift = 0.4f, LiftMax = 0.85f,
                    Inner = 0.9f, Edge = 1.0f, Grow = 1.3f, Rot = 18f,
                    Tint = new Color(0.82f, 0.72f, 0.52f, 0.34f) },
                new Layer { Name = "grit", Blend = Blend.Alpha,
                    PerM2 = 0.06f, Min = 8, Cap = 16,
                    Life = new Vector2(1.2f, 2.2f), Size = new Vector2(0.09f, 0.16f),
                    Up = new Vector2(0.08f, 0.26f), Side = 0.03f, Lift = 0.1f,
                    Inner = 0.9f, Edge = 1.0f,
                    Tint = new Color(0.95f, 0.78f, 0.4f, 0.9f) }
            }
        },
        // --- gifts: golden and pale motes spiralling outward ----------
        new Look {
            Kind = Kind.Gifts, Colour = new Color(1f, 0.85f, 0.56f),
            RimAlpha = 0.5f, RimWidth = 0.08f, SoftAlpha = 0.14f,
            Arcs = 6, ArcSpan = 0.22f, ArcSpeed = 0.62f, Wave = true,
            Layers = new[] {
                new Layer { Name = "gifts", Blend = Blend.Alpha,
                    PerM2 = 0.14f, Min = 10, Cap = 34,
                    Life = new Vector2(2.2f, 3.6f), Size = new Vector2(0.12f, 0.2f),
                    Up = new Vector2(0.1f, 0.4f), Side = 0.05f, Lift = 0.6f,
                    Inner = 0.08f, Outer = 0.7f, Out = 1.1f, Swirl = 0.55f,
                    Tint = new Color(1f, 0.8f, 0.3f, 1f) },
                new Layer { Name = "pale gifts", Blend = Blend.Alpha,
                    PerM2 = 0.06f, Min = 5, Cap = 14,
                    Life = new Vector2(1.8f, 3.0f), Size = new Vector2(0.1f, 0.17f),
                    Up = new Vector2(0.15f, 0.5f), Side = 0.05f, Lift = 0.8f,
                    Inner = 0.1f, Outer = 0.6f, Out = 0.9f, Swirl = 0.7f,
                    Tint = new Color(0.7f, 0.6f, 1f, 0.95f) }
            }
        },
        // --- crown: flickering blue arcs around the head, static sparks --
        new Look {
            Kind = Kind.Crown, Colour = new Color(0.62f, 0.82f, 1f),
            RimAlpha = 0.48f, SoftAlpha = 0.05f,
            Breathe = 0.08f, Arcs = 5, ArcSpan = 0.18f, ArcSpeed = 1.1f, Crown = true,
            Layers = new[] {
                new Layer { Name = "static",
                    PerM2 = 0f, Min = 12, Cap = 12,
                    Life = new Vector2(0.25f, 0.6f), Size = new Vector2(0.025f, 0.05f),
                    Up = new Vector2(0.05f, 0.5f), Side = 0.5f,
                    AtHead = true,
                    Tint = new Color(0.72f, 0.88f, 1f, 1f) }
            }
        },
        // --- retort: red rim with ash and coals ------------------------
        new Look {
            Kind = Kind.Retort, Colour = new Color(0.8f, 0.18f, 0.04f),
            Solid = true,
            RimAlpha = 0.7f, RimWidth = 0.09f, SoftAlpha = 0.26f, SoftWidth = 0.5f,
            CoreAlpha = 0.55f, Breathe = 0.12f,
            Layers = new[] {
                new Layer { Name = "ash",
                    Tex = Tex.Billow, Blend = Blend.Alpha, Murk = true,
                    PerM2 = 0.14f, Min = 4, Cap = 12,
                    Life = new Vector2(2.4f, 3.6f), Size = new Vector2(0.8f, 1.4f),
                    Up = new Vector2(0.03f, 0.1f), Side = 0.06f, Lift = 0.2f, LiftMax = 0.5f,
                    Grow = 1.3f, Spin = 0.1f, Rot = 18f,
                    Tint = new Color(0.3f, 0.2f, 0.14f, 0.3f) },
                new Layer { Name = "coals", Blend = Blend.Alpha,
                    PerM2 = 0.30f, Min = 8, Cap = 24,
                    Life = new Vector2(1.6f, 3.0f), Size = new Vector2(0.1f, 0.18f),
                    Up = new Vector2(0.06f, 0.2f), Side = 0.05f,
                    Lift = 0.08f, LiftMax = 0.3f,
                    Tint = new Color(1f, 0.42f, 0.06f, 1f) }
            }
        },
        // --- rain: round ripples spreading on the ground --------------
        new Look {
            Kind = Kind.Rain, Colour = new Color(0.55f, 0.78f, 1f),
            RimAlpha = 0.40f, RimWidth = 0.07f,
            SoftAlpha = 0.05f, SoftWidth = 0.26f,
            Layers = new[] {
                new Layer { Name = "ripples", Tex = Tex.Ring,
                    PerM2 = 0.6f, Min = 6, Cap = 16,
                    Life = new Vector2(0.8f, 1.4f), Size = new Vector2(0.18f, 0.35f),
                    Lift = 0.05f, Grow = 3.2f, Spin = 0f,
                    Tint = new Color(0.74f, 0.88f, 1f, 0.5f), Flat = true,
                    FadeIn = 0.08f, FadeOut = 0.45f },
            }
        },
        // --- malice: dark violet fog drifting inward and hex sparks ----
        new Look {
            Kind = Kind.Malice, Colour = new Color(0.34f, 0.07f, 0.44f),
            Solid = true,
            RimAlpha = 0.9f, RimWidth = 0.11f, SoftAlpha = 0.4f, SoftWidth = 0.7f,
            CoreAlpha = 0.5f, Arcs = 5, ArcSpan = 0.3f, ArcSpeed = -0.4f,
            ArcAlpha = 0.95f, ArcWidth = 0.2f,
            Layers = new[] {
                new Layer { Name = "dark murk", Clear = 0.12f,
                    Tex = Tex.Billow, Blend = Blend.Alpha, Murk = true, ScaleR = true,
                    PerM2 = 0.4f, Min = 18, Cap = 90,
                    Life = new Vector2(4.0f, 6.5f), Size = new Vector2(1.2f, 2.2f),
                    Up = new Vector2(0.005f, 0.03f), Side = 0.08f, Lift = 0.15f, LiftMax = 0.5f,
                    Inner = 0.35f, Edge = 0.45f, Out = -0.1f,
                    Grow = 1.25f, Spin = 0.08f, Rot = 18f,
                    Tint = new Color(0.26f, 0.09f, 0.36f, 0.36f) },
                new Layer { Name = "dark mist", Clear = 0.12f,
                    Tex = Tex.Billow, Blend = Blend.Alpha, ScaleR = true,
                    PerM2 = 0.4f, Min = 18, Cap = 90,
                    Life = new Vector2(4.5f, 7.0f), Size = new Vector2(1.2f, 2.2f),
                    Up = new Vector2(0.01f, 0.05f), Side = 0.10f, Lift = 0.35f, LiftMax = 0.9f,
                    Inner = 0.35f, Edge = 0.5f, Out = -0.12f,
                    Grow = 1.3f, Spin = 0.1f, Rot = 18f,
                    Tint = new Color(0.62f, 0.3f, 0.82f, 0.32f) },
                new Layer { Name = "hex sparks", Blend = Blend.Alpha,
                    PerM2 = 0.08f, Min = 8, Cap = 18,
                    Life = new Vector2(1.6f, 3.0f), Size = new Vector2(0.1f, 0.16f),
                    Up = new Vector2(0.1f, 0.34f), Side = 0.05f, Lift = 0.2f, LiftMax = 0.7f,
                    Inner = 0.4f, Edge = 0.5f,
                    Tint = new Color(0.95f, 0.2f, 0.75f, 1f) }
            }
        },
        // --- bulwark: steel rim with arcs, violet haze, motes and gold glints
        new Look {
            Kind = Kind.Bulwark, Colour = new Color(0.62f, 0.64f, 0.72f),
            Solid = true,
            RimAlpha = 0.85f, RimWidth = 0.10f, SoftAlpha = 0.30f, SoftWidth = 0.55f,
            CoreAlpha = 0.4f, Breathe = 0.04f, Arcs = 6, ArcSpan = 0.62f,
            ArcAlpha = 1.0f, ArcWidth = 0.26f,
            Layers = new[] {
                new Layer { Name = "violet haze",
                    Tex = Tex.Billow, Blend = Blend.Alpha, Murk = true,
                    PerM2 = 0.18f, Min = 18, Cap = 44,
                    Life = new Vector2(2.6f, 4.0f), Size = new Vector2(0.8f, 1.3f),
                    Up = new Vector2(0.02f, 0.08f), Side = 0.05f, Lift = 0.15f, LiftMax = 0.5f,
                    Inner = 0.9f, Edge = 1.0f, Grow = 1.25f, Rot = 18f,
                    Tint = new Color(0.36f, 0.28f, 0.50f, 0.36f) },
                new Layer { Name = "steel motes", Blend = Blend.Alpha,
                    PerM2 = 0.08f, Min = 10, Cap = 24,
                    Life = new Vector2(1.4f, 2.4f), Size = new Vector2(0.08f, 0.14f),
                    Up = new Vector2(0.08f, 0.24f), Side = 0.03f, Lift = 0.1f, LiftMax = 0.6f,
                    Inner = 0.9f, Edge = 1.0f,
                    Tint = new Color(0.82f, 0.86f, 0.95f, 0.9f) },
                new Layer { Name = "gold glints",
                    PerM2 = 0.02f, Min = 3, Cap = 8,
                    Life = new Vector2(0.8f, 1.4f), Size = new Vector2(0.08f, 0.13f),
                    Up = new Vector2(0.2f, 0.4f), Side = 0.02f, Lift = 0.4f, LiftMax = 1.0f,
                    Inner = 0.9f, Edge = 1.0f,
                    Tint = new Color(1f, 0.8f, 0.4f, 0.9f) }
            }
        }
    };
    /// <summary>
    /// The key is the player's instance id shifted left 8 bits, OR the kind index, so the low 8
    /// bits hold 0 to 9. For example, id 5 with Plague (1) gives 1281.
    /// </summary>
    static readonly Dictionary<long, Rig> rigs = new Dictionary<long, Rig>();
    /// <summary>
    /// One stack per kind, created on first use by Make or Release.
    /// </summary>
    static readonly Stack<Rig>[] pool = new Stack<Rig>[KindCount];
    /// <summary>
    /// Keys collected after enumerating rigs, because entries cannot be removed from the dictionary
    /// while it is being enumerated.
    /// </summary>
    static readonly List<long> gone = new List<long>();
    /// <summary>
    /// A scratch buffer filled for one line at a time; each renderer keeps its own copy after
    /// SetPositions, so the same buffer serves every ring.
    /// </summary>
    static readonly Vector3[] ring = new Vector3[Points];
    /// <summary>
    /// Holds exactly ArcPoints points for one arc at a time.
    /// </summary>
    static readonly Vector3[] arc = new Vector3[10];
    const int CrownSeg = 14;
    static readonly Vector3[] crown = new Vector3[CrownSeg];

    /// <summary>
    /// One EmitParams reused for every birth; Emit overwrites every field that it relies on before
    /// each call.
    /// </summary>
    static ParticleSystem.EmitParams ep;
    /// <summary>
    /// Created once in Look_, and all of them stay null when no particle shader is found.
    /// </summary>
    static Material blend, billow, murk, blendDot, addPuff, addDot, addRing, glyph;
    static Material solidLine;
    static Texture2D puffTex, billowTex, dotTex, ringTex, lineTex;
    /// <summary>
    /// Set before any work, so a failed first attempt is not retried and its warning is logged
    /// once.
    /// </summary>
    static bool looked;
    /// <summary>
    /// The frame Daylight last ran, so several draws in one frame dim the materials only once.
    /// </summary>
    static int litFrame = -1;
    /// <summary>
    /// Night dimming factor between 0.5 and 1, applied to the non-solid rims, cores and plain rims.
    /// </summary>
    static float GlowK = 1f;
    /// <summary>
    /// Runs the lazy setup first, so the answer reflects the materials actually built.
    /// </summary>
    public static bool ShadersFine {
        get {
            Look_();
            return blend != null && blend.shader.isSupported && addDot != null && addDot.shader.isSupported;
        }
    }

    /// <summary>
    /// Builds the textures and materials on first use; MatOf, MakeLine and ShadersFine all call it.
    /// </summary>
    static void Look_() {
        if (looked) return;
        looked = true;
        var alpha = GameShaders.Find("Legacy Shaders/Particles/Alpha Blended",
                                     "Sprites/Default");
        // The additive shader falls back to the alpha one, so add is null only when alpha is null
        // too.
        var add = GameShaders.Find("Legacy Shaders/Particles/Additive",
                                   "Particles/Additive", "Mobile/Particles/Additive")
                  ?? alpha;
        // On failure every material stays null: MakeParticles then returns null and rigs draw
        // without particles.
        if (alpha == null || add == null) {
            LogOnce.Say("[AuraLooks]", "no working particle shader: auras without particles", true);
            return;
        }

        // Paints an n by n texture whose pixel centres map to u and v in (-1, 1). For n = 64, x =
        // 0 gives 0.5/64*2-1, so -0.984. Apply(true, true) builds mipmaps and drops the readable
        // copy, and DontDestroyOnLoad keeps the texture across scene loads.
        Texture2D Make(string name, int n, Func<float, float, Color32> paint) {
            var t = new Texture2D(n, n, TextureFormat.RGBA32, true) {
                name = name, wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Trilinear
            };
            var px = new Color32[n * n];
            for (int y = 0; y < n; y++)
                for (int x = 0; x < n; x++)
                    px[y * n + x] = paint((x + 0.5f) / n * 2 - 1, (y + 0.5f) / n * 2 - 1);
            t.SetPixels32(px); t.Apply(true, true);
            UnityEngine.Object.DontDestroyOnLoad(t);
            return t;
        }
        // A soft puff with a noisy outline, fading to nothing at its edge.
        puffTex = Make("PT_AuraPuff", Points, (u, v) => {
            float d = Mathf.Sqrt(u * u + v * v);
            // Two octaves of Perlin noise, weighted 0.6 and 0.4, so noise stays in about 0..1.
            float noise = Mathf.PerlinNoise((u + 3.1f) * 2.1f, (v + 7.7f) * 2.1f) * .6f
                          + Mathf.PerlinNoise((u + 11f) * 5f, (v + 2f) * 5f) * .4f;
            // Noise shifts the outline by up to about 0.21 either way; the next line smoothsteps
            // the falloff.
            float a = Mathf.Clamp01(1 - (d + (noise - .5f) * 0.42f));
            a = a * a * (3 - 2 * a);
            // The grey varies from 215 to 255 with the same noise, giving the puff faint inner
            // texture.
            byte g = (byte)(215 + 40 * noise);
            return new Color32(g, g, g, (byte)(a * 255));
        });
        // A billow with a noisy outline, shaded lighter toward its top.
        const int BillowN = 96;
        billowTex = Make("PT_AuraBillow", BillowN, (u, v) => {
            float d = Mathf.Sqrt(u * u + v * v);
            float noise = Mathf.PerlinNoise((u + 5.3f) * 1.7f, (v + 2.9f) * 1.7f) * .6f
                          + Mathf.PerlinNoise((u + 9f) * 4.3f, (v + 13f) * 4.3f) * .4f;
            // A stronger outline wobble than the puff, of up to about 0.275.
            float r = d + (noise - .5f) * 0.55f;
            // Alpha reaches full strength 0.35 inside the noisy edge, giving a firmer body than
            // the puff.
            float a = Mathf.Clamp01((1f - r) / 0.35f);
            a = a * a * (3 - 2 * a);
            // Brightness runs from 0.52 to 1 with v plus noise, times 0.78 to 1 rising with
            // distance, so the centre is slightly darker.
            byte m = (byte)(Mathf.Clamp01(Mathf.Lerp(.52f, 1f, Mathf.Clamp01(.5f + v * .7f + (noise - .5f) * .7f))
                                          * Mathf.Lerp(.78f, 1f, Mathf.Clamp01(d * 1.6f))) * 255);
            return new Color32(m, m, m, (byte)(a * 255));
        });
        dotTex = Make("PT_AuraDot", 32, (u, v) => {
            // Alpha falls off with the square of one minus the distance, making a soft round dot.
            float d = Mathf.Clamp01(1 - Mathf.Sqrt(u * u + v * v));
            d *= d;
            return new Color32(255, 255, 255, (byte)(d * 255));
        });
        // A ring pane: a thin annulus at 0.8 of the radius, brightest at
        // its middle.
        ringTex = Make("PT_AuraRing", 64, (u, v) => {
            float d = Mathf.Sqrt(u * u + v * v);
            // The band is 0.13 wide on each side of 0.8 and smoothstepped, so alpha is zero below
            // 0.67 and above 0.93.
            float band = Mathf.Clamp01(1 - Mathf.Abs(d - 0.8f) / 0.13f);
            band = band * band * (3 - 2 * band);
            return new Color32(255, 255, 255, (byte)(band * 255));
        });

        Material Mat(Shader sh, Texture2D tex, string name, int queue) {
            var m = new Material(sh) { name = name, mainTexture = tex, renderQueue = queue };
            // The legacy shader's tint multiplier: 0.5 is identity.
            if (m.HasProperty("_TintColor")) m.SetColor("_TintColor", new Color(0.5f, 0.5f, 0.5f, 0.5f));
            UnityEngine.Object.DontDestroyOnLoad(m);
            return m;
        }
        blend = Mat(alpha, puffTex, "PT_AuraFog", 3005);
        billow = Mat(alpha, billowTex, "PT_AuraBillow", 3005);
        murk = Mat(alpha, billowTex, "PT_AuraMurk", 3003);
        blendDot = Mat(alpha, dotTex, "PT_AuraSolidMote", 3010);
        addPuff = Mat(add, puffTex, "PT_AuraHaze", 3006);
        addDot = Mat(add, dotTex, "PT_AuraMote", 3010);
        addRing = Mat(add, ringTex, "PT_AuraRipple", 3007);
        // Soft-edged across its width for the solid ground lines.
        lineTex = Make("PT_AuraLine", 16, (u, v) => {
            // Alpha depends only on v, so it fades across the line's width and stays constant
            // along its length.
            float d = Mathf.Clamp01(1 - Mathf.Abs(v));
            d = d * d * (3 - 2 * d);
            return new Color32(255, 255, 255, (byte)(d * 255));
        });
        // The solid lines use Sprites/Default, falling back to the fog shader.
        var lineSh = GameShaders.Find("Sprites/Default") ?? alpha;
        solidLine = Mat(lineSh, lineTex, "PT_AuraSolidLine", 3004);
        // Sets the legacy shaders' soft-particle factor on these materials only; the additive dot,
        // the ripple and the glyph materials keep their default.
        foreach (var m in new[] { blend, billow, murk, blendDot, addPuff, solidLine })
            if (m.HasProperty("_InvFade")) m.SetFloat("_InvFade", 9f);
        // The rune atlas as the glyph layer's texture.
        try {
            // When the atlas is missing or fails, glyph stays null: MatOf falls back to addDot,
            // and MakeParticles skips the sheet setup.
            var glyphTex = RunicKin.LoadTexture("rune-atlas");
            if (glyphTex != null) glyph = Mat(add, glyphTex, "PT_AuraGlyph", 3010);
        } catch (Exception e) { LogOnce.Say("[AuraLooks]", "no rune atlas: " + e.Message, false); }
        Plugin.Log?.LogInfo($"[AuraLooks] shaders: fog {alpha.name}, light {add.name}"
                            + (glyph != null ? ", glyph atlas" : ", no glyph atlas"));
    }

    /// <summary>
    /// Chooses by texture first; Blend matters only for Puff and Dot. The result is null when setup
    /// failed, and MakeParticles then makes no system for the layer.
    /// </summary>
    static Material MatOf(Layer l) {
        Look_();
        if (l.Tex == Tex.Glyph) return glyph ?? addDot;
        if (l.Tex == Tex.Ring)  return addRing;
        if (l.Tex == Tex.Billow)
            return l.Murk ? murk : billow;
        if (l.Tex == Tex.Puff)  return l.Blend == Blend.Add ? addPuff : blend;
        return l.Blend == Blend.Add ? addDot : blendDot;       // Dot
    }

    // Once per frame: the fog materials and the glow factor follow the
    // sun's brightness.
    static void Daylight() {
        // Runs at most once per frame. It also returns when the materials are missing or lack
        // _TintColor, and GlowK then keeps its last value, 1 at start.
        if (litFrame == Time.frameCount || blend == null || !blend.HasProperty("_TintColor")) return;
        litFrame = Time.frameCount;
        // Reads the environment's directional light, falling back to the render settings' sun.
        var l = EnvMan.instance != null && EnvMan.instance.m_dirLight != null
            ? EnvMan.instance.m_dirLight : RenderSettings.sun;
        // Brightness is intensity times the Rec. 601 luma of the light colour; a missing or
        // disabled light counts as 0.
        float lit = l != null && l.isActiveAndEnabled
            ? l.intensity * (0.299f * l.color.r + 0.587f * l.color.g + 0.114f * l.color.b) : 0f;
        // Maps lit 0.12 to 0.5 and lit 0.97 or more to 1; lit 0.545 gives 0.75.
        float day = 0.5f + 0.5f * Mathf.Clamp01((lit - 0.12f) / 0.85f);
        // The panes ride the legacy shader's _TintColor multiplier (0.5 is
        // identity), dimmed when the sun is low.
        var g = new Color(0.5f * day, 0.5f * day, 0.5f * day, 0.5f);
        // Only the fog, billow and murk materials dim; the additive materials and the solid line
        // keep full strength.
        blend.SetColor("_TintColor", g); billow.SetColor("_TintColor", g); murk.SetColor("_TintColor", g);
        // The same ramp gives GlowK, which DrawRim and DrawPlain apply to the non-solid lines.
        GlowK = Mathf.Lerp(0.5f, 1f, Mathf.Clamp01((lit - 0.12f) / 0.85f));
    }

    // White throughout; alpha fades in and out over each particle's life.
    static Gradient FadeOf(Layer l) {
        // Gradient keys must increase in time. FadeIn is held at 0.02 or more, and FadeOut is
        // clamped between FadeIn + 0.01 and 0.99. For the ripples this gives keys at 0, 0.08, 0.45
        // and 1.
        var g = new Gradient();
        g.SetKeys(
            new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
            new[] { new GradientAlphaKey(0f, 0f),
                    new GradientAlphaKey(1f, Mathf.Max(0.02f, l.FadeIn)),
                    new GradientAlphaKey(1f, Mathf.Clamp(l.FadeOut, l.FadeIn + 0.01f, 0.99f)),
                    new GradientAlphaKey(0f, 1f) });
        return g;
    }

    /// <summary>
    /// Emission and shape are switched off, so every particle comes from Emit. The custom
    /// simulation space is the rig's root, so live particles move with the root as it follows the
    /// player.
    /// </summary>
    static ParticleSystem MakeParticles(Transform root, Layer l) {
        var m = MatOf(l);
        if (m == null) return null;
        var go = new GameObject("PT_AuraP_" + l.Name);
        go.transform.SetParent(root, false);
        var ps = go.AddComponent<ParticleSystem>();
        // Stopped and cleared before configuring, because main.duration cannot be changed while
        // the system plays.
        ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        var main = ps.main;
        main.loop = true; main.playOnAwake = false;
        main.duration = 1f;
        // The layer's Cap becomes a hard limit on live particles.
        main.maxParticles = l.Cap;
        main.simulationSpace = ParticleSystemSimulationSpace.Custom;
        main.customSimulationSpace = root;
        main.startSize3D = false;
        main.gravityModifier = l.Gravity;
        main.scalingMode = ParticleSystemScalingMode.Hierarchy;
        var em = ps.emission; em.enabled = false;
        var sh = ps.shape; sh.enabled = false;
        var col = ps.colorOverLifetime; col.enabled = true;
        col.color = new ParticleSystem.MinMaxGradient(FadeOf(l));
        // The size curve is set up only when Grow differs from 1 by more than 0.01.
        if (Mathf.Abs(l.Grow - 1f) > 0.01f) {
            var size = ps.sizeOverLifetime; size.enabled = true;
            size.size = new ParticleSystem.MinMaxCurve(1f,
                AnimationCurve.EaseInOut(0, 1, 1, l.Grow));
        }
        // A zero Spin leaves rotation over lifetime off, as for the ripples and bubbles.
        if (l.Spin > 0f) {
            var rot = ps.rotationOverLifetime; rot.enabled = true;
            rot.z = new ParticleSystem.MinMaxCurve(-l.Spin, l.Spin);
        }
        // startFrame is random over 0 to 15/16, picking one of the 16 cells, and frameOverTime 0
        // holds that cell for the particle's whole life.
        if (l.Tex == Tex.Glyph && glyph != null) {
            // The 4x4 rune sheet: each glyph shows one random cell.
            var sheet = ps.textureSheetAnimation;
            sheet.enabled = true;
            sheet.mode = ParticleSystemAnimationMode.Grid;
            sheet.animation = ParticleSystemAnimationType.WholeSheet;
            sheet.numTilesX = 4; sheet.numTilesY = 4;
            sheet.frameOverTime = new ParticleSystem.MinMaxCurve(0f);
            sheet.startFrame = new ParticleSystem.MinMaxCurve(0f, 15f / 16f);
            sheet.cycleCount = 1;
        }
        var r = go.GetComponent<ParticleSystemRenderer>();
        // Flat layers use a horizontal billboard, so they lie on the ground.
        r.renderMode = l.Flat ? ParticleSystemRenderMode.HorizontalBillboard
                              : ParticleSystemRenderMode.Billboard;
        r.sharedMaterial = m;
        r.shadowCastingMode = ShadowCastingMode.Off;
        r.receiveShadows = false;
        r.lightProbeUsage = LightProbeUsage.Off;
        r.reflectionProbeUsage = ReflectionProbeUsage.Off;
        r.maxParticleSize = 1f;
        r.sortingFudge = 8f;
        // Plays with emission off, so the system only simulates what Emit adds.
        ps.Play(false);
        return ps;
    }

    /// <summary>
    /// Solid looks use the soft-edged line material, and the others use Lines.Material. Returns
    /// null when the material is missing, and every later use goes through Line or Off, which
    /// accept null. The line starts disabled; Line enables it on its first draw.
    /// </summary>
    static LineRenderer MakeLine(Transform parent, bool loop, bool solid = false) {
        Look_();
        var m = solid ? solidLine : Lines.Material;
        if (m == null) return null;
        var go = new GameObject("l");
        go.transform.SetParent(parent, false);
        var lr = go.AddComponent<LineRenderer>();
        lr.sharedMaterial = m;
        lr.useWorldSpace = true;
        lr.loop = loop;
        lr.alignment = LineAlignment.View;
        lr.textureMode = LineTextureMode.Stretch;
        lr.numCapVertices = 2;
        lr.numCornerVertices = 1;
        lr.shadowCastingMode = ShadowCastingMode.Off;
        lr.receiveShadows = false;
        lr.lightProbeUsage = LightProbeUsage.Off;
        lr.reflectionProbeUsage = ReflectionProbeUsage.Off;
        lr.enabled = false;
        return lr;
    }

    // Kinds that draw their ground lines; Veil, Hearth, Steadfast, Gifts
    // and Bulwark show only their particles (and the plain rim while hidden).
    static bool HasDecorativeRim(Look look) =>
        look.RimAlpha > 0 && look.Kind != Kind.RuneVeil && look.Kind != Kind.Hearth
        && look.Kind != Kind.Steadfast && look.Kind != Kind.Gifts
        && look.Kind != Kind.Bulwark;

    /// <summary>
    /// Reuses a pooled rig when its Root still exists and reactivates it. A pooled rig whose Root
    /// is gone is dropped and a fresh one is built. The base rim is always made; soft, core, wave
    /// and arcs only when the look has a decorative rim.
    /// </summary>
    static Rig Make(Kind kind) {
        int k = (int)kind;
        if (pool[k] == null) pool[k] = new Stack<Rig>();
        if (pool[k].Count > 0) {
            var reused = pool[k].Pop();
            if (reused.Root != null) { reused.Root.SetActive(true); return reused; }
        }
        // Null only for a kind with no entry in the table, and Tick then skips the kind.
        var look = Array_Find(kind);
        if (look == null) return null;
        var go = new GameObject("PT_AuraLook_" + kind);
        UnityEngine.Object.DontDestroyOnLoad(go);
        var rig = new Rig { Look = look, Root = go, Id = go.GetInstanceID() };
        rig.Rim = MakeLine(go.transform, true, look.Solid);
        if (HasDecorativeRim(look)) {
            rig.Soft = MakeLine(go.transform, true, look.Solid);
            // The core line uses the default line material even on solid looks.
            if (look.CoreAlpha > 0) rig.Core = MakeLine(go.transform, true);
            if (look.Wave) rig.Wave = MakeLine(go.transform, true, look.Solid);
            if (look.Arcs > 0) {
                rig.Arcs = new LineRenderer[look.Arcs];
                for (int i = 0; i < look.Arcs; i++) rig.Arcs[i] = MakeLine(go.transform, false, look.Solid);
            }
        }
        if (look.Crown) {
            // Three crown arcs, each with its own row of CrownSeg jitter values.
            rig.Crown = new LineRenderer[3];
            rig.CrownJitter = new float[3, CrownSeg];
            for (int j = 0; j < rig.Crown.Length; j++)
                rig.Crown[j] = MakeLine(go.transform, false);
        }
        rig.Ps = new ParticleSystem[look.Layers.Length];
        rig.Owed = new float[look.Layers.Length];
        // A layer whose material is missing gets a null system, and Feed, SetPlain, Release and
        // Read all skip nulls.
        for (int i = 0; i < rig.Ps.Length; i++) rig.Ps[i] = MakeParticles(go.transform, look.Layers[i]);
        if (look.LampIntensity > 0) {
            var lg = new GameObject("lamp");
            lg.transform.SetParent(go.transform, false);
            // The lamp hangs 1.1 above the rig's root, which sits on the smoothed ground.
            lg.transform.localPosition = Vector3.up * 1.1f;
            rig.Lamp = lg.AddComponent<Light>();
            rig.Lamp.type = LightType.Point;
            rig.Lamp.color = look.LampColour;
            rig.Lamp.shadows = LightShadows.None;
            // The lamp starts dark; Update raises it with the fade.
            rig.Lamp.intensity = 0f;
        }
        return rig;
    }

    static Look Array_Find(Kind k) {
        // A linear search over ten entries, run only when a rig is built.
        for (int i = 0; i < looks.Length; i++) if (looks[i].Kind == k) return looks[i];
        return null;
    }

    /// <summary>
    /// Keeps the colour and replaces its alpha, clamped to [0, 1].
    /// </summary>
    static Color Fade(Color c, float a) => new Color(c.r, c.g, c.b, Mathf.Clamp01(a));

    /// <summary>
    /// Sets positionCount before copying, enables the line only when it is off, and gives it one
    /// width and a two-colour gradient.
    /// </summary>
    static void Line(LineRenderer l, Vector3[] pts, int count, float width,
                     Color a, Color b) {
        if (l == null) return;
        l.positionCount = count;
        l.SetPositions(pts);
        l.startWidth = l.endWidth = width;
        l.startColor = a; l.endColor = b;
        if (!l.enabled) l.enabled = true;
    }

    /// <summary>
    /// Disables only when enabled, so calling it every frame costs little.
    /// </summary>
    static void Off(LineRenderer l) { if (l != null && l.enabled) l.enabled = false; }

    // The shared ground read under a point.
    static float GroundUnder(Vector3 p, out bool flat) => GroundRing.Under(p, out flat);

    // Rim, soft track, optional core and wave, then the arcs.
    static void DrawRim(Rig rig, Vector3 c, float r, bool flat, float alpha) {
        var lk = rig.Look;
        float t = Time.time;
        // Crown looks never pass dome to the ring helper; the other looks pass the flat flag as
        // read under the player.
        bool dome = flat && !lk.Crown;
        // Example: with Breathe 0.12, the sine at -1 gives 0.76 and at 1 gives 1.0.
        float breathe = 1f - lk.Breathe + lk.Breathe * Mathf.Sin(t * 1.15f + rig.Id * 0.01f);
        float f = alpha * breathe;
        // The ring points computed here serve the rim, soft track and core; the wave refills the
        // buffer afterwards.
        GroundRing.Circle(ring, 64, c, r, c.y, dome, 0, 0, Mathf.PI * 2, true);
        // Solid rims keep their colour and strength; the others are paled
        // and dimmed at night.
        Color rim = Fade(Color.Lerp(lk.Colour, Color.white, lk.Solid ? 0f : 0.35f),
                         lk.RimAlpha * f * (lk.Solid ? 1f : GlowK));
        Line(rig.Rim, ring, 64, lk.RimWidth, rim, rim);
        // The soft track is neither paled nor dimmed at night.
        Color track = Fade(lk.Colour, lk.SoftAlpha * f);
        Line(rig.Soft, ring, 64, lk.SoftWidth, track, track);
        if (rig.Core != null) {
            // The core is paled 55% toward white and dimmed by GlowK even on solid looks.
            Color core = Fade(Color.Lerp(lk.Colour, Color.white, 0.55f), lk.CoreAlpha * f * GlowK);
            Line(rig.Core, ring, 64, 0.04f, core, core);
        }
        if (rig.Arcs != null) {
            for (int i = 0; i < rig.Arcs.Length; i++) {
                // Arcs are spaced evenly around the circle. Example: 4 arcs sit pi/2 apart, each
                // advancing at ArcSpeed radians per second.
                float a0 = t * lk.ArcSpeed + i * (Mathf.PI * 2 / rig.Arcs.Length);
                GroundRing.Circle(arc, ArcPoints, c, r, c.y, dome, ArcLift,
                    a0, lk.ArcSpan, false);
                // Each arc runs from a faint tail at 0.18 of the alpha to a paler, brighter head
                // at ArcAlpha.
                Line(rig.Arcs[i], arc, ArcPoints, lk.ArcWidth,
                    Fade(lk.Colour, 0.18f * f),
                    Fade(Color.Lerp(lk.Colour, Color.white, lk.Solid ? 0.55f : 0.5f), lk.ArcAlpha * f));
            }
        }
        if (rig.Wave != null) {
            // p cycles from 0 to 1 every 3.4 s while the radius grows from 0.4 to r. Alpha follows
            // sin(p*pi), which is zero at both ends, so the jump back to 0.4 is not seen.
            float p = Mathf.Repeat(t / 3.4f, 1f);
            float wr = Mathf.Lerp(0.4f, r, p);
            GroundRing.Circle(ring, 64, c, wr, c.y, flat, 0, 0, Mathf.PI * 2, true);
            Line(rig.Wave, ring, 64, 0.09f, Fade(lk.Colour, 0.3f * f * Mathf.Sin(p * Mathf.PI)), Fade(lk.Colour, 0.3f * f * Mathf.Sin(p * Mathf.PI)));
        }
    }

    static void HideRim(Rig rig) {
        // Turns off every ground line of the rig except the crown, which callers handle
        // separately.
        Off(rig.Rim); Off(rig.Soft); Off(rig.Core); Off(rig.Wave);
        if (rig.Arcs != null) foreach (var a in rig.Arcs) Off(a);
    }

    // The crown: three jagged arcs circling the head; the jitter is
    // re-rolled every 0.11 s.
    static void DrawCrown(Rig rig, Vector3 head, float alpha) {
        var lk = rig.Look;
        float t = Time.time;
        // All jitter is rerolled together every 0.11 s, which gives the crackling flicker.
        if (t >= rig.NextJitter) {
            rig.NextJitter = t + 0.11f;
            for (int k = 0; k < rig.Crown.Length; k++)
                for (int i = 0; i < CrownSeg; i++)
                    rig.CrownJitter[k, i] = UnityEngine.Random.Range(-0.11f, 0.11f);
        }
        for (int k = 0; k < rig.Crown.Length; k++) {
            // The arcs turn at 0.9, 1.3 and 1.7 radians per second and start 2.1 radians apart, so
            // they never line up for long.
            float a0 = t * (0.9f + k * 0.4f) + k * 2.1f;
            const float span = Mathf.PI * 1.1f;
            for (int i = 0; i < CrownSeg; i++) {
                float a = a0 + i / (CrownSeg - 1f) * span;
                // The radius wobbles between 0.31 and 0.53 around the head.
                float rr = 0.42f + rig.CrownJitter[k, i];
                // The height offset reuses the jitter of the point three places on, wrapping at
                // CrownSeg and scaled by 1.2, so it reaches up to 0.132 either way.
                crown[i] = head + new Vector3(Mathf.Cos(a) * rr,
                    rig.CrownJitter[k, (i + 3) % CrownSeg] * 1.2f, Mathf.Sin(a) * rr);
            }
            var c = Fade(Color.Lerp(lk.Colour, Color.white, 0.4F), 0.75f * alpha);
            // Each arc fades from a faint start to the bright colour c at its end.
            Line(rig.Crown[k], crown, CrownSeg, 0.035f, Fade(c, 0.1f * alpha), c);
        }
    }

    // ----- emission and drawing --------------------------------------

    static void Emit(Rig rig, Look k, Layer l, ParticleSystem ps,
                     Vector3 centre, float r, bool flat, Player owner) {
        // ZoneSystem.instance may be null; births then sit at the centre's height.
        var zs = ZoneSystem.instance;
        float size = UnityEngine.Random.Range(l.Size.x, l.Size.y);
        // Example: r = 6 gives a factor of 1, r = 12 gives 2^0.75, about 1.68, and the cap of 2.2
        // is reached near r = 17.2. Reaches below 6 never shrink the size.
        if (l.ScaleR) size *= Mathf.Clamp(Mathf.Pow(r / 6f, 0.75f), 1f, 2.2f);

        // One random bearing places the birth and also orients the Out and Swirl drift.
        float a = UnityEngine.Random.value * Mathf.PI * 2;
        var dir = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
        Vector3 pos;
        float fac = 1f;
        if (l.AtHead) {
            // A jittered point around the owner's head.
            pos = HeadOf(owner) + dir * UnityEngine.Random.Range(0.1f, 0.5f)
                                + Vector3.up * UnityEngine.Random.Range(-0.08f, 0.2f);
        } else {
            // Emission band over the radius fraction; one random value
            // places the site both across the band and toward its edge.
            float u = UnityEngine.Random.value;
            float inner = Mathf.Clamp01(l.Inner);
            float outer = Mathf.Clamp(l.Outer, inner, 1f);
            // Taking the square root of a value interpolated between squared fractions spreads
            // births evenly by area across the annulus. Example: inner 0.72, outer 1, u = 0.5
            // gives sqrt(0.759), so 0.871.
            float frac = Mathf.Sqrt(Mathf.Lerp(inner * inner, outer * outer, u));
            // Uses the same u across the last quarter of the band, here from 0.75 to 1, giving
            // 0.875.
            float bandEdge = Mathf.Lerp(Mathf.Max(inner, outer - 0.25f), outer, u);
            // Edge blends the even spread toward the outer quarter: Edge 0.7 gives 0.874, then
            // scaled by r.
            float p0 = Mathf.Lerp(frac, bandEdge, l.Edge) * r;
            // Born far enough inside that growth and drift stay within the radius.
            p0 = Mathf.Min(p0, Mathf.Max(0f, r - size * l.Grow * 0.33f
                - l.Side * (l.Life.x + l.Life.y) * 0.2f));
            // Example: Clear 0.12 at r = 6 makes 0.72 the full-strength distance; a birth at 0.36
            // gets a factor of 0.725.
            if (l.Clear > 0f) fac = Mathf.Lerp(0.45f, 1f, Mathf.Clamp01(p0 / (l.Clear * r)));
            pos = centre + dir * p0;
            float gy;
            // Births follow the real ground when a height is found and the ground is not flat;
            // otherwise they use the centre's height.
            pos.y = flat || zs == null || !zs.GetGroundHeight(pos, out gy) ? centre.y : gy;
            // Lift, or a random height between Lift and LiftMax when LiftMax is set, plus 0.05
            // above the ground.
            pos.y += (l.LiftMax > 0 ? UnityEngine.Random.Range(l.Lift, l.LiftMax) : l.Lift) + 0.05f;
        }

        var drift = UnityEngine.Random.insideUnitCircle * l.Side;
        Vector3 vel = new Vector3(drift.x, UnityEngine.Random.Range(l.Up.x, l.Up.y), drift.y)
                      + dir * l.Out + Vector3.Cross(Vector3.up, dir) * l.Swirl;
        // The root has identity rotation and is the custom simulation space, so subtracting its
        // position gives the local position.
        ep.position = pos - rig.Root.transform.position;   // rig is in the customSimulationSpace
        ep.velocity = vel;
        ep.startLifetime = UnityEngine.Random.Range(l.Life.x, l.Life.y);
        ep.startSize = size;
        // Only this birth's alpha is scaled by the Clear factor; the layer's tint is unchanged.
        var tint = l.Tint; tint.a *= fac;
        ep.startColor = tint;
        ep.rotation = UnityEngine.Random.Range(-l.Rot, l.Rot);
        ep.applyShapeToPosition = false;
        ps.Emit(ep, 1);
    }

    /// <summary>
    /// Falls back to 2.1 above the player's position without a head transform, and to the origin
    /// without a player.
    /// </summary>
    static Vector3 HeadOf(Player p) => p != null && p.m_head != null
        ? p.m_head.position + Vector3.up * 0.35f
        : (p != null ? p.transform.position + Vector3.up * 2.1f : Vector3.zero);

    /// <summary>
    /// Each layer gets births at target / mean life per second, 3.5 times faster while below 40% of
    /// its target, with at most 8 births per frame. Example: glyphs at r = 6 with 3 alive: target
    /// 11, mean life 3.9 s, so 9.87 per second, about one birth every six frames at 60 fps. Owed
    /// resets at the target so no burst builds up.
    /// </summary>
    static void Feed(Rig rig, Vector3 centre, float r, bool flat, float dt) {
        var k = rig.Look;
        float area = Mathf.PI * r * r;
        for (int i = 0; i < rig.Ps.Length; i++) {
            var ps = rig.Ps[i];
            if (ps == null) continue;
            var l = k.Layers[i];
            int target = Mathf.Clamp(Mathf.RoundToInt(l.PerM2 * area), l.Min, l.Cap);
            int have = ps.particleCount;
            if (have >= target) { rig.Owed[i] = 0; continue; }
            float life = (l.Life.x + l.Life.y) * 0.5f;
            // Spawn 3.5 times as fast while below 40% of the target.
            rig.Owed[i] += target / life * (have < target * 0.4f ? 3.5f : 1f) * dt;
            int birth = Mathf.Min((int)rig.Owed[i], 8);
            rig.Owed[i] -= birth;
            for (int n = 0; n < birth; n++) Emit(rig, k, l, ps, centre, r, flat, rig.Owner);
        }
    }

    // While plain, particles, lamp and decoration are off and only a
    // plain rim is drawn.
    static void SetPlain(Rig rig, bool plain) {
        // Does nothing when the state is unchanged, so Update may call it every frame.
        if (rig.Plain == plain) return;
        rig.Plain = plain;
        foreach (var ps in rig.Ps) if (ps != null) {
            // Going plain empties the systems at once rather than letting the particles live out.
            if (plain) ps.Clear(false);
            ps.gameObject.SetActive(!plain);
            if (!plain) ps.Play(false);
        }
        // The lamp is darkened either way; Update raises it again only on the decorated path.
        if (rig.Lamp != null) { rig.Lamp.intensity = 0f; rig.Lamp.enabled = !plain; }
        // Clears every line so whichever mode draws next starts from nothing.
        HideRim(rig);
        if (rig.Crown != null) foreach (var c in rig.Crown) Off(c);
    }

    /// <summary>
    /// A thinner 0.05 rim at half alpha; solid looks are paled 25% and keep full strength at night.
    /// </summary>
    static void DrawPlain(Rig rig, Vector3 c, float r, bool flat, float alpha) {
        var lk = rig.Look;
        GroundRing.Circle(ring, 64, c, r, c.y, flat && !lk.Crown, 0, 0, Mathf.PI * 2, true);
        var rim = Fade(Color.Lerp(lk.Colour, Color.white, lk.Solid ? 0.25f : 0.35f),
                       0.5f * alpha * (lk.Solid ? 1f : GlowK));
        Line(rig.Rim, ring, 64, 0.05f, rim, rim);
    }

    static void Update(Rig rig, Player p, bool on, float radius, bool aloft,
                       Vector3 at, bool flat, float ground, float dt, bool plain) {
        // Must run every frame the rig is live, even when off, so the fades, OffAt and the hiding
        // of lines advance.
        var k = rig.Look;
        rig.Owner = p;
        SetPlain(rig, plain);
        // Fades in over 0.5 s and out over 0.7 s.
        rig.Alpha = Mathf.MoveTowards(rig.Alpha, on ? 1f : 0f,
                                      dt / (on ? 0.5f : 0.7f));
        rig.Aloft = aloft;
        // AloftAlpha rises only while both aloft and on, over 0.3 s.
        rig.AloftAlpha = Mathf.MoveTowards(rig.AloftAlpha, aloft && on ? 1f : 0f, dt / 0.3f);
        // The last radius is kept while fading out.
        if (on) {
            // Radius changes of 0.04 or less are ignored, and the last radius stays while the rig
            // fades out.
            if (Mathf.Abs(rig.Radius - radius) > 0.04f) rig.Radius = radius;
            rig.OffAt = -1f;
        } else if (rig.OffAt < 0f) rig.OffAt = Time.time;
        // A rig without a known radius is not moved or drawn.
        if (rig.Radius <= 0) return;
        // Frame-rate independent easing: at 60 fps the height moves about 12.5% of the way each
        // frame.
        rig.GroundY = Mathf.Lerp(rig.GroundY, ground, 1f - Mathf.Exp(-dt * 8f));
        var c = new Vector3(at.x, rig.GroundY, at.z);
        rig.At = at;
        // Moving the root carries the live particles, which are simulated in its space.
        rig.Root.transform.SetPositionAndRotation(c, Quaternion.identity);

        if (rig.Plain) {
            // On Crown looks the plain rim needs both the aloft fade and the main fade.
            float pa = k.Crown ? rig.AloftAlpha * rig.Alpha : rig.Alpha;
            if (pa > 0.003f) DrawPlain(rig, k.Crown ? c : new Vector3(at.x, c.y, at.z), rig.Radius, flat, pa);
            else HideRim(rig);
            // Plain rigs stop here: no crown, lamp or particles.
            return;
        } else if (HasDecorativeRim(k)) {
            float f = k.Crown ? rig.AloftAlpha * rig.Alpha : rig.Alpha;
            if (f > 0.003f) DrawRim(rig, k.Crown ? c : new Vector3(at.x, c.y, at.z), rig.Radius, flat, f);
            else HideRim(rig);
        }
        if (rig.Crown != null) {
            // The crown needs a player to find the head and follows the main fade only, not aloft.
            if (rig.Alpha > 0.003f && p != null) DrawCrown(rig, HeadOf(p), rig.Alpha);
            else foreach (var cl in rig.Crown) Off(cl);
        }
        if (rig.Lamp != null) {
            // A slow flicker between 92% and 100% of the look's intensity, scaled by the fade; the
            // range follows the radius at 1.15 r.
            rig.Lamp.intensity = k.LampIntensity * rig.Alpha
                * (0.92f + 0.08f * Mathf.Sin(Time.time * 1.7f));
            rig.Lamp.range = rig.Radius * 1.15f;
        }
        // Particles are fed only while on; during the fade out the existing ones live out their
        // lives.
        if (!on || rig.Ps.Length == 0) return;
        Feed(rig, c, rig.Radius, flat, dt);
    }

    // ----- the driver ------------------------------------------------

    sealed class Driver : UnityEngine.MonoBehaviour {
        /// <summary>
        /// A single hidden host made on first spawn and kept across scene loads; none is made when
        /// Env.Headless is set.
        /// </summary>
        static Driver one;
        public static void Ensure() {
            if (one != null || Env.Headless) return;
            var host = new GameObject("PT_AuraLooks");
            UnityEngine.Object.DontDestroyOnLoad(host);
            one = host.AddComponent<Driver>();
        }
        /// <summary>
        /// Runs after the frame's movement; exceptions are caught and passed to Guard.Report.
        /// </summary>
        void LateUpdate() { try { Tick(); } catch (Exception e) { Guard.Report("aura looks", e); } }
    }

    static void Tick() {
        if (ZNet.instance == null) return;
        // Runs first so every draw this frame uses the same GlowK.
        Daylight();                                // before the first draw this frame
        var cam = GameCamera.instance;
        float dt = Time.deltaTime;
        // Every rig starts the frame not live; only those reached below are kept.
        foreach (var kv in rigs) kv.Value.Live = false;
        // Remote players are the same scene objects, so their ZDOs arrive
        // like any other synced field: no RPC, no per-frame traffic.
        foreach (var p in Player.GetAllPlayers()) {
            if (p == null || p.m_nview == null || !p.m_nview.IsValid()) continue;
            var zdo = p.m_nview.GetZDO(); if (zdo == null) continue;
            // Dead players show nothing, and their rigs fade out.
            int mask = p.IsDead() ? 0 : zdo.GetInt(MaskKey, 0);
            // The hidden word is read only when some aura is on.
            int hid = mask != 0 ? zdo.GetInt(HiddenKey, 0) : 0;
            bool local_ = p == Player.m_localPlayer && !AsOther;
            // Other players never see hidden kinds; AsOther makes the local player's own view drop
            // them too.
            if (!local_) mask &= ~hid;             // hidden kinds show only to their bearer
            // 4900 is 70 squared, so players within 70 units of the camera count as near; with no
            // camera everyone is near.
            bool near = cam == null || (cam.transform.position - p.transform.position).sqrMagnitude < 4900f;
            // The decal board is drawn for every player, with or without an aura.
            AuraDecals.DrawBoard(p, zdo, near);
            // Skips players with nothing on and no rigs, while players that still have rigs go on
            // so those rigs can fade.
            if (mask == 0 && !Has(p)) continue;
            // Far players keep their rigs but see them as off, so they fade and retire.
            if (!near) mask = 0;
            var at = p.transform.position;
            float ground = GroundUnder(at, out bool flat);
            bool aloft = (mask & AloftBit) != 0;
            long key0 = (long)p.GetInstanceID() << 8;
            // The aloft bit lies above this loop, so it is never taken for a kind.
            for (int bit = 0; bit < KindCount; bit++) {
                bool on = (mask & (1 << bit)) != 0;
                float radius = on ? zdo.GetFloat(RadiusKeys[bit], 0) : 0;
                // A radius of 0.1 or less counts as off, including a missing key.
                if (radius <= 0.1f) on = false;
                rigs.TryGetValue(key0 | (uint)bit, out var rig);
                if (!on && rig == null) continue;
                if (rig == null) {
                    rig = Make((Kind)bit);
                    if (rig == null) continue;
                    // A new rig starts invisible, snapped to the ground and at its radius, then
                    // fades in.
                    rigs[key0 | (uint)bit] = rig; rig.Alpha = 0; rig.GroundY = ground; rig.Radius = radius;
                }
                rig.Live = true; rig.On = on;
                Update(rig, p, on, radius, aloft, at, flat, ground, dt,
                       local_ && (hid & (1 << bit)) != 0);
                // Off rigs are kept long enough for their longest particle to die. Example:
                // Plague's longest life is 9.0, so its rig stays 9.2 s.
                if (!on && Time.time - rig.OffAt > MaxLife(rig)) rig.Live = false;
            }
        }
        gone.Clear();
        foreach (var kv in rigs) if (!kv.Value.Live) gone.Add(kv.Key);
        // Released only after the dictionary walk has ended.
        for (int i = 0; i < gone.Count; i++) Release(gone[i]);
    }

    static bool Has(Player p) {
        // Checks all ten kind slots under the player's key.
        long key = (long)p.GetInstanceID() << 8;
        for (int bit = 0; bit < KindCount; bit++) if (rigs.ContainsKey(key | (uint)bit)) return true;
        return false;
    }

    /// <summary>
    /// The upper bound of the longest layer life, at least 1 s, plus 0.2 s.
    /// </summary>
    static float MaxLife(Rig rig) {
        float m = 1f;
        foreach (var l in rig.Look.Layers) m = Mathf.Max(m, l.Life.y);
        return m + 0.2f;
    }

    static void Release(long key) {
        // Removes the entry first, then resets the rig for the pool.
        var rig = rigs[key]; rigs.Remove(key);
        foreach (var ps in rig.Ps) if (ps != null) ps.Clear(false);
        HideRim(rig);
        if (rig.Crown != null) foreach (var c in rig.Crown) Off(c);
        if (rig.Lamp != null) rig.Lamp.intensity = 0f;
        // Returns the rig to the decorated state, with particle objects active and the lamp
        // enabled but dark, so a reused rig starts like a new one.
        SetPlain(rig, false);
        // Deactivating Root hides everything in one step; Make reactivates it on reuse.
        rig.Root.SetActive(false);
        rig.Owner = null; rig.Alpha = 0; rig.AloftAlpha = 0; rig.On = false;
        // Radius -1 keeps a reused rig from drawing until Tick gives it a radius.
        rig.OffAt = -1; rig.Radius = -1; rig.Live = false;
        int k = (int)rig.Look.Kind;
        if (pool[k] == null) pool[k] = new Stack<Rig>();
        pool[k].Push(rig);
    }

    // ----- verification surface -------------------------------------

    public struct Probe {
        /// <summary>
        /// True only when a rig exists and its root is active.
        /// </summary>
        public bool Exists;
        public int Id;
        public float Radius, Alpha;
        /// <summary>
        /// Particles is the live count over all layers, Systems the non-null layers, and Alive
        /// those still playing.
        /// </summary>
        public int Particles, Systems, Alive;
        /// <summary>
        /// Materials lists each layer's material and shader; Far describes a particle found beyond
        /// the rig's radius.
        /// </summary>
        public string Materials, Far;
        /// <summary>
        /// Horizontal reach of particles from the rig's centre; MinReach stays at float.MaxValue
        /// when there are none.
        /// </summary>
        public float MaxReach, MinReach;
        public bool Plain, RimLit;
        public int Decor;           // base rim excluded
    }
    // What a kind's rig is drawing right now, for diagnostics.
    public static Probe Read(Player p, Kind k) {
        var pr = new Probe();
        // Returns an all-default Probe, with Exists false, when the player has no rig of this
        // kind.
        if (p == null || !rigs.TryGetValue((long)p.GetInstanceID() << 8 | (uint)(int)k, out var rig)) return pr;
        pr.Exists = rig.Root != null && rig.Root.activeInHierarchy;
        pr.Id = rig.Id;
        pr.Radius = rig.Radius;
        pr.Alpha = rig.Alpha;
        pr.Plain = rig.Plain;
        pr.RimLit = rig.Rim != null && rig.Rim.enabled;
        // Decor counts the decoration that is active now.
        foreach (var ps in rig.Ps)
            if (ps != null && ps.gameObject.activeInHierarchy) pr.Decor++;
        foreach (var ld in new[] { rig.Soft, rig.Core, rig.Wave })
            if (ld != null && ld.enabled) pr.Decor++;
        if (rig.Arcs != null) foreach (var ld in rig.Arcs) if (ld != null && ld.enabled) pr.Decor++;
        if (rig.Crown != null) foreach (var ld in rig.Crown) if (ld != null && ld.enabled) pr.Decor++;
        if (rig.Lamp != null && rig.Lamp.enabled && rig.Lamp.intensity > 0f) pr.Decor++;
        var mat = new System.Text.StringBuilder();
        pr.MinReach = float.MaxValue;
        var o = rig.Root.transform.position;
        // GetParticles fills at most the buffer's length, and 256 exceeds every layer's Cap.
        var buf = new ParticleSystem.Particle[256];
        foreach (var ps in rig.Ps) {
            if (ps == null) continue;
            pr.Systems++;
            if (ps.isPlaying) pr.Alive++;
            pr.Particles += ps.particleCount;
            var rr = ps.GetComponent<ParticleSystemRenderer>();
            var m = rr != null ? rr.sharedMaterial : null;
            mat.Append(m == null ? "no material; "
                : $"{m.name}={(m.shader != null ? (m.shader.name + (m.shader.isSupported ? "" : " UNSUPPORTED")) : "no shader")}; ");
            int n = ps.GetParticles(buf);
            for (int i = 0; i < n; i++) {
                // Positions are in the root's space, so zeroing y leaves the horizontal distance
                // from the centre.
                var q = buf[i].position; q.y = 0;
                // Reach counts 60% of the particle's half size beyond its centre.
                float d = q.magnitude, half = buf[i].GetCurrentSize(ps) * 0.5f;
                if (d + half * 0.6f > pr.MaxReach) pr.MaxReach = d + half * 0.6f;
                pr.MinReach = Mathf.Min(pr.MinReach, d);
                // Records the last particle past 1.05 r + 0.05, with its distance, half size and
                // velocity.
                if (d + half * 0.6f > pr.Radius * 1.05f + 0.05f)
                    pr.Far = ps.name + $" d={d:0.0} half={half:0.00} v={buf[i].velocity.ToString("F2")}";
            }
        }
        if (rig.Rim != null)
            mat.Append(rig.Rim.sharedMaterial != null
                ? $"rim={rig.Rim.sharedMaterial.name}" + (rig.Rim.sharedMaterial.shader.isSupported ? "" : " UNSUPPORTED")
                : "rim=no material");
        pr.Materials = mat.ToString();
        return pr;
    }

    // Worst gap between a kind's drawn rings and the ground under them.
    public static float Gap(Player p, Kind k) {
        // Returns NaN when the player has no rig of this kind or its root is gone.
        if (p == null || !rigs.TryGetValue((long)p.GetInstanceID() << 8 | (uint)(int)k, out var rig)
            || rig.Root == null) return float.NaN;
        // Each ring at the height it was drawn at: the arcs ride ArcLift.
        float gap = GroundRing.Worst(float.NaN, GroundRing.Gap(rig.Rim, 0f));
        gap = GroundRing.Worst(gap, GroundRing.Gap(rig.Wave, 0f));
        if (rig.Arcs != null) foreach (var arc in rig.Arcs) gap = GroundRing.Worst(gap, GroundRing.Gap(arc, ArcLift));
        return gap;
    }

    [HarmonyPatch(typeof(Player), "OnSpawned")]
    static class Spawned {
        /// <summary>
        /// Any player's spawn makes sure the driver exists; the local player's spawn clears the
        /// publish memory, so the next Commit writes everything again.
        /// </summary>
        static void Postfix(Player __instance) {
            Driver.Ensure();
            if (__instance == Player.m_localPlayer) Reset();
        }
    }

    [HarmonyPatch(typeof(ZNetScene), "OnDestroy")]
    static class SceneEnd {
        /// <summary>
        /// Destroys live and pooled roots alike and clears every table, so the next scene starts
        /// with no rigs and a fresh publish.
        /// </summary>
        static void Postfix() {
            foreach (var kv in rigs) if (kv.Value.Root != null) UnityEngine.Object.Destroy(kv.Value.Root);
            rigs.Clear();
            for (int k = 0; k < KindCount; k++) if (pool[k] != null) {
                foreach (var rig in pool[k]) if (rig.Root != null) UnityEngine.Object.Destroy(rig.Root);
                pool[k].Clear();
            }
            gone.Clear();
            Reset();
        }
    }

    // A poison effect starting on a Plague bearer is thinned.
    [HarmonyPatch(typeof(StatusEffect), "TriggerStartEffects")]
    static class BearerPoison {
        /// <summary>
        /// Only poison on a player whose published mask has the Plague bit is passed to
        /// PoisonLook.ThinOf; any exception goes to Guard.Report.
        /// </summary>
        static void Postfix(StatusEffect __instance) {
            try {
                if (__instance is SE_Poison && __instance.m_character is Player p
                    && IsOn(p, Kind.Plague)) PoisonLook.ThinOf(__instance, 0.1f);
            } catch (Exception e) { Guard.Report("aura looks: poison smoke", e); }
        }
    }

    // ----- publishing ------------------------------------------------

    // The aura kind a gem draws; other gems may borrow a look by id.
    public static Kind? Of(string gemId) {
        // Known ids map straight to a kind. Any other id counts only when its catalog entry has
        // Ext set and names a different Look; that Look is then resolved the same way, so borrowed
        // looks can chain.
        switch (gemId) {
            case "rune-aura": return Kind.RuneVeil;
            case "poison-aura": return Kind.Plague;
            case "renewal-aura": return Kind.Hearth;
            case "endurance-aura": return Kind.Steadfast;
            case "activate-aura": return Kind.Gifts;
            case "activate-air-aura": return Kind.Crown;
            case "effect-retort": return Kind.Retort;
            case "effect-rain": return Kind.Rain;
            case "aura-curses": return Kind.Malice;
            case "block-aura": return Kind.Bulwark;
            default:
                var def = PassiveTree.Gems.GemCatalog.Find(gemId);
                if (def?.Ext == null || string.IsNullOrEmpty(def.Look) || def.Look == gemId) return null;
                return Of(def.Look);
        }
    }

    /// <summary>
    /// Clears only the wanted masks; radii from earlier frames stay in want, but Publish writes
    /// only the masked ones.
    /// </summary>
    public static void Begin() { wantMask = 0; wantHidden = 0; }

    // Records one kind's radius for the next Commit.
    public static void Set(string gemId, float radius) {
        // Unknown ids and radii of zero or less are ignored; a second Set for the same kind
        // overwrites its radius.
        var k = Of(gemId);
        if (k == null || radius <= 0) return;
        int bit = (int)k.Value;
        wantMask |= 1 << bit;
        want[bit] = radius;
        if (PassiveTree.Gems.GemLooks.IsHidden(gemId)) wantHidden |= 1 << bit;
    }

    public static void Commit(Player me) {
        // Keeps the aloft bit from the last publish and limits the hidden word to kinds actually
        // wanted.
        Publish(me, wantMask | (sentMask > 0 ? sentMask & AloftBit : 0), wantHidden & wantMask);
    }

    public static void Aloft(Player me, bool aloft) {
        // The mask is already out there: the lift alone is a bit flip.
        if (sentMask < 0) return;
        // Rewrites only the aloft bit; Max(0, ...) keeps the -1 placeholder out of the hidden
        // word.
        Publish(me, aloft ? (sentMask | AloftBit) : (sentMask & ~AloftBit), Mathf.Max(0, sentHidden));
    }

    static void Publish(Player me, int mask, int hid) {
        // Does nothing without a valid network view and ZDO, and the sent state then stays as it
        // was.
        var zdo = me != null && me.m_nview != null && me.m_nview.IsValid() ? me.m_nview.GetZDO() : null;
        if (zdo == null) return;
        // Writes only when the mask, the hidden word or a radius changed.
        bool drift = false;
        // A radius moves only by 0.05 or more: sent 4.0 with want 4.04 writes nothing, while 4.05
        // writes.
        for (int k = 0; k < KindCount; k++)
            if ((mask & (1 << k)) != 0 && Mathf.Abs(want[k] - sent[k]) >= 0.05f) drift = true;
        if (mask == sentMask && hid == sentHidden && !drift) return;
        // Only masked kinds have their radius rewritten; keys of kinds turned off keep old values,
        // which readers ignore because their bit is clear.
        for (int k = 0; k < KindCount; k++) if ((mask & (1 << k)) != 0) {
            sent[k] = want[k];
            zdo.Set(RadiusKeys[k], want[k]);
        }
        LastWrite = $"mask {sentMask}->{mask}"
            + (hid != sentHidden ? $" hidden {sentHidden}->{hid}" : "")
            + (drift ? " radii" : "");
        // The hidden word is written before the mask and only when it changed.
        if (hid != sentHidden) { zdo.Set(HiddenKey, hid); sentHidden = hid; }
        zdo.Set(MaskKey, mask); sentMask = mask;
        Writes++;
    }

    public static void Reset() {
        // Back to the never-published state, so the next Commit writes mask, hidden word and
        // radii.
        sentMask = -1; sentHidden = -1;
        for (int i = 0; i < KindCount; i++) sent[i] = 0;
    }

    // For the other player scripts: is this bearer radiating this kind.
    public static bool IsOn(Player p, Kind k) =>
        p != null && p.m_nview != null && p.m_nview.IsValid()
        && (p.m_nview.GetZDO().GetInt(MaskKey, 0) & (1 << (int)k)) != 0;

    /// <summary>
    /// Reads the raw hidden word from the player's ZDO, whatever the distance or death state.
    /// </summary>
    public static bool IsHidden(Player p, Kind k) =>
        p != null && p.m_nview != null && p.m_nview.IsValid()
        && (p.m_nview.GetZDO().GetInt(HiddenKey, 0) & (1 << (int)k)) != 0;
}
}
