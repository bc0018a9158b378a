/*
 * A saved build must not be usable while BuildLibrary is closed. The test writes builds.json
 * holding one build code made from current progress, resets BuildLibrary's private static store
 * field through reflection, and opens the builds window from the tree. It checks that each action
 * on that build is disabled and that clicking it changes neither the tree nor the clipboard. The
 * finally block restores the clipboard, the file, the store and the tree window.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using PassiveTree.UI;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

namespace PassiveTree.Tests;

/// <summary>What a pass keeps closed stays closed without one.</summary>
public class AccessTests
{
    /// <summary>
    /// Also searches inactive children, and returns null when no name matches.
    /// </summary>
    static Transform Find(Transform t, string name) =>
        t.GetComponentsInChildren<Transform>(true).FirstOrDefault(c => c.name == name);

    static void Click(Transform t)
    {
        ExecuteEvents.Execute(t.gameObject, new PointerEventData(EventSystem.current), ExecuteEvents.pointerClickHandler);
        Game.Frame();
    }

    // W5 rule: with build codes closed (no pass), a build kept in the list from before is neither
    // shown on the tree (its button or the row's eye) nor copied as a code.
    [Fact]
    public void BuildsWindowActionsDoNothingWhileCodesAreClosed()
    {
        Game.Frame();
        if (!TreeWindow.IsOpen) { Game.Frame(KeyCode.P); Game.Frame(); }
        var tree = TreeWindow.Instance.transform;
        var pr = Progress.Current;
        // The node is allocated only long enough to make the code, so live progress ends up
        // unchanged.
        pr.Allocated.Add("g0_x0");
        string code = BuildCode.Of(pr);
        pr.Allocated.Remove("g0_x0");
        string file = Path.Combine(Application.persistentDataPath, "PathOfSelnotix", "builds.json");
        // Null means no file existed, so cleanup deletes the test file instead of rewriting it.
        string kept = File.Exists(file) ? File.ReadAllText(file) : null;
        var store = typeof(BuildLibrary).GetField("store", BindingFlags.NonPublic | BindingFlags.Static);
        string buffer = GUIUtility.systemCopyBuffer;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, "{\"Builds\": [{\"Name\": \"Kept\", \"Code\": \"" + code + "\"}]}");
            store.SetValue(null, null);
            Assert.False(BuildLibrary.Open);
            Click(Find(tree, "BuildsManager"));
            var win = Find(tree, "BuildsWindow");
            Click(Find(win, "Build0"));
            foreach (var b in new[] { Find(win, "Btn_Show on tree"), Find(Find(win, "Build0"), "Eye"), Find(win, "Btn_Copy code") })
            {
                // Each button is clicked even though it is disabled, to show the click has no
                // effect.
                Assert.False(b.GetComponent<Button>().interactable);
                Click(b);
            }
            Assert.False(TreeWindow.PhantomShown);
            Assert.Equal(buffer, GUIUtility.systemCopyBuffer);
        }
        finally
        {
            TreeWindow.Instance.ClearPhantom();
            GUIUtility.systemCopyBuffer = buffer;
            BuildsWindow.Hide();
            if (kept != null) File.WriteAllText(file, kept); else File.Delete(file);
            // Nulled again so later tests do not start from this test's build list.
            store.SetValue(null, null);
            if (TreeWindow.IsOpen) { Game.Frame(KeyCode.P); Game.Frame(); }
        }
    }
}
