/*
 * drives the second client of the nethmap test as one coroutine. It turns on godmode, gets into
 * the arena if needed, then loops for up to 1200 seconds: it sends a hello once a second, keeps
 * health topped up, and takes one entry from hmNetQueue per frame. Each entry is a seq, a number
 * and a command string; the command is run and answered through HmNetReply. hmNetDone,
 * hmReconnected and LetDie are static flags shared with the rest of SelfTest, and hmNetDone ends
 * the loop.
 */
using System;
using System.Collections;
using System.Globalization;
using PassiveTree.Encounters.Halls;
using PassiveTree.Encounters.HallMaps;
using UnityEngine;


namespace PassiveTree
{
    public static partial class SelfTest
    {
        // second player of the nethmap test: says hello to the host, then runs the commands the host
        // queues and answers each one with its seq and number
        public static IEnumerator HmNetStep(Player p)
        {
            // cleared first so a "done" left over from an earlier run does not end this loop
            // before it starts.
            hmNetDone = false;
            HmNetRegister();
            // first load: get a body in the arena; after a reconnect he may already be in it
            p.SetGodMode(true);
            // ToArena runs on a first load, or after a reconnect when y is below 3000; a reconnect
            // that finds the player at y 3200 skips it.
            if (!hmReconnected || p.transform.position.y < 3000f)
            {
                yield return ToArena(p);
            }
            Line($"  nethmapb: ready at {p.transform.position:0}, player {p.GetPlayerID()}, uid {ZNet.GetUID()}");
            // the deadline is the second way out of the loop, and the last line reports which exit
            // was taken.
            var end = Time.time + 1200f;
            // says hello once a second, so the host keeps finding this player
            float nextHello = 0f;
            var lodged = false;
            while (!hmNetDone && Time.time < end)
            {
                HmNetRegister();
                // read again every frame because dying and respawning gives the local player a new
                // object.
                p = Player.m_localPlayer;
                if (p != null && Time.time >= nextHello)
                {
                    nextHello = Time.time + 1f;
                    // the hello carries name, position and player id in that order, and whoever
                    // reads it must read fields in the same order.
                    var pkg = new ZPackage();
                    pkg.Write(p.GetPlayerName());
                    pkg.Write(p.transform.position);
                    pkg.Write(p.GetPlayerID());
                    ZRoutedRpc.instance.InvokeRoutedRPC(0L, "PT_QAHMHello", pkg);
                }
                // godmode every tick, unless a death was asked for
                if (p != null && !lodged)
                {
                    p.SetGodMode(true);
                    // heals only below half; with max 100, health 40 becomes 100 and health 60 is
                    // left alone.
                    if (p.GetHealth() < p.GetMaxHealth() * 0.5f) p.SetHealth(p.GetMaxHealth());
                }
                // while a command's case is yielding, this whole loop is paused, so no hellos, no
                // healing and no other commands run until it finishes.
                if (hmNetQueue.Count > 0 && p != null)
                {
                    var (seq, n, c) = hmNetQueue.Dequeue();
                    // the first field is the verb and the rest are arguments; numbers are parsed
                    // with the invariant culture so a decimal point reads the same on any locale.
                    var f = c.Split(' ');
                    // stays "?" for a verb that no case handles.
                    var r = "?";
                    Line("  nethmapb: command " + c);
                    switch (f[0])
                    {
                        case "state":
                            r = HmNetState(p);
                            break;
                        case "enter":
                        {
                            // the gate is found by a ZDOID built from two arguments, e.g. "enter
                            // 123 45".
                            var s = ZNetScene.instance.FindInstance(new ZDOID(
                                long.Parse(f[1], CultureInfo.InvariantCulture),
                                uint.Parse(f[2], CultureInfo.InvariantCulture)));
                            var g = s ? s.GetComponent<HallsGate>() : null;
                            if (g == null) { r = "no gate"; break; }
                            HallsGate.Enter(g, p, false);
                            // waits until this client's run exists, the player stands in its lobby
                            // and is no longer teleporting.
                            yield return Until(() => HallMapRun.Mine != null && HallMapRun.Mine.InLobby(Player.m_localPlayer.transform.position)
                                                     && !Player.m_localPlayer.IsTeleporting(), SweepRadius);
                            yield return W(2f);
                            r = HmNetState(Player.m_localPlayer);
                            break;
                        }
                        case "walk":
                        {
                            var m = HallMapRun.Mine;
                            var to = new Vector3(
                                float.Parse(f[1], CultureInfo.InvariantCulture),
                                float.Parse(f[2], CultureInfo.InvariantCulture),
                                float.Parse(f[3], CultureInfo.InvariantCulture));
                            if (m == null) { r = "not in a run"; break; }
                            string how = "";
                            // the target is given in run-local coordinates and turned into a world
                            // point by m.World; the callback's text becomes the first part of the
                            // reply.
                            yield return HmWalk(m, m.World(to), 60f, (ok, w) => how = w, true, true);
                            r = how + " | " + HmNetState(Player.m_localPlayer);
                            break;
                        }
                        case "ask":
                        {
                            var m = HallMapRun.Mine;
                            if (m == null) { r = "not in a run"; break; }
                            var asked = false;
                            var answer = "";
                            // the callback sets asked, and if it has not fired within 8 seconds
                            // the reply is "no answer".
                            m.Ask((HallMapRun.Act)int.Parse(f[1], CultureInfo.InvariantCulture),
                                int.Parse(f[2], CultureInfo.InvariantCulture),
                                int.Parse(f[3], CultureInfo.InvariantCulture), (ok, w) =>
                                {
                                    answer = w;
                                    asked = true;
                                });
                            yield return Until(() => asked, 8f);
                            r = asked ? answer : "no answer";
                            break;
                        }
                        case "move":
                        {
                            // a straight pull, not the pathing walk
                            var m = HallMapRun.Mine;
                            if (m == null) { r = "not in a run"; break; }
                            var to = new Vector3(
                                float.Parse(f[1], CultureInfo.InvariantCulture),
                                float.Parse(f[2], CultureInfo.InvariantCulture),
                                float.Parse(f[3], CultureInfo.InvariantCulture));
                            Move(p, m.World(to));
                            yield return W(2f);
                            r = HmNetState(Player.m_localPlayer);
                            break;
                        }
                        case "grave":
                            r = HmNetGrave(p);
                            break;
                        case "shot":
                            // a picture of the screen right now
                            ScreenCapture.CaptureScreenshot(Out + "." + f[1] + ".png");
                            r = "shot";
                            break;
                        case "leave":
                        {
                            var m = HallMapRun.Mine;
                            if (m == null) { r = "not in a run"; break; }
                            HallMapUse.Leave(m, p);
                            yield return Until(() => Player.m_localPlayer.transform.position.y < 3000f
                                                     && !Player.m_localPlayer.IsTeleporting(), SweepRadius);
                            yield return W(3f);
                            r = HmNetState(Player.m_localPlayer);
                            break;
                        }
                        case "dieq":
                        case "die":
                            // "dieq" answers before dying, so the host gets two replies with this
                            // seq and number: "dying" now and the state after respawn at the end.
                            if (f[0] == "dieq") HmNetReply(seq, n, "dying");
                            // lodged stops the godmode and healing step from undoing the kill
                            // until the respawn is over.
                            lodged = true;
                            p.SetGodMode(false);
                            LetDie = true;
                            p.Damage(new HitData { m_damage = new HitData.DamageTypes { m_damage = 1e7f }, m_point = p.transform.position });
                            // first waits up to 10 seconds for death, then up to 60 seconds for a
                            // living player who is not teleporting.
                            yield return Until(() => Player.m_localPlayer == null || Player.m_localPlayer.IsDead(), 10f);
                            yield return Until(() => Player.m_localPlayer != null && !Player.m_localPlayer.IsDead()
                                                     && !Player.m_localPlayer.IsTeleporting(), 60f);
                            yield return W(4f);
                            LetDie = false;
                            lodged = false;
                            // the respawned player replaces the old reference so the state and
                            // later commands use it.
                            p = Player.m_localPlayer;
                            r = HmNetState(p);
                            break;
                        case "reconnect":
                            // hang up; the logout ends this client's session
                            HmNetReply(seq, n, "bye " + HmNetState(p));
                            hmReconnect = true;
                            // hmReconnected makes the next run of this coroutine skip ToArena when
                            // the player is already at y 3000 or above.
                            hmReconnected = true;
                            yield return W(0.5f);
                            Game.instance.Logout(true, true);
                            // parks the coroutine so the loop sends nothing more while the logout
                            // takes effect.
                            for (;;)
                            {
                                yield return null;
                            }
                        case "done":
                            // the reply is still sent below, and the loop then exits on its next
                            // check.
                            hmNetDone = true;
                            r = "bye";
                            break;
                    }
                    // every other command gets exactly one reply here with its seq and number.
                    HmNetReply(seq, n, r);
                }
                yield return null;
            }
            Line("  nethmapb: " + (hmNetDone ? "told done" : "time out") + "; OK");
        }
    }
}
