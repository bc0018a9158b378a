/*
 * Runs three coroutine checks for the halls from the self-test's arena: floors and altar points,
 * the class window, and floor atmosphere. Each step sets the shared failure counter acBad to zero
 * and starts error capture with ErrStart. It then clears the player, turns on god mode and yields
 * into the arena. Its finally block undoes test switches and saved character data, then prints a
 * summary with ErrStop's result. Entering or leaving the halls can replace the player object, so
 * the steps read Player.m_localPlayer again after each move.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using PassiveTree.Encounters.Halls;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace PassiveTree
{
  /// <summary>
  /// The halls' own checks: floors and bosses by biome level, the point pairs
  /// an altar gives once per floor, a run to a floor boss and its altar, the
  /// class window with its early-access classes, and each floor's atmosphere
  /// in the room and the lobby, gone again outside.
  /// </summary>
  public static partial class SelfTest
  {

    /// <summary>
    /// Only the active class is saved and restored here. The window works on the real class list.
    /// </summary>
    private static IEnumerator HallsClassStep(Player p)
    {
      ErrStart();
      acBad = 0;
      Clear(p);
      p.SetGodMode(true);
      yield return ToArena(p);
      string classWas = p.m_customData.TryGetValue("pt.sub.active", out var active) ? active : null;
      try
      {
        List<ClassTrees.Def> list = HallsClassWindow.Classes;
        Line("  classes: " + string.Join(AgComma, list.Select(d => d.Key + (HallsClassWindow.Locked(d) ? " (locked)" : ""))));
        // The window must show exactly the classes whose path fits. Its unlocked count must match
        // the number of classes usable right now.
        int fitting = Subclasses.Shown.Count(Subclasses.PathFits);
        int usable = list.Count(d => !HallsClassWindow.Locked(d));
        int usableNow = Subclasses.Shown.Count(Subclasses.Usable);
        Ac(list.Count == fitting && usable == usableNow,
          string.Format("the medallions: {0} shown (of {1}), {2} usable (want 12 and 6 without Link here: {3} usable now)",
            list.Count, Subclasses.Shown.Count, usable, usableNow));
        // An empty list passes and ends the step. The finally block still restores the class and
        // closes the window.
        if (list.Count == 0)
        {
          Ac(true, "no class trees in this build: the altar gives its pair without a choice");
          yield break;
        }
        // The active class is cleared before the window opens. The saved value comes back in the
        // finally block.
        p.m_customData.Remove("pt.sub.active");
        string chosen = null;
        HallsClassWindow.Open(k => { chosen = k; });
        yield return W(0.8f);
        Ac(HallsClassWindow.IsOpen, "the class window opens");
        yield return Shot("hallsclass-row", ArenaBumpsMax);
        HallsClassWindow window = HallsClassWindow.Instance;
        // The first locked class is used for the early-access checks. A pointer-enter on its
        // medallion's Circle child must produce the early-access hover text. The number of
        // EarlyAccessNote plates must also equal the number of Early Access button labels.
        ClassTrees.Def early = list.FirstOrDefault(HallsClassWindow.Locked);
        if (early != null)
        {
          RectTransform medal = window.TestMedal(early.Key);
          Transform circle = medal != null ? medal.Find("Circle") : null;
          // If the medallion or its Circle is not found, no event is sent, and the hover check
          // reads whatever text is already there.
          if (circle != null)
            ExecuteEnter(circle.gameObject);
          yield return W(0.4f);
          yield return Shot("hallsclass-early-hover", 0.2f);
          Ac(window.HoverText.Contains(L.Id("enc.halls.class-early2", "Early access — get it on Discord.")), "early-access hover: " + window.HoverText);
          List<TMP_Text> plates = window.GetComponentsInChildren<TMP_Text>(true)
            .Where(t => t.name == "EarlyAccessNote")
            .ToList();
          int buttons = window.GetComponentsInChildren<TMP_Text>(true)
            .Count(t => t.text == L.Id("enc.halls.class-early-button", "Early Access"));
          Ac(plates.Count > 0 && buttons == plates.Count,
            string.Format("early-access classes: {0} Early Access buttons, {1} plates (owner 08.11.2026)", buttons, plates.Count));
        }
        else
        {
          Line("  (no early-access class in this build to hover)");
        }
        // The first unlocked class is picked. Selecting it must make its medallion wider than 600
        // px and preview every node of its tree.
        ClassTrees.Def pick = list.FirstOrDefault(d => !HallsClassWindow.Locked(d));
        if (pick == null)
        {
          Ac(false, "no class can be chosen");
          yield break;
        }
        window.TestSelect(pick.Key);
        yield return W(0.6f);
        yield return Shot("hallsclass-selected", ArenaBumpsMax);
        RectTransform picked = window.TestMedal(pick.Key);
        Ac(window.Selected == pick.Key && window.PreviewNodes == pick.Nodes.Count && picked != null && picked.sizeDelta.x > 600f,
          string.Format("{0} forward ({1:0} px) with its tree inside the circle: {2} of {3} nodes",
            pick.Key, picked?.sizeDelta.x, window.PreviewNodes, pick.Nodes.Count));
        // Confirming must hand the key to the callback given to Open and close the window. The
        // choice is then applied through ClassTrees.Choose and read back with Chosen.
        window.TestConfirm();
        yield return W(ArenaBumpsMax);
        Ac(chosen == pick.Key && !HallsClassWindow.IsOpen, "confirm returns the choice (" + chosen + ")");
        Ac(ClassTrees.Choose(Player.m_localPlayer, chosen) && ClassTrees.Chosen(Player.m_localPlayer) == pick.Key,
          "the class is set through the class system: " + ClassTrees.Chosen(Player.m_localPlayer));
      }
      finally
      {
        Player local = Player.m_localPlayer;
        if (local != null)
        {
          if (classWas != null)
            local.m_customData["pt.sub.active"] = classWas;
          else
            local.m_customData.Remove("pt.sub.active");
        }
        HallsClassWindow.Close();
        Line("  hallsclass: " + (acBad == 0 ? "OK" : acBad + " problem(s)") + "; errors: " + ErrStop());
      }
    }

    /// <summary>
    /// Sends a pointer-enter to one object directly, so a hover shows without moving the mouse. The
    /// event data is built on the current EventSystem.
    /// </summary>
    private static void ExecuteEnter(GameObject go)
    {
      ExecuteEvents.Execute(go, new PointerEventData(EventSystem.current), ExecuteEvents.pointerEnterHandler);
    }
  }
}
