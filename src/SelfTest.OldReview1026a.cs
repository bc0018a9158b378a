using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using HarmonyLib;
using PassiveTree.Gear;
using PassiveTree.Loot;
using PassiveTree.UI;
using UnityEngine;

namespace PassiveTree
{
    /// <summary>
    /// Checks features that produce no line of their own — which is precisely why they are the
    /// ones that have rotted. Everything is plain data against the game's own structures: a
    /// random check only passes today's luck.
    /// </summary>
    public static partial class SelfTest
    {
        static IEnumerator Run(Player p)
        {
            ErrStart();
            bad = 0; ObjectDB db = ObjectDB.instance;

            // --- item cards (review2739/review1644): a stave-summon row's grants plus the bonuses read off
            // wielding it, or we are describing a staff we are not using by what it would hand over.
            bool was = StarterStaves.VanillaSummons;
            // Vanilla summons are switched off for the tooltip pass and restored in finally, so a
            // throwing probe cannot leave the player's setting changed.
            if (StarterStaves.VanillaSummonsSetting != null) StarterStaves.VanillaSummonsSetting.Value = false;
            try
            {
                string hp = L.Id("ui.item.minion-health", "Minion health");
                string dmg = L.Id("ui.item.minion-damage", "Minion damage");
                string life = L.Id("ui.item.minion-life", "Minion lifetime");
                foreach (string sn in new[] { "PT_StaffBoneCall", "StaffSkeleton" })
                {
                    ItemDrop.ItemData st = Give(sn);
                    if (st == null) { Check(false, "t1622 no " + sn); continue; }
                    List<string> card = ItemTooltip.MainProbe(st);
                    bool rows = card.Any(l => l.StartsWith(hp)) && card.Any(l => l.StartsWith(dmg)) && card.Any(l => l.StartsWith(life));
                    StarterStaves.MinionSheet sheet = StarterStaves.SheetOf(st, Progress.Current?.Stats);
                    // The vanilla skeleton staff only has to show a lifetime; health and damage
                    // are required only of the mod's own staff.
                    bool read = sheet != null && sheet.Life > 0f && (sn == "StaffSkeleton" || sheet.Health > 0f && sheet.Damage > 0f);
                    Check(rows && read, $"t1622 {sn} tooltip: [{string.Join(" | ", card)}], sheet hp {sheet?.Health:0.#} dmg {sheet?.Damage:0.#} life {sheet?.Life:0.#} (expected minion health, damage and lifetime lines)");
                }
            }
            finally
            {
                if (StarterStaves.VanillaSummonsSetting != null) StarterStaves.VanillaSummonsSetting.Value = was;
            }

            // --- attributes (review2686): a +1 scalar against a current multiplier of 1 reads as +1
            // no matter how it is formed — it proved nothing. Strength must grow striking damage by
            // what one Strength point is worth, and the description must measure up to it.
            Rows();
            // The wait lets the cleared rows settle into the live stat set before the baseline is
            // read.
            yield return W(0.3f);

            // land the stat and compare the totals after, against the grants as they stand instead of
            // repeating them here.
            StatSet baseline = Progress.Current?.Stats;
            // Totals are snapshotted in the same order as the grants read later, because the loop
            // indexes this array by position with i.
            float[] before = StatText.AttrGrants.Where(g => g.Item1 == Stat.AttrMight)
                .Select(g => baseline?.Total(g.Item2) ?? 0f).ToArray();

            // Ten points instead of one, so a wrong multiplier cannot hide behind the base
            // multiplier of 1.
            Rows(new Mod(Stat.AttrMight, 10f));
            yield return W(0.3f);

            StatSet set = Progress.Current?.Stats;
            // Markup tags are stripped before matching so a number wrapped in colour tags still
            // counts as present.
            string article = Regex.Replace(Wiki.Find("might")?.Read ?? "", "<.*?>", "");
            int i = 0;
            var grants = StatText.AttrGrants.Where(g => g.Item1 == Stat.AttrMight).ToArray();
            Check(grants.Length > 0, $"t1609 Strength grants per point: {grants.Length} (expected > 0)");
            foreach (var g in grants)
            {
                float gained = (set?.Total(g.Item2) ?? 0f) - before[i++];
                // The first character of the formatted grant is dropped so the article match does
                // not depend on the sign.
                string per = StatText.GrantNumber(g.Item2, g.Item3).Substring(1);
                // The tolerance is 0.0001 plus 1% of the per-point grant. A grant of 0.5 per point
                // must land within 0.0051 of 5 after ten points.
                Check(Mathf.Abs(gained - 10f * g.Item3) < 0.0001f + Mathf.Abs(g.Item3) * 0.01f && article.Contains(per),
                    $"t1609 Strength -> {g.Item2}: +10 points gave {gained:0.#####} (expected {10f * g.Item3:0.#####}), Alt article has «{per}» {article.Contains(per)}");
            }
            Line("    article: " + article.Replace("\n", " "));
            Rows();
            // --- a rarity affix over the rune craft (review2678/review2736): its row must carry the
            // craft's own phrase and never speak of an item.
            {
                string wanted = LegacyModules.Phrase(Stat.RarityPct, Subject.RuneCraft);
                string line = StatText.DescribeMod(new Mod(Stat.RarityPct, 0.2f) { Overs = new[] { Subject.RuneCraft } }) ?? "";
                string lower = line.ToLowerInvariant();
                Check(wanted != null && !lower.Contains("item") && !lower.Contains("предмет") && line.Contains(wanted),
                    "t1604 rune-crafted rarity row: «" + line + "», phrase «" + wanted + "» (expected the phrase, no 'item')");
            }

            // EquipInventoryItems computes the rows first and then replays the game's own pass (review2279).
            // Both halves are checked against the code that would break: the prefix is actually patched
            // onto that method, and calling it on a player not entering the world leaves the passed
            // player's worn placements exactly where they were.
            {
                MethodInfo eq = AccessTools.Method(typeof(Player), "EquipInventoryItems");
                var rec = eq != null ? Harmony.GetPatchInfo(eq) : null;
                bool hooked = rec != null && rec.Prefixes.Any(x => x.PatchMethod.DeclaringType?.Name == "PlaceBeforeWear");
                // The prefix is called directly through reflection. Whether it is hooked is judged
                // separately from the patch info above, so a missing patch and a failing prefix
                // are reported apart.
                MethodInfo prefix = AccessTools.Method(AccessTools.Inner(typeof(EquipRows), "PlaceBeforeWear"), "Prefix");
                var startRow = Traverse.Create(typeof(EquipRows)).Field("start");
                int startBefore = startRow.GetValue<int>();
                // Worn grid positions are recorded in inventory order, so SequenceEqual also
                // catches items that swapped cells.
                List<Vector2i> worn = p.GetInventory().GetAllItems().Where(x => x.m_equipped).Select(x => x.m_gridPos).ToList();
                string err = null; try { prefix?.Invoke(null, new object[] { p }); }
                catch (Exception e) { err = (e.InnerException ?? e).Message; }
                int startAfter = startRow.GetValue<int>();
                List<Vector2i> wornAfter = p.GetInventory().GetAllItems().Where(x => x.m_equipped).Select(x => x.m_gridPos).ToList();
                Check(hooked && prefix != null && err == null && startAfter == startBefore && worn.SequenceEqual(wornAfter),
                    $"t1618 rows placed before EquipInventoryItems: prefix patched {hooked}, called again on the live player: start {startBefore} -> {startAfter}, worn cells kept {worn.SequenceEqual(wornAfter)}, error {err ?? AgNone} (expected True, same, True; a real load is not replayed here)");
            }


            // --- tools must count as tools (review2635). Checked against the catalog instead of a
            // hand-kept list.
            {
                ItemDrop.ItemData tray = Give("Feaster"), sword = Give("SwordIron"), shovel = Give("Shovel");
                List<string> craftOnly = new List<string>();
                foreach (GameObject go in db.m_items)
                {
                    ItemDrop.ItemData.SharedData s = go != null ? go.GetComponent<ItemDrop>()?.m_itemData?.m_shared : null;
                    if (s == null) continue;
                    // An item counts as a tool if it is typed as one or carries build pieces, so
                    // hammers and hoes are covered even when typed otherwise.
                    bool tool = s.m_itemType == ItemDrop.ItemData.ItemType.Tool || s.m_buildPieces != null;
                    if (!tool) continue;
                    ItemDrop.ItemData item = Give(go.name);
                    if (item != null && !State.IsAnyTool(item)) craftOnly.Add(go.name);
                }
                // A game without a Shovel passes this check and is not counted as a failure.
                bool shovelOk = shovel == null || State.IsAnyTool(shovel);
                Check(shovelOk, "t1917 snow shovel is a tool: " + (shovel == null ? "no Shovel in this game" : State.IsAnyTool(shovel).ToString()) + " (expected True)");

                ItemDrop.ItemData blade = Give("SwordMistwalker");
                if (blade != null)
                {
                    bool queen = PassiveTree.Loot.ItemAscension.CanApply("PT_BrandQueen", blade, out string queenWhy);
                    bool punch = RuneActions.CanTarget("PT_RunicPunch", blade);
                    bool frost = RuneActions.CanTarget("PT_EssenceOfFrost", blade);
                    bool justice = queen && punch && frost;
                    Check(justice, $"t1966 Mistwalker takes Queen essence {queen} ({queenWhy ?? "-"}), runic punch {punch}, frost essence {frost} (expected True x3)");
                }

                // ascension (review2838/review3112): a brand raises the armour, and the upgrade recipe
                // that comes back pairs with this item only, never the game's own.
                ItemDrop.ItemData tunic = Give("ArmorLeatherChest");
                if (tunic != null)
                {
                    float armour = tunic.GetArmor(1, 0f);
                    bool tookEntry = PassiveTree.Loot.ItemAscension.Apply("PT_BrandEikthyr", tunic, out string entryWhy);
                    float armourAfter = tunic.GetArmor(1, 0f);
                    bool up = tookEntry && armourAfter > armour;
                    Recipe stamped = PassiveTree.Loot.ItemAscension.UpgradeRecipe(tunic);
                    // A fresh, unascended tunic gives the game's own recipe; the stamped one must
                    // pair only with the ascended item, not with this copy.
                    Recipe real = db.GetRecipe(Give("ArmorLeatherChest"));
                    bool mine = stamped != null && PassiveTree.Loot.ItemAscension.Pairs(stamped, tunic)
                        && (real == null || !PassiveTree.Loot.ItemAscension.Pairs(real, tunic))
                        && !PassiveTree.Loot.ItemAscension.Pairs(stamped, Give("ArmorLeatherChest"));
                    Check(up && mine, $"t1937/t1961 leather tunic ascends {tookEntry} ({entryWhy ?? "-"}): armour {armour:0.#} -> {armourAfter:0.#}, upgrade recipe {stamped?.name ?? AgNone}, pair rule {mine} (expected True, higher, a clone, True)");
                }
                bool were = tray != null && State.IsAnyTool(tray) && sword != null && !State.IsAnyTool(sword) && craftOnly.Count == 0;
                Check(were, $"t1626 tool cells: serving tray (Feaster) {(tray == null ? "missing" : State.IsAnyTool(tray).ToString())}, iron sword {(sword == null ? "missing" : State.IsAnyTool(sword).ToString())}, tools refused [{string.Join(AgComma, craftOnly)}] (expected True, False, none)");

                // the trader side of item level: a purchase carries the target's level, read off the
                // same place the belt reads it (review2599)
                int lvl = Mathf.Max(1, BiomeLevels.Of(Heightmap.Biome.BlackForest));
                Traverse buying = Traverse.Create(typeof(TraderLevel)).Field("buying");
                Inventory shop = new Inventory("t1626", null, 4, 2);
                ItemDrop.ItemData bought = null;
                // The buying level is set only around the purchase and reset to 0 in finally, so
                // the untouched add below, and any later add, sees no trade.
                buying.SetValue(lvl);
                try { bought = shop.AddItem("BeltStrength", 1, 1, 0, 0L, ""); } finally { buying.SetValue(0); }
                GearEnvelope env = bought != null ? GearEnvelope.Of(bought) : null;
                if (LootSystem.Disabled) Line("  t1626 trader level: SKIP, loot system off");
                else Check(env != null && env.ItemLevel == lvl, $"t1626 Megingjord bought from a Black Forest trader: item level {env?.ItemLevel.ToString() ?? AgNone} (expected {lvl})");
                ItemDrop.ItemData untouched = new Inventory("t1626b", null, 4, 2).AddItem("BeltStrength", 1, 1, 0, 0L, "");
                GearEnvelope env2 = untouched != null ? GearEnvelope.Of(untouched) : null;
                // At level 1 an untouched item may hold the same level by default, so the check
                // only fails when lvl is above 1 and matches.
                Check(env2 == null || env2.ItemLevel != lvl || !(lvl > 1), $"t1626 the same belt added outside a trade: item level {(env2 != null ? env2.ItemLevel.ToString() : AgNone)} (expected untouched)");

                Clear(p);
            }
            Rows();
            yield return W(0.3f);

            // projectile-only stats mustn't bend non-projectiles (review2612)
            ItemDrop.ItemData bolts = SelfTest.Give(p, "CrossbowArbalest");
            if (bolts == null) Check(false, "t1627 no CrossbowArbalest");
            else
            {
                yield return Wield(p, bolts);
                yield return W(0.3f);      // StatusEffect.Modify reads a live set, so the granted piercing has to land first, like striking damage above
                StatSet set2 = Progress.Current?.Stats;
                // Both the preview and the blow are measured before and after the flat row, so
                // only the difference is judged and existing affixes cancel out.
                float pierceBefore = Preview.Typed(bolts, set2).m_pierce;
                bool proj = ProjectileMods.IsProjectileAttack(bolts.m_shared.m_attack);
                var manual = WeaponAffixes.For(bolts, proj);
                HitData.DamageTypes blow = bolts.GetDamage();
                // The skill factor is pinned to 1 so the flat gain compares raw points; the old
                // value is restored in finally so live hits keep their own factor.
                float skillWas = Effects.LastSkillFactor; Effects.LastSkillFactor = 1f;
                try { Effects.AddFlatDamage(ref blow, bolts.m_shared.m_skillType, proj, set2, p, manual); }
                finally { Effects.LastSkillFactor = skillWas; }
                Rows(new Mod(Stat.DamagePct, 10f) { Form = Form.Flat, Overs = new[] { Subject.Piercing } });
                yield return W(0.4f);
                StatSet set3 = Progress.Current?.Stats;
                float pierceAfter = Preview.Typed(bolts, set3).m_pierce;
                HitData.DamageTypes blown = bolts.GetDamage();
                // Pinned again because the finally above has already restored the saved factor.
                Effects.LastSkillFactor = 1f;
                try { Effects.AddFlatDamage(ref blown, bolts.m_shared.m_skillType, proj, set3, p, manual); }
                finally { Effects.LastSkillFactor = skillWas; }
                float tooltipGain = pierceAfter - pierceBefore, blowGain = blown.m_pierce - blow.m_pierce;
                // The blow's base must gain exactly the flat +10; the tooltip grows that +10 by its own
                // increases, so its gain lands between the blow's and four times it.
                Check(Mathf.Abs(blowGain - 10f) < 0.05f && tooltipGain >= blowGain * 0.95f && tooltipGain <= blowGain * 4f,
                    $"t1627 +10 piercing on the crossbow: blow base +{blowGain:0.##} (expected +10), tooltip pierce {pierceBefore:0.#} -> {pierceAfter:0.#} (+{tooltipGain:0.##}, expected the same +10 grown by the tooltip's increases)");
            }
            Rows();
            Clear(p);

            // --- loot pools must match the weapon's range (review2399): a crossbow offered stab
            // affixes is the bug's exact shape
            LootCatalog.Ensure();
            int[] levels = { 10, 30, 50, 70, 90 };                      // the tiers a player's roll can describe
            // The pools of every tier are merged, so an affix foreign to the weapon at any tier is
            // caught.
            List<LootCatalog.AffixDef> pri(ItemDrop.ItemData it) => levels.SelectMany(l => LootCatalog.For(it, l.ToString())).ToList();
            ItemDrop.ItemData xbow = Give("CrossbowArbalest"), spear = Give("SpearBronze"), bladeIron = Give("SwordIron");
            if (xbow == null || spear == null || bladeIron == null) Check(false, "t1602 missing test weapons");
            else
            {
                var xb = pri(xbow); var sp = pri(spear); var sw = pri(bladeIron);
                string xbBad = Foreign(xb, Subject.Slashing, Subject.Draw);
                string spBad = Foreign(sp, Subject.Slashing);
                string swBad = Foreign(sw, Subject.Projectile);
                Check(xb.Count > 0 && xbBad.Length == 0, $"t1602 crossbow pool {xb.Count}: slashing/draw affixes [{xbBad}] (expected none)");
                Check(sp.Count > 0 && spBad.Length == 0, $"t1602 spear pool {sp.Count}: slashing affixes [{spBad}] (expected none)");
                Check(sw.Count > 0 && swBad.Length == 0, $"t1602 sword pool {sw.Count}: projectile affixes [{swBad}] (expected none)");
            }

            // chest armour pools must offer Steadfast affixes (review2885/review2816)
            foreach (string armorName in new[] { "ArmorPaddedCuirass", "ArmorIronChest" })
            {
                ItemDrop.ItemData armor = Give(armorName);
                if (armor == null) { Line("  t1602 " + armorName + " missing"); continue; }
                // The match is by the stat's name prefix, so every Steadfast variant counts.
                var sa = pri(armor).Where(a => a.Mods.Any(m => m != null && m.Stat.ToString().StartsWith("Steadfast"))).Select(a => a.Id).ToList();
                Check(sa.Count > 0, $"t1602 {armorName} pool: Steadfast affixes {sa.Count} [{string.Join(AgComma, sa.Take(4))}] (expected > 0)");
            }

            // --- unique disenchant returns (review2323/review3088): a unique jewel returns what its
            // knobs say, and a unique belt far more than the same belt priced as an ordinary item
            ItemDrop.ItemData jewel = Give("PT_Jewel_WhisperOfNiflheim");
            if (jewel == null) Check(false, "t1601 no unique jewel");
            else
            {
                // Removing this key lets the jewel's level and rarity be read before the return is
                // priced.
                jewel.m_customData.Remove("pt.unid");
                Disenchant.Returns(jewel, out int azuriteRet, out int divineRet);
                // the return climbs with the item's own level (review3288)
                int jewelLvl = Disenchant.UniqueLevel(jewel);
                // Level 1 gives a multiplier of 1; with a step of 10, level 21 gives 1 + 20/10 =
                // 3. The step is floored at 1 so a zero or negative knob cannot divide by zero.
                float jewelMult = 1f + (Mathf.Max(1f, jewelLvl) - 1f) / Mathf.Max(1f, Tunables.Of("disenchant.unique-jewel-level-step"));
                // Divine is floored at 1 and azurite at 0, mirroring the rounding the return is
                // expected to use, so a knob of 0 still expects 1 divine.
                int expDiv = Mathf.Max(1, Mathf.RoundToInt(Mathf.Max(0f, Tunables.Of("disenchant.unique-jewel-divine")) * jewelMult));
                int expAzr = Mathf.Max(0, Mathf.RoundToInt(Mathf.Max(0f, Tunables.Of("disenchant.unique-jewel-azurite")) * jewelMult));
                Check((int)Rarity.Of(jewel) >= 3 && divineRet == expDiv && azuriteRet == expAzr && divineRet >= 40,
                    $"t1601 {jewel.m_shared.m_name} ({Rarity.Of(jewel)}, level {jewelLvl}): {azuriteRet} azurite + {divineRet} divine (expected {expAzr} + {expDiv}: unique-jewel knobs x{jewelMult:0.##}, at least 40 divine)");
            }

            ItemDrop.ItemData belt = Give("PT_BeltHelsTribute");
            if (belt == null) Check(false, "t1601 no unique belt");
            else
            {
                belt.m_customData.Remove("pt.unid");
                // Forcing the rarity keeps the ratio meaningful if the given belt came out below
                // unique.
                if ((int)Rarity.Of(belt) < 3) Rarity.Set(belt, ItemRarity.Unique);
                Disenchant.Returns(belt, out int azr, out int div);
                // the same belt priced as an ordinary item: unique multiplier and level step switched off
                // (review3254/review3248)
                Traverse run = Traverse.Create(typeof(Tunables)).Field("edits");
                Dictionary<string, float> present = run.GetValue<Dictionary<string, float>>();
                int ordAzr, ordDiv;
                try
                {
                    // The override dictionary is a copy of the current edits plus two keys, so
                    // every other tunable keeps its live value while the unique multiplier is
                    // neutral and the level step is so large that level adds nothing.
                    run.SetValue(new Dictionary<string, float>(present ?? new Dictionary<string, float>())
                    {
                        ["disenchant.unique-mult"] = 1f, ["disenchant.unique-level-step"] = 1e9f
                    });
                    Disenchant.Returns(belt, out ordAzr, out ordDiv);
                }
                finally { run.SetValue(present); }
                // Divine is weighted twice azurite here, so 10 azurite + 20 divine scores 50; the
                // ordinary price is floored at 1 so a zero return cannot divide by zero.
                float ratio = (azr + div * 2f) / Mathf.Max(1f, ordAzr + ordDiv * 2f);
                Check((int)Rarity.Of(belt) >= 3 && ratio >= 30f, $"t1601 {belt.m_shared.m_name} ({Rarity.Of(belt)}): {azr} azurite + {div} divine vs ordinary {ordAzr} + {ordDiv} = x{ratio:0.#} (expected >= x30, about x40 and more with level)");
            }

            // --- Blight Mist clock (review2676): the bar and the map both read UntilGone, so gone has to
            // be the collapse start plus the collapse time, and halfway through the collapse halfway between.
            long now = (long)ZNet.instance.GetTimeSeconds() - 10L;    // any moment inside the cycle
            float untilCollapse = BlightMist.UntilCollapse(now), untilGone = BlightMist.UntilGone(now, 0f);
            // The second argument is how far the collapse has progressed: 0 means fully gone, 1
            // means at its start.
            float visibleGone = BlightMist.UntilGone(now, 1f), andAHalf = BlightMist.UntilGone(now, 0.5f);
            // A visibility of 1 must equal the collapse start, and 0.5 the midpoint. With collapse
            // in 100 s and gone in 400 s, half collapse must read 250 s, within a second.
            Check(untilCollapse > 0f && untilGone > untilCollapse + 60f && Mathf.Abs(visibleGone - untilCollapse) < 1f && Mathf.Abs(andAHalf - (untilCollapse + untilGone) / 2f) < 1f,
                $"t1594 mist clock (bar and map both read UntilGone): to collapse {BlightMist.Clock(untilCollapse)}, to gone {BlightMist.Clock(untilGone)}, at half collapse {BlightMist.Clock(andAHalf)} (expected gone = collapse start + collapse time)");

            // --- the exit circle must hold every participant (review2677 -> review2711): the ids the lead
            // announces have to survive the round trip, and only the listed ones may count.
            long my = DomeExit.Me;
            // The id 42 is included so the round trip carries more than one id, and the check does
            // not depend on the local id alone.
            var ids = new HashSet<long> { 42, my };
            string joined = DomeExit.Join(ids);
            var back = new HashSet<long>(); DomeExit.Parse(joined, back);
            // «inside» is measured along the ground, so a point high above the edge still counts and one
            // step past it does not (review3029)
            bool onTop = DomeExit.Inside(new Vector3(9.9f, 30f, 0), Vector3.zero, 10f);
            bool edge = DomeExit.Inside(new Vector3(10.1f, 0, 0), Vector3.zero, 10f);
            // Passing 0 must not match, so an unset id never counts as a participant, and a list
            // without my id must not match by substring.
            Check(my != 0 && DomeExit.Has(joined, my) && !DomeExit.Has("42,7", my) && !DomeExit.Has(joined, 0) && back.SetEquals(ids) && onTop && !edge,
                $"t1597 participants «{joined}»: me in {DomeExit.Has(joined, my)}, me in «42,7» {DomeExit.Has("42,7", my)}, round trip {back.SetEquals(ids)}, inside by ground (high above the edge) {onTop}, just outside {edge} (expected True, False, True, True, False)");

            // The problem count is logged once at the end; the error capture is started at the
            // top, so everything logged between is covered.
            Line("  review1026a: " + (bad == 0 ? "OK" : bad + " problem(s)"));
            Line("  errors: " + ErrStop());
        }
    }
}
