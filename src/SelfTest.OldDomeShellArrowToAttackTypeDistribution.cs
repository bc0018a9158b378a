/*
 * Three coroutine self-tests check arrow blocking by a spawned dome, how evasion's stamina cost
 * handles enemy damage scaling and an early damage prefix, and how a two-handed slam splits its
 * damage across types. Each test takes the player, spawns what it needs, waits with W between
 * steps so the game can apply changes, and reports every check through C1027 as a pass flag plus a
 * message. Stat modifiers are applied by calling Rows with Mod entries, and Rows() with no
 * arguments is called during setup and cleanup. Every spawned creature, patch and dome is released
 * in a finally block, so a step that fails early does not leak into the next test.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        // an arrow against the dome's shell: blocked from either side, let through to an enemy pressed against it

        private static IEnumerator DomeShellArrowTest(Player p)
        {
            // Radius is the dome's ground radius, and ChestHeight is the height of every
            // horizontal shot and probe ray.
            const float Radius = 18f;
            const float ChestHeight = 1.4f;

            Clear(p);
            Rows();
            yield return W(0.2f);

            Vector3 front = p.transform.forward;
            Vector3 at = p.transform.position + front * 30f;
            // The dome is centred 30 m ahead of the player. If it fails to spawn, the test stops
            // before the try, because nothing needs cleaning up yet.
            GameObject dome = RunicDome.SpawnAt(at, Radius, out string why, false);
            if (dome == null) { C1027(false, "dome not spawned: " + why); yield break; }
            Character shooter = RcSpawn("Greydwarf", at, front);
            // The null-conditional chain leaves arrow, and so shotPrefab, null when the prefab or
            // any link in it is missing. The setup check below then reports that case.
            ItemDrop.ItemData arrow = ObjectDB.instance.GetItemPrefab("ArrowWood")?.GetComponent<ItemDrop>()?.m_itemData;
            GameObject shotPrefab = arrow != null ? arrow.m_shared?.m_attack?.m_attackProjectile : null;
            try
            {
                yield return W(0.5f);
                DomeExit.Wall wall = dome.GetComponent<DomeExit.Wall>();
                Collider shell = dome.GetComponent<Collider>();
                // A yield break here still runs the finally, so the dome and the shooter are
                // removed.
                if (wall == null || shell == null || shooter == null || shotPrefab == null)
                {
                    C1027(false, $"setup: wall {wall != null}, shell {shell != null}, shooter {shooter != null}, arrow {shotPrefab != null}");
                    yield break;
                }
                Calm(new List<Character> { shooter });

                Vector3 center = wall.Center;
                // Shots and rays run along the player's facing flattened onto the ground plane, so
                // a tilted view does not aim them up or down.
                Vector3 outward = front;
                outward.y = 0f;
                outward.Normalize();
                // The ray starts 16 m out and is 2.5 m long, so it probes from 16 to 18.5 m. It
                // only counts when its first non-trigger hit on any layer is this dome's own
                // collider.
                bool onShell = Physics.Raycast(center + outward * 16f + Vector3.up * ChestHeight, outward, out RaycastHit hit, 2.5f, -1, QueryTriggerInteraction.Ignore)
                    && hit.collider == shell;
                string meets = onShell ? (hit.point - center).magnitude.ToString("0.##") + " m" : "-";
                Line($"  info: chest-height ray from {16f:0} m outward meets the shell at {meets} (ground radius {Radius:0} m)");

                float lift = Mathf.Max(1.1f, 2.8799999f);
                // If the ray misses, the aim point comes from the sphere equation. For example,
                // lift is always 2.8799999, so the aim is at sqrt(18² − (1.4+2.88)²) ≈
                // sqrt(305.68) ≈ 17.48 m out, at chest height.
                Vector3 aim = onShell
                    ? hit.point
                    : center + outward * Mathf.Sqrt(Radius * Radius - (ChestHeight + lift) * (ChestHeight + lift)) + Vector3.up * ChestHeight;
                // The shot starts 15.5 m out, inside the shell, so it has to cross the shell to
                // reach the aim point.
                Vector3 from = center + outward * 15.5f;
                bool blocked = ShotHitsShell(from, aim, outward, shooter, shotPrefab, shell);
                C1027(blocked, $"chest-height shot from inside at {(aim - center).magnitude:0.##} m, nothing behind the shell: blocked (hit shell {blocked})");

                // The rim enemy stands at 17.75 m, inside the 18 m ground radius and just behind
                // the shell point, facing the centre.
                Character rim = RcSpawn("Greydwarf", center + outward * 17.75f, -outward);
                if (rim != null)
                {
                    Calm(new List<Character> { rim });
                    yield return W(0.4f);
                    // After the settle wait the enemy is put back at 17.75 m, then it gets 0.1 s
                    // before the shot.
                    RcPut(rim, center + outward * 17.75f);
                    yield return W(0.1f);
                    bool hitShell = ShotHitsShell(from, aim, outward, shooter, shotPrefab, shell);
                    C1027(!hitShell, $"enemy pressed to the rim right behind the shell: the arrow passes to it (hit shell {hitShell})");
                    // At 18.6 m the same enemy is past the ground radius, so the identical shot
                    // must now be blocked.
                    RcPut(rim, center + outward * 18.6f);
                    yield return W(0.1f);
                    bool outside = ShotHitsShell(from, aim, outward, shooter, shotPrefab, shell);
                    C1027(outside, $"enemy just outside the dome behind the shell: blocked (hit shell {outside})");
                    ZNetScene.instance.Destroy(rim.gameObject);
                }
                else C1027(false, "rim enemy not spawned");

                // This reverses the direction. The shot starts ArenaRadius out, flies inward along
                // −outward, and aims 17.9 m out and 0.8 m up, so it must hit the shell from
                // outside.
                bool inward = ShotHitsShell(center + outward * ArenaRadius, center + outward * 17.9f + Vector3.up * 0.8f, -outward, shooter, shotPrefab, shell);
                C1027(inward, $"shooter outside, arrow flying in: it hits the shell (hit shell {inward})");
            }
            finally
            {
                if (shooter != null) ZNetScene.instance.Destroy(shooter.gameObject);
                RunicDome.Remove(dome);
            }
        }

        private static IEnumerator EvasionCostTest(Player p)
        {
            Clear(p);
            // The flat evasion rating modifier is very large, and god mode keeps the player alive
            // through the repeated hits.
            Rows(new Mod(Stat.EvasionRatingPct, 1e6f, false) { Form = Form.Flat });
            p.SetGodMode(true);
            yield return W(0.4f);

            Vector3 front = p.transform.forward;
            StatSet stats = Progress.Current.Stats;
            Character ag = null;
            string agName = null;
            // This tries the attacker prefabs in order. It skips names the scene does not know and
            // takes the first that spawns. agName keeps the one used, for messages.
            foreach (string wild in new[] { "Charred_Melee", "Fenring", "Draugr" })
            {
                if (ZNetScene.instance.GetPrefab(wild) == null) continue;
                ag = RcSpawn(wild, p.transform.position + front * 3f, -front);
                agName = wild;
                if (ag != null) break;
            }
            if (ag == null) C1027(false, "no wild attacker");
            else
            {
                Calm(new List<Character> { ag });
                C1027NoAi(ag);
                yield return W(0.4f);

                // a blow whose scaled stamina cost differs from the unscaled one and can still be paid
                float dmgFactor = EnemyDifficulty.DamageFactor(ag);
                float blow = 0f, scaledForecast = 0f, unscaledForecast = 0f, sweep = 1f;
                // This searches for a slash value where the forecast cost with DamageFactor
                // applied differs from the plain one by more than max(0.5, 10% of plain) and is
                // still below max stamina. Sweep grows ×1.25 from 1, giving at most 38 tries up to
                // about 3842. For example, a plain cost of 8 needs a gap above 0.8.
                while (sweep <= 4000f && blow == 0f)
                {
                    HitData scaledHit = C1027Plain(p, ag, 0f, 0f);
                    scaledHit.m_damage.m_slash = sweep;
                    scaledHit.m_damage = EnemyDifficulty.ScaleCombat(scaledHit.m_damage, dmgFactor);
                    float scaled = Evasion.StaminaCost(p, stats, EvasionForecast.HealthDamage(p, scaledHit, ag, stats));
                    float plain = Evasion.StaminaCost(p, stats, EvasionForecast.HealthDamage(p,
                        C1027Plain(p, ag, sweep, 0f), ag, stats));
                    if (Mathf.Abs(scaled - plain) > Mathf.Max(0.5f, plain * 0.1f) && scaled < p.GetMaxStamina())
                    { blow = sweep; scaledForecast = scaled; unscaledForecast = plain; }
                    sweep *= 1.25f;
                }
                if (blow == 0f)
                    C1027(false, $"no blow found where the scaled cost differs from the unscaled (factor {dmgFactor:0.##})");
                else
                {
                    bool saw = false;
                    for (int tries = 0; tries < 30 && !saw; tries++)
                    {
                        // Stamina is refilled before each hit, so a failed evasion cannot come
                        // from running out.
                        p.AddStamina(999f);
                        yield return W(.05f);
                        int before = IncomingHit.Evaded;
                        p.Damage(C1027Plain(p, ag, blow, 0f));
                        yield return W(.1f);
                        if (IncomingHit.Evaded != before)
                        {
                            saw = true;
                            float paid = Evasion.LastCost;
                            // The check only passes when damage scaling is active (factor above
                            // 1.01) and the cost paid matches the scaled forecast within max(0.05,
                            // scaledForecast × LumClipMax).
                            bool scaledCost = dmgFactor > 1.01f && Mathf.Abs(paid - scaledForecast) <= Mathf.Max(0.05f, scaledForecast * LumClipMax);
                            C1027(scaledCost, $"evasion cost against {agName} (DamageFactor {dmgFactor:0.##}), blow {blow:0.#}: " +
                                $"paid {paid:0.##}, scaled forecast {scaledForecast:0.##}, unscaled would be {unscaledForecast:0.##}");
                        }
                        else if (tries % 6 == 5)
                        {
                            yield return W(Tunables.Of("evasion.decay-reset") + 0.2f);
                        }
                    }
                    if (!saw) C1027(false, "no hit was evaded in 30 tries");
                }

                ZNetScene.instance.Destroy(ag.gameObject);
            }

            Character mine = RcSpawn("Greydwarf", p.transform.position + front * 3f, -front);
            // This runs before the try that follows, so god mode and Rows are restored here by
            // hand.
            if (mine == null) { C1027(false, "no greydwarf"); Rows(); p.SetGodMode(false); yield break; }
            Calm(new List<Character> { mine });
            C1027NoAi(mine);
            yield return W(0.3f);

            // The prefix runs at Priority.First on Character.RPC_Damage, ahead of other prefixes.
            // Only hits built with c1027WallMark as the last argument carry the mark.
            Harmony pass = new Harmony("pov.selftest.c1027wall");
            pass.Patch(AccessTools.Method(typeof(Character), "RPC_Damage"),
                prefix: new HarmonyMethod(typeof(SelfTest), nameof(C1027Wall)) { priority = Priority.First });
            try
            {
                c1027WallMark = 7.6543f;
                // Waiting out the decay reset starts both runs from the same evasion state.
                yield return W(Tunables.Of("evasion.decay-reset") + 0.2f);
                int evadedBefore = Evasion.Total;
                float stamina = p.GetStamina();
                // Stamina is not refilled here, so the stamina reading in the message shows
                // whether the marked hits cost anything.
                for (int i = 0; i < 8; i++)
                {
                    p.Damage(C1027Plain(p, mine, 20f, c1027WallMark));
                    yield return W(.05f);
                }
                int evadedWithWall = Evasion.Total - evadedBefore;

                yield return W(Tunables.Of("evasion.decay-reset") + 0.2f);
                // evadedNoWall is the baseline total. The control passes if any of the 8 unmarked
                // hits (mark 0) is evaded.
                int evadedNoWall = Evasion.Total;
                for (int i = 0; i < 8; i++)
                {
                    p.AddStamina(999f);
                    p.Damage(C1027Plain(p, mine, 20f, 0f));
                    yield return W(.05f);
                }
                C1027(evadedWithWall == 0,
                    $"8 hits dropped by a wall at Priority.First: evasions {evadedWithWall}, stamina {stamina:0}->{p.GetStamina():0}");
                C1027(Evasion.Total > evadedNoWall,
                    $"control: the same hits without the wall are evaded: {Evasion.Total - evadedNoWall} of 8");
            }
            finally
            {
                // Unpatching and zeroing the mark together make sure no later hit is affected.
                pass.UnpatchSelf();
                c1027WallMark = 0f;
                if (mine != null) ZNetScene.instance.Destroy(mine.gameObject);
                Rows();
                p.SetGodMode(false);
            }
        }

        // the two-handed slam's type profile, the player's blunt/slash/pierce knobs, and the true-damage overrides

        private static IEnumerator AttackTypeDistributionTest(Player p)
        {
            Clear(p);
            // sum is applied with every Rows call below, so each build keeps it while the
            // conversion and mastery modifiers are swapped in and out.
            var sum = new Mod(Stat.CritNoBonus, 1f, false);

            // any two-handed melee will do, so a missing atgeir does not end the test
            ItemDrop.ItemData weapon = null;
            string weaponName = null;
            // The first atgeir prefab that exists and yields an item is used. weaponName records
            // which one, for messages.
            foreach (string candidate in new[] { "AtgeirIron", "AtgeirBronze", "AtgeirBlackmetal" })
            {
                if (ZNetScene.instance.GetPrefab(candidate) == null) continue;
                weapon = GiveRaw(p, candidate);
                weaponName = candidate;
                if (weapon != null) break;
            }
            if (weapon == null) { C1027(false, "no atgeir prefab to test with"); yield break; }
            yield return Wield(p, weapon, 4f);

            Character dummy = C1027Dummy(p, 2f);
            try
            {
                Rows(sum);
                yield return W(.3f);

                HitData.DamageTypes heavy = new HitData.DamageTypes { m_blunt = 20f, m_slash = 30f, m_pierce = SweepRadius, m_fire = 50f };

                // Both hits are built from the same input types, one as an ordinary hit and one as
                // a slam, so their difference shows the slam's conversion.
                HitData base_ = C1027Build(p, weapon, dummy, false, heavy);
                HitData slam = C1027Build(p, weapon, dummy, true, heavy);

                // Expected slam blunt is base blunt plus half of slash and pierce, checked within
                // 3%. For example, blunt 20, slash 30 and pierce 10 give 40, which accepts values
                // from 38.8 to 41.2.
                float folded = base_.m_damage.m_blunt + 0.5f * (base_.m_damage.m_slash + base_.m_damage.m_pierce);
                C1027(slam.m_damage.m_slash == 0f && slam.m_damage.m_pierce == 0f,
                    $"slam deals no slashing/piercing: slash {slam.m_damage.m_slash:0.##}, pierce {slam.m_damage.m_pierce:0.##}");
                C1027(folded > 0f && Mathf.Abs(slam.m_damage.m_blunt - folded) <= folded * 0.03f,
                    $"slam blunt = blunt + 50% of slashing and piercing: {slam.m_damage.m_blunt:0.##} (expected {folded:0.##}, knob {Tunables.Of("slam.cutting-to-blunt"):0.##})");
                C1027(base_.m_damage.m_fire > 0f && Mathf.Abs(slam.m_damage.m_fire - base_.m_damage.m_fire) <= base_.m_damage.m_fire * 0.01f,
                    $"slam fire in full: {slam.m_damage.m_fire:0.##} vs ordinary {base_.m_damage.m_fire:0.##}");

                // With pierce as the only input, folding must still produce blunt, so the slam
                // cannot total zero.
                HitData pierceProfile = C1027Build(p, weapon, dummy, true, new HitData.DamageTypes { m_pierce = SweepRadius });
                C1027(pierceProfile.m_damage.GetTotalDamage() > 0f && pierceProfile.m_damage.m_blunt > 0f,
                    $"pierce-only slam is not zero: blunt {pierceProfile.m_damage.m_blunt:0.##}, total {pierceProfile.m_damage.GetTotalDamage():0.##}");

                // A full blunt→fire conversion on a slam must clear all physical types, including
                // blunt that came from folded slash and pierce, and must raise fire above the
                // plain slam's.
                Rows(sum, new Mod(Stat.Conversion, 1f, false) { Overs = new[] { Subject.Blunt, Subject.Fire } });
                yield return W(.3f);
                HitData shaved = C1027Build(p, weapon, dummy, true, heavy);
                C1027(shaved.m_damage.m_blunt == 0f && shaved.m_damage.m_slash == 0f && shaved.m_damage.m_pierce == 0f
                    && shaved.m_damage.m_fire > slam.m_damage.m_fire,
                    $"100% blunt -> fire on a slam: blunt {shaved.m_damage.m_blunt:0.##}, fire {shaved.m_damage.m_fire:0.##} (folded part converts too)");

                // A full slashing→blunt conversion must raise blunt above the plain slam's and
                // leave no slash.
                Rows(sum, new Mod(Stat.Conversion, 1f, false) { Overs = new[] { Subject.Slashing, Subject.Blunt } });
                yield return W(.3f);
                HitData cut = C1027Build(p, weapon, dummy, true, heavy);
                C1027(cut.m_damage.m_blunt > slam.m_damage.m_blunt && cut.m_damage.m_slash == 0f,
                    $"100% slashing -> blunt on a slam keeps the whole slash: blunt {slam.m_damage.m_blunt:0.##} -> {cut.m_damage.m_blunt:0.##}");

                Rows(sum, new Mod(Stat.MasterySlam1, 1f, false));
                yield return W(.5f);
                // The mastery modifier should make the weapon's effective alternate attack Ground
                // Strike. The preview for that attack must show only blunt.
                Attack probe = AltAttacks.Effective(weapon, Progress.Current.Stats);
                C1027(probe != null && GroundStrike.Is(probe), $"{weaponName} carries Ground Strike: {(probe == null ? AgNone : probe.m_attackType + " " + probe.m_attackAnimation)}");
                HitData.DamageTypes forecast = Preview.Typed(weapon, Progress.Current.Stats, probe);
                C1027(forecast.m_blunt > 0f && forecast.m_slash == 0f && forecast.m_pierce == 0f,
                    $"Ground Strike preview: blunt {forecast.m_blunt:0.##}, slash {forecast.m_slash:0.##}, pierce {forecast.m_pierce:0.##}");

                if (dummy != null)
                {
                    // live: a real press against the dummy, with the hits it lands recorded
                    Face(p, dummy);
                    float h0 = dummy.GetHealth();
                    p.AddStamina(999f);
                    // c1027Target and c1027Seen are shared with the probe patch. The list is
                    // cleared first, so only hits from this attack are summed.
                    c1027Target = dummy; c1027Seen.Clear();
                    var attackProbe = C1027Probe("pov.selftest.c1027slam");
                    bool fired;
                    // If StartAttack throws, the probe is unpatched before the exception goes on,
                    // because the finally below is not yet in force.
                    try { fired = p.StartAttack(null, true); }
                    catch { attackProbe.UnpatchSelf(); throw; }
                    // The 3 s wait sits in try/finally, so the probe is removed and the target
                    // cleared when the wait ends or the iterator is disposed.
                    try { yield return W(3.0f); }
                    finally
                    {
                        attackProbe.UnpatchSelf();
                        c1027Target = null;
                    }
                    float blunt = 0f, cs = 0f;
                    foreach (HitData.DamageTypes h in c1027Seen) { blunt += h.m_blunt; cs += h.m_slash + h.m_pierce; }
                    // The live check needs the attack to start, at least one recorded hit, some
                    // blunt, zero slash plus pierce, and a drop in the dummy's health.
                    C1027(fired && c1027Seen.Count > 0 && blunt > 0f && cs == 0f && dummy.GetHealth() < h0,
                        $"live Ground Strike with {weaponName}: started {fired}, hits {c1027Seen.Count}, blunt {blunt:0.##}, slash+pierce {cs:0.##}, HP {h0:0}->{dummy.GetHealth():0}");
                }
            }
            finally
            {
                // The dummy may be null. Clear and Rows still run, so the weapon and the modifiers
                // do not carry over.
                if (dummy != null) ZNetScene.instance.Destroy(dummy.gameObject);
                Clear(p);
                Rows();
            }
        }
    }
}
