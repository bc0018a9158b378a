/*
 * Builds an equipment window beside the inventory's crafting panel and keeps it in step with the
 * player. The window holds a wooden frame, slot cells, a portrait, a fold notch, a settings panel
 * and a character layer with appearance, skills and stats tabs. The constructor creates every cell
 * and button once. Each call to Tick measures the crafting panel, scales and places this panel
 * against it, moves cells for the folded or unfolded layout and repaints each cell from the
 * player's state. Cell clicks go through Click to assign, drag or clear items, while appearance
 * picks collect in a pending map that the portrait previews and ApplyPicked commits in one go.
 * Hide and Dispose undo the changes made to the inventory GUI, including the repair button this
 * window moves.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace PassiveTree.Gear
{
    /// <summary>
    /// Owns every GameObject it creates under root. Dispose destroys that tree and puts the
    /// crafting panel's active state back, so it must run when the window is dropped.
    /// </summary>
    internal sealed class Sheet : IDisposable
    {
        /// <summary>
        /// The five left-column slots in top-to-bottom order; FoldLower places index k at ColumnTop
        /// + 70k, so Helmet is at ColumnTop and Belt at ColumnTop + 280.
        /// </summary>
        static readonly Slot[] ArmourColumn = { Slot.Helmet, Slot.Chest, Slot.Legs, Slot.Cape, Slot.Belt };
        /// <summary>
        /// Search order for worn slots: ApplyLayer picks the first skinnable entry as the
        /// appearance target, and Looks uses it to find which slot wears a pending item, so earlier
        /// entries win.
        /// </summary>
        static readonly Slot[] SkinOrder = { Slot.Helmet, Slot.Chest, Slot.Legs, Slot.Cape, Slot.Belt, Slot.Trinket, Slot.Quiver };

        /// <summary>
        /// Per-slot state kept between frames so Paint can skip work. TooltipFor and AmountKey
        /// remember what was last drawn, HomeX/HomeY hold the unfolded position, and RowHidden is
        /// written by LayoutRows and read by Tick.
        /// </summary>
        private sealed class Cell
        {
            public RectTransform Root;
            public InventoryElement Element;
            public Color BaseColor;
            public Color FocusColor;
            public Image Background, Hint, Lock;
            public TMP_Text Label, Binding;
            public bool RowHidden;
            public ItemDrop.ItemData TooltipFor;
            /// <summary>
            /// No key computed in Paint equals long.MinValue (it is -1 or a value packed from
            /// non-negative counts), so the first Paint always writes the amount text;
            /// PaintMagazine resets it for the same reason.
            /// </summary>
            public long AmountKey = long.MinValue;
            public CanvasGroup Group;
            public float HomeX, HomeY;
            public bool Storage, Worn;
        }

        private enum CharTab { Appearance = 0, Skills = 1, Stats = 2 }
        private enum Layer { Crafting = 0, Character = 1 }

        internal RectTransform PortraitArea { get; private set; }
        internal void TurnPortrait(float degrees) { portrait?.Turn(degrees); }
        static bool Folded { get { return Module.Compact; } }
        /// <summary>
        /// The y where both side columns start: 56 when folded, where no title is drawn, and 100
        /// unfolded, below the title and layer buttons.
        /// </summary>
        static float ColumnTop { get { return Folded ? 56 : 100; } }

        readonly InventoryGui gui;
        readonly RectTransform root, backdrop;
        readonly TMP_FontAsset font;
        readonly Sprite panelSprite;
        readonly Material panelMaterial;
        readonly float panelPixels = 1f;
        readonly Dictionary<Slot, Cell> cells = new Dictionary<Slot, Cell>();
        readonly List<Cell> hotbar = new List<Cell>();
        readonly Dictionary<Slot, int> rowOf = new Dictionary<Slot, int>();
        readonly List<Image> woods = new List<Image>();
        RectTransform underlay;
        Image tintSource;
        readonly Color panelColor;
        readonly Portrait portrait;
        readonly RectTransform skinRoot;
        readonly RectTransform settings;
        GameObject craftLayerButton, characterLayerButton, settingsButton;
        GameObject backdropToggle, toolCellsToggle, toolsToggle, cameraToggle;
        GameObject hudEditButton, hudResetButton;
        Image hudEditIcon;
        /// <summary>
        /// CompactStep is the 58-unit pitch of 50-unit cells in the folded layout, CompactWidth the
        /// folded panel width, and CompactRight the folded right column's x, which the constructor
        /// also uses as the second row's y.
        /// </summary>
        const float CompactWidth = 250, CompactRight = 170, CompactStep = 58;
        const float CharTabsHeight = 52f, CharPad = 22f, Margin = 12f, MinScale = 0.45f;
        GameObject foldTab;
        TMP_Text foldArrow, title;
        RectTransform portraitRect;
        UITooltip foldTip;
        /// <summary>
        /// Recomputed by FoldLower on each folded Tick; compactExtra is where the extra-rows bar
        /// starts when folded, two units below compactHeight. The initial values apply only until
        /// the first folded pass.
        /// </summary>
        float compactHeight = 648, compactExtra = 650;
        /// <summary>
        /// Records whether the last SyncFold laid out the folded form. Tick compares it with Folded
        /// to catch a change, and SyncFold restores home positions only on the way out of folded
        /// mode.
        /// </summary>
        bool laidCompact;
        TMP_Text arrowsKey;
        RectTransform extra;
        GameObject ammoButton, utilityButton, keysButton;
        /// <summary>
        /// target is -1 for none, a Slot value for an equipment cell, or HotbarTarget + column for
        /// a hotbar item. renderedRevision and renderedItem record what RedrawSkins last built, so
        /// Tick rebuilds only when State.Revision or the target's prefab changes.
        /// </summary>
        int target = -1, renderedRevision = -1;
        string renderedItem = "";
        int pageSize = 12, gridColumns = 6, page;
        /// <summary>
        /// Maps each item to the look picked for it but not yet applied. The portrait's TryOn reads
        /// it for previews. It is cleared on leaving the appearance tab, on Hide and after a
        /// successful apply.
        /// </summary>
        readonly Dictionary<ItemDrop.ItemData, ItemDrop.ItemData> pending = new Dictionary<ItemDrop.ItemData, ItemDrop.ItemData>();
        /// <summary>
        /// Captured once at build time because every label was localised then; Alive turns false as
        /// soon as the language differs.
        /// </summary>
        readonly string builtLanguage = L.CurrentLanguage();
        public PursePlate Purse { get { return purse; } }
        PursePlate purse;
        Layer layer = Layer.Crafting;
        CharTab charTab = CharTab.Appearance;
        /// <summary>
        /// open is false until the first Tick after construction or Hide, which then restores the
        /// saved layer. wasAtStation lets Tick act only on the frame the player first reaches a
        /// station.
        /// </summary>
        bool open, wasAtStation;
        RectTransform charRoot;
        readonly Vector3[] craftCorners = new Vector3[4];
        GameObject appearanceTab, skillsTab, statsTabButton;
        PassiveTree.UI.CharacterSheet statsSheet;
        bool appearance { get { return layer == Layer.Character && charTab == CharTab.Appearance; } }
        bool skills { get { return layer == Layer.Character && charTab == CharTab.Skills; } }
        bool statsTab { get { return layer == Layer.Character && charTab == CharTab.Stats; } }
        PassiveTree.Gems.GemBoardPanel boardPanel;
        readonly bool originalCraftActive;
        /// <summary>
        /// Offset that separates hotbar targets from slot targets: a target of 1003 means inventory
        /// column 3 on row 0, and any target at or above this value is read as a hotbar column.
        /// </summary>
        const int HotbarTarget = 1000;
        RectTransform charBorder;   // divider under the character tabs
        /// <summary>
        /// Unscaled time after which Tick next rewrites cell captions, so key text refreshes at
        /// most once a second.
        /// </summary>
        float captionsAt;
        Player player;
        /// <summary>
        /// Size of the skin area the appearance grid was last rebuilt for; Layout rebuilds when the
        /// size moves by more than 2 units (squared distance over 4).
        /// </summary>
        Vector2 skinSize;

        /// <summary>
        /// False once root or the inventory GUI is destroyed, or once the game's language differs
        /// from the one the labels were built in.
        /// </summary>
        public bool Alive { get { return root && gui && builtLanguage == L.CurrentLanguage(); } }

        internal bool CraftingLayerShown { get { return layer == Layer.Crafting; } }
        internal PassiveTree.UI.CharacterSheet StatsSheet { get { return statsSheet; } }
        internal PassiveTree.Gems.GemBoardPanel Board { get { return boardPanel; } }
        internal InventoryGui Gui { get { return gui; } }
        internal bool OnCharacterLayer { get { return layer == Layer.Character; } }
        /// <summary>What to press next on the way to the skill board: the Skills tab on the character layer, else the Character layer button.</summary>
        internal RectTransform BoardOpener { get { GameObject b = OnCharacterLayer ? skillsTab : characterLayerButton; return b != null ? b.transform as RectTransform : null; } }

        /// <summary>
        /// Returns the Button behind the Character layer button when character is true, else the
        /// Crafting one.
        /// </summary>
        internal UnityEngine.UI.Button LayerButton(bool character)
        { return (character ? characterLayerButton : craftLayerButton).GetComponent<UnityEngine.UI.Button>(); }

        /// <summary>
        /// Index 0 is Appearance, 1 Skills and 2 Stats, matching the CharTab values; any other
        /// index throws IndexOutOfRangeException.
        /// </summary>
        internal UnityEngine.UI.Button CharTabButtonOf(int index)
        { return new[] { appearanceTab, skillsTab, statsTabButton }[index].GetComponent<UnityEngine.UI.Button>(); }
        /// <summary>
        /// Order matters here. The font and wood sprite are found before any Label or Wood call,
        /// tintSource is set before the first Wood so frames clone the crafting wood, and
        /// SyncSettings and SyncFold run only after the buttons they rewrite exist.
        /// </summary>
        public Sheet(InventoryGui inventory)
        {
            gui = inventory;
            originalCraftActive = gui.m_crafting.gameObject.activeSelf;
            // Takes the first text in the inventory GUI, inactive ones included, that has a font
            // assigned.
            var anyText = gui.GetComponentsInChildren<TMP_Text>(true).FirstOrDefault(t => t.font != null);
            // Valheim's own font, or the kit's when none is found
            font = anyText != null ? anyText.font : PassiveTree.UI.UiKit.Font(false);

            // Searches every loaded Image for one using the info panel sprite so its colour,
            // material and pixel multiplier can be copied. Without one it falls back to a bare
            // sprite search, then to a flat dark brown when no sprite exists at all.
            Image loadedPanel = Resources.FindObjectsOfTypeAll<Image>()
                .FirstOrDefault(i => i.sprite != null && i.sprite.name == "woodpanel_info_180");
            panelSprite = loadedPanel != null ? loadedPanel.sprite
                : Resources.FindObjectsOfTypeAll<Sprite>().FirstOrDefault(s => s.name == "woodpanel_info_180");
            panelColor = loadedPanel != null ? loadedPanel.color
                : panelSprite != null ? Color.white : new Color(0.16f, 0.13f, 0.12f, 1);
            if (loadedPanel != null) { panelMaterial = loadedPanel.material; panelPixels = loadedPanel.pixelsPerUnitMultiplier; }
            // Prefers the crafting panel's "Bkg" child and otherwise any image with the crafting
            // wood sprite. When found, Wood clones this image instead of painting its own sprite.
            var craftWood = gui.m_crafting.Find("Bkg")?.GetComponent<Image>()
                ?? gui.m_crafting.GetComponentsInChildren<Image>(true)
                    .FirstOrDefault(i => i.sprite != null && i.sprite.name == "woodpanel_crafting_240");
            if (craftWood != null)
            {
                tintSource = craftWood;
                Module.Log("Equipment window tint from " + craftWood.name + ": sprite " + craftWood.sprite.name +
                    ", colour " + craftWood.color + ", material " + (craftWood.material != null ? craftWood.material.name : "none"));
            }

            // The backdrop is wooden too. It uses the crafting panel instead of painting a new panel.
            backdrop = Rect("Equipment and crafting frame", gui.m_crafting.parent, 0, 0, 470, 745);
            Wood(backdrop.gameObject);
            // Same design size as the backdrop, 470 by 745. Taking the crafting panel's sibling
            // index draws it at the crafting panel's place in the parent's order.
            root = Rect("Selnotix equipment", gui.m_crafting.parent, 0, 0, 470, 745);
            root.SetSiblingIndex(gui.m_crafting.GetSiblingIndex());
            PassiveTree.UI.TruncatedTip.Watch(root);       // every truncated cell here is read from the same tip
            // Reparenting under root makes the backdrop scale, hide and get destroyed with the
            // panel. Being first sibling draws it behind the cells; Layout later stretches it over
            // both this panel and the crafting panel.
            backdrop.SetParent(root, false);
            backdrop.pivot = new Vector2(0, 1);
            backdrop.anchorMin = backdrop.anchorMax = new Vector2(0, 1);
            backdrop.SetAsFirstSibling();

            // An opaque rectangle under the body, so the backdrop cuts the paper passage off in
            // Scenery mode too.
            underlay = Rect("Opaque underlay", root, 6, 6, 458, 733);
            // Plain colour with no raycast so it blocks nothing. Being made first sibling after
            // the backdrop puts it beneath the backdrop; Layout insets it 6 units inside the
            // backdrop.
            underlay.gameObject.AddComponent<Image>().color = new Color(0.11f, 0.09f, 0.08f);
            underlay.GetComponent<Image>().raycastTarget = false;
            underlay.SetAsFirstSibling();

            title = Label(root, Words.Get("equipment"), 16, 8, 438, 28, 22, TextAlignmentOptions.Center);

            // Each button passes byPlayer as true so the chosen layer is saved. SyncFold later
            // moves and resizes both buttons for the folded form.
            craftLayerButton = Button(root, L.Id("charsheet.layer.craft", "Crafting"), 14, 44, 219, 32, () => ShowLayer(Layer.Crafting, true));
            characterLayerButton = Button(root, L.Id("charsheet.layer", "Character"), 238, 44, 219, 32, () => ShowLayer(Layer.Character, true));

            portraitRect = Rect("Character", root, 0, 0, 470, 648);
            PortraitArea = portraitRect;
            portraitRect.SetSiblingIndex(backdrop.GetSiblingIndex() + 1);   // above the wood, below the cells
            var shot = portraitRect.gameObject.AddComponent<RawImage>();
            shot.color = Color.white;
            portrait = new Portrait(shot);
            portrait.ShowBackground = Module.Scenery.Value;
            // Returns the pending look for an item so the portrait draws the preview; items with
            // no pick, or null, give null and are drawn as worn.
            portrait.TryOn = item => item != null && pending.TryGetValue(item, out ItemDrop.ItemData preview) ? preview : null;
            // Armour, down the left side.
            AddCell(Slot.Helmet, 20, 100, 60);
            // CompactRight doubles as the second row's y of 170, level with the second trinket
            // seat.
            AddCell(Slot.Chest, 20, CompactRight, 60);
            AddCell(Slot.Legs, 20, 240, 60);
            AddCell(Slot.Cape, 20, 310, 60);
            AddCell(Slot.Belt, 20, 380, 60);
            AddCell(Slot.Trinket, 390, 100, 60);

            // The extra trinkets and the lit hand, in the column below the first trinket.
            AddCell(Slot.Trinket2, 390, CompactRight, 60);
            AddCell(Slot.Trinket3, 390, 240, 60);
            AddCell(Slot.TrinketHand, 390, 310, 60);
            // Devotion rings, three abreast under those trinkets
            for (Slot cell = Slot.Ring0; (int)cell <= 57; cell++) AddCell(cell, 410, 310, 40f);

            // Food and potions.
            for (int k = 0; k < 3; k++) AddCell((Slot)(10 + k), 24 + k * 60, 484, 52);
            // The second group of three sits at x 274, 334 and 394, 60 units apart like the first
            // group.
            for (int k = 0; k < 3; k++) AddCell((Slot)(32 + k), 274 + k * 60, 484, 52);

            // Tools.
            for (int k = 0; k < 8; k++) AddCell((Slot)(16 + k), 14 + k * 56, 572, 50);

            // Ammunition.
            extra = Rect("Extra rows", root, 0, 650, 470, 10);
            // Wooden bar behind the extra rows. LayoutRows shows it only while a row is open and
            // sizes it to their total height.
            Wood(extra.gameObject);
            // Row cells are made at y 0. rowOf tags each with its bar (1 ammo, 2 utility, 3 the
            // bar opened by the keys button), and LayoutRows replaces the y each Tick.
            AddCell(Slot.Quiver, 24, 0, 50);
            rowOf[Slot.Quiver] = 1;
            for (int k = 0; k < 3; k++) { Slot arrow = (Slot)(13 + k); AddCell(arrow, 96 + k * 58, 0, 50); rowOf[arrow] = 1; }
            // Shows the arrow key's binding text above the ammo row; Tick shows it only while that
            // row is open and arrows are carried.
            arrowsKey = Label(root, Keys.Format(Module.ArrowKey.Value), 90, 0, 180, 18, 11, TextAlignmentOptions.Center);

            // Utilities
            AddCell(Slot.UtilityWisp, 120, 0, 50); rowOf[Slot.UtilityWisp] = 2;
            AddCell(Slot.UtilityWishbone, 210, 0, 50); rowOf[Slot.UtilityWishbone] = 2;
            AddCell(Slot.Utility, 300, 0, 50); rowOf[Slot.Utility] = 2;
            AddCell(Slot.Tome, 30, 0, 50); rowOf[Slot.Tome] = 2;
            AddCell(Slot.Earring, 390, 0, 50); rowOf[Slot.Earring] = 2;
            // Tome and BeltLantern share x 30; LayoutRows moves the lantern one step lower so they
            // do not overlap.
            AddCell(Slot.BeltLantern, 30, 0, 50); rowOf[Slot.BeltLantern] = 2;
            // Slots 35 to 42 go in bar 3, which LayoutRows puts at the keys bar's y, eight across
            // unfolded and four per line folded.
            for (int k = 0; k < 8; k++) { Slot potion = (Slot)(35 + k); AddCell(potion, 14 + k * 56, 0, 50); rowOf[potion] = 3; }

            // Each button only flips a Module flag. LayoutRows reads the flags on every Tick, so
            // the row opens or closes on the next frame without further calls.
            ammoButton = RowButton(169, SlotArt.Get(Slot.Quiver),
                () => Module.AmmoRowOpen = !Module.AmmoRowOpen);
            utilityButton = RowButton(203, ItemIcon("Demister"),
                () => Module.UtilityRowOpen = !Module.UtilityRowOpen);
            keysButton = RowButton(237, ItemIcon("CryptKey"),
                () => Module.KeyRowOpen = !Module.KeyRowOpen);

            arrowsKey.color = new Color(1f, 0.9f, 0.6f);

            // Hotbar cells share the tool row's spot and start hidden; Tick shows them only on the
            // appearance tab, where they stand in for the tools.
            for (int k = 0; k < 8; k++) AddHotbarCell(k, 14 + k * 56, 572, 50);

            skinRoot = Rect("Appearance grid", root, 0, 0, 400, 600);
            skinRoot.gameObject.SetActive(false);
            // The gem board is built hidden on this panel; ApplyLayer and Layout show it only on
            // the Skills tab.
            boardPanel = new PassiveTree.Gems.GemBoardPanel(root, font, gui);
            boardPanel.Show(false);

            // The gem board sits on this window's wood, so its own wood and underlay are switched off.
            foreach (var name in new[] { "Crafting wood", "Opaque underlay" })
            { var t = boardPanel.Root.Find(name); if (t != null) t.gameObject.SetActive(false); }

            charRoot = Rect("Character layer", root, 0, 0, 400, 52);
            charRoot.gameObject.SetActive(false);
            // Each tab saves its index in Module.CharacterTab, which Tick clamps and restores on
            // the next opening.
            appearanceTab = CharTabButton(L.Id("charsheet.tab.appearance", "Appearance"), 0, () => { Module.CharacterTab = 0; ShowCharTab(CharTab.Appearance); });
            skillsTab = CharTabButton(L.Id("gem.tab", "Skills"), 1, () => { Module.CharacterTab = 1; ShowCharTab(CharTab.Skills); });
            statsTabButton = CharTabButton(L.Id("charsheet.tab.stats", "Stats"), 2, () => { Module.CharacterTab = 2; ShowCharTab(CharTab.Stats); });

            // Copies the crafting panel's separator look under the tab row when one is found;
            // otherwise the border stays an empty rect.
            var sep = PassiveTree.Gems.GemBoardLook.FindImage(gui.m_crafting, "panel_separator");
            charBorder = Rect("Tab border", charRoot, 22, 46, 400, 2);
            if (sep != null) PassiveTree.Gems.GemBoardLook.Copy(sep, charBorder, new Color(0.15f, 0.12f, 0.07f));
            // If the stats sheet cannot be built, its tab is hidden and statsSheet stays null;
            // every later use goes through a null-conditional call.
            try { statsSheet = new PassiveTree.UI.CharacterSheet(gui, root, font); statsSheet.Show(false); }
            catch (Exception e) { statsSheet = null; statsTabButton.SetActive(false); Module.Log("Character sheet unavailable: " + e.Message); }

            // The lambda reads settings only when clicked, so assigning settings further down is
            // in time.
            settingsButton = Button(root, "", 10, 8, 30, 30, () => settings.gameObject.SetActive(!settings.gameObject.activeSelf));
            var gearIcon = Rect("Settings icon", settingsButton.transform, 5, 5, 20, 20).gameObject.AddComponent<Image>();
            gearIcon.sprite = SlotArt.Built("PassiveTree.equipment.ui.settings.png");
            gearIcon.preserveAspect = true; gearIcon.raycastTarget = false;
            gearIcon.color = new Color(1, 0.9f, 0.7f, 0.9f);

            // A button beside the gear, for moving the HUD cells. Off by default; its icon lights up
            // while editing, and the reset sits in the settings.
            hudEditButton = Button(root, "", 44, 8, 30, 30, () => SetHudEditing(!HudCells.Editing));
            hudEditIcon = Rect("Move icon", hudEditButton.transform, 5, 5, 20, 20).gameObject.AddComponent<Image>();
            hudEditIcon.sprite = SlotArt.Built("PassiveTree.equipment.ui.move.png");
            hudEditIcon.preserveAspect = true; hudEditIcon.raycastTarget = false;
            var hudHover = hudEditButton.AddComponent<UITooltip>();
            hudHover.m_topic = Words.Get("hudEdit"); hudHover.m_text = Words.Get("hudEditTip");

            // Hidden at first. ApplyLayer, SetCompact and Hide all close it, so it never outlives
            // a layer change, a fold or a close.
            settings = Rect("Settings", root, 10, 42, 280, 200);
            Wood(settings.gameObject);
            Label(settings, Words.Get("settings"), 0, 8, 280, 22, 15, TextAlignmentOptions.Center);
            backdropToggle = Button(settings, "", 12, 36, 256, 26, () => SetBackground(!portrait.ShowBackground));
            toolCellsToggle = Button(settings, "", 12, 68, 256, 26, () => SetToolCells(!Module.ToolCellsOn));
            toolsToggle = Button(settings, "", 12, 100, 256, 26, () => SetToolsOnHud(!Module.ToolBarOnHud.Value));
            cameraToggle = Button(settings, "", 12, 132, 256, 26, () => SetCameraFollowsHover(!Module.CameraFollowsHoverOn));
            hudResetButton = Button(settings, Words.Get("hudReset"), 12, 164, 256, 26, () => HudCells.ResetPositions());
            var hudText = hudResetButton.GetComponentInChildren<TMP_Text>(true);
            if (hudText != null) { hudText.fontSize = 12; }
            settings.gameObject.SetActive(false);
            // Writes the check-box text into all four toggles, which must all exist by this point.
            SyncSettings();

            // The notch that folds the window.
            foldTab = Button(root, "", -36, 6, 32, 40, () => SetCompact(!Module.Compact));
            // The notch's text is the fold arrow; SyncFold sets it to › or ‹, and Tick compares it
            // to decide whether a resync is needed.
            foldArrow = foldTab.GetComponentInChildren<TMP_Text>(true);
            if (foldArrow != null) { foldArrow.fontSize = 26; foldArrow.alignment = TextAlignmentOptions.Center; foldArrow.color = new Color(1f, 0.86f, 0.55f); }
            foldTip = foldTab.AddComponent<UITooltip>();
            SyncFold();

            // The purse plate is built last and ticked at the end of each Tick.
            purse = new PursePlate(gui);
        }
        /// <summary>
        /// Bar toggle with an 18-unit icon. The y of 622 is the unfolded spot; FoldLower and Unfold
        /// move these buttons.
        /// </summary>
        GameObject RowButton(float x, Sprite icon, Action toggle)
        {
            var button = Button(root, "", x, 622, 26, 24, () => toggle());
            var img = Rect("Icon", button.transform, 4, 3, 18, 18).gameObject.AddComponent<Image>();
            img.sprite = icon; img.preserveAspect = true; img.raycastTarget = false;
            img.color = new Color(1f, 0.92f, 0.75f, 0.95f);
            return button;
        }
        /// <summary>
        /// Returns null when the object database is not loaded yet or has no such prefab, leaving
        /// the button without an icon.
        /// </summary>
        static Sprite ItemIcon(string prefab)
        {
            var itemPrefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(prefab) : null;
            return itemPrefab ? itemPrefab.GetComponent<ItemDrop>().m_itemData.GetIcon() : null;
        }
        // Everything that is worn or can be, under the figure. Each open row adds a bar below the
        // last one.
        void LayoutRows()
        {
            // Bars stack from barTop + 26 in the order ammo, utility, keys; a closed bar gets y
            // -1. Unfolded with ammo and utility open and no lantern: ammoY 676, utilityY 752, and
            // the extra bar is 178 tall.
            bool ammoOpen = Module.AmmoRowOpen, utilityOpen = Module.UtilityRowOpen, keysOpen = Module.KeyRowOpen;
            bool folded = Folded;
            float barTop = folded ? compactExtra : 650;
            float y = barTop + 26;
            bool earring = MagicSlots.Has(Slot.Earring);
            // The lantern counts when its slot is enabled or already shows an item, and it needs a
            // second line in the utility bar.
            bool lantern = Player.m_localPlayer && (State.Enabled(Player.m_localPlayer, Slot.BeltLantern) || State.Shown(Player.m_localPlayer, Slot.BeltLantern) != null);
            bool ballistaOn = Ballista.On;

            float ammoY = ammoOpen ? y : -1;
            // Folded with the ballista on, the ammo bar needs a second line for the siege cells,
            // so it takes 134 instead of 76.
            if (ammoOpen) y += folded && ballistaOn ? 134 : 76;   // sheath plus magazine, or one bar
            float utilityY = utilityOpen ? y : -1;
            if (utilityOpen) y += lantern || (folded && earring) ? 134 : 76;
            float keyY = keysOpen ? y : -1;
            if (keysOpen) y += folded ? 134 : 76;

            // The extra bar shows while any row is open; its width follows the fold.
            extra.gameObject.SetActive(ammoOpen || utilityOpen || keysOpen);
            extra.anchoredPosition = new Vector2(0, -barTop);
            extra.sizeDelta = new Vector2(folded ? CompactWidth : 470, y - barTop);

            foreach (var kv in rowOf)
            {
                if (!cells.TryGetValue(kv.Key, out Cell cell)) continue;
                // Bar 1 takes the ammo y, bar 2 the utility y, and anything else the keys y.
                float cy = kv.Value == 1 ? ammoY : kv.Value == 2 ? utilityY : keyY;
                // A bar that has not opened is gone, whether it was folded or not.
                cell.RowHidden = cy < 0;
                if (cy < 0) continue;
                float x = cell.HomeX, cellY = cy;
                // The lantern sits one step below its bar line, at x 72 folded or 30 unfolded.
                if (kv.Key == Slot.BeltLantern) { x = folded ? 72 : 30; cellY = cy + CompactStep; }
                // The siege cells show only while the ballista is on.
                cell.RowHidden |= State.IsSiege(kv.Key) && !ballistaOn;
                if (folded)
                {
                    Slot s = kv.Key;
                    if (s == Slot.Quiver) x = 14;
                    else if (State.IsArrow(s)) x = 14 + CompactStep * (1 + ((int)s - 13));        // beside the quiver
                    else if (s == Slot.UtilityWisp) x = 14;
                    else if (s == Slot.UtilityWishbone) x = 72;
                    else if (s == Slot.Utility) x = 130;
                    else if (s == Slot.Tome) x = 188;
                    else if (s == Slot.Earring) { x = 14; cellY = cy + CompactStep; }      // under the wisp
                    else if (s == Slot.BeltLantern) { x = 72; cellY = cy + CompactStep; }  // under the wishbone
                    else if (s == Slot.SiegeCrossbow) { x = 14; cellY = cy + CompactStep; }
                    else if (s == Slot.BoltMagazine) { x = 72; cellY = cy + CompactStep; }
                    else
                    {
                        // Four per line: slot 41 gives k 6, so x = 14 + 58 × 2 = 130 and y one
                        // step below the bar line.
                        int k = (int)s - 35;     // four to a row
                        x = 14 + CompactStep * (k % 4); cellY = cy + CompactStep * (k / 4);
                    }
                }
                Place(cell, x, cellY);
            }
            // Sits 19 units above the ammo line; while that row is closed Tick hides the label.
            arrowsKey.rectTransform.anchoredPosition = new Vector2(folded ? 66 : 90, -(ammoY - 19));

            // An open bar's button is tinted gold, a closed one white.
            foreach (var pair in new[]{ 
                (ammoButton, ammoOpen), (utilityButton, utilityOpen), (keysButton, keysOpen) }) {
                GameObject obj = pair.Item1;
                bool open = pair.Item2;
                var graphic = obj.GetComponent<Button>().targetGraphic;
                if (graphic != null) graphic.color = open ? new Color(1, 0.82f, 0.45f) : Color.white;
            }
        }

        /// <summary>
        /// Positions are top-down distances, so y is stored negated. Writes happen only when a
        /// coordinate is off by more than half a unit, which avoids dirtying the layout every
        /// frame. The label follows 6 units left and 19 units up.
        /// </summary>
        static void Place(Cell c, float x, float y)
        {
            var at = c.Root;
            if (Mathf.Abs(at.anchoredPosition.x - x) > 0.5f || Mathf.Abs(at.anchoredPosition.y + y) > 0.5f)
                at.anchoredPosition = new Vector2(x, -y);
            if (c.Label != null)
            {
                var r = c.Label.rectTransform;
                if (Mathf.Abs(r.anchoredPosition.x - (x - 6)) > 0.5f || Mathf.Abs(r.anchoredPosition.y + (y - 19)) > 0.5f)
                    r.anchoredPosition = new Vector2(x - 6, -(y - 19));
            }
        }
        /// <summary>
        /// Same half-unit check as Place, for buttons that have no label.
        /// </summary>
        static void PlaceButton(GameObject b, float x, float y)
        {
            var r = (RectTransform)b.transform;
            if (Mathf.Abs(r.anchoredPosition.x - x) > 0.5f || Mathf.Abs(r.anchoredPosition.y + y) > 0.5f)
                r.anchoredPosition = new Vector2(x, -y);
        }

        // Folds on a player's key too, which is why it is public.
        public void SetCompact(bool on)
        {
            // Only stores the flag; Tick sees Folded differ from laidCompact and calls SyncFold on
            // the next frame.
            Module.Compact = on;
            // Appearance cannot be shown folded, so folding leaves it for crafting first.
            if (on && appearance) ShowAppearance(false);
            if (on) settings.gameObject.SetActive(false);
            Module.Log("Equipment window " + (on ? "folded" : "unfolded"));
        }
        // The cells below the figure, repositioned. Their stored homes are the unfolded positions.
        void FoldLower(Player p, int rightSeats, int rings)
        {
            // Example: two right seats and four rings give y = 56 + 140 + 46 + 40 = 282 and bars =
            // max(396, 282) + 26 = 422. Foods go at 422, potions at 498, and with tools off
            // compactHeight is 580.
            float top = ColumnTop;
            for (int k = 0; k < ArmourColumn.Length; k++)
                if (cells.TryGetValue(ArmourColumn[k], out Cell c)) Place(c, c.HomeX, top + 70f * k);

            // With no rings, y is the bottom of the last right seat; with rings it is the bottom
            // of the last line of three rings.
            float y = top + 70f * (rightSeats - 1) + 60;
            if (rings > 0) y = top + 70f * rightSeats + 46f * ((rings - 1) / 3) + 40;
            float bars = Mathf.Max(top + 340f, y) + 26f;           // the utility bar clears the repair button

            for (int k = 0; k < 3; k++)
                if (cells.TryGetValue(Slot.Food0 + k, out Cell c)) Place(c, 14 + CompactStep * k, bars);
            bars += 76;

            for (int k = 0; k < 3; k++)
                if (cells.TryGetValue(Slot.Potion0 + k, out Cell c)) Place(c, 14 + CompactStep * k, bars);

            float top2 = bars;
            // Tools take two lines of four below the potions only while tool cells are on;
            // otherwise the bar buttons follow the potions directly.
            if (Module.ToolCellsOn) {
                bars += 76;
                for (int k = 0; k < 8; k++)
                    if (cells.TryGetValue(Slot.Tool0 + k, out Cell c)) Place(c, 14 + CompactStep * (k % 4), bars + 76f * (k / 4));
                top2 = bars + 76;
            }

            float barsBottom = top2 + 56;                            // after this row or the last open bar
            PlaceButton(ammoButton, 78, barsBottom);
            PlaceButton(utilityButton, 112, barsBottom);
            PlaceButton(keysButton, 146, barsBottom);

            // The folded panel ends 26 units under the bar buttons, and the extra rows start 2
            // units below that.
            compactHeight = barsBottom + 26;
            compactExtra = compactHeight + 2;
        }
        void Unfold()
        {
            // Returns every cell to the home position recorded in AddCell, then puts the bar
            // buttons back at their unfolded spots.
            foreach (var c in cells.Values) Place(c, c.HomeX, c.HomeY);
            PlaceButton(ammoButton, 169, 622);
            PlaceButton(utilityButton, 203, 622);
            PlaceButton(keysButton, 237, 622);
        }
        /// <summary>
        /// Tick calls this when the fold state differs from the last layout or the arrow text does
        /// not match it.
        /// </summary>
        void SyncFold()
        {
            bool folded = Folded;
            // › is shown while folded and ‹ while unfolded.
            if (foldArrow != null) foldArrow.text = folded ? "›" : "‹";   // away from the window when open
            if (foldTip != null)
            { foldTip.m_topic = Words.Get(folded ? "unfold" : "fold");
              foldTip.m_text = Words.Get(folded ? "unfoldTip" : "foldTip"); }
            // Folded, both layer buttons shrink to 78 by 30 and move to the title row at x 80 and
            // 161.
            PlaceLayerButton(craftLayerButton, folded ? 80 : 14, folded ? 8 : 44, folded ? 78 : 219, folded ? 30 : 32);
            PlaceLayerButton(characterLayerButton, folded ? 161 : 238, folded ? 8 : 44, folded ? 78 : 219, folded ? 30 : 32);
            // No window title is drawn when folded.
            if (title != null) title.gameObject.SetActive(!folded);
            // The title is still resized while hidden, so its settings are correct when unfolding
            // shows it again.
            if (title != null)
            {
                var r = title.rectTransform;
                r.anchoredPosition = new Vector2(folded ? 80 : 16, r.anchoredPosition.y);
                r.sizeDelta = new Vector2(folded ? 158 : 438, r.sizeDelta.y);
                title.enableAutoSizing = folded;
                title.fontSizeMin = 13;
                title.fontSizeMax = 22;
                if (!folded) title.fontSize = 22;
                title.textWrappingMode = folded ? TextWrappingModes.NoWrap : TextWrappingModes.Normal;
            }
            if (portraitRect != null)
            {
                // The portrait area follows compactHeight while folded; Tick keeps it updated
                // after FoldLower changes that height.
                portraitRect.sizeDelta = folded ? new Vector2(CompactWidth, compactHeight) : new Vector2(470, 648);
                portrait?.Show(!folded);
            }
            root.sizeDelta = new Vector2(folded ? CompactWidth : 470, 745);
            // Home positions are restored only when leaving a folded layout, not on every call.
            if (!folded && laidCompact) Unfold();
            laidCompact = folded;
        }

        /// <summary>
        /// Sets an absolute position and size and lets the caption auto-size between 9 and 14.
        /// </summary>
        static void PlaceLayerButton(GameObject b, float x, float y, float w, float h)
        {
            var r = (RectTransform)b.transform;
            r.anchoredPosition = new Vector2(x, -y);
            r.sizeDelta = new Vector2(w, h);
            var t = b.GetComponentInChildren<TMP_Text>(true);
            if (t != null) { t.enableAutoSizing = true; t.fontSizeMin = 9; t.fontSizeMax = 14; }
        }

        // Same idea, in the style of Valheim's own tabs.
        GameObject CharTabButton(string text, int index, Action onClick)
        {
            // Copies the crafting tab's look when the GUI has one, else the craft button's. Tab i
            // goes at x 22 + 112i, so 22, 134 and 246.
            Button source = gui.m_tabCraft ? gui.m_tabCraft : gui.m_craftButton;
            var native = new NativeVisual((RectTransform)source.transform, charRoot);
            RectTransform row = native.Root;
            row.name = "Tab " + text; row.pivot = new Vector2(0, 1); row.anchorMin = row.anchorMax = new Vector2(0, 1);
            row.anchoredPosition = new Vector2(22 + index * 112, -12);
            row.sizeDelta = new Vector2(110, 32);
            row.localScale = Vector3.one; row.gameObject.SetActive(true);
            var hint = row.Find("gamepad_hint");
            if (hint != null) hint.gameObject.SetActive(false);
            // The listener goes on the button returned by NativeVisual for the copy.
            native.Button(source).onClick.AddListener(() => onClick());
            foreach (var t in row.GetComponentsInChildren<TMP_Text>(true))
            { t.text = text; t.enabled = true; t.enableAutoSizing = true; t.fontSizeMin = 9; t.fontSizeMax = 15;
              t.textWrappingMode = TextWrappingModes.NoWrap; }
            // Prepares the copy for TabMarks.Mark, which SyncCharTabs calls to show the active
            // tab.
            PassiveTree.UI.CharacterSheet.TabMarks.Prepare(row);
            return row.gameObject;
        }

        /// <summary>
        /// A tab is marked only when the character layer is up and it is the current tab; the layer
        /// buttons are synced as well.
        /// </summary>
        void SyncCharTabs()
        {
            void One(GameObject tab, CharTab t)
            {
                bool on = layer == Layer.Character && charTab == t;
                PassiveTree.UI.CharacterSheet.TabMarks.Mark(tab, on);
            }
            One(appearanceTab, CharTab.Appearance);
            One(skillsTab, CharTab.Skills);
            One(statsTabButton, CharTab.Stats);
            SyncLayerButtons();
        }

        /// <summary>
        /// The active layer button is tinted gold and the other white.
        /// </summary>
        void SyncLayerButtons()
        {
            Color Lit(bool on) => on ? new Color(1f, 0.82f, 0.45f) : Color.white;
            var crafting = craftLayerButton.GetComponent<Button>()?.targetGraphic;
            if (crafting != null) crafting.color = Lit(layer == Layer.Crafting);
            var character = characterLayerButton.GetComponent<Button>()?.targetGraphic;
            if (character != null) character.color = Lit(layer == Layer.Character);
        }

        /// <summary>
        /// Only player choices are saved to Module.CharacterLayer; a switch made by the code, such
        /// as reaching a station, leaves the saved choice alone.
        /// </summary>
        void ShowLayer(Layer l, bool byPlayer)
        {
            if (byPlayer) Module.CharacterLayer = l == Layer.Character;
            layer = l;
            ApplyLayer();
        }

        /// <summary>
        /// Picking a tab always saves the character layer as chosen. Appearance cannot be shown
        /// folded, so it unfolds first.
        /// </summary>
        void ShowCharTab(CharTab t)
        {
            layer = Layer.Character;
            charTab = t;
            Module.CharacterLayer = true;
            if (t == CharTab.Appearance && Folded) SetCompact(false);
            ApplyLayer();
        }

        /// <summary>
        /// Closes settings and clears picks unless on appearance. Boards are shown to match the
        /// tab, the skin grid is rebuilt, and the tab marks are refreshed.
        /// </summary>
        void ApplyLayer()
        {
            settings.gameObject.SetActive(false);
            if (!appearance) pending.Clear();
            boardPanel?.Show(skills);
            statsSheet?.Show(statsTab);
            if (appearance && player && !State.Skinnable(TargetItem()))
            {
                // FirstOrDefault gives the default Slot when no worn item is skinnable, so the
                // check below sets target to 0 in that case.
                Slot first = SkinOrder.FirstOrDefault(s => State.Skinnable(State.Item(player, s)));
                target = State.Skinnable(State.Item(player, first)) ? (int)first : 0;
            }
            // A new layer or tab always starts the skin grid on its first page.
            page = 0;
            RedrawSkins();
            SyncCharTabs();
        }
        /// <summary>
        /// Without tintSource, go gets its own sliced wood image. With it, a clone of the crafting
        /// wood is stretched over go and drawn first, go's own image is made transparent, and the
        /// clone's children are destroyed. Whichever image shows the wood goes into woods for Tick
        /// to tint.
        /// </summary>
        void Wood(GameObject go)
        {
            var img = go.AddComponent<Image>();
            img.sprite = panelSprite;
            img.type = Image.Type.Sliced;
            img.fillCenter = true;
            img.color = new Color(panelColor.r, panelColor.g, panelColor.b, 1);
            if (panelSprite != null) img.pixelsPerUnitMultiplier = panelPixels > 0 ? panelPixels : 1;
            if (tintSource != null)
            {
                img.color = new Color(0, 0, 0, 0);
                var vanilla = UnityEngine.Object.Instantiate(tintSource.gameObject, go.transform, false);
                vanilla.name = "Crafting wood";
                vanilla.SetActive(true);
                foreach (Transform child in vanilla.transform) UnityEngine.Object.Destroy(child.gameObject);
                var gameWood = (RectTransform)vanilla.transform;
                gameWood.anchorMin = Vector2.zero; gameWood.anchorMax = Vector2.one;
                gameWood.pivot = new Vector2(.5f, .5f);
                gameWood.offsetMin = Vector2.zero; gameWood.offsetMax = Vector2.zero;
                gameWood.localScale = Vector3.one;
                gameWood.SetAsFirstSibling();
                var image = vanilla.GetComponent<Image>();
                image.raycastTarget = false;
                woods.Add(image);
                return;
            }
            woods.Add(img);
        }

        /// <summary>
        /// Top-left pivot and anchor, so x and y are distances right and down from the parent's
        /// top-left corner; y is stored negated.
        /// </summary>
        RectTransform Rect(string name, Transform parent, float x, float y, float w, float h)
        {
            var r = new GameObject(name, typeof(RectTransform)).GetComponent<RectTransform>();
            r.SetParent(parent, false);
            r.gameObject.layer = parent.gameObject.layer;
            r.pivot = new Vector2(0, 1);
            r.anchorMin = r.anchorMax = new Vector2(0, 1);
            r.anchoredPosition = new Vector2(x, -y);
            r.sizeDelta = new Vector2(w, h);
            return r;
        }

        /// <summary>
        /// Wraps the text and cuts overflow with an ellipsis. Labels never take raycasts, so they
        /// do not block clicks on cells under them.
        /// </summary>
        TMP_Text Label(Transform parent, string text, float x, float y, float w, float h, float size,
            TextAlignmentOptions align = TextAlignmentOptions.Left)
        {
            TMP_Text t = PassiveTree.UI.UiKit.TextOn(Rect("Label", parent, x, y, w, h).gameObject, font);
            t.fontSize = size; t.text = text; t.alignment = align;
            t.color = new Color(1f, 0.82f, 0.5f); t.raycastTarget = false;
            t.textWrappingMode = TextWrappingModes.Normal;
            t.overflowMode = TextOverflowModes.Ellipsis;
            return t;
        }

        /// <summary>
        /// Copies the craft button's visual through NativeVisual, so buttons look like the game's
        /// own. The title also becomes the object's name.
        /// </summary>
        GameObject Button(Transform parent, string title, float x, float y, float w, float h, Action action)
        {
            var native = new NativeVisual((RectTransform)gui.m_craftButton.transform, parent);
            var row = native.Root;
            row.name = title; row.pivot = new Vector2(0, 1); row.anchorMin = row.anchorMax = new Vector2(0, 1);
            row.anchoredPosition = new Vector2(x, -y);
            row.sizeDelta = new Vector2(w, h);
            // The copied scale would otherwise hide this button.
            row.localScale = Vector3.one;
            row.gameObject.SetActive(true);
            native.Button(gui.m_craftButton).onClick.AddListener(() => action());
            var t = row.GetComponentInChildren<TMP_Text>(true);
            if (t != null) { t.text = title; t.enabled = true; t.fontSize = 14; }
            return row.gameObject;
        }

        /// <summary>
        /// Shows the localised message in the centre of the screen, only while a player is set.
        /// </summary>
        void Say(string key)
        {
            if (player) player.Message(MessageHud.MessageType.Center, Words.Get(key));
        }
        /// <summary>
        /// Each setter writes the config value and then rewrites the settings panel text.
        /// </summary>
        public void SetBackground(bool on)
        {
            portrait.ShowBackground = on; Module.Scenery.Value = on;
            Module.Log("Portrait backdrop " + (on ? "on" : "off"));
            SyncSettings();
        }
        public void SetToolsOnHud(bool on)
        {
            Module.ToolBarOnHud.Value = on; SyncSettings();
        }
        /// <summary>
        /// Turning tool cells off also empties them for the current player.
        /// </summary>
        public void SetToolCells(bool on)
        {
            if (Module.ToolCells != null) Module.ToolCells.Value = on;
            if (!on && player) Module.EmptyToolCells(player);
            Module.Log("Tool slots " + (on ? "on" : "off")); SyncSettings();
        }
        public void SetHudEditing(bool on)
        {
            HudCells.Editing = on; SyncSettings();
        }
        public void SetCameraFollowsHover(bool on)
        {
            if (Module.CameraFollowsHover != null) Module.CameraFollowsHover.Value = on;
            // Turning hover-following off clears both portrait focus targets so the camera stops
            // on the last hovered cell.
            if (!on) { portrait.Focus(null); portrait.FocusBackpack(null); }
            Module.Log("Preview camera follows hover " + (on ? "on" : "off"));
            SyncSettings();
        }
        /// <summary>
        /// Check boxes are drawn as text prefixes, "[x] " or "[  ] ", ahead of the localised label.
        /// </summary>
        void SyncSettings()
        {
            void Text(GameObject button, bool on, string key)
            {
                var t = button ? button.GetComponentInChildren<TMP_Text>(true) : null;
                if (t != null)
                {
                    t.text = (on ? "[x] " : "[  ] ") + Words.Get(key);
                    t.fontSize = 12;
                    t.textWrappingMode = TextWrappingModes.NoWrap;
                    t.overflowMode = TextOverflowModes.Overflow;
                }
            }
            Text(backdropToggle, portrait.ShowBackground, "backdrop");
            Text(toolCellsToggle, Module.ToolCellsOn, "toolCells");
            Text(toolsToggle, Module.ToolBarOnHud.Value, "toolsHud");
            Text(cameraToggle, Module.CameraFollowsHoverOn, "cameraHover");
            if (hudEditIcon != null) hudEditIcon.color = HudCells.Editing
                ? new Color(0.55f, 0.9f, 1f, 1f) : new Color(1f, 0.9f, 0.7f, 0.9f);
        }
        public void ToggleBackground() { SetBackground(!portrait.ShowBackground); }

        public bool SettingsOpen { get { return settings.gameObject.activeSelf; } }

        /// <summary>
        /// Invokes the button's own onClick, so this takes the same path as a mouse click.
        /// </summary>
        public void ToggleSettings() { settingsButton.GetComponent<Button>().onClick.Invoke(); }

        /// <summary>
        /// Clones the player grid's slot prefab and scales it so its width equals size: a 64-wide
        /// prefab at size 50 gets scale 0.78125. The native binding, selection and drop focus are
        /// switched off.
        /// </summary>
        Cell NewCell(string name, float x, float y, float size, Sprite hintSprite)
        {
            GameObject prefab = gui.m_playerGrid.m_elementPrefab;
            GameObject go = UnityEngine.Object.Instantiate(prefab, root, false);
            go.name = name;
            InventoryElement el = go.GetComponent<InventoryElement>();
            var rt = (RectTransform)go.transform;
            rt.pivot = new Vector2(0, 1); rt.anchorMin = rt.anchorMax = new Vector2(0, 1);
            rt.anchoredPosition = new Vector2(x, -y);
            Vector2 native = ((RectTransform)prefab.transform).rect.size;
            rt.localScale = Vector3.one * (size / Mathf.Max(1, native.x));
            go.SetActive(true);
            var binding = go.transform.Find("binding");
            if (binding != null) binding.gameObject.SetActive(false);
            if (el.m_selected != null) el.m_selected.SetActive(false);
            el.m_dropFocus.enabled = false;

            Image baseIcon = el.m_icon;
            // The base icon starts disabled and Paint enables it for items. The hint is a faint 70
            // percent copy centred on the icon, shown only on empty enabled cells.
            baseIcon.enabled = false;
            var hintIcon = new GameObject("Slot hint", typeof(RectTransform)).AddComponent<Image>();
            hintIcon.rectTransform.SetParent(baseIcon.rectTransform.parent, false);
            hintIcon.rectTransform.SetSiblingIndex(baseIcon.rectTransform.GetSiblingIndex());
            hintIcon.rectTransform.pivot = new Vector2(.5f, .5f);
            hintIcon.rectTransform.anchorMin = hintIcon.rectTransform.anchorMax = new Vector2(.5f, .5f);
            hintIcon.rectTransform.position = baseIcon.rectTransform.TransformPoint(
                (Vector3)baseIcon.rectTransform.rect.center);
            hintIcon.rectTransform.sizeDelta = baseIcon.rectTransform.rect.size * .7f;
            hintIcon.sprite = hintSprite;
            hintIcon.preserveAspect = true;
            hintIcon.raycastTarget = false;
            hintIcon.color = new Color(1, 1, 1, .25f);
            hintIcon.enabled = false;

            var cg = go.AddComponent<CanvasGroup>();
            var bg = el.m_button.targetGraphic as Image;
            // BaseColor and FocusColor keep the prefab's colours, because Tick dims and restores
            // the background and drop focus every frame.
            return new Cell { Root = rt, Group = cg, Element = el, Background = bg,
                BaseColor = bg != null ? bg.color : Color.white, Hint = hintIcon,
                Lock = SlotArt.Lock(baseIcon),
                FocusColor = el.m_dropFocus.color,
                Binding = binding != null ? binding.GetComponent<TMP_Text>() : null };
        }

        /// <summary>
        /// Captions show from the start only for storage cells, and tool captions use a smaller
        /// unwrapped font. Hovering focuses the portrait on the slot and leaving clears it.
        /// </summary>
        void AddCell(Slot slot, float x, float y, float size = 64)
        {
            Cell c = NewCell(slot.ToString(), x, y, size, SlotArt.Get(slot));
            c.HomeX = x; c.HomeY = y;
            // The labels are informational, so they take no clicks.
            c.Label = Label(root, Caption(slot), x - 6, y - 19, size + 12, 18, 11, TextAlignmentOptions.Center);
            c.Label.gameObject.SetActive(State.IsStorage(slot));
            if (State.IsTool(slot)) { c.Label.fontSize = 10; c.Label.textWrappingMode = TextWrappingModes.NoWrap; c.Label.overflowMode = TextOverflowModes.Overflow; }
            c.Storage = State.IsStorage(slot);
            c.Worn = EquipRows.IsEquipCell(slot);

            var trig = c.Element.m_button.gameObject.AddComponent<SlotEvents>();
            trig.Click = e => Click(slot, e);
            trig.Enter = () => portrait?.Focus(slot);
            trig.Exit = () => portrait?.Focus(null);
            cells[slot] = c;
        }

        /// <summary>
        /// Shows the number key (column + 1) on the binding text. A click selects the hotbar item
        /// as the appearance target.
        /// </summary>
        void AddHotbarCell(int column, float x, float y, float size)
        {
            Cell c = NewCell("Hotbar " + (column + 1), x, y, size, null);
            if (c.Binding != null) { c.Binding.gameObject.SetActive(true); c.Binding.text = (column + 1).ToString(); }
            c.Element.m_button.gameObject.AddComponent<SlotEvents>().Click = e => Select(HotbarTarget + column);
            c.Root.gameObject.SetActive(false);
            hotbar.Add(c);
        }

        /// <summary>
        /// The icon shows when an item is present and the cell is enabled, storage or worn. It is
        /// grey while being dragged, white when usable, and otherwise 45 percent alpha.
        /// </summary>
        void Paint(Cell cell, ItemDrop.ItemData item, bool enabled, Player p)
        {
            InventoryElement e = cell.Element;
            e.m_icon.enabled = item != null && (enabled || cell.Storage || cell.Worn);
            PassiveTree.UI.SmallItemIcons.Apply(e.m_icon, item);
            if (item != null)
            {
                e.m_icon.sprite = item.GetIcon();
                e.m_icon.color = item == gui.m_dragItem ? Color.grey
                    : enabled && (cell.Storage || item.m_equipped || !cell.Worn)
                        ? Color.white : new Color(1f, 1f, 1f, .45f);
            }

            // The durability bar appears only for damaged items that use durability.
            bool damaged = item != null && item.m_shared.m_useDurability
                && item.m_durability < item.GetMaxDurability();
            e.m_durability.gameObject.SetActive(damaged);
            if (damaged)
            {
                if (item.m_durability <= 0f)
                {
                    // a broken item should look more dramatic than a 0% durability bar
                    e.m_durability.SetValue(1f);
                    // A broken item flashes red five times a second (sin of time × 10).
                    e.m_durability.SetColor(Mathf.Sin(Time.time * 10f) > 0f
                        ? Color.red : new Color(0, 0, 0, 0));
                }
                else
                {
                    e.m_durability.SetValue(item.GetDurabilityPercentage());
                    e.m_durability.ResetColor();
                }
            }
            e.m_equiped.enabled = item != null && item.m_equipped;
            e.m_queued.enabled = item != null && p.IsEquipActionQueued(item);
            e.m_noteleport.enabled = item != null && !item.m_shared.m_teleportable
                && !ZoneSystem.instance.GetGlobalKey(GlobalKeys.TeleportAll);
            e.m_food.enabled = false;
            e.m_quality.enabled = item != null && item.m_shared.m_maxQuality > 1;
            if (e.m_quality.enabled) e.m_quality.text = item.m_quality.ToString();
            e.m_amount.enabled = item != null && item.m_shared.m_maxStackSize > 1;
            // Stack and max stack are packed into one long, stack in the high 32 bits. A stack of
            // 30 out of 50 gives (30 << 32) | 50, and the text is rebuilt only when this key
            // changes.
            long amountKey = item != null && item.m_shared.m_maxStackSize > 1
                ? ((long)item.m_stack << 32) | (uint)item.m_shared.m_maxStackSize : -1;
            if (amountKey != cell.AmountKey)
            {
                cell.AmountKey = amountKey;
                e.m_amount.text = amountKey >= 0 ? item.m_stack + "/" + item.m_shared.m_maxStackSize : "";
            }
            // Allocates a whole new window, so only where the item in the slot has changed.
            if (item != null && e.m_tooltip && cell.TooltipFor != item)
            {
                gui.m_playerGrid.CreateItemTooltip(item, e.m_tooltip);
                cell.TooltipFor = item;
            }
            // Popup still shows what was last hovered.
            if (item == null && e.m_tooltip)
            {
                e.m_tooltip.Set("", "", null, default(Vector2));
                cell.TooltipFor = null;
            }
            // A failure while dressing the slot is logged, so the hint and badge below are still
            // updated.
            try { PassiveTree.UI.InventorySlotSkin.Dress(e, item); }
            catch (Exception ex) { Module.Log("dress: " + ex.Message); }
            TransmogBadge.Sync(e, item);
            // The slot hint shows only on an empty enabled cell that has a hint sprite.
            if (cell.Hint != null) cell.Hint.enabled = item == null && enabled && cell.Hint.sprite != null;
        }

        /// <summary>
        /// Food, potion and tool captions read the key binding at the slot's offset in its group;
        /// arrows are numbered from 1; any other slot has no caption.
        /// </summary>
        string Caption(Slot slot)
        {
            if (State.IsFood(slot)) return Keys.Format(Module.FoodKeys[(int)slot - (int)Slot.Food0].Value);
            if (State.IsPotion(slot))
                return Module.PotionKeys == null ? "" : Keys.Format(Module.PotionKeys[(int)slot - (int)Slot.Potion0].Value);
            if (State.IsTool(slot)) return Keys.Format(Module.ToolKeys[(int)slot - (int)Slot.Tool0].Value);
            if (State.IsArrow(slot)) return ((int)slot - (int)Slot.Arrow0 + 1).ToString();
            return "";
        }

        /// <summary>
        /// Checked in order: busy player, appearance selection, magazine, item sharing, right
        /// click, Ctrl transfer to a container, dropping a dragged item, picking the item up. Each
        /// handled case returns.
        /// </summary>
        void Click(Slot slot, PointerEventData e)
        {
            if (!player || player.IsDead() || player.IsTeleporting() || player.InAttack()) return;

            // On the appearance tab a click only selects the slot as the target; storage cells
            // ignore it.
            if (appearance) { if (!State.IsStorage(slot)) Select((int)slot); return; }

            // The magazine is a synthetic display and an appearance choice picks a worn item, so
            // neither goes through the swap below.
            if (slot == Slot.BoltMagazine) { ClickMagazine(e); return; }

            // Sharing works anywhere a cell is worn or carried, which is why it runs before the drag
            // handling rather than inside it.
            if (e.button == PointerEventData.InputButton.Left && PassiveTree.UI.ItemLinks.Combo)
            { ItemDrop.ItemData shown = State.Shown(player, slot); if (shown != null) { PassiveTree.UI.ItemLinks.Share(shown); return; } }

            // Right click equips an unequipped item on a worn cell other than a ring, clears a
            // worn cell or the quiver, or uses the item of an enabled storage cell.
            if (e.button == PointerEventData.InputButton.Right)
            {
                ItemDrop.ItemData item = State.Shown(player, slot);
                if (item == null) return;
                if (EquipRows.IsEquipCell(slot) && !player.IsItemEquiped(item) && !State.IsRing(slot))
                    player.UseItem(player.GetInventory(), item, true);
                else if (EquipRows.IsEquipCell(slot) || slot == Slot.Quiver)
                    State.Clear(player, slot);
                else if (State.Enabled(player, slot))
                    player.UseItem(player.GetInventory(), item, true);
                return;
            }
            if (e.button != PointerEventData.InputButton.Left) return;

            // Ctrl-click with nothing dragged unequips the item and moves it into the open
            // container; quest items stay put.
            if (gui.m_dragItem == null && gui.m_currentContainer != null
                && (Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl)))
            {
                ItemDrop.ItemData worn = State.Item(player, slot);
                if (worn == null || worn.m_shared.m_questItem) return;
                player.RemoveEquipAction(worn);
                player.UnequipItem(worn, true);
                gui.m_currentContainer.GetInventory().MoveItemToThis(player.GetInventory(), worn);
                gui.m_moveItemEffects.Create(gui.transform.position, Quaternion.identity);
                return;
            }

            // Drops are accepted only from the player's inventory or the open container; the
            // container path also passes the dragged amount.
            if (gui.m_dragItem != null)
            {
                Inventory from = gui.m_dragInventory;
                bool crate = from != null && gui.m_currentContainer != null
                    && from == gui.m_currentContainer.GetInventory();
                if (from != player.GetInventory() && !crate) { Say("inventoryOnly"); return; }
                bool done = crate
                    ? State.AssignFrom(player, slot, from, gui.m_dragItem, gui.m_dragAmount)
                    : State.Assign(player, slot, gui.m_dragItem);
                if (done)
                {
                    // A successful drop ends the drag; a refused one leaves it and shows the
                    // invalid message.
                    gui.SetupDragItem(null, null, 1);
                    if (crate) gui.m_moveItemEffects.Create(gui.transform.position, Quaternion.identity);
                }
                else Say("invalid");
            }
            else
            {
                // With nothing dragged, the shown item is picked up as a whole stack.
                ItemDrop.ItemData item = State.Shown(player, slot);
                if (item != null) gui.SetupDragItem(item, player.GetInventory(), item.m_stack);
            }
        }

        // The live magazine, painted as a worn cell. Its tooltip is rebuilt only when the magazine
        // changes.
        void PaintMagazine(Cell cell, Player p, bool enabled)
        {
            // newItem is read before Paint, because Paint updates TooltipFor. The amount shows the
            // active count, and AmountKey is reset so the next normal Paint rewrites the text.
            InventoryElement e = cell.Element;
            ItemDrop.ItemData display = BallistaMagazine.Display(p);
            bool newItem = cell.TooltipFor != display;
            Paint(cell, display, enabled, p);
            int have = display != null ? BallistaMagazine.ActiveCount(p) : 0;
            e.m_amount.enabled = display != null;
            if (display != null && e.m_amount.text != have.ToString()) e.m_amount.text = have.ToString();
            cell.AmountKey = long.MinValue;

            // The magazine tooltip is rebuilt only when BallistaMagazine.Revision changes, and it
            // overwrites the item tooltip Paint created.
            int revision = BallistaMagazine.Revision;
            if (magazineShown != revision) { magazineShown = revision; magazineTip = BallistaMagazine.Tooltip(p); newItem = true; }
            if (e.m_tooltip && (newItem || display == null))
                e.m_tooltip.Set(Words.Get("BoltMagazine"), magazineTip);
        }

        int magazineShown = -1;
        string magazineTip = "";

        // Right-click cycles the active sack; a left click loads what is dragged or takes bolts out.
        void ClickMagazine(PointerEventData e)
        {
            // Nothing happens while the ballista is off.
            if (!Ballista.On) return;
            if (e.button == PointerEventData.InputButton.Right) { BallistaMagazine.CycleActive(player); return; }
            if (e.button != PointerEventData.InputButton.Left) return;

            if (gui.m_dragItem != null)
            {
                if (gui.m_dragInventory != player.GetInventory()) { Say("inventoryOnly"); return; }
                if (BallistaMagazine.Deposit(player, gui.m_dragItem, gui.m_dragAmount) > 0)
                {
                    gui.SetupDragItem(null, null, 1);
                    gui.m_moveItemEffects.Create(gui.transform.position, Quaternion.identity);
                }
                else Say("invalid");
                return;
            }
            // Holding Shift withdraws the whole load, otherwise a smaller amount; the move effect
            // plays only when something was withdrawn.
            bool whole = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
            if (BallistaMagazine.Withdraw(player, whole) > 0)
                gui.m_moveItemEffects.Create(gui.transform.position, Quaternion.identity);
        }

        // The slots a look can be picked for.
        static bool AppearanceCell(Slot slot)
        {
            // Slot values 0 to 3 plus Belt, Trinket and Quiver are the cells shown on the
            // appearance tab.
            return (int)slot <= 3 || slot == Slot.Belt || slot == Slot.Trinket || slot == Slot.Quiver;
        }

        /// <summary>
        /// player is set first because TargetItem, Click and Say read it. Layout runs before
        /// LayoutRows, then each cell is shown, placed and painted, the hotbar follows, then the
        /// wood tint and the portrait.
        /// </summary>
        public void Tick(Player p)
        {
            // A seat counts as taken when its slot is enabled or already holds an item.
            bool Seat0(Slot s) => State.Enabled(p, s) || EquipRows.At(p, s) != null;
            bool Seat(Slot s) => State.Enabled(p, s) || EquipRows.At(p, s) != null;

            player = p;
            // Captions are rewritten at most once a second, and always on the opening frame.
            bool captions = Time.unscaledTime >= captionsAt;   // numbers once a second is plenty
            if (captions) captionsAt = Time.unscaledTime + 1f;
            // Any crafting station, the hall map shop, a claimed hall map window or the anvil view
            // counts as a station.
            bool atStation = p.GetCurrentCraftingStation() != null
                || PassiveTree.Encounters.HallMaps.HallMapShopWindow.Source != null
                || PassiveTree.Encounters.HallMaps.HallMapWindow.Claimed
                || PassiveTree.RunicCraft.Anvil.Viewing(gui.m_currentContainer);
            // On the first Tick after opening, the saved layer comes back unless the player is at
            // a station, and the saved tab is clamped to 0 to 2.
            if (!open)
            {
                open = true;
                captions = true;
                backdrop.gameObject.SetActive(true);
                root.gameObject.SetActive(true);
                layer = atStation || !Module.CharacterLayer ? Layer.Crafting : Layer.Character;
                charTab = (CharTab)Mathf.Clamp(Module.CharacterTab, 0, 2);
                ApplyLayer();
            }
            // Stepping up to a station is a crafting decision, so the crafting page takes over.
            if (atStation && !wasAtStation && layer != Layer.Crafting) ShowLayer(Layer.Crafting, false);
            // Tracking the previous frame means the crafting layer is forced only once per
            // arrival, so the player can switch back while staying at the station.
            wasAtStation = atStation;

            bool folded = Folded;
            if (folded != laidCompact || (foldArrow != null && foldArrow.text != (folded ? "›" : "‹"))) SyncFold();
            boardPanel?.Tick(p);
            if (statsTab) statsSheet?.Tick(p);

            if (folded)
            {
                if (appearance) ShowAppearance(false);
                // The first trinket seat always counts; each extra trinket and the lit hand add
                // one when taken. Only the first six ring offsets are counted for the folded
                // height.
                int seats = 1 + (Seat0(Slot.Trinket2) ? 1 : 0) + (Seat0(Slot.Trinket3) ? 1 : 0) + (Seat0(Slot.TrinketHand) ? 1 : 0);
                int rings = 0;
                for (Slot s = Slot.Ring0; (int)s <= 57; s++) if (s - Slot.Ring0 < 6 && Seat0(s)) rings++;
                FoldLower(p, seats, rings);
                // FoldLower has just changed compactHeight, so the portrait area is resized again
                // here.
                if (portraitRect != null) portraitRect.sizeDelta = new Vector2(CompactWidth, compactHeight);
            }
            Layout();
            ItemDrop.ItemData dragged = gui.m_dragItem;
            LayoutRows();

            foreach (KeyValuePair<Slot, Cell> kv in cells)
            {
                Slot slot = kv.Key; Cell cell = kv.Value;
                ItemDrop.ItemData item = State.Shown(p, slot);
                bool enabled = State.Enabled(p, slot);

                // A cell shows when the tab allows it (appearance keeps only look cells, and the
                // quiver only if skinnable), its row is open, tools are on, and gated extra cells
                // are seated and not on appearance.
                bool show = (!appearance || (AppearanceCell(slot) && (slot != Slot.Quiver || State.Skinnable(item))))
                    && !cell.RowHidden
                    && (slot != Slot.BeltLantern || !appearance && Seat(slot))
                    && (!State.IsTool(slot) || Module.ToolCellsOn)
                    && (!MagicSlots.IsCell(slot) || !appearance && (MagicSlots.Has(slot) || EquipRows.At(p, slot) != null))
                    && (!State.IsExtraTrinket(slot) || !appearance && Seat(slot))
                    && (!State.IsRing(slot) || !appearance && slot - Slot.Ring0 < 6 && Seat(slot));
                // Each extra trinket takes the next seat under those already taken, so the lit hand
                // lands under whichever of the three is fitted.
                int seatsTaken = 1 + (Seat(Slot.Trinket2) ? 1 : 0) + (Seat(Slot.Trinket3) ? 1 : 0);
                // The right column sits at x 170 folded and 390 unfolded.
                float right = folded ? CompactRight : 390;
                float column = ColumnTop;
                if (slot == Slot.Trinket) Place(cell, right, column);
                // Trinket2 takes seat 1, Trinket3 seat 2 only when Trinket2 is seated, and the
                // hand the next free seat. With Trinket3 but no Trinket2, Trinket3 is at +70 and
                // the hand at +140.
                if (State.IsExtraTrinket(slot) && show)
                    Place(cell, right, column + 70f * (slot == Slot.Trinket3 ? (Seat(Slot.Trinket2) ? 2 : 1)
                        : slot == Slot.Trinket2 ? 1 : seatsTaken));
                // Rings fill three per line leftwards from right + 20 below the taken seats: ring
                // 4 with two seats and the hand goes at column + 210 + 46, x right + 20 - 46.
                if (State.IsRing(slot))
                {
                    int n = slot - Slot.Ring0;
                    float ry = column + 70f * (seatsTaken + (Seat(Slot.TrinketHand) ? 1 : 0)) + 46f * (n / 3);
                    float rx = right + 20 - 46f * (n % 3);
                    var rr = (RectTransform)cell.Root.transform; var lr = (RectTransform)cell.Label.transform;
                    if (Mathf.Abs(rr.anchoredPosition.y + ry) > .5f || Mathf.Abs(rr.anchoredPosition.x - rx) > .5f)
                        rr.anchoredPosition = new Vector2(rx, -ry);
                    if (Mathf.Abs(lr.anchoredPosition.y + ry - 19) > .5f || Mathf.Abs(lr.anchoredPosition.x - rx + 6) > .5f)
                        lr.anchoredPosition = new Vector2(rx - 6, -(ry - 19));
                }
                // Captions show only on visible storage cells; arrow, food and potion captions
                // also need the slot to be enabled.
                cell.Root.gameObject.SetActive(show);
                cell.Label.gameObject.SetActive(show && State.IsStorage(slot)
                    && (!State.IsArrow(slot) && !State.IsFood(slot) && !State.IsPotion(slot) || enabled));
                if (!show) continue;

                // A cell is dimmed and loses its drop highlight while something it cannot take is
                // dragged; with nothing dragged, or on appearance, every cell counts as
                // acceptable.
                bool acceptable = appearance || dragged == null || (enabled && State.Accepts(slot, dragged));
                if (cell.Background != null)
                    cell.Background.color = enabled && acceptable
                        ? cell.BaseColor : cell.BaseColor * new Color(.45f, .45f, .45f, .55f);
                cell.Element.m_dropFocus.enabled = !appearance && dragged != null && acceptable;
                cell.Element.m_dropFocus.color = cell.FocusColor;
                cell.Group.alpha = acceptable ? 1 : .45f;

                // The magazine is not an item, it is what the wielded ballista has left in it.
                if (slot == Slot.BoltMagazine) PaintMagazine(cell, p, enabled);
                else Paint(cell, item, enabled, p);
                // The lock shows on disabled food, arrow, potion, extra trinket and ring cells.
                if (cell.Lock != null)
                    cell.Lock.enabled = !enabled && (State.IsFood(slot) || State.IsArrow(slot)
                        || State.IsPotion(slot) || State.IsExtraTrinket(slot) || State.IsRing(slot));

                GameObject picked = cell.Element.m_selected;
                if (picked != null) picked.SetActive(appearance && target == (int)slot);
                if (captions) cell.Label.text = Caption(slot);
                // Runs after the background colour is set, so the arrow stack in use keeps its
                // gold highlight.
                if (State.IsArrow(slot) && item != null && p.GetAmmoItem() == item
                    && cell.Background != null)
                    cell.Background.color = new Color(.65f, .51f, .2f);
            }

            // Hotbar cells show only on appearance, reading row 0 of the inventory; items with no
            // looks fade to 35 percent.
            Inventory inv = p.GetInventory();
            for (int k = 0; k < hotbar.Count; k++)
            {
                Cell cell = hotbar[k];
                cell.Root.gameObject.SetActive(appearance);
                if (!appearance) continue;
                ItemDrop.ItemData item = inv.GetItemAt(k, 0);
                bool skinnable = State.Skinnable(item);
                cell.Group.alpha = item == null || skinnable ? 1 : .35f;
                Paint(cell, item, true, p);
                GameObject picked = cell.Element.m_selected;
                if (picked != null) picked.SetActive(target == HotbarTarget + k);
            }
            arrowsKey.gameObject.SetActive(!appearance && Module.AmmoRowOpen && State.ArrowCount(p) > 0);

            // The skin grid is rebuilt when the State revision or the target's prefab differs from
            // the last build.
            string targetPrefab = State.Prefab(TargetItem());
            if (appearance)
            {
                if (renderedRevision != State.Revision || renderedItem != targetPrefab) RedrawSkins();
            }
            // The wood follows the crafting panel's tint.
            if (tintSource != null) foreach (var image in woods)
            {
                // Each frame copies the crafting wood's colour at full alpha and its material onto
                // every wood image.
                if (!image) continue;
                Color vanilla = tintSource.color;
                image.color = new Color(vanilla.r, vanilla.g, vanilla.b, 1f);
                if (image.material != tintSource.material) image.material = tintSource.material;
            }

            purse?.Tick(p);
            // Folded, the portrait is hidden and not ticked.
            if (folded) { portrait.Hide(); portrait.Show(false); }
            else { portrait.Show(true); portrait.Tick(p); }
        }

        /// <summary>
        /// The gap and scale from the last Layout, kept for inspection.
        /// </summary>
        public float LastGap { get; private set; }
        public float LastScale { get; private set; }
        /// <summary>
        /// Shared corner buffer for BackpackRight and TestEdges, so measuring allocates nothing.
        /// </summary>
        readonly Vector3[] edgeCorners = new Vector3[4];

        // The rightmost edge of the backpack panel with its widgets. Valheim lets its panels sit
        // anywhere, so the edge is measured rather than trusted to anchored offsets.
        float BackpackRight(RectTransform space)
        {
            // Takes the largest x of the player panel and the armour and weight widgets' parents
            // in space's units; with none active it falls back to the left edge of space.
            float right = float.MinValue;
            void Take(RectTransform rt)
            {
                if (!rt || !rt.gameObject.activeInHierarchy) return;
                rt.GetWorldCorners(edgeCorners);
                for (int k = 0; k < 4; k++)
                    right = Mathf.Max(right, space.InverseTransformPoint(edgeCorners[k]).x);
            }
            Take(gui.m_player);
            if (gui.m_armor) Take(gui.m_armor.transform.parent as RectTransform);
            if (gui.m_weight) Take(gui.m_weight.transform.parent as RectTransform);
            return right == float.MinValue ? space.rect.xMin : right;
        }

        // Geometry probe for the tests: where the backpack ends and where my panel sits, in the
        // canvas' own units.
        public (float edge, float left) TestEdges()
        {
            // Returns zeros when root is gone or has no RectTransform parent.
            var space = root ? root.parent as RectTransform : null;
            if (space == null) return (0, 0);
            root.GetWorldCorners(edgeCorners);
            float left = space.InverseTransformPoint(edgeCorners[0]).x;
            return (BackpackRight(space), left);
        }

        public void TestLayout() => Layout();

        internal RectTransform TestRepair => repairTop;
        internal System.Collections.Generic.IEnumerable<RectTransform> TestRepairParts()
        {
            foreach (var part in repairParts) if (part.Item1) yield return part.Item1;
        }
        internal System.Collections.Generic.IEnumerable<RectTransform> TestCellRects()
        {
            foreach (var cell in cells.Values) if (cell?.Root) yield return cell.Root;
        }
        internal RectTransform TestRoot => root;

        /// <summary>
        /// Measures the crafting panel in the parent's units and scales to fit it: a 494 by 672
        /// panel gives scale 1. If the gap to the backpack is 300, the 470-wide design shrinks to
        /// max(0.45, 300/470) ≈ 0.64. The panel is then placed to the left of the crafting panel.
        /// </summary>
        void Layout()
        {
            if (!root || !gui) return;
            var space = root.parent as RectTransform;
            if (space == null) return;

            gui.m_crafting.GetWorldCorners(craftCorners);
            Vector2 a = space.InverseTransformPoint(craftCorners[0]);
            Vector2 c = space.InverseTransformPoint(craftCorners[2]);
            float fullWidth = Mathf.Abs(c.x - a.x);
            float fullHeight = Mathf.Abs(c.y - a.y);
            // A collapsed crafting panel leaves the last layout in place.
            if (fullWidth < 1 || fullHeight < 1) return;

            // When folded, the window drops the paper-doll body and shows just the armour column.
            // Both layers lay out against the same height.
            bool folded = Folded;
            float designWidth = folded ? CompactWidth : 470f;
            float designHeight = folded ? compactHeight : 648f;
            float rowScale = Mathf.Max(.1f, Mathf.Min((fullWidth - 24) / 470f, (fullHeight - 24) / 648f));
            if (folded) rowScale = Mathf.Max(.1f, Mathf.Min(rowScale, (fullHeight - 24) / designHeight));
            float backpackRight = BackpackRight(space);
            float gap = a.x - backpackRight - 24;
            // The scale shrinks only when the backpack leaves a positive gap and the design does
            // not fit it, never below 0.45.
            if (gap > 0 && designWidth * rowScale > gap) rowScale = Mathf.Max(.45f, gap / designWidth);

            LastGap = gap; LastScale = rowScale;
            float designedWidth = designWidth * rowScale;
            float panelWidth = designedWidth + 24;
            bool crafting = layer == Layer.Crafting;
            // The crafting panel is visible only on the crafting layer, so the character views
            // draw over its space.
            if (gui.m_crafting.gameObject.activeSelf != crafting) gui.m_crafting.gameObject.SetActive(crafting);
            bool character = !crafting;
            if (charRoot.gameObject.activeSelf != character) charRoot.gameObject.SetActive(character);
            skinRoot.gameObject.SetActive(appearance);
            if (boardPanel != null && boardPanel.Shown != skills) boardPanel.Show(skills);

            // Leaves a little air between the backpack panel and mine, whatever Valheim did with
            // its own limbs.
            float top = a.x - designedWidth - 12;
            // Centres the design height on the crafting panel's height.
            float bottom = c.y - (fullHeight - designHeight * rowScale) * 0.5f;
            root.localScale = Vector3.one * rowScale;
            // root is anchored at its parent's top-left, so the measured point is shifted by the
            // parent's xMin and yMax.
            root.anchoredPosition = new Vector2(top - space.rect.xMin, bottom - space.rect.yMax);
            // The backdrop covers this panel plus the crafting panel, and is divided by the scale
            // because it lives inside the scaled root.
            backdrop.sizeDelta = new Vector2(fullWidth + panelWidth, fullHeight) / rowScale;
            backdrop.anchoredPosition = new Vector2(a.x - panelWidth - top, c.y - bottom) / rowScale;
            if (underlay != null)
            {
                underlay.anchoredPosition = backdrop.anchoredPosition + new Vector2(6, -6);
                underlay.sizeDelta = backdrop.sizeDelta - new Vector2(12, 12);
            }

            // The crafting panel's top-left in root's local units. The tab row takes 52 units
            // there, and the skin grid, board and stats sheet fill the rest.
            Vector2 panelTop = new Vector2(a.x - top, c.y - bottom) / rowScale;
            Vector2 panelFull = new Vector2(fullWidth, fullHeight) / rowScale;
            charRoot.anchoredPosition = panelTop;
            charRoot.sizeDelta = new Vector2(panelFull.x, 52);
            if (charBorder) charBorder.sizeDelta = new Vector2(panelFull.x - 44, 2);

            Vector2 skinTop = panelTop + new Vector2(0, -52);
            Vector2 skinSize = new Vector2(panelFull.x, panelFull.y - 52);
            skinRoot.anchoredPosition = skinTop;
            skinRoot.sizeDelta = skinSize;
            if (appearance && (skinSize - this.skinSize).sqrMagnitude > 4)
            { this.skinSize = skinSize; RedrawSkins(); }
            boardPanel?.Fit(skinTop, skinSize);
            statsSheet?.Fit(skinTop, skinSize);
            // The repair button is refitted on every Layout to the current panel width.
            PlaceRepair(folded ? CompactWidth : 470);
        }

        // --- the repair button, at the panel's top right ----------------------------------------
        //
        // The crafting panel keeps its own arrangement (it reads best where Valheim put it) and the
        // repair button sits in the top right corner of this panel.

        RectTransform repairTop;
        bool repairMoved;
        /// <summary>
        /// Each moved repair part with its original anchored position and scale, captured once so
        /// RestoreRepair can put them back.
        /// </summary>
        readonly System.Collections.Generic.List<(RectTransform, Vector2 position, Vector3 scale)> repairParts
            = new System.Collections.Generic.List<(RectTransform, Vector2, Vector3)>();
        /// <summary>
        /// Target height for the repair parts, in root's local units.
        /// </summary>
        const float RepairSide = 40f;

        // The root above the crafting panel. The repair button can be under an extra wrapper while
        // one of Valheim's repair stations is open, so its area is fitted as a whole rather than
        // moving only the immediate child and leaving its border outside.
        RectTransform TopOf(Transform t)
        {
            while (t && t.parent && t.parent != gui.m_crafting) t = t.parent;
            // Returns the ancestor that is a direct child of the crafting panel, or null when the
            // transform is not under it.
            return t && t.parent == gui.m_crafting ? t as RectTransform : null;
        }

        /// <summary>
        /// The first call collects the parts. Each call then restores them, measures their combined
        /// world bounds, scales them so the bounds are 40 units tall in root's space, and moves
        /// them so the bounds' top-right lands 10 units in from the panel's right edge and 6 down.
        /// </summary>
        void PlaceRepair(float designWidth)
        {
            if (!repairTop)
            {
                repairTop = TopOf(gui.m_repairButton ? (Transform)gui.m_repairButton.transform : null);
                if (!repairTop) return;
                float square = Mathf.Max(repairTop.rect.width, repairTop.rect.height);
                foreach (Transform candidate in new Transform[]
                {
                    gui.m_repairButton ? (Transform)gui.m_repairButton.transform : null,
                    gui.m_repairPanel, gui.m_repairPanelSelection,
                    gui.m_repairButtonGlow ? (Transform)gui.m_repairButtonGlow.transform : null,
                })
                {
                    var top = TopOf(candidate);
                    // When a part's top ancestor is over three times the button's size, the part
                    // itself is moved instead of the whole ancestor; parts already listed or
                    // nested in a listed part are skipped.
                    if (top && Mathf.Max(top.rect.width, top.rect.height) > square * 3f) top = candidate as RectTransform;
                    if (!top || repairParts.Exists(x => x.Item1 == top) || repairParts.Exists(x => top.IsChildOf(x.Item1))) continue;
                    repairParts.Add((top, top.anchoredPosition, top.localScale));
                }
            }
            // Measuring the untouched arrangement keeps the scale from being computed against the
            // parts already moved on a previous frame.
            RestoreRepair();

            Rect bounds = WorldRect(repairParts[0].Item1);
            foreach (var part in repairParts)
            {
                Rect rect = WorldRect(part.Item1);
                bounds = UnityEngine.Rect.MinMaxRect(Mathf.Min(bounds.xMin, rect.xMin), Mathf.Min(bounds.yMin, rect.yMin),
                    Mathf.Max(bounds.xMax, rect.xMax), Mathf.Max(bounds.yMax, rect.yMax));
            }
            if (bounds.height < 0.01f) return;
            // With root's world y scale of 1 and bounds 80 tall, the scale is 0.5, so each part
            // halves around the bounds' top-right.
            float scale = RepairSide * root.lossyScale.y / bounds.height;
            Vector3 panelTopRight = root.TransformPoint(new Vector3(designWidth - 10, -6, 0));
            Vector3 pivot = new Vector3(bounds.xMax, bounds.yMax, panelTopRight.z);
            foreach (var part in repairParts)
            {
                RectTransform top = part.Item1;
                // Each part keeps its offset from the shared pivot, scaled, so the group keeps its
                // shape.
                Vector3 offset = top.position - pivot;
                top.localScale = part.Item3 * scale;
                top.position = panelTopRight + offset * scale;
            }
            repairMoved = true;
        }

        /// <summary>
        /// Allocates a new corner array on each call and returns the axis-aligned world box.
        /// </summary>
        static Rect WorldRect(RectTransform rt)
        {
            Vector3[] corners = new Vector3[4];
            rt.GetWorldCorners(corners);
            return UnityEngine.Rect.MinMaxRect(Mathf.Min(corners[0].x, corners[2].x), Mathf.Min(corners[0].y, corners[2].y),
                Mathf.Max(corners[0].x, corners[2].x), Mathf.Max(corners[0].y, corners[2].y));
        }

        /// <summary>
        /// Puts every part back and clears the moved flag; Hide and PlaceRepair both rely on it.
        /// </summary>
        void RestoreRepair()
        {
            foreach (var part in repairParts) if (part.Item1)
            { part.Item1.anchoredPosition = part.Item2; part.Item1.localScale = part.Item3; }
            repairMoved = false;
        }

        // --- appearance picking --------------------------------------------------------

        ItemDrop.ItemData TargetItem()
        {
            // Hotbar targets read row 0 of the inventory; slot targets read the worn item.
            if (!player || target < 0) return null;
            if (target >= HotbarTarget)
                return player.GetInventory().GetItemAt(target - HotbarTarget, 0);
            return State.Item(player, (Slot)target);
        }

        /// <summary>
        /// Only equipment slots can offer the hide option; hotbar targets cannot.
        /// </summary>
        bool TargetCanHide { get { return target >= 0 && target < HotbarTarget && State.CanHide((Slot)target); } }

        /// <summary>
        /// A new target starts on the first page of looks.
        /// </summary>
        void Select(int t) { target = t; page = 0; RedrawSkins(); }

        // The tutorial clicks cells through here so it follows whatever the layout is today.
        public void SelectHotbar(int column) { Select(HotbarTarget + column); }

        // Reported state for the tutorial: is this cell locked, flagged, and is its icon visible.
        public (bool locked, bool labelled, bool hinted, bool focused) TestLook(Slot slot)
        {
            // A missing slot reports all false. focused is true whenever Tick has changed the
            // background from its base colour.
            if (!cells.TryGetValue(slot, out Cell c))
                return (false, false, false, false);
            bool focused = c.Background != null && c.Background.color != c.BaseColor;
            return (c.Lock != null && c.Lock.enabled, c.Label != null && c.Label.gameObject.activeSelf,
                c.Hint != null && c.Hint.enabled, focused);
        }

        // Drives the real click path for one cell, so a drag that began outside and ended on an
        // equipment slot is handled exactly as a mouse click would be.
        public void TestDrop(Slot slot)
        {
            // The event carries only the button, so it reaches the left-button drop path.
            Click(slot, new PointerEventData(EventSystem.current) { button = PointerEventData.InputButton.Left });
        }

        // The skill tree's tab and a returning player's saved choice both land here.
        public void ShowSkills(bool on) { if (on) ShowCharTab(CharTab.Skills); else if (skills) ShowLayer(Layer.Crafting, false); }
        /// <summary>
        /// ShowSkills(false) and ShowAppearance(false) fall back to crafting only when that tab is
        /// showing.
        /// </summary>
        public bool SkillsShown { get { return skills; } }
        public void ShowAppearance(bool on) { if (on) ShowCharTab(CharTab.Appearance); else if (appearance) ShowLayer(Layer.Crafting, false); }
        internal void ShowStats() { ShowCharTab(CharTab.Stats); }
        internal bool StatsShown { get { return statsTab; } }

        /// <summary>
        /// Null for no target or a hotbar target.
        /// </summary>
        public Slot? Selected { get { return target < 0 || target >= HotbarTarget ? (Slot?)null : (Slot)target; } }
        public int PendingCount { get { return pending.Count; } }
        /// <summary>
        /// Text fingerprint of scale, position and the helmet cell's world position; it reads the
        /// Helmet cell directly, which the constructor always creates.
        /// </summary>
        public string LayoutSignature
        {
            get { return root == null ? "" : root.localScale.x.ToString("0.000") + " @ "
                + root.anchoredPosition.ToString("0") + ", helmet " + cells[Slot.Helmet].Root.position.ToString("0"); }
        }

        // For the layout check: the standard crafting window, the new panel, which of its two
        // layouts is up, the two rows that appearance mode is built from, and the seat of each
        // cell being drawn on the figure.
        public bool CraftingHidden
        {
            // True only while the crafting panel is hidden and the skin grid is shown, which is
            // the appearance tab.
            get { return !gui.m_crafting.gameObject.activeSelf && skinRoot.gameObject.activeSelf; }
        }
        public bool HotbarShown { get { return hotbar.Count > 0 && hotbar[0].Root.gameObject.activeSelf; } }
        public bool ToolsShown { get { return cells[Slot.Tool0].Root.gameObject.activeSelf; } }
        public Portrait Doll { get { return portrait; } }
        internal UITooltip CellTooltip(Slot slot)
        { return cells.TryGetValue(slot, out var c) && c.Element != null ? c.Element.m_tooltip : null; }
        internal RectTransform CellRect(Slot slot)
        { return cells.TryGetValue(slot, out var c) ? c.Root : null; }
        internal bool CellShown(Slot slot)
        { return cells.TryGetValue(slot, out var c) && c.Root && c.Root.gameObject.activeInHierarchy; }
        // Each cell this window lays out, by slot, so the layout can fit the set as one piece.
        internal System.Collections.Generic.IEnumerable<System.Collections.Generic.KeyValuePair<Slot, RectTransform>> ShownCells()
        {
            // Yields only cells whose roots exist and are active in the hierarchy.
            foreach (var kv in cells)
                if (kv.Value.Root && kv.Value.Root.gameObject.activeInHierarchy)
                    yield return new System.Collections.Generic.KeyValuePair<Slot, RectTransform>(kv.Key, kv.Value.Root);
        }
        internal RectTransform Panel { get { return root; } }
        internal UnityEngine.UI.Button FoldButton { get { return foldTab ? foldTab.GetComponent<UnityEngine.UI.Button>() : null; } }
        internal string FoldArrow { get { return foldArrow ? foldArrow.text : ""; } }
        internal bool DollAsleep { get { return portrait != null && portrait.Asleep; } }
        /// <summary>
        /// True only when the portrait image is enabled and active in the hierarchy.
        /// </summary>
        internal bool DollDrawn
        {
            get
            {
                if (!portraitRect) return false;
                var shot = portraitRect.GetComponent<UnityEngine.UI.RawImage>();
                return shot != null && shot.enabled && portraitRect.gameObject.activeInHierarchy;
            }
        }
        internal bool AppearanceTabShown { get { return craftLayerButton != null && craftLayerButton.activeInHierarchy && !Folded; } }

        /// <summary>
        /// Rebuilds the whole grid. Children are deactivated before Destroy because Destroy waits
        /// until the end of the frame. With a width of 470 and a height of 596 this gives 6 columns
        /// and 5 rows, so 30 looks a page, with x0 = 23.
        /// </summary>
        void RedrawSkins()
        {
            foreach (Transform child in skinRoot)
            { child.gameObject.SetActive(false); UnityEngine.Object.Destroy(child.gameObject); }
            renderedRevision = State.Revision;
            var original = TargetItem();
            renderedItem = State.Prefab(original);
            if (!appearance) return;

            float width = Mathf.Max(200, skinRoot.sizeDelta.x), height = Mathf.Max(200, skinRoot.sizeDelta.y);
            // The slot being edited labels the tab, since there is no list header any more.
            string slotName = original != null ? Localization.instance.Localize(original.m_shared.m_name)
                : target >= 0 && target < HotbarTarget ? Words.Get(((Slot)target).ToString()) : "";
            Label(skinRoot, Words.Get("appearance") + " — " + slotName, 16, 14, width - 32, 34, 24, TextAlignmentOptions.Center);
            if (original == null) { Label(skinRoot, Words.Get("empty"), 16, 80, width - 32, 40, 16, TextAlignmentOptions.Center); TransmogBar(width, height); return; }
            if (!State.Skinnable(original))
                { Label(skinRoot, Words.Get("unsupported"), 16, 80, width - 32, 40, 14, TextAlignmentOptions.Center); TransmogBar(width, height); return; }

            gridColumns = Mathf.Max(3, Mathf.FloorToInt((width - 32 + 8) / 72f));
            int rows = Mathf.Max(2, Mathf.FloorToInt((height - 96 - 104 + 8) / 72f));
            pageSize = gridColumns * rows;
            float x0 = (width - (gridColumns * 72 - 8)) * 0.5f;

            // The hide option comes first when allowed, then unlocked looks, then locked ones, all
            // in one list that is cut into pages.
            var modelSkins = State.Skins(original).ToList();
            // The hide option comes first, then the unlocked looks, then the locked ones.
            var panePage = new List<ItemDrop.ItemData>();
            if (TargetCanHide) panePage.Add(State.Hidden);
            panePage.AddRange(modelSkins.Where(State.Unlocked));
            panePage.AddRange(modelSkins.Where(x => !State.Unlocked(x)));

            ItemDrop.ItemData worn = State.Look(player, original);
            pending.TryGetValue(original, out ItemDrop.ItemData preview);
            // 31 entries at 30 a page give maxPage 1, so two pages; the page is clamped after the
            // list shrinks.
            int maxPage = Math.Max(0, (panePage.Count - 1) / pageSize);
            page = Mathf.Clamp(page, 0, maxPage);

            // Reset drops the pending pick and resets the item's look right away.
            Button(skinRoot, Words.Get("reset"), x0, 56, 190, 30, () => { pending.Remove(original); State.ResetItem(player, original); RedrawSkins(); });
            float pageX = width - x0 - 140;
            Button(skinRoot, "‹", pageX, 56, 36, 30, () => { page = Math.Max(0, page - 1); RedrawSkins(); });
            Label(skinRoot, (page + 1) + "/" + (maxPage + 1), pageX + 38, 56, 64, 30, 14, TextAlignmentOptions.Center);
            Button(skinRoot, "›", pageX + 104, 56, 36, 30, () => { page = Math.Min(maxPage, page + 1); RedrawSkins(); });
            // The row would otherwise show only the result. Hovering a look shows which it is,
            // and its own name stays where it can be read.
            ItemDrop.ItemData shown = preview ?? worn;
            // The line shows the pending pick, or else the worn look; LookHover swaps it on hover
            // and restores this text.
            string rest = shown != null ? Words.Get("look") + ": " + LookName(shown) : "";
            var line = Label(skinRoot, rest, x0 + 200, 56, Mathf.Max(40, pageX - x0 - 210), 30, 14, TextAlignmentOptions.Center);
            line.textWrappingMode = TextWrappingModes.NoWrap;

            // Fills at most one page, 72 units apart, starting 96 below the top.
            for (int k = 0; k < pageSize && page * pageSize + k < panePage.Count; k++)
            {
                ItemDrop.ItemData skin = panePage[page * pageSize + k];
                bool hidden = skin == State.Hidden;
                bool unlocked = hidden || State.Unlocked(skin);
                // A box matching the pending pick turns blue, one matching the worn look gold, and
                // a locked one grey.
                bool pendingOn = preview != null && State.SameLook(preview, skin);
                bool wornOn = worn != null && State.SameLook(worn, skin);
                var box = Button(skinRoot, hidden ? Words.Get("hidden") : "", x0 + (k % gridColumns) * 72, 96 + (k / gridColumns) * 72, 64, 64,
                    () => Pick(skin, unlocked));
                if (hidden)
                {
                    var hiddenText = box.GetComponentInChildren<TMP_Text>(true);
                    if (hiddenText != null) { hiddenText.fontSize = 11; hiddenText.textWrappingMode = TextWrappingModes.NoWrap; }
                }
                var graphic = box.GetComponent<Button>().targetGraphic;
                if (graphic != null) graphic.color = pendingOn ? new Color(.55f, .85f, 1f)
                    : wornOn ? new Color(1f, .8f, .35f) : unlocked ? Color.white : new Color(.55f, .55f, .55f, .8f);
                if (!hidden)
                {
                    var icon = Rect("Skin", box.transform, 8, 8, 48, 48).gameObject.AddComponent<Image>();
                    icon.sprite = skin.GetIcon(); icon.preserveAspect = true; icon.raycastTarget = false;
                    // A look not yet unlocked is drawn greyed out.
                    icon.color = unlocked ? Color.white : new Color(.62f, .62f, .62f, .6f);
                }
                // Hovering writes the look's name into the shared line and leaving puts rest back.
                var hover = box.AddComponent<LookHover>();
                hover.Line = line; hover.Name = Words.Get("look") + ": " + LookName(skin); hover.Rest = rest;
                var tip = box.AddComponent<UITooltip>();
                tip.m_topic = LookName(skin);
                tip.m_text = hidden ? Words.Get("hiddenTip") : unlocked ? "" : Words.Get("lockedTip");
            }
            TransmogBar(width, height);
        }

        /// <summary>
        /// The hide entry is named by its own word, since it has no real item name.
        /// </summary>
        static string LookName(ItemDrop.ItemData skin)
            { return skin != State.Hidden ? Localization.instance.Localize(skin.m_shared.m_name) : Words.Get("hidden"); }

        // Picking the look already worn drops the pick.
        public void Pick(ItemDrop.ItemData skin, bool unlocked)
        {
            // Picking the look already worn removes the pick rather than storing a no-op.
            ItemDrop.ItemData item = TargetItem();
            if (item == null) return;
            if (State.SameLook(State.Look(player, item), skin)) pending.Remove(item);
            else pending[item] = skin;
            RedrawSkins();
        }

        // The doll is clickable on every cell.
        public void Pick(Slot slot, ItemDrop.ItemData skin, bool unlocked)
        {
            // Used by the portrait: sets the target to the clicked slot, then picks.
            target = (int)slot;
            Pick(skin, unlocked);
        }
        // Every item with a look picked here. Picks for items no longer carried are dropped.
        System.Collections.Generic.List<(ItemDrop.ItemData item, ItemDrop.ItemData look, bool hide)> Looks()
        {
            // Picks for items the player no longer carries are removed first; ToList takes a copy
            // so the map is not changed while enumerating it.
            Inventory inv = player.GetInventory();
            foreach (var gone in pending.Keys.Where(i => !inv.ContainsItem(i)).ToList()) pending.Remove(gone);
            var all = new System.Collections.Generic.List<(ItemDrop.ItemData, ItemDrop.ItemData, bool)>();
            foreach (var pair in pending)
            {
                // FirstOrDefault gives the default Slot when the item is not worn in any SkinOrder
                // slot, so the next line checks again that the slot holds the item before allowing
                // hide.
                Slot slot = SkinOrder.FirstOrDefault(s => State.Item(player, s) == pair.Key);
                bool worn = State.Item(player, slot) == pair.Key && State.CanHide(slot);
                all.Add((pair.Key, pair.Value, worn));
            }
            return all;
        }

        // Applies every pick at once.
        public bool ApplyPicked()
        {
            // ApplyAll returns a refusal key or null; a refusal is shown and picks are kept.
            string refused = State.ApplyAll(player, Looks());
            if (refused != null) { Say(refused); RedrawSkins(); return false; }
            Say("transmogDone");
            pending.Clear();
            RedrawSkins();
            return true;
        }

        void TransmogBar(float w, float h)
        {
            float y = h - 64;
            var looks = Looks();
            // The first refusal found wins, and "selectLook" stands for no picks. One rune is
            // needed per look.
            string refusal = looks.Count == 0 ? "selectLook" : null;
            foreach (var look in looks)
                refusal = refusal ?? State.RefusalFor(player, look.item, look.look, look.hide);
            // One rune holds one look, so the picks may not outnumber what the player carries.
            if (refusal == null && State.Runes(player) < looks.Count) refusal = "noRune";
            // The Apply button is disabled while any refusal holds.
            var use = Button(skinRoot, Words.Get("transmog"), w * 0.5f - 150, y, 180, 40,
                () => ApplyPicked());
            use.GetComponent<Button>().interactable = refusal == null;
            var rune = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab("PT_RuneOfGuise") : null;
            var stock = Rect("Rune", skinRoot, w * 0.5f + 42, y + 2, 36, 36).gameObject.AddComponent<Image>();
            stock.sprite = rune ? rune.GetComponent<ItemDrop>().m_itemData.GetIcon() : null;
            stock.preserveAspect = true; stock.raycastTarget = false; stock.enabled = stock.sprite != null;
            // Shows picks against runes carried, for example 2 / 5.
            Label(skinRoot, looks.Count + " / " + State.Runes(player), w * 0.5f + 82, y + 8, 80, 26, 16);
            // "selectLook" shows no message; otherwise a refusal or the pick count.
            if (refusal != null && refusal != "selectLook")
                Label(skinRoot, Words.Get(refusal), 16, y - 26, w - 32, 22, 12, TextAlignmentOptions.Center);
            else if (looks.Count > 0)
                Label(skinRoot, Words.Get("picked") + ": " + looks.Count, 16, y - 26, w - 32, 22, 12, TextAlignmentOptions.Center);
        }

        /// <summary>
        /// Drops picks and hides the crafting panel on every call; the rest runs once per opening.
        /// Editing mode is ended, settings closed, and the repair parts restored.
        /// </summary>
        public void Hide()
        {
            portrait?.Hide();
            if (gui && gui.m_crafting) gui.m_crafting.gameObject.SetActive(false);
            pending.Clear();
            if (!open) return;
            open = false;
            statsSheet?.Closed();
            if (HudCells.Editing) { HudCells.Editing = false; SyncSettings(); }
            if (settings) settings.gameObject.SetActive(false);
            if (root) root.gameObject.SetActive(false);
            if (backdrop) backdrop.gameObject.SetActive(false);
            RestoreRepair();
        }

        /// <summary>
        /// The crafting panel's original active state is restored only while the inventory animator
        /// reports visible.
        /// </summary>
        public void Dispose()
        {
            Hide();
            portrait.Dispose();
            purse?.Dispose();
            boardPanel?.Dispose();
            statsSheet?.Dispose();
            if (gui && gui.m_crafting && gui.m_animator && gui.m_animator.GetBool("visible"))
                gui.m_crafting.gameObject.SetActive(originalCraftActive);
            if (root) UnityEngine.Object.Destroy(root.gameObject);
        }

        /// <summary>
        /// Swaps the shared look line to the hovered name and back to the resting text on exit; a
        /// destroyed line is skipped.
        /// </summary>
        private sealed class LookHover : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
        {
            public TMP_Text Line;
            public string Name, Rest;
            public void OnPointerEnter(PointerEventData e) { if (Line) Line.text = Name; }
            public void OnPointerExit(PointerEventData e) { if (Line) Line.text = Rest; }
        }
    }
}
