// Stand-in for the host game: MessageHud, the messages shown on screen (here written to standard output).
using System;
using TMPro;
using UnityEngine;

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }

    public static MessageHud instance;
    public TMP_Text m_messageText;
    public TMP_Text m_messageCenterText;
    public GameObject m_biomeFoundStinger;

    public void Awake() => instance = this;

    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null, bool ignoreDupes = false, bool prioritized = false)
    {
        System.Console.WriteLine(Localization.instance.Localize(text));
    }

    public void ShowBiomeFoundMsg(string text, bool playStinger) => ShowMessage(MessageType.Center, text);
    public void QueueUnlockMsg(Sprite icon, string topic, string description) { }
}
