/*
 * A coroutine that tests the character sheet against real game behaviour: it turns the gear module
 * on, sets a fixed list of stat rows, puts on bronze armour, gives a bow, a sword and arrows, and
 * spawns a calmed Greydwarf with a million health as a target. It opens the equipment window on
 * the gear layer's third character tab and works through numbered stages in a fixed order, because
 * each one changes what is held, which rows are set or what is stamped into the live stats. Each
 * stage compares a displayed row with values computed or observed, and passes bad by ref. The
 * finally block removes the patch, tooltip, rows and target however the coroutine ends.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using UnityEngine;
using HarmonyLib;
using Object = UnityEngine.Object;
using Logger = Jotunn.Logger;
using PassiveTree.Gear;
using PassiveTree.Loot;
using PassiveTree.UI;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        // character sheet -> Damage: the crit, crit multiplier, damage and attack speed rows against real
        // blows with nothing, a bow and a sword in hand; then the armour hover and the worn gear's own rows
        private static IEnumerator SheetLoadoutStep(Player p)
        {
            // ErrStart is paired with ErrStop in the finally block, whose result is logged as this
            // step's error count.
            ErrStart();
            int bad = 0;
            string errors = null;
            // The sheet under test belongs to the gear module, so the module is switched on first
            // and given a moment before the player is cleared.
            if (!Gear.Module.Enabled.Value)
            {
                Gear.Module.Enabled.Value = true;
                yield return W(1f);
            }
            Clear(p);

            // Later checks rely on this exact set: a bows-only crit row, a general 50% crit row, a
            // swords-only 25% crit row, and the attack speed and damage rows that the pace and
            // damage stages read back.
            List<Mod> mods = new List<Mod>
            {
                PctMod(Stat.CritChance, LumShare, Subject.Bows),
                PctMod(Stat.CritChance, 0.50f),
                new Mod(Stat.CritDamagePct, ArenaBumpsMax),
                new Mod(Stat.AttackSpeedPct, 0.20f),
                new Mod(Stat.DamagePct, 0.40f),
                PctMod(Stat.CritChance, 0.25f, Subject.Swords),
            };
            // Declared outside the try so the finally block can destroy the target; it stays null
            // if the spawn fails, and the blow loops then skip it.
            Character dummy = null;
            // The id is only for this step, so UnpatchSelf in the finally removes only the tooltip
            // patch made below.
            Harmony harmony = new Harmony("pov.selftest.sheetloadout");
            try
            {
                Rows(mods.ToArray());
                yield return W(0.4f);

                // ---- the equipment the plays below put on ----
                ItemDrop.ItemData tunic = Give(p, "ArmorBronzeChest");
                // If Give returns null, nothing is equipped and the later armour and helm checks
                // fail on their null tests rather than throwing.
                if (tunic != null) p.EquipItem(tunic);
                ItemDrop.ItemData helm = Give(p, "HelmetBronze");
                if (helm != null) p.EquipItem(helm);

                ItemDrop.ItemData bow = Give(p, "BowFineWood");
                ItemDrop.ItemData blade = Give(p, "SwordIron");
                Give(p, "ArrowWood");
                // Stats are recomputed after the gear goes on, so Progress.Current.Stats already
                // includes the worn pieces.
                Progress.Current.RecomputeStats();
                yield return W(ArenaBumpsMax);

                Vector3 fwd = p.transform.forward;
                // The target stands three units ahead and faces back toward the player.
                dummy = RcSpawn("Greydwarf", p.transform.position + fwd * 3f, -fwd);
                if (dummy != null)
                {
                    dummy.SetMaxHealth(1000000f);
                    dummy.SetHealth(1000000f);
                    Calm(new List<Character> { dummy });
                }

                var gui = InventoryGui.instance;
                gui.Show(null);
                yield return W(1.5f);

                // ---- the equipment window opens, and onto its sheet ----
                Gear.Sheet sheet = Gear.Module.CurrentSheet;
                Check(sheet != null && sheet.Alive, "equipment window open", ref bad);
                // On this yield break the finally block still runs, but the summary lines after it
                // are skipped.
                if (sheet == null) yield break;
                sheet.LayerButton(on: true).onClick.Invoke();     // the gear layer
                sheet.CharTabButtonOf(2).onClick.Invoke();
                yield return W(0.8f);

                CharacterSheet view = sheet.StatsSheet;
                view.SelectTab("Damage");
                // Forces a refresh so the first reads see the rows just set and the gear just
                // worn.
                view.ForceRefresh(p);
                yield return W(ArenaBumpsMax);

                // ======== 1 a blow the hand doesn't hold yet ========
                float unarmed = CharacterSheet.CritChanceForTest(p, null, out float probedUnarmed);
                float truthUnarmed = RealCritChance(Skills.SkillType.Unarmed, false, p, dummy, fwd);
                Check(view.RowValue("auto:CritChance") == PctStr(unarmed)
                    && Mathf.Abs(truthUnarmed - unarmed) < 1e-4f && Mathf.Abs(probedUnarmed - unarmed) < 1e-4f,
                    $"unarmed: crit line {view.RowValue("auto:CritChance")}, sheet {unarmed:0.####}, " +
                    $"real blow {truthUnarmed:0.####}, sources put together {probedUnarmed:0.####}", ref bad);
                // A missing row becomes empty, so the Contains tests fail instead of throwing.
                string bows = view.RowValue("auto:CritChance:Bows") ?? "";
                // With no bow held, the bow line must show its own modifiers (90 but not 140). Its
                // hover must contain the not-held template up to its first brace: "Only {0}. In
                // hand now: {1}." splits to "Only ", which trims to "Only".
                Check(bows.Contains("90") && !bows.Contains("140")
                    && SubjectRows("auto:CritChance:Bows", ref view).Contains(L.Id("charsheet.loadout.not-held", "Only {0}. In hand now: {1}.").Split('{')[0].Trim()),
                    $"unarmed: the bow line keeps its modifiers «{view.RowLabel("auto:CritChance:Bows")} {bows}» " +
                    "and says what it waits for: " + SubjectRows("auto:CritChance:Bows", ref view), ref bad);

                // ======== 2 the bow drawn, no refresh ========
                yield return Wield(p, bow, 4f);
                yield return W(0.6f);
                // Asking with the Bows subject brings in the bows-only row, so bow0 has to exceed
                // the unarmed chance.
                float bow0 = CharacterSheet.CritChanceForTest(p, new[] { Subject.Bows }, out float probedBow);
                float truthBow = RealCritChance(Skills.SkillType.Bows, true, p, dummy, fwd);
                Check(view.RowValue("auto:CritChance:Bows") == PctStr(bow0) && view.RowValue("auto:CritChance") == PctStr(bow0),
                    $"bow in hand, redrawn without a forced refresh: bow line {view.RowValue("auto:CritChance:Bows")}, " +
                    $"generic line {view.RowValue("auto:CritChance")}, sheet {PctStr(bow0)}", ref bad);
                Check(Mathf.Abs(truthBow - bow0) < 1e-4f && Mathf.Abs(probedBow - bow0) < 1e-4f && bow0 > unarmed,
                    $"bow: real blow {truthBow:0.####} = sheet {bow0:0.####} = sources put together {probedBow:0.####} (> unarmed {unarmed:0.####})", ref bad);
                string bowSub = SubjectRows("auto:CritChance:Bows", ref view);
                Check(bowSub.Contains(Localization.instance.Localize(bow.m_shared.m_name)) && bowSub.Contains(L.Id("charsheet.loadout.weapon-base", "Weapon base")) && bowSub.Contains("+140%"),
                    "bow: the hover names the bow, its base and the bow rows: " + bowSub, ref bad);
                // Holding the bow, the sword line must still show only its modifier (25, not 75),
                // and its hover must name the bow as the item in hand.
                Check((view.RowValue("auto:CritChance:Swords") ?? "").Contains("25") && !(view.RowValue("auto:CritChance:Swords") ?? "").Contains("75")
                    && SubjectRows("auto:CritChance:Swords", ref view).Contains(Localization.instance.Localize(bow.m_shared.m_name)),
                    "bow: the sword line keeps its modifiers: " + view.RowValue("auto:CritChance:Swords") + " / " + SubjectRows("auto:CritChance:Swords", ref view), ref bad);

                // the tooltip's LateUpdate gets a prefix while the hover is shot
                harmony.Patch(AccessTools.Method(typeof(UITooltip), "LateUpdate"),
                              prefix: new HarmonyMethod(typeof(SelfTest), nameof(Runes1480Hold)));
                yield return HoverShot(view, "auto:CritChance:Bows", "sheetloadout-bow");

                // ======== 3 the sword in hand ========
                yield return Wield(p, blade, 4f);
                yield return W(0.6f);
                // Null subjects here pick up the sword's row through the held weapon, so the
                // generic line and the sword line must both show sword0.
                float sword0 = CharacterSheet.CritChanceForTest(p, null, out float probedSword);
                float truthSword = RealCritChance(Skills.SkillType.Swords, false, p, dummy, fwd);
                Check(view.RowValue("auto:CritChance") == PctStr(sword0) && view.RowValue("auto:CritChance:Swords") == PctStr(sword0)
                    && Mathf.Abs(truthSword - sword0) < 1e-4f && Mathf.Abs(probedSword - sword0) < 1e-4f,
                    $"sword: generic {view.RowValue("auto:CritChance")}, sword line {view.RowValue("auto:CritChance:Swords")}, " +
                    $"sheet {sword0:0.####}, real blow {truthSword:0.####}, sources {probedSword:0.####}", ref bad);
                // After the switch, the bow line must no longer end in the bow's full chance, and
                // its hover must name the sword now held.
                Check(!(view.RowValue("auto:CritChance:Bows") ?? "").EndsWith(PctStr(bow0))
                    && SubjectRows("auto:CritChance:Bows", ref view).Contains(Localization.instance.Localize(blade.m_shared.m_name)),
                    "sword: the bow line is back to its modifiers " + view.RowValue("auto:CritChance:Bows") + ": " + SubjectRows("auto:CritChance:Bows", ref view), ref bad);

                yield return HoverShot(view, "auto:CritChance", "sheetloadout-sword");

                // ======== 4 a hit's crit multiplier lands here too ========
                string criticalMultiplier0 = view.RowValue("auto:CritDamagePct") ?? "";
                Rows(mods.Concat(new[] { new Mod(Stat.CritChance, 1f) }).ToArray());     // a certainty
                yield return W(0.4f);
                // -1 means no critical blow was recorded; the loop tries at most 20 blows until
                // one is.
                float multiplierBlow = -1f;
                for (int i = 0; i < 20 && dummy != null && multiplierBlow < 0f; i++)
                {
                    HitData hit = new HitData();
                    hit.m_skill = Skills.SkillType.Swords;
                    hit.m_point = dummy.GetCenterPoint();
                    hit.m_dir = fwd;
                    hit.m_damage.m_slash = 1f;
                    hit.SetAttacker(p);
                    CriticalHits.Remember(hit, 1f, false);
                    // The multiplier is reset just before Damage, so only a value set by this blow
                    // counts.
                    CriticalHits.LastMultiplier = -1f;
                    dummy.Damage(hit);
                    multiplierBlow = CriticalHits.LastMultiplier;
                }
                // The row must read "×" followed by the multiplier with up to two decimals: 2.5
                // gives "×2.5" and 2 gives "×2". If no blow was recorded, -1 gives "×-1", which
                // fails.
                Check(criticalMultiplier0 == "×" + multiplierBlow.ToString("0.##", CultureInfo.InvariantCulture),
                    $"sword: crit multiplier line {criticalMultiplier0}, a real critical blow ×{multiplierBlow:0.###}", ref bad);
                // The certain crit row is dropped again before the damage and speed checks.
                Rows(mods.ToArray());
                yield return W(0.4f);

                // ======== 5 Damage's own total is the blow's own function, not the sum of its rows ========
                StatSet total = Progress.Current.Stats;
                view.ForceRefresh(p);
                yield return W(0.2f);
                // The hand's own Blow builds the hit. Its total is the base m_damage plus every
                // DamageModel type, and the damage row must match that to one decimal.
                // Preview.Total only appears in the message.
                HitData selfHit = CharacterSheet.Hand.Of(p, total).Blow(false);
                float selfTotal = 0f;
                if (selfHit != null)
                {
                    var hd = selfHit.m_damage;
                    selfTotal = hd.m_damage;
                    foreach (var type in DamageModel.All) selfTotal += DamageModel.Get(ref hd, type);
                }
                Check(view.RowValue("auto:DamagePct") == selfTotal.ToString("0.#", CultureInfo.InvariantCulture),
                    $"sword: damage line {view.RowValue("auto:DamagePct")} = the blow's own function {selfTotal:0.#} " +
                    $"(tooltip total {Preview.Total(blade, total):0.#})", ref bad);

                // ======== 6 the attack speed's factor ========
                CharacterSheet.Hand hand = CharacterSheet.Hand.Of(p, total);
                // The expected factor is computed from the sword's own attack, including whether
                // it is a slam and whether it harvests.
                float speedSelf = Effects.SwingFactor(p, total, blade, hand.Profile, hand.Profile.Combat, false, false,
                                                      Slams.IsSlam(blade.m_shared.m_attack), blade.m_shared.m_attack.m_harvest);
                string paceShown = view.RowValue("auto:AttackSpeedPct") ?? "";

                // a swing the test has to catch: the equipment window goes, and the game issues its own
                gui.Hide();
                yield return W(0.5f);
                float paceLive = -1f;
                if (p.StartAttack(null, false))
                {
                    // The loop waits up to 30 frames for the attack to begin, then two frames more
                    // before reading the live factor.
                    for (int i = 0; i < 30 && paceLive < 0f; i++)
                    {
                        yield return null;
                        if (!p.InAttack()) continue;
                        yield return null;
                        yield return null;
                        paceLive = Effects.AttackSpeedFactor;
                    }
                }
                // The live factor must match the sheet's within 0.001 and exceed 1.15, and the
                // shown pace must contain a slash.
                Check(Mathf.Abs(paceLive - speedSelf) < 0.001f && speedSelf > 1.15f && paceShown.Contains("/"),
                    $"sword: the sheet's pace {paceShown} uses the factor ×{speedSelf:0.###}, the live swing plays at ×{paceLive:0.###}", ref bad);
                yield return W(ArenaFlat);
                gui.Show(null);
                yield return W(1f);
                // Reopening the window gives a new sheet, so sheet and view are fetched again
                // rather than reusing references to the closed one.
                sheet = Gear.Module.CurrentSheet;
                sheet.LayerButton(on: true).onClick.Invoke();
                sheet.CharTabButtonOf(2).onClick.Invoke();
                yield return W(0.6f);
                view = sheet.StatsSheet;
                view.ForceRefresh(p);
                yield return W(0.2f);

                // ======== 7 Defence's own hover names the piece it draws ========
                string defenceTip = (view.TileTip("defences", 0) ?? "").Replace("\n", " | ");
                Check(tunic != null && defenceTip.Contains(Localization.instance.Localize(tunic.m_shared.m_name)), "the armour hover names the worn chest: " + defenceTip, ref bad);

                // ======== 8 a row's own hover names what writes it: one worn piece, stamped like the real ones ========
                total.Stamp = StatSource.Equipment;
                total.StampItem = helm;
                total.AddAll(new[] { PctMod(Stat.CritChance, 0.15f, Subject.Swords) });
                total.Stamp = StatSource.Other;
                total.StampItem = null;
                view.ForceRefresh(p);
                yield return W(0.2f);
                string perItem = SubjectRows("auto:CritChance:Swords", ref view);
                Check(helm != null && perItem.Contains(Localization.instance.Localize(helm.m_shared.m_name)) && perItem.Contains("+15%"),
                    "a worn piece's own row is named in the sword line's hover: " + perItem, ref bad);

                // every implicit row of the worn gear carries the piece it comes from
                int impliedRows = 0, ownedRows = 0;
                string missed = "";
                foreach (ItemDrop.ItemData worn in GearEvaluator.WornGear(p))
                    foreach (Mod im in Implicits.Mods(worn))
                    {
                        impliedRows++;
                        Mod ow = im;
                        (ow.Key, ow.Form) = Attrs.Normalize(ow.Key, ow.Form);
                        bool mine = false;
                        // A row counts as owned only if some source row points at this very item
                        // object.
                        total.SourceRows(ow, delegate (StatSource _, ItemDrop.ItemData it, Form f, float v) { if (ReferenceEquals(it, worn)) mine = true; });
                        if (mine) ownedRows++;
                        else missed += $" | missed {ow.Key}/{ow.Form}/{(ow.Overs != null ? string.Join(",", ow.Overs) : "-")}/{ow.Per}/{ow.From}";
                    }
                // Passes when the worn gear has no implicits at all.
                Check(impliedRows == 0 || ownedRows == impliedRows, $"every implicit row of the worn gear carries its item ({ownedRows}/{impliedRows}){missed}", ref bad);

                // Stats are rebuilt after the direct edit to total, before the Defence tab is
                // drawn and captured.
                Progress.Current.RecomputeStats();
                yield return W(ArenaBumpsMax);

                // ======== 9 the Defence tab ========
                view.SelectTab("Defence");
                view.ForceRefresh(p);
                yield return Shot("sheetloadout-defence", 0.4f);
            }
            finally
            {
                // on every way out: the patch, the tooltip, the rows and the target go
                harmony.UnpatchSelf();
                UITooltip.HideTooltip();
                Rows(Array.Empty<Mod>());
                if (dummy != null) ZNetScene.instance.Destroy(dummy.gameObject);
                InventoryGui.instance.Hide(); // leave the game's own panel closed, as the tour expects it to find it
                errors = ErrStop();
            }
            // bad counts the failed checks; zero is logged as OK.
            Line("  sheetloadout: " + (bad == 0 ? "OK" : bad + " problem(s)"));
            Line("  errors: " + errors);
        }
    }
}
