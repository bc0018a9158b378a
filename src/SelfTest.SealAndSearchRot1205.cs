/*
 * Two coroutine steps of the in-game self-test run checks, report each one through Ac, and end
 * with a summary line that includes the result of ErrStop after ErrStart opened the step. SealStep
 * builds a rare iron sword with four properties from a seeded random source and checks which items
 * the crimson seal rune may target. It then applies the seal between screenshots and runs Fate and
 * Oblivion runes on the sealed sword. After that it tries Fate on a unique and counts chest gear
 * with its setting on and off. SearchRot1205Step gathers main-tree poison damage nodes and probes
 * the tree window's search for 'spirit' before and after a poison-to-spirit conversion is read.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using PassiveTree.Loot;
using Splatform;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        /// <summary>
        /// Failures of this step are counted in the local bad through the local Ac, so the closing
        /// summary covers only this step's checks.
        /// </summary>
        static IEnumerator SealStep(Player p)
        {
            ErrStart();
            int bad = 0;
            string key = "PT_RuneOfCrimsonSeal";

            // This local Ac shadows SelfTest.Ac inside the step: it counts a failure and then
            // forwards to the shared reporter, so every check is still printed.
            void Ac(bool ok, string what)
            {
                if (!ok) bad++;
                SelfTest.Ac(ok, what);
            }

            // A seal locks one property of a rare with four properties and gives the item
            // the crimson influence. The sealed property survives Fate and Oblivion, and
            // the item takes no second seal and no other influence.
            var sRng = new System.Random(1378);
            Clear(p);
            yield return W(ArenaBumpsMax);

            ItemDrop.ItemData item = null;
            // The fixed seed makes these rolls repeat from run to run. Up to 30 attempts are made,
            // stopping early if GiveRaw returns null. A sword that fails Generate, or doesn't end
            // rare with exactly four affixes, is removed so rejects don't pile up in the
            // inventory.
            for (int tries = 0; tries < 30 && item == null; tries++)
            {
                var w = GiveRaw(p, "SwordIron");
                if (w == null) break;
                if (!LootRoller.Generate(w, 140, ItemRarity.Rare, 0f, sRng, "selftest", out _))
                {
                    p.GetInventory().RemoveItem(w);
                    continue;
                }

                w.m_customData.Remove("pt.unid");
                // Tops the affixes up to four with at most four AddAffix calls. The
                // null-coalescing count treats an item with no envelope as having zero affixes.
                for (int g = 0; g < 4 && (GearEnvelope.Of(w)?.Affixes.Count ?? 0) < 4; g++)
                    LootRoller.AddAffix(w, null, null, 0f, sRng, out _);
                if (Rarity.Of(w) == ItemRarity.Rare && GearEnvelope.Of(w)?.Affixes.Count == 4) item = w;
                else p.GetInventory().RemoveItem(w);
            }
            Ac(item != null, "a rare iron sword with four properties made");
            if (item != null)
            {
                // A rare with three properties is no target, the one with four is.
                var short3 = GiveRaw(p, "SwordIron");
                LootRoller.Generate(short3, 140, ItemRarity.Rare, 0f, sRng, "selftest", out _);
                short3.m_customData.Remove("pt.unid");
                // Each round edits the envelope decoded from the item's encoding, drops its first
                // affix and writes it back, until three are left. For example, a sword rolled with
                // five loses two. With no envelope the count reads 0 and the loop doesn't run.
                while ((GearEnvelope.Of(short3)?.Affixes.Count ?? 0) > 3)
                {
                    var env = GearEnvelope.Decode(GearEnvelope.Of(short3).Encode());
                    env.Affixes.RemoveAt(0);
                    env.Write(short3);
                }
                // The message calls CanTarget again, so the printed values show both results next
                // to the expected False, True.
                Ac(!RuneActions.CanTarget(key, short3) && RuneActions.CanTarget(key, item),
                    "seal targets: rare with " + GearEnvelope.Of(short3)?.Affixes.Count + " properties "
                    + RuneActions.CanTarget(key, short3) + ", rare with 4 " + RuneActions.CanTarget(key, item)
                    + " (expected False, True)");

                // A corrupted item takes no seal.
                var corr = GiveRaw(p, "SwordIron");
                LootRoller.Generate(corr, 140, ItemRarity.Rare, 0f, sRng, "selftest", out _);
                corr.m_customData.Remove("pt.unid");
                // The loop ends at four affixes or as soon as AddAffix returns false, so corr may
                // hold fewer than four. The check only asserts that the seal is refused.
                while ((GearEnvelope.Of(corr)?.Affixes.Count ?? 0) < 4 && LootRoller.AddAffix(corr, null, null, 0f, sRng, out _)) { }
                ItemCorruption.Set(corr);
                Ac(!RuneActions.CanTarget(key, corr), "seal on a corrupted rare with 4 refused " + !RuneActions.CanTarget(key, corr));

                // The inventory is opened so the screenshots show the grid. They are taken before
                // the seal, 0.15 s after applying it, and again after a two-second wait.
                InventoryGui gui = InventoryGui.instance;
                gui.Show(null, 1);
                yield return W(1f);
                var grid = gui.m_playerGrid;
                yield return SgShow(grid, item);
                yield return Shot("seal-before", ArenaBumpsMax);

                // The sealed property id is read right after Apply. A null here fails the check
                // below.
                bool sealed_ = RuneActions.Apply(key, item, out string msg, out string err);
                var sealedId = ItemSeal.Of(item);
                yield return SgShow(grid, item);
                yield return Shot("seal-morph", 0.15f);
                yield return W(2f);
                yield return SgShow(grid, item);
                yield return Shot("seal-after", ArenaBumpsMax);

                Ac(sealed_ && sealedId != null && Influences.Of(item).Any(d => d.Id == "crimson"),
                    "sealed: " + sealed_ + " (" + (err ?? msg) + "), property " + sealedId
                    + ", influences [" + string.Join(",", Influences.Of(item).Select(d => d.Id)) + "] (expected True, a property, crimson)");
                Ac(!RuneActions.CanTarget(key, item), "a second seal refused");
                // Add is expected to return false, and the count of 1 means crimson is the only
                // influence.
                bool second_ = Influences.Add(item, "mistlands");
                Ac(!second_ && Influences.Of(item).Count == 1,
                    "another influence refused: added " + second_ + ", influences " + Influences.Of(item).Count + " (expected False, 1)");

                // The sealed property has to stay through Fate and Oblivion.
                string f6 = SealedProperty(item, sealedId);
                // Fate results are ignored. The sealed property's text is compared as captured
                // before Fate, after six Fate and after the Oblivion runs.
                for (int i = 0; i < 6; i++) RuneActions.Apply("PT_GreatRuneOfFate", item, out _, out _);
                string af6 = SealedProperty(item, sealedId);
                int obl = 0;
                // obl counts only the Oblivion applications that succeed. The check expects
                // exactly the sealed property to remain afterwards.
                for (int i = 0; i < 6; i++) if (RuneActions.Apply("PT_GreatRuneOfOblivion", item, out _, out _)) obl++;
                string aob = SealedProperty(item, sealedId);
                Ac(f6 == af6 && f6 == aob && GearEnvelope.Of(item).Affixes.Count == 1,
                    "sealed property: " + f6 + " -> after 6 Fate " + af6 + " -> after Oblivion x" + obl + " " + aob
                    + ", properties left " + GearEnvelope.Of(item).Affixes.Count + " (expected unchanged, 1 left)");
                Ac(!RuneActions.CanTarget("PT_GreatRuneOfOblivion", item), "Oblivion refused when only the sealed property is left");

                yield return SgShow(grid, item);
                yield return Shot("seal-last", ArenaBumpsMax);
                // Tooltip and inventory are closed before Clear empties the player for the next
                // part.
                UITooltip.HideTooltip();
                gui.Hide();
            }

            Clear(p);
            yield return W(0.2f);

            // A unique with rolled numbers takes Fate: it rerolls the numbers and keeps its
            // lines. Uniques without an item prefab or without a unique definition are skipped.
            ItemDrop.ItemData uni = null;
            string uniId = null;
            foreach (var u in LootCatalog.Uniques)
            {
                var pf = ObjectDB.instance.GetItemPrefab(u.Id);
                // Skips entries with no prefab, jewels, and ids with no unique definition. The
                // prefab is assumed to carry an ItemDrop component.
                if (pf == null || Jewels.Is(pf.GetComponent<ItemDrop>().m_itemData) || UniqueItems.Find(u.Id) == null) continue;
                var w = Give(p, u.Id);
                if (w == null) continue;
                LootAffixes.EnsureRolled(w);
                // The first unique with any nonzero rolled value is kept. Others are removed
                // again.
                if (LootAffixes.Of(w).Any(r => r.Value != 0f)) { uni = w; uniId = u.Id; break; }
                p.GetInventory().RemoveItem(w);
            }
            if (uni == null)
            {
                Line("  t1357: SKIP, no unique item with rolled numbers in the catalogue");
            }
            else
            {
                // Values and line names are snapshotted as strings, so a change shows up as plain
                // string inequality.
                string beforeU = Vals(uni), beforeNames = Names(uni);
                bool canFate = RuneActions.CanTarget("PT_GreatRuneOfFate", uni);
                bool changed = false;
                // Up to five Fate applications are made, stopping at the first that changes the
                // numbers. The check passes if any of them changes the values while the line names
                // stay equal.
                for (int i = 0; i < 5 && !changed; i++)
                {
                    RuneActions.Apply("PT_GreatRuneOfFate", uni, out _, out _);
                    changed = Vals(uni) != beforeU;
                }
                Ac(canFate && changed && Names(uni) == beforeNames,
                    "t1357 Fate on unique " + uniId + ": usable " + canFate + "; " + beforeU + " -> " + Vals(uni)
                    + "; lines kept " + (Names(uni) == beforeNames) + " (expected True, numbers changed, same lines)");
            }

            // Chest gear follows its setting: some with it on, none with it off.
            var entry = LootSystem.AllowEntry(LootSystem.Group.Equipment, LootSystem.From.Chests);
            // A missing entry counts as on. The setting is written back only when the entry
            // exists, after both counts are taken.
            bool prev = entry == null || entry.Value;
            int on = CountChestGear(p, true, entry);
            int off = CountChestGear(p, false, entry);
            if (entry != null) entry.Value = prev;
            // Without an entry the on count isn't required. A zero on count adds a note to the
            // message instead of failing alone.
            Ac(off == 0 && (on > 0 || entry == null),
                "t1380 chest gear in 300 rolls: setting on " + on + ", off " + off + " (expected some, 0)"
                + (on == 0 ? " - no recipes known, nothing to compare" : ""));

            Clear(p);
            Line("  seal: " + (bad == 0 ? "OK" : bad + " problem(s)"));
            Line("  errors: " + ErrStop());
        }

        /// <summary>The sealed property as the item holds it: its def, tier and lines; "-" when the item has
        /// no property of that def.</summary>
        static string SealedProperty(ItemDrop.ItemData it, string id)
        {
            var a = GearEnvelope.Of(it)?.Affixes.FirstOrDefault(x => x.Def == id);
            return a == null ? "-" : a.Def + " " + a.Tier + " "
                + string.Join(", ", Enumerable.Range(0, a.Mods.Count).Select(i => StatText.DescribeMod(a.ModAt(i))));
        }

        /// <summary>
        /// Uses the shared acBad counter, reset to zero here, and calls SelfTest.Ac directly
        /// instead of a local counter.
        /// </summary>
        static IEnumerator SearchRot1205Step(Player p)
        {
            ErrStart();
            acBad = 0;

            // Ensure comes before Instance. If there is still no window, the step fails once and
            // ends without ErrStop.
            PassiveTree.UI.TreeWindow.Ensure();
            var w = PassiveTree.UI.TreeWindow.Instance;
            if (w == null) { Ac(false, "no tree window"); yield break; }

            // Rot into Spirit turns poison damage into spirit damage; the search has to
            // find the poison nodes under 'spirit', as their tooltips read.
            bool poisonRow(Mod m) => Attrs.Canon(m.Key) == Stat.DamagePct
                && m.Overs != null
                && m.Overs.Contains(Subject.Poison) && !m.Overs.Contains(Subject.Spirit);
            // Collects nodes that aren't broken and aren't class nodes and that carry a poison
            // damage row without spirit, either in their own mods or in any mastery option.
            var poison = Tree.Nodes.Values.Where(n => n != null && !n.Broken
                && !ClassTrees.IsClassNode(n)
                && ((n.Mods != null && n.Mods.Any(poisonRow))
                    || (n.Options != null && n.Options.Any(o => o.Mods != null && o.Mods.Any(poisonRow))))).ToList();
            // Only feeds the message, counting how many of those nodes hold the row in an option.
            int inOpt = poison.Count(n => n.Options != null && n.Options.Any(o => o.Mods != null && o.Mods.Any(poisonRow)));
            Ac(poison.Count > 0, "main tree nodes with a poison damage row: " + poison.Count + " (" + inOpt + " in mastery options)");

            // The finally block calls Refresh whatever the checks do, so the test conversion read
            // below doesn't stay in effect.
            try
            {
                // No conversion read: 'spirit' misses the poison rows.
                TreeElemental.Read(new StatSet());
                // Reading an empty StatSet gives the baseline with no conversion before 'spirit'
                // is probed.
                var before = w.SearchProbe(false, "spirit");
                var olded = poison.Where(n => !OwnText(n).Contains("spirit")).ToList();
                // Only nodes whose own text lacks 'spirit' matter. The check passes when there are
                // none or when at least one of them is not found.
                Ac(olded.Count == 0 || olded.Any(n => !before.Contains(n.Id)),
                    "without the class: 'spirit' misses the poison rows (" + olded.Count(n => before.Contains(n.Id))
                    + " of " + olded.Count + " found)");

                // With poison turned into spirit the re-chip map moves its version and the
                // window's search index has to follow.
                int beforeVersion = TreeElemental.Version;
                var s = new StatSet();
                // Builds a TreeDamageInstead mod of 0.35 over poison and spirit, which is read as
                // the poison-to-spirit conversion.
                s.AddAll(new[] { new Mod(Stat.TreeDamageInstead, 0.35f) { Overs = new[] { Subject.Poison, Subject.Spirit } } });
                TreeElemental.Read(s);
                // A changed Version is the signal the window uses to rebuild its search index.
                Ac(TreeElemental.Version != beforeVersion, "the re-chip map moved its version ("
                    + beforeVersion + " -> " + TreeElemental.Version + "): the window lays its index again");
                var afterSet = w.SearchProbe(false, "spirit");
                // Every poison node must now be in the results. The message names up to four that
                // were missed.
                var missed = poison.Where(n => !afterSet.Contains(n.Id)).ToList();
                Ac(missed.Count == 0, "Rot into Spirit: 'spirit' finds all " + poison.Count
                    + " poison nodes, as their tooltips read (missed " + missed.Count
                    + (missed.Count > 0 ? ": " + string.Join(AgComma, missed.Take(4).Select(n => n.Name)) : "") + ")");

                // Other words still find their nodes.
                var kw = w.SearchProbe(false, "keystone");
                // A second word confirms the rebuilt index still serves other searches.
                Ac(kw.Count > 0, "the kind words still find their nodes: 'keystone' " + kw.Count);
            }
            finally { TreeElemental.Refresh(); }

            // Yields once so the method remains an iterator, and the summary prints a frame later.
            yield return null;

            // The problem count comes from the shared acBad, which is valid because it was reset
            // at the start of this step.
            Line("  searchrot1205: " + (acBad == 0 ? "OK" : acBad + " problem(s)") + "; errors: " + ErrStop());
        }
    }
}
