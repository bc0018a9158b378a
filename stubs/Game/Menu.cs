// Stand-in for the host game: Menu, the in-game pause menu.
using UnityEngine;

public class Menu : MonoBehaviour
{
    public static Menu instance;
    public RectTransform m_root;
    public int m_hiddenFrames;
    private bool m_visible;

    public void Awake() => instance = this;
    public void Update() { }

    public static bool IsVisible() => instance != null && instance.m_visible;
    public static bool IsActive() => IsVisible();

    public void Show() => m_visible = true;
    public void Hide() => m_visible = false;
}
