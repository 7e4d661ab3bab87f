// Stand-in for the game's console (Terminal, Console): commands register themselves by name when
// constructed; a typed line is split on spaces and handed to the command named by its first word.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Terminal : MonoBehaviour
{
    public delegate void ConsoleEvent(ConsoleEventArgs args);

    private static readonly Dictionary<string, ConsoleCommand> s_commands = new Dictionary<string, ConsoleCommand>(StringComparer.OrdinalIgnoreCase);

    /// <summary>Stand-in's own: where printed lines go (standard output unless replaced).</summary>
    public static Action<string> Output { get; set; } = line => System.Console.WriteLine(line);

    public class ConsoleCommand
    {
        private readonly ConsoleEvent _action;

        public ConsoleCommand(string command, string description, ConsoleEvent action)
        {
            _action = action;
            s_commands[command] = this;
        }

        internal void Run(ConsoleEventArgs args) => _action(args);
    }

    public class ConsoleEventArgs
    {
        public string[] Args;
        public Terminal Context;
    }

    public void AddString(string text) => Output(text);

    /// <summary>Runs the command named by the line's first word; an unknown one is reported.</summary>
    public void TryRunCommand(string line)
    {
        string[] words = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return;
        if (!s_commands.TryGetValue(words[0], out ConsoleCommand command))
        {
            AddString("Unknown command: " + words[0]);
            return;
        }
        command.Run(new ConsoleEventArgs { Args = words, Context = this });
    }
}

public sealed class Console : Terminal
{
    public static Console instance;
    public static bool IsVisible() => false;
    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }
}
