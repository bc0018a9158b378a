/*
 * Declares the craft window's fog controller and the mesh graphics it points to, all in an inert
 * form. Queries return fixed answers: every chunk is open, no piece sits under a point, depth is
 * -1e6, and shapes, outlines and the carousel are empty. Setters and hover calls change nothing,
 * and each graphic's OnPopulateMesh clears its vertex helper, so it emits no geometry. Create is
 * the only method that builds an object. The nested structs and CraftSketch's lists hold corridor,
 * rune, seam and sketch data as plain fields.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace PassiveTree.UI
{
    // The craft window's fog controller.  The fog itself is switched off
    // (`Off`), so every chunk reads as open and nothing is drawn.
    public class CraftFog : MonoBehaviour
    {
        /// <summary>
        /// Off is a getter-only property, not a field, so it reads true every time and cannot be
        /// switched at run time.
        /// </summary>
        public static bool Off { get { return true; } }
        // Dev-only instrumentation switches.
        public static bool Dev = false;
        public static bool Debug = false;
        public static bool WaveOn = false;

        public CraftSketch Sketch;
        public CraftSketch SketchStrokes;
        public CraftRunes EdgeRunes;
        public CraftRunes SeamRunes;
        public CraftSeams SeamGraphic;
        public CraftDashes DashGraphic;
        public Action Changed;

        public static void DevLog(string s)
        {
        }

        /// <summary>
        /// A fresh empty array is allocated on each read, so a loop over it runs zero times.
        /// </summary>
        public static int[] Carousel { get { return new int[0]; } }
        public static void StepStyle(int dir) { return; }

        public static void SetStyle(int s) { }

        public static string StyleName(int s)
        {
            return "";
        }

        public static void Prewarm() { }
        public static bool Ready { get { return true; } }
        public static bool Failed { get { return false; } }
        public static void Invalidate() { }

        public static CraftFog Create(RectTransform parent)
        {
            GameObject go = UiKit.Go("CraftFog", parent);
            // The object is deactivated before AddComponent, so the new CraftFog starts inactive;
            // Unity postpones its Awake and OnEnable until something activates the object.
            go.SetActive(false);
            return go.AddComponent<CraftFog>();
        }

        public bool Animating { get { return false; } }
        public IEnumerable<Shape> Shapes { get { return new Shape[0]; } }

        /// <summary>
        /// IsOpen returns true for any index, including negative or past-the-end values.
        /// </summary>
        public bool IsOpen(int chunk) { return true; }
        public void SetOpen(int chunk, bool on) { }
        public void SetOpen(int chunk, bool on, Vector2 src) { }
        public void OpenInstant(int chunk) { }
        /// <summary>
        /// Both depth queries return the same constant, -1e6, for every point.
        /// </summary>
        public float Depth(Vector2 p) { return -1e6f; }
        public float BaseDepth(Vector2 p) { return -1e6f; }

        /// <summary>
        /// -1 means no piece at p, and it is the answer for every point.
        /// </summary>
        public int PieceAt(Vector2 p) { return -1; }
        public Vector2 BadgeAt(int chunk) { return Vector2.zero; }
        /// <summary>
        /// Unlike the other queries, this one does real work: it returns the position of c within
        /// CraftTree.Chunks.
        /// </summary>
        public int ChunkIndex(CraftTree.Chunk c) { return CraftTree.Chunks.IndexOf(c); }

        // The u,v outline of one tree island, for the overlay's highlight mesh.
        public Vector2[] AreaOutline(int chunk) { return new Vector2[0]; }

        // `Dashes` is the flat segment list the `CraftDashes` graphic consumes;
        // each Vector4 is one u,v segment end-to-end.
        public List<Vector4> Dashes = new List<Vector4>();
        public float PxPerUnit = 1f;
        public void Hover(int chunk) { }
        /// <summary>
        /// The shape is built from the endpoints and radius and returned without being stored, so
        /// Shapes stays empty afterwards.
        /// </summary>
        public Shape AddCorridor(Vector2 from, Vector2 to, float radius, bool instant)
        {
            // Id -1 marks the shape as one no corridor owns, so closing it
            // touches nothing.
            return new Shape { A = from, B = to, R = radius, Id = -1 };
        }
        public List<Shape> AddCorridorPath(Vector2[] path, float radius)
        {
            return new List<Shape>();
        }
        public void CloseCorridor(Shape sh)
        {
        }
        public void ScalesChanged() { }
        public void SearchHighlight(bool on, List<int> areas) { }

        public static readonly string[] StyleIds = { "clouds", "drawn", "runes", "parchment", "stars" };
        /// <summary>
        /// CurrentStyle is an index into StyleIds, so 3 selects "parchment", even though StyleName
        /// returns an empty string for any index.
        /// </summary>
        public static int CurrentStyle = 3;
        /// <summary>
        /// Because the field is volatile, a read on one thread is not served a stale value written
        /// on another.
        /// </summary>
        public static volatile float LayoutProgress = 1f;

        public struct RunePlace { public Vector2 P; public Vector2 D; public Vector2 Next; public Vector2 NextD; public float S; public float Step; public float Seed; public int K; public int Count; public byte G; public byte Kind; public short A, B; }

        // A seam line with its two end boards.
        public class SeamLine { public Vector2[] Pts; public short A, B; }

        public static float GladeScale = 0f, LinkScale = 0f;
        // The sliders run 0..1 of this cap; their labels read it as a percentage.
        public const float GladeScaleMax = 1f;

        /// <summary>
        /// A and B are the endpoints and R the radius that AddCorridor copies in; that method
        /// leaves NoGladeA and NoGladeB false.
        /// </summary>
        public struct Shape { public Vector2 A, B; public float R; public int Id; public bool NoGladeA, NoGladeB; }
    }

    public class CraftDashes : BigMeshGraphic
    {
        public List<Vector4> Segments;
        public float Width = 1.5f;
        public float HaloWidth = 7f;
        /// <summary>
        /// Clearing the helper on every rebuild leaves an empty mesh, so Segments, Width and
        /// HaloWidth do not change what is drawn.
        /// </summary>
        protected override void OnPopulateMesh(VertexHelper vh) { vh.Clear(); }
    }

    public class CraftRunes : BigMeshGraphic
    {
        public int Hover = -1;
        public List<CraftFog.RunePlace> Places;
        public CraftFog Fog;
        public Color Tint = Color.white;
        public Color Lit = Color.white;
        protected override void OnPopulateMesh(VertexHelper vh) { vh.Clear(); }
    }

    public class CraftSeams : BigMeshGraphic
    {
        public float EdgeAlpha = 1f, Amount = 0f;
        public List<CraftFog.SeamLine> Lines;
        public List<CraftFog.SeamLine> Edges;
        public CraftFog Fog;
        /// <summary>
        /// Style starts at -1, which is below every index of CraftFog.StyleIds.
        /// </summary>
        public int Style = -1;
        // Hovered chunk index, -1 = none.
        public int Hover = -1;
        protected override void OnPopulateMesh(VertexHelper vh) { vh.Clear(); }
    }

    public class CraftSketch : BigMeshGraphic
    {
        public struct Entry { public Vector2[] Pts; public bool Taken; }
        public int Style = -1;
        public struct Link { public Vector2 K, V; public Vector2[] Pts; public bool Walked; public int State; }
        public struct Mark { public Vector2 P; public float R, MaxPx; public int State, Seed; }
        public struct Stroke
        {
            public Vector2 K, V, From;
            public Vector2[] Pts;
            public float Solid;
        }

        /// <summary>
        /// readonly fixes these list references but not their contents, so callers can still add
        /// and clear entries.
        /// </summary>
        public readonly List<Mark> Marks = new List<Mark>();
        public readonly List<Link> Links = new List<Link>();
        public readonly List<Stroke> Strokes = new List<Stroke>();
        public readonly List<Entry> Entries = new List<Entry>();

        public Rect DebugRect;
        protected override void OnPopulateMesh(VertexHelper vh) { vh.Clear(); }
    }

    // Where the floating guide for a search sits; for now always at `home`.
    public static class CraftRevealGuide
    {
        public struct Placement { public Vector2 Position; public float Angle; public bool Edge; }
        public static Placement Place(Rect viewport, Vector2 target, Vector2 home, float margin)
        {
            // Only Position is set, to home; Angle and Edge keep their struct defaults of 0 and
            // false.
            return new Placement { Position = home };
        }
    }
}
