// Stand-in for the host game: GuiBar, a filled bar (health, stamina, durability).
using UnityEngine;

public class GuiBar : MonoBehaviour
{
    public RectTransform m_bar;
    public float m_maxValue = 1f;
    public float m_value = 1f;
    public Color m_color = Color.white;
    private float m_width;

    public void SetValue(float value) => m_value = value;
    public float GetValue() => m_value;
    public void SetMaxValue(float value) => m_maxValue = value;
    public void SetColor(Color color) => m_color = color;
    public void ResetColor() => m_color = Color.white;
    public void SetWidth(float width) => m_width = width;
}
