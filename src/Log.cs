using BepInEx.Logging;

namespace DroneRespawn;

/// <summary>
/// Writes through the plug-in's own log source, so every message carries its name.
/// </summary>
internal static class Log
{
    private static ManualLogSource source;

    internal static void Init(ManualLogSource logSource) => source = logSource;

    /// <summary>
    /// For libraries that log on the plug-in's behalf, e.g. ItemStringParser.
    /// </summary>
    internal static ManualLogSource GetSource() => source;

    internal static void LogError(object data) => source.LogError(data);
}
