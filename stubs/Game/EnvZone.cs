// Stand-in for the host game: EnvZone, a volume that forces a weather inside it.
using UnityEngine;

public class EnvZone : MonoBehaviour
{
    public string m_environment = "";
    public bool m_force = true;
}
