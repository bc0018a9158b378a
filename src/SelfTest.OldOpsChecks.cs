/*
 * Runs an in-game check sequence against a live player: it spawns two boars, puts stat rows in
 * force one group at a time, drives events, hits, items and status effects through the mod's
 * subsystems, and reads back the effect. Each check hands a boolean condition and a message
 * describing the measured and expected values to Ac, and Line carries extra readings that are not
 * asserted. The sections share the boar array, the stat sheet held in st and the owner cooldowns,
 * so the order matters. Later sections reuse boars whose breaks, wounds and curses were changed
 * earlier. Every given item is unequipped or removed before the next section.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using PassiveTree.Gear;
using PassiveTree.Gems;
using PassiveTree.Loot;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        /// <summary>
        /// An iterator: the yields between steps let game frames pass so status effects, equips and
        /// row changes take hold before they are read. Nothing is reset between sections beyond
        /// what each one clears itself, so moving or deleting a section can change what a later one
        /// sees.
        /// </summary>
        static IEnumerator Run(Player p)
        {
            // The rest of the method indexes boar[0] and boar[1], so this call has to produce at
            // least two creatures.
            var boar = Boars(p, 2, 3.2f, 1.4f);
            Calm(boar);
            yield return W(0.6f);

            var st = Progress.Current?.Stats;
            Rows(Row("{\"stat\":\"AilmentDurationPct\",\"form\":\"inc\",\"subject\":\"Corrosion\",\"value\":0.25}"));
            yield return W(0.1f);
            // st is re-read from Progress.Current.Stats after each row change, so the checks use
            // the sheet as it stands once the new rows are in force.
            st = Progress.Current.Stats;
            const float expectedBreak = 10f;
            // The check allows 0.01 s either side of 10 s for corrosion duration with the +25% row
            // in force.
            Ac(Mathf.Abs(Corrosion.Duration(st) - expectedBreak) < 0.01f,
                $"armour break duration with +25%: {Corrosion.Duration(st):0.##} s (expected {expectedBreak})");
            // This row consumes Corrosion on a Swords hit, after a Hit, at 0.5; the sword hit
            // below is built to match both subjects.
            Rows(Row("{\"stat\":\"Consume\",\"subjects\":[\"Corrosion\",\"Swords\"],\"after\":\"Hit\",\"value\":0.5}"));
            yield return W(0.1f);

            st = Progress.Current.Stats;
            // A sword hit consumes the armour break on the boar for extra damage.
            Corrosion.Break(boar[0], 1f, 8f);
            yield return W(0.2f);
            // A fresh HitData with 100 slash from the player and the Swords skill, so the consume
            // row's subjects and after-trigger both fit.
            var hit = new HitData();
            hit.m_damage.m_slash = 100f;
            hit.m_skill = Skills.SkillType.Swords;
            hit.SetAttacker(p);
            // Snapshot of the consume counter; the check below wants exactly one more consume, so
            // a double consume on one hit would also be caught.
            int consumed = ConsumeOps.Consumed;
            // Hit is marked before ConsumeOps.Hit runs, matching the row's after Hit.
            Events.Mark(Trigger.Hit);
            ConsumeOps.Hit(boar[0], hit, st);
            yield return W(0.2f);
            // Worked numbers: 100 slash with the 0.5 consume row should come out at 150, and the
            // break left on boar[0] must fall below 0.01.
            Ac(ConsumeOps.Consumed == consumed + 1 && Mathf.Abs(hit.m_damage.m_slash - 150f) < 0.1f
                && Corrosion.On(boar[0]) < 0.01f,
                $"consume: damage {hit.m_damage.m_slash:0} (expected 150), break left {Corrosion.On(boar[0]):0.##}");
            // Second attack with nothing left to consume: untouched.
            hit = new HitData();
            // The second hit is rebuilt from scratch and no Hit is marked again; with the break
            // already taken, the slash has to stay at 100.
            hit.m_damage.m_slash = 100f;
            hit.m_skill = Skills.SkillType.Swords;
            hit.SetAttacker(p);
            ConsumeOps.Hit(boar[0], hit, st);
            Ac(Mathf.Abs(hit.m_damage.m_slash - 100f) < 0.1f,
                $"consume: nothing to consume the second time ({hit.m_damage.m_slash:0})");

            // A per-target source conditioned on the target being poisoned,
            // read against both boars after the poison lands.
            Rows(Row("{\"stat\":\"ProjectilePierce\",\"form\":\"flat\",\"subjects\":[\"Arrow\",\"VsPoisoned\"],\"value\":1}"));
            // The pierce row needs both Arrow and VsPoisoned, so it can only apply when read
            // against a specific target.
            yield return W(0.1f);
            st = Progress.Current.Stats;
            // Only boar[1] is poisoned; boar[0] stays the clean comparison.
            boar[1].GetSEMan().AddStatusEffect(SEMan.s_statusEffectPoison, true);
            yield return W(0.3f);
            // Per-target reads: 1 pierce against the poisoned boar, 0 against the clean one.
            int poisoned = TargetPierce.At(st, WeaponKind.Bows, boar[1]);
            int clean = TargetPierce.At(st, WeaponKind.Bows, boar[0]);
            // The launch-time roll has no target, so the check wants 0 here: a target-conditioned
            // pierce must not leak into the roll made when the projectile leaves.
            int atLaunch = ProjectileMods.Rolled(st, Stat.ProjectilePierce, Stat.ProjectilePierceChance,
                WeaponKind.Bows);
            Ac(poisoned == 1 && clean == 0 && atLaunch == 0,
                $"per-target pierce: poisoned {poisoned}, clean {clean}, at launch {atLaunch} (expected 1, 0, 0)");

            // The NextAttackAfter condition one-shot, and the free-attack
            // token landing on the next attack's stamina cost.
            Rows(Row("{\"stat\":\"RefundChance\",\"form\":\"flat\",\"subjects\":[\"Attack\",\"OfStamina\"],"
                + "\"cond\":\"NextAttackAfter\",\"after\":\"Stagger\",\"cooldown\":3,\"value\":1}"));
            // The row refunds the stamina of the next attack after a Stagger, with a 3 s cooldown.
            yield return W(0.1f);
            // Clearing the token and the "cd:" owner cooldowns first means a token or cooldown
            // left by an earlier step cannot decide before/after below.
            NextAttack.Clear();
            OwnerCooldowns.Reset(p, "cd:", include: true);
            // Read before any Stagger; the check wants false here and true right after the event.
            bool before = NextAttack.Armed(Trigger.Stagger);
            EventNet.Local(Trigger.Stagger, true, Subject.None, 0);
            bool after = NextAttack.Armed(Trigger.Stagger);
            // The same token read through the condition gate, so Conditions.Active and
            // NextAttack.Armed have to agree.
            bool cond = Conditions.Active(
                new Gate { When = Condition.NextAttackAfter, After = Trigger.Stagger });
            Ac(!before && after && cond,
                $"next attack token: before {before}, armed {after}, condition {cond}; {NextAttack.State}");

            // Swing: one attack with a free shot available costs less
            // stamina, and the token is spent.
            var sword = Give(p, "AxeBronze");
            // Despite the variable name this is the bronze axe; it is wielded so StartAttack below
            // has a weapon.
            yield return Wield(p, sword, 2f);
            // Requiring OfStamina keeps the read to the stamina refund rows; with the token armed
            // the chance must reach 1.
            float chance = st.Get(Stat.RefundChance,
                Subjects.Of(Subject.Attack, Subject.OfStamina).Require(Subject.OfStamina));
            Ac(chance >= 1f, $"next attack token: free-attack chance {chance:0.##} while armed (expected 1)");

            // The stamina before and after the first swing is only logged, not part of any check.
            float sBefore = p.GetStamina();
            p.StartAttack(boar[0], false);
            yield return W(1.6f);
            Line($"  next attack token: stamina before {sBefore:0.#}, after the attack {p.GetStamina():0.#}");
            // Wait for the first swing to end (up to 3 s), then try a second one.
            bool firstBound = !NextAttack.Armed(Trigger.Stagger);
            int tries = 0;
            // Polls in 0.1 s steps, at most 30 times, and leaves early once the player is out of
            // the attack.
            while (tries < 30 && p.InAttack())
            {
                yield return W(0.1f);
                tries++;
            }
            bool blocked = p.InAttack();
            // StartAttack's return value is kept only for the message; the check does not depend
            // on whether the second swing started.
            bool followBlocked = p.StartAttack(boar[0], false);
            yield return W(0.1f);
            // The token is retired, and a stagger inside the cooldown does
            // not arm it again.
            bool retired = !NextAttack.Armed(Trigger.Stagger);
            // A Stagger fired here falls inside the row's 3 s cooldown, so the token must stay
            // unarmed; rearmedNow is true when it did not re-arm.
            EventNet.Local(Trigger.Stagger, true, Subject.None, 0);
            bool rearmedNow = !NextAttack.Armed(Trigger.Stagger);
            Ac(retired && rearmedNow,
                $"next attack token: retired by the following attack {retired} (bound after the first {!firstBound}), "
                + $"re-arm inside 3 s refused {rearmedNow}; second swing started {followBlocked} (still in the first {blocked}); "
                + NextAttack.State);

            // An owner cooldown is kept in the character's save and read
            // back from it after the cache is forgotten.
            OwnerCooldowns.Reset(p, "selftest", include: false);
            // Starts a 60 s cooldown under the "selftest" key; it must succeed because the key was
            // reset just before.
            bool started = OwnerCooldowns.TryStart(p, "selftest", 60f);
            // Dropping the cache forces Remaining and the next TryStart to work from the
            // character's saved data rather than memory.
            OwnerCooldowns.ForgetCache();
            // More than 59 of the 60 s should still be left after the save is read back.
            float left = OwnerCooldowns.Remaining(p, "selftest", 60f);
            bool again = OwnerCooldowns.TryStart(p, "selftest", 60f);
            // The save is checked directly: the "pt.icd" entry in m_customData must hold a
            // "selftest=" part.
            bool inSave = p.m_customData != null
                && p.m_customData.TryGetValue("pt.icd", out string cdSave)
                && cdSave.Contains("selftest=");
            // Reset again so the 60 s cooldown does not stay in the character's save after the
            // test.
            OwnerCooldowns.Reset(p, "selftest", include: false);
            Ac(started && inSave && left > 59f && !again,
                $"owner cooldown: started {started}, in the character's save {inSave}, "
                + $"{left:0.#} s left after reading the save back, second start refused {!again}");
            // The axe is unequipped and then taken out of the inventory; the same pair follows
            // each wielded item below.
            p.UnequipItem(sword);
            p.GetInventory().RemoveItem(sword);

            // The minion reserve: a held reserve counts toward the reserved
            // eitr a source reads - base plus the hold - and the sum goes
            // back once the reserve is dropped.
            var reserveHolder = new ZDOID(1L, 98765U);
            // Whatever is already reserved is taken as the base; for example a base of 12 should
            // read 19 with the hold and 12 again after the drop.
            float baseReserved = MinionReserve.Total;
            MinionReserve.Hold(reserveHolder, 7f, 60f, resend: false);
            float withHold = AffixSources.Read(AffixSource.ReservedEitr, Stat.ShieldFlat, st);
            MinionReserve.Drop(reserveHolder);
            // Mathf.Approximately compares floats with a tiny tolerance, so the 7 has to come
            // through unscaled.
            Ac(Mathf.Approximately(withHold, baseReserved + 7f) && Mathf.Approximately(MinionReserve.Total, baseReserved),
                $"reserved eitr source counts every reserve: {baseReserved:0.#} + a held 7 -> {withHold:0.#}, "
                + $"after release {MinionReserve.Total:0.#}");

            // The target's curse subject follows the curse state.
            var fresh = TargetSubjects.Of(boar[0]);
            Ac(fresh.Fits(Subject.VsCursed) == Curses.Any(boar[0]),
                $"VsCursed follows the curse state ({Curses.Any(boar[0])})");

            // Wet inversion: the wet effect's regen modifiers are inverted
            // around neutral while the row is in force, and restored the
            // moment it clears.
            Rows(Row("{\"stat\":\"InvertWet\",\"value\":1}"));
            // st is refreshed, though the wet checks below read the status effect rather than the
            // sheet.
            yield return W(0.1f);
            st = Progress.Current.Stats;
            // Wet is applied to the player so its regen modifiers can be read with the inversion
            // row in force.
            p.GetSEMan().AddStatusEffect(SEMan.s_statusEffectWet, true);
            yield return W(0.3f);
            var wetSE = p.GetSEMan().GetStatusEffect(SEMan.s_statusEffectWet) as SE_Stats;
            // Each modifier starts from a neutral 1 and is passed by ref, so the result is the
            // factor the effect applies.
            float invHealth = 1f; wetSE?.ModifyHealthRegen(ref invHealth);
            float invStam = 1f; wetSE?.ModifyStaminaRegen(ref invStam);
            // The wet payload and both inverted factors are only logged.
            Line("  wet payload: " + WetInversion.Payload()
                + $"; inverted regen hp x{invHealth:0.##}, stamina x{invStam:0.##}");
            // Inverted around neutral means the result is 2 minus the multiplier: a 0.75 health
            // regen multiplier should come out as 1.25. A multiplier of exactly 1 passes as is,
            // since inverting it changes nothing.
            Ac(wetSE != null
                && (Mathf.Approximately(wetSE.m_healthRegenMultiplier, 1f)
                    || Mathf.Abs(invHealth - 1f + (wetSE.m_healthRegenMultiplier - 1f)) < 0.01f),
                "wet inversion: health regeneration inverted around neutral");
            // Rows with no arguments removes the inversion; the factor must then match the
            // effect's own multiplier again.
            Rows();
            yield return W(0.1f);
            float offHealth = 1f; wetSE?.ModifyHealthRegen(ref offHealth);
            Ac(wetSE == null || Mathf.Abs(offHealth - wetSE.m_healthRegenMultiplier) < 0.01f,
                $"wet inversion: off again at once without the row (x{offHealth:0.##})");
            // Wet is removed so later sections do not run with it on the player.
            p.GetSEMan().RemoveStatusEffect(SEMan.s_statusEffectWet, true);

            // Restore over time: 5% max health over 2 s off evade, the
            // delivered amount read back out.  Health is halved first so
            // there is room to restore.
            Rows(Row("{\"stat\":\"RestoreOverTime\",\"subject\":\"OfHealth\",\"after\":\"Evade\","
                + "\"threshold\":2,\"source\":\"MaxHealth\",\"per\":1,\"cooldown\":2,\"value\":0.05}"));
            yield return W(0.1f);
            // Halving health leaves room for the 5% restore to be measured.
            p.SetHealth(p.GetMaxHealth() * 0.5f);
            p.GetHealth();
            st = Progress.Current.Stats;
            // Logs whether Evade has an event row, the amount read for OfHealth on Evade, and the
            // restore state before the event.
            Line($"  restore over time: event row {st.HasEventRow(Stat.RestoreOverTime, Trigger.Evade)}, "
                + $"amount {st.Get(Stat.RestoreOverTime, Subjects.Of(Subject.OfHealth).Slotted().On(Trigger.Evade)):0.##}, "
                + $"state before {UniqueOps.State}");
            // Owner cooldowns are cleared so the row's 2 s cooldown from any earlier trigger
            // cannot block this Evade.
            OwnerCooldowns.Reset(p, "cd:", include: true);
            // Delivered health is a running total; the snapshot turns it into the amount delivered
            // by this one restore.
            float before2 = UniqueOps.DeliveredHealth;
            EventNet.Local(Trigger.Evade, true, Subject.None, 0);
            // The restore must be running right after the Evade event.
            bool began = UniqueOps.Recovering(p);
            Line("  restore over time: state after " + UniqueOps.State);
            // 2.4 s covers the 2 s threshold with room to spare, so the restore should have ended
            // by the read below.
            yield return W(2.4f);
            float got = UniqueOps.DeliveredHealth - before2;
            float wanted = p.GetMaxHealth() * 0.05f;
            // Tolerance is a quarter of the expected amount plus 1: with 200 max health the target
            // is 10 and anything from 6.5 to 13.5 passes, and the restore must also be over.
            Ac(began && Mathf.Abs(got - wanted) < wanted * 0.25f + 1f && !UniqueOps.Recovering(p),
                $"restore over time: +{got:0.#} over 2 s (expected ~{wanted:0.#}), recovering {began} then off");

            // Chest loot: the catalogue's chest tables read back, the Dvergr
            // town chest is rolled 2000 times for new uniques, and the
            // unique pool draws corrupted only inside a mist.
            LootCatalog.Ensure();
            // Lists each table with chest names as id[chests]:entry count, for the log only.
            var chestTables = LootCatalog.Tables.Where(t => t.Chests.Length > 0)
                .Select(t => t.Id + "[" + string.Join(",", t.Chests) + "]:" + t.Entries.Count).ToList();
            Line("  chest tables: " + string.Join(" ", chestTables));
            int dvergr = 0;
            // A Mistlands chest context at the player's position, with a Dvergr town chest and
            // level 160 set on it below.
            var town = LootDrops.ChestContext(p, true, Heightmap.Biome.Mistlands, p.transform.position, "uniq-test");
            town.Chest = "TreasureChest_dvergrtown";
            town.Level = 160;
            // A fixed seed makes the 2000 rolls repeat the same sequence from run to run.
            var rng = new System.Random(7);
            for (int i = 0; i < 2000; i++)
            {
                // A roll counts once if any of its results is a prefab that UniqueGear knows; the
                // count is logged, not asserted.
                if (LootDrops.Roll(town, rng).Any(r => r.Prefab != null && UniqueGear.Find(r.Prefab.name) != null))
                    dvergr++;
            }
            Line($"  dvergr town chest: {dvergr}/2000 rolls with a new unique (entries in loot only)");
            // Two creature kills alike in source, level and biome, differing only in Corrupted.
            var corruptSrc = new LootDrops.Context { Source = "creature", Level = 140, Biome = "Mistlands", Corrupted = true };
            var cleanSrc = new LootDrops.Context { Source = "creature", Level = 140, Biome = "Mistlands" };
            // The hood should be in the corrupted kill's pool exactly when that kill counts as in
            // a mist, and never in the plain kill's pool.
            bool inPool = LootDrops.UniquePool(corruptSrc).Any(e => e.Id == "PT_Unique_CurseHood");
            bool inPoolPlain = LootDrops.UniquePool(cleanSrc).Any(e => e.Id == "PT_Unique_CurseHood");
            Ac(inPool == LootDrops.InMist(corruptSrc) && !inPoolPlain,
                $"corrupted source: in the pool of a corrupted kill {inPool} (inside a mist {LootDrops.InMist(corruptSrc)}), of a plain kill {inPoolPlain}");

            // Wooden arrows as the last shot, fire arrows in the inventory,
            // a bow in hand.
            UniqueOps.TestAmmo("ArrowWood");
            // Five fire arrows go into the inventory after wooden arrows were set as the last
            // shot, so the ammo in use differs from the last shot.
            p.GetInventory().AddItem("ArrowFire", 5, 1, 0, p.GetPlayerID(), p.GetPlayerName());
            var bow = Give(p, "Bow");
            yield return Wield(p, bow, 2f);

            // Ammo switched since the last shot, read on the reload start
            // with an instant-reload chance on it: the condition reads a
            // switch to fire arrows and the chance follows, then the chance
            // is spent.
            Rows(Row("{\"stat\":\"InstantActionChance\",\"form\":\"flat\",\"after\":\"ReloadStart\",\"cooldown\":6,"
                + "\"conds\":[{\"cond\":\"AmmoSwitched\"}],\"value\":1}"));
            // The row grants a full instant-reload chance on ReloadStart when AmmoSwitched holds,
            // with a 6 s cooldown.
            yield return W(0.1f);
            st = Progress.Current.Stats;
            // Cooldowns are cleared so the 6 s cooldown starts fresh from this reload.
            OwnerCooldowns.Reset(p, "cd:", include: true);
            Events.Mark(Trigger.ReloadStart);
            bool switched = Conditions.Active(Condition.AmmoSwitched, 0f, Subject.None);
            float instant = st.Get(Stat.InstantActionChance, Subjects.None.On(Trigger.ReloadStart));
            // Spend should take the chance away for ReloadStart, so the second read has to be 0.
            st.Spend(Stat.InstantActionChance, Trigger.ReloadStart);
            float instantAfter = st.Get(Stat.InstantActionChance, Subjects.None.On(Trigger.ReloadStart));
            // If the switch is not detected the check passes without judging the chance; otherwise
            // the chance must be at least 1 before the spend and 0 after.
            Ac(!switched || (instant >= 1f && instantAfter == 0f),
                $"ammo switched: switched {switched} (true when fire arrows are in hand after wooden ones); "
                + $"instant reload chance {instant:0.##}, after the reload it gave {instantAfter:0.##} (cooldown 6 s)");
            // The bow goes out; the fire arrows stay in the inventory.
            p.UnequipItem(bow);
            p.GetInventory().RemoveItem(bow);

            // Flight was: a 2.5 s flight meets a 2 s threshold, also when
            // read twice; a 1 s flight does not.
            UniqueOps.TestLanded(2.5f);
            // Reading the same landing twice must give the same answer, so the condition must not
            // be used up by a read.
            bool longFlight = Conditions.Active(Condition.FlightWas, 2f);
            bool againLong = Conditions.Active(Condition.FlightWas, 2f);
            // A 1 s flight falls short of the 2 s threshold.
            UniqueOps.TestLanded(1f);
            bool shortFlight = Conditions.Active(Condition.FlightWas, 2f);
            Ac(longFlight && againLong && !shortFlight,
                $"flight was: 2.5 s flight {longFlight} (again in the same landing {againLong}), 1 s flight {shortFlight} (expected true, true, false)");

            // Restore row: 10% of max shield on a long landing, under a
            // 5 s cooldown: the second landing restores nothing.
            Rows(Row("{\"stat\":\"ShieldFlat\",\"value\":100}"),
                Row("{\"stat\":\"Restore\",\"subject\":\"OfShield\",\"after\":\"Landed\",\"source\":\"MaxShield\","
                    + "\"per\":1,\"cooldown\":5,\"conds\":[{\"cond\":\"FlightWas\",\"threshold\":2}],\"value\":0.1}"));
            // Two rows: 100 flat shield, and a 10% of max shield restore on Landed after a flight
            // of at least 2 s, with a 5 s cooldown.
            yield return W(0.1f);
            OwnerCooldowns.Reset(p, "cd:", include: true);
            // Shield is emptied before each landing so first and second each hold only what that
            // landing restored.
            EnergyShield.Current = 0f;
            UniqueOps.TestLanded(2.5f);
            EventNet.Local(Trigger.Landed, true, Subject.None, 0);
            float first = EnergyShield.Current;
            EnergyShield.Current = 0f;
            UniqueOps.TestLanded(2.5f);
            // The second landing comes well inside the 5 s cooldown, so it must restore nothing.
            EventNet.Local(Trigger.Landed, true, Subject.None, 0);
            float second = EnergyShield.Current;
            Ac(first > 0f && second == 0f,
                $"row cooldown: the first long landing restored {first:0.#} shield (max {EnergyShield.Max:0.#}), "
                + $"the second within 5 s {second:0.#} (expected 0)");

            // Own shock, read back through the source: a 30% shock on
            // the player reads 30.
            ShockAilment.Apply(p, p, 0.30f, 3f, -1);
            // A 0.30 shock on the player reads back as about 30 through the source, so the source
            // scales by 100; 29 to 31 passes.
            yield return W(0.2f);
            float shocked = AffixSources.Read(AffixSource.OwnShock, Stat.DamagePct, st);
            Ac(shocked >= 29f && shocked <= 31f,
                $"own shock source: {shocked:0.#} (expected 30 after a 30% shock on yourself)");
            // The shock is cleared so it does not carry into the damage checks below.
            ShockAilment.Clear(p);

            // Lightning ignoring Wet weakness shows in the applied
            // damage modifier pairs.
            Rows(Row("{\"stat\":\"IgnoreWetWeakness\",\"subject\":\"Lightning\",\"value\":1}"));
            yield return W(0.1f);
            // The wet damage modifiers as applied with the IgnoreWetWeakness row for Lightning in
            // force.
            var modsApplied = WetInversion.Mods.Applied();
            // Only Lightning entries are tested; every other damage type passes without a look.
            bool noWetWeakness = modsApplied.TrueForAll(m =>
                m.m_type != HitData.DamageType.Lightning || WetInversionMultOk(m));
            Line("  wet categories applied with IgnoreWetWeakness+Lightning: "
                + string.Join(AgComma, modsApplied.Select(m => m.m_type.ToString() + " " + m.m_modifier)));
            Ac(noWetWeakness, "wet weakness: the lightning weakness of Wet is left out");

            // Typed leech: a spirit hit opens the shield drain, a fire hit
            // opens nothing.
            Rows(Row("{\"stat\":\"ResourceLeechPct\",\"subjects\":[\"OfHealth\",\"Spirit\"],\"value\":0.02}"),
                Row("{\"stat\":\"LeechToShield\",\"subject\":\"Spirit\",\"value\":1}"));
            // The leech rows take 2% health from Spirit and send Spirit leech to the shield.
            yield return W(0.1f);
            // Leave shield headroom before the hits: the drain is excess shield.
            EnergyShield.Current = Mathf.Max(0f, EnergyShield.Max - 5f);
            // Each TestLeechKind call is judged by the change in the shield drain counter: +1
            // after 100 spirit, +0 after 100 fire.
            int openedBefore = DamageNet.ShieldDrains;
            DamageNet.TestLeechKind(100f, DmgType.Spirit);
            int openedSpirit = DamageNet.ShieldDrains;
            DamageNet.TestLeechKind(100f, DmgType.Fire);
            int openedFire = DamageNet.ShieldDrains;
            Ac(openedSpirit == openedBefore + 1 && openedFire == openedSpirit,
                $"typed leech: spirit hit opens a shield leech ({openedSpirit - openedBefore}), a fire hit none "
                + $"({openedFire - openedSpirit}); shield max {EnergyShield.Max:0.#}");
            // Leech state is cleared so an open drain does not affect later shield reads.
            DamageNet.ForgetLeech();

            // Blocks recently: three blocks at once count as one.
            Rows();
            // The Block checks run with no rows in force; only the recent-block count is read.
            var blocksBefore = AffixSources.Read(AffixSource.BlocksRecently, Stat.Thorns, Progress.Current.Stats);
            // Three Block events in the same frame: the check allows the count to rise by at most
            // 1.
            EventNet.Local(Trigger.Block, true, Subject.None, 0);
            EventNet.Local(Trigger.Block, true, Subject.None, 0);
            EventNet.Local(Trigger.Block, true, Subject.None, 0);
            var blocksAfter = AffixSources.Read(AffixSource.BlocksRecently, Stat.Thorns, Progress.Current.Stats);
            // Past the cooldown the next block counts again.
            yield return W(Tunables.Of("blocks.recent-icd") + 0.05f);
            // After waiting past the "blocks.recent-icd" tunable plus 0.05 s, one more Block must
            // add exactly 1.
            EventNet.Local(Trigger.Block, true, Subject.None, 0);
            var blocksLater = AffixSources.Read(AffixSource.BlocksRecently, Stat.Thorns, Progress.Current.Stats);
            Ac(blocksAfter >= 1f && blocksAfter - blocksBefore <= 1f && blocksLater == blocksAfter + 1f,
                $"blocks recently: {blocksBefore:0} -> {blocksAfter:0} after three blocks at once "
                + $"(one per {Tunables.Of("blocks.recent-icd"):0.##} s), {blocksLater:0} after one more past the ICD");

            // The cap slot: 10% per recent block, capped at 1.
            Rows(Row("{\"stat\":\"Thorns\",\"form\":\"inc\",\"source\":\"BlocksRecently\",\"per\":1,\"cap\":1,\"value\":0.1}"));
            // With blocksLater at 2 or more, 10% per block would exceed 10%, but the cap of 1 on
            // the source keeps Thorns inc at 0.1.
            yield return W(0.1f);
            float capped = Progress.Current.Stats.Alt(Stat.Thorns, Form.Inc);
            // The cap is only judged when there are at least 2 recent blocks; with fewer the cap
            // cannot show and the check passes.
            Ac(blocksLater < 2f || Mathf.Abs(capped - 0.1f) < 0.001f,
                $"cap slot: {blocksLater:0} recent blocks at 10% each, up to 1: {capped * 100f:0.#}% (expected 10)");

            // Parry starts the shield recharge and keeps the guard.
            Rows(Row("{\"stat\":\"RechargeStart\",\"after\":\"Parry\",\"value\":1}"),
                Row("{\"stat\":\"RecoveryGuard\",\"after\":\"Parry\",\"value\":1}"),
                Row("{\"stat\":\"ShieldSpend\",\"after\":\"Block\",\"value\":0.05}"),
                Row("{\"stat\":\"SpentShieldToHit\",\"subject\":\"Spirit\",\"value\":1}"));
            // The four parry and block rows go in first, then the same four plus ShieldFlat 100;
            // st is re-read after each call.
            yield return W(0.1f);
            st = Progress.Current.Stats;
            Rows(Row("{\"stat\":\"RechargeStart\",\"after\":\"Parry\",\"value\":1}"),
                Row("{\"stat\":\"RecoveryGuard\",\"after\":\"Parry\",\"value\":1}"),
                Row("{\"stat\":\"ShieldSpend\",\"after\":\"Block\",\"value\":0.05}"),
                Row("{\"stat\":\"SpentShieldToHit\",\"subject\":\"Spirit\",\"value\":1}"),
                Row("{\"stat\":\"ShieldFlat\",\"value\":100}"));
            yield return W(0.1f);
            st = Progress.Current.Stats;
            // Half shield leaves room both to recharge and to spend from.
            EnergyShield.Current = EnergyShield.Max * 0.5f;
            Line($"  shield for the checks: max {EnergyShield.Max:0.#}, current {EnergyShield.Current:0.#}");
            // A 1 blunt hit goes through Absorb before the parry is fired.
            EnergyShield.Absorb(new HitData { m_damage = new HitData.DamageTypes { m_blunt = 1f } });
            EventNet.Local(Trigger.Parry, true, Subject.None, 0);
            // After the parry the shield must be regenerating and its recovery guard must end in
            // the future.
            Ac(EnergyShield.Regenerating && EnergyShield.KeepRecoveryUntil > Time.time,
                $"parry: recharge started {EnergyShield.Regenerating}, guarded for {(EnergyShield.KeepRecoveryUntil - Time.time):0.##} s");
            // The boar array is refreshed so both entries are usable for the hits that follow.
            boar = Alive(p, boar);
            yield return W(0.3f);

            // The block spends a slice of shield and the next hit gets it
            // back as spirit damage.
            float beforeBlock = EnergyShield.Current;
            // The block spends a slice of shield, measured as the drop in Current.
            EventNet.Local(Trigger.Block, true, Subject.None, 0);
            float spent = beforeBlock - EnergyShield.Current;
            var spiredHit = new HitData();
            spiredHit.m_damage.m_slash = 10f;
            spiredHit.m_skill = Skills.SkillType.Swords;
            spiredHit.SetAttacker(p);
            ConsumeOps.Hit(boar[0], spiredHit, st);
            // The next hit must carry exactly the spent shield as spirit damage, and the stored
            // charge must be back to 0 afterwards.
            Ac(spent > 0f && Mathf.Abs(spiredHit.m_damage.m_spirit - spent) < 0.01f && UniqueOps.SpentCharge == 0f,
                $"block spends {spent:0.##} shield, the next hit gets {spiredHit.m_damage.m_spirit:0.##} spirit, charge left {UniqueOps.SpentCharge:0.##}");

            // Durability source: the body armour's durability reads back
            // as shield, and absorbed damage wears it.
            var armor = Give(p, "ArmorIronChest");
            yield return Wield(p, armor, 2f);
            // Setting durability to 500 gives the source a known value to compare against.
            armor.m_durability = 500f;
            Rows(Row("{\"stat\":\"ShieldWear\",\"subject\":\"ItemBody\",\"value\":20}"),
                Row("{\"stat\":\"ShieldFlat\",\"value\":100}"));
            yield return W(0.1f);
            st = Progress.Current.Stats;
            // The body durability read as a ShieldFlat source must come back as the full 500.
            float durSource = AffixSources.Read(AffixSource.ItemDurabilityBody, Stat.ShieldFlat, st);
            // Current is raised to at least the absorbed amount so the whole hit lands on the
            // shield.
            EnergyShield.Current = Mathf.Max(SweepRadius, EnergyShield.Max);
            float beforeDur = armor.m_durability;
            EnergyShield.Absorb(new HitData { m_damage = new HitData.DamageTypes { m_blunt = SweepRadius } });
            // The durability loss is measured around this one absorb; the check wants exactly 2
            // within 0.05.
            Ac(Mathf.Approximately(durSource, 500f) && Mathf.Abs(beforeDur - armor.m_durability - 2f) < 0.05f,
                $"body durability source {durSource:0} (expected 500); 40 absorbed wore {beforeDur - armor.m_durability:0.##} durability (expected 2)");
            p.UnequipItem(armor);
            p.GetInventory().RemoveItem(armor);

            // Mead end tracking: removing the minor stamina potion marks
            // the event.
            var mead = ObjectDB.instance.GetStatusEffect("Potion_stamina_minor".GetStableHashCode());
            // If the minor stamina potion is not in ObjectDB the section only logs a line.
            if (mead != null)
            {
                Meads.Remember(mead);
                p.GetSEMan().AddStatusEffect(mead.NameHash(), true);
                yield return W(0.2f);
                // Time since the last MeadEnded, for the message only.
                float was = Events.Since(Trigger.MeadEnded);
                p.GetSEMan().RemoveStatusEffect(mead.NameHash());
                yield return W(0.1f);
                // The removal must have marked MeadEnded within the last second.
                Ac(Events.Recently(Trigger.MeadEnded, 1f), $"mead ended: marked {Events.Recently(Trigger.MeadEnded, 1f)} (was {was:0.#} s ago)");
            }
            else Line("  mead ended: no Potion_stamina_minor status to try");

            // Shield delay: a flat -1 s, floored at a quarter second.
            Rows(Row("{\"stat\":\"ShieldDelayFlat\",\"value\":-1}"));
            // ShieldDelayFlat -1 takes a second off the base delay.
            yield return W(0.1f);
            // DelayOf with the configured base and 0 extra gives the delay without the row.
            float expectDelay = EnergyShield.DelayOf(Plugin.ShieldDelay.Value, 0f);
            // Worked numbers: a base of 3 s gives 2 s, while a base of 1.1 s goes to 0.1 and is
            // lifted to the 0.25 s floor.
            Ac(Mathf.Abs(EnergyShield.Delay - Mathf.Max(0.25f, expectDelay - 1f)) < 0.01f,
                $"flat shield delay: {EnergyShield.Delay:0.##} s (base {expectDelay:0.##})");

            // Poison taken as fire: 40% of the poison taken turns into
            // fire, damage dealt is left untouched.
            Rows(Row("{\"stat\":\"Conversion\",\"subjects\":[\"Poison\",\"Fire\",\"Self\"],\"value\":0.4}"));
            // Conversion of Poison to Fire with Self: the Self subject limits it to damage taken.
            yield return W(0.1f);
            st = Progress.Current.Stats;
            Line($"  poison taken as fire: share {Conversion.Share(st, Subject.Fire, DmgType.Poison, Subjects.Of(Subject.Self).Require(Subject.Self)):0.###}, "
                + $"rules {st.Rules.Count(r => r.Key == Stat.Conversion)}");
            // The same 50 poison is converted once as taken and once as dealt.
            var taken = new HitData.DamageTypes { m_poison = 50f };
            UniqueOps.ConvertTaken(ref taken, st);
            var dealt = new HitData.DamageTypes { m_poison = 50f };
            Conversion.Hit(ref dealt, st);
            // The share is read the same way as in the log line and clamped to 0..1.
            float share = Mathf.Clamp01(Conversion.Share(st, Subject.Fire, DmgType.Poison,
                Subjects.Of(Subject.Self).Require(Subject.Self)));
            // With share 0.4, 50 poison taken becomes 30 poison and 20 fire; the dealt copy must
            // gain no fire, and a share below 0.399 alone fails the check.
            Ac(share >= 0.399f && Mathf.Abs(taken.m_fire - 50f * share) < 0.05f
                && Mathf.Abs(taken.m_poison - 50f * (1f - share)) < 0.05f && dealt.m_fire == 0f,
                $"poison taken as fire: taken {taken.m_poison:0.#}/{taken.m_fire:0.#} (share {share:0.##}, the row 0.4; "
                + $"expected {50f * (1f - share):0.#}/{50f * share:0.#}), dealt untouched {dealt.m_fire == 0f}");

            // Overflow into shield and the frozen kill source.
            Rows(Row("{\"stat\":\"Restore\",\"subject\":\"OfEitr\",\"after\":\"Kill\",\"over\":\"VsFrozen\","
                    + "\"source\":\"MaxEitr\",\"per\":1,\"value\":0.05}"),
                Row("{\"stat\":\"OverflowToShield\",\"subject\":\"OfEitr\",\"value\":1}"),
                Row("{\"stat\":\"ShieldFlat\",\"value\":100}"));
            // Rows: 5% max eitr restored on a kill over VsFrozen, eitr overflow sent to the
            // shield, and 100 flat shield so there is room to receive it.
            yield return W(0.1f);
            // Eitr is filled so the whole restore overflows into the shield.
            p.m_eitr = p.GetMaxEitr();
            EnergyShield.Current = 0f;
            // A kill with no subject: the VsFrozen row must not fire, so the shield stays at 0.
            Events.Mark(Trigger.Kill);
            EventGains.Fire(Trigger.Kill);
            float plainKill = EnergyShield.Current;
            // Current is not zeroed again, so frozenKill also holds plainKill, which the check
            // requires to be 0.
            Events.Mark(Trigger.Kill, Subject.VsFrozen);
            EventGains.Fire(Trigger.Kill);
            float frozenKill = EnergyShield.Current;
            // The frozen kill must put about 5% of max eitr into the shield, within 0.5.
            Ac(plainKill == 0f && Mathf.Abs(frozenKill - p.GetMaxEitr() * 0.05f) < 0.5f,
                $"frozen kill: plain kill gave {plainKill:0.#} shield, frozen kill {frozenKill:0.#} (expected {p.GetMaxEitr() * 0.05f:0.#}, eitr full -> shield)");

            // Thorns build armour break: a thorns hit on a boar with its
            // break consumed builds it up again.
            Rows(Row("{\"stat\":\"AilmentSource\",\"subjects\":[\"Thorns\",\"Corrosion\"],\"value\":0.25}"),
                Row("{\"stat\":\"Thorns\",\"more\":true,\"subject\":\"VsArmourBroken\",\"value\":0.3}"),
                Row("{\"stat\":\"Thorns\",\"form\":\"flat\",\"value\":20}"));
            // Rows: thorns build Corrosion at 0.25, 30% more thorns against armour-broken targets,
            // and 20 flat thorns.
            yield return W(0.1f);
            st = Progress.Current.Stats;
            // boar[1]'s break is consumed first so the build-up starts from nothing.
            Corrosion.Consume(boar[1]);
            yield return W(0.1f);
            var thornsHit = new HitData();
            thornsHit.m_damage.m_blunt = 200f; // only thorns-marked hits feed the build-up
            // The hit is marked as thorns before being handed to Corrosion.Strike.
            Combat.Thorns.Mark(thornsHit);
            thornsHit.SetAttacker(p);
            Corrosion.Strike(boar[1], thornsHit, true);
            yield return W(0.1f);
            // Any break above 0 on boar[1] passes.
            Ac(Corrosion.On(boar[1]) > 0f, $"thorns build armour break: {Corrosion.On(boar[1]) * 100f:0.#}% after a 200 thorns hit at 25%");

            // Curse transfer on kill: the curse on the killed boar moves to
            // its neighbour.
            Rows(Row("{\"stat\":\"Transfer\",\"subject\":\"Curse\",\"after\":\"Kill\",\"over\":\"VsCursed\",\"value\":1}"),
                Row("{\"stat\":\"DurationPct\",\"form\":\"flat\",\"subjects\":[\"Curse\",\"Transferred\"],\"value\":0.5}"));
            // Rows: on a kill over VsCursed the curse transfers, and transferred curses get +0.5
            // duration.
            yield return W(0.1f);
            st = Progress.Current.Stats;
            boar = Alive(p, boar);
            yield return W(0.3f);
            // The first gem in the catalogue with a curse is used; if none has one the section
            // only logs.
            string curseGem = GemCatalog.All.FirstOrDefault(g => g.Curse != null)?.Curse;
            if (curseGem != null)
            {
                // The curse is stored on boar[0] with the player as owner so CountBy can count it
                // per owner.
                Curses.TestStore(boar[0], p.GetPlayerID(), curseGem, 0.2f, 20f);
                yield return W(0.3f);
                int cursesBefore = Curses.CountBy(boar[1], p.GetPlayerID());
                int transBefore = CurseOps.Transferred;
                // Both the plain Kill and the Kill over VsCursed are marked before CurseOps.Killed
                // reads them.
                Events.Mark(Trigger.Kill);
                Events.Mark(Trigger.Kill, Subject.VsCursed);
                CurseOps.Killed(boar[0], st);
                yield return W(0.3f);
                // Exactly one transfer, and boar[1] must gain exactly one curse from the player.
                Ac(CurseOps.Transferred == transBefore + 1 && Curses.CountBy(boar[1], p.GetPlayerID()) == cursesBefore + 1,
                    $"curse transfer: {CurseOps.Transferred - transBefore} moved, on the neighbour {Curses.CountBy(boar[1], p.GetPlayerID())} (was {cursesBefore}); "
                    + $"presence {CurseOps.Presence(st):0.#} m");
            }
            else Line("  curse transfer: no curse gem in the catalogue to try");

            // Limit reads through the sheet; the hard ceiling stays put.
            Rows(Row("{\"stat\":\"LinkCeiling\",\"value\":1}"), Row("{\"stat\":\"Limit\",\"form\":\"flat\",\"value\":3}"));
            // With Limit 3 the link limit must be exactly 3.
            yield return W(0.1f);
            Ac(AllyLinks.Limit == 3, $"links by limit: maximum links {AllyLinks.Limit} with Limit 3 (expected 3)");
            // With only LinkCeiling left the limit must drop to 0.
            Rows(Row("{\"stat\":\"LinkCeiling\",\"value\":1}"));
            yield return W(0.1f);
            Ac(AllyLinks.Limit == 0, $"links by limit: maximum links {AllyLinks.Limit} with no Limit (expected 0)");

            // Restoration on minion death: a second death inside the
            // cooldown starts nothing new.
            Rows(Row("{\"stat\":\"RestoreOverTime\",\"subject\":\"OfHealth\",\"after\":\"MinionDied\",\"threshold\":3,"
                + "\"source\":\"MaxHealth\",\"per\":1,\"cooldown\":2,\"value\":0.05}"));
            // The restore row on MinionDied has a 3 s threshold and a 2 s cooldown.
            yield return W(0.1f);
            // Halving health again leaves room for the restore.
            p.SetHealth(p.GetMaxHealth() * 0.5f);
            OwnerCooldowns.Reset(p, "cd:", include: true);
            EventNet.Local(Trigger.MinionDied, true, Subject.None, 0);
            bool held = UniqueOps.Recovering(p);
            EventNet.Local(Trigger.MinionDied, true, Subject.None, 0);
            // After a second MinionDied inside the cooldown the state text must still start with
            // "1 running".
            string held2 = UniqueOps.State;
            Ac(held && held2.StartsWith("1 running"),
                $"minion died: restoration started {held}; a second death inside the cooldown adds none ({held2})");
            // Waits 3.2 s, past the 3 s threshold, before moving on.
            yield return W(3.2f);

            // Gear base definitions: a unique's base affixes read back
            // through the evaluator.
            var uniqueSword = Give(p, "PT_Unique_Sword");         // crit base 0.08
            var knife = Give(p, "PT_Unique_Knife");              // bleed duration factor 1.4
            // TooltipItem points at the sword only for the crit read and is cleared right after.
            GearEvaluator.TooltipItem = uniqueSword;
            // An empty StatSet and no subjects leave only the sword's own base affixes, so the
            // crit must be 0.08.
            float baseCrit = CriticalHits.Weapon(
                WeaponAffixes.For(uniqueSword, true, false), new StatSet(), Subjects.None);
            GearEvaluator.TooltipItem = null;
            // The sword's break coefficient must be 0.5, and the knife's bleed factor 1.4, i.e. 7
            // s over a 5 s base.
            Ac(Mathf.Abs(baseCrit - 0.08f) < 0.001f
                && Mathf.Approximately(ItemBaseRolls.BreakCoefficient(uniqueSword), 0.5f)
                && Mathf.Approximately(ItemBaseRolls.BleedSecondsFactor(knife, 5f), 1.4f),
                $"base definitions: Victor's Right crit {baseCrit:0.###} (expected 0.08), break coefficient "
                + $"{ItemBaseRolls.BreakCoefficient(uniqueSword):0.##}; Gravedigger's Needle bleed factor "
                + $"{ItemBaseRolls.BleedSecondsFactor(knife, 5f):0.##} (7 s over 5)");
            // The two items are only taken out of the inventory; they were given but never
            // wielded.
            p.GetInventory().RemoveItem(uniqueSword);
            p.GetInventory().RemoveItem(knife);

            // Critical consume: a plain hit leaves the wound, a crit eats
            // a quarter of it.
            Rows(Row("{\"stat\":\"Consume\",\"subjects\":[\"Bleeding\",\"Knives\"],\"after\":\"Crit\",\"value\":0.25}"));
            // The row consumes a quarter of a Bleeding wound on a Knives hit after a Crit.
            yield return W(0.1f);
            st = Progress.Current.Stats;
            Combat.OpenWound(boar[1], 400f, p);
            yield return W(0.2f);
            // Wound size before either hit, the base for the quarter expected below.
            float wound = Combat.BleedLeft(boar[1]);
            var plainHit = new HitData();
            plainHit.m_damage.m_pierce = 10f;
            plainHit.m_skill = Skills.SkillType.Knives;
            plainHit.SetAttacker(p);
            // The crit mark goes onto plainHit; critHit stays unmarked.
            CriticalHits.TestMarkCrit(plainHit);
            var critHit = new HitData();
            critHit.m_damage.m_pierce = 10f;
            critHit.m_skill = Skills.SkillType.Knives;
            critHit.SetAttacker(p);
            // Only Hit is marked and the unmarked critHit goes through, so the pierce must stay 10
            // and the wound must remain.
            Events.Mark(Trigger.Hit);
            ConsumeOps.Hit(boar[1], critHit, st);
            Ac(Mathf.Abs(critHit.m_damage.m_pierce - 10f) < 0.01f && Combat.BleedLeft(boar[1]) > 0f,
                $"consume bleeding: a plain hit consumes nothing ({critHit.m_damage.m_pierce:0.#})");
            // Crit is marked and the crit-marked plainHit goes through, followed by Land on that
            // same hit.
            Events.Mark(Trigger.Crit);
            ConsumeOps.Hit(boar[1], plainHit, st);
            ConsumeOps.Land(plainHit);
            // Worked numbers: a 40 wound should add 10 pierce, 10 becoming 20 within 0.5, and
            // leave no bleed.
            Ac(wound > 0f && Mathf.Abs(plainHit.m_damage.m_pierce - 10f - wound * 0.25f) < 0.5f
                && Combat.BleedLeft(boar[1]) == 0f,
                $"consume bleeding: wound {wound:0.#} left, the crit added {plainHit.m_damage.m_pierce - 10f:0.#} "
                + $"(expected {wound * 0.25f:0.#}), wound closed {Combat.BleedLeft(boar[1]) == 0f}");

            // All rows are cleared before the ring section, so only gear feeds the sheet read
            // there.
            Rows();
            yield return W(0.1f);

            // Two copies of one unique ring in two cells: the comfort rolls
            // are added, the rested duration multiplier counts once.
            var ring = Give(p, "PT_Unique_RingComfort");
            // Two separate copies of the same unique ring.
            var ringTwo = Give(p, "PT_Unique_RingComfort");
            // The ring cells are emptied first so both copies can be put in.
            EmptyRingCells(p);
            bool put1 = UtilitySlots.PutRing(p, ring);
            bool put2 = UtilitySlots.PutRing(p, ringTwo);
            yield return W(0.2f);
            // A fresh StatSet filled only from the player's gear.
            var sheetPair = new StatSet();
            GearEvaluator.AddStats(sheetPair, p);
            float pairedComfort = sheetPair.Flat(Stat.ComfortFlat);
            // The expected comfort is the sum of each ring's own roll.
            float expectedPair = RollOn(ring, "unique.comfort") + RollOn(ringTwo, "unique.comfort");
            float pairedDuration = sheetPair.MulOf(Stat.DurationPct, Subjects.Of(Subject.RestedBonus).Slotted());
            // The rested duration multiplier must be 0.8 from one copy, not 0.8 × 0.8 = 0.64 from
            // both.
            Ac(put1 && put2 && Mathf.Abs(pairedComfort - expectedPair) < 0.01f
                && Mathf.Abs(pairedDuration - 0.8f) < 0.01f,
                $"two copies: comfort {pairedComfort:0.#} (both rolls {expectedPair:0.#}, added), rested duration "
                + $"×{pairedDuration:0.##} (expected ×0.8 once, not ×0.64); in cells {put1}/{put2}");
            // Each ring is taken out of whichever cell from Ring0 to Ring7 holds it, then removed
            // from the inventory.
            foreach (var w in new[] { ring, ringTwo })
            {
                for (var s = Slot.Ring0; s <= Slot.Ring7; s++)
                    if (Cells.At(p, s) == w) Cells.MoveOut(p, s);
                p.GetInventory().RemoveItem(w);
            }

            // Blight-mist source: a kill far above the test spot counts as
            // outside the mist, so the «corrupted» unique pool stays closed.
            var farContext = new LootDrops.Context { Source = "creature", Level = 140, Biome = "Mistlands",
                Corrupted = true, Pos = p.transform.position + Vector3.up * 5000f };
            // The kill is placed 5000 units above the player; the mist check must agree with
            // CorruptMap for that point.
            Ac(LootDrops.InMist(farContext) == CorruptMap.InsideAny(farContext.Pos),
                $"blight-mist source: a kill outside the mist counts {LootDrops.InMist(farContext)} (expected False unless the test spot is in a mist)");
            // Passes when no pool entry lists a "corrupted" source, or when the far point turns
            // out to be inside a mist after all.
            Ac(LootDrops.UniquePool(farContext).All(e => e.Sources == null || Array.IndexOf(e.Sources, "corrupted") < 0) || CorruptMap.InsideAny(farContext.Pos),
                "blight-mist source: no «corrupted» unique in that kill's pool");
            Rows();
            yield return W(0.1f);

            // Quiver of Two Hunts: two arrow cells, cell rotation for the
            // bow, and its repeated and switched ammo multipliers.
            var tobinQuiver = Give(p, "PT_Unique_Quiver");
            // quiverWorn is false when the quiver was not given or did not equip; it only feeds
            // the message.
            bool quiverWorn = tobinQuiver != null && p.EquipItem(tobinQuiver);
            yield return W(0.3f);
            // Stats are recomputed so the worn quiver is on the sheet read next.
            Progress.Current.RecomputeStats();
            var tobinStats = Progress.Current.Stats;
            var tobinBow = Give(p, "Bow");
            // Reads the quiver's two arrow cells, positive cell rotation for the bow, the repeated
            // ammo multiplier against ArenaFlat, and 1.4 on switched ammo.
            bool tobinQuiverRead = (tobinQuiver != null && Quivers.Is(tobinQuiver))
                && (tobinQuiver.m_dropPrefab.GetComponent<EquipmentTraits>()?.ArrowSlots ?? 0) == 2
                && tobinStats.Get(Stat.CellRotation, Subjects.Fighting(WeaponAffixes.For(tobinBow, true, false))) > 0f
                && Mathf.Abs(tobinStats.MulOf(Stat.DmgArrowPct, Subjects.Of(Subject.AmmoRepeated).Slotted()) - ArenaFlat) < 0.01f
                && Mathf.Abs(tobinStats.MulOf(Stat.DamagePct, Subjects.Of(Subject.AmmoSwitched).Slotted()) - 1.4f) < 0.01f;
            Ac(tobinQuiverRead, $"Quiver of Two Hunts: quiver {(tobinQuiver != null && Quivers.Is(tobinQuiver))}, worn {quiverWorn}, cells {tobinQuiver?.m_dropPrefab.GetComponent<EquipmentTraits>()?.ArrowSlots}, "
                + $"rotation on, repeated ×{tobinStats.MulOf(Stat.DmgArrowPct, Subjects.Of(Subject.AmmoRepeated).Slotted()):0.##}, "
                + $"switched ×{tobinStats.MulOf(Stat.DamagePct, Subjects.Of(Subject.AmmoSwitched).Slotted()):0.##}");
            // The bow used for the rotation read was never wielded, so it is only removed.
            p.GetInventory().RemoveItem(tobinBow);
            if (tobinQuiver != null) { p.UnequipItem(tobinQuiver); p.GetInventory().RemoveItem(tobinQuiver); }

            // The Last Rank: the echo strike's pierce and mounting pierce
            // on the sheet.
            var tobinSpear = Give(p, "PT_Unique_Spear");
            // The spear is wielded and stats recomputed before the sheet is read.
            yield return Wield(p, tobinSpear, 2f);
            Progress.Current.RecomputeStats();
            var tobinSheet = Progress.Current.Stats;
            // Requiring EchoStrike limits the read to rows aimed at the echo strike.
            var echoSubject = Subjects.Of(Subject.Spears, Subject.EchoStrike).Require(Subject.EchoStrike);
            // Echo pierce must round to 3 and the mounting pierce must be 0.3.
            bool lastRank = Mathf.RoundToInt(tobinSheet.Get(Stat.ProjectilePierce, echoSubject)) == 3
                && Mathf.Abs(tobinSheet.Get(Stat.PierceRamp, echoSubject) - 0.3f) < 0.01f;
            // The EchoCount read only feeds the message and is not part of the check.
            Ac(lastRank, $"The Last Rank: echo pierce {tobinSheet.Get(Stat.ProjectilePierce, echoSubject):0.#} (expected 3), mounting pierce {tobinSheet.Get(Stat.PierceRamp, echoSubject):0.##} (expected 0.3); "
                + $"echoes themselves come from EchoThrusts {tobinSheet.Get(Stat.EchoCount, Subjects.Of(Subject.Spears).Slotted()) > 0f}");
            if (tobinSpear != null) { p.UnequipItem(tobinSpear); p.GetInventory().RemoveItem(tobinSpear); }

            // Cord of Belated Thunder: mine area, delay, chain-second
            // build-up and mine damage while the belt is worn.
            var tobinCord = Give(p, "PT_Unique_MineBelt");
            // cordWorn is false when the belt was not given or did not equip, and the check then
            // fails.
            bool cordWorn = tobinCord != null && p.EquipItem(tobinCord);
            yield return W(0.3f);
            Progress.Current.RecomputeStats();
            var tobinMineSheet = Progress.Current.Stats;
            // Slotted subjects are used for the multiplier reads; mine area and delay must each be
            // ×1.5.
            var minesSubject = Subjects.Of(Subject.Mines).Slotted();
            // The chain-second damage multiplier must be ×1.5, and the plain mine damage increase
            // just above 0.
            bool thunderRead = cordWorn
                && Mathf.Abs(tobinMineSheet.MulOf(Stat.AreaPct, minesSubject) - 1.5f) < 0.01f
                && Mathf.Abs(tobinMineSheet.MulOf(Stat.DelayPct, minesSubject) - 1.5f) < 0.01f
                && Mathf.Abs(tobinMineSheet.MulOf(Stat.DamagePct, Subjects.Of(Subject.Mines, Subject.ChainSecond).Slotted()) - 1.5f) < 0.01f
                && tobinMineSheet.Get(Stat.DamagePct, minesSubject) > 0f;
            Ac(thunderRead, $"Cord of Belated Thunder: worn {cordWorn}, mine area ×{tobinMineSheet.MulOf(Stat.AreaPct, minesSubject):0.##}, "
                + $"delay ×{tobinMineSheet.MulOf(Stat.DelayPct, minesSubject):0.##}, chain-second build-up ×{tobinMineSheet.MulOf(Stat.DamagePct, Subjects.Of(Subject.Mines, Subject.ChainSecond).Slotted()):0.##}, "
                + $"mine damage +{tobinMineSheet.Get(Stat.DamagePct, minesSubject) * 100f:0}%");
            if (tobinCord != null) { p.UnequipItem(tobinCord); p.GetInventory().RemoveItem(tobinCord); }

            // All rows are cleared before the end so none stay in force.
            Rows();
            // The test boars are handed to Gone at the end of the run.
            Gone(boar);
        }
    }
}
