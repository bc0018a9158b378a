/*
 * Draws a ground circle and particle effects around each player for every aura kind whose radius
 * that player's ZDO publishes. On the local side, Begin, then one Set per active gem, then Commit
 * (and Aloft as the state changes) lead to Publish, which writes the radii and then a bit mask to
 * the ZDO and skips unchanged values. Each frame the Driver's LateUpdate runs Tick, which reads
 * every player's mask and radii and keeps one Rig per player and kind in a dictionary. Update then
 * fades that rig, moves it, draws its rim, crown and lamp, and feeds its particle systems. Rigs no
 * longer shown go back to a per-kind pool for reuse, scene teardown destroys them all, and Look_
 * builds the textures and materials once, on first need.
 */
using System;
using System.Collections.Generic;
using System.Text;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    // Auras draw their radius around the wearer while they are up: a rim, a
    // soft edge, arcs, and particle layers that differ per kind.
    public static class AuraLooks
    {
        // One look per gem.
        public enum Kind { RuneVeil, Plague, Hearth, Steadfast, Gifts, Crown, Retort, Rain, Malice, Count }

        /// <summary>
        /// Array_Find searches this table by Kind, so the order of entries does not matter. Within
        /// a look the order of Layers does matter, because a rig's Ps and Owed arrays are indexed
        /// in step with it. A look that leaves RimAlpha at zero, as Plague does, gets no rim, soft,
        /// core, wave or arc lines at all, only particles.
        /// </summary>
        static readonly Look[] looks =
        {
            new Look
            {
                // RuneVeil is not Solid, so its rim uses Lines.Material, is lifted toward white
                // and is scaled by GlowK. Its glyph layer falls back to plain additive dots when
                // the rune atlas did not load.
                Kind = Kind.RuneVeil, Colour = new Color(0.42f, 0.80f, 1f),
                RimAlpha = 0.55f, RimWidth = 0.08f, SoftAlpha = 0.14f,
                Arcs = 3, ArcSpan = 0.42f, ArcSpeed = 0.42f,
                Layers = new[] {
                    new Layer { Name = "glyphs", Tex = Tex.Glyph, PerM2 = 0.10f, Min = 10, Cap = 34,
                        Life = new Vector2(2.8f, 5f), Size = new Vector2(0.45f, 0.8f),
                        Up = new Vector2(0.05f, 0.24f), Side = 0.04f, Lift = 0.5f,
                        Inner = 0.93f, Edge = 1f, Tint = new Color(0.72f, 0.96f, 1f, 1f),
                        Spin = 0.5f, FadeIn = 0.25f },
                    new Layer { Name = "motes", PerM2 = 0.10f, Min = 8, Cap = 26,
                        Life = new Vector2(1.2f, 2.4f), Size = new Vector2(0.08f, 0.13f),
                        Up = new Vector2(0.2f, 0.55f), Side = 0.05f, Lift = 0.1f,
                        Inner = 0.72f, Edge = 0.7f, Tint = new Color(0.65f, 0.92f, 1f, 0.9f) },
                },
            },
            new Look
            {
                Kind = Kind.Plague, Colour = new Color(0.42f, 0.78f, 0.20f),
                // A low murk blanket under billowing clouds, wisps above them,
                // and spores and bubbles rising through it.
                Layers = new[] {
                    new Layer { Name = "murk", Clear = 0.12f, Tex = Tex.Billow,
                        Blend = Blend.Alpha, Murk = true, ScaleR = true, PerM2 = 0.42f, Min = 14, Cap = 60,
                        Life = new Vector2(5f, 8f), Size = new Vector2(1.1f, 2f),
                        Up = new Vector2(0.01f, 0.05f), Side = 0.14f, Lift = 0.15f, LiftMax = 0.5f,
                        Edge = 0.4f, Grow = 1.25f, Spin = 0.08f, Rot = 20f, Swirl = 0.06f,
                        Tint = new Color(0.50f, 0.56f, 0.12f, 0.5f), FadeIn = 0.22f },
                    new Layer { Name = "billows", Clear = 0.12f, Tex = Tex.Billow,
                        Blend = Blend.Alpha, ScaleR = true, PerM2 = 0.6f, Min = 18, Cap = 90,
                        Life = new Vector2(5.5f, 9f), Size = new Vector2(1.3f, 2.4f),
                        Up = new Vector2(0.02f, 0.08f), Side = 0.18f, Lift = 0.45f, LiftMax = 1f,
                        Edge = 0.4f, Grow = 1.35f, Spin = 0.1f, Rot = 18f, Swirl = 0.1f,
                        Tint = new Color(0.9f, 0.95f, 0.3f, 0.44f), FadeIn = 0.22f },
                    new Layer { Name = "wisps", Clear = 0.12f, Tex = Tex.Billow,
                        Blend = Blend.Alpha, ScaleR = true, PerM2 = 0.10f, Min = 6, Cap = 18,
                        Life = new Vector2(4f, 6.5f), Size = new Vector2(0.9f, 1.6f),
                        Up = new Vector2(0.05f, 0.16f), Side = 0.12f, Lift = 1f, LiftMax = 1.5f,
                        Grow = 1.3f, Spin = 0.1f, Rot = 18f, Tint = new Color(0.92f, 0.96f, 0.45f, 0.22f) },
                    new Layer { Name = "spores", Blend = Blend.Alpha,
                        PerM2 = 0.12f, Min = 8, Cap = 22,
                        Life = new Vector2(2.2f, 4f), Size = new Vector2(0.09f, 0.17f),
                        Up = new Vector2(0.15f, 0.45f), Side = 0.08f, Lift = 0.3f, LiftMax = 0.9f,
                        Tint = new Color(0.72f, 1f, 0.22f, 0.95f) },
                    new Layer { Name = "bubbles", Tex = Tex.Ring,
                        PerM2 = 0.05f, Min = 4, Cap = 10,
                        Life = new Vector2(1.2f, 2.2f), Size = new Vector2(0.14f, 0.28f),
                        Up = new Vector2(0.25f, 0.5f), Side = 0.04f, Lift = 0.3f, LiftMax = 0.6f,
                        Grow = 1.2f, Spin = 0f, Tint = new Color(0.80f, 1f, 0.35f, 0.85f), FadeOut = 0.7f },
                },
            },
            new Look
            {
                Kind = Kind.Hearth, Colour = new Color(0.92f, 0.50f, 0.10f),
                // A warm glow lying on the ground, a warm haze above it,
                // embers rising, and a lamp lighting the circle.
                Solid = true, RimAlpha = 0.8f, RimWidth = 0.10f, SoftAlpha = 0.3f, SoftWidth = 0.55f,
                CoreAlpha = 0.6f, Breathe = 0.1f,
                LampColour = new Color(1f, 0.62f, 0.3f), LampIntensity = 0.85f,
                Layers = new[] {
                    new Layer { Name = "warm ground", Tex = Tex.Puff, Blend = Blend.Alpha, ScaleR = true,
                        PerM2 = 0.07f, Min = 10, Cap = 20,
                        Life = new Vector2(3f, 5f), Size = new Vector2(3.5f, 5.5f),
                        Lift = 0.08f, Grow = 1.15f, Spin = 0.06f, Outer = 0.75f,
                        Tint = new Color(1f, 0.55f, 0.15f, 0.24f), Flat = true },
                    new Layer { Name = "warm haze", Tex = Tex.Puff, Blend = Blend.Alpha, ScaleR = true,
                        PerM2 = 0.12f, Min = 8, Cap = 24,
                        Life = new Vector2(2.6f, 4.4f), Size = new Vector2(1.4f, 2.4f),
                        Up = new Vector2(0.06f, 0.18f), Side = 0.1f, Lift = 0.25f, LiftMax = 0.8f,
                        Inner = 0.2f, Grow = 1.3f, Spin = 0.08f, Rot = 18f,
                        Tint = new Color(1f, 0.68f, 0.28f, 0.2f) },
                    new Layer { Name = "embers", Blend = Blend.Alpha,
                        PerM2 = 0.30f, Min = 14, Cap = 60,
                        Life = new Vector2(2.4f, 4.6f), Size = new Vector2(0.12f, 0.22f),
                        Up = new Vector2(0.18f, 0.5f), Side = 0.06f, Lift = 0.12f, LiftMax = 0.5f,
                        Tint = new Color(1f, 0.6f, 0.12f, 1f) },
                },
            },
            new Look
            {
                Kind = Kind.Steadfast, Colour = new Color(0.24f, 0.17f, 0.10f),
                // Dust and murk rising along the edge of the circle, with grit
                // among them.
                Solid = true, RimAlpha = 0.9f, RimWidth = 0.12f, SoftAlpha = 0.34f, SoftWidth = 0.6f,
                CoreAlpha = 0.45f, Breathe = 0.03f, Arcs = 4, ArcSpan = 0.72f, ArcAlpha = 1f, ArcWidth = 0.32f,
                Layers = new[] {
                    new Layer { Name = "dust murk", Tex = Tex.Billow,
                        Blend = Blend.Alpha, Murk = true, PerM2 = 0.30f, Min = 34, Cap = 70,
                        Life = new Vector2(2.4f, 3.8f), Size = new Vector2(0.8f, 1.3f),
                        Up = new Vector2(0.02f, 0.1f), Side = 0.06f, Lift = 0.15f, LiftMax = 0.45f,
                        Inner = 0.9f, Edge = 1f, Grow = 1.25f, Rot = 18f,
                        Tint = new Color(0.46f, 0.38f, 0.26f, 0.42f) },
                    new Layer { Name = "dust", Tex = Tex.Billow,
                        Blend = Blend.Alpha, PerM2 = 0.20f, Min = 22, Cap = 50,
                        Life = new Vector2(2f, 3.4f), Size = new Vector2(0.7f, 1.2f),
                        Up = new Vector2(0.05f, 0.14f), Side = 0.08f, Lift = 0.4f, LiftMax = 0.85f,
                        Inner = 0.9f, Edge = 1f, Grow = 1.3f, Rot = 18f,
                        Tint = new Color(0.82f, 0.72f, 0.52f, 0.34f) },
                    new Layer { Name = "grit", Blend = Blend.Alpha,
                        PerM2 = 0.06f, Min = 8, Cap = 16,
                        Life = new Vector2(1.2f, 2.2f), Size = new Vector2(0.09f, 0.16f),
                        Up = new Vector2(0.08f, 0.26f), Side = 0.03f, Lift = 0.1f,
                        Inner = 0.9f, Edge = 1f, Tint = new Color(0.95f, 0.78f, 0.4f, 0.9f) },
                },
            },
            new Look
            {
                Kind = Kind.Gifts, Colour = new Color(1f, 0.85f, 0.56f),
                RimAlpha = 0.5f, RimWidth = 0.08f, SoftAlpha = 0.14f,
                Arcs = 6, ArcSpan = 0.22f, ArcSpeed = 0.62f, Wave = true,
                Layers = new[] {
                    new Layer { Name = "gifts", Blend = Blend.Alpha, PerM2 = 0.14f, Min = 10, Cap = 34,
                        Life = new Vector2(2.2f, 3.6f), Size = new Vector2(0.12f, 0.2f),
                        Up = new Vector2(0.1f, 0.4f), Side = 0.05f, Lift = 0.6f,
                        Inner = 0.08f, Outer = 0.7f, Out = 1.1f, Swirl = 0.55f,
                        Tint = new Color(1f, 0.80f, 0.30f, 1f) },
                    new Layer { Name = "pale gifts", Blend = Blend.Alpha, PerM2 = 0.06f, Min = 5, Cap = 14,
                        Life = new Vector2(1.8f, 3f), Size = new Vector2(0.1f, 0.17f),
                        Up = new Vector2(0.15f, 0.5f), Side = 0.05f, Lift = 0.8f,
                        Inner = 0.1f, Outer = 0.6f, Out = 0.9f, Swirl = 0.7f,
                        Tint = new Color(0.7f, 0.6f, 1f, 0.95f) },
                },
            },
            new Look
            {
                Kind = Kind.Crown, Colour = new Color(0.62f, 0.82f, 1f),
                // Drawn at your head: a crackling crown above you. Its rim on
                // the ground shows only while you are aloft.
                RimAlpha = 0.48f, SoftAlpha = 0.05f, Breathe = 0.08f,
                Arcs = 5, ArcSpan = 0.18f, ArcSpeed = 1.1f, Crown = true,
                Layers = new[] {
                    new Layer { Name = "static", PerM2 = 0f, Min = 12, Cap = 12,
                        Life = new Vector2(0.25f, 0.6f), Size = new Vector2(0.025f, 0.05f),
                        Up = new Vector2(0.05f, 0.5f), Side = 0.5f, AtHead = true,
                        Tint = new Color(0.72f, 0.88f, 1f, 1f) },
                },
            },
            new Look
            {
                Kind = Kind.Retort, Colour = new Color(0.80f, 0.18f, 0.04f),
                // Two parts: a low blanket of ash on the ground and the coals
                // glowing in it.
                Solid = true, RimAlpha = 0.7f, RimWidth = 0.09f, SoftAlpha = 0.26f, SoftWidth = 0.5f,
                CoreAlpha = 0.55f, Breathe = 0.12f,
                Layers = new[] {
                    new Layer { Name = "ash", Tex = Tex.Billow,
                        Blend = Blend.Alpha, Murk = true, PerM2 = 0.14f, Min = 4, Cap = 12,
                        Life = new Vector2(2.4f, 3.6f), Size = new Vector2(0.8f, 1.4f),
                        Up = new Vector2(0.03f, 0.1f), Side = 0.06f, Lift = 0.2f, LiftMax = 0.5f,
                        Grow = 1.3f, Spin = 0.1f, Rot = 18f,
                        Tint = new Color(0.30f, 0.20f, 0.14f, 0.30f) },
                    new Layer { Name = "coals", Blend = Blend.Alpha,
                        PerM2 = 0.30f, Min = 8, Cap = 24,
                        Life = new Vector2(1.6f, 3f), Size = new Vector2(0.10f, 0.18f),
                        Up = new Vector2(0.06f, 0.2f), Side = 0.05f, Lift = 0.08f, LiftMax = 0.3f,
                        Tint = new Color(1f, 0.42f, 0.06f, 1f) },
                },
            },
            new Look
            {
                Kind = Kind.Rain, Colour = new Color(0.55f, 0.78f, 1f),
                Layers = new[] {
                    new Layer { Name = "ripples", Tex = Tex.Ring,
                        PerM2 = 0.6f, Min = 6, Cap = 16,
                        Life = new Vector2(0.8f, 1.4f), Size = new Vector2(0.18f, 0.35f),
                        Lift = 0.05f, Grow = 3.2f, Spin = 0f,
                        Tint = new Color(0.74f, 0.88f, 1f, 0.5f), Flat = true,
                        FadeIn = 0.08f, FadeOut = 0.45f },
                },
                RimAlpha = 0.4f, RimWidth = 0.07f, SoftAlpha = 0.05f, SoftWidth = 0.26f,
            },
            new Look
            {
                Kind = Kind.Malice, Colour = new Color(0.34f, 0.07f, 0.44f),
                // All low: a dark murk on the ground, a dark mist above it,
                // drifting slowly inward, and hex sparks among them.
                Solid = true, RimAlpha = 0.9f, RimWidth = 0.11f, SoftAlpha = 0.4f, SoftWidth = 0.7f,
                CoreAlpha = 0.5f, Arcs = 5, ArcSpan = 0.3f, ArcSpeed = -0.4f, ArcAlpha = 0.95f, ArcWidth = 0.2f,
                Layers = new[] {
                    new Layer { Name = "dark murk", Clear = 0.12f, Tex = Tex.Billow,
                        Blend = Blend.Alpha, Murk = true, ScaleR = true, PerM2 = 0.40f, Min = 18, Cap = 90,
                        Life = new Vector2(4f, 6.5f), Size = new Vector2(1.2f, 2.2f),
                        Up = new Vector2(0.005f, 0.03f), Side = 0.08f, Lift = 0.15f, LiftMax = 0.5f,
                        Inner = 0.35f, Edge = 0.45f, Out = -0.1f, Grow = 1.25f, Spin = 0.08f, Rot = 18f,
                        Tint = new Color(0.26f, 0.09f, 0.36f, 0.36f) },
                    new Layer { Name = "dark mist", Clear = 0.12f, Tex = Tex.Billow,
                        Blend = Blend.Alpha, ScaleR = true, PerM2 = 0.40f, Min = 18, Cap = 90,
                        Life = new Vector2(4.5f, 7f), Size = new Vector2(1.2f, 2.2f),
                        Up = new Vector2(0.01f, 0.05f), Side = 0.1f, Lift = 0.35f, LiftMax = 0.9f,
                        Inner = 0.35f, Edge = 0.5f, Out = -0.12f, Grow = 1.3f, Spin = 0.1f, Rot = 18f,
                        Tint = new Color(0.62f, 0.3f, 0.82f, 0.32f) },
                    new Layer { Name = "hex sparks", Blend = Blend.Alpha,
                        PerM2 = 0.08f, Min = 8, Cap = 18,
                        Life = new Vector2(1.6f, 3f), Size = new Vector2(0.1f, 0.16f),
                        Up = new Vector2(0.1f, 0.34f), Side = 0.05f, Lift = 0.2f, LiftMax = 0.7f,
                        Inner = 0.4f, Edge = 0.5f, Tint = new Color(0.95f, 0.20f, 0.75f, 1f) },
                },
            },
        };

        // One bit per kind (Malice is 8), plus the aloft bit at 9 that the
        // crown reads.
        const int KindCount = 9;
        /// <summary>
        /// AloftBit is 512, the bit just above the nine kind bits 0 to 8. Tick reads it for every
        /// kind of a player, but only the crown look uses it to show its ground rim.
        /// </summary>
        const int AloftBit = 1 << 9;

        /// <summary>
        /// Points sets how many samples the ring has for ground heights and rim vertices, and also
        /// the pixel size of the puff and ring textures.
        /// </summary>
        const int Points = 64;
        const int ArcPoints = 10;
        const int RollPerFrame = 10;
        const int CrownSeg = 14;
        const int WaveSamples = 16;
        /// <summary>
        /// Added to every ground height sampled in Heights and WaveHeight, so the lines drawn from
        /// those samples sit this far above the terrain.
        /// </summary>
        public const float GrassClear = 0.32f;

        // Every aura's radius is a float on the player's ZDO.
        static readonly int MaskKey = "pt.auralook.m".GetStableHashCode();
        /// <summary>
        /// One ZDO key per kind index, filled by the static constructor by hashing a fixed prefix
        /// plus the kind number. Publish and Tick both index it by kind.
        /// </summary>
        static readonly int[] RadiusKeys = new int[KindCount];
        /// <summary>
        /// The radius each kind asked for in the current Begin/Set round. Entries for kinds not Set
        /// this round keep old values, but Publish reads only indices whose mask bit is on.
        /// </summary>
        static readonly float[] want = new float[KindCount];
        /// <summary>
        /// The radius last written for each kind. Publish compares want against it with a 0.05 m
        /// tolerance to decide whether a rewrite is due.
        /// </summary>
        static readonly float[] sent = new float[KindCount];
        /// <summary>
        /// One bit per kind Set since the last Begin.
        /// </summary>
        static int wantMask;
        /// <summary>
        /// The mask last written to the ZDO, or -1 before any write. A real mask is never negative,
        /// so the first Publish after Reset always writes.
        /// </summary>
        static int sentMask = -1;

        /// <summary>
        /// Writes counts ZDO writes and LastWrite describes the latest one, for diagnostics;
        /// drawing reads neither.
        /// </summary>
        public static int Writes;
        public static string LastWrite = "";

        static AuraLooks()
        {
            // A static constructor runs before any member is used, so Publish and Tick always see
            // filled keys.
            for (int i = 0; i < KindCount; i++) RadiusKeys[i] = ("pt.auralook.r" + i).GetStableHashCode();
        }

        /// <summary>
        /// Maps a gem id to its aura kind. Any id not listed, null included, gives null, which Set
        /// treats as nothing to show.
        /// </summary>
        public static Kind? Of(string gemId)
        {
            switch (gemId)
            {
                case "rune-aura": return Kind.RuneVeil;
                case "poison-aura": return Kind.Plague;
                case "renewal-aura": return Kind.Hearth;
                case "endurance-aura": return Kind.Steadfast;
                case "activate-aura": return Kind.Gifts;
                case "activate-air-aura": return Kind.Crown;
                case "effect-retort": return Kind.Retort;
                case "effect-rain": return Kind.Rain;
                case "aura-curses": return Kind.Malice;
                default: return null;
            }
        }

        /// <summary>
        /// Starts a round by clearing wantMask, so only kinds Set before the next Commit are
        /// published. The radii in want are left as they were.
        /// </summary>
        public static void Begin() { wantMask = 0; }

        /// <summary>
        /// Records one aura for the round. An unknown gem, or a radius of zero or less, is dropped
        /// and its kind stays off. A second Set for the same kind overwrites the first radius.
        /// </summary>
        public static void Set(string gemId, float radius)
        {
            Kind? k = Of(gemId);
            if (k == null || radius <= 0f) return;
            int i = (int)k.Value;
            wantMask |= 1 << i;
            want[i] = radius;
        }

        // Published once every radius is known. The mask is written after
        // the radii, so a watcher that sees it also sees every radius behind it.
        public static void Commit(Player me) { Publish(me, wantMask | (sentMask > 0 ? (sentMask & AloftBit) : 0)); }

        // Sets or clears the aloft bit on what was last published.
        public static void Aloft(Player me, bool aloft)
        {
            // Until something has been published since Reset, sentMask is -1 and there is nothing
            // to amend, so the aloft state is dropped.
            if (sentMask < 0) return;
            // Only the aloft bit is changed here and the kind bits are kept. Publish still
            // compares want against sent for those kind bits, so a radius Set since the last
            // Commit would also be written by this call.
            Publish(me, aloft ? (sentMask | AloftBit) : (sentMask & ~AloftBit));
        }

        /// <summary>
        /// Writes to the local player's ZDO, and only when the view is valid. Nothing is written
        /// when the mask equals sentMask and every set kind's radius is within 0.05 m of what was
        /// sent. For example, a radius moving from 6.00 to 6.03 stays unsent, while 6.00 to 6.10 is
        /// written.
        /// </summary>
        static void Publish(Player me, int mask)
        {
            ZDO z = me != null && me.m_nview != null && me.m_nview.IsValid() ? me.m_nview.GetZDO() : null;
            if (z == null) return;
            bool radii = false;
            for (int i = 0; i < KindCount; i++)
                if ((mask & (1 << i)) != 0 && Mathf.Abs(want[i] - sent[i]) >= 0.05f) { radii = true; break; }
            if (mask == sentMask && !radii) return;
            // Every set kind's radius is rewritten, not just the one that moved, and sent is
            // updated to match. Radii of kinds whose bit is off are left on the ZDO as they were.
            for (int i = 0; i < KindCount; i++)
                if ((mask & (1 << i)) != 0) { sent[i] = want[i]; z.Set(RadiusKeys[i], want[i]); }
            // LastWrite records the old and new mask and whether a radius moved; it is built
            // before sentMask is overwritten so the old value is still there.
            LastWrite = "mask " + sentMask + "->" + mask + (radii ? " radii" : "");
            z.Set(MaskKey, mask);
            sentMask = mask;
            Writes++;
        }

        /// <summary>
        /// Forgets what was sent, so the next Commit writes the mask and every set radius again
        /// even if the ZDO already holds them. Called when the local player spawns and when the
        /// scene ends.
        /// </summary>
        public static void Reset() { sentMask = -1; for (int i = 0; i < KindCount; i++) sent[i] = 0f; }

        /// <summary>
        /// Reads any player's published mask, so it works for remote players as well; a missing
        /// player or an invalid view reads as off. It checks only the kind bit, not whether the
        /// radius is above the 0.1 m that Tick needs before it draws.
        /// </summary>
        public static bool IsOn(Player p, Kind k)
        {
            ZNetView nv = p != null ? p.m_nview : null;
            return nv != null && nv.IsValid() && (nv.GetZDO().GetInt(MaskKey, 0) & (1 << (int)k)) != 0;
        }

        /// <summary>
        /// Tex picks the texture and Blend the shader family in MatOf. Billow layers ignore Blend,
        /// and Glyph and Ring layers always use the additive shader.
        /// </summary>
        enum Tex { Puff, Dot, Ring, Glyph, Billow }
        enum Blend { Alpha, Add }

        /// <summary>
        /// Settings for one particle system of a look. Fields left out of a table entry keep the
        /// defaults below: dot texture, additive blend, Min 4, Cap 24, no growth, Spin 0.3, Rot
        /// 180, Outer 1, and fades at 0.2 and 0.65 of life.
        /// </summary>
        sealed class Layer
        {
            public string Name;
            public Tex Tex = Tex.Dot;
            public Blend Blend = Blend.Add;
            // Billow layers draw with the murk material instead of the billow one.
            public bool Murk;
            /// <summary>
            /// Feed aims for PerM2 times the circle's area, clamped to [Min, Cap]. Cap is also the
            /// system's maxParticles, so the system holds at most that many.
            /// </summary>
            public int Min = 4, Cap = 24;
            public float PerM2;          // particles it wants per square metre
            public Vector2 Life, Size;
            public Vector2 Up;           // vertical speed range
            /// <summary>
            /// Side is the radius of the random horizontal speed. Lift is how far above the ground
            /// particles start, or the low end of a random range when LiftMax is set. Gravity goes
            /// straight to the system's gravityModifier.
            /// </summary>
            public float Side, Lift, Gravity;
            // Particle size grows with the radius.
            public bool ScaleR;
            // Particles within this fraction of R from the centre are faded.
            public float Clear;
            /// <summary>
            /// When above zero, start heights are drawn from [Lift, LiftMax]. Otherwise every
            /// particle starts exactly Lift above the ground, plus 0.05 m.
            /// </summary>
            public float LiftMax;
            // Radial placement over [Inner, Outer] of the radius; Edge leans
            // the points toward the outer band.
            public float Inner, Edge;
            // Outward drift m/s along the point's own angle.
            public float Out;
            // Drift at right angles to the point's angle, metres/second.
            public float Swirl;
            // Lie flat on the ground rather than face the camera.
            public bool Flat;
            // Emit around the head rather than over the circle.
            public bool AtHead;
            // Size at the end of life, rotation speed and start rotation range.
            public float Grow = 1f, Spin = 0.3f, Rot = 180f;
            /// <summary>
            /// Tint's alpha is each particle's start alpha before the Clear fade and the
            /// over-lifetime curve multiply it.
            /// </summary>
            public Color Tint = Color.white;
            /// <summary>
            /// Fractions of life at which the alpha curve reaches full and begins to drop; FadeOf
            /// shows how they are clamped.
            /// </summary>
            public float FadeIn = 0.2f, FadeOut = 0.65f;
            /// <summary>
            /// Upper radial limit as a fraction of R. Emit clamps it to at least Inner and at most
            /// 1, so Hearth's warm ground, at 0.75, places its puffs within three quarters of the
            /// radius.
            /// </summary>
            public float Outer = 1f;
        }

        /// <summary>
        /// Everything about one aura except its radius. Line widths are in world metres. Solid
        /// moves the rim, soft, wave and arc lines to the solidLine material and stops the lift
        /// toward white.
        /// </summary>
        sealed class Look
        {
            public Kind Kind;
            public Color Colour;
            /// <summary>
            /// Breathe is the depth of a slow pulse on all rim alphas: with 0.12 the multiplier
            /// swings between 0.76 and 1.
            /// </summary>
            public float RimAlpha, RimWidth = 0.06f, SoftAlpha, SoftWidth = 0.42f, CoreAlpha, Breathe = 0.12f;
            public int Arcs;
            /// <summary>
            /// ArcSpan is each arc's length in radians and ArcSpeed its turn rate in radians per
            /// second. A negative speed turns arcs the other way and zero leaves them still.
            /// </summary>
            public float ArcSpan = 0.4f, ArcSpeed, ArcAlpha = 0.7f, ArcWidth = 0.12f;
            /// <summary>
            /// Wave adds the expanding ring. Crown adds the three head arcs and makes the ground
            /// rim show only while aloft.
            /// </summary>
            public bool Wave, Solid, Crown;
            /// <summary>
            /// A lamp is made only when LampIntensity is above zero, and its colour is set once
            /// when the rig is built.
            /// </summary>
            public Color LampColour;
            public float LampIntensity;
            /// <summary>
            /// An empty array by default, so a look without layers builds no particle systems and
            /// Update skips Feed.
            /// </summary>
            public Layer[] Layers = new Layer[0];
        }

        // One drawn circle: its lines, particle systems and lamp.
        sealed class Rig
        {
            public Look Look;
            public GameObject Root;
            public int Id;
            /// <summary>
            /// Rim, Soft and Core share the same ring points; Wave is redrawn at its own radius.
            /// Any of them may be null, either because the look does not ask for it or because no
            /// material was found.
            /// </summary>
            public LineRenderer Rim, Soft, Core, Wave;
            public LineRenderer[] Arcs;
            public LineRenderer[] Crown;
            /// <summary>
            /// Random offsets per crown line and segment, refreshed every 0.11 s; NextJitter is the
            /// Time.time at which they next change.
            /// </summary>
            public float[,] CrownJitter;
            public float NextJitter;
            /// <summary>
            /// Ps and Owed run parallel to Look.Layers. Owed carries the fraction of a particle
            /// Feed has not emitted yet. An entry of Ps is null when MakeParticles found no
            /// material.
            /// </summary>
            public ParticleSystem[] Ps;
            public float[] Owed;
            public Light Lamp;
            /// <summary>
            /// GroundY is the smoothed ground height the circle sits at; At is the wearer position
            /// last passed to Update.
            /// </summary>
            public float GroundY;
            public Vector3 At;
            /// <summary>
            /// H is the ground height at each of the Points rim samples, Roll is the next index to
            /// refresh, and HeightsReady tells whether a full ring has been sampled since the
            /// radius last jumped.
            /// </summary>
            public float[] H = new float[Points];
            public int Roll;
            public bool HeightsReady;
            /// <summary>
            /// Radius is -1 on a released rig, which Update reads as nothing to draw. Alpha fades
            /// from 0 to 1 as the aura turns on and back as it turns off.
            /// </summary>
            public float Radius = -1f, Alpha;
            public float AloftAlpha;
            public bool Aloft;
            /// <summary>
            /// On is the ZDO state this frame. Live marks the rigs Tick touched this frame, and any
            /// rig left not Live is released. OffAt is when On last went false, or -1 while on.
            /// </summary>
            public bool On, Live;
            public float OffAt = -1f;
            /// <summary>
            /// The player the rig was last drawn for, used to find the head; it is cleared on
            /// release.
            /// </summary>
            public Player Owner;
        }

        // One driver for every rig, kept across scenes.
        sealed class Driver : MonoBehaviour
        {
            /// <summary>
            /// The single driver; Ensure creates it once and it survives scene loads.
            /// </summary>
            static Driver one;

            /// <summary>
            /// Called on every player spawn. It does nothing once a driver exists, or when
            /// Env.Headless is set, in which case Tick never runs.
            /// </summary>
            public static void Ensure()
            {
                if (one != null || Env.Headless) return;
                GameObject g = new GameObject("PT_AuraLooks");
                DontDestroyOnLoad(g);
                one = g.AddComponent<Driver>();
            }

            /// <summary>
            /// LateUpdate runs after the frame's Update calls, so circles follow where players
            /// ended up. An exception in Tick is reported through Guard, and the next frame tries
            /// again.
            /// </summary>
            void LateUpdate()
            {
                try { Tick(); }
                catch (Exception e) { Guard.Report("aura looks", e); }
            }
        }

        /// <summary>
        /// After any player spawns, the driver is ensured. For the local player, Reset clears the
        /// sent state so the next Commit writes everything onto this player's ZDO.
        /// </summary>
        [HarmonyPatch(typeof(Player), "OnSpawned")]
        static class Spawned
        {
            static void Postfix(Player __instance)
            {
                Driver.Ensure();
                if (__instance == Player.m_localPlayer) Reset();
            }
        }

        // Every rig, live or pooled, goes with the scene.
        [HarmonyPatch(typeof(ZNetScene), "OnDestroy")]
        static class SceneEnd
        {
            /// <summary>
            /// Roots live under DontDestroyOnLoad, so they would outlive the scene unless destroyed
            /// here. Live and pooled rigs are both destroyed and all collections emptied, then
            /// Reset forces a fresh publish.
            /// </summary>
            static void Postfix()
            {
                foreach (KeyValuePair<long, Rig> k in rigs)
                    if (k.Value.Root != null) UnityEngine.Object.Destroy(k.Value.Root);
                rigs.Clear();
                for (int i = 0; i < KindCount; i++) if (pool[i] != null)
                    {
                        foreach (Rig r in pool[i])
                            if (r.Root != null) UnityEngine.Object.Destroy(r.Root);
                        pool[i].Clear();
                    }
                gone.Clear();
                Reset();
            }
        }

        // Poison on someone who wears the plague aura thins its smoke.
        [HarmonyPatch(typeof(StatusEffect), "TriggerStartEffects")]
        static class BearerPoison
        {
            /// <summary>
            /// Runs after a status effect starts its effects. A poison effect on a player whose
            /// published mask has the Plague bit is passed, with 0.1, to PoisonLook.ThinOf. Errors
            /// are reported and swallowed here.
            /// </summary>
            static void Postfix(StatusEffect __instance)
            {
                try
                {
                    if (__instance is SE_Poison)
                    {
                        Player p = __instance.m_character as Player;
                        if (p != null && IsOn(p, Kind.Plague)) PoisonLook.ThinOf(__instance, 0.1f);
                    }
                }
                catch (Exception e) { Guard.Report("aura looks: poison smoke", e); }
            }
        }

        // Picks the material for a layer's texture and blend.
        static Material MatOf(Layer l)
        {
            // Builds the materials on first use. If no particle shader was found they stay null,
            // so this can return null, which MakeParticles turns into a blank layer.
            Look_();
            // Without the rune atlas, glyph layers draw as additive dots instead.
            if (l.Tex == Tex.Glyph) return glyph != null ? glyph : addDot;
            if (l.Tex == Tex.Ring) return addRing;
            // Billow layers take their material from the Murk flag alone. Both billow materials
            // use the alpha-blended shader; murk is on an earlier render queue.
            if (l.Tex == Tex.Billow) return l.Murk ? murk : billow;
            if (l.Tex == Tex.Puff) return l.Blend == Blend.Alpha ? blend : addPuff;
            return l.Blend == Blend.Alpha ? blendDot : addDot;
        }

        // The soft materials follow the sun's brightness, and so does the glow.
        static int litFrame = -1;
        /// <summary>
        /// Scales non-solid rim and core alphas by daylight, from 0.5 at night up to 1 in full sun.
        /// </summary>
        static float GlowK = 1f;
        /// <summary>
        /// Runs at most once a frame, and only once the fog material exists and has _TintColor.
        /// Luminance is sun intensity times the usual weighted sum of its colour; from 0.12 to 0.97
        /// it maps linearly to k from 0.5 to 1. For example, a white sun at intensity 0.6 gives lum
        /// 0.6, so k = 0.5 + 0.5 × 0.48/0.85 ≈ 0.78. That is a grey tint of 0.39 on fog, billow and
        /// murk, and a GlowK of the same 0.78.
        /// </summary>
        static void Daylight()
        {
            if (litFrame == Time.frameCount || blend == null || !blend.HasProperty("_TintColor")) return;
            litFrame = Time.frameCount;
            // The environment's directional light is preferred and RenderSettings.sun is the
            // fallback; a disabled or missing sun counts as dark.
            Light sun = EnvMan.instance != null && EnvMan.instance.m_dirLight != null ? EnvMan.instance.m_dirLight : RenderSettings.sun;
            float lum = sun != null && sun.isActiveAndEnabled ? sun.intensity * (0.299f * sun.color.r + 0.587f * sun.color.g + 0.114f * sun.color.b) : 0f;
            float k = 0.5f + 0.5f * Mathf.Clamp01((lum - 0.12f) / 0.85f);
            Color t = new Color(0.5f * k, 0.5f * k, 0.5f * k, 0.5f);
            blend.SetColor("_TintColor", t);
            billow.SetColor("_TintColor", t);
            murk.SetColor("_TintColor", t);
            GlowK = Mathf.Lerp(0.5f, 1f, Mathf.Clamp01((lum - 0.12f) / 0.85f));
        }

        /// <summary>
        /// Alpha curve over a particle's life: zero at birth, full by FadeIn, full until FadeOut,
        /// zero at death. FadeIn is floored at 0.02 and FadeOut is kept between FadeIn + 0.01 and
        /// 0.99, so the keys stay in order. Rain ripples (0.08, 0.45) reach full at 8% of life and
        /// start to fade at 45%.
        /// </summary>
        static Gradient FadeOf(Layer l)
        {
            Gradient g = new Gradient();
            g.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, Mathf.Max(0.02f, l.FadeIn)),
                    new GradientAlphaKey(1f, Mathf.Clamp(l.FadeOut, l.FadeIn + 0.01f, 0.99f)), new GradientAlphaKey(0f, 1f) });
            return g;
        }

        /// <summary>
        /// Builds one stopped, non-emitting particle system under the rig root for a layer.
        /// Emission and shape are off because Feed places every particle through Emit. Returns null
        /// when no material exists, which leaves that layer blank.
        /// </summary>
        static ParticleSystem MakeParticles(Transform root, Layer l)
        {
            Material mat = MatOf(l);
            if (mat == null) return null;
            GameObject go = new GameObject("PT_AuraP_" + l.Name);
            go.transform.SetParent(root, false);
            ParticleSystem ps = go.AddComponent<ParticleSystem>();
            // Created stopped and without play-on-awake; particles come only
            // from explicit emits.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            main.loop = true;
            main.playOnAwake = false;
            main.duration = 1f;
            // The layer's Cap bounds the system, matching the top of Feed's clamp.
            main.maxParticles = l.Cap;
            // Simulated in the aura root's space: emitted positions are
            // relative to it, so the particles travel with the circle.
            main.simulationSpace = ParticleSystemSimulationSpace.Custom;
            main.customSimulationSpace = root;
            main.startSize3D = false;
            main.gravityModifier = l.Gravity;
            main.scalingMode = ParticleSystemScalingMode.Hierarchy;
            var emission = ps.emission;
            emission.enabled = false;
            var shape = ps.shape;
            shape.enabled = false;
            // This gradient multiplies each particle's start colour, which Emit sets from Tint.
            var col = ps.colorOverLifetime;
            col.enabled = true;
            col.color = new ParticleSystem.MinMaxGradient(FadeOf(l));
            // Growth is skipped when Grow is within 0.01 of 1. Otherwise size eases from 1× to
            // Grow× over life, so Rain ripples end at 3.2 times their start size.
            if (Mathf.Abs(l.Grow - 1f) > 0.01f)
            {
                var size = ps.sizeOverLifetime;
                size.enabled = true;
                size.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.EaseInOut(0f, 1f, 1f, l.Grow));
            }
            // Spin gives each particle a random turn rate between -Spin and Spin. A zero Spin, as
            // on bubbles and ripples, leaves particles at their start rotation.
            if (l.Spin > 0f)
            {
                var rot = ps.rotationOverLifetime;
                rot.enabled = true;
                rot.z = new ParticleSystem.MinMaxCurve(-l.Spin, l.Spin);
            }
            // The atlas is read as a 4×4 grid. frameOverTime 0 stops the animation, so each glyph
            // keeps whichever tile its random start frame picks for its whole life.
            if (l.Tex == Tex.Glyph && glyph != null)
            {
                var tsa = ps.textureSheetAnimation;
                tsa.enabled = true;
                tsa.mode = ParticleSystemAnimationMode.Grid;
                tsa.animation = ParticleSystemAnimationType.WholeSheet;
                tsa.numTilesX = 4;
                tsa.numTilesY = 4;
                tsa.frameOverTime = new ParticleSystem.MinMaxCurve(0f);
                tsa.startFrame = new ParticleSystem.MinMaxCurve(0f, 15f / 16f);
                tsa.cycleCount = 1;
            }
            var r = go.GetComponent<ParticleSystemRenderer>();
            // Flat layers lie on the ground; the rest face the camera.
            r.renderMode = l.Flat ? ParticleSystemRenderMode.HorizontalBillboard : ParticleSystemRenderMode.Billboard;
            r.sharedMaterial = mat;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;
            r.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
            r.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
            // Caps a particle's on-screen size at the viewport size, so a large billow near the
            // camera is clamped.
            r.maxParticleSize = 1f;
            r.sortingFudge = 8f;
            // The system must be playing for emitted particles to move and age.
            ps.Play(false);
            return ps;
        }

        /// <summary>
        /// Makes a disabled world-space line under the rig root; Line turns it on the first time it
        /// is drawn. Solid lines use the solidLine material and the others use Lines.Material. With
        /// no material it returns null, which Line and Off both accept.
        /// </summary>
        static LineRenderer MakeLine(Transform parent, bool loop, bool solid = false)
        {
            Look_();
            Material m = solid ? solidLine : Lines.Material;
            if (m == null) return null;
            GameObject go = new GameObject("l");
            go.transform.SetParent(parent, false);
            LineRenderer l = go.AddComponent<LineRenderer>();
            l.sharedMaterial = m;
            // The points Line receives are absolute, so moving the root does not move them.
            l.useWorldSpace = true;
            l.loop = loop;
            l.alignment = LineAlignment.View;
            l.textureMode = LineTextureMode.Stretch;
            l.numCapVertices = 2;
            l.numCornerVertices = 1;
            l.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            l.receiveShadows = false;
            l.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
            l.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
            l.enabled = false;
            return l;
        }

        // A fresh rig for a kind, or one back from the pool.
        static Rig Make(Kind kind)
        {
            int i = (int)kind;
            if (pool[i] == null) pool[i] = new Stack<Rig>();
            // A pooled rig whose root was destroyed is dropped and a new one built. A reused rig
            // keeps its lines and systems, and Tick then resets its alpha, ground, radius and
            // height state.
            if (pool[i].Count > 0)
            {
                Rig pooled = pool[i].Pop();
                if (pooled.Root != null)
                {
                    pooled.Root.SetActive(true);
                    return pooled;
                }
            }
            Look look = Array_Find(kind);
            if (look == null) return null;
            GameObject root = new GameObject("PT_AuraLook_" + kind);
            UnityEngine.Object.DontDestroyOnLoad(root);
            Rig rig = new Rig { Look = look, Root = root, Id = root.GetInstanceID() };
            // All ring lines depend on RimAlpha. A look with RimAlpha zero gets no soft, core,
            // wave or arc lines either, whatever their own settings.
            if (look.RimAlpha > 0f)
            {
                rig.Rim = MakeLine(root.transform, true, look.Solid);
                rig.Soft = MakeLine(root.transform, true, look.Solid);
                // The core is always drawn with the non-solid material, even on solid looks.
                if (look.CoreAlpha > 0f) rig.Core = MakeLine(root.transform, true, false);
                if (look.Wave) rig.Wave = MakeLine(root.transform, true, look.Solid);
                if (look.Arcs > 0)
                {
                    rig.Arcs = new LineRenderer[look.Arcs];
                    for (int j = 0; j < look.Arcs; j++) rig.Arcs[j] = MakeLine(root.transform, false, look.Solid);
                }
            }
            if (look.Crown)
            {
                // Three crown lines, with a jitter table of CrownSeg entries per line to match.
                rig.Crown = new LineRenderer[3];
                rig.CrownJitter = new float[3, CrownSeg];
                for (int j = 0; j < rig.Crown.Length; j++) rig.Crown[j] = MakeLine(root.transform, false, false);
            }
            rig.Ps = new ParticleSystem[look.Layers.Length];
            rig.Owed = new float[look.Layers.Length];
            for (int j = 0; j < rig.Ps.Length; j++) rig.Ps[j] = MakeParticles(root.transform, look.Layers[j]);
            if (look.LampIntensity > 0f)
            {
                GameObject lamp = new GameObject("lamp");
                lamp.transform.SetParent(root.transform, false);
                // The lamp sits 1.1 m above the circle's centre and starts dark; Update sets its
                // intensity and range every frame.
                lamp.transform.localPosition = Vector3.up * 1.1f;
                rig.Lamp = lamp.AddComponent<Light>();
                rig.Lamp.type = LightType.Point;
                rig.Lamp.color = look.LampColour;
                rig.Lamp.shadows = LightShadows.None;
                rig.Lamp.intensity = 0f;
            }
            return rig;
        }

        /// <summary>
        /// A linear search of the looks table. It returns null for a kind without an entry, such as
        /// Count, and Make passes that on as no rig.
        /// </summary>
        static Look Array_Find(Kind k)
        {
            for (int i = 0; i < looks.Length; i++)
                if (looks[i].Kind == k) return looks[i];
            return null;
        }

        /// <summary>
        /// Builds every texture and material once. looked is set first, so a failed shader lookup
        /// is not retried, and the materials then stay null.
        /// </summary>
        static void Look_()
        {
            if (looked) return;
            looked = true;
            // GameShaders.Find takes candidate names in order. Additive falls back to the
            // alpha-blended shader, so the check below fails only when the soft shader is missing.
            Shader soft = GameShaders.Find("Legacy Shaders/Particles/Alpha Blended", "Sprites/Default");
            Shader add = GameShaders.Find("Legacy Shaders/Particles/Additive", "Particles/Additive",
                "Mobile/Particles/Additive") ?? soft;
            if (soft == null || add == null)
            {
                LogOnce.Say("[AuraLooks]", "no working particle shader: auras without particles", true);
                return;
            }
            // Paints an n×n mipmapped texture from a function of u and v, both running from -1 to
            // 1 across pixel centres: for n = 32 the first pixel sits at 0.5/32 × 2 - 1 ≈ -0.97.
            // Apply(true, true) builds the mipmaps and drops the CPU copy.
            Texture2D Make(string name, int n, Func<float, float, Color32> paint)
            {
                Texture2D t = new Texture2D(n, n, TextureFormat.RGBA32, true) { name = name };
                t.wrapMode = TextureWrapMode.Clamp;
                t.filterMode = FilterMode.Bilinear;
                Color32[] px = new Color32[n * n];
                for (int y = 0; y < n; y++) for (int x = 0; x < n; x++)
                        px[y * n + x] = paint((x + 0.5f) / n * 2f - 1f, (y + 0.5f) / n * 2f - 1f);
                t.SetPixels32(px);
                t.Apply(true, true);
                UnityEngine.Object.DontDestroyOnLoad(t);
                return t;
            }
            // A round puff whose edge is roughened by two octaves of Perlin noise. The noise also
            // varies the grey from about 215 to 255, and a smoothstep softens the alpha.
            puffTex = Make("PT_AuraPuff", Points, (u, v) =>
            {
                float d = Mathf.Sqrt(u * u + v * v);
                float n = Mathf.PerlinNoise((u + 3.1f) * 2.1f, (v + 7.7f) * 2.1f) * 0.6f
                    + Mathf.PerlinNoise((u + 11f) * 5f, (v + 2f) * 5f) * 0.4f;
                float a = Mathf.Clamp01(1f - (d + (n - 0.5f) * 0.42f));
                a = a * a * (3f - 2f * a);
                byte c = (byte)(215f + 40f * n);
                return new Color32(c, c, c, (byte)(a * 255f));
            });
            // A cloudy billow with a noisy edge, brighter toward its top.
            billowTex = Make("PT_AuraBillow", 96, (u, v) =>
            {
                float d = Mathf.Sqrt(u * u + v * v);
                float n = Mathf.PerlinNoise((u + 5.3f) * 1.7f, (v + 2.9f) * 1.7f) * 0.6f
                    + Mathf.PerlinNoise((u + 9f) * 4.3f, (v + 13f) * 4.3f) * 0.4f;
                // The edge lies where distance plus noise (up to ±0.275) reaches 1, and the alpha
                // fades in over a band 0.35 wide inside it.
                float r = d + (n - 0.5f) * 0.55f;
                float a = Mathf.Clamp01((1f - r) / 0.35f);
                a = a * a * (3f - 2f * a);
                byte c = (byte)(Mathf.Clamp01(Mathf.Lerp(0.52f, 1f, Mathf.Clamp01(0.5f + v * 0.7f + (n - 0.5f) * 0.7f))
                    * Mathf.Lerp(0.78f, 1f, Mathf.Clamp01(d * 1.6f))) * 255f);
                return new Color32(c, c, c, (byte)(a * 255f));
            });
            dotTex = Make("PT_AuraDot", 32, (u, v) =>
            {
                // Quadratic falloff, from an opaque centre to clear at radius 1.
                float a = Mathf.Clamp01(1f - Mathf.Sqrt(u * u + v * v));
                a *= a;
                return new Color32(255, 255, 255, (byte)(a * 255f));
            });
            ringTex = Make("PT_AuraRing", Points, (u, v) =>
            {
                float r = Mathf.Sqrt(u * u + v * v);
                // A band centred at radius 0.8 that fades to nothing 0.13 either side, then
                // smoothstepped.
                float a = Mathf.Clamp01(1f - Mathf.Abs(r - 0.8f) / 0.13f);
                a *= a * (3f - 2f * a);
                return new Color32(255, 255, 255, (byte)(a * 255f));
            });
            Material Mat(Shader sh, Texture2D tex, string name, int queue)
            {
                // Each material starts with a neutral grey _TintColor of 0.5 where the shader has
                // one; Daylight later dims the alpha-blended fog ones.
                Material m = new Material(sh) { name = name, mainTexture = tex, renderQueue = queue };
                if (m.HasProperty("_TintColor")) m.SetColor("_TintColor", new Color(0.5f, 0.5f, 0.5f, 0.5f));
                UnityEngine.Object.DontDestroyOnLoad(m);
                return m;
            }
            // Fog blends softly; the additive materials are for the things
            // that carry their own light.
            blend = Mat(soft, puffTex, "PT_AuraFog", 3005);
            billow = Mat(soft, billowTex, "PT_AuraBillow", 3005);
            // Murk lies on the ground and draws before the other fog.
            murk = Mat(soft, billowTex, "PT_AuraMurk", 3003);
            blendDot = Mat(soft, dotTex, "PT_AuraSolidMote", 3010);
            addPuff = Mat(add, puffTex, "PT_AuraHaze", 3006);
            addDot = Mat(add, dotTex, "PT_AuraMote", 3010);
            addRing = Mat(add, ringTex, "PT_AuraRipple", 3007);
            // White, with alpha falling off across v, so every line fades toward its two long
            // edges; the texture is WaveSamples pixels square.
            lineTex = Make("PT_AuraLine", WaveSamples, (u, v) =>
            {
                float a = Mathf.Clamp01(1f - Mathf.Abs(v));
                a = a * a * (3f - 2f * a);
                return new Color32(255, 255, 255, (byte)(a * 255f));
            });
            // Solid rims use Sprites/Default, which keeps the vertex colours.
            Shader flat = GameShaders.Find("Sprites/Default") ?? soft;
            solidLine = Mat(flat, lineTex, "PT_AuraSolidLine", 3004);
            // _InvFade, where the shader has it, is the soft-particle fade factor; 9 makes
            // particles fade only very close to the geometry they meet.
            foreach (Material m in new[] { blend, billow, murk, blendDot, addPuff, solidLine })
                if (m.HasProperty("_InvFade")) m.SetFloat("_InvFade", 9f);

            // The rune atlas for the glyph layer, when it loads.
            try
            {
                // If loading throws or returns null, glyph stays null and glyph layers draw as
                // dots.
                Texture2D atlas = RunicKin.LoadTexture("rune-atlas");
                if (atlas != null) glyph = Mat(add, atlas, "PT_AuraGlyph", 3010);
            }
            catch (Exception e) { LogOnce.Say("[AuraLooks]", "no rune atlas: " + e.Message, false); }
            // Because this method runs once, the chosen shaders are logged once.
            Plugin.Log?.LogInfo("[AuraLooks] shaders: fog " + soft.name + ", light " + add.name
                + (glyph != null ? ", glyph atlas" : ", no glyph atlas"));
        }

        static Texture2D puffTex;
        static Texture2D billowTex;
        static Texture2D dotTex;
        static Texture2D ringTex;
        static Texture2D lineTex;
        static Material blend, billow, murk, blendDot, addPuff, addDot, addRing, glyph, solidLine;

        static bool looked;

        /// <summary>
        /// Returns the same colour with its alpha replaced and clamped to [0, 1], so products such
        /// as RimAlpha × alpha × GlowK stay in range.
        /// </summary>
        static Color Fade(Color c, float a) { return new Color(c.r, c.g, c.b, Mathf.Clamp01(a)); }

        /// <summary>
        /// Pushes points, width and end colours to a line and enables it. SetPositions gets the
        /// whole shared buffer, but only count entries are used. Null lines are skipped, so a
        /// missing material just leaves that part undrawn.
        /// </summary>
        static void Line(LineRenderer l, Vector3[] pts, int count, float width, Color a, Color b)
        {
            if (l == null) return;
            l.positionCount = count;
            l.SetPositions(pts);
            l.startWidth = l.endWidth = width;
            l.startColor = a;
            l.endColor = b;
            if (!l.enabled) l.enabled = true;
        }

        /// <summary>
        /// Disables a line only when it is enabled, so hiding an already hidden line does nothing.
        /// </summary>
        static void Off(LineRenderer l) { if (l != null && l.enabled) l.enabled = false; }

        // Ground heights around a circle: the whole ring at first, then ten
        // casts a frame. Until the first ring is in, everything reads at feet
        // level, as a flat ring would.
        static readonly Vector3[] ring = new Vector3[Points];
        /// <summary>
        /// Shared scratch buffers for one arc of 10 points and one crown line of 14. Each draw
        /// fills the buffer before using it, so no state is kept between draws.
        /// </summary>
        static readonly Vector3[] arc = new Vector3[10];
        static readonly Vector3[] crown = new Vector3[14];

        /// <summary>
        /// Fills rig.H. Off the terrain, the ring is flat at c.y + 0.2. On terrain, the first call
        /// samples all 64 angles and later calls refresh 10 in turn, renewing the whole ring every
        /// 6.4 frames. A sample with no ground reading falls back to c.y + 0.2; found ground gets
        /// GrassClear added.
        /// </summary>
        static void Heights(Rig rig, Vector3 c, float r, bool flat)
        {
            if (flat)
            {
                // Off the terrain: the ring stays at the feet.
                for (int i = 0; i < Points; i++) rig.H[i] = c.y + 0.2f;
                rig.HeightsReady = true;
                return;
            }
            ZoneSystem zs = ZoneSystem.instance;
            int n = rig.HeightsReady ? 10 : Points;
            for (int k = 0; k < n; k++)
            {
                int i = rig.Roll;
                rig.Roll = (rig.Roll + 1) % Points;
                // Sample i sits at i/64 of a turn; i = 16 is a quarter turn, along +z.
                float a = i / (float)Points * Mathf.PI * 2f;
                Vector3 p = c + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * r;
                float g;
                rig.H[i] = zs != null && zs.GetGroundHeight(p, out g) ? g + GrassClear : c.y + 0.2f;
            }
            rig.HeightsReady = true;
        }

        // Height of the ring at any angle, by interpolation between samples.
        static float HeightAt(Rig rig, float angle)
        {
            // The angle is first wrapped into one turn, so negative or large angles from moving
            // arcs still read the right samples. An angle of 1.0 rad gives f ≈ 10.19, which blends
            // H[10] and H[11] by 0.19; index 63 wraps to 0.
            float f = Mathf.Repeat(angle / (Mathf.PI * 2f), 1f) * Points;
            int i = (int)f;
            return Mathf.Lerp(rig.H[i % Points], rig.H[(i + 1) % Points], f - i);
        }

        // The ground at a point, and whether the point stands clear of the
        // terrain (more than 0.4 m above it), in which case it is its own ground.
        static float GroundUnder(Vector3 p, out bool flat)
        {
            // No ZoneSystem, or no ground reading, also counts as flat and returns the point's own
            // height.
            ZoneSystem zs = ZoneSystem.instance;
            float g;
            if (zs == null || !zs.GetGroundHeight(p, out g)) { flat = true; return p.y; }
            // A point 0.5 m above the ground is flat and returns p.y; a point 0.3 m above it
            // returns the ground height g.
            flat = p.y - g > 0.4f;
            return flat ? p.y : g;
        }

        /// <summary>
        /// Draws the rim, soft band, core, arcs and wave for one rig at centre c and radius r,
        /// scaled by alpha. Heights runs first because every line below reads rig.H. The shared
        /// ring buffer is filled once for rim, soft and core, and is then overwritten by the wave
        /// last.
        /// </summary>
        static void DrawRim(Rig rig, Vector3 c, float r, bool flat, float alpha)
        {
            Look k = rig.Look;
            float t = Time.time;
            // The crown's rim always follows the terrain.
            Heights(rig, c, r, flat && !k.Crown);
            // The pulse runs at 1.15 rad/s, offset by each rig's Id so neighbouring circles are
            // out of phase. With Breathe 0.1 the factor moves between 0.8 and 1.
            float breathe = 1f - k.Breathe + k.Breathe * Mathf.Sin(t * 1.15f + rig.Id * 0.01f);

            float a = alpha * breathe;
            for (int i = 0; i < Points; i++)
            {
                float ang = i / (float)Points * Mathf.PI * 2f;
                ring[i] = new Vector3(c.x + Mathf.Cos(ang) * r, rig.H[i], c.z + Mathf.Sin(ang) * r);
            }
            // Solid rims stay their own colour; the others are lifted toward white.
            float lift = k.Solid ? 0f : 0.35f, boost = k.Solid ? 1f : GlowK;
            Color edge = Fade(Color.Lerp(k.Colour, Color.white, lift), k.RimAlpha * a * boost);
            Line(rig.Rim, ring, Points, k.RimWidth, edge, edge);
            // The soft band is neither lifted toward white nor scaled by daylight.
            Color soft = Fade(k.Colour, k.SoftAlpha * a);
            Line(rig.Soft, ring, Points, k.SoftWidth, soft, soft);
            if (rig.Core != null)
            {
                Color core = Fade(Color.Lerp(k.Colour, Color.white, 0.55f), k.CoreAlpha * a * GlowK);
                Line(rig.Core, ring, Points, 0.04f, core, core);
            }

            if (rig.Arcs != null)
            {
                for (int i = 0; i < rig.Arcs.Length; i++)
                {
                    // Arcs are spread evenly around the ring and all turn together at ArcSpeed.
                    // Steadfast's four arcs have no speed, so they sit still at 0, 90, 180 and 270
                    // degrees.
                    float start = t * k.ArcSpeed + i * Mathf.PI * 2f / rig.Arcs.Length;
                    for (int j = 0; j < 10; j++)
                    {
                        // Each arc's 10 points cover ArcSpan radians and take their heights from
                        // HeightAt, 0.02 m above the rim. The colour runs from a faint 0.18 tail
                        // to ArcAlpha at the far end.
                        float ang = start + j / 9f * k.ArcSpan;
                        arc[j] = new Vector3(c.x + Mathf.Cos(ang) * r, HeightAt(rig, ang) + 0.02f, c.z + Mathf.Sin(ang) * r);
                    }
                    Line(rig.Arcs[i], arc, 10, k.ArcWidth, Fade(k.Colour, 0.18f * a),
                        Fade(Color.Lerp(k.Colour, Color.white, k.Solid ? 0.55f : 0.5f), k.ArcAlpha * a));
                }
            }

            // A slow wave travelling from the centre out to the edge.
            if (rig.Wave != null)
            {
                // phase runs from 0 to 1 every 3.4 s. The ring grows from 0.4 m to r and its alpha
                // follows sin(phase·π), so it is brightest halfway; 1.7 s in, on an 8 m circle, it
                // is 4.2 m out.
                float phase = Mathf.Repeat(t / 3.4f, 1f);
                float wave = Mathf.Lerp(0.4f, r, phase);
                for (int i = 0; i < Points; i++)
                {
                    float ang = i / (float)Points * Mathf.PI * 2f;
                    ring[i] = new Vector3(c.x + Mathf.Cos(ang) * wave,
                        WaveHeight(i, c, wave, flat), c.z + Mathf.Sin(ang) * wave);
                }
                Color w = Fade(k.Colour, 0.3f * a * Mathf.Sin(phase * Mathf.PI));
                Line(rig.Wave, ring, Points, 0.09f, w, w);
            }
        }

        // Ground height at radius wr for point i, sampled separately from the
        // rim circle and only again when the wave or centre moves.
        static readonly float[] waveH = new float[16];
        /// <summary>
        /// Holds the key for the samples now in waveH. When the key built from the wave radius and
        /// the centre's x and z changes, all 16 samples are taken again. The cache is static, so it
        /// is shared by every rig.
        /// </summary>
        static float waveAt = -1f;
        /// <summary>
        /// Off the terrain, the wave sits flat at c.y + 0.08. On terrain, the 64 ring points read
        /// 16 samples: point i maps to i × 16/64, so point 6 blends waveH[1] and waveH[2] half and
        /// half.
        /// </summary>
        static float WaveHeight(int i, Vector3 c, float wr, bool flat)
        {
            if (flat) return c.y + 0.08f;
            if (!Mathf.Approximately(waveAt, wr + c.x * 7f + c.z * 13f))
            {
                waveAt = wr + c.x * 7f + c.z * 13f;
                ZoneSystem zs = ZoneSystem.instance;
                for (int j = 0; j < 16; j++)
                {
                    float a = j / 16f * Mathf.PI * 2f;
                    Vector3 p = c + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * wr;
                    float g;
                    waveH[j] = zs != null && zs.GetGroundHeight(p, out g) ? g + GrassClear : c.y + 0.2f;
                }
            }
            float f = i / (float)Points * 16f;
            int b = (int)f;
            return Mathf.Lerp(waveH[b % 16], waveH[(b + 1) % 16], f - b);
        }

        /// <summary>
        /// Turns off every ring line a rig may have. Crown lines are turned off by the callers that
        /// handle the crown.
        /// </summary>
        static void HideRim(Rig rig)
        {
            Off(rig.Rim);
            Off(rig.Soft);
            Off(rig.Core);
            Off(rig.Wave);
            if (rig.Arcs != null) for (int i = 0; i < rig.Arcs.Length; i++) Off(rig.Arcs[i]);
        }

        /// <summary>
        /// Draws three crackling arcs around the head. Each covers 1.1π radians at a radius of 0.42
        /// ± 0.11 m, turns at its own rate (0.9, 1.3 and 1.7 rad/s), and starts 2.1 rad further on
        /// than the one before.
        /// </summary>
        static void DrawCrown(Rig rig, Vector3 head, float alpha)
        {
            Look k = rig.Look;
            float t = Time.time;
            // The crackle jitters a few times a second rather than every frame.
            if (t >= rig.NextJitter)
            {
                rig.NextJitter = t + 0.11f;
                for (int j = 0; j < rig.Crown.Length; j++)
                    for (int i = 0; i < 14; i++) rig.CrownJitter[j, i] = UnityEngine.Random.Range(-0.11f, 0.11f);
            }
            for (int j = 0; j < rig.Crown.Length; j++)
            {
                float start = t * (0.9f + j * 0.4f) + j * 2.1f, sweep = Mathf.PI * 1.1f;
                for (int i = 0; i < 14; i++)
                {
                    float ang = start + i / 13f * sweep, r = 0.42f + rig.CrownJitter[j, i];
                    // Each point's height takes the jitter of the point three places further
                    // along, scaled by 1.2, so a point's vertical wobble differs from its radial
                    // one.
                    crown[i] = head + new Vector3(Mathf.Cos(ang) * r, rig.CrownJitter[j, (i + 3) % 14] * 1.2f, Mathf.Sin(ang) * r);
                }
                // The colour is lifted 40% toward white, and each line fades from a nearly clear
                // tail at 0.1 × alpha to 0.75 × alpha.
                Color c = Fade(Color.Lerp(k.Colour, Color.white, 0.4f), 0.75f * alpha);
                Line(rig.Crown[j], crown, 14, 0.035f, Fade(c, 0.1f * alpha), c);
            }
        }

        /// <summary>
        /// One EmitParams reused by every Emit call; each call sets every field it relies on before
        /// emitting.
        /// </summary>
        static ParticleSystem.EmitParams ep;

        // Live rigs by player and kind, and pooled rigs per kind.
        static readonly Dictionary<long, Rig> rigs = new Dictionary<long, Rig>();
        /// <summary>
        /// pool holds released rigs per kind index, created on first need. gone collects the keys
        /// Tick releases, because rigs cannot be changed while it is being enumerated.
        /// </summary>
        static readonly Stack<Rig>[] pool = new Stack<Rig>[KindCount];
        static readonly List<long> gone = new List<long>();

        /// <summary>
        /// Places and launches one particle for a layer. Size is drawn first because the pull-in
        /// depends on it. Head layers start beside the owner's head. Other layers pick a radial
        /// distance from the layer's band, pull it inside the rim, fade it near the centre when
        /// Clear is set, and set it on the ground plus the layer's lift.
        /// </summary>
        static void Emit(Rig rig, Look k, Layer l, ParticleSystem ps, Vector3 centre, float r, bool flat, Player owner)
        {
            ZoneSystem zs = ZoneSystem.instance;
            float size = UnityEngine.Random.Range(l.Size.x, l.Size.y);
            // With ScaleR, circles larger than 6 m enlarge particles by (r/6)^0.75, kept between 1
            // and 2.2. At r = 12 that is about 1.68; at 6 m or less it stays 1; the cap is reached
            // near 17 m.
            if (l.ScaleR) size *= Mathf.Clamp(Mathf.Pow(r / 6f, 0.75f), 1f, 2.2f);
            float ang = UnityEngine.Random.value * Mathf.PI * 2f;
            Vector3 outward = new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang));
            Vector3 p;
            float rem = 1f;
            if (l.AtHead)
            {
                // Anywhere around the head, offset outward so a spark passes
                // beside it rather than through it.
                p = HeadOf(owner) + outward * UnityEngine.Random.Range(0.1f, 0.5f) + Vector3.up * UnityEngine.Random.Range(-0.08f, 0.2f);
            }
            else
            {
                float t = UnityEngine.Random.value;
                float inner = Mathf.Clamp01(l.Inner), outer = Mathf.Clamp(l.Outer, inner, 1f);
                // The square root of a lerp between squares spreads points evenly by area over
                // [inner, outer]. With inner 0 and t = 0.25, f is 0.5.
                float f = Mathf.Sqrt(Mathf.Lerp(inner * inner, outer * outer, t));
                // Edge leans the point toward a band a quarter of R wide at
                // the outer limit.
                float of = Mathf.Lerp(Mathf.Max(inner, outer - 0.25f), outer, t);
                // Edge blends the two placements: 0 uses the area spread and 1 uses the outer
                // band. RuneVeil glyphs, with inner 0.93 and Edge 1, land between 0.93 and 1 of R
                // before the pull-in.
                float rr = Mathf.Lerp(f, of, l.Edge) * r;
                // Pull inside the ring, so the blob's outer edge and its drift
                // stay inside the circle it is shown on.
                rr = Mathf.Min(rr, Mathf.Max(0f, r - size * l.Grow * 0.33f - l.Side * (l.Life.x + l.Life.y) * 0.2f));
                // Clear fades particles inside Clear × R, scaling alpha from 0.45 at the centre to
                // 1 at that radius. Plague billows on a 10 m circle clear 1.2 m, so a billow at
                // 0.6 m keeps 0.725 of its alpha.
                if (l.Clear > 0f) rem = Mathf.Lerp(0.45f, 1f, Mathf.Clamp01(rr / (l.Clear * r)));
                p = centre + outward * rr;
                float g;
                // Each particle sits on the ground under its own point, unless the circle is flat
                // or no ground is found, in which case it takes the centre's height.
                p.y = flat || zs == null || !zs.GetGroundHeight(p, out g) ? centre.y : g;
                p.y += (l.LiftMax > 0f ? UnityEngine.Random.Range(l.Lift, l.LiftMax) : l.Lift) + 0.05f;
            }
            // Velocity sums four parts: a random sideways part up to Side, an upward part from the
            // Up range, Out along the point's own direction, and Swirl at right angles to it.
            // Malice's negative Out draws its murk and mist inward.
            Vector2 side = UnityEngine.Random.insideUnitCircle * l.Side;
            Vector3 up = new Vector3(side.x, UnityEngine.Random.Range(l.Up.x, l.Up.y), side.y)
                + outward * l.Out + Vector3.Cross(Vector3.up, outward) * l.Swirl;
            // World points into the aura root's space.
            ep.position = p - rig.Root.transform.position;
            ep.velocity = up;
            ep.startLifetime = UnityEngine.Random.Range(l.Life.x, l.Life.y);
            ep.startSize = size;
            Color c = l.Tint;
            c.a *= rem;
            ep.startColor = c;
            // The start rotation is uniform within ±Rot degrees.
            ep.rotation = UnityEngine.Random.Range(-l.Rot, l.Rot);
            ep.applyShapeToPosition = false;
            ps.Emit(ep, 1);
        }

        /// <summary>
        /// Returns a point 0.35 m above the head transform, or 2.1 m above the feet when the player
        /// has no head; a null player gives the world origin.
        /// </summary>
        static Vector3 HeadOf(Player p)
        {
            return p != null && p.m_head != null ? p.m_head.position + Vector3.up * 0.35f
                : p != null ? p.transform.position + Vector3.up * 2.1f : Vector3.zero;
        }

        /// <summary>
        /// Tops up each layer toward its target count, which is PerM2 × πr², rounded and clamped to
        /// [Min, Cap]: Plague billows on a 6 m circle want 0.6 × 113.1 ≈ 68. Particles are owed at
        /// want divided by mean life per second, 3.5 times faster while below 40% of want. At most
        /// 8 are emitted a frame.
        /// </summary>
        static void Feed(Rig rig, Vector3 centre, float r, bool flat, float dt)
        {
            Look k = rig.Look;
            float area = Mathf.PI * r * r;
            for (int i = 0; i < rig.Ps.Length; i++)
            {
                ParticleSystem ps = rig.Ps[i];
                if (ps == null) continue;
                Layer l = k.Layers[i];
                // How many particles the layer wants for this circle.
                int want = Mathf.Clamp(Mathf.RoundToInt(l.PerM2 * area), l.Min, l.Cap);
                int have = ps.particleCount;
                // A layer at or over its target stops and drops any owed fraction, so it does not
                // burst later. With PerM2 0, as on the crown's static, the target is simply Min.
                if (have >= want) { rig.Owed[i] = 0f; continue; }
                // A layer below 40% of what it wants fills three and a half
                // times faster, so a new circle fills within about one lifetime.
                float mean = (l.Life.x + l.Life.y) * 0.5f;
                // For those billows, a mean life of 7.25 s gives 68/7.25 ≈ 9.4 a second, or about
                // 32.8 while under 27 particles. At 60 frames a second that is one emit about
                // every second frame, with the fraction carried in Owed.
                rig.Owed[i] += want / mean * (have < want * 0.4f ? 3.5f : 1f) * dt;
                int emit = Mathf.Min((int)rig.Owed[i], 8);
                rig.Owed[i] -= emit;
                for (int n = 0; n < emit; n++) Emit(rig, k, l, ps, centre, r, flat, rig.Owner);
            }
        }

        /// <summary>
        /// Does one frame's work for one rig of one player: fades alpha, keeps the radius, moves
        /// the root, and draws the rim, crown and lamp. Particles are fed only while the aura is
        /// on, so a switched-off circle fades out and its last particles die away.
        /// </summary>
        static void Update(Rig rig, Player p, bool on, float radius, bool aloft, Vector3 at, bool flat, float ground, float dt)
        {
            Look k = rig.Look;
            rig.Owner = p;
            // Alpha rises over 0.5 s and falls over 0.7 s, so at 60 fps a rig turning on gains
            // 0.033 a frame. The aloft fade takes 0.3 s and rises only while the aura is on.
            rig.Alpha = Mathf.MoveTowards(rig.Alpha, on ? 1f : 0f, dt / (on ? 0.5f : 0.7f));
            rig.Aloft = aloft; rig.AloftAlpha = Mathf.MoveTowards(rig.AloftAlpha, aloft && on ? 1f : 0f, dt / 0.3f);
            if (on)
            {
                // Radius moves under 0.04 m are ignored, so tiny changes leave the height samples
                // alone. While off, the last radius is kept so the fading circle stays its size.
                if (Mathf.Abs(rig.Radius - radius) > 0.04f)
                {
                    // A big change in radius resamples the whole ring.
                    rig.HeightsReady = rig.Radius > 0f && Mathf.Abs(rig.Radius - radius) < 0.4f;
                    rig.Radius = radius;
                }
                rig.OffAt = -1f;
            }
            else if (rig.OffAt < 0f) rig.OffAt = Time.time;
            float r = rig.Radius;
            // A rig that has no radius has nothing to draw.
            if (r <= 0f) return;

            // The ground height eases toward the current reading by the factor 1 - e^(-8dt), about
            // 0.125 at 60 fps, which does not depend on frame rate, so steps and slopes move the
            // circle smoothly.
            rig.GroundY = Mathf.Lerp(rig.GroundY, ground, 1f - Mathf.Exp(-dt * 8f));
            // The circle follows its wearer.
            Vector3 centre = new Vector3(at.x, rig.GroundY, at.z);
            rig.At = at;
            // The root always has identity rotation, which is what lets Emit convert world points
            // to root space by subtraction alone.
            rig.Root.transform.SetPositionAndRotation(centre, Quaternion.identity);

            if (k.RimAlpha > 0f)
            {
                // The crown's rim shows only while aloft.
                float vis = k.Crown ? rig.AloftAlpha * rig.Alpha : rig.Alpha;
                // Below 0.003 the lines are hidden instead of being drawn nearly clear.
                if (vis > 0.003f) DrawRim(rig, k.Crown ? centre : new Vector3(at.x, centre.y, at.z), r, flat, vis);
                else HideRim(rig);
            }
            if (rig.Crown != null)
            {
                // The crown draws whenever the aura is visible, not only while aloft, and it needs
                // a player to find the head.
                if (rig.Alpha > 0.003f && p != null) DrawCrown(rig, HeadOf(p), rig.Alpha);
                else foreach (LineRenderer c in rig.Crown) Off(c);
            }
            if (rig.Lamp != null)
            {
                // Lamp intensity follows the fade with a slow flicker between 0.84 and 1 of
                // LampIntensity, and its range reaches 15% past the rim.
                rig.Lamp.intensity = k.LampIntensity * rig.Alpha * (0.92f + 0.08f * Mathf.Sin(Time.time * 1.7f));
                rig.Lamp.range = r * 1.15f;
            }
            if (on && rig.Ps.Length > 0) Feed(rig, centre, r, flat, dt);
        }

        /// <summary>
        /// Each frame: update the fog tint, mark all rigs dead, walk every player and draw each
        /// kind that is on or still fading, then release rigs no player kept live. Rigs are keyed
        /// by the player's instance id shifted left 8 bits, ORed with the kind index, so one
        /// player's kinds share a prefix.
        /// </summary>
        static void Tick()
        {
            if (ZNet.instance == null) return;
            Daylight();
            GameCamera cam = GameCamera.instance;
            float dt = Time.deltaTime;

            // Every rig is dead until a player shows it live below.
            foreach (KeyValuePair<long, Rig> kv in rigs) kv.Value.Live = false;
            foreach (Player p in Player.GetAllPlayers())
            {
                if (p == null || p.m_nview == null || !p.m_nview.IsValid()) continue;
                ZDO z = p.m_nview.GetZDO();
                if (z == null) continue;
                // Dead players show nothing. Players with an empty mask and no rig left are
                // skipped before any further reads.
                int mask = p.IsDead() ? 0 : z.GetInt(MaskKey, 0);
                if (mask == 0 && !Has(p)) continue;
                // Circles 70 m or more from the camera are switched off.
                if (cam != null && (cam.transform.position - p.transform.position).sqrMagnitude >= 70f * 70f) mask = 0;
                Vector3 at = p.transform.position;
                // The ground and the flat test are worked out once per player and shared by all of
                // its kinds.
                float ground = GroundUnder(at, out bool flat);
                bool aloft = (mask & AloftBit) != 0;
                long pid = (long)p.GetInstanceID() << 8;
                for (int i = 0; i < KindCount; i++)
                {
                    bool on = (mask & (1 << i)) != 0;
                    float radius = on ? z.GetFloat(RadiusKeys[i], 0f) : 0f;
                    // A radius of 0.1 m or less counts as off, even when the bit is set.
                    if (radius <= 0.1f) on = false;
                    long key = pid | (uint)i;
                    rigs.TryGetValue(key, out Rig stale);
                    // Kinds that are off and have no rig are skipped. Kinds that are off but still
                    // have a rig keep updating so they can fade.
                    if (!on && stale == null) continue;
                    if (stale == null)
                    {
                        stale = Make((Kind)i);
                        if (stale == null) continue;
                        rigs[key] = stale;
                        // A new or pooled rig starts invisible, at the current ground and radius,
                        // with its ring due for a full sampling.
                        stale.Alpha = 0f; stale.GroundY = ground; stale.Radius = radius; stale.Roll = 0; stale.HeightsReady = false;
                    }
                    stale.Live = true;
                    stale.On = on;
                    Update(stale, p, on, radius, aloft, at, flat, ground, dt);
                    // Once a rig has been off longer than its longest particle life plus 0.2 s, it
                    // is no longer kept live and is released below. A rig switched back on before
                    // then carries on where it was.
                    if (!on && Time.time - stale.OffAt > MaxLife(stale)) stale.Live = false;
                }
            }

            // Rigs nobody showed this frame go back to the pool.
            gone.Clear();
            foreach (KeyValuePair<long, Rig> kv in rigs) if (!kv.Value.Live) gone.Add(kv.Key);
            for (int i = 0; i < gone.Count; i++) Release(gone[i]);
        }

        /// <summary>
        /// Tells whether this player still has a rig of any kind, so a player whose mask fell to
        /// zero keeps updating its fading rigs.
        /// </summary>
        static bool Has(Player p)
        {
            long pid = (long)p.GetInstanceID() << 8;
            for (int i = 0; i < KindCount; i++) if (rigs.ContainsKey(pid | (uint)i)) return true;
            return false;
        }

        /// <summary>
        /// Returns the longest particle life in the look, at least 1 s, plus 0.2 s. Plague's
        /// longest, 9 s, gives 9.2 s. Crown's static lives at most 0.6 s, so it gives 1.2 s.
        /// </summary>
        static float MaxLife(Rig rig)
        {
            float v = 1f;
            foreach (Layer l in rig.Look.Layers) v = Mathf.Max(v, l.Life.y);
            return v + 0.2f;
        }

        // Returns a rig to its pool instead of destroying it, so its lines,
        // lamp and particle systems are built once.
        static void Release(long key)
        {
            // The key must be in rigs; Tick passes only keys it has just collected from it.
            Rig rig = rigs[key];
            rigs.Remove(key);
            // Particles are cleared at once and the root is deactivated, so a reused rig starts
            // empty. Its state is reset to match a freshly built rig, and it goes onto the pool
            // for its own kind.
            foreach (ParticleSystem ps in rig.Ps) if (ps != null) ps.Clear(false);
            HideRim(rig);
            if (rig.Crown != null) foreach (LineRenderer c in rig.Crown) Off(c);
            if (rig.Lamp != null) rig.Lamp.intensity = 0f;
            rig.Root.SetActive(false);
            rig.Owner = null;
            rig.Alpha = 0f; rig.AloftAlpha = 0f; rig.On = false; rig.OffAt = -1f;
            rig.Radius = -1f; rig.HeightsReady = false; rig.Live = false;
            int i = (int)rig.Look.Kind;
            if (pool[i] == null) pool[i] = new Stack<Rig>();
            pool[i].Push(rig);
        }

        /// <summary>
        /// Builds the materials if needed and reports whether the fog and additive mote materials
        /// both exist and their shaders are supported on this device.
        /// </summary>
        public static bool ShadersFine { get { Look_(); return blend != null && blend.shader.isSupported && addDot != null && addDot.shader.isSupported; } }

        /// <summary>
        /// The snapshot Read returns. Far describes the last particle found past the allowed reach;
        /// MinReach stays at float.MaxValue when the rig exists but has no particles.
        /// </summary>
        public struct Probe
        {
            public bool Exists;
            public int Id;
            public float Radius, Alpha;
            public int Particles, Systems, Alive;
            public string Materials, Far;
            public float MaxReach, MinReach;
        }

        /// <summary>Diagnostics for one rig: particle counts, materials, and
        /// how far the particles reach from the circle's axis compared with
        /// its radius.</summary>
        public static Probe Read(Player p, Kind k)
        {
            Probe probe = default;
            // A player without a rig of that kind gives an empty probe, with Exists false.
            if (p == null || !rigs.TryGetValue(((long)p.GetInstanceID() << 8) | (uint)k, out Rig rig)) return probe;
            probe.Exists = rig.Root != null && rig.Root.activeInHierarchy;
            probe.Id = rig.Id;
            probe.Radius = rig.Radius;
            probe.Alpha = rig.Alpha;
            StringBuilder m = new StringBuilder();
            probe.MinReach = float.MaxValue;
            // One 256-slot buffer is read per system, so only the first 256 particles count toward
            // reach; every Cap in the looks table is 90 or less.
            ParticleSystem.Particle[] buf = new ParticleSystem.Particle[256];
            foreach (ParticleSystem ps in rig.Ps)
            {
                if (ps == null) continue;
                probe.Systems++;
                if (ps.isPlaying) probe.Alive++;
                probe.Particles += ps.particleCount;
                ParticleSystemRenderer r = ps.GetComponent<ParticleSystemRenderer>();
                Material mat = r != null ? r.sharedMaterial : null;
                m.Append(mat == null ? "no material; "
                    : mat.name + "=" + (mat.shader != null ? mat.shader.name + (mat.shader.isSupported ? "" : " UNSUPPORTED") : "no shader") + "; ");
                int n = ps.GetParticles(buf);
                for (int i = 0; i < n; i++)
                {
                    // Positions are in the root's simulation space, so dropping y leaves the
                    // horizontal distance from the circle's axis.
                    Vector3 v = buf[i].position;
                    v.y = 0f;
                    float d = v.magnitude, half = buf[i].GetCurrentSize(ps) * 0.5f;
                    probe.MaxReach = Mathf.Max(probe.MaxReach, d + half * 0.6f);
                    probe.MinReach = Mathf.Min(probe.MinReach, d);
                    // A particle counts as far when its distance plus 0.6 of its half size passes
                    // 1.05 R + 0.05 m, which on a 5 m circle means beyond 5.3 m.
                    if (d + half * 0.6f > probe.Radius * 1.05f + 0.05f)
                        probe.Far = ps.name + " d=" + d.ToString("0.0") + " half=" + half.ToString("0.00") + " v=" + buf[i].velocity.ToString("F2");
                }
            }
            if (rig.Rim != null)
                m.Append(rig.Rim.sharedMaterial != null ? "rim=" + rig.Rim.sharedMaterial.name
                    + (rig.Rim.sharedMaterial.shader.isSupported ? "" : " UNSUPPORTED") : "rim=no material");
            probe.Materials = m.ToString();
            return probe;
        }
    }
}
