/*
 * A coroutine self-test that turns every harsh-death rule on, kills the local player inside a
 * dungeon run, and checks what survives. It saves each rule, the experience-loss share and the
 * world's item-deletion key, then restores them in the finally block however the run ends. Between
 * those, it sets the run's shared values directly (party, status, dead list, record position) and
 * waits with timeouts for the game to react. Each check goes through Ac, and the last line reports
 * the count kept in acBad together with the errors gathered since ErrStart.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using PassiveTree.Encounters.Halls;
using PassiveTree.Encounters.HallMaps;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        private static IEnumerator HallFall1107Step(Player p)
        {
            // acBad is zeroed here so the summary at the end counts only this step's failed
            // checks.
            ErrStart(); acBad = 0;
            Clear(p);
            p.SetGodMode(true);
            yield return ToArena(p);
            HmPurgeMine(p);

            var rules = new[]
            {
                Permadeath.Enabled, Permadeath.WipeItems, Permadeath.WipeCombat,
                Permadeath.WipeCraft, Permadeath.SecondChance,
            };
            // The old values are captured before anything changes, so the finally block can put
            // each rule back by index.
            var was = rules.Select(r => r.Value).ToArray();
            var lossWas = Plugin.DeathXpLossPct.Value;
            // Only whether the key was already set is kept, so the finally block removes it only
            // if this test added it.
            var keyWas = ZoneSystem.instance.GetGlobalKey(GlobalKeys.DeathDeleteItems);

            try
            {
                foreach (var r in rules) DifficultyAdmin.Set(r, true);
                Plugin.DeathXpLossPct.Value = 0.5f;
                ZoneSystem.instance.SetGlobalKey(GlobalKeys.DeathDeleteItems);
                yield return W(1f);

                // Progress the test can see: level, experience.
                var prog = Progress.Current;
                prog.Level = 12;
                // Experience is set to 60% of the next level (a 1000-point gap gives 600), so a
                // loss would show against xp0.
                prog.Xp = prog.XpToNext * 0.6f;
                var xp0 = prog.Xp;

                // Clearing the mercy entry first means the check after the death sees only what
                // this death left behind.
                p.m_customData.Remove("pov.perma.mercy");
                Ac(Permadeath.Combat && Permadeath.Items && Permadeath.Mercy &&
                   ZoneSystem.instance.GetGlobalKey(GlobalKeys.DeathDeleteItems),
                    "permadeath on, every rule, the world deletes items on death");

                var m = HmDeepMap();
                hmTestMaps.Add(m.Id);

                var me = p.GetPlayerID();
                // A second id in the party, alive until the dead list is overwritten near the end,
                // keeps the run going after the player falls.
                var mate = me + 7777L;

                var b = HmLaunch(m, me);
                Ac(b.Item1, "the deep map launched: " + b.Item2);
                HallMapRun run = null;
                yield return HmEnterLobby(p, m, x => run = x);
                if (run == null) { Ac(false, "no instance"); yield break; }

                // The party is stored as comma-separated ids, the same form later used for the
                // dead list.
                run.Z.Set("hm.party", me + "," + mate);
                // Waits up to 60 s for door state 2 and a built grid before moving the player into
                // the arena.
                yield return Until(() => run.Door == 2 && run.gridBuilt, 60f);
                Move(Player.m_localPlayer, run.World(run.Plan.ArenaAt + new Vector3(0, 0.5f, 40f)));
                yield return W(4);
                var book = run.LobbySpawnWorld;
                var recAt = HallMapDemo.FindRecord(m.Id).GetPosition();
                var recFlat = HallsRooms.Flat(recAt, book);
                // The record must stand far from the lobby, so the respawn can't be explained by
                // nearness to it.
                Ac(recFlat > 300f,
                    $"the record stands with the player, {recFlat:0} m from the lobby (the game's reach is 4 zones)");

                // LetDie is raised only around the deliberate death and lowered again once the
                // respawn has settled and in finally.
                LetDie = true;
                var fp = Player.m_localPlayer;
                fp.SetGodMode(false);
                var wood = ObjectDB.instance.GetItemPrefab("Wood");
                fp.GetInventory().AddItem(wood, 5);
                // Damage of 1e7 makes sure one hit kills despite armour or resistances.
                fp.Damage(new HitData { m_damage = { m_damage = 1e7f }, m_point = fp.transform.position });
                // The first wait ends on death or on the player object being gone, the second on a
                // live, non-teleporting player.
                yield return Until(() => Player.m_localPlayer == null || Player.m_localPlayer.IsDead(), 5f);
                yield return Until(() => Player.m_localPlayer != null && !Player.m_localPlayer.IsDead()
                    && !Player.m_localPlayer.IsTeleporting(), 70f);
                LetDie = false;
                yield return W(3);
                // After a respawn m_localPlayer can be a new object, so p is read again before
                // use.
                p = Player.m_localPlayer;
                p.SetGodMode(true);

                run = HallMapRun.Mine;
                Ac(run != null && run.InLobby(p.transform.position),
                    $"woke in the lobby of these halls, not at the bed: {p.transform.position:0}");
                if (run == null) { yield break; }
                Ac(Permadeath.LastDeath == "halls" && Permadeath.MercyLeft(p) <= 0f,
                    $"no permadeath: {Permadeath.LastDeath}, the right to a mistake unspent ({Permadeath.MercyLeft(p):0} s)");
                Ac(Progress.Current.Level == 12 && Mathf.Abs(Progress.Current.Xp - xp0) < 0.01f,
                    $"no loss: level {Progress.Current.Level}, experience {Progress.Current.Xp:0.0} of {xp0:0.0}");

                yield return W(3);
                // Only graves owned by this player and lying in the lobby count; ordering by wood
                // picks the one holding this death's items if several exist.
                var grave = UnityEngine.Object.FindObjectsByType<TombStone>(FindObjectsSortMode.None)
                    .Where(t => { var z = t.GetComponent<ZNetView>(); return z != null && z.IsValid()
                                                && z.GetZDO().GetLong(ZDOVars.s_owner) == me
                                                && run.InLobby(t.transform.position); })
                    .OrderByDescending(t => t.GetComponent<Container>().GetInventory().CountItems("$item_wood"))
                    .FirstOrDefault();
                // Stacks whose drop prefab is named Wood are summed, so 5 means all carried wood
                // reached the grave.
                var carried = grave != null
                    ? grave.GetComponent<Container>().GetInventory().GetAllItems()
                        .Where(i => i.m_dropPrefab != null && i.m_dropPrefab.name == "Wood").Sum(i => i.m_stack)
                    : 0;
                Ac(grave != null && carried == 5,
                    $"the grave lies in the lobby with what was carried, the world's item rule stands aside: {carried} wood");
                // The test expects status 3 while the fallen id sits in Dead and the mate in
                // Living.
                Ac(run.Status == 3 && run.Dead.Contains(me) && run.Living.Contains(mate),
                    $"the run goes on for the fellow: status {run.Status}, living {run.Living.Count}");

                var said = "";
                yield return HmAskEnter(run, s => said = s);
                Ac(said == "no fallen" && HallMapUI.Message("fallen").Length > 0,
                    "the way in refuses: «" + said + "», «" + HallMapUI.Message("fallen") + "»; the portal reads «" + HallMapUI.PortalState(run) + "»");
                // Moving the player just past the entry imitates slipping into the grid; the check
                // expects being returned to the lobby within 6 s.
                Move(Player.m_localPlayer, run.World(run.Plan.Entry.At + new Vector3(0, 0.5f, -6f)));
                yield return W(ArenaFlat);
                yield return Until(() => run.InLobby(Player.m_localPlayer.transform.position), 6f);
                Ac(run.InLobby(Player.m_localPlayer.transform.position),
                    $"one who slipped in during the fight is put back in the lobby");
                // Victory: the book opens, and even then the fallen one gets nowhere.
                run.Z.Set("hm.status", 4);
                run.SetT("hm.gridseen", HallMapRun.Now + 120);
                yield return HmAskEnter(run, s => said = s);
                Ac(said == "no fallen", "after a victory the way in still refuses the fallen: " + said);
                Move(Player.m_localPlayer, run.World(run.Plan.Entry.At + new Vector3(0, 0.5f, -6f)));
                yield return W(ArenaFlat);
                yield return Until(() => run.InLobby(Player.m_localPlayer.transform.position), 6f);
                Ac(run.InLobby(Player.m_localPlayer.transform.position), "and the open door leads the fallen nowhere");
                // Status is set back to 3 so later checks see a running run again.
                run.Z.Set("hm.status", 3);
                yield return W(0.5f);

                // The record moves out of reach: the player is held where he stands.
                var rec = HallMapDemo.FindRecord(m.Id);
                // With NoReach set, the game is expected to drop HallMapRun.Mine once the record
                // moves 2500 m away along x.
                HallMapRun.NoReach = true;
                var y0 = Player.m_localPlayer.transform.position.y;
                rec.SetPosition(run.Root + new Vector3(2500f, 0, 0));
                // LoginLast is emptied so the later wait can tell when the server writes a fresh
                // message.
                HallMapRunDeath.LoginLast = "";
                yield return Until(() => HallMapRun.Mine == null, 8f);
                yield return W(3);
                // The player's height must stay within 1.5 m of y0, meaning the player was held
                // rather than dropped.
                Ac(HallMapRun.Mine == null &&
                   Mathf.Abs(Player.m_localPlayer.transform.position.y - y0) < 1.5f,
                    $"the record went out of reach: the player is held, not dropped ({Player.m_localPlayer.transform.position.y - y0:0.0} m)");

                HallMapRun.NoReach = false;
                // After NoReach is lowered, the wait needs both a run again and a new LoginLast,
                // up to GbClear seconds.
                yield return Until(() => HallMapRun.Mine != null && HallMapRunDeath.LoginLast.Length > 0, GbClear);
                yield return W(1);
                run = HallMapRun.Mine;
                var asked = Player.m_localPlayer.transform.position;
                // The record must come back within 200 m of where the player stands.
                Ac(run != null && run.InLobby(asked) && HallsRooms.Flat(rec.GetPosition(), asked) < 200f,
                    $"the server brought it back, the lobby stands again: «{HallMapRunDeath.LoginLast}», record {HallsRooms.Flat(rec.GetPosition(), asked):0} m away");
                if (run == null) { yield break; }

                // A fallen one who logs in inside the grid lands in the lobby.
                Move(Player.m_localPlayer, run.World(run.Plan.Entry.At + new Vector3(0, 0.5f, -6f)));
                HallMapRunDeath.LoginLast = "";
                // Hold is called with the player inside the grid to play out a login there; the
                // wait watches LoginLast for its message.
                HallMapRunDeath.Hold(Player.m_localPlayer);
                yield return Until(() => HallMapRunDeath.LoginLast.Length > 0, 8f);
                yield return W(1);
                Ac(run.InLobby(Player.m_localPlayer.transform.position),
                    "a fallen who logs in inside the grid lands in the lobby: «" + HallMapRunDeath.LoginLast + "»");

                // The way out leads to the world.
                HallMapUse.Leave(run, Player.m_localPlayer);
                // A height under 3000 is what this test treats as being out in the world, and in
                // finally as being out of the halls.
                yield return Until(() => Player.m_localPlayer.transform.position.y < 3000f
                                         && !Player.m_localPlayer.IsTeleporting(), 40f);
                yield return W(3);
                Ac(Player.m_localPlayer.transform.position.y < 3000f, "the way out leads to the world");

                // Re-entering is needed because the grave checks below look for the lobby of a
                // live run.
                yield return HmEnterLobby(Player.m_localPlayer, m, x => run = x);
                if (run == null) { Ac(false, "no way back to the lobby"); yield break; }
                yield return W(5);

                // The grave waits in the lobby; when the last member falls, the run fails.
                grave = UnityEngine.Object.FindObjectsByType<TombStone>(FindObjectsSortMode.None)
                    .Where(t => { var z = t.GetComponent<ZNetView>(); return z != null && z.IsValid()
                                                && z.GetZDO().GetLong(ZDOVars.s_owner) == me; })
                    .FirstOrDefault();
                // Besides being in the lobby, the grave must sit within 3 m of the run root's
                // height, on the floor.
                Ac(grave != null && run.InLobby(grave.transform.position)
                   && Mathf.Abs(grave.transform.position.y - run.Root.y) < 3f,
                    "the grave waits on the lobby's floor: " + (grave != null ? run.Local(grave.transform.position).ToString("0.0") : AgNone));

                // Listing both ids as dead leaves no living member, and the test waits up to 4 s
                // for status 5.
                run.Z.Set("hm.dead", me + "," + mate);
                yield return Until(() => run.Status == 5, 4f);
                Ac(run.Status == 5, $"the last member fell: the run failed (status {run.Status})");
                if (grave != null)
                {
                    var gz = grave.GetComponent<ZNetView>();
                    // Ownership is taken first so this client may destroy the networked grave.
                    if (gz != null && gz.IsValid()) { gz.ClaimOwnership(); ZNetScene.instance.Destroy(grave.gameObject); }
                }
            }
            finally
            {
                LetDie = false;
                HallMapRun.NoReach = false;
                // Each rule is reset from was at the same index, undoing the blanket enable.
                for (var i = 0; i < rules.Length; i++) DifficultyAdmin.Set(rules[i], was[i]);
                Plugin.DeathXpLossPct.Value = lossWas;
                if (!keyWas) ZoneSystem.instance.RemoveGlobalKey(GlobalKeys.DeathDeleteItems);
                var fp = Player.m_localPlayer;
                if (fp != null)
                {
                    fp.SetGodMode(true);
                    fp.m_customData.Remove("pov.perma.mercy");
                    // Only a player still up in the halls is moved, to arena plus one metre up; a
                    // zero position is skipped.
                    if (fp.transform.position.y > 3000f)
                    {
                        var bed = arena ?? Vector3.zero;
                        if (bed != Vector3.zero) fp.TeleportTo(bed + Vector3.up, Quaternion.identity, true);
                    }
                }
                HmCleanup();
                // The summary prints OK only when acBad stayed zero through every check.
                Line("  hmapfall1107: " + (acBad == 0 ? "OK" : acBad + " problem(s)") + "; errors: " + ErrStop());
            }
        }
    }
}
