/*
 * Gives oil items their own bottle mesh and a material for each element. Apply is the entry point.
 * For each renderer under the bottle, it loads a mesh once from an embedded binary resource
 * through ReadMesh, gives it wrapped cylindrical UVs with Remap, and assigns a material cloned
 * from the renderer's own and textured with an embedded PNG for that element. The mesh and the
 * per-element materials are static, marked DontDestroyOnLoad and reused by later calls.
 * Separately, Surface, with Hue, Mark and Line, paints a 64x64 texture for an element in code.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using PassiveTree.UI;

namespace PassiveTree
{
    /// Внешний вид предметов масла: собственный меш бутылки и материал со своей
    /// текстурой для каждой стихии.
    public static class OilAppearance
    {
        /// <summary>
        /// Keyed by element only, so each element's material is cloned from whichever renderer
        /// first asked for it.
        /// </summary>
        private static readonly Dictionary<string, Material> materials = new Dictionary<string, Material>();
        private static Mesh bottleMesh;

        /// <summary>
        /// Any element other than fire, frost and lightning, poison included, gets the last colour.
        /// </summary>
        public static Color Hue(string element)
        {
            switch (element)
            {
                case "fire": return new Color(0.92f, 0.24f, 0.025f);
                case "frost": return new Color(0.29f, 0.67f, 0.81f);
                case "lightning": return new Color(0.93f, 0.65f, 0.025f);
                default: return new Color(0.38f, 0.47f, 0.085f);
            }
        }

        public static Mesh Remap(Mesh source)
        {
            Mesh mesh = UnityEngine.Object.Instantiate(source);
            mesh.name = "PT_OilBottle_" + source.name;
            var bounds = mesh.bounds;
            var sourceVertices = mesh.vertices;
            var uv = new Vector2[sourceVertices.Length];
            for (int i = 0; i < sourceVertices.Length; i++)
            {
                // Cylindrical projection: u is the angle around the bounds centre in the x-z
                // plane, mapped from -pi..pi to 0..1. v is the height above the bottom divided by
                // the total height; the 0.0001 floor avoids dividing by zero on a flat mesh.
                var delta = sourceVertices[i] - bounds.center;
                uv[i] = new Vector2(0.5f + Mathf.Atan2(delta.x, delta.z) / (2f * Mathf.PI),
                    (sourceVertices[i].y - bounds.min.y) / Mathf.Max(0.0001f, bounds.size.y));
            }

            var source3 = mesh.triangles;
            var vertices = new Vector3[source3.Length];
            var normals = new Vector3[source3.Length];
            var uv3 = new Vector2[source3.Length];
            var triangles = new int[source3.Length];
            var sourceNormals = mesh.normals;
            // Each triangle gets its own three vertices, so its UVs can be shifted without moving
            // its neighbours; the result has as many vertices as indices.
            for (int t = 0; t < source3.Length; t += 3)
            {
                float a = 1f;
                float b = 0f;
                for (int k = 0; k < 3; k++)
                {
                    float x = uv[source3[t + k]].x;
                    a = Mathf.Min(a, x);
                    b = Mathf.Max(b, x);
                }
                for (int k = 0; k < 3; k++)
                {
                    int index = source3[t + k];
                    vertices[t + k] = sourceVertices[index];
                    normals[t + k] = sourceNormals[index];
                    uv3[t + k] = uv[index];
                    // A triangle that spans more than half the u range crosses the atan2 seam, so
                    // its low vertices move up by 1. For example, 0.98 and 0.02 become 0.98 and
                    // 1.02, and the Repeat wrap mode maps 1.02 back onto the texture.
                    if (b - a > 0.5f && uv3[t + k].x < 0.5f) uv3[t + k].x += 1f;
                    triangles[t + k] = t + k;
                }
            }

            mesh.Clear();
            mesh.vertices = vertices;
            mesh.normals = normals;
            mesh.uv = uv3;
            mesh.triangles = triangles;
            mesh.RecalculateBounds();
            // Tangents are derived from the normals and UVs set just above.
            mesh.RecalculateTangents();
            return mesh;
        }
        public static Mesh ReadMesh(Stream stream)
        {
            // Disposing the reader also closes the stream passed in. The layout is two int32
            // counts, then six floats per vertex (position, then normal), then the int32 indices.
            using (var reader = new BinaryReader(stream))
            {
                int vertexCount = reader.ReadInt32();
                int indexCount = reader.ReadInt32();
                // Vertex counts outside 1..10000, index counts outside 1..30000 and any index
                // outside the vertex range throw InvalidDataException rather than build a broken
                // mesh.
                if (vertexCount <= 0 || vertexCount > 10000 || indexCount <= 0 || indexCount > 30000)
                {
                    throw new InvalidDataException("Oil mesh header");
                }

                var vertices = new Vector3[vertexCount];
                var normals = new Vector3[vertexCount];
                var triangles = new int[indexCount];
                for (int i = 0; i < vertexCount; i++)
                {
                    vertices[i] = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                    normals[i] = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                }
                for (int i = 0; i < indexCount; i++)
                {
                    triangles[i] = reader.ReadInt32();
                    if (triangles[i] < 0 || triangles[i] >= vertexCount)
                    {
                        throw new InvalidDataException("Oil mesh index");
                    }
                }

                var mesh = new Mesh { name = "PT_OilBottleNative", vertices = vertices, normals = normals, triangles = triangles };
                mesh.RecalculateBounds();
                return mesh;
            }
        }

        /// <summary>
        /// Distance from point to the segment first-second; the projection is clamped to 0..1, so
        /// points beyond an end are measured to that end.
        /// </summary>
        private static float Line(Vector2 point, Vector2 first, Vector2 second)
        {
            var edge = second - first;
            return (point - (first + edge * Mathf.Clamp01(Vector2.Dot(point - first, edge) / edge.sqrMagnitude))).magnitude;
        }

        /// <summary>
        /// Tests whether a point in glyph space, roughly -1..1 per axis, lies within 0.1 of a
        /// stroke. The strokes are a three-segment zigzag for lightning, three lines through the
        /// origin at 0, 60 and 120 degrees for frost, a diamond outline plus a central dot for
        /// poison, and a closed ten-segment polyline for any other element.
        /// </summary>
        private static bool Mark(string element, Vector2 point)
        {
            if (element == "lightning")
            {
                return Line(point, new Vector2(.23f, .88f), new Vector2(-.18f, .02f)) < .1f
                    || Line(point, new Vector2(-.18f, .02f), new Vector2(.17f, .02f)) < .1f
                    || Line(point, new Vector2(.17f, .02f), new Vector2(-.22f, -.85f)) < .1f;
            }
            if (element == "frost")
            {
                for (int i = 0; i < 3; i++)
                {
                    float angle = i * Mathf.PI / 3f;
                    var tip = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * .72f;
                    if (Line(point, -tip, tip) < .1f) return true;
                }
                return false;
            }
            if (element == "poison")
            {
                var top = new Vector2(0f, .78f); var left = new Vector2(-.45f, -.24f);
                var bottom = new Vector2(0f, -.68f); var right = new Vector2(.45f, -.24f);
                return Line(point, top, left) < .1f || Line(point, left, bottom) < .1f
                    || Line(point, bottom, right) < .1f || Line(point, right, top) < .1f
                    || point.magnitude < .12f;
            }
            var petal = new[]
            {
                new Vector2(0f, .8f), new Vector2(.12f, .25f), new Vector2(-.12f, -.12f),
                new Vector2(.1f, -.4f), new Vector2(.28f, -.03f), new Vector2(.4f, .18f),
                new Vector2(.38f, -.35f), new Vector2(.06f, -.72f), new Vector2(-.36f, -.38f),
                new Vector2(-.31f, .01f), new Vector2(0f, .8f)
            };
            for (int i = 1; i < petal.Length; i++)
            {
                if (Line(point, petal[i - 1], petal[i]) < .1f) return true;
            }
            return false;
        }
        public static Texture2D Surface(string element)
        {
            var texture = new Texture2D(64, 64, TextureFormat.RGBA32, false) { name = "PT_OilSurface_" + element };
            var pixels = new Color[64 * 64];
            var hue = Hue(element);
            for (int row = 0; row < 64; row++)
            {
                for (int x = 0; x < 64; x++)
                {
                    float u = (x + .5f) / 64f;
                    float v = (row + .5f) / 64f;
                    // grain is shared by blocks of 4 by 3 pixels, while mark changes per pixel.
                    // Their remainders add 0 to 0.33 and 0 to 0.105 to the shade, which is then
                    // snapped to eighths, giving 0.75 to 1.25.
                    uint grain = (uint)((x >> 2) * 193 + (row / 3) * 479 + 113);
                    grain = (grain ^ (grain >> 13)) * 1274126177u;
                    uint mark = (uint)(x * 374761393) + (uint)(row * 668265263);
                    mark = (mark ^ (mark >> 13)) * 1274126177u;
                    float shade = 0.76f + (grain % 7u) * 0.055f + (mark % 4u) * 0.035f;
                    shade = Mathf.Round(shade * 8f) / 8f;
                    Color pixel;
                    // v is the height that Remap assigns, so these thresholds paint horizontal
                    // bands from the top down; everything below 0.62 takes the element colour.
                    if (v > 0.89f) pixel = new Color(0.55f, 0.37f, 0.15f) * shade;
                    else if (v > 0.80f) pixel = new Color(0.24f, 0.23f, 0.2f) * (shade + 0.15f);
                    else if (v > 0.75f) pixel = new Color(0.32f, 0.13f, 0.055f) * shade;
                    else if (v > 0.62f) pixel = new Color(0.2f, 0.115f, 0.045f) * shade;
                    else
                    {
                        // The colour darkens downward through a SmoothStep over v/0.62 snapped to
                        // eighths. A thin band just under 0.62 is pushed toward a brighter hue,
                        // and a narrow Gaussian stripe around u 0.37 adds a pale highlight.
                        float glow = Mathf.Round(Mathf.SmoothStep(0.46f, 0.9f, v / 0.62f) * 8f) / 8f;
                        pixel = hue * (shade * glow);
                        if (v > 0.585f) pixel = Color.Lerp(pixel, hue * 1.15f, 0.75f);
                        float glint = Mathf.Exp(-Mathf.Pow((u - 0.37f) / 0.028f, 2f)) * 0.3f;
                        pixel = Color.Lerp(pixel, new Color(0.93f, 0.85f, 0.59f), glint);
                        // The glyph is drawn twice, centred at u 0.25 and 0.75 at height 0.36,
                        // because u runs once around the bottle; dividing by 0.1 and 0.13 spreads
                        // Mark's unit space over that area.
                        float centerU = u < 0.5f ? 0.25f : 0.75f;
                        var local = new Vector2((u - centerU) / 0.1f, (v - 0.36f) / 0.13f);
                        if (Mark(element, local))
                        {
                            pixel = Color.Lerp(hue, new Color(1f, 0.92f, 0.63f), 0.77f);
                        }
                    }
                    // Channels are snapped to steps of 1/24, and alpha is forced to 1.
                    pixel.r = Mathf.Round(pixel.r * 24f) / 24f;
                    pixel.g = Mathf.Round(pixel.g * 24f) / 24f;
                    pixel.b = Mathf.Round(pixel.b * 24f) / 24f;
                    pixel.a = 1f; pixels[row * 64 + x] = pixel;
                }
            }
            texture.SetPixels(pixels);
            texture.Apply(false, false);
            texture.wrapMode = TextureWrapMode.Repeat;
            texture.filterMode = FilterMode.Point;
            return texture;
        }

        public static void Apply(GameObject bottle, string element)
        {
            foreach (var filter in bottle.GetComponentsInChildren<MeshFilter>(true))
            {
                var renderer = filter.GetComponent<MeshRenderer>();
                // Filters with no MeshRenderer or no mesh are left unchanged.
                if (renderer == null || filter.sharedMesh == null) continue;
                // The mesh is built once and shared. The ReadMesh result is destroyed after Remap
                // clones it, and if an exception is thrown, bottleMesh stays null so the next call
                // tries again.
                if (bottleMesh == null)
                {
                    var stream = typeof(OilAppearance).Assembly.GetManifestResourceStream("PassiveTree.oil.mesh");
                    if (stream == null) throw new InvalidDataException("Missing oil bottle mesh");
                    var source = ReadMesh(stream);
                    bottleMesh = Remap(source);
                    UnityEngine.Object.Destroy(source);
                    UnityEngine.Object.DontDestroyOnLoad(bottleMesh);
                }
                filter.sharedMesh = bottleMesh;
                // If a PNG is missing or cannot be decoded, an exception is thrown before that
                // element is cached.
                if (!materials.TryGetValue(element, out var material))
                {
                    material = new Material(renderer.sharedMaterial) { name = "PT_OilMaterial_" + element };
                    using (var input = typeof(OilAppearance).Assembly.GetManifestResourceStream("PassiveTree.oil.surface." + element + ".png"))
                    {
                        if (input == null) throw new InvalidDataException("Missing oil surface " + element);
                        var source = new byte[input.Length];
                        input.Read(source, 0, source.Length);
                        var decoded = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                        if (!UiKit.LoadPng(decoded, source, false))
                        {
                            UnityEngine.Object.Destroy(decoded);
                            throw new InvalidDataException("Invalid oil surface " + element);
                        }
                        decoded.wrapMode = TextureWrapMode.Repeat;
                        decoded.filterMode = FilterMode.Point;
                        UnityEngine.Object.DontDestroyOnLoad(decoded);
                        material.mainTexture = decoded;
                    }
                    material.mainTextureScale = Vector2.one;
                    material.mainTextureOffset = Vector2.zero;
                    // A white tint keeps the PNG colours as they are. The source material's normal
                    // and metallic maps and their keywords are cleared and fixed metallic and
                    // gloss values are set, so the new texture alone shapes the surface.
                    if (material.HasProperty("_Color")) material.SetColor("_Color", Color.white);
                    if (material.HasProperty("_BumpMap")) material.SetTexture("_BumpMap", null);
                    if (material.HasProperty("_MetallicGlossMap")) material.SetTexture("_MetallicGlossMap", null);
                    if (material.HasProperty("_Metallic")) material.SetFloat("_Metallic", 0.14f);
                    if (material.HasProperty("_Glossiness")) material.SetFloat("_Glossiness", 0.38f);
                    material.DisableKeyword("_NORMALMAP");
                    material.DisableKeyword("_METALLICGLOSSMAP");
                    UnityEngine.Object.DontDestroyOnLoad(material);
                    materials[element] = material;
                }
                renderer.sharedMaterial = material;
            }
        }

    }
}
