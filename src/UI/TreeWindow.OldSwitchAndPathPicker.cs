/*
 * Runs several parts of the passive tree window: eased camera flights across the tree, decorative
 * "choir" prints and hands around jewel zones, rebinding a held mastery node to another option,
 * and the class (path) picker shown until a class is chosen. FlyTo only records a target, and
 * TickFly eases content toward it each frame; TickFly also calls TickBadges, which fades the
 * picker's medal layers. Rebinds are marked in switchOpt by MarkSwitch or MarkSwitchNext, priced
 * by SwitchOptCost, and applied by CommitSwitches. RefreshPathPicker builds or destroys the
 * picker. Badge hover and click go through PaintPathPicker and PreviewPath, and the picker button
 * calls ChoosePreviewed.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PassiveTree.UI
{
    /// <summary>The passive tree window.</summary>
    public partial class TreeWindow : MonoBehaviour, IWikiHost
    {
        /// <summary>
        /// Only records where the flight should end, with the zoom clamped to the allowed range.
        /// TickFly does the movement, and clearing zooming means the flight is the only thing
        /// writing zoom while it runs.
        /// </summary>
        void FlyTo(Vector2 treePos, float targetZoom)
        {
            flyTo = treePos;
            flyZoom = Mathf.Clamp(targetZoom, MinZoom, MaxZoom);
            flying = true;
            zooming = false;
        }

        /// <summary>Show a tree-space point in the middle of the tree at the given zoom.</summary>
        internal void ShowAt(Vector2 treePos, float targetZoom) => FlyTo(treePos, targetZoom);

        void TickFly()
        {
            TickBadges();
            if (!flying || content == null) return;
            // Exponential smoothing that does not depend on frame rate, with the step capped at
            // 0.1 s. At 60 fps, k = 1 - e^-0.1 ≈ 0.095. A 0.5 s hitch is capped to k = 1 - e^-0.6
            // ≈ 0.45, so the view does not jump all the way in one frame.
            float k = 1f - Mathf.Exp(-6f * Mathf.Min(0.1f, Time.unscaledDeltaTime));
            zoom = Mathf.Lerp(zoom, flyZoom, k);
            // Placing content at minus the scaled tree point puts that point at the centre. While
            // the picker exists, the target moves up by half of (picker height + 96), so the point
            // is centred in the space above the picker. A 296-high picker gives a shift of 196.
            Vector2 p = -flyTo * zoom + new Vector2(0f, pathPicker != null ? (pathPicker.sizeDelta.y + 96f) * 0.5f : 0f);
            content.localScale = Vector3.one * zoom;
            content.anchoredPosition = Vector2.Lerp(content.anchoredPosition, p, k);
            // The flight ends when zoom is within 0.3% of the target and the position is within 2
            // units (squared distance under 4). It then snaps exactly to the target so no residual
            // drift is left.
            if (Mathf.Abs(zoom - flyZoom) < flyZoom * 0.003f && (content.anchoredPosition - p).sqrMagnitude < 4f)
            { zoom = flyZoom; content.localScale = Vector3.one * zoom; content.anchoredPosition = p; flying = false; }
            // Keeps zoomTarget equal to the animated zoom. ClampPan keeps the view in bounds, and
            // cullDirty makes culling run again for the new view.
            zoomTarget = zoom;
            ClampPan();
            cullDirty = true;
        }

        /// <summary>
        /// Places 14 transparent print images in a ring just inside the zone radius. The same seed
        /// always gives the same layout. TickChoir supplies all of their visible alpha.
        /// </summary>
        void MakePrints(JewelZoneView z, int seed)
        {
            var cell = ChoirCell(0);
            if (cell == null) return;
            var rng = new System.Random(seed ^ 739982445);
            for (int i = 0; i < 14; i++)
            {
                // Spaces the 14 slots evenly around a full turn, each moved by up to a quarter
                // slot. For i = 0 with a random draw of 0.5, the angle is 0.5/14 × 6.2832 ≈ 0.224
                // rad.
                float ang = (i + 0.5f + ((float)rng.NextDouble() - 0.5f) * 0.5f) / 14f * 6.2832f;
                // Distance ranges from 0.90R to 0.97R. Size ranges from 0.187R to 0.253R.
                float dist = z.R * (0.9f + 0.07f * (float)rng.NextDouble());
                float size = z.R * 0.22f * (0.85f + 0.3f * (float)rng.NextDouble());
                var img = UiKit.Image(z.Root.transform, "Print" + i, cell, new Color(0.86f, 0.95f, 0.84f, 0f));
                img.raycastTarget = false;
                UiKit.Rect(img.gameObject, new Vector2(0.5f, 0.5f), z.C + new Vector2(Mathf.Cos(ang), Mathf.Sin(ang)) * dist, new Vector2(size, size));
                // Rotating by the angle minus 90° turns the image's up axis to point outward along
                // its radius.
                img.rectTransform.localRotation = Quaternion.Euler(0f, 0f, ang * Mathf.Rad2Deg - 90f);
                // Each print gets a pulse period of 5–9 s, a random phase and a peak alpha of
                // 0.6–0.8.
                z.Prints.Add(new Print
                {
                    Img = img,
                    Period = 5f + 4f * (float)rng.NextDouble(),
                    Phase = (float)rng.NextDouble(),
                    Peak = 0.6f + 0.2f * (float)rng.NextDouble()
                });
            }
        }

        /// <summary>
        /// Makes choirHands match want, which maps a node id to whether the node is held. Ids that
        /// are no longer wanted lose their image and entry. Wanted ids with no hand get one if the
        /// node exists in Tree.Nodes. A hand that already exists is left unchanged, even if its
        /// held flag differs now.
        /// </summary>
        void SyncChoirHands(Dictionary<string, bool> want)
        {
            // The removals are collected first because removing dictionary entries while
            // enumerating it throws.
            var gone = new List<string>();
            foreach (var kv in choirHands)
                if (!want.ContainsKey(kv.Key)) gone.Add(kv.Key);
            foreach (var id in gone)
            {
                if (choirHands[id].Img != null) Destroy(choirHands[id].Img.gameObject);
                choirHands.Remove(id);
            }
            foreach (var kv in want)
            {
                if (choirHands.ContainsKey(kv.Key) || !Tree.Nodes.TryGetValue(kv.Key, out var node)) continue;
                bool held = kv.Value;
                int hash = kv.Key.GetStableHashCode();
                // Held nodes use cell 2 or 3, chosen by the lowest hash bit; other nodes use cell
                // 1. The stable hash gives each node the same look on every run.
                var cell = ChoirCell(held ? 2 + (hash & 1) : 1);
                if (cell == null) continue;
                var img = UiKit.Image(jewelMarkLayer, "Hand_" + kv.Key, cell, new Color(0.88f, 0.96f, 0.86f, 0f));
                img.raycastTarget = false;
                float size = TreeStyle.Size(node.Size) * (held ? 1.75f : 2.3f);
                // A held hand is 1.75× the node size and sits below the node centre (down 0.22
                // size), pushed left or right by 0.12 size according to hash bit 1. An unheld hand
                // is 2.3× and centred on the node.
                Vector2 pos = held ? node.Pos + new Vector2((hash & 2) != 0 ? 0.12f : -0.12f, -0.22f) * size : node.Pos;
                UiKit.Rect(img.gameObject, new Vector2(0.5f, 0.5f), pos, new Vector2(size, size));
                // Hash bits 4–5 delay the appearance by 0, 0.15, 0.3 or 0.45 s, and the low byte
                // gives a phase from 0 to 6.375. Peak is 0.8 when held and 0.7 otherwise;
                // TickChoir relies on that gap to tell them apart.
                choirHands[kv.Key] = new Hand
                {
                    Img = img,
                    Born = Time.unscaledTime + 0.15f * ((hash >> 4) & 3),
                    Phase = (hash & 255) / 40f,
                    Peak = held ? 0.8f : 0.7f
                };
            }
        }

        /// <summary>
        /// Sets print and hand alpha for time t. The small flag hides hands whose nodes are not
        /// held.
        /// </summary>
        void TickChoir(float t, bool small)
        {
            bool calm = Calm;
            foreach (var z in jewelZones)
            {
                if (z.Prints.Count == 0) continue;
                float body = PortalZone.Body(z.Fade);
                // Tight means the zone's on-screen radius is under 170 units. Odd-index prints are
                // then hidden, which halves the ring so it does not crowd.
                bool tight = z.R * zoom < 170f;
                for (int i = 0; i < z.Prints.Count; i++)
                {
                    var p = z.Prints[i];
                    if (p.Img == null) continue;
                    // Calm gives a steady s of 0.5, so alpha is Peak × 0.25 × body. Otherwise only
                    // the positive half of the sine counts, and each print is dark for half of its
                    // period.
                    float s = calm ? 0.5f : Mathf.Max(0f, Mathf.Sin(6.2832f * (t / p.Period + p.Phase)));
                    p.Img.color = new Color(0.86f, 0.95f, 0.84f, tight && (i & 1) == 1 ? 0f : p.Peak * s * s * body);
                }
            }
            foreach (var kv in choirHands)
            {
                var h = kv.Value;
                if (h.Img == null) continue;
                // Recovers the held flag from the 0.8 / 0.7 peak set in SyncChoirHands.
                bool held = h.Peak > 0.75f;
                // Grows from 0 to 1 over 0.7 s after Born. Before Born the negative value clamps
                // to 0, so staggered hands stay hidden.
                float grow = Mathf.Clamp01((t - h.Born) / 0.7f);
                // The pulse moves between 0.7 and 1.0, or stays at 1 when calm. JewelWave then
                // scales alpha by the hand's position.
                float pulse = calm ? 1f : 0.85f + 0.15f * Mathf.Sin(t * 0.9f + h.Phase);
                float a = h.Peak * grow * pulse * JewelWave(h.Img.rectTransform.anchoredPosition);
                h.Img.color = new Color(0.88f, 0.96f, 0.86f, small && !held ? 0f : a);
            }
        }

        /// <summary>
        /// Creates a centred 20000 × 20000 child of the zone root, adds graphic T to it, and copies
        /// the zone's geometry and current zoom. Fade starts at 0. The skin string sets the Choir
        /// or Red flag, and any other skin sets neither.
        /// </summary>
        T ZoneGraphic<T>(JewelZoneView z, string name, int seed) where T : JewelZoneGraphic
        {
            var go = UiKit.Go(name, z.Root.transform);
            var rt = go.GetComponent<RectTransform>();
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.anchoredPosition = Vector2.zero;
            rt.sizeDelta = new Vector2(20000f, 20000f);
            var g = go.AddComponent<T>();
            g.C = z.C;
            g.R = z.R;
            g.Inner = z.Inner;
            g.Seed = seed;
            g.Zoom = zoom;
            g.Fade = 0f;
            g.Choir = z.Skin == "choir";
            g.Red = z.Skin == "red";
            return g;
        }

        /// <summary>
        /// Creates a 10 × 10 dot that starts invisible. The seed fixes its period (7–13 s), phase
        /// and alpha (0.3–0.75).
        /// </summary>
        Wisp NewWisp(Transform parent, string name, int seed)
        {
            var rng = new System.Random(seed);
            var img = UiKit.Image(parent, name, DotSprite(), new Color(1f, 1f, 1f, 0f));
            img.raycastTarget = false;
            UiKit.Rect(img.gameObject, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(10f, 10f));
            return new Wisp
            {
                Img = img,
                Period = 7f + 6f * (float)rng.NextDouble(),
                Phase = (float)rng.NextDouble(),
                Alpha = 0.3f + 0.45f * (float)rng.NextDouble(),
                Px = 9f
            };
        }

        /// <summary>
        /// Each mode's model is created the first time it is needed and then reused. craftMode
        /// decides which one callers get.
        /// </summary>
        internal ITreeModel Model => craftMode ? (craftModel ??= new CraftTreeModel(this)) : (ITreeModel)(mainModel ??= new MainTreeModel(this));

        /// <summary>
        /// A node can be rebound only if it is a held mastery, a character is bound, a two-step
        /// node already has its option bought, and the node is not marked for refund.
        /// </summary>
        bool CanSwitchHeld(Node n) => n != null && bound != null && n.IsMastery && Model.IsHeld(n.Id)
            && (!TwoStepNode(n) || OptBought(n.Id)) && !refundSel.Contains(n.Id) && !refundOpt.Contains(n.Id);

        /// <summary>Which branch a node is going to be rebound to, or -1.</summary>
        public int SwitchChoiceOf(string id) => switchOpt.TryGetValue(id, out int a) ? a : -1;
        /// <summary>Whether the node is marked for a rebind.</summary>
        public bool SwitchMarked(string id) => switchOpt.ContainsKey(id);

        /// <summary>
        /// Ignores closed or out-of-range options. Choosing the current binding again cancels a
        /// pending mark, and the unpick sound plays only if a mark existed. An option already taken
        /// elsewhere is not marked.
        /// </summary>
        void MarkSwitch(Node n, int idx)
        {
            if (!CanSwitchHeld(n) || idx < 0 || idx >= n.Options.Count || n.Options[idx].Closed) return;
            if (idx == Model.ChoiceOf(n.Id)) { if (switchOpt.Remove(n.Id)) Sfx.Unpick(); return; }
            if (Model.OptionTaken(n, idx, n.Id)) return;                  // that path already has someone else on it
            switchOpt[n.Id] = idx;
            Sfx.Pick();
        }

        /// <summary>
        /// Moves the mark to the next usable option after the pending one, or after the current
        /// choice if nothing is pending. With 4 options and cur = 1, it tries 2, 3, 0. The current
        /// choice is not skipped as taken, so reaching it clears the mark through MarkSwitch.
        /// </summary>
        void MarkSwitchNext(Node n)
        {
            if (!CanSwitchHeld(n)) return;
            int cnt = n.Options.Count;
            int cur = SwitchChoiceOf(n.Id) >= 0 ? SwitchChoiceOf(n.Id) : Model.ChoiceOf(n.Id);
            for (int step = 1; step < cnt; step++)
            {
                int i = ((cur < 0 ? 0 : cur) + step) % cnt;
                if (n.Options[i].Closed || (i != Model.ChoiceOf(n.Id) && Model.OptionTaken(n, i, n.Id))) continue;
                MarkSwitch(n, i);
                return;
            }
        }

        int SwitchCostOf(Node n) => n == null ? 0 : Model.SwitchCost(n);

        /// <summary>What the marked rebinds cost in this character's currency.</summary>
        internal int SwitchOptCost()
        {
            // Adds up the cost of marked nodes that still resolve. Nodes marked for refund are
            // left out, so they are not charged twice.
            int s = 0;
            foreach (var kv in switchOpt)
            {
                if (refundSel.Contains(kv.Key) || refundOpt.Contains(kv.Key)) continue; // removed by Refund anyway
                var n = NodeById(kv.Key);
                if (n != null) s += SwitchCostOf(n);
            }
            return s;
        }

        /// <summary>Amount of the single confirmation: marked refunds, then rebuild cost for the rest.</summary>
        int PendingPrice() => Model.RefundCost(refundSel) + SwitchOptCost();

        /// <summary>
        /// Works on a copy because it removes entries while looping. Marks that no longer apply
        /// (refunded, not held, or already at that choice) are dropped. It stops with false at the
        /// first refused choice: switches applied before it stay applied, and the refused mark and
        /// any later marks remain in switchOpt.
        /// </summary>
        bool CommitSwitches()
        {
            var m = Model;
            foreach (var kv in new List<KeyValuePair<string, int>>(switchOpt))
            {
                if (refundSel.Contains(kv.Key) || refundOpt.Contains(kv.Key) || !m.IsHeld(kv.Key) || m.ChoiceOf(kv.Key) == kv.Value)
                {
                    switchOpt.Remove(kv.Key);
                    continue;
                }
                if (!m.Choose(kv.Key, kv.Value))
                {
                    Plugin.Log?.LogWarning($"[Tree] option switch {kv.Key} -> {kv.Value} refused");
                    return false;
                }
                switchOpt.Remove(kv.Key);
                Plugin.Log?.LogInfo($"[Tree] option switched: {kv.Key} -> {kv.Value}");
            }
            return true;
        }

        /// <summary>
        /// A positive cost reads as the number followed by the pay label; zero or a negative cost
        /// reads as the localized "free".
        /// </summary>
        static string PriceShort(int cost) => cost > 0 ? cost + " " + Progress.PayLabel() : L.Id("ui.tree.option-change-free", "free");

        // ---------------------------------------------------------------- self-test

        internal bool TestClickOption(int idx)
        {
            // Clicks an option row only when the row exists and is visible, returning false
            // otherwise.
            if (idx < 0 || idx >= tipRows.Count || !tipRows[idx].Item1.gameObject.activeInHierarchy) return false;
            tipRows[idx].Item4.onClick.Invoke();
            return true;
        }

        internal bool TestApply()
        {
            // Presses apply only while the button exists and is visible.
            if (confirmApply == null || !confirmApply.gameObject.activeInHierarchy) return false;
            confirmApply.onClick.Invoke();
            return true;
        }

        /// <summary>
        /// Empty while the confirm bar is hidden.
        /// </summary>
        internal string TestConfirmLine => confirmBar != null && confirmBar.activeSelf
            ? confirmText.text + " | " + confirmCost.text : "";

        internal bool TestTooltipPinned => tipPinned && tooltip != null && tooltip.gameObject.activeInHierarchy;

        void RefreshPathPicker()
        {
            if (bound != null) TreePaths.AdoptLegacy(bound);        // a save from before the classes grows into one
            // The picker appears only while the window is open, not in craft mode, with a bound
            // character that has no class yet.
            bool show = IsOpen && !craftMode && bound != null && TreePaths.Chosen == null;
            if (!show)
            {
                // Destroying the picker also clears the badge lists, which makes TickBadges return
                // early.
                if (pathPicker != null)
                {
                    Destroy(pathPicker.gameObject);
                    pathPicker = null;
                    pathBadges.Clear();
                    badgeLayers.Clear();
                }
                return;
            }
            // Built once, then repainted on each refresh.
            if (pathPicker == null) BuildPathPicker();
            PaintPathPicker();
        }

        void BuildPathPicker()
        {
            int count = TreePaths.All.Count;
            // For example, 4 badges take 4 × PathBadge + 3 × 26 gaps. The window adds
            // CorridorRadius to that width.
            float width = count * PathBadge + (count - 1) * 26f;
            const float h = 296f;
            pathPicker = RefinedUI.Window(rootRect, "PT_PathPicker", width + CorridorRadius, h, out var title,
                L.Id("ui.oath.title", "Swear an oath: choose your path"));
            // Anchored at the bottom centre, 96 units up. TickFly adds the same 96 when it centres
            // points above the picker.
            UiKit.Rect(pathPicker.gameObject, new Vector2(0.5f, 0f), new Vector2(0f, 96f), new Vector2(width + CorridorRadius, h), new Vector2(0.5f, 0f));
            pathBadges.Clear();
            var std = TreePaths.Clockwise();
            const float medalY = -126f;
            for (int i = 0; i < count; i++)
            {
                var d = std[i];
                var box = UiKit.Go("Path_" + d.Key, pathPicker);
                // The first badge's centre is at -width/2 + PathBadge/2, and each next one is
                // PathBadge + 26 further right, so the row is centred.
                var rt = UiKit.Rect(box, new Vector2(0.5f, 1f), new Vector2(-width * 0.5f + PathBadge * 0.5f + i * (PathBadge + 26f), medalY), new Vector2(PathBadge, PathBadge));
                // three layers of the class medal: idle, hovered, chosen
                var mark = UiKit.Image(box.transform, "Medal", d.Medal("normal"), Color.white);
                mark.preserveAspect = true;
                UiKit.Stretch(mark.gameObject);
                // The medal is the only layer that takes raycasts, so hover and click events come
                // from it and the faded overlays do not block it.
                mark.raycastTarget = true;
                var rim = UiKit.Image(box.transform, "Rim", d.Medal("hovered"), new Color(1f, 1f, 1f, 0f));
                rim.preserveAspect = true;
                UiKit.Stretch(rim.gameObject);
                rim.raycastTarget = false;
                var halo = UiKit.Image(box.transform, "Selected", d.Medal("selected"), new Color(1f, 1f, 1f, 0f));
                halo.preserveAspect = true;
                UiKit.Stretch(halo.gameObject);
                halo.raycastTarget = false;
                // The hover and selected layers are kept for TickBadges to fade.
                badgeLayers[d.Key] = (rim, halo);
                var icon = mark;
                var lbl = UiKit.Text(box.transform, "Name", d.Shown, 16f, RefinedUI.Ink, TextAlignmentOptions.Center, true);
                UiKit.Rect(lbl.gameObject, new Vector2(0.5f, 0f), new Vector2(0f, -15f), new Vector2(130f, 24f));
                var hover = icon.gameObject.AddComponent<HoverShow>();
                var def = d;
                hover.Enter = () => { hovered = def; PaintPathPicker(); };
                // Exit clears hovered only if it still points at this badge, so a later Enter on
                // another badge is not undone.
                hover.Exit = () => { if (ReferenceEquals(hovered, def)) hovered = null; PaintPathPicker(); };
                hover.Click = () => PreviewPath(def);
                pathBadges.Add((d, rt, mark, lbl));
            }
            // hint and the button that commits this preview
            pathHint = UiKit.Text(pathPicker, "Hint", "", 14f, RefinedUI.Muted, TextAlignmentOptions.Center, false);
            UiKit.Rect(pathHint.gameObject, new Vector2(0.5f, 0f), new Vector2(0f, 70f), new Vector2(width + CorridorRadius - 60f, 22f));
            pathButton = UiKit.Button(pathPicker, L.Id("ui.path.choose-none", "Choose a path"), new Vector2(0.5f, 0f),
                new Vector2(0f, 38f), new Vector2(360f, 44f), () => ChoosePreviewed(), 18f);
            pathButtonLabel = pathButton.GetComponentInChildren<TMPro.TextMeshProUGUI>();
            if (pathButtonLabel != null) pathButtonLabel.richText = true;
            pathPicker.transform.SetAsLastSibling(); // nodes must not cover the picker
        }

        void TickBadges()
        {
            if (pathPicker == null || badgeLayers.Count == 0) return;
            // A full 0-to-1 fade takes 0.18 s whatever the frame rate.
            float k = Time.unscaledDeltaTime / 0.18f;
            var cur = TreePaths.Preview;
            foreach (var row in pathBadges)
            {
                if (!badgeLayers.TryGetValue(row.d.Key, out var layers)) continue;
                bool isCur = ReferenceEquals(row.d, cur);
                bool isHov = ReferenceEquals(row.d, hovered) && !isCur;
                Fade(layers.ring, isHov ? 1f : 0f, k);   // ring only while pointed at and not the current one
                Fade(layers.halo, isCur ? 1f : 0f, k);   // halo only while current
            }
        }
        static void Fade(Image img, float to, float step)
        {
            if (img == null) return;
            var c = img.color;
            float a = Mathf.MoveTowards(c.a, to, step);
            // Skips the color write when alpha is already settled, so idle frames do not touch the
            // image.
            if (Mathf.Approximately(a, c.a)) return;
            c.a = a;
            img.color = c;
        }

        void PaintPathPicker()
        {
            var cur = TreePaths.Preview;
            foreach (var row in pathBadges)
            {
                bool current = ReferenceEquals(row.d, cur);
                // rings and halos are kept alive and faded by TickBadges; only stateless cues (text weight) set here
                row.label.fontStyle = current ? FontStyles.Bold : FontStyles.Normal;
            }
            // The hint describes the hovered path first, then the previewed one. The button works
            // only once a path is previewed, and its label colors the path name with rich text,
            // which is enabled at build time.
            var about = hovered ?? cur;
            if (pathHint != null) pathHint.text = about == null
                ? L.Id("ui.path.pick", "Pick a path to see where it begins in the tree")
                : string.Format(L.Id("ui.path.about", "{0}: begins in the {1} sector"), about.Shown, about.AttrShown);
            if (pathButton != null) pathButton.interactable = cur != null;
            if (pathButtonLabel != null)
                pathButtonLabel.text = cur == null
                    ? L.Id("ui.path.choose-none", "Choose a path")
                    : string.Format(L.Id("ui.oath.choose", "Swear the oath of {0}"), "<color=#" + cur.Hex + ">" + cur.Of + "</color>");
        }

        void PreviewPath(TreePaths.Def d)
        {
            // Setting the preview repaints the picker and refreshes class art, every gate view and
            // the arrows, so the tree shows the class before anything is sworn.
            TreePaths.Preview = d;
            PaintPathPicker();
            // Clicking a class previews it on the tree before anything is sworn.
            RefreshClassArt();
            foreach (var gid in Tree.Gates)
                if (views.TryGetValue(gid, out var gv) && gv != null) gv.Refresh(bound);
            RefreshArrows(true);

            var gate = TreePaths.GateOf(d);
            if (gate != null && Tree.Nodes.TryGetValue(gate, out var gn))
            {
                // point onto this class's gate, from the free centre outward
                Vector2 away = gn.Pos.sqrMagnitude > 1f ? gn.Pos.normalized : Vector2.up;
                // Flies to a point 70 units past the gate, away from the centre, at zoom 1.05. A
                // gate within 1 unit of the origin uses up as its direction.
                FlyTo(gn.Pos + away * 70f, 1.05f);
            }
        }

        /// <summary>Self-test hook: switches crafting mode.</summary>
        public void TestCraft(bool on) => SetCraftMode(on);
        public bool PathPickerShown => pathPicker != null && pathPicker.gameObject.activeInHierarchy;
        public void TestPreviewPath(string key)
        {
            // Unknown keys are ignored.
            var d = TreePaths.Find(key);
            if (d != null) PreviewPath(d);
        }
        public void TestChoosePath() => ChoosePreviewed();

        void ChoosePreviewed()
        {
            // Does nothing without a preview. After TreePaths.Choose, RefreshPathPicker finds a
            // chosen class and destroys the picker, and then the arrows, art and tree are
            // refreshed.
            var d = TreePaths.Preview;
            if (d == null) return;
            TreePaths.Choose(d);
            Player.m_localPlayer?.Message(MessageHud.MessageType.Center, string.Format(L.Id("ui.oath.sworn", "You swore the oath of {0}"), d.Of));
            RefreshPathPicker();
            RefreshArrows(true);
            RefreshClassArt();
            Refresh();
        }

        /// <summary>For a character that has not chosen a class yet: open on the picker, nothing else.</summary>
        public void OpenForOath()
        {
            // Does nothing once a class is chosen. Swearing is set before Open and reset if the
            // window did not open, so the flag is never left set without an open window. Craft
            // mode is then turned off so the picker can show.
            if (TreePaths.Chosen != null) return;
            TreePaths.Swearing = true;
            if (!IsOpen) Open();
            if (!IsOpen) { TreePaths.Swearing = false; return; }
            SetCraftMode(false);
            RefreshPathPicker();
        }
    }
}
