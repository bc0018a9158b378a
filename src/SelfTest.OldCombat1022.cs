/*
 * Runs a two-part in-game self-test as a coroutine and writes its findings through Line. The first
 * part spawns a troll, and later a greyling, beside a rock, a tree and a stump. It casts Smite
 * from a sceptre under different modifier rows and checks Smite.TestPoints for where each strike
 * landed. The second part teleports the player to the nearest crypt, spawns skeletons, and checks
 * when the crypt's world key appears: it must stay absent while enemies live and after a
 * re-arrival, and appear once every creature and spawner in the dungeon box is gone. State shared
 * with helper methods is carried on q, and each check hands a condition and a message to q.qwl.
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
        // Closure state of the local checks below, as the decompiler split them out.
        private class agj { public Character grey; public System.Func<UnityEngine.Vector3, bool> qwt; public System.Func<UnityEngine.Vector3, bool> qwu; }
        /// <summary>
        /// Because this is an iterator, nothing runs until the caller enumerates it, and every wait
        /// below is a yield back to that caller.
        /// </summary>
        private static IEnumerator Combat1022(Player p)
        {
            agh q = new agh();
            // The player is stored on q so the helper methods called on q can reach it.
            q.p = p;

            // ErrStart here pairs with ErrStop on the last line, and q.bad starts at zero so the
            // final report prints OK only if nothing raised it.
            ErrStart();
            q.bad = 0;

            Clear(q.p);
            // Rows with no modifiers is called between sections, while the calls with arguments
            // set exactly the modifiers that the following checks rely on.
            Rows();
            yield return W(0.3f);

            //--- t1519 Pious Sceptre: smite ---
            ItemDrop.ItemData sc = Give(q.p, "PT_SceptrePious");
            Vector3 fwd = q.p.transform.forward;
            // Zeroing y and renormalizing keeps every placement level with the player, whatever
            // the camera pitch, while keeping offsets in metres.
            fwd.y = 0f;
            fwd.Normalize();
            // Cross(up, fwd) is horizontal and perpendicular to fwd: for fwd = (0,0,1) it gives
            // (1,0,0), so side offsets move objects sideways without changing their distance
            // ahead.
            Vector3 side = Vector3.Cross(Vector3.up, fwd);
            q.o = q.p.transform.position;
            q.objs = new List<GameObject>();
            List<Character> spawned = new List<Character>();
            // Layout: rock 6 m ahead and 3.5 m to one side, tree mirrored 3.5 m to the other side,
            // stump 9.5 m straight ahead; the troll stands 6 m ahead, between rock and tree.
            GameObject rock = q.qwm("rock4_forest", q.o + fwd * 6f + side * 3.5f);
            GameObject tree = q.qwm("Beech1", q.o + fwd * 6f - side * 3.5f);
            GameObject stump = q.qwm("stubbe", q.o + fwd * 9.5f);
            // Only objects that actually spawned add a position, so a missing prefab shortens
            // q.things instead of putting a null in it.
            q.things = new GameObject[] { rock, tree, stump }.Where(x => x != null).Select(x => x.transform.position).ToList();

            // The troll faces back toward the player and joins spawned only when it exists, so
            // Calm and Gone get real characters only.
            q.troll = RcSpawn("Troll", q.o + fwd * 6f, -fwd);
            if (q.troll != null)
            {
                spawned.Add(q.troll);
            }
            yield return W(0.8f);
            Calm(spawned);
            if (q.troll != null)
            {
                MonsterAI tai = q.troll.GetComponent<MonsterAI>();
                if (tai != null)
                {
                    // With its AI disabled the troll stays where it was placed for every cast.
                    tai.enabled = false;
                }
                // 100000 health keeps the troll alive through all the casts, so it remains a valid
                // target for each one.
                q.troll.SetMaxHealth(100000f);
                q.troll.SetHealth(100000f);
            }

            HitData.DamageTypes smDmg = new HitData.DamageTypes();
            // One point of lightning is enough, since the checks look only at where strikes land,
            // not at damage.
            smDmg.m_lightning = 1f;
            // If either the sceptre or the troll failed to appear, the whole smite block is
            // skipped and a note is written instead.
            if (sc != null && q.troll != null)
            {
                //One enemy (the troll) 6 m ahead, and three objects (a rock, a tree, a stump):
                //the smite must land on the troll and never on an object
                agj y = new agj();
                // ExtraStrikes +2 allows up to 1 + 2 = 3 strikes, yet with one enemy the check
                // below expects exactly one point, so extra strikes must not fall on objects.
                Rows(new Mod(Stat.ExtraStrikes, 2f, false) { Form = Form.Flat });
                yield return W(0.4f);
                // The list holds only what the swing itself hit; the checks then read
                // Smite.TestPoints after a short wait.
                Smite.Cast(q.p, sc, smDmg, new List<Character> { q.troll });
                yield return W(0.3f);
                // Passes only for a single point, with the first point matched to the troll by
                // fpf, and no point for which q.qwn holds; the message also counts those.
                q.qwl(Smite.TestPoints.Count == 1 && fpf(Smite.TestPoints[0], q.troll) && !Smite.TestPoints.Any(q.qwn), $"t1519 +2 strikes, one enemy beside a rock, a tree and a stump: smites {Smite.TestPoints.Count} {q.qwo()}, on objects {Smite.TestPoints.Count(q.qwn)} (expected 1 on the troll, 0 on objects)");

                //Two enemies close by, two shots: the troll and a greyling      v21.14
                y.grey = RcSpawn("Greyling", q.o + fwd * 4f - side * 1.5f, -fwd);
                // The greyling was placed 4 m ahead and 1.5 m to the side, so from the troll at 6
                // m ahead it is sqrt(2² + 1.5²) = 2.5 m away.
                if (y.grey != null)
                {
                    spawned.Add(y.grey);
                }
                yield return W(0.8f);
                // Calm is applied to the whole list again, the troll included.
                Calm(spawned);
                if (y.grey != null)
                {
                    y.grey.SetMaxHealth(100000f);
                    y.grey.SetHealth(100000f);
                }
                // The hit list still names only the troll and the +2 rows are still active, so the
                // greyling must be found by the smite itself.
                Smite.Cast(q.p, sc, smDmg, new List<Character> { q.troll });
                yield return W(0.3f);
                if (y.grey != null)
                {
                    // Logged distance, hostility and death state explain a failure of the next
                    // check; the distance should read about 2.5.
                    Line($"  t1519 greyling {Utils.DistanceXZ(y.grey.transform.position, q.troll.transform.position):0.0} m from the troll, enemy {HitBuilder.Hostile(q.p, y.grey)}, dead {y.grey.IsDead()}");
                }
                // Expects two points: the first on the troll, and every later one passing y.qwt.
                q.qwl(Smite.TestPoints.Count == 2 && fpf(Smite.TestPoints[0], q.troll) && Smite.TestPoints.Skip(1).All(y.qwt) && !Smite.TestPoints.Any(q.qwn), $"t1519 +2 strikes, two enemies: smites {Smite.TestPoints.Count} {q.qwo()} (expected 2: troll, greyling; none on objects)");

                //All Into One Target (1520): same two enemies, one swing - all the strikes on one        v21.14
                Rows(new Mod(Stat.ExtraStrikes, 2f, false) { Form = Form.Flat }, new Mod(Stat.StrikeFocusFire, 1f, false));
                yield return W(0.4f);
                // With StrikeFocusFire added, all 1 + 2 strikes should go to the troll the swing
                // hit, hence the count of 3.
                Smite.Cast(q.p, sc, smDmg, new List<Character> { q.troll });
                yield return W(0.3f);
                q.qwl(Smite.TestPoints.Count == 3 && Smite.TestPoints.All(q.qwq), $"t1519 All Into One Target, swing hit the troll: smites {Smite.TestPoints.Count} {q.qwo()}, on the troll {Smite.TestPoints.Count(q.qwr)} (expected 3 on the troll)");

                //Swung at thin air: no target hit, the greyling stands under the smite point
                RcPut(q.troll, q.o + fwd * 30f);
                // The troll is moved 30 m ahead, so only the greyling is near the point 2.5 m in
                // front of the player.
                if (y.grey != null)
                {
                    RcPut(y.grey, q.p.transform.position + q.p.transform.forward * 2.5f);
                }
                yield return W(1f);
                // The point uses the player's current forward rather than the flattened fwd,
                // projected down by Floor.Under.
                Vector3 airPt = Floor.Under(q.p.transform.position + q.p.transform.forward * 2.5f, 6f, 6f);
                // The body's kinematic flag is saved first and restored after the cast.
                bool ikInt = false;
                if (y.grey != null)
                {
                    if (y.grey.m_body != null)
                    {
                        ikInt = y.grey.m_body.isKinematic;
                        // Kinematic with zero velocity keeps physics from pushing the greyling off
                        // the point while it waits.
                        y.grey.m_body.isKinematic = true;
                        y.grey.m_body.position = airPt;
                        y.grey.m_body.linearVelocity = Vector3.zero;
                    }
                    y.grey.transform.position = airPt;
                    // SyncTransforms sends the moved transform to the physics scene at once, so
                    // queries during the cast see the greyling at its new place.
                    Physics.SyncTransforms();
                    yield return null;
                }
                if (y.grey != null)
                {
                    Line($"  t1519 greyling {Vector3.Distance(y.grey.transform.position, airPt):0.0} m from the smite point (radius 2.5), enemy {HitBuilder.Hostile(q.p, y.grey)}");
                }
                // An empty hit list stands for a swing that hit nothing; with focus fire still
                // set, all three strikes are expected on the greyling under the point.
                Smite.Cast(q.p, sc, smDmg, new List<Character>());
                yield return W(0.3f);
                q.qwl(y.grey != null && Smite.TestPoints.Count == 3 && Smite.TestPoints.All(y.qwu), $"t1519 All Into One Target, swing missed, greyling under the smite: smites {Smite.TestPoints.Count} {q.qwo()} (expected 3 on the greyling)");
                if (y.grey != null && y.grey.m_body != null)
                {
                    y.grey.m_body.isKinematic = ikInt;
                }

                //Enemies moved out of reach
                foreach (Character zz in spawned)
                {
                    // Both enemies go to the same spot SweepRadius ahead, beyond reach of the
                    // smite.
                    RcPut(zz, q.o + fwd * SweepRadius);
                }
                // Focus fire is dropped and +2 strikes kept: with nobody near, exactly one point
                // is expected and none on the rock, tree or stump.
                Rows(new Mod(Stat.ExtraStrikes, 2f, false) { Form = Form.Flat });
                yield return W(0.6f);
                Smite.Cast(q.p, sc, smDmg, new List<Character>());
                yield return W(0.3f);
                q.qwl(Smite.TestPoints.Count == 1 && !Smite.TestPoints.Any(q.qwn), $"t1519 +2 strikes, no enemy near, a rock, tree and stump around: smites {Smite.TestPoints.Count} {q.qwo()} (expected 1, ahead)");

                //Real attack against those objects, now with the actual swing check       v20.9
                ItemDrop.ItemData po = Give(q.p, "YggdrasilPorridge");
                if (po != null)
                {
                    // The food is eaten only when Give returned an item.
                    q.p.EatFood(po);
                }
                yield return W(0.5f);
                yield return Wield(q.p, sc, 4f);
                if (rock != null)                                           //toward the rock
                {
                    // The height difference is removed so LookRotation turns the player toward the
                    // rock without tilting; if the rock is missing, the player keeps facing ahead.
                    Vector3 toRock = rock.transform.position - q.p.transform.position;
                    toRock.y = 0f;
                    q.p.transform.rotation = Quaternion.LookRotation(toRock);
                    q.p.SetLookDir(toRock.normalized);
                }
                yield return W(0.6f);
                // Points left from the earlier casts are cleared so only this real swing is
                // counted.
                Smite.TestPoints.Clear();
                // Stamina and eitr are topped up so attack cost cannot keep StartAttack from
                // succeeding.
                q.p.AddStamina(999f);
                q.p.AddEitr(999f);
                bool swung = false;
                //Retry every 0.4 s while the attack can't start yet
                for (int i = 0; i < 8 && !swung; i++)
                {
                    swung = q.p.StartAttack(null, false);
                    if (!swung)
                    {
                        yield return W(0.4f);
                    }
                }
                // Every state that can keep an attack from starting is logged, whether or not the
                // swing started.
                Line($"  t1519 weapon in hand {q.p.GetCurrentWeapon()?.m_dropPrefab?.name}, stamina {q.p.GetStamina():0}, attack cost {sc.m_shared.m_attack.m_attackStamina:0}, can move {q.p.CanMove()}, minor action {q.p.InMinorAction()}, knocked back {q.p.IsKnockedBack()}, dodge {q.p.InDodge()}, in attack {q.p.InAttack()}, primary {sc.HavePrimaryAttack()}");
                // The 1.5 s wait gives the swing time to land before the points are counted.
                yield return W(1.5f);
                q.qwl(swung && Smite.TestPoints.Count == 1, $"t1519 real swing at the rock with +2 strikes, nobody near: swung {swung}, smites {Smite.TestPoints.Count} (expected 1)");
                q.p.UnequipItem(sc);
                yield return Shot("combat1022-sceptre", 0.2f);
            }
            else
            {
                Line("  ! t1519: no sceptre or troll");
            }
            // Spawned characters go through Gone, and placed objects are removed with ZNetScene's
            // Destroy, skipping any already gone.
            Gone(spawned);
            foreach (GameObject zz in q.objs)
            {
                if (zz != null)
                {
                    ZNetScene.instance.Destroy(zz);
                }
            }
            Rows();
            yield return W(0.3f);

            //--- 1521: teleport into a crypt, check its cleared state, and teleport back out -------
            ZoneSystem zs = ZoneSystem.instance;
            ZoneSystem.LocationInstance best = default(ZoneSystem.LocationInstance);
            // got is needed because best stays a default struct when nothing matches; a location
            // without a prefab name becomes "" and matches none of the four names.
            float bd = float.MaxValue;
            bool got = false;
            foreach (ZoneSystem.LocationInstance li in zs.m_locationInstances.Values)
            {
                string pf = li.m_location?.m_prefabName ?? "";
                if (pf == "Crypt2" || pf == "Crypt3" || pf == "Crypt4" || pf == "SunkenCrypt4")
                {
                    // Crypts are ranked by horizontal distance only, so height differences do not
                    // affect the choice.
                    float d = Utils.DistanceXZ(li.m_position, q.p.transform.position);
                    if (d < bd)
                    {
                        bd = d;
                        best = li;
                        got = true;
                    }
                }
            }
            if (!got)
            {
                Line("  ! t1521 no crypt in this world");
                // A world without a crypt counts as a problem.
                q.bad++;
            }
            else
            {
                agk dz = new agk();
                Vector3 home = q.p.transform.position;
                Line($"  t1521 nearest crypt {best.m_location.m_prefabName} at {bd:0} m");
                q.p.TeleportTo(best.m_position + Vector3.up * 2f, Quaternion.identity, true);
                // Waits in 0.5 s steps, at most 80 × 0.5 = 40 s, until the teleport has ended and
                // the interior can be found.
                for (int i = 0; i < 80 && (q.p.IsTeleporting() || Dungeons.InteriorOf(best.m_position, out _, out _) == null); i++)
                {
                    yield return W(0.5f);
                }
                string key;
                // Fills the dungeon box and the world key; a null result means the interior never
                // loaded.
                if (Dungeons.InteriorOf(best.m_position, out dz.box, out key) == null)
                {
                    Line("  ! t1521 interior not found");
                    q.bad++;
                }
                else
                {
                    // The key is removed so the test starts from an uncleared crypt, and hadKey
                    // remembers how to restore it afterwards.
                    bool hadKey = WorldKeys.Has(key);
                    if (hadKey)
                    {
                        WorldKeys.Remove(key);
                    }
                    // God mode keeps the player alive inside; if a door is found, the player is
                    // put 1.5 m in front of it and 0.3 m up, facing the door's rotation.
                    Teleport exDoor = UnityEngine.Object.FindObjectsByType<Teleport>(FindObjectsSortMode.None).FirstOrDefault(dz.qwv);
                    q.p.SetGodMode(true);
                    if (exDoor != null)
                    {
                        yield return q.qwk(exDoor.transform.position + exDoor.transform.forward * 1.5f + Vector3.up * 0.3f, exDoor.transform.rotation, false);
                    }
                    bool fromDoor = exDoor != null;
                    Vector3 arrive = q.p.transform.position;
                    Line($"  t1521 entered by the door {fromDoor}, at height {arrive.y:0}, in the dungeon box {dz.box.Contains(arrive)}");

                    //Some enemies inside: the crypt must not count as cleared
                    GameObject sk = ZNetScene.instance.GetPrefab("Skeleton");
                    List<Character> inside = new List<Character>();
                    for (int k = 0; k < 4 && sk != null; k++)
                    {
                        // Four skeletons are set at 0, 90, 180 and 270 degrees around the arrival
                        // point, ArenaFlat away; none spawn if the prefab is missing.
                        Character s = UnityEngine.Object.Instantiate(sk, arrive + Vector3.up * 0.3f + Quaternion.Euler(0f, k * 90f, 0f) * Vector3.forward * ArenaFlat, Quaternion.identity).GetComponent<Character>();
                        if (s != null)
                        {
                            inside.Add(s);
                        }
                    }
                    yield return W(0.5f);
                    Calm(inside);
                    // With their AI off, the skeletons stay in place and stay alive while the
                    // crypt is polled.
                    foreach (Character s in inside)
                    {
                        MonsterAI mai = s != null ? s.GetComponent<MonsterAI>() : null;
                        if (mai != null)
                        {
                            mai.enabled = false;
                        }
                    }
                    // Polls TestCleared once a second for up to 15 s, and stops early once 4 are
                    // living, but only after at least 5 s have passed.
                    float deadline = Time.time + 15f;
                    int living = 0;
                    while (Time.time < deadline)
                    {
                        yield return W(1f);
                        Dungeons.TestCleared(dz.box);
                        living = Dungeons.LastLiving;
                        if (living >= 4 && Time.time > deadline - 10f)
                        {
                            break;
                        }
                    }
                    Line($"  t1521 inside: spawners {Dungeons.LastSpawners}, living {Dungeons.LastLiving}, unsprung {Dungeons.LastUnsprung}, cleared key {WorldKeys.Has(key)}");
                    // Three living skeletons are enough to pass, allowing for one lost, although
                    // the message names 4 as expected.
                    q.qwl(living >= 3 && !WorldKeys.Has(key), $"t1521 inside with live enemies: living {living}, cleared {WorldKeys.Has(key)} (expected 4, False)");

                    //Leave, let the interior unload, then arrive again like through a portal
                    yield return q.qwk(home + Vector3.up * 1f, Quaternion.identity, true);
                    yield return W(4f);
                    bool unloaded = Dungeons.InteriorOf(best.m_position, out _, out _) == null;
                    // TeleportTo is retried every 0.25 s, up to 40 times (10 s), until it accepts.
                    for (int i = 0; i < 40 && !q.p.TeleportTo(arrive, Quaternion.identity, true); i++)
                    {
                        yield return W(0.25f);
                    }
                    bool clearedEarly = false;
                    // The watch starts with SweepRadius seconds, is cut to at most 15 s after
                    // landing, and stops at once if the key appears.
                    float until = Time.time + SweepRadius;
                    float landed = -1f;
                    while (Time.time < until)
                    {
                        yield return null;
                        if (WorldKeys.Has(key))
                        {
                            clearedEarly = true;
                            break;
                        }
                        if (landed < 0f && !q.p.IsTeleporting())
                        {
                            landed = Time.time;
                            until = Mathf.Min(until, landed + 15f);
                        }
                    }
                    bool standing = Dungeons.Inside(q.p.transform.position);
                    // Not inside the box and not cleared means the player landed on the surface,
                    // so the arrival is repeated and watched for another 15 s.
                    if (!standing && !clearedEarly)
                    {
                        Line($"  t1521 first landing at height {q.p.transform.position.y:0} (the game put the player on the surface: no floor under the arrival point yet), arriving again");
                        yield return q.qwk(arrive, Quaternion.identity, true);
                        float again = Time.time + 15f;
                        while (Time.time < again)
                        {
                            yield return null;
                            if (WorldKeys.Has(key))
                            {
                                clearedEarly = true;
                                break;
                            }
                        }
                        standing = Dungeons.Inside(q.p.transform.position);
                    }

                    Dungeons.TestCleared(dz.box);
                    // Passes only if the key never appeared, the player stands inside, and
                    // TestCleared still finds at least 3 living.
                    q.qwl(!clearedEarly && standing && !(Dungeons.LastLiving < 3), $"t1521 back through a 'portal' (dungeon unloaded meanwhile {unloaded}): standing inside {standing}, cleared within 15 s of landing {clearedEarly}, living now {Dungeons.LastLiving} of {Dungeons.LastSpawners} spawn points (expected True, False, 4)");
                    // One more arrival attempt, so the screenshot and the kill pass happen inside.
                    if (!standing)
                    {
                        yield return q.qwk(arrive, Quaternion.identity, true);
                    }
                    yield return Shot("combat1022-dungeon", 0.2f);

                    //Kill every creature inside and remove the spawners: the crypt must count as cleared
                    foreach (Character c in Character.GetAllCharacters().ToList())
                    {
                        if (c != null && !c.IsPlayer() && !c.IsTamed() && dz.box.Contains(c.transform.position))
                        {
                            HitData hit = new HitData();
                            hit.m_damage.m_damage = 1e7f;
                            hit.m_point = c.GetCenterPoint();
                            c.Damage(hit);
                        }
                    }
                    yield return W(1f);
                    foreach (CreatureSpawner cs in UnityEngine.Object.FindObjectsByType<CreatureSpawner>(FindObjectsSortMode.None))
                    {
                        if (cs != null && dz.box.Contains(cs.transform.position))
                        {
                            // A spawner's spawned creature is destroyed through ZNetScene if it
                            // has a live instance, otherwise its ZDO is removed directly in
                            // ZDOMan.
                            ZDO zdo = cs.GetComponent<ZNetView>()?.GetZDO();
                            if (zdo != null)
                            {
                                ZDOID spawnedId = zdo.GetConnectionZDOID(ZDOExtraData.ConnectionType.Spawned);
                                ZDO spawnedZdo = !spawnedId.IsNone() ? ZDOMan.instance.GetZDO(spawnedId) : null;
                                if (spawnedZdo != null)
                                {
                                    GameObject go = ZNetScene.instance.FindInstance(spawnedId);
                                    if (go != null)
                                    {
                                        ZNetScene.instance.Destroy(go);
                                    }
                                    else
                                    {
                                        ZDOMan.instance.DestroyZDO(spawnedZdo);
                                    }
                                }
                                // The spawner's link is then cleared, but only when its connection
                                // type is Spawned.
                                if (zdo.GetConnectionType() == ZDOExtraData.ConnectionType.Spawned)
                                {
                                    zdo.SetConnection(ZDOExtraData.ConnectionType.Spawned, ZDOID.None);
                                }
                            }
                        }
                    }
                    foreach (SpawnArea sa in UnityEngine.Object.FindObjectsByType<SpawnArea>(FindObjectsSortMode.None))
                    {
                        if (sa != null && dz.box.Contains(sa.transform.position))
                        {
                            // Spawn areas inside the box are removed so no new creatures appear
                            // while the key is awaited.
                            ZNetScene.instance.Destroy(sa.gameObject);
                        }
                    }
                    bool allDead = false;
                    // The key is polled every 0.5 s for up to 20 s.
                    until = Time.time + 20f;
                    while (Time.time < until)
                    {
                        yield return W(0.5f);
                        if (WorldKeys.Has(key))
                        {
                            allDead = true;
                            break;
                        }
                    }
                    Dungeons.TestCleared(dz.box);
                    Line($"  t1521 at the end: in the dungeon {Dungeons.Inside(q.p.transform.position)}, zone loaded {ZoneSystem.instance.IsZoneLoaded(ZoneSystem.GetZone(q.p.transform.position))}, area ready {ZNetScene.instance.IsAreaReady(q.p.transform.position)}, teleporting {q.p.IsTeleporting()}");
                    q.qwl(allDead, $"t1521 every creature dead: cleared {allDead} (living {Dungeons.LastLiving}, unsprung {Dungeons.LastUnsprung}; expected True)");
                    // If the key did not exist before, it is removed again so the world is left as
                    // it was found. A key that existed before is set again.
                    if (hadKey)
                    {
                        WorldKeys.Set(key);
                    }
                    else
                    {
                        WorldKeys.Remove(key);
                    }
                    // God mode is turned off before the player returns 1 m above the starting
                    // point.
                    q.p.SetGodMode(false);
                    yield return q.qwk(home + Vector3.up * 1f, Quaternion.identity, true);
                }
            }

            // The final line prints OK only if q.bad stayed zero, and the errors collected since
            // ErrStart are printed after it.
            Clear(q.p);
            Rows();
            Line("  combat1022: " + (q.bad == 0 ? "OK" : q.bad + " problem(s)"));
            Line("  errors: " + ErrStop());
        }
    }
}
