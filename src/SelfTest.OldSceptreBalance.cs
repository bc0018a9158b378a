/*
 * Runs a staged self-test of the PT_SceptrePious sceptre as an enumerator. Each MoveNext runs the
 * stage numbered by aekz and returns true with a wait object in aela, or returns false when
 * finished. Stage 1 checks base damage, ascension against each distinct target reference, and
 * inventory save/load round trips. It also checks that edits to the catalogue table leave already
 * stamped or ascended items alone. Stages 2 and 3 wield an ascended sceptre and call the swing
 * handlers, and stage 4 restores saved progress and prints a summary from aelb.bad. An exception
 * in any stage disposes the enumerator and is rethrown.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using PassiveTree.Loot;
namespace PassiveTree
{
  public static partial class SelfTest
  {
    sealed partial class cct : IEnumerator<object>, IEnumerator, IDisposable
    {
      bool IEnumerator.MoveNext()
      {
        try
        {
          switch (aekz)
          {
            case 0:
              // Each stage sets aekz to -1 before its work, so a later call after an exception
              // falls to the default case and returns false.
              aekz = -1;
              ErrStart(); aelb.bad = 0; Clear(p); Rows(); p.SetGodMode(true);
              aela = ToArena(p); aekz = 1; return true;

            case 1:
              aekz = -1;
              var baseL = GiveRaw(p, "PT_SceptrePious"); ItemBaseRolls.Stamp(baseL, false);
              {
                // Quality 1 must give 20 and quality 4 must give 38, so the stamped base grows by
                // (38 - 20) / 3 = 6 per quality level.
                var q1 = baseL.GetDamage(1, 0f).GetTotalDamage(); var q4 = baseL.GetDamage(4, 0f).GetTotalDamage();
                gex(Mathf.Abs(q1 - 20.0f) < 0.001f && Mathf.Abs(q4 - 38.0f) < 0.001f,
                  "new base: q1=" + q1 + ", q4=" + q4 + "; native flint spear 20 / 38", ref aelb);
              }
              foreach (int b in new[] { 1, 4 })
                foreach (var tg in ItemAscension.Targets.GroupBy(k => k.Value).Select(g => g.First()))
                {
                  ItemAscension.ReferenceDamage(baseL, tg.Value, out float refQ1, out float refGrowth);
                  ItemAscension.Reference(baseL, tg.Value, out _, out _, out string src);
                  var check = GiveRaw(p, "PT_SceptrePious"); ItemBaseRolls.Stamp(check, false);
                  check.m_quality = b;
                  // expectQ1 is the sceptre's own damage at source quality b before ascension. The
                  // expected q1 is the larger of it and refQ1, and q4 adds three reference growth
                  // steps: refQ1 30, expectQ1 40 and growth 5 give q1 40 and q4 55.
                  float expectQ1 = ItemAscension.CombatDamage(check.GetDamage(b, 0f));
                  bool ok = ItemAscension.Apply(tg.Key, check, out string mode);
                  float q1 = check.GetDamage(1, 0f).GetTotalDamage();
                  float q4 = check.GetDamage(4, 0f).GetTotalDamage();
                  gex(ok && Mathf.Abs(q1 - Mathf.Max(refQ1, expectQ1)) < 0.01f
                    && Mathf.Abs(q4 - (Mathf.Max(refQ1, expectQ1) + 3 * refGrowth)) < 0.01f,
                    tg.Value + ", source +" + b + ": vanilla q1=" + refQ1.ToString("0.###")
                    + ", growth=" + refGrowth.ToString("0.###") + ", q4=" + (refQ1 + 3 * refGrowth).ToString("0.###")
                    + ", example=" + src + "; sceptre q1=" + q1.ToString("0.###") + ", q4=" + q4.ToString("0.###")
                    + ", why=" + mode, ref aelb);
                  // Both qualities are also capped at 10% above the reference (plus 0.01
                  // tolerance), so keeping higher prior damage cannot run far past the reference.
                  gex(q1 <= refQ1 * 1.1f + 0.01f && q4 <= (refQ1 + 3 * refGrowth) * 1.1f + 0.01f,
                    tg.Value + ", source +" + b + ": both qualities within 10% of reference; prior upgrade damage retained", ref aelb);
                  // the ascension string must write into one item, survive the game's own save/load, and carry the same damage after load
                  string first = check.m_customData["pt.ascend"];
                  // The clone goes into a separate 2x2 inventory and is saved to a ZPackage.
                  // SetPos(0) rewinds the package so Load reads from the start, and Single()
                  // requires exactly one item back.
                  var saved = new Inventory("sceptre balance", null, 2, 2);
                  saved.AddItem(check.Clone());
                  var pkg = new ZPackage(); saved.Save(pkg); pkg.SetPos(0);
                  var loaded = new Inventory("sceptre reload", null, 2, 2);
                  loaded.Load(pkg);
                  var reloaded = loaded.GetAllItems().Single();
                  bool reloadedOk = reloaded.m_customData["pt.ascend"] == first
                    && Mathf.Abs(reloaded.GetDamage(4, 0f).GetTotalDamage() - q4) < 0.01f;
                  gex(reloadedOk, tg.Value + ": native inventory save/load retains ascension values", ref aelb);
                  // Each pass removes its check item from the player's inventory, so the passes do
                  // not pile up items.
                  p.GetInventory().RemoveItem(check);
                }
              // existing bases and ascensions survive a base-table change
              var oldBase = GiveRaw(p, "PT_SceptrePious");
              // With both base-damage keys removed, the item must report unstamped damage: 50 at
              // quality 1 to 125 at quality 4, or 25 per level.
              oldBase.m_customData.Remove("pt.base.damage"); oldBase.m_customData.Remove("pt.base.damage-level");
              gex(oldBase.GetDamage(1, 0f).GetTotalDamage() == 50f && oldBase.GetDamage(4, 0f).GetTotalDamage() == 125f,
                "unmarked legacy base remains 50 / 125", ref aelb);
              var legacyBase = GiveRaw(p, "PT_SceptrePious");
              // Only the damage key is set, without the level key. Stamp must then leave the level
              // key absent instead of adding it.
              legacyBase.m_customData["pt.base.damage"] = "0.8";
              legacyBase.m_customData.Remove("pt.base.damage-level");
              ItemBaseRolls.Stamp(legacyBase, false);
              gex(legacyBase.GetDamage(1, 0f).GetTotalDamage() == SweepRadius
                && legacyBase.GetDamage(4, 0f).GetTotalDamage() == 100f
                && !legacyBase.m_customData.ContainsKey("pt.base.damage-level"),
                "old table-stamped base remains 40 / 100; stamping does not migrate it", ref aelb);
              var catalogue = LootCatalog.ItemBaseRolls["PT_SceptrePious"];
              bool oldReduction = catalogue.OneHandedAscension; float oldReplacement = catalogue.AscensionDamage;
              ItemDrop.ItemData migrated = null; string migratedText = null;
              float migratedQ1 = 0f, migratedQ4 = 0f;
              // The catalogue entry is shared state, so its two ascension settings are captured
              // first and restored in finally, even if a check throws.
              try
              {
                catalogue.OneHandedAscension = false; catalogue.AscensionDamage = 0.5f;
                migrated = legacyBase.Clone();
                bool migratedOk = ItemAscension.Apply("PT_BrandBonemass", migrated, out _);
                migratedText = migrated.m_customData["pt.ascend"];
                migratedQ1 = migrated.GetDamage(1, 0f).GetTotalDamage();
                migratedQ4 = migrated.GetDamage(4, 0f).GetTotalDamage();
                gex(migratedOk && migratedQ4 > 200f, "legacy ascension fixture uses old curve: " +
                  migratedQ1 + " / " + migratedQ4, ref aelb);
              }
              finally { catalogue.OneHandedAscension = oldReduction; catalogue.AscensionDamage = oldReplacement; }
              // This check runs after the finally has restored the catalogue. The clone's stored
              // pt.ascend string and both damages must still equal what was read under the
              // temporary settings.
              gex(migrated.m_customData["pt.ascend"] == migratedText
                && migrated.GetDamage(1, 0f).GetTotalDamage() == migratedQ1
                && migrated.GetDamage(4, 0f).GetTotalDamage() == migratedQ4,
                "existing ascension keeps its exact saved damage under the new table", ref aelb);
              // changing the active table modifies only future seeds; an existing frozen reference remains unchanged
              float oldDamage = catalogue.Damage; float oldGrowth = catalogue.DamagePerLevel;
              try
              {
                // The live table is set to tiny values. A clone of baseL, stamped before the
                // change, must still give 20 / 38.
                catalogue.Damage = .01f; catalogue.DamagePerLevel = .001f;
                var frozen = baseL.Clone();
                gex(frozen.GetDamage(1, 0f).GetTotalDamage() == 20f && frozen.GetDamage(4, 0f).GetTotalDamage() == 38f,
                  "changing table after generation does not alter frozen base or quality growth", ref aelb);
              }
              finally { catalogue.Damage = oldDamage; catalogue.DamagePerLevel = oldGrowth; }
              // Allocated and Craft.Taken are copied to aeld and aele before they are cleared, so
              // aelg can put them back in stage 4.
              aelc = Progress.Current; aeld = aelc.Allocated.ToArray(); aele = aelc.Craft.Taken.ToArray();
              aekz = -3; aelc.Allocated.Clear(); aelc.Craft.Taken.Clear(); Rows();
              aelf = GiveRaw(p, "PT_SceptrePious"); ItemBaseRolls.Stamp(aelf, false);
              ItemAscension.Apply("PT_BrandBonemass", aelf, out _);
              aelf.m_quality = 4; aela = Wield(p, aelf, 4f); aekz = 2; return true;

            case 2:
              aekz = -3; aela = W(1f); aekz = 3; return true;

            case 3:
            {
              aekz = -3;
              var atk = aelf.m_shared.m_attack.Clone();
              atk.m_character = p; atk.m_weapon = aelf;
              // drives the same two handlers the game invokes around one swing
              var cg = AccessTools.Inner(typeof(Sceptres), "Swing");
              AccessTools.Method(cg, "Prefix").Invoke(null, new object[] { atk });
              try
              {
                var phys = aelf.GetDamage(4, 0f);
                var smite = (HitData.DamageTypes) AccessTools.Field(cg, "smite").GetValue(null);
                // Quality 4 physical damage must carry no fire or lightning. Physical plus the
                // static smite field's total must come to 103.
                gex(phys.m_fire == 0 && phys.m_lightning == 0
                  && Mathf.Abs(phys.GetTotalDamage() + smite.GetTotalDamage() - 103f) < 0.01f,
                  "actual swing setup at Mountain +4: physical " + phys.GetTotalDamage().ToString("0.###")
                  + " + Smite " + smite.GetTotalDamage().ToString("0.###")
                  + " = " + (phys.GetTotalDamage() + smite.GetTotalDamage()).ToString("0.###") + ", expected 103", ref aelb);
              }
              finally { AccessTools.Method(cg, "Finalizer").Invoke(null, new object[] { atk }); }
              aela = W(0.5f);
              aekz = 4; return true;
            }

            case 4:
              aekz = -3;
              // The sceptre is unequipped first. Then aelg restores the allocations saved in stage
              // 1, and the summary is printed.
              p.UnequipItem(aelf, false); aelf = null; aelg();
              Clear(p); Rows();
              Line("  sceptrebalance: " + (aelb.bad == 0 ? "OK" : aelb.bad + " problem(s)"));
              Line("  errors: " + ErrStop());
              return false;

            default: return false;
          }
        }
        catch
        {
          ((IDisposable)this).Dispose();
          throw;
        }
      }
      /// <summary>
      /// Replaces Allocated and Craft.Taken with the arrays saved in stage 1, then calls Rows so
      /// the restored state is applied.
      /// </summary>
      private void aelg()
      {
        aekz = -1;
        aelc.Allocated.Clear(); aelc.Allocated.UnionWith(aeld);
        aelc.Craft.Taken.Clear(); aelc.Craft.Taken.UnionWith(aele);
        Rows();
      }
      public object Current { get { return aela; } }
      public void Reset()   { throw new NotSupportedException(); }
      object IEnumerator.Current { get { return aela; } }
    }
  }

}
