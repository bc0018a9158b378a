/*
 * Keeps one map run's place standing on this client. Each tick checks whether the local player is
 * near the run's root: once they leave, everything is torn down; while they are near, the lobby is
 * built at once and the dungeon grid over several frames by a coroutine. The grid is keyed by run
 * id and sequence, so a change in either destroys the old grid and starts a new build. Built cells
 * live in cellGos, their dimmed lights and effects in cellFx, and interactive props in props;
 * timed passes turn cells and lights on and off by distance and neighbourhood. When the record
 * leaves while the player is inside, the slot object moves into the static Kept table instead of
 * being destroyed, and later passes drop it once the new lobby stands or the player has gone.
 */
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using UnityEngine;

namespace PassiveTree.Encounters.HallMaps;

// One map run's place: a lobby hall and, while the run wants it, a dungeon of catalogue cells laid
// side by side with seams between them and an arena at the end.
//
// A HallMapRun is a child of this client's Slot; it builds nothing unless the local player is near this
// run's own root.  On a headless server the component exists and holds nothing.
public partial class HallMapRun : MonoBehaviour {
    /// <summary>
    /// Anything outside these conditions makes ClientTick's grid key empty, which destroys any
    /// standing grid and builds none.
    /// </summary>
    private bool WantGrid => Map != null && Plan != null && (Status == 2 || Status == 3 || Status == 4) && !Closed;

    // When the record leaves this client while the player stands in its slot (or is due back there),
    // the standing copy is kept instead of torn down.
    private void KeepSlot()
    {
        // Nothing to keep when no slot stands, and a headless server never builds one.
        if (slotGo == null || Headless) return;
        Player me = Player.m_localPlayer;
        Vector3? pend = HallMapRunDeath.PendingAt();
        // Both tests use rootSeen, the root this copy was built at. The slot is kept if the player
        // is in it now or if HallMapRunDeath holds a pending position inside it.
        if (!(me != null && InSlotAt(rootSeen, me.transform.position)) && !(pend.HasValue && InSlotAt(rootSeen, pend.Value))) return;
        // Only one kept copy per root: an older copy at the same root is destroyed before the new
        // one replaces it.
        if (Kept.TryGetValue(rootSeen, out GameObject dead) && dead != null) Destroy(dead);
        Kept[rootSeen] = slotGo;
        // Handing slotGo to Kept and nulling these references means a later TearDown or
        // DestroyGrid on this run cannot destroy what now stands in Kept.
        slotGo = null;
        gridRoot = lobbySet = lobbyProps = arenaGo = arenaProps = null;
        Plugin.Log?.LogInfo($"[Halls/maps] record left this client, player in the slot: the hall stays standing");
    }

    // Once this run's own lobby stands again (and its grid, if the player is in it), a kept copy goes.
    private void DropKept(Vector3 pos)
    {
        if (!Kept.TryGetValue(Root, out GameObject dead)) return;
        // The copy stays until the new lobby exists and, if the player is in a wanted grid, until
        // that grid has finished building, so the player is not left standing over nothing.
        if (lobbySet == null || (WantGrid && InGrid(pos) && !gridBuilt)) return;
        if (dead != null) Destroy(dead);
        Kept.Remove(Root);
    }

    // A kept copy whose player has left its slot, and is not due back there, does not stand for good.
    internal static void SweepKept(Player me)
    {
        if (Kept.Count == 0) return;
        Vector3? pend = HallMapRunDeath.PendingAt();
        // The keys are copied to a list because entries are removed inside the loop.
        foreach (Vector3 r in Kept.Keys.ToList())
            if (!(Kept[r] != null) || (!InSlotAt(r, me.transform.position) && !(pend.HasValue && InSlotAt(r, pend.Value))))
            {
                // An entry whose object was already destroyed is only dropped from the table; a
                // live one is destroyed when neither the player nor a pending return position lies
                // in its slot.
                if (Kept[r] != null) Destroy(Kept[r]);
                Kept.Remove(r);
            }
    }

    /// <summary>
    /// Removes everything this run built on this client and resets every build field, so the next
    /// tick near the root starts again from nothing.
    /// </summary>
    private void TearDown()
    {
        StopAllCoroutines();
        // Stalls whose node is gone, or that stand in this slot, are forgotten with it.
        foreach (var t in HallMapShop.Stalls.Keys.Where(t => t == null || (slotGo != null && t.IsChildOf(slotGo.transform))).ToList()) HallMapShop.Stalls.Remove(t);
        // arenaGo is not listed because it is parented under gridRoot and goes with it.
        foreach (var g in new[] { gridRoot, lobbySet, lobbyProps, env, slotGo })
            if (g != null) Destroy(g);
        gridRoot = lobbySet = lobbyProps = env = slotGo = arenaGo = arenaProps = null;
        envZone = null;
        cellGos.Clear(); cellProps.Clear(); props.Clear();
        cellFx.Clear();
        // An empty gridFor makes the next tick's key comparison start a fresh build whenever a
        // grid is wanted.
        gridFor = ""; arenaKey = null; gridCells = 0; gridBuilt = false;
    }

    /// <summary>
    /// Removes only the dungeon and its bookkeeping; the lobby, its props and the interior
    /// environment stay.
    /// </summary>
    private void DestroyGrid()
    {
        StopAllCoroutines();                // a half-built grid must not finish after its parts are gone
        if (gridRoot != null) Destroy(gridRoot);
        gridRoot = arenaGo = arenaProps = null;
        cellGos.Clear(); cellProps.Clear(); cellFx.Clear();
        // gridBuilt goes false here so DropKept keeps any kept copy until the next grid finishes.
        arenaKey = null; gridCells = 0; gridBuilt = false;
        // Only the lobby's own props outlive the grid.
        props.RemoveAll(p => p == null || (p.Kind != HmKind.Book && p.Kind != HmKind.Portal && p.Kind != HmKind.WorldExit && p.Kind != HmKind.Merchant && p.Kind != HmKind.Repair && !p.LobbyAltar));
    }

    private void ClientTick(float dt)
    {
        if (Headless) return;
        var me = Player.m_localPlayer;
        if (me == null) return;
        var pos = me.transform.position;
        // Near means above 3000, within 200 of the root's height, and less than 700 in Flat
        // distance from a point 115 along z from the root. For example, with a root at y 4000, a
        // player at y 4150 counts and one at y 4250 does not.
        bool here = pos.y > 3000f && Mathf.Abs(pos.y - Root.y) < 200f &&
                    Halls.HallsRooms.Flat(pos, Root + new Vector3(0f, 0f, 115f)) < 700f;
        if (!here) { if (slotGo != null) TearDown(); return; }
        if (env == null)
        {
            // env is made once per visit and scaled to enclose the lobby and grid; TearDown clears
            // it, so a return visit makes a new one.
            env = Halls.HallsRun.Interior(Root + new Vector3(0f, 0f, 115f));
            if (env != null) { env.name = "PT_HMapInterior"; env.transform.localScale = new Vector3(680f, 240f, 540f); envZone = env.GetComponent<EnvZone>(); }
        }
        if (lobbySet == null) BuildLobby();
        DropKept(pos);
        // (Re)build the dungeon when the run or its sequence changes.
        string key = WantGrid ? RunId + ":" + Seq : "";
        if (key != gridFor)
        {
            DestroyGrid();
            gridFor = key;
            // gridBuilt becomes true only when this coroutine reaches its end, several frames
            // later.
            if (key.Length > 0) StartCoroutine(BuildGrid());
        }
        // The distance cull and the light cull share one half-second timer. They start as soon as
        // gridRoot exists, which is from the first frame of a build.
        if (gridRoot != null && Time.time >= nextCull) { nextCull = Time.time + 0.5f; Cull(pos); CullFx(pos); }
        // The veil pass runs every frame, not on the cull's half-second.
        if (gridRoot != null && veils.Count > 0) VeilPass();
        if (gridRoot != null && Time.time >= nextProps) { nextProps = Time.time + 0.4f; RefreshCells(); }
        // Destroyed props are dropped before the altar tick and the refresh loop reach them.
        props.RemoveAll(p => p == null);
        AltarTick(me);
        foreach (var p in props) p.Refresh();
        // A finishing run sends a player still in the dungeon back to the lobby.
        if (Finishing && !move.HasValue && !me.IsDead() && !me.IsTeleporting() && InGrid(pos)) { Fx("vfx_odin_despawn", pos); MoveTo(Dest.Lobby); }
        MoveTick(me);
        MineTick(me);
        KeepOut(me);
        BringFollowers(me);
        // While the player is inside this run, its atmosphere applies.
        if (Inside(pos))
        {
            lastInside = Time.time;
            lastRun = this;
            // A failure here is logged once and ends nothing else, since atmosphere is the tick's
            // last step.
            try { HallMapAtmo.Apply(this, envZone, pos); }
            catch (System.Exception ex) { LogOnce.Say("[Halls/maps]", $"atmosphere: {ex.Message}", true); }
        }
    }

    // Once a second: remember a woken altar, and build the lobby's crystal once it is awake.
    private void AltarTick(Player me)
    {
        // Altar checks run at most once a second.
        if (Time.time < nextAltar) return;
        nextAltar = Time.time + 1f;
        if (AltarWoke(me.GetPlayerID())) HallMapAltars.Remember(me, GateId);
        // The crystal needs lobbyProps as its parent, so it waits for the lobby. The null check
        // builds it only once per lobby.
        if (lobbyAltar == null && lobbyProps != null && HallMapAltars.Woke(me, GateId)) BuildLobbyAltar();
    }

    // The crystal at the lobby's altar anchor, or, where the layout has none, mirrored across from the book.
    private void BuildLobbyAltar()
    {
        var L = LobbyLayout(Theme);
        Vector3 at; float yaw;
        if (L.Anchors.ContainsKey("altar")) { at = L.Anchor("altar", Vector3.zero); yaw = L.AnchorRots.ContainsKey("altar") ? L.RotOf("altar", 0).y : 270f; }
        else
        {
            // Mirrored across x: a book at (-6, 0, -26) puts the altar at (6, 0, -26). Its yaw is
            // the book's plus 180, so a default book yaw of 90 gives 270.
            var book = L.Anchor("book", new Vector3(-6f, 0f, -26f)); at = new Vector3(-book.x, 0f, book.z);
            yaw = (L.AnchorRots.ContainsKey("book") ? L.RotOf("book", 0).y : 90f) + 180f;
        }
        lobbyAltar = HallMapProp.Make(this, lobbyProps.transform, HmKind.Altar, -1, 0, at, yaw,
            new[] { "blackmarble_altar_crystal", "Vegvisir_placeofmystery_2" }, new Vector3(1.6f, 1.3f, 1.6f), 1f)
            .Light(new Color(1f, 0.85f, 0.5f), 6f, 1f, 1.6f);
        props.Add(lobbyAltar);
    }
    internal HallMapProp LobbyAltarForTest => lobbyAltar;

    // Builds the lobby if it is missing (never on a headless server), then syncs transforms.
    internal void EnsureLobby()
    {
        // A failed build is logged once so the physics sync still runs for the caller.
        try { if (lobbySet == null && !Headless) BuildLobby(); }
        catch (System.Exception e) { LogOnce.Say("[Halls/maps]", $"lobby: {e.Message}", true); }
        // SyncTransforms lets physics queries see freshly placed colliders before the next
        // simulation step.
        Physics.SyncTransforms();
    }

    // The starting hall and the things in it: the book, the merchant and his bench, the way home and the way onward.
    private void BuildLobby()
    {
        var L = LobbyLayout(Theme);
        // Falls back to the given yaw only when the layout has no rotation for that anchor.
        float Yaw(string g, float u) => L.AnchorRots.ContainsKey(g) ? L.RotOf(g, 0).y : u;
        lobbySet = new GameObject("PT_HMapLobby");
        lobbySet.transform.SetParent(Slot, false);
        lobbySet.transform.localPosition = HallMapPlan.Lobby;
        // Synchronous: the walk in shows the whole hall at once.
        HallMapBuilder.BuildNow(L, lobbySet.transform, default, Theme);
        HallMapAtmo.Dress(lobbySet.transform, HallMapLayouts.Atmo(L, Theme),
            new Vector3(46f, HallMapLayouts.Ceiling(L, 12f), 36f), new Vector3(0f, 0f, -25f), 0.45f);
        lobbyProps = new GameObject("PT_HMapLobbyProps");
        lobbyProps.transform.SetParent(lobbySet.transform, false);
        var lp = lobbyProps.transform;
        props.Add(HallMapProp.Make(this, lp, HmKind.Book, -1, 0, L.Anchor("book", new Vector3(-6f, 0f, -26f)),
            Yaw("book", 90f), new[] { "=prop-oath-lectern", "blackmarble_altar_crystal", "stone_pillar" }, new Vector3(1f, 1.3f, 1f), 1f)
            .Light(new Color(1f, 0.8f, 0.5f), 4f, 1.2f, 1.6f));
        // The anchor name is chosen once so the merchant's yaw is read from the same anchor his
        // position came from.
        string merchant = L.Anchors.ContainsKey("merchant") ? "merchant" : "keeper";
        var keeper = HallMapProp.Make(this, lp, HmKind.Merchant, -1, 0, L.Anchors.ContainsKey("merchant") ? L.Anchor("merchant", Vector3.zero) : L.Anchor("keeper", new Vector3(8f, 0f, -30f)),
            Yaw(merchant, 270f), new[] { "Haldor" }, new Vector3(1f, 2f, 1f), 1f)
            .Light(new Color(0.75f, 0.85f, 1f), 3.5f, 0.8f, 2.2f);
        keeper.Body = KeeperModel.On(keeper.transform, keeper.Body);    // the keeper, on the floor the layout put him on
        props.Add(keeper);
        // TearDown removes this entry again when the slot goes.
        HallMapShop.Stalls[keeper.transform] = GateId;                        // his hall, named by what stands in it
        // Without a repair anchor, the bench stands 5.5 behind the keeper along local z and takes
        // his yaw.
        var repairAt = L.Anchors.ContainsKey("repair") ? L.Anchor("repair", Vector3.zero) : keeper.transform.localPosition + new Vector3(0f, 0f, -5.5f);
        props.Add(HallMapProp.Make(this, lp, HmKind.Repair, -1, 0, repairAt,
            L.Anchors.ContainsKey("repair") ? Yaw("repair", 270f) : keeper.transform.localEulerAngles.y,
            new[] { "piece_workbench" }, new Vector3(2.2f, 1.2f, 1.2f), 1f).Light(new Color(1f, 0.8f, 0.5f), 3.5f, 0.9f, 1.4f));
        string exitAt = L.Anchors.ContainsKey("exit") ? "exit" : "portal";
        props.Add(HallMapProp.Make(this, lp, HmKind.WorldExit, -1, 0, L.Anchor(exitAt, new Vector3(0f, 0f, -41.5f)),
            Yaw(exitAt, 0f), new[] { "portal_wood" }, new Vector3(2.4f, 3.2f, 0.6f), 1f).Light(new Color(0.6f, 0.9f, 0.4f), 5f, 1.2f, 1.6f));
        // The way onward: the layout's gate, or else the doors shut and a portal by the farthest one.
        var gate = HallMapLayouts.Gate(L);
        if (gate.HasValue)
        {
            // Solid and named, with its own collider.
            var gateGo = new GameObject("PT_HMapGate");
            gateGo.transform.SetParent(lobbySet.transform, false);
            gateGo.transform.localPosition = gate.Value.at;
            // Parts whose tag includes "gate", alone or joined by '+', are rebuilt under gateGo at
            // positions relative to the gate centre, so they sit where the layout put them.
            foreach (var part in L.Parts)
                if (part.Tag != null && part.Tag.Split('+').Contains("gate")) HallMapBuilder.Make(new Layout.Part { Prefab = part.Prefab, Pos = part.Pos - gate.Value.at, Rot = part.Rot, Scale = part.Scale }, gateGo.transform, Theme);
            // A width of 0.5 or less counts as no size, and a fixed 8 by 9.5 by 0.6 box is used
            // instead. The collider depth never goes below 0.4.
            var colSz = gate.Value.size.x > 0.5f ? gate.Value.size : new Vector3(8f, 9.5f, 0.6f);
            gateGo.AddComponent<BoxCollider>().size = new Vector3(colSz.x, colSz.y, Mathf.Max(0.4f, colSz.z));
            gateGo.layer = HallMapBuilder.SolidLayer;
            var gateC = gateGo.AddComponent<HallMapGate>();
            gateC.Run = this; gateC.Height = colSz.y + 0.3f; gateC.Size = colSz;
        }
        else
        {
            var doors = L.AnchorsWhere("door");
            // lit ends as the index of the door with the largest z, the farthest one; it stays -1
            // when there are no doors.
            int lit = -1; var half = float.MinValue;
            for (int i = 0; i < doors.Count; i++)
            {
                Shut(lobbySet.transform, L, i, doors[i].Pos, doors[i].Rot.y, doors[i].Size);
                if (doors[i].Pos.z > half) { half = doors[i].Pos.z; lit = i; }
            }
            Vector3 portalAt; float portalYaw;
            // Example: a door at z 10 with yaw 0 faces back along -z, so the portal stands at z
            // 8.6 turned to yaw 180.
            if (lit >= 0) { var d = doors[lit]; var outward = Quaternion.Euler(0f, d.Rot.y, 0f) * Vector3.back; portalAt = d.Pos + outward * 1.4f; portalYaw = d.Rot.y + 180f; }
            else { portalAt = new Vector3(0f, 0f, -8f); portalYaw = 180f; }
            props.Add(HallMapProp.Make(this, lp, HmKind.Portal, -1, 0, portalAt, portalYaw,
                new[] { "portal_wood" }, new Vector3(2.6f, 3.2f, 0.6f), 1f).Light(new Color(0.55f, 0.85f, 1f), 7f, 1.4f, 1.8f));
        }
        PassiveTree.Encounters.Halls.HallsLight.Tame(lobbySet.transform);
    }

    // The doors a player cannot use, boarded shut: the layout's own "shut" parts for that door, or a
    // plain sealed block with a collider.
    private static void Shut(Transform root, Layout L, int i, Vector3 at, float yaw, Vector3 size)
    {
        // The tag "shut" plus the door's index ties layout parts to the door order returned by
        // AnchorsWhere.
        string tag = "shut" + i;
        int built = 0;
        foreach (var p in L.Parts)
            if (p.Tag == tag)
            {
                var g = Decor.Local(p.Prefab, root, p.Pos, Quaternion.Euler(p.Rot), p.Scale);
                if (g != null) { Halls.HallsProp.Gut(g); built++; }
            }
        // The plain block is built only when the layout supplied no shut part for this door.
        if (built > 0) return;
        // Sizes below 0.5 wide or 1.5 high fall back to 2.6 by 3. The block and collider are a
        // little larger than the opening and 0.5 deep, centred at half height so they rise from
        // the door's floor.
        float w = size.x > 0.5f ? size.x : 2.6f, h = size.y > 1.5f ? size.y : 3f;
        var o = new GameObject("PT_HMapSealed" + i);
        o.transform.SetParent(root, false);
        o.transform.localPosition = at;
        o.transform.localRotation = Quaternion.Euler(0f, yaw, 0f);
        Halls.HallsProp.Block(o.transform, new Vector3(w + 0.1f, h + 0.05f, 0.5f), new Color(0.16f, 0.15f, 0.14f, 1f));
        var col = o.AddComponent<BoxCollider>(); col.size = new Vector3(w + 0.1f, h + 0.05f, 0.5f); col.center = new Vector3(0f, h / 2f, 0f);
    }

    // The dungeon, built over frames: the cells nearest the player first, then the seams and the arena,
    // and a log line with what it cost.
    private IEnumerator BuildGrid()
    {
        // The plan is read once, so every cell, seam and the arena come from one plan even if Plan
        // changes mid-build.
        var pl = Plan;
        if (pl == null) yield break;
        gridRoot = new GameObject("PT_HMapGrid");
        gridRoot.transform.SetParent(Slot, false);
        // The per-step time budget is clamped to between 1 and 50 ms whatever the setting says.
        float budget = Mathf.Clamp(K("hmap.build-ms"), 1f, 50f);
        int parts = 0;
        double work = 0d;
        int frame0 = Time.frameCount;
        var wall = Stopwatch.StartNew();
        var me = Player.m_localPlayer;
        // Distances are measured in slot-local space from the player's position at build start, or
        // from the origin if there is no player.
        var from = me != null ? Local(me.transform.position) : Vector3.zero;
        foreach (var cell in pl.Cells.OrderBy(c => Halls.HallsRooms.Flat(c.At, from)))
        {
            // KeepSlot can null gridRoot without stopping coroutines, so each step checks it and
            // quits instead of building under nothing.
            if (gridRoot == null) yield break;
            var go = new GameObject("PT_HMapCell " + cell.C + "," + cell.R);
            go.transform.SetParent(gridRoot.transform, false);
            go.transform.localPosition = cell.At;
            // The cell is registered before it is filled, so culling and seam parenting can find
            // it while it is still building.
            cellGos[cell.Index] = go;
            var cl = HallMapLayouts.CellOf(cell);
            // The callback adds each step's part count and milliseconds to the running totals.
            yield return HallMapBuilder.BuildSpread(cl, go.transform, cell.Ctx, cell.Biome, budget, (n, ms) => { parts += n; work += ms; });
            var sw = Stopwatch.StartNew();
            var atmo = HallMapLayouts.Atmo(cl, cell.Biome);
            HallMapAtmo.Dress(go.transform, atmo, new Vector3(30f, HallMapLayouts.Ceiling(cl, 9.5f), 30f), Vector3.zero, 0.8f);
            HallMapAtmo.Sky(go.transform, cell.Biome, atmo, HallMapLayouts.Ceiling(cl, 9.5f) + 2f, new Vector2(39.6f, 39.6f));
            if (cell.Biome == Halls.Theme.Ash || atmo.Particles.Contains("embers")) HallMapAtmo.Embers(go.transform, cl, cell.Ctx, 16);
            Halls.HallsLight.Tame(go.transform);
            // The shadow setting is rounded to a whole number, and batching is on when hmap.batch
            // is at least 0.5.
            HallMapBuilder.Settle(go, Mathf.RoundToInt(K("hmap.shadows")), K("hmap.batch") >= 0.5f);
            work += sw.Elapsed.TotalMilliseconds;
            gridCells++;
        }
        foreach (var seam in pl.Seams)
        {
            if (gridRoot == null) yield break;
            var sl = HallMapLayouts.Seam(seam.A, seam.B);
            // A biome pair with no seam layout gets no seam object at all.
            if (sl == null) continue;
            var sg = new GameObject("PT_HMapSeam " + seam.CellA + "-" + seam.CellB);
            sg.transform.SetParent(gridRoot.transform, false);
            sg.transform.localPosition = seam.At;
            sg.transform.localRotation = Quaternion.Euler(0f, seam.Yaw, 0f);
            var sw = Stopwatch.StartNew();
            parts += HallMapBuilder.BuildNow(sl, sg.transform, default, seam.A);
            work += sw.Elapsed.TotalMilliseconds;
            // The seam goes with its first cell, so the cull takes it along.
            if (cellGos.TryGetValue(seam.CellA, out var host)) sg.transform.SetParent(host.transform, true);
        }
        if (pl.HasArena)
        {
            var al = HallMapLayouts.Arena(pl.ArenaBiome);
            arenaGo = new GameObject("PT_HMapArena");
            arenaGo.transform.SetParent(gridRoot.transform, false);
            arenaGo.transform.localPosition = pl.ArenaAt;
            yield return HallMapBuilder.BuildSpread(al, arenaGo.transform, new CellCtx { Open = 4, Room = true }, pl.ArenaBiome, budget, (n, ms) => { parts += n; work += ms; });
            var arenaAtmo = HallMapLayouts.Atmo(al, pl.ArenaBiome);
            float ceiling = HallMapLayouts.Ceiling(al, 22f);
            HallMapAtmo.Dress(arenaGo.transform, arenaAtmo, new Vector3(60f, ceiling, 66f), new Vector3(0f, 0f, 37f), 1.1f);
            HallMapAtmo.ArenaLights(arenaGo.transform, arenaAtmo, al, ceiling);
            Halls.HallsLight.Tame(arenaGo.transform);
        }
        Physics.SyncTransforms();
        BuildParts = parts;
        BuildMs = work;
        BuildFrames = Time.frameCount - frame0;
        BuildWall = wall.Elapsed.TotalMilliseconds;
        gridBuilt = true;
        // A seam counts as arched when its two sides differ (A != B).
        int arched = pl.Seams.Count(x => x.A != x.B);
        string rooms = pl.Cells.Any(x => HallMapLayouts.IsStandIn(HallMapLayouts.CellOf(x))) ? "stand-in rooms" : "rooms from Unity";
        Plugin.Log?.LogInfo($"[Halls/maps] {RunId}: dungeon built - {pl.Cells.Count} cells, {pl.Seams.Count} seams ({arched} with an arch), arena {(pl.HasArena ? pl.ArenaBiome.ToString() : "none")}; {parts} parts, {work:0} ms of work over {BuildFrames} frames ({BuildWall:0} ms wall clock), {rooms}");
    }

    private void Cull(Vector3 pos)
    {
        // The view distance never drops below 60, whatever the setting.
        float view = Mathf.Max(60f, K("hmap.view"));
        foreach (var kv in cellGos)
        {
            if (kv.Value == null) continue;
            bool on = Halls.HallsRooms.Flat(kv.Value.transform.position, pos) < view;
            if (kv.Value.activeSelf != on) kv.Value.SetActive(on);
        }
        // The arena is measured from its far centre and reaches further than a cell.
        if (arenaGo != null)
        {
            // The arena's test point is 36 along z from its origin. It stays on out to view plus
            // StrayReach, so with a view of 60 it is on at 60 plus StrayReach.
            bool on = Halls.HallsRooms.Flat(arenaGo.transform.position + new Vector3(0f, 0f, 36f), pos) < view + StrayReach;
            if (arenaGo.activeSelf != on) arenaGo.SetActive(on);
        }
    }

    public int ActiveCells => cellGos.Values.Count(g => g != null && g.activeSelf);

    public int FxDark => cellFx.Values.Count(f => !f.On);

    // The light switch.  OFF turns a cell's lights, particles and audio off and remembers what it turned
    // off; ON turns exactly those back on.
    private void SetFx(int key, GameObject root, bool on)
    {
        if (root == null || (!on && !root.activeInHierarchy)) return;
        if (!cellFx.TryGetValue(key, out var f)) cellFx[key] = f = new CellFx();
        // A repeated call with the same state does nothing, so the half-second pass does not
        // rescan cells whose state is unchanged.
        if (f.On == on) return;
        f.On = on;
        // The lists are emptied first so they hold only what this pass turns off, and ON restores
        // nothing that was already off.
        if (!on) { f.Lights.Clear(); f.Fills.Clear(); f.Ps.Clear(); f.Au.Clear(); Darken(f, root); return; }
        foreach (var go in f.Fills) if (go != null) go.SetActive(true);
        foreach (var l in f.Lights) if (l != null) l.enabled = true;
        // Play(false) restarts only the recorded system itself, since each child that was playing
        // was recorded on its own.
        foreach (var ps in f.Ps) if (ps != null) ps.Play(false);
        foreach (var a in f.Au) if (a != null) a.enabled = true;
    }

    private void Darken(CellFx f, GameObject root)
    {
        // Passing false skips inactive objects, so parts that were already hidden are neither
        // recorded nor switched.
        foreach (var l in root.GetComponentsInChildren<Light>(false))
        {
            if (l == null || !l.enabled) continue;                  // already off - not this fade's to count or to switch
            // Fill lights are switched off by deactivating their whole GameObject; other lights
            // only by disabling the component.
            if (l.GetComponent<PassiveTree.Encounters.Halls.HallsLightCap>() is { } cap && cap.Fill) { f.Fills.Add(l.gameObject); l.gameObject.SetActive(false); }
            else { f.Lights.Add(l); l.enabled = false; }
        }
        foreach (var ps in root.GetComponentsInChildren<ParticleSystem>(false))
            if (ps != null && ps.isPlaying) { f.Ps.Add(ps); ps.Stop(false, ParticleSystemStopBehavior.StopEmittingAndClear); }
        // A cell's audio goes quiet with its lights.
        foreach (var a in root.GetComponentsInChildren<AudioSource>(false))
            if (a != null && a.enabled) { f.Au.Add(a); a.enabled = false; }
    }

    // With hmap.light-cull on, only the player's cell and its direct neighbours stay lit; from the lobby
    // the entry cell, from the arena the boss cell's neighbours.
    private void CullFx(Vector3 pos)
    {
        var p = Plan;
        if (p == null) return;
        bool cull = K("hmap.light-cull") >= 0.5f;
        var c = Local(pos);
        var center = p.CellAt(c);
        bool inLobby = p.InLobby(c), inArena = p.InArena(c);
        var boss = p.Cell(p.BossIndex);                  // the arena is lit near its boss cell
        foreach (var pc in p.Cells)
        {
            // Lit cells are within a grid distance of 1, counted as column steps plus row steps.
            // From cell (2,3), cells (2,3), (1,3), (3,3), (2,2) and (2,4) stay lit; (3,4) goes
            // dark.
            bool lit = !cull || (center != null ? Mathf.Abs(pc.C - center.C) + Mathf.Abs(pc.R - center.R) <= 1
                : inLobby ? pc == p.Entry : inArena && boss != null && Mathf.Abs(pc.C - boss.C) + Mathf.Abs(pc.R - boss.R) <= 1);
            if (cellGos.TryGetValue(pc.Index, out var g)) SetFx(pc.Index, g, lit);
        }
        // The arena uses key -1 in cellFx. It is lit when culling is off, when the player is in
        // it, or when the player's cell is the boss cell or next to it.
        if (arenaGo != null) SetFx(-1, arenaGo, !cull || inArena || (center != null && boss != null && Mathf.Abs(center.C - boss.C) + Mathf.Abs(center.R - boss.R) <= 1));
    }
}
