/*
 * Runs the tree window's commit cycle. Picks and refunds wait in pending sets until ApplyPending
 * checks the price and commits them in one guarded batch. Celebrate then queues the bought ids,
 * and TickConfirmation reveals them one at a time with an effect travelling along a link and a
 * sound. Quick buy and quick refund skip the queue and act on one node at once. Open builds the
 * canvas on first use, binds the current progress, hides matching root canvases of other mods and
 * may show the update prompt; Close undoes all of this and cancels anything pending. Demolish
 * resets every cached view and layer so the next Open builds from scratch.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using PassiveTree.Compat;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;
using UnityEngine.Rendering;
using UnityEngine.UI;

namespace PassiveTree.UI
{
    public partial class TreeWindow : MonoBehaviour, IWikiHost, IClassTreeHost
    {
        /// <summary>
        /// Builds the summary line for the phantom set: how many of its nodes are still to take,
        /// how many held nodes outside it (other than "root") would drop, and how many points are
        /// missing. Example: a phantom of 10 nodes with 6 already held and 3 points free gives take
        /// 4 and a shortfall of 1.
        /// </summary>
        private string PhantomStats()
        {
            if (bound == null || phantom.Count == 0) return "";
            int taken = phantom.Count(id => bound.IsAllocated(id));
            int take = phantom.Count - taken;
            int drop = bound.Allocated.Count(id => id != "root" && !phantom.Contains(id));
            // Wraps text in a rich-text colour tag made from the colour's RGB hex; alpha is
            // dropped.
            string Paint(Color c, string t) { return "<color=#" + ColorUtility.ToHtmlStringRGB(c) + ">" + t + "</color>"; }
            var parts = new List<string>();
            parts.Add(string.Format(L.Id("ui.tree.nodes-count", "{0} nodes"), phantom.Count));
            // With the difference turned off, only the node count is shown.
            if (!phantomDiff) { parts.Add(L.Id("ui.tree.difference-hidden", "difference hidden")); return string.Join("   ·   ", parts); }
            if (take > 0)
            {
                parts.Add(Paint(TreeStyle.DiffAddRing, string.Format(L.Id("ui.tree.to-take", "to take {0}"), take)));
                // The shortfall is shown only when the nodes to take cost more than the available
                // points.
                int d = take - bound.AvailablePoints;
                if (d > 0) parts.Add(string.Format(L.Id("ui.tree.points-fall-short-for", "points fall short for {0}"), d));
            }
            if (drop > 0) parts.Add(Paint(TreeStyle.DiffDropRing, string.Format(L.Id("ui.tree.to-drop", "to drop {0}"), drop)));
            // The gold match note needs both counts to be zero; the count of phantom ids missing
            // from this tree is still added after it.
            if (take == 0 && drop == 0) parts.Add(Paint(RefinedUI.Gold, L.Id("ui.tree.matches-your-tree", "matches your tree")));
            if (phantomMissing > 0) parts.Add(string.Format(L.Id("ui.tree.not-in-this-tree", "not in this tree: {0}"), phantomMissing));
            return string.Join("   ·   ", parts);
        }
        /// <summary>
        /// True while a bought id waits in the reveal queue; IsConfirming also stays true while the
        /// celebration effect still holds the id.
        /// </summary>
        public bool IsConfirmWaiting(string id) { return confirmationUnrevealed.Contains(id); }
        public bool IsConfirming(string id) { return confirmationUnrevealed.Contains(id) || confirmationVfx != null && confirmationVfx.Contains(id); }
        /// <summary>
        /// Commits everything queued: price check, nest pick, the model's commit, then celebration
        /// and messages. A refused price or a failed step only refreshes the confirm bar and leaves
        /// the queue as it was.
        /// </summary>
        private void ApplyPending()
        {
            // applyingBatch blocks re-entry while a commit is running; QuickBuy and QuickRefund
            // check it too.
            if (bound == null || applyingBatch) return;
            var model = Model;
            // The price check is skipped only in craft mode with CraftProgress.DebugInfinite set.
            if (!(craftMode && CraftProgress.DebugInfinite) && !bound.CanPay(PendingPrice()))
            {
                RefreshConfirmBar();
                return;
            }
            // The count is read before ApplyNestPick runs, so it holds the nest changes that were
            // pending at the start.
            int nestChanges = NestPendingCount;
            if (!ApplyNestPick())
            {
                RefreshConfirmBar();
                return;
            }
            // When the only pending changes were nest changes, the model commit is skipped and
            // only the apply sound and a repaint happen.
            if (nestChanges > 0 && PendingChanges == 0)
            {
                Sfx.Apply();
                model.Changed();
                RefreshConfirmBar();
                return;
            }
            // This snapshot of the queued adds is taken before the commit so the celebration can
            // be limited to nodes that were both queued and bought.
            var intended = new List<string>(pendingAdd);
            var bought = new List<string>();
            applyingBatch = true;
            int leftOver;
            try
            {
                // A failed commit returns before the pending sets are cleared, so the player can
                // try again.
                if (!model.Commit(bought)) { applyingBatch = false; RefreshConfirmBar(); return; }
                // Anything still in pendingAdd after the commit could not be reached; it is
                // counted for the message below and then dropped with the rest of the queue.
                leftOver = pendingAdd.Count;
                pendingAdd.Clear();
                pendingChoice.Clear();
                refundSel.Clear(); refundOpt.Clear();
                switchOpt.Clear();
            }
            finally { applyingBatch = false; }
            // Only ids that were both queued and bought are celebrated; a choice applied to an
            // already held node can add its id to bought but is filtered out here.
            var boughtSet = new HashSet<string>(bought);
            intended.RemoveAll(id => !boughtSet.Contains(id));
            model.Celebrate(intended);
            if (leftOver > 0)
                ((Character)Player.m_localPlayer)?.Message(
                    MessageHud.MessageType.Center,
                    string.Format(L.Id("ui.tree.not-taken-nothing-open-to", "Not taken: {0} - nothing open to reach it from."), leftOver));
            // Bought nodes get their sound from the reveal impact, so an empty batch, such as
            // refunds only, plays the generic apply sound here.
            if (bought.Count == 0) Sfx.Apply();
            // In respec mode ToggleRespec is called instead of model.Changed.
            if (respec) { ToggleRespec(); return; }
            model.Changed();
        }
        /// <summary>
        /// Applies the queue in a fixed order: option switches, option refunds, whole-node refunds,
        /// then adds, then choices on nodes already held. The first refund or switch that fails
        /// returns false and the later steps do not run; an add that cannot be made only stops the
        /// add loop.
        /// </summary>
        private bool MainCommit(List<string> bought)
        {
            if (!CommitSwitches()) return false;
            // Iterates a copy of refundOpt. An option whose node is also in refundSel is skipped
            // because the whole node is deallocated just below.
            foreach (string id in new List<string>(refundOpt))
            {
                if (refundSel.Contains(id)) continue;
                if (bound.HasBoughtOption(id) && !bound.DeallocateOption(id)) return false;
            }
            refundOpt.Clear();
            if (refundSel.Count > 0)
            {
                if (!bound.DeallocateSet(new List<string>(refundSel))) return false;
            }
            refundSel.Clear();
            // Each pass buys the first queued node that can be taken right now, so a node deep in
            // a branch waits until its parent is bought. Example: queued [C, B] where B links a
            // held node to C: pass 1 buys B, pass 2 buys C. spins caps the loop at count + 2
            // passes.
            int spins = pendingAdd.Count + 2;
            while (pendingAdd.Count > 0 && spins-- > 0)
            {
                string next = null;
                foreach (string id in pendingAdd)
                    if (GatePending(id) ? NornOracle.CanOpen(bound, NodeById(id), -1)
                                        : bound.CanAllocate(id))
                    { next = id; break; }
                // A stored choice of -2 opens the node through NornOracle.Open, any other stored
                // choice goes to bound.Choose, and no stored choice means a plain Allocate. The
                // loop breaks at the first node nothing can reach or the first failed call, which
                // leaves the rest in pendingAdd.
                int c;
                if (next == null || !(pendingChoice.TryGetValue(next, out c)
                        ? (c == -2 ? NornOracle.Open(bound, next) : bound.Choose(next, c))
                        : bound.Allocate(next))) break;
                bought.Add(next);
                pendingAdd.Remove(next);
            }
            // Second pass: a choice on a node that is already held but has no bought option is
            // applied without a new allocation. Gate opens (-2) and nodes still waiting in
            // pendingAdd are left out.
            foreach (var kv in new List<KeyValuePair<string, int>>(pendingChoice))
                if (kv.Value != -2 && !pendingAdd.Contains(kv.Key) && bound.IsAllocated(kv.Key)
                    && !bound.HasBoughtOption(kv.Key) && bound.Choose(kv.Key, kv.Value)) bought.Add(kv.Key);
            // Returns true even when adds were left over; ApplyPending reports those as leftOver.
            return true;
        }
        /// <summary>
        /// Marks the bought ids as unrevealed, queues them with the current unscaled time, and
        /// indexes every link that touches a bought node under that node. TickConfirmation uses
        /// that index to pick the link the effect travels along. Craft mode indexes craftRoads
        /// instead of links.
        /// </summary>
        private void Celebrate(List<string> bought)
        {
            if (bought.Count == 0) return;
            confirmationUnrevealed.UnionWith(bought);
            confirmationSequence.Enqueue(bought, Time.unscaledTime);
            var boughtSet = new HashSet<string>(bought);
            var classLinks = craftMode ? craftRoads : links;
            foreach (var l in classLinks)
            {
                if (boughtSet.Contains(l.A.Id)) IndexConfirmationLink(l.A.Id, l);
                if (boughtSet.Contains(l.B.Id)) IndexConfirmationLink(l.B.Id, l);
            }
        }
        /// <summary>
        /// True while either Control key or either Command key is held.
        /// </summary>
        public static bool QuickHeld { get { return Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl)
                                                 || Input.GetKey(KeyCode.LeftCommand) || Input.GetKey(KeyCode.RightCommand); } }
        /// <summary>
        /// Label for the quick-action modifier: "Cmd" in the macOS player or editor, "Ctrl"
        /// everywhere else.
        /// </summary>
        private static string QuickKey { get { return Application.platform == RuntimePlatform.OSXPlayer ||
                                                      Application.platform == RuntimePlatform.OSXEditor ? "Cmd" : "Ctrl"; } }
        /// <summary>
        /// Buys one node at once. It refuses nodes already held and nodes that are neither
        /// queueable nor pending. A mastery node is taken only when it has nothing to choose or is
        /// a two-step node.
        /// </summary>
        public bool QuickBuy(Node n)
        {
            var model = Model;
            if (bound == null || applyingBatch || n == null || model.IsHeld(n.Id) || !CanQueue(n) && !IsPending(n.Id)) return false;
            if (n.IsMastery && !NothingToChoose(n) && !TwoStepNode(n)) return false;
            // A pending entry and its stored choice are removed first, so a later ApplyPending
            // cannot try to buy the node again.
            if (pendingAdd.Remove(n.Id)) pendingChoice.Remove(n.Id);
            // model.Changed runs even on failure so the view repaints the node that was just
            // removed from the queue.
            if (!model.TakeNow(n.Id)) { model.Changed(); return false; }
            model.Celebrate(new List<string> { n.Id });
            if (n.Size == NodeSize.Portal) FlashPortals(true);
            model.Changed();
            return true;
        }
        /// <summary>
        /// Right-click path for a single node. A pending node is passed to Queue and nothing is
        /// refunded. The method returns true whenever it handled the click, even when nothing
        /// dropped; false means there was nothing to do (no binding, a batch running, the node not
        /// held, or an anchor).
        /// </summary>
        public bool QuickRefund(Node n)
        {
            if (bound == null || applyingBatch || n == null) return false;
            var model = Model;
            if (IsPending(n.Id))
            {
                Queue(n);
                return true;
            }
            if (!model.IsHeld(n.Id) || model.IsAnchor(n.Id)) return false;
            // Removing the id from refundSel keeps a queued refund from running again after this
            // immediate drop.
            refundSel.Remove(n.Id);
            // When the model refuses to drop the node now, the player sees the branch message and
            // the click still counts as handled.
            if (!model.CanDropNow(n.Id))
            {
                ((Character)Player.m_localPlayer)?.Message(MessageHud.MessageType.Center,
                    L.Id("ui.tree.this-node-holds-up-a", "This node holds up a branch."));
                return true;
            }
            if (model.DropNow(n.Id))
            {
                Sfx.Unpick();
                model.Changed();
            }
            return true;
        }
        /// <summary>
        /// Adds the link under the id at most once. A link between two bought nodes ends up indexed
        /// under both ends.
        /// </summary>
        private void IndexConfirmationLink(string id, LinkView link)
        {
            List<LinkView> v;
            if (!confirmationLinks.TryGetValue(id, out v))
                confirmationLinks[id] = v = new List<LinkView>();
            if (!v.Contains(link)) v.Add(link);
        }
        /// <summary>
        /// Drops every queued reveal and link index, clears the effect and stops the sound if they
        /// have been created.
        /// </summary>
        private void ClearConfirmation()
        {
            confirmationSequence.Clear();
            confirmationLinks.Clear();
            confirmationUnrevealed.Clear();
            if (confirmationVfx != null) confirmationVfx.Clear();
            if (confirmationSound != null) confirmationSound.Stop();
        }
        /// <summary>
        /// Set.Remove makes each reveal happen once, so an id reported by both the Impact callback
        /// and the finished list of Tick is handled only the first time. The sound needs both an
        /// impact and the node still being held. Link repainting is deferred through
        /// revealLinksDirty so many reveals cost one pass in FlushRevealLinks.
        /// </summary>
        private void RevealConfirmation(string id, bool impact)
        {
            if (!confirmationUnrevealed.Remove(id)) return;
            if (impact && bound != null && Model.IsHeld(id)) confirmationSound?.Play();
            if (bound == null) return;
            NodeView v;
            if (TryView(id, out v) && v.isActiveAndEnabled) v.Refresh(bound);
            if (craftMode) RefreshCraftState();
            revealLinksDirty = true;
        }
        /// <summary>
        /// Runs only after a reveal: recomputes link states and marks the bodies and halos of
        /// active tiles for a mesh rebuild.
        /// </summary>
        private void FlushRevealLinks()
        {
            if (!revealLinksDirty) return;
            revealLinksDirty = false;
            RefreshLinkStates();
            foreach (var t in tileList) if (t.On) { t.Body?.SetVerticesDirty(); t.Halo?.SetVerticesDirty(); }
        }
        /// <summary>
        /// Takes at most one ready id from the sequence per call. A held node that is on screen
        /// gets the celebration effect; a node that is off screen or no longer held is revealed
        /// silently.
        /// </summary>
        private void TickConfirmation()
        {
            if (bound == null) return;
            float now = Time.unscaledTime;
            string ready;
            if (confirmationSequence.TryTake(now, out ready))
            {
                NodeView v;
                if (Model.IsHeld(ready) && TryView(ready, out v) && v.isActiveAndEnabled)
                {
                    if (VisibleWorld().Contains(v.Node.Pos))
                    {
                        // The travelled link is the first indexed link whose other end is held and
                        // no longer waiting in the sequence, so the effect starts from a neighbour
                        // that is already revealed. If none matches, default is passed.
                        var traveled = default(LinkView);
                        List<LinkView> related;
                        if (confirmationLinks.TryGetValue(ready, out related))
                        {
                            foreach (var link in related)
                            {
                                string other = link.A.Id == ready ? link.B.Id : link.A.Id;
                                if (Model.IsHeld(other) && !confirmationSequence.Contains(other))
                                {
                                    traveled = link;
                                    break;
                                }
                            }
                        }
                        // The emitter is created once, on first use: a 40000-unit square under
                        // content with its own Canvas that does not override sorting.
                        // raycastTarget is off so the effect does not block clicks. Its Held and
                        // Impact callbacks lead back into this window.
                        if (confirmationVfx == null)
                        {
                            var emitter = UiKit.Go("AllocationCelebration", content);
                            UiKit.Rect(emitter, new Vector2(0.5f, 0.5f), Vector2.zero,
                                new Vector2(40000f, 40000f));
                            var canvas = emitter.AddComponent<Canvas>();
                            canvas.overrideSorting = false;
                            confirmationVfx = emitter.AddComponent<AllocationCelebration>();
                            confirmationVfx.raycastTarget = false;
                            confirmationVfx.Held = id => Model.IsHeld(id);
                            confirmationSound = emitter.AddComponent<AllocationSound>();
                            confirmationVfx.Impact = id => RevealConfirmation(id, true);
                        }
                        string zone;
                        int zoneDepth;
                        // A node in an empowered portal zone gets a spark burst at 55% of its
                        // drawn size and is revealed at once with sound, instead of the travelling
                        // effect.
                        if (zoneSparks != null && PortalZone.IsNodeEmpowered(ready, out zone, out zoneDepth))
                        {
                            zoneSparks.Burst(v.Node.Pos, TreeStyle.Size(v.Node.Size) * 0.55f);
                            RevealConfirmation(ready, true);
                        }
                        else
                        {
                            // Moving the emitter to the last sibling draws the effect above the
                            // rest of the content.
                            confirmationVfx.transform.SetAsLastSibling();
                            confirmationVfx.Play(v.Node, traveled, now);
                        }
                        if (v.Node.Size == NodeSize.Portal) FlashPortals(true);
                    }
                    else RevealConfirmation(ready, false);
                }
                else RevealConfirmation(ready, false);
                // The view is refreshed whichever branch ran, and the link index for the id is
                // dropped because it has left the sequence.
                NodeView w;
                if (TryView(ready, out w) && w.isActiveAndEnabled) w.Refresh(bound);
                confirmationLinks.Remove(ready);
            }
            // Tick returns ids whose effect has finished. They are revealed without sound; ids
            // that Impact already revealed are ignored by RevealConfirmation.
            if (confirmationVfx != null)
                foreach (string finished in confirmationVfx.Tick(now, zoom, null))
                {
                    RevealConfirmation(finished, false);
                    NodeView v;
                    if (TryView(finished, out v) && v.isActiveAndEnabled) v.Refresh(bound);
                }
        }
        /// <summary>
        /// Tells the model that each queued id is no longer queued before the sets are cleared,
        /// then empties every pending set, the craft areas and the nest pick. Close calls this, so
        /// nothing queued survives closing the window.
        /// </summary>
        public void CancelPending()
        {
            var model = Model;
            foreach (string id in new List<string>(pendingAdd)) model.Queued(id, false);
            pendingAdd.Clear();
            pendingChoice.Clear();
            refundSel.Clear();
            refundOpt.Clear();
            switchOpt.Clear();
            CraftClearPendingAreas();
            DropNestPick();
            model.Changed();
        }
        private void PruneQueue()
        {
            DropOrphanPending();
        }
        private void Demolish()
        {
            // Tear the whole panel down; the next Open builds it again. For rebuilding the node layout.
            Close();
            StopAllCoroutines();
            buildGen++; // invalidate any build in flight
            Building = false; buildDone = 0; buildTotal = 0;
            // Destroying root removes every child object, and all cached references are then set
            // to null so nothing points at destroyed objects.
            if (root != null) Destroy(root);
            // firstOpen is set back to true so OpenNow fits the view to the screen again after the
            // rebuild.
            root = null; built = false; firstOpen = true; reachCache = 0f; shown = false;
            paused.Clear();
            views.Clear(); links.Clear(); tiles.Clear(); tileList.Clear(); pulsing.Clear(); asleep.Clear();
            lastCull = new Rect(0f, 0f, -1f, -1f);
            tipRows.Clear(); rowSelectors.Clear(); tipBlocks.Clear(); tipMarkers.Clear();
            beamLayer = null; beams = null; linkLayer = null; nodeLayer = null; zoneTopLayer = null;
            masteryBackLayer = null; zoneLayer = null; zoneMarkLayer = null; zoneField = null; zoneRunes = null; zoneMarks = null; zoneFlow = null; zoneKey = null;
            zoneBeat = 0f;
            crimsonParts.Clear();
            zoneSet.Zones.Clear(); zoneSet.Halos.Clear(); zoneSet.Flows.Clear(); zoneSet.Live = false;
            ForgetJewelZones(); ForgetRaven();
            attrCells.Clear(); badges.Clear(); helpRows.Clear(); helpIcons.Clear();
            ForgetIndexes();
            toWake.Clear(); scanning = false;
            arrows.Clear(); arrowsFor = null;
            tipNode = null; tipPin = null; tipPinned = false; tipSticky = false; hoveredOption = -1;
            dmgRows.Clear(); dmgPanel = null; dmgHead = null;
        }
        /// <summary>
        /// Does nothing until the panel is built and not building. Otherwise it drops the cached
        /// indexes, repaints every node view against the bound progress and reshows the open
        /// tooltip so its text uses the new numbers.
        /// </summary>
        public static void NumbersChanged()
        {
            var tree = Instance;
            if (tree == null || !tree.built || tree.Building) return;
            tree.ForgetIndexes();
            if (tree.bound != null)
                foreach (var v in tree.views.Values)
                    if (v != null) v.Refresh(tree.bound);
            if (tree.tipNode != null) tree.ShowTooltip(tree.tipNode);
        }
        /// <summary>
        /// Progress.Current is looked up only for empty nodes, because the two-argument overload
        /// returns before reading the progress for any other node.
        /// </summary>
        public static bool HiddenEmpty(Node n) { return HiddenEmpty(n, n != null && n.Empty ? Progress.Current : null); }
        /// <summary>
        /// Hides a node only when the ShowEmptyNodes setting exists and is off, and the node is an
        /// empty small, notable, keystone or mastery node that is not a gate and not allocated. A
        /// null progress counts as nothing allocated.
        /// </summary>
        public static bool HiddenEmpty(Node n, Progress pr)
        {
            if (n == null || Plugin.ShowEmptyNodes == null || Plugin.ShowEmptyNodes.Value) return false;
            if (n.Size != NodeSize.Small && n.Size != NodeSize.Notable
                && n.Size != NodeSize.Keystone && n.Size != NodeSize.Mastery) return false;
            if (Tree.IsGate(n.Id)) return false;
            if (!n.Empty) return false;
            return pr == null || !pr.IsAllocated(n.Id);
        }
        /// <summary>
        /// Tears the panel down and resets buildFails so the next open tries a build at once; the
        /// window is reopened only if it was open before.
        /// </summary>
        public static void Rebuild()
        {
            if (Instance == null) return;
            bool wasOpen = IsOpen;
            Instance.Demolish();
            Instance.buildFails = 0;
            if (wasOpen) Instance.Open();
        }
        /// <summary>
        /// Creates the single window host once, on an object kept across scene loads; it is skipped
        /// in headless runs.
        /// </summary>
        public static void Ensure()
        {
            if (Instance != null || Env.Headless) return;
            var go = new GameObject("PassiveTreeUI");
            UnityEngine.Object.DontDestroyOnLoad(go);
            Instance = go.AddComponent<TreeWindow>();
        }
        private void Awake()
        {
            // Build the graph now, while the scene is loading, so the first open is instant.
            Tree.Build();
        }
        public void Toggle() { if (IsOpen) Close(); else Open(); }
        /// <summary>
        /// Closes only when the window is already open in the requested mode. Example: open in the
        /// main tree with craft requested, it stays open and switches to craft.
        /// </summary>
        public void ToggleTree(bool craft)
        {
            if (IsOpen && craftMode == craft) { Close(); return; }
            if (!IsOpen) Open();
            if (IsOpen) SetCraftMode(craft);
        }
        /// <summary>
        /// OpenNow can return without opening, so every later step checks IsOpen. The tree update
        /// prompt takes precedence over the UI-mod notice. The timing log in finally is written
        /// only when the window ended up open.
        /// </summary>
        public void Open()
        {
            if (Player.m_localPlayer == null) return;
            var sw = System.Diagnostics.Stopwatch.StartNew();
            try
            {
                OpenNow();
                if (IsOpen) ForeignHud(false);
                if (IsOpen && TreeGeneration.Needs(Player.m_localPlayer, Progress.Current))
                    GenerationPrompt();
                else if (IsOpen && UiMods.ShouldWarn()) UiModNotice();
            }
            finally
            {
                if (IsOpen) Plugin.Log?.LogInfo(string.Format("[Tree] window opened in {0:0} ms{1}", sw.Elapsed.TotalMilliseconds, craftMode ? " (craft)" : ""));
            }
        }

        /// <summary>
        /// Shows at most one prompt, and only on a built root. A 62% black shade stretched over the
        /// panel catches raycasts, so the tree behind cannot be clicked. "Later" closes both the
        /// prompt and the window; "Update tree" closes the prompt, runs TreeGeneration.Update and
        /// binds the current progress.
        /// </summary>
        private void GenerationPrompt()
        {
            if (generationBox != null || root == null) return;
            var shade = UiKit.Image(root.transform, "GenerationShade", UiKit.White, new Color(0f, 0f, 0f, 0.62f), Image.Type.Simple);
            shade.preserveAspect = false;
            shade.raycastTarget = true;
            UiKit.Stretch(shade.gameObject, 0f, 0f, 0f, 0f);
            shade.transform.SetAsLastSibling();
            generationBox = shade.rectTransform;
            var box = RefinedUI.Window(shade.transform, "TreeGeneration", 560f, 270f, out var title,
                L.Id("ui.tree-generation.title", "The skill tree has been updated"));
            box.anchorMax = box.anchorMin = box.pivot = new Vector2(0.5f, 0.5f);
            box.anchoredPosition = Vector2.zero;
            var text = UiKit.Text(box, "What", L.Id("ui.tree-generation.text",
                "This version brings a new skill tree. Updating resets every point in the skill tree and the craft tree and returns them all to you - nothing is lost. Your path stays chosen."),
                16f, RefinedUI.Ink, TextAlignmentOptions.Top, false);
            UiKit.Rect(text.gameObject, new Vector2(0.5f, 1f), new Vector2(0f, -70f), new Vector2(500f, 120f), new Vector2(0.5f, 1f));
            UiKit.Button(box, L.Id("ui.tree-generation.later", "Later"), new Vector2(0.5f, 0f), new Vector2(-110f, 22.0f), new Vector2(200f, 38f),
                () => { CloseGenerationPrompt(); Close(); }, 16f);
            UiKit.Button(box, L.Id("ui.tree-generation.update", "Update tree"), new Vector2(0.5f, 0f), new Vector2(110f, 22.0f), new Vector2(200f, 38f),
                () => { CloseGenerationPrompt(); TreeGeneration.Update(Player.m_localPlayer, Progress.Current); Bind(Progress.Current); }, 16f, true);
        }

        /// <summary>
        /// True only while the prompt's shade exists and is active in the hierarchy.
        /// </summary>
        internal bool TestGenerationPromptShown
        {
            get { return generationBox != null && generationBox.gameObject.activeInHierarchy; }
        }

        private void CloseGenerationPrompt()
        {
            if (generationBox == null) return;
            Destroy(generationBox.gameObject);
            generationBox = null;
        }

        /// <summary>
        /// When gates are free and the draft has changed, the tree is reset and rebuilt, progress
        /// is reloaded and a built panel is demolished so the build below uses the new layout.
        /// After three build failures it refuses to open; once ten seconds have passed since
        /// lastFail, a click resets the count and tries again. A build exception calls Demolish to
        /// throw away the partial panel.
        /// </summary>
        private void OpenNow()
        {
            L.EnsureLoaded();
            if (Tree.FreeGates && Draft.Changed() && Tree.Nodes.Count > 0)
            {
                Tree.Reset(); Tree.Build();
                Progress.Current?.Load();
                if (built) Demolish();
            }
            if (!built)
            {
                if (buildFails >= 3 && Time.realtimeSinceStartup - lastFail > 10f)
                { buildFails = 0; Plugin.Log?.LogWarning("Tree: new build attempt on click"); }
                if (buildFails >= 3)
                {
                    Plugin.Log?.LogError("Tree does not build: window not opened. The reason is in the lines above.");
                    ((Character)Player.m_localPlayer)?.Message(MessageHud.MessageType.Center, L.Id("ui.tree.build-failed", "The tree could not be built - try again in a few seconds"));
                    return;
                }
                try { UiKit.FindFonts(); BuildCanvas(); built = true; }
                catch (Exception e) { Plugin.Log?.LogError("Tree window failed to build: " + e); buildFails++; lastFail = Time.realtimeSinceStartup; Demolish(); return; }
            }
            Bind(Progress.Current);
            Show(true);
            WorldBehind.Hide();
            TreePause.Mine(true);
            // The loading indicator, progress track and veil are visible only while Building is
            // set.
            if (loading != null) loading.gameObject.SetActive(Building);
            if (loadTrack != null) { loadTrack.gameObject.SetActive(Building); ShowProgress(); }
            Veil(Building);
            Subclasses.ClearPreview();
            RefreshClassArt();
            // The view is fitted to the screen once per build, and only after building has
            // finished.
            if (!Building && firstOpen) { FitToScreen(); firstOpen = false; }
            if (!Building) RefreshPathPicker();
            if (craftResume) SetCraftMode(true);
            // The invite is considered only when the setup wizard did not show and the settings
            // window is closed.
            if (!SetupWizard.MaybeShow(root.transform) && !SettingsWindow.IsOpen) DiscordInvite.MaybeShow(root.transform);
            FocusSearch(false);
            UpdateSearchVisual();
            arrowsFor = null;
            RefreshIfChanged();
        }
        // Other mods' root canvases are hidden while the tree is open and brought back on close.
        private static void ForeignHud(bool show)
        {
            // Restoring turns back on exactly the objects this method hid, skipping any that were
            // destroyed meanwhile.
            if (show)
            {
                foreach (var go in hiddenHud)
                    if (go != null) go.SetActive(true);
                hiddenHud.Clear();
                return;
            }
            // Only active root canvases whose object name starts with one of the foreignHud
            // prefixes are hidden. A canvas that matches several prefixes is listed more than
            // once, which only repeats SetActive(true) on restore.
            foreach (var canvas in FindObjectsOfType<Canvas>())
            {
                if (canvas == null || !canvas.isRootCanvas || !canvas.gameObject.activeSelf) continue;
                foreach (string prefix in foreignHud)
                    if (canvas.gameObject.name.StartsWith(prefix))
                    {
                        canvas.gameObject.SetActive(false);
                        hiddenHud.Add(canvas.gameObject);
                    }
            }
        }
        /// <summary>
        /// Closes the prompts first, restores the other mods' HUD, records craftResume before
        /// leaving craft mode so the next Open returns to craft, clears the reveal state, cancels
        /// the queue, then unpauses and shows the world again. Show(false) runs only when a root
        /// exists.
        /// </summary>
        public void Close()
        {
            CloseGenerationPrompt();
            CloseUiModNotice();
            JewelsOnClose();
            ForeignHud(true);
            FocusSearch(false);
            LeaveCustom(null);
            craftResume = craftMode;
            SetCraftMode(false);
            ClearConfirmation();
            CancelPending();
            Subclasses.ClearPreview();
            RefreshClassArt();
            TreePaths.Swearing = false;
            TreePaths.Preview = null;
            TreePause.Mine(false);
            WorldBehind.Show();
            HideTooltip();
            if (wikiTip != null)
            {
                wikiTip.GetComponent<WikiArticleStack>()?.CloseNow();
                wikiTip.gameObject.SetActive(false);
            }
            if (root != null) Show(false);
            SettingsWindow.Hide();
            WikiWindow.Hide();
        }
        /// <summary>
        /// Binding the same object again does nothing. Otherwise the Changed subscription moves to
        /// the new progress so only one progress drives refreshes, reveals left over from the old
        /// one are cleared, and painting is marked stale.
        /// </summary>
        private void Bind(Progress p)
        {
            if (ReferenceEquals(bound, p)) return;
            ClearConfirmation();
            if (bound != null) bound.Changed -= RefreshIfChanged;
            bound = p;
            if (bound != null) bound.Changed += RefreshIfChanged;
            paintStale = true;
        }
        /// <summary>
        /// Returns the component already on this object, or adds one of that type if there is none.
        /// </summary>
        private T Part<T>() where T : Component
        {
            var c = gameObject.GetComponent<T>();
            return c != null ? c : gameObject.AddComponent<T>();
        }
    }
}
