/*
 * Builds and drives the row of advanced-class portraits under the path picker, a hover card for
 * one portrait, and a read-only panel that previews one class's tree. BuildPathClassRow rebuilds
 * the plate from pathClassRowFor, and each portrait's HoverShow calls ShowPathClassCard on enter
 * and exit and OpenPathClassPanel on click. OpenPathClassPanel previews the class's path, hides
 * the card, builds the panel once, refills it only when the class changes, then lays it out.
 * Folding changes only the panel's height; closing destroys the panel, so the next open builds it
 * again. RefreshPathPicker tears the picker down through DropPathClasses, and the Test members
 * drive and read back this same state.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using Jotunn.Extensions;
using Splatform;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace PassiveTree.UI
{
    public partial class TreeWindow : MonoBehaviour, IWikiHost, IClassTreeHost
    {
        private void BuildPathClassRow()
        {
            // Any earlier plate is destroyed first so repeated calls never stack plates; the row
            // reference goes with it because its transform lives inside the plate.
            if (pathClassPlate != null)
            {
                Destroy(pathClassPlate.gameObject);
                pathClassPlate = null;
            }
            pathClassRow = null;
            ShowPathClassCard(null);            // the card points at a plate being destroyed

            // pathClassRowFor must be set before this call, since its Hex and Of are read for the
            // title below.
            var classes = PathClasses(pathClassRowFor);
            if (classes.Count == 0) return;     // unknown path: the picker renders alone

            // The width is one slot per class plus a 60 margin, with a floor of 380 that wins
            // while Count * PlateSlot stays under 320.
            float platew = Mathf.Max(380f, classes.Count * PlateSlot + 60f);
            float plateh = 188f;
            pathClassPlate = RefinedUI.Window(rootRect, "PT_PathClassPlate", platew, plateh, out var plateTitle,
                string.Format(L.Id("ui.path.ascendancies", "Ascendancies of the {0}"), "<color=#" + pathClassRowFor.Hex + ">" + pathClassRowFor.Of + "</color>"));
            plateTitle.richText = true;
            // The plate is anchored bottom-centre, and its bottom sits 10 above the picker's top
            // edge (the picker's y plus its height), so it follows the picker.
            UiKit.Rect(pathClassPlate.gameObject, new Vector2(0.5f, 0f), new Vector2(0f, pathPicker.anchoredPosition.y + pathPicker.sizeDelta.y + 10f), new Vector2(platew, plateh),
                new Vector2(0.5f, 0f));

            var body = UiKit.Go("PathClasses", pathClassPlate);
            float rowW = classes.Count * PlateSlot;
            // The row is exactly Count slots wide and centred, so slot centres measured from its
            // left edge come out symmetric about the plate's centre.
            pathClassRow = UiKit.Rect(body, new Vector2(0.5f, 1f), new Vector2(0f, -68f), new Vector2(rowW, PlateSlot), new Vector2(0.5f, 1f));

            for (int i = 0; i < classes.Count; i++)
            {
                var d = classes[i];
                bool closed = PathClassClosed(d);
                var col = UiKit.Go("Class_" + d.Key, pathClassRow);
                // This is the slot centre: for i = 0, 1, 2 the portraits sit at 0.5, 1.5 and 2.5
                // slots from the row's left edge.
                float left = PlateSlot * (i + 0.5f);
                UiKit.Rect(col, new Vector2(0f, 1f), new Vector2(left, -32f), new Vector2(PlatePortrait, PlatePortrait));

                var circle = UiKit.Go("Circle", col.transform);

                UiKit.Stretch(circle, 0f, 0f, 0f, 0f);
                var ring = circle.AddComponent<Image>();
                ring.sprite = UiKit.Circle;     // white: this carries nothing but its own hover (TreeClass.Draw's circle)
                ring.raycastTarget = true;
                // The mask with its graphic hidden clips the art to the circle sprite, while the
                // circle's image still catches the pointer for HoverShow.
                circle.AddComponent<Mask>().showMaskGraphic = false;
                // A closed class gets greyed art, a duller ring and muted name text.
                var art = UiKit.Image(circle.transform, "Art", UiKit.ClassArtOf(d.Key, d.Art), closed ? new Color(0.68f, 0.68f, 0.68f, 1f) : Color.white);
                UiKit.Stretch(art.gameObject, 0f, 0f, 0f, 0f);
                art.preserveAspect = false;
                // The ring is scaled from the portrait size by TreeR.FrameHalf over a fixed
                // constant, the same ratio FillPathClassPanel applies to the panel's ring.
                float frameScale = TreeR.FrameHalf / 458.92102f;
                // This falls back to the plain circle sprite when UiKit.Frame is null.
                var ringArt = UiKit.Image(col.transform, "Ring", UiKit.Frame ?? UiKit.Circle, closed ? new Color(0.55f, 0.52f, 0.48f, 1f) : Color.white);
                UiKit.Rect(ringArt.gameObject, new Vector2(0.5f, 0.5f), Vector2.zero, Vector2.one * PlatePortrait * frameScale);
                ringArt.preserveAspect = true;

                // The subclass's Shown name wins; the definition's Name is used when Find returns
                // null or Shown is null.
                var label = UiKit.Text(col.transform, "Name", Subclasses.Find(d.Key)?.Shown ?? d.Name, 13f,
                    closed ? RefinedUI.Muted : RefinedUI.Ink, TextAlignmentOptions.Center, true);
                UiKit.Rect(label.gameObject, new Vector2(0.5f, 0f), new Vector2(0f, -16f), new Vector2(88f, 22f));
                label.enableAutoSizing = true;
                label.fontSizeMin = 10f;
                label.fontSizeMax = 13f;
                // One line that shrinks instead of wrapping to second lines.
                label.textWrappingMode = TextWrappingModes.NoWrap;
                // Only classes that Public reports as not open get an EarlyAccess child, and
                // TestPathEarlyMarks looks for exactly that child name.
                if (!Subclasses.Public(Subclasses.Find(d.Key)))
                {
                    var early = UiKit.Text(col.transform, "EarlyAccess", L.Id("ui.path.class-early", "Early access"), 11f,
                        closed ? new Color(0.94f, 0.51f, 0.41f, 1f) : new Color(0.72f, 0.64f, 0.48f, 1f), TextAlignmentOptions.Center);
                    UiKit.Rect(early.gameObject, new Vector2(0.5f, 0f), new Vector2(0f, -33f), new Vector2(88f, 16f));
                    early.enableAutoSizing = true; early.fontSizeMin = 9f; early.fontSizeMax = 11f;
                    early.textWrappingMode = TextWrappingModes.NoWrap;
                }

                // The lambdas capture this per-iteration key and rt, so each portrait's handlers
                // act on its own class and column.
                string key = d.Key;
                var rt = (RectTransform)col.transform;
                var hs = circle.AddComponent<HoverShow>();
                // Enter enlarges the column by 8% and shows the card. Exit resets the scale but
                // hides the card only if it still names this class, so a card that a later enter
                // moved to another portrait stays up.
                hs.Enter = () => { rt.localScale = Vector3.one * 1.08f; ShowPathClassCard(key); };
                hs.Exit = () => { rt.localScale = Vector3.one; if (pathClassCardFor == key) ShowPathClassCard(null); };
                // A click on the portrait opens that class's own tree to read (A.4) — never take it: the altar in the
                // Halls of Oaths does the taking (A.14), and a closed class's window says why it is closed.
                hs.Click = () => OpenPathClassPanel(key);
            }
        }

        /// <summary>The detail card above a class plate: its name, its Said line, up to four of its keystones and notables,
        /// why it is closed if it is, and the click hint.</summary>
        internal string PathClassCardText(ClassTrees.Def d)
        {
            // f is null for a definition without a subclass entry, and every use below then falls
            // back to the definition's own fields or a generic text.
            var f = Subclasses.Find(d.Key);
            var sb = new System.Text.StringBuilder();
            sb.Append("<size=19><color=#E8C77E><b>").Append(f?.Shown ?? d.Name).Append("</b></color></size>\n");
            string sub = f?.Said ?? d.Sub;
            if (!string.IsNullOrEmpty(sub)) sb.Append("<i><color=#D8D2C4>").Append(sub).Append("</color></i>\n");
            // For example, a class with 2 keystones and 5 notables lists both keystones and then
            // the first 2 notables.
            var PathClassNodes = d.Nodes.Where(n => !n.Start && n.Node.Size == NodeSize.Keystone)
                .Concat(d.Nodes.Where(n => !n.Start && n.Node.Size == NodeSize.Notable)).Take(4).ToList();    // true keystones first, then its larger nodes — never its start
            // A blank line separates the header from the node list only when there is a list.
            if (PathClassNodes.Count > 0) sb.Append("\n");
            foreach (var n in PathClassNodes)
            {
                string stat = "";
                try { stat = ClassTipSummary(d, n); } catch { }   // a node with nothing readable still names itself
                sb.Append("<color=#E8C77E>").Append(n.Node.Title).Append("</color>");
                // The stat suffix is added only when ClassTipSummary produced text.
                if (stat.Length > 0) sb.Append("<size=13><color=#C9C2B2> - ").Append(stat).Append("</color></size>");
                sb.Append("\n");
            }
            // The closed line uses the gate explanation when a subclass entry exists and Explain
            // returns text; otherwise it uses the generic early-access line.
            if (PathClassClosed(d))
            {
                var gate = f != null ? Link.Explain(Subclasses.GateOf(f), f.Title) : null;
                sb.Append("\n<size=13><color=#F08269>").Append(gate ?? L.Id("ui.class.early-access", "Early access — get it on Discord.")).Append("</color></size>");
            }
            sb.Append("\n<size=13><color=#8E8470>").Append(L.Id("ui.path.class-card-hint", "Click to see its tree. The class is chosen later, at the altar in the Halls of Oaths."))
              .Append("</color></size>");
            // TrimEnd removes the newline left by the last append.
            return sb.ToString().TrimEnd();
        }

        /// <summary>The class card's text as it currently reads (A.4), or "" when no card is shown.</summary>
        internal string PathClassCardShown => pathClassCard != null && pathClassCard.gameObject.activeSelf
            ? pathClassCardText.text : "";

        private void ShowPathClassCard(string key)
        {
            // The key is recorded before any check, so the hover-exit comparison sees the latest
            // request even when the card ends up hidden.
            pathClassCardFor = key;
            var d = key != null ? ClassTrees.Of(key) : null;
            // A null or unknown key, or no picker to measure from, hides the card instead of
            // showing it.
            if (d == null || pathPicker == null)
            {
                if (pathClassCard != null) pathClassCard.gameObject.SetActive(false);
                return;
            }
            if (pathClassCard == null)
            {
                // Dark fill, orange frame, ink text, 400px wide, resting on its bottom edge; built once and reused.
                var cardGo = UiKit.Go("PT_PathClassCard", rootRect);
                pathClassCard = UiKit.Rect(cardGo, new Vector2(0.5f, 0f), Vector2.zero, new Vector2(400f, 100f),
                    new Vector2(0.5f, 0f));
                UiKit.Stretch(UiKit.Image(cardGo.transform, "Back", UiKit.White, new Color(0.05f, 0.05f, 0.05f, 0.94f)).gameObject, 0f, 0f, 0f, 0f);
                var frame = cardGo.AddComponent<Outline>();
                frame.effectColor = new Color(0.72f, 0.6f, 0.38f, 0.85f);
                frame.effectDistance = new Vector2(1.5f, -1.5f);
                pathClassCardText = UiKit.Text(cardGo.transform, "Text", "", 15f, RefinedUI.Ink, TextAlignmentOptions.TopLeft);
                UiKit.Stretch(pathClassCardText.gameObject, 14f, 14f, 12f, 12f);
            }
            // Wiki.Mark runs over the built text before it is shown, so PathClassCardShown returns
            // the marked form.
            pathClassCardText.text = Wiki.Mark(PathClassCardText(d));
            float w = 400f;
            // The height follows the text: its preferred height at the inner width (400 less 14 +
            // 14 padding), plus 26 to cover the 12 + 12 vertical padding with 2 to spare.
            float h = pathClassCardText.GetPreferredValues(pathClassCardText.text, w - 28f, 0f).y + 26f;
            pathClassCard.sizeDelta = new Vector2(w, h);
            float x = 0f;
            // The card sits above the plate at picker top + 10 + PathClassPlateHeight, and x stays
            // 0, so it is centred over the plate rather than over the hovered portrait.
            float y = pathPicker.anchoredPosition.y + pathPicker.sizeDelta.y + 10f + PathClassPlateHeight;
            pathClassCard.anchoredPosition = new Vector2(x, y);
            pathClassCard.gameObject.SetActive(true);
            // Moving the card to the last sibling draws it above the plate and the other children
            // of rootRect.
            pathClassCard.SetAsLastSibling();
        }

        /// <summary>The window's banner: the class's path (or a plain "Ascendancy class") and whether it is open to everyone
        /// or early access, plus its Said/Sub line.</summary>
        internal static string PathClassPanelText(ClassTrees.Def d)
        {
            var f = Subclasses.Find(d.Key);
            var path = TreePaths.Find(Subclasses.PathOf(f));
            // The gate wording depends only on Public, while the path half of the banner depends
            // on whether TreePaths.Find returns a path.
            string gate = Subclasses.Public(f) ? L.Id("enc.halls.class-preview-common", "open to everyone") : L.Id("enc.halls.class-preview-link", "early access through PoV Link");
            var sb = new System.Text.StringBuilder();
            // With no path found, the banner falls back to the generic class label; otherwise it
            // names the path.
            sb.Append("<size=14><color=#B8A27A>").Append(path == null ? L.Id("ui.tree.ascendancy-class", "Ascendancy class") : string.Format(L.Id("enc.halls.class-preview-path", "Ascendancy of the {0}"), path.Name)).Append(" · ").Append(gate).Append("</color></size>");
            string sub = f?.Said ?? d.Sub;
            if (!string.IsNullOrEmpty(sub)) sb.Append("\n<i>").Append(sub).Append("</i>");
            return sb.ToString();
        }

        /// <summary>The hint line for a class: why it is closed for this player and that it can only be looked at,
        /// or where it is taken while it stands open.</summary>
        private static string PathClassFoot(ClassTrees.Def d)
        {
            if (PathClassClosed(d))
            {
                var f = Subclasses.Find(d.Key);
                var gate = f != null ? Link.Explain(Subclasses.GateOf(f), f.Title) : null;
                return (gate ?? L.Id("ui.class.early-access", "Early access — get it on Discord.")) + " " + L.Id("enc.halls.class-preview-look", "You can look at it, but not take it.");
            }
            return L.Id("ui.path.class-preview-foot", "A look before the choice: swear the oath of its path, then take the class at the altar in the Halls of Oaths.");
        }

        /// <summary>Whether the class window is open right now (A.4).</summary>
        internal bool PathClassPanelOpen => pathClassPanel != null && pathClassPanel.gameObject.activeSelf;

        /// <summary>Whether the preview's paragraphs have been folded up to the title line (A.4) — the panel keeps its
        /// place instead of closing.</summary>
        internal bool PathClassPanelCollapsed => pathClassCollapsed;

        /// <summary>Which class the window currently shows — null while the window is closed.</summary>
        internal string PathClassPanelFor => PathClassPanelOpen ? pathClassPanelFor : null;
        /// <summary>
        /// This counts entries in pathClassViews, which FillPathClassPanel fills and
        /// ClosePathClassPanel clears; it is not gated on the panel being open.
        /// </summary>
        internal int PathClassPanelNodes => pathClassViews.Count;

        /// <summary>One class node of the open library window by its class-local id, or null when the
        /// window is closed or that node is absent — the read-back a harness uses to find a spot to point at, instead of guessing
        /// coordinates off a screenshot (A.4).</summary>
        internal ClassNodeView PathClassView(string local) => pathClassViews.TryGetValue(local, out var v) ? v : null;
        /// <summary>
        /// The height reads 62 while folded and PathClassPanelFull while unfolded, or 0 when no
        /// panel exists.
        /// </summary>
        internal float PathClassPanelHeight => pathClassPanel != null ? pathClassPanel.sizeDelta.y : 0f;

        /// <summary>
        /// The same full height is used when the panel is built and whenever it is unfolded.
        /// </summary>
        private float PathClassPanelFull => 620f;

        /// <summary>Opens one class's read-only tree window, previewing that class's path and flying the tree to it.
        /// Never changes the character.</summary>
        private void OpenPathClassPanel(string key)
        {
            var d = ClassTrees.Of(key);
            // An unknown key opens nothing and leaves the card and the preview as they were.
            if (d == null) return;
            var path = TreePaths.Find(Subclasses.PathOf(Subclasses.Find(key)));
            // The class's path is previewed first, and only when it differs, so the picker and the
            // tree behind the panel match the class.
            if (path != null && TreePaths.Preview != path) PreviewPath(path);
            ShowPathClassCard(null);  // the name card must not still sit where the open window lands
            // The panel is built lazily and survives folding; ClosePathClassPanel destroys it, so
            // an open after a close builds it again.
            if (pathClassPanel == null) BuildPathClassPanel();
            pathClassCollapsed = false;       // a fresh open: the full text, whatever state the last one left
            // The panel is refilled only when the class changes, and since a close nulls
            // pathClassPanelFor, any open after a close refills.
            if (pathClassPanelFor != key) FillPathClassPanel(d);
            // Layout runs after the collapsed flag is reset, so the height, the body's visibility
            // and the fold label match the unfolded state.
            LayoutPathClassPanel();
            pathClassPanel.gameObject.SetActive(true);
            // And show the Path's tree behind it, panned to the Path.
            if (TreePaths.Preview != null) FlyToGate(TreePaths.Preview);
        }

        /// <summary>Closes the class window, leaving whatever Path is previewed where it is.</summary>
        private void ClosePathClassPanel()
        {
            HideTooltipIfFree();          // a class node's tooltip may have been on it
            // Destroying the panel takes its body, texts and node views with it, so every
            // reference into it is nulled and the views map emptied; read-backs then give null or
            // zero.
            if (pathClassPanel != null) Destroy(pathClassPanel.gameObject);
            pathClassPanel = null;
            pathClassBody = null;
            pathClassPanelFor = null;
            pathClassViews.Clear();
            pathClassCollapsed = false;
        }

        /// <summary>Builds the class window: its fold and close buttons, the About text and the hint.</summary>
        private void BuildPathClassPanel()
        {
            // RefinedUI.Window returns the title text through out, and FillPathClassPanel later
            // writes the class name into it.
            pathClassPanel = RefinedUI.Window(rootRect, "PT_PathClassPanel", 480f, PathClassPanelFull,
                out pathClassPanelTitle, "");
            // The panel is anchored to the window's top-right corner, 18 in from the right edge
            // and 96 down.
            UiKit.Rect(pathClassPanel.gameObject, new Vector2(1f, 1f), new Vector2(-18f, -96f), new Vector2(480f, PathClassPanelFull),
                new Vector2(1f, 1f));
            // The fold button's label is kept so LayoutPathClassPanel can switch it between minus
            // and plus.
            var btn = UiKit.Button(pathClassPanel, "-", new Vector2(1f, 1f), new Vector2(DockTop, -28f), new Vector2(34f, 30f), TogglePathClassPanel);
            pathClassCollapseLabel = btn.GetComponentInChildren<TextMeshProUGUI>();
            UiKit.Button(pathClassPanel, "x", new Vector2(1f, 1f), new Vector2(-46f, -28f), new Vector2(34f, 30f), ClosePathClassPanel);
            var body = UiKit.Go("Content", pathClassPanel);
            // The content stretches below the HeadH header strip, so folding can hide it as a
            // single object.
            pathClassBody = UiKit.Stretch(body, 0f, 0f, HeadH, 0f);
            pathClassPanelText = UiKit.Text(pathClassBody, "About", "", 15f, RefinedUI.Ink, TextAlignmentOptions.Top);
            UiKit.Rect(pathClassPanelText.gameObject, new Vector2(0.5f, 1f), new Vector2(0f, -10f), new Vector2(432f, 64f), new Vector2(0.5f, 1f));
            pathClassPanelText.enableAutoSizing = true;
            pathClassPanelText.fontSizeMin = 11f;
            pathClassPanelText.fontSizeMax = 15f;
            UiKit.Rect(UiKit.Text(pathClassBody, "Hint", L.Id("ui.path.class-panel-hint",
                "Hover a node to read it. Nothing is taken here."), 13f, RefinedUI.Muted,
                TextAlignmentOptions.Center).gameObject, new Vector2(0.5f, 0f), new Vector2(0f, 14f), new Vector2(432f, 36f), new Vector2(0.5f, 0f));
            // Each built panel gets one host pointing back at this window; DrawClassTree is given
            // it, and TestPathClassNodeHover drives node enter and exit through it.
            pathClassHost = new PathClassHost { W = this };
        }

        /// <summary>Refill the window's parts for one class: its name, its banner text, its class-local tree, plus the node
        /// bookkeeping the hover read-backs need.</summary>
        private void FillPathClassPanel(ClassTrees.Def d)
        {
            pathClassPanelFor = d.Key;
            // Views are cleared and any earlier Circle and Ring destroyed, so refilling for another class
            // replaces the tree instead of adding a second one.
            pathClassViews.Clear();
            var oldART = pathClassBody.Find("Circle");
            if (oldART != null) Destroy(oldART.gameObject);
            var oldRing = pathClassBody.Find("Ring");
            if (oldRing != null) Destroy(oldRing.gameObject);
            var sub = Subclasses.Find(d.Key);
            bool closed = PathClassClosed(d);
            pathClassPanelTitle.text = sub?.Shown ?? d.Name;
            pathClassPanelText.text = PathClassPanelText(d);

            var circle = UiKit.Go("Circle", pathClassBody);
            var c = UiKit.Rect(circle, new Vector2(0.5f, 1f), new Vector2(0f, -295f), new Vector2(430f, 430f));
            var disk = circle.AddComponent<Image>();
            disk.sprite = UiKit.Circle;
            disk.raycastTarget = false;     // the portrait's node layer inside takes the pointer
            circle.AddComponent<Mask>().showMaskGraphic = false;
            // The art is dimmed for every class and dimmed further when closed, and a 30% black
            // shade over it darkens it further under the node layer.
            var art = UiKit.Image(c, "Art", UiKit.ClassArtOf(d.Key, d.Art), closed ? new Color(0.3f, 0.3f, 0.3f, 1f) : new Color(0.5f, 0.5f, 0.52f, 1f));
            UiKit.Stretch(art.gameObject, 0f, 0f, 0f, 0f);
            art.preserveAspect = false;
            UiKit.Stretch(UiKit.Image(c, "Shade", UiKit.Circle, new Color(0f, 0f, 0f, 0.3f)).gameObject, 0f, 0f, 0f, 0f);

            var badges = new System.Collections.Generic.List<(Image art, string hit, string what)>();
            var links = new System.Collections.Generic.List<(Vector2[] verts, string up, string down)>();
            // DrawClassTree fills pathClassViews, badges and links and returns the layer and a
            // mesh; PaintClassPreview then colours all of these according to closed.
            var tree = DrawClassTree(c, "TreeLayer", d, pathClassHost, 1.6f, pathClassViews, badges, links, out var mesh);
            tree.localScale = Vector3.one * 0.4684902f;
            PaintClassPreview(d, closed, pathClassViews, badges, links, mesh);

            var ring = UiKit.Image(pathClassBody, "Ring", UiKit.Frame ?? UiKit.Circle, Color.white);
            ring.preserveAspect = true;
            // The ring uses the same FrameHalf ratio as the plate portraits, applied to the 430
            // circle and placed at the circle's position.
            UiKit.Rect(ring.gameObject, new Vector2(0.5f, 1f), c.anchoredPosition, Vector2.one * 430f * (TreeR.FrameHalf / 458.92102f));
            // The ring takes the circle's sibling slot and the circle then moves last, so the ring
            // draws over the art but under the node layer.
            ring.transform.SetSiblingIndex(c.GetSiblingIndex());
            c.SetAsLastSibling();                                  // the nodes above the ring
        }

        /// <summary>The minus button: the panel's text folded up into its title strip or back down.</summary>
        private void TogglePathClassPanel()
        {
            pathClassCollapsed = !pathClassCollapsed;
            LayoutPathClassPanel();
            // The tooltip is hidden either way: on folding its node is hidden with the body.
            HideTooltipIfFree();
        }

        /// <summary>Open or folded, the window keeps its place and its class — only its height changes.</summary>
        private void LayoutPathClassPanel()
        {
            if (pathClassPanel == null) return;
            float full = PathClassPanelFull;
            // Folding keeps the 480 width and the corner anchor and shrinks the panel to a 62
            // strip; unfolding restores PathClassPanelFull.
            pathClassPanel.sizeDelta = new Vector2(480f, pathClassCollapsed ? 62f : full);
            if (pathClassBody != null) pathClassBody.gameObject.SetActive(!pathClassCollapsed);
            // Any child named Body is hidden and shown together with the content.
            var key = pathClassPanel.Find("Body");
            if (key != null) key.gameObject.SetActive(!pathClassCollapsed);
            if (pathClassCollapseLabel != null) pathClassCollapseLabel.text = pathClassCollapsed ? "+" : "-";
        }

        /// <summary>How far the halves' card shifts while the preview window is open and unfolded.</summary>
        private float PathClassPanelShift => PathClassPanelOpen && !pathClassCollapsed ? -249f : 0f;

        /// <summary>Drop the window, the plate under the picker, and the card, so none keeps
        /// naming a class the chosen Path no longer has.</summary>
        private void DropPathClasses()
        {
            // The panel goes first through ClosePathClassPanel, so its tooltip and views are
            // cleared exactly as on a close.
            ClosePathClassPanel();
            // The card and the plate are destroyed rather than hidden, so the next
            // ShowPathClassCard and BuildPathClassRow build fresh ones.
            if (pathClassCard != null) { Destroy(pathClassCard.gameObject); pathClassCard = null; }
            if (pathClassPlate != null) { Destroy(pathClassPlate.gameObject); pathClassPlate = null; }
            pathClassRow = null;
            // Clearing the row's path leaves TestPathRowFor null until a row is built for a path
            // again.
            pathClassRowFor = null;
            pathClassCardFor = null;
        }

        /// <summary>The harness's hover for the picker (A.4): preview one Path's plate just as a cursor entering it
        /// would.</summary>
        internal void TestHoverPath(string key)
        {
            // An unknown key sets hovered to whatever Find returns for it, and the picker is
            // repainted as a cursor entering would.
            hovered = TreePaths.Find(key);
            PaintPathPicker();
        }

        /// <summary>The class keys the plate row currently shows, in order.</summary>
        internal List<string> TestPathPortraits()
        {
            var names = new List<string>();
            // With no row built, the list is empty.
            if (pathClassRow == null) return names;
            foreach (Transform t in pathClassRow)
                if (t.name.StartsWith("Class_")) names.Add(t.name.Substring("Class_".Length));
            return names;
        }

        /// <summary>The portrait keys carrying an Early-access mark right now, in plate order.</summary>
        internal List<string> TestPathEarlyMarks()
        {
            var keys = new List<string>();
            if (pathClassRow == null) return keys;
            foreach (Transform t in pathClassRow)
                if (t.name.StartsWith("Class_") && t.Find("EarlyAccess") != null)
                    keys.Add(t.name.Substring("Class_".Length));
            return keys;
        }

        /// <summary>The Path key the plate row currently belongs to (null when there is none).</summary>
        internal string TestPathRowFor => pathClassRowFor?.Key;

        /// <summary>Show the name card above one portrait, or hide it (null/unknown), exactly as a hover does.</summary>
        internal void TestPathClassCard(string key) => ShowPathClassCard(key);

        /// <summary>Open one class's read-only tree window (A.4), exactly as the portrait's click does.</summary>
        internal void TestOpenPathClass(string key) => OpenPathClassPanel(key);

        /// <summary>Fold the open panel's text up/down — the minus button (A.4).</summary>
        internal void TestTogglePathClass() => TogglePathClassPanel();

        /// <summary>Close the open class window without touching the card or the preview around it (A.4).</summary>
        internal void TestClosePathClass() => ClosePathClassPanel();

        /// <summary>Drive one class node's hover on or off, the way its circle's enter/exit fires, without the cursor
        /// visiting (A.4) — the way to a hover-only tooltip the harness can read.</summary>
        internal void TestPathClassNodeHover(ClassNodeView v, bool on)
        {
            // This goes through the same host the panel's nodes use; pathClassHost is set in
            // BuildPathClassPanel, so the panel must have been opened once before.
            if (on) pathClassHost.ClassNodeEnter(v); else pathClassHost.ClassNodeExit(v);
        }

        /// <summary>The class tooltip's three lines in one string ("" when it is hidden), read from the tooltip's own texts.</summary>
        internal string TestTooltipText => tooltip != null && tooltip.gameObject.activeSelf
            ? tipTitle.text + "\n" + tipBody.text + "\n" + tipFoot.text : "";

        /// <summary>The Paths above the tree: shown while the window is open, outside crafting, for a bound character who
        /// has not yet chosen a Path; dropped otherwise.</summary>
        private void RefreshPathPicker()
        {
            // A legacy pick is adopted into the chosen slot first.
            if (bound != null) TreePaths.AdoptLegacy(bound);
            // AdoptLegacy runs first, so an adopted pick already counts as chosen and drops the
            // picker on the same refresh.
            if (!IsOpen || craftMode || bound == null || TreePaths.Chosen != null)
            {
                if (pathPicker != null)
                {
                    DropPathClasses();  // portraits and window both belong to the picker's own tree column
                    Destroy(pathPicker.gameObject);
                    pathPicker = null;
                    // The badge lists hold items of the destroyed picker, so they are emptied with
                    // it.
                    pathBadges.Clear();
                    badgeLayers.Clear();
                }
                return;
            }
            // The picker is built once and then repainted on every refresh while it stays shown.
            if (pathPicker == null) BuildPathPicker();
            PaintPathPicker();
        }
    }
}
