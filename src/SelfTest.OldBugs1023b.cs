/*
 * Runs a coroutine self-test against the live player and world through several checks in sequence:
 * two mastery-gated pieces, a right click on a jewel that an earlier handler has already taken,
 * the boss-slain count taken from the character's own record, and the redraw of a node recoloured
 * by a socketed jewel after a spawn. Each check reports through Ok, which only increments `bad` on
 * failure. The method borrows shared state (known recipes, piece mastery predicates, allocated
 * nodes, custom data, a Harmony patch) and puts each back after its check, so later checks start
 * from the state the earlier ones found.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using PassiveTree.UI;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        private static IEnumerator Bugs1023b(Player p)
        {
            // Paired with ErrStop at the end, whose result is printed on the final errors line.
            ErrStart();
            var bad = 0;
            void Ok(bool c, string what)
            {
                if (!c) { bad++; }
            }

            var pr = Progress.Current;
            var last = -1;
            var ht = 0f;
            // Polls every 0.5 s until the tree's node count has stayed unchanged for 4 s, capped
            // at 60 s. For example, if the count last changes at 3 s, ht reaches 4 at 7 s and the
            // loop ends.
            for (var el = 0f; el < 60f && ht < 4f; el += 0.5f)
            {
                yield return W(0.5f);
                var cn = Tree.Nodes.Count;
                if (cn != last) { last = cn; ht = 0f; }
                else { ht += 0.5f; }
            }
            // The hammer is taken away again after the piece checks.
            var hammer = GiveRaw(p, "Hammer");
            yield return W(0.2f);

            foreach (var name in new[] { "PT_VacuumBox", "PT_GoldlightGate" })
            {
                var go = ZNetScene.instance.GetPrefab(name);
                var pc = go != null ? go.GetComponent<Piece>() : null;
                if (pc == null) { Ok(false, $"t1537 {name}: no piece"); continue; }
                // Every material is made known, so only the mastery gate decides whether the piece
                // is offered.
                foreach (var rq in pc.m_resources)
                {
                    if (rq?.m_resItem != null) { p.AddKnownItem(rq.m_resItem.m_itemData); }
                }
                // The piece name is dropped from the known set so that UpdateKnownRecipesList has
                // to add it back; wasKnown keeps the earlier state for the restore below.
                var kn = Traverse.Create(p).Field("m_knownRecipes").GetValue<HashSet<string>>();
                var wasKnown = kn.Remove(pc.m_name);

                // If the mastery is already held, the first check fails because the gate cannot be
                // tested closed.
                var heldDup = MasteryPieces.Granted(pc);
                var offered = p.HaveRequirements(pc, Player.RequirementMode.IsKnown);
                AccessTools.Method(typeof(Player), "UpdateKnownRecipesList").Invoke(p, null);
                var withoutKnown = kn.Contains(pc.m_name);
                Ok(!heldDup && !offered && !withoutKnown,
                   $"t1537 {name} without the mastery, every material known: known {offered}, added to the known list (announced) {withoutKnown} (expected False, False; mastery held {heldDup})");

                // Registering a predicate that always returns true forces the mastery open for the
                // second check.
                MasteryPieces.Register(name, () => true);
                var withMastery = p.HaveRequirements(pc, Player.RequirementMode.IsKnown);
                AccessTools.Method(typeof(Player), "UpdateKnownRecipesList").Invoke(p, null);
                var withKnown = kn.Contains(pc.m_name);
                Ok(withMastery && withKnown,
                   $"t1537 {name} with the mastery: known {withMastery}, announced {withKnown} (expected True, True)");

                // Puts back the piece's real predicate.
                if (name == "PT_VacuumBox") { MasteryPieces.Register(name, () => VacuumChest.Has); }
                else { MasteryPieces.Register(name, () => GoldlightGate.Has); }

                // The name stays in the known set only if it was there before the test.
                if (!wasKnown) { kn.Remove(pc.m_name); }
            }
            if (hammer != null) { p.GetInventory().RemoveItem(hammer); }

            TreeWindow.Ensure();

            var leftClick = Give(p, Jewels.Bases[0].Id);
            yield return W(0.3f);
            var gi = InventoryGui.instance;
            if (!InventoryGui.IsVisible()) { gi.Show(null); }
            yield return W(0.8f);

            // The prefix runs at Priority.First, ahead of other prefixes on OnRightClickItem. The
            // two invocations below differ only in bugs1023bTakeClick.
            var pfx = new Harmony("pov.selftest.bugs1023b");
            pfx.Patch(AccessTools.Method(typeof(InventoryGui), "OnRightClickItem"),
                prefix: new HarmonyMethod(AccessTools.Method(typeof(SelfTest), nameof(Bugs1023bFirst))) { priority = Priority.First });
            try
            {
                bugs1023bTakeClick = true;
                AccessTools.Method(typeof(InventoryGui), "OnRightClickItem").Invoke(gi, new object[] { gi.m_playerGrid, leftClick, Vector2i.zero });
                yield return W(0.4f);
                // Either a jewel on the tree cursor or an open tree window counts as the click
                // having been acted on.
                var carried = Jewels.Hand.GetAllItems().Count > 0 || TreeWindow.IsOpen;
                Ok(!carried, $"t1540 right click already taken by an earlier handler: jewel on the tree cursor or tree opened {carried} (expected False)");

                bugs1023bTakeClick = false;
                AccessTools.Method(typeof(InventoryGui), "OnRightClickItem").Invoke(gi, new object[] { gi.m_playerGrid, leftClick, Vector2i.zero });
                yield return W(0.6f);
                var gone = Jewels.Hand.GetAllItems().Count > 0 || TreeWindow.IsOpen;
                Ok(gone, $"t1540 plain right click on a jewel: carried to the tree {gone} (expected True)");
            }
            finally
            {
                // Unpatches and clears the flag even when the coroutine is stopped early, since
                // disposing an iterator runs its finally block.
                pfx.UnpatchSelf();
                bugs1023bTakeClick = false;
            }
            Jewels.Drop();
            if (TreeWindow.IsOpen) { TreeWindow.Instance.Toggle(); }
            yield return W(0.4f);
            if (leftClick != null) { p.GetInventory().RemoveItem(leftClick); }
            InventoryGui.instance?.Hide();

            var zs = ZoneSystem.instance;
            p.m_customData.TryGetValue("pt.bosses", out var slainStart);
            // An absent or empty record splits into a set holding one empty string.
            var fresh = new HashSet<string>((slainStart ?? "").Split(','));
            // Picks a boss key found neither in the character's record nor among the world's
            // global keys, so any count change can only come from the record.
            var unset = Dungeons.BossKeysForTest.FirstOrDefault(k => !fresh.Contains(k) && zs != null && !zs.GetGlobalKey(k));
            if (unset == null)
            {
                Line("  t1541 SKIP: every boss key is set in this world");
            }
            else
            {
                p.m_customData.TryGetValue("pt.bosses", out var otherRecord);
                var bs = Dungeons.BossesSlain;
                // Appends the key to the record, for example "a" becomes "a,k" and an empty record
                // becomes "k".
                p.m_customData["pt.bosses"] = string.IsNullOrEmpty(otherRecord) ? unset : otherRecord + "," + unset;
                var asFresh = Dungeons.BossesSlain;
                // Restores the record exactly: the entry is removed if it did not exist, otherwise
                // the original text is written back.
                if (otherRecord == null) { p.m_customData.Remove("pt.bosses"); }
                else { p.m_customData["pt.bosses"] = otherRecord; }
                var senOw = Dungeons.BossesSlain;
                Ok(asFresh == bs + 1 && senOw == bs,
                   $"t1541 boss {unset} (not in this world): counted {bs}, with the character's own record {asFresh}, record taken away (another character) {senOw} (expected {bs}, {bs + 1}, {bs})");
            }

            // Sorting by Id makes the order of sockets tried repeatable.
            var sockets = Tree.Nodes.Values.Where(n => n.Size == NodeSize.Socket).OrderBy(n => n.Id).ToList();
            string cur = null, first = null;
            var curOwn = false;
            foreach (var node in sockets)
            {
                // The socket is allocated for the trial; curOwn remembers whether it was already
                // allocated so the trial can undo only its own change.
                curOwn = pr.Allocated.Contains(node.Id);
                pr.Allocated.Add(node.Id);
                var heart2 = Give(p, "PT_Jewel_HeartOfFallenRunes");
                // If the jewel cannot be given, the allocation is undone and the search stops.
                if (heart2 == null) { if (!curOwn) { pr.Allocated.Remove(node.Id); } break; }
                Rarity.Set(heart2, ItemRarity.Unique);
                LootAffixes.EnsureRolled(heart2, false);
                var heartGem = Jewels.Gem.Of(heart2);
                p.GetInventory().RemoveItem(heart2);
                Jewels.Place(p, node.Id, heartGem, false);
                JewelReveal.AfterSocketChange();
                // Waits one frame so the reveal can apply before the check.
                yield return null;

                // Looks for any node in the tree that has a Fallen Runes source, not only this
                // socket.
                first = Tree.Nodes.Keys.FirstOrDefault(id => FallenRunes.SourceOf(id) != null);
                if (first != null) { cur = node.Id; break; }
                var tk = Jewels.TakeOut(p, node.Id);
                if (tk != null) { p.GetInventory().RemoveItem(tk); }
                JewelReveal.AfterSocketChange();
                if (!curOwn) { pr.Allocated.Remove(node.Id); }
                // Breaks after index 13, so at most 14 sockets are tried.
                if (sockets.IndexOf(node) > 12) { break; }
            }
            if (first != null)
            {
                var n = Tree.Nodes[first];
                var before = n.Icon;
                if (!TreeWindow.IsOpen) { TreeWindow.Instance.Toggle(); }
                yield return W(1.0f);
                TreeWindow.Instance.ShowAt(n.Pos, LumShare);
                yield return W(2.5f);
                var views = Traverse.Create(TreeWindow.Instance).Field("views").GetValue<Dictionary<string, NodeView>>();
                views.TryGetValue(first, out var v1);
                TreeWindow.Instance.Toggle();
                yield return W(0.5f);
                // Deallocating the socket before calling the spawn postfix leaves the jewel's
                // source unsupported, as for a character without that socket.
                pr.Allocated.Remove(cur);
                // The OnSpawn postfix is invoked directly with the player, and the view is read
                // just before and just after the call.
                var ownBeforeChange = AccessTools.Inner(typeof(JewelReveal), "OnSpawn");
                var before2 = views.Count;
                var cand2a = views.TryGetValue(first, out var c2a) ? c2a : null;
                AccessTools.Method(ownBeforeChange, "Postfix").Invoke(null, new object[] { p });
                var cand2b = views.TryGetValue(first, out var c2b) ? c2b : null;
                Line($"    diag: window open {TreeWindow.IsOpen}, views {before2}, view before spawn {(cand2a != null ? cand2a.GetInstanceID().ToString() : AgNone)} -> right after {(cand2b != null ? cand2b.GetInstanceID().ToString() : AgNone)}, touched left {FallenRunes.Touched.Count}, source {FallenRunes.SourceOf(first) ?? "-"}");
                var after = n.Icon;
                TreeWindow.Instance.Toggle();
                yield return W(1.0f);
                TreeWindow.Instance.ShowAt(n.Pos, LumShare);
                yield return W(2.5f);
                views.TryGetValue(first, out var v2);
                Line($"    diag: first view {(v1 != null ? v1.GetInstanceID().ToString() : AgNone)}, final view {(v2 != null ? v2.GetInstanceID().ToString() : AgNone)}, final sprite {(v2 != null && v2.Bg != null && v2.Bg.sprite != null ? v2.Bg.sprite.name : "-")}");
                // Counts as redrawn only if a view existed before the call and a different
                // instance exists after it.
                var redrawn = !ReferenceEquals(cand2a, null) && cand2b != null && !ReferenceEquals(cand2a, cand2b);
                Ok(FallenRunes.SourceOf(first) == null && redrawn, $"t1542 node {first}: icon {before} -> {after} after the next character's spawn, its view redrawn {redrawn} (expected the source gone and True)");
                yield return Shot("bugs1023b-t1542-after", 0.3f);
                TreeWindow.Instance.Toggle();
                yield return W(0.5f);
            }
            else
            {
                Ok(false, "t1542 no socket where the Heart of the Fallen Runes recolours a node");
            }
            // Allocates the socket again for the take-out, removes the jewel, then undoes the
            // allocation only if the test added it.
            if (cur != null)
            {
                pr.Allocated.Add(cur);
                var tk2 = Jewels.TakeOut(p, cur);
                if (tk2 != null) { p.GetInventory().RemoveItem(tk2); }
                JewelReveal.AfterSocketChange();
                if (!curOwn) { pr.Allocated.Remove(cur); }
                // Called once, after all allocation changes made by the cleanup.
                pr.AfterChange();
            }

            // Reports only the failure count.
            Line("  bugs1023b: " + (bad == 0 ? "OK" : bad + " problem(s)"));
            Line("  errors: " + ErrStop());
        }
    }
}
