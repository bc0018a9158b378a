/*
 * Runs the shield-mastery checks one after another in a single coroutine: charge, knockback with
 * and without carry push, bash, intercept, breach, sealed wall, anchored cast and battle medic.
 * Each section sets its mastery rows with Rows, equips gear, opens room with RcOpen, spawns
 * greydwarfs made tough and calm, then holds block and starts attacks. Harmony's Traverse reads
 * static fields of ShieldOps and ResourceOps by name, so each check can see whether the attack
 * just started is the one those classes armed. Every result goes out through Line, with measured
 * values first and expected values (many computed from Tunables) in brackets. The held list
 * gathers every spawn so the last step can remove them all.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        // Shield masteries, t926
        static IEnumerator RcShields(Player p)
        {
            // Clear and RcRelease run before anything is equipped or spawned, so each run starts
            // from the same player state.
            Clear(p); RcRelease();
            // Every spawned character is added here as well as to its section's own list, so the
            // final Gone(held) also covers characters a section never removed.
            var held = new System.Collections.Generic.List<Character>();
            // A Traverse over the ShieldOps type reads its static fields such as bashAttack,
            // interceptReady, gapReady and anchored, which are later compared by reference with
            // p.m_currentAttack.
            var shield = Traverse.Create(typeof(ShieldOps));

            // Shield charge (MasteryBlock1): hold block and walk into a line of greydwarfs
            Rows(new Mod(Stat.MasteryBlock1, 1f));
            // The buckler reference is kept because later expected values for push and bash damage
            // are derived from RcPower(buckler).
            ItemDrop.ItemData buckler = RcEquip(p, "ShieldBronzeBuckler"); RcEquip(p, "SwordIron");
            yield return RcWait(0.4f);
            Vector3 dir = RcOpen(p, 24f);
            var greys = new System.Collections.Generic.List<Character>();
            // Four greydwarfs stand 2.5 m apart, from 4 m to 11.5 m along the aim, inside the 24 m
            // that RcOpen was asked for.
            foreach (float dist in new[] { 4f, 6.5f, 9f, 11.5f })
            {
                Character g = RcSpawn("Greydwarf", p.transform.position + dir * dist, -dir);
                // A failed spawn is skipped, so the arrays below are sized from greys.Count and
                // may hold fewer than four entries.
                if (g != null) { greys.Add(g); held.Add(g); }
            }
            yield return RcWait(ArenaFlat);
            Tough(greys); Calm(greys);
            RcLook(p, dir);
            Vector3 step0 = p.transform.position;
            // Rammed is treated as a running counter, so the report shows only the increase seen
            // during this section.
            int wasRammed = ShieldOps.Rammed;

            // walk for 1.6 s so the charge has to keep going, then turn 90 degrees to the side for another 0.5 s
            List<float> was = greys.Select(g => g.GetHealth()).ToList();
            // was holds each greydwarf's health from the previous physics step, and rehits counts
            // the steps where it fell by more than 0.5. For example, 100 to 80 counts once, while
            // 80 to 79.8 does not.
            int[] rehits = new int[greys.Count];
            // TestHold, m_blocking and the Block button are set together here and cleared together
            // after the turn.
            ShieldOps.TestHold = true; p.m_blocking = true; RcBtn("Block", true);
            bool charging = false; float walked = 0f;
            while (walked < 1.6f)
            {
                // Stamina is topped up every physics step so that an empty stamina bar does not
                // end the charge early.
                p.AddStamina(5f);
                for (int i = 0; i < greys.Count; i++)
                {
                    Character g = greys[i]; if (g == null) continue;
                    float now = g.GetHealth(); if (now < was[i] - 0.5f) rehits[i]++; was[i] = now;
                }
                // charging latches to true if ShieldOps.Charging was seen in any step of the
                // straight walk.
                if (ShieldOps.Charging) charging = true;
                yield return new WaitForFixedUpdate(); walked += Time.fixedDeltaTime;
            }
            // Only the flat displacement along the aim counts, so sideways drift does not inflate
            // the reported distance.
            float walkedMetres = Vector3.Dot(RcFlat(p.transform.position - step0), dir);
            // Rotating dir by 90 degrees about the vertical axis gives the heading to the right.
            // The measured turn is the angle between the forward vectors before and after 0.5 s,
            // which should be charge.turn times 0.5. For example, a limit of 120 degrees per
            // second gives about 60 degrees.
            Vector3 turned = Quaternion.Euler(0f, 90f, 0f) * dir;
            p.SetLookDir(turned, 0f);
            Vector3 headingFrom = RcFlat(p.transform.forward);
            walked = 0f;
            while (walked < 0.5f)
            {
                p.AddStamina(5f);
                for (int i = 0; i < greys.Count; i++)
                {
                    Character g = greys[i]; if (g == null) continue;
                    float now = g.GetHealth(); if (now < was[i] - 0.5f) rehits[i]++; was[i] = now;
                }
                yield return new WaitForFixedUpdate(); walked += Time.fixedDeltaTime;
            }
            Vector3 headingTo = RcFlat(p.transform.forward);
            ShieldOps.TestHold = false; RcBtn("Block", false); p.m_blocking = false;
            // After the shield is lowered, the test waits ArenaBumpsMax and then samples Charging,
            // which is expected to be false by then.
            yield return RcWait(ArenaBumpsMax);
            bool stillCharging = ShieldOps.Charging;
            yield return Shot("t926-charge", 0.1f);
            Line("  t926 shield charge: charging " + B(charging) + ", " + walkedMetres.ToString("0.0") + " m along the aim in 1.6 s, aimed 90\u00b0 right and turned " + Vector3.Angle(headingFrom, headingTo).ToString("0") + "\u00b0 in 0.5 s, hits per greydwarf in the path [" + string.Join(AgComma, rehits) + "], rammed +" + (ShieldOps.Rammed - wasRammed) + ", still charging after lowering the shield " + B(stillCharging) + " (expected True, several metres, about " + (Tunables.Of("charge.turn") * 0.5f).ToString("0") + "\u00b0 (turn limit " + Tunables.Of("charge.turn").ToString("0") + "\u00b0/s), 1 each for those reached (a re-hit is allowed after charge.rehit=" + Tunables.Of("charge.rehit").ToString("0.##") + " s if one stays in front), False)");
            Gone(greys); greys.Clear();
            yield return RcWait(0.5f);

            // How far a greydwarf is knocked: block-power push without, carry push with MasteryCarry2
            float[] block = new float[2]; string[] carried = new string[2];
            // Run 0 uses MasteryBlock1 alone and run 1 adds MasteryCarry2. The distance and text
            // for each run are stored at that run's index.
            for (int run = 0; run < 2; run++)
            {
                Rows(run == 0 ? new Mod[] { new Mod(Stat.MasteryBlock1, 1f) }
                              : new Mod[] { new Mod(Stat.MasteryBlock1, 1f), new Mod(Stat.MasteryCarry2, 1f) });
                dir = RcOpen(p, 16f);
                Character grey = RcSpawn("Greydwarf", p.transform.position + dir * 2.2f, -dir);
                held.Add(grey);
                yield return RcWait(ArenaFlat);
                Tough(new System.Collections.Generic.List<Character> { grey });
                Calm(new System.Collections.Generic.List<Character> { grey });
                // The greydwarf is put back at 2.2 m after the ArenaFlat wait, because it may have
                // moved while settling.
                RcPut(grey, p.transform.position + dir * 2.2f);
                RcLook(p, dir);
                yield return new WaitForFixedUpdate(); // let the placement settle so nothing is added to the distance
                int hits = ShieldOps.Rammed;
                float rammedAt = -1f; float force = 0f; Vector3 from = grey.transform.position;
                ShieldOps.TestHold = true; p.m_blocking = true; RcBtn("Block", true);
                float over = 0f;
                // Block is held until the first ram raises Rammed, or for at most ArenaFlat
                // seconds.
                while (over < ArenaFlat && ShieldOps.Rammed == hits)
                {
                    p.AddStamina(5f);
                    yield return new WaitForFixedUpdate(); over += Time.fixedDeltaTime;
                }
                ShieldOps.TestHold = false; RcBtn("Block", false);
                p.m_blocking = false;
                // On a ram, the starting point is reset to the greydwarf's position at that
                // moment, so the distance measures only the knockback. Without a ram it keeps the
                // position from before the block.
                if (ShieldOps.Rammed > hits) { rammedAt = Time.time; from = grey.transform.position; }
                over = 0f;
                // For LumShare seconds, the largest m_pushForce magnitude is sampled every physics
                // step and reported as the push speed.
                while (over < LumShare)
                {
                    force = Mathf.Max(force, grey.m_pushForce.magnitude);
                    yield return new WaitForFixedUpdate(); over += Time.fixedDeltaTime;
                }
                block[run] = RcFlat(grey.transform.position - from).magnitude;
                carried[run] = (rammedAt >= 0f ? "rammed" : "NOT rammed") + ", push speed " + force.ToString("0.0") + " m/s, mass " + (grey.m_body != null ? grey.m_body.mass.ToString("0") : "-");
                Gone(new System.Collections.Generic.List<Character> { grey });
                yield return RcWait(0.4f);
            }
            // The expected pushes are block power times charge.push, and max carry weight times
            // charge.carry-push. For example, a carry of 300 with a factor of 0.2 gives 60. The
            // second run should knock farther when that value is the larger one.
            float shieldPush = RcPower(buckler) * Tunables.Of("charge.push");
            float carryPush = p.GetMaxCarryWeight() * Tunables.Of("charge.carry-push");
            Line("  t926 Weight behind the Shield: greydwarf knocked " + block[0].ToString("0.0") + " m with block-power push " + shieldPush.ToString("0") + " vs " + block[1].ToString("0.0") + " m with carry push " + carryPush.ToString("0")
                + " (max carry " + p.GetMaxCarryWeight().ToString("0") + "); without: " + carried[0] + "; with: " + carried[1]
                + " (expected the push follows carry weight with the mastery: farther when " + carryPush.ToString("0") + " > " + shieldPush.ToString("0") + ")");

            // Shield instead of Blade (MasteryBlock2): the alternate attack is a shield bash
            Rows(new Mod[] { new Mod(Stat.MasteryBlock2, 1f) });
            yield return RcWait(ArenaBumpsMax);
            dir = RcOpen(p, 8f);
            Character intGrey = RcSpawn("Greydwarf", p.transform.position + dir * 1.6f, -dir);
            held.Add(intGrey);
            yield return RcWait(ArenaFlat);
            Tough(new System.Collections.Generic.List<Character> { intGrey });
            Calm(new System.Collections.Generic.List<Character> { intGrey });
            yield return RcAimAt(p, intGrey.GetCenterPoint());
            float bashedFrom = intGrey.GetHealth();
            // The second argument true starts the alternate attack, and isBash compares it by
            // reference with ShieldOps' bashAttack.
            bool bashed = p.StartAttack(null, true);
            Attack bash = p.m_currentAttack;
            bool isBash = bash != null && shield.Field("bashAttack").GetValue<Attack>() == bash;
            // The buckler's damage is read right after the bash starts. Its expected blunt value
            // is max(1, power × bash.damage), so a power of 10 and a factor of 0.5 give 5.
            HitData.DamageTypes bashDamage = buckler.GetDamage();
            yield return RcWait(1.3f);
            Line("  t926 Shield instead of Blade: alternate started " + B(bashed) + ", is a shield bash " + B(isBash) + ", reach " + (bash != null ? bash.m_attackRange : 0f).ToString("0.0") + " m, shield damage during it blunt " + bashDamage.m_blunt.ToString("0") + " slash " + bashDamage.m_slash.ToString("0") + ", greydwarf " + bashedFrom.ToString("0") + " -> " + intGrey.GetHealth().ToString("0")
                + " (expected True, True, <= 2.0 m, blunt " + Mathf.Max(1f, RcPower(buckler) * Tunables.Of("bash.damage")).ToString("0") + " = block power x bash.damage, slash 0, hurt)");
            yield return RcAttackEnd(p, 3f);

            // Intercept (MasteryOnehand1): block, and the next light hit started right after is armed
            Rows(new Mod(Stat.MasteryOnehand1, 1f));
            yield return RcWait(ArenaBumpsMax);
            // The greydwarf from the bash check is reused and put back 1.6 m along the same
            // direction.
            RcPut(intGrey, p.transform.position + dir * 1.6f);
            yield return RcAimAt(p, intGrey.GetCenterPoint());
            RcBtn("Block", true);
            yield return RcWait(0.45f);
            // The front hit lands after 0.45 s of holding block. The intercept token is read 0.2 s
            // later, while block is still held and before the primary attack starts.
            bool blockLanded = RcHitFront(p, intGrey);
            yield return RcWait(0.2f);
            bool wasReady = shield.Field("interceptReady").GetValue<bool>();
            RcBtn("Block", false);
            yield return RcWait(0.35f);
            float before = intGrey.GetHealth();
            bool attacked = p.StartAttack(null, false);
            // The attack counts as armed only if ShieldOps' interceptAttack holds the very attack
            // that StartAttack just began.
            bool armed = p.m_currentAttack != null && shield.Field("interceptAttack").GetValue<Attack>() == p.m_currentAttack;
            yield return RcWait(ArenaFlat);
            Line("  t926 Intercept (MasteryOnehand1): block landed " + B(blockLanded) + ", token after the block " + B(wasReady) + ", next primary started " + B(attacked) + " and armed " + B(armed) + ", greydwarf " + before.ToString("0") + " -> " + intGrey.GetHealth().ToString("0")
                + " (expected True, True, True, True, hurt - " + (Tunables.Of("intercept.share") * 100f).ToString("0") + "% of that hit is shield blunt)");
            yield return RcAttackEnd(p, 3f);
            Gone(new System.Collections.Generic.List<Character> { intGrey });
            // The player is cleared before the tower shield is equipped for the breach check.
            Clear(p);

            // Open a Breach (MasteryTower1): with a tower shield, the alternate after a block pulls the enemy toward the shield edge
            Rows(new Mod(Stat.MasteryTower1, 1f));
            ItemDrop.ItemData tower = RcEquip(p, "ShieldWoodTower"); RcEquip(p, "SwordIron");
            yield return RcWait(0.5f);
            dir = RcOpen(p, 8f);
            Character wall = RcSpawn("Greydwarf", p.transform.position + dir * 2f, -dir);
            held.Add(wall);
            yield return RcWait(ArenaFlat);
            Tough(new System.Collections.Generic.List<Character> { wall });
            Calm(new System.Collections.Generic.List<Character> { wall });
            yield return RcAimAt(p, wall.GetCenterPoint());
            RcBtn("Block", true);
            yield return RcWait(0.45f);
            bool towerLanded = RcHitFront(p, wall);
            yield return RcWait(0.2f);
            bool gapReady = shield.Field("gapReady").GetValue<bool>();
            RcBtn("Block", false);
            yield return RcWait(0.35f);
            MonsterAI ai = wall.GetComponent<MonsterAI>();
            // With its MonsterAI disabled, the greydwarf cannot walk on its own. The loop then
            // waits in 0.1 s steps, up to 3 s, for the stagger from the block to end.
            if (ai != null) ai.enabled = false;
            float staggered = 0f;
            while (staggered < 3f && wall.IsStaggering())
            {
                yield return RcWait(0.1f); staggered += 0.1f;
            }
            // After being placed at 1.8 m, the greydwarf's leftover push force is zeroed so
            // knockback from the block does not add to the measured pull.
            RcPut(wall, p.transform.position + dir * 1.8f);
            Traverse.Create(wall).Field("m_pushForce").SetValue(Vector3.zero);
            yield return RcAimAt(p, wall.GetCenterPoint());
            // LastGap is seeded with "no hit", so the report shows that text unless something
            // overwrites it during the alternate.
            ShieldOps.LastGap = "no hit";
            // The edge point lies ArenaFlat metres ahead of the player and 0.8 m to the player's
            // left.
            Vector3 edge = p.transform.position + p.transform.forward * ArenaFlat - p.transform.right * 0.8f;
            Vector3 wallFrom = wall.transform.position;
            Vector3 toEdge = RcFlat(edge - wallFrom).normalized;
            float wallHealth = wall.GetHealth();
            float fromYou = RcFlat(wall.transform.position - p.transform.position).magnitude;
            float fromEdge = RcFlat(wall.transform.position - edge).magnitude;
            bool opened = p.StartAttack(null, true);
            bool gapArmed = p.m_currentAttack != null && shield.Field("gapAttack").GetValue<Attack>() == p.m_currentAttack;
            yield return RcWait(1.3f);
            // The edge is recomputed after the swing because the player may have turned during the
            // attack.
            Vector3 edgeNow = p.transform.position + p.transform.forward * ArenaFlat - p.transform.right * 0.8f;
            float fromYouNow = RcFlat(wall.transform.position - p.transform.position).magnitude;
            float fromEdgeNow = RcFlat(wall.transform.position - edgeNow).magnitude;
            // The displacement is projected onto the original direction to the edge, so a positive
            // value means pulled toward the edge and a negative one means pushed away.
            float moved = Vector3.Dot(RcFlat(wall.transform.position - wallFrom), toEdge);
            Line("  t926 Open a Breach (MasteryTower1): tower shield " + B(ShieldOps.IsTower(tower)) + ", block landed " + B(towerLanded) + ", token " + B(gapReady) + ", alternate started " + B(opened) + " and armed " + B(gapArmed) + ", greydwarf hit " + B(wall.GetHealth() < wallHealth) + " [" + ShieldOps.LastGap + "], moved " + moved.ToString("0.0") + " m toward the edge, from you " + fromYou.ToString("0.0") + " -> " + fromYouNow.ToString("0.0") + " m, from the shield edge " + fromEdge.ToString("0.0") + " -> " + fromEdgeNow.ToString("0.0")
                + " m (expected True, True, True, True, True, pulled toward the edge, not pushed away)");
            yield return RcAttackEnd(p, 3f);

            // Sealed Wall (MasteryTower2): the raised tower shield also stops a direct fire projectile
            Rows(new Mod(Stat.MasteryTower2, 1f));
            yield return RcWait(ArenaBumpsMax);
            RcLook(p, dir);
            RcBtn("Block", true);
            yield return RcWait(0.45f);
            // bolt builds a ranged, unblockable, zero-radius hit of 30 fire. The next cases change
            // one thing each: radius 3, pierce instead of fire, and no mastery. Only the first is
            // expected to be blocked.
            Action<HitData> bolt = h =>
            {
                h.m_ranged = true;
                h.m_blockable = false;
                h.m_radius = 0f;
                h.m_damage = new HitData.DamageTypes { m_fire = 30f };
            };
            bool fireBlocked = RcHitFront(p, wall, bolt);
            yield return RcWait(ArenaBumpsMax);
            bool areaBlocked = RcHitFront(p, wall, h => { bolt(h); h.m_radius = 3f; });
            yield return RcWait(ArenaBumpsMax);
            bool arrowBlocked = RcHitFront(p, wall, h => { bolt(h); h.m_damage = new HitData.DamageTypes { m_pierce = 30f }; });
            // Rows with no arguments drops the mastery for the control case, while the block
            // button stays held.
            Rows();
            yield return RcWait(0.4f);
            bool bareBlocked = RcHitFront(p, wall, bolt);
            RcBtn("Block", false);
            Line("  t926 Sealed Wall (MasteryTower2): direct fire projectile blocked " + B(fireBlocked) + ", fire area blocked " + B(areaBlocked) + ", unblockable physical projectile blocked " + B(arrowBlocked) + ", direct fire projectile without the mastery " + B(bareBlocked) + " (expected True, False, False, False)");
            Gone(new System.Collections.Generic.List<Character> { wall });
            Clear(p);
            // Eitr is prepared with RcEitr before the staff is used for the cast.
            RcEitr(p);

            // Anchored Cast: with Heavy Grip the shield stays next to the staff, and a cast started with the shield up keeps the block
            Rows(new Mod(Stat.SpellBlockAnchor, 1f), new Mod(Stat.HeavyGrip, 1f));
            yield return RcWait(ArenaBumpsMax);
            ItemDrop.ItemData staff = RcEquip(p, "StaffFireball"); RcEquip(p, "ShieldBronzeBuckler");
            yield return RcWait(0.6f);
            string hands = "staff " + staff?.m_shared.m_itemType + ", in hand right " + (p.m_rightItem?.m_dropPrefab?.name ?? "-") + ", left " + (p.m_leftItem?.m_dropPrefab?.name ?? "-");
            // If the staff is not the current weapon or the left hand does not hold a shield, the
            // section only reports the hands and skips the cast checks.
            if (staff == null || p.GetCurrentWeapon() != staff || !ShieldOps.IsShield(p.m_leftItem))
            {
                Line("  t926 Anchored Cast: " + hands + " - the staff and the shield cannot be held together, so the cast cannot start with the shield up (expected Heavy Grip to keep the shield next to the two-handed staff)");
            }
            else
            {
                dir = RcOpen(p, 20f);
                // The staff's base eitr cost is taken before the cast, and the started attack's
                // cost during it. Their ratio should be anchor.eitr, so 20 at 0.5 gives 10.
                float eitr = staff.m_shared.m_attack.GetAttackEitr(p, staff);
                RcBtn("Block", true);
                yield return RcWait(0.45f);
                bool blockingBefore = p.IsBlocking();
                bool cast = p.StartAttack(null, false);
                Attack casting = p.m_currentAttack;
                bool anchored = casting != null && shield.Field("anchored").GetValue<Attack>() == casting;
                float eitrDuring = casting != null ? casting.GetAttackEitr(p, staff) : 0f;
                yield return RcWait(0.15f);
                // Blocking is sampled 0.15 s into the cast, while the Block button is still held.
                bool blockingDuring = p.IsBlocking();
                RcBtn("Block", false);
                Line("  t926 Anchored Cast: " + hands + "; blocking before " + B(blockingBefore) + ", cast started " + B(cast) + ", anchored " + B(anchored) + ", blocking during the cast " + B(blockingDuring) + ", eitr " + eitr.ToString("0.#") + " -> " + eitrDuring.ToString("0.#")
                    + " (expected True, True, True, True, x" + Tunables.Of("anchor.eitr").ToString("0.##") + ")");
                yield return RcAttackEnd(p, 3f);
            }

            // Battle Medic (MasteryHealing2): after a block the shield alternate heals allies instead of hurting
            Clear(p);
            Rows(new Mod(Stat.MasteryHealing2, 1f));
            RcEquip(p, "ShieldBronzeBuckler"); RcEquip(p, "SwordIron");
            yield return RcWait(0.5f);
            dir = RcOpen(p, 8f);
            Character patient = RcSpawn("Greydwarf", p.transform.position + dir * 1.6f, -dir);
            held.Add(patient);
            yield return RcWait(ArenaFlat);
            Tough(new System.Collections.Generic.List<Character> { patient });
            Calm(new System.Collections.Generic.List<Character> { patient });
            yield return RcAimAt(p, patient.GetCenterPoint());
            RcBtn("Block", true);
            yield return RcWait(0.45f);
            bool medicLanded = RcHitFront(p, patient);
            yield return RcWait(0.2f);
            // The medic token and attack are read from ResourceOps rather than ShieldOps.
            bool medicReady = Traverse.Create(typeof(ResourceOps)).Field("medicReady").GetValue<bool>();
            RcBtn("Block", false);
            yield return RcWait(0.35f);
            float patientHealth = patient.GetHealth();
            bool mended = p.StartAttack(null, true);
            // The swing counts as armed only if ResourceOps' medicAttack is the attack just
            // started. The greydwarf's health is expected to stay unchanged.
            bool medicArmed = p.m_currentAttack != null && Traverse.Create(typeof(ResourceOps)).Field("medicAttack").GetValue<Attack>() == p.m_currentAttack;
            yield return RcWait(1.3f);
            Line("  t926 Battle Medic (MasteryHealing2): block landed " + B(medicLanded) + ", token " + B(medicReady) + ", shield alternate started " + B(mended) + " and armed " + B(medicArmed) + ", enemy in the swing " + patientHealth.ToString("0") + " -> " + patient.GetHealth().ToString("0")
                + " (expected True, True, True, True, unchanged - the swing hurts nothing; the heal goes to other players in a " + Tunables.Of("medic.range").ToString("0") + " m cone, which needs a second player and is not checked)");
            yield return RcAttackEnd(p, 3f);

            Line("  t926 SKIP Team Springboard (MasteryLink3): a linked second player has to strike your raised shield - needs two players");
            // Gone(held) receives every character spawned in this run, including ones that earlier
            // sections already passed to Gone.
            Gone(held);
            yield return RcWait(0.5f);
        }
    }
}
