// Stand-in for the host game: KeyHints, the key prompts in the screen's corner.
using UnityEngine;

public class KeyHints : MonoBehaviour
{
    public static KeyHints instance;
    public GameObject m_buildHints;
    public TMPro.TextMeshProUGUI m_cycleSnapKey;
    public GameObject m_inventoryHints;
    public GameObject m_inventoryWithContainerHints;

    public void Awake() => instance = this;
    public void UpdateHints() { }
}
