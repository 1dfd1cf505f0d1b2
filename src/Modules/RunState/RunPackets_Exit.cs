/*
 * Defines run-state packets for stage exit, boss spawners and waves. Each one keeps its
 * constructor arguments in readonly fields. In Write, each splits vectors and quaternions into
 * float components and writes them to a NetWriter. The order of the write calls sets the wire
 * layout, so any reordering must be mirrored by the side that reads these packets.
 */
using Multibonk.Net;

using UnityEngine;

namespace Multibonk.Modules.RunState
{
    internal sealed class FinalExitStatePacket : IPacket
    {
        private readonly int _seed;
        private readonly int _stage;
        private readonly Vector3 _position;
        private readonly Quaternion _rotation;

        public byte Id => 45;

        public FinalExitStatePacket(int seed, int stage, Vector3 position, Quaternion rotation)
        {
            _seed = seed;
            _stage = stage;
            _position = position;
            _rotation = rotation;
        }

        /// <summary>
        /// Writes eleven fields in order: the seed int, the stage int, a constant bool true and a
        /// constant byte 1, then position x, y, z and rotation x, y, z, w. The two constants are
        /// written whatever the constructor was given.
        /// </summary>
        public void Write(NetWriter writer)
        {
            writer.WriteInt(_seed);
            writer.WriteInt(_stage);
            writer.WriteBool(true);
            writer.WriteByte(1);
            writer.WriteFloat(_position.x);
            writer.WriteFloat(_position.y);
            writer.WriteFloat(_position.z);
            writer.WriteFloat(_rotation.x);
            writer.WriteFloat(_rotation.y);
            writer.WriteFloat(_rotation.z);
            writer.WriteFloat(_rotation.w);
        }
    }

    internal sealed class BossSpawnerStatePacket : IPacket
    {
        private readonly Vector3 _position;
        private readonly int _defeated;
        private readonly bool _portalActive;

        public byte Id => 39;

        public BossSpawnerStatePacket(Vector3 position, int defeated, bool portalActive)
        {
            _position = position;
            _defeated = defeated;
            _portalActive = portalActive;
        }

        /// <summary>
        /// Writes the position as three floats, then the defeated count as an int and the portal
        /// flag as a bool. Unlike the activate packet, it sends no spawner type byte.
        /// </summary>
        public void Write(NetWriter writer)
        {
            writer.WriteFloat(_position.x);
            writer.WriteFloat(_position.y);
            writer.WriteFloat(_position.z);
            writer.WriteInt(_defeated);
            writer.WriteBool(_portalActive);
        }
    }

    /// <summary>
    /// WaveStartPacket and WaveCompletePacket share the same single-int layout and differ only in
    /// Id, 23 versus 24. So only the Id tells a wave start from a wave completion for the same
    /// event index.
    /// </summary>
    internal sealed class WaveStartPacket : IPacket
    {
        private readonly int _eventIndex;

        public byte Id => 23;

        public WaveStartPacket(int eventIndex) { _eventIndex = eventIndex; }

        public void Write(NetWriter writer) => writer.WriteInt(_eventIndex);
    }

    internal sealed class WaveCompletePacket : IPacket
    {
        private readonly int _eventIndex;

        public byte Id => 24;

        public WaveCompletePacket(int eventIndex) { _eventIndex = eventIndex; }

        public void Write(NetWriter writer) => writer.WriteInt(_eventIndex);
    }

    internal sealed class BossSpawnerActivatePacket : IPacket
    {
        private readonly Vector3 _position;
        private readonly byte _spawnerType;

        public byte Id => 25;

        public BossSpawnerActivatePacket(Vector3 position, byte spawnerType)
        {
            _position = position;
            _spawnerType = spawnerType;
        }

        /// <summary>
        /// This is the same position-then-byte layout as BossInteractRequestPacket, sent under Id
        /// 25.
        /// </summary>
        public void Write(NetWriter writer)
        {
            writer.WriteFloat(_position.x);
            writer.WriteFloat(_position.y);
            writer.WriteFloat(_position.z);
            writer.WriteByte(_spawnerType);
        }
    }
}
