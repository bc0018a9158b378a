/*
 * Adds the crafting-task reroll and tracking controls, the tabs and drawing for trees supplied
 * through the Api, and the layering that keeps the game's inventory usable over the window. A
 * custom tree is built under content while the window's other content children are hidden and the
 * main pan and zoom are saved; LeaveCustom restores all three. PaintCustom recolours nodes and
 * links from Api.Trees state after every take or give-back. TickInventoryOver checks jewel focus,
 * puts the inventory animator on unscaled time and, while the inventory is visible, uses Lift to
 * give inventory pieces canvases sorted above the tree; LowerAll and LowerInventory undo this. A
 * jewel the window carries is handed to the inventory's drag cursor when the inventory appears.
 */
using System;
using System.Collections.Generic;
using Jotunn.Managers;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Selnotix.Api;
using Api = Selnotix.Api;

namespace PassiveTree.UI
{
    /// <summary>The tree panel: the passive tree, crafting mode and the custom trees.</summary>
    public partial class TreeWindow : MonoBehaviour, IWikiHost, IClassTreeHost
    {
        /// <summary>The reroll row. The price stands beside the label, and the
        ///   eye icon sits inside the button on its right edge.</summary>
        private float LayoutTaskReroll(Button button, float width)
        {
            // Both values come from the same Craft profile. Only affordability decides
            // interactable, so a price the player cannot pay leaves the button visible but
            // disabled.
            var price = CraftWorkRuntime.RerollPrice(Craft);
            var afford = CraftWorkRuntime.CanAffordReroll(Craft);
            button.interactable = afford;

            // A price of zero or less shows the localized free word in the Good colour. Otherwise
            // the price is formatted with the culture's group separators, so 12500 becomes 12,500
            // in English. It is gold when affordable and a fixed other colour when not.
            var tag = price <= 0
                ? $"<color=#{ColorUtility.ToHtmlStringRGB(RefinedUI.Good)}>"
                  + L.Id("ui.craft.reroll-free", "free") + "</color>"
                : "<color=#" + (afford ? ColorUtility.ToHtmlStringRGB(RefinedUI.Gold) : "d0503c") + ">" +
                  price.ToString("N0") + "</color>";

            // The last argument is CraftButtonHeight when a price is shown and 16 otherwise.
            // Whatever CraftButtonLabel returns is this method's return value.
            var height = CraftButtonLabel(button, L.Id("ui.craft.reroll", "New task") + " · " + tag,
                12f, 96f, width * 0.42f, price > 0 ? CraftButtonHeight : 16f);

            // 20px square. preserveAspect centers it inside those bounds.
            var icon = button.transform.Find("RerollEye")?.GetComponent<Image>();
            // The icon is looked up by name and created only when missing, so repeated layouts
            // reuse one child instead of stacking new ones.
            if (icon == null)
            {
                icon = UiKit.Image(button.transform, "RerollEye", EyeSprite(), Color.white, Image.Type.Simple);
                // Not a raycast target, so clicks on the icon still reach the button.
                icon.raycastTarget = false;
                icon.preserveAspect = true;
            }
            // Hidden for a free reroll, and also when EyeSprite gave no sprite.
            icon.gameObject.SetActive(price > 0 && icon.sprite != null);

            var r = icon.rectTransform;
            // Anchor and pivot sit on the button's right middle, so the icon's right edge is 8 px
            // inside the button's right edge, centred vertically. This is reapplied on every
            // layout.
            r.anchorMax = r.anchorMin = new Vector2(1f, 0.5f);
            r.pivot = new Vector2(1f, 0.5f);
            r.sizeDelta = new Vector2(20f, 20f);
            r.anchoredPosition = new Vector2(-8f, 0f);

            return height;
        }

        /// <summary>The tracking checkbox. Flips the setting, saves it and
        ///   redraws the tracker and the task list.</summary>
        private void ToggleTaskTrack()
        {
            // without it, Space would press the same checkbox again.
            UnityEngine.EventSystems.EventSystem.current?.SetSelectedGameObject(null);

            // With no Craft profile nothing is toggled, but the deselect above has already
            // happened.
            var p = Craft;
            if (p == null) return;
            // The setting is saved right away, before the tracker and list are redrawn.
            p.Quests.Track = !p.Quests.Track;
            p.Save();
            Sfx.Pick();
            CraftQuestTracker.Invalidate();
            RefreshCraftTasks();
        }

        /// <summary>The eye. Pays the shown price through
        ///   <see cref="CraftWorkRuntime.Reroll"/> and replaces the entry.
        ///   Declined, the reason is shown on the screen.</summary>
        private void RerollGlobalTask(int i)
        {
            UnityEngine.EventSystems.EventSystem.current?.SetSelectedGameObject(null);

            var p = Craft;
            // Stops on a missing profile, an index outside craftTaskRows, or a row without a key.
            if (p == null || i < 0 || i >= craftTaskRows.Count || craftTaskRows[i].Key == null) return;

            // Read before Reroll, so the message quotes the price the attempt was judged against.
            var price = CraftWorkRuntime.RerollPrice(p);
            var result = CraftWorkRuntime.Reroll(p, craftTaskRows[i].Key);
            if (result == CraftWorkRuntime.RerollResult.Poor)
            {
                // Any exception while building or showing the message is swallowed. Either way the
                // method returns without refreshing the list.
                try
                {
                    Player.m_localPlayer?.Message(MessageHud.MessageType.Center,
                        string.Format(L.Id("ui.craft.reroll-poor", "A new task costs {0} {1}"), price,
                            Localization.instance.Localize(Progress.EyeName())));
                }
                catch { }
                return;
            }
            // NoTask gets the same handling: a message and no refresh.
            if (result == CraftWorkRuntime.RerollResult.NoTask)
            {
                try
                {
                    Player.m_localPlayer?.Message(MessageHud.MessageType.Center,
                        L.Id("ui.craft.reroll-none", "No other task fits right now"));
                }
                catch { }
                return;
            }

            // Every result other than Poor and NoTask counts as success: sound, tracker
            // invalidated, and the list rebuilt so the replaced entry appears.
            Sfx.Pick();
            CraftQuestTracker.Invalidate();
            RefreshCraftTasks();
        }

        /// <summary>Id of the custom tree on screen; null while the panel
        ///   shows its own trees.</summary>
        internal String CustomShown => customShown;

        /// <summary>
        ///   Rebuilds the tab row: one tab per Selnotix.Api.CustomTree that
        ///   asks for a button, after the two built-in tabs. A shown custom
        ///   tree that lost its tab is left.
        /// </summary>
        internal void RefreshCustomTabs()
        {
            // Without the tab row there is nothing to build, and the shown custom tree is not
            // checked.
            if (treeSwitchBox == null) return;

            // Old custom tabs are destroyed and forgotten first, so repeated calls rebuild the row
            // rather than duplicating it.
            foreach (var t in customTabs)
                if (t.Item1 != null) Destroy(t.Item1.gameObject);
            customTabs.Clear();

            // what follows is built per tree, right here, not before.
            //   It reads tree.Id into the closure and nothing else.

            var col = 2;
            // Custom tabs start at column 2 and step 178 px, so the first sits at x = 356, after
            // the two built-in tabs.
            foreach (var tree in Api.Trees.Buttons)
            {
                // The id is copied per iteration, so each tab's closure opens its own tree.
                var tid = tree.Id;
                var btn = Tab(treeSwitchBox, tree.Title ?? tid, col * 178f, () => OpenCustom(tid));
                customTabs.Add((btn, tid));
                col++;
            }
            // 170 px per tab plus 8 px gaps. With one custom tab, col is 3 and the width is 170·3
            // + 8·2 = 526, matching the 178 px step.
            treeSwitchBox.sizeDelta = new Vector2(170f * col + 8f * (col - 1), TabH);

            // The shown tree's own id is passed, so LeaveCustom's id check lets it close.
            if (customShown != null && !customTabs.Exists(x => x.Item2 == customShown))
                LeaveCustom(customShown);

            PaintTabs();
        }

        /// <summary>
        /// Opens the panel if needed and shows the passive tree or crafting mode. The second IsOpen
        /// check stops when Open did not succeed. LeaveCustom(null) drops any custom tree first,
        /// restoring the main pan and zoom.
        /// </summary>
        internal void OpenTree(Boolean craft)
        {
            if (!IsOpen) Open();
            if (!IsOpen) return;
            LeaveCustom(null);
            SetCraftMode(craft);
        }

        /// <summary>Selnotix.Api.StartTree(id): put the panel up with that tree
        ///   shown.</summary>
        internal void OpenCustom(String id)
        {
            // An unknown id does nothing, and the panel is not opened either.
            var tree = Api.Trees.Find(id);
            if (tree == null) return;

            if (!IsOpen) Open();
            if (!IsOpen || content == null) return;

            // Asking again for the tree already shown only repaints it, keeping its view.
            if (customShown == id) { PaintCustom(); return; }

            // A different custom tree is left first. LeaveCustom restores the main view, so the
            // pan and zoom saved below are always the passive tree's, not the previous custom
            // tree's reset view.
            LeaveCustom(null);
            SetCraftMode(false);
            CancelPending();
            HideTooltip();

            // Must run before content is reset to the origin and zoom 1 below, or LeaveCustom
            // would restore the custom view.
            customMainPan = content.anchoredPosition;
            customMainZoom = zoom;
            customShown = id;
            zooming = false;

            // customRoot must exist before HideForCustom, which skips exactly this object.
            var go = UiKit.Go("PT_CustomTree_" + id, content);
            customRoot = UiKit.Rect(go, new Vector2(.5f, .5f), Vector2.zero, new Vector2(100, 100));

            BuildCustom(tree);

            HideForCustom();
            // Reset to the origin at scale 1, so node X and Y map directly onto screen offsets
            // from the centre.
            content.anchoredPosition = Vector2.zero;
            zoom = 1f;
            content.localScale = Vector3.one;

            // Parented to root rather than content, so HideForCustom never hides it and zoom never
            // scales it. It is anchored top centre, 40 px down, 900×36.
            customHeader = UiKit.Text(root.transform, "CustomTreeHeader", "", 24f, TreeStyle.Gold,
                TextAlignmentOptions.Center, true);
            UiKit.Rect(customHeader.gameObject, new Vector2(.5f, 1f), new Vector2(0, -40),
                new Vector2(900, 36), new Vector2(.5f, 1f));
            customHeader.raycastTarget = false;

            PaintCustom();
            PaintTabs();
        }

        /// <summary>
        /// Closes the shown custom tree. Null closes whatever is shown, an id closes only that
        /// tree, and with nothing shown it does nothing. It destroys the root and header, forgets
        /// views and links, and reactivates exactly what HideForCustom hid. It restores the saved
        /// pan, and the zoom when the saved value is above zero, then marks culling and visibility
        /// dirty so the main tree recomputes.
        /// </summary>
        internal void LeaveCustom(String id)
        {
            if (customShown == null || (id != null && id != customShown)) return;

            customShown = null;
            HideTooltip();

            if (customRoot != null) Destroy(customRoot.gameObject);
            customRoot = null;
            if (customHeader != null) Destroy(customHeader.gameObject);
            customHeader = null;
            customViews.Clear();
            customLinks.Clear();

            foreach (var o in customHidden) if (o != null) o.SetActive(true);
            customHidden.Clear();

            if (content != null)
            {
                content.anchoredPosition = customMainPan;
                if (customMainZoom > 0f) { zoom = customMainZoom; content.localScale = Vector3.one * zoom; }
            }
            cullDirty = true; visibleDirty = true;

            PaintTabs();
        }

        /// <summary>Hides everything under the content but the custom tree,
        ///   remembering what it hid, so one tree is on the screen at a time.</summary>
        internal void HideForCustom()
        {
            if (customShown == null || content == null) return;
            // Only direct children of content are visited.
            for (var k = 0; k < content.childCount; k++)
            {
                var o = content.GetChild(k).gameObject;
                if (customRoot != null && o == customRoot.gameObject) continue;
                // Children already inactive are neither touched nor recorded, so LeaveCustom will
                // not switch on something that was off.
                if (!o.activeSelf) continue;
                o.SetActive(false);
                customHidden.Add(o);
            }
        }

        // ---- building ------------------------------------------------------

        private static NodeSize SizeOf(CustomNodeKind k)
        {
            // Every kind other than Keystone and Small, Start included, gets the Notable size.
            switch (k)
            {
                case CustomNodeKind.Keystone: return NodeSize.Keystone;
                case CustomNodeKind.Small: return NodeSize.Small;
                default: return NodeSize.Notable;
            }
        }

        private void BuildCustom(CustomTree t)
        {
            // one line per connection, however many ways it names itself.
            var seen = new HashSet<string>();
            foreach (var n in t.Nodes)
                foreach (var nb in Api.Trees.Neighbours(t, n.Id))
                {
                    // Orders the two ids ordinally so both directions make one key. Node b with
                    // neighbour a gives "a,b", the same key as node a with neighbour b.
                    var k = string.CompareOrdinal(n.Id, nb) < 0 ? n.Id + "," + nb : nb + "," + n.Id;
                    if (!seen.Add(k)) continue;
                    var o = Api.Trees.Node(t, nb);
                    // A neighbour id that names no node draws nothing, though its key is already
                    // recorded.
                    if (o == null) continue;
                    // The line is a bar centred on the midpoint, as long as the distance and
                    // rotated by atan2. For A(0,0) and B(100,100): centre (50,50), length about
                    // 141.4, angle 45°.
                    var A = new Vector2(n.X, n.Y);
                    var B = new Vector2(o.X, o.Y);
                    var d = B - A;
                    var line = UiKit.Image(customRoot, "Link", UiKit.White, TreeStyle.GoldDim);
                    line.raycastTarget = false;
                    var lr = line.rectTransform;
                    lr.anchorMin = lr.anchorMax = new Vector2(.5f, .5f);
                    lr.pivot = new Vector2(.5f, .5f);
                    lr.anchoredPosition = (A + B) * .5f;
                    lr.sizeDelta = new Vector2(d.magnitude, 4f);
                    lr.localRotation = Quaternion.Euler(0, 0, Mathf.Atan2(d.y, d.x) * Mathf.Rad2Deg);
                    // Both end ids are kept so PaintCustom can tell when both are taken.
                    customLinks.Add((line, n.Id, nb));
                }

            // Nodes are built after every link, so as later siblings they draw over the lines.
            foreach (var n in t.Nodes)
            {
                var sz = SizeOf(n.Kind);
                var size = TreeStyle.Size(sz) * ZoomStep;
                var go = UiKit.Go("CustomNode_" + n.Id, customRoot);
                UiKit.Rect(go, new Vector2(.5f, .5f), new Vector2(n.X, n.Y), new Vector2(size, size));
                var v = go.AddComponent<CustomNodeView>();
                v.Window = this; v.Tree = t; v.Data = n; v.Size = sz;
                v.Glow = UiKit.Image(go.transform, "Glow", UiKit.SoftGlow, Color.clear);
                UiKit.Stretch(v.Glow.gameObject, -size * FlashRest, -size * FlashRest, -size * FlashRest, -size * FlashRest);
                v.Glow.raycastTarget = false;

                // Bg is the node's only raycast target, so clicks on the node land on it.
                v.Bg = UiKit.Image(go.transform, "Bg", UiKit.Circle, new Color(.09f, HeadBgY, HeadBgY, .96f));
                UiKit.Stretch(v.Bg.gameObject, size * .08f, size * .08f, size * .08f, size * .08f);
                v.Bg.raycastTarget = true;

                if (n.Icon != null)
                {
                    v.Icon = UiKit.Image(go.transform, "Icon", n.Icon, Color.white);
                    UiKit.Stretch(v.Icon.gameObject, size * .16f, size * .16f, size * .16f, size * .16f);
                    v.Icon.raycastTarget = false;
                }
                // Built with frame state 0; PaintCustom swaps in state 2 once the node is taken.
                var fr = UiKit.NodeFrame(sz, 0);
                if (fr != null)
                {
                    v.Frame = UiKit.Image(go.transform, "Frame", fr, Color.white);
                    UiKit.Stretch(v.Frame.gameObject, 0, 0, 0, 0);
                    v.Frame.raycastTarget = false;
                }

                customViews[n.Id] = v;
            }
        }

        private void PaintCustom()
        {
            // If the tree has left the Api, nothing is repainted.
            var t = Api.Trees.Find(customShown);
            if (t == null) return;

            foreach (var kv in customViews)
            {
                var v = kv.Value;
                var start = v.Data.Kind == CustomNodeKind.Start;
                var taken = Api.Trees.IsTaken(t.Id, v.Data.Id);
                // Ready means not yet taken and allowed by CanTake.
                var ready = !taken && Api.Trees.CanTake(t.Id, v.Data.Id);

                if (v.Frame != null)
                    v.Frame.sprite = UiKit.NodeFrame(v.Size, taken ? 2 : 0) ?? v.Frame.sprite;
                // Taken nodes and the start are full white, ready nodes light grey, the rest
                // darker and slightly transparent.
                if (v.Icon != null)
                    v.Icon.color = (taken || start) ? Color.white
                        : ready ? new Color(.85f, .85f, .85f, 1f)
                        : new Color(PlaqueMinScale, PlaqueMinScale, PlaqueMinScale, .9f);
                // A warm glow for taken, a cool one for ready, none otherwise.
                if (v.Glow != null)
                    v.Glow.color = taken ? new Color(1f, .78f, .40f, .55f)
                        : ready ? new Color(AttrScale, .88f, 1f, FlashRest)
                        : Color.clear;
            }

            foreach (var link in customLinks)
            {
                var lr = link.Item1.rectTransform;
                // A link lights only when both ends are taken, and it thickens from 4 to 6 px.
                var on = Api.Trees.IsTaken(t.Id, link.Item2) && Api.Trees.IsTaken(t.Id, link.Item3);
                link.Item1.color = on ? TreeStyle.GoldLine : TreeStyle.GoldDim;
                lr.sizeDelta = new Vector2(lr.sizeDelta.x, on ? 6f : 4f);
            }

            if (customHeader != null)
                customHeader.text = (t.Title ?? t.Id) + "   ·   " +
                                    string.Format(L.Id("ui.customtree.points", "points {0}"), Api.Trees.FreePoints(t));
        }

        private void CustomNodeClicked(CustomNodeView v, Boolean right)
        {
            // Right click gives a node back and left click takes it. The sound plays only when the
            // Api accepts. The repaint and tooltip follow either way, so a refused click still
            // refreshes the footer.
            if (right ? Api.Trees.GiveBack(v.Tree.Id, v.Data.Id) : Api.Trees.Take(v.Tree.Id, v.Data.Id))
                Sfx.Pick();
            PaintCustom();
            ShowCustomTooltip(v);
        }

        /// <summary>Internal seam, not the player's. What a click on a custom
        ///   node does, for a test to do on a machine that has no cursor over
        ///   the window.</summary>
        internal Boolean TestClickCustom(String node, Boolean right)
        {
            // Null becomes an empty string because a Dictionary throws on a null key. An unknown
            // node returns false without a click.
            if (!customViews.TryGetValue(node ?? "", out var v)) return false;
            CustomNodeClicked(v, right);
            return true;
        }

        /// <summary>Number of custom tabs in the row.</summary>
        internal Int32 TestCustomTabs => customTabs.Count;

        /// <summary>
        /// Views built for the shown custom tree, zero when none is shown.
        /// </summary>
        internal Int32 TestCustomNodes => customViews.Count;

        /// <summary>
        /// True while HideForCustom has hidden at least one main object.
        /// </summary>
        internal Boolean TestMainHidden => customHidden.Count > 0;

        private void ShowCustomTooltip(CustomNodeView v)
        {
            // Needs the tooltip and a view, or nothing is shown.
            if (tooltip == null || v == null) return;
            var n = v.Data;
            var t = v.Tree;
            var tid = t.Id;

            // A throwaway Node lets the shared tooltip code describe a custom node. Stats and the
            // socket trail are cleared so nothing from a passive node carries over.
            tipNode = new Node { Id = n.Id, Name = n.Name, Size = v.Size, Extra = n.Description };
            tipStats = null;
            trailSocket = null;
            // As the last sibling the card draws over the tree.
            tooltip.SetAsLastSibling();
            tooltip.gameObject.SetActive(true);

            tipTitle.text = n.Name ?? n.Id;
            tipKind.text = (n.Kind == CustomNodeKind.Start
                               ? L.Id("ui.customtree.start", "Start")
                               : KindWord(v.Size)) + " · " + (t.Title ?? tid);

            var rows = Api.Trees.RowsText(n);
            // Rows come first, then the description on a new line. With no rows only the
            // description shows, or nothing.
            tipBody.text = rows.Length > 0
                ? rows + (string.IsNullOrEmpty(n.Description) ? "" : "\n" + n.Description)
                : (n.Description ?? "");

            // The start node gets no footer. A taken node says whether it can be given back; an
            // untaken one whether it can be taken.
            var foot = n.Kind == CustomNodeKind.Start
                ? ""
                : Api.Trees.IsTaken(tid, n.Id)
                    ? (Api.Trees.CanGiveBack(tid, n.Id)
                        ? L.Id("ui.customtree.give-back", "Taken. RMB - give it back.")
                        : L.Id("ui.customtree.holds", "Taken. Other nodes hang on it."))
                    : (Api.Trees.CanTake(tid, n.Id)
                        ? L.Id("ui.customtree.take", "LMB - take it.")
                        : L.Id("ui.customtree.closed", "Unavailable: not connected, or no points left."));

            string extra = null;
            // The footnote is a callback supplied with the tree. If it throws, the error is logged
            // as a warning and the card is shown without it.
            try { extra = t.Footnote?.Invoke(n.Id); }
            catch (Exception e) { Plugin.Log?.LogWarning("[API] " + tid + " Footnote: " + e.Message); }
            // A footnote goes above the standard footer line.
            if (!string.IsNullOrEmpty(extra))
                foot = foot.Length > 0 ? extra + "\n" + foot : extra;

            tipFoot.text = FootRich(foot);

            // the fields that tree said nothing about, gone from the card, not
            // left stale from the node before.
            if (tipRunes != null) tipRunes.gameObject.SetActive(false);
            if (tipCorrupt != null) tipCorrupt.gameObject.SetActive(false);
            if (dmgPanel != null) dmgPanel.gameObject.SetActive(false);

            // The card is pinned exactly when tipSticky is set.
            tipPinned = tipSticky;
            LayoutTooltip();
            PositionTooltip();
            TintTip();
        }

        /// <summary>True while the window carries a jewel.</summary>
        public Boolean CarryingJewel => carried != null;

        /// <summary>A jewel socket of the passive tree. Crafting mode has none.</summary>
        private Boolean IsSocket(Node n) => n != null && !craftMode && n.Size == NodeSize.Socket;

        /// <summary>The sorting order <paramref name="above"/> steps over the
        ///   tree's canvas.</summary>
        private Int32 OverTree(Int32 above) =>
            (canvas != null ? canvas.sortingOrder : 1000) + above;

        /// <summary>Puts <paramref name="go"/> above our canvas's order. A
        ///   canvas is added where it has none (and a raycaster when it takes
        ///   clicks), and what it had before is remembered.</summary>
        private void Lift(GameObject go, Int32 above, Boolean clicks)
        {
            // Nothing is lifted for a null object.
            if (go == null) return;
            var gui = InventoryGui.instance;
            // An object that is or contains the crafting panel is never given a canvas.
            if (gui != null && gui.m_crafting != null && gui.m_crafting.IsChildOf(go.transform))
                return;

            // nor anything holding the sheet's portrait area.
            var portrait = PassiveTree.Gear.Module.CurrentSheet?.PortraitArea;
            // Anything containing the sheet's portrait area is skipped as well.
            if (portrait != null && portrait.IsChildOf(go.transform)) return;

            // On the first lift, or after the remembered canvas was destroyed, records whether a
            // canvas already existed and its override and order. LowerAll uses this to restore a
            // canvas it found or destroy one it added.
            if (!lifted.TryGetValue(go, out var lift) || lift.Canvas == null)
            {
                var existing = go.GetComponent<Canvas>();
                var had = existing != null;
                if (!had) existing = go.AddComponent<Canvas>();
                lift = new Lifted { Canvas = existing, Override = had && existing.overrideSorting,
                    Order = had ? existing.sortingOrder : 0, Added = !had };
                lifted[go] = lift;
                // A raycaster is added only for clickable objects without one, and only an added
                // one is recorded for removal.
                if (clicks && go.GetComponent<GraphicRaycaster>() == null) lift.Ray = go.AddComponent<GraphicRaycaster>();
            }
            var over = OverTree(above);
            // Writes only on a difference, so the per-tick calls leave an already lifted canvas
            // alone. With the canvas at order 50 and above 5, the order becomes 55.
            if (!lift.Canvas.overrideSorting || lift.Canvas.sortingOrder != over)
            {
                lift.Canvas.overrideSorting = true;
                lift.Canvas.sortingOrder = over;
            }
        }

        /// <summary>Puts every lifted object back as the game made it and
        ///   forgets them all.</summary>
        private void LowerAll()
        {
            foreach (var kv in lifted)
            {
                var lift = kv.Value;
                // Objects destroyed since lifting are skipped.
                if (kv.Key == null) continue;
                // DestroyImmediate removes the components at once, not at the end of the frame.
                if (lift.Ray != null) UnityEngine.Object.DestroyImmediate(lift.Ray);
                if (lift.Canvas == null) continue;
                // A canvas this class added is removed; one the object already had gets back its
                // override and order.
                if (lift.Added) UnityEngine.Object.DestroyImmediate(lift.Canvas);
                else
                {
                    lift.Canvas.overrideSorting = lift.Override;
                    lift.Canvas.sortingOrder = lift.Order;
                }
            }
            lifted.Clear();
        }

        /// <summary>The parent of <paramref name="c"/>, unless it lies inside
        ///   the player doll's frame.</summary>
        private static GameObject Plate(InventoryGui gui, Component c)
        {
            // Null when c is null, has no parent, or when gui.m_player is null. The parent is also
            // rejected when it lies under m_player, which is lifted whole.
            var p = c != null ? c.transform.parent : null;
            return p != null && gui.m_player != null && !p.IsChildOf(gui.m_player.transform) ? p.gameObject : null;
        }

        /// <summary>Lets the inventory's animator run on unscaled time.</summary>
        private void InventoryRealTime(InventoryGui gui)
        {
            // Takes the animator only once, so the mode saved is the game's own and not unscaled
            // time from an earlier call.
            if (invAnimTaken || gui == null) return;
            invAnimator = gui.m_animator;
            if (invAnimator == null) return;
            invAnimMode = invAnimator.updateMode;
            // Unscaled time makes the animator ignore Time.timeScale.
            invAnimator.updateMode = AnimatorUpdateMode.UnscaledTime;
            invAnimTaken = true;
        }

        /// <summary>
        /// Restores the saved mode if the animator still exists, and clears the flag so a later
        /// InventoryRealTime saves it afresh.
        /// </summary>
        private void InventoryGameTime()
        {
            if (!invAnimTaken) return;
            if (invAnimator != null) invAnimator.updateMode = invAnimMode;
            invAnimTaken = false;
        }

        /// <summary>
        ///   True exactly while a jewel is dragged in the inventory over the
        ///   open passive tree. The allocated sockets are collected, and the
        ///   tiles, links and node views are redrawn when this changes.
        /// </summary>
        private void TickJewelFocus()
        {
            // Needs the panel open outside crafting mode, a bound profile, and a jewel on the
            // inventory's cursor.
            var on = IsOpen && !craftMode && bound != null && BagCursorJewel() != null;
            // Only a change of state does work; otherwise the tick returns here.
            if (on == jewelFocus) return;
            jewelFocus = on;
            focusHits.Clear();
            // Collects the allocated ids that are sockets. When focus ends, the set stays empty.
            if (on) foreach (var id in bound.Allocated)
                if (Tree.Nodes.TryGetValue(id, out var n) && n.Size == NodeSize.Socket) focusHits.Add(id);
            // the tiles and links depend on the same state, so they re-decide too.
            MarkTilesDirty();
            RefreshLinkStates();
            foreach (var kv in views) kv.Value?.Refresh(bound);
        }

        /// <summary>The jewel on the inventory's cursor, taken from the
        ///   player's bag or the hand; null otherwise.</summary>
        private static ItemDrop.ItemData BagCursorJewel()
        {
            var gui = InventoryGui.instance;
            var p = Player.m_localPlayer;
            // Needs the inventory visible and a drag with both its item and its source inventory
            // set.
            if (gui == null || p == null || !InventoryGui.IsVisible() || gui.m_dragItem == null || gui.m_dragInventory == null)
                return null;
            // The drag must come from the player's own inventory or Jewels.Hand; other inventories
            // are rejected.
            if (gui.m_dragInventory != p.GetInventory() && gui.m_dragInventory != Jewels.Hand) return null;
            // The item must be a jewel still held in that inventory.
            if (!Jewels.Is(gui.m_dragItem) || !gui.m_dragInventory.ContainsItem(gui.m_dragItem)) return null;
            return gui.m_dragItem;
        }

        // ---- inventory layering --------------------------------------------

        private void TickInventoryOver()
        {
            // Jewel focus is checked first, then the animator, then the layering.
            TickJewelFocus();
            var gui = InventoryGui.instance;

            // The animator goes to unscaled time whenever the panel is open, even before the
            // inventory shows.
            if (IsOpen && gui != null) InventoryRealTime(gui);

            var want = IsOpen && gui != null && InventoryGui.IsVisible();
            // LiftInventory or LowerInventory runs only on a change of visibility.
            if (want != invOver)
            {
                if (want) LiftInventory(gui);
                else LowerInventory();
            }

            if (!invOver) return;

            // Order offsets: panels and the purse +5, the split dialog +8, the drag icon +9
            // without clicks, and the game tooltip at RunnerLimit.
            Lift(gui.m_player != null ? gui.m_player.gameObject : null, 5, clicks: true);

            Lift(Plate(gui, gui.m_armor), 5, clicks: true);
            Lift(Plate(gui, gui.m_weight), 5, clicks: true);

            // the purse.
            var purse = PassiveTree.Gear.Module.CurrentSheet?.Purse?.Root;
            // A purse under m_player is skipped because lifting m_player already covers it.
            if (purse != null && !purse.IsChildOf(gui.m_player)) Lift(purse.gameObject, 5, clicks: true);

            if (gui.m_splitDialog != null && gui.m_splitDialog.gameObject.activeInHierarchy)
                Lift(gui.m_splitDialog.gameObject, 8, clicks: true);

            if (gui.m_dragGo != null) Lift(gui.m_dragGo, 9, clicks: false);

            // the game's hover tooltip: its timer keeps running, and it sits on top.
            var tt = UITooltip.m_tooltip;
            var cur = UITooltip.m_current;
            // The unscaled delta is added only while the tooltip object is inactive, before it
            // appears.
            if (cur != null && tt != null && !tt.activeSelf) cur.m_showTimer += Time.unscaledDeltaTime;
            if (tt != null) Lift(tt, RunnerLimit, clicks: false);

            // These are switched off on every tick while lifted, so reactivation by the game is
            // undone at once. LowerInventory turns them back on.
            if (gui.m_crafting != null && gui.m_crafting.gameObject.activeSelf) gui.m_crafting.gameObject.SetActive(false);
            if (gui.m_info != null && gui.m_info.gameObject.activeSelf) gui.m_info.gameObject.SetActive(false);
            if (gui.m_dropButton != null && gui.m_dropButton.gameObject.activeSelf) gui.m_dropButton.gameObject.SetActive(false);
        }

        private void LiftInventory(InventoryGui gui)
        {
            // Set first, so the next tick lifts the pieces.
            invOver = true;

            // The window's carry is cleared and its image hidden before the jewel goes to the
            // hand. A socketed jewel comes through HandFromView, a loose one through
            // PutInHandLoose. If neither returns an item, the carry is still cleared.
            if (carried != null)
            {
                var gem = carried;
                var fromSocket = carriedOrigin != null;
                carried = null;
                carriedOrigin = null;
                if (carriedImage != null) carriedImage.gameObject.SetActive(false);

                var dragItem = fromSocket ? Jewels.HandFromView() : Jewels.PutInHandLoose(gem);
                if (dragItem != null) gui.SetupDragItem(dragItem, Jewels.Hand, 1);
            }
        }

        private void LowerInventory()
        {
            // The guard stops a second call from restoring lifted objects and panels twice.
            if (!invOver) return;
            invOver = false;
            LowerAll();

            var gui = InventoryGui.instance;
            if (gui == null) return;
            // All three panels are reactivated, whether or not they were active before lifting.
            if (gui.m_crafting != null) gui.m_crafting.gameObject.SetActive(true);
            if (gui.m_info != null) gui.m_info.gameObject.SetActive(true);
            if (gui.m_dropButton != null) gui.m_dropButton.gameObject.SetActive(true);
        }

        /// <summary>
        ///   Opens the passive tree and the inventory, and puts the item from
        ///   the player's inventory on the inventory's cursor.
        /// </summary>
        public void CarryFromInventory(ItemDrop.ItemData item)
        {
            var gui = InventoryGui.instance;
            var p = Player.m_localPlayer;
            if (gui == null || p == null) return;
            // Returns if Open did not succeed. Crafting mode is left because IsSocket finds no
            // sockets there.
            if (!IsOpen) Open();
            if (!IsOpen) return;
            if (craftMode) SetCraftMode(false);

            // The animator is switched before Show starts the inventory's animation.
            InventoryRealTime(gui);
            if (!InventoryGui.IsVisible()) gui.Show(null, 1);
            // One tick runs now, so layering is in place before the drag starts rather than on the
            // next tick.
            TickInventoryOver();

            // Records the lift time on JewelSfx.
            JewelSfx.LiftedAt = Time.unscaledTime;

            // The drag starts from the player's own inventory with an amount of 1, which
            // BagCursorJewel accepts as a source.
            gui.SetupDragItem(item, p.GetInventory(), 1);
        }
    }
}
