/*
 * Two self-test coroutines each run a sequence of checks against the player's inventory and the
 * game's item data, yielding between stages so that stat rows and item changes take effect before
 * anything is read. The first checks item tags and weapon kinds for non-weapons and named weapons.
 * It also checks which technique and effect gems a hotbar of non-weapons or a lone sword makes
 * suitable, and it logs creature attack items and gem search hits. The second checks stack sizes
 * with the cells option on and off, seed mapping and sowing, an inventory save and reload, pie
 * tooltip numbers, flat spirit damage, and staff durability and damage. Options changed for a
 * check are saved first and restored afterward, and each step ends with a summary line of its
 * failure count and logged errors.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using PassiveTree.Gems;
using UnityEngine;
namespace PassiveTree {
    public static partial class SelfTest {
        /// <summary>
        /// Resets acBad so the closing summary counts only this step's failures, and clears the
        /// rows so no stat mod sways the tags.
        /// </summary>
        private static IEnumerator ItemTags1208Step(Player p) {
            ErrStart();
            acBad = 0;
            Clear(p);
            Rows(Array.Empty<Mod>());
            yield return W(ArenaBumpsMax);
            // TagsOf is looked up by name through reflection and wrapped in a local function, so
            // later calls read like direct ones.
            var tagsOf = AccessTools.Method(typeof(PassiveTree.UI.ItemTooltip), "TagsOf");
            string TagsOf(ItemDrop.ItemData it) => (string)tagsOf.Invoke(null, new object[] { it });
            // Adds one cast-spell gem from the mod's own catalog to the non-weapon list; if there
            // is none, its null id is skipped by the loop.
            var anyCast = GemCatalog.All.FirstOrDefault(g => g.IsCastSpell && g.ImportedSkill == null);
            // Every listed item must have neither the Sword nor the Melee tag and must have weapon
            // kind None; an item the game lacks is only logged.
            foreach (var n in new[] { "ArmorBronzeChest", "HelmetLeather", "CapeDeerHide", Rings.All[0].Id,
                                      "PoV_QuiverLeather", "Wood", "Resin", "CookedMeat",
                                      "TrophyDeer", "ArrowWood", "PT_GemUncutEffect", "PT_GemUncutSupport",
                                      anyCast?.PrefabId, "BeltStrength" }) {
                if (n == null) continue;
                var it = FindItem(n);
                if (it == null) { Line("    (no item " + n + ")"); continue; }
                var tags = TagsOf(it);
                var km = WeaponAffixes.For(it, false, false).Kind;
                Ac(!Has(tags, "Sword") && !Has(tags, "Melee") && km == WeaponKind.None,
                    n + " (" + it.m_shared.m_itemType + ", skill " + it.m_shared.m_skillType + "): tags «" + tags + "», kind " + km);
            }
            // A missing item fails, because the item must exist. A present one passes only with
            // the wanted tag and none of the forbidden ones; for example, Torch needs Melee and
            // must lack Sword.
            void ExpectTags(string name, string tag, params string[] not) {
                var it = FindItem(name);
                var tags = it != null ? TagsOf(it) : "";
                Ac(it != null && Has(tags, tag) && !not.Any(x => Has(tags, x)),
                    name + ": tags «" + tags + "» (expected «" + tag + "»" + (not.Length > 0 ? ", none of " + string.Join(AgComma, not) : "") + ")");
            }
            ExpectTags("SwordBronze", "Sword");
            ExpectTags("SwordBronze", "Melee");
            ExpectTags("BowFineWood", "Bow", "Sword", "Melee");
            ExpectTags("StaffFireball", "Staff", "Sword", "Melee");
            ExpectTags("AxeBronze", "Axe", "Sword");
            ExpectTags("Torch", "Melee", "Sword");

            // Tools, a bomb, a shield and bare hands are only logged, not judged, to show what
            // tags and kind they get.
            foreach (var n in new[] { "Hammer", "Hoe", "Cultivator", "FishingRod", "PickaxeAntler", "BombOoze", "ShieldWood", "PlayerUnarmed" }) {
                var it = FindItem(n);
                if (it != null) Line(string.Format("    {0} ({1}, skill {2}): tags «{3}», kind {4}",
                    n, it.m_shared.m_itemType, it.m_shared.m_skillType, TagsOf(it), WeaponAffixes.For(it, false, false).Kind));
            }
            // Tallies attack-capable items carried by non-player humanoid prefabs, keyed by item
            // type and skill type. If two creatures carry the same club, that key shows x2; the
            // sorted dictionary keeps the log order stable.
            var creatureSkills = new SortedDictionary<string, int>();
            foreach (var pre in ZNetScene.instance.m_prefabs) {
                var ch = pre != null ? pre.GetComponent<Humanoid>() : null;
                if (ch == null || ch is Player) continue;
                foreach (var def in new[] { ch.m_defaultItems, ch.m_randomWeapon })
                    if (def != null) foreach (var d in def) {
                        var sh = d != null ? d.GetComponent<ItemDrop>()?.m_itemData?.m_shared : null;
                        if (sh?.m_attack == null) continue;
                        var k = sh.m_itemType + "/" + sh.m_skillType;
                        creatureSkills[k] = creatureSkills.TryGetValue(k, out var n0) ? n0 + 1 : 1;
                    }
            }
            Line("    creature attack items: " + string.Join(AgComma, creatureSkills.Select(kv => kv.Key + " x" + kv.Value)));
            var inv = p.GetInventory();
            // Gives the item and moves its whole stack to column slot of the first row if it
            // landed elsewhere; if nothing was given, nothing moves.
            void ToHotbar(string name, int slot) {
                var it = Give(p, name);
                if (it != null && it.m_gridPos.x != slot) inv.MoveItemToThis(inv, it, it.m_stack, slot, 0);
            }
            // Fills hotbar slots 0 to 5 with six non-weapons in list order.
            var hotItems = new[] { "Wood", "Resin", "CookedMeat", Rings.All[0].Id, "PoV_QuiverLeather", "ArmorBronzeChest" };
            for (int slot = 0; slot < hotItems.Length; slot++)
                ToHotbar(hotItems[slot], slot);
            var hot = GemSuit.Hotbar(p);
            var board = new List<GemDef>();
            // Only the catalog's own technique and effect gems are judged; imported skills are
            // left out.
            var sGems = GemCatalog.All.Where(g => (g.Role == Role.Technique || g.Role == Role.Effect) && g.ImportedSkill == null).ToList();
            // The baseline set of gems suitable with an empty board, reached through the string
            // overload.
            var bare = new HashSet<string>(sGems.Where(g => GemGrants.Suitable(board, "", g.ToString())).Select(g => g.Id));
            // Gems the real hotbar suits beyond the baseline. The check passes only if there are
            // none, so non-weapons add no gems; the message shows at most 25 of them.
            var withGear = sGems.Where(g => GemGrants.Suitable(board, hot).Contains(g) && !bare.Contains(g.Id)).Select(g => g.Id).ToList();
            Ac(withGear.Count == 0, string.Format("a hotbar of {0} non-weapons ({1}) suits {2} skill gems beyond empty hands' {3} ({4}): {5}",
                hot.Count, string.Join(AgComma, hot.Select(x => x.m_dropPrefab?.name)), withGear.Count, bare.Count,
                string.Join(AgComma, bare), string.Join(AgComma, withGear.Take(25))));
            // Starts again from an empty inventory, then puts a bronze sword alone in slot 0.
            Clear(p);
            yield return W(0.1f);
            ToHotbar("SwordBronze", 0);
            hot = GemSuit.Hotbar(p);
            var swordGems = sGems.Where(g => GemGrants.Suitable(board, hot).Contains(g)).ToList();
            Line(string.Format("    a sword alone suits {0} of {1} skill gems: {2}", swordGems.Count, sGems.Count, string.Join(AgComma, swordGems.Select(g => g.Id))));
            // A technique counts as a bow technique when its kind words are non-empty and every
            // '+'-separated word is Bows or Crossbows. So "Bows+Crossbows" counts and
            // "Swords+Bows" does not.
            var bowGems = swordGems.Where(g => g.Role == Role.Technique && GemGrants.KindWords(g).Split('+').All(k => k == "Bows" || k == "Crossbows") && GemGrants.KindWords(g).Length > 0).Select(g => g.Id).ToList();
            // An effect gem counts as a staff spell when StaffSpells.Of returns a value for it.
            var staffGems = swordGems.Where(g => g.Role == Role.Effect && StaffSpells.Of(g) != null).Select(g => g.Id).ToList();
            Ac(bowGems.Count == 0 && staffGems.Count == 0, "a sword's Suitable has no bow techniques (" + string.Join(AgComma, bowGems) + ") and no staff spells (" + string.Join(AgComma, staffGems) + ")");
            // The sword must make at least one technique whose kind words include Swords suitable.
            Ac(swordGems.Any(g => g.Role == Role.Technique && GemGrants.KindWords(g).Contains("Swords")), "a sword's Suitable has the sword techniques");
            // If HayOf cannot be found, the search log is skipped. Otherwise a gem is a hit only
            // when its haystack contains every word of the query, and up to 40 hit ids are logged
            // without any pass or fail.
            var hay = AccessTools.Method(typeof(GemCutWindow), "HayOf");
            if (hay != null) foreach (var q in new[] { "sword", "меч", "melee" }) {
                var needle = GemCutWindow.Words(q);
                var hit = sGems.Where(g => { var h = (string)hay.Invoke(null, new object[] { g }); return needle.All(n => h.Contains(n)); })
                                       .Select(g => g.Id).ToList();
                Line(string.Format("    search «{0}»: {1} of {2}: {3}", q, hit.Count, sGems.Count, string.Join(AgComma, hit.Take(40))));
            }
            // Empties the inventory and rows so the next step starts clean.
            Clear(p);
            Rows(Array.Empty<Mod>());
            yield return W(0.1f);
            Line("  itemtags1208: " + (acBad == 0 ? "OK" : acBad + " FAIL(s)") + "; errors: " + ErrStop());
        }

        /// <summary>
        /// Counts failures in a local counter instead of acBad.
        /// </summary>
        private static IEnumerator Items1024Step(Player p) {
            ErrStart();
            int bad = 0;
            var db = ObjectDB.instance;

            // Saves the cells option and turns it on, then adds the bars and stone cells rows so
            // the opened stack sizes can be read.
            var cellsOn = Plugin.ResourceCells.Value;
            Plugin.ResourceCells.Value = true;
            Rows(new[] { new Mod(Stat.CellsBars, 1f), new Mod(Stat.CellsStone, 1f) });
            yield return W(ArenaFlat);
            // A missing item becomes -1, which fails the comparisons; a missing Copper, for
            // example, fails "> 30". The legacy Flametal size is only reported.
            int stackCopper = FindShared("Copper", ref bad)?.m_maxStackSize ?? -1;
            int stackFlame = FindShared("FlametalNew", ref bad)?.m_maxStackSize ?? -1;
            int stackFlameOld = FindShared("Flametal", ref bad)?.m_maxStackSize ?? -1;
            int stackOre = FindShared("CopperOre", ref bad)?.m_maxStackSize ?? -1;
            int stackOreNew = FindShared("FlametalOreNew", ref bad)?.m_maxStackSize ?? -1;
            Check(stackFlame == stackCopper && stackCopper > 30, $"t1566 bars box open: Copper {stackCopper}, Flametal bar (FlametalNew) {stackFlame}, legacy Flametal {stackFlameOld} (expected FlametalNew = Copper > 30)", ref bad);
            Check(stackOreNew == stackOre, $"t1566 ore box: CopperOre {stackOre}, FlametalOreNew {stackOreNew} (expected equal)", ref bad);
            // The option is still on here, so FlametalNew shrinking back to 30 or less comes from
            // dropping the rows alone.
            Rows(Array.Empty<Mod>());
            yield return W(ArenaFlat);
            int stackFlameOff = FindShared("FlametalNew", ref bad)?.m_maxStackSize ?? -1;
            Check(stackFlameOff <= 30, $"t1566 bars box closed: FlametalNew back to {stackFlameOff} (expected vanilla <= 30)", ref bad);
            // Restores the option as the player had it.
            Plugin.ResourceCells.Value = cellsOn;

            // Vineberry must map to the game's own seed and Raspberry to the mod's seed.
            var vbSeed = CraftItems.SeedFor("Vineberry");
            Check(vbSeed != null && vbSeed.name == "VineberrySeeds",
                "t1570 seed for Vineberry: " + (vbSeed != null ? vbSeed.name : AgNone) + " (expected VineberrySeeds, the game's own)", ref bad);
            var rbSeed = CraftItems.SeedFor("Raspberry");
            Check(rbSeed != null && rbSeed.name == "PT_SeedRaspberry",
                "t1570 seed for Raspberry: " + (rbSeed != null ? rbSeed.name : AgNone) + " (expected PT_SeedRaspberry, the game has none)", ref bad);
            // Turns wild sowing on and syncs, waits a frame, then expects a mod sapling for
            // raspberry only; the old value is restored and synced afterward.
            var wildOn = Plugin.WildSowingEnabled.Value;
            Plugin.WildSowingEnabled.Value = true; WildSowing.Sync();
            yield return null;
            var vbSap = HasOwnSapling("Vineberry");
            var rbSap = HasOwnSapling("Raspberry");
            Check(!vbSap && rbSap,
                $"t1570 cultivator: our vineberry sapling {vbSap}, our raspberry sapling {rbSap} (expected False, True)", ref bad);
            Plugin.WildSowingEnabled.Value = wildOn; WildSowing.Sync();

            // Saves seven PT_SeedVineberry into a package and rewinds it to position 0 so Load
            // reads from the start. After loading into a fresh 4x2 inventory, the first item must
            // be VineberrySeeds x7.
            var t70 = new Inventory("t1570", null, 4, 2);
            t70.AddItem("PT_SeedVineberry", 7, 1, 0, 0L, "", false, false);
            var majikData = new ZPackage();
            t70.Save(majikData); majikData.SetPos(0);
            var t70b = new Inventory("t1570b", null, 4, 2);
            t70b.Load(majikData);
            var t70it = t70b.GetAllItems().FirstOrDefault();
            Check(t70it != null && t70it.m_dropPrefab != null && t70it.m_dropPrefab.name == "VineberrySeeds" && t70it.m_stack == 7,
                $"t1570 saved PT_SeedVineberry x7 loads as {(t70it?.m_dropPrefab != null ? t70it.m_dropPrefab.name : "nothing")} x{t70it?.m_stack} (expected VineberrySeeds x7)", ref bad);

            Clear(p);
            yield return W(0.2f);
            // Uncooked pies must show no tooltip numbers; a missing pie or a null probe fails.
            foreach (var n in new[] { "PiquantPieUncooked", "RoastedCrustPieUncooked" }) {
                var u = Give(p, n);
                var pie = u != null ? PassiveTree.UI.ItemTooltip.MainProbe(u) : null;
                Check(pie != null && pie.Count == 0, $"t1587 {n} tooltip numbers: [{(pie != null ? string.Join(" | ", pie) : "-")}] (expected none)", ref bad);
            }
            // Piquant Pie must give more health than stamina and Roasted Crust Pie the reverse,
            // each showing exactly two numbers.
            var pPie = Give(p, "PiquantPie");
            var pSp = Give(p, "RoastedCrustPie");
            Check(pPie != null && pSp != null
                && pPie.m_shared.m_food > pPie.m_shared.m_foodStamina
                && pSp.m_shared.m_foodStamina > pSp.m_shared.m_food
                && PassiveTree.UI.ItemTooltip.MainProbe(pPie).Count == 2 && PassiveTree.UI.ItemTooltip.MainProbe(pSp).Count == 2,
                $"t1587 cooked: Piquant [{FoodNumbers(pPie)}], Roasted Crust [{FoodNumbers(pSp)}] (expected health-heavy and stamina-heavy, two numbers each)", ref bad);

            Clear(p);
            // Applies a single flat DamagePct row over Spirit, worth GbClear, and waits for it to
            // take effect.
            Rows(new[] { new Mod(Stat.DamagePct, GbClear) { Form = Form.Flat, Overs = new[] { Subject.Spirit } } });
            yield return W(0.4f);
            // Both hits are ranged ElementalMagic hits by the player. The empty probe hit must
            // stay at 0 total, so a healing hit gets no spirit added, while the 10-fire hit must
            // gain spirit.
            var probeHit = new HitData(); probeHit.m_ranged = true; probeHit.SetAttacker(p);
            p.GetSEMan().ModifyAttack(Skills.SkillType.ElementalMagic, ref probeHit);
            var fireHit = new HitData(); fireHit.m_damage.m_fire = 10f; fireHit.m_ranged = true; fireHit.SetAttacker(p);
            p.GetSEMan().ModifyAttack(Skills.SkillType.ElementalMagic, ref fireHit);
            Check(probeHit.m_damage.GetTotalDamage() <= 0f && fireHit.m_damage.m_spirit > 0f,
                $"t1588 +12 spirit damage: zero-damage hit (heal) total {probeHit.m_damage.GetTotalDamage():0.##}, fire hit spirit {fireHit.m_damage.m_spirit:0.##} (expected 0 and > 0)", ref bad);
            // Removes the row before reading the staffs' shared data.
            Rows(Array.Empty<Mod>());
            // Each staff needs at least 200 base durability and 50 per level; a missing staff is
            // logged as a failure and skipped.
            foreach (var sn in new[] { "PT_StaffSpark", "PT_StaffKindling", "PT_StaffCinder", "PT_StaffStorm" }) {
                var s = FindShared(sn, ref bad);
                if (s == null) { Check(false, $"t1579 {sn} missing", ref bad); continue; }
                Check(s.m_maxDurability >= 200f && s.m_durabilityPerLevel >= 50f, $"t1579 {sn}: durability {s.m_maxDurability} +{s.m_durabilityPerLevel}/level, base damage {s.m_damages.GetTotalDamage():0.#} (expected 200 +50)", ref bad);
            }
            // Compares exact floats: Spark must deal 8 fire plus 6 blunt, and Kindling must total
            // 13.
            var spark = FindShared("PT_StaffSpark", ref bad);
            var kIndling = FindShared("PT_StaffKindling", ref bad);
            Check(spark != null && kIndling != null && spark.m_damages.m_fire == 8f && spark.m_damages.m_blunt == 6f && kIndling.m_damages.GetTotalDamage() == 13f,
                $"t1579 spark {spark?.m_damages.m_fire}+{spark?.m_damages.m_blunt}, kindling total {kIndling?.m_damages.GetTotalDamage()} (expected 8+6, 13)", ref bad);

            // ErrStop pairs with the ErrStart at the top, so errors are reported on their own line
            // after the problem count.
            Line("  items1024: " + (bad == 0 ? "OK" : bad + " problem(s)"));
            Line("  errors: " + ErrStop());
        }
    }
}
