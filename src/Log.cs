using MelonLoader;

namespace Multibonk;

/// <summary>
/// Single logging chokepoint for Multibonk. Routes through MelonLogger so output lands in the MelonLoader
/// console and log file, and remembers the latest message as a short status line.
/// </summary>
public static class Log
{
    /// <summary>
    /// Status is written and read with Volatile so a reader on another thread sees the latest
    /// message.
    /// </summary>
    private static string _lastStatus = "No sync activity yet.";
    public static string LastStatus => System.Threading.Volatile.Read(ref _lastStatus);

    /// <summary>
    /// Null becomes empty; longer messages keep 177 characters plus "...", so the status never
    /// exceeds 180 characters.
    /// </summary>
    private static void Remember(string message) => System.Threading.Volatile.Write(ref _lastStatus,
        message is null ? "" : message.Length <= 180 ? message : message[..177] + "...");

    public static void Info(string message) { Remember(message); MelonLogger.Msg(message); }
    public static void Warn(string message) { Remember(message); MelonLogger.Warning(message); }
    public static void Error(string message) { Remember(message); MelonLogger.Error(message); }
}
