/*
 * Checks live game objects near a point, and runs a command loop for a second player that a host
 * drives over the network. HmLiveCheck uses the first pickable and the first chest it finds, then
 * asserts through Ac what changed in the bag, on the ground and in their ZDOs. HmNetHelper takes
 * one queued (sender, number, command) entry per frame, runs it as coroutine steps, and answers
 * through HmNetReply, mostly with a state string. It shares static flags with the rest of
 * SelfTest: hmNetDone ends the loop, hmReconnected survives a logout, and LetDie is on only while
 * a die command runs.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using PassiveTree.Encounters;
using PassiveTree.Encounters.Halls;
using PassiveTree.Encounters.HallMaps;
using UnityEngine;

namespace PassiveTree;

public static partial class SelfTest
{

    /// <summary>
    /// Gives up after 1200 s of game time if no done command arrives; each loop pass ends with a
    /// one-frame yield.
    /// </summary>
    private static IEnumerator HmNetHelper(Player p)
    {
        // Cleared first so a done from an earlier start does not end this loop at once.
        hmNetDone = false;
        HmNetRegister();
        p.SetGodMode(true);
        // After a reconnect, a player already at y ≥ 3000 stays where it is; leave treats y below
        // 3000 as having left the run.
        if (!hmReconnected || p.transform.position.y < 3000f)
            yield return ToArena(p);
        Line(string.Format("  nethmapb: ready at {0:0}, player {1}, uid {2}", p.transform.position, p.GetPlayerID(), ZNet.GetUID()));
        float deadline = Time.time + 1200f;
        float helloAt = 0;
        bool godAway = false;
        while (!hmNetDone && Time.time < deadline)
        {
            HmNetRegister();
            // Re-read each pass because the local player can be null or a new instance after a
            // death or a logout.
            p = Player.m_localPlayer;
            // Announce this player to the others once a second.
            if (p != null && Time.time >= helloAt)
            {
                helloAt = Time.time + 1;
                ZPackage me = new();
                me.Write(p.GetPlayerName());
                me.Write(p.transform.position);
                me.Write(p.GetPlayerID());
                ZRoutedRpc.instance.InvokeRoutedRPC(0L, "PT_QAHMHello", me);
            }
            // Kept alive unless a command has let it die.
            if (p != null && !godAway)
            {
                p.SetGodMode(true);
                // Restores full health once it falls below half, e.g. max 100 and health 49
                // becomes 100.
                if (p.GetHealth() < p.GetMaxHealth() * 0.5f) p.SetHealth(p.GetMaxHealth());
            }
            // At most one command is handled per frame, and commands wait in the queue while there
            // is no local player.
            if (hmNetQueue.Count > 0 && p != null)
            {
                // from and no go back with the reply, so the host can match each answer to its
                // command.
                var (from, no, cmd) = hmNetQueue.Dequeue();
                // Arguments are positional and split on single spaces; every number is parsed with
                // the invariant culture, so decimals use a dot.
                string[] f = cmd.Split(' ');
                // Stays "?" for a command word that no case matches.
                string reply = "?";
                Line("  nethmapb: command " + cmd);
                switch (f[0])
                {
                    case "state":
                        reply = HmNetState(p);
                        break;

                    case "enter":
                    {
                        // `enter <uidUser> <uidId>`: the gate is the host's local instance, and
                        // Enter is what a click from this process does in the real flow.
                        ZDOID zid = new(long.Parse(f[1], CultureInfo.InvariantCulture), uint.Parse(f[2], CultureInfo.InvariantCulture));
                        GameObject go = ZNetScene.instance.FindInstance(zid);
                        HallsGate g = go != null ? go.GetComponent<HallsGate>() : null;
                        if (g == null) { reply = "no gate"; }
                        else
                        {
                            HallsGate.Enter(g, p, false);
                            // Waits up to 40 s for a run whose lobby holds the player and for
                            // teleporting to end, then 2 s more before reading the state.
                            yield return Until(() => HallMapRun.Mine != null && HallMapRun.Mine.InLobby(Player.m_localPlayer.transform.position) && !Player.m_localPlayer.IsTeleporting(), 40f);
                            yield return W(2f);
                            reply = HmNetState(Player.m_localPlayer);
                        }
                        break;
                    }

                    case "walk":
                    {
                        // `walk <x> <y> <z>` (run-local): walk to a point of the run.
                        var run = HallMapRun.Mine;
                        Vector3 at = new(float.Parse(f[1], CultureInfo.InvariantCulture), float.Parse(f[2], CultureInfo.InvariantCulture), float.Parse(f[3], CultureInfo.InvariantCulture));
                        if (run == null) { reply = "not in a run"; break; }
                        string how = "";
                        // run.World turns the run-local point into world space; the callback keeps
                        // the walk's text for the reply.
                        yield return HmWalk(run, run.World(at), 60f, (done, g) => how = g, true, true);
                        reply = how + " | " + HmNetState(Player.m_localPlayer);
                        break;
                    }

                    case "ask":
                    {
                        // `ask <act> <n> <m>`: put a question to the run and report its answer.
                        var run = HallMapRun.Mine;
                        if (run == null) { reply = "not in a run"; break; }
                        bool done = false;
                        string got = "";
                        // The first number is cast to HallMapRun.Act; the callback sets done, and
                        // without it within 8 s the reply is "no answer".
                        run.Ask((HallMapRun.Act)int.Parse(f[1], CultureInfo.InvariantCulture), int.Parse(f[2], CultureInfo.InvariantCulture), int.Parse(f[3], CultureInfo.InvariantCulture),
                            (ok, g) => { done = true; got = ok + " " + g; });
                        yield return Until(() => done, 8f);
                        reply = done ? got : "no answer";
                        break;
                    }

                    case "move":
                        // `move <x> <y> <z>`: move to a point of the run, without opening anything.
                    {
                        var run = HallMapRun.Mine;
                        if (run == null) { reply = "not in a run"; break; }
                        Vector3 at = new(float.Parse(f[1], CultureInfo.InvariantCulture), float.Parse(f[2], CultureInfo.InvariantCulture), float.Parse(f[3], CultureInfo.InvariantCulture));
                        // Unlike walk, this only places the player, then waits a fixed 2 s.
                        Move(p, run.World(at));
                        yield return W(2f);
                        reply = HmNetState(Player.m_localPlayer);
                        break;
                    }

                    case "grave":
                        reply = HmNetGrave(p);
                        break;

                    case "open":
                    {
                        // `open <x> <y>` (run-local).
                        var run = HallMapRun.Mine;
                        if (run == null) { reply = "not in a run"; break; }
                        string got = "no answer";
                        yield return HmNetOpen(run, int.Parse(f[1], CultureInfo.InvariantCulture), int.Parse(f[2], CultureInfo.InvariantCulture), g => got = g);
                        reply = got;
                        break;
                    }

                    case "goto":
                        // Takes world coordinates, unlike walk and move; SyncTransforms lets
                        // physics see the new position before the wait.
                        Move(p, new Vector3(float.Parse(f[1], CultureInfo.InvariantCulture), float.Parse(f[2], CultureInfo.InvariantCulture), float.Parse(f[3], CultureInfo.InvariantCulture)));
                        Physics.SyncTransforms();
                        yield return W(2f);
                        reply = "at " + p.transform.position.ToString("0");
                        break;

                    case "gstate":
                        reply = GreatNetState(p);
                        break;

                    case "regrow":
                    {
                        // `regrow <uidUser> <uidId>`: pick a bush with the wild plant stat raised and
                        // report how it regrows.
                        ZDOID zid = new(long.Parse(f[1], CultureInfo.InvariantCulture), uint.Parse(f[2], CultureInfo.InvariantCulture));
                        GameObject go = ZNetScene.instance.FindInstance(zid);
                        Pickable bush = go != null ? go.GetComponent<Pickable>() : null;
                        if (bush == null) { reply = "no bush"; break; }
                        // Sets a single PlantWild modifier for the pick; the empty array at the
                        // end of the block takes it away, so the raised stat lasts only for this
                        // command.
                        Rows(new[] { new Mod(Stat.PlantWild, 0.1f, true) });
                        yield return W(0.5f);
                        { float szB = Progress.Current.Stats.Apply(Stat.PlantWild, 1f); bool ownB = bush.m_nview.IsOwner(); bush.Interact(p, false, false); yield return W(1.5f);
                          Rows(Array.Empty<Mod>());
                          reply = string.Format(CultureInfo.InvariantCulture, "speed={0:0.###} respawn={1:0.###} owner={2} picked={3} sent={4}", szB, bush.m_respawnTimeMinutes,
                              ownB?1:0, bush.m_nview.GetZDO().GetBool(ZDOVars.s_picked, false)?1:0, Farming.Regrowth.Sent); }
                        break;
                    }

                    case "burnfoe":
                    {
                        // `burnfoe <x> <y> <z>`: a sturdy foe without AI, reported by its id.
                        var at2 = new Vector3(float.Parse(f[1], CultureInfo.InvariantCulture), float.Parse(f[2], CultureInfo.InvariantCulture), float.Parse(f[3], CultureInfo.InvariantCulture));
                        Character fe2 = RcSpawn("Greydwarf", at2, Vector3.forward);
                        if (fe2 == null) { reply = "no foe"; break; }
                        // 2000 health, default damage modifiers and a disabled AI keep the spawned
                        // foe alive and in place for burn tests.
                        fe2.SetMaxHealth(2000); fe2.SetHealth(2000); fe2.m_damageModifiers = default;
                        var ai2 = fe2.GetBaseAI(); if (ai2 != null) ai2.enabled = false;
                        yield return W(1f);
                        ZDOID uid2 = fe2.m_nview.GetZDO().m_uid;
                        // The id is reported as user and id, the order burnlow and burnstate read
                        // back from f[1] and f[2].
                        reply = string.Format(CultureInfo.InvariantCulture, "uid={0} {1} owner={2}", uid2.UserID, uid2.ID, fe2.m_nview.IsOwner()?1:0);
                        break;
                    }

                    case "burnlow":
                    case "burnstate":
                    {
                        var bo = ZNetScene.instance.FindInstance(new ZDOID(long.Parse(f[1], CultureInfo.InvariantCulture), uint.Parse(f[2], CultureInfo.InvariantCulture)));
                        Character fb = bo != null ? bo.GetComponent<Character>() : null;
                        // Only the owner lowers the health to 0.5; elsewhere burnlow just reports,
                        // like burnstate.
                        if (fb != null && f[0] == "burnlow" && fb.m_nview.IsOwner()) fb.SetHealth(0.5f);
                        // A foe that is not found reports 0 for its own values, while the last
                        // tick and explosion counts are read anyway.
                        reply = string.Format(CultureInfo.InvariantCulture, "alive={0} owner={1} burning={2} packets={3} spirit={4:0.##} fire={5:0.##} booms={6}",
                            fb != null && !fb.IsDead()?1:0, fb != null && fb.m_nview.IsOwner()?1:0,
                            fb != null && fb.GetSEMan().HaveStatusEffect(SEMan.s_statusEffectBurning)?1:0,
                            fb != null?DamagingAilments.Count(fb, Subject.Burning, -1L):0, DamagingAilments.LastTick.m_spirit, DamagingAilments.LastTick.m_fire, BossSigilPowers.Explosions);
                        break;
                    }

                    case "mstate":
                        reply = MirrorNetState(p);
                        break;

                    case "gcross":
                        yield return GreatNetCross(p);
                        reply = GreatNetState(Player.m_localPlayer);
                        break;

                    case "shot":
                        // `shot <name>`: a screenshot next to the output.
                        ScreenCapture.CaptureScreenshot(Out + "." + f[1] + ".png");
                        reply = "shot";
                        break;
                    // "dieq" tells the host before dying; both report once the player is back.
                    case "dieq":
                    case "die":
                        // dieq answers "dying" now and answers again with the state at the end, so
                        // the host gets two replies with the same number.
                        if (f[0] == "dieq") HmNetReply(from, no, "dying");
                        LetDie = true;
                        // godAway stops the loop from turning god mode back on and healing while
                        // the player should die.
                        p.SetGodMode(false); godAway = true;
                        p.Damage(new HitData { m_damage = { m_damage = 1e7f }, m_point = p.transform.position });
                        // Waits up to 10 s for death, up to 60 s for a live player that is not
                        // teleporting, then 4 s for the respawn to settle.
                        yield return Until(() => Player.m_localPlayer == null || Player.m_localPlayer.IsDead(), 10f);
                        yield return Until(() => Player.m_localPlayer != null && !Player.m_localPlayer.IsDead() && !Player.m_localPlayer.IsTeleporting(), 60f);
                        yield return W(4f);
                        LetDie = false;
                        godAway = false;
                        // The respawned player can be a new instance, so the state is read from
                        // the current local player.
                        p = Player.m_localPlayer;
                        reply = HmNetState(p);
                        break;

                    case "leave":
                    {
                        // Leave the run the ordinary way.
                        var run = HallMapRun.Mine;
                        if (run == null) { reply = "not in a run"; break; }
                        HallMapUse.Leave(run, p);
                        // Waits up to 40 s until the player is below y 3000 and not teleporting,
                        // then 3 s more.
                        yield return Until(() => Player.m_localPlayer.transform.position.y < 3000f && !Player.m_localPlayer.IsTeleporting(), 40f);
                        yield return W(3f);
                        reply = HmNetState(Player.m_localPlayer);
                        break;
                    }

                    case "reconnect":
                        // Drop the connection, with the flag that tells the next start of this
                        // helper that this is what happened.
                        HmNetReply(from, no, "bye " + HmNetState(p));
                        hmReconnect = true;
                        // hmReconnected is what the next start of this helper reads to skip the
                        // arena move.
                        hmReconnected = true;
                        yield return W(0.5f);
                        // The coroutine then waits forever, so the loop never continues after the
                        // logout.
                        Game.instance.Logout(true, true);
                        while (true) yield return null;

                    case "done":
                        // The reply is still sent below, and the loop ends before the next
                        // command.
                        hmNetDone = true;
                        reply = "bye";
                        break;
                }
                HmNetReply(from, no, reply);
            }
            yield return null;
        }
        // Written whether the loop was told done or ran out of time, and it ends in OK either way.
        Line("  nethmapb: " + (hmNetDone ? "told done" : "time out") + "; OK");
    }
}
