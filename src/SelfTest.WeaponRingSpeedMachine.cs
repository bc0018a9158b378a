/*
 * Four self-test routines run inside the game as hand-written enumerators, checking weapon and
 * ring speed affixes, stacking of consumables with stamped bonuses plus one real cooking craft,
 * inventory UI hit-testing and buff-strip placement, and spear projectile volleys under stamina
 * budgets. Each enumerator starts in state 0, moves through MoveNext by an integer state, yields
 * one or more values to its caller, and ends by printing a summary line with its failure count and
 * the result of ErrStop, paired with the ErrStart at its start. Checks add to a bad counter held
 * in a per-routine struct or scope object. Routines that change shared game state (the craft
 * recipe, placement cost, a spawned chest, a Harmony patch, a timed status) undo it on the normal
 * path or from Dispose, which their catch blocks call before rethrowing.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using HarmonyLib;
using PassiveTree.Loot;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        // Closure state of the local checks below, as the decompiler split them out.
        private struct bcp { public int bad; public System.Random rng; }
        /// <summary>
        /// Holds only the failure counter for the stacking routine bec.
        /// </summary>
        private struct bct { public int bad; }
        /// <summary>
        /// Carries one (prefab name, custom-data key) pair from the pairs table into flu.
        /// </summary>
        private struct bcu { public (string, string) pair; }
        /// <summary>
        /// Prefab looked up for the current pair, passed by reference to flu together with bcu.
        /// </summary>
        private struct bcv { public UnityEngine.GameObject pf; }
        /// <summary>
        /// A class rather than a struct, so the cooking step's data survives across the yield: old
        /// is the stack made before crafting and ssg filters the inventory for the new batch.
        /// </summary>
        private class bcw { public ItemDrop.ItemData old; public System.Func<ItemDrop.ItemData, bool> ssg; }
        /// <summary>
        /// Failure counter for the UI routine bee.
        /// </summary>
        private struct bcx { public int bad; }
        /// <summary>
        /// Weapon and ring speed test: state 0 rolls speed affixes onto fresh items, checks local
        /// versus character targeting and the resulting speed factors, then yields once; state 1
        /// prints the summary.
        /// </summary>
        private sealed class beb : IEnumerator<object>, IDisposable, IEnumerator
        {
            /// <summary>
            /// 0 before the first step, 1 after the single yield, -1 while running or when done, -2
            /// after Dispose.
            /// </summary>
            private int state;
            /// <summary>
            /// Value handed to the caller at the yield; both Current properties return it.
            /// </summary>
            private object current;
            /// <summary>
            /// Player whose inventory is cleared and filled; it has to be set before the first
            /// MoveNext.
            /// </summary>
            public Player p;
            /// <summary>
            /// Failure counter and seeded random generator, passed by reference to flr and fls.
            /// </summary>
            private bcp checks;

            [DebuggerHidden]
            public beb(int state)
            {
                // The state passed in picks where MoveNext starts; 0 runs the routine from the
                // top.
                this.state = state;
            }

            [DebuggerHidden]
            void IDisposable.Dispose()
            {
                // Resetting the struct drops the Random instance and zeroes the count.
                checks = default(bcp);
                // -2 matches no case, so MoveNext returns false after disposal.
                state = -2;
            }

            bool IEnumerator.MoveNext()
            {
                switch (state)
                {
                case 0:
                    // Set to -1 at once so a repeated MoveNext during or after this step lands in
                    // default.
                    state = -1;
                    ErrStart();
                    checks.bad = 0;
                    // Empty inventory and no extra stat rows, so earlier tests cannot change the
                    // speed factors measured here.
                    Clear(p);
                    Rows(System.Array.Empty<Mod>());
                    // The catalog has to be populated before Affixes, Find and fls are used below.
                    LootCatalog.Ensure();
                    // Two swords test that a local affix stays on its own weapon, the staff covers
                    // cast speed, the ring the global affix, and the helmet a slot that must not
                    // fit.
                    ItemDrop.ItemData sword = GiveRaw(p, "SwordBronze");
                    ItemDrop.ItemData ironSword = GiveRaw(p, "SwordIron");
                    ItemDrop.ItemData staff = GiveRaw(p, "StaffFireball");
                    ItemDrop.ItemData ring = GiveRaw(p, "PT_Ring_Physical");
                    ItemDrop.ItemData helmet = GiveRaw(p, "HelmetBronze");
                    // A fixed seed keeps the fls rolls the same from run to run.
                    checks.rng = new System.Random(1767);
                    // Picks affixes whose id ends in .w and whose every mod is attack or cast
                    // speed; a mod whose shape lists Minion in Overs excludes the whole affix,
                    // while a missing shape or null Overs keeps it.
                    List<LootCatalog.AffixDef> speedDefs = LootCatalog.Affixes.FindAll((LootCatalog.AffixDef d) => d.Id.EndsWith(".w") && d.Mods.Count > 0 && d.Mods.All((LootCatalog.ModTemplate m) => (m.Stat == Stat.AttackSpeedPct || m.Stat == Stat.CastSpeedPct) && (!m.HasShape || m.Shape.Overs == null || System.Array.IndexOf(m.Shape.Overs, Subject.Minion) < 0)));
                    // Requires at least nine such definitions, all targeting Local; the count goes
                    // into the message.
                    flr(speedDefs.Count >= 9 && speedDefs.All((LootCatalog.AffixDef d) => d.Target == LootCatalog.Target.Local), "t1767 all weapon speed definitions are local: " + speedDefs.Count.ToString(), ref checks);
                    LootCatalog.AffixDef ringSpeed = LootCatalog.Find("ring.attack-speed");
                    // Fits is tried at item level 200 against ring, sword and helmet tags; only
                    // the ring may accept it.
                    flr(ringSpeed != null && ringSpeed.Fits(ItemTags.Of(ring), 200) && !ringSpeed.Fits(ItemTags.Of(sword), 200) && !ringSpeed.Fits(ItemTags.Of(helmet), 200), "t1767 global speed rolls only on rings", ref checks);
                    // Per the message, sharing a Group is what keeps the two unconditional local
                    // speed affixes from both rolling on one weapon.
                    flr(LootCatalog.Find("weapon.local-attack-speed").Group == LootCatalog.Find("tree.attackspeedpct.w").Group, "t1767 unconditional local speed cannot roll twice", ref checks);
                    // fls returns the affix it placed on the sword; the first mod's value is the
                    // expected bonus.
                    GearEnvelope.Affix affix = fls(sword, "tree.attackspeedpct.w", ref checks);
                    float roll = affix.Mods[0].Value;
                    // Primary attack context; alternativeHit differs only in the first flag after
                    // HitSource, which the alternative-attack check further down depends on.
                    HitContext primaryHit = HitContext.Of(WeaponAffixes.For(sword, false, false, p), HitSource.Attack, false, false, false, HitTag.None);
                    HitContext alternativeHit = HitContext.Of(WeaponAffixes.For(sword, false, false, p), HitSource.Attack, true, false, false, HitTag.None);
                    Subjects primary = primaryHit.Slotted();
                    Subjects alternative = alternativeHit.Slotted();
                    // A local speed affix should scale by 1 + roll: a roll of 0.1 must give a
                    // factor of 1.1 within 0.0001.
                    flr(Mathf.Abs(ItemAffixes.SpeedFactor(sword, Stat.AttackSpeedPct, primary) - 1f - roll) < 0.0001f, "t1767 local sword speed factor matches roll: " + roll.ToString(), ref checks);
                    // The iron sword has no affix, so its factor must be exactly 1.
                    flr(ItemAffixes.SpeedFactor(ironSword, Stat.AttackSpeedPct, primary) == 1f, "t1767 speed does not leak to other weapon", ref checks);
                    // Turns the rolled affix into a character-target one with empty Overs and
                    // writes it in a new envelope, building a saved weapon whose speed applies to
                    // the character.
                    affix.Target = LootCatalog.Target.Character;
                    affix.Mods[0].Overs = new int[0];
                    new GearEnvelope
                    {
                        Guid = "old-speed",
                        Origin = "saved",
                        ItemLevel = 200,
                        Affixes = { affix }
                    }.Write(sword);
                    // Raw pt.gear string kept so the check can confirm that reading the envelope
                    // leaves it as written.
                    string stored = sword.m_customData["pt.gear"];
                    GearEnvelope saved = GearEnvelope.Of(sword);
                    // Reading back must keep the Character target and the exact roll, and must not
                    // rewrite the stored string.
                    flr(saved.Affixes[0].Target == LootCatalog.Target.Character && saved.Affixes[0].Mods[0].Value == roll && sword.m_customData["pt.gear"] == stored, "t1767 saved global weapon speed remains global and preserves its roll", ref checks);
                    // Once equipped, GearEvaluator counts the sword, and its character-target roll
                    // must show up as plain AttackSpeedPct in the stat set.
                    p.EquipItem(sword, false);
                    StatSet statSet = new StatSet();
                    GearEvaluator.AddStats(statSet, p);
                    flr(Mathf.Abs(statSet.Get(Stat.AttackSpeedPct) - roll) < 0.0001f, "t1767 legacy worn weapon retains its global speed", ref checks);
                    // fls runs again on the same sword; from here roll tracks the
                    // alternative-attack affix.
                    affix = fls(sword, "tree.attackspeedpct-altattack.w", ref checks);
                    roll = affix.Mods[0].Value;
                    // This affix must leave the primary context at exactly 1 and give 1 + roll
                    // only in the alternative context.
                    flr(ItemAffixes.SpeedFactor(sword, Stat.AttackSpeedPct, primary) == 1f && Mathf.Abs(ItemAffixes.SpeedFactor(sword, Stat.AttackSpeedPct, alternative) - 1f - roll) < 0.0001f, "t1767 alternative-only local speed respects attack context", ref checks);
                    affix = fls(staff, "tree.castspeedpct.w", ref checks);
                    roll = affix.Mods[0].Value;
                    // Spell context for the staff: the first WeaponAffixes flag is true here and
                    // the source is Spell, unlike both sword contexts.
                    Subjects spell = HitContext.Of(WeaponAffixes.For(staff, true, false, p), HitSource.Spell, false, true, false, HitTag.None).Slotted();
                    // Cast speed must scale by 1 + roll while attack speed on the same staff stays
                    // at 1.
                    flr(Mathf.Abs(ItemAffixes.SpeedFactor(staff, Stat.CastSpeedPct, spell) - 1f - roll) < 0.0001f && ItemAffixes.SpeedFactor(staff, Stat.AttackSpeedPct, spell) == 1f, "t1767 staff uses local cast speed, not attack speed", ref checks);
                    affix = fls(ring, "ring.attack-speed", ref checks);
                    // The ring roll must lie between 0.03 and 0.04001, the small slack allowing
                    // for float rounding, and its multiplier must equal the ordinary slot
                    // multiplier for ring tags.
                    flr(affix.Target == LootCatalog.Target.Character && affix.Mods[0].Value >= 0.03f && affix.Mods[0].Value <= 0.04001f && LootRoller.MultFor(ringSpeed, ItemTags.Of(ring)) == LootRoller.SlotMult(ItemTags.Of(ring)), "t1767 ring global speed uses ring scaling: " + affix.Mods[0].Value.ToString(), ref checks);
                    // Cleanup comes before the yield so the next routine starts from an empty
                    // inventory.
                    Clear(p);
                    Rows(System.Array.Empty<Mod>());
                    // Yields once; the summary is printed on the following MoveNext.
                    current = W(0.2f);
                    state = 1;
                    return true;
                case 1:
                    state = -1;
                    // Prints OK when no check failed, otherwise the count.
                    Line("  adminspeed1024: " + ((checks.bad != 0) ? (checks.bad.ToString() + " problem(s)") : "OK"));
                    Line("  errors: " + ErrStop());
                    return false;
                default:
                    return false;
                }
            }

            object IEnumerator<object>.Current
            {
                [DebuggerHidden]
                get
                {
                    return current;
                }
            }

            [DebuggerHidden]
            void IEnumerator.Reset()
            {
                // A finished or started instance cannot be rewound; a rerun needs a new one.
                throw new NotSupportedException();
            }

            object IEnumerator.Current
            {
                [DebuggerHidden]
                get
                {
                    return current;
                }
            }
        }
        /// <summary>
        /// Stacking test: items that differ only in a stamped custom-data bonus must not merge,
        /// then a real batch is cooked through InventoryGui's DoCrafting with a food-craft bonus
        /// and, after one yield, only the new batch may carry the stamp. State -3 marks that
        /// crafting fields have been changed and still need restoring.
        /// </summary>
        private sealed class bec : IEnumerator<object>, IDisposable, IEnumerator
        {
            /// <summary>
            /// 0 start, 1 waiting after the craft, -3 crafting fields altered, -1 done, -2
            /// disposed.
            /// </summary>
            private int state;
            private object current;
            public Player p;
            /// <summary>
            /// Survives the yield: holds the pre-existing sauce stack and the batch filter read in
            /// state 1.
            /// </summary>
            private bcw cooked;
            private bct checks;
            private InventoryGui gui;
            /// <summary>
            /// Both captured before the test changes them; RestoreCrafting writes them back.
            /// </summary>
            private Recipe savedRecipe;
            private bool savedNoPlacementCost;

            [DebuggerHidden]
            public bec(int state)
            {
                this.state = state;
            }

            [DebuggerHidden]
            void IDisposable.Dispose()
            {
                // Only these states have altered crafting fields; earlier or finished states have
                // nothing to undo.
                if (state == -3 || state == 1)
                {
                    RestoreCrafting();
                }
                cooked = null;
                gui = null;
                savedRecipe = null;
                state = -2;
            }

            bool IEnumerator.MoveNext()
            {
                // Any exception disposes first, restoring crafting when needed, and then rethrows.
                try
                {
                    switch (state)
                    {
                    case 0:
                        state = -1;
                        ErrStart();
                        checks.bad = 0;
                        Clear(p);
                        Rows(System.Array.Empty<Mod>());
                        (string, string)[] pairs = new(string, string)[3]
                        {
                            ValueTuple.Create("MinceMeatSauce", "pt.food"),
                            ValueTuple.Create("MeadHealthMinor", "pt.brew"),
                            ValueTuple.Create("MeadStaminaMinor", "pt.potionPower")
                        };
                        // Each pair names a prefab and the custom-data key the routine ties to
                        // that item's bonus.
                        for (int j = 0; j < pairs.Length; j++)
                        {
                            bcu entry = default(bcu);
                            entry.pair = pairs[j];
                            bcv prefab = default(bcv);
                            prefab.pf = ObjectDB.instance.GetItemPrefab(entry.pair.Item1);
                            // A missing prefab counts as a failure and that pair is skipped.
                            flt(prefab.pf != null, "t1754 prefab " + entry.pair.Item1, ref checks);
                            if (!(prefab.pf == null))
                            {
                                // flu is called with false and with true to get two variants of
                                // the same item; the checks below expect them never to count as
                                // the same type.
                                ItemDrop.ItemData plain = flu(false, ref entry, ref prefab);
                                ItemDrop.ItemData dragged = flu(true, ref entry, ref prefab);
                                // Four cells in one row give each distinct stack its own slot.
                                Inventory bag = new Inventory("stack-test", null, 4, 1);
                                bag.AddItem(plain);
                                bag.AddItem(dragged);
                                // Each item is expected with a stack of 2, in two separate
                                // entries.
                                flt(bag.NrOfItems() == 2 && plain.m_stack == 2 && dragged.m_stack == 2, "t1754 " + entry.pair.Item1 + " pickup keeps distinct properties", ref checks);
                                flt(!plain.IsSameType(dragged) && !dragged.IsSameType(plain), "t1754 drag in either direction cannot erase bonuses", ref checks);
                                // A third true variant must join the matching stack, 2 + 2 = 4,
                                // leaving two entries.
                                bag.AddItem(flu(true, ref entry, ref prefab));
                                flt(bag.NrOfItems() == 2 && dragged.m_stack == 4, "t1754 matching bonuses still merge", ref checks);
                                // A 1x1 inventory holding one plain stack must refuse the other
                                // variant, with no free cell or compatible stack, yet accept
                                // another plain one.
                                Inventory full = new Inventory("full-stack-test", null, 1, 1);
                                full.AddItem(flu(false, ref entry, ref prefab));
                                flt(!full.CanAddItem(flu(true, ref entry, ref prefab)) && full.CanAddItem(flu(false, ref entry, ref prefab)), "t1754 capacity only counts compatible stacks", ref checks);
                                Inventory chest = new Inventory("chest-stack-test", null, 4, 1);
                                chest.AddItem(flu(false, ref entry, ref prefab));
                                // The chest starts with a plain 2; StackAll brings in the bag's
                                // plain 2 and other 4, so it must end with two entries totalling 8
                                // and the bag empty.
                                chest.StackAll(bag);
                                flt(chest.NrOfItems() == 2 && chest.GetAllItems().Sum((ItemDrop.ItemData i) => i.m_stack) == 8 && bag.NrOfItems() == 0, "t1754 chest transfer preserves quantities and separate bonuses", ref checks);
                            }
                        }
                        // Recipe for MinceMeatSauce, the first pair's prefab, used for the real
                        // craft.
                        Recipe recipe = ObjectDB.instance.GetRecipe(ObjectDB.instance.GetItemPrefab("MinceMeatSauce").GetComponent<ItemDrop>().m_itemData);
                        gui = InventoryGui.instance;
                        savedRecipe = gui.m_craftRecipe;
                        savedNoPlacementCost = p.m_noPlacementCost;
                        // From here Dispose restores the recipe, placement cost, inventory and
                        // rows.
                        state = -3;
                        cooked = new bcw();
                        // A stack of 2 made before the bonus row exists; it must keep 2 and have
                        // no pt.food stamp.
                        cooked.old = GiveRaw(p, "MinceMeatSauce");
                        cooked.old.m_stack = 2;
                        p.m_noPlacementCost = true;
                        // A 0.3 FoodCraftPct row is what the state-1 check expects as a stamp
                        // above 0.29.
                        Rows(new Mod[1]
                        {
                            new Mod(Stat.FoodCraftPct, 0.3f)
                        });
                        // One craft of the recipe with no upgrade target and no multi-crafting.
                        gui.m_craftRecipe = recipe;
                        gui.m_craftUpgradeItem = null;
                        gui.m_multiCrafting = false;
                        // DoCrafting is private, so it is called through reflection with the
                        // player as its argument.
                        AccessTools.Method(typeof(InventoryGui), "DoCrafting").Invoke(gui, new object[1] { p });
                        // Results are checked on the next MoveNext.
                        current = W(0.2f);
                        state = 1;
                        return true;
                    case 1:
                        {
                            // Stays -3 so a failing check here still leads Dispose to restore
                            // crafting.
                            state = -3;
                            List<ItemDrop.ItemData> batch = p.GetInventory().GetAllItems().Where(cooked.ssg).ToList();
                            // The batch needs two or more items, the old stack must keep 2 and an
                            // unstamped pt.food, and some item must carry a stamp above 0.29 from
                            // the 0.3 row.
                            flt(batch.Count >= 2 && cooked.old.m_stack == 2 && Crafting.Stamped(cooked.old, "pt.food") == 0f && batch.Any((ItemDrop.ItemData i) => Crafting.Stamped(i, "pt.food") > 0.29f), "t1754 actual cooking stamps the new batch without changing old food", ref checks);
                            cooked = null;
                            // Restoring sets state -1, so a later Dispose does not restore a
                            // second time.
                            RestoreCrafting();
                            Line("  adminstacks1024: " + ((checks.bad != 0) ? (checks.bad.ToString() + " problem(s)") : "OK"));
                            Line("  errors: " + ErrStop());
                            return false;
                        }
                    default:
                        return false;
                    }
                }
                catch
                {
                    ((IDisposable)this).Dispose();
                    throw;
                }
            }

            private void RestoreCrafting()
            {
                // Setting -1 first makes Dispose skip this after a completed run.
                state = -1;
                gui.m_craftRecipe = savedRecipe;
                p.m_noPlacementCost = savedNoPlacementCost;
                Clear(p);
                Rows(System.Array.Empty<Mod>());
            }

            object IEnumerator<object>.Current
            {
                [DebuggerHidden]
                get
                {
                    return current;
                }
            }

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
                    return current;
                }
            }
        }
        /// <summary>
        /// UI test: spawns a wooden chest, opens and closes the inventory ten times and raycasts at
        /// the first player cell each time, then applies a Harmony postfix on Hud.Update and checks
        /// that the buff strip sits nearer the stamina bar than the eitr bar. States -3 and -4 mark
        /// the inventory and buff phases, each with its own cleanup in Dispose.
        /// </summary>
        private sealed class bee : IEnumerator<object>, IDisposable, IEnumerator
        {
            /// <summary>
            /// 0 start, 1 chest spawned, 2 to 6 the steps of one open/close cycle, 7 to 9 the buff
            /// phase; -3 and -4 are the running markers of the two phases.
            /// </summary>
            private int state;
            private object current;
            public Player p;
            private bcx checks;
            private InventoryGui gui;
            private GameObject chest;
            private Container container;
            private ItemDrop.ItemData wood;
            private Hud hud;
            /// <summary>
            /// Round 0 to 9: parity picks chest or plain inventory, multiples of 3 add a split
            /// dialog, and round 8 takes a screenshot.
            /// </summary>
            private int cycle;
            /// <summary>
            /// Created only when buffs are unclaimed and a Hud exists; unpatched in RemoveBuffLift.
            /// </summary>
            private Harmony harmony;

            [DebuggerHidden]
            public bee(int state)
            {
                this.state = state;
            }

            [DebuggerHidden]
            void IDisposable.Dispose()
            {
                // Inventory-phase states hide the GUI and destroy the chest; buff-phase states
                // undo the patch, the lift and the timed status.
                switch (state)
                {
                case -3:
                case 1:
                case 2:
                case 3:
                case 4:
                case 5:
                case 6:
                    CloseInventoryTest();
                    break;
                case -4:
                case 7:
                case 8:
                case 9:
                    RemoveBuffLift();
                    break;
                }
                gui = null;
                chest = null;
                container = null;
                wood = null;
                hud = null;
                harmony = null;
                state = -2;
            }

            bool IEnumerator.MoveNext()
            {
                try
                {
                    switch (state)
                    {
                    case 0:
                        state = -1;
                        ErrStart();
                        checks.bad = 0;
                        Clear(p);
                        Rows(System.Array.Empty<Mod>());
                        gui = InventoryGui.instance;
                        // The method must resolve and take exactly one parameter; a null result
                        // through ?. makes the comparison false and counts as a failure.
                        flv(AccessTools.Method(typeof(ChestRadius), "Reach", null, null)?.GetParameters().Length == 1, "Kestrel can resolve the single-argument chest radius API unambiguously", ref checks);
                        // Chest placed 2 units in front of the player; its Container is read on
                        // the next step.
                        chest = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("piece_chest_wood"), p.transform.position + p.transform.forward * 2f, Quaternion.identity);
                        current = W(0.5f);
                        state = 1;
                        return true;
                    case 1:
                        state = -3;
                        container = chest.GetComponent<Container>();
                        // 20 stone go into the chest and a 20-wood stack into the player's bag for
                        // the split dialog.
                        container.GetInventory().AddItem("Stone", 20, 1, 0, 0L, "");
                        wood = GiveRaw(p, "Wood");
                        wood.m_stack = 20;
                        state = -3;
                        cycle = 0;
                        return ShowNextCycle();
                    case 2:
                        state = -3;
                        // Only rounds 0, 3, 6 and 9 open and close the split dialog before the hit
                        // test.
                        if (cycle % 3 != 0)
                        {
                            return CheckFirstInventoryCell();
                        }
                        gui.ShowSplitDialog(wood, p.GetInventory());
                        current = W(0.2f);
                        state = 3;
                        return true;
                    case 3:
                        state = -3;
                        gui.HideSplitDialog();
                        current = W(0.2f);
                        state = 4;
                        return true;
                    case 4:
                        state = -3;
                        return CheckFirstInventoryCell();
                    case 5:
                        state = -3;
                        return HideInventoryStep();
                    case 6:
                        state = -3;
                        cycle++;
                        return ShowNextCycle();
                    case 7:
                        state = -4;
                        // The second Patch argument is the prefix (null), so T1630Lift runs as a
                        // postfix on Hud.Update at priority 800.
                        harmony.Patch(AccessTools.Method(typeof(Hud), "Update"), null, new HarmonyMethod(typeof(SelfTest), "T1630Lift")
                        {
                            priority = 800
                        });
                        // 35% of the screen height, for example 378 on a 1080-pixel screen.
                        t1630Lift = (float)Screen.height * 0.35f;
                        current = W(0.5f);
                        state = 8;
                        return true;
                    case 8:
                        {
                            state = -4;
                            // The strip is read from a private static field of BuffStrip through
                            // reflection.
                            RectTransform strip = (RectTransform)AccessTools.Field(typeof(global::PassiveTree.UI.BuffStrip), "strip").GetValue(null);
                            Vector3[] corners = new Vector3[4];
                            hud.m_staminaBar2Root.GetWorldCorners(corners);
                            // GetWorldCorners returns bottom-left, top-left, top-right,
                            // bottom-right, so averaging corners 1 and 2 gives the top edge's y.
                            float staminaY = (corners[1].y + corners[2].y) * 0.5f;
                            hud.m_eitrBarRoot.GetWorldCorners(corners);
                            float eitrY = (corners[1].y + corners[2].y) * 0.5f;
                            // After the lift the strip must be vertically closer to the stamina
                            // bar than to the eitr bar.
                            flv(strip != null && Mathf.Abs(strip.position.y - staminaY) < Mathf.Abs(strip.position.y - eitrY), "t1695 buffs stay over stamina when hidden eitr bar moves away", ref checks);
                            current = Shot("t1695-buffs", 0.2f);
                            state = 9;
                            return true;
                        }
                    case 9:
                        state = -4;
                        // Patch, lift and status are removed before the report; harmony is then
                        // dropped.
                        RemoveBuffLift();
                        harmony = null;
                        return ReportUi();
                    default:
                        return false;
                    }
                }
                catch
                {
                    ((IDisposable)this).Dispose();
                    throw;
                }
            }

            /// <summary>
            /// Rounds 0 to 9 open the inventory, with the chest on even rounds only; after ten the
            /// chest is torn down and the buff phase starts, unless an external HUD has claimed
            /// buffs or no Hud exists, in which case the report follows at once.
            /// </summary>
            private bool ShowNextCycle()
            {
                if (cycle < 10)
                {
                    gui.Show((cycle % 2 == 0) ? container : null, 1);
                    current = W(0.4f);
                    state = 2;
                    return true;
                }
                // Sets state -1 so Dispose does not repeat this cleanup.
                CloseInventoryTest();
                hud = Hud.instance;
                if (!Selnotix.Api.HudPieces.Claimed("buffs") && hud != null)
                {
                    harmony = new Harmony("pov.selftest.adminbuff");
                    // Timed status with id SelfTest1630 lasting 30; RemoveBuffLift hides it again.
                    TimedStatus.Show("SelfTest1630", "Self-test", "", "onslaught", 30f, false);
                    state = -4;
                    current = W(0.4f);
                    state = 7;
                    return true;
                }
                Line("  t1695 buff position is owned by the external HUD through API");
                return ReportUi();
            }

            private bool CheckFirstInventoryCell()
            {
                // First active element of the player grid; null or inactive slots are skipped.
                InventoryElement cell = gui.m_playerGrid.m_elements.FirstOrDefault((InventoryElement e) => e != null && e.gameObject.activeInHierarchy);
                List<RaycastResult> hits = new List<RaycastResult>();
                if (cell != null && EventSystem.current != null)
                {
                    RectTransform rectTransform = cell.transform as RectTransform;
                    Canvas canvas = cell.GetComponentInParent<Canvas>();
                    Camera worldCamera = ((canvas != null) ? canvas.worldCamera : null);
                    // Screen point of the cell's centre; a null camera fits overlay canvases,
                    // where world and screen coordinates match.
                    Vector2 position = RectTransformUtility.WorldToScreenPoint(worldCamera, rectTransform.TransformPoint(rectTransform.rect.center));
                    EventSystem.current.RaycastAll(new PointerEventData(EventSystem.current)
                    {
                        position = position
                    }, hits);
                    // The topmost hit must be the cell or one of its children; anything else means
                    // another element covers the cell after this round.
                    flv(hits.Count > 0 && (hits[0].gameObject.transform == cell.transform || hits[0].gameObject.transform.IsChildOf(cell.transform)), $"t1705 open/close/split cycle {cycle}: first cell hit=" + ((hits.Count <= 0) ? AgNone : hits[0].gameObject.name), ref checks);
                }
                else
                {
                    flv(false, "t1705 native item cell remains available", ref checks);
                }
                // Only round 8 stops for a screenshot; state 5 then hides the inventory.
                if (cycle != 8)
                {
                    return HideInventoryStep();
                }
                current = Shot("t1705-inventory", 0.2f);
                state = 5;
                return true;
            }

            /// <summary>
            /// Hides the GUI and resumes at state 6, which advances cycle.
            /// </summary>
            private bool HideInventoryStep()
            {
                gui.Hide();
                current = W(0.2f);
                state = 6;
                return true;
            }

            private bool ReportUi()
            {
                Line("  adminui1024: " + ((checks.bad != 0) ? (checks.bad.ToString() + " problem(s)") : "OK"));
                Line("  errors: " + ErrStop());
                return false;
            }

            /// <summary>
            /// Sets state -1 first, then hides both dialogs, destroys the chest through ZNetScene
            /// and clears player and rows.
            /// </summary>
            private void CloseInventoryTest()
            {
                state = -1;
                gui.HideSplitDialog();
                gui.Hide();
                ZNetScene.instance.Destroy(chest);
                Clear(p);
                Rows(System.Array.Empty<Mod>());
            }

            /// <summary>
            /// Resets the lift to 0, removes every patch made under this Harmony id and hides the
            /// timed status.
            /// </summary>
            private void RemoveBuffLift()
            {
                state = -1;
                t1630Lift = 0f;
                harmony.UnpatchSelf();
                TimedStatus.Hide("SelfTest1630");
            }

            object IEnumerator<object>.Current
            {
                [DebuggerHidden]
                get
                {
                    return current;
                }
            }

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
                    return current;
                }
            }
        }
        private sealed partial class bef : IEnumerator<object>, IDisposable, IEnumerator
        {
            private int state;
            private object current;
            public Player p;
            /// <summary>
            /// Its p, bad and prior fields are set and read below; Dispose drops it.
            /// </summary>
            private fb scope;

            [DebuggerHidden]
            public bef(int state)
            {
                this.state = state;
            }

            [DebuggerHidden]
            void IDisposable.Dispose()
            {
                scope = null;
                state = -2;
            }

            bool IEnumerator.MoveNext()
            {
                switch (state)
                {
                case 0:
                    state = -1;
                    scope = new fb
                    {
                        p = p
                    };
                    ErrStart();
                    scope.bad = 0;
                    Clear(scope.p);
                    Rows(System.Array.Empty<Mod>());
                    ItemDrop.ItemData spear = GiveRaw(scope.p, "SpearFlint");
                    // Equipped because its secondary attack is cloned for every probe.
                    scope.p.EquipItem(spear, false);
                    // Six runs: per-burst charging off and on, each with stamina budgets of 5, 2.4
                    // and 1.01 attack costs.
                    foreach (bool perBurst in new bool[2] { false, true })
                    {
                        foreach (float budget in new float[3] { 5f, 2.4f, 1.01f })
                        {
                            fd probe = new fd();
                            probe.pjy = scope;
                            // A clone, so the projectile count and per-burst setting leave the
                            // spear's shared attack as it was.
                            Attack attack = spear.m_shared.m_secondaryAttack.Clone();
                            attack.m_character = probe.pjy.p;
                            attack.m_weapon = spear;
                            attack.m_projectiles = 4;
                            attack.m_perBurstResourceUsage = perBurst;
                            float cost = attack.GetAttackStamina();
                            probe.pjy.pjw(cost > 0f && attack.m_attackProjectile != null, "t946 real spear attack has a stamina cost and projectile");
                            // Stamina set to cost × budget: with a cost of 10 and budget 2.4 the
                            // player starts with 24.
                            probe.pjy.p.m_stamina = cost * budget;
                            float before = probe.pjy.p.GetStamina();
                            // In the non-per-burst case one cost is spent here before the burst;
                            // the check compares the total spent, this included, against cost ×
                            // expected.
                            if (!perBurst)
                            {
                                probe.pjy.p.UseStamina(cost);
                            }
                            // Existing projectiles are recorded in probe.old before firing; new
                            // ones are then picked out with probe.pjz.
                            probe.old = UnityEngine.Object.FindObjectsByType<Projectile>(FindObjectsSortMode.None).ToList();
                            attack.FireProjectileBurst();
                            List<Projectile> fired = UnityEngine.Object.FindObjectsByType<Projectile>(FindObjectsSortMode.None).Where(probe.pjz).ToList();
                            // Whole budget capped at 4: 5 gives 4, 2.4 gives 2, 1.01 gives 1.
                            int expected = Mathf.Min(4, Mathf.FloorToInt(budget));
                            fb owner = probe.pjy;
                            // Passes when the count matches and stamina fell by cost × expected
                            // within 0.01.
                            bool ok = fired.Count == expected && Mathf.Abs(before - probe.pjy.p.GetStamina() - cost * (float)expected) < 0.01f;
                            owner.pjw(ok, "t946 native four-projectile volley, per-burst=" + perBurst + ", budget=" + budget + ": fired=" + fired.Count + ", stamina=" + (before - probe.pjy.p.GetStamina()).ToString("0.###") + ", expected=" + (cost * (float)expected).ToString("0.###"));
                            foreach (Projectile projectile in fired)
                            {
                                // Fired projectiles are destroyed so they do not linger into the
                                // next run's snapshot.
                                ZNetScene.instance.Destroy(projectile.gameObject);
                            }
                        }
                    }
                    Attack freeAttack = spear.m_shared.m_secondaryAttack.Clone();
                    freeAttack.m_character = scope.p;
                    freeAttack.m_weapon = spear;
                    // Zero attack cost and zero stamina: all four projectiles must still fire, and
                    // stamina must stay at 0.
                    freeAttack.m_attackStamina = 0f;
                    freeAttack.m_projectiles = 4;
                    scope.p.m_stamina = 0f;
                    scope.prior = UnityEngine.Object.FindObjectsByType<Projectile>(FindObjectsSortMode.None).ToList();
                    freeAttack.FireProjectileBurst();
                    List<Projectile> freeShots = UnityEngine.Object.FindObjectsByType<Projectile>(FindObjectsSortMode.None).Where(scope.pjx).ToList();
                    scope.pjw(freeShots.Count == 4 && scope.p.GetStamina() == 0f, "t946 zero-cost attacks retain their native resource rules");
                    foreach (Projectile projectile in freeShots)
                    {
                        ZNetScene.instance.Destroy(projectile.gameObject);
                    }
                    Clear(scope.p);
                    Rows(System.Array.Empty<Mod>());
                    // Yields once before the summary.
                    current = W(0.2f);
                    state = 1;
                    return true;
                case 1:
                    state = -1;
                    Line("  adminvolley1024: " + ((scope.bad != 0) ? (scope.bad.ToString() + " problem(s)") : "OK"));
                    Line("  errors: " + ErrStop());
                    return false;
                default:
                    return false;
                }
            }

            object IEnumerator<object>.Current
            {
                [DebuggerHidden]
                get
                {
                    return current;
                }
            }

            [DebuggerHidden]
            void IEnumerator.Reset()
            {
                // A started instance cannot be rewound; a rerun needs a new one.
                throw new NotSupportedException();
            }
        }
    }
}
