/*
 * Runs a coroutine that checks the Glutton creature mod against a live Player. It empties the
 * stomach, eats three meals and measures what each one adds, then spawns bearers and lands
 * scripted blows on the player. After each blow it compares the meal count, the maximum health,
 * stamina and eitr, the rest timers, the HUD icons, the status effects and the centre message with
 * what that case expects. The run's shared state sits on one GluttonRun object, and its bad count
 * is reported at the end. The steps depend on their order: each meal-count check counts the meals
 * left by the blows before it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        // =========================================================
        //  Glutton self-test.
        //
        //  Against the real Player, the real status effects and the
        //  real HUD marks. Three meals, one blow: one meal goes with
        //  its whole bonus, the bearer rests, and the wait runs out
        //  before food matters again. Blocks, parries and dodges keep
        //  the meal; a blow with no food costs no rest.
        // =========================================================

        public static IEnumerator RunGlutton(Player p)
        {
            // One GluttonRun carries the player, the facing vectors, the measured per-meal gains
            // and the saved food timers, so its helper methods can share them across the yields.
            var run = new GluttonRun();
            run.p = p;
            // ErrStart is paired with ErrStop at the very end, whose result becomes the errors
            // line, so the two bracket the whole run.
            ErrStart();
            run.bad = 0;
            run.made = new List<GameObject>();

            // Starting from an empty stomach and a recompute makes hp0, st0 and eit0 below the
            // bare maximums that the final strip check compares against.
            Clear(run.p);
            run.p.ClearFood();
            Effects.RecomputeFood(run.p);
            // The rest slider is set to 3 here and put back to its default in the clean-up; wait
            // reads the value back, so later timings follow whatever the setting actually holds.
            Knob0(ModifierTuning.GluttonEvery, 3f);
            float wait = ModifierTuning.GluttonEvery.Value;

            yield return W(0.3f);

            // The meals are laid out ahead of the player.
            run.fwd = run.p.transform.forward;
            run.fwd.y = 0f;
            run.fwd.Normalize();
            run.right = Vector3.Cross(Vector3.up, run.fwd);
            // Body and look direction are turned the same way, so the shield later faces the
            // frontal blows.
            run.p.transform.rotation = Quaternion.LookRotation(run.fwd);
            run.p.SetLookDir(run.fwd, 0f);

            run.spot = 0;
            run.kinds = new[] { "CookedMeat", "QueensJam", "YggdrasilPorridge" };
            RarityMods.Listed listed = RarityMods.All().FirstOrDefault(m => m.Id == "glutton");
            run.Check(listed.Bit == RarityMods.Mod.Glutton, "listed in the mods window on bit 51: " + listed.Name);
            run.Check(!string.IsNullOrEmpty(listed.About), "the creature hint says what it does: " + listed.About);
            run.Check(!string.IsNullOrEmpty(listed.Icon), "it has a mark: " + listed.Icon);
            run.Check(ModifierTuning.Of("glutton").Count == 1 && ModifierTuning.GluttonEvery.Entry != null, "one slider, bound to a setting");
            run.Check(BossStars.Silenced("glutton"), "off on bosses in this world: " + BossStars.ModsOff.Value);

            // Each meal is measured on its own.
            float hp0 = run.p.GetMaxHealth(), st0 = run.p.GetMaxStamina(), eit0 = run.p.GetMaxEitr();
            run.dHp = new Dictionary<string, float>();
            var drainS = new Dictionary<string, float>();
            var drainE = new Dictionary<string, float>();
            float hpPrev = hp0, stPrev = st0, eitPrev = eit0;
            // Each meal's gain is the change in maximum since the previous meal, so the three
            // gains add up to the whole food bonus. For example, health maximums of 25, 45 and 80
            // give gains of 20 and 35.
            foreach (string id in run.kinds)
            {
                run.Eat(id);
                run.dHp[id] = run.p.GetMaxHealth() - hpPrev;
                drainS[id] = run.p.GetMaxStamina() - stPrev;
                drainE[id] = run.p.GetMaxEitr() - eitPrev;
                hpPrev = run.p.GetMaxHealth(); stPrev = run.p.GetMaxStamina(); eitPrev = run.p.GetMaxEitr();
            }
            // Only the porridge is checked for eitr, because it is the one meal here expected to
            // add eitr.
            run.Check(run.Meals() == 3 && drainE["YggdrasilPorridge"] > 0f, "three meals eaten, each measured: health " + string.Join("/", run.kinds.Select(run.DropText)) + ", eitr " + drainE["YggdrasilPorridge"].ToString("0.0"));

            // Fill the bars, then put a mead and Rested on the player.
            run.p.SetHealth(run.p.GetMaxHealth());
            run.p.AddStamina(run.p.GetMaxStamina());
            run.p.AddEitr(run.p.GetMaxEitr());
            ItemDrop.ItemData mead = Give(run.p, "MeadStaminaMinor");
            if (mead?.m_shared.m_consumeStatusEffect != null) run.p.GetSEMan().AddStatusEffect(mead.m_shared.m_consumeStatusEffect, true);
            run.p.GetSEMan().AddStatusEffect("Rested".GetStableHashCode(), true);
            yield return W(0.1f);

            // This snapshot of status hashes is what StatusGone later filters to list what
            // vanished after the blow; names maps each hash to a readable name for that report.
            List<int> mine = run.p.GetSEMan().GetStatusEffects().Select(s => s.NameHash()).ToList();
            run.names = run.p.GetSEMan().GetStatusEffects().ToDictionary(s => s.NameHash(), s => s.name);
            run.Check(mead?.m_shared.m_consumeStatusEffect != null && run.p.GetSEMan().HaveStatusEffect(mead.m_shared.m_consumeStatusEffect.NameHash()), "a mead and Rested are on the player: " + mine.Count + " statuses");

            // Two bearers of the same mod are needed to show that each creature keeps its own
            // rest.
            Character bearer = run.Bearer(RarityMods.Mod.Glutton);
            Character other = run.Bearer(RarityMods.Mod.Glutton);
            yield return W(0.3f);

            // The maximums are read again after the statuses are added, and the drain checks
            // subtract the per-meal gains from these values rather than from the earlier sums.
            float hp1 = run.p.GetMaxHealth(), st1 = run.p.GetMaxStamina(), eit1 = run.p.GetMaxEitr();
            // Each food's remaining time is saved by name so that MealGone can find the meal that
            // left and Kept can confirm the others lost no time.
            run.times = run.p.GetFoods().ToDictionary(f => f.m_name, f => f.m_time);
            run.p.SetHealth(hp1);
            run.p.AddStamina(st1);
            run.p.AddEitr(eit1);
            run.Blow(bearer, -run.fwd, true, HitData.HitType.EnemyHit);

            // The bite, the gulp and the blood.
            var heard = UnityEngine.Object.FindObjectsByType<Transform>(FindObjectsSortMode.None).Select(t => t.name).Where(n => n == "sfx_eat" || n == "sfx_bear_bite_attack_impact" || n == "vfx_BloodHit").Distinct().ToList();
            run.Check(heard.Count == 3, "bite, gulp and blood played on the player: " + string.Join(Comma, heard));

            // Exactly one meal, and its whole bonus.
            string drainedF = run.times.Keys.FirstOrDefault(run.MealGone);
            run.Check(run.Meals() == 2 && drainedF != null, "one blow takes one meal: " + drainedF);
            if (drainedF != null)
            {
                // The 0.6 tolerance absorbs rounding. For example, hp1 of 110 and a meal that gave
                // 30 expect a maximum near 80.
                run.Check(Math.Abs(run.p.GetMaxHealth() - (hp1 - run.dHp[drainedF])) < 0.6f, "maximum health at once: " + hp1.ToString("0.0") + " -> " + run.p.GetMaxHealth().ToString("0.0"));
                run.Check(Math.Abs(run.p.GetMaxStamina() - (st1 - drainS[drainedF])) < 0.6f, "maximum stamina at once: " + st1.ToString("0.0") + " -> " + run.p.GetMaxStamina().ToString("0.0"));
                run.Check(Math.Abs(run.p.GetMaxEitr() - (eit1 - drainE[drainedF])) < 0.6f, "maximum eitr at once: " + eit1.ToString("0.0") + " -> " + run.p.GetMaxEitr().ToString("0.0"));
            }
            run.Check(run.p.GetHealth() <= run.p.GetMaxHealth() && run.p.GetStamina() <= run.p.GetMaxStamina() && run.p.GetEitr() <= run.p.GetMaxEitr(), "the bars do not stand over their maximums");
            run.Check(run.p.GetFoods().All(run.Kept), "the meals left lost no time");

            // The bearer rests.
            run.Check(Math.Abs(RarityMods3.Glutton.Wait(bearer) - wait) < 0.1f, "the bearer rests: " + RarityMods3.Glutton.Wait(bearer).ToString("0.0") + " s");

            // And says so, by the meal's name.
            string eatenName = Localization.instance.Localize(ZNetScene.instance.GetPrefab(drainedF ?? run.kinds[0]).GetComponent<ItemDrop>().m_itemData.m_shared.m_name);
            run.Check(MessageHud.instance.m_messageCenterText.text.Contains(eatenName), "the message names it: " + MessageHud.instance.m_messageCenterText.text);

            yield return W(0.15f);

            // Only the mead and Rested must survive; any other missing statuses are listed in the
            // message without failing the check.
            List<int> left = mine.Where(run.StatusGone).ToList();
            run.Check(run.p.GetSEMan().HaveStatusEffect(mead.m_shared.m_consumeStatusEffect.NameHash()) && run.p.GetSEMan().HaveStatusEffect("Rested".GetStableHashCode()), "mead and Rested untouched; statuses gone since the blow: " + string.Join(Comma, left.Select(run.StatusName)));

            // The HUD shows two meals; the third slot is dark.
            Image[] icons = Hud.instance.m_foodIcons;
            // The icon array is zero-based, so index 1 is the second slot, which must be lit, and
            // index 2 is the third, which must be dark.
            run.Check(icons[1].gameObject.activeSelf && !icons[2].gameObject.activeSelf, "the HUD holds two meals, the third slot dark");

            // This blow lands inside the bearer's rest, so the count stays at 2.
            run.Blow(bearer, -run.fwd, true, HitData.HitType.EnemyHit);
            run.Check(run.Meals() == 2, "the next blow of the same bearer takes nothing");

            // Another creature of the same kind has its own count.
            run.Blow(other, -run.fwd, true, HitData.HitType.EnemyHit);
            run.Check(run.Meals() == 1, "another bearer has its own count");

            // Waiting 0.2 s past the rest length lets the first bearer's rest expire.
            yield return W(wait + 0.2f);

            // The rest runs out, and the next blow takes the last meal.
            run.Check(RarityMods3.Glutton.Wait(bearer) == 0f, "the rest runs out");
            run.Blow(bearer, -run.fwd, true, HitData.HitType.EnemyHit);
            run.Check(run.Meals() == 0, "and it takes the next meal");
            // With every meal gone the maximums return to the bare values. The current eitr must
            // not stand above the bare maximum.
            run.Check(Math.Abs(run.p.GetMaxHealth() - hp0) < 0.1f && Math.Abs(run.p.GetMaxStamina() - st0) < 0.1f && Math.Abs(run.p.GetMaxEitr() - eit0) < 0.1f && run.p.GetEitr() <= eit0 + 0.01f, "stripped bare: back to the empty maximums " + run.p.GetMaxHealth().ToString("0.0") + "/" + run.p.GetMaxStamina().ToString("0.0") + "/" + run.p.GetMaxEitr().ToString("0.0"));

            // This second wait lets the other bearer's rest, started by its earlier bite, run out
            // before the empty-stomach case.
            yield return W(wait + 0.2f);

            // A blow on an empty stomach costs the bearer no rest.
            run.Blow(other, -run.fwd, true, HitData.HitType.EnemyHit);
            run.Check(RarityMods3.Glutton.Wait(other) == 0f, "an empty stomach costs the bearer no rest");
            // After Refill, which later checks show leaves three meals, the same bearer bites at
            // once, showing that the empty-stomach hit started no rest.
            run.Refill();
            run.Blow(other, -run.fwd, true, HitData.HitType.EnemyHit);
            run.Check(run.Meals() == 2, "so it bites as soon as there is food");

            // Quickened rests it shorter.
            Character fastened = run.Bearer(RarityMods.Mod.Glutton);
            // Quickened divides the rest by QuickRate. For example, a 3 s rest and a rate of 2
            // would give 1.5 s.
            fastened.SetLevel(3);
            RarityMods.Set(fastened, RarityMods.Mod.Quickened | RarityMods.Mod.Glutton);
            yield return W(0.2f);
            run.Blow(fastened, -run.fwd, true, HitData.HitType.EnemyHit);
            run.Check(Math.Abs(RarityMods3.Glutton.Wait(fastened) - wait / RarityMods3.QuickRate) < 0.1f, "Quickened rests shorter: " + RarityMods3.Glutton.Wait(fastened).ToString("0.0") + " s");

            // A shield in hand for the guard checks.
            ItemDrop.ItemData shield = GiveRaw(run.p, "ShieldWood");
            yield return Wield(run.p, shield, 4f);

            // One bearer per guard case keeps rests separate. blocked is reused for the block,
            // parry and behind cases because a kept meal starts no rest.
            Character blocked = run.Bearer(RarityMods.Mod.Glutton);
            Character tired = run.Bearer(RarityMods.Mod.Glutton);
            Character unblockable = run.Bearer(RarityMods.Mod.Glutton);
            Character staggering = run.Bearer(RarityMods.Mod.Glutton);
            Character dodged = run.Bearer(RarityMods.Mod.Glutton);
            yield return W(0.3f);

            run.Refill();
            int blocks = Combat.BlockCount;
            int parries = Combat.ParryCount;
            // Per the ParryCount check below, a RaiseShield of 0.01 gives a parry where 1 gives a
            // plain block.
            run.RaiseShield(1f);
            run.Blow(blocked, -run.fwd, true, HitData.HitType.EnemyHit);
            // The guard is dropped after every guarded blow so the next case starts unguarded.
            run.p.m_blocking = false;
            run.Check(Combat.BlockCount == blocks + 1 && run.Meals() == 3 && RarityMods3.Glutton.Wait(blocked) == 0f, "a held block keeps the meal and costs no rest");
            run.RaiseShield(0.01f);
            run.Blow(blocked, -run.fwd, true, HitData.HitType.EnemyHit);
            run.p.m_blocking = false;
            run.Check(Combat.ParryCount == parries + 1 && run.Meals() == 3, "a parry keeps it too");
            run.RaiseShield(1f);
            run.Blow(blocked, run.fwd, true, HitData.HitType.EnemyHit);
            run.p.m_blocking = false;
            run.Check(run.Meals() == 2, "a raised shield does not stop a blow from behind");

            run.Refill();
            // Spending more than the current stamina leaves none, so the block is counted but
            // fails.
            run.p.UseStamina(run.p.GetStamina() + 1f);
            blocks = Combat.BlockCount;
            run.RaiseShield(1f);
            run.Blow(tired, -run.fwd, true, HitData.HitType.EnemyHit);
            run.p.m_blocking = false;
            run.Check(Combat.BlockCount == blocks + 1 && run.Meals() == 2, "a block without stamina fails, and the meal goes");

            run.Refill();
            run.RaiseShield(1f);
            run.Blow(unblockable, -run.fwd, false, HitData.HitType.EnemyHit);
            run.p.m_blocking = false;
            run.Check(run.Meals() == 2, "an unblockable blow takes it through the shield");

            run.Refill();
            blocks = Combat.BlockCount;
            // Setting stagger damage to the threshold means the block itself breaks the guard.
            run.p.m_staggerDamage = run.p.GetStaggerTreshold();
            run.RaiseShield(1f);
            run.Blow(staggering, -run.fwd, true, HitData.HitType.EnemyHit);
            run.p.m_blocking = false;
            run.Check(Combat.BlockCount == blocks + 1 && run.Meals() == 2, "a guard broken by stagger lets it through");
            run.p.m_staggerDamage = 0f;

            run.Refill();
            int dodges = IncomingHit.Dodged;
            // The dodge flag is set for this one blow only and cleared straight after.
            run.p.m_dodgeInvincibleCached = true;
            run.Blow(dodged, -run.fwd, true, HitData.HitType.EnemyHit);
            run.p.m_dodgeInvincibleCached = false;
            run.Check(IncomingHit.Dodged == dodges + 1 && run.Meals() == 3 && RarityMods3.Glutton.Wait(dodged) == 0f, "a dodge keeps the meal and costs no rest");
            // A null attacker stands for damage with no creature behind it.
            run.Blow(null, -run.fwd, true, HitData.HitType.EnemyHit);
            run.Check(run.Meals() == 3, "a hit with no attacker (clouds, pools) takes nothing");
            // The same bearer with HitType.Undefined checks that only attack hits count.
            run.Blow(dodged, -run.fwd, true, HitData.HitType.Undefined);
            run.Check(run.Meals() == 3, "nor does a hit that is not an attack (Mirror's reflection)");

            Character swift = run.Bearer(RarityMods.Mod.Swift);
            yield return W(0.2f);

            run.Blow(swift, -run.fwd, true, HitData.HitType.EnemyHit);
            run.Check(run.Meals() == 3, "a creature without the mod takes nothing");
            // ModsOff is saved, set to glutton for one blow, then restored, so the setting
            // outlives the test unchanged.
            string modsOff = CreatureRarity.ModsOff.Value;
            CreatureRarity.ModsOff.Value = "glutton";
            run.Blow(dodged, -run.fwd, true, HitData.HitType.EnemyHit);
            run.Check(run.Meals() == 3, "turned off in the window: nothing");
            CreatureRarity.ModsOff.Value = modsOff;
            // The boss case relies on the default boss silence checked near the start; the flag is
            // cleared again at once.
            dodged.m_boss = true;
            run.Blow(dodged, -run.fwd, true, HitData.HitType.EnemyHit);
            dodged.m_boss = false;
            run.Check(run.Meals() == 3, "on a boss, by default: nothing");

            // A hearty master's meal goes with its whole bonus and its marks.
            run.p.ClearFood();
            run.Eat("CookedMeat");
            float plainHp = run.p.GetMaxHealth();
            run.p.m_customData["pt.food2"] = "CookedMeat";
            run.p.m_customData["pt.foodcraft"] = "CookedMeat:0.25";
            Effects.RecomputeFood(run.p);
            float heartyHp = run.p.GetMaxHealth();
            run.Check(heartyHp > plainHp, "a hearty master's meal feeds more: " + plainHp.ToString("0.0") + " -> " + heartyHp.ToString("0.0"));
            // dodged has not rested, because none of its blows took a meal, so this blow takes the
            // one hearty meal.
            run.Blow(dodged, -run.fwd, true, HitData.HitType.EnemyHit);
            run.Check(run.Meals() == 0 && Math.Abs(run.p.GetMaxHealth() - hp0) < 0.1f, "it goes with its whole bonus: " + run.p.GetMaxHealth().ToString("0.0"));
            yield return W(0.2f);

            // The hearty and crafted marks must leave with the meal, so the meal eaten again is
            // plain.
            run.Check(!FoodDouble.IsDoubled(run.p, "CookedMeat") && FoodDouble.Crafted(run.p, "CookedMeat") == 0f, "the hearty and master marks leave with it");
            run.Eat("CookedMeat");
            run.Check(Math.Abs(run.p.GetMaxHealth() - plainHp) < 0.6f, "eaten again it is a plain meal: " + run.p.GetMaxHealth().ToString("0.0"));

            // Clean up.
            Knob0(ModifierTuning.GluttonEvery, ModifierTuning.GluttonEvery.Default);
            run.p.m_blocking = false;
            run.p.ClearFood();
            Effects.RecomputeFood(run.p);
            foreach (GameObject g in run.made)
            {
                if (g != null)
                {
                    ZNetView nview = g.GetComponent<ZNetView>();
                    // Only objects with a valid net view are removed, and ownership is claimed
                    // first so that this client may destroy them.
                    if (nview != null && nview.IsValid())
                    {
                        nview.ClaimOwnership();
                        ZNetScene.instance.Destroy(g);
                    }
                }
            }
            Clear(run.p);
            // The summary reads OK only when no check failed.
            Line("  enemymods3: " + (run.bad == 0 ? "OK" : run.bad + " problem(s)"));
            Line("  errors: " + ErrStop());
        }
    }
}
