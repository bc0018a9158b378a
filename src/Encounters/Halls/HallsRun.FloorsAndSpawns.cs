/*
 * Maps the run's route nodes to dungeon floors and room layouts, turns layout anchors into world
 * spawn, teleport and grave points, and spawns the run's mobs. Gate state is kept as bitmasks
 * under keys read and written through Z, so gate checks read those values rather than local
 * fields. Queue and KinWave add delayed entries to `pending` and broadcast a spawn mark; while
 * anything is pending, Busy holds gate clearing back. Every spawned mob is tagged with the run Id,
 * node, role and wave index, which is how Mobs, IsMob and Deaths find it again. Deaths compares
 * those tagged mobs against `known` on each call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using Jotunn.Managers;
using PassiveTree.Loot;
using UnityEngine;
namespace PassiveTree.Encounters.Halls
{
public partial class HallsRun : MonoBehaviour
{
    // "2:5,3:9" -> {2:5, 3:9}
    internal static Dictionary<int, int> Counts(string s)
    {
        // Pairs that are malformed or not numeric are skipped, and a repeated id keeps its last
        // count. A null string gives an empty map. For example, "2:5,x,3:9,2:1" gives {2:1, 3:9}.
        var dict = new Dictionary<int, int>();
        foreach (var pair in (s ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
        {
            var kv = pair.Split(':');
            if (kv.Length == 2 && int.TryParse(kv[0], out var id) && int.TryParse(kv[1], out var n)) dict[id] = n;
        }
        return dict;
    }

    internal void Grant(int dealCount, Source src, int node, int idx, Vector3 at, string extra = "")
    {
        // When the roll is empty, only a destruction effect plays. Otherwise the items drop 0.6
        // above the point, with a spawn effect.
        var items = HallsLoot.Roll(this, src, node, idx, dealCount, at, extra);
        if (items.Count == 0) { Fx("vfx_corpse_destruction_small", at); return; }
        LootDrops.SpawnFresh(at + Vector3.up * 0.6f, items);
        Fx("vfx_spawn_small", at);
    }

    private ZPackage GoPkg(int node, List<long> who)
    {
        // Layout: node, count, then each player id as a long. OnGo reads the values back in this
        // same order, so the two must change together.
        var p = new ZPackage();
        p.Write(node);
        p.Write(who.Count);
        foreach (var pid in who) p.Write(pid);
        return p;
    }
    private void OnGo(long sender, ZPackage pkg)
    {
        var node = pkg.ReadInt();
        var n = pkg.ReadInt();
        var who = new List<long>(); for (int i = 0; i < n; i++) who.Add(pkg.ReadLong());
        var p = Player.m_localPlayer;
        // Only a live local player who is inside and listed in the package takes the go. Otherwise
        // the message is ignored.
        if (p == null || p.IsDead() || !Inside(p.transform.position) || !who.Contains(p.GetPlayerID())) return;
        goNode = node;
        goAt = Time.time;
    }

    internal void ResetGo()
    {
        // -1 marks no pending go node and no target.
        goNode = -1; goWho = -1; goTries = 0;
    }

    internal HallsRooms.Kind SetKind() => KindAt(Node);
    /// <summary>
    /// A null route or a null entry counts as an ordinary Room.
    /// </summary>
    internal HallsRooms.Kind KindAt(int node) =>
        Route?[node]?.IsBoss == true ? HallsRooms.Kind.Boss : HallsRooms.Kind.Room;
    /// <summary>
    /// A boss node other than the route's final Boss node, which makes it a mid-dungeon boss.
    /// </summary>
    public bool IsFloorBoss(int node) => Route?[node]?.IsBoss == true && node != Route.Boss;
    /// <summary>
    /// The floor follows the kind: the treasury uses the vault's floor, a lobby uses the floor it
    /// leads to, and anything else uses the current node's floor.
    /// </summary>
    internal Layout LayoutOf(HallsRooms.Kind k, Trial t) => HallsRooms.Get(k, Theme, t,
        k == HallsRooms.Kind.Treasury ? FloorOf(TreasuryNode)
        : k == HallsRooms.Kind.Lobby ? LobbyFloor(Node) : FloorOf(Node));
    // the floor where the nodes are: the set pieces descend with the dungeon
    internal Layout LayoutAt(HallsRooms.Kind k, Trial t, int node) => HallsRooms.Get(
        k, Theme, t, FloorOf(node));
    /// <summary>
    /// The start lobby is built at floor 1 when floors are enabled, and at 0 otherwise.
    /// </summary>
    internal Layout StartLayout => HallsRooms.Get(HallsRooms.Kind.Lobby, Theme,
        Trial.Watch, HallsRooms.Floors > 0 ? 1 : 0);
    public int FloorOf(int node)
    {
        var floors = HallsRooms.Floors;
        if (floors <= 0) return 0;                               // flag off, flat endless
        var r = Route;
        var f = node == TreasuryNode ? r?.Floors ?? 1             // vault: the dungeon's last floor
            : node >= 0 && r != null ? r[node]?.Floor ?? 1 : 1;
        // The result is clamped to the set's floor count. A route floor of 7 with 5 floors gives
        // 5, and a missing route entry gives 1.
        return Mathf.Clamp(f, 1, floors);
    }
    // the floor the node sits on, for the level card: the start is no floor at all,
    // and the vault raises the dungeon's own depth instead of the set's floor count
    public int RunFloor(int node)
    {
        var r = Route;
        // Unlike FloorOf, this is neither clamped nor zeroed when floors are off. A route floor of
        // 7 stays 7.
        return node == TreasuryNode ? (r?.Floors ?? 1) : node >= 0 && r != null ? r[node]?.Floor ?? 1 : 1;
    }
    public int FloorHere(Vector3 p)
    {
        if (HallsRooms.Floors <= 0) return 0;                    // flag off, no floor
        if (InStartLobby(p)) return 1;                           // the start lobby is floor 1
        if (InLobby(p)) return LobbyFloor(Node);                 // a lobby belongs to the way it leads
        if (InTreasury(p)) return FloorOf(TreasuryNode);         // the vault is the dungeon's own floor
        // The start lobby is checked before the general lobby test, so it always reads as floor 1.
        // A point outside every known area, or any point when there is no current node, gives 0.
        return Node >= 0 && InRoom(p) ? FloorOf(Node) : 0;
    }
    // a lobby belongs to the floor you are walking to
    public int LobbyFloor(int node)
    {
        var next = Route?.NextOf(node);
        // Only the first successor is used. A node with no successors keeps its own floor.
        return next != null && next.Count > 0 ? FloorOf(next[0]) : FloorOf(node);
    }

    internal Vector3 Anchor(HallsRooms.Kind k, string key, Trial t = Trial.Watch)
        => LayoutOf(k, t).Anchor(key, Vector3.zero);

    public void TeleportLocal(Player p, Vector3 origin, HallsRooms.Kind k, string anchor, float forward = 0f)
    {
        // Only the local player is moved, and not here: the target and time are stored for a later
        // step to carry out.
        if (p != Player.m_localPlayer) return;
        moveTo = (origin, k, anchor, forward); moveAt = Time.time;
    }

    public bool DoorBlocked(Vector3 world, HallsRooms.Kind k, Layout l, Vector3 origin) =>
        HallsRooms.InCorridor(l, k, Local(world) - origin);

    public static void Place(Player p, Vector3 to)
    {
        if (p == null) return;
        p.transform.position = to;
        var rb = p.GetComponent<Rigidbody>();
        // The rigidbody is moved and its velocity zeroed too, so physics does not carry the old
        // motion into the new spot. The air altitude is reset to the target height so the jump is
        // not counted as a fall.
        if (rb != null) { rb.position = to; rb.linearVelocity = Vector3.zero; }
        p.m_maxAirAltitude = to.y;
        p.m_teleporting = false;
        // Makes physics see the new transform at once instead of after the next simulation step.
        Physics.SyncTransforms();
        HallsFade.Flash();
        // Only followers more than 30 flat units from the target are brought along.
        if (p == Player.m_localPlayer) HallFollowers.Bring(p, at => HallsRooms.Flat(at, to) > 30f);
    }

    /// <summary>
    /// Without a spawn-player anchor, the start is 2.4 forward of the layout origin, and it is
    /// raised 0.4.
    /// </summary>
    public Vector3 StartSpawn => this.World(StartAt, StartLayout.Anchor("spawn-player",
        new Vector3(0, 0, 2.4f)) + Vector3.up * 0.4f);
    public Vector3 LobbySpawn => this.World(LobbyAt, LayoutOf(HallsRooms.Kind.Lobby, Trial.Watch)
        .Anchor("spawn-player", new Vector3(0, 0, 2.4f)) + Vector3.up * 0.4f);
    public Vector3 GraveSpot(int i)
    {
        var s = StartLayout;
        // Falls back to a point offset (4, 0.6, 4) from the safe anchor when the layout marks no
        // grave.
        var g = s.Anchors.ContainsKey("grave") ? s.Anchor("grave", Vector3.zero)
            : s.Anchor("safe", new Vector3(0, 0, 3f)) + new Vector3(4f, 0.6f, 4f);
        // Graves sit in rows of three, 1.2 apart. For example, i=4 lands at column 1, row 1, an
        // offset of (1.2, 0, 1.2).
        return this.World(StartAt, g + new Vector3(i % 3 * 1.2f, 0f, i / 3 * 1.2f));
    }

    internal static void Fx(string prefab, Vector3 at)
    {
        // Does nothing when there is no scene or no prefab by that name.
        var pre = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
        if (pre != null) UnityEngine.Object.Instantiate(pre, at, Quaternion.identity);
    }


    internal Layout RoomLayout => LayoutOf(SetKind(), CurrentTrial);
    /// <summary>
    /// Outside phase 1 every gate counts as open. In phase 1, bit i decides: bits 5 (101) opens
    /// gates 0 and 2.
    /// </summary>
    public bool GateOpen(int i) => Phase != 1 || (Z.GetInt(R(KGates), 0) & (1 << i)) != 0;
    private void OpenGate(int i, string why)
    {
        var z = Z;
        var bits = z.GetInt(R(KGates), 0);
        // An already open gate returns early, so the effects and message fire once per gate.
        if ((bits & (1 << i)) != 0) return;
        z.Set(R(KGates), bits | (1 << i));
        var gates = HallsSuite.Gates(RoomLayout);
        // An index past the layout's gates plays its effects at the room origin.
        var pos = i < gates.Count ? this.World(RoomAt, gates[i].Pos) : this.World(RoomAt, Vector3.zero);
        Fx("sfx_gate_open", pos);
        Fx("sfx_metalbars_break", pos);
        Broadcast(FxKind.Message, Vector3.zero, 0, 3f, why);
    }
    private bool LeverAsk(int idx)
    {
        var levers = HallsSuite.Levers(RoomLayout);
        // Returns false for an index out of range or an already open gate, so callers can tell a
        // lever that did nothing.
        if (idx < 0 || idx >= levers.Count) return false;
        var gate = levers[idx].Gate;
        if (GateOpen(gate)) return false;
        OpenGate(gate, "gate-lever");
        return true;
    }
    // a gate lifts once its chamber has been visited and no mob is left in it
    private void GatesTick(List<Player> here)
    {
        var L = RoomLayout;
        var gates = HallsSuite.Gates(L);
        // A hall with no gates and no chambers has nothing to track.
        if (gates.Count == 0
            && HallsSuite.Chambers(L).Count == 0) return;  // plain hall
        var z = Z;
        var left = z.GetInt(R(KVisited), 0);
        var now = left;
        foreach (var p in here)
        {
            var k = HallsSuite.ChamberOf(L, Local(p.transform.position) - RoomAt);
            // Chambers 1 to 30 map to bits. Chamber 0 and ids of 31 or more are never recorded.
            if (k > 0 && k < 31) now |= 1 << k;
        }
        List<int> fighting = null;
        // The visited mask is written only when it changes. It is still updated while spawns are
        // pending, even though gates do not open then.
        if (now != left) z.Set(R(KVisited), now);
        if (Busy) return;
        // A gate with a clear chamber opens once that chamber is visited and no live mob stands in
        // it. The mobs' chambers are computed at most once per tick, on first need.
        foreach (var g in gates)
            if (g.Clear > 0 && !GateOpen(g.N) && (now & (1 << g.Clear)) != 0)
                if (!(fighting ??= Mobs().Select(c => HallsSuite.ChamberOf(L, Local(c.transform.position) - RoomAt)).ToList()).Contains(g.Clear))
                    OpenGate(g.N, "gate-clear");
    }
    // every chamber without an open doorway
    internal HashSet<int> ShutChambers() => HallsSuite.Shut(RoomLayout, GateOpen);
    private Vector3 SuiteSpawn(int i, Layout l)
    {
        // With no spawn anchors, mobs go to (0,0,15). In a hall that is not a suite, the spot is
        // |i| mod the anchor count.
        var all = l.AnchorsOf("spawn");
        if (all.Count == 0) return new Vector3(0f, 0f, 15f);
        if (!HallsSuite.IsSuite(l)) return all[Math.Abs(i) % all.Count];
        var shut = ShutChambers();
        var withParty = new HashSet<int>(Present().Select(p => HallsSuite.ChamberOf(l,
            Local(p.transform.position) - RoomAt)));
        // fight where your people are, else in any chamber that is not shut
        var spots = Enumerable.Range(0, all.Count).ToList();
        var live = spots.Where(k => withParty.Contains(HallsSuite.ChamberOf(l, "spawn", k))).ToList();
        if (live.Count == 0) live = spots.Where(k => !shut.Contains(HallsSuite.ChamberOf(l, "spawn", k))).ToList();
        if (live.Count == 0) live = spots;
        // For example, with spawn points 1 and 3 in the party's chamber and i=4, live is [1,3] and
        // 4 mod 2 = 0 picks spawn point 1.
        return all[live[Math.Abs(i) % live.Count]];
    }
    // what a trap costs, taken by whoever walks it
    internal float TrapDamage(float share) => CreatureLevels.HazardHit(Level, share);

    // where above a checkpoint a body stands to be sealed
    internal Vector3 CheckpointWorld(int idx)
    {
        var all = HallsSuite.Checkpoints(RoomLayout);
        // An out-of-range index falls back to 1.5 forward of the entry anchor, which itself
        // defaults to (0,0,1.6).
        var local = idx >= 0 && idx < all.Count ? all[idx]
            : RoomLayout.Anchor("entry", new Vector3(0, 0, 1.6f)) + Vector3.forward * 1.5f;
        return this.World(RoomAt, local + Vector3.up * 0.4f);
    }
    // a heavier roster, a tougher elite, every rung up the dungeon
    internal string[] Roster() => FloorOf(Node) <= 0
        ? HallsDefs.Roster(Theme) : HallsDefs.RosterOfFloor(FloorOf(Node));
    internal string EliteHere() => FloorOf(Node) <= 0
        ? HallsDefs.Elite(Theme) : HallsDefs.EliteOfFloor(FloorOf(Node));
    internal string GuardianHere()
    {
        // the floor's own boss first, then the theme's guardian
        var boss = HallsBosses.Prefab(RunFloor(Node));
        // The boss is looked up by RunFloor, the unclamped route floor. If none exists, the theme
        // guardian is used when its prefab is loaded, else the floor-5 elite.
        if (boss != null) return boss;
        var g = HallsDefs.Guardian(Theme);
        return ZNetScene.instance != null && ZNetScene.instance.GetPrefab(g) != null
            ? g : HallsDefs.EliteOfFloor(5);
    }
    internal Character SpawnMob(string id, Vector3 at, int role, int idx, bool elite, bool boss = false, int native = 0,
        bool mist = false)
    {
        var zns = ZNetScene.instance;
        var pre = zns != null ? zns.GetPrefab(id) : null;
        // An unknown id falls back to the first roster entry. It returns null when that prefab is
        // missing too.
        if (pre == null) { id = Roster()[0]; pre = zns?.GetPrefab(id); if (pre == null) return null; }
        // The mob faces the room point (0,0,15). When it stands almost on that point, it keeps the
        // default rotation.
        var face = this.World(RoomAt, new Vector3(0f, 0f, 15f)) - at; face.y = 0f;
        var go = UnityEngine.Object.Instantiate(pre, at + Vector3.up * 0.3f,
            face.sqrMagnitude > 0.01f ? Quaternion.LookRotation(face) : Quaternion.identity);
        var ch = go.GetComponent<Character>();
        // A prefab without a Character is removed at once and reports null.
        if (ch == null) { UnityEngine.Object.Destroy(go); return null; }
        var nv = ch.m_nview;
        // Without a valid network view the mob keeps no run tag, so Mobs and Deaths never see it.
        if (nv == null || !nv.IsValid()) return ch;
        var z = nv.GetZDO();
        var run = new Ledger(DealsInForce);
        z.Set(MobRun, Id);
        z.Set(MobNode, Node);
        z.Set(MobRole, role);
        z.Set(MobIdx, idx);
        // only the real boss wears the boss multiplier; a summoned one is just a fighter
        var real = boss && ch.IsBoss();
        // A real boss keeps 1, a summoned boss gets 2.2, and role 4 gets 1.6. With a StoneFlesh
        // value of 0.5, a role-4 mob stores (1+0.5)*1.6 = 2.4.
        var mult = real ? 1f : boss ? 2.2f : role == 4 ? 1.6f : 1f;
        z.Set(MobHp, (1f + run.Get(Hazard.StoneFlesh)) * mult);       // hp deal + boss/elite weight
        z.Set(MobDmg, 1f + run.Get(Hazard.GrimOath));                 // damage deal
        z.Set(MobSpd, run.Get(Hazard.SwiftShadows));                  // speed deal
        CreatureLevels.Set(ch, Level, native > 0 ? native : HallsDefs.NativeLevel(id, Theme),
            boss && ch.IsBoss());
        if (mist) z.Set(BlightMist.MobKey, true);                  // drags the poison mist with it
        RunicBiomeKin.Reroll(go);
        PartyMark(ch, boss);
        // A real boss gets 0 stars, any other boss 2, an elite 1, and the rest 0.
        PassiveTree.Encounters.HallMaps.HallMapBossRules.Stars(ch, real ? 0 : boss ? 2 : elite ? 1 : 0);
        EnemyDifficulty.Ensure(ch);
        var ai = go.GetComponent<MonsterAI>();
        if (ai != null) { ai.SetHuntPlayer(true); ai.m_despawnInDay = false; ai.m_attackPlayerObjects = false; }
        Fx(boss || elite ? "vfx_DraugrSpawn" : "vfx_spawn_small", at);
        return ch;
    }
    // the live mobs of this dungeon, optionally one role/wave only
    public List<Character> Mobs(int role = -1, int idx = -1)
    {
        // A role or idx of -1 skips that filter. Dead mobs and mobs without a valid view are never
        // listed.
        var list = new List<Character>();
        string tag = Id;
        foreach (var ch in Character.GetAllCharacters())
        {
            if (ch == null || ch.IsDead() || ch.m_nview == null || !ch.m_nview.IsValid()) continue;
            var z = ch.m_nview.GetZDO();
            if (z.GetString(MobRun, "") != tag) continue;
            if (role >= 0 && z.GetInt(MobRole, 0) != role) continue;
            if (idx >= 0 && z.GetInt(MobIdx, 0) != idx) continue;
            list.Add(ch);
        }
        return list;
    }
    /// <summary>
    /// True for a mob of any run, since any non-empty run tag counts.
    /// </summary>
    public static bool IsMob(Character c) => c != null && c.m_nview != null && c.m_nview.IsValid()
        && c.m_nview.GetZDO().GetString(MobRun, "").Length > 0;
    internal void ClearMobs()
    {
        // Owned mobs are destroyed. Others are only claimed, so destroying them takes a later
        // call. Pending spawns and death tracking are cleared either way.
        foreach (var ch in Mobs())
            if (ch.m_nview.IsOwner()) ZNetScene.instance.Destroy(ch.gameObject);
            else ch.m_nview.ClaimOwnership();
        pending.Clear();
        known.Clear();
    }

    private int Scaled(int n) => PartyScaled(n);

    private Vector3 SpawnSpot(int i, Vector3? near = null, float spread = 2.5f)
    {
        Vector3 local;
        if (near.HasValue)
        {
            // Each index turns by about 2.4 radians, spreading successive mobs around the point
            // without lining them up.
            float angle = i * 2.39996f;
            local = Local(near.Value) - RoomAt + new Vector3(Mathf.Sin(angle), 0f, Mathf.Cos(angle)) * spread;
        }
        else
        {
            // Away from a point, the spot is a suite spawn jittered up to 1.5 units on x and z.
            local = SuiteSpawn(i, LayoutOf(SetKind(), CurrentTrial))
                + new Vector3(UnityEngine.Random.Range(-1.5f, 1.5f), 0f, UnityEngine.Random.Range(-1.5f, 1.5f));
        }
        return this.World(RoomAt, local + Vector3.up * 0.2f);
    }

    private void Queue(string id, Vector3 pos, int role = RoleMob, int idx = 0, bool elite = false, bool boss = false, float delay = 1.3f)
    {
        // Spawns after the delay, which defaults to 1.3 seconds. The broadcast mark grows with
        // rank: 3 for a boss, 1.6 for an elite, 1 otherwise.
        pending.Add(new Pending { At = Time.time + delay, Id = id, Pos = pos, Role = role, Idx = idx, Elite = elite, Boss = boss });
        Broadcast(FxKind.Mark, pos, boss ? 3f : elite ? 1.6f : 1f, delay, "spawn");
    }

    private void Wave(int count, int role, int idx, Vector3? near = null, float spread = 3f)
    {
        var roster = Roster();
        // Seeded from run, node, role, wave index and the KW counter, so the same wave gives the
        // same mobs and spots.
        var rng = new System.Random(LootDrops.SeedOf(Id + ":" + Node + ":" + role + ":" + idx + ":" + Z.GetInt(KW, 0)));
        for (int i = 0; i < count; i++)
            Queue(roster[rng.Next(roster.Length)], SpawnSpot(i + rng.Next(9), near, spread), role, idx);
        Fx("sfx_DraugrSpawn", near ?? this.World(RoomAt, new Vector3(0f, 1f, 15f)));
    }

    private bool Busy => pending.Count > 0;

    private void KinWave(int count, int idx, Vector3 near, float spread, bool mist)
    {
        var biome = HallsDefs.BiomeOf(Theme);
        for (int i = 0; i < count; i++)
        {
            GameObject kin;
            int native;
            if (mist)
            {
                // In mist, every fourth mob is a special and the rest are common, all at the
                // Mistlands level.
                kin = BlightMist.MistKin(i % 4 == 3 ? RunicBiomeKin.Slot.Special : RunicBiomeKin.Slot.Common, UnityEngine.Random.value);
                native = BiomeLevels.Of(Heightmap.Biome.Mistlands);
            }
            else
            {
                // Outside mist the pattern repeats common, common, special, brute.
                var slot = i % 4 == 3 ? RunicBiomeKin.Slot.Brute
                    : i % 4 == 2 ? RunicBiomeKin.Slot.Special : RunicBiomeKin.Slot.Common;
                // Meadows and Black Forest never use biome kin and drop straight to the runic
                // fallback. Names containing Boar or Neck are rejected the same way.
                kin = biome == Heightmap.Biome.Meadows || biome == Heightmap.Biome.BlackForest ? null
                    : RunicBiomeKin.For(biome, slot, (uint)UnityEngine.Random.Range(0, 997));
                if (kin != null && (kin.name.Contains("Boar") || kin.name.Contains("Neck"))) kin = null;
                native = BiomeLevels.Of(biome);
                if (kin == null)
                {
                    kin = RunicKin.Ensure(slot == RunicBiomeKin.Slot.Special ? RunicKin.Rank.Shaman
                        : slot == RunicBiomeKin.Slot.Brute ? RunicKin.Rank.Brute : RunicKin.Rank.Common);
                    // Fallback kin take the Black Forest level.
                    native = BiomeLevels.Of(Heightmap.Biome.BlackForest);
                }
            }
            // A slot with no kin at all is skipped without a spawn. Kin waves are queued with role
            // 7.
            if (kin == null) continue;
            var at = SpawnSpot(i, near, spread);
            pending.Add(new Pending { At = Time.time + 1.3f, Id = kin.name, Pos = at, Role = 7, Idx = idx, Native = native, Mist = mist });
            Broadcast(FxKind.Mark, at, 1f, 1.3f, "spawn");
        }
        Fx(mist ? "vfx_BombBlob_explode_poison" : "sfx_runestone_activate", near);
    }

    // the mobs gone since the last look, with their role and where they fell
    private List<(int, Vector3)> Deaths()
    {
        var alive = new HashSet<ZDOID>();
        var dead = new List<(int, Vector3)>();
        foreach (var ch in Mobs())
        {
            var z = ch.m_nview.GetZDO();
            alive.Add(z.m_uid);
            // Every living tagged mob refreshes its role and last position.
            known[z.m_uid] = (z.GetInt(MobRole, 0), ch.transform.position, true);
        }
        foreach (var uid in known.Keys.ToList())
        {
            if (alive.Contains(uid)) continue;
            var last = known[uid];
            known.Remove(uid);
            // A tracked mob no longer alive is dropped, so each death is reported once. It is
            // reported only if its last position was inside.
            if (Inside(last.Item2)) dead.Add((last.Item1, last.Item2));
        }
        return dead;
    }

    internal Vector3 Finish()
    {
        var l = LayoutOf(SetKind(), CurrentTrial);
        var size = HallsRooms.Size(SetKind(), l);
        // Without a finish anchor, the finish is 2.5 short of the exit anchor, which defaults to
        // the far wall.
        return l.Anchors.ContainsKey("finish") ? l.Anchor("finish", Vector3.zero)
            : l.Anchor("exit", new Vector3(0f, 0f, size.z)) + Vector3.back * 2.5f;
    }

    internal List<Vector3> AltarAnchors()
    {
        var l = LayoutOf(SetKind(), Trial.Altars);
        var marked = l.AnchorsOf("altar");
        // At most six marked altars are used.
        if (marked.Count > 0) return marked.Take(6).ToList();
        var picked = new List<Vector3>();
        // Without marks, trap anchors farthest to the sides and deepest in are tried first. Up to
        // four are taken, each more than 8 flat units from those already picked.
        foreach (var p in l.AnchorsOf("trap").OrderBy(v => -Mathf.Abs(v.x) - v.z * 0.3f))
        {
            if (!picked.All(q => HallsRooms.Flat(p, q) > 8f)) continue;
            picked.Add(p);
            if (picked.Count == 4) break;
        }
        return picked;
    }
    /// <summary>
    /// Never below 1, even when no anchor is found.
    /// </summary>
    internal int AltarCount() => Mathf.Max(1, AltarAnchors().Count);
    /// <summary>
    /// Hit counts are stored as a Counts string. An altar is lit once its count is above zero.
    /// </summary>
    public bool AltarLit(int i) => Counts(Z.GetString(KHits, "")).TryGetValue(i, out var n) && n > 0;

    internal List<Vector3> CoreAnchors()
    {
        var l = LayoutOf(SetKind(), Trial.Blight);
        var marked = l.AnchorsOf("mist");
        // At most four marked mist cores are used.
        if (marked.Count > 0) return marked.Take(4).ToList();
        var size = HallsRooms.Size(SetKind(), l);
        // Otherwise three cores sit at fixed fractions of the room. A room sized (20, y, 40) gives
        // (-5,0,16), (5,0,22) and (0,0,30).
        return new List<Vector3>
        {
            new Vector3(-size.x * 0.25f, 0f, size.z * 0.4f),
            new Vector3(size.x * 0.25f, 0f, size.z * 0.55f),
            new Vector3(0f, 0f, size.z * 0.75f)
        };
    }
    private List<Vector3> CorePositions() => CoreAnchors().Select(a => this.World(RoomAt, a)).ToList();

    /// <summary>
    /// Reads 0 when Z is null or has no charge stored.
    /// </summary>
    public float MonolithCharge => Z?.GetFloat(KCharge, 0f) ?? 0f;
}
}
