/*
 * Runs one self-test step as a coroutine. Each block checks one game rule and reports a failure
 * through the local Expect, which counts it in bad. Blocks that change the player's tree rows, or
 * read stats after such a change, wait on the yielded waits in between. Shared settings, reflected
 * fields and tunables that a check changes are saved and put back in finally blocks, so later
 * blocks and later steps see the game as it was. The step ends with a line giving the problem
 * count and the errors collected since ErrStart.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using PassiveTree.Loot;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        private static IEnumerator Review1026aStep(Player p)
        {
            // Opens error collection, which ErrStop closes on the last line; every check in
            // between falls inside it.
            ErrStart();
            var bad = 0;
            var db = ObjectDB.instance;
            // Logs nothing when a check passes; a failure adds one to bad and prints its message.
            void Expect(bool ok, string what)
            {
                if (ok) return;
                bad++;
                Line("  FAIL " + what);
            }
            ItemDrop.ItemData Item(string name)
            {
                // A null db or an unknown prefab name gives null instead of throwing, so each
                // caller has to handle a missing item.
                var prefab = db != null ? db.GetItemPrefab(name) : null;
                var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                // Returns a clone, so later blocks can strip custom data, set rarity or ascend the
                // item without changing the prefab's shared data.
                return drop != null && drop.m_itemData != null ? drop.m_itemData.Clone() : null;
            }
            // the staff tooltips show minion health, damage and lifetime, backed by the minion sheet
            var usedVas = StarterStaves.VanillaSummons;
            // The vanilla summons setting is forced off for the tooltip probe, and the finally
            // below restores the saved value even if a probe throws.
            if (StarterStaves.VanillaSummonsSetting != null) StarterStaves.VanillaSummonsSetting.Value = false;
            try
            {
                var hp = L.Id("ui.item.minion-health", "Minion health");
                var dmg = L.Id("ui.item.minion-damage", "Minion damage");
                var life = L.Id("ui.item.minion-life", "Minion lifetime");
                foreach (var f in new[] { "PT_StaffBoneCall", "StaffSkeleton" })
                {
                    var wand = Item(f);
                    // A missing staff counts as one failure, and the loop moves on to the next
                    // staff.
                    if (wand == null) { Expect(false, "t1622 no " + f); continue; }
                    var lines = PassiveTree.UI.ItemTooltip.MainProbe(wand);
                    var shown = lines.Any(l => l.StartsWith(hp)) && lines.Any(l => l.StartsWith(dmg)) && lines.Any(l => l.StartsWith(life));
                    var sheet = StarterStaves.SheetOf(wand, Progress.Current?.Stats);
                    // The bone-call staff's sheet must have health, damage and lifetime. For
                    // StaffSkeleton a positive lifetime is enough.
                    var backed = sheet != null && sheet.Life > 0 && (f == "StaffSkeleton" || (sheet.Health > 0 && sheet.Damage > 0));
                    Expect(shown && backed, string.Format("t1622 {0} tooltip: [{1}], sheet hp {2:0.#} dmg {3:0.#} life {4:0.#} (expected minion health, damage and lifetime lines)",
                        f, string.Join(" | ", lines.ToArray()), sheet?.Health, sheet?.Damage, sheet?.Life));
                }
            }
            finally { if (StarterStaves.VanillaSummonsSetting != null) StarterStaves.VanillaSummonsSetting.Value = usedVas; }
            // Strength points grant what the tree gives per point, and the Alt article names it
            Rows();
            // Rows() clears the rows, and the yielded wait lets stats settle before the baseline
            // is read.
            var t = W(ArenaBumpsMax);
            yield return t;
            var before = Progress.Current?.Stats;
            // ToArray evaluates the totals now, before the +10 Strength row is applied. A deferred
            // query would read the stats after the change.
            var grants = StatText.AttrGrants.Where(g => g.attr == Stat.AttrStrength).Select(g =>
                before?.Total(g.damage) ?? 0f).ToArray();
            // Applies +10 Strength, so each grant should rise by ten times its per-point value.
            Rows(new[] { new Mod(Stat.AttrStrength, 10f) });
            t = W(ArenaBumpsMax);
            yield return t;
            var after = Progress.Current?.Stats;
            // Strips every tag with a non-greedy match so the text check reads only visible words.
            // A missing article becomes an empty string, and every Contains check then fails.
            var article = System.Text.RegularExpressions.Regex.Replace(Wiki.Find("might")?.Read ?? "", "<.*?>", "");
            var at = 0;
            var holds = StatText.AttrGrants.Where(g => g.attr == Stat.AttrStrength).ToArray();
            // An empty grant list would let the loop pass vacuously, so it is a failure on its
            // own.
            Expect(holds.Length > 0, string.Format("t1609 Strength grants per point: {0} (expected > 0)", holds.Length));
            foreach (var g in holds)
            {
                // grants and holds come from the same filter over AttrGrants, so the running index
                // pairs each baseline with its grant.
                var gained = (after?.Total(g.damage) ?? 0f) - grants[at++];
                // Drops the first character of the grant number so the article can match the
                // remaining text.
                var gives = StatText.GrantNumber(g.damage, g.coef).Substring(1);
                // The tolerance grows with the per-point value. For example, Per 0.5 expects a
                // gain of 5 within 0.0001 + 0.005.
                Expect(Mathf.Abs(gained - 10 * g.coef) < 0.0001f + Mathf.Abs(g.coef) * 0.01f && article.Contains(gives),
                    string.Format("t1609 Strength -> {0}: +10 points gave {1:0.#####} (expected {2:0.#####}), Alt article has «{3}» {4}", g.damage, gained, 10 * g.coef, gives, article.Contains(gives)));
            }
            Line("    article: " + article.Replace("\n", " "));
            // Clears the Strength row before the next blocks run.
            Rows();
            // a rune-crafted rarity row reads the rune phrase and never says "item"
            var phrase = LegacyModules.Phrase(Stat.RarityPct, Subject.RuneCraft);
            var runeRow = new Mod(Stat.RarityPct, 0.2f) { Overs = new[] { Subject.RuneCraft } };
            var described = StatText.DescribeMod(runeRow) ?? "";
            var lower = described.ToLowerInvariant();
            // The row fails if it mentions "item" in English or Russian, or if the rune phrase is
            // missing from it.
            Expect(phrase != null && !lower.Contains("item") && !lower.Contains("предмет") && described.Contains(phrase),
                "t1604 rune-crafted rarity row: «" + described + "», phrase «" + phrase + "» (expected the phrase, no 'item')");
            // the rows are placed before EquipInventoryItems, and running the prefix again on the live player changes nothing
            var equipItems = AccessTools.Method(typeof(Player), "EquipInventoryItems");
            var patches = equipItems != null ? Harmony.GetPatchInfo(equipItems) : null;
            // Finds the prefix by the name of its declaring type, PlaceBeforeWear.
            var patched = patches != null && patches.Prefixes.Any(x => x.PatchMethod.DeclaringType?.Name == "PlaceBeforeWear");
            var prefix = AccessTools.Method(AccessTools.Inner(typeof(PassiveTree.Gear.EquipRows), "PlaceBeforeWear"), "Prefix");
            var start = Traverse.Create(typeof(PassiveTree.Gear.EquipRows)).Field("start");
            // The start field and the worn grid cells are taken before and after the prefix runs
            // again, to show that a second call changes neither.
            var start0 = start.GetValue<int>();
            var worn0 = p.GetInventory().GetAllItems().Where(x => x.m_equipped).Select(x => x.m_gridPos).ToList();
            string error = null;
            // Reflection wraps a thrown exception, so the inner exception's message is kept when
            // there is one.
            try { prefix?.Invoke(null, new object[] { p }); }
            catch (System.Exception e) { error = (e.InnerException ?? e).Message; }
            var start1 = start.GetValue<int>();
            var worn1 = p.GetInventory().GetAllItems().Where(x => x.m_equipped).Select(x => x.m_gridPos).ToList();
            Expect(patched && prefix != null && error == null && start1 == start0 && worn0.SequenceEqual(worn1),
                string.Format("t1618 rows placed before EquipInventoryItems: prefix patched {0}, called again on the live player: start {1} -> {2}, worn cells kept {3}, error {4} (expected True, same, True; a real load is not replayed here)",
                    patched, start0, start1, worn0.SequenceEqual(worn1), error ?? AgNone));
            // tool cells: every tool or build tool counts as a tool, weapons don't
            var feaster = Item("Feaster");
            var sword = Item("SwordIron");
            var shovel = Item("Shovel");
            var refused = new List<string>();
            // Looks at every registered prefab, treating as a tool anything of type Tool or
            // anything with build pieces, and lists those that IsAnyTool rejects.
            foreach (var go in db.m_items)
            {
                var shared = go != null ? go.GetComponent<ItemDrop>()?.m_itemData?.m_shared : null;
                if (shared == null) continue;
                if (shared.m_itemType == ItemDrop.ItemData.ItemType.Tool || shared.m_buildPieces != null)
                {
                    var tool = Item(go.name);
                    if (tool != null && !PassiveTree.Gear.State.IsAnyTool(tool)) refused.Add(go.name);
                }
            }
            // The test passes when there is no Shovel prefab.
            Expect(shovel == null || PassiveTree.Gear.State.IsAnyTool(shovel),
                "t1917 snow shovel is a tool: " + (shovel == null ? "no Shovel in this game" : PassiveTree.Gear.State.IsAnyTool(shovel).ToString()) + " (expected True)");
            var mistwalker = Item("SwordMistwalker");
            if (mistwalker != null)
            {
                // All three checks run on the same unascended clone, and the ascension's reason
                // goes into the message.
                var queen = ItemAscension.CanApply("PT_BrandQueen", mistwalker, out var why);
                var punch = RuneActions.CanTarget("PT_RunicPunch", mistwalker);
                var frost = RuneActions.CanTarget("PT_EssenceOfFrost", mistwalker);
                Expect(queen && punch && frost, string.Format("t1966 Mistwalker takes Queen essence {0} ({1}), runic punch {2}, frost essence {3} (expected True x3)",
                    queen, why ?? "-", punch, frost));
            }
            var tunic = Item("ArmorLeatherChest");
            if (tunic != null)
            {
                // Armour is read with the same arguments before and after ascension, so only the
                // ascension can explain a rise.
                var armour0 = tunic.GetArmor(1, 0f);
                var ascended = ItemAscension.Apply("PT_BrandEikthyr", tunic, out var note);
                var armour1 = tunic.GetArmor(1, 0f);
                var upgrade = ItemAscension.UpgradeRecipe(tunic);
                var plain = db.GetRecipe(Item("ArmorLeatherChest"));
                // The upgrade recipe must pair with the ascended tunic. The plain recipe, if there
                // is one, must not. The upgrade recipe must not pair with a fresh, unascended
                // tunic.
                var pairs = upgrade != null && ItemAscension.Pairs(upgrade, tunic) && (plain == null || !ItemAscension.Pairs(plain, tunic)) && !ItemAscension.Pairs(upgrade, Item("ArmorLeatherChest"));
                Expect(ascended && armour1 > armour0 && pairs,
                    string.Format("t1937/t1961 leather tunic ascends {0} ({1}): armour {2:0.#} -> {3:0.#}, upgrade recipe {4}, pair rule {5} (expected True, higher, a clone, True)",
                        ascended, note ?? "-", armour0, armour1, upgrade != null ? upgrade.name : AgNone, pairs));
            }
            var tools = feaster != null && PassiveTree.Gear.State.IsAnyTool(feaster) && sword != null && !PassiveTree.Gear.State.IsAnyTool(sword) && refused.Count == 0;
            Expect(tools, "t1626 tool cells: serving tray (Feaster) " + (feaster == null ? "missing" : PassiveTree.Gear.State.IsAnyTool(feaster).ToString())
                + ", iron sword " + (sword == null ? "missing" : PassiveTree.Gear.State.IsAnyTool(sword).ToString())
                + ", tools refused [" + string.Join(AgComma, refused) + "] (expected True, False, none)");
            // an item bought from a trader takes the trader's biome level, the same item added elsewhere doesn't
            var blackForest = Mathf.Max(1, BiomeLevels.Of(Heightmap.Biome.BlackForest));
            var buying = Traverse.Create(typeof(TraderLevel)).Field("buying");
            var shop = new Inventory("t1626", null, 4, 2);
            ItemDrop.ItemData bought = null;
            // Setting the trader level before AddItem makes the add count as a purchase. The
            // finally resets it to 0 so no other add is treated as bought.
            buying.SetValue(blackForest);
            try { bought = shop.AddItem("BeltStrength", 1, 1, 0, 0L, "", false, false); }
            finally { buying.SetValue(0); }
            var boughtEnv = bought != null ? GearEnvelope.Of(bought) : null;
            // With the loot system off there is no item level to check, so the block only logs a
            // skip.
            if (LootSystem.Disabled) Line("  t1626 trader level: SKIP, loot system off");
            else
                Expect(boughtEnv != null && boughtEnv.ItemLevel == blackForest,
                    string.Format("t1626 Megingjord bought from a Black Forest trader: item level {0} (expected {1})", boughtEnv != null ? boughtEnv.ItemLevel.ToString() : AgNone, blackForest));
            var outsideItem = new Inventory("t1626b", null, 4, 2).AddItem("BeltStrength", 1, 1, 0, 0L, "", false, false);
            var outsideEnv = outsideItem != null ? GearEnvelope.Of(outsideItem) : null;
            // Passes when there is no envelope, or its level differs from the trader's. At level 1
            // the two can't be told apart, so that case passes too.
            Expect(outsideEnv == null || outsideEnv.ItemLevel != blackForest || blackForest <= 1,
                "t1626 the same belt added outside a trade: item level " + (outsideEnv != null ? outsideEnv.ItemLevel.ToString() : AgNone) + " (expected untouched)");
            // Clears the player and the rows, then waits, before the crossbow test changes stats.
            Clear(p);
            Rows();
            t = W(ArenaBumpsMax);
            yield return t;
            // +10 flat piercing on the crossbow reaches the blow and grows in the tooltip
            var arbalest = Give(p, "CrossbowArbalest");
            if (arbalest == null) Expect(false, "t1627 no CrossbowArbalest");
            else
            {
                // Waits for the equip coroutine to finish, then for the stats to settle.
                yield return Wield(p, arbalest, 4f);
                t = W(ArenaBumpsMax);
                yield return t;
                var st0 = Progress.Current?.Stats;
                // The tooltip piercing is read before the change, as the baseline for the tooltip
                // gain.
                var pierce0 = Preview.Typed(arbalest, st0, null).m_pierce;
                var projectile = ProjectileMods.IsProjectileAttack(arbalest.m_shared.m_attack);
                var profile = WeaponAffixes.For(arbalest, projectile, false, null);
                var blow0 = arbalest.GetDamage();
                // The last skill factor is saved and forced to 1 while the flat damage is added,
                // so the blow is compared without skill scaling; the finally restores it.
                var skillFactor = Effects.LastSkillFactor;
                Effects.LastSkillFactor = 1f;
                try { Effects.AddFlatDamage(ref blow0, arbalest.m_shared.m_skillType, projectile, st0, p, profile); }
                finally { Effects.LastSkillFactor = skillFactor; }
                // One flat +10 damage row limited to piercing. A shorter wait is enough before
                // reading again.
                Rows(new[] { new Mod(Stat.DamagePct, 10f) { Form = Form.Flat, Overs = new[] { Subject.Piercing } } });
                t = W(0.4f);
                yield return t;
                var st1 = Progress.Current?.Stats;
                var pierce1 = Preview.Typed(arbalest, st1, null).m_pierce;
                // Reads fresh base damage again, so the only difference from blow0 is the flat
                // bonus added next.
                var blow1 = arbalest.GetDamage();
                Effects.LastSkillFactor = 1f;
                try { Effects.AddFlatDamage(ref blow1, arbalest.m_shared.m_skillType, projectile, st1, p, profile); }
                finally { Effects.LastSkillFactor = skillFactor; }
                var tipGain = pierce1 - pierce0;
                var baseGain = blow1.m_pierce - blow0.m_pierce;
                // The blow must gain 10 ± 0.05 piercing. The tooltip gain may be larger because
                // tooltip increases apply, within 0.95 to 4 times. For example, a base gain of 10
                // allows a tooltip gain from 9.5 to 40.
                Expect(Mathf.Abs(baseGain - 10f) < 0.05f && tipGain >= baseGain * 0.95f && tipGain <= baseGain * 4f,
                    string.Format("t1627 +10 piercing on the crossbow: blow base +{0:0.##} (expected +10), tooltip pierce {1:0.#} -> {2:0.#} (+{3:0.##}, expected the same +10 grown by the tooltip's increases)",
                        baseGain, pierce0, pierce1, tipGain));
            }
            // Clears the crossbow row and the player's items.
            Rows();
            Clear(p);
            // affix pools keep to the weapon's kind; chest armour rolls Steadfast
            LootCatalog.Ensure();
            // Pools are built at several item levels, so a wrong-kind affix that appears at any of
            // them is caught.
            var levels = new[] { 10, 30, 50, 70, 90 };
            var crossbow = Item("CrossbowArbalest");
            var spear = Item("SpearBronze");
            var ironSword = Item("SwordIron");
            if (crossbow == null || spear == null || ironSword == null) Expect(false, "t1602 missing test weapons");
            else
            {
                var crossPool = AffixPool(crossbow, levels);
                var spearPool = AffixPool(spear, levels);
                var swordPool = AffixPool(ironSword, levels);
                var crossWrong = Touching(crossPool, new[] { Subject.Slashing, Subject.Draw });
                var spearWrong = Touching(spearPool, new[] { Subject.Slashing });
                var swordWrong = Touching(swordPool, new[] { Subject.Projectile });
                // Each pool must be non-empty and Touching must find nothing.
                Expect(crossPool.Count > 0 && crossWrong.Length == 0, string.Format("t1602 crossbow pool {0}: slashing/draw affixes [{1}] (expected none)", crossPool.Count, crossWrong));
                Expect(spearPool.Count > 0 && spearWrong.Length == 0, string.Format("t1602 spear pool {0}: slashing affixes [{1}] (expected none)", spearPool.Count, spearWrong));
                Expect(swordPool.Count > 0 && swordWrong.Length == 0, string.Format("t1602 sword pool {0}: projectile affixes [{1}] (expected none)", swordPool.Count, swordWrong));
            }
            foreach (var name in new[] { "ArmorPaddedCuirass", "ArmorIronChest" })
            {
                var chest = Item(name);
                if (chest == null) Line("  t1602 " + name + " missing");
                else
                {
                    // Steadfast affixes are found by the name prefix of any mod's stat.
                    var steadfast = AffixPool(chest, levels)
                        .Where(a => a.Mods.Any(m => m != null && m.Stat.ToString().StartsWith("Steadfast")))
                        .Select(a => a.Id).ToList();
                    // A missing chest is logged but not counted as a failure; an empty Steadfast
                    // list is.
                    Expect(steadfast.Count > 0, string.Format("t1602 {0} pool: Steadfast affixes {1} [{2}] (expected > 0)", name, steadfast.Count, string.Join(AgComma, steadfast.Take(4))));
                }
            }
            // disenchanting uniques pays by their own knobs
            var jewel = Item("PT_Jewel_WhisperOfNiflheim");
            if (jewel == null) Expect(false, "t1601 no unique jewel");
            else
            {
                // Removes the "pt.unid" entry so the returns are worked out on the item without
                // it.
                jewel.m_customData.Remove("pt.unid");
                Disenchant.Returns(jewel, out var azurite, out var divine);
                var level = Disenchant.UniqueLevel(jewel);
                // The level scale grows by one for each step of levels above 1. For example, level
                // 5 with step 2 gives 1 + 4 / 2 = 3. Both the level and the step are floored at 1,
                // so neither can shrink the scale or divide by zero.
                var scale = 1f + (Mathf.Max(1f, level) - 1f) / Mathf.Max(1f, Tunables.Of("disenchant.unique-jewel-level-step"));
                // With a divine knob of 15 and scale 3, the expected divine is round(45) = 45,
                // never less than 1; azurite may reach 0.
                var wantDivine = Mathf.Max(1, Mathf.RoundToInt(Mathf.Max(0f, Tunables.Of("disenchant.unique-jewel-divine")) * scale));
                var wantAzurite = Mathf.Max(0, Mathf.RoundToInt(Mathf.Max(0f, Tunables.Of("disenchant.unique-jewel-azurite")) * scale));
                // Besides matching the knobs, the jewel must be at least unique and return at
                // least 40 divine.
                Expect(Rarity.Of(jewel) >= ItemRarity.Unique && divine == wantDivine && azurite == wantAzurite && divine >= 40,
                    string.Format("t1601 {0} ({1}, level {2}): {3} azurite + {4} divine (expected {5} + {6}: unique-jewel knobs x{7:0.##}, at least 40 divine)",
                        jewel.m_shared.m_name, Rarity.Of(jewel), level, azurite, divine, wantAzurite, wantDivine, scale));
            }
            var belt = Item("PT_BeltHelsTribute");
            if (belt == null) Expect(false, "t1601 no unique belt");
            else
            {
                belt.m_customData.Remove("pt.unid");
                // The belt is raised to unique if needed, so the unique returns are measured.
                if (Rarity.Of(belt) < ItemRarity.Unique) Rarity.Set(belt, ItemRarity.Unique);
                Disenchant.Returns(belt, out var beltAzurite, out var beltDivine);
                // The tunables' edits dictionary is swapped for a copy with the unique multiplier
                // set to 1 and a level step so large that level adds almost nothing. This gives an
                // ordinary return for comparison, and the finally restores the original
                // dictionary.
                var edits = Traverse.Create(typeof(Tunables)).Field("edits");
                var kept = edits.GetValue<Dictionary<string, float>>();
                int plainAzurite, plainDivine;
                try
                {
                    edits.SetValue(new Dictionary<string, float>(kept ?? new Dictionary<string, float>())
                    {
                        ["disenchant.unique-mult"] = 1f,
                        ["disenchant.unique-level-step"] = 1e9f
                    });
                    Disenchant.Returns(belt, out plainAzurite, out plainDivine);
                }
                finally { edits.SetValue(kept); }
                // Divine counts twice azurite in this worth; for example, 10 azurite + 20 divine
                // is worth 50.
                var worth = beltAzurite + beltDivine * 2f;
                // Floored at 1, so an ordinary return of nothing still gives a finite ratio.
                var plainWorth = Mathf.Max(1f, plainAzurite + plainDivine * 2f);
                Expect(Rarity.Of(belt) >= ItemRarity.Unique && worth / plainWorth >= 30f,
                    string.Format("t1601 {0} ({1}): {2} azurite + {3} divine vs ordinary {4} + {5} = x{6:0.#} (expected >= x30, about x40 and more with level)",
                        belt.m_shared.m_name, Rarity.Of(belt), beltAzurite, beltDivine, plainAzurite, plainDivine, worth / plainWorth));
            }
            // the mist clock: gone = collapse start + collapse time
            var started = (long)ZNet.instance.GetTimeSeconds() - 10L;
            var toCollapse = BlightMist.UntilCollapse(started);
            var gone0 = BlightMist.UntilGone(started, 0f);
            var gone1 = BlightMist.UntilGone(started, 1f);
            var goneHalf = BlightMist.UntilGone(started, 0.5f);
            // UntilGone must run from the full remaining time at fraction 0 down to the collapse
            // time at fraction 1, and sit midway at 0.5. For example, collapse 600 s and gone 900
            // s expect 750 s at half.
            Expect(toCollapse > 0f && gone0 > toCollapse + 60f && Mathf.Abs(gone1 - toCollapse) < 1f && Mathf.Abs(goneHalf - (toCollapse + gone0) / 2f) < 1f,
                "t1594 mist clock (bar and map both read UntilGone): to collapse " + BlightMist.Clock(toCollapse) + ", to gone " + BlightMist.Clock(gone0)
                + ", at half collapse " + BlightMist.Clock(goneHalf) + " (expected gone = collapse start + collapse time)");
            // dome participants round trip, and the inside test goes by the ground
            var me = DomeExit.Me;
            // The set holds a fixed id and the local id, so the round trip has two members.
            var ids = new HashSet<long> { 42L, me };
            var joined = DomeExit.Join(ids);
            var parsed = new HashSet<long>();
            DomeExit.Parse(joined, parsed);
            // Radius 10: the point 9.9 across and 30 up must count as inside, because only the
            // ground distance is tested; 10.1 across must count as outside.
            var above = DomeExit.Inside(new Vector3(9.9f, 30f, 0f), Vector3.zero, 10f);
            var beyond = DomeExit.Inside(new Vector3(10.1f, 0f, 0f), Vector3.zero, 10f);
            // Also checks that a list without the local id doesn't report it, that id 0 is never
            // found, and that parsing the joined text rebuilds the exact set.
            Expect(me != 0L && DomeExit.Has(joined, me) && !DomeExit.Has("42,7", me) && !DomeExit.Has(joined, 0L) && parsed.SetEquals(ids) && above && !beyond,
                string.Format("t1597 participants «{0}»: me in {1}, me in «42,7» {2}, round trip {3}, inside by ground (high above the edge) {4}, just outside {5} (expected True, False, True, True, False)",
                    joined, DomeExit.Has(joined, me), DomeExit.Has("42,7", me), parsed.SetEquals(ids), above, beyond));
            // Prints the step result: OK when bad is 0, otherwise the count of problems.
            Line("  review1026a: " + (bad == 0 ? "OK" : bad + " problem(s)"));
            Line("  errors: " + ErrStop());
        }
    }
}
