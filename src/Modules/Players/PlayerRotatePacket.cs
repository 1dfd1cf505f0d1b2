/*
 * Serializes a local rotation as packet id 4: Euler angles x, y and z written as three
 * uncompressed floats.
 */
using Multibonk.Net;
using UnityEngine;

namespace Multibonk.Modules.Players;

public sealed class PlayerRotatePacket : IPacket
{
    private readonly Vector3 _eulerAngles;
    public byte Id => 4;

    public PlayerRotatePacket(Vector3 eulerAngles) => _eulerAngles = eulerAngles;

    public void Write(NetWriter w)
    {
        w.WriteFloat(_eulerAngles.x);
        w.WriteFloat(_eulerAngles.y);
        w.WriteFloat(_eulerAngles.z);
    }
}
