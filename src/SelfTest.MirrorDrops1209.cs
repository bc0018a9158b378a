/*
 * Runs one developer self-test as a coroutine that yields between phases so spawns, deaths and
 * drops can settle. It spawns two boars and tags one through its ZDO as the far side's. It
 * compares their vanilla drop rolls, real drops and kill-reward counter after each kill. It rolls
 * the mirror event tables many times with fixed seeds to check totem rate and level, then crosses
 * a live boss mirror. A finally block tears down the room and mirror, and the step ends with a
 * summary line and a PASS or FAIL line chosen by acBad.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using Jotunn.Managers;
using PassiveTree.Encounters.Mirror;
using PassiveTree.Loot;
using UnityEngine;
using Object = UnityEngine.Object;

namespace PassiveTree
{
    /// <summary>
    /// Dev-only self-tests. Every step appends one PASS/FAIL line to the test log,
    /// so a failure names the step and a green run is a pass.
    ///
    /// mirrordrops1209: the far side's creatures and their drops. A mirror's creature
    /// drops nothing of the game's own list (MirrorRules.OfMirror), yet the mod's kill
    /// reward is still rolled for it. The mirror events' tables leave totems at the
    /// expected rate and level, and a beaten mirror pays once.
    /// </summary>
    public static partial class SelfTest
    {
        private static IEnumerator MirrorDrops1209Step(Player p)
        {
            // ErrStart pairs with the ErrStop in the summary line at the end. acBad must start at
            // zero because the final verdict reads only acBad == 0.
            ErrStart();
            acBad = 0;
            yield return ToArena(p);
            Clear(p);
            p.SetGodMode(true);

            var zs = ZoneSystem.instance;
            var scene = ZNetScene.instance;
            // Forward is flattened to the ground plane before normalizing so spawns stay level
            // when the player looks up or down. Side is the horizontal perpendicular: forward
            // (0,0,1) gives side (1,0,0).
            var fwd = p.transform.forward; fwd.y = 0f; fwd.Normalize();
            var side = Vector3.Cross(Vector3.up, fwd);
            // Declared outside the try so the finally block can remove the boss mirror even if the
            // step ends early or throws.
            MirrorEncounter boss = null;
            try
            {
                // Two boars in front.
                Character a, b;
                // Both boars stand 8 m ahead and 12 m apart, facing back toward the player.
                var base_ = p.transform.position + fwd * 8f;
                a = RcSpawn("Boar", base_ - side * 6f, -fwd);
                b = RcSpawn("Boar", base_ + side * 6f, -fwd);
                yield return W(0.6f);
                Ac(a != null && b != null, "two boars stand in front");
                // Without both boars nothing below can run, so the step ends here. The finally
                // block still runs, with boss still null.
                if (a == null || b == null) yield break;

                // Their brains stay off: they stand, and the only damage is the test's.
                foreach (var ch in new[] { a, b })
                {
                    var m = ch.GetComponent<MonsterAI>();
                    // Disabling the AI component keeps the boars in place, so their positions stay
                    // valid for the drop counts taken near them.
                    if (m != null) m.enabled = false;
                }

                // Tag B as the far side's: both the mirror rules and the vanilla
                // drop lock must see it.
                b.m_nview.GetZDO().Set("pt.mirror.of", 1);
                // Both checks run right after the ZDO key is set, so they show that each lookup
                // reads that key and not some other mark.
                Ac(MirrorRules.OfMirror(b) && !MirrorRules.OfMirror(a),
                    "one of them is the far side's (pt.mirror.of)");
                Ac(RarityLoot.NoTable(b) && !RarityLoot.NoTable(a),
                    "the vanilla drop lock knows the far side's");
                int dA = 0, dB = 0;
                var cdA = a.GetComponent<CharacterDrop>();
                var cdB = b.GetComponent<CharacterDrop>();
                // Summing twenty rolls means one empty roll cannot fail the world boar's check. dB
                // must stay at zero across every roll.
                for (int i = 0; i < 20; i++)
                {
                    dA += cdA != null ? cdA.GenerateDropList().Count : 0;
                    dB += cdB != null ? cdB.GenerateDropList().Count : 0;
                }
                Ac(dA > 0, "the world's boar rolls its vanilla list " + "(" + dA + " rows in 20 rolls)");
                Ac(dB == 0, "the far side's boar rolls nothing " + "(" + dB + " rows in 20 rolls)");

                // Counter values are read just before each kill, so each check measures exactly
                // one increment whatever earlier steps left behind.
                int rolls0 = LootDrops.KillRewardRolls;
                // The position is taken before the kill, since drops are counted around where the
                // boar stood.
                Vector3 posA = a.transform.position;
                Slay(a, p);
                // Waiting on a condition, up to 14 s, returns as soon as the world boar's drops
                // appear instead of sleeping a fixed time.
                yield return Until(() => VanillaNear(posA, 5f) > 0, 14f);
                int vanillaA = VanillaNear(posA, 5f);
                Ac(vanillaA > 0, "the world's boar drops its meat and leather " + "(" + vanillaA + " items)");
                Ac(LootDrops.KillRewardRolls == rolls0 + 1, "the mod's kill reward rolled for it " + "(" + (LootDrops.KillRewardRolls - rolls0) + ")");

                int rolls1 = LootDrops.KillRewardRolls;
                Vector3 posB = b.transform.position;
                Slay(b, p);
                // Nothing is expected from the far side's boar, so there is no condition to wait
                // on. A fixed delay is used before counting.
                yield return W(GbClear);
                int vanillaB = VanillaNear(posB, 5f);
                Ac(vanillaB == 0, "the far side's boar drops nothing of the game's " + "(" + vanillaB + " items, death and carcass)");
                Ac(LootDrops.KillRewardRolls == rolls1 + 1
                    && LootDrops.LastKillRewarded == "Boar",
                    "and the mod's kill reward is still rolled for it " + "(" + (LootDrops.KillRewardRolls - rolls1) + ", " + LootDrops.LastKillRewarded + ")");

                // Sweep the world boar's drops.
                foreach (var d in ItemDrop.s_instances.ToArray())
                {
                    if (d == null) continue;
                    var pf = d.m_itemData?.m_dropPrefab;
                    // Only boar-loot items within 6 m of posA are removed, one metre past the 5 m
                    // radius used to count them. Ownership is claimed before each destroy, as in
                    // every removal here.
                    if (pf != null && BoarLoot.Contains(pf.name)
                        && Vector3.Distance(d.transform.position, posA) < 6f)
                    {
                        var nzv = d.GetComponent<ZNetView>();
                        if (nzv != null && nzv.IsValid())
                        {
                            nzv.ClaimOwnership();
                            scene.Destroy(d.gameObject);
                        }
                    }
                }

                // The event tables, rolled directly: a mirror clear leaves a totem
                // about one roll in two; the Reflection's rewards always hold one,
                // of the source's level.
                var ctx = new LootDrops.Context
                {
                    Source = "mirror", EventId = "mirrordrops1209",
                    Pos = p.transform.position, Level = 47, Gate = p,
                    Biome = "Meadows",
                };
                // Each iteration seeds its own Random from a fixed base plus i, so both the 2000
                // clear rolls and the 60 reflection rolls repeat exactly from run to run.
                int fallbacks = 0, reflections = 0, lostFallback = 0;
                for (int i = 0; i < 2000; i++)
                {
                    var r = new System.Random(1209 + i);
                    foreach (var g in LootDrops.EventRewards("mirror-clear", ctx, r))
                    {
                        if (g.Prefab != null && g.Prefab.name == "PT_MirrorTotem") fallbacks++;
                    }
                }
                for (int i = 0; i < 60; i++)
                {
                    var r = new System.Random(9021 + i);
                    var made = LootDrops.Materialize(ctx,
                        LootDrops.EventRewards("mirror-reflection", ctx, r), r)
                        .Where(MirrorTotem.Is).ToList();
                    if (made.Count > 0) reflections++;
                    // lostFallback counts only runs where every materialized totem has level 47,
                    // matching ctx.Level. It reaches 60 only if all runs made totems and none at a
                    // different level.
                    if (made.Count > 0 && made.All(t => MirrorTotem.LevelOf(t) == 47)) lostFallback++;
                }
                // At a one-in-two rate, 2000 rolls average 1000 totems with a standard deviation
                // near 22 (√500). The 900 to 1100 band is about 4.5 deviations each side, so a
                // true even rate practically never lands outside it.
                Ac(fallbacks > 900 && fallbacks < 1100,
                    "a beaten mirror leaves a totem one roll in two "
                    + "(" + fallbacks + " of " + 2000 + ")");
                Ac(reflections == 60,
                    "the Reflection's rewards always hold a totem "
                    + "(" + reflections + " of " + 60 + ")");
                Ac(lostFallback == 60,
                    "of the source's level (" + lostFallback + " of " + 60 + " at 47)");

                // Live end to end: a boss mirror behind the player, crossed, and
                // its Reflection beaten.
                var spot = p.transform.position - fwd * 14f;
                float gy;
                // If no ground height is found, the spot keeps the player's own height.
                if (zs != null && zs.GetGroundHeight(spot, out gy)) spot.y = gy;
                boss = MirrorEncounter.SpawnBossMirror(spot,
                    Quaternion.LookRotation(fwd).eulerAngles.y, 30, 0);
                yield return W(2.2f);
                // After the 2.2 s wait, the glass is looked up as the one nearest the spawn spot,
                // and its passage is taken from that object.
                var glass = MirrorGlass.Nearest(spot);
                var pass = glass != null ? glass.GetComponent<MirrorPassage>() : null;
                Ac(boss != null && pass != null, "an altar's Looking-Glass stands behind");
                if (pass != null)
                {
                    // The baseline is taken before crossing, so the later count measures only what
                    // the fight adds.
                    int ownTotems0 = CountOf(p, "PT_MirrorTotem");
                    // The player is placed 2 m past the mirror, 16 m behind the starting point
                    // along fwd. SyncTransforms pushes the moved transform into physics before the
                    // wait.
                    p.transform.position = spot - fwd * 2f;
                    Physics.SyncTransforms();
                    yield return W(0.5f);
                    pass.Cross(p);
                    yield return Until(() => MirrorRoom.Active != null, 8f);
                    Ac(MirrorRoom.Active != null, "stepped through to the far side");
                    Character bossIn = null;
                    yield return Until(() => (bossIn = Character.GetAllCharacters().FirstOrDefault(
                        c => c != null && !c.IsDead() && MirrorBoss.Is(c))) != null, 25f);
                    Ac(bossIn != null, "the Reflection comes");
                    if (bossIn != null)
                    {
                        Ac(MirrorRules.OfMirror(bossIn) && RarityLoot.NoTable(bossIn),
                            "it is the far side's: no vanilla table");
                        var mind = bossIn.GetComponent<MirrorBossMind>();
                        if (mind != null) mind.Manual = true;
                        int paid0 = MirrorFight.Rewards;
                        yield return W(1f);
                        Slay(bossIn, p);
                        yield return Until(() => MirrorFight.Rewards > paid0, 15f);
                        Ac(MirrorFight.Rewards == paid0 + 1,
                            "the mirror is beaten and pays once " + "(" + (MirrorFight.Rewards - paid0) + ")");
                        yield return W(1.5f);
                        // One totem comes of the Reflection, of the mirror's level.
                        var fruits = ItemDrop.s_instances.Where(
                            d => d != null && MirrorTotem.Is(d.m_itemData)).Select(d => d.m_itemData)
                            .Concat(p.GetInventory().GetAllItems().Where(MirrorTotem.Is)).ToList();
                        int holding = CountOf(p, "PT_MirrorTotem");
                        Ac(holding == ownTotems0 + 1, "one Looking-Glass Totem comes of the Reflection "
                            + "(" + ownTotems0 + " -> " + holding + ", bag "
                            + p.GetInventory().GetAllItems().Count(MirrorTotem.Is) + ")");
                        Ac(fruits.Count > 0 && fruits.All(t => MirrorTotem.LevelOf(t) == boss.Level),
                            "of the mirror's level "
                            + "(" + string.Join(",", fruits.Select(t => MirrorTotem.LevelOf(t))) + " / "
                            + boss.Level + ")");
                        foreach (var t in p.GetInventory().GetAllItems().Where(MirrorTotem.Is).ToList())
                            p.GetInventory().RemoveItem(t);
                        foreach (var d in ItemDrop.s_instances.Where(
                            d => d != null && MirrorTotem.Is(d.m_itemData)).ToList())
                        {
                            var nzv = d.GetComponent<ZNetView>();
                            if (nzv != null && nzv.IsValid())
                            {
                                nzv.ClaimOwnership();
                                scene.Destroy(d.gameObject);
                            }
                        }
                    }
                }
            }
            finally
            {
                // Cleanup runs on every exit path, whether the step ends normally, breaks early or
                // throws. It leaves the mirror room if one is active and destroys the boss mirror
                // after claiming it.
                if (MirrorRoom.Active != null) MirrorRoom.Leave();
                if (boss != null)
                {
                    var nzv = boss.GetComponent<ZNetView>();
                    if (nzv != null && nzv.IsValid()) { nzv.ClaimOwnership(); scene.Destroy(boss.gameObject); }
                }
            }
            yield return W(1f);

            // The summary line carries the failure count and ErrStop's result. The verdict line
            // reads PASS only when acBad is still zero.
            Line("  mirrordrops1209: " + acBad + " FAIL(s); errors: " + ErrStop());
            Line(acBad == 0 ? "PASS mirrordrops1209" : "FAIL mirrordrops1209");
        }

    }
}
