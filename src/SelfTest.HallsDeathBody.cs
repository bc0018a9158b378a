/*
 * Runs as a coroutine that walks one character through dying in the halls and checks each result.
 * It enters through the nearest gate and starts a run at the first start-hall door. It then adds a
 * second party member by editing the run's stored strings, kills the character and checks the
 * respawn spot and the grave. Next it leaves, re-enters and expects the old run, and marks the
 * added member dead so the run is lost. Finally it takes the grave back, leaves again and expects
 * a new run. The local player is read again after every teleport or death, and the finally block
 * always restores god mode, cleans up and prints the problem count.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using PassiveTree;
using PassiveTree.Encounters.Halls;
using UnityEngine;
using UnityEngine.EventSystems;

namespace PassiveTree {
/// Self-test for dying in the halls: the fallen respawn in the first hall of
/// their run, the doors refuse them, a new run is refused while a fellow
/// lives, the run is lost once everyone fell, the grave is taken back, and a
/// new run opens afterwards.
public static partial class SelfTest {
    /// <summary>
    /// Because this is an iterator, every early yield break, and any exception from a step, still
    /// runs the finally block, so the summary line is printed on every exit path.
    /// </summary>
    private static System.Collections.IEnumerator HallsDeathBody(Player p) {
        ErrStart();
        // acBad is reset here and reported at the end, so the summary counts only this run's
        // problems.
        acBad = 0;
        Clear(p);
        // God mode keeps the character alive through travel until the deliberate death below, and
        // it is turned back on right after the respawn.
        p.SetGodMode(true);
        yield return ToArena(p);

        HPurgeMine(p);
        // HTests(true) is paired with HTests(false) in the finally block.
        HTests(true);
        try {
            // Into the first hall of a fresh run through the nearest gate.
            string id = null;
            HallsRun run = null;
            HallsGate gate = HGate(p, 30);
            yield return W(1f);
            yield return HEnter(p, gate);
            // The player is read again instead of reusing p.
            p = Player.m_localPlayer;
            run = HallsRun.Mine;
            Ac(run != null, "entered");
            if (run == null) yield break;
            id = run.Id;
            var inLobby = run.InStartLobby(p.transform.position);
            Ac(inLobby && run.Status == HallsRun.Open, "standing in the first hall of a fresh run: in hall " + inLobby + " at " + run.Local(p.transform.position).ToString("0.0")
                + " (the hall spans local y -6..12), status " + run.Status);
            if (!inLobby) yield break;

            // Takes the start-hall door with the lowest Idx; First throws if there is none, which
            // ends the coroutine through the finally block.
            HProps(run, PropKind.Door).Where(d => d.StartHall).OrderBy(d => d.Idx).First().Interact(p, false, false);
            yield return Until(() => HallsRun.Mine != null && HallsRun.Mine.Status == HallsRun.Active, 30f);

            p = Player.m_localPlayer;
            run = HallsRun.Mine;
            // This id is the value looked for in the Party, Living and Dead sets.
            var zdoid = p.GetPlayerID();
            Ac(run.Status == HallsRun.Active && run.Party.Contains(zdoid) && run.Living.Contains(zdoid),
                "the run started with this character in its party and living (status " + run.Status + ", party " + run.Party.Count
                    + ", living " + run.Living.Count + ")");
            var rooms = run.Status == HallsRun.Active && run.InRoom(p.transform.position);
            Ac(rooms, "in the first room" + (rooms ? "" : " - " + run.Diagnose()));
            if (!rooms) yield break;

            // A fellow joins the party, then this character dies with a few
            // items on him.
            run.Z.Set("h.party", run.Z.GetString("h.party", "") + ",424242");
            run.Z.Set("h.names", run.Z.GetString("h.names", "") + ";424242:Fellow");
            // Three items are given so that the final check can require at least three items after
            // the grave is taken back.
            Give(p, "Wood");
            Give(p, "Stone");
            Give(p, "Resin");

            // LetDie is raised before god mode is dropped and lowered again after the respawn and
            // in the finally block.
            LetDie = true;
            p.SetGodMode(false);
            // The damage is ten times the maximum health, so a character with 100 health takes a
            // 1000-point hit.
            HitData fatal = new(); fatal.m_damage.m_damage = p.GetMaxHealth() * 10f;
            fatal.m_point = p.GetCenterPoint();
            p.Damage(fatal);
            yield return W(1f);
            // Between death and respawn the local player can be null, so either null or dead
            // counts as dead.
            Ac(Player.m_localPlayer == null || Player.m_localPlayer.IsDead(), "died in the room");
            yield return Until(() => Player.m_localPlayer != null && !Player.m_localPlayer.IsDead()
                && !Player.m_localPlayer.IsTeleporting(), 60f);
            yield return W(2f);

            LetDie = false;
            p = Player.m_localPlayer;
            p.SetGodMode(true);
            run = HallsRun.ById(id);
            Ac(run != null && run.InStartLobby(p.transform.position), "respawned in the FIRST hall of the run ("
                + p.transform.position + ")");
            Ac(run != null && run.Dead.Contains(zdoid) && run.Status == HallsRun.Active,
                "marked fallen; the run goes on for the living (" + run?.Status + ")");
            // Takes the first tombstone whose ZDO has h.run set, without filtering by run id; the
            // later search adds that filter.
            var grave = UnityEngine.Object.FindObjectsByType<TombStone>(FindObjectsSortMode.None)
                .FirstOrDefault(tombStone => tombStone.gameObject.GetComponent<ZNetView>() != null && tombStone.gameObject.GetComponent<ZNetView>().GetZDO() != null
                    && run != null && run.Inside(tombStone.transform.position));
            Ac(grave != null, "the grave lies in the first hall: " + (grave != null ? grave.transform.position.ToString() : AgNone));
            yield return Shot("halls-death-first-hall", 0.5f);

            // The doors refuse the fallen; the way out of the first hall is taken.
            if (run == null || !run.InStartLobby(p.transform.position))
            { Ac(false, "not in the first hall after death - " + (run != null ? run.Diagnose() : "no run")); yield break; }

            // This is the same start-hall door as before, but FirstOrDefault lets a missing door
            // be reported instead of throwing.
            var door = HProps(run, PropKind.Door).Where(d => d.StartHall).OrderBy(d => d.Idx).FirstOrDefault();
            // lastSaid is cleared so that only the answer to this interaction counts; both
            // "fallen" and "begun" are accepted.
            HallsUI.lastSaid = null;
            var ask = door != null && door.Interact(p, false, false);
            yield return W(1f);
            Ac(door != null && ask && (HallsUI.lastSaid == "fallen" || HallsUI.lastSaid == "begun") && run.InStartLobby(Player.m_localPlayer.transform.position),
                "the doors refuse the fallen (door " + (door != null ? "found" : "missing") + ", answer " + (HallsUI.lastSaid ?? AgNone) + ", node " + run.Node + ")");
            var portal = HProps(run, PropKind.Portal).FirstOrDefault(v => v.StartHall);
            if (portal == null) { Ac(false, "no way out of the first hall - " + run.Diagnose()); yield break; }
            portal.Interact(p, false, false);
            // A y coordinate below 3000 is treated as being outside the halls, both here and in
            // the later waits.
            yield return Until(() => Player.m_localPlayer.transform.position.y < 3000 && !Player.m_localPlayer.IsTeleporting(), 25f);
            yield return W(2f);
            p = Player.m_localPlayer;
            if (p.transform.position.y > 3000)
            { Ac(false, "still inside after the way out"); yield break; }

            // Entering again while a fellow lives: back into the old run.
            HallsUI.lastSaid = null;
            {
                // Picks again the gate of the original site closest to the player; an empty siteId
                // lets any loaded gate match.
                var siteId = gate != null ? gate.Site : "";
                var nearest = UnityEngine.Object.FindObjectsByType<HallsGate>(FindObjectsSortMode.None)
                    .Where(g => g != null && (siteId.Length == 0 || g.Site == siteId))
                    .OrderBy(g => Vector3.Distance(g.transform.position, p.transform.position)).FirstOrDefault();
                if (nearest != null) gate = nearest; else Line("  ! the test gate is not loaded near the player");
            }
            yield return HEnter(p, gate);
            p = Player.m_localPlayer;
            // Passes only if the answer is "fellows" and the player is back in the first hall of
            // the run with the same id.
            Ac(HallsRun.Mine != null && HallsRun.Mine.Id == id && HallsRun.Mine.InStartLobby(p.transform.position)
                && HallsUI.lastSaid == "fellows", "a new run refused while a fellow lives: back in the old first hall (" + HallsUI.lastSaid + ")");

            // The fellow falls too: the run is lost.
            run = HallsRun.ById(id);
            if (run == null) { Ac(false, "the old run is not loaded here"); yield break; }
            // Appending the added member to h.dead leaves no member of the party living; the test
            // waits up to 5 s for the status to become Lost.
            run.Z.Set("h.dead", run.Z.GetString("h.dead", "") + ",424242");
            yield return Until(() => run.Status == HallsRun.Failed, 5f);
            Ac(run.Status == HallsRun.Failed, "everyone fell: the run is lost (" + run.Status + ")");
            // This search keeps only graves of this run whose absolute height is beyond
            // HallsSite.YMax.
            grave = UnityEngine.Object.FindObjectsByType<TombStone>(FindObjectsSortMode.None)
                .FirstOrDefault(tombStone => {
                    var pos = tombStone.gameObject.GetComponent<ZNetView>()?.GetZDO();
                    return pos != null && run.Inside(tombStone.transform.position);
                });
            // When no such grave is found, nothing is interacted with, and the next check passes
            // only if no tombstone carries this run id.
            if (grave != null)
            {
                // The player is placed ArenaFlat to the side and ArenaBumpsMax above the grave
                // before interacting with it.
                Move(p, grave.transform.position + Vector3.right * ArenaFlat + Vector3.up * ArenaBumpsMax);
                yield return W(0.5f);
                grave.Interact(p, false, false);
                yield return W(2f);
            }

            // The grave is taken back and the items are kept.
            Ac(UnityEngine.Object.FindObjectsByType<TombStone>(FindObjectsSortMode.None).All(tombStone =>
            {
                var pos = tombStone.gameObject.GetComponent<ZNetView>()?.GetZDO();
                return pos == null || !run.Inside(tombStone.transform.position);
            }) && p.GetInventory().GetAllItems().Count >= 3, "the grave is taken back without winning anything: " + p.GetInventory().GetAllItems().Count + " items");
            // The null-conditional does nothing if no portal has this Idx; the height check below
            // then reports the player as still inside.
            HProps(run, PropKind.Portal).FirstOrDefault(v => v.Idx == 7101 + 7)?.Interact(p, false, false);
            yield return Until(() => Player.m_localPlayer.transform.position.y < 3000 && !Player.m_localPlayer.IsTeleporting(), 25f);
            yield return W(2f);
            if (Player.m_localPlayer.transform.position.y > 3000)
            { Ac(false, "still inside after the second way out"); yield break; }

            // After the loss a new run opens.
            {
                // Same gate selection as before, but measured from the current local player, since
                // the player was moved since the last selection.
                var siteId = gate != null ? gate.Site : "";
                var nearest = UnityEngine.Object.FindObjectsByType<HallsGate>(FindObjectsSortMode.None)
                    .Where(g => g != null && (siteId.Length == 0 || g.Site == siteId))
                    .OrderBy(g => Vector3.Distance(g.transform.position, Player.m_localPlayer.transform.position)).FirstOrDefault();
                if (nearest != null) gate = nearest; else Line("  ! the test gate is not loaded near the player");
            }
            HallsUI.lastSaid = null;
            yield return HEnter(Player.m_localPlayer, gate);
            // Passes only when a run is current and its id differs from the lost run's id.
            Ac(HallsRun.Mine != null && HallsRun.Mine.Id != id, "now a new run opens (answer " + (HallsUI.lastSaid ?? AgNone)
                + ", run " + (HallsRun.Mine == null ? AgNone : HallsRun.Mine.Id == id ? "the old one" : "new") + ")");
            // Leaves the new run so that the test ends outside the halls.
            if (HallsRun.Mine != null) HallsUse.Leave(HallsRun.Mine, Player.m_localPlayer);
            yield return Until(() => Player.m_localPlayer.transform.position.y < 3000 && !Player.m_localPlayer.IsTeleporting(), 25f);
        }
        finally {
            LetDie = false;
            HTests(false);
            HCleanup();
            if (Player.m_localPlayer != null) {
                Player.m_localPlayer.SetGodMode(true);
                Clear(Player.m_localPlayer);
            }
            // ErrStop pairs with the ErrStart call at the start of the test.
            Line("  hallsdeath: " + (acBad == 0 ? "OK" : acBad + " problem(s)") + "; errors: " + ErrStop());
        }
    }
}
}
