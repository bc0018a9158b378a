/*
 * Runs an in-game coroutine check of the glutton creature modifier against a live player, counting
 * every failed expectation from Req into bad. It empties the stomach, sets the rest slider to 3 s
 * and records what each of three meals adds to the health, stamina and eitr maximums. It then
 * spawns frozen modded creatures and drives synthetic hits straight into Player.ApplyDamage. The
 * local functions Spawn and Hit share p, fwd, right, the spot counter and the made list, and made
 * is what cleanup destroys. Phases are separated by W waits so game time passes, and their order
 * matters because later cases rely on which bearers are still resting.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
namespace PassiveTree
{
    public static partial class SelfTest
    {
        /// <summary>
        /// An iterator run as a coroutine: each yield return hands back a wait, so rest timers and
        /// status changes advance in real game time between checks.
        /// </summary>
        private static IEnumerator EnemyMods3Step(Player p)
        {
            // Paired with ErrStop on the last line, whose result is printed as the errors line of
            // the report.
            ErrStart();
            var bad = 0;
            var made = new List<GameObject>();
            // Starting from an empty stomach makes the maximums read at 66–68 the empty baseline
            // that the final checks return to.
            Clear(p);
            p.ClearFood();
            Effects.RecomputeFood(p);
            Knob0(ModifierTuning.GluttonEvery, 3f);
            // Read back from the setting rather than reusing 3, so the expected rest always
            // matches what the slider actually holds.
            var wait = ModifierTuning.GluttonEvery.Value;

            yield return W(ArenaBumpsMax);
            // Flattened and renormalised so spawns and blows stay level; right = up × fwd is the
            // horizontal perpendicular, e.g. fwd (0,0,1) gives right (1,0,0).
            var fwd = p.transform.forward; fwd.y = 0; fwd.Normalize();
            var right = Vector3.Cross(Vector3.up, fwd);
            // Faced down the line, so the directions handed to the damage path mean what they say.
            p.transform.rotation = Quaternion.LookRotation(fwd);
            p.SetLookDir(fwd);
            // Counts spawns so each creature gets its own place: 5 + 4·spot metres ahead and
            // 0.7·(spot % 3 − 1) to the side, cycling −0.7, 0, +0.7; spot 4 stands 21 m ahead,
            // centred.
            var spot = 0;
            Character Spawn(RarityMods.Mod set, bool boss = false)
            {
                var enemy = SpawnRarity(CreatureRarity.ScalableCreatures[0], set, p, 3f, 0.5f, 5f + 4f * spot, boss);
                // Overrides wherever SpawnRarity left the creature, so the row layout is fixed by
                // spot alone.
                enemy.transform.position = p.transform.position + fwd * (5 + 4 * spot) + right * (0.7f * (float)(spot % 3 - 1));
                // Kept still, so the only force the land gets is the blow in front of it.
                var body = enemy.GetComponent<Rigidbody>();
                // Velocities are zeroed before the body turns kinematic, so the creature cannot
                // drift into the player or another bearer.
                if (body != null && !body.isKinematic) { body.velocity = Vector3.zero; body.angularVelocity = Vector3.zero; body.isKinematic = true; }
                spot = spot + 1;
                // Recorded for the cleanup loop at the end.
                if (enemy != null) made.Add(enemy.gameObject);
                return enemy;
            }
            void Hit(Character enemy, Vector3 direction, bool blockable = true, HitData.HitType hitType = HitData.HitType.EnemyHit)
            {
                // The direction is the way the blow travels; enemies stand at +fwd, so -fwd is a
                // blow from the front and fwd a blow from behind. A null enemy yields ZDOID.None,
                // which the no-attacker case relies on.
                var hit = new HitData();
                hit.m_hitType = hitType;
                hit.m_dir = direction * 20;
                hit.m_point = p.transform.position;
                hit.m_blockable = blockable;
                hit.m_attacker = enemy != null ? enemy.GetZDOID() : ZDOID.None;
                p.ApplyDamage(hit, false, false, HitData.DamageModifier.Normal);
            }

            // ---------------- what the mod is ----------------
            var entry = RarityMods.All().FirstOrDefault(m => m.Id == "glutton");
            // Registration checks: the mod is listed on its bit, has a hint and a mark, owns
            // exactly one bound slider and is silenced on bosses.
            bad = bad + Ok(entry.Bit == RarityMods.Mod.Glutton, "listed in the mods window on bit 51: " + entry.Name);
            bad = bad + Ok(!string.IsNullOrEmpty(entry.About), "the creature hint says what it does: " + entry.About);
            bad = bad + Ok(!string.IsNullOrEmpty(entry.Icon), "it has a mark: " + entry.Icon);
            bad = bad + Ok(ModifierTuning.Of("glutton").Count == 1 && ModifierTuning.GluttonEvery.Entry != null, "one slider, bound to a setting");
            bad = bad + Ok(BossStars.Silenced("glutton"), "off on bosses in this world: " + BossStars.ModsOff.Value);

            // ---------------- what a meal is worth ----------------
            var mHealth = p.GetMaxHealth();
            var mStamina = p.GetMaxStamina();
            var mEitr = p.GetMaxEitr();
            var dHp = new Dictionary<string, float>();
            var dStamina = new Dictionary<string, float>();
            var dEitr = new Dictionary<string, float>();
            var prevHealth = mHealth;
            var prevStamina = mStamina;
            var prevEitr = mEitr;
            var kinds = new[] { "CookedMeat", "QueensJam", "YggdrasilPorridge" };
            // Each meal's share is the rise in maximum over the previous reading; if max health
            // went 25 → 45 on CookedMeat, dHp["CookedMeat"] would be 20. These shares later
            // predict the drop when that meal is taken.
            foreach (var kind in kinds)
            {
                Eat(kind);
                dHp[kind] = p.GetMaxHealth() - prevHealth;
                dStamina[kind] = p.GetMaxStamina() - prevStamina;
                dEitr[kind] = p.GetMaxEitr() - prevEitr;
                prevHealth = p.GetMaxHealth();
                prevStamina = p.GetMaxStamina();
                prevEitr = p.GetMaxEitr();
            }
            // The porridge must add eitr, or the eitr drop at 131 would prove nothing.
            bad = bad + Ok(Meals() == 3 && dEitr["YggdrasilPorridge"] > 0,
                "three meals eaten, each measured: health " + string.Join("/", kinds.Select(k => dHp[k].ToString("0.0"))) +
                ", eitr " + dEitr["YggdrasilPorridge"].ToString("0.0"));

            // Topped back up, with a mead and Rested on the player.
            p.SetHealth(p.GetMaxHealth());
            p.AddStamina(p.GetMaxStamina());
            p.AddEitr(p.GetMaxEitr());
            var grog = Give(p, "MeadStaminaMinor");
            if (grog?.m_shared.m_consumeStatusEffect != null) p.GetSEMan().AddStatusEffect(grog.m_shared.m_consumeStatusEffect, true);
            p.GetSEMan().AddStatusEffect("Rested".GetStableHashCode(), true);
            yield return W(0.1f);

            // ---------------- the blade does not take it ----------------
            var before = p.GetSEMan().GetStatusEffects().Select(s => s.NameHash()).ToList();
            var names = p.GetSEMan().GetStatusEffects().ToDictionary(s => s.NameHash(), s => s.name);
            bad = bad + Ok(grog?.m_shared.m_consumeStatusEffect != null && p.GetSEMan().HaveStatusEffect(grog.m_shared.m_consumeStatusEffect.NameHash()),
                "a mead and Rested are on the player: " + before.Count + " statuses");
            // Two bearers, so one's rest can be shown not to block the other.
            var ProbeA = Spawn(RarityMods.Mod.Glutton);
            var ProbeB = Spawn(RarityMods.Mod.Glutton);
            yield return W(ArenaBumpsMax);

            // ---------------- the direct blow: the meal goes with every gift ----------------
            var now0 = p.GetMaxHealth();
            var now0s = p.GetMaxStamina();
            var now0e = p.GetMaxEitr();
            // Snapshot of each meal's remaining time; the taken meal is the one whose name
            // vanished or whose time changed (122).
            var times = p.GetFoods().ToDictionary(f => f.m_name, f => f.m_time);
            // Bars filled to the current maximums, so the check at 134 proves they were clamped
            // when the maximums fell.
            p.SetHealth(now0);
            p.AddStamina(now0s);
            p.AddEitr(now0e);
            Hit(ProbeA, -fwd);
            // The bite, the gulp and the blood are played on the player.
            var heard = UnityEngine.Object.FindObjectsByType<Transform>(FindObjectsSortMode.None)
                .Select(t => t.name).Where(n => n == "sfx_eat" || n == "sfx_bear_bite_attack_impact" || n == "vfx_BloodHit").Distinct().ToList();
            bad = bad + Ok(heard.Count == 3, "bite, gulp and blood played on the player: " + string.Join(AgComma, heard));

            var takenName = times.Keys.FirstOrDefault(n => p.GetFoods().All(f => f.m_name != n || f.m_time != times[n]));
            bad = bad + Ok(Meals() == 2 && takenName != null, "one blow takes one meal: " + takenName);
            // The maximums fall by the whole meal at once.
            if (takenName != null)
            {
                // The new maximum must equal the pre-blow maximum minus that meal's recorded
                // share, within 0.6.
                bad = bad + Ok(Mathf.Abs(p.GetMaxHealth() - (now0 - dHp[takenName])) < 0.6f,
                    "maximum health at once: " + now0.ToString("0.0") + " -> " + p.GetMaxHealth().ToString("0.0"));
                bad = bad + Ok(Mathf.Abs(p.GetMaxStamina() - (now0s - dStamina[takenName])) < 0.6f,
                    "maximum stamina at once: " + now0s.ToString("0.0") + " -> " + p.GetMaxStamina().ToString("0.0"));
                bad = bad + Ok(Mathf.Abs(p.GetMaxEitr() - (now0e - dEitr[takenName])) < 0.6f,
                    "maximum eitr at once: " + now0e.ToString("0.0") + " -> " + p.GetMaxEitr().ToString("0.0"));
            }
            bad = bad + Ok(p.GetHealth() <= p.GetMaxHealth() && p.GetStamina() <= p.GetMaxStamina() && p.GetEitr() <= p.GetMaxEitr(),
                "the bars do not stand over their maximums");
            // Each remaining meal must still have more than 5 s left.
            bad = bad + Ok(p.GetFoods().All(f => f.m_time > 5f), "the meals left lost no time");
            // The bearer rests, and the message names the meal.
            bad = bad + Ok(Mathf.Abs(RarityMods3.Glutton.Wait(ProbeA) - wait) < 0.1f, "the bearer rests: " + RarityMods3.Glutton.Wait(ProbeA).ToString("0.0") + " s");
            // Falls back to the first kind so a missing takenName does not break the prefab
            // lookup; the localized display name is what the centre message must contain.
            var shownName = Localization.instance.Localize(ZNetScene.instance.GetPrefab(takenName ?? kinds[0]).GetComponent<ItemDrop>().m_itemData.m_shared.m_name);
            bad = bad + Ok(MessageHud.instance.m_messageCenterText.text.Contains(shownName), "the message names it: " + MessageHud.instance.m_messageCenterText.text);
            // Lets status changes settle before the status list is compared again.
            yield return W(0.15f);

            var gone = before.Where(h => !p.GetSEMan().HaveStatusEffect(h)).ToList();
            bad = bad + Ok(p.GetSEMan().HaveStatusEffect(grog.m_shared.m_consumeStatusEffect.NameHash()) && p.GetSEMan().HaveStatusEffect("Rested".GetStableHashCode()),
                "mead and Rested untouched; statuses gone since the blow: " + string.Join(AgComma, gone.Select(h => names[h])));
            var HudFoods = Hud.instance.m_foodIcons;
            // Icon 1 lit and icon 2 dark means exactly two meal slots are shown.
            bad = bad + Ok(HudFoods[1].gameObject.activeSelf && !HudFoods[2].gameObject.activeSelf, "the HUD holds two meals, the third slot dark");

            // ---------------- the rest, and that it does not stack ----------------
            Hit(ProbeA, -fwd);
            bad = bad + Ok(Meals() == 2, "the next blow of the same bearer takes nothing");
            Hit(ProbeB, -fwd);
            bad = bad + Ok(Meals() == 1, "another bearer has its own count");

            // ---------------- and it rests out ----------------
            yield return W(wait + 0.2f);
            bad = bad + Ok(RarityMods3.Glutton.Wait(ProbeA) == 0, "the rest runs out");
            Hit(ProbeA, -fwd);
            // The last meal goes, so all three maximums must be back at the empty baseline.
            bad = bad + Ok(Meals() == 0, "and it takes the next meal");
            bad = bad + Ok(Mathf.Abs(p.GetMaxHealth() - mHealth) < 0.1f && Mathf.Abs(p.GetMaxStamina() - mStamina) < 0.1f &&
                Mathf.Abs(p.GetMaxEitr() - mEitr) < 0.1f && p.GetEitr() <= mEitr + 0.01f,
                "stripped bare: back to the empty maximums " + p.GetMaxHealth().ToString("0.0") + "/" + p.GetMaxStamina().ToString("0.0") + "/" + p.GetMaxEitr().ToString("0.0"));

            // ---------------- an empty stomach eats nothing and rests in no hour at all ----------------
            yield return W(wait + 0.2f);
            Hit(ProbeB, -fwd);
            bad = bad + Ok(RarityMods3.Glutton.Wait(ProbeB) == 0, "an empty stomach costs the bearer no rest");
            Refeed();
            Hit(ProbeB, -fwd);
            bad = bad + Ok(Meals() == 2, "so it bites as soon as there is food");

            // ---------------- Quickened with it: a quicker tooth ----------------
            var quick = Spawn(RarityMods.Mod.Glutton);
            // Level 3 with the Quickened and Glutton bits; its rest must be the slider value
            // divided by QuickRate.
            quick.SetLevel(3);
            RarityMods.Set(quick, RarityMods.Mod.Quickened | RarityMods.Mod.Glutton);
            yield return W(0.2f);
            Hit(quick, -fwd);
            bad = bad + Ok(Mathf.Abs(RarityMods3.Glutton.Wait(quick) - wait / RarityMods3.QuickRate) < 0.1f, "Quickened rests shorter: " + RarityMods3.Glutton.Wait(quick).ToString("0.0") + " s");

            // ---------------- blocked, parried, or not taken at all ----------------
            var shield = GiveRaw(p, "ShieldWood");
            yield return Wield(p, shield, 4f);

            // Fresh bearers per case, so a rest left by one case cannot mask the outcome of
            // another.
            var held = Spawn(RarityMods.Mod.Glutton);
            var slipped = Spawn(RarityMods.Mod.Glutton);
            var guardless = Spawn(RarityMods.Mod.Glutton);
            var danced = Spawn(RarityMods.Mod.Glutton);
            var keeper = Spawn(RarityMods.Mod.Glutton);
            yield return W(ArenaBumpsMax);

            // Held and blocked: the meal stays and the bearer does not rest.
            Refeed();
            // Counters read before the hit; the case must raise exactly the expected one.
            var blocks = Combat.BlockCount;
            var parries = Combat.ParryCount;
            Force(1f);
            Hit(held, -fwd);
            // Dropped after every hit so a raised guard never carries into the next case.
            p.m_blocking = false;
            bad = bad + Ok(Combat.BlockCount == blocks + 1 && Meals() == 3 && RarityMods3.Glutton.Wait(held) == 0,
                "a held block keeps the meal and costs no rest");

            // A parry is one too.
            Force(0.01f);
            Hit(held, -fwd);
            p.m_blocking = false;
            bad = bad + Ok(Combat.ParryCount == parries + 1 && Meals() == 3, "a parry keeps it too");
            Force(1f);

            // From behind: a raised shield blocks nothing, and the meal goes.
            Hit(held, fwd);
            p.m_blocking = false;
            bad = bad + Ok(Meals() == 2, "a raised shield does not stop a blow from behind");
            Refeed();

            // Cannot raise it: no stamina left, so the same block fails and the meal goes.
            p.UseStamina(p.GetStamina() + 1f);
            blocks = Combat.BlockCount;
            Force(1f);
            Hit(slipped, -fwd);
            p.m_blocking = false;
            bad = bad + Ok(Combat.BlockCount == blocks + 1 && Meals() == 2, "a block without stamina fails, and the meal goes");
            Refeed();

            // An unblockable blow goes through the ward.
            Force(1f);
            // Passes blockable = false.
            Hit(guardless, -fwd, false);
            p.m_blocking = false;
            bad = bad + Ok(Meals() == 2, "an unblockable blow takes it through the shield");
            Refeed();

            // A guard broken by stagger lets the blow through.
            blocks = Combat.BlockCount;
            // Stagger damage at the threshold breaks the guard; it is reset to 0 at 237 so later
            // cases are unaffected.
            p.m_staggerDamage = p.GetStaggerTreshold();
            Force(1f);
            Hit(danced, -fwd);
            p.m_blocking = false;
            bad = bad + Ok(Combat.BlockCount == blocks + 1 && Meals() == 2, "a guard broken by stagger lets it through");
            p.m_staggerDamage = 0f;
            Refeed();

            // And a dodge, within Valheim's own i-frame window.
            var dodged = IncomingHit.Dodged;
            // Dodge invincibility is set only around this one hit, and IncomingHit.Dodged must
            // rise by one.
            p.m_dodgeInvincibleCached = true;
            Hit(keeper, -fwd);
            p.m_dodgeInvincibleCached = false;
            bad = bad + Ok(IncomingHit.Dodged == dodged + 1 && Meals() == 3 && RarityMods3.Glutton.Wait(keeper) == 0,
                "a dodge keeps the meal and costs no rest");

            // A hit taken with no attacker is not a creature's bite, and neither is a hit that is not an attack.
            Hit(null, -fwd);
            bad = bad + Ok(Meals() == 3, "a hit with no attacker (clouds, pools) takes nothing");
            Hit(keeper, -fwd, true, HitData.HitType.Undefined);
            bad = bad + Ok(Meals() == 3, "nor does a hit that is not an attack (Mirror's reflection)");

            // And a creature without the mod takes nothing.
            var plain = Spawn(RarityMods.Mod.Swift);
            yield return W(0.2f);
            Hit(plain, -fwd);
            bad = bad + Ok(Meals() == 3, "a creature without the mod takes nothing");
            // The previous value is saved and restored right after, so only this one hit sees
            // glutton switched off.
            var boff = CreatureRarity.ModsOff.Value; CreatureRarity.ModsOff.Value = "glutton";
            Hit(keeper, -fwd);
            bad = bad + Ok(Meals() == 3, "turned off in the window: nothing");
            CreatureRarity.ModsOff.Value = boff;
            // m_boss is on for one hit only, exercising the boss silencing checked at 63.
            keeper.m_boss = true; Hit(keeper, -fwd); keeper.m_boss = false;
            bad = bad + Ok(Meals() == 3, "on a boss, by default: nothing");

            // The whole bonus leaves with the meal, not a fraction of it.
            p.ClearFood();
            Eat("CookedMeat");
            var persistantStart = p.GetMaxHealth();
            // These custom-data marks make recomputation treat the meal as boosted, so the maximum
            // must rise above the plain value.
            p.m_customData["pt.food2"] = "CookedMeat";
            p.m_customData["pt.foodcraft"] = "CookedMeat:0.25";
            Effects.RecomputeFood(p);
            var herdMax = p.GetMaxHealth();
            bad = bad + Ok(herdMax > persistantStart, "a hearty master's meal feeds more: " + persistantStart.ToString("0.0") + " -> " + herdMax.ToString("0.0"));
            Hit(keeper, -fwd);
            // Back at the empty baseline, not just down by the plain share, so the boosted bonus
            // left with the meal.
            bad = bad + Ok(Meals() == 0 && Mathf.Abs(p.GetMaxHealth() - mHealth) < 0.1f,
                "it goes with its whole bonus: " + p.GetMaxHealth().ToString("0.0"));
            // The marks go with the meal, so a meal eaten after is only what it says.
            yield return W(0.2f);
            // After a short wait the marks must be gone too, and the same meal eaten again gives
            // only the plain value, within 0.6.
            bad = bad + Ok(!FoodDouble.IsDoubled(p, "CookedMeat") && FoodDouble.Crafted(p, "CookedMeat") == 0,
                "the hearty and master marks leave with it");
            Eat("CookedMeat");
            bad = bad + Ok(Mathf.Abs(p.GetMaxHealth() - persistantStart) < 0.6f,
                "eaten again it is a plain meal: " + p.GetMaxHealth().ToString("0.0"));

            // ---------------- cleanup ----------------
            SelfTest.Knob0(ModifierTuning.GluttonEvery, ModifierTuning.GluttonEvery.Default);
            p.m_blocking = false;
            p.ClearFood();
            Effects.RecomputeFood(p);
            foreach (var m in made)
            {
                // Spawned objects already gone are skipped; the rest are claimed before being
                // destroyed through ZNetScene.
                if (m == null) continue;
                var nview = m.GetComponent<ZNetView>();
                if (nview != null && nview.IsValid()) { nview.ClaimOwnership(); ZNetScene.instance.Destroy(m); }
            }
            Clear(p);
            // Reports OK only when no Req counted a failure.
            Line("  enemymods3: " + (bad == 0 ? "OK" : bad + " problem(s)"));
            Line("  errors: " + ErrStop());
        }
    }
}
