/*
 * Self-tests for the halls' maps, their room drops and their runs. The map check compares room
 * icons against their painted layers, places tablets on a temporary gate's board and takes a
 * screenshot. The drop check rolls the currency table under a fixed seed at three heights. The run
 * helpers spawn gates and record their sites in hTestSites, which HCleanup later reads to remove
 * those gates and their runs. HSolve adds each killed creature kind to hSeen, so HVanillaDrops
 * means something only after HSolve has run.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using PassiveTree.Affixes;
using PassiveTree.Encounters;
using PassiveTree.Encounters.Halls;
using PassiveTree.Encounters.HallMaps;
using PassiveTree.Loot;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace PassiveTree
{
public static partial class SelfTest
{
    // The maps of the halls: the painted layers of the icons, and rooms placed on a gate's board.
    static IEnumerator MapLayers(Player p, string g)
    {
        Line("  -- layers");
        // The check on the next line also needs every layer to load, but its failure message names
        // just the missing ones.
        var missing = HallMapItems.MissingLayers().ToList();
        Ac(missing.Count == 0 && HallMapItems.AllLayers().All(
            id => HallMapItems.Layer(id) != null),
            missing.Count == 0
                ? "all " + HallMapItems.AllLayers().Count() + " painted layers are in the icon registry (family hmap) and load"
                : "layers missing from the registry: " + string.Join(", ", missing));
        var off = new List<string>();
        float worst = 0f;
        // Icons are compared only when every layer is present, because composing a room's layers
        // needs both of them.
        if (missing.Count == 0) foreach (var r in HallMapDefs.Rooms)
        {
            var icon = HalsSprite(r.Id);
            // The pixel comparison works at 64 px, so an icon of any other width is recorded as a
            // failure and skipped.
            if (icon == null || icon.texture == null || icon.texture.width != 64) { off.Add(r.Id + " (no 64 px icon)"); continue; }
            var miss = Diff(HallMapItems.Pixels(icon, 64), Lay(HallMapItems.TabletLayer(r), HallMapItems.SignLayer(r)));
            worst = Mathf.Max(worst, miss);
            // A room fails at a difference of 0.02 or more: 0.015 passes but still raises worst,
            // while 0.020 is listed as "(0.020)".
            if (miss >= 0.02f) off.Add(r.Id + $" ({miss:0.000})");
        }
        Ac(missing.Count == 0 && off.Count == 0,
            off.Count == 0
                ? $"all {HallMapDefs.Rooms.Count} room icons are their tablet + sign layers, 1:1 (worst error {worst:0.000})"
                : "rooms not on their painted layers: " + string.Join(", ", off));
        var mapIcon = HalsSprite("PT_HallMap");
        // This is a reference comparison, so the item's sprite must be the very layer object, not
        // an equal copy.
        Ac(mapIcon != null && mapIcon == HallMapItems.Layer("map"), "the map of the halls shows the painted map layer");
        // Two of each tablet are added, and three of them are placed below, so a Forge_Mountain
        // tablet can still be left for the tooltip.
        foreach (var id in new[] { "PT_HallRoom_Forge_Mountain", "PT_HallRoom_Burial_Swamp", "PT_HallRoom_Forge_Forest", "PT_HallRoom_Armory_Mountain", "PT_HallRoom_Armory_Ash" })
            p.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab(id), 2);
        HallMapServer.TestGates[g] = new HallMapServer.GateInfo { Found = true, Level = 200, Biome = Theme.Ash, Pos = p.transform.position };
        HallMapWindow.Open(g);
        yield return Until(() => HallMapWindow.Session != null && HallMapWindow.Session.Gate == g, 6f); yield return W(0.6f);
        // The first open cell is skipped and the next three are taken; if the route is shorter,
        // fewer tablets are placed.
        var route = HallMapBoard.OpenRoute(HallMapWindow.Session.Board).Skip(1).Take(3).ToList();
        var ids = new[] { "PT_HallRoom_Forge_Mountain", "PT_HallRoom_Burial_Swamp", "PT_HallRoom_Forge_Forest" };
        // The route has at most three entries, so ids[i] stays in range.
        for (int i = 0; i < route.Count; i++)
        {
            HallMapWindow.PlaceFrom(HallMapWindow.Session, p.GetInventory(), One(p, ids[i]), route[i].Item1, route[i].Item2);
            // Each placement settles before the next, so the next lookup sees the updated
            // inventory.
            yield return Settled(p);
        }
        HallMapWindow.TestRedraw(); yield return W(0.6f);
        // The tablet is found by name, not by a fixed slot.
        var inv = InventoryGui.instance;
        // The tablet is looked up after the placements; if none is left, no tooltip is shown and
        // the screenshot is taken without one.
        var tablet = One(p, "PT_HallRoom_Forge_Mountain");
        var el = tablet != null
            ? inv.m_playerGrid.GetElement(tablet.m_gridPos.x, tablet.m_gridPos.y, p.GetInventory().GetWidth()) : null;
        if (el != null) el.m_tooltip.OnHoverStart(el.gameObject);
        yield return W(0.8f);
        yield return Shot("hallmaps-layers", 0.3f);
        if (el != null) UITooltip.HideTooltip();
        // The window is closed before the server and client forget the gate, so the open window
        // never works on a gate that was just removed.
        HallMapWindow.Close(); HallMapServer.Forget(g, p.GetPlayerID()); HallMapServer.TestGates.Remove(g);
        HallMapClient.Sessions.Remove(g);
    }

    // The rolls of one context on a seeded rng, counted by what comes back.
    static Dictionary<string, int> CurrencyRolls(Player p, string biome, int level, string source, int n, float y)
    {
        var d = new Dictionary<string, int>();
        // The seed is fixed, so every call draws the same numbers, and the three contexts in
        // MapDrops differ only by their height.
        var r = new System.Random(4243);
        // Resetting the flag in finally keeps it from staying set if CurrencyFor throws.
        LootDrops.Simulating = true;
        try
        {
            for (int i = 0; i < n; i++)
            {
                var rw = LootDrops.CurrencyFor(new LootDrops.Context
                {
                    Source = source, EventId = "hallmaps", Pos = new Vector3(p.transform.position.x, y, p.transform.position.z),
                    Level = level, Gate = p, Biome = biome, Creature = "Greydwarf"
                }, r);
                // A null reward or prefab is counted under "-", so the counts always add up to n.
                var nm = rw?.Prefab != null ? rw.Prefab.name : "-";
                // For a new name, TryGetValue leaves c at 0, so the first roll of that name stores
                // 1.
                d.TryGetValue(nm, out int c); d[nm] = c + 1;
            }
        }
        finally { LootDrops.Simulating = false; }
        return d;
    }

    // Rooms come only from the loot catalogue's currency roll: some outside and in a local dungeon,
    // none inside the halls.
    static IEnumerator MapDrops(Player p)
    {
        Line("  -- drops");
        // Two conditions must hold: HallMapDrops has no nested types, and no Harmony postfix
        // anywhere is declared in a type nested inside it.
        Ac(typeof(HallMapDrops).GetNestedTypes(BindingFlags.Public | BindingFlags.NonPublic).Length == 0
           && Harmony.GetAllPatchedMethods().All(m => Harmony.GetPatchInfo(m).Postfixes
                .All(x => x.PatchMethod.DeclaringType?.DeclaringType != typeof(HallMapDrops))),
            "the book's own room drop channel is gone: rooms come only from the loot catalogue's currency roll");
        // The biome, level, source and count are the same each time, and only y changes (30, 4402,
        // 5030). So the roll has to tell the halls from a local dungeon by height alone.
        var outside = CurrencyRolls(p, "BlackForest", 19, "creature", 4000, 30f);
        var inHalls = CurrencyRolls(p, "BlackForest", 19, "creature", 4000, 4402f);
        var inDungeon = CurrencyRolls(p, "BlackForest", 19, "creature", 4000, 5030f);
        Ac(RoomsOf(outside) > 0 && RoomsOf(inHalls) == 0 && RoomsOf(inDungeon) > 0,
            $"rooms from the currency roll: outside {RoomsOf(outside)}, a local dungeon {RoomsOf(inDungeon)}, inside the halls {RoomsOf(inHalls)} of {4000}");
        // The method waits for nothing, but it stays an iterator so callers can chain it like the
        // other steps.
        yield break;
    }

    /// <summary>
    /// The condition is tested before each 0.25 s wait. After max seconds it returns silently
    /// whether or not it became true, so callers must check again; with max 6 that is at most 24
    /// waits.
    /// </summary>
    static IEnumerator Until(System.Func<bool> ok, float max)
    { for (float t = 0f; t < max && !ok(); t += 0.25f) yield return W(0.25f); }

    static List<HallsProp> HProps(HallsRun run, PropKind k)
    {
        // The search is unsorted, so FirstOrDefault on the result picks an arbitrary prop when
        // there are several.
        return UnityEngine.Object.FindObjectsByType<HallsProp>(FindObjectsSortMode.None)
            .Where(x => x.Run == run && x.Kind == k).ToList();
    }

    // A hit big enough to kill whatever it touches, credited to this character.
    static HitData HKill(Player p, Vector3 at)
    {
        // The huge damage makes the hit fatal, and the attacker id credits the kill to the player.
        var h = new HitData { m_damage = new HitData.DamageTypes { m_damage = 10000000f }, m_point = at };
        h.m_attacker = p.GetZDOID();
        return h;
    }

    // Drops a test gate ahead of the player, recorded so the cleanup can undo it at the end.
    static HallsGate HGate(Player p, int level)
    {
        var f = Fw(p);
        // The gate goes 62 m along f. Its height snaps to solid ground when one is found;
        // otherwise it keeps the player's height.
        var at = p.transform.position + f * 62f;
        if (ZoneSystem.instance.GetSolidHeight(at, out float h)) at.y = h;
        // Looking along -f turns the gate to face back toward the player.
        var g = HallsGate.SpawnAt(at, Quaternion.LookRotation(-f).eulerAngles.y);
        g.GetComponent<ZNetView>().GetZDO().Set("pt.enc.lvl", level);
        // The site is recorded before anything else can fail, and the player then lands 7 m in
        // front of the gate, half a metre up.
        hTestSites.Add(g.Site); Move(p, at - f * 7f + Vector3.up * 0.5f);
        return g;
    }

    static void HRemove(ZDO z, GameObject go)
    {
        if (z == null) return;
        // Ownership is taken first so this client can destroy the record.
        if (!z.IsOwner()) z.SetOwner(ZDOMan.GetSessionID());
        // A live instance is destroyed through the scene; a record with no instance is destroyed
        // directly.
        if (go != null && ZNetScene.instance != null) ZNetScene.instance.Destroy(go);
        else ZDOMan.instance.DestroyZDO(z);
    }

    // This character's own run records, left behind by an earlier run.
    static void HPurgeMine(Player p)
    {
        try
        {
            long who = p.GetPlayerID(); int n = 0;
            var zs = new List<ZDO>();
            int sec = 0;
            // The iterative query returns false until every section has been scanned, so the empty
            // loop keeps calling it while sec advances and zs fills up.
            do { } while (!ZDOMan.instance.GetAllZDOsWithPrefabIterative("PoV_HallsRun", zs, ref sec));
            foreach (var z in zs.ToList())
            {
                // A record counts as this character's when the id is in its party list or matches
                // its initiator.
                if ((HallsRun.Ids(z.GetString("h.party", "")).Contains(who)) || (z.GetLong("h.init", 0) == who))
                {
                    var nz = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(z) : null;
                    HRemove(z, nz != null ? nz.gameObject : null); n++;
                }
            }
            if (n > 0) Line($"  removed {n} earlier run record(s) of this character");
        }
        catch (Exception e) { Line("  ! purge: " + e.Message); }
    }

    // The test's own gates and run records, whatever was left of them.
    static void HCleanup()
    {
        try
        {
            // With no recorded sites it returns without logging.
            if (hTestSites.Count == 0 || ZDOMan.instance == null) return;
            int runs = 0, gates = 0;
            foreach (var (prefab, key) in new[] { ("PoV_HallsRun", "h.gateid"), ("PoV_HallsGate", "h.gsite") })
            {
                var zs = new List<ZDO>();
                int sec = 0;
                do { } while (!ZDOMan.instance.GetAllZDOsWithPrefabIterative(prefab, zs, ref sec));
                foreach (var z in zs.Where(z => hTestSites.Contains(z.GetString(key, ""))))
                {
                    var nz = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(z) : null;
                    HRemove(z, nz != null ? nz.gameObject : null);
                    if (prefab == "PoV_HallsRun") runs++; else gates++;
                }
            }
            Line($"  cleanup: {gates} test gate(s) and {runs} run record(s) removed");
            // The sites are cleared only after success; if an exception is thrown they are kept,
            // so a later call can try again.
            hTestSites.Clear();
        }
        catch (Exception e) { Line("  ! cleanup: " + e.Message); }
    }

    static IEnumerator HEnter(Player p, HallsGate g, bool fresh = false)
    {
        HallsGate.Enter(g, p, fresh);
        // Entry is judged by height above 3000, the mirror of the below-3000 exit test in
        // HallsDeathStep, together with no teleport and an existing run, for up to 30 s.
        yield return Until(() => Player.m_localPlayer != null && Player.m_localPlayer.transform.position.y > 3000f
            && !Player.m_localPlayer.IsTeleporting() && HallsRun.Mine != null, 30f);
        yield return W(1.5f);
    }

    // Test values for the halls' tunables while a sweep runs; off puts the plain values back.
    static void HTests(bool on)
    {
        // Passing on=false sends null for each key, which gives the plain value back.
        Tunables.TestSet("halls.maps", on ? 0 : (float?)null);
        Tunables.TestSet("halls.floor-rooms", on ? 1 : (float?)null);
        Tunables.TestSet("halls.watch", on ? 6 : (float?)null);
        Tunables.TestSet("halls.cooldown-days", on ? 0 : (float?)null);
    }

    // Vanilla drops of the test's own kills that lie inside the run's room or treasury.
    static int HVanillaDrops(HallsRun run)
    {
        var names = new HashSet<string>();
        // Drop prefab names are gathered from the loot tables of the creature kinds HSolve killed.
        foreach (var nm in hSeen)
        {
            var pf = ZNetScene.instance.GetPrefab(nm);
            var cd = pf != null ? pf.GetComponent<CharacterDrop>() : null;
            if (cd == null) continue;
            foreach (var d in cd.m_drops) if (d.m_prefab != null) names.Add(d.m_prefab.name);
        }
        // Any item with a matching prefab name inside the room or treasury is counted, whether or
        // not it fell from one of those kills.
        return UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None).Count(d =>
            d != null && names.Contains(Utils.GetPrefabName(d.gameObject))
            && (run.InRoom(d.transform.position) || run.InTreasury(d.transform.position)));
    }

    // Whether a "way back" prop sits in the entry's aperture and its opening matches the aperture's size.
    static bool HWayBackInFrame(HallsRun run, HallsProp b, out string why)
    {
        var lay = run.LayoutOf(run.SetKind(), run.CurrentTrial);
        var d = lay.Anchor("entry", Vector3.zero);
        var s = lay.SizeOf("entry", 0);
        // With a sized aperture, the centre is the anchor's x and y at depth 0; without a size,
        // the anchor itself is used.
        var c = run.World(HallsRun.RoomAt, s.x > 0f ? new Vector3(d.x, d.y, 0f) : d);
        var door = b.GetComponent<HallsDoor>();
        float off = Vector3.Distance(b.transform.position, c);
        // With a size, a door must exist and match within 0.15 m in both width and height:
        // aperture 3.0 x 4.0 with door 3.1 x 4.0 passes, 3.2 fails. Without a size, only the 0.3 m
        // distance below counts.
        bool ok = s.x <= 0f || (door != null && Mathf.Abs(door.Width - s.x) < 0.15f && Mathf.Abs(door.Height - s.y) < 0.15f);
        why = $"{off:0.00} m from the aperture, opening {door?.Width:0.0} x {door?.Height:0.0} (aperture {s.x:0.0} x {s.y:0.0})";
        return off <= 0.3f && ok;
    }

    // Walks every trial of the run: kills what the run created and completes each trial's own acts.
    static IEnumerator HSolve(Player p, HallsRun run, float max = 150f)
    {
        float t = 0f;
        // t grows 0.5 per pass and leaves out the inner waits, so the real time can run past max.
        while (t < max && run.Phase == RunPhase.Trial && run.Status == RunState.Active)
        {
            // The local player is fetched again on each pass, because after a death or teleport it
            // can be a different object.
            p = Player.m_localPlayer;
            if (p == null) yield break;
            var shut = HallsSuite.IsSuite(run.RoomLayout) ? run.ShutChambers() : new HashSet<int>();
            foreach (var c in Character.GetAllCharacters().ToList())
            {
                if (c == null || c.IsPlayer() || c.IsDead()) continue;
                // Mobs are killed anywhere, while other creatures are killed only inside the room.
                if (!HallsRun.IsMob(c) && !run.InRoom(c.transform.position)) continue;
                if (shut.Contains(HallsSuite.ChamberOf(run.RoomLayout, run.Local(c.transform.position) - HallsRun.RoomAt)))
                    continue; // this one waits for its chamber to open
                // Each kind is recorded for HVanillaDrops.
                hSeen.Add(Utils.GetPrefabName(c.gameObject));
                c.Damage(HKill(p, c.transform.position));
            }
            var tr = run.CurrentTrial;
            int prog = run.Z.GetInt("h.p", 0);
            if (tr == Trial.Escort)      // stay beside the fire
            { var fr = HProps(run, PropKind.Fire).FirstOrDefault(); if (fr != null && HallsRooms.Flat(p.transform.position, fr.transform.position) > 3f) Move(p, fr.transform.position + fr.transform.right * 2.2f + Vector3.up * 0.4f); }
            if (HallsSuite.IsSuite(run.RoomLayout) && tr != Trial.Embers) yield return HSuite(run); // its chambers
            // Seals are struck only in state 1, while Rift and Blight strike everything not yet in
            // state 2.
            if (tr == Trial.Seals) foreach (var s in HProps(run, PropKind.Seal)) if (run.SealState(s.Idx) == 1) s.Damage(HKill(p, s.transform.position));
            if (tr == Trial.Rift) foreach (var s in HProps(run, PropKind.Seal)) if (run.SealState(s.Idx) != 2) s.Damage(HKill(p, s.transform.position));
            if (tr == Trial.Hearths) foreach (var b in HProps(run, PropKind.Brazier))
            {
                // Only the brazier whose index equals the progress is lit, so they light in order,
                // one per pass.
                if (b.Idx == prog && !run.BrazierLit(b.Idx)) b.Interact(p, false, false);
            }
            if (tr == Trial.Embers && run.Z.GetBool("h.su", false))
            {
                if (HallsSuite.IsSuite(run.RoomLayout)) yield return HCourse(run);
                else { // the other layouts walk the plain way to the finish
                    var fin = run.Finish(); var from = run.Local(p.transform.position) - HallsRun.RoomAt;
                    // Eleven steps run from k 0 to 1, 0.35 s apart; the bound of 1.0001 keeps the
                    // last step, which floating-point addition can land just below 1. The walk
                    // stops as soon as the phase leaves Trial.
                    for (float k = 0f; k <= 1.0001f && run.Phase == RunPhase.Trial; k += 0.1f)
                    { Move(p, run.World(HallsRun.RoomAt, Vector3.Lerp(from, fin, k) + Vector3.up * 0.4f)); yield return W(0.35f); }
                }
            }
            if (tr == Trial.Altars) foreach (var a in HProps(run, PropKind.Altar))
            { if (!run.AltarLit(a.Idx)) { a.Interact(p, false, false); yield return W(0.3f); } }
            if (tr == Trial.Blight) foreach (var c in HProps(run, PropKind.Core)) if (run.SealState(c.Idx) != 2) c.Damage(HKill(p, c.transform.position));
            if (tr == Trial.Monolith)
            {
                var m = HProps(run, PropKind.Monolith).FirstOrDefault();
                if (m != null && HallsRooms.Flat(p.transform.position, m.transform.position) > 5f) Move(p, m.transform.position + Vector3.right * 3f + Vector3.up * 0.4f);
                Time.timeScale = 6f;
            }
            if (tr == Trial.Relic)
            {
                bool carried = p.GetInventory().GetAllItems().Any(i => HallsUse.IsRelic(i, run));
                // Without the relic the player goes to the cairn; while carrying it, to the seat.
                var mk = HProps(run, carried ? PropKind.RelicSeat : PropKind.Cairn).FirstOrDefault();
                if (mk != null) mk.Interact(p, false, false);
            }
            yield return W(0.5f);
            t += 0.5f;
        }
        Time.timeScale = 1f;
    }

    // Item drops lying within r of a point.
    static int HDrops(Vector3 at, float r) =>
        UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None)
            .Count(d => d != null && Vector3.Distance(d.transform.position, at) < r);

    // Turns the player to face a point on the level.
    static void HLook(Player p, Vector3 at)
    {
        var dir = at - p.transform.position;
        dir.y = 0f;
        // A target within 0.1 m horizontally is ignored, so a zero vector is never normalized.
        if (dir.sqrMagnitude > 0.01f)
        {
            p.SetLookDir(dir.normalized, 0f);
            p.transform.rotation = Quaternion.LookRotation(dir);
        }
    }

    // Dies inside the halls, then walks back out to the arena.
    static IEnumerator HallsDeathStep(Player p)
    {
        yield return HallsDeathBody(p);
        // Letting death happen is switched off again before waiting for the respawn, up to 60 s.
        LetDie = false;
        yield return Until(() => Player.m_localPlayer != null && !Player.m_localPlayer.IsDead() && !Player.m_localPlayer.IsTeleporting(), 60f);
        var pl = Player.m_localPlayer; if (pl == null) yield break;
        // God mode and full health keep the walk out from causing a second death.
        pl.SetGodMode(true); pl.SetHealth(pl.GetMaxHealth());
        var run = HallsRun.Mine; if (run != null) HallsUse.Leave(run, pl); // walk out
        // The player counts as out of the halls below 3000 height, waited for up to 25 s.
        yield return Until(() => Player.m_localPlayer != null && Player.m_localPlayer.transform.position.y < 3000f && !Player.m_localPlayer.IsTeleporting(), 25f);
        yield return ToArena(Player.m_localPlayer);
        Line("  hallsdeath: back at the arena, alive (" + (Player.m_localPlayer != null && !Player.m_localPlayer.IsDead()) + ")");
    }

    /// <summary>
    /// An empty or null list averages to the zero vector.
    /// </summary>
    static Vector3 Avg(List<Vector3> l) => l == null || l.Count == 0 ? Vector3.zero
        : new Vector3(l.Average(x => x.x), l.Average(x => x.y), l.Average(x => x.z));
    /// <summary>
    /// z is shown as a percentage: (0.5, 0.25, 0.123) gives "0.500/0.250/12.3%".
    /// </summary>
    static string L3(Vector3 v) => $"{v.x:0.000}/{v.y:0.000}/{v.z * 100f:0.0}%";
}
}
