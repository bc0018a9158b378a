// Stand-in for the host game: UIInputHandler, mouse events of a UI element handed to callbacks.
using System;
using UnityEngine;
using UnityEngine.EventSystems;

public class UIInputHandler : MonoBehaviour
{
    public Action<UIInputHandler> m_onLeftDown;
    public Action<UIInputHandler> m_onLeftUp;
    public Action<UIInputHandler> m_onLeftClick;
    public Action<UIInputHandler> m_onRightDown;
    public Action<UIInputHandler> m_onRightUp;
    public Action<UIInputHandler> m_onRightClick;
    public Action<UIInputHandler> m_onMiddleDown;
    public Action<UIInputHandler> m_onPointerEnter;
    public Action<UIInputHandler> m_onPointerExit;
}
