/*
 * Builds and updates the crafting-tree graphics: node widgets, cluster badges in two looks (a
 * medal with a radial progress arc and lock, and a paper style drawn from embedded sprites), and
 * the per-frame fading of those badges. CraftNode keys a placeholder GameObject by node id in
 * craftViews and fills in its graphics at most once. CraftBadge draws the medal, moves its parts
 * under a "Medal" child, adds the paper version through PaperBadge, registers a CraftBadgeView in
 * craftBadges and calls ShowBadgeStyle to show one look. RefreshCraftBadges writes progress into
 * both arcs from the progression model, and FadeCraftBadges eases alpha and scale by the unscaled
 * frame time, so it is called repeatedly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

namespace PassiveTree.UI
{
    public partial class TreeWindow : MonoBehaviour, IWikiHost
    {
        /// <summary>
        /// The first call for an id only creates and records an empty object. Graphics are built
        /// once, and only when populate is true or the node is a start node. Entry nodes get a
        /// start mark, centre nodes with CraftCentreArt get only a hit area, and every other node
        /// gets a full dressed NodeView.
        /// </summary>
        void CraftNode(Transform parent, CraftTree.CNode n, bool populate = false)
        {
            if (!craftViews.TryGetValue(n.Id, out var view))
            {
                var gUp = UiKit.Go("Craft_" + n.Id, parent);
                view = new CraftNodeView { Node = n, Go = gUp };
                craftViews[n.Id] = view;
            }
            // The Initialized flag makes repeat calls return at once. Non-populate calls for
            // non-start nodes leave just the placeholder, which a later populate call completes.
            if (view.Initialized || (!populate && !IsStart(n))) return;
            view.Initialized = true;
            var go = view.Go;
            // When CraftNodeOf finds no model, a Node is built from the craft node's own fields,
            // so NodeView.Node is never null here.
            var model = CraftNodeOf(n.Id) ?? new Node { Id = n.Id, Name = n.Name ?? "", Size = n.Size, Pos = n.Pos };
            const float EntryD = 128f;
            if (n.Entry && UiKit.StartMark != null)
            {
                UiKit.Rect(go, new Vector2(.5f, .5f), n.Pos, Vector2.one * EntryD);
                var view0 = go.AddComponent<NodeView>();
                view0.Node = model; view0.Window = this;
                view.View = view0;
                var fill = UiKit.Image(go.transform, "Disc", UiKit.Circle, new Color(.17f, .17f, .16f), Image.Type.Simple);
                // Each of the four values is 128 × .5 / 2 = 32.
                UiKit.Stretch(fill.gameObject, EntryD * .5f / 2, EntryD * .5f / 2, EntryD * .5f / 2, EntryD * .5f / 2);
                fill.raycastTarget = true;
                view0.Glow = UiKit.Image(go.transform, "Glow", UiKit.SoftGlow, Color.clear, Image.Type.Simple);
                // (128 − 96) / 2 = 16 per side.
                const float Pad = (EntryD - 96f) / 2f;
                UiKit.Stretch(view0.Glow.gameObject, Pad, Pad, Pad, Pad);
                view0.Glow.raycastTarget = false;
                view0.Mark = UiKit.Image(go.transform, "Mark", UiKit.StartMark);
                UiKit.Stretch(view0.Mark.gameObject);
                view0.Mark.raycastTarget = false;
                // Turns the mark to face away from the tree origin along the node's position, less
                // 90°. Pos (0, 100) gives 90 − 90 = 0°, and Pos (100, 0) gives −90°.
                view0.Mark.rectTransform.localRotation = Quaternion.Euler(0, 0, Mathf.Atan2(n.Pos.y, n.Pos.x) * Mathf.Rad2Deg - 90f);
                // Bg and Ring point at the mark image, so code that writes those NodeView fields
                // acts on the mark and not on null.
                view0.Bg = view0.Mark; view0.Ring = view0.Mark;
                return;
            }
            if (n.Size == NodeSize.Centre && CraftCentreArt != null)
            {
                UiKit.Rect(go, new Vector2(.5f, .5f), n.Pos, new Vector2(128f, 128f));
                // Alpha 0 keeps the circle invisible while it still takes raycasts for CraftHover.
                var hit = UiKit.Image(go.transform, "Hit", UiKit.Circle, new Color(1, 1, 1, 0));
                UiKit.Stretch(hit.gameObject);
                hit.raycastTarget = true;
                go.AddComponent<CraftHover>().Set(this, n, null);
                return;
            }
            // A centre node reaches this point only when CraftCentreArt is null, and it is then
            // sized like a keystone.
            float d = n.Size == NodeSize.Centre ? TreeStyle.Size(NodeSize.Keystone) : TreeStyle.Size(n.Size);
            UiKit.Rect(go, new Vector2(.5f, .5f), n.Pos, new Vector2(d, d));
            var nodeView = go.AddComponent<NodeView>();
            nodeView.Node = model; nodeView.Window = this;
            view.View = nodeView;
            // Art falls back in order: crafted art, the icon by group and name, then the generic
            // attribute icon.
            DressNode(go, nodeView, model, CraftArt(n) ?? IconOf(n.Icon, n.Name) ?? UiKit.AttributeIcon(-1), d);
            string backTheme = n.Size == NodeSize.Mastery || model.IsMasteryNotable ? MasteryBacks.CraftTheme(n.Id) : null;
            if (backTheme != null && craftHaloLayer != null)
            {
                nodeView.MasteryBack = MasteryBacks.MakeCraft(craftHaloLayer, model, backTheme, n.Pos);
                if (nodeView.MasteryBack != null)
                {
                    nodeView.CraftHalo = backTheme;
                    // The halo lives in craftHaloLayer and not under go, so ShowWith gets it as
                    // its Target, and its first active state copies the node's.
                    go.AddComponent<ShowWith>().Target = nodeView.MasteryBack.gameObject;
                    nodeView.MasteryBack.gameObject.SetActive(go.activeInHierarchy);
                }
            }
            // Only nodes of this normal kind start hidden. Entry and centre nodes returned earlier
            // and stay active.
            go.SetActive(false);
        }

        /// <summary>
        /// Painted sprites, or any sprite when diamond is true, use a custom graphic type that is
        /// fetched back as an Image. Other sprites use a plain UiKit image. Both kinds are set not
        /// to block raycasts.
        /// </summary>
        static Graphic IconGraphic(Transform parent, Sprite icon, bool diamond = false)
        {
            if (UiKit.IsPainted(icon) || diamond)
            {
                var go = new GameObject("Icon", typeof(RectTransform), diamond ? typeof(DiamondIconGraphic) : typeof(RoundIconGraphic));
                go.transform.SetParent(parent, false);
                var img = go.GetComponent<Image>(); img.sprite = icon; img.raycastTarget = false;
                return img;
            }
            var flat = UiKit.Image(parent, "Icon", icon);
            flat.raycastTarget = false;
            return flat;
        }


        /// <summary>
        /// Works out a choice index (−1 for none) before picking art. A taken node uses Craft's
        /// recorded choice. A two-step node always uses LitChoice. A pending mastery with no choice
        /// uses pendingChoice, or else Craft.FirstFree.
        /// </summary>
        Sprite CraftArt(CraftTree.CNode n)
        {
            CraftTree.SearchNodes.TryGetValue(n.Id, out var model);
            int choice = model != null && craftTaken.Contains(n.Id) && Craft != null ? Craft.ChoiceOf(n.Id) : -1;
            if (model != null && Progress.TwoStep(model)) choice = LitChoice(n.Id);
            else if (model != null && choice < 0 && model.IsMastery && pendingAdd.Contains(n.Id) && Craft != null)
                choice = pendingChoice.TryGetValue(n.Id, out var c) ? c : Craft.FirstFree(model, n.Id);
            // A travel node tries its group icon first. If that fails, it tries the keyed art and
            // then CraftNodeArt.Travel.
            if (n.Size == NodeSize.Travel)
            {
                string group = CraftNodeArt.TravelGroup(n);
                var travel = group != null ? IconOf(group, n.Name) : null;
                if (travel != null) return travel;
            }
            var art = CraftNodeArt.Get(model != null ? CraftNodeArt.ArtKey(model, choice) : CraftNodeArt.ArtOfNode(n.Id));
            if (art != null) return art;
            if (n.Size == NodeSize.Travel)
                return CraftNodeArt.Travel(n);
            // Nodes missing from SearchNodes can only fall back to their raw Icon key.
            if (model == null) return CraftNodeArt.Get(n.Icon);
            // An armorer or tanner mastery with no choice yet, matched by profession or by name
            // prefix, shows the shared rack art.
            if (model.IsMastery && choice < 0 && (n.Prof == "armorer" || n.Prof == "tanner" || (n.Name ?? "").StartsWith("Tanner ") || (n.Name ?? "").StartsWith("Armorer ")))
                return CraftNodeArt.Get("craft-mastery-armorer-tanner-s-rack");
            return CraftNodeArt.Get(CraftNodeArt.NodeKey(model, choice));
        }

        /// <summary>
        /// A group with the "craftart-" prefix is first tried as painted art under "art:" plus the
        /// rest, so "craftart-anvil" looks up "art:anvil". Otherwise, or if that misses, a
        /// throwaway Notable node is built so UiKit.NodeIcon can resolve the icon.
        /// </summary>
        static Sprite IconOf(string group, string name)
        {
            const string prefix = "craftart-";
            if (group != null && group.StartsWith(prefix, StringComparison.Ordinal))
            {
                var painted = CraftNodeArt.Get("art:" + group.Substring(prefix.Length));
                if (painted != null) return painted;
            }
            return UiKit.NodeIcon(new Node { Id = "craft-probe", Name = name ?? "", Icon = group, Size = NodeSize.Notable });
        }

        /// <summary>
        /// Picks a fallback icon key in three steps. First is the first Notable with an icon other
        /// than "attr-plus". Next is the most common such icon in the chunk, where ties keep the
        /// first key enumerated at the top count. Last is the icon of the first entry node in the
        /// chunk's sector, or in its most common node sector.
        /// </summary>
        void CraftBadge(Transform parent, CraftTree.Chunk c, Vector2 mid)
        {
            string icon = null;
            foreach (var id in c.Nodes)
            {
                var n = CraftTree.Nodes[id];
                if (icon == null && n.Size == NodeSize.Notable && !string.IsNullOrEmpty(n.Icon) && n.Icon != "attr-plus") icon = n.Icon;
            }
            if (icon == null)
            {
                var count = new Dictionary<string, int>();
                var secCount = new Dictionary<string, int>();
                foreach (var id in c.Nodes)
                {
                    var n = CraftTree.Nodes[id];
                    if (!string.IsNullOrEmpty(n.Icon) && n.Icon != "attr-plus") count[n.Icon] = count.TryGetValue(n.Icon, out var cnt) ? cnt + 1 : 1;
                    if (!string.IsNullOrEmpty(n.Sector)) secCount[n.Sector] = secCount.TryGetValue(n.Sector, out var s) ? s + 1 : 1;
                }
                int best = 0;
                foreach (var kv in count)             // most-used art icon has it
                    if (kv.Value > best) { best = kv.Value; icon = kv.Key; }
                if (icon == null)
                {                                             // free cluster: its theme
                    string sec = c.Sector;
                    if (string.IsNullOrEmpty(sec))
                    {
                        int bs = 0;
                        foreach (var kv in secCount) if (kv.Value > bs) { bs = kv.Value; sec = kv.Key; }
                    }
                    foreach (var n in CraftTree.Nodes.Values)
                        if (n.Entry && n.Sector == sec && !string.IsNullOrEmpty(n.Icon)) { icon = n.Icon; break; }
                }
            }
            // The layers stack in creation order: halo, contact shadow, plate, art, arc track,
            // progress arc, frame ring, then the lock.
            var go = UiKit.Go("Badge_" + c.Id, parent);
            UiKit.Rect(go, new Vector2(.5f, .5f), mid, new Vector2(118f, 118f));
            var halo = UiKit.Image(go.transform, "Halo", UiKit.SoftGlow, new Color(.42f, .61f, .71f, .28f));
            // Negative values let the halo and shadow spill past the 118-pixel box.
            UiKit.Stretch(halo.gameObject, -26, -26, -26, -26);
            halo.raycastTarget = false;
            var shadow = UiKit.Image(go.transform, "Shadow", UiKit.NodeContactShadow, new Color(1, 1, 1, .9f));
            UiKit.Stretch(shadow.gameObject, -30, -30, -30, -30);
            shadow.raycastTarget = false;
            var plate = UiKit.Image(go.transform, "Bg", UiKit.Circle, new Color(.05f, .06f, .07f, 1));
            UiKit.Stretch(plate.gameObject, 8f, 8f, 8f, 8f);
            plate.raycastTarget = true;
            Sprite art = null;
            // Every chunk node is checked for Notable art before any Mastery art is tried.
            foreach (var size in new[] { NodeSize.Notable, NodeSize.Mastery })
                foreach (var id in c.Nodes)
                    if (art == null && CraftTree.Nodes[id].Size == size) art = CraftNodeArt.Get(CraftNodeArt.ArtOfNode(id));
            if (art == null)
                art = ChunkProf(c) != "armorer" && ChunkProf(c) != "tanner"
                    ? IconOf(icon, c.Name)
                    : CraftNodeArt.Get("craft-mastery-armorer-tanner-s-rack") ?? IconOf(icon, c.Name);
            art = art ?? UiKit.AttributeIcon(-1);
            if (art != null) UiKit.Stretch(IconGraphic(go.transform, art).gameObject, 14f, 14f, 14f, 14f);
            var total = UiKit.Image(go.transform, "ArcTrack", UiKit.ThinRing, new Color(.1f, .14f, .18f, .95f));
            UiKit.Stretch(total.gameObject, -7f, -7f, -7f, -7f);
            total.raycastTarget = false;
            var arc = UiKit.Image(go.transform, "Arc", UiKit.ThinRing, new Color(.96f, .66f, .26f, 1f));
            UiKit.Stretch(arc.gameObject, -7f, -7f, -7f, -7f);
            arc.raycastTarget = false;
            // For Radial360, fillOrigin 2 is the top, so the arc grows clockwise from twelve
            // o'clock as progress rises.
            arc.type = Image.Type.Filled; arc.fillMethod = Image.FillMethod.Radial360;
            arc.fillOrigin = 2; arc.fillClockwise = true; arc.fillAmount = 0f;
            var ringSprite = UiKit.NodeFrame(NodeSize.Keystone, 2);
            // Without a keystone frame sprite, the plain ring is tinted gold.
            var frame = UiKit.Image(go.transform, "Ring", ringSprite ?? UiKit.Ring, ringSprite != null ? Color.white : UiKit.Gold);
            UiKit.Stretch(frame.gameObject);
            frame.raycastTarget = false; frame.preserveAspect = true;
            // The lock is built before the reparenting below, so it moves into the medal with the
            // other parts.
            Lock(go.transform);
            var medal = UiKit.Go("Medal", go.transform);
            UiKit.Stretch(medal, 0f);
            // The loop runs backwards because each SetParent takes a child out of go, and that
            // shifts the indices of later children. The medal itself is skipped.
            for (int i = go.transform.childCount - 1; i >= 0; i--)
            {
                var ch = go.transform.GetChild(i);
                if (ch != medal.transform) ch.SetParent(medal.transform, false);
            }
            // Putting the medal first lets the paper object, which is added next, draw above it.
            medal.transform.SetAsFirstSibling();
            // Index is the chunk's position in CraftTree.Chunks. craftFog, ChunkReady and the
            // search sets use it as the key.
            var badge = new CraftBadgeView { Chunk = c, Arc = arc, Medal = medal, Index = CraftTree.Chunks.IndexOf(c), Group = go.AddComponent<CanvasGroup>() };
            PaperBadge(go.transform, c, art, badge);
            craftBadges.Add(badge);
            go.AddComponent<CraftHover>().Set(this, null, c);
            ShowBadgeStyle(badge);
        }

        /// <summary>
        /// Draws a small brass padlock on a dark 40-pixel plate, anchored at the parent's bottom
        /// centre and lowered 6 pixels.
        /// </summary>
        static void Lock(Transform parent)
        {
            var plate = UiKit.Image(parent, "LockPlate", UiKit.Circle, new Color(.05f, .06f, .07f, 1));
            UiKit.Rect(plate.gameObject, new Vector2(.5f, 0f), new Vector2(0, -6), new Vector2(40f, 40f));
            plate.raycastTarget = false;
            var rim = UiKit.Image(plate.transform, "Rim", UiKit.Ring, RefinedUI.Gold);
            UiKit.Stretch(rim.gameObject, -1f, -1f, -1f, -1f);
            rim.raycastTarget = false;
            var brass = new Color(.86f, HeadBgH, .66f);
            var shackle = UiKit.Image(plate.transform, "Shackle", UiKit.Ring, brass);
            UiKit.Rect(shackle.gameObject, new Vector2(.5f, .5f), new Vector2(0, 4), new Vector2(15f, 17f));
            shackle.raycastTarget = false;
            var body = UiKit.Image(plate.transform, "Body", UiKit.White, brass);
            UiKit.Rect(body.gameObject, new Vector2(.5f, .5f), new Vector2(0, -5), new Vector2(18f, 12f));
            body.raycastTarget = false;
            var hole = UiKit.Image(body.transform, "Keyhole", UiKit.Circle, new Color(.12f, HeadBgY, .08f));
            UiKit.Rect(hole.gameObject, new Vector2(.5f, .5f), new Vector2(0, 1), new Vector2(4f, 4f));
            hole.raycastTarget = false;
        }

        /// <summary>
        /// Gives only 0 or 1: full for a wanted area, empty otherwise.
        /// </summary>
        float ClusterShare(string chunk)
        {
            if (!AreaWanted(chunk)) return 0f;
            return 1f;
        }

        void RefreshCraftBadges()
        {
            foreach (var b in craftBadges)
            {
                // The fill is 0 with no Craft, with an unknown area or with a reserved area. An
                // opened area gives 1. Otherwise ClusterShare decides.
                float frac = Craft != null && CraftProgressionModel.TryArea(b.Chunk.Id, out var area)
                    ? (area.Reserved ? 0f : Craft.IsOpened(b.Chunk.Id) ? 1f : ClusterShare(b.Chunk.Id))
                    : 0f;
                b.Arc.fillAmount = frac;
                if (b.PaperFill != null)
                {
                    b.PaperFill.fillAmount = frac;
                    // A zero fill is disabled so that no stray arc shows.
                    b.PaperFill.enabled = frac > 0f;
                }
                ShowBadgeStyle(b);
            }
            // If the shared tooltip is showing a chunk, it is drawn again at the mouse so its text
            // matches the new progress.
            if (craftSharedTip && craftTipChunk != null && tooltip != null && tooltip.gameObject.activeSelf)
                CraftTipShow(null, craftTipChunk, Input.mousePosition);
        }

        // paper badge mode
        static Sprite PaperSprite(string name)
        {
            // Each name loads from an embedded resource once, and the result is cached even when
            // it is null, so a failed load is not retried.
            if (!paperSprites.TryGetValue(name, out var s))
            {
                paperSprites[name] = s = UiKit.LoadSprite("PassiveTree.craftbadge." + name + ".png", 100f);
                if (s != null && name == "progress-ring")
                {
                    var tex = s.texture;
                    var buf = tex.GetPixels32();
                    // The progress ring's RGB is set to white while alpha is kept, so the Image
                    // color alone gives the track and fill their tints.
                    for (int i = 0; i < buf.Length; i++) { buf[i].r = 255; buf[i].g = 255; buf[i].b = 255; }
                    tex.SetPixels32(buf); tex.Apply(false);
                }
            }
            return s;
        }

        /// <summary>
        /// Returns the chunk's own Prof when set. Otherwise it returns the most frequent node
        /// profession, where a tie keeps the one that reached the top count first. It returns null
        /// when no node has one.
        /// </summary>
        static string ChunkProf(CraftTree.Chunk c)
        {
            if (!string.IsNullOrEmpty(c.Prof)) return c.Prof;
            var count = new Dictionary<string, int>();
            string best = null;
            int bestN = 0;
            foreach (var id in c.Nodes)
            {
                var p = CraftTree.Nodes[id].Prof;
                if (string.IsNullOrEmpty(p)) continue;
                int n = count.TryGetValue(p, out var cc) ? cc + 1 : 1;
                count[p] = n;
                if (n > bestN) { bestN = n; best = p; }
            }
            return best;
        }

        /// <summary>
        /// Builds a D-sized paper badge: a faint track, the hidden progress fill, an icon, the
        /// frame, a transparent hit circle scaled by HelpScale, and then a lock and a check mark
        /// that share one spot 0.535·D below the centre. Their references go into view for
        /// RefreshCraftBadges and ShowBadgeStyle.
        /// </summary>
        void PaperBadge(Transform parent, CraftTree.Chunk c, Sprite atlasIcon, CraftBadgeView view)
        {
            const float D = PaperBadgeD;
            var paper = UiKit.Go("Paper", parent);
            UiKit.Rect(paper, new Vector2(.5f, .5f), Vector2.zero, new Vector2(D, D));
            var ring = PaperSprite("progress-ring");          // dim progress track
            Layer("Track", ring, .82f * D, Vector2.zero, new Color(110f / 255f, 82f / 255f, 52f / 255f, .18f));
            var fill = Layer("Fill", ring, .82f * D, Vector2.zero, new Color(150f / 255f, 62f / 255f, 37f / 255f, .85f));   // progress
            fill.type = Image.Type.Filled; fill.fillMethod = Image.FillMethod.Radial360;
            fill.fillOrigin = 2; fill.fillClockwise = true; fill.fillAmount = 0f;
            fill.enabled = false;                             // nothing yet → no track-coloured arc
            string prof = ChunkProf(c);
            // A profession found in PaperIcons gets its own paper icon at .57·D. The atlas art is
            // smaller, at .46·D.
            Sprite pic = prof != null && PaperIcons.TryGetValue(prof, out var icon) ? PaperSprite("icon-" + icon) : null;
            if (pic != null)
                Layer("Icon", pic, .57f * D, Vector2.zero, Color.white);
            else if (atlasIcon != null)
                Layer("Icon", atlasIcon, .46f * D, Vector2.zero, Color.white);
            Layer("Frame", PaperSprite("frame"), D, Vector2.zero, Color.white);
            Layer("Hit", UiKit.Circle, HelpScale * D, Vector2.zero, new Color(1, 1, 1, 0)).raycastTarget = true;
            var pad = Layer("Lock", PaperSprite("lock"), .13f * D, new Vector2(0, -.535f * D), Color.white);
            // The check mark starts hidden. ShowBadgeStyle shows it once the chunk is ready.
            var check = UiKit.Text(paper.transform, "Check", "✔", .16f * D, new Color(.47f, .30f, .12f, 1f), TextAlignmentOptions.Center, true); UiKit.Rect(check.gameObject, new Vector2(.5f, .5f), new Vector2(0, -.535f * D), new Vector2(.2f * D, .2f * D));
            check.raycastTarget = false;
            check.gameObject.SetActive(false);
            view.Paper = paper;
            view.PaperFill = fill;
            view.PaperLock = pad.gameObject;
            view.PaperCheck = check.gameObject;
            view.Root = paper.GetComponent<RectTransform>();

            // This local helper captures paper, so every layer is a centred square child of it
            // that ignores raycasts unless the caller changes that.
            Image Layer(string name, Sprite sprite, float size, Vector2 pos, Color color)
            {
                var img = UiKit.Image(paper.transform, name, sprite, color);
                UiKit.Rect(img.gameObject, new Vector2(.5f, .5f), pos, new Vector2(size, size));
                img.raycastTarget = false;
                return img;
            }
        }

        void FadeCraftBadges()
        {
            if (CraftNoTint) ApplyCraftTint();
            float dt = Time.unscaledDeltaTime;
            foreach (var b in craftBadges)
            {
                if (b.Group == null) continue;
                bool open = craftFog.IsOpen(b.Index);
                // Alpha targets: 0 for an open area, .3 for an area the current search did not
                // match, and 1 otherwise.
                float target = open ? 0f : Searching && !craftSearchAreas.Contains(b.Index) ? .3f : 1f;
                if (Mathf.Abs(b.Group.alpha - target) > .001f)
                    b.Group.alpha = Mathf.MoveTowards(b.Group.alpha, target, dt / 1.2f);
                if (b.Root != null)
                {
                    // A closed chunk that is ready pulses between scale 1 and 1.06, with
                    // ArrowMaxScale as the angular speed in radians per second.
                    float s = !open && ChunkReady(b.Index) ? 1f + .06f * (.5f + .5f * Mathf.Sin(Time.unscaledTime * ArrowMaxScale)) : 1f;
                    b.Root.localScale = Vector3.one * s;
                }
                bool interactable = !open;
                // Raycast flags are written only on change. When a hovered badge becomes open, the
                // hover is cleared and the tooltip is hidden.
                if (b.Group.blocksRaycasts != interactable)
                {
                    b.Group.blocksRaycasts = interactable;
                    b.Group.interactable = interactable;
                    if (!interactable && craftBadgeHover == b.Index) { craftBadgeHover = -1; CraftTipHide(); }
                }
            }
        }

        /// <summary>
        /// The paper look is shown only when CraftFog.CurrentStyle is 3 and a paper object exists.
        /// Otherwise the medal is shown.
        /// </summary>
        void ShowBadgeStyle(CraftBadgeView b)
        {
            bool paper = CraftFog.CurrentStyle == 3 && b.Paper != null;
            if (b.Paper != null && b.Paper.activeSelf != paper) b.Paper.SetActive(paper);
            if (b.Medal != null && b.Medal.activeSelf == paper) b.Medal.SetActive(!paper);
            bool ready = ChunkReady(b.Index);
            // A missing craftFog counts as not open, so the lock shows unless the chunk is ready.
            bool locked = (craftFog == null || !craftFog.IsOpen(b.Index)) && !ready;
            if (b.PaperLock != null && b.PaperLock.activeSelf != locked) b.PaperLock.SetActive(locked);
            if (b.PaperCheck != null && b.PaperCheck.activeSelf != ready) b.PaperCheck.SetActive(ready);
        }
    }
}
