/*
 * Builds hall map layouts as data. Cell, Seam, Arena and Hall each fill a fresh Layout with three
 * things: box and light parts through P, named anchor points through A, and Meta strings such as
 * biome, ceiling and an atmosphere line from AtmoLine. Part prefabs are strings of the form
 * "~box:kind" or "~light:r,g,b,range,intensity", and each anchor key keeps index-aligned lists of
 * position, tag, yaw and size. Box and Lamp build a tinted cube or a point light from a kind or
 * argument string of that same shape, with Box taking its material from Mat, which caches one
 * tinted material per kind and theme. Both the layout light strings and the materials draw on the
 * same per-theme palette.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using PassiveTree.Encounters.Halls;
using UnityEngine;
using UnityEngine.Rendering;

namespace PassiveTree.Encounters.HallMaps
{
    // Layout factories -> Layout data -> the shared interpreter (HallMapBuilder).
    // Colour comes from the portal theme; materials are tinted instances of a real
    // vanilla prefab's material, with a standard-shader fallback.
    public static class HallMapStandIn
    {
        // Footprint vocabulary.
        static void P(Layout l, string prefab, Vector3 pos, Vector3 size,
            float yaw = 0f, string tag = null)
        {
            // Each part keeps only a yaw, so Rot is always (0, yaw, 0). Scale holds the full size
            // in metres, which Box applies as localScale on a unit cube.
            l.Parts.Add(new Layout.Part
            {
                Prefab = prefab,
                Tag = tag,
                Pos = pos,
                Rot = new Vector3(0f, yaw, 0f),
                Scale = size
            });
        }
        /// <summary>
        /// Appends one anchor under key to four parallel lists of positions, tags, rotations and
        /// sizes, so index i in each list describes the same anchor as long as anchors are only
        /// added here. Tags default to an empty string and size to Vector3.zero. AnchorRot, unlike
        /// the lists, holds a single value per key that each call overwrites, so it ends with the
        /// yaw of the last anchor added under that key.
        /// </summary>
        internal static void A(Layout l, string key, Vector3 pos, float yaw = 0f,
            string tags = "", Vector3? size = null)
        {
            if (!l.Anchors.TryGetValue(key, out var list))
            {
                l.Anchors[key] = list = new List<Vector3>();
            }
            list.Add(pos);
            if (!l.AnchorTags.TryGetValue(key, out var tagList))
            {
                l.AnchorTags[key] = tagList = new List<string>();
            }
            tagList.Add(tags);
            if (!l.AnchorRots.TryGetValue(key, out var rotList))
            {
                l.AnchorRots[key] = rotList = new List<Vector3>();
            }
            rotList.Add(new Vector3(0f, yaw, 0f));
            if (!l.AnchorSize.TryGetValue(key, out var sizeList))
            {
                l.AnchorSize[key] = sizeList = new List<Vector3>();
            }
            sizeList.Add(size ?? Vector3.zero);
            l.AnchorRot[key] = new Vector3(0f, yaw, 0f);
        }
        /// <summary>
        /// Rotates an offset about the vertical axis by yaw degrees, so one north-wall description
        /// serves all four sides. For yaw 90, (x, y, z) becomes (z, y, -x): the wall piece at
        /// (-9.5, 4.75, 15.5) moves to (15.5, 4.75, 9.5) on the east side.
        /// </summary>
        static Vector3 R(Vector3 v, float yaw)
        {
            return Quaternion.Euler(0f, yaw, 0f) * v;
        }

        // The portal cell: 40m grid cell with a 32x32 sealed chamber - floor y 0,
        // ceiling y 9.5. A doorway with a short corridor stub in each of the four walls;
        // each doorway carries a "door" anchor tagged with its side.
        public static Layout Cell(Theme t)
        {
            var b = new Layout();
            var th = HallsDefs.ThemeKey(t);
            b.Meta["cell"] = "40";
            b.Meta["biome"] = th; // a real vanilla biome for SEP/fog reference
            // 9.5 is the underside of the roof slab placed below: its centre at 9.75 minus half of
            // its 0.5 thickness.
            b.Meta["ceiling"] = "9.5";
            b.Meta["atmo"] = AtmoLine(t);

            // Shell: floor at 0 top, ceiling at 9.5.
            P(b, "~box:floor", new Vector3(0f, -0.25f, 0f), new Vector3(32f, 0.5f, 32f));
            P(b, "~box:roof", new Vector3(0f, 9.75f, 0f), new Vector3(32f, 0.5f, 32f));

            // Walls: on each side of the centred 6m doorway at 15.5 from the centre;
            // trim above the doorway, cap filling it.
            var lit = Lit(t);
            // Side 0 is the north wall at +z, and each further side turns 90 degrees, giving east
            // (+x), south (-z) and west (-x) in SideKey order. On each side the two 13m wall
            // pieces centred at x -9.5 and 9.5 span 3 to 16 outward, leaving the 6m doorway from
            // -3 to 3; 13 + 6 + 13 = 32, the chamber width.
            for (var side = 0; side < 4; side++)
            {
                var yaw = side * 90f;
                var side_key = SideKey[side];
                P(b, "~box:wall", R(new Vector3(-9.5f, 4.75f, 15.5f), yaw), new Vector3(13f, 9.5f, 1f), yaw);
                P(b, "~box:wall", R(new Vector3(9.5f, 4.75f, 15.5f), yaw), new Vector3(13f, 9.5f, 1f), yaw);
                P(b, "~box:trim", R(new Vector3(0f, 7.25f, 15.5f), yaw), new Vector3(6f, 4.5f, 1f), yaw, null);
                // The cap fills the doorway from y 0 to 5 and, like the threshold plate, is tagged
                // "c" plus the side letter. The stub floor, jambs, lintel, doorway lamps and glow
                // insets are tagged "o" plus the letter, so the two groups for one side differ by
                // that prefix.
                P(b, "~box:cap", R(new Vector3(0f, 2.5f, 15.5f), yaw), new Vector3(6f, 5f, 1f), yaw, "c" + side_key);
                P(b, "~box:trim", R(new Vector3(0f, 0.4f, 14.4f), yaw), new Vector3(5f, 0.8f, 1.2f), yaw, "c" + side_key); // threshold plate
                // Corridor stub beyond the doorway, ending at z 20.
                P(b, "~box:floor", R(new Vector3(0f, -0.25f, 18f), yaw), new Vector3(8f, 0.5f, 4f), yaw, "o" + side_key);
                P(b, "~box:wall", R(new Vector3(-3.5f, 2.75f, 18f), yaw), new Vector3(1f, 5.5f, 4f), yaw, "o" + side_key); // jambs flanking the doorway
                P(b, "~box:wall", R(new Vector3(3.5f, 2.75f, 18f), yaw), new Vector3(1f, 5.5f, 4f), yaw, "o" + side_key); // jambs flanking the doorway
                P(b, "~box:roof", R(new Vector3(0f, 5.25f, 18f), yaw), new Vector3(8f, 0.5f, 4f), yaw, "o" + side_key); // lintel over the doorway
                // Flank lamps and glow insets beside each doorway.
                P(b, "~light:" + lit + ",7,1.1", R(new Vector3(-4.2f, 3.6f, 14.6f), yaw),
                    Vector3.one, yaw, "o" + side_key);
                P(b, "~light:" + lit + ",7,1.1", R(new Vector3(4.2f, 3.6f, 14.6f), yaw),
                    Vector3.one, yaw, "o" + side_key);
                // The glow insets are 0.1 deep, from z 14.9 to 15.0, so they sit flush against the
                // inner wall face at z 15, just behind the lamps at z 14.6.
                P(b, "~box:glow", R(new Vector3(-4.2f, 3.4f, 14.95f), yaw),
                    new Vector3(0.3f, 0.5f, 0.1f), yaw, "o" + side_key);
                P(b, "~box:glow", R(new Vector3(4.2f, 3.4f, 14.95f), yaw),
                    new Vector3(0.3f, 0.5f, 0.1f), yaw, "o" + side_key);
                // Door anchor at the doorway base, tagged with its side.
                A(b, "door", R(new Vector3(0f, 0f, 15f), yaw), yaw, "#" + side_key, new Vector3(6f, 5f, 1f));
            }

            // Piers and floor markers, one variant per tag, plus corner fill lamps.
            foreach (var sx in new[] { -1f, 1f })
            {
                // All five tagged variants are placed in each quadrant, so each tag gets four
                // pieces. kCross and kTee are identical floor-to-ceiling pillars at (±4.5, ±10.5),
                // while kLine, kCorner and kEnd are 0.9m floor markers at (±6.5, ±4.5) that differ
                // only in footprint. The fill lamps carry no tag.
                foreach (var sz in new[] { -1f, 1f })
                {
                    P(b, "~box:trim", new Vector3(sx * 4.5f, 4.75f, sz * 10.5f),
                        new Vector3(1.4f, 9.5f, 1.4f), tag: "kCross");
                    P(b, "~box:trim", new Vector3(sx * 4.5f, 4.75f, sz * 10.5f),
                        new Vector3(1.4f, 9.5f, 1.4f), tag: "kTee");
                    P(b, "~box:trim", new Vector3(sx * 6.5f, 0.45f, sz * 4.5f),
                        new Vector3(1.6f, 0.9f, 1f), tag: "kLine");
                    P(b, "~box:trim", new Vector3(sx * 6.5f, 0.45f, sz * 4.5f),
                        new Vector3(1f, 0.9f, 1.6f), tag: "kCorner");
                    P(b, "~box:trim", new Vector3(sx * 6.5f, 0.45f, sz * 4.5f),
                        new Vector3(1.6f, 0.9f, 1.6f), tag: "kEnd");
                    P(b, "~light:" + lit + ",14,0.9",
                        new Vector3(sx * 12.5f, 6f, sz * 12.5f), Vector3.one); // four corner fill lamps
                }
            }
            // The portal pad and its light are tagged entry and sit at z -9, the same spot as the
            // arrive anchor. The pad light uses a fixed pale blue, not the theme light colour.
            P(b, "~box:glow", new Vector3(0f, 0.02f, -9f), new Vector3(4f, 0.04f, 4f), tag: "entry"); // portal pad
            P(b, "~light:0.6,0.8,1,9,1.2", new Vector3(0f, 4f, -9f), Vector3.one, tag: "entry");

            // Object anchors: spawn groups of four around six points.
            var spawnSides = new[]
            {
                new Vector3(8.5f, 0f, 8.5f),
                new Vector3(-8.5f, 0f, 8.5f),
                new Vector3(8.5f, 0f, -8.5f),
                new Vector3(-8.5f, 0f, -8.5f),
                new Vector3(11.5f, 0f, 4f),
                new Vector3(-11.5f, 0f, -4f)
            };
            // Six centres times four offsets give 24 spawn anchors. The ±1.2 offsets form a 2.4m
            // square around each centre, and the tag counts centres from 1, so the first centre's
            // four anchors share "#g1" and the last's share "#g6".
            for (var side = 0; side < spawnSides.Length; side++)
            {
                foreach (var off in new[]
                {
                    new Vector3(-1.2f, 0f, -1.2f),
                    new Vector3(1.2f, 0f, -1.2f),
                    new Vector3(-1.2f, 0f, 1.2f),
                    new Vector3(1.2f, 0f, 1.2f)
                })
                {
                    A(b, "spawn", spawnSides[side] + off, tags: "#g" + (side + 1));
                }
            }
            // Elite points; boss-extra sits at the cell centre.
            foreach (var ev in new[] { new Vector3(5f, 0f, 10f), new Vector3(-5f, 0f, -10f), new Vector3(10f, 0f, -5f) })
            {
                // Elite anchors and boss-extra get the default yaw 0 and an empty tag string.
                A(b, "elite", ev);
            }
            A(b, "boss-extra", Vector3.zero);
            // Reward and decor anchors along the walls.
            foreach (var ch in new[]
            {
                new Vector3(-10f, 0f, 13.5f), new Vector3(10f, 0f, 13.5f),
                new Vector3(-10f, 0f, -13.5f), new Vector3(10f, 0f, -13.5f)
            })
            {
                // Chests on the north wall (z > 0) get yaw 180, whose forward is -z, and those on
                // the south wall get yaw 0, so each faces into the room.
                A(b, "chest", ch, ch.z > 0f ? 180f : 0f, tags: "#room");
            }
            foreach (var rk in new[]
            {
                new Vector3(13.5f, 0f, 10f), new Vector3(13.5f, 0f, -10f),
                new Vector3(-13.5f, 0f, 10f), new Vector3(-13.5f, 0f, -10f)
            })
            {
                // Racks on the east wall (x > 0) get yaw 270, whose forward is -x, and the west
                // ones get yaw 90, so both face the room centre.
                A(b, "rack", rk, rk.x > 0f ? 270f : 90f, tags: "#room");
            }
            foreach (var vn in new[]
            {
                new Vector3(13.5f, 0f, 6f), new Vector3(13.5f, 0f, -6f),
                new Vector3(-13.5f, 0f, 6f), new Vector3(-13.5f, 0f, -6f)
            })
            {
                A(b, "vein", vn, yaw: 0f, tags: "#room");
            }
            foreach (var ur in new[]
            {
                new Vector3(6f, 0f, 13.5f), new Vector3(-6f, 0f, 13.5f),
                new Vector3(6f, 0f, -13.5f), new Vector3(-6f, 0f, -13.5f),
                new Vector3(12.5f, 0f, 12.5f), new Vector3(-12.5f, 0f, -12.5f)
            })
            {
                A(b, "urn", ur, 0f, "#room");
            }
            foreach (var bk in new[]
            {
                new Vector3(8f, 0f, 14.2f), new Vector3(-8f, 0f, 14.2f),
                new Vector3(8f, 0f, -14.2f), new Vector3(-8f, 0f, -14.2f),
                new Vector3(14.2f, 0f, 8f), new Vector3(-14.2f, 0f, -8f)
            })
            {
                // Breakables 14.2 from the centre stand 0.8m inside the inner wall face at 15, a
                // little closer to the wall than the chests, racks and veins at 13.5.
                A(b, "breakable", bk, 0f, "#room");
            }
            // Forges at two opposite corners.
            A(b, "forge", new Vector3(12.5f, 0f, -12.5f), 315f, tags: "#room");
            // Yaw 135 at (-12.5, 12.5) and yaw 315 at (12.5, -12.5) both point the forge's forward
            // axis diagonally toward the cell centre.
            A(b, "forge", new Vector3(-12.5f, 0f, 12.5f), 135f, tags: "#room");
            // The arrival point matches the portal pad at (0, 0, -9). The exit portal stands 3.6m
            // further south and 9m to the west.
            A(b, "arrive", new Vector3(0f, 0f, -9f), 0f, tags: "#entry");
            A(b, "exitportal", new Vector3(-9f, 0f, -12.6f), 0f, tags: "#entry");

            return b;
        }

        // Seam: the frame that joins two cells across a corridor - two posts, a
        // cross beam and a floor strip.
        public static Layout Seam()
        {
            // A seam carries only the seam meta flag, with no biome, ceiling or atmo entries.
            var l = new Layout { Meta = { { "seam", "1" } } };
            // The posts are 1.58 wide and centred at ±3.81, so their inner faces at ±3.02 leave
            // just over 6m, the doorway width. The beam spans y 5.02 to 6.5, above the 5m doorway.
            P(l, "~box:seam", new Vector3(-3.81f, 3f, 0f), new Vector3(1.58f, 6f, 2f));
            P(l, "~box:seam", new Vector3(3.81f, 3f, 0f), new Vector3(1.58f, 6f, 2f));
            P(l, "~box:seam", new Vector3(0f, 5.76f, 0f), new Vector3(9.2f, 1.48f, 2f));
            // The strip's top sits at y 0.015, just above the y 0 floor of the cells.
            P(l, "~box:seamfloor", new Vector3(0f, -0.235f, 0f), new Vector3(6f, 0.5f, 2f));
            return l;
        }

        // Boss arena: 62 x 71, ceiling y 22, one door in the south wall. Boss at z 40,
        // altar at z 58, pillar banks with lamps along both long sides.
        public static Layout Arena(Theme t)
        {
            var b = new Layout();
            b.Meta["biome"] = HallsDefs.ThemeKey(t); // a real vanilla biome for SEP/fog reference
            b.Meta["ceiling"] = "22";
            b.Meta["atmo"] = AtmoLine(t, true);
            // The floor runs from z 0 to 71, while the roof covers only z 4 to 71. That leaves the
            // 4m entrance frame in front of the south wall under its own lower roof at y 5.
            P(b, "~box:floor", new Vector3(0f, -0.25f, 35.5f), new Vector3(62f, 0.5f, 71f));
            P(b, "~box:roof", new Vector3(0f, 22.25f, 37.5f), new Vector3(62f, 0.5f, 67f));
            // Entrance: the corridor end frame in front of the south door.
            P(b, "~box:wall", new Vector3(-3.5f, 2.75f, 2f), new Vector3(1f, 5.5f, 4f));
            P(b, "~box:wall", new Vector3(3.5f, 2.75f, 2f), new Vector3(1f, 5.5f, 4f));
            P(b, "~box:roof", new Vector3(0f, 5.25f, 2f), new Vector3(8f, 0.5f, 4f));
            // South wall on both sides of the door with trim above it; north, west and
            // east walls.
            P(b, "~box:wall", new Vector3(-17f, 11f, 4.5f), new Vector3(28f, 22f, 1f));
            P(b, "~box:wall", new Vector3(17f, 11f, 4.5f), new Vector3(28f, 22f, 1f));
            // The south wall halves each span 28m, from x ±3 to ±31, leaving a 6m gap. This trim
            // fills the gap from y 5 to 22, so the opening is 6 by 5, the size given to the door
            // anchor.
            P(b, "~box:trim", new Vector3(0f, 13.5f, 4.5f), new Vector3(6f, 17f, 1f));
            P(b, "~box:wall", new Vector3(0f, 11f, 70.5f), new Vector3(62f, 22f, 1f));
            P(b, "~box:wall", new Vector3(-30.5f, 11f, 37.5f), new Vector3(1f, 22f, 67f));
            P(b, "~box:wall", new Vector3(30.5f, 11f, 37.5f), new Vector3(1f, 22f, 67f));
            // Pillar banks at x +-24, z 18/38/58, each with a lamp on its inner side.
            var lit = Lit(t);
            // Each lamp sits at 0.85 of its pillar's x, so at ±20.4 it is 3.6m closer to the
            // centre than the pillar at ±24.
            foreach (var fs in new[] { -24f, 24f })
            {
                foreach (var fz in new[] { 18f, 38f, 58f })
                {
                    P(b, "~box:trim", new Vector3(fs, 11f, fz), new Vector3(2.4f, 22f, 2.4f));
                    P(b, "~light:" + lit + ",20,1.2", new Vector3(fs * 0.85f, 7f, fz), Vector3.one);
                }
            }
            P(b, "~light:" + lit + ",22,1.1", new Vector3(0f, 14f, 40f), Vector3.one); // long centre spill
            P(b, "~box:glow", new Vector3(0f, 0.02f, 58f), new Vector3(5f, 0.04f, 5f));

            // The single door anchor has tag "#S" and yaw 180, the same as a cell's south door,
            // and sits at z 4.5 in the middle of the south wall.
            A(b, "door", new Vector3(0f, 0f, 4.5f), 180f, "#S", new Vector3(6f, 5f, 1f));
            A(b, "boss", new Vector3(0f, 0f, 40f), 180f);
            A(b, "altar", new Vector3(0f, 0f, 58f), 180f);
            A(b, "safe", new Vector3(0f, 0f, 9f));
            A(b, "exitportal", new Vector3(9f, 0f, 62f), 270f);
            // Chests near the far corners, facing inward.
            foreach (var ch in new[]
            {
                new Vector3(-27f, 0f, 62f), new Vector3(27f, 0f, 62f),
                new Vector3(-27f, 0f, 50f), new Vector3(27f, 0f, 50f)
            })
            {
                // Chests with x > 0 get yaw 270 (facing -x) and the others get 90, so each faces
                // the arena centre.
                A(b, "chest", ch, ch.x > 0f ? 270f : 90f);
            }
            foreach (var sp in new[]
            {
                new Vector3(-14f, 0f, 30f), new Vector3(14f, 0f, 30f),
                new Vector3(-14f, 0f, 52f), new Vector3(14f, 0f, 52f)
            })
            {
                foreach (var off in new[]
                {
                    new Vector3(-1.5f, 0f, 0f),
                    new Vector3(1.5f, 0f, 0f),
                    new Vector3(0f, 0f, 1.5f)
                })
                {
                    // The group number is the index of sp in a fresh array of the same four
                    // centres, plus 1, giving "#g1" to "#g4". IndexOf finds sp because the values
                    // are identical literals. Three offsets per centre give 12 spawn anchors.
                    A(b, "spawn", sp + off, tags: "#g" + (Array.IndexOf(new Vector3[]
                    {
                        new Vector3(-14f, 0f, 30f),
                        new Vector3(14f, 0f, 30f),
                        new Vector3(-14f, 0f, 52f),
                        new Vector3(14f, 0f, 52f)
                    }, sp) + 1));
                }
            }
            return b;
        }

        // Hall & merchant: 48 x 44, ceiling 12, entered through a gated front at z -7.
        // Book, merchant, exit, arrival, safe and grave anchors inside.
        public static Layout Hall(Theme t)
        {
            var b = new Layout();
            b.Meta["biome"] = HallsDefs.ThemeKey(t); // a real vanilla biome for SEP/fog reference
            b.Meta["ceiling"] = "12";
            b.Meta["atmo"] = AtmoLine(t);
            var lit = Lit(t);
            // The floor spans z 0 to -44, while the roof and side walls cover only z -7.5 to -44,
            // behind the front wall at z -7.
            P(b, "~box:floor", new Vector3(0f, -0.25f, -22f), new Vector3(48f, 0.5f, 44f));
            P(b, "~box:roof", new Vector3(0f, 12.25f, -25.75f), new Vector3(48f, 0.5f, 36.5f));
            P(b, "~box:wall", new Vector3(-23.5f, 6f, -25.75f), new Vector3(1f, 12f, 36.5f));
            P(b, "~box:wall", new Vector3(23.5f, 6f, -25.75f), new Vector3(1f, 12f, 36.5f));
            P(b, "~box:wall", new Vector3(0f, 6f, -43.5f), new Vector3(48f, 12f, 1f));
            // The front wall halves are 20m wide, centred at ±14, so they span x ±4 to ±24 and
            // rise to y 22. That leaves an 8m gap, which the gate fills up to 9.5 and the two trim
            // layers close from 9.5 to 22.
            P(b, "~box:wall", new Vector3(-14f, 11f, -7f), new Vector3(20f, 22f, 2f));
            P(b, "~box:wall", new Vector3(14f, 11f, -7f), new Vector3(20f, 22f, 2f));
            P(b, "~box:trim", new Vector3(0f, 15.75f, -7.9f), new Vector3(8f, 12.5f, 0.2f));
            P(b, "~box:trim", new Vector3(0f, 15.75f, -6.475f), new Vector3(8f, 12.5f, 1.05f));
            P(b, "~box:roof", new Vector3(0f, 22.25f, -7f), new Vector3(8f, 0.5f, 2f));
            // These posts and the roof at y 9.75 form a short vestibule from z -6 to -4, between
            // the front wall and the door frame.
            P(b, "~box:wall", new Vector3(-4.5f, 4.75f, -5f), new Vector3(1f, 9.5f, 2f));
            P(b, "~box:wall", new Vector3(4.5f, 4.75f, -5f), new Vector3(1f, 9.5f, 2f));
            P(b, "~box:roof", new Vector3(0f, 9.75f, -5f), new Vector3(10f, 0.5f, 2f));
            // Door frame: lintel and two pillars, then the corridor end frame.
            P(b, "~box:trim", new Vector3(0f, 7.25f, -3.75f), new Vector3(8f, 4.5f, 0.5f));
            P(b, "~box:trim", new Vector3(-3.75f, 2.5f, -3.75f), new Vector3(1.5f, 5f, 0.5f));
            P(b, "~box:trim", new Vector3(3.75f, 2.5f, -3.75f), new Vector3(1.5f, 5f, 0.5f));
            P(b, "~box:wall", new Vector3(-3.5f, 2.75f, -2f), new Vector3(1f, 5.5f, 4f));
            P(b, "~box:wall", new Vector3(3.5f, 2.75f, -2f), new Vector3(1f, 5.5f, 4f));
            P(b, "~box:roof", new Vector3(0f, 5.25f, -2f), new Vector3(8f, 0.5f, 4f));

            // The front gate: an opaque plate with iron bands across the entrance.

            P(b, "~box:gate", new Vector3(0f, 4.75f, -7.4f), new Vector3(7.9f, 9.5f, 0.6f), 0f, "gate");
            // Every gate piece carries the tag gate. The plate spans z -7.7 to -7.1, and the bands
            // sit at z -7.72 on its -z face. Horizontal bands at heights 1.4, 4.75 and 8.1 and
            // vertical bands at x -2.6, 0 and 2.6 make the grid.
            foreach (var h in new[] { 1.4f, 4.75f, 8.1f })
            {
                P(b, "~box:band", new Vector3(0f, h, -7.72f), new Vector3(7.9f, 0.35f, 0.12f), 0f, "gate");
            }

            foreach (var x in new[] { -2.6f, 0f, 2.6f })
            {
                P(b, "~box:band", new Vector3(x, 4.75f, -7.72f), new Vector3(0.3f, 9.5f, 0.1f), 0f, "gate");
            }

            // The gate anchor shares the plate's centre but is 8m wide, the full front-wall gap,
            // with the default yaw 0 and empty tags.
            A(b, "gate", new Vector3(0f, 4.75f, -7.4f), size: new Vector3(8f, 9.5f, 0.6f));
            // Ceiling lamp grid and two warm lamps by the entrance.
            foreach (var x in new[] { -16f, 0f, 16f })
            {
                foreach (var z in new[] { -38f, -24f, -12f })
                {
                    P(b, "~light:" + lit + ",16,1.0",
                        new Vector3(x, 8f, z), Vector3.one);
                }
            }
            // These warm lamps use a fixed colour equal to Lamp's default r, g and b, so they look
            // the same in every theme.
            P(b, "~light:1,0.8,0.55,10,1.2", new Vector3(-6f, 3.5f, -10f), Vector3.one);
            P(b, "~light:1,0.8,0.55,10,1.2", new Vector3(6f, 3.5f, -10f), Vector3.one);
            // Entrance runner.
            P(b, "~box:trim", new Vector3(0f, 0.02f, -11f), new Vector3(12f, 0.04f, 5f));
            // Pillars: four columns flanking the centre passage.
            foreach (var px in new[] { -10f, 10f })
            {
                foreach (var pz in new[] { -18f, -32f })
                {
                    P(b, "~box:trim", new Vector3(px, 6f, pz), new Vector3(1.6f, 12f, 1.6f));
                }
            }

            // Hall anchors have no tags. Book and grave face +x with yaw 90 and the merchant faces
            // -x with yaw 270. Exit, arrival and safe points lie on the centre line, moving
            // forward from the back wall.
            A(b, "book", new Vector3(-6f, 0f, -26f), 90f);
            A(b, "merchant", new Vector3(8f, 0f, -30f), 270f);
            A(b, "exit", new Vector3(0f, 0f, -41.5f));
            A(b, "arrive", new Vector3(0f, 0f, -36f));
            A(b, "safe", new Vector3(0f, 0f, -28f));
            A(b, "grave", new Vector3(-16f, 0f, -38f), 90f);
            return b;
        }

        // Theme palettes - one source of truth for floor/wall/trim/light colour.
        static readonly Dictionary<Theme, (Color floor, Color wall, Color trim, Color light)> Pal =
            new Dictionary<Theme, (Color, Color, Color, Color)>
        {
            {
                Theme.Meadows,
                (new Color(0.44f, 0.50f, 0.34f), new Color(0.58f, 0.56f, 0.50f),
                 new Color(0.46f, 0.40f, 0.30f), new Color(1f, 0.86f, 0.62f))
            },
            {
                Theme.Forest,
                (new Color(0.30f, 0.27f, 0.21f), new Color(0.42f, 0.39f, 0.33f),
                 new Color(0.33f, 0.26f, 0.18f), new Color(1f, 0.72f, 0.40f))
            },
            {
                Theme.Swamp,
                (new Color(0.22f, 0.27f, 0.18f), new Color(0.32f, 0.35f, 0.28f),
                 new Color(0.26f, 0.24f, 0.20f), new Color(0.65f, 1f, 0.55f))
            },
            {
                Theme.Mountain,
                (new Color(0.72f, 0.80f, 0.88f), new Color(0.56f, 0.63f, 0.74f),
                 new Color(0.80f, 0.90f, 1f), new Color(0.6f, 0.8f, 1f))
            },
            {
                Theme.Plains,
                (new Color(0.64f, 0.54f, 0.36f), new Color(0.58f, 0.47f, 0.33f),
                 new Color(0.45f, 0.32f, 0.20f), new Color(1f, 0.8f, 0.5f))
            },
            {
                Theme.Mist,
                (new Color(0.13f, 0.13f, 0.16f), new Color(0.20f, 0.19f, 0.24f),
                 new Color(0.30f, 0.26f, 0.36f), new Color(0.55f, 0.85f, 1f))
            },
            {
                Theme.Ash,
                (new Color(0.21f, 0.16f, 0.15f), new Color(0.30f, 0.23f, 0.21f),
                 new Color(0.45f, 0.18f, 0.10f), new Color(1f, 0.45f, 0.20f))
            },
            {
                Theme.North,
                (new Color(0.78f, 0.86f, 0.94f), new Color(0.62f, 0.70f, 0.82f),
                 new Color(0.88f, 0.95f, 1f), new Color(0.68f, 0.90f, 1f))
            }
        };
        /// <summary>
        /// Any theme missing from Pal falls back to the Forest palette. That entry is read by
        /// indexer, so without a Forest entry this lookup would throw.
        /// </summary>
        static (Color floor, Color wall, Color trim, Color light) PalOf(Theme t)
        {
            return Pal.TryGetValue(t, out var p) ? p : Pal[Theme.Forest];
        }

        /// <summary>
        /// Formats with invariant culture and at most three decimals, dropping trailing zeros:
        /// 0.86f gives "0.86" and 1f gives "1", with a dot even on comma-decimal locales.
        /// </summary>
        static string F(float f) => f.ToString("0.###", CultureInfo.InvariantCulture);

        /// <summary>
        /// Gives the theme light colour as "r,g,b"; for Meadows this is "1,0.86,0.62". The layouts
        /// append range and intensity to it, as in "~light:1,0.86,0.62,7,1.1".
        /// </summary>
        static string Lit(Theme t)
        {
            var c = PalOf(t).light;
            return F(c.r) + "," + F(c.g) + "," + F(c.b);
        }

        // Look block for the runtime: fog, ambient, the palette light colour, a
        // particle kind and an ambience loop; arenas are flagged.
        static string AtmoLine(Theme t, bool arena = false)
        {
            // Each case sets fog and ambient as comma-separated number strings, plus a loop name
            // and a particle kind. The default branch covers Ash and any other theme value.
            string fog, amb, loop, part = "";
            switch (t)
            {
                case Theme.Meadows:
                    fog = "0.30,0.33,0.26,0.010"; amb = "0.40,0.40,0.34,1"; loop = "Crypt"; part = "motes"; break;
                case Theme.Forest:
                    fog = "0.20,0.18,0.13,0.014"; amb = "0.36,0.32,0.25,1"; loop = "Crypt"; part = "motes"; break;
                case Theme.Swamp:
                    fog = "0.13,0.18,0.11,0.020"; amb = "0.28,0.33,0.24,1"; loop = "SunkenCrypt"; part = "spores"; break;
                case Theme.Mountain:
                    fog = "0.40,0.48,0.58,0.018"; amb = "0.34,0.40,0.50,1"; loop = "SnowStorm"; part = "snow"; break;
                case Theme.Plains:
                    fog = "0.34,0.28,0.18,0.012"; amb = "0.42,0.36,0.26,1"; loop = "Crypt"; part = "motes"; break;
                case Theme.Mist:
                    fog = "0.10,0.11,0.16,0.016"; amb = "0.26,0.28,0.36,1"; loop = "Mistlands"; part = "wisps"; break;
                case Theme.North:
                    fog = "0.46,0.54,0.64,0.020"; amb = "0.36,0.44,0.56,1"; loop = "SnowStorm"; part = "snow"; break;
                default: // Ash
                    fog = "0.22,0.10,0.06,0.016"; amb = "0.40,0.24,0.18,1"; loop = "Ashlands_misty"; part = "embers"; break;
            }
            var lit = PalOf(t).light;
            // For Meadows the result is "fog=0.30,0.33,0.26,0.010 ambient=0.40,0.40,0.34,1
            // light=1,0.86,0.62 particles=motes loop=Crypt", with " arena=1" appended only when
            // arena is true. Fog and ambient are copied as written, while the light part is
            // reformatted through F.
            return "fog=" + fog + " ambient=" + amb + " light=" + F(lit.r) + ',' + F(lit.g) + ',' + F(lit.b)
                + " particles=" + part + " loop=" + loop
                + (arena ? " arena=1" : "");
        }

        // Runtime-side view of the same line.
        public static CellAtmo Atmo(Theme t)
        {
            // Parses the non-arena line for the theme, passing a new CellAtmo, so the arena flag
            // never appears in this result.
            return CellAtmo.Parse(AtmoLine(t), new CellAtmo());
        }

        // Palette-tinted instance of a real building prefab's material: stone floor
        // pieces for floors, stone/wood walls for everything else.
        static readonly Dictionary<string, Material> mats = new Dictionary<string, Material>();

        /// <summary>
        /// Returns null when ZNetScene has no instance, which sends Mat to its standard fallback.
        /// Candidates are tried in order, and the first MeshRenderer, inactive children included,
        /// whose shared material has a supported shader wins. That shared material is returned as
        /// is, and Mat copies it before tinting.
        /// </summary>
        static Material Source(bool floor)
        {
            if (ZNetScene.instance == null)
            {
                return null;
            }
            var cand = floor
                ? new[] { "stone_floor_2x2", "stone_wall_4x2", "woodfloor" }
                : new[] { "stone_wall_4x2", "stone_wall_2x1", "woodwall" };
            foreach (var c in cand)
            {
                var go = ZNetScene.instance.GetPrefab(c);
                if (go == null)
                {
                    continue;
                }
                foreach (var mr in go.GetComponentsInChildren<MeshRenderer>(true))
                {
                    if (mr.sharedMaterial != null && mr.sharedMaterial.shader != null
                        && mr.sharedMaterial.shader.isSupported)
                    {
                        return mr.sharedMaterial;
                    }
                }
            }
            return null;
        }

        static Material Mat(string kind, Theme t)
        {
            // The cache key joins kind and theme, e.g. "wall:Forest". A cached entry that compares
            // equal to null, such as a destroyed Unity material or a stored null, is rebuilt
            // rather than returned.
            var key = kind + ":" + t;
            if (mats.TryGetValue(key, out var m) && m != null)
            {
                return m;
            }

            var p = PalOf(t);
            Color col;
            // Floors take the palette floor colour, trim and cap the trim colour, and glow the
            // light colour. Roof takes the wall colour times 0.7, seam, gate and band take fixed
            // colours, and any other kind takes the wall colour. Multiplying a Color scales alpha
            // too, so the Forest roof becomes (0.294, 0.273, 0.231, 0.7).
            switch (kind)
            {
                case "floor":
                case "seamfloor":
                    col = p.floor;
                    break;
                case "trim":
                case "cap":
                    col = p.trim;
                    break;
                case "glow":
                    col = p.light;
                    break;
                case "seam":
                    col = new Color(0.36f, 0.35f, 0.33f); // dark mineral stitching
                    break;
                case "roof":
                    col = p.wall * 0.7f;
                    break;
                case "gate":
                    col = new Color(0.30f, 0.27f, 0.24f); // dull bronze plate
                    break;
                case "band":
                    col = new Color(0.16f, 0.15f, 0.15f); // dark iron bar
                    break;
                default:
                    col = p.wall;
                    break;
            }
            // seamfloor takes the palette floor in the switch and is then replaced here, so its
            // final colour is this fixed grey in every theme.
            if (kind == "seamfloor")
            {
                col = new Color(0.30f, 0.29f, 0.27f);
            }

            // Glow never copies a building material; it always takes the standard fallback, where
            // it also gets emission at twice its colour. Floor and seamfloor request the floor
            // candidate list, and every other kind requests the wall list.
            var src = kind == "glow" ? null : Source(kind == "floor" || kind == "seamfloor");
            if (src != null)
            {
                m = new Material(src)
                {
                    name = "PT hmap " + key
                };
                // The copy keeps the source shader. The tint applies only when that shader has a
                // _Color property; otherwise the copy keeps the source colours.
                if (m.HasProperty("_Color"))
                {
                    m.SetColor("_Color", col);
                }
            }
            else
            {
                m = HallsProp.Mat("PT hmap " + key, col); // standard-shader fallback
                if (kind == "glow" && m != null && m.HasProperty("_EmissionColor"))
                {
                    m.EnableKeyword("_EMISSION");
                    m.SetColor("_EmissionColor", col * 2f);
                }
            }

            // The material is cached even when it is null, and the null check above means that
            // case is retried on the next call.
            mats[key] = m;
            return m;
        }

        // A palette-tinted cube part with its box collider (glow parts have none and
        // cast no shadows). The texture tiles by the part's size.
        static MaterialPropertyBlock block;

        /// <summary>
        /// Builds one unit cube scaled to size under root, in local space; SetParent with false
        /// keeps the local values set right after it. The cube goes on HallMapBuilder.SolidLayer
        /// and keeps its default material when Mat returns null.
        /// </summary>
        public static GameObject Box(Transform root, Vector3 pos, Quaternion rot,
            Vector3 size, string kind, Theme t)
        {
            var g = GameObject.CreatePrimitive(PrimitiveType.Cube);
            g.name = "hmap-" + kind;
            g.transform.SetParent(root, false);
            g.transform.localPosition = pos;
            g.transform.localRotation = rot;
            g.transform.localScale = size;
            g.layer = HallMapBuilder.SolidLayer;
            var mr = g.GetComponent<MeshRenderer>();
            var m = Mat(kind, t);
            if (m != null)
            {
                mr.sharedMaterial = m;
            }
            if (kind == "glow")
            {
                mr.shadowCastingMode = ShadowCastingMode.Off;
                // Unity defers Destroy to the end of the frame, so the collider still exists when
                // this method returns.
                UnityEngine.Object.Destroy(g.GetComponent<Collider>());
            }

            // Texture density: tile by the two larger axes.
            if (block == null)
            {
                block = new MaterialPropertyBlock();
            }
            // One property block is shared by all boxes and cleared before each use. Tiling is the
            // two largest sizes divided by 4, at least 1. A 13 x 9.5 x 1 wall sorts to [1, 9.5,
            // 13] and tiles (3.25, 2.375), a 32 x 0.5 x 32 floor tiles (8, 8), and a 0.3 x 0.5 x
            // 0.1 glow inset tiles (1, 1).
            var v = new List<float> { size.x, size.y, size.z };
            v.Sort();
            block.Clear();
            block.SetVector("_MainTex_ST",
                new Vector4(Mathf.Max(1f, v[2] / 4f), Mathf.Max(1f, v[1] / 4f), 0f, 0f));
            mr.SetPropertyBlock(block);

            return g;
        }

        // Interior point light without shadows.
        // args: r,g,b or r,g,b,range,intensity.
        public static GameObject Lamp(Transform root, Vector3 pos, string args)
        {
            // Splits the argument string on commas. For "1,0.72,0.4,7,1.1" the light gets colour
            // (1, 0.72, 0.4), range 7 and intensity 1.1.
            var a = args.Split(',');
            // This local F hides the class-level formatter. It returns the number at index i, or
            // the default d when the entry is missing or fails to parse with invariant culture, so
            // "0.6,0.8,1" alone gives range 8 and intensity 1.
            float F(int i, float d)
            {
                return i < a.Length
                       && float.TryParse(a[i], NumberStyles.Float, CultureInfo.InvariantCulture, out var v)
                           ? v
                           : d;
            }

            var g = new GameObject("hmap-light");
            g.transform.SetParent(root, false);
            g.transform.localPosition = pos;
            var light = g.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = new Color(F(0, 1f), F(1, 0.8f), F(2, 0.55f));
            light.range = F(3, 8f);
            light.intensity = F(4, 1f);
            light.shadows = LightShadows.None;
            HallsLight.Cap(light, false);
            return g;
        }

        /// <summary>
        /// The index equals the wall side in Cell, where side k is turned k * 90 degrees, so N, E,
        /// S and W name the +z, +x, -z and -x walls.
        /// </summary>
        static readonly string[] SideKey = new[] { "N", "E", "S", "W" }; // side names by wall index 0..3
    }
}
