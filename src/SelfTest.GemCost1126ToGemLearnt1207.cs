/*
 * Three coroutine steps run in-game checks against the gem system and report each result as one
 * line. Each step zeroes acBad, brackets its work with ErrStart and ErrStop, and reads acBad at
 * the end as the failure count. Each step saves the player's board, and the second and third also
 * save the lesson keys in m_customData, before changing them. The try/finally puts these back even
 * when a check throws or the coroutine is stopped. The steps yield between changing a modifier or
 * an item and reading the result.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using PassiveTree.Gems;
using UnityEngine;

namespace PassiveTree {
  public static partial class SelfTest {
    // The gem cost curve: the factor per level, the eitr a spell spends and a
    // meta gem reserves, the tooltip's number and a sword's attack stamina, at
    // levels 1, 15 and 15 + 5 granted levels. The board goes back as it was in
    // the finally.
    private static IEnumerator GemCost1126Step(Player p) {
      var rig = new CostRig();
      rig.p = p;
      ErrStart();
      acBad = 0;
      Clear(rig.p);
      Rows(Array.Empty<Mod>());
      rig.p.SetGodMode(true);
      yield return ToArena(rig.p);
      // The board's raw text is taken before any change; null means there was no saved board, and
      // the finally then installs a fresh one.
      string raw = GemPlayer.Raw;
      try {
        GemDef storm = GemCatalog.Find("storm-proc");
        GemCatalog.Find("tech-cyclone");
        GemDef pierce = GemCatalog.Find("pierce");
        GemDef raven = GemCatalog.Find("tech-raven-flight");
        rig.k = GemCost.PerLevel;
        // The curve must give exactly 1 at level 1. A support gem and a rankless gem must stay at
        // 1 at any level.
        Ac(rig.k > 0f
            && Mathf.Abs(GemCost.Factor(storm, 1) - 1f) < 0.0001f
            && Mathf.Abs(GemCost.Factor(storm, 15) - rig.Curve(15)) < 0.0001f
            && Mathf.Abs(GemCost.Factor(storm, 20) - rig.Curve(20)) < 0.0001f
            && GemCost.Factor(pierce, 5) == 1f
            && GemCost.Factor(GemCatalog.Find("tech-shield-charge"), 15) == 1f,
          string.Format("the curve (+{0:P0} a level): x{1:0.##} at 1, x{2:0.##} at 15, x{3:0.##} at 20; a support and a rankless gem x1",
            rig.k, GemCost.Factor(storm, 1), GemCost.Factor(storm, 15), GemCost.Factor(storm, 20)));

        rig.c0 = GbAt(0, 0);
        rig.c1 = GbAt(1, 0);
        float baseCost = storm.P("cost");
        float at1 = rig.Eitr(1, false, out _);
        float at15 = rig.Eitr(15, false, out _);
        // A flat +5 GemLevel modifier makes the gem set to level 15 act as level 20. So at20 is
        // read with level 15 but compared against Curve(20).
        Rows(new[] { new Mod(Stat.GemLevel, 5f, false) { Form = Form.Flat } });
        yield return W(0.4f);
        float at20 = rig.Eitr(15, false, out _);
        // metaCost20 and reserve20 are taken while the +5 modifier is still active, before the
        // rows are cleared.
        float metaCost20 = rig.Eitr(15, true, out float reserve20);
        Rows(Array.Empty<Mod>());
        yield return W(0.4f);
        float metaCost1 = rig.Eitr(1, true, out float reserve1);
        Ac(Mathf.Abs(at1 - baseCost) < 0.01f
            && Mathf.Abs(at15 - baseCost * rig.Curve(15)) < 0.01f
            && Mathf.Abs(at20 - baseCost * rig.Curve(20)) < 0.01f,
          string.Format("Eikthyr's Spark eitr: {0:0.##} at 1, {1:0.##} at 15 (want {2:0.##}), {3:0.##} at 15 + 5 levels (want {4:0.##})",
            at1, at15, baseCost * rig.Curve(15), at20, baseCost * rig.Curve(20)));
        // A reserve must match its spell's cost to within 0.6 and must grow with level. For
        // example, a reserve of 10 at level 1 needs more than 15 at level 20.
        Ac(metaCost1 > 0f
            && Mathf.Abs(reserve1 - metaCost1) < 0.6f
            && Mathf.Abs(reserve20 - metaCost20) < 0.6f
            && reserve20 > reserve1 * 1.5f,
          string.Format("the meta gem reserves its spell's scaled cost: {0:0.#} (cost {1:0.##}) at 1, {2:0.#} (cost {3:0.##}) at 20",
            reserve1, metaCost1, reserve20, metaCost20));

        // Only the first tooltip row that CostRow accepts is compared. Its text must equal the
        // rounded scaled cost, so 15.6 must read "16". If no row matches, tip is null and the
        // check fails.
        string tip = GemText.Properties(storm, 15, null).Where(CostRow).Select(RowValue).FirstOrDefault();
        Ac(tip == Mathf.RoundToInt(baseCost * rig.Curve(15)).ToString(),
          string.Format("the tooltip's eitr cost at level 15: «{0}» (want {1})", tip, Mathf.RoundToInt(baseCost * rig.Curve(15))));
        // This check is skipped when Raven Flight is not in the catalog or is rankless.
        if (raven != null && !raven.Rankless) {
          Ac(Mathf.Abs(GemCatalog.Value(raven, "stamina", 15) - raven.P("stamina") * rig.Curve(15)) < 0.01f,
            string.Format("Raven Flight's stamina in its text at 15: {0:0.##} (base {1:0.##})",
              GemCatalog.Value(raven, "stamina", 15), raven.P("stamina")));
        }

        rig.sword = Give(rig.p, "SwordIron");
        yield return Wield(rig.p, rig.sword, 4f);
        // AccessTools.Method finds the method by name through reflection and returns null if
        // Attack has none by that name.
        rig.getStamina = AccessTools.Method(typeof(Attack), "GetAttackStamina");
        // The three readings start at 0, so a swing that records nothing fails the s1 > 0 check.
        rig.s1 = 0f;
        rig.s15 = 0f;
        rig.s20 = 0f;
        yield return rig.Swing(1, rig.KeepS1);
        yield return rig.Swing(15, rig.KeepS15);
        Rows(new[] { new Mod(Stat.GemLevel, 5f, false) { Form = Form.Flat } });
        yield return W(0.4f);
        yield return rig.Swing(15, rig.KeepS20);
        Rows(Array.Empty<Mod>());
        // Only ratios to the level-1 stamina are compared, so the sword's own base stamina cancels
        // out. The Max(0.01) guards only the message text; the s1 > 0 check short-circuits first.
        Ac(rig.s1 > 0f
            && Mathf.Abs(rig.s15 / rig.s1 - rig.Curve(15)) < 0.01f
            && Mathf.Abs(rig.s20 / rig.s1 - rig.Curve(20)) < 0.01f,
          string.Format("Cyclone's attack stamina on a sword: {0:0.##} at 1, {1:0.##} at 15 (x{2:0.###}, want x{3:0.###}), {4:0.##} at 15 + 5 (x{5:0.###}, want x{6:0.###})",
            rig.s1, rig.s15, rig.s15 / Mathf.Max(0.01f, rig.s1), rig.Curve(15),
            rig.s20, rig.s20 / Mathf.Max(0.01f, rig.s1), rig.Curve(20)));
      } finally {
        // The modifier rows are cleared again here because an exception could have left the +5 row
        // active.
        Rows(Array.Empty<Mod>());
        if (raw != null) {
          GemPlayer.TestSet(BoardState.Parse(raw));
        } else {
          GemPlayer.TestSet(BoardState.Fresh());
        }
        GemPlayer.Invalidate();
        GemRuntime.SchemeChanged();
      }
      Line("  gemcost1126: " + (acBad == 0 ? "OK" : acBad + " FAIL(s)") + "; errors: " + ErrStop());
    }

    // The starter lesson with and without a support that cuts at the
    // character's level, and Infernal Cry's own stamina in its tooltip. Gem
    // items, the board and the lesson's markers go back in the finally.
    private static IEnumerator GemFix1205Step(Player p) {
      var ctx = default(FixCtx);
      ctx.p = p;
      ErrStart();
      acBad = 0;
      ctx.inv = ctx.p.GetInventory();
      string saved = GemPlayer.State.Serialize();
      // Only keys present before the step are saved, so only their old values are written back.
      var keep = new Dictionary<string, string>();
      foreach (string key in new[] { "pt.gem.starter", "pt.tut.starter", "pt.tut.starter.skill", "pt.tut.starter.support", "pt.tut.starter.done" }) {
        if (ctx.p.m_customData.TryGetValue(key, out string value)) {
          keep[key] = value;
        }
      }
      try {
        // The candidates are visible skill gems that the uncut effect item can open.
        List<GemDef> skills = GemCatalog.All.Where(d => !d.Hidden && GemItems.Opens("PT_GemUncutEffect", d)).ToList();

        GemDef withSupport = skills.FirstOrDefault(CutsSupport);
        // A catalog with no such gem counts as a failure rather than a skipped case.
        if (withSupport == null) {
          Ac(false, "no skill gem with a support that cuts at level " + GemCut.CharacterLevel);
        } else {
          GemInstance gem = GiveSkillGem(withSupport, ref ctx);
          yield return W(0.2f);
          // While a support can still be cut, the lesson must keep waiting and the new gem must
          // stay pinned.
          Ac(gem != null && GemStarter.Waiting(ctx.p) && GemStarter.Pinned(gem),
            withSupport.Id + ": a support cuts now - the lesson goes on, the gem is pinned");
          // ToList copies the matches first, so the inventory is not changed while it is being
          // enumerated.
          foreach (ItemDrop.ItemData item in ctx.inv.GetAllItems().Where(i => i.m_dropPrefab?.name == "PT_GemUncutSupport").ToList()) {
            ctx.inv.RemoveItem(item);
          }
          // Removing every uncut support blank must end the lesson and unpin the gem with no
          // further call.
          Ac(gem != null && !GemStarter.Pinned(gem) && !GemStarter.Waiting(ctx.p),
            string.Format("the support blank left the bag: the lesson ends (waits {0}), the gem is free", GemStarter.Waiting(ctx.p)));
        }

        GemDef without = skills.FirstOrDefault(d => !CutsSupport(d));
        if (without == null) {
          // This case is only reported as a line of text and does not count as a failure.
          Line("  every skill gem has a support to cut at level " + GemCut.CharacterLevel + " - the no-support case is not reachable here");
        } else {
          GemInstance gem = GiveSkillGem(without, ref ctx);
          yield return W(0.2f);
          // The support blank must stay in the bag when no support cuts at this level.
          bool kept = ctx.inv.GetAllItems().Any(i => i.m_dropPrefab?.name == "PT_GemUncutSupport");
          Ac(gem != null && kept && !GemStarter.Pinned(gem) && !GemStarter.Waiting(ctx.p),
            string.Format("{0}: no support cuts at level {1} - the lesson ends, the support blank stays {2}", without.Id, GemCut.CharacterLevel, kept));
        }

        GemDef cry = GemCatalog.Find("tech-infernal-cry");
        string tip = GemText.StaminaCost(cry, 1, 1f, false);
        // The tooltip text must equal the tunable rounded to a whole number, so 24.6 must read
        // "25".
        string want = Mathf.RoundToInt(Tunables.Of("cry.stamina")).ToString();
        Ac(cry != null && tip == want, "Infernal Cry costs its own " + want + " stamina at level 1: tooltip «" + tip + "»");
      } finally {
        // Every gem item is removed, including any that were in the bag before the step.
        foreach (ItemDrop.ItemData item in ctx.inv.GetAllItems().Where(i => GemItems.Any(i)).ToList()) {
          ctx.inv.RemoveItem(item);
        }
        GemPlayer.TestSet(BoardState.Parse(saved));
        GemStarter.Reset(ctx.p);
        foreach (KeyValuePair<string, string> kv in keep) {
          ctx.p.m_customData[kv.Key] = kv.Value;
        }
      }
      Line("  gemfix1205: " + (acBad == 0 ? "OK" : acBad + " FAIL(s)") + "; errors: " + ErrStop());
    }

    // Lessons learnt: a new character keeps its lessons, an old one has the
    // staff lesson marked learnt once, and a second spawn applies nothing.
    private static IEnumerator GemLearnt1207Step(Player p) {
      var ctx = default(LearntCtx);
      ctx.p = p;
      ErrStart();
      acBad = 0;
      string saved = GemPlayer.State.Serialize();
      // These keys cover both lessons and the learnt marker; the finally clears all of them before
      // writing back the saved values.
      ctx.keys = new[] {
        "pt.gem.starter", "pt.tut.starter", "pt.tut.starter.skill", "pt.tut.starter.support", "pt.tut.starter.done",
        "pt.tut.staff-gem", "pt.tut.buttons", "pt.tut.buttons.seen", "pt.tut.learnt-7.3"
      };
      var keep = new Dictionary<string, string>();
      foreach (string key in ctx.keys) {
        if (ctx.p.m_customData.TryGetValue(key, out string value)) {
          keep[key] = value;
        }
      }
      ctx.inv = ctx.p.GetInventory();
      try {
        GemInstance gem = GiveStarterGem(ref ctx);
        yield return W(0.2f);
        bool pinned = gem != null && GemStarter.Waiting(ctx.p) && GemStarter.Pinned(gem);
        // Passing true is the new-character case. It must apply nothing, leave the starter lesson
        // waiting with the gem pinned, and still write the marker key.
        bool applied = GemLessonsLearnt.Apply(ctx.p, true);
        Ac(pinned && !applied
            && GemStarter.Waiting(ctx.p) && GemStarter.Pinned(gem)
            && !GemTutorial.Done(ctx.p) && !GemTutorial.BindDone(ctx.p)
            && ctx.p.m_customData.ContainsKey("pt.tut.learnt-7.3"),
          string.Format("a new character: lesson waits {0}, gem pinned {1}, staff/bind lessons learnt {2}/{3} (want false), marked",
            GemStarter.Waiting(ctx.p), gem != null && GemStarter.Pinned(gem), GemTutorial.Done(ctx.p), GemTutorial.BindDone(ctx.p)));

        // A fresh starter gem is given so that the old-character case starts with a pinned gem
        // again.
        gem = GiveStarterGem(ref ctx);
        yield return W(0.2f);
        // Passing false is the old-character case. It must end the starter lesson, unpin the gem
        // and mark the staff lesson learnt, while leaving the skill buttons' lesson due.
        applied = GemLessonsLearnt.Apply(ctx.p, false);
        Ac(applied && !GemStarter.Waiting(ctx.p)
            && gem != null && !GemStarter.Pinned(gem)
            && GemTutorial.Done(ctx.p) && !GemTutorial.BindDone(ctx.p),
          string.Format("an old character: applied {0}, lesson waits {1}, gem pinned {2}, staff lesson learnt {3}, the skill buttons' lesson still due {4}",
            applied, GemStarter.Waiting(ctx.p), gem != null && GemStarter.Pinned(gem), GemTutorial.Done(ctx.p), !GemTutorial.BindDone(ctx.p)));

        // Removing the staff lesson's own key shows that applying again is blocked by the other
        // marker. The lesson is not marked a second time.
        ctx.p.m_customData.Remove("pt.tut.staff-gem");
        Ac(!GemLessonsLearnt.Apply(ctx.p, false) && !GemTutorial.Done(ctx.p), "a second spawn: nothing applied again");
      } finally {
        foreach (ItemDrop.ItemData item in ctx.inv.GetAllItems().Where(i => GemItems.Any(i)).ToList()) {
          ctx.inv.RemoveItem(item);
        }
        GemPlayer.TestSet(BoardState.Parse(saved));
        // Removing every key first also clears keys that the test created but the player did not
        // have before.
        foreach (string key in ctx.keys) {
          ctx.p.m_customData.Remove(key);
        }
        foreach (KeyValuePair<string, string> kv in keep) {
          ctx.p.m_customData[kv.Key] = kv.Value;
        }
      }
      // The line reports OK only when acBad is still zero, followed by whatever errors were
      // captured since ErrStart.
      Line("  gemlearnt1207: " + (acBad == 0 ? "OK" : acBad + " FAIL(s)") + "; errors: " + ErrStop());
    }
  }
}
