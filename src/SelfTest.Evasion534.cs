/*
 * Runs an in-game coroutine that checks the evasion rules end to end against a live local player,
 * then puts the player back as it was. It first checks the pure formulas: the chance cap, cost
 * shares and decay. It then spawns two attackers with their AI turned off and drives TryEvade
 * directly with crafted hits. It also checks armour base stamping, save and load, legacy jewel
 * ranges and tree nodes. Last, it patches TryEvade with a prefix that records each forecast and
 * compares that figure with the real health loss for several defence setups. Each failed Check
 * adds to bad, and the finally block restores every setting the test changed, even when a step
 * throws.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using PassiveTree.Loot;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;
namespace PassiveTree {
    public static partial class SelfTest {
        // A blockable blunt enemy hit from the foe on the local player, coming at the player's front.
        private static HitData TryHit(Character foe, float damage) {
            Player player = Player.m_localPlayer;
            var h = new HitData { m_hitType = HitData.HitType.EnemyHit, m_point = player.GetCenterPoint(), m_dir = -player.transform.forward, m_blockable = true };
            h.m_damage.m_blunt = damage;
            h.SetAttacker(foe);
            return h;
        }

        /// <summary>
        /// Coroutine that counts failures in bad and prints one summary line at the end; the p
        /// argument is not read, because the body works on Player.m_localPlayer.
        /// </summary>
        private static IEnumerator Evasion534Step(Player p) {
            yield return W(8f);
            var bad = 0;
            var player = Player.m_localPlayer;
            ErrStart();
            // The custom data, base HP, stagger factor, toggle values and shield amount are copied
            // before any change, so the finally block can write them back.
            var saved = new Dictionary<string, string>(player.m_customData);
            var hp = player.m_baseHP;
            var stagger = ((Character)player).m_staggerDamageFactor;
            var glancing = Plugin.GlancingEnabled.Value;
            var shieldEnabled = Plugin.ShieldEnabled.Value;
            var shield = EnergyShield.Current;
            // A Harmony instance with its own id, so UnpatchSelf in the finally block removes only
            // the probe patches made here.
            var harmony = new Harmony("pov.selftest.evasion534");
            // Every spawned character goes in this list, so the finally block can destroy it even
            // if a later step throws.
            var controlled = new List<Character>();
            try {
                Clear(player);
                Progress.Current.ResetTreeFree();
                player.SetGodMode(true);
                player.SetGhostMode(true);
                Plugin.GlancingEnabled.Value = false;
                Plugin.ShieldEnabled.Value = true;
                // 1000 base HP gives the cost-share checks a round max health; a stagger factor of
                // 0 keeps big test hits from staggering the player.
                player.m_baseHP = 1000f;
                ((Character)player).m_staggerDamageFactor = 0f;

                // Chance is capped at 1.5 before decay: a huge rating gives exactly 1.5, and
                // Chance(300, 100) gives exactly 1.
                Check(Mathf.Abs(Evasion.Chance(1000000f, 100f) - 1.5f) < 0.0001f && Mathf.Abs(Evasion.Chance(300f, 100f) - 1f) < 0.0001f, "t1866 pre-decay chance is capped at 150%, not 100%", ref bad);
                // With max health 1000, the cost share runs in a straight line from 4% at 300
                // damage to 18% at 2000 damage; 1150 lies halfway, so 0.04 + 0.14 × 0.5 = 0.11.
                Check(Mathf.Abs(Evasion.CostShare(300f, 1000f) - 0.04f) < 0.0001f && Mathf.Abs(Evasion.CostShare(2000f, 1000f) - 0.18f) < 0.0001f && Mathf.Abs(Evasion.CostShare(1150f, 1000f) - 0.11f) < 0.0001f, "t1866 cost endpoints and linear midpoint: 4%, 18%, 11%", ref bad);
                // The two attackers stand 8 units ahead and 8 units to the right, so the decay
                // check can use two different sources.
                var attacker = RcSpawn("Greyling", player.transform.position + player.transform.forward * 8f, -player.transform.forward);
                var secondAttacker = RcSpawn("Greydwarf", player.transform.position + player.transform.right * 8f, -player.transform.forward);
                controlled.Add(attacker);
                controlled.Add(secondAttacker);
                foreach (var c in controlled) {
                    // Their AI is switched off, so only the crafted hits below reach the player.
                    if ((Object)c.m_baseAI != null) {
                        c.m_baseAI.enabled = false;
                    }
                }
                yield return W(0.4f);

                // A huge rating reaches the chance cap, and a full refund chance scoped to evade
                // stamina lets an evade go through while stamina is drained to zero just after.
                Rows(new Mod(Stat.EvasionRating, 1000000f), new Mod(Stat.MaxStaminaFlat, 900f) { Form = Form.Flat }, new Mod(Stat.RefundChance, 1f) { Overs = new[] { Subject.Evade, Subject.OfStamina } });
                Effects.RecomputeFood(player);
                ((Character)player).UseStamina(player.GetStamina());
                Evasion.Reset();
                var first = Evasion.TryEvade(player, TryHit(attacker, 10f), attacker, Progress.Current.Stats);
                var second = Evasion.TryEvade(player, TryHit(secondAttacker, 10f), secondAttacker, Progress.Current.Stats);
                // Both attackers advance the same counter: 1.5 × 0.8 = 1.2, then × 0.8 = 0.96
                // after two evades.
                Check(first && second && Evasion.DecayCount == 2 && Mathf.Abs(Evasion.ChanceAgainst(1.5f, Evasion.DecayCount) - 0.96f) < 0.0001f, "t1866 two different attackers share one decay counter; 150% -> 120% -> 96%", ref bad);
                // Stamina must still be near zero, which shows the refund path charged nothing and
                // also added nothing.
                Check(player.GetStamina() < 0.01f, "planner free-evasion chance permits an evade at zero stamina without adding stamina", ref bad);

                Evasion.Reset();
                // The hit is turned into ranged frost magic marked not dodgeable; the passive
                // evade must still succeed.
                var magic = TryHit(attacker, 10f);
                magic.m_damage.m_blunt = 0f;
                magic.m_damage.m_frost = 100f;
                magic.m_skill = Skills.SkillType.ElementalMagic;
                magic.m_ranged = true;
                magic.m_dodgeable = false;
                Check(Evasion.TryEvade(player, magic, attacker, Progress.Current.Stats), "t1866 a spell hit can be passively evaded even when not manually dodgeable", ref bad);
                var dot = TryHit(attacker, 10f);
                // The test expects this hit type to be refused and to leave the decay counter
                // exactly where it was.
                dot.m_hitType = (HitData.HitType)250;
                var counterBeforeDot = Evasion.DecayCount;
                Check(!Evasion.TryEvade(player, dot, attacker, Progress.Current.Stats) && Evasion.DecayCount == counterBeforeDot, "t1866 a periodic tick neither evades nor advances decay", ref bad);

                // Replacing the rows with the rating alone removes the refund, so the next evade
                // must be paid for from stamina that was just drained.
                Rows(new Mod(Stat.EvasionRating, 1000000f));
                Effects.RecomputeFood(player);
                ((Character)player).UseStamina(player.GetStamina());
                Evasion.Reset();
                Check(!Evasion.TryEvade(player, TryHit(attacker, 10f), attacker, Progress.Current.Stats) && Evasion.DecayCount == 0, "t1866 insufficient stamina prevents a paid evasion without advancing the counter", ref bad);
                // This leaves only a 10% evade cost reduction; the expected cost at 1150 damage is
                // max stamina × 0.11 × LumShare.
                Rows(new Mod(Stat.CostPct, -0.1f) { Overs = new[] { Subject.Evade } });
                Effects.RecomputeFood(player);
                Check(Mathf.Abs(Evasion.StaminaCost(player, Progress.Current.Stats, 1150f) - ((Character)player).GetMaxStamina() * 0.11f * LumShare) < 0.001f, "planner evasion cost reduction modifies the new damage-based cost", ref bad);
                var old = GiveRaw(player, "ArmorTrollLeatherChest");
                // With the coefficient key removed, the chest reads as legacy gear; the clone gets
                // its own dictionary, so stamping it cannot change the original.
                old.m_customData.Remove("pt.base.evasion-coefficient");
                var upgraded = old.Clone();
                upgraded.m_customData = new Dictionary<string, string>(old.m_customData);
                ItemBaseRolls.Stamp(upgraded);
                var oldEvasion = EquipmentDefences.Of(old, 1).Evasion;
                var newEvasion = EquipmentDefences.Of(upgraded, 1).Evasion;
                var oldSave = new Dictionary<string, string>(old.m_customData);
                EquipmentDefences.Of(old, 2);
                ItemBaseRolls.Stamp(old, false);
                // The stamped base must be exactly 0.75 of the legacy one, and reading or stamping
                // the legacy item without overwrite must leave every custom-data key and value as
                // it was.
                Check(oldEvasion > 0f && Mathf.Abs(newEvasion / oldEvasion - 0.75f) < 0.0001f && old.m_customData.Count == oldSave.Count && oldSave.All(kv => old.m_customData.TryGetValue(kv.Key, out var v) && v == kv.Value), "t1866 new armour bases are 25% lower; reading/upgrading legacy armour does not stamp or change it", ref bad);
                // The stamped item goes through a real Inventory save and load via ZPackage, to
                // show the new base is kept in custom data that serialises.
                var stream = new ZPackage();
                var inventory = new Inventory("evasion534", null, 4, 2);
                inventory.AddItem(upgraded);
                inventory.Save(stream);
                var loaded = new Inventory("load", null, 4, 2);
                loaded.Load(new ZPackage(stream.GetArray()));
                Check(loaded.GetAllItems().Count == 1 && Mathf.Abs(EquipmentDefences.Of(loaded.GetAllItems()[0], 1).Evasion - newEvasion) < 0.001f, "t1866 new defence base survives native inventory serialization", ref bad);

                // A legacy jewel is built by hand: one path-stat roll of 0.4, no rules key and a
                // balance marker.
                var antler = GiveRaw(player, "PT_Jewel_TrailOfTheFirstAntler");
                var oldRange = new LootAffixes.Rolled { Id = LootAffixes.PathStat.Id, Ref = "EvasionRating|Native|", Value = 0.4f };
                antler.m_customData["pt.loot"] = LootAffixes.Encode(new List<LootAffixes.Rolled> { oldRange });
                antler.m_customData.Remove("pt.unique.rules");
                antler.m_customData["pt.jewel.balance532"] = "4";
                UniqueItems.TryRange(UniqueItems.FindFor(antler), oldRange, out var oldMin, out var oldMax);
                // The legacy range ends at 0.5, and the stored roll of 0.4 stays exact rather than
                // being rescaled.
                Check(Mathf.Abs(oldMin - ArenaBumpsMax) < 0.0001f && Mathf.Abs(oldMax - 0.5f) < 0.0001f && LootAffixes.Of(antler)[0].Value == 0.4f, "legacy First Antler keeps its exact evasion value and historical 0.3–0.5 range", ref bad);
                var oldGem = Jewels.Gem.Of(antler);
                var extracted = GiveRaw(player, "PT_Jewel_TrailOfTheFirstAntler");
                // The gem taken from the legacy jewel is written onto a fresh item; that item must
                // stay at revision 1 with no rules key, not take the new table.
                oldGem.ApplyTo(extracted);
                Check(!extracted.m_customData.ContainsKey("pt.unique.rules") && UniqueItems.FindFor(extracted).Revision == 1 && LootAffixes.Of(extracted)[0].Value == 0.4f, "legacy jewel extraction/reinsertion does not inherit a new temporary item's table revision", ref bad);
                var freshAntler = GiveRaw(player, "PT_Jewel_TrailOfTheFirstAntler");
                UniqueItems.Stamp(freshAntler);
                UniqueItems.TryRange(UniqueItems.FindFor(freshAntler), oldRange, out var newMin, out var newMax);
                // A freshly stamped jewel uses revision 2, whose range is 0.225–0.375, which is
                // 0.75 times the old 0.3–0.5.
                Check(UniqueItems.FindFor(freshAntler).Revision == 2 && Mathf.Abs(newMin - 0.225f) < 0.0001f && Mathf.Abs(newMax - 0.375f) < 0.0001f, "new First Antler uses revision 2 evasion range 0.225–0.375", ref bad);

                // Each listed node id must exist in the live tree.
                Check(new[] { "own10823", "own10805", "own10799", "own10769", "own10775", "own10781", "own10811", "own10817", "own10787", "own10793", "own10829", "own10889", "own10895", "own10901", "own10907", "own10913" }.All(id => Tree.Nodes.ContainsKey(id)), "all sixteen owner-commented nodes are populated in the real game tree", ref bad);
                var evadeNotable = Tree.Nodes["own10805"].Mods.First();
                Line("  free-evasion tooltip: " + StatText.DescribeMod(evadeNotable));
                var stats = new StatSet();
                // Scoping is checked in a separate StatSet, so the live player stats cannot affect
                // it: 0.1 refund for evade stamina and 0 for attacks.
                stats.AddAll(new[] { evadeNotable });
                Check(Mathf.Abs(stats.Get(Stat.RefundChance, Subjects.Of(Subject.Evade, Subject.OfStamina)) - 0.1f) < 0.0001f && stats.Get(Stat.RefundChance, Subjects.Of(Subject.Attack)) == 0f, "free-evasion notable is scoped and does not grant free attacks", ref bad);

                Clear(player);
                var block = GiveRaw(player, "ShieldBanded");
                player.EquipItem(block, false);
                yield return W(0.5f);
                // The prefix records what TryEvade is about to predict, so the actual health loss
                // can be compared with it.
                harmony.Patch(AccessTools.Method(typeof(Evasion), nameof(Evasion.TryEvade)), prefix: new HarmonyMethod(typeof(SelfTest), nameof(EvasionForecastProbe)));
                var dodgeRouteModes = new[] { "armour", "resistance", "endurance+rune shield", "applied ward", "block", "parry block", "failed block" };
                for (var routeMode = 0; routeMode < dodgeRouteModes.Length; routeMode++) {
                    var mode = dodgeRouteModes[routeMode];
                    // Clear runs at the start of each mode, so the block modes add and equip the
                    // shield again below.
                    Clear(player);
                    if (AppliedWard.Of(player) != null) {
                        AppliedWard.Of(player).Amount = 0f;
                    }
                    if (mode.Contains("block")) {
                        player.GetInventory().AddItem(block);
                        player.EquipItem(block, false);
                    }
                    // Every mode gets 1000 flat max stamina, so paid evasions and blocks never run
                    // out by accident; only the failed-block mode drains it on purpose.
                    var routeMods = new List<Mod> { new Mod(Stat.MaxStaminaFlat, 1000f) { Form = Form.Flat } };
                    if (mode == "armour") {
                        routeMods.Add(new Mod(Stat.ArmorFlat, 100f));
                    }
                    if (mode == "resistance") {
                        routeMods.Add(new Mod(Stat.FrostResistPct, 0.4f));
                        routeMods.Add(new Mod(Stat.DamageTakenPct, -0.2f));
                    }
                    if (mode == "endurance+rune shield") {
                        routeMods.Add(new Mod(Stat.SteadfastThresholdFlat, 900f));
                        routeMods.Add(new Mod(Stat.ShieldFlat, 50f));
                    }
                    Rows(routeMods.ToArray());
                    Effects.RecomputeFood(player);
                    Effects.Refresh(player);
                    // The wait lets the rows and effects take hold before health and stamina are
                    // refilled.
                    yield return W(ArenaBumpsMax);

                    player.SetHealth(player.GetMaxHealth());
                    player.AddStamina(99999f);
                    ((Character)player).m_staggerDamage = 0f;
                    ((Character)player).m_blocking = mode.Contains("block");
                    // The parry mode uses a 0.1 block timer and every other block mode uses 10.
                    player.m_blockTimer = mode == "parry block" ? 0.1f : 10f;
                    if (mode == "failed block") {
                        ((Character)player).UseStamina(player.GetStamina());
                    }
                    EnergyShield.Current = mode == "endurance+rune shield" ? 50 : 0;
                    if (mode == "applied ward") {
                        AppliedWard.Grant(player, null, 120f, 30f);
                    }
                    // God mode is switched off only for this hit, so real damage lands and can be
                    // measured.
                    player.SetGodMode(false);
                    var forecastHit = TryHit(attacker, 300f);
                    if (mode == "resistance") {
                        forecastHit.m_damage.m_blunt = 0f;
                        forecastHit.m_damage.m_frost = 300f;
                    }
                    var expectedFutureHealth = ((Character)player).GetHealth();
                    var futureStamina = player.GetStamina();
                    var futureShield = EnergyShield.Current;
                    var axeDurability = block.m_durability;
                    var wardBefore = AppliedWard.LeftOn(player);
                    var hitBefore = forecastHit.Clone();
                    var pendingBeforeForecast = ArmorPen.Pending;
                    EvasionForecast.HealthDamage(player, hitBefore, attacker, Progress.Current.Stats);
                    // The forecast runs on a clone and must leave health, stamina, shield, shield
                    // durability, ward, pending armour penetration and the original hit unchanged.
                    Check(((Character)player).GetHealth() == expectedFutureHealth && player.GetStamina() == futureStamina && EnergyShield.Current == futureShield && block.m_durability == axeDurability && AppliedWard.LeftOn(player) == wardBefore && ArmorPen.Pending == pendingBeforeForecast && forecastHit.GetTotalDamage() == hitBefore.GetTotalDamage(), "forecast has no live side effects: " + mode, ref bad);
                    // -1 marks that the probe has not run; a value of 0 or more afterwards proves
                    // the live hit passed through TryEvade.
                    evasionPredicted = -1f;
                    ((Character)player).Damage(forecastHit);
                    yield return W(0.12f);
                    var measuredLoss = expectedFutureHealth - ((Character)player).GetHealth();
                    // The tolerance is the larger of ArenaBumpsMax and 1% of the prediction, so
                    // big hits are allowed a proportional error.
                    Check(evasionPredicted >= 0f && Mathf.Abs(measuredLoss - evasionPredicted) < Mathf.Max(ArenaBumpsMax, evasionPredicted * 0.01f), "forecast matches actual native health loss: " + mode + ", predicted=" + evasionPredicted.ToString("0.00") + ", lost=" + measuredLoss.ToString("0.00"), ref bad);

                    // The failed-block mode is skipped here because its stamina was drained on
                    // purpose and a paid evade cannot be afforded.
                    if (mode != "failed block") {
                        var predictedLoss = evasionPredicted;
                        // The probe is removed while the real evade runs and added again after the
                        // check, so the next mode is measured the same way.
                        harmony.Unpatch(AccessTools.Method(typeof(Evasion), nameof(Evasion.TryEvade)), HarmonyPatchType.Prefix, harmony.Id);
                        routeMods.Add(new Mod(Stat.EvasionRating, 1000000f));
                        Rows(routeMods.ToArray());
                        Effects.Refresh(player);
                        Effects.RecomputeFood(player);
                        player.SetHealth(player.GetMaxHealth());
                        player.AddStamina(99999f);
                        ((Character)player).m_blocking = mode.Contains("block");
                        player.m_blockTimer = mode == "parry block" ? 0.1f : 10f;
                        EnergyShield.Current = mode == "endurance+rune shield" ? 50 : 0;
                        if (mode == "applied ward") {
                            AppliedWard.Grant(player, null, 120f, 30f);
                        }
                        Evasion.Reset();
                        var costHit = TryHit(attacker, 300f);
                        if (mode == "resistance") {
                            costHit.m_damage.m_blunt = 0f;
                            costHit.m_damage.m_frost = 300f;
                        }
                        expectedFutureHealth = ((Character)player).GetHealth();
                        var staminaBefore = player.GetStamina();
                        // The expected cost uses the loss measured in the unevaded pass, so the
                        // evade must be priced on damage after mitigation, not on the raw 300.
                        var expectedCost = ((Character)player).GetMaxStamina() * Evasion.CostShare(predictedLoss, ((Character)player).GetMaxHealth());
                        ((Character)player).Damage(costHit);
                        // Health must not change, since the huge rating makes the hit evaded, and
                        // the stamina spent must match within 0.1.
                        Check(((Character)player).GetHealth() == expectedFutureHealth && Mathf.Abs(staminaBefore - player.GetStamina() - expectedCost) < 0.1f, "paid evasion uses measured post-mitigation cost: " + mode + ", expected=" + expectedCost.ToString("0.00") + ", spent=" + (staminaBefore - player.GetStamina()).ToString("0.00"), ref bad);
                        harmony.Patch(AccessTools.Method(typeof(Evasion), nameof(Evasion.TryEvade)), prefix: new HarmonyMethod(typeof(SelfTest), nameof(EvasionForecastProbe)));
                    }
                    player.SetGodMode(true);
                    ((Character)player).m_blocking = false;
                }
            }
            finally {
                // The cleanup runs even if a step throws, so no probe patch or test setting stays
                // behind.
                harmony.UnpatchSelf();
                player.SetGhostMode(false);
                if (AppliedWard.Of(player) != null) {
                    AppliedWard.Of(player).Amount = 0f;
                }
                player.SetGodMode(false);
                ((Character)player).m_blocking = false;
                player.m_baseHP = hp;
                ((Character)player).m_staggerDamageFactor = stagger;
                Plugin.GlancingEnabled.Value = glancing;
                Plugin.ShieldEnabled.Value = shieldEnabled;
                EnergyShield.Current = shield;
                foreach (var c in controlled) {
                    if (c != null) {
                        // Spawned attackers are removed through the network scene.
                        ZNetScene.instance.Destroy(c.gameObject);
                    }
                }
                // Custom data is cleared first and the saved entries are then copied back, so keys
                // added by the test are dropped, not kept.
                player.m_customData.Clear();
                foreach (var kv in saved) {
                    player.m_customData[kv.Key] = kv.Value;
                }
                // AccessTools finds Load by name whatever its access level; it runs only after
                // m_customData is back to the saved copy.
                AccessTools.Method(typeof(Progress), "Load").Invoke(Progress.Current, null);
                Clear(player);
                // Calling Rows with no arguments leaves the planner with no test mods before food
                // effects are recomputed and the evasion counter is reset.
                Rows();
                Effects.RecomputeFood(player);
                Evasion.Reset();
            }
            Line("  evasion534: " + (bad == 0 ? "OK" : bad + " problem(s)"));
            // ErrStop ends the error capture that ErrStart began near the top of the method.
            Line("  errors: " + ErrStop());
        }
    }
}
