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
}
