// Stand-in for the game (not the real game): the text console (Terminal) with its output lines and
// a command runner whose commands are registered at run time, and the chat window (Chat).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Terminal : MonoBehaviour
{
    public class ConsoleEventArgs
    {
        public string[] Args;
        public string FullLine;
        public Terminal Context;
    }

    // A command: registering one makes it runnable by its name on every terminal.
    public class ConsoleCommand
    {
        public readonly string Command;
        public readonly string Description;
        private readonly Action<ConsoleEventArgs> m_action;

        public ConsoleCommand(string command, string description, Action<ConsoleEventArgs> action)
        {
            Command = command;
            Description = description;
            m_action = action;
            commands[command.ToLowerInvariant()] = this;
        }

        internal void Run(ConsoleEventArgs args)
        {
            m_action(args);
        }
    }

    public static readonly Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>();

    // The one command every terminal knows: it lists the registered commands.
    private static readonly ConsoleCommand s_help = new ConsoleCommand("help", "lists the commands", args =>
    {
        foreach (ConsoleCommand c in commands.Values) args.Context.AddString(c.Command + " - " + c.Description);
    });

    public int m_maxLines = 200;

    protected readonly List<string> m_chatBuffer = new List<string>();

    // Writes a line to the terminal's output.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddString(string text)
    {
        m_chatBuffer.Add(text);
        while (m_chatBuffer.Count > m_maxLines) m_chatBuffer.RemoveAt(0);
    }

    // Runs a line as a registered command: its first word names the command, the rest are its
    // arguments. Unknown commands are reported in the output unless silentFail.
    public bool TryRunCommand(string text, bool silentFail = false, bool skipAllowedCheck = false)
    {
        if (string.IsNullOrWhiteSpace(text)) return false;
        string line = text.Trim();
        string[] args = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        if (!commands.TryGetValue(args[0].ToLowerInvariant(), out ConsoleCommand cmd))
        {
            if (!silentFail) AddString("Unknown command " + args[0]);
            return false;
        }
        cmd.Run(new ConsoleEventArgs { Args = args, FullLine = line, Context = this });
        return true;
    }
}

public class Chat : Terminal
{
    public static Chat instance;

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    // Marks a point for everyone: a temporary ping pin on the map and a line in the chat.
    public void SendPing(Vector3 position)
    {
        Player p = Player.m_localPlayer;
        string name = p != null ? p.GetPlayerName() : "";
        if (Minimap.instance != null) Minimap.instance.AddPin(position, Minimap.PinType.Ping, name, false, false, 0L);
        AddString(name + ": ping " + Mathf.RoundToInt(position.x) + ", " + Mathf.RoundToInt(position.z));
    }
}
