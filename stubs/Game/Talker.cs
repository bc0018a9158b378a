// Stand-in for the host game: Talker (the kinds of chat message).
using UnityEngine;

public class Talker : MonoBehaviour
{
    public enum Type { Whisper, Normal, Shout, Ping }
}
