// Stand-in for the host game: BossStone, the trophy stone at a boss altar.
using UnityEngine;

public class BossStone : MonoBehaviour { }
