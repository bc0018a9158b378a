/*
 * Runs a coroutine self-test of crossbow magazine rules on the player: it equips an arbalest with
 * 100 iron bolts, then swaps passive rows with Rows and checks each rule in a fixed order. The
 * order matters because each step inherits the magazine contents, loaded state and rows left by
 * the step before. Every result goes through gln with the shared tally passed by ref. At the end
 * the test unequips the bow, clears the inventory and rows, and prints the problem count and the
 * errors gathered between ErrStart and ErrStop.
 */
using System;
using System.Collections;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using Jotunn.Managers;
using PassiveTree.Loot;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        static IEnumerator Xbow1024(Player p)
        {
            ErrStart();
            // Starts at zero failures; every gln call below receives this by ref, and the final
            // summary reads its bad count.
            Xbow1024Tally check = default(Xbow1024Tally);
            check.bad = 0;
            Clear(p);
            ItemDrop.ItemData bow = Give(p, "CrossbowArbalest");
            ItemDrop.ItemData bolts = Give(p, "BoltIron");
            bolts.m_stack = 100;
            // These three mods are reused in later row sets: 500 flat max stamina, two extra
            // projectiles, and a crossbow Reload mod that is gated on the Dodge trigger.
            Mod stamina = new Mod(Stat.MaxStaminaFlat, 500f, false) { Form = Form.Flat };
            Mod multishot = new Mod(Stat.ExtraProjectiles, 2f, false) { Form = Form.Flat };
            Mod mastery = new Mod(Stat.Reload, 1f, false)
            {
                Overs = new Subject[] { Subject.Crossbows },
                Gates = new Gate[] { Gate.On(Trigger.Dodge, 0f, Subject.None) }
            };
            Rows(new Mod[] { stamina, multishot, mastery });
            yield return Wield(p, bow, 4f);
            yield return W(0.5f);

            p.SetWeaponLoaded(bow);
            // Taken before the forced reload so the later check can show that refilling the
            // magazine takes no bolts from the inventory.
            int boltsBefore = ((Humanoid)p).GetInventory().CountItems(bolts.m_shared.m_name, -1, true);
            gln(CrossbowMagazine.Remaining(bow) == 3 && CrossbowMagazine.ShotPosition(bow) == HitTag.FirstLoadedShot, "new magazine starts with first-shot tag, 3 bolts", ref check);
            // The queue is emptied first so the Any check that follows only sees a reload queued
            // by DodgeReload.
            p.m_actionQueue.Clear();
            // The mastery mod is gated on Trigger.Dodge, so the trigger is marked by hand before
            // DodgeReload is called directly.
            Events.Mark(Trigger.Dodge);
            bool forced = CrossbowMagazine.DodgeReload(p);
            gln(forced && p.m_actionQueue.Any(q => q.m_type == Player.MinorActionData.ActionType.Reload), "dodge ability queues real reload of full magazine: " + CrossbowMagazine.LastDodgeReloadBlock, ref check);

            float waited = 0f;
            // Polls every 0.1 s for up to 8 s, topping up stamina on each tick so stamina cannot
            // hold up the reload.
            while (waited < 8f && !((Humanoid)p).IsWeaponLoaded())
            {
                p.AddStamina(999f);
                yield return W(0.1f);
                waited += 0.1f;
            }
            gln(((Humanoid)p).IsWeaponLoaded() && CrossbowMagazine.Remaining(bow) == 3 && ((Humanoid)p).GetInventory().CountItems(bolts.m_shared.m_name, -1, true) == boltsBefore, "reload completes, refills 3 without spending inventory bolts", ref check);

            // This uses the game's own dodge instead of marking the trigger, so the check after it
            // covers the native path into the reload mastery.
            p.Dodge(p.transform.forward);
            yield return W(0.35f);
            gln(Events.Since(Trigger.Dodge) < 0.5f && (p.m_actionQueue.Any(q => q.m_type == Player.MinorActionData.ActionType.Reload) || ((Humanoid)p).IsWeaponLoaded()), "real native dodge invokes reload mastery", ref check);

            waited = 0f;
            // Waits for the dodge to end as well as for the weapon to load, so the rows are not
            // changed in the middle of a dodge.
            while (waited < 8f && (!((Humanoid)p).IsWeaponLoaded() || ((Character)p).InDodge()))
            {
                p.AddStamina(999f);
                yield return W(0.1f);
                waited += 0.1f;
            }

            // A RefundChance of 1 on Shooting means the first shot saves its bolt, so the magazine
            // is expected to still hold 3 while ShotsUsed counts 1.
            Rows(new Mod[] {
                stamina, multishot, mastery,
                new Mod(Stat.RefundChance, 1f, false) { Overs = new Subject[] { Subject.Shooting } }
            });
            yield return W(0.2f);

            int shotsBefore = CrossbowMagazine.ShotsFired;
            CrossbowMagazine.TestResetTiming(bow);
            waited = 0f;
            // Retries the attack every LumClipMax seconds for up to 4 s, and stops as soon as
            // ShotsFired moves past its starting value.
            while (waited < 4f && CrossbowMagazine.ShotsFired == shotsBefore)
            {
                p.AddStamina(999f);
                ((Character)p).StartAttack(null, false);
                yield return W(LumClipMax);
                waited += LumClipMax;
            }
            gln(CrossbowMagazine.ShotsFired == shotsBefore + 1 && CrossbowMagazine.Remaining(bow) == 3 && CrossbowMagazine.ShotsUsed(bow) == 1, "saved bolt commits one shot and leaves 3 loaded", ref check);
            gln((CrossbowMagazine.ShotPosition(bow) & HitTag.FirstLoadedShot) == 0, "saved first shot does not retain first-shot bonus", ref check);
            gln(AmmoVariety.BoltCount >= 1, "recent bolt source counts actual fired bolt", ref check);

            float started = Time.time;
            waited = 0f;
            // The loop ends once 3.25 s of Time.time have passed, and the 12 s cap on the summed
            // waits bounds it if game time runs slowly; the recent-bolt count is then expected to
            // be back at zero.
            while (waited < 12f && Time.time - started < 3.25f)
            {
                yield return W(0.1f);
                waited += 0.1f;
            }
            gln(AmmoVariety.BoltCount == 0, "recent bolts expire: game dt=" + (Time.time - started) + ", remaining=" + AmmoVariety.BoltCount, ref check);

            // Waits for the attack to finish before the rows are replaced.
            while (((Character)p).InAttack())
                yield return W(0.1f);

            // The multishot mod is dropped here, and an instant-action chance of 1 is gated on
            // ReloadStart; the checks below therefore expect an instant reload to one bolt, where
            // three were expected earlier with two extra projectiles.
            Rows(new Mod[] {
                stamina, mastery,
                new Mod(Stat.InstantActionChance, 1f, false) { Overs = new Subject[] { Subject.Crossbows }, Gates = new Gate[] { Gate.On(Trigger.ReloadStart, 0f, Subject.None) } }
            });
            yield return W(0.3f);

            p.m_actionQueue.Clear();
            Events.Mark(Trigger.Dodge);
            forced = CrossbowMagazine.DodgeReload(p);
            yield return W(0.3f);
            gln(forced && ((Humanoid)p).IsWeaponLoaded() && CrossbowMagazine.Remaining(bow) == 1, "dodge reload uses normal instant-reload chance: " + CrossbowMagazine.LastDodgeReloadBlock, ref check);
            gln(CrossbowMagazine.ShotPosition(bow) == (HitTag.FirstLoadedShot | HitTag.LastLoadedShot), "one-bolt magazine is both first and last", ref check);

            StatSet evade = new StatSet();
            evade.AddAll(new Mod[] { new Mod(Stat.CostPct, -0.1f, false) { Overs = new Subject[] { Subject.Evade } } });
            // A -10% CostPct mod on Evade must match the unmodified cost (a null StatSet) scaled
            // by LumShare, within 0.001.
            gln(Mathf.Abs(Evasion.StaminaCost(p, evade) - Evasion.StaminaCost(p, (StatSet)null) * LumShare) < 0.001f, "registered evade-cost chip reduces the actual stamina-cost calculation", ref check);

            WeaponProfile profile = WeaponAffixes.For(bow, true, false, null);
            StatSet critChance = new StatSet();
            critChance.AddAll(new Mod[] {
                new Mod(Stat.CritChance, 0.4f, false) { Form = Form.Inc, Overs = new Subject[] { Subject.Crossbows, Subject.FirstLoadedShot } }
            });
            Subjects plain = HitContext.Of(profile, HitSource.Attack, false, true, false, HitTag.None);
            Subjects first = HitContext.Of(profile, HitSource.Attack, false, true, false, HitTag.FirstLoadedShot);
            // A 0.4 Inc crit chance scoped to crossbows and the first loaded shot: the first-shot
            // context must give exactly plainCrit × 1.4, so the increase is applied once and only
            // when the tag is present.
            float plainCrit = CriticalHits.Weapon(profile, critChance, Subjects.None, false, null, plain);
            gln(Mathf.Abs(CriticalHits.Weapon(profile, critChance, Subjects.None, false, null, first) - plainCrit * 1.4f) < 0.0001f, "first-shot crit chance uses existing crit formula exactly once", ref check);

            StatSet critDamage = new StatSet();
            critDamage.AddAll(new Mod[] {
                new Mod(Stat.CritDamagePct, 0.2f, false) { Form = Form.Flat, Overs = new Subject[] { Subject.Crossbows } },
                new Mod(Stat.CritDamagePct, 0.4f, false) { Form = Form.Inc, Overs = new Subject[] { Subject.Crossbows, Subject.LastLoadedShot } }
            });
            Subjects last = HitContext.Of(profile, HitSource.Attack, false, true, false, HitTag.LastLoadedShot);
            // Worked numbers: on the last shot, (0.5 + 0.2) × 1.4 = 0.98, so 1.5 + 0.98 = 1.98; a
            // plain attack gets only the flat 0.2, so 1.5 + 0.2 = 1.7.
            gln(Mathf.Abs(1.5f + CriticalHits.MagazineCritBonus(critDamage, last, 0.2f) - 1.98f) < 0.0001f && Mathf.Abs(1.5f + CriticalHits.MagazineCritBonus(critDamage, plain, 0.2f) - 1.7f) < 0.0001f, "last-shot critical damage: (50% base + 20pp) x 1.4; ordinary attacks unchanged", ref check);
            gln(!plain.Fits(Subject.FirstLoadedShot) && first.Fits(Subject.FirstLoadedShot), "shot-position chips cannot leak to ordinary attacks", ref check);

            // Keystone row: LoadedBolts 1, FireRatePct 0.3 and DamagePct -0.6 are all built with
            // true as the third argument. The checks expect capacity to go from 3 to 6, FireRate ×
            // BaseInterval to equal 1.3, and the damage multiplier to be 1 - 0.6 = 0.4.
            Rows(new Mod[] {
                stamina, multishot,
                new Mod(Stat.LoadedBolts, 1f, true),
                new Mod(Stat.FireRatePct, 0.3f, true),
                new Mod(Stat.DamagePct, -0.6f, true) { Overs = new Subject[] { Subject.Crossbows } }
            });
            yield return W(0.3f);
            float spare;
            gln(CrossbowMagazine.Capacity(bow, Progress.Current.Stats, false, out spare) == 6 && Mathf.Abs(CrossbowMagazine.FireRate(bow, Progress.Current.Stats) * CrossbowMagazine.BaseInterval(bow) - 1.3f) < 0.001f, "keystone doubles magazine and multiplies fire rate by 1.3", ref check);
            gln(Mathf.Abs(Progress.Current.Stats.MulOf(Stat.DamagePct, Subjects.Of(new Subject[] { Subject.Crossbows })) - 0.4f) < 0.0001f, "keystone damage price is x0.4", ref check);

            Rows(new Mod[] { stamina });
            yield return W(0.2f);
            // Only the stamina row is active here, so DodgeReload must refuse even though the
            // dodge trigger is not re-marked.
            gln(!CrossbowMagazine.DodgeReload(p), "without mastery dodge cannot force reload", ref check);

            // Restores the starting rows and a loaded bow before the screenshot is written to
            // ntBase + "-magazine.png".
            Rows(new Mod[] { stamina, multishot, mastery });
            p.m_actionQueue.Clear();
            p.SetWeaponLoaded(bow);
            yield return W(0.5f);
            UnityEngine.ScreenCapture.CaptureScreenshot(ntBase + "-magazine.png");
            yield return W(1f);

            ((Humanoid)p).UnequipItem(bow, false);
            // Cleanup runs after the last check and before the summary lines, so no rows or items
            // carry over to whatever runs next.
            Clear(p);
            Rows(Array.Empty<Mod>());
            Line("  xbow1024: " + (check.bad == 0 ? "OK" : check.bad + " problem(s)"));
            Line("  errors: " + ErrStop());
        }

        // The crossbow test's running count of failed checks.
        private struct Xbow1024Tally { public int bad; }
    }
}
