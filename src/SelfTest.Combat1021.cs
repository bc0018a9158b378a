/*
 * A coroutine that runs one combat self test as a series of checks, each separated by waits so the
 * game can apply hits, statuses and equipment changes before anything is read. The checks cover a
 * training dummy's damage readouts, roots on a boss, a guardian power, armour converted to rune
 * shield, the worn defences cache and a retired thorns affix on greaves. Every check adds to one
 * shared failure counter. Gear and tree rows are reset between sections, and every object the test
 * spawns is collected in a list and destroyed at the end.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using LootCatalog = PassiveTree.Loot.LootCatalog;
using GearEnvelope = PassiveTree.Loot.GearEnvelope;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        // Whether the creature is rooted by Immobilize right now.
        static bool OnImmob(Character c) => c != null && c.GetSEMan().HaveStatusEffect(Immobilize.Hash);

        // Seconds left on the creature's Immobilize root, 0 when it is not rooted.
        static float ImmobRem(Character c)
        {
            StatusEffect se = c != null ? c.GetSEMan().GetStatusEffect(Immobilize.Hash) : null;
            return se != null ? se.GetRemaningTime() : 0f;
        }

        /// <summary>Combat check 1021: the training dummy's numbers, roots on a boss, the Forsaken power, armour turned
        /// into rune shield, the worn defences cache and a retired thorns row.</summary>
        static IEnumerator Combat1021Step(Player p)
        {
            // ErrStart here and ErrStop on the last line bracket the whole step, so the error
            // report printed last covers every section in between.
            ErrStart();
            // Each Check receives this counter by reference, and the final report prints OK only
            // when it is still zero.
            int bad = 0;
            Clear(p);
            Rows();
            p.SetGodMode(true);
            yield return W(ArenaBumpsMax);
            Vector3 fw = Fw(p);
            // Objects are added here as soon as they are created, so the cleanup loop at the end
            // can remove them even if a later check fails.
            List<GameObject> spawned = new List<GameObject>();
            {
                GameObject pod = ZNetScene.instance.GetPrefab("piece_TrainingDummy");
                // A missing prefab only prints a skip note and does not add to the failure count.
                if (pod == null) Line("  t1464/t1455: SKIP, no piece_TrainingDummy in this game");
                else
                {
                    // The dummy stands three units ahead of the player; if a solid ground height
                    // is found it replaces y, otherwise the player's own height is kept.
                    Vector3 at = p.transform.position + fw * 3f;
                    if (ZoneSystem.instance.GetSolidHeight(at, out float ground))
                    {
                        at.y = ground;
                    }
                    // Rotated by -fw so the dummy faces back toward the player.
                    GameObject dummyObj = UnityEngine.Object.Instantiate(pod, at, Quaternion.LookRotation(-fw));
                    spawned.Add(dummyObj);
                    // The wait lets the new object finish setting up before its components are
                    // looked up.
                    yield return W(0.8f);
                    Character dummy = dummyObj.GetComponentInChildren<Character>();
                    Dummy meter = dummy != null ? dummy.GetComponent<Dummy>() : null;
                    // A missing Character or Dummy counts as one failure and skips the rest of the
                    // dummy checks.
                    if (dummy == null || meter == null) Expect(ref bad, false, "t1464 the buildable dummy has no Dummy component");
                    else
                    {
                        float maxHealth = dummy.GetMaxHealth();
                        // Each hit is twice the dummy's maximum health, so a dummy of 100 health
                        // takes 200 blunt per hit and 600 over the three hits.
                        float amount = maxHealth * 2f;
                        // a hit of 2 x health each, 0.4 s apart; the numbers are read a moment after the last one
                        for (int n = 0; n < 3; ++n)
                        {
                            HitData hit = new HitData();
                            hit.m_damage.m_blunt = amount;
                            hit.m_point = dummy.GetCenterPoint();
                            hit.m_dir = fw;
                            dummy.Damage(hit);
                            yield return W(0.4f);
                        }
                        // These readouts are taken after the last 0.4 s wait, so all three hits
                        // have been counted.
                        float last = meter.ShownLast;
                        float total = meter.ShownTotal;
                        float span = meter.ShownSpan;
                        float health = dummy.GetHealth();
                        // With 100 maximum health, this passes when the last hit shows above 100,
                        // the run total is above 250, and health is still at least 25, which means
                        // the dummy survived damage far beyond its health.
                        Expect(ref bad, last > maxHealth && total > maxHealth * 2.5f && health >= maxHealth * 0.25f,
                            "t1464 three hits of " + amount.ToString("0") + " on a dummy of " + maxHealth.ToString("0")
                            + " health: last hit " + last.ToString("0") + ", run total " + total.ToString("0") + " in " + span.ToString("0.0")
                            + " s, 5 s rate " + meter.Dps5().ToString("0") + "/s, health now " + health.ToString("0")
                            + " (expected last > " + maxHealth.ToString("0") + ", total > " + (maxHealth * 2.5f).ToString("0")
                            + ", health kept above a quarter)");
                        // the window ends: a little past 5 s from the last hit
                        yield return W(5f);
                        // The comparison is exact, so any leftover fraction in the total after the
                        // pause counts as a failure.
                        Expect(ref bad, meter.ShownTotal == 0f,
                            "t1464 after " + 5f.ToString("0") + " s without hits the run total is " + meter.ShownTotal.ToString("0")
                            + " (expected 0, a new run starts)");
                        // t1455 while the pod is alone: the hammer's removal hit (1e10, no attacker) kills it
                        dummy.Damage(new HitData(1e10f));
                        // The three-second wait gives the removal hit time to destroy or kill the
                        // dummy before it is checked.
                        yield return W(3f);
                        // Unity's overloaded null test is also true for destroyed objects, so any
                        // one of the three conditions counts as removed.
                        bool gone = dummyObj == null || dummy == null || dummy.IsDead();
                        Expect(ref bad, gone, "t1455 the hammer's removal hit (1e10, no attacker) on the dummy: gone " + gone + " after 3 s (expected True, no health back)");
                    }
                }
                // a boss and an ordinary creature, their AI switched off
                Character boss = RcSpawn("Eikthyr", p.transform.position + fw * 8f, -fw);
                // Cross(up, fw) is a horizontal sideways direction, so the greyling stands five
                // ahead and three to the side, away from the line to the boss.
                Character greyling = RcSpawn("Greyling", p.transform.position + fw * 5f + Vector3.Cross(Vector3.up, fw) * 3f, -fw);
                if (boss != null) spawned.Add(boss.gameObject);
                if (greyling != null) spawned.Add(greyling.gameObject);
                // Either spawn may have failed, so the array can hold nulls; the null test skips
                // them.
                foreach (Character creature in new Character[] { boss, greyling })
                {
                    MonsterAI ai = creature != null ? creature.GetComponent<MonsterAI>() : null;
                    // Switching the AI off keeps the creatures still, so the root timings below
                    // are not disturbed by movement or attacks.
                    if (ai != null) ai.enabled = false;
                }
                yield return W(0.6f);
                // t1459: the boss's immunity and the weaker root on it
                if (boss != null && boss.IsBoss())
                {
                    boss.GetSEMan();
                    Immobilize.Apply(boss, p, 2f);
                    yield return W(0.4f);
                    // The root state and its remaining time are read after the first 2 s root has
                    // had 0.4 s to take hold.
                    bool rooted = OnImmob(boss);
                    float rootLeft = ImmobRem(boss);
                    // A second root is applied while the first is still active; the check requires
                    // the remaining time not to grow.
                    Immobilize.Apply(boss, p, 2f);
                    yield return W(ArenaBumpsMax);
                    float rootAfter = ImmobRem(boss);
                    Expect(ref bad, rooted && rootAfter <= rootLeft, "t1459 Eikthyr rooted " + rooted + " for " + rootLeft.ToString("0.0") + " s; a second root while rooted leaves "
                        + rootAfter.ToString("0.0") + " s (expected not lengthened)");
                    // Two more seconds pass the end of the first root, so the boss should be free
                    // and its immunity should refuse the next root.
                    yield return W(2f);
                    bool freed = !OnImmob(boss);
                    Immobilize.Apply(boss, p, 2f);
                    yield return W(0.4f);
                    bool refused = !OnImmob(boss);
                    // This waits until the immunity ends plus 0.4 s. For example, if immunity ends
                    // 1.5 s from now the wait is 1.9 s; if it has already ended the wait is just
                    // 0.4 s.
                    float immuneWait = Mathf.Max(0f, (float)(Immobilize.ImmuneUntil(boss) - ZNet.instance.GetTimeSeconds())) + 0.4f;
                    yield return W(immuneWait);
                    Immobilize.Apply(boss, p, 2f);
                    yield return W(0.4f);
                    bool rootedAgain = OnImmob(boss);
                    Expect(ref bad, freed && refused && rootedAgain, "t1459 after the root ends: free " + freed + ", a root right after refused " + refused
                        + ", again after the immunity (" + immuneWait.ToString("0.0") + " s) " + rootedAgain + " (expected True, True, True)");
                    // The factor must equal one minus the boss-resist setting within 0.001 and
                    // stay below one; a setting of 0.6 gives 0.4, printed as 40%.
                    Expect(ref bad, Mathf.Abs(Immobilize.BossChanceFactor - (1f - Tunables.Of("immobilize.boss-resist"))) < 0.001f
                        && Immobilize.BossChanceFactor < 1f,
                        "t1459 bosses keep " + (Immobilize.BossChanceFactor * 100f).ToString("0") + "% of the immobilize chance (setting immobilize.boss-resist "
                        + Tunables.Of("immobilize.boss-resist").ToString("0.##") + "), immunity " + Tunables.Of("immobilize.boss-immunity").ToString("0.#") + " s");
                    // As a control, the ordinary creature gets a 2 s root and then a 4 s root, and
                    // its remaining time must rise.
                    if (greyling != null)
                    {
                        Immobilize.Apply(greyling, p, 2f);
                        yield return W(ArenaBumpsMax);
                        float greyLeft = ImmobRem(greyling);
                        Immobilize.Apply(greyling, p, 4f);
                        yield return W(ArenaBumpsMax);
                        float greyAfter = ImmobRem(greyling);
                        Expect(ref bad, greyAfter > greyLeft, "t1459 an ordinary creature is still lengthened by a second root: " + greyLeft.ToString("0.0") + " -> "
                            + greyAfter.ToString("0.0") + " s");
                    }
                }
                else Expect(ref bad, false, "t1459 no Eikthyr boss to test on");
            }
            // t1466: a Forsaken power on the player, its buff and the cast; afterwards its status is taken off and the
            // cooldown cleared
            p.SetGuardianPower("GP_Eikthyr");
            // The cooldown is zeroed before starting so that a leftover cooldown cannot block the
            // start being tested.
            p.m_guardianPowerCooldown = 0f;
            // Only the power's status effect is kept from this call; it stays null if no power was
            // set, and the later checks handle that.
            p.GetGuardianPowerHUD(out StatusEffect power, out _);
            // The key string is used only in the message, with "?" when no input system exists.
            string key = ZInput.instance != null ? ZInput.instance.GetBoundKeyString("GP", false) : "?";
            yield return W(0.5f);
            bool started = p.StartGuardianPower();
            yield return W(3f);
            bool hasStatus = power != null && p.GetSEMan().HaveStatusEffect(power.NameHash());
            Expect(ref bad, power != null && started && hasStatus, "t1466 Forsaken power: set " + (power != null ? power.name : AgNone) + ", key " + key
                + ", started " + started + ", its status on the player " + hasStatus + ", cooldown now " + p.m_guardianPowerCooldown.ToString("0")
                + " s (expected set, True, True)");
            if (power != null)
            {
                // The status is removed and the cooldown reset here, so the buff does not carry
                // into the defence readings that follow.
                p.GetSEMan().RemoveStatusEffect(power.NameHash(), true);
            }
            p.m_guardianPowerCooldown = 0f;
            // t1251: a bronze helmet with half its armour turned into rune shield, alone and together with +50% rune shield
            Clear(p);
            // Clearing the player and the rows again makes the helmet readings start from a base
            // with no tree rows.
            Rows();
            yield return W(ArenaBumpsMax);
            ItemDrop.ItemData helmet = Give(p, "HelmetBronze");
            if (helmet != null) p.EquipItem(helmet, true);
            yield return W(0.5f);
            // This shield value is the baseline with the helmet worn and no rows active.
            float shieldBase = EnergyShield.Max;
            // The same conversion mod is reused in the later combined Rows call, so both readings
            // convert the same share of armour.
            Mod conversion = new Mod(Stat.EquipmentDefenceConversionPct, 0.5f, false) { Overs = new[] { Subject.FromItemArmour, Subject.ToItemRuneShield, Subject.EquipUpperArmour } };
            Rows(conversion);
            yield return W(0.5f);
            // The defences cache is invalidated after each Rows change, before EnergyShield.Max is
            // read.
            EquipmentDefences.Invalidate();
            float shieldConverted = EnergyShield.Max;
            Rows(new Mod(Stat.ShieldPct, 0.5f, false) { Form = Form.Inc });
            yield return W(0.5f);
            EquipmentDefences.Invalidate();
            float shieldInc = EnergyShield.Max;
            Rows(conversion, new Mod(Stat.ShieldPct, 0.5f, false) { Form = Form.Inc });
            yield return W(0.5f);
            EquipmentDefences.Invalidate();
            float shieldBoth = EnergyShield.Max;
            // gain is the shield added by the conversion alone, and gainInc is what the conversion
            // adds on top of +50% shield; a gain of 4 should become 6, within 0.05 plus 4 ×
            // LumClipMax.
            float gain = shieldConverted - shieldBase, gainInc = shieldBoth - shieldInc;
            Expect(ref bad, gain > 0f && Mathf.Abs(gainInc - gain * 1.5f) < 0.05f + gain * LumClipMax,
                "t1251 bronze helmet, 50% of its armour to rune shield: +" + gain.ToString("0.##") + " shield; with +50% rune shield +"
                + gainInc.ToString("0.##") + " (expected x1.5 = " + (gain * 1.5f).ToString("0.##") + ")");
            // perf: the worn defences are kept between reads; this checks them against a fresh reading as the helmet is
            // taken off, put on again and given another defence base
            if (helmet != null)
            {
                // fresh gives a new reading and cached gives the kept value, so each state can be
                // compared both ways.
                DefenceScope defences = new DefenceScope { p = p };
                Func<string> fresh = defences.FreshDefences;
                Func<string> cached = defences.Defences;
                string worn = fresh();
                // Each one-frame yield separates a change from the cached read that follows it.
                yield return null;
                string wornCached = cached();
                ((Humanoid)p).UnequipItem(helmet, true);
                yield return null;
                string offCached = cached();
                string off = fresh();
                ((Humanoid)p).EquipItem(helmet, true);
                yield return null;
                string onCached = cached();
                // An item with no custom data gets an empty dictionary before the defence base
                // entry is added.
                if (helmet.m_customData == null) helmet.m_customData = new Dictionary<string, string>();
                helmet.m_customData["pov.defence.base"] = "Evasion";
                yield return null;
                string retaggedCached = cached();
                string retagged = fresh();
                // Removing the entry should bring the helmet back to its worn reading, which back
                // is compared against.
                helmet.m_customData.Remove("pov.defence.base");
                yield return null;
                string back = cached();
                // Besides requiring cached to match fresh at each point, the test requires the off
                // and retagged readings to differ from worn, so a value that never changes cannot
                // pass.
                Expect(ref bad, wornCached == worn && offCached == off && off != worn && onCached == worn && retaggedCached == retagged && retagged != worn && back == worn,
                    "perf: worn defences follow equip and item data without invalidation: worn " + worn + "/" + wornCached + ", off " + off + "/" + offCached
                    + ", on " + onCached + ", retagged " + retagged + "/" + retaggedCached + ", back " + back);
            }
            Rows();
            // The helmet is taken off after the rows are reset, so the thorns section starts with
            // no helmet.
            if (helmet != null) ((Humanoid)p).UnequipItem(helmet, true);
            Clear(p);
            // t1450: a c-tier thorns row written onto worn iron greaves is gone once they are put on again, and the thorns
            // stay as they were
            Rows();
            yield return W(ArenaBumpsMax);
            ItemDrop.ItemData greaves = Give(p, "ArmorIronLegs"), chest = Give(p, "ArmorIronChest");
            if (chest != null) p.EquipItem(chest, true);
            if (greaves != null) p.EquipItem(greaves, true);
            yield return W(0.5f);
            // The thorns amount is read with both iron pieces worn and before the greaves are
            // given the retired row.
            StatSet before = Progress.Current.Stats;
            float amount2 = Combat.Thorns.Amount(before);
            if (greaves == null) Expect(ref bad, false, "t1450 no iron greaves");
            else
            {
                // The envelope holds a single prefix affix aimed at the character, using the
                // retired c-tier thorns definition.
                GearEnvelope envelope = new GearEnvelope { Guid = "c1021", ItemLevel = 60, Affixes =
                {
                    new GearEnvelope.Affix { Def = "tree.thorns-armour.c", Tier = "T3", Place = LootCatalog.Place.Prefix,
                        Target = LootCatalog.Target.Character,
                        Mods = { new GearEnvelope.RawMod { Stat = 567, Form = 0, Value = 0.055f, Rolled = 0.055f } } },
                } };
                envelope.Write(greaves);
                // The item's affix cache is invalidated after the write, so the next read sees the
                // new envelope.
                ItemAffixes.Invalidate(greaves);
                // put the item on again so its rows are read afresh
                ((Humanoid)p).UnequipItem(greaves, true);
                yield return W(0.2f);
                ((Humanoid)p).EquipItem(greaves, true);
                yield return W(0.8f);
                StatSet after = Progress.Current.Stats;
                float amount3 = Combat.Thorns.Amount(after);
                // A missing envelope counts as zero rows.
                int rows = PassiveTree.Loot.GearEnvelope.Of(greaves)?.Affixes.Count ?? 0;
                // The check passes only if the retired row is gone and thorns moved by less than
                // 0.01.
                Expect(ref bad, rows == 0 && Mathf.Abs(amount3 - amount2) < 0.01f,
                    "t1450 retired «thorns per armour» on iron greaves: rows left " + rows + ", thorns " + amount2.ToString("0.##")
                    + " -> " + amount3.ToString("0.##") + " (expected no rows, no change)");
            }
            Clear(p);
            // clean up what the check put in the world: the dummy and the creatures
            foreach (GameObject obj in spawned)
            {
                // Entries that Unity already destroyed, such as a dummy removed by the removal
                // hit, are skipped.
                if (obj == null) continue;
                ZNetView view = obj.GetComponent<ZNetView>();
                // Networked objects are claimed first and then removed through ZNetScene; objects
                // without a valid view are destroyed locally.
                if (view != null && view.IsValid()) { view.ClaimOwnership(); ZNetScene.instance.Destroy(obj); }
                else UnityEngine.Object.Destroy(obj);
            }
            Clear(p);
            Rows();
            // The summary depends only on the shared counter.
            Line("  combat1021: " + (bad == 0 ? "OK" : bad + " problem(s)"));
            Line("  errors: " + ErrStop());
        }
    }
}
