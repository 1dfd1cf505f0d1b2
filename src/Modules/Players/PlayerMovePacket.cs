/*
 * Serializes a local position update as packet id 3: three little floats, x then y then z, with no
 * player identifier.
 */
using Multibonk.Net;
using UnityEngine;

namespace Multibonk.Modules.Players;

public sealed class PlayerMovePacket : IPacket
{
    private readonly Vector3 _position;
    public byte Id => 3;

    public PlayerMovePacket(Vector3 position) => _position = position;

    public void Write(NetWriter w)
    {
        w.WriteFloat(_position.x);
        w.WriteFloat(_position.y);
        w.WriteFloat(_position.z);
    }
}
