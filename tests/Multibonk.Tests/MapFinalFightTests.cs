/*
 * Checks world sync for the map and the final fight. One seed builds one chest layout, a guest's
 * map reveals are relayed and marked on the host's map while a flood of them drops that guest, and
 * fog snapshots must fit their size. Final-fight snapshots and weapon receipts are validated and
 * accepted only while they move forward. Layout starts a fresh raw-host run and resets the game
 * afterwards, so it can be called several times in one test.
 */
using System;
using System.Linq;
using Il2Cpp;
using Il2CppAssets.Scripts.Inventory__Items__Pickups.Chests;
using Multibonk.Modules.FinalFight;
using Multibonk.Modules.MapSync;
using Multibonk.Modules.Session;
using Multibonk.Net;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Multibonk.Tests;

public sealed class MapFinalFightTests : GameTest
{
    private static string Layout(int seed)
    {
        using var host = new RawHost();
        host.StartRun(seed);
        // The layout string lists every chest position in the order found, so equal strings also
        // require the same order.
        var layout = string.Join(";", Object.FindObjectsOfType<InteractableChest>().Select(c => c.transform.position.ToString()));
        // Reset runs before the host is disposed at the end of the method, so the next call starts
        // from a clean game.
        TestGame.Reset();
        return layout;
    }

    [Fact]
    public void OneRunSeedBuildsOneLayout()
    {
        string first = Layout(11);
        Assert.Equal(first, Layout(11));
        Assert.NotEqual(first, Layout(12));
    }

    [Fact]
    public void GuestRevealsReachTheHostMapAndARevealFloodClosesTheSender()
    {
        Guests = TestGame.HostRunWithGuests(2);
        var map = Object.FindObjectOfType<FullMap>();
        // Row 16 times the texture width plus column 16 is the index of the cell at the world
        // origin.
        int cell = 16 * map.textureSize + 16;   // the cell at the world origin
        Guests[0].Send(new ClientMapRevealPacket(1, 1));
        // The host's own reveals also go out; the guest's one is relayed among them.
        (int X, int Z) relayed;
        // Reads reveals arriving at guest 1 until the (1, 1) one shows up, skipping the host's own
        // reveals.
        do { var reveal = Guests[1].Next(16); relayed = (reveal.ReadInt(), reveal.ReadInt()); } while (relayed != (1, 1));
        Assert.True(map.visitedCords[cell]);

        // Seventy reveals sent in a burst exceed what the host allows, and it drops guest 0.
        for (int i = 0; i < 70; i++) Guests[0].Send(new ClientMapRevealPacket(100 + i, 0));
        TestGame.FramesUntil(() => Guests[0].Dropped);
    }

    [Fact]
    public void FogSnapshotsMustFitTheirSize()
    {
        // Bits are read lowest first: 0b1000_0001 marks cells 0 and 7, the second byte's 1 marks
        // cell 8, and cell 1 stays clear.
        var packet = new FogStatePacket(FogStatePacket.ServerId, new RunWorldStamp(1, 0, false), 0, 3, new byte[] { 0b1000_0001, 1 });
        Assert.True(packet.Visited(0) && packet.Visited(7) && packet.Visited(8) && !packet.Visited(1));
        var w = new NetWriter();
        packet.Write(w);
        var read = FogStatePacket.Read(FogStatePacket.ServerId, new NetReader(w.ToArray()));
        Assert.Equal((3, 0), (read.Size, read.Map));
        Assert.Throws<ArgumentException>(() => FogStatePacket.Read(FogStatePacket.ServerId, new NetReader(w.ToArray().Concat(new byte[1]).ToArray())));
        // Size 65 needs 65 × 65 = 4225 bits, which is 529 bytes, and is still refused; size 3
        // needs 9 bits, so one byte is too short.
        Assert.Throws<ArgumentException>(() => new FogStatePacket(FogStatePacket.ServerId, new RunWorldStamp(1, 0, false), 0, 65, new byte[529]));
        Assert.Throws<ArgumentException>(() => new FogStatePacket(FogStatePacket.ServerId, new RunWorldStamp(1, 0, false), 0, 3, new byte[1]));
    }

    /// <summary>
    /// Every snapshot here uses world (5, 3, true) and one pylon, so the cases differ only in
    /// epoch, revision, phase and events.
    /// </summary>
    private static FinalFightSnapshot Snapshot(long epoch, long revision, int phase, params FinalWeaponEvent[] events) => new()
    {
        World = new RunWorldStamp(5, 3, true), Epoch = epoch, Revision = revision, Phase = phase,
        Pylons = new[] { new PylonState(0, true, true, true, false, 0.5f, 5f) }, WeaponEvents = events,
    };

    [Fact]
    public void FinalFightSnapshotsAreValidatedAndOnlyMoveForward()
    {
        var w = new NetWriter();
        Snapshot(1, 1, 1, new FinalWeaponEvent(0, 1)).Write(w);
        var read = FinalFightSnapshot.Read(new NetReader(w.ToArray()));
        Assert.Equal((1, 0.5f), (read.Phase, read.Pylons[0].Progress));
        // A world stamp with false fails Validate, and so does the pylon on the next line and the
        // event (0, 2) in phase 1.
        Assert.Throws<ArgumentException>(() => new FinalFightSnapshot { World = new RunWorldStamp(5, 3, false), Epoch = 1, Revision = 1 }.Validate());
        Assert.Throws<ArgumentException>(() => new FinalFightSnapshot { World = new RunWorldStamp(5, 3, true), Epoch = 1, Revision = 1, Pylons = new[] { new PylonState(0, false, true, false, false, 0f) } }.Validate());
        Assert.Throws<ArgumentException>(() => Snapshot(1, 1, 1, new FinalWeaponEvent(0, 2)).Validate());

        var sequence = new FinalFightSequence();
        // With false as the last argument, even a first snapshot is refused.
        Assert.False(sequence.Accept(Snapshot(1, 1, 1), 5, 3, false));
        Assert.True(sequence.Accept(Snapshot(1, 2, 1, new FinalWeaponEvent(0, 1)), 5, 3, true));
        Assert.False(sequence.Accept(Snapshot(1, 2, 1, new FinalWeaponEvent(0, 1)), 5, 3, true));   // same revision
        Assert.False(sequence.Accept(Snapshot(1, 3, 0, new FinalWeaponEvent(0, 0)), 5, 3, true));   // phase went back
        Assert.False(sequence.Accept(Snapshot(1, 3, 1), 5, 3, true));                               // journal shrank
        // A higher revision with phase 2 and one more event than before is accepted.
        Assert.True(sequence.Accept(Snapshot(1, 3, 2, new FinalWeaponEvent(0, 1), new FinalWeaponEvent(1, 2)), 5, 3, true));
        // After RetireWorld, epoch 1 stays closed even at revision 9, while epoch 2 starts again
        // at revision 1.
        sequence.RetireWorld();
        Assert.False(sequence.Accept(Snapshot(1, 9, 2), 5, 3, true));
        Assert.True(sequence.Accept(Snapshot(2, 1, 1), 5, 3, true));

        var ledger = new FinalWeaponReceiptLedger();
        var world = new RunWorldStamp(5, 3, true);
        var events = new[] { new FinalWeaponEvent(0, 1) };
        // Receipts for epoch 2, event 1, two total and one active, differing only in phase.
        FinalWeaponReceipt Receipt(int phase) => new() { World = world, Epoch = 2, Event = 1, Phase = phase, Total = 2, Active = 1 };
        // Phase 2 fails and an epoch argument of 3 fails; a receipt is accepted once per player,
        // so player 2 repeating it is refused while player 3 is accepted.
        Assert.False(ledger.Accept(2, Receipt(2), 2, world, events));
        Assert.False(ledger.Accept(2, Receipt(1), 3, world, events));
        Assert.True(ledger.Accept(2, Receipt(1), 2, world, events));
        Assert.False(ledger.Accept(2, Receipt(1), 2, world, events));
        Assert.True(ledger.Accept(3, Receipt(1), 2, world, events));
        // Selected 8 within a Total of 9 is accepted.
        Assert.True(ledger.Accept(4, new FinalWeaponReceipt { World = world, Epoch = 2, Event = 1, Phase = 1, Total = 9, Active = 1, Selected = 8 }, 2, world, events));
        // Two active out of a total of one throws instead of returning false.
        Assert.Throws<ArgumentException>(() => ledger.Accept(2, new FinalWeaponReceipt { World = world, Epoch = 2, Event = 1, Total = 1, Active = 2 }, 2, world, events));
    }
}
