// Stand-in for the host game: RoomConnection, a doorway where two dungeon rooms meet.
using UnityEngine;

public class RoomConnection : MonoBehaviour
{
    public string m_type = "";
    public bool m_entrance;
    public bool m_allowDoor = true;
    public bool m_doorOnlyIfOtherAlsoAllowsDoor;
}
