/*
 * Replaces the game's recipe list with a category view. Each recipe's item is sorted into a
 * category, the left list shows one row per non-empty category, and the right side swaps the
 * recipe description for a scrolling grid of icon cells split into collapsible subsections. A
 * search field above the list filters recipes by folded display name and, in a non-English
 * interface, also by English names parsed on a background task. Result cells are built a few
 * milliseconds per frame. Harmony postfixes drive the work: Build runs after UpdateRecipeList,
 * TickSearch and the re-hiding of game widgets run after UpdateRecipe, and Hide and OnDestroy
 * reset the shared static state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using PassiveTree.Gear;
using Object = UnityEngine.Object;

namespace PassiveTree.UI
{
    // Окно крафта по категориям: слева разделы, справа сетка рецептов с поиском.
    public static class CraftCategories
    {
        // Моды со своим списком крафта по категориям.
        static readonly string[] ForeignCraftMods = { "inventoryslots", "zenui" };

        /// <summary>
        /// Category of a recipe's item. The Order array, not this declaration order, decides the
        /// row order and the index that SectionOf returns.
        /// </summary>
        enum Cat
        {
            Weapons, Armor, Tools, Ammo, Consumables, Materials, Building, Other,
            Runes, GreatRunes, CorruptedRunes, Punches, Sigils, ActiveRunes, Jewellery
        }

        // Порядок разделов: сначала руны.
        static readonly Cat[] Order =
        {
            Cat.Runes, Cat.GreatRunes, Cat.CorruptedRunes, Cat.ActiveRunes, Cat.Punches, Cat.Sigils,
            Cat.Jewellery, Cat.Weapons, Cat.Armor, Cat.Tools, Cat.Ammo,
            Cat.Consumables, Cat.Materials, Cat.Building, Cat.Other
        };

        // Левый столбец, вместо обычного списка.
        static readonly List<GameObject> catRows = new List<GameObject>();
        /// <summary>
        /// Parallel to catRows: rowCats[i] is the category of row i, read by PaintRows and
        /// TestPick.
        /// </summary>
        static readonly List<Cat> rowCats = new List<Cat>();
        /// <summary>
        /// Cells of the normal grid paired with their recipe, so Select can move the highlight
        /// without a rebuild. Each Fill clears and refills it.
        /// </summary>
        static readonly List<(GameObject Go, Recipe R)> cells = new List<(GameObject, Recipe)>();
        /// <summary>
        /// Makes the next Build rebuild even when Signature is unchanged. It starts true so the
        /// first Build always rebuilds.
        /// </summary>
        static bool force = true;
        /// <summary>
        /// Colour given to the queued marker, which Mark reuses as the selection frame.
        /// </summary>
        static readonly Color Picked = new Color(0.757f, 0.504f, 0.184f, 1f);

        // Какой раздел открыт. Пусто - первый.
        static Cat? chosen;

        // Сетка рецептов.
        static RectTransform grid;
        /// <summary>
        /// Section headers and section grids that Fill created inside content; the next Fill
        /// destroys them first.
        /// </summary>
        static readonly List<GameObject> parts = new List<GameObject>();
        /// <summary>
        /// Signature taken after the last full rebuild; Build takes its fast path while it still
        /// matches.
        /// </summary>
        static int lastSig;
        /// <summary>
        /// Bottom limit Layout last applied. NaN makes the next Layout reposition, because the
        /// difference with NaN is never under 0.5.
        /// </summary>
        static float bottomFor = float.NaN;
        /// <summary>
        /// Recipe selected when the last Build ended. A different selection on the next Build means
        /// it was chosen elsewhere, and its category opens.
        /// </summary>
        static Recipe lastSel;

        /// <summary>
        /// ScrollRect on the grid. Its content is swapped between the category grid (content) and
        /// the search results (searchRoot).
        /// </summary>
        static ScrollRect scroll;
        static RectTransform content;
        /// <summary>
        /// Category Fill last drew; while chosen equals it, Fill keeps the scroll offset.
        /// </summary>
        static Cat? shownCat;

        // Свернутые подразделы - в данных персонажа.
        const string CollapsedKey = "pov.craft.collapsed";
        /// <summary>
        /// Cell is the cell side in pixels, Gap the spacing between cells and between sections, and
        /// Head the preferred height of a section header.
        /// </summary>
        const float Cell = 50f, Gap = 4f, Head = 26f;

        // Размер шрифта стрелки и надписи "ничего не найдено".
        internal const float Strip = 18f;

        /// <summary>
        /// Original anchoredPosition of the variant button, saved by Header before it re-anchors
        /// the button; null while the button is in place.
        /// </summary>
        static Vector2? variantPos;

        // Поле поиска над списком разделов.
        static TreeSearchInput searchField;
        /// <summary>
        /// Clear button of the search field, shown only while the typed text is non-empty.
        /// </summary>
        static Image fieldClear;
        /// <summary>
        /// FieldShift (30 + 4 = 34) is how far Shift moves the tops of the list viewport and
        /// scrollbar down to make room for the field.
        /// </summary>
        const float FieldH = 30f, FieldGap = 4f, FieldShift = FieldH + FieldGap;
        /// <summary>
        /// Seconds after the last keystroke before the query is applied.
        /// </summary>
        const float QueryDelay = 0.05f;
        /// <summary>
        /// Per-frame budget, in milliseconds, for building result cells in WarmStep.
        /// </summary>
        const double WarmSliceMs = 4;

        /// <summary>
        /// Captured once in EnsureField; Shift moves their top edges.
        /// </summary>
        static RectTransform listViewport, listScrollbar;
        /// <summary>
        /// Whether Shift has moved the list. It keeps Shift from applying its offset twice and
        /// tells ListBase to shrink the base height.
        /// </summary>
        static bool shifted;

        // Станок, для которого поле последний раз очищено.
        static CraftingStation fieldStation;

        // Обычная сетка устарела, пока показывали результаты поиска.
        static bool normalStale;

        // Результаты поиска: разделы с сетками ячеек.
        static RectTransform searchRoot;
        /// <summary>
        /// Label shown by Rule when no result section has a match; it is kept as the last child of
        /// searchRoot.
        /// </summary>
        static TextMeshProUGUI nothing;

        // Хиты собираются не все сразу - на все рецепты с их иконками и тултипами
        // клиент встает на секунды. Собранное держим, остальное дособираем по кусочку за кадр.
        static int hitsSig;
        /// <summary>
        /// Index of the next hit in hits still waiting for a cell. hitsSig is the
        /// language-and-recipe hash the hits were made for.
        /// </summary>
        static int warm;
        /// <summary>
        /// warmWanted lets WarmStep run before any search, once the field is selected or typed in.
        /// warmCheck makes the next WarmStep recheck the hits signature even when every cell is
        /// built.
        /// </summary>
        static bool warmWanted, warmCheck;

        // Имена по-английски - словарь из файлов перевода, в фоне. Поиск при
        // неанглийском интерфейсе находит и по-английски.
        static volatile Dictionary<string, string> english;
        /// <summary>
        /// Set once a parse has started, so KickEnglish never starts a second one. english is
        /// volatile because the task writes it from another thread.
        /// </summary>
        static Task englishTask;

        // При чужом списке крафта - отдельная настройка.
        internal static ConfigEntry<bool> Setting =>
            ForeignCraftUi ? Plugin.CraftByCategoryWithOthers : Plugin.CraftByCategory;
        /// <summary>
        /// When the entry is missing, the view is on only if no foreign craft list was found.
        /// </summary>
        static bool On => Setting?.Value ?? !ForeignCraftUi;

        // Есть мод со своим списком крафта - наш по умолчанию выключен.
        // Кэшируем и пишем в лог, почему наш список выключен.
        internal static bool ForeignCraftUi
        {
            get
            {
                // Cached after the first read, so the plugin list is scanned once per session.
                if (foreignUi.HasValue) return foreignUi.Value;
                string name = null;
                try
                {
                    foreach (var info in Chainloader.PluginInfos.Values)
                    {
                        // GUID and name are joined and lowercased, so a match on either counts.
                        // For example, a GUID containing "zenui" matches.
                        string hay = ((info?.Metadata?.GUID ?? "") + " " + (info?.Metadata?.Name ?? "")).ToLowerInvariant();
                        if (ForeignCraftMods.Any(hay.Contains)) { name = info.Metadata.Name; break; }
                    }
                }
                catch {}
                // If scanning throws, the empty catch leaves name null, so the result is "no
                // foreign list".
                if (name != null)
                    Plugin.Log?.LogInfo("[Craft by category] " + name + " has its own crafting list - ours is off unless turned on in the settings");
                foreignUi = name != null;
                return foreignUi.Value;
            }
        }
        static bool? foreignUi;

        /// <summary>
        /// Label for each category, taken from L.Id. Any value without its own case, including
        /// Other, gets the Other label.
        /// </summary>
        static string Name(Cat c)
        {
            switch (c)
            {
                case Cat.Weapons: return L.Id("ui.craft-cat.weapons", "Weapons");
                case Cat.Jewellery: return L.Id("ui.craft-cat.jewellery", "Jewellery");
                case Cat.Armor: return L.Id("ui.craft-cat.armor", "Armor and shields");
                case Cat.Tools: return L.Id("ui.craft-cat.tools", "Tools");
                case Cat.Ammo: return L.Id("ui.craft-cat.ammo", "Ammo");
                case Cat.Consumables: return L.Id("ui.craft-cat.consumables", "Food and potions");
                case Cat.Materials: return L.Id("ui.craft-cat.materials", "Materials");
                case Cat.Building: return L.Id("ui.craft-cat.building", "Furniture and parts");
                case Cat.Runes: return L.Id("ui.craft-cat.runes", "Runes");
                case Cat.GreatRunes: return L.Id("ui.craft-cat.great-runes", "Great runes");
                case Cat.CorruptedRunes: return L.Id("ui.craft-cat.corrupted-runes", "Corrupted runes");
                case Cat.Punches: return L.Id("ui.craft-cat.punches", "Punches");
                case Cat.Sigils: return L.Id("ui.craft-cat.sigils", "Sigils");
                case Cat.ActiveRunes: return L.Id("ui.craft-cat.active-runes", "Active runes");
            }
            return L.Id("ui.craft-cat.other", "Other");
        }

        /// <summary>
        /// Category of the recipe's crafted item. A null recipe or item reaches OfItem as null and
        /// yields Other.
        /// </summary>
        static Cat Of(Recipe r) => OfItem(r?.m_item?.m_itemData);

        // Раздел предмета и порядок в нем - по тому же разбору, что в сетке крафта.
        public static (int PART, string PART_DESC) SectionOf(ItemDrop.ItemData it)
        {
            var c = OfItem(it);
            // A category missing from Order gets index 99 and so sorts after every listed one.
            int at = Array.IndexOf(Order, c);
            return (at < 0 ? 99 : at, Name(c));
        }

        /// <summary>
        /// Tests run in priority order: rune kinds, belts and rings, resurrection items, chisels,
        /// and only then item type. So a belt goes to Jewellery before its item type is ever looked
        /// at.
        /// </summary>
        static Cat OfItem(ItemDrop.ItemData item)
        {
            var s = item?.m_shared;
            if (s == null) return Cat.Other;
            switch (Runes.CatOf(item))
            {
                case Runes.RuneCat.Rune: return Cat.Runes;
                case Runes.RuneCat.Great: return Cat.GreatRunes;
                case Runes.RuneCat.Corrupted: return Cat.CorruptedRunes;
                case Runes.RuneCat.Punch: return Cat.Punches;
                case Runes.RuneCat.Sigil: return Cat.Sigils;
            }
            if (Belts.Is(item) || State.IsRingItem(item)) return Cat.Jewellery;
            if (Resurrection.Is(item)) return Cat.ActiveRunes;
            if (RuneVein.ChiselOf(item) != null) return Cat.Tools;
            switch (s.m_itemType)
            {
                case ItemDrop.ItemData.ItemType.Torch:
                case ItemDrop.ItemData.ItemType.Tool:
                    return Cat.Tools;
                case ItemDrop.ItemData.ItemType.Helmet:
                case ItemDrop.ItemData.ItemType.Chest:
                case ItemDrop.ItemData.ItemType.Legs:
                case ItemDrop.ItemData.ItemType.Shoulder:
                case ItemDrop.ItemData.ItemType.Utility:
                case ItemDrop.ItemData.ItemType.Shield:
                    return Cat.Armor;
                case ItemDrop.ItemData.ItemType.Ammo:
                case ItemDrop.ItemData.ItemType.AmmoNonEquipable:
                    return Cat.Ammo;
                case ItemDrop.ItemData.ItemType.Consumable:
                    return Cat.Consumables;
                case ItemDrop.ItemData.ItemType.Material:
                    return Cat.Materials;
                case ItemDrop.ItemData.ItemType.OneHandedWeapon:
                case ItemDrop.ItemData.ItemType.Bow:
                case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                    // Weapon-typed items that use the Pickaxes or Farming skill, or are fishing
                    // rods, count as tools. A two-handed pickaxe, for example, returns Tools.
                    return s.m_skillType == Skills.SkillType.Pickaxes || ProjectileMods.IsFishingRod(s) ||
                           s.m_skillType == Skills.SkillType.Farming
                        ? Cat.Tools : Cat.Weapons;
                case ItemDrop.ItemData.ItemType.Misc:
                    return Cat.Building;
                default:
                    return Cat.Other;
            }
        }

        // Категории или порядок сменились данными - собрать заново, иначе новый
        // рецепт не попадет в свой раздел.
        // Static, чтобы вызывать при перезагрузке данных, а не ждать перерисовки окна.
        public static void Refresh()
        {
            // Without the inventory window there is nothing to redraw, and force stays as it was.
            var g = InventoryGui.instance;
            if (g == null) return;
            // The recipe set may be unchanged while categories moved, so the signature alone would
            // keep the old layout.
            force = true;
            // Выключено - вернуть панель игре.
            if (!On) Clear(g, true);
            // Redraws right away only while the window is visible; otherwise the forced rebuild
            // waits for the next Build.
            if (InventoryGui.IsVisible()) g.UpdateCraftingPanel(false);
        }

        // Своя сетка на экране.
        internal static bool GridShown =>
            grid != null && grid.gameObject.activeInHierarchy && catRows.Count > 0;

        // Своя раскладка - только на вкладке крафта и не при разборе.
        internal static bool Active(InventoryGui g) =>
            On && g != null && g.InCraftTab() && !CraftSalvage.Salvaging &&
            g.m_availableRecipes.Count > 0;

        // Снять свою отрисовку, вернуть панель игре.
        static void Clear(InventoryGui g, bool showRows)
        {
            // Rows are destroyed, while the grid below is only deactivated, so ShowGrid reuses it
            // later.
            foreach (var r in catRows) if (r != null) Object.Destroy(r);
            catRows.Clear();
            rowCats.Clear();
            SyncField(g, false);
            if (grid != null) grid.gameObject.SetActive(false);
            if (g != null && g.m_recipeDecription != null) g.m_recipeDecription.enabled = true;
            Header(g, true);
            // Вернуть обычные строки рецептов.
            if (showRows && g != null)
                foreach (var p in g.m_availableRecipes)
                    if (p.InterfaceElement != null) p.InterfaceElement.SetActive(true);
        }

        // Что входит в отрисовку: раздел, выбранный рецепт, рецепты и можно ли их скрафтить.
        static int Signature(InventoryGui g)
        {
            // unchecked lets the hash wrap on overflow instead of throwing.
            unchecked
            {
                int h = 17;
                // chosen is offset by 1, so "nothing chosen" (0) differs from the first enum value
                // (also 0).
                h = h * 31 + (chosen.HasValue ? (int)chosen.Value + 1 : 0);
                h = h * 31 + (g.m_selectedRecipe.Recipe != null ? g.m_selectedRecipe.Recipe.GetInstanceID() : 0);
                foreach (var p in g.m_availableRecipes)
                    h = h * 31 + (p.Recipe != null ? p.Recipe.GetInstanceID() : 0) * 2 + (p.CanCraft ? 1 : 0);
                return h;
            }
        }

        /// <summary>
        /// Runs after every UpdateRecipeList. It either reuses the current rows and grid or
        /// rebuilds both, then fills the grid or the search results.
        /// </summary>
        static void Build(InventoryGui g)
        {
            // Setting force here makes the first Build after returning to the craft tab rebuild
            // everything.
            if (!Active(g)) { Clear(g, true); force = true; return; }
            SyncField(g, true);

            // Game rows are hidden on every call, including when the rebuild is skipped below.
            foreach (var p in g.m_availableRecipes)
                if (p.InterfaceElement != null) p.InterfaceElement.SetActive(false);
            if (g.m_recipeListRoot != null) TruncatedTip.Watch(g.m_recipeListRoot);

            int sig = Signature(g);
            // Fast path: same signature, all rows still alive and the grid visible. Only the list
            // height is re-applied, because the field shift can change ListBase.
            if (!force && sig == lastSig && catRows.Count > 0 && catRows.TrueForAll(r => r != null)
                && grid != null && grid.gameObject.activeInHierarchy)
            {
                // The height is the larger of the shifted base and rows times spacing. For
                // example, 6 rows with spacing 32 give 192.
                g.m_recipeListRoot.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical,
                    Mathf.Max(ListBase(g), catRows.Count * g.m_recipeListSpace));
                return;
            }
            force = false;
            foreach (var r in catRows) if (r != null) Object.Destroy(r);
            catRows.Clear();
            rowCats.Clear();

            // Categories follow Order, empty ones are dropped, and each keeps its recipes in the
            // game's order.
            var groups = Order.Select(c => (c, list: g.m_availableRecipes.Where(p => Of(p.Recipe) == c).ToList()))
                .Where(x => x.list.Count > 0).ToList();

            var sel = g.m_selectedRecipe.Recipe;
            // Рецепт выбран со стороны - показать его раздел.
            if (sel != null && sel != lastSel && groups.Any(x => x.c == Of(sel))) chosen = Of(sel);
            // Раздела больше нет - раздел выбранного рецепта или первый.
            if (!chosen.HasValue || !groups.Any(x => x.c == chosen))
                chosen = sel != null && groups.Any(x => x.c == Of(sel)) ? Of(sel) : groups[0].c;

            int row = 0;
            foreach (var gr in groups)
            {
                var c = gr.c;
                var list = gr.list;

                // Each row is a clone of the game's recipe element, placed by hand at row *
                // spacing instead of by a layout group.
                var el = Object.Instantiate(g.m_recipeElementPrefab, g.m_recipeListRoot);
                el.name = "PT_CraftCategory";
                el.SetActive(true);
                var rect = el.transform as RectTransform;
                rect.anchoredPosition = new Vector2(0f, row * -g.m_recipeListSpace);

                // Иконка раздела - от первого рецепта в нем.
                var icon = el.transform.Find("icon")?.GetComponent<Image>();
                if (icon != null)
                {
                    // list is never empty, because empty categories were filtered out above.
                    icon.sprite = list[0].Recipe.m_item.m_itemData.GetIcon();
                    icon.color = Color.white;
                }
                var name = el.transform.Find("name")?.GetComponent<TMP_Text>();
                // A category name is greyed when none of its recipes can be crafted now.
                bool any = list.Any(p => p.CanCraft);
                if (name != null)
                {
                    name.enableWordWrapping = false;
                    name.overflowMode = TextOverflowModes.Ellipsis;
                    name.text = Name(c) + "  <size=80%><color=#a6a18a>" + list.Count + "</color></size>";
                    name.color = any
                        ? Color.white
                        : new Color(0.66f, 0.66f, 0.66f, 1f);
                }

                // Прочность и качество в строке раздела не нужны.
                foreach (var n in new[] { "Durability", "QualityLevel" })
                {
                    var t = el.transform.Find(n);
                    if (t != null) t.gameObject.SetActive(false);
                }
                // Своя подсветка и клик ниже.
                var highlight = el.transform.Find("selected");
                // While a search runs, no category row is highlighted.
                if (highlight != null) highlight.gameObject.SetActive(c == chosen && !Searching);

                var btn = el.GetComponent<Button>();
                if (btn != null)
                {
                    // Listeners copied from the prefab are dropped, so a click only runs Pick. c
                    // is a per-iteration local, so each row keeps its own category.
                    btn.onClick.RemoveAllListeners();
                    btn.onClick.AddListener(() => Pick(g, c));
                }
                catRows.Add(el);
                rowCats.Add(c);
                row++;
            }
            g.m_recipeListRoot.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical,
                Mathf.Max(ListBase(g), row * g.m_recipeListSpace));

            // Search results replace the category grid on screen, so only they are refreshed now.
            if (Searching)
            {
                // Во время поиска обычная сетка не обновляется - пересобрать после.
                normalStale = true;
                RefreshSearch(g);
            }
            else
            {
                normalStale = false;
                // chosen was forced into groups above, so First always finds it.
                var list = groups.First(x => x.c == chosen).list;
                // When the selection lies outside the open category, that category's first recipe
                // is selected before filling.
                if (sel == null || Of(sel) != chosen) Select(g, list[0].Recipe);
                Fill(g, list);
            }
            // lastSel and lastSig are read after Select may have changed the selection, so an
            // identical next call takes the fast path.
            lastSel = g.m_selectedRecipe.Recipe;
            lastSig = Signature(g);
        }

        /// <summary>
        /// Leaves search first, so the category grid becomes visible again, then selects the
        /// category's first recipe and rebuilds.
        /// </summary>
        static void Pick(InventoryGui g, Cat c)
        {
            if (Searching) ResetQuery();
            chosen = c;
            force = true;
            var first = g.m_availableRecipes.FirstOrDefault(p => Of(p.Recipe) == c);
            if (first.Recipe != null) Select(g, first.Recipe);
            Build(g);
        }

        /// <summary>
        /// Changes the game's selection by index when the recipe is in the list, then re-marks the
        /// cells in both grids. The highlight follows without a rebuild.
        /// </summary>
        static void Select(InventoryGui g, Recipe r)
        {
            var idx = g.m_availableRecipes.FindIndex(p => p.Recipe == r);
            if (idx >= 0) QuietLog.Run(() => g.SetRecipe(idx, false));
            foreach (var cell in cells) Mark(cell.Item1 != null ? cell.Item1.GetComponent<InventoryElement>() : null, cell.Item2 == r);
            MarkSearchCells(r);
        }

        // Выделение ячейки: игровая рамка гасится, выбранная подсвечивается
        // значком очереди своего цвета.
        static void Mark(InventoryElement el, bool on)
        {
            // The game's selection frame is always turned off; the queued image, coloured Picked,
            // marks the selection instead.
            if (el == null) return;
            if (el.m_selected != null) el.m_selected.SetActive(false);
            if (el.m_queued != null)
            {
                el.m_queued.color = Picked;
                el.m_queued.enabled = on;
            }
        }

        // Клик - выбрать рецепт; с зажатым Ctrl - еще и скрафтить, если рецепт выбрался.
        static void Click(InventoryGui g, Recipe r)
        {
            Select(g, r);
            // Without a held Ctrl key the click only selects.
            if (!ZInput.GetKey(KeyCode.LeftControl, true) && !ZInput.GetKey(KeyCode.RightControl, true)) return;
            if (g.m_selectedRecipe.Recipe != r) return;    // выбор не прошел
            // Traverse invokes the window's non-public OnCraftPressed, the same path as the game's
            // craft button.
            Traverse.Create(g).Method("OnCraftPressed").GetValue();
        }

        // Правая половина: сетка вместо описания рецепта.
        static bool ShowGrid(InventoryGui g)
        {
            // Without the description or the inventory cell prefab, false is returned and the
            // game's description stays.
            var desc = g.m_recipeDecription;
            if (desc == null || g.m_playerGrid == null || g.m_playerGrid.m_elementPrefab == null)
                return false;
            // The grid is built once and reused for every later Fill and search.
            if (grid == null) BuildGrid(g, desc);
            grid.gameObject.SetActive(true);
            desc.enabled = false;
            // Layout runs right away so the grid bottom fits before the first frame.
            Layout(g);
            return true;
        }

        // Рецепты одной категории - сетками по подразделам, ячейки как в инвентаре:
        // префаб ячейки с InventoryElement.
        static void Fill(InventoryGui g, List<InventoryGui.RecipeDataPair> list)
        {
            // Refills the open category: it destroys the previous parts, groups the recipes into
            // subsections and rebuilds the grid immediately.
            if (!ShowGrid(g)) return;
            // The same category keeps its scroll offset; a different category starts at the top
            // (0).
            var keepY = chosen == shownCat && content != null ? content.anchoredPosition.y : 0f;
            foreach (var p in parts) if (p != null) Object.Destroy(p);
            parts.Clear();
            cells.Clear();

            var sel = g.m_selectedRecipe.Recipe;
            // The key is the whole (PART, PART_DESC) tuple, and groups are ordered by PART.
            // OrderBy is stable, so equal numbers keep their first-seen order.
            var groups = list.GroupBy(p => Sub(p.Recipe))
                .OrderBy(x => x.Key.PART).ToList();
            // Сколько ячеек влезает в ряд.
            float avail = content.rect.width + Gap;
            // One Gap is added to the width because n cells need only n - 1 gaps. For example,
            // width 270 gives (274 / 54) = 5 cells, using 5 * 50 + 4 * 4 = 266 px.
            int perRow = Mathf.Max(1, Mathf.FloorToInt(avail / (Cell + Gap)));
            foreach (var gr in groups)
            {
                // The key is the category name, a colon and the subsection number, for example
                // "Weapons:1" for swords. It is what Collapsed stores.
                string key = chosen + ":" + gr.Key.PART;
                bool open = !Collapsed().Contains(key);

                // A single subsection gets no header and is always open, whatever its stored
                // collapsed state.
                if (groups.Count > 1)
                {
                    var head = SectionHead(g, content, gr.Key.PART_DESC, gr.Count(), out _);
                    var arrow = new GameObject("Arrow", typeof(RectTransform));
                    var atr = (RectTransform)arrow.transform;
                    atr.SetParent(head.transform, false);
                    var atxt = g.m_recipeElementPrefab.transform.Find("name")?.GetComponent<TMP_Text>();
                    UiKit.TextOn(arrow, atxt != null && atxt.font != null ? atxt.font : UiKit.Font(false));
                    atr.anchorMin = atr.anchorMax = new Vector2(1f, 0.5f);
                    atr.pivot = new Vector2(0.5f, 0.5f);
                    atr.sizeDelta = new Vector2(20f, 20f);
                    atr.anchoredPosition = new Vector2(-14f, 0f);
                    // The arrow turns -90 degrees when open and stays unrotated when collapsed.
                    atr.localRotation = open ? Quaternion.Euler(0f, 0f, -90f) : Quaternion.identity;
                    // Стрелка - символ ">", у открытого подраздела повернут вниз.
                    var tm = arrow.GetComponent<TextMeshProUGUI>();
                    if (atxt != null)
                    {
                        tm.font = atxt.font;
                        tm.fontSharedMaterial = atxt.fontSharedMaterial;
                    }
                    tm.text = ">";
                    tm.fontSize = Strip;
                    tm.color = new Color(1f, 0.79f, 0.43f, 1f);
                    tm.alignment = TextAlignmentOptions.Center;
                    tm.raycastTarget = false;
                    var tb = head.AddComponent<Button>();
                    tb.targetGraphic = head.GetComponent<Image>();
                    tb.transition = Selectable.Transition.ColorTint;
                    var tc = tb.colors;
                    tc.highlightedColor = new Color(1.15f, 1.1f, 1f, 1f);
                    tc.pressedColor = new Color(0.85f, 0.85f, 0.85f, 1f);
                    tb.colors = tc;
                    tb.navigation = new Navigation { mode = Navigation.Mode.None };
                    // A toggle refills the whole category. chosen still equals shownCat, so the
                    // scroll offset survives.
                    tb.onClick.AddListener(() => { Toggle(key); Fill(g, list); });
                    parts.Add(head);
                    // A collapsed subsection keeps its header but gets no grid.
                    if (!open) continue;
                }

                // Сетка подраздела: ячейки слева направо, по perRow в ряд.
                var box = new GameObject("PT_CraftSectionGrid", typeof(RectTransform), typeof(GridLayoutGroup));
                // Grids stack under content through its VerticalLayoutGroup, with the headers
                // between them.
                box.transform.SetParent(content, false);
                var lay = box.GetComponent<GridLayoutGroup>();
                lay.cellSize = new Vector2(Cell, Cell);
                lay.spacing = new Vector2(Gap, Gap);
                lay.startCorner = GridLayoutGroup.Corner.UpperLeft;
                lay.childAlignment = TextAnchor.UpperLeft;
                lay.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
                // perRow fixes the column count, so the width computed above decides the wrapping.
                lay.constraintCount = perRow;
                parts.Add(box);

                foreach (var p in gr)
                    Cell1(g, p, box.transform, sel, cells);
            }
            // Раскладку собрать сразу - иначе подразделы кадр налезают друг на друга.
            LayoutRebuilder.ForceRebuildLayoutImmediate(content);
            // Тот же раздел - прокрутка остается на месте.
            content.anchoredPosition = new Vector2(0f, keepY);
            shownCat = chosen;
        }

        /// <summary>
        /// Builds a header bar under parent. The sprite is borrowed from the craft button when
        /// there is one; otherwise the bar is translucent black. label is returned so search
        /// results can update the count later.
        /// </summary>
        static GameObject SectionHead(InventoryGui g, Transform parent, string name, int count,
            out TextMeshProUGUI label)
        {
            var txt = g.m_recipeElementPrefab.transform.Find("name")?.GetComponent<TMP_Text>();
            var head = new GameObject("PT_CraftSection", typeof(RectTransform), typeof(Image), typeof(LayoutElement));
            head.transform.SetParent(parent, false);
            var img = head.GetComponent<Image>();
            var bar = g.m_craftButton != null ? g.m_craftButton.GetComponent<Image>() : null;
            if (bar != null && bar.sprite != null)
            {
                img.sprite = bar.sprite;
                img.type = Image.Type.Sliced;
                img.pixelsPerUnitMultiplier = 2f;
                img.color = new Color(0.62f, 0.55f, 0.47f, 0.9f);
            }
            else img.color = new Color(0f, 0f, 0f, 0.35f);
            // LayoutElement gives the header a fixed height inside the vertical layout.
            head.GetComponent<LayoutElement>().preferredHeight = Head;

            var ln = new GameObject("Name", typeof(RectTransform));
            var rt = (RectTransform)ln.transform;
            rt.SetParent(head.transform, false);
            UiKit.TextOn(ln, txt != null && txt.font != null ? txt.font : UiKit.Font(false));
            rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one;
            // The label leaves 28 px on the right for Fill's arrow.
            rt.offsetMin = new Vector2(8f, 0f); rt.offsetMax = new Vector2(-28f, 0f);
            label = ln.GetComponent<TextMeshProUGUI>();
            if (txt != null)
            {
                label.font = txt.font;
                label.fontSharedMaterial = txt.fontSharedMaterial;
            }
            label.text = SectionTitle(name, count);
            label.fontSize = 16f;
            label.color = new Color(1f, 0.79f, 0.43f, 1f);
            label.alignment = TextAlignmentOptions.Left;
            label.enableWordWrapping = false;
            label.overflowMode = TextOverflowModes.Ellipsis;
            label.raycastTarget = false;
            return head;
        }

        /// <summary>
        /// Uses the same name-plus-smaller-count markup as the category rows.
        /// </summary>
        static string SectionTitle(string name, int count) =>
            name + "  <size=80%><color=#a6a18a>" + count + "</color></size>";

        // Свернутые подразделы - ключи через ";" в данных персонажа.
        static HashSet<string> Collapsed()
        {
            // Read fresh on every call into a new set. With no local player the set is empty, so
            // every subsection shows open.
            var p = Player.m_localPlayer;
            var res = new HashSet<string>();
            if (p != null && p.m_customData.TryGetValue(CollapsedKey, out var raw) && !string.IsNullOrEmpty(raw))
                foreach (var s in raw.Split(';'))
                    if (s.Length > 0) res.Add(s);
            return res;
        }

        /// <summary>
        /// Flips one key. Remove returns false when the key was absent, and then the key is added.
        /// </summary>
        static void Toggle(string key)
        {
            var p = Player.m_localPlayer;
            if (p == null) return;
            var set = Collapsed();
            if (!set.Remove(key)) set.Add(key);
            // An empty set deletes the entry instead of storing an empty string.
            if (set.Count == 0) p.m_customData.Remove(CollapsedKey);
            else p.m_customData[CollapsedKey] = string.Join(";", set);
        }

        /// <summary>
        /// The grid copies the description's anchors, pivot, position and size, so it takes the
        /// description's place in the same parent.
        /// </summary>
        static void BuildGrid(InventoryGui g, TMP_Text desc)
        {
            var go = new GameObject("PT_CraftGrid", typeof(RectTransform));
            grid = (RectTransform)go.transform;
            // A new grid has no applied bottom yet, so Layout must run in full.
            bottomFor = float.NaN;
            grid.SetParent(desc.transform.parent, false);
            var src = desc.rectTransform;
            grid.anchorMin = src.anchorMin;
            grid.anchorMax = src.anchorMax;
            grid.pivot = src.pivot;
            grid.anchoredPosition = src.anchoredPosition;
            grid.sizeDelta = src.sizeDelta;

            // Верх сетки поднять до низа иконки рецепта.
            if (g.m_recipeIcon != null)
            {
                var corners = new Vector3[4];
                g.m_recipeIcon.rectTransform.GetWorldCorners(corners);
                // corners[1] is the icon's top-left corner. When that edge sits above the grid
                // top, offsetMax grows by the difference, and the grid takes over the area of the
                // icon that Header hides.
                float bottom = grid.parent.InverseTransformPoint(corners[1]).y;
                float limit = grid.localPosition.y + grid.rect.yMax;
                if (bottom > limit) grid.offsetMax += new Vector2(0f, bottom - limit);
            }

            var view = new GameObject("Viewport", typeof(RectTransform), typeof(RectMask2D), typeof(Image))
                .GetComponent<RectTransform>();
            view.SetParent(grid, false);
            view.anchorMin = Vector2.zero; view.anchorMax = Vector2.one;
            // The right 12 px stay free for the scrollbar.
            view.offsetMin = Vector2.zero; view.offsetMax = new Vector2(-12f, 0f);
            // The image is fully transparent; it gives the viewport a raycast target, so drags
            // over empty space reach the ScrollRect.
            view.GetComponent<Image>().color = new Color(0, 0, 0, 0f);

            content = new GameObject("Content", typeof(RectTransform), typeof(VerticalLayoutGroup),
                typeof(ContentSizeFitter)).GetComponent<RectTransform>();
            content.SetParent(view, false);
            // Content is pinned to the top and stretched in width. ContentSizeFitter sets its
            // height from the children, which is what the ScrollRect scrolls.
            content.anchorMin = new Vector2(0f, 1f);
            content.anchorMax = new Vector2(1f, 1f);
            content.pivot = new Vector2(0.5f, 1f);
            content.offsetMin = content.offsetMax = Vector2.zero;
            var lay = content.GetComponent<VerticalLayoutGroup>();
            lay.spacing = Gap;
            lay.childControlHeight = true;
            lay.childControlWidth = true;
            lay.childForceExpandHeight = false;
            lay.childForceExpandWidth = true;
            lay.padding = new RectOffset(2, 2, 2, 6);
            content.GetComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            scroll = go.AddComponent<ScrollRect>();
            scroll.viewport = view;
            scroll.content = content;
            scroll.horizontal = false;
            scroll.vertical = true;
            // Clamped stops scrolling past either end.
            scroll.movementType = ScrollRect.MovementType.Clamped;
            UiKit.Wheel(scroll, 110f);

            // Скроллбар - копия полосы списка рецептов.
            if (g.m_recipeListScroll != null)
            {
                // The copy is parented to the grid and pinned to its right edge, 8 px wide.
                var bar = Object.Instantiate(g.m_recipeListScroll.gameObject, grid, false)
                    .GetComponent<Scrollbar>();
                bar.name = "PT_CraftGridScroll";
                var br = (RectTransform)bar.transform;
                br.anchorMin = new Vector2(1f, 0f);
                br.anchorMax = new Vector2(1f, 1f);
                br.pivot = new Vector2(1f, 0.5f);
                br.offsetMin = new Vector2(-8f, 0f);
                br.offsetMax = Vector2.zero;
                // Listeners carried over to the copy are removed, so the bar only drives this grid
                // once assigned to the ScrollRect.
                bar.onValueChanged.RemoveAllListeners();
                scroll.verticalScrollbar = bar;
                // AutoHideAndExpandViewport hides the bar when everything fits.
                scroll.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.AutoHideAndExpandViewport;
            }
        }

        // Низ сетки - над строкой требований; при видимой кнопке вариантов - выше на ее строку.
        static void Layout(InventoryGui g)
        {
            // Fits the grid bottom to the requirements row found two levels above the craft
            // button. Without that row nothing changes.
            if (grid == null) return;
            var req = g.m_craftButton != null
                ? g.m_craftButton.transform.parent?.parent?.Find("requirements") as RectTransform : null;
            if (req == null) return;
            var corners = new Vector3[4];
            req.GetWorldCorners(corners);
            // Кнопка вариантов встает между сеткой и требованиями.
            bool varShown = g.m_variantButton != null && g.m_variantButton.gameObject.activeSelf;
            // The limit is the requirements top edge plus 2 px, plus 28 px when the variant button
            // shows. For example, a top at -200 gives -198, or -170 with the button.
            float limit = grid.parent.InverseTransformPoint(corners[1]).y + 2f + (varShown ? 28f : 0f);
            // A change under half a pixel is skipped, so the per-frame call from Gui_Recipe costs
            // nothing once fitted.
            if (Mathf.Abs(limit - bottomFor) < 0.5f) return;
            float cur = grid.localPosition.y + grid.rect.yMin;
            // The bottom edge moves by the gap. For example, a bottom at -220 with a limit of -198
            // raises offsetMin.y by 22.
            grid.offsetMin += new Vector2(0f, limit - cur);
            bottomFor = limit;

            // Кнопку вариантов - над строкой требований.
            if (g.m_variantButton != null && varShown)
            {
                var vb = (RectTransform)g.m_variantButton.transform;
                var corner = vb.parent.InverseTransformPoint(corners[1]);
                // The button's local y is set to the requirements top plus 15.
                vb.anchoredPosition = new Vector2(0f, vb.anchoredPosition.y + (corner.y + 15f - vb.localPosition.y));
            }
        }

        // Подразделы: оружие по навыку, доспех по слоту, украшения по виду.
        static (int PART, string PART_DESC) Sub(Recipe r) => SubOf(r?.m_item?.m_itemData, r?.m_item?.name);

        /// <summary>
        /// Returns the subsection order and label for an item. Missing shared data gives (99, "");
        /// categories without subsections give (0, ""), so Fill sees one group and draws no header.
        /// </summary>
        public static (int PART, string PART_DESC) SubOf(ItemDrop.ItemData it, string id)
        {
            var s = it?.m_shared;
            if (s == null) return (99, "");
            switch (OfItem(it))
            {
                case Cat.Weapons:
                    // Скипетры - отдельным подразделом.
                    if (WeaponAffixes.RegisteredKind(id) == WeaponKind.Scepters)
                        return (12, L.Id("ui.craft-sub.sceptres", "Sceptres"));
                    // Scepters were already taken out above, so they never land in a skill group.
                    switch (s.m_skillType)
                    {
                        case Skills.SkillType.Swords: return (1, L.Id("ui.craft-sub.swords", "Swords"));
                        case Skills.SkillType.Axes: return (2, L.Id("ui.craft-sub.axes", "Axes"));
                        case Skills.SkillType.Clubs: return (3, L.Id("ui.craft-sub.clubs", "Clubs"));
                        case Skills.SkillType.Knives: return (4, L.Id("ui.craft-sub.knives", "Knives"));
                        case Skills.SkillType.Spears: return (5, L.Id("ui.craft-sub.spears", "Spears"));
                        case Skills.SkillType.Polearms: return (6, L.Id("ui.craft-sub.polearms", "Polearms"));
                        case Skills.SkillType.Unarmed: return (7, L.Id("ui.craft-sub.fists", "Fists"));
                        case Skills.SkillType.Bows: return (8, L.Id("ui.craft-sub.bows", "Bows"));
                        case Skills.SkillType.Crossbows: return (9, L.Id("ui.craft-sub.crossbows", "Crossbows"));
                        case Skills.SkillType.ElementalMagic:
                        case Skills.SkillType.BloodMagic: return (10, L.Id("ui.craft-sub.staves", "Staves"));
                        // Every other weapon skill lands here.
                        default: return (11, L.Id("ui.craft-sub.throwing", "Bombs and throwing"));
                    }
                case Cat.Armor:
                    switch (s.m_itemType)
                    {
                        case ItemDrop.ItemData.ItemType.Helmet: return (1, L.Id("ui.craft-sub.helmets", "Helmets"));
                        case ItemDrop.ItemData.ItemType.Chest: return (2, L.Id("ui.craft-sub.chest", "Chest armor"));
                        case ItemDrop.ItemData.ItemType.Legs: return (3, L.Id("ui.craft-sub.legs", "Leg armor"));
                        case ItemDrop.ItemData.ItemType.Shoulder: return (4, L.Id("ui.craft-sub.capes", "Capes"));
                        case ItemDrop.ItemData.ItemType.Shield: return (5, L.Id("ui.craft-sub.shields", "Shields"));
                    }
                    return Belts.Is(it)
                        ? (6, L.Id("ui.craft-sub.belts", "Belts"))
                        : (7, L.Id("ui.craft-sub.utility", "Trinkets and utility"));
                case Cat.Jewellery:
                    return Belts.Is(it)
                        ? (1, L.Id("ui.craft-sub.belts", "Belts"))
                        : (2, L.Id("ui.craft-sub.rings", "Rings"));
                case Cat.Tools:
                    // Зубила - по виду предмета или по имени префаба.
                    if (RuneVein.ChiselOf(it) != null || (id != null && RuneVein.Chisels.Any(c => c.Id == id))) return (3, L.Id("ui.craft-sub.chisels", "Chisels"));
                    if (s.m_skillType == Skills.SkillType.Pickaxes) return (2, L.Id("ui.craft-sub.pickaxes", "Pickaxes"));
                    if (ProjectileMods.IsFishingRod(s)) return (4, L.Id("ui.craft-sub.fishing", "Fishing"));
                    return s.m_itemType == ItemDrop.ItemData.ItemType.Torch
                        ? (5, L.Id("ui.craft-sub.torches", "Torches"))
                        : (1, L.Id("ui.craft-sub.tools", "Tools"));
                case Cat.Ammo:
                    // Ammo type is matched by lowercase substring. A type containing "arrow" goes
                    // to Arrows, one containing "bolt" to Bolts, and anything else, including a
                    // null type, to Other ammo.
                    var at = (s.m_ammoType ?? "").ToLowerInvariant();
                    if (at.Contains("arrow")) return (1, L.Id("ui.craft-sub.arrows", "Arrows"));
                    if (at.Contains("bolt")) return (2, L.Id("ui.craft-sub.bolts", "Bolts"));
                    return (3, L.Id("ui.craft-sub.other-ammo", "Other ammo"));
                case Cat.Consumables:
                    // Any positive health, stamina or eitr food value makes the item Food.
                    return (s.m_food > 0 || s.m_foodStamina > 0 || s.m_foodEitr > 0)
                        ? (1, L.Id("ui.craft-sub.food", "Food"))
                        : (2, L.Id("ui.craft-sub.potions", "Potions and meads"));
            }
            return (0, "");
        }

        // Ячейка рецепта - из префаба ячейки инвентаря.
        static GameObject Cell1(InventoryGui g, InventoryGui.RecipeDataPair p, Transform parent, Recipe sel,
            List<(GameObject, Recipe)> into)
        {
            // Clones the inventory cell prefab under parent and appends (cell, recipe) to into,
            // either cells or searchCells.
            var go = Object.Instantiate(g.m_playerGrid.m_elementPrefab, parent);
            go.name = "PT_CraftCell";

            // Значки количества, качества, экипировки и прочее - гасим.
            var el = go.GetComponent<InventoryElement>();
            var icon = el != null ? el.m_icon : go.transform.Find("icon")?.GetComponent<Image>();
            if (el != null)
            {
                // Overlays such as amount, quality and equipped marks are disabled individually,
                // because their objects stay active below.
                foreach (var t in new Behaviour[] { el.m_amount, el.m_quality, el.m_equiped, el.m_queued,
                    el.m_noteleport, el.m_food, el.m_dropFocus })
                    if (t != null) t.enabled = false;
                if (el.m_durability != null) el.m_durability.gameObject.SetActive(false);
                // Mark runs after the queued image was disabled above, so it re-enables that image
                // only for the selected recipe.
                Mark(el, p.Recipe == sel);
                // Рамку привязки тоже гасим.
                var bind = go.transform.Find("binding");
                if (bind != null) bind.gameObject.SetActive(false);

                // Оставляем цепочки до иконки, выделения, подсказки и кнопки и детей
                // с известными полями ячейки; прочих детей префаба скрываем.
                var keep = new HashSet<Transform>();
                // keep collects every transform from the kept components up to, but not including,
                // the cell root. A kept child deep in the tree keeps its whole chain visible.
                foreach (var c in new Component[] { el.m_icon, el.m_selected?.transform,
                    el.m_tooltip, el.m_button })
                {
                    if (c == null) continue;
                    for (var t = c.transform; t != null && t != go.transform; t = t.parent) keep.Add(t);
                }
                // A child is kept when it or any of its descendants holds one of the known cell
                // fields; those fields were already disabled above. Every other child is hidden.
                for (int i = 0; i < go.transform.childCount; i++)
                {
                    var child = go.transform.GetChild(i);
                    if (keep.Contains(child)) continue;
                    bool wanted = false;
                    foreach (var c in new Component[] { el.m_amount, el.m_quality, el.m_equiped, el.m_queued,
                        el.m_noteleport, el.m_food, el.m_dropFocus, el.m_durability, el.m_touchRect })
                        if (c != null && (c.transform == child || c.transform.IsChildOf(child))) { wanted = true; break; }
                    // binding is skipped here because it was already deactivated above.
                    if (!wanted && child.name != "binding") child.gameObject.SetActive(false);
                }
            }
            var item = p.Recipe.m_item.m_itemData;
            if (icon != null)
            {
                icon.enabled = true;
                icon.sprite = item.GetIcon();
                // Recipes that cannot be crafted now show at 45% opacity.
                icon.color = p.CanCraft ? Color.white : new Color(1, 1, 1, 0.45f);
            }

            var recipe = p.Recipe;
            var handler = go.GetComponentInChildren<UIInputHandler>();
            if (handler != null)
            {
                // Every handler is cleared and only left-down is wired, so a press selects this
                // recipe, or crafts it with Ctrl held.
                handler.m_onLeftDown = null;
                handler.m_onRightDown = null;
                handler.m_onLeftClick = null;
                handler.m_onLeftUp = null;
                handler.m_onPointerEnter = null;
                handler.m_onLeftDown += _ => Click(g, recipe);
            }
            // Подсказка по образцу предмета первого качества с полной прочностью.
            var tip = el?.m_tooltip ?? go.GetComponentInChildren<UITooltip>();
            if (tip != null)
            {
                // A clone is used so the recipe's own item data stays untouched. The tooltip shows
                // quality 1 at full durability, with the recipe's prefab as drop prefab.
                var ghost = item.Clone();
                ghost.m_quality = 1;
                ghost.m_durability = ghost.GetMaxDurability();
                ghost.m_dropPrefab = recipe.m_item.gameObject;
                Implicits.MarkPreview(ghost);
                g.m_playerGrid.CreateItemTooltip(ghost, tip);
            }

            // The cell is recorded so Mark can move the selection later without a rebuild.
            into.Add((go, recipe));
            return go;
        }

        // Иконку и название рецепта прячем, кнопку вариантов переносим; show - вернуть.
        static void Header(InventoryGui g, bool show)
        {
            // show false hides the recipe icon and name and re-anchors the variant button; show
            // true only returns the button to its saved spot.
            if (g == null) return;
            if (g.m_recipeIcon != null && !show) g.m_recipeIcon.enabled = false;
            if (g.m_recipeName != null && !show) g.m_recipeName.enabled = false;
            // Without a variant button only the icon and name are affected.
            var vb = g.m_variantButton != null ? g.m_variantButton.transform as RectTransform : null;
            if (vb == null) return;
            if (show)
            {
                // Вернуть кнопку вариантов на прежнее место и привязку.
                if (variantPos.HasValue)
                {
                    // The button returns to the top-left anchor and its saved position.
                    vb.anchorMin = vb.anchorMax = new Vector2(0, 1);
                    vb.anchoredPosition = variantPos.Value;
                    variantPos = null;
                }
                return;
            }
            // The position is saved once per hiding. bottomFor is reset so Layout refits both grid
            // and button.
            if (!variantPos.HasValue) { variantPos = vb.anchoredPosition; bottomFor = float.NaN; }
            // Bottom-centre anchoring lets Layout set the button's y relative to the requirements
            // row.
            vb.anchorMin = vb.anchorMax = new Vector2(0.5f, 0f);
        }

        // Поиск идет, пока в запросе есть слова.
        static bool Searching => words.Length > 0;

        // Фокус в поле поиска.
        internal static bool Typing => searchField != null && searchField.isActiveAndEnabled && searchField.isFocused;

        /// <summary>
        /// The list's base height shrinks by the field height while the list is shifted.
        /// </summary>
        static float ListBase(InventoryGui g) => g.m_recipeListBaseSize - (shifted ? FieldShift : 0f);

        /// <summary>
        /// Creates the search field once, in the parent of the list viewport, and wires typing, Esc
        /// and selection. A missing list root or parent leaves it unmade, and later calls retry.
        /// </summary>
        static void EnsureField(InventoryGui g)
        {
            if (searchField != null || g.m_recipeListRoot == null) return;
            listViewport = g.m_recipeListRoot.parent as RectTransform;
            var parent = listViewport != null ? listViewport.parent as RectTransform : null;
            if (parent == null) return;
            listScrollbar = g.m_recipeListScroll != null ? g.m_recipeListScroll.transform as RectTransform : null;
            shifted = false;
            // Ширина - как у списка; до раскладки - запасная.
            float w = listViewport.rect.width > 1f ? listViewport.rect.width : 187f;
            searchField = (TreeSearchInput)SettingsWindow.MakeSearchField(parent, new Vector2(0f, -1f),
                new Vector2(w, FieldH), L.Id("ui.craft-search.hint", "Search items"),
                OnTyped, out fieldClear, go => go.AddComponent<TreeSearchInput>());
            searchField.name = "PT_CraftSearch";
            // Текст не сбрасывается при скрытии поля.
            searchField.resetOnDeActivation = false;
            // Esc в поле - очистить запрос и запомнить кадр, чтобы окно не закрылось.
            searchField.FinishEditing = cancel => {
                // Esc clears the query; escFrame lets Gui_KeepOpen hold the window open for this
                // frame and the next.
                if (cancel) { escFrame = Time.frameCount; searchField.ClearQuery(); }
                searchField.Blur();
            };
            searchField.EscapeKey = () => escFrame = Time.frameCount;
            // Selecting the field starts building result cells and the English name parse before
            // any text is typed.
            searchField.onSelect.AddListener(_ => { warmWanted = true; warmCheck = true; KickEnglish(); });
            GameLook(g, searchField);
        }

        // Вид как у поля поиска в меню строительства, шрифт - как у списка рецептов.
        internal static void GameLook(InventoryGui g, TMP_InputField input)
        {
            // The look is copied from the build menu's non-public m_searchField through Traverse.
            // Without it, the field keeps its own sprite.
            var vanilla = Hud.instance != null && Hud.instance.m_buildUi != null
                ? Traverse.Create(Hud.instance.m_buildUi).Field("m_searchField").GetValue<TMP_InputField>() : null;
            var look = vanilla != null ? vanilla.GetComponent<Image>() : null;
            var mine = input.GetComponent<Image>();
            if (mine != null && look != null && look.sprite != null)
            {
                mine.sprite = look.sprite;
                mine.type = look.type;
                mine.color = look.color;
                mine.material = look.material;
                mine.pixelsPerUnitMultiplier = look.pixelsPerUnitMultiplier;
            }
            var txt = g.m_recipeElementPrefab != null
                ? g.m_recipeElementPrefab.transform.Find("name")?.GetComponent<TMP_Text>() : null;
            // Without the recipe element's font, the field keeps its default font.
            if (txt == null || txt.font == null) return;
            foreach (var t in new[] { input.textComponent, input.placeholder as TMP_Text })
            {
                if (t == null) continue;
                t.font = txt.font;
                t.fontSharedMaterial = txt.fontSharedMaterial;
                t.fontSize = 16f;
            }
        }

        // Показать или спрятать поле поиска вместе со своей раскладкой.
        static void SyncField(InventoryGui g, bool show)
        {
            if (g == null) return;
            if (show)
            {
                // The field is created only when shown; hiding it never creates it.
                EnsureField(g);
                // Другой станок - запрос очищается.
                var station = Player.m_localPlayer != null ? Player.m_localPlayer.GetCurrentCraftingStation() : null;
                // A different crafting station, including none, clears the query. On the first
                // show with no station, both sides are null and nothing resets.
                if (station != fieldStation) { fieldStation = station; ResetQuery(); }
            }
            if (searchField == null) return;
            if (searchField.gameObject.activeSelf != show) searchField.gameObject.SetActive(show);
            // The list shift follows the field's visibility, so the list never sits under a hidden
            // field.
            Shift(show);
        }

        // Сдвинуть верх списка и его полосы вниз на высоту поля - или вернуть.
        static void Shift(bool on)
        {
            // The offsets are relative, so repeating a state would move the list twice.
            if (on == shifted) return;
            shifted = on;
            // Moving offsetMax.y down by 34 lowers the top edges of the viewport and scrollbar by
            // the field height plus gap.
            float d = on ? -FieldShift : FieldShift;
            foreach (var r in new[] { listViewport, listScrollbar })
                if (r != null) r.offsetMax += new Vector2(0f, d);
        }

        /// <summary>
        /// typed holds the raw field text. dirtyAt is the unscaled time when it should be applied,
        /// or -1 when nothing is pending.
        /// </summary>
        static string typed = "";
        static float dirtyAt = -1f;
        // Кадр нажатия Esc в поле - в этот и следующий кадр окно не закрывается.
        static int escFrame = -10;
        /// <summary>
        /// Folded query words. Searching is simply "there are words", so whitespace-only text means
        /// no search.
        /// </summary>
        static string[] words = new string[0];

        /// <summary>
        /// blocks holds one result section per category; hits holds one entry per recipe.
        /// </summary>
        static readonly List<Block> blocks = new List<Block>();
        static readonly List<Hit> hits = new List<Hit>();
        /// <summary>
        /// searchCells lets Mark move the highlight in the results; pairs maps each recipe to its
        /// current pair for craftability.
        /// </summary>
        static readonly List<(GameObject, Recipe)> searchCells = new List<(GameObject, Recipe)>();
        static readonly Dictionary<Recipe, InventoryGui.RecipeDataPair> pairs =
            new Dictionary<Recipe, InventoryGui.RecipeDataPair>();

        /// <summary>
        /// One category section in the search results. Shown counts the hits that matched in the
        /// last Rule.
        /// </summary>
        class Block
        {
            public Cat C;
            public string Label;
            public GameObject Head, Box;
            public TextMeshProUGUI Title;
            public GridLayoutGroup Lay;
            public int Shown;
        }

        /// <summary>
        /// One searchable recipe. Go and Icon stay null until WarmStep builds its cell.
        /// </summary>
        class Hit
        {
            public Recipe R;
            public Block B;
            public string Name;      // свернутое для поиска
            public string En;        // по-английски, если интерфейс не английский
            public bool EnDone;
            public GameObject Go;
            public Image Icon;       // бледная, когда не скрафтить
        }

        /// <summary>
        /// Debounces typing: each change pushes the apply time 0.05 s ahead. Keys at t = 10.00 and
        /// 10.03 apply once at 10.08. Empty text also schedules an apply, which ends the search.
        /// </summary>
        static void OnTyped(string raw)
        {
            typed = raw ?? "";
            if (fieldClear != null) fieldClear.gameObject.SetActive(typed.Length > 0);
            if (typed.Length > 0) { warmWanted = true; warmCheck = true; KickEnglish(); }
            dirtyAt = Time.unscaledTime + QueryDelay;
        }

        /// <summary>
        /// Folds the text and splits on spaces and tabs, dropping empty pieces. So "  iron  sword "
        /// gives two words.
        /// </summary>
        static string[] Split(string raw) =>
            Wiki.FoldSearch(raw ?? "").Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);

        // Каждый кадр: применить отложенный запрос и дособрать результаты.
        static void TickSearch(InventoryGui g)
        {
            // Runs from the UpdateRecipe postfix; nothing happens while the field is hidden.
            if (searchField == null || !searchField.gameObject.activeInHierarchy) return;
            if (dirtyAt >= 0f && Time.unscaledTime >= dirtyAt)
            {
                dirtyAt = -1f;
                // dirtyAt is cleared first, so the query applies once per pause in typing.
                ApplyQuery(g);
            }
            // Собирать, когда поле тронули или идет поиск.
            if (warmWanted || Searching) WarmStep(g);
        }

        /// <summary>
        /// Handles four cases: same words during search (nothing), entering search, changing words,
        /// and leaving search. Empty to empty falls through without effect.
        /// </summary>
        static void ApplyQuery(InventoryGui g)
        {
            var next = Split(typed);
            bool was = Searching;
            // Words equal to the current ones change nothing, so an extra space does not reset the
            // results' scroll.
            if (was && words.SequenceEqual(next)) return;    // слова те же
            words = next;
            if (Searching)
            {
                RefreshSearch(g);                            // результаты - с начала
                // New words show results from the top.
                searchRoot.anchoredPosition = Vector2.zero;
                if (scroll != null) scroll.velocity = Vector2.zero;
                // Entering search removes the category row highlight.
                if (!was) PaintRows();
            }
            else if (was)
            {
                // Leaving search returns the category grid. It is rebuilt only if it went stale or
                // the selection changed during the search.
                ShowCategoryGrid();
                PaintRows();
                // Сетка устарела или выбран другой рецепт - пересобрать.
                bool pick = g.m_selectedRecipe.Recipe != lastSel;
                if (normalStale | pick)
                {
                    normalStale = false;
                    force = true;
                    Build(g);
                }
                // Вышли из поиска - вернуть выбранный рецепт на экран.
                if (pick) ScrollToSelected(g);
            }
        }

        /// <summary>
        /// Finds the selected recipe's cell in the category grid and scrolls so it shows near the
        /// top. If the cell is not there, nothing moves.
        /// </summary>
        static void ScrollToSelected(InventoryGui g)
        {
            var sel = g.m_selectedRecipe.Recipe;
            foreach (var c in cells)
            {
                if (c.Item2 != sel || c.Item1 == null) continue;
                // Layout is rebuilt first, so the cell's position is current.
                LayoutRebuilder.ForceRebuildLayoutImmediate(content);
                // The offset is the cell's depth under content minus one cell, clamped at 0. A
                // cell at local y -300 gives a scroll of 250; one near the top gives 0.
                content.anchoredPosition = new Vector2(0f,
                    Mathf.Max(0f, -content.InverseTransformPoint(c.Item1.transform.position).y - Cell));
                return;
            }
        }

        static void ResetQuery()
        {
            typed = "";
            dirtyAt = -1f;
            // SetTextWithoutNotify avoids calling OnTyped, which would schedule another apply.
            if (searchField != null && searchField.text.Length > 0) searchField.SetTextWithoutNotify("");
            if (fieldClear != null) fieldClear.gameObject.SetActive(false);
            // The grid is swapped back only when a search was running.
            if (Searching)
            {
                words = new string[0];
                ShowCategoryGrid();
                force = true;    // структура та же - сигнатура не даст пересобрать
                normalStale = true;
                // Снять подсветку разделов, оставшуюся от поиска.
                PaintRows();
            }
        }

        // Подсветка выбранного раздела; при поиске - ни одного.
        static void PaintRows()
        {
            // During search every row's highlight is off; otherwise only the row of chosen is on.
            for (int i = 0; i < catRows.Count; i++)
            {
                var s = catRows[i] != null ? catRows[i].transform.Find("selected") : null;
                if (s != null) s.gameObject.SetActive(!Searching && rowCats[i] == chosen);
            }
        }

        // Вернуть обычную сетку раздела вместо результатов.
        static void ShowCategoryGrid()
        {
            // Nothing happens before the search root exists.
            if (searchRoot == null || content == null) return;
            searchRoot.gameObject.SetActive(false);
            content.gameObject.SetActive(true);
            if (scroll != null)
            {
                scroll.content = content;
                scroll.velocity = Vector2.zero;       // иначе докатывалась прежняя прокрутка
            }
        }

        /// <summary>
        /// Called only after ShowGrid and EnsureHits succeeded, so content and searchRoot both
        /// exist.
        /// </summary>
        static void ShowResults()
        {
            content.gameObject.SetActive(false);
            // Корень мог собираться скрытым нулевым масштабом.
            searchRoot.localScale = Vector3.one;
            searchRoot.gameObject.SetActive(true);
            if (scroll != null)
            {
                scroll.content = searchRoot;
                scroll.velocity = Vector2.zero;
            }
        }

        // Корень результатов поиска - рядом с обычной сеткой, в том же окне прокрутки.
        static void EnsureSearchRoot(InventoryGui g)
        {
            // The search root is a sibling of content under the same viewport, with the same
            // layout settings, so the ScrollRect can switch between them.
            if (searchRoot != null) return;
            searchRoot = new GameObject("PT_CraftSearchResults",
                typeof(RectTransform), typeof(VerticalLayoutGroup), typeof(ContentSizeFitter))
                .GetComponent<RectTransform>();
            searchRoot.SetParent(content.parent, false);
            searchRoot.anchorMin = new Vector2(0f, 1f);
            searchRoot.anchorMax = new Vector2(1f, 1f);
            searchRoot.pivot = new Vector2(0.5f, 1f);  // пивот сверху, иначе верх рвется
            searchRoot.offsetMin = searchRoot.offsetMax = Vector2.zero;
            var lay = searchRoot.GetComponent<VerticalLayoutGroup>();
            lay.spacing = Gap;
            lay.childControlHeight = true;
            lay.childControlWidth = true;
            lay.childForceExpandHeight = false;
            lay.childForceExpandWidth = true;
            lay.padding = new RectOffset(2, 2, 2, 6);
            searchRoot.GetComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            // Label that Rule shows when nothing matched.
            var nothingRt = new GameObject("PT_CraftSearchNothing",
                typeof(RectTransform), typeof(LayoutElement)).GetComponent<RectTransform>();
            nothingRt.SetParent(searchRoot, false);
            var src = g.m_recipeElementPrefab.transform.Find("name")?.GetComponent<TMP_Text>();
            UiKit.TextOn(nothingRt.gameObject, src != null && src.font != null ? src.font : UiKit.Font(false));
            nothingRt.GetComponent<LayoutElement>().preferredHeight = 60f;
            nothing = nothingRt.GetComponent<TextMeshProUGUI>();
            if (src != null)
            {
                nothing.font = src.font;
                nothing.fontSharedMaterial = src.fontSharedMaterial;
            }
            nothing.text = L.Id("ui.craft-search.none", "Nothing found");
            nothing.fontSize = Strip;
            nothing.color = new Color(0.66f, 0.66f, 0.66f, 1f);
            nothing.alignment = TextAlignmentOptions.Center;
            nothing.raycastTarget = false;
            // Both start hidden until a search runs or WarmStep builds in the background.
            nothingRt.gameObject.SetActive(false);
            searchRoot.gameObject.SetActive(false);
        }

        // Снести собранные результаты.
        static void ClearHits()
        {
            // Result cells are children of the section boxes, so destroying heads and boxes
            // removes them too.
            foreach (var b in blocks)
            {
                if (b.Head != null) Object.Destroy(b.Head);
                if (b.Box != null) Object.Destroy(b.Box);
            }
            blocks.Clear();
            hits.Clear();
            searchCells.Clear();
            // Zero hits and sig 0 make the next EnsureHits rebuild.
            hitsSig = 0;
            warm = 0;
        }

        static void EnsureHits(InventoryGui g)
        {
            EnsureSearchRoot(g);
            // Подпись: язык и набор рецептов.
            int sig = 17 + L.CurrentLanguage().GetHashCode();   // смена языка - иные имена
            // The hash covers the interface language and the recipe ids in order. It ignores
            // craftability, which RefreshSearch repaints instead.
            foreach (var p in g.m_availableRecipes)
                sig = sig * 31 + (p.Recipe != null ? p.Recipe.GetInstanceID() : 0);
            // pairs is rebuilt on every call, even when the hits are reused, so CanCraft stays
            // current.
            pairs.Clear();
            foreach (var p in g.m_availableRecipes)
                if (p.Recipe != null) pairs[p.Recipe] = p;

            // Existing hits are kept only for the same signature, so built cells survive reopening
            // the search.
            if (sig == hitsSig && hits.Count > 0) return;
            ClearHits();
            hitsSig = sig;
            foreach (var cat in Order)
            {
                // Within a category, hits follow the subsection number, matching the category
                // grid's order but without subsection headers.
                var list = g.m_availableRecipes.Where(p => p.Recipe != null && Of(p.Recipe) == cat)
                    .OrderBy(p => Sub(p.Recipe).PART).ToList();
                if (list.Count == 0) continue;
                // Шапка с названием и счетом; при одном разделе в результатах ее прячет Rule.
                var head = SectionHead(g, searchRoot, Name(cat), list.Count, out var title);
                var box = new GameObject("PT_CraftSectionGrid", typeof(RectTransform), typeof(GridLayoutGroup));
                box.transform.SetParent(searchRoot, false);
                var lay = box.GetComponent<GridLayoutGroup>();
                lay.cellSize = new Vector2(Cell, Cell);
                lay.spacing = new Vector2(Gap, Gap);
                lay.startCorner = GridLayoutGroup.Corner.UpperLeft;
                lay.childAlignment = TextAnchor.UpperLeft;
                lay.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
                // 1 is a placeholder; Rule sets the real column count from the width.
                lay.constraintCount = 1;
                // A block is made even before its cells exist, so Rule can count matches right
                // away.
                var block = new Block { C = cat, Label = Name(cat), Head = head, Box = box, Title = title, Lay = lay };
                blocks.Add(block);
                foreach (var p in list)
                {
                    // Ищут по показанному имени.
                    var shownName = Localization.instance != null
                        ? Localization.instance.Localize(p.Recipe.m_item.m_itemData.m_shared.m_name)
                        : p.Recipe.m_item.m_itemData.m_shared.m_name;
                    // The shown name is folded once here, so Matches compares folded words against
                    // folded names.
                    hits.Add(new Hit { R = p.Recipe, B = block, Name = Wiki.FoldSearch(shownName) });
                }
            }
            // New blocks are appended after the label, so it is moved back to the end.
            nothing.transform.SetAsLastSibling();   // сообщение - после всех разделов
        }

        // Ячейки результатов собираются по кусочку - не дольше WarmSliceMs за кадр.
        static void WarmStep(InventoryGui g)
        {
            // Without the grid there is nowhere to build cells.
            if (content == null) return;
            // Once every hit has a cell and no recheck is pending, only the hidden-when-idle rule
            // remains.
            if (hits.Count > 0 && warm >= hits.Count && !warmCheck)
            {
                // Все собрано - без поиска результаты скрыты.
                if (!Searching && searchRoot.gameObject.activeSelf) searchRoot.gameObject.SetActive(false);
                return;
            }
            // warmCheck is cleared before EnsureHits, so one recheck covers a changed language or
            // recipe set.
            warmCheck = false;
            EnsureHits(g);
            if (warm >= hits.Count) return;
            // Без поиска собирать в невидимом корне - нулевой масштаб.
            if (!Searching && !searchRoot.gameObject.activeSelf)
            {
                // Zero scale keeps the root active, so layout still runs, while nothing shows.
                // ShowResults restores scale 1.
                searchRoot.localScale = Vector3.zero;
                searchRoot.gameObject.SetActive(true);
            }
            var watch = System.Diagnostics.Stopwatch.StartNew();
            var sel = g.m_selectedRecipe.Recipe;
            bool built = false;
            // The check runs before each cell, so at least one cell is built per frame. With cells
            // costing about 1 ms, about 4 are built each frame.
            while (warm < hits.Count && watch.Elapsed.TotalMilliseconds < WarmSliceMs)
            {
                var h = hits[warm++];
                // A hit whose recipe left the list gets no cell, but warm still moves past it.
                if (!pairs.TryGetValue(h.R, out var p)) continue;
                h.Go = Cell1(g, p, h.B.Box.transform, sel, searchCells);
                h.Icon = IconOf(h.Go);
                // A new cell shows only during a search and only when it matches.
                h.Go.SetActive(Searching && Matches(h));
                built = true;
            }
            // Counts and headers are recomputed after new cells appear.
            if (built && Searching) Rule();
        }

        /// <summary>
        /// Same lookup as Cell1: the element's icon, or a child named icon.
        /// </summary>
        static Image IconOf(GameObject go)
        {
            var el = go.GetComponent<InventoryElement>();
            return el != null ? el.m_icon : go.transform.Find("icon")?.GetComponent<Image>();
        }

        static void MarkSearchCells(Recipe r)
        {
            foreach (var c in searchCells) Mark(c.Item1 != null ? c.Item1.GetComponent<InventoryElement>() : null, c.Item2 == r);
        }

        // Показать результаты текущего запроса.
        static void RefreshSearch(InventoryGui g)
        {
            // Shows the results for the current words. Rule counts every hit, built or not, so
            // section counts and "nothing found" are right even before all cells exist.
            if (!ShowGrid(g)) return;
            EnsureHits(g);
            ShowResults();
            MarkSearchCells(g.m_selectedRecipe.Recipe);
            foreach (var h in hits)
            {
                if (h.Icon == null || !pairs.TryGetValue(h.R, out var p)) continue;
                // Craftability is repainted from pairs, since EnsureHits may have reused older
                // cells.
                h.Icon.color = p.CanCraft ? Color.white : new Color(1, 1, 1, 0.45f);
            }
            Rule();
        }

        /// <summary>
        /// Every word must occur in the folded shown name or in the English name: AND across words,
        /// OR across the two names. With no words, everything matches.
        /// </summary>
        static bool Matches(Hit h)
        {
            // The English name is looked up once, and only after the map exists. Before that, En
            // stays null and EnDone false, so a later call fills it.
            if (english != null && !h.EnDone)
            {
                h.EnDone = true;
                h.En = EnglishOf(h.R);
            }
            // For example, words "iron" and "sword" match the name "iron sword". The name "sword"
            // with no English name fails on "iron".
            foreach (var w in words)
                if (h.Name.IndexOf(w, StringComparison.Ordinal) < 0 &&
                    (h.En == null || h.En.IndexOf(w, StringComparison.Ordinal) < 0))
                    return false;
            return true;
        }

        // Показать совпавшие ячейки и разделы с ними, шапки - только при нескольких разделах.
        static void Rule()
        {
            // Shown counts are reset, then recomputed from every hit.
            foreach (var b in blocks) b.Shown = 0;
            foreach (var h in hits)
            {
                bool ok = Matches(h);
                if (ok) h.B.Shown++;
                if (h.Go != null && h.Go.activeSelf != ok) h.Go.SetActive(ok);
            }
            int secs = 0;
            foreach (var b in blocks) if (b.Shown > 0) secs++;
            foreach (var b in blocks)
            {
                bool any = b.Shown > 0;
                if (b.Box.activeSelf != any) b.Box.SetActive(any);
                // A header shows only when at least two sections have matches.
                if (b.Head.activeSelf != (any && secs > 1)) b.Head.SetActive(any && secs > 1);
                if (any) b.Title.text = SectionTitle(b.Label, b.Shown);
            }
            if (nothing.gameObject.activeSelf != (secs == 0)) nothing.gameObject.SetActive(secs == 0);
            // Число колонок - по ширине результатов.
            int cols = Mathf.Max(1, Mathf.FloorToInt((searchRoot.rect.width + Gap) / (Cell + Gap)));
            foreach (var b in blocks) if (b.Lay.constraintCount != cols) b.Lay.constraintCount = cols;
            // Layout is rebuilt at once, so shown and hidden cells do not overlap for a frame.
            LayoutRebuilder.ForceRebuildLayoutImmediate(searchRoot);
        }

        // Английские имена предметов - из файлов перевода игры, разбором в фоновой задаче.
        static void KickEnglish()
        {
            // Runs once per session: an existing map or a started task ends it.
            if (english != null || englishTask != null) return;
            try
            {
                if (Localization.instance == null || Localization.instance.GetSelectedLanguage() == "English")
                {
                    // With an English interface or no localization no map is needed; the check runs
                    // again on the next call, so a later language switch still starts the task.
                    return;  // английский - словарь не нужен
                }
                // The localization texts and the Localization instance are taken on the main
                // thread; the task works only with these.
                var texts = new List<string>();
                foreach (var f in Localization.m_localizationSettings.Localizations)
                    if (f != null) texts.Add(f.text);
                var loc = Localization.instance;
                // В фоне - только копии текстов; ключи item_* и первый столбец перевода.
                englishTask = Task.Run(() =>
                {
                    var map = new Dictionary<string, string>();
                    try
                    {
                        foreach (string text in texts)
                        {
                            var sr = new StringReader(text);
                            sr.ReadLine();   // шапка
                            // The first line of each text is skipped. From each later row whose
                            // first cell starts with item_, the second cell, trimmed, is stored
                            // under the first. A later file overwrites an earlier key.
                            foreach (var cells in loc.DoQuoteLineSplit(sr))
                                if (cells.Count > 1 && cells[0].StartsWith("item_", StringComparison.Ordinal))
                                    map[cells[0]] = cells[1].Trim();
                        }
                    }
                    catch (Exception ex) { Plugin.Log?.LogWarning("[Craft search] English names: " + ex.Message); map.Clear(); }
                    english = map;                // готов - запись атомарная
                });
            }
            catch (Exception ex) { Plugin.Log?.LogWarning("[Craft search] English names: " + ex.Message); english = new Dictionary<string, string>(); }
        }

        // Английское имя: ключ с $ - по словарю, иначе по показанному имени.
        static string EnglishOf(Recipe r)
        {
            // A "$key" name is looked up without its $; any other name goes through
            // L.EnglishOfShown. With an English interface, or before the map exists, the result is
            // null.
            var name = r.m_item.m_itemData.m_shared.m_name;
            if (string.IsNullOrEmpty(name) || english == null
                || Localization.instance.GetSelectedLanguage() == "English") return null;
            string en;
            if (name[0] == '$')
            {
                if (!english.TryGetValue(name.Substring(1), out en)) return null;
            }
            else
                en = L.EnglishOfShown(name);
            // The English name is folded the same way as the shown name, so the same query words
            // compare against both.
            return string.IsNullOrEmpty(en) ? null : Wiki.FoldSearch(en);
        }

        /// <summary>
        /// Read-only hooks that expose internal state to tests.
        /// </summary>
        internal static TMP_InputField TestField => searchField;
        internal static RectTransform TestListViewport => listViewport;
        internal static RectTransform TestListScrollbar => listScrollbar;
        internal static ScrollRect TestScroll => scroll;
        internal static RectTransform TestCategoryGrid => content;
        internal static RectTransform TestResults => searchRoot;
        internal static bool TestSearching => Searching;
        internal static string TestChosen => chosen?.ToString() ?? "";
        /// <summary>
        /// Hits still waiting for a cell.
        /// </summary>
        internal static int TestWarmLeft => hits.Count - warm;
        internal static bool TestWarmed => hits.Count > 0 && warm >= hits.Count;
        internal static string TestCatOf(Recipe r) => Of(r).ToString();
        internal static int TestResultCells => hits.Count(h => h.Go != null && h.Go.activeSelf);
        internal static int TestResultMatches => hits.Count(Matches);
        internal static string TestFirstResult =>
            hits.Where(h => h.Go != null && h.Go.activeSelf).Select(h => h.R.m_item.m_itemData.m_shared.m_name)
                .FirstOrDefault() ?? "";
        internal static bool TestNothing => nothing != null && nothing.gameObject.activeInHierarchy;
        internal static string TestNothingText => nothing != null ? nothing.text : "";
        internal static Recipe TestSelected =>
            InventoryGui.instance != null ? InventoryGui.instance.m_selectedRecipe.Recipe : null;

        /// <summary>
        /// Applies a pending query at once, without waiting for QueryDelay.
        /// </summary>
        internal static void TestApply()
        {
            var g = InventoryGui.instance;
            if (g != null && dirtyAt >= 0f)
            {
                dirtyAt = -1f;
                ApplyQuery(g);
            }
        }

        /// <summary>
        /// Matches against the given names with words swapped in temporarily; finally restores the
        /// live words even if Matches throws.
        /// </summary>
        internal static bool TestMatch(string name, string englishName, string query)
        {
            var saved = words;
            words = Split(query);
            try
            {
                return Matches(new Hit
                {
                    Name = Wiki.FoldSearch(name),
                    En = englishName != null ? Wiki.FoldSearch(englishName) : null,
                    EnDone = true
                });
            }
            finally { words = saved; }
        }

        /// <summary>
        /// Picks the category shown in the given left-list row; an out-of-range row does nothing.
        /// </summary>
        internal static void TestPick(int row)
        {
            var g = InventoryGui.instance;
            if (g != null && row >= 0 && row < rowCats.Count) Pick(g, rowCats[row]);
        }

        /// <summary>
        /// Selects the first visible result, as a click would, but without the Ctrl craft.
        /// </summary>
        internal static void TestClickResult()
        {
            var g = InventoryGui.instance;
            var h = hits.FirstOrDefault(x => x.Go != null && x.Go.activeSelf);
            if (g != null && h != null) Select(g, h.R);
        }

        // После списка рецептов - своя раскладка; ошибка - вернуть обычную.
        [HarmonyPatch(typeof(InventoryGui), "UpdateRecipeList")]
        static class Gui_List
        {
            /// <summary>
            /// Priority.Last runs this postfix after other postfixes on the method, so the hiding
            /// of game rows comes last.
            /// </summary>
            [HarmonyPriority(Priority.Last)]
            static void Postfix(InventoryGui __instance)
            {
                // On any error, the error is logged once and the game's own list is restored.
                try { Build(__instance); }
                catch (Exception e) { LogOnce.Say("[Крафт по категориям]", e.ToString(), true); Clear(__instance, true); }
            }
        }

        [HarmonyPatch(typeof(InventoryGui), "UpdateRecipe")]
        static class Gui_Recipe
        {
            /// <summary>
            /// Runs every frame the recipe panel updates. Search ticks first, and their errors are
            /// logged without stopping the re-hiding below.
            /// </summary>
            static void Postfix(InventoryGui __instance)
            {
                try { TickSearch(__instance); }
                catch (Exception e) { LogOnce.Say("[Крафт по категориям]", e.ToString(), true); }
                // Своей сетки нет - игра рисует свое описание.
                if (grid == null || !grid.gameObject.activeSelf) return;
                // Leaving the craft tab, or starting to salvage, drops the view without re-showing
                // the game rows.
                if (!Active(__instance)) { Clear(__instance, false); return; }
                // Игра каждый кадр включает описание и шапку - выключаем снова.
                if (__instance.m_recipeDecription != null) __instance.m_recipeDecription.enabled = false;
                // Header and Layout are reapplied each frame; Layout returns early once nothing
                // moved.
                Header(__instance, false);
                Layout(__instance);
            }
        }

        // Пока печатают в поле - персонаж не управляется.
        [HarmonyPatch(typeof(PlayerController), "TakeInput")]
        static class Controller_TakeInput
        {
            /// <summary>
            /// While the field has focus, the controller takes no input, so typed keys do not move
            /// the character.
            /// </summary>
            static void Postfix(ref bool __result)
            {
                if (Typing) __result = false;
            }
        }

        // Во время печати и сразу после Esc в поле окно не закрывается.
        [HarmonyPatch(typeof(InventoryGui), "Update")]
        static class Gui_KeepOpen
        {
            /// <summary>
            /// Priority.First runs the prefix before other Update prefixes see m_shownFrames.
            /// </summary>
            [HarmonyPriority(Priority.First)]
            static void Prefix(InventoryGui __instance)
            {
                // m_shownFrames is reset while typing and in the Esc frame and the frame after
                // (difference of 0 or 1).
                if (Typing || Time.frameCount - escFrame <= 1) __instance.m_shownFrames = 0;
            }
        }

        // Окно закрыли - сбросить поиск и собранные результаты.
        [HarmonyPatch(typeof(InventoryGui), "Hide")]
        static class Gui_Hide
        {
            /// <summary>
            /// Closing drops the query and every result cell. The next search rebuilds them through
            /// EnsureHits.
            /// </summary>
            static void Postfix()
            {
                warmWanted = false;
                ResetQuery();
                ClearHits();
            }
        }

        // Окно уничтожено - сбросить статическое состояние.
        [HarmonyPatch(typeof(InventoryGui), "OnDestroy")]
        static class Gui_Destroy
        {
            /// <summary>
            /// Runs before the window is destroyed. Cells and rows go with the window, so these
            /// lists are only emptied, while ClearHits still destroys its blocks.
            /// </summary>
            static void Prefix()
            {
                warmWanted = false;
                typed = "";
                words = new string[0];
                dirtyAt = -1f;
                // ClearHits also resets hitsSig and warm, so a new window starts warming from the
                // first hit.
                ClearHits();
                pairs.Clear();
                catRows.Clear();
                rowCats.Clear();
            }
        }
    }
}
