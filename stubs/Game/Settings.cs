// Stand-in for the host game: Settings, the settings screen and its stored choices.
using UnityEngine;

public class Settings : MonoBehaviour
{
    public static bool ReduceBackgroundUsage;
}
