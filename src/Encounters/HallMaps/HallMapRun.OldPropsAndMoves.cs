/*
 * Builds and refreshes the props of each hall cell and of the boss arena, and runs the throttled
 * local-player duties: veil passage, mine checks, keep-out, the follower pull and delayed moves.
 * RefreshCells compares a state key for each cell and for the arena, destroys the stale prop root
 * and calls CellProps or ArenaProps. Those add HallMapProp instances to props and register veil
 * colliders in the shared veils list. VeilPass later reads that list to switch collision for the
 * local player. MoveTo only records a destination; MoveTick turns it into candidate points through
 * Tries and LandingAt and places the player, giving up after StrayReach seconds.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using PassiveTree.Encounters.Halls;

namespace PassiveTree.Encounters.HallMaps;

/// <summary>
/// The per-map instance (lobby / grid / arena), built from the plan. It dresses the
/// cells and the arena, seals challenged halls with veils, lays the trial's mines,
/// keeps closed players out and carries players to their landing spots.
/// </summary>
public partial class HallMapRun : MonoBehaviour
{
    /// <summary>
    /// Each cell's props hang under one fresh root, so a rebuild only has to destroy that root and
    /// make a new one.
    /// </summary>
    private void RefreshCells()
    {
        // Nothing is dressed until a plan exists.
        var pl = Plan; if (pl == null) { return; }
        foreach (var c in pl.Cells)
        {
            // Cells whose GameObject was never built or has been destroyed are skipped; the Unity
            // null check covers destroyed objects.
            if (!cellGos.TryGetValue(c.Index, out var cg) || cg == null) { continue; }
            var st = CellState(c.Index);
            // The key folds in everything the props depend on: the cell state, each source's
            // count, the length of the "mn" string, the "mo" mask and the "mnm" marked mines. Props
            // are rebuilt only when one of these changes.
            var key = st + ":" + string.Join(",", System.Enum.GetValues(typeof(Src)).Cast<Src>().Select(s => Count(c.Index, s))) + ":" + (Z.GetString(C(c.Index, "mn"), "").Length) + ":" + Z.GetInt(C(c.Index, "mo"), 0)
                + ":" + string.Concat(Enumerable.Range(0, MinePoints(c.Index).Count).Select(i => Bit(C(c.Index, "mnm"), i) ? "1" : "0"));
            // A matching key is not enough on its own: if the cached root was destroyed, Root
            // reads as null and the cell is rebuilt with the same key.
            if (cellProps.TryGetValue(c.Index, out var ex) && ex.Key == key && ex.Root != null) { continue; }
            // When the cell has no entry, ex is the default tuple with a null Root, so nothing is
            // destroyed.
            if (ex.Root != null) { Object.Destroy(ex.Root); }
            var root = new GameObject("PT_HMapProps"); root.transform.SetParent(cg.transform, false);
            cellProps[c.Index] = (root, key);
            CellProps(c, root.transform, st);
            // A cell whose fx entry is off gets its rebuilt props darkened straight away, so they
            // match the rest of the dimmed cell.
            if (cellFx.TryGetValue(c.Index, out var fx) && !fx.On) { Darken(fx, root); }
        }
        var bst = CellState(pl.BossIndex);
        // The arena is rebuilt when the boss cell state, the run Status or the boss chest count
        // changes. For example, Status becoming Dead brings in the chests and the altar.
        var akey = bst + ":" + Status + ":" + Count(pl.BossIndex, Src.Chest);
        // Without an arena object arenaKey is left unchanged, so the first refresh after arenaGo
        // appears still builds the arena.
        if (arenaGo != null && akey != arenaKey)
        {
            arenaKey = akey;
            if (arenaProps != null) { Object.Destroy(arenaProps); }
            arenaProps = new GameObject("PT_HMapArenaProps"); arenaProps.transform.SetParent(arenaGo.transform, false);
            ArenaProps(pl, arenaProps.transform, bst);
        }
    }

    // The chest model for a cell's biome, the charred fortress chest by default.
    // Rendering only.
    private static string[] ChestLook(Theme t) => t switch
    {
        Theme.Meadows => new[] { "TreasureChest_meadows", "piece_chest_wood" },
        Theme.Forest => new[] { "TreasureChest_forestcrypt", "piece_chest_wood" },
        Theme.Swamp => new[] { "TreasureChest_sunkencrypt", "piece_chest_wood" },
        Theme.Mountain => new[] { "TreasureChest_mountaincave", "piece_chest_wood" },
        Theme.North => new[] { "TreasureChest_mountaincave", "piece_chest_wood" },
        Theme.Plains => new[] { "TreasureChest_plains_stone", "piece_chest_wood" },
        Theme.Mist => new[] { "TreasureChest_dvergrtown", "piece_chest_wood" },
        _ => new[] { "TreasureChest_charredfortress", "piece_chest_wood" },
    };

    /// <summary>
    /// Fills one cell root according to its state: state 1 gets veils and mines, and state 2 gets
    /// the full set of loot sources. Rule-specific decor is added in both cases.
    /// </summary>
    private void CellProps(PlacedCell cell, Transform root, int st)
    {
        var L = HallMapLayouts.CellOf(cell);
        // Only the first exit anchor that matches the cell's context gets a portal, even when
        // several match.
        if (cell.Entry) { foreach (var a in L.AnchorsWhere("exitportal", t => HallMapTags.Anchor(t, cell.Ctx)).Take(1)) { props.Add(HallMapProp.Make(this, root, HmKind.Exit, cell.Index, 0, a.Pos, a.Rot.y, new[] { "portal_wood" }, new Vector3(2.4f, 3.2f, 0.6f), 1f).Light(new Color(0.6f, 0.8f, 1f), 6f, 1.3f, 1.6f)); } }
        if (st == 1)
        {
            foreach (var d in L.AnchorsWhere("door"))
            {
                // DoorSide yields null for untagged doors. A door gets a veil only when its side
                // is open in the cell context, so walled sides stay bare.
                if (HallMapTags.DoorSide(d.Tags) is { } s && cell.Ctx.IsOpen(s)) { Veil(root, d.Pos, d.Rot.y, d.Size); }
            }
            var mp = MinePoints(cell.Index);
            // Mine points are shifted by cell.At so each disc sits relative to the cell's prop
            // root.
            for (var i = 0; i < mp.Count; i++) { MineProp(root, mp[i] - cell.At, cell.Index, i); }
        }

        var rule = RuleOf(cell);
        // Monolith cells with no rack count still show plain highstones at the rack slots. These
        // are quiet decor and are not added to props, so they are not interactive.
        if (rule == "monoliths" && Count(cell.Index, Src.Rack) == 0)
        {
            var slots = Slots(cell, Src.Rack);
            for (var i = 0; i < slots.Count; i++) { var p = Decor.Local("highstone", root, slots[i].Pos, Quaternion.Euler(0f, slots[i].Rot.y, 0f), Vector3.one); if (p != null) { HallMapBuilder.Quiet(p); } }
        }
        if (rule == "blight" && st != 2)
        {
            // When no mist anchor exists, FirstOrDefault gives a zero Size and Pos, so the 30×6×30
            // fallback is used around the cell origin.
            var mi = L.AnchorsWhere("mist").FirstOrDefault(); var size = mi.Size.sqrMagnitude > 0.1f ? mi.Size : new Vector3(30f, 6f, 30f);
            // A 3×3 grid of mist puffs. With a 30-wide area the x offsets are −10, 0 and +10 from
            // the anchor, each raised 0.4.
            for (var x = -1; x <= 1; x++)
            {
                for (var z = -1; z <= 1; z++)
                {
                    var p = Decor.Local("vfx_swamp_mist", root, mi.Pos + new Vector3(x * size.x / 3f, 0.4f, z * size.z / 3f), Quaternion.identity, Vector3.one * 1.6f);
                    if (p != null) { HallMapBuilder.Quiet(p); }
                }
            }
            // A red point light 3 units above the mist anchor; it is capped through HallsLight
            // like the veil light.
            var g = new GameObject("PT_HMapBlightGlow"); g.transform.SetParent(root, false); g.transform.localPosition = mi.Pos + Vector3.up * 3f;
            var lt = g.AddComponent<Light>(); lt.type = LightType.Point; lt.color = new Color(1f, 0.12f, 0.08f); lt.range = 22f; lt.intensity = 0.9f; lt.shadows = LightShadows.None; HallsLight.Cap(lt);
        }

        // A "pre" flag of 1 shows the chests and racks of a challenged hall ahead of time.
        if (st == 1 && Z.GetInt(C(cell.Index, "pre"), 0) == 1)
        {
            var chests = Slots(cell, Src.Chest); var n = Count(cell.Index, Src.Chest);
            // Both the chest count and the slot list bound the loop, so chests beyond the
            // available slots are not shown.
            for (var i = 0; i < n && i < chests.Count; i++) { props.Add(HallMapProp.Make(this, root, HmKind.Chest, cell.Index, i, chests[i].Pos, chests[i].Rot.y, ChestLook(cell.Biome), new Vector3(1.4f, 1f, 1f), 1f).Light(new Color(1f, 0.8f, 0.45f), 2.5f, 0.8f, 1f)); }
            RackProps(cell, root);
        }

        // State 2 shows every owed source. Each loop is bounded by the smaller of the count and
        // the number of slots.
        if (st == 2)
        {
            // The stash stand-in: owed chests waiting, the rack's trophies/cores.
            var chests = Slots(cell, Src.Chest); var n = Count(cell.Index, Src.Chest);
            for (var i = 0; i < n && i < chests.Count; i++) { props.Add(HallMapProp.Make(this, root, HmKind.Chest, cell.Index, i, chests[i].Pos, chests[i].Rot.y, ChestLook(cell.Biome), new Vector3(1.4f, 1f, 1f), 1f).Light(new Color(1f, 0.8f, 0.45f), 2.5f, 0.8f, 1f)); }
            RackProps(cell, root);
            var veins = Slots(cell, Src.Vein); n = Count(cell.Index, Src.Vein);
            // Veins and urns have no slot rotation; yaw steps by index (0°, 70°, 140°…) to vary
            // them. The vein look follows the map level when a Map exists, else Level.
            for (var i = 0; i < n && i < veins.Count; i++) { props.Add(HallMapProp.Make(this, root, HmKind.Vein, cell.Index, i, veins[i].Pos, i * 70f, new[] { HallsLoot.VeinLook(Map?.Level ?? Level), "Rock4" }, new Vector3(1.6f, 1.4f, 1.6f), 0.7f)); }
            var urns = Slots(cell, Src.Urn); n = Count(cell.Index, Src.Urn);
            for (var i = 0; i < n && i < urns.Count; i++) { props.Add(HallMapProp.Make(this, root, HmKind.Urn, cell.Index, i, urns[i].Pos, i * 47f, new[] { "=prop-break-urn" }, new Vector3(0.8f, 1.1f, 0.8f), 1f)); }
            var forges = Slots(cell, Src.Forge); n = Count(cell.Index, Src.Forge);
            for (var i = 0; i < n && i < forges.Count; i++) { props.Add(HallMapProp.Make(this, root, HmKind.Forge, cell.Index, i, forges[i].Pos, forges[i].Rot.y, new[] { "forge", "smelter" }, new Vector3(1.8f, 1.6f, 1.4f), 0.85f).Light(new Color(1f, 0.55f, 0.25f), 5f, 1.2f, 1.2f)); }
            var brk = Slots(cell, Src.Breakable); n = Count(cell.Index, Src.Breakable);
            // The breakable look cycles through the breakables array by slot index modulo its
            // length.
            for (var i = 0; i < n && i < brk.Count; i++) { props.Add(HallMapProp.Make(this, root, HmKind.Breakable, cell.Index, i, brk[i].Pos, i * 47f, new[] { breakables[i % breakables.Length], "barrell" }, new Vector3(0.9f, 1.1f, 0.9f), 1f)); }
        }
    }

    /// <summary>
    /// Racks are drawn as monolith pillars under the monoliths rule and as item racks otherwise. In
    /// both cases the Count and the slot list bound the number drawn.
    /// </summary>
    private void RackProps(PlacedCell cell, Transform root)
    {
        var slots = Slots(cell, Src.Rack); var n = Count(cell.Index, Src.Rack);
        var monoliths = RuleOf(cell) == "monoliths"; var mask = Z.GetInt(C(cell.Index, "mo"), 0);
        for (var i = 0; i < n && i < slots.Count; i++)
        {
            if (monoliths)
            {
                // Bit i of the "mo" mask lights monolith i. For example, mo = 5 (binary 101) makes
                // slots 0 and 2 glow with range 9 and intensity 1.6; the others get 4 and 0.4.
                var glow = (mask & (1 << i)) != 0;
                props.Add(HallMapProp.Make(this, root, HmKind.Rack, cell.Index, i, slots[i].Pos, slots[i].Rot.y, new[] { "highstone", "Vegvisir_placeofmystery_3", "stone_pillar" }, new Vector3(2f, 4f, 2f), 1f).Light(new Color(0.35f, 0.75f, 1f), glow ? 9f : 4f, glow ? 1.6f : 0.4f, 3f));
            }
            else
            {
                // The shown item is taken at (cell.Index·3 + i) mod RackShows.Length. Cell 2, slot
                // 1 gives 7 mod length, so neighbouring cells start at different items.
                props.Add(HallMapProp.Make(this, root, HmKind.Rack, cell.Index, i, slots[i].Pos, slots[i].Rot.y, new[] { "=prop-item-rack", "Pickable_SurtlingCoreStand" }, new Vector3(0.6f, 1.4f, 0.6f), 1f).Hold(RackShows[(cell.Index * 3 + i) % RackShows.Length]).Light(new Color(1f, 0.65f, 0.35f), 4f, 1.1f, 1.3f));
            }
        }
    }

    /// <summary>
    /// The altar anchor, or 58 units forward when the layout has none. The arena exit is placed
    /// relative to this spot too.
    /// </summary>
    private static Vector3 ArenaAltar(Layout l) => l.Anchor("altar", new Vector3(0f, 0f, 58f));

    private void ArenaProps(HallMapPlan pl, Transform root, int st)
    {
        var L = HallMapLayouts.Arena(pl.ArenaBiome);
        // A challenged arena veils every door anchor, with no side check as the halls have.
        if (st == 1) { foreach (var d in L.AnchorsWhere("door")) { Veil(root, d.Pos, d.Rot.y, d.Size); } }
        if (Status == (int)RStatus.Dead)
        {
            // Chest positions come from the layout's chest anchors, with rotation from RotOf. The
            // boss cell's chest count caps how many are drawn.
            var cs = L.AnchorsOf("chest"); var n = Count(pl.BossIndex, Src.Chest);
            for (var i = 0; i < n && i < cs.Count; i++) { props.Add(HallMapProp.Make(this, root, HmKind.Chest, pl.BossIndex, i, cs[i], L.RotOf("chest", i).y, ChestLook(pl.ArenaBiome), new Vector3(1.4f, 1f, 1f), 1f).Light(new Color(1f, 0.8f, 0.45f), 3f, 1f, 1f)); }
            // The altar's light intensity is StrayGrace, not a fixed number like the other props.
            props.Add(HallMapProp.Make(this, root, HmKind.Altar, pl.BossIndex, 0, ArenaAltar(L), 180f, new[] { "blackmarble_altar_crystal", "Vegvisir_placeofmystery_2" }, new Vector3(2.2f, 1.8f, 2.2f), 1.4f).Light(new Color(1f, 0.85f, 0.5f), StrayGrace, 1.3f, 2.2f));
        }
        // the exit beside the altar, always placed
        props.Add(HallMapProp.Make(this, root, HmKind.Exit, pl.BossIndex, 0, ArenaAltar(L) + ArenaExitBeside, 180f, new[] { "portal_wood" }, new Vector3(2.4f, 3.2f, 0.6f), 1f).Light(new Color(0.6f, 0.8f, 1f), 6f, 1.3f, 1.6f));
    }

    /// <summary>
    /// Makes each of this run's veils passable for the local player only while that player is a
    /// living party member who is not dead. The passing set remembers which veils are currently
    /// ignored.
    /// </summary>
    private void VeilPass()
    {
        var me = Player.m_localPlayer;
        if (me == null) { return; }
        // The passing set describes one player's colliders. A different local player starts empty,
        // so every veil is applied afresh.
        if (me != passer) { passing.Clear(); passer = me; }
        veils.RemoveAll(v => v == null);
        var mine = Party.Contains(me.GetPlayerID()) && Living.Contains(me.GetPlayerID()) && !me.IsDead();
        // Only solid colliders of the player matter; triggers are left out.
        var mc = me.GetComponentsInChildren<Collider>().Where(c => c != null && !c.isTrigger).ToList();
        foreach (var v in veils)
        {
            // Veils belonging to other runs, outside this transform and the grid root, are left
            // untouched.
            if (!(v.transform.IsChildOf(transform) || (gridRoot != null && v.transform.IsChildOf(gridRoot.transform)))) { continue; }
            // IgnoreCollision is called only when a veil's passing state differs from the wanted
            // one, so unchanged veils cost nothing per tick.
            if (passing.Contains(v) == mine) { continue; }
            // Passing true ignores collision; passing false restores it after the player falls or
            // leaves the party.
            foreach (var c in mc) { Physics.IgnoreCollision(c, v, mine); }
            if (mine) { passing.Add(v); } else { passing.Remove(v); }
        }
        passing.RemoveWhere(v => v == null);
    }

    // The veil: a glowing slab sealing a doorway of a hall under challenge, solid to
    // every body but passable to the living party members (VeilPass).
    private static void Veil(Transform root, Vector3 at, float yaw, Vector3 size)
    {
        // Sizes that are too small fall back: a width of 0.5 or less becomes 6, and a height of 1
        // or less becomes 5.
        var w = size.x > 0.5f ? size.x : 6f; var h = size.y > 1f ? size.y : 5f;
        var p = new GameObject("PT_HMapVeil"); p.transform.SetParent(root, false); p.transform.localPosition = at; p.transform.localRotation = Quaternion.Euler(0f, yaw, 0f);
        // The visible cube loses its own collider, so only the thicker box on the parent blocks.
        // That box is 0.6 deep, against the slab's 0.08.
        var fill = GameObject.CreatePrimitive(PrimitiveType.Cube); Object.Destroy(fill.GetComponent<Collider>());
        fill.transform.SetParent(p.transform, false); fill.transform.localPosition = new Vector3(0f, h / 2f, 0f); fill.transform.localScale = new Vector3(w + 0.05f, h + 0.05f, 0.08f);
        // The veil material is created once and shared by every veil.
        veilMat ??= HallsProp.Mat("PT hmap veil", new Color(0.22f, 0.03f, 0.02f, 1f));
        var r = fill.GetComponent<MeshRenderer>(); r.sharedMaterial = veilMat; r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        var box = p.AddComponent<BoxCollider>(); box.size = new Vector3(w + 0.1f, h + 0.1f, 0.6f); box.center = new Vector3(0f, h / 2f, 0f);
        p.layer = HallMapBuilder.SolidLayer;
        // The box is what VeilPass toggles, so it must be registered here to be passable at all.
        veils.Add(box);
        var g = new GameObject("light"); g.transform.SetParent(p.transform, false); g.transform.localPosition = new Vector3(0f, h * 0.6f, 0f);
        var lt = g.AddComponent<Light>(); lt.type = LightType.Point; lt.color = new Color(1f, 0.25f, 0.12f); lt.range = 5f; lt.intensity = 1f; lt.shadows = LightShadows.None; HallsLight.Cap(lt);
    }

    // The trial's mines: a small, low, glowing disc at each mine point; stepping on
    // one is asked of the server (MineTick).
    private void MineProp(Transform root, Vector3 local, int cell, int idx)
    {
        // A mine already marked is not drawn again.
        if (Bit(C(cell, "mnm"), idx)) { return; }
        // Each mine is a GameObject named after its index, parented to the cell root at its local
        // point.
        var p = new GameObject("PT_HMapMine" + idx); p.transform.SetParent(root, false); p.transform.localPosition = local;
        // A sphere squashed to 0.9 × 0.03 × 0.9 makes the flat disc. Its collider is removed so
        // the disc never blocks movement.
        var glow = GameObject.CreatePrimitive(PrimitiveType.Sphere); Object.Destroy(glow.GetComponent<Collider>());
        glow.transform.SetParent(p.transform, false); glow.transform.localPosition = new Vector3(0f, 0.03f, 0f); glow.transform.localScale = new Vector3(0.9f, 0.03f, 0.9f);
        mineMat ??= HallsProp.Mat("PT hmap mine", new Color(0.9f, 0.25f, 0.08f, 1f));
        glow.GetComponent<MeshRenderer>().sharedMaterial = mineMat;
        var g = new GameObject("light"); g.transform.SetParent(p.transform, false); g.transform.localPosition = new Vector3(0f, 0.4f, 0f);
        var lt = g.AddComponent<Light>(); lt.type = LightType.Point; lt.color = new Color(1f, 0.35f, 0.1f); lt.range = 2.2f; lt.intensity = 0.9f; lt.shadows = LightShadows.None;
    }

    /// <summary>
    /// Checks at most every 0.2 seconds, and only during the trial for a living player. It asks the
    /// server about each unmarked mine the player stands on.
    /// </summary>
    private void MineTick(Player me)
    {
        if (Time.time < nextMine || Status != (int)RStatus.Trial || me.IsDead()) { return; }
        nextMine = Time.time + 0.2f;
        // Mines are only live in a cell in state 1.
        var c = Plan?.CellAt(Local(me.transform.position)); if (c == null || CellState(c.Index) != 1) { return; }
        var mp = MinePoints(c.Index);
        for (var i = 0; i < mp.Count; i++)
        {
            if (Bit(C(c.Index, "mnm"), i)) { continue; }
            var w = World(mp[i]);
            // A hit needs the player within 1.3 units horizontally and 1.5 vertically of the mine
            // point.
            if (HallsRooms.Flat(w, me.transform.position) > 1.3f || Mathf.Abs(w.y - me.transform.position.y) > 1.5f) { continue; }
            // The run:cell:index key lets this client ask about each mine only once per run, even
            // before the server marks it.
            var key = RunId + ":" + c.Index + ":" + i; if (!mineAsked.Add(key)) { continue; }
            Ask(Act.Mine, c.Index, i);
        }
    }

    // ---------------- keep-out and the party pull ----------------

    // While the grid or the trial runs, anyone not among the living is closed out;
    // once the boss is dead, the fallen stay out until the run is over.
    public bool ClosedTo(long pid) =>
        (Status == (int)RStatus.Trial || Status == (int)RStatus.Grid)
            ? !Living.Contains(pid)
            : Status == (int)RStatus.Dead && !Over && Dead.Contains(pid);

    /// <summary>
    /// Runs at most once a second. It is skipped while a move is pending, so a player already being
    /// sent away is not sent again.
    /// </summary>
    private void KeepOut(Player me)
    {
        if (Time.time < nextKeep || me.IsDead() || move != null) { return; }
        nextKeep = Time.time + 1f;
        var pid = me.GetPlayerID();
        var here = me.transform.position;
        if (!ClosedTo(pid)) { return; }
        if (InGrid(here))
        {
            // The message tells party members they have fallen and tells outsiders they are not in
            // the party. Either way they are sent to the lobby.
            HallMapUI.Say(Party.Contains(pid) ? "fallen" : "not-party");
            MoveTo(Dest.Lobby);
        }
        else {
            var b = HasGate ? HallMapLayouts.Gate(LobbyLayout(Theme)) : null;
            // In the lobby, a fallen player within 8 flat units of the gate is reminded, at most
            // once every 8 seconds.
            if (b != null && Dead.Contains(pid) && Time.time >= nextRefuse && InLobby(here) && HallsRooms.Flat(here, World(HallMapPlan.Lobby + b.Value.Pos)) < 8f)
            { nextRefuse = Time.time + 8f; HallMapUI.Say("fallen"); }
        }
    }

    // A hall body: within the cell's walls and near its floor level.
    internal static bool InHall(Vector3 local, PlacedCell cell)
    {
        // A hall is a 29 × 29 square around the cell point, reaching 6 units above and below it.
        var d = local - cell.At;
        return Mathf.Abs(d.x) < 14.5f && Mathf.Abs(d.z) < 14.5f && Mathf.Abs(d.y) < 6f;
    }

    // Which bodies are cut off from the leader's layer: the arena while its fight is
    // up, a hall under challenge, and otherwise the grid and the lobby from each
    // other unless the gate's door stands open. Null when nobody is cut off.
    internal System.Func<Vector3, bool> CutOffFrom(Vector3 leader)
    {
        var pl = Plan; if (pl == null) { return null; }
        var l = Local(leader);
        // A challenged arena keeps everyone outside it apart from the leader.
        if (pl.InArena(l)) { return CellState(pl.BossIndex) == 1 ? (System.Func<Vector3, bool>)(p => !pl.InArena(Local(p))) : null; }
        var c = pl.CellAt(l);
        // A leader inside a challenged hall pulls everyone who is not inside that same hall.
        if (c != null && InHall(l, c) && CellState(c.Index) == 1) { return p => !InHall(Local(p), c); }
        // An open gate door joins the grid and the lobby.
        if (HasGate && Door != 0 && Door != 3) { return null; }
        // The other layer: lobby bodies for a grid leader, grid bodies for a lobby leader.
        if (pl.InGrid(l)) { return InLobby; }
        if (InLobby(leader)) { return InGrid; }
        return null;
    }

    private void BringFollowers(Player me)
    {
        // The pull is checked twice a second.
        if (Time.time < nextBring) { return; }
        nextBring = Time.time + 0.5f;
        // Only a living, non-teleporting member inside the run leads a pull, and only during the
        // grid or the trial.
        if (me.IsDead() || me.IsTeleporting() || (Status != (int)RStatus.Grid && Status != (int)RStatus.Trial) || !Inside(me.transform.position) || !Living.Contains(me.GetPlayerID())) { return; }
        var cut = CutOffFrom(me.transform.position);
        if (cut != null) { HallFollowers.Bring(me, cut); }
    }

    /// <summary>
    /// Only the destination and request time are stored. MoveTick carries out the move, and KeepOut
    /// waits while it is pending.
    /// </summary>
    public void MoveTo(Dest d) { move = (d, Time.time); }

    // The first try with floor below and headroom above; when loose, the first try
    // with any floor below, else the first try raised a little.
    internal Vector3? LandingAt(IEnumerable<Vector3> tries, bool loose)
    {
        // The floor mask is built once; −1 marks it as not yet built.
        if (floorMask == -1) { floorMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle"); }
        var pass = floorMask;
        var list = tries.ToList();
        foreach (var t in list)
        {
            // Strict pass: a ray from 3 units above, 6 long, finds floor between 3 above and 3
            // below the try.
            var far = World(t); if (!Physics.Raycast(far + Vector3.up * 3f, Vector3.down, out var hit, 6f, pass, QueryTriggerInteraction.Ignore)) { continue; }
            // It also needs 1.8 units of clear space above a point 0.2 over the hit.
            if (Physics.Raycast(hit.point + Vector3.up * 0.2f, Vector3.up, 1.8f, pass, QueryTriggerInteraction.Ignore)) { continue; }
            return hit.point + Vector3.up * 0.3f;
        }
        if (!loose) { return null; }
        foreach (var t in list)
        {
            // Loose pass: the ray starts 6 above and reaches 18, so floor anywhere from 6 above to
            // 12 below counts.
            var far = World(t); if (!Physics.Raycast(far + Vector3.up * 6f, Vector3.down, out var hit, 18f, pass, QueryTriggerInteraction.Ignore)) { continue; }
            return hit.point + Vector3.up * 0.3f;
        }
        // An empty try list gives null even in loose mode. Otherwise the first try is used, raised
        // 0.5.
        return list.Count > 0 ? World(list[0]) + Vector3.up * 0.5f : null;
    }

    internal List<Vector3> Tries(Dest d)
    {
        var pl = Plan; var tries = new List<Vector3>();
        switch (d)
        {
            case Dest.Entry:
            {
                // The entry cell's arrival anchor (else a point off the back wall),
                // a step forward from it, then the cell's centre.
                if (pl?.Entry is { } e) { var arr = System.Linq.Enumerable.First(System.Linq.Enumerable.DefaultIfEmpty(HallMapLayouts.CellOf(e).AnchorsWhere("arrive", t => HallMapTags.Anchor(t, e.Ctx)).Select(x => x.Pos), new Vector3(0f, 0f, -9f))); tries.Add(e.At + arr); tries.Add(e.At + arr + Vector3.forward * 2f); tries.Add(e.At); }
                break;
            }
            case Dest.ArenaSafe:
                // The arena's safe anchor comes first (default 9 forward), then a fixed point 14
                // forward of the arena origin.
                if (pl != null) { var L = HallMapLayouts.Arena(pl.ArenaBiome); tries.Add(pl.ArenaAt + L.Anchor("safe", new Vector3(0f, 0f, 9f))); tries.Add(pl.ArenaAt + new Vector3(0f, 0f, 14f)); }
                break;
            default:
            {
                // The lobby's own arrival anchor first; then its safe spot.
                var ll = LobbyLayout(Theme);
                // The order is the lobby arrival anchor, then the safe anchor (default 28 back),
                // then 3 units forward of the arrival.
                tries.Add(HallMapPlan.Lobby + Arrive(ll)); tries.Add(HallMapPlan.Lobby + ll.Anchor("safe", new Vector3(0f, 0f, -28f))); tries.Add(HallMapPlan.Lobby + Arrive(ll) + Vector3.forward * 3f);
                break;
            }
        }
        return tries;
    }

    private void MoveTick(Player me)
    {
        if (move == null || me.IsTeleporting()) { return; }
        var (d, asked) = move.Value; var age = Time.time - asked;
        // A move older than StrayReach seconds is dropped without placing the player.
        if (age > StrayReach) { move = null; return; }
        // After 8 seconds LandingAt runs loose. Its last fallback always returns a point when
        // there are tries, so from then on the player is placed on the next tick.
        var at = LandingAt(Tries(d), age > 8f);
        if (at != null)
        {
            HallsRun.Place(me, at.Value);
            move = null;
            // Players arriving at the entry face world forward (+z), both in body rotation and
            // look direction.
            if (d == Dest.Entry) { var face = Quaternion.LookRotation(Vector3.forward); me.transform.rotation = face; me.SetLookDir(Vector3.forward); }
        }
    }

}
