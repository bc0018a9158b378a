/*
 * Runs as a coroutine that equips a bow with arrows and bolts, builds throwaway nodes and feeds
 * each to the tree window's damage panel, then reads the lines the panel produced and checks them.
 * Every check passes the shared counter bad by reference, and the finally block reports that
 * counter together with the collected errors. Steps are separated by waits so that inventory
 * changes, stat recomputes and the panel rebuild land before anything is read.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using PassiveTree.UI;
using UnityEngine;

namespace PassiveTree {
  public static partial class SelfTest {
    static IEnumerator AmmoPreview1108Step(Player p) {
      ErrStart();
      var bad = 0;
      // The old panel setting is kept and restored in finally, which also runs after the yield
      // break below or when the coroutine is stopped early.
      var prevShow = Plugin.ShowDamagePanel.Value;
      Plugin.ShowDamagePanel.Value = true;

      try {
        Clear(p);
        Rows();
        yield return W(ArenaBumpsMax);

        var bow = GiveRaw(p, "BowFineWood");
        // The bow is placed in the first grid cell.
        if (bow != null) bow.m_gridPos = new Vector2i(0, 0);
        var wood = GiveRaw(p, "ArrowWood");
        var fire = GiveRaw(p, "ArrowFire");
        var bolt = GiveRaw(p, "BoltBone");
        var inv = p.GetInventory();
        // A cloned second stack of wood arrows in the last column of row 3 is what the
        // one-line-per-ammo-type check further down relies on.
        var second = wood?.Clone();
        if (second != null) inv.AddItem(second, new Vector2i(inv.GetWidth() - 1, 3));
        // This check comes after the clone attempt, so a missing item ends the test early while
        // finally still cleans up.
        if (bow == null || wood == null || fire == null || bolt == null) {
          Iz(false, "items given", ref bad);
          yield break;
        }
        inv.Changed(false, false);
        // Wielding the bow first and then equipping the fire arrows makes fire the worn ammunition
        // that is expected to come first in the panel.
        yield return Wield(p, bow, 4f);
        p.EquipItem(fire, true);
        yield return W(0.6f);

        Progress.Current?.RecomputeStats();
        yield return W(ArenaBumpsMax);

        TreeWindow.Ensure();
        var win = TreeWindow.Instance;
        win.Open();
        yield return W(3f);

        var elapsed = 0f;
        // Waits while the window is still building, capped at about 60 seconds of accumulated wait
        // time, so a build that never finishes cannot hang the test.
        while (elapsed < 60f && win.Building) {
          yield return W(ArenaBumpsMax);
          elapsed += ArenaBumpsMax;
        }

        // Because Overs is limited to Projectile, this +40% should raise the ammo lines and leave
        // the bow's own line almost unchanged.
        var modProj = new Mod(Stat.DamagePct, 0.4f) { Overs = new[] { Subject.Projectile } };
        var ammoRow = new Node { Id = "selftest-ammo-proj", Name = "Projectile damage", Size = NodeSize.Small };
        ammoRow.Mods.Add(modProj);
        win.TestDmgPanel(ammoRow);
        // Waits one frame so the panel has rebuilt before Preview.Lines is read.
        yield return null;

        var lines = Preview.Lines.Where(l => l.Id == "projectile-damage").ToList();
        Line("  panel: " + string.Join("; ", Preview.Lines.Select(l => l.Name + ": " + l.Value.Replace(Environment.NewLine, " | ")).ToArray()));
        Iz(ProjectileLineName(wood) != null && ProjectileLineName(fire) != null && ProjectileLineName(bolt) != null,
          "projectile damage node: wood arrows, fire arrows and bone bolts in the panel", ref bad);
        Iz(lines.Count > 0 && lines[0].Name == ProjectileLineName(fire),
          "worn ammunition (fire arrows) is the first ammo line: " + (lines.Count > 0 ? lines[0].Name : "-"), ref bad);
        Iz(ProjectileLinesCount(wood) == 1, "two stacks of wood arrows - one line: " + ProjectileLinesCount(wood), ref bad);

        var weapon = ProjectileLine(bow);
        // This passes if there is no bow line at all, or if the bow's before and after values
        // differ by less than 0.05.
        Iz(weapon == null || Mathf.Abs(weapon.HitNext - weapon.HitNow) < 0.05f,
          "the bow itself does not grow from increased projectile damage: " + (weapon != null ? string.Format("{0:0.#}->{1:0.#}", weapon.HitNow, weapon.HitNext) : "no bow line"), ref bad);

        // Only the two numbers are copied, so later panel refreshes cannot change the values
        // compared below.
        var before = new Dictionary<ItemDrop.ItemData, Preview.Line>();
        var baseBefore = new Dictionary<ItemDrop.ItemData, float>();
        foreach (var ammoItem in new[] { wood, fire, bolt }) {
          var src = ProjectileLine(ammoItem);
          if (src != null) before[ammoItem] = new Preview.Line { HitNow = src.HitNow, HitNext = src.HitNext };
        }
        foreach (var ammoItem in new[] { wood, fire, bolt }) {
          Preview.Line l;
          if (!before.TryGetValue(ammoItem, out l)) continue;
          var base0 = AmmoBase(ammoItem);
          baseBefore[ammoItem] = base0;
          // Allows a 1.5 margin below the tooltip base. For example, a base of 22 passes with a
          // 'now' of 20.5 or more.
          Iz(base0 >= 0f && l.HitNow >= base0 - 1.5f, string.Format("{0} 'now' {1:0.#} at least its tooltip {2:0.#}", ProjectileLineName(ammoItem), l.HitNow, base0), ref bad);
          // Requires a rise of more than 0.5, so 20 -> 20.4 counts as a failure.
          Iz(l.HitNext > l.HitNow + 0.5f, string.Format("{0} grows: {1:0.#} -> {2:0.#}", ProjectileLineName(ammoItem), l.HitNow, l.HitNext), ref bad);
        }

        // The messages below treat Rows(modProj) as putting the same +40% on the character. Under
        // that, the tooltip base must not move, and the panel's earlier 'after' must match
        // Preview.Total computed from the recomputed stats to within 0.05.
        Rows(modProj);
        yield return W(0.4f);
        Progress.Current?.RecomputeStats();
        yield return W(ArenaBumpsMax);
        foreach (var ammoItem in new[] { wood, fire, bolt }) {
          Preview.Line l;
          if (!before.TryGetValue(ammoItem, out l)) continue;
          var sameBase = AmmoBase(ammoItem);
          Iz(sameBase >= 0f && Mathf.Abs(sameBase - baseBefore[ammoItem]) < 0.01f, string.Format("{0} tooltip with +40% projectile damage on the character: {1:0.#}", ProjectileLineName(ammoItem), sameBase), ref bad);
          var cmp = Preview.Total(ammoItem, Progress.Current?.Stats, null);
          Iz(Mathf.Abs(l.HitNext - cmp) <= 0.05f, string.Format("{0} panel 'after' {1:0.##} = Preview.Total with the rows {2:0.##}", ProjectileLineName(ammoItem), l.HitNext, cmp), ref bad);
        }
        // Rows is reset and stats are recomputed before the next panel test so the +40% does not
        // leak into it.
        Rows();
        yield return W(0.4f);
        Progress.Current?.RecomputeStats();
        yield return W(ArenaBumpsMax);

        // With no Overs restriction, the same +40% is expected to raise both the bow line and the
        // fire arrow line.
        var weaponRow = new Node { Id = "selftest-ammo-all", Name = "Damage", Size = NodeSize.Small };
        weaponRow.Mods.Add(new Mod(Stat.DamagePct, 0.4f));
        win.TestDmgPanel(weaponRow);
        yield return null;
        var bow2 = ProjectileLine(bow);
        var fire2 = ProjectileLine(fire);
        Iz(bow2 != null && bow2.HitNext > bow2.HitNow + 0.5f && fire2 != null && fire2.HitNext > fire2.HitNow + 0.5f,
          "general damage node: bow " + (bow2 != null ? string.Format("{0:0.#}->{1:0.#}", bow2.HitNow, bow2.HitNext) : "-") + " and fire arrows " + (fire2 != null ? string.Format("{0:0.#}->{1:0.#}", fire2.HitNow, fire2.HitNext) : "-") + " both shown", ref bad);

        var noAmmoRow = new Node { Id = "selftest-ammo-none", Name = "Health", Size = NodeSize.Small };
        noAmmoRow.Mods.Add(new Mod(Stat.MaxHealthFlat, 20));
        win.TestDmgPanel(noAmmoRow);
        yield return null;
        // A node that only adds health must produce no ammo lines and no line whose name starts
        // with "Damage  (".
        Iz(ProjectileLine(wood) == null && ProjectileLine(bolt) == null
           && !Preview.Lines.Any(l => l.Name.StartsWith("Damage  (")),
          "a node that leaves ammunition alone shows no ammo line", ref bad);

        var pr = Progress.Current;
        // Looks for the first non-start node of small, notable or keystone size that has a
        // projectile modifier and is not already allocated, so that the panel shows a real gain.
        var tn = Tree.Nodes.Values.FirstOrDefault(n => n.Id != "start" && Loot(n).Overs.Any(s => Projectile(s))
          && (n.Size == NodeSize.Small || n.Size == NodeSize.Notable || n.Size == NodeSize.Keystone)
          && !(pr != null && pr.Allocated.Contains(n.Id)));
        if (tn == null) {
          Line("  (no unallocated projectile damage node in the tree)");
        } else {
          win.TestDmgPanel(tn);
          yield return null;
          Iz(ProjectileLine(fire) != null && ProjectileLine(bolt) != null,
            "tree node " + tn.Id + " '" + tn.Title + "': arrows and bolts in the panel", ref bad);
        }

        // With the bolts gone, exactly one ammo note is expected, the one for missing bolts, while
        // the arrow lines remain.
        inv.RemoveItem(bolt);
        inv.Changed(false, false);
        yield return W(0.2f);
        win.TestDmgPanel(ammoRow);
        yield return null;
        var only = Preview.Lines.Where(l => l.Id == "projectile-ammo-note").ToList();
        Iz(only.Count == 1 && only[0].Name == L.Id("ui.preview.no-bolts", "No bolts in the inventory") && ProjectileLine(fire) != null,
          "arrows only: arrow lines and one note '" + string.Join("|", only.Select(l => l.Name).ToArray()) + "'", ref bad);

        p.UnequipItem(fire, false);
        // ToList fixes the matching items first, so the inventory is not changed while it is still
        // being enumerated.
        foreach (var it in inv.GetAllItems().Where(it => it.m_shared.m_ammoType == "$ammo_bolt" || it.m_shared.m_ammoType == "$ammo_arrow").ToList())
          inv.RemoveItem(it);
        inv.Changed(false, false);
        yield return W(0.2f);
        win.TestDmgPanel(ammoRow);
        yield return null;
        var none = Preview.Lines.Where(l => l.Id == "projectile-ammo-note").ToList();
        // With no ammunition at all, the panel should show a single note and the side panel must
        // still report itself as shown.
        Iz(none.Count == 1 && none[0].Name == L.Id("ui.preview.no-ammo", "No arrows or bolts in the inventory")
          && win.TestSidePanel.StartsWith("shown"),
          "no ammunition: the panel shows one note '" + string.Join("|", none.Select(l => l.Name).ToArray()) + "', panel " + win.TestSidePanel, ref bad);

        win.Close();
      } finally {
        // The panel setting is restored and the character and rows are cleared before the result
        // and the error log are written.
        Plugin.ShowDamagePanel.Value = prevShow;
        Clear(p);
        Rows();
        Line("  ammopreview1108: " + (bad == 0 ? "OK" : bad + " problem(s)"));
        Line("  errors: " + ErrStop());
      }
    }
  }
}
