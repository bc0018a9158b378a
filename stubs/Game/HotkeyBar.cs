// Stand-in for the host game: HotkeyBar, the row of quick slots 1-8.
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// UpdateIcons here is an empty body, unlike the game, which refreshes each slot's icon from the
/// player's inventory.
/// </summary>
public class HotkeyBar : MonoBehaviour
{
    public class ElementData
    {
        public bool m_used;
        public GameObject m_go;
        public Image m_icon;
        public GuiBar m_durability;
        public TMP_Text m_amount;
        public GameObject m_equiped;
        public GameObject m_queued;
        public GameObject m_selection;
    }

    public GameObject m_elementPrefab;
    public float m_elementSpace = 70f;
    public List<ElementData> m_elements = new List<ElementData>();

    public void UpdateIcons(Player player) { }
}
