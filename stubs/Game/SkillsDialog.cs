// Stand-in for the host game: SkillsDialog, the window that lists the character's skills.
using System.Collections.Generic;
using TMPro;
using UnityEngine;

public class SkillsDialog : MonoBehaviour
{
    public List<GameObject> m_elements = new List<GameObject>();
    public TMP_Text m_totalSkillText;

    public void Setup(Player player) { }
}
