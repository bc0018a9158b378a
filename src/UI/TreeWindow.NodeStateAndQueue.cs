/*
 * Keeps the tree window's map tiles and node objects in step with the view, and holds the player's
 * pending edits. Cull compares each tile with the padded view and either hides it, shows it, or
 * queues it in toWake. TickTiles and TickWakeNodes then turn queued tiles and parked nodes on
 * within a per-frame time budget, and visibleDirty tells RebuildVisibleLists to redo the pulsing
 * list. Pending edits live in pendingAdd, pendingChoice, refundSel, refundOpt and switchOpt, which
 * NodeClicked, Queue, ToggleGate and QueueWithChoice change. RootedAfterPending and
 * GatesAfterPending work out, with a per-frame cache, which nodes and gates those edits leave
 * linked, and the phantom set holds a loaded build code for comparison.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;

namespace PassiveTree.UI
{
  public partial class TreeWindow : MonoBehaviour, IWikiHost, IClassTreeHost
  {
    /// <summary>
    /// Hiding a tile happens at once; showing happens at once only when force is set, otherwise the
    /// tile joins toWake for TickTiles to turn on over later frames.
    /// </summary>
    void Cull(bool force)
    {
      if (content == null || tileList.Count == 0) return;
      var r = VisibleWorld();
      var pad = TileSize;
      // The view grows by one tile on every side, so with TileSize 256 a 1000-wide view becomes a
      // 1512-wide rect.
      r = new Rect(r.x - pad, r.y - pad, r.width + pad * 2f, r.height + pad * 2f);
      // Unless forced, the pass is skipped while x, y and width each differ from the last cull by
      // under a quarter tile, e.g. under 64 units for TileSize 256; a zero lastCull.width makes
      // the pass run.
      if (!force && lastCull.width > 0f
          && Mathf.Abs(r.x - lastCull.x) < TileSize * 0.25f
          && Mathf.Abs(r.y - lastCull.y) < TileSize * 0.25f
          && Mathf.Abs(r.width - lastCull.width) < TileSize * 0.25f) return;
      // TickTiles drops queued tiles that no longer overlap this rect.
      lastCull = r;

      var changed = false;
      for (var i = 0; i < tileList.Count; i++)
      {
        var t = tileList[i];
        if (!Alive(t)) continue;
        var wantOn = t.Bounds.Overlaps(r);
        if (wantOn == t.On) continue;
        if (!wantOn)
        {
          t.Show(false);
          // Keeps toWake limited to tiles that still want to show.
          toWake.Remove(t);
          changed = true;
        }
        else if (force)
        {
          t.Show(true);
          DetailUp(t);
          if (t.Dirty) PaintTile(t);
          changed = true;
        }
        else if (!toWake.Contains(t)) toWake.Add(t);
      }
      // Tiles only queued do not set changed; TickTiles marks the lists dirty as it turns each one
      // on.
      if (changed) visibleDirty = true;
    }

    // Number of parked nodes still waiting.
    internal int TestAsleep => asleep.Count;

    // node objects left hidden, woken a few per frame
    void TickWakeNodes()
    {
      // Nothing runs while a build is in progress or while the window's root object is inactive in
      // the hierarchy.
      if (asleep.Count == 0 || Building || root == null || !root.activeInHierarchy) return;

      // a larger budget while the window is open, a small one otherwise
      var budget = IsOpen ? BuildMsWatching : 4.0;
      nodeWakeClock.Restart();
      var done = 0;
      // The done == 0 test keeps the loop going past the budget until one node is activated; null
      // or already active entries are dropped without counting toward it.
      while (asleep.Count > 0 && (done == 0 || nodeWakeClock.Elapsed.TotalMilliseconds < budget))
      {
        var go = asleep[asleep.Count - 1];
        asleep.RemoveAt(asleep.Count - 1);
        if (go == null || go.activeSelf) continue;
        go.SetActive(true);
        done++;
      }
      // once every node is awake, the visible lists are rebuilt
      if (asleep.Count == 0) visibleDirty = true;
    }

    /// <summary>
    /// Drains toWake from its end, turning on at least two tiles per call and then more until 3 ms
    /// have passed; a tile that died, is already on, or no longer overlaps lastCull is discarded
    /// without counting.
    /// </summary>
    void TickTiles()
    {
      var turned = 0;
      wakeClock.Restart();
      while (toWake.Count > 0 && (turned < 2 || wakeClock.Elapsed.TotalMilliseconds < 3.0))
      {
        var t = toWake[toWake.Count - 1];
        toWake.RemoveAt(toWake.Count - 1);
        if (!Alive(t) || t.On || !t.Bounds.Overlaps(lastCull)) continue;
        var before = wakeClock.Elapsed.TotalMilliseconds;
        t.Show(true);
        DetailUp(t);
        if (t.Dirty) PaintTile(t);
        TestWoken++;
        // Keeps the slowest single wake seen, timed from just before Show to after any repaint.
        TestWakeMaxMs = Math.Max(TestWakeMaxMs, wakeClock.Elapsed.TotalMilliseconds - before);
        turned++;
        visibleDirty = true;
      }
    }

    /// <summary>
    /// tiles is the whole list including dead entries, while on and trimmed count live tiles only;
    /// queued is the current toWake length.
    /// </summary>
    internal (int tiles, int on, int queued, int trimmed) TestTiles()
    {
      var on = 0;
      var trimmed = 0;
      foreach (var t in tileList)
      {
        if (!Alive(t)) continue;
        if (t.On) on++;
        // a tile whose links or nodes are still off counts as trimmed
        if (!t.Links_.activeSelf || !t.Nodes_.activeSelf) trimmed++;
      }
      return (tileList.Count, on, toWake.Count, trimmed);
    }

    internal void TestFit() => FitToScreen();

    // tiles still wearing a LoD they no longer want; counted on the tiles so a
    // tile that does not exist cannot count as correct
    internal int TestStaleTiles() => tileList.Count(t => Alive(t) && t.On && t.Lod != lod);

    internal void TestZoom(float factor) => ZoomBy(factor);

    /// <summary>
    /// visibleDirty is cleared first, then pulsing is rebuilt from the nodes of live, shown tiles
    /// whose Breathes flag is set, so nodes on hidden tiles are left out.
    /// </summary>
    void RebuildVisibleLists()
    {
      visibleDirty = false;
      pulsing.Clear();
      for (var i = 0; i < tileList.Count; i++)
      {
        var t = tileList[i];
        if (!Alive(t) || !t.On) continue;
        for (var k = 0; k < t.Nodes.Count; k++)
          if (t.Nodes[k].Breathes) pulsing.Add(t.Nodes[k]);
      }
    }

    public static bool TypingInSearch => Instance != null && IsOpen && Instance.searchFocused;

    bool TwoStepNode(Node n) => Progress.TwoStep(n);
    /// <summary>
    /// In craft mode ids resolve through CraftNodeOf, otherwise through the main tree; a null id
    /// gives null in both.
    /// </summary>
    Node NodeById(string id) => id == null ? null : (craftMode ? CraftNodeOf(id) : (Tree.Nodes.TryGetValue(id, out var n) ? n : null));
    /// <summary>
    /// These helpers read the craft state in craft mode and the bound progress otherwise; OptBought
    /// and HeldChoice give false and -1 when the state they read is null.
    /// </summary>
    bool OptBought(string id) => craftMode ? (Craft?.HasBoughtOption(id) ?? false) : (bound != null && bound.HasBoughtOption(id));
    int HeldChoice(string id) => craftMode ? (Craft?.ChoiceOf(id) ?? -1) : (bound?.ChoiceOf(id) ?? -1);
    bool HeldNow(string id) => craftMode ? craftTaken.Contains(id) : (bound != null && bound.IsAllocated(id));

    /// <summary>
    /// For a bought option not being refunded, the pending switch target wins over the held choice;
    /// otherwise a pending pick on a two-step node is lit; -1 when neither applies or no progress
    /// is bound.
    /// </summary>
    public int LitChoice(string id)
    {
      if (bound == null) return -1;
      if (OptBought(id) && !refundOpt.Contains(id) && !refundSel.Contains(id)) return SwitchChoiceOf(id) >= 0 ? SwitchChoiceOf(id) : HeldChoice(id);
      return pendingChoice.TryGetValue(id, out var pc) && TwoStepNode(NodeById(id)) ? pc : -1;
    }

    /// <summary>
    /// Same cases as LitChoice, as a yes or no.
    /// </summary>
    public bool MasteryLit(string id) => bound != null
      && ((OptBought(id) && !refundOpt.Contains(id) && !refundSel.Contains(id))
          || (pendingChoice.ContainsKey(id) && TwoStepNode(NodeById(id))));

    // optional-effect picks still to spend; a turn back at an already-paid one is the mind changing, not pending
    internal int OptionPendingDelta()
    {
      if (bound == null) return 0;
      var d = 0;
      // Each pick on an unbought two-step node adds one, while negative values such as the -2 gate
      // marker add nothing; each bought option being refunded takes one, and an id in both refund
      // sets is skipped in the first refund loop so it is subtracted once. Example: two fresh
      // picks and one refunded option give 1.
      foreach (var kv in pendingChoice)
        if (kv.Value >= 0 && TwoStepNode(NodeById(kv.Key)) && !OptBought(kv.Key)) d++;
      foreach (var id in refundOpt)
        if (!refundSel.Contains(id) && OptBought(id)) d--;
      foreach (var id in refundSel)
        if (OptBought(id)) d--;
      return d;
    }

    // an effect still at pick whose node was started in an earlier session
    int OptionBuysOnHeld()
    {
      if (bound == null) return 0;
      var n = 0;
      // Counts picks on two-step nodes already held and not queued now, i.e. choices bought on a
      // node taken earlier.
      foreach (var kv in pendingChoice)
        if (HeldNow(kv.Key) && !pendingAdd.Contains(kv.Key) && TwoStepNode(NodeById(kv.Key))) n++;
      return n;
    }

    // what those effects actually cost, one each
    internal int RefundOptCost(System.Collections.Generic.ICollection<string> ids)
    {
      if (bound == null) return 0;
      var n = 0;
      // Refunded options listed in ids are left out; three bought refunds, one of them in ids,
      // with an OptionCost of 2 give 4.
      foreach (var id in refundOpt) if (!ids.Contains(id) && OptBought(id)) n++;
      return n * Progress.OptionCost;
    }

    public bool IsPending(string id) => pendingAdd.Contains(id);

    /// <summary>
    /// In craft mode an entry whose View is null counts as not found.
    /// </summary>
    bool TryView(string id, out NodeView v)
    {
      if (craftMode)
      {
        v = craftViews.TryGetValue(id, out var c) ? c.View : null;
        return v != null;
      }
      return views.TryGetValue(id, out v);
    }

    /// <summary>
    /// Each branch returns once it handles the click, so an earlier case hides later ones: nest
    /// field, respec, quick actions, jewel carrying, sockets, then left or right node edits.
    /// </summary>
    public void NodeClicked(Node n, bool left, bool right)
    {
      if (n == null || bound == null || (!left && !right)) return;

      var model = Model;
      FocusSearch(false);
      UnpinTooltip();
      if (left && NestFieldClick()) return;

      if (RespecMode)
      {
        if (left) ToggleRefund(n);
        ShowTooltip(n);
        return;
      }

      if (QuickHeld)
      {
        if (left && QuickBuy(n)) { ShowTooltip(n); return; }
        if (right && QuickRefund(n)) { ShowTooltip(n); return; }
      }

      // A right click while a jewel is carried, or inside the swallowRightUntil window, only drops
      // the jewel and clears the window instead of editing the node.
      if (right && (CarryingJewel || Time.unscaledTime < swallowRightUntil))
      {
        swallowRightUntil = 0f;
        if (CarryingJewel) DropCarried();
        ShowTooltip(n);
        return;
      }

      // Socket actions apply only to sockets held now, not merely queued or marked for refund.
      if (IsSocket(n) && model.IsHeld(n.Id) && !IsPending(n.Id) && !refundSel.Contains(n.Id))
      {
        if (left && CursorHasJewel) { PlaceIntoSocket(n); return; }
        if (right && !CursorHasJewel && Jewels.In(n.Id) != null) { LiftFromSocket(n); return; }
      }

      if (left)
      {
        if (n.Size == NodeSize.Portal)
        {
          FlashPortals(false);
          // A held portal only shows its tooltip, after the portal flash is turned off.
          if (model.IsHeld(n.Id)) { ShowTooltip(n); return; }
        }
        if (TwoStepNode(n))
        {
          var sh = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
          // Shift on a held two-step node with a bought option marks a switch to the next option;
          // otherwise a held or queued one pins the tooltip, where the option is picked, and an
          // unheld one is queued.
          if (model.IsHeld(n.Id) && OptBought(n.Id) && sh) { MarkSwitchNext(n); model.Changed(); ShowTooltip(n); return; }
          if (model.IsHeld(n.Id) || IsPending(n.Id)) { PinTooltip(n); return; }
          Queue(n);
          ShowTooltip(n);
          return;
        }
        if (IsPending(n.Id))
        {
          // Clicking a queued node unqueues it through Queue, except a mastery with options left,
          // which pins the tooltip instead.
          if (n.IsMastery && !NothingToChoose(n)) { PinTooltip(n); return; }
          Queue(n);
          ShowTooltip(n);
          return;
        }
        if (refundSel.Contains(n.Id))
        {
          ToggleRefund(n);
          ShowTooltip(n);
          return;
        }
        // Removing the id from refundOpt cancels a pending option refund in the same step.
        if (refundOpt.Remove(n.Id))
        {
          Sfx.Pick();
          model.Changed();
          ShowTooltip(n);
          return;
        }
        var shift = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
        if (n.IsMastery && model.IsHeld(n.Id))
        {
          if (shift) { MarkSwitchNext(n); model.Changed(); ShowTooltip(n); return; }
          PinTooltip(n);
          return;
        }
        // A travel node takes the option a queued travel node already took, matched by SameOption,
        // if that option is free and the node can be queued.
        if (!craftMode && n.Size == NodeSize.Travel && n.Options != null && SessionTravelChoice(n, out var scb)
            && scb < n.Options.Count && !model.OptionTaken(n, scb, n.Id) && CanQueue(n))
        { QueueWithChoice(n, scb); ShowTooltip(n); return; }
        // A queueable mastery with options left waits for a pick in the pinned tooltip instead of
        // being queued bare.
        if (n.IsMastery && !NothingToChoose(n) && CanQueue(n))
        {
          PinTooltip(n);
          return;
        }
        Queue(n);
      }
      else if (right)
      {
        // Right click undoes in this order: a pending switch, then a pending option pick, then the
        // queued node, and only then marks a held node for refund.
        if (switchOpt.Remove(n.Id)) { Sfx.Unpick(); model.Changed(); }
        else if (TwoStepNode(n) && pendingChoice.Remove(n.Id)) { Sfx.Unpick(); model.Changed(); }
        else if (IsPending(n.Id)) Queue(n);
        else if (model.IsHeld(n.Id)) ToggleRefund(n);
      }
      ShowTooltip(n);
    }

    public bool CraftMode => craftMode;

    public Color NodeTint(Node n) => craftMode ? CraftNodeTint : Tree.BranchColor(n.Branch);

    public bool LooksHeld(string id)
    {
      // Outside craft mode a node looks held when the bound progress's area effects grant it.
      if (!craftMode) return bound != null && bound.AreaFx.Granted.Contains(id);
      return LooksHeldCraft(id);
    }

    /// <summary>
    /// Example: 5 available, 3 queued, extra cost 1 and 1 refund leave 2; refunded nodes give their
    /// points back here.
    /// </summary>
    int PendingPointsLeft => bound == null ? 0 : Model.Available - pendingAdd.Count - Model.ExtraPendingCost + refundSel.Count;

    int PendingChanges => pendingAdd.Count + refundSel.Count + pendingAreas.Count + refundOpt.Count
                          + OptionBuysOnHeld() + switchOpt.Count + NestPendingCount;

    /// <summary>
    /// Needs bound set; a node marked for refund counts as gone and a queued one as held.
    /// </summary>
    bool HeldAfterPending(string id) => (bound.IsAllocated(id) && !refundSel.Contains(id)) || pendingAdd.Contains(id);

    bool FreeGate(string id) => Tree.FreeGates && Tree.IsGate(id);

    /// <summary>
    /// A gate counts as started once any linked node other than root is held after pending edits.
    /// </summary>
    public bool GateStartedAfterPending(string g)
    {
      foreach (var l in Tree.Nodes[g].Links)
        if (l != "root" && HeldAfterPending(l)) return true;
      return false;
    }

    /// <summary>
    /// For a portal, any other portal that opens also counts, so portals behave as linked to one
    /// another.
    /// </summary>
    bool NeighbourTaken(Node n)
    {
      var links = n.Links;
      for (var i = 0; i < links.Count; i++)
        if (NeighbourOpens(links[i])) return true;
      if (n.Size == NodeSize.Portal)
      {
        var ps = Tree.Portals;
        for (var i = 0; i < ps.Count; i++)
          if (ps[i] != n.Id && NeighbourOpens(ps[i])) return true;
      }
      return false;
    }

    /// <summary>
    /// A free gate opens when a jewel gifted it, it is already started, or fewer gates than
    /// GateLimit are in use; any other neighbour must be expandable, held after pending edits and
    /// reachable from root.
    /// </summary>
    bool NeighbourOpens(string l) =>
      FreeGate(l) ? (bound.JewelGates.Contains(l) || GateStartedAfterPending(l) || GatesAfterPending() < bound.GateLimit)
                  : (TreeTraversal.CanExpand(l) && HeldAfterPending(l) && RootedAfterPending().Contains(l));

    /// <summary>
    /// Breadth-first search from root over Outgoing links of expandable nodes, also seeded with
    /// held oracle gates and gates pending opening.
    /// </summary>
    HashSet<string> RootedAfterPending()
    {
      var frame = Time.frameCount;
      var held = bound != null ? bound.Allocated.Count : 0;
      // The result is reused within one frame while the queued, refund and allocated counts are
      // unchanged; callers get the cached set itself, which MainDropOrphanPending copies before
      // adding to it.
      if (rootedPending != null && frame == rootedPFrame && pendingAdd.Count == rootedPAdd
          && refundSel.Count == rootedPRefund && held == rootedPHeld) return rootedPending;
      var seen = new HashSet<string> { "root" };
      var q = new Queue<string>();
      q.Enqueue("root");
      foreach (var g in NornOracle.Gates.Concat(pendingAdd.Where(GatePending)).ToList())
        if (HeldAfterPending(g) && seen.Add(g)) q.Enqueue(g);
      while (q.Count > 0)
      {
        var id = q.Dequeue();
        // Nodes missing from the tree or not expandable are reached but not expanded, so no path
        // passes through them.
        if (!Tree.Nodes.TryGetValue(id, out var n) || !TreeTraversal.CanExpand(n.Id)) continue;
        foreach (var l in TreeTraversal.Outgoing(n))
        {
          if (seen.Contains(l)) continue;
          // Free gates enter under the same rule as NeighbourOpens; other nodes must be held after
          // pending edits.
          var ok = FreeGate(l) ? (bound.JewelGates.Contains(l) || GateStartedAfterPending(l) || GatesAfterPending() < bound.GateLimit)
                               : HeldAfterPending(l);
          if (ok && seen.Add(l)) q.Enqueue(l);
        }
      }
      rootedPending = seen;
      rootedPFrame = frame;
      rootedPAdd = pendingAdd.Count;
      rootedPRefund = refundSel.Count;
      rootedPHeld = held;
      return seen;
    }

    /// <summary>
    /// Counts gates in use after pending edits, leaving out jewel-gifted ones; a free gate counts
    /// once started, any other once held. Cached per frame on the same counts as
    /// RootedAfterPending.
    /// </summary>
    public int GatesAfterPending()
    {
      var frame = Time.frameCount;
      var h = bound != null ? bound.Allocated.Count : 0;
      if (frame == gatesFrame && pendingAdd.Count == gatesPending && refundSel.Count == gatesRefund && h == gatesHeld) return gatesValue;
      var after = 0;
      var gifted = bound != null ? bound.JewelGates : null;
      foreach (var g in Tree.Gates)
        if (gifted == null || !gifted.Contains(g))
          if (FreeGate(g) ? GateStartedAfterPending(g) : HeldAfterPending(g)) after++;
      gatesFrame = frame;
      gatesPending = pendingAdd.Count;
      gatesRefund = refundSel.Count;
      gatesHeld = h;
      gatesValue = after;
      return after;
    }

    public bool CanQueue(Node n) => bound != null && Model.CanQueue(n);

    bool MainCanQueue(Node n)
    {
      // Each failed check returns false at once: already held or queued, no points left, a free
      // gate, or no chosen path.
      if (bound == null || bound.IsAllocated(n.Id) || pendingAdd.Contains(n.Id)) return false;
      if (PendingPointsLeft <= 0 || FreeGate(n.Id)) return false;
      var pathD = TreePaths.Chosen;
      if (pathD == null) return false;
      // with free gates: the chosen path's gate must come before any other start
      if (bound.GatesTaken == 0 && Tree.FreeGates)
      {
        // While no gate is taken, a node next to another gate that no jewel gifted is refused
        // unless it links the chosen path's gate or a neighbour is queued, or held other than
        // root.
        var starter = TreePaths.GateOf(pathD);
        var otherFreeStart = false;
        var accessPending = false;
        foreach (var l in n.Links)
        {
          if (Tree.IsGate(l) && l != starter && !bound.JewelGates.Contains(l)) otherFreeStart = true;
          if (pendingAdd.Contains(l) || bound.Allocated.Contains(l) && l != "root") accessPending = true;
        }
        if (otherFreeStart && !accessPending && !n.Links.Contains(starter)) return false;
      }
      // A non-mastery node with MasteryUnlocks needs at least one of them held after pending
      // edits.
      if (n.Size != NodeSize.Mastery && n.MasteryUnlocks != null
          && !n.MasteryUnlocks.Any(HeldAfterPending)) return false;
      // the site cannot hand over more nests than it has options for
      if (RavenTree.NestFull(bound, n.Id, pendingAdd.Contains)) return false;
      if (Progress.FreeAllocation) return true; // nothing to pay
      if (!Tree.FreeGates && Tree.IsGate(n.Id) && GatesAfterPending() >= bound.GateLimit) return false;
      // a free area's nodes need no linked neighbour
      if (TreeAreas.FreeAllocatable(bound, n)) return true;
      return NeighbourTaken(n);
    }

    internal int TestPendingCount => pendingAdd.Count;

    /// <summary>
    /// Toggles: a queued node is removed with its pick and queued nodes it leaves unlinked are
    /// dropped; otherwise it is added when CanQueue allows. Changed runs even when the add is
    /// refused.
    /// </summary>
    public void Queue(Node n)
    {
      var model = Model;
      if (pendingAdd.Remove(n.Id))
      {
        pendingChoice.Remove(n.Id);
        model.Queued(n.Id, false);
        model.DropOrphanPending();
        Sfx.Unpick();
        model.Changed();
        return;
      }
      // Outside craft mode nothing is queued before a path is chosen; the player gets a centred
      // message.
      if (!craftMode && TreePaths.Chosen == null)
      {
        Player.m_localPlayer?.Message(MessageHud.MessageType.Center, L.Id("ui.path.first", "Choose your path first"));
        return;
      }
      if (CanQueue(n)) { pendingAdd.Add(n.Id); model.Queued(n.Id, true); Sfx.Pick(); }
      model.Changed();
    }

    /// <summary>
    /// A pendingChoice of -2 marks a gate opening, and clicking a marked gate undoes it. A gate
    /// already queued as a plain node is only marked, without being queued again or rechecked.
    /// </summary>
    void ToggleGate(Node n)
    {
      var model = Model;
      if (GatePending(n.Id))
      {
        pendingAdd.Remove(n.Id);
        pendingChoice.Remove(n.Id);
        model.Queued(n.Id, false);
        model.DropOrphanPending();
        Sfx.Unpick();
        model.Changed();
        return;
      }
      if (!pendingAdd.Contains(n.Id))
      {
        if (TreePaths.Chosen == null)
        {
          Player.m_localPlayer?.Message(MessageHud.MessageType.Center, L.Id("ui.path.first", "Choose your path first"));
          return;
        }
        if (!NornOracle.CanOpen(bound, n, PendingPointsLeft))
        {
          // The message names the missing point when PendingPointsLeft is zero or less, otherwise
          // the untaken path start.
          Player.m_localPlayer?.Message(MessageHud.MessageType.Center,
            PendingPointsLeft <= 0 ? L.Id("ui.tree.norn-gate-no-point", "Opening a gate takes one point") : L.Id("ui.tree.norn-gate-start-first", "Take the start of your path first"));
          return;
        }
        pendingAdd.Add(n.Id);
        model.Queued(n.Id, true);
      }
      pendingChoice[n.Id] = -2;
      Sfx.Pick();
      model.Changed();
    }

    bool GatePending(string id) => pendingChoice.TryGetValue(id, out var c) && c == -2;

    /// <summary>
    /// The pick is written before the queue check and removed again if the node cannot be queued; a
    /// node already queued just has its pick replaced, with no sound.
    /// </summary>
    public void QueueWithChoice(Node n, int idx)
    {
      if (bound == null || idx < 0 || idx >= n.Options.Count || Model.OptionTaken(n, idx, n.Id)) return;
      pendingChoice[n.Id] = idx;
      var model = Model;
      if (!pendingAdd.Contains(n.Id))
      {
        if (!CanQueue(n))
        {
          pendingChoice.Remove(n.Id);
          return;
        }
        pendingAdd.Add(n.Id);
        model.Queued(n.Id, true);
        Sfx.Pick();
      }
      model.Changed();
    }

    public int PendingChoiceOf(string id) => pendingChoice.TryGetValue(id, out var v) ? v : -1;

    // same group a queued travel node took, and the matching choice of this one
    bool SessionTravelChoice(Node target, out int choice)
    {
      choice = -1;
      foreach (var pid in pendingAdd)
        if (Tree.Nodes.TryGetValue(pid, out var src) && src.Size == NodeSize.Travel && src.Options != null
            && pendingChoice.TryGetValue(pid, out var c) && c >= 0 && c < src.Options.Count)
        { choice = SameOption(src.Options[c], target.Options); return choice >= 0; }
      return false;
    }

    /// <summary>
    /// Matches first by the sorted Attrs.Canon mod keys, then by option name; mods B and A give key
    /// "A,B", equal to an option with mods A and B. Options without mods have a null key and match
    /// only by name.
    /// </summary>
    static int SameOption(NodeOption want, List<NodeOption> among)
    {
      string OptKey(NodeOption o) => (o?.Mods == null || o.Mods.Count == 0)
        ? null : string.Join(",", o.Mods.Select(m => Attrs.Canon(m.Key).ToString()).OrderBy(x => x));
      if (want == null || among == null) return -1;
      var key = OptKey(want);
      for (var k = 0; k < among.Count; k++)
        if (key != null && OptKey(among[k]) == key) return k;
      for (var k = 0; k < among.Count; k++)
        if (among[k] != null && among[k].Name == want.Name) return k;
      return -1;
    }

    /// <summary>
    /// True for a mastery with options when Model.OptionTaken reports every index taken.
    /// </summary>
    public bool NothingToChoose(Node n) =>
      bound != null && n.IsMastery && n.Options != null && n.Options.Count > 0
      && Enumerable.Range(0, n.Options.Count).All(i => Model.OptionTaken(n, i, null));

    /// <summary>
    /// Builds the choices as they will stand after pending edits: held choices overwritten by
    /// pending picks, refunded options set to -1 unless picked again, and held nodes minus refunds
    /// plus queued ones.
    /// </summary>
    bool MainOptionTaken(Node n, int index, string except = null)
    {
      var chosen = new Dictionary<string, int>(bound.Choices);
      foreach (var kv in pendingChoice) chosen[kv.Key] = kv.Value;
      foreach (var id in refundOpt) if (!pendingChoice.ContainsKey(id)) chosen[id] = -1;
      var held = bound.Allocated.Where(id => !refundSel.Contains(id)).Concat(pendingAdd).ToList();
      if (Masteries.Selected(n, index, held, chosen, except)) return true;
      // a switch still pending also counts as taken
      if (switchOpt.Count == 0) return false;
      // The second check adds pending switch targets, skipping nodes marked for refund, so both
      // the old and the new option of a switching node stay taken.
      foreach (var kv in switchOpt) if (!refundSel.Contains(kv.Key)) chosen[kv.Key] = kv.Value;
      return Masteries.Selected(n, index, held, chosen, except);
    }

    void DropOrphanPending() => Model.DropOrphanPending();

    /// <summary>
    /// Drops queued nodes that pending edits leave unlinked from root; does nothing under
    /// FreeAllocation, where no link is needed.
    /// </summary>
    void MainDropOrphanPending()
    {
      if (bound == null || pendingAdd.Count == 0 || Progress.FreeAllocation) return;
      // Copied because the set from RootedAfterPending is the cached one and is added to below.
      var rooted = new HashSet<string>(RootedAfterPending());
      var free = TreeAreas.FreeIds(bound, null);
      var queue = new Queue<string>();
      // a free-area node keeps its lit half even with no path to the root
      foreach (var id in bound.Allocated.Concat(pendingAdd))
        if (free.Contains(id) && !refundSel.Contains(id) && rooted.Add(id)) queue.Enqueue(id);
      while (queue.Count > 0)
      {
        if (!Tree.Nodes.TryGetValue(queue.Dequeue(), out var n) || !TreeTraversal.CanExpand(n.Id)) continue;
        // From free-area seeds the flood reaches only queued nodes of the same free set, through
        // Tree.Around.
        foreach (var l in Tree.Around(n))
          if (pendingAdd.Contains(l) && free.Contains(l) && rooted.Add(l)) queue.Enqueue(l);
      }
      // Iterates a copy because entries are removed from pendingAdd inside the loop.
      foreach (var id in new List<string>(pendingAdd))
      {
        if (rooted.Contains(id)) continue;
        // an opening in hand waits for the door rather than losing its rule
        if (GatePending(id) && NornOracle.CanOpen(bound, NodeById(id), 1)) continue;
        pendingAdd.Remove(id);
        pendingChoice.Remove(id);
      }
    }

    public static bool PhantomShown => phantom.Count > 0;

    // only while it stands apart from what is taken
    public static bool DiffShown => phantom.Count > 0 && phantomDiff;

    /// <summary>
    /// Phantom marking is off in craft mode and while the difference is hidden.
    /// </summary>
    public bool IsPhantom(string id) => !craftMode && phantomDiff && phantom.Contains(id);

    /// <summary>
    /// Dims nodes neither in the tracked build nor held.
    /// </summary>
    public bool DimForDiff(string id) =>
      !craftMode && phantomDiff && phantom.Count > 0 && !phantom.Contains(id) && bound != null && !bound.IsAllocated(id);

    /// <summary>
    /// Marks held nodes the tracked build lacks; root never counts.
    /// </summary>
    public bool IsSurplus(string id) =>
      !craftMode && phantomDiff && phantom.Count > 0 && id != "root" && !phantom.Contains(id)
      && bound != null && bound.IsAllocated(id);

    /// <summary>
    /// Turns the stored option key into an index on the node; -1 when no key was stored or the node
    /// is gone.
    /// </summary>
    public int PhantomChoiceOf(string id)
    {
      string key;
      return phantomOption.TryGetValue(id, out key) && Tree.Nodes.TryGetValue(id, out var n) ? BuildCode.OptionIndex(n, key) : -1;
    }

    public string CurrentBuildCode() => BuildCode.Of(bound, "", "");

    /// <summary>
    /// shown is set only when the code reads and at least one of its nodes exists here. A code that
    /// fails to read returns the error and leaves current tracking untouched, since clearing comes
    /// after TryRead.
    /// </summary>
    public string ShowBuildCode(string code, out bool shown)
    {
      shown = false;
      if (bound == null) return L.Id("ui.tree.the-tree-is-not-open", "The tree is not open yet.");
      BuildCode.Build b; string err;
      if (!BuildCode.TryRead(code, out b, out err)) return err;
      phantom.Clear(); phantomOption.Clear(); phantomMissing = 0; phantomBuild = null; phantomName = b.Name ?? "";
      PhantomCode = code ?? "";
      foreach (var id in b.Nodes)
        if (!Tree.Nodes.ContainsKey(id)) phantomMissing++; else phantom.Add(id);
      // Option picks are kept only for known mastery nodes whose key resolves to an option.
      foreach (var kv in b.Options)
        if (phantom.Contains(kv.Key) && Tree.Nodes[kv.Key].IsMastery && BuildCode.OptionIndex(Tree.Nodes[kv.Key], kv.Value) >= 0)
          phantomOption[kv.Key] = kv.Value;
      // With no known nodes the old tracking is already cleared and shown stays false.
      if (phantom.Count == 0) { Refresh(); return L.Id("ui.tree.this-tree-holds-none-of", "This tree holds none of the code's nodes."); }
      shown = true; phantomBuild = b;
      Sfx.Pick(); Refresh(); RefreshClassTree();
      return PhantomLine();
    }

    /// <summary>
    /// phantomDiff is reset to true here, so the next tracked build starts with the difference
    /// shown; ShowBuildCode leaves it as it is.
    /// </summary>
    public void ClearPhantom()
    {
      if (phantom.Count == 0) return;
      phantom.Clear(); phantomOption.Clear(); phantomMissing = 0; PhantomCode = ""; phantomBuild = null; phantomDiff = true;
      Sfx.Unpick(); Refresh(); RefreshClassTree();
    }

    // one line comparing the tracked build with what is taken
    public string PhantomLine()
    {
      if (bound == null || phantom.Count == 0) return "";
      // have counts build nodes held, take the ones still missing, drop the held nodes outside the
      // build, root excluded. Example: a 40-node build with 30 held and 4 points free gives to
      // take 10 and points fall short for 6.
      var have = phantom.Count(bound.IsAllocated);
      var take = phantom.Count - have;
      var drop = bound.Allocated.Count(id => id != "root" && !phantom.Contains(id));
      var parts = new List<string> { string.Format(L.Id("ui.tree.tracking-a-build-nodes", "Tracking a build: {0} nodes"), phantom.Count) };
      // With the difference hidden, only the node count is shown.
      if (!phantomDiff) { parts.Add(L.Id("ui.tree.difference-hidden", "difference hidden")); return string.Join("  ·  ", parts); }
      if (take > 0)
      {
        parts.Add(string.Format(L.Id("ui.tree.to-take", "to take {0}"), take));
        var shortBy = take - bound.AvailablePoints;
        if (shortBy > 0) parts.Add(string.Format(L.Id("ui.tree.points-fall-short-for", "points fall short for {0}"), shortBy));
      }
      if (drop > 0) parts.Add(string.Format(L.Id("ui.tree.to-drop", "to drop {0}"), drop));
      if (take == 0 && drop == 0) parts.Add(L.Id("ui.tree.matches", "matches"));
      if (phantomMissing > 0) parts.Add(string.Format(L.Id("ui.tree.not-in-this-tree", "not in this tree: {0}"), phantomMissing));
      var seat = PhantomSeat(false);
      if (seat.Length > 0) parts.Add(seat);
      return string.Join("  ·  ", parts);
    }

    /// <summary>
    /// Falls back to the unnamed label when the build has no name.
    /// </summary>
    string PhantomTitle() => string.Format(L.Id("ui.tree.tracking-name", "Tracking: {0}"), phantomName.Length > 0 ? phantomName : L.Id("ui.builds.unnamed", "Unnamed build"));
  }
}
