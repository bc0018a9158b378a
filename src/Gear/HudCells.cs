/*
 * Draws a strip of nine small slot cells next to the game's health panel and keeps it in place.
 * The cells come in three groups of three: food, potions and arrows. Tick builds the cells once,
 * moves the root so it starts just right of the right-most vanilla HUD graphic, and places each
 * group at its default spot or at a saved one. It redraws the cells only when a hash of what they
 * show changes, and once a second so the key names stay current. In edit mode a group can be
 * dragged, and letting go stores its lower-left corner in PlayerPrefs as a fraction of the health
 * panel's parent area. Most methods share one static corners buffer, and each GetWorldCorners call
 * overwrites it, so every caller reads it straight after filling it.
 */
using System.Collections.Generic;
using System.Globalization;
using PassiveTree.UI;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace PassiveTree.Gear;

/// <summary>
/// Static HUD state that lives for the whole session. The root and its children are created lazily
/// by Build and found again through the static fields.
/// </summary>
internal static class HudCells
{
    /// <summary>
    /// Group indices. They index groups, frames, shownIn, saved and groupNames, so their order must
    /// match groupNames.
    /// </summary>
    internal const int Food = 0;
    internal const int Potions = 1;
    internal const int Arrows = 2;

    // Forces a full redraw on the next tick.
    internal static void Dirty()
    {
        // A zero keysAt makes needKeys true on the next Tick, so a redraw follows even if the new
        // signature happens to be zero.
        shownSig = 0;
        keysAt = 0;
    }

    public static void Tick(Player p)
    {
        var hud = Hud.instance;
        var gui = InventoryGui.instance;
        // Without a HUD, inventory, player or health panel the strip is hidden, and Hide also
        // leaves edit mode.
        if (!hud || !gui || !p || !hud.m_healthPanel)
        {
            Hide();
            return;
        }
        // Shown while vanilla shows its health panel.
        var show = !p.IsDead() && hud.m_healthPanel.gameObject.activeInHierarchy;
        if (!root)
        {
            // Unity's null check is used, so the cells are rebuilt if the root object was
            // destroyed.
            Build(hud, gui);
        }
        root.gameObject.SetActive(show);
        if (!show)
        {
            return;
        }

        hud.m_healthPanel.GetWorldCorners(corners);
        // baseY is taken before the next GetWorldCorners call reuses the buffer.
        var baseY = corners[0].y;
        var right = VanillaRight(hud);

        root.GetWorldCorners(corners);
        // Puts the root's lower-left corner GroupComboGap to the right of the vanilla edge, scaled
        // to world units. Example: with right 400, lossyScale 0.5 and the root's left edge at 300,
        // x moves by 400 + 8 - 300 = 108.
        var shift = new Vector3(right + GroupComboGap * root.lossyScale.x - corners[0].x, baseY - corners[0].y, 0);
        root.position += shift;
        // Places the groups after the root has moved. Drag then overrides only the group being
        // held, which Place skips.
        Place(hud);
        if (Editing)
        {
            Drag(hud);
        }

        // Redraw only when what the cells show has changed, and once a second for the key names.
        var ammo = p.GetAmmoItem();
        // The signature folds in the loaded ammo and, for each cell, whether it is enabled and the
        // bound item's hash, stack size and custom data count. Multiplications wrap on overflow.
        var sig = 17;
        sig = unchecked(sig * 31 + (ammo?.GetHashCode() ?? 0));
        foreach (var c in cells)
        {
            var item = State.Bound(p, c.Slot);
            sig = unchecked(sig * 31 + (State.Enabled(p, c.Slot) ? 1 : 2));
            if (item is not null)
            {
                sig = unchecked((sig * 31 + item.GetHashCode()) * 31 + item.m_stack)
                    * 31 + (item.m_customData?.Count ?? 0);
            }
        }

        var needKeys = Time.unscaledTime >= keysAt;
        // A change in the root's own active state also forces a redraw.
        if (sig == shownSig && !needKeys && root.gameObject.activeSelf == shownActive)
        {
            return;
        }
        if (needKeys)
        {
            keysAt = Time.unscaledTime + 1f;
        }
        shownSig = sig;
        shownActive = root.gameObject.activeSelf;

        // A running count of shown cells for each group. Cells were added in column order, so each
        // group packs from its left edge.
        var next = new int[3];
        foreach (var c in cells)
        {
            var item = State.Bound(p, c.Slot);
            var on = State.Enabled(p, c.Slot);
            // The whole element, not just the icon.
            var e = c.Element;
            e.gameObject.SetActive(on);
            if (!on)
            {
                continue;
            }

            // Shown cells of a group pack together from its left edge.
            e.GetComponent<RectTransform>().anchoredPosition = new Vector2(next[c.Group]++ * Step, 0);

            e.m_icon.enabled = item is not null;
            SmallItemIcons.Apply(e.m_icon, item);
            if (item is not null)
            {
                e.m_icon.sprite = item.GetIcon();
                e.m_icon.color = on ? Color.white : new Color(1, 1, 1, 0.45f);
            }
            // The count label only shows for items that can stack.
            var stack = item is not null && item.m_shared.m_maxStackSize > 1;
            e.m_amount.enabled = stack;
            if (stack)
            {
                e.m_amount.text = item.m_stack.ToString();
            }
            // Which ammo is loaded shows here too.
            e.m_equiped.enabled = State.IsArrow(c.Slot) && item is not null && item == ammo;
            // These inventory badges are turned off on every redraw.
            e.m_queued.enabled = false;
            e.m_noteleport.enabled = false;
            e.m_food.enabled = false;
            e.m_quality.enabled = false;
            e.m_durability.gameObject.SetActive(false);

            c.Hint.enabled = item is null && on && c.Hint.sprite;
            c.Lock.enabled = !on;
            if (State.IsFood(c.Slot))
            {
                // Food slots 10 to 12 map to FoodKeys 0 to 2.
                c.Binding.text = Keys.Short(Module.FoodKeys[(int)c.Slot - 10].Value);
            }
            else if (State.IsPotion(c.Slot))
            {
                // Potion slots 32 to 34 map to PotionKeys 0 to 2. With no potion keys configured
                // the label is empty.
                c.Binding.text = Module.PotionKeys is not null
                    ? Keys.Short(Module.PotionKeys[(int)c.Slot - 32].Value) : "";
            }
            else
            {
                // Only the first arrow cell shows the arrow key.
                c.Binding.text = c.Slot == Slot.Arrow0 ? Keys.Short(Module.ArrowKey.Value) : "";
            }

            // Same chrome an inventory slot wears, from the same data.
            try
            {
                InventorySlotSkin.Dress(e, item);
            }
            catch
            {
                // A failing skin must not break the whole cell.
            }
            // Runs even if Dress threw.
            TransmogBadge.Sync(e, item);
        }
        for (var g = 0; g < 3; g++)
        {
            // Stores this redraw's counts, which Place reads for group widths and for the default
            // x of the arrow group.
            shownIn[g] = next[g];
        }
        // Placing again here applies the new widths in the same frame.
        Place(hud);
    }

    // Edit positons.
    internal static bool Editing
    {
        get => editing;
        // Any real change drops the current drag and forces a redraw. Setting the same value does
        // nothing.
        set
        {
            if (editing == value)
            {
                return;
            }
            editing = value;
            dragging = -1;
            Module.Log("HUD cells edit mode " + (value ? "on" : "off"));
            Dirty();
        }
    }

    /// <summary>
    /// One PlayerPrefs key per group, named after its entry in groupNames.
    /// </summary>
    static string Key(int g) => "selnotix.equipment.hud." + groupNames[g];

    /// <summary>
    /// Reads the saved spots only on its first call. A value must be exactly two invariant-culture
    /// floats split by ';', for example "0.25;0.1" gives (0.25, 0.1). Anything else leaves the
    /// group on its default spot.
    /// </summary>
    static void Load()
    {
        if (loaded)
        {
            return;
        }
        loaded = true;
        var inv = CultureInfo.InvariantCulture;
        for (var g = 0; g < 3; g++)
        {
            saved[g] = null;
            try
            {
                var parts = PlayerPrefs.GetString(Key(g), "").Split(';');
                if (parts.Length == 2
                    && float.TryParse(parts[0], NumberStyles.Float, inv, out var x)
                    && float.TryParse(parts[1], NumberStyles.Float, inv, out var y))
                {
                    saved[g] = new Vector2(x, y);
                }
            }
            catch
            {
                // storage can throw in theory pretty rare though.
            }
        }
    }
    /// <summary>
    /// "R" round-trips the float, so Load reads back the same value. A null spot deletes the key.
    /// </summary>
    static void Save(int g)
    {
        var inv = CultureInfo.InvariantCulture;
        try
        {
            if (saved[g] is { } v)
            {
                PlayerPrefs.SetString(Key(g), v.x.ToString("R", inv) + ";" + v.y.ToString("R", inv));
            }
            else
            {
                PlayerPrefs.DeleteKey(Key(g));
            }
            PlayerPrefs.Save();
        }
        catch
        {
            // storage can throw in theory pretty rare though.
        }
    }
    // Back to the default places.
    internal static void ResetPositions()
    {
        // Loading first sets the loaded flag, so later reads see the cleared array.
        Load();
        for (var g = 0; g < 3; g++)
        {
            saved[g] = null;
            Save(g);
        }
        dragging = -1;
        Dirty();
        Module.Log("HUD cells: positions reset");
    }

    internal static Vector2? SavedPlace(int g) { Load(); return saved[g]; }

    /// <summary>
    /// Stores and persists a fraction pair for a group, or null for the default, then redraws.
    /// </summary>
    internal static void SetPlace(int g, Vector2? at) { Load(); saved[g] = at; Save(g); Dirty(); }

    /// <summary>
    /// Gives a zero rect when the group is missing or hidden, which happens when it has no shown
    /// cells.
    /// </summary>
    internal static Rect GroupScreenRect(int g)
    {
        var group = groups[g];
        if (!group || !group.gameObject.activeInHierarchy)
        {
            return Rect.zero;
        }
        group.GetWorldCorners(corners);
        return ToScreen(corners[0], corners[2]);
    }

    // Whether a group's edit frame is showing.
    internal static bool FrameShown(int g) =>
        frames[g] && frames[g].enabled && frames[g].gameObject.activeInHierarchy;

    /// <summary>
    /// The area that saved fractions and drags are measured against.
    /// </summary>
    static RectTransform Area(Hud hud) => hud.m_healthPanel.transform.parent as RectTransform;

    /// <summary>
    /// Runs every Tick and again after a redraw. It sets each group's visibility, width, edit frame
    /// and position.
    /// </summary>
    static void Place(Hud hud)
    {
        Load();
        var area = Area(hud);
        if (!area)
        {
            return;
        }
        area.GetWorldCorners(corners);
        var lb = corners[0];
        var rt = corners[2];
        for (var g = 0; g < 3; g++)
        {
            var group = groups[g];
            if (!group)
            {
                continue;
            }
            var n = shownIn[g];
            // An empty group has no box: it should not mark a place and it should not
            // stop anything else finding one.
            group.gameObject.SetActive(n > 0);
            if (n <= 0)
            {
                continue;
            }
            // A group is only as wide as its shown cells.
            group.sizeDelta = new Vector2(n * Step - Gap, Size);
            if (frames[g])
            {
                frames[g].enabled = Editing;
            }
            // The group being dragged keeps the position Drag gives it.
            if (dragging == g)
            {
                continue;
            }
            // A saved spot is held to the screen.
            if (saved[g] is { } v)
            {
                var size = Vector3.Scale(group.sizeDelta, group.lossyScale);
                // The largest fraction that keeps the group inside the area. With an area 1000
                // wide and a group 186 wide, maxX = 0.814, so a saved 0.9 places the left edge at
                // 814 and the right edge at 1000. Max(1, ...) avoids dividing by a zero width, and
                // Max(0, ...) covers a group wider than the area.
                var maxX = Mathf.Max(0, 1 - size.x / Mathf.Max(1, rt.x - lb.x));
                var maxY = Mathf.Max(0, 1 - size.y / Mathf.Max(1, rt.y - lb.y));
                v = new Vector2(Mathf.Clamp(v.x, 0, maxX), Mathf.Clamp(v.y, 0, maxY));
                // Pivots are at (0,0), so this sets the group's lower-left corner.
                group.position = new Vector3(Mathf.LerpUnclamped(lb.x, rt.x, v.x),
                                             Mathf.LerpUnclamped(lb.y, rt.y, v.y),
                                             group.position.z);
            }
            else
            {
                // The defaults are relative to the root. Food sits one row up, potions at the
                // origin, and arrows just after the shown potions, so two potions put arrows at
                // x=128.
                group.anchoredPosition = g switch
                {
                    Food => new Vector2(0, Step),
                    Potions => Vector2.zero,
                    _ => new Vector2(shownIn[Potions] * Step, 0),
                };
            }
        }
    }

    // Grab a group and move it; letting go keeps the spot.
    static void Drag(Hud hud)
    {
        var area = Area(hud);
        if (!area)
        {
            return;
        }
        var canvas = area.GetComponentInParent<Canvas>();
        // Overlay canvases need a null camera for RectTransformUtility.
        var cam = canvas && canvas.renderMode != RenderMode.ScreenSpaceOverlay ? canvas.worldCamera : null;
        var mouse = (Vector2)Input.mousePosition;
        // Turns the mouse into a world point in the area's plane. If that fails, nothing is
        // dragged this frame.
        if (!RectTransformUtility.ScreenPointToWorldPointInRectangle(area, mouse, cam, out var to))
        {
            return;
        }

        // On a press the first group under the mouse is grabbed, checked in food, potions, arrows
        // order. grip keeps the offset so the group does not jump to the cursor.
        if (dragging < 0 && Input.GetMouseButtonDown(0))
        {
            for (var g = 0; g < 3; g++)
            {
                var group = groups[g];
                if (group && group.gameObject.activeInHierarchy
                    && RectTransformUtility.RectangleContainsScreenPoint(group, mouse, cam))
                {
                    dragging = g;
                    grip = group.position - to;
                    break;
                }
            }
        }
        if (dragging < 0)
        {
            return;
        }

        var group2 = groups[dragging];
        if (group2)
        {
            group2.position = to + grip;
        }
        // While the button is held the group just follows the mouse.
        if (Input.GetMouseButton(0))
        {
            return;
        }

        if (group2)
        {
            area.GetWorldCorners(corners);
            group2.GetWorldCorners(groupCorners);
            // On release the lower-left corner is stored as a 0 to 1 fraction of the area.
            // InverseLerp clamps it, so a left edge at 250 in an area from 0 to 1000 gives 0.25.
            // Place clamps it further against the group's size.
            saved[dragging] = new Vector2(
                Mathf.InverseLerp(corners[0].x, corners[2].x, groupCorners[0].x),
                Mathf.InverseLerp(corners[0].y, corners[2].y, groupCorners[0].y));
            Save(dragging);
            Module.Log("HUD cells: " + groupNames[dragging] + " moved to " + saved[dragging].Value);
        }
        dragging = -1;
    }

    // Right-most thing drawn by the health panel and its neighbours on the left half of the screen,
    // skipping transparent graphics. Measured at most four times a second unless asked for now.
    static float VanillaRight(Hud hud, bool now = false)
    {
        // measuredAt starts at -1, so the first call always measures. After that a cached value
        // under 0.25 s old is reused unless now is set.
        if (!now && Time.unscaledTime < measuredAt + 0.25f && measuredAt >= 0)
        {
            return measured;
        }
        measuredAt = Time.unscaledTime;

        hud.m_healthPanel.GetWorldCorners(corners);
        // The health panel's own right edge is the starting value and is not checked against mid.
        var right = corners[2].x;
        var playerArea = hud.m_healthPanel.GetComponentInParent<Canvas>()?.rootCanvas
            .transform as RectTransform;
        // Anything past the middle of the screen is not counted. Our own graphics are skipped too.
        var mid = float.MaxValue;
        if (playerArea)
        {
            playerArea.GetWorldCorners(corners);
            // mid is the centre x of the root canvas. Anything whose right edge reaches it is
            // ignored.
            mid = (corners[0].x + corners[2].x) * 0.5f;
        }
        void take(Transform t, bool always = false)
        {
            if (!t)
            {
                return;
            }
            // Inactive children are listed too, then dropped unless always is set.
            foreach (var g in t.GetComponentsInChildren<Graphic>(true))
            {
                if (!always && !g.gameObject.activeInHierarchy)
                {
                    continue;
                }
                // This also skips the root itself.
                if (g.transform.IsChildOf(root))
                {
                    continue;
                }
                // Text counts whatever its colour; RightOf measures what it draws.
                if (g.color.a <= 0.01f && g is not TMP_Text)
                {
                    continue;
                }
                var r = RightOf(g);
                if (r < mid)
                {
                    right = Mathf.Max(right, r);
                }
            }
        }
        // Each part only raises right, never lowers it.
        take(hud.m_healthPanel);
        // The guardian power panel counts even while inactive.
        take(hud.m_gpRoot, true);
        take(hud.m_foodBarRoot);
        // These bars count by their rect's right edge, not by their graphics.
        if (hud.m_eitrBarRoot && hud.m_eitrBarRoot.gameObject.activeInHierarchy)
        {
            hud.m_eitrBarRoot.GetWorldCorners(corners);
            if (corners[2].x < mid)
            {
                right = Mathf.Max(right, corners[2].x);
            }
        }
        if (hud.m_staminaBar2Root && hud.m_staminaBar2Root.gameObject.activeInHierarchy)
        {
            hud.m_staminaBar2Root.GetWorldCorners(corners);
            if (corners[2].x < mid)
            {
                right = Mathf.Max(right, corners[2].x);
            }
        }
        if (hud.m_adrenalineBarRoot && hud.m_adrenalineBarRoot.gameObject.activeInHierarchy)
        {
            hud.m_adrenalineBarRoot.GetWorldCorners(corners);
            if (corners[2].x < mid)
            {
                right = Mathf.Max(right, corners[2].x);
            }
        }
        take(hud.m_mountPanel ? hud.m_mountPanel.transform : null);
        // The buff icons are not taken in.

        return measured = right;
    }

    // Right edge of what a graphic draws.
    static float RightOf(Graphic g)
    {
        if (g is TMP_Text t)
        {
            // Empty text draws nothing; otherwise measure the drawn text when it has width,
            // else fall back to the rect.
            if (string.IsNullOrEmpty(t.text))
            {
                // MinValue never wins the Max in VanillaRight.
                return float.MinValue;
            }
            var bounds = t.textBounds;
            if (bounds.size.x > 0)
            {
                // textBounds is local to the text, so it is moved into world space.
                return t.rectTransform.TransformPoint(bounds.max).x;
            }
        }
        g.rectTransform.GetWorldCorners(corners);
        return corners[2].x;
    }

    // Our own box on the screen.
    internal static Rect ScreenRect
    {
        get
        {
            // Gives a zero rect while the strip is hidden.
            if (!Shown)
            {
                return Rect.zero;
            }
            root.GetWorldCorners(corners);
            return ToScreen(corners[0], corners[2]);
        }
    }

    // Right end of vanillas HP panel in screen x.
    internal static float VanillaRightOnScreen
    {
        get
        {
            if (!Hud.instance || !root)
            {
                return 0;
            }
            // Forces a fresh measurement, which also refreshes the cache. Only x matters, so y is
            // set to 0.
            var at = new Vector3(VanillaRight(Hud.instance, true), 0, 0);
            return ToScreen(at, at).xMin;
        }
    }

    static Rect ToScreen(Vector3 a, Vector3 b)
    {
        var canvas = root ? root.GetComponentInParent<Canvas>() : null;
        var cam = canvas && canvas.renderMode != RenderMode.ScreenSpaceOverlay ? canvas.worldCamera : null;
        var p = RectTransformUtility.WorldToScreenPoint(cam, a);
        var q = RectTransformUtility.WorldToScreenPoint(cam, b);
        // Expects a to be the lower-left and b the upper-right world corner.
        return Rect.MinMaxRect(p.x, p.y, q.x, q.y);
    }

    static void Build(Hud hud, InventoryGui gui)
    {
        // Makes the first Tick after a build redraw every cell.
        Dirty();

        root = new GameObject("Selnotix food and arrows", typeof(RectTransform)).GetComponent<RectTransform>();
        root.SetParent(hud.m_healthPanel.transform.parent, false);

        // Anchored like the health panel so a resizing hud carries us with it.
        root.anchorMin = root.anchorMax = root.pivot = new Vector2(0, 0);
        // Six cells wide minus one gap and two rows high: 6 * 64 - 6 = 378 by 58 + 64 = 122.
        root.sizeDelta = new Vector2(6 * Step - Gap, Size + Step);
        // Potions sit next to the health panel, arrows to their right, food above them.
        // Each cell is a copy of the inventory's own slot element.
        var pattern = gui.m_playerGrid.m_elementPrefab;
        // The prefab's width sets how far each cell is scaled down to Size.
        var native = ((RectTransform)pattern.transform).rect.width;
        cells.Clear();
        for (var g = 0; g < 3; g++)
        {
            var group = new GameObject("Group " + groupNames[g], typeof(RectTransform)).GetComponent<RectTransform>();
            group.SetParent(root, false);
            group.anchorMin = group.anchorMax = group.pivot = new Vector2(0, 0);
            // Each group starts three cells wide, and Place narrows it to its shown cells.
            group.sizeDelta = new Vector2(3 * Step - Gap, Size);

            // One image, resized at the place. Child of the group, so the place moves it.
            var frame = new GameObject("Edit frame", typeof(RectTransform)).AddComponent<Image>();
            frame.rectTransform.SetParent(group, false);
            frame.rectTransform.anchorMin = Vector2.zero;
            frame.rectTransform.anchorMax = Vector2.one;
            // The frame reaches 4 units past the group on every side. It ignores raycasts and
            // stays off until Place turns it on in edit mode.
            frame.rectTransform.offsetMin = new Vector2(-4, -4);
            frame.rectTransform.offsetMax = new Vector2( 4,  4);
            frame.color = new Color(1f, 0.78f, 0.35f, 0.28f);
            frame.raycastTarget = false;
            frame.enabled = false;

            groups[g] = group;
            frames[g] = frame;
            shownIn[g] = 0;
        }

        // The cells list order is food, potions, arrows, each in column order, and Tick's packing
        // depends on it. Food uses slots 10 to 12, potions 32 to 34 and arrows 13 to 15.
        for (var i = 0; i < 3; i++)
        {
            AddCell((Slot)(10 + i), i, Food, pattern, native);
        }
        for (var i = 0; i < 3; i++)
        {
            AddCell((Slot)(32 + i), i, Potions, pattern, native);
        }
        for (var i = 0; i < 3; i++)
        {
            AddCell((Slot)(13 + i), i, Arrows, pattern, native);
        }
    }

    // One cell: an inventory slot element scaled down, with a faint hint of what belongs in it.
    static void AddCell(Slot slot, int column, int group, GameObject pattern, float native)
    {
        var go = UnityEngine.Object.Instantiate(pattern, groups[group], false);
        go.name = slot.ToString();
        var rect = (RectTransform)go.transform;
        rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(0, 0);
        rect.anchoredPosition = new Vector2(column * Step, 0);
        // Example: a prefab 70 wide is scaled by 58/70, about 0.83. Max(1, ...) guards against a
        // zero width.
        rect.localScale = Vector3.one * (Size / Mathf.Max(1, native));
        go.SetActive(true);

        var element = go.GetComponent<InventoryElement>();
        // Turns off the inventory's selection and drop highlights.
        if (element.m_selected)
        {
            element.m_selected.SetActive(false);
        }
        element.m_dropFocus.enabled = false;
        // Display only: clicks go through to the world.
        var canvasGroup = go.AddComponent<CanvasGroup>();
        canvasGroup.blocksRaycasts = false;
        canvasGroup.interactable = false;

        var bindingAt = go.transform.Find("binding");
        var binding = bindingAt ? bindingAt.GetComponent<TMP_Text>() : null;
        if (binding)
        {
            binding.gameObject.SetActive(true);
            // Caps the key label at 11 points and lets long names run over instead of wrapping.
            binding.fontSize = Mathf.Min(binding.fontSize, 11);
            binding.textWrappingMode = TextWrappingModes.NoWrap;
            binding.overflowMode = TextOverflowModes.Overflow;
        }

        var icon = element.m_icon;
        var hint = new GameObject("Slot hint", typeof(RectTransform)).AddComponent<Image>();
        hint.rectTransform.SetParent(icon.rectTransform.parent, false);
        // Taking the icon's sibling index puts the hint before the icon, so the hint draws
        // underneath it.
        hint.rectTransform.SetSiblingIndex(icon.rectTransform.GetSiblingIndex());
        hint.rectTransform.anchorMin = hint.rectTransform.anchorMax = hint.rectTransform.pivot = new Vector2(0.5f, 0.5f);
        hint.rectTransform.position = icon.rectTransform.TransformPoint(icon.rectTransform.rect.center);
        // Centred on the icon at 70% of its size and a quarter opacity.
        hint.rectTransform.sizeDelta = icon.rectTransform.rect.size * 0.7f;
        hint.sprite = SlotArt.Get(slot);
        hint.preserveAspect = true;
        hint.raycastTarget = false;
        hint.color = new Color(1, 1, 1, 0.25f);

        cells.Add(new Cell
        {
            Element = element,
            Hint = hint,
            Lock = SlotArt.Lock(icon),
            Binding = binding,
            Slot = slot,
            Group = group,
        });
    }

    public static void Hide()
    {
        if (root)
        {
            root.gameObject.SetActive(false);
        }
        // Also stops any drag in progress.
        Editing = false; // no dragging while there is nothing to see
    }

    /// <summary>
    /// False when the root has not been built or any parent is inactive.
    /// </summary>
    public static bool Shown => root && root.gameObject.activeInHierarchy;

    /// <summary>
    /// One cell for each slot. Group indexes the groups array.
    /// </summary>
    sealed class Cell
    {
        public InventoryElement Element;
        public Image Hint, Lock;
        public TMP_Text Binding;
        public Slot Slot;
        public int Group;
        public ItemDrop.ItemData TooltipFor;
    }

    const float Size = 58f;
    const float Gap = 6f;
    /// <summary>
    /// The cell pitch is 64: a 58-unit cell plus a 6-unit gap.
    /// </summary>
    const float Step = Size + Gap;
    const float GroupComboGap = 16f;

    static RectTransform root;
    static readonly List<Cell> cells = new();
    static readonly RectTransform[] groups = new RectTransform[3];
    static readonly Image[] frames = new Image[3];
    static readonly int[] shownIn = new int[3];
    static readonly string[] groupNames = { "food", "potions", "arrows" };
    /// <summary>
    /// The shared scratch buffer for world corners. Each GetWorldCorners call overwrites it.
    /// </summary>
    static readonly Vector3[] corners = new Vector3[4];
    /// <summary>
    /// The signature and root active state from the last redraw, which Tick compares against.
    /// </summary>
    static int shownSig;
    static bool shownActive;
    /// <summary>
    /// The unscaled time when key names are next refreshed.
    /// </summary>
    static float keysAt;
    static float measuredAt = -1;
    /// <summary>
    /// The index of the group being dragged, or -1 for none.
    /// </summary>
    static int dragging = -1;
    /// <summary>
    /// The saved lower-left spot of each group as area fractions, or null to use the default.
    /// </summary>
    static readonly Vector2?[] saved = new Vector2?[3];
    /// <summary>
    /// A separate buffer so Drag can hold the area's and the group's corners at the same time.
    /// </summary>
    static readonly Vector3[] groupCorners = new Vector3[4];
    static bool loaded;
    static float measured;
    /// <summary>
    /// The offset from the mouse's world point to the group's position, kept for the length of a
    /// drag.
    /// </summary>
    static Vector3 grip;
    static bool editing;
}
