using System.Collections.Generic;
using System.Diagnostics;

namespace PassiveTree.UI
{
    /// <summary>Frame-cost locator: named Stopwatch scopes and single measures are summed per frame,
    /// the canvas span is taken between Canvas.willRenderCanvases and Camera.onPostRender, and GC
    /// collections are tracked from frame to frame.</summary>
    public static class CraftPerf
    {
        /// <summary>
        /// Per-name totals for the current frame only. Frame empties them.
        /// </summary>
        static readonly Dictionary<string, double> ms = new Dictionary<string, double>();
        static readonly Dictionary<string, int> calls = new Dictionary<string, int>();
        /// <summary>
        /// Starts at type initialisation. All marks are in milliseconds on this one clock.
        /// </summary>
        static readonly Stopwatch clock = Stopwatch.StartNew();
        /// <summary>
        /// −1 means no frame has been seen yet, so the first Frame call only records a baseline.
        /// </summary>
        static int gcSeen = -1;
        static float nextLog;
        /// <summary>
        /// −1 means no open canvas span, so CanvasEnd without a preceding CanvasStart adds nothing.
        /// </summary>
        static double canvasFrom = -1;

        /// <summary>
        /// Meant for a using block. Time is taken from construction to Dispose, and each Dispose
        /// adds one call.
        /// </summary>
        public readonly struct Scope : System.IDisposable
        {
            readonly string name; readonly double from;
            public Scope(string n) { name = n; from = clock.Elapsed.TotalMilliseconds; }
            public void Dispose()
            {
                var d = clock.Elapsed.TotalMilliseconds - from;
                ms[name] = (ms.TryGetValue(name, out var v) ? v : 0) + d;
                calls[name] = (calls.TryGetValue(name, out var c) ? c : 0) + 1;
            }
        }

        public static Scope Time(string name) => new Scope(name);

        /// <summary>A duration measured without a scope, for the places that fold several small costs
        /// into one span.</summary>
        public static void Add(string name, double d)
        {
            ms[name] = (ms.TryGetValue(name, out var v) ? v : 0) + d;
            calls[name] = (calls.TryGetValue(name, out var c) ? c : 0) + 1;
        }

        /// <summary>Marks where the frame's update work ends and the canvases begin rendering, called
        /// from a Canvas.willRenderCanvases listener.</summary>
        public static void CanvasStart() => canvasFrom = clock.Elapsed.TotalMilliseconds;

        /// <summary>The other end of the canvas span, from Camera.onPostRender.</summary>
        public static void CanvasEnd()
        {
            // Resetting to −1 closes the span, so a later onPostRender in the same frame, such as
            // from another camera, adds nothing.
            if (canvasFrom >= 0) { Add("canvas+render", clock.Elapsed.TotalMilliseconds - canvasFrom); canvasFrom = -1; }
        }

        /// <summary>
        /// Call once per frame after all scopes have closed. Anything recorded after this counts
        /// toward the next frame.
        /// </summary>
        public static void Frame(float dt, float now)
        {
            int g = System.GC.CollectionCount(0);
            // Gen-0 collections since the previous Frame call. 5 last frame and 7 now logs 2.
            if (gcSeen >= 0 && g != gcSeen) Compute.Log("[pt-perf] gc0 collections this frame: " + (g - gcSeen));
            gcSeen = g;
            double sum = 0;
            foreach (var v in ms.Values) sum += v;
            // Clearing here keeps every total per frame rather than running.
            ms.Clear(); calls.Clear();
        }
    }
}
