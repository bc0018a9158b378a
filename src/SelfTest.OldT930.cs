/*
 * Runs a coroutine self-test that fires real bow arrows and ooze bombs in the world and writes one
 * report line for each projectile passive: Return Trajectory, Wall to Target, Chain through
 * Created Targets, Bomb bounce / Impact Detonation, Sticky Charge and Barbed Arrows. Each section
 * sets its stat rows with Rows, clears the shared recorders (dShots, dHits, dBooms, dSelf), calls
 * Shoot, then Watch, and reads the recorders afterwards. The recorders must be cleared before each
 * Shoot, or counts from earlier shots leak into the report. Most sections run the same shot twice,
 * passive off then on, and put the boars back in place between runs so the two results compare.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace PassiveTree
{
    // Verifies the bow and bomb projectile engines on the world, not in stat math.
    public static partial class SelfTest
    {
        public static IEnumerator Run(Player p)
        {
            Clear(p);
            Rows();
            yield return W(0.3f);
            Move(p, GroundAt(p.transform.position) + Vector3.up * 0.1f);
            // The loop stops once the player is on the ground or after 40 passes, since waited
            // grows by 0.1 per pass up to 4.
            for (float waited = 0f; !p.IsOnGround() && waited < 4f; waited += 0.1f) yield return W(0.1f);
            yield return W(0.3f);

            // A wood bow draws wood arrows, an ooze bomb draws ooze.
            var bow = Give(p, "BowFineWood");
            var arrow = Give(p, "ArrowWood");
            var bomb = Give(p, "BombOoze");
            // Give may return null when an item name is not found, so every later use of arrow,
            // bomb and bow is null-checked.
            if (arrow != null) arrow.m_stack = 100;
            if (bomb != null) bomb.m_stack = 20;
            if (bow != null) p.EquipItem(bow);
            yield return W(0.5f);
            // The projectile prefabs come from the ammo's shared attack data; either one is null
            // if its item was not given.
            var wood = arrow?.m_shared.m_attack.m_attackProjectile;
            var ooze = bomb?.m_shared.m_attack.m_attackProjectile;

            var right = Fw(p);
            var side = Rt(p);
            var feet = p.transform.position;
            var start = feet + Vector3.up * 1.5f + right * 0.8f;
            // A stone wall ahead of the player, slightly higher.
            var prefab = ZNetScene.instance.GetPrefab("stone_wall_4x2") ?? ZNetScene.instance.GetPrefab("stone_wall_1x1");
            var wall = prefab != null
                ? UnityEngine.Object.Instantiate(prefab, GroundAt(feet + right * 6f) + Vector3.up * 1f, Quaternion.LookRotation(right))
                : null;
            yield return W(0.3f);

            // Two bounces with one return and no wall chain, so the second ricochet is the one
            // that should come back.
            Rows(new Mod(Stat.ProjectileBounce, 2f), new Mod(Stat.ProjectileReturn, 1f), Off(Stat.ProjectileWallChain));
            yield return W(0.3f);

            // Return Trajectory: the last ricochet comes back to the player and vanishes near them.
            dShots.Clear(); dSelf.Clear();
            // Health is topped up first so the before/after pair in the report shows only damage
            // from this shot.
            p.SetHealth(p.GetMaxHealth());
            float beforePath = p.GetHealth();
            bool onGround = p.IsOnGround();
            // Aims down at a ground point 3.6 m along right; the direction is normalised and then
            // scaled by SweepRadius.
            Shoot(p, bow, arrow, wood, start, (GroundAt(feet + right * 3.6f) - start).normalized * SweepRadius);
            yield return Watch(p, 4f);
            // back is the first returning shot; its spawn position and velocity give the distance
            // and angle reported from the player.
            var returned = dShots.Where(s => s.Returning).ToList();
            var back = returned.Count > 0 ? returned[0] : null;
            // "gone near you" counts returning shots whose P is null and whose Closest is under 3
            // m, a looser bound than the ~1.2 m in the expectation text.
            Line("  t930 Return Trajectory: on ground " + onGround + ", ricochet copies "
                + dShots.Count(s => s.Copy) + ", returning " + returned.Count
                + (back != null ? " (born " + F(Vector3.Distance(back.Pos, feet), "0.0") + " m from you, flying " + F(Vector3.Angle(back.Vel, p.GetCenterPoint() - back.Pos), "0") + "° off you)" : "")
                + ", closest to you " + (returned.Count > 0 ? F(returned.Min(s => s.Closest), "0.0") + " m" : "-")
                + ", gone near you " + returned.Count(s => s.P == null && s.Closest < 3f)
                + ", your health " + F(beforePath, "0") + "->" + F(p.GetHealth(), "0")
                + (dSelf.Count > 0 ? " [" + string.Join("; ", dSelf.ToArray()) + "]" : "")
                + " (expected 2 copies: one ricochet, then the last ricochet returning to you and vanishing within ~1.2 m; health unchanged)");

            // The boar stands 3 m along right and 4 m along side, off the straight reflection
            // path, so only an aimed copy reaches it.
            var side0 = Mob(p, "Boar", GroundAt(feet + right * 3f + side * 4f));
            var sides = new List<Character> { side0 };
            Tough(sides);
            yield return W(1f);
            Hold(sides);

            // Wall to Target: both runs shoot the exact same shot; without the
            // passive the ricochet is a plain reflection, with it the copy aims
            // at the boar.
            var bothWalls = new List<string>();
            // The off run comes first; both runs fire from the same point in the same direction,
            // so only the wall chain stat differs.
            foreach (bool on in new[] { false, true })
            {
                Rows(new Mod(Stat.ProjectileBounce, 1f), on ? new Mod(Stat.ProjectileWallChain, 1f) : Off(Stat.ProjectileWallChain), Off(Stat.ProjectileReturn));
                yield return W(0.3f);
                // The boar is moved back to its spot and Physics.SyncTransforms pushes the new
                // transform to the physics scene before the shot.
                PutAt(side0, GroundAt(feet + right * 3f + side * 4f));
                Physics.SyncTransforms();
                dShots.Clear(); dHits.Clear();
                float sideBefore = Hp(side0);
                Shoot(p, bow, arrow, wood, feet + Vector3.up + right * 0.8f, right * SweepRadius);
                yield return Watch(p, 3f);
                var copy = dShots.FirstOrDefault(s => s.Copy);
                // off stays -1 when there is no copy or when side0 no longer tests true, and the
                // report then prints "-".
                float off = copy != null && side0 ? Vector3.Angle(copy.Vel, side0.GetCenterPoint() - copy.Pos) : -1f;
                bothWalls.Add((on ? "with" : "without") + ": copy " + (copy != null)
                    + ", copy aims " + (off >= 0f ? F(off, "0") + "°" : "-") + " off the boar ("
                    + (side0 ? F(side0.transform.position.y - feet.y, "0.0") + " m up" : "gone") + "), boar hit "
                    + dHits.Count(h => h.C == side0) + " (hp " + F(sideBefore, "0") + "->" + F(Hp(side0), "0") + ")");
            }
            Line("  t930 Wall to Target: " + string.Join("; ", bothWalls)
                + " (expected without: plain reflection, boar not hit; with: the copy aims at the boar (~0°) and hits it)");
            Gone(sides);
            // The wall is removed before the chain section because it stood 6 m along right, the
            // same spot where b1 is placed.
            if (wall != null) ZNetScene.instance.Destroy(wall);

            // Chain through Created Targets: two boars with a spore placed
            // between them, off the straight line.
            var b1 = Mob(p, "Boar", GroundAt(feet + right * 6f));
            // b2 is 6 m to the side of b1. The spore goes 2.5 m along that gap, away from the
            // straight arrow line.
            var b2 = Mob(p, "Boar", GroundAt(feet + right * 6f + side * 6f));
            var targets = new List<Character> { b1, b2 };
            Tough(targets);
            yield return W(1f);
            Hold(targets);
            var chains = new List<string>();
            CreatedTarget spore = null;
            foreach (bool on in new[] { false, true })
            {
                Rows(new Mod(Stat.ProjectileChain, 2f), on ? new Mod(Stat.ProjectileChainCreated, 1f) : Off(Stat.ProjectileChainCreated), new Mod(Stat.SporeOnImpact, 1f), Off(Stat.ProjectileWallChain), Off(Stat.ProjectileReturn));
                yield return W(0.3f);
                // Spores a previous run left behind are cleared first.
                foreach (var c in CreatedTargets.All.Where(c => c != null && c.Kind == CreatedKind.Spore).ToList())
                    CreatedTargets.Fade(c, false);
                yield return W(0.3f);
                PutAt(b1, GroundAt(feet + right * 6f));
                PutAt(b2, GroundAt(feet + right * 6f + side * 6f));
                Physics.SyncTransforms();
                var across = GroundAt(feet + right * 6f + side * 2.5f);
                // A new spore is made on each run, with its power taken from BasePower at that
                // spot.
                spore = CreatedTargets.Create(CreatedKind.Spore, across, CreatedTargets.BasePower(across), p);
                yield return W(0.5f);
                dShots.Clear(); dHits.Clear();
                Shoot(p, bow, arrow, wood, start, (b1.GetCenterPoint() - start).normalized * 50f);
                yield return Watch(p, 3f);
                // forks counts arrow hits on b1; with ProjectileChain at 2, a chain hit can add to
                // b1's count as well as b2's.
                int forks = dHits.Count(h => h.C == b1);
                // The spore is reported intact while its reference still tests true after the
                // watch, and burst otherwise.
                chains.Add((on ? "with" : "without") + ": spore " + (spore ? "intact" : "burst") + ", copies " + dShots.Count(s => s.Copy)
                    + ", arrow hits b1 " + forks + " b2 " + dHits.Count(h => h.C == b2)
                    + " [b1 " + (b1 ? F(b1.transform.position.y - feet.y, "0.0") : "-") + " m up, b2 " + (b2 ? F(b2.transform.position.y - feet.y, "0.0") : "-") + " m up]");
                // Cleared so the next run cannot report this run's spore.
                spore = null;
            }
            // Spores left by the last run are faded before the boars are removed.
            foreach (var c in CreatedTargets.All.Where(c => c != null && c.Kind == CreatedKind.Spore).ToList())
                CreatedTargets.Fade(c, false);
            Line("  t930 Chain through Created Targets: " + string.Join("; ", chains)
                + " (expected without: spore intact, chain b1->b2; with: the chain goes b1->spore (bursts)->b2)");
            Gone(targets);

            // Bomb bounce and Impact Detonation.
            var busts = new List<string>();
            foreach (bool on in new[] { false, true })
            {
                // Two bounces with sticky off, so every touch can bounce. Only Impact Detonation
                // changes between the runs.
                Rows(new Mod(Stat.ProjectileBounce, 2f), on ? new Mod(Stat.BombBounceBurst, 1f) : Off(Stat.BombBounceBurst), Off(Stat.BombSticky), Off(Stat.ProjectileReturn), Off(Stat.ProjectileWallChain));
                yield return W(0.3f);
                dShots.Clear(); dBooms.Clear();
                var spot = GroundAt(feet + right * 5f);
                // The bomb item is passed in the bow's place with null ammo, thrown at a ground
                // point 5 m along right at speed 12.
                Shoot(p, bomb, null, ooze, start, (spot - start).normalized * 12f);
                // The thrown power is read right after Shoot from the first recorded shot, or 0 if
                // Shoot recorded nothing.
                float thrown = dShots.Count > 0 ? dShots[0].Power : 0f;
                yield return Watch(p, 7f);
                // The sum clamps each power at 0. Without the passive a thrown 100 should read
                // 100, 85, 72.25 under the 0.85 factor.
                busts.Add((on ? "with" : "without") + ": bounces " + dShots.Count(s => s.Copy) + ", explosions " + dBooms.Count
                    + " [" + string.Join(AgComma, dBooms.Select(b => F(b.Power, "0.#")).ToArray()) + "], sum "
                    + F(dBooms.Sum(b => Mathf.Max(0f, b.Power)), "0.#") + " of thrown " + F(thrown, "0.#"));
            }
            Line("  t930 Bomb bounce / Impact Detonation: " + string.Join("; ", busts)
                + " (expected without: one per touch, full power then x" + F(0.85f, "0.##") + " each; with: one per touch, every one at the thrown power)");

            // Sticky Charge: the bomb attaches on the first hit and explodes once
            // at the boar when its fuse runs out.
            Rows(new Mod(Stat.BombSticky, 1f), Off(Stat.BombBounceBurst), Off(Stat.ProjectileReturn), Off(Stat.ProjectileWallChain));
            // A fresh boar 4 m along right is the target the sticky bomb should attach to.
            var tsd = Mob(p, "Boar", GroundAt(feet + right * 4f));
            var tbind = new List<Character> { tsd };
            Tough(tbind);
            yield return W(1f);
            Hold(tbind);
            PutAt(tsd, GroundAt(feet + right * 4f));
            Physics.SyncTransforms();
            dShots.Clear(); dBooms.Clear();
            // bindZero is the time of the throw: StuckAt minus it gives the attach delay, and the
            // explosion's T minus StuckAt gives the fuse.
            float bindZero = Time.time;
            // Aimed 0.3 m above the boar's centre at speed 18, so the first contact should be the
            // boar itself.
            Shoot(p, bomb, null, ooze, start, (tsd.GetCenterPoint() + Vector3.up * 0.3f - start).normalized * 18f);
            yield return Watch(p, 4f);
            // The first non-copy shot is the thrown bomb; any copies are bounces, which the report
            // counts separately.
            var sticky = dShots.FirstOrDefault(s => !s.Copy);
            var tsdBoom = dBooms.FirstOrDefault();
            Line("  t930 Sticky Charge: attached " + (sticky != null && sticky.Stuck) + (sticky != null && sticky.Stuck ? " after " + F(sticky.StuckAt - bindZero) + " s" : "")
                + ", explosions " + dBooms.Count + (tsdBoom != null && sticky != null && sticky.Stuck ? ", fuse " + F(tsdBoom.T - sticky.StuckAt) + " s, " + F(tsd ? Vector3.Distance(tsdBoom.Pos, tsd.GetCenterPoint()) : -1f, "0.0") + " m from the boar" : "")
                + ", bounces " + dShots.Count(s => s.Copy) + " (expected attached on the first hit, one explosion " + F(Tunables.Of("bomb.sticky-fuse")) + " s later at the boar, no bounce)");
            Gone(tbind);

            // Barbed Arrows.
            var thornTarget = Mob(p, "Boar", GroundAt(feet + right * 8f));
            var thornTarget2 = new List<Character> { thornTarget };
            Tough(thornTarget2);
            yield return W(1f);
            Hold(thornTarget2);
            var thornRows = new List<string>();
            float thornsNow = 0f;
            foreach (bool on in new[] { false, true })
            {
                // Thorns is set to 30 in both runs, and only ThornsToArrow changes between them.
                Rows(new Mod(Stat.Thorns, 30f), on ? new Mod(Stat.ThornsToArrow, 1f) : Off(Stat.ThornsToArrow), Off(Stat.ProjectileReturn), Off(Stat.ProjectileWallChain));
                yield return W(0.3f);
                // Read after the rows are applied; the report prints the value from the last run,
                // the one with the passive.
                thornsNow = Combat.Thorns.Amount(Progress.Current.Stats);
                PutAt(thornTarget, GroundAt(feet + right * 8f));
                Physics.SyncTransforms();
                dShots.Clear(); dHits.Clear();
                var shot = Shoot(p, bow, arrow, wood, start, (thornTarget.GetCenterPoint() - start).normalized * 50f);
                // Speed, flight time and damage are read from the shot right after it spawns,
                // before flight can change them. Each is -1 when the shot does not test true.
                float speed = shot ? shot.m_vel.magnitude : -1f, ttl = shot ? shot.m_ttl : -1f, dmg = shot ? shot.m_damage.GetTotalDamage() : -1f;
                yield return Watch(p, 2f);
                // The first hit on the target is the arrow's own, and its damage should carry the
                // added thorns amount.
                var hit = dHits.FirstOrDefault(h => h.C == thornTarget);
                thornRows.Add((on ? "with" : "without") + ": speed " + F(speed, "0.#") + ", flight " + F(ttl, "0.##")
                    + " s, arrow damage " + F(dmg, "0.#") + ", arrow hit " + (hit != null ? F(hit.D.GetTotalDamage(), "0.#") : AgNone)
                    + ", boar hits " + dHits.Count(h => h.C == thornTarget) + " total " + F(Took(thornTarget), "0.#"));
            }
            Line("  t930 Barbed Arrows: thorns " + F(thornsNow, "0.#") + "; " + string.Join("; ", thornRows)
                + " (expected with: speed x" + F(Tunables.Of("thorns.arrow-speed")) + ", flight x" + F(Tunables.Of("thorns.arrow-range"))
                + ", arrow damage + the thorns amount scaled by thorns increases, and the arrow hit carries it)");
            Gone(thornTarget2);
            // Rows with no mods, as at the start, so the test ends with none of its stat rows set.
            Rows();
        }
    }
}
