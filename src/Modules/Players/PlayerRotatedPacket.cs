/*
 * Serializes packet id 8: a ushort player id plus each Euler angle squeezed into one byte, three
 * bytes in all.
 */
using Multibonk.Net;
using UnityEngine;

namespace Multibonk.Modules.Players;

public sealed class PlayerRotatedPacket : IPacket
{
    private readonly ushort _playerId;
    private readonly Vector3 _eulerAngles;
    public byte Id => 8;

    public PlayerRotatedPacket(ushort playerId, Vector3 eulerAngles)
    {
        _playerId = playerId;
        _eulerAngles = eulerAngles;
    }

    public void Write(NetWriter w)
    {
        w.WriteUShort(_playerId);
        w.WriteByte(CompressAngle(_eulerAngles.x));
        w.WriteByte(CompressAngle(_eulerAngles.y));
        w.WriteByte(CompressAngle(_eulerAngles.z));
    }

    /// <summary>
    /// Wraps the angle into [0, 360) and scales it to 0..254, truncating. For example, -90 gives
    /// 270, and 270/360*255 = 191.25, which becomes 191. NaN and infinity become 0.
    /// </summary>
    private static byte CompressAngle(float angle)
    {
        if (float.IsNaN(angle) || float.IsInfinity(angle))
            return 0;

        float normalizedAngle = angle % 360f;
        if (normalizedAngle < 0)
            normalizedAngle += 360f;

        return (byte)((normalizedAngle / 360f) * 255f);
    }
}
