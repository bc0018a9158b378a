/*
 * Runs the t1259 check as a coroutine. It clears blight mists near the player, waits out any
 * attack or dodge, resets the tree rows and remote control, then equips a bronze buckler and an
 * iron sword. A greydwarf and then Bonemass are spawned in front of the player and frozen, and
 * each later step runs only while Walk returns false for that target. Bonemass is pulled in until
 * its collider surface is within reach, shoved, and then expected to take damage from a shield ram
 * triggered by a held block. Problems are counted in bad, and the shared cleanup at the end resets
 * the trace and hold flags, unequips both items and reports the errors collected since ErrStart.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace PassiveTree
{
    /* In-game self-test. Run it in a scratch world: it allocates, equips, plants and frees real
     * nodes and shows real popups. */
    public static partial class SelfTest
    {
        public static IEnumerator Run(Player p)
        {
            ErrStart();
            var bad = 0;
            CorruptZones.Clear(p.transform.position, 3000f);
            {
                float wt = 0f;
                // Polls every 0.5 s for at most 20 s (40 polls); if the player is still inside a
                // mist after that, the test goes on and only reports it below.
                while (wt < 20f && CorruptZones.Inside(p.transform.position)) { yield return RcWait(0.5f); wt += 0.5f; }
                var inZone = CorruptZones.Inside(p.transform.position);
                Line($"  t1259 arena inside a blight mist: {inZone}, live mists {CorruptZones.Live.Count}" + (inZone ? "  ! the mist converts the control greydwarf" : ""));
            }
            {
                float wt = 0f;
                // Waits up to 3 s in 0.1 s steps so that an attack or dodge in progress has ended
                // before the tree rows and remote-control state are reset.
                while (wt < 3f && (p.InAttack() || p.InDodge())) { yield return RcWait(0.1f); wt += 0.1f; }
            }
            Clear(p);
            RcRelease();
            Rows();
            yield return RcWait(0.5f);

            // The charge tests wield both the sword and the shield. Stamina is topped up where
            // each charge needs it.
            var look = RcOpen(p, 16f);
            // Either item may come back null; the cleanup checks both before unequipping.
            var sh = GiveRaw(p, "ShieldBronzeBuckler");
            var sword = GiveRaw(p, "SwordIron");
            yield return Wield(p, sword, 4f);
            yield return Wield(p, sh, 4f);

            {
                // Applies a single MasteryBlock2 row at value 1 and logs Hands() half a second
                // later, so the report shows what is held with that row active.
                Rows(new[] { new Mod(Stat.MasteryBlock2, 1f) });
                yield return RcWait(0.5f);
                Line("  t1259 hands: " + Hands());
            }

            /* t1259: a shield charge into a greydwarf, then into Bonemass. */
            Blasts.TraceSurface = true;
            float taken = 0f; int takenN = 0; string lastBy = "-";
            // Hooked to Bonemass's m_onDamaged only around the charge; it sums damage, counts hits
            // and keeps the name of the last non-null source, and all three are reset just before
            // it is attached.
            System.Action<float, Character> tap = (d, by) => { taken += d; takenN++; if (by != null) lastBy = by.name; };
            // Spawned 1.4 m ahead along look and facing back toward the player.
            Character gd = RcSpawn("Greydwarf", p.transform.position + look * 1.4f, -look);
            if (gd == null) { Line("  ! no prefab Greydwarf"); bad++; }
            else
            {
                FreezeMoveAi(gd);
                yield return RcWait(1f);
                if (!Walk(gd, "greydwarf after spawning"))
                {
                    FreezeMoveAi(gd);
                    // Health is raised to 5000 and the body is put back 1.4 m ahead, one physics
                    // step before the single shove attempt.
                    gd.SetMaxHealth(5000f); gd.SetHealth(5000f);
                    RcPut(gd, p.transform.position + look * 1.4f);
                    yield return new WaitForFixedUpdate();
                    yield return Shove(gd, "greydwarf", 1);
                }
                // gd is checked again because a destroyed Unity object compares equal to null
                // after the waits.
                if (gd != null) ZNetScene.instance.Destroy(gd.gameObject);
                yield return RcWait(0.3f);
            }

            // Bonemass, the measurement target.
            Character bm = RcSpawn("Bonemass", p.transform.position + look * 4f, -look);
            if (bm == null) { Line("  ! no prefab Bonemass"); bad++; }
            else
            {
                FreezeMoveAi(bm);
                yield return RcWait(1.5f);
                if (!Walk(bm, "Bonemass after spawning"))
                {
                    FreezeMoveAi(bm);
                    // Falls back to a child collider; if there is none, tgt stays null and the
                    // surface point below uses the root position instead.
                    Collider tgt = bm.GetComponent<Collider>() ?? bm.GetComponentInChildren<Collider>();
                    RcPut(bm, p.transform.position + look * 4f);
                    yield return new WaitForFixedUpdate();
                    var pre = Vector3.zero; float d0 = 99f;
                    // Up to four passes turn the player toward Bonemass, measure the flat distance
                    // from the player's center to the nearest collider surface, and pull Bonemass
                    // in by d0 - 0.4 m, stopping once d0 <= 0.6 m; e.g. d0 = 2.5 pulls it 2.1 m
                    // closer, leaving about 0.4 m.
                    for (var i = 0; i < 4 && bm != null; i++)
                    {
                        var dir = RcFlat(bm.transform.position - p.transform.position).normalized;
                        // If both roots are at the same flat spot, the normalized direction has
                        // zero length, so the original look direction is used.
                        if (dir.sqrMagnitude < 0.5f) dir = look;
                        RcLook(p, dir);
                        yield return new WaitForFixedUpdate();
                        if (bm == null) break;
                        pre = tgt != null ? Blasts.SurfacePoint(tgt, p.GetCenterPoint()) : bm.transform.position;
                        d0 = Vector3.ProjectOnPlane(pre - p.GetCenterPoint(), Vector3.up).magnitude;
                        if (d0 <= 0.6f) break;
                        RcPut(bm, bm.transform.position - dir * (d0 - 0.4f));
                        yield return new WaitForFixedUpdate();
                    }
                    if (!Walk(bm, "Bonemass after placing"))
                    {
                        var d1 = Vector3.ProjectOnPlane(bm.transform.position - p.transform.position, Vector3.up).magnitude;
                        float ang = Vector3.Angle(RcFlat(pre - p.GetCenterPoint()), p.transform.forward);
                        Vector3 fwd = p.transform.forward;
                        var br = new List<Character>();
                        // Both searches use a 1.3 m radius centred 1.1 m ahead: one by character
                        // root positions, one by body contact from the center point; only the body
                        // search is asserted, the root search is just logged.
                        Character.GetCharactersInRange(p.transform.position + fwd * 1.1f, 1.3f, br);
                        var bb = new List<Character>();
                        Blasts.Touching(p.GetCenterPoint() + fwd * 1.1f, 1.3f, bb);
                        Line($"  t1259 Bonemass: body {d0:0.0} m at {ang:0}deg off the facing, root {d1:0.0} m; collider {(tgt != null ? tgt.GetType().Name + " layer " + LayerMask.LayerToName(tgt.gameObject.layer) + " enabled " + tgt.enabled : AgNone)}; root-distance search {br.Contains(bm)}, body search {bb.Contains(bm)} [{string.Join(AgComma, bb.Where(c => c != null).Select(c => Utils.GetPrefabName(c.gameObject)).ToArray())}]; modifiers {DescribeModifiers(bm)}");
                        bad += Expect(bb.Contains(bm), "t1259 ram reach finds Bonemass by its body (expected True)");
                        // Up to three shoves, stopping early if Bonemass is gone.
                        for (var attempt = 1; attempt <= 3; attempt++)
                        {
                            yield return Shove(bm, "Bonemass", attempt);
                            if (bm == null) break;
                        }
                        if (!Walk(bm, "Bonemass before the charge"))
                        {
                            // Replaces the active rows with one MasteryBlock1 row and runs Recover
                            // before Walk is checked again.
                            Rows(new[] { new Mod(Stat.MasteryBlock1, 1f) });
                            yield return RcWait(0.3f);
                            yield return Recover();
                            if (!Walk(bm, "Bonemass before the charge"))
                            {
                                RcLook(p, RcFlat(bm.transform.position - p.transform.position));
                                yield return new WaitForFixedUpdate();
                                // The ram counter is read before block is held; the loop below
                                // ends as soon as it changes or after 1.5 s of fixed steps.
                                int rammed0 = ShieldOps.Rammed;
                                float hp0 = bm != null ? bm.GetHealth() : 0f;
                                taken = 0f; takenN = 0; ShieldOps.LastRamHit = null;
                                if (bm != null) bm.m_onDamaged += tap;
                                // Stamina is needed again after the target was moved: it recovers slowly.
                                ShieldOps.TestHold = true; p.m_blocking = true; RcBtn("Block", true);
                                for (var t = 0f; t < 1.5f && ShieldOps.Rammed == rammed0; t += Time.fixedDeltaTime)
                                {
                                    p.AddStamina(5f);
                                    yield return new WaitForFixedUpdate();
                                }
                                ShieldOps.TestHold = false; RcBtn("Block", false); p.m_blocking = false;
                                yield return RcWait(0.3f);
                                // The handler is detached only after the 0.3 s wait, so damage
                                // that lands late is still counted.
                                if (bm != null) bm.m_onDamaged -= tap;
                                // Passes only when the ram counter rose and the handler saw
                                // positive damage; hp0 is 0 if Bonemass was already gone.
                                bad += Expect(ShieldOps.Rammed > rammed0 && taken > 0f, $"t1259 shield charge into Bonemass: rammed +{ShieldOps.Rammed - rammed0}, sent {D(ShieldOps.LastRamHit)}, took {taken:0.#} in {takenN} hit(s), health {hp0:0} -> {(bm != null ? bm.GetHealth().ToString("0") : "gone")} (expected rammed >= 1, damage taken)");
                            }
                        }
                    }
                }
            }
            // The cleanup runs after every branch, including the missing-prefab ones, and only
            // unequips items that are still equipped.
            if (bm != null) ZNetScene.instance.Destroy(bm.gameObject);
            RcRelease();
            Rows();
            Blasts.TraceSurface = false; ShieldOps.TestHold = false;
            if (sword != null && p.IsItemEquiped(sword)) p.UnequipItem(sword);
            if (sh != null && p.IsItemEquiped(sh)) p.UnequipItem(sh);
            Line("  t1259: " + (bad == 0 ? "OK" : bad + " problem(s)") + "; errors: " + ErrStop());
        }
    }
}
