/*
 * Builds and drives the oath path picker, the eased camera flight over the tree, the ravens'
 * tooltip rows, and the two-step placement of the ravens' nest with its sleep marks. Each picker
 * badge stacks three images; hovering sets the hovered field and repaints, and a click calls
 * PreviewPath, which stores the preview, repaints the gates and starts a flight through FlyTo.
 * TickFly runs each frame: it fades the badge layers through TickBadges, then eases zoom and pan
 * until both converge. A nest pick starts in NestNodeClicked and gets its spot from NestFieldClick
 * or TestNestClickAt, and only ApplyNestPick commits it. DropNestPick clears the pending fields
 * and the preview, and SleepMarks keeps per-node mark triples in whichever pool it is given.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace PassiveTree.UI {
  /// <summary>
  /// The fullscreen passive tree window.
  /// </summary>
  public partial class TreeWindow : MonoBehaviour, IWikiHost, IClassTreeHost {
    void BuildPathPicker() {
      int n = TreePaths.All.Count;
      // Row width is n badges plus 26-unit gaps between them, so with 4 paths it is 4 * PathBadge
      // + 78.
      float row = n * PathBadge + (n - 1) * 26f;
      float w = row + CorridorRadius;
      float h = 296f;
      pathPicker = RefinedUI.Window(rootRect, "PT_PathPicker", w, h, out _, L.Id("ui.oath.title", "Swear an oath: choose your path"));
      // The panel sits 96 units above the bottom edge with a bottom pivot; TickFly adds the same
      // 96 when it shifts the fly target above the panel.
      UiKit.Rect(pathPicker.gameObject, new Vector2(0.5f, 0), new Vector2(0, 96), new Vector2(w, h), new Vector2(0.5f, 0f));
      // Cleared so that a rebuild does not keep stale entries; badgeLayers is not cleared, but its
      // entries are overwritten by path key.
      pathBadges.Clear();
      // Clockwise order.
      List<TreePaths.Def> order = TreePaths.Clockwise();
      float badgeY = -126;
      for (int i = 0; i < n; i++) {
        TreePaths.Def pp = order[i];
        GameObject medal = UiKit.Go("Path_" + pp.Key, pathPicker);
        // The row is centred on x = 0: badge i sits at -row/2 + PathBadge/2 + i*(PathBadge+26), so
        // the last badge lands at row/2 - PathBadge/2, mirroring the first.
        RectTransform art = UiKit.Rect(medal, new Vector2(0.5f, 1), new Vector2(-row * 0.5f + PathBadge * 0.5f + i * (PathBadge + 26), badgeY), new Vector2(PathBadge, PathBadge), null);
        Image faceImg = UiKit.Image(medal.transform, "Medal", pp.Medal("normal"), Color.white);
        faceImg.preserveAspect = true;
        UiKit.Stretch(faceImg.gameObject);
        // Only the face takes raycasts, so its HoverShow gets the pointer events; the rim and
        // selected layers drawn above it turn raycasts off so they don't block it.
        faceImg.raycastTarget = true;
        // The hover layer, faded in over the face.
        Image rimImg = UiKit.Image(medal.transform, "Rim", pp.Medal("hovered"), new Color(1, 1, 1, 0));
        rimImg.preserveAspect = true;
        UiKit.Stretch(rimImg.gameObject);
        rimImg.raycastTarget = false;
        // ...And the selected layer for the previewed path.
        Image selImg = UiKit.Image(medal.transform, "Selected", pp.Medal("selected"), new Color(1, 1, 1, 0));
        selImg.preserveAspect = true;
        UiKit.Stretch(selImg.gameObject);
        selImg.raycastTarget = false;
        // TickBadges finds these two overlays by path key.
        badgeLayers[pp.Key] = (rimImg, selImg);
        TextMeshProUGUI plateTxt = UiKit.Text(medal.transform, "Name", pp.Shown, 16, RefinedUI.Ink, TextAlignmentOptions.Center, true);
        UiKit.Rect(plateTxt.gameObject, new Vector2(0.5f, 0f), new Vector2(0, -15), new Vector2(130f, 24), null);
        TreePaths.Def path = pp;
        HoverShow hs = faceImg.gameObject.AddComponent<HoverShow>();
        hs.Enter = () => { hovered = path; PaintPathPicker(); };
        // Clears hovered only if it still names this path, so a late Exit from one badge can't
        // wipe a hover that has already moved to another.
        hs.Exit = () => { if (hovered == path) { hovered = null; } PaintPathPicker(); };
        hs.Click = () => {
          PreviewPath(path);
        };
        // Tuple order is (def, rect, face, label); PaintPathPicker bolds the label through Item4.
        pathBadges.Add((pp, art, faceImg, plateTxt));
      }
      pathHint = UiKit.Text(pathPicker, "Hint", "", 14, RefinedUI.Muted, TextAlignmentOptions.Center);
      UiKit.Rect(pathHint.gameObject, new Vector2(0.5f, 0), new Vector2(0, 70), new Vector2(w - 60, 22), null);
      // The label set here is replaced on every PaintPathPicker call.
      pathButton = UiKit.Button(pathPicker, L.Id("ui.path.choose-none", "Choose a path"), new Vector2(0.5f, 0), new Vector2(0, 38), new Vector2(360, 44), ChoosePreviewed, 18);
      pathButtonLabel = pathButton.GetComponentInChildren<TextMeshProUGUI>();
      // Rich text is needed for the colour tag that PaintPathPicker puts around the path name.
      if (pathButtonLabel != null) { pathButtonLabel.richText = true; }
      pathPicker.SetAsLastSibling();  // ...Over the tree, as a placard is.
    }
    /// <summary>
    /// Fades each badge's hover and selected layers toward their state: the previewed path
    /// shows its selected layer, the hovered one its hover layer.
    /// </summary>
    void TickBadges() {
      if (pathPicker == null || badgeLayers.Count == 0) { return; }
      // The step is a fraction of a full fade: a 0→1 fade takes 0.18 s of unscaled time, so at 60
      // fps (dt ≈ 0.0167) each frame moves alpha about 0.093, roughly 11 frames.
      float draw = UnityEngine.Time.unscaledDeltaTime / 0.18f;
      TreePaths.Def sel = TreePaths.Preview;
      foreach ((TreePaths.Def d, RectTransform, Image, TextMeshProUGUI) badge in pathBadges) {
        if (!badgeLayers.TryGetValue(badge.d.Key, out (Image rim, Image sel) layers)) { continue; }
        bool isSel = badge.d == sel;
        // The hover layer is suppressed on the previewed badge, so that badge shows only its
        // selected layer.
        bool isHov = badge.d == hovered && !isSel;
        Fade(layers.rim, isHov ? 1 : 0, draw);
        Fade(layers.sel, isSel ? 1 : 0, draw);
      }
    }
    /// <summary>
    /// MoveTowards never overshoots the target; the colour is written only when alpha actually
    /// changed, so settled badges are left untouched.
    /// </summary>
    static void Fade(Image img, float to, float step) {
      if (img == null) { return; }
      Color c = img.color;
      float a = Mathf.MoveTowards(c.a, to, step);
      if (!Mathf.Approximately(a, c.a)) {
        c.a = a;
        img.color = c;
      }
    }
    void PaintPathPicker() {
      TreePaths.Def sel = TreePaths.Preview;
      foreach ((TreePaths.Def d, RectTransform, Image, TextMeshProUGUI) badge in pathBadges) {
        bool isSel = badge.d == sel;
        _ = hovered;
        badge.Item4.fontStyle = isSel ? FontStyles.Bold : FontStyles.Normal;
      }
      // The hint follows the hovered path first and falls back to the previewed one; with neither,
      // it shows the pick prompt.
      TreePaths.Def info = hovered ?? sel;
      if (pathHint != null) {
        pathHint.text = info == null
            ? L.Id("ui.path.pick", "Pick a path to see where it begins in the tree")
            : string.Format(L.Id("ui.path.about", "{0}: begins in the {1} sector"), info.Shown, info.AttrShown);
      }
      // The button stays disabled until a path is previewed; ChoosePreviewed also does nothing
      // when there is none.
      if (pathButton != null) { pathButton.interactable = sel != null; }
      if (pathButtonLabel != null) {
        // The path name is wrapped in a colour tag built from sel.Hex.
        pathButtonLabel.text = sel == null ? L.Id("ui.path.choose-none", "Choose a path") : string.Format(L.Id("ui.oath.choose", "Swear the oath of {0}"), "<color=#" + sel.Hex + ">" + sel.Of + "</color>");
      }
      RefreshPathClasses();
    }
    // --- Nest pick --------------------------------------------------------------------------
    /// <summary>Previews a path: repaints the picker and the gates, then flies to its gate.</summary>
    void PreviewPath(TreePaths.Def d) {
      // The preview is stored first because the repaints and gate refreshes below read
      // TreePaths.Preview.
      TreePaths.Preview = d;
      pathClassRowFor = d;
      PaintPathPicker();
      RefreshClassArt();
      // Each gate node's view is refreshed for the new preview; gates with no view, or a null one,
      // are skipped.
      foreach (string g in Tree.Gates) {
        if (views.TryGetValue(g, out NodeView gv) && gv != null) { gv.Refresh(bound); }
      }
      RefreshArrows(true);
      FlyToGate(d);
    }
    /// <summary>Flies the view to a path's gate node, a little outward from it.</summary>
    void FlyToGate(TreePaths.Def d) {
      string m = TreePaths.GateOf(d);
      if (m != null && Tree.Nodes.TryGetValue(m, out Node n)) {
        // Offsets the view outward from the tree centre: a node at (300, 400) gives direction
        // (0.6, 0.8) and target (342, 456). A node within 1 unit of the origin has no usable
        // direction, so up is used instead.
        Vector2 sway = n.Pos.sqrMagnitude > 1f ? n.Pos.normalized : Vector2.up;
        FlyTo(n.Pos + sway * 70f, 1.05f);
      }
    }

    // --- Test hooks ---

    public void TestCraft(bool on) => SetCraftMode(on);

    /// <summary>Whether the path picker is up.</summary>
    public bool PathPickerShown => pathPicker != null && pathPicker.gameObject.activeInHierarchy;
    /// <summary>
    /// An unknown key is ignored.
    /// </summary>
    public void TestPreviewPath(string key) { TreePaths.Def d = TreePaths.Find(key); if (d != null) { PreviewPath(d); } }
    public void TestChoosePath() => ChoosePreviewed();
    void ChoosePreviewed() {
      TreePaths.Def d = TreePaths.Preview;
      if (d == null) { return; }
      // The path is chosen before the refreshes, so they read the sworn state.
      TreePaths.Choose(d);
      Player.m_localPlayer?.Message(MessageHud.MessageType.Center, string.Format(L.Id("ui.oath.sworn", "You swore the oath of {0}"), d.Of));
      RefreshPathPicker();
      RefreshArrows(true);
      RefreshClassArt();
      Refresh();
    }
    /// <summary>
    /// Opens the window on the path picker to swear an oath, unless a path is already chosen.
    /// </summary>
    public void OpenForOath() {
      if (TreePaths.Chosen != null) { return; }  // ...Already sworn; nothing to ask.
      // Raised before Open and lowered again at once if the window stays shut, so the flag never
      // outlives a refused open.
      TreePaths.Swearing = true;
      if (!IsOpen) { Open(); }
      if (!IsOpen) { TreePaths.Swearing = false; return; }  // ...Opening may be refused.
      SetCraftMode(false);  // ...Never swear in a try-on.
      RefreshPathPicker();
    }

    /// <summary>
    /// Cursor-first opening (the trigger): the window flies to `treePos` -- the node the
    /// pointer stands over -- with it dead center, rather than jumping there.
    /// </summary>
    internal void ShowAt(Vector2 treePos, float targetZoom) {
      // Only starts a flight; whether the window is open is not checked here.
      FlyTo(treePos, targetZoom);
    }

    void FlyTo(Vector2 treePos, float targetZoom) {
      flyTo = treePos;
      // Whatever zoom is asked for, the flight lands within [MinZoom, MaxZoom].
      flyZoom = Mathf.Clamp(targetZoom, MinZoom, MaxZoom);
      flying = true;
      zooming = false;
    }

    /// <summary>
    /// Frame-rate independent ease toward the fly target: exp-decay over ~160ms, snapping
    /// once converged (center and zoom land together).
    /// </summary>
    void TickFly() {
      // Badge fades run every frame, before the early return, so they animate even when no flight
      // is in progress.
      TickBadges();
      if (!flying || content == null) { return; }
      // Exponential ease with dt capped by HeadBgY: at dt = 0.016, rate = 1 - e^-0.096 ≈ 0.092, so
      // each frame closes about 9% of the remaining gap, whatever the frame rate.
      float rate = 1f - Mathf.Exp(-6f * Mathf.Min(HeadBgY, UnityEngine.Time.unscaledDeltaTime));
      zoom = Mathf.Lerp(zoom, flyZoom, rate);
      // The picker panel and the class plates take room below, so the target is shifted up by half of it.
      Vector2 want = -flyTo * zoom + new Vector2(PathClassPanelShift,
          pathPicker != null ? (pathPicker.sizeDelta.y + 96f + PathClassPlateHeight) * 0.5f : 0);
      content.localScale = Vector3.one * zoom;
      content.anchoredPosition = Vector2.Lerp(content.anchoredPosition, want, rate);
      // Snaps once zoom is within 0.3% of the target (0.00315 at zoom 1.05) and the pan is within
      // 2 units (squared distance under 4), so the ease has a definite end.
      if (Mathf.Abs(zoom - flyZoom) < flyZoom * 0.003f && (content.anchoredPosition - want).sqrMagnitude < 4f) {
        zoom = flyZoom;
        content.localScale = Vector3.one * zoom;
        content.anchoredPosition = want;
        flying = false;
      }
      // Keeps zoomTarget equal to the eased zoom while the flight runs.
      zoomTarget = zoom;
      ClampPan();
      cullDirty = true;  // The visible window moved: the node pool's membership is due.
    }

    /// <summary>Why a node is muted: asleep under the ravens' nest, or silenced by the choir.</summary>
    string MutedBy(Node n) {
      // With no bound state, or any node not asleep under the nest, the choir text is returned.
      return bound != null && RavenTree.Sleeps(bound, n)
          ? L.Id("ui.tree.raven-nest-sleeps", "Asleep under the ravens' nest: this node gives nothing while the nest stands over it.")
          : L.Id("ui.jewel.choir-muted", "Silenced by the Choir of the Unburied");
    }

    // --- Ravens ------------------------------------------------------------------------
    /// <summary>Row → which ravens' pick it drives.</summary>
    enum RavenAct { Path }
    /// <summary>
    /// The ravens' rows in the tooltip: send them along the shortest road to this node,
    /// with the count of nodes still to take on it.
    /// </summary>
    void AddRavenRows(Node n) {
      // Cleared before the early returns, so raven rows left from a previous node can never be
      // pressed.
      ravenRows.Clear();
      if (craftMode || bound == null || n == null || ClassTrees.IsClassNode(n)) {
        return;  // ...Off-tree and the class medals send nothing.
      }
      // The node must be the very instance stored in Tree.Nodes under its id; a different object
      // with the same id is rejected.
      if (!Tree.Nodes.TryGetValue(n.Id, out Node orig) || orig != n) { return; }
      if (RavenTree.PathOffered(bound, n)) {
        List<string> road = RavenTree.PathTo(bound, n);
        string note;
        // A null road means no route exists, and the row says so instead of giving a count.
        if (road == null) {
          note = RavenTree.NoRoad + ".";
        } else {
          int take = 0;
          // Counts only the road nodes not yet allocated: a 5-node road with 2 allocated gives 3.
          foreach (string r in road) { if (!bound.Allocated.Contains(r)) { take++; } }
          note = string.Format(L.Id("ui.tree.raven-path-text", "The ravens fly to this keystone and mark the shortest road to it, {0} nodes to take. Nodes on the marked road can be allocated without an allocated neighbour, for points as usual. A new flight replaces the old road; nodes of the old road left without a road are refunded."), take);
        }
        // rowsOf.Count is read before the Add below, so it is the index of the row about to be
        // added; RavenPick matches presses on this index.
        ravenRows.Add((rowsOf.Count, RavenAct.Path, n.Id));
        rowsOf.Add((L.Id("ui.tree.raven-path", "Send the ravens"), note, RowPick.Free));
      }
    }
    /// <summary>The nest socket's own line: how much the nest holds, and what a jewel in it gets.</summary>
    string RavenSocketNote(Node n) {
      // Any node that is not a nest socket gets an empty note.
      if (bound == null || n == null || !RavenTree.IsNestSocket(n.Id)) { return ""; }
      // A Cap of int.MaxValue means no limit, so only the held count is shown, without "of N".
      string note = RavenTree.Cap == int.MaxValue
          ? string.Format(L.Id("ui.tree.raven-nest-socket-note-free", "A socket of the ravens' nest, in place of a mastery notable. Allocated in the nest: {0}."), RavenTree.NestHeld(bound))
          : string.Format(L.Id("ui.tree.raven-nest-socket-note", "A socket of the ravens' nest, in place of a mastery notable. Allocated in the nest: {0} of {1}."), RavenTree.NestHeld(bound), RavenTree.Cap);
      float eff = RavenTree.JewelEffect(bound.Owner);
      // eff is a fraction: 0.25 shows as 25%.
      if (eff > 0) { note += " " + string.Format(L.Id("ui.tree.raven-nest-socket-effect", "A jewel socketed here has {0}% increased effect."), Mathf.RoundToInt(eff * 100f)); }
      if (RavenTree.NoUniques(bound.Owner)) {
        note += " " + L.Id("ui.tree.raven-nest-socket-no-uniques", "Unique jewels cannot be socketed here.");
      }
      return "<i><color=#a6a18a>" + note + "</color></i>";
    }
    /// <summary>A raven row's press: find its target again by the hovered id.</summary>
    bool RavenPick(int idx) {
      // Returning false leaves the press for other handling.
      if (tipNode == null || bound == null || craftMode) { return false; }
      foreach ((int idx, RavenAct a, string id) e in ravenRows) {
        // Both the row index and the hovered node id must match, so a row recorded for a different
        // node never fires.
        if (e.idx != idx || e.id != tipNode.Id) { continue; }
        Node n = tipNode;
        if (e.a == RavenAct.Path) { SendRavens(n); }
        HideTooltip();
        return true;
      }
      return false;
    }
    void Say(string s) => Player.m_localPlayer?.Message(MessageHud.MessageType.Center, s);

    /// <summary>The checker's own mode: on from the node's first click until it resolves.</summary>
    internal bool NestPicking => nestNode != null && bound != null && !craftMode;
    /// <summary>Whether a ravens' nest pick is pended.</summary>
    int NestPendingCount => NestPicking ? 1 : 0;
    /// <summary>Whether the place is down for the pending nest pick.</summary>
    internal bool TestNestSet => nestSet;
    /// <summary>Where the pending nest's checker would rest -- the test's resting-place read.</summary>
    internal Vector2 TestNestPendAt => nestPendAt;

    /// <summary>Whether the class node carries the ravens' nest.</summary>
    static bool IsNestNode(ClassTrees.ClassNode cn) =>
        cn?.Node?.Mods != null && cn.Node.Mods.Exists(m => m.Key == Stat.FlockNest);

    /// <summary>
    /// The nest node's click: a left click starts the two-step pick (place the nest, then
    /// «Apply»); a right click on the node with its pick pending drops the pick.
    /// </summary>
    bool NestNodeClicked(ClassTrees.Def d, ClassTrees.ClassNode cn, bool right) {
      // Anything other than the nest node returns false, so the caller's normal toggle handles it,
      // as TestClassClick does.
      if (!IsNestNode(cn) || bound == null || craftMode) { return false; }
      Player p = Player.m_localPlayer;
      // choice is true when the player already holds this class node.
      bool choice = ClassTrees.Choices(p, d).Contains(cn.Local);
      if (right) {
        // A right click drops the pick only on the node it is pending on; any other right click is
        // passed on.
        if (NestPicking && nestNode == cn) {
          DropNestPick();
          Sfx.Unpick();
          Model.Changed();
          return true;
        }
        return false;
      }
      // A repeated left click on the pending node is swallowed, so the spot already placed is
      // kept.
      if (NestPicking && nestNode == cn) { return true; }
      // A held node whose nest already stands is passed on to the normal handling.
      if (choice && RavenTree.NestOn(bound)) { return false; }
      if (!choice && ClassTrees.Check(p, d, cn, ClassTrees.Choices(p, d)) != ClassTrees.Can.Yes) {
        return false;  // ...An unclaimed node still needs its own road.
      }
      nestDef = d;
      nestNode = cn;
      // nestTake marks an unclaimed node, which ApplyNestPick must toggle on before it places the
      // nest.
      nestTake = !choice;
      // Every new pick starts with no spot, so the tree must be clicked again.
      nestSet = false;
      Sfx.Pick();
      Model.Changed();
      return true;
    }
    /// <summary>
    /// A click on the tree while a nest pick is pending: the mouse's place is the checker's spot.
    /// With no pick pending it does nothing.
    /// </summary>
    internal bool NestFieldClick() {
      if (!NestPicking) { return false; }
      // Each click moves the spot; it is not fixed until ApplyNestPick runs.
      nestPendAt = CursorOnTree();
      nestSet = true;
      Sfx.Apply();
      RefreshConfirmBar();
      return true;
    }

    /// <summary>The test's press on a class node: the nest node first, then the node's toggle.</summary>
    internal bool TestClassClick(ClassTrees.Def d, ClassTrees.ClassNode cn, bool right) {
      if (NestNodeClicked(d, cn, right)) { return true; }
      // Proceeds only when held-ness equals right: a left click takes an unheld node, a right
      // click gives back a held one.
      if ((ClassTrees.Choices(Player.m_localPlayer, d).Contains(cn.Local)) != right) { return false; }
      bool took = ClassTrees.Toggle(d, cn);
      if (took) { Refresh(); }
      return took;
    }
    internal int TestPendingChanges => PendingChanges;
    /// <summary>A headless press at a given tree spot, the way an off-node LMB lands.</summary>
    internal bool TestNestClickAt(Vector2 at) {
      if (!NestPicking) { return false; }
      // Same effect as NestFieldClick, with the spot given directly and no sound.
      nestPendAt = at;
      nestSet = true;
      RefreshConfirmBar();
      return true;
    }
    /// <summary>Where the mouse stands on the tree, in the nest field's own coordinates.</summary>
    Vector2 CursorOnTree() {
      RectTransform parent = RavenLayer();
      if (parent == null) { return Vector2.zero; }
      // A null camera is what Unity expects for a screen-space overlay canvas.
      RectTransformUtility.ScreenPointToLocalPointInRectangle(parent, Input.mousePosition, null, out Vector2 local);
      // Subtracting the rect centre gives centre-relative coordinates, matching the
      // centre-anchored n.Pos placement used in SleepMarks.
      return local - parent.rect.center;
    }
    void DropNestPick() {
      nestDef = null;
      nestNode = null;
      nestTake = false;
      nestSet = false;
      ClearNestPreview();
    }
    bool ApplyNestPick() {
      // With nothing pending, applying has nothing to do and counts as success.
      if (!NestPicking) { return true; }
      if (!nestSet) {
        Say(L.Id("ui.tree.raven-nest-place-first", "Choose a place for the ravens' nest on the tree first"));
        return false;
      }
      // The pending values are copied before DropNestPick clears them.
      ClassTrees.Def d = nestDef;
      ClassTrees.ClassNode cn = nestNode;
      Vector2 at = nestPendAt;
      bool take = nestTake;
      DropNestPick();
      // If taking the node fails, the pick is already dropped and no nest is placed.
      if (take && !ClassTrees.Toggle(d, cn)) { return false; }
      // The nest is placed only after the node is held.
      RavenTree.Place(bound, at);
      Model.DropOrphanPending();
      RefreshClassTree();
      return true;
    }
    /// <summary>The pending line for the nest checker.</summary>
    string NestPendingLine() {
      if (!NestPicking) { return ""; }
      return L.Id("ui.tree.raven-nest-pending", "Ravens' nest") + ": <color=#B9D393>" +
          (nestSet ? L.Id("ui.tree.raven-nest-pending-set", "placed") : L.Id("ui.tree.raven-nest-pending-pick", "click the tree")) + "</color>";
    }
    /// <summary>The footer while the nest's pick is pended at this node.</summary>
    string NestPickFoot(ClassTrees.ClassNode cn) {
      // Returns null for every other node, so the caller can use its usual footer.
      if (!NestPicking || nestNode != cn) { return null; }
      return L.Id("ui.tree.raven-nest-pick", "LMB on the tree sets the ravens' nest, LMB elsewhere moves it. «Apply» takes the node and keeps the nest where it stands; after that it moves only by giving the node back. «Cancel» drops both.");
    }

    /// <summary>How many socket plates the nest preview holds.</summary>
    internal int TestNestGhostSockets => nestGhostSockets.Count;
    /// <summary>Pick teardown: every nest preview prop with it.</summary>
    void ClearNestPreview() {
      // A null node list empties the whole ghostSleep pool.
      SleepMarks(null, ghostSleep);
      if (nestGhost != null) { Destroy(nestGhost.gameObject); }
      nestGhost = null;
      // NaN makes every equality test against a real position fail.
      nestGhostAt = new Vector2(float.NaN, float.NaN);
      foreach (Image[] sl in nestGhostSockets.Values) {
        foreach (Image i in sl) { if (i != null) { Destroy(i.gameObject); } }
      }
      nestGhostSockets.Clear();
    }
    static Sprite SleepFeather() {
      // Created on first use and then cached in the static field.
      return sleepFeather != null ? sleepFeather : (sleepFeather = Sprite.Create(ClassAmbience.Feather,
          new Rect(0, 0, ClassAmbience.Feather.width, ClassAmbience.Feather.height), new Vector2(0.5f, 0.5f), 100f));
    }
    /// <summary>
    /// The sleep marks over the given nodes, kept in the pool by node id: marks for new nodes
    /// are made, marks for nodes no longer listed are destroyed.
    /// </summary>
    void SleepMarks(List<Node> nodes, Dictionary<string, Image[]> pool, string prefix = null) {
      HashSet<string> live = new();
      // With no raven layer, no marks are made, and every pooled mark is destroyed by the sweep
      // below.
      if (nodes != null && RavenLayer() != null) {
        foreach (Node n in nodes) {
          live.Add(n.Id);
          // Existing marks are kept as they are, not moved or rebuilt.
          if (pool.ContainsKey(n.Id)) { continue; }
          // ...A dim backplate, a hole plate above it and the feather on top; none of them
          // takes raycasts.
          float sz = TreeStyle.Size(n.Size);
          Image rim = UiKit.Image(RavenLayer(), prefix + "Dim_" + n.Id, SocketBack, new Color(0.02f, 0.02f, 0.05f, 0.62f));
          UiKit.Rect(rim.gameObject, new Vector2(0.5f, 0.5f), n.Pos, Vector2.one * (sz * 1.08f));
          Image plate = UiKit.Image(RavenLayer(), prefix + "Hole_" + n.Id, SocketBack, new Color(0.06f, 0.07f, 0.10f, 1f));
          UiKit.Rect(plate.gameObject, new Vector2(0.5f, 0.5f), n.Pos, Vector2.one * (sz * 0.74f));
          Image feather = UiKit.Image(RavenLayer(), prefix + "Feather_" + n.Id, SleepFeather(), new Color(0.92f, 0.90f, 1f, 1f));
          UiKit.Rect(feather.gameObject, new Vector2(0.5f, 0.5f), n.Pos, new Vector2(sz * 0.20f, sz * 0.8f));
          // Tilt is -35 plus the id's stable hash mod 21, so it lies between -55 and -15 degrees
          // and stays the same for an id across runs.
          feather.rectTransform.localEulerAngles = new Vector3(0, 0, -35f + (n.Id.GetStableHashCode() % 21));
          feather.raycastTarget = plate.raycastTarget = rim.raycastTarget = false;
          pool[n.Id] = new[] { rim, plate, feather };
        }
      }
      // Iterates over a copy of the keys, because removing from the dictionary while enumerating
      // it would throw.
      foreach (string id in new List<string>(pool.Keys)) {
        if (live.Contains(id)) { continue; }
        foreach (Image i in pool[id]) { if (i != null) { Destroy(i.gameObject); } }
        pool.Remove(id);
      }
    }
    void TickNestSleep() {
      // With no nest, the marks are cleared and the signature reset to -1, so the next placement
      // recomputes them.
      if (!RavenTree.NestOn(bound)) {
        if (nestSleep.Count > 0) { SleepMarks(null, nestSleep); }
        nestSleepAt = -1;
        return;
      }
      // Recomputed only when the node count or the nest's centre changes.
      int sig = Tree.Nodes.Count;
      // Returns early when the node count and the nest centre both match the last pass.
      if (nestSleepAt == sig && nestSleepCentre == RavenTree.NestAt) { return; }
      nestSleepAt = sig;
      nestSleepCentre = RavenTree.NestAt;
      List<Node> sleep = new();
      foreach (Node n in Tree.Nodes.Values) {
        // Class nodes and the nest sockets never get sleep marks.
        if (n != null && !ClassTrees.IsClassNode(n) && !RavenTree.IsNestSocket(n.Id) && RavenTree.Sleeps(bound, n)) { sleep.Add(n); }
      }
      SleepMarks(sleep, nestSleep, "NestSleep_");
    }
    List<Node> NestWouldTake(Vector2 at) {
      // A hypothetical muting nest area at the given spot, with the nest's radius and bound to the
      // current state.
      TreeAreas.Area a = new TreeAreas.Area { Kind = TreeAreas.Kind.Nest, Center = at, Radius = RavenTree.Radius, Mutes = true, Pr = bound };
      List<Node> take = new();
      foreach (Node n in Tree.Nodes.Values) {
        // Only mastery notables count, and class nodes and skeleton nodes are excluded.
        if (n != null && n.IsMasteryNotable && !ClassTrees.IsClassNode(n) && !TreeAreas.Skeleton(n) && TreeAreas.Affects(a, n)) { take.Add(n); }
      }
      return take;
    }
  }
}
