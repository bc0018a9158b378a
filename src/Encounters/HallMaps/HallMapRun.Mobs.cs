/*
 * Runs the fight side of a map run, keeping all shared run state in text fields on a record
 * reached through Z, so every peer reads the same state. Affixes turns the map's modifiers into
 * numbers and caches them. Reinforcements are a queue, serialised under KPending, that Queue adds
 * to and FightTick drains by calling SpawnMob. SpawnMob scales and tags each creature and appends
 * its id to its room's id list. Alive and Counts read that list and reap stale records. Every half
 * second FightTick walks the cells to start fights, add reinforcements on spots found by Spots and
 * GoodSpot, and clear a room.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using PassiveTree.Encounters;
using PassiveTree.Encounters.Halls;
using PassiveTree.Loot;
using UnityEngine;

namespace PassiveTree.Encounters.HallMaps {
public partial class HallMapRun : MonoBehaviour {
    // The map's affixes, as numbers. Recomputed only when the map record or the catalogue changes -
    // the fight loop asks for this a few times a second.
    internal Affx Affixes {
        // The cache key is the raw map text plus LootCatalog.Loads, so a change to either rebuilds
        // it. Flat counts are scaled by 1 and quantity or rarity percentages by 0.01. Health,
        // Damage and Undead come from MoreNumber unscaled, and SpawnMob divides them by 100.
        get {
            var raw = Z?.GetString(KMap, "") ?? "";
            // Every caller gets the same Affx object until the next rebuild, so a change made
            // through one reference is seen by all.
            if (affx != null && raw == affxRaw && affxLoads == LootCatalog.Loads) return affx;
            // A catalogue reload also invalidates this cache.
            affxRaw = raw;
            affxLoads = LootCatalog.Loads;
            // The new object is stored before Map is read, so a null map caches an all-default
            // Affx until the text or the catalogue changes.
            affx = new Affx();
            var m = Map;
            if (m == null) return affx;
            // +N lives under MapExtra.
            affx.Racks   = HallMapAffixes.Number(m, Stat.MapExtra,    1f, Subject.ItemRack);
            affx.Elites  = HallMapAffixes.Number(m, Stat.MapExtra,    1f, Subject.EliteGuard);
            affx.Veins   = HallMapAffixes.Number(m, Stat.MapExtra,    1f, Subject.OreVein);
            affx.Mines   = HallMapAffixes.Number(m, Stat.MapExtra,    1f, Subject.Mines);
            affx.Rockfall= HallMapAffixes.Number(m, Stat.MapRockfall, 1f);
            // Percentages: 20 reads as 0.20.
            affx.ChestQty  = HallMapAffixes.Number(m, Stat.ItemQuantityPct, 0.01f, Subject.AtChest);
            affx.Gold      = HallMapAffixes.Number(m, Stat.ItemQuantityPct, 0.01f, Subject.GoldCoins);
            affx.Rarity    = HallMapAffixes.Number(m, Stat.ItemRarityPct, 0.01f);
            affx.ExtraGear = HallMapAffixes.Number(m, Stat.ExtraChance, 0.01f, Subject.HallsKill);
            affx.Health   = HallMapAffixes.MoreNumber(m, Stat.MaxHealthPct, Subject.HallsEnemy);
            affx.Damage   = HallMapAffixes.MoreNumber(m, Stat.DamagePct,    Subject.HallsEnemy);
            // undead creatures get this on top
            affx.Undead   = HallMapAffixes.MoreNumber(m, Stat.MaxHealthPct, Subject.HallsEnemy, Subject.VsUndead);
            return affx;
        }
    }

    /// <summary>
    /// Every access re-syncs with the stored text. An in-memory change not yet written by
    /// PendingWrite is lost if another peer changes the stored text first.
    /// </summary>
    List<Pending> Pend {
        get { PendingRead(); return pending; } // now loads the latest state from the world
    }
    // Parsed again only when the stored text changes.
    void PendingRead() {
        // Records are split by ';' and fields by '|' in this order: id, x, y, z, cell, role,
        // native, slot, due time. For example "a|1.5|0|2|3|1|0|-1|12.5" queues id a at (1.5,0,2)
        // for cell 3, role 1, no slot, due at 12.5.
        string raw = Z?.GetString(KPending) ?? "";
        // Unchanged text skips the parse and keeps the current list, including any entries added
        // since the last write.
        if (raw == pendingSeen) return;
        pendingSeen = raw;
        pending.Clear();
        // A record with the wrong number of fields, or with a field that throws FormatException,
        // is skipped alone. The other records still load.
        foreach (var rec in raw.Split(new[] {';'}, StringSplitOptions.RemoveEmptyEntries)) {
            var f = rec.Split('|');
            // Invariant culture makes "1.5" parse the same on every locale, matching the format
            // PendingWrite uses.
            float P(int i) => float.Parse(f[i], CultureInfo.InvariantCulture);
            int Num(int i) => int.Parse(f[i], CultureInfo.InvariantCulture);
            // nine fields, or the record is dropped
            if (f.Length == 9) try { pending.Add(new Pending { Id = f[0], Pos = new Vector3(P(1), P(2), P(3)),
                Cell = Num(4), Role = Num(5), Native = Num(6), Slot = Num(7),
                At = double.Parse(f[8], CultureInfo.InvariantCulture) }); } catch (FormatException) { /* dropped */ }
        }
    }
    static string RoundTrip(float v) => v.ToString("R", CultureInfo.InvariantCulture);

    /// <summary>
    /// The due time is written with at most three decimals, so it rounds to the millisecond.
    /// pendingSeen is set to the written text so the next PendingRead treats it as unchanged and
    /// keeps the in-memory list.
    /// </summary>
    void PendingWrite() {
        var raw = string.Join(";", pending.Select(p => string.Join("|", p.Id,
            RoundTrip(p.Pos.x), RoundTrip(p.Pos.y), RoundTrip(p.Pos.z), p.Cell.ToString(CultureInfo.InvariantCulture),
            p.Role.ToString(CultureInfo.InvariantCulture), p.Native.ToString(CultureInfo.InvariantCulture),
            p.Slot.ToString(CultureInfo.InvariantCulture), p.At.ToString("0.###", CultureInfo.InvariantCulture))));
        pendingSeen = raw;
        Z?.Set(KPending, raw);
    }
    /// <summary>
    /// This goes through Pend, so it may reparse the queue before counting.
    /// </summary>
    int PendingIn(int cell) => Pend.Count(p => p.Cell == cell);
    internal int PendingAll => Pend.Count;
    // Testing: drop the local copy of the queue, so the next read takes it from the world.
    internal void ForgetPendingCopy() { pending.Clear(); pendingSeen = null; }
    /// <summary>
    /// Queues a plain entry: role 0, native 0, no slot.
    /// </summary>
    internal void TestQueue(string id, Vector3 pos, int cell, float delay) => Queue(id, pos, cell, 0, 0, delay);
    /// <summary>
    /// The entry is due at Now plus delay and is written at once so other peers see it. The
    /// broadcast effect size is 3 for roles 2 and 4, 1 for role 0 and 1.6 for any other role.
    /// </summary>
    void Queue(string id, Vector3 pos, int cell, int role, int native, float delay, int slot = -1) {
        Pend.Add(new Pending { At = Now + delay, Id = id, Pos = pos, Cell = cell, Role = role, Native = native, Slot = slot });
        PendingWrite();
        Broadcast(FxKind.Mark, pos, role == 2 || role == 4 ? 3f : role == 0 ? 1f : 1.6f, delay, "spawn");
    }
    /// <summary>
    /// Returns null when the prefab is unknown or has no Character; in the second case the instance
    /// is destroyed. When the network view is invalid it returns the creature untagged. Otherwise
    /// it tags the record, scales it, sets level and stars, makes it hunt, and records its id in
    /// the room.
    /// </summary>
    internal Character SpawnMob(string id, Vector3 at, int cell, int role, int native, int slot = -1) {
        var scene = ZNetScene.instance;
        GameObject prefab = scene ? scene.GetPrefab(id) : null;
        if (prefab == null) { LogOnce.Forget("[Halls/maps]"); LogOnce.Say("[Halls/maps]", $"no creature {id}"); return null; }
        // Face the room's entrance (the stamp-time rotation), not whatever direction the reinforcement
        // position was computed in.
        var target = Plan != null
            ? World(cell == Plan.BossIndex ? Plan.ArenaAt + new Vector3(0, 0, 40f) : Plan.Cell(cell)?.At ?? Local(at))
            : at;
        // Only the horizontal direction is kept. If the target is within 0.1 m (squared magnitude
        // 0.01), the creature gets the identity rotation. The boss cell faces a point 40 m along z
        // from the arena.
        Vector3 fwd = target - at; fwd.y = 0;
        // Spawns 0.3 m above the spot.
        var go = UnityEngine.Object.Instantiate(prefab, at + Vector3.up * 0.3f,
            fwd.sqrMagnitude > 0.01f ? Quaternion.LookRotation(fwd) : Quaternion.identity);
        var ch = go.GetComponent<Character>();
        if (ch == null) { UnityEngine.Object.Destroy(go); return null; }
        var nv = ch.m_nview;
        if (nv == null || !nv.IsValid()) return ch;            // clients stamp without serverside records
        var z = nv.GetZDO();
        var a = Affixes;
        bool undead = HallMapSpawns.Undead(id);
        z.Set(MobRun, RunId);
        z.Set(MobCell, cell);
        z.Set(MobRole, role);
        // A slot of -1 leaves MobSlot unset on the record.
        if (slot >= 0) z.Set(MobSlot, slot);
        z.Set("pt.halls.run", RunId);   // the Halls' own run tag, too
        // the room's blight rule marks its creatures
        if (RuleAt(cell) == "blight") z.Set(BlightMist.MobKey, true);
        // Tag it with what the room's secret hides, and when it turned up
        var hid = Plan?.Cell(cell)?.Room?.Secret;
        // The birth time is stored as Now in whole milliseconds.
        if (hid != null && hid.Tag != null) { z.Set(SecretTag, hid.Tag); z.Set(BornKey, (long)(Now * 1000)); }
        // The factors multiply. With Health 50 and Undead 20, an undead creature gets 1.5 × 1.2 =
        // 1.8 and any other creature gets 1.5. Damage works the same way.
        float hp = (1 + a.Health / 100f) * (undead ? 1 + a.Undead / 100f : 1);
        float dm = (1 + a.Damage / 100f) * (undead ? 1 + a.Undead / 100f : 1);
        bool boss = HallsBosses.Is(ch);
        // For bosses only damage is changed, by DamageFactor. For other creatures only health is
        // changed, by role: role 2 ×2.2, role 4 ×2.5, role 5 ×1.8. For example, a role 4 creature
        // with factor 1.5 ends at 3.75.
        if (boss) dm *= HallsBosses.DamageFactor(id);
        else if (role == 2) hp *= 2.2f; else if (role == 4) hp *= 2.5f; else if (role == 5) hp *= 1.8f;
        z.Set("pt.halls.hp", hp); z.Set("pt.halls.dmg", dm);
        // Uses the map's level, or Level when there is no map.
        int cellLv = Map?.Level ?? Level;
        int star = 0; ContentRules.Sums rules;
        // A boss keeps to at least its own native level.
        if (boss) {
            // Uses the given native level if positive, else NativeOf, and never less than 1. A
            // cell level of 3 with native 5 gives level 5.
            int nat = Mathf.Max(1, native > 0 ? native : HallsBosses.NativeOf(id));
            CreatureLevels.Set(ch, Mathf.Max(cellLv, nat), nat, true);
        }
        else CreatureLevels.Set(ch, cellLv, native > 0 ? native : HallMapSpawns.NativeOf(id, Theme), false);
        // Tell it what it is once, here, or it never finds out.
        HallsParty.Mark(ch, HallsParty.Hp(PartyIn(cell), role == 2 || boss));
        // These map-wide stars are added to every creature's own stars below.
        int all = Map != null ? HallMapAffixes.StarsAll(Map) : 0;
        rules = HallMapAffixes.Content(Map);
        if (!rules.Empty) ContentRules.Give(ch, rules);   // earns the same stars a walk would, but stays aggressive
        if (!boss) {
            // Roles 2, 4 and 5 get 2 stars. Role 1 gets 1, or 2 with a 35% chance. Any other role
            // gets 0. A boss of role 2 gets 2 plus the map's boss stars, and a boss of any other
            // role starts at 0.
            star = role == 2 ? 2 : (role == 4 || role == 5 ? 2 : role == 1 ? 1 + (UnityEngine.Random.value < 0.35f ? 1 : 0) : 0);
        } else if (role == 2) {
            star = 2 + (Map != null ? HallMapAffixes.BossStars(Map) : 0);
        }
        // A throne room's secret adds its own stars to the boss it holds.
        if (hid?.Id == "throne" && role == 4) star += UnityEngine.Mathf.Max(0, UnityEngine.Mathf.RoundToInt(hid.K("stars")));
        // The sum of own and map stars goes to Stars. For example, a role 1 creature that rolled 2
        // on a map with 1 star passes 3. The result is only used in the boss log line.
        int s = HallMapBossRules.Stars(ch, star + all);
        if (boss) Plugin.Log?.LogInfo($"[Halls/maps] {RunId}: boss {id} lvl {CreatureLevels.Of(ch)} (native {HallsBosses.NativeOf(id)}), stars {s} (roll {HallMapBossRules.LastRoll} + {star + all}, cap {BossStars.Cap})");
        EnemyDifficulty.Ensure(ch);
        // Every spawned mob hunts the players.
        var mai = go.GetComponent<MonsterAI>();
        if (mai != null) { mai.SetHuntPlayer(true); mai.m_despawnInDay = false; mai.m_attackPlayerObjects = false; }
        Fx(role != 0 ? "vfx_DraugrSpawn" : "vfx_spawn_small", at);
        // The id text is "UserID:ID", the same form that IdList parses back.
        var k = C(cell, "ids"); string id2 = z.m_uid.UserID.ToString(CultureInfo.InvariantCulture) + ":" + z.m_uid.ID.ToString(CultureInfo.InvariantCulture);
        var prev = Z.GetString(k, "");
        // The room's record of the creatures it spawned.
        Z.Set(k, prev.Length > 0 ? prev + "," + id2 : id2);
        return ch;
    }

    // "uid:id" <-> ZDOID.
    static List<ZDOID> IdList(string s) {
        // Null or empty text gives an empty list. Entries that are not two numbers around ':' are
        // skipped, so "5:12,bad,7:3" gives two ids.
        var r = new List<ZDOID>();
        foreach (var t in (s ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)) {
            var h = t.Split(':');
            if (h.Length == 2 && long.TryParse(h[0], out var u) && uint.TryParse(h[1], out var i)) r.Add(new ZDOID(u, i));
        }
        return r;
    }
    /// <summary>
    /// Counts can destroy stray records even when prune is false. Pruning only rewrites the stored
    /// list.
    /// </summary>
    int Alive(int cell, bool prune) {
        var k = C(cell, "ids"); var raw = Z.GetString(k, "");
        if (raw.Length == 0) return 0;
        var ids = IdList(raw);
        var lv = ids.Where(id => Counts(id, cell)).ToList();
        // The list is written back only when something was dropped, so a steady room causes no
        // writes.
        if (prune && lv.Count != ids.Count)
            Z.Set(k, string.Join(",", lv.Select(id => id.UserID.ToString(CultureInfo.InvariantCulture) + ":" + id.ID.ToString(CultureInfo.InvariantCulture))));
        return lv.Count;
    }
    // Whether a recorded creature still counts as "in the room". A dead or missing record does not; nor
    // does one far outside its room, nor one near the local player that has had no living creature in
    // the scene for longer than the grace. Those are reaped.
    bool Counts(ZDOID id, int cell) {
        // A missing health value reads as 1, so a record without one counts as alive. A dead or
        // missing record also loses its unseen timer.
        var z = ZDOMan.instance.GetZDO(id);
        if (z == null || z.GetFloat(ZDOVars.s_health, 1f) <= 0f) { unseenSince.Remove(id); return false; }
        // Without a plan, or in the boss cell, every live record counts and no stray test runs.
        var pl = Plan; if (pl == null || cell == pl.BossIndex) return true;
        var cl = pl.Cell(cell);
        string why = null;
        if (cl != null) {
            var d = Local(z.GetPosition()) - cl.At;
            // A creature is far outside its room beyond StrayReach on x or z from the room centre,
            // or beyond 30 m vertically.
            if (Mathf.Abs(d.x) > StrayReach || Mathf.Abs(d.z) > StrayReach || Mathf.Abs(d.y) > 30f) why = "far outside its room";
        }
        var me = Player.m_localPlayer;
        // Only judged near the local player, where the creature would be in this peer's scene.
        if (why == null && me != null && Vector3.Distance(me.transform.position, z.GetPosition()) < 45f) {
            var go = ZNetScene.instance ? ZNetScene.instance.FindInstance(id) : null;
            var ch = go != null ? go.GetComponent<Character>() : null;
            if (ch != null && !ch.IsDead()) unseenSince.Remove(id);
            else if (!unseenSince.TryGetValue(id, out var t0)) unseenSince[id] = Time.time;
            else if (Time.time - t0 > StrayGrace) why = "no living creature for it in the scene";
        }
        if (why == null) return true;
        // Reaped once, with the reason.
        unseenSince.Remove(id);
        // The record is destroyed here, so Alive drops it whether or not it prunes.
        StrayCount++;
        Plugin.Log?.LogWarning($"[Halls/maps] {RunId}: cell {cell}: creature record {id} removed ({why}) - the room does not hold on to it");
        EncounterWorld.Destroy(z);
        return false;
    }
    /// <summary>
    /// Looks only at characters loaded in this peer's scene. A cell of -1 means every cell of the
    /// run.
    /// </summary>
    public List<Character> Mobs(int cell = -1) {
        var r = new List<Character>();
        // No run id, no mob: an empty id would match every creature that never carried the tag.
        string rid = RunId;
        if (rid.Length == 0) return r;
        foreach (var ch in Character.GetAllCharacters()) {
            if (ch == null || ch.IsDead() || ch.m_nview == null || !ch.m_nview.IsValid()) continue;
            var z = ch.m_nview.GetZDO();
            if (z.GetString(MobRun, "") != rid) continue;
            if (cell >= 0 && z.GetInt(MobCell, -1) != cell) continue;
            r.Add(ch);
        }
        return r;
    }

    // A creature of any map run.
    public static bool IsMob(Character c) =>
        c != null && c.m_nview != null && c.m_nview.IsValid() && c.m_nview.GetZDO().GetString(MobRun, "").Length > 0;

    internal void ClearMobs() {
        // Records owned here are destroyed. Records owned elsewhere are only claimed in this pass
        // and are not destroyed.
        foreach (var c in Mobs()) if (c.m_nview.IsOwner()) ZNetScene.instance.Destroy(c.gameObject); else c.m_nview.ClaimOwnership();
        // The in-memory queue is emptied directly and the empty text written, so every pending
        // reinforcement is cancelled for all peers.
        pending.Clear(); PendingWrite();
    }

    /// <summary>
    /// Counts present players in Living who stand in the cell, or in the arena for the boss index,
    /// and never returns less than 1. Three present players with two living in the cell give 2;
    /// none gives 1.
    /// </summary>
    internal int PartyIn(int cell) {
        // A faked party size, for testing.
        if (HallsParty.Fake.HasValue) return Mathf.Max(1, HallsParty.Fake.Value);
        var lv = Living; var pl = Plan; if (pl == null) return 1;   // before the grid loads
        return Mathf.Max(1, Present().Count(p => {
            if (!lv.Contains(p.GetPlayerID())) return false;
            if (cell != pl.BossIndex) { var c = pl.CellAt(Local(p.transform.position)); return c != null && c.Index == cell; }
            return pl.InArena(Local(p.transform.position));
        }));
    }
    /// <summary>
    /// The mask is built on first use, with -1 marking it as not yet built.
    /// </summary>
    internal static int SolidMask => solidMask == -1
        ? (solidMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain")) : solidMask;
    /// <summary>
    /// The ray starts 2 m above the spot and reaches 3.5 m, so the floor may lie at most 1.5 m
    /// below the spot. The sphere of radius 0.45 m centred 1.1 m up checks for walls at body
    /// height.
    /// </summary>
    bool GoodSpot(Vector3 world, List<Vector3> doors, List<Player> players) {
        if (!Physics.Raycast(world + Vector3.up * 2f, Vector3.down, 3.5f, SolidMask, QueryTriggerInteraction.Ignore)) return false;       // no ground- a hole in the floor
        if (Physics.CheckSphere(world + Vector3.up * 1.1f, 0.45f, SolidMask, QueryTriggerInteraction.Ignore)) return false;               // inside a wall / a torch
        foreach (var p in players) if (HallsRooms.Flat(p.transform.position, world) < 5f) return false;                                 // too close to a player
        foreach (var d in doors) if (HallsRooms.Flat(d, world) < 4f) return false;                                                      // blocking a doorway- would split the room
        return true;
    }
    /// <summary>
    /// Snaps to a floor up to 2 m below the point, or keeps the point when nothing is hit.
    /// </summary>
    static Vector3 Ground(Vector3 at) =>
        Physics.Raycast(at + Vector3.up * 2f, Vector3.down, out var h, 4f, SolidMask, QueryTriggerInteraction.Ignore) ? h.point : at;
    // The room's open doors, in world space; reinforcements must not arrive inside one.
    List<Vector3> OpenDoors(PlacedCell cell) =>
        HallMapLayouts.CellOf(cell).AnchorsWhere("door", null)
            .Where(a => { var s = HallMapTags.DoorSide(a.Tags); return s != null && cell.Ctx.IsOpen(s.Value); })
            .Select(a => World(cell.At + a.Pos)).ToList();
    // The room's spawn anchors in world space, grouped by their tags' group number, lowest first.
    List<List<Vector3>> Groups(Layout l, Vector3 origin, CellCtx ctx) {
        // Anchors are grouped by their group number. A missing group gets a new list, which is
        // also stored, so every returned group is non-empty.
        var by = new Dictionary<int, List<Vector3>>();
        foreach (var a in l.AnchorsWhere("spawn", t => HallMapTags.Anchor(t, ctx)))
            (by.TryGetValue(HallMapTags.Group(a.Tags), out var g) ? g : by[HallMapTags.Group(a.Tags)] = new List<Vector3>()).Add(World(origin + a.Pos));
        return by.OrderBy(kv => kv.Key).Select(kv => kv.Value).ToList();
    }
    /// <summary>
    /// Groups are ordered farthest first, by the distance from their first anchor to the nearest
    /// player; with no players the order is unchanged. Each pass takes at most one spot per group.
    /// Jitter grows from ±0.2 m in pass 0 to ±1.45 m in pass 5. Spots stay at least 1.1 m apart,
    /// and fewer than n come back when nothing fits after six passes.
    /// </summary>
    List<Vector3> Spots(List<List<Vector3>> groups, int n, List<Vector3> doors, List<Player> players, System.Random rng) {
        var r = new List<Vector3>();
        if (groups.Count == 0 || n <= 0) return r;
        var order = groups.OrderByDescending(g => players.Count == 0 ? 0f : players.Min(p => HallsRooms.Flat(p.transform.position, g[0]))).ToList();
        for (int ring = 0; r.Count < n && ring < 6; ring++)
            foreach (var g in order) {
                foreach (var s in g.OrderBy(_ => rng.Next())) {
                    if (r.Count >= n) break;
                    var at = s + new Vector3((float)rng.NextDouble() - 0.5f, 0, (float)rng.NextDouble() - 0.5f) * (0.4f + ring * 0.5f);
                    if (r.Any(o => HallsRooms.Flat(o, at) < 1.1f) || !GoodSpot(at, doors, players)) continue;
                    r.Add(Ground(at));
                    break;
                }
                if (r.Count >= n) break;
            }
        return r;
    }
    /// <summary>
    /// Due reinforcements are handled on every call. The cell loop runs at most every 0.5 s.
    /// </summary>
    void FightTick(float dt, List<Player> present) {
        // Reinforcements that are due, every call - not every half second.
        var due = Pend.Where(p => Now >= p.At).ToList();
        if (due.Count > 0) {
            // Due entries are removed and written before spawning, so a read triggered during a
            // spawn cannot spawn them again. They then spawn in reverse order.
            pending.RemoveAll(due.Contains);
            PendingWrite();
            foreach (var p in due.AsEnumerable().Reverse()) SpawnMob(p.Id, p.Pos, p.Cell, p.Role, p.Native, p.Slot);
        }
        if (Time.time < nextFight) return;
        nextFight = Time.time + 0.5f;
        var pl = Plan; if (pl == null) return;
        var living = present.Where(p => Living.Contains(p.GetPlayerID())).ToList();
        var me = Player.m_localPlayer;
        foreach (var cell in pl.Cells) {
            if (!cell.Fight) { SecretTick(cell, living); continue; }                        // treasure: nothing fights here
            int st = CellState(cell.Index);
            // State 0 starts the fight once a living player is inside the hall. Any state other
            // than 0 or 1 is left alone.
            if (st == 0) { if (living.Any(p => InHall(Local(p.transform.position), cell))) StartFight(cell, present); continue; }
            if (st != 1) continue;
            TopUp(cell, living);                                                            // whoever walks in later joins it
            if (me == null || HallsRooms.Flat(me.transform.position, World(cell.At)) > 90f) continue;     // only near the local player
            Leash(cell);                                                                    // no breaking off, no drifting off
            SpecialTick(cell);
            // The creatures standing, minus any that died unseen- and the ones already on their way over,
            // which count the same.
            int alive = Alive(cell.Index, true), soon = PendingIn(cell.Index);
            int plan = Z.GetInt(C(cell.Index, "plan"), 0), sp = Z.GetInt(C(cell.Index, "sp"), 0);
            // The plan keeps filling to its own budget, but never more than the cap at once.
            int cap = Mathf.Max(4, Mathf.RoundToInt(K("hmap.cap")));
            // A secret's roster fills to the cap. A plain room's wave scales with who is in it.
            int maxN = SecretOf(cell)?.Roster != null ? cap
                : Mathf.Min(cap, HallsParty.Count(Mathf.Max(4, Mathf.RoundToInt(K("hmap.first-wave"))), PartyIn(cell.Index),
                    HallsDefs.K("halls.party.count")));
            // The batch is the smallest of 4, plan minus sp, and the room left under maxN. With
            // plan 20, sp 17, maxN 8, alive 5 and soon 1, that is min(4, 3, 2) = 2.
            if (sp < plan && alive + soon < maxN) {
                // at most one batch every 1.6 s
                if (!nextReinforce.TryGetValue(cell.Index, out var at) || Time.time >= at) {
                    nextReinforce[cell.Index] = Time.time + 1.6f;
                    // A batch that places anything resets the failure count. Batches are 1.6 s
                    // apart, so the eleventh failure in a row comes at least 16 s after the first
                    // and sets plan to sp.
                    if (SpawnBatch(cell, Mathf.Min(4, Mathf.Min(plan - sp, maxN - alive - soon)), present, false) > 0) noSpot[cell.Index] = 0;
                    else if ((noSpot[cell.Index] = noSpot.TryGetValue(cell.Index, out var n0) ? n0 + 1 : 1) > 10) {
                        Z.Set(C(cell.Index, "plan"), sp);   // nowhere to put them: close the plan, or the fight waits forever
                        LogOnce.Forget("[Halls/maps]"); LogOnce.Say("[Halls/maps]", $"cell {cell.C},{cell.R}: no spots for reinforcements - fight closed at {sp}");
                    }
                }
            }
            DangerTick(cell, living);
            // The room clears only with its budget spent, nothing alive, nothing queued and its
            // special done.
            if (sp >= plan && alive == 0 && soon == 0 && SpecialDone(cell)) ClearCell(cell);
        }
    }
    /// <summary>
    /// Returns the ids of the given players within 14.5 m of the cell centre on x and z and within
    /// 6 m vertically.
    /// </summary>
    List<long> InHall(PlacedCell cell, List<Player> living) => living.Where(p => {
        var d = Local(p.transform.position) - cell.At;
        return Mathf.Abs(d.x) < 14.5f && Mathf.Abs(d.z) < 14.5f && Mathf.Abs(d.y) < 6f;         // in the 30m box, not the air above it
    }).Select(p => p.GetPlayerID()).ToList();
    /// <summary>
    /// A party-scaled base of at least 4, plus the rounded sum of K("hmap.elites") and
    /// Affixes.Elites, plus HallsParty.Elites for the party size.
    /// </summary>
    int RoomNumber(int n) => HallsParty.Count(Mathf.Max(4, Mathf.RoundToInt(K("hmap.room-mobs"))), n,
        HallsDefs.K("halls.party.count")) + Mathf.RoundToInt(K("hmap.elites") + Affixes.Elites) + HallsParty.Elites(n, HallsDefs.K("halls.party.elite-per"));
}
}
