// Stand-in for the host game: UITooltip, the hover tooltip of a UI element.
using System;
using UnityEngine;
using UnityEngine.EventSystems;

public class UITooltip : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
{
    public static GameObject m_tooltip;
    public static UITooltip m_current;

    public GameObject m_tooltipPrefab;
    public string m_text = "";
    public string m_topic = "";
    public GameObject m_gamepadFocusObject;
    public float m_showTimer;

    public void Set(string topic, string text, RectTransform anchor = null, Vector2 fixedPosition = default)
    {
        m_topic = topic;
        m_text = text;
    }

    public void OnPointerEnter(PointerEventData eventData) => OnHoverStart(eventData != null ? eventData.pointerEnter : gameObject);
    public void OnPointerExit(PointerEventData eventData) { if (m_current == this) HideTooltip(); }
    /// <summary>
    /// Only marks this as current; no tooltip object is made from m_tooltipPrefab, unlike the game,
    /// which creates one to show the text.
    /// </summary>
    public void OnHoverStart(GameObject go) => m_current = this;
    public void LateUpdate() { }
    public void UpdateTextElements() { }

    public static void HideTooltip()
    {
        m_current = null;
        if (m_tooltip != null) UnityEngine.Object.Destroy(m_tooltip);
        m_tooltip = null;
    }
}
