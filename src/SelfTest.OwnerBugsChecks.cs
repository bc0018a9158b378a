/*
 * Runs self-test checks against the live player and game world, and reports each result through Ac
 * with a tagged message. The ammo check verifies that stackable items with an implicit are pinned
 * to one fixed value. Arrows stored with different rolls must therefore merge, and older saved
 * stacks must load without implicit data. The lobby altar check plays a hall map run through its
 * boss fight. It confirms the victory is remembered on the character and puts a class altar in the
 * lobby. The remaining helpers support performance probes: Guard counts, lending and restoring
 * other owners' Harmony patches, timing hammer requirement checks, and averaging frame times while
 * a tooltip is rebuilt.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Jotunn.Managers;
using Jotunn.Utils;
using PassiveTree.Encounters;
using PassiveTree.Encounters.HallMaps;
using PassiveTree.Encounters.Halls;
using System.Linq;
using HarmonyLib;
using PassiveTree.UI;
using TMPro;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        /// <summary>
        /// Checks every ObjectDB prefab with a max stack above one that has an implicit. A base
        /// counts as spread if any implicit range has different low and high values, if a row with
        /// Item5 set has differing Item2 and Item3, or if it is rerollable. The check passes only
        /// when more than ten such bases exist and none is spread.
        /// </summary>
        private static void OwnerBugsAmmoImplicit(Player p)
        {
            int bases = 0;
            List<string> spread = new List<string>();
            foreach (GameObject prefab in ObjectDB.instance.m_items)
            {
                ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                if (drop == null || drop.m_itemData.m_shared.m_maxStackSize <= 1) continue;
                // The clone gets its prefab assigned before Implicits is asked about it, because
                // the lookups receive only the item data.
                ItemDrop.ItemData item = drop.m_itemData.Clone();
                item.m_dropPrefab = prefab;
                if (!Implicits.Has(item)) continue;
                bases++;
                foreach (var range in Implicits.Ranges(item))
                {
                    if (range.Value.Item1 != range.Value.Item2) spread.Add(prefab.name + " " + range.Key);
                }
                foreach (var row in Implicits.Rows(item))
                {
                    if (row.Item5 && row.Item2 != row.Item3) spread.Add(prefab.name + " row");
                }
                if (Implicits.Rerollable(item)) spread.Add(prefab.name + " rerollable");
            }
            // The failure message lists at most the first eight spread entries.
            Ac(bases > 10 && spread.Count == 0, string.Format("t2112: {0} stackable bases with an implicit, every one fixed{1}", bases,
                spread.Count > 0 ? "; spread left: " + string.Join(AgComma, spread.Take(8)) : ""));

            GameObject proto = ObjectDB.instance.GetItemPrefab("ArrowWood");
            ItemDrop.ItemData data = proto?.GetComponent<ItemDrop>()?.m_itemData;
            if (data == null)
            {
                Ac(false, "t2112: no ArrowWood");
                return;
            }
            ItemDrop.ItemData fresh = data.Clone();
            fresh.m_dropPrefab = proto;
            // id is the first implicit key of a fresh ArrowWood. A null id is reported as a
            // failure right after the local function.
            string id = Implicits.Ranges(fresh).Keys.FirstOrDefault();

            // Builds an ArrowWood stack of the given size. A roll is written to "pt.implicit" as
            // "id:value", the way a stored roll looks. A null roll removes the key, so the item
            // carries no stored roll.
            ItemDrop.ItemData Arrows(int stack, int? roll)
            {
                ItemDrop.ItemData arrows = data.Clone();
                arrows.m_dropPrefab = proto;
                arrows.m_stack = stack;
                if (arrows.m_customData == null) arrows.m_customData = new Dictionary<string, string>();
                if (roll.HasValue) arrows.m_customData["pt.implicit"] = id + ":" + roll.Value.ToString();
                else arrows.m_customData.Remove("pt.implicit");
                return arrows;
            }

            if (id == null)
            {
                Ac(false, "t2112: ArrowWood has no implicit");
                return;
            }
            // The fixed value must be the rounded-up midpoint of the range the implicit would have
            // on a non-stackable copy. For example, lo 3 and hi 8 give (3 + 8 + 1) / 2 = 6.
            var (lo, hi) = BaseImplicitsRange(id, fresh);
            int fixedValue = Implicits.Ranges(fresh)[id].Item1;
            Ac(fixedValue == (lo + hi + 1) / 2, string.Format("t2112: ArrowWood {0} {1}-{2} is always {3}", id, lo, hi, fixedValue));

            // A single arrow with no stored roll must read exactly the fixed value.
            ItemDrop.ItemData single = Arrows(1, null);
            var firstImplicit = Implicits.Of(single).First();
            Ac(Implicits.Value(single, firstImplicit.Item1) == fixedValue, string.Format("t2112: a fresh arrow rolls {0}", firstImplicit.Item2));

            // Two stacks of 20 carrying the low and the high roll go into a 6x2 inventory. To
            // pass, AddItem must merge them into one stack of 40 that holds no "pt.implicit" entry
            // and still reads the fixed value.
            Inventory pile = new Inventory("ownerbugs-arrows", null, 6, 2);
            pile.AddItem(Arrows(20, lo));
            pile.AddItem(Arrows(20, hi));
            List<ItemDrop.ItemData> piled = pile.GetAllItems();
            Ac(piled.Count == 1 && piled[0].m_stack == 40, string.Format("t2112: arrows rolled {0} and {1} pile into one stack: {2} stack(s), {3} arrows",
                lo, hi, piled.Count, pile.CountItems(data.m_shared.m_name, -1, true)));
            Ac(!piled[0].m_customData.ContainsKey("pt.implicit") && Implicits.Value(piled[0], Implicits.Of(piled[0]).First().Item1) == fixedValue,
                "t2112: the stack stores no implicit and reads the fixed value " + fixedValue.ToString());

            // Both stacks are added straight to the private m_inventory list through AccessTools,
            // which bypasses AddItem. They stay as two stacks at (0,0) and (1,0) with different
            // stored rolls, as an inventory saved earlier would hold them. SetPos(0) rewinds the
            // package after Save so Load reads it from the start.
            ZPackage pkg = new ZPackage();
            Inventory old = new Inventory("ownerbugs-old", null, 6, 2);
            List<ItemDrop.ItemData> raw = AccessTools.FieldRefAccess<Inventory, List<ItemDrop.ItemData>>("m_inventory")(old);
            ItemDrop.ItemData low = Arrows(10, lo);
            low.m_gridPos = new Vector2i(0, 0);
            raw.Add(low);
            ItemDrop.ItemData high = Arrows(10, hi);
            high.m_gridPos = new Vector2i(1, 0);
            raw.Add(high);
            old.Save(pkg);
            pkg.SetPos(0);
            Inventory back = new Inventory("ownerbugs-back", null, 6, 2);
            back.Load(pkg);
            List<ItemDrop.ItemData> loaded = back.GetAllItems();
            // After loading, no stack may keep implicit data. The two stacks must also be the same
            // type and pass StackRules.SameData, which is what lets one merge onto the other.
            Ac(loaded.Count >= 1 && loaded.All(x => !x.m_customData.ContainsKey("pt.implicit")),
                "t2112: loaded old stacks carry no implicit data: " + string.Join(" / ", loaded.Select(x => x.m_customData.TryGetValue("pt.implicit", out string v) ? v : "-")));
            Ac(loaded.Count == 2 && loaded[0].IsSameType(loaded[1]) && StackRules.SameData(loaded[0], loaded[1]),
                string.Format("t2112: the two loaded stacks ({0}) are the same item now (drag one on the other merges them)", loaded.Count));
        }

        /// <summary>
        /// Returns the implicit's range for the item as if it could not stack, or (0, 0) when the
        /// id is not among its ranges. The SharedData is duplicated with MemberwiseClone through
        /// reflection, so setting m_maxStackSize to 1 changes a separate object rather than the one
        /// copy.m_shared pointed to.
        /// </summary>
        private static (int, int) BaseImplicitsRange(string id, ItemDrop.ItemData item)
        {
            ItemDrop.ItemData copy = item.Clone();
            copy.m_dropPrefab = item.m_dropPrefab;
            ItemDrop.ItemData.SharedData shared = (ItemDrop.ItemData.SharedData)typeof(ItemDrop.ItemData.SharedData)
                .GetMethod("MemberwiseClone", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                .Invoke(copy.m_shared, null);
            shared.m_maxStackSize = 1;
            copy.m_shared = shared;
            if (!Implicits.Ranges(copy).TryGetValue(id, out var range)) return (0, 0);
            return range;
        }

        /// <summary>
        /// The player's "pt.halls.altars" value is saved in keptAltars and restored in finally. The
        /// first checks run directly on that key. Without the key, Woke must answer for any gate
        /// exactly when the character has ascension points. The key is then set to an unrelated
        /// gate, so the run's gate starts out as never won.
        /// </summary>
        private static IEnumerator OwnerBugsLobbyAltar(Player p)
        {
            p.m_customData.TryGetValue("pt.halls.altars", out string keptAltars);
            p.m_customData["pt.halls.altars"] = "gate-a";
            Ac(HallMapAltars.Woke(p, "gate-a") && !HallMapAltars.Woke(p, "gate-b"), "t2104: a remembered gate is awake, another is not");
            HallMapAltars.Remember(p, "gate-b");
            Ac(HallMapAltars.Woke(p, "gate-b") && HallMapAltars.Known(p).Count == 2, "t2104: a won gate is remembered on the character");
            p.m_customData.Remove("pt.halls.altars");
            Ac(HallMapAltars.Woke(p, "any") == (HallsPoints.Granted(p) > 0), "t2104: a character from before the memory: any lobby altar if it has ascension points");
            p.m_customData["pt.halls.altars"] = "some-other-gate";

            HallMapRun run = null;
            HallMap map = null;
            try
            {
                // p is reassigned from Player.m_localPlayer after each long wait and again in
                // finally, so later calls act on the current local player. The wait for
                // teleporting is capped at 20 seconds.
                Clear(p);
                p.SetGodMode(true);
                yield return ToArena(p);
                HmPurgeMine(p);
                yield return LivingSteelTryBuild.Run(p, 1, s => { });
                yield return W(2f);
                p = Player.m_localPlayer;
                float t = 0f;
                while (t < 20f && p.IsTeleporting())
                {
                    yield return W(0.25f);
                    t += 0.25f;
                }
                // The HallsGate nearest to the player is removed by destroying its ZDO.
                HallsGate gate = UnityEngine.Object.FindObjectsByType<HallsGate>(FindObjectsSortMode.None)
                    .OrderBy(g => Vector3.Distance(g.transform.position, p.transform.position))
                    .FirstOrDefault();
                if (gate != null) EncounterWorld.Destroy(gate.GetComponent<ZNetView>().GetZDO());

                ClassTrees.Def tree = ClassTrees.Of("asc-forge-master");
                // The map id is added to hmTestMaps before launch. HmLaunch returns a success flag
                // in Item1 and a description in Item2.
                map = HallMapDemo.Make(Encounters.Halls.Theme.Forest, 200, 0, default(Encounters.HallMaps.RoomType?), "");
                hmTestMaps.Add(map.Id);
                var launched = HmLaunch(map, p.GetPlayerID());
                Ac(launched.Item1, "t2104: map launched: " + launched.Item2);
                yield return HmEnterLobby(p, map, x => run = x);
                p = Player.m_localPlayer;
                if (run == null || tree == null)
                {
                    Ac(false, "t2104: no lobby or no Steelskaldr tree");
                    yield break;
                }
                yield return W(1.5f);
                // Before the boss is beaten, this gate must have no altar in its lobby.
                Ac(run.LobbyAltarForTest == null, "t2104: a gate never won: no altar in its lobby");
                yield return Until(() => run.gridBuilt, SweepRadius);
                yield return HmBossToArena(run);
                p = Player.m_localPlayer;

                // While Status is 3, every boss mob is dealt HKill damage each half second, for up
                // to 60 seconds. After that the test expects Status 4.
                t = 0f;
                while (t < 60f && run.Status == 3)
                {
                    foreach (Character mob in run.Mobs(run.Plan.BossIndex))
                    {
                        mob.Damage(HKill(p, mob.transform.position));
                    }
                    yield return W(0.5f);
                    t += 0.5f;
                }
                Ac(run.Status == 4, "t2104: the boss is down");
                yield return W(2f);
                Ac(HallMapAltars.Known(p).Contains(run.GateId), "t2104: the victory wakes this gate's altar for the character (" + run.GateId + ")");

                // The first altar that is not a lobby altar is used, and a class window it opens
                // is closed. points is recorded so later checks can confirm the ascension point
                // total never changes.
                HallMapProp altar = HmProps(run, HmKind.Altar).FirstOrDefault(x => !x.LobbyAltar);
                if (altar != null)
                {
                    altar.Interact(p, false, false);
                    yield return W(2f);
                }
                if (HallsClassWindowOpen())
                {
                    HallsClassWindow.Close();
                    yield return W(0.3f);
                }
                int points = HallsPoints.Granted(p);
                yield return Until(() => run.LobbyAltarForTest != null, 5f);
                HallMapProp lobbyAltar = run.LobbyAltarForTest;
                Ac(lobbyAltar != null && lobbyAltar.LobbyAltar && run.InLobby(lobbyAltar.transform.position), "t2104: the altar now stands in the lobby of these halls");
                if (lobbyAltar == null) yield break;

                // If class nodes are spent, the lobby altar must not open the class window. Every
                // non-start node still among the choices is then toggled off, walking the node
                // list in reverse.
                if (ClassTrees.SpentNow(p) > 0)
                {
                    lobbyAltar.Interact(p, false, false);
                    yield return W(0.5f);
                    Ac(!HallsClassWindowOpen(), "t2104: class nodes taken: the lobby altar offers no class");
                    foreach (ClassTrees.ClassNode node in tree.Nodes.Where(n => !n.Start).Reverse().ToList())
                    {
                        if (ClassTrees.Choices(p, tree).Contains(node.Local)) ClassTrees.Toggle(tree, node);
                    }
                }
                // Forget must leave no chosen class while keeping the same number of granted
                // points.
                ClassTrees.Forget(p);
                yield return W(ArenaFlat);
                Ac(ClassTrees.Chosen(p) == null && HallsPoints.Granted(p) == points, string.Format("t2104: oath broken - no class, {0} ascension points kept", points));
                // The hover text must contain the localized "Choose a class" label. Interacting
                // must open the class window, and TestChoose then takes the class again without
                // changing the point total.
                Ac(lobbyAltar.GetHoverText().Contains(L.Id("enc.hmap.use.altar-class", "Choose a class")), "t2104: the lobby altar's hover offers a class");
                lobbyAltar.Interact(p, false, false);
                yield return W(0.5f);
                Ac(HallsClassWindowOpen(), "t2104: the lobby altar opens the class choice - no new map");
                HallsClassWindow.Instance?.TestChoose("asc-forge-master");
                yield return W(0.5f);
                Ac(ClassTrees.Chosen(p) == "asc-forge-master" && HallsPoints.Granted(p) == points,
                    string.Format("t2104: the class is taken again ({0}), no pair added ({1})", ClassTrees.Chosen(p), HallsPoints.Granted(p)));
            }
            finally
            {
                // Cleanup runs even when the coroutine stops early at a yield break. The altar key
                // is put back or removed, the class save key and "pt.sub.active" are dropped, and
                // the bypass, rows and this test's maps are cleared. HmCleanup runs even when
                // there is no local player.
                p = Player.m_localPlayer;
                if (p != null)
                {
                    if (keptAltars != null) p.m_customData["pt.halls.altars"] = keptAltars;
                    else p.m_customData.Remove("pt.halls.altars");
                    p.m_customData.Remove(ClassTrees.SaveKey("asc-forge-master"));
                    p.m_customData.Remove("pt.sub.active");
                    Subclasses.Bypass.Clear();
                    Clear(p);
                    Rows(Array.Empty<Mod>());
                    HmPurgeMine(p);
                }
                HmCleanup();
            }
        }

        /// <summary>
        /// Returns the count for where if it appears among the entries of Guard.Worst(200), and 0
        /// otherwise.
        /// </summary>
        private static int GuardCount(string where)
        {
            foreach (KeyValuePair<string, int> entry in Guard.Worst(200))
            {
                if (entry.Key == where) return entry.Value;
            }
            return 0;
        }

        /// <summary>
        /// A patch owner counts as ours only when it starts with one of the two prefixes. A null
        /// owner is treated as not ours.
        /// </summary>
        private static bool PfOurs(string owner)
        {
            return owner != null && (owner.StartsWith("prirazo.pathofselnotix") || owner.StartsWith("pov.selftest"));
        }

        /// <summary>The owners of a method's Harmony patches that are not ours.</summary>
        private static string PfForeign(System.Reflection.MethodBase m)
        {
            // Returns "-" when the method has no Harmony patches at all, and AgNone when every
            // owner is ours.
            Patches info = Harmony.GetPatchInfo(m);
            if (info == null) return "-";
            string[] foreign = info.Owners.Where(o => !PfOurs(o)).ToArray();
            return foreign.Length > 0 ? string.Join(", ", foreign) : AgNone;
        }

        /// <summary>
        /// Records one removed foreign patch: the target method, the owner id, the patch type and
        /// the Patch itself, so PfGiveBack can reapply it.
        /// </summary>
        private class PfLent
        {
            public System.Reflection.MethodBase M;
            public string Owner;
            public HarmonyPatchType T;
            public Patch P;
        }

        /// <summary>
        /// Collects the foreign prefixes, postfixes and finalizers, then unpatches each one through
        /// a Harmony instance that uses the owner's id. Transpilers are not collected. An unpatch
        /// failure is logged with Line, and the entry stays in the returned list.
        /// </summary>
        private static List<PfLent> PfLend(System.Reflection.MethodBase m)
        {
            List<PfLent> list = new List<PfLent>();

            void Take(IEnumerable<Patch> patches, HarmonyPatchType type)
            {
                foreach (Patch patch in patches)
                {
                    if (!PfOurs(patch.owner)) list.Add(new PfLent { M = m, Owner = patch.owner, T = type, P = patch });
                }
            }

            Patches info = Harmony.GetPatchInfo(m);
            if (info == null) return list;
            Take(info.Prefixes, HarmonyPatchType.Prefix);
            Take(info.Postfixes, HarmonyPatchType.Postfix);
            Take(info.Finalizers, HarmonyPatchType.Finalizer);
            foreach (PfLent lent in list)
            {
                try
                {
                    new Harmony(lent.Owner).Unpatch(m, lent.P.PatchMethod);
                }
                catch (Exception e)
                {
                    Line("  ! lend " + lent.Owner + ": " + e.Message);
                }
            }
            return list;
        }

        /// <summary>
        /// Reapplies each lent patch under its owner's id with the original priority, before, after
        /// and debug settings, in the slot that matches T. Each entry has its own try, so a failure
        /// is logged and the remaining patches are still restored. This is meant to take the list
        /// that PfLend returned.
        /// </summary>
        private static void PfGiveBack(List<PfLent> list)
        {
            foreach (PfLent lent in list)
            {
                try
                {
                    HarmonyMethod method = new HarmonyMethod(lent.P.PatchMethod, lent.P.priority, lent.P.before, lent.P.after, lent.P.debug);
                    new Harmony(lent.Owner).Patch(lent.M,
                        prefix: lent.T == HarmonyPatchType.Prefix ? method : null,
                        postfix: lent.T == HarmonyPatchType.Postfix ? method : null,
                        finalizer: lent.T == HarmonyPatchType.Finalizer ? method : null);
                }
                catch (Exception e)
                {
                    Line("  ! give back " + lent.Owner + ": " + e.Message);
                }
            }
        }

        /// <summary>
        /// Checks every Piece in the hammer table three times. pieces and can are therefore three
        /// times the per-pass counts, and the returned milliseconds cover all three passes.
        /// </summary>
        private static double PfHammer(Player p, PieceTable hammer, out int pieces, out int can)
        {
            pieces = 0;
            can = 0;
            System.Diagnostics.Stopwatch sw = System.Diagnostics.Stopwatch.StartNew();
            for (int pass = 0; pass < 3; pass++)
            {
                foreach (GameObject obj in hammer.m_pieces)
                {
                    Piece piece = obj != null ? obj.GetComponent<Piece>() : null;
                    if (piece == null) continue;
                    pieces++;
                    if (p.HaveRequirements(piece, Player.RequirementMode.CanBuild)) can++;
                }
            }
            sw.Stop();
            return sw.Elapsed.TotalMilliseconds;
        }

        /// <summary>
        /// Resets the counters and InventoryFrameCache, then runs for the given number of frames.
        /// Each frame invokes createTip on the hovered element, swallowing any exception, yields,
        /// and adds the unscaled frame time.
        /// </summary>
        private static IEnumerator P20Run(string what, InventoryGui g, ItemDrop.ItemData hover, System.Reflection.MethodInfo createTip, int frames)
        {
            p20UpdMs = 0d;
            p20Have = p20Req = p20Tip = 0;
            InventoryFrameCache.RealHave = InventoryFrameCache.RealSetup = InventoryFrameCache.RealTip = InventoryFrameCache.RealItemTip = 0;
            InventoryFrameCache.Forget();
            float total = 0f;
            float worst = 0f;
            int n = 0;
            InventoryElement el = hover != null
                ? g.m_playerGrid.GetElement(hover.m_gridPos.x, hover.m_gridPos.y, Player.m_localPlayer.GetInventory().GetWidth())
                : null;
            for (int i = 0; i < frames; i++)
            {
                if (el != null && createTip != null)
                {
                    try
                    {
                        createTip.Invoke(g.m_playerGrid, new object[] { hover, el.m_tooltip });
                    }
                    catch
                    {
                    }
                }
                yield return null;
                float dt = Time.unscaledDeltaTime;
                total += dt;
                worst = Mathf.Max(worst, dt);
                n++;
            }
            // per is 1 / max(1, n), so zero frames cannot divide by zero. For example, 60 frames
            // totalling 1.2 s report an average of 20.00 ms, and every counter is divided by the
            // same frame count.
            float per = 1f / Mathf.Max(1, n);
            Line("  " + what + ": " + n.ToString() + " frames, frame avg " + (total * per * 1000f).ToString("0.00") + " ms, worst " + (worst * 1000f).ToString("0.0")
                + " ms; in InventoryGui.Update " + (p20UpdMs * per).ToString("0.000") + " ms/frame; per frame HaveRequirements(recipe) " + (p20Have * per).ToString("0.00")
                + ", SetupRequirement " + (p20Req * per).ToString("0.00") + ", GetTooltip " + (p20Tip * per).ToString("0.00")
                + " (real through our cache: have " + InventoryFrameCache.RealHave.ToString() + ", lists " + InventoryFrameCache.RealSetup.ToString()
                + ", recipe text " + InventoryFrameCache.RealTip.ToString() + ", hover tip " + InventoryFrameCache.RealItemTip.ToString() + ")");
        }
    }
}
