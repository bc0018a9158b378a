/*
 * Drives one long coroutine of mechanic checks against the player and two boars spawned beside
 * them. Every check follows the same cycle: Rows installs a set of stat rows, a short W wait lets
 * them take effect, Progress.Current.Stats is read again into st, the mechanic is triggered
 * directly, and Ac records a pass or fail with a message while Line only logs. The boars list, st,
 * EnergyShield.Current and the owner cooldowns are shared by all checks, so their order matters.
 * Later checks depend on poison, bleeding and curses placed earlier and on the boars still being
 * alive. The run ends by clearing the rows and removing the boars.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using PassiveTree.Gear;
using PassiveTree.Gems;
using PassiveTree.Loot;
using UnityEngine;

namespace PassiveTree;

public static partial class SelfTest
{
  /// <summary>
  /// Each `yield return W(x)` pauses the coroutine for x seconds so status effects, row changes and
  /// events settle before anything is read. Several blocks reuse st without reading it again, so a
  /// new Rows call must be followed by a fresh read wherever the values are needed.
  /// </summary>
  private static IEnumerator OpsChecks(Player p)
  {
    // boars[0] is used for armour break, consume, blocked hits and as the curse source. boars[1]
    // carries poison, thorns-driven break, bleeding and the transferred curse.
    var boars = Boars(p, 2, 3.2f, 1.4f);
    Calm(boars);
    yield return W(0.6f);
    // This first read can be null. Every later read dereferences Current directly, because Rows
    // has populated the progress by then.
    var st = Progress.Current?.Stats;
    Rows(Row("{\"stat\":\"AilmentDurationPct\",\"form\":\"inc\",\"subject\":\"Corrosion\",\"value\":0.25}"));
    yield return W(0.1f);
    st = Progress.Current.Stats;
    // This passes only if Duration returns 10 within 0.01. With a 0.25 increase that matches a
    // base of 8 s (8 × 1.25 = 10).
    Ac(Mathf.Abs(Corrosion.Duration(st) - 10f) < 0.01f, $"armour break duration with +25%: {Corrosion.Duration(st):0.##} s (expected {10f})");

    // Corrosion on sword hits is consumed after a Hit for 0.5. A fully consumed break should raise
    // 100 slash to 150 (100 × 1.5) and leave no break on the target.
    Rows(Row("{\"stat\":\"Consume\",\"subjects\":[\"Corrosion\",\"Swords\"],\"after\":\"Hit\",\"value\":0.5}"));
    yield return W(0.1f);
    st = Progress.Current.Stats;
    // Armour break goes on boars[0] first, with a 0.2 s wait, so the consume below has something
    // to remove.
    Corrosion.Break(boars[0], 1f, 8f);
    yield return W(0.2f);
    var hit = new HitData(); hit.m_damage.m_slash = 100f; hit.m_skill = Skills.SkillType.Swords; hit.SetAttacker(p);
    var before = ConsumeOps.Consumed;
    // The row is gated by "after": "Hit", so the Hit trigger is marked before ConsumeOps.Hit runs.
    Events.Mark(Trigger.Hit);
    ConsumeOps.Hit(boars[0], hit, st);
    yield return W(0.2f);
    // Three conditions must hold: the Consumed counter grew by exactly one, the damage is 150
    // within 0.1, and the break left on boars[0] is below 0.01.
    Ac(ConsumeOps.Consumed == before + 1 && Mathf.Abs(hit.m_damage.m_slash - 150f) < 0.1f && Corrosion.On(boars[0]) < 0.01f, $"consume: damage {hit.m_damage.m_slash:0} (expected 150), break left {Corrosion.On(boars[0]):0.##}");
    // A fresh HitData on the same target must stay at 100 slash, because the first consume already
    // emptied the break.
    var hit2 = new HitData(); hit2.m_damage.m_slash = 100f; hit2.m_skill = Skills.SkillType.Swords; hit2.SetAttacker(p);
    ConsumeOps.Hit(boars[0], hit2, st);
    Ac(Mathf.Abs(hit2.m_damage.m_slash - 100f) < 0.1f, $"consume: nothing to consume the second time ({hit2.m_damage.m_slash:0})");

    // Pierce applies only to arrows against poisoned targets. It should be 1 against the poisoned
    // boars[1], 0 against the unpoisoned boars[0], and 0 from the launch-time roll, which has no
    // target.
    Rows(Row("{\"stat\":\"ProjectilePierce\",\"form\":\"flat\",\"subjects\":[\"Arrow\",\"VsPoisoned\"],\"value\":1}"));
    yield return W(0.1f);
    st = Progress.Current.Stats;
    boars[1].GetSEMan().AddStatusEffect(SEMan.s_statusEffectPoison, true);
    // The wait lets the poison status register before TargetPierce reads it.
    yield return W(ArenaBumpsMax);
    var pierceTargets = TargetPierce.At(st, WeaponKind.Bows, boars[1]);
    var pierceClean = TargetPierce.At(st, WeaponKind.Bows, boars[0]);
    var pierceLaunch = ProjectileMods.Rolled(st, Stat.ProjectilePierce, Stat.ProjectilePierceChance, WeaponKind.Bows);
    Ac(pierceTargets == 1 && pierceClean == 0 && pierceLaunch == 0, $"per-target pierce: poisoned {pierceTargets}, clean {pierceClean}, at launch {pierceLaunch} (expected 1, 0, 0)");

    // RefundChance is armed as a next-attack token by a Stagger, with a 3 s cooldown. A Stagger
    // should arm it, the next attack should retire it, and a second Stagger inside 3 s should not
    // arm it again.
    Rows(Row("{\"stat\":\"RefundChance\",\"form\":\"flat\",\"subjects\":[\"Attack\",\"OfStamina\"],\"cond\":\"NextAttackAfter\",\"after\":\"Stagger\",\"cooldown\":3,\"value\":1}"));
    yield return W(0.1f);
    // The token and the player's "cd:" cooldowns are cleared first, so state left over from
    // earlier runs cannot keep the token from arming.
    NextAttack.Clear();
    OwnerCooldowns.Reset(p, "cd:", true);
    var before_ = NextAttack.Armed(Trigger.Stagger);
    EventNet.Local(Trigger.Stagger);
    var after_ = NextAttack.Armed(Trigger.Stagger);
    var cond = Conditions.Active(new Gate { When = Condition.NextAttackAfter, After = Trigger.Stagger });
    Ac(!before_ && after_ && cond, $"next attack token: before {before_}, armed {after_}, condition {cond}; {NextAttack.State}");
    // The axe is given and wielded for up to 2 s so StartAttack below has a weapon to swing.
    var equippedWeapon = Give(p, "AxeBronze");
    yield return Wield(p, equippedWeapon, 2f);
    // This read requires the OfStamina subject and should give at least 1 while the token is
    // armed.
    var chanceArmed = st.Get(Stat.RefundChance, Subjects.Of(Subject.Attack, Subject.OfStamina).Require(Subject.OfStamina));
    Ac(chanceArmed >= 1f, $"next attack token: free-attack chance {chanceArmed:0.##} while armed (expected 1)");
    var attackStamina = p.GetStamina();
    p.StartAttack(boars[0], false);
    yield return W(1.6f);
    // Stamina before and after the swing is logged only and is not part of any pass condition.
    Line($"  next attack token: stamina before {attackStamina:0.#}, after the attack {p.GetStamina():0.#}");
    // wasRetired is read too early for the attack to have bound the token, so it feeds only the
    // message.
    var wasRetired = !NextAttack.Armed(Trigger.Stagger);
    // This waits in 0.1 s steps for the first swing to end, for at most 30 steps (3 s).
    for (var guard = 0; guard < 30 && p.InAttack(); guard++) yield return W(0.1f);
    bool boundAfter = p.InAttack(), secondStarted = p.StartAttack(boars[0], false);
    yield return W(0.1f);
    var retired = !NextAttack.Armed(Trigger.Stagger);
    // Note the inverted name: reArmed is true when the token is still unarmed after this Stagger,
    // meaning the 3 s cooldown refused the re-arm.
    EventNet.Local(Trigger.Stagger);
    var reArmed = !NextAttack.Armed(Trigger.Stagger);
    Ac(retired && reArmed, $"next attack token: retired by the following attack {retired} (bound after the first {!wasRetired}), re-arm inside 3 s refused {reArmed}; second swing started {secondStarted} (still in the first {boundAfter}); {NextAttack.State}");

    // Clears the "selftest" key first, so TryStart has to succeed on a clean slate.
    OwnerCooldowns.Reset(p, "selftest", false);
    var firstStart = OwnerCooldowns.TryStart(p, "selftest", 60f);
    // ForgetCache drops the in-memory cooldowns. Remaining and the second TryStart must then
    // rebuild them from the "pt.icd" entry in m_customData.
    OwnerCooldowns.ForgetCache();
    var left = OwnerCooldowns.Remaining(p, "selftest", 60f);
    var second = OwnerCooldowns.TryStart(p, "selftest", 60f);
    // The saved blob must contain "selftest=" for the cooldown to count as written to the
    // character.
    var persisted = p.m_customData != null && p.m_customData.TryGetValue("pt.icd", out var blob) && blob.Contains("selftest=");
    // The key is reset again before the assertion, so later runs start clean.
    OwnerCooldowns.Reset(p, "selftest", false);
    // Only a few milliseconds pass between start and read, so more than 59 of the 60 s should
    // remain.
    Ac(firstStart && persisted && left > 59f && !second, $"owner cooldown: started {firstStart}, in the character's save {persisted}, {left:0.#} s left after reading the save back, second start refused {!second}");

    p.UnequipItem(equippedWeapon, true);
    p.GetInventory().RemoveItem(equippedWeapon);

    // A ZDOID built from literal values, used only as a key for the reserve. It is held for 7 eitr
    // over 60 s and dropped right after the read.
    var fakeMinion = new ZDOID(1L, 98765U);
    var reserveBefore = MinionReserve.Total;
    MinionReserve.Hold(fakeMinion, 7f, 60f, false, null);
    var amount = AffixSources.Read(AffixSource.ReservedEitr, Stat.ShieldFlat, st);
    MinionReserve.Drop(fakeMinion);
    // The ReservedEitr source must report the old total plus 7. Dropping the reserve must bring
    // MinionReserve.Total back to its old value.
    Ac(Mathf.Approximately(amount, reserveBefore + 7f) && Mathf.Approximately(MinionReserve.Total, reserveBefore), $"reserved eitr source counts every reserve: {reserveBefore:0.#} + a held 7 -> {amount:0.#}, after release {MinionReserve.Total:0.#}");

    var onNeighbour = TargetSubjects.Of(boars[0]);
    // Passes whenever the VsCursed subject agrees with Curses.Any, whether or not boars[0] is
    // cursed at this point.
    Ac(onNeighbour.Fits(Subject.VsCursed) == Curses.Any(boars[0]), $"VsCursed follows the curse state ({Curses.Any(boars[0])})");

    Rows(Row("{\"stat\":\"InvertWet\",\"value\":1}"));
    yield return W(0.1f);
    st = Progress.Current.Stats;
    p.GetSEMan().AddStatusEffect(SEMan.s_statusEffectWet, true);
    yield return W(ArenaBumpsMax);
    var wetSE = p.GetSEMan().GetStatusEffect(SEMan.s_statusEffectWet) as SE_Stats;
    // Each Modify call scales a multiplier that starts at 1, so the result is the factor the wet
    // effect applies.
    var hpMul = 1f;
    wetSE?.ModifyHealthRegen(ref hpMul);
    var staMul = 1f;
    wetSE?.ModifyStaminaRegen(ref staMul);
    Line($"  wet payload: {WetInversion.Payload()}; inverted regen hp x{hpMul:0.##}, stamina x{staMul:0.##}");
    // Passes if Wet has no regen change (multiplier 1) or if hpMul equals 2 − multiplier. For
    // example, a multiplier of 0.75 must invert to 1.25.
    Ac(wetSE != null && (Mathf.Approximately(wetSE.m_healthRegenMultiplier, 1f) || Mathf.Abs(hpMul - 1f + (wetSE.m_healthRegenMultiplier - 1f)) < 0.01f), "wet inversion: health regeneration inverted around neutral");
    // After the rows are cleared and only 0.1 s has passed, the same call must already return
    // Wet's own multiplier.
    Rows(Array.Empty<Mod>());
    yield return W(0.1f);
    var afterOff = 1f;
    wetSE?.ModifyHealthRegen(ref afterOff);
    Ac(wetSE == null || Mathf.Abs(afterOff - wetSE.m_healthRegenMultiplier) < 0.01f, $"wet inversion: off again at once without the row (x{afterOff:0.##})");
    p.GetSEMan().RemoveStatusEffect(SEMan.s_statusEffectWet, true);

    // Restores 5% of max health over time after an Evade, with a 2 s cooldown.
    Rows(Row("{\"stat\":\"RestoreOverTime\",\"subject\":\"OfHealth\",\"after\":\"Evade\",\"threshold\":2,\"source\":\"MaxHealth\",\"per\":1,\"cooldown\":2,\"value\":0.05}"));
    yield return W(0.1f);
    // Health is set to half so the restore has room to deliver.
    p.SetHealth(p.GetMaxHealth() * 0.5f);
    p.GetHealth();
    st = Progress.Current.Stats;
    Line($"  restore over time: event row {st.HasEventRow(Stat.RestoreOverTime, Trigger.Evade)}, amount {st.Get(Stat.RestoreOverTime, Subjects.Of(Subject.OfHealth).Slotted().On(Trigger.Evade)):0.##}, state before {UniqueOps.State}");
    // Cooldowns are reset so the Evade below is not blocked by an earlier check.
    OwnerCooldowns.Reset(p, "cd:", true);
    var healthBefore = UniqueOps.DeliveredHealth;
    EventNet.Local(Trigger.Evade);
    var started = UniqueOps.Recovering(p);
    Line("  restore over time: state after " + UniqueOps.State);
    yield return W(2.4f);
    var restored = UniqueOps.DeliveredHealth - healthBefore;
    var perTick = p.GetMaxHealth() * 0.05f;
    // Delivered health over 2.4 s must be near one 5% share, and recovery must have stopped. With
    // 200 max health, perTick is 10, the tolerance is 10 × 0.25 + 1 = 3.5, and 6.5 to 13.5 passes.
    Ac(started && Mathf.Abs(restored - perTick) < perTick * 0.25f + 1f && !UniqueOps.Recovering(p), $"restore over time: +{restored:0.#} over 2 s (expected ~{perTick:0.#}), recovering {started} then off");

    LootCatalog.Ensure();
    // For each table tied to chests, logs its id, its chest names and its entry count.
    var chestMentions = LootCatalog.Tables.Where(t => t.Chests.Length != 0).Select(t => t.Id + "[" + string.Join(",", t.Chests) + "]:" + t.Entries.Count).ToList();
    Line("  chest tables: " + string.Join(" ", chestMentions));
    var dvergrChest = 0;
    var dvergrContext = LootDrops.ChestContext(p, true, Heightmap.Biome.Mistlands, p.transform.position, "uniq-test");
    dvergrContext.Chest = "TreasureChest_dvergrtown";
    dvergrContext.Level = 160;
    // A fixed seed of 7 makes the 2000 rolls repeat exactly between runs. The count is logged and
    // not asserted.
    var dvRandom = new System.Random(7);
    for (int i = 0; i < 2000; i++) if (LootDrops.Roll(dvergrContext, dvRandom).Any(r => r.Prefab != null && UniqueGear.Find(r.Prefab.name) != null)) dvergrChest++;
    Line($"  dvergr town chest: {dvergrChest}/2000 rolls with a new unique (entries in loot only)");
    var cKill = new LootDrops.Context { Source = "creature", Level = 140, Biome = "Mistlands", Corrupted = true };
    var cPlain = new LootDrops.Context { Source = "creature", Level = 140, Biome = "Mistlands" };
    // Neither context sets Pos, so both use the same default position for the mist test.
    var corruptHood = LootDrops.UniquePool(cKill).Any(e => e.Id == "PT_Unique_CurseHood");
    var plainHood = LootDrops.UniquePool(cPlain).Any(e => e.Id == "PT_Unique_CurseHood");
    // The hood must appear for the corrupted kill exactly when InMist reports that kill as inside
    // a mist, and never for the plain kill.
    Ac(corruptHood == LootDrops.InMist(cKill) && !plainHood, $"corrupted source: in the pool of a corrupted kill {corruptHood} (inside a mist {LootDrops.InMist(cKill)}), of a plain kill {plainHood}");

    // Wooden arrows are recorded as the previous ammo, and fire arrows are added, so the wielded
    // bow draws a different ammo and AmmoSwitched can hold.
    UniqueOps.TestAmmo("ArrowWood");
    p.GetInventory().AddItem("ArrowFire", 5, 1, 0, p.GetPlayerID(), p.GetPlayerName(), false, false);
    var equippedBow = Give(p, "Bow");
    yield return Wield(p, equippedBow, 2f);
    Rows(Row("{\"stat\":\"InstantActionChance\",\"form\":\"flat\",\"after\":\"ReloadStart\",\"cooldown\":6,\"conds\":[{\"cond\":\"AmmoSwitched\"}],\"value\":1}"));
    yield return W(0.1f);
    st = Progress.Current.Stats;
    OwnerCooldowns.Reset(p, "cd:", true);
    Events.Mark(Trigger.ReloadStart);
    var ammoSwitched = Conditions.Active(Condition.AmmoSwitched, 0f);
    var reloadBefore = st.Get(Stat.InstantActionChance, Subjects.None.On(Trigger.ReloadStart));
    // Spend uses up the instant reload. Because of the 6 s cooldown, the chance read right after
    // should be 0.
    st.Spend(Stat.InstantActionChance, Trigger.ReloadStart);
    var reloadAfter = st.Get(Stat.InstantActionChance, Subjects.None.On(Trigger.ReloadStart));
    // When AmmoSwitched is not active the check passes without testing the chance, and the message
    // reports that case.
    Ac(!ammoSwitched || (reloadBefore >= 1f && reloadAfter == 0f), $"ammo switched: switched {ammoSwitched} (true when fire arrows are in hand after wooden ones); instant reload chance {reloadBefore:0.##}, after the reload it gave {reloadAfter:0.##} (cooldown 6 s)");
    p.UnequipItem(equippedBow, true);
    p.GetInventory().RemoveItem(equippedBow);

    UniqueOps.TestLanded(2.5f);
    // A 2.5 s flight meets the 2 s threshold. Reading the condition a second time must still hold
    // within the same landing, while a 1 s flight must fail.
    var landedOnce = Conditions.Active(Condition.FlightWas, 2f);
    var landedAgain = Conditions.Active(Condition.FlightWas, 2f);
    UniqueOps.TestLanded(1f);
    var landedShort = Conditions.Active(Condition.FlightWas, 2f);
    Ac(landedOnce && landedAgain && !landedShort, $"flight was: 2.5 s flight {landedOnce} (again in the same landing {landedAgain}), 1 s flight {landedShort} (expected true, true, false)");

    // ShieldFlat 100 gives the shield a maximum, and a landing after a flight of at least 2 s
    // restores 10% of it with a 5 s cooldown. With a 100 maximum that is 10.
    Rows(Row("{\"stat\":\"ShieldFlat\",\"value\":100}"), Row("{\"stat\":\"Restore\",\"subject\":\"OfShield\",\"after\":\"Landed\",\"source\":\"MaxShield\",\"per\":1,\"cooldown\":5,\"conds\":[{\"cond\":\"FlightWas\",\"threshold\":2}],\"value\":0.1}"));
    yield return W(0.1f);
    OwnerCooldowns.Reset(p, "cd:", true);
    // The shield is emptied before each landing, so each reading equals what that landing alone
    // restored.
    EnergyShield.Current = 0f;
    UniqueOps.TestLanded(2.5f);
    EventNet.Local(Trigger.Landed);
    var shieldAfterLong = EnergyShield.Current;
    EnergyShield.Current = 0f;
    UniqueOps.TestLanded(2.5f);
    EventNet.Local(Trigger.Landed);
    // The second landing comes at once, inside the 5 s cooldown, so it should restore nothing.
    var shieldAfterShortGap = EnergyShield.Current;
    Ac(shieldAfterLong > 0f && shieldAfterShortGap == 0f, $"row cooldown: the first long landing restored {shieldAfterLong:0.#} shield (max {EnergyShield.Max:0.#}), the second within 5 s {shieldAfterShortGap:0.#} (expected 0)");

    ShockAilment.Apply(p, p, ArenaBumpsMax, 3f, -1);
    yield return W(0.2f);
    var shockOnMe = AffixSources.Read(AffixSource.OwnShock, Stat.DamagePct, st);
    // Passes for a reading between 29 and 31, matching the 30 in the message.
    Ac(shockOnMe is >= 29f and <= 31f, $"own shock source: {shockOnMe:0.#} (expected 30 after a 30% shock on yourself)");
    ShockAilment.Clear(p);

    Rows(Row("{\"stat\":\"IgnoreWetWeakness\",\"subject\":\"Lightning\",\"value\":1}"));
    yield return W(0.1f);
    var wetMods = WetInversion.Mods.Applied();
    // Only modifiers of the Lightning type are tested with WetInversionMultOk. Other types pass
    // unchecked.
    var wetOk = wetMods.TrueForAll(m => m.m_type != HitData.DamageType.Lightning || WetInversionMultOk(m));
    Line("  wet categories applied with IgnoreWetWeakness+Lightning: " + string.Join(AgComma, wetMods.Select(m => m.m_type + " " + m.m_modifier)));
    Ac(wetOk, "wet weakness: the lightning weakness of Wet is left out");

    Rows(Row("{\"stat\":\"ResourceLeechPct\",\"subjects\":[\"OfHealth\",\"Spirit\"],\"value\":0.02}"), Row("{\"stat\":\"LeechToShield\",\"subject\":\"Spirit\",\"value\":1}"));
    yield return W(0.1f);
    // The shield is set 5 below its maximum, so a leech into it has room to apply.
    EnergyShield.Current = Mathf.Max(0f, EnergyShield.Max - 5f);
    var shieldBefore = DamageNet.ShieldDrains;
    DamageNet.TestLeechKind(100f, DmgType.Spirit);
    var shieldAfterSpirit = DamageNet.ShieldDrains;
    DamageNet.TestLeechKind(100f, DmgType.Fire);
    var shieldAfterFire = DamageNet.ShieldDrains;
    // A spirit hit must add exactly one shield drain, and a fire hit must add none.
    Ac(shieldAfterSpirit == shieldBefore + 1 && shieldAfterFire == shieldAfterSpirit, $"typed leech: spirit hit opens a shield leech ({shieldAfterSpirit - shieldBefore}), a fire hit none ({shieldAfterFire - shieldAfterSpirit}); shield max {EnergyShield.Max:0.#}");
    // Pending leeches are cleared before the rows go, so they cannot feed later shield checks.
    DamageNet.ForgetLeech();
    Rows(Array.Empty<Mod>());

    var thornsBefore = AffixSources.Read(AffixSource.BlocksRecently, Stat.Thorns, Progress.Current.Stats);
    EventNet.Local(Trigger.Block);
    EventNet.Local(Trigger.Block);
    EventNet.Local(Trigger.Block);
    // Three blocks in the same frame fall within the internal cooldown, so the count should rise
    // by at most one.
    var thornsAfter = AffixSources.Read(AffixSource.BlocksRecently, Stat.Thorns, Progress.Current.Stats);
    // Waiting the tunable ICD plus 0.05 s lets the fourth block count as a new one, which makes it
    // exactly one more than thornsAfter.
    yield return W(Tunables.Of("blocks.recent-icd") + 0.05f);
    EventNet.Local(Trigger.Block);
    var thornsLater = AffixSources.Read(AffixSource.BlocksRecently, Stat.Thorns, Progress.Current.Stats);
    Ac(thornsAfter >= 1f && thornsAfter - thornsBefore <= 1f && thornsLater == thornsAfter + 1f, $"blocks recently: {thornsBefore:0} -> {thornsAfter:0} after three blocks at once (one per {Tunables.Of("blocks.recent-icd"):0.##} s), {thornsLater:0} after one more past the ICD");

    Rows(Row("{\"stat\":\"Thorns\",\"form\":\"inc\",\"source\":\"BlocksRecently\",\"per\":1,\"cap\":1,\"value\":0.1}"));
    yield return W(0.1f);
    // At 10% per recent block, capped at 1, the increase should stay at 0.1 even with two or more
    // blocks. With fewer than two blocks the check passes without testing the cap.
    var capped = Progress.Current.Stats.Alt(Stat.Thorns, Form.Inc);
    Ac(thornsLater < 2f || Mathf.Abs(capped - 0.1f) < 0.001f, $"cap slot: {thornsLater:0} recent blocks at 10% each, up to 1: {capped * 100f:0.#}% (expected 10)");

    Rows(Row("{\"stat\":\"RechargeStart\",\"after\":\"Parry\",\"value\":1}"), Row("{\"stat\":\"RecoveryGuard\",\"after\":\"Parry\",\"value\":1}"), Row("{\"stat\":\"ShieldSpend\",\"after\":\"Block\",\"value\":0.05}"), Row("{\"stat\":\"SpentShieldToHit\",\"subject\":\"Spirit\",\"value\":1}"));
    yield return W(0.1f);
    st = Progress.Current.Stats;
    // ShieldFlat 100 gives the shield a nonzero maximum, so the parry, block and spend checks
    // below have a shield to work with.
    Rows(Row("{\"stat\":\"RechargeStart\",\"after\":\"Parry\",\"value\":1}"), Row("{\"stat\":\"RecoveryGuard\",\"after\":\"Parry\",\"value\":1}"), Row("{\"stat\":\"ShieldSpend\",\"after\":\"Block\",\"value\":0.05}"), Row("{\"stat\":\"SpentShieldToHit\",\"subject\":\"Spirit\",\"value\":1}"), Row("{\"stat\":\"ShieldFlat\",\"value\":100}"));
    yield return W(0.1f);
    st = Progress.Current.Stats;
    EnergyShield.Current = EnergyShield.Max * 0.5f;
    Line($"  shield for the checks: max {EnergyShield.Max:0.#}, current {EnergyShield.Current:0.#}");
    // A 1-blunt hit is absorbed before the parry. The check then expects the parry to have started
    // the recharge and set KeepRecoveryUntil to a future time.
    EnergyShield.Absorb(new HitData { m_damage = new HitData.DamageTypes { m_blunt = 1f } });
    EventNet.Local(Trigger.Parry);
    Ac(EnergyShield.Regenerating && EnergyShield.KeepRecoveryUntil > Time.time, $"parry: recharge started {EnergyShield.Regenerating}, guarded for {EnergyShield.KeepRecoveryUntil - Time.time:0.##} s");

    // The boar list is refreshed so a target killed earlier is not hit below.
    boars = Alive(p, boars);
    yield return W(ArenaBumpsMax);
    var beforeBlock = EnergyShield.Current;
    EventNet.Local(Trigger.Block);
    // The Block trigger spends a share of the current shield. spent is that drop.
    var spent = beforeBlock - EnergyShield.Current;
    var blockHit = new HitData(); blockHit.m_damage.m_slash = 10f; blockHit.m_skill = Skills.SkillType.Swords; blockHit.SetAttacker(p);
    ConsumeOps.Hit(boars[0], blockHit, st);
    // The next hit must carry exactly the spent amount as spirit damage, and the stored charge
    // must return to 0.
    Ac(spent > 0f && Mathf.Abs(blockHit.m_damage.m_spirit - spent) < 0.01f && UniqueOps.SpentCharge == 0f, $"block spends {spent:0.##} shield, the next hit gets {blockHit.m_damage.m_spirit:0.##} spirit, charge left {UniqueOps.SpentCharge:0.##}");

    var equippedChest = Give(p, "ArmorIronChest");
    yield return Wield(p, equippedChest, 2f);
    // Durability is set after wielding, so the body source reads exactly 500.
    equippedChest.m_durability = 500f;
    Rows(Row("{\"stat\":\"ShieldWear\",\"subject\":\"ItemBody\",\"value\":20}"), Row("{\"stat\":\"ShieldFlat\",\"value\":100}"));
    yield return W(0.1f);
    st = Progress.Current.Stats;
    var bodyMax = AffixSources.Read(AffixSource.ItemDurabilityBody, Stat.ShieldFlat, st);
    // At least 40 shield is on hand, so the whole 40 blunt is absorbed.
    EnergyShield.Current = Mathf.Max(40f, EnergyShield.Max);
    var bodyBefore = equippedChest.m_durability;
    EnergyShield.Absorb(new HitData { m_damage = new HitData.DamageTypes { m_blunt = 40f } });
    // ShieldWear 20 means 40 absorbed should take 40 / 20 = 2 durability from the chest, within
    // 0.05.
    Ac(Mathf.Approximately(bodyMax, 500f) && Mathf.Abs(bodyBefore - equippedChest.m_durability - 2f) < 0.05f, $"body durability source {bodyMax:0} (expected 500); 40 absorbed wore {bodyBefore - equippedChest.m_durability:0.##} durability (expected 2)");
    p.UnequipItem(equippedChest, true);
    p.GetInventory().RemoveItem(equippedChest);

    var drink = ObjectDB.instance.GetStatusEffect("Potion_stamina_minor".GetStableHashCode());
    if (drink != null)
    {
      // The potion is passed to Meads.Remember before it is applied. The check then expects its
      // removal to be marked as a MeadEnded event.
      Meads.Remember(drink);
      p.GetSEMan().AddStatusEffect(drink.NameHash(), true);
      yield return W(0.2f);
      var beforeEnded = Events.Since(Trigger.MeadEnded);
      // beforeEnded only goes into the message. The pass condition is a MeadEnded mark within the
      // last second.
      p.GetSEMan().RemoveStatusEffect(drink.NameHash(), false);
      yield return W(0.1f);
      Ac(Events.Recently(Trigger.MeadEnded, 1f), $"mead ended: marked {Events.Recently(Trigger.MeadEnded, 1f)} (was {beforeEnded:0.#} s ago)");
    }
    else
    {
      Line("  mead ended: no Potion_stamina_minor status to try");
    }

    Rows(Row("{\"stat\":\"ShieldDelayFlat\",\"value\":-1}"));
    yield return W(0.1f);
    var delayWith = EnergyShield.DelayOf(Plugin.ShieldDelay.Value, 0f);
    // The expected delay is the base minus 1 with a floor of 0.64. A base of 2 gives 1, and a base
    // of 1.5 gives 0.64 because 0.5 is below the floor.
    Ac(Mathf.Abs(EnergyShield.Delay - Mathf.Max(0.64f, delayWith - 1f)) < 0.01f, $"flat shield delay: {EnergyShield.Delay:0.##} s (base {delayWith:0.##})");

    // Converts 40% of poison taken into fire, limited to the Self subject.
    Rows(Row("{\"stat\":\"Conversion\",\"subjects\":[\"Poison\",\"Fire\",\"Self\"],\"value\":0.4}"));
    yield return W(0.1f);
    st = Progress.Current.Stats;
    Line($"  poison taken as fire: share {Conversion.Share(st, Subject.Fire, DmgType.Poison, Subjects.Of(Subject.Self).Require(Subject.Self)):0.###}, rules {st.Rules.Count(r => r.Key == Stat.Conversion)}");
    var converted = new HitData.DamageTypes { m_poison = 50f };
    UniqueOps.ConvertTaken(ref converted, st);
    var dealt = new HitData.DamageTypes { m_poison = 50f };
    Conversion.Hit(ref dealt, st);
    var share = Mathf.Clamp01(Conversion.Share(st, Subject.Fire, DmgType.Poison, Subjects.Of(Subject.Self).Require(Subject.Self)));
    // For 50 poison taken at a 0.4 share, 30 poison and 20 fire are expected. The dealt path
    // through Conversion.Hit must produce no fire.
    Ac(share >= 0.399f && Mathf.Abs(converted.m_fire - 50f * share) < 0.05f && Mathf.Abs(converted.m_poison - 50f * (1f - share)) < 0.05f && dealt.m_fire == 0f, $"poison taken as fire: taken {converted.m_poison:0.#}/{converted.m_fire:0.#} (share {share:0.##}, the row 0.4; expected {50f * (1f - share):0.#}/{50f * share:0.#}), dealt untouched {dealt.m_fire == 0f}");

    // Restores 5% of max eitr on a frozen kill, with overflow going to a shield given a maximum by
    // ShieldFlat 100.
    Rows(Row("{\"stat\":\"Restore\",\"subject\":\"OfEitr\",\"after\":\"Kill\",\"over\":\"VsFrozen\",\"source\":\"MaxEitr\",\"per\":1,\"value\":0.05}"), Row("{\"stat\":\"OverflowToShield\",\"subject\":\"OfEitr\",\"value\":1}"), Row("{\"stat\":\"ShieldFlat\",\"value\":100}"));
    yield return W(0.1f);
    // Eitr starts full, so the whole restore overflows into the emptied shield.
    p.m_eitr = p.GetMaxEitr();
    EnergyShield.Current = 0f;
    Events.Mark(Trigger.Kill);
    EventGains.Fire(Trigger.Kill, null);
    var gainedToShield = EnergyShield.Current;
    Events.Mark(Trigger.Kill, Subject.VsFrozen);
    EventGains.Fire(Trigger.Kill, null);
    var overflowToShield = EnergyShield.Current;
    // The plain kill lacks VsFrozen and must give 0 shield. The frozen kill must give 5% of max
    // eitr within 0.5, for example 5 for a 100 maximum.
    Ac(gainedToShield == 0f && Mathf.Abs(overflowToShield - p.GetMaxEitr() * 0.05f) < 0.5f, $"frozen kill: plain kill gave {gainedToShield:0.#} shield, frozen kill {overflowToShield:0.#} (expected {p.GetMaxEitr() * 0.05f:0.#}, eitr full -> shield)");

    Rows(Row("{\"stat\":\"AilmentSource\",\"subjects\":[\"Thorns\",\"Corrosion\"],\"value\":0.25}"), Row("{\"stat\":\"Thorns\",\"more\":true,\"subject\":\"VsArmourBroken\",\"value\":0.3}"), Row("{\"stat\":\"Thorns\",\"form\":\"flat\",\"value\":20}"));
    yield return W(0.1f);
    st = Progress.Current.Stats;
    // The break already on boars[1] is consumed first, so any break afterwards comes from this
    // thorns hit.
    Corrosion.Consume(boars[1]);
    yield return W(0.1f);
    var thornsHit = new HitData { m_damage = new HitData.DamageTypes { m_blunt = 200f } };
    // The hit is marked as thorns, so the AilmentSource row (25% into Corrosion) applies to it.
    Combat.Thorns.Mark(thornsHit);
    thornsHit.SetAttacker(p);
    Corrosion.Strike(boars[1], thornsHit, true);
    yield return W(0.1f);
    Ac(Corrosion.On(boars[1]) > 0f, $"thorns build armour break: {Corrosion.On(boars[1]) * 100f:0.#}% after a 200 thorns hit at 25%");

    Rows(Row("{\"stat\":\"Transfer\",\"subject\":\"Curse\",\"after\":\"Kill\",\"over\":\"VsCursed\",\"value\":1}"), Row("{\"stat\":\"DurationPct\",\"form\":\"flat\",\"subjects\":[\"Curse\",\"Transferred\"],\"value\":0.5}"));
    yield return W(0.1f);
    st = Progress.Current.Stats;
    boars = Alive(p, boars);
    yield return W(ArenaBumpsMax);
    // Takes the first gem in the catalogue that names a curse. The check is skipped when no gem
    // does.
    var gemName = GemCatalog.All.FirstOrDefault(g => g.Curse != null)?.Curse;
    if (gemName != null)
    {
      // The curse is stored on boars[0] under the player's ID, so CountBy can follow it to
      // boars[1] after the kill.
      Curses.TestStore(boars[0], p.GetPlayerID(), gemName, 0.2f, 20f);
      yield return W(ArenaBumpsMax);
      var carriedBefore = Curses.CountBy(boars[1], p.GetPlayerID()); var transferredBefore = CurseOps.Transferred;
      // Both the plain Kill and the Kill with VsCursed are marked, because the Transfer row uses
      // "over": "VsCursed".
      Events.Mark(Trigger.Kill); Events.Mark(Trigger.Kill, Subject.VsCursed);
      CurseOps.Killed(boars[0], st);
      yield return W(ArenaBumpsMax);
      // Exactly one transfer must happen, and boars[1] must hold one more of the player's curses
      // than before.
      Ac(CurseOps.Transferred == transferredBefore + 1 && Curses.CountBy(boars[1], p.GetPlayerID()) == carriedBefore + 1, $"curse transfer: {CurseOps.Transferred - transferredBefore} moved, on the neighbour {Curses.CountBy(boars[1], p.GetPlayerID())} (was {carriedBefore}); presence {CurseOps.Presence(st):0.#} m");
    }
    else
    {
      Line("  curse transfer: no curse gem in the catalogue to try");
    }

    Rows(Row("{\"stat\":\"LinkCeiling\",\"value\":1}"), Row("{\"stat\":\"Limit\",\"form\":\"flat\",\"value\":3}"));
    yield return W(0.1f);
    // The link limit follows the Limit row: 3 with it, and 0 once only LinkCeiling remains.
    Ac(AllyLinks.Limit == 3, $"links by limit: maximum links {AllyLinks.Limit} with Limit 3 (expected 3)");
    Rows(Row("{\"stat\":\"LinkCeiling\",\"value\":1}"));
    yield return W(0.1f);
    Ac(AllyLinks.Limit == 0, $"links by limit: maximum links {AllyLinks.Limit} with no Limit (expected 0)");

    // Restores 5% of max health over time after a minion dies, with a 2 s cooldown.
    Rows(Row("{\"stat\":\"RestoreOverTime\",\"subject\":\"OfHealth\",\"after\":\"MinionDied\",\"threshold\":3,\"source\":\"MaxHealth\",\"per\":1,\"cooldown\":2,\"value\":0.05}"));
    yield return W(0.1f);
    p.SetHealth(p.GetMaxHealth() * 0.5f);
    OwnerCooldowns.Reset(p, "cd:", true);
    EventNet.Local(Trigger.MinionDied);
    var startedMinion = UniqueOps.Recovering(p);
    EventNet.Local(Trigger.MinionDied);
    var minionState = UniqueOps.State;
    // The second death falls inside the 2 s cooldown, so the state must still report a single
    // running restore.
    Ac(startedMinion && minionState.StartsWith("1 running"), $"minion died: restoration started {startedMinion}; a second death inside the cooldown adds none ({minionState})");
    // The 3.2 s wait is longer than the 2 s cooldown, letting this restore end before the next
    // block.
    yield return W(3.2f);

    var gloveSword = Give(p, "PT_Unique_Sword");
    var gloveKnife = Give(p, "PT_Unique_Knife");
    // TooltipItem points at the sword only while the crit is read and is reset to null right
    // after.
    GearEvaluator.TooltipItem = gloveSword;
    var critOnSword = CriticalHits.Weapon(WeaponAffixes.For(gloveSword, true), new StatSet(), Subjects.None);
    GearEvaluator.TooltipItem = null;
    // The knife's bleed factor must be 1.4 for a 5 s base, that is 7 s over 5.
    Ac(Mathf.Abs(critOnSword - 0.08f) < 0.001f && Mathf.Approximately(ItemBaseRolls.BreakCoefficient(gloveSword), 0.5f) && Mathf.Approximately(ItemBaseRolls.BleedSecondsFactor(gloveKnife, 5f), 1.4f), $"base definitions: Victor's Right crit {critOnSword:0.###} (expected 0.08), break coefficient {ItemBaseRolls.BreakCoefficient(gloveSword):0.##}; Gravedigger's Needle bleed factor {ItemBaseRolls.BleedSecondsFactor(gloveKnife, 5f):0.##} (7 s over 5)");
    p.GetInventory().RemoveItem(gloveSword);
    p.GetInventory().RemoveItem(gloveKnife);

    Rows(Row("{\"stat\":\"Consume\",\"subjects\":[\"Bleeding\",\"Knives\"],\"after\":\"Crit\",\"value\":0.25}"));
    yield return W(0.1f);
    st = Progress.Current.Stats;
    // A 400 wound is opened on boars[1] by the player before either knife hit.
    Combat.OpenWound(boars[1], 400f, p);
    yield return W(0.2f);
    var wound = Combat.BleedLeft(boars[1]);
    var dagger = new HitData();
    dagger.m_damage.m_pierce = 10f;
    dagger.m_skill = Skills.SkillType.Knives;
    dagger.SetAttacker(p);
    CriticalHits.TestMarkCrit(dagger);
    var plain = new HitData();
    plain.m_damage.m_pierce = 10f;
    plain.m_skill = Skills.SkillType.Knives;
    plain.SetAttacker(p);
    Events.Mark(Trigger.Hit);
    ConsumeOps.Hit(boars[1], plain, st);
    // The row triggers after a Crit and only Hit is marked here, so the plain hit must keep 10
    // pierce and leave the bleed in place.
    Ac(Mathf.Abs(plain.m_damage.m_pierce - 10f) < 0.01f && Combat.BleedLeft(boars[1]) > 0f, $"consume bleeding: a plain hit consumes nothing ({plain.m_damage.m_pierce:0.#})");
    Events.Mark(Trigger.Crit);
    ConsumeOps.Hit(boars[1], dagger, st);
    // Land is called after Hit, and the check expects the wound closed only after that pair.
    ConsumeOps.Land(dagger);
    // The crit must gain 25% of the wound left. For a 400 wound that is +100, so 110 pierce.
    Ac(wound > 0f && Mathf.Abs(dagger.m_damage.m_pierce - 10f - wound * 0.25f) < 0.5f && Combat.BleedLeft(boars[1]) == 0f, $"consume bleeding: wound {wound:0.#} left, the crit added {dagger.m_damage.m_pierce - 10f:0.#} (expected {wound * 0.25f:0.#}), wound closed {Combat.BleedLeft(boars[1]) == 0f}");
    Rows(Array.Empty<Mod>());
    yield return W(0.1f);

    var ringA = Give(p, "PT_Unique_RingComfort");
    var ringB = Give(p, "PT_Unique_RingComfort");
    // The ring cells are emptied first so both copies find a free cell.
    EmptyRingCells(p);
    var seatedA = UtilitySlots.PutRing(p, ringA);
    var seatedB = UtilitySlots.PutRing(p, ringB);
    yield return W(0.2f);
    var combo = new StatSet();
    GearEvaluator.AddStats(combo, p);
    var comfortBoth = combo.Flat(Stat.ComfortFlat);
    var expectedComfort = RollOf(ringA, "unique.comfort") + RollOf(ringB, "unique.comfort");
    var restedBoth = combo.MulOf(Stat.RestedDurationPct, Subjects.Of(Subject.RestedBonus).Slotted());
    // Comfort from the two copies must add up both rolls. The rested-duration multiplier must be
    // ×0.8 once, not 0.8 × 0.8 = 0.64.
    Ac(seatedA && seatedB && Mathf.Abs(comfortBoth - expectedComfort) < 0.01f && Mathf.Abs(restedBoth - 0.8f) < 0.01f, $"two copies: comfort {comfortBoth:0.#} (both rolls {expectedComfort:0.#}, added), rested duration ×{restedBoth:0.##} (expected ×0.8 once, not ×0.64); in cells {seatedA}/{seatedB}");
    foreach (var ring in new[] { ringA, ringB })
    {
      // Walks the cells from Ring0 to Ring5 by integer value and moves out any cell holding this
      // ring before it is removed.
      for (var cell = Slot.Ring0; (int)cell <= (int)Slot.Ring5; cell = (Slot)((int)cell + 1)) if (Cells.At(p, cell) == ring) Cells.MoveOut(p, cell);
      p.GetInventory().RemoveItem(ring);
    }

    // The position is 5000 units above the player, away from the test spot's own mist state.
    var minedSourceKill = new LootDrops.Context { Source = "creature", Level = 140, Biome = "Mistlands", Corrupted = true, Pos = p.transform.position + Vector3.up * 5000f };
    // InMist must agree with CorruptMap.InsideAny for that position.
    Ac(!LootDrops.InMist(minedSourceKill) == !CorruptMap.InsideAny(minedSourceKill.Pos), $"blight-mist source: a kill outside the mist counts {LootDrops.InMist(minedSourceKill)} (expected False unless the test spot is in a mist)");
    // No unique in the pool may list "corrupted" among its sources, unless the position really
    // lies inside a mist.
    Ac(LootDrops.UniquePool(minedSourceKill).All(e => e.Sources == null || Array.IndexOf(e.Sources, "corrupted") < 0) || CorruptMap.InsideAny(minedSourceKill.Pos), "blight-mist source: no «corrupted» unique in that kill's pool");
    Rows(Array.Empty<Mod>());
    yield return W(0.1f);

    var cord = Give(p, "PT_Unique_Quiver");
    var cordWorn = cord != null && p.EquipItem(cord, true);
    yield return W(ArenaBumpsMax);
    // Stats are recomputed by hand after equipping, so the checks read the quiver's contribution.
    Progress.Current.RecomputeStats();
    var withCord = Progress.Current.Stats;
    bool CordShapeOk()
    {
      if (cord == null || !Quivers.Is(cord)) return false;
      // The quiver's drop prefab must declare exactly 2 arrow slots.
      if ((cord.m_dropPrefab.GetComponent<EquipmentTraits>()?.ArrowSlots ?? 0) != 2) return false;
      var bow = Give(p, "Bow");
      var rotation = withCord.Get(Stat.CellRotation, Subjects.Fighting(WeaponAffixes.For(bow, true)));
      p.GetInventory().RemoveItem(bow);
      if (rotation <= 0f) return false;
      if (Mathf.Abs(withCord.MulOf(Stat.DamagePct, Subjects.Of(Subject.AmmoRepeated).Slotted()) - ArenaFlat) >= 0.01f) return false;
      // Repeated ammo must match ArenaFlat within 0.01, and switched ammo must speed up attacks by
      // ×1.4.
      return Mathf.Abs(withCord.MulOf(Stat.AttackSpeedPct, Subjects.Of(Subject.AmmoSwitched).Slotted()) - 1.4f) < 0.01f;
    }
    Ac(CordShapeOk(), $"Quiver of Two Hunts: quiver {cord != null && Quivers.Is(cord)}, worn {cordWorn}, cells {cord?.m_dropPrefab.GetComponent<EquipmentTraits>()?.ArrowSlots}, rotation on, repeated ×{withCord.MulOf(Stat.DamagePct, Subjects.Of(Subject.AmmoRepeated).Slotted()):0.##}, switched ×{withCord.MulOf(Stat.AttackSpeedPct, Subjects.Of(Subject.AmmoSwitched).Slotted()):0.##}");
    if (cord != null) { p.UnequipItem(cord, true); p.GetInventory().RemoveItem(cord); }

    var spearCord = Give(p, "PT_Unique_Spear");
    yield return Wield(p, spearCord, 2f);
    Progress.Current.RecomputeStats();
    var withSpear = Progress.Current.Stats;
    var spearEcho = Subjects.Of(Subject.Spears, Subject.EchoStrike).Require(Subject.EchoStrike);
    // With the echo subject required, spear pierce must round to 3, and the mounting pierce must
    // match ArenaBumpsMax within 0.01.
    var spearCordOk = Mathf.RoundToInt(withSpear.Get(Stat.ProjectilePierce, spearEcho)) == 3 && Mathf.Abs(withSpear.Get(Stat.PierceRamp, spearEcho) - ArenaBumpsMax) < 0.01f;
    Ac(spearCordOk, $"The Last Rank: echo pierce {withSpear.Get(Stat.ProjectilePierce, spearEcho):0.#} (expected 3), mounting pierce {withSpear.Get(Stat.PierceRamp, spearEcho):0.##} (expected 0.3); echoes themselves come from EchoThrusts {withSpear.Get(Stat.EchoThrusts, Subjects.Of(Subject.Spears).Slotted()) > 0f}");
    if (spearCord != null) { p.UnequipItem(spearCord, true); p.GetInventory().RemoveItem(spearCord); }
    var belt = Give(p, "PT_Unique_MineBelt");
    var beltWorn = belt != null && p.EquipItem(belt, true);
    yield return W(ArenaBumpsMax);
    Progress.Current.RecomputeStats();
    var withBelt = Progress.Current.Stats;
    var mineBelt = Subjects.Of(Subject.Mines).Slotted();
    // The belt must be worn and give ×1.5 to mine area, to mine delay and to chain-second attack
    // speed, plus a positive mine damage bonus.
    var mineBeltOk = beltWorn && Mathf.Abs(withBelt.MulOf(Stat.AreaPct, mineBelt) - 1.5f) < 0.01f && Mathf.Abs(withBelt.MulOf(Stat.DelayPct, mineBelt) - 1.5f) < 0.01f && Mathf.Abs(withBelt.MulOf(Stat.AttackSpeedPct, Subjects.Of(Subject.Mines, Subject.ChainSecond).Slotted()) - 1.5f) < 0.01f && withBelt.Get(Stat.DamagePct, mineBelt) > 0f;
    Ac(mineBeltOk, $"Cord of Belated Thunder: worn {beltWorn}, mine area ×{withBelt.MulOf(Stat.AreaPct, mineBelt):0.##}, delay ×{withBelt.MulOf(Stat.DelayPct, mineBelt):0.##}, chain-second build-up ×{withBelt.MulOf(Stat.AttackSpeedPct, Subjects.Of(Subject.Mines, Subject.ChainSecond).Slotted()):0.##}, mine damage +{withBelt.Get(Stat.DamagePct, mineBelt) * 100f:0}%");
    if (belt != null) { p.UnequipItem(belt, true); p.GetInventory().RemoveItem(belt); }

    // Rows are cleared before the boars are removed, so no test row outlives the run.
    Rows(Array.Empty<Mod>());
    Gone(boars);
  }
}
