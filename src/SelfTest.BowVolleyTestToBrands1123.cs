/*
 * Two coroutines run in-game checks against spawned targets and log each result as pass or fail.
 * The bow test patches Player.SetControls and Character.Damage with Harmony, gives the player a
 * bow and arrows, and fires fully drawn shots at a fresh dummy for each combination of arrow count
 * and range. It then compares the damage, writes the log to Out when that is set, and quits the
 * game. The brand test saves the gem board, spawns foes ahead of the player, and casts through
 * SpellGems.TestAim and TestCast. It checks the Brands counters with Ac, and its finally block
 * restores the board, the controls and the combat lock. Both tests share static fields: f18Hold,
 * bvHits and bvDummy for the bow, and acBad for the brands.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection.Emit;
using System.Text;
using HarmonyLib;
using PassiveTree.Gems;
using UnityEngine;

namespace PassiveTree
{
    // Automated, pass/fail checks.
    public static partial class SelfTest
    {
        /// <summary>
        /// Fires three full-draw shots for each pack size (0 or +2 arrows) and each range (3 m or
        /// 10 m), then averages arrows on target and health taken. It ends by quitting the
        /// application, so nothing can run after it.
        /// </summary>
        private static IEnumerator BowVolleyTest(Player p)
        {
            var log = new StringBuilder();
            var fail = 0;
            void Line(string s) { log.AppendLine(s); }
            // A failure to set god mode is swallowed and the test goes on.
            try { p.SetGodMode(true); } catch { }
            nt = new StringBuilder();
            yield return ToArena(p);
            var me = Player.m_localPlayer;
            // The Harmony id is specific to this test, so UnpatchSelf at the end removes only
            // these two patches.
            var harmony = new Harmony("pov.selftest.bowvolley");
            // F18Ctl runs before Player.SetControls. The draw loop below raises f18Hold while it
            // holds the attack and lowers it on release, and the flag is cleared again after
            // unpatching.
            harmony.Patch(AccessTools.Method(typeof(Player), "SetControls"),
                prefix: new HarmonyMethod(typeof(SelfTest), nameof(F18Ctl)) { priority = 0 });
            // BvCount runs before every Character.Damage call. The loop zeroes bvHits before each
            // shot and adds it up after, which gives the hit counts that are logged and judged.
            harmony.Patch(AccessTools.Method(typeof(Character), "Damage"),
                prefix: new HarmonyMethod(typeof(SelfTest), nameof(BvCount)));
            // m_attackHold is not public, so it is set through reflection on every fixed update to
            // keep the bow drawn.
            var fHold = AccessTools.Field(typeof(Player), "m_attackHold");
            try { Clear(me); } catch { }
            var bow = Give(me, "BowFineWood");
            me.GetInventory().AddItem("ArrowWood", 200, 1, 0, 0, "", false, false);
            yield return Wield(me, bow, 4f);
            // Forward is flattened onto the ground plane, so the dummy stands level ahead and the
            // body faces it whatever the camera pitch.
            var fwd = Vector3.ProjectOnPlane(me.transform.forward, Vector3.up).normalized;
            // mean hits and mean health taken per shot, by pack size and range
            var res = new float[2, 2, 2];
            for (var pack = 0; pack < 2; pack++)
            {
                // Pack 0 applies an empty list, which drops the extra arrows; pack 1 adds a flat
                // ExtraArrows of 2. The half-second wait lets the rows take hold.
                Rows(pack == 0 ? Array.Empty<Mod>() : new[] { new Mod(Stat.ExtraArrows, 2f) { Form = Form.Flat } });
                yield return new WaitForSecondsRealtime(0.5f);
                for (var r = 0; r < 2; r++)
                {
                    var dist = r == 0 ? 3f : 10f;
                    // Each range gets a new dummy, so damage from earlier shots never lowers the
                    // health baseline.
                    if (bvDummy != null) ZNetScene.instance.Destroy(bvDummy.gameObject);
                    bvDummy = GhostDummy(me.transform.position + fwd * dist, -fwd);
                    yield return new WaitForSecondsRealtime(0.8f);
                    float hit = 0, dealt = 0;
                    for (var n = 0; n < 3; n++)
                    {
                        // The aim runs from the player's eye to the dummy's centre, so the shot
                        // rises or falls with the target height.
                        var eye = (bvDummy.GetCenterPoint() - me.GetEyePoint()).normalized;
                        me.transform.rotation = Quaternion.LookRotation(fwd);
                        me.SetLookDir(eye, 0f);
                        // Stamina is topped up before every shot, so all three shots are drawn and
                        // fired.
                        me.AddStamina(999f); // drawing drains stamina; the shot must not be spent
                        bvHits = 0;
                        // Health is sampled before the shot, so the damage is this difference once
                        // the arrows land.
                        float before = bvDummy.GetHealth(), t0 = Time.time;
                        // The hold is renewed on every fixed update for at most 8 seconds of game
                        // time and stops as soon as the draw is full.
                        while (Time.time - t0 < 8f)
                        {
                            me.SetLookDir(eye, 0f);
                            fHold.SetValue(me, true); f18Hold = true;
                            if (me.GetAttackDrawPercentage() >= 0.999f) break; // fullest possible pull
                            yield return new WaitForFixedUpdate();
                        }
                        fHold.SetValue(me, false); f18Hold = false;
                        // Clearing the hold releases the shot. The 1.5 s real-time wait lets every
                        // arrow arrive before bvHits and health are read.
                        yield return new WaitForSecondsRealtime(1.5f);
                        hit += bvHits; dealt += before - bvDummy.GetHealth();
                    }
                    // Averaged over three shots: for example, 8 hits and 90 health taken log as
                    // 2.7 arrows and 30.0 health per shot.
                    res[pack, r, 0] = hit / 3f; res[pack, r, 1] = dealt / 3f;
                    Line($"  +{pack * 2} arrows at {dist} m: {res[pack, r, 0]:0.0} arrows on target, {res[pack, r, 1]:0.0} health per shot");
                }
            }
            // The pass judges 3 m only. With +2 arrows it needs more than 2.5 arrows on target and
            // more than 2.5 times the single-arrow damage; for example, 10 against 28 is 2.8 times
            // and passes. The 10 m rows are only logged.
            var spread = res[1, 0, 0] > 2.5f && res[1, 0, 1] > res[0, 0, 1] * 2.5f;
            if (!spread) fail++;
            // Mathf.Max keeps the ratio finite when the single arrow did no damage.
            Line($"bow +2 arrows at 3 m: {res[1, 0, 1] / Mathf.Max(0.01f, res[0, 0, 1]):0.00}x the damage of one arrow (expected about 3) -> {(spread ? "PASS" : "FAIL")}");
            harmony.UnpatchSelf(); f18Hold = false;
            if (bvDummy != null) ZNetScene.instance.Destroy(bvDummy.gameObject);
            Rows(Array.Empty<Mod>());
            Line(fail == 0 ? "ALL PASS" : $"{fail} FAIL");
            // The log file is written only when Out is set; otherwise the results are lost when
            // the game quits.
            if (!string.IsNullOrEmpty(Out))
                File.WriteAllText(Out, log.ToString());
            yield return new WaitForSecondsRealtime(1f);
            Application.Quit();
        }

        // A creature of the prefab at the spot, turned to face the local player.
        private static Character SpawnOne(string prefab, Vector3 at) => Mob(Player.m_localPlayer, prefab, at);

        // Puts the gem alone into the board cell and lets the scheme re-read the board.
        private static IEnumerator GbSocket(Cell cell, string gem)
        {
            GemPlayer.TestSet(GbBoard((cell.Id, gem)));
            GemPlayer.Invalidate();
            GemRuntime.SchemeChanged();
            yield return W(ArenaBumpsMax);
        }

        // The Ragnarok and Rot brands, end to end on foes spawned in front of the player. Ragnarok marks
        // the aimed foe and shows its rune, burning stones fall on it, it takes the next foe when its host
        // dies, lies on the ground when no foe is near and takes the one that comes, and keeps to its limit.
        // Rot stacks on its host and drains it, holds one per foe, and when its host dies jumps to the next
        // foe keeping part of its stacks. `only` picks which of the two runs.
        private static IEnumerator Brands1123Step(Player p, string only = null)
        {
            // acBad counts failed Ac checks for this run. ErrStart pairs with ErrStop, whose
            // report closes the log.
            ErrStart();
            acBad = 0;
            Clear(p);
            // Large eitr and stamina pools, so no cast fails for lack of a resource.
            Rows(new[] { new Mod(Stat.MaxEitrFlat, 600f), new Mod(Stat.MaxStaminaFlat, 500f), });
            p.SetGodMode(true);
            PinSkillRoll(); // the skill roll is pinned: crits and seeds vary between test runs
            yield return ToArena(p);
            yield return GbOpenGround(p);
            // The board string is read before any socketing. The finally block parses it back, or
            // sets a fresh board when it was null.
            var savedBoard = PassiveTree.Gems.GemPlayer.Raw; // ours of now, handed back when the tests leave
            var foes = new List<Character>();
            // Spawns an Ysmerkin d metres ahead and side metres to the player's right (Cross(up,
            // forward) points right). Each foe is kept in foes, so Free and the finally block can
            // remove it.
            Character Foe(float d, float side)
            {
                var fwd = p.transform.forward;
                var at = p.transform.position + fwd * d
                    + Vector3.Cross(Vector3.up, fwd) * side;
                var c = SpawnOne("Ysmerkin", at);
                Rest(c); foes.Add(c); return c;
            }
            // Gives the foe its current spot as a patrol point and runs one AI update with a 10 s
            // step.
            void Rest(Character c) { var a = c.GetBaseAI(); if (a != null) { a.SetPatrolPoint(); a.UpdateAI(10f); } }
            // A null or empty only runs both cases; otherwise the match is by substring.
            bool Wants(string word) => string.IsNullOrEmpty(only) || only.Contains(word);
            // Free our own brands and foes between cases
            void Free()
            {
                PassiveTree.Gems.Brands.ClearAll();
                Clean0(foes);
            }
            float Hp(Character c) => c == null ? 0f : c.GetHealth();
            // Dropping health to 1 before a 200-damage hit makes the kill go through
            // Character.Damage. Null or already dead foes are skipped.
            void Slay(Character c)
            {
                if (c == null || c.IsDead()) return;
                c.SetHealth(1f);
                c.Damage(new HitData { m_damage = new HitData.DamageTypes { m_damage = 200f } });
            }
            // Disabling the controller keeps local input from moving or turning the player, since
            // Foe places foes relative to its facing; the finally block re-enables it.
            var ctl = p.GetComponent<PlayerController>();
            if (ctl != null) ctl.enabled = false;
            try
            {
                PassiveTree.Gems.GemPlayer.CombatLockOff = true;
                var home = GbAt(0, 0);
                IEnumerator Ready(string id)
                {
                    yield return GbSocket(home, id);
                }
                // Sockets the gem, refills eitr, aims at the given foe and casts, then waits 0.6 s
                // for the brand to land.
                IEnumerator CastAt(string id, Character at)
                {
                    yield return Ready(id);
                    p.AddEitr(9999f);
                    PassiveTree.Gems.SpellGems.TestAim = at;
                    PassiveTree.Gems.SpellGems.TestCast(p);
                    yield return W(0.6f);
                }
                var ragnarokGem = PassiveTree.Gems.GemCatalog.Find("spell-ragnarok-brand");
                var rotGem = PassiveTree.Gems.GemCatalog.Find("spell-rot-brand");
                // Checks the catalog shape of both brands before anything is cast.
                Ac(ragnarokGem != null && rotGem != null && new[] { ragnarokGem, rotGem }.All(g => g.IsSpell && g.P("cost") > 0f && g.TopRank == 15 && g.Own != null && g.Own.Length == 2),
                    "two brands: spells with an eitr cost, 15 levels, two own affixes");
                Ac(PassiveTree.Gems.SpellGems.MayCast(ragnarokGem, PrefabItem("StaffIceShards")) && PassiveTree.Gems.SpellGems.MayCast(rotGem, PrefabItem("StaffFireball"))
                    && !PassiveTree.Gems.SpellGems.MayCast(rotGem, PrefabItem("SwordIron")), "any staff casts them (a frost staff Ragnarok, a fire staff Rot), a sword not");
                var staff = Give(p, "StaffFireball");
                yield return Wield(p, staff, 4f);

                if (Wants("ragnarok"))
                {
                    var host = Foe(7f, 0f);
                    var next = Foe(9f, 3f);
                    yield return W(0.5f);
                    // Strikes, StrikeHits and Rehold are running totals, so every check compares
                    // them with a snapshot taken before the action.
                    var s0 = PassiveTree.Gems.Brands.Strikes;
                    var hits0 = PassiveTree.Gems.Brands.StrikeHits;
                    var hp0 = Hp(host);
                    yield return CastAt("spell-ragnarok-brand", host);
                    yield return Shot("brand-ragnarok-mark", ArenaBumpsMax);
                    Ac(PassiveTree.Gems.Brands.On(host, "spell-ragnarok-brand") == 1 && PassiveTree.Gems.BrandLooks.RuneDrawn, "Ragnarok brands the aimed foe (its rune drawn)");
                    // Waits up to 2 s for the first stone, then 1.6 s more, so at least two stones
                    // can fall.
                    yield return SpWait(() => PassiveTree.Gems.Brands.Strikes > s0, 2f);
                    yield return Shot("brand-ragnarok-stone", 0.05f);
                    yield return W(1.6f);
                    Ac(PassiveTree.Gems.Brands.Strikes - s0 >= 2 && PassiveTree.Gems.Brands.StrikeHits > hits0 && Hp(host) < hp0 && PassiveTree.Gems.BrandLooks.StonePicture,
                        $"burning stones fell on it: {PassiveTree.Gems.Brands.Strikes - s0} stones, {PassiveTree.Gems.Brands.StrikeHits - hits0} strikes, foe {hp0:0} -> {Hp(host):0}");
                    var rehold0 = PassiveTree.Gems.Brands.Rehold;
                    Slay(host);
                    yield return W(0.6f);
                    // next, 9 m ahead and 3 m right, is the only other foe, so it must be the one
                    // the brand moves to.
                    Ac(PassiveTree.Gems.Brands.Rehold > rehold0 && PassiveTree.Gems.Brands.On(next, "spell-ragnarok-brand") == 1, "its host died: the brand took the next foe");
                    Free();
                    yield return W(0.5f);

                    var grounded0 = PassiveTree.Gems.Brands.Grounded;
                    var holds0 = PassiveTree.Gems.Brands.Holds;
                    // No aim target: with every foe freed, the cast is expected to lie on the
                    // ground.
                    PassiveTree.Gems.SpellGems.TestAim = null;
                    yield return Ready("spell-ragnarok-brand");
                    p.AddEitr(9999f);
                    PassiveTree.Gems.SpellGems.TestCast(p);
                    yield return W(0.4f);
                    yield return Shot("brand-ragnarok-ground", 0.05f);
                    var grounded = PassiveTree.Gems.Brands.Grounded > grounded0;
                    var comer = Foe(9f, 0f);
                    yield return W(ArenaBumpsMax);
                    if (comer != null)
                    {
                        // The newcomer is placed 2 m from the ground point, toward the player. The
                        // rigidbody position and velocity are set too, so physics does not carry
                        // the foe back.
                        var at = PassiveTree.Gems.Brands.GroundAt + (p.transform.position - PassiveTree.Gems.Brands.GroundAt).normalized * 2f;
                        comer.transform.position = at;
                        var body = comer.GetComponent<Rigidbody>();
                        if (body != null)
                        {
                            body.position = at;
                            body.velocity = Vector3.zero;
                        }
                    }
                    yield return W(0.8f);
                    var taken = PassiveTree.Gems.Brands.Holds > holds0;
                    Line($"  on the ground {grounded} ({Vector3.Distance(p.transform.position, PassiveTree.Gems.Brands.GroundAt):0.#} m off), then taken {taken}");
                    Ac(grounded && taken && PassiveTree.Gems.Brands.On(comer, "spell-ragnarok-brand") == 1, "with no foe near it lay on the ground, then took the foe that came");

                    // Three more casts at the same foe test the cap from the gem's limit, and that
                    // a foe holds at most one Ragnarok.
                    for (var n = 0; n < 3; n++)
                    {
                        yield return Ready("spell-ragnarok-brand");
                        p.AddEitr(9999f);
                        PassiveTree.Gems.SpellGems.TestAim = comer;
                        PassiveTree.Gems.SpellGems.TestCast(p);
                        yield return W(0.6f);
                    }
                    Ac(PassiveTree.Gems.Brands.Alive("spell-ragnarok-brand") <= Mathf.RoundToInt(ragnarokGem.P("limit")) && PassiveTree.Gems.Brands.On(comer, "spell-ragnarok-brand") <= 1,
                        $"no more than {ragnarokGem.P("limit"):0} out ({PassiveTree.Gems.Brands.Alive("spell-ragnarok-brand")}), one on a foe ({PassiveTree.Gems.Brands.On(comer, "spell-ragnarok-brand")})");
                    Free();
                    yield return W(0.5f);
                }

                if (Wants("rot"))
                {
                    var host = Foe(7f, 0f);
                    var other = Foe(9f, 3f);
                    yield return W(0.5f);
                    var ticks0 = PassiveTree.Gems.Brands.RotTicks;
                    var j0 = PassiveTree.Gems.Brands.Jumps;
                    var hp0 = Hp(host);
                    yield return CastAt("spell-rot-brand", host);
                    yield return W(0.6f);
                    yield return Shot("brand-rot-mark", 0.05f);
                    // 3.5 s of rotting before counting; the pass needs at least 3 stacks, at least
                    // 3 ticks and lost health.
                    yield return W(3.5f);
                    yield return Shot("brand-rot-stacked", 0.05f);
                    var stacks = PassiveTree.Gems.Brands.StacksOn(host);
                    Ac(stacks >= 3 && PassiveTree.Gems.Brands.RotTicks - ticks0 >= 3 && Hp(host) < hp0,
                        $"Rot stacks and rots its host: {stacks} stacks, {PassiveTree.Gems.Brands.RotTicks - ticks0} ticks, foe {hp0:0} -> {Hp(host):0}");
                    yield return CastAt("spell-rot-brand", host);
                    yield return W(0.4f);
                    // Casting a second Rot at the same host is expected to go to other, since each
                    // foe holds one.
                    Ac(PassiveTree.Gems.Brands.On(host, "spell-rot-brand") == 1 && PassiveTree.Gems.Brands.On(other, "spell-rot-brand") == 1, "a second Rot at the same foe brands the other one: one per foe");
                    // Removing other leaves heir as the only foe the brand can jump to.
                    PassiveTree.Gems.Brands.Drop(other);
                    GbKill(other);
                    var heir = Foe(8f, -2.5f);
                    yield return W(0.5f);
                    var kept = PassiveTree.Gems.Brands.StacksOn(host);
                    // Jumps is snapshotted again right before the kill, so only this death's jump
                    // counts.
                    j0 = PassiveTree.Gems.Brands.Jumps;
                    Slay(host);
                    yield return SpWait(() => PassiveTree.Gems.Brands.Jumps > j0, 1.5f);
                    yield return W(ArenaBumpsMax);
                    // Stacks kept are floor(kept × keep): 5 stacks with keep 0.5 carry 2. The
                    // result must be at least 1.
                    Ac(PassiveTree.Gems.Brands.Jumps > j0 && PassiveTree.Gems.Brands.On(heir, "spell-rot-brand") == 1
                        && PassiveTree.Gems.Brands.LastJumpStacks == Mathf.FloorToInt(kept * rotGem.P("keep")) && PassiveTree.Gems.Brands.LastJumpStacks >= 1,
                        $"its host died: it jumped to the next foe keeping {PassiveTree.Gems.Brands.LastJumpStacks} of {kept} stacks");
                    yield return Shot("brand-rot-jump", 0.05f);
                    Free();
                }
            }
            finally
            {
                // Runs even when the test stops early, so the aim, controls, foes, spells and
                // board never outlive it.
                PassiveTree.Gems.SpellGems.TestAim = null;
                if (ctl != null) ctl.enabled = true;
                Clean0(foes);
                PassiveTree.Gems.NewSpells.ClearAll();
                // The board is set first; Invalidate, SchemeChanged and AltAttacks.Refresh then
                // rebuild from the restored board, so this order must hold.
                if (savedBoard != null) PassiveTree.Gems.GemPlayer.TestSet(PassiveTree.Gems.BoardState.Parse(savedBoard));
                else PassiveTree.Gems.GemPlayer.TestSet(PassiveTree.Gems.BoardState.Fresh());
                PassiveTree.Gems.GemPlayer.Invalidate();
                PassiveTree.Gems.GemRuntime.SchemeChanged();
                AltAttacks.Refresh();
                PassiveTree.Gems.GemPlayer.CombatLockOff = false;
            }
            Clear(p);
            Rows(Array.Empty<Mod>());
            // Shown is indexed by Look value; Count is left out of the printout.
            var ab = PassiveTree.Gems.BrandLooks.Shown;
            Line("  looks shown: " + string.Join(AgComma, Enum.GetValues(typeof(PassiveTree.Gems.BrandLooks.Look)).Cast<PassiveTree.Gems.BrandLooks.Look>()
                .Where(l => l != PassiveTree.Gems.BrandLooks.Look.Count).Select(l => l + " " + ab[(int)l]).ToArray()));
            Line("  brands1123: " + (acBad == 0 ? "OK" : acBad + " FAIL(s)") + "; errors: " + ErrStop());
        }
    }
}
