/*
 * Self-test coroutine steps for the partial SelfTest class. The first step walks every ObjectDB
 * item prefab, filters out bases that cannot take random affixes, and collects each base's tags,
 * affix pool, essences and enchants. It writes these, with the alloys and enchant rows, to a JSON
 * file. The second step checks the tags and pools of named prefabs, and the agony steps check the
 * CritAilments rule and its HitData round trip. Each step brackets its work with ErrStart and
 * ErrStop, counts failed checks in acBad or agonyBad, and reports through Line.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx;
using HarmonyLib;
using PassiveTree.Encounters.Mirror;
using PassiveTree.Loot;
using PassiveTree.RunicCraft;
using UnityEngine;
using UnityEngine.UI;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        // Writes every base's affix, essence and enchant pools, with the alloys
        // and the Runecarver rows, to a JSON file.
        private static System.Collections.IEnumerator AffixPoolsStep(Player p)
        {
            // ErrStart opens the error count that ErrStop reports at the end, and acBad is reset
            // so the final verdict counts only this step's failed Ac checks.
            ErrStart();
            acBad = 0;
            yield return W(0.1f);
            // Ensure runs before LootCatalog.Affixes is read.
            LootCatalog.Ensure();
            // generated keeps the affixes flagged for generation with a positive weight; the
            // alloys below match against this wider list, not against c.
            List<LootCatalog.AffixDef> generated = LootCatalog.Affixes
                .Where(d => d.Generation && d.Weight > 0f).ToList();
            // c narrows generated to definitions with at least one tier that has positive weight
            // and is not Special, so an affix whose tiers are all special or zero-weight never
            // appears in a base's "affixes".
            List<LootCatalog.AffixDef> c = generated
                .Where(d => d.Tiers.Exists(t => t.Weight > 0f && !t.Special)).ToList();
            List<RunicCraft.Enchants.Row> e = RunicCraft.Enchants.Rows;
            // Names of enabled recipes that have an item feed "hasRecipe"; the set stores a name
            // shared by several recipes only once.
            HashSet<string> recipeItems = new HashSet<string>();
            foreach (Recipe r in ObjectDB.instance.m_recipes)
                if (r != null && r.m_enabled && r.m_item != null)
                    recipeItems.Add(r.m_item.gameObject.name);
            List<object> bases = new List<object>();
            foreach (GameObject go in ObjectDB.instance.m_items)
            {
                // Null prefabs and prefabs without an ItemDrop or shared data are skipped.
                ItemDrop drop = go != null ? go.GetComponent<ItemDrop>() : null;
                if (drop?.m_itemData?.m_shared == null) continue;
                // Rarity is set on the clone, not on drop.m_itemData, and stack and quality are
                // pinned to 1 so every base is measured the same way.
                ItemDrop.ItemData it = drop.m_itemData.Clone();
                it.m_dropPrefab = go;
                it.m_stack = 1;
                it.m_quality = 1;
                try
                {
                    // A base stays if it can have a rarity or is a utility item, and is neither
                    // fixed-rarity, a special jewel nor rune currency; if any of these checks
                    // throws, only that base is dropped and the step goes on.
                    if ((!Rarity.CanHave(it) && !ItemTags.IsUtility(it)) ||
                        Rarity.Fixed(it, out _) || Jewels.IsSpecial(it) || Runes.IsCurrency(it)) continue;
                }
                catch { continue; }
                ItemTags tags = ItemTags.Of(it);
                // maxRarity caps Rare to what the item allows and feeds only the prefix and suffix
                // capacities.
                ItemRarity maxRarity = Rarity.Capped(it, ItemRarity.Rare);
                List<object> essences = new List<object>();
                // Each family with a pool tries every stage with the item set to Magic. A null
                // reason from Why means the essence applies, and its affix ids are added in the
                // order seen, once each, because Contains rejects repeats.
                foreach ((string kind, string _) in BossEssences.Families)
                {
                    if (!BossEssences.Pools.ContainsKey(kind)) continue;
                    foreach (var stage in BossEssences.Stages(kind))
                    {
                        Rarity.Set(it, ItemRarity.Magic);
                        string reason = BossEssences.Why(BossEssences.IdOf(kind, stage), it, out List<LootCatalog.AffixDef> affixes);
                        if (reason != null || affixes == null) continue;
                        foreach (LootCatalog.AffixDef affix in affixes)
                            if (!essences.Contains(affix.Id)) essences.Add(affix.Id);
                    }
                }
                // Rarity goes back to Common before the tab and CanHave are read, so the Magic set
                // for essences does not leak into the enchant check.
                Rarity.Set(it, ItemRarity.Common);
                RunicCraft.Enchants.Tab tab = RunicCraft.Enchants.TabOf(it);
                // If the item cannot have a rarity or its mirror totem is full, it gets an empty
                // enchant list. Otherwise a row must fit the tags and, when TabOf returned a tab,
                // also be on that tab; a null tab applies no tab filter.
                bool enchantable = Rarity.CanHave(it) && !MirrorTotem.IsFull(it);
                bases.Add(new Dictionary<string, object>
                {
                    { "id", go.name },
                    { "name", it.m_shared.m_name },
                    { "tags", tags.All.OrderBy(t => t, StringComparer.Ordinal).Cast<object>().ToList() },
                    { "hasRecipe", recipeItems.Contains(go.name) },
                    { "affixes", c.Where(d => d.FitsRandomTags(tags)).Select(d => (object)d.Id).ToList() },
                    { "essences", essences },
                    { "enchants", enchantable ? e.Where(r => r.Def.FitsTags(tags) &&
                        (tab == null || RunicCraft.Enchants.OnTab(r, tab, it))).Select(r => (object)r.Id).ToList()
                        : new List<object>() },
                    { "level", CraftLevel.Of(it) },
                    { "maxPrefixes", LootRoller.Capacity(maxRarity, LootCatalog.Place.Prefix, tags) },
                    { "maxSuffixes", LootRoller.Capacity(maxRarity, LootCatalog.Place.Suffix, tags) },
                });
            }
            // Each alloy lists the generated affixes its ForgeMatches accepts.
            List<object> alloys = Defs.Alloys.Select(a => (object)new Dictionary<string, object>
            {
                { "id", a.Id }, { "ore", a.Ore },
                { "affixes", generated.Where(a.ForgeMatches).Select(d => (object)d.Id).ToList() },
            }).ToList();
            // Each enchant row repeats the same ApLabels list. "ranges" holds one string per tier:
            // "" for a null tier, otherwise Num(Min) and Num(Max) joined by "|". "definitions"
            // uses "" for a null owner.
            List<object> enchants = e.Select(r => (object)new Dictionary<string, object>
            {
                { "id", r.Id }, { "theme", r.Theme?.Id }, { "boss", r.Boss },
                { "labels", ApLabels.Cast<object>().ToList() },
                { "ranges", r.Tiers.Select(t => t == null ? (object)""
                    : Num(t.Min) + "|" + Num(t.Max)).ToList() },
                { "definitions", r.Owners.Select(d => (object)(d?.Id ?? "")).ToList() },
            }).ToList();
            // Counts the bases tagged "quiver". The check needs more than 300 bases and at least
            // one quiver, so 301 bases with no quiver still fails.
            int questBaseCount = bases.Cast<Dictionary<string, object>>()
                .Count(b => ((List<object>)b["tags"]).Contains("quiver"));
            Ac(bases.Count > 300 && questBaseCount > 0, "bases " + bases.Count + ", quivers " + questBaseCount);
            Ac(alloys.Count > 0 && enchants.Count > 0,
                "alloys " + alloys.Count + ", Runecarver rows " + enchants.Count);
            // An existing ntBase is kept. Otherwise Out is used, or pov-newtry under the BepInEx
            // config path when Out is empty.
            if (string.IsNullOrEmpty(ntBase))
                ntBase = string.IsNullOrEmpty(Out) ? Path.Combine(Paths.ConfigPath, "pov-newtry") : Out;
            // For example, a base of ".../pov-newtry" gives ".../pov-newtry-affix-pools.json".
            string path = ntBase + "-affix-pools.json";
            // UTF8Encoding(false) writes the file without a byte order mark.
            File.WriteAllText(path, EtJson(new Dictionary<string, object>
            {
                { "bases", bases },
                { "alloys", alloys },
                { "enchants", enchants },
            }), new UTF8Encoding(false));
            // Integer division gives whole KB rounded down, so a file under 1024 bytes shows 0.
            Line("  written " + path + " (" + (new FileInfo(path).Length / 1024) + " KB)");
            Line("  affixpools: " + (acBad == 0 ? "OK" : acBad + " FAIL(s)")
                + "; errors: " + ErrStop());
        }

        /// <summary>
        /// Every check runs before the single yield at the end. A missing prefab skips its check,
        /// sometimes with a SKIP line, and never adds to acBad.
        /// </summary>
        private static System.Collections.IEnumerator AffixPools1112Step(Player p)
        {
            // Each shield's tags name its own defence and never the other; a
            // banded shield keeps evasion too, and none takes rune-shield charges.
            ErrStart();
            acBad = 0;
            LootCatalog.Ensure();
            foreach ((string shield, string want, string banned) in new[]
            {
                ("ShieldIronTower", "def.armour", "def.evasion"),
                ("ShieldBronzeBuckler", "def.evasion", "def.armour"),
                ("ShieldBanded", "def.armour", "def.rune_shield"),
            })
            {
                ItemDrop.ItemData sd = ItemOf(shield);
                if (sd == null) { Line("  " + shield + ": SKIP, no prefab"); continue; }
                ItemTags tags = ItemTags.Of(sd);
                // For ShieldBanded the banned tag is def.rune_shield, so extra adds the evasion
                // demand. The def.rune_shield test applies to all three shields.
                bool extra = shield == "ShieldBanded"; // metal + evasion
                Ac(tags.Has(want) && !tags.Has(banned) && (!extra || tags.Has("def.evasion"))
                    && !tags.Has("def.rune_shield"),
                    string.Format("{0}: {1}", shield, tags));
            }
            // The buckler rolls its local evasion and no thorns.
            ItemDrop.ItemData buckler = ItemOf("ShieldBronzeBuckler");
            if (buckler != null)
            {
                List<LootCatalog.AffixDef> pool = LootRoller.ForgePool(buckler);
                // StartsWith rejects any row whose id begins with tree.thorns.
                Ac(pool.Any(d => d.Id == "shield.local-evasion")
                    && !pool.Any(d => d.Id.StartsWith("tree.thorns")),
                    "buckler rolls its local evasion, no thorns (" + pool.Count + " rows)");
            }
            // Block power and parry rows belong to shields; armour pieces carry
            // none of them.
            HashSet<Stat> block = new HashSet<Stat>
                { Stat.BlockPowerPct, Stat.ParryBonusPct, Stat.ParryRecoverPct };
            foreach (string armor in new[] { "HelmetIron", "ArmorIronChest", "ArmorIronLegs", "CapeLox", "ArmorRootChest" })
            {
                ItemDrop.ItemData cd = ItemOf(armor);
                if (cd == null) continue;
                List<string> hits = LootRoller.ForgePool(cd)
                    .Where(d => d.Mods.Any(m => block.Contains(m.Stat)))
                    .Select(d => d.Id).ToList();
                // The message lists the offending row ids, so a failure names them.
                Ac(hits.Count == 0, armor + ": no block or parry rows ("
                    + string.Join(", ", hits) + ")");
            }
            // The shield staff is a ward with a physical caster profile and
            // rolls no element hit rows.
            ItemDrop.ItemData shieldStaff = ItemOf("StaffShield");
            if (shieldStaff != null)
            {
                ItemTags tags = ItemTags.Of(shieldStaff);
                List<LootCatalog.AffixDef> sf = LootRoller.ForgePool(shieldStaff);
                HashSet<Subject> elements = new HashSet<Subject>
                    { Subject.Fire, Subject.Frost, Subject.Lightning, Subject.Poison,
                      Subject.Spirit, Subject.Elemental };
                // A row counts as a hit when any of its mods that is not a malus targets Eitr, or
                // is a DamagePct on an element subject. offence is only printed, never checked.
                List<string> hits = sf.Where(d => d.Mods.Any(m =>
                    (m.Overs != null && (m.Overs.Contains(Subject.Eitr) ||
                        (m.Stat == Stat.DamagePct && m.Overs.Any(elements.Contains))))
                    && m.Scale >= 0f)).Select(d => d.Id).ToList();
                List<string> offence = sf.Where(d => d.Mods.Any(m => m.Stat == Stat.DamagePct))
                    .Select(d => d.Id).ToList();
                Ac(tags.Has("ward") && tags.Has("caster.physical")
                    && hits.Count == 0,
                    string.Format("StaffShield ward {0}, physical caster profile {1}, element hit rows: {2}; damage rows: {3}",
                        tags.Has("ward"), tags.Has("caster.physical"),
                        string.Join(", ", hits.Take(6)), string.Join(", ", offence.Take(8))));
            }
            // Fire and frost staffs are not wards.
            foreach (string fire in new[] { "StaffFireball", "StaffFrostOrbs" })
            {
                ItemDrop.ItemData fd = ItemOf(fire);
                if (fd != null) Ac(!ItemTags.Of(fd).Has("ward"), fire + " is not a ward");
            }
            // A fire staff casts, so it rolls no attack speed of its own.
            ItemDrop.ItemData fire2 = ItemOf("StaffFireball");
            if (fire2 != null)
            {
                // Attack speed mods for which Outside returns true do not count.
                List<string> hits = LootRoller.ForgePool(fire2)
                    .Where(d => d.Mods.Any(m => m.Stat == Stat.AttackSpeedPct && !Outside(m)))
                    .Select(d => d.Id).ToList();
                Ac(hits.Count == 0, "fire staff rolls no attack speed of its own (it casts): "
                    + string.Join(", ", hits));
            }
            // A summoning staff can roll item potential.
            ItemDrop.ItemData summon = ItemOf("PT_StaffBoneCall");
            if (summon != null)
                Ac(LootRoller.ForgePool(summon).Any(d => d.Id == "gear.potential"),
                    "summon staff can roll item potential");
            // The Wishbone and the Wisplight roll no affixes.
            ItemDrop.ItemData wishbone = ItemOf("Wishbone");
            if (wishbone != null)
                Ac(LootRoller.ForgePool(wishbone).Count == 0, "Wishbone has no affix pool");
            ItemDrop.ItemData demister = ItemOf("Demister");
            if (demister != null)
                Ac(LootRoller.ForgePool(demister).Count == 0, "Wisplight has no affix pool");
            // A quiver without a unique rolls at least three prefixes.
            ItemDrop itemPrimary = ObjectDB.instance.m_items.Select(go =>
            {
                if (go == null) return null;
                return go.GetComponent<ItemDrop>();
            }).FirstOrDefault(d => d != null && Quivers.Is(d.m_itemData) && !LootAffixes.HasUnique(d.name));
            if (itemPrimary != null)
            {
                // The clone gets its drop prefab before its pool is read, as the bases above do.
                ItemDrop.ItemData primary = itemPrimary.m_itemData.Clone();
                primary.m_dropPrefab = itemPrimary.gameObject;
                List<LootCatalog.AffixDef> acPool = LootRoller.ForgePool(primary);
                Ac(IfPlace(acPool, LootCatalog.Place.Prefix) >= 3,
                    itemPrimary.name + ": " + IfPlace(acPool, LootCatalog.Place.Prefix) + " prefixes");
            }
            // Regeneration rows: a helmet and a belt offer at least three of them
            // by drop; a ring, a chest and a banded shield reach all of them by
            // drop or enchantment.
            string[] acRegenSlots = new[]
            {
                "gear.health-regen",
                "gear.health-regen-flat",
                "gear.health-regen-tick",
                "gear.stamina-regen",
                "gear.eitr-regen",
                "gear.rune-shield-recharge",
            };
            foreach (string nb in new[] { "HelmetLeather", "PT_BeltMeadows" })
            {
                ItemDrop.ItemData nd = ItemOf(nb);
                if (nd == null) { Line("  " + nb + ": SKIP, no prefab"); continue; }
                List<LootCatalog.AffixDef> pool = LootRoller.ForgePool(nd);
                // hits keeps the order of acRegenSlots, and any three of the six pass.
                List<string> hits = acRegenSlots.Where(r => pool.Any(d => d.Id == r)).ToList();
                Ac(hits.Count >= 3, nb + ": regeneration rows in the drop pool: " + string.Join(", ", hits));
            }
            foreach (string has in new[] { "PT_Ring_Physical", "ArmorLeatherChest", "ShieldBanded" })
            {
                ItemDrop.ItemData hd = ItemOf(has);
                if (hd == null) { Line("  " + has + ": SKIP, no prefab"); continue; }
                List<LootCatalog.AffixDef> pool = LootRoller.ForgePool(hd);
                // A slot counts when the drop pool has it, or when an enchant row with that id
                // fits the item. Every slot left over goes into missing, so all six are needed.
                List<string> have = acRegenSlots.Where(r => pool.Any(d => d.Id == r)
                    || Enchants.Rows.Any(row => row.Id == r && Enchants.Fits(row, hd))).ToList();
                List<string> missing = acRegenSlots.Except(have).ToList();
                Ac(missing.Count == 0, has + ": regeneration rows by drop or enchantment "
                    + string.Join(", ", have) + "; missing " + string.Join(", ", missing));
            }
            // Iron helmets and chests roll no max stamina.
            foreach (string nc in new[] { "HelmetIron", "ArmorIronChest" })
            {
                ItemDrop.ItemData cd = ItemOf(nc);
                // Any pool row with a MaxStaminaFlat mod fails the item.
                if (cd != null) Ac(!LootRoller.ForgePool(cd).Any(d => d.Mods.Any(m => m.Stat == Stat.MaxStaminaFlat)), nc + ": no max stamina");
            }
            Line(acBad == 0 ? "  affixpools1112: OK" : "  affixpools1112: " + acBad + " FAIL");
            yield return null;
        }

        /// <summary>How many affixes of the pool take the given place.</summary>
        private static int IfPlace(List<LootCatalog.AffixDef> pool, LootCatalog.Place place) => pool.Count(d => d.Place == place);

        /// <summary>Whether the mod works outside the item itself: a row with no Item subject.</summary>
        private static bool Outside(LootCatalog.ModTemplate m) => m.Overs == null || !m.Overs.Contains(Subject.Item);

        /// <summary>
        /// Agony adds each failure to agonyBad and prints every result as PASS or FAIL.
        /// </summary>
        private static void Agony(bool ok, string text)
        { if (!ok) agonyBad++; Line("  " + (ok ? "PASS " : "FAIL ") + text); }

        // The only-crits-afflict keystone: its rule, the hit's network trailer,
        // live hits on dummies, and immobilize not counting as an ailment.
        private static IEnumerator Agony1027Step(Player p)
        {
            ErrStart();
            agonyBad = 0;
            // Rows with no arguments runs before and after the sub-steps, so test rows do not
            // outlast the step. Each sub-step runs through Safe under its label.
            Clear(p);
            Rows();
            p.SetGodMode(true);
            yield return ToArena(p);
            yield return Safe("rule and network trailer", AgonyRule(p));
            yield return Safe("live hits on dummies", AgonyLive(p));
            yield return Safe("immobilize is not an ailment", AgonyImmobilize(p));
            Clear(p);
            Rows();
            Line("  agony1027: " + (agonyBad == 0 ? "OK" : agonyBad + " FAIL(s)") + "; errors: " + ErrStop());
        }

        /// <summary>
        /// Forwards to the overload that takes a skill, passing Unarmed.
        /// </summary>
        private static IEnumerator AgonyCase(Player p, AgonyResult[] into, int i,
            params Mod[] rows)
        { return AgonyCase(p, into, i, Skills.SkillType.Unarmed, rows); }
    }
}
