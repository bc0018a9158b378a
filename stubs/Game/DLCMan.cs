// Stand-in for the host game: DLCMan, which content packs are installed (here all of them).
using UnityEngine;

public class DLCMan : MonoBehaviour
{
    private static DLCMan m_instance;
    public static DLCMan instance => m_instance ?? (m_instance = new GameObject("DLCMan").AddComponent<DLCMan>());

    public bool IsDLCInstalled(string name) => true;
}
