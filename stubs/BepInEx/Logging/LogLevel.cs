// Stand-in for BepInEx's LogLevel (only the levels the plugins use).
using System;

namespace BepInEx.Logging
{
    [Flags]
    public enum LogLevel
    {
        None = 0,
        Error = 2,
        Warning = 4,
        Info = 16,
        Debug = 32
    }
}
