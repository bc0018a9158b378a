// Stand-in for the host game: EnemyHud, the health plates over creatures.
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;

public class EnemyHud : MonoBehaviour
{
    public class HudData
    {
        public Character m_character;
        public BaseAI m_ai;
        public GameObject m_gui;
        public GameObject m_healthRoot;
        public RectTransform m_level2;
        public RectTransform m_level3;
        public RectTransform m_alerted;
        public RectTransform m_aware;
        public GuiBar m_healthFast;
        public GuiBar m_healthFastFriendly;
        public GuiBar m_healthSlow;
        public TMP_Text m_healthText;
        public GuiBar m_stamina;
        public TextMeshProUGUI m_name;
        public float m_hoverTimer = 99999f;
        public bool m_isMount;
    }

    public static EnemyHud instance;
    public GameObject m_baseHud;
    public GameObject m_baseHudPlayer;
    public Dictionary<Character, HudData> m_huds = new Dictionary<Character, HudData>();

    public void Awake() => instance = this;
    public void UpdateHuds(Player player, Sadle sadle, float dt) { }
    public void ShowHud(Character c, bool isMount) { }
    /// <summary>
    /// Always false here; the game decides by range and visibility whether the plate is shown.
    /// </summary>
    public bool TestShow(Character c, bool isVisible) => false;
    public void RemoveCharacterHud(Character character) => m_huds.Remove(character);
}
