// Stand-in for the host game: Console, the game's F5 console (a Terminal whose output goes to standard output).
using System;
using UnityEngine;

public class Console : Terminal
{
    public static Console instance;

    public override void Awake()
    {
        instance = this;
        base.Awake();
    }

    public static bool IsConsoleEnabled() => true;

    public static bool IsVisible() => false;

    public void Print(string text) => AddString(text);
}
