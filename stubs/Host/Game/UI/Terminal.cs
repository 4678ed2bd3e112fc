// Stand-in for the game's Terminal (the chat/console base: command registry, command line, output
// lines) and its Console subclass (the F5 console, one instance). Nothing is drawn: output lines
// are raised through the Output event.
using System.Collections.Generic;
using UnityEngine;

/// <summary>A text terminal: runs registered commands and prints lines.</summary>
public class Terminal : MonoBehaviour
{
    /// <summary>One registered console command.</summary>
    public class ConsoleCommand
    {
        public string Command;
        public string Description;
        public System.Action<string[], Terminal> Action;
        public System.Func<List<string>> TabOptions;
    }

    /// <summary>Every registered command by name (shared by all terminals, as in the game).</summary>
    public static readonly Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>(System.StringComparer.OrdinalIgnoreCase);

    /// <summary>Stand-in only: raised with every line any terminal prints.</summary>
    public static event System.Action<string> Output;

    /// <summary>Registers (or replaces) a command; <paramref name="options"/> feeds tab completion.</summary>
    public static void AddCommand(string name, string help, System.Action<string[], Terminal> run, System.Func<List<string>> options)
    {
        commands[name] = new ConsoleCommand { Command = name, Description = help, Action = run, TabOptions = options };
    }

    /// <summary>Runs the command the line starts with, passing the words after it; false when there is no such command.</summary>
    public bool TryRunCommand(string line)
    {
        string[] words = (line ?? "").Trim().Split(new[] { ' ' }, System.StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return false;
        if (!commands.TryGetValue(words[0], out ConsoleCommand cmd))
        {
            AddString("Unknown command: " + words[0]);
            return false;
        }
        var args = new string[words.Length - 1];
        System.Array.Copy(words, 1, args, 0, args.Length);
        cmd.Action(args, this);
        return true;
    }

    /// <summary>Tab completion: the options of the command the line starts with that begin with its last word.</summary>
    public List<string> TabOptions(string line)
    {
        var found = new List<string>();
        string[] words = (line ?? "").Split(' ');
        if (words.Length < 2 || !commands.TryGetValue(words[0], out ConsoleCommand cmd) || cmd.TabOptions == null) return found;
        foreach (string o in cmd.TabOptions() ?? new List<string>())
            if (o.StartsWith(words[words.Length - 1], System.StringComparison.OrdinalIgnoreCase)) found.Add(o);
        return found;
    }

    /// <summary>Prints a line.</summary>
    public void AddString(string text)
    {
        Output?.Invoke(text);
    }
}

/// <summary>The F5 console.</summary>
public class Console : Terminal
{
    public static Console instance { get; private set; }

    /// <summary>Stand-in only: makes the console object (the start calls it once).</summary>
    public static Console Create()
    {
        if (instance) return instance;
        var go = new GameObject("Console");
        Object.DontDestroyOnLoad(go);
        return go.AddComponent<Console>();
    }

    private void Awake() { instance = this; }

    private void OnDestroy() { if (instance == this) instance = null; }
}
