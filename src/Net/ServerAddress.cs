/*
 * Parses a bare host or host:port and returns false on null or blank input. A value that
 * Uri.CheckHostName recognizes keeps the default port 25565. Anything else is parsed as a tcp URI
 * and must have no user info, path, query or fragment, and a port from 1 to 65535.
 */
using System;

namespace Multibonk.Net;

/// <summary>
/// Validates the tiny server-address grammar: a bare host or host:port.
/// </summary>
internal static class ServerAddress
{
    internal static bool TryParse(string value, out string host, out int port)
    {
        host = null;
        port = 25565;
        value = value?.Trim();
        if (string.IsNullOrEmpty(value)) return false;

        if (Uri.CheckHostName(value) != UriHostNameType.Unknown)
        {
            host = value;
            return true;
        }

        // Example: "host:7777" fails CheckHostName, parses as a tcp URI, and yields host "host"
        // and port 7777.
        return Uri.TryCreate("tcp://" + value, UriKind.Absolute, out var uri)
            && uri.UserInfo.Length == 0
            && uri.AbsolutePath == "/"
            && uri.Query.Length == 0
            && uri.Fragment.Length == 0
            && uri.Port is >= 1 and <= 65535
            && uri.HostNameType != UriHostNameType.Unknown
            && uri.Host.Length > 0
            && (host = uri.DnsSafeHost, port = uri.Port, true).Item3;
    }
}
