/*
 * Runs a self-test coroutine that dies inside a hall-map run with every permadeath setting
 * switched on, and records each outcome through Ac checks. It saves the rule values, the
 * experience-loss setting and the world key, turns all of them on, launches a map, enters its
 * lobby and registers a second party member. It then kills the player and checks the respawn spot,
 * level, experience, grave, run status, refused entry, relocation from the grid, loss and return
 * of reach, leaving and coming back, and run failure. The finally block restores every saved
 * value, clears the test flags, cleans up and prints a summary built from acBad.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using PassiveTree.Encounters.HallMaps;
using PassiveTree.Encounters.Halls;
using UnityEngine;

namespace PassiveTree;

public static partial class SelfTest
{

    /// <summary>
    ///     A fall inside a hall run with every permadeath rule on: the player
    ///     wakes in the lobby without loss, the grave stays in the lobby, the
    ///     fallen are refused the way in, and the run fails once the whole
    ///     party is dead.
    /// </summary>
    private static IEnumerator HallFall1107Step(Player p)
    {
        ErrStart();
        // Reset so the closing summary counts only the checks that failed in this step.
        acBad = 0;
        Clear(p);
        p.SetGodMode(true);
        yield return ToArena(p);
        HmPurgeMine(p);

        var rules = new[]
            {
                Permadeath.Enabled, Permadeath.WipeItems, Permadeath.WipeCombat,
                Permadeath.WipeCraft, Permadeath.SecondChance
            };
        // Snapshot taken in the same order as rules, so the finally block can restore each rule by
        // index.
        var was = rules.Select(r => r.Value).ToArray();
        var lossWas = Plugin.DeathXpLossPct.Value;
        // Remembered so the finally block removes the key only when this step was the one that
        // added it.
        var keyWas = ZoneSystem.instance.GetGlobalKey(GlobalKeys.DeathDeleteItems);

        System.ValueTuple<bool, string, int> launched;
        Vector3 at;
        Player np;
        GameObject dagger;
        try
        {
            // Every permadeath rule on, a fall that costs experience, and
            // the world key set; all restored in the finally block.
            foreach (var r in rules) DifficultyAdmin.Set(r, true);
            Plugin.DeathXpLossPct.Value = 0.5f;
            ZoneSystem.instance.SetGlobalKey(GlobalKeys.DeathDeleteItems);
            yield return W(1f);
            var pr = Progress.Current;
            pr.Level = 12;
            // Experience sits at 60% of the next level, so any charge on death would move it away
            // from xp0 by more than the 0.01 allowed below.
            pr.Xp = pr.XpToNext * 0.6f;
            var xp0 = pr.Xp;
            // Clears any stored mercy entry so the later MercyLeft check starts from a known
            // state.
            p.m_customData.Remove("pov.perma.mercy");
            Ac(Permadeath.Combat && Permadeath.Items && Permadeath.Mercy && ZoneSystem.instance
                   .GetGlobalKey(GlobalKeys.DeathDeleteItems),
                "permadeath on, every rule, the world deletes items on death");

            var map = HmDeepMap();
            hmTestMaps.Add(map.Id);
            var me = p.GetPlayerID();
            // An invented second member, offset from the player's own id, so the run still has
            // someone living after the fall.
            var mate = me + 7777L;
            launched = HmLaunch(map, me);
            Ac(launched.Item1, "the deep map launched: " + launched.Item2);

            HallMapRun run = null;
            yield return HmEnterLobby(p, map, got => run = got);
            if (run == null)
            {
                Ac(false, "no instance");
                yield break;
            }

            // The party is written as comma-separated ids; for id 42 this gives "42,7819".
            run.Z.Set("hm.party", $"{me},{mate}");
            // Waits up to 60 s until the door reports state 2 and the grid has been built.
            yield return Until(() => run.Door == 2 && run.gridBuilt, 60f);

            Move(Player.m_localPlayer, run.World(run.Plan.ArenaAt + new Vector3(0, 0.5f, SweepRadius)));
            yield return W(4f);

            at = run.LobbySpawnWorld;
            // The check demands more than 300 m between the record and the lobby spawn.
            var beat = HallsRooms.Flat(HallMapDemo.FindRecord(map.Id).GetPosition(), at);
            Ac(beat > 300f,
                $"the record stands with the player, {beat:0} m from the lobby (the game's reach is 4 zones)");

            // ---- the fall: carrying wood, the player takes a lethal hit
            //      and waits to respawn ----
            LetDie = true;
            np = Player.m_localPlayer;
            np.SetGodMode(false);
            dagger = ObjectDB.instance.GetItemPrefab("Wood");
            ((Humanoid)np).GetInventory().AddItem(dagger, 5);
            // With god mode off, a hit of ten million damage is meant to kill outright.
            np.Damage(new HitData { m_damage = { m_damage = 10_000_000 }, m_point = np.transform.position });
            // First waits up to 5 s for the death, then up to 70 s for a living local player who
            // is no longer teleporting.
            yield return Until(() => Player.m_localPlayer == null || Player.m_localPlayer.IsDead(), 5f);
            yield return Until(() => Player.m_localPlayer != null && !Player.m_localPlayer.IsDead() &&
                                     !Player.m_localPlayer.IsTeleporting(), 70f);
            LetDie = false;
            yield return W(3f);

            // The local player is re-read after the respawn and god mode goes back on for the rest
            // of the checks.
            p = Player.m_localPlayer;
            p.SetGodMode(true);
            // The run is fetched again from Mine rather than reusing the reference held before the
            // death.
            run = HallMapRun.Mine;
            Ac(run != null && run.InLobby(p.transform.position),
                $"woke in the lobby of these halls, not at the bed: {p.transform.position:0}");
            if (run == null) yield break;

            Ac(Permadeath.LastDeath == "halls" && Permadeath.MercyLeft(p) <= 0f,
                $"no permadeath: {Permadeath.LastDeath}, the right to a mistake unspent ({Permadeath.MercyLeft(p):0} s)");
            Ac(Progress.Current.Level == 12 &&
               Mathf.Abs(Progress.Current.Xp - xp0) < 0.01f,
                $"no loss: level {Progress.Current.Level}, experience {Progress.Current.Xp:0.0} of {xp0:0.0}");

            yield return W(3f);

            // ---- the grave lies in the lobby with what was carried ----
            var grave = UnityEngine.Object.FindObjectsByType<TombStone>(FindObjectsSortMode.None)
                .Where(t => t.GetComponent<ZNetView>()?.IsValid() == true &&
                            t.GetComponent<ZNetView>().GetZDO().GetLong(ZDOVars.s_owner) == me &&
                            run.InLobby(t.transform.position)).OrderByDescending(t =>
                    t.GetComponent<Container>().GetInventory().CountItems("$item_wood"))
                .FirstOrDefault();
            // Adds up every stack whose drop prefab is named Wood; two stacks of 3 and 2 give 5,
            // which passes the check.
            var woodThere = grave != null
                ? grave.GetComponent<Container>().GetInventory().GetAllItems()
                    .Where(i => i.m_dropPrefab != null && i.m_dropPrefab.name == "Wood")
                    .Sum(i => i.m_stack)
                : 0;
            Ac(grave != null && woodThere == 5,
                $"the grave lies in the lobby with what was carried, the world's item rule stands aside: {woodThere} wood");

            Ac(run.Status == 3 && run.Dead.Contains(me) && run.Living.Contains(mate),
                $"the run goes on for the fellow: status {run.Status}, living {run.Living.Count}");

            // The way in refuses the fallen.
            var said = "";
            // HmAskEnter returns the entry reply through the callback, so said holds whatever the
            // way in answered.
            yield return HmAskEnter(run, s => said = s);
            Ac(said == "no fallen" && HallMapUI.Message("fallen").Length > 0,
                $"the way in refuses: «{said}», «{HallMapUI.Message("fallen")}»; the portal reads «{HallMapUI.PortalState(run)}»");

            // ---- a fallen player moved into the grid is put back in the lobby ----
            Move(Player.m_localPlayer,
                run.World(run.Plan.Entry.At + new Vector3(0, 0.5f, -6)));
            yield return W(1.2f);
            yield return Until(() => run.InLobby(Player.m_localPlayer.transform.position), 6f);
            Ac(run.InLobby(Player.m_localPlayer.transform.position),
                "one who slipped in during the fight is put back in the lobby");

            // The same after a victory.
            run.Z.Set("hm.status", 4);
            // Marks the grid as seen 120 s ahead of now, together with the status-4 victory state
            // set above.
            run.SetT("hm.gridseen", HallMapRun.Now + 120);
            yield return HmAskEnter(run, s => said = s);
            Ac(said == "no fallen",
                "after a victory the way in still refuses the fallen: " + said);
            Move(Player.m_localPlayer,
                run.World(run.Plan.Entry.At + new Vector3(0, 0.5f, -6)));
            yield return W(1.2f);
            yield return Until(() => run.InLobby(Player.m_localPlayer.transform.position), 6f);
            Ac(run.InLobby(Player.m_localPlayer.transform.position),
                "and the open door leads the fallen nowhere");
            // Status goes back to 3 so the checks that follow run against an ongoing run again.
            run.Z.Set("hm.status", 3);
            yield return W(0.5f);

            // The record moved out of reach: the player is held in place.
            var rec = HallMapDemo.FindRecord(map.Id);
            // With NoReach set, moving the record 2500 m from the root should drop the run, and
            // Mine is expected to become null within 8 s.
            HallMapRun.NoReach = true;
            var y0 = Player.m_localPlayer.transform.position.y;
            rec.SetPosition(run.Root + new Vector3(2500, 0, 0));
            // Cleared so the later waits on LoginLast react only to a new message.
            HallMapRunDeath.LoginLast = "";
            yield return Until(() => HallMapRun.Mine == null, 8f);
            yield return W(3f);
            // Passes only if the run is gone and the player's height has changed by less than 1.5
            // m.
            Ac(HallMapRun.Mine == null &&
               Mathf.Abs(Player.m_localPlayer.transform.position.y - y0) < 1.5f,
                $"the record went out of reach: the player is held, not dropped ({Player.m_localPlayer.transform.position.y - y0:0.0} m)");

            // Back in reach, the login puts the player back in the lobby.
            HallMapRun.NoReach = false;
            // Waits up to 12 s until the run is back and a login message has been written.
            yield return Until(() => HallMapRun.Mine != null && HallMapRunDeath.LoginLast.Length > 0, 12f);
            yield return W(1f);
            run = HallMapRun.Mine;
            var lobbyAgain = Player.m_localPlayer.transform.position;
            // The record must be back within 200 m of the player's lobby position.
            Ac(run != null && run.InLobby(lobbyAgain) &&
               HallsRooms.Flat(rec.GetPosition(), lobbyAgain) < 200f,
                $"the server brought it back, the lobby stands again: «{HallMapRunDeath.LoginLast}», record {HallsRooms.Flat(rec.GetPosition(), lobbyAgain):0} m away");
            if (run == null) yield break;

            Move(Player.m_localPlayer,
                run.World(run.Plan.Entry.At + new Vector3(0, 0.5f, -6)));
            HallMapRunDeath.LoginLast = "";
            // Calls Hold directly on a player placed in the grid to act as a login inside it; the
            // result is read back through LoginLast.
            HallMapRunDeath.Hold(Player.m_localPlayer);
            yield return Until(() => HallMapRunDeath.LoginLast.Length > 0, 8f);
            yield return W(1f);
            Ac(run.InLobby(Player.m_localPlayer.transform.position),
                $"a fallen who logs in inside the grid lands in the lobby: «{HallMapRunDeath.LoginLast}»");

            // ---- the way out leads to the world ----
            HallMapUse.Leave(run, Player.m_localPlayer);
            // A height below 3000 is taken as being back in the world; the timeout reuses
            // SweepRadius.
            yield return Until(() => Player.m_localPlayer.transform.position.y < 3000f &&
                                     !Player.m_localPlayer.IsTeleporting(), SweepRadius);
            yield return W(3);
            Ac(Player.m_localPlayer.transform.position.y < 3000f, "the way out leads to the world");

            // Back into the lobby: the grave is still on its floor.
            yield return HmEnterLobby(Player.m_localPlayer, map, got => run = got);
            if (run == null)
            {
                Ac(false, "no way back to the lobby");
                yield break;
            }

            yield return W(5f);
            // Looks up the player's grave by owner alone, then checks that it is in the lobby and
            // within 3 m of the root's height.
            grave = UnityEngine.Object.FindObjectsByType<TombStone>(FindObjectsSortMode.None)
                .FirstOrDefault(t =>
                    t.GetComponent<ZNetView>()?.IsValid() == true &&
                    t.GetComponent<ZNetView>().GetZDO().GetLong(ZDOVars.s_owner) == me);
            Ac(grave != null && run.InLobby(grave.transform.position) &&
               Mathf.Abs(grave.transform.position.y - run.Root.y) < 3f,
                $"the grave waits on the lobby's floor: {(grave != null ? run.Local(grave.transform.position).ToString("0.0") : "none")}");

            // ---- every member dead: the run fails; the grave is removed ----
            run.Z.Set("hm.dead", $"{me},{mate}");
            yield return Until(() => run.Status == 5, 4f);
            Ac(run.Status == 5,
                $"the last member fell: the run failed (status {run.Status})");
            if (grave != null)
            {
                var zid = grave.GetComponent<ZNetView>();
                if (zid != null && zid.IsValid())
                {
                    // Ownership is claimed before Destroy so that this client is the one allowed
                    // to remove the grave object.
                    zid.ClaimOwnership();
                    ZNetScene.instance.Destroy(grave.gameObject);
                }
            }
        }
        finally
        {
            LetDie = false;
            HallMapRun.NoReach = false;
            // Each rule gets back the value saved at the same index in was.
            for (var i = 0; i < rules.Length; i++) DifficultyAdmin.Set(rules[i], was[i]);
            Plugin.DeathXpLossPct.Value = lossWas;
            if (!keyWas) ZoneSystem.instance.RemoveGlobalKey(GlobalKeys.DeathDeleteItems);
            var q = Player.m_localPlayer;
            if (q != null)
            {
                q.SetGodMode(true);
                q.m_customData.Remove("pov.perma.mercy");
                // A player still above 3000 is sent back to the saved arena position, unless that
                // position is null or zero.
                if (q.transform.position.y > 3000 && arena is { } pos && pos != Vector3.zero)
                    q.TeleportTo(pos + Vector3.up, Quaternion.identity, true);
            }

            HmCleanup();
            // Reports OK when no check failed, otherwise the count of failed checks, followed by
            // the errors collected since ErrStart.
            Line("  hmapfall1107: " + (acBad == 0 ? "OK" : acBad + " problem(s)") + "; errors: " + ErrStop());
        }
    }
}
