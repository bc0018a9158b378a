using PassiveTree.Encounters.Halls;
using PassiveTree.Encounters.Maps;
using PassiveTree.Loot;
using PassiveTree.Ui;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;
using UnityEngine;
using static PassiveTree.Encounters.Halls.HallsDefs.Keys;


namespace PassiveTree.Encounters.HallMaps;

public partial class HallMapRun
{
    internal static void HookLoot()
    {
        // The handlers are attached once per process. A second call would add each bonus twice.
        if (lootHooked) return;
        lootHooked = true;
        LootDrops.KillScope += ctx =>
        {
            HallMapRun r = ctx != null ? At(ctx.Pos) : null;
            if (r == null || !r.HasRun) return;
            ctx.Rarity += r.Affixes.Rarity / 100f;
        };
        LootDrops.KillExtra += (ctx, items) =>
        {
            HallMapRun r = ctx != null ? At(ctx.Pos) : null;
            if (r == null || !r.HasRun) return;
            float ch = r.Affixes.ExtraGear / 100f;
            if (ch <= 0f) return;
            // The roll is seeded from the kill's event id, so every host makes the same extra-drop
            // decision for the same kill.
            var rng = new System.Random(LootDrops.SeedOf(ctx.EventId + ":hmap"));
            // ExtraGear is a percent. For example, 25 gives a 0.25 chance, and 0 or less never
            // adds an item.
            if (rng.NextDouble() >= ch) return;
            // The extra roll uses its own event id with a fixed quantity of 1 and no added rarity.
            // The map's rarity bonus is not applied a second time to this drop.
            var c2 = new LootDrops.Context
            { Source = ctx.Source, EventId = ctx.EventId + ":x", Pos = ctx.Pos, Level = ctx.Level,
                Gate = ctx.Gate, Biome = ctx.Biome, Quantity = 1f, Rarity = 0f };
            items.AddRange(EncounterLoot.Roll(rng.NextDouble() < 0.5 ? EncounterLoot.Kind.Gear : EncounterLoot.Kind.Chest,
                c2, 1, rng));
        };
    }

    internal Affx Affixes
    {
        get
        {
            string raw = Z?.GetString(KMap, "") ?? "";
            // The cached affixes are reused only while both the stored map string and the loot
            // catalog load count are unchanged. A catalog reload therefore recomputes them even
            // when the map is the same.
            if (affx != null && raw == affxRaw && affxLoads == LootCatalog.Loads) return affx;
            affxRaw = raw;
            affxLoads = LootCatalog.Loads;
            var a = affx = new Affx();
            HallMap m = Map;
            if (m == null) return a;   // before the map item is made
            a.Racks = HallMapAffixes.Number(m, Stat.MapExtra, 1, Subject.ItemRack);
            a.Elites = HallMapAffixes.Number(m, Stat.MapExtra, 1, Subject.EliteGuard);
            a.Veins = HallMapAffixes.Number(m, Stat.MapExtra, 1, Subject.OreVein);
            a.Mines = HallMapAffixes.Number(m, Stat.MapExtra, 1, Subject.Mines);
            a.Rockfall = HallMapAffixes.Number(m, Stat.MapRockfall, 1);
            a.ChestQty = HallMapAffixes.Number(m, Stat.ItemQuantityPct, 0.01f, Subject.AtChest);
            a.Gold = HallMapAffixes.Number(m, Stat.ItemQuantityPct, 0.01f, Subject.GoldCoins);
            a.Rarity = HallMapAffixes.Number(m, Stat.ItemRarityPct, 0.01f);
            a.ExtraGear = HallMapAffixes.Number(m, Stat.ExtraChance, 0.01f, Subject.HallsKill);
            a.Health = HallMapAffixes.MoreNumber(m, Stat.MaxHealthPct, Subject.HallsEnemy);
            a.Damage = HallMapAffixes.MoreNumber(m, Stat.DamagePct, Subject.HallsEnemy);
            a.Undead = HallMapAffixes.MoreNumber(m, Stat.MaxHealthPct, Subject.HallsEnemy, Subject.VsUndead);
            return a;
        }
    }

    class Pending
    {
        public string Id;
        public Vector3 Pos;
        public int Cell, Role;
        public int Native;   // upstream level this creature would keep - scales the world copy
        public int Slot; // the slot it replaced - it takes that slot's record when it lands
        public double At;
    }

    List<Pending> Pend
    {
        get { PendingRead(); return pending; }
    }

    // the queue is shared through the card, so every host must read the same list - a
    // per-host List would let each of them spawn every mob (HP mult k creatures apiece)
    void PendingRead()
    {
        string raw = Z?.GetString(KPending, "") ?? "";
        // The list is rebuilt only when the stored string changes. Reading on every access keeps
        // all hosts on the single shared queue.
        if (raw == pendingSeen) return;
        pendingSeen = raw;
        pending.Clear();
        foreach (string rec in raw.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
        {
            var f = rec.Split('|');
            // Numbers are read with the invariant culture, so a host whose locale uses a decimal
            // comma reads the same record that another host wrote.
            float F(int i) => float.Parse(f[i], CultureInfo.InvariantCulture);
            int I(int i) => int.Parse(f[i], CultureInfo.InvariantCulture);
            // a short or mangled record is dropped, not allowed to throw
            if (f.Length == 9)
            {
                try
                {
                    pending.Add(new Pending { Id = f[0], Pos = new Vector3(F(1), F(2), F(3)), Cell = I(4),
                        Role = I(5), Native = I(6), Slot = I(7), At = double.Parse(f[8], CultureInfo.InvariantCulture) });
                }
                catch (FormatException)
                {
                }
            }
        }
    }

    void PendingWrite()
    {
        // The record format is "id|x|y|z|cell|role|native|slot|at", with entries joined by ';'. It
        // must stay at exactly nine fields, or PendingRead drops every entry.
        string v = string.Join(";", pending.Select(p => string.Join("|", p.Id, gts(p.Pos.x), gts(p.Pos.y),
            gts(p.Pos.z), p.Cell.ToString(CultureInfo.InvariantCulture),
            p.Role.ToString(CultureInfo.InvariantCulture), p.Native.ToString(CultureInfo.InvariantCulture),
            p.Slot.ToString(CultureInfo.InvariantCulture), p.At.ToString("0.###", CultureInfo.InvariantCulture))));
        pendingSeen = v;                               // our own write is not news
        Z?.Set(KPending, v);
    }

    int PendingIn(int cell) => Pend.Count(p => p.Cell == cell);

    internal int PendingAll => Pend.Count;

    // a rollback hands the run back to a host that has never read the queue - clear our copy so it does
    internal void ForgetPendingCopy()
    {
        pending.Clear();
        pendingSeen = null;
    }

    internal void TestQueue(string id, Vector3 pos, int cell, float delay)
    {
        Queue(id, pos, cell, 0, 0, delay);
    }

    private void Queue(string id, Vector3 pos, int cell, int role, int native, float delay, int slot = -1)
    {
        // The due time is taken from the run clock Now, not Time.time, so every host compares the
        // same value.
        Pend.Add(new Pending { At = Now + delay, Id = id, Pos = pos, Cell = cell, Role = role, Native = native, Slot = slot });

        PendingWrite();
        Broadcast(FxKind.Spawn,
            pos, role == 2 || role == 4 ? 3f : role == 0 ? 1f : 1.6f, delay, "spawn");
    }

    internal Character SpawnMob(string id, Vector3 at, int cell, int role, int native, int slot = -1)
    {
        ZNetScene sc = ZNetScene.instance;
        GameObject prefab = sc != null ? sc.GetPrefab(id) : null;
        if (prefab == null) { LogOnce.Say("[Чертоги/карты]", $"нет существа {id}", true); return null; }
        // face the box's own world direction - the Pit is rotated, so "local +Z"
        // would send a member out a side wall and tick it stray
        Vector3 facing = Plan != null ? World(cell == Plan.BossIndex
            ? Plan.ArenaAt + new Vector3(0, 0, HallMapRun.StrayReach)
            : Plan.Cell(cell) is PlacedCell pc ? pc.At : Local(at)) : at;
        Vector3 dir = facing - at; dir.y = 0;
        // The creature is raised 0.3 m so it does not spawn clipped into the floor.
        var go = UnityEngine.Object.Instantiate(prefab, at + Vector3.up * 0.3f,
            dir.sqrMagnitude > 0.01f ? Quaternion.LookRotation(dir) : Quaternion.identity);
        Character c = go.GetComponent<Character>();
        if (c == null) { UnityEngine.Object.Destroy(go); return null; }
        var nv = c.m_nview;
        // Without a valid net view there is no record to tag, so the creature is returned
        // untracked and never joins the room's roster.
        if (nv == null || !nv.IsValid()) return c;  // no zdo
        ZDO z = nv.GetZDO();
        var a = Affixes;
        bool undead = HallMapSpawns.Undead(id);

        z.Set(MobRun, RunId);
        z.Set(MobCell, cell);
        z.Set(MobRole, role);

        if (slot >= 0) z.Set(MobSlot, slot);
        z.Set("pt.halls.run", RunId);      // opens upstream's party counter
        if (RuleAt(cell) == "blight") z.Set(BlightMist.MobKey, true);

        // Undead mobs multiply both bonuses together. For example, Health 50 and Undead 20 give an
        // hp factor of 1.5 × 1.2 = 1.8.
        float hpM = (1 + a.Health / 100f) * (undead ? 1 + a.Undead / 100f : 1);
        float dmgM = (1 + a.Damage / 100f) * (undead ? 1 + a.Undead / 100f : 1);
        bool boss = HallsBosses.Is(c);

        // A boss scales only its damage by its own factor. Roles 2, 4 and 5 raise only health, by
        // 2.2, 2.5 and 1.8.
        if (boss) dmgM *= HallsBosses.DamageFactor(id);
        else if (role == 2) hpM *= 2.2f;
        else if (role == 4) hpM *= 2.5f;
        else if (role == 5) hpM *= 1.8f;
        z.Set("pt.halls.hp", hpM);
        z.Set("pt.halls.dmg", dmgM);

        // the mob's rank is what it already was - a dvergr three rooms up answers to a 39,
        // not a 4; the map's level is the floor on the melee the map is about
        int mapLevel = (Map?.Level ?? Level);
        if (boss)
        {
            // A boss keeps at least its native level, never below 1, and is raised to the map
            // level when that is higher.
            int n = Mathf.Max(1, native > 0 ? native : HallsBosses.NativeOf(id));
            CreatureLevels.Set(c, Mathf.Max(mapLevel, n), n, true);
        }
        else CreatureLevels.Set(c, mapLevel, native > 0 ? native : HallMapSpawns.NativeOf(id, Theme), false);

        HallsParty.Mark(c, HallsParty.Hp(PartyIn(cell), role == 2 || boss));
        int stars = Map is HallMap m ? HallMapAffixes.StarsAll(m) : 0;
        // Role 1 has a 35% chance of one extra star. Each host rolls this with its own Unity
        // random state, so the results can differ between hosts.
        int own = boss ? (role == 2 ? 2 + (Map is HallMap mm ? HallMapAffixes.BossStars(mm) : 0) : 0)
            : role == 2 ? 2 : role == 4 ? 2 : role == 5 ? 2 :
            role == 1 ? 1 + (UnityEngine.Random.value < 0.35f ? 1 : 0) : 0;
        int total = HallMapBossRules.Stars(c, own + stars);
        if (boss) Plugin.Log?.LogInfo($"[Чертоги/карты] {RunId}: босс {id} ур.{CreatureLevels.Of(c)} " +
            $"(родной {HallsBosses.NativeOf(id)}), звёзд {total} (бросок {HallMapBossRules.LastRoll} + {own+stars}, предел {BossStars.Cap})");
        EnemyDifficulty.Ensure(c);

        var ai = go.GetComponent<MonsterAI>();
        if (ai != null) { ai.SetHuntPlayer(true); ai.m_despawnInDay = false; ai.m_attackPlayerObjects = false; }

        Fx(role != 0 ? "vfx_DraugrSpawn" : "vfx_spawn_small", at);
        // the roster defeat is counted against
        string rosterKey = C(cell, "ids");
        // A roster entry is "userId:id", the same format IdList parses.
        string add = z.m_uid.UserID.ToString(CultureInfo.InvariantCulture) + ":" + z.m_uid.ID.ToString(CultureInfo.InvariantCulture);
        string have = Z.GetString(rosterKey, "");
        // The roster only ever has ids appended here. Dead or removed creatures are taken out only
        // by Alive when pruning.
        Z.Set(rosterKey, have.Length > 0 ? have + "," + add : add);
        return c;
    }

    // the roster loses a card only when the creature does - a mob that is simply out of sight is
    // still the room's, and pruning on sight alone emptied the rolls and closed rooms mid-fight

    // "id:uid,id:uid"
    static List<ZDOID> IdList(string s)
    {
        var r = new List<ZDOID>();
        foreach (string t in (s ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
        {
            string[] p = t.Split(':');
            // Malformed entries are skipped, so a damaged roster undercounts rather than throwing.
            if (p.Length == 2 && long.TryParse(p[0], out long a) && uint.TryParse(p[1], out uint b))
                r.Add(new ZDOID(a, b));
        }
        return r;
    }

    int Alive(int cell, bool prune)
    {
        string key = C(cell, "ids");
        var ids = IdList(Z.GetString(key, ""));
        // An empty roster reports 0 alive. FightTick also requires spawned to reach planned before
        // treating that as a cleared room.
        if (ids.Count == 0) return 0;
        var found = ids.Where(id => Counts(id, cell)).ToList();
        if (prune && found.Count != ids.Count)
            Z.Set(key, string.Join(",", found.Select(i => i.UserID.ToString(CultureInfo.InvariantCulture) + ":" + i.ID.ToString(CultureInfo.InvariantCulture))));
        return found.Count;
    }

    // a mob counts while it is alive and within reach of its box
    bool Counts(ZDOID id, int cell)
    {
        ZDO z = ZDOMan.instance.GetZDO(id);
        // Health missing from the record is read as 1, so only a recorded health of 0 or less
        // counts as dead.
        if (z == null || z.GetFloat(ZDOVars.s_health, 1f) <= 0f) { unseenSince.Remove(id); return false; }   // the record is the corpse

        HallMapPlan pl = Plan;
        if (pl == null || cell == pl.BossIndex) return true;
        PlacedCell box = pl.Cell(cell);
        Vector3 at = z.GetPosition();
        string reject = null;
        if (box != null)
        {
            Vector3 d = Local(at) - box.At;
            // The height limit is 30 m, fixed, while the sideways limit is StrayReach.
            if (Mathf.Abs(d.x) > HallMapRun.StrayReach || Mathf.Abs(d.z) > HallMapRun.StrayReach || Mathf.Abs(d.y) > 30f)
                reject = "far outside its room";
        }

        // out of sight is no longer protection forever; declined for anyone near
        // enough to end a fight, since far out only the server's ZNetScene can answer "asleep?"
        Player near = Player.m_localPlayer;
        if (reject == null && near != null && Vector3.Distance(near.transform.position, at) < 45f)
        {
            // Looking up the live instance is only meaningful near the local player, because a
            // distant creature is normally not instantiated here.
            GameObject live = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(id) : null;
            Character ch = live != null ? live.GetComponent<Character>() : null;
            if (ch != null && !ch.IsDead()) unseenSince.Remove(id);   // there, awake - fine
            // no living creature for the record - after the grace period it is given up
            else if (!unseenSince.TryGetValue(id, out float t0)) unseenSince[id] = Time.time;
            else if (Time.time - t0 > HallMapRun.StrayGrace) reject = "no living creature for it in the scene";
        }

        if (reject == null) return true;
        // The grace timer is cleared before destroying, so a reused id starts with no grace time
        // already used.
        unseenSince.Remove(id);
        // a mob that has escaped its room - count and remove it
        HallMapRun.StrayCount++;
        Plugin.Log?.LogWarning($"[Чертоги/карты] {RunId}: клетка {cell}: запись существа {id} снята ({reject}) - комната не держится за неё");
        // Destroying the record also removes the creature from every host, not only from the
        // count.
        EncounterWorld.Destroy(z);
        return false;
    }

    public List<Character> Mobs(int cell = -1)
    {
        var r = new List<Character>();
        string id = RunId;
        // An empty run id would match every untagged creature, so the search returns nothing
        // instead.
        if (id.Length == 0) return r;
        foreach (Character c in Character.GetAllCharacters())
        {
            if (c == null || c.IsDead() || c.m_nview == null || !c.m_nview.IsValid()) continue;
            ZDO z = c.m_nview.GetZDO();
            if (z.GetString(MobRun, "") != id) continue;
            if (cell >= 0 && z.GetInt(MobCell, -1) != cell) continue;
            r.Add(c);
        }
        return r;
    }

    public static bool IsMob(Character c) =>
        c != null && c.m_nview != null && c.m_nview.IsValid() &&
        c.m_nview.GetZDO().GetString(MobRun, "").Length > 0;

    internal void ClearMobs()
    {
        foreach (Character c in Mobs())
            // only the owner may destroy what it will spawn next frame - NonServerDestroy no-ops
            // without ownership and NonServerResets keeps the petition flag set forever (0.20.75)
            if (c.m_nview.IsOwner()) ZNetScene.instance.Destroy(c.gameObject);
            else c.m_nview.ClaimOwnership();
        // The queue is emptied and written back as well, or a queued mob would still arrive after
        // the room was cleared.
        pending.Clear();
        PendingWrite();
    }

    // living players physically in THIS box - the only honest source for the party size
    internal int PartyIn(int cell)
    {
        // A forced party size still counts as at least 1.
        if (HallsParty.Fake.HasValue) return Mathf.Max(1, HallsParty.Fake.Value);
        var live = Living;
        HallMapPlan pl = Plan;
        if (pl == null) return 1;
        // Party size never drops below 1, so scaling with an empty room behaves as for one player.
        return Mathf.Max(1, Present().Count(p => { if (!live.Contains(p.GetPlayerID())) return false;
            if (cell != pl.BossIndex) { PlacedCell box = pl.CellAt(Local(p.transform.position)); return box != null && box.Index == cell; }
            return pl.InArena(Local(p.transform.position)); }));
    }

    internal static int SolidMask
    {
        // The mask is looked up once and cached. The value -1 marks that it has not been computed
        // yet.
        get { if (solidMask == -1) solidMask = UnityEngine.LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain"); return solidMask; }
    }

    // a spot is good if it is on the floor, clear above, and not near a player or a door
    bool GoodSpot(Vector3 world, List<Vector3> doors, List<Player> players)
    {
        // The spot needs floor within 1.5 m below it, because the ray starts 2 m up and runs 3.5
        // m.
        if (!Physics.Raycast(world + Vector3.up * 2, Vector3.down, 3.5f, SolidMask, QueryTriggerInteraction.Ignore)) return false;
        // A 0.45 m sphere at chest height must be clear, so a mob is not spawned inside geometry.
        if (Physics.CheckSphere(world + Vector3.up * 1.1f, 0.45f, SolidMask, QueryTriggerInteraction.Ignore)) return false;
        foreach (Player p in players)
            if (HallsRooms.Flat(p.transform.position, world) < 5f) return false;
        foreach (Vector3 d in doors)
            if (HallsRooms.Flat(d, world) < 4f) return false;
        return true;
    }

    static Vector3 Ground(Vector3 at)
    {
        // When there is no floor within 2 m below, the point is used as it is.
        return Physics.Raycast(at + Vector3.up * 2, Vector3.down, out RaycastHit h, 4f, SolidMask, QueryTriggerInteraction.Ignore) ? h.point : at;
    }

    List<Vector3> OpenDoors(PlacedCell cell) =>
        HallMapLayouts.CellOf(cell).AnchorsWhere("door")
            .Where(a => HallMapTags.DoorSide(a.Tags) is Side s && cell.Ctx.IsOpen(s))
            .Select(a => World(cell.At + a.Pos)).ToList();

    List<List<Vector3>> Groups(Layout l, Vector3 origin, CellCtx ctx)
    {
        var by = new Dictionary<int, List<Vector3>>();
        foreach (Layout.AnchorRow a in l.AnchorsWhere("spawn", t => HallMapTags.Anchor(t, ctx)))
        {
            int k = HallMapTags.Group(a.Tags);
            if (!by.TryGetValue(k, out var list)) by[k] = list = new List<Vector3>();
            list.Add(World(origin + a.Pos));
        }
        // Groups come out in ascending group number. Spots reorders them by distance later.
        return by.OrderBy(kv => kv.Key).Select(kv => kv.Value).ToList();
    }

    // spots are tried group by group, the group farthest from the party first
    List<Vector3> Spots(List<List<Vector3>> groups, int n, List<Vector3> doors, List<Player> players, System.Random rng)
    {
        var spots = new List<Vector3>();
        if (groups.Count == 0 || n <= 0) return spots;
        List<List<Vector3>> order = groups.OrderByDescending(g =>
            players.Count == 0 ? 0f : players.Min(p => HallsRooms.Flat(p.transform.position, g[0]))).ToList();
        // SCATTER widens each pass - a wave sharing one 2 m patch clumps tighter than the corridor is wide
        for (int pass = 0; spots.Count < n && pass < 6; pass++)
            foreach (var g in order)
            {
                foreach (Vector3 c in g.OrderBy(_ => rng.Next()))
                {
                    if (spots.Count >= n) break;
                    Vector3 pt = c + new Vector3((float)rng.NextDouble() - 0.5f, 0,
                        (float)rng.NextDouble() - 0.5f) * (0.4f + pass * 0.5f);
                    // Spots closer than 1.1 m to one already chosen are skipped, so mobs do not
                    // stack.
                    if (spots.Any(o => HallsRooms.Flat(o, pt) < 1.1f)) continue;
                    // Each group gives at most one spot per pass, which spreads a batch across
                    // groups.
                    if (GoodSpot(pt, doors, players)) { spots.Add(Ground(pt)); break; }
                }
                if (spots.Count >= n) break;
            }
        return spots;
    }

    void FightTick(float dt, List<Player> present)
    {
        // Due entries are removed from the shared queue and the queue is written back before any
        // of them spawn, so another host that reads the record next does not spawn the same mobs
        // again.
        List<Pending> due = Pend.Where(p => Now >= p.At).ToList();
        if (due.Count > 0)
        {
            pending.RemoveAll(due.Contains);
            PendingWrite();
            // Due entries spawn in reverse queue order, so the entry queued last spawns first.
            foreach (Pending p in due.AsEnumerable().Reverse())
                SpawnMob(p.Id, p.Pos, p.Cell, p.Role, p.Native, p.Slot);
        }

        // Queued spawns are checked every frame, but the room logic below runs at most twice a
        // second.
        if (Time.time < nextFight) return;
        nextFight = Time.time + 0.5f;
        HallMapPlan plan = Plan;
        if (plan == null) return;
        var living = present.Where(p => Living.Contains(p.GetPlayerID())).ToList();
        Player self = Player.m_localPlayer;
        foreach (PlacedCell cell in plan.Cells)
        {
            if (!cell.Fight) continue;
            int st = CellState(cell.Index);

            if (st == 0)
            {
                // A room opens its fight only when a living player stands inside the hall. A dead
                // or absent player does not start it.
                if (living.Where(p => InHall(Local(p.transform.position), cell)).ToList().Count > 0) StartFight(cell, present);
                continue;
            }
            if (st != 1) continue;
            TopUp(cell, living);
            // Leash, special rules, pruning and reinforcement run only for a local player within
            // 90 m of the room centre. Farther away, a missing creature cannot be told apart from
            // one that is only out of sight.
            if (self == null || HallsRooms.Flat(self.transform.position, World(cell.At)) > 90f) continue;
            Leash(cell);
            SpecialTick(cell);
            int alive = Alive(cell.Index, prune: true);
            // queued but unspawned mobs count toward the cap, or a short boss fight refills until
            // the last visible reinforcement dies and closes the room early
            int incoming = PendingIn(cell.Index);
            int planned = Z.GetInt(C(cell.Index, "plan"), 0);
            int spawned = Z.GetInt(C(cell.Index, "sp"), 0);
            // The cap is the smaller of "hmap.cap" and the party-scaled first wave. Both are
            // floored at 4, so the cap is never below 4.
            int cap = Mathf.Min(Mathf.Max(4, Mathf.RoundToInt(K("hmap.cap"))),
                HallsParty.Count(Mathf.Max(4, Mathf.RoundToInt(K("hmap.first-wave"))), PartyIn(cell.Index),
                    HallsDefs.K("halls.party.count")));
            if (spawned < planned && alive + incoming < cap)
            {
                if (!nextReinforce.TryGetValue(cell.Index, out float at) || Time.time >= at)
                {
                    // Reinforcement attempts for a room are spaced 1.6 s apart, whether or not the
                    // attempt finds spots.
                    nextReinforce[cell.Index] = Time.time + 1.6f;
                    // A batch is at most 4 mobs and never more than the plan still owes or the cap
                    // leaves free. Example: planned 12, spawned 5, cap 6, alive 2, incoming 1
                    // gives min(4, 7, 3) = 3.
                    if (SpawnBatch(cell, Mathf.Min(4, Mathf.Min(planned - spawned, cap - alive - incoming)), present, false) > 0)
                        noSpot[cell.Index] = 0;
                    else
                        if ((noSpot[cell.Index] = (noSpot.TryGetValue(cell.Index, out int ns) ? ns : 0) + 1) > 10)
                    {
                        // A count we stop being able to meet is lowered to what
                        // exists, or the room waits forever for company that never arrives.
                        Z.Set(C(cell.Index, "plan"), spawned);
                        LogOnce.Say("[Чертоги/карты]", $"клетка {cell.C},{cell.R}: нет мест для подкрепления - бой закрыт на {spawned}", true);
                    }
                }
            }
            DangerTick(cell, living);
            // spawned==0 must not read as "all dead" - an empty roster on a fresh cell would close the room instantly
            if (spawned >= planned && alive == 0 && incoming == 0 && SpecialDone(cell)) ClearCell(cell);
        }
    }
}
