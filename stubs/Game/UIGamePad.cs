// Stand-in for the host game: UIGamePad, a gamepad button bound to a UI element.
using UnityEngine;

public class UIGamePad : MonoBehaviour
{
    public string m_zinputKey = "";
    public GameObject m_hint;

    public bool ButtonPressed() => false;
}
