/*
 * Runs in-game self-tests as step-by-step enumerators over object: each call to MoveNext runs one
 * step, stores a wait, tween or screenshot object as Current, and records the next step in a state
 * field. The bkc steps run in a fixed order: a wood stack-limit check through ResourceCells, a
 * class-tree node tooltip check, a craft-theme check, a barrel-model check and a two-round
 * stone-oven check. bkd checks map bonuses from two groups of craft nodes, one group active at a
 * time. Fields carry objects between steps, and each check releases its objects before the next
 * one starts. Failed checks are counted and reported at the end, together with the text returned
 * by ErrStop.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using ClassTrees;
using PassiveTree.Loot;
using PassiveTree.Encounters.Halls;
using PassiveTree.Encounters;
using PassiveTree.UI;
using static PassiveTree.T;
using static PassiveTree.T.Ag;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        private sealed partial class bkc : IEnumerator<object>, IDisposable, IEnumerator
        {
            /// <summary>
            /// An exception from any step disposes the enumerator before it is rethrown to the
            /// caller.
            /// </summary>
            bool IEnumerator.MoveNext()
            {
                try
                {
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
                // Each case first sets vtx to a negative marker and sets the next step number only
                // just before it yields vty; any other value, including the -1 and -3 markers,
                // ends the enumeration.
                switch (vtx)
                {
                    case 0:
                        vtx = -1;
                        ErrStart();
                        acBad = 0;
                        Clear(p);
                        p.SetGodMode(true);
                        vty = ToArena(p);
                        vtx = 1;
                        return true;

                    case 1:
                        vtx = -1;
                        // The player's ResourceCells setting is saved in vua so that vul can
                        // restore it once the wood check is over.
                        vua = Plugin.ResourceCells.Value;
                        Plugin.ResourceCells.Value = true;
                        // From here until vul runs, -3 marks the steps in which the ResourceCells
                        // setting has been changed.
                        vtx = -3;
                        // Resetting the cells and clearing all rows lets the next Tick work from
                        // the game's own stack limit, which case 2 reads as its baseline.
                        ResourceCells.Reset();
                        Rows(Array.Empty<Mod>());
                        vty = W(0.6f);
                        vtx = 2;
                        return true;

                    case 2:
                    {
                        vtx = -3;
                        ResourceCells.Tick(p);
                        // vuc is the Wood prefab's shared data, and vud keeps its stack limit
                        // before any bonus.
                        vuc = ObjectDB.instance.GetItemPrefab("Wood").GetComponent<ItemDrop>().m_itemData.m_shared;
                        vud = vuc.m_maxStackSize;
                        vue = GiveRaw(p, "Wood");
                        // Using the minimum keeps the test stack within the limit even when the
                        // game limit is below 10.
                        vue.m_stack = Mathf.Min(10, vud);
                        // A shallow clone unbinds the bag's item from the prefab's SharedData, so
                        // case 3 can see whether Tick binds it back.
                        vue.m_shared = (ItemDrop.ItemData.SharedData)AccessTools.Method(typeof(object), "MemberwiseClone").Invoke(vuc, null);
                        Mod woodCapacity = new Mod(Stat.WoodCapacityFlat, 0.2f, false);
                        // The form is set to Inc after construction, and the report treats the 0.2
                        // value as +20%.
                        woodCapacity.Form = Form.Inc;
                        Rows(new Mod[] { woodCapacity });
                        vty = W(0.6f);
                        vtx = 3;
                        return true;
                    }

                    case 3:
                    {
                        vtx = -3;
                        ResourceCells.Tick(p);
                        int raised = vuc.m_maxStackSize;
                        bool bound = vue.m_shared == vuc;
                        // The check passes only when three things hold: the prefab limit rose
                        // above the baseline, the bag's item points at the prefab's SharedData
                        // object again, and it reports the raised limit. For example, with a
                        // baseline of 50, any raised value above 50 passes, provided the stack
                        // also shows it.
                        bool ok = raised > vud && bound && vue.m_shared.m_maxStackSize == raised;
                        Ac(ok, string.Format("t2345 wood in the bag takes the raised limit: game {0}, +20% {1}, the bag's stack {2} (bound to the prefab {3})",
                            vud, raised, vue.m_shared.m_maxStackSize, bound));
                        vuc = null;
                        vue = null;
                        // vul runs here, before the class-window steps, so the wood bonus and the
                        // changed setting do not leak into the later checks.
                        vul();
                        vub = HallsClassWindow.ClassesForTest;
                        if (vub.Count == 0)
                        {
                            Line("  t2330: no class trees in this build");
                            // With no class trees, the tooltip steps are skipped and this MoveNext
                            // returns whatever the craft-theme, barrel and oven check returns.
                            return CheckThemeBarrelAndOven();
                        }
                        HallsClassWindow.Open(new Action<string>(ei.hvp.mfo));
                        vty = W(0.8f);
                        vtx = 4;
                        return true;
                    }

                    case 4:
                        vtx = -1;
                        vuf = HallsClassWindow.Instance;
                        vug = vub[0];
                        // The second predicate is tried only when no node of the first tree
                        // matches the first one.
                        vuh = vug.Nodes.FirstOrDefault(new Func<ClassNode, bool>(ei.hvp.mfp))
                              ?? vug.Nodes.FirstOrDefault(new Func<ClassNode, bool>(ei.hvp.mfq));
                        if (vuh != null)
                        {
                            vuf.ShowNodeTip(vug, vuh);
                            vty = W(0.2f);
                            vtx = 5;
                            return true;
                        }
                        // When no node is found, the window is closed and the run goes on without
                        // the tooltip check.
                        return CloseClassWindow();

                    case 5:
                        vtx = -1;
                        vty = Shot("craft1116-altar-tip", 0.2f);
                        vtx = 6;
                        return true;

                    case 6:
                    {
                        vtx = -1;
                        // The tooltip must cover at least one hover target per node, and it must
                        // contain the node title plus more than 20 further characters. For a
                        // 10-character title, that means a tip longer than 30 characters.
                        bool ok = vuf.TipTargets >= vug.Nodes.Count
                                  && vuf.TipShown.Contains(vuh.Node.Title)
                                  && vuf.TipShown.Length > vuh.Node.Title.Length + 20;
                        Ac(ok, string.Format("t2330 altar node tooltip: {0} hover targets, «{1}»", vuf.TipTargets, vuf.TipShown.Replace("\n", " | ")));
                        // The tip is hidden before the window closes.
                        vuf.ShowNodeTip(null, null);
                        return CloseClassWindow();
                    }

                    case 7:
                        vtx = -1;
                        vuj = vui.GetComponentInChildren<CookingStation>();
                        vuk = new List<ItemDrop.ItemData>();
                        // vud is reused from here on as the oven round counter.
                        vud = 0;
                        return StartOvenRound();

                    case 8:
                        vtx = -1;
                        // These are the drops that pass the round's ahi filter, which holds the
                        // drops that existed before the round. Their item data is kept, and the
                        // drop objects are destroyed through ZNetScene.
                        foreach (ItemDrop drop in UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None).Where(new Func<ItemDrop, bool>(vtz.qye)))
                        {
                            vuk.Add(drop.m_itemData);
                            ZNetScene.instance.Destroy(drop.gameObject);
                        }
                        vtz = null;
                        vud++;
                        return StartOvenRound();

                    default:
                        return false;
                }
            }

            private bool CloseClassWindow()
            {
                HallsClassWindow.Close();
                vuf = null;
                vug = null;
                vuh = null;
                return CheckThemeBarrelAndOven();
            }

            private bool CheckThemeBarrelAndOven()
            {
                // The theme is checked only when the craft tree loads and holds own713.
                if (CraftTree.Load() && CraftTree.Nodes.ContainsKey("own713"))
                {
                    bool builder = MasteryBacks.CraftTheme("own713") == "builder";
                    Ac(builder, "t2343 «Building cost» outside its area: halo " + (MasteryBacks.CraftTheme("own713") ?? AgNone) + " (builder)");
                }
                else
                {
                    Line("  t2343: no own713 in this craft tree");
                }

                GameObject barrel = MeadJarlBarrel.BuildModelForTest(p.GetComponent<VisEquipment>());
                if (barrel == null)
                {
                    Line("  t2340: no barrel model built (no class build or no barrel prefab)");
                }
                else
                {
                    List<string> materials = barrel.GetComponentsInChildren<MeshRenderer>(true)
                        .Select(new Func<MeshRenderer, string>(ei.hvp.mfr))
                        .ToList();
                    // The barrel passes when it has at least one renderer and none of its material
                    // names matches the mfs predicate.
                    bool ok = materials.Count > 0 && !materials.Any(new Func<string, bool>(ei.hvp.mfs));
                    Ac(ok, "t2340 barrel on the back: " + string.Join(AgComma, materials));
                    UnityEngine.Object.Destroy(barrel);
                }

                GameObject ovenPrefab = ZNetScene.instance.GetPrefab("piece_oven");
                if (ovenPrefab == null)
                {
                    Line("  t2337: no stone oven prefab");
                    return Finish();
                }
                // The oven is spawned 2.5 units to the player's right and given 0.6 seconds before
                // case 7 looks for its CookingStation.
                vui = UnityEngine.Object.Instantiate(ovenPrefab, p.transform.position + p.transform.right * 2.5f, Quaternion.identity);
                vty = W(0.6f);
                vtx = 7;
                return true;
            }

            private bool StartOvenRound()
            {
                // Exactly two rounds run, with vud at 0 and then 1.
                if (vud >= 2)
                    return FinishOven();

                vtz = new ahi();
                // The credit stamp goes onto the oven's network view before the bread is taken, so
                // the taken portions can carry the cook's stamps that FinishOven checks.
                Credit.Stamp(vuj.m_nview, p, new (string, float)[]
                {
                    ("food", 0.66f),
                    ("fooddur", 0.25f),
                    ("fresh", 1f),
                    ("extra", 1f)
                });
                // The snapshot of existing drops lets case 8 keep only the drops that this round
                // produced.
                vtz.before = new HashSet<ItemDrop>(UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None));
                vuj.SetSlot(0, "Bread", 0f, CookingStation.Status.Done, false, 0L);
                // The third argument is 2 in the first round and 1 in the second, three in all,
                // which matches the "3 taken" in the report.
                vuj.RPC_RemoveDoneItem(0L, p.transform.position, vud != 0 ? 1 : 2);
                vty = W(2.5f);
                vtx = 8;
                return true;
            }

            private bool FinishOven()
            {
                // Items that went straight into the inventory are added to the collected drops, so
                // portions are counted wherever they ended up.
                vuk.AddRange(p.GetInventory().GetAllItems().Where(new Func<ItemDrop.ItemData, bool>(ei.hvp.mft)));
                int portions = vuk.Sum(new Func<ItemDrop.ItemData, int>(ei.hvp.mfu));
                List<ItemDrop.ItemData> unstamped = vuk.Where(new Func<ItemDrop.ItemData, bool>(ei.hvp.mfv)).ToList();
                string message = string.Format("t2337 stone oven: {0} portions (3 taken, each with a sure extra), without the cook's stamps {1}",
                    portions, unstamped.Sum(new Func<ItemDrop.ItemData, int>(ei.hvp.mfw)));
                if (unstamped.Count > 0)
                    message += " - e.g. crafter " + unstamped[0].m_crafterName + ", data " + string.Join(",", unstamped[0].m_customData.Keys);
                // The check passes with at least 6 portions and no unstamped item. Three taken
                // portions, each with its sure extra, give 3 + 3 = 6, the lowest count that
                // passes.
                Ac(portions >= 6 && unstamped.Count == 0, message);
                ZNetScene.instance.Destroy(vui);
                // The oven is destroyed, the player is cleared and the oven fields are released
                // before the final report.
                Clear(p);
                vui = null;
                vuj = null;
                vuk = null;
                return Finish();
            }

            private bool Finish()
            {
                // The report returns false, which ends the enumeration.
                Line("  craft1116: " + (acBad != 0 ? acBad + " problem(s)" : "OK") + "; errors: " + ErrStop());
                return false;
            }

            private void vul()
            {
                // vtx is set back to -1, which leaves the -3 window.
                vtx = -1;
                Rows(Array.Empty<Mod>());
                ResourceCells.Reset();
                Plugin.ResourceCells.Value = vua;
                Clear(p);
            }

            /// <summary>
            /// Current holds whatever the last step stored, usually a wait from W or a screenshot
            /// from Shot.
            /// </summary>
            object IEnumerator<object>.Current
            {
                [DebuggerHidden]
                get { return vty; }
            }

            [DebuggerHidden]
            void IEnumerator.Reset()
            {
                // The enumerator cannot be restarted; a rerun needs a new instance.
                throw new NotSupportedException();
            }

            object IEnumerator.Current
            {
                [DebuggerHidden]
                get { return vty; }
            }
        }

        /// <summary>
        /// Runs the map-bonus check in four steps. Kill-node rows come first, then chest-node rows
        /// and finally no rows, and the ExtraBonus for "maps" is compared after each change. The
        /// ahj scope holds the failure count and the node table, and it is shared by all steps.
        /// </summary>
        private sealed class bkd : IEnumerator<object>, IDisposable, IEnumerator
        {
            /// <summary>
            /// 0 starts the run, -1 marks a running or finished step, and -2 marks a disposed
            /// enumerator.
            /// </summary>
            private int state;
            private object current;
            private ahj scope;
            private string[] chestNodes;

            [DebuggerHidden]
            public bkd(int state)
            {
                this.state = state;
            }

            [DebuggerHidden]
            void IDisposable.Dispose()
            {
                scope = null;
                chestNodes = null;
                // Dispose releases the scope and node list and moves to -2, so any later MoveNext
                // falls to the default case and returns false.
                state = -2;
            }

            bool IEnumerator.MoveNext()
            {
                float fromKills, fromChests;
                switch (state)
                {
                    case 0:
                    {
                        state = -1;
                        scope = new ahj();
                        ErrStart();
                        scope.bad = 0;
                        // The craft tree is loaded only when it is not loaded yet.
                        if (!CraftTree.Loaded)
                            CraftTree.Load();
                        string[] killNodes = { "own2368", "own2369", "own2370", "own2371" };
                        chestNodes = new[] { "own2372", "own2373", "own2374", "own2375" };
                        scope.nodes = CraftTree.SearchNodes;
                        bool allNodes = killNodes.Concat(chestNodes).All(new Func<string, bool>(scope.nodes.ContainsKey));
                        scope.qyf(allNodes, "eight nodes stand in the craft tree");
                        // If any of the eight node ids is missing, the run reports and ends at
                        // once, without applying rows.
                        if (!allNodes)
                        {
                            Line("  craftmaps1106: " + scope.bad + " problem(s)");
                            Line("  errors: " + ErrStop());
                            return false;
                        }
                        Rows(scope.qyg(killNodes).ToArray());
                        current = W(0.3f);
                        state = 1;
                        return true;
                    }

                    case 1:
                    {
                        state = -1;
                        StatSet stats = Progress.Current.Stats;
                        fromKills = LootDrops.ExtraBonus(stats, "maps", false);
                        fromChests = LootDrops.ExtraBonus(stats, "maps", true);
                        // 3 × 2% + 5% gives 0.11 from kills. A tolerance of 0.001 absorbs float
                        // rounding, while chests must give exactly 0.
                        scope.qyf(Mathf.Abs(fromKills - 0.11f) < 0.001f && fromChests == 0f,
                            string.Format("the kills cluster, whole: {0:P0} from kills (3 x 2% + 5%), {1:P0} from chests", fromKills, fromChests));
                        Line("    " + StatText.DescribeMod(scope.nodes["own2371"].Mods[0]));
                        // The chest rows take the place of the kill rows, and case 2 expects the
                        // kill bonus to read exactly 0 afterwards.
                        Rows(scope.qyg(chestNodes).ToArray());
                        current = W(0.3f);
                        state = 2;
                        return true;
                    }

                    case 2:
                    {
                        state = -1;
                        StatSet stats = Progress.Current.Stats;
                        fromKills = LootDrops.ExtraBonus(stats, "maps", false);
                        fromChests = LootDrops.ExtraBonus(stats, "maps", true);
                        scope.qyf(Mathf.Abs(fromChests - 0.11f) < 0.001f && fromKills == 0f,
                            string.Format("the chests cluster, whole: {0:P0} from chests, {1:P0} from kills", fromChests, fromKills));
                        Line("    " + StatText.DescribeMod(scope.nodes["own2375"].Mods[0]));
                        // Clearing all rows leaves no map bonus behind once the check is over.
                        Rows(Array.Empty<Mod>());
                        current = W(0.2f);
                        state = 3;
                        return true;
                    }

                    case 3:
                        state = -1;
                        Line("  craftmaps1106: " + (scope.bad == 0 ? "OK" : scope.bad + " problem(s)"));
                        Line("  errors: " + ErrStop());
                        return false;

                    default:
                        return false;
                }
            }

            object IEnumerator<object>.Current
            {
                [DebuggerHidden]
                get { return current; }
            }

            [DebuggerHidden]
            void IEnumerator.Reset()
            {
                throw new NotSupportedException();
            }

            object IEnumerator.Current
            {
                [DebuggerHidden]
                get { return current; }
            }
        }

        private sealed partial class bkf : IEnumerator<object>, IDisposable, IEnumerator
        {
            /// <summary>
            /// vus is the step state: it holds the value given to the constructor, and Dispose sets
            /// it to -2.
            /// </summary>
            private int vus;
            private object vut;
            /// <summary>
            /// p is the only public field, and Dispose leaves it untouched.
            /// </summary>
            public Player p;
            private ahk vuu;
            private GameObject vuv;
            private TMPro.TMP_InputField vuw;
            private RectTransform vux;
            private string vuy;
            private Recipe vuz;
            private RectTransform vva;
            private UnityEngine.UI.ScrollRect vvb;
            private float vvc;
            private float vvd;
            private float vve;
            private float vvf;
            private Recipe vvg;
            private PlayerController vvh;
            private float vvi;
            private bool vvj;
            private object vvk;
            private int vvl;
            private float vvm;
            private float vvn;
            private float vvo;
            private float[] vvp;
            private int vvq;
            private float vvr;
            private Type vvs;
            private MethodInfo vvt;
            private string[] vvu;

            [DebuggerHidden]
            public bkf(int state)
            {
                vus = state;
            }

            [DebuggerHidden]
            void IDisposable.Dispose()
            {
                // Dispose sets every reference field to null except p and vut. The float, int and
                // bool fields keep their values.
                vuu = null;
                vuv = null;
                vuw = null;
                vux = null;
                vuy = null;
                vuz = null;
                vva = null;
                vvb = null;
                vvg = null;
                vvh = null;
                vvk = null;
                vvp = null;
                vvs = null;
                vvt = null;
                vvu = null;
                vus = -2;
            }
        }
    }
}
