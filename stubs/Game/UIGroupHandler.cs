// Stand-in for the host game: UIGroupHandler, a gamepad-selectable group of a screen.
using UnityEngine;

public class UIGroupHandler : MonoBehaviour
{
    public bool m_active;
    public bool IsActive => m_active;
    public void SetActive(bool active) => m_active = active;
}
