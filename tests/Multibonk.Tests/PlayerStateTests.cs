/*
 * Game-level tests of player state syncing, run in a game where this process holds the host
 * session and RawPeer guests speak the wire protocol by hand. Guests send packets, the test steps
 * frames until a packet with a given id reaches a guest, and then reads its fields in wire order.
 * The last two tests drive SharedProgress and snapshot serialization directly, without a session.
 */
using System;
using System.Linq;
using Il2CppAssets.Scripts.Inventory__Items__Pickups.Pickups;
using Multibonk.Modules;
using Multibonk.Modules.PlayerState;
using Multibonk.Modules.Session;
using Multibonk.Net;
using UnityEngine;

namespace Multibonk.Tests;

public sealed class PlayerStateTests : GameTest
{
    [Fact]
    public void GuestHealthIsMirroredAndHostContactDamageReachesItsOwner()
    {
        // Guests are numbered from uuid 2: the first guest's health is stored for player 2, and a
        // pickup claim from the second guest is answered with 3.
        Guests = TestGame.HostRunWithGuests(2);
        Guests[0].Send(new ClientHealthPacket(50f, 100f, 10f));
        // The host relays the first guest's health to the other guest as packet 20: the sender's
        // uuid followed by the three floats in the order sent.
        var relayed = Guests[1].Next(20);
        Assert.Equal((2, 50f, 100f, 10f), (relayed.ReadUShort(), relayed.ReadFloat(), relayed.ReadFloat(), relayed.ReadFloat()));
        Assert.Equal(50f, ModuleHost.Session.GetPlayer(2).CurrentHealth);

        // Health that cannot be (above its maximum) is refused.
        Guests[0].Send(new ClientHealthPacket(150f, 100f, 0f));
        TestGame.FramesUntil(() => true);
        Assert.Equal(50f, ModuleHost.Session.GetPlayer(2).CurrentHealth);

        // Damage for player 3 is sent to that player's owner, the second guest, as packet 33
        // carrying the uuid and the amount.
        ModuleHost.PlayerState.ServerApplyProxyDamage(3, 7);
        var applied = Guests[1].Next(33);
        Assert.Equal((3, 7), (applied.ReadUShort(), applied.ReadInt()));
    }

    [Fact]
    public void OnlyTheFirstClaimantGetsAPickupAndEveryoneSeesItGo()
    {
        Guests = TestGame.HostRunWithGuests(2);
        // Spawning on the host announces the pickup to every guest as packet 11: a string id, the
        // position, the pickup type and its value. The y of 0.5 shows the position is raised from
        // the given 0.
        var pickup = PickupManager.Instance.SpawnPickup(EPickup.Gold, new Vector3(9f, 0f, 9f), 6, false, 0f);
        string id = null;
        foreach (var guest in Guests)
        {
            var dropped = guest.Next(11);
            id = dropped.ReadString();
            Assert.Equal((9f, 0.5f, 9f, (int)EPickup.Gold, 6), (dropped.ReadFloat(), dropped.ReadFloat(), dropped.ReadFloat(), dropped.ReadInt(), dropped.ReadInt()));
        }
        // After the second guest (uuid 3) claims it, every guest receives packet 12 with the id
        // and the winner's uuid, and the host's pickup object goes away.
        Guests[1].Send(new Multibonk.Modules.Pickups.PickupConsumedPacket(id));
        foreach (var guest in Guests)
        {
            var taken = guest.Next(12);
            Assert.Equal((id, 3), (taken.ReadString(), taken.ReadUShort()));
        }
        TestGame.FramesUntil(() => pickup == null);

        // A late claim for the taken pickup is dropped; the same guest's next claim is granted.
        PickupManager.Instance.SpawnPickup(EPickup.Gold, new Vector3(4f, 0f, 4f), 6, false, 0f);
        string next = Guests[0].Next(11).ReadString();
        // The stale claim produces no packet 12, since the first packet 12 this guest sees is the
        // grant for the new pickup with its own uuid 2.
        Guests[0].Send(new Multibonk.Modules.Pickups.PickupConsumedPacket(id));
        Guests[0].Send(new Multibonk.Modules.Pickups.PickupConsumedPacket(next));
        var granted = Guests[0].Next(12);
        Assert.Equal((next, 2), (granted.ReadString(), granted.ReadUShort()));
    }

    [Fact]
    public void SharedProgressKeepsCarryAndRefusesWhatItCannotHold()
    {
        var progress = new SharedProgress(0, 0.6f, 10f);
        // Carry and gain add up: 0.6+2.7=3.3, so Xp becomes 3 and 0.3 is carried.
        Assert.True(progress.AddXp(2.7f));
        Assert.Equal(3, progress.Xp);
        Assert.Equal(0.3f, progress.Carry, 4);
        // A gain of zero, a negative gain or a gain above MaxGain returns false.
        Assert.False(progress.AddXp(0f));
        Assert.False(progress.AddXp(-1f));
        Assert.False(progress.AddXp(SharedProgress.MaxGain * 2));
        // Spending 11 of 10 gold is refused with no change. Spending 4 then leaves 6 and adds 4 to
        // GoldSpent.
        Assert.False(progress.ChangeGold(-11f));
        Assert.Equal(10f, progress.Gold);
        Assert.True(progress.ChangeGold(-4f));
        Assert.Equal((6f, 4d), (progress.Gold, progress.GoldSpent));
        Assert.Equal(3, progress.Revision);
        // A starting carry of 1 or a negative starting xp throws, so carry stays below one whole
        // point.
        Assert.Throws<ArgumentException>(() => new SharedProgress(0, 1f, 0f));
        Assert.Throws<ArgumentException>(() => new SharedProgress(-1, 0f, 0f));
    }

    [Fact]
    public void ProgressSnapshotsAndWorldStampsRejectWhatDoesNotFit()
    {
        var snapshot = new SharedProgressSnapshot { World = new RunWorldStamp(5, 2, false), Revision = 3, Xp = 40, Level = 3, Carry = 0.5f, Gold = 12f };
        var w = new NetWriter();
        snapshot.Write(w);
        var read = SharedProgressSnapshot.Read(new NetReader(w.ToArray()));
        Assert.Equal((5, 2, 3L, 40, 3, 12f), (read.World.Seed, read.World.Stage, read.Revision, read.Xp, read.Level, read.Gold));
        // Matches compares seed, stage and the flag, so a change in any of them fails.
        Assert.True(read.World.Matches(5, 2, false));
        Assert.False(read.World.Matches(5, 2, true));
        Assert.False(read.World.Matches(6, 2, false));

        // Each bad snapshot is written without complaint but fails on Read: stage 65, revision 0,
        // carry 1 and negative gold. The check therefore happens on the receiving side.
        foreach (var bad in new[] { new SharedProgressSnapshot { World = new RunWorldStamp(5, 65, false), Revision = 1 },
                                    new SharedProgressSnapshot { World = new RunWorldStamp(5, 0, false), Revision = 0 },
                                    new SharedProgressSnapshot { World = new RunWorldStamp(5, 0, false), Revision = 1, Carry = 1f },
                                    new SharedProgressSnapshot { World = new RunWorldStamp(5, 0, false), Revision = 1, Gold = -1f } })
        {
            var bw = new NetWriter();
            bad.Write(bw);
            Assert.Throws<ArgumentException>(() => SharedProgressSnapshot.Read(new NetReader(bw.ToArray())));
        }
        // A single extra byte after a valid snapshot also fails, so Read needs the payload to end
        // exactly where the snapshot does.
        Assert.Throws<ArgumentException>(() => SharedProgressSnapshot.Read(new NetReader(w.ToArray().Concat(new byte[1]).ToArray())));
    }
}
