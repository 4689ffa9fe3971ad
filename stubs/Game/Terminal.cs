// Stand-in for the game's Terminal class (host): the console's registered commands; typed lines run through them and printed lines go to standard output.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Terminal : MonoBehaviour
{
    public delegate void ConsoleEvent(ConsoleEventArgs args);
    public delegate List<string> ConsoleOptionsFetcher();

    public class ConsoleEventArgs
    {
        public string[] Args;
        public string FullLine;
        public Terminal Context;

        public ConsoleEventArgs(string line, Terminal context)
        {
            Context = context;
            FullLine = line;
            Args = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        }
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
        public bool RemoteCommand;
        public bool OnlyAdmin;
        public bool AlwaysRefreshTabOptions;
        public ConsoleOptionsFetcher OptionsFetcher;
        private readonly ConsoleEvent m_action;

        public ConsoleCommand(string command, string description, ConsoleEvent action, bool isCheat = false, bool isNetwork = false, bool onlyServer = false, bool isSecret = false, bool allowInDevBuild = false, bool remoteCommand = false, ConsoleOptionsFetcher optionsFetcher = null, bool alwaysRefreshTabOptions = false, bool onlyAdmin = false, bool isDebug = false)
        {
            Command = command.ToLowerInvariant();
            Description = description;
            m_action = action;
            IsCheat = isCheat; IsNetwork = isNetwork; OnlyServer = onlyServer; IsSecret = isSecret;
            AllowInDevBuild = allowInDevBuild; RemoteCommand = remoteCommand; OptionsFetcher = optionsFetcher;
            AlwaysRefreshTabOptions = alwaysRefreshTabOptions; OnlyAdmin = onlyAdmin;
            commands[Command] = this;
        }

        public void RunAction(ConsoleEventArgs args) => m_action?.Invoke(args);
    }

    public static readonly Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>();
    private static bool m_terminalInitialized;
    public readonly List<string> m_chatBuffer = new List<string>();
    public int m_maxLines = 200;

    protected virtual void Awake() => InitTerminal();

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void InitTerminal()
    {
        if (m_terminalInitialized) return;
        m_terminalInitialized = true;
        new ConsoleCommand("help", "Lists the commands", args =>
        {
            var names = new List<string>(commands.Keys);
            names.Sort(StringComparer.Ordinal);
            foreach (var name in names) if (!commands[name].IsSecret) args.Context.AddString(name + " - " + commands[name].Description);
        });
        new ConsoleCommand("clear", "Clears the console", args => args.Context.m_chatBuffer.Clear());
    }

    // Runs the command named by the line's first word; false when no such command exists.
    public bool TryRunCommand(string text, bool silentFail = false, bool skipAllowedCheck = false)
    {
        if (string.IsNullOrWhiteSpace(text)) return false;
        var args = new ConsoleEventArgs(text.Trim(), this);
        if (!commands.TryGetValue(args.Args[0].ToLowerInvariant(), out var command))
        {
            if (!silentFail) AddString("Unknown command " + args.Args[0]);
            return false;
        }
        // This stub runs any matching command without checking its cheat, server, admin or
        // dev-build flags, and ignores skipAllowedCheck; the game's terminal refuses a command
        // whose conditions fail unless that check is skipped.
        command.RunAction(args);
        return true;
    }

    public void AddString(string text)
    {
        foreach (var line in (text ?? "").Split('\n'))
        {
            m_chatBuffer.Add(line);
            System.Console.Out.WriteLine(line);
        }
        while (m_chatBuffer.Count > m_maxLines) m_chatBuffer.RemoveAt(0);
    }
}
