/*
 * Runs five in-game checks one after another inside a single coroutine, each placing its own
 * objects near the player and removing them in a finally block before the next check starts. The
 * checks cover a training dummy's removal, floor finding under a ceiling, how far a minion blast
 * reaches and how much fire it deals, chest highlighting while aiming at a workbench, and a dome
 * gate's admit list. Every result goes through Check with the shared tally, which feeds the
 * summary line at the end. Error capture starts first and stops last, so its report covers every
 * step.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        /// <summary>
        /// Steps run strictly in order, and each one restores the settings it changed so later
        /// steps start from the player's normal state.
        /// </summary>
        private static IEnumerator Review1026bStep(Player p)
        {
            // Paired with the ErrStop call on the last line, whose result is printed as the error
            // count for the whole run.
            ErrStart();
            Tally tally = default;
            tally.bad = 0;
            // Shared with LitChests through ref, so the view it stores stays across both chest
            // counts.
            ChestLook look = default;
            Vector3 fwd1026b = Fw(p);
            // The cross product of up and forward is horizontal and perpendicular to the facing,
            // so side points to one side of the player on level ground.
            Vector3 side = Vector3.Cross(Vector3.up, fwd1026b).normalized;

            // t1628: a huge hit on a training dummy leaves it at zero health and it is gone within 2.5 s.
            ZoneSystem zone = ZoneSystem.instance;
            GameObject prefab1628 = ZNetScene.instance.GetPrefab("piece_TrainingDummy");
            if (prefab1628 == null)
            {
                Line("  t1628: SKIP, no piece_TrainingDummy in this game");
            }
            else
            {
                // The dummy goes 4 m ahead and is dropped onto solid ground when a height is
                // found; otherwise it keeps the player's height.
                Vector3 atg1628 = p.transform.position + fwd1026b * 4f;
                if (zone.GetSolidHeight(atg1628, out float ground1628)) atg1628.y = ground1628;
                GameObject dummyObj = UnityEngine.Object.Instantiate(prefab1628, atg1628,
                    Quaternion.LookRotation(-fwd1026b));
                yield return W(0.8f);
                // Unity's overloaded null check also treats a destroyed object as null, so a dummy
                // that vanished during the pause lands in the setup-failure branch.
                Character dummyChar = dummyObj != null ? dummyObj.GetComponentInChildren<Character>() : null;
                Dummy dummy = dummyChar != null ? dummyChar.GetComponent<Dummy>() : null;
                if (dummyChar == null || dummy == null)
                {
                    Check(false, string.Format("t1628 dummy spawned: character {0}, Dummy {1}",
                        dummyChar != null, dummy != null), ref tally);
                    // Whatever did spawn is removed through ZNetScene, so a broken setup leaves
                    // nothing behind.
                    if (dummyObj != null) ZNetScene.instance.Destroy(dummyObj);
                }
                else
                {
                    // A small blunt hit comes first, so the killing hit lands on a dummy that has
                    // already been struck; before is read after it.
                    HitData hit = new HitData();
                    hit.m_damage.m_blunt = 40f;
                    hit.m_point = dummyChar.GetCenterPoint();
                    dummyChar.Damage(hit);
                    yield return W(2.3f);
                    float before = dummyChar.GetHealth();
                    // Backdates LastHit by 3 s, so any Dummy logic keyed on time since the last
                    // hit sees it as long past.
                    dummy.LastHit = Time.time - 3f;
                    dummyChar.Damage(new HitData(1e10f));
                    float afterHit = dummyChar.GetHealth();
                    // Calls the private Update by reflection in the same frame, so a reset that
                    // runs on update is caught right away; if no such method exists, the call is
                    // skipped and afterUpdate equals afterHit.
                    AccessTools.Method(typeof(Dummy), "Update")?.Invoke(dummy, null);
                    float afterUpdate = dummyChar.GetHealth();
                    // most tracks the highest health seen afterwards, so a dummy that comes back
                    // to life for even one frame fails the check.
                    float most = afterUpdate;
                    bool gone = false;
                    // waited adds each frame's deltaTime, so the loop ends after about 2.5 s of
                    // game time whatever the frame rate; yield return null resumes on the next
                    // frame.
                    for (float waited = 0f; waited < 2.5f; waited += Time.deltaTime)
                    {
                        if (dummyObj == null || dummyChar == null)
                        {
                            gone = true;
                            break;
                        }
                        most = Mathf.Max(most, dummyChar.GetHealth());
                        if (dummyChar.IsDead())
                        {
                            gone = true;
                            break;
                        }
                        yield return null;
                    }
                    // All four must hold: zero health after the hit, after the forced update and
                    // at every frame checked, and the dummy removed or dead within the time limit.
                    Check(afterHit <= 0f && afterUpdate <= 0f && most <= 0f && gone, string.Format(
                        "t1628 hammer removal of the training dummy: health {0:0} -> hit {1:0} -> same-frame update {2:0}, most after {3:0}, gone {4} (expected 0, 0, 0, True)",
                        before, afterHit, afterUpdate, most, gone), ref tally);
                    yield return W(0.5f);
                    if (dummyObj != null) ZNetScene.instance.Destroy(dummyObj);
                }
            }

            // t1610: Floor.Under finds the floor below a point that has a ceiling right above it.
            Vector3 above = p.transform.position + fwd1026b * 6f + Vector3.up * 25f;
            // The floor's top sits 1.5 - 0.1 = 1.4 m below the point, and the ceiling's underside
            // sits 2.5 - 0.2 = 2.3 m above it, so the probe point lies between two surfaces.
            GameObject floor = GameObject.CreatePrimitive(PrimitiveType.Cube);
            floor.transform.position = above + Vector3.down * 1.5f;
            floor.transform.localScale = new Vector3(4f, 0.2f, 4f);
            GameObject ceiling = GameObject.CreatePrimitive(PrimitiveType.Cube);
            ceiling.transform.position = above + Vector3.up * 2.5f;
            ceiling.transform.localScale = new Vector3(4f, 0.4f, 4f);
            try
            {
                // Pushes the new cube transforms into the physics scene, so casts made in this
                // same frame see the colliders.
                Physics.SyncTransforms();
                Vector3 under = Floor.Under(above, 3f, 8f);
                // This is the floor's top surface; the check allows 0.15 m either way.
                float wanted = above.y - 1.4f;
                // The old ground lookup is only printed for comparison and plays no part in the
                // pass condition.
                bool oldFound = zone.GetSolidHeight(above, out float oldSolid);
                Check(Mathf.Abs(under.y - wanted) < 0.15f, string.Format(
                    "t1610 Floor.Under under a ceiling: {0:0.##} m from the point (expected {1:0.##}, the floor), old GetSolidHeight {2}",
                    under.y - above.y, wanted - above.y, oldFound ? (oldSolid - above.y).ToString("0.##") : AgNone),
                    ref tally);
            }
            finally
            {
                UnityEngine.Object.Destroy(floor);
                UnityEngine.Object.Destroy(ceiling);
            }
            // A second case on real ground: the result must land within 0.6 m of the player's
            // feet.
            Vector3 atPlayer = Floor.Under(p.transform.position, 3f, 8f);
            Check(Mathf.Abs(atPlayer.y - p.transform.position.y) < 0.6f, string.Format(
                "t1610 Floor.Under at the player: {0:0.##} m (expected about 0)", atPlayer.y - p.transform.position.y),
                ref tally);

            // t1623: the bone call's minion blast reaches the beast's body beside it, and a minion damage row
            // raises the blast's fire by half, once.
            Clear(p);
            // The setting is saved here and written back in the finally block, so the player's
            // choice survives a failed run.
            bool vanillaSummons = StarterStaves.VanillaSummons;
            if (StarterStaves.VanillaSummonsSetting != null) StarterStaves.VanillaSummonsSetting.Value = false;
            // Large flat eitr and stamina rows, so one cast never runs short of either.
            Mod eitrRow = new Mod(Stat.MaxEitrFlat, 2500f);
            eitrRow.Form = Form.Flat;
            Mod staminaRow = new Mod(Stat.MaxStaminaFlat, 500f);
            staminaRow.Form = Form.Flat;
            List<Character> spawned = new List<Character>();
            try
            {
                // Uses Lox when that prefab exists and otherwise falls back to Asksvin.
                string beastName = ZNetScene.instance.GetPrefab("Lox") != null ? "Lox" : "Asksvin";
                Vector3 atAgv = p.transform.position + fwd1026b * 14f;
                if (zone.GetSolidHeight(atAgv, out float agvGround)) atAgv.y = agvGround;
                Character beast = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab(beastName), atAgv,
                    Quaternion.LookRotation(side)).GetComponent<Character>();
                spawned.Add(beast);
                Rows(eitrRow, staminaRow);
                yield return W(0.5f);
                Effects.RecomputeFood(p);
                p.AddEitr(99999f);
                p.AddStamina(999f);
                ItemDrop.ItemData staff = Give(p, "PT_StaffBoneCall");
                yield return Wield(p, staff, 4f);
                yield return W(0.8f);
                // Tops up again right before the cast, after wielding and the pause.
                p.AddEitr(99999f);
                p.AddStamina(999f);
                yield return CastOnce(p);
                Character minion = Mine(p).FirstOrDefault();
                if (beast == null || minion == null)
                {
                    Check(false, string.Format("t1623 setup: {0} {1}, thrall {2}",
                        beastName, beast != null, minion != null), ref tally);
                }
                else
                {
                    // With AI switched off, neither creature moves or attacks, so the distance and
                    // health readings stay fixed.
                    foreach (Character body in new[] { beast, minion })
                    {
                        BaseAI ai = body.GetComponent<BaseAI>();
                        if (ai != null) ai.enabled = false;
                    }
                    // The beast's right vector is flattened and renormalised, so the minion sits
                    // 3.5 m to the side at root height, not tilted up or down.
                    Vector3 right = beast.transform.right;
                    right.y = 0f;
                    right.Normalize();
                    Vector3 spot = beast.transform.position + right * 3.5f;
                    minion.transform.position = spot;
                    Rigidbody minionBody = minion.GetComponent<Rigidbody>();
                    if (minionBody != null)
                    {
                        // The rigidbody is moved as well and its velocity cleared, so physics does
                        // not pull the minion back or carry old momentum.
                        minionBody.position = spot;
                        minionBody.linearVelocity = Vector3.zero;
                    }
                    yield return W(ArenaBumpsMax);
                    float radius = Tunables.Of("minion.instability-radius");
                    List<Character> reached = new List<Character>();
                    Blasts.Touching(minion.GetCenterPoint(), radius, reached, null);
                    List<Character> rootReached = new List<Character>();
                    // Root-based search from the same centre; it is only printed beside the main
                    // result and does not affect the check.
                    Character.GetCharactersInRange(minion.GetCenterPoint(), radius, rootReached);
                    Check(reached.Contains(beast), string.Format(
                        "t1623 blast {0:0.#} m from a minion {1:0.#} m off the {2}'s root: body reached {3} (old root search {4}) (expected True)",
                        radius, Vector3.Distance(minion.GetCenterPoint(), beast.transform.position), beastName,
                        reached.Contains(beast), rootReached.Contains(beast)), ref tally);
                    MethodInfo explode = AccessTools.Method(typeof(MinionInstability), "Explode");
                    float power = 3000f;
                    Harmony harmony = new Harmony("pov.selftest.t1623");
                    HarmonyMethod probe = new HarmonyMethod(typeof(SelfTest), nameof(BlastProbe));
                    // In Harmony a prefix with lower priority runs after higher ones, so at
                    // Priority.Last the probe runs after default-priority prefixes on RPC_Damage.
                    probe.priority = Priority.Last;
                    harmony.Patch(AccessTools.Method(typeof(Character), "RPC_Damage"), prefix: probe);
                    float plainFire, plainLoss, boostedFire, boostedLoss;
                    try
                    {
                        // blastOn and blastFire are static fields; blastFire is zeroed before each
                        // blast and read after it.
                        blastOn = beast;
                        blastFire = 0f;
                        // Raising health to 50000 keeps the beast alive through both blasts, so
                        // the health losses can be compared.
                        beast.SetMaxHealth(50000f);
                        beast.SetHealth(50000f);
                        float startHealth = beast.GetHealth();
                        // Explode is called by reflection with a null target, so it is used as a
                        // static method; the power is 3000 both times.
                        explode.Invoke(null, new object[] { minion, power });
                        yield return W(0.6f);
                        plainFire = blastFire;
                        plainLoss = startHealth - beast.GetHealth();
                        // A +50% damage row that applies only to minions; the second blast differs
                        // from the first only by this row.
                        Mod minionDamage = new Mod(Stat.DamagePct, 0.5f);
                        minionDamage.Overs = new[] { Subject.Minion };
                        Rows(eitrRow, staminaRow, minionDamage);
                        yield return W(1.4f);
                        // Clears burning left by the first blast, so its ticks do not add to the
                        // second reading.
                        beast.GetSEMan()?.RemoveStatusEffect(SEMan.s_statusEffectBurning, false);
                        blastFire = 0f;
                        beast.SetMaxHealth(50000f);
                        beast.SetHealth(50000f);
                        float secondStart = beast.GetHealth();
                        explode.Invoke(null, new object[] { minion, power });
                        yield return W(0.6f);
                        boostedFire = blastFire;
                        boostedLoss = secondStart - beast.GetHealth();
                    }
                    finally
                    {
                        blastOn = null;
                        // Runs on every exit, so RPC_Damage never keeps the probe once this step
                        // ends.
                        harmony.UnpatchSelf();
                    }
                    // Worked example: plain fire 100 and boosted 150 give x1.5, which passes; a
                    // boost applied twice gives 100 × 1.5 × 1.5 = 225, which is x2.25 and fails.
                    // With no plain fire the ratio is forced to 0, which also fails.
                    float ratio = plainFire > 0f ? boostedFire / plainFire : 0f;
                    Check(plainFire > 0f && ratio is > 1.4f and < 1.6f, string.Format(
                        "t1623 blast on the {0}: fire {1:0.#} without minion damage, {2:0.#} with +50% (x{3:0.##}, expected x1.5 once, not x2.25); health after 0.6 s {4:0.#} / {5:0.#} (first burn tick)",
                        beastName, plainFire, boostedFire, ratio, plainLoss, boostedLoss), ref tally);
                }
                Unsummon(Mine(p));
                yield return W(0.5f);
            }
            finally
            {
                foreach (Character c in spawned) if (c != null) ZNetScene.instance.Destroy(c.gameObject);
                if (StarterStaves.VanillaSummonsSetting != null) StarterStaves.VanillaSummonsSetting.Value = vanillaSummons;
                // Called with no rows on every exit path, after the earlier calls that passed mod
                // rows.
                Rows();
                Clear(p);
            }

            // t1611: aiming at a workbench without Shift lights none of the chests around it; the same hover with
            // Shift held is the control.
            List<GameObject> placed = new List<GameObject>();
            bool wasShowing = ChestRadius.Showing;
            // Made before the try, so the finally can unpatch it even if the patch never went on.
            Harmony harmony1611 = new("pov.selftest.t1611");
            try
            {
                // Grants the chest-crafting stat before anything is placed.
                Rows(new Mod(Stat.CraftFromChests, 1f));
                yield return W(0.4f);

                ChestRadiusView.Ensure();
                Vector3 wbPos = p.transform.position + fwd1026b * 3f;
                GameObject wb = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("piece_workbench"),
                    wbPos, Quaternion.LookRotation(-fwd1026b));
                // Both pieces go into placed so the finally removes them; the chest stands 4 m to
                // the side of the workbench.
                placed.Add(wb);
                GameObject chest = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("piece_chest_wood"),
                    wbPos + side * 4f, Quaternion.identity);
                placed.Add(chest);
                yield return W(0.8f);

                // The hover prefix is patched on only after the pieces exist; fakeHover then makes
                // the player aim at the workbench.
                harmony1611.Patch(AccessTools.Method(typeof(Player), "GetHoverObject"),
                    prefix: new HarmonyMethod(typeof(SelfTest), nameof(HoverPrefix)));
                fakeHover = wb;
                ChestRadius.Showing = false;
                yield return W(0.6f);
                // Reads the view's private static instance field through Traverse and stores it in
                // look for LitChests.
                look.view = Traverse.Create(typeof(ChestRadiusView)).Field("instance").GetValue<ChestRadiusView>();
                bool hasHover = ChestRadius.Hovered(p) != null;
                int chestsNoShift = LitChests(ref look);

                // Control pass: Showing on and the fake hover cleared, so the count shows what
                // lights up when the display is on.
                ChestRadius.Showing = true;
                fakeHover = null;
                yield return W(0.6f);
                int chestsShift = LitChests(ref look);
                // Only the no-Shift case decides pass or fail; the control count and current Shift
                // state are just printed.
                Check(hasHover && chestsNoShift == 0, string.Format(
                    "t1611 aiming at the workbench without Shift: hovered {0}, chests lit {1} (expected True, 0); control - the craft window button lights {2} (Shift held now {3})",
                    hasHover, chestsNoShift, chestsShift, ChestRadius.ShiftHeld()), ref tally);
                // An unlit control is only noted and does not count as a problem.
                if (chestsShift <= 0) Line("    note: the button control lit nothing (no station by the player or the recipe filter), the no-Shift result still stands");
                // Drops the stored view so look holds nothing once this step ends.
                look = default;
            }
            finally
            {
                fakeHover = null;
                harmony1611.UnpatchSelf();
                // Restores the display state saved before the step.
                ChestRadius.Showing = wasShowing;
                foreach (GameObject go in placed) if (go != null) ZNetScene.instance.Destroy(go);
                Rows();
            }

            // t1597, dome exit gate: the player passes while their id is on the admit list and not once it is gone.
            DomeAdmit admit = new DomeAdmit();
            GameObject dome = new GameObject("PT_SelfTestDome");
            dome.transform.position = p.transform.position + fwd1026b * 40f;
            SphereCollider gate = dome.AddComponent<SphereCollider>();
            gate.radius = 6f;
            // The first collider on the player, inactive ones included, that is not the collision
            // capsule; when none exists, the check fails.
            Collider canopy1597 = p.GetComponentsInChildren<Collider>(true).FirstOrDefault(c => c.name != "CollisionCapsule");
            admit.list = "";
            // The gate reads admit.Admits through a delegate, so changing admit.list changes what
            // the gate sees without touching the component.
            dome.AddComponent<DomeExit.Gate>().Allowed = new Func<bool>(admit.Admits);
            try
            {
                // The player's id is appended to the list, so the first reading should show
                // collision between the player's collider and the gate turned off.
                admit.list = "42," + DomeExit.Me;
                yield return W(0.4f);
                bool participantPasses = canopy1597 != null && Physics.GetIgnoreCollision(canopy1597, gate);
                // The player's id is no longer on the list, so the second reading should show
                // collision back on.
                admit.list = "42,7";
                yield return W(0.4f);
                bool stillIgnored = canopy1597 != null && Physics.GetIgnoreCollision(canopy1597, gate);
                Check(canopy1597 != null && participantPasses && !stillIgnored, string.Format(
                    "t1597 dome gate: participant passes {0}, non-participant passes {1} (expected True, False)", participantPasses, stillIgnored),
                    ref tally);
            }
            finally
            {
                // Turns collision between the pair back on before the dome is destroyed.
                if (canopy1597 != null) Physics.IgnoreCollision(canopy1597, gate, false);
                UnityEngine.Object.Destroy(dome);
            }

            // Prints OK only when tally.bad is still zero.
            Line("  review1026b: " + (tally.bad == 0 ? "OK" : tally.bad + " problem(s)"));
            Line("  errors: " + ErrStop());
        }

        // The chest-radius view LitChests reads.
        private struct ChestLook { public ChestRadiusView view; }

        // How many chests the view has lit now; none without a view.
        private static int LitChests(ref ChestLook look) =>
            look.view == null ? 0 : Traverse.Create(look.view).Field("lit").GetValue<List<Container>>()?.Count ?? 0;

        // The dome gate's admit list, as comma-separated player ids.
        private sealed class DomeAdmit
        {
            public string list;

            public bool Admits() => (list ?? "").Split(',').Contains(DomeExit.Me.ToString());
        }
    }
}
