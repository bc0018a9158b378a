// Stand-in for the host game: PresentManager, the frame-rate limit.
using UnityEngine;

public class PresentManager : MonoBehaviour
{
    public static int GetLimitedFrameRate(int targetFrameRate) => targetFrameRate;
}
