// Stand-in for the host game: Terminal, the in-game console's base (commands, typed lines, output to standard output).
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>
/// A small console that runs typed commands from a shared table and writes its output to standard
/// output. Its only built-in commands are help and devcommands, whereas the game's console has
/// many.
/// </summary>
public class Terminal : MonoBehaviour
{
    public List<string> m_chatBuffer = new List<string>();
    public delegate void ConsoleEvent(ConsoleEventArgs args);
    public delegate List<string> ConsoleOptionsFetcher();

    public class ConsoleEventArgs
    {
        public string[] Args;
        public string FullLine;
        public Terminal Context;

        public ConsoleEventArgs(string line, Terminal context)
        {
            FullLine = line;
            Context = context;
            Args = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        }

        public int Length => Args.Length;
        public string this[int i] => Args[i];
    }

    public class ConsoleCommand
    {
        public string Command;
        public string Description;
        public bool IsCheat;
        public bool IsNetwork;
        public bool OnlyServer;
        public bool IsSecret;
        public bool AllowInDevBuild;
        public bool OnlyAdmin;
        private readonly ConsoleEvent action;
        private readonly ConsoleOptionsFetcher m_tabOptionsFetcher;

        public ConsoleCommand(string command, string description, ConsoleEvent action, bool isCheat = false, bool isNetwork = false,
            bool onlyServer = false, bool isSecret = false, bool allowInDevBuild = false, bool onlyAdmin = false,
            ConsoleOptionsFetcher optionsFetcher = null, bool alwaysRefreshTabOptions = false, bool remoteCommand = false, bool hidden = false)
        {
            Command = command.ToLowerInvariant();
            Description = description;
            this.action = action;
            IsCheat = isCheat;
            IsNetwork = isNetwork;
            OnlyServer = onlyServer;
            IsSecret = isSecret;
            AllowInDevBuild = allowInDevBuild;
            OnlyAdmin = onlyAdmin;
            m_tabOptionsFetcher = optionsFetcher;
            commands[Command] = this;
        }

        public List<string> GetTabOptions() => m_tabOptionsFetcher?.Invoke();

        /// <summary>
        /// Only the cheat flag is checked here, whereas the game also applies its server, admin and
        /// dev-build rules.
        /// </summary>
        public bool IsValid(Terminal context, bool skipAllowedCheck = false) => !IsCheat || m_cheat || skipAllowedCheck;

        public void RunAction(ConsoleEventArgs args) => action?.Invoke(args);
    }

    public static Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>();
    public static bool m_cheat;
    protected static bool m_terminalInitialized;

    public RectTransform m_chatWindow;

    /// <summary>The game's own set-up of its console: builds the built-in commands once.</summary>
    public static void InitTerminal()
    {
        if (m_terminalInitialized) return;
        m_terminalInitialized = true;
        new ConsoleCommand("help", "Shows a list of console commands", args =>
        {
            foreach (var c in commands.Values.Where(c => !c.IsSecret).OrderBy(c => c.Command))
                args.Context?.AddString(c.Command + " - " + c.Description);
        });
        new ConsoleCommand("devcommands", "Toggles cheats", args =>
        {
            m_cheat = !m_cheat;
            args.Context?.AddString("Dev commands: " + m_cheat);
        });
    }

    public virtual void Awake() => InitTerminal();

    /// <summary>Runs one typed line: its first word names the command, the words are its arguments.</summary>
    public void TryRunCommand(string text, bool silentFail = false, bool skipAllowedCheck = false)
    {
        if (string.IsNullOrWhiteSpace(text)) return;
        var args = new ConsoleEventArgs(text.Trim(), this);
        if (args.Length == 0) return;
        if (commands.TryGetValue(args[0].ToLowerInvariant(), out var command))
        {
            if (command.IsValid(this, skipAllowedCheck)) command.RunAction(args);
            else if (!silentFail) AddString("'" + text + "' is not valid here (cheats are off)");
        }
        else if (!silentFail) AddString("Unknown command '" + args[0] + "'");
    }

    /// <summary>
    /// Output goes to standard output instead of the chat buffer and window that the game fills.
    /// </summary>
    public void AddString(string text) => System.Console.WriteLine(text);
}
