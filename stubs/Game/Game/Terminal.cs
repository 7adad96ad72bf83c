// Stand-in for the game's console (Terminal, Console): commands register themselves by name,
// a typed line runs the command it names, and AddString prints the answer.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>
/// Commands add themselves by name to one static, case-insensitive table, a later one replacing an
/// earlier; a typed line is split on spaces and its first word picks the command.
/// </summary>
public class Terminal : MonoBehaviour
{
    public static readonly Dictionary<string, ConsoleCommand> commands = new(StringComparer.OrdinalIgnoreCase);
    private static bool s_terminalInitialized;
    public readonly List<string> m_chatBuffer = new();

    public delegate void ConsoleEvent(ConsoleEventArgs args);

    public class ConsoleCommand
    {
        public string Command;
        public string Description;
        public bool IsCheat;
        public bool IsNetwork;
        public bool OnlyServer;
        public bool IsSecret;
        public bool AllowInDevBuild;
        private readonly ConsoleEvent action;

        public ConsoleCommand(string command, string description, ConsoleEvent action, bool isCheat = false, bool isNetwork = false,
            bool onlyServer = false, bool isSecret = false, bool allowInDevBuild = false)
        {
            Command = command;
            Description = description;
            this.action = action;
            IsCheat = isCheat;
            IsNetwork = isNetwork;
            OnlyServer = onlyServer;
            IsSecret = isSecret;
            AllowInDevBuild = allowInDevBuild;
            commands[command] = this;
        }

        public void RunAction(ConsoleEventArgs args) => action(args);
    }

    public class ConsoleEventArgs
    {
        public string[] Args;
        public string FullLine;
        public Terminal Context;

        public ConsoleEventArgs(string line, Terminal context)
        {
            Context = context;
            FullLine = line;
            Args = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        }

        public int Length => Args.Length;
        public string this[int i] => Args[i];
    }

    public virtual void Awake() => InitTerminal();

    public static void InitTerminal()
    {
        if (s_terminalInitialized) return;
        s_terminalInitialized = true;
        new ConsoleCommand("help", "Shows a list of console commands", args =>
        {
            foreach (ConsoleCommand command in commands.Values.Where(c => !c.IsSecret).OrderBy(c => c.Command))
                args.Context.AddString(command.Command + " - " + command.Description);
        });
    }

    public void TryRunCommand(string text, bool silentFail = false, bool skipAllowedCheck = false)
    {
        var args = new ConsoleEventArgs(text.Trim(), this);
        if (args.Length == 0) return;
        // The stub runs any found command without reading IsCheat, IsNetwork or OnlyServer, and
        // ignores skipAllowedCheck, unlike the game, which refuses cheat commands while cheats are
        // off.
        if (commands.TryGetValue(args[0], out ConsoleCommand command)) command.RunAction(args);
        else if (!silentFail) AddString("Unknown command: " + args[0]);
    }

    /// <summary>What a player types into the console: the line is echoed, then run.</summary>
    public void InputText(string text)
    {
        AddString(text);
        TryRunCommand(text);
    }

    public void AddString(string text)
    {
        m_chatBuffer.Add(text);
        System.Console.WriteLine(text);
    }
}

public class Console : Terminal
{
    public static Console instance;
    public bool m_visible;

    public override void Awake()
    {
        instance = this;
        base.Awake();
    }

    public static bool IsVisible() => instance != null && instance.m_visible;
}
