/*
 * Runs one Unity coroutine that drives real gameplay to check spores, ice crystals and armour
 * shards, then reports what happened. Each section follows the same steps: it sets the stat rows
 * for that case with Rows, spawns the enemy or obstacle it needs, acts through swings, direct
 * hits, hurts or pushbacks, and waits in real time for the effects to settle. It then writes the
 * measured figures next to the expected ones with Line and clears created targets and enemies. The
 * sections share the CreatedTargets registry and the raHits and raStaggers collections, so each
 * one clears what it reads before acting. Every later section relies on the one before it having
 * cleaned up.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace PassiveTree
{
    /// <summary>
    /// Real-run regressions for spores, ice crystals and armour shards.
    /// </summary>
    public static partial class SelfTest
    {
        /// <summary>
        /// A coroutine that yields real-time waits and nested coroutines between steps. It compares
        /// nothing itself: every "expected" figure is only printed next to the measured one for a
        /// reader to check.
        /// </summary>
        private static IEnumerator RaRow(Player p)
        {
            // Starts from an empty character and no created targets, so counts read later come
            // only from this run.
            Clear(p);
            RaClearCreated();
            var sword = Give(p, "SwordIron");
            p.EquipItem(sword);
            Rows(new[] { new Mod(Stat.SporeOnImpact, 1) });
            // WaitForSecondsRealtime ignores Time.timeScale, so these pauses hold even when game
            // time is slowed or paused.
            yield return new WaitForSecondsRealtime(.4f);

            // Five swings at the ground, each turned a fifth of a circle further. Every swing creates a
            // spore, and the count alive is held to the spore limit.
            var made0 = CreatedTargets.Made;
            for (int swing = 0; swing < 5; swing++)
            {
                // Each swing turns 72 degrees further, so five swings make one full circle and
                // land on five different patches of ground.
                p.transform.rotation = Quaternion.Euler(0, p.transform.eulerAngles.y + 72, 0);
                // The rotation only sets yaw, so forward is horizontal. Subtracting 0.8 of up
                // tilts the aim down: forward (1,0,0) becomes (1,-0.8,0)/1.28, about 39 degrees
                // below level, so the swing meets the ground.
                var aim = (p.transform.forward - Vector3.up * .8f).normalized;
                p.SetLookDir(aim);
                // Yielding the Go enumerator runs it as a nested coroutine, and Done is awaited
                // after it before the next swing turns the player.
                yield return Go(p, null, false, topUp: true);
                yield return Done(p);
            }
            // Five should be created, but the alive count is checked against CreatedTargets.Limit
            // for spores and this player, so older spores must have been removed.
            Line("  t923 spores from ground hits, limit: created " + (CreatedTargets.Made - made0)
                + " in 5 swings, alive " + RaCount(CreatedKind.Spore)
                + " (expected 5 created, " + CreatedTargets.Limit(CreatedKind.Spore, p) + " alive - the oldest give way)");
            yield return Shot("review-a-spores");
            RaClearCreated();
            // Waits one frame after clearing so the removed spores are gone before the obstacle
            // case counts again.
            yield return null;

            // A hit on an obstacle creates a spore as well.
            var look = RaFwd(p);
            // The cross product of up and look gives the horizontal direction to the player's
            // right. Later sections use it to place spores, crystals and a second enemy beside the
            // target.
            var right = Vector3.Cross(Vector3.up, look);
            p.transform.rotation = Quaternion.LookRotation(look);
            p.SetLookDir(look);
            // GetPrefab can return null. The wall is then null, the swing still runs, and only the
            // destroy on the later line is skipped.
            var wallPrefab = ZNetScene.instance.GetPrefab("stone_wall_1x1");
            // The wall stands 1.3 m ahead and faces along the look direction, so the swing strikes
            // it instead of the ground.
            var wallSpot = p.transform.position + look * 1.3f;
            var wall = wallPrefab != null ? UnityEngine.Object.Instantiate(wallPrefab, wallSpot, Quaternion.LookRotation(look)) : null;
            yield return new WaitForSecondsRealtime(.5f);
            // The counter is read again here so only the spore from this single swing is counted.
            made0 = CreatedTargets.Made;
            var wallShot = Go(p, null, false, topUp: true);
            yield return wallShot;
            yield return Done(p);
            Line("  t923 spore from a hit on an obstacle (stone wall): created " + (CreatedTargets.Made - made0)
                + ", alive " + RaCount(CreatedKind.Spore) + " (expected 1)");
            if (wall != null) { ZNetScene.instance.Destroy(wall); }
            p.UnequipItem(sword);
            RaClearCreated();
            yield return new WaitForSecondsRealtime(.3f);

            // A spore set off next to an enemy poisons it.
            var mob = RaMob("Greydwarf", p.transform.position + look * 5f, 100000);
            yield return new WaitForSecondsRealtime(ArenaFlat);
            Calm(new List<Character> { mob });
            var ground = mob.transform.position;
            // The spore sits 1 m to the right of the enemy, snapped to the ground by RaGround,
            // with power taken from BasePower at the enemy's spot.
            var spore = CreatedTargets.Create(CreatedKind.Spore, RaGround(ground + right * 1f),
                CreatedTargets.BasePower(ground), p);
            yield return new WaitForSecondsRealtime(.3f);
            // Hits are cleared just before the spore is struck, so only the burst's hits are read
            // afterwards.
            raHits.Clear();
            RaHitAt(p, spore.Body, 50, Skills.SkillType.None);
            yield return new WaitForSecondsRealtime(.5f);
            // Only hits on this enemy that carry poison count; other hits of the burst are
            // ignored.
            var poisonHits = raHits.Where(x => x.C == mob && x.Poison > 0).ToList();
            // spore == null uses Unity's overloaded comparison, which reports a destroyed object
            // as null. The expected poison is base power times the spore.poison and
            // spore.ailment-damage tunables.
            Line("  t923 spore burst: spore destroyed " + (spore == null) + ", poison hits on the greydwarf "
                + poisonHits.Count + (poisonHits.Count > 0 ? " (" + poisonHits[0].Poison.ToString("0.#") + " poison)" : "")
                + " (expected True, 1 with poison ~" + (CreatedTargets.BasePower(ground)
                    * Tunables.Of("spore.poison") * Tunables.Of("spore.ailment-damage")).ToString("0.#")
                + " before the creator's bonuses)");
            RaClearCreated();
            yield return new WaitForSecondsRealtime(.3f);

            // Chain burst (t925): three spores in a row, 2.5 m apart, the first one set off. With the
            // SporeRelay mastery all three go, without it only the first.
            Rows(new[] { new Mod(Stat.SporeOnImpact, 1), new Mod(Stat.SporeRelay, 1) });
            yield return new WaitForSecondsRealtime(.3f);
            var trail = new List<CreatedTarget>();
            for (int i = 0; i < 3; i++)
            {
                // The spores are placed 1, 3.5 and 6 m to the right of the enemy's ground point,
                // each 2.5 m from the next.
                trail.Add(CreatedTargets.Create(CreatedKind.Spore, RaGround(ground + right * (1f + i * 2.5f)),
                    CreatedTargets.BasePower(ground), p));
            }
            yield return new WaitForSecondsRealtime(.3f);
            raHits.Clear();
            // Only the first spore is struck. Any others that go off were set off by the chain.
            RaHitAt(p, trail[0].Body, 50, Skills.SkillType.None);
            yield return new WaitForSecondsRealtime(.6f);
            // Destroyed spores compare equal to null, so counting nulls gives how many burst.
            var burst = trail.Count(c => c == null);
            // mobHits is taken before the no-relay run, so hits from that run cannot change it.
            var mobHits = raHits.Count(x => x.C == mob);
            RaClearCreated();
            yield return new WaitForSecondsRealtime(.3f);
            // The rows are reset to SporeOnImpact alone, and the same three-spore layout is
            // rebuilt around the same enemy.
            Rows(new[] { new Mod(Stat.SporeOnImpact, 1) });
            yield return new WaitForSecondsRealtime(.3f);
            trail.Clear();
            for (int i = 0; i < 3; i++)
            {
                trail.Add(CreatedTargets.Create(CreatedKind.Spore, RaGround(ground + right * (1f + i * 2.5f)),
                    CreatedTargets.BasePower(ground), p));
            }
            yield return new WaitForSecondsRealtime(.3f);
            RaHitAt(p, trail[0].Body, 50, Skills.SkillType.None);
            yield return new WaitForSecondsRealtime(.6f);
            var alone = trail.Count(c => c == null);
            Line("  t925 chain burst (SporeRelay), 3 spores 2.5 m apart: with it " + burst + " burst ("
                + mobHits + " poison hits on the greydwarf), without it " + alone + " (expected 3 with, 1 without; relay reach "
                + (Tunables.Of("spore.radius") * Tunables.Of("spore.burst-radius") * Tunables.Of("spore.relay-radius")).ToString("0.0") + " m)");
            RaClearCreated();
            Gone(new List<Character> { mob });
            yield return new WaitForSecondsRealtime(.4f);

            // An enemy frozen to its limit creates a crystal next to it.
            Rows(new[] { new Mod(Stat.CrystalOnFreeze, 1) });
            yield return new WaitForSecondsRealtime(.3f);
            // A fresh enemy replaces the one removed with Gone. It is spawned with a different
            // last argument than the first enemy.
            mob = RaMob("Greydwarf", p.transform.position + look * 5f, 0);
            yield return new WaitForSecondsRealtime(ArenaFlat);
            Calm(new List<Character> { mob });
            // The crystal count is read before the frost hit, so the output shows the change it
            // causes.
            var crystalsAtStart = RaCount(CreatedKind.IceCrystal);
            // The frost dealt equals RaFreezing for this enemy, the amount the section treats as
            // freezing it to its limit.
            RaHurt(p, mob, new HitData.DamageTypes { m_frost = RaFreezing(mob) });
            yield return new WaitForSecondsRealtime(.6f);
            // Takes the first ice crystal still alive in the registry to measure its distance from
            // the enemy.
            var madeCrystal = CreatedTargets.All.FirstOrDefault(c => c != null && c.Kind == CreatedKind.IceCrystal);
            Line("  t923 crystal on freeze (CrystalOnFreeze): frost " + RaFreezing(mob).ToString("0")
                + " on base health " + EnemyDifficulty.BaseMaxHealth(mob).ToString("0")
                + " (" + RaHp(mob) + "), crystals " + crystalsAtStart + " -> " + RaCount(CreatedKind.IceCrystal)
                + (madeCrystal != null ? AgComma + Vector3.Distance(madeCrystal.transform.position, mob.transform.position).ToString("0.0") + " m from the enemy" : "")
                + " (expected +1 next to the enemy)");
            RaClearCreated();
            Gone(new List<Character> { mob });
            yield return new WaitForSecondsRealtime(.4f);

            // A blunt kill leaves nothing, a kill by the cold leaves a crystal (t926). The crystal
            // counts are read around each death.
            Rows(new[] { new Mod(Stat.CrystalOnColdKill, 1) });
            yield return new WaitForSecondsRealtime(.3f);
            // Two enemies stand 4 m apart sideways, one for each kind of kill.
            var coldMob = RaMob("Greydwarf", p.transform.position + look * 5f, 20);
            var bluntMob = RaMob("Greydwarf", p.transform.position + look * 5f + right * 4f, 20);
            yield return new WaitForSecondsRealtime(ArenaFlat);
            Calm(new List<Character> { coldMob, bluntMob });
            // The blunt kill is done and counted first, so afterBlunt isolates it before the frost
            // kill adds its own change.
            var beforeBlunt = RaCount(CreatedKind.IceCrystal);
            RaHurt(p, bluntMob, new HitData.DamageTypes { m_blunt = 99999 });
            yield return new WaitForSecondsRealtime(.8f);
            var afterBlunt = RaCount(CreatedKind.IceCrystal);
            RaHurt(p, coldMob, new HitData.DamageTypes { m_frost = 99999 });
            yield return new WaitForSecondsRealtime(.8f);
            Line("  t923 crystal on cold kill (CrystalOnColdKill): blunt kill " + RaHp(bluntMob)
                + " crystals " + beforeBlunt + " -> " + afterBlunt + ", cold kill " + RaHp(coldMob)
                + " -> " + RaCount(CreatedKind.IceCrystal)
                + " (expected blunt kill +0, cold kill +1)");
            RaClearCreated();
            Gone(new List<Character> { coldMob, bluntMob });
            yield return new WaitForSecondsRealtime(.4f);

            // Shatter the Ice (t927). Impact + obstacle + CrystalOnFreeze: an enemy frozen to its limit
            // makes the crystal beside it, is pushed into it and away from it, and the crystal is then
            // broken to measure the burst's stagger multiplier.
            Rows(new[] { new Mod(Stat.CrystalOnFreeze, 1), new Mod(Stat.CrystalObstacle, 1), new Mod(Stat.CrystalImpact, 1) });
            yield return new WaitForSecondsRealtime(.3f);
            mob = RaMob("Greydwarf", p.transform.position + look * 5f, 0);
            yield return new WaitForSecondsRealtime(ArenaFlat);
            Calm(new List<Character> { mob });
            RaHurt(p, mob, new HitData.DamageTypes { m_frost = RaFreezing(mob) });
            yield return new WaitForSecondsRealtime(.6f);
            var crystal = CreatedTargets.All.FirstOrDefault(c => c != null && c.Kind == CreatedKind.IceCrystal);
            // Looks for a child named "wall" on the crystal. The check expects a Collider on the
            // static_solid layer.
            var crystalWall = crystal != null ? crystal.transform.Find("wall") : null;
            Line("  t923 crystal is an obstacle (CrystalObstacle): crystal " + (crystal != null)
                + ", solid wall collider " + (crystalWall != null && crystalWall.GetComponent<Collider>() != null)
                + (crystalWall != null ? " on " + LayerMask.LayerToName(crystalWall.gameObject.layer) : "")
                + " (expected True, True on static_solid)");
            yield return new WaitForSecondsRealtime(ArenaFlat);
            var throwText = "no crystal";
            if (crystal != null && mob != null)
            {
                // The vector from enemy to crystal has its height removed, so the pushback is
                // horizontal and straight at the crystal.
                var away = crystal.transform.position - mob.transform.position;
                away.y = 0;
                var distance = away.magnitude;
                raStaggers.Clear();
                mob.ApplyPushback(away.normalized, 30);
                yield return new WaitForSecondsRealtime(.3f);
                // TryGetValue leaves the count at 0 when no stagger was recorded for this enemy.
                raStaggers.TryGetValue(mob, out int carried);
                yield return new WaitForSecondsRealtime(1.5f);
                // And once more off the crystal, the other way: nothing there to stop it, so no count.
                away = crystal.transform.position - mob.transform.position;
                away.y = 0;
                raStaggers.Clear();
                mob.ApplyPushback(-away.normalized, 30);
                yield return new WaitForSecondsRealtime(.3f);
                raStaggers.TryGetValue(mob, out int away0);
                throwText = "crystal " + distance.ToString("0.0") + " m away; pushed away from it: staggers "
                    + away0 + ", pushed into it: staggers " + carried;
            }
            Line("  t923 knocked enemy into a crystal: " + throwText + " (expected 0, 1)");
            var shatterText = "no crystal";
            if (crystal != null && mob != null)
            {
                raHits.Clear();
                // A 1000-damage hit is used to break the crystal and set off its burst on the
                // enemy nearby.
                RaHitAt(p, crystal.Body, 1000, Skills.SkillType.None);
                yield return new WaitForSecondsRealtime(.5f);
                var burstHit = raHits.FirstOrDefault(x => x.C == mob);
                // When no hit on the enemy was recorded, C is null and the miss text is printed
                // instead of frost and stagger.
                shatterText = burstHit.C != null
                    ? "burst frost " + burstHit.Frost.ToString("0.#") + ", stagger multiplier " + burstHit.Stagger.ToString("0.##")
                    : "the burst missed the greydwarf";
            }
            Line("  t923 Shatter the Ice (CrystalImpact) burst: " + shatterText
                + " (expected stagger multiplier >= " + Tunables.Of("crystal.impact-stagger").ToString("0.##")
                + ", 0.3 without the row)");
            RaClearCreated();
            Gone(new List<Character> { mob });
            yield return new WaitForSecondsRealtime(.4f);

            // Armourbreak: blunt blows until the armour is fully broken (at most 40), which creates an
            // armour shard; one more blow on the broken armour must not create another.
            Rows(new[] { new Mod(Stat.MasteryArmourbreak2, 1) });
            yield return new WaitForSecondsRealtime(.3f);
            var sledge = Give(p, "SledgeIron");
            p.EquipItem(sledge);
            mob = RaMob("Greydwarf", p.transform.position + look * 4f, 100000);
            yield return new WaitForSecondsRealtime(ArenaFlat);
            Calm(new List<Character> { mob });
            var healthBefore = EnemyDifficulty.BaseMaxHealth(mob);
            var crystalsBefore = RaCount(CreatedKind.ArmourShard);
            var basis = Corrosion.On(mob);
            // Each blow deals the smaller of 20% of base max health and current max health times
            // LumClipMax. For example, a base health of 200 gives 40 unless the second term is
            // lower.
            var blunt = Mathf.Min(healthBefore * 0.2f, mob.GetMaxHealth() * LumClipMax);
            var breaks = 0;
            // Stops when armour reaches 1, the enemy is gone, or 40 blows are spent, whichever
            // comes first, with 0.25 s between blows.
            while (breaks < 40 && mob != null && Corrosion.On(mob) < 1f)
            {
                RaHurt(p, mob, new HitData.DamageTypes { m_blunt = blunt });
                yield return new WaitForSecondsRealtime(.25f);
                breaks++;
            }
            yield return new WaitForSecondsRealtime(.3f);
            // The shard count is read at the point of full break, before the extra blow, so a
            // second shard from that blow would show in the last figure.
            var crystalsAtBreak = RaCount(CreatedKind.ArmourShard);
            RaHurt(p, mob, new HitData.DamageTypes { m_blunt = blunt });
            yield return new WaitForSecondsRealtime(.4f);
            Line("  t923 armour shard on full armour break (MasteryArmourbreak2): greydwarf " + RaHp(mob)
                + ", armour broken " + basis.ToString("0.##") + " -> " + Corrosion.On(mob).ToString("0.##")
                + " in " + breaks + " blunt blows of " + blunt.ToString("0") + ", shards "
                + crystalsBefore + " -> " + crystalsAtBreak
                + ", one more blow on the broken armour -> " + RaCount(CreatedKind.ArmourShard)
                + " (expected 1.00, 0 -> 1, still 1)");
            // The shard is set off and its blunt burst counted on the greydwarf.
            var shard = CreatedTargets.All.FirstOrDefault(c => c != null && c.Kind == CreatedKind.ArmourShard);
            if (shard != null)
            {
                raHits.Clear();
                // Strikes the shard so its blunt burst can be counted on the enemy. The printed
                // "shard gone" again relies on destroyed objects comparing equal to null.
                RaHitAt(p, shard.Body, 50, Skills.SkillType.None);
                yield return new WaitForSecondsRealtime(.5f);
                Line("    shard set off: shard gone " + (shard == null)
                    + ", blunt burst hits on the greydwarf " + raHits.Count(x => x.C == mob));
            }
            p.UnequipItem(sledge);
            RaClearCreated();
            Gone(new List<Character> { mob });
            yield return new WaitForSecondsRealtime(.4f);

            // A 5-damage pickaxe blow on a crystal, once without the MasteryPickaxes2 row and once with
            // it: without it the crystal stays standing, with it the blow breaks it (t931). The burst
            // frost of both is printed.
            var pick = Give(p, "PickaxeIron");
            if (pick != null) { p.EquipItem(pick); }
            // Falls back to tool tier 2 when no pickaxe could be given, so the pickaxe hits still
            // carry a tier.
            var toolTier = (short)(pick != null ? pick.m_shared.m_toolTier : 2);
            // An empty row list gives the baseline without MasteryPickaxes2.
            Rows(new Mod[0]);
            yield return new WaitForSecondsRealtime(.3f);
            mob = RaMob("Greydwarf", p.transform.position + look * 5f, 100000);
            yield return new WaitForSecondsRealtime(ArenaFlat);
            Calm(new List<Character> { mob });
            var crystalNormal = CreatedTargets.Create(CreatedKind.IceCrystal,
                RaGround(mob.transform.position + right * 1f), CreatedTargets.BasePower(mob.transform.position), p);
            yield return new WaitForSecondsRealtime(.3f);
            // raHits is not cleared before this 5-damage hit. The clear comes after, so the normal
            // burst figure only counts the later 1000-damage hit.
            RaHitAt(p, crystalNormal.Body, 5, Skills.SkillType.Pickaxes, toolTier);
            yield return new WaitForSecondsRealtime(.4f);
            var standing = crystalNormal != null;
            raHits.Clear();
            if (crystalNormal != null)
            {
                // A crystal left standing is broken with 1000 damage so its normal burst frost can
                // be measured.
                RaHitAt(p, crystalNormal.Body, 1000, Skills.SkillType.None);
            }
            yield return new WaitForSecondsRealtime(.5f);
            // DefaultIfEmpty makes the figure 0 when the burst missed the enemy, instead of First
            // throwing.
            var normalBurst = raHits.Where(x => x.C == mob).Select(x => x.Frost).DefaultIfEmpty(0f).First();
            RaClearCreated();

            Rows(new[] { new Mod(Stat.MasteryPickaxes2, 1) });
            yield return new WaitForSecondsRealtime(.3f);
            var crystalPick = CreatedTargets.Create(CreatedKind.IceCrystal,
                RaGround(mob.transform.position + right * 1f), CreatedTargets.BasePower(mob.transform.position), p);
            yield return new WaitForSecondsRealtime(.3f);
            raHits.Clear();
            // Here hits are cleared before the 5-damage pickaxe blow, so pickBurst is the burst
            // caused by the pickaxe break itself.
            RaHitAt(p, crystalPick.Body, 5, Skills.SkillType.Pickaxes, toolTier);
            yield return new WaitForSecondsRealtime(.5f);
            var broken = crystalPick == null;
            var pickBurst = raHits.Where(x => x.C == mob).Select(x => x.Frost).DefaultIfEmpty(0f).First();
            // The two burst frosts are printed so their ratio can be compared with the
            // crystal.pick-burst tunable.
            Line("  t923 pickaxe breaks a crystal in one hit (MasteryPickaxes2): 5-damage pickaxe blow without the mastery leaves it "
                + (standing ? "standing" : "BROKEN") + ", with it broken " + broken
                + ", burst frost " + pickBurst.ToString("0.#") + " vs normal " + normalBurst.ToString("0.#")
                + " (expected standing, True, ratio ~" + Tunables.Of("crystal.pick-burst").ToString("0.##") + ")");
            // The pickaxe is removed from the inventory as well as unequipped.
            if (pick != null) { p.UnequipItem(pick); p.GetInventory().RemoveItem(pick); }
            RaClearCreated();
            Gone(new List<Character> { mob });

            // Visibility (t924) needs a second connected player, so it is skipped here.
            Line("  t923 SKIP spores, crystals and shards visible to a second player: needs a second client");
        }
    }
}
