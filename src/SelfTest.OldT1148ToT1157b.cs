/*
 * Runs in-game self-tests as enumerator state machines. Each MoveNext performs one stage, puts the
 * value to wait on in Current, and moves the state field to the next case, so the caller must keep
 * calling MoveNext until it returns false. cga checks that hiding one item through the loot filter
 * removes only that item from mob drops and kill rewards. cgc checks chest saving under a foreign
 * owner, the claim rule and one-time world-chest filling; cgd runs a fixed list of single-player
 * take and stack scenarios through one shared context. Each run brackets its work with ErrStart
 * and ErrStop, counts failed checks, prints a summary, and puts back the globals and spawned
 * objects it changed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using PassiveTree.Loot;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        private sealed partial class cga : IEnumerator<object>, IDisposable, IEnumerator
        {
            /// <summary>
            /// Case 0 saves the filter flag and drop-rate setting, spawns the test mob and yields.
            /// Case 1 runs both comparisons, restores everything through afvy and ends the
            /// sequence. Any other state returns false.
            /// </summary>
            bool IEnumerator.MoveNext()
            {
                bool flag;
                // Every normal exit from the switch sets handled to true, so the finally block
                // below only disposes when an exception escapes in the middle of a stage.
                bool handled = false;
                try
                {
                    switch (afvq)
                    {
                        case 0:
                            afvq = -1;
                            afvs.p = p;
                            ErrStart();
                            // Keeps the global NoDrop flag, which both comparisons toggle, so afvy
                            // can put it back afterwards.
                            afvt = LootFilter.NoDrop;
                            afvu = LootSystem.DropRateEntry;
                            // When the drop-rate entry is missing, 1 is stored as the value to
                            // restore and the write below is skipped.
                            afvv = ((afvu?.Value) ?? 1f);
                            // Pins the setting to 1 for the test, so both roll passes run under
                            // the same value whatever the player had configured.
                            if (afvu != null) afvu.Value = 1f;
                            // afvy replays whatever ends up in this list, last entry first, to
                            // undo filter group changes made during the test.
                            afvs.restore = new List<(string, LootFilter.Group)>();
                            // Problem counter; the summary prints OK only while it is still zero.
                            afvw = 0;
                            afvx = null;
                            // State -3 marks that the mob and the changed settings are outstanding
                            // until afvy sets the state back to -1.
                            afvq = -3;
                            // Spawns a Greydwarf 25 units in front of the player; its
                            // CharacterDrop table is the one rolled in case 1.
                            afvx = RaMob("Greydwarf", p.transform.position + p.transform.forward * 25f, 100000f);
                            // The object from W(0.3f) becomes Current, and the next MoveNext
                            // resumes at case 1.
                            afvr = W(0.3f);
                            afvq = 1;
                            flag = true;
                            handled = true;
                            break;

                        case 1:
                            {
                                afvq = -3;
                                ur drops;
                                // This is null when the spawn returned nothing or the mob has no
                                // drop table. That case counts one problem and goes straight on to
                                // the kill-reward comparison.
                                drops.cd = (afvx != null) ? afvx.GetComponent<CharacterDrop>() : null;
                                int num;
                                if (drops.cd == null)
                                {
                                    Line("  ! t1148 no Greydwarf drop table");
                                    num = afvw;
                                    afvw = num + 1;
                                }
                                else
                                {
                                    // The mob gets a last hit attributed to the player before
                                    // either roll pass.
                                    HitData hit = new HitData();
                                    hit.SetAttacker(p);
                                    afvx.m_lastHit = hit;
                                    // The first pass runs with the Disable-drop flag off and gives
                                    // the baseline count per item name.
                                    LootFilter.NoDrop = false;
                                    Dictionary<string, int> withoutFilter = ggx(ref drops);
                                    // Resin is hidden when the baseline contains it; otherwise the
                                    // most frequent item is hidden, so the hidden item is one that
                                    // actually dropped.
                                    string pick = (from kv in withoutFilter
                                                   where kv.Key == "Resin"
                                                   select kv.Key).FirstOrDefault();
                                    if (pick == null)
                                    {
                                        pick = withoutFilter.OrderByDescending(kv => kv.Value).First().Key;
                                    }
                                    string hidden = pick;
                                    // afvs is passed by reference, and its restore list is what
                                    // afvy later replays.
                                    ggv(hidden, ref afvs);
                                    LootFilter.NoDrop = true;
                                    // The second pass runs with the flag on; only the hidden item
                                    // should disappear.
                                    Dictionary<string, int> withFilter = ggx(ref drops);
                                    // The tolerance for each item is max(3, 4·√baseline). A
                                    // baseline of 100 allows 60 to 140, and a baseline of 1 allows
                                    // max(3, 4) = 4, so 0 to 5 pass. A name missing from the
                                    // filtered result fails whatever its baseline.
                                    bool kept = (from kv in withoutFilter
                                                 where kv.Key != hidden
                                                 select kv).All(kv =>
                                    {
                                        int count;
                                        return withFilter.TryGetValue(kv.Key, out count) && Mathf.Abs(count - kv.Value) <= Mathf.Max(3f, 4f * Mathf.Sqrt(kv.Value));
                                    });
                                    // This checks that the key is absent; an entry that is present
                                    // with a count of 0 would still count as not gone.
                                    bool gone = !withFilter.ContainsKey(hidden);
                                    if (!kept || !gone)
                                    {
                                        num = afvw;
                                        afvw = num + 1;
                                    }
                                    // The FAIL marker is appended when either check is false.
                                    Line($"  t1148 vanilla Greydwarf, {3000} drop rolls with seed 1148: without the filter [{ggw(withoutFilter)}]; '{hidden}' hidden + Disable drop [{ggw(withFilter)}] " + $"(expected every other count the same within noise, 4 sigma, {hidden} 0): same {kept}, hidden gone {gone}{((kept & gone) ? "" : "  ! FAIL")}");
                                    LootFilter.NoDrop = false;
                                }

                                // Resets the flag again so the kill-reward pass starts with it off
                                // even when the drop-table branch was skipped and the flag still
                                // holds its saved value.
                                LootFilter.NoDrop = false;
                                (Dictionary<string, int>, Dictionary<string, int>, int) rewardsWithout = ggy(ref afvs);
                                // If nothing was kept there is nothing to hide, and that counts as
                                // one problem.
                                if (rewardsWithout.Item2.Count == 0)
                                {
                                    string str = "  ! t1148 PoV kill rewards: nothing dropped in ";
                                    num = 3000;
                                    Line(str + num.ToString() + " rolls");
                                    num = afvw;
                                    afvw = num + 1;
                                }
                                else
                                {
                                    // Hides the reward that was kept most often.
                                    KeyValuePair<string, int> keyValuePair = rewardsWithout.Item2.OrderByDescending(kv => kv.Value).First();
                                    string hidden = keyValuePair.Key;
                                    ggv(hidden, ref afvs);
                                    LootFilter.NoDrop = true;
                                    (Dictionary<string, int>, Dictionary<string, int>, int) rewardsWith = ggy(ref afvs);
                                    // Unlike the drop-table check, this compares exactly: the
                                    // Item3 totals and every Item1 count must match. Hiding an
                                    // item may change what is kept, but not what is rolled. Names
                                    // that appear only in the filtered run are not examined.
                                    bool rolledSame = rewardsWithout.Item3 == rewardsWith.Item3 && rewardsWithout.Item1.All((KeyValuePair<string, int> kv) =>
                                    {
                                        int count;
                                        return rewardsWith.Item1.TryGetValue(kv.Key, out count) && count == kv.Value;
                                    });
                                    // Every other kept reward must match its unfiltered count
                                    // exactly; there is no noise allowance here.
                                    bool othersSame = (from kv in rewardsWithout.Item2
                                                       where kv.Key != hidden
                                                       select kv).All(delegate (KeyValuePair<string, int> kv)
                                                       {
                                                           int count;
                                                           return rewardsWith.Item2.TryGetValue(kv.Key, out count) && count == kv.Value;
                                                       });
                                    // Passes only when the hidden name is absent as a key in the
                                    // filtered kept set.
                                    bool gone2 = !rewardsWith.Item2.ContainsKey(hidden);
                                    if (!rolledSame || !othersSame || !gone2)
                                    {
                                        num = afvw;
                                        afvw = num + 1;
                                    }
                                    Line($"  t1148 PoV kill rewards, {3000} kills at level 60 with seed 1148: rewards rolled {rewardsWithout.Item3} vs {rewardsWith.Item3}; kept without the filter [{ggw(rewardsWithout.Item2)}]; " + "'" + hidden + "' hidden + Disable drop [" + ggw(rewardsWith.Item2) + "] (expected the same roll, every other count exactly the same, " + hidden + " 0): " + "same roll " + $"{rolledSame}, others same {othersSame}, hidden gone {gone2}" + ((rolledSame && othersSame && gone2) ? "" : "  ! FAIL"));
                                }

                                // Restores before printing, so settings and the mob are cleaned up
                                // even when checks failed.
                                afvy();
                                Line("  t1148 loot filter keeps other drop chances: " + ((afvw == 0) ? "OK" : $"{afvw} problem(s)"));
                                Line("  errors: " + ErrStop());
                                flag = false;
                                handled = true;
                                break;
                            }

                        default:
                            flag = false;
                            handled = true;
                            break;
                    }
                }
                finally
                {
                    // When an exception escapes a stage, handled is still false, so Dispose runs
                    // before the exception propagates to the caller.
                    if (!handled)
                    {
                        ((IDisposable)this).Dispose();
                    }
                }
                return flag;
            }

            object IEnumerator<object>.Current => afvr;

            /// <summary>
            /// Undoes the test's global changes in turn: the NoDrop flag, filter groups, the
            /// drop-rate setting and the spawned mob. It first sets the state to -1, leaving the -3
            /// state.
            /// </summary>
            private void afvy()
            {
                afvq = -1;
                LootFilter.NoDrop = afvt;
                // Replaying from last to first means that when one name was recorded twice, the
                // earliest recorded group is applied last and wins.
                for (int i = afvs.restore.Count - 1; i >= 0; i--)
                {
                    LootFilter.Set(afvs.restore[i].Item1, afvs.restore[i].Item2);
                }
                if (afvu != null) afvu.Value = afvv;
                // Unity's overloaded comparison also treats an already-destroyed mob as null, so
                // only a live mob is removed through ZNetScene.
                if ((UnityEngine.Object)afvx != (UnityEngine.Object)null)
                {
                    ZNetScene.instance.Destroy(afvx.gameObject);
                }
            }

            [DebuggerHidden]
            void IEnumerator.Reset()
            {
                // Rerunning the test needs a new instance.
                throw new NotSupportedException();
            }

            object IEnumerator.Current => afvr;
        }

        /// <summary>
        /// Runs the chest duplication checks in four yielding stages: a wood chest for take, save
        /// and claim checks, then a world chest opened several times.
        /// </summary>
        private sealed class cgc : IEnumerator<object>, IDisposable, IEnumerator
        {
            /// <summary>
            /// 0 means not started, 1 to 4 are the resume points after each yield, -1 means
            /// running, -2 means disposed, and -3 means a stage is running while spawned chests may
            /// exist.
            /// </summary>
            private int state;
            private object current;
            public Player p;
            private uw ctx;
            /// <summary>
            /// Every chest spawned by the test is listed here; DestroyMade removes them.
            /// </summary>
            private List<GameObject> made;
            /// <summary>
            /// Container's Save and Load are looked up by name and invoked directly, so the checks
            /// drive the container's own save and load code.
            /// </summary>
            private MethodInfo save;
            private MethodInfo load;
            private GameObject chest;
            private GameObject worldChest;
            private Container worldContainer;
            /// <summary>
            /// Totals are sums of m_stack, so a stack of 5 counts as 5.
            /// </summary>
            private int itemsBefore;
            private int itemsFirstOpen;

            [DebuggerHidden]
            public cgc(int state)
            {
                this.state = state;
            }

            [DebuggerHidden]
            void IDisposable.Dispose()
            {
                // Only states -3 and 1 to 4 can leave spawned chests behind, so only those run
                // DestroyMade. It runs inside a finally block.
                int num = state;
                if (num == -3 || (num >= 1 && num <= 4))
                {
                    try
                    {
                    }
                    finally
                    {
                        DestroyMade();
                    }
                }
                // Drops the references and marks the instance disposed; a later MoveNext falls to
                // the default case and returns false.
                made = null;
                save = null;
                load = null;
                chest = null;
                worldChest = null;
                worldContainer = null;
                state = -2;
            }

            bool IEnumerator.MoveNext()
            {
                bool flag;
                bool handled = false;
                try
                {
                    switch (state)
                    {
                        default:
                            flag = false;
                            handled = true;
                            break;
                        case 0:
                            {
                                state = -1;
                                ErrStart();
                                ctx.bad = 0;
                                made = new List<GameObject>();
                                save = AccessTools.Method(typeof(Container), "Save", null, null);
                                load = AccessTools.Method(typeof(Container), "Load", null, null);
                                state = -3;
                                // Spawns the wood chest two units along Fw(p) from the player and
                                // adds it to made at once, so cleanup finds it even if a later
                                // step throws.
                                chest = UnityEngine.Object.Instantiate<GameObject>(ZNetScene.instance.GetPrefab("piece_chest_wood"), p.transform.position + Fw(p) * 2f, Quaternion.identity);
                                made.Add(chest);
                                current = W(0.5f);
                                state = 1;
                                flag = true;
                                handled = true;
                                break;
                            }
                        case 1:
                            {
                                state = -3;
                                Container component = chest.GetComponent<Container>();
                                Inventory chestInv = component.GetInventory();
                                Inventory bag = p.GetInventory();
                                // The chest gets 20 Wood and 10 Resin. The Wood is moved to the
                                // bag; the Resin stays for the non-owner save check.
                                chestInv.AddItem("Wood", 20, 1, 0, 0L, "", false, false);
                                chestInv.AddItem("Resin", 10, 1, 0, 0L, "", false, false);
                                // Takes the bag count before the move, so the check can demand
                                // exactly +20.
                                int woodBefore = ghc(bag, "Wood");
                                ItemDrop.ItemData wood = (from i in chestInv.GetAllItems()
                                                          where i.m_dropPrefab != null && i.m_dropPrefab.name == "Wood"
                                                          select i).First();
                                bag.MoveItemToThis(chestInv, wood);
                                // Sets an extra value on the chest's ZDO and forces m_inUse to
                                // false, then invokes Load.
                                component.m_nview.GetZDO().Set("pt.t1157.bump", 1);
                                Traverse.Create(component).Field("m_inUse").SetValue(false);
                                bool reloaded = (bool)load.Invoke(component, null);
                                // Passes when the chest holds no Wood, the bag gained 20, and the
                                // saved record read by ghd also shows 0. That means the take was
                                // already in the record when the chest reloaded.
                                ghb("take from an owned chest, then the chest reloads", ghc(chestInv, "Wood") == 0 && ghc(bag, "Wood") == woodBefore + 20 && ghd(component, "Wood") == 0, $"chest wood {ghc(chestInv, "Wood")}, saved in its record {ghd(component, "Wood")}, bag +{ghc(bag, "Wood") - woodBefore}, reloaded {reloaded} (expected 0, 0, +20)", ref ctx);
                                // Removes the 20 Wood again so the bag returns to what it held
                                // before this check.
                                bag.RemoveItem("$item_wood", 20, -1, true);
                                long sessionID = ZDOMan.GetSessionID();
                                ZDO zdo = component.m_nview.GetZDO();
                                // An owner id 777 above the local session makes the local peer a
                                // non-owner for the next checks.
                                zdo.SetOwner(sessionID + 777L);
                                int resinBefore = ghd(component, "Resin");
                                // Keeps the revision so the check can tell a refused save
                                // (unchanged) from any write to the record.
                                uint dataRevision = zdo.DataRevision;
                                ItemDrop.ItemData resin = (from i in chestInv.GetAllItems()
                                                           where i.m_dropPrefab != null && i.m_dropPrefab.name == "Resin"
                                                           select i).First();
                                chestInv.RemoveItem(resin);
                                save.Invoke(component, null);
                                // Removing the Resin locally must not reach the record: both the
                                // Resin count and DataRevision must stay the same.
                                ghb("Save by a non-owner is refused", ghd(component, "Resin") == resinBefore && zdo.DataRevision == dataRevision, $"resin in the record {resinBefore} -> {ghd(component, "Resin")}, revision {dataRevision} -> {zdo.DataRevision} (expected unchanged)", ref ctx);
                                // The local peer takes ownership back and reloads, which brings
                                // back the Resin that the refused save left in the record.
                                zdo.SetOwner(sessionID);
                                load.Invoke(component, null);
                                // The foreign owner is set again, and the in-use flag is switched
                                // on and off to test MayClaim both ways.
                                zdo.SetOwner(sessionID + 777L);
                                zdo.Set(ZDOVars.s_inUse, 1, false);
                                bool whileOpen = Conveniences.MayClaim(component);
                                zdo.Set(ZDOVars.s_inUse, 0, false);
                                bool whenClosed = Conveniences.MayClaim(component);
                                // Expected result: no claim while the far owner has the chest
                                // open, and a claim allowed once it is closed.
                                ghb("claim rule for a chest owned far away", !whileOpen && whenClosed, $"open by its owner: may claim {whileOpen}; closed, only me near: {whenClosed} (expected False, True)", ref ctx);
                                zdo.SetOwner(sessionID);
                                // The world chest is placed three units ahead and two to the
                                // right, apart from the wood chest.
                                worldChest = UnityEngine.Object.Instantiate<GameObject>(ZNetScene.instance.GetPrefab("TreasureChest_blackforest"), p.transform.position + Fw(p) * 3f + p.transform.right * 2f, Quaternion.identity);
                                made.Add(worldChest);
                                current = W(0.8f);
                                state = 2;
                                flag = true;
                                handled = true;
                                break;
                            }
                        case 2:
                            state = -3;
                            worldContainer = worldChest.GetComponent<Container>();
                            itemsBefore = worldContainer.GetInventory().GetAllItems().Sum(i => i.m_stack);
                            // The first FirstLook call comes after a wait; case 3 then records the
                            // total it produced.
                            WorldChests.FirstLook(worldContainer);
                            current = W(0.2f);
                            state = 3;
                            flag = true;
                            handled = true;
                            break;
                        case 3:
                            {
                                state = -3;
                                itemsFirstOpen = worldContainer.GetInventory().GetAllItems().Sum(i => i.m_stack);
                                // Two more FirstLook calls and one ChestMore call follow. Case 4
                                // expects the total unchanged, so a chest holding 12 items after
                                // its first open must still hold 12.
                                WorldChests.FirstLook(worldContainer);
                                WorldChests.FirstLook(worldContainer);
                                CraftAttributes.ChestMore(worldContainer);
                                current = W(0.2f);
                                state = 4;
                                flag = true;
                                handled = true;
                                break;
                            }
                        case 4:
                            state = -3;
                            int itemsNow = worldContainer.GetInventory().GetAllItems().Sum(i => i.m_stack);
                            ghb("world chest first open fills once", WorldChests.IsWorld(worldContainer) && itemsNow == itemsFirstOpen, $"world {WorldChests.IsWorld(worldContainer)}, items {itemsBefore} -> first open {itemsFirstOpen} -> after 3 more opens {itemsNow} (expected the same after the first)", ref ctx);
                            // The expected count of 1 comes from the single refused save in case
                            // 1.
                            Line("  t1157 refused non-owner saves this run: " + ContainerOwnership.Refused + " (expected 1)");
                            Line("  t1157 not covered here: two real players at one chest (needs two clients); the claim rule above is what serializes them");
                            // References are cleared and the chests destroyed before the summary;
                            // DestroyMade leaves the state at -1.
                            chest = null;
                            worldChest = null;
                            worldContainer = null;
                            DestroyMade();
                            Line("  t1157 chest duplication: " + ((ctx.bad == 0) ? "OK" : $"{ctx.bad} problem(s)"));
                            Line("  errors: " + ErrStop());
                            flag = false;
                            handled = true;
                            break;
                    }
                }
                finally
                {
                    if (!handled)
                    {
                        ((IDisposable)this).Dispose();
                    }
                }
                return flag;
            }

            /// <summary>
            /// Setting the state to -1 first takes the enumerator out of the cleanup states, so a
            /// Dispose after this call does not destroy the chests again. Entries that are null or
            /// already destroyed are skipped.
            /// </summary>
            private void DestroyMade()
            {
                state = -1;
                foreach (GameObject item in made)
                {
                    if ((UnityEngine.Object)item != (UnityEngine.Object)null)
                    {
                        ZNetScene.instance.Destroy(item);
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

        /// <summary>
        /// Runs a fixed list of chest take scenarios, one per MoveNext, all sharing one ctx.
        /// </summary>
        private sealed class cgd : IEnumerator<object>, IDisposable, IEnumerator
        {
            private int state;
            private object current;
            public Player p;
            private uy ctx;

            [DebuggerHidden]
            public cgd(int state)
            {
                this.state = state;
            }

            [DebuggerHidden]
            void IDisposable.Dispose()
            {
                // Spawned objects are not destroyed here; the shown code removes them in case 10.
                ctx = null;
                state = -2;
            }

            bool IEnumerator.MoveNext()
            {
                switch (state)
                {
                    default:
                        return false;
                    case 0:
                        state = -1;
                        // A fresh context per run holds the player, the bag, the reflected Save
                        // and Load methods, the spawned objects and the problem count.
                        ctx = new uy();
                        ctx.p = p;
                        ErrStart();
                        ctx.bad = 0;
                        ctx.made = new List<GameObject>();
                        ctx.save = AccessTools.Method(typeof(Container), "Save", null, null);
                        ctx.load = AccessTools.Method(typeof(Container), "Load", null, null);
                        ctx.bag = ctx.p.GetInventory();
                        // Creates the item that receives old-format affix data below.
                        ctx.stale = ghe("SwordIron", 1, 0);
                        // Writes two rows of ints, strings and floats in order, then stores the
                        // bytes as base64 under the item's affix key. The check expects the
                        // decoder to keep one row and skip the row whose stat is no longer known.
                        using (MemoryStream memoryStream = new MemoryStream())
                        using (BinaryWriter binaryWriter = new BinaryWriter(memoryStream, System.Text.Encoding.UTF8))
                        {
                            binaryWriter.Write(1);
                            binaryWriter.Write(2);
                            binaryWriter.Write("smith.damage");
                            binaryWriter.Write(99999);
                            binaryWriter.Write(0.1f);
                            binaryWriter.Write(0);
                            binaryWriter.Write(0);
                            binaryWriter.Write(0f);
                            binaryWriter.Write(0);
                            binaryWriter.Write(0);
                            binaryWriter.Write(0);
                            binaryWriter.Write("tanner.weight");
                            binaryWriter.Write(725);
                            binaryWriter.Write(-0.1f);
                            binaryWriter.Write(0);
                            binaryWriter.Write(0);
                            binaryWriter.Write(0f);
                            binaryWriter.Write(0);
                            binaryWriter.Write(0);
                            binaryWriter.Write(0);
                            // Flushing before ToArray makes sure the writer's buffered bytes are
                            // in the stream.
                            binaryWriter.Flush();
                            ctx.stale.m_customData["PathOfSelnotix.ItemAffixes.v1"] = Convert.ToBase64String(memoryStream.ToArray());
                        }
                        int decodedRows = ItemAffixCodec.Decode(ctx.stale.m_customData["PathOfSelnotix.ItemAffixes.v1"]).Count;
                        string threw = AgNone;
                        float weight = 0f;
                        // GetWeight must run on this item without throwing; if it does throw, the
                        // exception's type name replaces AgNone in the report.
                        try
                        {
                            weight = ctx.stale.GetWeight(-1);
                        }
                        catch (Exception ex)
                        {
                            threw = ex.GetType().Name;
                        }
                        // Passes with exactly one decoded row and no exception.
                        ctx.qcz("old affix row with a removed stat", decodedRows == 1 && threw == AgNone, $"rows read {decodedRows} of 2 (the unknown one skipped), GetWeight {weight:0.##}, exception {threw} (expected 1, none)");
                        // Each case gives qda a prefab, a label and two methods from ctx. The
                        // object qda returns becomes Current, so the next scenario starts only
                        // after the caller has waited on it.
                        current = ctx.qda("piece_chest_wood", "click take with an old-affix item in the bag", ctx.qdb, ctx.qdc);
                        state = 1;
                        return true;
                    case 1:
                        state = -1;
                        current = ctx.qda("piece_chest_wood", "click take of the old-affix item itself", ctx.qdd, ctx.qde);
                        state = 2;
                        return true;
                    case 2:
                        state = -1;
                        // The world-chest prefab is used in the scenarios that involve world-level
                        // loot.
                        current = ctx.qda("TreasureChest_blackforest", "click take, loot world level 0 onto a bag stack of level 1", ctx.qdf, ctx.qdg);
                        state = 3;
                        return true;
                    case 3:
                        state = -1;
                        current = ctx.qda("piece_chest_wood", "drag onto a same-name stack of another world level", ctx.qdh, ctx.qdi);
                        state = 4;
                        return true;
                    case 4:
                        state = -1;
                        current = ctx.qda("piece_chest_wood", "drag onto a full stack", ctx.qdj, ctx.qdk);
                        state = 5;
                        return true;
                    case 5:
                        state = -1;
                        // The first method here is written inline and adds a 40-stack of Resin,
                        // which the label splits as 7 of 40.
                        current = ctx.qda("piece_chest_wood", "split: 7 of 40 into an empty cell", (Container c, Inventory inv) => inv.AddItem(ghe("Resin", 40, 0)), ctx.qdl);
                        state = 6;
                        return true;
                    case 6:
                        state = -1;
                        current = ctx.qda("TreasureChest_blackforest", "take all, mixed loot", ctx.qdm, ctx.qdn);
                        state = 7;
                        return true;
                    case 7:
                        state = -1;
                        current = ctx.qda("piece_chest_wood", "stack all from the chest into the bag", ctx.qdo, ctx.qdp);
                        state = 8;
                        return true;
                    case 8:
                        state = -1;
                        current = ctx.qda("piece_chest_wood", "nearly full bag, take more than fits", ctx.qdq, ctx.qdr);
                        state = 9;
                        return true;
                    case 9:
                        state = -1;
                        current = ctx.qda("piece_chest_wood", "full bag, take and take all", ctx.qds, ctx.qdt);
                        state = 10;
                        return true;
                    case 10:
                        {
                            state = -1;
                            // Runs once after all ten scenarios and removes every object spawned
                            // during them.
                            foreach (GameObject obj in ctx.made)
                            {
                                if ((UnityEngine.Object)obj != (UnityEngine.Object)null)
                                {
                                    ZNetScene.instance.Destroy(obj);
                                }
                            }
                            Clear(ctx.p);
                            // Iterates over a ToList snapshot so items can be removed during the
                            // loop; the bag ends empty.
                            foreach (ItemDrop.ItemData item in ctx.bag.GetAllItems().ToList())
                            {
                                ctx.bag.RemoveItem(item);
                            }
                            // Prints OK only when no scenario added to ctx.bad.
                            Line("  t1157b single-player chest takes: " + ((ctx.bad == 0) ? "OK" : $"{ctx.bad} problem(s)"));
                            Line("  errors: " + ErrStop());
                            return false;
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

        private sealed partial class cge : IEnumerator<object>, IDisposable, IEnumerator
        {
            /// <summary>
            /// State field: set from the constructor argument, and -2 after Dispose.
            /// </summary>
            private int afwq;
            private object afwr;
            public Player p;
            private uz afws;
            private int afwt;
            private (string, string, Subject, string)[] afwu;
            private int afwv;
            private string afww;
            private string afwx;
            private Subject afwy;
            private float afwz;
            private float afxa;
            private ItemDrop.ItemData afxb;
            private float afxc;
            private float afxd;
            private BossSigils.Line afxe;
            private float afxf;
            private bool afxg;

            [DebuggerHidden]
            public cge(int state)
            {
                // The state passed in selects where the first MoveNext starts.
                afwq = state;
            }

            [DebuggerHidden]
            void IDisposable.Dispose()
            {
                // Releases the context, the tuple array, the strings, the item data and the sigil
                // line, then marks the instance disposed with -2.
                afws = default(SelfTest.uz);
                afwu = null;
                afww = null;
                afwx = null;
                afxb = null;
                afxe = null;
                afwq = -2;
            }
        }
    }
}
