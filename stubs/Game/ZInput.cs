// Stand-in for the game's ZInput (only the members the plugins use).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

// The game's input layer over the stand-in key state; named buttons are bound to keyboard keys
// (the game's defaults), and no gamepad is ever active.
public partial class ZInput
{
    private static readonly Dictionary<string, KeyCode> s_buttons = new Dictionary<string, KeyCode>
    {
        { "Hide", KeyCode.R },
        { "Use", KeyCode.E },
        { "AltPlace", KeyCode.LeftShift },
        { "Inventory", KeyCode.Tab },
        { "Map", KeyCode.M },
        { "Jump", KeyCode.Space },
    };

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetButtonDown(string name)
    {
        return s_buttons.TryGetValue(name, out KeyCode key) && Input.GetKeyDown(key);
    }

    public static bool GetButton(string name)
    {
        return s_buttons.TryGetValue(name, out KeyCode key) && Input.GetKey(key);
    }

    // The name of the key a button is bound to, as hover texts show it.
    public static string GetBoundKeyString(string name)
    {
        return s_buttons.TryGetValue(name, out KeyCode key) ? key.ToString() : name;
    }

    public static bool GetKeyDown(KeyCode key, bool logWarning = true)
    {
        return Input.GetKeyDown(key);
    }

    public static bool IsGamepadActive()
    {
        return false;
    }
}
