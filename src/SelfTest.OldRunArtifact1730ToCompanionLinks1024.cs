/*
 * Coroutine self-tests that drive a live player and share one pattern: ErrStart, a fresh tally,
 * Clear and Rows to reset, staged actions separated by waits, Flag checks that add to the tally,
 * then a summary line and the ErrStop result. The atmospheric-creature test checks that star rolls
 * and Sync leave an atmospheric spawn at level 1 with no modifier, while a normal creature stays
 * eligible. The repair test works the whetstone through the inventory GUI's right-click and select
 * calls, and the lantern test grants and revokes a belt-cell mastery through Rows. The link test
 * patches ZInput.GetButton with Harmony and toggles the static testLinkHeld around a held staff
 * attack.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using Selnotix.Api;
using PassiveTree.Gear;
using PassiveTree.Loot;
using PassiveTree.UI;
using UnityEngine;
using UnityEngine.UI;
using static PassiveTree.Plugin;

namespace PassiveTree {
    public static partial class SelfTest {
        /// <summary>
        /// The spawn point is five units along the open direction returned by RcOpen, with the
        /// creature facing back toward the player.
        /// </summary>
        public static IEnumerator RunArtifact1730(Player p) {
            ErrStart();
            GhostTally bad = new GhostTally();
            Clear(p);
            Rows(System.Array.Empty<Mod>());
            yield return ToArena(p);
            Vector3 o = RcOpen(p, 15f);
            Character shade = RcSpawn("ShadowPerson",
                p.transform.position + o * 5f, -o);
            // This check runs before the null branch, so a failed spawn still reaches the tally
            // before the early exit.
            FlagGhost(shade != null && CreatureRarity.Atmospheric(shade)
                && !CreatureRarity.Eligible(shade),
                "t1730 native village ShadowPerson is excluded from combat rarity",
                ref bad);
            // Every later step dereferences shade, so a failed spawn prints the summary and ends
            // the coroutine here.
            if (shade == null) {
                Line("  adminghost1024: "
                    + (bad.bad == 0 ? "OK" : bad.bad + " problem(s)"));
                Line("  errors: " + ErrStop());
                yield break;
            }
            // The roll gets 6 as its argument, yet the level must still read 1 afterwards.
            RarityRoll.RollStars(shade, 6);
            FlagGhost(shade.GetLevel() == 1,
                "t1730 star roll cannot promote atmospheric apparition", ref bad);
            // Writing 3 to the ZDO key "pt.crmod" and setting level 4 imitates a creature that
            // already carries stars and a modifier; Sync must bring it back to level 1 and
            // Mod.None.
            shade.m_nview.GetZDO().Set("pt.crmod", 3);
            shade.SetLevel(4);
            RarityRoll.Sync(shade);
            FlagGhost(shade.GetLevel() == 1 && RarityMods.On(shade) == RarityMods.Mod.None,
                "t1730 existing stars and modifiers are removed", ref bad);
            RcLook(p, RcFlat(shade.transform.position - p.transform.position));
            yield return Shot("t1730-shadowperson-active", 3f);
            // Only logged for manual reading; these values never feed the tally.
            Line("  t1730 native damage modifiers: "
                + shade.m_damageModifiers.m_blunt + "/"
                + shade.m_damageModifiers.m_slash + "/"
                + shade.m_damageModifiers.m_pierce
                + ", health=" + shade.GetMaxHealth());
            // The shade is destroyed before the control spawn so the two creatures are never in
            // the arena together.
            ZNetScene.instance.Destroy(shade.gameObject);
            // The control creature is placed six units out on the same open direction.
            Character normal = RcSpawn("Frysling",
                p.transform.position + o * 6f, -o);
            FlagGhost(normal != null && !CreatureRarity.Atmospheric(normal)
                && CreatureRarity.Eligible(normal),
                "t1730 real northern combat creature remains eligible", ref bad);
            if (normal != null) ZNetScene.instance.Destroy(normal.gameObject);
            Line("  adminghost1024: "
                + (bad.bad == 0 ? "OK" : bad.bad + " problem(s)"));
            Line("  errors: " + ErrStop());
        }

        /// <summary>t1720: whetstone currency right-click repairs and tooltip text.</summary>
        public static IEnumerator RunItemRepairs(Player p) {
            ErrStart(); RepairTally bad = new RepairTally();
            Clear(p); Rows(System.Array.Empty<Mod>());
            // The GUI must be open because repairs are applied through OnRightClickItem and
            // OnSelectedItem on the player grid.
            InventoryGui gui = InventoryGui.instance; gui.Show(null, 1); yield return W(0.3f);
            ItemDrop.ItemData stone = GiveRaw(p, "PT_WhetstoneBronze");
            // Twenty stones covers the seven targets at one each; the full-durability and iron
            // cases should consume none, so 13 should remain.
            stone.m_stack = 20;
            // The description must no longer contain the raw "{whet.repair}" placeholder.
            FlagRepair(Runes.IsCurrency(stone)
                && !ItemTooltip.DescProbe(stone).Contains("{whet.repair}"),
                "t1720 stone is currency and description resolves the current repair amount",
                ref bad);
            string[] targets = {
                "SwordBronze", "ShieldBronzeBuckler", "HelmetBronze",
                "ArmorBronzeChest", "ArmorBronzeLegs", "CapeDeerHide", "Hammer"
            };
            for (int i = 0; i < targets.Length; i++) {
                string prefab = targets[i];
                ItemDrop.ItemData target = GiveRaw(p, prefab);
                // Starting at half durability keeps one repair below the maximum while whet.repair
                // is at most 0.5; with max 200 and whet.repair 0.25, durability 100 should become
                // 150.
                target.m_durability = target.GetMaxDurability() * 0.5f;
                float start = target.m_durability;
                int before = stone.m_stack;
                // Repair is two steps: right-click the stone to pick it, then select the target
                // with Modifier.Select.
                gui.OnRightClickItem(gui.m_playerGrid, stone, stone.m_gridPos);
                gui.OnSelectedItem(gui.m_playerGrid, target,
                    target.m_gridPos, InventoryGrid.Modifier.Select);
                yield return W(0.2f);
                FlagRepair(Mathf.Abs((target.m_durability - start)
                    - (target.GetMaxDurability() * Tunables.Of("whet.repair"))) < 0.01f
                    && stone.m_stack == before - 1,
                    "t1720 currency click repairs and consumes exactly one: " + prefab,
                    ref bad);
                // Resetting to maximum tests that a repair with nothing to restore leaves the
                // stack count unchanged.
                target.m_durability = target.GetMaxDurability();
                before = stone.m_stack;
                gui.OnRightClickItem(gui.m_playerGrid, stone, stone.m_gridPos);
                gui.OnSelectedItem(gui.m_playerGrid, target,
                    target.m_gridPos, InventoryGrid.Modifier.Select);
                FlagRepair(stone.m_stack == before,
                    "t1720 full durability consumes nothing: " + prefab, ref bad);
            }
            // Iron armour is set to durability 1 so any repair by the bronze stone would show as a
            // change.
            ItemDrop.ItemData iron = GiveRaw(p, "ArmorIronChest");
            iron.m_durability = 1f;
            int stoneBefore = stone.m_stack;
            gui.OnRightClickItem(gui.m_playerGrid, stone, stone.m_gridPos);
            gui.OnSelectedItem(gui.m_playerGrid, iron, iron.m_gridPos, InventoryGrid.Modifier.Select);
            FlagRepair(iron.m_durability == 1f && stone.m_stack == stoneBefore,
                "t1720 bronze stone cannot repair iron armour or consume itself", ref bad);
            ItemDrop.ItemData wood = GiveRaw(p, "Wood");
            // Wood is checked through CanTarget directly rather than through the GUI.
            FlagRepair(!RuneActions.CanTarget("PT_WhetstoneBronze", wood),
                "t1720 materials without durability are not repair targets", ref bad);
            yield return Shot("t1720-whetstones", 0.3f);
            gui.Hide(); Clear(p); Rows(System.Array.Empty<Mod>());
            Line("  adminitems1024: " + (bad.bad == 0 ? "OK" : bad.bad + " problem(s)"));
            Line("  errors: " + ErrStop());
        }

        /// <summary>t1724: mastery-opened belt lantern cell saved beside original belts.</summary>
        public static IEnumerator RunGear1724(Player p) {
            ErrStart(); LanternTally bad = new LanternTally();
            Clear(p); Rows(System.Array.Empty<Mod>());
            yield return W(0.2f);
            ItemDrop.ItemData lantern = GiveRaw(p, "Lantern");
            ItemDrop.ItemData sword = GiveRaw(p, "SwordBronze");
            ItemDrop.ItemData normalBelt = GiveRaw(p, "BeltStrength");
            // Without the mastery row the cell must be disabled and assignment must fail.
            FlagLantern(!State.Enabled(p, Slot.BeltLantern)
                && !State.Assign(p, Slot.BeltLantern, lantern),
                "t1724 lantern cell requires mastery", ref bad);
            // A single BeltLantern mod of 1 is the mastery that opens the cell.
            Rows(new[] { new Mod(Stat.BeltLantern, 1f, false) });
            yield return W(0.2f);
            FlagLantern(State.Enabled(p, Slot.BeltLantern)
                && State.Accepts(Slot.BeltLantern, lantern)
                && !State.Accepts(Slot.BeltLantern, sword),
                "t1724 mastery opens lantern-only cell", ref bad);
            // The sword and the normal belt are equipped first so the lantern assignment has to
            // coexist with both.
            p.EquipItem(sword, false); p.EquipItem(normalBelt, false);
            FlagLantern(State.Assign(p, Slot.BeltLantern, lantern),
                "t1724 assigning lantern to its own cell succeeds with sword in hand",
                ref bad);
            yield return W(2f);
            FlagLantern(BeltSlot.Get(p) == lantern && p.IsItemEquiped(lantern)
                && EquipRows.At(p, Slot.BeltLantern) == lantern,
                "t1724 lantern is worn in its actual saved inventory cell", ref bad);
            FlagLantern(p.m_rightItem == sword && p.m_utilityItem == normalBelt,
                "t1724 sword and normal belt remain equipped", ref bad);
            // The division is integer: a width of 8 gives 60 / 8 = 7 and passes, while a width of
            // 7 gives 8 and fails.
            FlagLantern(60 / p.GetInventory().m_width < 8
                && Equipment.ItemIn(p, "belt.lantern") == lantern,
                "t1724 appended slot fits existing reserved rows and is available through API",
                ref bad);
            // The two layout flags are saved here and restored at the end, because the screenshots
            // override them.
            bool wantCompact = Module.Compact;
            bool wantRow = Module.UtilityRowOpen;
            InventoryGui gui = InventoryGui.instance;
            // Full layout is shot first, then compact, with the utility row forced open for both.
            Module.UtilityRowOpen = true; Module.Compact = false;
            gui.Show(null, 1);
            yield return Shot("t1724-lantern-full", 0.8f);
            Module.Compact = true;
            yield return Shot("t1724-lantern-compact", 0.8f);
            // Removing the mastery should disable the cell and unequip the lantern, while
            // State.Shown still returns it so it is not lost.
            Rows(System.Array.Empty<Mod>());
            yield return W(1.3f);
            FlagLantern(!State.Enabled(p, Slot.BeltLantern) && BeltSlot.Get(p) == null
                && !p.IsItemEquiped(lantern)
                && State.Shown(p, Slot.BeltLantern) == lantern,
                "t1724 removing mastery stops light and keeps the item reachable",
                ref bad);
            yield return Shot("t1724-lantern-locked", 0.3f);
            // Clearing the cell should leave the lantern in the inventory but outside the reserved
            // equipment rows.
            State.Clear(p, Slot.BeltLantern);
            yield return W(0.3f);
            FlagLantern(p.GetInventory().ContainsItem(lantern)
                && !EquipRows.InRows(p.GetInventory(), lantern),
                "t1724 locked lantern can be returned to backpack without loss", ref bad);
            gui.Hide(); Module.Compact = wantCompact; Module.UtilityRowOpen = wantRow;
            Clear(p); Rows(System.Array.Empty<Mod>());
            Line("  adminlantern1024: "
                + (bad.bad == 0 ? "OK" : bad.bad + " problem(s)"));
            Line("  errors: " + ErrStop());
        }

        /// <summary>
        /// t919 companion links: held attacks, curved following, eitr drain and
        /// release cleanup. Uses the Link staff on a tamed Wolf.
        /// </summary>
        public static IEnumerator RunCompanionLinks1024(Player p) {
            ErrStart(); LinkTally bad = new LinkTally();
            Clear(p);
            // Link mastery plus a flat 200 max eitr; the food recompute runs before the large
            // AddEitr so the channel has eitr for the whole hold.
            Rows(new[] { new Mod(Stat.MasteryLink2, 1f, false),
                new Mod(Stat.MaxEitrFlat, 200f, false) { Form = Form.Flat } });
            Effects.RecomputeFood(p);
            p.AddEitr(9999f);
            // The wolf is instantiated ArenaFlat units ahead of the player.
            Vector3 pos = p.transform.position + p.transform.forward * ArenaFlat;
            Character wolf = UnityEngine.Object.Instantiate(
                ZNetScene.instance.GetPrefab("Wolf"),
                pos, Quaternion.identity).GetComponent<Character>();
            yield return W(.5f);
            Companions.MakeCompanion(wolf, "Link test");
            // Its AI is disabled after taming so it stays where it was placed while the aim and
            // link checks run.
            wolf.GetComponent<BaseAI>().enabled = false;
            // The Harmony instance exists only for this test and is unpatched in the finally
            // block.
            var input = new Harmony("pov.selftest.linkinput1024");
            try {
                ItemDrop.ItemData staff =
                    GiveRaw(p, "pov_staff_link_wood");
                yield return Wield(p, staff, 4f);
                yield return W(.5f);
                RcLook(p, (wolf.GetCenterPoint() - p.m_eye.position).normalized);
                yield return W(.3f);
                // The prefix is installed only after the staff is wielded and aimed, so earlier
                // steps see unpatched input; testLinkHeld is the flag toggled around it.
                input.Patch(AccessTools.Method(typeof(ZInput),
                    "GetButton", new[] { typeof(string) }),
                    prefix: new HarmonyMethod(
                        typeof(SelfTest), "LinkInput1024"));
                // Health is recorded so the bent link can be checked for dealing no damage to the
                // companion.
                float full = wolf.GetHealth();
                testLinkHeld = true;
                p.StartAttack(null, false);
                yield return W(2f);
                FlagLink(LinkStaves.Channeling && LinkStaves.Held == wolf
                    && AllyLinks.Count == 1,
                    "t919 held primary attack creates one companion link",
                    ref bad);
                // Turning the view 20 degrees about the vertical axis tests that the channel bends
                // to follow rather than breaking.
                RcLook(p, Quaternion.AngleAxis(20f, Vector3.up)
                    * (wolf.GetCenterPoint() - p.m_eye.position).normalized);
                yield return W(1f);
                FlagLink(LinkStaves.Channeling && LinkStaves.Held == wolf
                    && wolf.GetHealth() >= full - .01f,
                    string.Format(
                        "t919 looking away bends channel={0}, held={1}, hp={2:0.##}/{3:0.##}",
                        LinkStaves.Channeling, LinkStaves.Held == wolf,
                        wolf.GetHealth(), full),
                    ref bad);
                yield return Shot("t919-curved-link", .3f);
                // Spending current eitr plus 100 drives the pool to zero whatever its current
                // amount.
                p.UseEitr(p.GetEitr() + 100f);
                yield return W(.15f);
                FlagLink(!LinkStaves.Channeling, "t919 zero eitr ends the channel",
                    ref bad);
                // With eitr refilled and the button still held, the channel must stay off; only a
                // fresh hold may restart it.
                p.AddEitr(9999f);
                yield return W(.3f);
                FlagLink(!LinkStaves.Channeling,
                    "t919 restoring eitr while attack stays held does not restart the channel",
                    ref bad);
                // Clearing the flag acts as the button release, and Held must be null after the
                // wait.
                testLinkHeld = false;
                yield return W(.8f);
                FlagLink(LinkStaves.Held == null, "t919 release clears held target",
                    ref bad);
                Line("  t919 verified local companion channel; receiving-client player transfers require a second client");
            } finally {
                // A finally block in an iterator runs when the coroutine completes or its
                // enumerator is disposed, so the patch, the attack and the wolf are cleaned up on
                // both paths.
                testLinkHeld = false;
                input.UnpatchSelf();
                // The current attack is stopped here as well, in case the test ends while the
                // attack is still active.
                if (p.m_currentAttack != null) p.m_currentAttack.Stop();
                if (wolf != null) ZNetScene.instance.Destroy(wolf.gameObject);
                Clear(p); Rows(System.Array.Empty<Mod>());
            }
            Line("  adminlinks1024: "
                + (bad.bad == 0 ? "OK" : bad.bad + " problem(s)"));
            Line("  errors: " + ErrStop());
        }
    }
}
