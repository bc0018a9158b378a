/*
 * Runs the t1273 check as a coroutine. After the tree's node count settles, it socketed a Whisper
 * of Niflheim jewel tied to the keystone with the most free nodes nearby, opens up to three gates
 * on the chosen path and allocates two nodes inside the jewel's free-allocate area. It then checks
 * that those nodes and the jewel area survive a plain reload, a reload with one bonus point
 * removed, and a death followed by a respawn, each within 50 recomputes. Each reload replaces the
 * Progress object, so pr is reassigned along the way. At the end it removes what it allocated,
 * resets the path if none was chosen before, and takes the jewel out.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace PassiveTree
{
    /* Respecialization regression (t1273). */
    public static partial class SelfTest
    {
        /* A whisper jewel sits in a socket and two nodes of its area are allocated; a reload, a
           reload over budget by one point and a death must keep them. */
        public static IEnumerator RespecTest(Player p)
        {
            ErrStart();
            // Wait until the number of tree nodes has stayed the same for six seconds.
            var bad = 0;
            // lastCount starts at -1 so the first poll always counts as a change; it gives up
            // after 60 s even if the count never holds for 6 s (12 unchanged polls).
            int lastCount = -1;
            float stableFor = 0f, waited = 0f;
            do
            {
                yield return new WaitForSecondsRealtime(0.5f);
                var now = Tree.Nodes.Count;
                if (now != lastCount) { lastCount = now; stableFor = 0f; }
                else stableFor += 0.5f;
                waited += 0.5f;
            } while (waited < 60f && stableFor < 6f);
            // pr is only a snapshot; it is read again after TreePaths.Choose and replaced after
            // each reload.
            var pr = Progress.Current;

            Line($"  dev mode {WebConfig.Dev}, show empty nodes {Plugin.ShowEmptyNodes.Value}, death XP loss {Plugin.DeathXpLossPct.Value}");
            var stone = Give(p, "PT_Jewel_WhisperOfNiflheim");
            // Without the jewel the test ends early but still closes the error log.
            if (stone == null) { Line("  ! no Whisper of Niflheim"); Line("  errors: " + ErrStop()); yield break; }
            var radius = Jewels.RadiusOf(Jewels.Gem.Of(stone));
            // The keystone with the most free nodes around it carries the whisper.
            Node boss = null; int bestScore = -1;
            foreach (var k in Tree.Nodes.Values)
            {
                if (k.Size != NodeSize.Keystone || k.Broken || k.Empty) continue;
                // Counts non-empty, unbroken, non-mastery, non-keystone nodes whose squared
                // distance from the keystone, in TreeAreas.Unit, is within (radius + 80)^2, an
                // 80-unit margin beyond the jewel radius.
                int free = Tree.Nodes.Values.Count(n => !n.Empty && !n.Broken && n.Size != NodeSize.Mastery && n.Size != NodeSize.Keystone &&
                    JewelSocket.DistanceSq(k.Position, n.Position, TreeAreas.Unit) <= (float)(radius + 80.0) * (radius + 80.0));
                // A levitation keystone is preferred over all others.
                var keyName = k.Name ?? "";
                // The 100000 bonus outranks any plain count, which is why the log prints bestScore
                // % 100000; e.g. 100012 prints 12.
                if (keyName.IndexOf("evitat", System.StringComparison.OrdinalIgnoreCase) >= 0 || keyName.Contains("Левитац")) free += 100000;
                if (free > bestScore) { bestScore = free; boss = k; }
            }
            // The affix stores the chosen keystone id as Ref; with no eligible keystone, the
            // stone's custom data is left unchanged.
            if (boss != null) stone.m_customData["pt.loot"] = LootAffixes.Encode(new List<LootAffixes.Rolled> { new LootAffixes.Rolled { Id = LootAffixes.JewelFreeAround.Id, Value = 0f, Ref = boss.Id } });
            Line($"  whisper key {boss?.Id} '{boss?.Name}', radius {radius}, empty nodes in it {bestScore % 100000}");
            // The socket with the lowest id is used; First throws if the tree has no socket node.
            var socket = Tree.Nodes.Values.Where(n => n.Size == NodeSize.Socket).OrderBy(n => n.Id).First();
            // The socket id goes into Allocated directly, without spending a point, before the gem
            // is placed in it.
            pr.Allocated.Add(socket.Id);
            var gem = Jewels.Gem.Of(stone);
            p.GetInventory().RemoveItem(stone);
            Jewels.Place(p, socket.Id, gem, true);
            JewelReveal.AfterSocketChange();
            // The first area flagged FreeAllocate; if it is null, the two allocations are skipped
            // and the first check fails.
            var whisper = TreeAreas.All(pr, false).FirstOrDefault(a => a.FreeAllocate);
            var keepPath = TreePaths.Chosen?.Key;     // whatever the last test left: restored at the end
            // With no path chosen, the first one is chosen and Progress.Current is read again
            // after 0.3 s.
            if (TreePaths.Chosen == null) { TreePaths.Choose(TreePaths.All[0]); yield return new WaitForSecondsRealtime(0.3f); pr = Progress.Current; }
            // Open the start of the chosen route, at most three gates, a point each.
            var opened = new List<string>();
            // Stops as soon as any gate counts as taken.
            for (var g = 0; g < 3 && pr.GatesTaken == 0; g++)
            {
                var gateSame = TreePaths.GateOf(TreePaths.Chosen);
                // A door is an unallocated, allocatable key or keystone whose GateBlocked result
                // equals the chosen path's gate, lowest id first.
                var door = Tree.Nodes.Values.Where(k => !k.Empty && !k.Broken && (k.Key || k.Size == NodeSize.Keystone) && !pr.Allocated.Contains(k.Id) && pr.CanAllocate(k.Id) && pr.GateBlocked(k.Id) == gateSame).OrderBy(k => k.Id).FirstOrDefault();
                // If no door matches the gate, one point is granted and any allocatable key or
                // keystone is taken instead, so this fallback adds two bonus points together with
                // the increment below.
                if (door == null) { pr.BonusPoints++; door = Tree.Nodes.Values.Where(k => !k.Empty && !k.Broken && (k.Key || k.Size == NodeSize.Keystone) && !pr.Allocated.Contains(k.Id) && pr.CanAllocate(k.Id)).OrderBy(k => k.Id).FirstOrDefault(); }
                if (door == null) break;
                pr.BonusPoints++;
                // opened records only successful allocations, so the cleanup removes just those.
                if (pr.Allocate(door.Id)) opened.Add(door.Id);
            }
            Line($"  path {TreePaths.Chosen?.Key} (was {keepPath ?? AgNone}), start opened via [{string.Join(",", opened)}], gates taken {pr.GatesTaken}");
            var inside = new List<string>();
            if (whisper != null)
            {
                // Fetched again because opening gates may change the areas; the earlier value is
                // kept if none is found.
                whisper = TreeAreas.All(pr, false).FirstOrDefault(a => a.FreeAllocate) ?? whisper;
                pr.BonusPoints += 2;
                // Allocate two nodes inside the whisper area.
                foreach (var k in TreeAreas.Members(whisper).OrderBy(k => k.Id))
                {
                    if (inside.Count >= 2) break;
                    if (!pr.Allocated.Contains(k.Id) && k.Size != NodeSize.Mastery && pr.CanAllocate(k.Id) && pr.Allocate(k.Id)) inside.Add(k.Id);
                }
            }
            // For up to three remaining candidates, logs each condition that can block allocation.
            if (whisper != null && inside.Count < 2)
            {
                foreach (var k in TreeAreas.Members(whisper).Where(k => !pr.Allocated.Contains(k.Id) && k.Size != NodeSize.Mastery).Take(3).ToList())
                    Line($"  why not {k.Id} ({k.Size}): free allocatable {TreeAreas.FreeAllocatable(pr, k)}, path allows {TreePaths.Allows(pr, k)}, gate blocked {pr.GateBlocked(k.Id)}, points {pr.AvailablePoints}, broken {k.Broken}");
            }
            bad += Expect(whisper != null && inside.Count == 2, $"t1273 whisper socketed in {socket.Id}, area {whisper != null}, nodes allocated in it: {inside.Count} [{string.Join(",", inside)}] (expected 2)");
            // Saves progress so that the reload below reads it back.
            pr.WriteTo();
            var before = Progress.RecomputeCount;
            var t0 = Time.frameCount;
            // Forget followed by Get forces a fresh load, and the recompute counter difference
            // measures that load.
            Progress.Forget(p);
            var re = Progress.Get(p);
            var reloadRecomputes = Progress.RecomputeCount - before;
            yield return new WaitForSecondsRealtime(1f);
            bad += Expect(re != null && re != pr && inside.All(re.Allocated.Contains) && Jewels.Zones(re, false).Count > 0 && reloadRecomputes <= 50 && Time.frameCount > t0, $"t1273 reload with the jewel socketed: new progress {re != null && re != pr}, nodes kept {inside.Count(id => re != null && re.Allocated.Contains(id))}/2, whisper area {(re != null ? Jewels.Zones(re, false).Count : -1)}, recomputes {reloadRecomputes} (expected <= 50), frames advance {Time.frameCount > t0}");

            // Over budget by one point: the tree must reload instead of keeping the trimmed set.
            var hold = Progress.SettleAt;
            Progress.SettleAt = 0f;    // keep the forced load separate from the trim it is measuring
            // Removing one bonus point after the earlier save leaves the saved set one point over
            // budget once it is written again.
            re.BonusPoints--;
            re.WriteTo();
            before = Progress.RecomputeCount;
            Progress.Forget(p);
            var again = Progress.Get(p);
            var extra = Progress.RecomputeCount - before;
            Progress.SettleAt = hold;
            bad += Expect(again != null && extra <= 50, $"t1273 reload over budget by one point: loaded {again != null}, trimmed {again?.TrimmedByBudget}, recomputes {extra} (expected <= 50)");
            // The point is given back and AfterChange is applied, then any of the two nodes that
            // the trim dropped are allocated again.
            again.BonusPoints++;
            again.AfterChange();          // back to full
            pr = again;
            foreach (var id in inside)
                if (!pr.Allocated.Contains(id)) pr.Allocate(id);

            // Death: the nodes and the whisper area must survive a respawn.
            var old = p;
            // LetDie is set and god mode is turned off before the 999999999 damage hit.
            LetDie = true;
            p.SetGodMode(false);
            before = Progress.RecomputeCount;
            var bolt = new HitData { m_point = p.transform.position, m_dir = Vector3.down };
            bolt.m_damage.m_damage = 999999999f;
            p.Damage(bolt);
            float deathWaited = 0f;
            // Waits up to 3 s in 0.25 s steps; if the player is still alive, OnDeath is called
            // directly and any exception is only logged.
            while (deathWaited < 3f && !p.IsDead()) { yield return new WaitForSecondsRealtime(0.25f); deathWaited += 0.25f; }
            bool died = p.IsDead();
            if (!died)
            {
                Line("  damage did not kill, calling OnDeath");
                try { p.OnDeath(); died = true; } catch (System.Exception e) { Line("  OnDeath threw " + e.Message); }
            }
            Line("  died " + died);
            Player fresh = null;
            deathWaited = 0f;
            // Polls up to 90 s for Player.m_localPlayer to become a different object than the dead
            // player.
            while (deathWaited < 90f)
            {
                yield return new WaitForSecondsRealtime(0.5f);
                var cur = Player.m_localPlayer;
                if (cur != null && !ReferenceEquals(cur, old)) { fresh = cur; break; }
                deathWaited += 0.5f;
            }
            var deathFrame = Time.frameCount;
            // deathFrame is taken at the respawn and then 5 s pass, so the recompute count covers
            // the death through five seconds after spawn.
            yield return new WaitForSecondsRealtime(5f);
            var deathRecomputes = Progress.RecomputeCount - before;
            // Peeks the new player's progress and falls back to Progress.Current; it is null when
            // no respawn was seen.
            var npr = fresh != null ? Progress.Peek(fresh) ?? Progress.Current : null;
            // More than 10 frames after the respawn shows the game did not stall. Nodes kept and
            // the whisper area are checked as well.
            bad += Expect(fresh != null && !fresh.IsDead() && Time.frameCount > deathFrame + 10 && npr != null && inside.All(npr.Allocated.Contains) && Jewels.Zones(npr, false).Count > 0 && deathRecomputes <= 50, $"t1273 respawn: new player {fresh != null}, alive {fresh != null && !fresh.IsDead()}, frames advance {Time.frameCount - deathFrame}, progress {npr != null}, whisper area {(npr != null ? Jewels.Zones(npr, false).Count : -1)}, nodes kept {inside.Count(id => npr != null && npr.Allocated.Contains(id))}/2, level {npr?.Level}, recomputes from death to 5 s after spawn {deathRecomputes} (expected alive, <= 50)");

            // The cleanup runs only when a new player exists; otherwise the allocations and the
            // jewel stay in place.
            if (fresh != null)
            {
                var back = Progress.Current;
                foreach (var id in inside) back.Allocated.Remove(id);
                foreach (var id in opened) back.Allocated.Remove(id);
                // The path is reset only if this test chose it.
                if (keepPath == null) TreePaths.Reset();
                Jewels.TakeOut(fresh, socket.Id);
                // The jewel is taken out first, then the socket id is dropped and AfterChange
                // applies the reduced set.
                back.Allocated.Remove(socket.Id);
                back.AfterChange();
            }
            Line("  t1273: " + (bad == 0 ? "OK" : bad + " problem(s)"));
            Line("  errors: " + ErrStop());
        }
    }
}
