/*
 * Drives the fight side of one hall map cell by cell, keeping every per-cell fact in the shared Z
 * store under keys built by C(cell, name). StartFight sets the cell's state to 1 and records who
 * is in the room, how many mobs are planned ("plan"), how many are spawned so far ("sp"), and the
 * elites and first wave. SpecialStart then adds bosses, keepers or guards according to the room
 * rule. SpawnBatch, TopUp, Leash, DangerTick and SpecialTick run against a live cell. ClearCell
 * moves it to state 2 and places rewards. MineAsk, MonolithOpen, Specials and SpecialMay answer
 * the stand and mining requests against that same stored state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PassiveTree.Encounters.Halls;
using PassiveTree.Loot;
using UnityEngine;

namespace PassiveTree.Encounters.HallMaps {
public partial class HallMapRun : MonoBehaviour {
  private readonly Dictionary<long, Action<bool, string>> waiting =
    new Dictionary<long, Action<bool, string>>();
  private readonly Dictionary<int, GameObject> cellGos = new Dictionary<int, GameObject>();
  private readonly Dictionary<int, (GameObject go, string sig)> cellProps =
    new Dictionary<int, (GameObject go, string sig)>();
  private readonly List<HallMapProp> props = new List<HallMapProp>();
  private string gridFor = "";
  private readonly Dictionary<int, CellFx> cellFx = new Dictionary<int, CellFx>();
  private readonly HashSet<Collider> passing = new HashSet<Collider>();
  private readonly HashSet<Collider> shutBehind = new HashSet<Collider>();
  private readonly HashSet<string> mineAsked = new HashSet<string>();
  private int affxLoads = -1;
  private readonly List<Pending> pending = new List<Pending>();
  private string pendingSeen = "";
  private readonly Dictionary<ZDOID, float> unseenSince = new Dictionary<ZDOID, float>();
  /// <summary>
  /// Per-cell Time.time before which DangerTick will not drop another rock; an absent entry means a
  /// rock may fall on the next tick.
  /// </summary>
  private readonly Dictionary<int, float> nextRock = new Dictionary<int, float>();
  private readonly Dictionary<int, float> nextReinforce = new Dictionary<int, float>();
  private readonly Dictionary<int, int> noSpot = new Dictionary<int, int>();

  /// <summary>
  /// Raises the planned count when new living players walk into a cell already fighting. Secret
  /// rooms are left alone. The old count is taken with at least one player, so an empty "pm" list
  /// is treated as a party of one. If RoomNumber rises from was to now, "plan" grows by exactly now
  /// - was.
  /// </summary>
  private void TopUp(PlacedCell cell, List<Player> living) {
    if (SecretOf(cell) != null) return;
    var counted = Ids(Z.GetString(C(cell.Index, "pm")));
    var fresh = InHall(cell, living).Where(id => !counted.Contains(id)).ToList();
    if (fresh.Count == 0) return;
    int was = RoomNumber(Mathf.Max(1, counted.Count));
    counted.AddRange(fresh);
    int now = RoomNumber(counted.Count);
    Z.Set(C(cell.Index, "pm"), Join(counted));
    if (now > was) Z.Set(C(cell.Index, "plan"), Z.GetInt(C(cell.Index, "plan")) + (now - was));
    Plugin.Log?.LogInfo($"[Halls/maps] {RunId}: " +
      $"{fresh.Count} more joined the fight in cell {cell.C},{cell.R}: " +
      $"party in room {counted.Count}, count {was} -> {now}");
  }

  /// <summary>
  /// Party size comes from PartyIn, while "pm" is rebuilt from living present players standing in
  /// this cell. Secret rooms replace the count with their own scaled "count" value (zero if they
  /// have no roster) and drop elites.
  /// </summary>
  private void StartFight(PlacedCell cell, List<Player> present) {
    var z = Z; var affix = Affixes;
    int party = PartyIn(cell.Index);
    int enemies = HallsParty.Count(Mathf.Max(4, Mathf.RoundToInt(K("hmap.room-mobs"))), party, HallsDefs.K("halls.party.count"));
    int elites = Mathf.RoundToInt(K("hmap.elites") + affix.Elites) + HallsParty.Elites(party, HallsDefs.K("halls.party.elite-per"));
    var secret = SecretOf(cell);
    if (secret != null) {
      enemies = secret.Roster == null ? 0 : HallsParty.Count(Mathf.Max(1, Mathf.RoundToInt(secret.K("count"))), party, HallsDefs.K("halls.party.count"));
      elites = 0;
    }
    var lv = Living;
    // The player ids stored here are the baseline that TopUp later compares against.
    z.Set(C(cell.Index, "pm"), Join(Present().Where(p => lv.Contains(p.GetPlayerID()) && Plan.CellAt(Local(p.transform.position))?.Index == cell.Index).Select(p => p.GetPlayerID())));
    z.Set(C(cell.Index, "st"), 1);
    z.Set(C(cell.Index, "plan"), enemies + elites);
    z.Set(C(cell.Index, "sp"), 0);
    z.Set(C(cell.Index, "ids"), "");
    var layout = HallMapLayouts.CellOf(cell);
    var rng = new System.Random(LootDrops.SeedOf(RunId + ":fight:" + cell.Index));
    OpenDoors(cell);
    var eliteSpots = layout.AnchorsWhere("elite", t => HallMapTags.Anchor(t, cell.Ctx)).Select(a => World(cell.At + a.Pos)).ToList();
    int livingElites = 0;
    for (int i = 0; i < elites; i++) {
      // Elites take the elite anchors in turn and reuse them once those run out, shifted 1.5 m on
      // x and z. With 2 anchors and 3 elites, elite 2 stands at anchor 0 plus (1.5, 0, 1.5). With
      // no anchors every elite goes to cell offset (6, 0, 6).
      var pos = eliteSpots.Count > 0 ? eliteSpots[i % eliteSpots.Count] + (i >= eliteSpots.Count ? new Vector3(1.5f, 0, 1.5f) : Vector3.zero) : World(cell.At + new Vector3(6, 0, 6));
      // In blight rooms elites become a mist Brute kin, or a Special kin if no Brute exists, at
      // the Mistlands level.
      var live = RuleOf(cell) == "blight" ? (BlightMist.MistKin(RunicBiomeKin.Slot.Brute, UnityEngine.Random.value) ?? BlightMist.MistKin(RunicBiomeKin.Slot.Special, UnityEngine.Random.value)) : null;
      Queue(live != null ? live.name : HallMapSpawns.EliteFor(cell.Biome, cell.Room.Type),
        Ground(pos), cell.Index, 1, live != null ? BiomeLevels.Of(Heightmap.Biome.Mistlands) : 0, 1.6f + i * 0.2f);
      livingElites++;
    }
    z.Set(C(cell.Index, "sp"), livingElites);
    // The first wave never exceeds the planned enemies. Outside secret rooms it also leaves room
    // for elites under the cap: with cap 8 and 2 elites, at most 6 spawn now. Secret rooms use the
    // full cap.
    int firstWave = Mathf.Min(secret != null ? Mathf.RoundToInt(K("hmap.cap")) : Mathf.Min(Mathf.RoundToInt(K("hmap.cap")) - elites, HallsParty.Count(Mathf.Max(4, Mathf.RoundToInt(K("hmap.first-wave"))), party, HallsDefs.K("halls.party.count"))), enemies);
    SpawnBatch(cell, firstWave, present, true);
    if (affix.Mines > 0f) {
      // Mine points are drawn from the spawn groups in an order shuffled by an rng seeded from the
      // run id and cell. The same run therefore always picks the same points.
      var picks = Groups(layout, cell.At, cell.Ctx).SelectMany(g => g).OrderBy(_ => rng.Next())
        .Take(Mathf.RoundToInt(affix.Mines)).Select(w => Local(w)).ToList();
      // Stored as local "x,z" pairs with one decimal in invariant culture, separated by ";", which
      // is the format MinePoints parses back.
      z.Set(C(cell.Index, "mn"), string.Join(";", picks.Select(p => p.x.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + "," + p.z.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture))));
    }
    SpecialStart(cell);
    if (secret != null) Reveal(cell);
    Broadcast(FxKind.Sealed, World(cell.At), 0, 3f, cell.Index.ToString(System.Globalization.CultureInfo.InvariantCulture));
    Plugin.Log?.LogInfo($"[Halls/maps] {RunId}: fight in cell {cell.C},{cell.R} ({cell.Room.Id}): " +
      $"{enemies} enemies + {elites} elites, party {party}");
  }

  /// <summary>Trickle reinforcements out of the doorways.</summary>
  private int SpawnBatch(PlacedCell cell, int count, List<Player> present, bool first) {
    if (count <= 0) return 0;
    var layout = HallMapLayouts.CellOf(cell);
    int n = Z.GetInt(C(cell.Index, "sp"));
    var rng = new System.Random(LootDrops.SeedOf(RunId + ":spawn:" + cell.Index + ":" + n));
    var spots = Spots(Groups(layout, cell.At, cell.Ctx), count, OpenDoors(cell), present, rng);
    var pool = SecretOf(cell)?.Roster ?? HallMapSpawns.For(cell.Biome, cell.Room.Type);
    bool blight = RuleOf(cell) == "blight";
    for (int i = 0; i < spots.Count; i++) {
      // In blight rooms every fourth mob (i % 4 == 3) is a Special kin and the rest are Stray kin.
      // Otherwise it draws from the secret roster or the biome/room pool.
      var live = blight ? BlightMist.MistKin(i % 4 == 3 ? RunicBiomeKin.Slot.Special : RunicBiomeKin.Slot.Common, (float)rng.NextDouble()) : null;
      Queue(live != null ? live.name : pool[rng.Next(pool.Length)],
        spots[i], cell.Index, 0, live != null ? BiomeLevels.Of(Heightmap.Biome.Mistlands) : 0, (first ? 1.3f : 1.1f) + i * 0.12f);
    }
    Z.Set(C(cell.Index, "sp"), n + spots.Count);
    if (spots.Count > 0) Fx("sfx_DraugrSpawn", spots[0]);
    return spots.Count;
  }

  /// <summary>The leash: a mob past the cell gets carried back. Sweep, not policy.</summary>
  private void Leash(PlacedCell cell) {
    foreach (var c in Mobs(cell.Index)) {
      // Only mobs whose network view this peer owns are moved.
      if (!c.m_nview.IsOwner()) continue;
      var d = Local(c.transform.position) - cell.At;
      // The allowed box is ±16.5 m horizontally around the cell origin and 6 m below to 12 m above
      // it. Anything outside is set down within ±6 m of the centre, 0.4 m up, with its rigidbody
      // put to sleep.
      if (Mathf.Abs(d.x) > 16.5f || Mathf.Abs(d.z) > 16.5f || d.y < -6f || d.y > 12f) {
        c.transform.position = World(cell.At + new Vector3(UnityEngine.Random.Range(-6f, 6f), 0.4f, UnityEngine.Random.Range(-6f, 6f)));
        c.m_body?.Sleep();
      }
    }
  }

  private void ClearCell(PlacedCell cell) {
    var z = Z;
    // The state check allows only a fighting cell to clear, so rewards and effects happen once
    // even if this is called repeatedly.
    if (CellState(cell.Index) != 1) return;
    z.Set(C(cell.Index, "st"), 2); // cleared stays cleared (Halls parity)
    PlaceRewards(cell);
    Broadcast(FxKind.Cleared, World(cell.At), 0, 4f, cell.Index.ToString(System.Globalization.CultureInfo.InvariantCulture));
    Fx("sfx_offering", World(cell.At + Vector3.up));
    Plugin.Log?.LogInfo($"[Halls/maps] {RunId}: cell {cell.C},{cell.R} cleared");
  }

  /// <summary>Rockfall: the host's timer and a broadcast at a point near a player in the cell.</summary>
  private void DangerTick(PlacedCell cell, List<Player> living) {
    var affix = Affixes;
    if (affix.Rockfall <= 0) return;
    // The interval is max(4, 12 / Rockfall) seconds: Rockfall 2 gives 6 s, and Rockfall 4 is
    // clamped from 3 s up to 4 s. The timer advances before the player check, so an empty cell
    // still waits a full interval.
    if (nextRock.TryGetValue(cell.Index, out float next) && Time.time < next) return;
    nextRock[cell.Index] = Time.time + Mathf.Max(4f, 12f / affix.Rockfall);
    var here = living.Where(p => { var c0 = Plan.CellAt(Local(p.transform.position)); return c0 != null && c0.Index == cell.Index; }).ToList();
    if (here.Count == 0) return;
    var p = here[UnityEngine.Random.Range(0, here.Count)];
    // The rock lands 1.5–4 m ahead of a random player in the cell, jittered ±1.5 m on x and z.
    var at = p.transform.position + p.transform.forward * UnityEngine.Random.Range(1.5f, 4f) +
      new Vector3(UnityEngine.Random.Range(-1.5f, 1.5f), 0f, UnityEngine.Random.Range(-1.5f, 1.5f));
    if (OpenDoors(cell).Any(d => HallsRooms.Flat(d, at) < 3.5f)) return; // not under a doorway
    Broadcast(FxKind.Rock, at, 1.8f, 1.6f, "");
  }

  /// <summary>Mining asks from everyone; one per point per cell.</summary>
  private bool MineAsk(int cell, int idx, out string payload) {
    payload = "";
    // Only when Status is 3 and the cell is fighting (1) or cleared (2) can a point be mined. An
    // index outside the stored points is refused.
    var state = Status != 3 ? -1 : CellState(cell);
    if (state != 1 && state != 2) return false;
    var pts = MinePoints(cell);
    if (idx < 0 || idx >= pts.Count) return false;
    // The broadcast happens only when TakeBit on the cell's "mnm" key accepts this index.
    if (!TakeBit(C(cell, "mnm"), idx)) return false;
    Broadcast(FxKind.Mine, World(pts[idx]), 3f, 0.9f);
    return true;
  }

  /// <summary>
  /// Entries that are not exactly two invariant-culture floats are dropped. y is always 0, and the
  /// points are in local coordinates as StartFight wrote them.
  /// </summary>
  internal List<Vector3> MinePoints(int cell) =>
    (Z?.GetString(C(cell, "mn")) ?? "").Split(new[] { ';' }, System.StringSplitOptions.RemoveEmptyEntries)
      .Select(s => s.Split(',')).Where(p => p.Length == 2 && float.TryParse(p[0], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float px) && float.TryParse(p[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float pz))
      .Select(p => new Vector3(float.Parse(p[0], System.Globalization.CultureInfo.InvariantCulture), 0f, float.Parse(p[1], System.Globalization.CultureInfo.InvariantCulture))).ToList();

  /// <summary>
  /// A null cell or room, or a null rule, yields "", which matches none of the rule names.
  /// </summary>
  internal static string RuleOf(PlacedCell c) => c?.Room == null ? "" : c.Room.Rule ?? "";
  internal string RuleAt(int cell) => RuleOf(Plan?.Cell(cell));

  /// <summary>
  /// The prefab queued as the rare-keeper guardian, chosen by theme.
  /// </summary>
  private static string Keeper(Theme b) => b switch {
    Theme.Swamp or Theme.Mist => "Draugr_Elite",
    _ => "Draugr_Elite",
  };

  private void SpecialStart(PlacedCell cell) {
    var z = Z; var layout = HallMapLayouts.CellOf(cell); string rule = RuleOf(cell);
    List<Vector3> Anchors(string tag) => layout.AnchorsWhere(tag, t => HallMapTags.Anchor(t, cell.Ctx)).Select(a => Ground(World(cell.At + a.Pos))).ToList();
    int wanted = 0;
    // Secret rooms, then non-unique boss rooms, take precedence over the rule checks. Every queued
    // special is counted in wanted so "plan" and "sp" can be raised together at the end.
    if (cell.Room.Secret != null) wanted += SecretStart(cell, Anchors("boss-extra"));
    else if (cell.Room.Type == RoomType.BossRoom && !cell.Room.Unique) {
      var picks = HallMapBossRules.BossesOf(Map, cell.Room.Id, cell.Room.Biome);
      var bossSpots = Anchors("boss-extra");
      var bossBase = bossSpots.Count > 0 ? bossSpots[0] : Ground(World(cell.At));
      for (int i = 0; i < picks.Count; i++) {
        // Boss names with no prefab in the scene are skipped and not counted.
        if (ZNetScene.instance?.GetPrefab(picks[i]) == null) continue;
        // Bosses beyond the anchors ring the first spot at 5 m in 120° steps. With one anchor,
        // boss 1 sits at 120° and boss 2 at 240°.
        Vector3 pos = i < bossSpots.Count ? bossSpots[i] : bossBase + Quaternion.Euler(0, i * 120f, 0) * new Vector3(0f, 0f, 5f);
        Queue(picks[i], pos, cell.Index, 4, HallsBosses.NativeOf(picks[i]), 2.2f + i * 0.4f);
        wanted++;
      }
      Plugin.Log?.LogInfo($"[Halls/maps] {RunId}: boss room {cell.C},{cell.R}: {string.Join(", ", picks)}");
    } else if (rule == "rare-keeper") {
      var gsp = Anchors("guardian"); var gp = gsp.Count > 0 ? gsp[0] : Ground(World(cell.At));
      Queue(Keeper(cell.Biome), gp, cell.Index, 4, 0, 2.2f);
      wanted++;
      // The keeper's room tracks up to 3 chests, with "chm" reset to 0 and "pre" set to 1.
      z.Set(C(cell.Index, "ch"), Mathf.Min(3, layout.AnchorsOf("chest").Count));
      z.Set(C(cell.Index, "chm"), 0L); z.Set(C(cell.Index, "pre"), 1);
    } else if (rule == "monoliths") {
      var racks = Slots(cell, Src.Rack);
      var guards = layout.AnchorsWhere("guard", t => HallMapTags.Anchor(t, cell.Ctx));
      for (int i = 0; i < guards.Count && racks.Count > 0; i++) {
        int nearest = 0; float bd = float.MaxValue;
        // Each guard's slot is the index of the rack nearest to it by squared distance, so several
        // guards can share one rack.
        for (int j = 0; j < racks.Count; j++) { float d = (racks[j].Pos - guards[i].Pos).sqrMagnitude; if (d < bd) { bd = d; nearest = j; } }
        Queue(HallMapSpawns.EliteFor(cell.Biome, RoomType.Armory), Ground(World(cell.At + guards[i].Pos)), cell.Index, 5, 0, 1.8f + i * 0.2f, nearest);
        wanted++;
      }
      z.Set(C(cell.Index, "rk"), Mathf.Min(3, racks.Count)); z.Set(C(cell.Index, "rkm"), 0L); z.Set(C(cell.Index, "pre"), 1);
      // "mt" is the current trial index, "mw" marks whether its wave is up, and "mo" is the mask
      // of racks opened so far.
      z.Set(C(cell.Index, "mt"), 0); z.Set(C(cell.Index, "mw"), 0); z.Set(C(cell.Index, "mo"), 0);
    } else if (rule == "rune-racks") {
      var from = Anchors("guard");
      for (int i = 0; i < from.Count; i++) {
        // Rune-rack guard i takes slot i, and SpecialMay maps racks 2i and 2i+1 to it.
        Queue(HallMapSpawns.EliteFor(cell.Biome, RoomType.Armory), from[i], cell.Index, 5, 0, 1.8f + i * 0.25f, i);
        wanted++;
      }
      z.Set(C(cell.Index, "rk"), Mathf.Min(8, layout.AnchorsOf("rack").Count)); z.Set(C(cell.Index, "rkm"), 0L); z.Set(C(cell.Index, "pre"), 1);
    }
    if (wanted > 0) {
      z.Set(C(cell.Index, "plan"), z.GetInt(C(cell.Index, "plan")) + wanted);
      z.Set(C(cell.Index, "sp"), z.GetInt(C(cell.Index, "sp")) + wanted);
    }
  }

  /// <summary>The early gate: specials come first.</summary>
  private bool SpecialEarly(int cell) {
    // True only while the cell is fighting (state 1) and has one of the three stand rules.
    var r = RuleAt(cell);
    return (r == "rare-keeper" || r == "rune-racks" || r == "monoliths") && CellState(cell) == 1;
  }
  /// <summary>
  /// Rules other than monoliths are done at once. Monoliths are done only when "mt" has passed
  /// every rack.
  /// </summary>
  private bool SpecialDone(PlacedCell cell) =>
    RuleOf(cell) != "monoliths" || Z.GetInt(C(cell.Index, "mt")) >= Count(cell.Index, Src.Rack);



  /// <summary>
  /// Each trial has two phases. While "mw" is 0 it wakes a wave around rack "mt" and sets "mw" to
  /// 1. It then waits until nothing for that slot is pending or alive, opens the rack's bit in
  /// "mo", advances "mt" and resets "mw".
  /// </summary>
  private void SpecialTick(PlacedCell cell) {
    if (RuleOf(cell) != "monoliths") return;
    var z = Z;
    int trial = z.GetInt(C(cell.Index, "mt")), total = Count(cell.Index, Src.Rack);
    if (trial >= total) return;
    var racks = Slots(cell, Src.Rack);
    if (trial >= racks.Count) return;
    var at = Ground(World(cell.At + racks[trial].Pos));
    if (z.GetInt(C(cell.Index, "mw")) == 0) {
      int wave = HallsParty.Count(Mathf.Max(1, Mathf.RoundToInt(K("hmap.mono-kin"))), PartyIn(cell.Index), HallsDefs.K("halls.party.count"));
      int spawned = 0;
      var biome = HallsDefs.BiomeOf(cell.Biome);
      for (int i = 0; i < wave; i++) {
        // The pattern repeats every four: slots 0 and 1 are Stray, slot 2 is Special and slot 3 is
        // Brute.
        var slot = i % 4 == 3 ? RunicBiomeKin.Slot.Brute : i % 4 == 2 ? RunicBiomeKin.Slot.Special : RunicBiomeKin.Slot.Common;
        // Meadows and Black Forest use no biome kin. Those biomes, or any biome lacking a kin,
        // fall back to RunicKin at the Black Forest level.
        var live = biome is Heightmap.Biome.Meadows or Heightmap.Biome.BlackForest ? null : RunicBiomeKin.For(biome, slot, (uint)UnityEngine.Random.Range(0, 997));
        int level = BiomeLevels.Of(biome);
        if (live == null) {
          var rank = slot == RunicBiomeKin.Slot.Special ? RunicKin.Rank.Shaman : slot == RunicBiomeKin.Slot.Brute ? RunicKin.Rank.Brute : RunicKin.Rank.Common;
          live = RunicKin.Ensure(rank); level = BiomeLevels.Of(Heightmap.Biome.BlackForest);
        }
        if (live == null) continue;
        // Guardians spread evenly on a 5.5 m circle; a wave of 4 stands at 0°, 90°, 180° and 270°
        // around the rack.
        float a = (float)i / Mathf.Max(1, wave) * Mathf.PI * 2f;
        Queue(live.name, Ground(at + new Vector3(Mathf.Sin(a), 0f, Mathf.Cos(a)) * 5.5f), cell.Index, 3, level, 1.3f + i * 0.15f, trial);
        spawned++;
      }
      z.Set(C(cell.Index, "mw"), 1); z.Set(C(cell.Index, "plan"), z.GetInt(C(cell.Index, "plan")) + spawned);
      z.Set(C(cell.Index, "sp"), z.GetInt(C(cell.Index, "sp")) + spawned);
      Fx("sfx_runestone_activate", at); Broadcast(FxKind.Message, Vector3.zero, 0, 3f, "monolith-wake:" + (trial + 1));
      Plugin.Log?.LogInfo($"[Halls/maps] {RunId}: cell {cell.C},{cell.R}: monolith trial {trial + 1}/{total} - {spawned} runic guardians");
    } else if (!Pend.Any(x => x.Cell == cell.Index && x.Slot == trial)
      && !IdList(z.GetString(C(cell.Index, "ids"))).Any(id =>
        ZDOMan.instance.GetZDO(id) is ZDO o && o.GetInt(MobSlot, -1) == trial && o.GetFloat(ZDOVars.s_health, 1f) > 0f)) {
      z.Set(C(cell.Index, "mo"), z.GetInt(C(cell.Index, "mo")) | (1 << trial));
      z.Set(C(cell.Index, "mt"), trial + 1); z.Set(C(cell.Index, "mw"), 0);
      Fx("vfx_stonegolem_wakeup", at); Fx("sfx_runestone_activate", at);
      Broadcast(FxKind.Message, Vector3.zero, 0, 3f, "monolith-closed:" + (trial + 1));
      Plugin.Log?.LogInfo($"[Halls/maps] {RunId}: cell {cell.C},{cell.R}: monolith {trial + 1}/{total} closed");
    }
  }

  /// <summary>
  /// Rack i opens only after monolith trial i closes: with "mo" = 0b101, racks 0 and 2 are open and
  /// rack 1 is not.
  /// </summary>
  internal bool MonolithOpen(int cell, int i) => (Z.GetInt(C(cell, "mo")) & (1 << i)) != 0;

  /// <summary>The keepers and guards of a cell: role, slot and whether they still live.</summary>
  internal List<(int kind, int slot, bool alive)> Specials(int cell) {
    var list = new List<(int kind, int slot, bool alive)>();
    foreach (var id in IdList(Z.GetString(C(cell, "ids")))) {
      if (!(ZDOMan.instance.GetZDO(id) is ZDO z)) continue;
      int role = z.GetInt(MobRole);
      if (role == 4 || role == 5) list.Add((role, z.GetInt(MobSlot, -1), z.GetFloat(ZDOVars.s_health, 1f) > 0f));
    }
    return list;
  }

  /// <summary>Is this stand open right now? Denials say why.</summary>
  private bool SpecialMay(int cell, Src s, int idx, out string why) {
    why = "";
    var rule = RuleAt(cell);
    if (rule == "rare-keeper" && s == Src.Chest && Specials(cell).Any(x => x.kind == 4 && x.alive)) { why = "locked"; return false; }
    if (rule == "rune-racks" && s == Src.Rack && Specials(cell).Any(x => x.kind == 5 && x.slot == idx / 2 && x.alive)) { why = "guarded"; return false; }
    if (rule == "monoliths" && s == Src.Rack && !MonolithOpen(cell, idx)) { why = "trial"; return false; }
    return CellState(cell) != 1 || ((rule == "rare-keeper" && s == Src.Chest)
      || ((rule == "rune-racks" || rule == "monoliths") && s == Src.Rack));
  }
}
}
