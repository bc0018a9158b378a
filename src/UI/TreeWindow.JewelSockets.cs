/*
 * Lets the player set, swap and lift jewels in the tree's sockets, from either the tree's own
 * cursor (carried, carriedOrigin, carriedImage) or the game's drag cursor, and builds and animates
 * the glow zones drawn around each jewel. Any jewel change first settles the coin cost through
 * PayForReveals, then moves the gem through Jewels, then refreshes the socket views and tooltip.
 * Per-frame work runs through TickJewels, which also finishes a pending drag once the right button
 * is up, and TickJewelZones, which rebuilds zones when a hash key changes and fades, pulses and
 * moves their parts. JewelsOnClose hands any jewel still held to the game's cursor. The textures
 * and sprites are static caches, built once and shared by every zone.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace PassiveTree.UI
{
    public partial class TreeWindow
    {
        // -- jewel sockets ----------------------------------------------

        /// <summary>
        /// Set the jewel on the cursor (the tree's own or the bag's) into
        /// an allocated socket, swapping out whatever sat there.
        /// </summary>
        private bool PlaceIntoSocket(Node n)
        {
            Player p = Player.m_localPlayer;
            // A false result means nothing was handled; every later early exit returns true
            // because the click was dealt with, even when it only showed a message.
            if (!IsSocket(n) || bound == null || !bound.IsAllocated(n.Id) || p == null)
                return false;
            // Read before any move, because the swaps below change Jewels.Lifted; the end of the
            // method uses it to refresh the socket the jewel came off.
            string elsewhere = Jewels.Lifted;
            var inv = InventoryGui.instance;
            // The bag cursor is only consulted when the tree's cursor is empty, so a tree-carried
            // jewel always takes precedence.
            var onCursor = carried == null ? BagCursorJewel() : null;
            Jewels.Gem placing = carried ?? Jewels.Gem.Of(onCursor);
            if (placing == null) return false;
            // An unidentified jewel consumes the click with a message and is not placed.
            if (placing.Unidentified) { Identify.TellNeedsIdentify(); return true; }
            if (RavenTree.RejectsJewel(n.Id, p, placing.Kind))
            {
                p.Message(MessageHud.MessageType.Center, L.Id(
                    "ui.tree.raven-nest-no-unique",
                    "Unique jewels cannot be socketed in the ravens' nest"));
                return true;
            }
            // Per-socket cap.
            int cap = Jewels.LimitFor(placing);
            // A cap of zero or less skips the check. The count is taken for this kind with the
            // target socket and the origin socket (Lifted, else carriedOrigin, else an empty id)
            // passed in. With cap 1 and a count of 1 the jewel is refused.
            if (cap > 0 &&
                Jewels.CountIn(placing.Kind, new[] { n.Id, elsewhere ?? carriedOrigin ?? "" }) >= cap)
            {
                Plugin.Log?.LogInfo("[Jewels] limit " + cap + ": " + placing.Kind.Id +
                    " in socket " + n.Id + " does not fit");
                p.Message(MessageHud.MessageType.Center, string.Format(L.Id(
                    "ui.jewel.limit", "Limit {0}: no more {1} can be set into the tree"),
                    cap, Localization.instance.Localize(L.Id(
                        "item." + placing.Kind.Id + ".name", placing.Kind.Name))));
                return true;
            }
            // Covering a jewel pays for the reveals it takes back.
            if (Jewels.GemIn(n.Id) != null && !PayForReveals(n.Id)) return true;
            Jewels.Gem swapped = null;
            // Hold the pocket still across the changes below.
            Jewels.Loose(null);
            if (carried != null)
            {
                // Already on the tree's cursor, from the bag or carried
                // off another socket: the same two-way swap.
                var g = carried;
                // The tree cursor is emptied before the move so that afterwards it can only hold
                // what was swapped out.
                string origin = carriedOrigin;
                carried = null;
                carriedOrigin = null;
                if (carriedImage != null) carriedImage.gameObject.SetActive(false);
                // A jewel with an origin came off a socket and moves with MoveLiftedSwap; one with
                // no origin came from the bag, so the occupant is read before Place overwrites the
                // socket.
                if (origin != null)
                    swapped = Jewels.MoveLiftedSwap(p, n.Id);
                else
                {
                    swapped = Jewels.GemIn(n.Id);
                    Jewels.Place(p, n.Id, g, false);
                }
                if (swapped != null)
                {
                    // The swapped-out jewel gets no origin, so a later DropCarried gives it to the
                    // player instead of returning it to a socket.
                    carried = swapped;
                    carriedOrigin = null;
                    ShowCarried();
                    Jewels.Loose(swapped);
                }
            }
            else
            {
                // On the game's cursor already: from the bag or a hand
                // slot, straight onto the socket.
                Plugin.Log?.LogInfo("[Jewels] LMB on socket " + n.Id + ": on cursor " + onCursor.m_shared.m_name +
                    ", from hand " + ReferenceEquals(inv?.m_dragInventory, Jewels.Hand) + ", picked up from " + Jewels.Lifted);
                // A drag whose source is the hand inventory is a jewel lifted from a socket or one
                // already held loose in the hand.
                if (ReferenceEquals(inv.m_dragInventory, Jewels.Hand))
                {
                    // Lifted off a socket into the hand.
                    if (Jewels.Lifted != null)
                        swapped = Jewels.MoveLiftedSwap(p, n.Id);
                    else
                    {
                        swapped = Jewels.GemIn(n.Id);
                        Jewels.Drop();
                        Jewels.Place(p, n.Id, placing, false);
                    }
                }
                else
                {
                    // From the bag: insert into the socket, then lift the
                    // jewel we covered into the hand.
                    bool ok;
                    // InsertSwap reports through ok whether the insert went through; when it did
                    // not, the method returns before the sound and the refreshes.
                    swapped = Jewels.InsertSwap(p, n.Id, onCursor, out ok);
                    if (!ok) return false;       // blocked: refuse
                }
                // The covered jewel goes into the hand and onto the game's cursor; with nothing
                // covered, a null item and a null source are passed, so the cursor holds nothing.
                var onHand = swapped != null ? Jewels.PutInHandLoose(swapped) : null;
                inv.SetupDragItem(onHand, onHand != null ? Jewels.Hand : null, 1);
            }
            // The target socket is refreshed by AfterJewelChange, so only a different origin
            // socket is refreshed here.
            if (elsewhere != null && elsewhere != n.Id &&
                views.TryGetValue(elsewhere, out var po) && po != null)
                po.Refresh(bound);      // the socket it was lifted from changed
            JewelSfx.Place();
            AfterJewelChange(n);
            return true;
        }

        /// <summary>
        /// Coins for the points a refund is about to take back: the
        /// socket's own reveals, plus points dropped without it. False
        /// when they cannot be paid.
        /// </summary>
        private bool PayForReveals(string socket)
        {
            Progress pr = Progress.Current;
            // With no progress record there is nothing to charge and the change is allowed.
            if (pr == null) return true;
            // The list keeps each id once. Example: reveals a and b with only a allocated, dropped
            // a and c: the list is a, c and RefundCost is asked for those two.
            List<string> revealed = new List<string>();
            // Reveals this socket earned that are still allocated first.
            foreach (string id in JewelReveal.RevealedAt(socket))
                if (pr.Allocated.Contains(id)) revealed.Add(id);
            foreach (string id in pr.DroppedWithoutSocket(socket))
                if (!revealed.Contains(id)) revealed.Add(id);
            int cost = revealed.Count > 0 ? pr.RefundCost(revealed) : 0;
            // A cost of zero or less passes without touching coins; otherwise the result of
            // PayCoins decides.
            return cost <= 0 || pr.PayCoins(cost);
        }

        /// <summary>
        /// Lift a jewel from a socket: onto the game's bag cursor when
        /// the bag is open, otherwise onto the tree's own cursor with
        /// the bag left exactly as it was.
        /// </summary>
        internal void LiftFromSocket(Node n)
        {
            if (Player.m_localPlayer == null) return;
            // Payment comes before anything moves, so a refusal leaves the socket and both cursors
            // as they were.
            if (!PayForReveals(n.Id)) return;
            // Any jewel already on the tree's cursor goes back first, so only one jewel is ever
            // held.
            DropCarried();
            // With the bag open the jewel goes into the hand inventory and onto the game's drag
            // cursor.
            if (invOver)
            {
                var item = Jewels.PutInHand(n.Id);
                Plugin.Log?.LogInfo("[Jewels] RMB on socket " + n.Id +
                    ": in hand " + (item?.m_shared.m_name ?? "nothing") +
                    ", bag open");
                if (item != null)
                {
                    JewelSfx.LiftedAt = Time.unscaledTime;
                    InventoryGui.instance.SetupDragItem(item, Jewels.Hand, 1);
                }
            }
            else
            {
                // With the bag shut the jewel stays recorded as lifted from this socket;
                // carriedOrigin keeps the socket id so DropCarried can set it back with
                // Jewels.Drop.
                var g = Jewels.LiftView(n.Id);
                Plugin.Log?.LogInfo("[Jewels] RMB on socket " + n.Id +
                    ": onto tree cursor " + (g != null ? g.Kind.Id : "nothing"));
                if (g == null) return;
                carried = g;
                carriedOrigin = n.Id;
                ShowCarried();
                JewelSfx.Lift();
            }
            AfterJewelChange(n);
        }

        /// <summary>Hand a jewel to the game's cursor once the right button is up.</summary>
        private void DragLater(ItemDrop.ItemData item, Inventory from)
        {
            // Only one pending drag is kept; a second call replaces the first.
            pendingDrag = item;
            pendingDragFrom = from;
        }

        /// <summary>
        /// While the right button is still held the game would cancel a
        /// fresh drag at once, so the pending drag waits for its release.
        /// </summary>
        private void TickPendingDrag()
        {
            if (pendingDrag == null) return;
            // Both Unity's input and the game's input must report the right button up before the
            // drag starts.
            if (UnityEngine.Input.GetMouseButton(1) || ZInput.GetMouseButton(1)) return;
            var inv = InventoryGui.instance;
            // The drag only starts if the jewel is still in the inventory it was taken from;
            // otherwise it is discarded.
            if (inv != null && pendingDragFrom != null &&
                pendingDragFrom.ContainsItem(pendingDrag))
            {
                // The jewel must not sit on the cursor while its bag is shut.
                if (!InventoryGui.IsVisible()) inv.Show(null, 1);
                inv.SetupDragItem(pendingDrag, pendingDragFrom, 1);
            }
            // Cleared whether or not a drag was set up, so each pending drag is tried once after
            // the button is released.
            pendingDrag = null;
            pendingDragFrom = null;
        }

        /// <summary>A jewel rides the tree's cursor or the bag's.</summary>
        private bool CursorHasJewel =>
            carried != null || BagCursorJewel() != null;

        /// <summary>
        /// The cursor image is made once and reused; it is hidden rather than destroyed when the
        /// cursor empties.
        /// </summary>
        private void ShowCarried()
        {
            if (carriedImage == null)
            {
                carriedImage = UiKit.Image(rootRect, "PT_CarriedJewel", null, Color.white, Image.Type.Simple);
                // Ignoring raycasts keeps the image from catching clicks meant for the sockets
                // under the pointer.
                carriedImage.raycastTarget = false;
                carriedImage.preserveAspect = true;
                UiKit.Rect(carriedImage.gameObject, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(52, 52));
            }
            carriedImage.sprite = Jewels.IconOf(carried?.Kind);
            carriedImage.gameObject.SetActive(true);
            // Moved to the end of its siblings so it draws above the tree, then positioned at once
            // so it does not show for a frame at its old spot.
            carriedImage.transform.SetAsLastSibling();
            FollowCursor();
        }

        /// <summary>Set the jewel the cursor holds back where it came from.</summary>
        internal void DropCarried()
        {
            if (carried != null)
            {
                string origin = carriedOrigin;
                // No origin means the jewel came from the bag or was swapped out, so it is given
                // to the player; with an origin it is only dropped back when that socket is still
                // the one recorded as lifted.
                if (origin == null)
                {
                    Jewels.Give(Player.m_localPlayer, carried);
                    Jewels.Loose(null);
                }
                else if (Jewels.Lifted == origin) Jewels.Drop();
                if (origin != null && views.TryGetValue(origin, out var n) && n != null)
                    n.Refresh(bound);
            }
            // Clearing happens unconditionally, so calling this with nothing carried just hides
            // the image.
            carried = null;
            carriedOrigin = null;
            if (carriedImage != null) carriedImage.gameObject.SetActive(false);
        }

        /// <summary>
        /// A change just went through: the node's own view and its
        /// tooltip follow.
        /// </summary>
        private void AfterJewelChange(Node n)
        {
            // The view is refreshed before the tooltip so the tooltip reads the new state.
            if (views.TryGetValue(n.Id, out NodeView v) && v != null) v.Refresh(bound);
            ShowTooltip(n);
        }

        /// <summary>
        /// Park the carried jewel under the cursor. An overlay canvas
        /// passes no camera.
        /// </summary>
        private void FollowCursor()
        {
            if (carriedImage == null || rootRect == null) return;
            // An overlay canvas needs a null camera for the conversion; other render modes use the
            // canvas's world camera.
            var cam = canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay
                ? canvas.worldCamera : null;
            if (RectTransformUtility.ScreenPointToLocalPointInRectangle(
                    rootRect, Input.mousePosition, cam, out Vector2 local))
                carriedImage.rectTransform.anchoredPosition =
                    local - rootRect.rect.center + new Vector2(14f, -14f);
        }

        /// <summary>
        /// Inventory state and the pending drag are updated every frame, even when no jewel is
        /// carried.
        /// </summary>
        private void TickJewels()
        {
            TickInventoryOver();
            TickPendingDrag();
            if (carried == null) return;
            // Craft mode counts as closed for the carried jewel.
            if (!IsOpen || craftMode)
            {
                // The window closed under the pointer: the jewel does not
                // follow it into the world.
                DropCarried();
                return;
            }
            if (Input.GetMouseButtonDown(1))
            {
                // RMB puts the carried jewel back; the right button is
                // swallowed for a second so the click goes no further.
                swallowRightUntil = Time.unscaledTime + 1f;
                DropCarried();
                JewelSfx.Place();
                return;
            }
            FollowCursor();
        }

        /// <summary>
        /// On close, a jewel still on the tree's cursor (or a pending
        /// drag) goes onto the game's own cursor, and the inventory's
        /// panels are put back.
        /// </summary>
        private void JewelsOnClose()
        {
            ItemDrop.ItemData onHand = null;
            if (carried != null)
            {
                var g = carried;
                // A jewel with an origin was lifted from a socket and is moved into the hand from
                // that lifted state; one without an origin is put into the hand loose.
                bool swapped = carriedOrigin != null;
                carried = null;
                carriedOrigin = null;
                if (carriedImage != null) carriedImage.gameObject.SetActive(false);
                onHand = swapped ? Jewels.HandFromView() : Jewels.PutInHandLoose(g);
            }
            // A pending drag still waiting for the button goes to the
            // game's cursor too.
            if (pendingDrag != null && onHand == null && pendingDragFrom != null &&
                pendingDragFrom.ContainsItem(pendingDrag)) onHand = pendingDrag;
            // The hand is the drag source when it holds the item; otherwise the pending drag's own
            // inventory is.
            var src = onHand != null && Jewels.Hand.ContainsItem(onHand)
                ? (Inventory)Jewels.Hand : pendingDragFrom;
            // The pending drag is cleared before the inventory is lowered, so TickPendingDrag
            // cannot run it a second time.
            pendingDrag = null;
            pendingDragFrom = null;
            LowerInventory();   // puts the inventory, crafting and drop button back
            InventoryGameTime();
            var inv = InventoryGui.instance;
            if (inv != null)
            {
                // Crafting, info and drop button are re-enabled, each only when the reference is
                // set.
                if (inv.m_crafting)
                    inv.m_crafting.gameObject.SetActive(true);
                if (inv.m_info) inv.m_info.gameObject.SetActive(true);
                if (inv.m_dropButton)
                    inv.m_dropButton.gameObject.SetActive(true);
                if (onHand != null && src != null)
                {
                    // The bag is opened first so the jewel never rides the cursor while the bag is
                    // shut.
                    if (!InventoryGui.IsVisible()) inv.Show(null, 1);
                    inv.SetupDragItem(onHand, src, 1);
                }
                if (InventoryGui.IsVisible()) inv.m_shownFrames = 0;
            }
        }

        // -- jewel zone textures ------------------------------------------

        private static Texture2D FogTexture()
        {
            // A failed load leaves the cache null, so every later call tries again.
            if (fogTex != null) return fogTex;
            var s = UiKit.LoadSprite("PassiveTree.jewel.zone.fog-cloud.png");
            fogTex = s != null ? s.texture : null;
            // Shared by every zone: kept across scene loads and asset unloads.
            if (fogTex != null)
            {
                fogTex.hideFlags = HideFlags.DontUnloadUnusedAsset;
                DontDestroyOnLoad(fogTex);
            }
            return fogTex;
        }

        private static Texture2D DotTexture()
        {
            if (dotTex != null) return dotTex;
            // Built in memory without mipmaps and clamped, so the glow does not bleed across the
            // edges.
            var t = new Texture2D(64, 64, TextureFormat.RGBA32, false)
            {
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear,
                name = "PT_JewelDot"
            };
            for (int y = 0; y < 64; y++)
                for (int x = 0; x < 64; x++)
                {
                    // Pixel centres are mapped to -1..1 over PlatePortrait pixels, the same square
                    // that DotSprite cuts from this texture.
                    float a = (x + 0.5f) / PlatePortrait * 2f - 1f;
                    float b = (y + 0.5f) / PlatePortrait * 2f - 1f;
                    float r2 = a * a + b * b;
                    // One glow fading out to nothing at the edge.
                    float a0 = Mathf.Clamp01(Mathf.Exp(-r2 * 6f) * 1.1f) * (r2 < 1f ? 1f : 0f);
                    t.SetPixel(x, y, new Color(1f, 1f, 1f, a0));
                }
            t.Apply();
            DontDestroyOnLoad(t);
            return dotTex = t;
        }

        private static Texture2D ChoirTex(ref Texture2D cache, string name)
        {
            // A missing sprite returns null without caching, so the load is retried on the next
            // call.
            if (cache != null) return cache;
            var s = UiKit.LoadSprite("PassiveTree.jewel.zone." + name + ".png");
            var t = s != null ? s.texture : null;
            if (t == null) return null;
            // Tone down pixels much greener than red or blue: green is
            // pulled to just above the stronger of the two.
            try
            {
                // Unity throws when the pixels of a texture that is not readable are requested;
                // the catch then keeps the texture untinted, and it is still cached.
                var px = t.GetPixels32();
                for (int i = 0; i < px.Length; i++)
                {
                    var p = px[i];
                    int rest = Mathf.Max(p.r, p.b);
                    // Example: r 100, g 200, b 80 gives rest 100, 200 exceeds 140, so g becomes
                    // 118; with g 130 the pixel stays as it is.
                    if (p.g > rest + 40)
                    {
                        var g = (byte) Mathf.Min(255, rest + 18);
                        px[i] = new Color32(p.r, g, p.b, p.a);
                    }
                }
                t.SetPixels32(px);
                t.Apply();
            }
            catch (Exception) { }
            t.wrapMode = TextureWrapMode.Clamp;
            t.hideFlags = HideFlags.DontUnloadUnusedAsset;
            DontDestroyOnLoad(t);
            return cache = t;
        }

        private static Texture2D ChoirFog() => ChoirTex(ref choirFog, "choir-fog");

        /// <summary>
        /// One of the four cells of the choir's hand atlas: top left,
        /// top right, bottom left, bottom right.
        /// </summary>
        private static Sprite ChoirCell(int i)
        {
            // The cells are built once; a missing atlas returns null and leaves the array unset so
            // it is retried.
            if (choirCells == null)
            {
                var a = ChoirTex(ref choirAtlas, "choir-hands");
                if (a == null) return null;
                // Each cell is a square of half the atlas width. Rect y counts from the bottom of
                // the texture, so y = s is the top row.
                float s = a.width * 0.5f;
                choirCells = new[]
                {
                    Sprite.Create(a, new Rect(0, s, s, s), new Vector2(0.5f, 0.5f), 100f),
                    Sprite.Create(a, new Rect(s, s, s, s), new Vector2(0.5f, 0.5f), 100f),
                    Sprite.Create(a, new Rect(0, 0, s, s), new Vector2(0.5f, 0.5f), 100f),
                    Sprite.Create(a, new Rect(s, 0, s, s), new Vector2(0.5f, 0.5f), 100f)
                };
            }
            // Indexes outside 0..3 throw.
            return choirCells[i];
        }

        /// <summary>The wisp dot: a soft light, shared by every wisp.</summary>
        private static Sprite DotSprite()
        {
            // The sprite uses the PlatePortrait square in the texture's lower left corner, with
            // its pivot at the centre.
            return wispSprite ?? (wispSprite = Sprite.Create(DotTexture(),
                new Rect(0, 0, PlatePortrait, PlatePortrait),
                new Vector2(0.5f, 0.5f), 100f));
        }

        /// <summary>A zone sprite by name, cached.</summary>
        private static Sprite ZoneSprite(ref Sprite cache, string name)
        {
            // A failed load caches null, so the next call loads again.
            return cache ?? (cache = UiKit.LoadSprite(
                "PassiveTree.jewel.zone." + name + ".png"));
        }

        /// <summary>
        /// Calm is true only when the setting exists and is switched on.
        /// </summary>
        private static bool Calm =>
            Plugin.ReducedMotion != null && Plugin.ReducedMotion.Value;

        /// <summary>Jewel play areas on the tree.</summary>
        public int JewelZoneCount => jewelZones.Count;

        private void SetZoneFramed(HashSet<string> set, HashSet<string> now)
        {
            // The contents of the existing set are replaced rather than the reference, so anything
            // holding it sees the change; the rings are synced afterwards.
            set.Clear();
            foreach (var k in now) set.Add(k);
            SyncRings();
        }

        public int JewelMarkCount
        {
            // Counts zone marks and mark wisps together.
            get { return jewelMarks.Count + jewelMarkWisps.Count; }
        }

        public void TestFocus(Vector2 at, float z)
        {
            FlyTo(at, z);
        }

        // -- jewel zone layers --------------------------------------------

        private void BuildJewelLayers()
        {
            jewelFieldLayer = Layered("JewelZone");
        }

        private void BuildJewelOverLinks()
        {
            jewelLinkLayer = Layered("JewelZoneLinks");
            var go = UiKit.Go("Glow", jewelLinkLayer);
            var rt = go.GetComponent<RectTransform>();
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.anchoredPosition = Vector2.zero;
            // Centred and 20000 units square so the glow covers the whole tree at any zone
            // position.
            rt.sizeDelta = new Vector2(20000f, 20000f);
            jewelLinkGlow = go.AddComponent<JewelLinkGlow>();
        }

        private void BuildJewelOverNodes()
        {
            jewelMarkLayer = Layered("JewelZoneMarks");
        }

        private void ForgetJewelZones()
        {
            jewelMarkLayer = null;
            jewelFieldLayer = jewelLinkLayer = null;
            jewelLinkGlow = null;
            // A null key differs from any computed key, so the first tick after the layers are
            // rebuilt also rebuilds the zones.
            jewelZoneKey = null;
            jewelZones.Clear();
            jewelMarks.Clear();
            jewelMarkWisps.Clear();
            choirHands.Clear();
            portalFramed.Clear();
            jewelFramed.Clear();
            ForgetAreaWave();
        }

        private void TickJewelZones()
        {
            // Nothing runs until the field layer exists, the tree is not building and a tree is
            // bound.
            if (jewelFieldLayer == null || Building || bound == null) return;
            // Craft mode collapses the key to 1, so entering it rebuilds once; otherwise any
            // change in the zone hash or the link count changes the key and forces a rebuild.
            long key = craftMode ? 1L : Mix(Mix(-3750763034362895579L, Jewels.ZoneHash(bound)), links.Count);
            if (jewelZoneKey != key)
            {
                jewelZoneKey = key;
                TestZoneRebuilds++;
                RebuildJewelZones();
            }
            if (jewelZones.Count == 0) return;
            float dt = Time.unscaledDeltaTime;
            float now = Time.unscaledTime;
            float strongest = 0f;
            // The loop walks backwards so RemoveAt does not skip the next zone.
            for (int i = jewelZones.Count - 1; i >= 0; i--)
            {
                var zone = jewelZones[i];
                // Grows in over 1.1s, fades out over 0.33s.
                zone.Fade = Mathf.MoveTowards(zone.Fade, zone.Want ? 1f : 0f,
                    dt / (zone.Want ? 1.1f : 0.33f));
                if (!zone.Want && zone.Fade <= 0f)
                {
                    // Dropping a spent zone clears the key, so the next tick rebuilds from the
                    // current state.
                    jewelZoneKey = null;
                    if (zone.Root != null) Destroy(zone.Root);
                    foreach (var runner in zone.Runners)
                        if (runner.Img != null) Destroy(runner.Img.gameObject);
                    jewelZones.RemoveAt(i);
                    continue;
                }
                strongest = Mathf.Max(strongest, zone.Fade);
                bool calm = Calm;
                // The zone meshes are redrawn at most every 0.04 seconds; the runners below still
                // move every frame.
                if (now >= jewelFogNext)
                {
                    foreach (var gr in new JewelZoneGraphic[] { zone.Base, zone.Clouds, zone.Dots, zone.Ring })
                    {
                        if (gr == null) continue;
                        gr.Time = now;
                        gr.Calm = calm;
                        gr.Fade = zone.Fade;
                        gr.Grow = zone.Want;
                        gr.Zoom = zoom;
                        gr.SetVerticesDirty();
                    }
                }
                foreach (var runner in zone.Runners)
                    RunRunner(runner, dt, calm ? 0f : PortalZone.Body(zone.Fade), zone);
            }
            if (jewelLinkGlow != null)
            {
                // Rebuild the glow only once zoom has moved by a tenth.
                if (Mathf.Abs(zoom - jewelGlowZoom) > jewelGlowZoom * 0.1f)
                {
                    jewelGlowZoom = zoom;
                    jewelLinkGlow.Zoom = zoom;
                    jewelLinkGlow.SetVerticesDirty();
                }
                // Alpha follows the strongest zone and, outside calm mode, pulses by up to 12
                // percent with a four-second period.
                jewelLinkGlow.color = new Color(1f, 1f, 1f,
                    strongest * (1f + (Calm ? 0f : 0.12f * Mathf.Sin(now * 6.2832f / 4f))));
            }
            // Below zoom 0.18 the marks and mark wisps are given zero alpha.
            bool far = zoom < 0.18f;
            TickChoir(now, far);
            foreach (var kv in jewelMarks)
            {
                if (kv.Value == null) continue;
                int state = zoneSet.StateOfNode(kv.Key);
                // States map to ink: 4 refund, 3 queued, 2 taken, anything else white; alpha is 1
                // from state 2 upward, 0.42 for state 1 and 0.14 otherwise, then scaled by how far
                // a zone front has reached the mark.
                Color ink = state == 4 ? PortalZone.RefundInk
                    : state == 3 ? PortalZone.QueuedInk
                    : state == 2 ? TakenInk
                    : Color.white;
                float alpha = state >= 2 ? 1f : state == 1 ? 0.42f : 0.14f;
                kv.Value.color = new Color(ink.r, ink.g, ink.b,
                    far ? 0f : alpha * JewelWave(kv.Value.rectTransform.anchoredPosition));
            }
            foreach (var kv in jewelMarkWisps)
                MoveWisp(kv.Value, 0f, Calm ? 0f : now, far ? 0f : JewelWave(kv.Value.Home));
            bool waving = AnyJewelWaving();
            // The circles are rebuilt on fog ticks while any zone is growing or fading, and once
            // more on the first frame after that stops, so the glow ends on the final fronts.
            if (jewelLinkGlow != null && ((waving && now >= jewelFogNext) || (!waving && jewelWaved)))
            {
                jewelLinkGlow.Circles = JewelFronts();
                jewelLinkGlow.SetVerticesDirty();
            }
            jewelWaved = waving;
            // The next redraw is scheduled only after this frame's redraw has run.
            if (now >= jewelFogNext) jewelFogNext = now + 0.04f;
        }

        /// <summary>How far the growing fronts of the zones have reached a point.</summary>
        private float JewelWave(Vector2 p)
        {
            float best = 0f;
            foreach (var zone in jewelZones)
            {
                float d2 = (p - zone.C).sqrMagnitude;
                // A point counts for a zone only inside its ring, between Inner and R; the result
                // is the largest reach over those zones, or 0 outside all of them.
                if (d2 <= zone.R * zone.R && d2 >= zone.Inner * zone.Inner)
                    best = Mathf.Max(best, PortalZone.Reach(zone.C, zone.R, zone.Fade, p, zone.Want));
            }
            return best;
        }

        private bool AnyJewelWaving()
        {
            foreach (var zone in jewelZones)
                if (zone.Want ? zone.Fade < 1f : zone.Fade > 0f) return true;
            return false;
        }

        private List<(Vector2, float, float)> JewelFronts()
        {
            var fronts = new List<(Vector2, float, float)>();
            foreach (var zone in jewelZones)
            {
                float rim = PortalZone.Rim(zone.R, zone.Fade, zone.Want);
                // A front is kept only when its rim lies more than one unit outside the zone's
                // inner radius.
                if (rim > zone.Inner + 1f) fronts.Add((zone.C, rim, zone.Inner));
            }
            return fronts;
        }

        /// <summary>
        /// The parts (as 0..1 spans) of segment a-b that lie inside the
        /// ring between inner and radius around centre.
        /// </summary>
        internal static void ClipRing(Vector2 a, Vector2 b, Vector2 centre, float radius, float inner,
            List<(float, float)> into)
        {
            // The list is cleared first, so a segment that misses the outer circle leaves it
            // empty.
            into.Clear();
            if (!PortalZone.ClipSegment(a, b, centre, radius, out float t0, out float t1)) return;
            // With no inner circle, or a segment that misses it, the whole outer span is kept.
            if (inner <= 0f || !PortalZone.ClipSegment(a, b, centre, inner, out float i0, out float i1))
            {
                into.Add((t0, t1));
                return;
            }
            // Otherwise up to two parts remain, before the inner circle and after it. Example:
            // outer span 0.1 to 0.9 and inner 0.4 to 0.6 give 0.1 to 0.4 and 0.6 to 0.9. The
            // 0.0001 margin drops slivers of almost zero length.
            if (i0 > t0 + 0.0001f) into.Add((t0, Mathf.Min(t1, i0)));
            if (i1 < t1 - 0.0001f) into.Add((Mathf.Max(t0, i1), t1));
        }

        private void MoveWisp(Wisp w, float r, float t, float fade)
        {
            if (w.Img == null) return;
            // The wisp circles its home once per Period seconds, on an ellipse of Amp.
            float angle = (t / w.Period + w.Phase) * 6.2832f;
            w.Img.rectTransform.anchoredPosition = w.Home +
                new Vector2(Mathf.Cos(angle) * w.Amp.x, Mathf.Sin(angle) * w.Amp.y);
            // The size is twice Px divided by zoom (never less than 0.02), so wisps keep one size
            // on screen: Px 3 at zoom 0.5 gives 12.
            float size = w.Px / 0.5f / Mathf.Max(0.02f, zoom);
            w.Img.rectTransform.sizeDelta = new Vector2(size, size);
            w.Img.color = new Color(0.87f, 1f, 1f, w.Alpha * fade);
        }

        private void RunRunner(Runner r, float dt, float fade, JewelZoneView zone)
        {
            // Runs of one unit or shorter are skipped.
            if (r.Img == null || r.Len <= 1f) return;
            float z = Mathf.Max(0.02f, zoom);
            // At is the fraction of the run covered; speed is divided by zoom so runners move at
            // the same screen speed. Example: speed 60, zoom 1, length 300, dt 0.02 adds 0.004.
            r.At += r.Speed / z * dt / r.Len;
            if (r.At > 1f) r.At -= 1f;
            r.Img.rectTransform.anchoredPosition = PortalZone.Along(r.Pts, r.Len, r.At, out Vector2 dir);
            float size = r.Px / 0.5f / z;
            r.Img.rectTransform.sizeDelta = new Vector2(size, size);
            // Fades in and out over the first and last 15% of the run.
            float ends = Mathf.Clamp01(Mathf.Min(r.At, 1f - r.At) / 0.15f);
            r.Img.color = new Color(1f, 1f, 1f, r.Alpha * ends * fade *
                PortalZone.Reach(zone.C, zone.R, zone.Fade, r.Img.rectTransform.anchoredPosition, zone.Want));
        }

        /// <summary>
        /// The stretches of tree links inside a zone's ring, each running
        /// outward from the centre, with its length.
        /// </summary>
        private List<(Vector2[], float)> RunsIn(Jewels.Zone z)
        {
            var runs = new List<(Vector2[], float)>();
            foreach (LinkView link in links)
            {
                Vector2[] path = link?.Path;
                if (path == null || path.Length < 2) continue;
                // Links whose bounding box lies away from the zone are skipped unless
                // TestNoBoxCull is set.
                if (!TestNoBoxCull && !BoxNear(PathBox(path), z.Center, z.Radius)) continue;
                var cur = new List<Vector2>();
                for (int i = 0; i + 1 < path.Length; i++)
                {
                    // ClipRing fills the shared clipped list, which it clears on every call; a
                    // segment with nothing inside the ring ends the current run.
                    ClipRing(path[i], path[i + 1], z.Center, z.Radius, z.Inner, clipped);
                    if (clipped.Count == 0)
                    {
                        Flush(cur, runs, z.Center);
                        continue;
                    }
                    foreach (var (from, to) in clipped)
                    {
                        Vector2 start = Vector2.Lerp(path[i], path[i + 1], from);
                        Vector2 end = Vector2.Lerp(path[i], path[i + 1], to);
                        // A piece that starts more than 0.1 units from the last point (squared
                        // distance 0.01) starts a new run.
                        if (cur.Count == 0 || (cur[cur.Count - 1] - start).sqrMagnitude > 0.01f)
                        {
                            Flush(cur, runs, z.Center);
                            cur.Add(start);
                        }
                        cur.Add(end);
                        // A piece that ends before the end of its segment has left the ring, so
                        // the run is closed there.
                        if (to < 0.999f) Flush(cur, runs, z.Center);
                    }
                }
                Flush(cur, runs, z.Center);
            }
            return runs;
        }

        private static void Flush(List<Vector2> cur, List<(Vector2[], float)> runs, Vector2 centre)
        {
            if (cur.Count >= 2)
            {
                // Runs are reversed when needed so they always start at the end nearer the centre
                // and run outward.
                if ((cur[cur.Count - 1] - centre).sqrMagnitude < (cur[0] - centre).sqrMagnitude)
                    cur.Reverse();
                float len = 0f;
                for (int i = 1; i < cur.Count; i++) len += (cur[i] - cur[i - 1]).magnitude;
                // Runs of 40 units or less are dropped; the list is cleared either way.
                if (len > 40f) runs.Add((cur.ToArray(), len));
            }
            cur.Clear();
        }

        /// <summary>Runs, their total length and zones over every jewel zone.</summary>
        internal (int, float, int) TestJewelRuns()
        {
            int count = 0;
            float length = 0f;
            int zones = 0;
            // No bound tree gives all zeros.
            if (bound == null) return (0, 0f, 0);
            foreach (var zone in Jewels.Zones(bound, true))
            {
                zones++;
                foreach (var run in RunsIn(zone))
                {
                    count++;
                    length += run.Item2;
                }
            }
            return (count, length, zones);
        }
    }
}
