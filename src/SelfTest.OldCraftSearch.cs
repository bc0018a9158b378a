using System;
using System.Collections;
using System.Diagnostics;
using HarmonyLib;
using PassiveTree.UI;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace PassiveTree
{
  public static partial class SelfTest
  {
    // The search field on the Craft tab, with nobody's hands on it.
    private static IEnumerator Craft(Player p)
    {
      ErrStart();
      bad = 0;
      Clear(p);
      yield return ToArena(p);
      var gui = InventoryGui.instance;

      // Everything craftable, so that the cells have enough recipes to chew on
      // and the numbers below say something.
      foreach (var r in ObjectDB.instance.m_recipes)
        if ((bool)r && (bool)r.m_item && r.m_enabled)
          p.AddKnownRecipe(r);

      // For free, where the player stands.
      Vector3 pos = p.transform.position + p.transform.forward * 1.7f;
      pos.y = ZoneSystem.instance.GetGroundHeight(pos);
      var go = UnityEngine.Object.Instantiate(
        ZNetScene.instance.GetPrefab("piece_workbench"),
        pos, Quaternion.LookRotation(-p.transform.forward));
      yield return W(ArenaFlat);
      var st = go.GetComponentInChildren<CraftingStation>();
      yield return Frame();
      if (!gui.InCraftTab())
      {
        gui.OnTabCraftPressed();
        yield return W(0.5f);
      }

      var field = CraftCategories.TestField;
      Check(field != null && field.gameObject.activeInHierarchy,
        $"field shown on the Craft tab: {field != null}, recipes {gui.m_availableRecipes.Count}, " +
        $"grid {CraftCategories.GridShown}");
      if (field == null)
      {
        Line("  craftsearch: no field, stop");
        yield break;
      }
      var list = CraftCategories.TestListViewport;
      var bar = CraftCategories.TestListScrollbar;
      float fieldBottom = Bottom((RectTransform)field.transform);
      Check(Top(list) <= fieldBottom + 0.01f,
        $"list below the field: list top {Top(list):0.##}, field bottom {fieldBottom:0.##}");
      Check(bar == null || Top(bar) <= fieldBottom + 0.01f, "list scrollbar below the field");
      Check(Mathf.Abs(Top((RectTransform)field.transform) - Top((RectTransform)list.parent)) < SweepRadius,
        "field at the top of the list panel");
      float rowsHeight = gui.m_recipeListRoot.rect.height;
      float viewHeight = list.rect.height;
      Check(rowsHeight >= viewHeight - 1f,
        $"rows content {rowsHeight:0} against viewport {viewHeight:0}");
      yield return Shot("empty");

      // A smaller interface makes for a smaller grid: that is what moved the
      // list. The layout has to follow without a restart, at every step.
      float[] scales = {0.85f, 1.15f, 1f};
      for (int s = 0; s < scales.Length; s++)
      {
        float sc = scales[s];
        GuiScaler.SetScale(sc);
        yield return W(0.4f);
        Check((Top(list) <= Bottom((RectTransform)field.transform) + 0.5f),
          $"UI scale {sc}: list top {Top(list):0.#} under field bottom {Bottom((RectTransform)field.transform):0.#}");
      }

      // Start from a control that has a grid: the leather click that ended the
      // last run could otherwise answer with the crafting table's own list.
      CraftCategories.TestPick(1);
      yield return W(0.4f);

      // A category in the middle of its scroll, so that clearing the field has
      // something to restore that is not zero.
      string cat = CraftCategories.TestChosen;
      var sel = CraftCategories.TestSelected;
      var grid = CraftCategories.TestCategoryGrid;
      var scroll = CraftCategories.TestScroll;
      float maxScroll = Mathf.Max(0f, grid.rect.height - ((RectTransform)grid.parent).rect.height);
      grid.anchoredPosition = new Vector2(0f, Mathf.Min(SweepRadius, maxScroll));
      yield return null;
      yield return null;
      float categoryGrid = grid.anchoredPosition.y;
      Line($"  category {cat}, scroll {categoryGrid:0.#} of {maxScroll:0.#}");

      // The first letter: the scroll joins the category, the cells are built in
      // the background while you type, the results replace the grid.
      EventSystem.current.SetSelectedGameObject(field.gameObject);
      field.ActivateInputField();
      yield return W(0.15f);
      Check(CraftCategories.Typing, "the cursor is in the field");
      float firstDown = Time.unscaledTime;
      float stampWorst = 0f;
      while (!CraftCategories.TestWarmed && Time.unscaledTime - firstDown < 12f)
      {
        stampWorst = Mathf.Max(stampWorst, Time.unscaledDeltaTime);
        yield return null;
      }
      Line($"  cells built on focus in {Time.unscaledTime - firstDown:0.00}s, " +
           $"worst frame {stampWorst * 1000f:0} ms, left {CraftCategories.TestWarmLeft}");
      const string query = "leather";
      yield return TypeQuery(query);
      Check((CraftCategories.TestSearching &&
             CraftCategories.TestResultCells > 0),
        $"leather: {CraftCategories.TestResultCells} results, " +
        $"first '{CraftCategories.TestFirstResult}', matches " +
        $"{CraftCategories.TestResultMatches}");
      Check(!grid.gameObject.activeSelf &&
          CraftCategories.TestResults.gameObject.activeSelf &&
          scroll.content == CraftCategories.TestResults,
        "the results stand in place of the category's grid");
      Check(CraftCategories.TestSelected == sel,
        "typing does not change the selected recipe");
      yield return Shot("results");

      // The matching, without a window: both languages, ignoring case and
      // diacritics; every word has to match.
      Check(CraftCategories.TestMatch("Бронзовый меч", "Bronze sword", "бронз") &&
          CraftCategories.TestMatch("Бронзовый меч", "Bronze sword", "БРОНЗ"),
        "cyrillic, any case");
      Check(CraftCategories.TestMatch("Бронзовый меч", "Bronze sword", "sword"),
        "the English name");
      Check(CraftCategories.TestMatch("Ёлочная épée", null, "елочн") &&
          CraftCategories.TestMatch("Ёлочная épée", null, "EPEE"),
        "ё = е, accents dropped");
      Check(!CraftCategories.TestMatch("Бронзовый меч", "Bronze sword", "bronze axe"),
        "every word has to match");

      // One that matches nothing: the message stands over the results.
      yield return TypeQuery("zqzqzq");
      Check(CraftCategories.TestResultCells == 0 && CraftCategories.TestNothing,
        $"no results: cells {CraftCategories.TestResultCells}, " +
        $"message '{CraftCategories.TestNothingText}'");
      yield return Shot(AgNone);
      yield return TypeQuery("");

      // Empty: the category comes back exactly as it was -- the scroll, the
      // selection.
      Check(!CraftCategories.TestSearching &&
          grid.gameObject.activeSelf && scroll.content == grid,
        "cleared: the category's grid is back");
      Check(CraftCategories.TestChosen == cat,
        $"cleared: the same category ({CraftCategories.TestChosen})");
      Check(Mathf.Abs(grid.anchoredPosition.y - categoryGrid) < 0.6f,
        $"cleared: the same scroll ({grid.anchoredPosition.y:0.#}, was {categoryGrid:0.#})");
      Check(CraftCategories.TestSelected == sel,
        "cleared: the same recipe selected");

      // A result is a button: the click takes the recipe, picks its category
      // and clears the field, like any other way of choosing.
      yield return TypeQuery("arrow");
      CraftCategories.TestClickResult();
      yield return null;
      var chosen = CraftCategories.TestSelected;
      Check(chosen != null && chosen != sel,
        $"clicked a result: {chosen?.m_item?.name}");
      yield return TypeQuery("");
      Check(CraftCategories.TestSelected == chosen &&
          CraftCategories.TestChosen == CraftCategories.TestCatOf(chosen),
        $"cleared after a pick: selected kept, category {CraftCategories.TestChosen}");
      CraftCategories.TestPick(1);
      yield return W(0.3f);
      field.ActivateInputField();
      yield return W(0.15f);
      Check(CraftCategories.Typing, "the cursor is in the field again");

      // Input is silent while the cursor is in the field, for the recipes and
      // for the player alike; the key closes the window exactly as it always
      // did, even during typing.
      yield return FixUiKeyDown("Inventory", Key.Tab);
      yield return FixUiKeyUp("Inventory");
      yield return W(0.2f);
      Check(InventoryGui.IsVisible(), "the inventory key does not close the window while typing");
      yield return FixUiKeyDown("Use", Key.E);
      yield return FixUiKeyUp("Use");
      yield return W(0.2f);
      Check(InventoryGui.IsVisible(), "the Use key does not close the window while typing");
      var pc = p.GetComponent<PlayerController>();
      Check(pc != null && !(bool)AccessTools.Method(typeof(PlayerController), "TakeInput")
        .Invoke(pc, new object[] { false }), "movement is silent while typing");
      field.text = query;
      yield return W(0.2f);
      ((TreeSearchInput)field).FinishEditing(true);
      yield return null;
      yield return null;
      Check(!CraftCategories.Typing && field.text.Length == 0, "Esc clears the query and leaves the field");
      yield return W(0.3f);
      Check(InventoryGui.IsVisible(), "Esc in the field did not close the window");
      Check(pc != null && (bool)AccessTools.Method(typeof(PlayerController), "TakeInput")
        .Invoke(pc, new object[] { false }), "movement back after the field");
      Check(field.navigation.mode == Navigation.Mode.None, "the gamepad's navigation cannot land on the field");

      // Upgrade tab: the field waits its turn and the category is back.
      float back = Top(list);
      gui.OnTabUpgradePressed();
      yield return W(0.5f);
      Check(!field.gameObject.activeInHierarchy, "Upgrade tab: field hidden");
      Check((Top(list) > back + 10), $"Upgrade tab: the list back up ({Top(list):0.#}, was {back:0.#})");
      yield return Shot("upgrade");

      gui.OnTabCraftPressed();
      yield return W(0.5f);
      Check(field.gameObject.activeInHierarchy && Mathf.Abs(Top(list) - back) < 1f, "Craft tab: field and shift back");

      // Salvage shares the grid and the panel, and the field waits its turn
      // there, too.
      CraftSalvage.TestSalvaging(true);
      gui.UpdateCraftingPanel(false);
      yield return W(0.4f);
      Check(!field.gameObject.activeInHierarchy, "Salvage: field hidden");
      CraftSalvage.TestSalvaging(false);
      gui.OnTabCraftPressed();
      yield return W(0.4f);

      // The two settings off: the rows are back where they were, the field
      // waits, and on they come.
      bool lists = CraftCategories.Setting.Value;
      CraftCategories.Setting.Value = false;
      CraftCategories.Refresh();
      yield return W(0.4f);
      Check(!field.gameObject.activeInHierarchy, "setting off: field hidden");
      CraftCategories.Setting.Value = lists;
      CraftCategories.Refresh();
      yield return W(0.4f);
      Check(field.gameObject.activeInHierarchy, "setting back on: field shown");

      // The character's window: its layers, the field with its own.
      var sheet = PassiveTree.Gear.Module.CurrentSheet;
      if (sheet != null)
      {
        var L = AccessTools.Inner(sheet.GetType(), "Layer");
        var show = AccessTools.Method(sheet.GetType(), "ShowLayer");
        show.Invoke(sheet, new[] { Enum.ToObject(L, 1), false });
        yield return W(0.4f);
        Check(!field.gameObject.activeInHierarchy && !CraftCategories.Typing,
          "character layer: field hidden");
        show.Invoke(sheet, new[] { Enum.ToObject(L, 0), false });
        yield return W(0.4f);
        Check(field.gameObject.activeInHierarchy,
          "crafting layer: field shown");
      }
      else Line("  no equipment window here, layers not checked");
      field.text = query;
      yield return W(0.3f);

      // Closed with text in the field: cleared, and the empty pair back.
      gui.Hide();
      yield return W(0.4f);
      Check(field.text.Length == 0 && !CraftCategories.TestSearching,
        $"inventory closed: query cleared ('{field.text}')");
      yield return Frame();

      // Reopened: empty again, and whatever can be crafted again.
      Check((field.gameObject.activeInHierarchy && field.text.Length == 0), "reopened: empty field");
      p.m_noPlacementCost = true;
      p.SetCraftingStation(st);
      gui.UpdateCraftingPanel(false);
      yield return W(0.8f);

      // The field back empty, so that the full list is the one being walked.
      int recipes = gui.m_availableRecipes.Count;
      field.ActivateInputField();
      yield return W(0.1f);
      float worst = 0f;
      float t0 = Time.unscaledTime;
      while (!CraftCategories.TestWarmed && Time.unscaledTime - t0 < 25f)
      {
        worst = Mathf.Max(worst, Time.unscaledDeltaTime);
        yield return null;
      }
      Line($"  full list {recipes} recipes: cells built in {Time.unscaledTime - t0:0.00}s, " +
           $"worst frame {worst * 1000f:0} ms, left {CraftCategories.TestWarmLeft}");

      // Every letter, as if typing: each of them rebuilds the widgets now.
      float worstLetter = 0f;
      foreach (string q in new[] { "a", "ar", "arr", "arro", "ar", "a", "b", "br", "bro", "bron", "" })
      {
        field.text = q;
        var sw = Stopwatch.StartNew();
        CraftCategories.TestApply();
        sw.Stop();
        if (q.Length > 0) worstLetter = Mathf.Max(worstLetter, (float)sw.Elapsed.TotalMilliseconds);
        Line($"    '{q}': apply {sw.Elapsed.TotalMilliseconds:0.0} ms, shown {CraftCategories.TestResultCells}");
        yield return W(0.1f);
      }
      Check(worstLetter < 100f,
        $"every letter under 100 ms ({worstLetter:0.0} ms worst, {recipes} recipes)");

      p.m_noPlacementCost = false;
      gui.Hide();
      yield return W(0.3f);
      UnityEngine.Object.Destroy(go);
      p.SetCraftingStation(null);
      Line($"  craftsearch: {(bad == 0 ? "OK" : bad + " problem(s)")}; errors: {ErrStop()}");
    }
  }
}
