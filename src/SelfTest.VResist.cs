/*
 * Runs as a Unity coroutine that checks the resistance-points path end to end on a live player,
 * logging each failure and a final tally instead of stopping at the first one. It raises the
 * character's health with a flat max-health mod, turns off glancing hits and hooks
 * HitData.ApplyResistance with a probe. It opens the equipment window's Defence tab so sheet tiles
 * can be read next to item cards and the game's own modifier list. After each Hit the damage is
 * read from the shared took field. Harmony patch sets and settings change along the way, and
 * nested try/finally blocks undo them and hide the window if the enumerator is disposed or throws.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using PassiveTree;
using PassiveTree.Gear;
using PassiveTree.Progression;
using PassiveTree.UI;
using UnityEngine;
using UnityEngine.UI;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        // Every vanilla damage resistance runs through one points rule: gear lines, mead,
        // the shield join, the evasion forecast and the Cold gate. Each step drives the live
        // code path and checks the hit, the sheet tile, the item card and the game's grade list.
        public static IEnumerator Run(Player p)
        {
            // ErrStart is paired with the ErrStop in the closing summary line; the early exit
            // below also calls ErrStop, so the pair stays matched on both paths.
            ErrStart();
            int bad = 0;

            // A passing check is silent. A failing one raises the bad count of the enclosing
            // method and logs its description, so one run reports every failure.
            void AssertOk(bool ok, string what)
            {
                if (ok) return;
                bad++;
                Line("  FAIL " + what);
            }

            // The points rule is only checked with the module on. The one-second wait lets it
            // settle, and the setting is left enabled afterwards.
            if (!Module.Enabled.Value)
            {
                Module.Enabled.Value = true;
                yield return W(1f);
            }

            // A +5000 max health rise keeps the target standing through the probes.
            Mod capMod = new Mod(Stat.MaxHealthFlat, 5000f);
            capMod.Form = Form.Flat;
            Mod[] capPack = new Mod[] { capMod };
            // Clear runs before Rows so the health pack is the only tree modifier active. God mode
            // is turned off so the probe hits deal damage.
            Clear(p);
            p.SetGodMode(false);
            Rows(capPack);
            yield return W(0.3f);

            // The glancing setting is saved here and written back in the outer finally block.
            bool glancing = Plugin.GlancingEnabled.Value;
            Plugin.GlancingEnabled.Value = false;
            Harmony probe = new Harmony("pov.selftest.vresist");
            HarmonyMethod probeHook = new HarmonyMethod(typeof(SelfTest), nameof(VrProbe));
            // Harmony runs postfixes of higher priority first, so priority 0 places this probe
            // after the other postfixes on ApplyResistance.
            probeHook.priority = 0;
            probe.Patch(HarmonyLib.AccessTools.Method(typeof(HitData), "ApplyResistance"), postfix: probeHook);

            InventoryGui inv = InventoryGui.instance;
            // The outer try covers every step after patching, so the probe is removed, glancing is
            // restored and the inventory is hidden on every exit, including the yield break below.
            try
            {
            inv.Show(null, 1);
            yield return W(ArenaFlat);
            CharacterSheet sheet = Module.CurrentSheet;
            AssertOk(sheet != null, "equipment window open");
            // No tile can be read without a sheet, so the run reports and stops here; the finally
            // block still cleans up.
            if (sheet == null)
            {
                Line($"  vresist: {bad} failed; errors: " + ErrStop());
                yield break;
            }
            // These two clicks bring up the stats sheet read below, and the half-second wait gives
            // the UI time before a tab is selected.
            sheet.LayerButton(true).onClick.Invoke();
            sheet.CharTabButtonOf(2).onClick.Invoke();
            yield return W(0.5f);

            StatsSheet view = sheet.StatsSheet;
            view.SelectTab("Defence");
            // took is zeroed before the first hit so a value left from an earlier run cannot
            // satisfy a check.
            took = 0f;
            Stats s = Progress.Current.Stats;
            Dictionary<HitData.DamageType, float> bare = new Dictionary<HitData.DamageType, float>();
            Dictionary<HitData.DamageType, float> rBare = new Dictionary<HitData.DamageType, float>();

            // One warm-up hit per type, then the bare baselines.
            foreach (HitData.DamageType t in VanillaResists.Types)
                yield return Hit(t, 100f);
            // bare keeps the damage taken and rBare the score at zero extra points for each type.
            // Later checks scale from them: Weak expects bare[Fire] × 1.5, and the tree-bonus
            // check divides out (1 − rBare).
            foreach (HitData.DamageType t in VanillaResists.Types)
            {
                yield return Hit(t, 100f);
                bare[t] = took;
                rBare[t] = Score(t, 0f);
                Line($"  bare {t}: {took:0.##} (resistance {rBare[t]:P1})");
            }

            // Each upward vanilla grade is tied to a tunable key for its points value, so a cape
            // or mead of that grade must score exactly those points.
            var grades = new (HitData.DamageModifier g, string key)[] {
                (HitData.DamageModifier.SlightlyResistant, "resist.vanilla.slight"),
                (HitData.DamageModifier.Resistant, "resist.vanilla.resistant"),
                (HitData.DamageModifier.VeryResistant, "resist.vanilla.very"),
                (HitData.DamageModifier.Immune, "resist.vanilla.immune")
            };

            // Gear, one cape per (type, grade): hit, sheet tile, card row, the game's list.
            foreach (HitData.DamageType t in VanillaResists.Types)
                foreach (var gi in grades)
                {
                    string key = gi.key; HitData.DamageModifier g = gi.g;
                    float val = Tunables.Of(key);
                    // expect, label and pts all come from the single points value val, so the hit,
                    // the tile and the card row are measured against one number rather than
                    // against each other.
                    float expect = Dmg(t, val);
                    string label = TileLabel(Score(t, val));
                    string pts = VanillaResists.Label(t) + " " + VanillaResists.PointsValue(val);
                    ItemDrop.ItemData cape = VrGear("Selftest cape", ItemDrop.ItemData.ItemType.Shoulder,
                        VrList(t, g));
                    // The cape is equipped by assigning the shoulder slot directly; VrGear builds
                    // it with the one-entry list from VrList.
                    p.m_shoulderItem = cape;
                    yield return Hit(t, 100f);
                    float gtook = took;
                    int idx = TileIndex(t);
                    // A negative TileIndex means the type has no sheet tile, and GradeText is read
                    // in its place.
                    string tile = idx < 0 ? GradeText(t) : Tile(idx);
                    List<string> rows = ItemTooltip.MainProbe(cape);
                    // Beyond the hit, tile and card row, the game's modifier list must still
                    // return the raw grade g, so the points are scored without rewriting the grade
                    // that other code reads.
                    bool ok = Mathf.Abs(gtook - expect) < 0.6f
                        && tile == label && rows.Contains(pts)
                        && p.GetDamageModifiers().GetModifier(t) == g;
                    AssertOk(ok, $"{t} {g} gear: hit took {gtook:0.##} (expected {expect:0.##}), sheet {tile} (expected {label}), card '{pts}' in [{string.Join("; ", rows)}], the game's list still says {p.GetDamageModifiers().GetModifier(t)}");

                    // A mead status at the same grade: clear the cape first.
                    p.m_shoulderItem = null;
                    // The status uses the same list, so expect and label are reused unchanged. Its
                    // card is read through a mead built around the status.
                    SE_Stats vs = VrStatus("PT_VrSE", VrList(t, g));
                    p.GetSEMan().AddStatusEffect(vs, true, 0, 0f);
                    yield return Hit(t, 100f);
                    float stook = took;
                    string slabel = idx < 0 ? GradeText(t) : Tile(idx);
                    List<string> srows = ItemTooltip.MainProbe(VrMead("Selftest mead", vs));
                    string sub = vs.GetTooltipString();
                    // The status tooltip must carry the points value and must not keep the
                    // unlocalised $inventory_dmgmod token.
                    bool sok = Mathf.Abs(stook - expect) < 0.6f
                        && slabel == label
                        && srows.Contains(pts) && !sub.Contains("$inventory_dmgmod")
                        && sub.Contains(VanillaResists.PointsValue(val));
                    AssertOk(sok, $"{t} {g} status: hit took {stook:0.##}, sheet {slabel}, card row present {srows.Contains(pts)}, status text '{sub.Replace("\n", " | ")}'");
                    // Clearing all effects and then removing PT_VrSE by hash, followed by a frame,
                    // lets the next type and grade start with no status left over.
                    p.GetSEMan().RemoveAllStatusEffects();
                    p.GetSEMan().RemoveStatusEffect("PT_VrSE".GetStableHashCode());
                    yield return null;
                }

            // Weaknesses on a cape: the hit grows, the tile stays at no points.
            var weaks = new (HitData.DamageModifier g, float k)[] {
                (HitData.DamageModifier.SlightlyWeak, 1.25f),
                (HitData.DamageModifier.Weak, 1.5f),
                (HitData.DamageModifier.VeryWeak, 2f)
            };
            // k is the expected damage multiplier for each weakness, e.g. a bare fire hit of 40
            // expects 50 under SlightlyWeak and 80 under VeryWeak.
            foreach (var wi in weaks)
            {
                HitData.DamageModifier g = wi.g; float k = wi.k;
                ItemDrop.ItemData cape = VrGear("Selftest cape", ItemDrop.ItemData.ItemType.Shoulder,
                    VrList(HitData.DamageType.Fire, g));
                p.m_shoulderItem = cape;
                yield return Hit(HitData.DamageType.Fire, 100f);
                // WeakRow matches a card row against the multiplier k, and any one matching row
                // passes.
                bool rowOk = ItemTooltip.MainProbe(cape).Any(x => WeakRow(x, k));
                float wex = bare[HitData.DamageType.Fire] * k;
                bool wok = Mathf.Abs(took - wex) < 0.6f && rowOk
                    && Tile(0) == TileLabel(Score(HitData.DamageType.Fire, 0f));
                AssertOk(wok, $"{g}: fire hit {took:0.##} (expected {wex:0.##}), row present {rowOk}, tile {Tile(0)} (a weakness is no negative points)");
                p.m_shoulderItem = null;
            }

            // Resistance stronger than a weakness: upward wins.
            p.m_shoulderItem = VrGear("Selftest cape", ItemDrop.ItemData.ItemType.Shoulder,
                new List<HitData.DamageModPair> {
                    new HitData.DamageModPair { m_type = HitData.DamageType.Frost, m_modifier = HitData.DamageModifier.Resistant }
                });
            // A Resistant cape and a Weak status on the same type are applied together. The
            // expected damage is the Resistant value alone, with no 1.5 factor.
            SE_Stats wet = VrStatus("PT_VrWet",
                VrList(HitData.DamageType.Frost, HitData.DamageModifier.Weak));
            p.GetSEMan().AddStatusEffect(wet, true, 0, 0f);
            yield return Hit(HitData.DamageType.Frost, 100f);
            float e = Dmg(HitData.DamageType.Frost, Tunables.Of("resist.vanilla.resistant"));
            AssertOk(Mathf.Abs(took - e) < 0.6f, $"resistance hides weakness: frost hit {took:0.##} (expected {e:0.##}, no ×1.5)");
            p.GetSEMan().RemoveStatusEffect("PT_VrWet".GetStableHashCode());
            p.m_shoulderItem = null;
            yield return null;

            // Sum through the one rule: a Resistant cape and a Very Resistant mead add up.
            p.m_shoulderItem = VrGear("Selftest cape", ItemDrop.ItemData.ItemType.Shoulder,
                VrList(HitData.DamageType.Frost, HitData.DamageModifier.Resistant));
            SE_Stats vfr = VrStatus("PT_VrVery",
                VrList(HitData.DamageType.Frost, HitData.DamageModifier.VeryResistant));
            p.GetSEMan().AddStatusEffect(vfr, true, 0, 0f);
            yield return Hit(HitData.DamageType.Frost, 100f);
            // Points add before conversion, so the expected damage is Dmg at the summed points and
            // the tile is compared with the label of that combined score.
            float comb = Tunables.Of("resist.vanilla.resistant") + Tunables.Of("resist.vanilla.very");
            float sum = Dmg(HitData.DamageType.Frost, comb);
            AssertOk(Mathf.Abs(took - sum) < 0.6f
                && Tile(1) == TileLabel(Score(HitData.DamageType.Frost, comb)),
                $"sum: frost cape +{TileLabel(Tunables.Of("resist.vanilla.resistant"))} and mead +{TileLabel(Tunables.Of("resist.vanilla.very"))}: took {took:0.##} (expected {sum:0.##}), tile {Tile(1)}");

            // The tree's own resistance modifier joins the same sum, under its cap.
            Mod bonus = new Mod(Stat.ResistancePct, 0.4f, false);
            bonus.Form = Form.Flat; bonus.Overs = new Subject[] { Subject.Frost };
            Mod[] comboPack = new Mod[] { capMod, bonus };
            Rows(comboPack);
            yield return W(0.3f);
            s = Progress.Current.Stats;
            yield return Hit(HitData.DamageType.Frost, 100f);
            // Dividing the bare hit by (1 − rBare) recovers the raw damage before the combined
            // score is applied: a bare 80 with rBare 0.2 gives raw 100, and a score of 0.6 then
            // expects 40.
            float sum3 = bare[HitData.DamageType.Frost] * (1f - Score(HitData.DamageType.Frost, comb))
                / (1f - rBare[HitData.DamageType.Frost]);
            AssertOk(Mathf.Abs(took - sum3) < 0.6f && Tile(1) == TileLabel(Score(HitData.DamageType.Frost, comb))
                && Score(HitData.DamageType.Frost, comb) <= Resistances.Cap(s, Subject.Frost) + 0.0001f,
                $"cap: with +40% from the tree: took {took:0.##} (expected {sum3:0.##}), tile {Tile(1)}");
            // The bonus is dropped again. s is re-read after each Rows because later steps pass it
            // to Resistances, Effects and EvasionForecast.
            Rows(capPack);
            yield return W(0.3f);
            s = Progress.Current.Stats;

            // A status subclass without a modifier list.
            p.m_shoulderItem = null;
            p.GetSEMan().RemoveAllStatusEffects();
            yield return null;
            // This subclass carries no modifier list, yet the expectation is the Resistant
            // lightning damage, so the rule must pick its grade up some other way.
            VrUnusualSE odd = ScriptableObject.CreateInstance<VrUnusualSE>();
            ((UnityEngine.Object)odd).name = "PT_VrOdd";
            // A ttl of 600 keeps the status active through the hit.
            odd.m_name = "PT_VrOdd"; odd.m_ttl = 600f;
            p.GetSEMan().AddStatusEffect(odd, true, 0, 0f);
            yield return null;
            yield return Hit(HitData.DamageType.Lightning, 100f);
            float iex = Dmg(HitData.DamageType.Lightning, Tunables.Of("resist.vanilla.resistant"));
            AssertOk(Mathf.Abs(took - iex) < 0.6f && Tile(2) == TileLabel(Score(HitData.DamageType.Lightning, Tunables.Of("resist.vanilla.resistant"))),
                $"remainder (status subclass, no list): lightning {took:0.##} (expected {iex:0.##}), tile {Tile(2)}");
            p.GetSEMan().RemoveStatusEffect("PT_VrOdd".GetStableHashCode());
            yield return null;

            // Mead potency at 1.5x on a Very Resistant mead.
            SE_Stats vpo = VrStatus("PT_VrPot",
                VrList(HitData.DamageType.Poison, HitData.DamageModifier.VeryResistant));
            p.GetSEMan().AddStatusEffect(vpo, true, 0, 0f);
            // Potency is recorded after the status is added. The expectation stays the unscaled
            // Very Resistant damage, with a wider 0.8 tolerance.
            MeadPotency.Remember(vpo, 1.5f);
            yield return null;
            yield return Hit(HitData.DamageType.Poison, 100f);
            float pex = Dmg(HitData.DamageType.Poison, Tunables.Of("resist.vanilla.very"));
            AssertOk(Mathf.Abs(took - pex) < 0.8f,
                $"mead potency +50% on a very resistant mead: poison {took:0.##} (expected {pex:0.##})");
            p.GetSEMan().RemoveStatusEffect("PT_VrPot".GetStableHashCode());
            yield return W(0.2f);
            // Tick is called once the status has been removed and 0.2 s has passed.
            MeadPotency.Tick(p);

            // Shield: its resistance joins the sum on the block step.
            ItemDrop.ItemData shield = VrGear("Selftest shield", ItemDrop.ItemData.ItemType.Shield,
                VrList(HitData.DamageType.Pierce, HitData.DamageModifier.Resistant));
            var shieldRows = ItemTooltip.MainProbe(shield);
            AssertOk(shieldRows.Any(x => x.Contains("while blocking")),
                $"shield row says while blocking: [{string.Join("; ", shieldRows)}]");
            // The block step is called directly, with no yield. MitigateIncoming must leave the
            // 100 pierce untouched, and only ForecastShield with the shield's list may cut it to
            // 100 × (1 − Resistances.Of(...)).
            HitData lock1 = new HitData();
            lock1.m_damage.m_pierce = 100f;
            Effects.MitigateIncoming(p, lock1, s, null, 0f);
            float was = lock1.m_damage.m_pierce;
            VanillaResists.ForecastShield(lock1, shield.m_shared.m_damageModifiers);
            float wex2 = 100f * (1f - Resistances.Of(s, Subject.Piercing, Tunables.Of("resist.vanilla.resistant")));
            AssertOk(Mathf.Abs(was - 100f) < 0.01f && Mathf.Abs(lock1.m_damage.m_pierce - wex2) < 0.1f,
                $"shield joins the sum on the block step: {was:0.##} -> {lock1.m_damage.m_pierce:0.##} (expected {wex2:0.##})");

            // The evasion forecast applies the status through the same rule, once.
            SE_Stats fstat = VrStatus("PT_VrF",
                VrList(HitData.DamageType.Slash, HitData.DamageModifier.Resistant));
            HitData hit = new HitData(); hit.m_damage.m_slash = 100f;
            hit.m_point = p.transform.position; hit.m_dir = Vector3.forward;
            // bare0 is logged only. hit2 is cut in advance by the rule, and its forecast without
            // the status becomes the target.
            float bare0 = EvasionForecast.HealthDamage(p, hit, null, s);
            HitData hit2 = new HitData(); hit2.m_damage.m_slash = 100f * (1f - Score(HitData.DamageType.Slash, Tunables.Of("resist.vanilla.resistant")));
            hit2.m_point = hit.m_point; hit2.m_dir = hit.m_dir;
            float after = EvasionForecast.HealthDamage(p, hit2, null, s);
            p.GetSEMan().AddStatusEffect(fstat, true, 0, 0f);
            yield return null;
            // With the status on, the uncut hit must forecast the same as the pre-cut one. For
            // example, at a score of 0.5, hit2 is 50, and applying the rule twice would instead
            // forecast from 25.
            float withs = EvasionForecast.HealthDamage(p, hit, null, s);
            AssertOk(Mathf.Abs(withs - after) < 0.5f,
                $"evasion forecast: bare {bare0:0.##}, with the status {withs:0.##}, the hit cut by the rule {after:0.##} (no double step)");
            p.GetSEMan().RemoveStatusEffect("PT_VrF".GetStableHashCode());
            yield return null;

            // The Cold gate, driven through Player.UpdateEnvStatusEffects with cold forced
            // and no effect areas.
            Harmony envp = new Harmony("pov.selftest.vresist.env");
            envp.Patch(HarmonyLib.AccessTools.Method(typeof(EnvMan), nameof(EnvMan.IsCold)),
                prefix: new HarmonyMethod(typeof(SelfTest), nameof(VrTrue)));
            envp.Patch(HarmonyLib.AccessTools.Method(typeof(EffectArea), nameof(EffectArea.IsPointInsideArea)),
                prefix: new HarmonyMethod(typeof(SelfTest), nameof(VrNoArea)));
            // UpdateEnvStatusEffects is reached through reflection and called with a step of 1.
            System.Reflection.MethodInfo judge = HarmonyLib.AccessTools.Method(typeof(Player), "UpdateEnvStatusEffects");
            try
            {
                p.GetSEMan().RemoveAllStatusEffects();
                judge.Invoke(p, new object[] { 1f });
                yield return null;
                // Whether the bare character takes Cold decides below whether the mead result can
                // be judged.
                bool nakedCold = p.GetSEMan().HaveStatusEffect(SEMan.s_statusEffectCold);
                p.GetSEMan().RemoveAllStatusEffects();
                SE_Stats fmead = VrStatus("PT_VrFm",
                    VrList(HitData.DamageType.Frost, HitData.DamageModifier.Resistant));
                p.GetSEMan().AddStatusEffect(fmead, true, 0, 0f);
                yield return null;
                judge.Invoke(p, new object[] { 1f });
                yield return null;
                bool fmCold = p.GetSEMan().HaveStatusEffect(SEMan.s_statusEffectCold);
                Line($"  cold gate: bare {nakedCold}, with a frost mead {fmCold}");
                // This check of the grade list runs either way, so the step gives evidence even
                // when Cold never appears.
                AssertOk(p.GetDamageModifiers().GetModifier(HitData.DamageType.Frost)
                    == HitData.DamageModifier.Resistant,
                    "the grade list the Cold gate reads still says Resistant with a frost mead");
                if (nakedCold) AssertOk(!fmCold, "a frost mead keeps Cold away");
                else Line("  (no Cold on the bare character here: the gate could not be driven in this world, the list check above is the evidence)");
                p.GetSEMan().RemoveStatusEffect("PT_VrFm".GetStableHashCode());
                p.GetSEMan().RemoveStatusEffect(SEMan.s_statusEffectCold);
            }
            finally
            {
                // Unpatching in finally keeps IsCold and the area lookup from staying overridden
                // after this block.
                envp.UnpatchSelf();
            }

            // Enemy hit: a frozen boar keeps the game's grade.
            Character mob = RcSpawn("Boar", p.transform.position + p.transform.forward * 8f, -p.transform.forward);
            if (mob != null)
            {
                MonsterAI dummyAi = mob.GetComponent<MonsterAI>();
                // With its AI off, the boar stays in place between the two hits.
                if (dummyAi != null) { dummyAi.enabled = false; }
                yield return W(0.3f);
                // The 10000 health keeps two 20-point hits from killing it, so both readings come
                // back.
                mob.SetMaxHealth(10000f);
                mob.SetHealth(10000f);
                yield return null;
                float bareH = MobHit(20f);
                yield return W(0.3f);
                // A Resistant frost grade on the enemy must halve the hit, e.g. 20 taken becomes
                // 10, because enemies keep the vanilla grade and get no points.
                mob.m_damageModifiers.m_frost = HitData.DamageModifier.Resistant;
                float boosted = MobHit(20f);
                yield return W(0.3f);
                AssertOk(bareH > 0 && Mathf.Abs(boosted / bareH - 0.5f) < 0.1f,
                    $"enemy keeps the game's grade: {bareH:0.##} -> {boosted:0.##} (×0.5, no points)");
                ZNetScene.instance.Destroy(mob.gameObject);
            }
            else { AssertOk(false, "no boar spawned"); }

            // The three real items: cape, mead, feather cape.
            ItemDrop.ItemData capeR = GiveRaw(p, "CapeWolf");
            // GiveRaw can return null. The empty lists make the row checks below fail instead of
            // throwing.
            ItemDrop.ItemData meadR = GiveRaw(p, "MeadFrostResist");
            ItemDrop.ItemData featherR = GiveRaw(p, "CapeFeather");
            var caped = capeR == null ? new List<string>() : ItemTooltip.MainProbe(capeR);
            var meadd = meadR == null ? new List<string>() : ItemTooltip.MainProbe(meadR);
            var feathd = featherR == null ? new List<string>() : ItemTooltip.MainProbe(featherR);
            Line($"  CapeWolf card: {string.Join("; ", caped)}");
            Line($"  MeadFrostResist card: {string.Join("; ", meadd)}");
            Line($"  CapeFeather card: {string.Join("; ", feathd)}");
            AssertOk(caped.Any(x => x.Contains("Resistant to Frost")), "real cape row present");
            AssertOk(meadd.Any(x => x.Contains("Very resistant to Frost")), "real mead row present");
            AssertOk(feathd.Any(x => x.Contains("Weak to Frost")), "real feather cape weakness row present");

            // Screenshots of the cape and mead tooltips, held still for the capture.
            InventoryGrid dummyGrid = InventoryGui.instance != null ? InventoryGui.instance.m_playerGrid : null;
            HarmonyLib.Harmony freezeShot = new HarmonyLib.Harmony("pov.selftest.vresist.tip");
            try
            {
                freezeShot.Patch(HarmonyLib.AccessTools.Method(typeof(UITooltip), "LateUpdate"),
                    prefix: new HarmonyMethod(typeof(SelfTest), nameof(SgFreezeTip)));
                // sgFreeze goes with the LateUpdate prefix and is cleared in finally before the
                // patch is removed.
                sgFreeze = true;
                if (capeR != null)
                {
                    yield return SgShow(dummyGrid, capeR);
                    yield return Shot("vresist-cape", 0.5f);
                }
                if (meadR != null)
                {
                    yield return SgShow(dummyGrid, meadR);
                    yield return Shot("vresist-mead", 0.5f);
                }
            }
            finally
            {
                sgFreeze = false;
                freezeShot.UnpatchSelf();
            }
            }
            finally
            {
                // This restores the saved glancing setting and removes the ApplyResistance probe,
                // whatever ended the run.
                Plugin.GlancingEnabled.Value = glancing;
                probe.UnpatchSelf();
                inv.Hide();
            }
            // The summary prints ok only when no check failed, followed by the errors collected
            // since ErrStart.
            Line($"  vresist: {(bad == 0 ? "ok" : bad + " failed")}; errors: " + ErrStop());
        }
    }
}
