/*
 * Keeps the tree's jewel-socket decorations in step with the bound tree, and handles pending
 * option switches on held masteries. RebuildJewelZones matches zone views against the current zone
 * list, reusing views where it can and spending shared wisp and runner budgets. It then marks
 * member nodes with frames, wisps or choir hands and refreshes the link glow; TickChoir animates
 * the prints and hands each frame. The switch methods record wanted choices in switchOpt, price
 * them alongside refundSel, and CommitSwitches applies them through the active Model. Test helpers
 * drive tooltip rows and the apply button, and the path-class methods pick which subclass trees a
 * path lists.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace PassiveTree.UI
{
    public partial class TreeWindow : MonoBehaviour, IWikiHost, IClassTreeHost
    {
        private void RebuildJewelZones()
        {
            // In craft mode the list is empty, so no view gets flagged as wanted; runic-zone
            // jewels are dropped before matching.
            var zones = craftMode ? new List<Jewels.Zone>() : Jewels.Zones(bound, true);
            zones.RemoveAll(z => z.Jewel.RunicZone);

            // Clearing Want first means a view is flagged again only if a current zone matches it.
            // Views left unwanted stay in jewelZones and still count in the member pass below.
            foreach (var zw in jewelZones) zw.Want = false;
            // One wisp budget is shared by all zones. With a limit of 40 and 16 per zone, a third
            // new zone would get min(16, 8) = 8. Reused views also subtract their Dots count, and
            // ring views have no Dots, so they cost nothing.
            int wispBudget = WispLimit;
            foreach (var zw in zones)
            {
                // A match needs the same socket and roughly the same radius and inner radius, so a
                // resized zone gets a new view instead of reusing the old one.
                var z = jewelZones.Find(x => x.Socket == zw.Socket && Mathf.Approximately(x.R, zw.Radius)
                                          && Mathf.Approximately(x.Inner, zw.Inner));
                if (z == null)
                {
                    z = MakeJewelZone(zw, Mathf.Max(0, Mathf.Min(WispsPerZone, wispBudget)));
                    jewelZones.Add(z);
                }
                z.Want = true;
                wispBudget -= z.Dots != null ? z.Dots.Count : 0;
            }

            // Runners are destroyed and rebuilt on every view on each call, so the runner budget
            // is recounted from scratch.
            int runnerBudget = RunnerLimit;
            foreach (var z in jewelZones)
            {
                foreach (var r in z.Runners) { if (r.Img != null) Destroy(r.Img.gameObject); }
                z.Runners.Clear();
                if (!z.Want || runnerBudget <= 0) continue;
                var zw = zones.Find(x => x.Socket == z.Socket);
                var runs = RunsIn(zw);
                // Runs are sorted longest first, so a limited budget goes to the longest runs.
                runs.Sort((a, b) => b.Item2.CompareTo(a.Item2));
                // About a third of the runs, at least one, capped by what is left of the budget:
                // 10 runs give 3, and 2 runs give 1 because 2 / 3 is 0.
                int count = Mathf.Min(runnerBudget, Mathf.Max(1, runs.Count / 3));
                int hash  = z.Socket.GetStableHashCode();
                for (int i = 0; i < count && i < runs.Count; i++)
                {
                    // Seeding from the socket hash and the index makes each runner's start, speed,
                    // alpha and size repeat across rebuilds.
                    var prng = new System.Random(hash * 17 + i);
                    var im = UiKit.Image(jewelLinkLayer, "Runner" + i, DotSprite(),
                        new Color(0.87f, 1f, 1f, 0f), Image.Type.Simple);
                    im.raycastTarget = false;
                    UiKit.Rect(im.gameObject, new Vector2(0.5f, 0.5f), runs[i].Item1[0], new Vector2(10, 10));
                    z.Runners.Add(new Runner
                    {
                        Img = im, Pts = runs[i].Item1, Len = runs[i].Item2,
                        At = (float)prng.NextDouble(),
                        Speed = 18f + 7f * (float)prng.NextDouble(),
                        Alpha = 0.45f + 0.3f * (float)prng.NextDouble(),
                        Px = 5f + 2f * (float)prng.NextDouble(),
                    });
                }
                runnerBudget -= z.Runners.Count;
            }

            // keep collects node ids that need a frame or a wisp. wantHand maps ids for choir
            // hands to whether the node is notable.
            var keep = new HashSet<string>();
            var wantHand = new Dictionary<string, bool>();
            foreach (var z in jewelZones)
            {
                var zone = new TreeAreas.Area
                {
                    Kind = TreeAreas.Kind.Jewel, Source = z.Socket, Center = z.C,
                    Radius = z.R, Inner = z.Inner,
                };
                foreach (var m in TreeAreas.Members(zone))
                {
                    if (z.Skin == "choir" && z.Want
                        && (m.Size == NodeSize.Small || m.Size == NodeSize.Notable))
                    {
                        wantHand[m.Id] = m.Size == NodeSize.Notable;
                        continue;
                    }
                    keep.Add(m.Id);
                }
            }
            // A node that gets a choir hand loses its frame or wisp, even if another zone also
            // holds it.
            foreach (var id in wantHand.Keys) keep.Remove(id);
            SyncChoirHands(wantHand);
            var stale = new List<string>();
            foreach (var id in jewelMarks.Keys)     if (!keep.Contains(id)) stale.Add(id);
            foreach (var id in jewelMarkWisps.Keys) if (!keep.Contains(id)) stale.Add(id);
            foreach (var id in stale)
            {
                if (jewelMarks.TryGetValue(id, out var im)) { if (im != null) Destroy(im.gameObject); jewelMarks.Remove(id); }
                if (jewelMarkWisps.TryGetValue(id, out var wp)) { if (wp.Img != null) Destroy(wp.Img.gameObject); jewelMarkWisps.Remove(id); }
            }
            foreach (var id in keep)
            {
                // Marks that already exist are left as they are; only missing ones are created.
                if (jewelMarks.ContainsKey(id) || jewelMarkWisps.ContainsKey(id)) continue;
                if (!Tree.Nodes.TryGetValue(id, out var n)) continue;
                // Diamond, starter and portal nodes get a wisp; every other node gets a frame
                // sized at node size / 0.66, so 33 becomes 50.
                if (!(n.IsDiamond || n.Size == NodeSize.Starter || n.Size == NodeSize.Portal))
                {
                    var im = UiKit.Image(jewelMarkLayer, "Mark_" + id, ZoneSprite(ref frameSprite, "affected-node-frame"),
                        new Color32(255, 255, 255, 0), Image.Type.Simple);
                    im.raycastTarget = false;
                    float s = TreeStyle.Size(n.Size) / 0.66f;
                    UiKit.Rect(im.gameObject, new Vector2(0.5f, 0.5f), n.Pos, new Vector2(s, s));
                    jewelMarks[id] = im;
                    continue;
                }
                var wp = NewWisp(jewelMarkLayer, "MarkWisp_" + id, id.GetStableHashCode());
                // The wisp rests half a node size to the right of the node centre and 0.42 of a
                // size above it, then drifts 2 px around that point.
                wp.Home = n.Pos + new Vector2(TreeStyle.Size(n.Size) * 0.5f, TreeStyle.Size(n.Size) * 0.42f);
                wp.Amp  = new Vector2(2f, 2f);
                wp.Px   = 5f;
                jewelMarkWisps[id] = wp;
            }
            // Only framed ids go to SetZoneFramed; wisp-marked nodes are not included.
            var fresh = new HashSet<string>(jewelMarks.Keys);
            SetZoneFramed(jewelFramed, fresh);
            jewelGlowZoom = zoom;
            if (jewelLinkGlow != null) { jewelLinkGlow.Circles = JewelFronts(); jewelLinkGlow.Links = links; jewelLinkGlow.Zoom = zoom; jewelLinkGlow.SetVerticesDirty(); }
        }

        /// <summary>
        /// Builds the view objects for one zone under jewelFieldLayer, using the socket hash as
        /// seed. A ring skin gets only a JewelRing and returns early, so Base, Clouds and Dots stay
        /// null. Other skins get a plain fog base, a textured cloud layer and a dot layer with the
        /// given wisp count, and choir adds prints.
        /// </summary>
        private JewelZoneView MakeJewelZone(Jewels.Zone zw, int wisps)
        {
            var z = new JewelZoneView { Socket = zw.Socket, C = zw.Center, R = zw.Radius,
                Inner = zw.Inner, Skin = zw.Jewel?.Skin };
            z.Root = UiKit.Go("Zone_" + zw.Socket, jewelFieldLayer);
            UiKit.Rect(z.Root, new Vector2(0.5f, 0.5f), Vector2.zero, Vector2.zero);
            int hash = zw.Socket.GetStableHashCode();
            if (z.Skin == "ring") { z.Ring = ZoneGraphic<JewelRing>(z, "Ring", hash); return z; }
            z.Base = ZoneGraphic<JewelFog>(z, "FogBase", hash);
            z.Base.Clouds = false;
            z.Clouds = ZoneGraphic<JewelFog>(z, "FogClouds", hash);
            z.Clouds.Clouds = true; z.Clouds.Tex = FogTexture();
            z.Dots   = ZoneGraphic<JewelDots>(z, "Dots", hash);
            z.Dots.Tex = DotTexture(); z.Dots.Count = wisps;
            if (z.Skin == "choir")
            {
                MakePrints(z, hash);
            }
            return z;
        }

        /// <summary>
        /// Places 14 prints around the zone edge, one per slot. The angle sits at the slot centre,
        /// jittered by up to a quarter slot either way, so slot 0 without jitter is 0.5 / 14 ×
        /// 6.2832 ≈ 0.224 rad. Distance is 0.90–0.97 R and size about 0.19–0.25 R. The seed is
        /// XORed so prints do not share a sequence with graphics seeded by the raw hash. The method
        /// returns quietly if cell 0 has no sprite.
        /// </summary>
        private void MakePrints(JewelZoneView z, int seed)
        {
            var sprite = ChoirCell(0);
            if (sprite == null) return;
            const int Count = 14;
            var prng = new System.Random(seed ^ 0x2c1b3c6d);
            for (int i = 0; i < Count; i++)
            {
                float base_ = (i + 0.5f + ((float)prng.NextDouble() - 0.5f) * 0.5f) / Count * 6.2832f;
                float dist  = z.R * (0.90f + 0.07f * (float)prng.NextDouble());
                float len   = z.R * 0.22f * (0.85f + 0.30f * (float)prng.NextDouble());
                var img = UiKit.Image(z.Root.transform, "Print" + i, sprite,
                    new Color(0.86f, 0.95f, 0.84f, 0f), Image.Type.Simple);
                img.raycastTarget = false;
                UiKit.Rect(img.gameObject, new Vector2(0.5f, 0.5f),
                    z.C + new Vector2(Mathf.Cos(base_), Mathf.Sin(base_)) * dist,
                    new Vector2(len, len));
                // Rotating by the angle minus 90° turns the sprite's up direction to face outward
                // from the centre.
                img.rectTransform.localRotation = Quaternion.Euler(0f, 0f, base_ * Mathf.Rad2Deg - 90f);
                z.Prints.Add(new Print
                {
                    Img = img, Period = 5f + 4f * (float)prng.NextDouble(),
                    Phase = (float)prng.NextDouble(),
                    Peak  = 0.60f + 0.2f * (float)prng.NextDouble(),
                });
            }
        }

        /// <summary>
        /// want maps node id to notable. Hands no longer wanted are destroyed and new ones are
        /// created; an existing hand is never rebuilt, even if its notable flag changed.
        /// </summary>
        private void SyncChoirHands(Dictionary<string, bool> want)
        {
            var stale = new List<string>();
            foreach (var kv in choirHands) if (!want.ContainsKey(kv.Key)) stale.Add(kv.Key);
            foreach (var id in stale)
            {
                if (choirHands[id].Img != null) Destroy(choirHands[id].Img.gameObject);
                choirHands.Remove(id);
            }
            foreach (var kv in want)
            {
                if (choirHands.ContainsKey(kv.Key)
                    || !Tree.Nodes.TryGetValue(kv.Key, out var n)) continue;
                bool big = kv.Value;
                int hash = kv.Key.GetStableHashCode();
                // Notables use cell 2 or 3, chosen by the lowest hash bit; small nodes use cell 1.
                var sprite = ChoirCell(big ? 2 + (hash & 1) : 1);
                if (sprite == null) continue;
                var im = UiKit.Image(jewelMarkLayer, "Hand_" + kv.Key, sprite,
                    new Color(0.88f, 0.96f, 0.86f, 0f), Image.Type.Simple);
                im.raycastTarget = false;
                float s = TreeStyle.Size(n.Size) * (big ? 1.75f : 2.3f);
                // Notable hands are 1.75 node sizes wide and shifted 0.22 of that down and 0.12
                // left or right, chosen by hash bit 1. Small hands are 2.3 sizes wide and centred
                // on the node.
                var at = big ? n.Pos + new Vector2((hash & 2) != 0 ? 0.12f : -0.12f, -0.22f) * s
                             : n.Pos;
                UiKit.Rect(im.gameObject, new Vector2(0.5f, 0.5f), at, new Vector2(s, s));
                // Hash bits 4–5 stagger Born by 0, 0.15, 0.3 or 0.45 s, so hands created together
                // do not appear at once.
                choirHands[kv.Key] = new Hand
                {
                    Img = im, Born = Time.unscaledTime + 0.15f * ((hash >> 4) & 3),
                    Phase = (hash & 0xff) / 40f, Peak = big ? 0.8f : 0.70f,
                };
            }
        }

        /// <summary>
        /// Sets print and hand alpha from time t; small hides the hands that are not notable.
        /// </summary>
        private void TickChoir(float t, bool small)
        {
            bool calm = Calm;
            foreach (var z in jewelZones)
            {
                if (z.Prints.Count == 0) continue;
                float body = PortalZone.Body(z.Fade);
                // A zone whose radius on screen is under 170 px hides its odd prints: R 400 at
                // zoom 0.4 gives 160.
                bool minor = z.R * zoom < 170f;
                for (int i = 0; i < z.Prints.Count; i++)
                {
                    var p = z.Prints[i];
                    if (p.Img == null) continue;
                    // Squaring the clamped sine keeps each print dark for half its period and lit
                    // smoothly for the other half. Calm pins ph at 0.5, which gives alpha Peak ×
                    // 0.25 × body.
                    float ph = calm ? 0.5f
                        : Mathf.Max(0f, Mathf.Sin(6.2832f * (t / p.Period + p.Phase)));
                    p.Img.color = new Color(0.86f, 0.95f, 0.84f,
                        (minor && (i & 1) == 1) ? 0f : p.Peak * ph * ph * body);
                }
            }
            foreach (var kv in choirHands)
            {
                var h = kv.Value;
                if (h.Img == null) continue;
                // Only notable hands have a Peak above 0.75 (0.8 against 0.70).
                bool head = h.Peak > 0.75f;
                // The hand fades in over 0.7 s from Born; osc then varies between 0.7 and 1.0
                // unless calm.
                float fi = Mathf.Clamp01((t - h.Born) / 0.7f);
                float osc = calm ? 1f : 0.85f + 0.15f * Mathf.Sin(t * 0.9f + h.Phase);
                float wave = h.Peak * fi * osc * JewelWave(h.Img.rectTransform.anchoredPosition);
                h.Img.color = new Color(0.88f, 0.96f, 0.86f,
                    small && !head ? 0f : wave);
            }
        }

        /// <summary>
        /// Adds a centred 20000 px graphic under the zone root and copies the zone's centre, radii,
        /// seed and current zoom into it. Fade starts at 0, and the skin is passed on as the Choir
        /// and Red flags.
        /// </summary>
        private T ZoneGraphic<T>(JewelZoneView z, string name, int seed) where T : JewelZoneGraphic
        {
            var go = UiKit.Go(name, z.Root.transform);
            var rt = go.GetComponent<RectTransform>();
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.anchoredPosition = Vector2.zero;
            rt.sizeDelta        = new Vector2(20000f, 20000f);
            var g = go.AddComponent<T>();
            g.C = z.C; g.R = z.R; g.Inner = z.Inner; g.Seed = seed;
            g.Zoom = zoom; g.Fade = 0f;
            g.Choir = z.Skin == "choir";
            g.Red = z.Skin == "red";
            return g;
        }

        /// <summary>
        /// Creates a transparent 10 px dot at the parent's origin; callers set Home. The seed makes
        /// period, phase and alpha repeat for the same id.
        /// </summary>
        private Wisp NewWisp(Transform parent, string name, int seed)
        {
            var prng = new System.Random(seed);
            var img = UiKit.Image(parent, name, DotSprite(), new Color32(255, 255, 255, 0), Image.Type.Simple);
            img.raycastTarget = false;
            UiKit.Rect(img.gameObject, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(10f, 10f));
            return new Wisp
            {
                Img = img, Period = 7f + 6f * (float)prng.NextDouble(),
                Phase = (float)prng.NextDouble(), Alpha = 0.3f + 0.45f * (float)prng.NextDouble(),
                Px = 9f,
            };
        }

        /// <summary>
        /// Each mode builds its model once on first use and then reuses it, so switching modes does
        /// not rebuild either one.
        /// </summary>
        internal ITreeModel Model
        {
            get
            {
                if (craftMode) return craftModel ?? (craftModel = new CraftTreeModel(this));
                return mainModel ?? (mainModel = new MainTreeModel(this));
            }
        }

        /// <summary>
        /// Only held masteries on a bound tree qualify; a two-step node must also have its option
        /// bought. Nodes marked for either kind of refund are excluded.
        /// </summary>
        private bool CanSwitchHeld(Node n) =>
            n != null && bound != null && n.IsMastery && Model.IsHeld(n.Id)
            && (!TwoStepNode(n) || OptBought(n.Id))
            && !refundSel.Contains(n.Id) && !refundOpt.Contains(n.Id);

        /// <summary>
        /// Returns -1 when no switch is pending for the id.
        /// </summary>
        public int SwitchChoiceOf(string id) => switchOpt.TryGetValue(id, out var idx) ? idx : -1;

        public bool SwitchMarked(string id) => switchOpt.ContainsKey(id);

        public bool NeedsChoice(string id) =>
            !craftMode && bound != null && !switchOpt.ContainsKey(id) && bound.ChoicePending(id);

        /// <summary>
        /// Picking the option already chosen cancels a pending switch, and plays Unpick only if one
        /// was removed. An option taken elsewhere is refused without sound.
        /// </summary>
        private void MarkSwitch(Node n, int idx)
        {
            if (!CanSwitchHeld(n) || idx < 0 || idx >= n.Options.Count || n.Options[idx].Closed) return;
            if (idx == Model.ChoiceOf(n.Id))
            {
                if (switchOpt.Remove(n.Id)) Sfx.Unpick();
                return;
            }
            if (Model.OptionTaken(n, idx, n.Id)) return;
            switchOpt[n.Id] = idx;
            Sfx.Pick();
        }

        /// <summary>
        /// Walks forward from the pending choice, or the current choice if none is pending,
        /// wrapping around and skipping closed or taken options. Reaching the current choice
        /// cancels the switch: with 4 options and current 1, it tries 2, 3, then 0.
        /// </summary>
        private void MarkSwitchNext(Node n)
        {
            if (!CanSwitchHeld(n)) return;
            int count = n.Options.Count;
            int from = SwitchChoiceOf(n.Id) >= 0 ? SwitchChoiceOf(n.Id) : Model.ChoiceOf(n.Id);
            for (int step = 1; step < count; step++)
            {
                int idx = ((from < 0 ? 0 : from) + step) % count;
                if (n.Options[idx].Closed) continue;
                if (idx == Model.ChoiceOf(n.Id) || !Model.OptionTaken(n, idx, n.Id))
                {
                    MarkSwitch(n, idx);
                    return;
                }
            }
        }

        private int SwitchCostOf(Node n) => n != null ? Model.SwitchCost(n) : 0;

        /// <summary>
        /// Skips ids also marked for refund, the same ones CommitSwitches drops, so the price
        /// covers only switches that will be applied.
        /// </summary>
        internal int SwitchOptCost()
        {
            int total = 0;
            foreach (var kv in switchOpt)
            {
                if (refundSel.Contains(kv.Key) || refundOpt.Contains(kv.Key)) continue;
                var n = NodeById(kv.Key);
                if (n != null) total += SwitchCostOf(n);
            }
            return total;
        }

        private int PendingPrice() => Model.RefundCost(refundSel) + SwitchOptCost();

        /// <summary>
        /// Iterates over a copy because entries are removed along the way. Refunded, no longer held
        /// or already current entries are dropped. A refusal stops at once and returns false;
        /// switches applied before it stay applied, and the refused one and those after it remain
        /// pending.
        /// </summary>
        private bool CommitSwitches()
        {
            var model = Model;
            foreach (var kv in new List<KeyValuePair<string, int>>(switchOpt))
            {
                if (refundSel.Contains(kv.Key) || refundOpt.Contains(kv.Key)
                    || !model.IsHeld(kv.Key) || model.ChoiceOf(kv.Key) == kv.Value)
                {
                    switchOpt.Remove(kv.Key);
                    continue;
                }
                if (!model.Choose(kv.Key, kv.Value))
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
        /// Zero or negative cost shows the localized free label.
        /// </summary>
        private static string PriceShort(int cost) =>
            cost > 0 ? cost + " " + Progress.PayLabel() : L.Id("ui.tree.option-change-free", "free");

        /// <summary>
        /// Clicks a tooltip option row only if it exists and is visible; otherwise returns false.
        /// </summary>
        internal bool TestClickOption(int idx)
        {
            if (idx < 0 || idx >= tipRows.Count || !tipRows[idx].Item1.gameObject.activeInHierarchy) return false;
            tipRows[idx].Item4.onClick.Invoke();
            return true;
        }

        internal RectTransform TestOptionRect(int idx)
        {
            if (idx < 0 || idx >= tipRows.Count || !tipRows[idx].Item1.gameObject.activeInHierarchy) return null;
            return tipRows[idx].Item1.rectTransform;
        }

        internal bool TestApply()
        {
            if (confirmApply == null || !confirmApply.gameObject.activeInHierarchy) return false;
            confirmApply.onClick.Invoke();
            return true;
        }

        /// <summary>
        /// Empty when the confirm bar is hidden; otherwise the text and cost joined by " | ".
        /// </summary>
        internal string TestConfirmLine =>
            confirmBar == null || !confirmBar.activeSelf ? "" : confirmText.text + " | " + confirmCost.text;

        internal bool TestTooltipPinned =>
            tipPinned && tooltip != null && tooltip.gameObject.activeInHierarchy;

        /// <summary>
        /// Lists the shown subclasses on the path, mapped to their class trees; missing or empty
        /// trees are dropped, and a null path gives an empty list.
        /// </summary>
        internal static List<ClassTrees.Def> PathClasses(TreePaths.Def path)
        {
            if (path == null) return new List<ClassTrees.Def>();
            return (from s in Subclasses.Shown where Subclasses.PathOf(s) == path.Key select ClassTrees.Of(s.Key))
                .Where(d => d != null && d.Nodes.Count > 0).ToList();
        }

        /// <summary>
        /// Closed when the subclass is unknown, or when it is neither bypassed nor allowed.
        /// </summary>
        private static bool PathClassClosed(ClassTrees.Def d)
        {
            var s = Subclasses.Find(d.Key);
            return s == null || !Subclasses.Bypass.Contains(s.Key) && !Subclasses.Allowed(s);
        }

        private void RefreshPathClasses()
        {
            if (pathPicker == null) return;
            // Hover takes precedence; with nothing hovered the current row's path is kept, so the
            // row stays when hover ends. Preview is used only when neither is set.
            var path = hovered ?? pathClassRowFor ?? TreePaths.Preview;
            // Rebuilds only when the path changed or no row exists yet.
            if (path == pathClassRowFor && pathClassRow != null) return;
            pathClassRowFor = path;
            BuildPathClassRow();
        }

        /// <summary>
        /// Plate height plus 10 px of spacing, or 0 without a plate.
        /// </summary>
        private float PathClassPlateHeight => pathClassPlate == null ? 0f : pathClassPlate.sizeDelta.y + 10f;
    }
}
