// Stand-in for the host game: InventoryElement, one cell of an inventory grid.
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class InventoryElement : MonoBehaviour
{
    public Image m_icon;
    public TMP_Text m_amount;
    public TMP_Text m_quality;
    public Image m_equiped;
    public Image m_queued;
    public Image m_noteleport;
    public Image m_food;
    public Image m_dropFocus;
    public GameObject m_selected;
    public GuiBar m_durability;
    public RectTransform m_touchRect;
    public UITooltip m_tooltip;
    public Button m_button;
    public Color m_touchHighlightColor = Color.white;
    public GameObject m_go;
    public Vector2i m_pos;
    public bool m_used;
    public bool m_enabled = true;

    public Vector2i Position { get; private set; }
    public Color HighlightOriginalColor { get; set; } = Color.white;

    public void Initialize(int x, int y) => Position = new Vector2i(x, y);
}
