/*
 * Reads host switches from the process command line into one shared instance; unrecognized
 * arguments are skipped, while a missing, non-integer or out-of-range value throws.
 */
using System;

namespace Multibonk.Net;

/// <summary>
/// Parses the few host-only switches passed on the command line.
/// </summary>
public sealed class HostConfiguration
{
    /// <summary>
    /// Initialized once with the type, so a bad switch makes first access throw a
    /// TypeInitializationException.
    /// </summary>
    public static HostConfiguration Current { get; } = Parse(Environment.GetCommandLineArgs());
    public static HostConfiguration Parse(string[] args)
    {
        var result = new HostConfiguration();
        for (var i = 0; i < args.Length; i++)
        {
            var a = args[i];
            if (a == "--multibonk-dedicated") result.Dedicated = true;
            else if (a is "--multibonk-max-clients" or "--multibonk-port")
            {
                // The pre-increment consumes the next argument as this switch's value.
                if (++i >= args.Length || !int.TryParse(args[i], out var v))
                    throw new ArgumentException($"{a} requires an integer.");
                // Port allows 1 to 65535 and client count 1 to 8; for example,
                // --multibonk-max-clients 9 throws.
                var max = a == "--multibonk-port" ? 65535 : 8;
                if (v is < 1 or > 65535) throw new ArgumentOutOfRangeException(a);
                if (v > max) throw new ArgumentOutOfRangeException(a);
                if (a == "--multibonk-port") result.Port = v; else result.MaxClients = v;
            }
        }
        return result;
    }
    public bool Dedicated { get; private set; }
    public int MaxClients { get; private set; } = 8;
    public int Port { get; private set; } = 25565;
}
