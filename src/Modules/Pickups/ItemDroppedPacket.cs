/*
 * Defines three outgoing pickup packets: an item dropped at a world position with a type and
 * value, an item picked up by a player, and a pickup consumed. Each packet exposes a fixed byte Id
 * and writes its fields through NetWriter in a set order. A receiver has to read the fields back
 * in that same order.
 */
using Multibonk.Net;
using UnityEngine;

namespace Multibonk.Modules.Pickups;

internal sealed class ItemDroppedPacket : IPacket
{
    private readonly string _itemId;
    private readonly Vector3 _position;
    private readonly int _itemType;
    private readonly int _value;

    /// <summary>
    /// Id byte sent with the payload to tell this packet type apart from the others on the wire.
    /// </summary>
    public byte Id => 11;

    public ItemDroppedPacket(string itemId, Vector3 position, int itemType, int value)
    {
        _itemId = itemId;
        _position = position;
        _itemType = itemType;
        _value = value;
    }

    public void Write(NetWriter writer)
    {
        writer.WriteString(_itemId);
        // The position goes out as three separate floats in x, y, z order, right after the item id
        // string.
        writer.WriteFloat(_position.x);
        writer.WriteFloat(_position.y);
        writer.WriteFloat(_position.z);
        writer.WriteInt(_itemType);
        writer.WriteInt(_value);
    }
}

internal sealed class ItemPickedUpPacket : IPacket
{
    private readonly string _itemId;
    private readonly ushort _playerId;

    public byte Id => 12;

    public ItemPickedUpPacket(string itemId, ushort playerId)
    {
        _itemId = itemId;
        _playerId = playerId;
    }

    public void Write(NetWriter writer)
    {
        // The item id string comes first, followed by the picking player's id as a ushort.
        writer.WriteString(_itemId);
        writer.WriteUShort(_playerId);
    }
}

internal sealed class PickupConsumedPacket : IPacket
{
    private readonly string _itemId;

    public byte Id => 9;

    public PickupConsumedPacket(string itemId) => _itemId = itemId;

    public void Write(NetWriter writer) => writer.WriteString(_itemId);
}
