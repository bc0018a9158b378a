// Stand-in for the host game: RandomObject, a part of a prefab that is shown or not by chance.
using UnityEngine;

public class RandomObject : MonoBehaviour { }
