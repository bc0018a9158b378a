// Stand-in for the host game: TextInput, the dialog that asks for a line of text.
using UnityEngine;

public class TextInput : MonoBehaviour
{
    public static TextInput instance;
    public GameObject m_panel;
    private TextReceiver m_queuedSign;

    public void Awake() => instance = this;
    public static bool IsVisible() => instance != null && instance.m_queuedSign != null;
    public void RequestText(TextReceiver sign, string topic, int charLimit) => m_queuedSign = sign;
    public void Hide() => m_queuedSign = null;
}
