/*
 * Runs a set of in-game test steps as coroutines. Each step sets up the player or the tree window,
 * acts through the game's own calls, waits in real time and logs its findings through Line,
 * yielding Shot for screenshots. The steps share helpers from the rest of the partial class, such
 * as Clear, Give, Rows and Shot. Steps that change shared state, like the chosen path, the open
 * tree window, spawned objects or worn items, put it back, close it or destroy it before they end,
 * so later steps start from a known state. WaitForSecondsRealtime keeps the pacing independent of
 * Time.timeScale.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using PassiveTree.UI;
using UnityEngine;

namespace PassiveTree {
  public static partial class SelfTest {

    /// <summary>
    /// The path picker through the real window: without a path it shows, a click
    /// on a free node is tried, the oath window previews both paths and chooses
    /// one, and the previous path is put back after.
    /// </summary>
    private static IEnumerator PathsStep(Player p) {
      // The current path is saved so it can be restored at the end, because Reset below clears it.
      var had = TreePaths.Chosen;
      TreePaths.Reset();
      var w = TreeWindow.Instance;
      if (w == null) {
        Line("  no tree window");
        yield break;
      }
      w.Open();
      // The loop waits at most 40 × 0.25 s = 10 s for the window to finish building, then carries
      // on regardless.
      for (var i = 0; i < 40 && w.Building; i++)
        yield return new WaitForSecondsRealtime(0.25f);
      w.Refresh();
      Line($"  without an oath picker shown: {w.PathPickerShown}");
      // Click a free node next to a path branch.
      var first = Tree.Nodes.Values.Where(n => Tree.IsGate(n.Id)).Select(g =>
          Tree.Around(g).FirstOrDefault(l => l != "root" && Tree.Nodes.ContainsKey(l) && !Tree.IsGate(l)))
        .FirstOrDefault(x => x != null);
      if (first != null) {
        // The view is focused on the node before queuing it, so the shot shows the attempted
        // click.
        w.TestFocus(Tree.Nodes[first].Pos, 0.6f);
        yield return new WaitForSecondsRealtime(0.5f);
        w.Queue(Tree.Nodes[first]);
        yield return Shot("paths-no-oath-click", ArenaBumpsMax);
        // The log reports the pending count and the centre message after a click made with no path
        // chosen.
        Line($"  click before the oath: queued {w.TestPendingCount}, message '{(MessageHud.instance != null ? MessageHud.instance.m_messageCenterText.text : "-")}'");
      }
      // Altars are found by prefab name among all ZNetView objects in the scene.
      var altars = UnityEngine.Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None).Where(v =>
        v != null && Utils.GetPrefabName(v.gameObject) == "pov_path_altar").ToList();
      Vector3 start;
      var startFound = ZoneSystem.instance.GetLocationIcon("StartTemple", out start);
      // The distance part indexes altars[0] only when at least one altar exists and the start icon
      // was found.
      Line($"  Oath Witness in the scene: {altars.Count}" + (altars.Count > 0 & startFound
        ? $", from the start stones {Utils.DistanceXZ(altars[0].transform.position, start):0.0} m"
        : ""));
      w.Close();
      // The window is closed and reopened through OpenForOath to reach the oath picker.
      w.OpenForOath();
      w.Refresh();
      yield return Shot("paths-open", 1f);
      Line($"  picker shown: {w.PathPickerShown}, can allocate anything: {Tree.Nodes.Keys.Any(id => Progress.Current.CanAllocate(id))}");
      // Each path is previewed in turn with a wait, so each shot shows that path's preview.
      w.TestPreviewPath("dreng");
      yield return Shot("paths-dreng", 1.6f);
      w.TestPreviewPath("koldun");
      yield return Shot("paths-koldun", 1.6f);
      w.TestChoosePath();
      yield return new WaitForSecondsRealtime(0.4f);
      Line($"  chosen: {TreePaths.Chosen?.Key}, picker shown: {w.PathPickerShown}");
      yield return Shot("paths-chosen", 0.5f);
      w.Close();
      // The saved path is chosen again, or the state is reset when none was set, so the step
      // leaves the path as it found it.
      if (had != null)
        TreePaths.Choose(had);
      else
        TreePaths.Reset();
      Line($"  path restored: {TreePaths.Chosen?.Key ?? AgNone}");
    }

    /// <summary>
    /// A mastery node's option rows carry only a title, the ignite row's title
    /// links its article, that article links a scale value which resolves, and
    /// the hover over the link and the nested link both show.
    /// </summary>
    private static IEnumerator MasteryTipsStep(Player p) {
      var w = TreeWindow.Instance;
      if (w == null) {
        Line("  no tree window");
        yield break;
      }
      Node node = null;
      var at = -1;
      // The search finds the first node whose options hold a mod that Attrs.Canon maps to
      // MasteryIgnite1. at records that option's index.
      foreach (var n in Tree.Nodes.Values)
        if (n.Options != null) {
          at = n.Options.FindIndex(o => o.Mods.Exists(m => Attrs.Canon(m.Key) == Stat.MasteryIgnite1));
          if (at >= 0) {
            node = n;
            break;
          }
        }
      if (node == null) {
        Line("  FAIL no mastery node carries MasteryIgnite1");
        yield break;
      }
      w.Open();
      for (var i = 0; i < 40 && w.Building; i++)
        yield return new WaitForSecondsRealtime(0.25f);
      w.PinTooltip(node);
      // Pinning is given half a second before the option rows are read.
      yield return new WaitForSecondsRealtime(0.5f);
      var rows = w.TestOptionRows();
      // The check passes only when every row has an empty desc.
      var bodied = rows.Count(r => !string.IsNullOrEmpty(r.Body));
      Line($"  {node.Id}: rows {rows.Count}, rows with a body under the title {bodied}" + (bodied == 0 ? " - OK" : " - FAIL"));
      // at is reused as a row index, so rows are taken to follow option order. When at falls past
      // the end, the title is empty and the link match fails.
      var title = at < rows.Count ? rows[at].Title : "";
      // The regex captures everything from opt: up to the closing quote of the link tag.
      var link = System.Text.RegularExpressions.Regex.Match(title, @"<link=""(opt:[^""]+)"">");
      Line($"  ignite row title links {(link.Success ? link.Groups[1].Value + " - OK" : "nothing - FAIL: " + title)}");
      yield return Shot("masterytips-rows", ArenaBumpsMax);
      // Without a link there is no article to follow, so the tooltip and window are closed before
      // leaving.
      if (!link.Success) {
        w.UnpinTooltip();
        w.Close();
        yield break;
      }
      var article = Wiki.Article(Wiki.Find(link.Groups[1].Value));
      // Regex.Escape makes the dot in pt.scale: literal, so the pattern matches only links
      // beginning pt.scale:tune:.
      var scale = System.Text.RegularExpressions.Regex.Match(article,
        $@"<link=""({System.Text.RegularExpressions.Regex.Escape("pt.scale:")}tune:[^""]+)"">");
      Line($"  article has a ScaleTip link: {(scale.Success ? scale.Groups[1].Value + " - OK" : "FAIL")}");
      // Stats may be null when Progress.Current is null. tip stays null when no scale link was
      // found.
      var tip = scale.Success ? StatText.Scale(scale.Groups[1].Value, Progress.Current?.Stats) : null;
      Line(
        $"  Scale resolves it: {(tip != null ? tip.Title + " = " + tip.Value + " (base " + tip.Base + ") - OK" : "FAIL")}");
      // The first hover shows the article behind the link. The second passes both links to show
      // the nested scale tip on top.
      w.TestHover(link.Groups[1].Value, null);
      yield return Shot("masterytips-article", 0.5f);
      if (scale.Success) {
        w.TestHover(link.Groups[1].Value, scale.Groups[1].Value);
        yield return Shot("masterytips-nested", 0.5f);
      }
      // bomb.every is resolved directly, without going through any link.
      var bomb = StatText.Scale("pt.scale:bomb.every", Progress.Current?.Stats);
      Line($"  Carpet Bombing bomb.every: {(bomb != null ? bomb.Value + " - OK" : "FAIL")}");
      w.UnpinTooltip();
      w.HideTooltipIfFree();
      w.Close();
    }
  }
}
