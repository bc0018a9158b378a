/*
 * Grants a fixed set of stat modifiers, equips a sword and then a bow, opens the equipment sheet
 * on its Damage tab, and checks the values it shows against live play. The sword pass reads the
 * sheet's lines, then drives real attacks against a spawned boar. A Harmony postfix on
 * SE_PassiveTree.ModifyAttack records each blow in liveBlows, and the blows are compared with the
 * sheet and with a dry-run blow. The bow pass reopens the sheet and checks its projectile, chain,
 * pace, bleeding and melee-area lines. Every Check adds to the shared counter ok, and the finally
 * block removes the patch, the rows and the boar.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using HarmonyLib;
using PassiveTree.Gear;
using PassiveTree.UI;
using UnityEngine;
using UnityEngine.EventSystems;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        // === Sheet loadout 2 (sword and bow) ===========
        //
        // Holding a sword, the pace, stamina, damage, stagger and bleeding lines are checked
        // against live blows. Holding a bow, the additional projectile, chain, pace, bleeding
        // and melee area lines are checked. Pace is read from the animator. The bleeding
        // chance a live blow rolls must read as the sheet's value.

        private static IEnumerator SheetLoadout2Step(global::Player p)
        {
            // Pairs with ErrStop at the end, whose result is printed as the errors line of the
            // summary.
            ErrStart();
            // Check takes this counter by ref, and the summary reports OK only if bad is still
            // zero at the end.
            var ok = new Tally { bad = 0 };
            // When the module is off, it is switched on and given a second before anything reads
            // the sheet.
            if (!PassiveTree.Gear.Module.Enabled.Value)
            {
                PassiveTree.Gear.Module.Enabled.Value = true;
                yield return W(1f);
            }

            SelfTest.Clear(p);
            // The bow check depends on these values: one flat extra projectile plus a 50% chance
            // of another should show as "+1 · 50%" and average 1.5 shots. Bleeding gets both an
            // Inc and a Flat modifier.
            var mods = new List<Mod>
            {
                new Mod(Stat.AttackSpeedPct, 0.20f),
                new Mod(Stat.DamagePct, 0.40f),
                Chip(Stat.AilmentBuildPct, 0.50f, Subject.Staggering),
                new Mod(Stat.AilmentBuildPct, 1f) { Form = Form.Inc, Overs = new[] { Subject.Bleeding } },
                new Mod(Stat.AilmentBuildPct, 0.2f) { Form = Form.Flat, Overs = new[] { Subject.Bleeding } },
                Chip(Stat.CostPct, -0.20f, Subject.Swords),
                Chip(Stat.AreaPct, 0.25f, Subject.Melee),
                new Mod(Stat.ExtraProjectiles, 1f),
                new Mod(Stat.AdditionalProjectileChance, 0.5f),
                new Mod(Stat.ProjectileChain, 1f),
            };

            Character boar = null;
            // The id is unique to this step, so UnpatchSelf removes only the postfix added below.
            // It is called after the attack loop and again in finally, so an exception or an early
            // exit still removes it.
            var h = new Harmony("pov.selftest.sheetloadout2");
            try
            {
                var probe = new SheetProbe();
                // Rows is given the modifiers here, and is called with none in finally.
                SelfTest.Rows(mods.ToArray());
                yield return W(0.4f);

                PassiveTree.Gear.Sheet sheet;
                var sword = SelfTest.Give(p, "SwordIron");
                var bow = SelfTest.Give(p, "BowFineWood");
                SelfTest.Give(p, "ArrowWood");
                // Recomputed after the items are given and before Stats is read, so stats holds
                // the granted modifiers.
                Progress.Current.RecomputeStats();
                yield return W(ArenaBumpsMax);
                var stats = Progress.Current.Stats;
                var fwd = p.transform.forward;
                // Spawned 1.6 units ahead and facing the player. RcSpawn can return null, so the
                // later Face and Destroy calls are guarded.
                boar = SelfTest.RcSpawn("Boar", p.transform.position + fwd * 1.6f, -fwd);
                if (boar != null)
                {
                    // A million health keeps the boar alive through every blow of the run.
                    boar.SetMaxHealth(1000000f);
                    boar.SetHealth(1000000f);
                    var shut = new List<Character> { boar };
                    SelfTest.Calm(shut);
                }

                yield return Wield(p, sword, 4f);
                yield return W(0.5f);

                var inv = InventoryGui.instance;
                inv.Show(null, 1);
                yield return W(1.5f);
                sheet = PassiveTree.Gear.Module.CurrentSheet;
                Check(sheet != null && sheet.Alive, "equipment window open", ref ok);
                // Because this is inside the try, finally still runs on this exit; the two summary
                // lines are printed here, as they are not reached after it.
                if (sheet == null)
                {
                    Line("  sheetloadout2: " + (ok.bad == 0 ? "OK" : ok.bad + " problem(s)"));
                    Line("  errors: " + ErrStop());
                    yield break;
                }
                sheet.LayerButton(true).onClick.Invoke();
                sheet.CharTabButtonOf(2).onClick.Invoke();
                yield return W(0.8f);
                probe.view = sheet.StatsSheet;
                probe.view.SelectTab("Damage");
                probe.view.ForceRefresh(p);
                yield return W(ArenaBumpsMax);

                var blow = sword.m_shared.m_attack;
                Line("  probe: " + SwingClips.Describe(blow) + ", bow " + SwingClips.Describe(bow.m_shared.m_attack)
                     + ", fists " + SwingClips.Describe(p.m_unarmedWeapon?.m_itemData?.m_shared?.m_attack));
                // The pace check passes only if guessed is false, the sheet's value has no leading
                // "~", and the clip interval is positive.
                var gameSpeed = Preview.Swing(sword, stats, out var guessed, null);
                var paceShown = probe.Value("auto:AttackSpeedPct");
                Check(!guessed && !paceShown.StartsWith("~") && SwingClips.Interval(blow) > 0f,
                    $"sword: the pace {paceShown} is read from the animator (swing {gameSpeed:0.###} s, guessed {guessed})", ref ok);

                // Stagger, stamina and bleeding are what a blow does, so the sheet is checked
                // against one: the stagger the blow carries, the stamina an attack costs,
                // and the bleeding chance as it shows and as it is rolled.
                var hand = PassiveTree.UI.CharacterSheet.Hand.Of(p, stats);
                // This speed factor later divides the clip interval to predict the live pace.
                float factor = Effects.SwingFactor(p, stats, sword, hand.Profile, hand.Profile.Combat,
                    false, false, Slams.IsSlam(blow), blow.m_harvest);
                // A failed parse leaves 0, so a missing or unparsable stamina line makes the check
                // compare against 0.
                float swordCost = 0f;
                float.TryParse(probe.Value("auto:CostPct:Swords"), NumberStyles.Float,
                    CultureInfo.InvariantCulture, out swordCost);
                float sheetStagger = 0f;
                float.TryParse(probe.Value("auto:AilmentBuildPct:Staggering"), NumberStyles.Float,
                    CultureInfo.InvariantCulture, out sheetStagger);
                var showBleed = probe.Value("auto:AilmentBuildPct:Bleeding");
                Line("  sheet with the sword: pace " + paceShown + ", damage " + probe.Value("auto:DamagePct")
                     + ", stagger " + probe.Value("auto:AilmentBuildPct:Staggering")
                     + ", bleeding " + showBleed + ", stamina " + probe.Value("auto:CostPct:Swords")
                     + ", melee area " + probe.Value("auto:AreaPct:Melee"));

                yield return SelfTest.HoverShot(probe.view, "auto:AilmentBuildPct:Bleeding", "sheetloadout2-sword");
                inv.Hide();
                yield return W(0.6f);

                // The swing on its own, the way the game plays it: attacks are started against
                // the boar until seven starts are seen or eight seconds pass, the blows are
                // captured as they land, and the stamina of the first attack is read.
                if (boar != null) SelfTest.Face(p, boar, true);
                // Cleared before patching, so liveBlows holds only blows landed during the loop
                // below.
                SelfTest.liveBlows.Clear();
                h.Patch(AccessTools.Method(typeof(SE_PassiveTree), nameof(SE_PassiveTree.ModifyAttack)), null,
                    new HarmonyMethod(typeof(SelfTest), nameof(SelfTest.CaptureBlowPostfix)));
                probe.starts = new List<float>();
                Attack prevAtk = null;
                float aStam = -1f;
                var t0 = Time.time;
                // Reset to -1, so only a value above 0 at the bleeding check shows a blow rolled
                // during this run.
                AilmentGauges.LastChance[2] = -1f;
                // Runs until seven starts are seen or eight seconds pass. Re-queuing every frame
                // keeps attacks chaining, and a new start is detected when m_currentAttack changes
                // reference.
                while (Time.time - t0 < 8f && probe.starts.Count < 7)
                {
                    p.m_queuedAttackTimer = 0.5f;
                    if (!p.InAttack()) p.StartAttack(null, false);
                    if (p.m_currentAttack != null && p.m_currentAttack != prevAtk)
                    {
                        // A start within a fifth of a second of the last one replaces it.
                        if (probe.starts.Count > 0 && Time.time - probe.starts[probe.starts.Count - 1] < 0.2f)
                            probe.starts.RemoveAt(probe.starts.Count - 1);
                        prevAtk = p.m_currentAttack;
                        probe.starts.Add(Time.time);
                        // aStam starts at -1, so only the first attack's stamina is recorded.
                        if (aStam < 0f) aStam = prevAtk.GetAttackStamina();
                    }
                    yield return null;
                }
                // Stops queuing, then waits a second so the last blows land before the postfix is
                // removed.
                p.m_queuedAttackTimer = 0f;
                yield return W(1f);
                h.UnpatchSelf();

                // liveRate is the average gap over one full chain. For example, with chainLen 3
                // and starts at 0, 0.9, 1.8 and 2.7 s, it is 2.7 / 3 = 0.9 s. With too few starts
                // it is -1, and the pace check fails.
                int chainLen = Mathf.Max(1, blow.m_attackChainLevels);
                float liveRate = probe.starts.Count > chainLen
                    ? (probe.starts[chainLen] - probe.starts[0]) / chainLen : -1f;
                // The marks printed next come after a Forget and a new Interval call on the
                // sword's attack.
                SwingClips.Forget();
                SwingClips.Interval(blow);
                Line("  probe marks: " + string.Join(AgComma,
                         SwingClips.Marks.Select(m => m.ToString("0.###")))
                     + "; live starts: " + string.Join(AgComma, probe.starts.Select(probe.Stamp)));
                // Adds 0.15 s, which the message calls hit stop, once at least chainLen blows with
                // a skill factor strictly between 0 and 1 were captured. For example, an interval
                // of 1.2 s with factor 1.2 gives 1.0 + 0.15 = 1.15 s, which passes for a live rate
                // between about 1.09 and 1.21 s.
                float commit = liveBlows.Count(b => 0f < b.Skill && b.Skill < 1f) >= chainLen ? 0.15f : 0f;
                float predicted = SwingClips.Interval(blow) / Mathf.Max(0.05f, factor) + commit;
                Check(liveRate > 0 && Mathf.Abs(liveRate - predicted) / predicted < 0.05f,
                    $"sword held: {probe.starts.Count} starts, a blow every {liveRate:0.###} s live, the probe says {predicted:0.###} s (factor ×{factor:0.##}, hit stop {commit:0.##} s)", ref ok);
                // The first attack's stamina must be within 0.06 of the sheet's stamina line.
                Check(Mathf.Abs(aStam - swordCost) < 0.06f,
                    $"sword: stamina of a live attack {aStam:0.##} = the sheet's {swordCost:0.##}", ref ok);
                // DryBlow is given the captured blow's own skill factor, so the live and shown
                // damage should match. The tolerance is the larger of 0.05 and 0.2%, for example
                // 0.1 for a 50-damage blow.
                var swing = liveBlows.FirstOrDefault(b => 0f < b.Skill && b.Skill < 1f);
                if (swing != null)
                {
                    var shown = Effects.DryBlow(p, sword, null, stats, swing.Skill, true);
                    float liveDmg = SelfTest.Sum(swing.Damage), shownDmg = SelfTest.Sum(shown.m_damage);
                    Check(Mathf.Abs(liveDmg - shownDmg) <= Mathf.Max(0.05f, liveDmg * 0.002f),
                        $"sword: a live blow {liveDmg:0.##} (skill ×{swing.Skill:0.###}) = the shown blow {shownDmg:0.##}", ref ok);
                    // Stagger is total stagger damage times the multiplier. The sheet's
                    // skill-centre value is only printed, not compared.
                    float liveStg = swing.Damage.GetTotalStaggerDamage() * swing.Stagger;
                    float shownStg = shown.m_damage.GetTotalStaggerDamage() * shown.m_staggerMultiplier;
                    Check(Mathf.Abs(liveStg - shownStg) <= Mathf.Max(0.05f, liveStg * 0.002f),
                        $"sword: live stagger {liveStg:0.##} = shown {shownStg:0.##}; the sheet's (skill centre) {sheetStagger:0.##}", ref ok);
                }
                else Check(false, $"no live melee blow captured ({liveBlows.Count} blows)", ref ok);
                var gaugeChance = AilmentGauges.LastChance[2];
                // The match is on text: the sheet's bleeding line must equal ChanceText of the
                // chance the live blow rolled.
                Check(gaugeChance > 0 && showBleed == SelfTest.ChanceText(gaugeChance),
                    $"sword: bleeding chance on the sheet {showBleed}, a live blow rolled {gaugeChance:0.###}", ref ok);

                // Then the bow, to click on the sheet: the extra-projectile line, the chain,
                // the speed line, the bleeding line and the melee area line.
                yield return Wield(p, bow, 4f);
                yield return W(0.4f);
                inv.Show(null, 1);
                yield return W(ArenaFlat);
                sheet = PassiveTree.Gear.Module.CurrentSheet;
                sheet.LayerButton(true).onClick.Invoke();
                sheet.CharTabButtonOf(2).onClick.Invoke();
                yield return W(0.6f);
                probe.view = sheet.StatsSheet;
                probe.view.SelectTab("Damage");
                probe.view.ForceRefresh(p);
                yield return W(ArenaBumpsMax);
                float extra = 0f;
                // Averages 600 rolls. One flat shot plus a 50% chance gives 1.5, and the check
                // allows ±0.1.
                for (int i = 0; i < 600; i++) extra += ProjectileMods.AdditionalShots(WeaponKind.Bows, stats, null);
                var bowExtra = probe.Value("auto:ExtraProjectiles");
                var bowChain = probe.Value("auto:ProjectileChain");
                Check(bowExtra == "+1 · 50%" && Mathf.Abs(extra / 600f - 1.5f) < 0.1f,
                    $"bow: additional projectiles on the sheet {bowExtra}; the shot rolls {extra / 600f:0.##} on average over {600}", ref ok);
                Check(bowChain == "+1", "bow: chain " + bowChain, ref ok);
                // For the bow, pace is checked only for not being marked with "~".
                Check(!probe.Value("auto:AttackSpeedPct").StartsWith("~"), "bow: pace " + probe.Value("auto:AttackSpeedPct")
                    + " (" + SwingClips.Describe(bow.m_shared.m_attack) + ")", ref ok);
                Check(probe.Tip("auto:AilmentBuildPct:Bleeding").Length > 0,
                    "bow: bleeding line " + probe.Value("auto:AilmentBuildPct:Bleeding")
                    + " / " + probe.Tip("auto:AilmentBuildPct:Bleeding"), ref ok);
                var meleeArea = probe.Tip("auto:AreaPct:Melee");
                // Takes the text of the localized not-held phrase before its first placeholder
                // ("Only" with the fallback), so the match holds whatever fills the placeholders.
                Check(meleeArea.Contains(L.Id("charsheet.loadout.not-held", "Only {0}. In hand now: {1}.").Split('{')[0].Trim()),
                    "bow: the melee area line keeps its modifiers: " + probe.Value("auto:AreaPct:Melee"), ref ok);
                yield return SelfTest.HoverShot(probe.view, "auto:ExtraProjectiles", "sheetloadout2-bow");
                inv.Hide();
                yield return W(0.4f);
            }
            finally
            {
                // The cleanup runs whether the step ends normally, breaks early or throws.
                h.UnpatchSelf();
                UITooltip.HideTooltip();
                SelfTest.Rows();
                if (boar != null) ZNetScene.instance.Destroy(boar.gameObject);
            }
            Line("  sheetloadout2: " + (ok.bad == 0 ? "OK" : ok.bad + " problem(s)"));
            Line("  errors: " + ErrStop());
        }


        /// <summary>The equipment sheet's Damage tab as the step reads it, and the start times of the
        /// live attacks.</summary>
        private sealed class SheetProbe
        {
            public PassiveTree.UI.CharacterSheet view;
            public List<float> starts;

            /// <summary>The value a row shows; empty when the row is missing.</summary>
            public string Value(string id) => view?.RowValue(id) ?? "";

            /// <summary>A row's tooltip text; empty when the row is missing.</summary>
            public string Tip(string id) => view?.RowTip(id) ?? "";

            /// <summary>An attack start, in seconds after the first one.</summary>
            public string Stamp(float t) => (starts != null && starts.Count > 0 ? t - starts[0] : t).ToString("0.###", CultureInfo.InvariantCulture);
        }

        /// <summary>A chance as the sheet writes it: 0.256 reads "26%".</summary>
        private static string ChanceText(float v) => (v * 100f).ToString("0", CultureInfo.InvariantCulture) + "%";

        /// <summary>Hovers a sheet row and shots its tooltip, so the drawn lines show.</summary>
        private static IEnumerator HoverShot(CharacterSheet view, string id, string name)
        {
            // The sheet is refreshed and given a moment before the row lookup, so a row added by
            // the previous step is already built.
            view.ForceRefresh(Player.m_localPlayer);
            yield return W(0.3f);
            GameObject row = view.RowObject(id);

            // With no row there is no tooltip to show, but a shot is still taken so the screenshot
            // sequence keeps the same names.
            if (row == null)
            {
                Line("  ! no row on screen for " + id);
                yield return Shot(name, 0.3f);
                yield break;
            }

            PointerEventData enter = new PointerEventData(EventSystem.current)
            {
                pointerEnter = row,
                position = row.transform.position
            };

            ExecuteEvents.Execute<IPointerEnterHandler>(row, enter, ExecuteEvents.pointerEnterHandler);

            // The tooltip is forced on and moved 420 left and 40 up of the row, then clamped, so
            // it is in frame whatever the pointer event did.
            if (UITooltip.m_tooltip != null)
            {
                UITooltip.m_tooltip.SetActive(true);
                UITooltip.m_tooltip.transform.position = row.transform.position + new Vector3(-420f, 40f, 0f);
                Utils.ClampUIToScreen(UITooltip.m_tooltip.transform.GetChild(0).transform as RectTransform);
            }

            yield return Shot(name, 0.4f);
            UITooltip.HideTooltip();
        }

        /// <summary>Records a blow the local player lands with an attack in progress.</summary>
        private static void CaptureBlow(HitData hitData)
        {
            Player local = Player.m_localPlayer;

            // Only hits by the local player during an attack count; m_currentAttack is read below,
            // so a null attack must return early.
            if (local == null || hitData == null || hitData.GetAttacker() != local || local.m_currentAttack == null)
            {
                return;
            }

            liveBlows.Add(new LiveBlow
            {
                Damage  = hitData.m_damage,
                Stagger = hitData.m_staggerMultiplier,
                Skill   = Effects.LastSkillFactor,
                Level   = local.m_currentAttack.m_currentAttackCainLevel,
                Melee   = !hitData.m_ranged
            });
        }

        /// <summary>Harmony entry point for <see cref="CaptureBlow(HitData)"/>.</summary>
        private static void CaptureBlowPostfix(ref HitData hitData) => CaptureBlow(hitData);

        /// <summary>Every per-type value, plus the weapon's own damage.</summary>
        private static float Sum(HitData.DamageTypes d)
        {
            // Starts from the weapon's plain m_damage, so a hit with only that field set still
            // sums to that value.
            float total = d.m_damage;

            foreach (DmgType type in DamageModel.All)
            {
                total += DamageModel.Get(ref d, type);
            }

            return total;
        }
    }
}
