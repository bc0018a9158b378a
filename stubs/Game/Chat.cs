// Stand-in for the host game: Chat, the game's chat window (a Terminal whose output goes to standard output).
using System;
using TMPro;
using UnityEngine;

public class Chat : Terminal
{
    public static Chat instance;
    public TextMeshProUGUI m_output;

    public override void Awake()
    {
        instance = this;
        base.Awake();
    }

    public void Update() { }

    public bool HasFocus() => false;

    public bool IsChatDialogWindowVisible() => false;

    public void SendText(Talker.Type type, string text) => AddString(text);

    public void SendPing(Vector3 position) { }
}
