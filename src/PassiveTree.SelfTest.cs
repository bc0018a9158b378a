/*
 * Runs in-game checks and the helpers they share. They cover ascending a flametal helmet, a rune
 * table drawing runestones from a nearby vault, stacking into a closed anvil, and a press in the
 * vault window. Further routines register the API sample gems, pick one representative per weapon
 * signature, and read a gem card's weapon-damage share. The table check is a coroutine that spawns
 * its pieces, asserts in a fixed order, and destroys them at the end.
 */
using System.Collections.Generic;
using System.Linq;
using PassiveTree.Loot;
using PassiveTree.UI;
using UnityEngine;

namespace PassiveTree {
  public static partial class SelfTest {

    /// <summary>t2362 + t2333 checkouts: a table crafts from a chest standing near it, and stacking nearby
    /// fills a closed anvil with its dust while other items stay in the bag.</summary>
    private static System.Collections.IEnumerator Gear1116Table(Player p) {
      yield return ToArena(p);
      Clear(p);
      yield return W(0.2f);
      Vector3 fwd = p.transform.forward;
      // The table sits 1.4 m ahead of the player, the vault 3 m behind, and the anvil 3 m behind
      // and 2.5 m to the right (about 3.9 m). This keeps the player nearest the table when it is
      // used.
      GameObject tableGo = Object.Instantiate(ZNetScene.instance.GetPrefab("PT_RuneCarverTable"), p.transform.position + fwd * 1.4f, Quaternion.LookRotation(-fwd));
      GameObject chestGo = Object.Instantiate(ZNetScene.instance.GetPrefab("PT_RuneVault"), p.transform.position - fwd * 3f, Quaternion.identity);
      GameObject anvilGo = Object.Instantiate(PassiveTree.RunicCraft.Anvil.Prefab, p.transform.position - fwd * 3f + p.transform.right * 2.5f, Quaternion.LookRotation(fwd));
      yield return W(1f);
      Inventory bag = p.GetInventory();
      Container chest = chestGo.GetComponent<Container>();
      Container anvil = anvilGo.GetComponent<Container>();

      for (int i = 0; i < 5; i++) Give(p, "PT_BlankRunestone");
      // Only the first runestone stack found is deposited, with its whole m_stack. The count of 5
      // therefore holds only if the five gifts ended up in that one stack.
      ItemDrop.ItemData stone = bag.GetAllItems().FirstOrDefault(i => i.m_dropPrefab?.name == "PT_BlankRunestone");
      // The && chain stops at a null stone before Deposit runs. The message still reports the
      // vault's count.
      Ac(stone != null && RuneChest.Deposit(chest, bag, stone, stone.m_stack, true)
        && RuneChest.Count(chest, "PT_BlankRunestone") == 5 && bag.CountItems(stone.m_shared.m_name) == 0,
        $"t2362: 5 blank runestones in the Runic Chest, none in the bag: {RuneChest.Count(chest, "PT_BlankRunestone")}");

      CraftingStation station = tableGo.GetComponent<CraftingStation>();
      // Turning off the roof and fire conditions lets the table be used in the open arena.
      station.m_craftRequireRoof = false; station.m_craftRequireFire = false;
      station.Interact(p, false, false);          // the player stands closer to the table than to the chest
      yield return W(0.5f);
      // Five here means the vault's stock is counted while the table is in use. The same call must
      // read 0 once the window is hidden.
      Ac(RunicCraft.Anvil.NearDust(p, "PT_BlankRunestone") == 5,
        $"t2362: the table counts the chest's runestones: {RunicCraft.Anvil.NearDust(p, "PT_BlankRunestone")}");
      // A throwaway recipe of 2 runestones. The same requirement is reused by ConsumeResources, so
      // the "can pay" check and the spend check use one amount.
      Piece.Requirement req = new Piece.Requirement { m_resItem = ObjectDB.instance.GetItemPrefab("PT_BlankRunestone").GetComponent<ItemDrop>(), m_amount = 2 };
      Recipe two = ScriptableObject.CreateInstance<Recipe>(); two.m_resources = new[] { req };
      Ac(p.HaveRequirementItems(two, false, 1, 1),
        "t2362: a recipe of 2 blank runestones can be paid from the chest");
      // The flag is set only around the spend, and finally resets it even if ConsumeResources
      // throws. The vault should go from 5 to 3.
      Crafting.crafting = true;
      try { p.ConsumeResources(new[] { req }, 1, -1, 1); } finally { Crafting.crafting = false; }
      Ac(RuneChest.Count(chest, "PT_BlankRunestone") == 3, $"t2362: crafting spends the chest's runestones: {RuneChest.Count(chest, "PT_BlankRunestone")}");

      // Hiding the GUI ends use of the table, so the vault should no longer count as nearby.
      InventoryGui.instance.Hide();
      yield return W(0.3f);
      Ac(RunicCraft.Anvil.NearDust(p, "PT_BlankRunestone") == 0, "t2362: away from the table no chest counts");

      // t2333
      anvil.m_nview.GetZDO().Set("pt.anvil.stock.v1", "PT_AzuriteDust=10");
      // The anvil stock was seeded with 10 azurite dust and the bag stack is forced to 7. A full
      // move gives 7 moved and 10 + 7 = 17 in the anvil.
      ItemDrop.ItemData dust = Give(p, "PT_AzuriteDust"); if (dust != null) dust.m_stack = 7;
      ItemDrop.ItemData glyph = Give(p, RunicCraft.Defs.Glyphs[0].Id);
      // ToList hands StackNear a snapshot list, so items leaving the bag during the move do not
      // alter the list it walks.
      int moved = RunicCraft.Anvil.StackNear(anvil, p, bag.GetAllItems().ToList());
      var store = anvil.GetComponent<RunicCraft.Anvil.Store>();
      // The glyph must stay in the bag and the anvil must hold none of it. Only the dust is meant
      // to move.
      Ac(moved == 7 && store.Count("PT_AzuriteDust") == 17 && glyph != null && bag.ContainsItem(glyph) && store.Count(glyph.m_dropPrefab.name) == 0,
        $"t2333: stack nearby into a closed anvil - moved {moved}, anvil dust {store.Count("PT_AzuriteDust")} (want 17), glyph kept in the bag {glyph != null && bag.ContainsItem(glyph)}");

      // t2364: a press on the window's working item leaves the rune on the cursor.
      if (Gear1116Press(p, chest)) { yield return null; Ac(Identify.Armed, "t2364: the rune stays on the cursor after a press on the working item"); }
      // Runs whether or not the press was set up, so no rune is left on the cursor and no window
      // stays open for later checks.
      Identify.CancelRune(); InventoryGui.instance.Hide();
      yield return W(0.3f);

      ZNetScene.instance.Destroy(tableGo); ZNetScene.instance.Destroy(anvilGo);
      // The vault's stored record is overwritten before the vault object is destroyed.
      chest.m_nview.GetZDO().Set("pt.runevault.v1", ""); ZNetScene.instance.Destroy(chestGo);
    }

    /// <summary>The working-item press: the chest's window open, a blank runestone on the cursor, and a press
    /// on the item being worked on; false when that could not be set up.</summary>
    private static bool Gear1116Press(Player p, Container chest) {
      // Opens the vault window first; a false return tells the caller to skip its cursor
      // assertion. Returns false if the window did not open or a blank runestone could not be
      // armed.
      InventoryGui.instance.Show(chest, 1);
      if (!RuneChest.Open(chest) || !Identify.ArmFromChest(chest, "PT_BlankRunestone")) { Line("  t2364: chest not open or blank runestone not armable - checked by hand"); return false; }
      // the press goes to the window's working cell, exactly like a click in the window
      var grid = InventoryGui.instance.m_containerGrid; var inv = chest.GetInventory();
      // The working-item cell is the container grid's one cell (the vault's inventory is 1 x 1).
      var item = grid != null && inv != null && grid.GetInventory() == inv ? grid.GetElement(0, 0, inv.GetWidth()) : null;
      if (item == null) { Line("  t2364: no working cell shown - skipped"); return false; }
      // A left-button press delivered straight to the grid for the cell's input handler.
      grid.OnLeftDown(item.m_go.GetComponent<UIInputHandler>());
      return true;
    }

    // The mod API's own gems: an area frost effect, a trigger, a blunt maul effect, a support that lifts damage
    // and area, and an armour aura - all through the public Register calls, nothing internal.
    private static void ApiRegister() {
      // Only the frost ring id is checked, but all five gems are registered together, so its
      // presence means the whole set is already in.
      if (Selnotix.Api.Gems.IsRegistered("selftest.api.frost-ring")) return;
      Selnotix.Api.Gems.Register(new Selnotix.Api.CustomGem {
        Id = "selftest.api.frost-ring", Role = Selnotix.Api.GemRole.Effect, Name = "Frost Ring",
        Text = "A ring of frost: {share} of the weapon's base damage as frost damage to enemies within {radius} m.",
        Tags = { "damage", "area", "cold" }, NeedsAny = { "target", "position" }, EitrCost = 10,
        Params = { new Selnotix.Api.GemParam("share", 0.5f, true, Selnotix.Api.GemParamGrowth.Grows), new Selnotix.Api.GemParam("radius", 4f, false, Selnotix.Api.GemParamGrowth.Fixed) },
        Run = use => {
          // The static fields record each run so later checks can read how many runs happened,
          // whether they were triggered, and the damage dealt.
          apiRuns++; apiTriggered = use.Triggered;
          var who = use.Target != null ? use.Target.transform.position : use.Point;
          // The radius passes through AreaOf before the enemy search, so area changes from
          // supports apply.
          foreach (var e in use.EnemiesNear(who, use.AreaOf(use.Value("radius")))) {
            // Worked example: WeaponBase 100 and share 0.5 give 50 frost, and the recorded value
            // is 50 × DamageFactor. It is overwritten for each enemy, so the last enemy hit wins.
            var dmg = new HitData.DamageTypes { m_frost = use.WeaponBase * use.Value("share") };
            apiLastDamage = dmg.m_frost * use.DamageFactor;
            use.Hit(e, dmg, true);
          }
        }});
      // The trigger gives target, position and weapon, which covers the frost ring's NeedsAny of
      // target or position.
      Selnotix.Api.Gems.Register(new Selnotix.Api.CustomGem {
        Id = "selftest.api.on-shout", Role = Selnotix.Api.GemRole.Trigger, Name = "On Shout",
        Text = "When you shout: starts the connected effects.", Event = "selftest.api.shout",
        Gives = { "target", "position", "weapon" }, Gain = 50, Energy = 100 });
      // CanRun reads apiMaulAllowed, so a check can block the maul. Run hits only when there is a
      // target, with the blunt share from Taken.
      Selnotix.Api.Gems.Register(new Selnotix.Api.CustomGem {
        Id = "selftest.api.maul", Role = Selnotix.Api.GemRole.Effect, Name = "Spectral Maul",
        Text = "A spectral maul strikes the aimed enemy for {share} of the weapon's blunt damage.",
        Tags = { "damage", "physical" }, Takes = { "blunt" }, CastWith = { "Clubs" }, CastClip = "staff_summon",
        EitrCost = 8, Params = { new Selnotix.Api.GemParam("share", 0.8f, true, Selnotix.Api.GemParamGrowth.Grows) },
        CanRun = use => apiMaulAllowed,
        Run = use => { apiMaulRuns++; apiTriggered = use.Triggered; apiTaken = use.Taken(use.Value("share")); if (use.Target != null) use.Hit(use.Target, apiTaken, false); } });
      // Supports speak what they change (T3399): no Effect hook is registered here - the hook is the vocabulary.
      Selnotix.Api.Gems.Register(new Selnotix.Api.CustomGem {
        Id = "selftest.api.harsh", Role = Selnotix.Api.GemRole.Support, Name = "Harsh Frost",
        Text = "Supported gems: {more} more damage, {area} increased area.",
        Accepts = { "damage" },
        Params = { new Selnotix.Api.GemParam("more", 0.5f, true, Selnotix.Api.GemParamGrowth.Grows), new Selnotix.Api.GemParam("area", 0.5f, true, Selnotix.Api.GemParamGrowth.Fixed) },
        Changes = { new Selnotix.Api.GemChange(Selnotix.Api.SupportChange.MoreDamage, "more", false) },
        Rows = { new Selnotix.Api.GemRow("AreaPct", "area", "increased") } });
      // The buff carrier: an aura carrying a flat armour grant through the native list.
      Selnotix.Api.Gems.Register(new Selnotix.Api.CustomGem {
        Id = "selftest.api.ward", Role = Selnotix.Api.GemRole.Aura, Name = "Iron Ward",
        Text = "You and allies within {radius} m have +{armour} armour.",
        Tags = { "buff", "area" }, Buffs = { new Selnotix.Api.GemRow("ArmorFlat", "armour", "native") },
        Params = { new Selnotix.Api.GemParam("armour", 20f, false, Selnotix.Api.GemParamGrowth.Grows) }, Reserve = 0,
        Look = "rune-aura" });
    }

    /// <summary>Whether the animator has `clip`, or a numbered take of it (as "staff_summon1" for
    /// "staff_summon"). A player animator's parameters are its triggers, so the check is by name; a missing
    /// animator is taken as having it.</summary>
    private static bool GaHasClip(Animator an, string clip) =>
      an == null || an.parameters.Any(x => x.name == clip || (x.name.StartsWith(clip, System.StringComparison.Ordinal)
        && x.name.Length > clip.Length && char.IsDigit(x.name[clip.Length])));

    /// <summary>
    /// Keeps one representative weapon per behaviour signature. Items are ordered non-PT_ first,
    /// then by ordinal name, so each signature keeps the first such item reached in that order.
    /// </summary>
    private static List<GaRep> GaWeapons() {
      var sigs = new Dictionary<string, GaRep>();
      foreach (GameObject go in ObjectDB.instance.m_items.Where(x => x != null).OrderBy(x => x.name.StartsWith("PT_") ? 1 : 0)
               .ThenBy(x => x.name, System.StringComparer.Ordinal)) {
        ItemDrop drop = go.GetComponent<ItemDrop>(); ItemDrop.ItemData data = drop != null ? drop.m_itemData : null;
        // Unique items, skeleton forms and any name containing Dev or Test are skipped, as are
        // prefabs without item data.
        if (data?.m_shared == null || go.name.StartsWith("PT_Unique") || go.name.StartsWith("PT_SkeletonForm") || go.name.Contains("Dev") || go.name.Contains("Test")) continue;
        ItemDrop.ItemData.ItemType type = data.m_shared.m_itemType;
        bool weapon = type is ItemDrop.ItemData.ItemType.OneHandedWeapon or ItemDrop.ItemData.ItemType.TwoHandedWeapon
                                          or ItemDrop.ItemData.ItemType.Bow or ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft or ItemDrop.ItemData.ItemType.Torch;
        if (!weapon || data.m_shared.m_attack == null) continue;
        // Non-PT_ weapons need at least one recipe producing them; PT_ weapons are kept without
        // one.
        if (Recipes(go.name) == 0 && !go.name.StartsWith("PT_")) continue;
        // The lookups below receive the probe, a Clone of the prefab's item data with m_dropPrefab
        // pointed at the prefab.
        ItemDrop.ItemData probe = data.Clone(); probe.m_dropPrefab = go;
        WeaponProfile profile = WeaponAffixes.For(probe);
        if (profile.Kind == WeaponKind.None) continue;
        // The signature joins kind, item type and skill, then adds optional tags. For example, a
        // blood-magic weapon that is not a sacrifice staff and has a projectile attack ends in
        // "/blood-cast".
        string sig = profile.Kind + "/" + type + "/" + data.m_shared.m_skillType + (Gems.SpellGems.Sceptre(probe) ? "/sceptre" : "")
          + (MinionSacrifice.Staff(probe) ? "/call" : "") + (Gems.StaffSpells.Of(probe) != null ? "/spell" : "")
          + (profile.Kind == WeaponKind.BloodMagic && !MinionSacrifice.Staff(probe)
            ? "/blood-" + (data.m_shared.m_attack.m_attackProjectile != null ? "cast" : "swing") : "");
        // The first item seen for a signature stays; later matches are dropped.
        if (!sigs.ContainsKey(sig))
          sigs[sig] = new GaRep { Prefab = go.name, Sig = sig, Kind = profile.Kind, Caster = Gems.SpellGems.Caster(probe),
            OneHand = type is ItemDrop.ItemData.ItemType.OneHandedWeapon or ItemDrop.ItemData.ItemType.Torch };
      }
      // The result is ordered by signature with ordinal comparison, so its order does not depend
      // on culture.
      return sigs.Values.OrderBy(r => r.Sig, System.StringComparer.Ordinal).ToList();
    }

    /// <summary>
    /// Counts the recipes whose output object has this prefab name, skipping null recipes and
    /// outputs.
    /// </summary>
    private static int Recipes(string prefab) => ObjectDB.instance.m_recipes.Count(r => r != null && r.m_item != null && r.m_item.gameObject.name == prefab);

    /// <summary>A catalogue item as it would be dropped: floor level.</summary>
    private static ItemDrop.ItemData GaClone(string prefab) {
      GameObject go = ObjectDB.instance.GetItemPrefab(prefab);
      // Null when the prefab is missing or has no ItemDrop or item data.
      ItemDrop.ItemData d = go != null ? go.GetComponent<ItemDrop>()?.m_itemData?.Clone() : null;
      if (d != null) { d.m_dropPrefab = go; d.m_quality = 1; }
      return d;
    }
    private static ItemDrop.ItemData GaGive(Player p, string prefab, Vector2i at) {
      // Gives the item, marks it with the "pt.born" custom value (creating the dictionary if
      // absent), and places it at the grid cell. Changed is then raised on the inventory.
      ItemDrop.ItemData d = Give(p, prefab); if (d == null) return null;
      (d.m_customData ?? (d.m_customData = new Dictionary<string, string>()))["pt.born"] = "2";
      d.m_gridPos = at;
      p.GetInventory().Changed(false, false);
      return d;
    }
    /// <summary>
    /// Invariant culture with up to two decimals: 2 becomes "2", 1.256 becomes "1.26", and the
    /// separator is always '.'.
    /// </summary>
    private static string GaWord(float v) => v.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>The gem's own named multiplier to weapon damage, read from the description card (UX4288): only
    /// a share that IS its damage counts - a gain or a damage-over-time share is a different line. Null when
    /// the gem names none.</summary>
    private static float? GaCardShare(Gems.GemInstance g) {
      // No card means no share.
      Gems.GemText.GemCard card = Gems.GemText.Card(Gems.GemItems.ItemOf(g));
      if (card == null) return null;
      // The weapon-damage row label comes from the private CommonProperty via reflection. row is
      // null if that method cannot be found.
      string row = HarmonyLib.AccessTools.Method(typeof(Gems.GemText), "CommonProperty")
        ?.Invoke(null, new object[] { "weapon-damage" }) as string;
      // Keys and values are compared with tags stripped. Only the first matching row that parses
      // returns.
      foreach (var m in card.Metrics)
        if (UI.ItemTooltip.StripTags(m.Key) == row) {
          // Worked example: a value of "50%" strips to "50", parses to 50, and returns 0.5. A
          // matching row whose value does not parse is skipped.
          if (float.TryParse(UI.ItemTooltip.StripTags(m.Value ?? "").Replace("%", "").Trim(), System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out float n)) return n / 100f;
        }
      // No matching, parseable row was found.
      return null;
    }
  }
}
