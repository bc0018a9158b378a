/*
 * Runs one coroutine test of shield combat against two spawned enemies, logging each finding and a
 * final tally. It first clears blight mists and waits out any attack or dodge. Next it equips a
 * bronze buckler and an iron sword and checks a greydwarf. It then drags Bonemass into reach and
 * holds block to trigger a shield ram. The ram passes only if the ShieldOps.Rammed counter rises
 * and a damage handler hooked onto the boss records damage. The static flags Blasts.TraceSurface
 * and ShieldOps.TestHold are set during the run and reset at the end, so later tests start clean.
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
        /// <summary>
        /// ErrStart and ErrStop bracket the whole run, and the final line reports their error
        /// count. The bad counter only counts failed spawns.
        /// </summary>
        private static IEnumerator T1259Step(Player p)
        {
            ErrStart();
            int bad = 0;
            // Start clean. Clear the blight mists around the arena and wait up to 20 s while the player
            // still stands in one, since a mist converts the control greydwarf.
            CorruptZones.Clear(p.transform.position, 3000f);
            // Polls every 0.5 s, so there are at most 40 polls before the 20 s limit. It stops
            // early once the player is outside every mist.
            for (float drain = 0f; drain < 20f && CorruptZones.Inside(p.transform.position); drain += 0.5f) yield return RcWait(0.5f);
            bool inBlight = CorruptZones.Inside(p.transform.position);
            Line($"  t1259 arena inside a blight mist: {inBlight}, live mists {CorruptZones.Live.Count}" + (inBlight ? "  ! the mist converts the control greydwarf" : ""));
            // Waits up to 3 s, in 0.1 s steps, for any attack or dodge to finish before Clear
            // runs.
            for (float drain = 0f; drain < 3f && (p.InAttack() || p.InDodge()); drain += 0.1f) yield return RcWait(0.1f);
            Clear(p);
            RcRelease();
            Rows();

            yield return RcWait(0.5f);
            Vector3 fwd = RcOpen(p, 16f);
            ItemDrop.ItemData sh = GiveRaw(p, "ShieldBronzeBuckler");
            ItemDrop.ItemData sword = GiveRaw(p, "SwordIron");
            yield return Wield(p, sword, 4f);
            yield return Wield(p, sh, 4f);
            // MasteryBlock2 is set for the greydwarf phase. MasteryBlock1 replaces it before the
            // charge, and the empty Rows call at the end drops both.
            Rows(new Mod(Stat.MasteryBlock2, 1f));
            yield return RcWait(0.5f);
            Line($"  t1259 hands: {abli()}");

            // A light attacker first.
            Blasts.TraceSurface = true;
            float taken = 0f; int takenN = 0; string lastBy = "-";
            // The lambda captures taken and takenN by reference, so hits recorded during the
            // charge show up in the result line.
            System.Action<float, Character> tap = (dmg, by) => { taken += dmg; takenN++; lastBy = D(by); };
            // Spawns 1.4 m ahead of the player, facing back toward the player.
            Character grey = RcSpawn("Greydwarf", p.transform.position + fwd * 1.4f, -fwd);
            if (grey == null) { Line("  ! no prefab Greydwarf"); bad++; }
            else
            {
                ind(grey);
                yield return RcWait(1f);
                // The greydwarf gets 5000 health and is placed back in front only when ablh
                // returns false. Only then does abll run.
                if (!ablh(grey, "greydwarf after spawning")) { ind(grey); grey.SetMaxHealth(5000f); grey.SetHealth(5000f); RcPut(grey, p.transform.position + fwd * 1.4f); yield return new WaitForFixedUpdate(); yield return abll(grey, "greydwarf", 1); }
                if (grey != null) ZNetScene.instance.Destroy(grey.gameObject);
                yield return RcWait(ArenaBumpsMax);
            }

            Character boss = RcSpawn("Bonemass", p.transform.position + fwd * 4f, -fwd);
            if (boss == null) { Line("  ! no prefab Bonemass"); bad++; }
            else
            {
                ind(boss);
                yield return RcWait(1.5f);
                if (!ablh(boss, "Bonemass after spawning"))
                {
                    ind(boss);
                    // Falls back to a collider on a child object when the root has none.
                    Collider sylCol = boss.GetComponent<Collider>() ?? boss.GetComponentInChildren<Collider>();
                    // Move it into the range of the charge.
                    RcPut(boss, p.transform.position + fwd * 4f);
                    yield return new WaitForFixedUpdate();
                    // sylRoot starts at 99 so that an unmeasured distance reads as far away.
                    Vector3 sylPos = Vector3.zero; float sylRoot = 99f;
                    // Takes up to four rounds. Each round faces the player toward the boss,
                    // measures the flat distance from the player's centre to the boss's nearest
                    // surface, and stops at 0.6 m or less. Otherwise it pulls the boss in by that
                    // distance minus 0.4: a 2.5 m gap moves it 2.1 m and leaves about 0.4 m.
                    for (int k = 0; k < 4 && boss != null; k++)
                    {
                        // When the two positions coincide, the normalized vector is zero, so the
                        // facing direction fwd is used instead.
                        Vector3 dir = RcFlat(boss.transform.position - p.transform.position).normalized; if (dir.sqrMagnitude < 0.5f) dir = fwd;
                        RcLook(p, dir);
                        yield return new WaitForFixedUpdate();
                        if (boss == null) break;
                        sylPos = sylCol != null ? Blasts.SurfacePoint(sylCol, p.GetCenterPoint()) : boss.transform.position;
                        sylRoot = Vector3.ProjectOnPlane(sylPos - p.GetCenterPoint(), Vector3.up).magnitude;
                        if (sylRoot <= 0.6f) break;
                        RcPut(boss, boss.transform.position - dir * (sylRoot - 0.4f));
                        yield return new WaitForFixedUpdate();
                    }
                    if (!ablh(boss, "Bonemass after placing"))
                    {
                        Vector3 sylRoot2 = Vector3.ProjectOnPlane(boss.transform.position - p.transform.position, Vector3.up);
                        float rootDist = sylRoot2.magnitude;
                        float angle = Vector3.Angle(RcFlat(sylPos - p.GetCenterPoint()), p.transform.forward);
                        // Find where the swing actually reaches.
                        Vector3 reach = p.transform.forward;
                        // Both searches use a 1.3 m sphere 1.1 m in front of the player. This one
                        // is centred from the feet; the Blasts search below is centred from the
                        // body centre. The log compares which of the two finds the boss.
                        List<Character> near = new List<Character>(); Character.GetCharactersInRange(p.transform.position + reach * 1.1f, 1.3f, near);
                        List<Character> comp = new List<Character>(); Blasts.Touching(p.GetCenterPoint() + reach * 1.1f, 1.3f, comp, null);
                        Line(string.Format("  t1259 Bonemass: body {0:0.0} m at {1:0}deg off the facing, root {2:0.0} m; collider {3}; root-distance search {4}, body search {5} [{6}]; modifiers {7}",
                            sylRoot, angle, rootDist, sylCol != null ? sylCol.GetType().Name + " layer " + LayerMask.LayerToName(sylCol.gameObject.layer) + " enabled " + sylCol.enabled : AgNone, near.Contains(boss), comp.Contains(boss), string.Join(AgComma, comp.Where((Character c) => c != null).Select(c => Utils.GetPrefabName(c.gameObject)).ToArray()), inb(boss)));
                        ablg(comp.Contains(boss), "t1259 ram reach finds Bonemass by its body (expected True)");
                        // Calls abll with passes 1 to 3 and stops once the boss is gone.
                        for (int k = 1; k <= 3; k++) { yield return abll(boss, "Bonemass", k); if (boss == null) break; }
                        if (!ablh(boss, "Bonemass before the charge"))
                        {
                            Rows(new Mod(Stat.MasteryBlock1, 1f));
                            yield return RcWait(ArenaBumpsMax);
                            yield return ablj();
                            if (!ablh(boss, "Bonemass before the charge"))
                            {
                                RcLook(p, RcFlat(boss.transform.position - p.transform.position));
                                yield return new WaitForFixedUpdate();
                                // Takes a snapshot of the counter, so only a ram made during this
                                // hold counts.
                                int before = ShieldOps.Rammed;
                                float hpWas = boss != null ? boss.GetHealth() : 0f;
                                // Clears the earlier totals so that only damage from the charge is
                                // measured.
                                taken = 0f; takenN = 0; ShieldOps.LastRamHit = null;
                                if (boss != null) boss.m_onDamaged += tap;
                                ShieldOps.TestHold = true; p.m_blocking = true; RcBtn("Block", true);
                                // Tops up stamina on every physics step for up to 1.5 s, or until
                                // Rammed changes. At a 0.02 s fixed step that is at most 75 steps.
                                for (float held = 0f; held < 1.5f && ShieldOps.Rammed == before; held += Time.fixedDeltaTime) { p.AddStamina(5f); yield return new WaitForFixedUpdate(); }
                                ShieldOps.TestHold = false; RcBtn("Block", false); p.m_blocking = false;
                                yield return RcWait(ArenaBumpsMax);
                                // Unhooks the handler only while the boss still exists.
                                bool alive = boss != null; if (alive) boss.m_onDamaged -= tap;
                                // Passes only when the counter rose and at least some damage was
                                // recorded.
                                ablg(ShieldOps.Rammed > before && taken > 0f, $"t1259 shield charge into Bonemass: rammed +{ShieldOps.Rammed - before}, sent {D(ShieldOps.LastRamHit)}, took {taken:0.#} in {takenN} hit(s), health {hpWas:0} -> {(alive ? boss.GetHealth().ToString("0") : "gone")} (expected rammed >= 1, damage taken)");
                            }
                        }
                    }
                }
                if (boss != null) ZNetScene.instance.Destroy(boss.gameObject);
            }
            // Runs on every path, including failed spawns, so the modifiers, held buttons and
            // static flags never leak into later tests.
            RcRelease(); Rows(); Blasts.TraceSurface = false; ShieldOps.TestHold = false;
            // Unequips only what is still equipped, since the item may already be gone.
            if (sword != null && p.IsItemEquiped(sword)) p.UnequipItem(sword, true);
            if (sh != null && p.IsItemEquiped(sh)) p.UnequipItem(sh, true);
            Line("  t1259: " + (bad == 0 ? "OK" : bad + " problem(s)") + "; errors: " + ErrStop());
        }
    }
}
