/*
 * Carries a fog snapshot for one map: run seed, stage, final-stage flag, map number, square side
 * length and one packed bit per cell. The constructor and Write both validate the dimensions, and
 * Read checks the byte length first, so a malformed snapshot throws ArgumentException instead of
 * reaching the map.
 */
using System;
using Multibonk.Modules.Session;
using Multibonk.Net;

namespace Multibonk.Modules.MapSync;

/// <summary>Bit mask of the visited fog cells of one map in one run stage.</summary>
internal sealed class FogStatePacket : IPacket
{
    /// <summary>
    /// Client-to-host and host-to-client ids; MapSyncModule chooses one by its role.
    /// </summary>
    internal const byte ClientId = 19, ServerId = 48;
    public byte Id { get; }
    public readonly RunWorldStamp World;
    public readonly int Map;
    public readonly int Size;
    public readonly byte[] Bits;
    public FogStatePacket(byte id, RunWorldStamp world, int map, int size, byte[] bits)
    { Id = id; World = world; Map = map; Size = size; Bits = bits; Validate(); }
    private void Validate()
    {
        // Bits must hold exactly Size*Size bits rounded up to whole bytes, e.g. Size 10 is 100
        // cells in 13 bytes.
        if (!(Size >= 1 && Size <= 64 && World.Stage >= 0 && World.Stage <= 64 && Bits != null &&
              Bits.Length == (Size * Size + 7) / 8)) throw new ArgumentException("Invalid fog snapshot dimensions.");
    }
    /// <summary>
    /// Reads bit index%8 of byte index/8, the same order TickFogState packs.
    /// </summary>
    public bool Visited(int index) => (Bits[index / 8] & (1 << (index % 8))) != 0;
    public void Write(NetWriter writer) { Validate(); writer.WriteInt(World.Seed); writer.WriteInt(World.Stage); writer.WriteBool(World.FinalStage); writer.WriteInt(Map);
        writer.WriteInt(Size); writer.WriteBytes(Bits); }
    public static FogStatePacket Read(byte id, NetReader reader)
    {
        var world = new RunWorldStamp(reader.ReadInt(), reader.ReadInt(), reader.ReadBool());
        int map = reader.ReadInt(), size = reader.ReadInt();
        // The remaining byte count must match exactly, so trailing bytes are rejected too; the
        // stage range is checked later by the constructor.
        if (size < 1 || size > 64 || reader.Remaining != (size * size + 7) / 8) throw new ArgumentException("Invalid fog snapshot length.");
        var bits = new byte[reader.Remaining]; for (int i = 0; i < bits.Length; i++) bits[i] = reader.ReadByte();
        return new FogStatePacket(id, world, map, size, bits);
    }
}
