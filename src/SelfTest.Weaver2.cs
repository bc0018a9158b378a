/*
 * Runs as a coroutine that swaps an inline four-node Seeress tree into ClassTrees.TestShelf, opens
 * that class for the player and allocates one node at a time through Local. It checks how each
 * node works: the Eitr share moved into rune shield, damage rows re-chipped to elemental with
 * tooltip painting, crit-scaled ailment boosts and their ZPackage round trip, and crit-triggered
 * shield bursts with their cool-down. Each Check counts failures in bad and prints a plus or minus
 * line. The finally block drops the allocation, runs the restore delegate, puts the saved shelf
 * back and recomputes stats, so the player's real build returns even if a check throws.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace PassiveTree {
  /// Seeress: all three addings, on the player that did pass — Eitr shared into rune shield, an element re-chipped
  /// onto the cast, crits that add to runes for a short while.
  public static partial class SelfTest {
    static IEnumerator Weaver2Step(Player p) {
      ErrStart();
      int bad = 0;
      var pr = Progress.Current;
      // The shelf is put back on every exit: the early failure below and the finally block.
      string saved = ClassTrees.TestShelf;
      // Heart is the start node and links straight to all four test nodes, so each can be
      // allocated alone. own4 sends half the Eitr to shield; own8 adds 15% to four damage
      // subjects; own10 sets the three crit-ailment rows to 1; own14 adds 25% shield and a 0.2 s
      // recharge burst that only follows a crit.
      ClassTrees.TestShelf = "{\"version\":1,\"classes\":[{\"id\":\"asc-seeress\",\"name\":\"Seeress\",\"sub\":\"Колдун · INT\",\"enabled\":true,\"status\":\"done\",\"access\":\"common\",\"nodes\":[{\"id\":\"heart\",\"name\":\"heart\",\"type\":\"Start\",\"role\":\"start\",\"x\":0,\"y\":0,\"mods\":[]},"
        + NodeJson("own4", "{\"stat\":\"EitrToShieldPct\",\"value\":0.5,\"form\":\"flat\"}") + ","
        + NodeJson("own8", String.Join(",", new[] { "Physical", "Fire", "Frost", "Lightning" }.Select(s => "{\"stat\":\"DamagePct\",\"value\":0.15,\"form\":\"inc\",\"subject\":\"" + s + "\"}"))) + ","
        + NodeJson("own10", "{\"stat\":\"AilmentBuildByCritMulti\",\"value\":1,\"form\":\"flat\",\"subject\":\"Elemental\"},{\"stat\":\"AilmentDamageByCritChance\",\"value\":1,\"form\":\"flat\",\"subject\":\"Elemental\"},"
        + "{\"stat\":\"AilmentEffectByCritChance\",\"value\":1,\"form\":\"flat\",\"subject\":\"Elemental\"}") + ","
        + NodeJson("own14", "{\"stat\":\"ShieldPct\",\"value\":0.25,\"form\":\"inc\"},{\"stat\":\"ShieldRechargeSeconds\",\"value\":0.2,\"form\":\"flat\",\"kind\":\"cond\",\"after\":\"Crit\"}")
        + "],\"links\":[{\"a\":\"heart\",\"b\":\"own4\"},{\"a\":\"heart\",\"b\":\"own8\"},{\"a\":\"heart\",\"b\":\"own10\"},{\"a\":\"heart\",\"b\":\"own14\"}]}]}";
      // The tree is read only after the shelf is set, so a null here means the inline JSON gave no
      // class.
      var def = ClassTrees.Of("asc-seeress");
      if (def == null || pr == null) {
        Line("  ! no class tree asc-seeress (" + ClassTrees.Source + ") or no progress"); ClassTrees.TestShelf = saved; Line($"  errors: {ErrStop()}"); Line("weaver2: FAIL"); yield break;
      }
      // The returned delegate undoes the class opening and is only called in the finally block.
      var restore = OpenClassForTest(p, "asc-seeress");
      Check(ClassTrees.Playable("asc-seeress"), "class playable for the test");
      try {
        // Empties the extra rows and the local allocation, so the before values below contain none
        // of the tree.
        Clear(p); Rows(Array.Empty<Mod>()); Local(Array.Empty<string>());
        // A node with zero parsed rows would make every later check meaningless, so each is
        // counted first.
        foreach (var n in new[] { "own4", "own8", "own10", "own14" }) Check(def.Local(n) != null && def.Local(n).Node.Mods.Count > 0, n + ": " + (def.Local(n) == null ? 0 : def.Local(n).Node.Mods.Count) + " rows parsed");
        p.AddEitr(0f); float eitr = p.GetMaxEitr(), before = EnergyShield.Max;
        Local("own4");
        float eitrAfter = p.GetMaxEitr(), after = EnergyShield.Max;
        Check(Mathf.Abs(EnergyShield.EitrShare(pr.Stats) - 0.5f) < 0.001f, $"Eitr into Runes: share {EnergyShield.EitrShare(pr.Stats):P0}");
        // Worked case: 80 Eitr should drop to 40, and with ShieldPct 0.25 the shield should rise
        // by 40 × 1.25 = 50.
        if (eitr > 1f) {
          Check(Mathf.Abs(eitrAfter - eitr * 0.5f) < 0.5f, $"maximum eitr {eitr:0.#} -> {eitrAfter:0.#} (expected half)");
          float mult = 1.0f + pr.Stats.Get(Stat.ShieldPct);
          Check(Mathf.Abs(after - before - eitr * 0.5f * mult) < 1f, $"rune shield {before:0.#} -> {after:0.#} (+{eitr * 0.5f * mult:0.#} expected)");
        } else Line($"  (no eitr on this character: {eitr:0.#}; only the share checked)");
        Local("own8");
        Check(TreeElemental.Rechips(Subject.Physical) && TreeElemental.Rechips(Subject.Fire) && TreeElemental.Rechips(Subject.Frost) && TreeElemental.Rechips(Subject.Lightning)
          && !TreeElemental.Rechips(Subject.Poison), "All Is Element: physical, fire, cold, lightning re-chip, poison does not");
        /* The node's own rows are untouched: fire damage +15% to fire and spell columns, elemental damage re-chipped onto the cast. */
        var row = new Mod(Stat.DamagePct, 0.15f) { Form = Form.Inc, Overs = new[] { Subject.Fire, Subject.Spell } };
        var read = row;
        // The last clause checks that re-chipping the copy leaves the original row's fire subject
        // in place.
        Check(TreeElemental.Rechip(ref read) && read.Overs.Contains(Subject.Elemental) && !read.Overs.Contains(Subject.Fire) && read.Overs.Contains(Subject.Spell) && row.Overs[0] == Subject.Fire,
          "15% fire spell damage -> " + String.Join("+", read.Overs) + "; the node's own row stays " + String.Join("+", row.Overs));
        // A row that already names Elemental must end with a single Elemental entry, not two.
        row = new Mod(Stat.DamagePct, 0.10f) { Overs = new[] { Subject.Fire, Subject.Elemental } };
        TreeElemental.Rechip(ref row);
        Check(row.Overs.Length == 1 && row.Overs[0] == Subject.Elemental, "fire+elemental row -> " + String.Join("+", row.Overs) + " (once)");
        // Only damage rows are re-chipped; a penetration row returns false and keeps Fire.
        row = new Mod(Stat.PenetrationPct, 0.10f) { Overs = new[] { Subject.Fire } };
        Check(!TreeElemental.Rechip(ref row) && row.Overs[0] == Subject.Fire, "penetration keeps its fire chip");
        /* What the panel and the tooltip show for a node: the chipped rows under the heading. */
        var shown = Tree.Nodes.Values.FirstOrDefault(n => n.Mods.Count == 1 && n.Mods[0].Subject == Subject.Fire && n.Mods[0].Stat == Stat.DamagePct);
        if (shown != null) {
          var totals = new StatSet();
          Progress.AddNodeStats(totals, shown, -1);
          // Both queries are read so the message shows where the fire row's value ended up.
          float elemental = totals.Get(Stat.DamagePct, Subjects.Of(Subject.Elemental).Slotted()), fireOnly = totals.Get(Stat.DamagePct, Subjects.Of(Subject.Fire).Slotted());
          Check(elemental > 0f && Mathf.Approximately(elemental, shown.Mods[0].Value), $"{shown.Id} «{shown.Name}» summed: elemental {elemental:P0} (fire-only query reads {fireOnly:P0})");
          StatText.PaintSubject = (s, x) => Paint(s, x, 0.25f);
          var chipped = shown.Mods[0];
          TreeElemental.Rechip(ref chipped);
          // The paint hook is cleared in finally, so a throw in DescribeHead cannot leave it set
          // for the real UI.
          string text; try { text = StatText.DescribeHead(chipped); } finally { StatText.PaintSubject = null; }
          Check(text.Contains("#8FD3FF"), "tooltip text painted: " + text);
        } else Line("  (no single-row fire damage node in the tree to sum)");
        Local();
        Check(!TreeElemental.Any, "class taken off: nothing re-chips");
        Local("own10");
        // With each own10 row worth 1 at 40% chance and ×2.1 multiplier, build-up should be 1 ×
        // 2.1 = 210%, and burning and effect should each be 1 × 0.40 = 40%.
        CritAilments.Affliction(pr.Stats, 0.40f, 2.1f, out float build, out float burn, out float effect);
        Check(Mathf.Abs(build - 2.1f) < 0.001f && Mathf.Abs(burn - 0.4f) < 0.001f && Mathf.Abs(effect - 0.4f) < 0.001f,
          $"Critical Affliction at 40% chance, ×2.1: build-up +{build:P0}, burning +{burn:P0}, chill/shock effect +{effect:P0}");
        Check(CritAilments.WantsRoll(pr.Stats), "the crit roll keeps the multiplier for non-crits");
        /* And it crosses the network in the hit's trailer. */
        var hit = new HitData(); CritAilments.TestSet(hit, build, burn, effect);
        // SetPos(0) rewinds the package so the reader starts at the bytes just written.
        var z = new ZPackage(); CritAilments.Write(hit, z); z.SetPos(0);
        var reader = new HitData(); CritAilments.ReadTrailer(reader, z);
        // Poisoning must read 0 because the rows apply only to the Elemental subject.
        Check(Mathf.Abs(CritAilments.BuildInc(reader, Subject.Shock) - build) < 0.001f && CritAilments.BuildInc(reader, Subject.Poisoning) == 0
          && Mathf.Abs(CritAilments.BurnInc(reader) - burn) < 0.001f && Mathf.Abs(CritAilments.EffectInc(reader) - effect) < 0.001f,
          $"over the network: build-up shock {CritAilments.BuildInc(reader, Subject.Shock):P0}, poison {CritAilments.BuildInc(reader, Subject.Poisoning):P0}, burning {CritAilments.BurnInc(reader):P0}, effect {CritAilments.EffectInc(reader):P0}");
        Local();
        CritAilments.Affliction(pr.Stats, 0.40f, 2.1f, out build, out burn, out effect);
        Check(build == 0 && burn == 0 && effect == 0 && !CritAilments.WantsRoll(pr.Stats), "without the node: nothing");
        /* The crits: a crit gives runes, only for a moment, and the cool-down is a cool-down. */
        Rows(new[] { new Mod(Stat.ShieldFlat, 100) }); Local("own14");
        float maxS = EnergyShield.Max, perSecond = EnergyShield.RechargePerSecond(pr.Stats, maxS);
        // The real-time wait lets any earlier burst cool-down lapse before the first crit and does
        // not depend on game time scale.
        yield return new WaitForSecondsRealtime(0.35f);
        // Starting from zero makes the shield's current value equal to the burst alone.
        EnergyShield.Current = 0;
        Events.Mark(Trigger.Crit); EventGains.Fire(Trigger.Crit, pr.Stats);
        float burst = EnergyShield.Current;
        // The expected burst is 0.2 s of recharge, capped at the maximum: 40 per second gives 8.
        Check(maxS > 0 && Mathf.Abs(burst - Mathf.Min(maxS, perSecond * 0.2f)) < 0.05f,
          $"crit: +{burst:0.##} rune shield (0.2 s at {perSecond:0.##}/s, maximum {maxS:0.#})");
        /* Two crits at once count as one. */
        Events.Mark(Trigger.Crit); EventGains.Fire(Trigger.Crit, pr.Stats);
        // Nothing has waited since the first crit, so the cool-down must swallow this one.
        Check(Mathf.Abs(EnergyShield.Current - burst) < 0.001f, $"a second crit at once: {EnergyShield.Current:0.##} (spaced by {Tunables.Of("shield.recharge-burst-cd"):0.##} s)");
        /* Past the cool-down the next crit counts again. */
        yield return new WaitForSecondsRealtime(0.35f);
        Events.Mark(Trigger.Crit); EventGains.Fire(Trigger.Crit, pr.Stats);
        // A burst that already filled the shield cannot grow, so a full shield also passes.
        Check(EnergyShield.Current > burst + 0.001f || burst >= maxS, $"after the spacing: {EnergyShield.Current:0.##}");
        EnergyShield.Reset(); Rows(Array.Empty<Mod>());
      } finally {
        Local();
        restore();
        ClassTrees.TestShelf = saved;
        // Stats are rebuilt after the shelf and class access are back, so they are computed from
        // the real tree.
        pr.RecomputeStats();
      }
      Line($"  errors: {ErrStop()}");
      Line($"weaver2: {(bad == 0 ? "OK" : "FAIL (" + bad + ")")}");
      // The local function shares bad with the coroutine, so every check, including those after
      // the waits, adds to the final count.
      void Check(bool ok, string what) { if (!ok) bad++; Line(((ok ? "  + " : "  - ") + what)); }
    }
  }
}
