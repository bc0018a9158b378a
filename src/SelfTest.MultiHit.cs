/*
 * Checks how MultiHitTargets divides melee damage among several struck objects, first from
 * hand-built hit lists and then from a real club swing. The first leg spawns boars, walls, a rock
 * and a tree, prints the Divisor for three lists next to the expected value, and destroys them.
 * The second leg equips a club, places a high-health boar with three walls behind it and swings
 * six times, recording the health lost per swing; the walls go before the fourth swing, so the
 * last three losses serve as a single-target comparison.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace PassiveTree;

public static partial class SelfTest
{
    private static IEnumerator MultiHitStep(Player p)
    {
        var at = p.transform.position + p.transform.forward * 6f;
        var boar = SpawnGhostObject("Boar", Vector3.zero, ref at);
        var boar2 = SpawnGhostObject("Boar", Vector3.right * 2f, ref at);
        var walls = new List<GameObject>
        {
            SpawnGhostObject("stone_wall_1x1", Vector3.forward * 2f, ref at),
            SpawnGhostObject("stone_wall_1x1", Vector3.forward * 3f, ref at),
            SpawnGhostObject("stone_wall_1x1", Vector3.forward * 4f, ref at)
        };
        var rock = SpawnGhostObject("rock4_copper", Vector3.left * 4f, ref at);
        var tree = SpawnGhostObject("Beech1", Vector3.back * 4f, ref at);
        yield return new WaitForSecondsRealtime(0.5f);
        // one holds four points, so 4 x 0.75 = 3; two and mixed hold three points each, so 3 x
        // 0.75 = 2.25.
        var one = new List<Attack.HitPoint> { HpOf(boar) }.Concat(walls.Select(HpOf)).ToList();
        var two = new List<Attack.HitPoint> { HpOf(boar), HpOf(boar2), HpOf(walls[0]) };
        var mixed = new List<Attack.HitPoint> { HpOf(tree), HpOf(rock), HpOf(walls[1]) };
        Line($"  one boar + 3 walls: divisor {MultiHitTargets.Divisor(null, one):0.##} (expected 3 - vanilla split)");
        Line($"  two boars + wall: divisor {MultiHitTargets.Divisor(null, two):0.##} (expected 2.25 - vanilla split)");
        Line($"  tree + rock + wall: divisor {MultiHitTargets.Divisor(null, mixed):0.##} (expected 2.25 - vanilla split; slams alone never split)");
        foreach (var g in new[] { boar, boar2, rock, tree }.Concat(walls))
            if (g != null) ZNetScene.instance.Destroy(g);
        Clear(p);

        // Second leg: a real club swing, real split damage.
        var clubItem = Give(p, "Club");
        p.EquipItem(clubItem);
        var fwd = p.transform.forward;
        fwd.y = 0f;
        fwd.Normalize();
        // The boar stands 1.6 m ahead on the flattened forward; the walls stand 2.4 m ahead at
        // sideways offsets -1.1, 0 and 1.1 m, since Cross(up, fwd) is the right-hand direction,
        // for example +x when fwd is +z.
        var living = Object.Instantiate(ZNetScene.instance.GetPrefab("Boar"),
                p.transform.position + fwd * 1.6f, Quaternion.identity)
            .GetComponent<Character>();
        // 10000 health keeps the boar alive through all six swings.
        living.SetMaxHealth(10000f);
        living.SetHealth(10000f);
        var memberWalls = new List<GameObject>();
        for (var i = 0; i < 3; i++)
            memberWalls.Add(Object.Instantiate(ZNetScene.instance.GetPrefab("stone_wall_1x1"),
                p.transform.position + fwd * 2.4f + Vector3.Cross(Vector3.up, fwd) * (i - 1) * 1.1f,
                Quaternion.LookRotation(fwd)));
        yield return new WaitForSecondsRealtime(1f);
        Calm(new List<Character> { living });
        p.SetLookDir(fwd);
        var losses = new List<float>();
        for (var i = 0; i < 6; i++)
        {
            if (i == 3)
            {
                foreach (var wall in memberWalls)
                    if (wall != null) ZNetScene.instance.Destroy(wall);
                yield return new WaitForSecondsRealtime(0.5f);
            }

            var before = living.GetHealth();
            // Reset before each swing so the value read after the 1.6 s wait belongs to that swing
            // alone.
            MultiHitTargets.LastHits = -1;
            p.StartAttack(living, false);
            yield return new WaitForSecondsRealtime(1.6f);
            // Loss is the health before the swing minus the health after the wait.
            losses.Add(before - living.GetHealth());
            if (i == 0)
                Line($"  real club swing, walls behind: objects struck {MultiHitTargets.LastHits}, " +
                     $"divisor {MultiHitTargets.LastDivisor:0.##} (game: {Mathf.Max(1, MultiHitTargets.LastHits) * 0.75f:0.##}; -1 = the split never ran)");
        }

        // The first three losses are with walls and the last three without, so comparing them
        // shows how much the walls split the damage.
        Line($"  boar lost: with walls {losses[0]:0.0}/{losses[1]:0.0}/{losses[2]:0.0}, " +
             $"without {losses[3]:0.0}/{losses[4]:0.0}/{losses[5]:0.0}");
        ZNetScene.instance.Destroy(living.gameObject);
        foreach (var w in memberWalls)
            if (w != null) ZNetScene.instance.Destroy(w);
    }

    // A prefab set down at an offset from the spot the hit lists are built around.
    private static GameObject SpawnGhostObject(string prefab, Vector3 offset, ref Vector3 at) =>
        Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), at + offset, Quaternion.identity);

    // A hit point on the object, as an attack lists what it struck.
    private static Attack.HitPoint HpOf(GameObject go) => new Attack.HitPoint { go = go };
}
