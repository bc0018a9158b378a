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
