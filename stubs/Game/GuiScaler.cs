// Stand-in for the host game: GuiScaler, which holds the interface scale the game's canvases use.
using UnityEngine;

public class GuiScaler : MonoBehaviour
{
    public static float m_scale = 1f;

    public static void SetScale(float scale) { m_scale = scale; }
}
