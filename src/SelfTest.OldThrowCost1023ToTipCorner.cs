/*
 * Runs two in-game self-test sequences as hand-written coroutine enumerators, and holds the fields
 * and teardown of a third. Each one advances one step per MoveNext and hands back the wait object
 * stored for Current. ckg equips four throwable items in turn, measures primary, alternate and
 * throw attack cost, and checks the throws against a tunable floor and against -50% cost rows
 * scoped to primary or alternate attacks. ckh opens the inventory, a folded equipment view, a
 * spawned chest and the equipment-off view under a Harmony pointer patch, then parks the pointer
 * on a tooltip corner. Its Restore undoes the patch, module flags and chest both on a normal
 * finish and from Dispose.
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
        private sealed partial class ckg : IEnumerator<object>, IDisposable, IEnumerator
        {
            /// <summary>
            /// Each case resumes after a wait. The helpers below store the next state and the wait
            /// through Next, so a case ends by returning their result, and returning false ends the
            /// coroutine.
            /// </summary>
            bool IEnumerator.MoveNext()
            {
                ItemDrop.ItemData itemData;
                switch (ahrm)
                {
                    default:
                        return false;
                    case 0:
                        ahrm = -1;
                        // ErrStart pairs with ErrStop in NextItem, which prints the count once the
                        // item table is exhausted. ahro.bad counts the failed checks from Report.
                        ErrStart();
                        ahro.bad = 0;
                        // Two half-cost rows, one scoped to the primary attack and one to the
                        // alternate attack. StartThrows applies each alone to a throw run, to see
                        // which subject the throw cost follows.
                        ahrp = new Mod(Stat.CostPct, -0.5f) { Overs = new[] { Subject.PrimaryAttack } };
                        ahrq = new Mod(Stat.CostPct, -0.5f) { Overs = new[] { Subject.AltAttack } };
                        // Multiplier on the primary cost that Report uses as one side of the
                        // throw-cost floor.
                        ahrr = Tunables.Of("throw.cost-vs-primary");
                        Line($"  knob throw.cost-vs-primary = {ahrr:0.##}");
                        // One shared CostBox receives every measurement, so each case copies Value
                        // (and Kind) out before the next measurement overwrites it.
                        ahrs = new CostBox();
                        // Each entry holds a label, a prefab name, the rows that enable throwing,
                        // and a shield flag. Shields skip the alternate measurement and have their
                        // throws measured with the primary flag.
                        ahrt = new (string, string, Mod[], bool)[]
                        {
                            ("knife", "KnifeCopper", new[] { new Mod(Stat.KnifeAltThrow, 1f) }, false),
                            ("axe", "AxeBronze", new[] { new Mod(Stat.WeaponThrow, 1f) { Overs = new[] { Subject.Axes } } }, false),
                            ("battleaxe + Heavy Grip", "Battleaxe", new[] { new Mod(Stat.WeaponThrow, 1f) { Overs = new[] { Subject.Axes } }, new Mod(Stat.HeavyGrip, 1f) }, false),
                            ("shield", "ShieldWood", new[] { new Mod(Stat.ShieldThrow, 1f) }, true)
                        };
                        ahru = 0;
                        return NextItem();
                    case 1:
                        ahrm = -1;
                        // A missing prefab skips the item with no failed check, and moves on to
                        // the next table entry.
                        itemData = GiveRaw(p, ahrv.Item2);
                        if (itemData == null)
                        {
                            Line("  " + ahrv.Item1 + ": no such item, skipped");
                            ahru++;
                            return NextItem();
                        }
                        p.EquipItem(itemData);
                        return Next(W(0.4f), 2);
                    case 2:
                        ahrm = -1;
                        // Primary cost, measured with the same false flag that case 3 reads back
                        // into ahrw.
                        return Next(MeasureAttackCost(p, false, ahrs), 3);
                    case 3:
                        ahrm = -1;
                        ahrw = ahrs.Value;
                        // -1 marks "no alternate measured". Report prints it as "-", and Mathf.Max
                        // then lets the primary-based floor decide.
                        ahrx = -1f;
                        if (ahrv.Item4)
                        {
                            return StartThrows();
                        }
                        // Only the battleaxe gets the Heavy Grip row alone before its alternate
                        // measurement, with a 0.3 s settle in case 4. The other weapons measure at
                        // once.
                        if (ahrv.Item2 != "Battleaxe")
                        {
                            return MeasureAlternate();
                        }
                        Rows(new Mod(Stat.HeavyGrip, 1f));
                        return Next(W(0.3f), 4);
                    case 4:
                        ahrm = -1;
                        return MeasureAlternate();
                    case 5:
                        ahrm = -1;
                        ahrx = ahrs.Value;
                        return StartThrows();
                    case 6:
                        ahrm = -1;
                        // The inventory is emptied before each throw run, so every run starts with
                        // a single fresh copy equipped.
                        foreach (ItemDrop.ItemData item in p.GetInventory().GetAllItems().ToList())
                        {
                            if (p.IsItemEquiped(item))
                            {
                                p.UnequipItem(item, false);
                            }
                            p.GetInventory().RemoveItem(item);
                        }
                        itemData = GiveRaw(p, ahrv.Item2);
                        p.EquipItem(itemData);
                        return Next(W(0.4f), 7);
                    case 7:
                        ahrm = -1;
                        // Throws are measured with the alternate flag for weapons and with the
                        // primary flag for the shield.
                        return Next(MeasureAttackCost(p, !ahrv.Item4, ahrs), 8);
                    case 8:
                        ahrm = -1;
                        // ahsb indexes the three runs: 0 with no extra row, 1 with the primary
                        // -50% row, 2 with the alternate -50% row.
                        ahry[ahsb] = ahrs.Value;
                        ahrz[ahsb] = ahrs.Kind;
                        ahsb++;
                        return NextThrow();
                }
            }

            /// <summary>
            /// Stores the value for Current and the state to resume in, and returns true so the
            /// caller yields it.
            /// </summary>
            private bool Next(object wait, int nextState)
            {
                ahrn = wait;
                ahrm = nextState;
                return true;
            }

            /// <summary>
            /// Walks ahrt by index ahru. Each item starts from a cleared player with no rows. Past
            /// the end, it clears again and prints the summary.
            /// </summary>
            private bool NextItem()
            {
                if (ahru < ahrt.Length)
                {
                    ahrv = ahrt[ahru];
                    Clear(p);
                    Rows();
                    return Next(W(0.3f), 1);
                }
                ahrt = null;
                Clear(p);
                Rows();
                Line("  throwcost1023: " + ((ahro.bad == 0) ? "OK" : (ahro.bad + " problem(s)")));
                Line("  errors: " + ErrStop());
                return false;
            }

            private bool MeasureAlternate()
            {
                return Next(MeasureAttackCost(p, true, ahrs), 5);
            }

            /// <summary>
            /// Fresh three-slot arrays per item. Report nulls them again once it has used them.
            /// </summary>
            private bool StartThrows()
            {
                ahry = new float[3];
                ahrz = new string[3];
                ahsa = new Mod[3][]
                {
                    new Mod[0],
                    new Mod[1] { ahrp },
                    new Mod[1] { ahrq }
                };
                ahsb = 0;
                return NextThrow();
            }

            private bool NextThrow()
            {
                if (ahsb < 3)
                {
                    // The item's own throw rows are combined with the run's extra row, so the
                    // throw stays enabled in every run.
                    Rows(ahrv.Item3.Concat(ahsa[ahsb]).ToArray());
                    return Next(W(0.3f), 6);
                }
                Report();
                ahru++;
                return NextItem();
            }

            private void Report()
            {
                Line($"  {ahrv.Item1}: primary {ahrw:0.0}, alternate {((ahrx >= 0f) ? ahrx.ToString("0.0") : "-")}, throw {ahry[0]:0.0} ({ahrz[0]}), throw with -50% primary-attack cost {ahry[1]:0.0}, with -50% alternate-attack cost {ahry[2]:0.0}");
                // Floor is the larger of the alternate cost and knob × primary. For example,
                // primary 10 with knob 1.5 and no alternate (-1) gives a limit of 15, so the base
                // throw must be at least 14.85.
                float limit = Mathf.Max(ahrx, ahrw * ahrr);
                // Run 0 must also be classified as a projectile, or this check fails whatever the
                // cost.
                gjk(ahrz[0] == "Projectile" && ahry[0] >= limit * 0.99f, $"{ahrv.Item1} throw base {ahry[0]:0.0} >= max(alternate {ahrx:0.0}, {ahrr:0.#} x primary {ahrw:0.0}) = {limit:0.0}", ref ahro);
                gjk(ahrz.All((string x) => x == "Projectile"), ahrv.Item1 + ": all three measured attacks were throws (" + string.Join("/", ahrz) + ")", ref ahro);
                // With the primary-scoped half-cost row, the throw must stay within 0.05 of the
                // base.
                gjk(Mathf.Abs(ahry[1] - ahry[0]) <= 0.05f, $"{ahrv.Item1} throw ignores primary-attack cost rows: {ahry[1]:0.0} vs {ahry[0]:0.0}", ref ahro);
                // The alternate-scoped row must halve the throw. A base of 20 expects 10, with a
                // tolerance of max(0.1, 0.4) = 0.4.
                gjk(Mathf.Abs(ahry[2] - ahry[0] * 0.5f) <= Mathf.Max(0.1f, ahry[0] * 0.02f), $"{ahrv.Item1} throw takes alternate-attack cost rows: {ahry[2]:0.0} (expected {ahry[0] * 0.5f:0.0})", ref ahro);
                foreach (ItemDrop.ItemData item in p.GetInventory().GetAllItems().ToList())
                {
                    if (p.IsItemEquiped(item))
                    {
                        p.UnequipItem(item, false);
                    }
                    p.GetInventory().RemoveItem(item);
                }
                // Removes dropped world copies of this prefab, claiming ownership first so the
                // networked destroy is accepted. Copies without a valid ZNetView are left.
                foreach (ItemDrop drop in UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None))
                {
                    if (drop != null && drop.m_itemData?.m_dropPrefab != null && drop.m_itemData.m_dropPrefab.name == ahrv.Item2)
                    {
                        ZNetView component = drop.GetComponent<ZNetView>();
                        if ((bool)component && component.IsValid())
                        {
                            component.ClaimOwnership();
                            ZNetScene.instance.Destroy(drop.gameObject);
                        }
                    }
                }
                ahry = null;
                ahrz = null;
                ahsa = null;
                // Clears the current entry so nothing from this item carries into the next.
                ahrv = default(ValueTuple<string, string, Mod[], bool>);
            }

            object IEnumerator<object>.Current
            {
                [DebuggerHidden]
                get
                {
                    return ahrn;
                }
            }

            [DebuggerHidden]
            void IEnumerator.Reset()
            {
                // Restarting is unsupported; a new instance must be created.
                throw new NotSupportedException();
            }

            object IEnumerator.Current
            {
                [DebuggerHidden]
                get
                {
                    return ahrn;
                }
            }
        }

        /// <summary>
        /// Inventory tooltip-corner test. Static tcOn/tcPointer feed the patched pointer position
        /// while tcOn is set.
        /// </summary>
        private sealed class ckh : IEnumerator<object>, IDisposable, IEnumerator
        {
            private int state;
            private object current;
            public Player p;
            private yh ctx;
            private bool oldCompact;
            private string oldForeign;
            private GameObject chest;
            private Harmony harmony;
            private Container chestContainer;
            /// <summary>
            /// Seconds spent polling for a grid, capped at 4 by the wait helpers.
            /// </summary>
            private float waited;

            [DebuggerHidden]
            public ckh(int state)
            {
                this.state = state;
            }

            [DebuggerHidden]
            void IDisposable.Dispose()
            {
                int num = state;
                // The unsigned cast folds the range test: 3..21 pass, while values below 3 wrap to
                // huge numbers and fail. So Restore runs for -3 and states 3 to 21.
                if (num == -3 || (uint)(num - 3) <= 18u)
                {
                    try
                    {
                    }
                    finally
                    {
                        Restore();
                    }
                }
                ctx = null;
                oldForeign = null;
                chest = null;
                harmony = null;
                chestContainer = null;
                state = -2;
            }

            bool IEnumerator.MoveNext()
            {
                try
                {
                    // On any exception the run is disposed first, so patch, flags and chest are
                    // restored before the exception propagates.
                    return Step();
                }
                catch
                {
                    ((IDisposable)this).Dispose();
                    throw;
                }
            }

            private bool Step()
            {
                switch (state)
                {
                    default:
                        return false;
                    case 0:
                        state = -1;
                        ctx = new yh();
                        ctx.p = p;
                        ErrStart();
                        ctx.bad = 0;
                        Clear(ctx.p);
                        Rows();
                        // God mode stays on through the whole run; it is set here and not turned
                        // off in Restore.
                        ctx.p.SetGodMode(true);
                        return Next(W(0.3f), 1);
                    case 1:
                        state = -1;
                        ctx.inv = ctx.p.GetInventory();
                        // Items that fail to spawn are skipped silently.
                        string[] array = new string[7] { "HelmetBronze", "ArmorBronzeChest", "ArmorBronzeLegs", "CapeDeerHide", "TrinketBronzeHealth", "SwordIron", "ShieldWood" };
                        foreach (string name in array)
                        {
                            ItemDrop.ItemData itemData = GiveRaw(ctx.p, name);
                            if (itemData != null)
                            {
                                ctx.p.EquipItem(itemData);
                            }
                        }
                        return Next(W(0.8f), 2);
                    case 2:
                        state = -1;
                        // Saved before any change, so Restore can put both module settings back.
                        oldCompact = Gear.Module.Compact;
                        oldForeign = Gear.Module.TestForeign;
                        ctx.gui = InventoryGui.instance;
                        chest = null;
                        harmony = new Harmony("pov.selftest.tipcorner");
                        // Postfix on the raw pointer read, so ZInput.pointerPosition can be
                        // steered from tcPointer.
                        harmony.Patch(AccessTools.Method(typeof(ZInput), "Internal_GetPointerPosition"), null, new HarmonyMethod(typeof(SelfTest), "TcPointer"));
                        ctx.shots = 0;
                        // From here on, Dispose runs Restore, because the patch now exists.
                        state = -3;
                        tcPointer = new Vector3(123f, 45f, 0f);
                        tcOn = true;
                        // Confirms the patch is live by reading back a known position, then
                        // switches it off again.
                        ctx.qhi((Vector2)ZInput.pointerPosition == new Vector2(123f, 45f), "the patched pointer value reaches ZInput.pointerPosition");
                        tcOn = false;
                        Gear.Module.Compact = false;
                        ctx.gui.Show((Container)null);
                        waited = 0f;
                        // Polls every 0.2 s until the player grid has elements, for about 20 polls
                        // at most, then continues after 1 s either way.
                        return WaitForPlayerGrid();
                    case 3:
                        state = -3;
                        waited += 0.2f;
                        return WaitForPlayerGrid();
                    case 4:
                        state = -3;
                        ctx.qhj(ctx.gui.m_playerGrid, ctx.inv);
                        return Next(W(1f), 5);
                    case 5:
                        state = -3;
                        return Next(ctx.qhk("equipment window open"), 6);
                    case 6:
                        state = -3;
                        // Toggling Compact between the two captures shows the same inventory in
                        // open and folded form.
                        Gear.Module.Compact = true;
                        return Next(W(1f), 7);
                    case 7:
                        state = -3;
                        return Next(ctx.qhk("equipment window folded"), 8);
                    case 8:
                        state = -3;
                        Gear.Module.Compact = false;
                        return Next(W(0.5f), 9);
                    case 9:
                        state = -3;
                        ctx.gui.Hide();
                        return Next(W(0.5f), 10);
                    case 10:
                        state = -3;
                        // The chest is spawned 2 units in front of the player. Restore destroys
                        // it.
                        chest = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("piece_chest_wood"), ctx.p.transform.position + ctx.p.transform.forward * 2f, Quaternion.identity);
                        return Next(W(0.5f), 11);
                    case 11:
                        state = -3;
                        chestContainer = chest.GetComponent<Container>();
                        ctx.gui.Show(chestContainer);
                        waited = 0f;
                        return WaitForChestGrid();
                    case 12:
                        state = -3;
                        waited += 0.2f;
                        return WaitForChestGrid();
                    case 13:
                        state = -3;
                        // If the chest grid never filled within the wait, the chest checks are
                        // skipped and the run goes straight to the equipment-off step.
                        if (ctx.gui.m_containerGrid == null || ctx.gui.m_containerGrid.m_elements.Count <= 0)
                        {
                            Line("  chest did not open: SKIP");
                            return HideInventory();
                        }
                        ctx.qhj(ctx.gui.m_containerGrid, chestContainer.GetInventory());
                        return Next(W(0.8f), 14);
                    case 14:
                        state = -3;
                        return Next(ctx.qhk("chest open"), 15);
                    case 15:
                        state = -3;
                        return HideInventory();
                    case 16:
                        state = -3;
                        // A non-null TestForeign is set before reopening, for the "equipment
                        // system off" capture.
                        Gear.Module.TestForeign = "tipcorner (test)";
                        return Next(W(1f), 17);
                    case 17:
                        state = -3;
                        ctx.gui.Show((Container)null);
                        return Next(W(1.5f), 18);
                    case 18:
                        state = -3;
                        ctx.qhj(ctx.gui.m_playerGrid, ctx.inv);
                        return Next(W(1f), 19);
                    case 19:
                        state = -3;
                        return Next(ctx.qhk("equipment system off"), 20);
                    case 20:
                        {
                            state = -3;
                            // The corner shot runs only when no earlier step recorded shots.
                            if (ctx.shots != 0)
                            {
                                return Finish();
                            }
                            // Picks the first visible element whose tooltip has text. With none,
                            // the run finishes without the corner shot.
                            InventoryElement inventoryElement = ctx.gui.m_playerGrid.m_elements.FirstOrDefault((InventoryElement e) => (bool)e && e.gameObject.activeInHierarchy && (bool)e.m_tooltip && e.m_tooltip.m_text != "");
                            if (!inventoryElement)
                            {
                                return Finish();
                            }
                            Rect rect = Gear.TooltipBeside.ScreenRect(inventoryElement.transform as RectTransform);
                            // The pointer goes 3 px inside the element's top-right corner. For a
                            // rect with xMax 500 and yMax 300, that is (497, 297).
                            tcPointer = new Vector2(rect.xMax - 3f, rect.yMax - 3f);
                            tcOn = true;
                            inventoryElement.m_tooltip.OnHoverStart(inventoryElement.gameObject);
                            UITooltip.m_tooltip?.SetActive(true);
                            return Next(Shot("tipcorner-top-right", 0.5f), 21);
                        }
                    case 21:
                        state = -3;
                        UITooltip.HideTooltip();
                        tcOn = false;
                        return Finish();
                    case 22:
                        // Finish already ran Restore, and 22 is outside Dispose's range, so
                        // teardown is not repeated.
                        state = -1;
                        Clear(ctx.p);
                        Rows();
                        Line("  tipcorner: " + ((ctx.bad == 0) ? "OK" : (ctx.bad + " problem(s)")));
                        Line("  errors: " + ErrStop());
                        return false;
                }
            }

            private bool Next(object wait, int nextState)
            {
                current = wait;
                state = nextState;
                return true;
            }

            private bool WaitForPlayerGrid()
            {
                // Both waits poll until InventoryGui is visible with a non-empty grid, or until 4
                // s have passed.
                if (waited < 4f && (!InventoryGui.IsVisible() || ctx.gui.m_playerGrid == null || ctx.gui.m_playerGrid.m_elements.Count <= 0))
                {
                    return Next(W(0.2f), 3);
                }
                return Next(W(1f), 4);
            }

            private bool WaitForChestGrid()
            {
                if (waited < 4f && (!InventoryGui.IsVisible() || ctx.gui.m_containerGrid == null || ctx.gui.m_containerGrid.m_elements.Count <= 0))
                {
                    return Next(W(0.2f), 12);
                }
                return Next(W(0.5f), 13);
            }

            private bool HideInventory()
            {
                ctx.gui.Hide();
                return Next(W(0.5f), 16);
            }

            private bool Finish()
            {
                chestContainer = null;
                Restore();
                // Called after Restore, which has already hidden the tooltip and unpatched the
                // pointer.
                ctx.gui.Hide();
                return Next(W(0.5f), 22);
            }

            private void Restore()
            {
                // Leaves the -3/3..21 range, so a later Dispose does not call Restore a second
                // time.
                state = -1;
                tcOn = false;
                UITooltip.HideTooltip();
                harmony.UnpatchSelf();
                Gear.Module.Compact = oldCompact;
                Gear.Module.TestForeign = oldForeign;
                // Networked chests are destroyed through ZNetScene after claiming ownership;
                // otherwise the plain Unity object is destroyed.
                if (chest != null)
                {
                    ZNetView chestView = chest.GetComponent<ZNetView>();
                    if ((bool)chestView && chestView.IsValid())
                    {
                        chestView.ClaimOwnership();
                        ZNetScene.instance.Destroy(chest);
                    }
                    else
                    {
                        UnityEngine.Object.Destroy(chest);
                    }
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

        private sealed partial class cki : IEnumerator<object>, IDisposable, IEnumerator
        {
            /// <summary>
            /// ahsm is the resume state and ahsn the yielded value; the remaining fields hold the
            /// items, grid, patch and loop state the run needs.
            /// </summary>
            private int ahsm;
            private object ahsn;
            public Player p;
            private yi ahso;
            private ItemDrop.ItemData ahsp;
            private ItemDrop.ItemData ahsq;
            private ItemDrop.ItemData ahsr;
            private InventoryGrid ahss;
            private Harmony ahst;
            private float ahsu;
            private ValueTuple<string, ItemDrop.ItemData>[] ahsv;
            private int ahsw;
            private ValueTuple<string, ItemDrop.ItemData> ahsx;
            private int ahsy;

            [DebuggerHidden]
            public cki(int state)
            {
                ahsm = state;
            }

            [DebuggerHidden]
            void IDisposable.Dispose()
            {
                int num = ahsm;
                // Only -3 and states 6 to 9 run ahsz; other states just drop references.
                if (num == -3 || (uint)(num - 6) <= 3u)
                {
                    try
                    {
                    }
                    finally
                    {
                        ahsz();
                    }
                }
                ahso = null;
                ahsp = null;
                ahsq = null;
                ahsr = null;
                ahss = null;
                ahst = null;
                ahsv = null;
                ahsx = default(ValueTuple<string, ItemDrop.ItemData>);
                ahsm = -2;
            }
        }
    }
}
