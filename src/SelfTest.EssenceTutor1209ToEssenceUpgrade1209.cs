/*
 * Builds and checks a plain-data picture of the crafting items. EtItem and EtEnchants turn each
 * essence, sigil and boss enchant table into nested Dictionary<string, object> and List<object>
 * values. EtJson writes that tree as JSON text, and EtShape and EtNames read it back for a
 * fingerprint and a name list, so all of them depend on the same keys ("bosses", "elements",
 * "essences", "sigils", "pools", "rows", "cells"). EtPlain strips rich-text markup from every
 * shown string before it enters the tree. The two coroutines are test steps that reset acBad, run
 * checks against live game data and report a summary line, and each restores the player state it
 * changes in a finally block.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using HarmonyLib;
using PassiveTree.Loot;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        /// <summary>every dust level a boss offers, low to high, with each pool's offer rows (tier, cost) and the bases that roll it.</summary>
        static List<object> EtEnchants(string boss, List<EtBase> bases)
        {
            // Only this boss's rows take part, and every later step, including the pools built
            // from bases, draws from this list.
            var rows = RunicCraft.Enchants.Rows.Where(r => r.Boss == boss).ToList();
            // The top level of the Undying stage bounds the scan, and each row's Tiers and Owners
            // arrays are indexed by level, so they must reach at least this level.
            int maxLevel = RunicCraft.Enchants.BossTop(BossEssences.Stage.Undying);
            // tutorials holds each level's tier id once, in order of first appearance, and becomes
            // the tier order handed to EtPools.
            var tutorials = new List<string>();
            var costs = new List<object>();
            var tierOf = new Dictionary<string, HashSet<LootCatalog.TierDef>>();            // an affix may own more than one dust tier
            // A level that no row offers is skipped, so costs gets one entry per offered level;
            // for example, offers at levels 2 and 5 only give two cost entries.
            for (int level = 0; level <= maxLevel; level++)
            {
                var offered = rows.Where(r => r.Tiers[level] != null).ToList();
                if (offered.Count == 0) continue;
                // The level's tier id comes from the first offered row, and both the cost entry
                // and the tutorial list use it.
                string t = offered[0].Tiers[level].Id;
                if (!tutorials.Contains(t)) tutorials.Add(t);
                foreach (var r in offered)
                {
                    // tierOf is keyed by the owning affix id at this level and collects every tier
                    // that affix owns, so the predicate passed to EtPools answers with one set
                    // lookup.
                    if (!tierOf.TryGetValue(r.Owners[level].Id, out var set)) tierOf[r.Owners[level].Id] = set = new HashSet<LootCatalog.TierDef>();
                    set.Add(r.Tiers[level]);
                }
                int dust, divine;
                RunicCraft.Enchants.CostOf(level, out dust, out divine);
                // Picks the earliest stage, from the boss's lowest stage on, whose top level
                // reaches this level. The cast to a nullable stage makes FirstOrDefault return
                // null when none qualifies, rather than the first enum value, and the stage is
                // then written as an empty string.
                var first = BossEssences.All.Where(st => (int)st >= (int)RunicCraft.Enchants.LowestStage(boss) && RunicCraft.Enchants.BossTop(st) >= level).Cast<BossEssences.Stage?>().FirstOrDefault();
                costs.Add(new Dictionary<string, object> {
                    { "tier", t },
                    { "stage", first.HasValue ? EtPlain(RunicCraft.EnchantLoot.StageName(first.Value)) : "" },
                    { "dust", dust }, { "divine", divine } });
            }
            // the pool each base rolls, and the tiers each affix owns
            var pools = new List<(EtBase Base, List<LootCatalog.AffixDef> Ok)>();
            foreach (var b in bases)
            {
                // A base's pool is every row def whose tags fit it, and bases where nothing fits
                // are left out of the pools entirely.
                var ok = rows.Where(r => r.Def.FitsTags(b.Tags)).Select(r => r.Def).ToList();
                if (ok.Count > 0) pools.Add((b, ok));
            }
            // A cell is marked only where the affix's id owns that tier, using the sets filled
            // above.
            var p = EtPools(pools, tutorials.ToArray(), (d, t) => tierOf.TryGetValue(d.Id, out var set) && set.Contains(t));
            return new List<object> { new Dictionary<string, object> {
                { "id", "enchant_" + boss },
                { "costs", costs },
                { "dustName", EtPlain(L.Id("item.PT_AzuriteDust.name", "Azurite Dust")) },
                { "divineName", EtPlain(L.Id("item.PT_DivineAzuriteDust.name", "Divine Azurite Dust")) },
                { "pools", p } } };
        }

        /// <summary>one crafting item, carved: the card the tooltip would show, with the colours turned
        /// away.</summary>
        static Dictionary<string, object> EtItem(string id, BossEssences.Stage st, List<object> pools)
        {
            var item = new Dictionary<string, object> {
                { "id", id }, { "stage", st.ToString() }, { "span", BossEssences.Range(st) }, { "pools", pools } };
            var prefab = ObjectDB.instance.GetItemPrefab(id);
            var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            // A missing prefab still yields an item, with a bare card holding the id as its name,
            // so readers such as EtNames still find a "card" with a "name".
            if (drop == null) { Ac(false, "no prefab " + id); item["card"] = new Dictionary<string, object> { { "name", id } }; return item; }
            // The item data is cloned so that setting the drop prefab and a stack of one for the
            // probe leaves the prefab's own data as it was.
            var data = drop.m_itemData.Clone();
            data.m_dropPrefab = prefab;
            data.m_stack = 1;
            var card = UI.ItemTooltip.CardProbe(data);
            var affixes = new List<object>();
            // Each affix string may hold several lines, which are split and trimmed, with blank
            // ones dropped; for example, "A\n\n B" gives "A" and "B".
            foreach (var raw in card.Affixes)
                foreach (var line in EtPlain(raw).Split('\n'))
                    if (line.Trim().Length > 0) affixes.Add(line.Trim());
            // Lore newlines become spaces so it reads as one line, and rarity is lower-cased.
            item["card"] = new Dictionary<string, object> {
                { "name", EtPlain(card.Name) },
                { "rarity", card.Rare.ToString().ToLowerInvariant() },
                { "typeOnly", card.NoRarity },
                { "type", EtPlain(card.TypeWord) },
                { "lore", EtPlain(card.Desc).Replace("\n", " ").Trim() },
                { "tooltip", affixes },
                { "implicits", card.Implicits.Select(e => (object)EtPlain(e)).ToList() } };
            return item;
        }

        /// <summary>
        /// Counts the affix rows over all of an item's pools; every pool must carry a "rows" list
        /// or the cast throws.
        /// </summary>
        static int EtRows(Dictionary<string, object> item) => ((List<object>)item["pools"]).Sum(p => ((List<object>)((Dictionary<string, object>)p)["rows"]).Count);

        /// <summary>every essence and sigil card name, bosses then elements, in order.</summary>
        static List<string> EtNames(Dictionary<string, object> doc)
        {
            var names = new List<string>();
            // The order is every boss, then every element, and within each its essences before its
            // sigils, the same walk EtShape uses.
            foreach (var boss in ((List<object>)doc["bosses"]).Concat((List<object>)doc["elements"]).Cast<Dictionary<string, object>>())
                foreach (var item in ((List<object>)boss["essences"]).Concat((List<object>)boss["sigils"]).Cast<Dictionary<string, object>>())
                    names.Add((string)((Dictionary<string, object>)item["card"])["name"]);
            return names;
        }

        /// <summary>a fingerprint of the document's shape: each item's pools and the tier and values of
        /// every affix row, then the bosses' scrolls and enchant tables. The names are not in it.</summary>
        static string EtShape(Dictionary<string, object> doc)
        {
            var sb = new StringBuilder();
            foreach (var boss in ((List<object>)doc["bosses"]).Concat((List<object>)doc["elements"]).Cast<Dictionary<string, object>>())
                foreach (var item in ((List<object>)boss["essences"]).Concat((List<object>)boss["sigils"]).Cast<Dictionary<string, object>>())
                {
                    // Each item adds its id, then for each pool "|class:", then for each row its
                    // tier, each cell value with a comma, and a semicolon. For example, tier "t1"
                    // with values 3 and 5 gives "t13,5,;", and a row with neither tier nor cells
                    // adds only the semicolon.
                    sb.Append(item["id"]);
                    foreach (var pool in ((List<object>)item["pools"]).Cast<Dictionary<string, object>>())
                    {
                        sb.Append('|').Append(pool["class"]).Append(':');
                        foreach (var row in ((List<object>)pool["rows"]).Cast<Dictionary<string, object>>())
                        {
                            object tier;
                            if (row.TryGetValue("tier", out tier)) sb.Append(tier);
                            object cells;
                            if (row.TryGetValue("cells", out cells))
                                foreach (var c in ((List<object>)cells).Cast<Dictionary<string, object>>())
                                    sb.Append(c["value"]).Append(',');
                            sb.Append(';');
                        }
                    }
                }
            // the scrolls: each row's affix and its tiers, in order
            foreach (var boss in ((List<object>)doc["bosses"]).Cast<Dictionary<string, object>>())
            {
                object scrolls;
                if (boss.TryGetValue("scrolls", out scrolls))
                    foreach (var item in ((List<object>)scrolls).Cast<Dictionary<string, object>>())
                    {
                        sb.Append(item["id"]);
                        // Each scroll row adds its def followed by all its tier strings joined
                        // with no separator, so "tiers" must be a List<object> holding strings.
                        foreach (var row in ((List<object>)item["rows"]).Cast<Dictionary<string, object>>())
                            sb.Append(row["def"]).Append(string.Join("", ((List<object>)row["tiers"]).Cast<string>().ToArray()));
                    }
                // the enchant tables
                object enchants;
                if (boss.TryGetValue("enchants", out enchants))
                    foreach (var item in ((List<object>)enchants).Cast<Dictionary<string, object>>())
                    {
                        sb.Append(item["id"]);
                        foreach (var pool in ((List<object>)item["pools"]).Cast<Dictionary<string, object>>())
                            foreach (var row in ((List<object>)pool["rows"]).Cast<Dictionary<string, object>>())
                            {
                                // Enchant rows must carry both "tier" and "cells", and a missing
                                // key throws here, unlike the item rows above.
                                sb.Append(row["tier"]);
                                foreach (var c in ((List<object>)row["cells"]).Cast<Dictionary<string, object>>())
                                    sb.Append(c["value"]).Append(',');
                            }
                    }
            }
            // The result is the text length, a colon and the string's hash in at least eight hex
            // digits; for example, 1234 characters give "1234:" followed by the hash.
            return sb.Length + ":" + sb.ToString().GetHashCode().ToString("x8");
        }

        /// <summary>
        /// Values within 0.001 of a whole number print as that integer and others with at most two
        /// decimals: 2.9996 gives "3", 2.5 gives "2.5" and 1.234 gives "1.23".
        /// </summary>
        static string EtNum(float v) => Mathf.Abs(v - Mathf.Round(v)) < 0.001f ? Mathf.RoundToInt(v).ToString(CultureInfo.InvariantCulture) : v.ToString("0.##", CultureInfo.InvariantCulture);
        /// <summary>
        /// A null input becomes an empty string, EtTag matches are removed, and non-breaking spaces
        /// become plain spaces.
        /// </summary>
        static string EtPlain(string rich) { return EtTag.Replace(rich ?? "", "").Replace("\u00A0", " "); }

        static string EtJson(object v)
        {
            var sb = new StringBuilder();
            EtWrite(sb, v, 0);
            return sb.ToString();
        }
        /// <summary>
        /// Writes the value recursively on one line with no spaces, with dictionaries as objects
        /// and object lists as arrays.
        /// </summary>
        static void EtWrite(StringBuilder sb, object v, int depth)
        {
            switch (v)
            {
                case null: sb.Append("null"); break;
                case string s: sb.Append(MiniJson.Quote(s)); break;
                case bool b: sb.Append(b ? "true" : "false"); break;
                case int i: sb.Append(i.ToString(CultureInfo.InvariantCulture)); break;
                // Floats and doubles print with up to four decimals and no trailing zeros, so 1.5
                // gives "1.5" and 2 gives "2".
                case float f: sb.Append(f.ToString("0.####", CultureInfo.InvariantCulture)); break;
                case double d: sb.Append(d.ToString("0.####", CultureInfo.InvariantCulture)); break;
                case Dictionary<string, object> dict:
                    sb.Append('{');
                    { bool first = true; foreach (var kv in dict) { if (!first) sb.Append(','); first = false; sb.Append(MiniJson.Quote(kv.Key)).Append(':'); EtWrite(sb, kv.Value, depth + 1); } }
                    sb.Append('}'); break;
                // Only lists typed as object match here. A List<string> is not an IList<object>,
                // so it falls to the default case and is written as its quoted ToString text,
                // which means lists meant as JSON arrays must be List<object>.
                case IList<object> list:
                    sb.Append('[');
                    for (int i = 0; i < list.Count; i++) { if (i > 0) sb.Append(','); EtWrite(sb, list[i], depth + 1); }
                    sb.Append(']'); break;
                // Any other value, such as an enum, is written as its quoted ToString text.
                default: sb.Append(MiniJson.Quote(v.ToString())); break;
            }
        }

        // ===================== carved essences =====================

        /// <summary>an essence's tooltip names its item use and the sigil it carves into, and its lore no
        /// longer repeats it; the first unidentified item brings the raven text once, an identified one
        /// never. The tutorial state is restored after.</summary>
        static IEnumerator EssenceTutor1209Step(Player p)
        {
            ErrStart();
            // acBad is reset here and read by the summary line, so the count covers this step
            // only.
            acBad = 0;
            Clear(p);
            yield return W(0.2f);
            // 1. each essence's tooltip: the item use line, the Rune Carver line, and lore without the carving text
            foreach (var prefab in new[] { "PT_EssenceOfEikthyr", "PT_EssenceOfEikthyr_Undying", "PT_EssenceOfKall", "PT_EssenceOfTheReflection_Raging", "PT_EssenceOfFire", "PT_EssenceOfSpirit_Undying", "PT_EssenceOfTheMistMother" })
            {
                var item = Give(p, prefab);
                // A failed give is reported, and the remaining prefabs are still checked.
                if (item == null) { Ac(false, prefab + ": given"); continue; }
                var lines = UI.ItemTooltip.AffixProbe(item);
                string carved = Runes.CarvedInto(item);
                string action = Runes.ActionOf(item);
                Line("  " + prefab + ": " + string.Join(" || ", lines.ToArray()) + " | desc: " + UI.ItemTooltip.DescProbe(item));
                // The action line is matched by the first eight characters of the action text, or
                // all of it when shorter, so "Consume" would be matched whole.
                Ac(action != null && lines.Any(r => r != null && r.Contains(action.Substring(0, Math.Min(8, action.Length)))),
                    prefab + ": the item use (action) line");
                Ac(carved != null && carved.Contains("Sigil") && lines.Contains(carved),
                    prefab + ": the Rune Carver line names its sigil: " + carved);
                // Only the template text before its first '{' is searched for, since the sigil
                // name fills the placeholder.
                Ac(!UI.ItemTooltip.DescProbe(item).Contains(L.Id("item.carved.into", "At the Rune Carver Table it can be crafted into: {0}").Split('{')[0].Trim()),
                    prefab + ": the lore no longer repeats it");
            }
            // 2. Essence of Fire also names its ring
            var fire = ((Humanoid)p).GetInventory().GetAllItems().FirstOrDefault(i => i.m_dropPrefab?.name == "PT_EssenceOfFire");
            string ring = fire == null ? "" : Runes.CarvedInto(fire) ?? "";
            Ac(ring.Contains("Ring"), "Essence of Fire also names its ring: " + ring);

            // 3. the tutorial: the first unidentified item brings the raven text once, naming the rune and
            //    the table; an identified item brings nothing; the next unidentified one brings nothing
            Clear(p);
            yield return W(0.2f);
            const string key = "pt_unidentified";
            // The private set of seen tutorial keys is read by reflection, and had records whether
            // the key was already in it so the finally block can put it back.
            var shown = (HashSet<string>)AccessTools.Field(typeof(Player), "m_shownTutorials").GetValue(p);
            bool had = shown.Contains(key);
            try
            {
                // Removing the key makes the tutorial count as unseen, and removing queued texts
                // with that key stops an earlier message from passing the checks below.
                shown.Remove(key);
                Raven.m_tempTexts.RemoveAll(t => t.m_key == key);
                Give(p, "SwordIron");                   // identified: the pipeline passes it by
                yield return W(ArenaBumpsMax);
                Ac(Raven.m_tempTexts.All(t => t.m_key != key), "an identified item brings no raven");
                var raw = GiveRaw(p, "SwordIron");      // unidentified: a fresh, unseen one
                // The mark is set after the item is already in the inventory, so Changed is called
                // afterwards to report it.
                raw.m_customData["pt.unid"] = "1";
                ((Humanoid)p).GetInventory().Changed(false, false);
                yield return W(ArenaBumpsMax);
                var txt = Raven.m_tempTexts.FirstOrDefault(t => t.m_key == key);
                Ac(txt != null && !txt.m_munin, "the first unidentified item: Hugin brings the text - queued " + (txt != null));
                Ac(txt != null && txt.m_text.Contains("Rune of Insight") && txt.m_text.Contains("Rune Carver Table"),
                    "it names the Rune of Insight and the table: «" + txt?.m_text + "»");
                Raven.m_tempTexts.RemoveAll(t => t.m_key == key);
                // The queued text is cleared and the key marked seen, as after hearing it once, so
                // the second unidentified item tests that nothing is queued again.
                p.SetSeenTutorial(key);
                var second = GiveRaw(p, "SwordIron");
                second.m_customData["pt.unid"] = "1";
                ((Humanoid)p).GetInventory().Changed(false, false);
                yield return W(0.5f);
                Ac(Raven.m_tempTexts.All(t => t.m_key != key), "heard once: the next unidentified item brings no raven");
            }
            finally
            {
                // Whatever the outcome, queued texts for the key are removed and the seen set
                // returns to its earlier state.
                Raven.m_tempTexts.RemoveAll(t => t.m_key == key);
                if (had) shown.Add(key); else shown.Remove(key);
                Clear(p);
            }
            Line("  essencetutor1209: " + (acBad == 0 ? "OK" : acBad + " FAIL(s)") + "; errors: " + ErrStop());
        }

        /// <summary>the reforge of the elemental essences: per element, one recipe per stage step, five of
        /// a stage to one of the next at the runecarver table, each opening only when that stage's level
        /// is reached; and the boss essences drop only.</summary>
        static IEnumerator EssenceUpgrade1209Step(Player p)
        {
            ErrStart();
            acBad = 0;
            var db = ObjectDB.instance;
            int recipes = 0;
            // Each element is checked for one recipe per adjacent stage pair, named "PT_EssUp_"
            // plus the result id.
            foreach (var el in ElementalEssences.All)
                for (int i = 1; i < BossEssences.All.Length; i++)
                {
                    var from = BossEssences.All[i - 1];
                    var to = BossEssences.All[i];
                    string res = ElementalEssences.IdOf(el, to), mat = ElementalEssences.IdOf(el, from);
                    var rec = db.m_recipes.FirstOrDefault(r => r != null && r.name == "PT_EssUp_" + res);
                    // A recipe counts only when it is enabled and makes exactly one of the next
                    // stage at the Rune Carver station from a single resource of five of the
                    // previous stage.
                    if (rec != null && rec.m_enabled && rec.m_item != null && rec.m_item.gameObject.name == res
                        && rec.m_amount == 1 && rec.m_craftingStation == RuneCarverTable.StationComponent
                        && rec.m_resources.Length == 1 && rec.m_resources[0].m_resItem != null
                        && rec.m_resources[0].m_resItem.gameObject.name == mat && rec.m_resources[0].m_amount == 5)
                        recipes++;
                    else
                        Ac(false, res + ": " + (rec == null ? "no recipe" : string.Join(AgComma, rec.m_resources.Select(q => q.m_resItem?.gameObject.name + " x" + q.m_amount).ToArray())));
                }
            // The expected count of three per element holds only while BossEssences.All has four
            // stages, since the loop runs one fewer time than its length for each element.
            Ac(recipes == ElementalEssences.All.Length * 3, $"reforge recipes: {recipes} of {ElementalEssences.All.Length * 3}, each 5 of a stage -> 1 of the next at the runecarver table");
            // Any recipe whose result starts with PT_EssenceOf but is not elemental makes a boss
            // essence, and the count of those must be zero.
            int craftable = db.m_recipes.Count(r => r != null && r.m_item != null && r.m_item.gameObject.name.StartsWith("PT_EssenceOf")
                && !ElementalEssences.Is(r.m_item.gameObject.name));
            Ac(craftable == 0, $"boss essences stay drop only: {craftable} recipe(s) make one");

            // the level gate, probed either side of it
            var prog = Progress.Current;
            int had = prog.Level;
            // The finally block restores the player's level even when a check throws.
            try
            {
                foreach (BossEssences.Stage to in new[] { BossEssences.Stage.Smouldering, BossEssences.Stage.Raging, BossEssences.Stage.Undying })
                {
                    // Only the first element's recipes are probed, and First throws if the recipe
                    // is missing.
                    var rec = db.m_recipes.First(r => r != null && r.name == "PT_EssUp_" + ElementalEssences.IdOf(ElementalEssences.All[0], to));
                    int min = EssenceUpgrade.LevelFor(to);
                    // Each gate is probed one level below its minimum, where it must stay closed,
                    // and at the minimum, where it must open.
                    prog.Level = min - 1;
                    bool closed = EssenceUpgrade.Open(rec);
                    prog.Level = min;
                    bool open = EssenceUpgrade.Open(rec);
                    Ac(!closed && open, $"{to}: closed at level {min - 1}, open at {min}");
                }
            }
            finally { prog.Level = had; }
            // The stage minimums are also checked against fixed values.
            Ac(EssenceUpgrade.LevelFor(BossEssences.Stage.Smouldering) == 43 && EssenceUpgrade.LevelFor(BossEssences.Stage.Raging) == 130 && EssenceUpgrade.LevelFor(BossEssences.Stage.Undying) == 170,
                $"levels 43 / 130 / 170: {EssenceUpgrade.LevelFor(BossEssences.Stage.Smouldering)} / {EssenceUpgrade.LevelFor(BossEssences.Stage.Raging)} / {EssenceUpgrade.LevelFor(BossEssences.Stage.Undying)}");
            // This is the only yield and it comes after all the checks, so they run in the
            // coroutine's first step.
            yield return null;
            Line("  essenceup1209: " + (acBad == 0 ? "OK" : acBad + " FAIL(s)") + "; errors: " + ErrStop());
        }
    }
}
