/*
 * Runs in-game self checks as hand-written coroutine enumerators nested in SelfTest. Each MoveNext
 * resumes at the step named by a state field, does one stage of work, stores the next object to
 * yield in a field that Current returns, and sets the state for the following stage. One
 * enumerator plays a runic anvil shared between an owning and a viewing session. One counts vein
 * and vanilla ore objects per biome. One salvages sample items and compares the materials that
 * come back with amounts computed from their recipes. Each run opens with SelfTest.ErrStart and
 * ends with a summary line and SelfTest.ErrStop, so the two calls stay paired across all the
 * yields.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using UnityEngine;

namespace PassiveTree;

public static partial class SelfTest
{
  private sealed partial class ccm : System.Collections.Generic.IEnumerator<object>, System.IDisposable, System.Collections.IEnumerator
  {
    /// <summary>
    /// Each step first sets aeik to -1, so a call made while a step is still running, or after the
    /// last step, lands on the default branch and returns false. The step then sets aeik to the
    /// next stage just before yielding aeil.
    /// </summary>
    bool System.Collections.IEnumerator.MoveNext()
    {
      int a = aeik;
      switch (a)
      {
        default:
          return false;
        case 0:
          aeik = -1;
          SelfTest.ErrStart();
          // aeim.bad is reset here and read by the summary in step 12. aeim is passed by ref to
          // every geu check in between.
          aeim.bad = 0;
          aeil = SelfTest.ToArena(p);
          aeik = 1;
          return true;
        case 1:
          aeik = -1;
          SelfTest.Clear(p);
          // Places the anvil prefab 2.2 m in front of the player, rotated with LookRotation of the
          // reversed forward vector so that it faces back toward him.
          aein = UnityEngine.Object.Instantiate<UnityEngine.GameObject>(PassiveTree.RunicCraft.Anvil.Prefab, p.transform.position + p.transform.forward * 2.2f, Quaternion.LookRotation(-p.transform.forward));
          aeil = SelfTest.W(1f);
          aeik = 2;
          return true;
        case 2:
          aeik = -1;
          // The container, its ZDO, the anvil store and the local session id are kept in fields
          // because later steps read and change them after further yields.
          aeio = aein.GetComponent<Container>();
          aeip = aeio.m_nview.GetZDO();
          aeiq = aeio.GetComponent<PassiveTree.RunicCraft.Anvil.Store>();
          aeir = ZDOMan.GetSessionID();
          // aeis is a fixed id that is not taken from the session. Setting it as owner makes the
          // local player a viewer who does not own the anvil, and setting aeir as owner gives
          // ownership back.
          aeis = 7770777L;
          // Opens the anvil as the local player before any owner change is made, so the next step
          // can check the window state.
          aeio.Interact((Humanoid) p, false, false);
          aeil = SelfTest.W(0.6f);
          aeik = 3;
          return true;
        case 3:
          aeik = -1;
          // The ceremony: open without the one-session lock, a forging viewer, one handover.
          SelfTest.geu(PassiveTree.RunicCraft.Anvil.Viewing(aeio) && PassiveTree.RunicCraft.Anvil.Open(aeio) && !aeio.IsInUse(), "opened without the one-session lock (in use " + aeio.IsInUse().ToString() + ")", ref aeim);
          // Once aeis becomes owner, the window must stay in viewing mode while no longer counting
          // as open for this player.
          aeip.SetOwner(aeis);
          SelfTest.geu(PassiveTree.RunicCraft.Anvil.Viewing(aeio) && !PassiveTree.RunicCraft.Anvil.Open(aeio), "a viewer who does not own the anvil keeps the window", ref aeim);
          Inventory holder = new Inventory("x", (Sprite) null, 1, 1);
          ItemDrop.ItemData sword = ObjectDB.instance.GetItemPrefab("SwordIron").GetComponent<ItemDrop>().m_itemData.Clone();
          sword.m_dropPrefab = ObjectDB.instance.GetItemPrefab("SwordIron");
          sword.m_stack = 1;
          holder.AddItem(sword);
          ZPackage package = new ZPackage();
          holder.Save(package);
          // The sword is saved into a one-slot Inventory and written straight into the ZDO item
          // field, along with the stock and chosen-slot strings, as if another owner had written
          // them. The next step checks that the viewer picks all of them up.
          aeip.Set(ZDOVars.s_items, package.GetArray());
          aeip.Set("pt.anvil.stock.v1", "PT_AzuriteDust=100;PT_AlloyEmberSteel=3");
          aeip.Set("pt.anvil.slots", "PT_AlloyEmberSteel");
          aeil = SelfTest.W(0.25f);
          aeik = 4;
          return true;
        case 4:
          aeik = -1;
          // The message records whether the owner field reads the local session id at this point.
          SelfTest.geu(PassiveTree.RunicCraft.Anvil.Target(aeio)?.m_dropPrefab?.name == "SwordIron", "the viewer sees the other player's item within 0.25 s (owner now " + (aeip.GetOwner() == aeir ? "me" : "other") + ")", ref aeim);
          // The stock count of 3 ember steel and slot 0 must match the strings written in step 3.
          SelfTest.geu(aeiq.Count("PT_AlloyEmberSteel") == 3L && PassiveTree.RunicCraft.Anvil.Slots(aeio)[0] == "PT_AlloyEmberSteel", "the viewer sees the stock and the chosen alloy", ref aeim);
          SelfTest.geu(PassiveTree.UI.RunicAnvilWindow.Visible, "the anvil window stays shown for the viewer", ref aeim);
          aeil = SelfTest.Shot("share-viewer", 0.4f);
          aeik = 5;
          return true;
        case 5:
          aeik = -1;
          // A viewer's Forge: waits for the anvil, forges only once he comes.
          aeip.SetOwner(aeis);
          HarmonyLib.AccessTools.Method(typeof (PassiveTree.UI.RunicAnvilWindow), "OnForge", (System.Type[]) null, (System.Type[]) null).Invoke((object) null, (object[]) null);
          SelfTest.geu(PassiveTree.RunicCraft.Anvil.Waiting(aeio), "the viewer's Forge waits for the anvil", ref aeim);
          aeip.SetOwner(aeir);
          aeil = SelfTest.W(0.4f);
          aeik = 6;
          return true;
        case 6:
          aeik = -1;
          ItemDrop.ItemData forged = PassiveTree.RunicCraft.Anvil.Target(aeio);
          // Starting from 100 dust and 3 ember steel, a single forge must leave 65 dust and 2
          // ember steel, which means 35 dust and one ember steel were used. The target must also
          // come out Rare.
          SelfTest.geu(!PassiveTree.RunicCraft.Anvil.Waiting(aeio) && forged != null && Rarity.Of(forged) == ItemRarity.Rare && aeiq.Count("PT_AzuriteDust") == 65L && aeiq.Count("PT_AlloyEmberSteel") == 2L, "forged once the anvil came: " + (forged != null ? Rarity.Of(forged).ToString() : "-") + ", dust " + aeiq.Count("PT_AzuriteDust").ToString() + ", ember " + aeiq.Count("PT_AlloyEmberSteel").ToString(), ref aeim);
          // Hand-over: the guard and the approval each.
          aeit = HarmonyLib.AccessTools.Method(typeof (PassiveTree.RunicCraft.Anvil.Store), "RPC_Claim", (System.Type[]) null, (System.Type[]) null);
          aeit.Invoke((object) aeiq, new object[1]
          {
            (object) aeis
          });
          SelfTest.geu(aeip.GetOwner() == aeir, "no hand-over right after the owner's own action", ref aeim);
          // Step 7 repeats the same claim after this yield, and there the claim must move
          // ownership to aeis.
          aeil = SelfTest.W(1.4f);
          aeik = 7;
          return true;
        case 7:
          aeik = -1;
          aeit.Invoke((object) aeiq, new object[1]
          {
            (object) aeis
          });
          SelfTest.geu(aeip.GetOwner() == aeis, "hand-over on request after the pause", ref aeim);
          // Ownership returns to the local session before the teardown steps.
          aeip.SetOwner(aeir);
          aeil = SelfTest.W(0.2f);
          aeik = 8;
          return true;
        case 8:
          aeik = -1;
          // Strike is called with 1 on the anvil before teardown. Its effect is not checked by any
          // geu call.
          PassiveTree.RunicCraft.Anvil.Strike(aeio, 1);
          aeil = SelfTest.W(0.3f);
          aeik = 9;
          return true;
        case 9:
          aeik = -1;
          // Closes the inventory view that the earlier Interact opened, before the anvil object is
          // destroyed in the next step.
          InventoryGui.instance.Hide();
          aeil = SelfTest.W(0.3f);
          aeik = 10;
          return true;
        case 10:
          aeik = -1;
          ZNetScene.instance.Destroy(aein);
          aeil = SelfTest.W(0.5f);
          aeik = 11;
          return true;
        case 11:
          aeik = -1;
          // Removes every ItemDrop lying within 8 m of the player, so no loose items are left at
          // the test spot.
          foreach (ItemDrop drop in UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None))
          {
            if (Vector3.Distance(drop.transform.position, p.transform.position) < 8f)
              ZNetScene.instance.Destroy(drop.gameObject);
          }
          aeil = SelfTest.W(0.1f);
          aeik = 12;
          return true;
        case 12:
          aeik = -1;
          // Prints OK when aeim.bad is zero and the count otherwise, followed by the error summary
          // from ErrStop.
          SelfTest.Line("  runicshare: " + (aeim.bad == 0 ? "OK" : aeim.bad.ToString() + " problem(s)"));
          SelfTest.Line("  errors: " + SelfTest.ErrStop());
          return false;
      }
    }

    /// <summary>
    /// Returns whatever the latest step stored in aeil.
    /// </summary>
    object System.Collections.Generic.IEnumerator<object>.Current
    {
      [DebuggerHidden] get
      {
        return this.aeil;
      }
    }

    [DebuggerHidden]
    void System.Collections.IEnumerator.Reset()
    {
      throw new System.NotSupportedException();
    }

    object System.Collections.IEnumerator.Current
    {
      [DebuggerHidden] get
      {
        return this.aeil;
      }
    }
  }

  // Veins under runicveins, after the world joiner's delay.
  private sealed class ccn : System.Collections.Generic.IEnumerator<object>, System.IDisposable, System.Collections.IEnumerator
  {
    /// <summary>
    /// 0 starts the run, 1 resumes after a one-second wait, and 2 prints the final report. -1 marks
    /// a step in progress and -2 a disposed enumerator.
    /// </summary>
    private int   state;
    private object current;
    public  Player p;
    private SelfTest.pn scope;
    /// <summary>
    /// Counts the resumes through state 1.
    /// </summary>
    private float waited;

    /// <summary>
    /// p must be set before the first MoveNext, because step 0 copies it into scope.
    /// </summary>
    [DebuggerHidden]
    public ccn(int state) => this.state = state;

    [DebuggerHidden]
    void System.IDisposable.Dispose()
    {
      // After Dispose the state is -2, which the default branch answers with false.
      this.scope = (SelfTest.pn) null;
      this.state = -2;
    }

    bool System.Collections.IEnumerator.MoveNext()
    {
      switch (this.state)
      {
        default:
          return false;
        case 0:
          this.state = -1;
          // scope receives p and has its bad count reset. The later pwb checks and the vein
          // ordering go through it.
          this.scope = new SelfTest.pn();
          this.scope.p = this.p;
          SelfTest.ErrStart();
          this.scope.bad = 0;
          this.waited = 0.0f;
          break;
        case 1:
          this.state = -1;
          // Each resume adds one, so the check below keeps yielding WaitForSecondsRealtime(1f)
          // until the world key appears or waited reaches 90. That caps the wait at roughly 90 s
          // of real time.
          ++this.waited;
          break;
        case 2:
          this.state = -1;
          SelfTest.Line("  runicveins: " + (this.scope.bad == 0 ? "OK" : this.scope.bad.ToString() + " problem(s)"));
          SelfTest.Line("  errors: " + SelfTest.ErrStop());
          return false;
      }
      if (this.waited < 90f && !WorldKeys.Has("pov_runic_veins_v1"))
      {
        this.current = new WaitForSecondsRealtime(1f);
        this.state = 1;
        return true;
      }
      // The key is tested again after the wait, so a timeout reaches this check with false instead
      // of ending the run.
      this.scope.pwb(WorldKeys.Has("pov_runic_veins_v1"), "world key of the vein layer set");
      int total = 0;
      foreach (PassiveTree.RunicCraft.Veins.VeinDef vein in PassiveTree.RunicCraft.Veins.All)
      {
        List<ZDO> zdos = new List<ZDO>();
        int index = 0;
        // The empty loop calls GetAllZDOsWithPrefabIterative repeatedly with the same list and
        // index until it returns true, gathering every ZDO of this vein prefab into zdos.
        do
        {
        }
        while (!ZDOMan.instance.GetAllZDOsWithPrefabIterative(vein.Id, zdos, ref index));
        total += zdos.Count;
        // With no ZDOs the point falls back to Vector3.zero, so the printed distance becomes the
        // player's distance from the origin. scope.pwa is built from pwc once and reused for every
        // vein.
        Vector3 nearest = zdos.Count > 0 ? zdos.OrderBy<ZDO, float>(this.scope.pwa ?? (this.scope.pwa = new Func<ZDO, float>(this.scope.pwc))).First<ZDO>().GetPosition() : Vector3.zero;
        // Groups the vein ZDOs by the biome at their position and joins them as, for example,
        // "Meadows 12,BlackForest 30".
        string biomes = string.Join(",", zdos.GroupBy<ZDO, Heightmap.Biome>(z => WorldGenerator.instance.GetBiome(z.GetPosition())).Select<IGrouping<Heightmap.Biome, ZDO>, string>(g => g.Key.ToString() + " " + g.Count<ZDO>().ToString()));
        SelfTest.Line("  " + vein.Id + ": " + zdos.Count.ToString() + " (" + biomes + "), nearest " + (nearest - this.scope.p.transform.position).magnitude.ToString("0") + " m");
      }
      this.scope.pwb(total > 100, "veins in the world: " + total.ToString());
      // m_generatedZones is read from ZoneSystem by reflection. If it comes back null, no zone or
      // ore counts are gathered, and only the dry layout line follows the vein list.
      HashSet<Vector2s> generated = HarmonyLib.Traverse.Create((object) ZoneSystem.instance).Field("m_generatedZones").GetValue<HashSet<Vector2s>>();
      Dictionary<Heightmap.Biome, int> zones = new Dictionary<Heightmap.Biome, int>();
      Dictionary<Heightmap.Biome, int> vanilla = new Dictionary<Heightmap.Biome, int>();
      Dictionary<Heightmap.Biome, int> own = new Dictionary<Heightmap.Biome, int>();
      WorldGenerator gen = WorldGenerator.instance;
      if (generated != null)
      {
        foreach (Vector2s zone in generated)
        {
          Vector3 zonePos = ZoneSystem.GetZonePos(zone);
          Heightmap.Biome biome = gen.GetBiome(zonePos.x, zonePos.z, LumClipMax, false);
          int count;
          zones.TryGetValue(biome, out count);
          zones[biome] = count + 1;
        }
      }
      // Ore prefabs are matched by stable hash code, the same integer that ZDO.GetPrefab returns,
      // so each ZDO needs only set lookups.
      HashSet<int> vanillaOres = new HashSet<int>();
      foreach (string name in new string[8]
      {
        "rock4_copper",
        "MineRock_Tin",
        "mudpile",
        "mudpile2",
        "silvervein",
        "MineRock_Obsidian",
        "MineRock_Meteorite",
        "giant_brain"
      })
        vanillaOres.Add(name.GetStableHashCode());
      HashSet<int> ownVeins = new HashSet<int>();
      foreach (PassiveTree.RunicCraft.Veins.VeinDef vein in PassiveTree.RunicCraft.Veins.All)
        ownVeins.Add(vein.Id.GetStableHashCode());
      Dictionary<string, int> vanillaByName = new Dictionary<string, int>();
      // Walks every ZDO the manager holds and keeps only ore or vein prefabs inside generated
      // zones, so the counts cover the same area as the zone totals used for the densities.
      foreach (ZDO zdo in ZDOMan.instance.m_objectsByID.Values)
      {
        if (zdo != null)
        {
          int prefab = zdo.GetPrefab();
          bool isVanilla = vanillaOres.Contains(prefab);
          bool isOwn = ownVeins.Contains(prefab);
          if (isVanilla || isOwn)
          {
            Vector3 pos = zdo.GetPosition();
            if (generated != null && generated.Contains(ZoneSystem.GetZone(pos)))
            {
              // The biome is taken at the object's own position, which can differ from the
              // zone-centre biome used for the zone counts.
              Heightmap.Biome biome = gen.GetBiome(pos.x, pos.z, LumClipMax, false);
              Dictionary<Heightmap.Biome, int> counts = isVanilla ? vanilla : own;
              int count;
              counts.TryGetValue(biome, out count);
              counts[biome] = count + 1;
              if (isVanilla)
              {
                // A prefab hash that ZNetScene cannot resolve is printed as "?".
                string key = biome.ToString() + " " + (ZNetScene.instance.GetPrefab(prefab)?.name ?? "?");
                int seen;
                vanillaByName.TryGetValue(key, out seen);
                vanillaByName[key] = seen + 1;
              }
            }
          }
        }
      }
      // The keys start with the biome name, so ordinal sorting groups these lines by biome.
      foreach (KeyValuePair<string, int> entry in vanillaByName.OrderBy<KeyValuePair<string, int>, string>(k => k.Key))
        SelfTest.Line("  open vanilla " + entry.Key + ": " + entry.Value.ToString());
      foreach (KeyValuePair<Heightmap.Biome, int> entry in zones.OrderByDescending<KeyValuePair<Heightmap.Biome, int>, int>(k => k.Value))
      {
        // worldgen's own area scale: 64 m zones
        float area = entry.Value * 64f * 64f / 1000000f;
        int vanillaCount;
        vanilla.TryGetValue(entry.Key, out vanillaCount);
        int ownCount;
        own.TryGetValue(entry.Key, out ownCount);
        // Densities divide object counts by the area of the zones whose centre lies in that biome.
        // For example, 250 zones give 1.024 km², and 41 vanilla ores there print as 40.0/km². Only
        // biomes with at least one zone reach this loop, so area is never zero.
        SelfTest.Line("  open " + entry.Key.ToString() + ": " + entry.Value.ToString() + " zones (" + area.ToString("F1") + " km²), vanilla ore " + (vanillaCount / area).ToString("F1") + "/km², own veins " + (ownCount / area).ToString("F1") + "/km²");
      }
      SelfTest.Line("  dry layout of this seed: " + PassiveTree.RunicCraft.Veins.Lay(gen, ZoneSystem.instance, true));
      this.current = SelfTest.W(0.1f);
      this.state = 2;
      return true;
    }

    object System.Collections.Generic.IEnumerator<object>.Current
    {
      [DebuggerHidden] get => this.current;
    }

    [DebuggerHidden]
    void System.Collections.IEnumerator.Reset() => throw new System.NotSupportedException();

    object System.Collections.IEnumerator.Current
    {
      [DebuggerHidden] get => this.current;
    }
  }

  // Salvage: the return split for every station and branch, the allowlist and class table,
  // the node line.
  // Each item is placed in the rig's own backpack, so a return fires only when its 20% floor rounds above zero.
  private sealed class ccs : System.Collections.Generic.IEnumerator<object>, System.IDisposable, System.Collections.IEnumerator
  {
    /// <summary>
    /// 0 sets up the run, 1 spawns the station, 2 gives the item and computes the expected return,
    /// 3 reads the equipped flag, and 4 compares the bags. -1 marks a step in progress.
    /// </summary>
    private int state;
    private object current;
    public Player p;
    private int problems;
    private List<UnityEngine.GameObject> spawned;
    /// <summary>
    /// Read from Tunables. If it differs from 0.2 by more than 0.001, a problem is added, but the
    /// cases still run with the value that was read.
    /// </summary>
    private float share;
    private (string Item, string Station, Subject Branch, string Label)[] cases;
    private int index;
    private (string Item, string Station, Subject Branch, string Label) salvageCase;
    private UnityEngine.GameObject stationObject;
    private CraftingStation station;
    private ItemDrop.ItemData item;
    private Recipe recipe;
    /// <summary>
    /// Maps each material name to the count that should come back for the current case.
    /// </summary>
    private Dictionary<string, int> expected;
    private bool wasEquipped;
    /// <summary>
    /// Bag snapshot taken before salvage, without the salvaged item's own entry.
    /// </summary>
    private Dictionary<string, int> before;
    private bool allowed;
    private bool salvaged;

    [DebuggerHidden]
    public ccs(int state) => this.state = state;

    [DebuggerHidden]
    void System.IDisposable.Dispose()
    {
      this.spawned = (List<UnityEngine.GameObject>) null;
      this.cases = null;
      this.salvageCase = default;
      this.stationObject = (UnityEngine.GameObject) null;
      this.station = (CraftingStation) null;
      this.item = (ItemDrop.ItemData) null;
      this.recipe = (Recipe) null;
      this.expected = (Dictionary<string, int>) null;
      this.before = (Dictionary<string, int>) null;
      this.state = -2;
    }

    bool System.Collections.IEnumerator.MoveNext()
    {
      switch (this.state)
      {
        default:
          return false;
        case 0:
          this.state = -1;
          SelfTest.ErrStart();
          this.problems = 0;
          this.spawned = new List<UnityEngine.GameObject>();
          this.share = Tunables.Of("salvage.share");
          SelfTest.Line(string.Format("  salvage share {0:0.##} (expected 0.2)", (object) this.share));
          if (Mathf.Abs(this.share - 0.2f) > 0.001f)
            ++this.problems;
          // Each case gives an item, the station prefab to stand at, the branch that gets full
          // recovery, and a label. Subject.None runs with no mastery rows.
          this.cases = new (string Item, string Station, Subject Branch, string Label)[5]
          {
            ("SwordIron", "forge", Subject.None, "no masteries: 20% of each material, floor"),
            ("SwordIron", "forge", Subject.Metal, "Metal 100%: all metal back, the rest only 20%"),
            ("ArmorLeatherChest", "piece_workbench", Subject.Leather, "Leather 100%: all leather and hide back"),
            ("Club", "piece_workbench", Subject.Wood, "Wood 100%: all wood back"),
            ("StaffFireball", "piece_magetable", Subject.MagicMaterial, "Magic 100%: all magic materials back")
          };
          this.index = 0;
          // NextCase loads cases[index] and yields with state 1, or runs the closing checks once
          // the cases are used up.
          return this.NextCase();
        case 1:
          this.state = -1;
          UnityEngine.GameObject prefab = ZNetScene.instance.GetPrefab(this.salvageCase.Station);
          // A missing station or item counts one problem and moves on to the next case without
          // yielding.
          if (prefab == null)
          {
            SelfTest.Line("  ! salvage: no station prefab " + this.salvageCase.Station);
            ++this.problems;
            ++this.index;
            return this.NextCase();
          }
          // The station is placed at the player's position plus SelfTest.Fw(p) times 2, and is
          // kept in spawned so it can be destroyed at the end.
          this.stationObject = UnityEngine.Object.Instantiate<UnityEngine.GameObject>(prefab, this.p.transform.position + SelfTest.Fw(this.p) * 2f, Quaternion.identity);
          this.spawned.Add(this.stationObject);
          this.current = SelfTest.W(0.8f);
          this.state = 2;
          return true;
        case 2:
          this.state = -1;
          this.station = this.stationObject.GetComponentInChildren<CraftingStation>();
          // Sets the player's crafting station through reflection on SetCraftingStation.
          // StartSalvage sets it again just before salvaging.
          if (this.station != null)
            HarmonyLib.Traverse.Create((object) this.p).Method("SetCraftingStation", (object) this.station).GetValue();
          this.item = SelfTest.GiveRaw(this.p, this.salvageCase.Item);
          if (this.item == null)
          {
            SelfTest.Line("  ! salvage: no item " + this.salvageCase.Item);
            ++this.problems;
            ++this.index;
            return this.NextCase();
          }
          this.recipe = ObjectDB.instance.GetRecipe(this.item);
          this.expected = new Dictionary<string, int>();
          foreach (Piece.Requirement requirement in this.recipe.m_resources)
          {
            if (requirement?.m_resItem != null)
            {
              int amount = requirement.GetAmount(1);
              int floor = Mathf.FloorToInt(amount * this.share);
              // With share 0.2, a material needing 20 returns floor(4.0) = 4, unless its class
              // chip equals the case branch, in which case all 20 come back. A material needing 3
              // gives floor(0.6) = 0 and is left out of expected.
              int back = this.salvageCase.Branch == Subject.None || CraftSalvage.ChipOf(CraftSalvage.ClassOf(requirement.m_resItem.name)) != this.salvageCase.Branch ? floor : amount;
              if (back > 0)
              {
                int had;
                // Adds to any existing entry, so two requirements for the same material are
                // summed.
                this.expected[requirement.m_resItem.name] = (this.expected.TryGetValue(requirement.m_resItem.name, out had) ? had : 0) + back;
              }
            }
          }
          this.wasEquipped = false;
          // Only the no-mastery case equips the item first, which also checks that salvage
          // unequips it. Branch cases salvage straight away.
          if (this.salvageCase.Branch != Subject.None)
            return this.StartSalvage();
          this.p.EquipItem(this.item);
          this.current = SelfTest.W(0.2f);
          this.state = 3;
          return true;
        case 3:
          this.state = -1;
          // Read after the yield. If equipping failed, the unequip condition in step 4 does not
          // apply.
          this.wasEquipped = this.p.IsItemEquiped(this.item);
          return this.StartSalvage();
        case 4:
          this.state = -1;
          Dictionary<string, int> after = SelfTest.SvBag(this.p);
          string returned = SelfTest.SvDiff(this.before, after);
          // Formats the expectation as sorted "Name +n" entries joined by AgComma, or AgNone when
          // nothing is expected. The returned text must equal this string exactly.
          string wanted = this.expected.Count > 0 ? string.Join(AgComma, this.expected.OrderBy<KeyValuePair<string, int>, string>(k => k.Key).Select<KeyValuePair<string, int>, string>(k => k.Key + " +" + k.Value.ToString()).ToArray<string>()) : AgNone;
          bool gone = !this.p.GetInventory().ContainsItem(this.item);
          bool unequipped = !this.p.IsItemEquiped(this.item);
          string recipeText = string.Join(AgComma, this.recipe.m_resources.Where<Piece.Requirement>(r => r?.m_resItem != null).Select<Piece.Requirement, string>(r => r.m_resItem.name + " " + r.GetAmount(1).ToString() + " [" + CraftSalvage.ClassOf(r.m_resItem.name).ToString() + "]").ToArray<string>());
          // A case passes only if salvage was allowed and returned true, the item left the
          // inventory, the returned text matches, and an item that had been equipped is no longer
          // equipped.
          bool ok = this.allowed && this.salvaged && gone && returned == wanted && (!this.wasEquipped || unequipped);
          if (!ok)
            ++this.problems;
          SelfTest.Line(string.Format("  salvage {0} at {1}, {2}: recipe [{3}], allowed {4}, salvaged {5}, item gone {6}", (object) this.salvageCase.Item, (object) this.salvageCase.Station, (object) this.salvageCase.Label, (object) recipeText, (object) this.allowed, (object) this.salvaged, (object) gone) + (this.salvageCase.Branch == Subject.None ? string.Format(", was equipped {0} -> unequipped {1}", (object) this.wasEquipped, (object) unequipped) : "") + ", returned [" + returned + "] (expected [" + wanted + "])" + (ok ? "" : "  ! FAIL"));
          // Empties the inventory after each case, so leftovers do not enter the next case's
          // snapshot.
          foreach (ItemDrop.ItemData left in this.p.GetInventory().GetAllItems().ToList<ItemDrop.ItemData>())
            this.p.GetInventory().RemoveItem(left);
          this.stationObject = (UnityEngine.GameObject) null;
          this.station = (CraftingStation) null;
          this.item = (ItemDrop.ItemData) null;
          this.recipe = (Recipe) null;
          this.expected = (Dictionary<string, int>) null;
          this.before = (Dictionary<string, int>) null;
          this.salvageCase = default;
          ++this.index;
          return this.NextCase();
      }
    }

    private bool StartSalvage()
    {
      this.before = SelfTest.SvBag(this.p);
      // Removes the salvaged item's own entry, so the snapshot holds only the rest of the bag.
      this.before.Remove(this.item.m_dropPrefab.name);
      if (this.station != null)
        HarmonyLib.Traverse.Create((object) this.p).Method("SetCraftingStation", (object) this.station).GetValue();
      this.allowed = CraftSalvage.Allowed(this.item);
      // Both results are stored, and step 4 needs both of them to be true.
      this.salvaged = CraftSalvage.Salvage(this.p, this.p.GetInventory(), this.item);
      this.current = SelfTest.W(0.3f);
      this.state = 4;
      return true;
    }

    private bool NextCase()
    {
      if (this.index < this.cases.Length)
      {
        this.salvageCase = this.cases[this.index];
        SelfTest.Clear(this.p);
        // Branch cases get a single SvChance row for their branch at 1f. The no-mastery case gets
        // an empty array.
        SelfTest.Rows(this.salvageCase.Branch == Subject.None ? new Mod[0] : new Mod[1]
        {
          SelfTest.SvChance(this.salvageCase.Branch, 1f)
        });
        this.current = SelfTest.W(0.3f);
        this.state = 1;
        return true;
      }
      // After the last case, a belt and an arrow must not be allowed for salvage. An item that
      // cannot be given is skipped without counting a problem.
      this.cases = null;
      SelfTest.Clear(this.p);
      SelfTest.Rows(new Mod[0]);
      foreach (string name in new string[2]{ "BeltStrength", "ArrowWood" })
      {
        ItemDrop.ItemData equipment = SelfTest.GiveRaw(this.p, name);
        if (equipment == null)
        {
          SelfTest.Line("  salvage " + name + ": no such item, skipped");
        }
        else
        {
          bool itemAllowed = CraftSalvage.Allowed(equipment);
          if (itemAllowed)
            ++this.problems;
          SelfTest.Line(string.Format("  salvage {0} (recipe {1}, stack max {2}): allowed {3} (expected False){4}", (object) name, (object) (ObjectDB.instance.GetRecipe(equipment) != null), (object) equipment.m_shared.m_maxStackSize, (object) itemAllowed, itemAllowed ? (object) "  ! FAIL" : (object) ""));
          this.p.GetInventory().RemoveItem(equipment);
        }
      }
      string nodeLine = StatText.DescribeMod(SelfTest.SvChance(Subject.Metal, 0.03f));
      // The node line passes when the DescribeMod text for SvChance(Metal, 0.03f) contains both
      // "3%" and "metal", so the wording around them can change.
      bool nodeOk = nodeLine != null && nodeLine.Contains("3%") && nodeLine.Contains("metal");
      if (!nodeOk)
        ++this.problems;
      SelfTest.Line("  node line: '" + nodeLine + "' (expected '+3% chance to recover each lost unit of metal on salvage')" + (nodeOk ? "" : "  ! FAIL"));
      // Destroys every station spawned in any case, skipping those that are already gone.
      foreach (UnityEngine.GameObject spawn in this.spawned)
      {
        if (spawn != null)
          ZNetScene.instance.Destroy(spawn);
      }
      SelfTest.Line("  salvage: " + (this.problems == 0 ? "OK" : this.problems.ToString() + " problem(s)"));
      SelfTest.Line("  errors: " + SelfTest.ErrStop());
      return false;
    }

    object System.Collections.Generic.IEnumerator<object>.Current
    {
      [DebuggerHidden] get => this.current;
    }

    [DebuggerHidden]
    void System.Collections.IEnumerator.Reset() => throw new System.NotSupportedException();

    object System.Collections.IEnumerator.Current
    {
      [DebuggerHidden] get => this.current;
    }
  }

  private sealed partial class cct : System.Collections.Generic.IEnumerator<object>, System.IDisposable, System.Collections.IEnumerator
  {
    private int aekz;
    private object aela;
    public  Player p;
    private SelfTest.qg aelb;
    private Progress aelc;
    private string[] aeld;
    private string[] aele;
    private ItemDrop.ItemData aelf;

    /// <summary>
    /// Stores the starting state in aekz.
    /// </summary>
    [DebuggerHidden]
    public cct(int a) => this.aekz = a;

    [DebuggerHidden]
    void System.IDisposable.Dispose()
    {
      // When disposed in state -3 or in states 2 to 4, aelg runs first. After that the array, item
      // and progress fields are cleared and the state becomes -2.
      if (this.aekz == -3 || (this.aekz >= 2 && this.aekz <= 4))
        this.aelg();
      this.aelc = (Progress) null;
      this.aeld = (string[]) null;
      this.aele = (string[]) null;
      this.aelf = (ItemDrop.ItemData) null;
      this.aekz = -2;
    }
  }
}
