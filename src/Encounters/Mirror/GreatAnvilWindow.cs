/*
 * Runs a two-slot workbench panel over the inventory screen while a mirror encounter is shown.
 * Tick is called every frame: it builds the panel once per container parent, hides the bag's own
 * container, crafting and info panels, recentres and animates the row frames, and redraws at most
 * every 0.12 s. Draw sorts the forge chest so the rare sits at (0,0) and the unique at (1,0),
 * reads a ReflectionRecipe from it, and sets the labels, buttons and tooltips; Tips rebuilds both
 * item tooltip panels and lays clickable frames over the unique's rows whose keys are among the
 * recipe's choices. Cell clicks go to the inventory GUI's own selection, frame clicks set the
 * chosen key, and Strike hands base, donor, choice index and count to the encounter. The static
 * fields shown, recipe, chosen, count, next and tipsOf carry all state between these calls, and
 * any input that changes them zeroes next so the following Tick redraws at once.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using TMPro;

namespace PassiveTree.Encounters.Mirror;

/// The old anvil shape, with our grammar inside. The reunion's lost workbench: the host drags a rare and an UNIQUE of the same
/// slot into its grids, picks one affix or implicit off the unique's existing tooltip (a frame sits around every wanted line),
/// chooses how many mirrors, and strikes the donor back to its emblem. The chest keeps its old slots so every piece of UI
/// already reading it (badges, held-item tints) keeps its answers. Everything else hides while the window is up — the player
/// still arrives wearing what they came in here in: we do not create a copy.
internal static class GreatAnvilWindow
{
    /// <summary>
    /// Window size in canvas units. Gap doubles as the 14-point font of the odds, waves and level
    /// labels and as the space under the cell captions.
    /// </summary>
    const float Wide = 470f;
    const float High = 392f;
    const float Gap = 14f;

    /// <summary>
    /// window is recreated whenever the inventory container moves to a new parent; each tooltip
    /// panel is null while its slot is empty.
    /// </summary>
    static RectTransform window, rareTip, uniqueTip;
    /// <summary>
    /// The encounter being served. Switching to another one in Tick resets the choice, count, tip
    /// identity and redraw timer, and Close only acts for this one.
    /// </summary>
    static MirrorEncounter shown;
    static Cell rareCell, uniqueCell;
    static Button strike, less, more;
    static TMP_Text title, note, counter, odds, waves, level, rareCaption, uniqueCaption;
    static UITooltip strikeTip;
    /// <summary>
    /// Last recipe read from the chest, kept so Draw can tell when the base or donor item changed.
    /// </summary>
    static ReflectionRecipe recipe;
    /// <summary>
    /// Key of the selected property, or null; it is dropped when the pair changes or the key leaves
    /// the recipe's choices.
    /// </summary>
    static string chosen;
    /// <summary>
    /// Unscaled time before which Tick skips Draw; setting it to 0 forces a redraw on the next
    /// Tick.
    /// </summary>
    static float next;
    /// <summary>
    /// Static, so the Aside handler is added once for the life of the loaded code, whatever number
    /// of encounters open the window.
    /// </summary>
    static bool hooked;

    /// <summary>
    /// activeInHierarchy, so this also reads false when any parent of the window is inactive.
    /// </summary>
    internal static bool Visible => window != null && window.gameObject.activeInHierarchy;
    internal static bool RareShown => rareTip != null;
    internal static bool UniqueShown => uniqueTip != null;
    // Rows carrying a frame right now — under a unique we asked of, or on one we did not.
    internal static int Framed => picks.Count;
    internal static bool CanStrike => strike != null && strike.interactable;
    /// <summary>
    /// Empty until Build has created the strike button's tooltip.
    /// </summary>
    internal static string StrikeHint => strikeTip != null ? strikeTip.m_text : "";
    internal static int Count => count;

    // A label only counts if it is drawn: a real alpha, not cleared, not sitting empty where we left it. Counting Odds and Level
    // as shown when they are blank would let the showcase pass text no player can see.
    static bool Seen(TMP_Text t) => t != null && t.enabled && t.gameObject.activeInHierarchy
                                    && !string.IsNullOrEmpty(t.text) && t.color.a > 0.5f;
    internal static bool OddsShown => Seen(odds);
    internal static bool NoteShown => Seen(note);
    internal static bool CountShown => Seen(counter);
    internal static bool LevelShown => Seen(level);
    // Measured the way the player sees it, not from our numbers alone.
    internal static bool Centred
    {
        // Projects the window's rect centre to screen space (overlay canvases take a null camera)
        // and allows 2% of the width and 3% of the height: on 1920x1080 that is within 38.4 px
        // across and 32.4 px down.
        get
        {
            if (window == null) return false;
            Canvas canvas = window.GetComponentInParent<Canvas>()?.rootCanvas;
            if (canvas == null) return false;
            Vector2 p = RectTransformUtility.WorldToScreenPoint(canvas.renderMode == RenderMode.ScreenSpaceOverlay ? null : canvas.worldCamera,
                                                                window.TransformPoint(window.rect.center));
            return Mathf.Abs(p.x - Screen.width * 0.5f) < Screen.width * 0.02f
                && Mathf.Abs(p.y - Screen.height * 0.5f) < Screen.height * 0.03f;
        }
    }

    /// <summary>
    /// Built fresh on each read; Gold tints the counter, Bad marks errors, Dim the waves line, Body
    /// the plain text.
    /// </summary>
    static Color Gold => new Color(1f, 0.86f, 0.55f);
    static Color Body => new Color(0.92f, 0.88f, 0.8f);
    static Color Dim => new Color(0.65f, 0.62f, 0.56f);
    static Color Bad => new Color(1f, 0.5f, 0.42f);
    // A warm yellow for lines on offer, then a cool blue for the line already chosen.
    static Color Bright => new Color(1f, 0.9f, 0.5f);
    static Color Taken => new Color(0.7f, 0.96f, 1f);

    internal static void Tick(MirrorEncounter mirror)
    {
        InventoryGui gui = InventoryGui.instance;
        // Without a GUI or a forge chest nothing is hidden or shown this frame.
        if (gui == null || mirror == null || mirror.ForgeChest == null) return;
        if (!hooked)
        {
            // Set before the handler is added, so a second Tick never registers it again.
            hooked = true;
            // Asked before this window was finished, this said true from the first frame — so every unrelated key closed a
            // workbench that stood closed.
            Gear.Module.Aside += () => Visible;
        }
        // A destroyed window compares equal to null in Unity, so a recreated inventory GUI also
        // leads here to a fresh Build.
        if (window == null || window.parent != gui.m_container.parent) Build(gui);
        if (shown != mirror) { shown = mirror; recipe = null; chosen = null; count = 1; tipsOf = ""; next = 0; }
        if (!window.gameObject.activeSelf) window.gameObject.SetActive(true);
        // Last sibling draws above everything else under the same parent.
        window.SetAsLastSibling();
        // What must disappear is the thing the player would act on: the bag files, ALL of them — crafting_panel is not inside the
        // container, so hiding the container alone left that player an open list to MAKE things with while offering an anvil beside it.
        gui.m_container.gameObject.SetActive(false);
        if (gui.m_crafting != null && gui.m_crafting.gameObject.activeSelf) gui.m_crafting.gameObject.SetActive(false);
        if (gui.m_info != null && gui.m_info.gameObject.activeSelf) gui.m_info.gameObject.SetActive(false);
        Centre();
        // Centring and frame pulsing run every frame so the animation stays smooth; only the
        // heavier Draw is throttled.
        Frames(Time.unscaledTime);

        // Throttles Draw to about eight times a second; Click, Pick and the count setters zero
        // next to jump the gate.
        if (Time.unscaledTime < next) return; next = Time.unscaledTime + 0.12f;
        Draw(gui, mirror);
    }

    // The workbench keeps no private register, so a window left open — by the player or by the floor being let go — must be shut
    // the one tidy way. Only the workbench's own teardown calls this, and only for the stand that opened it.
    internal static void Close(MirrorEncounter mirror)
    {
        // Ignores calls for a different encounter, and repeat calls once the window has already
        // closed.
        if (shown != mirror || shown == null) return;
        // Tips with two nulls destroys both tooltip panels and clears the frames that lived on the
        // unique's panel.
        shown = null; recipe = null; chosen = null; count = 1; Tips(null, null);
        if (window != null) window.gameObject.SetActive(false);
        InventoryGui gui = InventoryGui.instance;
        if (gui != null)
        {
            // The bag came back with it, so the files MUST return with it: a file the player opened while the window was up would
            // otherwise still be open with recipes for a blocked game.
            if (gui.m_crafting != null) gui.m_crafting.gameObject.SetActive(true);
            if (gui.m_info != null) gui.m_info.gameObject.SetActive(true);
        }
    }

    static void Centre()
    {
        Canvas canvas = window.GetComponentInParent<Canvas>();
        RectTransform root = canvas != null ? canvas.rootCanvas.transform as RectTransform : null;
        if (root == null) return;
        // Places the window's pivot on the root canvas centre in world space, then snaps the
        // resulting local offset.
        window.position = root.TransformPoint(root.rect.center);
        // Whole pixels, so the border and every letter rest on real pixels instead of blurring across them.
        window.anchoredPosition = new Vector2(Mathf.Round(window.anchoredPosition.x), Mathf.Round(window.anchoredPosition.y));
    }

    static void Draw(InventoryGui gui, MirrorEncounter mirror)
    {
        Inventory inv = mirror.ForgeChest.GetInventory();
        // Sorting first means Read and the GetItemAt calls below see the rare at (0,0) and the
        // unique at (1,0).
        Sort(mirror, inv);
        // This local next shadows the redraw-timer field; the timer is not touched here.
        ReflectionRecipe next = ReflectionRecipe.Read(inv);
        // A new base or donor invalidates the old pick, so the choice clears and the count returns
        // to 1.
        if (recipe == null || recipe.Base != next.Base || recipe.Donor != next.Donor) { chosen = null; count = 1; }
        recipe = next;
        int choices = recipe.Choices.Count;
        if (Index() < 0) chosen = null;
        // Keeps count between 1 and the number of choices: with 3 choices a count of 5 becomes 3,
        // and with none it stays 1.
        count = Mathf.Clamp(count, 1, Mathf.Max(1, choices));

        ItemDrop.ItemData rareItem = inv.GetItemAt(0, 0), uniqueItem = inv.GetItemAt(1, 0);
        Bind(rareCell, rareItem, string.Format(GreatText.CellRare, ReflectionRecipe.MinPotential));
        Bind(uniqueCell, uniqueItem, GreatText.CellUnique);
        Tips(rareItem, uniqueItem);

        bool ready = recipe.Error == null && choices > 0;
        // Empty anvil shows Pair; anything placed but unusable shows the recipe's error, or Pair
        // when there is no error but also no choice; a usable pair shows Pick until a line is
        // chosen, then Chosen.
        note.text = !ready ? (rareItem == null && uniqueItem == null ? GreatText.Pair : recipe.Error ?? GreatText.Pair)
                           : chosen == null ? GreatText.Pick : GreatText.Chosen;
        // Red only once something is placed and the pair is unusable, bright while a usable pair
        // still waits for a pick, plain otherwise.
        note.color = !ready && (rareItem != null || uniqueItem != null) ? Bad : chosen == null && ready ? Bright : Body;
        counter.text = ready ? string.Format(GreatText.Count, count, choices) : "";
        // Odds stay blank for a single copy.
        odds.text = ready && count > 1 ? string.Format(GreatText.Odds, ReflectionRecipe.OddsLine(count)) : "";
        // The interval is written with at most one decimal: 2.0 shows as "2", 1.5 as "1.5".
        waves.text = ready ? string.Format(GreatText.Waves, mirror.PreviewPack(count), MirrorEncounter.Interval(count).ToString("0.#")) : "";
        // The level number is wrapped in rich-text size and colour tags; Label turns rich text on
        // for every label.
        level.text = ready ? string.Format(GreatText.Level, "<size=150%><color=#FFDB8C>" + mirror.PreviewLevel(recipe.Levels) + "</color></size>") : "";
        less.gameObject.SetActive(ready); more.gameObject.SetActive(ready);
        less.interactable = ready && count > 1;
        // The buttons disable at the ends of 1..choices, so Step can only push count out of range
        // by a single click before Draw clamps it.
        more.interactable = ready && count < choices;
        strike.interactable = ready && chosen != null;
        // When not ready the strike tooltip repeats the note, so hovering the disabled button
        // explains why it is disabled.
        strikeTip.Set("", !ready ? note.text : chosen == null ? GreatText.Pick : GreatText.Terms);
    }

    static int Index()
    {
        // Linear search for the chosen key in the current recipe; -1 means no usable selection.
        if (recipe == null || chosen == null) return -1;
        for (int i = 0; i < recipe.Choices.Count; i++) if (recipe.Choices[i].Key == chosen) return i;
        return -1;
    }

    static void Sort(MirrorEncounter mirror, Inventory inv)
    {
        // Tidying an anvil you do not own is a write against someone else's inventory — and with the grids locked there, no move
        // they could have made had a right to survive.
        if (!mirror.ForgeChest.IsOwner()) return;
        List<ItemDrop.ItemData> all = inv.GetAllItems();
        bool moved = false;
        ItemDrop.ItemData rare = null, unique = null;
        // The first unique found takes the unique slot and the first non-unique the rare slot; a
        // spare of either kind fills the other slot if free. Two uniques alone end with the first
        // at (1,0) and the second at (0,0). Any further items are left where they are.
        foreach (ItemDrop.ItemData item in all)
        {
            if (Rarity.Of(item) == ItemRarity.Unique) { if (unique == null) unique = item; else if (rare == null) rare = item; }
            else { if (rare == null) rare = item; else if (unique == null) unique = item; }
        }
        if (rare != null && (rare.m_gridPos.x != 0 || rare.m_gridPos.y != 0)) { rare.m_gridPos = new Vector2i(0, 0); moved = true; }
        if (unique != null && (unique.m_gridPos.x != 1 || unique.m_gridPos.y != 0)) { unique.m_gridPos = new Vector2i(1, 0); moved = true; }
        // Changed is raised only when a position moved, so steady redraws do not report an
        // inventory change each time.
        if (moved) inv.Changed(false, false);
    }

    static void Bind(Cell cell, ItemDrop.ItemData item, string emptyHint)
    {
        InventoryElement e = cell.Element;
        // A null item leaves a null sprite, which then hides the icon.
        e.m_icon.sprite = item?.GetIcon();
        e.m_icon.enabled = e.m_icon.sprite != null;
        e.m_amount.text = "";
        // Clearing topic and text leaves the hint as the only tooltip text, and only while the
        // cell is empty.
        PassiveTree.UI.ItemTooltip.Unbind(e.m_tooltip); // rebinds on the NEXT hover of the new item
        e.m_tooltip.m_topic = "";
        e.m_tooltip.m_text = item == null ? emptyHint : "";
    }

    static void Tips(ItemDrop.ItemData rare, ItemDrop.ItemData unique)
    {
        bool alt = Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt);
        // Identity of what the panels show: both items' hash codes, whether Alt is held, and how
        // many choices the recipe offers. Pressing or releasing Alt therefore rebuilds both
        // panels.
        string id = (rare != null ? rare.GetHashCode() : 0) + ":" + (unique != null ? unique.GetHashCode() : 0) + ":" + alt
                  + ":" + (recipe != null ? recipe.Choices.Count : -1);
        // The presence checks catch a panel that was destroyed or never made while the identity
        // string stayed the same.
        if (id == tipsOf && (rare == null) == (rareTip == null) && (unique == null) == (uniqueTip == null)) return;
        tipsOf = id;
        if (rareTip != null) Object.Destroy(rareTip.gameObject);
        if (uniqueTip != null) Object.Destroy(uniqueTip.gameObject);
        // The frames were children of the destroyed unique panel, so the list is emptied with it.
        rareTip = null; uniqueTip = null; picks.Clear();
        // With no window this call only tears down; Close relies on that.
        if (window == null) return;
        float font = 16f;
        // 249 equals Wide / 2 + Gap (235 + 14) but is written as a literal, so changing either
        // constant does not move the panels.
        if (rare != null) { rareTip = PassiveTree.UI.ItemTooltip.Panel(window, rare, font, null, out Vector2 b, out Vector2 p); rareTip.anchoredPosition = new Vector2(-(249f + (b.x - p.x)), Top(b.y) - p.y); }
        if (unique != null)
        {
            // The unique's own tooltip, exactly as the page would have it, and then a frame around every line we let the player
            // ASK FOR. Affixes and implicits both come home through Reflect now, so both are choosable — and the player has to
            // SEE which line they are asking for before they strike, which is why the frames go on the shown unique's rows and
            // on no one else's.
            List<PassiveTree.UI.ItemTooltip.RowBox> rows = new List<PassiveTree.UI.ItemTooltip.RowBox>();
            uniqueTip = PassiveTree.UI.ItemTooltip.Panel(window, unique, font, rows, out Vector2 bu, out Vector2 pu);
            // The unique panel mirrors the rare one on the right side.
            uniqueTip.anchoredPosition = new Vector2(249f + pu.x, Top(bu.y) - pu.y);
            HashSet<string> wanted = new HashSet<string>();
            // An erroring recipe offers no keys, so the unique's tooltip shows with no frames.
            if (recipe != null && recipe.Error == null) foreach (ReflectionRecipe.Property c in recipe.Choices) wanted.Add(c.Key);
            foreach (PassiveTree.UI.ItemTooltip.RowBox row in rows)
            {
                // Rows whose source gives no key, or a key not on offer, get no frame.
                string key = ReflectionRecipe.Property.KeyOf(row.Source);
                if (key != null && wanted.Contains(key)) picks.Add(Frame(uniqueTip, key, row.Top, row.Height, uniqueTip.rect.width, font));
            }
        }
    }

    // The anchored y that puts the panel's upper edge where the player sees the workbench's edge, in WINDOW pixels.
    static float Top(float high)
    {
        // 196 and 520 are used as they stand; 520 is the fallback half-height when no canvas is
        // found.
        float top = 196f, account = 520f;
        Canvas canvas = window.GetComponentInParent<Canvas>();
        RectTransform root = canvas != null ? canvas.rootCanvas.transform as RectTransform : null;
        // Half the root canvas height converted into window units, less a 10-unit margin: with a
        // 1080-high root and equal scales account is 530; with the window at twice the root's
        // scale it is 260.
        if (root != null) account = root.rect.height * 0.5f / Mathf.Max(0.01f, window.lossyScale.y / Mathf.Max(0.0001f, root.lossyScale.y)) - 10f;
        // Keeps the panel's bottom from going under -account: a 800-high panel with account 530
        // gives 196 - 800 = -604, so top becomes min(530, 270) = 270 and the bottom rests at -530.
        if (top - high < -account) top = Mathf.Min(account, -account + high);
        return top;
    }

    // ---------------------------------------------------------------- picks
    static readonly List<RowPick> picks = new List<RowPick>();
    /// <summary>
    /// Empty string forces Tips to rebuild on its next call.
    /// </summary>
    static string tipsOf = "";
    /// <summary>
    /// Copies to attempt; Step and SetCount write it unclamped and Draw brings it back to
    /// 1..choices.
    /// </summary>
    static int count = 1;

    // A frame made of four bars: the row is small, and a border with a hole in it read as nothing at all.
    static RowPick Frame(RectTransform sheet, string key, float top, float high, float wide, float font)
    {
        GameObject go = PassiveTree.UI.UiKit.Go("PT_GreatPick", sheet);
        RectTransform rt = (RectTransform)go.transform;
        // At font 16 the frame is inset 7.2 units from each side and reaches 1.92 units above and
        // below the row.
        float pad = font * 0.45f;
        rt.anchorMin = rt.anchorMax = new Vector2(0, 1); rt.pivot = new Vector2(0, 1);
        rt.anchoredPosition = new Vector2(pad, -(top - font * 0.12f));
        rt.sizeDelta = new Vector2(wide - pad * 2f, high + font * 0.24f);

        RowPick pick = go.AddComponent<RowPick>();
        pick.Key = key;
        pick.Fill = go.AddComponent<Image>();
        // Clear but still a raycast target, so the whole row takes clicks and hover, while the
        // four bars below do not.
        pick.Fill.color = Color.clear;
        pick.Fill.raycastTarget = true;
        pick.Lines = new Image[4];
        // i = 0 top, 1 bottom, 2 left, 3 right; a zero size along the stretched axis makes each
        // bar span its full edge, 2 units thick.
        for (int i = 0; i < 4; i++)
        {
            Image bar = PassiveTree.UI.UiKit.Go("line", go.transform).AddComponent<Image>();
            bar.raycastTarget = false;
            pick.Lines[i] = bar;
            RectTransform bt = bar.rectTransform;
            bool horizontal = i < 2;
            bt.anchorMin = horizontal ? new Vector2(0, i == 0 ? 1f : 0f) : new Vector2(i == 2 ? 0f : 1f, 0f);
            bt.anchorMax = horizontal ? new Vector2(1, i == 0 ? 1f : 0f) : new Vector2(i == 2 ? 0f : 1f, 1f);
            bt.pivot = new Vector2(0.5f, 0.5f);
            bt.anchoredPosition = Vector2.zero;
            bt.sizeDelta = horizontal ? new Vector2(0, 2) : new Vector2(2, 0);
        }
        return pick;
    }

    // Whoever the mouse does not cover has no business reading as a choice — so under a frame we did not ask of, only the last
    // pick and the pointer's match read as chosen. The two colours are told apart by WARMTH as well as by rate: a blue that
    // pulsed like the gold read as "also selected".
    static void Frames(float t)
    {
        // Alpha swings between 0.44 and 1.0 at 3.4 rad/s, a cycle of about 1.85 s.
        float pulse = 0.72f + 0.28f * Mathf.Sin(t * 3.4f);
        foreach (RowPick pick in picks)
        {
            if (pick == null) continue;
            bool mine = pick.Key == chosen;
            // Chosen row: solid blue. No choice yet: every row pulses gold. Otherwise a hovered
            // row reads at 0.95 and the rest fade to 0.5.
            Color wire = mine ? Taken : Bright; wire.a = mine ? 1f : chosen == null ? pulse : pick.Over ? 0.95f : 0.5f;
            float wide = mine ? 3f : 2f;
            for (int i = 0; i < 4; i++)
            {
                pick.Lines[i].color = wire;
                pick.Lines[i].rectTransform.sizeDelta = i < 2 ? new Vector2(0, wide) : new Vector2(wide, 0);
            }
            // Only the chosen row (0.16) and a hovered row (0.12) get a tinted fill.
            Color glaze = mine ? Taken : Bright; glaze.a = mine ? 0.16f : pick.Over ? 0.12f : 0f;
            pick.Fill.color = glaze;
        }
    }

    // ---------------------------------------------------------------- input
    static void Click(Cell cell, PointerEventData.InputButton button)
    {
        InventoryGui gui = InventoryGui.instance;
        MirrorEncounter mirror = shown;
        if (gui == null || mirror == null || mirror.ForgeChest == null) return;
        Inventory inv = mirror.ForgeChest.GetInventory();
        int slot = cell.Slot;
        // Dropping a held item onto the trough fed the container the LOCATION's rule, not the sheet's: a base-game workbench
        // refuses TooRare and Unique (famous.piece_workbench), so the second Unique fell out of the CHEST into the pouch.
        // The slot follows the RARITY being handed over, so dropping reads the same as clicking.
        if (gui.m_dragItem != null && gui.m_dragInventory != inv) slot = Rarity.Of(gui.m_dragItem) == ItemRarity.Unique ? 1 : 0;
        Vector2i pos = new Vector2i(slot, 0);
        ItemDrop.ItemData held = inv.GetItemAt(slot, 0);
        bool move = Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);
        // Left click selects or picks up through the GUI's own handler, with Ctrl turning it into
        // a quick move; right click quick-moves and does nothing on an empty slot.
        if (button == PointerEventData.InputButton.Left) gui.OnSelectedItem(gui.m_containerGrid, held, pos, move ? InventoryGrid.Modifier.Move : InventoryGrid.Modifier.Select);
        else if (button == PointerEventData.InputButton.Right && held != null) gui.OnSelectedItem(gui.m_containerGrid, held, pos, InventoryGrid.Modifier.Move);
        // Forces the next Tick to redraw so the moved item shows at once.
        next = 0f;
    }

    // Picking a line is how the player tells us WHICH THING they mean — on a rare it moves a potential, on an emblem it moves a
    // donor affix, and only on a unique does it mean a line they hold already. So the choice names the emblem it came off, and
    // two emblems answer the same way rather than one winning silently.
    internal static void Pick(string key)
    {
        // Without a usable recipe there are no frames to click, so the call is dropped.
        if (recipe == null || recipe.Error != null) return;
        // Clicking the chosen line again clears the choice; the sound follows the new state.
        chosen = chosen == key ? null : key;
        next = 0f;
        if (chosen != null) PassiveTree.UI.JewelSfx.Place(); else PassiveTree.UI.JewelSfx.Lift();
    }

    // The number the player can see is not decoration — it is what strike draws with, so it has to be counted the way the field
    // says.
    internal static bool PickAt(int i)
    {
        // Out-of-range indices return false and leave the choice as it was.
        if (recipe == null || i < 0 || i >= recipe.Choices.Count) return false;
        // Unlike Pick this never toggles: picking the same index twice keeps it chosen.
        chosen = recipe.Choices[i].Key;
        next = 0f;
        // A showcase may drive the choice between frames, past the next-draw gate — then its Present() has to land this frame.
        if (shown != null && InventoryGui.instance != null) Draw(InventoryGui.instance, shown);
        return true;
    }

    // Setting the count re-reads the verdict at ONCE: the warning that hides the anvil is the wendigo's, and it must not wait on the
    // next frame's gate.
    internal static void SetCount(int many) { count = many; next = 0f; if (shown != null && InventoryGui.instance != null) Draw(InventoryGui.instance, shown); }
    /// <summary>
    /// Used by the minus and plus buttons; the clamp comes on the next Draw.
    /// </summary>
    static void Step(int by) { count += by; next = 0f; }

    // The mirror reads every number twice on its way in, so it cannot be stolen between the read and the call. Strike only returns
    // true once the donor's STONE has been spent — everything before that, a full chest, a closed lid, is reported and lost nothing.
    internal static bool Strike()
    {
        MirrorEncounter mirror = shown;
        int pick = Index();
        // Without a chosen key still present in the recipe nothing is sent.
        if (mirror == null || recipe == null || recipe.Error != null || pick < 0) return false;
        if (!mirror.Strike(recipe.Base, recipe.Donor, pick, count))
        {
            // The chosen number stands: it will strike when the codex finishes loading, and making the player re-pick would be
            // punishing them for the one thing they could not cause.
            note.text = GreatText.Wait; note.color = Bad; next = Time.unscaledTime + 2f;
            return false;
        }
        InventoryGui gui = InventoryGui.instance;
        // Closing the inventory happens only after the encounter accepted the strike.
        if (gui != null) gui.Hide(); // raises the hit, exactly as the original wheel did
        return true;
    }

    // ---------------------------------------------------------------- build
    static void Build(InventoryGui gui)
    {
        // A rebuild discards the old window and every reference into it, so the tooltip panels and
        // frames are reset as well.
        if (window != null) Object.Destroy(window.gameObject);
        rareTip = null; uniqueTip = null; picks.Clear(); tipsOf = "";
        window = PassiveTree.UI.UiKit.Go("PT_GreatAnvilWindow", gui.m_container.parent).GetComponent<RectTransform>();
        window.anchorMin = window.anchorMax = new Vector2(0.5f, 0.5f);
        window.pivot = new Vector2(0.5f, 0.5f);
        window.sizeDelta = new Vector2(Wide, High);

        Image skin = gui.m_container.Find("Bkg")?.GetComponent<Image>();
        // Without a child named Bkg, the largest sprite-bearing image in the container, inactive
        // ones included, lends its look.
        if (skin == null) foreach (Image candidate in gui.m_container.GetComponentsInChildren<Image>(true)) if (candidate.sprite != null && (skin == null || candidate.rectTransform.rect.width * candidate.rectTransform.rect.height > skin.rectTransform.rect.width * skin.rectTransform.rect.height)) skin = candidate;
        Image bkg = PassiveTree.UI.UiKit.Go("Bkg", window).AddComponent<Image>();
        PassiveTree.UI.UiKit.Stretch(bkg.gameObject, 0, 0, 0, 0);
        bkg.raycastTarget = true; // a click on the page must not reach the world
        if (skin != null) { bkg.sprite = skin.sprite; bkg.type = skin.type; bkg.material = skin.material; bkg.color = skin.color; bkg.pixelsPerUnitMultiplier = skin.pixelsPerUnitMultiplier; }
        else bkg.color = new Color(0.12f, 0.09f, 0.07f, 0.96f);

        // A font size of 0 keeps the size of the caption being copied.
        title = Label(gui.m_containerName, "Title", new Vector2(0, -34), new Vector2(430, 40), 0, TextAlignmentOptions.Center);
        title.text = GreatText.Anvil;
        float space = gui.m_containerGrid.m_elementSpace;
        // Cells sit 0.95 of the grid spacing either side of centre, 100 units below the top edge.
        rareCell = MakeCell(gui, 0, -space * 0.95f, -100);
        uniqueCell = MakeCell(gui, 1, space * 0.95f, -100);
        // Labels copy the weight text's style when there is one, else the container name's.
        TMP_Text like = gui.m_weight != null ? gui.m_weight : gui.m_containerName;
        // Captions sit half a cell plus Gap below each cell's centre.
        rareCaption = Label(like, "Rare", new Vector2(-space * 0.95f, -100 - space * 0.5f - Gap), new Vector2(150, 22), 15, TextAlignmentOptions.Center);
        rareCaption.text = GreatText.CaptionRare; rareCaption.color = new Color(1, 0.93f, 0.45f);
        uniqueCaption = Label(like, "Unique", new Vector2(space * 0.95f, -100 - space * 0.5f - Gap), new Vector2(150, 22), 15, TextAlignmentOptions.Center);
        uniqueCaption.text = GreatText.CaptionUnique; uniqueCaption.color = new Color(1, 0.62f, 0.35f);
        note = Label(like, "Note", new Vector2(0, -196), new Vector2(414, 46), 16, TextAlignmentOptions.Center);
        note.enableAutoSizing = true; note.fontSizeMin = 12; note.fontSizeMax = 16;
        counter = Label(like, "Count", new Vector2(0, -240), new Vector2(320, 26), 17, TextAlignmentOptions.Center); counter.color = Gold;
        less = PassiveTree.UI.RunicAnvilWindow.VanillaButton(gui, window, new Vector2(-177, -240), new Vector2(42, 34), () => Step(-1)); SetLabel(less, "−");
        more = PassiveTree.UI.RunicAnvilWindow.VanillaButton(gui, window, new Vector2(177, -240), new Vector2(42, 34), () => Step(1)); SetLabel(more, "+");
        odds = Label(like, "Odds", new Vector2(0, -266), new Vector2(430, 22), Gap, TextAlignmentOptions.Center); odds.color = Body;
        waves = Label(like, "Waves", new Vector2(0, -288), new Vector2(410, 22), Gap, TextAlignmentOptions.Center); waves.color = Dim;
        strike = PassiveTree.UI.RunicAnvilWindow.VanillaButton(gui, window, new Vector2(-62, -340), new Vector2(280, 48), () => Strike()); SetLabel(strike, GreatText.Strike);
        strike.gameObject.name = "PT_GreatStrike";
        // Any tooltips the button came with are removed first, so only strikeTip answers hover.
        foreach (UITooltip old in strike.gameObject.GetComponents<UITooltip>()) Object.DestroyImmediate(old);
        strikeTip = strike.gameObject.AddComponent<UITooltip>();
        // Borrowing the player grid's tooltip prefab gives the strike hint the same look as item
        // tooltips.
        UITooltip other = gui.m_playerGrid != null && gui.m_playerGrid.m_elementPrefab != null ? gui.m_playerGrid.m_elementPrefab.GetComponentInChildren<UITooltip>(true) : null;
        strikeTip.m_tooltipPrefab = other != null && other.m_tooltipPrefab != null ? other.m_tooltipPrefab : PassiveTree.UI.TooltipPrefabs.Find();
        level = Label(like, "Level", new Vector2(155, -340), new Vector2(130, 56), Gap, TextAlignmentOptions.Center); level.color = Body;
        // Built hidden; Tick shows it.
        window.gameObject.SetActive(false);
    }

    static void SetLabel(Button b, string text)
    {
        TMP_Text label = b.GetComponentInChildren<TMP_Text>(true);
        if (label != null) label.text = text;
    }

    static TMP_Text Label(TMP_Text like, string name, Vector2 pos, Vector2 size, float font, TextAlignmentOptions align)
    {
        GameObject go = Object.Instantiate(like.gameObject, window, false);
        go.name = name;
        go.SetActive(true);
        // The vanilla caption carries ClickPinTableEntry and a tooltip: a caption that swallowed the clicks over the window behind it.
        foreach (var mb in go.GetComponents<MonoBehaviour>()) if (mb != null && !(mb is TMP_Text)) Object.DestroyImmediate(mb);
        // Children go backwards so the indices stay valid while each one is scheduled for
        // destruction.
        for (int i = go.transform.childCount - 1; i >= 0; i--) Object.Destroy(go.transform.GetChild(i).gameObject);
        TMP_Text t = go.GetComponent<TMP_Text>();
        RectTransform r = t.rectTransform;
        r.anchorMin = r.anchorMax = new Vector2(0.5f, 1f);
        r.pivot = new Vector2(0.5f, 0.5f);
        r.anchoredPosition = pos;
        r.sizeDelta = size;
        t.alignment = align;
        t.enableAutoSizing = false;
        if (font > 0) t.fontSize = font;
        t.textWrappingMode = TextWrappingModes.Normal;
        t.overflowMode = TextOverflowModes.Overflow;
        t.enabled = true; t.alpha = 1f; t.maxVisibleCharacters = 99999; t.maxVisibleLines = 99;
        t.margin = Vector4.zero;
        t.richText = true;
        t.raycastTarget = false;
        // Starts empty so Seen reports it hidden until Draw fills it.
        t.text = "";
        return t;
    }

    static Cell MakeCell(InventoryGui gui, int slot, float x, float y)
    {
        GameObject go = Object.Instantiate(gui.m_containerGrid.m_elementPrefab, window, false);
        go.name = slot == 0 ? "RareCell" : "UniqueCell";
        go.SetActive(true);
        float space = gui.m_containerGrid.m_elementSpace;
        RectTransform r = (RectTransform)go.transform;
        r.anchorMin = r.anchorMax = new Vector2(0.5f, 1f);
        r.pivot = new Vector2(0.5f, 0.5f);
        r.anchoredPosition = new Vector2(x, y);
        r.sizeDelta = new Vector2(space, space);
        // Drawn 15% larger than a bag cell while the layout uses unscaled spacing.
        go.transform.localScale = Vector3.one * 1.15f;

        InventoryElement e = go.GetComponent<InventoryElement>();
        e.Initialize(0, 0);
        // Listeners are cleared so only the Cell component reacts to clicks.
        e.m_button.onClick.RemoveAllListeners();
        e.m_button.interactable = true;
        if (e.m_selected != null) e.m_selected.SetActive(false);
        // Everything a pouch cell can say that a two-slot favour cannot.
        Transform binding = go.transform.Find("binding"); if (binding != null) binding.gameObject.SetActive(false);
        foreach (var extra in new Graphic[] { e.m_equiped, e.m_queued, e.m_noteleport, e.m_food, e.m_quality })
            if (extra != null) extra.gameObject.SetActive(false);
        if (e.m_durability != null) e.m_durability.gameObject.SetActive(false);
        if (e.m_dropFocus != null) e.m_dropFocus.color = Color.clear;
        // Only filled in when the prefab's tooltip has no prefab of its own.
        if (e.m_tooltip != null && e.m_tooltip.m_tooltipPrefab == null) e.m_tooltip.m_tooltipPrefab = PassiveTree.UI.TooltipPrefabs.Find();
        Cell cell = go.AddComponent<Cell>();
        cell.Slot = slot; cell.Element = e;
        return cell;
    }

    // The mouse's own. IPointerClickHandler beside the button's: the element's OnLeftClick is unreachable anywhere but
    // InventoryGrid's pool, and the button's own events are cleared.
    sealed class Cell : MonoBehaviour, IPointerClickHandler, IDropHandler
    {
        /// <summary>
        /// Slot is the chest column this cell stands for: 0 rare, 1 unique.
        /// </summary>
        internal int Slot; internal InventoryElement Element;
        public void OnPointerClick(PointerEventData e) => GreatAnvilWindow.Click(this, e.button);
        /// <summary>
        /// A drop is treated as a left click, so the GUI places the held item as it would on a
        /// click.
        /// </summary>
        public void OnDrop(PointerEventData e) => GreatAnvilWindow.Click(this, PointerEventData.InputButton.Left);
    }

    // A thin frame around one unique's row, drawn rather than highlighted: the whole point of the workbench is knowing WHICH of
    // these lines we are asking for, and a border with a hole in it read as nothing at all.
    sealed class RowPick : MonoBehaviour, IPointerClickHandler, IPointerEnterHandler, IPointerExitHandler
    {
        internal string Key;
        internal Image Fill;
        internal Image[] Lines;
        /// <summary>
        /// Set on pointer enter and exit; Frames reads it for the hover look.
        /// </summary>
        internal bool Over;
        /// <summary>
        /// Only the left button picks; other buttons are ignored.
        /// </summary>
        public void OnPointerClick(PointerEventData e) { if (e.button == PointerEventData.InputButton.Left) GreatAnvilWindow.Pick(Key); }
        public void OnPointerEnter(PointerEventData e) { Over = true; }
        public void OnPointerExit(PointerEventData e) { Over = false; }
    }
}
