/*
 * Runs the tar and ice ground patches and the monster riders that go with them. One persistent
 * Host object ticks every patch in Ground.Patches each frame and drops those whose Tick returns
 * false; it then updates what the local player feels and runs the slower shoe and burning-body
 * checks. A patch is built by Show, ages in Tick until Go stamps GoneAt and starts its fade, and
 * is torn down by Remove. The Harmony patches do two jobs. Some read Ground.InTar and
 * Ground.OnSheet to slow the local player, stop running and shorten dodges. Others send fire
 * damage, fire projectiles, fiery melee swings and Pitchfire attack starts into Ground.FireAt or
 * LightOwn, and give monsters haste, curved approaches, hunter bonus damage and revenant falls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    // Ground zones and monster riders.
    //
    // Tar pool: a patch on the ground that slows anything planted in it and
    // stops it running. Fire reaching the tar sets it alight, and a lit pool
    // burns whatever stands in it once a second until it goes out.
    // Ice sheet: a walkable patch that shortens the local player's dodge and
    // shatters when it runs out or melts.
    // Pitchfire: a monster carrying the fuse lights tar when it starts an attack.

    public static partial class RarityMods4
    {
        public static partial class Fresh
        {
            public static partial class Ground
            {
                // A patch of tar or ice: a mesh laid over the terrain under it,
                // held a little above the ground so it never z-fights, and for
                // ice a walkable collider of the same shape.
                public sealed partial class Patch
                {
                    /// <summary>
                    /// Both are Time.time stamps and hold -1 until set. Tick measures the
                    /// fuse-and-burn span from LitAt and the fade from GoneAt, which only Go
                    /// writes.
                    /// </summary>
                    public float LitAt = -1f, GoneAt = -1f;
                    /// <summary>
                    /// Fractions of the radius for each concentric vertex ring in Build; the last
                    /// one, 1, is the outline. With a radius of 4 and Shape(a) of 1, the rings sit
                    /// at 1.2, 2.4, 3.4 and 4.
                    /// </summary>
                    static readonly float[] rings = { 0.30f, 0.60f, 0.85f, 1f };

                    /// <summary>
                    /// Ends a patch at most once: the Going check makes any later call return at
                    /// once. The melt flag only chooses which ice flourish plays.
                    /// </summary>
                    internal void Go(bool melt)
                    {
                        if (Going) return;
                        GoneAt = Time.time;
                        melted = melt;

                        // The ice collider leaves IceFloors and stops working at once, so a fading
                        // sheet can no longer be stood on while its mesh sinks away.
                        if (floor != null) { Fresh.Ground.IceFloors.Remove(floor); floor.enabled = false; }
                        if (ring != null) { ring.FadeOut(); ring = null; }           // the dot goes now
                        if (flames != null) { UnityEngine.Object.Destroy(flames); flames = null; }
                        // The teardown above runs even when nothing is drawn; only the flourish
                        // below needs Draws.
                        if (!Draws) return;

                        // A solid shatters into chunks; a melt adds steam.
                        if (Type == 2)
                        {
                            if (melt)
                            {
                                RarityMods2.Vfx.Sized(Centre + Vector3.up * 0.2f, Radius * 0.6f,
                                    "vfx_ice_destroyed", "vfx_iceblocker_destroyed", "vfx_ice_hit");
                                RarityMods2.Vfx.Sound(Centre, "sfx_ice_destroyed", "sfx_ice_hit");
                                RarityMods2.Vfx.Play(Centre + Vector3.up * 0.3f, "fx_FoodSteam", "vfx_spawn_small");
                            }
                            else
                            {
                                RarityMods2.Vfx.Sized(Centre + Vector3.up * 0.2f, Radius * 0.6f,
                                    "vfx_ice_destroyed", "vfx_iceblocker_destroyed", "vfx_ice_hit");
                                RarityMods2.Vfx.Sound(Centre, "sfx_ice_destroyed", "sfx_ice_hit");
                            }
                        }
                    }

                    /// <summary>
                    /// Returns false only once the fade has finished and Remove has run, which
                    /// tells Host.Update to drop the patch from Patches.
                    /// </summary>
                    internal bool Tick()
                    {
                        float now = Time.time;
                        // A patch runs out when its time is up, or, once lit, when
                        // the fuse and the burn have passed; it is dropped once faded.
                        if (!Going && (Lit ? now - LitAt >= Tunables.Of("tarred.fuse") + Tunables.Of("tarred.burns")
                                           : Age >= Lasts)) Go(false);   // just ran out
                        // The patch is removed FadeFor seconds after Go, so the shrink in Animate
                        // has finished first.
                        if (Going && now - GoneAt >= FadeFor) { Remove(); return false; }
                        if (Lit && !Going)
                        {
                            // The spread flag limits each fire to one call to Spread. That call
                            // comes pitchfire.spread seconds after lighting.
                            if (!spread && now - LitAt >= Tunables.Of("pitchfire.spread"))
                            {
                                spread = true;                       // one spread per fire
                                Fresh.Ground.Spread(this);
                            }
                            if (Burns)
                            {
                                // The burning flag makes the fire telegraph appear only once, on
                                // the first tick that Burns holds. That telegraph lasts
                                // tarred.burns seconds.
                                if (!burning)
                                {
                                    burning = true;                  // the dot only once it is lit
                                    if (Fresh.Draws)
                                        ring = GroundTelegraph.Zone(Centre, Radius * 0.92f,
                                            Tunables.Of("tarred.burns"), DangerTheme.Fire, 0f, GlowKind.Area);
                                }
                                // Scorch runs at most once a second. nextBurn moves a full second
                                // past now, so a late frame delays the next scorch rather than
                                // doubling it.
                                if (now >= nextBurn) { nextBurn = now + 1f; Scorch(); }
                            }
                        }
                        // Animate runs on every live tick, including during the fade, so the patch
                        // keeps growing or sinking.
                        Animate(now);
                        return true;
                    }

                    // Everything standing in a burning patch is scorched: players,
                    // tamed creatures and the players' side take the patch's bite,
                    // anything else a share of its own max health.
                    void Scorch()
                    {
                        // Around gathers coarsely with half a metre of slack, and Holds then tests
                        // the exact patch shape. ToArray takes a snapshot, so damage dealt inside
                        // the loop works on a fixed list.
                        foreach (Character c in RarityMods2.Around(Centre, Radius + 0.5f).ToArray())
                        {
                            if (c == null || c.IsDead() || !Holds(c.transform.position)) continue;
                            // Only the peer that owns a creature damages it, so one burn is dealt
                            // once and not once per peer.
                            if (!RarityMods2.Owner(c)) continue;
                            if (Fresh.Down(c)) continue;

                            // Players, tamed creatures and the Players faction count as the
                            // player's side and take the flat Bite.
                            bool isPlayer = c is Player || c.IsTamed() || c.GetFaction() == Character.Faction.Players;
                            var hit = new HitData();
                            hit.m_point = c.GetCenterPoint();
                            hit.m_dir = Vector3.up;
                            // Foes burn by a share of their own health. With 500 max health and
                            // tarred.burn.self at 0.02, a foe takes 10 fire damage a second.
                            hit.m_damage.m_fire = isPlayer
                                ? Bite
                                : c.GetMaxHealth() * Tunables.Of("tarred.burn.self");
                            // A zero or negative amount deals nothing and is not counted in
                            // Scorched.
                            if (hit.m_damage.m_fire <= 0f) continue;
                            c.Damage(hit);
                            Fresh.Ground.Scorched++;
                            if (!isPlayer) Fresh.Ground.ScorchedFoes++;
                        }
                    }

                    /// <summary>
                    /// Seed runs before anything reads the patch's shape. Centre.y is then snapped
                    /// to the surface's Reference height, because Build stores every vertex
                    /// relative to Centre.
                    /// </summary>
                    internal void Show()
                    {
                        Seed();
                        GroundSurface surface = GroundSurface.At(Centre);
                        Centre.y = surface.Reference;

                        // Type 1 is built as a tar puddle and Type 2 as an ice sheet.
                        root = new GameObject(Type == 1 ? "PT_TarPuddle" : "PT_IceSheet");
                        root.transform.position = Centre;
                        Vector3[] outline;
                        Mesh lump = Build(surface, out outline);

                        // The ice collider is built before the Draws check, so the sheet can be
                        // stood on even when nothing is drawn. It shares the exact mesh that is
                        // seen.
                        if (Type == 2)
                        {
                            var pad = new GameObject("floor");
                            pad.layer = Fresh.Ground.SlipLayer;
                            pad.transform.SetParent(root.transform, false);
                            floor = pad.AddComponent<MeshCollider>();
                            floor.sharedMesh = lump;
                            floor.sharedMaterial = Fresh.Ground.Slick;
                            Fresh.Ground.IceFloors.Add(floor);
                        }
                        if (!Draws) return;

                        // The look provides both the material and a source mesh, and Scatter
                        // reuses that mesh for the small bits.
                        Material mat = Type == 1 ? Fresh.Ground.TarLook(out Mesh source)
                                                 : Fresh.Ground.IceLook(out source);
                        if (mat != null)
                        {
                            root.AddComponent<MeshFilter>().sharedMesh = lump;
                            var look = root.AddComponent<MeshRenderer>();
                            look.sharedMaterial = mat;
                            look.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                            Scatter(source, mat, outline);
                        }
                        if (Type == 1)
                        {
                            // The telegraph covers whatever life is left, but never less than a
                            // second. A 10 s patch first shown at age 9.5 still gets a 1 s ring.
                            ring = GroundTelegraph.Zone(Centre, Radius * 0.95f, Mathf.Max(1f, Lasts - Age),
                                DangerTheme.Physical, 0f, GlowKind.Area);
                            if (ring != null) { ring.Dim = 0.55f; ring.Tint(Fresh.TarHue); }
                            // Bubbles welling up in the tar.
                            GameObject gout = RarityMods2.Vfx.Get("fx_tar_bubbles", "vfx_tar_surface");
                            GameObject bubbles = gout != null
                                ? Fx.Local(gout, Centre + Vector3.up * 0.06f, Quaternion.identity, root.transform)
                                : null;
                            // The bubble scale is Radius/3, clamped to between 0.4 and 1.5. A
                            // radius of 6 gives 1.5, and a radius of 0.9 gives 0.4.
                            if (bubbles != null) { Quiet(bubbles); bubbles.transform.localScale = Vector3.one * Mathf.Clamp(Radius / 3f, 0.4f, 1.5f); }
                            // The splash plays only for a patch shown within its first second; an
                            // older patch appears quietly.
                            if (Age < 1f)
                            {
                                RarityMods2.Vfx.Sized(Centre + Vector3.up * 0.1f, Radius * 0.6f,
                                    "fx_blobtar_tarball_hit", "vfx_blobtar_hit", "vfx_blob_attack");
                                RarityMods2.Vfx.Sound(Centre, "sfx_blobtar_attack_spit", "sfx_blob_attack", "sfx_blobtar_idle");
                            }
                        }
                        else
                        {
                            ring = GroundTelegraph.Zone(Centre, Radius * 0.95f, Mathf.Max(1f, Lasts - Age),
                                DangerTheme.Frost, 0f, GlowKind.Area);
                            if (ring != null) { ring.Dim = 0.5f; ring.Tint(Fresh.FrostHue); }
                            Material frosted = BondFx.SoftMaterial;
                            if (frosted != null)
                            {
                                // The frost rim is a closed line through the outline points, set
                                // 0.04 above them.
                                rim = Fresh.Line(root.transform, "frost", frosted, outline.Length, 0.55f, true);
                                // TransformZ alignment, with the transform looking straight up,
                                // lays the ribbon flat on the ground instead of facing the camera.
                                rim.alignment = LineAlignment.TransformZ;
                                rim.transform.rotation = Quaternion.LookRotation(Vector3.up);
                                for (int i = 0; i < outline.Length; i++)
                                    rim.SetPosition(i, outline[i] + Vector3.up * 0.04f);
                                Fresh.Tint(rim, Fresh.FrostHue, 0.5f);
                            }
                            if (Age < 1f)
                            {
                                RarityMods2.Vfx.Sized(Centre + Vector3.up * 0.1f, Radius * 0.5f,
                                    "vfx_ice_hit", "fx_iceshard_hit", "vfx_frostarrow_hit");
                                RarityMods2.Vfx.Sound(Centre, "sfx_ice_hit", "sfx_build_hammer_ice");
                            }
                        }
                        // Animate runs at once, so the first rendered frame already has the scale
                        // for its age.
                        Animate(Time.time);
                    }

                    /// <summary>
                    /// Builds the burning look under a child object, flames. Go destroys that
                    /// child, and with it every flame and the fire loop.
                    /// </summary>
                    void Flames()
                    {
                        GameObject fire = RarityMods2.Vfx.Get(
                            "fx_CinderFire_Burn", "fx_fenring_flames", "vfx_Burning", "fx_BonfireFlames_Low");
                        if (fire == null || root == null) return;

                        flames = new GameObject("flames");
                        flames.transform.SetParent(root.transform, false);

                        // A few low flames spread around the pool rather than one
                        // in the middle, so the fire reads as a zone.
                        float size = Mathf.Clamp(Radius / 2.6f, 0.5f, 1.6f);
                        for (int i = 0; i < 4; i++)
                        {
                            // 2.094 is about a third of a turn. Flame 0 sits at the centre, and
                            // flames 1 to 3 sit at 120° steps from p1 at half the radius. Flame 3
                            // comes back round to p1's own direction.
                            float a = p1 + i * 2.094f;
                            float r = i == 0 ? 0f : Radius * 0.5f * Shape(a);
                            Vector3 at = Centre + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * r + Vector3.up * 0.08f;
                            GameObject f = Fx.Local(fire, at, Quaternion.identity, flames.transform);
                            if (f == null) continue;
                            Quiet(f);
                            f.transform.localScale = Vector3.one * size;
                        }

                        // The fire loop is parented to flames, so destroying flames silences it.
                        // Quiet is not applied to it.
                        GameObject loop = RarityMods2.Vfx.Get("sfx_fire_loop", "sfx_trollfire_fire_loop");
                        if (loop != null) Fx.Local(loop, Centre, Quaternion.identity, flames.transform);
                    }

                    // Strips lights, sounds and self-timers from an effect so it
                    // stays quiet and lives as long as the patch does.
                    static void Quiet(GameObject fx)
                    {
                        // Lights and audio sources are disabled, and ZSFX and TimedDestruction are
                        // destroyed. The effect then makes no sound or light of its own and is not
                        // cut short before its parent goes.
                        foreach (Light li in fx.GetComponentsInChildren<Light>(true)) li.enabled = false;
                        foreach (ZSFX s in fx.GetComponentsInChildren<ZSFX>(true)) UnityEngine.Object.Destroy(s);
                        foreach (AudioSource a in fx.GetComponentsInChildren<AudioSource>(true)) a.enabled = false;
                        foreach (TimedDestruction t in fx.GetComponentsInChildren<TimedDestruction>(true))
                            UnityEngine.Object.Destroy(t);
                    }

                    void Animate(float now)
                    {
                        if (root == null) return;
                        // With GrowFor at 1.5 and Age at 0.75, grow is 0.5. SmoothStep leaves that
                        // at 0.5, so s comes to 0.575.
                        float grow = Mathf.Clamp01(Age / GrowFor);   // spreads, rather than appearing
                        if (Going) grow = 1f - Mathf.Clamp01((now - GoneAt) / FadeFor);   // and sinks away
                        float s = Mathf.Lerp(0.15f, 1f, Mathf.SmoothStep(0f, 1f, grow));
                        // The transform is written only when the scale actually changes or the
                        // rim is due to switch, which skips work once a patch has settled at full size.
                        if (Mathf.Abs(root.transform.localScale.x - s) > 0.001f || rim != null && rim.enabled != (grow >= 1f && !Going))
                        {
                            // Height stays at 1 while the patch grows, so it spreads without
                            // thickening. While it fades, the height shrinks with the width, down
                            // to no less than 0.05.
                            root.transform.localScale = new Vector3(s, Going ? Mathf.Max(0.05f, s) : 1f, s);
                            if (rim != null) rim.enabled = grow >= 1f && !Going;
                        }
                        // The frost rim is re-tinted every half second from ModGlow at the patch,
                        // rather than every frame.
                        if (rim != null && rim.enabled && now >= nextGlow)
                        {
                            nextGlow = now + 0.5f;
                            Fresh.Tint(rim, Fresh.FrostHue, 0.5f * ModGlow.Of(Centre, GlowKind.Area, Radius, 0.2f));
                        }
                    }

                    void Remove()
                    {
                        // Removing the floor again does no harm if Go already removed it.
                        if (floor != null) Fresh.Ground.IceFloors.Remove(floor);
                        if (ring != null) { ring.FadeOut(); ring = null; }
                        if (root != null)
                        {
                            var f = root.GetComponent<MeshFilter>();
                            // The lump built by Build is created at runtime, so destroying root
                            // does not free it; it is destroyed here. The filter and the collider
                            // hold the same lump. The shared source mesh used by Scatter is left
                            // alone.
                            Mesh m = f != null ? f.sharedMesh : floor != null ? floor.sharedMesh : null;
                            UnityEngine.Object.Destroy(root);
                            root = null;
                            if (m != null) UnityEngine.Object.Destroy(m);
                        }
                    }

                    // Tear down the visuals without triggering the burnout flourish.
                    internal void Forget()
                    {
                        Remove();
                    }

                    // One outline, and the floor that follows it, so what is seen
                    // is what is stood on. Every point is read from the ground
                    // itself; a point far off the centre's height falls back to it.
                    Mesh Build(GroundSurface surface, out Vector3[] outline)
                    {
                        // Each ring holds Segments vertices, plus one for the centre. With 24
                        // segments that is 1 + 4 × 24 = 97 vertices, with index 1 + r·Segments +
                        // i.
                        int rows = 1 + rings.Length * Segments;
                        var pts = new Vector3[rows];
                        var uvs = new Vector2[rows];
                        // The figure passed in only sets the list's starting capacity; the list
                        // grows as needed.
                        var tris = new System.Collections.Generic.List<int>(96 + (rings.Length - 1) * Segments * 6);

                        pts[0] = new Vector3(0f, Lift(0f), 0f);
                        uvs[0] = new Vector2(Centre.x, Centre.z) * 0.35f;
                        outline = new Vector3[Segments];

                        for (int r = 0; r < rings.Length; r++)
                        for (int i = 0; i < Segments; i++)
                        {
                            float a = i * Mathf.PI * 2f / Segments;
                            float d = Radius * Shape(a) * rings[r];

                            // An ice sheet's rim steps in and out so its edge is ragged.
                            if (Type == 2 && r == rings.Length - 1)
                                d *= (i & 1) == 0 ? 1.10f : 0.93f;
                            Vector3 at = Centre + new Vector3(Mathf.Cos(a) * d, 0f, Mathf.Sin(a) * d);
                            float ground = surface.Height(at);
                            // A missing height, or one more than 1.5 from the centre's, falls back
                            // to the centre's height. A vertex over a cliff edge or a hole then
                            // stays level instead of spiking.
                            if (float.IsNaN(ground) || Mathf.Abs(ground - Centre.y) > 1.5f) ground = Centre.y;

                            int k = 1 + r * Segments + i;
                            // Vertices are relative to root, which sits at Centre, so the scaling
                            // in Animate shrinks the patch toward its middle.
                            pts[k] = new Vector3(at.x - Centre.x, ground - Centre.y + Lift(rings[r]), at.z - Centre.z);
                            uvs[k] = new Vector2(at.x, at.z) * 0.35f;
                            // The outline is kept in world space, 0.02 above the ground, for the
                            // frost rim and the ice chunks.
                            if (r == rings.Length - 1) outline[i] = new Vector3(at.x, ground + 0.02f, at.z);
                        }

                        for (int i = 0; i < Segments; i++)
                        {
                            int o0 = 1 + i, o1 = 1 + (i + 1) % Segments;
                            // The centre fan joins vertex 0 only to the first ring, indices 1 to
                            // Segments.
                            tris.Add(0); tris.Add(o1); tris.Add(o0);                       // cap, facing up
                            for (int r = 0; r < rings.Length - 1; r++)
                            {
                                // Each quad between ring r and ring r+1 is split into two
                                // triangles that share the edge b–c.
                                int a = 1 + r * Segments + i, b = 1 + r * Segments + (i + 1) % Segments;
                                int c = a + Segments, e = b + Segments;
                                tris.Add(a); tris.Add(b); tris.Add(c);
                                tris.Add(b); tris.Add(e); tris.Add(c);
                            }
                        }

                        // The first triangle is the centre fan's. If its normal points down, every
                        // triangle is flipped, so the mesh faces up whatever the vertex order.
                        if (Vector3.Cross(pts[tris[1]] - pts[tris[0]], pts[tris[2]] - pts[tris[0]]).y < 0f)
                            for (int i = 0; i < tris.Count; i += 3) (tris[i + 1], tris[i + 2]) = (tris[i + 2], tris[i + 1]);

                        var m = new Mesh { name = root.name, vertices = pts, uv = uvs };
                        m.SetTriangles(tris, 0);
                        m.RecalculateNormals();
                        m.RecalculateBounds();
                        return m;
                    }

                    // How far a ring sits above the ground, by its fraction of the
                    // radius. Tar is highest in the middle and low at the rim; ice
                    // is a flat slab with a thin edge.
                    float Lift(float f)
                    {
                        // Tar is 0.10 high at the centre, 0.0712 at f = 0.6 and 0.02 at the rim.
                        // Ice is 0.07 on every inner ring and 0.015 at the rim.
                        return Type == 1
                            ? 0.02f + 0.08f * (1f - f * f)      // low at the rim, raised in the middle
                            : f < 1f ? 0.07f : 0.015f;          // the slab, then its edge
                    }

                    void Scatter(Mesh lump, Material m, Vector3[] outline)
                    {
                        if (lump == null) return;
                        // The size of the source mesh is divided out, so size works out in world
                        // units whatever mesh TarLook or IceLook supply. The 0.05 floor keeps the
                        // division away from zero.
                        float extent = Mathf.Max(0.05f, lump.bounds.size.magnitude);
                        // The seed comes from Serial, so a given patch always scatters the same
                        // bits in the same places.
                        var r = new System.Random(Serial + 17);
                        int n = Type == 1 ? 3 : 6;
                        for (int k = 0; k < n; k++)
                        {
                            Vector3 at; float size;
                            if (Type == 1)
                            {
                                // a blob has bubbles welling up inside it, not chunks
                                // lying around the edge
                                float a = (float)r.NextDouble() * 6.283f;
                                float d = Radius * 0.55f * (float)r.NextDouble();
                                at = Centre + new Vector3(Mathf.Cos(a) * d, 0.02f, Mathf.Sin(a) * d);
                                size = 0.35f + 0.30f * (float)r.NextDouble();
                            }
                            else
                            {
                                // ice sheds chunks just inside its rim
                                at = outline[(k * Segments / n + r.Next(3)) % Segments] * 0.94f + Centre * 0.06f;
                                size = GrowFor + 0.4f * (float)r.NextDouble();
                            }

                            var bit = new GameObject("bit");
                            // The pose is set right after parenting and before any renderer is
                            // added, so the bit is never drawn at the origin.
                            bit.transform.SetParent(root.transform, true);
                            // set to the resting pose before it is made visible
                            bit.transform.position = at - Vector3.up * (Type == 1 ? size * 0.2f : 0.05f);
                            // Tar bits turn freely on every axis. Ice chunks only tilt, between
                            // -12 and CueStoneDown, since Next's upper bound is exclusive.
                            bit.transform.rotation = Quaternion.Euler(Type == 1 ? r.Next(360) : r.Next(-12, CueStoneDown),
                                                                       r.Next(360),
                                                                       Type == 1 ? r.Next(360) : r.Next(-12, CueStoneDown));
                            bit.transform.localScale = Vector3.one * (size / extent);
                            bit.AddComponent<MeshFilter>().sharedMesh = lump;
                            var look = bit.AddComponent<MeshRenderer>();
                            look.sharedMaterial = m;
                            look.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                        }
                    }

                    public Patch() { }
                }

                // ── What a patch does to anything standing in it ──────────────────

                // Tar slows the local player's jog and run.
                [HarmonyPatch(typeof(Player), "GetJogSpeedFactor")]
                static class Player_JogSpeed_Tar
                {
                    static void Postfix(Player __instance, ref float __result)
                    {
                        if (!Ground.InTar || __instance != Player.m_localPlayer) return;
                        // Only the local player is slowed. The clamp to 0.05–1 keeps a bad tunable
                        // from stopping them outright or speeding them up.
                        __result *= Mathf.Clamp(Tunables.Of("tarred.slow"), 0.05f, 1f);
                    }
                }

                [HarmonyPatch(typeof(Player), "GetRunSpeedFactor")]
                static class Player_RunSpeed_Tar
                {
                    static void Postfix(Player __instance, ref float __result)
                    {
                        if (!Ground.InTar || __instance != Player.m_localPlayer) return;
                        __result *= Mathf.Clamp(Tunables.Of("tarred.slow"), 0.05f, 1f);
                    }
                }

                // In tar the local player cannot run at all.
                [HarmonyPatch(typeof(Player), "CheckRun")]
                static class Player_CheckRun_Tar
                {
                    static bool Prefix(Player __instance, ref bool __result)
                    {
                        // Returning false skips the original check and reports that the player
                        // cannot run while in tar.
                        if (!Ground.InTar || __instance != Player.m_localPlayer) return true;
                        __result = false;
                        return false;
                    }
                }

                // On an ice sheet the local player's dodge travels only a share of
                // its usual distance: the root motion is scaled while dodging.
                [HarmonyPatch(typeof(Character), "ApplyRootMotion")]
                static class Character_RootMotion_Ice
                {
                    /// <summary>
                    /// The high priority puts this before prefixes of lower priority, and the root
                    /// motion is scaled before ApplyRootMotion uses it. Clamp01 means the dodge can
                    /// only be shortened.
                    /// </summary>
                    [HarmonyPriority(600)]
                    static void Prefix(Character __instance)
                    {
                        if (!Ground.OnSheet || __instance != Player.m_localPlayer || !__instance.InDodge()) return;
                        __instance.m_rootMotion *= Mathf.Clamp01(Tunables.Of("rimewalker.dodge"));
                    }
                }

                // Fire damage landing on a creature sets alight any tar around it;
                // resolved once, by the creature's owner.
                [HarmonyPatch(typeof(Character), "RPC_Damage")]
                static class Character_RPC_Damage_Fire
                {
                    /// <summary>
                    /// Priority 0 runs this after prefixes of higher priority. Hits marked as
                    /// avoided light nothing.
                    /// </summary>
                    [HarmonyPriority(0)]
                    static void Prefix(Character __instance, HitData hit)
                    {
                        if (Ground.Patches.Count == 0 || hit == null || __instance == null) return;
                        if (hit.m_damage.m_fire <= 0f || IncomingHit.Avoided) return;
                        if (!RarityMods2.Owner(__instance)) return;        // netcode — owner resolves once
                        // The lighting radius grows with the creature's size: a creature of radius
                        // 0.5 lights tar within 1.1.
                        Ground.FireAt(__instance.transform.position, 0.6f + __instance.GetRadius());
                    }
                }

                // A fire projectile lights tar where it lands; only the owner of
                // the projectile resolves it.
                [HarmonyPatch(typeof(Projectile), "OnHit")]
                static class Projectile_OnHit_Fire
                {
                    static void Postfix(Projectile __instance, Vector3 hitPoint)
                    {
                        if (Ground.Patches.Count == 0 || __instance == null) return;
                        if (__instance.m_damage.m_fire <= 0f) return;
                        ZNetView view = __instance.m_nview;
                        // A projectile without a valid net view is resolved right here; one with a
                        // view is resolved only by its owner.
                        if (view != null && view.IsValid() && !view.IsOwner()) return;
                        Ground.FireAt(hitPoint, 0.8f + Mathf.Max(0f, __instance.m_aoe));
                    }
                }

                // A local player's melee swing with a fire weapon lights tar
                // ahead of them, within the attack's reach.
                [HarmonyPatch(typeof(Attack), "DoMeleeAttack")]
                static class Attack_DoMeleeAttack_Fire
                {
                    static void Postfix(Attack __instance)
                    {
                        if (Ground.Patches.Count == 0 || __instance == null) return;
                        Character actor = __instance.m_character;
                        if (actor == null || actor != Player.m_localPlayer) return;
                        ItemDrop.ItemData item = __instance.m_weapon;
                        if (item == null || item.GetDamage().m_fire <= 0f) return;
                        // Along the swing, at the blade's own reach, not its owner's feet.
                        Transform tf = actor.transform;
                        // With an attack range of 2.2, the tar is lit 1.1 ahead within a radius of
                        // 1.5. The floor of 1 means a short range of 0.5 still reaches 0.5 ahead
                        // within 0.9.
                        float reach = Mathf.Max(1f, __instance.m_attackRange);
                        Ground.FireAt(tf.position + tf.forward * (reach * 0.5f), reach * 0.5f + 0.4f);
                    }
                }

                // ── Pitchfire ─────────────────────────────────────────────────────
                // A monster carrying the Pitchfire fuse lights tar when it starts
                // an attack; resolved by its owner.
                [HarmonyPatch(typeof(Attack), "Start")]
                static class Attack_Start_Pitchfire
                {
                    static void Postfix(Humanoid character, bool __result)
                    {
                        // __result is the outcome of Attack.Start, so only attacks that really
                        // began can light tar.
                        if (!__result || Ground.Patches.Count == 0) return;
                        if (character == null || character is Player || !RarityMods2.Owner(character)) return;   // netcode
                        if (RarityFusion.Has(character, RarityFusion.Fuse.Pitchfire))
                            Ground.LightOwn(character);
                    }
                }

                // One loop for the whole layer: ticks the patches, updates what
                // the local player feels, runs the shoe check once a second and
                // looks for burning bodies in tar twice a second.
                private sealed class Host : MonoBehaviour
                {
                    /// <summary>
                    /// The due times for the shoe check and the body scan. They start at zero, so
                    /// both run on the first frame.
                    /// </summary>
                    float nextShoe, nextBodies;

                    /// <summary>
                    /// Creates the host once. DontDestroyOnLoad keeps it across scene loads, and
                    /// OnDestroy clears the static reference so a later Ensure can build it again.
                    /// </summary>
                    public static void Ensure()
                    {
                        if (Ground.host != null) return;
                        var go = new GameObject("PT_FreshGround");
                        UnityEngine.Object.DontDestroyOnLoad(go);
                        Ground.host = go.AddComponent<Host>();
                    }

                    void Update()
                    {
                        // The loop walks backwards, so RemoveAt does not skip the patch that
                        // follows the one removed.
                        for (int i = Ground.Patches.Count - 1; i >= 0; i--)
                            if (!Ground.Patches[i].Tick()) Ground.Patches.RemoveAt(i);

                        Ground.Feel();

                        if (Time.time >= nextShoe) { nextShoe = Time.time + 1f; Ground.Shoe(); }
                        if (Time.time >= nextBodies && Ground.Patches.Count > 0) { nextBodies = Time.time + 0.5f; Bodies(); }
                    }

                    // A burning creature owned here that stands in unlit tar sets
                    // it alight, so a peer's own monsters can light a pool too.
                    void Bodies()
                    {
                        for (int i = 0; i < Ground.Patches.Count; i++)
                        {
                            Ground.Patch p = Ground.Patches[i];
                            // Only unlit tar that Works is checked; lit pools and ice are skipped.
                            if (p.Type != 1 || p.Lit || !p.Works) continue;
                            foreach (Character c in RarityMods2.Around(p.Centre, p.Radius))
                            {
                                if (c == null || c is Player || c.IsDead() || !RarityMods2.Owner(c)) continue;
                                if (!p.Holds(c.transform.position)) continue;
                                // Only one already burning sets the tar alight.
                                if (!c.GetSEMan().HaveStatusEffect(SEMan.s_statusEffectBurning)) continue;
                                Ground.FireAt(c.transform.position, 0.3f);
                                // The first burning creature lights the pool, and the rest are not
                                // checked for it this pass.
                                break;
                            }
                        }
                    }

                    void OnDestroy()
                    {
                        // Only the current host clears the reference, so a stray duplicate being
                        // destroyed leaves the live one in place.
                        if (Ground.host == this) Ground.host = null;
                    }
                }
            }

            // Gliding and hound monsters move at their own haste.
            [HarmonyPatch(typeof(Character), "GetRunSpeedFactor")]
            static class Character_RunSpeed_Fresh
            {
                static void Postfix(Character __instance, ref float __result)
                {
                    // Haste is not called at all while there are no gliding or hound monsters.
                    if (Gliding.Count + Hounds.Count > 0)
                        __result *= Haste(__instance);
                }
            }

            [HarmonyPatch(typeof(Character), "GetJogSpeedFactor")]
            static class Character_JogSpeed_Fresh
            {
                static void Postfix(Character __instance, ref float __result)
                {
                    if (Gliding.Count + Hounds.Count > 0)
                        __result *= Haste(__instance);
                }
            }

            // A gliding monster approaches its target on a curve while still
            // some way off, straightening out as it closes in.
            [HarmonyPatch(typeof(BaseAI), "MoveTowards")]
            static class BaseAI_MoveTowards_Glide
            {
                static void Prefix(BaseAI __instance, ref Vector3 dir)
                {
                    if (Gliding.Count == 0) return;
                    Character me = __instance.m_character;
                    if (me == null || !Gliding.TryGetValue(me, out float share)) return;
                    Character target = (__instance as MonsterAI)?.GetTargetCreature();
                    if (target == null) return;
                    float d = Utils.DistanceXZ(me.transform.position, target.transform.position);
                    if (d < 3.5f) return;
                    // With glidefoot.arc at 40 and a share of 1, a monster 5.5 away turns its path
                    // by 20°, and at 7.5 or more by the full 40°. Within 3.5 it heads straight in.
                    dir = Quaternion.AngleAxis(Tunables.Of("glidefoot.arc") * Mathf.Clamp01((d - 3.5f) / 4f) * share, Vector3.up) * dir;
                }
            }

            // A player being hunted takes more damage from the hunter and its allies.
            [HarmonyPatch(typeof(Character), "RPC_Damage")]
            static class Character_RPC_Damage_Hunted
            {
                /// <summary>
                /// Priority 40 runs this after prefixes of higher priority. The hit is boosted only
                /// for the owner of the player being hit, so it is multiplied once.
                /// </summary>
                [HarmonyPriority(40)]
                static void Prefix(Character __instance, HitData hit)
                {
                    if (Bearer.All.Count == 0 || hit == null || !(__instance is Player)) return;
                    if (IncomingHit.Avoided || !RarityMods2.Owner(__instance)) return;
                    Character attacker = hit.GetAttacker();
                    if (attacker == null || attacker is Player) return;
                    Bearer hunter = HunterOf(__instance);
                    if (hunter == null || (attacker != hunter.Me && !RarityMods3.Ally(hunter.Me, attacker))) return;
                    // Modify scales every damage type together. A huntsman.more of 0.25 makes the
                    // hit 1.25 times as strong, and the floor at 0 means it never weakens a hit.
                    hit.m_damage.Modify(1f + Mathf.Max(0f, Tunables.Of("huntsman.more")));
                    HuntBlows++;
                }
            }

            // A monster that will rise again falls instead of dying.
            [HarmonyPatch(typeof(Character), "SetHealth")]
            static class Character_SetHealth_Revenant
            {
                static void Prefix(Character __instance, ref float health)
                {
                    // Only a lethal health value on a non-player monster that WillRise, owned
                    // here, is replaced.
                    if (health > 0f || __instance == null || __instance is Player) return;
                    if (!RarityMods2.Owner(__instance) || !WillRise(__instance)) return;
                    try
                    {
                        // Fall's return value becomes the health that is set. If Fall throws, the
                        // original value goes through and the monster dies normally.
                        health = Fall(__instance);
                    }
                    catch (Exception e)
                    {
                        Guard.Report("revenant: fall", e);
                    }
                }
            }

            // A downed monster stands still and does not think until it rises.
            [HarmonyPatch(typeof(MonsterAI), "UpdateAI")]
            static class MonsterAI_UpdateAI_Revenant
            {
                static bool Prefix(MonsterAI __instance, ref bool __result)
                {
                    // Returning false skips UpdateAI for downed monsters, and __result reports the
                    // update as handled.
                    if (Downed.Count == 0 || !Downed.Contains(__instance.m_character)) return true;
                    __instance.StopMoving();
                    __result = true;
                    return false;
                }
            }
        }
    }
}
