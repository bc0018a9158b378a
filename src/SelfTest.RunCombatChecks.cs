/*
 * A coroutine that tests, in the live world, how a fire quiver changes the damage preview and
 * which target a summoned archer picks. It takes Preview.Hit values for a staff, a bow, an arrow
 * and a sword, equips the quiver, recomputes the stats and compares again: only the arrow should
 * rise. It then spawns Bonemass 20 m ahead and a friendly skeleton 3 m ahead, tags the skeleton as
 * the player's minion, and polls its AI for a target. The spawned creatures are destroyed, and a
 * slam effect is captured in a screenshot. Failures are counted in a CombatTally passed by
 * reference.
 */
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using UnityEngine.InputSystem.UI;
using UnityEngine.UI;
using PassiveTree.UI;

namespace PassiveTree;

// Checks that need a moment in the world and the player. What a check
// spawns is removed again afterwards.
public static partial class SelfTest
{
    /// <summary>
    /// This is a struct, so CheckCombat has to take it by ref; passed by value, each increment
    /// would land on a copy and be lost.
    /// </summary>
    private struct CombatTally
    {
        public int bad;
    }

    private static void CheckCombat(bool ok, string s, ref CombatTally r)
    {
        // A failure adds to the count and marks the line with FAIL; a pass is logged without a
        // marker.
        if (!ok) { r.bad++; }
        Line("  " + s + (ok ? "" : "  ! FAIL"));
    }

    // The quiver's effect on the damage preview (2154) and a summoned
    // archer's choice of target (2158).
    private static IEnumerator RunCombatChecks(Player p)
    {
        ErrStart();
        var st = new CombatTally();
        Clear(p);
        Rows();
        yield return W(0.3f);

        var staff = GiveRaw(p, "StaffFireball");
        var bow = GiveRaw(p, "BowFineWood");
        var ammo = GiveRaw(p, "ArrowFire");
        var sword = GiveRaw(p, "SwordIron");
        var quiver = Give(p, "PoV_QuiverTroll");
        yield return Wield(p, staff, 4f);
        yield return W(0.4f);

        var stats = Progress.Current.Stats;
        // Baseline values, taken before the quiver is equipped.
        var hBolt = Preview.Hit(staff, stats); var hShot = Preview.Hit(bow, stats);
        var hArrow = Preview.Hit(ammo, stats); var hSword = Preview.Hit(sword, stats);
        p.EquipItem(quiver, true);
        yield return W(0.6f);
        Progress.Current?.RecomputeStats();          // the quiver moves no pool,
        yield return W(0.3f);                        // so nothing else asks

        stats = Progress.Current.Stats;
        var bolt = Preview.Hit(staff, stats); var shot = Preview.Hit(bow, stats);
        var arrow = Preview.Hit(ammo, stats); var blade = Preview.Hit(sword, stats);
        // Staff, sword and bow must match their baselines within 0.01, while the arrow must gain
        // more than 0.5.
        CheckCombat(Mathf.Abs(bolt - hBolt) < 0.01f, $"t2154 staff with the fire quiver: {hBolt:0.##} -> {bolt:0.##} (expected the same)", ref st);
        CheckCombat(Mathf.Abs(blade - hSword) < 0.01f, $"t2154 sword with the fire quiver: {hSword:0.##} -> {blade:0.##} (expected the same)", ref st);
        CheckCombat(Mathf.Abs(shot - hShot) < 0.01f, $"t2154 bow with the fire quiver: {hShot:0.##} -> {shot:0.##} (expected the same: the ammunition grows)", ref st);
        CheckCombat(arrow > hArrow + 0.5f, $"t2154 arrow with the fire quiver: {hArrow:0.##} -> {arrow:0.##} (expected more)", ref st);

        // The quiver is taken off so it does not affect the archer test.
        p.UnequipItem(quiver, false);
        yield return W(0.3f);

        // A summoned archer has to go for the boss; the boss stands still
        // and has health to spare.
        var spot = p.transform.position + p.transform.forward * 20f;
        // Bonemass is spawned 20 m ahead, facing the player, and the skeleton 3 m ahead, facing
        // the same way as the player.
        var boss = RcSpawn("Bonemass", spot, -p.transform.forward);
        var archer = RcSpawn("Skeleton_Friendly", p.transform.position + p.transform.forward * 3f, p.transform.forward);
        var ok = boss != null && archer != null;
        // A failed spawn is logged as one failure, and the target test is skipped.
        if (!ok) CheckCombat(false, "t2158 spawned boss and skeleton", ref st);
        if (ok)
        {
            var tank = boss.GetComponent<MonsterAI>();
            // With its MonsterAI off and 50000 health, the boss stays in place and survives the
            // archer's hits while the test waits.
            if (tank != null) tank.enabled = false;
            boss.SetMaxHealth(50000f);
            boss.SetHealth(50000f);
            // MinionLife is added only if the skeleton lacks it, and the ZDO keys below tag it
            // with a birth time in ticks, a 120 lifetime and the player's ID as keeper and tamer.
            if (archer!.GetComponent<MinionLife>() == null) archer.gameObject.AddComponent<MinionLife>();
            var zarcher = archer.m_nview.GetZDO();
            zarcher.Set("pt_minion_born", ZNet.instance.GetTime().Ticks);
            zarcher.Set("pt_minion_life", 120f);
            zarcher.Set("pt_minion_q", 1);
            zarcher.Set("pt_minion_keeper", p.GetPlayerID());
            zarcher.Set("pt_tamer", p.GetPlayerID());
            var ai = archer.GetComponent<MonsterAI>();
            zarcher.Set("pt_skel_form", 1);
            Character target = null; var waited = 0f;
            // Polls every 0.25 s for at most 8 s, which is up to 32 polls, and stops at the first
            // target found.
            while (waited < 8f && target == null)
            {
                yield return W(0.25f); waited += 0.25f;
                target = ai.GetTargetCreature();
            }
            var dist = Vector3.Distance(archer!.transform.position, boss!.transform.position);
            // The log records the distance, the boss radius, the target's name and the archer's
            // weapon, so a wrong pick can be diagnosed.
            CheckCombat(target == boss, $"t2158 archer {dist:0.#} m from Bonemass (radius {boss.GetRadius():0.#}): target {(target != null ? target.name : AgNone)}, weapon {(archer as Humanoid)?.GetCurrentWeapon()?.m_shared?.m_name}", ref st);
            ai = null;
        }
        // Cleanup checks each creature for null on its own, because either spawn may have failed.
        if (boss != null) ZNetScene.instance.Destroy(boss.gameObject);
        if (archer != null) ZNetScene.instance.Destroy(archer.gameObject);
        yield return W(0.5f);

        var slam = p.transform.position + p.transform.forward * 4f;
        // The slam effect plays 4 m ahead, and the screenshot captures its dust.
        WaveFx.Local(WaveFx.Cue.SlamImpact, slam, Vector3.up, 0.6f);
        yield return Shot("slam-dust-t2148", 0.45f);

        Line("fixcombat2: " + (st.bad == 0 ? "OK" : st.bad + " problem(s)"));
        Line("  errors: " + ErrStop());
    }
} // SelfTest
