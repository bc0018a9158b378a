/*
 * Two coroutine steps of the self-test script act on the live game through the given player. Each
 * one passes mods to Rows, waits with W for the game to pick them up, then records pass or fail
 * through Ac and writes results through Line. Craft1116Step runs five separate checks in a row:
 * the stack limit, the class window tooltip, a craft node's theme, the back barrel's renderers and
 * the oven portions. CraftMaps1106Step applies two node clusters one after the other and checks
 * that each map-drop bonus counts only its own source. Both steps wrap their work in ErrStart and
 * ErrStop, and report the errors caught in between.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using PassiveTree;
using PassiveTree.Encounters.Halls;
using PassiveTree.Loot;
using PassiveTree.UI;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        // craft1116 — the reported problems, stepped through as one script
        static IEnumerator Craft1116Step(Player p)
        {
            ErrStart();
            // The closing summary reads acBad, so it starts at zero to count only this step's
            // failures.
            acBad = 0;
            Clear(p);
            p.SetGodMode(true);
            yield return ToArena(p);
            // The ResourceCells setting is saved and forced on; the finally block puts it back
            // even if a check throws.
            var cells = Plugin.ResourceCells.Value;
            Plugin.ResourceCells.Value = true;
            try
            {
                ResourceCells.Reset();
                Rows();
                yield return W(0.6f);
                ResourceCells.Tick(p);
                // (2345) a stack already in the bag, on its own copy of the SharedData,
                // checked against the limit the tree raises after Tick
                var woodPref = ObjectDB.instance.GetItemPrefab("Wood").GetComponent<ItemDrop>().m_itemData.m_shared;
                // This is read after a Tick with no rows, so gameMax is the limit before the +20%
                // mod.
                var gameMax = woodPref.m_maxStackSize;
                var woodInBag = GiveRaw(p, "Wood");
                // The stack is capped at the game limit, so it is 10 unless the limit is lower.
                woodInBag.m_stack = Mathf.Min(10, gameMax);
                // MemberwiseClone is protected, so it is called through reflection. The bag item
                // gets its own shallow copy of SharedData, and the check below can only pass if
                // Tick binds the item back to the prefab's object.
                woodInBag.m_shared = (ItemDrop.ItemData.SharedData)AccessTools.Method(typeof(object), "MemberwiseClone").Invoke(woodPref, null);
                Rows(new Mod(Stat.WoodCapacityFlat, 0.20f) { Form = Form.Inc });
                yield return W(0.6f);
                ResourceCells.Tick(p);
                var raised = woodPref.m_maxStackSize;
                // Three conditions must hold: the prefab limit rose, the bag item shares the
                // prefab's SharedData object, and that object shows the raised limit.
                Ac(raised > gameMax && woodInBag.m_shared == woodPref && woodInBag.m_shared.m_maxStackSize == raised,
                    string.Format("t2345 wood in the bag takes the raised limit: game {0}, +20% {1}, the bag's stack {2} (bound to the prefab {3})",
                        gameMax, raised, woodInBag.m_shared.m_maxStackSize, woodInBag.m_shared == woodPref));
                // Iterator locals live as fields of the enumerator, so clearing them drops these
                // references before the long steps that follow.
                woodPref = null; woodInBag = null;
            }
            finally
            {
                Rows();
                ResourceCells.Reset();
                Plugin.ResourceCells.Value = cells;
                Clear(p);
            }

            // (2330) the class window's altar node tooltip and its hover targets
            var classes = HallsClassWindow.ClassesForTest;
            // Without class trees the tooltip check is skipped and only logged.
            if (classes.Count == 0)
                Line("  t2330: no class trees in this build");
            else
            {
                HallsClassWindow.Open(_ => { });
                yield return W(0.8f);
                var win = HallsClassWindow.Instance;
                var d = classes[0];
                // The first node with a title over 12 characters is preferred, else the first
                // tier-2 node. If neither exists, the tooltip check is skipped without a log line.
                var node = d.Nodes.FirstOrDefault(n => n.Node.Title.Length > 12) ?? d.Nodes.FirstOrDefault(n => n.Node.Tier == 2);
                if (node != null)
                {
                    win.ShowNodeTip(d, node);
                    yield return W(0.2f);
                    yield return Shot("craft1116-altar-tip", 0.2f);
                    // The tip must name the node and run more than 20 characters past the title,
                    // so a 15-character title needs a tip of at least 36. There must also be at
                    // least one hover target per node.
                    Ac(win.TipTargets >= d.Nodes.Count && win.TipShown.Contains(node.Node.Title) && win.TipShown.Length > node.Node.Title.Length + 20,
                        string.Format("t2330 altar node tooltip: {0} hover targets, «{1}»", win.TipTargets, win.TipShown.Replace("\n", " | ")));
                    // The tip is cleared before the window closes.
                    win.ShowNodeTip(null, null);
                }
                HallsClassWindow.Close();
                win = null; d = null; node = null;
            }

            // This check only runs when the tree loads and holds own713; a null theme prints as
            // AgNone.
            if (CraftTree.Load() && CraftTree.Nodes.ContainsKey("own713"))
                Ac(MasteryBacks.CraftTheme("own713") == "builder", "t2343 «Building cost» outside its area: halo " + (MasteryBacks.CraftTheme("own713") ?? AgNone) + " (builder)");
            else
                Line("  t2343: no own713 in this craft tree");

            // (2340) the barrel on the back — VisEquipment's hiding, by renderer name
            var barrel = MeadJarlBarrel.BuildModelForTest(p.GetComponent<VisEquipment>());
            if (barrel == null)
                Line("  t2340: no barrel model built (no class build or no barrel prefab)");
            else
            {
                var names = barrel.GetComponentsInChildren<MeshRenderer>(true).Select(r => r.name.ToLowerInvariant()).ToList();
                // Names are lowercased first, so "Belt_L" also fails. An empty renderer list fails
                // too.
                Ac(names.Count > 0 && !names.Any(n => n.Contains("belt") || n.Contains("hip") || n.Contains("pelvis") || n.Contains("hook")),
                    "t2340 barrel on the back: " + string.Join(AgComma, names));
                UnityEngine.Object.Destroy(barrel);
            }

            // (2337) a stone oven: the portions taken out, and no cook's stamps on them
            var prefab = ZNetScene.instance.GetPrefab("piece_oven");
            if (prefab == null)
                Line("  t2337: no stone oven prefab");
            else
            {
                var oven = UnityEngine.Object.Instantiate(prefab, p.transform.position + p.transform.right * 2.5f, Quaternion.identity);
                yield return W(0.6f);
                var station = oven.GetComponentInChildren<CookingStation>();
                var food = new List<ItemDrop.ItemData>();
                // The two rounds pass 2 and then 1 to RPC_RemoveDoneItem, for the three taken that
                // the message names.
                for (var k = 0; k < 2; k++)
                {
                    // The stamp is set again before each round.
                    Credit.Stamp(station.m_nview, p, new[] { ("food", 0.66f), ("fooddur", 0.25f), ("fresh", 1f), ("extra", 1f) });
                    // This snapshot of existing drops means only drops spawned by the removal are
                    // collected after the wait.
                    var before = new HashSet<ItemDrop>(UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None));
                    station.SetSlot(0, "Bread", 0f, CookingStation.Status.Done);
                    station.RPC_RemoveDoneItem(0, p.transform.position, k == 0 ? 2 : 1);
                    yield return W(2.5f);
                    foreach (var drop in UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None).Where(x => !before.Contains(x)))
                    {
                        food.Add(drop.m_itemData);
                        // Each drop object is destroyed, but its ItemData stays in the food list
                        // for counting.
                        ZNetScene.instance.Destroy(drop.gameObject);
                    }
                }
                // Bread that went straight into the inventory counts too. The name comes from the
                // drop prefab when there is one, else from the shared name.
                food.AddRange(((Humanoid)p).GetInventory().GetAllItems().Where(i => ItemData.BaseFoodName(i.m_dropPrefab ? i.m_dropPrefab.name : i.m_shared.m_name) == "Bread"));
                var portions = food.Sum(i => ItemData.FoodPortions(i.m_stack));
                // Any custom data on an item counts as a stamp.
                var stamped = food.Where(i => i.m_customData.Count > 0).ToList();
                Ac(portions >= 6 && stamped.Count == 0,
                    string.Format("t2337 stone oven: {0} portions (3 taken, each with a sure extra), without the cook's stamps {1}", portions, stamped.Sum(i => i.m_stack))
                    + (stamped.Count > 0 ? " - e.g. crafter " + stamped[0].m_crafterName + ", data " + string.Join(",", stamped[0].m_customData.Keys) : ""));
                ZNetScene.instance.Destroy(oven);
                Clear(p);
            }
            Line("  craft1116: " + (acBad == 0 ? "OK" : acBad + " problem(s)") + "; errors: " + ErrStop());
        }

        // craftmaps1106 — map drops: a kills cluster and a chests cluster aggregate separately
        static IEnumerator CraftMaps1106Step(Player p)
        {
            ErrStart();
            // A local counter is kept here in place of acBad, and Check raises it alongside Ac.
            var bad = 0;
            if (!CraftTree.Loaded)
                CraftTree.Load();
            var killsSide = new[] { "own2368", "own2369", "own2370", "own2371" };
            var chestsSide = new[] { "own2372", "own2373", "own2374", "own2375" };
            var nodes = CraftTree.SearchNodes;

            void Check(bool ok, string what)
            {
                if (!ok)
                    bad++;
                Ac(ok, what);
            }

            // ModsOf flattens the mods of all the listed nodes into one sequence.
            IEnumerable<Mod> ModsOf(string[] ids) => ids.SelectMany(id => nodes[id].Mods);

            var allNodes = killsSide.Concat(chestsSide).All(nodes.ContainsKey);
            Check(allNodes, "eight nodes stand in the craft tree");
            if (!allNodes)
            {
                Line("  craftmaps1106: " + bad + " problem(s)");
                Line("  errors: " + ErrStop());
                yield break;
            }
            Rows(ModsOf(killsSide).ToArray());
            yield return W(ArenaBumpsMax);
            var s = Progress.Current.Stats;
            var fromKills = LootDrops.ExtraBonus(s, "maps", false);
            var inChests = LootDrops.ExtraBonus(s, "maps", true);
            // The expected 0.11 is 3 x 2% + 5%, compared within 0.001 for float error, while the
            // chest bonus must be exactly zero.
            Check(Mathf.Abs(fromKills - 0.11f) < 0.001f && inChests == 0f,
                string.Format("the kills cluster, whole: {0:P0} from kills (3 x 2% + 5%), {1:P0} from chests", fromKills, inChests));
            // The description of the cluster's last node's first mod is logged for reading.
            Line("    " + StatText.DescribeMod(nodes["own2371"].Mods[0]));
            // The next check expects the kills bonus to be zero, so this call must replace the
            // kills rows rather than add to them.
            Rows(ModsOf(chestsSide).ToArray());
            yield return W(ArenaBumpsMax);
            s = Progress.Current.Stats;
            fromKills = LootDrops.ExtraBonus(s, "maps", false);
            inChests = LootDrops.ExtraBonus(s, "maps", true);
            Check(Mathf.Abs(inChests - 0.11f) < 0.001f && fromKills == 0f,
                string.Format("the chests cluster, whole: {0:P0} from chests, {1:P0} from kills", inChests, fromKills));
            Line("    " + StatText.DescribeMod(nodes["own2375"].Mods[0]));
            // The rows are emptied and given a short wait before the summary.
            Rows();
            yield return W(0.2f);
            Line("  craftmaps1106: " + (bad == 0 ? "OK" : bad + " problem(s)"));
            Line("  errors: " + ErrStop());
        }
    }
}
