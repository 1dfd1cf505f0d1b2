/*
 * Tracks boss reward drops and defines the packets that announce, claim and resolve them.
 * BossRewardLedger hands out drop ids counting up from 1 and records the first nonzero player that
 * claims each one. Every packet starts with a BossRewardWorld (seed, stage, map, final flag) so a
 * drop id can be checked against the run it belongs to. Only the spawn packet has a reader, and
 * that reader rejects malformed input.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Multibonk.Net;

namespace Multibonk.Modules.BossRewards;
internal sealed class BossRewardLedger
{
    /// <summary>
    /// Claimed drops stay in the dictionary and still count toward this limit until Clear runs.
    /// </summary>
    private const int Capacity = 1024;
    /// <summary>
    /// Maps drop id to the winning player, where 0 means nobody has claimed the drop yet.
    /// </summary>
    private readonly Dictionary<long, ushort> _drops = new Dictionary<long, ushort>();
    private long _nextId;

    public long Create()
    {
        // When full this returns 0, which is never a real id because ids start at 1.
        if (_drops.Count >= Capacity) return 0;
        // checked makes an overflowing counter throw rather than wrap to negative ids.
        long id = checked(++_nextId);
        _drops.Add(id, 0);
        return id;
    }

    public bool TryClaim(long id, ushort player)
    {
        // Player 0 is refused because 0 is the unclaimed marker, and a second claim on the same id
        // returns false.
        if (player == 0 || !_drops.TryGetValue(id, out ushort current) || current != 0)
            return false;
        _drops[id] = player;
        return true;
    }

    public bool IsAvailable(long id) => _drops.TryGetValue(id, out ushort winner) && winner == 0;
    public void Clear() => _drops.Clear();
}

internal readonly struct BossRewardWorld
{
    public readonly int Seed, Stage, Map;
    public readonly bool Final;

    public BossRewardWorld(int seed, int stage, int map, bool final)
    {
        Seed = seed; Stage = stage; Map = map; Final = final;
    }

    public bool Matches(BossRewardWorld other) =>
        Seed == other.Seed && Stage == other.Stage && Map == other.Map && Final == other.Final;

    public void Write(NetWriter writer)
    {
        // Field order must match Read: three ints, then the bool.
        writer.WriteInt(Seed);
        writer.WriteInt(Stage);
        writer.WriteInt(Map);
        writer.WriteBool(Final);
    }

    public static BossRewardWorld Read(NetReader reader) =>
        new BossRewardWorld(reader.ReadInt(), reader.ReadInt(), reader.ReadInt(), reader.ReadBool());
}

internal sealed class BossRewardSpawnPacket : IPacket
{
    public readonly BossRewardWorld World;
    public readonly long DropId;
    public readonly Vector3 Position;
    public byte Id => 55;

    public BossRewardSpawnPacket(BossRewardWorld world, long id, Vector3 position)
    {
        World = world; DropId = id; Position = position;
    }

    public void Write(NetWriter writer)
    {
        World.Write(writer);
        writer.WriteLong(DropId);
        writer.WriteFloat(Position.x);
        writer.WriteFloat(Position.y);
        writer.WriteFloat(Position.z);
    }

    public static BossRewardSpawnPacket Read(NetReader reader)
    {
        var world = BossRewardWorld.Read(reader);
        long id = reader.ReadLong();
        var pos = new Vector3(reader.ReadFloat(), reader.ReadFloat(), reader.ReadFloat());
        // Rejects id 0 (the ledger's full result), any non-finite coordinate or one beyond
        // ±1,000,000, and any trailing bytes.
        if (id <= 0 || !Valid(pos.x) || !Valid(pos.y) || !Valid(pos.z) || reader.Remaining != 0)
            throw new ArgumentException("Invalid boss reward spawn.");
        return new BossRewardSpawnPacket(world, id, pos);
    }

    private static bool Valid(float x) => !float.IsNaN(x) && !float.IsInfinity(x) && Math.Abs(x) <= 1000000f;
}

internal sealed class BossRewardClaimPacket : IPacket
{
    private readonly BossRewardWorld _world;
    private readonly long _id;
    public byte Id => 56;

    public BossRewardClaimPacket(BossRewardWorld world, long id)
    {
        _world = world; _id = id;
    }

    public void Write(NetWriter writer)
    {
        _world.Write(writer);
        writer.WriteLong(_id);
    }
}

internal sealed class BossRewardResolvedPacket : IPacket
{
    private readonly BossRewardWorld _world;
    private readonly long _id;
    private readonly ushort _winner;
    public byte Id => 57;

    public BossRewardResolvedPacket(BossRewardWorld world, long id, ushort winner)
    {
        _world = world; _id = id; _winner = winner;
    }

    public void Write(NetWriter writer)
    {
        _world.Write(writer);
        writer.WriteLong(_id);
        writer.WriteUShort(_winner);
    }
}
