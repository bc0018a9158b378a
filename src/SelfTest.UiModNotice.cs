/*
 * Runs as a coroutine step of the self-test. It closes the tree window, sets a fake foreign owner
 * in Module.TestForeign and resets UiMods, then opens the window and checks the notice at set
 * moments. All waits use real time. The finally block clears the fake owner and closes the window
 * even if the step stops early.
 */
using System.Collections;
using PassiveTree.Compat;
using PassiveTree.Gear;
using PassiveTree.UI;
using UnityEngine;

namespace PassiveTree;

public static partial class SelfTest
{
    /// <summary>
    /// Checks the notice shown when another mod has taken the equipment slots: it appears over the
    /// tree, names that mod, keeps Close locked for the first seconds, and shows only once per launch.
    /// </summary>
    private static IEnumerator UiModNoticeStep()
    {
        var w = TreeWindow.Instance;
        if (w == null) { Ac(false, "no tree window"); yield break; }
        // Starting closed makes the Open below a fresh opening.
        if (TreeWindow.IsOpen) w.Toggle();
        Ac(!UiMods.ShouldWarn(), "nothing installed: no notice (" + string.Join(AgComma, UiMods.Installed()) + ")");

        Module.TestForeign = "ExtraSlots (test)";
        try
        {
            // Resets only after TestForeign is set, so EquipmentTakenBy reports the fake owner.
            UiMods.TestReset();
            Ac(UiMods.EquipmentTakenBy == "ExtraSlots (test)", "equipment taken by: " + UiMods.EquipmentTakenBy);

            w.Open();
            yield return new WaitForSecondsRealtime(1f);
            Ac(w.TestUiModNoticeShown, "notice shown over the tree: " + w.TestUiModNoticeShown);
            var text = w.TestUiModNoticeText ?? "";
            Ac(text.Contains("ExtraSlots (test)") && text.Contains("\n\n"), "text names the mod and says the equipment system is off: " + text);
            var close = w.TestUiModClose;
            Ac(close != null && !close.interactable, "Close locked at 1 s: " + (close == null ? "no button" : close.interactable.ToString()));

            // This wait plus the first 1 s puts the check at 5.5 s, past the 5 s lock.
            yield return new WaitForSecondsRealtime(4.5f);
            Ac(close != null && close.interactable, "Close unlocked after 5 s");
            close?.onClick.Invoke();
            // Waits one frame so the click takes effect before the check.
            yield return null;
            Ac(!w.TestUiModNoticeShown, "Close removes the notice");
            w.Toggle();

            // once per launch: a second opening shows nothing
            yield return new WaitForSecondsRealtime(0.5f);
            // Opens only when closed, since opening again would otherwise shut the window.
            if (!TreeWindow.IsOpen) w.Open();
            yield return new WaitForSecondsRealtime(0.5f);
            Ac(!w.TestUiModNoticeShown, "second opening in the same launch: no notice");
        }
        finally
        {
            Module.TestForeign = null;
            if (TreeWindow.IsOpen) w.Toggle();
        }
    }
}
