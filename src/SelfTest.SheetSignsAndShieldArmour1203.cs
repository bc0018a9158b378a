/*
 * Two coroutine self-test steps drive the live game and check the results, each counting failed
 * checks in a local tally passed by reference to every check helper and ending with a summary line
 * and the captured error report. SheetSignsStep opens the equipment window, moves to the figures
 * page, then repeatedly installs a row set, refreshes the stats view and compares row values,
 * labels, hovers and drawn text against expected wording and signs. ShieldArmour1203Step compares
 * a shield's own armour with its block power, measures body armour with and without it held,
 * attaches a rolled conversion affix and checks the armour and rune shield split. Each step waits
 * between changing state and reading it, so the order of set, wait, refresh, read matters
 * throughout.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using PassiveTree.Gear;
using PassiveTree.Loot;
using UnityEngine;

namespace PassiveTree {
    public static partial class SelfTest {
        /// <summary>The phrase a key renders in this language, placeholders removed, in lower case.</summary>
        internal static string PhraseOf(string key, string en)
        {
            // Only {0} and {1} are cut, so "{0} increased" becomes "increased".
            return L.Id(key, en).Replace("{0}", "").Replace("{1}", "").Trim().ToLowerInvariant();
        }

        internal static Mod RowOver(Stat s, float v, params Subject[] o)
        {
            // The subject array is kept even when empty.
            return new Mod(s, v) { Overs = o };
        }

        internal static Mod AsMore(Mod m)
        {
            // Changes the Mod in place and returns it, so calls chain, as in AsMore(jlx(...)).
            m.Form = Form.More;
            return m;
        }

        internal static Mod AsFlat(Mod m)
        {
            m.Form = Form.Flat;
            return m;
        }

        // t1201 -- the equipment window's own figure pages, proven on the reference install.
        static IEnumerator SheetSignsStep(Player p) {
            // Error capture starts here and is closed by ErrStop in the summary, so everything
            // logged in between is reported for this step.
            ErrStart();
            int bad = 0;
            // The page exists only while the button is on. Open the equipment window, then
            // reach the figures page the way a player does: the layer button, then the
            // character row, Figures being the third tab.
            if (!Module.Enabled.Value) {
                // The module switch is turned on only when it is off, with a pause so the page can
                // come into being before the window is shown.
                Module.Enabled.Value = true;
                yield return W(1f);
            }
            Clear(p);
            InventoryGui.instance.Show(null, 1);
            yield return W(1.5f);
            Sheet sheet = Module.CurrentSheet;
            // The window check is recorded before the null exit, so a missing sheet still counts
            // as a problem.
            Check(sheet != null && sheet.Alive, "equipment window open", ref bad);
            if (sheet == null) yield break;

            // Layer button first, then the character row's third tab (index 2), which is the
            // Figures page; the pause lets the page build before the view is read.
            sheet.LayerButton(true).onClick.Invoke();
            sheet.CharTabButtonOf(2).onClick.Invoke();
            yield return W(0.8f);

            var view = sheet.StatsSheet;
            // These localized formats supply the expected wording for lowered and raised lines,
            // falling back to the given text.
            string reduced = PhraseOf("stat.fmt.reduced", "{0} reduced {1}");
            string increased = PhraseOf("stat.fmt.increased", "{0} increased {1}");
            // One figure row: its label carries the word (with none, neither phrase) and its value the number
            // (lost; written from its calls and SelfTest.FixtureReaders.cs's decompiled form).
            void jmi(string name, string id, string word, string number, ref int bad) {
                string label = view.RowLabel(id), value = view.RowValue(id);
                string tip = (label ?? "").ToLowerInvariant();
                bool polarity = word == null ? !tip.Contains(reduced) && !tip.Contains(increased) : tip.Contains(word);
                Check(label != null && polarity && value != null && value.Contains(number),
                    name + ": «" + label + "» = «" + value + "» (word " + (word ?? "none") + ", number " + number + ")", ref bad);
            }

            // t2432 / t2422: a sign in the stored number, read onto an opposite-sound line.
            // Every own-source line below gets a real chip's row set, bare.
            try {
                // A general eitr cost of −26% and a staff-only −10%: the general row should read
                // "reduced 26%" and the staff row "reduced 10%", not their sum of 36%.
                Rows(new Mod[] { new Mod(Stat.EitrCostPct, -0.26f, false), RowOver(Stat.EitrCostPct, -0.10f, Subject.Staves) });
                yield return W(0.5f);
                view.SelectTab("Damage");
                view.ForceRefresh(p);
                yield return W(ArenaBumpsMax);
                jmi("reported row: general eitr cost lowered", "auto:EitrCostPct", reduced, "26%", ref bad);
                jmi("reported row: staff eitr cost lowered, its own rows only", "auto:EitrCostPct:Staves", reduced, "10%", ref bad);
                Check((view.RowValue("auto:EitrCostPct:Staves") ?? "").Contains("36") == false,
                    "the staff line does not repeat the general row: " + view.RowValue("auto:EitrCostPct:Staves"), ref bad);
                StatSet stored = Progress.Current.Stats;
                // The stat set keeps the sign in the number, so the stored general value must be
                // −0.26, not a positive amount marked as a reduction.
                Check(Mathf.Abs(stored.Get(Stat.EitrCostPct) + 0.26f) < 0.001f, $"the stored number is negative: {stored.Get(Stat.EitrCostPct):0.###}", ref bad);
                // The game's own attack-eitr cost, read on a real staff with the rows and
                // again without them.
                ItemDrop.ItemData staff = Kit(GiveRaw(p, "StaffFireball"));
                if (staff != null) {
                    // Cost is read with the rows still present and again after Rows() is called
                    // with none; with −26% and −10% together, the ratio before/open should be 1 −
                    // 0.36 = 0.64.
                    float before = staff.m_shared.m_attack.GetAttackEitr(p, staff);
                    Rows();
                    yield return W(0.5f);
                    float open = staff.m_shared.m_attack.GetAttackEitr(p, staff);
                    Check(open > 0 && Mathf.Abs(before / open - 0.64f) < 0.01f,
                        $"the game applies it as a reduction: staff eitr {open:0.##} -> {before:0.##} (×{before / Mathf.Max(0.001f, open):0.##})", ref bad);
                    // The test staff is taken back out of the inventory so later steps start
                    // without it.
                    p.GetInventory().RemoveItem(staff);
                } else {
                    Check(false, "no staff to read the real cost from", ref bad);
                }
                // A cast speed row is added beside the eitr rows so the Magic group has content,
                // and the Damage tab is selected again before the screenshot.
                Rows(new Mod(Stat.EitrCostPct, -0.26f, false), RowOver(Stat.EitrCostPct, -0.10f, Subject.Staves), new Mod(Stat.CastSpeedPct, 0.10f, false));
                yield return W(0.5f);
                view.SelectTab("Damage");
                view.ForceRefresh(p);
                yield return W(ArenaBumpsMax);
                Check(view.RowShownInView("auto:EitrCostPct"), "the Magic rows are on the open tab", ref bad);
                yield return Shot("sheetsigns-magic");
                // Two sources on one line: the sum reads, and the hover keeps each sign.
                Rows(new Mod(Stat.EitrCostPct, -0.46f, false));
                yield return W(0.5f);
                StatSet mixing = Progress.Current.Stats;
                // The stamp is switched to Equipment before AddAll so the +20% is tagged as an
                // equipment source, then set back to Other so later additions are not mis-tagged.
                mixing.Stamp = StatSource.Equipment;
                mixing.AddAll(new Mod[] { new Mod(Stat.EitrCostPct, 0.20f, false) });
                mixing.Stamp = StatSource.Other;
                view.ForceRefresh(p);
                yield return W(0.2f);
                // Sources +20% and −46% sum to −26%, so the line reads "reduced 26%", while the
                // hover must still show each sign separately.
                jmi("mixed sources +20% -46%", "auto:EitrCostPct", reduced, "26%", ref bad);
                string mixedTip = view.RowTip("auto:EitrCostPct") ?? "";
                Check(mixedTip.Contains("+20%") && mixedTip.Contains("−46%"), "the hover keeps each source's sign: " + mixedTip.Replace("\n", " | "), ref bad);
                // and each opposite-sound line read aside, a multiplier below one as a line
                // of its own.
                Rows(RowOver(Stat.CostPct, -0.10f, Subject.Run), AsMore(RowOver(Stat.CostPct, -0.20f, Subject.Swim)), RowOver(Stat.CostPct, 0.20f, Subject.Block),
                    new Mod(Stat.CooldownPct, -0.20f, false), new Mod(Stat.ShieldDelayPct, -0.10f, false),
                    new Mod(Stat.FallDamagePct, -0.30f, false), new Mod(Stat.DamageTakenPct, -0.26f, false), new Mod(Stat.KnockbackTakenPct, 0.30f, false),
                    new Mod(Stat.StaggerResistPct, 0.2f, false), RowOver(Stat.ReservationEfficiencyPct, 0.12f, Subject.Minion), RowOver(Stat.AilmentDurationPct, -0.10f, Subject.Chill),
                    new Mod(Stat.DurabilityLossPct, -0.30f, false), new Mod(Stat.AttackSpeedPct, -0.2f, false), new Mod(Stat.AreaPct, 0.15f, false),
                    AsFlat(new Mod(Stat.DamagePct, GbClear, false)), new Mod(Stat.DamagePct, -0.10f, false), AsFlat(new Mod(Stat.DelayPct, -0.10f, false)));
                // Each row in this set is read below under its own key, so one refresh covers all
                // of these checks.
                yield return W(0.5f);
                view.ForceRefresh(p);
                yield return W(0.2f);
                jmi("cost of running, lowered", "auto:CostPct:Run", reduced, "10%", ref bad);
                // The swim row, passed through AsMore, is expected on its own ":more" key as ×0.8 (1
                // − 0.20) with no reduced or increased wording.
                jmi("cost of swimming, a multiplier below one: a line of its own, not mixed into an increase", "auto:CostPct:Swim:more", null, "×0.8", ref bad);
                jmi("cost of blocking, raised", "auto:CostPct:Block", increased, "20%", ref bad);
                // A −20% cooldown is expected to appear under the recovery-rate key as +20%, not
                // under the cooldown key.
                jmi("skill cooldown reads as recovery rate (t2316)", "auto:CooldownRecoveryPct:PassiveEffect", null, "+20%", ref bad);
                jmi("recharge delay, the sign in the number", "auto:ShieldDelayPct", null, "−10%", ref bad);
                jmi("fall damage, lowered", "auto:FallDamagePct", reduced, "30%", ref bad);
                jmi("knockback resistance, plain", "auto:KnockbackTakenPct", null, "+30%", ref bad);
                jmi("stagger resistance, plain", "auto:StaggerResistPct", null, "+20%", ref bad);
                jmi("eitr reservation efficiency, plain", "auto:ReservationEfficiencyPct:Minion", null, "+12%", ref bad);
                jmi("chill duration, lowered", "auto:AilmentDurationPct:Chill", reduced, "10%", ref bad);
                jmi("durability loss, the sign in the number", "auto:DurabilityLossPct", null, "−30%", ref bad);
                // t2274: lowered attack speed, and the hover keeps the sign.
                string speedRow = view.RowValue("auto:AttackSpeedPct") ?? "";
                string speedTip = view.ValueTip("auto:AttackSpeedPct") ?? "";
                // The lowered attack speed row is expected to contain a "/" and its hover to keep
                // −20%.
                Check(speedRow.Contains("/") && speedTip.Contains("−20%"),
                    $"attack speed, lowered: «{view.RowLabel("auto:AttackSpeedPct")}» = «{speedRow}», hover has −20%: {speedTip.Replace("\n", " | ")}", ref bad);
                jmi("area of effect, raised", "auto:AreaPct", increased, "15%", ref bad);
                // t2471: the damage line carries a flat part and a percentage, and the hover
                // names both.
                string damageRow = view.RowValue("auto:DamagePct") ?? "";
                string damageTip = view.ValueTip("auto:DamagePct") ?? "";
                // The damage row must start with a digit, the flat part, while the hover carries
                // both the 12 and the −10% percentage.
                Check(damageRow.Length > 0 && char.IsDigit(damageRow[0]) && damageTip.Contains("12") && damageTip.Contains("−10%"),
                    $"flat and percent of damage: the blow {damageRow}, the hover keeps 12 and −10%: {damageTip.Replace("\n", " | ")}", ref bad);
                // "74%" is the share that gets through, not the negation of a -26% mod.
                string taken = view.RowValue("defence:taken");
                // A −26% damage taken modifier shows as 74%, the share that still lands (1 − 0.26
                // = 0.74).
                Check(taken == "74%", $"damage taken is the share that gets through: {taken}", ref bad);
                string running = view.RowTip("auto:CostPct:Run") ?? "";
                Check(running.Contains("−10%"), "a chip's hover has its source's sign: " + running.Replace("\n", " | "), ref bad);
                // t2452: a chip's own row set. With a piece of armour worn, the running line
                // lists only its own rows, and fall damage written as points reads as a
                // percentage.
                ItemDrop.ItemData worn = Give(p, "ArmorIronChest");
                // A worn chest piece puts an equipment source on the sheet, so the later check can
                // show the run line does not pull in that source.
                if (worn != null) p.EquipItem(worn);
                Rows(AsFlat(new Mod(Stat.FallDamagePct, -0.10f, false)), RowOver(Stat.MoveSpeedPct, 0.10f, Subject.Run));
                yield return W(0.5f);
                view.ForceRefresh(p);
                yield return W(0.2f);
                jmi("fall damage written as points", "auto:FallDamagePct", reduced, "10%", ref bad);
                string fallTip = view.RowTip("auto:FallDamagePct") ?? "";
                Check(fallTip.Contains("−10%"), "points read as a percentage on the hover: " + fallTip.Replace("\n", " | "), ref bad);
                string runSolo = view.RowTip("auto:MoveSpeedPct:Run") ?? "";
                // The equipment source label is looked up in its localized form so the check
                // matches whatever language is active.
                Check(!runSolo.Contains(L.Id("charsheet.source.equipment", "Equipment")),
                    "a chip's line lists only its own rows: " + runSolo.Replace("\n", " | "), ref bad);
                // The chest piece is taken off and removed only when it was given, leaving the
                // player as before.
                if (worn != null) { p.UnequipItem(worn); p.GetInventory().RemoveItem(worn); }

                // t2501: a conditional source waits for its condition -- its own line, and the
                // shown number included, while the plain line it never applied to stays apart.
                Rows(new Mod(Stat.FallDamagePct, 0.20f, false), new Mod(Stat.FallDamagePct, -0.20f, false),
                    new Mod(Stat.EitrCostPct, -0.26f, false), Mod.When(Stat.EitrCostPct, 0.50f, Condition.CritRecent));
                yield return W(0.5f);
                view.SelectTab("Damage");
                view.ForceRefresh(p);
                yield return W(ArenaBumpsMax);
                jmi("conditional source waiting", "auto:EitrCostPct", reduced, "26%", ref bad);
                string waitDrawn = view.RowDrawn("auto:EitrCostPct") ?? "";
                // Before any crit the conditional +50% must not move the drawn plain line, which
                // still carries the reduced wording.
                Check(waitDrawn.ToLowerInvariant().Contains(reduced), "drawn before the crit: " + waitDrawn, ref bad);
                // Marking a crit meets the condition; the short wait comes before the refresh so
                // the mark is in place when the page redraws.
                Events.Mark(Trigger.Crit);
                yield return W(0.1f);
                // Refresh the open page.
                view.ForceRefresh(p);
                yield return W(0.2f);
                // Once active, the conditional source appears on its own "?CritRecent" key as
                // "increased 50%" while the plain line stays at "reduced 26%".
                jmi("conditional source active: its own line", "auto:EitrCostPct?CritRecent", increased, "50%", ref bad);
                jmi("conditional source active: the plain line does not move", "auto:EitrCostPct", reduced, "26%", ref bad);
                string nowDrawn = view.RowDrawn("auto:EitrCostPct?CritRecent") ?? "";
                Check(nowDrawn.ToLowerInvariant().Contains(increased) && nowDrawn.Contains("50%"), "drawn after the crit, without reopening: " + nowDrawn, ref bad);
            } finally {
                // An iterator's finally runs when the enumeration ends or is disposed, so the row
                // set is emptied even if the step stops partway.
                Rows();
            }

            // The summary reports OK only when no check added to the tally.
            Line("  sheetsigns: " + (bad == 0 ? "OK" : bad + " problem(s)"));
            Line("  errors: " + ErrStop());
        }

        // t2431 / t2372: a shield's armour is its block power times a tunable, and an affix
        // can convert part of it to rune shield.
        static IEnumerator ShieldArmour1203Step(Player p) {
            ErrStart();
            int bad = 0;
            // The loot catalogue is ensured before any affix lookup below, and rows are emptied so
            // tree stats do not alter the armour figures.
            LootCatalog.Ensure();
            Rows();
            yield return W(ArenaBumpsMax);
            float coefficient = Tunables.Of("equipment.shield.armour");
            float multiplier = Tunables.Of("equipment.rune-shield.coefficient");
            ItemDrop.ItemData buckler = Give(p, "ShieldBronzeBuckler");
            ItemDrop.ItemData kiteshield = Give(p, "ShieldBanded");
            // ErrStop is called before leaving early so the capture started above is still closed.
            if (buckler == null || kiteshield == null) { Line("  FAIL no shields"); ErrStop(); yield break; }

            float block = kiteshield.GetBaseBlockPower(kiteshield.m_quality);
            DefenceValues own = EquipmentDefences.Own(kiteshield, kiteshield.m_quality);
            // Own armour must equal block power times the tunable, for example block 30 with
            // coefficient 0.5 gives 15, and carry no rune shield without an affix.
            Check(Mathf.Abs(own.Armour - block * coefficient) < 0.01f && own.RuneShield == 0,
                $"banded shield armour {own.Armour:0.##} = block {block:0.#} x {coefficient:0.##}", ref bad);
            Check(EquipmentDefences.Own(buckler, buckler.m_quality).Armour > 0, "a buckler has armour too", ref bad);

            // Body armour with and without the shield in hand.
            p.UnequipAllItems();
            yield return W(ArenaBumpsMax);
            float bareBody = p.GetBodyArmor();
            p.EquipItem(kiteshield);
            yield return W(ArenaBumpsMax);
            float holdingBody = p.GetBodyArmor();
            // Holding the shield must add at least 99% of its own armour, less 0.01 for rounding,
            // over the bare figure.
            Check(holdingBody - bareBody > own.Armour * 0.99f - 0.01f,
                $"body armour {bareBody:0.##} -> {holdingBody:0.##} with the shield in hand (own {own.Armour:0.##})", ref bad);
            p.UnequipItem(kiteshield);
            yield return W(0.2f);

            // Held: the affix moves part of the shield's armour into rune shield.
            LootCatalog.AffixDef def = LootCatalog.Find("shield.local-armour-to-rune-shield", 1);
            Check(def != null, "affix shield.local-armour-to-rune-shield is in the catalogue", ref bad);
            if (def != null) {
                // An existing envelope is reused when the item has one; Write stores it back on
                // the shield, which must happen before LocalConversion and Own read the item.
                GearEnvelope envelope = GearEnvelope.Of(kiteshield) ?? new GearEnvelope();
                // The fixed seed makes the T8 roll repeat on every run, and the expected range for
                // that tier is 89% to 100%.
                GearEnvelope.Affix affix = LootRoller.Rematerialize(def, def.Tier("T8"), ItemTags.Of(kiteshield), new System.Random(5));
                envelope.Affixes.Add(affix);
                envelope.Write(kiteshield);
                float fraction = EquipmentDefences.LocalConversion(kiteshield, Subject.FromItemArmour, Subject.ToItemRuneShield);
                DefenceValues held = EquipmentDefences.Own(kiteshield, kiteshield.m_quality);
                Check(fraction >= 0.89f && fraction <= 1.0001f,
                    $"T8 converts {fraction:P0} (89-100%)", ref bad);
                // With fraction f, armour becomes own × (1 − f) and rune shield own × f ×
                // multiplier; for own 40, f 0.9 and multiplier 1, that gives 4 armour and 36 rune
                // shield.
                Check(Mathf.Abs(held.Armour - own.Armour * (1 - fraction)) < 0.05f &&
                    Mathf.Abs(held.RuneShield - own.Armour * fraction * multiplier) < 0.05f,
                    $"armour {own.Armour:0.##} -> {held.Armour:0.##}, rune shield {held.RuneShield:0.##} (x{multiplier:0.##})", ref bad);

                p.EquipItem(kiteshield);
                yield return W(ArenaBumpsMax);
                // Invalidate runs after the equip and its wait, and before Total reads the sum, so
                // the total read reflects the held shield.
                EquipmentDefences.Invalidate();
                DefenceValues total = EquipmentDefences.Total(p);
                // Other gear can only add rune shield, so the total must be at least the shield's
                // own share.
                Check(total.RuneShield >= held.RuneShield - 0.01f, $"held: rune shield total {total.RuneShield:0.##}", ref bad);
                p.UnequipItem(kiteshield);
            }

            // Flat and percent armour affixes are local.
            foreach (string id in new[] { "tree.armorflat.h0", "tree.armorpct.h0" }) {
                LootCatalog.AffixDef catalogued = LootCatalog.Find(id, 1);
                // Both tree armour affixes, flat and percent, must target the item itself rather
                // than the player.
                Check(catalogued != null && catalogued.Target == LootCatalog.Target.Local, id + " is local", ref bad);
            }
            p.GetInventory().RemoveItem(buckler);
            p.GetInventory().RemoveItem(kiteshield);
            // Both test shields have already been removed, so the summary follows a cleared
            // inventory.
            Line("  shieldarmour1203: " + (bad == 0 ? "OK" : bad + " problem(s)"));
            Line("  errors: " + ErrStop());
        }
    }
}
