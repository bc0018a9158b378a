/*
 * Builds and refreshes the props of every hall in a sealed-hall run, and controls how the local
 * player moves through it. RefreshCells compares a per-hall signature with the one stored in
 * cellProps. Only when the signature changes does it destroy and rebuild that hall's props object
 * through CellProps, RackProps, Veil and MineProp. The arena follows the same pattern, using
 * arenaKey and ArenaProps. Veils register their colliders in the shared veils list and the
 * veilInside map; VeilDepth reads these, and VeilPass uses them each call to open veils to living
 * party members and send backtrackers to veilHome. MineTick, KeepOut and CutOffFrom test positions
 * against the plan to request mines, remove players from closed runs and report which points a
 * leader is sealed off from.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PassiveTree.Encounters.Halls;
using UnityEngine;

namespace PassiveTree.Encounters.HallMaps;

public partial class HallMapRun : MonoBehaviour
{
    /// <summary>
    /// Returns a diagnostic line for each spawned hall: column, row, biome, the room type if there
    /// is one, then the total light count over the enabled-and-active count, for example "3,1
    /// Swamp: 12/4 on". Lights under an ItemDrop are flagged. It returns an empty string when there
    /// is no plan.
    /// </summary>
    public string CellLights()
    {
        HallMapPlan pl = Plan;
        if (pl == null) return "";
        // Halls whose object is missing or destroyed are skipped, so the list can be shorter than
        // the plan's cells.
        return string.Join(", ", pl.Cells.Where(c => cellGos.TryGetValue(c.Index, out GameObject g) && g != null).Select(c =>
        {
            // Passing true includes lights on inactive children in the total, while the "on" count
            // needs both an enabled component and an active hierarchy.
            Light[] ls = cellGos[c.Index].GetComponentsInChildren<Light>(true);
            int on = ls.Count(l => l.enabled && l.gameObject.activeInHierarchy);
            int onItems = ls.Count(l => l.enabled && l.gameObject.activeInHierarchy && l.GetComponentInParent<ItemDrop>() != null);
            return $"{c.C},{c.R} {c.Biome}{(c.Room != null ? " " + c.Room.Type : "")}: {ls.Length}/{on} on" + (onItems > 0 ? $" ({onItems} on items!)" : "");
        }));
    }

    /// <summary>
    /// Returns the number of lights under gridRoot, counting inactive ones, paired with the number
    /// that are enabled and active; both are 0 when gridRoot is absent.
    /// </summary>
    public (int, int) GridLights()
    {
        if (gridRoot == null) return (0, 0);
        Light[] ls = gridRoot.GetComponentsInChildren<Light>(true);
        return (ls.Length, ls.Count(l => l != null && l.enabled && l.gameObject.activeInHierarchy));
    }

    // Rebuild a cell's props only when what they show has changed, keyed by a signature.
    void RefreshCells()
    {
        HallMapPlan pl = Plan;
        if (pl == null) return;
        foreach (PlacedCell cell in pl.Cells)
            if (cellGos.TryGetValue(cell.Index, out GameObject go) && go != null)
            {
                // The key joins the state, one count per Src value in declaration order, the
                // length of the string under "mn", the integer under "mo" and the marked mines
                // under "mnm". Because "mo" is the rack bit mask, lighting a monolith changes the
                // key and forces a rebuild.
                int st = CellState(cell.Index);
                // The signature MUST cover everything CellProps can build.
                string key = st + ":" + string.Join(",", ((Src[])Enum.GetValues(typeof(Src))).Select(s => Count(cell.Index, s))) +
                             ":" + Z.GetString(C(cell.Index, "mn"), "").Length + ":" + Z.GetInt(C(cell.Index, "mo"), 0) + ":" + Mask(C(cell.Index, "mnm"));
                // A props object that Unity has destroyed compares as null, so it is rebuilt even
                // when the key matches. A hall with no entry leaves prev at its default, so
                // nothing is destroyed on the next line.
                if (cellProps.TryGetValue(cell.Index, out var prev) && prev.Item2 == key && prev.Item1 != null) continue;
                if (prev.Item1 != null) Destroy(prev.Item1);
                // Parenting with worldPositionStays false puts the layout anchor positions used by
                // CellProps in the hall's local space.
                var props = new GameObject("PT_HMapProps");
                props.transform.SetParent(go.transform, false);
                cellProps[cell.Index] = (props, key);
                CellProps(cell, props.transform, st);
                // Halls whose effects are off are darkened after building, so fresh props match an
                // unlit hall.
                if (cellFx.TryGetValue(cell.Index, out CellFx fx) && !fx.On) Darken(fx, props);
            }

        // The arena refreshes on its own key.
        int bSt = CellState(pl.BossIndex);
        // This key covers everything ArenaProps reads: the boss-hall state, the run Status and the
        // arena chest count. A change of Status to Defeated therefore rebuilds the arena with its
        // chests and altar.
        string bKey = $"{bSt}:{Status}:{Count(pl.BossIndex, Src.Chest)}";
        // arenaKey changes only when a build happens, so a key seen while arenaGo was missing
        // still triggers a build once the arena exists.
        if (arenaGo != null && bKey != arenaKey)
        {
            arenaKey = bKey;
            if (arenaProps != null) Destroy(arenaProps);
            arenaProps = new GameObject("PT_HMapArenaProps");
            arenaProps.transform.SetParent(arenaGo.transform, false);
            ArenaProps(pl, arenaProps.transform, bSt);
        }
    }

    /// <summary>
    /// Each theme yields two prefab names for HallMapProp.Make: a themed chest first, then the
    /// plain wooden chest. Mountain and North share one entry, and any theme not listed falls to
    /// the last one.
    /// </summary>
    static string[] ChestLook(Theme t) => t switch
    {
        Theme.Meadows => new[] { "TreasureChest_meadows", "piece_chest_wood" },
        Theme.Forest => new[] { "TreasureChest_forestcrypt", "piece_chest_wood" },
        Theme.Swamp => new[] { "TreasureChest_sunkencrypt", "piece_chest_wood" },
        Theme.Mountain or Theme.North => new[] { "TreasureChest_mountaincave", "piece_chest_wood" },
        Theme.Plains => new[] { "TreasureChest_plains_stone", "piece_chest_wood" },
        Theme.Mist => new[] { "TreasureChest_dvergrtown", "piece_chest_wood" },
        _ => new[] { "TreasureChest_charredfortress", "piece_chest_wood" },
    };

    /// <summary>
    /// Fills root for one hall according to its state st. Entry halls get an exit portal, state 1
    /// gets veils and mines, and the monoliths and blight rules get their visuals. State 2, or
    /// state 1 with "pre" set to 1, gets the loot set. Every HallMapProp made is appended to props.
    /// </summary>
    void CellProps(PlacedCell cell, Transform root, int st)
    {
        Layout lay = HallMapLayouts.CellOf(cell);

        // Only the first matching exit-portal anchor is used, even if the layout has several.
        if (cell.Entry) foreach (var p in lay.AnchorsWhere("exitportal", t => HallMapTags.Anchor(t, cell.Ctx)).Take(1))
            props.Add(HallMapProp.Make(this, root, HmKind.Exit, cell.Index, 0, p.Pos, p.Rot.y,
                new[] { "portal_wood" }, new Vector3(2.4f, 3.2f, 0.6f), 1f).Light(new Color(0.6f, 0.8f, 1f), 6f, 1.3f, 1.6f));

        if (st == 1)
        {
            // One barrier per open door while the hall is sealed, plus its mines.
            foreach (var door in lay.AnchorsWhere("door", null))
                if (HallMapTags.DoorSide(door.Tags) is Side s && cell.Ctx.IsOpen(s))
                    Veil(root, door.Pos, door.Rot.y, door.Size, Vector3.zero);
            // Mine points are in run-local space, as MineTick's World call shows. Subtracting
            // cell.At makes them local to the props root under the hall.
            List<Vector3> mine = MinePoints(cell.Index);
            for (int i = 0; i < mine.Count; i++) MineProp(root, mine[i] - cell.At, cell.Index, i);
        }

        SecretProps(cell, root, st);

        // A monoliths cell with no racks still shows its stones.
        string rule = RuleOf(cell);
        if (rule == "monoliths" && Count(cell.Index, Src.Rack) == 0)
        {
            // Rack slots are reused, so the stones stand where monolith racks would.
            var sig = Slots(cell, Src.Rack);
            for (int i = 0; i < sig.Count; i++)
            {
                GameObject mono = Decor.Local("highstone", root, sig[i].Pos, Quaternion.Euler(0f, sig[i].Rot.y, 0f), Vector3.one);
                if (mono != null) HallMapBuilder.Quiet(mono);
            }
        }
        // Blight shows as a 3x3 grid of mist with a red glow above it.
        if (rule == "blight" && st != 2)
        {
            // A volume whose size has a squared magnitude of 0.1 or less falls back to 30 by 6 by
            // 30.
            Layout.AnchorRow blightVol = lay.AnchorsWhere("mist", null).FirstOrDefault();
            Vector3 vs = blightVol.Size.sqrMagnitude > 0.1f ? blightVol.Size : new Vector3(30f, 6f, 30f);
            // Offsets of -1, 0 and 1 times a third of the size place the nine mists at -10, 0 and
            // 10 on x and z for a width of 30, each 0.4 above the anchor.
            for (int i = -1; i <= 1; i++) for (int j = -1; j <= 1; j++)
            {
                GameObject m = Decor.Local("vfx_swamp_mist", root, blightVol.Pos + new Vector3(i * vs.x / 3f, 0.4f, j * vs.z / 3f), Quaternion.identity, Vector3.one * 1.6f);
                if (m != null) HallMapBuilder.Quiet(m);
            }
            var bobj = new GameObject("PT_HMapBlightGlow");
            bobj.transform.SetParent(root, false);
            bobj.transform.localPosition = blightVol.Pos + Vector3.up * 3f;
            Light bg = bobj.AddComponent<Light>();
            bg.type = LightType.Point;
            bg.color = new Color(1f, 0.12f, 0.08f);
            bg.range = 22f;
            bg.intensity = 0.9f;
            bg.shadows = LightShadows.None;
            HallsLight.Cap(bg, false);
        }

        // Setting "pre" to 1 shows chests and racks while the hall is still in state 1. Each loop
        // stops at whichever is smaller, the count or the slot list, so a count of 3 with 2 slots
        // builds 2.
        if (st == 1 && Z.GetInt(C(cell.Index, "pre"), 0) == 1)
        {
            List<Layout.AnchorRow> hid = Slots(cell, Src.Chest); int hn = Count(cell.Index, Src.Chest);
            for (int k = 0; k < hn && k < hid.Count; k++)
                props.Add(HallMapProp.Make(this, root, HmKind.Chest, cell.Index, k, hid[k].Pos, hid[k].Rot.y,
                    ChestLook(cell.Biome), new Vector3(1.4f, 1f, 1f), 1f).Light(new Color(1f, 0.8f, 0.45f), 2.5f, 0.8f, 1f));
            RackProps(cell, root);
        }

        // State 2 builds the full loot set. Each kind pairs Count with Slots, and any items beyond
        // the available slots are not placed.
        if (st == 2)
        {
            int nn;
            List<Layout.AnchorRow> slotsN = Slots(cell, Src.Chest); nn = Count(cell.Index, Src.Chest);
            for (int k = 0; k < nn && k < slotsN.Count; k++)
                props.Add(HallMapProp.Make(this, root, HmKind.Chest, cell.Index, k, slotsN[k].Pos, slotsN[k].Rot.y,
                    ChestLook(cell.Biome), new Vector3(1.4f, 1f, 1f), 1f).Light(new Color(1f, 0.8f, 0.45f), 2.5f, 0.8f, 1f));
            RackProps(cell, root);

            List<Layout.AnchorRow> slotsM = Slots(cell, Src.Vein);
            nn = Count(cell.Index, Src.Vein);
            // Veins are turned by k times 70 degrees (0, 70, 140 and so on) instead of by the slot
            // rotation, so neighbouring veins differ.
            for (int k = 0; k < nn && k < slotsM.Count; k++)
                props.Add(HallMapProp.Make(this, root, HmKind.Vein, cell.Index, k, slotsM[k].Pos, k * 70f,
                    new[] { HallsLoot.VeinLook(Map?.Level ?? Level), "Rock4" }, new Vector3(1.6f, 1.4f, 1.6f), 0.7f));

            List<Layout.AnchorRow> slotsO = Slots(cell, Src.Urn);
            nn = Count(cell.Index, Src.Urn);
            for (int k = 0; k < nn && k < slotsO.Count; k++)
                props.Add(HallMapProp.Make(this, root, HmKind.Urn, cell.Index, k, slotsO[k].Pos, k * 47f,
                    new[] { "=prop-break-urn" }, new Vector3(0.8f, 1.1f, 0.8f), 1f));

            List<Layout.AnchorRow> slotsF = Slots(cell, Src.Forge);
            nn = Count(cell.Index, Src.Forge);
            for (int k = 0; k < nn && k < slotsF.Count; k++)
                props.Add(HallMapProp.Make(this, root, HmKind.Forge, cell.Index, k, slotsF[k].Pos, slotsF[k].Rot.y,
                    new[] { "forge", "smelter" }, new Vector3(1.8f, 1.6f, 1.4f), VeilClear).Light(new Color(1f, 0.55f, 0.25f), 5f, 1.2f, 1.2f));

            List<Layout.AnchorRow> slotsB = Slots(cell, Src.Breakable);
            nn = Count(cell.Index, Src.Breakable);
            // Breakables cycle through the breakables array by k modulo its length, with "barrell"
            // as the second candidate; like urns, they turn by k times 47 degrees.
            for (int k = 0; k < nn && k < slotsB.Count; k++)
                props.Add(HallMapProp.Make(this, root, HmKind.Breakable, cell.Index, k, slotsB[k].Pos, k * 47f,
                    new[] { breakables[k % breakables.Length], "barrell" }, new Vector3(0.9f, 1.1f, 0.9f), 1f));
        }
    }

    /// <summary>
    /// For the monoliths rule each rack slot becomes a stone with a blue light; otherwise it
    /// becomes an item rack that holds a RackShows entry under a warm light. Only the first
    /// min(count, slots) slots are used.
    /// </summary>
    void RackProps(PlacedCell cell, Transform root)
    {
        List<Layout.AnchorRow> slotsR = Slots(cell, Src.Rack);
        int n = Count(cell.Index, Src.Rack);
        bool monoliths = RuleOf(cell) == "monoliths";
        int mask = Z.GetInt(C(cell.Index, "mo"), 0);   // bit per rack
        for (int k = 0; k < n && k < slotsR.Count; k++)
            if (monoliths)
            {
                // A lit monolith burns brighter with a cold blue flame.
                bool lit = (mask & (1 << k)) != 0;
                props.Add(HallMapProp.Make(this, root, HmKind.Rack, cell.Index, k, slotsR[k].Pos, slotsR[k].Rot.y,
                    new[] { "highstone", "Vegvisir_placeofmystery_3", "stone_pillar" }, new Vector3(2f, 4f, 2f), 1f).Light(new Color(0.35f, 0.75f, 1f), lit ? 9f : 4f, lit ? 1.6f : 0.4f, 3f));
            }
            else
                props.Add(HallMapProp.Make(this, root, HmKind.Rack, cell.Index, k, slotsR[k].Pos, slotsR[k].Rot.y,
                    new[] { "=prop-item-rack", "Pickable_SurtlingCoreStand" }, new Vector3(0.6f, 1.4f, 0.6f), 1f).Hold(RackShows[(cell.Index * 3 + k) % RackShows.Length]).Light(new Color(1f, 0.65f, 0.35f), 4f, 1.1f, 1.3f));
    }

    // ===== the arena =====
    static Vector3 ArenaAltar(Layout l) => l.Anchor("altar", new Vector3(0, 0f, 58f));

    /// <summary>
    /// While the boss hall is in state 1 every arena door gets a veil. After the boss is Defeated,
    /// chests are placed (up to the smaller of count and anchors) along with the altar. The exit
    /// portal beside the altar is always added.
    /// </summary>
    void ArenaProps(HallMapPlan pl, Transform root, int st)
    {
        Layout a = HallMapLayouts.Arena(pl.ArenaBiome);
        if (st == 1)
            foreach (var door in a.AnchorsWhere("door", null))
                Veil(root, door.Pos, door.Rot.y, door.Size, ArenaAltar(a) * .5f);
        if (Status == SWon)
        {
            List<Vector3> cs = a.AnchorsOf("chest");
            int cn = Count(pl.BossIndex, Src.Chest);
            for (int i = 0; i < cn && i < cs.Count; i++)
                props.Add(HallMapProp.Make(this, root, HmKind.Chest, pl.BossIndex, i, cs[i], a.RotOf("chest", i).y,
                    ChestLook(pl.ArenaBiome), new Vector3(1.4f, 1f, 1f), 1f).Light(new Color(1f, 0.8f, 0.45f), 3f, 1f, 1f));
            props.Add(HallMapProp.Make(this, root, HmKind.Altar, pl.BossIndex, 0, ArenaAltar(a), 180f,
                new[] { "blackmarble_altar_crystal", "Vegvisir_placeofmystery_2" }, new Vector3(2.2f, 1.8f, 2.2f), 1.4f).Light(new Color(1f, VeilClear, 0.5f), StrayGrace, 1.3f, 2.2f));
        }
        props.Add(HallMapProp.Make(this, root, HmKind.Exit, pl.BossIndex, 0, ArenaAltar(a) + ArenaExitBeside, 180f,
            new[] { "portal_wood" }, new Vector3(2.4f, 3.2f, 0.6f), 1f).Light(new Color(0.6f, 0.8f, 1f), 6f, 1.3f, 1.6f));
    }

    // How far the body stands past the veil's plane, on the side away from its recorded inside point.
    internal static float VeilDepth(Collider v, Vector3 body)
    {
        // A null veil, or one never registered by Veil, reports depth 0.
        if (v == null || !veilInside.TryGetValue(v, out Vector3 inside)) return 0f;
        Transform t = v.transform;
        Vector3 fwd = t.forward;
        fwd.y = 0f;
        // The inside point is moved from parent-local to world space, and the sign of its offset
        // along the flattened forward axis decides the sign of the result. With forward +z, the
        // veil at z 10 and inside at z 0, the sign is -1: a body at z 8 gives +2 and a body at z
        // 12 gives -2, so positive means the inside side.
        float denom = Vector3.Dot((t.parent != null ? t.parent.TransformPoint(inside) : inside) - t.position, fwd);
        // If the inside point lies within 0.01 of the veil plane, the side cannot be told and the
        // depth is 0.
        if (Mathf.Abs(denom) <= 0.01f) return 0f;
        return Vector3.Dot(body - t.position, fwd) * Mathf.Sign(denom);
    }

    /// <summary>
    /// True when the body stands more than VeilClear on the inside side of the veil.
    /// </summary>
    internal static bool VeilHolds(Collider v, Vector3 body) => VeilDepth(v, body) > VeilClear;

    // Lets living party members pass the veils, and shuts each veil behind them once crossed.
    void VeilPass()
    {
        Player me = Player.m_localPlayer;
        if (me == null) return;
        // When the local player object changes, all per-player tracking is reset, because the
        // ignored collision pairs and the saved home belonged to the old body.
        if (me != passer) { passing.Clear(); shutBehind.Clear(); veilHomeSet = false; passer = me; }
        veils.RemoveAll(v => v == null);

        // Party membership, the Living set and not being dead are all required. A dead member gets
        // want false, so their collisions with every veil are restored.
        bool inParty = Party.Contains(me.GetPlayerID()) && Living.Contains(me.GetPlayerID()) && !me.IsDead();
        List<Collider> mine = null;
        bool trip = false;
        foreach (Collider v in veils)
        {
            // Veils outside this run's object and the grid root are skipped, leaving their
            // tracking unchanged.
            if (!v.transform.IsChildOf(transform) && (gridRoot == null || !v.transform.IsChildOf(gridRoot.transform))) continue;
            float d = VeilDepth(v, me.transform.position);
            // Once the player is more than VeilClear inside, the veil is shut behind them: want
            // becomes false and it blocks them from then on.
            if (d > VeilClear) shutBehind.Add(v);
            else if (d < -.5f && shutBehind.Contains(v))
            {
                // Standing more than 0.5 outside a shut veil counts as backtracking only for a
                // party member with a saved home, no pending move and no teleport in progress. In
                // any other case the veil is forgotten and reopens.
                if (inParty && veilHomeSet && move == null && !me.IsTeleporting()) trip = true;
                else shutBehind.Remove(v);
            }
            bool want = inParty && !shutBehind.Contains(v);
            // IgnoreCollision is called only when the wanted state differs from what passing
            // records, not on every tick.
            if (passing.Contains(v) == want) continue;
            // The player's solid colliders are gathered lazily, at most once per call, and only if
            // some veil needs toggling.
            mine ??= me.GetComponentsInChildren<Collider>().Where(c => c != null && !c.isTrigger).ToList();
            foreach (Collider c in mine) Physics.IgnoreCollision(c, v, want);
            if (want) passing.Add(v); else passing.Remove(v);
        }
        passing.RemoveWhere(v => v == null);
        shutBehind.RemoveWhere(v => v == null);
        // With nothing shut behind, the saved home is dropped, so a later backtrack cannot trip
        // until a new one is saved.
        if (shutBehind.Count == 0) veilHomeSet = false;
        else if (trip)
        {
            // Backtracking through a veil already crossed puts the player back at the last safe spot.
            me.transform.position = veilHome;
            // The rigidbody's position and velocity are set as well so physics does not carry the
            // body back, and SyncTransforms applies the move before the next physics query.
            Rigidbody rb = me.GetComponent<Rigidbody>();
            if (rb != null) { rb.position = veilHome; rb.velocity = Vector3.zero; }
            Physics.SyncTransforms();
            VeilReturns++;
        }
        else if (shutBehind.All(v => VeilDepth(v, me.transform.position) > 1.25f) && me.IsOnGround())
        {
            // Home is saved only while the player is grounded and more than 1.25 inside every shut
            // veil, so a return lands well clear of them.
            veilHome = me.transform.position;
            veilHomeSet = true;
        }

        // Drop records of destroyed veils.
        foreach (Collider k in veilInside.Keys.Where(k => k == null).ToList()) veilInside.Remove(k);
    }

    /// <summary>
    /// Builds a door barrier: a thin visible panel with its own collider removed, plus a box
    /// collider on the parent on SolidLayer. The box collider is registered in veils and veilInside
    /// for VeilPass.
    /// </summary>
    static void Veil(Transform root, Vector3 at, float yaw, Vector3 size, Vector3 inside)
    {
        // A width of 0.5 or less falls back to 6, and a height of 1 or less falls back to 5.
        float w = size.x > .5f ? size.x : 6f, h = size.y > 1f ? size.y : 5f;
        var obj = new GameObject("PT_HMapVeil");
        obj.transform.SetParent(root, false);
        obj.transform.localPosition = at;
        obj.transform.localRotation = Quaternion.Euler(0f, yaw, 0f);
        GameObject panel = GameObject.CreatePrimitive(PrimitiveType.Cube);
        // Removing the panel's collider leaves the registered box collider as the only blocker, so
        // IgnoreCollision on it is enough to let a player through.
        UnityEngine.Object.Destroy(panel.GetComponent<Collider>());
        panel.transform.SetParent(obj.transform, false);
        panel.transform.localPosition = new Vector3(0f, h / 2f, 0f);
        // The panel is 0.08 deep, while the box collider below is 0.6 deep and slightly wider and
        // taller than the doorway.
        panel.transform.localScale = new Vector3(w + .05f, h + .05f, .08f);
        // The material is created once and shared by every veil.
        if (veilMat == null) veilMat = HallsProp.Mat("PT hmap veil", new Color(.22f, .03f, .02f, 1f));
        Renderer pr = panel.GetComponent<MeshRenderer>();
        pr.sharedMaterial = veilMat;
        pr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        BoxCollider bc = obj.AddComponent<BoxCollider>();
        bc.size = new Vector3(w + .1f, h + .1f, .6f);
        bc.center = new Vector3(0f, h / 2f, 0f);
        obj.layer = HallMapBuilder.SolidLayer;
        veils.Add(bc);
        // The inside point is stored in root-local space, which VeilDepth converts through the
        // veil's parent.
        veilInside[bc] = inside;
        var lObj = new GameObject("light");
        lObj.transform.SetParent(obj.transform, false);
        lObj.transform.localPosition = new Vector3(0f, h * .6f, 0f);
        // The veil's own glow, so it can be seen before it is reached.
        Light l = lObj.AddComponent<Light>();
        l.type = LightType.Point;
        l.color = new Color(1f, .25f, .12f);
        l.range = 5f;
        l.intensity = 1f;
        l.shadows = LightShadows.None;
        HallsLight.Cap(l, false);
    }

    // A glowing floor marker for a mine that has not been set off yet.
    void MineProp(Transform root, Vector3 local, int cell, int idx)
    {
        // Nothing is built when bit idx under the "mnm" key is set; MineTick skips the same bit.
        if (Bit(C(cell, "mnm"), idx)) return;
        var obj = new GameObject("PT_HMapMine" + idx);
        obj.transform.SetParent(root, false);
        obj.transform.localPosition = local;
        GameObject disc = GameObject.CreatePrimitive(PrimitiveType.Sphere);
        // The collider is removed so the marker never blocks movement; triggering is done by
        // distance in MineTick.
        UnityEngine.Object.Destroy(disc.GetComponent<Collider>());
        disc.transform.SetParent(obj.transform, false);
        disc.transform.localPosition = new Vector3(0f, .03f, 0f);
        disc.transform.localScale = new Vector3(.9f, .03f, .9f);
        if (mineMat == null) mineMat = HallsProp.Mat("PT hmap mine", new Color(.9f, .25f, .08f, 1f));
        disc.GetComponent<Renderer>().sharedMaterial = mineMat;
        var lObj = new GameObject("light");
        lObj.transform.SetParent(obj.transform, false);
        lObj.transform.localPosition = new Vector3(0f, .4f, 0f);
        Light l = lObj.AddComponent<Light>();
        l.type = LightType.Point;
        l.color = new Color(1f, .35f, .1f);
        l.range = 2.2f;
        l.intensity = 0.9f;
        l.shadows = LightShadows.None;
    }

    // Stepping onto an unset mine in a sealed hall asks for it to be set off, once per run.
    void MineTick(Player me)
    {
        // Checks run at most every 0.2 seconds, only during the Arena phase and only for a living
        // player.
        if (Time.time < nextMine || Status != SActive || me.IsDead()) return;
        nextMine = Time.time + .2f;
        // Only the hall under the player is checked, and only while it is in state 1.
        PlacedCell at = Plan?.CellAt(Local(me.transform.position));
        if (at == null || CellState(at.Index) != 1) return;
        List<Vector3> points = MinePoints(at.Index);
        for (int i = 0; i < points.Count; i++)
        {
            if (Bit(C(at.Index, "mnm"), i)) continue;
            Vector3 w = World(points[i]);
            // A mine counts when it is within 1.3 horizontally, as measured by HallsRooms.Flat,
            // and within 1.5 vertically.
            if (HallsRooms.Flat(w, me.transform.position) > 1.3f || Mathf.Abs(w.y - me.transform.position.y) > 1.5f) continue;
            // The key includes RunId, so the same mine can be requested again in a new run. A
            // repeated Add returns false, so Ask is sent once per mine per run from this client.
            string ak = RunId + ":" + at.Index + ":" + i;
            if (mineAsked.Add(ak)) Ask(Act.Mine, at.Index, i, null);
        }
    }

    // Whether the run is closed to this player: to anyone not living while it runs, to the dead after the boss falls.
    public bool ClosedTo(long pid)
    {
        // During Entering or Arena, anyone not in Living is shut out. After Defeated and before
        // Over, only those in Dead are shut out. In every other phase the run is open.
        if (Status == SActive || Status == SReady) return !Living.Contains(pid);
        return Status == SWon && !Over && Dead.Contains(pid);
    }

    void KeepOut(Player me)
    {
        // Runs at most once per second and not while the player is dead or a move is pending.
        if (Time.time < nextKeep || me.IsDead() || move != null) return;
        nextKeep = Time.time + 1f;
        long pid = me.GetPlayerID();
        Vector3 pos = me.transform.position;
        if (!ClosedTo(pid)) return;
        // A shut-out player inside the grid is told why and moved to the lobby.
        if (InGrid(pos))
        {
            HallMapUI.Say(Party.Contains(pid) ? "fallen" : "not-party");
            MoveTo(Dest.Lobby);
            return;
        }
        (Vector3, Vector3)? gate = HasGate ? HallMapLayouts.Gate(LobbyLayout(Theme)) : null;
        // A dead player in the lobby within 8 of the gate is told "fallen", at most once every 8
        // seconds.
        if (gate.HasValue && Dead.Contains(pid) && Time.time >= nextRefuse && InLobby(pos) && HallsRooms.Flat(pos, World(HallMapPlan.Lobby + gate.Value.Item1)) < 8f)
        {
            nextRefuse = Time.time + 8f;
            HallMapUI.Say("fallen");
        }
    }

    /// <summary>
    /// Tests a box 29 wide on x and z and 12 tall around cell.At: with the hall at x 30, x 43 is
    /// inside and x 45 is outside.
    /// </summary>
    internal static bool InHall(Vector3 local, PlacedCell cell)
    {
        Vector3 d = local - cell.At;
        return Mathf.Abs(d.x) < 14.5f && Mathf.Abs(d.z) < 14.5f && Mathf.Abs(d.y) < 6f;
    }

    // A test for points the leader is sealed off from, or null when nothing is sealed.
    internal Func<Vector3, bool> CutOffFrom(Vector3 leader)
    {
        // Cases are tried in order: arena, sealed hall, gate state, then grid versus lobby. The
        // first match decides the test.
        HallMapPlan pl = Plan;
        if (pl == null) return null;
        Vector3 at = Local(leader);
        if (pl.InArena(at))
        {
            // In the arena, a cut-off exists only while the boss hall is in state 1, and it covers
            // every point outside the arena.
            if (CellState(pl.BossIndex) != 1) return null;
            return p => !pl.InArena(Local(p));
        }
        PlacedCell cell = pl.CellAt(at);
        // A leader inside a state-1 hall is cut off from everything outside that hall's box.
        if (cell != null && InHall(at, cell) && CellState(cell.Index) == 1)
            return p => !InHall(Local(p), cell);
        // With a gate whose Door is anything but 0 or 3, grid and lobby are not treated as
        // separated.
        if (HasGate && Door != 0 && Door != 3) return null;
        // A leader in the grid is cut off from the lobby, and a leader in the lobby from the grid.
        if (pl.InGrid(at)) return p => InLobby(p);
        if (InLobby(leader)) return p => InGrid(p);
        return null;
    }
}
