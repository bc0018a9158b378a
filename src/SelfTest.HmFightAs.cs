/*
 * Runs one automated fight for a character build in a halls cell and then checks the outcome. The
 * player controller is switched off. A companion is optionally spawned and linked, and ballistas
 * are set up for siege builds. A per-frame loop then picks a living mob, steers toward it and
 * presses the build's attack inputs until the cell stops being active or the time budget runs out.
 * A finally block clears the scripted inputs and turns the controller back on. The results are
 * whether the cell ended cleared and, when the build has a counter, whether that counter rose.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using PassiveTree.Encounters.HallMaps;
using PassiveTree.Encounters.Halls;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        /// <summary>
        /// Stand in a halls cell armed the way a character build would be, and fight whatever is
        /// there with the build's own weapon.
        /// </summary>
        internal static IEnumerator HmFightAs(HallMapRun run, int cell, HmBuild b, float max, string where)
        {
            // Both the loop exit and the final cleared check compare run.CellState(cell) against
            // this value with inequality.
            const int CellActive = 1;
            Player me = Player.m_localPlayer;
            PlayerController pc = me.GetComponent<PlayerController>();
            // Switched back on in the finally block, so it is restored however the fight ends.
            if (pc != null) pc.enabled = false;
            float start = Time.time;
            // fireAt of -1 means no bow draw is scheduled. The first recall and the first status
            // line are both due three seconds in.
            float fineAt = Time.time + 3f, fireAt = -1f, fireCd = 0f, triedAgainAt = Time.time + 3f;
            run.Mobs(cell);
            // Baselines for the end-of-fight differences. If Shots is 12 here and 19 at the end,
            // the report shows 7 ballista shots.
            int hitA0 = SiegeMaster.Shots;
            int cA0 = b.Counter != null ? b.Counter() : 0;

            // Held for the whole fight and cleared again in the finally block.
            JumpInput.QaHeld = b.Levitate;
            // aim, lastHealth and fightSince carry target progress between frames. leadAt and
            // leadPath cache the route used while closing in.
            bool drawing = false; Character aim = null; float lastHealth = 0f;
            float fightSince = Time.time, leadAt = 0f; List<Vector3> leadPath = new List<Vector3>();
            try
            {
                // A companion by the player's side, linked to the player before the fight starts.
                Character ally = null;
                if (b.Ally != null)
                {
                    var ap = ZNetScene.instance.GetPrefab(b.Ally);
                    if (ap != null) {
                        // Spawned two metres to the player's right and half a metre up.
                        var ally_go = UnityEngine.Object.Instantiate(ap, me.transform.position + me.transform.right * 2f + Vector3.up * 0.5f, Quaternion.identity);
                        ally = ally_go.GetComponent<Character>();
                    }
                    if (ally != null)
                    {
                        Companions.MakeCompanion(ally, "Halls bond");
                        // The one-second wait sits between making the companion and the contact
                        // that links it, so those two steps keep this order.
                        yield return W(1f);
                        AllyLinks.Contact(me, ally);
                        Line($"  [hmap] build={b.Name} {where}: companion {b.Ally} linked {AllyLinks.IsLinked(ally)}");
                    }
                }

                if (b.Style == HmStyle.Siege)
                {
                    Ballista.Refresh(true);
                    yield return W(0.6f);
                    // Asks only for the missing ballistas. With a limit of 3 and 1 already
                    // standing, 2 are requested. Mathf.Max keeps the request at 0 when more are
                    // standing than the limit allows.
                    int baStart = Ballista.Limit(Progress.Current?.Stats), baHave = Ballista.Count(me);
                    int baGot = 0; string why = "";
                    yield return HmPlaceBallistas(run, me, b, Mathf.Max(0, baStart - baHave), (n, r) => { baGot = n; why = r; });
                    Line($"  [hmap] build={b.Name} {where}: ballistas set up {baGot} (limit {baStart}, standing before {baHave}){(why.Length > 0 ? ", refused: " + why : "")}");
                    // Passes if any ballista was placed now or one already stood.
                    Ac(baGot > 0 || baHave > 0, $"build {b.Name}: ballistas can be set up inside the halls ({where})");
                }

                while (Time.time - start < max)
                {
                    // Re-read every frame. If the player is gone the coroutine ends, and the
                    // finally block still runs.
                    me = Player.m_localPlayer;
                    if (me == null) yield break;
                    var mobs = run.Mobs(cell).Where(c => c != null && !c.IsDead()).ToList();
                    if (ForgeHost.AliveCount > 0) hmForgeFrames++;
                    if (mobs.Count == 0)
                    {
                        // An empty cell ends the loop only once it is no longer active. Otherwise
                        // the player stands still and the loop waits.
                        if (run.CellState(cell) != CellActive) break;
                        // The cell is still active with nobody standing: wait for its mobs.
                        me.SetControls(Vector3.zero, false, false, false, false, false, false, false, false, false, false, false);
                        yield return null; continue;
                    }
                    // Mobs are ordered by flat distance. Ranged styles take the nearest mob no
                    // more than 1.5 m above the player and fall back to the nearest overall, so
                    // targets up on ledges are skipped when possible.
                    var mob = mobs.OrderBy(c => HallsRooms.Flat(c.transform.position, me.transform.position)).ToList();
                    var target = b.Style != HmStyle.Melee
                        ? (mob.FirstOrDefault(m => m.transform.position.y <= me.transform.position.y + 1.5f) ?? mob[0])
                        : mob[0];
                    // The stuck timer resets when the target changes or loses more than 0.5 health
                    // since the last reset. lastHealth only updates on a reset. From 100, a drop
                    // to 99.6 does not count, but a drop to 99.4 does.
                    if (target != aim || target.GetHealth() < lastHealth - 0.5f) { aim = target; lastHealth = target.GetHealth(); fightSince = Time.time; }
                    // Six seconds without that progress counts as stuck.
                    bool stuck = Time.time - fightSince > 6f;
                    var to = target.transform.position - me.transform.position; to.y = 0f;
                    float dist = to.magnitude;
                    var look = HmLead(me, target);
                    // A target that has not lost health for a while is walked to along the pathfinder's route.
                    if (stuck && dist > 2.5f)
                    {
                        // The route is recomputed at most once a second. A failed search leaves
                        // the list empty, so the player heads straight for the target.
                        if (Time.time >= leadAt)
                        {
                            leadAt = Time.time + 1f; leadPath.Clear();
                            if (!Pathfinding.instance.GetPath(me.transform.position, target.transform.position, leadPath, Pathfinding.AgentType.Humanoid, true, true, false)) leadPath.Clear();
                        }
                        var toward = target.transform.position;
                        // Steers for the first waypoint farther than LumShare on the flat plane,
                        // which skips points already reached.
                        foreach (var wp in leadPath)
                            if (HallsRooms.Flat(wp, me.transform.position) > LumShare) { toward = wp; break; }
                        var walk = toward - me.transform.position; walk.y = 0f;
                        // When the waypoint is practically under the player, it faces the target
                        // instead.
                        HmAim(me, walk.sqrMagnitude > 0.01f ? walk.normalized : to.normalized);
                    }
                    else if (b.Style == HmStyle.Melee) HmAim(me, to.sqrMagnitude > 0.01f ? to.normalized : me.transform.forward);
                    else HmAim(me, look);

                    // Fires when within 3.5 m, then reschedules itself three to five seconds
                    // later. It feeds the last SetControls flag.
                    bool recall = dist < 3.5f && Time.time >= fineAt;
                    if (recall) fineAt = Time.time + UnityEngine.Random.Range(3f, 5f);

                    Vector3 move = Vector3.zero;
                    bool swing = false, hold = false, second = false;
                    // Melee is always treated as seeing its target. Other styles depend on HmSees.
                    bool view = b.Style == HmStyle.Melee || HmSees(me, target);
                    switch (b.Style)
                    {
                        case HmStyle.Melee:
                            // HmAim has already turned the player to face the target, so the
                            // player walks forward until inside b.Range.
                            move = dist > b.Range ? Vector3.forward : Vector3.zero;
                            hold = dist < b.Range + 0.8f;
                            // The secondary attack needs at least three mobs within 5 m and a
                            // random draw below LumClipMax.
                            second = b.Secondary && dist < b.Range + 0.8f && mobs.Count(m => Vector3.Distance(m.transform.position, me.transform.position) < 5f) >= 3 && UnityEngine.Random.value < LumClipMax;
                            break;
                        case HmStyle.Bow:
                            // Backpedal when pressed; otherwise hold at bow range and draw/loose when it
                            // sees the target.
                            move = stuck ? (dist > 2.5f ? Vector3.forward : Vector3.zero)
                                 : dist < 4f ? Vector3.back
                                 : (!view || dist > b.Range + 6f) ? Vector3.forward : Vector3.zero;
                            // A draw starts only when the target is in view, no draw is pending,
                            // the cooldown has passed and stamina is above a quarter. The earliest
                            // release is LumShare seconds later.
                            if (view && fireAt < 0 && Time.time >= fireCd && me.GetStaminaPercentage() > 0.25f) { fireAt = Time.time + LumShare; drawing = true; }
                            // Release needs both the time to have passed and the draw to be at
                            // least 95 percent. Clearing drawing drops hold, which lets the arrow
                            // go. Another draw can start 0.2 s later.
                            if (drawing && Time.time >= fireAt && ((Humanoid)me).GetAttackDrawPercentage() >= 0.95f) { drawing = false; fireAt = -1f; fireCd = Time.time + 0.2f; }
                            hold = drawing;
                            break;
                        case HmStyle.Mead:
                            move = dist < 4f ? Vector3.back : (!view || dist > b.Range + 4f) ? Vector3.forward : Vector3.zero;
                            // When nothing is held, the first mead item in the inventory is taken.
                            if (MeadJarl.Held == null) { var flask = me.GetInventory().GetAllItems().FirstOrDefault(i => MeadJarl.IsMead(i)); if (flask != null) MeadJarl.Take(me, flask); }
                            MeadJarl.AimAt = target.GetCenterPoint();
                            // Throws only while not already in an attack.
                            swing = view && MeadJarl.Held != null && !me.InAttack();
                            break;
                        case HmStyle.Crossbow:
                        case HmStyle.Staff:
                        case HmStyle.Siege:
                            move = stuck ? (dist > 2.5f ? Vector3.forward : Vector3.zero)
                                 : dist < 4f ? Vector3.back
                                 : (!view || dist > b.Range + 6f) ? Vector3.forward : Vector3.zero;
                            // Firing pauses while closing in on a stuck target 6 m or more away.
                            swing = view && !(stuck && dist >= 6f);
                            hold = swing;
                            break;
                    }
                    // The tenth flag is set only for melee walking forward at more than 8 m.
                    me.SetControls(move, swing, hold, second, false, false, false, false, false, b.Style == HmStyle.Melee && move == Vector3.forward && dist > 8f, false, recall);

                    if (Time.time >= triedAgainAt)
                    {
                        // Status lines come every ten seconds after the first.
                        triedAgainAt = Time.time + 10f;
                        var rw = me.GetCurrentWeapon(); var am = rw != null ? me.GetAmmoItem() : null;
                        Line($"    t={Time.time - start:0}s alive {mobs.Count}, target {Utils.GetPrefabName(target.gameObject)} at {dist:0.0} m (cell-local {run.Local(target.transform.position) - (run.Plan.Cell(cell)?.At ?? run.Plan.ArenaAt):0.0}, me {run.Local(me.transform.position) - (run.Plan.Cell(cell)?.At ?? run.Plan.ArenaAt):0.0}, dy {target.transform.position.y - me.transform.position.y:0.0}) hp {target.GetHealthPercentage():0.00}{(stuck ? " CLOSING IN" : "")}, sees {view}, weapon {rw?.m_dropPrefab?.name} loaded {me.IsWeaponLoaded()} in attack {me.InAttack()} ammo {am?.m_dropPrefab?.name}x{am?.m_stack}, stamina {me.GetStamina():0} eitr {me.GetEitr():0}");
                    }

                    yield return null;
                }
            }
            finally
            {
                // Inputs and look pitch are reset here because the loop can end by the budget
                // running out, a break or a yield break.
                JumpInput.QaHeld = false; MeadJarl.AimAt = null;
                if (Player.m_localPlayer != null) { Player.m_localPlayer.SetControls(Vector3.zero, false, false, false, false, false, false, false, false, false, false, false); Player.m_localPlayer.m_lookPitch = 0f; }
                if (pc != null) pc.enabled = true;
            }

            float elapsed = Time.time - start;
            // Cleared needs both an inactive cell and no living mob.
            bool cleared = run.CellState(cell) != CellActive && !run.Mobs(cell).Any(c => c != null && !c.IsDead());
            Line($"  [hmap] build={b.Name} {where}: {(cleared ? "cleared" : "NOT cleared")} in {elapsed:0.0} s{(b.Style == HmStyle.Siege ? $", ballista shots {SiegeMaster.Shots - hitA0}" : "")}");
            Ac(cleared, $"build {b.Name} clears {where} by its own play within {max:0} s ({elapsed:0.0} s)");
            if (b.Name == "forgemaster")
            {
                var inv = Player.m_localPlayer.GetInventory(); int w = inv.GetWidth();
                // Lists the four rightmost slots of the first inventory row next to
                // ForgeHost.Slots[i].Now. With a width of 8, these are columns 4 to 7.
                Line($"    forge slots: {string.Join(AgComma, Enumerable.Range(0, 4).Select(i => (inv.GetItemAt(w - 4 + i, 0)?.m_dropPrefab?.name ?? "-") + " " + ForgeHost.Slots[i].Now))}, alive {ForgeHost.AliveCount}");
            }
            // The mechanic passes only when the counter rose above its value at the start.
            if (b.Counter != null) { int dc = b.Counter() - cA0; Line($"  [hmap] build={b.Name} {where}: {b.Counts} {dc}"); Ac(dc > 0, $"build {b.Name}: its mechanic ran in {where} ({b.Counts} {dc})"); }
        }
    }
}
