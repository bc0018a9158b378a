/*
 * Two test coroutines drive the live game and report what they see. CraftQueueShots teaches
 * recipes and then takes one of two routes. With Arg "bench" it places a workbench and reports the
 * crafting station state. Otherwise it opens the craft tab, queues three clubs through
 * CraftQueue's private static fields, logs progress and takes screenshots before quitting.
 * CrossbowAffixes waits for the local player, checks the crossbow affix definitions from
 * LootCatalog against equipped stats, and round-trips a legacy-affix crossbow through inventory
 * save and load. Its checks share one ahl value passed by ref, and st.bad decides the final
 * summary.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using Jotunn.Entities;
using Jotunn.Managers;
using TMPro;
using PassiveTree.Loot;
using UiFX = PassiveTree.UI.FX;
using PassiveTree.UI;
using static PassiveTree.SelfTest;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        // Closure state of the local checks below, as the decompiler split them out.
        private struct ahl { public int bad; public System.Random rng; public System.Reflection.MethodInfo materialize; }
        /// <summary>
        /// The shot prefix names every screenshot, and Arg picks between the bench route and the
        /// craft-queue route; each route ends by calling Application.Quit.
        /// </summary>
        private static IEnumerator CraftQueueShots()
        {
            // When Out is empty, the prefix points into the BepInEx config folder; suffixes such
            // as "-craft.png" are appended to it, so this is a file-name prefix, not a directory.
            var shot = string.IsNullOrEmpty(Out) ? Path.Combine(BepInEx.Paths.ConfigPath, "pov-shot") : Out;
            yield return Settle();
            var p = Player.m_localPlayer;
            // Every enabled recipe that has an item is taught, and 50 Wood and 50 Stone are added
            // as crafting materials.
            foreach (var r in ObjectDB.instance.m_recipes)
                if (r != null && r.m_item != null && r.m_enabled) p.AddKnownRecipe(r);
            p.GetInventory().AddItem("Wood", 50, 1, 0, 0, "", false);
            p.GetInventory().AddItem("Stone", 50, 1, 0, 0, "", false);
            yield return new WaitForSecondsRealtime(2);
            var iv = InventoryGui.instance;

            if (Arg == "bench")
            {
                // The workbench goes 2.5 units ahead of the player, snapped to ground height and
                // rotated to face back toward the player.
                var at = p.transform.position + p.transform.forward * 2.5f;
                at.y = ZoneSystem.instance.GetGroundHeight(at);
                var _ = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("piece_workbench"), at,
                    Quaternion.LookRotation(-p.transform.forward));
                yield return new WaitForSecondsRealtime(2);
                // Interacting opens the station UI, and the surrounding two-second waits give the
                // UI time to build before anything is counted.
                _.GetComponent<CraftingStation>().Interact(p, false, false);
                yield return new WaitForSecondsRealtime(2);
                // The report gives the station name (or a fallback), window visibility, whether
                // the craft tab is active, the recipe count, the number of active PT_CraftCategory
                // entries, whether a PT_CraftGrid beside the description is active, and the number
                // of recipe rows whose element is active.
                Say("верстак: станция " + (p.GetCurrentCraftingStation() != null
                    ? p.GetCurrentCraftingStation().m_name : "нет")
                    + ", окно " + InventoryGui.IsVisible()
                    + ", вкладка крафта " + iv.InCraftTab()
                    + ", рецептов " + iv.m_availableRecipes.Count
                    + ", категорий " + iv.m_recipeListRoot.Cast<Transform>().Count(t =>
                        t.name == "PT_CraftCategory" && t.gameObject.activeSelf)
                    + ", сетка " + (iv.m_recipeDecription == null ? "?" :
                        iv.m_recipeDecription.transform.parent.Find("PT_CraftGrid")?.gameObject.activeSelf.ToString() ?? "нет")
                    + ", видимых строк " + iv.m_availableRecipes.Count(x =>
                        x.InterfaceElement != null && x.InterfaceElement.activeSelf));
                ScreenCapture.CaptureScreenshot(shot + "-bench.png");
                yield return new WaitForSecondsRealtime(2);
                Say("снимки крафта сделаны");
                Application.Quit();
                yield break;
            }
            // Without a bench, the inventory opens with no container, and the private
            // OnTabCraftPressed is invoked through Traverse to switch to the craft tab.
            iv.Show(null);
            yield return new WaitForSecondsRealtime(2);
            Traverse.Create(iv).Method("OnTabCraftPressed").GetValue();
            yield return new WaitForSecondsRealtime(1.5f);
            ScreenCapture.CaptureScreenshot(shot + "-craft.png");

            yield return new WaitForSecondsRealtime(1.5f);
            // The Club recipe is found by item prefab name; if it is missing, the run reports this
            // and quits, because every later queue step depends on it.
            int idx = iv.m_availableRecipes.FindIndex(
                x => x.Recipe != null && x.Recipe.m_item != null && x.Recipe.m_item.name == "Club");
            if (idx < 0) { Say("крафт очередью: дубины в рецептах нет"); Application.Quit(); yield break; }
            iv.SetRecipe(idx, false);
            yield return new WaitForSecondsRealtime(1);
            // The club count is taken before crafting so that later reports show only the clubs
            // gained.
            int clubBefore = p.GetInventory().CountItems("$item_club");
            // A null target sets CraftQueue's static "want" field, requesting three crafts before
            // the amount screenshot.
            AccessTools.Field(typeof(CraftQueue), "want").SetValue(null, 3);
            yield return new WaitForSecondsRealtime(1);

            ScreenCapture.CaptureScreenshot(shot + "-craft-amount.png");
            yield return new WaitForSecondsRealtime(1);
            // After the craft button is clicked, the loop samples 12 times at 0.25 s (3 s in
            // total), logging button text, CraftQueue's static "left", the craft timer and clubs
            // gained; the second sample, at 0.5 s, also takes a screenshot.
            iv.m_craftButton.onClick.Invoke();
            var btn = iv.m_craftButton.GetComponentInChildren<TMP_Text>();
            var left = AccessTools.Field(typeof(CraftQueue), "left");
            for (int i = 0; i < 12; i++)
            {
                yield return new WaitForSecondsRealtime(0.25f);
                Say("крафт очередью: " + ((i + 1) * 0.25f) + " с, кнопка «" + (btn != null ? btn.text : "?")
                    + "», осталось " + left.GetValue(null) + ", таймер " + iv.m_craftTimer.ToString("0.00")
                    + ", дубин " + (p.GetInventory().CountItems("$item_club") - clubBefore));
                if (i == 1) ScreenCapture.CaptureScreenshot(shot + "-craft-stop.png");
            }
            // wait for the queue to finish
            var end = Time.realtimeSinceStartup + 30;
            // The loop polls every 0.5 s while items are left or the craft timer is non-negative,
            // but gives up after 30 realtime seconds so a stuck queue cannot hang the run.
            while (Time.realtimeSinceStartup < end && ((int)left.GetValue(null) > 0 || iv.m_craftTimer >= 0))
                yield return new WaitForSecondsRealtime(0.5f);
            yield return new WaitForSecondsRealtime(1);
            Say("крафт очередью: дубин сделано " + (p.GetInventory().CountItems("$item_club") - clubBefore)
                + " из 3, кнопка «" + (btn != null ? btn.text : "?") + "»");
            ScreenCapture.CaptureScreenshot(shot + "-craft-done.png");

            yield return new WaitForSecondsRealtime(2);
            // Only active buttons named PT_CraftSection count, and each label is read from a
            // TMP_Text on the button itself.
            var sections = iv.GetComponentsInChildren<Button>(false).Where(b => b.name == "PT_CraftSection").ToList();
            Say("разделы: " + sections.Count + " - " + string.Join(" | ", sections.Select(b => b.GetComponent<TMP_Text>().text)));
            if (sections.Count > 0)
            {
                // Clicking the first section and then reading "pov.craft.collapsed" from the
                // player's custom data shows what the click stored.
                sections[0].onClick.Invoke();
                yield return new WaitForSecondsRealtime(1);
                Say("свёрнуто: " + (p.m_customData.TryGetValue("pov.craft.collapsed", out var uj) ? uj : "-"));
                ScreenCapture.CaptureScreenshot(shot + "-craft-collapsed.png");
                yield return new WaitForSecondsRealtime(1.5f);

                var rows = iv.GetComponentsInChildren<ScrollRect>(false)
                    .FirstOrDefault(x => x.name == "PT_CraftGrid");
                if (rows != null)
                {
                    // A verticalNormalizedPosition of 0 scrolls the ScrollRect to its bottom
                    // before the scrolled screenshot.
                    rows.verticalNormalizedPosition = 0;
                    yield return new WaitForSecondsRealtime(1);
                }
                ScreenCapture.CaptureScreenshot(shot + "-craft-scrolled.png");
                yield return new WaitForSecondsRealtime(1.5f);
                // The sections are looked up again instead of reused, because the buttons may have
                // been rebuilt after the earlier click.
                sections = iv.GetComponentsInChildren<Button>(false).Where(b => b.name == "PT_CraftSection").ToList();
                if (sections.Count > 0) sections[0].onClick.Invoke();
                yield return new WaitForSecondsRealtime(1);
            }

            Say("снимки крафта сделаны");
            Application.Quit();
        }

        /// <summary>
        /// The incoming p is replaced by Player.m_localPlayer once spawning settles.
        /// </summary>
        private static IEnumerator CrossbowAffixes(Player p)
        {
            yield return W(10);
            // The loop polls up to 600 times at 0.1 s, roughly a minute, until a local player
            // exists and is neither in the intro nor teleporting; if no player appears, it throws.
            for (int wait = 0; wait < 600 && (Player.m_localPlayer == null || Player.m_localPlayer.InIntro() || Player.m_localPlayer.IsTeleporting()); wait++)
                yield return W(0.1f);
            p = Player.m_localPlayer;
            if (p == null) throw new InvalidOperationException("Test player did not finish spawning");
            ErrStart();
            var st = default(ahl);
            st.bad = 0;
            Clear(p);
            Rows(Array.Empty<Mod>());
            // God and ghost mode are switched on; ghost mode is switched off again at the end.
            p.SetGodMode(true);
            p.SetGhostMode(true);
            var crossbow = GiveRaw(p, "CrossbowArbalest");
            var bow = GiveRaw(p, "BowHuntsman");
            var sword = GiveRaw(p, "SwordIron");
            // A fixed seed keeps the generator's sequence the same between runs, and Materialize
            // is looked up through reflection because it is not public.
            st.rng = new System.Random(5351027);
            st.materialize = AccessTools.Method(typeof(LootRoller), "Materialize");
            var fireRate = LootCatalog.Find("weapon.crossbow-fire-rate");
            var bolts = LootCatalog.Find("tree.extrabolts.w");
            var chance = LootCatalog.Find("weapon.crossbow-extra-projectile-chance");
            var bowChance = LootCatalog.Find("weapon.extra-projectile-chance");
            fqj(fireRate != null && bolts != null && chance != null, "all three crossbow affix definitions load from real catalogue", ref st);
            // If any crossbow definition is missing, the coroutine stops here, so no summary line
            // or error count is printed.
            if (fireRate == null || bolts == null || chance == null) yield break;
            // Each crossbow affix must fit the crossbow at item level 150 but neither the bow nor
            // the sword.
            foreach (var def in new[] { fireRate, bolts, chance })
                fqj(def.Fits(ItemTags.Of(crossbow), 150) && !def.Fits(ItemTags.Of(bow), 150) && !def.Fits(ItemTags.Of(sword), 150),
                    def.Id + ": eligible on crossbows only", ref st);
            fqj(bowChance.Fits(ItemTags.Of(bow), 150) && !bowChance.Fits(ItemTags.Of(crossbow), 150),
                "shared bow/staff chance cannot also roll on new crossbows", ref st);
            // Each bow-chance tier must have a crossbow tier with the same id and exactly double
            // its values; for example, a bow tier of 10–14 with step 1 requires 20–28 with step 2.
            foreach (var tier in bowChance.Tiers)
            {
                var own = chance.Tier(tier.Id);
                fqj(own != null && own.Min == tier.Min * 2 && own.Max == tier.Max * 2 && own.Step == tier.Step * 2,
                    "crossbow chance exactly twice bow range and step at " + tier.Id, ref st);
            }
            // The extra argument 1 selects older definitions, and the round-trip check later
            // expects Rev 1 on the affixes they produce.
            var legacyBolts = LootCatalog.Find("tree.extrabolts.w", 1);
            var legacyChance = LootCatalog.Find("weapon.extra-projectile-chance", 1);
            // The legacy bolts T4 must be exactly 2 ExtraBolts, and the legacy chance T4 must be
            // 23–28 and still fit crossbows.
            fqj(legacyBolts != null && legacyBolts.Tier("T4").Min == 2 && legacyBolts.Tier("T4").Max == 2 && legacyBolts.Mods[0].Stat == Stat.ExtraBolts,
                "legacy +2 bolts definition preserved exactly", ref st);
            fqj(legacyChance != null && legacyChance.Tier("T4").Min == 23 && legacyChance.Tier("T4").Max == 28 && legacyChance.Fits(ItemTags.Of(crossbow), 150),
                "legacy crossbow chance retains old recipe/ranges", ref st);
            // An item-level-150 envelope carrying T4 fire rate, bolts and chance is written onto
            // the crossbow and then wielded, so that GearEvaluator sees it.
            var env = new GearEnvelope { ItemLevel = 150, Guid = "crossbow-535" };
            env.Affixes.Add(fqk(fireRate, "T4", ref st));
            env.Affixes.Add(fqk(bolts, "T4", ref st));
            env.Affixes.Add(fqk(chance, "T4", ref st));
            env.Write(crossbow);
            yield return Wield(p, crossbow, 4);
            yield return W(0.3f);

            var stats = new StatSet();
            GearEvaluator.AddStats(stats, p);
            // The affix order in env fixes these indexes: 0 is fire rate, 1 is bolts and 2 is
            // chance.
            float rate = env.Affixes[0].Mods[0].Value;
            float extra = env.Affixes[1].Mods[0].Value;
            float overflow = env.Affixes[2].Mods[0].Value;
            float spill;
            // Without rolling, Capacity returns the guaranteed count and outputs the leftover
            // chance; for example, +7 bolts must give 8, and spill must equal the chance roll.
            int cap = CrossbowMagazine.Capacity(crossbow, stats, false, out spill);
            float baseRate = CrossbowMagazine.FireRate(crossbow, new StatSet());
            float gearRate = CrossbowMagazine.FireRate(crossbow, stats);
            fqj(extra >= 6 && extra <= 8 && cap == 1 + (int)extra && Mathf.Abs(spill - overflow) < 0.0001f,
                string.Format("equipped T1 rolls: +{0} bolts -> {1} guaranteed, overflow chance {2:P0}", extra, cap, spill), ref st);
            // The geared rate divided by the base rate must equal 1 + rate; for example, a 0.25
            // roll requires a ratio of 1.25.
            fqj(rate >= 0.23f && rate <= 0.28f && Mathf.Abs(gearRate / baseRate - (1 + rate)) < 0.0001f,
                string.Format("equipped fire rate changes loaded-shot interval: {0:0.000} -> {1:0.000} shots/s", baseRate, gearRate), ref st);
            fqj(ProjectileMods.Of(stats, Stat.AdditionalProjectileChance, WeaponKind.Bows) == 0,
                "crossbow chance affix does not add bow projectile chance", ref st);

            float ignored;
            float lo = 9999, hi = 0;
            // Over 200 rolled capacities, both the guaranteed count and exactly one more must
            // appear.
            for (int i = 0; i < 200; i++)
            {
                int n = CrossbowMagazine.Capacity(crossbow, stats, true, out ignored);
                lo = Mathf.Min(lo, n);
                hi = Mathf.Max(hi, n);
            }
            fqj(lo == cap && hi == cap + 1, "native capacity rolls give base magazine or exactly one extra bolt", ref st);

            var forced = new StatSet();
            // A flat 2.5 chance limited to crossbows means 250%: two extra bolts are guaranteed
            // and the remaining 0.5 adds a third half the time, so a base of 1 yields 3 or 4.
            forced.AddAll(new[] { new Mod(Stat.AdditionalProjectileChance, 2.5f, false) { Form = Form.Flat, Overs = new[] { Subject.Crossbows } } });
            lo = 9999;
            hi = 0;
            for (int i = 0; i < 200; i++)
            {
                int n = CrossbowMagazine.Capacity(crossbow, forced, true, out ignored);
                lo = Mathf.Min(lo, n);
                hi = Mathf.Max(hi, n);
            }
            fqj(lo == 3 && hi == 4, "250% overflowing chance guarantees two extra bolts plus chance of a third", ref st);

            new GearEnvelope
            {
                ItemLevel = 150,
                Guid = "legacy-crossbow",
                Affixes = { fqk(legacyBolts, "T4", ref st), fqk(legacyChance, "T4", ref st) }
            }.Write(crossbow);
            // The serialized "pt.gear" string is kept so that the reloaded item can be compared
            // with it exactly.
            var saved = crossbow.m_customData["pt.gear"];
            // A clone goes through Inventory.Save into a ZPackage and is loaded from its byte
            // array into a fresh inventory, so the check covers serialization and not an object
            // copy.
            var legacy = new Inventory("legacy", null, 8, 4);
            legacy.AddItem(crossbow.Clone());
            var pkg = new ZPackage();
            legacy.Save(pkg);
            var restored = new Inventory("restored", null, 8, 4);
            restored.Load(new ZPackage(pkg.GetArray()));
            var item = restored.GetAllItems()[0];
            var back = GearEnvelope.Of(item);
            // The string must match exactly, and the reloaded affixes must be Rev 1, with bolts
            // exactly 2 and chance within 23–28.
            fqj(item.m_customData["pt.gear"] == saved && back.Affixes[0].Rev == 1 && back.Affixes[0].Mods[0].Value == 2
                && back.Affixes[1].Rev == 1 && back.Affixes[1].Mods[0].Value >= 0.23f && back.Affixes[1].Mods[0].Value <= 0.28f,
                "legacy item inventory save/load preserves byte-identical rolls and revisions", ref st);

            Clear(p);
            Rows(Array.Empty<Mod>());
            p.SetGhostMode(false);
            // The summary prints OK when st.bad is zero and the problem count otherwise, followed
            // by the errors that ErrStop reports.
            Line("  crossbow-affixes535: " + (st.bad == 0 ? "OK" : st.bad + " problem(s)"));
            Line("  errors: " + ErrStop());
        }
    }
}
