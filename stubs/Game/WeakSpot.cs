// Stand-in for the host game: WeakSpot (a weak part of a creature).
using UnityEngine;

public class WeakSpot : MonoBehaviour
{
}
