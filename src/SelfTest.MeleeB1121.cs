/*
 * Runs the martial-track techniques one after another in the arena and scores each with a
 * pass/fail check, then restores the player's gem board. Setup adds a flat stamina row, turns on
 * god mode, moves to the arena, saves the raw board string and picks the most open facing. Each
 * section then sets a board with one gem, equips the weapon, and checks how that gem reshaped the
 * weapon's attacks. It spawns dummies along the facing, snapshots the technique's static counters,
 * starts the attack, and compares counter deltas, lengths, health and positions. The try/finally
 * always runs Cleanup, which undoes the flags, dummies and board before the result line is
 * printed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using PassiveTree;
using PassiveTree.Gems;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        // Editor suite, meleeb1121: the martial track's techniques, one check per step.
        private static IEnumerator MeleeB1121Step(Player p)
        {
            // ErrStart pairs with ErrStop in the last line, whose result is printed as the errors.
            // acBad is zeroed so the final OK/FAIL count covers only this run.
            ErrStart();
            acBad = 0;
            // The flat +500 max-stamina row goes with the AddStamina(500f) call made before every
            // attack below, so a long series is not cut short by an empty pool.
            var stam = new Mod(Stat.MaxStaminaFlat, 500f, false);
            Clear(p);
            Rows(stam);
            // God mode keeps the player alive through the self-hitting bursts; the Bonebreaker
            // message says the bearer's share is not taken.
            p.SetGodMode(true);
            yield return ToArena(p);
            // Captured before any MbSet changes the board. Cleanup parses it back, or installs a
            // fresh board when it is null.
            string save = PassiveTree.Gems.GemPlayer.Raw;
            var foes = new List<Character>();
            // The controller is switched off inside the try and switched back on in Cleanup, so
            // live input cannot steer or attack during the scripted presses. Both places skip a
            // missing component.
            PlayerController walk = p.GetComponent<PlayerController>();
            try
            {
                if (walk != null)
                {
                    walk.enabled = false;
                }
                ItemDrop.ItemData item = Give(p, "SwordIron");
                Vector3 aim = Fw(p);
                // best starts at -1 so the first direction always wins until a more open one is
                // found.
                float best = -1f;
                // The loop checks 16 directions in 22.5° steps, a full circle. For each one it
                // raycasts at 1.5 m and 0.5 m height, up to 14 m, against RecallThrow.Solids. Free
                // space is the nearer hit, or 14 if neither ray hits. Example: a wall at 6 m on
                // the low ray and nothing on the high one gives 6.
                for (int i = 0; i < 16; i++)
                {
                    Vector3 d = Quaternion.AngleAxis(22.5f * i, Vector3.up) * Fw(p);
                    float space = 14f;
                    foreach (float y in new[] { 1.5f, 0.5f })
                    {
                        if (Physics.Raycast(p.transform.position + Vector3.up * y, d, out var ah, 14f, RecallThrow.Solids))
                        {
                            space = Mathf.Min(space, ah.distance);
                        }
                    }
                    if (space > best)
                    {
                        best = space;
                        aim = d;
                    }
                }
                // Every dummy below is placed relative to aim, so the sections depend on this
                // facing being the open one.
                RcLook(p, aim);
                Line($"  facing the clearest way: {best:0.#} m free");
                yield return SelfTest.MbSet(SelfTest.MbBoard("tech-quake", 1));

                // --- 1. Quake: the hammer's secondary is the slam. ---
                ItemDrop.ItemData club = Give(p, "SledgeIron");
                // Refresh follows each weapon change so the reshaped attacks exist on the newly
                // held item before its m_attack or m_secondaryAttack is read.
                yield return Wield(p, club, 4f);
                AltAttacks.Refresh();
                yield return W(0.2f);
                Attack quake = club.m_shared.m_secondaryAttack;
                // The sword from the start is given but never wielded. Its attacks serve as a
                // control, showing the gem reshapes only its own weapon type.
                Ac(ClubSkills.Quake.Is(quake) && Slams.IsSlam(quake) && quake.m_attackType == Attack.AttackType.Area
                    && AltAttacks.MadeBy(item.m_shared.m_secondaryAttack) == null,
                    "Quake: the sledge's alternative attack is the quake slam (" + quake?.m_attackAnimation + "), the sword's is its own");
                Ac(Mathf.Abs(quake.m_damageMultiplier - 0.8f) < LumClipMax,
                    $"Quake slam deals 80% of the weapon's damage (×{quake.m_damageMultiplier:0.##}); the aftershock 120%");
                // Three dummies 2.5 m out, spread over the arc.
                for (int dl = 0; dl < 3; dl++)
                {
                    // dl = 0,1,2 gives yaw -40, 0, 40. That puts three dummies 2.5 m out across an
                    // 80° arc.
                    float yaw = 40f * (dl - 1);
                    SpawnFoe(p, foes, Quaternion.AngleAxis(yaw, Vector3.up) * aim, 2.5f, 0f);
                }
                yield return W(0.5f);
                // The starting healths are only printed. The check itself treats a dummy as struck
                // once its health is below 20000.
                float[] h0 = foes.Select(f => f.GetHealth()).ToArray();
                // The counters are read before the press, so every check compares by difference
                // rather than by running totals.
                int q0 = ClubSkills.Quakes, e0 = Aftershock.Erupted;
                p.AddStamina(500f);
                // The second argument is true in every section that tests m_secondaryAttack and
                // false in every section that tests m_attack.
                p.StartAttack(null, true);
                // The checks below re-read the same counters, so they, not this wait, decide pass
                // or fail.
                yield return SelfTest.MeleeBUntil(() => ClubSkills.Quakes == q0 + 1 && MeleeBFx.ShapesDrawn >= 2, 3f);
                yield return Shot("skill-quake", 0.5f);
                yield return SelfTest.MeleeBUntil(() => Aftershock.Erupted > e0, 3f);
                SelfTest.Snap("skill-quake-aftershock");
                yield return W(0.4f);
                // Exactly one quake is required; a double trigger fails as well.
                Ac(ClubSkills.Quakes == q0 + 1 && ClubSkills.QuakeAftershocks >= 1 && Aftershock.Erupted > e0,
                    $"Quake slammed, its aftershock erupted ({Aftershock.Erupted - e0}) after {ClubSkills.LastQuakeDelay:0.#} s");
                // The threshold is 1.4 while the message states ×1.5, which leaves a margin.
                // Example: a 3 m slam needs an aftershock above 4.2 m, against 4.5 m wanted.
                Ac(ClubSkills.LastQuakeRadius > Slams.Radius(quake) * 1.4f,
                    $"the aftershock {ClubSkills.LastQuakeRadius:0.#} m wide against the slam's {Slams.Radius(quake):0.#} m (×1.5)");
                Ac(foes.All(f => f.GetHealth() < 20000f) && Aftershock.LastStruck >= 2,
                    $"everyone around took the slam and the aftershock ({Aftershock.LastStruck} struck by the aftershock): "
                    + string.Join(AgComma, foes.Select((f, i) => $"{f.GetHealth():0}/{h0[i]:0}")));
                Ac(MeleeBFx.ShapesDrawn > 0 && MeleeBFx.Shown[0] > 0, $"the ring and the rumble were shown ({MeleeBFx.ShapesDrawn} shapes)");
                // Every section ends this way: the gem id, the subjects of the attack just tested,
                // the subjects of the same weapon's other attack, and the stat.
                yield return MbLevelAndOwn("tech-quake", new[] { Subject.Clubs, Subject.AltAttack },
                    new[] { Subject.Clubs, Subject.PrimaryAttack }, Stat.AreaPct);

                // --- 2. Rending Line: the hammer's attack becomes the ridge slam. ---
                ClearFoes(p, foes);
                yield return MbSet(MbBoard("tech-rending-line", 1));
                yield return W(0.2f);
                // No Wield here, so the sledge from section 1 is still in hand and its primary is
                // read directly.
                Attack rend = club.m_shared.m_attack;
                Ac(ClubSkills.Rending.Is(rend) && Slams.IsSlam(rend) && Mathf.Abs(rend.m_damageMultiplier - 0.6f) < LumClipMax && AltAttacks.MadeBy(item.m_shared.m_attack) == null,
                    $"Rending Line: the sledge's attack is the ridge slam (×{rend.m_damageMultiplier:0.##} = the ridge share), the sword's attack is its own");
                // The pickaxe is only given, not wielded. Its m_attack must carry the Rending mark
                // yet keep its own non-area type and its own animation.
                ItemDrop.ItemData pick = Give(p, "PickaxeIron");
                Ac(ClubSkills.Rending.Is(pick.m_shared.m_attack) && pick.m_shared.m_attack.m_attackType != Attack.AttackType.Area
                    && pick.m_shared.m_attack.m_attackAnimation == AltAttacks.OwnPrimary(pick.m_shared).m_attackAnimation,
                    "a pickaxe keeps its own swing (and its mining), the ridge comes from the blow");
                RcLook(p, aim);
                // The dummies at 3.5 m and 6.5 m, the second offset sideways, both lie within the
                // 8 m the ridge is expected to run.
                SpawnFoe(p, foes, aim, 3.5f, 0f);
                SpawnFoe(p, foes, aim, 6.5f, ArenaBumpsMax);
                yield return W(0.5f);
                int r0 = ClubSkills.RidgesRun;
                p.AddStamina(500f);
                p.StartAttack(null, false);
                yield return SelfTest.MeleeBUntil(() => ClubSkills.RidgesRun > r0, 3f);
                yield return Shot("skill-rending-line", ArenaBumpsMax);
                yield return W(ArenaFlat);
                // The ridge length must be within ArenaBumpsMax of 8 m. Exactly one ridge must
                // have run.
                Ac(ClubSkills.RidgesRun == r0 + 1 && UnityEngine.Mathf.Abs(ClubSkills.LastRidgeLength - 8f) < ArenaBumpsMax,
                    $"the ridge ran {ClubSkills.LastRidgeLength:0.#} m (8 wanted)");
                Ac(ClubSkills.LastRidgeStruck >= 2,
                    $"the ridge struck {ClubSkills.LastRidgeStruck} of 2 on the line; the end burst {ClubSkills.LastBurstStruck}");
                yield return MbLevelAndOwn("tech-rending-line", new[] { Subject.Clubs, Subject.PrimaryAttack },
                    new[] { Subject.Clubs, Subject.AltAttack }, Stat.RangePct);

                // --- 3. Bonebreaker: the mace's own attack. ---
                ClearFoes(p, foes);
                yield return MbSet(MbBoard("tech-bonebreaker", 1));
                ItemDrop.ItemData mace = Give(p, "MaceIron");
                yield return Wield(p, mace, 4f);
                AltAttacks.Refresh();
                yield return W(0.2f);
                // This check uses a fixed 0.01 tolerance rather than LumClipMax.
                Ac(ClubSkills.Bone.Is(mace.m_shared.m_attack) && mace.m_shared.m_attack.m_attackAnimation == AltAttacks.OwnPrimary(mace.m_shared).m_attackAnimation && Mathf.Abs(mace.m_shared.m_attack.m_damageMultiplier - 1f) < 0.01f,
                    "Bonebreaker: the mace's own swing, 100% of its damage");
                // The stagger build-up stat is read straight from the current stats for club
                // primary attacks on staggering targets, and must exceed ArenaBumpsMax.
                float clubb = Progress.Current.Stats.Get(Stat.AilmentBuildPct, Sc(Subject.Clubs, Subject.PrimaryAttack, Subject.Staggering));
                Ac(clubb > ArenaBumpsMax, $"more stagger build-up with the club's primary attacks: +{clubb:P0}");
                RcLook(p, aim);
                // The victim stands at 2.2 m and the bystander behind it at 3.2 m. The bystander's
                // health drop is part of the shatter check.
                Character victim = SpawnFoe(p, foes, aim, 2.2f, 0f);
                Character bystander = SpawnFoe(p, foes, aim, 3.2f, ArenaFlat);
                yield return W(0.5f);
                // The stagger is applied by hand, pointing back along -aim, so the blow lands on
                // an already staggered target.
                victim.Stagger(-aim);
                yield return W(0.25f);
                float bystander0 = bystander.GetHealth();
                int sh0 = ClubSkills.Shatters;
                p.AddStamina(500f);
                // Checked before the press: if the stagger had already ended, no shatter could be
                // expected.
                Ac(victim.IsStaggering(), "the victim stands staggered");
                p.StartAttack(null, false);
                yield return SelfTest.MeleeBUntil(() => ClubSkills.Shatters > sh0, 2f);
                SelfTest.Snap("skill-bonebreaker");
                yield return W(0.5f);
                Ac(ClubSkills.Shatters == sh0 + 1 && ClubSkills.LastShatterStruck >= 1 && bystander.GetHealth() < bystander0,
                    $"a blow on the staggered enemy shattered him: {ClubSkills.LastShatterStruck} around struck, the bystander lost {bystander0 - bystander.GetHealth():0}");
                // The bearer's share must be computed as positive even though god mode stops it
                // from being applied.
                Ac(ClubSkills.LastSelfDamage > 0f,
                    $"the bearer's share of the burst: {ClubSkills.LastSelfDamage:0.#} (god mode: not taken)");
                yield return MbLevelAndOwn("tech-bonebreaker", new[] { Subject.Clubs, Subject.PrimaryAttack },
                    new[] { Subject.Clubs, Subject.AltAttack }, Stat.AilmentBuildPct, Subject.Staggering);

                // --- 4. Polevault: the atgeir's alternative attack is its own attack (110%). ---
                ClearFoes(p, foes);
                yield return MbSet(MbBoard("tech-polevault", 1));
                ItemDrop.ItemData pole = Give(p, "AtgeirIron");
                yield return Wield(p, pole, 4f);
                AltAttacks.Refresh();
                yield return W(0.2f);
                Attack pv = pole.m_shared.m_secondaryAttack;
                Ac(PolearmSkills.Vault.Is(pv) && pv.m_attackAnimation == AltAttacks.Own(pole.m_shared).m_attackAnimation && Mathf.Abs(pv.m_damageMultiplier - 1.1f) < LumClipMax,
                    $"Polevault: the atgeir's alternative attack is the vault's sweep (×{pv.m_damageMultiplier:0.##})");
                RcLook(p, aim);
                SpawnFoe(p, foes, aim, 6f, 0f);
                SpawnFoe(p, foes, aim, 6.5f, 1.5f);
                yield return W(0.5f);
                // The vault's start point serves twice: for the vault distance check, and as the
                // spot the control section moves back to.
                Vector3 vaultSpot = p.transform.position;
                int v0 = PolearmSkills.Polevault.Vaults, mode0 = PassiveTree.Gems.GemTechniques.Presses;
                int sw0 = PolearmSkills.Polevault.Sweeps;
                p.AddStamina(500f);
                // A fixed pitch is set before the vault press. The javelin section instead
                // computes its pitch from the target.
                p.m_lookPitch = -8f;
                p.StartAttack(null, true);
                yield return W(0.35f);
                SelfTest.Snap("skill-polevault");
                yield return SelfTest.MeleeBUntil(() => PolearmSkills.Polevault.Sweeps > sw0, 3f);
                yield return W(LumShare);
                float dist = Vector3.Distance(vaultSpot, p.transform.position);
                // The vault must happen once, the gem's press counter must advance, and the player
                // must cover more than 3 m.
                Ac(PolearmSkills.Polevault.Vaults == v0 + 1 && PassiveTree.Gems.GemTechniques.Presses > mode0 && dist > 3f,
                    $"the press vaulted {dist:0.#} m toward the aim ({PolearmSkills.Polevault.Last})");
                Ac(PolearmSkills.Polevault.Sweeps == sw0 + 1 && foes.Any(f => f.GetHealth() < 20000f),
                    $"the landing swept: {foes.Count(f => f.GetHealth() < 20000f)} of 2 struck");
                yield return MbLevelAndOwn("tech-polevault", new[] { Subject.Polearms, Subject.AltAttack },
                    new[] { Subject.Polearms, Subject.PrimaryAttack }, Stat.RangePct);

                // --- Control: the atgeir's own combo on a bare board, held. ---
                ClearFoes(p, foes);
                Move(p, vaultSpot);
                RcLook(p, aim);
                // The control runs on a fresh board with no gems, so the atgeir's plain combo is
                // measured unmodified.
                yield return MbSet(PassiveTree.Gems.BoardState.Fresh());
                yield return W(0.2f);
                // level starts at -1, so the logged level + 1 reads 0 if no current attack was
                // ever seen.
                int level = -1;
                float comboAt = Time.time;
                p.AddStamina(500f);
                p.m_attackHold = true;
                p.StartAttack(null, false);
                // The hold is set again every frame for the whole 3.5 s while the highest chain
                // level reached is tracked. The result is only logged, never checked.
                while (Time.time - comboAt < 3.5f)
                {
                    p.m_attackHold = true;
                    Attack current = p.m_currentAttack;
                    if (current != null)
                    {
                        level = Mathf.Max(level, current.m_currentAttackCainLevel);
                    }
                    yield return null;
                }
                p.m_attackHold = false;
                yield return SelfTest.MeleeBUntil(() => !p.InAttack(), 2f);
                Line($"  control: the atgeir's own combo held reached level {level + 1}/3");
                // The trace is emptied so the Thunder Thrust message lists only that section's
                // thrust starts.
                PolearmSkills.Trace.Clear();

                // --- Thunder Thrust: the atgeir's own three-thrust combo, the last one bursts. ---
                yield return MbSet(MbBoard("tech-thunder-thrust", 1));
                yield return W(0.2f);
                Attack thunder = pole.m_shared.m_attack;
                // The check requires three chain levels and an unchanged 1.0 multiplier. The
                // sword's primary must not carry the Thunder mark.
                Ac(PolearmSkills.Thunder.Is(thunder) && thunder.m_attackChainLevels == 3 && Mathf.Abs(thunder.m_damageMultiplier - 1f) < 0.01f
                    && !PolearmSkills.Thunder.Is(item.m_shared.m_attack),
                    "Thunder Thrust: the atgeir's own three-thrust combo, 100%; the burst 70%");
                SpawnFoe(p, foes, aim, 4f, 0.5f);
                SpawnFoe(p, foes, aim, 7.5f, -0.5f);
                yield return W(0.5f);
                int bursts0 = PolearmSkills.Bursts;
                p.AddStamina(500f);
                float thrustAt = Time.time;
                p.StartAttack(null, false);
                // The hold ends at the first burst or after 5 s, whichever comes first.
                while (Time.time - thrustAt < 5f && PolearmSkills.Bursts == bursts0)
                {
                    p.m_attackHold = true;
                    yield return null;
                }
                p.m_attackHold = false;
                SelfTest.Snap("skill-thunder-thrust");
                yield return W(0.4f);
                // The burst cone must be within ArenaBumpsMax of 10 m, long enough to reach the
                // dummies at 4 m and 7.5 m.
                Ac(PolearmSkills.Bursts == bursts0 + 1 && Mathf.Abs(PolearmSkills.LastBurstLength - 10f) < ArenaBumpsMax,
                    $"the last thrust burst in a {PolearmSkills.LastBurstLength:0.#} m cone ({PolearmSkills.LastThrust}; starts: {string.Join(" | ", PolearmSkills.Trace.ToArray())})");
                Ac(PolearmSkills.LastBurstStruck >= 2,
                    $"the cone struck {PolearmSkills.LastBurstStruck} of 2 along it (4 and 7.5 m)");
                yield return MbLevelAndOwn("tech-thunder-thrust", new[] { Subject.Polearms, Subject.PrimaryAttack },
                    new[] { Subject.Polearms, Subject.AltAttack }, Stat.StunChance);

                // --- 5. Gale: the atgeir's alternative attack is the gust. ---
                ClearFoes(p, foes);
                yield return MbSet(MbBoard("tech-gale", 1));
                yield return W(0.2f);
                Attack gale = pole.m_shared.m_secondaryAttack;
                // The gust's attack type must be None, so any damage comes from the gust itself
                // rather than a weapon blow.
                Ac(PolearmSkills.Gale.Is(gale) && gale.m_attackType == Attack.AttackType.None && Mathf.Abs(gale.m_damageMultiplier - 0.4f) < LumClipMax,
                    $"Gale: the atgeir's alternative attack is the gust (no blow of its own, ×{gale.m_damageMultiplier:0.##})");
                Character near = SpawnFoe(p, foes, aim, 3f, 0f);
                SpawnFoe(p, foes, aim, 4f, -0.8f);
                yield return W(0.5f);
                // The near dummy's position is taken after it has settled, and the push is
                // measured from there; it must exceed 0.4 m.
                Vector3 nearSpot = near.transform.position;
                int g0 = PolearmSkills.Gusts;
                p.AddStamina(500f);
                p.StartAttack(null, true);
                yield return SelfTest.MeleeBUntil(() => PolearmSkills.Gusts > g0, 3f);
                yield return Shot("skill-gale", 0.15f);
                yield return W(0.8f);
                float push = Vector3.Distance(nearSpot, near.transform.position);
                Ac(PolearmSkills.Gusts == g0 + 1 && PolearmSkills.LastGustStruck >= 2,
                    $"the gust struck {PolearmSkills.LastGustStruck} of 2 in the cone");
                Ac(push > 0.4f, $"the nearest was pushed {push:0.#} m");
                yield return MbLevelAndOwn("tech-gale", new[] { Subject.Polearms, Subject.AltAttack },
                    new[] { Subject.Polearms, Subject.PrimaryAttack }, Stat.KnockbackPct);

                // --- 6. Javelin Burst: the spear's alternative attack is its own throw. ---
                ClearFoes(p, foes);
                yield return MbSet(MbBoard("tech-javelin-burst", 1));
                // Refresh again, because the held weapon changes from the atgeir to the spear.
                ItemDrop.ItemData spear = Give(p, "SpearBronze");
                yield return Wield(p, spear, 4f);
                AltAttacks.Refresh();
                yield return W(0.2f);
                Attack jav = spear.m_shared.m_secondaryAttack;
                // m_consumeItem must be false so that the throw does not use up the spear.
                Ac(SpearSkills.Javelin.Is(jav) && jav.m_attackType == Attack.AttackType.Projectile && !jav.m_consumeItem
                    && Mathf.Abs(jav.m_damageMultiplier - 0.6f) < LumClipMax,
                    $"Javelin Burst: the spear's throw without losing the spear, the stick 60% (×{jav.m_damageMultiplier:0.##}), the burst 100%");
                RcLook(p, aim);
                Character broadside = SpawnFoe(p, foes, aim, 7f, 0f);
                SpawnFoe(p, foes, aim, 8.5f, 1.5f);
                yield return W(0.5f);
                float bot0 = broadside.GetHealth();
                int count0 = SpearSkills.Javelins;
                int st0 = SpearSkills.Sticks;
                int jb0 = SpearSkills.JavelinBursts;
                p.AddStamina(500f);
                // The pitch is aimed at the broadside dummy's center as atan2(-dy, horizontal
                // distance). Example: a center 1 m below the eye at 7 m out gives about 8.1°.
                Vector3 eyeh = broadside.GetCenterPoint() - p.GetEyePoint();
                p.m_lookPitch = Mathf.Atan2(-eyeh.y, new Vector3(eyeh.x, 0f, eyeh.z).magnitude) * Mathf.Rad2Deg;
                yield return W(0.1f);
                p.StartAttack(null, true);
                yield return SelfTest.MeleeBUntil(() => SpearSkills.Sticks > st0, 3f);
                yield return Shot("skill-javelin-burst", 0.4f);
                yield return SelfTest.MeleeBUntil(() => SpearSkills.JavelinBursts > jb0, 3f);
                yield return W(0.4f);
                // The spear must still be wielded and still in the inventory, which shows that a
                // copy was the thing thrown.
                Ac(SpearSkills.Javelins == count0 + 1 && p.GetCurrentWeapon() == spear && p.GetInventory().GetAllItems().Contains(spear),
                    "the copy flew, the spear stayed in the hand");
                // -1 stands in when no javelin object remains; it is only printed.
                float from = SpearSkills.LastJavelin != null
                    ? Vector3.Distance(SpearSkills.LastJavelin.transform.position, broadside.transform.position) : -1f;
                Ac(SpearSkills.Sticks == st0 + 1 && broadside.GetHealth() < bot0,
                    $"it stuck into the enemy ({bot0 - broadside.GetHealth():0} damage; sticks {SpearSkills.Sticks - st0}, the copy {from:0.#} m from him)");
                Ac(SpearSkills.JavelinBursts == jb0 + 1 && SpearSkills.LastJavelinStruck >= 1,
                    $"and burst a second later: bursts {SpearSkills.JavelinBursts - jb0}, {SpearSkills.LastJavelinStruck} struck");
                yield return MbLevelAndOwn("tech-javelin-burst", new[] { Subject.Spears, Subject.AltAttack, Subject.Projectile },
                    new[] { Subject.Spears, Subject.PrimaryAttack, Subject.Projectile }, Stat.ProjectilePierce);

                // --- 7. Rapid Thrusts: held, the series runs to its limit and the last thrust impales. ---
                ClearFoes(p, foes);
                yield return MbSet(MbBoard("tech-rapid-thrusts", 1));
                yield return W(0.2f);
                Attack rap = spear.m_shared.m_attack;
                Ac(SpearSkills.Rapid.Is(rap) && rap.m_attackAnimation == AltAttacks.OwnPrimary(spear.m_shared).m_attackAnimation
                    && Mathf.Abs(rap.m_damageMultiplier - 0.35f) < LumClipMax && AltAttacks.MadeBy(item.m_shared.m_attack) == null,
                    $"Rapid Thrusts: the spear's thrust at 35% (×{rap.m_damageMultiplier:0.##}), the sword untouched");
                RcLook(p, aim);
                // The dummy stands at 1.8 m, and the loop moves it back to this spot whenever it
                // drifts by more than ArenaBumpsMax, so every thrust stays in reach.
                Character throwDummy = SpawnFoe(p, foes, aim, 1.8f, 0f);
                yield return W(0.5f);
                Vector3 series = throwDummy.transform.position;
                int thrust0 = SpearSkills.Thrusts, final0 = SpearSkills.Finals, impaled0 = SpearSkills.Impaled;
                p.AddStamina(500f);
                float heldAt = Time.time;
                bool fullSeen = false;
                p.m_attackHold = true;
                p.StartAttack(null, false);
                // The loop ends at the first final thrust or after 4 s.
                while (Time.time - heldAt < 4f && SpearSkills.Finals == final0)
                {
                    p.m_attackHold = true;
                    if (Vector3.Distance(throwDummy.transform.position, series) > ArenaBumpsMax)
                    {
                        Move(throwDummy, series);
                    }
                    // A single screenshot is taken once the second thrust of the series has
                    // landed.
                    if (!fullSeen && SpearSkills.Thrusts - thrust0 >= 2)
                    {
                        fullSeen = true;
                        SelfTest.Snap("skill-rapid-thrusts");
                    }
                    yield return null;
                }
                p.m_attackHold = false;
                SelfTest.Snap("skill-rapid-thrusts-final");
                yield return SelfTest.MeleeBUntil(() => !p.InAttack(), 2f);
                // The check needs at least 6 thrusts, exactly one final, and a series of exactly
                // 6: 5 plus the gem's +1 limit, as the message states.
                Ac(SpearSkills.Thrusts - thrust0 >= 6 && SpearSkills.Finals == final0 + 1 && SpearSkills.LastCount == 6,
                    $"held: {SpearSkills.Thrusts - thrust0} thrusts, the sixth was the last one (series of {SpearSkills.LastCount}: 5 + the gem's own +1 " +
                    "combo limit; " + SpearSkills.LastSeries + ")");
                Ac(SpearSkills.Impaled == impaled0 + 1 && Impale.On(throwDummy) >= 1,
                    $"the last thrust impaled the target for sure ({Impale.On(throwDummy)} impales)");
                yield return MbLevelAndOwn("tech-rapid-thrusts", new[] { Subject.Spears, Subject.PrimaryAttack },
                    new[] { Subject.Spears, Subject.AltAttack }, Stat.SeriesLimit);

                // --- 8. Disengage: the spear's block-held alternative attack is its own step. ---
                ClearFoes(p, foes);
                yield return MbSet(MbBoard("tech-disengage", 1));
                yield return W(0.2f);
                // Disengage must not touch the ordinary secondary, so the throw stays unmodified.
                Ac(!SpearSkills.Javelin.Is(spear.m_shared.m_secondaryAttack) && AltAttacks.MadeBy(spear.m_shared.m_secondaryAttack) == null,
                    "Disengage leaves the spear's throw in place: it lives on the block-held alternative attack");
                RcLook(p, aim);
                Character shove = SpawnFoe(p, foes, aim, 2f, 0f);
                yield return W(0.5f);
                Vector3 before = p.transform.position, shoved = shove.transform.position;
                int shoves0 = SpearSkills.Shoves.Presses;
                int hop0 = SpearSkills.Shoves.Hops;
                p.AddStamina(500f);
                p.m_blocking = true;
                yield return null;   // the gate's own snapshot on the held block
                p.StartAttack(null, true);
                yield return SelfTest.MeleeBUntil(() => SpearSkills.Shoves.Hops > hop0, 2f);
                yield return Shot("skill-disengage", 0.2f);
                // A second press follows at once. If the press counter is unchanged one frame
                // later, the rest period held.
                int shoves1 = SpearSkills.Shoves.Presses;
                p.StartAttack(null, true);
                yield return null;
                bool rested = SpearSkills.Shoves.Presses == shoves1;
                p.m_blocking = false;
                yield return W(1f);
                // Both distances are taken after a full extra second, once the hop and the shove
                // have played out. The hop must exceed 2 m.
                float fell = Vector3.Distance(before, p.transform.position), slid = Vector3.Distance(shoved, shove.transform.position);
                Ac(SpearSkills.Shoves.Presses == shoves0 + 1 && SpearSkills.Shoves.LastShoveStruck >= 1,
                    $"the block-held press shoved {SpearSkills.Shoves.LastShoveStruck} ({SpearSkills.Shoves.Last}); the enemy moved {slid:0.#} m");
                Ac(SpearSkills.Shoves.Hops == hop0 + 1 && fell > 2f, $"and hopped {fell:0.#} m back");
                Ac(rested, "a second press within the rest did nothing");
                yield return MbLevelAndOwn("tech-disengage", new[] { Subject.Spears, Subject.BlockAlt },
                    new[] { Subject.Spears, Subject.AltAttack, Subject.Projectile }, Stat.RangePct);

                // The dev kit for the quake line: sledge in hand, gem working, its dummies placed.
                ClearFoes(p, foes);
                // The kit's returned text is appended to the check message as-is.
                string kit = DevKits.RunKit(p, "meleeb", "quake");
                yield return W(ArenaFlat);
                ItemDrop.ItemData resting = p.GetInventory().GetAllItems().FirstOrDefault(i => i.m_dropPrefab != null && i.m_dropPrefab.name == "SledgeIron");
                Ac(resting != null && p.IsItemEquiped(resting) && PassiveTree.Gems.GemTechniques.On("tech-quake")
                    && Character.GetAllCharacters().Count(c => Dummy.Is(c)) == 5,
                    "pt_kit meleeb quake: sledge in hand, gem working, 5 dummies\n" + kit);
            }
            finally
            {
                // The finally block runs Cleanup even when a step in the try throws, so the board
                // and player flags are never left in a test state.
                Cleanup();
            }
            // Rows() with no arguments follows Clear(p) and takes the place of the stamina row set
            // at the start.
            Clear(p);
            Rows();
            Line("  meleeb1121: " + (acBad == 0 ? "OK" : acBad.ToString() + " FAIL(s)") + "; errors: " + ErrStop());

            // Cleanup is a local function, so it can use walk, foes and save from above and be
            // called from the finally block before its own declaration.
            void Cleanup()
            {
                if (walk != null)
                {
                    walk.enabled = true;
                }
                p.m_attackHold = false;
                p.m_blocking = false;
                ClearFoes(p, foes);
                // Dummy.Clear and the dev-affix reset run after ClearFoes, so nothing spawned or
                // granted by the kit outlives the test.
                Dummy.Clear();
                Progress.DevAffixes.Clear();
                Progress.DevAffixesChanged();
                if (save != null)
                {
                    // The saved raw string is parsed back into a board and installed, returning
                    // the player to the board from before the test.
                    PassiveTree.Gems.GemPlayer.TestSet(PassiveTree.Gems.BoardState.Parse(save));
                }
                else
                {
                    PassiveTree.Gems.GemPlayer.TestSet(PassiveTree.Gems.BoardState.Fresh());
                }
                // These run after the board is installed, in this order, so caches and the
                // reshaped attacks are rebuilt from the restored board rather than the last test
                // gem.
                PassiveTree.Gems.GemPlayer.Invalidate();
                PassiveTree.Gems.GemRuntime.SchemeChanged();
                AltAttacks.Refresh();
            }
        }

        // A draugr dummy ahead along fwd, side metres to its right, with high health and its AI
        // off (as ArFoe); it goes into foes so ClearFoes can remove it.
        private static Character SpawnFoe(Player p, List<Character> foes, Vector3 fwd, float ahead, float side)
        {
            var c = RcSpawn("Draugr", p.transform.position + fwd * ahead + Vector3.Cross(Vector3.up, fwd).normalized * side, -fwd);
            if (c != null)
            {
                c.SetMaxHealth(20000f); c.SetHealth(20000f);
                var ai = c.GetBaseAI(); if (ai != null) ai.enabled = false;
                foes.Add(c);
            }
            return c;
        }

        private static void ClearFoes(Player p, List<Character> foes) { GbKill(foes.ToArray()); foes.Clear(); }
    }
}
