/*
 * Runs a coroutine self-test that clears the player's surroundings, turns on god mode, moves to
 * the arena and then stages two fights. Part a runs only when monolith guards are enabled. It
 * plants trees and rocks around a placed monolith, starts a siege and checks that guards rise near
 * the terrain, that the planted objects are removed, and that exactly one dome appears and then
 * leaves when the siege is dropped. Part b plants around an altar point and twice summons a boss
 * there, checking grounding and that one dome lives and dies with it. All dome counts are measured
 * against a baseline taken before any fight, so domes that were already standing do not skew the
 * results.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        private static IEnumerator Domes1112(Player p)
        {
            Clear(p);
            Rows();
            p.SetGodMode(true);
            yield return ToArena(p);

            // Baseline dome count; every later dome check subtracts this, so one dome per fight
            // means a difference of exactly 1.
            int domes0 = RunicDome.Standing();
            Line($"  domes standing before: {domes0}");
            // The check needs exactly two replaced reads; any other count is reported as a
            // failure.
            ECheck(AttackerlessHits.Swapped == 2, $"MineRock.RPC_Hit reads an absent attacker as none: {AttackerlessHits.Swapped} unguarded reads replaced (expected 2)");

            int smalls = 0;
            // Counts only those prefabs that exist and carry MineRock, so the check fails if
            // neither small-rock type is available to plant.
            foreach (string nm in new[] { "MineRock_Stone", "MineRock_Copper" })
            {
                var pf = ZNetScene.instance.GetPrefab(nm);
                if (pf != null && pf.GetComponent<MineRock>() != null) smalls++;
            }
            ECheck(smalls > 0, $"small rocks (MineRock) among the planted: {smalls}");

            var planted = new List<GameObject>();
            try
            {
                // a) trees and rocks around a siege monolith, then the siege
                if (!MonolithGuards.On)
                {
                    Line("  a) SKIP guards are off in this config");
                }
                else
                {
                    // The stone goes 14 m ahead of the player and the clutter within 11 m of it.
                    Vector3 pos = p.transform.position + Fw(p) * 14f;
                    planted.AddRange(Plant(pos, 11f));
                    Line($"  a) planted {planted.Count} trees and rocks around the stone");
                    yield return W(1.5f);

                    // Skips destroyed entries and rocks whose net view is missing or invalid, and
                    // takes the first usable small rock.
                    var any = planted.Select(g => g == null ? null : g.GetComponent<MineRock>()).FirstOrDefault(r => r != null && r.m_nview != null && r.m_nview.IsValid());
                    if (any != null)
                    {
                        // A fresh HitData for each blow, with a point and pickaxe damage but no
                        // attacker.
                        HitData Blow()
                        {
                            var h = new HitData();
                            h.m_damage.m_pickaxe = 10f;
                            h.m_point = any.transform.position;
                            return h;
                        }
                        string raw = AgNone, fixedBlow = AgNone;
                        // The same blow runs once with the fix disabled and once with it enabled;
                        // a throw records the inner exception's type name when there is one, and
                        // without a throw the value stays AgNone.
                        AttackerlessHits.WithoutFix(() => { try { any.Damage(Blow()); } catch (Exception e) { raw = "" + (e.InnerException ?? e).GetType().Name; } });
                        try { any.Damage(Blow()); } catch (Exception e) { fixedBlow = "" + (e.InnerException ?? e).GetType().Name; }
                        Line($"  a) attacker-less blow on {any.name}: game's own RPC_Hit threw {raw}, with the fix {fixedBlow}");
                        ECheck(fixedBlow == AgNone, "a) with the fix an attacker-less blow on a small rock does not throw");
                    }

                    GameObject prefab = ZNetScene.instance.GetPrefab("PT_RuneMonolith");
                    pos.y = GroundUnder(pos);
                    GameObject go = UnityEngine.Object.Instantiate(prefab, pos, Quaternion.identity);
                    yield return W(1.5f);
                    // Falls back to a lookup by position when the spawned object has no
                    // RuneMonolith among its children.
                    RuneMonolith mon = go.GetComponentInChildren<RuneMonolith>() ?? RuneMonolith.At(pos);
                    ECheck(mon != null && mon.View != null && mon.View.IsValid(), "a) monolith placed");
                    if (mon != null)
                    {
                        // Uses the settled position, so guard lookups and the siege refer to where
                        // the stone actually stands.
                        pos = mon.transform.position;
                        bool started = Monoliths.Renew(p, pos, false);
                        ECheck(started && MonolithGuards.Live, $"a) the siege starts (renewed {started}, live {MonolithGuards.Live})");

                        var guards0 = new List<Character>();
                        // Polls every 0.5 s for up to 40 tries (20 s), and stops early once guards
                        // appear or the siege is no longer live.
                        for (int i = 0; i < 40 && guards0.Count == 0 && MonolithGuards.Live; i++)
                        {
                            yield return W(0.5f);
                            guards0 = GuardsAt(pos);
                        }
                        yield return W(1f);   // spawns land over several frames
                        guards0 = GuardsAt(pos);
                        ECheck(guards0.Count > 0, $"a) guards rose: {guards0.Count}");
                        // A planted object still counts only while it has a tree or rock component
                        // and a valid net view; destroyed ones drop out through Unity's null
                        // check.
                        int left = planted.Count(g => g != null && (g.GetComponent<TreeBase>() != null || g.GetComponent<MineRock>() != null || g.GetComponent<MineRock5>() != null) && g.GetComponent<ZNetView>()?.IsValid() == true);
                        ECheck(left == 0, $"a) the arena is cleared over frames: {left} planted trees/rocks still standing (expected 0)");
                        // Takes the guard standing highest above the terrain, and 0 when no guards
                        // rose, so an empty list cannot fail this check.
                        float above = guards0.Count > 0 ? guards0.Max(c => c.transform.position.y - GroundUnder(c.transform.position)) : 0f;
                        ECheck(above < 3f, $"a) guards stand on the ground inside the dome (highest {above:0.0} m above the terrain)");
                        ECheck(RunicDome.Standing() - domes0 == 1, $"a) one dome during the siege: {RunicDome.Standing() - domes0}");

                        MonolithGuards.Drop();
                        // Waits up to 8 s for the dome count to return to the baseline.
                        for (int i = 0; i < 16 && RunicDome.Standing() > domes0; i++) yield return W(0.5f);
                        ECheck(RunicDome.Standing() == domes0, $"a) the dome goes with the siege: {RunicDome.Standing() - domes0} left");
                        foreach (Character c in GuardsAt(pos))
                        {
                            // Ownership is claimed before Destroy, so this peer is the one allowed
                            // to remove the networked object.
                            if (c != null && c.m_nview != null && c.m_nview.IsValid()) { c.m_nview.ClaimOwnership(); ZNetScene.instance.Destroy(c.gameObject); }
                        }
                        if (mon.View != null && mon.View.IsValid()) { mon.View.ClaimOwnership(); ZNetScene.instance.Destroy(mon.gameObject); }
                    }
                    Sweep(planted);
                    planted.Clear();
                    yield return W(1f);
                }

                // b) trees and rocks around the altar, then the boss standing on it
                Vector3 altar = p.transform.position + Fw(p) * 16f;
                altar.y = GroundUnder(altar);
                planted.AddRange(Plant(altar, 14f));
                Line($"  b) planted {planted.Count} trees and rocks around the altar");
                yield return W(1.5f);

                // A second summon at the same altar must also raise exactly one dome and clear it
                // again.
                for (int trial = 1; trial <= 2; trial++)
                {
                    // The boss spawns 6 m beyond the altar and faces back toward the player.
                    Vector3 at = altar + Fw(p) * 6f;
                    Character boss = MonolithBoss.Summon(MonolithBoss.Rungard, at, Quaternion.LookRotation(-Fw(p)), altar);
                    ECheck(boss != null, $"b{trial}) boss summoned");
                    if (boss == null) break;
                    // Waits up to 6 s for a dome to appear, then another 1.5 s for the boss to
                    // settle.
                    for (int i = 0; i < 12 && RunicDome.Standing() == domes0; i++) yield return W(0.5f);
                    yield return W(1.5f);
                    float above = boss.transform.position.y - GroundUnder(boss.transform.position);
                    ECheck(above < 3f, $"b{trial}) boss stands on the ground ({above:0.0} m above the terrain)");
                    ECheck(RunicDome.Standing() - domes0 == 1, $"b{trial}) one dome while the boss lives: {RunicDome.Standing() - domes0}");

                    boss.m_nview.ClaimOwnership();
                    boss.SetHealth(0f);
                    // Keeps waiting, up to 8 s, while a dome remains or the boss is still alive; a
                    // destroyed boss compares equal to null and stops the wait.
                    for (int i = 0; i < 16 && (RunicDome.Standing() > domes0 || boss != null && !boss.IsDead()); i++) yield return W(0.5f);
                    ECheck(boss == null || boss.IsDead(), $"b{trial}) the boss fell");
                    ECheck(RunicDome.Standing() == domes0, $"b{trial}) the dome goes with the boss: {RunicDome.Standing() - domes0} left");
                    yield return W(2f);
                    if (boss != null && boss.m_nview != null && boss.m_nview.IsValid()) { boss.m_nview.ClaimOwnership(); ZNetScene.instance.Destroy(boss.gameObject); }
                    yield return W(1f);
                }
            }
            finally
            {
                // Runs when the iterator ends or throws, so planted objects are swept and any
                // siege is dropped even after a failed step.
                Sweep(planted);
                MonolithGuards.Drop();
            }
        }
    }
}
