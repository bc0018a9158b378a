// Stand-in for the host game: Valkyrie, the flight that brings a new character in.
using UnityEngine;

public class Valkyrie : MonoBehaviour
{
    public static Valkyrie m_instance;
}
