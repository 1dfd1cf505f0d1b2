/*
 * Holds one lobby member's identity, chosen character, connection and live status; Level starts at
 * 1 and IsParticipant at true.
 */
using Multibonk.Net;

namespace Multibonk.Modules.Session;

public sealed class LobbyPlayer
{
    public ushort Uuid { get; set; }
    public string Name { get; set; }
    public string Character { get; set; }
    public Connection Connection { get; set; }
    public bool IsLocal { get; set; }
    public int Level { get; set; } = 1;
    public float CurrentHealth { get; set; }
    public float MaxHealth { get; set; }
    public bool IsDead { get; set; }
    public bool IsParticipant { get; set; } = true;
}
