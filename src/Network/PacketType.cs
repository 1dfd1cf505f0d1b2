namespace Multibonk.Network;

/// <summary>Wire ids of the shared player-state packets, as their packet classes write them.</summary>
internal static class PacketType
{
    // Client to host.
    public const byte CLIENT_XP_GAINED = 5;
    public const byte CLIENT_GOLD_GAINED = 6;
    public const byte CLIENT_HEALTH = 7;
    public const byte CLIENT_DEATH = 10;
    // Host to client.
    public const byte PLAYER_LEVEL_UP = 10;
    public const byte PLAYER_DAMAGE = 20;
    public const byte PLAYER_DEATH = 21;
    public const byte APPLY_DAMAGE = 33;
    public const byte SHARED_PROGRESS_SNAPSHOT = 46;
}
