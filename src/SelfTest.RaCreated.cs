/*
 * Runs a scripted in-game check of spawned helper objects (spores, ice crystals, armour shards) by
 * driving the local player and spawned greydwarfs, then logging measured counts and values beside
 * the expected ones. The single coroutine walks through eight sections in order, and each one sets
 * the active rows, spawns what it needs, waits in real time for physics and effects to settle,
 * measures, and then clears created objects and removes its enemies. Measurements come from shared
 * recorders that other parts of the class fill: raHits for hits landed and raStaggers for staggers
 * per character. Each section resets these recorders just before its trigger, so readings only
 * cover that trigger.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;

namespace PassiveTree
{
    // Live checks of spores, ice crystals and armour shards against spawned greydwarfs
    public static partial class SelfTest
    {
        /// <summary>
        /// Coroutine that must be run to completion by a caller, because its waits are
        /// WaitForSecondsRealtime and the cleanup for each section comes after its measurement. It
        /// expects a live local player and ZNetScene, and it leaves the player with no test rows'
        /// objects or spawned enemies behind.
        /// </summary>
        static IEnumerator RaCreated(Player p)
        {
            // Both resets come before equipping and setting rows, so leftovers from earlier tests
            // cannot inflate the created count or the alive count.
            Clear(p);
            RaClearCreated();

            var sword = Give(p, "SwordIron");
            p.EquipItem(sword);
            Rows(new Mod(Stat.SporeOnImpact));

            yield return new WaitForSecondsRealtime(0.4f);
            // Made is read as a running total, so the result is the difference across the swings
            // and not the absolute value.
            var made0 = CreatedTargets.Made;

            // 1. spores from ground hits and their limit
            for (int n = 0; n < 5; n++)
            {
                // Turning 72 degrees before each of the five swings covers 5 × 72 = 360 degrees,
                // so every ground hit lands in a fresh spot and not on a spore already made.
                p.transform.rotation = Quaternion.Euler(0f, p.transform.eulerAngles.y + 72f, 0f);
                // Tilting the look direction 0.8 down from horizontal aims the swing into the
                // ground, which is the impact this section counts.
                var face = p.transform.forward - Vector3.up * 0.8f;
                var look = face.normalized;
                p.SetLookDir(look);
                yield return Go(p, null, secondary: false, patience: 4f, topUp: true);
                yield return Done(p, 4f);
            }
            // Created and alive are reported apart because five swings can exceed the alive limit;
            // with a limit of 3 the expected line reads 5 created, 3 alive.
            Line("  t923 spores from ground hits, limit: created " + (CreatedTargets.Made - made0) + " in 5 swings, alive " + RaCount(CreatedKind.Spore) + " (expected 5 created, " + CreatedTargets.Limit(CreatedKind.Spore, p) + " alive - the oldest give way)");
            yield return Shot("review-a-spores", 0.1f);

            RaClearCreated();
            // One frame passes after clearing so the removed spores are gone before the obstacle
            // test counts again.
            yield return null;

            // dir and right become the arena axes for every later section: enemies spawn along
            // dir, and spores and crystals are placed sideways along right.
            var dir = RaFwd(p);
            var right = Vector3.Cross(Vector3.up, dir);
            p.transform.rotation = Quaternion.LookRotation(dir);
            p.SetLookDir(dir);
            var wall = ZNetScene.instance.GetPrefab("stone_wall_1x1");
            // When the wall prefab is not found, post stays null and the swing simply hits
            // whatever lies ahead; the destroy below is guarded for that case.
            GameObject post = wall ? UnityEngine.Object.Instantiate(wall, p.transform.position + dir * 1.3f, Quaternion.LookRotation(dir)) : null;
            yield return new WaitForSecondsRealtime(0.5f);

            var made1 = CreatedTargets.Made;
            yield return Go(p, null, secondary: false, patience: 4f, topUp: true);
            yield return Done(p, 4f);
            Line("  t923 spore from a hit on an obstacle (stone wall): created " + (CreatedTargets.Made - made1) + ", alive " + RaCount(CreatedKind.Spore) + " (expected 1)");

            if (post) ZNetScene.instance.Destroy(post);
            p.UnequipItem(sword);
            RaClearCreated();
            // Every clear is followed by a wait, so physics and any bursts caused by removed
            // objects settle before the next section spawns anything.
            yield return new WaitForSecondsRealtime(ArenaBumpsMax);

            // 2. spore on impact: the spore lays still, the enemy is hit by the burst
            Character g = RaMob("Greydwarf", p.transform.position + dir * 5f, 100000f);
            yield return new WaitForSecondsRealtime(ArenaFlat);
            Calm(new List<Character> { g });
            var pos = g.transform.position;
            // The spore is placed 1 m to the side of the greydwarf and not on it, so the burst
            // must reach the enemy by radius and the spore is not pushed by the enemy's body.
            var host = CreatedTargets.Create(CreatedKind.Spore, RaGround(pos + right * 1f), CreatedTargets.BasePower(pos), p, null, 0);
            yield return new WaitForSecondsRealtime(ArenaBumpsMax);
            // The hit recorder is emptied right before the trigger, so every entry read below
            // comes from this single burst.
            raHits.Clear();
            RaHitAt(p, host.Body, 50f, Skills.SkillType.None, 100);
            yield return new WaitForSecondsRealtime(0.5f);
            // Only hits on this greydwarf with poison above 0.001 count, which ignores float noise
            // and hits with no poison part.
            var poisonHits = raHits.Where(x => x.C == g && x.Poison > 0.001f).ToList();
            // host == null is read after the wait, so True means the spore object no longer exists
            // once it has burst.
            Line("  t923 spore burst: spore destroyed " + (host == null) + ", poison hits on the greydwarf " + poisonHits.Count + (poisonHits.Count > 0 ? " (" + poisonHits[0].Poison.ToString("0.#") + " poison)" : "") + " (expected True, 1 with poison ~" + (CreatedTargets.BasePower(pos) * Tunables.Of("spore.poison") * Tunables.Of("spore.ailment-damage")).ToString("0.#") + " before the creator's bonuses)");

            RaClearCreated();
            yield return new WaitForSecondsRealtime(ArenaBumpsMax);

            // 3. relayed chains: the first burst lights a spore it reached, which lights the next
            Rows(new Mod(Stat.SporeOnImpact), new Mod(Stat.SporeRelay));
            yield return new WaitForSecondsRealtime(ArenaBumpsMax);
            var chain = new List<CreatedTarget>();
            for (int n = 0; n < 3; n++)
                chain.Add(CreatedTargets.Create(CreatedKind.Spore, RaGround(pos + right * (1f + n * 2.5f)), CreatedTargets.BasePower(pos), p, null, 0));
            yield return new WaitForSecondsRealtime(ArenaBumpsMax);
            raHits.Clear();
            RaHitAt(p, chain[0].Body, 50f, Skills.SkillType.None, 100);
            yield return new WaitForSecondsRealtime(0.6f);
            // Burst spores are counted as the list entries that now compare equal to null.
            var chainBurst = chain.Count(c => c == null);
            var chainPoison = raHits.Count(x => x.C == g);
            RaClearCreated();
            yield return new WaitForSecondsRealtime(ArenaBumpsMax);

            // The same layout is rebuilt with SporeRelay removed, so the difference between
            // chainBurst and chainBurstNo comes from the relay row alone.
            Rows(new Mod(Stat.SporeOnImpact));
            yield return new WaitForSecondsRealtime(ArenaBumpsMax);
            chain.Clear();
            for (int n = 0; n < 3; n++)
                chain.Add(CreatedTargets.Create(CreatedKind.Spore, RaGround(pos + right * (1f + n * 2.5f)), CreatedTargets.BasePower(pos), p, null, 0));
            yield return new WaitForSecondsRealtime(ArenaBumpsMax);
            RaHitAt(p, chain[0].Body, 50f, Skills.SkillType.None, 100);
            yield return new WaitForSecondsRealtime(0.6f);
            var chainBurstNo = chain.Count(c => c == null);
            // The expected relay reach multiplies three tunables; for example 2 × 1.5 × 1 gives
            // 3.0 m, which would cover the 2.5 m spacing.
            Line("  t923 chain burst (SporeRelay), 3 spores 2.5 m apart: with it " + chainBurst + " burst (" + chainPoison + " poison hits on the greydwarf), without it " + chainBurstNo + " (expected 3 with, 1 without; relay reach " + (Tunables.Of("spore.radius") * Tunables.Of("spore.burst-radius") * Tunables.Of("spore.relay-radius")).ToString("0.0") + " m)");
            RaClearCreated();
            Gone(new List<Character> { g });
            yield return new WaitForSecondsRealtime(0.4f);

            // 4. crystal on freeze: frost above the freeze point leaves a charge
            Rows(new Mod(Stat.CrystalOnFreeze));
            yield return new WaitForSecondsRealtime(ArenaBumpsMax);
            // The third spawn argument differs by section (100000, 0, 20); it is used as given
            // here.
            g = RaMob("Greydwarf", p.transform.position + dir * 5f, 0f);
            yield return new WaitForSecondsRealtime(ArenaFlat);
            Calm(new List<Character> { g });
            var before = RaCount(CreatedKind.IceCrystal);
            // The frost amount is RaFreezing(g), the value this test treats as enough to freeze
            // this greydwarf, so one hit should produce exactly one crystal.
            RaHurt(p, g, new HitData.DamageTypes { m_frost = RaFreezing(g) });
            yield return new WaitForSecondsRealtime(0.6f);
            var crystal = CreatedTargets.All.FirstOrDefault(c => c != null && c.Kind == CreatedKind.IceCrystal);
            // The distance is taken from the first live ice crystal found, so it only means
            // something because all crystals were cleared before this section.
            Line("  t923 crystal on freeze (CrystalOnFreeze): frost " + RaFreezing(g).ToString("0") + " on base health " + EnemyDifficulty.BaseMaxHealth(g).ToString("0") + " (" + RaHp(g) + "), crystals " + before + " -> " + RaCount(CreatedKind.IceCrystal) + (crystal != null ? AgComma + Vector3.Distance(crystal.transform.position, g.transform.position).ToString("0.0") + " m from the enemy" : "") + " (expected +1 next to the enemy)");
            RaClearCreated();
            Gone(new List<Character> { g });
            yield return new WaitForSecondsRealtime(0.4f);

            // 5. crystal on cold kill: only a cold kill leaves one
            Rows(new Mod(Stat.CrystalOnColdKill));
            yield return new WaitForSecondsRealtime(ArenaBumpsMax);
            // The greydwarf stored as chilled takes the blunt kill and the one stored as blunted
            // takes the frost kill; the log line reads each one to match.
            Character blunted = RaMob("Greydwarf", p.transform.position + dir * 5f, 20f);
            // Placing the second enemy 4 m to the side keeps each kill apart from the other.
            Character chilled = RaMob("Greydwarf", p.transform.position + dir * 5f + right * 4f, 20f);
            yield return new WaitForSecondsRealtime(ArenaFlat);
            Calm(new List<Character> { blunted, chilled });
            before = RaCount(CreatedKind.IceCrystal);
            // 99999 damage kills outright, and the crystal count is read between the two kills, so
            // each change belongs to one kill type.
            RaHurt(p, chilled, new HitData.DamageTypes { m_blunt = 99999f });
            yield return new WaitForSecondsRealtime(0.8f);
            var afterBlunt = RaCount(CreatedKind.IceCrystal);
            RaHurt(p, blunted, new HitData.DamageTypes { m_frost = 99999f });
            yield return new WaitForSecondsRealtime(0.8f);
            Line("  t923 crystal on cold kill (CrystalOnColdKill): blunt kill " + RaHp(chilled) + " crystals " + before + " -> " + afterBlunt + ", cold kill " + RaHp(blunted) + " -> " + RaCount(CreatedKind.IceCrystal) + " (expected blunt kill +0, cold kill +1)");
            RaClearCreated();
            Gone(new List<Character> { blunted, chilled });
            yield return new WaitForSecondsRealtime(0.4f);

            // 6. crystal as an obstacle: an enemy pushed into it staggers, and its burst staggers harder
            Rows(new Mod(Stat.CrystalOnFreeze), new Mod(Stat.CrystalObstacle), new Mod(Stat.CrystalImpact));
            yield return new WaitForSecondsRealtime(ArenaBumpsMax);
            g = RaMob("Greydwarf", p.transform.position + dir * 5f, 0f);
            yield return new WaitForSecondsRealtime(ArenaFlat);
            Calm(new List<Character> { g });
            // A freezing frost hit with CrystalOnFreeze active makes the crystal that the obstacle
            // and burst checks below use.
            RaHurt(p, g, new HitData.DamageTypes { m_frost = RaFreezing(g) });
            yield return new WaitForSecondsRealtime(0.6f);
            var wallOfIce = CreatedTargets.All.FirstOrDefault(c => c != null && c.Kind == CreatedKind.IceCrystal);
            // The solid part is looked up as a child named wall, and the log checks it for a
            // Collider and reports its layer.
            var wallPart = wallOfIce != null ? wallOfIce.transform.Find("wall") : null;
            Line("  t923 crystal is an obstacle (CrystalObstacle): crystal " + (wallOfIce != null) + ", solid wall collider " + (wallPart != null && wallPart.GetComponent<Collider>() != null) + (wallPart != null ? " on " + LayerMask.LayerToName(wallPart.gameObject.layer) : "") + " (expected True, True on static_solid)");
            yield return new WaitForSecondsRealtime(ArenaFlat);
            var block = "no crystal";
            if (wallOfIce != null && g != null)
            {
                // The push direction is flattened to the ground plane, so the pushback moves the
                // greydwarf sideways toward the crystal and not up or down.
                var push = wallOfIce.transform.position - g.transform.position;
                push.y = 0f;
                var dist = push.magnitude;
                raStaggers.Clear();
                g.ApplyPushback(push.normalized, 30f);
                yield return new WaitForSecondsRealtime(ArenaBumpsMax);
                // TryGetValue leaves the count at 0 when no stagger was recorded, so a missing
                // entry reads as zero staggers.
                raStaggers.TryGetValue(g, out var clear);
                yield return new WaitForSecondsRealtime(1.5f);
                // The direction is measured again after the first push has settled, because the
                // greydwarf has moved, and the second push is its opposite.
                push = wallOfIce.transform.position - g.transform.position;
                push.y = 0f;
                raStaggers.Clear();
                g.ApplyPushback(-push.normalized, 30f);
                yield return new WaitForSecondsRealtime(ArenaBumpsMax);
                raStaggers.TryGetValue(g, out var stopped);
                // The first push went toward the crystal (clear) and the second away from it
                // (stopped); the line prints them away-first to match the expected 0, 1.
                block = "crystal " + dist.ToString("0.0") + " m away; pushed away from it: staggers " + stopped + ", pushed into it: staggers " + clear;
            }
            Line("  t923 knocked enemy into a crystal: " + block + " (expected 0, 1)");
            var shatter = "no crystal";
            if (wallOfIce != null && g != null)
            {
                raHits.Clear();
                // A 1000-damage hit makes sure the crystal bursts, so the recorded hit shows the
                // burst's frost and stagger.
                RaHitAt(p, wallOfIce.Body, 1000f, Skills.SkillType.None, 100);
                yield return new WaitForSecondsRealtime(0.5f);
                var x = raHits.FirstOrDefault(y => y.C == g);
                // When no hit on this greydwarf was recorded, the entry found has a null C and the
                // missed message is logged.
                shatter = x.C != null ? "burst frost " + x.Frost.ToString("0.#") + ", stagger multiplier " + x.Stagger.ToString("0.##") : "the burst missed the greydwarf";
            }
            Line("  t923 Shatter the Ice (CrystalImpact) burst: " + shatter + " (expected stagger multiplier >= " + Tunables.Of("crystal.impact-stagger").ToString("0.##") + ", 0.3 without the row)");
            RaClearCreated();
            Gone(new List<Character> { g });
            yield return new WaitForSecondsRealtime(0.4f);

            // 7. armour shard once the armour is fully broken, and only once
            Rows(new Mod(Stat.MasteryArmourbreak2));
            yield return new WaitForSecondsRealtime(ArenaBumpsMax);
            var sledge = Give(p, "SledgeIron");
            p.EquipItem(sledge);
            g = RaMob("Greydwarf", p.transform.position + dir * 4f, 100000f);
            yield return new WaitForSecondsRealtime(ArenaFlat);
            Calm(new List<Character> { g });
            var h = EnemyDifficulty.BaseMaxHealth(g);
            var shardsBefore = RaCount(CreatedKind.ArmourShard);
            var blows = 0;
            // Corrosion is read before any blow so the log can show how far the armour was broken
            // at the start.
            var cor0 = Corrosion.On(g);
            // Each blow is 20% of base health, capped at max health times LumClipMax; with base
            // 100 and no cap reached, that is 20 per blow.
            var blow = Mathf.Min(h * 0.2f, g.GetMaxHealth() * LumClipMax);
            // The loop stops when the armour reaches 1 (fully broken), when the greydwarf is gone,
            // or after 40 blows, so it cannot run forever.
            while (blows < 40 && g != null && Corrosion.On(g) < 1f)
            {
                RaHurt(p, g, new HitData.DamageTypes { m_blunt = blow });
                yield return new WaitForSecondsRealtime(0.25f);
                blows++;
            }
            yield return new WaitForSecondsRealtime(ArenaBumpsMax);
            var shardsAfter = RaCount(CreatedKind.ArmourShard);
            // One more blow after the full break checks that a shard appears only once per break
            // and that the count stays the same.
            RaHurt(p, g, new HitData.DamageTypes { m_blunt = blow });
            yield return new WaitForSecondsRealtime(0.4f);
            Line("  t923 armour shard on full armour break (MasteryArmourbreak2): greydwarf " + RaHp(g) + ", armour broken " + cor0.ToString("0.##") + " -> " + Corrosion.On(g).ToString("0.##") + " in " + blows + " blunt blows of " + blow.ToString("0") + ", shards " + shardsBefore + " -> " + shardsAfter + ", one more blow on the broken armour -> " + RaCount(CreatedKind.ArmourShard) + " (expected 1.00, 0 -> 1, still 1)");
            var shard = CreatedTargets.All.FirstOrDefault(c => c != null && c.Kind == CreatedKind.ArmourShard);
            if (shard != null)
            {
                raHits.Clear();
                // Striking the shard sets it off, and the recorder then holds the blunt burst hits
                // it dealt to the greydwarf.
                RaHitAt(p, shard.Body, 50f, Skills.SkillType.None, 100);
                yield return new WaitForSecondsRealtime(0.5f);
                Line("    shard set off: shard gone " + (shard == null) + ", blunt burst hits on the greydwarf " + raHits.Count(x => x.C == g));
            }
            p.UnequipItem(sledge);
            RaClearCreated();
            Gone(new List<Character> { g });
            yield return new WaitForSecondsRealtime(0.4f);

            // 8. a light pickaxe blow breaks a crystal only with the mastery
            var pick = Give(p, "PickaxeIron");
            if (pick != null) p.EquipItem(pick);
            // When no pickaxe could be given, tier 2 is used, so the light blows below still carry
            // a tool tier.
            short pickTier = (short)(pick != null ? pick.m_shared.m_toolTier : 2);
            // Calling Rows with no mods sets the baseline for the pickaxe comparison, with no
            // passives active.
            Rows();
            yield return new WaitForSecondsRealtime(ArenaBumpsMax);
            g = RaMob("Greydwarf", p.transform.position + dir * 5f, 100000f);
            yield return new WaitForSecondsRealtime(ArenaFlat);
            Calm(new List<Character> { g });
            CreatedTarget iceHit = CreatedTargets.Create(CreatedKind.IceCrystal, RaGround(g.transform.position + right * 1f), CreatedTargets.BasePower(g.transform.position), p, null, 0);
            yield return new WaitForSecondsRealtime(ArenaBumpsMax);
            // A 5-damage pickaxe-skill blow stands for a light swing; without the mastery the
            // crystal should survive it.
            RaHitAt(p, iceHit.Body, 5f, Skills.SkillType.Pickaxes, pickTier);
            yield return new WaitForSecondsRealtime(0.4f);
            var standing = iceHit != null;
            raHits.Clear();
            // The survivor is then burst with a 1000-damage hit to measure the normal burst frost
            // used as the reference.
            if (iceHit != null) RaHitAt(p, iceHit.Body, 1000f, Skills.SkillType.None, 100);
            yield return new WaitForSecondsRealtime(0.5f);
            // DefaultIfEmpty(0) makes a missed burst read as 0 frost instead of throwing.
            var plainBurst = raHits.Where(x => x.C == g).Select(x => x.Frost).DefaultIfEmpty(0f).First();
            RaClearCreated();

            Rows(new Mod(Stat.MasteryPickaxes2));
            yield return new WaitForSecondsRealtime(ArenaBumpsMax);
            // The second crystal is placed at the same spot beside the same greydwarf, so the two
            // burst frost values can be compared directly.
            iceHit = CreatedTargets.Create(CreatedKind.IceCrystal, RaGround(g.transform.position + right * 1f), CreatedTargets.BasePower(g.transform.position), p, null, 0);
            yield return new WaitForSecondsRealtime(ArenaBumpsMax);
            raHits.Clear();
            RaHitAt(p, iceHit.Body, 5f, Skills.SkillType.Pickaxes, pickTier);
            yield return new WaitForSecondsRealtime(0.5f);
            var gone = iceHit == null;
            var bare = raHits.Where(x => x.C == g).Select(x => x.Frost).DefaultIfEmpty(0f).First();
            // The expected ratio is pick-burst; for example, normal frost 40 with pick-burst 0.5
            // should give about 20 on the pickaxe break.
            Line("  t923 pickaxe breaks a crystal in one hit (MasteryPickaxes2): 5-damage pickaxe blow without the mastery leaves it " + (standing ? "standing" : "BROKEN") + ", with it broken " + gone + ", burst frost " + bare.ToString("0.#") + " vs normal " + plainBurst.ToString("0.#") + " (expected standing, True, ratio ~" + Tunables.Of("crystal.pick-burst").ToString("0.##") + ")");
            if (pick != null)
            {
                p.UnequipItem(pick);
                // Only the pickaxe is taken back out of the inventory; the sword and sledge given
                // earlier are only unequipped.
                p.GetInventory().RemoveItem(pick);
            }
            RaClearCreated();
            Gone(new List<Character> { g });

            // This check is logged as skipped, since it needs a second client.
            Line("  t923 SKIP spores, crystals and shards visible to a second player: needs a second client");
        }
    }
}
