/*
 * Runs a scripted coroutine that puts the player in an arena and works through each technique gem
 * in turn. For each one it sets a single-gem board, wields the matching item and places dummy foes
 * at set distances. It then drives attacks, blocks and holds frame by frame, comparing the
 * techniques' static counters before and after each action. The player controller is switched off
 * inside a try, so that only the script steers input. The finally block turns it back on, clears
 * hold flags, foes, dev affixes and solid created objects, and restores the saved gem board. The
 * failure tally and error text are printed last.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using PassiveTree.Gems;
using UnityEngine;

namespace PassiveTree {
    public static partial class SelfTest {
        /// <summary>
        /// A coroutine, so every yield hands control back to the caller for a frame or more.
        /// Sections share the facing, home point and claws set near the top, so they must run in
        /// this order.
        /// </summary>
        private static IEnumerator Hands1121Step(Player p) {
            // acBad is reset here so the summary on the last line counts only this step's
            // failures. ErrStart is paired with ErrStop in that same summary line.
            ErrStart(); acBad = 0; Clear(p);
            // Adds a 500 flat max-stamina row, so the repeated AddStamina(500) refills below have
            // room to fill before each attack.
            Rows(new Mod(Stat.MaxStaminaFlat, 500f));
            p.SetGodMode(true);
            yield return ToArena(p);
            // The gem board is captured before any MbSet replaces it. The finally block parses it
            // back, or installs a fresh board when this is null.
            var cleanBoard = PassiveTree.Gems.GemPlayer.Raw;
            List<Character> foes = new List<Character>();

            // The controller is disabled so live input cannot fight the scripted StartAttack calls
            // and the m_blocking writes. It is re-enabled only in finally.
            var pc = p.GetComponent<PlayerController>();
            try {
                if (pc != null) pc.enabled = false;
                // This fallback is always overwritten, because the loop's first heading beats the
                // starting best of -1.
                Vector3 fwd = ArenaFwd();
                {
                    // Face the clearest way: a raycast over 16 headings from the player's middle.
                    float best = -1;
                    // Sixteen steps of 22.5 degrees cover the full circle around ArenaFwd.
                    for (int i = 0; i < 16; i++) {
                        Vector3 h = Quaternion.AngleAxis(22.5f * i, Vector3.up) * ArenaFwd();
                        // Free distance is capped at the 14 m ray length. A heading with no hit
                        // scores 14; hits at 9 m and 6 m on the two rays score 6, the nearer one.
                        float dist = 14f;
                        // Casting at two heights catches both chest-high and low obstacles on the
                        // same heading.
                        foreach (float up in new[] { 1.5f, 0.5f }) {
                            if (Physics.Raycast(p.transform.position + Vector3.up * up, h, out var hit, 14f, RecallThrow.Solids))
                                dist = Mathf.Min(dist, hit.distance);
                        }
                        // The strict comparison keeps the earliest of equally clear headings. With
                        // everything open, heading 0 (ArenaFwd itself) wins.
                        if (dist > best) { best = dist; fwd = h; }
                    }
                    ArenaFace(fwd);
                    Line($"  facing the clearest way: {best:0.#} m free");
                }
                // Saved so that later sections can Move the player back to this same spot.
                var home = p.transform.position;

                // --- Storm Flurry: the punches, the bolt ---
                yield return MbSet(MbBoard("tech-storm-flurry", 1));
                // The claws are kept in a local because Final Palm wields them again after they
                // are unequipped.
                var claws = Give(p, "FistFenrirClaw");
                yield return Wield(p, claws, 4f);
                // Refresh runs after both the board and the wielded item change, so the attack
                // checks below read the rebuilt attacks.
                AltAttacks.Refresh();
                yield return W(0.2f);
                {
                    var a = claws.m_shared.m_attack;
                    // Passes only if the primary attack is Storm Flurry's at a 1.0 multiplier and
                    // the secondary attack was not produced by AltAttacks.
                    Ac(StormFlurry.Is(a) && Mathf.Abs(a.m_damageMultiplier - 1f) < 0.01f && AltAttacks.MadeBy(claws.m_shared.m_secondaryAttack) == null,
                        $"Storm Flurry: the claws' punches are the skill's (×{a?.m_damageMultiplier:0.##}), the kick is their own");
                    int every = StormFlurry.Every();
                    // Expects 3, which the message describes as 4 minus the gem's own row.
                    Ac(every == 3, $"a bolt every {every} punches (4 - the gem's own row)");
                    ArenaFace(fwd);
                    // Two dummies are placed ahead at 1.7 m and 2.6 m; the bolt check below
                    // expects at least 2 struck.
                    ArenaBand(fwd, 1.7f, 0f);
                    ArenaBand(fwd, 2.6f, LumShare);
                    yield return W(0.5f);
                    // Health is snapshotted so the damage dealt can be printed per foe after the
                    // bolt.
                    var hp = foes.Select(f => f.GetHealth()).ToArray();
                    // Baselines for the counters, which must rise by exactly one bolt and `every`
                    // punches.
                    int b0 = StormFlurry.Bolts, p0 = StormFlurry.Punches;
                    bool statusSeen = false;

                    float tWait = Time.time;
                    // Punches chain until a bolt fires. Each frame refills stamina and restarts
                    // the attack once the previous one ends, and the 8 s cap keeps a missing bolt
                    // from looping forever.
                    while (StormFlurry.Bolts == b0 && Time.time - tWait < 8f) {
                        p.AddStamina(500); if (!p.InAttack()) p.StartAttack(null, false);
                        // The status effect is looked up by the stable hash of its name and is
                        // sampled every frame, because it only needs to appear once between bolts.
                        if (!statusSeen && p.GetSEMan().GetStatusEffect("PassiveTree_StormFlurry".GetStableHashCode()) != null) statusSeen = true;
                        yield return null;
                    }
                    yield return Shot("skill-storm-flurry", 0.12f);
                    yield return W(0.5f);
                    // With every = 3, the bolt count must rise by exactly 1 while the punch count
                    // rises by exactly 3.
                    Ac(StormFlurry.Bolts == b0 + 1 && StormFlurry.Punches - p0 == every,
                        $"the {every}th punch called the bolt ({StormFlurry.Punches - p0} punches)");
                    Ac(StormFlurry.LastStruck >= 2, $"the bolt struck {StormFlurry.LastStruck} of 2 within {StormFlurry.Radius():0.#} m; damage " + string.Join(AgComma, foes.Select((f, i) => (hp[i] - f.GetHealth()).ToString("0"))));
                    Ac(statusSeen, "the punch count stood on the status strip between bolts");
                    // WaveFx.Shown is indexed by the kind enum cast to int.
                    Ac(WaveFx.Shown[(int)WaveFx.Kind.GemStormFlurry] > 0, "the storm bolt's look was shown");
                }
                yield return MbLevelAndOwn("tech-storm-flurry",
                    new[] { Subject.Fists, Subject.PrimaryAttack }, new[] { Subject.Fists, Subject.AltAttack }, Stat.AreaPct, Subject.Strike);
                // Unequipping the claws leaves the player bare-handed for the unarmed check that
                // follows.
                p.UnequipItem(claws, true);
                yield return W(ArenaBumpsMax);

                // --- Storm Flurry, bare: the same punches ---
                AltAttacks.Refresh();
                yield return W(0.1f);
                {
                    // m_unarmedWeapon can be null. That case yields a null fist, which fails the
                    // check instead of throwing.
                    var fist = p.m_unarmedWeapon != null ? p.m_unarmedWeapon.m_itemData : null;
                    Ac(fist != null && StormFlurry.Is(fist.m_shared.m_attack), "bare hands punch with Storm Flurry too");
                }

                // --- Final Palm: the slow straight ---
                ArenaClearFoes();
                yield return MbSet(MbBoard("tech-final-palm", 1));
                yield return Wield(p, claws, 4f);
                AltAttacks.Refresh();
                yield return W(0.2f);
                {
                    var alt = claws.m_shared.m_secondaryAttack;
                    // Checks the secondary attack's animation, that its multiplier lies within
                    // LumClipMax of LumShare, and that its animation speed is 0.75.
                    Ac(FinalPalm.Is(alt) && alt.m_attackAnimation == "unarmed_attack1" && Mathf.Abs(alt.m_damageMultiplier - LumShare) < LumClipMax && Mathf.Abs(AltAttacks.AnimSpeedOf(alt) - 0.75f) < 0.01f,
                        $"Final Palm: the claws' alternative attack is the slow straight ({alt?.m_attackAnimation}, ×{alt?.m_damageMultiplier:0.##}, pace ×{AltAttacks.AnimSpeedOf(alt):0.##})");
                    // Reads the Execute stat for the fists' alternative attack. The expected 0.20
                    // is 0.15 base plus the gem's 0.05.
                    float ex = Progress.Current.Stats.Get(Stat.Execute, Sc(new[] { Subject.Fists, Subject.AltAttack }));
                    Ac(Mathf.Abs(ex - 0.20f) < 0.01f, $"execute threshold of the palm: {ex:P0} (15% + the gem's own 5%)");
                }
                {
                    ArenaFace(fwd);
                    var foe = ArenaBand(fwd, 1.6f, 0f);
                    yield return W(0.5f);
                    // Setting the foe to 12% of max health puts it under the 20% execute threshold
                    // just checked.
                    foe.SetHealth(foe.GetMaxHealth() * 0.12f);
                    int r0 = FinalPalm.Refunds, x0 = HitVerdicts.Executions;
                    // After the refill, 40 stamina is spent so that any stamina given back after
                    // the execution is not lost at the cap.
                    p.AddStamina(500); p.UseStamina(40);
                    // The true argument starts the secondary attack, which is where Final Palm
                    // lives.
                    p.StartAttack(null, true);
                    // Stops as soon as the execution counter rises or the foe is gone or dead,
                    // with a 3 s cap. The null test covers a destroyed foe.
                    yield return MeleeBUntil(() => HitVerdicts.Executions > x0 || foe == null || foe.IsDead(), 3f);
                    Snap("skill-final-palm");
                    yield return W(0.5f);
                    Ac(HitVerdicts.Executions > x0 && (foe == null || foe.IsDead() || foe.GetHealth() <= 0f), "the palm executed the enemy at 12% health");
                    // Exactly one refund with a positive amount must follow the single execution.
                    Ac(FinalPalm.Refunds == r0 + 1 && FinalPalm.LastRefund > 0f, $"the execution gave the palm's stamina back ({FinalPalm.LastRefund:0.#})");
                }
                yield return MbLevelAndOwn("tech-final-palm",
                    new[] { Subject.Fists, Subject.AltAttack }, new[] { Subject.Fists, Subject.PrimaryAttack }, Stat.Execute);

                // --- Shield Wall: the block-held attack, the burst of a broken segment ---
                ArenaClearFoes();
                yield return MbSet(MbBoard("tech-shield-wall", 1));
                var sword = Give(p, "SwordIron");
                var shield = Give(p, "ShieldBronzeBuckler");
                yield return Wield(p, sword, 4f);
                // The shield is wielded after the sword, so both are held for the block-held
                // attack.
                yield return Wield(p, shield, 4f);
                AltAttacks.Refresh();
                yield return W(ArenaBumpsMax);
                {
                    // Both sword attacks must be untouched, since Shield Wall is expected to act
                    // through the block-held alternative attack.
                    Ac(AltAttacks.MadeBy(sword.m_shared.m_secondaryAttack) == null && AltAttacks.MadeBy(sword.m_shared.m_attack) == null,
                        "Shield Wall leaves the sword's attacks alone: it lives on the block-held alternative attack");
                }
                ArenaFace(fwd);
                // Returning to the saved home point keeps the wall's placement the same across
                // runs.
                Move(p, home);
                yield return W(0.2f);
                {
                    int s0 = ShieldWallSkill.Slams;
                    int w0 = CreatedOf(CreatedKind.EarthWall);
                    // Blocking is raised for one frame before the secondary attack starts and
                    // dropped right after, so the attack begins while block is held.
                    p.AddStamina(500); p.m_blocking = true;
                    yield return null;
                    p.StartAttack(null, true); p.m_blocking = false;
                    // Waits until at least Count() earth segments exist, capped at 2 s.
                    yield return MeleeBUntil(() => CreatedOf(CreatedKind.EarthWall) >= ShieldWallSkill.Count(), 2f);
                    yield return Shot("skill-shield-wall", ArenaBumpsMax);
                    int w1 = CreatedOf(CreatedKind.EarthWall);
                    // Expects one slam and 6 new segments: 5 plus the gem's own +1.
                    Ac(ShieldWallSkill.Slams == s0 + 1 && ShieldWallSkill.Count() == 6 && w1 - w0 == 6,
                        $"the slam raised {w1 - w0} earth segments ({ShieldWallSkill.Count()} wanted: 5 + the gem's own +1)");
                    // ToArray materialises the list first, so destroying objects does not happen
                    // while the query still walks CreatedTargets.All.
                    foreach (var c in CreatedTargets.All.Where(c => c != null && c.Kind == CreatedKind.EarthWall).ToArray())
                        ZNetScene.instance.Destroy(c.gameObject);
                    yield return W(1f);
                }
                {
                    // Held for 2.5 s: a single slam.
                    p.AddStamina(500);
                    int s0 = ShieldWallSkill.Slams, w0 = CreatedOf(CreatedKind.EarthWall);
                    float click = Time.time;
                    // Blocking is forced on every frame, and a new secondary attack is started
                    // whenever none is running. The check below still expects only one slam from
                    // the whole hold.
                    while (Time.time - click < 2.5f) {
                        p.m_blocking = true;
                        if (!p.InAttack()) p.StartAttack(null, true);
                        yield return null;
                    }
                    p.m_blocking = false;
                    yield return W(ArenaBumpsMax);
                    int w1 = CreatedOf(CreatedKind.EarthWall);
                    // The slam count must rise by one and every segment must still stand after the
                    // hold.
                    Ac(ShieldWallSkill.Slams == s0 + 1 && w1 - w0 == ShieldWallSkill.Count(),
                        $"the button held 2.5 s: {ShieldWallSkill.Slams - s0} slam (1), {w1 - w0} segments standing ({ShieldWallSkill.Count()})");
                    yield return W(0.4f);
                    // A fresh press after the release must give a second slam, making the total s0
                    // + 2.
                    p.AddStamina(500); p.m_blocking = true;
                    yield return null;
                    p.StartAttack(null, true); p.m_blocking = false;
                    yield return W(1f);
                    Ac(ShieldWallSkill.Slams == s0 + 2, $"released and pressed again: a second slam ({ShieldWallSkill.Slams - s0})");
                    foreach (var c in CreatedTargets.All.Where(c => c != null && c.Kind == CreatedKind.EarthWall).ToArray())
                        ZNetScene.instance.Destroy(c.gameObject);
                    yield return W(1f);
                }
                {
                    p.AddStamina(500);
                    ArenaFace(fwd);
                    Move(p, home);
                    yield return W(ArenaBumpsMax);
                    p.m_blocking = true;
                    yield return null;
                    p.StartAttack(null, true); p.m_blocking = false;
                    yield return MeleeBUntil(() => CreatedOf(CreatedKind.EarthWall) >= ShieldWallSkill.Count(), 2f);
                    // Picks the segment nearest the point 1 m in front of the player.
                    var wall = CreatedTargets.All.Where(c => c != null && c.Kind == CreatedKind.EarthWall)
                        .OrderBy(c => (c.transform.position - (p.transform.position + fwd)).magnitude).FirstOrDefault();
                    if (wall == null) { Ac(false, "no earth segment stood to break"); }
                    else {
                        // Durability is read from the segment's ZDO health. It falls back to 0
                        // without a valid view, which fails the check.
                        float dura = wall.View != null && wall.View.IsValid() ? wall.View.GetZDO().GetFloat(ZDOVars.s_health) : 0;
                        Ac(dura > 1, $"a segment's durability {dura:0} (block power × durability rows)");
                        // The foe stands 1.3 m past the "wall.ahead" distance, beyond the segment.
                        var foe = ArenaBand(fwd, Tunables.Of("wall.ahead") + 1.3f, 0f);
                        yield return W(0.4f);
                        if (foe != null) {
                            float before = foe.GetHealth();
                            int b0 = ShieldWallSkill.Bursts;
                            // The hit is aimed back toward the player (-fwd) and credited to the
                            // foe, so the segment is broken by an enemy.
                            var hit = new HitData {
                                m_point = wall.transform.position + Vector3.up,
                                m_dir = -fwd, m_hitType = HitData.HitType.EnemyHit,
                            };
                            // A blunt value of 1,000,000 breaks the segment in one hit, whatever
                            // its durability.
                            hit.m_damage.m_blunt = 1000000f;
                            hit.SetAttacker(foe);
                            // If Body is null the null-conditional skips the hit, and the burst
                            // check then fails instead of throwing.
                            wall.Body?.Damage(hit);
                            yield return MeleeBUntil(() => ShieldWallSkill.Bursts > b0 || foe.IsDead(), 2f);
                            Snap("skill-shield-wall-burst");
                            yield return W(ArenaBumpsMax);
                            // Needs exactly one burst, at least one foe struck, and a health drop
                            // on the foe behind the segment.
                            Ac(ShieldWallSkill.Bursts == b0 + 1 && ShieldWallSkill.LastStruck >= 1 && foe.GetHealth() < before,
                                $"an enemy broke a segment: it burst, {ShieldWallSkill.LastStruck} struck ({before - foe.GetHealth():0} damage)");
                        }
                    }
                }
                yield return MbLevelAndOwn("tech-shield-wall",
                    new[] { Subject.BlockAlt, Subject.Construct, Subject.Area }, new[] { Subject.Construct, Subject.Area }, Stat.MaxHealthPct);

                // --- Resonating Shield: the held block's ring ---
                ArenaClearFoes();
                // Leftover earth segments are removed so they cannot stand between the ring and
                // the dummies.
                foreach (var c in CreatedTargets.All.Where(c => c != null && c.Kind == CreatedKind.EarthWall).ToArray())
                    ZNetScene.instance.Destroy(c.gameObject);
                yield return W(ArenaBumpsMax);
                yield return MbSet(MbBoard("tech-resonating-shield", 1));
                ArenaFace(fwd);
                // One dummy is placed in front and one behind, so a struck count of 2 shows the
                // ring reached both sides.
                ArenaBand(fwd, 2.0f, 0f);
                ArenaBand(-fwd, 2.2f, 0f);
                yield return W(0.5f);
                {
                    var hp = foes.Select(f => f.GetHealth()).ToArray();
                    int p0 = ResonatingShield.Pulses;
                    p.AddStamina(500);
                    // TestHold stands in for a held block. It is cleared here and again in
                    // finally, so a thrown step cannot leave it set.
                    ResonatingShield.TestHold = true;
                    // Waits for three pulses, capped at 3 s.
                    yield return MeleeBUntil(() => ResonatingShield.Pulses >= p0 + 3, 3f);
                    Snap("skill-resonating-shield");
                    ResonatingShield.TestHold = false;
                    p.m_blocking = false;
                    yield return W(0.4f);
                    Ac(ResonatingShield.Pulses >= p0 + 3 && ResonatingShield.LastStruck >= 2,
                        $"held: {ResonatingShield.Pulses - p0} pulses, the last struck {ResonatingShield.LastStruck} of 2 (front and back) within {ResonatingShield.LastRadius:0.#} m");
                    Ac(foes.All(f => f.GetHealth() < 20000f),
                        "every pulse dealt blunt damage: " + string.Join(AgComma, foes.Select((f, i) => (hp[i] - f.GetHealth()).ToString("0"))));
                    // After release, the pulse count is recorded and must not change over the next
                    // 0.8 s.
                    int p1 = ResonatingShield.Pulses;
                    yield return W(0.8f);
                    Ac(ResonatingShield.Pulses == p1 && !ResonatingShield.Ringing, "let go, the ringing stopped");

                }
                yield return MbLevelAndOwn("tech-resonating-shield",
                    new[] { Subject.BlockAlt, Subject.Channeling }, new[] { Subject.Channeling }, Stat.KnockbackPct);

                // --- Torch Breath: the held 0.45× breath ---
                ArenaClearFoes();
                yield return MbSet(MbBoard("tech-torch-breath", 1));
                // Unequipping everything leaves the torch as the only item in hand.
                p.UnequipAllItems();
                yield return W(0.2f);
                var torch = Give(p, "Torch");
                yield return Wield(p, torch, 4f);
                AltAttacks.Refresh();
                yield return W(ArenaBumpsMax);
                {
                    var a = torch.m_shared.m_attack;
                    // Passes only for the looping staff_rapidfire breath at 0.45 per tick, within
                    // LumClipMax.
                    Ac(TorchBreath.Is(a) && a.m_attackAnimation == "staff_rapidfire" && a.m_loopingAttack && Mathf.Abs(a.m_damageMultiplier - 0.45f) < LumClipMax,
                        $"Torch Breath: the torch's attack is the held breath ({a?.m_attackAnimation}, ×{a?.m_damageMultiplier:0.##} a tick)");
                }
                ArenaFace(fwd);
                ArenaBand(fwd, 2.5f, 0f);
                // The two dummies stand at 2.5 m and 4 m ahead, and the check expects both inside
                // the cone.
                ArenaBand(fwd, 4.0f, 0.6f);
                yield return W(0.5f);
                {
                    var hpA = foes.Select(f => f.GetHealth()).ToArray();
                    // Durability baseline for checking that the torch burns down faster.
                    float hp0 = torch.m_durability;
                    int t0 = TorchBreath.Ticks;
                    p.AddStamina(500);
                    TorchBreath.TestHold = true;
                    p.StartAttack(null, false);
                    float hold0 = Time.time;
                    bool shot = false;
                    // Holds for 1.6 s, taking one picture once at least 2 ticks have landed.
                    while (Time.time - hold0 < 1.6f) {
                        if (!shot && TorchBreath.Ticks - t0 >= 2) { shot = true; Snap("skill-torch-breath"); }
                        yield return null;
                    }
                    TorchBreath.TestHold = false;
                    // Both the test hold and the attack hold are dropped, so the loop can wind
                    // down.
                    p.m_attackHold = false;
                    yield return MeleeBUntil(() => !TorchBreath.Breathing, 2f);
                    // At least 4 ticks are required within the 1.6 s hold, with 2 foes struck by
                    // the last one.
                    Ac(TorchBreath.Ticks - t0 >= 4 && TorchBreath.LastStruck >= 2,
                        $"held 1.6 s: {TorchBreath.Ticks - t0} ticks, the last struck {TorchBreath.LastStruck} of 2 in the {TorchBreath.LastReach:0.#} m cone");
                    // The durability must fall by more than 1 point over the hold.
                    Ac(torch.m_durability < hp0 - 1f, $"the torch burned down faster: {hp0:0.#} -> {torch.m_durability:0.#}");
                    Ac(!TorchBreath.Breathing, "let go, the breath ended");
                }
                yield return MbLevelAndOwn("tech-torch-breath",
                    new[] { Subject.Torch, Subject.Channeling }, new[] { Subject.Torch, Subject.AltAttack }, Stat.RangePct);

                // --- Infernal Cry: the roar and the corpse fire ---
                ArenaClearFoes();
                yield return MbSet(MbBoard("tech-infernal-cry", 1));
                ArenaFace(fwd);
                // Three dummies lie within 5 m, including one behind the player, plus a fourth at
                // GbClear. The check expects exactly 3 provoked.
                var doomed = ArenaBand(fwd, 3f, 0f);
                ArenaBand(fwd, 4f, 1.5f);
                ArenaBand(-fwd, 5f, 0f);
                Character far = ArenaBand(fwd, GbClear, 0f);
                yield return W(0.5f);
                {
                    int ro0 = InfernalCry.Roars, e0 = InfernalCry.Explosions;
                    p.AddStamina(500);
                    // The secondary attack triggers the roar.
                    p.StartAttack(null, true);
                    yield return MeleeBUntil(() => InfernalCry.Roars > ro0, 2f);
                    yield return Shot("skill-infernal-cry", 0.25f);
                    Ac(InfernalCry.Roars == ro0 + 1 && InfernalCry.LastProvoked == 3,
                        $"the roar provoked {InfernalCry.LastProvoked} of the 3 within {InfernalCry.LastRadius:0.#} m (not the one at 12 m)");
                    var heirs = foes.Where(f => f != doomed).Select(f => f.GetHealth()).ToArray();
                    // The kill is credited to the player so it counts as the player's kill of a
                    // provoked foe.
                    HitData kill = new HitData {
                        m_point = doomed.GetCenterPoint(), m_dir = fwd, m_hitType = HitData.HitType.PlayerHit,
                    };
                    // A blunt value of 1,000,000 kills the doomed foe in one hit.
                    kill.m_damage.m_blunt = 1000000f;
                    kill.SetAttacker(p);
                    doomed.Damage(kill);
                    // Waits for the death, capped at 3 s, before looking for the explosion.
                    yield return MeleeBUntil(() => doomed.IsDead(), 3f);
                    Snap("skill-infernal-cry-blast");
                    yield return W(0.4f);
                    var heirHit = foes.Where(f => f != doomed).ToArray();
                    // Exactly one explosion must follow the single kill.
                    Ac(InfernalCry.Explosions == e0 + 1, "the provoked enemy killed within the window exploded as Flame of the Fallen");
                    Ac(heirHit.Length > 0 && heirHit.Any(f => f.GetHealth() < 20000f),
                        "the corpse fire burned those beside it: " + string.Join(AgComma, heirHit.Select(f => (20000f - f.GetHealth()).ToString("0"))));
                }

                // --- Rock Spikes: the pickaxe's line, the shatter ---
                ArenaClearFoes();
                yield return MbSet(MbBoard("tech-rock-spikes", 1));
                p.UnequipAllItems();
                yield return W(0.2f);
                var pick = Give(p, "PickaxeIron");
                yield return Wield(p, pick, 4f);
                AltAttacks.Refresh();
                yield return W(ArenaBumpsMax);
                {
                    var a = pick.m_shared.m_attack;
                    // The pickaxe must keep its own primary animation and a non-Area attack type,
                    // so mining still works.
                    Ac(RockSpikes.Is(a) && a.m_attackAnimation == AltAttacks.OwnPrimary(pick.m_shared).m_attackAnimation && a.m_attackType != Attack.AttackType.Area,
                        "Rock Spikes: the pickaxe keeps its own swing (it still mines), the spikes come from the blow");
                }
                ArenaFace(fwd);
                Move(p, home);
                ArenaBand(fwd, 3f, ArenaBumpsMax);
                yield return W(0.5f);
                {
                    int lines0 = RockSpikes.Lines;
                    int w0 = CreatedOf(CreatedKind.RockSpike);
                    p.AddStamina(500);
                    p.StartAttack(null, false);
                    // Waits for the spike-line counter to rise, capped at 3 s.
                    yield return MeleeBUntil(() => RockSpikes.Lines > lines0, 3f);
                    yield return Shot("skill-rock-spikes", 0.1f);
                    int w1 = CreatedOf(CreatedKind.RockSpike);
                    // Expects one line and 5 new spikes: 4 plus the gem's own +1.
                    Ac(RockSpikes.Lines == lines0 + 1 && RockSpikes.Count() == 5 && w1 - w0 == 5,
                        $"the blow drove {w1 - w0} spikes forward ({RockSpikes.Count()} wanted: 4 + the gem's own +1)");
                    Ac(RockSpikes.LastStruck >= 1, $"a rising spike struck the enemy on the line ({RockSpikes.LastStruck})");
                    // Foes are cleared so only the spikes remain before the shatter test.
                    ArenaClearFoes();
                    yield return W(0.6f);
                }
                {
                    // The spike to shatter is chosen by ordering with ArenaFrom, taking the first.
                    var wall = CreatedTargets.All.Where(c => c != null && c.Kind == CreatedKind.RockSpike)
                        .OrderBy(ArenaFrom).FirstOrDefault();
                    if (wall != null) {
                        // The height difference is zeroed so the player faces the spike
                        // horizontally.
                        Vector3 v = wall.transform.position - p.transform.position; v.y = 0; ArenaFace(v.normalized);
                        // A dummy stands 1.4 m past the spike so the shatter has something to
                        // strike.
                        ArenaBand(v.normalized, v.magnitude + 1.4f, 0.4f);
                        yield return W(0.4f);
                        int s0 = RockSpikes.Shatters;
                        p.AddStamina(500);
                        p.StartAttack(null, false);
                        yield return MeleeBUntil(() => RockSpikes.Shatters > s0, 3f);
                        Snap("skill-rock-spikes-shatter");
                        yield return W(ArenaBumpsMax);
                        // Needs one shatter and at least one foe struck by it.
                        Ac(RockSpikes.Shatters == s0 + 1 && RockSpikes.LastShattered >= 1,
                            $"the pickaxe shattered a spike: {RockSpikes.LastShattered} struck by the shatter");
                    } else Ac(false, "no spike stood to shatter");
                }
                {
                    int w1 = CreatedOf(CreatedKind.RockSpike);
                    // Waits the spikes' "spike.life" plus 1 s of margin before counting them
                    // again.
                    yield return W(Tunables.Of("spike.life") + 1f);
                    // Passes if fewer spikes remain than stood before the wait.
                    Ac(CreatedOf(CreatedKind.RockSpike) < w1, $"the spikes sank back after {Tunables.Of("spike.life"):0} s ({w1} -> {CreatedOf(CreatedKind.RockSpike)})");
                }
                yield return MbLevelAndOwn("tech-rock-spikes",
                    new[] { Subject.Pickaxes, Subject.Construct, Subject.Area }, new[] { Subject.Construct, Subject.Area }, Stat.AreaPct);

                ArenaClearFoes();
                Clear(p);
                // Runs the "hands torch" dev kit. Its returned text is appended to the check
                // message.
                string kit = DevKits.RunKit(p, "hands", "torch");
                yield return W(1.5f);
                // The inventory is searched for the item whose drop prefab is named Torch.
                var t = ((Humanoid)p).GetInventory().GetAllItems().FirstOrDefault(i => i.m_dropPrefab != null && i.m_dropPrefab.name == "Torch");
                // Needs the torch equipped, both torch gems on, and exactly 3 dummies among all
                // characters.
                Ac(t != null && ((Humanoid)p).IsItemEquiped(t) && PassiveTree.Gems.GemTechniques.On("tech-torch-breath") &&
                    PassiveTree.Gems.GemTechniques.On("tech-infernal-cry") &&
                    Character.GetAllCharacters().Count(Dummy.Is) == 3,
                    "pt_kit hands torch: torch in hand, both gems working, 3 dummies\n" + kit);
            } finally {
                // Runs even when a step throws, so the controller, hold flags and test holds never
                // stay set.
                if (pc != null) pc.enabled = true;
                p.m_attackHold = false;
                p.m_blocking = false;
                TorchBreath.TestHold = false;
                ResonatingShield.TestHold = false;
                ArenaClearFoes();
                Dummy.Clear();
                Progress.DevAffixes.Clear();
                Progress.DevAffixesChanged();
                // Only solid created objects are destroyed here.
                foreach (var c in CreatedTargets.All.Where(c => c != null && CreatedTargets.Solid(c.Kind)).ToArray())
                    ZNetScene.instance.Destroy(c.gameObject);
                // Puts back the board captured at the start, or a fresh one if there was none.
                if (cleanBoard != null) PassiveTree.Gems.GemPlayer.TestSet(PassiveTree.Gems.BoardState.Parse(cleanBoard));
                else PassiveTree.Gems.GemPlayer.TestSet(PassiveTree.Gems.BoardState.Fresh());
                // Invalidating and signalling the scheme change before Refresh makes the restored
                // board's attacks take effect.
                PassiveTree.Gems.GemPlayer.Invalidate();
                PassiveTree.Gems.GemRuntime.SchemeChanged();
                AltAttacks.Refresh();
            }
            // Runs after the finally block, so it is reached only when the steps did not throw.
            Clear(p); Rows();
            // Prints OK when acBad is 0, otherwise the failure count, followed by the text from
            // ErrStop.
            Line("  hands1121: " + (acBad == 0 ? "OK" : acBad + " FAIL(s)") + "; errors: " + ErrStop());
        }
    }
}
