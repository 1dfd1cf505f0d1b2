/*
 * Serializes packet id 7 carrying another player's position: a ushort player id followed by x, y
 * and z as full floats.
 */
using Multibonk.Net;
using UnityEngine;

namespace Multibonk.Modules.Players;

public sealed class PlayerMovedPacket : IPacket
{
    private readonly ushort _playerId;
    private readonly Vector3 _position;
    public byte Id => 7;

    public PlayerMovedPacket(ushort playerId, Vector3 position)
    {
        _playerId = playerId;
        _position = position;
    }

    public void Write(NetWriter w)
    {
        w.WriteUShort(_playerId);
        w.WriteFloat(_position.x);
        w.WriteFloat(_position.y);
        w.WriteFloat(_position.z);
    }
}
