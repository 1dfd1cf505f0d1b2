/*
 * Defines outgoing run-state packets, each with a fixed byte Id and a Write method that puts its
 * payload into a NetWriter in a fixed order. Five classes here write nothing, so only their Id
 * sets them apart; the other two write the values given to their constructor.
 */
using Multibonk.Net;

using UnityEngine;

namespace Multibonk.Modules.RunState
{
    internal sealed class BossInteractRequestPacket : IPacket
    {
        private readonly Vector3 _position;
        private readonly byte _kind;

        public byte Id => 16;

        public BossInteractRequestPacket(Vector3 position, byte kind)
        {
            _position = position;
            _kind = kind;
        }

        /// <summary>
        /// The payload is the position as three floats in x, y, z order, followed by the kind byte,
        /// and a reader must take the fields in this same order.
        /// </summary>
        public void Write(NetWriter writer)
        {
            writer.WriteFloat(_position.x);
            writer.WriteFloat(_position.y);
            writer.WriteFloat(_position.z);
            writer.WriteByte(_kind);
        }
    }

    internal sealed class StageTransitionPacket : IPacket
    {
        public byte Id => 26;

        /// <summary>
        /// Writes nothing, so the whole packet is its Id.
        /// </summary>
        public void Write(NetWriter writer)
        {
        }
    }

    internal sealed class RunOverPacket : IPacket
    {
        public byte Id => 29;

        public void Write(NetWriter writer)
        {
        }
    }

    internal sealed class LevelupDonePacket : IPacket
    {
        public byte Id => 11;

        public void Write(NetWriter writer)
        {
        }
    }

    internal sealed class PortalInteractRequestPacket : IPacket
    {
        public byte Id => 13;

        public void Write(NetWriter writer)
        {
        }
    }

    internal sealed class LevelupStartedPacket : IPacket
    {
        public byte Id => 15;

        public void Write(NetWriter writer)
        {
        }
    }

    internal sealed class LevelupResumePacket : IPacket
    {
        private readonly int _cycle;

        public byte Id => 31;

        public LevelupResumePacket(int cycle) { _cycle = cycle; }

        /// <summary>
        /// The cycle number, written as one int, is the entire payload.
        /// </summary>
        public void Write(NetWriter writer) => writer.WriteInt(_cycle);
    }
}
