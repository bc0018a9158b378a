/*
 * A coroutine test step that checks several passive-skill effects in sequence and counts failed
 * expectations in exBad. Each section sets its modifiers with Rows(...), waits so they apply,
 * reads or drives the game (a spawned Greydwarf dummy, a tamed Wolf, worn bronze armour), and
 * reports through Ex with the expected values in the message. Calling Rows() with no arguments
 * between sections keeps one section's mods out of the next. God mode is off for the whole run so
 * real damage lands, and the closing lines restore god mode and print the failure count together
 * with the error count from ErrStop.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        #region sigils v2b
        /// <summary> Over a live dummy and a companion: extra lightning conversion, ailment knobs on
        /// you, a burning tick taken, slow immunity against frost, heal block after a critical hit,
        /// the Kall stat transfer gifts with the melee damage layer reading one of them, corrupted
        /// gear as a damage source, and companion near. </summary>
        static IEnumerator SigilsV2bStep(Player p)
        {
            // exBad is reset here so the summary line at the end counts only this step, and
            // ErrStart pairs with the ErrStop read in that summary.
            ErrStart(); exBad = 0;
            Clear(p); Rows();
            // God mode has to be off for the burning tick and the health reads below to show real
            // damage.
            p.SetGodMode(false);
            yield return ToArena(p);
            // lightning extra: spells gain 15% of their damage as lightning, melee not.
            StatSet ex = new StatSet();
            // The mod adds 15% of all damage as extra lightning, but only on hits whose subjects
            // include Spell.
            ex.AddAll(new[] { new Mod(Stat.GainAsExtra, 0.15f)
                { Overs = new Subject[] { Subject.Spell, Subject.FromAllDamage, Subject.Lightning } } });
            HitData.DamageTypes spell = new HitData.DamageTypes { m_fire = 100 };
            Conversion.Hit(ref spell, ex, Subjects.Of(Subject.Spell));
            HitData.DamageTypes melee = new HitData.DamageTypes { m_fire = 100 };
            Conversion.Hit(ref melee, ex, Subjects.Of(Subject.Melee));
            HitData.DamageTypes ltng = new HitData.DamageTypes { m_slash = 100 };
            // Because the mod draws from all damage, a 100-slash spell also expects 15 lightning,
            // just like the 100-fire spell. The melee hit lacks the Spell subject, so it expects
            // 0.
            Conversion.Hit(ref ltng, ex, Subjects.Of(Subject.Spell));
            Ex(Mathf.Abs(spell.m_lightning - 15) < 0.01f && melee.m_lightning == 0 && Mathf.Abs(ltng.m_lightning - 15) < 0.01f,
                $"spells gain 15% of damage as extra lightning: a 100-fire spell +{spell.m_lightning:0.#} lightning, a 100-fire melee hit +{melee.m_lightning:0.#}, a 100-slash spell +{ltng.m_lightning:0.#} (15, 0, 15 expected)");
            // knobs on you: poison 40% shorter, burning 30% less damage, chill 30% weaker.
            Rows(Sx(Stat.AilmentDurationPct, -0.4f, Form.Inc, Subject.Poisoning, Subject.Self),
                 new Mod(Stat.AilmentDamagePct, -0.3f, true) { Overs = new Subject[] { Subject.Burning, Subject.Self } },
                 Sx(Stat.AilmentEffectPct, -0.3f, Form.Inc, Subject.Chill, Subject.Self));
            yield return W(0.4f);
            // Both factors are read while the knobs are active, and each should be 1 − 0.3 = 0.7.
            float burnFac = AilmentDamage.OnYou(Subject.Burning), chillFac = MoveSlows.ChillOnYou();
            // The poison duration is sampled once with the 40% reduction active and again after
            // Rows() removes it, so the expected ratio is 0.6.
            SEMan semAilment = p.GetSEMan(); float poisonNow = Ail(semAilment);
            Rows();
            yield return W(ArenaBumpsMax);
            float poisonFull = Ail(semAilment);
            Ex(Mathf.Abs(burnFac - 0.7f) < 0.001f, $"burning on you deals 30% less: factor {burnFac:0.###} (0.7 expected)");
            Ex(Mathf.Abs(chillFac - 0.7f) < 0.001f, $"chill on you 30% weaker: slow factor {chillFac:0.###} (0.7 expected)");
            Ex(poisonFull > 0 && Mathf.Abs(poisonNow / poisonFull - 0.6f) < LumClipMax,
                $"poison on you 40% shorter: {poisonNow:0.#} s against {poisonFull:0.#} s (x0.6 expected)");
            // the hurt: a 10-fire burning tick on you with burning 30% less.
            Rows(new Mod(Stat.AilmentDamagePct, -0.3f, true) { Overs = new Subject[] { Subject.Burning, Subject.Self } });
            yield return W(ArenaBumpsMax);
            // Health is filled to maximum first, so the difference measured after the tick is
            // entirely that tick's damage.
            p.SetHealth(p.GetMaxHealth());
            float hp0 = p.GetHealth();
            HitData burn = new HitData { m_hitType = HitData.HitType.Burning, m_point = p.GetCenterPoint() };
            burn.m_damage.m_fire = 10;
            p.ApplyDamage(burn, false, false);
            float taken = hp0 - p.GetHealth();
            // A 10-fire tick scaled by 0.7 gives 7. The upper bound of 7.5 leaves room for the
            // world damage rate while still failing if the reduction were ignored.
            Ex(taken > 0 && taken < 7.5f, $"a 10-fire burning tick on you took {taken:0.##} health (about 7 expected, world rate aside)");
            // slow immunity: Frost keeps, the speed stays full.
            Rows();
            yield return W(0.2f);
            Rows(new Mod(Stat.SlowImmunity, 1));
            yield return W(ArenaBumpsMax);
            StatusEffect frost = semAilment.AddStatusEffect(SEMan.s_statusEffectFrost, true);
            // A 20 s lifetime starting from zero keeps Frost active through both speed reads,
            // before and after the immunity is removed.
            if (frost != null) { frost.m_ttl = 20; frost.m_time = 0; }
            yield return W(0.2f);
            // A base speed of 5 passes through the status speed mods. With immunity it should stay
            // exactly 5, and once the immunity row is cleared Frost should lower it.
            float spImm = 5f; semAilment.ApplyStatusEffectSpeedMods(ref spImm, Vector3.forward);
            Rows();
            yield return W(ArenaBumpsMax);
            float spFree = 5f; semAilment.ApplyStatusEffectSpeedMods(ref spFree, Vector3.forward);
            semAilment.RemoveStatusEffect(SEMan.s_statusEffectFrost, true);
            Ex(Mathf.Abs(spImm - 5) < 0.001f && spFree < 5,
                $"slow immunity: chilled speed {spImm:0.##} with it, {spFree:0.##} without (5 and less expected)");
            // a critical hit blocks healing on its target for 2 s; crits carry no bonus.
            Rows(Sx(Stat.Unhealable, 2, Form.Flat), new Mod(Stat.CritNoBonus, 1));
            yield return W(0.4f);
            Vector3 fwd = p.transform.forward;
            // The dummy is spawned 3 units ahead of the player and faces back toward them.
            Character therion = RcSpawn("Greydwarf", p.transform.position + fwd * 3f, -fwd);
            if (therion != null)
            {
                yield return W(ArenaBumpsMax);
                Calm(new List<Character> { therion });
                // Health is set to 500 out of 1000 so that a heal of 100 has room to show up.
                therion.SetMaxHealth(1000); therion.SetHealth(500);
                HitData yours = new HitData { m_skill = Skills.SkillType.Unarmed, m_point = therion.GetCenterPoint(), m_dir = fwd };
                yours.m_damage.m_blunt = 1;
                yours.SetAttacker(p);
                // TestMarkCrit forces the hit to count as critical, so the heal-block rule fires
                // regardless of chance.
                CriticalHits.TestMarkCrit(yours);
                therion.Damage(yours);
                yield return W(ArenaBumpsMax);
                float wounded = therion.GetHealth();
                therion.Heal(100, false);
                yield return W(0.2f);
                float sealed_ = therion.GetHealth();
                bool blocked = HitVerdicts.HealBlocked(therion);
                // The 2.2 s wait outlasts the 2 s block, so the second heal should land normally.
                // It must raise health by more than 50 to pass.
                yield return W(2.2f);
                therion.Heal(100, false);
                yield return W(0.2f);
                float freed = therion.GetHealth();
                // blocked: heal lands unchanged; after the 2 s, a normal 100.
                Ex(blocked && Mathf.Abs(sealed_ - wounded) < 0.01f && freed > sealed_ + 50,
                    $"a critical hit blocks healing 2 s: blocked {blocked}, heal 100 -> {sealed_ - wounded:0.#}, after 2 s -> {freed - sealed_:0.#} (True, 0, 100 expected)");
                // The dummy is destroyed so it does not linger into later sections.
                ZNetScene.instance.Destroy(therion.gameObject);
            }
            else Ex(false, "no dummy for heal block");
            Rows();
            // Kall: the stat transfer mods, read and scaled. The melee damage layer reads the
            // attack damage gift.
            StatSet heldP = new StatSet();
            // The StatSet is built by hand, so the gift functions are tested without the live
            // player's stats.
            heldP.AddAll(new[] { Sx(Stat.ModifierTransferPct, 0.4f, Form.Native, Subject.DamageBonuses, Subject.Attack),
                Sx(Stat.ModifierTransferPct, 0.4f, Form.Native, Subject.CastSpeedBonuses, Subject.Attack),
                Sx(Stat.ModifierTransferPct, ArenaBumpsMax, Form.Native, Subject.HealthBonuses, Subject.OfEitr),
                Sx(Stat.ModifierTransferPct, 1f, Form.Native, Subject.BlockPowerBonuses),
                Sx(Stat.DamagePct, 0.5f, Form.Inc, Subject.Spell),
                Sx(Stat.CastSpeedPct, 0.2f, Form.Inc),
                Sx(Stat.MaxHealthPct, ArenaBumpsMax, Form.Inc),
                Sx(Stat.BlockPowerPct, 0.5f, Form.Inc) });
            // The expected gifts are transfer share times the matching bonus: 0.4 × 0.5 spell
            // damage = 0.20, 0.4 × 0.2 cast speed = 0.08, and 1 × 0.5 block power = 0.50 parry.
            float gDmg = BossSigilPowers.AttackDamageGift(heldP);
            float gSp = BossSigilPowers.AttackSpeedGift(heldP);
            float gEitr = BossSigilPowers.MaxEitrGift(heldP);
            float gPar = BossSigilPowers.ParryGift(heldP);
            Ex(Mathf.Abs(gDmg - 0.20f) < 0.001f && Mathf.Abs(gSp - 0.08f) < 0.001f
                && Mathf.Abs(gEitr - 0.09f) < 0.001f && Mathf.Abs(gPar - 0.50f) < 0.001f,
                $"Kall: attack damage +{gDmg:P0} (20%), attack speed +{gSp:P0} (8%), maximum eitr +{gEitr:P0} (9%), parry bonus +{gPar:P0} (50%)");
            // Using the same StatSet, the melee category should pick up the 0.20 attack damage
            // gift.
            float melBonus = CombatCategories.DamageBonus(CombatCategory.Melee, heldP);
            Ex(Mathf.Abs(melBonus - 0.20f) < 0.001f, $"the melee damage layer reads it: +{melBonus:P0} (20% expected)");
            // corrupted gear as source: spirit damage per corrupted item worn.
            Rows(new Mod(Stat.DamagePct, 0.10f, true) { From = AffixSource.CorruptedEquipped, Per = 1f,
                 Overs = new Subject[] { Subject.Spirit } });
            yield return W(ArenaBumpsMax);
            // This is read before any corrupted gear is equipped, so the expected multiplier is 1.
            float dmgBefore = Progress.Current.Stats.MulOf(Stat.DamagePct, Subjects.Of(Subject.Spirit));
            ItemDrop.ItemData helm = Give(p, "HelmetBronze"), chest = Give(p, "ArmorBronzeChest");
            if (helm != null && chest != null)
            {
                // Setting the pt.corrupt custom-data flag on both items is what CorruptedWorn is
                // expected to count as 2.
                helm.m_customData["pt.corrupt"] = "1"; chest.m_customData["pt.corrupt"] = "1";
                p.EquipItem(helm, true); p.EquipItem(chest, true);
                // the measure is lazy, so it is recomputed once the equip has settled.
                yield return W(0.5f);
                // The stats are recomputed explicitly after the equip delay, because the measure
                // does not update itself when gear changes.
                Progress.Current.RecomputeStats();
                yield return W(0.2f);
                int worn = AffixSources.CorruptedWorn(p);
                float dmgAfter = Progress.Current.Stats.MulOf(Stat.DamagePct, Subjects.Of(Subject.Spirit));
                Ex(worn == 2 && Mathf.Abs(dmgBefore - 1) < 0.001f && Mathf.Abs(dmgAfter - ArenaFlat) < 0.002f,
                    $"corrupted items equipped: {worn}, spirit multiplier ×{dmgBefore:0.##} -> ×{dmgAfter:0.##} (2, ×1 -> ×1.2 expected: one multiplier 1 + 0.1·2)");
                // The items are unequipped so the corrupted bonus does not carry into the
                // companion check or the final state.
                p.UnequipItem(helm, true); p.UnequipItem(chest, true);
            }
            else Ex(false, "no bronze armour");
            Rows();
            // companion near: false alone, true with a companion beside you.
            bool nearWithout = Conditions.CompanionNear();
            Character wolf = RcSpawn("Wolf", p.transform.position + fwd * 3f, -fwd);
            if (wolf != null)
            {
                yield return W(0.4f);
                Companions.MakeCompanion(wolf, "Kit");
                yield return W(0.6f);
                // Both the direct helper and the generic condition query for Near with Companion
                // must report true.
                bool nearWith = Conditions.CompanionNear() && Conditions.Active(Condition.Near, 0, Subject.Companion);
                Ex(!nearWithout && nearWith, $"companion near: without {nearWithout}, with the companion beside you {nearWith} (False, True expected)");
                ZNetScene.instance.Destroy(wolf.gameObject);
            }
            else Ex(false, "no wolf");
            // Clearing and emptying the rows again and restoring god mode leaves the player as
            // they were before the step.
            Clear(p); Rows(); p.SetGodMode(true);
            Line("  sigilsv2b: " + (exBad == 0 ? "OK" : exBad + " FAIL(s)") + "; errors: " + ErrStop());
        }

        // How long a fresh dose of poison lasts on the character: one dose is put on, its duration
        // read, and the poison taken off again.
        private static float Ail(SEMan sem)
        {
            sem.RemoveStatusEffect(SEMan.s_statusEffectPoison, true);
            SE_Poison dose = sem.AddStatusEffect(SEMan.s_statusEffectPoison, true) as SE_Poison;
            if (dose == null) return 0f;
            dose.AddDamage(100f);
            float ttl = dose.m_ttl;
            sem.RemoveStatusEffect(SEMan.s_statusEffectPoison, true);
            return ttl;
        }
        #endregion
    }
}
