/*
 * Runs an in-game self-test as a coroutine that checks the evasion rules: the chance cap, the
 * damage-based stamina cost, the decay counter shared by all attackers, which hits can be evaded,
 * new versus legacy armour bases, First Antler jewel ranges, and whether the damage forecast
 * matches real health loss and stamina cost across seven mitigation scenarios. bls moves through
 * numbered states held in wpu, and each pause yields a SelfTest.W wait so the game runs between
 * steps. Each check goes through frp with the shared wpw context, whose bad field is reported in
 * the summary line. Player values, plugin toggles and the energy shield are captured before the
 * tests, and wqo restores them, removes spawned creatures and undoes the Harmony patches. blu
 * holds the fields of a second enumerator; its Dispose resets the state and drops its references.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        private sealed partial class bls : IEnumerator<object>, IEnumerator, IDisposable
        {
            /// <summary>
            /// Returns wpv, the last value yielded, which is always the SelfTest.W wait set just
            /// before a step returns true.
            /// </summary>
            object IEnumerator<object>.Current
            {
                [DebuggerHidden]
                get
                {
                    return this.wpv;
                }
            }

            /// <summary>
            /// Non-generic view of the same yielded wait as the generic Current.
            /// </summary>
            object IEnumerator.Current
            {
                [DebuggerHidden]
                get
                {
                    return this.wpv;
                }
            }

            /// <summary>
            /// Advances one step. wpu holds the state to resume: 0 and 1 are the opening steps, 2
            /// runs the standalone checks, 3 starts the scenario loop, and 4 and 5 repeat once per
            /// scenario. While a step runs, wpu is -1 or -3, so any value outside 0 to 5 ends the
            /// enumerator through the default branch.
            /// </summary>
            bool IEnumerator.MoveNext()
            {
                // If any step throws, the catch disposes the enumerator and then rethrows, so the
                // coroutine does not resume halfway through a step.
                try
                {
                    int num = this.wpu;
                    switch (num)
                    {
                    case 0:
                        this.wpu = -1;
                        // Copies the p field into the shared context. Step 1 replaces it with
                        // Player.m_localPlayer, so all later checks act on the local player.
                        this.wpw.p = this.p;
                        this.wpv = SelfTest.W(8f);
                        this.wpu = 1;
                        return true;
                    case 1:
                        this.wpu = -1;
                        this.wpw.p = Player.m_localPlayer;
                        // Starts error capture. The matching ErrStop at the end supplies the
                        // "errors:" summary line.
                        SelfTest.ErrStart();
                        this.wpw.bad = 0;
                        // Copies the custom data into a new dictionary, so later edits to the
                        // player do not alter the snapshot that wqo writes back.
                        this.wpy = new Dictionary<string, string>(this.wpw.p.m_customData);
                        this.wpz = this.wpw.p.m_baseHP;
                        this.wqa = this.wpw.p.m_staggerDamageFactor;
                        this.wqb = Plugin.GlancingEnabled.Value;
                        this.wqc = Plugin.ShieldEnabled.Value;
                        this.wqd = EnergyShield.Current;
                        // A Harmony instance with its own id. The TryEvade prefix added in state 3
                        // belongs to it, so UnpatchSelf in wqo removes only this test's patches.
                        this.wqe = new Harmony("pov.selftest.evasion534");
                        this.wqf = new List<Character>();
                        // From here wpu stays -3 during each step, so re-entering MoveNext while a
                        // step runs falls through to the default branch.
                        this.wpu = -3;
                        this.wpx = new SelfTest.akg();
                        SelfTest.Clear(this.wpw.p);
                        Progress.Current.ResetTreeFree();
                        // Ghost and god mode keep the player safe during setup. State 4 turns god
                        // mode off just before each real hit.
                        this.wpw.p.SetGodMode(true);
                        this.wpw.p.SetGhostMode(true);
                        Plugin.GlancingEnabled.Value = false;
                        Plugin.ShieldEnabled.Value = true;
                        // A base HP of 1000 gives known max-health ratios for the cost-share
                        // checks below.
                        this.wpw.p.m_baseHP = 1000f;
                        this.wpw.p.m_staggerDamageFactor = 0f;
                        // The test expects a rating far above the accuracy to hit the 1.5 cap, and
                        // a rating of 300 against 100 to give exactly 1.0.
                        SelfTest.frp(Mathf.Abs(Evasion.Chance(1000000f, 100f) - 1.5f) < 0.0001f && Mathf.Abs(Evasion.Chance(300f, 100f) - 1f) < 0.0001f, "t1866 pre-decay chance is capped at 150%, not 100%", ref this.wpw);
                        // The expected cost share grows in a straight line between its endpoints:
                        // 4% at 300 and 18% at 2000 against 1000. At 1150, halfway along, it is
                        // 0.04 + 0.5 × 0.14 = 0.11.
                        SelfTest.frp(Mathf.Abs(Evasion.CostShare(300f, 1000f) - 0.04f) < 0.0001f && Mathf.Abs(Evasion.CostShare(2000f, 1000f) - 0.18f) < 0.0001f && Mathf.Abs(Evasion.CostShare(1150f, 1000f) - 0.11f) < 0.0001f, "t1866 cost endpoints and linear midpoint: 4%, 18%, 11%", ref this.wpw);
                        // Spawns two different creature types 8 units ahead and 8 units to the
                        // right of the player, so the decay check can compare hits from distinct
                        // attackers.
                        this.wqg = SelfTest.RcSpawn("Greyling", this.wpw.p.transform.position + this.wpw.p.transform.forward * 8f, -this.wpw.p.transform.forward);
                        this.wqh = SelfTest.RcSpawn("Greydwarf", this.wpw.p.transform.position + this.wpw.p.transform.right * 8f, -this.wpw.p.transform.forward);
                        this.wqf.Add(this.wqg);
                        this.wqf.Add(this.wqh);
                        using (List<Character>.Enumerator enumerator = this.wqf.GetEnumerator())
                        {
                            while (enumerator.MoveNext())
                            {
                                Character character = enumerator.Current;
                                // Turns off each spawned creature's AI so it cannot move or attack
                                // between steps. The null check skips creatures without AI.
                                if (null != character.m_baseAI)
                                {
                                    character.m_baseAI.enabled = false;
                                }
                            }
                        }
                        this.wpv = SelfTest.W(0.4f);
                        this.wpu = 2;
                        return true;
                    case 2:
                    {
                        this.wpu = -3;
                        // Sets three modifiers: a rating large enough to reach the cap, +900 flat
                        // max stamina, and a refund chance of 1 scoped to Evade plus OfStamina.
                        Mod[] array = new Mod[3];
                        array[0] = new Mod(Stat.EvasionRating, 1000000f, false);
                        Mod[] array2 = array;
                        int num2 = 1;
                        Mod mod = new Mod(Stat.MaxStaminaFlat, 900f, false);
                        mod.Form = Form.Flat;
                        array2[num2] = mod;
                        Mod[] array3 = array;
                        int num3 = 2;
                        Mod mod2 = new Mod(Stat.RefundChance, 1f, false);
                        mod2.Overs = new Subject[]
                        {
                            Subject.Evade,
                            Subject.OfStamina
                        };
                        array3[num3] = mod2;
                        SelfTest.Rows(array);
                        Effects.RecomputeFood(this.wpw.p);
                        // Drains all stamina before the evades, so success can only come from the
                        // refund chance.
                        this.wpw.p.UseStamina(this.wpw.p.GetStamina());
                        Evasion.Reset();
                        // Each successful evade advances the shared decay counter. After two,
                        // ChanceAgainst gives 1.5 × 0.8 × 0.8 = 0.96, the 150% → 120% → 96% the
                        // message names.
                        bool flag2 = Evasion.TryEvade(this.wpw.p, SelfTest.frq(this.wqg, 10f, ref this.wpw), this.wqg, Progress.Current.Stats);
                        bool flag = Evasion.TryEvade(this.wpw.p, SelfTest.frq(this.wqh, 10f, ref this.wpw), this.wqh, Progress.Current.Stats);
                        SelfTest.frp(flag2 && flag && 2 == Evasion.DecayCount && Mathf.Abs(Evasion.ChanceAgainst(1.5f, Evasion.DecayCount) - 0.96f) < 0.0001f, "t1866 two different attackers share one decay counter; 150% -> 120% -> 96%", ref this.wpw);
                        SelfTest.frp(this.wpw.p.GetStamina() < 0.01f, "planner free-evasion chance permits an evade at zero stamina without adding stamina", ref this.wpw);
                        Evasion.Reset();
                        // Builds a pure frost spell hit that is ranged and not dodgeable. Passive
                        // evasion must still succeed on it.
                        HitData hitData = SelfTest.frq(this.wqg, 10f, ref this.wpw);
                        hitData.m_damage.m_blunt = 0f;
                        hitData.m_damage.m_frost = 100f;
                        hitData.m_skill = Skills.SkillType.ElementalMagic;
                        hitData.m_ranged = true;
                        hitData.m_dodgeable = false;
                        SelfTest.frp(Evasion.TryEvade(this.wpw.p, hitData, this.wqg, Progress.Current.Stats), "t1866 a spell hit can be passively evaded even when not manually dodgeable", ref this.wpw);
                        HitData hitData2 = SelfTest.frq(this.wqg, 10f, ref this.wpw);
                        // A hit of type 250 must fail to evade and must leave DecayCount equal to
                        // the value captured just before.
                        hitData2.m_hitType = (HitData.HitType)250;
                        int decayCount = Evasion.DecayCount;
                        SelfTest.frp(!Evasion.TryEvade(this.wpw.p, hitData2, this.wqg, Progress.Current.Stats) && Evasion.DecayCount == decayCount, "t1866 a periodic tick neither evades nor advances decay", ref this.wpw);
                        // Keeps only the rating modifier, so the refund is gone. With stamina
                        // drained, the evade must fail and the counter must stay at 0.
                        SelfTest.Rows(new Mod[]
                        {
                            new Mod(Stat.EvasionRating, 1000000f, false)
                        });
                        Effects.RecomputeFood(this.wpw.p);
                        this.wpw.p.UseStamina(this.wpw.p.GetStamina());
                        Evasion.Reset();
                        SelfTest.frp(!Evasion.TryEvade(this.wpw.p, SelfTest.frq(this.wqg, 10f, ref this.wpw), this.wqg, Progress.Current.Stats) && 0 == Evasion.DecayCount, "t1866 insufficient stamina prevents a paid evasion without advancing the counter", ref this.wpw);
                        Mod[] array4 = new Mod[1];
                        Mod[] array5 = array4;
                        int num4 = 0;
                        // A -10% cost modifier scoped to Evade. The expected cost for 1150 damage
                        // is max stamina × 0.11 × SelfTest.LumShare.
                        Mod mod3 = new Mod(Stat.CostPct, -0.1f, false);
                        mod3.Overs = new Subject[]
                        {
                            Subject.Evade
                        };
                        array5[num4] = mod3;
                        SelfTest.Rows(array4);
                        Effects.RecomputeFood(this.wpw.p);
                        SelfTest.frp(Mathf.Abs(Evasion.StaminaCost(this.wpw.p, Progress.Current.Stats, 1150f) - this.wpw.p.GetMaxStamina() * 0.11f * SelfTest.LumShare) < 0.001f, "planner evasion cost reduction modifies the new damage-based cost", ref this.wpw);
                        // Removing the base-coefficient key leaves this chest as the legacy item
                        // the checks compare against.
                        this.wpx.old = SelfTest.GiveRaw(this.wpw.p, "ArmorTrollLeatherChest");
                        this.wpx.old.m_customData.Remove("pt.base.evasion-coefficient");
                        // The clone gets its own copy of the custom data, so stamping it as a new
                        // item cannot write into the original's dictionary.
                        ItemDrop.ItemData itemData = this.wpx.old.Clone();
                        itemData.m_customData = new Dictionary<string, string>(this.wpx.old.m_customData);
                        PassiveTree.Loot.ItemBaseRolls.Stamp(itemData, true);
                        // Quality 1 evasion of the legacy item and the stamped copy. The check
                        // expects the new value to be 0.75 of the old.
                        float num5 = EquipmentDefences.Of(this.wpx.old, 1, -1f).Evasion;
                        float num6 = EquipmentDefences.Of(itemData, 1, -1f).Evasion;
                        // Snapshots the legacy data, then reads it at quality 2 and calls Stamp
                        // with false. The count must match and each snapshot entry must pass
                        // wpx.reh.
                        Dictionary<string, string> dictionary = new Dictionary<string, string>(this.wpx.old.m_customData);
                        EquipmentDefences.Of(this.wpx.old, 2, -1f);
                        PassiveTree.Loot.ItemBaseRolls.Stamp(this.wpx.old, false);
                        SelfTest.frp(num5 > 0f && Mathf.Abs(num6 / num5 - 0.75f) < 0.0001f && this.wpx.old.m_customData.Count == dictionary.Count && dictionary.All(this.wpx.reh), "t1866 new armour bases are 25% lower; reading/upgrading legacy armour does not stamp or change it", ref this.wpw);
                        // Saves the stamped copy into a 4 by 2 inventory and loads it into a
                        // second one through a fresh ZPackage. The loaded item must keep the same
                        // evasion within 0.001.
                        ZPackage zpackage = new ZPackage();
                        Inventory inventory = new Inventory("evasion534", null, 4, 2);
                        inventory.AddItem(itemData);
                        inventory.Save(zpackage);
                        Inventory inventory2 = new Inventory("load", null, 4, 2);
                        inventory2.Load(new ZPackage(zpackage.GetArray()));
                        SelfTest.frp(inventory2.GetAllItems().Count == 1 && Mathf.Abs(EquipmentDefences.Of(inventory2.GetAllItems()[0], 1, -1f).Evasion - num6) < 0.001f, "t1866 new defence base survives native inventory serialization", ref this.wpw);
                        ItemDrop.ItemData itemData2 = SelfTest.GiveRaw(this.wpw.p, "PT_Jewel_TrailOfTheFirstAntler");
                        // Builds a single evasion path-stat affix of 0.4 and encodes it as the
                        // jewel's only loot entry.
                        LootAffixes.Rolled rolled = new LootAffixes.Rolled();
                        rolled.Id = LootAffixes.PathStat.Id;
                        rolled.Ref = "EvasionRating|Native|";
                        rolled.Value = 0.4f;
                        LootAffixes.Rolled rolled2 = rolled;
                        itemData2.m_customData["pt.loot"] = LootAffixes.Encode(new List<LootAffixes.Rolled>
                        {
                            rolled2
                        });
                        // Removing the unique-rules key and setting the balance key gives the
                        // jewel the legacy setup the next check expects: range 0.3 to 0.5 and
                        // value 0.4.
                        itemData2.m_customData.Remove("pt.unique.rules");
                        itemData2.m_customData["pt.jewel.balance532"] = "4";
                        PassiveTree.Loot.UniqueItems.TryRange(PassiveTree.Loot.UniqueItems.FindFor(itemData2), rolled2, out float num7, out float num8);
                        SelfTest.frp(Mathf.Abs(num7 - 0.3f) < 0.0001f && Mathf.Abs(num8 - 0.5f) < 0.0001f && LootAffixes.Of(itemData2)[0].Value == 0.4f, "legacy First Antler keeps its exact evasion value and historical 0.3–0.5 range", ref this.wpw);
                        // Extracts the gem from the legacy jewel and applies it to a fresh jewel.
                        // The target must not gain the unique-rules key, must report revision 1,
                        // and must keep 0.4.
                        Jewels.Gem gem = Jewels.Gem.Of(itemData2);
                        ItemDrop.ItemData itemData3 = SelfTest.GiveRaw(this.wpw.p, "PT_Jewel_TrailOfTheFirstAntler");
                        gem.ApplyTo(itemData3);
                        SelfTest.frp(!itemData3.m_customData.ContainsKey("pt.unique.rules") && PassiveTree.Loot.UniqueItems.FindFor(itemData3).Revision == 1 && LootAffixes.Of(itemData3)[0].Value == 0.4f, "legacy jewel extraction/reinsertion does not inherit a new temporary item's table revision", ref this.wpw);
                        ItemDrop.ItemData itemData4 = SelfTest.GiveRaw(this.wpw.p, "PT_Jewel_TrailOfTheFirstAntler");
                        // Stamping a fresh jewel moves it to revision 2. Its range is 0.75 of the
                        // legacy one: 0.3 × 0.75 = 0.225 and 0.5 × 0.75 = 0.375.
                        PassiveTree.Loot.UniqueItems.Stamp(itemData4);
                        PassiveTree.Loot.UniqueItems.TryRange(PassiveTree.Loot.UniqueItems.FindFor(itemData4), rolled2, out float num9, out float num10);
                        SelfTest.frp(PassiveTree.Loot.UniqueItems.FindFor(itemData4).Revision == 2 && Mathf.Abs(num9 - 0.225f) < 0.0001f && Mathf.Abs(num10 - 0.375f) < 0.0001f, "new First Antler uses revision 2 evasion range 0.225–0.375", ref this.wpw);
                        // Splits on both commas and spaces with RemoveEmptyEntries, so each ", "
                        // gap produces no empty token. All sixteen ids must pass
                        // SelfTest.ei.hvp.mju.
                        SelfTest.frp("own10823, own10805, own10799, own10769, own10775, own10781, own10811, own10817, own10787, own10793, own10829, own10889, own10895, own10901, own10907, own10913".Split(new char[]
                        {
                            ',',
                            ' '
                        }, StringSplitOptions.RemoveEmptyEntries).All(SelfTest.ei.hvp.mju), "all sixteen owner-commented nodes are populated in the real game tree", ref this.wpw);
                        // Prints the tooltip for the first modifier of node own10805, then checks
                        // it in isolation. The refund chance under Evade plus OfStamina must be
                        // 0.1, and under Attack it must be 0.
                        Mod mod4 = Tree.Nodes["own10805"].Mods.First<Mod>();
                        SelfTest.Line("  free-evasion tooltip: " + StatText.DescribeMod(mod4));
                        StatSet statSet = new StatSet();
                        statSet.AddAll(new Mod[]
                        {
                            mod4
                        });
                        SelfTest.frp(Mathf.Abs(statSet.Get(Stat.RefundChance, Subjects.Of(new Subject[]
                        {
                            Subject.Evade,
                            Subject.OfStamina
                        })) - 0.1f) < 0.0001f && statSet.Get(Stat.RefundChance, Subjects.Of(new Subject[]
                        {
                            Subject.Attack
                        })) == 0f, "free-evasion notable is scoped and does not grant free attacks", ref this.wpw);
                        SelfTest.Clear(this.wpw.p);
                        // The banded shield is kept in wqi. The block scenarios add it back and
                        // re-equip it after each Clear.
                        this.wqi = SelfTest.GiveRaw(this.wpw.p, "ShieldBanded");
                        this.wpw.p.EquipItem(this.wqi, false);
                        this.wpv = SelfTest.W(0.5f);
                        this.wpu = 3;
                        return true;
                    }
                    case 3:
                        this.wpu = -3;
                        // Adds the EvasionForecastProbe prefix to TryEvade before the scenarios
                        // run. State 5 removes it and adds it back around each paid-evasion rerun.
                        this.wqe.Patch(AccessTools.Method(typeof(Evasion), "TryEvade", null, null), new HarmonyMethod(typeof(SelfTest), "EvasionForecastProbe", null), null, null, null, null);
                        // Seven scenarios. Three of them contain "block", which decides whether
                        // the shield is equipped and whether m_blocking is set.
                        this.wqj = new string[]
                        {
                            "armour",
                            "resistance",
                            "endurance+rune shield",
                            "applied ward",
                            "block",
                            "parry block",
                            "failed block"
                        };
                        // Starts at index 0. The break jumps to the loop code after the switch,
                        // which sets up the first scenario.
                        this.wqk = 0;
                        break;
                    case 4:
                    {
                        this.wpu = -3;
                        // Resets health, stamina and stagger so every scenario starts from the
                        // same state.
                        this.wpw.p.SetHealth(this.wpw.p.GetMaxHealth());
                        this.wpw.p.AddStamina(99999f);
                        this.wpw.p.m_staggerDamage = 0f;
                        this.wpw.p.m_blocking = this.wql.Contains("block");
                        // "parry block" uses a block timer of 0.1 and every other scenario uses
                        // 10.
                        this.wpw.p.m_blockTimer = ((this.wql == "parry block") ? 0.1f : 10f);
                        // Draining all stamina is what sets "failed block" apart from the plain
                        // block scenario.
                        if (this.wql == "failed block")
                        {
                            this.wpw.p.UseStamina(this.wpw.p.GetStamina());
                        }
                        // Only the endurance scenario starts with 50 energy shield. Every other
                        // scenario zeroes it.
                        EnergyShield.Current = ((this.wql == "endurance+rune shield") ? 50 : 0);
                        if (this.wql == "applied ward")
                        {
                            AppliedWard.Grant(this.wpw.p, null, 120f, 30f);
                        }
                        // God mode comes off so the real hit below lowers health.
                        this.wpw.p.SetGodMode(false);
                        // A 300 damage hit from the first creature. The resistance scenario swaps
                        // its blunt damage for 300 frost so the frost resistance applies.
                        HitData hitData3 = SelfTest.frq(this.wqg, 300f, ref this.wpw);
                        if (this.wql == "resistance")
                        {
                            hitData3.m_damage.m_blunt = 0f;
                            hitData3.m_damage.m_frost = 300f;
                        }
                        // Records every value the forecast could touch: health, stamina, energy
                        // shield, shield durability, ward left, and pending armour penetration.
                        this.wqn = this.wpw.p.GetHealth();
                        float stamina = this.wpw.p.GetStamina();
                        float current = EnergyShield.Current;
                        float durability = this.wqi.m_durability;
                        float num11 = AppliedWard.LeftOn(this.wpw.p);
                        // The forecast runs on a clone. The check then requires every recorded
                        // value, and the original hit's total damage, to be unchanged.
                        HitData hitData4 = hitData3.Clone();
                        float pending = ArmorPen.Pending;
                        EvasionForecast.HealthDamage(this.wpw.p, hitData4, this.wqg, Progress.Current.Stats);
                        SelfTest.frp(this.wpw.p.GetHealth() == this.wqn && this.wpw.p.GetStamina() == stamina && EnergyShield.Current == current && this.wqi.m_durability == durability && AppliedWard.LeftOn(this.wpw.p) == num11 && ArmorPen.Pending == pending && hitData4.GetTotalDamage() == hitData3.GetTotalDamage(), "forecast has no live side effects: " + this.wql, ref this.wpw);
                        // -1 marks "not yet set". The state 5 check fails unless a value of 0 or
                        // more is written while the real hit is applied.
                        SelfTest.evasionPredicted = -1f;
                        this.wpw.p.Damage(hitData3);
                        this.wpv = SelfTest.W(0.12f);
                        this.wpu = 5;
                        return true;
                    }
                    case 5:
                    {
                        this.wpu = -3;
                        // Health lost to the real hit. It must match the prediction within the
                        // larger of 0.3 and 1%. For example, a prediction of 120 allows 1.2, and a
                        // prediction of 20 allows 0.3.
                        float num12 = this.wqn - this.wpw.p.GetHealth();
                        SelfTest.frp(SelfTest.evasionPredicted >= 0f && Mathf.Abs(num12 - SelfTest.evasionPredicted) < Mathf.Max(0.3f, SelfTest.evasionPredicted * 0.01f), string.Concat(new string[]
                        {
                            "forecast matches actual native health loss: ",
                            this.wql,
                            ", predicted=",
                            SelfTest.evasionPredicted.ToString("0.00"),
                            ", lost=",
                            num12.ToString("0.00")
                        }), ref this.wpw);
                        // Every scenario except "failed block" runs again as a paid evade: the
                        // prefix is removed, the rating is raised to the cap, and the same hit is
                        // applied.
                        if (this.wql != "failed block")
                        {
                            float num13 = SelfTest.evasionPredicted;
                            // Removes only this instance's prefix on TryEvade, so evasion runs its
                            // normal path for the rerun.
                            this.wqe.Unpatch(AccessTools.Method(typeof(Evasion), "TryEvade", null, null), HarmonyPatchType.Prefix, this.wqe.Id);
                            // wqm still holds this scenario's modifiers, so adding the rating
                            // keeps the same mitigation setup.
                            this.wqm.Add(new Mod(Stat.EvasionRating, 1000000f, false));
                            SelfTest.Rows(this.wqm.ToArray());
                            Effects.Refresh(this.wpw.p);
                            Effects.RecomputeFood(this.wpw.p);
                            this.wpw.p.SetHealth(this.wpw.p.GetMaxHealth());
                            this.wpw.p.AddStamina(99999f);
                            this.wpw.p.m_blocking = this.wql.Contains("block");
                            this.wpw.p.m_blockTimer = ((this.wql == "parry block") ? 0.1f : 10f);
                            EnergyShield.Current = ((this.wql == "endurance+rune shield") ? 50 : 0);
                            if (this.wql == "applied ward")
                            {
                                AppliedWard.Grant(this.wpw.p, null, 120f, 30f);
                            }
                            // Resets decay so the capped chance is not lowered by earlier evades.
                            Evasion.Reset();
                            HitData hitData5 = SelfTest.frq(this.wqg, 300f, ref this.wpw);
                            if (this.wql == "resistance")
                            {
                                hitData5.m_damage.m_blunt = 0f;
                                hitData5.m_damage.m_frost = 300f;
                            }
                            this.wqn = this.wpw.p.GetHealth();
                            float stamina2 = this.wpw.p.GetStamina();
                            // The expected stamina cost comes from the predicted post-mitigation
                            // damage, not from the raw 300. It is max stamina ×
                            // CostShare(predicted, max health).
                            float num14 = this.wpw.p.GetMaxStamina() * Evasion.CostShare(num13, this.wpw.p.GetMaxHealth());
                            this.wpw.p.Damage(hitData5);
                            // Health must stay the same, which shows the hit was evaded, and the
                            // stamina spent must match the expected cost within 0.1.
                            SelfTest.frp(this.wpw.p.GetHealth() == this.wqn && Mathf.Abs(stamina2 - this.wpw.p.GetStamina() - num14) < 0.1f, "paid evasion uses measured post-mitigation cost: " + this.wql + ", expected=" + num14.ToString("0.00") + ", spent=" + (stamina2 - this.wpw.p.GetStamina()).ToString("0.00"), ref this.wpw);
                            // Adds the probe back so the next scenario's forecast comparison can
                            // read it.
                            this.wqe.Patch(AccessTools.Method(typeof(Evasion), "TryEvade", null, null), new HarmonyMethod(typeof(SelfTest), "EvasionForecastProbe", null), null, null, null, null);
                        }
                        this.wpw.p.SetGodMode(true);
                        this.wpw.p.m_blocking = false;
                        this.wqm = null;
                        this.wql = null;
                        // Moves to the next scenario. The break returns to the loop check after
                        // the switch.
                        this.wqk++;
                        break;
                    }
                    default:
                        return false;
                    }
                    // While scenarios remain, each one starts from a cleared player with no ward
                    // left, then gets its own modifiers. Every scenario includes +1000 flat
                    // stamina.
                    if (this.wqk < this.wqj.Length)
                    {
                        this.wql = this.wqj[this.wqk];
                        SelfTest.Clear(this.wpw.p);
                        // Zeroes any ward left from the "applied ward" scenario so it cannot
                        // absorb damage in later ones.
                        if (null != AppliedWard.Of(this.wpw.p))
                        {
                            AppliedWard.Of(this.wpw.p).Amount = 0f;
                        }
                        if (this.wql.Contains("block"))
                        {
                            this.wpw.p.GetInventory().AddItem(this.wqi);
                            this.wpw.p.EquipItem(this.wqi, false);
                        }
                        Mod staminaMod = new Mod(Stat.MaxStaminaFlat, 1000f, false);
                        staminaMod.Form = Form.Flat;
                        this.wqm = new List<Mod>
                        {
                            staminaMod
                        };
                        if (this.wql == "armour")
                        {
                            // Armour adds 100 flat. Resistance adds 40% frost resistance and -20%
                            // damage taken. Endurance adds a 900 Steadfast threshold and 50
                            // shield.
                            this.wqm.Add(new Mod(Stat.ArmorFlat, 100f, false));
                        }
                        if (this.wql == "resistance")
                        {
                            this.wqm.Add(new Mod(Stat.FrostResistPct, 0.4f, false));
                            this.wqm.Add(new Mod(Stat.DamageTakenPct, -0.2f, false));
                        }
                        if (this.wql == "endurance+rune shield")
                        {
                            this.wqm.Add(new Mod(Stat.SteadfastThresholdFlat, 900f, false));
                            this.wqm.Add(new Mod(Stat.ShieldFlat, 50f, false));
                        }
                        // Applies the modifiers and recomputes food and effects, then waits before
                        // state 4 applies the hit.
                        SelfTest.Rows(this.wqm.ToArray());
                        Effects.RecomputeFood(this.wpw.p);
                        Effects.Refresh(this.wpw.p);
                        this.wpv = SelfTest.W(0.3f);
                        this.wpu = 4;
                        return true;
                    }
                    // All scenarios are done. References are dropped, wqo restores the game state,
                    // and two summary lines print the problem count (or OK) and the captured
                    // errors.
                    this.wqj = null;
                    this.wpx = null;
                    this.wqg = null;
                    this.wqh = null;
                    this.wqi = null;
                    this.wqo();
                    SelfTest.Line("  evasion534: " + ((this.wpw.bad != 0) ? (this.wpw.bad.ToString() + " problem(s)") : "OK"));
                    SelfTest.Line("  errors: " + SelfTest.ErrStop());
                    return false;
                }
                catch
                {
                    ((IDisposable)this).Dispose();
                    throw;
                }
            }

            /// <summary>
            /// Restores everything the test changed. It sets wpu to -1, removes all of this Harmony
            /// instance's patches, and puts back the player values, plugin toggles and energy
            /// shield. It destroys each spawned creature that is not null, rewrites the custom data
            /// from the snapshot, and reloads progress through the Load method found by reflection.
            /// </summary>
            private void wqo()
            {
                this.wpu = -1;
                this.wqe.UnpatchSelf();
                this.wpw.p.SetGhostMode(false);
                if (null != AppliedWard.Of(this.wpw.p))
                {
                    AppliedWard.Of(this.wpw.p).Amount = 0f;
                }
                this.wpw.p.SetGodMode(false);
                this.wpw.p.m_blocking = false;
                this.wpw.p.m_baseHP = this.wpz;
                this.wpw.p.m_staggerDamageFactor = this.wqa;
                Plugin.GlancingEnabled.Value = this.wqb;
                Plugin.ShieldEnabled.Value = this.wqc;
                EnergyShield.Current = this.wqd;
                foreach (Character character in this.wqf)
                {
                    if (null != character)
                    {
                        ZNetScene.instance.Destroy(character.gameObject);
                    }
                }
                // Clears the data before writing the snapshot back, so keys added during the test
                // do not survive.
                this.wpw.p.m_customData.Clear();
                foreach (KeyValuePair<string, string> keyValuePair in this.wpy)
                {
                    this.wpw.p.m_customData[keyValuePair.Key] = keyValuePair.Value;
                }
                AccessTools.Method(typeof(Progress), "Load", null, null).Invoke(Progress.Current, null);
                SelfTest.Clear(this.wpw.p);
                // An empty modifier set and a fresh food recompute remove the test's stat rows.
                // Evasion.Reset clears the decay state the test built up.
                SelfTest.Rows(Array.Empty<Mod>());
                Effects.RecomputeFood(this.wpw.p);
                Evasion.Reset();
            }

            [DebuggerHidden]
            void IEnumerator.Reset()
            {
                // Always throws, so the enumerator cannot be rewound. Rerunning the test needs a
                // new instance.
                throw new NotSupportedException();
            }
        }

        private sealed partial class blu : IEnumerator<object>, IEnumerator, IDisposable
        {
            /// <summary>
            /// Current state of the second enumerator. The constructor sets it and Dispose sets it
            /// to -2.
            /// </summary>
            private int wqr;
            private object wqs;
            public Player p;
            private int wqt;
            private List<Character> wqu;
            private StatSet wqv;
            private Character wqw;
            private ValueTuple<int, int>[] wqx;
            private int wqy;
            private int wqz;
            private int wra;
            private ValueTuple<string, string[]>[] wrb;
            private ValueTuple<string, string[]> wrc;
            private int[] wrd;
            private List<ItemDrop.ItemData> wre;

            [DebuggerHidden]
            public blu(int a)
            {
                // Stores the starting state passed by the caller.
                this.wqr = a;
            }

            [DebuggerHidden]
            void IDisposable.Dispose()
            {
                // Sets the state to -2, then clears the list, stat set, character, array and tuple
                // fields. The p and wqs fields are left as they are.
                this.wqr = -2;
                this.wqu = null;
                this.wqv = null;
                this.wqw = null;
                this.wqx = null;
                this.wrb = null;
                this.wrc = default(ValueTuple<string, string[]>);
                this.wrd = null;
                this.wre = null;
            }
        }
    }
}
