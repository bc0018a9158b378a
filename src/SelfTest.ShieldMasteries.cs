/*
 * Runs an in-game coroutine that checks the shield masteries one scenario at a time. Each scenario
 * writes one t926 line with the measured values, followed by the expected ones. A scenario sets
 * the mod rows through Rows, equips gear, opens space with RcOpen, spawns greydwarfs, and calls
 * Tough and Calm on them. It then holds block through the Block button, m_blocking and
 * ShieldOps.TestHold, and calls StartAttack directly. Private state in ShieldOps and ResourceOps
 * is read through Harmony's Traverse to confirm which attack was armed, after timed or fixed-step
 * waits that let effects settle.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree;

public static partial class SelfTest
{
    /// <summary>
    /// Holds the projectile hit modifiers for the Sealed Wall checks as instance methods, so each
    /// can be passed to RcHitFront as an Action&lt;HitData&gt; built on the shared bolt delegate.
    /// </summary>
    private sealed class na
    {
        /// <summary>
        /// Base modifier assigned later in the coroutine; ptd and pte call it first and then
        /// overwrite one field, so it must be set before either runs.
        /// </summary>
        public Action<HitData> bolt;
        // The bolt with one thing changed each: radius 3, and pierce instead of fire.
        public void ptd(HitData h) { bolt(h); h.m_radius = 3f; }
        /// <summary>
        /// Assigning a new DamageTypes drops the fire 30 that bolt set, leaving only pierce.
        /// </summary>
        public void pte(HitData h) { bolt(h); h.m_damage = new HitData.DamageTypes { m_pierce = 30f }; }
    }

    private static IEnumerator ShieldMasteries(Player p)
    {
        var shots = new na();
        Clear(p);
        RcRelease();
        var spawned = new List<Character>();
        // Reads ShieldOps' private static fields by name, so a renamed field is not caught at
        // compile time.
        Traverse shield = Traverse.Create(typeof(ShieldOps));
        Rows(new[] { new Mod(Stat.MasteryBlock1, 1f, false) });
        ItemDrop.ItemData buckler = RcEquip(p, "ShieldBronzeBuckler");
        RcEquip(p, "SwordIron");
        yield return RcWait(0.4f);

        Vector3 dir = RcOpen(p, 24f);
        var line = new List<Character>();
        // Four greydwarfs 2.5 m apart, from 4 m to 11.5 m along dir and inside the 24 m opened
        // ahead, so the charge path crosses them in turn.
        foreach (float o in new float[] { 4f, 6.5f, 9f, 11.5f })
        {
            Character g = RcSpawn("Greydwarf", p.transform.position + dir * o, -dir);
            // Only creatures that actually spawned are kept, so line, health and hits stay
            // index-aligned.
            if (g != null)
            {
                line.Add(g);
                spawned.Add(g);
            }
        }
        yield return RcWait(ArenaFlat);

        Tough(line);
        Calm(line);
        RcLook(p, dir);
        Vector3 start = p.transform.position;
        int rammed = ShieldOps.Rammed;
        // Snapshot of each greydwarf's health; the loops below compare every fixed step against
        // the previous one.
        List<float> health = line.Select(g => g.GetHealth()).ToList();
        int[] hits = new int[line.Count];
        // Block is held three ways at once and all three are released together after the turn
        // phase.
        ShieldOps.TestHold = true;
        p.m_blocking = true;
        RcBtn("Block", true);
        bool charging = false;
        for (float t = 0f; t < 1.6f; t += Time.fixedDeltaTime)
        {
            // Stamina is topped up by 5 on every fixed step so the charge is not cut short by
            // running dry.
            p.AddStamina(5f);
            for (int i = 0; i < line.Count; i++)
            {
                Character g = line[i];
                if (g == null)
                    continue;
                float hp = g.GetHealth();
                // A hit counts when health falls more than 0.5 below the last step's value: 100 to
                // 99.6 is ignored and 100 to 98 counts once. Two consecutive steps that each drop
                // over 0.5 count as two hits.
                if (hp < health[i] - 0.5f)
                    hits[i]++;
                health[i] = hp;
            }
            // Latches true if the charge state is seen at any step.
            if (ShieldOps.Charging)
                charging = true;
            yield return new WaitForFixedUpdate();
        }

        // Flattened displacement projected onto dir, so sideways drift does not add to the
        // distance along the aim.
        float along = Vector3.Dot(RcFlat(p.transform.position - start), dir);
        // Rotating 90° about the vertical axis gives the direction right of dir. The look turn is
        // requested instantly, and the angle measured after 0.5 s shows how far the turn limit let
        // the body follow; a limit of 120°/s gives about 60°.
        Vector3 right = Quaternion.Euler(0f, 90f, 0f) * dir;
        p.SetLookDir(right, 0f);
        Vector3 aimed = RcFlat(p.transform.forward);
        for (float t = 0f; t < 0.5f; t += Time.fixedDeltaTime)
        {
            p.AddStamina(5f);
            for (int i = 0; i < line.Count; i++)
            {
                Character g = line[i];
                if (g == null)
                    continue;
                float hp = g.GetHealth();
                if (hp < health[i] - 0.5f)
                    hits[i]++;
                health[i] = hp;
            }
            yield return new WaitForFixedUpdate();
        }
        Vector3 turned = RcFlat(p.transform.forward);
        ShieldOps.TestHold = false;
        RcBtn("Block", false);
        p.m_blocking = false;
        yield return RcWait(0.3f);

        // Read 0.3 s after the shield is lowered; the expected value is False.
        bool stillCharging = ShieldOps.Charging;
        yield return Shot("t926-charge", 0.1f);

        Line(string.Format("  t926 shield charge: charging {0}, {1:0.0} m along the aim in 1.6 s, aimed 90° right and turned {2:0}° in 0.5 s, hits per greydwarf in the path [{3}], rammed +{4}, still charging after lowering the shield {5} (expected True, several metres, about {6:0}° (turn limit {7:0}°/s), 1 each for those reached (a re-hit is allowed after charge.rehit={8:0.##} s if one stays in front), False)",
            B(charging), along, Vector3.Angle(aimed, turned), string.Join<int>(AgComma, hits), ShieldOps.Rammed - rammed, B(stillCharging), Tunables.Of("charge.turn") * 0.5f, Tunables.Of("charge.turn"), Tunables.Of("charge.rehit")));
        Gone(line);
        line.Clear();
        yield return RcWait(0.5f);

        // Two runs of the same ram: k = 0 with MasteryBlock1 only, and k = 1 adding MasteryCarry2,
        // with their results stored side by side.
        float[] pushed = new float[2];
        string[] notes = new string[2];
        for (int k = 0; k < 2; k++)
        {
            Rows(k == 0
                ? new[] { new Mod(Stat.MasteryBlock1, 1f, false) }
                : new[] { new Mod(Stat.MasteryBlock1, 1f, false), new Mod(Stat.MasteryCarry2, 1f, false) });
            dir = RcOpen(p, 16f);
            Character target = RcSpawn("Greydwarf", p.transform.position + dir * 2.2f, -dir);
            spawned.Add(target);
            yield return RcWait(ArenaFlat);

            Tough(new List<Character> { target });
            Calm(new List<Character> { target });
            // Put back at 2.2 m after the settle wait so both runs start from the same gap.
            RcPut(target, p.transform.position + dir * 2.2f);
            RcLook(p, dir);
            yield return new WaitForFixedUpdate();

            int before = ShieldOps.Rammed;
            float rammedAt = -1f;
            float maxPush = 0f;
            Vector3 from = target.transform.position;
            ShieldOps.TestHold = true;
            p.m_blocking = true;
            RcBtn("Block", true);
            // Holds the charge until ShieldOps.Rammed increases or ArenaFlat seconds pass,
            // whichever comes first.
            for (float t = 0f; t < ArenaFlat && ShieldOps.Rammed == before; t += Time.fixedDeltaTime)
            {
                p.AddStamina(5f);
                yield return new WaitForFixedUpdate();
            }
            ShieldOps.TestHold = false;
            RcBtn("Block", false);
            p.m_blocking = false;
            // On a ram, distance is measured from where the target stood at that moment, so only
            // the knockback counts. Without a ram it is measured from the position before the
            // charge.
            if (ShieldOps.Rammed > before)
            {
                rammedAt = Time.time;
                from = target.transform.position;
            }
            // Watches for LumShare seconds and keeps the peak push force magnitude, which the note
            // reports as push speed.
            for (float t = 0f; t < LumShare; t += Time.fixedDeltaTime)
            {
                maxPush = Mathf.Max(maxPush, target.m_pushForce.magnitude);
                yield return new WaitForFixedUpdate();
            }
            pushed[k] = RcFlat(target.transform.position - from).magnitude;
            notes[k] = (rammedAt >= 0f ? "rammed" : "NOT rammed")
                + ", push speed " + maxPush.ToString("0.0")
                + " m/s, mass " + (target.m_body != null ? target.m_body.mass.ToString("0") : "-");
            Gone(new List<Character> { target });
            yield return RcWait(0.4f);
        }

        // Expected push sizes: block power times charge.push against max carry times
        // charge.carry-push. For example, max carry 300 with charge.carry-push 0.1 gives 30.
        float blockPush = RcPower(buckler) * Tunables.Of("charge.push");
        float carryPush = p.GetMaxCarryWeight() * Tunables.Of("charge.carry-push");
        Line(string.Format("  t926 Weight behind the Shield: greydwarf knocked {0:0.0} m with block-power push {1:0} vs {2:0.0} m with carry push {3:0} (max carry {4:0}); without: {5}; with: {6} (expected the push follows carry weight with the mastery: farther when {7:0} > {8:0})",
            pushed[0], blockPush, pushed[1], carryPush, p.GetMaxCarryWeight(), notes[0], notes[1], carryPush, blockPush));
        Rows(new[] { new Mod(Stat.MasteryBlock2, 1f, false) });
        yield return RcWait(0.3f);

        dir = RcOpen(p, 8f);
        Character foe = RcSpawn("Greydwarf", p.transform.position + dir * 1.6f, -dir);
        spawned.Add(foe);
        yield return RcWait(ArenaFlat);

        Tough(new List<Character> { foe });
        Calm(new List<Character> { foe });
        yield return RcAimAt(p, foe.GetCenterPoint());

        float bashFrom = foe.GetHealth();
        // StartAttack(null, true) is the alternate attack in the logs; it is captured at once so
        // it can be compared by reference with ShieldOps' bashAttack.
        bool bashStarted = p.StartAttack(null, true);
        Attack bash = p.m_currentAttack;
        bool isBash = bash != null && shield.Field("bashAttack").GetValue<Attack>() == bash;
        // The buckler's damage is read while the bash runs, since the expected blunt value applies
        // during it.
        HitData.DamageTypes bashDamage = buckler.GetDamage();
        yield return RcWait(1.3f);

        Line(string.Format("  t926 Shield instead of Blade: alternate started {0}, is a shield bash {1}, reach {2:0.0} m, shield damage during it blunt {3:0} slash {4:0}, greydwarf {5:0} -> {6:0} (expected True, True, <= 2.0 m, blunt {7:0} = block power x bash.damage, slash 0, hurt)",
            B(bashStarted), B(isBash), bash != null ? bash.m_attackRange : 0f, bashDamage.m_blunt, bashDamage.m_slash, bashFrom, foe.GetHealth(), Mathf.Max(1f, RcPower(buckler) * Tunables.Of("bash.damage"))));
        yield return RcAttackEnd(p, 3f);

        Rows(new[] { new Mod(Stat.MasteryOnehand1, 1f, false) });
        yield return RcWait(0.3f);

        // Placed back at 1.6 m, as the bash may have moved it.
        RcPut(foe, p.transform.position + dir * 1.6f);
        yield return RcAimAt(p, foe.GetCenterPoint());

        RcBtn("Block", true);
        yield return RcWait(0.45f);

        // A null modifier sends an unchanged frontal hit into the raised shield; the token is read
        // 0.2 s later.
        bool interceptBlocked = RcHitFront(p, foe, null);
        yield return RcWait(0.2f);

        bool interceptToken = shield.Field("interceptReady").GetValue<bool>();
        RcBtn("Block", false);
        yield return RcWait(0.35f);

        float interceptFrom = foe.GetHealth();
        // With the token set and block released, the next primary attack should be the one stored
        // as interceptAttack.
        bool interceptStarted = p.StartAttack(null, false);
        bool interceptArmed = p.m_currentAttack != null && shield.Field("interceptAttack").GetValue<Attack>() == p.m_currentAttack;
        yield return RcWait(ArenaFlat);

        Line(string.Format("  t926 Intercept (MasteryOnehand1): block landed {0}, token after the block {1}, next primary started {2} and armed {3}, greydwarf {4:0} -> {5:0} (expected True, True, True, True, hurt - {6:0}% of that hit is shield blunt)",
            B(interceptBlocked), B(interceptToken), B(interceptStarted), B(interceptArmed), interceptFrom, foe.GetHealth(), Tunables.Of("intercept.share") * 100f));
        yield return RcAttackEnd(p, 3f);

        Gone(new List<Character> { foe });
        Clear(p);
        Rows(new[] { new Mod(Stat.MasteryTower1, 1f, false) });
        ItemDrop.ItemData tower = RcEquip(p, "ShieldWoodTower");
        RcEquip(p, "SwordIron");
        yield return RcWait(0.5f);

        dir = RcOpen(p, 8f);
        Character wall = RcSpawn("Greydwarf", p.transform.position + dir * 2f, -dir);
        spawned.Add(wall);
        yield return RcWait(ArenaFlat);

        Tough(new List<Character> { wall });
        Calm(new List<Character> { wall });
        yield return RcAimAt(p, wall.GetCenterPoint());

        RcBtn("Block", true);
        yield return RcWait(0.45f);

        bool gapBlocked = RcHitFront(p, wall, null);
        yield return RcWait(0.2f);

        bool gapToken = shield.Field("gapReady").GetValue<bool>();
        RcBtn("Block", false);
        yield return RcWait(0.35f);

        // The AI is turned off and any stagger is waited out, up to 3 s in 0.1 s steps, so the
        // greydwarf stays where it is put next.
        MonsterAI ai = wall.GetComponent<MonsterAI>();
        if (ai != null)
            ai.enabled = false;
        for (float t = 0f; t < 3f && wall.IsStaggering(); t += 0.1f)
            yield return RcWait(0.1f);
        RcPut(wall, p.transform.position + dir * 1.8f);
        // Clears leftover knockback from the block so it does not count toward the movement
        // measured below.
        Traverse.Create(wall).Field("m_pushForce").SetValue(Vector3.zero);
        yield return RcAimAt(p, wall.GetCenterPoint());

        // Reset so the log shows "no hit" if the gap attack never reports.
        ShieldOps.LastGap = "no hit";
        // The edge point lies ArenaFlat ahead of the player and 0.8 m to the left. Movement toward
        // it, rather than distance from the player, shows a pull.
        Vector3 edge = p.transform.position + p.transform.forward * ArenaFlat - p.transform.right * 0.8f;
        Vector3 wallFrom = wall.transform.position;
        Vector3 toEdge = RcFlat(edge - wallFrom).normalized;
        float gapFrom = wall.GetHealth();
        float fromYou = RcFlat(wall.transform.position - p.transform.position).magnitude;
        float fromEdge = RcFlat(wall.transform.position - edge).magnitude;
        bool gapStarted = p.StartAttack(null, true);
        bool gapArmed = p.m_currentAttack != null && shield.Field("gapAttack").GetValue<Attack>() == p.m_currentAttack;
        yield return RcWait(1.3f);

        // Recomputed from the player's current pose, because the swing may have moved or turned
        // the player.
        Vector3 edgeNow = p.transform.position + p.transform.forward * ArenaFlat - p.transform.right * 0.8f;
        float fromYouNow = RcFlat(wall.transform.position - p.transform.position).magnitude;
        float fromEdgeNow = RcFlat(wall.transform.position - edgeNow).magnitude;
        // Positive when the greydwarf moved toward the starting edge point, negative when it was
        // pushed away.
        float moved = Vector3.Dot(RcFlat(wall.transform.position - wallFrom), toEdge);
        Line(string.Format("  t926 Open a Breach (MasteryTower1): tower shield {0}, block landed {1}, token {2}, alternate started {3} and armed {4}, greydwarf hit {5} [{6}], moved {7:0.0} m toward the edge, from you {8:0.0} -> {9:0.0} m, from the shield edge {10:0.0} -> {11:0.0} m (expected True, True, True, True, True, pulled toward the edge, not pushed away)",
            B(ShieldOps.IsTower(tower)), B(gapBlocked), B(gapToken), B(gapStarted), B(gapArmed), B(wall.GetHealth() < gapFrom), ShieldOps.LastGap, moved, fromYou, fromYouNow, fromEdge, fromEdgeNow));
        yield return RcAttackEnd(p, 3f);

        Rows(new[] { new Mod(Stat.MasteryTower2, 1f, false) });
        yield return RcWait(0.3f);

        RcLook(p, dir);
        RcBtn("Block", true);
        yield return RcWait(0.45f);

        // Base bolt: ranged, unblockable, zero radius, 30 fire. Of the hits below, only this one
        // is expected to be blocked with the mastery.
        shots.bolt = h =>
        {
            h.m_ranged = true;
            h.m_blockable = false;
            h.m_radius = 0f;
            h.m_damage = new HitData.DamageTypes { m_fire = 30f };
        };
        bool boltBlocked = RcHitFront(p, wall, shots.bolt);
        yield return RcWait(0.3f);

        bool areaBlocked = RcHitFront(p, wall, shots.ptd);
        yield return RcWait(0.3f);

        bool arrowBlocked = RcHitFront(p, wall, shots.pte);
        // With no rows, the same bolt is fired again to show that blocking it depends on
        // MasteryTower2.
        Rows(Array.Empty<Mod>());
        yield return RcWait(0.4f);

        bool bare = RcHitFront(p, wall, shots.bolt);
        RcBtn("Block", false);
        Line("  t926 Sealed Wall (MasteryTower2): direct fire projectile blocked " + B(boltBlocked) + ", fire area blocked " + B(areaBlocked) + ", unblockable physical projectile blocked " + B(arrowBlocked) + ", direct fire projectile without the mastery " + B(bare) + " (expected True, False, False, False)");
        Gone(new List<Character> { wall });
        Clear(p);
        RcEitr(p);
        // HeavyGrip is added because the fallback message expects it to keep the shield next to
        // the two-handed staff.
        Rows(new[] { new Mod(Stat.SpellBlockAnchor, 1f, false), new Mod(Stat.HeavyGrip, 1f, false) });
        yield return RcWait(0.3f);

        ItemDrop.ItemData staff = RcEquip(p, "StaffFireball");
        RcEquip(p, "ShieldBronzeBuckler");
        yield return RcWait(0.6f);

        string held = string.Format("staff {0}, in hand right {1}, left {2}",
            staff?.m_shared.m_itemType,
            p.m_rightItem?.m_dropPrefab?.name ?? "-",
            p.m_leftItem?.m_dropPrefab?.name ?? "-");
        // The cast runs only if the staff is the current weapon and a shield is in the left hand;
        // otherwise one line reports what is held.
        if (staff != null && p.GetCurrentWeapon() == staff && ShieldOps.IsShield(p.m_leftItem))
        {
            dir = RcOpen(p, 20f);
            // Eitr cost before blocking, compared with the anchored cast's cost, which is expected
            // to differ by the anchor.eitr factor.
            float eitr = staff.m_shared.m_attack.GetAttackEitr(p, staff);
            RcBtn("Block", true);
            yield return RcWait(0.45f);

            bool blockingBefore = p.IsBlocking();
            bool castStarted = p.StartAttack(null, false);
            Attack cast = p.m_currentAttack;
            bool anchored = cast != null && shield.Field("anchored").GetValue<Attack>() == cast;
            float anchoredEitr = cast != null ? cast.GetAttackEitr(p, staff) : 0f;
            yield return RcWait(0.15f);

            bool blockingDuring = p.IsBlocking();
            RcBtn("Block", false);
            Line(string.Format("  t926 Anchored Cast: {0}; blocking before {1}, cast started {2}, anchored {3}, blocking during the cast {4}, eitr {5:0.#} -> {6:0.#} (expected True, True, True, True, x{7:0.##})",
                held, B(blockingBefore), B(castStarted), B(anchored), B(blockingDuring), eitr, anchoredEitr, Tunables.Of("anchor.eitr")));
            yield return RcAttackEnd(p, 3f);
        }
        else
        {
            Line("  t926 Anchored Cast: " + held + " - the staff and the shield cannot be held together, so the cast cannot start with the shield up (expected Heavy Grip to keep the shield next to the two-handed staff)");
        }

        Clear(p);
        Rows(new[] { new Mod(Stat.MasteryHealing2, 1f, false) });
        RcEquip(p, "ShieldBronzeBuckler");
        RcEquip(p, "SwordIron");
        yield return RcWait(0.5f);

        dir = RcOpen(p, 8f);
        Character patient = RcSpawn("Greydwarf", p.transform.position + dir * 1.6f, -dir);
        spawned.Add(patient);
        yield return RcWait(ArenaFlat);

        Tough(new List<Character> { patient });
        Calm(new List<Character> { patient });
        yield return RcAimAt(p, patient.GetCenterPoint());

        RcBtn("Block", true);
        yield return RcWait(0.45f);

        bool medicBlocked = RcHitFront(p, patient, null);
        yield return RcWait(0.2f);

        // The medic token and attack live in ResourceOps, so separate Traverse reads are made on
        // that type.
        bool medicToken = Traverse.Create(typeof(ResourceOps)).Field("medicReady").GetValue<bool>();
        RcBtn("Block", false);
        yield return RcWait(0.35f);

        float medicFrom = patient.GetHealth();
        bool medicStarted = p.StartAttack(null, true);
        bool medicArmed = p.m_currentAttack != null && Traverse.Create(typeof(ResourceOps)).Field("medicAttack").GetValue<Attack>() == p.m_currentAttack;
        yield return RcWait(1.3f);

        Line(string.Format("  t926 Battle Medic (MasteryHealing2): block landed {0}, token {1}, shield alternate started {2} and armed {3}, enemy in the swing {4:0} -> {5:0} (expected True, True, True, True, unchanged - the swing hurts nothing; the heal goes to other players in a {6:0} m cone, which needs a second player and is not checked)",
            B(medicBlocked), B(medicToken), B(medicStarted), B(medicArmed), medicFrom, patient.GetHealth(), Tunables.Of("medic.range")));
        yield return RcAttackEnd(p, 3f);

        Line("  t926 SKIP Team Springboard (MasteryLink3): a linked second player has to strike your raised shield - needs two players");
        // Removes the creatures gathered in spawned over the whole test.
        Gone(spawned);
        yield return RcWait(0.5f);
    }
}
