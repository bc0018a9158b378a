/*
 * Drives the raven subclass through the open tree window as a coroutine, with real-time waits so
 * the UI can redraw before each check and screenshot. It first saves the active subclass, the
 * test-free flag and any unlock entry it overrides. It then previews and activates raven and walks
 * five of its own nodes, hovering two wiki links on the first. Next it clears the subclass,
 * enables the nest stat, places a nest, allocates two sockets with a jewel in the second and
 * checks their frame sprites. Finally it undoes all of this, restores the saved state and closes
 * the window.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;

namespace PassiveTree {
  public static partial class SelfTest {
    // A node the nest can turn into a socket.
    static bool NestCandidate(Progress pr, float radius, Node n) => RavenTree.NestTake(n);

    // Another candidate within the nest's radius of c.
    static bool NestNeighbour(Progress pr, float radius, Node c, Node n) => n != c && Vector2.Distance(c.Pos, n.Pos) <= radius;

    // The raven class from the pick to its tree: tooltips of its own nodes and their wiki links,
    // then the nest and its jewel sockets
    static IEnumerator RavenShowStep(Player p) {
      // Captured before the step logs anything and handed to Summary at the end.
      int total = nt.Length;
      // Saved for the end of the step: an empty or missing value there removes the key instead of
      // rewriting it.
      p.m_customData.TryGetValue("pt.sub.active", out var active);
      PassiveTree.UI.TreeWindow.Ensure();
      PassiveTree.UI.TreeWindow.Instance.Open();
      yield return new WaitForSecondsRealtime(2f);
      bool free = ClassTrees.TestFree;
      ClassTrees.TestFree = true;
      bool bypassed = Subclasses.Bypass.Contains("asc_raven");
      Subclasses.Bypass.Add("asc_raven");
      var def = Subclasses.Find("asc_raven");
      string lock0 = null, lockv = null;
      // While raven is still locked, its unlock key is set to def.Need for the test; lock0 and
      // lockv record what to undo, and a null lockv means the key did not exist.
      if (def != null && !Subclasses.Unlocked(def)) {
        lock0 = "pt.sub." + def.Key;
        p.m_customData.TryGetValue(lock0, out lockv);
        p.m_customData[lock0] = def.Need.ToString();
      }
      // Clearing the active subclass and preview first makes raven show only as a preview, as in
      // the picker.
      p.m_customData.Remove("pt.sub.active");
      Subclasses.ClearPreview();
      Subclasses.Preview = "asc_raven";
      PassiveTree.UI.TreeWindow.Instance.Refresh();
      yield return new WaitForSecondsRealtime(1.5f);
      // Each log line ends with "  ! FAIL" only when its check fails; here the only check is that
      // the definition was found.
      Line(string.Format("  picker: raven def {0}, playable {1}, preview {2}", def != null, ClassTrees.Playable("asc_raven"), Subclasses.Preview)
        + (def != null ? "" : "  ! FAIL"));
      yield return Shot("raven-class-pick", 0.5f);
      // If Activate refuses, the active key and preview are written directly so the rest of the
      // step still runs on the raven tree.
      if (!Subclasses.Activate(p, def)) {
        p.m_customData["pt.sub.active"] = "asc_raven";
        Subclasses.Preview = "asc_raven";
        Line("  activate refused, set directly");
      }
      PassiveTree.UI.TreeWindow.Instance.Refresh();
      yield return new WaitForSecondsRealtime(1f);
      PassiveTree.UI.TreeWindow.Instance.CenterForTest(1.6f);
      yield return new WaitForSecondsRealtime(3f);
      // tree may be null; the log then shows -1 and "-" and fails, and every node below is logged
      // as missing.
      var tree = ClassTrees.Of("asc_raven");
      Line(string.Format("  class tree: nodes {0}, frames {1}", tree?.Nodes.Count ?? -1, tree?.Frames ?? "-")
        + (tree != null && tree.Frames == "ravens-shadow" ? "" : "  ! FAIL"));
      yield return Shot("raven-class-tree", 0.5f);
      foreach (var id in new[] { "own20", "own15", "own10", "own22", "own21" }) {
        var wnd = PassiveTree.UI.TreeWindow.Instance;
        var node = tree?.Local(id)?.Node;
        if (node == null) { Line("  " + id + ": not in the class tree  ! FAIL"); continue; }
        wnd.ShowTooltip(node);
        yield return new WaitForSecondsRealtime(0.6f);
        // A node fails when it has no mods; a null list is described as empty.
        string mods = string.Join(" | ", (node.Mods ?? new List<Mod>()).ConvertAll(m => StatText.DescribeMod(m)));
        Line(string.Format("  {0} ({1}): {2}", id, node.Size, mods) + (node.Mods != null && node.Mods.Count > 0 ? "" : "  ! FAIL"));
        if (id == "own20") {
          // Hover each wiki link in the tooltip at the middle of its text
          foreach (var link in new[] { "veil-conversions", "ravens-veil" }) {
            bool hovered = false;
            // Forces the mesh so textInfo is current, then hovers the character two past the
            // link's first one, e.g. a link starting at index 10 is hovered at the centre of
            // character 12.
            foreach (var t in Object.FindObjectsOfType<TextMeshProUGUI>()) {
              if (t.isActiveAndEnabled && t.text != null && t.text.Contains("link=\"" + link + "\"")) {
                t.ForceMeshUpdate(false, false);
                var info = t.textInfo;
                for (int k = 0; k < info.linkCount && !hovered; k++) {
                  if (info.linkInfo[k].GetLinkID() != link) continue;
                  var ch = info.characterInfo[info.linkInfo[k].linkTextfirstCharacterIndex + 2];
                  var world = t.transform.TransformPoint((ch.bottomLeft + ch.topRight) * 0.5f);
                  var canvas = t.canvas;
                  // Overlay canvases need a null camera for WorldToScreenPoint; other render modes
                  // use the canvas's world camera.
                  var cam = canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay ? canvas.worldCamera : null;
                  wnd.ShowWikiTip(link, RectTransformUtility.WorldToScreenPoint(cam, world));
                  hovered = true;
                }
                if (hovered) break;
              }
            }
            yield return new WaitForSecondsRealtime(0.6f);
            // Passes when a link was hovered and its live wiki text is non-empty with no "{" left
            // in it.
            string tip = Wiki.Live(L.Id("wiki." + link + ".text", ""));
            Line(string.Format("  own20: «{0}» hovered {1}, tip without braces {2}", link, hovered, !tip.Contains("{"))
              + (hovered && tip.Length > 0 && !tip.Contains("{") ? "" : "  ! FAIL"));
            // Only the first link's tip gets its own shot and is hidden, so the second link's tip
            // stays up for the own20 tooltip shot below.
            if (link == "veil-conversions") {
              yield return Shot("raven-own20-instead-tooltip", 0.4f);
              wnd.HideWikiTip();
            }
          }
        }
        yield return Shot("raven-" + id + "-tooltip", 0.4f);
        wnd.HideWikiTip();
      }
      var pr = Progress.Current;
      var win = PassiveTree.UI.TreeWindow.Instance;
      // The subclass is cleared again, since the nest part works on Tree.Nodes rather than the
      // raven class tree.
      p.m_customData.Remove("pt.sub.active");
      Subclasses.ClearPreview();
      win.Refresh();
      yield return new WaitForSecondsRealtime(1f);
      // A single FlockNest mod is fed to Rows before the stats are recomputed; Rows with an empty
      // array undoes it later.
      Rows(new[] { new Mod(Stat.FlockNest, 1f, false) });
      pr.RecomputeStats();
      yield return new WaitForSecondsRealtime(ArenaBumpsMax);
      // The nest goes on the candidate with the most candidates around it
      var radius = RavenTree.Radius;
      Node best = null;
      int most = 0;
      // The strict ">" keeps the first of equal counts, and best stays null when no candidate has
      // a neighbour, so the nest is then not set.
      var cands = Tree.Nodes.Values.Where(n => NestCandidate(pr, radius, n)).ToList();
      foreach (var c in cands) {
        int near = cands.Count(n => NestNeighbour(pr, radius, c, n));
        if (near > most) { most = near; best = c; }
      }
      bool set = best != null && RavenTree.Place(pr, best.Pos);
      // Ordinal sorting fixes the socket order: the first is allocated empty, the second gets a
      // jewel, and a third, if any, must show as locked.
      var sockets = RavenTree.NestSockets.OrderBy(s => s, System.StringComparer.Ordinal).ToList();
      Line(string.Format("  nest set {0} at {1}: sockets {2}", set, best != null ? best.Id : null, sockets.Count)
        + (set && sockets.Count >= 2 ? "" : "  ! FAIL"));
      if (set && sockets.Count >= 2) {
        // Free allocation and four bonus points let both allocations go through; FreeAllocation is
        // put back after the shots.
        bool freeWas = Progress.FreeAllocation;
        var bonusWas = pr.BonusPoints;
        Progress.FreeAllocation = true;
        pr.BonusPoints += 4;
        var kind = Jewels.Bases.FirstOrDefault(k => k.Rarity != ItemRarity.Unique);
        // With "&&", the second socket is only allocated if the first succeeds.
        bool taken = pr.Allocate(sockets[0]) && pr.Allocate(sockets[1]);
        // With no non-unique jewel base, no jewel is written, and the check below does not depend
        // on it.
        if (kind != null) p.m_customData["pt.jewel." + sockets[1]] = kind.Id;
        pr.AfterChange();
        win.Refresh();
        win.LookAt(Tree.Nodes[sockets[0]].Pos, 1.6f);
        yield return new WaitForSecondsRealtime(ArenaFlat);
        var f0 = win.FrameSpriteOf(sockets[0]);
        var f1 = win.FrameSpriteOf(sockets[1]);
        var f2 = sockets.Count > 2 ? win.FrameSpriteOf(sockets[2]) : null;
        // Passes when both allocations succeeded, the first socket's sprite is the allocated frame
        // and a third socket, when present, shows the locked frame.
        Line(string.Format("  nest sockets: taken {0}, jewel {1}; frames {2} | {3} | {4}", taken, kind?.Id, f0?.name, f1?.name, f2?.name ?? "-")
          + (taken && f0 != null && f0.name.Contains("raven-jewel-socket-allocated") && (f2 == null || f2.name.Contains("raven-jewel-socket-locked")) ? "" : "  ! FAIL"));
        yield return Shot("raven-nest-sockets", 0.4f);
        win.LookAt(Tree.Nodes[sockets[1]].Pos, 2.6f);
        yield return new WaitForSecondsRealtime(0.8f);
        yield return Shot("raven-nest-socket-jewel", ArenaBumpsMax);
        if (sockets.Count > 2) {
          win.LookAt(Tree.Nodes[sockets[2]].Pos, 2.6f);
          yield return new WaitForSecondsRealtime(0.8f);
          yield return Shot("raven-nest-socket-empty", ArenaBumpsMax);
        }
        p.m_customData.Remove("pt.jewel." + sockets[1]);
        RavenTree.Lift(pr);
        Progress.FreeAllocation = freeWas;
        pr.BonusPoints = bonusWas;
      } else if (set) RavenTree.Lift(pr);
      Rows(System.Array.Empty<Mod>());
      pr.RecomputeStats();
      win.Refresh();
      Line(string.Format("  holding the Raven open (5 s) from {0:HH:mm:ss}", System.DateTime.Now));
      yield return new WaitForSecondsRealtime(5f);
      // Restores the test flag, the active subclass and, only if it was overridden, the unlock
      // key, removing it when it did not exist before.
      ClassTrees.TestFree = free;
      if (!bypassed) Subclasses.Bypass.Remove("asc_raven");
      if (string.IsNullOrEmpty(active)) p.m_customData.Remove("pt.sub.active");
      else p.m_customData["pt.sub.active"] = active;
      if (lock0 != null) {
        if (lockv == null) p.m_customData.Remove(lock0);
        else p.m_customData[lock0] = lockv;
      }
      Subclasses.ClearPreview();
      PassiveTree.UI.TreeWindow.Instance.Close();
      Summary("ravenshow", total);
    }
  }
}
