/*
 * Rebuilds the crafting tree's visual state from the taken, planned and refunded node sets and the
 * saved crafting progress, and handles point spending. RefreshCraftStateNow is the central pass:
 * it places node views, rebuilds link roads, sketch marks, sketch links and area-entrance curves,
 * and redistributes chunks. It also records the last point count and the arrow key.
 * RefreshCraftAvailability, DispelChunk, SetCraftPathMode and TickCraftStrokes reach the redraw
 * through RefreshCraftState when the progress, the plan, the path mode or a finished stroke
 * animation changes something. Fog corridors opened around taken nodes are kept in craftCorridors,
 * so a path-mode switch can close or reopen them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using PassiveTree.Sail;
using PassiveTree.Sail.Data;
using PassiveTree.Sail.Model;
using PassiveTree.Sail.Register;
using PassiveTree.Sail.View;
using PassiveTree.Util;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PassiveTree.UI
{
    public partial class TreeWindow
    {
        private void RefreshCraftStateNow()
        {
            // These three refreshes run before the fog null check, so the cluster fog, plaque and
            // task list update even when the craft fog is not built; everything after the check
            // needs craftFog.
            RefreshClusterFog();
            RefreshCraftPlaque();
            RefreshCraftTasks();
            if (craftFog == null) return;
            RefreshPlannedGlow();
            UpdateCraftPoints();
            Rect craftVis = CraftViewport();
            // Each view gets its shown flag, placement and, when already initialized, a restyle. A
            // view that is shown and inside the viewport but not yet initialized sets
            // craftCullPending so it is built later.
            foreach (CraftNodeView v in craftViews.Values)
            {
                bool shown = CraftShown(v.Node);
                v.Shown = shown;
                bool vis = craftVis.Contains(v.Node.Pos);
                if (shown && vis && !v.Initialized) craftCullPending = true;
                PlaceCraft(v, shown, vis);
                if (shown && v.Initialized) RestyleCraft(v, false);
            }
            //  Поиск по набору карточек: главная отсюда и узнаёт о готовности крафта.
            // Иначе поиск висит, пока что-то другое не пересчитает.
            int shownCount = 0;
            foreach (CraftNodeView v in craftViews.Values) if (v.Shown) shownCount++;
            if (shownCount != craftSearchShown)
            {
                craftSearchShown = shownCount;
                craftSearchList = null;
                craftIndex.Clear();
                if (craftMode) { indexTodo = null; searchDirty = true; }
            }
            // Связи строятся заново каждый пересчёт тумана:
            // закрыли область — её рёбра гасят, открыли — появляются сами.
            colRoad.Clear();
            colRoadKey.Clear();
            craftRoads.Clear();
            foreach (KeyValuePair<string, string> link in CraftTree.Links)
            {
                CraftTree.CNode a = CraftTree.Nodes[link.Key];
                CraftTree.CNode b = CraftTree.Nodes[link.Value];
                bool aShown = CraftShown(a), bShown = CraftShown(b);
                if (!aShown && !bShown) continue;
                // After the swap, a is always the shown end, so b is the hidden one whenever only
                // one end is shown.
                if (!aShown) { CraftTree.CNode t = a; a = b; b = t; }
                Vector2[] pts = CachedCraftPath(a.Id, b.Id);
                bool bothShown = aShown && bShown;
                // A half-hidden link is drawn only toward a hidden end that is sketched, or a
                // start node outside any chunk; a start node inside a chunk that is not sketched
                // is skipped.
                if (!bothShown && (!Sketched(b) && !IsStart(b) || ChunkOf(b) >= 0 && !Sketched(b))) continue;
                // A half-hidden path is cut at the fog edge; if clipping leaves fewer than two
                // points the link is dropped on the next line.
                if (!bothShown) pts = ClipAtFog(pts);
                if (pts == null || pts.Length < 2) continue;
                // A node counts as held when it is held after applying pending changes and is not
                // waiting for confirmation, so planned but unconfirmed nodes do not light links
                // fully.
                bool aHeld = CraftHeldAfterPending(a.Id) && !IsConfirmWaiting(a.Id);
                bool bHeld = CraftHeldAfterPending(b.Id) && !IsConfirmWaiting(b.Id);
                LinkView line = new LinkView { A = CraftNodeOf(a.Id), B = CraftNodeOf(b.Id), Path = pts };
                // Taken needs both ends held; Half marks a link with exactly one held end.
                line.Taken = aHeld && bHeld;
                line.Half = !line.Taken && (aHeld || bHeld);
                //  Только тот путь, что соединяет снимаемый узел с выученным:
                // сначала их снимут проверкой узла, потом пути между ними.
                line.Refund = CraftHeld(a.Id) && CraftHeld(b.Id)
                    && (refundSel.Contains(a.Id) || refundSel.Contains(b.Id));
                line.Dim = SearchVisualPolicy.DimLink(
                    Searching, IsHit(a.Id), IsHit(b.Id),
                    aHeld, bHeld,
                    IsMarked(a.Id) && CraftHeld(b.Id),
                    IsMarked(b.Id) && CraftHeld(a.Id));
                // Every surviving link becomes a road keyed by sector and both ids, but only links
                // with both ends shown and both node views present go into craftRoads.
                AddRoad(line, LinkPartKey(SectorKey(a), a.Id, b.Id));
                if (bothShown && line.A != null && line.B != null) craftRoads.Add(line);
            }
            //  Холст разметки — те же очертания, что у тумана.
            if (craftSketch != null)
            {
                // Marks, links and entries are rebuilt from scratch together with their sector
                // keys, which are appended in step with the items.
                colMarks.Clear(); colMarkKey.Clear();
                colLinks.Clear(); colLinkKey.Clear();
                HashSet<string> walkedPaths = new HashSet<string>();
                // Links that currently have a stroke animation are collected so the static sketch
                // link is not drawn under the animated one.
                foreach (CraftStroke s in craftStrokes) walkedPaths.Add(s.Key);
                foreach (CraftNodeView v in craftViews.Values)
                {
                    CraftTree.CNode n = v.Node;
                    // A node is marked only if sketched and not too deep under fog: for a size
                    // giving 40 units, the cutoff is a depth of -(20 + 20) = -40.
                    if (!Sketched(n) || craftFog.Depth(n.Pos) < -(TreeStyle.Size(n.Size) * 0.5f + 20f)) continue;
                    colMarkKey.Add(SectorKey(n));
                    colMarks.Add(new CraftSketch.Mark
                    {
                        P = n.Pos,
                        R = TreeStyle.Size(n.Size) * 0.55f, MaxPx = 10000f,
                        State = craftTaken.Contains(n.Id) ? 2 : (CraftAvailable(n) ? 1 : 0),
                        Seed = n.Id.GetHashCode() & 0xffff
                    });
                }
                foreach (KeyValuePair<string, string> link in CraftTree.Links)
                {
                    CraftTree.CNode a = CraftTree.Nodes[link.Key];
                    CraftTree.CNode b = CraftTree.Nodes[link.Value];
                    bool aSketched = Sketched(a) || IsStart(a);
                    bool bSketched = Sketched(b) || IsStart(b);
                    // A link is drawn when both ends are sketched (or starts), or when one end is
                    // sketched and the other has been seen.
                    if (!(aSketched && bSketched
                        || aSketched && CraftSeen(b)
                        || bSketched && CraftSeen(a))) continue;
                    if (walkedPaths.Contains(link.Key + "|" + link.Value)) continue;
                    bool aHeld = CraftHeldAfterPending(a.Id), bHeld = CraftHeldAfterPending(b.Id);
                    // State 2 when both ends are held after pending, 1 when one is held and the
                    // other is available, otherwise 0.
                    int st = aHeld && bHeld ? 2
                        : (aHeld && CraftAvailable(b) || bHeld && CraftAvailable(a)
                            ? 1 : 0);
                    // For state 1 the line runs from the held end; otherwise it runs from the
                    // shallower node, with a tie resolving to a.
                    CraftTree.CNode from = st == 1
                        ? (bHeld ? b : a)
                        : (Depth(b.Id) < Depth(a.Id) ? b : a);
                    CraftTree.CNode to = from == a ? b : a;
                    // In path mode 0 fully walked links are not sketched as lines.
                    if (st == 2 && CraftPathMode == 0) continue;
                    colLinkKey.Add(SectorKey(from));
                    colLinks.Add(new CraftSketch.Link
                    {
                        K = from.Pos,
                        V = to.Pos,
                        Pts = CachedCraftPath(from.Id, to.Id),
                        Walked = st == 2,
                        State = st
                    });
                }
                colEntries.Clear(); colEntryKey.Clear();
                StringBuilder entryLog = craftEntryLog ? null : new StringBuilder();
                for (int i = 0; i < CraftTree.Chunks.Count; i++)
                {
                    // Entrances are drawn only for closed areas, and not at all when fog is
                    // disabled.
                    if (craftFog.IsOpen(i) || CraftProgress.NoFog) continue;
                    CraftTree.Chunk ch = CraftTree.Chunks[i];
                    var entrances = CraftAreaEntrances(i);
                    Vector2 badge = craftFog.BadgeAt(i);
                    // Край значка: из центра до закрытия значка нынешнего размера, — чтобы
                    // полосы не зарывались под него и не далеко от него оставались.
                    float badgeR = CraftFog.CurrentStyle == 3 ? 77.4f : 66f;
                    foreach (string eid in entrances)
                    {
                        CraftTree.CNode target = CraftTree.Nodes[eid];
                        Vector2 d = badge - target.Pos;
                        float dist = d.magnitude;
                        float nodeR = TreeStyle.Size(target.Size) * 0.5f;
                        // Entrances too close to the badge are skipped: with badgeR 66 and a node
                        // half-size of 20, any distance under 96 is dropped.
                        if (dist < badgeR + nodeR + 10f) continue;
                        // The curve starts on the node's rim and ends on the badge's rim, both
                        // along the node-to-badge direction.
                        Vector2 start = target.Pos + (d / dist) * nodeR;
                        Vector2 end = badge - (d / dist) * badgeR;
                        // Контрольная точка смещена вбок от прямой.
                        Vector2 ctrl = (start + end) * 0.5f
                            + new Vector2(-d.y, d.x) / dist * (dist * 0.12f);
                        Vector2[] pts = new Vector2[13];
                        for (int p = 0; p <= RunnerLimit; p++)
                        {
                            // Quadratic Bezier sampled at t = p/12; for p = 6, t = 0.5 gives
                            // 0.25*start + 0.5*ctrl + 0.25*end.
                            float t = p / 12f, u = 1 - t;
                            pts[p] = u * u * start + 2 * u * t * ctrl + t * t * end;
                        }
                        bool hb = CraftHeldAfterPending(eid);
                        colEntryKey.Add(SectorKey(ch.Sector));
                        colEntries.Add(new CraftSketch.Entry
                        {
                            Pts = pts, Taken = hb
                        });
                        CraftTree.CNode nd = CraftNodeOf(eid);
                        // The entrance road uses the node as both ends and is dimmed while
                        // searching unless the node or the area id is a hit.
                        AddRoad(new LinkView
                        {
                            A = nd, B = nd, Path = pts,
                            Half = hb,
                            Dim = Searching && !IsHit(eid) && !IsHit("area:" + ch.Id)
                        }, LinkPartKey(SectorKey(ch.Sector), eid, "area:" + ch.Id));
                    }
                    if (entryLog != null) entryLog.Append($" {ch.Id}:{entrances.Count}");
                }
                if (entryLog != null) { craftEntryLog = true; CraftFog.DevLog("[CraftTree] входы в области (линий):" + entryLog); }
            }
            DistributeCraftChunks();
            // The point count is recorded here so RefreshCraftAvailability can detect later
            // changes from outside.
            craftLastPoints = CraftPointsLeft;
            RefreshCraftArrows();
            // The per-node fog visibility map is refreshed for every node after all drawing.
            foreach (CraftTree.CNode n in CraftTree.Nodes.Values)
                craftFogVisibility[n.Id] = CraftFogState(n);
        }

        //  Прогресс меняется и без клика по узлу: тогда туман и линии
        // пересчитываются здесь.
        private void RefreshCraftAvailability()
        {
            // Nothing runs before the fog exists or while the tree is being built.
            if (craftFog == null || craftBuilding) return;
            // The saved set of taken nodes changed outside a click. The local copy is resynced
            // before redrawing.
            // Anchor nodes and ids not in the tree are left out of the comparison, as in
            // RestoreCraftTaken.
            CraftProgress craft = Craft;
            HashSet<string> saved = craft == null ? null : new HashSet<string>(craft.Taken.Where(
                id => CraftTree.Nodes.TryGetValue(id, out CraftTree.CNode n) && !IsAnchor(n)));
            // Local taken state is replaced only when it differs from the filtered saved set, so a
            // matching set triggers no redraw by itself.
            bool poof = saved != null && !craftTaken.SetEquals(saved);
            if (poof)
            {
                craftTaken.Clear();
                craftTaken.UnionWith(saved);
            }
            // A redraw is also needed when points changed, for example from a level-up, without
            // any change in taken nodes.
            if (poof || craftLastPoints != CraftPointsLeft) RefreshCraftState();
        }

        // Кэш на кадр; сбрасывается и при смене числа выученных узлов.
        private int craftLeftFrame = -1, craftLeftValue, craftLeftTaken = -1;
        /// <summary>
        /// The progress value is read at most once per frame unless the number of taken nodes
        /// changes within that frame.
        /// </summary>
        private int CraftAvailableCached()
        {
            int f = Time.frameCount, t = craftTaken.Count;
            if (f != craftLeftFrame || t != craftLeftTaken)
            {
                craftLeftFrame = f;
                craftLeftTaken = t;
                // With no current progress the cached value is 0.
                craftLeftValue = Progress.Current?.Craft.Available ?? 0;
            }
            return craftLeftValue;
        }
        /// <summary>
        /// Example: 10 available, 2 pending nodes, 1 pending area and 1 refund selected gives 10 -
        /// 2 - 3 + 1 = 6; in dev with free allocation it is unlimited.
        /// </summary>
        private int CraftPointsLeft =>
            CraftFog.Dev && Progress.FreeAllocation
                ? int.MaxValue
                : CraftAvailableCached() - pendingAdd.Count - pendingAreas.Count * 3
                    + refundSel.Count;
        private static CraftProgress Craft => Progress.Current?.Craft;

        internal void CraftHeader()
        {
            // The attribute group is hidden in craft mode and shown again otherwise before the
            // early return for normal mode.
            if (topInfoGroup == null) return;
            // Цифры атрибутов не относятся к дереву крафта. В крафте шапка ужимается до
            // строки с очками.
            if (topAttrGroup != null) topAttrGroup.gameObject.SetActive(!craftMode);
            if (!craftMode) return;
            CraftProgress craft = Craft;
            if (craft == null || levelText == null) return;
            if (attrFull != null) attrFull.gameObject.SetActive(false);
            topInfoGroup.sizeDelta = new Vector2(TasksW, 136f);
            levelText.text = $"{L.Id("ui.craft.level", "Craft level")} <color=#F4C76F>{craft.Level}</color>";
            // The fill stays within 0..1 and is 0 when XpToNext is not positive.
            if (xpFillBar != null) xpFillBar.fillAmount = Mathf.Clamp01(craft.XpToNext > 0 ? craft.Xp / craft.XpToNext : 0f);
            // Planned areas are subtracted as in CraftPointsLeft, and the shown number is floored
            // at zero.
            int show = Mathf.Max(0, craft.Available - pendingAdd.Count - pendingAreas.Count * 3 + refundSel.Count);
            xpText.text = show > 0 ? string.Format(L.Id("ui.craft.points-to-spend", "{0} craft points to spend"), show) : L.Id("ui.craft.no-points-to-spend", "No craft points to spend");
            if (craftPoints != null)
            {
                // The surface, text and XP track children of the points panel are hidden, since
                // the header now carries that information.
                foreach (Transform t in craftPoints)
                    if (t.name == "Surface" || t.name == "Text" || t.name == "XpTrack") t.gameObject.SetActive(false);
                UnifiedInfoLayout l = UnifiedInfoLayout.For(rootRect.rect.width, rootRect.rect.height,
                    UiKit.BarScale);
                // The points panel sits below the 136-unit header, scaled by the layout, plus a
                // 12-unit gap.
                craftPoints.anchoredPosition = new Vector2(l.Left, -(l.Top + 136f * l.Scale + 12f));
            }
        }

        /// <summary>
        /// Refreshes the header and tasks first, then the separate points line and its XP bar, if
        /// they exist.
        /// </summary>
        internal void UpdateCraftPoints()
        {
            CraftHeader();
            RefreshCraftTasks();
            CraftProgress craft = Craft;
            if (craftPointsText == null || craft == null) return;
            // The points line shows raw available points, without pending or refund adjustments.
            craftPointsText.text = string.Format(L.Id("ui.craft.points-line", "Craft level {0}  ·  points <color=#F2E6CC>{1}</color>"), craft.Level, craft.Available);
            if (craftXpFill != null)
                craftXpFill.rectTransform.anchorMax =
                    new Vector2(Mathf.Clamp01(craft.XpToNext > 0 ? craft.Xp / craft.XpToNext : 0f), 1);
        }

        // Будущих профессий пока нет.
        private static bool FutureProfession(CraftTree.Chunk c) => false;

        internal bool ChunkEarned(int i)
        {
            // No local player or an out-of-range index means not earned; the debug flag then
            // overrides the progress check.
            if (Player.m_localPlayer == null || i < 0 || i >= CraftTree.Chunks.Count) return false;
            if (DebugAllDeeds) return true;
            CraftTree.Chunk c = CraftTree.Chunks[i];
            return !FutureProfession(c) && Craft != null
                && Craft.AreaReady(c.Id);
        }

        private readonly Dictionary<int, (float at, bool ready)> chunkEarned =
            new Dictionary<int, (float, bool)>();
        /// <summary>
        /// False for indexes out of range, areas already open in the fog, or areas already opened
        /// in progress.
        /// </summary>
        internal bool ChunkReady(int i)
        {
            if (craftFog == null || i < 0 || i >= CraftTree.Chunks.Count || craftFog.IsOpen(i)
                || Craft?.IsOpened(CraftTree.Chunks[i].Id) == true) return false;
            // Готовность пересчитывается не чаще раза в секунду.
            if (!chunkEarned.TryGetValue(i, out var hit) || Time.unscaledTime - hit.at > 1f)
                chunkEarned[i] = (Time.unscaledTime, ChunkEarned(i));
            return chunkEarned[i].ready;
        }

        //  Снимает туман с областей, уже открытых в прогрессе.
        internal void OpenEarnedChunks(bool instant)
        {
            // Only chunks still closed in the fog are considered, so repeated calls do not reopen
            // anything.
            Player p = Player.m_localPlayer;
            if (craftFog == null || p == null) return;
            CraftProgress craft = Craft;
            for (int c = 0; c < CraftTree.Chunks.Count; c++)
            {
                if (craftFog.IsOpen(c)) continue;
                CraftTree.Chunk u = CraftTree.Chunks[c];
                if (FutureProfession(u) || (craft != null && craft.IsOpened(u.Id)))
                {
                    // Instant opening skips the fog animation; otherwise the fog opens normally.
                    if (instant) craftFog.OpenInstant(c);
                    else craftFog.SetOpen(c, true);
                }
            }
        }

        //  Область открывается за три очка; в обычном режиме клик ставит её в план
        // или снимает из плана.
        internal bool DispelChunk(int i, Vector2 from)
        {
            // Returns true only when something changed, either the plan or the opened state.
            if (i < 0 || i >= CraftTree.Chunks.Count || Craft == null) return false;
            CraftTree.Chunk c = CraftTree.Chunks[i];
            if (FutureProfession(c) || Craft.IsOpened(c.Id)) return false;
            if (!DebugAllDeeds)
            {
                // Повторный клик по значку снимает область из плана.
                if (pendingAreas.Remove(c.Id))
                {
                    Sfx.Unpick();
                    RefreshCraftState(); RefreshConfirmBar(); CraftTipHide();
                    return true;
                }
                // Fewer than three points left after pending changes blocks planning and shows a
                // centre message; message failures are swallowed.
                if (CraftPointsLeft < 3)
                {
                    try { Player.m_localPlayer?.Message(MessageHud.MessageType.Center,
                        string.Format(L.Id("ui.craft.area-cost", "Opening an area costs {0} craft points"), 3)); } catch { }
                    return false;
                }
                pendingAreas.Add(c.Id);
                Sfx.Pick();
                RefreshCraftState(); RefreshConfirmBar(); CraftTipHide();
                return true;
            }
            // Only the debug path reaches here: it opens the area in progress at once instead of
            // planning it.
            if (!ChunkReady(i)) return false;
            string id = CraftTree.Chunks[i].Id;
            if (Craft == null || !DebugAllDeeds && !Craft.AreaReady(id)) return false;
            Craft.Open(id);
            // Open is checked afterwards, and a false return means the progress did not record the
            // area.
            if (!Craft.IsOpened(id)) return false;
            // The readiness cache is cleared so other chunks are re-evaluated immediately.
            chunkEarned.Clear();
            CraftSetChunk(i, true, from);
            CraftTipHide();
            return true;
        }

        // Выученные узлы берутся из сохранённого прогресса.
        private void RestoreCraftTaken()
        {
            // Entries for ids missing from the tree and anchor nodes are skipped, matching the
            // filter in RefreshCraftAvailability.
            CraftProgress craft = Craft;
            if (craft == null) return;
            foreach (string id in craft.Taken)
            {
                if (!CraftTree.Nodes.TryGetValue(id, out CraftTree.CNode n)) continue;
                if (IsAnchor(n)) continue;
                craftTaken.Add(id);
                // In path mode 0 each restored sketched node also clears fog around itself and
                // toward its qualifying neighbours.
                if (CraftPathMode == 0 && Sketched(n)) craftCorridors[id] = OpenAround(n);
                CraftStrokes(n, true);
            }
        }

        //  Стрелка-указатель: светлая стрелка в синей дымке, с обводкой и тенью.
        private RectTransform CraftGuideArrow(string name)
        {
            // The arrow is 48 by 66 with a larger 78 by 94 soft haze behind it; neither blocks
            // raycasts.
            RectTransform arrow = UiKit.Rect(UiKit.Go(name, craftArrowLayer), new Vector2(0.5f,
                0.5f), Vector2.zero, new Vector2(48f, 66f));
            Image haze = UiKit.Image(arrow, "Glow", UiKit.SoftGlow,
                new Color(0.30f, HelpScale, 1f, 0.22f));
            UiKit.Rect(haze.gameObject, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(78f, 94f));
            haze.raycastTarget = false;
            Image glyph = UiKit.Image(arrow, "Arrow", UiKit.Arrow, Color.white);
            UiKit.Stretch(glyph.gameObject);
            glyph.raycastTarget = false;
            // Непрозрачный обод и тень выделяют белую стрелку на любом фоне.
            Outline rim = glyph.gameObject.AddComponent<Outline>();
            rim.effectColor = new Color(0.015f, 0.020f, 0.025f, 0.95f);
            rim.effectDistance = new Vector2(TreeOverflow, TreeOverflow);
            rim.useGraphicAlpha = true;
            Shadow shade = glyph.gameObject.AddComponent<Shadow>();
            shade.effectColor = new Color(0, 0, 0, 0.65f);
            shade.effectDistance = new Vector2(2.5f, -3f);
            shade.useGraphicAlpha = true;
            return arrow;
        }

        //  Стрелки-указатели мерцают на каждом доступном узле. Пересобираем
        // только при смене набора узлов: позиция ведётся каждый кадр.
        private void RefreshCraftArrows()
        {
            // A start candidate is an available neighbour of an entry node that has no taken
            // neighbour yet; none are collected when no points are left.
            List<CraftTree.CNode> startNodes = new List<CraftTree.CNode>();
            if (craftArrowLayer != null && CraftPointsLeft > 0)
                foreach (CraftTree.CNode n in CraftTree.Nodes.Values)
                {
                    if (!n.Entry || !craftAdj.TryGetValue(n.Id, out List<string> adj)) continue;
                    bool joined = false;
                    foreach (string nb in adj)
                        if (craftTaken.Contains(nb)) { joined = true; break; }
                    if (joined) continue;
                    foreach (string nb in adj)
                    {
                        CraftTree.CNode v = CraftTree.Nodes[nb];
                        if (CraftAvailable(v)) startNodes.Add(v);
                    }
                }
            //  Идентификатор с префиксом, чтобы значок области не совпал с id узла.
            List<int> openChunks = new List<int>();
            if (craftArrowLayer != null && !CraftProgress.NoFog)
                for (int c = 0; c < CraftTree.Chunks.Count; c++)
                    if (ChunkReady(c)) openChunks.Add(c);
            StringBuilder keyB = new StringBuilder();
            foreach (CraftTree.CNode s in startNodes) keyB.Append(s.Id).Append(',');
            foreach (int c in openChunks) keyB.Append("area:").Append(CraftTree.Chunks[c].Id).Append(',');
            // The key lists node ids and area ids in order; an unchanged key skips the rebuild,
            // and placement continues in PlaceCraftArrows.
            if (keyB.ToString() == craftArrowsFor) return;
            craftArrowsFor = keyB.ToString();
            HashSet<string> wanted = new HashSet<string>(startNodes.Select(n => n.Id));
            foreach (int c in openChunks) wanted.Add("area:" + CraftTree.Chunks[c].Id);
            // Arrows no longer wanted are destroyed, and their node view is restyled so its glow
            // is reset.
            for (int i = craftArrows.Count - 1; i >= 0; i--)
            {
                (RectTransform r, Vector2 _, string nid) = craftArrows[i];
                if (!wanted.Contains(nid))
                {
                    if (r != null) Destroy(r.gameObject);
                    if (craftViews.TryGetValue(nid, out CraftNodeView fv)) RestyleCraft(fv, true);
                    craftArrows.RemoveAt(i);
                }
            }
            HashSet<string> had = new HashSet<string>(craftArrows.Select(a => a.Item3));
            foreach (CraftTree.CNode s in startNodes)
            {
                if (had.Contains(s.Id)) continue;
                RectTransform r = CraftGuideArrow("StartArrow_" + s.Id);
                // Node arrows sit 50 units above the node's top edge.
                Vector2 basePos = s.Pos + new Vector2(0, TreeStyle.Size(s.Size) * 0.5f + 50f);
                r.anchoredPosition = basePos;
                craftArrows.Add((r, basePos, s.Id));
            }
            foreach (int c in openChunks)
            {
                string nid = "area:" + CraftTree.Chunks[c].Id;
                if (had.Contains(nid)) continue;
                RectTransform r = CraftGuideArrow("RevealArrow_" + c);
                // Area arrows are based 100 units above the badge; PlaceCraftArrows subtracts this
                // to get the badge again.
                craftArrows.Add((r, craftFog.BadgeAt(c) + new Vector2(0, 100f), nid));
            }
            PlaceCraftArrows();
        }

        //  Масштаб стрелки обратен зуму, в пределах ArrowMinScale..ArrowMaxScale.
        private void PlaceCraftArrows()
        {
            if (craftArrows.Count == 0) return;
            // At zoom 0.5 the scale is 2 unless clamped; zoom is floored at 0.01 to avoid division
            // by zero.
            float inv = Mathf.Clamp(1f / Mathf.Max(0.01f, zoom), ArrowMinScale, ArrowMaxScale);
            // The pulse goes 0..1 about every 1.75 seconds, and the bob swings plus or minus 9
            // units scaled by inv.
            float pulse01 = (Mathf.Sin(Time.unscaledTime * 3.6f) + 1f) * 0.5f;
            float bob = (pulse01 * 2f - 1f) * 9f * inv;
            foreach ((RectTransform r, Vector2 baseP, string nid) in craftArrows)
            {
                if (r != null)
                {
                    r.localScale = Vector3.one * inv;
                    // The extra 34*(inv-1) lifts larger arrows so they do not overlap the node
                    // when zoomed out.
                    Vector2 pos = baseP + new Vector2(0, bob + 34f * (inv - 1f));
                    if (nid.StartsWith("area:", StringComparison.Ordinal))
                    {
                        Vector2 source = baseP - new Vector2(0, 100f);
                        // Area arrows are placed by CraftRevealGuide from the badge toward the
                        // visible world, with a margin of 48 screen units in world space; an arrow
                        // pinned to the edge pulses 4% in size.
                        CraftRevealGuide.Placement p = CraftRevealGuide.Place(
                            VisibleWorld(), source, pos,
                            48f / Mathf.Max(0.01f, zoom));
                        r.localScale = Vector3.one
                            * (inv * (p.Edge ? 1f + 0.04f * pulse01 : 1f));
                        r.anchoredPosition = p.Position;
                        r.localRotation = Quaternion.Euler(0, 0, p.Angle);
                    }
                    else
                    {
                        r.anchoredPosition = pos;
                        r.localRotation = Quaternion.identity;
                    }
                }
                // Nodes with an arrow also get a glow whose alpha follows the same pulse, only
                // while their view is active.
                if (craftViews.TryGetValue(nid, out CraftNodeView v) && v.Glow != null && v.Go.activeSelf)
                    v.Glow.color = new Color(StartGlow.r, StartGlow.g, StartGlow.b,
                        FlashRest + PlaqueMinScale * pulse01);
            }
        }

        /// <summary>
        /// For each link touching n whose other end is held and sketched or a start node, any
        /// running stroke with the same key is replaced by a new one.
        /// </summary>
        private void CraftStrokes(CraftTree.CNode n, bool take)
        {
            if (craftSketch == null || !Sketched(n)) return;
            foreach (KeyValuePair<string, string> l in CraftTree.Links)
            {
                string other = l.Key == n.Id ? l.Value : l.Value == n.Id ? l.Key : null;
                if (other == null || !CraftHeld(other)) continue;
                CraftTree.CNode nb = CraftTree.Nodes[other];
                if (!Sketched(nb) && !IsStart(nb)) continue;
                string key = l.Key + "|" + l.Value;
                craftStrokes.RemoveAll(s => s.Key == key);
                craftStrokes.Add(new CraftStroke
                {
                    Key = key, K = CraftTree.Nodes[l.Key].Pos, V = CraftTree.Nodes[l.Value].Pos,
                    Pts = CachedCraftPath(l.Key, l.Value), From = nb.Pos,
                    Start = Time.unscaledTime,
                    From01 = take ? 0f : 1f, To01 = take ? 1f : 0f
                });
            }
        }

        //  Анимация штрихов: тропа проявляется или гаснет за полсекунды,
        // по завершении состояние крафта пересчитывается.
        private void TickCraftStrokes()
        {
            CraftSketch sk = craftFog?.SketchStrokes;
            if (sk == null) return;
            // With no strokes left the sketch is cleared once and marked dirty; the next frame
            // returns early with no work.
            if (craftStrokes.Count == 0)
            {
                if (sk.Strokes.Count > 0) { sk.Strokes.Clear(); sk.SetVerticesDirty(); }
                return;
            }
            sk.Strokes.Clear();
            bool done = false;
            // Iterating backwards lets finished strokes be removed in place.
            for (int i = craftStrokes.Count - 1; i >= 0; i--)
            {
                CraftStroke s = craftStrokes[i];
                float p = Mathf.Clamp01((Time.unscaledTime - s.Start) / 0.5f);
                if (p >= 1f) { craftStrokes.RemoveAt(i); done = true; continue; }
                // Ease-out quadratic: at p = 0.5, ease = 0.75.
                float ease = 1f - (1f - p) * (1f - p);
                sk.Strokes.Add(new CraftSketch.Stroke
                {
                    K = s.K, V = s.V, From = s.From, Pts = s.Pts,
                    Solid = Mathf.Lerp(s.From01, s.To01, ease)
                });
            }
            sk.SetVerticesDirty();
            // A finished stroke triggers a full redraw so the static sketch link, no longer
            // excluded by walkedPaths, takes its place.
            if (done) RefreshCraftState();
        }

        internal void CraftDevChanged()
        {
            // В обычном клиенте разработческие переключатели обязаны быть выключены:
            // иначе сохранённый конфиг мог бы оставить их включёнными.
            if (!CraftFog.Dev)
            {
                CraftFog.Debug = false;
                CraftFog.WaveOn = false;
                CraftFog.SetStyle(3);
                if (CraftFog.GladeScale != 0f || CraftFog.LinkScale != 0f)
                {
                    CraftFog.GladeScale = 0f;
                    CraftFog.LinkScale = 0f;
                    craftFog?.ScalesChanged();
                }
                if (CraftPathMode != 0) SetCraftPathMode(0);
            }
            if (craftPoints != null) craftPoints.gameObject.SetActive(craftMode);
            // Hiding the debug panel resets infinite points and all-deeds and clears the readiness
            // cache so points and arrows reflect real progress.
            if (!CraftDebugShown)
            {
                CraftProgress.DebugInfinite = false;
                DebugAllDeeds = false;
                chunkEarned.Clear();
                UpdateCraftPoints();
            }
            UpdateCraftDebug();
            CraftStyleChanged();
        }

        private void SetCraftPathMode(int mode)
        {
            CraftPathMode = mode;
            // The label shows the mode name; sliders are visible only in mode 0 with debug shown.
            if (craftModeLabel != null) craftModeLabel.text
                = L.Id("ui.crafttree.paths", "Paths") + ": " + (mode == 0
                    ? L.Id("ui.crafttree.paths-clear", "clear fog")
                    : L.Id("ui.crafttree.paths-mark", "mark map"));
            if (craftSliders != null)
                foreach (GameObject s in craftSliders)
                    if (s != null) s.SetActive(mode == 0 && CraftDebugShown);
            if (craftFog == null) return;
            // Mode 1 closes every corridor and forgets them; mode 0 opens corridors for taken
            // sketched nodes that lack one.
            if (mode == 1)
            {
                foreach (List<CraftFog.Shape> list in craftCorridors.Values)
                    foreach (CraftFog.Shape s in list) craftFog.CloseCorridor(s);
                craftCorridors.Clear();
            }
            else
                foreach (string id in craftTaken)
                {
                    CraftTree.CNode n = CraftTree.Nodes[id];
                    if (!craftCorridors.ContainsKey(id) && Sketched(n)) craftCorridors[id] = OpenAround(n);
                }
            CraftFog.DevLog("[CraftTree] тропы: " + (mode == 0 ? "расчищают туман" : "отметки на карте"));
            // A redraw follows in every case, so links and marks match the new mode.
            RefreshCraftState();
        }

        private List<CraftFog.Shape> OpenAround(CraftTree.CNode n)
        {
            List<CraftFog.Shape> list = new List<CraftFog.Shape>();
            // The first shape is a zero-length corridor at the node, so the node's own area clears
            // even with no qualifying neighbours.
            list.Add(craftFog.AddCorridor(n.Pos, n.Pos, CorridorRadius, false));
            if (!craftAdj.TryGetValue(n.Id, out List<string> adj)) return list;
            foreach (string nb in adj)
            {
                CraftTree.CNode other = CraftTree.Nodes[nb];
                int oc = ChunkOf(other);
                // A neighbour gets a corridor if it is sketched and taken or pending and has no
                // corridor toward n yet, or is a held start node, or lies in an opened chunk.
                bool open = Sketched(other) && (craftTaken.Contains(other.Id) || pendingAdd.Contains(other.Id))
                    && !HasCorridor(other.Id, n.Id)
                    || IsStart(other) && CraftHeld(other.Id)
                    || oc >= 0 && craftFog.IsOpen(oc);
                if (!open) continue;
                foreach (CraftFog.Shape s in craftFog.AddCorridorPath(CachedCraftPath(other.Id, n.Id), CorridorRadius))
                {
                    list.Add(s);
                    // Each path shape is mapped to its other|n link key, so the shape can be
                    // traced back to its link.
                    craftShapeLink[s.Id] = other.Id + "|" + n.Id;
                }
            }
            return list;
        }
    }
}
