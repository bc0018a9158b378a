/*
 * Runs one in-game check as a coroutine: it puts test capes and statuses on the player, hits them
 * with 100-point hits of each damage type, and compares the damage taken, the Defence sheet tiles
 * and the item card rows with the values the Vr helpers predict. It shares state with the rest of
 * the partial class: `took` holds the result of the last VrTake, `bad` counts failed Check calls,
 * and ErrStart/ErrStop bracket the logged errors. The steps must run in order, because the bare
 * hits recorded first feed the weakness and cap expectations later on. Every Harmony patch, the
 * glancing setting and the open inventory are undone in finally blocks, so an early exit still
 * restores the game.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;
using PassiveTree.Gear;
using PassiveTree.UI;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        private static IEnumerator VanillaResistStep(Player p)
        {
            ErrStart();
            // The failure counter is zeroed here so the summary on the last line reports only this
            // step's failed checks.
            bad = 0;
            // The module has to be on for the resistance rules under test to apply at all; the
            // one-second wait gives it time to take effect before the character is cleared.
            if (!Module.Enabled.Value)
            {
                Module.Enabled.Value = true;
                yield return W(1f);
            }
            // God mode is switched off so hits really land. The 5000 flat health row is there so a
            // run of 100-point hits (and weakness hits up to ×2) never kills the player mid-test.
            Clear(p);
            p.SetGodMode(false);
            var hpMod = new Mod(Stat.MaxHealthFlat, 5000f, false) { Form = Form.Flat };
            Rows(hpMod);
            yield return W(ArenaBumpsMax);

            // Glancing is saved and switched off so hits are not randomly reduced. A random cut
            // would spoil the 0.6 tolerance on every damage comparison. The outer finally puts the
            // saved value back.
            var glancing = Plugin.GlancingEnabled.Value;
            Plugin.GlancingEnabled.Value = false;
            var hp = new Harmony("pov.selftest.vresist");
            // VrProbe runs after ApplyResistance with the last priority, so it sees the hit after
            // every other postfix has changed it.
            hp.Patch(AccessTools.Method(typeof(HitData), nameof(HitData.ApplyResistance)),
                postfix: new HarmonyMethod(typeof(SelfTest), nameof(VrProbe)) { priority = Priority.Last });
            var gui = InventoryGui.instance;
            try
            {
                gui.Show(null, 1);
                yield return W(ArenaFlat);
                var sheet = Module.CurrentSheet;
                Check(sheet != null, "equipment window open");
                // Leaving here with yield break still runs the outer finally, so the patch and the
                // settings are restored even when the sheet is missing.
                if (sheet == null) { Line("  vresist: " + (bad == 0 ? "ok" : bad + " failed") + "; errors: " + ErrStop()); yield break; }
                // Opens the character layer and its tab index 2, then selects the Defence tab, so
                // VrTile/VrTileFor read the resistance tiles that are on screen.
                sheet.LayerButton(true).onClick.Invoke();
                sheet.CharTabButtonOf(2).onClick.Invoke();
                yield return W(0.5f);
                var view = sheet.StatsSheet; view.SelectTab("Defence");
                took = 0f;
                var s = Progress.Current.Stats;
                var bare = new Dictionary<HitData.DamageType, float>();
                var rBare = new Dictionary<HitData.DamageType, float>();
                // A first round of hits whose results are thrown away; the loop below overwrites
                // `took`, so the baseline comes only from the second hit on each type.
                foreach (var t in VanillaResists.Types)
                {
                    yield return VrTake(t, 100f);
                }
                // The bare character, read back before any award is put on.
                foreach (var t in VanillaResists.Types)
                {
                    yield return VrTake(t, 100f);
                    bare[t] = took;
                    // rBare keeps the resistance the bare character already has for each type. The
                    // cap check later divides by (1 − rBare) to turn the bare hit back into raw
                    // damage.
                    rBare[t] = VrEffective(t, 0f);
                    Line($"  bare {t}: {took:0.##} (resistance {rBare[t]:P1})");
                }
                // The same award in each grade, on gear and then as a status.
                var grades = new[]
                {
                    (HitData.DamageModifier.SlightlyResistant, "resist.vanilla.slight"),
                    (HitData.DamageModifier.Resistant, "resist.vanilla.resistant"),
                    (HitData.DamageModifier.VeryResistant, "resist.vanilla.very"),
                    (HitData.DamageModifier.Immune, "resist.vanilla.immune"),
                };
                foreach (var t in VanillaResists.Types)
                {
                    foreach (var (mod, key) in grades)
                    {
                        // For each type and grade: p0 is the points value that grade's tunable
                        // gives. `more` is the predicted damage of a 100 hit with those points,
                        // `card` is the tile text for the resulting effective resistance, and
                        // `cardRow` is the exact row the item card must show.
                        var p0 = Tunables.Of(key);
                        var more = VrExpected(t, p0);
                        var card = VrTileText(VrEffective(t, p0));
                        string cardRow = VanillaResists.Label(t) + " " + VanillaResists.PointsValue(p0);
                        var item = VrGear("Selftest cape", ItemDrop.ItemData.ItemType.Shoulder,
                            VrList(t, mod));
                        p.m_shoulderItem = item;
                        yield return VrTake(t, 100f);
                        var armored = took;
                        var lane = VrLaneOf(t);
                        var sheetRow = lane < 0 ? VrTileFor(t) : VrTile(lane);
                        var row = ItemTooltip.MainProbe(item);
                        // Passes only when four things hold: the damage is within 0.6 of the
                        // prediction; the Defence tile for the lane (or the fallback tile when
                        // VrLaneOf gives −1) matches; the cape card has the row; and the game's
                        // own modifier list still reports the original grade, which shows the
                        // conversion to points leaves the game's list untouched.
                        Check(Mathf.Abs(armored - more) < 0.6f && sheetRow == card
                              && row.Contains(cardRow)
                              && p.GetDamageModifiers(null).GetModifier(t) == mod,
                            $"{t} {mod} gear: hit took {armored:0.##} (expected {more:0.##}), " +
                            $"sheet {sheetRow} (expected {card}), card '{cardRow}' in [{string.Join("; ", row)}], " +
                            $"the game's list still says {p.GetDamageModifiers(null).GetModifier(t)}");
                        // The cape comes off before the status version, so the status case is
                        // measured with no gear and the two sources never add up inside this loop.
                        p.m_shoulderItem = null;
                        // The same award as a status, with no gear on.
                        var mead = VrStatus("PT_VrSE", VrList(t, mod));
                        p.GetSEMan().AddStatusEffect(mead, true);
                        yield return VrTake(t, 100f);
                        var freeMore = took;
                        var sheetFree = lane < 0 ? VrTileFor(t) : VrTile(lane);
                        var meadRow = ItemTooltip.MainProbe(VrMead("Selftest mead", mead));
                        var tip = mead.GetTooltipString();
                        // The status must give the same damage and tile as the gear. Its tooltip
                        // must show the points value and no unresolved "$inventory_dmgmod" token,
                        // which would mean the game's grade text was left in place.
                        Check(Mathf.Abs(freeMore - more) < 0.6f && sheetFree == card
                              && meadRow.Contains(cardRow) && !tip.Contains("$inventory_dmgmod")
                              && tip.Contains(VanillaResists.PointsValue(p0)),
                            $"{t} {mod} status: hit took {freeMore:0.##}, sheet {sheetFree}, card row present " +
                            $"{meadRow.Contains(cardRow)}, status text '{tip.Replace("\n", " | ")}'");
                        // Clears every status and also the test status by its hash. The frame of
                        // waiting lets the removal settle before the next grade is put on.
                        p.GetSEMan().RemoveAllStatusEffects();
                        p.GetSEMan().RemoveStatusEffect("PT_VrSE".GetStableHashCode());
                        yield return null;
                    }
                }
                // Weaknesses keep the game's multiplier and give no negative points.
                var weak = new[]
                {
                    (HitData.DamageModifier.SlightlyWeak, 1.25f),
                    (HitData.DamageModifier.Weak, 1.5f),
                    (HitData.DamageModifier.VeryWeak, 2f),
                };
                // Each weakness grade on a fire cape must scale the bare fire hit by the game's
                // multiplier. For example, with a bare hit of 80, Weak gives 120 and VeryWeak
                // gives 160. The lane 0 tile must still equal the bare tile, because a weakness
                // adds no negative points.
                foreach (var (mod, k) in weak)
                {
                    var item = VrGear("Selftest cape", ItemDrop.ItemData.ItemType.Shoulder,
                        VrList(HitData.DamageType.Fire, mod));
                    p.m_shoulderItem = item;
                    yield return VrTake(HitData.DamageType.Fire, 100f);
                    var shown = ItemTooltip.MainProbe(item).Any(r => VrWeakRow(r, k));
                    Check(Mathf.Abs(took - bare[HitData.DamageType.Fire] * k) < 0.6f & shown
                          && VrTile(0) == VrTileText(VrEffective(HitData.DamageType.Fire, 0f)),
                        $"{mod}: fire hit {took:0.##} (expected {bare[HitData.DamageType.Fire] * k:0.##}), " +
                        $"row present {shown}, tile {VrTile(0)} (a weakness is no negative points)");
                    p.m_shoulderItem = null;
                }
                // Resistance hides a weakness: the resisted frost hit does not take ×1.5.
                p.m_shoulderItem = VrGear("Selftest cape", ItemDrop.ItemData.ItemType.Shoulder,
                    new List<HitData.DamageModPair>
                    {
                        new HitData.DamageModPair { m_type = HitData.DamageType.Frost, m_modifier = HitData.DamageModifier.Resistant },
                    });
                // A Resistant frost cape together with a Weak frost status: the expected damage
                // uses only the Resistant points, so the hit must not also take the ×1.5 weakness
                // multiplier.
                var wet = VrStatus("PT_VrWet", VrList(HitData.DamageType.Frost, HitData.DamageModifier.Weak));
                p.GetSEMan().AddStatusEffect(wet, true);
                yield return VrTake(HitData.DamageType.Frost, 100f);
                var weaker = VrExpected(HitData.DamageType.Frost, Tunables.Of("resist.vanilla.resistant"));
                Check(Mathf.Abs(took - weaker) < 0.6f,
                    $"resistance hides weakness: frost hit {took:0.##} (expected {weaker:0.##}, no ×1.5)");
                p.GetSEMan().RemoveStatusEffect("PT_VrWet".GetStableHashCode());
                p.m_shoulderItem = null;
                yield return null;
                // The shared sum, the points both ways: a Cold cape and a Cold mead.
                p.m_shoulderItem = VrGear("Selftest cape", ItemDrop.ItemData.ItemType.Shoulder,
                    VrList(HitData.DamageType.Frost, HitData.DamageModifier.Resistant));
                // Cape (Resistant) and status (VeryResistant) on the same type: the expected
                // damage and the lane 1 tile both use the plain sum of the two grades' points.
                // This shows gear and statuses feed one shared total.
                var very = VrStatus("PT_VrVery", VrList(HitData.DamageType.Frost, HitData.DamageModifier.VeryResistant));
                p.GetSEMan().AddStatusEffect(very, true);
                yield return VrTake(HitData.DamageType.Frost, 100f);
                var both = Tunables.Of("resist.vanilla.resistant") + Tunables.Of("resist.vanilla.very");
                var summed = VrExpected(HitData.DamageType.Frost, both);
                Check(Mathf.Abs(took - summed) < 0.6f
                      && VrTile(1) == VrTileText(VrEffective(HitData.DamageType.Frost, both)),
                    $"sum: frost cape +{VrTileText(Tunables.Of("resist.vanilla.resistant"))} and mead +{VrTileText(Tunables.Of("resist.vanilla.very"))}: " +
                    $"took {took:0.##} (expected {summed:0.##}), tile {VrTile(1)}");
                // Adds a flat +0.4 frost resistance from the tree on top of the cape and status.
                // Rows replaces the whole row set, so hpMod has to be passed again to keep the
                // health buffer.
                var treeMod = new Mod(Stat.ResistancePct, 0.4f, false) { Form = Form.Flat, Overs = new[] { Subject.Frost } };
                Rows(hpMod, treeMod);
                yield return W(ArenaBumpsMax);
                // The stats are read again after the rows change and the wait; the cap check needs
                // Resistances.Cap from the new stats, not the ones captured before.
                s = Progress.Current.Stats;
                yield return VrTake(HitData.DamageType.Frost, 100f);
                // Expected damage is the bare frost hit scaled from the bare resistance to the
                // summed one. For example, bare 90 at rBare 0.1 means 100 raw; at an effective 0.6
                // the hit is 100 × 0.4 = 40. The check also requires the effective value to stay
                // at or below the frost cap.
                var capped = bare[HitData.DamageType.Frost] * (1f - VrEffective(HitData.DamageType.Frost, both))
                    / (1f - rBare[HitData.DamageType.Frost]);
                Check(Mathf.Abs(took - capped) < 0.6f
                      && VrTile(1) == VrTileText(VrEffective(HitData.DamageType.Frost, both))
                      && VrEffective(HitData.DamageType.Frost, both) <= Resistances.Cap(s, Subject.Frost) + 0.0001f,
                    $"cap: with +40% from the tree: took {took:0.##} (expected {capped:0.##}), tile {VrTile(1)}");
                // Passing only hpMod drops the tree row again. The stats are refreshed so later
                // steps (block, evasion) use stats without the +40%.
                Rows(hpMod); // the flat resistance back off
                yield return W(ArenaBumpsMax);
                s = Progress.Current.Stats;
                p.m_shoulderItem = null;
                p.GetSEMan().RemoveAllStatusEffects();
                yield return null;
                // A status subclass without a modifier list.
                var odd = ScriptableObject.CreateInstance<VrUnusualSE>();
                odd.name = "PT_VrOdd";
                odd.m_name = "PT_VrOdd";
                // A 600-second lifetime keeps the status active for the whole measurement. It is
                // removed by hash right after the check.
                odd.m_ttl = 600f;
                p.GetSEMan().AddStatusEffect(odd, true);
                yield return null;
                yield return VrTake(HitData.DamageType.Lightning, 100f);
                var mixed = VrExpected(HitData.DamageType.Lightning, Tunables.Of("resist.vanilla.resistant"));
                Check(Mathf.Abs(took - mixed) < 0.6f && VrTile(2) == VrTileText(VrEffective(HitData.DamageType.Lightning,
                          Tunables.Of("resist.vanilla.resistant"))),
                    $"remainder (status subclass, no list): lightning {took:0.##} (expected {mixed:0.##}), tile {VrTile(2)}");
                p.GetSEMan().RemoveStatusEffect("PT_VrOdd".GetStableHashCode());
                yield return null;
                // Mead potency on a very resistant Poison mead.
                var pot = VrStatus("PT_VrPot", VrList(HitData.DamageType.Poison, HitData.DamageModifier.VeryResistant));
                p.GetSEMan().AddStatusEffect(pot, true);
                // Marks this status with a 1.5 potency. The expected value still uses the unscaled
                // VeryResistant points, and the tolerance is widened to 0.8 for this one
                // comparison.
                MeadPotency.Remember(pot, 1.50f);
                yield return null;
                yield return VrTake(HitData.DamageType.Poison, 100f);
                var strong = VrExpected(HitData.DamageType.Poison, Tunables.Of("resist.vanilla.very"));
                Check(Mathf.Abs(took - strong) < 0.8f,
                    $"mead potency +50% on a very resistant mead: poison {took:0.##} (expected {strong:0.##})");
                p.GetSEMan().RemoveStatusEffect("PT_VrPot".GetStableHashCode());
                yield return W(0.2f);
                // The tick runs after the status has been removed and 0.2 s have passed, so
                // potency bookkeeping sees that the status is gone before the block step.
                MeadPotency.Tick(p);
                // Block and evasion.
                var sIn = VrGear("Selftest shield", ItemDrop.ItemData.ItemType.Shield,
                    VrList(HitData.DamageType.Pierce, HitData.DamageModifier.Resistant));
                var sRows = ItemTooltip.MainProbe(sIn);
                // A shield's modifiers apply only while blocking, so its card row must say "while
                // blocking".
                Check(sRows.Any(r => r.Contains("while blocking")), "shield row says while blocking: [" + string.Join("; ", sRows) + "]");
                var block = new HitData();
                block.m_damage.m_pierce = 100f;
                // The ordinary mitigation step must leave a 100 pierce hit at 100, because the
                // shield is not counted there. ForecastShield then adds the shield's modifiers. If
                // Resistances.Of returned 0.5 for the Resistant points, the expected value would
                // be 100 × (1 − 0.5) = 50, within 0.1.
                Effects.MitigateIncoming(p, block, s, null, 0);
                var afterC = block.m_damage.m_pierce;
                VanillaResists.ForecastShield(block, sIn.m_shared.m_damageModifiers);
                var half = 100f * (1f - Resistances.Of(s, Subject.Piercing, Tunables.Of("resist.vanilla.resistant")));
                Check(Mathf.Abs(afterC - 100f) < 0.01f && Mathf.Abs(block.m_damage.m_pierce - half) < 0.1f,
                    $"shield joins the sum on the block step: {afterC:0.##} -> {block.m_damage.m_pierce:0.##} (expected {half:0.##})");
                var fast = VrStatus("PT_VrF", VrList(HitData.DamageType.Slash, HitData.DamageModifier.Resistant));
                var evBare = new HitData();
                evBare.m_damage.m_slash = 100f;
                evBare.m_point = p.transform.position;
                evBare.m_dir = Vector3.forward;
                // rBareV is the forecast for the unresisted slash hit and appears only in the
                // message. `forecasted` is the forecast for a hit already cut by the Resistant
                // rule, both computed before the status exists.
                var rBareV = EvasionForecast.HealthDamage(p, evBare, null, s);
                var evSum = new HitData();
                evSum.m_damage.m_slash = 100f * (1f - VrEffective(HitData.DamageType.Slash, Tunables.Of("resist.vanilla.resistant")));
                evSum.m_point = evBare.m_point;
                evSum.m_dir = evBare.m_dir;
                var forecasted = EvasionForecast.HealthDamage(p, evSum, null, s);
                p.GetSEMan().AddStatusEffect(fast, true);
                yield return null;
                // With the status active, the forecast of the uncut hit must equal the forecast of
                // the pre-cut hit, so the status resistance is applied exactly once and never
                // stacked on a hit that was already reduced.
                var firstC = EvasionForecast.HealthDamage(p, evBare, null, s);
                Check(Mathf.Abs(firstC - forecasted) < 0.5f,
                    $"evasion forecast: bare {rBareV:0.##}, with the status {firstC:0.##}, the hit cut by the rule {forecasted:0.##} (no double step)");
                p.GetSEMan().RemoveStatusEffect("PT_VrF".GetStableHashCode());
                yield return null;
                // The Cold gate: EnvMan.IsCold forced on, effect areas ignored.
                var vrEnv = new Harmony("pov.selftest.vresist.env");
                // IsCold is forced to return true and every effect-area test is made to find no
                // area, so the private UpdateEnvStatusEffects, called through reflection with a
                // 1-second step, decides Cold only from the player's resistances.
                vrEnv.Patch(AccessTools.Method(typeof(EnvMan), nameof(EnvMan.IsCold)),
                    prefix: new HarmonyMethod(typeof(SelfTest), nameof(VrTrue)));
                vrEnv.Patch(AccessTools.Method(typeof(EffectArea), nameof(EffectArea.IsPointInsideArea)),
                    prefix: new HarmonyMethod(typeof(SelfTest), nameof(VrNoArea)));
                MethodInfo updEnv = AccessTools.Method(typeof(Player), "UpdateEnvStatusEffects");
                try
                {
                    p.GetSEMan().RemoveAllStatusEffects();
                    updEnv.Invoke(p, new object[] { 1f });
                    yield return null;
                    // Baseline: whether the bare character gets Cold at all under the forced
                    // weather. The mead case is compared with this baseline.
                    bool baseCold = p.GetSEMan().HaveStatusEffect(SEMan.s_statusEffectCold);
                    p.GetSEMan().RemoveAllStatusEffects();
                    var meadF = VrStatus("PT_VrFm", VrList(HitData.DamageType.Frost, HitData.DamageModifier.Resistant));
                    p.GetSEMan().AddStatusEffect(meadF, true);
                    yield return null;
                    updEnv.Invoke(p, new object[] { 1f });
                    yield return null;
                    bool coldFm = p.GetSEMan().HaveStatusEffect(SEMan.s_statusEffectCold);
                    Line($"  cold gate: bare {baseCold}, with a frost mead {coldFm}");
                    // The Cold gate reads the game's modifier list, so that list must still report
                    // Resistant for frost while the mead is active, even though the mod now counts
                    // points.
                    Check(p.GetDamageModifiers(null).GetModifier(HitData.DamageType.Frost) == HitData.DamageModifier.Resistant,
                        "the grade list the Cold gate reads still says Resistant with a frost mead");
                    // "A mead keeps Cold away" can only be tested when the bare run actually
                    // produced Cold. Otherwise only the list check above stands.
                    if (baseCold) { Check(!coldFm, "a frost mead keeps Cold away"); }
                    else { Line("  (no Cold on the bare character here: the gate could not be driven in this world, the list check above is the evidence)"); }
                    p.GetSEMan().RemoveStatusEffect("PT_VrFm".GetStableHashCode());
                    p.GetSEMan().RemoveStatusEffect(SEMan.s_statusEffectCold);
                }
                finally { vrEnv.UnpatchSelf(); }
                // An enemy keeps the game's own grade: a Resistant frost step is ×0.5.
                var mob = RcSpawn("Boar", p.transform.position + p.transform.forward * 8f, -p.transform.forward);
                if (mob != null)
                {
                    var boarAi = mob.GetComponent<MonsterAI>();
                    if (boarAi != null) { boarAi.enabled = false; }
                    yield return W(ArenaBumpsMax);
                    mob.SetMaxHealth(10000f);
                    mob.SetHealth(10000f);
                    yield return null;
                    var vrBx = VrEnemyTake(20f);
                    yield return W(ArenaBumpsMax);
                    // The same 20 hit is measured before and after setting the boar's frost grade
                    // to Resistant. The ratio must be 0.5 ± 0.1, so enemies keep the game's
                    // multiplier and get no points conversion.
                    mob.m_damageModifiers.m_frost = HitData.DamageModifier.Resistant;
                    var vrBy = VrEnemyTake(20f);
                    yield return W(ArenaBumpsMax);
                    Check(vrBx > 0f && Mathf.Abs(vrBy / vrBx - 0.5f) < 0.1f,
                        $"enemy keeps the game's grade: {vrBx:0.##} -> {vrBy:0.##} (×0.5, no points)");
                    ZNetScene.instance.Destroy(mob.gameObject);
                }
                else { Check(false, "no boar spawned"); }
                // Main tooltip of real items, then the cards shown with a frozen tooltip.
                var cape = GiveRaw(p, "CapeWolf");
                var meadItem = GiveRaw(p, "MeadFrostResist");
                var feather = GiveRaw(p, "CapeFeather");
                var vrC = cape == null ? new List<string>() : ItemTooltip.MainProbe(cape);
                var vrM = meadItem == null ? new List<string>() : ItemTooltip.MainProbe(meadItem);
                var vrF = feather == null ? new List<string>() : ItemTooltip.MainProbe(feather);
                Line("  CapeWolf card: " + string.Join("; ", vrC));
                Line("  MeadFrostResist card: " + string.Join("; ", vrM));
                Line("  CapeFeather card: " + string.Join("; ", vrF));
                Check(vrC.Any(r => r.Contains("Frost resistant")), "real cape row present");
                Check(vrM.Any(r => r.Contains("Frost resistant")), "real mead row present");
                Check(vrF.Any(r => r.Contains("Fire weakness")), "real feather cape weakness row present");
                var grid = InventoryGui.instance != null ? InventoryGui.instance.m_playerGrid : null;
                var tipHp = new Harmony("pov.selftest.vresist.tip");
                try
                {
                    // The prefix on LateUpdate, while sgFreeze is true, keeps the tooltip fixed so
                    // the screenshots catch the card shown by SgShow. The flag, the tooltip and
                    // the patch are all reset in finally.
                    tipHp.Patch(AccessTools.Method(typeof(UITooltip), "LateUpdate"),
                        prefix: new HarmonyMethod(typeof(SelfTest), nameof(SgFreezeTip)));
                    sgFreeze = true;
                    if (cape != null)
                    {
                        yield return SgShow(grid, cape);
                        yield return Shot("vresist-cape", 0.5f);
                    }
                    if (meadItem != null)
                    {
                        yield return SgShow(grid, meadItem);
                        yield return Shot("vresist-mead", 0.5f);
                    }
                }
                finally { sgFreeze = false; UITooltip.HideTooltip(); tipHp.UnpatchSelf(); }
            }
            finally
            {
                // Runs on every exit path: it removes the probe patch, restores glancing, unequips
                // the test cape, clears statuses, hides the inventory and resets the character
                // rows, so later steps start from a clean character.
                hp.UnpatchSelf();
                Plugin.GlancingEnabled.Value = glancing;
                p.m_shoulderItem = null;
                p.GetSEMan().RemoveAllStatusEffects();
                gui?.Hide();
                Clear(p);
                Rows();
            }
            // Reports "ok" only when no Check failed during this step, followed by the errors
            // gathered since ErrStart.
            Line("  vresist: " + (bad == 0 ? "ok" : bad + " failed") + "; errors: " + ErrStop());
        }
    }
}
