/*
 * Runs an in-game coroutine that checks projectile modifiers by firing real arrows and bombs with
 * each modifier off and then on, and logs what it measured next to the expected result. Forward
 * and right axes and the origin are fixed once after landing, so every target, wall and aim point
 * is an offset from that spot. Each pass sets its modifier rows with Rows, waits, clears the
 * shared recorders (dShots, dHits, dBooms, dSelf), fires through Shoot, lets Watch collect events,
 * then builds one report line from those recorders. Boars for each section are spawned, made
 * tough, held, then removed with Gone before the next section starts.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        // Projectile checks: Return Trajectory, Wall to Target, Chain through Created Targets,
        // bomb bounce, Sticky Charge and Barbed Arrows, each run with its switch off and on.
        //
        // Each cycle lines its fire up to the mob. Soft ground can settle a mob out of a ray
        // fired on the frame it was placed, so every cycle writes the mob where it is to stand
        // and resyncs the colliders before anything is fired.
        static IEnumerator T930(Player p)
        {
            // Starting from an empty modifier set means no stat from an earlier test can shape the
            // first shot.
            Clear(p);
            Rows(Array.Empty<Mod>());
            yield return W(ArenaBumpsMax);
            Move(p, Ground(p.transform.position) + Vector3.up * 0.1f);
            float val = 0f;
            // Polls every 0.1 s for at most 4 s; a player still airborne after 40 polls is not an
            // error, and the Return line reports it as "on ground False".
            while (!p.IsOnGround() && val < 4f)
            {
                yield return W(0.1f);
                val += 0.1f;
            }
            yield return W(ArenaBumpsMax);

            var bow = Give(p, "BowFineWood");
            var arrows = Give(p, "ArrowWood");
            var bombs = Give(p, "BombOoze");
            // The stacks are set well above the few shots fired below; a missing item leaves its
            // reference null and its shots still go through Shoot.
            if (arrows != null) arrows.m_stack = 100;
            if (bombs != null) bombs.m_stack = 20;
            if (bow != null) p.EquipItem(bow, true);
            yield return W(0.5f);

            // Null when the item could not be given, so every later Shoot may receive a null
            // projectile prefab.
            var arrowProj = arrows?.m_shared.m_attack.m_attackProjectile;
            var bombProj = bombs?.m_shared.m_attack.m_attackProjectile;
            var fw = Fw(p);
            var rt = Rt(p);
            // Captured once: later sections keep aiming at the same spots even if the player is
            // pushed around by shots or mobs.
            var origin = p.transform.position;
            var muzzle = origin + Vector3.up * 1.5f + fw * 0.8f;
            var wallPrefab = ZNetScene.instance.GetPrefab("stone_wall_4x2") ?? ZNetScene.instance.GetPrefab("stone_wall_1x1");
            // The wall stands 6 m ahead, 1 m above ground and faces along fw. The return and
            // wall-chain shots hit it. If neither prefab exists, wall stays null and those shots
            // fly on without a wall.
            var wall = wallPrefab != null ? Object.Instantiate(wallPrefab, Ground(origin + fw * 6f) + Vector3.up * 1f, Quaternion.LookRotation(fw)) : null;
            yield return W(ArenaBumpsMax);

            // Two bounces with return on and wall chain off: the first ricochet copy flies on
            // normally, and the last one should turn back at the player.
            Rows(new Mod[] { new Mod(Stat.ProjectileBounce, 2f, false), new Mod(Stat.ProjectileReturn, 1f, false), Off(Stat.ProjectileWallChain) });
            yield return W(ArenaBumpsMax);
            dShots.Clear();
            dSelf.Clear();
            // Refilling health makes hp0 the maximum, so any hit taken from the returning copy
            // shows as a drop in the report.
            p.SetHealth(p.GetMaxHealth());
            float hp0 = p.GetHealth();
            // Aiming at the ground 3.6 m ahead makes the arrow ricochet close by. The normalized
            // direction times 40 sets a launch speed of 40.
            var aim = Ground(origin + fw * 3.6f);
            bool onGround = p.IsOnGround();
            Shoot(p, bow, arrows, arrowProj, muzzle, (aim - muzzle).normalized * 40f);
            yield return Watch(p, 4f);
            var back = dShots.Where(s => s.Returning).ToList();
            var first = back.Count > 0 ? back[0] : null;
            Line("  t930 Return Trajectory: on ground " + onGround
                + ", ricochet copies " + dShots.Count(s => s.Copy)
                + ", returning " + back.Count
                + (first != null ? " (born " + F(Vector3.Distance(first.Pos, origin), "0.0") + " m from you, flying " + F(Vector3.Angle(first.Vel, p.GetCenterPoint() - first.Pos), "0") + "° off you)" : "")
                + ", closest to you " + (back.Count > 0 ? F(back.Min(s => s.Closest), "0.0") + " m" : "-")
                + ", gone near you " + back.Count(s => s.P == null && s.Closest < 3f)
                + ", your health " + F(hp0, "0") + "->" + F(p.GetHealth(), "0")
                + (dSelf.Count > 0 ? " [" + string.Join("; ", dSelf.ToArray()) + "]" : "")
                + " (expected 2 copies: one ricochet, then the last ricochet returning to you and vanishing within ~1.2 m; health unchanged)");

            // The boar stands 3 m ahead and 4 m to the right, off the wall's reflection line, so
            // only a copy steered toward it can hit it.
            var side = Mob(p, "Boar", Ground(origin + fw * 3f + rt * 4f));
            var sideList = new List<Character> { side };
            Tough(sideList);
            yield return W(1f);
            Hold(sideList);
            var wallLines = new List<string>();
            foreach (bool on in new[] { false, true })
            {
                // Both passes keep one bounce and return off, so the wall-chain switch is the only
                // difference between them.
                Rows(new Mod[] { new Mod(Stat.ProjectileBounce, 1f, false), on ? new Mod(Stat.ProjectileWallChain, 1f, false) : Off(Stat.ProjectileWallChain), Off(Stat.ProjectileReturn) });
                yield return W(ArenaBumpsMax);
                PutAt(side, Ground(origin + fw * 3f + rt * 4f));
                Physics.SyncTransforms();
                dShots.Clear();
                dHits.Clear();
                // val is reused here to hold the boar's health before the shot, for the hp
                // before->after figure.
                val = Hp(side);
                // The arrow flies flat along fw from 1 m up, straight into the wall.
                Shoot(p, bow, arrows, arrowProj, origin + Vector3.up * 1f + fw * 0.8f, fw * 40f);
                yield return Watch(p, 3f);
                var copy = dShots.FirstOrDefault(s => s.Copy);
                // -1 marks "no copy or no boar" and is printed as "-".
                float off = copy != null && side != null ? Vector3.Angle(copy.Vel, side.GetCenterPoint() - copy.Pos) : -1f;
                wallLines.Add((on ? "with" : "without") + ": copy " + (copy != null)
                    + ", copy aims " + (off >= 0f ? F(off, "0") + "°" : "-")
                    + " off the boar (" + (side != null ? F(side.transform.position.y - origin.y, "0.0") + " m up" : "gone")
                    + "), boar hit " + dHits.Count(h => h.C == side)
                    + " (hp " + F(val, "0") + "->" + F(Hp(side), "0") + ")");
            }
            Line("  t930 Wall to Target: " + string.Join("; ", wallLines) + " (expected without: plain reflection, boar not hit; with: the copy aims at the boar (~0°) and hits it)");
            Gone(sideList);
            if (wall != null) ZNetScene.instance.Destroy(wall);

            var b1 = Mob(p, "Boar", Ground(origin + fw * 6f));
            // b2 is 6 m to the right of b1, and the spore below sits 2.5 m right of b1, between
            // the two, so a chain that passes through it is plain to see.
            var b2 = Mob(p, "Boar", Ground(origin + fw * 6f + rt * 6f));
            var chainList = new List<Character> { b1, b2 };
            Tough(chainList);
            yield return W(1f);
            Hold(chainList);
            var chainLines = new List<string>();
            foreach (bool on in new[] { false, true })
            {
                // Chain 2 and spore-on-impact stay fixed; only ProjectileChainCreated changes
                // between passes.
                Rows(new Mod[] { new Mod(Stat.ProjectileChain, 2f, false), on ? new Mod(Stat.ProjectileChainCreated, 1f, false) : Off(Stat.ProjectileChainCreated), new Mod(Stat.SporeOnImpact, 1f, false), Off(Stat.ProjectileWallChain), Off(Stat.ProjectileReturn) });
                yield return W(ArenaBumpsMax);
                // Spores left from earlier passes are faded first, so the spore created below is
                // the only one a chain could use. The second wait gives the fade time to finish.
                foreach (var t in CreatedTargets.All.Where(c => c != null && c.Kind == CreatedKind.Spore).ToList())
                    CreatedTargets.Fade(t, false);
                yield return W(ArenaBumpsMax);
                PutAt(b1, Ground(origin + fw * 6f));
                PutAt(b2, Ground(origin + fw * 6f + rt * 6f));
                Physics.SyncTransforms();
                var at = Ground(origin + fw * 6f + rt * 2.5f);
                // The report reads this spore as burst once the reference compares null.
                var spore = CreatedTargets.Create(CreatedKind.Spore, at, CreatedTargets.BasePower(at), p, null, 0);
                yield return W(0.5f);
                dShots.Clear();
                dHits.Clear();
                // Aimed at b1's centre at speed 50, so b1 is the first hit and any hit on b2 comes
                // from chaining.
                Shoot(p, bow, arrows, arrowProj, muzzle, (b1.GetCenterPoint() - muzzle).normalized * 50f);
                yield return Watch(p, 3f);
                int hitsB2 = dHits.Count(h => h.C == b2);
                chainLines.Add((on ? "with" : "without") + ": spore " + (spore == null ? "burst" : "intact")
                    + ", copies " + dShots.Count(s => s.Copy)
                    + ", arrow hits b1 " + dHits.Count(h => h.C == b1)
                    + " b2 " + hitsB2
                    + " [b1 " + (b1 != null ? F(b1.transform.position.y - origin.y, "0.0") : "-")
                    + " m up, b2 " + (b2 != null ? F(b2.transform.position.y - origin.y, "0.0") : "-")
                    + " m up]");
            }
            // Cleans up after both passes, so no spore is left to catch later shots.
            foreach (var t in CreatedTargets.All.Where(c => c != null && c.Kind == CreatedKind.Spore).ToList())
                CreatedTargets.Fade(t, false);
            Line("  t930 Chain through Created Targets: " + string.Join("; ", chainLines) + " (expected without: spore intact, chain b1->b2; with: the chain goes b1->spore (bursts)->b2)");
            Gone(chainList);

            var bombLines = new List<string>();
            foreach (bool on in new[] { false, true })
            {
                Rows(new Mod[] { new Mod(Stat.ProjectileBounce, 2f, false), on ? new Mod(Stat.BombBounceBurst, 1f, false) : Off(Stat.BombBounceBurst), Off(Stat.BombSticky), Off(Stat.ProjectileReturn), Off(Stat.ProjectileWallChain) });
                yield return W(ArenaBumpsMax);
                dShots.Clear();
                dBooms.Clear();
                var land = Ground(origin + fw * 5f);
                // The bomb item is both weapon and ammo here. val reads the first record's power
                // right after the throw, before any bounce, and becomes the thrown baseline for
                // the sum.
                Shoot(p, bombs, null, bombProj, muzzle, (land - muzzle).normalized * GbClear);
                val = dShots.Count > 0 ? dShots[0].Power : 0f;
                yield return Watch(p, 7f);
                bombLines.Add((on ? "with" : "without") + ": bounces " + dShots.Count(s => s.Copy)
                    + ", explosions " + dBooms.Count
                    + " [" + string.Join(AgComma, dBooms.Select(b => F(b.Power, "0.#")).ToArray())
                    + "], sum " + F(dBooms.Sum(b => Mathf.Max(0f, b.Power)), "0.#")
                    + " of thrown " + F(val, "0.#"));
            }
            // Without the burst modifier the expected powers fall by 0.85 per touch. For example,
            // a throw of 100 gives 100, 85 and then 72.25.
            Line("  t930 Bomb bounce / Impact Detonation: " + string.Join("; ", bombLines) + " (expected without: one per touch, full power then x" + F(0.85f, "0.##") + " each; with: one per touch, every one at the thrown power)");

            // No ProjectileBounce row here, so any copy counted below would be an unexpected
            // bounce.
            Rows(new Mod[] { new Mod(Stat.BombSticky, 1f, false), Off(Stat.BombBounceBurst), Off(Stat.ProjectileReturn), Off(Stat.ProjectileWallChain) });
            var sticky = Mob(p, "Boar", Ground(origin + fw * 4f));
            var stickyList = new List<Character> { sticky };
            Tough(stickyList);
            yield return W(1f);
            Hold(stickyList);
            PutAt(sticky, Ground(origin + fw * 4f));
            Physics.SyncTransforms();
            dShots.Clear();
            dBooms.Clear();
            float thrownAt = Time.time;
            // A slower lob at 18, aimed ArenaBumpsMax above the boar's centre, so the bomb reaches
            // it at body height.
            Shoot(p, bombs, null, bombProj, muzzle, (sticky.GetCenterPoint() + Vector3.up * ArenaBumpsMax - muzzle).normalized * 18f);
            yield return Watch(p, 4f);
            // The thrown bomb is the record that is not a copy. StuckAt minus thrownAt gives the
            // attach delay, and boom.T minus StuckAt gives the fuse.
            var bomb = dShots.FirstOrDefault(s => !s.Copy);
            var boom = dBooms.FirstOrDefault();
            Line("  t930 Sticky Charge: attached " + (bomb != null && bomb.Stuck)
                + (bomb != null && bomb.Stuck ? " after " + F(bomb.StuckAt - thrownAt) + " s" : "")
                + ", explosions " + dBooms.Count
                + (boom != null && bomb != null && bomb.Stuck ? ", fuse " + F(boom.T - bomb.StuckAt) + " s, " + F(sticky != null ? Vector3.Distance(boom.Pos, sticky.GetCenterPoint()) : -1f, "0.0") + " m from the boar" : "")
                + ", bounces " + dShots.Count(s => s.Copy)
                + " (expected attached on the first hit, one explosion " + F(Tunables.Of("bomb.sticky-fuse")) + " s later at the boar, no bounce)");
            Gone(stickyList);

            var tb = Mob(p, "Boar", Ground(origin + fw * 8f));
            var thornList = new List<Character> { tb };
            Tough(thornList);
            yield return W(1f);
            Hold(thornList);
            var thornLines = new List<string>();
            float thorns = 0f;
            foreach (bool on in new[] { false, true })
            {
                Rows(new Mod[] { new Mod(Stat.Thorns, 30f, false), on ? new Mod(Stat.ThornsToArrow, 1f, false) : Off(Stat.ThornsToArrow), Off(Stat.ProjectileReturn), Off(Stat.ProjectileWallChain) });
                yield return W(ArenaBumpsMax);
                // Read again each pass after the rows change. The value printed in the line comes
                // from the last pass, with ThornsToArrow on.
                thorns = Combat.Thorns.Amount(Progress.Current.Stats);
                PutAt(tb, Ground(origin + fw * 8f));
                Physics.SyncTransforms();
                dShots.Clear();
                dHits.Clear();
                var shot = Shoot(p, bow, arrows, arrowProj, muzzle, (tb.GetCenterPoint() - muzzle).normalized * 50f);
                // Speed, lifetime and damage are read from the projectile at launch, before it
                // flies, so the on pass shows the barbed scaling directly. -1 means Shoot returned
                // null.
                val = shot != null ? shot.m_vel.magnitude : -1f;
                float ttl = shot != null ? shot.m_ttl : -1f;
                float dmg = shot != null ? shot.m_damage.GetTotalDamage() : -1f;
                yield return Watch(p, 2f);
                // Only the first hit's damage is shown; the boar hit count and total cover any
                // later hits.
                var hit = dHits.FirstOrDefault(h => h.C == tb);
                thornLines.Add((on ? "with" : "without") + ": speed " + F(val, "0.#")
                    + ", flight " + F(ttl, "0.##")
                    + " s, arrow damage " + F(dmg, "0.#")
                    + ", arrow hit " + (hit != null ? F(hit.D.GetTotalDamage(), "0.#") : AgNone)
                    + ", boar hits " + dHits.Count(h => h.C == tb)
                    + " total " + F(Took(tb), "0.#"));
            }
            Line("  t930 Barbed Arrows: thorns " + F(thorns, "0.#") + "; " + string.Join("; ", thornLines) + " (expected with: speed x" + F(Tunables.Of("thorns.arrow-speed")) + ", flight x" + F(Tunables.Of("thorns.arrow-range")) + ", arrow damage + the thorns amount scaled by thorns increases, and the arrow hit carries it)");
            Gone(thornList);
            // Clears the modifiers so nothing from these checks carries over once the coroutine
            // ends.
            Rows(Array.Empty<Mod>());
        }
    }
}
