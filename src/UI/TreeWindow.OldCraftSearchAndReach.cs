/*
 * Builds and drives the crafting view of the tree window. It makes the option rows with their
 * effect text and state, and it builds the search list, adding one pseudo-node per map chunk. It
 * also handles click hit-testing on sketch marks and shown nodes, corridor bookkeeping in the fog,
 * and reachability checks that decide whether a taken node can be dropped. The search list, depth
 * table and per-sector node canvases are built on first use and cached in fields. Restyling is
 * keyed so a node view refreshes only when its computed state changes, unless a caller forces it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace PassiveTree.UI
{
    public partial class TreeWindow
    {
        internal bool TestCraftBuilding {
            get { return craftBuilding; }
        }

        // --- причины на этикетках ---

        // Пометка варианта и её подпись.
        internal (RowPick, string) TestCraftOptionState(Node node, int i) {
            // Passing -1 as the chosen index means the state can never come out as Chosen; it
            // reflects only lock, gate and taken status.
            var (_, _, state) = CraftOptionRow(node, i, -1);
            return (state, OptionMark(state));
        }

        (string, string, RowPick) CraftOptionRow(Node node, int i, int chosen) {
            // Builds one option row as a tuple. The first item is the title, a wiki-linked term
            // when one exists. The second is the detail lines. The third is the row state.
            var o = node.Options[i];
            var det = new StringBuilder();
            // Эффект словами, а не меткой флага; без описания — строки флагов.
            var effect = o.Told;
            var mast = new Mod[] { };
            // The effect text falls back in order: the option's own text, then the flag's
            // description, then the descriptions of every flag-keyed mod joined by newlines.
            if (string.IsNullOrEmpty(effect) && CraftMasteries.TryFlag(o, out var f)) effect = StatText.Describe(f, 1f);
            if (string.IsNullOrEmpty(effect))
            {
                var parts = new List<string>();
                foreach (var m in o.Mods) if (StatText.IsFlag(m.Key)) parts.Add(StatText.Describe(m.Key, m.Value));
                effect = string.Join("\n", parts);
            }
            // A term article is registered and linked only when the wiki already knows the key or
            // there is effect text to put in it. Otherwise the tip stays null and the plain title
            // is used.
            var tk = CraftTermKey(o.Name);
            string tip = null;
            if (Wiki.Find(tk) != null || !string.IsNullOrEmpty(effect))
            {
                Wiki.Ensure(tk, o.Title, effect);
                tip = Wiki.Wrap(tk, Wiki.Find(tk)?.Shown ?? o.Title);
            }
            // Цифры флага отдельной строкой, если в статье их нет.
            var article = Wiki.Find(tk)?.Text ?? effect;
            // The flag's numbers get their own line only when the flag's format has a placeholder
            // and the article text does not. For example, an article that already contains
            // "{amount}" suppresses the line, so the number is not shown twice.
            if (CraftMasteries.TryFlag(o, out var fl) && HasKnob(fl) && !KnobIn(article))
                det.Append('\n').Append("<color=" + CGood + ">").Append(Wiki.Live(StatText.Describe(fl, 1f))).Append("</color>");
            // Non-flag mods and mastery lines are listed in blue. Flag mods are skipped here
            // because they are already part of the effect text.
            foreach (var m in o.Mods)
                if (!StatText.IsFlag(m.Key)) det.Append('\n').Append(DescribedLinked(AsGiven(m), "#8888FF"));
            if (CraftMasteries.TryLines(o, out mast))
                foreach (var m in mast) det.Append('\n').Append(DescribedLinked(AsGiven(m), "#8888FF"));
            // Порядок важен: сломанный, выключенный, недоделанный, потом выбранный и взятый
            RowPick state =
                o.Broken ? RowPick.Locked :
                CraftMasterySwitches.Off(o) ? RowPick.Gated :
                !CraftMasteries.Works(o) ? RowPick.Locked :
                chosen == i ? RowPick.Chosen :
                CraftOptionTaken(node, i, node.Id) ? RowPick.Taken :
                RowPick.Open;
            // The title falls back from the linked tip to the wiki's shown name to the option
            // title. The details are trimmed, which removes the leading newline each appended line
            // starts with.
            return (tip ?? Wiki.Find(tk)?.Shown ?? o.Title, det.ToString().Trim(), state);
        }


        // --- поиск ---

        // Список для поиска: видимые узлы, путевые и стартовые, плюс по записи на каждый кусок.
        internal List<Node> CraftSearchSource()
        {
            // Once built, the list is returned from the cache as is. Visibility changes after the
            // first build do not affect it here.
            if (craftSearchList != null) return craftSearchList;
            var list = new List<Node>();
            var byId = CraftTree.SearchNodes;
            foreach (var v in craftViews.Values)
            {
                var c = v.Node;
                // A node is searchable if it is shown, drawn as a sketch, or is a start, and only
                // if the search table has an entry for its id.
                if ((v.Shown || Sketched(c) || IsStart(c)) && byId.TryGetValue(c.Id, out var sn)) list.Add(sn);
            }
            // The chunk haystacks are rebuilt together with the list, so each "area:" id in the
            // list has a matching haystack entry.
            craftAreaHay.Clear();
            for (int i = 0; i < CraftTree.Chunks.Count; i++)
            {
                var ch = CraftTree.Chunks[i];
                var id = "area:" + ch.Id;
                var hay = new StringBuilder();
                void Add(string key, string text)
                {
                    // Each text goes in twice: the localized form for its key, then the raw text.
                    // A search therefore matches either language.
                    hay.Append(L.Id(key, text)).Append('\n').Append(text).Append('\n');
                }
                if (!string.IsNullOrEmpty(ch.Name)) Add("craft.chunk." + ch.Id + ".name", ch.Name);
                craftAreaHay[id] = SearchText.FoldForSearch(hay.ToString());
                // Every chunk gets an entry, even one without a name. An unnamed chunk has an
                // empty haystack and uses its id as the display name.
                list.Add(new Node { Id = id, Name = ch.Name ?? ch.Id });
            }
            return craftSearchList = list;
        }

        /// <summary>
        /// Supplies custom search text only for the "area:" pseudo-nodes and only in craft mode.
        /// For other nodes it returns false, so the caller falls back to its normal matching.
        /// </summary>
        internal bool CraftSearchEntry(Node n, out (string, string) entry) {
            entry = default;
            if (!craftMode || n.Id == null || !n.Id.StartsWith("area:") ||
                !craftAreaHay.TryGetValue(n.Id, out var hay)) return false;
            entry = (n.Id, hay);
            return true;
        }

        // Перекраска под поиск: узлы, скетч и подсветка найденных кусков.
        internal void CraftSearchVisual() {
            // Restyle is forced for every view because the search flag and hit state are part of
            // the style key. Without forcing, views whose other bits are unchanged would still be
            // skipped.
            if (craftRoot == null) return;
            var on = Searching;
            foreach (var v in craftViews.Values) RestyleCraft(v, force: true);
            RefreshCraftState();
            foreach (var s in craftSketchParts.Values)
                if (s != null) s.canvasRenderer.SetAlpha(on ? FlashRest : 1f);
            var set = new List<int>();
            for (int i = 0; i < CraftTree.Chunks.Count; i++)
                if (on && IsHit("area:" + CraftTree.Chunks[i].Id)) set.Add(i);
            // Holds the indices of the chunks whose "area:" id matched. This is an empty list when
            // no search is running.
            craftSearchAreas = set;
            craftFog?.SearchHighlight(on, set);
        }

        // Путевые узлы рисуются скетчем, кроме стартовых.
        static bool Sketched(CraftTree.CNode n)
        {
            // A start node counts as a travel node by size but is still drawn as a full node, not
            // a sketch.
            return n.Size == NodeSize.Travel && !IsStart(n);
        }

        // Ближайшая отметка скетча под точкой.
        CraftTree.CNode CraftSketchAt(Vector2 p)
        {
            if (craftSketch == null) return null;
            // The scale is clamped to at least 0.001 so the pixel maths never multiplies by zero
            // or a negative value.
            float s = Mathf.Max(0.001f, craftFog.PxPerUnit);
            float best = float.MaxValue;
            CraftTree.CNode col = null;
            foreach (var m in colMarks)
            {
                // The hit radius in pixels is the mark radius scaled, capped at MaxPx, plus 4 px
                // of slack. For example, R=10, scale 2 and MaxPx 30 give min(20,30)+4=24 px. A
                // point 11 units away is 22 px away, which is a hit.
                float r = Mathf.Min(m.R * s, m.MaxPx) + 4f;
                float d = (m.P - p).magnitude * s;
                if (d >= r || d >= best) continue;
                best = d;
                // The nearest mark wins, and the result is whichever node sits at that mark's
                // exact position. If no node is there, the result is null.
                col = FindNodeAt(m.P);
            }
            return col;
        }

        // Ближайший видимый узел, в круг которого попадает точка.
        CraftTree.CNode ShownNodeAt(Vector2 p)
        {
            CraftTree.CNode best = null;
            float bestD = float.MaxValue;
            foreach (var v in craftViews.Values)
            {
                if (v.Go == null || !v.Go.activeInHierarchy) continue;
                // The hit circle is half the node's drawn size. The check uses `d > r`, so a point
                // exactly on the rim still counts.
                float r = TreeStyle.Size(v.Node.Size) * 0.5f;
                float d = (v.Node.Pos - p).magnitude;
                if (d > r || d >= bestD) continue;
                bestD = d;
                best = v.Node;
            }
            return best;
        }

        // Узел с такой же точкой, что нарисована.
        CraftTree.CNode FindNodeAt(Vector2 p)
        {
            // Matches by position with Unity's Vector2 equality. This is how a sketch mark is
            // mapped back to its node.
            foreach (var v in craftViews.Values)
                if (v.Node.Pos == p) return v.Node;
            return null;
        }

        // Раскраска меняется только когда меняется её ключ.
        void RestyleCraft(CraftNodeView v, bool force = false)
        {
            if (v == null || !v.Initialized || v.View == null) return;
            var id = v.Node.Id;
            // Packs every input that affects a node's look into one int. Bits 0 to 7 are flags,
            // bits 8 to 15 hold the pending choice plus one, bits 16 to 23 hold the committed
            // choice plus one, and bit 24 is the refund-option flag. For example, an available
            // node with committed choice 2 and no pending choice gives 8 | (3<<16) = 196616.
            int key =
                (IsConfirmWaiting(id) ? 128 : 0) |
                (CraftHeld(id) ? 1 : 0) |
                (pendingAdd.Contains(id) ? 2 : 0) |
                (refundSel.Contains(id) ? 4 : 0) |
                (CraftAvailable(v.Node) ? 8 : 0) |
                (Searching ? 16 : 0) |
                (IsHit(id) ? 32 : 0) |
                (LooksHeldCraft(id) ? 64 : 0) |
                (pendingChoice.TryGetValue(id, out var pc) ? pc + 1 : 0) << 8 |
                (Craft?.ChoiceOf(id) ?? -1) + 1 << 16 |
                (refundOpt.Contains(id) ? 16777216 : 0);
            // If the key is unchanged and the call is not forced, the view is not refreshed. Any
            // new state that changes a node's look must be added to the key, or the view will not
            // update.
            if (!force && key == v.Key) return;
            v.Key = key;
            if (bound != null) v.View.Refresh(bound);
        }

        bool LooksHeldCraft(string id)
        {
            // A node looks held when mastery grants access to it and it has been seen, even if it
            // is not actually taken.
            return Craft?.MasteredAccess(id) == true && CraftTree.Nodes.TryGetValue(id, out var n) && CraftSeen(n);
        }

        // Картинка узла крафта: своя, иначе иконка по имени.
        internal Sprite CraftIcon(Node n)
        {
            if (!CraftTree.Nodes.TryGetValue(n.Id, out var c)) return null;
            // The node's own art is preferred. Otherwise an icon is looked up by the icon field
            // and the name. A null return means the id is not a craft node.
            return CraftArt(c) ?? IconOf(c.Icon, c.Name);
        }


        // Взять узел без подтверждения.
        bool CraftTakeNow(string id)
        {
            var cp = Craft;
            if (cp == null || !CraftTree.Nodes.TryGetValue(id, out var n)) return false;
            // Taking is done by the craft state. On success only the debug clearing check runs
            // here, and this method changes no local sets.
            if (!cp.Take(id)) return false;
            CheckClearings();
            return true;
        }

        // Положить узел и закрыть коридоры вокруг него.
        bool CraftDropNow(string id)
        {
            var cp = Craft;
            if (cp == null || !CraftTree.Nodes.TryGetValue(id, out var n)) return false;
            // The node is passed as a one-item list to the paid drop. The window state is cleaned
            // up only after the drop succeeds.
            if (!cp.DropPaid(new List<string> { id })) return false;
            craftTaken.Remove(id);
            CraftStrokes(n, false);
            // Drop cleanup order: remove from the taken set, erase its strokes, then close the
            // corridors that touch it. The clearing check then sees the final fog.
            CloseAround(n);
            CheckClearings();
            return true;
        }

        // Подпись нижней полосы: профессия, иначе сектор, иначе ничего.
        string CraftShelf(string id)
        {
            if (!CraftTree.Nodes.TryGetValue(id, out var cn)) return null;
            var prof = cn.Prof;
            // When the node has no profession of its own, it takes its chunk's profession. The
            // sector is used only when neither the node nor the chunk gives one.
            if (string.IsNullOrEmpty(prof) && cn.Chunk != null)
            {
                var ch = CraftTree.Chunks.Find(x => x.Id == cn.Chunk);
                if (ch != null) prof = ChunkProf(ch);
            }
            if (!string.IsNullOrEmpty(prof))
                return L.Id("craft.prof." + prof, ProfNames.TryGetValue(prof, out var pn) ? pn : prof);
            var sec = string.IsNullOrEmpty(cn.Sector) ? null : CraftTree.Sectors.Find(x => x.Id == cn.Sector);
            return sec != null ? L.Id("craft.sector." + sec.Id + ".name", sec.Name) : null;
        }
        static bool HasKnob(Stat flag)
        {
            // Checks whether the flag's format string has a value placeholder.
            return KnobIn(StatText.FormatInfo(flag).Item1);
        }

        static bool KnobIn(string text)
        {
            // Подстановка {имя}, кроме ключей {key.…}
            return System.Text.RegularExpressions.Regex.IsMatch(text ?? "", @"\{(?!key\.)[a-z][\w.-]*\}");
        }

        internal static string ProfessionName(string prof)
        {
            // Returns the display name for a known profession, and otherwise the id unchanged.
            // Null passes through as null.
            return prof != null && ProfNames.TryGetValue(prof, out var n) ? n : prof;
        }

        // --- коридоры ---

        bool Touches(CraftFog.Shape sh, string id)
        {
            // Corridor links are stored as "from|to". For link "n1|n2", both Touches(sh,"n1") and
            // Touches(sh,"n2") are true, and a shape with no stored link never touches anything.
            return craftShapeLink.TryGetValue(sh.Id, out var link) && (link.StartsWith(id + "|") || link.EndsWith("|" + id));
        }

        bool HasCorridor(string owner, string to)
        {
            // Checks whether any corridor owned by `owner` has `to` at either end.
            if (!craftCorridors.TryGetValue(owner, out var list)) return false;
            foreach (var sh in list)
                if (Touches(sh, to)) return true;
            return false;
        }

        // Закрыть коридоры узла и все чужие, что к нему ведут.
        void CloseAround(CraftTree.CNode n)
        {
            // The node's own corridors are closed in the fog, unlinked, and the owner entry is
            // removed as a whole.
            if (craftCorridors.TryGetValue(n.Id, out var own))
            {
                foreach (var sh in own)
                {
                    craftFog.CloseCorridor(sh);
                    craftShapeLink.Remove(sh.Id);
                }
                craftCorridors.Remove(n.Id);
            }
            foreach (var list in craftCorridors.Values)
            {
                // Other owners' lists are walked backwards so that RemoveAt does not skip the
                // element after a removed one. A list emptied here stays in the dictionary.
                for (int i = list.Count - 1; i >= 0; i--)
                {
                    if (!Touches(list[i], n.Id)) continue;
                    craftFog.CloseCorridor(list[i]);
                    craftShapeLink.Remove(list[i].Id);
                    list.RemoveAt(i);
                }
            }
        }

        // Отладочный снимок посадки слоёв на экран.
        IEnumerator CraftLayerProbe()
        {
            // Waits in real time, so the snapshot is taken even if game time is paused or scaled.
            yield return new WaitForSecondsRealtime(HeadBgH);
            if (craftRoot == null) yield break;
            // Fixed local points that are mapped to screen for every layer. Comparing their screen
            // positions across layers shows whether the layers line up.
            var probes = new[] { Vector2.zero, new Vector2(0f, 1212f), new Vector2(-372f, 1128f), new Vector2(660f, 1416f) };
            var sb = new StringBuilder("[CraftTree] посадка слоёв:");
            foreach (Transform t in craftRoot)
            {
                var rt = t as RectTransform;
                if (rt == null) continue;
                var cv = t.GetComponent<Canvas>();
                sb.Append(string.Format("\n  {0}: active {1}, pos {2}, scale {3}, lossy {4:0.0000}/{5:0.0000}, canvas {6}; экран:",
                    t.name, t.gameObject.activeInHierarchy, rt.anchoredPosition, rt.localScale, rt.lossyScale.x, rt.lossyScale.y,
                    cv != null ? string.Format("own (scale {0:0.000}, root {1})", cv.scaleFactor, cv.isRootCanvas) : "-"));
                foreach (var p in probes)
                    sb.Append(string.Format(" {0}->{1}", p, RectTransformUtility.WorldToScreenPoint(null, rt.TransformPoint(p))));
                var g = t.GetComponent<Graphic>();
                if (g != null && g.canvasRenderer != null)
                    sb.Append("; material " + (g.materialForRendering != null ? g.materialForRendering.shader.name : "-"));
            }
            var seams = craftFog?.SeamGraphic;
            if (seams != null && seams.Lines != null)
            {
                // The bounding box starts inverted, at +1e9 and -1e9, so the first seam point sets
                // both corners. With no points, the extremes are logged as they are.
                var min = new Vector2(1e9f, 1e9f);
                var max = -min;
                int pts = 0;
                foreach (var line in seams.Lines)
                {
                    foreach (var q in line.Pts)
                    {
                        min = Vector2.Min(min, q);
                        max = Vector2.Max(max, q);
                        pts++;
                    }
                }
                sb.Append(string.Format("\n  швы в сетке: линий {0}, точек {1}, bbox {2}..{3}, стиль {4}, кромок {5}",
                    seams.Lines.Count, pts, min, max, seams.Style, seams.Edges != null ? seams.Edges.Count : 0));
            }
            CraftFog.DevLog(sb.ToString());
        }

        // Расстояние от старта по рёбрам, считается один раз.
        int Depth(string id)
        {
            // The depth table is filled once by a breadth-first search from every start node at
            // depth 0. If there are no start nodes, it stays empty and the search is attempted
            // again on the next call.
            if (craftDepth.Count == 0)
            {
                var queue = new Queue<string>();
                foreach (var n in CraftTree.Nodes.Values)
                {
                    if (!IsStart(n)) continue;
                    craftDepth[n.Id] = 0;
                    queue.Enqueue(n.Id);
                }
                while (queue.Count > 0)
                {
                    var cur = queue.Dequeue();
                    if (!craftAdj.TryGetValue(cur, out var next)) continue;
                    foreach (var nb in next)
                    {
                        // Breadth-first order means the first depth written for a node is its
                        // shortest edge count. A later, longer path is ignored.
                        if (craftDepth.ContainsKey(nb)) continue;
                        craftDepth[nb] = craftDepth[cur] + 1;
                        queue.Enqueue(nb);
                    }
                }
            }
            // A node the search never reached gets 9999. For example, a node two edges from a
            // start returns 2.
            return craftDepth.TryGetValue(id, out var d) ? d : 9999;
        }

        // Слова варианта для поиска.
        void CraftOptionWords(NodeOption o)
        {
            // Feeds the option's searchable words: the flag description, the flag-keyed mods, the
            // mastery lines, and the term's shown name and article when the term exists.
            if (CraftMasteries.TryFlag(o, out var flag)) Plain(StatText.Describe(flag, 1f));
            foreach (var m in o.Mods)
                if (StatText.IsFlag(m.Key)) Plain(StatText.Describe(m.Key, m.Value));
            if (CraftMasteries.TryLines(o, out var lines))
                foreach (var m in lines) Plain(StatText.DescribeMod(m));
            var term = Wiki.Find(CraftTermKey(o.Name));
            if (term != null)
            {
                Plain(term.Shown);
                Plain(Wiki.Article(term));
            }
        }

        // Отладочная проверка: расчищены только взятые путевые узлы и якоря.
        void CheckClearings()
        {
            // Runs only in dev mode with a fog present. It only logs and never changes the fog.
            if (craftFog == null || !CraftFog.Dev) return;
            var anchors = new HashSet<Vector2>();
            foreach (var n in CraftTree.Nodes.Values)
                if (IsStart(n) || (craftTaken.Contains(n.Id) && Sketched(n))) anchors.Add(n.Pos);
            int glades = 0, corridors = 0, inStart = 0;
            var sb = new StringBuilder();
            foreach (var sh in craftFog.Shapes)
            {
                // A shape with equal ends is a glade. Any glade not at an anchor position is
                // reported.
                if (sh.A == sh.B)
                {
                    if (anchors.Contains(sh.A)) continue;
                    glades++;
                    sb.Append(string.Format(" поляна {0}", sh.A));
                }
                else if (craftShapeLink.TryGetValue(sh.Id, out var link))
                {
                    var ends = link.Split('|');
                    // A linked corridor is reported unless both of its ends are held.
                    if (!CraftHeld(ends[0]) || !CraftHeld(ends[1]))
                    {
                        corridors++;
                        sb.Append(" коридор " + link);
                    }
                }
            }
            foreach (var n in CraftTree.Nodes.Values)
            {
                // A negative BaseDepth is read as lying inside the start circle. It is reported
                // for nodes that are neither start nor taken.
                if (IsStart(n) || craftTaken.Contains(n.Id) || craftFog.BaseDepth(n.Pos) >= 0f) continue;
                inStart++;
                sb.Append(" в стартовом круге " + n.Id);
            }
            if (glades + corridors + inStart > 0)
            {
                Plugin.Log?.LogWarning(string.Format("[CraftTree] лишняя расчистка: полян {0}, коридоров {1}, узлов в стартовом круге {2}:{3}",
                    glades, corridors, inStart, sb));
                return;
            }
            CraftFog.DevLog("[CraftTree] расчистка по правилу: только взятые путевые и якоря");
        }

        // --- связность взятого ---

        // Взятые узлы, достижимые от якорей без набора; сквозь мастерство путь не идёт.
        HashSet<string> CraftReachSet(ICollection<string> without)
        {
            // Breadth-first search from every anchor across taken nodes. Nodes in `without` are
            // never entered, but anchors are always seeded even if they are in the set.
            var seen = new HashSet<string>();
            var queue = new Queue<string>();
            foreach (var n in CraftTree.Nodes.Values)
            {
                if (!IsAnchor(n)) continue;
                seen.Add(n.Id);
                queue.Enqueue(n.Id);
            }
            while (queue.Count > 0)
            {
                var cur = queue.Dequeue();
                // A mastery node can be reached but is not expanded. Paths through it do not count
                // toward keeping other nodes connected.
                if (CraftTree.Nodes.TryGetValue(cur, out var cn) && cn.Size == NodeSize.Mastery) continue;
                if (!craftAdj.TryGetValue(cur, out var next)) continue;
                foreach (var nb in next)
                    if (!without.Contains(nb) && craftTaken.Contains(nb) && seen.Add(nb)) queue.Enqueue(nb);
            }
            return seen;
        }

        // Взятые узлы, которые повиснут, если убрать набор.
        List<string> CraftHanging(ICollection<string> set)
        {
            // Compares reach with and without the set. A node hangs when it was reachable before,
            // is not reachable after, and is not itself in the set being removed.
            var before = CraftReachSet(new HashSet<string>());
            var after = CraftReachSet(set);
            var hanging = new List<string>();
            foreach (var id in craftTaken)
                if (!set.Contains(id) && before.Contains(id) && !after.Contains(id)) hanging.Add(id);
            return hanging;
        }

        /// <summary>
        /// Shortcut that discards the count of cut-off nodes.
        /// </summary>
        bool CraftCanDrop(string id)
        {
            return CraftCanDrop(id, out _);
        }

        /// <summary>
        /// Like the set-based reach but excluding a single id. Unlike that version, this search
        /// does expand through mastery nodes.
        /// </summary>
        HashSet<string> CraftReach(string without)
        {
            var seen = new HashSet<string>();
            var queue = new Queue<string>();
            foreach (var n in CraftTree.Nodes.Values)
            {
                if (!IsAnchor(n)) continue;
                seen.Add(n.Id);
                queue.Enqueue(n.Id);
            }
            while (queue.Count > 0)
            {
                var cur = queue.Dequeue();
                if (!craftAdj.TryGetValue(cur, out var next)) continue;
                foreach (var nb in next)
                    if (nb != without && craftTaken.Contains(nb) && seen.Add(nb)) queue.Enqueue(nb);
            }
            return seen;
        }

        // Можно ли положить узел, не отрезав других; первый отрезанный запоминается по имени.
        bool CraftCanDrop(string id, out int cut)
        {
            // A drop is allowed only if no other taken node loses its link to an anchor. `cut`
            // counts the taken nodes lost. Side effect: craftCutName is reset and then set to the
            // first lost node's name (or its id), in set enumeration order.
            var before = CraftReach(null);
            var after = CraftReach(id);
            cut = 0;
            craftCutName = null;
            foreach (var t in craftTaken)
            {
                if (t == id || !before.Contains(t) || after.Contains(t)) continue;
                cut++;
                if (craftCutName == null) craftCutName = CraftTree.Nodes[t].Name ?? t;
            }
            return cut == 0;
        }

        // --- куски ---

        internal void CraftToggleChunk(CraftTree.Chunk c)
        {
            int i = CraftTree.Chunks.IndexOf(c);
            // Toggles to the opposite of the chunk's current open state, animating from its badge
            // position. A chunk not in the list is ignored.
            if (i >= 0) CraftSetChunk(i, !craftFog.IsOpen(i), craftFog.BadgeAt(i));
        }

        internal void CraftSetChunk(int i, bool open, Vector2 from)
        {
            // Does nothing for an out-of-range index, without a fog, or when the chunk is already
            // in the requested state. This prevents a second close from dropping nodes again.
            if (craftFog == null || i < 0 || i >= CraftTree.Chunks.Count || craftFog.IsOpen(i) == open) return;
            var ch = CraftTree.Chunks[i];
            craftFog.SetOpen(i, open, from);
            // Closing a chunk drops every node in it, both from the local taken set and from the
            // craft state, before the craft state closes the chunk.
            if (!open)
            {
                foreach (var id in ch.Nodes)
                {
                    craftTaken.Remove(id);
                    Craft?.Drop(id);
                }
                Craft?.Close(ch.Id);
            }
            CraftFog.DevLog("[CraftTree] тест: " + (open ? "открыт" : "закрыт") + " кусок " + ch.Id + " (" + ch.Name + ")");
            RefreshCraftState();
        }

        // --- клики ---

        // Клик по пустому месту без сдвига мыши ищет узел под курсором.
        void TrackCraftClicks()
        {
            // Handles both mouse buttons, left (0) and right (1). A release is handled only for
            // the button whose press was recorded, so a release without a matching press is
            // ignored.
            for (int b = 0; b < 2; b++)
            {
                if (Input.GetMouseButtonDown(b))
                {
                    craftDownBtn = b;
                    craftDownAt = Input.mousePosition;
                    // Whether the press started on empty canvas is recorded at press time. A
                    // release over empty space after pressing on a node does not count as a click.
                    craftDownFree = CraftPointerOnEmpty();
                }
                if (!Input.GetMouseButtonUp(b) || craftDownBtn != b) continue;
                craftDownBtn = -1;
                if (CraftPointerOverTooltip() || !craftDownFree) continue;
                // Movement of more than 6 px between press and release is treated as a drag, not a
                // click.
                if ((Input.mousePosition - craftDownAt).magnitude > 6f) continue;
                // An empty click dismisses a sticky shared tooltip before the hit test runs.
                if (tipSticky && craftSharedTip)
                {
                    tipSticky = false;
                    tipPinned = false;
                    HideTooltip();
                }
                if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(craftRoot, Input.mousePosition, null, out var local)) continue;
                // Sketch marks are tested before shown nodes, so a sketch mark wins when the two
                // overlap. Button 0 is passed as left and button 1 as right.
                var hit = CraftSketchAt(local) ?? ShownNodeAt(local);
                if (hit != null) NodeClicked(CraftNodeOf(hit.Id), b == 0, b == 1);
            }
        }

        bool CraftPointerOverTooltip()
        {
            // True only when the shared tooltip is active and the pointer is inside its rect.
            return craftSharedTip && tooltip != null && tooltip.gameObject.activeInHierarchy &&
                RectTransformUtility.RectangleContainsScreenPoint(tooltip, Input.mousePosition, null);
        }

        bool CraftPointerOnEmpty()
        {
            if (CraftPointerOverTooltip()) return false;
            var es = EventSystem.current;
            if (es == null || craftRoot == null) return false;
            craftHits.Clear();
            if (craftPointer == null) craftPointer = new PointerEventData(es);
            craftPointer.position = Input.mousePosition;
            // Reuses one pointer event and one hit list to avoid allocating on every press.
            es.RaycastAll(craftPointer, craftHits);
            if (craftHits.Count == 0) return false;
            var top = craftHits[0].gameObject.transform;
            // The topmost hit decides. The viewport itself counts as empty. Under the craft root,
            // a hit counts as empty only if it is not part of a hover target or a node view.
            if (top == viewportRect) return true;
            return top.IsChildOf(craftRoot) && top.GetComponentInParent<CraftHover>() == null && top.GetComponentInParent<NodeView>() == null;
        }

        // --- слои ---

        T Layer<T>(string name, float reach) where T : Graphic
        {
            var go = UiKit.Go(name, craftRoot);
            // These layer types get their own canvas with sorting not overridden. They keep the
            // parent's sort order and are batched separately.
            if (typeof(T) == typeof(CraftRunes) || typeof(T) == typeof(CraftSeams) || typeof(T) == typeof(CraftSketch) ||
                typeof(T) == typeof(CraftDashes) || typeof(T) == typeof(CraftPlannedGlow))
                go.AddComponent<Canvas>().overrideSorting = false;
            var g = go.AddComponent<T>();
            // Layers do not take raycasts, so they never hide the empty-space check or node clicks
            // beneath them.
            g.raycastTarget = false;
            var rt = go.GetComponent<RectTransform>();
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.pivot = new Vector2(0.5f, 0.5f);
            // The square side is twice the reach plus a 600 margin. For example, a reach of 1000
            // gives 2600.
            rt.sizeDelta = Vector2.one * (reach * 2f + 600f);
            rt.anchoredPosition = Vector2.zero;
            return g;
        }

        // Свой холст узлов на каждый сектор.
        Transform CraftNodePart(Transform nodes, CraftTree.CNode n)
        {
            // Nodes without a sector share the "core" canvas. A cached canvas that has since been
            // destroyed compares as null and is created again.
            var key = string.IsNullOrEmpty(n.Sector) ? "core" : n.Sector;
            if (craftNodeParts.TryGetValue(key, out var part) && part != null) return part;
            var go = UiKit.Go("Nodes_" + key, nodes);
            var rt = go.GetComponent<RectTransform>();
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.anchoredPosition = Vector2.zero;
            rt.sizeDelta = Vector2.zero;
            go.AddComponent<Canvas>().overrideSorting = false;
            // Each sector canvas gets its own raycaster so that the node views on it can still
            // receive clicks.
            go.AddComponent<GraphicRaycaster>();
            return craftNodeParts[key] = go.transform;
        }
    }
}
