// Stand-in for the host game: Odin, the hooded figure that appears and vanishes.
using UnityEngine;

public class Odin : MonoBehaviour { }
