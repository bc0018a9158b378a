/*
 * Self-test coroutines for the halls and the craft tree. Each step follows the same order:
 * ErrStart, reset its own failure counter (acBad or exBad), Clear, god mode, ToArena, the checks,
 * then a report line with ErrStop. HmNetWipe drives a second player through HmNetCmd text commands
 * and reads back replies split into fields. HallWipe1109Step keeps every object it spawns in
 * locals declared outside its try, so its finally can remove them. HHunter1106Step rewrites the
 * current player's craft progress, using RoadTo to find each node's path, and then reads the
 * recomputed stats.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Jotunn.Managers;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;
using Jotunn.Extensions;
using Jotunn.Utils;
using UnityEngine;
using UnityEngine.SceneManagement;
using BepInEx;
using HarmonyLib;
using PassiveTree.Encounters.Halls;

namespace PassiveTree;

public static partial class SelfTest
{
    /// <summary>Two players in one run, deep in the hall: both fall, both
    /// wake on the lobby's floor, their graves stand in the lobby, and B
    /// goes out through the lobby's way out and back in through the gate.</summary>
    private static IEnumerator HmNetWipe(Encounters.HallMaps.HallMapRun run, long me, long b, ZDOID gateId)
    {
        // Holds the latest reply from the second player. Every HmNetCmd callback below overwrites
        // it, so each check reads only the most recent answer.
        string r = "";
        // Target point in run-local space, half a metre up and 6 m along z from the arena. The
        // lerp below starts from a local position and turns each hop back with run.World.
        Vector3 deep = run.Plan.ArenaAt + new Vector3(0f, 0.5f, 6f);
        Vector3 start = run.Local(Player.m_localPlayer.transform.position);
        // Seven hops with k/7 running from 1/7 to exactly 1, so the last hop lands on deep. B is
        // sent 2 m to the side along x first. Coordinates use the invariant culture so the decimal
        // point survives in locales that write a comma.
        for (int k = 1; k <= 7; k++)
        {
            Vector3 at = Vector3.Lerp(start, deep, k / 7f);
            // Pins local height to 0.5 on every hop instead of the lerped height.
            at.y = 0.5f;
            Vector3 side = at + new Vector3(2f, 0f, 0f);
            HmNetSend($"move {side.x.ToString(CultureInfo.InvariantCulture)} {side.y.ToString(CultureInfo.InvariantCulture)} {side.z.ToString(CultureInfo.InvariantCulture)}");
            yield return W(0.5f);
            Move(Player.m_localPlayer, run.World(at));
            yield return W(3.5f);
        }
        yield return W(5f);
        yield return HmNetCmd("state", x => r = x, 30f);
        // Re-reads the run after the walk and keeps the passed record only when Mine is null.
        run = Encounters.HallMaps.HallMapRun.Mine ?? run;
        if (run == null || !run.Valid) { Ac(false, "A lost the record going deep"); yield break; }
        Vector3 lobby = run.LobbySpawnWorld;
        // Flat distance from the record's ZDO to the lobby spawn. The check below wants more than
        // 180 m, so the deaths happen far from the lobby.
        float deepAt = Encounters.Halls.HallsRooms.Flat(run.Z.GetPosition(), lobby);
        Line($"  record: {run.Diagnose()}; {deepAt:0} m from the lobby; B {r}");
        Ac(deepAt > 180f, $"the record stands deep, {deepAt:0} m from the lobby");
        // both fall, but not together
        if (hmNetWipeHostFirst)
        {
            // The two deaths come one second apart, in the order set by hmNetWipeHostFirst.
            KillLocal();
            yield return W(1f);
            yield return HmNetCmd("dieq", x => r = x, 10f);
        }
        else
        {
            yield return HmNetCmd("dieq", x => r = x, 10f);
            yield return W(1f);
            KillLocal();
        }
        Line("  both fall: " + r);
        // First waits up to 5 s for the local player to be dead or gone, then up to 70 s for a
        // live player that is not teleporting. That second condition is the respawn.
        yield return Until(() => Player.m_localPlayer == null || Player.m_localPlayer.IsDead(), 5f);
        yield return Until(() => Player.m_localPlayer != null
            && !Player.m_localPlayer.IsDead() && !Player.m_localPlayer.IsTeleporting(), 70f);
        LetDie = false;
        yield return W(2f);
        var p = Player.m_localPlayer;
        // The player after respawn is a new object, so god mode is set on it again.
        p.SetGodMode(true);
        var ra = Encounters.HallMaps.HallMapRun.Mine;
        Ac(ra != null && ra.InLobby(p.transform.position),
            $"A woke in the lobby: {p.transform.position:0} run {ra?.Status}");
        yield return HmNetCmd("state", x => r = x, 120f);
        var iw = HmNetParts(r);
        // Fields come from HmNetParts: index 3 is checked for the place, 6 for life, 7 for the
        // floor. The length test comes first, so a short or error reply fails the check instead of
        // throwing on the index.
        Ac(iw.Length > 7 && iw[3] == "lobby" && iw[6] == "alive" && iw[7] != "nofloor",
            "B woke on a floor in the lobby: " + r);
        Line("  B graves: " + HmGraves(b));
        if (ra != null) Line("  record: " + ra.Diagnose());
        // Saves a screenshot at Out plus ".wake.png" and asks B for its own with "shot wake". B's
        // reply is thrown away.
        global::UnityEngine.ScreenCapture.CaptureScreenshot(Out + ".wake.png");
        yield return HmNetCmd("shot wake", _ => { }, 10f);
        // After 50 s both players are checked again. A also needs a 6 m ray cast down from a metre
        // above its feet to hit SolidMask, ignoring triggers, so solid floor must lie within about
        // 5 m below the feet.
        yield return W(50f);
        yield return HmNetCmd("state", x => r = x, 30f);
        iw = HmNetParts(r);
        p = Player.m_localPlayer;
        ra = Encounters.HallMaps.HallMapRun.Mine;
        Ac(ra != null && ra.InLobby(p.transform.position)
            && Physics.Raycast(p.transform.position + Vector3.up, Vector3.down, 6f,
                Encounters.HallMaps.HallMapRun.SolidMask, QueryTriggerInteraction.Ignore),
            $"A still stands on the lobby's floor past 50 s: {p.transform.position:0}");
        Ac(iw.Length > 7 && iw[3] == "lobby" && iw[6] == "alive" && iw[7] != "nofloor",
            "B still stands on the lobby's floor past 50 s: " + r);
        // B's own grave, next to B, is in the lobby — not in the world
        yield return HmNetCmd("grave", x => r = x, 10f);
        // Grave replies are pipe-delimited, so the place is matched with its separators on both
        // sides.
        Ac(r.Contains("|lobby|"), "B's grave stands in the lobby: " + r);
        Line("  B graves: " + HmGraves(b));
        if (ra != null) Line("  record: " + ra.Diagnose());
        if (ra != null)
        {
            string ag = HmNetGrave(p);
            Ac(ag.Contains("|lobby|"), "A's grave stands in the lobby: " + ag);
        }
        // B goes out the way the lobby offers — the world door — and back
        // in through A's gate, the instrument's own leave and enter
        yield return HmNetCmd("leave", x => r = x, 70f);
        iw = HmNetParts(r);
        Ac(iw.Length > 3 && iw[3] == "world", "B went out through the lobby's way out: " + r);
        yield return W(4f);
        yield return HmNetCmd($"enter {gateId.UserID} {gateId.ID}", x => r = x, 70f);
        iw = HmNetParts(r);
        Ac(iw.Length > 3 && iw[3] == "lobby", "B came back through the gate, into the lobby: " + r);
        yield return W(4f);
        yield return HmNetCmd("grave", x => r = x, 10f);
        // After the round trip the grave must read both kinematic and lobby, in that order.
        Ac(r.Contains("|kinematic|lobby|"), "B's grave after B left and came back: " + r);
        Line("  B graves: " + HmGraves(b));
    }

    /// <summary>A grave left in the world follows its owner into the lobby
    /// and is held there; a grave in the air over the lobby hangs where it
    /// was put; a player far from the run's map is caught in the sky and
    /// taken out to the world, alive.</summary>
    private static IEnumerator HallWipe1109Step(Player p)
    {
        // ErrStart pairs with ErrStop in the finally. Resetting acBad makes the report count only
        // this step's failures.
        ErrStart();
        acBad = 0;
        Clear(p);
        p.SetGodMode(true);
        yield return ToArena(p);
        HmPurgeMine(p);
        // Declared outside the try so the finally can destroy whatever was spawned, even if the
        // step breaks off early or throws.
        Encounters.Halls.HallsGate gate = null;
        GameObject fallen = null, sky = null;
        try
        {
            var me = p.GetPlayerID();
            // a fresh gate ahead of the player
            Vector3 fwd = Fw(p);
            // The gate stands 8 m ahead, dropped onto solid ground when a height is found, and
            // turned to face the player.
            Vector3 gTry = p.transform.position + fwd * 8f;
            if (ZoneSystem.instance.GetSolidHeight(gTry, out float gh, 1000)) gTry.y = gh;
            gate = Encounters.Halls.HallsGate.SpawnAt(gTry, Quaternion.LookRotation(-fwd).eulerAngles.y);
            // The level is written to the ZDO before Setup. Random.Range with ints excludes 99999,
            // so the name ends in 0 to 99998.
            gate.GetComponent<ZNetView>().GetZDO().Set("pt.enc.lvl", 220);
            gate.Setup(Encounters.Halls.Theme.Forest, 0, "wipe" + Random.Range(0, 99999));
            // the fallen grave, beside its owner, its spawn point set high above
            var tomb = ZNetScene.instance.GetPrefab("Player_tombstone");
            // The grave stands 3 m ahead, half a metre above the ground.
            Vector3 ft = p.transform.position + fwd * 3f;
            if (ZoneSystem.instance.GetSolidHeight(ft, out float fh, 1000)) ft.y = fh + 0.5f;
            fallen = Object.Instantiate(tomb, ft, Quaternion.identity);
            fallen.GetComponent<TombStone>().Setup(p.GetPlayerName(), me);
            var fz = fallen.GetComponent<ZNetView>().GetZDO();
            // The spawn point is raised to 4400. The check after entering needs the grave's ZDO
            // above 3000 and inside the lobby.
            fz.Set(ZDOVars.s_spawnPoint, new Vector3(ft.x, 4400, ft.z));
            fallen.GetComponent<Container>().GetInventory()
                .AddItem(ObjectDB.instance.GetItemPrefab("Wood"), 3);
            yield return W(1f);
            // After entering, waits up to 40 s until the run exists, the player is in its lobby
            // and not teleporting.
            Encounters.Halls.HallsGate.Enter(gate, p, true);
            yield return Until(() =>
                Encounters.HallMaps.HallMapRun.Mine != null
                && Encounters.HallMaps.HallMapRun.Mine.InLobby(Player.m_localPlayer.transform.position)
                && !Player.m_localPlayer.IsTeleporting(), 40f);
            yield return W(2f);
            var run = Encounters.HallMaps.HallMapRun.Mine;
            if (run == null) { Ac(false, "no lobby behind the gate"); yield break; }
            Ac(fz != null && fz.IsValid() && fz.GetPosition().y > 3000f && run.InLobby(fz.GetPosition()),
                $"the fallen grave came back with its owner: {fz?.GetPosition():0.0} (lobby {run.LobbySpawnWorld:0})");
            // The ZDO can exist before its instance does, so the instance is looked up only after
            // up to 8 s of waiting.
            yield return Until(() => ZNetScene.instance.FindInstance(fz) != null, 8f);
            var tomb2 = ZNetScene.instance.FindInstance(fz);
            var stand = tomb2 != null ? tomb2.GetComponent<Rigidbody>() : null;
            Ac(stand != null && stand.isKinematic,
                "the returned grave's instance is held: " + (stand != null ? stand.isKinematic.ToString() : "no instance"));
            // a grave in the sky, in the band over this floor
            Vector3 midair = run.World(Encounters.HallMaps.HallMapPlan.Lobby + new Vector3(0f, 25f, -30f));
            sky = Object.Instantiate(tomb, midair, Quaternion.identity);
            // Owner id me + 999 makes this grave belong to an id other than the player's.
            sky.GetComponent<TombStone>().Setup(p.GetPlayerName(), me + 999);
            sky.GetComponent<Container>().GetInventory()
                .AddItem(ObjectDB.instance.GetItemPrefab("Wood"), 1);
            yield return W(5f);
            // After 5 s the grave must still be within half a metre of the height it was put at.
            Ac(sky != null && Mathf.Abs(sky.transform.position.y - midair.y) < 0.5f,
                "a grave in the band hangs where it was put, no floor under it: "
                    + (sky != null ? (sky.transform.position.y - midair.y).ToString("0.00") : "gone") + " m");
            // a destroy must follow a claim of ownership
            if (sky != null && sky.GetComponent<ZNetView>().IsValid())
            {
                // Cleared to null after the destroy so the finally does not try it again.
                sky.GetComponent<ZNetView>().ClaimOwnership();
                ZNetScene.instance.Destroy(sky);
                sky = null;
            }
            if (fallen != null) fallen.GetComponent<Container>().GetInventory().NrOfItems();
            if (fallen != null && fallen.GetComponent<ZNetView>().IsValid())
            {
                fallen.GetComponent<ZNetView>().ClaimOwnership();
                ZNetScene.instance.Destroy(fallen);
                fallen = null;
            }
            // far from the map, up in the sky: the guard holds the player,
            // then takes them out to the world
            Move(Player.m_localPlayer, run.Root + new Vector3(2500f, 0f, 0f));
            float y0 = Player.m_localPlayer.transform.position.y;
            // Cleared first, so any non-empty value read afterwards comes from this move.
            Encounters.HallMaps.HallMapRunDeath.LoginLast = "";
            yield return W(0.8f);
            float yFast = Player.m_localPlayer.transform.position.y;
            // After 0.8 s the guard must be holding the player or have logged, and height must
            // have changed by less than 3 m.
            Ac(Encounters.HallMaps.HallMapRunDeath.Holding
                || Encounters.HallMaps.HallMapRunDeath.LoginLast.Length > 0,
                "the guard caught the player in the sky");
            Ac(Mathf.Abs(yFast - y0) < 3f, $"held, not falling: {yFast - y0:0.0} m");
            // Waits up to 40 s for the log, a height below 3000 and no teleport, then settles 3 s
            // before the last check.
            yield return Until(() =>
                Encounters.HallMaps.HallMapRunDeath.LoginLast.Length > 0
                && Player.m_localPlayer.transform.position.y < 3000f
                && !Player.m_localPlayer.IsTeleporting(), 40f);
            yield return W(3f);
            var v = Player.m_localPlayer.transform.position;
            Ac(v.y < 3000f && !Player.m_localPlayer.IsDead(),
                $"no run here any more: taken out to the world, alive: {v:0} («{Encounters.HallMaps.HallMapRunDeath.LoginLast}»)");
        }
        finally
        {
            // Only objects still spawned and valid are removed here; those already destroyed above
            // were set to null.
            if (fallen != null && fallen.GetComponent<ZNetView>().IsValid()) ZNetScene.instance.Destroy(fallen);
            if (sky != null && sky.GetComponent<ZNetView>().IsValid()) ZNetScene.instance.Destroy(sky);
            if (gate != null && (gate.GetComponent<ZNetView>()?.IsValid() == true))
                ZNetScene.instance.Destroy(gate.gameObject);
            var q = Player.m_localPlayer;
            // A player still above 3000 when the step ends is sent back one metre above the arena,
            // if an arena is known.
            if (q != null && arena.HasValue && q.transform.position.y > 3000f)
                q.TeleportTo(arena.Value + Vector3.up, Quaternion.identity, true);
            HmCleanup();
            Line($"  hallwipe1109: {(acBad == 0 ? "OK" : acBad + " problem(s)")}; errors: {ErrStop()}");
        }
    }

    /// <summary>
    /// Counts entries of the given kind in CreatedTargets.All, skipping nulls; an empty list gives
    /// zero.
    /// </summary>
    private static int CreatedOf(CreatedKind k)
        => CreatedTargets.All.Count(c => c != null && c.Kind == k);

    private static IEnumerator HBoss1106Step(Player p)
    {
        ErrStart();
        exBad = 0;
        Clear(p);
        // Rows is emptied before and after, so no leftover mods shape the runs.
        Rows(Array.Empty<Mod>());
        p.SetGodMode(true);
        yield return ToArena(p);
        // The words the run understands, and no others.
        var bad = Encounters.HallMaps.HallBossCommand.Run(p, new[] { "nonsense" }, _ => { });
        Line("    " + bad);
        Ex(bad.Contains("bosses:"), "a bad word lists the choices");
        // Each pick's first word is a biome. It is compared, lower-cased, with the arena biome.
        // The third pick adds a boss name and a number.
        foreach (var pick in new[] { new[] { "forest", "mountain" }, new[] { "mist", "brenna" }, new[] { "ash", "eikthyr", "30" } })
        {
            string done = null;
            string msg2 = Encounters.HallMaps.HallBossCommand.Run(p, pick, x => done = x);
            Line("    " + msg2);
            // done is set only by the command's callback. A null after 150 s is reported as a
            // timeout.
            yield return Until(() => done != null, 150f);
            var run2 = Encounters.HallMaps.HallMapRun.Mine;
            // The boss is the mob at the plan's boss index whose ZDO reads role 2; a missing key
            // reads 0.
            Character boss2 = run2?.Mobs(run2.Plan.BossIndex).FirstOrDefault(c => c.m_nview.GetZDO().GetInt("pt.hmap.role", 0) == 2);
            // Passes only on the exact callback text, a boss found, the player inside the arena,
            // and the arena biome matching the pick.
            Ex(done == "the boss is awake" && boss2 != null && run2.Plan.InArena(run2.Local(p.transform.position))
               && run2.Plan.ArenaBiome.ToString().ToLowerInvariant() == pick[0],
               $"{string.Join(" ", pick)}: {done ?? "timeout"}, boss {(boss2 != null ? Utils.GetPrefabName(boss2.gameObject) : AgNone)}, arena {(run2 != null ? run2.Plan.ArenaBiome.ToString() : "-")}, in arena {run2 != null && run2.Plan.InArena(run2.Local(p.transform.position))}");
            if (boss2 != null) yield return W(1f);
        }
        Clear(p);
        Rows(Array.Empty<Mod>());
        Line($"  hboss1106: {(exBad == 0 ? "OK" : exBad + " FAIL(s)")}; errors: {ErrStop()}");
    }

    /// <summary>The road to a node, as the player walks it: out from a root
    /// of the tree, along the drawn rows, to and including the target.</summary>
    private static List<string> RoadTo(string target)
    {
        // Breadth-first search from every root. parent doubles as the visited set, and a root's
        // null parent ends the walk back. Example: root R linked to A, A linked to T gives T→A,
        // A→R, R→null, so the road is [R, A, T]. A target never reached returns an empty list; a
        // root target returns just itself.
        var parent = new Dictionary<string, string>();
        var queue = new Queue<string>();
        foreach (var root in CraftTree.Nodes.Values.Where(n => n.Size == NodeSize.Root))
        {
            queue.Enqueue(root.Id);
            parent[root.Id] = null;
        }
        // Stops as soon as the target has a parent, so the road found is a shortest one in links.
        while (queue.Count > 0 && !parent.ContainsKey(target))
        {
            var id = queue.Dequeue();
            // A mastery ends a road: nothing walks through it.
            if (CraftTree.Nodes[id].Size == NodeSize.Mastery) continue;
            foreach (var l in CraftTree.Links)
            {
                // Each link is read both ways, so the tree is walked as undirected.
                var next = l.Key == id ? l.Value : l.Value == id ? l.Key : null;
                if (next == null || parent.ContainsKey(next) || !CraftTree.Nodes.ContainsKey(next)) continue;
                parent[next] = id;
                queue.Enqueue(next);
            }
        }
        var road = new List<string>();
        if (!parent.ContainsKey(target)) return road;
        for (string at = target; at != null; at = parent[at]) road.Insert(0, at);
        return road;
    }

    /// <summary>The Head Hunter's four routes in a built craft tree, and the
    /// trophies behind them: extra fragments, a spared offering, item
    /// quantity and rarity from kills, and Rare Sight.</summary>
    private static IEnumerator HHunter1106Step(Player p)
    {
        ErrStart();
        exBad = 0;
        Clear(p);
        Rows(Array.Empty<Mod>());
        p.SetGodMode(true);
        yield return ToArena(p);
        Line($"    craft tree: {CraftTree.Source}, {CraftTree.Nodes.Count} nodes");
        // The current player's craft progress is changed in place: taken nodes and choices are
        // wiped and the level is set to 300 before any taking.
        var pr = Progress.Current;
        var cp = pr.Craft;
        cp.Taken.Clear();
        cp.Choice.Clear();
        cp.SetLevel(300);
        // His four trails stand in the built tree, and walking the road to
        // each one takes every node along it.
        foreach (var (node, route) in new[] { ("own892", "fragment"), ("own471", "spared"), ("own1253", "quantity"), ("own276", "rarity") })
        {
            // Each target must exist and sit in a chunk whose name contains road3. The message
            // stays null-safe when the node is missing.
            Ex(CraftTree.Nodes.TryGetValue(node, out var cn) && (cn.Chunk ?? "").Contains("road3"),
               $"{route}: {node} stands in the Head Hunter's tree, {(cn != null ? cn.Name : AgNone)}, area {cn?.Chunk}");
            var road = RoadTo(node);
            int refused = 0;
            string first = null;
            foreach (var id in road)
            {
                var step = CraftTree.Nodes[id];
                // Size-None nodes, entry nodes and nodes already taken are skipped, so shared
                // stretches of road are taken once.
                if (step.Size == NodeSize.None || step.Entry || cp.Taken.Contains(id)) continue;
                // The node's branch is opened, then the node is taken.
                if (!string.IsNullOrEmpty(step.Chunk)) cp.Opened.Add(step.Chunk);
                // Tries Take, then TakeWith with 0. A node that is in Taken after either attempt
                // still counts as done. refused counts the rest, and first keeps the earliest
                // refused id.
                if (!cp.Take(id) && !cp.TakeWith(id, 0) && !cp.Taken.Contains(id)) { refused++; first ??= id; }
            }
            Ex(road.Count > 0 && refused == 0 && cp.Taken.Contains(node),
                $"{route}: taken along a road of {road.Count} nodes, {refused} refused {first}");
        }
        // BuyOption is tried first; Choose runs only when it returns false.
        bool chose = cp.BuyOption("own892", 0) || cp.Choose("own892", 0);
        Line($"    Rare Sight chosen {chose}, option {cp.ChoiceOf("own892")}");
        // Stats are recomputed once after every node is taken, then read after a short pause.
        pr.RecomputeStats();
        yield return W(0.3f);
        var s = pr.Stats;
        float extra = s.Get(Stat.ExtraChance, Subjects.Of(Subject.BossFragment).Slotted());
        float saveChance = BossFragments.SaveChance(s);
        float prog = s.Get(Stat.ItemQuantityPct);
        float prog2 = s.Get(Stat.ItemRarityPct);
        // Thresholds: 0.05 for extra fragments, the spared offering and quantity; 0.10 for rarity.
        Ex(extra >= 0.05f, "extra fragment row works: " + extra);
        Ex(saveChance >= 0.05f, "spared offering row works: " + saveChance);
        Ex(prog >= 0.05f, "item quantity from kills works: " + prog);
        Ex(prog2 >= 0.10f, "item rarity from kills works: " + prog2);
        Ex(s.Has(Stat.RareSight), "Rare Sight comes from his mastery");
        // The trail undone, the two rows set on their own: a refund and an
        // extra chance, both on boss fragments.
        cp.Taken.Clear();
        cp.Choice.Clear();
        pr.RecomputeStats();
        // Both rows are flat and limited to boss fragments: a refund chance of LumShare and an
        // extra chance of 1.
        Rows(new[]
        {
            new Mod(Stat.RefundChance, LumShare, false) { Form = Form.Flat, Overs = new[] { Subject.BossFragment } },
            new Mod(Stat.ExtraChance, 1f, false) { Form = Form.Flat, Overs = new[] { Subject.BossFragment } },
        });
        yield return W(0.4f);
        // A picked egg, counted in the bag and on the ground.
        var inv = p.GetInventory();
        inv.RemoveAll();
        Vector3 spot = p.transform.position + p.transform.forward * 1.5f;
        var rfab = ZNetScene.instance.GetPrefab("Pickable_DragonEgg");
        var gathered = Object.Instantiate(rfab, spot, Quaternion.identity);
        var egg = gathered.GetComponent<Pickable>();
        yield return W(0.6f);
        egg.Interact(p, false, false);
        yield return W(1.5f);
        // Eggs are counted in the bag and as drops within 6 m of the spot. A total of 2 or more
        // means an extra arrived.
        int got = inv.CountItems("$item_dragonegg", -1, true)
            + Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None)
                .Where(d => d != null && d.m_itemData.m_shared.m_name == "$item_dragonegg" && Vector3.Distance(d.transform.position, spot) < 6f)
                .Sum(d => d.m_itemData.m_stack);
        Ex(got >= 2, "a picked egg brings an extra one: " + got);
        // Every dragon-egg drop in the scene is removed, not only those near the spot.
        foreach (var d in Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None)
            .Where(d => d != null && d.m_itemData.m_shared.m_name == "$item_dragonegg"))
            ZNetScene.instance.Destroy(d.gameObject);
        // A kill, through the game's own drop list: the extra row brings a
        // second bone.
        var mob = Object.Instantiate(ZNetScene.instance.GetPrefab("Greyling"), p.transform.position + p.transform.forward * 3f, Quaternion.identity).GetComponent<Character>();
        yield return W(0.6f);
        var drops = mob.GetComponent<CharacterDrop>();
        var bone2 = ObjectDB.instance.GetItemPrefab("WitheredBone");
        // The drop list is replaced by one bone at chance 1 with no level multiplier, so anything
        // above one bone comes from the extra row.
        drops.m_drops = new List<CharacterDrop.Drop> { new() { m_prefab = bone2, m_amountMin = 1, m_amountMax = 1, m_chance = 1f, m_levelMultiplier = false }};
        // A last hit with the player as attacker is set before the drop list is generated.
        mob.m_lastHit = new HitData { m_damage = new HitData.DamageTypes { m_damage = 1f } };
        mob.m_lastHit.SetAttacker(p);
        int brought = drops.GenerateDropList().Where(k => k.Key == bone2).Sum(k => k.Value);
        ZNetScene.instance.Destroy(mob.gameObject);
        Ex(brought >= 2, "a fragment dropped by a kill comes with an extra one: " + brought);
        // The altar's toll, at its cap of thirty percent.
        var bowlGo = new GameObject("PT_TestBowl");
        // The object is made inactive before the component is added, so Unity does not run the
        // bowl's Awake. Its fields are filled by hand below.
        bowlGo.SetActive(false);
        var bowl = bowlGo.AddComponent<OfferingBowl>();
        var boss = ObjectDB.instance.GetItemPrefab("DragonEgg").GetComponent<ItemDrop>();
        bowl.m_bossItem = boss;
        bowl.m_bossItems = 1;
        bowl.m_usedAltarText = "x";
        bowl.m_fuelAddedEffects = new EffectList();
        var give = boss.m_itemData.Clone();
        bowl.m_usedSpawnItem = give;
        bowl.m_interactUser = p;
        inv.RemoveAll();
        var offering = boss.m_itemData.Clone();
        offering.m_dropPrefab = boss.gameObject;
        offering.m_stack = 1;
        _ = boss.m_itemData.m_shared.m_maxStackSize;
        // The private RPC is reached through reflection and invoked with sender 0.
        var spare = AccessTools.Method(typeof(OfferingBowl), "RPC_RemoveBossSpawnInventoryItems");
        int saved = 0;
        // 200 trials. The bag gets an egg whenever it has none, and a trial counts as spared when
        // the egg count is unchanged. The accepted 35 to 90 spared is 17.5 % to 45 %, around the
        // 60 expected at the 30 % cap.
        for (int a = 0; a < 200; a++)
        {
            if (inv.CountItems("$item_dragonegg", -1, true) == 0) inv.AddItem("DragonEgg", 1, 1, 0, 0, "", false, false);
            int before = inv.CountItems("$item_dragonegg", -1, true);
            spare.Invoke(bowl, new object[] { 0L });
            if (inv.CountItems("$item_dragonegg", -1, true) == before) saved++;
        }
        Ex(saved >= 35 && saved <= 90, $"the altar spared {saved} of 200 offerings (cap 30%)");
        Object.Destroy(bowlGo);
        inv.RemoveAll();
        // The wanderer's own spawn, and his pin on the map.
        Rows(Array.Empty<Mod>());
        // Rows are emptied first. After the command, a 2.5 s pause lets the wanderer appear before
        // his record and pin are read.
        var said = Encounters.MerchantCommands.Wanderer(p);
        Line("    " + said);
        yield return W(2.5f);
        var w = Encounters.WandererDirector.Read();
        Ex(w != null && Encounters.Pins.Has(w.Id, out var here), "the wanderer has his mark on the map: " + (w != null ? w.Id : "no wanderer"));
        // The pin also needs an icon registered under map:enc-wanderer.
        Ex(PassiveTree.UI.IconRegistry.Maybe("map:enc-wanderer") != null, "his mark has its icon");
        Clear(p);
        Rows(Array.Empty<Mod>());
        Line($"  hhunter1106: {(exBad == 0 ? "OK" : exBad + " FAIL(s)")}; errors: {ErrStop()}");
    }
}
