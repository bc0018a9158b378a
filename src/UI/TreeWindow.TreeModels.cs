/*
 * Nested helpers for the skill-tree window. A mesh graphic paints soft glow bands on every stretch
 * of a tree link that falls inside a jewel ring. Two ITreeModel adapters let the shared window
 * logic drive either the main passive progress held in the window's bound field or the static
 * craft progress. A small host passes path-window class-node hovers on to the window's tooltip.
 * There are also plain bird and flock records, and a component that keeps a button disabled while
 * it counts down.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;
using UnityEngine.UI;

namespace PassiveTree.UI
{
    public partial class TreeWindow : MonoBehaviour, IWikiHost, IClassTreeHost
    {
        public partial class JewelLinkGlow : MaskableGraphic
        {
            /// <summary>
            /// Divides the band and fade widths so they keep the same on-screen size at any zoom;
            /// it is floored at 0.02 first, so zero or negative values cannot blow up the mesh.
            /// </summary>
            public float Zoom = 0.2f;
            /// <summary>
            /// Ring hands back this same buffer on every call, so its pieces are valid only until
            /// the next call.
            /// </summary>
            readonly List<(float, float)> parts = new List<(float, float)>();
            protected override void OnPopulateMesh(VertexHelper vh)
            {
                // Clearing first means the early return below leaves an empty mesh instead of
                // stale quads.
                vh.Clear();
                if (Circles == null || Links == null || Circles.Count == 0) { return; }
                // Example: at Zoom 0.2, s is 5, so the band is HeadBgH*5 wide and each faded edge
                // is 8 units.
                float s = 1f / Mathf.Max(0.02f, Zoom);
                float band = HeadBgH * s;
                float fade = 1.6f * s;
                // The core has alpha 0.16 and the fog edge has the same colour at alpha 0, so
                // interpolation across the outer strips gives a soft falloff.
                Color core = new Color(LinkLilac.r, LinkLilac.g, LinkLilac.b, 0.16f);
                Color fog = new Color(core.r, core.g, core.b, 0f);
                // Every circle is tested against every segment of every link, so the cost grows
                // with circles × links × path points.
                foreach (var z in Circles)
                {
                    foreach (var link in Links)
                    {
                        Vector2[] p = link?.Path;
                        if (p == null || p.Length < 2) { continue; }
                        // Each pair of neighbouring path points forms one straight segment that is
                        // clipped against the ring on its own.
                        for (int i = 0; i + 1 < p.Length; i++)
                        {
                            foreach (var (lo, hi) in Ring(p[i], p[i + 1], z))
                            {
                                // The clipped pieces come back as fractions along the segment, and
                                // Lerp turns them into the piece's end points a and b.
                                Vector2 a = Vector2.Lerp(p[i], p[i + 1], lo), b = Vector2.Lerp(p[i], p[i + 1], hi);
                                Vector2 d = b - a;
                                // Tiny pieces are skipped because normalizing a near-zero
                                // direction would give a useless normal.
                                if (d.sqrMagnitude < 1e-4f) { continue; }
                                // The direction turned 90° counter-clockwise gives the sideways
                                // axis along which the band is widened.
                                Vector2 nrm = new Vector2(-d.y, d.x).normalized;
                                // Example: with band 10 and fade 8, the core reaches 5 units each
                                // side of the link and the fog edge reaches 13.
                                float r = band * 0.5f, fr = r + fade;
                                // The vertex helper collects every piece's vertices in one list,
                                // so this piece's triangles must be offset from its first index.
                                int v0 = vh.currentVertCount;
                                // Four vertices across the link at a (fog, core, core, fog) take
                                // indices 0–3, and the same four at b take 4–7.
                                vh.AddVert(a - nrm * fr, fog, Vector2.zero);
                                vh.AddVert(a - nrm * r,  core, Vector2.zero);
                                vh.AddVert(a + nrm * r,  core, Vector2.zero);
                                vh.AddVert(a + nrm * fr, fog,  Vector2.zero);
                                vh.AddVert(b - nrm * fr, fog,  Vector2.zero);
                                vh.AddVert(b - nrm * r,  core, Vector2.zero);
                                vh.AddVert(b + nrm * r,  core, Vector2.zero);
                                vh.AddVert(b + nrm * fr, fog,  Vector2.zero);
                                // Three strips are stitched: k=0 is one fade, k=1 the core, k=2
                                // the other fade. For k=1 the quad uses vertices 1, 2, 6 and 5.
                                for (int k = 0; k < 3; k++)
                                {
                                    vh.AddTriangle(v0 + k, v0 + k + 1, v0 + 5 + k);
                                    vh.AddTriangle(v0 + k, v0 + 5 + k, v0 + 4 + k);
                                }
                            }
                        }
                    }
                }
            }
            List<(float, float)> Ring(Vector2 a, Vector2 b, (Vector2 a, float lo, float hi) z)
            {
                ClipRing(a, b, z.a, z.lo, z.hi, parts);
                return parts;
            }
        }
        /// <summary>
        /// Maps the shared tree logic onto the main progress in w.bound. Whenever bound is null,
        /// each member returns a neutral value (false, -1, 0 or an empty list), so the window works
        /// before progress is attached.
        /// </summary>
        sealed class MainTreeModel : ITreeModel
        {
            private readonly TreeWindow w;
            public MainTreeModel(TreeWindow w) { this.w = w; }
            public bool IsHeld(string id) { return w.bound != null && w.bound.IsAllocated(id); }
            /// <summary>
            /// Only "root" is an anchor, and Refundable below leaves it out as well.
            /// </summary>
            public bool IsAnchor(string id) { return id == "root"; }
            public int ChoiceOf(string id) { return w.bound == null ? -1 : w.bound.ChoiceOf(id); }
            public int Available { get { return w.bound == null ? 0 : w.bound.AvailablePoints; } }
            public int ExtraPendingCost { get { return w.OptionPendingDelta(); } }
            public bool CanQueue(Node n) { return w.MainCanQueue(n); }
            public void DropOrphanPending() { w.MainDropOrphanPending(); }
            public bool OptionTaken(Node n, int index, string except) { return w.MainOptionTaken(n, index, except); }
            public List<string> Hanging(ICollection<string> removing)
            {
                return w.bound == null ? new List<string>() : w.bound.Hanging(removing);
            }
            public bool Commit(List<string> bought) { return w.MainCommit(bought); }
            public IEnumerable<string> Refundable
            {
                get
                {
                    if (w.bound != null)
                    {
                        foreach (string id in w.bound.Allocated) { if (id != "root") { yield return id; } }
                    }
                }
            }
            public int RefundCost(ICollection<string> ids)
            {
                // Sums the node refund from progress and the window's option refund cost, and
                // gives 0 when no progress is bound.
                return w.bound == null ? 0 : w.bound.RefundCost(ids) + w.RefundOptCost(ids);
            }
            public void Celebrate(List<string> bought) { w.Celebrate(bought); }
            public void Queued(string id, bool on) { }
            public void Changed() { w.Refresh(); }
            public bool Choose(string id, int index) { return w.bound != null && w.bound.Choose(id, index); }
            public bool CycleChoice(string id)
            {
                if (w.bound == null) { return false; }
                w.bound.CycleChoice(id);
                return true;
            }
            /// <summary>
            /// Two-step nodes always cost the flat option price. Other nodes switch for free while
            /// a choice is still pending on them, and otherwise cost their full node price.
            /// </summary>
            public int SwitchCost(Node n)
            {
                if (Progress.TwoStep(n)) { return Progress.OptionCost; }
                return (w.bound != null && w.bound.ChoicePending(n.Id)) ? 0 : Progress.NodeCost(n);
            }
            public bool TakeNow(string id) { return w.bound != null && w.bound.Allocate(id); }
            public bool CanDropNow(string id)
            {
                return w.bound != null && (w.bound.HasBoughtOption(id) || w.bound.CanDeallocate(id));
            }
            public bool DropNow(string id)
            {
                if (w.bound == null) { return false; }
                // A bought option is removed before the node itself, so one drop removes only the
                // option.
                if (w.bound.HasBoughtOption(id)) { return w.bound.DeallocateOption(id); }
                return w.bound.DeallocateSet(new List<string> { id });
            }
            public string TitleOf(Node n) { return n.Title; }
            /// <summary>
            /// Builds a rich-text line: the branch title in its branch colour, a dim separator,
            /// then the kind in the tooltip kind colour.
            /// </summary>
            public string KindLine(Node n, string kind)
            {
                Color b = Tree.BranchColor(n.Branch);
                return "<color=#" + ColorUtility.ToHtmlStringRGB(b) + ">" + Tree.BranchTitle(n.Branch)
                    + "</color><color=#" + ColorUtility.ToHtmlStringRGB(TreeWindow.TipDimC) + "> · </color>"
                    + "<color=#" + ColorUtility.ToHtmlStringRGB(TreeWindow.TipKindC) + ">" + kind + "</color>";
            }
            public string ShelfOf(Node n) { return Tree.BranchTitle(n.Branch); }
            public string FootNote(Node n)
            {
                // Returns a note only when the centre gate blocks this node; null means the
                // tooltip shows no footnote.
                return (w.bound != null && w.bound.GateBlocked(n.Id))
                    ? string.Format(L.Id("ui.tree.only-roads-out-of-the", "Only {0} roads out of the centre may be opened."), w.bound.GateLimit)
                    : null;
            }
            /// <summary>
            /// Order of precedence: the lit choice for two-step nodes, then a switch choice on a
            /// held node, then the stored choice on a held node, and last the pending choice.
            /// </summary>
            public int ChosenFor(Node n)
            {
                if (Progress.TwoStep(n)) { return w.LitChoice(n.Id); }
                if (IsHeld(n.Id) && w.SwitchChoiceOf(n.Id) >= 0) { return w.SwitchChoiceOf(n.Id); }
                return (IsHeld(n.Id) && ChoiceOf(n.Id) >= 0) ? ChoiceOf(n.Id)
                    : w.PendingChoiceOf(n.Id);
            }
            public (string key, string val, TreeWindow.RowPick pick) OptionRow(Node n, int i, int chosen)
            {
                return w.MainOptionRow(n, i, chosen);
            }
            public string AllTakenNote(Node n, int chosen)
            {
                // Shows the note only when nothing is chosen and FirstUnused finds no free option
                // index (a negative result).
                return (chosen < 0 && w.bound != null
                        && Masteries.FirstUnused(n, w.bound.Allocated, w.bound.Choices, null, n.DefaultChoice) < 0)
                    ? L.Id("ui.tree.every-option-of-this-mastery",
                        "Every option of this mastery is already taken elsewhere: here the point only opens the road.")
                    : null;
            }
        }
        /// <summary>
        /// Maps the shared tree logic onto craft progress. An id counts only if CraftTree.Nodes
        /// knows it, and TreeWindow.Craft may be null, so most members fall back to -1, 0 or false.
        /// </summary>
        sealed class CraftTreeModel : ITreeModel
        {
            private readonly TreeWindow w;
            public CraftTreeModel(TreeWindow w) { this.w = w; }
            public bool IsHeld(string id) { return CraftTree.Nodes.ContainsKey(id) && w.CraftHeld(id); }
            public bool IsAnchor(string id)
            {
                CraftTree.CNode n;
                return CraftTree.Nodes.TryGetValue(id, out n) && TreeWindow.IsAnchor(n);
            }
            public int ChoiceOf(string id) { return TreeWindow.Craft?.ChoiceOf(id) ?? -1; }
            /// <summary>
            /// In dev mode with free allocation the budget is half of int.MaxValue, which leaves
            /// room to add costs without overflowing.
            /// </summary>
            public int Available { get { return (CraftFog.Dev && Progress.FreeAllocation) ? int.MaxValue / 2 : w.CraftAvailableCached(); } }
            /// <summary>
            /// Each pending area costs 3 points on top of the option delta. For example, 2 areas
            /// with a delta of 1 gives 7.
            /// </summary>
            public int ExtraPendingCost { get { return w.pendingAreas.Count * 3 + w.OptionPendingDelta(); } }
            public bool CanQueue(Node n)
            {
                CraftTree.CNode c;
                return CraftTree.Nodes.TryGetValue(n.Id, out c) && w.CraftAvailable(c);
            }
            public void DropOrphanPending() { w.CraftDropOrphanPending(); }
            public bool OptionTaken(Node n, int index, string except) { return w.CraftOptionTaken(n, index, except); }
            public List<string> Hanging(ICollection<string> removing) { return w.CraftHanging(removing); }
            public bool Commit(List<string> bought) { return w.CraftCommit(bought); }
            public IEnumerable<string> Refundable
            {
                // Yields taken ids that are known craft nodes and not anchors, so anchors can
                // never be refunded.
                get { foreach (string id in w.craftTaken) { CraftTree.CNode c; if (CraftTree.Nodes.TryGetValue(id, out c) && !TreeWindow.IsAnchor(c)) { yield return id; } } }
            }
            public int RefundCost(ICollection<string> ids) { return (TreeWindow.Craft?.RefundCost(ids) ?? 0) + w.RefundOptCost(ids); }
            public void Celebrate(List<string> bought)
            {
                // Per-node hooks run first, then the clearing check, then the shared celebration,
                // so the last two see every newly taken node.
                foreach (string id in bought) { CraftTree.CNode c; if (CraftTree.Nodes.TryGetValue(id, out c)) { w.CraftTookNode(c); } }
                w.CheckClearings();
                w.Celebrate(bought);
            }
            public void Queued(string id, bool on) { CraftTree.CNode c; if (CraftTree.Nodes.TryGetValue(id, out c)) { w.CraftQueued(c, on); } }
            /// <summary>
            /// Refreshes craft state before the confirm bar and header, which display it.
            /// </summary>
            public void Changed() { w.RefreshCraftState(); w.RefreshConfirmBar(); w.CraftHeader(); }
            public bool Choose(string id, int index) { bool ok = TreeWindow.Craft != null && TreeWindow.Craft.Choose(id, index); if (ok) { w.RestyleCraft(id); } return ok; }
            public bool CycleChoice(string id)
            {
                CraftProgress p = TreeWindow.Craft;
                Node node = TreeWindow.CraftNodeOf(id);
                // Cycling needs at least two options, and a node without progress or options
                // reports failure.
                if (p == null || node?.Options == null || node.Options.Count < 2) { return false; }
                int current = p.ChoiceOf(id), count = node.Options.Count;
                for (int step = 1; step < count; step++)
                {
                    // Tries the following indices in turn and wraps around, stopping at the first
                    // one progress accepts. With count 3 and current 2 it tries 0, then 1; with
                    // current -1 it starts at 0. If none is accepted the choice stays as it was,
                    // but the method still restyles and returns true.
                    if (p.Choose(id, (current + step + count) % count)) { break; }
                }
                w.RestyleCraft(id);
                return true;
            }
            /// <summary>
            /// The debug switch makes every option switch free.
            /// </summary>
            public int SwitchCost(Node n) { return CraftProgress.DebugInfinite ? 0 : CraftProgress.SwitchCost(n); }
            public bool TakeNow(string id) { return w.CraftTakeNow(id); }
            public bool CanDropNow(string id) { return (TreeWindow.Craft?.HasBoughtOption(id) ?? false) || w.CraftCanDrop(id); }
            public bool DropNow(string id)
            {
                // A true HasBoughtOption can only come from a non-null Craft, so the dereference
                // in the first branch cannot see null.
                return (TreeWindow.Craft?.HasBoughtOption(id) ?? false) ? TreeWindow.Craft.DropOption(id) : w.CraftDropNow(id);
            }
            public string TitleOf(Node n)
            {
                // Every travel node gets the same "Path" title. Other titles are localized by id,
                // falling back to the craft node's name or else the node's own name.
                if (n.Size == NodeSize.Travel) { return L.Id("ui.crafttree.path", "Path"); }
                CraftTree.CNode c;
                return L.Id("craft.node." + n.Id + ".name", CraftTree.Nodes.TryGetValue(n.Id, out c) ? c.Name : n.Name);
            }
            public string KindLine(Node n, string kind)
            {
                string shelf = ShelfOf(n);
                // The shelf prefix and its separator are left out when the node has no shelf.
                return (string.IsNullOrEmpty(shelf) ? "" : "<color=#" + ColorUtility.ToHtmlStringRGB(TreeWindow.CraftNodeTint) + ">" + shelf + "</color><color=#" + ColorUtility.ToHtmlStringRGB(TreeWindow.TipDimC) + "> · </color>")
                    + "<color=#" + ColorUtility.ToHtmlStringRGB(TreeWindow.TipKindC) + ">" + kind + "</color>";
            }
            public string ShelfOf(Node n) { return w.CraftShelf(n.Id); }
            public string FootNote(Node n)
            {
                return (TreeWindow.Craft?.MasteredAccess(n.Id) ?? false)
                    ? L.Id("ui.craft.mastered-access", "All mastery effects are learned. This extra access point requires no skill point.")
                    : null;
            }
            public int ChosenFor(Node n)
            {
                if (Progress.TwoStep(n)) { return w.LitChoice(n.Id); }
                if (w.craftTaken.Contains(n.Id))
                {
                    return w.SwitchChoiceOf(n.Id) >= 0 ? w.SwitchChoiceOf(n.Id) : ChoiceOf(n.Id);
                }
                // A pending node uses its stored pending choice, then the first free option, then
                // 0 if no craft progress exists. A node that is neither taken nor pending gives
                // -1.
                return w.pendingAdd.Contains(n.Id)
                    ? (w.pendingChoice.TryGetValue(n.Id, out int ch) ? ch : (TreeWindow.Craft?.FirstFree(n, n.Id) ?? 0))
                    : -1;
            }
            public (string key, string val, TreeWindow.RowPick pick) OptionRow(Node n, int i, int chosen)
            {
                return w.CraftOptionRow(n, i, chosen);
            }
            public string AllTakenNote(Node n, int chosen) { return null; }
        }
        // ClassNodeView hosting for the path window (delegates to the tree window)
        sealed class PathClassHost : IClassTreeHost
        {
            /// <summary>
            /// Must be set before any hover event arrives, since every handler uses it. Clicks are
            /// ignored on purpose.
            /// </summary>
            public TreeWindow W;
            public void ClassNodeEnter(ClassNodeView v) { W.ShowClassTooltip(v, TreeWindow.PathClassFoot(v.Def)); }
            public void ClassNodeExit(ClassNodeView v) { W.HideTooltipIfFree(); }
            public void ClassNodeClick(ClassNodeView v, bool right) { }
        }
        #region Birds
        class Bird {
            public Image Img;
            public float Radius, Speed, Phase, Flap;
        }
        class Flock {
            public readonly List<Bird> Birds = new List<Bird>();
            public Vector2[] Pts;
            public float Len, Born, Speed;
        }
        #endregion

        #region Close countdown
        sealed class CloseCountdown : MonoBehaviour
        {
            private Button button;
            private TextMeshProUGUI label;
            private string text;
            private float until;
            public void Init(Button b, string t, float seconds)
            {
                button = b; text = t; until = Time.unscaledTime + seconds;
                label = b.GetComponentInChildren<TextMeshProUGUI>();
                button.interactable = false;
                // Running one update straight away shows the disabled state and the first number
                // before the next frame.
                Update();
            }
            void Update()
            {
                // Unscaled time keeps the countdown running even when the game's time scale is
                // zero.
                float left = until - Time.unscaledTime;
                if (left > 0f)
                {
                    // Rounds the remaining time up, so 2.3 seconds shows as "(3)", and it shows
                    // "(1)" until the time is fully up.
                    if (label != null) { label.text = text + " (" + Mathf.CeilToInt(left) + ")"; }
                    return;
                }
                button.interactable = true;
                if (label != null) { label.text = text; }
                // Turning itself off stops further updates, so the label and button are set only
                // once at the end.
                enabled = false;
            }
        }
        #endregion
    }
}
