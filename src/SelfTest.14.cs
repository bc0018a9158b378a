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
    /// A flat refund-chance row scoped to thrown ammo and throwing.
    /// </summary>
    static Mod ThrownSave(float v) => new Mod(Stat.RefundChance, v)
      { Form = Form.Flat, Overs = new[] { Subject.ThrownAmmo, Subject.Throwing } };
    /// <summary>
    /// Builds eleven rows in a fixed order: five 0.05 saves, one 0.125 save, three speed rows at
    /// LumClipMax, one 0.05 speed row and a last 0.125 save. The save rows add up to 5 × 0.05 + 2 ×
    /// 0.125 = 0.5.
    /// </summary>
    static Mod[] BombDraftRows()
    {
      Mod Speed(float v) => new Mod(Stat.AttackSpeedPct, v) { Form = Form.Inc, Overs = new[] { Subject.Bombs } };
      // Wrapping the method group as a Func lets save be called the same way as the local Speed.
      Func<float, Mod> save = ThrownSave;
      var r = new List<Mod>();
      for (int i = 0; i < 5; i++) r.Add(save(0.05f));
      r.Add(save(0.125f));
      for (int i = 0; i < 3; i++) r.Add(Speed(LumClipMax));
      r.Add(Speed(0.05f));
      r.Add(save(0.125f));
      return r.ToArray();
    }
    /// <summary>
    /// Counts only ranged hits on bvDummy; a null instance, a null hit or a melee hit leaves bvHits
    /// unchanged.
    /// </summary>
    static void BvCount(Character __instance, HitData hit)
    { if (__instance != null && __instance == bvDummy && hit != null && hit.m_ranged) bvHits++; }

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

    static IEnumerator Bugs1Step(Player p)
    {
      ErrStart();
      acBad = 0;
      // Coroutine checks are yielded so that each finishes before the next starts; the plain calls
      // run at once between them.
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

    // Build a coin stack the save way with 11 coins, then load it the way a world
    // load does, and the row must stay whole.
    static IEnumerator Bugs1Coins(Player p)
    {
      var prefab = ObjectDB.instance.GetItemPrefab("Coins");
      var proto = prefab.GetComponent<ItemDrop>().m_itemData;
      // A scratch inventory, not the player's, so the check never touches real items.
      var inv = new Inventory("bugs1coins", null, 4, 2);
      var coins = proto.Clone(); coins.m_dropPrefab = prefab; coins.m_stack = 11;
      inv.AddItem(coins);
      // Saving writes to the package's current position, so it has to be rewound before loading.
      var pkg = new ZPackage(); inv.Save(pkg);
      // Without rewinding, Load would start reading at the end of the written data.
      pkg.SetPos(0);
      var back = new Inventory("bugs1coins2", null, 4, 2);
      back.Load(pkg);
      var i = back.GetAllItems().FirstOrDefault();
      // Besides the count of 11, the loaded max stack must equal the prefab's, and the prefab's
      // cap must stay under 100000.
      Ac(i != null && i.m_stack == 11 && i.m_shared.m_maxStackSize == proto.m_shared.m_maxStackSize && proto.m_shared.m_maxStackSize < 100000,
        $"t2102: loaded coins {i?.m_stack} of max {i?.m_shared.m_maxStackSize} (prefab {proto.m_shared.m_maxStackSize})");
      yield break;
    }
    // Carry a bow: under Fitted Set the prefab's quality cap must step by one, the
    // carried bow's with it, and clearing the rows puts them back.
    static IEnumerator Bugs1Fitted(Player p)
    {
      var inv = p.GetInventory();
      // Called with no arguments, Rows clears the rows, so the check starts from no mastery.
      Rows();
      yield return W(0.2f);
      CraftSmith.SyncLimits();
      // The prefab's shared data; any missing link in the chain yields null, and the check then
      // ends early.
      var proto = ObjectDB.instance.GetItemPrefab("BowHuntsman")?.GetComponent<ItemDrop>()?.m_itemData?.m_shared;
      var it = inv.AddItem("BowHuntsman", 1, 1, 0, 0L, "", false, false);
      if (proto == null || it == null) { Ac(false, "t2075: no BowHuntsman"); yield break; }
      int vanilla = proto.m_maxQuality;
      Rows(new Mod(Stat.FittedSet, 1f));
      yield return W(ArenaBumpsMax);
      CraftSmith.SyncLimits();
      // The carried bow must hold its own shared data, apart from the prefab's, yet both must read
      // one above vanilla: if vanilla were 3, both must read 4.
      Ac(!ReferenceEquals(it.m_shared, proto) && proto.m_maxQuality == vanilla + 1 && it.m_shared.m_maxQuality == proto.m_maxQuality,
        $"t2075: Fitted Set - prefab {vanilla} -> {proto.m_maxQuality}, the carried bow {it.m_shared.m_maxQuality}");
      // Clearing the rows again and resyncing must put both caps back to vanilla.
      Rows();
      yield return W(ArenaBumpsMax);
      CraftSmith.SyncLimits();
      Ac(proto.m_maxQuality == vanilla && it.m_shared.m_maxQuality == vanilla,
        $"t2075: mastery gone - prefab {proto.m_maxQuality}, bow {it.m_shared.m_maxQuality} ({vanilla})");
      inv.RemoveItem(it);
    }
    // A worn quiver sits in the quiver cell; its look override changes the worn
    // model, and removing the override brings its own model back.
    static IEnumerator Bugs1Quiver(Player p)
    {
      // When the equipment cells are off there is no quiver cell to test, so the check reports a
      // skip and counts no failure.
      if (!Gear.Module.On) { Line("  t2111: equipment cells off - skipped"); yield break; }
      var inv = p.GetInventory();
      var q = Give(p, "PoV_QuiverLeather");
      yield return W(ArenaBumpsMax);
      p.UseItem(inv, q, true);
      yield return W(1.5f);
      // The grid position the equipment rows reserve for the quiver cell, compared with where the
      // worn quiver landed.
      var pos = EquipRows.Pos(inv, Slot.Quiver);
      Ac(QuiverSlot.Get(p) == q && q.m_gridPos == pos && State.Item(p, Slot.Quiver) == q,
        $"t2111: worn {QuiverSlot.Get(p) == q}, at {q.m_gridPos} - the quiver cell {pos}");
      // The look override names a different quiver prefab; the worn model is read back as a stable
      // hash from the player's ZDO.
      q.m_customData["selnotix.equipment.v1.look"] = "PoV_QuiverTroll:0";
      yield return W(1.5f);
      int seen = p.m_nview.GetZDO().GetInt("pt.quiver.item", 0);
      Ac(seen == "PoV_QuiverTroll".GetStableHashCode(), $"t2107: look PoV_QuiverTroll - " +
        $"worn model hash {seen} ({"PoV_QuiverTroll".GetStableHashCode()})");
      // With the override removed, the hash must return to the quiver's own prefab.
      q.m_customData.Remove("selnotix.equipment.v1.look");
      yield return W(1.5f);
      seen = p.m_nview.GetZDO().GetInt("pt.quiver.item", 0);
      Ac(seen == "PoV_QuiverLeather".GetStableHashCode(), $"t2107: look reset - worn model is its own again {seen == "PoV_QuiverLeather".GetStableHashCode()}");
      // Unequips and waits before the item is removed from the bag.
      p.UnequipItem(q, true);
      yield return W(0.5f);
      inv.RemoveItem(q);
    }
    /// <summary>
    /// For each quiver kind, locates the child mesh whose name starts with PT_Worn_ and measures it
    /// in its parent's space.
    /// </summary>
    static void Bugs1QuiverUp()
    {
      foreach (var kind in Quivers.Kinds)
      {
        var prefab = ObjectDB.instance.GetItemPrefab(kind.Id);
        var worn = prefab != null ? prefab.GetComponentsInChildren<MeshFilter>(true).FirstOrDefault(f => f.name.StartsWith("PT_Worn_")) : null;
        // Vertices cannot be read from a mesh that is not readable, so such kinds are skipped
        // rather than failed.
        if (worn == null || worn.sharedMesh == null || !worn.sharedMesh.isReadable)
        { Line("  t2106: " + kind.Id + " - no readable worn mesh, skipped"); continue; }
        var attach = worn.transform.parent;
        // Points go through world space into the parent's local space, so heights are measured
        // from the attach point and not from the mesh's own pivot.
        var v = worn.sharedMesh.vertices.Select(x => attach.InverseTransformPoint(worn.transform.TransformPoint(x))).ToArray();
        float lo = v.Min(x => x.y), hi = v.Max(x => x.y);
        // The axis is the mean x and z of all vertices; r is the widest distance of any vertex
        // from it.
        var axis = new Vector3(v.Average(x => x.x), 0f, v.Average(x => x.z));
        // the opening: the part lying on the axis
        float r = v.Max(x => new Vector2(x.x - axis.x, x.z - axis.z).magnitude);
        // Vertices within 40% of r from the axis form the central part that is measured.
        var mouth = v.Where(x => new Vector2(x.x - axis.x, x.z - axis.z).magnitude < 0.4f * r).ToArray();
        // cap is how far the lowest central vertex sits above the bottom, and floor is how far the
        // highest sits below the top. With the bottom at 0, the top at 0.6 and central vertices
        // between 0.02 and 0.05, cap is 0.02 and floor is 0.55, so the check passes; central
        // vertices near the top make it fail.
        float cap = mouth.Length > 0 ? mouth.Min(x => x.y) - lo : 0f;
        float floor = mouth.Length > 0 ? hi - mouth.Max(x => x.y) : 0f;
        Ac(mouth.Length > 0 && cap < floor, $"t2106: {kind.Id} mouth up - the cap {cap:0.###} m from the bottom, the floor {floor:0.###} m under the mouth");
      }
    }

    // Every enemy modifier with an icon must find it in the icon registry.
    static void Bugs1EnemyModIcons()
    {
      // Only modifiers other than None that return an icon name are counted. Requiring at least
      // one means an enum with no icons cannot pass.
      int n = 0;
      var missing = new System.Collections.Generic.List<string>();
      foreach (RarityMods.Mod m in System.Enum.GetValues(typeof(RarityMods.Mod)))
        if (m != RarityMods.Mod.None && RarityMods.Icon(m) is string icon)
        { n++; if (UI.IconRegistry.Maybe(icon) == null) missing.Add(icon); }
      Ac(n > 0 && missing.Count == 0, $"t2096: modifier icons load - {n - missing.Count}/{n}" + (missing.Count > 0 ? ", missing " + string.Join(", ", missing) : ""));
    }
    static void Bugs1VeinOres()
    {
      // For each vein, builds a one-entry drop table holding its ore at weight 1 and requires that
      // both the compass and the map sight recognize it.
      int n = 0;
      var dead = new System.Collections.Generic.List<string>();
      foreach (var v in Veins.All)
      {
        var prefab = ObjectDB.instance.GetItemPrefab(v.Ore);
        // A vein whose ore has no item prefab is listed as dead but is not added to n, while the
        // message still divides by the full vein count.
        if (prefab == null) { dead.Add(v.Ore + " (no item)"); continue; }
        var dt = new DropTable { m_drops = new System.Collections.Generic.List<DropTable.DropData> { new DropTable.DropData { m_item = prefab, m_stackMin = 1, m_stackMax = 1, m_weight = 1f } } };
        n++;
        if (UI.ScentCompass.OreOf(dt) == null || !MapSight.Sights(dt)) dead.Add(v.Ore);
      }
      Ac(n > 0 && dead.Count == 0, $"t2113: vein ores sensed and sighted - {n - dead.Count}/{Veins.All.Count}" + (dead.Count > 0 ? ", blind to " + string.Join(", ", dead) : ""));
      // Each ore must map to the progression key of its own boss.
      Ac(MapSight.OreSightBoss("PT_OreThunderCopper") == "defeated_eikthyr"
        && MapSight.OreSightBoss("PT_OreWhisperSilver") == "defeated_goblinking",
        $"t2113: vein ores follow progression - thunder copper {MapSight.OreSightBoss("PT_OreThunderCopper")}, whisper silver {MapSight.OreSightBoss("PT_OreWhisperSilver")}");
    }
    static IEnumerator Bugs1TallTip()
    {
      // Ensure comes before Instance; if the window still does not exist, the check fails and
      // stops.
      UI.TreeWindow.Ensure();
      var w = UI.TreeWindow.Instance;
      if (w == null) { Ac(false, "t2101: no tree window"); yield break; }
      w.Open();
      yield return W(1f);
      // x is the shown height of a 5000 px tooltip and y the window height. It passes when the
      // window has height and the tip fits inside it.
      var fit = w.TestTipFit(5000f);
      Ac(fit.y > 0f && fit.x <= fit.y, $"t2101: a 5000 px tooltip shows {fit.x:0} px tall in a {fit.y:0} px window");
      // The window is toggled shut only if it is still open, so a window that closed by itself is
      // not reopened.
      if (UI.TreeWindow.IsOpen) w.Toggle();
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

    /// <summary>
    /// True while bugs1023bTakeClick is unset.
    /// </summary>
    static bool Bugs1023bFirst() => !bugs1023bTakeClick;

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
