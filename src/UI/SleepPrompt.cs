/*
 * Shows a yes/no popup that asks whether to sleep or just sit, relabelling the shared popup's
 * buttons while it is open. The old labels are kept both in the button callbacks and in static
 * fields, so either button (through Close) or an outside dismissal (through Drop) restores them
 * and clears the open flag. With no popup instance, sleep runs at once.
 */
using System;

namespace PassiveTree.UI;

public static class SleepPrompt
{
    private static bool open;

    private static UnifiedPopup shownOn;
    private static string keptYes;
    private static string keptNo;

    public static bool Open => open;

    public static void Ask(Action sleep, Action sit)
    {
        // Refuses to stack a second prompt over one that is already open or over any visible
        // popup.
        if (open || UnifiedPopup.IsVisible())
            return;
        var popup = UnifiedPopup.instance;
        if (popup == null)
        {
            sleep?.Invoke();
            return;
        }

        open = true;
        var wasYes = popup.yesText;
        var wasNo = popup.noText;
        shownOn = popup;
        keptYes = wasYes;
        keptNo = wasNo;
        popup.yesText = L.Id("ui.sleep-prompt.sleep", "Sleep");
        popup.noText = L.Id("ui.sleep-prompt.just-sit", "Just sit");
        UnifiedPopup.Push(new YesNoPopup(L.Id("ui.sleep-prompt.sleep-by-the-fire", "Sleep by the Fire"), L.Id("ui.sleep-prompt.sleep-by-the-fire-until", "Sleep by the fire until morning?"),
            () =>
            {
                Close(popup, wasYes, wasNo);
                sleep?.Invoke();
            }, () =>
            {
                Close(popup, wasYes, wasNo);
                sit?.Invoke();
            }, false, false));
    }

    private static void Close(UnifiedPopup popup, string yes, string no)
    {
        UnifiedPopup.Pop();
        if (popup != null)
        {
            popup.yesText = yes;
            popup.noText = no;
        }
        open = false;
    }

    public static void Drop()
    {
        if (!open)
            return;
        // Pops only if a popup is still showing, since it may already have been dismissed
        // elsewhere.
        if (UnifiedPopup.instance != null && UnifiedPopup.IsVisible())
            UnifiedPopup.Pop();
        if (shownOn != null)
        {
            shownOn.yesText = keptYes;
            shownOn.noText = keptNo;
        }
        open = false;
    }
}
