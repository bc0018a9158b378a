/*
 * Runs two coroutine self-tests on a player, each bracketed by ErrStart and ErrStop, with the
 * state in `f` counting problems for the summary line. The first applies a conversion row to a
 * wielded sledge and previews each notable node that adds positive club damage, expecting
 * Demolisher hit and DPS never to fall. It then triggers a warpike's area secondary attack on a
 * sturdy spawned greydwarf. The second measures bow draw times under a Harmony prefix on
 * Player.SetControls and compares them across row sets, then checks the Rain keystone at tree
 * power 2. It finishes with a staff bolt's spawn point and a training dummy's recovery, after
 * removing the prefix.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using PassiveTree.UI;
using UnityEngine;

namespace PassiveTree;

public static partial class SelfTest
{
    public static IEnumerator t1847ClubNodesMode(Player p)
    {
        ErrStart();
        // The final summary prints OK only while `bad` is still zero.
        var f = new agc { bad = 0 };
        Clear(p);
        // Rows applies this row before the arena, so the sledge preview below is computed with it.
        var mapped = new Mod(Stat.Conversion, 0.5f, false) { Overs = new[] { Subject.Blunt, Subject.Fire } };
        Rows(mapped);
        yield return ToArena(p);
        var mace = GiveRaw(p, "SledgeDemolisher");
        mace.m_gridPos = new Vector2i(1, 0);
        yield return Wield(p, mace, 4f);
        yield return W(.4f);
        TreeWindow.Ensure();
        var tw = TreeWindow.Instance;
        tw.Open();
        // Nodes are read only after the window finishes building; after a fixed 3 s wait it polls
        // every 0.3 s.
        yield return W(3f);
        while (tw.Building) yield return W(.3f);
        // Notables need a DamagePct row with a positive value and Clubs among its Overs; rows with
        // null Overs are excluded.
        var notables = Tree.Nodes.Values
            .Where(n => n.Size == NodeSize.Notable && n.Mods.Any(m => m.Key == Stat.DamagePct
                && m.Value > 0 && m.Overs != null && m.Overs.Contains(Subject.Clubs))).ToArray();
        foz(notables.Length != 0, "t1847 notable club-damage nodes found: " + notables.Length, ref f);
        foreach (var h in notables)
        {
            tw.TestDmgPanel(h);
            // The 0.01 tolerance absorbs float noise: a hit going from 120.00 to 119.995 still
            // passes, but 119.98 does not.
            foreach (var l in Preview.Lines.Where(l => l.Rows == null && l.Name.IndexOf("Demolisher",
                 StringComparison.OrdinalIgnoreCase) >= 0).ToArray())
                foz(l.HitNext >= l.HitNow - .01f && l.DpsNext >= l.DpsNow - .01f,
                    string.Format("t1847 {0} {1}, {2}: hit {3:0.00}->{4:0.00}; DPS {5:0.00}->{6:0.00}",
                    h.Id, h.Name, l.Name, l.HitNow, l.HitNext, l.DpsNow, l.DpsNext), ref f);
        }
        yield return Shot("t1847-club-node", .2f);
        tw.Close();
        Clear(p);
        Rows();
        // The `?.` makes prefabs without an ItemDrop compare as null, which is never Area, so they
        // are skipped.
        var warpike = ObjectDB.instance.m_items.FirstOrDefault(g => g != null
            && g.name.IndexOf("Warpike", StringComparison.OrdinalIgnoreCase) >= 0
            && g.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_secondaryAttack.m_attackType == Attack.AttackType.Area);
        foz(warpike != null, "t1845 Warfare warpike area-attack prefab present", ref f);
        if (warpike != null)
        {
            var pike = GiveRaw(p, warpike.name);
            yield return Wield(p, pike, 4f);
            yield return W(.4f);
            // The target is 1.5 m ahead, facing the player; 10000 health lets it survive while the
            // loss stays measurable.
            var target = RcSpawn("Greydwarf", p.transform.position + p.transform.forward * 1.5f, -p.transform.forward);
            target.SetMaxHealth(10000f);
            target.SetHealth(10000f);
            Calm(new List<Character> { target });
            Face(p, target);
            p.AddStamina(999f);
            float before = target.GetHealth();
            // The second argument requests the secondary attack.
            bool started = p.StartAttack(null, true);
            // The attack is captured before the 3 s wait, so the check inspects the attack that
            // was just started.
            var attack = p.m_currentAttack;
            yield return W(3f);
            // This passes only if the attack started, exists, is not classed as a slam by
            // Slams.IsSlam, and lowered the target's health.
            foz(started && attack != null && !Slams.IsSlam(attack) && target.GetHealth() < before,
                string.Format("t1845 {0} native secondary {1}, started={2}, HP {3:0.00}->{4:0.00}",
                    warpike.name, attack?.m_attackAnimation, started, before, target.GetHealth()), ref f);
            ZNetScene.instance.Destroy(target.gameObject);
        }
        Clear(p);
        Rows();
        Line("  clubs534: " + (f.bad == 0 ? "OK" : f.bad + " problem(s)"));
        Line("  errors: " + ErrStop());
    }

    public static IEnumerator f18BowDrawMode(Player p)
    {
        ErrStart();
        var f = new agd { p = p, bad = 0, hold = AccessTools.Field(typeof(Player), "m_attackHold") };
        Clear(f.p);
        Rows();
        yield return W(0.3f);
        f.bow = Give(f.p, "BowFineWood");
        // 100 ArrowWood are added so every measured draw has ammunition.
        f.p.GetInventory().AddItem("ArrowWood", 100, 1, 0, 0L, "", false, false);
        yield return Wield(f.p, f.bow, 4f);
        f.skill = f.p.GetSkillFactor(f.bow.m_shared.m_skillType);
        // The base draw time falls linearly with the skill factor: a minimum of 2.5 s at skill 0.5
        // gives Lerp(2.5, 0.5, 0.5) = 1.5 s.
        f.vanilla = Mathf.Lerp(f.bow.m_shared.m_attack.m_drawDurationMin, f.bow.m_shared.m_attack.m_drawDurationMin * 0.2f, f.skill);
        // Using its own Harmony id means UnpatchSelf later removes only this prefix.
        var visor = new Harmony("pov.selftest.combat1019");
        visor.Patch(AccessTools.Method(typeof(Player), "SetControls"),
            prefix: new HarmonyMethod(typeof(SelfTest), nameof(F18Ctl)) { priority = 0 });
        // Iterator methods cannot take ref or out parameters, so a one-element array carries each
        // measured duration, which is read right after each call.
        float[] dur = new float[1];
        yield return f.qwi("no rows", dur);
        float none = dur[0];
        yield return f.qwi("+22% draw speed", dur, new Mod(Stat.DrawSpeedPct, 0.22f, false));
        float draw25 = dur[0];
        yield return f.qwi("+22% and +10% with bows", dur, new Mod(Stat.DrawSpeedPct, 0.22f, false),
            new Mod(Stat.DrawSpeedPct, 0.10f, false) { Overs = new[] { Subject.Bows } });
        float groupedBows = dur[0];
        yield return f.qwi("+22% and legacy +10% bow draw", dur,
            new Mod(Stat.DrawSpeedPct, 0.22f, false), new Mod(Stat.BowDrawSpeedPct, 0.10f, false));
        float legacyDraw = dur[0];
        yield return f.qwi("+22% and 10% increased with bows", dur,
            new Mod(Stat.DrawSpeedPct, 0.22f, false),
            new Mod(Stat.DrawSpeedPct, 0.10f, false) { Form = Form.Inc, Overs = new[] { Subject.Bows } });
        float increasedDraw = dur[0];
        yield return f.qwi("+22%, +10% with bows, Rain of Arrows x0.5", dur,
            new Mod(Stat.DrawSpeedPct, 0.22f, false),
            new Mod(Stat.DrawSpeedPct, 0.10f, false) { Overs = new[] { Subject.Bows } },
            new Mod(Stat.DrawSpeedPct, -0.50f, false) { Form = Form.More });
        float restricted = dur[0];
        // Each bow row must cut the time at least 3% below +22% alone; with draw25 at 1.60 s, each
        // must be under 1.552 s. The More -50% row must make the draw slower than the grouped-bows
        // case.
        bool invertsToExpected = none > 0 && draw25 > 0 && draw25 < none * LumShare &&
            groupedBows < draw25 * 0.97f && legacyDraw < draw25 * 0.97f && increasedDraw < draw25 * 0.97f &&
            restricted > groupedBows;
        f.qwh(invertsToExpected,
            string.Format("t1340 draw times: none {0:0.00}, +22% {1:0.00}, +bows {2:0.00}, legacy {3:0.00}, inc {4:0.00}, Rain {5:0.00} s (expected each bow row faster than +22% alone, Rain slower)",
                none, draw25, groupedBows, legacyDraw, increasedDraw, restricted));
        // This finds a keystone whose More DrawSpeedPct row is negative.
        f.rainNode = Tree.Nodes.Values.FirstOrDefault(n => n.Size == NodeSize.Keystone
            && n.Mods.Any(m => m.Key == Stat.DrawSpeedPct && m.More && m.Value < 0));
        if (f.rainNode == null)
            Line("  t1340 Rain of Arrows node: SKIP, not in this tree");
        else
        {
            // The tree power is saved here and restored afterwards, and 0.5 s waits let each
            // change take effect before nodes are read.
            float prevPower = Plugin.TreePower.Value;
            Plugin.TreePower.Value = 2;
            yield return W(0.5f);
            // The node is fetched again after the power change instead of reusing the earlier
            // reference.
            f.rainNode = Tree.Nodes.Values.FirstOrDefault(f.qwj);
            var rainDraw = f.rainNode.Mods.First(m => m.Key == Stat.DrawSpeedPct && m.More);
            var rainDamage = f.rainNode.Mods.FirstOrDefault(m => m.Key == Stat.DamagePct && m.More);
            // The draw row must be -0.5 within 0.01, i.e. x0.5, and the damage row is held to the
            // same value.
            f.qwh(Mathf.Abs(rainDraw.Value + .5f) < .01f && (rainDamage.Key != Stat.DamagePct ||
                Mathf.Abs(rainDamage.Value + .5f) < .01f),
                string.Format("t1340/t1355 {0} at tree power 2: draw x{1:0.##}, damage x{2:0.##} (expected x0.5, x0.5)",
                    f.rainNode.Name, 1 + rainDraw.Value, 1 + rainDamage.Value));
            Plugin.TreePower.Value = prevPower;
            yield return W(0.5f);
        }
        Rows();
        // The hold flag is cleared before the prefix is removed.
        f18Hold = false;
        visor.UnpatchSelf();
        Clear(f.p);
        yield return W(0.3f);
        var staff = Give(f.p, "StaffFireball");
        yield return Wield(f.p, staff, 4f);
        f.p.AddEitr(999f);
        f.p.AddStamina(999f);
        // If AddEitr still leaves less than 100, eitr is set directly so the staff can cast.
        if (f.p.GetEitr() < 100f) f.p.m_eitr = 100f;
        bool started = f.p.StartAttack(null, false);
        var attack = f.p.m_currentAttack;
        yield return W(0.25f);
        if (!started || attack == null) Line("  t1337: SKIP, the staff attack did not start");
        else
        {
            // GetProjectileSpawnPoint returns through out parameters; reflection's Invoke writes
            // them back into this array, so index 0 holds the spawn point.
            var spawnArgs = new object[] { Vector3.zero, Vector3.zero };
            AccessTools.Method(typeof(Attack), "GetProjectileSpawnPoint").Invoke(attack, spawnArgs);
            Vector3 hand = (Vector3)spawnArgs[0];
            Vector3 bodyPoint = f.p.m_visEquipment.m_rightHand.position;
            // This fixed point only supplies the comparison distance in the message; the check
            // itself uses the right hand.
            Vector3 expected = f.p.transform.position + f.p.transform.up * attack.m_attackHeight + f.p.transform.forward * attack.m_attackRange;
            f.qwh(Vector3.Distance(hand, bodyPoint) < 1.5f, string.Format("t1337 staff bolt starts {0:0.00} m from the right hand (the game's fixed point would be {1:0.00} m) (expected < 1.5)",
                Vector3.Distance(hand, bodyPoint), Vector3.Distance(expected, bodyPoint)));
        }
        yield return W(1.5f);
        attack = null;
        var dummyPrefab = ZNetScene.instance.GetPrefab("piece_TrainingDummy");
        if (dummyPrefab == null) Line("  t1381: SKIP, no piece_TrainingDummy in this game");
        else
        {
            // The dummy is placed 3 m ahead, and the 0.5 s wait lets its components come up before
            // lookup.
            GameObject dummyObject = UnityEngine.Object.Instantiate(dummyPrefab,
                f.p.transform.position + f.p.transform.forward * 3f, Quaternion.identity);
            yield return W(0.5f);
            Character dummy = dummyObject.GetComponentInChildren<Character>();
            if (dummy == null) { Line("  t1381: SKIP, the dummy is not a creature"); ZNetScene.instance.Destroy(dummyObject); }
            else
            {
                var blow = new HitData();
                blow.m_damage.m_blunt = 100000f;
                blow.SetAttacker(f.p);
                blow.m_point = dummy.GetCenterPoint();
                dummy.Damage(blow);
                yield return W(0.5f);
                // The null checks use Unity's overloaded equality, which also treats a destroyed
                // object as null.
                bool aliveAfterBlow = dummy != null && !dummy.IsDead();
                float healthAfterBlow = dummy != null ? dummy.GetHealth() : 0;
                yield return W(3f);
                // After 3 s the dummy must be alive, recognized by Dummy.Is, and at 99% or more of
                // its maximum health: with a maximum of 1000, that means at least 990.
                f.qwh(aliveAfterBlow && Dummy.Is(dummy) && (dummy != null ? dummy.GetHealth() : 0) >= (dummy != null ? dummy.GetMaxHealth() : 0) * .99f,
                    string.Format("t1381 training dummy after a 100000 blow: alive {0}, health {1:0} -> {2:0}/{3:0} 3 s later (expected alive, back to full)",
                        aliveAfterBlow, healthAfterBlow,
                        dummy != null ? dummy.GetHealth() : 0, dummy != null ? dummy.GetMaxHealth() : 0));
                if (dummy != null) ZNetScene.instance.Destroy(dummy.gameObject);
            }
        }
        // Leftover items and rows are cleared so later modes start from an empty state.
        Clear(f.p);
        Rows();
        Line("  combat1019: " + (f.bad == 0 ? "OK" : f.bad + " problem(s)"));
        Line("  errors: " + ErrStop());
    }
}
