// Stand-in for the host game: PlayerController, which turns input into the local player's movement.
using UnityEngine;

public class PlayerController : MonoBehaviour
{
    public bool TakeInput(bool look = false) => true;
}
