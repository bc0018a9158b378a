/*
 * Sweeps the pointer over every shown inventory cell to check which object the pointer hits and
 * where its tooltip opens, and supplies small state holders that other self-test coroutines use:
 * failure counters that log, id and name matchers, terrain and buried-chest helpers, class-tree
 * allocation and a frame-time sampler. The sweep is a coroutine and has to be stepped once per
 * frame, because it hides the tooltip, waits a frame, raycasts, hovers and then waits again before
 * it measures. While it runs it publishes the pointer through the shared tcPointer and tcOn fields
 * and turns tcOn off when it ends. Each helper logs through Line, and a false check adds one to
 * that helper's bad counter.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using PassiveTree.Encounters;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Random = System.Random;
using HarmonyLib;
using PassiveTree.Gear;

namespace PassiveTree
{
    /// <summary>Self-driving checks.</summary>
    public static partial class SelfTest
    {
        private sealed partial class azv
        {
            // Move the pointer across every shown cell and read the whole tooltip chain.
            //
            // The question is always the same: with the pointer over a cell, does the first
            // tooltip found walking up from what the ray hit belong to that cell. A point whose
            // first hit is not the cell itself is recorded as such.
            internal IEnumerator aams(string mode)
            {
                // The same event system serves both the raycasts and the synthetic pointer events
                // sent to the tooltips.
                var es = EventSystem.current;
                // Passing false leaves out inactive cells, so only cells that are currently shown
                // and have a tooltip component are swept.
                var cells = gui.GetComponentsInChildren<InventoryElement>(false)
                    .Where(e => e != null && e.m_tooltip != null).ToList();
                // The header records the screen size and the root canvas render mode, so the pixel
                // figures below can be read against the layout they came from.
                Line($"== {mode}: {cells.Count} shown cells, screen {Screen.width}x{Screen.height}, canvas {((Component)gui).GetComponentInParent<Canvas>()?.rootCanvas?.renderMode}");
                // A single list is reused for every raycast and is cleared before each one.
                var hits = new List<RaycastResult>();
                (string Name, float X, float Y)[] points =
                {
                    ("centre", 0.5f, 0.5f), ("top-left", 0f, 1f), ("top-right", 1f, 1f),
                    ("bottom-left", 0f, 0f), ("bottom-right", 1f, 0f), ("top-right-inner", 0.85f, 0.85f),
                };
                // Counts how often each point name lands on each object, keyed as "point ->
                // own/OTHER path", and prints them in sorted order at the end.
                var tops = new Dictionary<string, int>();
                // Only foreignHits, otherOwner, far and spreadBad decide pass or fail. tested,
                // noTip and closed appear only in the summary, and printed caps the number of
                // sample lines.
                int foreignHits = 0, otherOwner = 0, far = 0, spreadBad = 0, tested = 0, noTip = 0, closed = 0, printed = 0;
                // These worst values are only reported and never fail a check.
                float worstFar = 0f, worstSpread = 0f;
                foreach (var el in cells)
                {
                    var cellRT = el.transform as RectTransform;
                    var cell = TooltipBeside.ScreenRect(cellRT);
                    // The inset keeps each point inside the cell's edge: at least 2 px, or 5% of
                    // the width. A 64 px cell gets 3.2 px and a 30 px cell gets 2 px.
                    float inset = Mathf.Max(2f, cell.width * 0.05f);
                    string where = TcPath(el.transform, gui.transform);
                    // A cell with neither text nor topic still goes through the hit checks, but it
                    // is counted in noTip and never hovered.
                    bool hasText = el.m_tooltip.m_text != "" || el.m_tooltip.m_topic != "";
                    var line = new List<string>();
                    // Each row is measured from the pointer below, and its move along with the
                    // pointer is checked against the width of the cell.
                    float? panelDxMin = null, panelDxMax = null;
                    foreach (var (name, fx, fy) in points)
                    {
                        // The point is judged against the cell's own edge, not against the
                        // screen, and inset from it.
                        float px = fx == 0.5f ? cell.center.x : fx <= .5f ? cell.xMin + inset + cell.width * fx : cell.xMin + cell.width * fx - inset;
                        // The centre is used exactly. A fraction of .5 or less is measured inward
                        // from the min edge and a larger one inward from the max edge. With xMin
                        // 100, width 64 and inset 3.2: top-left x = 103.2, top-right x = 160.8,
                        // and top-right-inner x = 100 + 54.4 - 3.2 = 151.2.
                        float py = fy == 0.5f ? cell.center.y : fy <= .5f ? cell.yMin + inset + cell.height * fy : cell.yMin + cell.height * fy - inset;
                        var at = new Vector2(px, py);
                        // The previous tooltip is hidden and a frame passes, so each point starts
                        // with no tooltip open.
                        UITooltip.HideTooltip();
                        yield return null;
                        tcPointer = at; tcOn = true;
                        // RaycastAll sorts its results, so hits[0] is the topmost object under the
                        // point.
                        hits.Clear(); es.RaycastAll(new PointerEventData(es) { position = at }, hits);
                        var hit = hits.Count > 0 ? hits[0].gameObject : null;
                        // A point that hits nothing is counted with the foreign hits and skips the
                        // hover.
                        if (hit == null)
                        {
                            foreignHits++;
                            Line($"  {where} {name}: nothing is hit at {at}");
                            continue;
                        }
                        // The hit counts as the cell's own when it is the cell itself or any
                        // object below it.
                        bool own = hit == el.gameObject || hit.transform.IsChildOf(el.transform);
                        string hitName = own ? (hit == el.gameObject ? "<cell>" : TcPath(hit.transform, el.transform)) : TcPath(hit.transform, gui.transform);
                        string key = $"{name} -> {(own ? "own " + hitName : "OTHER " + hitName)}";
                        tops[key] = tops.TryGetValue(key, out var c) ? c + 1 : 1;

                        // GetComponentsInParent starts at the hit object and walks upward, so
                        // ups[0] is the nearest tooltip.
                        var ups = hit.GetComponentsInParent<UITooltip>();
                        // A foreign hit is logged but not skipped: the hover still runs on the
                        // tooltip chain above that foreign object.
                        if (!own)
                        {
                            foreignHits++;
                            Line($"  {where} {name}: hit {TcPath(hit.transform, gui.transform)}, not the cell; tooltips up from it: {string.Join(AgComma, ups.Select(t => TcPath(t.transform, gui.transform)).ToArray())}");
                        }
                        else if (ups.Length == 0 || ups[0] != el.m_tooltip)
                        {
                            // The cell was hit, but no tooltip was found above it, or the nearest
                            // one is not the cell's.
                            otherOwner++;
                            Line($"  {where} {name}: first tooltip up from {hitName} is {(ups.Length > 0 ? TcPath(ups[0].transform, gui.transform) : AgNone)}, not the cell's");
                        }
                        if (!hasText) { noTip++; continue; }
                        // Every tooltip in the chain gets the enter event, nearest first, so
                        // m_current afterwards shows which of them the tooltip system kept.
                        var ptr = new PointerEventData(es) { position = at, pointerEnter = hit };
                        foreach (var t in ups) t.OnPointerEnter(ptr);
                        var panel = UITooltip.m_tooltip; var cur = UITooltip.m_current;
                        if (panel == null || cur == null) { noTip++; Line($"  {where} {name}: hover on {hitName} opened no tooltip"); continue; }
                        // The panel is switched on here, so a panel found inactive after the wait
                        // was closed during that wait.
                        panel.SetActive(true);
                        // This waits a few frames for a tooltip that closes itself to have done
                        // so before looking at it.
                        for (int i = 0; i < 5; i++) yield return null;
                        // The panel and owner are read again because either may have changed
                        // during the waited frames.
                        panel = UITooltip.m_tooltip; cur = UITooltip.m_current;
                        if (panel == null || !panel.activeSelf)
                        {
                            closed++;
                            Line($"  {where} {name}: the tooltip closed itself while the pointer stayed on {hitName}");
                            continue;
                        }
                        tested++;
                        // The panel's first child is measured rather than the panel root.
                        var panelRT = panel.transform.GetChild(0) as RectTransform;
                        var r = TooltipBeside.ScreenRect(panelRT);
                        // A side of 0 marks a tooltip outside the equipment window. Only those are
                        // judged by distance, while a wrong owner counts as far on any side.
                        int side = TooltipBeside.Side(cur);
                        // Distance from the pointer to the screen rectangle it opened in.
                        float fxFar = Mathf.Max(r.xMin - px, 0f, px - r.xMax);
                        float fyFar = Mathf.Max(r.yMin - py, 0f, py - r.yMax);
                        // Distance from the pointer to the nearest point of the tooltip rectangle,
                        // 0 when the pointer is inside it. With the pointer at (103,150) and the
                        // tooltip spanning x 170..400 and y 100..300, fxFar = 67, fyFar = 0 and
                        // gap = 67.
                        float gap = Mathf.Sqrt(fxFar * fxFar + fyFar * fyFar);
                        // The signed x offset of the tooltip's left edge from the pointer. Its
                        // smallest and largest values over one cell's points give the spread.
                        float dx = r.xMin - px;
                        if (panelDxMin == null || dx < panelDxMin) panelDxMin = dx;
                        if (panelDxMax == null || dx > panelDxMax) panelDxMax = dx;
                        // The limit is twice the cell width, so a 64 px cell allows a gap of 128
                        // px.
                        bool farOut = side == 0 && gap > cell.width * 2f;
                        if (side == 0 && gap > worstFar) worstFar = gap;
                        if (farOut || cur != el.m_tooltip)
                        {
                            far++;
                            Line($"  FAR {where} {name}: pointer ({px:0},{py:0}), cell {jry(cell)}, tooltip {jry(r)}, gap {gap:0}px, side {side}, hit {hitName}, owner {TcPath(cur.transform, gui.transform)}");
                            // shots is checked before it is incremented, so only the first three
                            // far cases take screenshots, named -1 to -3.
                            if (shots++ < 3) yield return Shot("tipcorner-far-" + shots, ArenaBumpsMax);
                        }
                        line.Add($"{name} gap {gap:0} rel {r.xMin - px:0},{r.yMin - py:0} side {side}");
                    }
                    // The tooltip's x against the pointer is compared between the points of one
                    // cell; equipment cells are left out of it.
                    float dxSpread = panelDxMin != null ? panelDxMax.Value - panelDxMin.Value : 0f;
                    // Equipment cells, meaning those whose tooltip has a side other than 0, are
                    // kept out of both the spread check and the worst spread.
                    bool equip = el.m_tooltip != null && TooltipBeside.Side(el.m_tooltip) != 0;
                    if (!equip && dxSpread > worstSpread) worstSpread = dxSpread;
                    if (!equip && dxSpread > cell.width)
                    {
                        spreadBad++;
                        Line($"  SPREAD {where}: the tooltip's x against the pointer moves by {dxSpread:0}px between points of one cell: {string.Join("; ", line.ToArray())}");
                    }
                    // Both sample kinds share printed. Ordinary cells print while it is below 4
                    // and equipment cells while it is below 7, so whichever kind comes first can
                    // use up the other's room.
                    if (printed < 4 && line.Count > 0 && !equip) { printed++; Line($"  sample {where} cell {jry(cell)}: {string.Join("; ", line.ToArray())}"); }
                    if (equip && printed < 7 && line.Count > 0) { printed++; Line($"  sample (equipment) {where} cell {jry(cell)}: {string.Join("; ", line.ToArray())}"); }
                }
                // The open tooltip is hidden and the published pointer released, so later code
                // does not see the last swept point.
                UITooltip.HideTooltip();
                tcOn = false;
                foreach (var kv in tops.OrderBy(k => k.Key)) Line($"  hit {kv.Key}: {kv.Value}");
                Line($"  {mode}: hovers measured {tested}, without a tooltip {noTip}, closed by themselves {closed}, worst gap pointer-tooltip outside the equipment window {worstFar:0}px, worst x spread inside one cell {worstSpread:0}px");
                // Cells without a tooltip and tooltips that closed themselves are only reported,
                // so they cannot fail any of these four checks.
                aamq(foreignHits == 0, $"{mode}: every corner of every cell hits the cell itself ({foreignHits} did not)");
                aamq(otherOwner == 0, $"{mode}: the cell's own tooltip owns every hit ({otherOwner} did not)");
                aamq(far == 0, $"{mode}: no tooltip away from the hovered cell ({far} were)");
                aamq(spreadBad == 0, $"{mode}: the tooltip's place does not depend on the point of the cell ({spreadBad} cells did)");
            }
        }

        private sealed class azw
        {
            public int bad;
            public ItemDrop.ItemData ringA;

            /// <summary>
            /// A failed check increases bad and adds "! FAIL" to its line, while a passed check
            /// logs the bare text.
            /// </summary>
            internal void aamu(bool ok, string s)
            {
                if (!ok) bad++;
                Line("  " + s + (ok ? "" : "  ! FAIL"));
            }

            /// <summary>
            /// Matches by shared name, so any item with the same name as ringA matches, not only
            /// that instance.
            /// </summary>
            internal bool aamv(ItemDrop.ItemData r) => r.m_shared.m_name == ringA.m_shared.m_name;
        }

        private sealed class bab
        {
            public TerrainOp raiseOp;
            public TerrainOp lowerOp;
            public string tag;
            /// <summary>
            /// Ids of the records made. Its count also seeds each record's Random, so the first
            /// record gets seed 5, the next 6, and so on, which makes the seeds repeatable and
            /// distinct.
            /// </summary>
            public List<string> made;
            public float depth;

            // Raise or lower the land by placing operations on one spot and around it.
            internal void aamw(Vector3 at, float delta, float radius)
            {
                // A positive delta raises the ground; zero or a negative delta lowers it.
                var op = delta > 0 ? raiseOp : lowerOp;
                // When the operation needed is missing, nothing is placed.
                if (op == null) return;
                // Nine placements: the spot itself (i = 0) and eight around it at i × 45°, for i =
                // 1 to 8, at 0.6 of the radius. With a radius of 5 the ring is 3 m out.
                for (int i = 0; i < 9; i++)
                {
                    var p = at + (i == 0 ? Vector3.zero
                        : new Vector3(Mathf.Cos(i * Mathf.PI / 4f), 0f, Mathf.Sin(i * Mathf.PI / 4f)) * radius * 0.6f);
                    jsf(p, out float g);
                    // Each operation is set at the height jsf gives out for its own point.
                    p.y = g;
                    UnityEngine.Object.Instantiate(op.gameObject, p, Quaternion.identity);
                }
            }

            internal TreasureMaps.Record aamx(string k, Vector3 at)
            {
                // The record key is tag plus k.
                var rec = TreasureMaps.ServerMakeAt(tag + k, at, new Random(made.Count + 5), null);
                made.Add(rec.Id);
                return rec;
            }

            // Move the chest to a depth below the generated ground, and its held position
            // with it, marked as grounded.
            internal void aamy(TreasureMapCache c)
            {
                var top = c.LidTop;
                // The lid is set depth below the generated height, not the live terrain. A
                // generated height of 30 with depth 0.8 puts it at 29.2.
                top.y = TreasureMaps.GenHeight(top.x, top.z, out _, out _) - depth;
                c.transform.position = top;
                var zdo = c.GetComponent<ZNetView>().GetZDO();
                // The networked object's position is changed along with the transform, so both
                // hold the same spot.
                zdo.SetPosition(top);
                zdo.Set("pt.tmap.grounded", true);
            }

            // The lid still its depth under the real ground, not uncovered and not dug.
            internal void aamz(string what, TreasureMapCache c)
            {
                if (c == null) { Ac(false, $"{what}: no chest"); return; }
                // Passes only when jsf succeeded, the lid is within 0.1 m of depth below that
                // ground, and the chest is neither exposed nor dug. Ground 29.9 with a lid at 29.1
                // and depth 0.8 passes.
                bool took = jsf(c.LidTop, out float ground);
                float sunken = ground - c.LidTop.y;
                Ac(took && Mathf.Abs(sunken - depth) < .1f && !c.Exposed() && !c.Dug,
                    $"{what}: the lid {sunken:0.00} m under the real ground (want {depth:0.00}), not uncovered; moved {c.Moves}x{(c.LastMove.Length > 0 ? " (" + c.LastMove + ")" : "")}; generator {TreasureMaps.GenHeight(c.LidTop.x, c.LidTop.z, out _, out _) - ground:+0.00;-0.00} m off");
            }

            /// <summary>
            /// Each spot gets the key "s" plus its index and is made at that spot's position.
            /// </summary>
            internal TreasureMaps.Record aana((string N, Vector3 At) s, int i) => aamx($"s{i}", s.At);
        }

        private sealed class bac
        {
            public TreasureMaps.Record recA;
            /// <summary>
            /// Both matchers compare only the record id.
            /// </summary>
            public bool aanb(ItemDrop.ItemData it) => TreasureMaps.IdOf(it) == recA.Id;
            public bool aanc(TreasureMapPins.Entry e) => e.Id == recA.Id;
        }

        private sealed class bae
        {
            public int bad;
            public ClassTrees.Def tree;
            public Player p;

            internal void aand(bool ok, string s) { if (!ok) bad++; Line("  " + s + (ok ? "" : " ! FAIL")); }

            // A node with mods that lies next to the tree's origin.
            internal bool aane(ClassTrees.ClassNode n)
                => !n.Start && n.Node.Mods.Count > 0 && tree.Neighbours(n).Any(o => o.Start);
            /// <summary>
            /// Builds a fresh StatSet from the player's class stats and returns its Version, so two
            /// calls can be compared.
            /// </summary>
            internal int aanf()
            {
                var set = new StatSet();
                ClassTrees.AddStats(set, p, null);
                return set.Version;
            }
        }

        private sealed class bah
        {
            public int bad;
            public Vector3 c;
            public Vector3 spot;

            internal void aanh(bool ok, string s) { if (!ok) bad++; Line("  " + s + (ok ? "" : "  ! FAIL")); }
            /// <summary>
            /// Both ranges are horizontal distances, so height is ignored.
            /// </summary>
            internal bool aani(Vector3 q) => Utils.DistanceXZ(q, c) < 700f;
            internal bool aanj(Vector3 q) => Utils.DistanceXZ(q, spot) < 150f;
        }

        private sealed class baj
        {
            public int bad;
            public Heightmap.Biome want;
            public Func<Vector3, bool> seen;
            public string id;
            public TreasureMaps.Record rec;
            public Vector3 c;
            public Vector3 o;
            public Func<Vector3, bool> farSeen;
            public Func<Vector3, bool> aanl;

            internal void aanm(bool ok, string s) { if (!ok) bad++; Line("  " + s + (ok ? "" : "  ! FAIL")); }

            // The valid check by itself.
            internal bool aann(Vector3 s) => TreasureMaps.Valid(s, want, out _, out _, null);

            /// <summary>
            /// Requires both the seen predicate and the terrain check for the wanted biome.
            /// </summary>
            internal bool aano(Vector3 s) => seen(s) && TreasureMaps.Terrain(s, want, out _, out _);

            // Why a spot is not valid, by the first word of the reason.
            internal string aanp(Vector3 s)
            {
                // Here the own id is passed, while the plain check passes null.
                if (!TreasureMaps.Valid(s, want, out var d, out var why, id))
                    return (why.Split(' ')[0]) + (why.StartsWith("another") ? " treasure" : "");
                return "fit";
            }

            internal bool aanq(Vector3 s) => TreasureMaps.Valid(s, want, out _, out _, id);
            /// <summary>
            /// Matches spots within half a metre of the record, horizontally.
            /// </summary>
            internal bool aanr(Vector3 s) => Utils.DistanceXZ(s, rec.Pos) < .5f;

            internal bool aans(Vector3 q) => Utils.DistanceXZ(q, c) < 700f;

            /// <summary>
            /// Counts the known spots for biome b around o with farSeen, using the bounds 250 and
            /// 1400.
            /// </summary>
            internal int aant(Heightmap.Biome b)
                => TreasureMaps.Known("f1128-" + b, o, b, farSeen, 250f, 1400f).Count;
        }

        private sealed class bam
        {
            public string tag;
            public List<string> made;
            public bool rpcAgain;
            public TreasureMaps.Record a;

            internal TreasureMaps.Record aanw(string k, Vector3 at)
            {
                // Uses the same seeding scheme as the other record maker, but offset by 11 instead
                // of 5.
                var rec = TreasureMaps.ServerMakeAt(tag + k, at, new Random(made.Count + 11), null);
                made.Add(rec.Id);
                return rec;
            }

            internal void aanx(bool ok) => rpcAgain = ok;
            internal bool aany(ItemDrop.ItemData i) => TreasureMaps.IdOf(i) == a.Id;
        }

        private sealed class baq
        {
            public int bad;

            /// <summary>
            /// Every check writes a line prefixed OK or FAIL. aaob counts a failure without
            /// logging.
            /// </summary>
            internal void aaoa(bool ok, string s)
            { if (!ok) bad++; Line("  " + (ok ? "OK   " : "FAIL ") + s); }
            internal void aaob(bool ok) { if (!ok) bad++; }
        }

        private sealed class bau
        {
            public string want;
            /// <summary>
            /// A case-sensitive substring test, so want may match anywhere in x.
            /// </summary>
            internal bool aaoc(string x) => x.Contains(want);
        }

        private sealed class baw
        {
            public float lo;
            public float third;
            public float hi;

            /// <summary>
            /// Tests the lower and upper thirds of a range: with lo 0, hi 90 and third 30, aaod
            /// accepts d &lt; 30 and aaoe accepts d &gt; 60.
            /// </summary>
            internal bool aaod(float d) => d < lo + third;
            internal bool aaoe(float d) => d > hi - third;
        }

        private sealed class bax
        {
            public TreasureMaps.Record rec;
            public TreasureMapCache cache;
            public string kinds;
            public bool rpcAgain;

            internal bool aaof(ItemDrop.ItemData i) => TreasureMaps.IdOf(i) == rec.Id;
            /// <summary>
            /// A substring test, so level 1 also matches a line that contains 12.
            /// </summary>
            internal bool aaog(string l) => l.Contains(rec.Level.ToString(CultureInfo.InvariantCulture));
            /// <summary>
            /// Measured in 3D from the lid top, within 8 m.
            /// </summary>
            internal bool aaoh(ItemDrop d) => Vector3.Distance(d.transform.position, cache.LidTop) < 8f;

            /// <summary>
            /// Reads a count from kinds written as "name:count" pairs separated by commas. With
            /// "a:3,b:5", aaoi("b") returns 5.
            /// </summary>
            internal int aaoi(string name)
            {
                foreach (var t in kinds.Split(','))
                {
                    var kv = t.Split(':');
                    // A pair that does not split into exactly two parts is skipped, and a count
                    // that is not a number makes int.Parse throw.
                    if (kv.Length == 2 && kv[0] == name) return int.Parse(kv[1], CultureInfo.InvariantCulture);
                }
                // -1 means the name was not listed.
                return -1;
            }

            internal bool aaoj(ItemDrop.ItemData i) => TreasureMaps.IdOf(i) == rec.Id;

            internal void aaok(bool ok) => rpcAgain = ok;

            internal bool aaol(ItemDrop d) => Vector3.Distance(d.transform.position, cache.LidTop) < 8f;

            internal bool aaom(ItemDrop.ItemData i) => TreasureMaps.IdOf(i) == rec.Id;
        }

        private sealed class bay
        {
            public Vector2 cross;
            public ZoneSystem.LocationInstance at;

            /// <summary>
            /// The drawn mark must be at least 25.5 px from the cross on one axis at least (the
            /// larger axis distance).
            /// </summary>
            internal bool aaon(TreasureMapMarks.Drawn d) => Mathf.Max(Mathf.Abs(d.Px.x - cross.x), Mathf.Abs(d.Px.y - cross.y)) >= 25f + .5f;
            /// <summary>
            /// Compares world positions horizontally, within 1.5 m.
            /// </summary>
            internal bool aaoo(TreasureMapMarks.Drawn d) => Utils.DistanceXZ(d.World, at.m_position) < 1.5f;
        }

        private sealed class bbc
        {
            public int bad;
            public List<string> kinds;

            internal void aaov(bool ok, string s) { if (!ok) bad++; Line("  " + s + (ok ? "" : "  ! FAIL")); }
            /// <summary>
            /// Counts exact, whole-string matches.
            /// </summary>
            internal int aaow(string k) => kinds.Count(x => x == k);
        }

        private sealed class bbe
        {
            public Heightmap.Biome up;
            internal bool aaoy(KeyValuePair<string, Heightmap.Biome> kv) => kv.Value == up;
        }

        private sealed class bbg
        {
            public int bad;
            public Progress pr;

            internal void aaoz(bool ok, string s) { if (!ok) bad++; Line("  " + (ok ? "OK   " : "FAIL ") + s); }
            /// <summary>
            /// Tests whether the node's id is among the allocated ids.
            /// </summary>
            internal bool aapa(Node s) => pr.Allocated.Contains(s.Id);
        }

        private sealed class bbk
        {
            public string want;
            internal bool aape(string t) => t.Contains(want);
        }

        private sealed class bbq
        {
            public CraftingStation st;
            public Player p;
            public Inventory inv;
            public ItemDrop.ItemData worn;
            public ItemDrop.ItemData hot;
            public ItemDrop.ItemData loose;

            internal void aapm()
            {
                // Runs only when a station is set, calling the player's SetCraftingStation method
                // by name through Harmony's Traverse.
                if (st != null)
                    HarmonyLib.Traverse.Create(p).Method("SetCraftingStation", new object[] { st }).GetValue();
            }

            internal void aapn(ItemDrop.ItemData it, int x, int y)
            {
                // Moves the item only when the target slot is empty or already holds it, then
                // signals the change.
                if (inv.GetItemAt(x, y) == null || inv.GetItemAt(x, y) == it)
                { it.m_gridPos = new Vector2i(x, y); inv.Changed(false, false); }
            }

            /// <summary>
            /// Labels the item by reference identity, falling back to its shared name, and appends
            /// "+tip" when the flag is set. A null item leaves only the suffix.
            /// </summary>
            internal string aapo((ItemDrop.ItemData Item, bool Tip) r)
                => (ReferenceEquals(r.Item1, worn) ? "worn"
                    : ReferenceEquals(r.Item1, hot) ? "hotbar"
                    : ReferenceEquals(r.Item1, loose) ? "bag"
                    : r.Item1?.m_shared?.m_name) + (r.Item2 ? "+tip" : "");
        }

        private sealed class bbr
        {
            public float worst;

            internal IEnumerator aapp(float seconds)
            {
                // Uses real, unscaled time, so changing the timescale does not stretch the
                // sampling.
                float until = Time.realtimeSinceStartup + seconds;
                while (Time.realtimeSinceStartup < until)
                {
                    // worst is never reset here, so it keeps the largest frame time across every
                    // call.
                    worst = Mathf.Max(worst, Time.unscaledDeltaTime);
                    yield return null;
                }
            }
        }

        private sealed class bbs
        {
            public int bad;
            public Player p;
            public Progress pr;
            public Character mob;
            public Character wolf;

            internal void aapq(bool ok, string s) { if (!ok) bad++; Line("  " + s + (ok ? "" : "  ! FAIL")); }

            // Every class's saved allocation and the active subtree cleared, so each class is
            // measured against a clean character.
            internal void aapr()
            {
                // The keys are copied first, because removing from the dictionary while
                // enumerating it would throw.
                foreach (var k in p.m_customData.Keys.Where(k => k.StartsWith("pt.class.")).ToList())
                    p.m_customData.Remove(k);
                p.m_customData.Remove("pt.sub.active");
                // Recomputes only when a current Progress exists.
                Progress.Current?.RecomputeStats();
            }

            // The given nodes of one class's tree allocated, grown from its origin
            // along that tree's own wiring, so each node to be taken is adjacent to a
            // character allocation in turn.
            internal void aaps(string cls, params string[] nodes)
            {
                var tree = ClassTrees.Of(cls);
                var keep = new System.Collections.Generic.HashSet<string>(nodes);
                // The way from the node nearer its tree's origin, so that keeping the
                // named node keeps the way to it with it.
                var parent = new Dictionary<string, string>();
                var queue = new Queue<ClassTrees.ClassNode>();
                // Breadth-first search from every origin node, so each node's parent lies on a
                // shortest hop path. A neighbour of an origin gets the parent "".
                foreach (var n in tree.Nodes) if (n.Start) queue.Enqueue(n);
                while (queue.Count > 0)
                {
                    var n = queue.Dequeue();
                    foreach (var o in tree.Neighbours(n))
                    {
                        // Origin nodes and nodes already reached are not given a new parent.
                        if (o.Start || parent.ContainsKey(o.Local)) continue;
                        parent[o.Local] = n.Start ? "" : n.Local;
                        queue.Enqueue(o);
                    }
                }
                foreach (var n in nodes)
                {
                    string cur = n;
                    // Walks up from each named node until it reaches "" or a node with no parent.
                    // For S–A–B with B named, parent[A] = "" and parent[B] = "A", so A and B are
                    // kept.
                    while (!string.IsNullOrEmpty(cur) && parent.TryGetValue(cur, out var up))
                    { keep.Add(cur); cur = up; }
                }
                p.m_customData["pt.sub.active"] = cls;
                // The named nodes are always kept, even ones the search never reached. The join
                // follows the set's enumeration order.
                p.m_customData[ClassTrees.SaveKey(cls)] = string.Join(",", keep);
                Progress.Current?.RecomputeStats();
            }

            /// <summary>
            /// Accepts only travel-sized, unbroken nodes that have options and are not yet
            /// allocated.
            /// </summary>
            internal bool aapt(Node n)
                => n.Size == NodeSize.Travel && !n.Broken && n.Options != null && n.Options.Count > 0
                   && !pr.Allocated.Contains(n.Id);

            internal HitData aapu()
            {
                // A 10-point slash enemy hit at the mob's centre, with the wolf as attacker.
                var h = new HitData { m_point = mob.GetCenterPoint(), m_dir = Vector3.forward, m_hitType = HitData.HitType.EnemyHit };
                h.m_damage.m_slash = 10f;
                h.SetAttacker(wolf);
                return h;
            }
        }
    }
}
