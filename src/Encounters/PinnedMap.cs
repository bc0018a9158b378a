/*
 * Shows one pinned treasure map as a panel under the pins root. Make builds the widgets, takes the
 * shared view (or a default built from the fallback), binds the pin entry and lays the panel out.
 * Dragging through Handle, the wheel and the opacity slider all edit the local view, and Touch
 * applies it, claims the seeker and publishes it to TreasureMapShare. For 0.8 s after a local
 * edit, shared views are ignored, and a non-final publish is followed by a final one 0.3 s later.
 * Each frame, Update adopts a differing shared view, polls the paper while it is pending, and runs
 * Dowse, which drives the pulse look and, once the spot is found, marks it and closes the pin
 * through Sink.
 */
using System;
using System.Linq;
using BepInEx;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using PassiveTree.UI;
using Random = UnityEngine.Random;
using Image = UnityEngine.UI.Image;
using Button = UnityEngine.UI.Button;
using RawImage = UnityEngine.UI.RawImage;

namespace PassiveTree.Encounters;

/// <summary>
/// A treasure map that has been pinned to the screen, with its own size and
/// opacity.
/// </summary>
public sealed class PinnedMap : MonoBehaviour
{
    /// <summary>
    /// Unscaled side of the holder in local units; children are laid out against it, and Apply
    /// scales the holder by the real side over this value.
    /// </summary>
    const float Side = 400f;

    public string Id { get; private set; }
    public RectTransform Rt { get; private set; }

    TreasureMapShare.View view;
    RectTransform holder, trackRt, fillRt, knobRt;
    TreasureMapDowseFx.Look look;
    RectTransform titlePlate;
    CanvasGroup group;
    RawImage paper;
    TextMeshProUGUI north, status, title, percent;
    TreasureMapPins.Entry entry;

    /// <summary>
    /// handUntil is when local edits stop outranking the shared view, pollAt is the next paper
    /// poll, and finalAt is when a pending final publish is due, with -1 meaning none is pending.
    /// </summary>
    float handUntil, pollAt, finalAt = -1f, baseScale = 1f;
    /// <summary>
    /// waiting means the paper is still pending and is polled every 0.5 s; ready means it finished
    /// in the Ready state, and only then is the record fetched for dowsing.
    /// </summary>
    bool waiting, ready;
    /// <summary>
    /// Offset from the pointer to the map centre, taken when a drag begins.
    /// </summary>
    Vector2 grab;

    /// <summary>This map's instrument.</summary>
    readonly TreasureMapDowse.Seeker seek = new();

    public TreasureMapDowse.Seeker Seek => seek;

    /// <summary>What this map shows of its spot.</summary>
    public TreasureMapDowseFx.Look Look => look;

    /// <summary>True when a world point lands on this map's paper.</summary>
    public bool Covers(Vector3 world)
    {
        // InverseTransformPoint undoes the holder's scale, so the test is against half of Side
        // whatever the map's size on screen; a local point of (150, -210) fails because 210 > 200.
        var l = (Vector2)holder.InverseTransformPoint(TreasureMapDowse.PointOf(Minimap.instance, world));
        const float half = Side / 2f;
        return Mathf.Abs(l.x) <= half && Mathf.Abs(l.y) <= half;
    }

    public TreasureMapShare.View View => view;
    public Texture Paper => paper != null ? paper.texture : null;
    /// <summary>Opacity as currently applied to the map.</summary>
    public float ShownAlpha => group != null ? group.alpha : 0f;

    /// <summary>The cross on the paper as a world point of the map.</summary>
    public Vector3 CrossPoint(TreasureMaps.Record r)
    {
        // A cross pixel of (96, 288) gives (-0.25, 0.25), which times Side is (-100, 100) in the
        // holder's unscaled space.
        var uv = TreasureMapPaper.CrossPixel(r) / 384f - new Vector2(0.5f, 0.5f);
        return holder.TransformPoint(uv * Side);
    }

    // --- construction --------------------------------------------------------

    internal static PinnedMap Make(RectTransform root, TreasureMapPins.Entry e, int fallback)
    {
        var go = UiKit.Go("PT_TMapPin_" + e.Id, root);
        var pm = go.AddComponent<PinnedMap>();
        pm.Id = e.Id;
        pm.Rt = (RectTransform)go.transform;
        pm.Rt.anchorMin = pm.Rt.anchorMax = new Vector2(0.5f, 0.5f);
        pm.Rt.pivot = new Vector2(0.5f, 0.5f);
        // BuildUi has to run before Bind and Apply, since both write to the title, track and fill
        // it creates.
        pm.BuildUi();
        pm.view = TreasureMapShare.ViewOf(e.Id, out var v) ? v : TreasureMapShare.View.Default(fallback);
        pm.Bind(e);
        pm.Apply();
        // The newest pin is drawn above the ones made earlier.
        go.transform.SetAsLastSibling();
        return pm;
    }

    void BuildUi()
    {
        // The holder is scaled as a whole; its children sit in its unscaled
        // local space.
        holder = UiKit.Go("Paper", transform).GetComponent<RectTransform>();
        holder.anchorMin = holder.anchorMax = new Vector2(0.5f, 0.5f);
        holder.pivot = new Vector2(0.5f, 0.5f);
        holder.sizeDelta = new Vector2(Side, Side);
        group = holder.gameObject.AddComponent<CanvasGroup>();

        // A soft shadow behind the paper.
        UiKit.Rect(UiKit.Image(holder, "Shadow", UiKit.White, new Color(0f, 0f, 0f, 0.35f)).gameObject,
            new Vector2(0.5f, 0.5f), new Vector2(5f, -6f), new Vector2(384f, 384f));

        // The paper stretches over the whole holder and carries the Handle, so a press anywhere on
        // it raises the map or drags it; raycastTarget lets it receive those pointer events.
        paper = UiKit.Go("Scrap", holder).AddComponent<RawImage>();
        paper.raycastTarget = true;
        UiKit.Stretch(paper.gameObject, 0f, 0f, 0f, 0f);
        paper.gameObject.AddComponent<Handle>().Owner = this;

        var iore = new Color32(0x4a, 0x34, 0x22, 0xff);
        north = UiKit.Text(holder, "North", L.Id("enc.tmap.north", "N"), 22f, iore,
            TextAlignmentOptions.Center, true);
        // NorthAt divided by 384 becomes an anchor given as a fraction of the paper.
        var np = TreasureMapPaper.NorthAt / 384f;
        UiKit.Rect(north.gameObject, new Vector2(np.x, np.y), new Vector2(0f, 43.166664f), new Vector2(40f, 30f));

        status = UiKit.Text(holder, "Status", "", 24f, iore, TextAlignmentOptions.Center, true);
        UiKit.Rect(status.gameObject, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(310f, 160f));
        look = TreasureMapDowseFx.Look.Make(holder, Side);

        // --- title strip above the paper -------------------------------------
        var plate = UiKit.Image(transform, "TitlePlate", UiKit.White,
            new Color(0.05f, 0.045f, 0.04f, 0.80f), Image.Type.Simple);
        plate.preserveAspect = false;
        // Pivot at the bottom edge with the anchor at the top, so the strip sits 4 units above the
        // panel.
        titlePlate = UiKit.Rect(plate.gameObject, new Vector2(0.5f, 1f), new Vector2(0f, 4f), new Vector2(300f, 26f),
            new Vector2(0.5f, 0f));

        title = UiKit.Text(titlePlate, "Title", "", 16f, RefinedUI.Ink, TextAlignmentOptions.Center, true);
        UiKit.Stretch(title.gameObject, 10f, 10f);
        title.textWrappingMode = TextWrappingModes.NoWrap;
        title.overflowMode = TextOverflowModes.Ellipsis;

        var closeImg = UiKit.Image(transform, "Close", RefinedUI.Art("close-round"), Color.white, Image.Type.Simple);
        closeImg.raycastTarget = true;
        UiKit.Rect(closeImg.gameObject, new Vector2(0f, 1f), new Vector2(6f, -6f), new Vector2(28f, 28f),
            new Vector2(0f, 1f));
        // The close button toggles the pin off by its Id.
        closeImg.gameObject.AddComponent<Button>().onClick.AddListener(() => TreasureMapPins.Toggle(Id));

        // The opacity bar below the paper.
        var bar = UiKit.Go("Opacity", transform).GetComponent<RectTransform>();
        UiKit.Rect(bar.gameObject, new Vector2(0.5f, 0f), new Vector2(0f, -8f), new Vector2(210f, 22f),
            new Vector2(0.5f, 1f));

        var plate2 = UiKit.Image(bar, "Plate", UiKit.White, new Color(0.05f, 0.045f, 0.04f, 0.72f), Image.Type.Simple);
        plate2.preserveAspect = false;
        UiKit.Stretch(plate2.gameObject, -6f, -6f, -3f, -3f);

        trackRt = UiKit.Rect(UiKit.Image(bar, "Track", RefinedUI.SearchInset, Color.white, Image.Type.Sliced).gameObject,
            new Vector2(0f, 0.5f), new Vector2(4f, 0f), new Vector2(150f, 12f), new Vector2(0f, 0.5f));
        var trackImg = trackRt.GetComponent<Image>();
        trackImg.preserveAspect = false;
        trackImg.raycastTarget = true;

        fillRt = UiKit.Rect(UiKit.Image(trackRt, "Fill", RefinedUI.ExperienceFill, Color.white, Image.Type.Sliced).gameObject,
            new Vector2(0f, 0.5f), new Vector2(3f, 0f), new Vector2(10f, 6f), new Vector2(0f, 0.5f));
        fillRt.GetComponent<Image>().preserveAspect = false;

        var knobImg = UiKit.Image(trackRt, "Knob", UiKit.Diamond, RefinedUI.Gold);
        knobRt = UiKit.Rect(knobImg.gameObject, new Vector2(0f, 0.5f), Vector2.zero, new Vector2(16f, 16f));

        percent = UiKit.Text(bar, "Value", "", 14f, RefinedUI.Ink, TextAlignmentOptions.MidlineRight, false);
        UiKit.Rect(percent.gameObject, new Vector2(1f, 0.5f), new Vector2(-2f, 0f), new Vector2(48f, 22f), new Vector2(1f, 0.5f));

        trackRt.gameObject.AddComponent<SettingsWindow.SliderDrag>().OnSet = ev =>
        {
            RectTransformUtility.ScreenPointToLocalPointInRectangle(trackRt, ev.position, ev.pressEventCamera, out var lp);
            // Pointer x across the track becomes 0..1, and the Lerp maps that onto opacity
            // 0.15..1; with a 150-wide track and the pointer 75 in, f = 0.5 and alpha = 0.575.
            // Max(1, width) keeps a collapsed track from dividing by zero.
            var f = Mathf.Clamp01((lp.x - trackRt.rect.xMin) / Mathf.Max(1f, trackRt.rect.width));
            SetAlpha(Mathf.Lerp(0.15f, 1f, f));
        };
    }

    // --- content -------------------------------------------------------------

    internal void Bind(TreasureMapPins.Entry e)
    {
        // The paper is only re-read when the item behind the pin changes.
        var first = entry == null || !ReferenceEquals(entry.Item, e.Item);
        entry = e;
        var who = TreasureMaps.NameOf(e.Item);
        // The player's own pin shows only the map's name; someone else's adds the holders in grey.
        title.text = e.Mine ? who
            : who + "  <color=#A19C88>· " + string.Join(", ", e.Holders) + "</color>";
        // Plate width is the text's preferred width plus 24, clamped to 120..560, so a 200-wide
        // title gives 224.
        titlePlate.sizeDelta = new Vector2(Mathf.Clamp(title.GetPreferredValues(title.text).x + 24f, 120f, 560f), 26f);
        if (first) Fill();
    }

    void Fill()
    {
        // With no item behind the pin there is nothing to draw.
        if (entry?.Item == null) return;
        var l = TreasureMapWindow.LookOf(entry.Item);
        paper.texture = l.Paper;
        waiting = l.Waiting;
        status.gameObject.SetActive(l.Say != null);
        status.text = l.Say ?? "";
        north.gameObject.SetActive(l.North);
        // The cross is placed on the look only when the reading is Ready and a record exists for
        // this Id.
        ready = !l.Waiting && l.State == TreasureMaps.Reading.Ready;
        var rec = ready ? TreasureMaps.Get(Id) : null;
        if (rec != null && look != null)
            look.Place((TreasureMapPaper.CrossPixel(rec) / 384f - new Vector2(0.5f, 0.5f)) * Side);
    }

    // --- placement -----------------------------------------------------------

    /// <summary>The strip's rect, which the view's 0..1 is measured against.</summary>
    Rect Area => TreasureMapPins.Root != null ? TreasureMapPins.Root.rect : new Rect(0f, 0f, 1920f, 1080f);

    void Apply()
    {
        var area = Area;
        // Both sides come from the area's height, so the panel stays square; Size 0.5 on a
        // 1080-tall area gives 540, and baseScale is then 540 / 400 = 1.35.
        var side = Mathf.Clamp(view.Size, 0.15f, 0.95f) * area.height;
        Rt.sizeDelta = new Vector2(side, side);
        // X and Y are fractions measured from the area's min corner; X = 0.5 in an area with xMin
        // -960 and width 1920 puts the centre at 0.
        Rt.localPosition = new Vector3(area.xMin + view.X * area.width, area.yMin + view.Y * area.height, 0f);

        baseScale = side / Side;
        holder.localScale = Vector3.one * baseScale;

        group.alpha = Mathf.Clamp(view.Alpha, 0.15f, 1f);
        // 15%...100% → 0...1, which is how the slider reads.
        var f = Mathf.InverseLerp(0.15f, 1f, group.alpha);
        var w = trackRt.rect.width - 6f;
        fillRt.sizeDelta = new Vector2(Mathf.Max(2f, w * f), 6f);
        knobRt.anchoredPosition = new Vector2(3f + w * f, 0f);
        percent.text = Mathf.RoundToInt(group.alpha * 100f) + "%";
    }

    void Touch(bool final)
    {
        // Local edits win over incoming shared views for 0.8 s, and the seeker is claimed for this
        // client.
        handUntil = Time.unscaledTime + 0.8f;
        seek.Own();
        Apply();
        TreasureMapShare.SetView(Id, view, final);
        // A non-final edit schedules a final publish 0.3 s later, and each further edit pushes
        // that time back.
        finalAt = final ? -1f : Time.unscaledTime + 0.3f;
    }

    public void SetAlpha(float a) { view.Alpha = Mathf.Clamp(a, 0.15f, 1f); Touch(false); }
    /// <summary>
    /// Size changes are published as final at once, while opacity, which the slider sets
    /// continuously, goes through the delayed final publish.
    /// </summary>
    public void SetSize(float share) { view.Size = Mathf.Clamp(share, 0.15f, 0.95f); Touch(true); }

    public void Wheel(float w)
    {
        if (w == 0f) return;
        if (Application.platform == RuntimePlatform.OSXPlayer)
            w *= 3.8f;
        // Zoom is multiplicative: each delta is clamped to ±1 and scales Size by e^(0.12·w), so w
        // = 1 gives ×1.1275 and w = -1 gives ×0.887. On the macOS player the delta is scaled by
        // 3.8 first, so it reaches the clamp sooner.
        view.Size = Mathf.Clamp(view.Size * Mathf.Exp(Mathf.Clamp(w, -1f, 1f) * 0.12f),
            0.15f, 0.95f);
        Touch(false);
    }

    public void MoveTo(Vector2 local, bool final)
    {
        var area = Area;
        // The centre is kept a quarter of the panel's side inside the area, so at most a quarter
        // of the panel hangs past each edge.
        var margin = Rt.sizeDelta.x * 0.25f;
        local.x = Mathf.Clamp(local.x, area.xMin + margin, area.xMax - margin);
        local.y = Mathf.Clamp(local.y, area.yMin + margin, area.yMax - margin);
        // The clamped position is stored back as 0..1 fractions of the area, the same form Apply
        // reads.
        view.X = Mathf.Clamp01((local.x - area.xMin) / Mathf.Max(1f, area.width));
        view.Y = Mathf.Clamp01((local.y - area.yMin) / Mathf.Max(1f, area.height));
        Touch(final);
    }

    // --- per frame -----------------------------------------------------------

    void Update()
    {
        var now = Time.unscaledTime;
        // The deferred final publish that Touch scheduled falls due here.
        if (finalAt > 0f && now >= finalAt)
        {
            finalAt = -1f;
            TreasureMapShare.SetView(Id, view, true);
        }

        // Once the hold has run out, a shared view that differs by 0.0001 or more in any field
        // replaces the local one, and the seeker is handed to the remote side.
        if (now >= handUntil && TreasureMapShare.ViewOf(Id, out var shared) && !Same(shared, view))
        {
            view = shared;
            seek.Remote();
            Apply();
        }

        // The paper is polled every 0.5 s while it is pending, and on every frame while it has no
        // texture.
        if ((waiting && now >= pollAt) || paper.texture == null)
        {
            pollAt = now + 0.5f;
            Fill();
        }

        // The wheel resizes only when a mouse is in use and the pointer lies over this panel.
        if (!ZInput.IsGamepadActive() && TreasureMapPins.Root != null
            && RectTransformUtility.RectangleContainsScreenPoint(Rt, (Vector2)ZInput.pointerPosition, TreasureMapPins.Cam(Rt)))
        {
            var scroll = ZInput.GetMouseScrollWheel();
            if (scroll != 0f) Wheel(scroll);
        }

        Dowse();
    }

    void Dowse()
    {
        if (look == null) return;
        var rec = ready ? TreasureMaps.Get(Id) : null;
        // A record in state 1 whose spot Found reports goes straight to Sink, with no pulsing.
        if (rec != null && rec.State == 1 && TreasureMapDowse.Found(Id))
        {
            Sink(rec);
            return;
        }

        // When not seeking, the look goes quiet, the band and charge reset to -1 and 0, and any
        // pulse bump is removed from the scale.
        if (!TreasureMapDowse.Seeks(rec, ready && paper.texture != null))
        {
            look.Quiet();
            seek.Band = -1;
            seek.Charge = 0f;
            holder.localScale = Vector3.one * baseScale;
            return;
        }

        // Panel side times metres per unit gives the map's width in world metres.
        var metres = Rt.sizeDelta.x * TreasureMapDowse.MetresPerUnit(Minimap.instance, TreasureMapPins.Root);
        // The frame time is capped at 0.1 s, so a single long frame advances Tick by at most that
        // much.
        var band = TreasureMapDowse.Tick(seek, rec, CrossPoint(rec), metres, Covers(rec.Pos),
            Mathf.Min(Time.unscaledDeltaTime, 0.1f), out var found);

        // Only the seeker's owner runs the instrument and reports it; other clients replay the
        // reported echo.
        if (seek.Mine)
        {
            if (band >= 0) look.Pulse(band);
            look.Show(seek.Band, seek.Charge);
            TreasureMapDowse.Tell(Id, seek, band >= 0);
        }
        else if (TreasureMapDowse.Echo(Id, out var echoBand, out var echoCharge, out var pulses))
        {
            for (var i = 0; i < pulses; i++)
            {
                look.Pulse(echoBand);
                // Ping is called once per batch of echoed pulses, on the first one.
                if (i == 0) TreasureMapDowse.Ping(echoBand, 0.7f);
            }
            look.Show(echoBand, echoCharge);
        }
        else
        {
            look.Quiet();
        }

        // The look's bump multiplies the base scale, so a pulse swells the whole paper.
        holder.localScale = Vector3.one * (baseScale * look.Bump);
        if (!found) return;

        // The spot is marked, the player is told and the event is logged before the map sinks.
        TreasureMapDowse.Mark(Id);
        Player.m_localPlayer?.Message(MessageHud.MessageType.TopLeft,
            L.Id("enc.tmap.found", "The treasure's place is marked on the world map: its map is spent"), 0, null, false);
        Plugin.Log?.LogInfo($"[Maps] {Id}: the place is found on the world map ({seek.Metres:0.#} m off) - marked");
        Sink(rec);
    }

    void Sink(TreasureMaps.Record rec)
    {
        // The scale is reset first so the effect starts from the panel's resting size, position,
        // opacity and texture, and only then is the pin closed.
        holder.localScale = Vector3.one * baseScale;
        TreasureMapDowseFx.Found(TreasureMapPins.Root, rec, (Vector2)Rt.localPosition, Rt.sizeDelta.x, group.alpha,
            paper.texture as Texture2D);
        TreasureMapPins.Close(Id);
    }

    /// <summary>
    /// Views count as equal when every field is within 0.0001, so a float round-trip through the
    /// share does not trigger a reapply.
    /// </summary>
    static bool Same(TreasureMapShare.View a, TreasureMapShare.View b) =>
        Mathf.Abs(a.X - b.X) < 0.0001f && Mathf.Abs(a.Y - b.Y) < 0.0001f
        && Mathf.Abs(a.Size - b.Size) < 0.0001f && Mathf.Abs(a.Alpha - b.Alpha) < 0.0001f;

    // --- Handle --------------------------------------------------------------

    sealed class Handle : MonoBehaviour, IPointerDownHandler, IBeginDragHandler, IDragHandler, IEndDragHandler
    {
        public PinnedMap Owner;

        Vector2 Local(PointerEventData e)
        {
            // Converts into the pins root's local space, the same space Apply and MoveTo use for
            // positions.
            RectTransformUtility.ScreenPointToLocalPointInRectangle(TreasureMapPins.Root, e.position, e.pressEventCamera, out var p);
            return p;
        }

        public void OnPointerDown(PointerEventData e)
        {
            // Clicking a map raises it, and then the strip, above the others.
            Owner.transform.SetAsLastSibling();
            // The strip is raised after the map so it stays above all maps.
            TreasureMapPins.Strip?.SetAsLastSibling();
        }

        public void OnBeginDrag(PointerEventData e)
        {
            if (TreasureMapPins.Root == null) return;
            // Keeping the grab offset stops the map from jumping its centre to the pointer.
            Owner.grab = (Vector2)Owner.Rt.localPosition - Local(e);
        }

        public void OnDrag(PointerEventData e)
        {
            if (TreasureMapPins.Root != null) Owner.MoveTo(Local(e) + Owner.grab, false);
        }

        public void OnEndDrag(PointerEventData e)
        {
            // The drop publishes the view as final at once.
            if (TreasureMapPins.Root != null) Owner.MoveTo(Local(e) + Owner.grab, true);
        }
    }
}
