/*
 * Runs an in-game self-test of four enemy modifiers (Soul Eater, Vampire under the id "greedy",
 * Sunderer and Rootcaller) as a resumable sequence of steps. Each MoveNext call runs one step,
 * puts W's value in whm for Current and the next case number in whl, and the helper methods do the
 * same when a step hands off to them. Shared state lives in whn: the player, a flattened forward
 * vector, the list of spawned objects Finish destroys, and the bad count it reports, with every
 * check going through frf. When a spawn fails, the sequence skips to the next modifier's test
 * instead of stopping. The bli enumerator only shows its fields, a constructor taking a starting
 * state, and a Dispose that drops its references.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree;

public static partial class SelfTest
{
    private sealed partial class blh : IEnumerator<object>, IEnumerator, IDisposable
    {
        /// <summary>
        /// Every case first sets whl to -1, so if a step throws or ends by returning false, any
        /// later call falls to default and returns false; a step then either stores a wait and the
        /// next state or calls a helper that does.
        /// </summary>
        bool IEnumerator.MoveNext()
        {
            switch (whl)
            {
                // Covers -1 and every unknown state, so a call after Finish, or in the middle of a
                // step, ends the sequence.
                default:
                    return false;
                case 0:
                    whl = -1;
                    whn.p = p;
                    ErrStart();
                    whn.bad = 0;
                    whn.made = new List<GameObject>();
                    Clear(whn.p);
                    // Zeroing y before normalising keeps spawn offsets level when the player looks
                    // up or down; for example, forward (0, 0.6, 0.8) becomes (0, 0, 1).
                    whn.fwd = whn.p.transform.forward;
                    whn.fwd.y = 0f;
                    whn.fwd.Normalize();
                    // In Unity's left-handed axes, up crossed with forward gives the horizontal
                    // right direction, so whq sits 16 units to the player's left and anchors the
                    // Soul Eater and Vampire tests.
                    whp = Vector3.Cross(Vector3.up, whn.fwd);
                    whq = whn.p.transform.position - whp * 16f;
                    // ToArray takes a snapshot, so the loop does not walk the live character
                    // collection while frh acts on characters.
                    Character[] array = Character.GetAllCharacters().ToArray();
                    foreach (Character near in array)
                    {
                        // Only untamed, non-player creatures that count as food within 30 units of
                        // the anchor are handed to frh, the same call later used to make a
                        // neighbour leave, so no stray creature throws off the Eaten counts.
                        if (near != null && !(near is Player) && !near.IsTamed() && RarityMods3.Food(near) && Vector3.Distance(near.transform.position, whq) < 30f)
                        {
                            frh(near);
                        }
                    }
                    whm = W(0.4f);
                    whl = 1;
                    return true;
                case 1:
                    whl = -1;
                    // The player's setting is saved in whr, and SpawnSoulEater writes it back on
                    // both paths out of this case.
                    whr = CreatureRarity.ModsOff.Value;
                    // This switches off every listed mod except "souleater", so Fill can choose
                    // nothing else, and the alone and company checks below depend on that single
                    // choice.
                    CreatureRarity.ModsOff.Value = string.Join(AgComma, RarityMods.All().Select((RarityMods.Listed m) => m.Id).Where((string id) => id != "souleater"));
                    // If frg returns null, the company checks are skipped and SpawnSoulEater still
                    // restores the setting.
                    whs = frg(whq, ref whn);
                    if (whs != null)
                    {
                        whs.SetLevel(2);
                        whm = W(0.1f);
                        whl = 2;
                        return true;
                    }
                    return SpawnSoulEater();
                case 2:
                    whl = -1;
                    // Clearing the mods first makes this Fill start from none, so the check below
                    // shows what Fill does when the creature has no company.
                    RarityMods.Set(whs, RarityMods.Mod.None);
                    RarityMods.Fill(whs, 1);
                    frf(!RarityMods3.HasCompany(whs) && RarityMods.On(whs) == RarityMods.Mod.None, "alone: Soul Eater is not given, even as the only choice left", ref whn);
                    // The neighbour is placed 3 units to the right of the first creature.
                    whz = frg(whq + whp * 3f, ref whn);
                    whm = W(0.1f);
                    whl = 3;
                    return true;
                case 3:
                    whl = -1;
                    // Fill is asked again for one mod, now with a neighbour present.
                    RarityMods.Fill(whs, 1);
                    frf(RarityMods3.HasCompany(whs) && RarityMods.On(whs) == RarityMods.Mod.SoulEater, "with an ordinary neighbour it is given", ref whn);
                    // The neighbour is removed here so that case 4 can confirm the mod already
                    // given is kept.
                    frh(whz);
                    whm = W(0.3f);
                    whl = 4;
                    return true;
                case 4:
                    whl = -1;
                    RarityMods.Fill(whs, 1);
                    frf(RarityMods.On(whs) == RarityMods.Mod.SoulEater, $"and the neighbour leaving does not take it away ({RarityMods.On(whs)}, stored {RarityMods.Stored(whs)}, banned {RarityMods.Banned(whs)}, company {RarityMods3.HasCompany(whs)}, alive {whs != null})", ref whn);
                    frh(whs);
                    whm = W(0.2f);
                    whl = 5;
                    return true;
                case 5:
                    whl = -1;
                    // The neighbour reference is dropped before the Soul Eater itself is spawned.
                    whz = null;
                    return SpawnSoulEater();
                case 6:
                    whl = -1;
                    // These baselines are taken before any meal: max health in wia, damage factor
                    // in wib and x scale in wic, and case 8 compares against them as ratios.
                    wia = wht.GetMaxHealth();
                    wib = EnemyDifficulty.DamageFactor(wht);
                    wic = wht.transform.localScale.x;
                    // Starting at full health lets case 8 tell whether current health rose along
                    // with the maximum.
                    wht.SetHealth(wia);
                    whz = frg(whq + whn.fwd * 4f, ref whn);
                    whm = W(0.2f);
                    whl = 7;
                    return true;
                case 7:
                    whl = -1;
                    TgKill(whz, whn.p);
                    whm = W(0.6f);
                    whl = 8;
                    return true;
                case 8:
                    {
                        whl = -1;
                        // Here wie holds the per-meal health bonus; later steps reuse the same
                        // field for an armour value and then a time deadline.
                        wie = ModifierTuning.SoulHealth.Value;
                        float num2 = ModifierTuning.SoulDamage.Value;
                        frf(RarityMods3.Eaten(wht) == 1, "a neighbour dies: eaten " + RarityMods3.Eaten(wht), ref whn);
                        // Worked example: with SoulHealth at 0.25 and a base of 100, max health
                        // goes to 125, and 125/100 = 1.25 equals 1 + 0.25 within 0.01.
                        frf(Mathf.Abs(wht.GetMaxHealth() / wia - (1f + wie)) < 0.01f, "maximum health x" + (wht.GetMaxHealth() / wia).ToString("0.00"), ref whn);
                        frf(wht.GetHealth() >= wht.GetMaxHealth() - 0.5f, "current health rose with it: " + wht.GetHealth().ToString("0.0") + "/" + wht.GetMaxHealth().ToString("0.0"), ref whn);
                        frf(Mathf.Abs(EnemyDifficulty.DamageFactor(wht) / wib - (1f + num2)) < 0.01f, "damage x" + (EnemyDifficulty.DamageFactor(wht) / wib).ToString("0.00"), ref whn);
                        frf(wht.transform.localScale.x > wic, "it grew: " + wic.ToString("0.00") + " -> " + wht.transform.localScale.x.ToString("0.00"), ref whn);
                        // After one meal, the hover name is expected to show the count, so it must
                        // contain "1".
                        frf(wht.GetHoverName().Contains("1"), "the name says so: " + wht.GetHoverName(), ref whn);
                        // The Swift Greydwarf stands 30 units to the right, away from the anchor,
                        // and only serves as the source for CallMinion; the minion is then moved 3
                        // units ahead of the anchor.
                        wif = TgMob(whn.made, "Greydwarf", whq + whp * 30f, whn.fwd, RarityMods.Mod.Swift);
                        wig = RarityMods3.CallMinion(wif);
                        if (wig != null)
                        {
                            whn.made.Add(wig.gameObject);
                            RcPut(wig, whq + whn.fwd * 3f);
                            whm = W(0.2f);
                            whl = 9;
                            return true;
                        }
                        // When no minion appears, the failure is recorded and the minion kill is
                        // skipped.
                        frf(false, "no minion to test with", ref whn);
                        return SpawnTame();
                    }
                case 9:
                    whl = -1;
                    TgKill(wig, whn.p);
                    whm = W(0.5f);
                    whl = 10;
                    return true;
                case 10:
                    whl = -1;
                    // Eaten must still read 1, because killing a minion must not feed the Soul
                    // Eater.
                    frf(RarityMods3.Eaten(wht) == 1, "a minion is not food", ref whn);
                    return SpawnTame();
                case 11:
                    whl = -1;
                    TgKill(wih, whn.p);
                    whm = W(0.5f);
                    whl = 12;
                    return true;
                case 12:
                    whl = -1;
                    frf(RarityMods3.Eaten(wht) == 1, "a tame is not food", ref whn);
                    // The Swift leader is removed before the feeding loop so it cannot be eaten.
                    frh(wif);
                    // wii is the meal limit and wij counts the kills offered so far.
                    wii = Mathf.RoundToInt(ModifierTuning.SoulMost.Value);
                    wij = 0;
                    return FeedSoulEater();
                case 13:
                    whl = -1;
                    TgKill(wik, whn.p);
                    whm = W(0.15f);
                    whl = 14;
                    return true;
                case 14:
                    whl = -1;
                    wik = null;
                    wij++;
                    return FeedSoulEater();
                case 15:
                    whl = -1;
                    // Eaten starts this loop at 1 and is offered wii+2 more kills, so only the cap
                    // holds it at wii; for example, with SoulMost 4 it gets 7 chances and must
                    // stop at 4.
                    frf(RarityMods3.Eaten(wht) == wii, "the limit holds: " + RarityMods3.Eaten(wht) + " of " + wii.ToString(), ref whn);
                    // At the cap, the health ratio is expected to be 1 + wie*wii; for example,
                    // 0.25 × 4 gives x2.00, checked within LumClipMax.
                    frf(Mathf.Abs(wht.GetMaxHealth() / wia - (1f + wie * wii)) < LumClipMax, "at the limit health is x" + (wht.GetMaxHealth() / wia).ToString("0.00"), ref whn);
                    frh(wht);
                    whm = W(0.3f);
                    whl = 16;
                    return true;
                case 16:
                    whl = -1;
                    // References are cleared now that these creatures are gone or no longer
                    // needed.
                    whz = null;
                    wif = null;
                    wig = null;
                    wih = null;
                    return TestGreedy();
                case 17:
                    whl = -1;
                    whv.m_faction = Character.Faction.Boss;
                    // Scaled max health and current health are both set to 50000, so the target
                    // outlasts the nine hits.
                    EnemyDifficulty.SetScaledMaxHealth(whv, 50000f);
                    whv.SetHealth(50000f);
                    // Each of the nine entries sets exactly one damage field to SweepRadius, so
                    // each hit tests healing from that damage type alone.
                    wil = new (string, Action<HitData>)[]
                    {
                        ("blunt", delegate (HitData x)
                            {
                                x.m_damage.m_blunt = SweepRadius;
                            }),
                        ("slash", delegate (HitData x)
                            {
                                x.m_damage.m_slash = SweepRadius;
                            }),
                        ("pierce", delegate (HitData x)
                            {
                                x.m_damage.m_pierce = SweepRadius;
                            }),
                        ("fire", delegate (HitData x)
                            {
                                x.m_damage.m_fire = SweepRadius;
                            }),
                        ("frost", delegate (HitData x)
                            {
                                x.m_damage.m_frost = SweepRadius;
                            }),
                        ("lightning", delegate (HitData x)
                            {
                                x.m_damage.m_lightning = SweepRadius;
                            }),
                        ("poison", delegate (HitData x)
                            {
                                x.m_damage.m_poison = SweepRadius;
                            }),
                        ("spirit", delegate (HitData x)
                            {
                                x.m_damage.m_spirit = SweepRadius;
                            }),
                        ("plain", delegate (HitData x)
                            {
                                x.m_damage.m_damage = SweepRadius;
                            })
                    };
                    wii = 0;
                    return DrinkNext();
                case 18:
                    whl = -1;
                    // The Vampire was set to health 1 before the hit, so health above 1.5 means it
                    // healed from this type, and the message shows the gain.
                    frf(whu.GetHealth() > 1.5f, "drinks from " + wim + ": " + (whu.GetHealth() - 1f).ToString("0.0"), ref whn);
                    wim = null;
                    wii++;
                    return DrinkNext();
                case 19:
                    {
                        whl = -1;
                        frh(whu);
                        frh(whv);
                        // GiveRaw may return null; the armour is then not equipped, and the check
                        // in case 20 fails.
                        ItemDrop.ItemData itemData = GiveRaw(whn.p, "ArmorIronChest");
                        if (itemData != null)
                        {
                            ((Humanoid)whn.p).EquipItem(itemData, false);
                        }
                        // A short pause of 1 and fade of 0.5 let recovery fit inside the
                        // 1.5-second and 2.5-second waits below; TestRootcaller restores the
                        // defaults.
                        Knob0(ModifierTuning.SunderPause, 1f);
                        Knob0(ModifierTuning.SunderFade, 0.5f);
                        whm = W(0.2f);
                        whl = 20;
                        return true;
                    }
                case 20:
                    whl = -1;
                    whw = whn.p.GetBodyArmor();
                    frf(whw > 0f, "the player wears armour: " + whw.ToString("0.0"), ref whn);
                    // The Sunderer spawns 3 units ahead of the player and faces back toward it.
                    whn.sunderer = TgMob(whn.made, "Greydwarf", whn.p.transform.position + whn.fwd * 3f, -whn.fwd, RarityMods.Mod.Sunderer);
                    if (whn.sunderer != null)
                    {
                        whm = W(0.3f);
                        whl = 21;
                        return true;
                    }
                    return TestRootcaller();
                case 21:
                    whl = -1;
                    // fri delivers one blow, which case 22 measures.
                    fri(ref whn);
                    whm = W(0.1f);
                    whl = 22;
                    return true;
                case 22:
                    {
                        whl = -1;
                        float dented = whn.p.GetBodyArmor();
                        // One blow must lower armour by less than half; for example, from 40 it
                        // must land strictly between 20 and 40.
                        frf(dented < whw && dented > whw * 0.5f, "one blow dents it, no more: " + whw.ToString("0.0") + " -> " + dented.ToString("0.0"), ref whn);
                        wii = 0;
                        return SunderNext();
                    }
                case 23:
                    whl = -1;
                    wii++;
                    return SunderNext();
                case 24:
                    whl = -1;
                    // The status is looked up by the stable hash of its name.
                    frf(whn.p.GetSEMan().GetStatusEffect(StringExtensionMethods.GetStableHashCode("PassiveTree_EnemySunder")) != null, "the player carries the status with its value", ref whn);
                    frh(whn.sunderer);
                    // The 1.5-second wait is longer than the 1-second pause set in case 19, so
                    // recovery should have begun by case 25.
                    whm = W(1.5f);
                    whl = 25;
                    return true;
                case 25:
                    whl = -1;
                    // Here wie holds the armour recorded at full crush in SunderNext.
                    frf(whn.p.GetBodyArmor() > wie, "after the pause it recovers: " + wie.ToString("0.0") + " -> " + whn.p.GetBodyArmor().ToString("0.0"), ref whn);
                    whm = W(2.5f);
                    whl = 26;
                    return true;
                case 26:
                    whl = -1;
                    frf(RarityMods3.Sunder.Crush == 0f, "back to whole: armour " + whn.p.GetBodyArmor().ToString("0.0"), ref whn);
                    whm = W(0.5f);
                    whl = 27;
                    return true;
                case 27:
                    whl = -1;
                    frf(whn.p.GetSEMan().GetStatusEffect(StringExtensionMethods.GetStableHashCode("PassiveTree_EnemySunder")) == null, "and the status is gone", ref whn);
                    return TestRootcaller();
                case 28:
                    whl = -1;
                    // wir counts the polls made by WaitForRoots.
                    wir++;
                    return WaitForRoots();
                case 29:
                    whl = -1;
                    // Here wic holds the XP recorded just before the root was killed, so equal
                    // values mean the kill paid nothing.
                    frf(Mathf.Approximately(wic, Progress.Current.Xp), "killing a root pays nothing", ref whn);
                    return ClearEscort();
                case 30:
                    whl = -1;
                    // Before waiting, this takes a snapshot of the strike count, resets the root
                    // tally, sets an 8-second deadline in wie and clears the near-player flag.
                    wio = RarityMods3.RootStrikes;
                    wip = 0;
                    wie = Time.time + 8f;
                    wiq = false;
                    return WaitForStrike();
                case 31:
                    whl = -1;
                    return WaitForStrike();
                case 32:
                    whl = -1;
                    // Every root in the scene is counted, including ones standing from earlier,
                    // and each is added to whn.made for cleanup.
                    foreach (Character root in Character.GetAllCharacters().Where(RarityMods3.IsRoot))
                    {
                        wip++;
                        if (Vector3.Distance(root.transform.position, whn.p.transform.position) < 2.5f)
                        {
                            wiq = true;
                        }
                        whn.made.Add(root.gameObject);
                    }
                    // The non-short-circuit & evaluates both sides: a strike must have happened
                    // and a root must stand within 2.5 units of the player.
                    frf(RarityMods3.RootStrikes > wio & wiq, "a root burst up under the player, " + wip + " standing (said: " + RarityMods3.Presence.Of(whx)?.RootSaid + ")", ref whn);
                    frf(wip <= wij, "the limit holds: " + wip + " of " + wij, ref whn);
                    TgKill(whx, whn.p);
                    // The wait is LeadFearFor plus 3.5 seconds before case 33 counts living roots.
                    whm = W(ModifierTuning.LeadFearFor.Value + 3.5f);
                    whl = 33;
                    return true;
                case 33:
                    {
                        whl = -1;
                        int value = Character.GetAllCharacters().Count((Character c) => c != null && !c.IsDead() && RarityMods3.IsRoot(c));
                        frf(value == 0, "with the bearer dead the roots leave: " + value, ref whn);
                        return Finish();
                    }
            }
        }

        /// <summary>
        /// Writes back the ModsOff value saved in case 1 before spawning, so the Soul Eater spawns
        /// under the player's own setting.
        /// </summary>
        private bool SpawnSoulEater()
        {
            CreatureRarity.ModsOff.Value = whr;
            wht = TgMob(whn.made, "Greydwarf", whq, whn.fwd, RarityMods.Mod.SoulEater);
            if (wht != null)
            {
                whm = W(0.6f);
                whl = 6;
                return true;
            }
            // If no Soul Eater appears, all of its checks are skipped.
            return TestGreedy();
        }

        private bool SpawnTame()
        {
            // The tame is placed 3 units ahead of the anchor; case 12 then requires Eaten to stay
            // at 1.
            wih = frg(whq + whn.fwd * 3f, ref whn);
            wih.SetTamed(true);
            whm = W(0.2f);
            whl = 11;
            return true;
        }

        private bool FeedSoulEater()
        {
            // The loop offers wii+2 kills in all, two past the limit, each one spawned, killed in
            // case 13 and counted in case 14.
            if (wij < wii + 2)
            {
                wik = frg(whq + whn.fwd * 3f, ref whn);
                whm = W(0.05f);
                whl = 13;
                return true;
            }
            whm = W(0.5f);
            whl = 15;
            return true;
        }

        private bool TestGreedy()
        {
            // The "greedy" id must still be listed and display the localized "mod.greedy" name.
            frf(RarityMods.All().First((RarityMods.Listed m) => m.Id == "greedy").Name == L.Id("mod.greedy", "Vampire"), "greedy keeps its id and shows as " + L.Id("mod.greedy", "Vampire"), ref whn);
            whu = TgMob(whn.made, "Greydwarf", whq, whn.fwd, RarityMods.Mod.Greedy);
            // The target stands 3 units to the right of the Vampire; if either spawn fails, the
            // drinking checks are skipped.
            whv = frg(whq + whp * 3f, ref whn);
            if (whu != null && whv != null)
            {
                whm = W(0.3f);
                whl = 17;
                return true;
            }
            return WaitForArmour();
        }

        private bool DrinkNext()
        {
            if (wii < wil.Length)
            {
                (string, Action<HitData>) tuple = wil[wii];
                wim = tuple.Item1;
                Action<HitData> item = tuple.Item2;
                // The attacker's health is reset to 1 before every hit, so each check in case 18
                // measures healing from that hit alone.
                whu.SetHealth(1f);
                HitData hit = new HitData();
                // The hit lands at the target's centre with a downward direction, and the attacker
                // is set to the Vampire so any healing goes to it.
                hit.m_point = whv.GetCenterPoint();
                hit.m_dir = Vector3.down;
                item(hit);
                hit.SetAttacker(whu);
                whv.Damage(hit);
                whm = W(0.05f);
                whl = 18;
                return true;
            }
            // The damage table is dropped once all nine types have been tried.
            wil = null;
            return WaitForArmour();
        }

        private bool WaitForArmour()
        {
            whm = W(0.1f);
            whl = 19;
            return true;
        }

        private bool SunderNext()
        {
            // Twelve more blows follow the first one, each with a 0.05-second wait, to drive the
            // crush to its ceiling.
            if (wii < 12)
            {
                fri(ref whn);
                whm = W(0.05f);
                whl = 23;
                return true;
            }
            wie = whn.p.GetBodyArmor();
            // The remaining multiplier must equal 1 minus SunderMost; for example, SunderMost 0.6
            // leaves x0.40.
            frf(Mathf.Abs(RarityMods3.Sunder.Left - (1f - ModifierTuning.SunderMost.Value)) < 0.01f, "full crush stops at its ceiling: x" + RarityMods3.Sunder.Left.ToString("0.00") + " (armour " + wie.ToString("0.0") + ")", ref whn);
            whm = W(0.7f);
            whl = 24;
            return true;
        }

        private bool TestRootcaller()
        {
            // This restores the sunder timings changed in case 19 and sets the root interval to 3
            // seconds, which Finish sets back to its default.
            Knob0(ModifierTuning.SunderPause, ModifierTuning.SunderPause.Default);
            Knob0(ModifierTuning.SunderFade, ModifierTuning.SunderFade.Default);
            Knob0(ModifierTuning.RootEvery, 3f);
            // The bearer spawns 10 units to the player's right and faces the player; if that
            // fails, the sequence goes straight to Finish.
            whx = TgMob(whn.made, "Greydwarf", whn.p.transform.position + whp * 10f, -whp, RarityMods.Mod.Rootcaller);
            if (whx == null)
            {
                return Finish();
            }
            whx.SetLevel(3);
            // Leader is added to Rootcaller so case 33 can check that roots do not count against
            // the escort limit.
            RarityMods.Set(whx, RarityMods.Mod.Leader | RarityMods.Mod.Rootcaller);
            MonsterAI monsterAI = whx.GetBaseAI() as MonsterAI;
            if (monsterAI != null)
            {
                monsterAI.m_targetCreature = whn.p;
            }
            // wii becomes the expected number of guarding roots, wij the cap on roots, and wir the
            // poll count.
            wii = Mathf.RoundToInt(ModifierTuning.RootGuards.Value);
            wij = Mathf.RoundToInt(ModifierTuning.RootMost.Value);
            wir = 0;
            return WaitForRoots();
        }

        private bool WaitForRoots()
        {
            // This polls every 0.5 seconds, up to 24 times (about 12 seconds), until the bearer
            // has wii roots.
            if (wir < 24 && RarityMods3.RootsOf(whx) < wii)
            {
                whm = W(0.5f);
                whl = 28;
                return true;
            }
            frf(RarityMods3.RootsOf(whx) >= wii, "Rootcaller: roots stand around it: " + RarityMods3.RootsOf(whx), ref whn);
            // Every root is added to whn.made so Finish destroys it even after the bearer dies.
            List<Character> list = Character.GetAllCharacters().Where(RarityMods3.IsRoot).ToList();
            foreach (Character item in list)
            {
                whn.made.Add(item.gameObject);
            }
            Character root = list.FirstOrDefault();
            if (root == null)
            {
                return ClearEscort();
            }
            // A root's x scale is compared to the "TentaRoot" prefab's, and the ratio must be
            // under LumShare.
            float x = ZNetScene.instance.GetPrefab("TentaRoot").transform.localScale.x;
            frf(root.transform.localScale.x / x < LumShare, "a root is smaller than the Elder's: x" + (root.transform.localScale.x / x).ToString("0.00"), ref whn);
            frf(RarityMods3.IsMinion(root) && RarityMods.On(root) == 0 && !RarityMods3.Food(root), "it is a minion: no rarity, not food for Soul Eater", ref whn);
            frf(!BaseAI.IsEnemy(root, whx) && BaseAI.IsEnemy(root, whn.p), "it stands with the bearer against the player", ref whn);
            frf(RarityMods3.MinionsOf(whx) <= Mathf.RoundToInt(ModifierTuning.LeadCount.Value), "roots do not count against the Leader's limit: escort " + RarityMods3.MinionsOf(whx) + ", roots " + RarityMods3.RootsOf(whx), ref whn);
            // Current XP is stored in wic so case 29 can confirm the root kill gave nothing.
            wic = Progress.Current.Xp;
            TgKill(root, whn.p);
            whm = W(0.8f);
            whl = 29;
            return true;
        }

        private bool ClearEscort()
        {
            // Every minion that is not a root is removed, so only roots stand with the bearer
            // before the strike test.
            Character[] array = Character.GetAllCharacters().ToArray();
            foreach (Character minion in array)
            {
                if (minion != null && RarityMods3.IsMinion(minion) && !RarityMods3.IsRoot(minion))
                {
                    frh(minion);
                }
            }
            whm = W(0.3f);
            whl = 30;
            return true;
        }

        private bool WaitForStrike()
        {
            // This polls every 0.2 seconds until the strike count changes or the 8-second deadline
            // passes, then gives 0.3 seconds more before counting.
            if (Time.time < wie && RarityMods3.RootStrikes == wio)
            {
                whm = W(0.2f);
                whl = 31;
                return true;
            }
            whm = W(0.3f);
            whl = 32;
            return true;
        }

        private bool Finish()
        {
            // The root interval goes back to its default before cleanup.
            Knob0(ModifierTuning.RootEvery, ModifierTuning.RootEvery.Default);
            foreach (GameObject made in whn.made)
            {
                if (made != null)
                {
                    // Only objects that still exist and have a valid network view are destroyed;
                    // ownership is claimed before the destroy call.
                    ZNetView component = made.GetComponent<ZNetView>();
                    if (component != null && component.IsValid())
                    {
                        component.ClaimOwnership();
                        ZNetScene.instance.Destroy(made);
                    }
                }
            }
            Clear(whn.p);
            // This reports OK when no check failed, or else the number of problems, followed by
            // the error summary from ErrStop.
            Line("  enemymods2: " + ((whn.bad == 0) ? "OK" : (whn.bad + " problem(s)")));
            Line("  errors: " + ErrStop());
            // Returning false ends the sequence; whl is already -1, so later calls also return
            // false.
            return false;
        }

        /// <summary>
        /// Both Current properties return whm, the value W gave for the wait after the latest step.
        /// </summary>
        object IEnumerator<object>.Current
        {
            [DebuggerHidden]
            get
            {
                return whm;
            }
        }

        /// <summary>
        /// Restarting is not supported; a new enumerator must be made instead.
        /// </summary>
        [DebuggerHidden]
        void IEnumerator.Reset()
        {
            throw new NotSupportedException();
        }

        object IEnumerator.Current
        {
            [DebuggerHidden]
            get
            {
                return whm;
            }
        }
    }

    private sealed partial class bli : IEnumerator<object>, IEnumerator, IDisposable
    {
        /// <summary>
        /// wis holds the state passed to the constructor; Dispose sets it to -2.
        /// </summary>
        private int wis;

        private object wit;

        public Player p;

        private ajj wiu;

        private float wiv;

        private float wiw;

        private float wix;

        private float wiy;

        private Dictionary<string, float> wiz;

        private Dictionary<string, float> wja;

        private ItemDrop.ItemData wjb;

        private List<int> wjc;

        private Character wjd;

        private Character wje;

        private Character wjf;

        private Character wjg;

        private Character wjh;

        private Character wji;

        private Character wjj;

        private Character wjk;

        private Character wjl;

        private float wjm;

        [DebuggerHidden]
        public bli(int state)
        {
            wis = state;
        }

        /// <summary>
        /// Dispose nulls the reference fields other than wit and p, and sets the state to -2.
        /// </summary>
        [DebuggerHidden]
        void IDisposable.Dispose()
        {
            wiu = null;
            wiz = null;
            wja = null;
            wjb = null;
            wjc = null;
            wjd = null;
            wje = null;
            wjf = null;
            wjg = null;
            wjh = null;
            wji = null;
            wjj = null;
            wjk = null;
            wjl = null;
            wis = -2;
        }
    }
}
