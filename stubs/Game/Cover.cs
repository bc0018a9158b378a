// Stand-in for the host game: Cover, how sheltered a point is (here: open sky everywhere).
using UnityEngine;

public static class Cover
{
    public static void GetCoverForPoint(Vector3 startPos, out float coverPercentage, out bool underRoof, float startOffset = 0.5f)
    {
        coverPercentage = 0f;
        underRoof = IsUnderRoof(startPos);
    }

    public static bool IsUnderRoof(Vector3 startPos) => false;
}
