/*
 * Builds and repaints a node map supplied through the Selnotix API, and moves jewels between the
 * tree's sockets and the game's inventory. BuildCustom creates the link and node views once.
 * PaintCustom recolours them from the API's taken and available state, and clicks go through
 * CustomNodeClicked, which changes that state and repaints. A jewel sits either on the tree's own
 * cursor (carried, carriedOrigin, carriedImage) or on the inventory's drag cursor, and
 * LiftInventory moves it from the first to the second when the bag opens. TickJewels drives the
 * recurring work: lifting inventory panels above the tree canvas with Lift, restoring them with
 * LowerAll, running delayed drags and making the carried icon follow the pointer.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PassiveTree.UI
{
    public partial class TreeWindow : MonoBehaviour, IWikiHost
    {
        /// <summary>
        /// Creates the views for tree t in two passes: every link first, then every node. Nodes are
        /// later siblings, so they draw over the links. The results go into customLinks and
        /// customViews, which PaintCustom and TestClickCustom read.
        /// </summary>
        void BuildCustom(Selnotix.Api.CustomTree t)
        {
            // Each undirected edge gets one key, with its two ids in ordinal order, so a link
            // listed from both ends is drawn once. For nodes "b" and "a" the key is "a,b" from
            // either side.
            var drawn = new HashSet<string>();
            foreach (var cn in t.Nodes)
            {
                foreach (string nid in Selnotix.Api.Trees.Neighbours(t, cn.Id))
                {
                    if (!drawn.Add(string.CompareOrdinal(cn.Id, nid) < 0 ? cn.Id + "," + nid : nid + "," + cn.Id))
                        continue;
                    var other = Selnotix.Api.Trees.Node(t, nid);
                    if (other == null)
                        continue;
                    var from = new Vector2(cn.X, cn.Y);
                    var to = new Vector2(other.X, other.Y);
                    // The link is a bar centred between the two nodes, as long as the distance
                    // between them and rotated to the edge angle. For nodes at (0,0) and (30,40)
                    // it sits at (15,20), is 50 wide and turns about 53.13 degrees.
                    Vector2 d = to - from;
                    var line = UiKit.Image(customRoot, "Link", UiKit.White, TreeStyle.GoldDim);
                    // Links take no raycasts, so they never catch clicks meant for nodes.
                    line.raycastTarget = false;
                    RectTransform lr = line.rectTransform;
                    lr.anchorMin = lr.anchorMax = new Vector2(0.5f, 0.5f);
                    lr.pivot = new Vector2(0.5f, 0.5f);
                    lr.anchoredPosition = (from + to) * 0.5f;
                    lr.sizeDelta = new Vector2(d.magnitude, 4f);
                    lr.localRotation = Quaternion.Euler(0f, 0f, Mathf.Atan2(d.y, d.x) * Mathf.Rad2Deg);
                    // The stored end ids let PaintCustom light a link only when both ends are
                    // taken.
                    customLinks.Add((line, cn.Id, nid));
                }
            }
            foreach (var cn in t.Nodes)
            {
                NodeSize size = SizeOf(cn.Kind);
                // The box side is the style size for the node's kind, scaled by ZoomStep. The
                // inner layers below are sized as fractions of it.
                float box = TreeStyle.Size(size) * ZoomStep;
                GameObject go = UiKit.Go("CustomNode_" + cn.Id, customRoot);
                UiKit.Rect(go, new Vector2(0.5f, 0.5f), new Vector2(cn.X, cn.Y), new Vector2(box, box));
                var view = go.AddComponent<CustomNodeView>();
                view.Window = this;
                view.Tree = t;
                view.Data = cn;
                view.Size = size;
                view.Glow = UiKit.Image(go.transform, "Glow", UiKit.SoftGlow, Color.clear);
                // The glow gets negative margins of box times FlashRest. Bg and Icon get positive
                // margins of 8% and 16% of box, and Frame gets none, so the layers nest from the
                // glow outward to the icon innermost.
                UiKit.Stretch(view.Glow.gameObject, -box * FlashRest, -box * FlashRest, -box * FlashRest, -box * FlashRest);
                view.Glow.raycastTarget = false;
                view.Bg = UiKit.Image(go.transform, "Bg", UiKit.Circle, new Color(0.09f, HeadBgY, HeadBgY, 0.96f));
                UiKit.Stretch(view.Bg.gameObject, box * 0.08f, box * 0.08f, box * 0.08f, box * 0.08f);
                // Bg is the only layer here that takes raycasts, so it is the node's click target.
                // Glow, icon and frame let clicks pass.
                view.Bg.raycastTarget = true;
                if (cn.Icon != null)
                {
                    view.Icon = UiKit.Image(go.transform, "Icon", cn.Icon, Color.white);
                    UiKit.Stretch(view.Icon.gameObject, box * 0.16f, box * 0.16f, box * 0.16f, box * 0.16f);
                    view.Icon.raycastTarget = false;
                }
                // Frame state 0 is used at build time, and PaintCustom swaps in state 2 for taken
                // nodes. When no sprite exists for the size, the node gets no frame.
                Sprite skin = UiKit.NodeFrame(size, 0);
                if (skin != null)
                {
                    view.Frame = UiKit.Image(go.transform, "Frame", skin, Color.white);
                    UiKit.Stretch(view.Frame.gameObject, 0, 0, 0, 0);
                    view.Frame.raycastTarget = false;
                }
                // The map is keyed by node id, so a repeated id replaces the earlier entry in the
                // map.
                customViews[cn.Id] = view;
            }
        }
        // Состояния узлов своей карты: взятые, доступные и закрытые, и связи между ними.
        void PaintCustom()
        {
            // The tree is looked up again by customShown. If it is no longer found, nothing is
            // repainted.
            Selnotix.Api.CustomTree t = Selnotix.Api.Trees.Find(customShown);
            if (t == null)
                return;
            foreach (var view in customViews.Values)
            {
                bool start = view.Data.Kind == Selnotix.Api.CustomNodeKind.Start;
                bool taken = Selnotix.Api.Trees.IsTaken(t.Id, view.Data.Id);
                // Dotted means open to take: not taken yet, and CanTake allows it.
                bool dotted = !taken && Selnotix.Api.Trees.CanTake(t.Id, view.Data.Id);
                if (view.Frame != null)
                    view.Frame.sprite = UiKit.NodeFrame(view.Size, taken ? 2 : 0) ?? view.Frame.sprite;
                if (view.Icon != null)
                    view.Icon.color = taken || start ? Color.white
                        : dotted ? new Color(0.85f, 0.85f, 0.85f, 1f)
                        : new Color(PlaqueMinScale, PlaqueMinScale, PlaqueMinScale, 0.9f);
                if (view.Glow != null)
                    view.Glow.color = taken ? new Color(1f, 0.78f, 0.4f, 0.55f)
                        : dotted ? new Color(0.62f, 0.88f, 1f, 0.35f) : Color.clear;
            }
            foreach (var link in customLinks)
            {
                // A link lights only when both its endpoints are taken. Its thickness goes from 4
                // to 6 and its length stays as BuildCustom set it.
                bool lit = Selnotix.Api.Trees.IsTaken(t.Id, link.a) && Selnotix.Api.Trees.IsTaken(t.Id, link.b);
                link.line.color = lit ? TreeStyle.GoldLine : TreeStyle.GoldDim;
                link.line.rectTransform.sizeDelta = new Vector2(link.line.rectTransform.sizeDelta.x, lit ? 6f : 4f);
            }
            // The header shows the title, or the id when there is no title, followed by the tree's
            // free points.
            if (customHeader != null)
                customHeader.text = (t.Title ?? t.Id) + "   ·   "
                    + string.Format(L.Id("ui.customtree.points", "points {0}"), Selnotix.Api.Trees.FreePoints(t));
        }
        /// <summary>
        /// A right click gives the node back and a left click takes it. The sound plays only on
        /// success, but the map is repainted and the tooltip shown either way, so a refused click
        /// still updates the hint.
        /// </summary>
        void CustomNodeClicked(CustomNodeView v, bool right)
        {
            bool done = right ? Selnotix.Api.Trees.GiveBack(v.Tree.Id, v.Data.Id)
                              : Selnotix.Api.Trees.Take(v.Tree.Id, v.Data.Id);
            if (done)
                Sfx.Pick();
            PaintCustom();
            ShowCustomTooltip(v);
        }

        /// <summary>
        /// Simulates a click by node id. A null id is treated as empty, and it returns false when
        /// no view has that id.
        /// </summary>
        internal bool TestClickCustom(string node, bool right)
        {
            CustomNodeView v;
            if (!customViews.TryGetValue(node ?? "", out v))
                return false;
            CustomNodeClicked(v, right);
            return true;
        }

        // Сколько вкладок своих карт собрано.
        internal int TestCustomTabs { get { return customTabs.Count; } }

        // Сколько узлов показанной карты на экране.
        internal int TestCustomNodes { get { return customViews.Count; } }

        // Спрятано ли дерево мира на время чужой карты.
        internal bool TestMainHidden { get { return customHidden.Count > 0; } }

        // Тултип узла своей карты: строки даёт API, при пустых строках — описание узла.
        void ShowCustomTooltip(CustomNodeView v)
        {
            // Reuses the main tree's tooltip. tipNode gets a temporary Node built from the custom
            // node, and tipStats and trailSocket are cleared so no main-tree node data is left in
            // them.
            if (tooltip == null || v == null)
                return;
            Selnotix.Api.CustomNode cn = v.Data;
            Selnotix.Api.CustomTree t = v.Tree;
            string id = t.Id;
            tipNode = new Node { Id = cn.Id, Name = cn.Name, Size = v.Size, Extra = cn.Description };
            tipStats = null;
            trailSocket = null;
            tooltip.SetAsLastSibling();
            tooltip.gameObject.SetActive(true);

            tipTitle.text = cn.Name ?? cn.Id;
            tipKind.text = (cn.Kind == Selnotix.Api.CustomNodeKind.Start ? L.Id("ui.customtree.start", "Start")
                            : KindWord(v.Size)) + " · " + (t.Title ?? id);
            string rows = Selnotix.Api.Trees.RowsText(cn);
            // The API rows come first, with the description on a new line after them. With no
            // rows, the description alone is shown, or empty text when it is null.
            tipBody.text = rows.Length > 0 ? rows + (string.IsNullOrEmpty(cn.Description) ? "" : "\n" + cn.Description)
                           : cn.Description ?? "";
            // Start nodes get no hint. Taken nodes say whether they can be given back, and untaken
            // ones whether they can be taken.
            string hint = cn.Kind == Selnotix.Api.CustomNodeKind.Start ? ""
                : Selnotix.Api.Trees.IsTaken(id, cn.Id)
                    ? (Selnotix.Api.Trees.CanGiveBack(id, cn.Id)
                        ? L.Id("ui.customtree.give-back", "Taken. RMB - give it back.")
                        : L.Id("ui.customtree.holds", "Taken. Other nodes hang on it."))
                    : Selnotix.Api.Trees.CanTake(id, cn.Id)
                        ? L.Id("ui.customtree.take", "LMB - take it.")
                        : L.Id("ui.customtree.closed", "Unavailable: not connected, or no points left.");
            string note = null;
            // Footnote is a callback set on the tree. An exception from it is logged as a warning
            // and the tooltip is shown without the note. A non-empty note goes above the hint.
            try { note = t.Footnote?.Invoke(cn.Id); }
            catch (System.Exception e) { Plugin.Log?.LogWarning("[API] " + id + " Footnote: " + e.Message); }
            if (!string.IsNullOrEmpty(note))
                hint = hint.Length > 0 ? note + "\n" + hint : note;
            tipFoot.text = FootRich(hint);

            // The rune, corruption and damage sections are hidden for custom nodes.
            if (tipRunes != null)
                tipRunes.gameObject.SetActive(false);
            if (tipCorrupt != null)
                tipCorrupt.gameObject.SetActive(false);
            if (dmgPanel != null)
                dmgPanel.gameObject.SetActive(false);

            // The pinned state follows the sticky setting. Layout, position and tint run last,
            // after all the text above is set.
            tipPinned = tipSticky;
            LayoutTooltip();
            PositionTooltip();
            TintTip();
        }

        public bool CarryingJewel { get { return carried != null; } }

        bool IsSocket(Node n)
        {
            // Outside craft mode a node counts as a socket only if its size is Socket. In craft
            // mode nothing counts as a socket, so PlaceIntoSocket refuses there.
            return n != null && !craftMode && n.Size == NodeSize.Socket;
        }

        // Порядок отрисовки поверх холста дерева.
        int OverTree(int above)
        {
            // Falls back to 1000 when the tree canvas is missing. With a tree canvas at order 50,
            // OverTree(5) returns 55.
            return (canvas != null ? canvas.sortingOrder : 1000) + above;
        }

        // Поднимает панель сумки над деревом своим холстом; прежний порядок запоминается.
        void Lift(GameObject go, int above, bool clicks)
        {
            if (go == null)
                return;
            InventoryGui gui = InventoryGui.instance;
            // Objects that contain the crafting panel or the gear sheet's portrait area are not
            // lifted.
            if (gui != null && gui.m_crafting != null && gui.m_crafting.IsChildOf(go.transform))
                return;
            RectTransform portrait = PassiveTree.Gear.Module.CurrentSheet?.PortraitArea;
            if (portrait != null && portrait.IsChildOf(go.transform))
                return;
            Lifted entry;
            // The first lift of an object records whether it already had a Canvas, plus its
            // override flag and order, so LowerAll can restore them. An added Canvas is recorded
            // as override off, order 0. A GraphicRaycaster is added only when clicks is true, so
            // the raised panel still receives clicks.
            if (!lifted.TryGetValue(go, out entry) || entry.Canvas == null)
            {
                Canvas own = go.GetComponent<Canvas>();
                bool had = own != null;
                if (!had)
                    own = go.AddComponent<Canvas>();
                entry = new Lifted { Canvas = own, Override = had && own.overrideSorting, Order = had ? own.sortingOrder : 0 };
                lifted[go] = entry;
                if (clicks && go.GetComponent<GraphicRaycaster>() == null)
                    go.AddComponent<GraphicRaycaster>();
            }
            int order = OverTree(above);
            // Sorting is written only when it differs, so lifting every tick leaves an already
            // raised canvas as it is.
            if (!entry.Canvas.overrideSorting || entry.Canvas.sortingOrder != order)
            {
                entry.Canvas.overrideSorting = true;
                entry.Canvas.sortingOrder = order;
            }
        }

        /// <summary>
        /// Restores each recorded canvas to its original override flag and order, skipping
        /// destroyed objects, then forgets all entries. Canvases and raycasters added by Lift stay
        /// on their objects.
        /// </summary>
        void LowerAll()
        {
            foreach (var pair in lifted)
            {
                Lifted entry = pair.Value;
                if (pair.Key == null || entry.Canvas == null)
                    continue;
                entry.Canvas.overrideSorting = entry.Override;
                entry.Canvas.sortingOrder = entry.Order;
            }
            lifted.Clear();
        }

        // Плашка вокруг поля сумки, если она лежит вне панели игрока.
        static GameObject Plate(InventoryGui gui, Component c)
        {
            // Returns the field's parent only when it lies outside gui.m_player, because the
            // player panel is lifted on its own. gui must not be null.
            Transform plate = c != null ? c.transform.parent : null;
            if (plate == null || gui.m_player == null || plate.IsChildOf(gui.m_player))
                return null;
            return plate.gameObject;
        }

        // Пока дерево открыто, анимация сумки идёт по реальному времени.
        void InventoryRealTime(InventoryGui gui)
        {
            // Works once until InventoryGameTime runs. The animator's update mode is saved and
            // switched to unscaled time, and invAnimTaken stops the switched mode from being saved
            // over the original.
            if (invAnimTaken || gui == null)
                return;
            invAnimator = gui.m_animator;
            if (invAnimator == null)
                return;
            invAnimMode = invAnimator.updateMode;
            invAnimator.updateMode = AnimatorUpdateMode.UnscaledTime;
            invAnimTaken = true;
        }

        /// <summary>
        /// Restores the saved update mode and clears the flag. Does nothing if no mode was taken.
        /// </summary>
        void InventoryGameTime()
        {
            if (!invAnimTaken)
                return;
            if (invAnimator != null)
                invAnimator.updateMode = invAnimMode;
            invAnimTaken = false;
        }

        void TickJewelFocus()
        {
            // Focus is on while the tree is open outside craft mode, with a bound build and a
            // jewel on the bag cursor. The work below runs only when this flag changes: focusHits
            // is rebuilt from the allocated socket nodes, then tiles, links and every node view
            // are refreshed.
            bool on = IsOpen && !craftMode && bound != null && BagCursorJewel() != null;
            if (on == jewelFocus)
                return;
            jewelFocus = on;
            focusHits.Clear();
            if (on)
            {
                foreach (string id in bound.Allocated)
                {
                    Node node;
                    if (Tree.Nodes.TryGetValue(id, out node) && node.Size == NodeSize.Socket)
                        focusHits.Add(id);
                }
            }
            MarkTilesDirty();
            RefreshLinkStates();
            foreach (NodeView view in views.Values)
                view?.Refresh(bound);
        }

        // Самоцвет на курсоре сумки — из инвентаря игрока или из руки.
        static ItemDrop.ItemData BagCursorJewel()
        {
            // Returns the dragged item only when the inventory is visible and the drag comes from
            // the player's inventory or from Jewels.Hand. The item must also be a jewel that its
            // source still holds. Otherwise it returns null.
            InventoryGui gui = InventoryGui.instance;
            Player player = Player.m_localPlayer;
            if (gui == null || player == null || !InventoryGui.IsVisible() || gui.m_dragItem == null || gui.m_dragInventory == null)
                return null;
            if (gui.m_dragInventory != player.GetInventory() && gui.m_dragInventory != Jewels.Hand)
                return null;
            if (!Jewels.Is(gui.m_dragItem) || !gui.m_dragInventory.ContainsItem(gui.m_dragItem))
                return null;
            return gui.m_dragItem;
        }

        /// <summary>
        /// Refreshes jewel focus, then switches the inventory animator to unscaled time while the
        /// tree is open. When the over-state changes, LiftInventory or LowerInventory runs once.
        /// While over, the panels are lifted on every call.
        /// </summary>
        void TickInventoryOver()
        {
            TickJewelFocus();
            InventoryGui gui = InventoryGui.instance;
            if (IsOpen && gui != null)
                InventoryRealTime(gui);
            bool over = IsOpen && gui != null && InventoryGui.IsVisible();
            if (over != invOver)
            {
                if (over)
                    LiftInventory(gui);
                else
                    LowerInventory();
            }
            if (!invOver)
                return;
            // The player panel, the armor and weight plates and a purse outside the player panel
            // go 5 above the tree. The split dialog goes 8 above, and the drag image 9 above,
            // without a raycaster.
            Lift(gui.m_player != null ? gui.m_player.gameObject : null, 5, true);
            Lift(Plate(gui, gui.m_armor), 5, true);
            Lift(Plate(gui, gui.m_weight), 5, true);
            RectTransform purse = PassiveTree.Gear.Module.CurrentSheet?.Purse?.Root;
            if (purse != null && !purse.IsChildOf(gui.m_player))
                Lift(purse.gameObject, 5, true);
            if (gui.m_splitDialog != null && gui.m_splitDialog.gameObject.activeInHierarchy)
                Lift(gui.m_splitDialog.gameObject, 8, true);
            if (gui.m_dragGo != null)
                Lift(gui.m_dragGo, 9, false);
            GameObject tipGo = UITooltip.m_tooltip;
            UITooltip current = UITooltip.m_current;
            // While the game tooltip is hidden, its show timer is advanced here by unscaled delta
            // time.
            if (current != null && tipGo != null && !tipGo.activeSelf)
                current.m_showTimer += Time.unscaledDeltaTime;
            if (tipGo != null)
            {
                Canvas tipCanvas = tipGo.GetComponent<Canvas>();
                if (tipCanvas == null)
                    tipCanvas = tipGo.AddComponent<Canvas>();
                // The game tooltip's canvas is created if missing and set to RunnerLimit above the
                // tree, written only when it differs.
                int order = OverTree(RunnerLimit);
                if (!tipCanvas.overrideSorting || tipCanvas.sortingOrder != order)
                {
                    tipCanvas.overrideSorting = true;
                    tipCanvas.sortingOrder = order;
                }
            }
            // The crafting panel, the info panel and the drop button are hidden on each call while
            // over, and LowerInventory turns them back on.
            if (gui.m_crafting != null && gui.m_crafting.gameObject.activeSelf)
                gui.m_crafting.gameObject.SetActive(false);
            if (gui.m_info != null && gui.m_info.gameObject.activeSelf)
                gui.m_info.gameObject.SetActive(false);
            if (gui.m_dropButton != null && gui.m_dropButton.gameObject.activeSelf)
                gui.m_dropButton.gameObject.SetActive(false);
        }

        // Сумка открылась: камень с курсора дерева переходит на курсор сумки.
        void LiftInventory(InventoryGui gui)
        {
            // invOver is set before the early return, so the transition runs once even without a
            // jewel. A gem on the tree cursor moves to the bag's drag cursor. A gem lifted from a
            // socket comes through the hand view, and a loose one is put in the hand. The tree
            // cursor is cleared either way.
            invOver = true;
            if (carried == null)
                return;
            Jewels.Gem gem = carried;
            bool fromSocket = carriedOrigin != null;
            carried = null;
            carriedOrigin = null;
            if (carriedImage != null)
                carriedImage.gameObject.SetActive(false);
            ItemDrop.ItemData item = fromSocket ? Jewels.HandFromView() : Jewels.PutInHandLoose(gem);
            if (item != null)
                gui.SetupDragItem(item, Jewels.Hand, 1);
        }

        void LowerInventory()
        {
            // Lowers every lifted canvas and then sets the crafting panel, the info panel and the
            // drop button active again.
            if (!invOver)
                return;
            invOver = false;
            LowerAll();
            InventoryGui gui = InventoryGui.instance;
            if (gui == null)
                return;
            if (gui.m_crafting != null)
                gui.m_crafting.gameObject.SetActive(true);
            if (gui.m_info != null)
                gui.m_info.gameObject.SetActive(true);
            if (gui.m_dropButton != null)
                gui.m_dropButton.gameObject.SetActive(true);
        }

        public void CarryFromInventory(ItemDrop.ItemData item)
        {
            // Starts dragging an inventory item while the tree is shown. It opens the tree if
            // needed and stops if the tree stays closed. It leaves craft mode, switches the
            // animator to unscaled time and shows the inventory. It then runs TickInventoryOver at
            // once, so the panels are lifted before the drag from the player's inventory begins.
            InventoryGui gui = InventoryGui.instance;
            Player player = Player.m_localPlayer;
            if (gui == null || player == null)
                return;
            if (!IsOpen)
                Open();
            if (!IsOpen)
                return;
            if (craftMode)
                SetCraftMode(false);
            InventoryRealTime(gui);
            if (!InventoryGui.IsVisible())
                gui.Show(null, 1);
            TickInventoryOver();
            JewelSfx.LiftedAt = Time.unscaledTime;
            gui.SetupDragItem(item, player.GetInventory(), 1);
        }

        bool PlaceIntoSocket(Node n)
        {
            // Places a gem from either cursor into an allocated socket. It returns false when
            // nothing was attempted: not a socket, no gem, or an insert that did not place. It
            // returns true when the click was used, including refusals shown to the player: an
            // unidentified gem, a reached limit or unpaid reveals.
            Player player = Player.m_localPlayer;
            if (!IsSocket(n) || bound == null || !bound.IsAllocated(n.Id) || player == null)
                return false;
            string liftedFrom = Jewels.Lifted;
            InventoryGui gui = InventoryGui.instance;
            // The tree cursor wins. The bag cursor is read only when nothing is carried.
            ItemDrop.ItemData bagJewel = carried == null ? BagCursorJewel() : null;
            Jewels.Gem gem = carried ?? Jewels.Gem.Of(bagJewel);
            if (gem == null)
                return false;
            if (gem.Unidentified)
            {
                Identify.TellNeedsIdentify();
                return true;
            }
            int limit = Jewels.LimitFor(gem);
            // A limit of 0 or less means no limit. CountIn gets the gem's kind plus the target
            // socket id and the origin socket id. With a limit of 2 and a count of 2, the gem is
            // refused with a message.
            if (limit > 0 && Jewels.CountIn(gem.Kind, new[] { n.Id, liftedFrom ?? carriedOrigin ?? "" }) >= limit)
            {
                Plugin.Log?.LogInfo("[Самоцветы] лимит " + limit + ": " + gem.Kind.Id + " в гнездо " + n.Id + " не встаёт");
                player.Message(MessageHud.MessageType.Center,
                    string.Format(L.Id("ui.jewel.limit", "Limit {0}: no more {1} can be set into the tree"),
                        limit, Localization.instance.Localize(L.Id("item." + gem.Kind.Id + ".name", gem.Kind.Name))));
                return true;
            }
            // An occupied socket is replaced only if the coins for nodes that depended on its gem
            // can be paid.
            if (Jewels.GemIn(n.Id) != null && !PayForReveals(n.Id))
                return true;
            Jewels.Gem swapped = null;
            Jewels.Loose(null);
            if (carried != null)
            {
                Jewels.Gem held = carried;
                string origin = carriedOrigin;
                carried = null;
                carriedOrigin = null;
                if (carriedImage != null)
                    carriedImage.gameObject.SetActive(false);
                // A gem lifted from another socket is swapped through MoveLiftedSwap. A loose gem
                // is placed directly, and the occupant read just before becomes the swapped gem. A
                // swapped gem goes back on the tree cursor as loose, with no origin.
                if (origin != null)
                    swapped = Jewels.MoveLiftedSwap(player, n.Id);
                else
                {
                    swapped = Jewels.GemIn(n.Id);
                    Jewels.Place(player, n.Id, held, false);
                }
                if (swapped != null)
                {
                    carried = swapped;
                    carriedOrigin = null;
                    ShowCarried();
                    Jewels.Loose(swapped);
                }
            }
            else
            {
                Plugin.Log?.LogInfo("[Самоцветы] ЛКМ по гнезду " + n.Id + ": на курсоре " + bagJewel.m_shared.m_name
                    + ", из руки " + ((gui != null ? gui.m_dragInventory : null) == Jewels.Hand) + ", поднято из " + Jewels.Lifted);
                // From the hand, this is the same swap or place. From the player's inventory,
                // InsertSwap moves the item and reports whether it was placed. A swapped gem is
                // put in the hand and becomes the new drag item; with no swap, the drag is set
                // with a null item.
                if (gui.m_dragInventory == Jewels.Hand)
                {
                    if (Jewels.Lifted != null)
                        swapped = Jewels.MoveLiftedSwap(player, n.Id);
                    else
                    {
                        swapped = Jewels.GemIn(n.Id);
                        Jewels.Drop();
                        Jewels.Place(player, n.Id, gem, false);
                    }
                }
                else
                {
                    bool placed;
                    swapped = Jewels.InsertSwap(player, n.Id, bagJewel, out placed);
                    if (!placed)
                        return false;
                }
                ItemDrop.ItemData back = swapped != null ? Jewels.PutInHandLoose(swapped) : null;
                gui.SetupDragItem(back, back != null ? Jewels.Hand : null, 1);
            }
            NodeView old;
            // The socket the gem was lifted from is repainted too, when it differs from the
            // target.
            if (liftedFrom != null && liftedFrom != n.Id && views.TryGetValue(liftedFrom, out old) && old != null)
                old.Refresh(bound);
            JewelSfx.Place();
            AfterJewelChange(n);
            return true;
        }

        // Узлы, которые держались на камне в гнезде, оплачиваются при его снятии.
        bool PayForReveals(string socket)
        {
            Progress progress = Progress.Current;
            if (progress == null)
                return true;
            // The refund list merges allocated nodes revealed at this socket with the nodes that
            // would drop without it, without duplicates. It returns true when there is no
            // progress, no cost or the payment succeeds, and false when the coins are short.
            var refund = new List<string>();
            foreach (string id in JewelReveal.RevealedAt(socket))
            {
                if (progress.Allocated.Contains(id))
                    refund.Add(id);
            }
            foreach (string id in progress.DroppedWithoutSocket(socket))
            {
                if (!refund.Contains(id))
                    refund.Add(id);
            }
            int cost = refund.Count > 0 ? progress.RefundCost(refund) : 0;
            return cost <= 0 || progress.PayCoins(cost);
        }

        void LiftFromSocket(Node n)
        {
            // Right click on a socket. It must pay for reveals first, then drops anything already
            // carried. With the inventory over the tree, the gem goes to the bag drag cursor
            // through the hand. Otherwise it goes to the tree cursor, and carriedOrigin remembers
            // the socket.
            if (Player.m_localPlayer == null)
                return;
            if (!PayForReveals(n.Id))
                return;
            DropCarried();
            if (invOver)
            {
                ItemDrop.ItemData item = Jewels.PutInHand(n.Id);
                Plugin.Log?.LogInfo("[Самоцветы] ПКМ по гнезду " + n.Id + ": в руке " + (item != null ? item.m_shared.m_name : "ничего") + ", сумка открыта");
                if (item != null)
                {
                    JewelSfx.LiftedAt = Time.unscaledTime;
                    InventoryGui.instance.SetupDragItem(item, Jewels.Hand, 1);
                }
            }
            else
            {
                Jewels.Gem gem = Jewels.LiftView(n.Id);
                Plugin.Log?.LogInfo("[Самоцветы] ПКМ по гнезду " + n.Id + ": на курсор дерева " + (gem != null ? gem.Kind.Id : "ничего"));
                if (gem == null)
                    return;
                carried = gem;
                carriedOrigin = n.Id;
                ShowCarried();
                JewelSfx.Lift();
            }
            AfterJewelChange(n);
        }

        void DragLater(ItemDrop.ItemData item, Inventory from)
        {
            // Queues one drag for TickPendingDrag. A later call replaces an earlier queued drag.
            pendingDrag = item;
            pendingDragFrom = from;
        }

        // Отложенный подъём предмета на курсор сумки — после отпускания ПКМ.
        void TickPendingDrag()
        {
            if (pendingDrag == null)
                return;
            // Waits while the right button is held in either input system. On release it starts
            // the drag only if the source still holds the item, and it clears the queue either
            // way.
            if (Input.GetMouseButton(1) || ZInput.GetMouseButton(1))
                return;
            InventoryGui gui = InventoryGui.instance;
            if (gui != null && pendingDragFrom != null && pendingDragFrom.ContainsItem(pendingDrag))
            {
                if (!InventoryGui.IsVisible())
                    gui.Show(null, 1);
                gui.SetupDragItem(pendingDrag, pendingDragFrom, 1);
            }
            pendingDrag = null;
            pendingDragFrom = null;
        }

        /// <summary>
        /// True when a jewel is on the tree cursor or on the bag cursor.
        /// </summary>
        bool CursorHasJewel { get { return carried != null || BagCursorJewel() != null; } }

        void ShowCarried()
        {
            // The image is created once under rootRect, 52 units square, centre-anchored and never
            // taking raycasts. Later calls only set the sprite and bring it to the top at the
            // pointer.
            if (carriedImage == null)
            {
                carriedImage = UiKit.Image(rootRect, "PT_CarriedJewel", null, Color.white);
                carriedImage.raycastTarget = false;
                carriedImage.preserveAspect = true;
                UiKit.Rect(carriedImage.gameObject, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(52f, 52f));
            }
            carriedImage.sprite = Jewels.IconOf(carried?.Kind);
            carriedImage.gameObject.SetActive(true);
            carriedImage.transform.SetAsLastSibling();
            FollowCursor();
        }

        internal void DropCarried()
        {
            // A loose gem is given to the player. A gem whose origin Jewels still marks as lifted
            // goes to Jewels.Drop, and the origin socket view repaints. Cursor state and image are
            // cleared even when nothing was carried.
            if (carried != null)
            {
                string origin = carriedOrigin;
                if (origin == null)
                {
                    Jewels.Give(Player.m_localPlayer, carried);
                    Jewels.Loose(null);
                }
                else if (Jewels.Lifted == origin)
                    Jewels.Drop();
                NodeView view;
                if (origin != null && views.TryGetValue(origin, out view) && view != null)
                    view.Refresh(bound);
            }
            carried = null;
            carriedOrigin = null;
            if (carriedImage != null)
                carriedImage.gameObject.SetActive(false);
        }

        /// <summary>
        /// Repaints the changed socket and shows its tooltip again.
        /// </summary>
        void AfterJewelChange(Node n)
        {
            NodeView view;
            if (views.TryGetValue(n.Id, out view) && view != null)
                view.Refresh(bound);
            ShowTooltip(n);
        }

        void FollowCursor()
        {
            if (carriedImage == null || rootRect == null)
                return;
            // Overlay canvases convert screen points with no camera; others use the canvas world
            // camera. The point is made relative to rootRect's centre, which matches the centre
            // anchor from ShowCarried, then shifted 14 right and 14 down so the icon sits beside
            // the pointer.
            Camera cam = canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay ? canvas.worldCamera : null;
            Vector2 local;
            if (RectTransformUtility.ScreenPointToLocalPointInRectangle(rootRect, Input.mousePosition, cam, out local))
                carriedImage.rectTransform.anchoredPosition = local - rootRect.rect.center + new Vector2(14f, -14f);
        }

        void TickJewels()
        {
            // The inventory and delayed-drag ticks always run, and the rest only while a gem is on
            // the tree cursor. Closing the tree or entering craft mode drops it. A right click
            // drops it and sets swallowRightUntil one second ahead. Otherwise the icon follows the
            // pointer.
            TickInventoryOver();
            TickPendingDrag();
            if (carried == null)
                return;
            if (!IsOpen || craftMode)
            {
                DropCarried();
                return;
            }
            if (Input.GetMouseButtonDown(1))
            {
                swallowRightUntil = Time.unscaledTime + 1f;
                DropCarried();
                JewelSfx.Place();
                return;
            }
            FollowCursor();
        }
    }
}
