using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using PassiveTree.Loot;
using PassiveTree.UI;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        /// <summary>
        /// Self-test for corrupted sigils: the mark must survive being given by name, read from the
        /// prefab, healed on old copies, stacked, spawned, dropped, crafted and socketed. Each
        /// failed check raises blBad instead of stopping the run.
        /// </summary>
        private static IEnumerator Blight1111Step(Player p)
        {
            ErrStart();
            blBad = 0;
            Clear(p);
            Rows(Array.Empty<Mod>());
            p.SetGodMode(true);
            yield return ToArena(p);
            var inv = p.GetInventory();
            foreach (var name in new string[]
            {
                "PT_SigilCrimsonBrood",
                "PT_SigilOathDevourer"
            })
            {
                var item = GiveRaw(p, name);
                BlCheck(BlOk(item), name + " given by name: " + BlState(item));
                var hints = item != null ? ItemTooltip.AffixProbe(item) : new List<string>();
                var hint = hints.Count > 0 ? Plain(hints[0]) : "";
                BlCheck(hint == Plain(ItemSockets.BlightLine) && !hint.Contains("(corrupted)"), name + " tooltip hint: '" + hint + "'");
                BlRemoveAll(inv, name);
            }
            var prefab = ObjectDB.instance.GetItemPrefab("PT_SigilCrimsonBrood");
            var preview = prefab != null ? prefab.GetComponent<ItemDrop>().m_itemData : null;
            BlCheck(preview != null && ItemCorruption.Is(preview) && ItemTooltip.CorruptedProbe(preview), "the recipe preview (the prefab's own data) shows the banner");
            var first = GiveRaw(p, "PT_SigilFirstStorm");
            BlCheck(first != null && !ItemCorruption.Is(first) && !ItemTooltip.CorruptedProbe(first), "an ordinary sigil (First Storm) is not corrupted");
            BlRemoveAll(inv, "PT_SigilFirstStorm");
            var stale = GiveRaw(p, "PT_SigilCrimsonBrood");
            // Strips the corruption mark to stand in for a copy saved before marking existed. The
            // checks below need it to count as corrupted by the rule anyway.
            if (stale != null) { stale.m_customData?.Remove("pt.corrupt"); }
            var bare = stale != null && !BlMarked(stale);
            var heals = ItemCorruption.Is(stale);
            // Inventory.Changed is not public, so it is called by reflection. The bag-change pass
            // is what should write the mark back onto the stale copy.
            AccessTools.Method(typeof(Inventory), "Changed", null, null).Invoke(inv, new object[] { false, false });
            BlCheck(bare && heals && BlMarked(stale), string.Format("an old copy without the mark: corrupted by the rule ({0}), the mark back after the bag changes ({1})", heals, BlMarked(stale)));
            // The mark is stripped a second time so the next GiveRaw must stack an unmarked old
            // copy with a marked new one. Getting one marked stack of 2 shows the two are not
            // split by their differing custom data.
            stale.m_customData.Remove("pt.corrupt");
            GiveRaw(p, "PT_SigilCrimsonBrood");
            var stacks = inv.GetAllItems().Where(c => c != null && c.m_dropPrefab != null && c.m_dropPrefab.name == "PT_SigilCrimsonBrood").ToList();
            BlCheck(stacks.Count == 1 && stacks[0].m_stack == 2 && BlOk(stacks[0]), string.Format("old + new copy: {0} stack(s), {1} (expected one stack of 2, marked)", stacks.Count, string.Join("/", stacks.Select(s => s.m_stack.ToString()).ToArray())));
            BlRemoveAll(inv, "PT_SigilCrimsonBrood");
            var at = p.transform.position + p.transform.forward * 2f + Vector3.up;
            var spawned = UnityEngine.Object.Instantiate(prefab, at, Quaternion.identity);
            yield return W(0.4f);
            var drop = spawned != null ? spawned.GetComponent<ItemDrop>() : null;
            BlCheck(drop != null && BlOk(drop.m_itemData), "spawned in the world: " + BlState(drop != null ? drop.m_itemData : null));
            if (spawned != null) { ZNetScene.instance.Destroy(spawned); }
            // A clone of the prefab data with empty custom data, to check that a plain loot drop
            // is marked when it enters the world.
            var copy = preview.Clone();
            copy.m_dropPrefab = prefab;
            copy.m_customData = new Dictionary<string, string>();
            copy.m_stack = 1;
            var dropped = ItemDrop.DropItem(copy, 1, at, Quaternion.identity);
            yield return W(0.4f);
            BlCheck(dropped != null && BlOk(dropped.m_itemData), "a loot drop (ItemDrop.DropItem): " + BlState(dropped?.m_itemData));
            if (dropped != null) { ZNetScene.instance.Destroy(dropped.gameObject); }
            var thrown = preview.Clone();
            thrown.m_dropPrefab = prefab;
            thrown.m_stack = 1;
            // m_pickedUp plus a "pt.born" entry stand in for a copy that has already lived in a
            // bag. Dropping it must still leave it marked.
            thrown.m_pickedUp = true;
            thrown.m_customData = new Dictionary<string, string> { { "pt.born", "1" } };
            var down = ItemDrop.DropItem(thrown, 1, at, Quaternion.identity);
            yield return W(0.4f);
            BlCheck(down != null && BlOk(down.m_itemData), "an old copy thrown out of a bag: " + BlState(down?.m_itemData));
            if (down != null) { ZNetScene.instance.Destroy(down.gameObject); }
            // spawned is reset before it is reused for the bench, so the Destroy in the crafting
            // branch only ever targets the bench.
            spawned = null;
            var bench = ZNetScene.instance.GetPrefab("PT_RuneCarverTable");
            var recipe = ObjectDB.instance.m_recipes.FirstOrDefault(r => r != null && r.m_item != null && r.m_item.name == "PT_SigilCrimsonBrood");
            spawned = null;
            if (bench == null || recipe == null || InventoryGui.instance == null)
            {
                BlCheck(false, "the Rune Carver Table, its Crimson Brood recipe and the inventory window are there");
            }
            else
            {
                spawned = UnityEngine.Object.Instantiate(bench, p.transform.position + p.transform.right * 2f, Quaternion.identity);
                yield return W(1f);
                var station = spawned.GetComponentInChildren<CraftingStation>();
                InventoryGui.instance.Show(null);
                yield return W(0.8f);
                foreach (var b in recipe.m_resources)
                {
                    // Twice the per-craft cost of each resource, enough for the two crafts below.
                    inv.AddItem(b.m_resItem.name, b.GetAmount(1) * 2, 1, 0, p.GetPlayerID(), p.GetPlayerName());
                }
                var gui = Traverse.Create(InventoryGui.instance);
                // Crafts twice to check that both results land in a single stack of 2 rather than
                // two stacks split by custom data.
                for (int i = 0; i < 2; i++)
                {
                    // DoCrafting reads these InventoryGui fields rather than taking parameters. So
                    // the station, recipe and craft options are set again before every call, and
                    // the recipe is cleared afterwards so the window does not keep it selected.
                    if (station != null) { p.SetCraftingStation(station); }
                    gui.Field("m_craftRecipe").SetValue(recipe);
                    gui.Field("m_craftUpgradeItem").SetValue(null);
                    gui.Field("m_multiCrafting").SetValue(false);
                    gui.Field("m_craftVariant").SetValue(0);
                    AccessTools.Method(typeof(InventoryGui), "DoCrafting").Invoke(InventoryGui.instance, new object[] { p });
                    gui.Field("m_craftRecipe").SetValue(null);
                    yield return W(0.3f);
                }
                var made = inv.GetAllItems().Where(ch => ch != null && ch.m_dropPrefab != null && ch.m_dropPrefab.name == "PT_SigilCrimsonBrood").ToList();
                BlCheck(made.Count == 1 && made[0].m_stack == 2 && BlOk(made[0]), string.Format("crafted twice at the Rune Carver Table: {0} stack(s) {1}, {2} (expected one stack of 2, corrupted)", made.Count, string.Join("/", made.Select(s => s.m_stack.ToString()).ToArray()), BlState(made.FirstOrDefault())));
                InventoryGui.instance.Hide();
                p.SetCraftingStation(null);
                BlRemoveAll(inv, "PT_SigilCrimsonBrood");
                foreach (var b in recipe.m_resources) { BlRemoveAll(inv, b.m_resItem.name); }
                ZNetScene.instance.Destroy(spawned);
            }
            Clear(p);
            Rows(Array.Empty<Mod>());
            yield return W(0.3f);
            // Baseline healing effect with no rows and nothing worn. The socketed sigil must push
            // it lower.
            var heal0 = Progress.Current.Stats.Get(Stat.HealingEffectPct);
            var helm = GiveRaw(p, "HelmetLeather");
            // 'c' adds a corrupted socket to one helmet and 'r' a runic socket to the other. The
            // corrupted sigil must go only into the first, and the refusal text for the second
            // must mention "corrupted".
            ItemSockets.Add(helm, 'c');
            var plain = GiveRaw(p, "HelmetLeather");
            ItemSockets.Add(plain, 'r');
            var gem = GiveRaw(p, "PT_SigilCrimsonBrood");
            var into = ItemSockets.Insert(plain, "PT_SigilCrimsonBrood");
            var why = ItemSockets.Refusal(plain, "PT_SigilCrimsonBrood");
            var inHelm = ItemSockets.Insert(helm, "PT_SigilCrimsonBrood");
            BlCheck(BlOk(gem) && inHelm && !into && why.Contains("corrupted"), string.Format("the corrupted Crimson Brood: into a corrupted socket {0}, into a runic one {1} - '{2}'", inHelm, into, why));
            yield return Wield(p, helm, 4f);
            yield return W(0.5f);
            var heal1 = Progress.Current.Stats.Get(Stat.HealingEffectPct);
            // The 0.001 margin keeps float noise from counting as a drop in healing.
            BlCheck(inHelm && heal1 < heal0 - 0.001f, string.Format("socketed and worn it works: healing effect {0:0.###} -> {1:0.###} (its 'reduced healing effect' row)", heal0, heal1));
            Clear(p);
            Rows(Array.Empty<Mod>());
            foreach (var item in new[] { helm, plain })
            {
                if (item != null && inv.ContainsItem(item)) { inv.RemoveItem(item); }
            }
            BlRemoveAll(inv, "PT_SigilCrimsonBrood");
            // Only recipes made at the Rune Carver Table count. If its station component is
            // missing, benchName is null and no recipe can match, so every essence check fails.
            var benchName = RuneCarverTable.StationComponent != null ? RuneCarverTable.StationComponent.m_name : null;
            foreach (var kind in Runes.All.Where(x => x.Id.StartsWith("PT_EssenceOf", StringComparison.Ordinal)))
            {
                var shared = ObjectDB.instance.GetItemPrefab(kind.Id)?.GetComponent<ItemDrop>()?.m_itemData?.m_shared;
                var recipes = ObjectDB.instance.m_recipes.Where(r => r != null && r.m_enabled && r.m_item != null && r.m_craftingStation != null
                    && r.m_craftingStation.m_name == benchName && r.m_resources.Any(q => q != null && q.m_resItem != null && q.m_resItem.name == kind.Id))
                    .Select(r => Localization.instance.Localize(r.m_item.m_itemData.m_shared.m_name)).Distinct().ToList();
                var desc = shared?.m_description ?? "";
                // Every distinct recipe at the table that uses this essence must be named in its
                // description. An essence used by no recipe fails.
                var ok = recipes.Count > 0 && recipes.All(n => desc.Contains(n));
                BlCheck(kind.Carved && ok, kind.Id + ": '" + desc.Replace("\n", " | ") + "' (recipes at the table: " + string.Join(", ", recipes.ToArray()) + ")");
            }
            var essence = GiveRaw(p, "PT_EssenceOfFire");
            BlCheck(essence != null && ItemTooltip.DescProbe(essence).Contains("Sigil of Fire"), "Essence of Fire tooltip: " + (essence != null ? ItemTooltip.DescProbe(essence) : "missing"));
            BlRemoveAll(inv, "PT_EssenceOfFire");
            var shots = new List<ItemDrop.ItemData>
            {
                GiveRaw(p, "PT_SigilCrimsonBrood"),
                GiveRaw(p, "PT_SigilOathDevourer"),
                GiveRaw(p, "PT_EssenceOfFire"),
                GiveRaw(p, "PT_EssenceOfMorgrim")
            };
            InventoryGui.instance?.Show(null);
            yield return W(1f);
            var grid = InventoryGui.instance != null ? InventoryGui.instance.m_playerGrid : null;
            // A temporary Harmony patch on UITooltip.LateUpdate keeps each tooltip in place while
            // it is captured. The instance id is its own, so UnpatchSelf removes only this patch.
            var h = new Harmony("pov.selftest.blight1111");
            try
            {
                h.Patch(AccessTools.Method(typeof(UITooltip), "LateUpdate", null, null), prefix: new HarmonyMethod(typeof(SelfTest), "SgFreezeTip", null));
                sgFreeze = true;
            }
            catch (Exception ex)
            {
                Line("  ! patch: " + ex.Message);
            }
            // The finally block lifts the freeze, hides the tooltip and unpatches even if the
            // coroutine is stopped or throws mid-capture. Otherwise tooltips would stay frozen for
            // the rest of the session.
            try
            {
                int i = 0;
                foreach (var s in shots)
                {
                    yield return SgShow(grid, s);
                    yield return Shot("blight1111-tip-" + i++, 0.4f);
                }
            }
            finally
            {
                sgFreeze = false;
                UITooltip.HideTooltip();
                h.UnpatchSelf();
            }
            InventoryGui.instance?.Hide();
            foreach (var name in new[]
            {
                "PT_SigilCrimsonBrood",
                "PT_SigilOathDevourer",
                "PT_EssenceOfFire",
                "PT_EssenceOfMorgrim"
            })
            {
                BlRemoveAll(inv, name);
            }
            Clear(p);
            Rows(Array.Empty<Mod>());
            Line("  blight1111: " + (blBad == 0 ? "OK" : blBad + " FAIL(s)") + "; errors: " + ErrStop());
        }
        /// <summary>
        /// A flat refund-chance row that applies to thrown ammo and throwing.
        /// </summary>
        private static Mod ThrownSave(float v)
        {
            return new Mod(Stat.RefundChance, v, false) { Form = Form.Flat, Overs = new Subject[] { Subject.ThrownAmmo, Subject.Throwing } };
        }
        /// <summary>
        /// Builds 11 rows in a fixed order: five refund rows at 0.05, one at 0.125, three
        /// attack-speed rows at LumClipMax, one at 0.05, then a final refund row at 0.125. Refund
        /// adds up to 5 × 0.05 + 2 × 0.125 = 0.5.
        /// </summary>
        private static Mod[] BombDraftRows()
        {
            Mod Speed(float v) => new Mod(Stat.AttackSpeedPct, v, false) { Form = Form.Inc, Overs = new Subject[] { Subject.Bombs } };
            var rows = new List<Mod>();
            for (int i = 0; i < 5; i++)
            {
                rows.Add(ThrownSave(0.05f));
            }
            rows.Add(ThrownSave(0.125f));
            for (int i = 0; i < 3; i++)
            {
                rows.Add(Speed(LumClipMax));
            }
            rows.Add(Speed(0.05f));
            rows.Add(ThrownSave(0.125f));
            return rows.ToArray();
        }
        /// <summary>
        /// Harmony-style hook with __instance. It counts only ranged hits on the dummy stored in
        /// bvDummy.
        /// </summary>
        private static void BvCount(Character __instance, HitData hit)
        {
            if (__instance != null && __instance == bvDummy && hit != null && hit.m_ranged)
            {
                bvHits++;
            }
        }
        /// <summary>
        /// Checks that each boss brand maps to the right ascension region and drops from a 25%
        /// table on its boss. It also checks that essences carry no ascension and that an item
        /// takes only one brand.
        /// </summary>
        private static IEnumerator Brands1105Step(Player p)
        {
            ErrStart();
            acBad = 0;
            Clear(p);
            yield return W(0.1f);
            // Each tuple is the creature prefab, brand id, essence id and target region. Fader and
            // FrozenKing_p3 both lead to DeepNorth, so the table is expected to hold exactly 8
            // keys.
            var brands = new[] {
                ("Eikthyr", "PT_BrandEikthyr", "PT_EssenceOfEikthyr", Heightmap.Biome.BlackForest),
                ("gd_king", "PT_BrandElder", "PT_EssenceOfTheElder", Heightmap.Biome.Swamp),
                ("Bonemass", "PT_BrandBonemass", "PT_EssenceOfBonemass", Heightmap.Biome.Mountain),
                ("Dragon", "PT_BrandModer", "PT_EssenceOfModer", Heightmap.Biome.Plains),
                ("GoblinKing", "PT_BrandYagluth", "PT_EssenceOfYagluth", Heightmap.Biome.Mistlands),
                ("SeekerQueen", "PT_BrandQueen", "PT_EssenceOfTheQueen", Heightmap.Biome.AshLands),
                ("Fader", "PT_BrandFader", "PT_EssenceOfFader", Heightmap.Biome.DeepNorth),
                ("FrozenKing_p3", "PT_BrandKall", "PT_EssenceOfKall", Heightmap.Biome.DeepNorth) };
            Ac(ItemAscension.Targets.Count == 8, "ascension table: " + ItemAscension.Targets.Count + " keys");
            // Builds the loot tables before they are searched below.
            LootCatalog.Ensure();
            foreach (var (creature, brand, essence, biome) in brands)
            {
                Ac(ItemAscension.Targets.TryGetValue(brand, out var got) && got == biome, brand + " -> " + got + " (want " + biome + ")");
                var item = Give(p, brand);
                Ac(item != null && item.m_shared.m_icons != null && item.m_shared.m_icons.Length > 0 && item.m_shared.m_icons[0] != null, brand + ": item with icon «" + item?.m_shared?.m_name + "»");
                Ac(item != null && !string.IsNullOrEmpty(Runes.ActionOf(item)) && !string.IsNullOrEmpty(ItemTooltip.UseHintOf(item)) && RuneActions.Targets(brand), brand + ": action «" + (item != null ? Runes.ActionOf(item) : null) + "», use hint, right-click target");
                var stone = Give(p, essence);
                Ac(stone != null && !ItemAscension.Is(essence) && Runes.ActionOf(stone) == null && ItemTooltip.UseHintOf(stone) == null && !RuneActions.Targets(essence), essence + ": no ascension, no action, no use hint");
                var table = LootCatalog.Tables.Find(x => x.Entries.Exists(e => e.Id == brand));
                Ac(table != null && table.Creatures.Contains(creature) && Mathf.Abs(table.Chance - 0.25f) < 0.001f, brand + ": table " + (table == null ? null : table.Id) + " on " + (table == null ? "-" : string.Join(",", table.Creatures)) + " at " + (table == null ? null : (float?)table.Chance));
            }
            // These creatures must have no brand table at all.
            foreach (var extra in new[] { "PT_Rungard", "PT_Morgrim", "PT_MistMother", "PoV_HallsBoss_Geirrhafa" })
            {
                Ac(!LootCatalog.Tables.Exists(t => t.Creatures.Contains(extra) && t.Entries.Exists(e => e.Id.StartsWith("PT_Brand"))), extra + ": no brand table");
            }
            var axe = Give(p, "AxeFlint");
            var ok = axe != null && ItemAscension.Apply("PT_BrandEikthyr", axe, out var why);
            Ac(ok && ItemAscension.Of(axe)?.Biome == Heightmap.Biome.BlackForest, "Brand of the First Storm ascends a flint axe: " + ok + " -> " + ItemAscension.Of(axe)?.Biome);
            string again = null;
            // The flint axe already carries the Eikthyr brand, so a second brand must be refused.
            // again receives the refusal text shown in the message.
            Ac(axe != null && !ItemAscension.CanApply("PT_BrandElder", axe, out again), "a second brand refused: «" + again + "»");
            var fresh = Give(p, "AxeFlint");
            // A fresh unbranded axe is used here, so a refusal comes from the essence itself and
            // not from an earlier ascension.
            Ac(fresh != null && !RuneActions.CanTarget("PT_EssenceOfEikthyr", fresh), "the essence no longer targets the axe");
            Clear(p);
            yield return W(0.1f);
            Line("  brands1105: " + (acBad == 0 ? "OK" : acBad + " FAIL(s)") + "; errors: " + ErrStop());
        }
        /// <summary>
        /// The sub-steps share acBad, so the summary line counts the failures of all of them.
        /// </summary>
        private static IEnumerator Bugs1Step(Player p)
        {
            ErrStart();
            acBad = 0;
            yield return Bugs1Coins(p);
            yield return Bugs1Fitted(p);
            yield return Bugs1Quiver(p);
            Bugs1QuiverUp();
            Bugs1EnemyModIcons();
            Bugs1VeinOres();
            yield return Bugs1TallTip();
            yield return Bugs1NameFont();
            Line("  bugs1: " + (acBad == 0 ? "OK" : acBad + " FAIL(s)") + "; errors: " + ErrStop());
        }
        private static IEnumerator Bugs1Coins(Player p)
        {
            var coinsPrefab = ObjectDB.instance.GetItemPrefab("Coins");
            var real = coinsPrefab.GetComponent<ItemDrop>().m_itemData;
            // Two separate 4×2 bags: one is saved and the other loaded. This way the loaded stack
            // comes only from the package.
            var bag = new Inventory("bugs1coins", null, 4, 2);
            var coin = real.Clone();
            coin.m_dropPrefab = coinsPrefab;
            // A stack of 11 checks that the count and max stack size survive saving. The prefab's
            // max must stay below 100000.
            coin.m_stack = 11;
            bag.AddItem(coin);
            var pkg = new ZPackage();
            bag.Save(pkg);
            // The package has to be rewound to the start before Load, or it would read from the
            // end of the written data.
            pkg.SetPos(0);
            var back = new Inventory("bugs1coins2", null, 4, 2);
            back.Load(pkg);
            var loaded = back.GetAllItems().FirstOrDefault();
            var fine = loaded != null && loaded.m_stack == 11 && loaded.m_shared.m_maxStackSize == real.m_shared.m_maxStackSize && real.m_shared.m_maxStackSize < 100000;
            Ac(fine, "t2102: loaded coins " + (loaded != null ? (int?)loaded.m_stack : null) + " of max " + (loaded != null ? (int?)loaded.m_shared.m_maxStackSize : null) + " (prefab " + real.m_shared.m_maxStackSize + ")");
            yield break;
        }
    }
}
