/*
 * Drives one local player and one peer (B) through a party wipe deep in a hall map and then checks
 * the lobby afterwards. B is steered by text commands, and each reply overwrites the shared string
 * sB, which later checks split into fields. Both players walk toward the arena in seven steps, and
 * the record must then stand more than 180 m from the lobby. Both die in an order set by
 * hmNetWipeHostFirst, and the test waits for the local respawn. Both players must wake on the
 * lobby floor, still be there 50 s later, and have graves in the lobby; B's grave must survive B
 * leaving and re-entering through the gate.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using HarmonyLib;
using PassiveTree.Encounters.HallMaps;
using PassiveTree.Encounters.Halls;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {

        // Both players walk deep, both die, and both must wake and keep their graves in the lobby.
        private static IEnumerator HmNetWipe(HallMapRun run, long me, long peer, ZDOID gateId)
        {
            // Every HmNetCmd below gets keep as its callback, so sB always holds the reply to the
            // latest command only.
            string sB = "";
            Action<string> keep = s => sB = s;
            Vector3 deep = run.Plan.ArenaAt + new Vector3(0f, 0.5f, 6f);
            Vector3 start = run.Local(Player.m_localPlayer.transform.position);
            // Each step covers h/7 of the path, so h=7 lands exactly on deep; for example, h=3
            // puts the target 3/7 of the way there.
            for (int h = 1; h <= 7; h++)
            {
                Vector3 step = Vector3.Lerp(start, deep, h / 7f);
                // Height is pinned to 0.5 in local coordinates for both players, whatever the
                // start and arena heights are.
                step.y = 0.5f;
                // B walks 2 m to the side along x, and the invariant culture keeps a dot as the
                // decimal separator in the command.
                Vector3 beside = step + new Vector3(2f, 0f, 0f);
                HmNetSend("move " + beside.x.ToString(CultureInfo.InvariantCulture)
                    + " " + beside.y.ToString(CultureInfo.InvariantCulture)
                    + " " + beside.z.ToString(CultureInfo.InvariantCulture));
                yield return W(0.5f);
                Move(Player.m_localPlayer, run.World(step));
                yield return W(3.5f);
            }
            yield return W(5f);
            yield return HmNetCmd("state", keep, 30f);
            // HallMapRun.Mine is used when it is non-null; otherwise the earlier run is kept.
            run = HallMapRun.Mine ?? run;
            if (run == null || !run.Valid)
            {
                Ac(false, "A lost the record going deep");
                yield break;
            }
            Vector3 lobby = run.LobbySpawnWorld;
            float dist = HallsRooms.Flat(run.Z.GetPosition(), lobby);
            Line("  record: " + run.Diagnose() + "; " + dist.ToString("0") + " m from the lobby; B " + sB);
            Ac(dist > 180f, "the record stands deep, " + dist.ToString("0") + " m from the lobby");

            // With the flag set, the local ixr call comes 1 s before B's dieq; otherwise B goes
            // first.
            if (hmNetWipeHostFirst)
            {
                ixr();
                yield return W(1f);
                yield return HmNetCmd("dieq", keep, 10f);
            }
            else
            {
                yield return HmNetCmd("dieq", keep, 10f);
                yield return W(1f);
                ixr();
            }
            Line("  both fall: " + sB);
            // The test waits up to 5 s for the local death, then up to 70 s for the player to be
            // alive and not teleporting.
            yield return Until(() => Player.m_localPlayer == null || Player.m_localPlayer.IsDead(), 5f);
            yield return Until(() => Player.m_localPlayer != null && !Player.m_localPlayer.IsDead() && !Player.m_localPlayer.IsTeleporting(), 70f);
            LetDie = false;
            yield return W(2f);

            Player p = Player.m_localPlayer;
            p.SetGodMode(true);
            HallMapRun mine = HallMapRun.Mine;
            Ac(mine != null && mine.InLobby(p.transform.position),
                string.Format("A woke in the lobby: {0:0} run {1}", p.transform.position, mine?.Status));
            yield return HmNetCmd("state", keep, 120f);
            // Length > 7 guards the indexing: field 3 must read lobby, 6 alive, and 7 anything but
            // nofloor.
            string[] parts = HmNetParts(sB);
            Ac(parts.Length > 7 && parts[3] == "lobby" && parts[6] == "alive" && parts[7] != "nofloor",
                "B woke on a floor in the lobby: " + sB);
            Line("  B graves: " + HmGraves(peer));
            if (mine != null) Line("  record: " + mine.Diagnose());
            ScreenCapture.CaptureScreenshot(Out + ".wake.png");
            yield return HmNetCmd("shot wake", s => { }, 10f);

            yield return W(50f);
            yield return HmNetCmd("state", keep, 30f);
            parts = HmNetParts(sB);
            p = Player.m_localPlayer;
            mine = HallMapRun.Mine;
            // The floor check casts 6 m down from 1 m above the player against SolidMask, ignoring
            // triggers.
            Ac(mine != null && mine.InLobby(p.transform.position)
               && Physics.Raycast(p.transform.position + Vector3.up, Vector3.down, 6f, HallMapRun.SolidMask, QueryTriggerInteraction.Ignore),
                string.Format("A still stands on the lobby's floor past 50 s: {0:0}", p.transform.position));
            Ac(parts.Length > 7 && parts[3] == "lobby" && parts[6] == "alive" && parts[7] != "nofloor",
                "B still stands on the lobby's floor past 50 s: " + sB);

            yield return HmNetCmd("grave", keep, 10f);
            Ac(sB.Contains("|lobby|"), "B's grave stands in the lobby: " + sB);
            Line("  B graves: " + HmGraves(peer));
            if (mine != null) Line("  record: " + mine.Diagnose());
            if (mine != null)
            {
                string g = HmNetGrave(p);
                Ac(g.Contains("|lobby|"), "A's grave stands in the lobby: " + g);
            }

            yield return HmNetCmd("leave", keep, 70f);
            parts = HmNetParts(sB);
            Ac(parts.Length > 3 && parts[3] == "world", "B went out through the lobby's way out: " + sB);
            yield return W(4f);
            // B re-enters through the gate named by gateId's UserID and ID.
            yield return HmNetCmd("enter " + gateId.UserID + " " + gateId.ID, keep, 70f);
            parts = HmNetParts(sB);
            Ac(parts.Length > 3 && parts[3] == "lobby", "B came back through the gate, into the lobby: " + sB);
            yield return W(4f);
            yield return HmNetCmd("grave", keep, 10f);
            // This check is stricter than the earlier |lobby| check: the grave must also read
            // kinematic after the round trip.
            Ac(sB.Contains("|kinematic|lobby|"), "B's grave after B left and came back: " + sB);
            Line("  B graves: " + HmGraves(peer));
        }
    }
}
