/*
 * Checks that a granted gem whose item is not wielded goes dormant with a reason naming that item,
 * and wakes again once the item is wielded. The player's board is saved as raw text and swapped
 * for one with every cell unlocked. At the end the saved text is parsed back. Each board change is
 * followed by Invalidate and SchemeChanged so the scheme is rebuilt before it is read.
 */
using System.Collections;
using Jotunn.Managers;
using PassiveTree.Gems;
using UnityEngine;

namespace PassiveTree;

public static partial class SelfTest
{
  // The 1211 playtest: with the hammer unequipped, «Siege Ballista» was judged inert without
  // saying why. The reason names the item that needs wielding, and putting it back wakes the
  // gem without a restart.
  private static IEnumerator SleepWhy1211Step(Player p)
  {
    ErrStart();
    acBad = 0;
    Clear(p);
    yield return ToArena(p);
    // The raw board text; it is restored by BoardState.Parse at the end.
    var before = GemPlayer.Raw;
    var full = BoardState.Fresh();
    foreach (var boardCell in GemBoard.Cells) full.Unlocked.Add(boardCell.Id);
    GemPlayer.TestSet(full);
    GemPlayer.Invalidate();
    GemRuntime.SchemeChanged();
    ItemGrants.Forget();

    var hammer = Give(p, "PT_SiegeHammer");
    var granted = GemCatalog.Find("granted-siege-ballista");
    if (hammer != null)
    {
      // The hammer is moved to grid slot (1,0), and the inventory is told it changed so the new
      // position takes effect.
      hammer.m_gridPos = new Vector2i(1, 0);
      p.GetInventory().Changed(false, false);
    }
    yield return W(0.5f);
    // If the hammer or the catalog entry is missing, cell stays null, so the checks below fail
    // instead of throwing.
    var cell = hammer != null && granted != null ? SpDeploy(hammer, granted) : null;

    // Nothing equipped: the gem goes dormant, and the reason names what is missing.
    p.UnequipAllItems();
    GemPlayer.Invalidate();
    yield return W(0.5f);
    string why = null;
    // Dormant maps a cell to its reason; why stays null when the cell is not dormant.
    if (cell != null) GemPlayer.Scheme.Dormant.TryGetValue(cell, out why);
    var itemName = hammer != null ? Localization.instance.Localize(hammer.m_shared.m_name) : "?";
    Ac(cell != null && why != null && why.Contains(itemName),
      $"the sleeping Siege Ballista gem names its item: «{why}» (cell {cell}, item «{itemName}»)");

    // Putting it back wakes the gem.
    if (hammer != null) { yield return Wield(p, hammer, 4f); GemPlayer.Invalidate(); yield return W(0.5f); }
    // Three things must hold: the node exists, it reports Works, and the cell has left the dormant
    // map.
    Ac(cell != null && GemPlayer.Scheme.Nodes.TryGetValue(cell, out var node) && node.Works
      && !GemPlayer.Scheme.Dormant.ContainsKey(cell),
      "with the hammer in hand the gem works");

    GemPlayer.TestSet(BoardState.Parse(before));
    GemPlayer.Invalidate();
    GemRuntime.SchemeChanged();
    Line("  sleepwhy1211: " + (acBad == 0 ? "OK" : acBad + " FAIL(s)") + "; errors: " + ErrStop());
  }
}
