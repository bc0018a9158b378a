/*
 * Walks through sigil socketing and prints what it sees. For each item and sigil pair it shows the
 * tooltip line beside the expected text, plus chain, airborne and thorns readings. It then covers
 * a divine socket, inserting into an already equipped sword, and the one-boss-sigil-per-item rule.
 * Only that last block marks a FAIL; the rest is left for a reader to compare with the expected
 * values in the text.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Jotunn.Managers;
using PassiveTree.Encounters;
using PassiveTree.Loot;
using UnityEngine;

namespace PassiveTree;

public static partial class SelfTest
{
  private static IEnumerator SgItems(Player p)
  {
    // The expected strings are only printed next to the real line, never compared.
    var cases = new (string prefab, string sigil, string expect)[]
    {
      ("SwordIron", "PT_SigilFirstStorm", "Weapon: 16% chance to cast Chain Lightning on hit"),
      ("CapeDeerHide", "PT_SigilFirstStorm", "Cape: While airborne, every 1.2 s: 30% chance ... within 80 m"),
      ("ShieldWoodTower", "PT_SigilAncientRoots", "TowerShield: 25% increased thorns on block"),
      ("ShieldBronzeBuckler", "PT_SigilAncientRoots", "Buckler: 50% increased thorns on parry"),
      ("ArmorLeatherChest", "PT_SigilAncientRoots", "Chest: 25% increased thorns"),
      ("HelmetLeather", "PT_SigilAncientRoots", "Helmet: No effect in this item"),
    };
    foreach (var (prefab, sigil, expect) in cases)
    {
      Clear(p);
      Rows();
      var it = SgSocketed(p, prefab, sigil);
      // A pair that could not be socketed is skipped silently.
      if (it == null) continue;
      yield return Wield(p, it);
      yield return W(0.3f);
      var stats = Progress.Current.Stats;
      var report = $"chain on hit {F(stats.Get(Stat.EikthyrChainChance))}, airborne chain " +
        $"{F(BossSigilPowers.AirChance(stats))} (grounded), thorns inc idle {F(stats.Alt(Stat.Thorns, Form.Inc))}";
      // The blocking and parrying flags are set by hand to read thorns under each condition. Both
      // are cleared afterwards so later items start idle.
      Conditions.NowBlocking = true;
      report += $", blocking {F(stats.Alt(Stat.Thorns, Form.Inc))}";
      Conditions.NowParrying = true;
      report += $", parrying {F(stats.Alt(Stat.Thorns, Form.Inc))}";
      Conditions.NowBlocking = false; Conditions.NowParrying = false;
      Line("  " + prefab + " + " + sigil + ": tooltip line '" + SgItemLine(it)
        + "' (expected '" + expect + "'); stats: " + report);
    }
    // A divine socket raises the sigil's effect.
    Clear(p);
    Rows();
    // Socket kind 'd' is divine; the text expects it to raise the 16% chance to 24%.
    var div = SgSocketed(p, "SwordIron", "PT_SigilFirstStorm", 'd');
    if (div != null)
    {
      yield return Wield(p, div);
      yield return W(0.3f);
      Line("  divine socket: '" + SgItemLine(div) + "', chain on hit "
        + F(Progress.Current.Stats.Get(Stat.EikthyrChainChance)) + " (expected 24% and 0.24)");
    }
    // A sigil inserted into an equipped item works at once, and goes when the item comes off.
    Clear(p);
    Rows();
    var sw = Give(p, "SwordIron");
    ItemSockets.Add(sw, 'r');
    yield return Wield(p, sw);
    yield return W(0.3f);
    var before = Progress.Current.Stats.Get(Stat.EikthyrChainChance);
    // Read right after insertion with no wait, which is what shows that the sigil works at once.
    ItemSockets.InsertAt(sw, "PT_SigilFirstStorm", 0);
    Line("  insert into an equipped sword: chain on hit " + F(before) + " -> "
      + F(Progress.Current.Stats.Get(Stat.EikthyrChainChance)) + " (expected 0 -> 0.16)");
    p.UnequipItem(sw);
    yield return W(0.2f);
    Line("  unequipped: chain on hit " + F(Progress.Current.Stats.Get(Stat.EikthyrChainChance))
      + " (expected 0)");
    // One boss sigil per item: a second boss sigil is refused in a given socket, in the next
    // free one and as a rune target; an elemental sigil beside it is free.
    Clear(p);
    Rows();
    var slab = Give(p, "SwordIron");
    // Three sockets, so the refusals below cannot come from a lack of free space.
    for (var i = 0; i < 3; i++) ItemSockets.Add(slab, 'r');
    var placed = ItemSockets.InsertAt(slab, "PT_SigilFirstStorm", 0);
    // Expected: a second boss sigil refused in socket 1 and in the first free socket, refused as a
    // rune target, and the same boss refused again. The elemental sigil is accepted.
    var refused = ItemSockets.InsertAt(slab, "PT_SigilAncientRoots", 1);
    var autoRefused = ItemSockets.Insert(slab, "PT_SigilAncientRoots");
    var runeRefused = RuneActions.CanTarget("PT_SigilAncientRoots", slab);
    var wholesaleRefused = ItemSockets.Insert(slab, "PT_SigilFirstStorm");
    var elem = ItemSockets.Insert(slab, "PT_SigilOfFire");
    var message = ItemSockets.BossTaken(slab, "PT_SigilAncientRoots")
      ? ItemSockets.OneBossText : "-";
    // Empty sockets show as "empty" in the printed list.
    var contents = string.Join(", ", Array.ConvertAll(ItemSockets.Contents(slab),
      x => x ?? "empty"));
    var ok = placed && !refused && !autoRefused && !runeRefused && !wholesaleRefused && elem;
    Line($"  one boss sigil per item: first {placed}, second boss into socket 2 {refused}, into " +
      $"first free {autoRefused}, rune targets it {runeRefused}, same boss again {wholesaleRefused}, " +
      $"elemental {elem}; sockets [{contents}], message '{message}' " +
      "(expected True, False, False, False, False, True; 'Only one boss sigil per item')" + (ok ? "" : "  ! FAIL"));
  }

}
