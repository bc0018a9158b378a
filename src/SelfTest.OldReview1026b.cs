/*
 * Runs one in-game check sequence as a coroutine: hammer removal of a training dummy, Floor.Under
 * between a floor and a ceiling and at the player, a minion blast's reach and damage scaling,
 * chest lighting while aiming at a workbench, and a dome's collision gate. Each step spawns or
 * changes game state, waits across frames, then passes a condition and a message to gcz together
 * with the shared tally. Most steps undo their changes in finally blocks before the next one
 * starts. The last two lines print the problem count from tally and the ErrStop result, which
 * pairs with the opening ErrStart.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using UnityEngine;

namespace PassiveTree
{
    #region the harness that runs inside the game

    public static partial class SelfTest
    {
        /// <summary>
        /// A coroutine: each yield returns control between frames, so objects spawned in one step
        /// exist before later lines read them.
        /// </summary>
        private static IEnumerator Review1026b(Player p)
        {
            ErrStart();
            // tally is passed by ref to every gcz call below, and its bad field decides the final
            // OK or problem-count line.
            lj tally = default(lj);
            tally.bad = 0;
            Vector3 fw = Fw(p);
            // Horizontal vector perpendicular to the facing direction. It is normalized because
            // the cross product's length falls when fw tilts up or down. It is used to turn the
            // target sideways and to offset the chest from the bench.
            Vector3 side = Vector3.Cross(Vector3.up, fw).normalized;
            ZoneSystem zones = ZoneSystem.instance;

            // If the prefab is missing, only a SKIP line is printed and the tally is untouched.
            GameObject dummyPrefab = ZNetScene.instance.GetPrefab("piece_TrainingDummy");
            if (dummyPrefab == null)
            {
                Line("  t1628: SKIP, no piece_TrainingDummy in this game");
            }
            else
            {
                // The dummy goes 4 m ahead and is snapped to solid ground when GetSolidHeight
                // finds some. Otherwise it keeps the player's height.
                Vector3 dummyAt = p.transform.position + fw * 4f;
                float dummyGround;
                if (zones.GetSolidHeight(dummyAt, out dummyGround))
                {
                    dummyAt.y = dummyGround;
                }

                // LookRotation(-fw) turns the dummy to face the player.
                GameObject dummyObject = UnityEngine.Object.Instantiate<GameObject>(dummyPrefab, dummyAt, Quaternion.LookRotation(-fw));
                yield return W(0.8f);

                // Both components are looked up after the pause. A null here counts as a failed
                // check, and any spawned object is still destroyed.
                Character dummyBody = dummyObject != null ? dummyObject.GetComponentInChildren<Character>() : null;
                Dummy dummy = dummyBody != null ? dummyBody.GetComponent<Dummy>() : null;
                if (dummyBody == null || dummy == null)
                {
                    gcz(false, string.Format("t1628 dummy spawned: character {0}, Dummy {1}", dummyBody != null, dummy != null), ref tally);
                    if (dummyObject != null)
                    {
                        ZNetScene.instance.Destroy(dummyObject);
                    }
                }
                else
                {
                    // The warm-up hit uses SweepRadius as its blunt damage and comes before the
                    // measured hit. The 2.3 s pause follows it.
                    HitData warmUp = new HitData();
                    warmUp.m_damage.m_blunt = SweepRadius;
                    warmUp.m_point = dummyBody.GetCenterPoint();
                    dummyBody.Damage(warmUp);
                    yield return W(2.3f);

                    float healthBefore = dummyBody.GetHealth();
                    // LastHit is set 3 s in the past before the 1e10 hit lands.
                    dummy.LastHit = Time.time - 3f;
                    dummyBody.Damage(new HitData(1e+10f));
                    float afterHit = dummyBody.GetHealth();
                    // Update is private, so it is called by reflection in the same frame as the
                    // hit. If it is not found, afterUpdate is simply a second reading taken after
                    // the hit.
                    MethodInfo update = AccessTools.Method(typeof(Dummy), "Update");
                    if (update != null)
                    {
                        update.Invoke(dummy, null);
                    }

                    float afterUpdate = dummyBody.GetHealth();
                    float most = afterUpdate;
                    bool gone = false;
                    // Polls once per frame for up to 2.5 s of summed deltaTime. most keeps the
                    // highest health seen, so any regain above 0 fails the check. The object being
                    // gone or IsDead ends the loop with gone true.
                    for (float waited = 0f; waited < 2.5f; waited += Time.deltaTime)
                    {
                        if (dummyObject == null || dummyBody == null)
                        {
                            gone = true;
                            break;
                        }

                        most = Mathf.Max(most, dummyBody.GetHealth());
                        if (dummyBody.IsDead())
                        {
                            gone = true;
                            break;
                        }

                        yield return null;
                    }

                    // Passes only if all three readings are at or below 0 and the dummy went away.
                    // For example, health climbing back to 10 during the loop makes most 10 and
                    // fails.
                    gcz(afterHit <= 0f && afterUpdate <= 0f && most <= 0f && gone,
                        string.Format("t1628 hammer removal of the training dummy: health {0:0} -> hit {1:0} -> same-frame update {2:0}, most after {3:0}, gone {4} (expected 0, 0, 0, True)",
                            healthBefore, afterHit, afterUpdate, most, gone), ref tally);
                    yield return W(0.5f);

                    // The dummy may already be gone, so it is destroyed only if it still exists.
                    if (dummyObject != null)
                    {
                        ZNetScene.instance.Destroy(dummyObject);
                    }
                }
            }

            // The probe point is 25 m up, off the terrain. The floor slab is centred 1.5 m below
            // it and is 0.2 m thick, so its top sits 1.4 m below the point. The ceiling slab is
            // centred 2.5 m above it and is 0.4 m thick, so its underside sits 2.3 m above.
            Vector3 probePoint = p.transform.position + fw * 6f + Vector3.up * 25f;
            GameObject floorSlab = GameObject.CreatePrimitive(PrimitiveType.Cube);
            floorSlab.transform.position = probePoint + Vector3.down * 1.5f;
            floorSlab.transform.localScale = new Vector3(4f, 0.2f, 4f);
            GameObject ceilingSlab = GameObject.CreatePrimitive(PrimitiveType.Cube);
            ceilingSlab.transform.position = probePoint + Vector3.up * 2.5f;
            ceilingSlab.transform.localScale = new Vector3(4f, 0.4f, 4f);
            try
            {
                // The slabs were just created with no yield since, so SyncTransforms makes physics
                // queries see their new positions.
                Physics.SyncTransforms();
                Vector3 under = Floor.Under(probePoint, 3f, 8f);
                // Matches the floor slab's top. The check allows 0.15 m either way. The
                // GetSolidHeight result only goes into the message, printed as AgNone when nothing
                // is found.
                float expectedFloor = probePoint.y - 1.4f;
                float solid;
                bool found = zones.GetSolidHeight(probePoint, out solid);
                string oldHeight = found ? (solid - probePoint.y).ToString("0.##") : AgNone;
                gcz(Mathf.Abs(under.y - expectedFloor) < 0.15f,
                    string.Format("t1610 Floor.Under under a ceiling: {0:0.##} m from the point (expected {1:0.##}, the floor), old GetSolidHeight {2}",
                        under.y - probePoint.y, expectedFloor - probePoint.y, oldHeight), ref tally);
            }
            finally
            {
                UnityEngine.Object.Destroy(floorSlab);
                UnityEngine.Object.Destroy(ceilingSlab);
            }

            // At the player, Floor.Under must land within 0.6 m of the player's own height.
            Vector3 atPlayer = Floor.Under(p.transform.position, 3f, 8f);
            gcz(Mathf.Abs(atPlayer.y - p.transform.position.y) < 0.6f,
                string.Format("t1610 Floor.Under at the player: {0:0.##} m (expected about 0)", atPlayer.y - p.transform.position.y), ref tally);

            Clear(p);
            // The setting's value is saved here, forced off for the test, and put back in the
            // finally below.
            bool vanillaSummons = StarterStaves.VanillaSummons;
            if (StarterStaves.VanillaSummonsSetting != null)
            {
                StarterStaves.VanillaSummonsSetting.Value = false;
            }

            // Flat rows of 2500 max eitr and 500 max stamina. After Rows applies them,
            // RecomputeFood and the Add calls fill both pools before the staff is wielded and
            // cast.
            Mod eitrRow = new Mod(Stat.MaxEitrFlat, 2500f);
            eitrRow.Form = Form.Flat;
            Mod staminaRow = new Mod(Stat.MaxStaminaFlat, 500f);
            staminaRow.Form = Form.Flat;
            List<Character> spawned = new List<Character>();
            try
            {
                // Lox is used when its prefab exists, and Asksvin otherwise.
                string targetName = ZNetScene.instance.GetPrefab("Lox") != null ? "Lox" : "Asksvin";
                Vector3 targetAt = p.transform.position + fw * 14f;
                float targetGround;
                if (zones.GetSolidHeight(targetAt, out targetGround))
                {
                    targetAt.y = targetGround;
                }

                // Added to spawned right away, so the finally destroys it even if a later step
                // throws.
                Character target = UnityEngine.Object.Instantiate<GameObject>(ZNetScene.instance.GetPrefab(targetName), targetAt, Quaternion.LookRotation(side)).GetComponent<Character>();
                spawned.Add(target);
                Rows(new Mod[] { eitrRow, staminaRow });
                yield return W(0.5f);

                Effects.RecomputeFood(p);
                p.AddEitr(99999f);
                p.AddStamina(999f);
                ItemDrop.ItemData staff = Give(p, "PT_StaffBoneCall");
                yield return Wield(p, staff, 4f);
                yield return W(0.8f);

                p.AddEitr(99999f);
                p.AddStamina(999f);
                yield return CastOnce(p);

                Character thrall = Mine(p).FirstOrDefault();
                if (target == null || thrall == null)
                {
                    gcz(false, string.Format("t1623 setup: {0} {1}, thrall {2}", targetName, target != null, thrall != null), ref tally);
                }
                else
                {
                    // AI is switched off on both so neither moves between placement and
                    // measurement.
                    foreach (Character still in new Character[] { target, thrall })
                    {
                        BaseAI brain = still.GetComponent<BaseAI>();
                        if (brain != null)
                        {
                            brain.enabled = false;
                        }
                    }

                    // The thrall is placed 3.5 m along the target's horizontal right vector. The
                    // Rigidbody position is set and its velocity zeroed too, so the next physics
                    // step works from the new spot.
                    Vector3 offset = target.transform.right;
                    offset.y = 0f;
                    offset.Normalize();
                    Vector3 spot = target.transform.position + offset * 3.5f;
                    thrall.transform.position = spot;
                    Rigidbody thrallBody = thrall.GetComponent<Rigidbody>();
                    if (thrallBody != null)
                    {
                        thrallBody.position = spot;
                        thrallBody.linearVelocity = Vector3.zero;
                    }

                    yield return W(0.3f);

                    // The pass condition uses only Blasts.Touching. GetCharactersInRange is run
                    // with the same centre and radius just so its answer can be printed beside it
                    // for comparison.
                    float radius = Tunables.Of("minion.instability-radius");
                    List<Character> reached = new List<Character>();
                    Blasts.Touching(thrall.GetCenterPoint(), radius, reached, null);
                    List<Character> rootSearch = new List<Character>();
                    Character.GetCharactersInRange(thrall.GetCenterPoint(), radius, rootSearch);
                    gcz(reached.Contains(target),
                        string.Format("t1623 blast {0:0.#} m from a minion {1:0.#} m off the {2}'s root: body reached {3} (old root search {4}) (expected True)",
                            radius, Vector3.Distance(thrall.GetCenterPoint(), target.transform.position), targetName, reached.Contains(target), rootSearch.Contains(target)), ref tally);

                    // Explode is invoked with a null instance, so it is static. It takes the
                    // thrall and a power of 3000.
                    MethodInfo explode = AccessTools.Method(typeof(MinionInstability), "Explode");
                    float power = 3000f;
                    Harmony blastHarmony = new Harmony("pov.selftest.t1623");
                    // blastOn and blastFire are static fields: blastOn is set before the blasts
                    // and cleared in finally, and blastFire is zeroed before each Explode and read
                    // after it.
                    HarmonyMethod probe = new HarmonyMethod(typeof(SelfTest), "BlastProbe");
                    // Priority.Last runs the probe after other prefixes on RPC_Damage. It
                    // should then see the fire value as other patches leave it.
                    probe.priority = Priority.Last;
                    blastHarmony.Patch(AccessTools.Method(typeof(Character), "RPC_Damage"), probe, null, null, null, null);
                    float plainFire;
                    float plainLoss;
                    float boostedFire;
                    float boostedLoss;
                    try
                    {
                        blastOn = target;
                        blastFire = 0f;
                        // Max and current health are reset to 50000 before each blast, so both
                        // losses are measured from the same start.
                        target.SetMaxHealth(50000f);
                        target.SetHealth(50000f);
                        float plainBefore = target.GetHealth();
                        explode.Invoke(null, new object[] { thrall, power });
                        yield return W(0.6f);

                        plainFire = blastFire;
                        plainLoss = plainBefore - target.GetHealth();
                        // A +50% DamagePct row limited to the Minion subject. The eitr and stamina
                        // rows are passed again alongside it, then there is a pause before the
                        // second blast.
                        Mod minionDamage = new Mod(Stat.DamagePct, 0.5f);
                        minionDamage.Overs = new Subject[] { Subject.Minion };
                        Rows(new Mod[] { eitrRow, staminaRow, minionDamage });
                        yield return W(1.4f);

                        SEMan effects = target.GetSEMan();
                        if (effects != null)
                        {
                            // Burning from the first blast is removed, so its ticks do not fall
                            // into the second health reading.
                            effects.RemoveStatusEffect(SEMan.s_statusEffectBurning);
                        }

                        blastFire = 0f;
                        target.SetMaxHealth(50000f);
                        target.SetHealth(50000f);
                        float boostedBefore = target.GetHealth();
                        explode.Invoke(null, new object[] { thrall, power });
                        yield return W(0.6f);

                        boostedFire = blastFire;
                        boostedLoss = boostedBefore - target.GetHealth();
                    }
                    finally
                    {
                        // Clears blastOn and removes the RPC_Damage patch after the second blast
                        // or on an exception.
                        blastOn = null;
                        blastHarmony.UnpatchSelf();
                    }

                    // Example: fire of 100 without the row and 150 with it gives x1.5 and passes.
                    // 225 would be x2.25, applied twice, and fails the 1.4 to 1.6 window. The
                    // health losses are only printed.
                    float ratio = plainFire > 0f ? boostedFire / plainFire : 0f;
                    gcz(plainFire > 0f && ratio > 1.4f && ratio < 1.6f,
                        string.Format("t1623 blast on the {0}: fire {1:0.#} without minion damage, {2:0.#} with +50% (x{3:0.##}, expected x1.5 once, not x2.25); health after 0.6 s {4:0.#} / {5:0.#} (first burn tick)",
                            targetName, plainFire, boostedFire, ratio, plainLoss, boostedLoss), ref tally);
                }

                Unsummon(Mine(p));
                yield return W(0.5f);
            }
            finally
            {
                // Destroys the spawned target, restores the summons setting, then clears rows and
                // calls Clear(p), whether or not the steps above finished.
                foreach (Character made in spawned)
                {
                    if (made != null)
                    {
                        ZNetScene.instance.Destroy(made.gameObject);
                    }
                }

                if (StarterStaves.VanillaSummonsSetting != null)
                {
                    StarterStaves.VanillaSummonsSetting.Value = vanillaSummons;
                }

                Rows(Array.Empty<Mod>());
                Clear(p);
            }

            List<GameObject> placed = new List<GameObject>();
            // The chest display flag is saved here and restored in finally.
            bool wasShowing = ChestRadius.Showing;
            Harmony hoverHarmony = new Harmony("pov.selftest.t1611");
            try
            {
                Rows(new Mod[] { new Mod(Stat.CraftFromChests, 1f) });
                yield return W(0.4f);

                // Ensure runs before the private static instance field is read through Traverse
                // below.
                ChestRadiusView.Ensure();
                Vector3 benchAt = p.transform.position + fw * 3f;
                GameObject bench = UnityEngine.Object.Instantiate<GameObject>(ZNetScene.instance.GetPrefab("piece_workbench"), benchAt, Quaternion.LookRotation(-fw));
                placed.Add(bench);
                // The chest goes 4 m to the side of the bench.
                GameObject chest = UnityEngine.Object.Instantiate<GameObject>(ZNetScene.instance.GetPrefab("piece_chest_wood"), benchAt + side * 4f, Quaternion.identity);
                placed.Add(chest);
                yield return W(0.8f);

                // fakeHover is the static field set alongside the HoverPrefix patch. It is cleared
                // before the control reading and again in finally.
                hoverHarmony.Patch(AccessTools.Method(typeof(Player), "GetHoverObject"), new HarmonyMethod(typeof(SelfTest), "HoverPrefix"));
                fakeHover = bench;
                // Showing is false for the first reading, which must light no chests. It is then
                // set to true for the control reading.
                ChestRadius.Showing = false;
                yield return W(0.6f);

                lk lit = default(lk);
                lit.view = Traverse.Create(typeof(ChestRadiusView)).Field("instance").GetValue<ChestRadiusView>();
                bool hovered = ChestRadius.Hovered(p) != null;
                int litWithoutShift = gda(ref lit);
                ChestRadius.Showing = true;
                fakeHover = null;
                yield return W(0.6f);

                int litByButton = gda(ref lit);
                // Only the hovered result and the no-Shift count decide the check. litByButton and
                // ShiftHeld are printed for context.
                gcz(hovered && litWithoutShift == 0,
                    string.Format("t1611 aiming at the workbench without Shift: hovered {0}, chests lit {1} (expected True, 0); control - the craft window button lights {2} (Shift held now {3})",
                        hovered, litWithoutShift, litByButton, ChestRadius.ShiftHeld()), ref tally);
                // A zero control count adds a note line but does not change the tally.
                if (litByButton <= 0)
                {
                    Line("    note: the button control lit nothing (no station by the player or the recipe filter), the no-Shift result still stands");
                }
            }
            finally
            {
                fakeHover = null;
                hoverHarmony.UnpatchSelf();
                ChestRadius.Showing = wasShowing;
                foreach (GameObject piece in placed)
                {
                    if (piece != null)
                    {
                        ZNetScene.instance.Destroy(piece);
                    }
                }

                Rows(Array.Empty<Mod>());
            }

            ll gate = new ll();
            GameObject dome = new GameObject("PT_SelfTestDome");
            // A 6 m sphere collider is placed SweepRadius ahead of the player.
            dome.transform.position = p.transform.position + fw * SweepRadius;
            SphereCollider sphere = dome.AddComponent<SphereCollider>();
            sphere.radius = 6f;
            Collider playerBody = p.GetComponentsInChildren<Collider>(true).FirstOrDefault(ei.hvp.ofi);
            gate.list = "";
            // The gate's Allowed callback is bound to gate.prq. gate.list is then changed between
            // the two readings.
            dome.AddComponent<DomeExit.Gate>().Allowed = new Func<bool>(gate.prq);
            try
            {
                // First reading: the list holds 42 and DomeExit.Me, so the player's collider must
                // ignore the sphere. Second reading: the list holds only 42 and 7, so it must not.
                gate.list = "42," + DomeExit.Me.ToString();
                yield return W(0.4f);

                bool participantPasses = playerBody != null && Physics.GetIgnoreCollision(playerBody, sphere);
                gate.list = "42,7";
                yield return W(0.4f);

                bool strangerPasses = playerBody != null && Physics.GetIgnoreCollision(playerBody, sphere);
                gcz(playerBody != null && participantPasses && !strangerPasses,
                    string.Format("t1597 dome gate: participant passes {0}, non-participant passes {1} (expected True, False)", participantPasses, strangerPasses), ref tally);
            }
            finally
            {
                // Collision between the player's collider and the sphere is turned back on before
                // the dome is destroyed.
                if (playerBody != null)
                {
                    Physics.IgnoreCollision(playerBody, sphere, false);
                }

                UnityEngine.Object.Destroy(dome);
            }

            // Prints the problem count when tally.bad is non-zero, and OK otherwise. The errors
            // line follows it.
            Line("  review1026b: " + (tally.bad != 0 ? tally.bad.ToString() + " problem(s)" : "OK"));
            Line("  errors: " + ErrStop());
        }
    }
    #endregion
}
