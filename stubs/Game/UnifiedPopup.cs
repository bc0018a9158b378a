// Stand-in for the host game: UnifiedPopup, the shared yes/no and warning popup.
using System.Collections.Generic;
using UnityEngine;

public delegate void PopupButtonCallback();

public abstract class PopupBase
{
    public string headerText = "";
    public string bodyText = "";
}

public class YesNoPopup : PopupBase
{
    public PopupButtonCallback yesCallback;
    public PopupButtonCallback noCallback;

    public YesNoPopup(string header, string text, PopupButtonCallback yesCallback, PopupButtonCallback noCallback, bool localizeText = true, bool showInFront = false)
    {
        headerText = header;
        bodyText = text;
        this.yesCallback = yesCallback;
        this.noCallback = noCallback;
    }
}

public class WarningPopup : PopupBase
{
    public PopupButtonCallback okCallback;

    public WarningPopup(string header, string text, PopupButtonCallback okButtonCallback, bool localizeText = true)
    {
        headerText = header;
        bodyText = text;
        okCallback = okButtonCallback;
    }
}

public class UnifiedPopup : MonoBehaviour
{
    public static UnifiedPopup instance;
    public string yesText = "$menu_yes";
    public string noText = "$menu_no";
    private readonly Stack<PopupBase> m_popups = new Stack<PopupBase>();

    public void Awake() => instance = this;
    public static bool IsVisible() => instance != null && instance.m_popups.Count > 0;
    /// <summary>
    /// Only stacks the popup: nothing is shown and no button callback ever runs here, whereas the
    /// game displays it and calls them on click.
    /// </summary>
    public static void Push(PopupBase popup) => instance?.m_popups.Push(popup);
    public static void Pop() { if (instance != null && instance.m_popups.Count > 0) instance.m_popups.Pop(); }
}
