/*
 * Runs as one coroutine whose steps depend on order. Each Rows call replaces the whole active mod
 * set, and a wait after it lets Progress.Current.Stats catch up before anything is read. Private
 * clocks and flags (EnergyShield.lastHit, EvadeFollowUps.counterReady, MovementOps.lastKill,
 * Stealth.concealing) are read through Harmony's Traverse. The plain-attack distance measured
 * early is the baseline for the countermove check later. Both spawned greydwarfs are removed and
 * the mods emptied at the end.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree;

public static partial class SelfTest
{
    // t928 systems test: evasion, energy shield, countermove, dodge triggers and stealth.
    private static IEnumerator T928(Player p)
    {
        Clear(p);
        List<string> worn = new List<string>();
        // Only pieces whose evasion at their own quality is above zero are equipped; the rest go
        // back out of the inventory, so worn names exactly the gear feeding the rating.
        foreach (string id in new[] { "ArmorLeatherChest", "ArmorLeatherLegs", "HelmetLeather", "ArmorTrollLeatherChest", "ArmorTrollLeatherLegs", "HelmetTrollLeather", "CapeDeerHide" })
        {
            ItemDrop.ItemData armour = GiveRaw(p, id);
            if (armour != null)
            {
                if (EquipmentDefences.Of(armour, armour.m_quality, -1f).Evasion > 0f)
                {
                    p.EquipItem(armour);
                    worn.Add(id);
                }
                else
                {
                    p.GetInventory().RemoveItem(armour);
                }
            }
        }

        ItemDrop.ItemData knife = Give(p, "KnifeFlint");
        p.EquipItem(knife);
        // WaitForSecondsRealtime ignores Time.timeScale, so these pauses last the same whatever
        // the game speed.
        yield return new WaitForSecondsRealtime(0.5f);
        Vector3 forward = Fwd(p);
        Vector3 spot = p.transform.position;
        // enemies[0] is used below, so this spawn must yield at least one character.
        List<Character> enemies = Spawn("Greydwarf", new[] { spot + forward * 1.8f });
        yield return new WaitForSecondsRealtime(ArenaFlat);
        Still(enemies);
        Character enemy = enemies[0];
        // The same flat shield mod is passed in every later row set, so the shield stays present
        // while the other mods change.
        Mod rainy = new Mod(Stat.ShieldFlat, 50f, false) { Form = Form.Flat };
        Rows(new[] { new Mod(Stat.GlancingChance, -5f, false), rainy });
        yield return new WaitForSecondsRealtime(0.5f);
        // Baseline rating, taken before any evasion mod is active.
        float rating = Evasion.Rating(p, Progress.Current.Stats);

        // plain attack reach, the baseline for the countermove
        Put(enemy, spot + forward * 1.8f, p);
        Look(p, enemy);
        Vector3 path = p.transform.position;
        // Stamina is topped up so the attack is not refused for lack of it.
        p.AddStamina(999f);
        p.StartAttack(null, false);
        yield return new WaitForSecondsRealtime(0.6f);
        // Distance covered 0.6 s into a plain attack; the countermove check compares against it.
        float plainClose = Vector3.Distance(path, p.transform.position);
        yield return new WaitForSecondsRealtime(0.8f);

        // t928 passive evasion
        Rows(new[] { new Mod(Stat.GlancingChance, -5f, false), rainy, new Mod(Stat.EvasionRatingPct, 2f, false), new Mod(Stat.MasteryEvasion1, 1f, false), new Mod(Stat.MasteryEvasion2, 1f, false) });
        yield return new WaitForSecondsRealtime(0.5f);
        // Read after the wait so the stats include the new rows.
        float boosted = Evasion.Rating(p, Progress.Current.Stats);
        // Expected evades are chance times 20; for example, chance 0.35 predicts about 7.
        float chance = Evasion.Chance(boosted, Evasion.Accuracy(enemy));
        // rbEvades is a running total, so only the difference counts these 20 hits.
        int evadesBefore = rbEvades;
        for (int hit = 0; hit < 20; hit++)
        {
            // The enemy is placed again before every hit in case a hit has moved it.
            Put(enemy, p.transform.position + Fwd(p) * 1.8f, p);
            Take(p, enemy, 1f, 0);
            yield return new WaitForSecondsRealtime(0.12f);
        }

        int evaded = rbEvades - evadesBefore;
        // Healing to full keeps the later shield hits from killing the player.
        p.SetHealth(p.GetMaxHealth());
        Line("  t928 passive evasion (EvasionRatingPct=2, worn " + (worn.Count > 0 ? string.Join(",", worn) : "nothing with evasion") + "): rating " + F(rating) + " -> " + F(boosted) + " (expected x3), chance vs this greydwarf " + F(chance * 100f) + "%, evaded " + evaded.ToString() + " of " + 20.ToString() + " (expected about " + F(chance * 20f) + ")");

        // t928 Keep the Rune: a hit inside the window after an evade must not restart
        // the shield delay, a hit after it must
        bool evadeForced = false;
        // An evade is forced when none happened or the keep window would end within a second, so
        // the next check starts inside a fresh window.
        if (evaded == 0 || Time.time > EnergyShield.KeepRecoveryUntil - 1f)
        {
            EvadeFollowUps.Evaded(enemy);
            rbLastEvade = Time.time;
            evadeForced = true;
        }

        // For example, an evade at 100.0 with KeepRecoveryUntil at 102.5 gives 2.5 s, printed
        // against the tunable.
        float keepWindow = EnergyShield.KeepRecoveryUntil - rbLastEvade;
        Rows(Quiet(new[] { rainy, new Mod(Stat.MasteryEvasion1, 1f, false), new Mod(Stat.MasteryEvasion2, 1f, false) }));
        yield return null;
        Traverse shieldClock = Traverse.Create(typeof(EnergyShield));
        // An unchanged lastHit after the next hit means the hit did not restart the shield delay.
        float hitBefore = shieldClock.Field<float>("lastHit").Value;
        Take(p, enemy, 5f, 0);
        float hitInside = shieldClock.Field<float>("lastHit").Value;
        // Max with zero covers a window that has already ended; the extra 0.2 s lands the second
        // hit clearly after it.
        float untilOver = Mathf.Max(0f, EnergyShield.KeepRecoveryUntil - Time.time) + 0.2f;
        yield return new WaitForSeconds(untilOver);
        Take(p, enemy, 5f, 0);
        // After the window, lastHit should match the current Time.time to within 0.05 s.
        float hitAfter = shieldClock.Field<float>("lastHit").Value;
        p.SetHealth(p.GetMaxHealth());
        Line("  t928 Keep the Rune" + (evadeForced ? " (evade called through EvadeFollowUps.Evaded)" : "") + ": window " + F(keepWindow) + " s (expected " + F(Tunables.Of("evasion.keep-rune")) + "); a landed hit inside it restarts the shield delay " + (Mathf.Abs(hitInside - hitBefore) > 0.001f).ToString() + " (expected False), after it " + (Mathf.Abs(hitAfter - Time.time) < 0.05f).ToString() + " (expected True)");
        yield return new WaitForSecondsRealtime(0.5f);

        // t928 Countermove: an evade readies a longer-reaching attack
        Put(enemy, p.transform.position + Fwd(p) * 1.8f, p);
        Look(p, enemy);
        EvadeFollowUps.Evaded(enemy);
        // True here means Evaded granted the counter token.
        bool evadeCalled = Traverse.Create(typeof(EvadeFollowUps)).Field<bool>("counterReady").Value;
        path = p.transform.position;
        p.AddStamina(999f);
        bool attacked = p.StartAttack(null, false);
        yield return new WaitForSecondsRealtime(0.6f);
        float closed = Vector3.Distance(path, p.transform.position);
        // The token counts as spent when counterReady is false after the attack.
        bool counted = !Traverse.Create(typeof(EvadeFollowUps)).Field<bool>("counterReady").Value;
        // For example, a plain reach of 1.2 m and a tunable of 1.5 give an expected 2.7 m.
        Line("  t928 Countermove: token after an evade " + evadeCalled.ToString() + ", attack started " + attacked.ToString() + ", moved " + F(closed) + " m vs plain attack " + F(plainClose) + " m, token spent " + counted.ToString() + " (expected token True, moved about " + F(plainClose + Tunables.Of("evasion.countermove-distance")) + " m = plain + " + F(Tunables.Of("evasion.countermove-distance")) + ", spent True)");
        yield return new WaitForSecondsRealtime(1f);

        // t928 on dodge roll: a dodge restores stamina through its trigger, and the
        // dodged-recently bonus holds only while the roll is recent
        MethodInfo roll = AccessTools.Method(typeof(Player), "Dodge", new[] { typeof(Vector3) });
        // If this lookup fails, cost prints as -1.
        MethodInfo rollCost = AccessTools.Method(typeof(Player), "GetDodgeStaminaUse");
        Rows(Quiet(new[] { OnEvent(Stat.Restore, 10f, Trigger.Dodge, Subject.OfStamina), OnEvent(Stat.DamagePct, 0.5f, Trigger.Dodge) }));
        // The scaled wait lets any earlier dodge stop counting as recent before the baseline is
        // read.
        yield return new WaitForSeconds(3.3f);
        StatSet set = Progress.Current.Stats;
        float damageBefore = set.Get(Stat.DamagePct);
        bool recentBefore = Events.Recently(Trigger.Dodge, 0f);
        // Draining 60% of stamina leaves room, so the +10 restore is not cut off at maximum.
        p.UseStamina(p.GetMaxStamina() * 0.6f);
        yield return null;
        float staminaBefore = p.GetStamina();
        // The roll cost is read before the roll, so the expected stamina change is 10 minus it; a
        // cost of 15 gives -5.
        float cost = rollCost != null ? (float)rollCost.Invoke(p, null) : -1f;
        int before = Fired(Trigger.Dodge);
        // Dodge is invoked by reflection, rolling backward along -Fwd.
        roll.Invoke(p, new object[] { -Fwd(p) });
        yield return new WaitForSecondsRealtime(ArenaBumpsMax);
        int payouts = Fired(Trigger.Dodge) - before;
        float staminaAfter = p.GetStamina();
        float damageRight = set.Get(Stat.DamagePct);
        bool recentRight = Events.Recently(Trigger.Dodge, 0f);
        Line("  t928 on dodge roll (Restore=10@OfStamina>Dodge): in dodge seen " + (Events.Since(Trigger.Dodge) < 0.5f).ToString() + ", payouts " + payouts.ToString() + ", stamina " + F(staminaBefore) + " -> " + F(staminaAfter) + " (expected payouts 1, stamina change +10 - roll cost " + F(cost) + " = " + F(10f - cost) + ")");
        float dodgedAt = Time.time;
        // The same 3.3 s wait should let both the recent flag and the damage bonus lapse.
        yield return new WaitForSeconds(3.3f);
        float damageLater = set.Get(Stat.DamagePct);
        bool recentLater = Events.Recently(Trigger.Dodge, 0f);
        Line("  t928 dodged recently (DamagePct=0.5>Dodge): before roll " + recentBefore.ToString() + " " + F(damageBefore) + ", right after " + recentRight.ToString() + " " + F(damageRight) + AgComma + F(3.3f) + " s later (game " + F(Time.time - dodgedAt) + " s, since the last dodge " + F(Events.Since(Trigger.Dodge)) + " s) " + recentLater.ToString() + " " + F(damageLater) + " (expected False/True/False, damage +0.5 only right after)");

        // t928 Vanish in Motion: a roll goes silent only shortly after a kill; Keep the
        // Secret counts a kill on a foe that had not noticed
        Rows(Quiet(new[] { new Mod(Stat.StealthDodge, 1f, false), new Mod(Stat.ConcealedKill, 1f, false) }));
        Traverse stealthClock = Traverse.Create(typeof(MovementOps));
        float sinceKill = Time.time - stealthClock.Field<float>("lastKill").Value;
        // For example, with a window of 2, ArenaBumpsMax of 0.5 and a kill 1 s ago, this waits 1.5
        // s, so the next roll counts as one without a recent kill.
        if (sinceKill < Tunables.Of("stealth.dodge-window") + ArenaBumpsMax)
        {
            yield return new WaitForSeconds(Tunables.Of("stealth.dodge-window") + ArenaBumpsMax - sinceKill);
        }

        yield return new WaitForSecondsRealtime(0.5f);
        roll.Invoke(p, new object[] { -Fwd(p) });
        yield return new WaitForSecondsRealtime(ArenaBumpsMax);
        // Expected False, since no kill falls inside the window.
        bool silent = Stealth.Silent;
        yield return new WaitForSecondsRealtime(1f);
        List<Character> hidden = Spawn("Greydwarf", new[] { p.transform.position + Fwd(p) * 2f });
        yield return new WaitForSecondsRealtime(1f);
        Still(hidden);
        Character pawn = hidden[0];
        BaseAI brain = pawn.GetBaseAI();
        if (brain != null)
        {
            // The alert reset is best effort; any exception is dropped, and unaware records
            // whether the greydwarf really is unalerted.
            try { Traverse.Create(brain).Method("SetAlerted", false).GetValue(); }
            catch (Exception) { }
        }

        bool unaware = brain != null && !brain.IsAlerted();
        HitData blow = new HitData();
        // The blunt damage is far past any greydwarf's health, so the blow kills.
        blow.m_damage.m_blunt = 1000000f;
        blow.m_point = pawn.GetCenterPoint();
        blow.m_dir = Fwd(p);
        blow.SetAttacker(p);
        pawn.Damage(blow);
        int night = Time.frameCount;
        // concealing holds a frame number; matching this frame shows the kill was counted as
        // concealed during Damage.
        bool reduced = Traverse.Create(typeof(Stealth)).Field<int>("concealing").Value == night;
        yield return new WaitForSecondsRealtime(0.4f);
        // A value under 1 s shows lastKill was updated by this kill.
        float afterKill = Time.time - stealthClock.Field<float>("lastKill").Value;
        roll.Invoke(p, new object[] { -Fwd(p) });
        yield return new WaitForSecondsRealtime(ArenaBumpsMax);
        bool broken = Stealth.Silent;
        Line("  t928 Vanish in Motion: roll without a kill silent " + silent.ToString() + "; kill registered " + (afterKill < 1f).ToString() + ", roll " + F(afterKill) + " s after it silent " + broken.ToString() + "; Keep the Secret on the unaware (" + unaware.ToString() + ") kill " + reduced.ToString() + " (expected False; True, True; True)");
        Gone(enemies);
        Gone(hidden);
        // An empty row set clears every mod the test applied.
        Rows(Array.Empty<Mod>());
    }
}
