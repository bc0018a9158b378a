// Stand-in for the host game: DamageText, the numbers that float up where damage lands.
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;

/// <summary>
/// Every ShowText overload and AddInworldText is empty here, so no damage numbers ever appear,
/// unlike the game's.
/// </summary>
public class DamageText : MonoBehaviour
{
    public enum TextType { Normal, Resistant, Weak, Immune, Heal, TooHard, Blocked, Bonus }

    public class WorldTextInstance
    {
        public Vector3 m_worldPos;
        public GameObject m_gui;
        public float m_timer;
        public TMP_Text m_textField;
        public float m_duration = 1.5f;
    }

    public static DamageText instance;
    public List<WorldTextInstance> m_worldTexts = new List<WorldTextInstance>();

    public void Awake() => instance = this;
    public void ShowText(HitData.DamageModifier type, Vector3 pos, float dmg, bool player = false) { }
    public void ShowText(TextType type, Vector3 pos, string text, bool player = false) { }
    public void ShowText(TextType type, Vector3 pos, float dmg, bool player = false) { }
    public void AddInworldText(TextType type, Vector3 pos, float distance, string text, bool mySelf) { }
}
