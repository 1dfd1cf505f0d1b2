/*
 * Checks how the host hands out interactions, purchases and curse state. A guest's
 * challenge-shrine request gets a grant with a token, and killing the shrine's enemies sends that
 * guest its reward chest instead of opening one on the host. The other tests exercise
 * reservations, reward claims, layout records, curse packets, the purchase ledger, receipts and
 * purchase packets directly, each refusing a repeat, a wrong owner or an out-of-range value.
 */
using System;
using System.Linq;
using Il2Cpp;
using Multibonk.Modules.Interactables;
using Multibonk.Modules.Purchases;
using Multibonk.Net;
using Object = UnityEngine.Object;

namespace Multibonk.Tests;

public sealed class InteractableTests : GameTest
{
    [Fact]
    public void ChallengeRunOnTheHostForAGuestSendsItsRewardChestToThatGuestOnly()
    {
        Guests = TestGame.HostRunWithGuests(1);
        var shrine = Object.FindObjectOfType<InteractableShrineChallenge>();
        var p = shrine.transform.position;
        // Interactables are named by the shrine position rounded to whole numbers and joined as
        // x_y_z; (3.6, 0.2, -1.5) gives 4_0_-2, since Math.Round sends halves to the even number.
        string positionId = $"{(int)Math.Round(p.x)}_{(int)Math.Round(p.y)}_{(int)Math.Round(p.z)}";
        Guests[0].Send(new InteractableInteractRequestPacket(positionId, 1));
        // The grant repeats the id and the request number, then carries a token that the reward
        // must repeat.
        var grant = Guests[0].Next(36);
        Assert.Equal((positionId, 1), (grant.ReadString(), grant.ReadInt()));
        long token = grant.ReadLong();
        Assert.True(shrine.done);

        // ToArray iterates a copy of the list, so the kills do not run over the list being walked.
        foreach (var enemy in shrine.enemies.ToArray()) enemy.Kill("test");
        var reward = Guests[0].Next(44);
        Assert.Equal((positionId, token), (reward.ReadString(), reward.ReadLong()));
        // The reward carries the shrine's exact position, not the rounded one in the id.
        Assert.Equal((p.x, p.y, p.z), (reward.ReadFloat(), reward.ReadFloat(), reward.ReadFloat()));
        // No chest is opened on the host, so the reward reaches the guest only.
        Assert.Empty(Object.FindObjectsOfType<OpenChest>());
    }

    [Fact]
    public void ReservationsAndRewardClaimsAreTakenOnceByTheirOwner()
    {
        var reservations = new InteractionReservations();
        // Connection 4 holds this key for player 2; connection 5 cannot take it, and its
        // reservation for player 0 under another key is refused too.
        var grant = reservations.Reserve("chest:-1:1_0_1", "1_0_1", -1, connectionId: 4, playerId: 2);
        Assert.Null(reservations.Reserve("chest:-1:1_0_1", "1_0_1", -1, 5, 3));
        Assert.Null(reservations.Reserve("other", "2_0_2", -1, 5, 0));
        // Complete needs the holding connection and the exact token; the matching call returns the
        // same grant and frees the key.
        Assert.Null(reservations.Complete(grant.Key, 5, 2, grant.Token));
        Assert.Null(reservations.Complete(grant.Key, 4, 2, grant.Token + 1));
        Assert.Same(grant, reservations.Complete(grant.Key, 4, 2, grant.Token));
        Assert.False(reservations.Contains(grant.Key));

        var claims = new ChallengeRewardClaims();
        // A claim counts only after Expect for that exact id, succeeds once, and expecting the
        // same pair again does not reopen it.
        Assert.False(claims.TryClaim(7, "1_0_1"));
        claims.Expect(7, "1_0_1");
        Assert.False(claims.TryClaim(7, "1_0_2"));
        Assert.True(claims.TryClaim(7, "1_0_1"));
        Assert.False(claims.TryClaim(7, "1_0_1"));
        claims.Expect(7, "1_0_1");
        Assert.False(claims.TryClaim(7, "1_0_1"));
    }

    [Fact]
    public void LayoutRecordsAndCurseStatesOutsideTheirBoundsAreRefused()
    {
        // A base record that passes; each case below changes one field from it.
        InteractableLayoutRecord Record() => new() { Kind = -1, ChestType = 1, PrefabName = "Chest", Qw = 1f, Sx = 1f, Sy = 1f, Sz = 1f };
        Assert.True(Record().IsValid());
        var r = Record(); r.Kind = 6; Assert.False(r.IsValid());
        r = Record(); r.PrefabName = ""; Assert.False(r.IsValid());
        r = Record(); r.X = float.NaN; Assert.False(r.IsValid());
        r = Record(); r.Qw = 0.5f; Assert.False(r.IsValid());

        var w = new NetWriter();
        // Matches compares the first four values; Total, ChestsPurchased and ChestPriceIncrease
        // come back unchanged.
        new CurseStatePacket(5, 2, 0, false, 3, 4, 10f).Write(w);
        var read = CurseStatePacket.Read(new NetReader(w.ToArray()));
        Assert.True(read.Matches(5, 2, 0, false));
        Assert.False(read.Matches(5, 2, 1, false));
        Assert.Equal((3, 4, 10f), (read.Total, read.ChestsPurchased, read.ChestPriceIncrease));
        var bad = new NetWriter();
        // Write lets 65 through in the second value, and Read refuses it.
        new CurseStatePacket(5, 65, 0, false, 3).Write(bad);
        Assert.Throws<ArgumentException>(() => CurseStatePacket.Read(new NetReader(bad.ToArray())));
        Assert.Throws<ArgumentException>(() => CurseStatePacket.Read(new NetReader(w.ToArray().Concat(new byte[1]).ToArray())));
    }

    [Fact]
    public void PurchasesDebitOnceRefundOnlyWhenCancelledAndMatchOnlyTheirExactCharge()
    {
        var ledger = new PurchaseLedger();
        int wallet = 30;
        // Debit takes from the local wallet only when it covers the cost and reports whether it
        // did.
        bool Debit(int cost) { if (cost > wallet) return false; wallet -= cost; return true; }
        // Reserve pays through Debit: 30 minus 20 leaves 10.
        var grant = ledger.Reserve(1, 2, request: 1, kind: 0, cost: 20, Debit);
        Assert.Equal(10, wallet);
        // Repeating the same connection, player and request returns the same grant without paying
        // again.
        Assert.Same(grant, ledger.Reserve(1, 2, 1, 0, 20, Debit));
        Assert.Equal(10, wallet);
        Assert.Null(ledger.Reserve(1, 2, 2, 0, 5, Debit));                    // one active grant per connection
        Assert.Null(ledger.Reserve(3, 4, 1, 0, 20, Debit));                   // cannot pay
        Assert.Null(ledger.Reserve(3, 4, 1, 0, 5, Debit));                    // that request was spent
        // Completion from connection 9 is refused; the owner's completion with true gives the 20
        // back, returning the wallet to 30.
        Assert.False(ledger.Complete(9, 2, grant.Token, true, c => wallet += c));
        Assert.True(ledger.Complete(1, 2, grant.Token, true, c => wallet += c));
        Assert.Equal(30, wallet);

        // A receipt for 15 matches only a charge of −15, and only once bound: Bind keeps the first
        // id, and Consume needs that id and works once.
        var receipt = new PurchaseReceipt(15);
        Assert.False(receipt.Matches(0, -15));
        Assert.True(receipt.Bind(8));
        Assert.False(receipt.Bind(9));
        Assert.False(receipt.Consume(8, 15));
        Assert.True(receipt.Consume(8, -15));
        Assert.False(receipt.Consume(8, -15));

        var packet = new PurchasePacket(20) { Seed = 1, Stage = 2, Epoch = 3, Request = 4, Kind = 1, Cost = 15 };
        var w = new NetWriter();
        packet.Write(w);
        var read = PurchasePacket.Read(20, new NetReader(w.ToArray()));
        Assert.Equal((1, 2, 3L, 4L, 1, 15), (read.Seed, read.Stage, read.Epoch, read.Request, read.Kind, read.Cost));
        // Epoch 0, Kind 2 and Result 3 are each written without complaint and refused on Read.
        foreach (var bad in new[] { new PurchasePacket(20) { Epoch = 0 }, new PurchasePacket(20) { Epoch = 1, Kind = 2 }, new PurchasePacket(20) { Epoch = 1, Result = 3 } })
        {
            var bw = new NetWriter();
            bad.Write(bw);
            Assert.Throws<ArgumentException>(() => PurchasePacket.Read(20, new NetReader(bw.ToArray())));
        }
    }
}
