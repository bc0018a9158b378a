/*
 * Runs in-game checks as coroutines that record each pass or fail through Ac, which counts
 * failures in acBad, and report through Line. Each step resets acBad and starts error capture with
 * ErrStart, yields through its sub-checks in a fixed order, then prints one summary line built
 * from acBad and ErrStop, so ErrStart must come before the matching ErrStop. Helper methods build
 * test data such as mod rows, chests and shrine lookups, deal and undo damage, and aim the player.
 * B6Count tallies watched items across the bag, chests and nearby drops, and B6Record reads what a
 * chest's saved record holds.
 */
using PassiveTree.Gear;
using PassiveTree.Loot;
using PassiveTree.RunicCraft;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace PassiveTree
{
  public static partial class SelfTest
  {
    /// <summary>
    /// Returns the shrine records whose uid field equals uid. The iterative query is called again
    /// with the same list and index until it returns true, so the list gathers every batch; null,
    /// invalid or other-uid records are filtered out only afterwards.
    /// </summary>
    static List<ZDO> ShrineRecords(string uid)
    {
      var all = new List<ZDO>();
      int index = 0;
      while (!ZDOMan.instance.GetAllZDOsWithPrefabIterative("PT_BlightShrine", all, ref index)) { }
      return all.Where(z => z != null && z.IsValid() && z.GetString(BlightMist.UidKey, "") == uid).ToList();
    }

    static void FaceTo(Player p, Vector3 at, float down = 0.15f)
    {
      // Zeroing y keeps the body rotation level even when the target is above or below the player.
      Vector3 d = at - p.transform.position; d.y = 0;
      // Within 0.1 m horizontally (sqrMagnitude under 0.01) the direction is too short for
      // LookRotation, so the player faces world forward instead.
      if (d.sqrMagnitude < 1e-2f) d = Vector3.forward;
      p.transform.rotation = Quaternion.LookRotation(d);
      // A little below the horizon, still dead ahead.
      p.SetLookDir(d.normalized + Vector3.down * down);
    }

    /// <summary>
    /// Deals lightning damage from the local player and stores the health lost in lightningLost.
    /// Health is read again only after a 0.2 s wait so that the damage has landed. Only a positive
    /// loss is healed: at 100 before and 85 after, lightningLost is 15 and 15 is healed.
    /// </summary>
    static IEnumerator Lightning(Character c, float amount)
    {
      float before = c.GetHealth();
      var d = new HitData { m_point = c.GetCenterPoint(), m_dir = Vector3.forward };
      d.m_damage.m_lightning = amount;
      d.SetAttacker(Player.m_localPlayer);
      c.Damage(d);
      yield return W(0.2f);
      lightningLost = before - c.GetHealth();
      if (lightningLost > 0f) c.Heal(lightningLost, false); // the bar goes back whole
    }

    // Brands: each boss's brand ascends an axe to its boss's biome, and its essence
    // adds one boss property to a magic or rare axe.
    static IEnumerator Brands1105Step(Player p)
    {
      ErrStart();
      acBad = 0;
      Clear(p);
      yield return W(0.1f);
      // One row per boss, giving its brand, its essence and the biome the brand ascends an axe to;
      // the last two bosses share a target biome.
      var pairs = new (string boss, string brand, string essence, Heightmap.Biome axeBiome)[]
      {
        ("Eikthyr",       "PT_BrandEikthyr",  "PT_EssenceOfEikthyr",   Heightmap.Biome.BlackForest),
        ("gd_king",       "PT_BrandElder",    "PT_EssenceOfTheElder",  Heightmap.Biome.Swamp),
        ("Bonemass",      "PT_BrandBonemass", "PT_EssenceOfBonemass",  Heightmap.Biome.Mountain),
        ("Dragon",        "PT_BrandModer",    "PT_EssenceOfModer",     Heightmap.Biome.Plains),
        ("GoblinKing",    "PT_BrandYagluth",  "PT_EssenceOfYagluth",   Heightmap.Biome.Mistlands),
        ("SeekerQueen",   "PT_BrandQueen",    "PT_EssenceOfTheQueen",  Heightmap.Biome.AshLands),
        ("Fader",         "PT_BrandFader",    "PT_EssenceOfFader",     Heightmap.Biome.DeepNorth),
        ("FrozenKing_p3", "PT_BrandKall",     "PT_EssenceOfKall",      Heightmap.Biome.DeepNorth),
      };
      // The table must hold exactly eight keys, one per row above, so an extra or a missing brand
      // fails here.
      Ac(ItemAscension.Targets.Count == 8, $"ascension table: {ItemAscension.Targets.Count} keys");
      // The catalog is built before its tables are searched below.
      LootCatalog.Ensure();
      foreach (var pr in pairs)
      {
        // If the key is missing, t is the enum default, and the message shows that value.
        Ac(ItemAscension.Targets.TryGetValue(pr.brand, out var t) && t == pr.axeBiome, $"{pr.brand} -> {t} (want {pr.axeBiome})");
        var brandItem = Give(p, pr.brand);
        Ac(brandItem != null && brandItem.m_shared.m_icons != null && brandItem.m_shared.m_icons.Length > 0 && brandItem.m_shared.m_icons[0] != null, $"{pr.brand}: item with icon «{brandItem?.m_shared?.m_name}»");
        Ac(brandItem != null && !string.IsNullOrEmpty(Runes.ActionOf(brandItem)) && !string.IsNullOrEmpty(PassiveTree.UI.ItemTooltip.UseHintOf(brandItem))
          && Loot.RuneActions.Targets(pr.brand), $"{pr.brand}: action «{(brandItem != null ? Runes.ActionOf(brandItem) : null)}», use hint, right-click target");
        var essence = Give(p, pr.essence);
        Ac(essence != null && !ItemAscension.Is(pr.essence) && Runes.ActionOf(essence) != null
          && PassiveTree.UI.ItemTooltip.UseHintOf(essence) != null
          && Loot.RuneActions.Targets(pr.essence), $"{pr.essence}: adds one boss property and shows its target hint");
        // Takes the first table that lists the brand. It must drop for this boss at a chance of
        // 0.25, within 0.001.
        var essenceTable = LootCatalog.Tables.Find(x => x.Entries.Exists(e => e.Id == pr.brand));
        Ac(essenceTable != null && essenceTable.Creatures.Contains(pr.boss) && Mathf.Abs(essenceTable.Chance - 0.25f) < 1e-3f,
          $"{pr.brand}: table {essenceTable?.Id} on {(essenceTable != null ? string.Join(",", essenceTable.Creatures) : "-")} at {essenceTable?.Chance}");
      }
      // None of these creatures may own any table with an entry whose id starts with PT_Brand.
      foreach (var extra in new[] { "PT_Rungard", "PT_Morgrim", "PT_MistMother", "PoV_HallsBoss_Geirrhafa" })
        Ac(!LootCatalog.Tables.Exists(t => t.Creatures.Contains(extra) && t.Entries.Exists(e => e.Id.StartsWith("PT_Brand"))),
          $"{extra}: no brand table");
      var axe = Give(p, "AxeFlint");
      // A brand is applied only if the axe was given; otherwise applied stays false and the next
      // check fails.
      bool applied = axe != null && ItemAscension.Apply("PT_BrandEikthyr", axe, out _);
      Ac(applied && ItemAscension.Of(axe)?.Biome == Heightmap.Biome.BlackForest, $"Brand of the First Storm ascends a flint axe: {applied} -> {ItemAscension.Of(axe)?.Biome}");
      string refused = null;
      // The same axe, already ascended, must refuse a second brand; refused carries the refusal
      // text into the message.
      Ac(axe != null && !ItemAscension.CanApply("PT_BrandElder", axe, out refused), $"a second brand refused: «{refused}»");
      // A fresh axe at its default rarity must not accept a boss essence.
      var rareAxe = Give(p, "AxeFlint");
      Ac(rareAxe != null && !RuneActions.CanTarget("PT_EssenceOfEikthyr", rareAxe), "boss essence requires a magic or rare axe");
      if (rareAxe != null)
      {
        Rarity.Set(rareAxe, ItemRarity.Rare);
        // Making the axe rare and writing an envelope at item level 130 gives the essences affix
        // data to work on.
        var eEnv = new GearEnvelope(); eEnv.Guid = Guid.NewGuid().ToString("N"); eEnv.ItemLevel = 130; eEnv.Origin = "selftest"; eEnv.Write(rareAxe);
        // A fixed seed makes both essence rolls repeat identically from run to run.
        var rng = new System.Random(7103); // deterministic
        bool oneOk = BossEssences.Apply("PT_EssenceOfEikthyr", rareAxe, rng, out _);
        // The encoding after the first essence is kept so that a change made by the second can be
        // detected.
        var after = GearEnvelope.Of(rareAxe).Encode();
        bool twoOk = BossEssences.Apply("PT_EssenceOfTheElder", rareAxe, rng, out _);
        var set = GearEnvelope.Of(rareAxe).Affixes;
        // Exactly one affix must remain, and it must come from the second essence: the second
        // replaced the first rather than adding to it.
        Ac(oneOk && twoOk && set.Count == 1 && set[0].Definition?.BossEssence == "PT_EssenceOfTheElder" && GearEnvelope.Of(rareAxe).Encode() != after,
          "a second essence replaces the first one's property (one boss row, the Elder's)");
        // The rune removes the row; greatText is then reused as the out target of the next apply.
        RuneActions.Apply("PT_GreatRuneOfOblivion", rareAxe, out _, out string greatText);
        Ac(BossEssences.Apply("PT_EssenceOfTheElder", rareAxe, rng, out greatText), "after removing the row another boss essence applies");
      }
      // The bag is cleared and a short wait follows before the summary is printed.
      Clear(p);
      yield return W(0.1f);
      Line("  brands1105: " + (acBad == 0 ? "OK" : acBad + " FAIL(s)") + "; errors: " + ErrStop());
    }
    // The dressed name keeps the font the plate arrived with: a throwaway plate
    // switched to a second font must draw its name effect from that font's atlas.
    static IEnumerator Bugs1NameFont()
    {
      // Everything the check creates hangs under this overlay root, so one Destroy cleans up on
      // every exit path.
      var root = new GameObject("PoV_Bugs1Name", typeof(Canvas), typeof(RectTransform));
      root.GetComponent<Canvas>().renderMode = RenderMode.ScreenSpaceOverlay;
      var placard = Badges.HudPreview(root.transform, "Allfather", new[] { "allfather" }, "allfather");
      var label = placard != null ? placard.transform.Find("Name")?.GetComponent<TMPro.TextMeshProUGUI>() : null;
      if (label == null) { Line("  t2099: no player plate here - skipped"); UnityEngine.Object.Destroy(root); yield break; }
      // Picks any loaded font other than the label's whose atlas texture differs from the label's
      // current one, so a matching texture afterwards can only come from the new font.
      var other = Resources.FindObjectsOfTypeAll<TMPro.TMP_FontAsset>().FirstOrDefault(f => f != null
        && f != label.font && f.material != null && f.material.mainTexture != null
        && f.material.mainTexture != label.fontSharedMaterial.mainTexture);
      if (other == null) { Line("  t2099: no second font loaded - skipped"); UnityEngine.Object.Destroy(root); yield break; }
      label.font = other;
      Badges.TestDress(label, "allfather");
      // Waits one frame so that the restyled material is in place before it is read.
      yield return null;
      // The material must be the name-effect material and must sample the new font's atlas.
      Ac(label.fontSharedMaterial.name.StartsWith("PoV NameFX") && label.fontSharedMaterial.mainTexture == other.material.mainTexture,
        $"t2099: font swapped to {other.name} - the name effect draws from its atlas {label.fontSharedMaterial.mainTexture == other.material.mainTexture} ({label.fontSharedMaterial.name})");
      UnityEngine.Object.Destroy(root);
    }

    // Counts the watched items in the player's bag, the given chests and the drops nearby.
    static Dictionary<string, int> B6Count(Player p, params Container[] chests)
    {
      // Totals the stack sizes for each watched name; a name with nothing found never appears as a
      // key.
      var d = new Dictionary<string, int>();
      void Add(ItemDrop.ItemData it)
      {
        if (it == null) return;
        // The drop prefab's name is preferred, and the shared display name is used when no prefab
        // is attached.
        string key = it.m_dropPrefab ? it.m_dropPrefab.name : it.m_shared.m_name;
        if (Array.IndexOf(b6Names, key) < 0) return;
        d[key] = (d.TryGetValue(key, out int n) ? n : 0) + it.m_stack;
      }
      foreach (var it in p.GetInventory().GetAllItems()) Add(it);
      foreach (var c in chests)
        if (c != null)
          foreach (var it in c.GetInventory().GetAllItems()) Add(it);
      // Only networked drops with a valid view within 15 m of the player are counted.
      foreach (var drop in UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None))
        if (drop != null && drop.m_nview != null && drop.m_nview.IsValid() && Vector3.Distance(drop.transform.position, p.transform.position) < 15f)
          Add(drop.m_itemData);
      return d;
    }
    // The number of items the chest's saved record holds.
    static int B6Record(Container c)
    {
      // Reads the chest's saved item bytes; a missing or empty record counts as zero.
      var bytes = c.m_nview.GetZDO().GetByteArray(ZDOVars.s_items, null);
      if (bytes == null || bytes.Length == 0) return 0;
      // A scratch inventory with the chest's dimensions decodes the record; every stack in it is
      // summed, not only the watched ones.
      var rec = new Inventory("rec", null, c.GetInventory().m_width, c.GetInventory().m_height);
      rec.Load(new ZPackage(bytes));
      return rec.GetAllItems().Sum(i => i.m_stack);
    }
    static Container B6Chest(Player p, Vector3 at, List<GameObject> made)
    {
      // Spawns a wooden chest and adds it to made so that the caller can destroy it later.
      var go = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("piece_chest_wood"), at, Quaternion.identity);
      made.Add(go);
      var chest = go.GetComponent<Container>();
      // The item list is copied first so that removing items does not change the collection being
      // looped over; the chest starts empty.
      foreach (var it in chest.GetInventory().GetAllItems().ToList()) chest.GetInventory().RemoveItem(it);
      return chest;
    }
  }
}
