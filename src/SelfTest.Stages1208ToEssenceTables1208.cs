/*
 * Runs two coroutine checks that drive the mod as a player would, record each pass or fail through
 * Ac and print a summary that counts this step's failures and logged errors. The first checks that
 * every boss essence stage has a prefab, an icon, a drop table and exactly its own roll tiers. It
 * then binds two essences to an axe and counts reflected and phantom strikes against spawned
 * dummies. The second switches the language through each entry of EtLangs, builds one essence and
 * enchantment document per language with EtDoc and EtBases, restores the language in a finally
 * block, cross-checks the English tables and writes all languages to one JSON file.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using HarmonyLib;
using PassiveTree.Loot;
using PassiveTree.RunicCraft;
using PassiveTree.UI;
using UnityEngine;

namespace PassiveTree;

// Drives the mod the way a player does and judges what happens next.
public static partial class SelfTest
{
    // ----- stages1208 ----

    private static IEnumerator Stages1208Step(Player p)
    {
        // acBad is reset here so the closing summary counts only failures from this step.
        ErrStart(); acBad = 0; Clear(p); yield return W(0.1f);
        // The catalogue must be loaded before LootCatalog.Tables is searched below.
        LootCatalog.Ensure();

        // Every essence is a real item, with a real icon, and a real boss to drop it.
        int items = 0, icons = 0, tables = 0, all = 0;
        foreach (var fam in BossEssences.Families)
        {
            // A family with no pool is a failure and its stages are not counted, so the totals
            // below then cannot all match.
            if (!BossEssences.Pools.ContainsKey(fam.Item1)) { Ac(false, fam.Item1 + ": no rows in the catalogue"); continue; }
            foreach (BossEssences.Stage st in BossEssences.Stages(fam.Item1))
            {
                all++;
                string id = BossEssences.IdOf(fam.Item1, st);
                if (ObjectDB.instance?.GetItemPrefab(id) != null) items++; else Line("  missing prefab " + id);
                if (UiKit.LoadSprite("PassiveTree.item." + id + ".png", 100f) != null) icons++; else Line("  missing icon " + id);
                // A table counts only if some entry can drop the id at or below the stage's
                // starting level. For example, with From(st) at 43, an entry whose MinLevel is 40
                // qualifies and one at 50 does not.
                if (LootCatalog.Tables.Any(t => t.Entries.Any(e => e.Id == id && e.MinLevel <= BossEssences.From(st)))) tables++; else Line("  no table " + id);
                // Round trip: the generated id must parse back to the same family and stage.
                Ac(BossEssences.Parse(id, out var fb, out var fs) && fb == fam.Item1 && fs == st, id + " parses to its boss and stage");
            }
        }
        // Passes only when more than 30 stages exist and every one has a prefab, an icon and a
        // table.
        Ac(all > 30 && items == all && icons == all && tables == all, $"stage items {items}/{all}, icons {icons}/{all}, tables {tables}/{all}");

        // Each boss pool has exactly one jewellery prefix, and no row that
        // allows both armour and jewellery.
        int jewels = 0, stray = 0;
        foreach (var fam in BossEssences.Families)
        {
            if (!BossEssences.Pools.TryGetValue(fam.Item1, out var pool)) continue;
            // Only prefix rows whose AllowAll list names jewellery count, and each pool needs
            // exactly one.
            int own = pool.Count(d => d.Place == LootCatalog.Place.Prefix && d.AllowAll.Contains("jewellery"));
            if (own == 1) jewels++; else Line("  jewellery prefixes of " + fam.Item1 + ": " + own);
            // A row whose AllowAny list names both armour and jewellery counts as stray, and any
            // stray row fails the check.
            stray += pool.Count(d => d.AllowAny.Contains("armour") && d.AllowAny.Contains("jewellery"));
        }
        Ac(jewels == BossEssences.Families.Length && stray == 0, $"jewellery prefix per boss {jewels}/{BossEssences.Families.Length}, armour rows on jewellery {stray}");

        // Stage boundaries are the boss-level seams of the biome ladder.
        Ac(BossEssences.StageAt(1) == BossEssences.Stage.Faded
            && BossEssences.StageAt(43) == BossEssences.Stage.Smouldering
            && BossEssences.StageAt(130) == BossEssences.Stage.Raging
            && BossEssences.StageAt(246) == BossEssences.Stage.Undying,
            "StageAt follows the biome ladder");
        Ac(!BossEssences.Stages("PT_EssenceOfKall").Any(s => s != BossEssences.Stage.Undying), "Kall drops Undying only");

        // Every stage rolls exactly its own tiers.
        var row = BossEssences.Pools["PT_EssenceOfEikthyr"].First(d => d.Tiers.Count >= 4);
        // A fixed seed makes the 400 rolls per stage repeat the same way on every run.
        var rng = new System.Random(1208);
        foreach (BossEssences.Stage st in BossEssences.All)
        {
            // The row is the first Eikthyr row with at least four tiers, so that each stage has
            // tiers it can pick. The distinct rolled ids are sorted before they are compared.
            string[] hit = Enumerable.Range(0, 400).Select(_ => BossEssences.Roll(row, st, rng)?.Id)
                .Distinct().OrderBy(x => x).ToArray();
            // Every rolled id must be one of the stage's tiers, and the counts must match. For
            // example, if a stage lists two tiers, both must appear in the 400 rolls and nothing
            // else may.
            Ac(hit.All(x => BossEssences.Tiers(st).Contains(x)) && hit.Length == BossEssences.Tiers(st).Length,
                $"{st}: tiers {string.Join(" ", hit)}");
        }

        // An essence binds to a gear piece, and another essence replaces it.
        var axe = Give(p, "AxeFlint");
        if (axe != null)
        {
            Rarity.Set(axe, ItemRarity.Rare);
            // A fresh envelope with item level 1 gives the Apply calls a known starting point on
            // the Rare axe.
            new GearEnvelope { Guid = Guid.NewGuid().ToString("N"), ItemLevel = 1, Origin = "selftest" }.Write(axe);
            bool taken = BossEssences.Apply("PT_EssenceOfKall", axe, rng, out var why);
            // FirstOrDefault takes the essence affix after Kall's essence is applied, or null if
            // none was bound, so the check below reports the failure.
            var kall = GearEnvelope.Of(axe).Affixes.FirstOrDefault(x => x.Definition?.BossEssence != null);
            bool replaced = BossEssences.Apply("PT_EssenceOfEikthyr_Raging", axe, rng, out var why2);
            var anyEss = GearEnvelope.Of(axe).Affixes.Where(x => x.Definition?.BossEssence != null).ToList();
            // The remaining affix is compared with the family id "PT_EssenceOfEikthyr", not with
            // the stage id passed to Apply, so this checks the boss and not the stage.
            Ac(taken && replaced && anyEss.Count == 1 && anyEss[0].Definition.BossEssence == "PT_EssenceOfEikthyr",
                "level-1 axe takes Kall's Undying (" + kall?.Def + "), then Eikthyr's Raging replaces it (" + anyEss.FirstOrDefault()?.Def + ") " + why + why2);
        }
        Clear(p); yield return W(0.2f);

        // ---- Reflected and phantom strikes against two dummies. ----
        // Outfit, then attack:
        Player me = Player.m_localPlayer; try { me.SetGodMode(true); } catch { }
        // The strike test uses the local player rather than p.
        ItemDrop.ItemData weapon = Give(me, "SwordIron");
        me.EquipItem(weapon, true);
        yield return new WaitForSecondsRealtime(0.8f);
        // Forward is flattened onto the ground plane so that both dummies stand level with the
        // player whatever the pitch.
        var fwd = Vector3.ProjectOnPlane(me.transform.forward, Vector3.up).normalized;
        Character dummy = GhostDummy(me.transform.position + fwd * 1.8f, -fwd);
        // The second dummy stands 2.6 ahead and 1.2 to the side, away from the swing line, so only
        // a phantom strike should reach it.
        Character second = GhostDummy(me.transform.position + fwd * 2.6f + Vector3.Cross(Vector3.up, fwd) * 1.2f, -fwd);
        yield return new WaitForSecondsRealtime(0.6f);
        // Each of the three rows is a flat value of 1: repeat chance on reflected strikes, phantom
        // strike chance, and one extra target for phantom strikes.
        Rows(new Mod(Stat.RepeatChance, 1, false) { Form = Form.Flat, Overs = new[] { Subject.ReflectedStrike } },
            new Mod(Stat.PhantomStrikeChance, 1, false) { Form = Form.Flat },
            new Mod(Stat.StrikeTargets, 1, false) { Form = Form.Flat, Overs = new[] { Subject.PhantomStrike } });
        yield return new WaitForSecondsRealtime(0.3f);
        // The counters are recorded before the swings so that only the differences from this
        // attack are judged.
        int r0 = Reflections.Made, s0 = Phantoms.Spreads;
        int hits = 0;
        for (int i = 0; i < 3; i++)
        {
            // A killed or missing dummy is respawned before the next swing, with time for it to
            // settle.
            if (dummy == null || dummy.IsDead()) { dummy = GhostDummy(me.transform.position + fwd * 1.8f, -fwd); yield return new WaitForSecondsRealtime(0.6f); }
            me.transform.rotation = Quaternion.LookRotation(fwd);
            me.StartAttack(dummy, false);
            hits++;
            float t = 0f;
            // The wait uses unscaled time, so each swing gets 2.5 real seconds whatever the game's
            // time scale.
            while (t < 2.5f ) { t += Time.unscaledDeltaTime; yield return null; }
        }
        Rows();  // restore before judging, so a failure cannot leave these installed
        int made = Reflections.Made - r0;
        // With three swings the count must fall between 1 and 9.
        Ac(made >= 1 && made <= hits * 3, $"reflected strikes {made} from {hits} swings (100% chance; a reflected strike never reflects again)");
        Ac(Phantoms.Spreads - s0 >= 1, $"phantom strikes hit the second dummy {Phantoms.Spreads - s0} time(s)");
        // Both dummies are removed, including any that were respawned, since the dummy variable
        // holds the latest one.
        Gone(dummy); Gone(second);
        Clear(p); yield return W(0.1f);
        Line("  stages1208: " + (acBad == 0 ? "OK" : acBad + " FAIL(s)") + "; errors: " + ErrStop());
    }

    // ----- essencetables1208 ---- every essence and every enchantment row, by language.

    private static string EtClassTitle(string cls, List<EtBase> bases) =>
        cls switch { "weapons" => L.Id("ui.craft-cat.weapons", "Weapons"), "armour" => L.Id("sigil.label.armour", "Armour"),
                     "jewellery" => L.Id("ui.item.group.jewellery", "Jewellery"), "jewels" => L.Id("ui.item.type.jewel", "Jewel"),
                     _ => string.Join(AgComma, bases.Where(b => b.Cls == cls).Select(b => b.Word).Distinct().ToArray()) };

    /// <summary>
    /// Builds EtDoc once per language and compares the documents. The English document is the
    /// reference for counts and names.
    /// </summary>
    private static IEnumerator EssenceTables1208Step(Player p)
    {
        ErrStart(); acBad = 0;
        yield return W(0.1f);
        LootCatalog.Ensure();

        // Every language's tables.
        string force = L.Force;
        // Holds each language's document keyed by code, which becomes the "langs" object in the
        // output file.
        var six = new Dictionary<string, object>();
        var shapes = new List<string>();
        try
        {
            // For each language the forced language is set, the texts are reloaded and the runes
            // are relabelled before the document is built, so its labels come from that language.
            // The finally block restores the player's setting even if a build throws.
            foreach (var (code, lang) in EtLangs)
            {
                L.Force = lang; L.Reload(); Runes.Relabel();
                var doc = EtDoc();
                six[code] = doc;
                shapes.Add(EtShape(doc));
            }
        }
        finally { L.Force = force; L.Reload(); Runes.Relabel(); }

        // These casts depend on EtDoc building plain Dictionary and List objects.
        var en = (Dictionary<string, object>)six["en"];
        var bosses = (List<object>)en["bosses"]; var elements = (List<object>)en["elements"];
        int pools = 0, lines = 0, empty = 0;
        // Each essence stage and each sigil stage must contain at least one row. Empty entries are
        // logged by id.
        foreach (Dictionary<string, object> g in bosses.Concat(elements))
        {
            foreach (Dictionary<string, object> es in (List<object>)g["essences"])
            {
                pools++; if (EtRows(es) == 0) { empty++; Line("  no pool rows: " + es["id"]); }
            }
            foreach (Dictionary<string, object> si in (List<object>)g["sigils"])
            {
                lines++; if (EtRows(si) == 0) { empty++; Line("  no sigil lines: " + si["id"]); }
            }
        }

        // EtDoc skips families without a pool, so the number of bosses is compared only with
        // families that have one.
        Ac(bosses.Count == BossEssences.Families.Count(f => BossEssences.Pools.ContainsKey(f.Item1)) && elements.Count == ElementalEssences.All.Length,
            $"bosses {bosses.Count}, elements {elements.Count}");
        // A row set per stage of each source: the per-boss tables, the per-element tables,
        // and the sigil tables.
        int srcs = BossEssences.Families.Where(f => BossEssences.Pools.ContainsKey(f.Item1)).Sum(f => BossEssences.Stages(f.Item1).Count())
                 + ElementalEssences.All.Length * BossEssences.All.Length;
        // The expected essence stage count is each pooled boss's own stages plus every element at
        // every stage.
        int sigilSrcs = SigilStages.Roots.Sum(r => SigilStages.Stages(r).Count());
        // For example, 8 pooled bosses with 4 stages each and 3 elements over 4 stages would need
        // 44 essence entries.
        Ac(pools == srcs && lines == sigilSrcs && empty == 0, $"essence stages {pools}/{srcs}, sigil stages {lines}/{sigilSrcs}, without rows {empty}");
        // Every boss with scrolls has an enchantment table for each of them.
        int scrolls = 0, tiers = 0, haveScrolls = 0;
        // Only bosses that EtDoc gave a "scrolls" key are checked, and that key is always added
        // together with "enchants".
        foreach (var b in bosses)
            if (((Dictionary<string, object>)b).TryGetValue("scrolls", out var s))
            {
                haveScrolls++;
                scrolls += ((List<object>)s).Count;
                // Tiers are the total number of cost entries across all of this boss's
                // enchantments.
                tiers += ((List<object>)((Dictionary<string, object>)b)["enchants"]).Cast<Dictionary<string, object>>().Sum(x => ((List<object>)x["costs"]).Count);
                foreach (Dictionary<string, object> x in (List<object>)((Dictionary<string, object>)b)["enchants"])
                    if (((List<object>)x["pools"]).Count == 0) { empty++; Line("  no enchantment table: " + x["id"]); }
            }
        // The empty count carries over from the essence checks, so any earlier empty entry also
        // fails this check.
        Ac(haveScrolls == Enchants.Bosses.Count(b => Enchants.HasBossRows(b.Item2) && BossEssences.Pools.ContainsKey(b.Item4)) && scrolls > 0 && tiers > 0 && empty == 0,
            $"bosses with enchantments {haveScrolls}, scroll stages {scrolls}, enchantment tiers {tiers}, empty {empty}");

        // Language changes labels only: the same tables arrive in every language,
        // and the names arrive translated.
        Ac(shapes.Distinct().Count() == 1, "the same tables in every language: " + string.Join(" / ", shapes));
        var ruN = EtNames((Dictionary<string, object>)six["ru"]); var enN = EtNames(en);
        // The names are compared position by position. Zip stops at the shorter list, so extra
        // names are not compared.
        int ruSame = ruN.Zip(enN, (a, b) => a == b ? 1 : 0).Sum();
        Ac(ruSame == 0, $"Russian names differ from English: {ruSame} the same");
        // These languages are only reported, not judged, so untranslated names there do not fail
        // the step.
        foreach (string code in new[] { "es", "pt-PT", "pt-BR" })
        {
            var ns = EtNames((Dictionary<string, object>)six[code]);
            Line($"  {code}: {ns.Zip(enN, (a, b) => a == b ? 1 : 0).Sum()} of {enN.Count} item names still English");
        }

        // Confirms that the restore worked: the forced language is back, and the prefab's item
        // name matches the current language's text.
        Ac(L.Force == force && ObjectDB.instance?.GetItemPrefab("PT_EssenceOfFire")?.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_name == L.Id("item.PT_EssenceOfFire.name", "Essence of Fire"),
            "the game's language and item names are back");

        // The base path is chosen once: Out if it is set, otherwise a name under the BepInEx
        // config folder. The suffix is appended to it.
        if (string.IsNullOrEmpty(ntBase)) ntBase = string.IsNullOrEmpty(Out) ? Path.Combine(BepInEx.Paths.ConfigPath, "pov-newtry") : Out;
        string path = ntBase + "-essence-tables.json";
        var doc7 = new Dictionary<string, object> { ["langs"] = six };
        // The file is written in UTF-8 without a byte-order mark.
        File.WriteAllText(path, EtJson(doc7), new System.Text.UTF8Encoding(false));
        // The size is rounded down to whole kilobytes.
        Line("  written " + path + " (" + (new FileInfo(path).Length / 1024) + " KB)");
        Line("  essencetables1208: " + (acBad == 0 ? "OK" : acBad + " FAIL(s)") + "; errors: " + ErrStop());
    }

    // One language's deliverable.
    private static Dictionary<string, object> EtDoc()
    {
        // The bases are built again for each language because their column and type words are
        // localised.
        var bases = EtBases();
        var stages = new List<object>();
        // One row per stage carries its starting level, tiers, span, sigil power and element
        // weight tunable.
        foreach (var st in BossEssences.All) stages.Add(new Dictionary<string, object> { ["id"] = st.ToString(),
            ["from"] = BossEssences.From(st),
            ["tiers"] = BossEssences.Tiers(st).Cast<object>().ToList(), ["span"] = BossEssences.Range(st),
            ["sigilPower"] = SigilStages.Of(st),
            ["elementWeight"] = Tunables.Of("essence.element." + st.ToString().ToLowerInvariant()) });
        var bosses = new List<object>();
        {
            foreach (var (family, color) in BossEssences.Families)
            {
                if (!BossEssences.Pools.ContainsKey(family)) continue;
                // When no enchantment host matches, FirstOrDefault gives a tuple whose fields are
                // null, so the key falls back to the family id.
                var host = Enchants.Bosses.FirstOrDefault(x => x.Item4 == family);   // the scrolls' own host, not the boss essence's
                string key = host.Item1 ?? family;
                // The name comes from the boss key first and then from the special mother or
                // mirror key. If neither exists, it falls back to the host's name field or the
                // family's colour field.
                string name = EtFirst(host.Item3 ?? color, "enchant.boss." + key,
                    key == "mistmother" ? "blight.mother.name" : key == "reflection" ? "enc.mirror.boss.name" : null);
                var essences = new List<object>();
                foreach (var st in BossEssences.Stages(family))
                {
                    string id = BossEssences.IdOf(family, st);
                    essences.Add(EtItem(id, st, EtBossPools(id, st, bases)));
                }
                var d = new Dictionary<string, object> { ["family"] = family, ["key"] = key, ["name"] = name,
                    ["essences"] = essences, ["sigils"] = EtSigils(family) };
                // Scrolls and enchantments are added only for hosts with boss rows, which is what
                // the scroll check in EssenceTables1208Step relies on.
                if (host.Item2 != null && Enchants.HasBossRows(host.Item2))
                {
                    d["scrolls"] = EtScrolls(host.Item2, bases);
                    d["enchants"] = EtEnchants(host.Item2, bases);
                }
                bosses.Add(d);
            }
            var elements = new List<object>();
            foreach (var el in ElementalEssences.All)
            {
                var essences = new List<object>();
                foreach (var st in BossEssences.All)
                {
                    string id = ElementalEssences.IdOf(el, st);
                    // Every element gets an entry at every stage, unlike bosses, which list only
                    // their own stages.
                    essences.Add(EtItem(id, st, EtElementPools(id, el.Family, st, bases)));
                }
                // The fallback upper-cases the first letter of the element word and adds "
                // damage", so a word such as fire would give "Fire damage".
                string word = EtFirst(char.ToUpperInvariant(el.Word[0]) + el.Word.Substring(1) + " damage", "wiki." + el.Word + "-damage.title");
                elements.Add(new Dictionary<string, object> { ["family"] = el.Family, ["root"] = el.Root,
                    ["name"] = word, ["essences"] = essences, ["sigils"] = EtSigils(el.Root) });
            }
            // Everything else the sheets word, each from the language's own tables.
            var words = new Dictionary<string, object>();
            // Each class title comes from a fixed text key, or for other classes from the distinct
            // type words of that class's bases joined with AgComma.
            foreach (string c in EtClasses) words[c] = EtClassTitle(c, bases);
            words["essences"] = L.Id("ui.runevault.tab.essences", "Essences");
            words["sigils"] = L.Id("ui.craft-cat.sigils", "Sigils");
            words["affixTier"] = L.Id("attr.AffixTierPct.name", "Affix tier");
            words["bossEnchant"] = L.Id("wiki.boss-enchantments.title", "Boss Enchantments");
            words["scroll"] = EtPlain(L.Id("item.PT_EnchantScrollBoss.name", "Scroll of Ancient Will"));
            words["divineSocket"] = EtPlain(ItemSockets.Describe('d'));
            // divineMult and the words table are per language, alongside the stage, boss and
            // element lists.
            return new Dictionary<string, object> { ["stages"] = stages,
                ["divineMult"] = BossSigils.Mult('d'), ["words"] = words,
                ["bosses"] = bosses, ["elements"] = elements };
        }
    }

    // The first key the language has a non-empty text for, else the fallback.
    private static string EtFirst(string fallback, params string[] keys) { foreach (string k in keys) if (k != null && L.TryId(k, out string v) && !string.IsNullOrEmpty(v)) return v; return fallback; }
    // Every item that can carry a rarity, as a detached clone with its class, column and type word.
    private static List<EtBase> EtBases()
    {
        var bases = new List<EtBase>();
        // Every registered item prefab is checked. Null prefabs and items without shared data are
        // skipped.
        foreach (var pfab in ObjectDB.instance.m_items)
        {
            var drop = pfab != null ? pfab.GetComponent<ItemDrop>() : null;
            if (drop?.m_itemData?.m_shared == null) continue;
            // The stack and quality are set to 1 on the clone before the rarity and tag probes
            // run.
            var clone = drop.m_itemData.Clone();
            clone.m_dropPrefab = pfab; clone.m_stack = 1; clone.m_quality = 1;
            try
            {
                // Items that cannot carry a rarity, have a fixed one, are special jewels or are
                // rune currency are left out. A probe that throws also leaves the item out instead
                // of ending the export.
                if (!Rarity.CanHave(clone) || Rarity.Fixed(clone, out _) || Jewels.IsSpecial(clone) || Runes.IsCurrency(clone)) continue;
            }
            catch { continue; }
            var tags = ItemTags.Of(clone);
            // Order decides ties: an item tagged both weapon and shield is classed as weapons.
            string cls = tags.Has("weapon") ? "weapons" : tags.Has("armour") || tags.Has("shield") ? "armour"
                : tags.Has("jewellery") ? "jewellery" : tags.Has("jewel") ? "jewels" : "other";
            // The type word is the default column and also the word used for non-armour classes.
            string howOfWeapon = ItemTooltip.TypeWordProbe(clone);
            string column;
            if (cls == "weapons")
                column = tags.Has("two_handed") ? L.Id("wiki.two-handed.title", "Two-handed weapons")
                    : tags.Has("paired") ? L.Id("wiki.dual-wield.title", "Dual-wield weapons")
                    : tags.Has("one_handed") ? L.Id("wiki.one-handed.title", "One-handed weapons") : howOfWeapon;
            else if (cls == "armour")
            {
                // Armour is grouped by slot name when a slot is known, otherwise by its type word.
                var slot = BossSigils.SlotOf(clone);
                column = slot.HasValue ? BossSigils.SlotName(slot.Value) : howOfWeapon;
            }
            else column = howOfWeapon;
            // A quiver overrides both its column and its word, whatever class it was given.
            if (tags.Has("quiver")) column = howOfWeapon = L.Id("enchant.tab.quiver", "Quivers");
            // Armour uses its column, usually the slot name, as its word. Other classes use the
            // type word, which EtClassTitle joins for classes without a fixed title.
            bases.Add(new EtBase { Item = clone, Tags = tags, Cls = cls, Column = EtPlain(column),
                Word = EtPlain(cls == "armour" ? column : howOfWeapon), Mult = LootRoller.SlotMult(tags),
                Trinket = Trinkets.Is(clone) });
        }
        return bases;
    }
}
