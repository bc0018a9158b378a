/*
 * Runs in-game checks that the mod's item, damage and gem systems give the expected numbers, and
 * prints each step's summary through Line. Each step is a coroutine taking the local player. It
 * opens with ErrStart, resets its own failure counter, and clears the inventory and developer
 * affix rows with Clear and Rows. It repeats Clear and Rows before its final summary so the next
 * step starts from the same state. The helpers at the end give, count and remove items and replace
 * the developer affix rows that the steps share.
 */
using HarmonyLib;
using PassiveTree.Gems;
using PassiveTree.Loot;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        // Closure state of the local checks below, as the decompiler split them out.
        private struct JewelleryAscend534Tally { public int bad; }
        // One check of JewelleryAscend534Step: a failure counts in its closure's bad.
        private static void Verify(bool ok, string what, ref JewelleryAscend534Tally c)
        {
            Line("  " + (ok ? "ok" : "FAIL") + ": " + what);
            if (!ok) c.bad++;
        }
        // The multiplier of a more-row of perStep for each whole step of the source (might): one stacked More,
        // times a second more-row of more.
        private static float MorePerStep(float might, float perStep, float step, float more)
            => StatSet.MorePer(perStep, Mathf.Floor(might / step)) * (1f + more);
        // Set by GiveRaw while Give runs: the item keeps its pt.unid key.
        private static bool raw;
        private static IEnumerator JewelleryAscend534Step(Player p)
        {
            ErrStart();
            JewelleryAscend534Tally check = default(JewelleryAscend534Tally);
            check.bad = 0;
            // Starting from an empty inventory and no developer rows keeps earlier steps from
            // changing the base stats captured below.
            Clear(p);
            Rows();
            string why;
            string result;
            // Each prefab goes through the same sequence: build a magic item, snapshot it, ascend
            // it, compare against the snapshot, round-trip it through inventory serialization,
            // then try the follow-up currencies.
            foreach (string prefab in new[] { "PT_Ring_Physical", "PT_BeltMeadows", "BeltStrength" })
            {
                ItemDrop.ItemData it = Give(p, prefab);
                it.m_quality = 3;
                Rarity.Set(it, ItemRarity.Magic);
                // The fixed seed 33 gives the same affix roll on every run, so the snapshot that
                // follows is reproducible.
                LootRoller.AddAffix(it, null, default(LootCatalog.Place?), 0f, new System.Random(33), out why);
                // Everything captured here comes before ascension and is the baseline the later
                // equality checks compare against.
                string envelope = GearEnvelope.Of(it)?.Encode();
                var saved = new Dictionary<string, string>(it.m_customData);
                float durability = it.GetMaxDurability();
                float block = it.GetBaseBlockPower();
                float damage = it.GetDamage().GetTotalDamage();
                int cells = Belts.FoodCells(it);

                // Success needs both the currency call to succeed and the stored ascension to be
                // level-only, not just any ascension record.
                bool applied = RuneActions.Apply("PT_BrandQueen", it, out result, out why, null)
                    && (ItemAscension.Of(it)?.LevelOnly ?? false);
                Verify(applied, "t1858 ring/belt accepted by real currency path: " + prefab + " " + result, ref check);

                int target = BiomeLevels.Of(Heightmap.Biome.AshLands);
                bool reached = CraftLevel.Of(it) == target && GearEnvelope.Of(it)?.ItemLevel == target;
                Verify(reached, "t1858 item and affix envelope reach target biome: " + prefab, ref check);

                // The current envelope is passed through Encode and Decode, and the original is
                // decoded and given the new level. The two encodings then match only if the item
                // level is the sole change, with affixes untouched.
                GearEnvelope now = GearEnvelope.Decode(GearEnvelope.Of(it).Encode());
                GearEnvelope expected = GearEnvelope.Decode(envelope);
                expected.ItemLevel = target;
                bool unchanged = now.Encode() == expected.Encode()
                    && it.m_quality == 3
                    && it.GetMaxDurability() == durability
                    && it.GetBaseBlockPower() == block
                    && it.GetDamage().GetTotalDamage() == damage
                    && Belts.FoodCells(it) == cells;
                Verify(unchanged, "t1858 existing affixes/implicit effects/quality/base stats unchanged: " + prefab, ref check);

                // Every key present before ascension must still hold its old value, except
                // pt.gear, which is skipped as the one key allowed to differ. Keys added by
                // ascension are not in saved, so they cannot fail this check.
                bool metadataKept = saved
                    .Where(k => k.Key != "pt.gear")
                    .All(k => it.m_customData.TryGetValue(k.Key, out string value) && value == k.Value);
                Verify(metadataKept, "t1858 other saved metadata unchanged: " + prefab, ref check);

                // A 2x1 inventory holding one clone is saved to a ZPackage and loaded from its raw
                // bytes into a second inventory. This exercises the game's own item serialization
                // rather than the mod's encoders, and Single throws if the load yields anything
                // other than exactly one item.
                var bag = new Inventory("ascend", null, 2, 1);
                ItemDrop.ItemData copy = it.Clone();
                copy.m_gridPos = new Vector2i(0, 0);
                bag.AddItem(copy);
                var package = new ZPackage();
                bag.Save(package);
                var loaded = new Inventory("load", null, 2, 1);
                loaded.Load(new ZPackage(package.GetArray()));
                ItemDrop.ItemData back = loaded.GetAllItems().Single();
                Verify((ItemAscension.Of(back)?.LevelOnly ?? false)
                    && CraftLevel.Of(back) == target
                    && back.GetMaxDurability() == durability
                    && back.m_quality == 3,
                    "t1858 v2 jewellery metadata survives native item serialization: " + prefab, ref check);

                // The item already carries one essence, so a second brand must be refused by
                // CanApply.
                Verify(!ItemAscension.CanApply("PT_BrandFader", it, out why), "t1858 existing one-essence limit preserved: " + prefab, ref check);
                // A reroll after ascending must keep the target level and leave at least one
                // affix.
                Verify(RuneActions.Apply("PT_RuneOfChange", it, out result, out why, null)
                    && GearEnvelope.Of(it).ItemLevel == target
                    && GearEnvelope.Of(it).Affixes.Count >= 1,
                    "t1858 subsequent magic reroll uses ascended level: " + prefab + " " + result, ref check);
            }

            // A fresh frost ring gets no quality or affixes, so refusal of the Eikthyr brand here
            // can only come from the ring's own base biome.
            ItemDrop.ItemData frostRing = Give(p, "PT_Ring_Frost");
            Verify(!ItemAscension.CanApply("PT_BrandEikthyr", frostRing, out why), "t1858 ring's real base biome prevents same/lower ascent", ref check);

            ItemDrop.ItemData axe = Give(p, "AxeFlint");
            // The hand-built legacy record has real damage and durability values and LevelOnly
            // unset, unlike the jewellery path above.
            var legacy = new ItemAscension.Data
            {
                Essence = "PT_EssenceOfEikthyr",
                Biome = Heightmap.Biome.BlackForest,
                D = new HitData.DamageTypes { m_slash = 123f },
                DL = new HitData.DamageTypes { m_slash = 7f },
                Dur = 140f,
                DurL = 11f
            };
            // Encode is not public, so it is reached through reflection to produce the same saved
            // string the legacy path would write.
            string encoded = (string)AccessTools.Method(typeof(ItemAscension), "Encode", null, null).Invoke(null, new object[] { legacy });
            axe.m_customData["pt.ascend"] = encoded;
            // Native values are only printed, for reading alongside the assertion below; they are
            // not compared.
            Line("  legacy fixture: native slash=" + axe.GetDamage(2, 0f).m_slash
                + ", native durability=" + axe.GetMaxDurability(2)
                + ", maker bonus=" + Crafting.MakersDurability(axe));
            // The expected 151 is the fixture's Dur of 140 plus its DurL of 11, read at quality 2.
            // The last condition makes sure reading the ascension did not rewrite the stored
            // string.
            Verify(encoded.StartsWith("1|")
                && !ItemAscension.Of(axe).LevelOnly
                && ItemAscension.Of(axe).D.m_slash == 123f
                && ItemAscension.Of(axe).DL.m_slash == 7f
                && ItemAscension.PlainDurability(axe, 2) == 151f
                && axe.m_customData["pt.ascend"] == encoded,
                "t1858 historical v1 weapon ascension retains exact damage/durability and saved bytes", ref check);

            Clear(p);
            Rows();
            Line("  jewelleryascend534: " + (check.bad == 0 ? "OK" : check.bad + " problem(s)"));
            Line("  errors: " + ErrStop());
            yield return W(0.1f);
        }

        /// <summary>
        /// Calls MorePerStep four times with fixed inputs and compares each result to a closed-form value
        /// within a small float tolerance. The Ex messages carry each expected derivation.
        /// </summary>
        private static IEnumerator MorePer1105Step(Player p)
        {
            ErrStart();
            exBad = 0;
            float perStep = MorePerStep(30f, 0.1f, 10f, 0f);
            float belowStep = MorePerStep(5f, 0.1f, 10f, 0f);
            float less = MorePerStep(30f, -0.5f, 10f, 0f);
            // The last argument adds a second more-row, so this case is the only one testing that
            // separate rows multiply rather than add.
            float withMore = MorePerStep(30f, 0.1f, 10f, 0.5f);
            Ex(Mathf.Abs(perStep - 1.3f) < 0.002f, string.Format("×1.1 for each 10 might at 30 might: ×{0:0.####} (one multiplier 1 + 0.1·3 = ×1.3 expected)", perStep));
            Ex(Mathf.Abs(belowStep - 1f) < 0.0001f, string.Format("the same row below one step (5 might): ×{0:0.####} (×1 expected)", belowStep));
            Ex(Mathf.Abs(less) < 0.002f, string.Format("×0.5 less for each 10 might at 30 might: ×{0:0.####} (1 − 0.5·3 below zero: ×0 expected)", less));
            // The tolerance of 0.003 around 1.95 covers float rounding in the product 1.3 × 1.5.
            Ex(Mathf.Abs(withMore - 1.9499999f) < 0.003f, string.Format("with another ×1.5 more row: ×{0:0.####} (1.3 × 1.5 = ×1.95 expected - more rows multiply)", withMore));
            Line("  moreper1105: " + (exBad == 0 ? "OK" : exBad + " FAIL(s)") + "; errors: " + ErrStop());
            yield break;
        }

        /// <summary>
        /// Read runs on every access, so Phase and Arg reflect the latest state each time this
        /// property is evaluated.
        /// </summary>
        private static bool NetworkListen
        {
            get
            {
                Read();
                return Phase == "newtry" && (Arg == "nethmapwipeh" || Arg == "nethmapwipec");
            }
        }

        private static bool QaHostUp()
        {
            return false;
        }

        /// <summary>
        /// Every message goes both into the nt buffer and to Say.
        /// </summary>
        private static void Line(string s)
        {
            nt.AppendLine(s);
            Say(s);
        }

        /// <summary>
        /// Replaces the developer affix rows with exactly the given mods and notifies listeners. A
        /// call with no arguments removes them all.
        /// </summary>
        private static void Rows(params Mod[] mods)
        {
            Progress.DevAffixes.Clear();
            Progress.DevAffixes.AddRange(mods);
            Progress.DevAffixesChanged();
        }

        /// <summary>
        /// Unless raw is set, the pt.unid key is stripped so the item behaves as identified. A null
        /// result is reported but still returned, so callers see the null.
        /// </summary>
        private static ItemDrop.ItemData Give(Player p, string prefab)
        {
            ItemDrop.ItemData item = p.GetInventory().AddItem(prefab, 1, 1, 0, p.GetPlayerID(), p.GetPlayerName(), false, false);
            if (item == null)
            {
                Line("  ! could not give " + prefab);
            }
            else if (!raw)
            {
                item.m_customData.Remove("pt.unid");
            }
            return item;
        }

        /// <summary>
        /// The finally block resets raw even if Give throws, so the flag cannot leak into later
        /// Give calls.
        /// </summary>
        private static ItemDrop.ItemData GiveRaw(Player p, string prefab)
        {
            raw = true;
            try
            {
                return Give(p, prefab);
            }
            finally
            {
                raw = false;
            }
        }

        /// <summary>
        /// Ensures the custom data dictionary exists before marking it, and passes a null item
        /// through unchanged.
        /// </summary>
        private static ItemDrop.ItemData Kit(ItemDrop.ItemData it)
        {
            if (it != null)
            {
                if (it.m_customData == null)
                {
                    it.m_customData = new Dictionary<string, string>();
                }
                it.m_customData["pt.qa.noimplicit"] = "1";
            }
            return it;
        }

        /// <summary>
        /// Counts matching inventory entries, not stack sizes, plus ground drops of the same prefab
        /// whose network view is valid. Destroyed or invalid drops are skipped.
        /// </summary>
        private static int CountOf(Player p, string prefab)
        {
            int count = p.GetInventory().GetAllItems().Count(i => i.m_dropPrefab != null && i.m_dropPrefab.name == prefab);
            foreach (ItemDrop drop in UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None))
            {
                if (drop == null)
                {
                    continue;
                }
                if (drop.m_itemData?.m_dropPrefab != null && drop.m_itemData.m_dropPrefab.name == prefab)
                {
                    if (drop.GetComponent<ZNetView>()?.IsValid() ?? false)
                    {
                        count++;
                    }
                }
            }
            return count;
        }

        private static void Clear(Player p)
        {
            p.UnequipAllItems();
            // ToArray takes a snapshot so items can be removed without changing the collection
            // being iterated.
            foreach (ItemDrop.ItemData item in p.GetInventory().GetAllItems().ToArray())
            {
                p.GetInventory().RemoveItem(item);
            }
        }
    }
}
