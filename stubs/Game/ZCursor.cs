// Stand-in for the host game: ZCursor, the mouse cursor as the game shows and locks it.
using UnityEngine;

public static class ZCursor
{
    public static CursorLockMode LockState { get => Cursor.lockState; set => Cursor.lockState = value; }
    public static bool IsRequested { get; private set; }
    public static void Show() { IsRequested = true; Cursor.visible = true; }
}
