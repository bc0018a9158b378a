/*
 * Runs one scripted check of the halls death flow as a coroutine. It enters a run through a gate,
 * opens the first door, lets the character die, then checks in turn the respawn, the door refusal,
 * the refused re-entry, the lost state and the grave pickup, with each result going through Ac
 * into acBad. The order matters because each step relies on run data written by the one before it,
 * such as the extra party entry and later the dead list. Player.m_localPlayer is read again after
 * every death or teleport, and the finally block undoes test mode, death permission and god mode
 * whichever step ended the check.
 */
using System.Collections;
using System.Linq;
using PassiveTree.Encounters.Halls;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        #region GOBLIN HALLS
        /// <summary>A run of the mine through the player's own death. The gate is entered and the
        /// first door opened, and the character dies in the room. She must respawn in the first
        /// hall, and the doors must refuse her. A new run is refused while a fellow lives. Once
        /// everyone has fallen the run is lost, the grave is taken back, and a new run opens.</summary>
        private static IEnumerator HDeath(Player p)
        {
            // ErrStart is paired with ErrStop in the closing summary, and acBad is zeroed so that
            // summary counts only this check's failures.
            ErrStart();
            acBad = 0;
            Clear(p);
            p.SetGodMode(true);
            // The coroutine waits for ToArena to finish, so the player is in place before any
            // leftover run is purged.
            yield return ToArena(p);

            // a leftover run from an earlier check in this session
            HPurgeMine(p);
            // Test mode is switched on here and switched off again in the finally block, even when
            // a step ends the check early.
            HTests(true);
            try
            {
                HallsRun run = null;
                string id = null;
                // Current looks the run up by its saved id first and falls back to HallsRun.Mine
                // only when that lookup yields null.
                HallsRun Current() => HallsRun.ById(id) ?? HallsRun.Mine;

                // The gate is kept in a variable because both later re-entries use its Site to
                // find the matching gate again.
                HallsGate gate = HGate(p, 30);
                yield return W(1f);
                yield return HEnter(p, gate, false);

                // Entering teleports the character, so the player reference is read again instead
                // of reusing the one passed in.
                p = Player.m_localPlayer;
                run = HallsRun.Mine;
                Ac(run != null, "entered");
                // A yield break inside the try still runs the finally block, so every early exit
                // cleans up.
                if (run == null) yield break;
                id = run.Id;

                bool lobby = run.InStartLobby(p.transform.position);
                Ac(lobby && run.Status == 0, $"standing in the first hall of a fresh run: in hall {lobby} at {run.Local(p.transform.position):0.0} (the hall spans local y -6..12), status {run.Status}");
                if (!lobby) yield break;

                // This picks the start-hall door with the lowest Idx. Because First is used, there
                // must be at least one such door; with none it throws, and the finally block still
                // runs.
                HProps(run, PropKind.Door).Where(d => d.StartHall).OrderBy(d => d.Idx).First().Interact(p, false, false);
                // The check waits up to 30 seconds for status 1, the started state that the next
                // assertion checks for.
                yield return Until(() => Current()?.Status == 1, 30f);

                p = Player.m_localPlayer;
                run = Current();
                long me = p.GetPlayerID();
                Ac(run.Status == 1 && run.Party.Contains(me) && run.Living.Contains(me), $"the run started with this character in its party and living (status {run.Status}, party {run.Party.Count}, living {run.Living.Count})");
                bool inRoom = run.Status == 1 && run.InRoom(p.transform.position);
                Ac(inRoom, "in the first room" + (inRoom ? "" : " - " + run.Diagnose()));
                if (!inRoom) yield break;

                // a fellow on record and something in the pockets, then fall
                run.Z.Set("h.party", run.Z.GetString("h.party", "") + ",424242");
                run.Z.Set("h.names", run.Z.GetString("h.names", "") + ";424242:Fellow");
                // These three items are what the grave should hold; the later count check needs at
                // least three items back in the inventory.
                Give(p, "Wood");
                Give(p, "Stone");
                Give(p, "Resin");
                // LetDie and turning god mode off let the blow land; the damage is ten times the
                // maximum health, so one hit is enough to kill.
                LetDie = true;
                p.SetGodMode(false);
                HitData blow = new HitData();
                blow.m_damage.m_damage = p.GetMaxHealth() * 10f;
                blow.m_point = p.GetCenterPoint();
                p.Damage(blow);
                yield return W(1f);
                // A null local player counts as dead too, since the character object may already
                // be gone one second after the hit.
                Ac(Player.m_localPlayer == null || Player.m_localPlayer.IsDead(), "died in the room");
                // The check waits up to 60 seconds for a living local player who is no longer
                // teleporting, which marks the respawn as finished.
                yield return Until(() => Player.m_localPlayer != null && !Player.m_localPlayer.IsDead() && !Player.m_localPlayer.IsTeleporting(), 60f);
                yield return W(2f);

                LetDie = false;
                p = Player.m_localPlayer;
                p.SetGodMode(true);
                // The run is fetched by its saved id rather than through Mine, so the check
                // follows the same run across the death.
                run = HallsRun.ById(id);
                Ac(run != null && run.InStartLobby(p.transform.position), $"respawned in the FIRST hall of the run ({p.transform.position})");
                Ac(run != null && run.Dead.Contains(me) && run.Status == 1, $"marked fallen; the run goes on for the living ({run?.Status})");
                TombStone grave = UnityEngine.Object.FindObjectsByType<TombStone>(FindObjectsSortMode.None)
                    .FirstOrDefault(t => run != null && run.InStartLobby(t.transform.position));
                Ac(grave != null, "the grave lies in the first hall: " + (grave != null ? grave.transform.position.ToString() : AgNone));
                yield return Shot("halls-death-first-hall", 0.5f);

                if (run == null || !run.InStartLobby(p.transform.position))
                {
                    Ac(false, "not in the first hall after death - " + (run != null ? run.Diagnose() : "no run"));
                    yield break;
                }

                // the doors refuse the fallen
                HallsProp door = HProps(run, PropKind.Door).Where(d => d.StartHall).OrderBy(d => d.Idx).FirstOrDefault();
                // lastSaid is cleared so the answer read after the interaction can only come from
                // this door.
                HallsUI.lastSaid = null;
                bool opened = door != null && door.Interact(p, false, false);
                yield return W(1f);
                // The door must report the interaction as handled while the message says "fallen"
                // or "begun", and the player must still be in the first hall.
                Ac(door != null && opened && (HallsUI.lastSaid == "fallen" || HallsUI.lastSaid == "begun") && run.InStartLobby(Player.m_localPlayer.transform.position),
                    $"the doors refuse the fallen (door {(door != null ? "found" : "missing")}, answer {HallsUI.lastSaid ?? AgNone}, node {run.Node})");

                HallsProp wayOut = HProps(run, PropKind.Portal).FirstOrDefault(h => run.InStartLobby(h.transform.position));
                if (wayOut == null)
                {
                    Ac(false, "no way out of the first hall - " + run.Diagnose());
                    yield break;
                }
                wayOut.Interact(p, false, false);
                // A height below y 3000 is what this check uses to tell that the player is outside
                // the halls.
                yield return Until(() => Player.m_localPlayer.transform.position.y < 3000f && !Player.m_localPlayer.IsTeleporting(), 25f);
                yield return W(2f);

                p = Player.m_localPlayer;
                if (p.transform.position.y > 3000f)
                {
                    Ac(false, "still inside after the way out");
                    yield break;
                }
                HallsUI.lastSaid = null;
                {
                    // An empty Site matches any gate. The nearest matching gate to the player
                    // replaces the stored one, and if none is found the old reference is kept and
                    // a note is printed.
                    string site = gate != null ? gate.Site : "";
                    HallsGate near = UnityEngine.Object.FindObjectsByType<HallsGate>(FindObjectsSortMode.None)
                        .Where(g => g != null && (site.Length == 0 || g.Site == site))
                        .OrderBy(g => Vector3.Distance(g.transform.position, p.transform.position))
                        .FirstOrDefault();
                    if (near != null) gate = near;
                    else Line("  ! the test gate is not loaded near the player");
                }
                yield return HEnter(p, gate, true);

                // a new run is refused while a fellow lives
                p = Player.m_localPlayer;
                // Entering again must send the player back to the old run's first hall, with
                // "fellows" as the answer, because the added member is still alive.
                Ac(HallsRun.Mine != null && HallsRun.Mine.Id == id && HallsRun.Mine.InStartLobby(p.transform.position) && HallsUI.lastSaid == "fellows",
                    "a new run refused while a fellow lives: back in the old first hall (" + HallsUI.lastSaid + ")");
                run = HallsRun.ById(id);
                if (run == null)
                {
                    Ac(false, "the old run is not loaded here");
                    yield break;
                }
                // Adding the same id to h.dead leaves no living member, and the run is expected to
                // reach status 3 within five seconds.
                run.Z.Set("h.dead", run.Z.GetString("h.dead", "") + ",424242");
                yield return Until(() => run.Status == 3, 5f);
                Ac(run.Status == 3, $"everyone fell: the run is lost ({run.Status})");

                grave = UnityEngine.Object.FindObjectsByType<TombStone>(FindObjectsSortMode.None)
                    .FirstOrDefault(t => run.InStartLobby(t.transform.position));
                if (grave != null)
                {
                    // The player is placed ArenaFlat to the side of the grave and 0.3 units up
                    // before interacting with it.
                    Move(p, grave.transform.position + Vector3.right * ArenaFlat + Vector3.up * 0.3f);
                    yield return W(0.5f);
                    grave.Interact(p, false, false);
                    yield return W(2f);
                }
                int items = p.GetInventory().GetAllItems().Count;
                // This passes only when no grave is left in the first hall and the inventory holds
                // at least the three items given earlier.
                Ac(UnityEngine.Object.FindObjectsByType<TombStone>(FindObjectsSortMode.None).All(t => !run.InStartLobby(t.transform.position)) && !(items < 3),
                    $"the grave is taken back without winning anything: {items} items");
                // The null-conditional skips the interaction when no portal is found; the height
                // check below then reports the failure.
                HProps(run, PropKind.Portal).FirstOrDefault(h => run.InStartLobby(h.transform.position))?.Interact(p, false, false);
                yield return Until(() => Player.m_localPlayer.transform.position.y < 3000f && !Player.m_localPlayer.IsTeleporting(), 25f);
                yield return W(2f);

                if (Player.m_localPlayer.transform.position.y > 3000f)
                {
                    Ac(false, "still inside after the second way out");
                    yield break;
                }
                {
                    string site = gate != null ? gate.Site : "";
                    HallsGate near = UnityEngine.Object.FindObjectsByType<HallsGate>(FindObjectsSortMode.None)
                        .Where(g => g != null && (site.Length == 0 || g.Site == site))
                        .OrderBy(g => Vector3.Distance(g.transform.position, Player.m_localPlayer.transform.position))
                        .FirstOrDefault();
                    if (near != null) gate = near;
                    else Line("  ! the test gate is not loaded near the player");
                }
                HallsUI.lastSaid = null;
                yield return HEnter(Player.m_localPlayer, gate, true);

                // A new run is recognised by Mine having an id different from the saved one.
                Ac(HallsRun.Mine != null && HallsRun.Mine.Id != id,
                    "now a new run opens (answer " + (HallsUI.lastSaid ?? AgNone) + ", run " + (HallsRun.Mine == null ? AgNone : HallsRun.Mine.Id == id ? "the old one" : "new") + ")");
                // The new run is left straight away and the check waits to be outside, so cleanup
                // starts from outside the halls.
                if (HallsRun.Mine != null) HallsUse.Leave(HallsRun.Mine, Player.m_localPlayer);
                yield return Until(() => Player.m_localPlayer.transform.position.y < 3000f && !Player.m_localPlayer.IsTeleporting(), 25f);
            }
            finally
            {
                // The same cleanup runs on success, early exit or exception, and it leaves the
                // character in god mode with a cleared state.
                LetDie = false;
                HTests(false);
                HCleanup();
                if (Player.m_localPlayer != null)
                {
                    Player.m_localPlayer.SetGodMode(true);
                    Clear(Player.m_localPlayer);
                }
                Line($"  hallsdeath: {(acBad == 0 ? "OK" : acBad + " problem(s)")}; errors: {ErrStop()}");
            }
        }
        #endregion
    }
}
