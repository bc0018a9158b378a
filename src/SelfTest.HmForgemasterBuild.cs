/*
 * A self-test coroutine plays one build through a hall map cell. It turns off the player's own
 * controller and sets the player's controls each frame. Before fighting it can spawn and link a
 * companion and set up ballistas. It then picks a target, steers and attacks by the build's style,
 * and switches to path-following when no progress is made. The finally block restores the input
 * state before the result is logged and asserted, so an interrupted run does not leave the player
 * frozen.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using PassiveTree.Encounters.Halls;
using PassiveTree.Encounters.HallMaps;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        /// <summary>
        /// Plays one build through a hall map cell by holding the player's controls: it picks the
        /// nearest living mob (a ranged build prefers one it can see), closes in by path when no
        /// progress was made for a while, and fights in the build's style until the cell is
        /// cleared or <paramref name="max"/> seconds pass. The result and the build's own counter
        /// are logged and asserted afterwards.
        /// </summary>
        private static IEnumerator HmForgemasterBuild(HallMapRun run, int cell, HmBuild b, string where, float max)
        {
            var me = Player.m_localPlayer;
            var pc = me.GetComponent<PlayerController>();
            // Disabled so that only the controls set by this coroutine drive the player; it is
            // turned back on in the finally block.
            if (pc != null) pc.enabled = false;
            // The first dodge cannot happen in the first 3 s.
            float startedAt = Time.time, nextDodge = Time.time + 3f;
            // A releaseAt of -1 means no bow draw is pending.
            float releaseAt = -1f, nextDrawAt = 0f;
            float nextLogAt = Time.time + 3f;
            _ = run.Mobs(cell).Count; int shotsBefore = SiegeMaster.Shots;
            // Baseline for the build's counter, so the end of the run checks only what happened
            // during this run.
            int before = b.Counter != null ? b.Counter() : 0;
            // Set from the build's Levitate flag for the whole run and always cleared in finally.
            JumpInput.QaHeld = b.Levitate;
            bool drawing = false; Character last = null; float lastHealth = 0f, stuckSince = Time.time;
            // Path buffer reused across repaths while the player is closing in on a target.
            float repathAt = 0f; var lead = new List<Vector3>();
            try
            {
                if (b.Ally != null)
                {
                    var pf = ZNetScene.instance.GetPrefab(b.Ally);
                    if (pf != null)
                    {
                        // The companion spawns 2 m to the player's right and 0.5 m up.
                        var w = UnityEngine.Object.Instantiate(pf, me.transform.position + me.transform.right * 2f + Vector3.up * .5f,
                            Quaternion.identity);
                        var wc = w.GetComponent<Character>();
                        if (wc != null)
                        {
                            Companions.MakeCompanion(wc, "Halls bond");
                            // The wait comes between making the companion and linking it; the log
                            // then reports whether the link took.
                            yield return W(1f);
                            AllyLinks.Contact(me, wc);
                            Line(string.Format("  [hmap] build={0} {1}: companion {2} linked {3}", b.Name, where, b.Ally, AllyLinks.IsLinked(wc)));
                        }
                    }
                }
                if (b.Style == HmStyle.Siege)
                {
                    int got = 0; string why = "";
                    Ballista.Refresh(true);
                    yield return W(.6f);
                    // Room left is limit minus standing, floored at 0. With a limit of 3 and 1
                    // standing, 2 are requested. The callback reports how many were placed and any
                    // refusal reason.
                    int limit = Ballista.Limit(Progress.Current?.Stats);
                    int standing = Ballista.Count(me);
                    got = 0; why = "";
                    yield return HmPlaceBallistas(run, me, b, Mathf.Max(0, limit - standing), (n, reason) => { got = n; why = reason; });
                    Line(string.Format("  [hmap] build={0} {1}: ballistas set up {2} (limit {3}, standing before {4}){5}",
                        b.Name, where, got, limit, standing, why.Length > 0 ? ", refused: " + why : ""));
                    // Passes if at least one was placed now or one was already standing.
                    Ac(got > 0 || standing > 0, "build " + b.Name + ": ballistas can be set up inside the halls (" + where + ")");
                }
                while (Time.time - startedAt < max)
                {
                    me = Player.m_localPlayer;
                    // Ending here still runs the finally block, but it skips the result logging
                    // and assertions below.
                    if (me == null) yield break;
                    var mob = run.Mobs(cell).Where(c => c != null && !c.IsDead()).ToList();
                    if (ForgeHost.AliveCount > 0) hmForgeFrames++;
                    if (mob.Count == 0)
                    {
                        // With no living mobs, the loop ends once the cell state is no longer 1.
                        // While it stays 1, the player stands idle for a frame.
                        if (run.CellState(cell) != 1) break;
                        me.SetControls(Vector3.zero, false, false, false, false, false, false, false, false, false, false, false);
                        yield return null;
                        continue;
                    }
                    var ordered = mob.OrderBy(c => (c.transform.position - me.transform.position).sqrMagnitude).ToList();
                    // A non-melee build prefers the nearest mob it can see and falls back to the
                    // nearest one overall.
                    var cur = b.Style != HmStyle.Melee
                        ? ordered.FirstOrDefault(c => HmSees(me, c)) ?? ordered[0]
                        : ordered[0];
                    // Progress means a new target or a health drop of more than 0.5 since the last
                    // reset. lastHealth only updates on a reset, so small hits add up: 100 to 99.8
                    // is not progress, but a later drop to 99.4 is.
                    if (cur != last || cur.GetHealth() < lastHealth - .5f)
                    {
                        last = cur;
                        lastHealth = cur.GetHealth();
                        stuckSince = Time.time;
                    }
                    // After 6 s without progress, the build closes in instead of fighting from
                    // where it stands.
                    bool stuck = Time.time - stuckSince > 6f;
                    var delta = cur.transform.position - me.transform.position;
                    delta.y = 0f;
                    float dist = delta.magnitude;
                    var aim = HmLead(me, cur);
                    if (stuck && dist > 2.5f)
                    {
                        // Repathing happens at most once a second. A failed GetPath leaves the
                        // list empty, so steering falls back to the mob's position.
                        if (Time.time >= repathAt)
                        {
                            repathAt = Time.time + 1f;
                            lead.Clear();
                            if (!Pathfinding.instance.GetPath(me.transform.position, cur.transform.position, lead,
                                    Pathfinding.AgentType.Humanoid, true, true, false)) lead.Clear();
                        }
                        var free = cur.transform.position;
                        foreach (var n in lead)
                        {
                            // Steers toward the first path node whose Flat value from the player
                            // exceeds LumShare. If no node qualifies, it heads straight for the
                            // mob.
                            if (HallsRooms.Flat(n, me.transform.position) > LumShare) { free = n; break; }
                        }
                        var steer = free - me.transform.position; steer.y = 0f;
                        // Uses the flat direction to the mob when the steer point is almost on top
                        // of the player.
                        HmAim(me, steer.sqrMagnitude > .01f ? steer.normalized : delta.normalized);
                    }
                    else if (b.Style == HmStyle.Melee)
                    {
                        // Keeps the current facing when the mob is directly above or below.
                        HmAim(me, delta.sqrMagnitude > .01f ? delta.normalized : me.transform.forward);
                    }
                    else
                    {
                        HmAim(me, aim);
                    }
                    // A dodge is allowed within 3.5 m of the target. After each dodge the next one
                    // waits a random 3 to 5 s.
                    bool dodge = dist < 3.5f && Time.time >= nextDodge;
                    if (dodge) nextDodge = Time.time + UnityEngine.Random.Range(3f, 5f);
                    var move = Vector3.zero;
                    bool attack = false, attackHold = false, secondary = false;
                    bool sees = b.Style == HmStyle.Melee || HmSees(me, cur);
                    switch (b.Style)
                    {
                        case HmStyle.Melee:
                            move = dist > b.Range ? Vector3.forward : Vector3.zero;
                            // The attack is held within Range + 0.8 m. The heavy attack also needs
                            // at least 3 living mobs within 4 m, which can include the target,
                            // plus a random roll below LumClipMax.
                            attackHold = dist < b.Range + .8f;
                            secondary = b.Secondary && dist < b.Range + .8f
                                && mob.Count(c => (c.transform.position - me.transform.position).magnitude < 4f) >= 3
                                && UnityEngine.Random.value < LumClipMax;
                            break;
                        case HmStyle.Bow:
                            // When stuck, the build advances until within 2.5 m. Otherwise it
                            // backs off under 4 m and advances when it cannot see the target or is
                            // beyond Range + 6 m.
                            move = stuck ? (dist > 2.5f ? Vector3.forward : Vector3.zero)
                                : dist < 4f ? Vector3.back
                                : !sees || dist > b.Range + 6f ? Vector3.forward : Vector3.zero;
                            // A draw starts only when the target is visible, no draw is pending,
                            // the short cooldown has passed and stamina is above 25%.
                            if (sees && releaseAt < 0f && Time.time >= nextDrawAt && me.GetStaminaPercentage() > .25f)
                            {
                                releaseAt = Time.time + LumShare;
                                drawing = true;
                            }
                            // Letting go of the hold once the draw reaches 95% and the release
                            // time has come is what fires the arrow. The next draw then waits 0.2
                            // s.
                            if (drawing && Time.time >= releaseAt && me.GetAttackDrawPercentage() >= .95f)
                            {
                                drawing = false;
                                releaseAt = -1f;
                                nextDrawAt = Time.time + .2f;
                            }
                            attackHold = drawing;
                            break;
                        case HmStyle.Mead:
                            move = dist < 4f ? Vector3.back
                                : !sees || dist > b.Range + 4f ? Vector3.forward : Vector3.zero;
                            if (MeadJarl.Held == null)
                            {
                                // If no mead is held, the first mead found in the inventory is
                                // taken.
                                var mead = me.GetInventory().GetAllItems().FirstOrDefault(i => MeadJarl.IsMead(i));
                                if (mead != null) MeadJarl.Take(me, mead);
                            }
                            MeadJarl.AimAt = cur.GetCenterPoint();
                            // Attacks only while a mead is held, the target is visible and no
                            // attack is already running.
                            attack = sees && MeadJarl.Held != null && !me.InAttack();
                            break;
                        case HmStyle.Crossbow:
                        case HmStyle.Staff:
                        case HmStyle.Siege:
                            move = stuck ? (dist > 2.5f ? Vector3.forward : Vector3.zero)
                                : dist < 4f ? Vector3.back
                                : !sees || dist > b.Range + 6f ? Vector3.forward : Vector3.zero;
                            // When stuck, the build fires only within 6 m, so it keeps moving
                            // instead of shooting from far away.
                            attack = sees && (!stuck || dist < 6f);
                            attackHold = attack;
                            break;
                    }
                    // The flag before the last two is set only for a melee build moving forward
                    // while more than 8 m from its target.
                    me.SetControls(move, attack, attackHold, secondary, false, false, false, false, false,
                        b.Style == HmStyle.Melee && move == Vector3.forward && dist > 8f, false, dodge);
                    if (Time.time >= nextLogAt)
                    {
                        // The status line is written first 3 s into the run and then every 10 s.
                        nextLogAt = Time.time + 10f;
                        var weapon = me.GetCurrentWeapon();
                        var ammo = weapon != null ? me.GetAmmoItem() : null;
                        // Positions are logged as cell-local offsets from the cell's origin, or
                        // from the arena origin when the plan has no such cell.
                        var origin = run.Plan.Cell(cell)?.At ?? run.Plan.ArenaAt;
                        Line(string.Format("    t={0:0}s alive {1}, target {2} at {3:0.0} m (cell-local {4:0.0}, me {5:0.0}, dy {6:0.0}) hp {7:0.00}{8}, sees {9}, weapon {10} loaded {11} in attack {12} ammo {13}x{14}, stamina {15:0} eitr {16:0}",
                            Time.time - startedAt, mob.Count, Utils.GetPrefabName(cur.gameObject), dist,
                            run.Local(cur.transform.position) - origin,
                            run.Local(me.transform.position) - origin,
                            cur.transform.position.y - me.transform.position.y,
                            cur.GetHealthPercentage(), stuck ? " CLOSING IN" : "", sees,
                            weapon?.m_dropPrefab?.name, me.IsWeaponLoaded(), me.InAttack(),
                            ammo?.m_dropPrefab?.name, ammo != null ? ammo.m_stack : (int?)null,
                            me.GetStamina(), me.GetEitr()));
                    }
                    yield return null;
                }
            }
            finally
            {
                // Runs on normal exit, break, yield break, or when the coroutine is stopped and
                // disposed, so held input and mead aiming never outlive the run.
                JumpInput.QaHeld = false;
                MeadJarl.AimAt = null;
                if (Player.m_localPlayer != null)
                {
                    Player.m_localPlayer.SetControls(Vector3.zero, false, false, false, false, false, false, false, false, false, false, false);
                    Player.m_localPlayer.m_lookPitch = 0f;
                }
                if (pc != null) pc.enabled = true;
            }
            float took = Time.time - startedAt;
            // A cell counts as cleared only if its state has left 1 and no living mob remains in
            // it.
            bool cleared = run.CellState(cell) != 1 && !run.Mobs(cell).Any(c => c != null && !c.IsDead());
            Line(string.Format("  [hmap] build={0} {1}: {2} in {3:0.0} s{4}", b.Name, where, cleared ? "cleared" : "NOT cleared", took,
                b.Style == HmStyle.Siege ? string.Format(", ballista shots {0}", SiegeMaster.Shots - shotsBefore) : ""));
            Ac(cleared, string.Format("build {0} clears {1} by its own play within {2:0} s ({3:0.0} s)", b.Name, where, max, took));
            if (b.Name == "forgemaster")
            {
                var inv = Player.m_localPlayer.GetInventory();
                int width = inv.GetWidth();
                // Shows the last four columns of the inventory's first row next to the four
                // ForgeHost slots. With a width of 8, those are columns 4 to 7.
                Line(string.Format("    forge slots: {0}, alive {1}",
                    string.Join(AgComma, Enumerable.Range(0, 4).Select(i =>
                        (inv.GetItemAt(width - 4 + i, 0)?.m_dropPrefab?.name ?? "-") + " " + ForgeHost.Slots[i].Now.ToString())),
                    ForgeHost.AliveCount));
            }
            if (b.Counter != null)
            {
                // The build's mechanic must have counted at least once during this run.
                int ran = b.Counter() - before;
                Line(string.Format("  [hmap] build={0} {1}: {2} {3}", b.Name, where, b.Counts, ran));
                Ac(ran > 0, string.Format("build {0}: its mechanic ran in {1} ({2} {3})", b.Name, where, b.Counts, ran));
            }
        }
    }
}
