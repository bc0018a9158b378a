/*
 * Loads a crafting tree from JSON and keeps it in shared static collections of nodes, links,
 * curved-link offsets, areas or clusters, and sectors. The text comes from the host's text when
 * set, otherwise from an external file in the plugin's config folder, otherwise from a gzip
 * resource embedded in the assembly, and it is read by a small built-in JSON reader. Load then
 * turns links that touch travel nodes into path segments, snaps area outlines onto those segments
 * and rounds them, reassigns node membership, and fills in missing sector angles. It also builds a
 * geometry hash and numbers the areas of each profession for the progression model. Load parses
 * only once until Reset clears the state, which is what UseHostText does before reloading.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using BepInEx;
using UnityEngine;

namespace PassiveTree
{
    /// <summary>
    /// Ремесленное дерево: узлы в координатах карты, связи между ними, области и кластеры
    /// (используются для тумана из панели прокачки).
    /// </summary>
    public static class CraftTree
    {
        /// <summary>Узел своей карты: координаты в точках карты, сектор (область карты) и кластер.</summary>
        public class CNode
        {
            /// <summary>
            /// Chunk holds the id of the area or cluster the node belongs to, and Hidden tests only
            /// that; Sector is compared with Sector.Id when a missing sector angle is guessed.
            /// </summary>
            public string Id, Name, Extra, Icon, Sector, Prof, Chunk;
            public NodeSize Size;
            /// <summary>
            /// Set when the file's size is "Starter"; Load then forces Size to Keystone, and path
            /// segments accept such nodes as link ends alongside travel nodes.
            /// </summary>
            public bool Entry;          /// <summary>стартовый узел профессии</summary>
            public Vector2 Pos;
            /// <summary>Имена параметров узла из файла дерева.</summary>
            public readonly List<string> Options = new List<string>();
        }

        /// <summary>Область (или кластер) узлов: очертания, сектор, профессия и подсказка.</summary>
        public class Chunk
        {
            /// <summary>
            /// Areas get Id "area." plus the file id, while clusters keep the file id; Poly stays
            /// null for clusters.
            /// </summary>
            public string Id, Sector, Prof, Name, Hint;
            public Vector2[] Poly;
            public readonly List<string> Nodes = new List<string>();
        }

        /// <summary>Сектор карты: профессии и угол направления.</summary>
        public class Sector
        {
            public string Id, Name, Icon;
            /// <summary>
            /// NaN means the file gave no angle; Load then tries to guess it from node positions
            /// and leaves NaN if that fails.
            /// </summary>
            public float Angle = float.NaN;
            public readonly List<string> Profs = new List<string>();
        }

        /// <summary>
        /// Keyed by node id; a later node with the same id replaces the earlier one.
        /// </summary>
        public static readonly Dictionary<string, CNode> Nodes = new Dictionary<string, CNode>();
        /// <summary>
        /// Pairs in file order whose both ends exist in Nodes; direction is kept as written and
        /// duplicates are not removed.
        /// </summary>
        public static readonly List<KeyValuePair<string, string>> Links = new List<KeyValuePair<string, string>>();
        /// <summary>Плавные кривые перемычек: ключ "a|b" по возрастанию, смещение середины.</summary>
        public static readonly Dictionary<string, Vector2> Curves = new Dictionary<string, Vector2>();
        /// <summary>
        /// Each Vector4 stores one segment of a link path, with the start in x,y and the end in
        /// z,w; filled in Load.
        /// </summary>
        public static readonly List<Vector4> PathSegments = new List<Vector4>();
        /// <summary>
        /// For each area, one flag per outline vertex telling whether ClipAreasByPaths snapped it
        /// to a path.
        /// </summary>
        static readonly Dictionary<Chunk, bool[]> roadOf = new Dictionary<Chunk, bool[]>();
        public static readonly List<Chunk> Chunks = new List<Chunk>();
        public static readonly List<Sector> Sectors = new List<Sector>();

        /// <summary>
        /// SnapDist is the farthest, in map points, a vertex may move onto a path; SnapAngle is the
        /// largest angle in degrees between an edge and a segment, either direction, for them to
        /// count as parallel.
        /// </summary>
        const float SnapDist = 50f, SnapAngle = 20f;
        /// <summary>
        /// Debug counters, zeroed at the start of each ClipAreasByPaths run.
        /// </summary>
        public static int ClipSnapped, ClipCuts;
        /// <summary>областей скруглено (отладка)</summary>
        public static int Rounded;
        const float RoundMax = 80f;

        /// <summary>
        /// Order-independent key under ordinal comparison, so ("b","a") and ("a","b") both give
        /// "a|b".
        /// </summary>
        static string LinkKey(string a, string b)
        { return string.CompareOrdinal(a, b) < 0 ? a + "|" + b : b + "|" + a; }

        /// <summary>Плавный путь между двумя узлами: по изогнутой перемычке — по дуге,
        /// по прямой — две вершины.</summary>
        public static Vector2[] PathOf(string a, string b)
        {
            // Both ids must be in Nodes, otherwise the indexer throws.
            Vector2 A = Nodes[a].Pos, B = Nodes[b].Pos;
            if (!Curves.TryGetValue(LinkKey(a, b), out Vector2 mid))
                return new[] { A, B };
            // The step count grows with the curve offset: magnitude 100 gives sqrt(400) = 20 steps
            // and 21 points, while magnitude 4 gives 4, which is raised to the minimum of 8.
            int steps = Mathf.Clamp(Mathf.CeilToInt(Mathf.Sqrt(mid.magnitude * 4f)), 8, 32);
            // Control point of a quadratic Bezier from A to B; at t = 0.5 the curve passes through
            // the chord midpoint plus half the stored offset.
            Vector2 c = (A + B) * 0.5f + mid;
            var pts = new Vector2[steps + 1];
            for (int s = 0; s <= steps; s++)
            {
                float t = s / (float)steps;
                pts[s] = (1 - t) * (1 - t) * A + 2 * (1 - t) * t * c + t * t * B;
            }
            return pts;
        }
        /// <summary>
        /// Projects p onto segment a–b and clamps it to the ends; a segment of near-zero length
        /// returns a.
        /// </summary>
        static Vector2 Closest(Vector2 p, Vector2 a, Vector2 b)
        {
            Vector2 ab = b - a;
            float l2 = ab.sqrMagnitude;
            float t = l2 < 1e-6f ? 0f : Mathf.Clamp01(Vector2.Dot(p - a, ab) / l2);
            return a + ab * t;
        }

        /// <summary>
        /// Twice the signed area of triangle a, b, p: zero when p lies on line a–b, with opposite
        /// signs on the two sides.
        /// </summary>
        static float SideOf(Vector2 a, Vector2 b, Vector2 p)
        { return (b.x - a.x) * (p.y - a.y) - (b.y - a.y) * (p.x - a.x); }

        /// <summary>
        /// Even-odd ray cast; points lying exactly on an edge may be reported either way.
        /// </summary>
        static bool Inside(Vector2[] poly, Vector2 p)
        {
            // лучом вправо: нечётное число пересечений - внутри
            bool inside = false;
            for (int i = 0, j = poly.Length - 1; i < poly.Length; j = i++)
                if ((poly[i].y > p.y) != (poly[j].y > p.y) &&
                    p.x < (poly[j].x - poly[i].x) * (p.y - poly[i].y) / (poly[j].y - poly[i].y) + poly[i].x)
                    inside = !inside;
            return inside;
        }

        /// <summary>
        /// Shoelace formula; the sign of the result gives the winding direction of the outline.
        /// </summary>
        static float PolyArea(List<Vector2> p)
        {
            float s = 0;
            for (int i = 0, j = p.Count - 1; i < p.Count; j = i++)
                s += p[j].x * p[i].y - p[i].x * p[j].y;
            return s * 0.5f;
        }

        /// <summary>Край каждой области притягивается к путевой линии связи на всём отрезке,
        /// где они идут вплотную по одной прямой, углы встают в узлы концов.
        /// Смежные области читаются на месте расчёта: у общего отрезка обе стороны берут
        /// одну и ту же точку, края сходятся бит в бит, без щелей и проёмов.</summary>
        // Сегменты путей для притягивания краёв областей.
        struct SegmentSet { public List<Vector4> segs; }

        /// <summary>Сегмент пути не вырожден и идёт почти параллельно ребру.</summary>
        static bool Aligned(Vector2 edge, int seg, ref SegmentSet set)
        {
            Vector2 d = new Vector2(set.segs[seg].z - set.segs[seg].x, set.segs[seg].w - set.segs[seg].y);
            // Segments shorter than 1 point have no usable direction and are never treated as
            // aligned.
            if (d.sqrMagnitude < 1f) return false;
            float ang = Vector2.Angle(edge, d);
            // Folding the angle makes direction irrelevant, so a segment at 170° to the edge
            // counts as 10° and passes.
            return Mathf.Min(ang, 180f - ang) <= SnapAngle;
        }

        /// <summary>Ближайшая точка на параллельном ребру сегменте пути в пределах SnapDist;
        /// возвращает номер сегмента или -1.</summary>
        static int SnapToPath(Vector2 v, Vector2 edge, out Vector2 at, ref SegmentSet set)
        {
            int best = -1;
            float bestDist = SnapDist;
            at = v;
            for (int s = 0; s < set.segs.Count; s++)
            {
                if (!Aligned(edge, s, ref set)) continue;
                Vector2 c = Closest(v, new Vector2(set.segs[s].x, set.segs[s].y), new Vector2(set.segs[s].z, set.segs[s].w));
                float dist = (v - c).magnitude;
                // Because of <=, a distance of exactly SnapDist is accepted, and on equal
                // distances the later segment wins.
                if (dist <= bestDist) { bestDist = dist; best = s; at = c; }
            }
            return best;
        }

        /// <summary>
        /// For every area, an edge longer than 1 point that runs along an aligned path segment has
        /// both of its ends moved to the nearest aligned segment within SnapDist. Corners where two
        /// snapped segments meet are then inserted into the outline, and RoundAreas smooths the
        /// result.
        /// </summary>
        static void ClipAreasByPaths()
        {
            ClipSnapped = 0; ClipCuts = 0;
            roadOf.Clear();
            var m = new SegmentSet { segs = PathSegments };

            foreach (var ar in Chunks)
            {
                var P = ar.Poly;
                int n = P.Length;
                // Edges are measured on the original P while snaps go into copy A, so moving one
                // vertex does not change the test for the next edge.
                var A = (Vector2[])P.Clone();
                int[] at = new int[n];
                // at[i] is the index of the segment vertex i snapped to, or -1 if it did not snap.
                for (int i = 0; i < n; i++) at[i] = -1;
                for (int i = 0; i < n; i++)
                {
                    int j = (i + 1) % n;
                    Vector2 e0 = P[i], e1 = P[j];
                    Vector2 e = e1 - e0;
                    float elen = e.magnitude;
                    if (elen < 1f) continue;
                    // ребро обязано идти по линии вплотную
                    bool onLine = false;
                    for (int s = 0; s < m.segs.Count && !onLine; s++)
                    {
                        if (!Aligned(e, s, ref m)) continue;
                        Vector2 sa = new Vector2(m.segs[s].x, m.segs[s].y);
                        Vector2 sb = new Vector2(m.segs[s].z, m.segs[s].w);
                        Vector2 d = sb - sa;
                        // slen is never zero here, because Aligned already rejected segments with
                        // squared length below 1.
                        float slen = d.magnitude; Vector2 nx = d / slen;
                        // Positions of the edge ends along the segment, measured from sa in the
                        // segment's direction.
                        float e0t = Vector2.Dot(e0 - sa, nx), e1t = Vector2.Dot(e1 - sa, nx);
                        // Overlap along the line only: for a segment of length 100 and an edge of
                        // length 70 projecting to 20..90, the overlap is 70, which is at least 0.6
                        // × 70 = 42, so the edge counts; sideways distance is checked by
                        // SnapToPath.
                        onLine = Mathf.Min(Mathf.Max(e0t, e1t), slen) - Mathf.Max(Mathf.Min(e0t, e1t), 0f)
                                 >= 0.6f * Mathf.Min(elen, slen);
                    }
                    if (!onLine) continue;
                    int si = SnapToPath(e0, e, out Vector2 a0, ref m);
                    int sj = SnapToPath(e1, e, out Vector2 a1, ref m);
                    // Both ends must find a segment, or the edge is left unchanged.
                    if (si < 0 || sj < 0) continue;
                    // A vertex keeps its first snap, so the second edge sharing it does not move
                    // it again.
                    if (at[i] < 0) { A[i] = a0; at[i] = si; ClipSnapped++; }
                    if (at[j] < 0) { A[j] = a1; at[j] = sj; ClipSnapped++; }
                }
                var outP = new List<Vector2>();
                var outR = new List<bool>();   // вершина притянута к линии связи
                for (int i = 0; i < n; i++)
                {
                    outP.Add(A[i]);
                    outR.Add(at[i] >= 0);
                    int j = (i + 1) % n;
                    // Две соседние вершины притянулись к УГЛУ одной линии: линия между ними
                    // проходит через приваренную точку, и она обязана в границу.
                    // Углы находят по совпадающим концам сегментов.
                    if (at[i] >= 0 && at[j] >= 0 && at[i] != at[j])
                    {
                        var s0 = m.segs[at[i]];
                        var s1 = m.segs[at[j]];
                        foreach (var corner in new[] { new Vector2(s0.x, s0.y), new Vector2(s0.z, s0.w) })
                            if (corner == new Vector2(s1.x, s1.y) || corner == new Vector2(s1.z, s1.w))
                                if ((corner - A[i]).sqrMagnitude > 1f && (corner - A[j]).sqrMagnitude > 1f)
                                { outP.Add(corner); outR.Add(true); }
                    }
                }
                // The new outline and its snap flags have the same length and order.
                ar.Poly = outP.ToArray();
                roadOf[ar] = outR.ToArray();
            }
            // Rounding runs on the clipped outlines, so snapped sides are recognised as on-road
            // there.
            RoundAreas();
        }
        /// <summary>
        /// A side counts as on a path when it is within SnapAngle of a segment and its midpoint
        /// lies less than 6 points from that segment.
        /// </summary>
        static bool OnRoad(Vector2 a, Vector2 b)
        {
            Vector2 mid = (a + b) * 0.5f, ab = b - a;
            if (ab.sqrMagnitude < 1e-6f) return false;
            foreach (var s in PathSegments)
            {
                Vector2 sa = new Vector2(s.x, s.y), sb = new Vector2(s.z, s.w);
                Vector2 sd = sb - sa;
                if (sd.sqrMagnitude < 1e-6f) continue;
                float ang = Vector2.Angle(ab, sd);
                if (Mathf.Min(ang, 180f - ang) > SnapAngle) continue;
                if ((mid - Closest(mid, sa, sb)).magnitude < 6f) return true;
            }
            return false;
        }
        /// <summary>Сглаживание областей: вершины на путях сохраняются, остальные стороны
        /// скругляются двумя проходами срезания углов.</summary>
        static void RoundAreas()
        {
            Rounded = 0;
            foreach (var ar in Chunks)
            {
                var P0 = ar.Poly;
                int n = P0.Length;
                // Outlines need at least three points to be smoothed.
                if (n < 3) continue;
                var P = new List<Vector2>();
                var road = new List<bool>();       // сторона на пути хранится неизменной
                for (int i = 0; i < n; i++)
                {
                    Vector2 v = P0[i], prev = P0[(i + n - 1) % n], next = P0[(i + 1) % n];
                    // сторона лежит на линии - хранится неизменной
                    bool keep = (OnRoad(prev, v) && OnRoad(v, next))
                                || Mathf.Min((v - prev).magnitude, (v - next).magnitude) < 2f;
                    P.Add(v);
                    road.Add(keep);
                    // Long sides are split first: a side 400 long gives ceil(2.5) = 3 and adds
                    // points at 1/3 and 2/3; sides up to 160 get no extra points.
                    int sub = Mathf.CeilToInt((next - v).magnitude / 160f);
                    for (int k = 1; k < sub; k++)
                    {
                        P.Add(Vector2.Lerp(v, next, k / (float)sub));
                        road.Add(false);
                    }
                }
                // Corner cutting: each side is replaced by its 1/4 and 3/4 points, and fixed
                // vertices are emitted again unchanged before them, so a free square of four short
                // sides becomes 8 points and then 16.
                for (int it = 0; it < 2; it++)
                {
                    var Q = new List<Vector2>(P.Count * 2);
                    var keep = new List<bool>(P.Count * 2);
                    for (int i = 0; i < P.Count; i++)
                    {
                        Vector2 a = P[i], b = P[(i + 1) % P.Count];
                        if (road[i]) { Q.Add(a); keep.Add(true); }    // сторона на пути
                        Q.Add(Vector2.Lerp(a, b, 0.25f)); keep.Add(false);
                        Q.Add(Vector2.Lerp(a, b, 0.75f)); keep.Add(false);
                    }
                    // New points are never fixed, so only the vertices fixed at the start stay
                    // fixed through both passes.
                    P = Q; road = keep;
                }
                ar.Poly = P.ToArray();
                // Counts every area that was smoothed, for the development log.
                Rounded++;
            }
        }
        /// <summary>
        /// Result of the last Load; false before any load and after Reset.
        /// </summary>
        public static bool Loaded => ok;
        /// <summary>дерево и облака областей из craft-tree.json - туман берётся только из областей</summary>
        public static bool FromAreas { get; private set; }
        /// <summary>
        /// A fixed label when the host's text is used, the file path for an external file, or a
        /// fixed label for the embedded resource.
        /// </summary>
        public static string Source { get; private set; }
        /// <summary>
        /// Incremented only when Load ends with at least one node.
        /// </summary>
        public static int Generation => generation;   /// <summary>поколение разметки: сменилось - туман переклеивают заново</summary>
        public static string GeometryKey { get; private set; } /// <summary>разметка только геометрия тумана: без имён, подсказок и прогресса</summary>
        /// <summary>
        /// Builds a canonical string and hashes it: a mode prefix, the nodes in ordinal id order
        /// with positions rounded to one decimal in invariant culture plus their sector and chunk,
        /// the chunks in list order with node ids and outline, then each sector's id and angle.
        /// Names and hints are left out, so edits to text alone keep the same key.
        /// </summary>
        static string Geometry()
        {
            var s = new StringBuilder(FromAreas ? "a|" : "c|");
            var inv = CultureInfo.InvariantCulture;
            foreach (string id in Nodes.Keys.OrderBy(k => k, StringComparer.Ordinal))
            {
                var n = Nodes[id];
                s.Append(id).Append(':').Append(n.Pos.x.ToString("0.#", inv)).Append(',')
                 .Append(n.Pos.y.ToString("0.#", inv)).Append(':')
                 .Append(n.Sector).Append(':').Append(n.Chunk).Append(';');
            }
            foreach (var c in Chunks)
            {
                s.Append('#').Append(c.Id).Append(':').Append(c.Sector).Append(':')
                 .Append(string.Join(",", c.Nodes));
                if (c.Poly != null)
                    foreach (var p in c.Poly)
                        s.Append('|').Append(p.x.ToString("0.#", inv)).Append(',')
                         .Append(p.y.ToString("0.#", inv));
            }
            // Секторы: идентификатор и угол.
            foreach (var sc in Sectors)
                s.Append('@').Append(sc.Id).Append(':').Append(sc.Angle.ToString("0.#", inv));
            return WebConfig.Hash(s.ToString());
        }
        /// <summary>внешний файл craft-tree.json(.gz) в config рядом с плагином - если есть, перезаписывает встроенное дерево</summary>
        static string ExternalPath()
        {
            // Looks in the PathOfSelnotix folder under the BepInEx config path; the plain .json is
            // checked before .json.gz, and the first file found is used.
            string dir = Path.Combine(Paths.ConfigPath, "PathOfSelnotix");
            foreach (string name in new[] { "craft-tree.json", "craft-tree.json.gz" })
            {
                string p = Path.Combine(dir, name);
                if (File.Exists(p)) return p;
            }
            return null;
        }

        /// <summary>Текст разобранного дерева для передачи клиенту.</summary>
        public static string Text => SourceText;

        /// <summary>
        /// Null until Load has kept a text whose root parsed as an object.
        /// </summary>
        public static string TextHash => SourceText == null ? null : WebConfig.Hash(SourceText);

        /// <summary>Команда обязана загрузить одно и то же дерево: хост может иметь внешний
        /// craft-tree.json, отличный от встроенного.</summary>
        public static void UseHostText(string text)
        {
            // hostText is set before Reset and Load so that Stamp and Load choose it over any
            // file; passing null goes back to the file or embedded tree.
            hostText = text;
            hostHash = text == null ? null : WebConfig.Hash(text);
            Reset();
            Load();
            // Statistics of the current progress, if there is one, are recomputed against the
            // reloaded tree.
            Progress.Current?.RecomputeStats();
        }

        static string hostText, hostHash;
        /// <summary>
        /// Clearing tried makes the next Load parse again; PathSegments is not cleared here but at
        /// the start of path building in Load.
        /// </summary>
        public static void Reset() { tried = false; ok = false; FromAreas = false; searchNodes = null; Nodes.Clear(); Links.Clear(); Chunks.Clear(); Sectors.Clear(); Curves.Clear(); }
        static bool tried, ok;
        /// <summary>
        /// Read from outside through Generation.
        /// </summary>
        static volatile int generation;
        /// <summary>
        /// Stamp taken at the start of the last Load, which SourceChanged compares against.
        /// </summary>
        static string stamp;
        /// <summary>Подпись источника и размера: путь, длина, время.</summary>
        static string Stamp()
        {
            // Host text is identified by its hash, so different host text gives a different stamp.
            if (hostText != null) return "host:" + hostHash;
            var ext = ExternalPath();
            if (ext == null) return "built-in";
            var fi = new FileInfo(ext);
            // Path, byte length and last write time in ticks, so rewriting or touching the file
            // changes the stamp.
            return ext + "|" + fi.Length + "|" + fi.LastWriteTimeUtc.Ticks;
        }
        /// <summary>Файл сменился на диске - надо перечитать дерево.</summary>
        public static bool SourceChanged() => tried && Stamp() != stamp;
        static string SourceText;
        static Dictionary<string, Node> searchNodes;
        /// <summary>Узлы ремесленного дерева для поиска, разобранные общим разборщиком:
        /// пустые узлы "ownN" помечаются сломанными, параметры - ремесленными.</summary>
        public static Dictionary<string, Node> SearchNodes
        {
            get
            {
                // Built lazily; Load and Reset set it to null so it is rebuilt from the current
                // text.
                if (searchNodes != null) return searchNodes;
                searchNodes = new Dictionary<string, Node>();
                string error = null;
                TreeRemote.Data data;
                // If the text is missing or TreeRemote.Parse fails, an empty dictionary is cached
                // and a warning is logged; it is not retried until the cache is reset.
                if (SourceText != null && TreeRemote.Parse(SourceText, out data, out error))
                    foreach (Node n in data.Nodes)
                    {
                        // A node named "own" followed by digits, such as "own12", with no mods and
                        // no options is marked broken.
                        if (!n.Broken && n.Name != null && Regex.IsMatch(n.Name, @"^own\d+$")
                            && (n.Mods == null || n.Mods.Count == 0)
                            && (n.Options == null || n.Options.Count == 0))
                            n.Broken = true;
                        n.NameKey = "craft." + n.Id;
                        if (n.Options != null)
                            foreach (NodeOption option in n.Options)
                                option.Craft = true;
                        searchNodes[n.Id] = n;
                    }
                else Plugin.Log?.LogWarning("[CraftTree] поиск: дерево не разобрать общим разборщиком - " + error);
                return searchNodes;
            }
        }
        public static bool Load()
        {
            // Runs once until Reset; tried is set before any work, so a failed load is not retried
            // and later calls return the same ok.
            if (tried) return ok; tried = true;
            try
            {
                // Taken before reading, so SourceChanged compares against the source that was
                // actually chosen.
                stamp = Stamp();
                string json; string ext = hostText != null ? null : ExternalPath();
                if (hostText != null) { json = hostText; Source = "хозяин мира"; }
                else if (ext != null)
                {
                    // A .gz file is decompressed and read as UTF-8; any other file is read
                    // directly as UTF-8.
                    if (ext.EndsWith(".gz"))
                        using (var fs = File.OpenRead(ext))
                        using (var gz = new GZipStream(fs, CompressionMode.Decompress))
                        using (var r = new StreamReader(gz, Encoding.UTF8))
                            json = r.ReadToEnd();
                    else json = File.ReadAllText(ext, Encoding.UTF8);
                    Source = ext;
                }
                else
                {
                    using (var st = typeof(CraftTree).Assembly.GetManifestResourceStream("PassiveTree.crafttree.json.gz"))
                    {
                        // Without the embedded resource Load returns false and ok stays false.
                        if (st == null) { Plugin.Log?.LogWarning("[CraftTree] в сборке нет ремесленного дерева"); return false; }
                        using (var gz = new GZipStream(st, CompressionMode.Decompress))
                        using (var r = new StreamReader(gz, Encoding.UTF8))
                            json = r.ReadToEnd();
                    }
                    Source = "сборка";
                }
                // A root that is not a JSON object makes Load return false.
                var root = Json.Parse(json) as Dictionary<string, object>;
                if (root == null) return false;
                // The text is kept only once its root parsed as an object, and the search cache is
                // dropped so it is rebuilt from this text.
                SourceText = json;
                searchNodes = null;

                foreach (object o in List(root, "nodes"))
                {
                    var d = o as Dictionary<string, object>;
                    if (d == null) continue;
                    var n = new CNode
                    {
                        Id = S(d, "id"), Name = S(d, "name"), Extra = S(d, "extra"), Icon = S(d, "icon"),
                        Sector = S(d, "sector"), Prof = S(d, "prof"), Chunk = S(d, "chunk"),
                        Pos = new Vector2(F(d, "x"), F(d, "y")),
                        Size = Enum.TryParse(S(d, "size") ?? "", out NodeSize sz) ? sz : NodeSize.Small,
                        Entry = S(d, "size") == "Starter",
                    };
                    // Entry nodes always end up as Keystone, whatever the size parse gave.
                    if (n.Entry) n.Size = NodeSize.Keystone;
                    // Option entries that are not objects are skipped; an option without a name is
                    // stored as an empty string.
                    foreach (object p in List(d, "options"))
                    { var op = p as Dictionary<string, object>; if (op != null) n.Options.Add(S(op, "name") ?? ""); }
                    // Nodes without an id are dropped.
                    if (!string.IsNullOrEmpty(n.Id)) Nodes[n.Id] = n;
                }
                foreach (object o in List(root, "links"))
                {
                    var a = o as List<object>;
                    // A link must be a two-element array of strings that name known nodes;
                    // anything else is skipped.
                    if (a == null || a.Count != 2) continue;
                    string p = a[0] as string, q = a[1] as string;
                    if (p != null && q != null && Nodes.ContainsKey(p) && Nodes.ContainsKey(q))
                        Links.Add(new KeyValuePair<string, string>(p, q));
                }
                if (root.TryGetValue("linkCurve", out var lc) && lc is Dictionary<string, object> curves)
                    foreach (var cv in curves)
                    {
                        var v = cv.Value as List<object>;
                        // A curve needs an array of at least two numbers under a key of the form
                        // "a|b"; the key is rebuilt with LinkKey so either order in the file
                        // works.
                        if (v == null || v.Count < 2 || v[0] is not double cx || v[1] is not double cy) continue;
                        var ks = cv.Key.Split('|');
                        if (ks.Length != 2) continue;
                        var mv = new Vector2((float)cx, (float)cy);
                        // Offsets with squared length up to 0.01 are dropped, and those links stay
                        // straight.
                        if (mv.sqrMagnitude > 0.01f) Curves[LinkKey(ks[0], ks[1])] = mv;
                    }
                // области своей карты: свои очертания, свои узлы, № прокачки
                foreach (object o in List(root, "areas"))
                {
                    var ar = o as Dictionary<string, object>;
                    if (ar == null) continue;
                    var poly = new List<Vector2>();
                    // Points must be arrays starting with two numbers; an area with fewer than
                    // three valid points is skipped.
                    foreach (object p in List(ar, "points"))
                    {
                        var pv = p as List<object>;
                        if (pv != null && pv.Count >= 2 && pv[0] is double px && pv[1] is double py)
                            poly.Add(new Vector2((float)px, (float)py));
                    }
                    if (poly.Count < 3) continue;
                    var c = new Chunk
                    {
                        Id = "area." + S(ar, "id"), Sector = S(ar, "sector"), Prof = S(ar, "prof"),
                        Name = S(ar, "name"), Hint = S(ar, "hint"), Poly = poly.ToArray(),
                    };
                    // Node ids not present in Nodes are dropped from the area.
                    foreach (object k in List(ar, "nodes"))
                        if (k is string id && Nodes.ContainsKey(id)) c.Nodes.Add(id);
                    Chunks.Add(c);
                }
                // Area mode is on as soon as at least one area was kept.
                FromAreas = Chunks.Count > 0;
                // сегменты путей - геометрия без области
                PathSegments.Clear();
                foreach (var l in Links)
                {
                    var a = Nodes[l.Key]; var b = Nodes[l.Value];
                    // A link gives segments only if at least one end is a travel node and each end
                    // is a travel or entry node: travel–entry and travel–travel qualify, but
                    // travel–small and entry–entry do not.
                    bool te = a.Size == NodeSize.Travel, tt = b.Size == NodeSize.Travel;
                    if (!(te || tt)) continue;
                    if (!(te || a.Entry) || !(tt || b.Entry)) continue;
                    // A curved link gives 8 to 32 segments and a straight one gives a single
                    // segment.
                    var path = PathOf(l.Key, l.Value);
                    for (int i = 0; i + 1 < path.Length; i++)
                        PathSegments.Add(new Vector4(path[i].x, path[i].y, path[i + 1].x, path[i + 1].y));
                }
                // Clipping must come after the segments are built, since it snaps onto them.
                if (FromAreas) ClipAreasByPaths();
                if (FromAreas) // раздел узел-область: свои области только у областей
                {
                    // In area mode the chunk ids from the file are discarded and rebuilt from the
                    // area node lists; a node listed in several areas keeps the last one.
                    foreach (var n in Nodes.Values) n.Chunk = null;
                    foreach (var c in Chunks) foreach (string id in c.Nodes) Nodes[id].Chunk = c.Id;
                }
                foreach (object o in List(root, "chunks"))
                {
                    // With areas present the loop stops on its first item, so clusters are read
                    // only when the file has no areas.
                    if (FromAreas) break; // есть области своей карты - узловые кластеры заменены ими
                    var d = o as Dictionary<string, object>;
                    if (d == null) continue;
                    var c = new Chunk
                    {
                        Id = S(d, "id"), Sector = S(d, "sector"), Prof = S(d, "prof"),
                        Name = S(d, "name"), Hint = S(d, "hint"),
                    };
                    foreach (object k in List(d, "nodes"))
                        if (k is string id && Nodes.ContainsKey(id)) c.Nodes.Add(id);
                    // Clusters with no known nodes are dropped; their Poly stays null.
                    if (c.Nodes.Count > 0) Chunks.Add(c);
                }
                foreach (object o in List(root, "sectors"))
                {
                    var d = o as Dictionary<string, object>;
                    if (d == null) continue;
                    var s = new Sector
                    {
                        Id = S(d, "id"), Name = S(d, "name"), Icon = S(d, "icon"),
                        Angle = d.TryGetValue("angle", out var a) && a is double av ? (float)av : float.NaN,
                    };
                    foreach (object p in List(d, "profs")) if (p is string pr) s.Profs.Add(pr);
                    Sectors.Add(s);
                }
                // Угол сектора угадан из координат его узлов, если в файле его нет.
                foreach (var s in Sectors)
                {
                    // Sectors with a stored angle are left alone.
                    if (!float.IsNaN(s.Angle)) continue;
                    Vector2 sum = Vector2.zero;
                    foreach (var n in Nodes.Values)
                        if (n.Sector == s.Id && n.Pos.sqrMagnitude > 1f) sum += n.Pos.normalized;
                    if (sum.sqrMagnitude > 1e-4f)
                    {
                        // Zero degrees points toward negative y and grows toward positive x: a sum
                        // of (0,-1) gives 0, (1,0) gives 90 and (0,1) gives 180; negative results
                        // get 360 added. A sum near zero leaves the angle NaN.
                        float a = Mathf.Atan2(sum.x, -sum.y) * Mathf.Rad2Deg;
                        s.Angle = a < 0 ? a + 360 : a;
                    }
                }

                // Success needs at least one node; Generation and GeometryKey change only then.
                ok = Nodes.Count > 0;
                if (ok) { generation++; GeometryKey = Geometry(); }
                if (FromAreas) PassiveTree.UI.CraftFog.DevLog($"[CraftTree] края областей на путевых связях: вершин притянуто {ClipSnapped}; областей скруглено {Rounded}");
                // № прокачки по самим областям: по порядку в профессии 1, 2, 3.
                {
                    // Gives each chunk with a profession its number within that profession, in
                    // list order: chunks A(x), B(y), C(x) get 1, 1 and 2. The "area." prefix is
                    // removed from the key; catalog data supplies tier and XP when present,
                    // otherwise the tier is the number and XP is 0.
                    var list = new List<CraftProgressionModel.Area>();
                    var count = new Dictionary<string, int>();
                    foreach (var c in Chunks)
                    {
                        string p = c.Prof;
                        if (string.IsNullOrEmpty(p)) continue;
                        string key = c.Id.StartsWith("area.", StringComparison.Ordinal) ? c.Id.Substring(5) : c.Id;
                        int k = count.TryGetValue(p, out int pk) ? pk + 1 : 1;
                        count[p] = k;
                        CraftProgressionCatalog.Areas.TryGetValue(key, out var meta);
                        list.Add(new CraftProgressionModel.Area(key, p, k, meta != null ? meta.Tier : k, meta != null ? meta.XP : 0, false));
                    }
                    // The model is updated only when at least one chunk has a profession.
                    if (list.Count > 0) CraftProgressionModel.UseAreas(list);
                }
                Plugin.Log?.LogInfo($"[CraftTree] дерево из {Source}: узлов {Nodes.Count}, связей {Links.Count}, " +
                    (FromAreas ? $"областей {Chunks.Count}" : $"кластеров {Chunks.Count} (областей нет - туман по кластерам)") +
                    $", секторов {Sectors.Count}, изогнутых связей {Curves.Count}");
            }
            catch (Exception e) { Plugin.Log?.LogWarning("[CraftTree] не разобрать: " + e); ok = false; }
            return ok;
        }

        /// <summary>Под туманом узел, принадлежащий области или кластеру.</summary>
        public static bool Hidden(CNode n)
        { return !string.IsNullOrEmpty(n.Chunk); }
        /// <summary>
        /// S gives null for a missing or non-string value, F gives 0 for a missing or non-number
        /// value, and List gives an empty list for a missing or non-array value.
        /// </summary>
        static string S(Dictionary<string, object> d, string k) { return d.TryGetValue(k, out var v) ? v as string : null; }
        static float F(Dictionary<string, object> d, string k) { return d.TryGetValue(k, out var v) && v is double x ? (float)x : 0f; }
        static List<object> List(Dictionary<string, object> d, string k) { return d.TryGetValue(k, out var v) ? v as List<object> ?? new List<object>() : new List<object>(); }

        // --------------------- крошечный JSON-разборщик -----------------------
        static class Json
        {
            /// <summary>
            /// Returns a Dictionary&lt;string, object&gt;, List&lt;object&gt;, string, double, bool
            /// or null; every number is a double, and text after the first value is ignored.
            /// </summary>
            public static object Parse(string s) { int i = 0; return Value(s, ref i); }
            static void Ws(string s, ref int i) { while (i < s.Length && char.IsWhiteSpace(s[i])) i++; }
            static object Value(string s, ref int i)
            {
                Ws(s, ref i); if (i >= s.Length) return null; char c = s[i];
                // After a key it skips one character, expected to be ':'; commas are optional, a
                // repeated key keeps its last value, and input that ends early throws on the
                // index.
                if (c == '{') { var d = new Dictionary<string, object>(); i++; for (; ; ) { Ws(s, ref i); if (s[i] == '}') { i++; return d; } string k = Str(s, ref i); Ws(s, ref i); i++; d[k] = Value(s, ref i); Ws(s, ref i); if (s[i] == ',') i++; } }
                if (c == '[') { var l = new List<object>(); i++; for (; ; ) { Ws(s, ref i); if (s[i] == ']') { i++; return l; } l.Add(Value(s, ref i)); Ws(s, ref i); if (s[i] == ',') i++; } }
                if (c == '"') return Str(s, ref i);
                if (s.Length - i >= 4 && s.Substring(i, 4) == "true") { i += 4; return true; }
                if (s.Length - i >= 5 && s.Substring(i, 5) == "false") { i += 5; return false; }
                if (s.Length - i >= 4 && s.Substring(i, 4) == "null") { i += 4; return null; }
                // Takes the run of number characters; if there is none, the empty substring makes
                // double.Parse throw.
                int st = i; while (i < s.Length && "+-0123456789.eE".IndexOf(s[i]) >= 0) i++;
                return double.Parse(s.Substring(st, i - st), System.Globalization.CultureInfo.InvariantCulture);
            }
            static string Str(string s, ref int i)
            {
                var b = new StringBuilder(); i++;
                while (s[i] != '"')
                {
                    if (s[i] == '\\')
                    {
                        i++; char e = s[i];
                        if (e == 'u') { b.Append((char)int.Parse(s.Substring(i + 1, 4), NumberStyles.HexNumber)); i += 5; }
                        else { b.Append(e == 'n' ? '\n' : e == 't' ? '\t' : e == 'r' ? '\r' : e == 'b' ? '\b' : e == 'f' ? '\f' : e); i++; }
                    }
                    else { b.Append(s[i]); i++; }
                }
                i++; return b.ToString();
            }
        }
    }
}
