// Stand-in for the host game: TerrainComp, the stored terrain changes of one zone.
using UnityEngine;

public class TerrainComp : MonoBehaviour
{
}
