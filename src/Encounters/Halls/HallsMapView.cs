/*
 * Draws the hall map as procedural UI meshes and answers questions about what was drawn.
 * HallsMapView holds the room list, with each room paired with its glyph Image and its
 * HallsInkMark, plus the HallsMapLinks graphic; its read-only properties filter and count that
 * list each time they are read. HallsMapLinks builds dashed passage lines from its Edges, and
 * HallsInkMark draws either a tick or two rings; both build every quad through
 * HallsMapLinks.Strip. Both graphics read their fields only while their mesh is rebuilt, so edits
 * to Edges or Visited appear after the graphic is marked dirty.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace PassiveTree.Encounters.Halls;

/// The hall map: the rooms with their glyph art and ink marks, and the
/// passages between them. Holds what was drawn and answers what it shows.
public sealed class HallsMapView : MonoBehaviour
{
    /// <summary>
    /// May be unset; WalkedLinks then reads zero.
    /// </summary>
    public HallsMapLinks Links;

    /// Every room on the map with its glyph and its mark.
    public readonly System.Collections.Generic.List<(HallsMap.Room R, Image Art, HallsInkMark Ink)> Rooms = new();

    /// The room kinds whose glyph found art.
    public IEnumerable<string> KindsShown => Rooms.Where(x => x.Art != null && x.Art.sprite != null).Select(x => x.R.Kind).Distinct();
    /// <summary>
    /// The ink mark of the first room whose state is "current", or null when no room is current.
    /// </summary>
    public HallsInkMark Current => Rooms.Where(x => x.R.State == "current").Select(x => x.Ink).FirstOrDefault();
    /// <summary>
    /// Counts visited rooms whose mark exists, is active and is set to draw the tick; a visited
    /// room whose mark is missing or inactive does not count.
    /// </summary>
    public int Ticks => Rooms.Count(x => x.R.State == "visited" && x.Ink != null && x.Ink.gameObject.activeSelf && x.Ink.Visited);
    public int WalkedLinks => Links != null ? Links.Edges.Count(e => e.Walked) : 0;
}

/// The hall map's passages: straight dashed lines trimmed at both ends to
/// leave the rooms open, bold where they were walked, pale where they lie
/// untrodden.
public sealed class HallsMapLinks : MaskableGraphic
{
    public sealed class Edge
    {
        /// <summary>
        /// Endpoints in the graphic's local space; CutA and CutB are how far the drawn line stops
        /// short of A and of B.
        /// </summary>
        public Vector2 A, B;
        public float CutA, CutB;
        public bool Walked;
    }

    public readonly List<Edge> Edges = new();

    static readonly Color WalkedInk = new(0.475f, 0.235f, 0.125f, 0.95f);
    static readonly Color RestInk = new(0.40f, 0.322f, 0.216f, 0.70f);

    protected override void OnEnable()
    {
        base.OnEnable();
        // The passages are only drawn, so they never take pointer hits meant for the rooms
        // beneath.
        raycastTarget = false;
    }

    protected override void OnPopulateMesh(VertexHelper vh)
    {
        vh.Clear();
        foreach (var e in Edges)
        {
            var d = e.B - e.A;
            // An edge no longer than its two trims together would leave nothing, or a reversed
            // line, so it is skipped.
            if (d.magnitude <= e.CutA + e.CutB) { continue; }
            var dir = d.normalized;
            var a = e.A + dir * e.CutA;
            // Example: A=(0,0), B=(100,0), both cuts 20 give a start at x=20 and a span of 60, so
            // dashes start at t=0,12,24,36,48, covering x 20–24, 32–36, 44–48, 56–60 and 68–72.
            var span = (e.B - dir * e.CutB - a).magnitude;
            var width = e.Walked ? 2.8f : 1.9f;
            var color = e.Walked ? WalkedInk : RestInk;
            // A dash of four every twelve along the passage.
            for (var t = 0f; t < span; t += 12f)
            {
                // Min stops the last dash at the trimmed end; multiplying by this.color lets the
                // graphic's own colour and alpha tint both inks.
                Strip(vh, a + dir * t, a + dir * Mathf.Min(t + 4f, span), width, color * this.color);
            }
        }
    }

    /// <summary>
    /// Appends one quad from a to b of the given width as two triangles after whatever the helper
    /// already holds; if a equals b the normal is zero and the quad has no area.
    /// </summary>
    internal static void Strip(VertexHelper v, Vector2 a, Vector2 b, float width, Color c)
    {
        var n = (b - a).normalized;
        // o is half the width along the perpendicular of a→b, so the corners sit width/2 on either
        // side of the segment.
        var o = new Vector2(-n.y, n.x) * width * 0.5f;
        // Indices start from the current vertex count, so each strip uses only its own four
        // vertices.
        var i = v.currentVertCount;
        v.AddVert(a - o, c, Vector2.zero);
        v.AddVert(a + o, c, Vector2.zero);
        v.AddVert(b + o, c, Vector2.zero);
        v.AddVert(b - o, c, Vector2.zero);
        v.AddTriangle(i, i + 1, i + 2);
        v.AddTriangle(i + 2, i + 3, i);
    }
}

/// One room marked on the hall map: a tick once visited, otherwise a double
/// ring whose alpha breathes.
public sealed class HallsInkMark : MaskableGraphic
{
    static readonly Color Ink = new(0.533f, 0.286f, 0.153f, 1f);

    public bool Visited;

    void Update()
    {
        // A visited mark stays steady; only the ring pulses.
        if (Visited) { return; }
        var c = color;
        // Alpha swings between 0.68 and 1.0 over a three-second cycle, on unscaled time so it
        // keeps moving while time is scaled or paused.
        c.a = 0.84f + (0.16f * Mathf.Sin(Time.unscaledTime * Mathf.PI * 2f / 3f));
        color = c;
    }

    protected override void OnPopulateMesh(VertexHelper v)
    {
        v.Clear();
        Rect r = rectTransform.rect;
        // The ink's own alpha is fixed at one, so the pulse comes only from this.color's alpha.
        var c = new Color(Ink.r, Ink.g, Ink.b, 1f) * this.color;
        if (Visited)
        {
            // A tick in the top-right of the room.
            var s = new Vector2(r.xMax - 22f, r.yMin + 20f);
            HallsMapLinks.Strip(v, s + new Vector2(-8f, 0f), s + new Vector2(-2f, -5f), 3f, c);
            HallsMapLinks.Strip(v, s + new Vector2(-2f, -5f), s + new Vector2(10f, 11f), 3f, c);
            return;
        }
        const int seg = 64;
        for (var band = 0; band < 2; band++)
        {
            for (var i = 0; i < seg; i++)
            {
                var a = i * Mathf.PI * 2f / seg;
                var b = (i + 1) * Mathf.PI * 2f / seg;
                // Radii follow the rect's width: the inner band is 0.45 of it and 2 wide, the
                // outer band 0.465 and 1 wide.
                var rad = r.width * (band == 0 ? 0.45f : 0.465f);
                // The second ring is offset toward the upper left.
                var center = r.center + new Vector2(band * -2f, band * 2f);
                HallsMapLinks.Strip(v,
                    center + new Vector2(Mathf.Cos(a) * rad, Mathf.Sin(a) * rad * (1f + (0.02f * Mathf.Sin(a * 3f)))),
                    center + new Vector2(Mathf.Cos(b) * rad, Mathf.Sin(b) * rad * (1f + (0.02f * Mathf.Sin(b * 3f)))),
                    band == 0 ? 2f : 1f, c);
            }
        }
    }
}
