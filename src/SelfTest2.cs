/*
 * Holds two enumerator state machines used by the self-tests. ccv keeps its step in state and
 * hands back current between steps. It builds a rare iron sword with four properties and checks
 * which rares the Crimson Seal rune may target. It then seals the sword in the open inventory,
 * with Shot calls before and after, and checks that the sealed property outlasts Fate and Oblivion
 * runes. After a shared cleanup it moves to state 12, which checks Fate on a unique item and the
 * chest equipment setting, then prints a summary from ctx.bad. cdc keeps its own item and
 * inventory fields, and its Dispose clears them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using PassiveTree.Loot;
namespace PassiveTree {
  public static partial class SelfTest {
    sealed class ccv : IEnumerator<object>, IEnumerator, IDisposable {
      private int state; private object current;
      public Player p;
      qh ctx;
      private qi seal;
      /// <summary>
      /// Seeded with a fixed value in state 0, so every run produces the same rolls.
      /// </summary>
      private System.Random rng;
      private InventoryGui gui;
      private InventoryGrid grid;
      private bool sealedOk;
      private string outcome;
      private string reason;

      [System.Diagnostics.DebuggerHidden]
      public ccv(int initialState) { this.state = initialState; }

      [System.Diagnostics.DebuggerHidden]
      void System.IDisposable.Dispose() {
        // Dispose releases the references and sets state to -2. Any later MoveNext then hits the
        // default case and returns false.
        ctx = default(qh); seal = null; rng = null; gui = null; grid = null; outcome = null; reason = null; this.state = -2;
      }

      bool System.Collections.IEnumerator.MoveNext() {
        switch (state) {
          default:
            return false;

          case 0:
            this.state = -1;
            ctx.p = p; ErrStart(); ctx.bad = 0; rng = new System.Random(1378); Clear(ctx.p); this.current = W(0.3f); this.state = 1;
            return true;

          case 1:
            this.state = -1; ctx.item = null;
            // Up to 30 swords are tried. A candidate that fails to generate, or is not a Rare with
            // exactly four affixes after up to four AddAffix calls, is removed before the next
            // try. A null from GiveRaw ends the search with ctx.item still null.
            for (int attempt = 0; attempt < 30 && ctx.item == null; attempt++) {
              var candidate = GiveRaw(ctx.p, "SwordIron");
              if (candidate == null) break;
              if (!LootRoller.Generate(candidate, 140, ItemRarity.Rare, 0f, rng, "selftest", out _)) { ctx.p.GetInventory().RemoveItem(candidate); continue; }
              candidate.m_customData.Remove("pt.unid");
              for (int added = 0; added < 4 && (GearEnvelope.Of(candidate)?.Affixes.Count ?? 0) < 4; added++) LootRoller.AddAffix(candidate, null, null, 0f, rng, out _);
              if (Rarity.Of(candidate) != ItemRarity.Rare || GearEnvelope.Of(candidate)?.Affixes.Count != 4) { ctx.p.GetInventory().RemoveItem(candidate); continue; }
              ctx.item = candidate;
            }
            gey(ctx.item != null, "a rare iron sword with four properties made", ref ctx);
            // Without a sword, the seal steps are skipped: break goes to the shared cleanup and on
            // to state 12.
            if (ctx.item != null) {
              // a rare with three properties is not a seal target
              seal = new qi();
              var three = GiveRaw(ctx.p, "SwordIron");
              LootRoller.Generate(three, 140, ItemRarity.Rare, 0f, rng, "selftest", out _);
              three.m_customData.Remove("pt.unid");
              // Affixes are removed one at a time, by decoding a copy of the envelope, dropping
              // its first affix and writing it back, until three or fewer remain.
              while ((GearEnvelope.Of(three)?.Affixes.Count ?? 0) > 3) {
                var en = GearEnvelope.Decode(GearEnvelope.Of(three).Encode()); en.Affixes.RemoveAt(0); en.Write(three);
              }
              bool threeSealable = RuneActions.CanTarget("PT_RuneOfCrimsonSeal", three);
              bool fourSealable = RuneActions.CanTarget("PT_RuneOfCrimsonSeal", ctx.item);
              gey(!threeSealable && fourSealable, "seal targets: rare with " + GearEnvelope.Of(three)?.Affixes.Count + " properties " + threeSealable + ", rare with 4 " + fourSealable + " (expected False, True)", ref ctx);
              // corrupted and full rares
              var ful = GiveRaw(ctx.p, "SwordIron");
              LootRoller.Generate(ful, 140, ItemRarity.Rare, 0f, rng, "selftest", out _);
              ful.m_customData.Remove("pt.unid");
              // AddAffix runs until four affixes exist or it returns false. The item is then
              // corrupted, and the seal must refuse it.
              while ((GearEnvelope.Of(ful)?.Affixes.Count ?? 0) < 4 && LootRoller.AddAffix(ful, null, null, 0f, rng, out _)) { }
              ItemCorruption.Set(ful);
              gey(!RuneActions.CanTarget("PT_RuneOfCrimsonSeal", ful), "seal on a corrupted rare with 4 refused " + !RuneActions.CanTarget("PT_RuneOfCrimsonSeal", ful), ref ctx);

              this.gui = InventoryGui.instance;
              this.gui.Show(null, 1);
              this.current = W(1f); this.state = 2;
              return true;
            }

            break;

          case 2:
            this.state = -1; this.grid = this.gui.m_playerGrid;
            this.current = SgShow(this.grid, ctx.item); this.state = 3;
            return true;

          case 3:
            this.state = -1;
            this.current = Shot("seal-before", 0.3f); this.state = 4;
            return true;

          case 4:
            this.state = -1;
            GearEnvelope.Of(ctx.item).Affixes.Select(affix => affix.Def + "=" + (affix.Mods.Count > 0 ? affix.Mods[0].Rolled : 0f)).ToList();
            this.sealedOk = RuneActions.Apply("PT_RuneOfCrimsonSeal", ctx.item, out this.outcome, out this.reason, null);
            // sealedId records what ItemSeal reports right after Apply, and the state 9 checks
            // test it.
            seal.sealedId = ItemSeal.Of(ctx.item);
            this.current = SgShow(this.grid, ctx.item); this.state = 5;
            return true;

          case 5:
            this.state = -1;
            this.current = Shot("seal-morph", 0.15f); this.state = 6;
            return true;

          case 6:
            this.state = -1;
            this.current = W(2f); this.state = 7;
            return true;

          case 7:
            this.state = -1;
            this.current = SgShow(this.grid, ctx.item); this.state = 8;
            return true;

          case 8:
            this.state = -1;
            this.current = Shot("seal-after", 0.3f); this.state = 9;
            return true;

          case 9:
            this.state = -1;
            gey(this.sealedOk && seal.sealedId != null && Influences.Of(ctx.item).Any(inf => inf.Id == "crimson"), "sealed: " + this.sealedOk + " (" + (this.reason ?? this.outcome) + "), property " + seal.sealedId + ", influences [" + string.Join(",", Influences.Of(ctx.item).Select(inf => inf.Id)) + "] (expected True, a property, crimson)", ref ctx);
            gey(!RuneActions.CanTarget("PT_RuneOfCrimsonSeal", ctx.item), "a second seal refused", ref ctx);
            // The sealed sword already holds the crimson influence. Adding another must return
            // false and leave the count at 1.
            bool second = Influences.Add(ctx.item, "mistlands");
            gey(!second && Influences.Of(ctx.item).Count == 1, "another influence refused: added " + second + ", influences " + Influences.Of(ctx.item).Count + " (expected False, 1)", ref ctx);
            // pww is sampled before and after six Fate runes and six Oblivion runes. All three
            // results must match, and Oblivion must leave only the sealed affix.
            var before = seal.pww(ref ctx);
            for (int fate = 0; fate < 6; fate++) RuneActions.Apply("PT_GreatRuneOfFate", ctx.item, out _, out _, null);
            var afterFate = seal.pww(ref ctx);

            int removed = 0;
            // removed counts only the Oblivion applications that returned true.
            for (int oblivion = 0; oblivion < 6; oblivion++) if (RuneActions.Apply("PT_GreatRuneOfOblivion", ctx.item, out _, out _, null)) removed++;
            var afterOblivion = seal.pww(ref ctx);
            gey(before == afterFate && before == afterOblivion && GearEnvelope.Of(ctx.item).Affixes.Count == 1, "sealed property: " + before + " -> after 6 Fate " + afterFate + " -> after Oblivion x" + removed + " " + afterOblivion + ", properties left " + GearEnvelope.Of(ctx.item).Affixes.Count + " (expected unchanged, 1 left)", ref ctx);
            gey(!RuneActions.CanTarget("PT_GreatRuneOfOblivion", ctx.item), "Oblivion refused when only the sealed property is left", ref ctx);
            this.current = SgShow(this.grid, ctx.item); this.state = 10;
            return true;

          case 10:
            this.state = -1;
            this.current = Shot("seal-last", 0.3f); this.state = 11;
            return true;

          case 11:
            this.state = -1;
            // The tooltip and inventory are closed and the UI and seal references are dropped.
            // break then leads to the shared cleanup below the switch.
            UITooltip.HideTooltip(); this.gui.Hide(); this.seal = null; this.gui = null; this.grid = null; this.outcome = null; this.reason = null;
            break;

          case 12:
          {
            this.state = -1;
            ItemDrop.ItemData unique = null; string uniqueId = null;
            // The first catalogue unique that has a prefab, is not a jewel, is known to
            // UniqueItems, can be given and has a non-zero rolled value is used. Each rejected
            // item that was given is removed again.
            foreach (var entry in LootCatalog.Uniques) {
              var prefab = ObjectDB.instance.GetItemPrefab(entry.Id); if (prefab == null) continue;
              if (Jewels.Is(prefab.GetComponent<ItemDrop>().m_itemData)) continue;
              if (UniqueItems.Find(entry.Id) == null) continue;
              var given = Give(ctx.p, entry.Id); if (given == null) continue; LootAffixes.EnsureRolled(given, false);
              if (!LootAffixes.Of(given).Any(roll => roll.Value != 0)) { ctx.p.GetInventory().RemoveItem(given); continue; }
              unique = given; uniqueId = entry.Id; break;
            }
            if (unique == null) Line("  t1357: SKIP, no unique item with rolled numbers in the catalogue");
            else {
              string numbers = gez(unique), lines = gfa(unique);
              bool usable = RuneActions.CanTarget("PT_GreatRuneOfFate", unique);
              bool changed = false;
              // Fate is applied up to five times, stopping once the gez string differs from its
              // start. The gfa string must stay the same throughout.
              for (int i = 0; i < 5 && !changed; i++) {
                RuneActions.Apply("PT_GreatRuneOfFate", unique, out _, out _, null);
                changed = gez(unique) != numbers;
              }
              // The non-short-circuit & on two bools gives the same result as &&.
              gey(usable & changed && gfa(unique) == lines, "t1357 Fate on unique " + uniqueId + ": usable " + usable + "; " + numbers + " -> " + gez(unique) + "; lines kept " + (gfa(unique) == lines) + " (expected True, numbers changed, same lines)", ref ctx);
            }

            {
              qj chests = default(qj);
              chests.entry = LootSystem.AllowEntry(LootSystem.Group.Equipment, LootSystem.From.Chests);
              // A null entry counts as on. The original value is written back after both gfb runs,
              // so the test leaves the setting as it found it.
              bool wasOn = chests.entry == null || chests.entry.Value;
              int on = gfb(true, ref ctx, ref chests);
              int off = gfb(false, ref ctx, ref chests);
              if (chests.entry != null)
              {
                chests.entry.Value = wasOn;
              }
              // With the setting off, no chest gear may roll. With it on, some must, unless there
              // was no entry to toggle.
              gey(off == 0 && (on > 0 || chests.entry == null), "t1380 chest gear in 300 rolls: setting on " + on + ", off " + off + " (expected some, 0)" + (on == 0 ? " - no recipes known, nothing to compare" : ""), ref ctx);
              Clear(ctx.p); Line("  seal: " + (ctx.bad == 0 ? "OK" : (ctx.bad + " problem(s)"))); Line("  errors: " + ErrStop()); return false;
            }
          }
        }
        // States 1 and 11 both break to here. The player is cleared, and the next call resumes at
        // state 12.
        Clear(ctx.p); this.current = W(0.2f); this.state = 12;
        return true;
      }

      object System.Collections.Generic.IEnumerator<object>.Current {
        [System.Diagnostics.DebuggerHidden]
        get { return this.current; }
      }

      [System.Diagnostics.DebuggerHidden]
      void System.Collections.IEnumerator.Reset() { throw new System.NotSupportedException(); }

      object System.Collections.IEnumerator.Current {
        [System.Diagnostics.DebuggerHidden]
        get { return this.current; }
      }
    }
    sealed partial class cdc : IEnumerator<object>, IEnumerator, IDisposable {
      private int aenl; private object aenm;
      public Player p;
      qm aenn;
      private Inventory aeno;
      private int aenp;
      private ItemDrop.ItemData aenq;
      private Vector2i aenr;
      private bool aens;
      private ItemDrop.ItemData aent;
      private int aenu;
      private bool aenv;
      private ItemDrop.ItemData aenw;
      private Vector2i aenx;

      [System.Diagnostics.DebuggerHidden]
      public cdc(int state) { this.aenl = state; }

      [System.Diagnostics.DebuggerHidden]
      void IDisposable.Dispose() {
        // aeny is called from Dispose only when aenl is -3 or 7. Afterwards the item and inventory
        // references are dropped and aenl is set to -2.
        if (aenl == -3 || aenl == 7) {
          try { } finally { this.aeny(); } }
        this.aeno = null; this.aenq = null; this.aent = null; this.aenw = null; this.aenl = -2;
      }
    }
  }
}
