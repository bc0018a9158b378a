using System;
using System.IO;
using UnityEngine;
using Xunit;

// The plug-in keeps its state in statics, as it does in the game: one start for the whole run.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PassiveTree.Tests;

/// <summary>The start (example/) run once, and lines typed into the game's console.</summary>
internal static class Game
{
    private static string startLog;

    public static string StartLog { get { Start(); return startLog; } }

    public static void Start()
    {
        if (startLog == null) startLog = Capture(() => Host.Start());
    }

    public static string Capture(Action run)
    {
        var before = System.Console.Out;
        var into = new StringWriter();
        System.Console.SetOut(into);
        try { run(); } finally { System.Console.SetOut(before); }
        return into.ToString();
    }

    /// <summary>One line through the game's console with cheats on, then a frame.</summary>
    public static string Type(string line)
    {
        Start();
        Terminal.m_cheat = true;
        return Capture(() => { Host.Console.TryRunCommand(line); Stub.Frame(); });
    }

    public static string Frame(params KeyCode[] held)
    {
        Start();
        return Capture(() => Stub.Frame(1 / 60f, held));
    }
}
