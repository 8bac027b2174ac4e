// Stand-in for BepInEx's ManualLogSource: writes "[Level  :Source] message" lines to the console.
namespace BepInEx.Logging
{
    public partial class ManualLogSource
    {
        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; }

        /// <summary>
        /// Writes the line; Debug lines are left out, as the host's console does by default.
        /// </summary>
        public void Log(LogLevel level, object data)
        {
            if (level == LogLevel.Debug)
            {
                return;
            }
            System.Console.Out.WriteLine("[" + level.ToString().PadRight(7) + ":" + SourceName + "] " + data);
        }

        public void LogError(object data)
        {
            Log(LogLevel.Error, data);
        }

        public void LogWarning(object data)
        {
            Log(LogLevel.Warning, data);
        }

        public void LogInfo(object data)
        {
            Log(LogLevel.Info, data);
        }

        public void LogDebug(object data)
        {
            Log(LogLevel.Debug, data);
        }
    }
}
