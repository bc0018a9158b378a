using UnityEngine;

namespace PassiveTree
{
    /// <summary>
    /// The two checks that keep the path altar's placing pass (PathAltar.Place) off: a look that stands
    /// under a roof, and a spot that already holds the placed altar.
    /// </summary>
    internal static class RoofSweep
    {
        internal static bool LooksUnderARoof(GameObject look) =>
            look != null && Cover.IsUnderRoof(look.transform.position);

        // With the altar placed and one already standing on the spot, a move would only shift the
        // placed altar onto itself.
        internal static bool WouldMoveAPlacedAltar(ZoneSystem zs, Vector3 pos, string placedKey)
        {
            if (zs == null || !zs.GetGlobalKey(placedKey)) return false;
            foreach (var a in Object.FindObjectsOfType<PathAltar.Altar>())
                if (Vector3.Distance(a.transform.position, pos) < 1f) return true;
            return false;
        }
    }
}
