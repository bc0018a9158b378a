/*
 * Two coroutines drive the game through its own objects and log what they see. The crafting walk
 * teaches the player every recipe, gives materials, then either spawns a workbench and reports its
 * panel, or opens the inventory craft tab, queues three clubs through the CraftQueue statics,
 * polls the queue, and toggles and scrolls the section grid, taking screenshots between steps and
 * quitting the application at the end. The crossbow test loads catalogue rows, checks their
 * eligibility, weights and tier ranges, equips a rolled crossbow to measure capacity and fire
 * rate, and round-trips a legacy item through inventory save and load. Results feed one check
 * value passed by ref, and the tally is printed at the end.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using PassiveTree.Loot;

namespace PassiveTree {
  public static partial class SelfTest {
        // Closure state of the local checks below, as the decompiler split them out.
        private struct CrossbowAffixes535Scope { public int bad; public System.Random rng; public System.Reflection.MethodInfo materialize; }

        private static void Verify(bool ok, string s, ref CrossbowAffixes535Scope a) { if (!ok) a.bad++; Line("  " + s + (ok ? "" : "  ! FAIL")); }

        // One affix of the definition at the named tier, rolled through the roller's own Materialize
        // with the test's seeded generator and no multiplier.
        private static GearEnvelope.Affix RollAffix(LootCatalog.AffixDef def, string tier, ref CrossbowAffixes535Scope a) =>
            (GearEnvelope.Affix)a.materialize.Invoke(null, new object[] { def, def.Tier(tier), a.rng, 1f });
    // crafting panel walk: screenshots of the craft tab, a queued craft of three
    // clubs, the section toggle and the scrolled grid - or the workbench alone
    private static IEnumerator CraftShots() {
      // With no Out set, screenshots go under the BepInEx config folder with the prefix pov-shot,
      // and each capture appends a suffix such as -craft.png.
      string shot = string.IsNullOrEmpty(Out) ? Path.Combine(Paths.ConfigPath, "pov-shot") : Out;
      yield return Settle();

      Player player = Player.m_localPlayer;
      foreach (Recipe recipe in ObjectDB.instance.m_recipes) {
        // Every enabled recipe with an item is learned, so the recipe list and category counts
        // below cover the whole catalogue rather than what this character happened to know.
        if (recipe != null && recipe.m_item != null && recipe.m_enabled) player.AddKnownRecipe(recipe);
      }
      player.GetInventory().AddItem("Wood", 50, 1, 0, 0L, "", false, false);
      player.GetInventory().AddItem("Stone", 50, 1, 0, 0L, "", false, false);
      yield return new WaitForSecondsRealtime(2f);

      InventoryGui gui = InventoryGui.instance;
      if (Arg == "bench") {
        // The bench goes 2.5 m in front of the player at ground height, rotated to face back
        // toward the player so its interaction side is in view.
        Vector3 pos = player.transform.position + player.transform.forward * 2.5f;
        pos.y = ZoneSystem.instance.GetGroundHeight(pos);
        GameObject bench = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("piece_workbench"), pos, Quaternion.LookRotation(-player.transform.forward));
        yield return new WaitForSecondsRealtime(2f);

        bench.GetComponent<CraftingStation>().Interact(player, false, false);
        yield return new WaitForSecondsRealtime(2f);

        string grid;
        if (gui.m_recipeDecription == null) {
          grid = "?";
        } else {
          // The null-conditional chain yields null when no PT_CraftGrid child exists, and AgNone
          // is logged then; a missing description panel logs "?" instead.
          grid = gui.m_recipeDecription.transform.parent.Find("PT_CraftGrid")?.gameObject.activeSelf.ToString() ?? AgNone;
        }
        // Cast<Transform>() enumerates only the direct children of the recipe list root, and only
        // active category headers are counted.
        int categories = gui.m_recipeListRoot.Cast<Transform>().Count(t => t.name == "PT_CraftCategory" && t.gameObject.activeSelf);
        int visibleRows = gui.m_availableRecipes.Count(x => x.InterfaceElement != null && x.InterfaceElement.activeSelf);
        Say("workbench: station " + (player.GetCurrentCraftingStation() != null ? player.GetCurrentCraftingStation().m_name : AgNone)
          + ", window " + InventoryGui.IsVisible()
          + ", craft tab " + gui.InCraftTab()
          + ", recipes " + gui.m_availableRecipes.Count
          + ", categories " + categories
          + ", grid " + grid
          + ", visible rows " + visibleRows);
        ScreenCapture.CaptureScreenshot(shot + "-bench.png");
        yield return new WaitForSecondsRealtime(2f);

        Say("craft screenshots taken");
        // The bench branch ends the whole application here, so the craft-tab steps below run only
        // when Arg is not "bench".
        Application.Quit();
        yield break;
      }

      gui.Show(null, 1);
      yield return new WaitForSecondsRealtime(2f);

      // OnTabCraftPressed is invoked through Harmony's Traverse, which reaches non-public methods,
      // to switch to the craft tab as a click would.
      Traverse.Create(gui).Method("OnTabCraftPressed").GetValue();
      yield return new WaitForSecondsRealtime(1.5f);

      ScreenCapture.CaptureScreenshot(shot + "-craft.png");
      yield return new WaitForSecondsRealtime(1.5f);

      // FindIndex returns the club's position in m_availableRecipes, and that position is what
      // SetRecipe selects; -1 means no club recipe is listed.
      int index = gui.m_availableRecipes.FindIndex(x => x.Recipe != null && x.Recipe.m_item != null && x.Recipe.m_item.name == "Club");
      if (index < 0) {
        Say("queued craft: no club in recipes");
        Application.Quit();
        yield break;
      }
      gui.SetRecipe(index, false);
      yield return new WaitForSecondsRealtime(1f);

      // Clubs already carried are counted first, so every later report shows only the clubs made
      // by this craft.
      int before = player.GetInventory().CountItems("$item_club", -1, true);
      // want is a static field of CraftQueue, so the reflected write uses a null target; setting
      // it to 3 stands in for choosing an amount of three.
      AccessTools.Field(typeof(PassiveTree.UI.CraftQueue), "want").SetValue(null, 3);
      yield return new WaitForSecondsRealtime(1f);

      ScreenCapture.CaptureScreenshot(shot + "-craft-amount.png");
      yield return new WaitForSecondsRealtime(1f);

      gui.m_craftButton.onClick.Invoke();
      TMP_Text label = gui.m_craftButton.GetComponentInChildren<TMP_Text>();
      FieldInfo left = AccessTools.Field(typeof(PassiveTree.UI.CraftQueue), "left");
      // Twelve polls of 0.25 s log the first 3 s after the click; the stop screenshot is taken on
      // the second poll, 0.5 s in.
      for (int step = 0; step < 12; step++) {
        yield return new WaitForSecondsRealtime(0.25f);
        Say("queued craft: " + (step + 1) * 0.25f
          + " s, button '" + (label != null ? label.text : "?")
          + "', left " + left.GetValue(null)
          + ", timer " + gui.m_craftTimer.ToString("0.00")
          + ", clubs " + (player.GetInventory().CountItems("$item_club", -1, true) - before));
        if (step == 1) ScreenCapture.CaptureScreenshot(shot + "-craft-stop.png");
      }

      float until = Time.realtimeSinceStartup + 30f;
      // Waiting ends when the queue's left count reaches zero and the craft timer has gone
      // negative, or after 30 s of real time, whichever comes first.
      while (Time.realtimeSinceStartup < until && ((int)left.GetValue(null) > 0 || gui.m_craftTimer >= 0f)) {
        yield return new WaitForSecondsRealtime(0.5f);
      }
      yield return new WaitForSecondsRealtime(1f);

      Say("queued craft: clubs made " + (player.GetInventory().CountItems("$item_club", -1, true) - before)
        + " of 3, button '" + (label != null ? label.text : "?") + "»");
      ScreenCapture.CaptureScreenshot(shot + "-craft-done.png");
      yield return new WaitForSecondsRealtime(2f);

      // Passing false to GetComponentsInChildren skips inactive objects, so only section buttons
      // currently shown are found.
      List<Button> sections = gui.transform.GetComponentsInChildren<Button>(false).Where(b => b.name == "PT_CraftSection").ToList();
      Say("sections: " + sections.Count + " - " + string.Join(" | ", sections.Select(b => b.GetComponent<TMP_Text>().text)));
      if (sections.Count > 0) {
        sections[0].onClick.Invoke();
        yield return new WaitForSecondsRealtime(1f);

        string collapsed;
        // The collapse state is read from the player's custom data under pov.craft.collapsed, and
        // "-" is logged when that key is absent.
        Say("collapsed: " + (player.m_customData.TryGetValue("pov.craft.collapsed", out collapsed) ? collapsed : "-"));
        ScreenCapture.CaptureScreenshot(shot + "-craft-collapsed.png");
        yield return new WaitForSecondsRealtime(1.5f);

        ScrollRect scroll = gui.transform.GetComponentsInChildren<ScrollRect>(false).FirstOrDefault(x => x.name == "PT_CraftGrid");
        if (scroll != null) {
          // A vertical normalized position of 0 scrolls the grid to its bottom before the scrolled
          // screenshot.
          scroll.verticalNormalizedPosition = 0f;
          yield return new WaitForSecondsRealtime(1f);
        }
        ScreenCapture.CaptureScreenshot(shot + "-craft-scrolled.png");
        yield return new WaitForSecondsRealtime(1.5f);

        // The buttons are looked up again before the second click on the first section, which
        // undoes the earlier toggle.
        sections = gui.transform.GetComponentsInChildren<Button>(false).Where(b => b.name == "PT_CraftSection").ToList();
        if (sections.Count > 0) sections[0].onClick.Invoke();
        yield return new WaitForSecondsRealtime(1f);
      }

      Say("craft screenshots taken");
      Application.Quit();
    }

    // crossbow fire rate, extra bolts and bolt chance rows, the quiver rows, and
    // the legacy definitions kept for items saved before them
    private static IEnumerator CrossbowAffixes535Step(Player p) {
      yield return W(10f);
      // Polling stops once a local player exists and is out of the intro and not teleporting, or
      // after 600 tries; the null check below catches a player that never appeared.
      for (int tries = 0; tries < 600 && (Player.m_localPlayer == null || Player.m_localPlayer.InIntro() || Player.m_localPlayer.IsTeleporting()); tries++) {
        yield return W(0.1f);
      }
      p = Player.m_localPlayer;
      if (p == null) throw new InvalidOperationException("Test player did not finish spawning");

      // All checks write into this one value by ref, so its bad count covers the whole test.
      CrossbowAffixes535Scope check = default(CrossbowAffixes535Scope);
      ErrStart();
      check.bad = 0;
      Clear(p);
      Rows(Array.Empty<Mod>());
      // Ghost mode is turned off again at the end of the test.
      p.SetGodMode(true);
      p.SetGhostMode(true);
      ItemDrop.ItemData crossbow = GiveRaw(p, "CrossbowArbalest");
      ItemDrop.ItemData bow = GiveRaw(p, "BowHuntsman");
      ItemDrop.ItemData sword = GiveRaw(p, "SwordIron");
      // A fixed seed gives the same System.Random sequence on every run, so rolls made from
      // check.rng repeat.
      check.rng = new System.Random(5351027);
      // Materialize is fetched through AccessTools, which also finds non-public methods, and kept
      // on the check value.
      check.materialize = AccessTools.Method(typeof(LootRoller), "Materialize");

      LootCatalog.AffixDef fireRate = LootCatalog.Find("weapon.crossbow-fire-rate");
      LootCatalog.AffixDef extraBolts = LootCatalog.Find("tree.extrabolts.w");
      LootCatalog.AffixDef boltChance = LootCatalog.Find("weapon.crossbow-extra-projectile-chance");
      LootCatalog.AffixDef sharedChance = LootCatalog.Find("weapon.extra-projectile-chance");
      Verify(fireRate != null && extraBolts != null && boltChance != null, "all three crossbow affix definitions load from real catalogue", ref check);
      // The later checks dereference all three rows, so the test stops here if any failed to load.
      if (fireRate == null || extraBolts == null || boltChance == null) {
        Clear(p);
        Rows(Array.Empty<Mod>());
        p.SetGhostMode(false);
        Line("  crossbow-affixes535: " + (check.bad == 0 ? "OK" : check.bad + " problem(s)"));
        Line("  errors: " + ErrStop());
        yield break;
      }
      foreach (LootCatalog.AffixDef def in new LootCatalog.AffixDef[] { fireRate, extraBolts, boltChance }) {
        // Each row must fit the crossbow at item level 150 and fit neither the bow nor the sword.
        Verify(def.Fits(ItemTags.Of(crossbow), 150) && !def.Fits(ItemTags.Of(bow), 150) && !def.Fits(ItemTags.Of(sword), 150), def.Id + ": eligible on crossbows only", ref check);
      }

      ItemDrop.ItemData quiver = GiveRaw(p, "PoV_QuiverLeather");
      LootCatalog.AffixDef drawReload = LootCatalog.Find("quiver.draw-reload");
      LootCatalog.AffixDef quiverFireRate = LootCatalog.Find("quiver.weapon.crossbow-fire-rate");
      LootCatalog.AffixDef reloadSpeed = drawReload;
      Verify(quiver != null && drawReload != null && quiverFireRate != null && reloadSpeed != null, "quiver reload speed and fire rate rows load from the catalogue", ref check);
      if (quiver != null && drawReload != null && quiverFireRate != null && reloadSpeed != null) {
        foreach (LootCatalog.AffixDef def in new LootCatalog.AffixDef[] { drawReload, quiverFireRate, reloadSpeed }) {
          Verify(def.Fits(ItemTags.Of(quiver), 150) && !def.Fits(ItemTags.Of(crossbow), 150) && !def.Fits(ItemTags.Of(bow), 150), def.Id + ": eligible on quivers only", ref check);
        }
        // The quiver's combined row must carry exactly two mods, draw speed first and reload speed
        // second.
        Verify(quiverFireRate.Mods[0].Stat == Stat.FireRatePct && drawReload.Mods.Count == 2 && drawReload.Mods[0].Stat == Stat.DrawSpeedPct && drawReload.Mods[1].Stat == Stat.ReloadSpeedPct, "the quiver's draw and reload row carries both mechanics", ref check);
        foreach (string id in new string[] { "quiver.tree.drawspeedpct.w", "quiver.tree.reloadspeedpct.w" }) {
          LootCatalog.AffixDef legacyRow = LootCatalog.Find(id);
          // The old quiver rows must still be found so saved items resolve, but with Generation
          // off.
          Verify(legacyRow != null && !legacyRow.Generation, id + ": kept for saved quivers, no longer rolls", ref check);
        }
        StatSet quiverStats = new StatSet();
        quiverStats.AddAll(new Mod[] { Quivers.ForAmmo(new Mod(Stat.FireRatePct, 0.2f, false) { Form = Form.Inc }) });
        // The fire rate with one quiver mod of 0.2 increased is divided by the fire rate with no
        // stats, and that ratio is compared with ArenaFlat.
        Verify(Mathf.Abs(CrossbowMagazine.FireRate(crossbow, quiverStats) / CrossbowMagazine.FireRate(crossbow, new StatSet()) - ArenaFlat) < 0.0001f, "a quiver's 20% fire rate row speeds the crossbow up by 20%", ref check);
      }

      LootCatalog.AffixDef reloadTree = LootCatalog.Find("tree.reloadspeedpct.w");
      Verify(fireRate.Weight == 250f && reloadTree != null && reloadTree.Weight == 250f && extraBolts.Weight == 100f && reloadTree.Fits(ItemTags.Of(crossbow), 150), "crossbow fire rate and reload speed weigh 250, extra bolts 100", ref check);
      Verify(sharedChance.Fits(ItemTags.Of(bow), 150) && !sharedChance.Fits(ItemTags.Of(crossbow), 150), "shared bow/staff chance cannot also roll on new crossbows", ref check);
      foreach (LootCatalog.TierDef bowTier in sharedChance.Tiers) {
        LootCatalog.TierDef crossbowTier = boltChance.Tier(bowTier.Id);
        // Each bow tier is matched to the crossbow tier with the same id; for example, a bow tier
        // of 10 to 14 in steps of 1 must appear as 20 to 28 in steps of 2.
        Verify(crossbowTier != null && crossbowTier.Min == bowTier.Min * 2f && crossbowTier.Max == bowTier.Max * 2f && crossbowTier.Step == bowTier.Step * 2f, "crossbow chance exactly twice bow range and step at " + bowTier.Id, ref check);
      }

      // The second argument 1 picks the definitions whose rolls read back with Rev 1 in the save
      // round-trip below.
      LootCatalog.AffixDef legacyBolts = LootCatalog.Find("tree.extrabolts.w", 1);
      LootCatalog.AffixDef legacyChance = LootCatalog.Find("weapon.extra-projectile-chance", 1);
      Verify(legacyBolts != null && legacyBolts.Tier("T5").Min == 2f && legacyBolts.Tier("T5").Max == 2f && legacyBolts.Mods[0].Stat == Stat.ExtraBolts, "legacy +2 bolts definition preserved exactly", ref check);
      // Catalogue tiers hold whole percentages, 23 to 28, while the rolled mod values checked
      // later are fractions, 0.23 to 0.28.
      Verify(legacyChance != null && legacyChance.Tier("T5").Min == 23f && legacyChance.Tier("T5").Max == 28f && legacyChance.Fits(ItemTags.Of(crossbow), 150), "legacy crossbow chance retains old recipe/ranges", ref check);

      GearEnvelope envelope = new GearEnvelope { ItemLevel = 150, Guid = "crossbow-535" };
      envelope.Affixes.Add(RollAffix(fireRate, "T5", ref check));
      envelope.Affixes.Add(RollAffix(extraBolts, "T5", ref check));
      envelope.Affixes.Add(RollAffix(boltChance, "T5", ref check));
      // Write stores the envelope on the item under the pt.gear custom data key, which is read
      // back directly further down.
      envelope.Write(crossbow);
      yield return Wield(p, crossbow, 4f);
      yield return W(ArenaBumpsMax);

      StatSet stats = new StatSet();
      GearEvaluator.AddStats(stats, p);
      float fireRoll = envelope.Affixes[0].Mods[0].Value;
      float boltRoll = envelope.Affixes[1].Mods[0].Value;
      float chanceRoll = envelope.Affixes[2].Mods[0].Value;
      float overflow;
      // Passed false, Capacity returns the guaranteed bolt count and puts the fractional chance of
      // an extra bolt into overflow without rolling it.
      int capacity = CrossbowMagazine.Capacity(crossbow, stats, false, out overflow);
      float baseRate = CrossbowMagazine.FireRate(crossbow, new StatSet());
      float rate = CrossbowMagazine.FireRate(crossbow, stats);
      // A T5 roll of 7 extra bolts must give a capacity of 8, one base bolt plus 7, with the
      // chance roll returned untouched as overflow.
      Verify(boltRoll >= 6f && boltRoll <= 8f && capacity == 1 + (int)boltRoll && Mathf.Abs(overflow - chanceRoll) < 0.0001f, string.Format("equipped T5 rolls: +{0} bolts -> {1} guaranteed, overflow chance {2:P0}", boltRoll, capacity, overflow), ref check);
      // A fire roll of 0.25 must make the equipped rate exactly 1.25 times the rate with no stats.
      Verify(fireRoll >= 0.23f && fireRoll <= 0.28f && Mathf.Abs(rate / baseRate - (1f + fireRoll)) < 0.0001f, string.Format("equipped fire rate changes loaded-shot interval: {0:0.000} -> {1:0.000} shots/s", baseRate, rate), ref check);
      Verify(ProjectileMods.Of(stats, Stat.AdditionalProjectileChance, WeaponKind.Bows) == 0f, "crossbow chance affix does not add bow projectile chance", ref check);

      float chance;
      float least = 9999f;
      float most = 0f;
      // Passed true, Capacity rolls the overflow chance; over 200 rolls the lowest result must
      // equal the guaranteed capacity and the highest must be one bolt more.
      for (int roll = 0; roll < 200; roll++) {
        int bolts = CrossbowMagazine.Capacity(crossbow, stats, true, out chance);
        least = Mathf.Min(least, bolts);
        most = Mathf.Max(most, bolts);
      }
      Verify(least == capacity && most == capacity + 1, "native capacity rolls give base magazine or exactly one extra bolt", ref check);

      StatSet overflowing = new StatSet();
      // A flat 2.5 chance limited to crossbows splits into two guaranteed extra bolts and a 50%
      // chance of a third: 1 + 2 = 3 at least, 4 at most.
      overflowing.AddAll(new Mod[] { new Mod(Stat.AdditionalProjectileChance, 2.5f, false) { Form = Form.Flat, Overs = new Subject[] { Subject.Crossbows } } });
      least = 9999f;
      most = 0f;
      for (int roll = 0; roll < 200; roll++) {
        int bolts = CrossbowMagazine.Capacity(crossbow, overflowing, true, out chance);
        least = Mathf.Min(least, bolts);
        most = Mathf.Max(most, bolts);
      }
      Verify(least == 3f && most == 4f, "250% overflowing chance guarantees two extra bolts plus chance of a third", ref check);

      new GearEnvelope {
        ItemLevel = 150,
        Guid = "legacy-crossbow",
        Affixes = { RollAffix(legacyBolts, "T5", ref check), RollAffix(legacyChance, "T5", ref check) }
      }.Write(crossbow);
      // The stored string is kept so the reloaded copy can be compared with it character for
      // character.
      string saved = crossbow.m_customData["pt.gear"];
      Inventory legacy = new Inventory("legacy", null, 8, 4);
      // A clone goes into a separate inventory, so the item read back can only have come through
      // serialization.
      legacy.AddItem(crossbow.Clone());
      ZPackage package = new ZPackage();
      legacy.Save(package);
      Inventory restored = new Inventory("restored", null, 8, 4);
      // The package's bytes are wrapped in a new ZPackage, so loading reads the saved bytes rather
      // than the writer's live state.
      restored.Load(new ZPackage(package.GetArray()));
      ItemDrop.ItemData reloaded = restored.GetAllItems()[0];
      GearEnvelope readBack = GearEnvelope.Of(reloaded);
      // The legacy bolt tier has equal bounds, so its value must be exactly 2; the legacy chance
      // only needs to stay inside its range.
      Verify(reloaded.m_customData["pt.gear"] == saved
        && readBack.Affixes[0].Rev == 1 && readBack.Affixes[0].Mods[0].Value == 2f
        && readBack.Affixes[1].Rev == 1 && readBack.Affixes[1].Mods[0].Value >= 0.23f && readBack.Affixes[1].Mods[0].Value <= 0.28f,
        "legacy item inventory save/load preserves byte-identical rolls and revisions", ref check);

      Clear(p);
      Rows(Array.Empty<Mod>());
      p.SetGhostMode(false);
      Line("  crossbow-affixes535: " + (check.bad == 0 ? "OK" : check.bad + " problem(s)"));
      // ErrStart at the top and ErrStop here bracket the test, and whatever ErrStop returns is
      // logged beside the problem count.
      Line("  errors: " + ErrStop());
    }
  }
}
