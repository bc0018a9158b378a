/*
 * Feeds pathfinder, builder, farming and woodcutting credit from what the local player does in the
 * world. Motion and Tick are called periodically. Motion turns swimming distance and airtime into
 * whole units. Tick tracks a trip out from the bed and back, nights spent far from the bed, nearby
 * ore and dungeon discoveries, and fires waiting to be counted. Placed classifies a newly built
 * piece; fires that need no fuel go into a queue that FuelFree drains on the next Tick. Two
 * Minimap patches work as a pair: UpdateExplore opens a window in which each successful Explore is
 * counted per biome, and the totals are given when the window closes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using HarmonyLib;
using UnityEngine;
namespace PassiveTree
{
  public static class CraftQuestWorldAdapters
  {
    static Player Me { get { return Player.m_localPlayer; } }
    static CraftProgress CP
    {
      get { return Progress.Current == null ? null : Progress.Current.Craft; }
    }
    /// <summary>
    /// Returns Vector3.zero when no game or profile exists. Callers treat zero as "no bed set".
    /// </summary>
    public static Vector3 BedPosition
    {
      get
      {
        var profile = Game.instance == null ? null : Game.instance.GetPlayerProfile();
        return profile == null ? Vector3.zero : profile.GetCustomSpawnPoint();
      }
    }
    static string K(CraftQuestJournal.Active q)
    {
      return "q:" + q.Serial + ":";
    }
    static void Give(string action, string subject = "", int count = 1, Component obj = null)
    {
      if (Me != null) CraftWorkCredit.Give(Me, CraftWorkCredit.Context(Me, "pathfinder", action, subject, count, obj));
    }
    /// <summary>
    /// Adds context tags to a work record: wet, corpse run, a tool above 95% durability, two or
    /// more living hostile non-tamed creatures within 15 m, and standing at the foot of a mountain.
    /// </summary>
    public static void Facts(CraftWork e, Player p)
    {
      if (p == null) return;
      var SE = p.GetSEMan();
      if (SE.HaveStatusEffect(SEMan.s_statusEffectWet)) e.Facts.Add("wet");
      if (SE.HaveStatusEffect(CorpseRun)) e.Facts.Add("corpse");
      var tool = p.GetCurrentWeapon();
      if (tool != null && tool.m_shared.m_useDurability && tool.GetMaxDurability() > 0 &&
          tool.m_durability / tool.GetMaxDurability() > 0.95f) e.Facts.Add("tool");
      if (Character.GetAllCharacters().Count(c => c != null && !c.IsDead() && !c.IsTamed() && !c.IsPlayer() &&
          BaseAI.IsEnemy(p,c) && Utils.DistanceXZ(c.transform.position, p.transform.position) <= 15) >= 2)
        e.Facts.Add("enemies");
      var p0 = p.transform.position;
      var gen = WorldGenerator.instance;
      if (gen != null && p.GetCurrentBiome() != Heightmap.Biome.Mountain && !p.IsSwimming())
      {
        // Samples eight points 50 m away at 45° steps. The first point that is mountain biome with
        // ground higher than the player adds "mountain-foot" and ends the method.
        for (int k = 0; k < 8; k++)
        {
          float a = k * Mathf.PI / 4f;
          float x = p0.x + Mathf.Cos(a) * 50, z = p0.z + Mathf.Sin(a) * 50;
          if (gen.GetBiome(x, z) == Heightmap.Biome.Mountain && gen.GetHeight(x, z) > p0.y)
          {
            e.Facts.Add("mountain-foot"); return;
          }
        }
      }
    }
    /// <summary>
    /// Motion state. It is reset when the local player changes or server time moves backward;
    /// nightInitialized is reset too, so Tick re-reads the night state.
    /// </summary>
    static Player tracked;
    static Vector3 last;
    static double previous;
    static double airRemainder, swimRemainder;
    static bool swimming, airborne;
    static bool nightInitialized, wasNight;
    public static void Motion()
    {
      if (Me == null || CP == null || !CP.Balanced || ZNet.instance == null) return;
      var now = ZNet.instance.GetTimeSeconds();
      var pos = Me.transform.position;
      if (tracked != Me || now < previous)
      {
        tracked = Me;
        previous = now;
        last = pos;
        airRemainder = swimRemainder = 0;
        airborne = swimming = false;
        nightInitialized = false;
      }
      var delta = now - previous;
      // previous is not updated here, so short frames add up until 0.1 s has passed.
      if (delta < 0.1) return;
      var active = !Me.IsDead() && !Me.IsTeleporting() && !Me.IsAttached() && Me.GetStandingOnShip() == null;
      var biome = Me.GetCurrentBiome().ToString().ToLowerInvariant().Replace("blackforest","forest");
      // Samples longer than 0.5 s or jumps of 10 m or more are skipped, as are states where the
      // player is dead, teleporting, attached or on a ship.
      if (active && delta > 0 && delta < 0.5 && Utils.DistanceXZ(last, pos) < 10)
      {
        if (swimming && Me.IsSwimming() && Me.GetMoveDir().sqrMagnitude > 0.01f)
        {
          swimRemainder += Utils.DistanceXZ(last, pos);
          // Fractions are carried over. Example: 0.6 m then 0.7 m gives 1.3, so one unit is
          // credited and 0.3 remains.
          int whole = (int)swimRemainder;
          if (whole > 0) { swimRemainder -= whole; Give("swim", biome, whole); }
        }
        // Airtime needs the previous sample airborne as well, so a single step off a ledge does
        // not count.
        if (airborne && !Me.IsOnGround() && !Me.IsSwimming())
        {
          airRemainder += delta;
          int whole = (int)airRemainder;
          if (whole > 0) { airRemainder -= whole; Give("airtime", biome, whole); }
        }
      }
      swimming = active && Me.IsSwimming();
      airborne = active && !Me.IsOnGround() && !Me.IsSwimming();
      previous = now;
      last = pos;
    }
    public static void Tick(double dt)
    {
      if (Me == null || CP == null || !CP.Balanced || ZNet.instance == null || EnvMan.instance == null) return;
      var pos = Me.transform.position;
      {
        // Records every biome the player has stood in, keyed by the enum name.
        CP.Work.Set("composer.visited." + Me.GetCurrentBiome().ToString(), 1);
      }
      {
        var active = !Me.IsDead() && !Me.IsTeleporting() && !Me.IsAttached() && Me.GetStandingOnShip() == null;
        var bed = BedPosition;
        if (CraftQuestEvents.Current("pathfinder", "bed-return", out CraftQuestJournal.Active journey,
            out CraftTaskSpec bedTask, out string path) && bed != Vector3.zero)
        {
          var key = K(journey);
          var work = CP.Work;
          // The bed is identified by its exact x:z text. Moving the bed clears the outbound flag
          // and the quest's progress.
          var signature = bed.x.ToString("R", CultureInfo.InvariantCulture) + ":" + bed.z.ToString("R", CultureInfo.InvariantCulture);
          if (work.Text(key + "bed") != signature)
          {
            work.Text(key + "bed", signature);
            work.Set(key + "outbound", 0);
            CP.Quests.ResetProgress(path);
          }
          var distance = Utils.DistanceXZ(pos, bed);
          // Done follows the farthest distance but is capped at Count-1, so distance alone never
          // completes the task. Example: with Count 300, reaching 320 m sets outbound and Done
          // 299; coming back within 30 m of the bed credits 300.
          if (active && !Me.IsSwimming())
          {
            if (distance >= journey.Count) work.Set(key + "outbound", 1);
          int measured = Math.Min((int)distance,journey.Count - 1);
          if (measured > journey.Done) journey.Done = measured; }
          if (active && work.Get(key + "outbound") > 0 && Utils.DistanceXZ(pos, bed) <= 30)
          {
            Give("bed-return", "", journey.Count);
            work.Set(key + "outbound", 0);
            // An unfinished journey starts over from zero for the next trip.
            if (!journey.Finished) journey.Done = 0;
          }
        }
      }
      {
        var night = EnvMan.IsNight();
        var day = EnvMan.instance.GetDay();
        // The first tick after a reset only takes the current state, so loading in at night is not
        // treated as nightfall.
        if (!nightInitialized) { nightInitialized = true; wasNight = night; }
        else if (night && !wasNight && day != lastNight)
        {
          lastNight = day;
          var spot = BedPosition;
          // Counts at most once per day number through lastNight, and once per world and day
          // through the persisted Once key, when the player is active, has a bed, and is at least
          // 600 m from it.
          if (Me.IsDead() == false && !Me.IsTeleporting() && !Me.IsAttached() && Me.GetStandingOnShip() == null && spot != Vector3.zero && Utils.DistanceXZ(pos, spot) >= 600)
            if (CP.Work.Once("night-away:" + ZNet.instance.GetWorldUID() + ":" + day)) Give("night-away");
        }
        wasNight = night;
      }
      DiscoverNear();
      FuelFree();
    }
    public static void Discovered(Component obj, string action, string subject)
    {
      if (obj == null || Me == null || CP == null || !CP.Balanced) return;
      var world = ZNet.instance.GetWorldUID().ToString();
      var key = CraftWorkCredit.Id(obj);
      // Objects without an id are keyed by their rounded x:z position.
      if (key.Length == 0) { var q = obj.transform.position; key = Mathf.RoundToInt(q.x) + ":" + Mathf.RoundToInt(q.z); }
      // Once fails on a key already used, so each object is credited once per world and action.
      if (!CP.Work.Once("discovered:" + world + ":" + action + ":" + key)) return;
      if (Me == null) return;
      var e = CraftWorkCredit.Context(Me, "pathfinder", action, subject, 1, obj);
      if (e.Object.Length == 0) e.Object = "at:" + key;
      CraftWorkCredit.Give(Me, e);
    }
    static readonly int CorpseRun = "CorpseRun".GetStableHashCode();
    static int lastNight = -1;
    static readonly List<MineRock5> veins = new List<MineRock5>();
    static readonly List<MineRock> rocks = new List<MineRock>();
    static readonly List<Destructible> destructibles = new List<Destructible>();
    static readonly Dictionary<string,int> revealed = new Dictionary<string,int>();
    public static string Ore(DropTable table)
    {
      // Picks the first drop that is one of the listed ores and normalizes it. A table with no
      // listed ore gives null.
      var area = (table == null || table.m_drops == null) ? null : table.m_drops.Select(d => d.m_item == null ? null : d.m_item.name)
        .FirstOrDefault(s => s != null && new[] { "CopperOre", "TinOre", "IronScrap", "SilverOre", "FlametalOreNew", "FlametalOre" }.Contains(s));
      return area == null ? null : CraftWorkRuntime.Normalize(area);
    }
    public static bool IsQuestDungeon(string prefab)
    {
      var catalogue = CraftQuestComposer.Templates.TryGetValue("pathfinder-find-dungeons", out var dungeon)
        ? dungeon.Targets.Any(x => x.Is(prefab))
        : false;
      return catalogue;
    }
    static void DiscoverNear()
    {
      // Nothing is discovered inside interiors. The scan radius is 15 m.
      if (Me.InInterior()) return;
      var pos = Me.transform.position;
      foreach (var vein in Registry.Near(Registry.Veins, veins, pos, 15))
      {
        var ore = Ore(vein.m_dropItems);
        // Veins and rocks that MapSight reports as spent are skipped. Destructibles get no such
        // check.
        if (ore != null && !MapSight.Spent(vein)) Discovered(vein, "find-deposit", ore);
      }
      foreach (var rock in Registry.Near(Registry.Rocks, rocks, pos, 15))
      {
        var ore = Ore(rock.m_dropItems);
        if (ore != null && !MapSight.Spent(rock)) Discovered(rock, "find-deposit", ore);
      }
      foreach (var destructible in Registry.Near(Registry.Destructibles, destructibles, pos, 15))
      {
        var ore = Ore(WeakSpots.OreTable(destructible));
        if (ore != null) Discovered(destructible, "find-deposit", ore);
      }
      foreach (var location in Location.s_allLocations)
      {
        if (location != null && Utils.DistanceXZ(pos, location.transform.position) <= 15)
        {
          var prefab = Utils.GetPrefabName(location.gameObject);
          if (Dungeons.IsDungeonLocation(prefab) || IsQuestDungeon(prefab))
            Discovered(location, "find-dungeon", prefab);
        }
      }
    }
    /// <summary>
    /// Fires placed by this player, paired with their placed stamp. Drained and cleared on every
    /// Tick.
    /// </summary>
    static readonly List<(Fireplace,long)> newFires = new List<(Fireplace,long)>();
    static void FuelFree()
    {
      foreach (var item in newFires)
      {
        var fire = item.Item1;
        var serial = item.Item2;
        if (fire == null || Me == null) continue;
        var view = fire.GetComponent<ZNetView>();
        if (view == null || !view.IsValid()) continue;
        var z = view.GetZDO();
        // Fires that never need fuel, or are already full with fuel rounded up, get credit here.
        // Other fires get theirs when someone refuels them, through the Fireplace patch.
        if (fire.m_infiniteFuel || !fire.m_canRefill || Mathf.CeilToInt(z.GetFloat(ZDOVars.s_fuel)) >= fire.m_maxFuel)
        {
          var e = CraftWorkCredit.Context(Me, "builder", "new-light-fuel", Utils.GetPrefabName(fire.gameObject), 1, fire);
          e.Facts.Add("placed:" + serial.ToString());
          CraftWorkCredit.Give(Me, e);
        }
      }
      newFires.Clear();
    }
    [HarmonyPatch(typeof(Minimap), "UpdateExplore")]
    static class NaturalExplore
    {
      static void Prefix(Player player)
      {
        // Only the living, non-teleporting local player's own exploration counts.
        naturalExplore = player == Me && Me != null && !Me.IsDead() && !Me.IsTeleporting();
        revealed.Clear();
      }
      static void Postfix()
      {
        naturalExplore = false;
        foreach (var kv in revealed) Give("map-reveal", kv.Key, kv.Value);
        revealed.Clear();
      }
      /// <summary>
      /// Clears the flag and the counts even if UpdateExplore throws, so a failed pass cannot count
      /// later reveals.
      /// </summary>
      static void Finalizer() { naturalExplore = false; revealed.Clear(); }
    }
    static bool naturalExplore;
    [HarmonyPatch(typeof(Minimap), "Explore", new Type[] { typeof(int), typeof(int) })]
    static class Reveal
    {
      // Each successful Explore inside the window adds one to the count for the player's current
      // biome.
      static void Postfix(bool __result)
      {
        if (!naturalExplore || !__result || Me == null) return;
        var biome = Me.GetCurrentBiome().ToString().ToLowerInvariant().Replace("blackforest","forest");
        int count; revealed.TryGetValue(biome, out count); revealed[biome] = count + 1;
      }
    }
    public static void Placed(Piece __instance, long uid)
    {
      if (Me == null || uid != Me.GetPlayerID() || CP == null || !CP.Balanced) return;
      var view = __instance.GetComponent<ZNetView>();
      if (view == null || !view.IsValid() || !view.IsOwner()) return;
      var z = view.GetZDO();
      // A new bed resets the "new-bed" state even when the piece is reused, because this runs
      // before the reused check.
      if (__instance.GetComponent<Bed>() != null) CraftWorkRuntime.Reset("new-bed");
      if (z.GetInt("pt.work.reused") > 0) return;
      var plant = __instance.GetComponent<Plant>();
      if (plant != null)
      {
        // A plant whose grown prefabs include a tree counts as woodcutter tree planting under the
        // tree prefab. Otherwise the first grown prefab's pickable item gives farmer crop credit.
        // A plant with neither gives nothing.
        var grown = plant.m_grownPrefabs ?? new GameObject[0];
        var treeHarvest = grown.Any(g => g != null && g.GetComponent<TreeBase>() != null);
        var result = treeHarvest ? grown.First(g => g != null && g.GetComponent<TreeBase>() != null)
          : grown.FirstOrDefault(g => g != null);
        var prefab = result == null ? null : treeHarvest ? result : result.GetComponent<Pickable>()?.m_itemPrefab;
        if (prefab == null) return;
        var produced = Utils.GetPrefabName(prefab);
        CraftWorkCredit.Give(Me, CraftWorkCredit.Context(Me, treeHarvest ? "woodcutter" : "farmer",
          treeHarvest ? "tree-plant" : "plant-crop", CraftWorkRuntime.Normalize(produced), 1, __instance));
        return;
      }
      // A lantern with no Fireplace is credited at once, while a lantern that has one goes through
      // the fire queue.
      if (Utils.GetPrefabName(__instance.gameObject) == "piece_lantern" && __instance.GetComponent<Fireplace>() == null)
      {
        var placed = CraftWorkCredit.Context(Me, "builder", "new-light-fuel", "piece_lantern", 1, __instance);
        placed.Facts.Add("placed:" + z.GetLong("pt.work.placed").ToString());
        CraftWorkCredit.Give(Me, placed);
      }
      var fire = __instance.GetComponent<Fireplace>();
      if (fire != null) newFires.Add((fire, z.GetLong("pt.work.placed")));
      // Ships and pieces without a material give no building credit.
      if (__instance.GetComponent<Ship>() == null)
      {
        var material = CraftWorkWorld.Material(__instance);
        if (material.Length > 0)
        {
          var built = CraftWorkCredit.Context(Me, "builder", "place-building", material, 1, __instance);
          built.Facts.Add("placed:" + z.GetLong("pt.work.placed").ToString());
          CraftWorkCredit.Give(Me, built);
        }
      }
    }
  }
}
