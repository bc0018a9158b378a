using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace PassiveTree.Encounters.Halls
{
    /// <summary>
    /// The drawn rooms of the halls map, each with its icon and ink mark, and the links between them.
    /// </summary>
    public sealed class HallsMapView : UnityEngine.MonoBehaviour
    {
        /// <summary>
        /// Each entry pairs a room with its drawn icon and ink mark; the icon or the mark may be
        /// null, and the getters below skip those.
        /// </summary>
        public readonly List<(HallsMap.Room room, Image icon, HallsInkMark halo)> Rooms =
            new List<(HallsMap.Room, Image, HallsInkMark)>();

        public HallsMapLinks Links;

        /// <summary>
        /// Only rooms whose icon has a sprite count, so a room kind with no picture is never listed
        /// as shown.
        /// </summary>
        public System.Collections.Generic.IEnumerable<string> KindsShown =>
            Rooms.Where(x => x.icon != null && x.icon.sprite != null).Select(x => x.room.Kind).Distinct();

        /// <summary>
        /// Null when no room is in the "current" state; if several are, the first in list order
        /// wins.
        /// </summary>
        public HallsInkMark Current =>
            Rooms.Where(x => x.room.State == "current").Select(x => x.halo).FirstOrDefault();

        /// <summary>
        /// A visited room counts only when its mark exists, is active and has switched to the tick,
        /// so a hidden or still-breathing mark adds nothing.
        /// </summary>
        public int Ticks => Rooms.Count(x => x.room.State == "visited" && x.halo != null
            && x.halo.gameObject.activeSelf && x.halo.Visited);

        public int WalkedLinks => Links == null ? 0 : Links.Edges.Count(e => e.Walked);
    }

    /// <summary>
    /// The links between rooms as dashed ink lines, thicker and darker where the run has walked.
    /// </summary>
    public sealed class HallsMapLinks : UnityEngine.UI.MaskableGraphic
    {
        public sealed class Edge
        {
            public Vector2 A, B;
            public float CutA, CutB;
            public bool Walked;
        }

        public readonly List<Edge> Edges = new List<Edge>();
        static readonly Color WalkedInk = new Color(0.475f, 0.235f, 0.125f, 0.95f);
        static readonly Color RestInk = new Color(0.40f, 0.322f, 0.216f, 0.7f);

        protected override void OnEnable()
        {
            base.OnEnable();
            // The lines are drawn over the room icons; turning off raycasts keeps them from
            // catching clicks meant for the rooms underneath.
            raycastTarget = false;
        }

        protected override void OnPopulateMesh(UnityEngine.UI.VertexHelper vh)
        {
            vh.Clear();
            foreach (var e in Edges)
            {
                var span = e.B - e.A;
                // Links too short to survive both end cuts are skipped, so a dash never runs
                // backwards across an icon.
                if (span.magnitude <= e.CutA + e.CutB)
                {
                    continue;
                }
                var dir = span.normalized;
                var a = e.A + dir * e.CutA;
                // The drawn length runs between the two cut points, e.g. a span of 100 with cuts
                // of 20 and 30 leaves 50.
                var len = (e.B - dir * e.CutB - a).magnitude;
                var w = e.Walked ? 2.8f : 1.9f;
                // Multiplying by the graphic's own color lets a fade of the whole map fade the
                // lines with it.
                var col = (e.Walked ? WalkedInk : RestInk) * color;
                // Every 12 units a 4-unit dash is drawn, clipped at the end, so a 50 long line
                // gets dashes at 0, 12, 24, 36 and 48, the last only 2 long.
                for (float t = 0f; t < len; t += 12f) // dashes
                {
                    Strip(vh, a + dir * t, a + dir * Mathf.Min(t + 4f, len), w, col);
                }
            }
        }

        /// <summary>
        /// Draws one segment as a quad of the given width, centred on the line from a to b; the
        /// points should differ, or the direction, and with it the width, comes out zero.
        /// </summary>
        internal static void Strip(UnityEngine.UI.VertexHelper v, Vector2 a, Vector2 b, float width, Color c)
        {
            var d = (b - a).normalized;
            var n = new Vector2(-d.y, d.x) * width * 0.5f;
            int i = v.currentVertCount;
            v.AddVert(a - n, c, Vector2.zero); v.AddVert(a + n, c, Vector2.zero);
            v.AddVert(b + n, c, Vector2.zero); v.AddVert(b - n, c, Vector2.zero);
            v.AddTriangle(i, i + 1, i + 2); v.AddTriangle(i + 2, i + 3, i);
        }
    }

    /// <summary>
    /// A hand-drawn double ring around a room's icon; while the room is not visited it breathes (about 0.3 Hz).
    /// Once visited, a tick under the lower right corner instead.
    /// </summary>
    public sealed class HallsInkMark : UnityEngine.UI.MaskableGraphic
    {
        public bool Visited;
        static readonly Color Ink = new Color(0.533f, 0.286f, 0.153f, 1f);

        void Update()
        {
            if (Visited)
            {
                return;
            }
            var c = color;
            // The period is 3 seconds, about 0.33 Hz, and alpha swings between 0.68 and 1.0;
            // unscaled time keeps the breathing going while the game is paused.
            c.a = 0.84f + 0.16f * Mathf.Sin(Time.unscaledTime * Mathf.PI * 2f / 3f);
            // Setting color marks the graphic dirty, so the mesh is rebuilt every frame while the
            // room is not visited.
            color = c;
        }

        protected override void OnPopulateMesh(UnityEngine.UI.VertexHelper v)
        {
            v.Clear();
            var r = rectTransform.rect;
            var col = new Color(Ink.r, Ink.g, Ink.b, 1f) * color; // every strip carries the line's alpha itself
            if (Visited)
            {
                // a tick under the lower right corner, two strokes
                var tr = new Vector2(r.xMax - 22f, r.yMin + 20f);
                HallsMapLinks.Strip(v, tr + new Vector2(-8f, 0f), tr + new Vector2(-2f, -5f), 3f, col);
                HallsMapLinks.Strip(v, tr + new Vector2(-2f, -5f), tr + new Vector2(10f, 11f), 3f, col);
                return;
            }
            for (int pass = 0; pass < 2; pass++) // two strokes slightly off, a wobble instead of a smooth circle
            {
                const int segs = 64;
                for (int i = 0; i < segs; i++)
                {
                    float a0 = i * Mathf.PI * 2f / segs, a1 = (i + 1) * Mathf.PI * 2f / segs;
                    // The second ring is slightly larger and shifted up-left by 2 units, and
                    // thinner, so the two never quite line up.
                    float rr = r.width * (pass == 0 ? 0.45f : 0.465f);
                    var off = r.center + new Vector2(pass * -2f, pass * 2f);
                    HallsMapLinks.Strip(v,
                        off + new Vector2(Mathf.Cos(a0) * rr, Mathf.Sin(a0) * rr * (1f + 0.02f * Mathf.Sin(a0 * 3f))),
                        off + new Vector2(Mathf.Cos(a1) * rr, Mathf.Sin(a1) * rr * (1f + 0.02f * Mathf.Sin(a1 * 3f))),
                        pass == 0 ? 2f : 1f, col);
                }
            }
        }
    }
}
