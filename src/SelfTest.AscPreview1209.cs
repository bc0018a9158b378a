/*
 * Runs as a coroutine that moves the player to the arena and opens the class window with a
 * callback that records the picked key. It then previews each class tree in turn and checks the
 * panel text, one node's tooltip, that clicks do nothing and that a locked class is refused. The
 * first open class is then confirmed and activated through Subclasses. The active subclass entry
 * and the AnyPath flag are saved first and put back in the finally block, which also closes the
 * window and prints the problem count and ErrStop's result.
 */
using System;
using System.Collections;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree {
    /// <summary>
    /// Self-test of the class preview in the Great Arena. The class window is opened and the
    /// tree of every class is previewed: the panel names the class, its notables and the
    /// binding rule, every node has a tooltip that is the class tree's, and a click on a node
    /// does not take it. A locked class cannot be ascended from its preview; an open class is
    /// chosen through the window and set through the class system.
    /// </summary>
    public static partial class SelfTest {

/// <param name="p">the player under test</param>
        private static System.Collections.IEnumerator AscPreview1209Step(Player p) {
            ErrStart();
            // Reset so the summary line in the finally block counts only this step's failed
            // checks.
            acBad = 0;
            Clear(p);
            p.SetGodMode(true);
            yield return ToArena(p);
            // The previous entry is read before anything changes, so the finally block can write
            // it back or remove the key if there was none.
            string prevActive = p.m_customData.TryGetValue("pt.sub.active",
                out string activeBefore) ? activeBefore : null;
            bool prevAny = Subclasses.AnyPath;
            // Forced on for the whole step; the saved value is restored in the finally block.
            Subclasses.AnyPath = true;
            try {
                string chosen;
                var classes = Encounters.Halls.HallsClassWindow.Classes;
                Line("  classes: " + string.Join(AgComma, classes.Select(d =>
                    d.Key + (Encounters.Halls.HallsClassWindow.Locked(d) ? " (locked)" : ""))));
                // With no classes one failed check is logged and the coroutine ends; yield break
                // still runs the finally block.
                if (classes.Count == 0) { Ac(false, "no class trees in this build"); yield break; }
                // Removed before the window opens, since the click checks below expect
                // ClassTrees.Chosen to be null.
                p.m_customData.Remove("pt.sub.active");
                chosen = null;
                // The callback writes the picked key into chosen, which stays null until a class
                // is confirmed; the locked check and the final ascend check read it.
                Encounters.Halls.HallsClassWindow.Open(key => chosen = key);
                yield return W(0.8f);
                Ac(Encounters.Halls.HallsClassWindow.IsOpen, "the class window opens");
                var window = Encounters.Halls.HallsClassWindow.Instance;
                // The take hint of the normal tree; a preview tooltip must not contain it.
                string none = L.Id("ui.class-tree.take", "LMB - take it. Class nodes cost ascendancy points.");
                foreach (var def in classes) {
                    var sub = Subclasses.Find(def.Key);
                    string shown = sub?.Shown ?? def.Name;
                    bool locked = Encounters.Halls.HallsClassWindow.Locked(def);
                    window.TestSelect(def.Key);
                    yield return W(0.5f);
                    // A tree with 12 nodes must report 12 drawn nodes and be the selected key.
                    Ac(window.Selected == def.Key && window.PreviewNodes == def.Nodes.Count,
                        def.Key + ": forwarded, " + window.PreviewNodes + " of " + def.Nodes.Count + " nodes drawn");
                    string panel = window.PanelShown;
                    // the notables and keystones of this class, which the panel names
                    var notables = def.Nodes.Where(n => !n.Start
                        && (n.Node.Size == NodeSize.Notable || n.Node.Size == NodeSize.Keystone)).ToList();
                    // Every notable or keystone, start nodes excluded, must have its Prefix text
                    // in the panel.
                    int named = notables.Count(n => panel.Contains(n.Node.Title));
                    // Only the first 12 characters of the binding rule are matched, so the panel
                    // may continue the sentence.
                    string binds = L.Id("enc.halls.class-preview-binds", "The choice binds");
                    Ac(panel.Contains(shown) && named == notables.Count
                        && panel.Contains(binds.Substring(0, Mathf.Min(12, binds.Length))),
                        def.Key + ": the panel names the class, " + named + " of " + notables.Count + " notables, the binding rule");
                    if (locked) {
                        Ac(panel.Contains(L.Id("enc.halls.class-preview-look", "You can look at it, but not take it.")),
                            def.Key + ": the panel says a closed class is only looked at");
                    }

                    // one node of this class, a notable with an effect if there is one
                    var node = def.Nodes.FirstOrDefault(n => !n.Start && n.Node.Size == NodeSize.Notable
                        && n.Node.Mods.Count > 0) ?? def.Nodes.FirstOrDefault(n => !n.Start);
                    var view = node == null ? null : window.TestView(def.Key, node.Local);
                    // continue skips the tooltip, click and locked checks for this class.
                    if (view == null) { Ac(false, def.Key + ": no drawn view for a node"); continue; }
                    // Set before the pointer-enter event and cleared after the pointer-exit event.
                    window.TipAnchor = (RectTransform)view.transform;
                    UnityEngine.EventSystems.ExecuteEvents.Execute(view.gameObject,
                        new UnityEngine.EventSystems.PointerEventData(UnityEngine.EventSystems.EventSystem.current),
                        UnityEngine.EventSystems.ExecuteEvents.pointerEnterHandler);
                    yield return W(ArenaBumpsMax);
                    // Rich-text tags are stripped, so "<b>Title</b>" compares as "Title".
                    string tip = System.Text.RegularExpressions.Regex.Replace(window.TipShown, "<[^>]*>", "");
                    string foot = Encounters.Halls.HallsClassWindow.PreviewFoot(def);
                    // A foot of 45 characters is matched by its first 20; a shorter foot must
                    // appear whole.
                    Ac(tip.Contains(node.Node.Title) && tip.Contains(foot.Substring(0, Mathf.Min(20, foot.Length)))
                        && !tip.Contains(none),
                        def.Key + ": the tooltip of «" + node.Node.Title + "» is the class tree's, with the preview foot: «"
                        + tip.Replace("\n", " | ") + "»");
                    yield return Shot("ascpreview-" + def.Key, 0.2f);

                    // a click on a node of the tree does not take it
                    int took = ClassTrees.Choices(p, def).Count;
                    // Both a left and a right click are sent; afterwards the count must be
                    // unchanged, no class chosen and the window still open.
                    UnityEngine.EventSystems.ExecuteEvents.Execute(view.gameObject,
                        new UnityEngine.EventSystems.PointerEventData(UnityEngine.EventSystems.EventSystem.current) { button = UnityEngine.EventSystems.PointerEventData.InputButton.Left },
                        UnityEngine.EventSystems.ExecuteEvents.pointerClickHandler);
                    UnityEngine.EventSystems.ExecuteEvents.Execute(view.gameObject,
                        new UnityEngine.EventSystems.PointerEventData(UnityEngine.EventSystems.EventSystem.current) { button = UnityEngine.EventSystems.PointerEventData.InputButton.Right },
                        UnityEngine.EventSystems.ExecuteEvents.pointerClickHandler);
                    yield return W(0.1f);
                    Ac(ClassTrees.Choices(p, def).Count == took && ClassTrees.Chosen(p) == null
                        && Encounters.Halls.HallsClassWindow.IsOpen,
                        def.Key + ": a click on a node takes nothing (" + took + " -> " + ClassTrees.Choices(p, def).Count + ")");
                    // Pointer exit ends the hover before the next class is selected.
                    UnityEngine.EventSystems.ExecuteEvents.Execute(view.gameObject,
                        new UnityEngine.EventSystems.PointerEventData(UnityEngine.EventSystems.EventSystem.current),
                        UnityEngine.EventSystems.ExecuteEvents.pointerExitHandler);
                    window.TipAnchor = null;

                    if (locked) {
                        // a closed class can only be looked at
                        window.TestChoose(def.Key);
                        yield return W(0.1f);
                        Ac(chosen == null && Encounters.Halls.HallsClassWindow.IsOpen,
                            def.Key + ": a closed class cannot be ascended from its preview");
                    }
                }
                // The first class in list order that is not locked.
                var open = classes.FirstOrDefault(d => !Encounters.Halls.HallsClassWindow.Locked(d));
                if (open == null) {
                    Line("  (no open class to choose here)");
                } else {
                    window.TestSelect(open.Key);
                    yield return W(0.4f);
                    // Confirming must fire the callback with the open key and close the window.
                    window.TestConfirm();
                    yield return W(ArenaBumpsMax);
                    Ac(chosen == open.Key && !Encounters.Halls.HallsClassWindow.IsOpen,
                        "ascend after the preview returns the choice (" + chosen + ")");
                    // Activation must return true and make ClassTrees.Chosen report the confirmed
                    // key; the finally block then puts the saved entry back.
                    Ac(Subclasses.Activate(p, Subclasses.Find(chosen)) && ClassTrees.Chosen(p) == open.Key,
                        "the class is set through the class system: " + ClassTrees.Chosen(p));
                }
            }
            finally {
                Subclasses.AnyPath = prevAny;
                // Restores on the current local player rather than p, and skips the restore if
                // there is none.
                var restoreP = Player.m_localPlayer;
                if (restoreP != null) {
                    if (prevActive != null) restoreP.m_customData["pt.sub.active"] = prevActive;
                    else restoreP.m_customData.Remove("pt.sub.active");
                }
                // Called even when the confirm already closed the window.
                Encounters.Halls.HallsClassWindow.Close();
                // Stats are recomputed after the subclass entry is restored.
                Progress.Current?.RecomputeStats();
                Line("  ascpreview1209: " + (acBad == 0 ? "OK" : acBad + " problem(s)")
                     + "; errors: " + ErrStop());
            }
        }
    }
}
