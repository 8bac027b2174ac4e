// Stand-in for the game's Terminal (only the members the plugins use).
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

// The typed-command base of the console and the chat. Commands are registered by name (stand-in only).
public partial class Terminal : MonoBehaviour
{
    public static readonly Dictionary<string, Action<string[]>> commands =
        new Dictionary<string, Action<string[]>>(StringComparer.OrdinalIgnoreCase);

    // Prints the line, then runs the command named by its first word with the words after it.
    public void TryRunCommand(string text, bool silentFail = false, bool skipAllowedCheck = false)
    {
        AddString(text);
        string[] words = text.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        if (words.Length > 0 && commands.TryGetValue(words[0], out Action<string[]> command))
        {
            command(words.Skip(1).ToArray());
        }
        else if (!silentFail)
        {
            AddString("Unknown command");
        }
    }

    public void AddString(string text)
    {
        System.Console.Out.WriteLine("[console] " + text);
    }

    public void Print(string text)
    {
        AddString(text);
    }
}
