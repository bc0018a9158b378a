/*
 * Runs one self-test step as a coroutine that checks several behaviours and leaves the character
 * as it found it. It waits for the tree to settle, then checks in turn that two mastery pieces
 * stay unknown until their mastery is held, that a right click carries a jewel to the tree, that
 * the character's own boss record adds to the boss count, and that a socketed unique's node view
 * is rebuilt after the spawn patch runs. Each check works on the live player, `Progress.Current`
 * and the tree window, and puts back what it changed before the next check reads the same state.
 * Every failure goes through `Gap` into the shared `bad` count, and `ErrStart` and `ErrStop`
 * bracket the step so the errors logged in between are reported at the end.
 */
namespace PassiveTree;

using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using PassiveTree.UI;
using UnityEngine;
using Object = UnityEngine.Object;

/// <summary>
/// t1537–t1542 (Bugs1023b): two pieces that open with a mastery, a right click carrying a jewel
/// to the tree, boss counts from the character's own record, and jewel reveals after the next
/// character's spawn.
/// </summary>
public static partial class SelfTest
{
    private static IEnumerator Bugs1023bStep(Player p)
    {
        // Starts error collection here; the matching `ErrStop` on the last line reports what was
        // logged in between.
        ErrStart();
        var bad = 0;
        var prog = Progress.Current;

        // Records a failed check: a true `ok` does nothing, and a false one raises the shared
        // `bad` count and prints `what`, so the message carries the observed values.
        void Gap(bool ok, string what)
        {
            if (ok) return;
            bad++;
            Line("  FAIL " + what);
        }

        // Wait until the tree's node count has stayed the same for four seconds (at most a minute)
        // before the checks.
        var lastCount = -1;
        var quiet = 0f;
        // The first poll always differs from -1, so `quiet` starts at zero, and any change resets
        // it. For example, counts of 10, 12, 12, ... reach four quiet seconds after eight
        // unchanged half-second polls.
        for (var waited = 0f; waited < 60f && quiet < 4f; waited += 0.5f)
        {
            yield return W(0.5f);
            if (Tree.Nodes.Count != lastCount)
            {
                lastCount = Tree.Nodes.Count;
                quiet = 0f;
            }
            else quiet += 0.5f;
        }
        var hammer = GiveRaw(p, "Hammer");
        yield return W(0.2f);

        // t1537: the Vacuum-Box and the Goldlight Gate open with a mastery. Every material and the
        // known recipe are there first, so only the mastery can be in the way, and each is checked
        // with the mastery missing and with it.
        foreach (var name in new[] { "PT_VacuumBox", "PT_GoldlightGate" })
        {
            var prefab = ZNetScene.instance.GetPrefab(name);
            var piece = prefab != null ? prefab.GetComponent<Piece>() : null;
            if (piece == null) { Gap(false, "t1537 " + name + ": no piece"); continue; }
            // Every material is made known first, so the only condition left for the piece is the
            // mastery.
            foreach (var req in piece.m_resources)
                if (req?.m_resItem != null) p.AddKnownItem(req.m_resItem.m_itemData);
            var known = Traverse.Create(p).Field<HashSet<string>>("m_knownRecipes").Value;
            // Takes the recipe out of the known set so that any later appearance must come from
            // `UpdateKnownRecipesList`; `wasKnown` keeps whether it was there for the cleanup
            // below.
            var wasKnown = known.Remove(piece.m_name);
            var wasMaster = MasteryPieces.Granted(piece);
            var wasMade = p.HaveRequirements(piece, Player.RequirementMode.IsKnown);
            // The private `UpdateKnownRecipesList` is invoked through reflection, because a recipe
            // it adds to `known` counts as announced.
            AccessTools.Method(typeof(Player), "UpdateKnownRecipesList").Invoke(p, null);
            var leaked = known.Contains(piece.m_name);
            Gap(!wasMaster && !wasMade && !leaked, "t1537 " + name + " without the mastery, every material known: known " + wasMade + ", added to the known list (announced) " + leaked + " (expected False, False; mastery held " + wasMaster + ")");

            // Registers an always-true check so the same piece can be read again with the mastery
            // held.
            MasteryPieces.Register(name, () => true);
            var becameMade = p.HaveRequirements(piece, Player.RequirementMode.IsKnown);
            AccessTools.Method(typeof(Player), "UpdateKnownRecipesList").Invoke(p, null);
            var becameKnown = known.Contains(piece.m_name);
            Gap(becameMade && becameKnown, "t1537 " + name + " with the mastery: known " + becameMade + ", announced " + becameKnown + " (expected True, True)");
            // Registers the piece again with its usual condition, so the always-true check does
            // not carry into later play.
            if (name == "PT_VacuumBox") MasteryPieces.Register(name, () => VacuumChest.Has);
            else MasteryPieces.Register(name, () => GoldlightGate.Has);
            // Removes the recipe only when the character did not know it before the test, so the
            // known set ends as it started.
            if (!wasKnown) known.Remove(piece.m_name);
        }
        if (hammer != null) p.GetInventory().RemoveItem(hammer);

        // t1540: right clicking a jewel carries it to the tree cursor, unless an earlier handler
        // already took the click. The inventory screen is opened so that the click comes from the
        // player grid.
        PassiveTree.UI.TreeWindow.Ensure();
        var jewelItem = Give(p, Jewels.Bases[0].Id);
        yield return W(ArenaBumpsMax);
        var gui = InventoryGui.instance;
        if (!InventoryGui.IsVisible()) gui.Show(null, 1);
        yield return W(0.8f);
        var takePatch = new Harmony("pov.selftest.bugs1023b");
        // The prefix gets `Priority.First` so that it runs ahead of other prefixes on
        // `OnRightClickItem` and can take the click before them.
        takePatch.Patch(AccessTools.Method(typeof(InventoryGui), "OnRightClickItem"),
            new HarmonyMethod(AccessTools.Method(typeof(SelfTest), "Bugs1023bFirst")) { priority = Priority.First },
            null, null, null);
        try
        {
            // With the click already taken by an earlier handler nothing travels and the tree stays shut.
            bugs1023bTakeClick = true;
            // `OnRightClickItem` is private, so the click is made by invoking it through
            // reflection, with the player grid as its source and slot zero.
            AccessTools.Method(typeof(InventoryGui), "OnRightClickItem").Invoke(gui, new object[] { gui.m_playerGrid, jewelItem, Vector2i.zero });
            yield return W(0.4f);
            // A jewel on the tree cursor or an open tree window counts as the click having
            // travelled.
            var taken = Jewels.Hand.GetAllItems().Count > 0 || PassiveTree.UI.TreeWindow.IsOpen;
            Gap(!taken, "t1540 right click already taken by an earlier handler: jewel on the tree cursor or tree opened " + taken + " (expected False)");

            // With the click free the same click carries the jewel to the tree.
            bugs1023bTakeClick = false;
            AccessTools.Method(typeof(InventoryGui), "OnRightClickItem").Invoke(gui, new object[] { gui.m_playerGrid, jewelItem, Vector2i.zero });
            yield return W(0.6f);
            var travels = Jewels.Hand.GetAllItems().Count > 0 || PassiveTree.UI.TreeWindow.IsOpen;
            Gap(travels, "t1540 plain right click on a jewel: carried to the tree " + travels + " (expected True)");
        }
        finally { takePatch.UnpatchSelf(); bugs1023bTakeClick = false; }
        // Whether the click carried the stone or the jewel is still in the player's bag, the cursor
        // is emptied and the window closed again before the next check reads them.
        Jewels.Drop();
        if (PassiveTree.UI.TreeWindow.IsOpen) PassiveTree.UI.TreeWindow.Instance.Toggle();
        yield return W(0.4f);
        if (jewelItem != null) p.GetInventory().RemoveItem(jewelItem);
        InventoryGui.instance?.Hide();

        // t1541: a boss this world has not defeated counts once it is in the character's own
        // record, and no longer once that record is taken away.
        var zs = ZoneSystem.instance;
        p.m_customData.TryGetValue("pt.bosses", out var own);
        // When there is no record, splitting the empty string gives a set holding one empty entry,
        // which matches no boss key.
        var own0 = new HashSet<string>((own ?? "").Split(','));
        // A boss counts as unknown only when it is neither a defeated global key in this world nor
        // already in the character's record, so adding it must raise the count by exactly one.
        var unknownKey = Dungeons.BossKeysForTest.FirstOrDefault(k => k != null && !zs.GetGlobalKey("defeated_" + k.ToLowerInvariant()) && !own0.Contains(k));
        if (unknownKey == null) Line("  t1541 SKIP: every boss key is set in this world");
        else
        {
            p.m_customData.TryGetValue("pt.bosses", out var record);
            var before = Dungeons.BossesSlain;
            // Appends the key after a comma. For example, the record "a,b" becomes "a,b,key", and
            // a missing or empty record becomes just the key.
            p.m_customData["pt.bosses"] = string.IsNullOrEmpty(record) ? unknownKey : record + "," + unknownKey;
            var withKey = Dungeons.BossesSlain;
            // Removes the entry again when it was absent before, rather than storing an empty
            // value, so the character's data ends unchanged.
            if (record == null) p.m_customData.Remove("pt.bosses");
            else p.m_customData["pt.bosses"] = record;
            var after = Dungeons.BossesSlain;
            Gap(withKey == before + 1 && after == before, "t1541 boss " + unknownKey + " (not in this world): counted " + before + ", with the character's own record " + withKey + ", record taken away (another character) " + after + " (expected " + before + ", " + (before + 1) + ", " + before + ")");
        }

        // Ordering the sockets by id makes the search visit them in the same order on every run.
        var drops = Tree.Nodes.Values.Where(n => n.Size == NodeSize.Socket).OrderBy(n => n.Id).ToList();
        // Each socket in turn takes the Heart until one of them recolours a node; the search stops
        // after the first thirteen sockets.
        string touched = null, origin = null;
        var keepAllocated = false;
        foreach (var socket in drops)
        {
            // Remembers whether the socket was already allocated, so the cleanup removes only an
            // allocation this test added.
            keepAllocated = prog.Allocated.Contains(socket.Id);
            prog.Allocated.Add(socket.Id);
            var heart = Give(p, "PT_Jewel_HeartOfFallenRunes");
            if (heart == null)
            {
                if (!keepAllocated) prog.Allocated.Remove(socket.Id);
                break;
            }
            Rarity.Set(heart, ItemRarity.Unique);
            // The Heart is made unique and its affixes are rolled before it is turned into a gem
            // and taken out of the bag.
            LootAffixes.EnsureRolled(heart, false);
            var gem = Jewels.Gem.Of(heart);
            p.GetInventory().RemoveItem(heart);
            Jewels.Place(p, socket.Id, gem, false);
            JewelReveal.AfterSocketChange();
            // Waits one frame after the reveal update before looking for a node that has a
            // `FallenRunes` source.
            yield return null;
            touched = Tree.Nodes.Keys.FirstOrDefault(id => FallenRunes.SourceOf(id) != null);
            if (touched != null)
            {
                origin = socket.Id;
                break;
            }
            // When this socket recolours nothing, the Heart comes out and the reveal runs again,
            // so the next socket starts clean.
            var back = Jewels.TakeOut(p, socket.Id);
            if (back != null) p.GetInventory().RemoveItem(back);
            JewelReveal.AfterSocketChange();
            if (!keepAllocated) prog.Allocated.Remove(socket.Id);
            if (drops.IndexOf(socket) > 12) break;
        }
        if (touched == null) Gap(false, "t1542 no socket where the Heart of the Fallen Runes recolours a node");
        else
        {
            var node = Tree.Nodes[touched];
            var iconBefore = node.Icon;
            if (!PassiveTree.UI.TreeWindow.IsOpen) PassiveTree.UI.TreeWindow.Instance.Toggle();
            yield return W(1f);
            PassiveTree.UI.TreeWindow.Instance.ShowAt(node.Pos, LumShare);
            yield return W(2.5f);
            // `views` is read once and the same dictionary is read again after the spawn and after
            // the reopen; comparing instance ids shows whether a node's view object was replaced.
            var firstViews = Traverse.Create(PassiveTree.UI.TreeWindow.Instance).Field<Dictionary<string, NodeView>>("views").Value;
            firstViews.TryGetValue(touched, out var firstView);
            PassiveTree.UI.TreeWindow.Instance.Toggle();
            yield return W(0.5f);
            // The socket is no longer allocated when the next character's spawn runs; the diagnostics
            // show the node's view right before and right after it.
            prog.Allocated.Remove(origin);
            var onSpawn = AccessTools.Inner(typeof(JewelReveal), "OnSpawn");
            var viewCount = firstViews.Count;
            var target = firstViews.TryGetValue(touched, out var tv) ? tv : null;
            // Calls the `Postfix` of the nested `OnSpawn` type directly with this player, as a
            // character spawn would, while the window is shut.
            AccessTools.Method(onSpawn, "Postfix").Invoke(null, new object[] { p });
            var afterView = firstViews.TryGetValue(touched, out var av) ? av : null;
            Line("    diag: window open " + PassiveTree.UI.TreeWindow.IsOpen + ", views " + viewCount + ", view before spawn " + (target != null ? target.GetInstanceID().ToString() : AgNone) + " -> right after " + (afterView != null ? afterView.GetInstanceID().ToString() : AgNone) + ", touched left " + FallenRunes.Touched.Count + ", source " + (FallenRunes.SourceOf(touched) ?? "-"));
            var iconAfter = node.Icon;

            // Reopen the tree at the node and read its view again.
            PassiveTree.UI.TreeWindow.Instance.Toggle();
            yield return W(1f);
            PassiveTree.UI.TreeWindow.Instance.ShowAt(node.Pos, LumShare);
            yield return W(2.5f);
            firstViews.TryGetValue(touched, out var finalView);
            Line("    diag: first view " + (firstView != null ? firstView.GetInstanceID().ToString() : AgNone) + ", final view " + (finalView != null ? finalView.GetInstanceID().ToString() : AgNone) + ", final sprite " + (finalView != null && finalView.Bg != null && finalView.Bg.sprite != null ? finalView.Bg.sprite.name : "-"));
            // True only when a view existed both before and right after the spawn and they are
            // different objects, meaning the node was rebuilt rather than left in place.
            var touchedView = target is not null && afterView != null && !ReferenceEquals(target, afterView);
            Gap(FallenRunes.SourceOf(touched) == null && touchedView, "t1542 node " + touched + ": icon " + iconBefore + " -> " + iconAfter + " after the next character's spawn, its view redrawn " + touchedView + " (expected the source gone and True)");
            yield return Shot("bugs1023b-t1542-after", ArenaBumpsMax);
            PassiveTree.UI.TreeWindow.Instance.Toggle();
            yield return W(0.5f);

            // Back to what the character had: the Heart comes out and the socket's allocation is restored.
            prog.Allocated.Add(origin);
            var back2 = Jewels.TakeOut(p, origin);
            if (back2 != null) p.GetInventory().RemoveItem(back2);
            JewelReveal.AfterSocketChange();
            if (!keepAllocated) prog.Allocated.Remove(origin);
            // `AfterChange` runs once after the allocation and socket are back, so the tree
            // reflects the restored progress.
            prog.AfterChange();
        }
        // Prints OK only when no `Gap` call failed; skipped checks do not count as problems.
        Line("  bugs1023b: " + (bad == 0 ? "OK" : bad + " problem(s)"));
        Line("  errors: " + ErrStop());
    }
}
