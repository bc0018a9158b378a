/*
 * Animates a flock of ravens along the road that RavenTree computes to a marked skill, and puts
 * marks on the road's unallocated skills. It also previews where a nest would go, shown as a ring
 * plus the skills it would mute and the sockets it would take, and draws the active nest with
 * birds circling it. TickRaven is the per-frame entry point: it updates road marks, nest preview
 * and nest sleep, then moves the flock and the nest. Every image lives under one lazily created
 * layer and ignores raycasts. The two sprites are generated once and cached statically. A separate
 * one-shot overlay lists installed interface mods and is closed by its button.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using PassiveTree.Compat;

namespace PassiveTree.UI;

public partial class TreeWindow : MonoBehaviour, IWikiHost, IClassTreeHost
{
    // ------------------------------------------------------------------
    // Ravens: the flock flying along the chosen road, and the nest
    // ------------------------------------------------------------------
    internal int TestFlockBirds => flock == null ? 0 : flock.Birds.Count;
    internal bool TestNestDrawn => nestRing != null && nestRing.gameObject.activeSelf;

    // Nest placement preview: the ring at the chosen spot, the skills it puts to sleep and the sockets it would take
    private void TickNestPreview()
    {
        // Outside picking mode the preview is cleared if one exists, and nothing else runs.
        if (!NestPicking) { if (nestGhost != null) ClearNestPreview(); return; }
        if (RavenLayer() == null) return;
        // Once a spot is set the preview stays at nestPendAt; until then it follows the cursor.
        var at = nestSet ? nestPendAt : CursorOnTree();
        if (nestGhost == null)
        {
            nestGhost = UiKit.Image(RavenLayer(), "NestPreview", NestSprite(), new Color(1f, 1f, 1f, .9f), Image.Type.Simple);
            nestGhost.raycastTarget = false;
            UiKit.Rect(nestGhost.gameObject, new Vector2(.5f, .5f), Vector2.zero, Vector2.one, null);
        }
        float R = RavenTree.Radius;
        nestGhost.rectTransform.anchoredPosition = at;
        nestGhost.rectTransform.sizeDelta = new Vector2(2 * R, 2 * R);
        // While following the cursor the ring's alpha pulses between .45 and .75 (.6 ± .15); once
        // the spot is set it holds at .95.
        nestGhost.color = new Color(1, 1, 1, nestSet ? .95f : .6f + .15f * Mathf.Sin(Time.unscaledTime * 4f));
        // A move of under 2 units (squared distance 4) keeps the existing marks. After
        // ForgetRaven, nestGhostAt is NaN, so this comparison is false and the first call always
        // rebuilds.
        if ((at - nestGhostAt).sqrMagnitude < 4f) return;   // marks are rebuilt only when the spot moves
        nestGhostAt = at;
        // This probe area mirrors a real nest, so TreeAreas.Sleeps reports exactly which skills it
        // would mute. Mastery notables and class nodes are never marked.
        var area = new TreeAreas.Area { Kind = TreeAreas.Kind.Nest, Center = at, Radius = RavenTree.Radius, Mutes = true, Pr = bound };
        var sleeping = new List<Node>();
        foreach (var n in Tree.Nodes.Values)
            if (n != null && !n.IsMasteryNotable && !ClassTrees.IsClassNode(n) && TreeAreas.Sleeps(area, n)) sleeping.Add(n);
        SleepMarks(sleeping, ghostSleep, "NestPreviewSleep_");
        // taken collects the socket ids for this spot. Sockets already drawn are kept, new ones
        // get three images, and ids missing from taken are destroyed below.
        var taken = new HashSet<string>();
        foreach (var k in NestWouldTake(at))
        {
            taken.Add(k.Id);
            if (nestGhostSockets.ContainsKey(k.Id)) continue;
            // The frame is the socket frame's drawn size. The backing disc is 52% of it, enlarged
            // by 1.06, and the grey cover at 1.02× node size hides the socket beneath.
            float frame = TreeStyle.Size(NodeSize.Socket) / UiKit.FrameRing(NodeSize.Socket);
            float back = frame * .52f;
            var cover = UiKit.Image(RavenLayer(), "NestPreviewCover_" + k.Id, SocketBack, new Color(.35f, .33f, .42f, 1f), Image.Type.Simple);
            UiKit.Rect(cover.gameObject, new Vector2(.5f, .5f), k.Pos, Vector2.one * (TreeStyle.Size(k.Size) * 1.02f), null);
            var bg = UiKit.Image(RavenLayer(), "NestPreviewBack_" + k.Id, SocketBack, Color.white, Image.Type.Simple);
            UiKit.Rect(bg.gameObject, new Vector2(.5f, .5f), k.Pos, Vector2.one * (back * 1.06f), null);
            var ring = UiKit.Image(RavenLayer(), "NestPreviewFrame_" + k.Id, UiKit.NestSocketFrame(0) ?? UiKit.NodeFrame(NodeSize.Socket, 0), Color.white, Image.Type.Simple);
            UiKit.Rect(ring.gameObject, new Vector2(.5f, .5f), k.Pos, Vector2.one * frame, null);
            cover.raycastTarget = bg.raycastTarget = ring.raycastTarget = false;
            nestGhostSockets[k.Id] = new[] { cover, bg, ring };
        }
        // The keys are copied because removing entries from a Dictionary while enumerating it
        // throws.
        foreach (var id in new List<string>(nestGhostSockets.Keys))
        {
            if (taken.Contains(id)) continue;
            foreach (var img in nestGhostSockets[id]) if (img != null) Destroy(img.gameObject);
            nestGhostSockets.Remove(id);
        }
        // Keeps the ring drawn above the socket images and sleep marks created in this pass.
        nestGhost.transform.SetAsLastSibling();
    }

    /// <summary>
    /// Only drops references and empties caches; it destroys no objects. The -1 versions and the
    /// NaN position force road marks, nest sleep and the preview to rebuild on their next tick.
    /// </summary>
    private void ForgetRaven()
    {
        nestGhost = null;
        nestGhostSockets.Clear();
        ghostSleep.Clear();
        nestSleep.Clear();
        nestSleepAt = -1;
        nestGhostAt = new Vector2(float.NaN, float.NaN);
        ravenLayer = null; nestRing = null; nestBirds.Clear(); flock = null; nestFade = 0;
        roadMarks.Clear(); roadMarksAt = -1;
    }
    // --- road markers ---
    internal int TestRoadMarks => roadMarks.Count;
    // Skill marks on the road that are NOT yet allocated
    private void TickRoadMarks()
    {
        int held = bound.Allocated.Count;
        // Marks are rebuilt only when the road version or the allocated count changes; resizing
        // below runs every tick.
        if (roadMarksAt != RavenTree.RoadVersion || roadMarksHeld != held)
        {
            roadMarksAt = RavenTree.RoadVersion;
            roadMarksHeld = held;
            var want = new HashSet<string>();
            // Only road skills that are still unallocated and have a drawn view get a mark.
            foreach (var id in RavenTree.Road(bound)) if (!bound.IsAllocated(id) && views.ContainsKey(id)) want.Add(id);
            foreach (var id in new List<string>(roadMarks.Keys))
                if (!want.Contains(id)) { if (roadMarks[id] != null) Destroy(roadMarks[id].gameObject); roadMarks.Remove(id); }
            foreach (var id in want)
            {
                if (roadMarks.ContainsKey(id) || RavenLayer() == null || !Tree.Nodes.TryGetValue(id, out var nn)) continue;
                var img = UiKit.Image(RavenLayer(), "Road_" + id, RavenSprite(), new Color(1f, 1f, 1f, .85f), Image.Type.Simple);
                img.raycastTarget = false;
                // Each mark sits above its node, offset by 55% of the node's drawn size.
                UiKit.Rect(img.gameObject, new Vector2(.5f, .5f), nn.Pos + new Vector2(0, TreeStyle.Size(nn.Size) * .55f), Vector2.one, null);
                roadMarks[id] = img;
            }
        }
        // Dividing by zoom keeps the on-screen size constant, and the .02 floor avoids dividing by
        // zero. At zoom .5 the mark becomes 36.4 by 29.12.
        float sz = (18.2f) / Mathf.Max(.02f, zoom), thick = sz * .8f;
        foreach (var img in roadMarks.Values)
            if (img != null) img.rectTransform.sizeDelta = new Vector2(sz, thick);
    }

    private RectTransform RavenLayer()
    {
        // Created only once content exists; until then callers get null and skip drawing.
        if (ravenLayer == null && content != null) ravenLayer = Layered("FlockNest");
        return ravenLayer;
    }

    /// <summary>
    /// A path must be chosen and RavenTree.Mark must accept the node, otherwise the reason is shown
    /// instead. On success the earlier road's pending spend is dropped, the model is refreshed, and
    /// the flock flies a copy of the new road.
    /// </summary>
    private void SendRavens(Node n)
    {
        if (TreePaths.Chosen == null) { Say(L.Id("ui.path.first", "Choose your path first")); return; }
        if (!RavenTree.Mark(bound, n.Id)) { Say(RavenTree.Why ?? RavenTree.NoRoad); return; }
        Model.DropOrphanPending();  // the earlier road's spend goes
        Sfx.Pick();
        Model.Changed();        // grays and rereads
        StartFlock(new List<string>(RavenTree.Road(bound)));
    }

    /// <summary>
    /// Tooltip line shown only for nodes on the current road; the target title is empty if the
    /// target id has no node.
    /// </summary>
    private string RavenRoadNote(Node n) =>
        bound != null && n != null && RavenTree.OnRoad(bound, n.Id) ?
        "<i><color=#a6a18a>" + string.Format(
            L.Id("ui.tree.raven-road-note", "On the ravens' road to «{0}»: can be allocated without an allocated neighbour."),
            RavenTree.RoadTarget(bound) is string t && Tree.Nodes.TryGetValue(t, out var rn) ? rn.Title : ""
        ) + "</color></i>\n" : "";

    // Raven silhouette: a dark body along a wing line, with a light border around it
    private static UnityEngine.Sprite RavenSprite()
    {
        // Built once; the texture is kept across scene loads and excluded from unused-asset
        // unloading.
        if (ravenSprite != null) return ravenSprite;
        var t = new Texture2D(64, 64, TextureFormat.RGBA32, false)
        { wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear, name = "PT_Raven" };
        var body = new Vector2[] {
            new Vector2(-.92f,-.18f), new Vector2(-.50f,+.12f), new Vector2(-.12f,+.06f),
            new Vector2(+.00f,+.30f), new Vector2(+.12f,+.06f), new Vector2(+.50f,+.12f),
            new Vector2(+.92f,-.18f), };
        for (int y = 0; y < 64; y++) for (int x = 0; x < 64; x++)
        {
            // Each pixel centre is mapped to centred coordinates, using the texture size as the span.
            var p = new Vector2((x + .5f) / 64f * 2 - 1, (y + .5f) / 64f * 2 - 1);
            float d = 9f;                                // d = distance from the body outward (0 inside)
            // Distance to the wing polyline minus a half-width that tapers with |x|: .10 at the
            // centre, .03 at the tips, .065 at x = .5.
            for (int k = 0; k + 1 < body.Length; k++)
            {
                var a = body[k]; var b = body[k + 1]; var ab = b - a;
                float u = Mathf.Clamp01(Vector2.Dot(p - a, ab) / ab.sqrMagnitude);
                float hw = Mathf.Lerp(.03f, .10f, 1 - Mathf.Abs(Mathf.Lerp(a.x, b.x, u)));
                d = Mathf.Min(d, (p - (a + ab * u)).magnitude - hw);
            }
            // Adds an ellipse of radius .16 centred at y = -.15, narrowed across by scaling x by
            // 1.8.
            d = Mathf.Min(d, new Vector2(p.x * 1.8f, p.y + .15f).magnitude - .16f);   // dot
            // The border alpha falls linearly from .45 at the body edge to 0 at distance .09.
            Color c = d <= 0 ? new Color(.04f, .04f, .06f, 1)                // → dark body
                : d < .09f ? new Color(.85f, .88f, 1f, .45f * (1 - d / .09f))  // → light border (outside only)
                : new Color(0, 0, 0, 0);                                     // background → invisible
            t.SetPixel(x, y, c);
        }
        t.Apply();
        UnityEngine.Object.DontDestroyOnLoad(t); t.hideFlags = HideFlags.DontUnloadUnusedAsset;
        return ravenSprite = UnityEngine.Sprite.Create(t, new Rect(0, 0, 64, 64), new Vector2(.5f, .5f), 100);
    }

    /// <summary>
    /// Birds start fully transparent at 26 units. Phase is random in [0, 2π) and the flap rate is
    /// between 7 and 10.
    /// </summary>
    TreeWindow.Bird MakeBird(string name, System.Random rnd)
    {
        var img = UiKit.Image(RavenLayer(), name, RavenSprite(), new Color(1, 1, 1, 0), Image.Type.Simple);
        img.raycastTarget = false;
        UiKit.Rect(img.gameObject, new Vector2(.5f, .5f), Vector2.zero, new Vector2(26, 26), null);
        return new Bird { Img = img, Phase = (float)rnd.NextDouble() * 6.2832f,
            Flap = 7f + 3f * (float)rnd.NextDouble() };
    }

    private void PoseBird(Bird b, Vector2 at, Vector2 dir, float alpha, float t)
    {
        if (b.Img == null) return;
        var r = b.Img.rectTransform;
        r.anchoredPosition = at;
        // Divided by zoom so a bird keeps the same size on screen.
        float size = 26f / Mathf.Max(.02f, zoom);
        // Wingbeat flicker (horizontal squash)
        float flick = .55f + .45f * Mathf.Abs(Mathf.Sin(t * b.Flap + b.Phase));
        // The width squashes between .55 and 1 of the height to flicker like wingbeats.
        r.sizeDelta = new Vector2(size * flick, size);
        // A near-zero direction keeps the last heading; the -90° turns the sprite's up axis onto
        // the flight direction.
        if (dir.sqrMagnitude > 1e-6f)
            r.localEulerAngles = new Vector3(0, 0, Mathf.Atan2(dir.y, dir.x) * Mathf.Rad2Deg - 90f);
        b.Img.color = new Color(1, 1, 1, alpha);
    }

    private void StartFlock(List<string> road)
    {
        if (road == null || road.Count == 0 || RavenLayer() == null) return;
        // run begins at the connected STEM when there is one (the bird climbs it)
        var pts = new List<Vector2>();
        // The path starts at the first allocated neighbour of the first road node, if there is
        // one, so the birds climb from the allocated tree.
        if (Tree.Nodes.TryGetValue(road[0], out var first))
            foreach (var ad in Tree.Around(first))
                if (bound.IsAllocated(ad) && Tree.Nodes.TryGetValue(ad, out var sn)) { pts.Add(sn.Pos); break; }
        foreach (var id in road) if (Tree.Nodes.TryGetValue(id, out var n)) pts.Add(n.Pos);
        // With fewer than two points, a start 200 units below the single point (or the origin) is
        // inserted so there is at least one segment to follow.
        if (pts.Count < 2) pts.Insert(0, pts.Count > 0 ? pts[0] - new Vector2(0, 200) : Vector2.zero);
        // The previous flock's images are destroyed before it is replaced.
        if (flock != null)
            foreach (var b0 in flock.Birds) if (b0.Img != null) Destroy(b0.Img.gameObject);
        float len = 0; for (int i = 1; i < pts.Count; i++) len += (pts[i] - pts[i - 1]).magnitude;
        // Speed is len/2.2 clamped to 600–2600, so a road takes about 2.2 s. For len 1000 the raw
        // 454 clamps to 600, taking about 1.7 s. Len is kept at 1 or more because it is a divisor
        // below.
        flock = new Flock { Pts = pts.ToArray(), Len = Mathf.Max(1, len),
            Born = Time.unscaledTime, Speed = Mathf.Clamp(len / 2.2f, 600, 2600) };
        // Seeding from the target id's stable hash gives the same phases and flap rates every time
        // for the same target.
        var rnd = new System.Random(road[road.Count - 1].GetStableHashCode());
        for (int i = 0; i < 7; i++)
            flock.Birds.Add(MakeBird("Raven" + i, rnd));
    }

    private void TickRaven()
    {
        // Does nothing in craft mode, while building, or before bound and content exist.
        if (craftMode || bound == null || Building || content == null) return;
        float t = Time.unscaledTime, dt = Time.unscaledDeltaTime;
        TickRoadMarks();
        TickNestPreview();
        TickNestSleep();
        // FLOCK: the birds trail each other along the road, then fade out past its end
        if (flock != null)
        {
            float head = (t - flock.Born) * flock.Speed;
            bool flying = false;
            for (int g = 0; g < flock.Birds.Count; g++)
            {
                var b = flock.Birds[g];
                // Each bird trails the previous one by 70 units along the road.
                float s = head - g * 70f;
                // Alpha fades in over the first 120 units and fades out over 300 units past the
                // end; at s = 60 it is .5.
                float alpha = s <= 0 ? 0 : s >= flock.Len ? Mathf.Clamp01(1 - (s - flock.Len) / 300f) : Mathf.Clamp01(s / 120f);
                // The flock is removed only after the last bird, 420 units behind the head, is 300
                // units past the end.
                if (s < flock.Len + 300f) flying = true;
                // Progress is clamped, so birds past the end hover at the last point while fading.
                var at = PortalZone.Along(flock.Pts, flock.Len, Mathf.Clamp01(s / flock.Len), out var dir);
                var side = new Vector2(-dir.y, dir.x);
                // Each bird weaves ±40 sideways, plus a fixed offset that alternates sides: 0, 0,
                // +18, -18, +36, -36, +54 for birds 0 to 6.
                at += side * (Mathf.Sin(t * 3f + b.Phase) * 40f + (g % 2 == 0 ? 1 : -1) * 18f * (g / 2));
                PoseBird(b, at, dir, alpha, t);
            }
            if (!flying)
            {
                foreach (var b in flock.Birds) if (b.Img != null) Destroy(b.Img.gameObject);
                flock = null;
            }
        }
        bool on = RavenTree.NestOn(bound);
        // With no nest and no ring left there is nothing to draw or fade.
        if (!on && nestRing == null) return;   // no nest: nothing to draw
        // The last position is remembered so a fading ring stays where the nest was.
        if (on) nestShownAt = RavenTree.NestAt;
        // Fades fully in or out over 0.4 s of unscaled time.
        nestFade = Mathf.MoveTowards(nestFade, on ? 1f : 0f, dt / .4f);
        if (nestRing == null && RavenLayer() != null)
        {
            nestRing = UiKit.Image(RavenLayer(), "NestRing", NestSprite(), new Color(1, 1, 1, 0), Image.Type.Simple);
            nestRing.raycastTarget = false;
            UiKit.Rect(nestRing.gameObject, new Vector2(.5f, .5f), Vector2.zero, Vector2.one, null);
            // A fixed seed gives the same nest birds every time. Radii fall between .45 and .85 of
            // R, and speeds between .35 and .65 rad/s, with the direction alternating.
            var rnd = new System.Random(7);
            for (int i = 0; i < 5; i++)
            {
                var b = MakeBird("NestRaven" + i, rnd);
                b.Radius = .45f + .4f * (float)rnd.NextDouble();
                b.Speed = (.35f + .3f * (float)rnd.NextDouble()) * (i % 2 == 0 ? 1 : -1);
                nestBirds.Add(b);
            }
        }
        if (nestRing == null) return;
        float R = RavenTree.Radius;
        nestRing.rectTransform.anchoredPosition = nestShownAt;
        nestRing.rectTransform.sizeDelta = new Vector2(2 * R, 2 * R);
        nestRing.color = new Color(1, 1, 1, nestFade);
        foreach (var b in nestBirds)
        {
            float ang = b.Phase + t * b.Speed;
            // The orbit radius wobbles by ±5% of R.
            float rr = R * (b.Radius + .05f * Mathf.Sin(t * .7f + b.Phase));
            var at = nestShownAt + new Vector2(Mathf.Cos(ang), Mathf.Sin(ang)) * rr;
            // Tangent to the circle, flipped for negative speed so each bird faces where it moves.
            var mv = new Vector2(-Mathf.Sin(ang), Mathf.Cos(ang)) * Mathf.Sign(b.Speed);
            PoseBird(b, at, mv, nestFade * .9f, t);
        }
        // Ring and birds are destroyed only once the nest is off and fully faded.
        if (!on && nestFade <= 0)
        {
            UnityEngine.Object.Destroy(nestRing.gameObject); nestRing = null;
            foreach (var b in nestBirds) if (b.Img != null) UnityEngine.Object.Destroy(b.Img.gameObject);
            nestBirds.Clear();
        }
    }
    /// <summary>
    /// A 256-pixel disc: dark and translucent inside r = .975, with alpha rising from .3 to about
    /// .41 at the edge, and a light rim blended in within ±.022 of that radius.
    /// </summary>
    private static UnityEngine.Sprite NestSprite()
    {
        if (nestSprite != null) return nestSprite;
        const int N = 256; var t = new Texture2D(N, N, TextureFormat.RGBA32, false)
        { wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear, name = "PT_RavenNest" };
        for (int y = 0; y < N; y++) for (int x = 0; x < N; x++)
        {
            float nx = (x + .5f) / N * 2 - 1, ny = (y + .5f) / N * 2 - 1, r = Mathf.Sqrt(nx * nx + ny * ny);
            float ring = Mathf.Clamp01(1 - Mathf.Abs(r - .975f) / .022f);
            Color c = r < .975f ? new Color(.03f, .02f, .06f, .3f + .12f * r * r)
                : new Color(0, 0, 0, 0);
            t.SetPixel(x, y, Color.Lerp(c, new Color(.78f, .76f, .95f, .85f), ring));
        }
        t.Apply(); UnityEngine.Object.DontDestroyOnLoad(t); t.hideFlags = HideFlags.DontUnloadUnusedAsset;
        return nestSprite = UnityEngine.Sprite.Create(t, new Rect(0, 0, N, N), new Vector2(.5f, .5f), 100);
    }

    internal bool TestUiModNoticeShown => uiModBox != null && uiModBox.gameObject.activeInHierarchy;

    // Interface mod conflict notice, closes on its button
    private void UiModNotice()
    {
        // Built only when no notice is open and the window root exists.
        if (uiModBox != null || root == null) return;
        UiMods.Shown();
        var shade = UiKit.Image(root.transform, "UiModShade", UiKit.White, new Color(0, 0, 0, AttrScale), Image.Type.Simple);
        shade.preserveAspect = false;
        shade.raycastTarget = true;   // the cover blocks the windows under it
        UiKit.Stretch(shade.gameObject, 0, 0, 0, 0);
        shade.transform.SetAsLastSibling();
        uiModBox = shade.rectTransform;
        // The box is centred on the shade, which covers the whole window.
        var box = RefinedUI.Window(shade.transform, "UiModNotice", 620, 300, out var boxTitle,
            L.Id("ui.uimod.title", "Interface mods"));
        box.anchorMax = new Vector2(.5f, .5f); box.anchorMin = new Vector2(.5f, .5f);
        box.pivot = new Vector2(.5f, .5f); box.anchoredPosition = Vector2.zero;
        string listed = string.Join(", ", UiMods.Installed());
        string txt = string.Format(L.Id("ui.uimod.text",
            "Path of Selnotix has its own character equipment system: equipment slots, the skill board with skill gems, cells for food, potions and arrows, and more. On top of that come item affixes in tooltips and its own map icons. Other mods that change the game's interface ({0}) can hide these Path of Selnotix mechanics. It is recommended to turn the interface mod off, adjust its settings, or ask its author to add support for Path of Selnotix."), listed);
        // The equipment paragraph is added only when UiMods reports a mod owning equipment.
        if (UiMods.EquipmentTakenBy is string eqOwner)
            txt += "\n\n" + string.Format(L.Id("ui.uimod.equipment-off",
                "{0} keeps its own equipment slots, so the Path of Selnotix equipment system is switched off while it is installed."), eqOwner);
        TestUiModNoticeText = txt;  // test seam: the full interpolated notice body
        var what = UiKit.Text(box, "What", txt, 16, RefinedUI.Ink, TextAlignmentOptions.Top, false);
        // Text height is measured at a width of 540. The box height is the header plus the text,
        // plus 24 gap, 38 for the button and 22 bottom margin.
        float h = PlaqueDesignH; var ph = what.GetPreferredValues(txt, 540, 0).y;
        UiKit.Rect(what.gameObject, new Vector2(.5f, 1), new Vector2(0, -h), new Vector2(540, ph), new Vector2(.5f, 1));
        box.sizeDelta = new Vector2(620, h + ph + 24 + 38 + 22);
        string closeLabel = L.Id("ui.uimod.close", "Close");
        var close = UiKit.Button(box, closeLabel, new Vector2(.5f, 0), new Vector2(0, 22), new Vector2(220, 38), CloseUiModNotice);
        TestUiModClose = close;     // test seam: the notice instance's own close button
        close.gameObject.AddComponent<CloseCountdown>().Init(close, closeLabel, 5f);
    }
    private void CloseUiModNotice()
    {
        // Destroying the shade removes the box, text and button with it; clearing uiModBox lets
        // the notice be built again.
        if (uiModBox == null) return;
        Destroy(uiModBox.gameObject); uiModBox = null;
    }
}
