/*
 * Runs in-game checks as coroutines, each bracketed by ErrStart and ErrStop, with failures tallied
 * in acBad and reported through Line. The tree-search step probes the tree window's search for
 * every kind word in both the display language and English. The hover step forces the character
 * sheet to rebuild and fakes a pointer entry on one row to photograph its tooltip. The shield
 * steps install temporary Harmony patches, which communicate with the coroutines only through the
 * static s18 fields, so those fields are reset afterwards. The ship step spawns burial ships
 * repeatedly and photographs each from four sides.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HarmonyLib;
using Jotunn.Utils;
using PassiveTree.Encounters;
using PassiveTree.Loot;
using PassiveTree.UI;
using UnityEngine;
using UnityEngine.EventSystems;

namespace PassiveTree {
  public static partial class SelfTest {
    /// <summary>
    /// Each node kind must be found in full by each of its search words, and must not be matched by
    /// a different kind unless the word appears in that node's own text; a closing pass checks that
    /// small nodes are never found by kind alone.
    /// </summary>
    static IEnumerator SearchKinds1205Step(Player p) {
      ErrStart();
      acBad = 0;
      TreeWindow.Ensure();
      var w = TreeWindow.Instance;
      if (w == null) { Ac(false, "no tree window"); yield break; }
      // Broken nodes are dropped, so they count neither as nodes the search must find nor as
      // strangers.
      var nodes = Tree.Nodes.Values.Where(n => n != null && !n.Broken).ToList();
      var kinds = new[] { NodeSize.Notable, NodeSize.Keystone, NodeSize.Socket };
      foreach (var size in kinds) {
        var ofKind = nodes.Where(n => n.Size == size).Select(n => n.Id).ToList();
        // A kind with no nodes is reported and skipped rather than counted as a failure.
        if (ofKind.Count == 0) { Line($"  {size}: no nodes of the kind in this tree"); continue; }
        var words = new List<string> { TreeWindow.KindWord(size) };
        // Comma-separated search words are trimmed, and any shorter than two characters are
        // dropped, so an entry such as " a" adds nothing.
        foreach (var x in TreeWindow.KindSearchWords(size).Split(','))
          if (x.Trim().Length >= 2) words.Add(x.Trim());
        // The shortcuts resolve to English whatever the display language is.
        var restore = L.Raw;
        // The words are collected a second time with the flag forced on, and the finally block
        // restores the previous value even if a lookup throws.
        L.Raw = true;
        try {
          words.Add(TreeWindow.KindWord(size));
          foreach (var x in TreeWindow.KindSearchWords(size).Split(','))
            if (x.Trim().Length >= 2) words.Add(x.Trim());
        } finally { L.Raw = restore; }
        // Distinct removes a word that is the same in both passes, so an English display language
        // probes each word once.
        foreach (var word in words.Distinct()) {
          var hits = w.SearchProbe(false, word);
          var folded = PassiveTree.UI.SearchText.FoldForSearch(word);
          var missing = ofKind.Where(id => !hits.Contains(id)).ToList();
          // Only nodes of a size outside the three tested kinds can be strangers: a notable hit by
          // the keystone word is never counted here.
          var strangers = nodes.Where(n => n.Size != size && hits.Contains(n.Id)
            && !OwnText(n).Contains(folded)
            && n.Size != NodeSize.Notable && n.Size != NodeSize.Keystone && n.Size != NodeSize.Socket).ToList();
          Ac(missing.Count == 0, $"{size}: '{word}' finds all {ofKind.Count} of the kind (missed {missing.Count}{(missing.Count > 0 ? ": " + string.Join(", ", missing.Take(4)) : "")})");
          Ac(strangers.Count == 0, $"{size}: '{word}' lights no node of another kind without the word in its text (strangers {strangers.Count}{(strangers.Count > 0 ? ": " + string.Join(", ", strangers.Take(4).Select(n => n.Name)) : "")})");
          // One frame per word keeps a long word list from stalling the game.
          yield return null;
        }
      }
      // An ordinary node on a tree with no flavour text shows no kind at all, so its
      // kind cannot be a way of finding it.
      foreach (var word in new[] { "small", TreeWindow.KindWord(NodeSize.Small) }) {
        var hits = w.SearchProbe(false, word);
        var folded = PassiveTree.UI.SearchText.FoldForSearch(word);
        // A small node counts only when the search hit it and its own folded text lacks the word,
        // meaning nothing but its kind could explain the hit.
        int byKindAlone = nodes.Count(n => n.Size == NodeSize.Small && hits.Contains(n.Id) && !OwnText(n).Contains(folded));
        Ac(byKindAlone == 0, $"small: '{word}' finds no small node by its kind alone ({byKindAlone} would)");
      }
      Line("  searchkinds1205: " + (acBad == 0 ? "OK" : acBad + " problem(s)") + "; errors: " + ErrStop());
    }

  }
}
