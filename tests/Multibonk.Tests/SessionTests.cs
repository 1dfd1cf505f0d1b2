/*
 * Hosts a session in this process and joins it with RawPeer clients that send packets by hand and
 * read the host's replies. The tests cover rosters, refusals, character choice, run start, load
 * reporting and movement relay. Join records each peer in _peers, so Dispose can close them all
 * before TestGame.Reset ends the session and loads the main menu. Each test therefore hosts
 * afresh. The host takes uuid 1, and joiners are numbered 2, 3 and on in join order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Il2Cpp;
using Il2CppAssets.Scripts.Actors.Player;
using Il2CppAssets.Scripts.Managers;
using Multibonk.Modules;
using Multibonk.Modules.Players;
using Multibonk.Modules.Session;
using Multibonk.Net;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Multibonk.Tests;

/// <summary>This process hosts; hand-driven peers are its clients.</summary>
public sealed class SessionTests : IDisposable
{
    /// <summary>
    /// Every peer opened by Join, closed in Dispose.
    /// </summary>
    private readonly List<RawPeer> _peers = new();

    public void Dispose()
    {
        // Peers close before the reset, so the session sees them leave before it is stopped.
        foreach (var peer in _peers) peer.Dispose();
        TestGame.Reset();
    }

    /// <summary>
    /// The version defaults to the host's own, and passing another one tests the refusal.
    /// </summary>
    private RawPeer Join(int port, string name, int version = SessionModule.ModVersion)
    {
        var peer = new RawPeer(port);
        _peers.Add(peer);
        peer.Send(new JoinLobbyPacket(version, name));
        return peer;
    }

    private static SessionModule Session => ModuleHost.Session;

    [Fact]
    public void HostGivesEachJoinerAUuidAndListsItFirstInItsRoster()
    {
        int port = TestGame.Host();
        // The host is uuid 1 and counts both as the local player and as a participant.
        Assert.Equal(1, Session.LocalUuid);
        Assert.True(Session.GetPlayer(1).IsLocal && Session.GetPlayer(1).IsParticipant);

        var first = Join(port, "first");
        // A roster lists the receiving player first, then the rest in uuid order. The first joiner
        // gets [2, 1]; after the second joins, the second gets [3, 1, 2] and the first gets [2, 1,
        // 3].
        Assert.Equal(new ushort[] { 2, 1 }, first.NextRoster().Select(p => p.Uuid));
        var second = Join(port, "second");
        var roster = second.NextRoster();
        Assert.Equal(new ushort[] { 3, 1, 2 }, roster.Select(p => p.Uuid));
        Assert.Equal("second", roster[0].Name);
        Assert.Equal(new ushort[] { 2, 1, 3 }, first.NextRoster().Select(p => p.Uuid));
        Assert.Equal(3, Session.Players().Count());
        // The host's connection record for a player carries that player's uuid.
        Assert.Equal(2, Session.GetPlayer(2).Connection.PlayerUuid);
    }

    [Fact]
    public void JoinOfAnotherModVersionIsRefused()
    {
        int port = TestGame.Host();
        // A joiner one version ahead is dropped, and only the host stays in the session.
        var stranger = Join(port, "stranger", SessionModule.ModVersion + 1);
        TestGame.FramesUntil(() => stranger.Dropped);
        Assert.Single(Session.Players());
    }

    [Fact]
    public void LeavingPlayerIsDroppedFromEveryRoster()
    {
        int port = TestGame.Host();
        var leaving = Join(port, "leaving");
        leaving.NextRoster();
        var staying = Join(port, "staying");
        staying.NextRoster();
        LobbyPlayer left = null;
        // The handler is removed in finally because the Session module outlives this test.
        Action<LobbyPlayer> onLeft = p => left = p;
        Session.PlayerLeft += onLeft;
        try
        {
            // Closing the peer's connection is the leave: the remaining peer gets [3, 1], and uuid
            // 2 is removed from the host.
            leaving.Dispose();
            Assert.Equal(new ushort[] { 3, 1 }, staying.NextRoster().Select(p => p.Uuid));
            Assert.Equal(2, left.Uuid);
            Assert.Null(Session.GetPlayer(2));
        }
        finally { Session.PlayerLeft -= onLeft; }
    }

    [Fact]
    public void CharacterChoicesReachEveryPeer()
    {
        int port = TestGame.Host();
        var guest = Join(port, "guest");
        guest.NextRoster();

        // The host relays the guest's pick back with the picker's uuid (2) and stores it on that
        // player.
        guest.Send(new SelectCharacterPacket("Ranger"));
        var relayed = guest.Next(1);
        Assert.Equal((2, "Ranger"), (relayed.ReadUShort(), relayed.ReadString()));
        Assert.Equal("Ranger", Session.GetPlayer(2).Character);

        // The host's own pick through the character menu reaches the guest with uuid 1.
        TestGame.SelectCharacter(ECharacter.Mage);
        var hostChoice = guest.Next(1);
        Assert.Equal((1, "Mage"), (hostChoice.ReadUShort(), hostChoice.ReadString()));
        Assert.Equal("Mage", Session.GetPlayer(1).Character);
    }

    /// <summary>Hosts, lets a guest join and starts the run; returns the guest.</summary>
    private RawPeer StartRunWithGuest(out int seed)
    {
        int port = TestGame.Host();
        var guest = Join(port, "guest");
        guest.NextRoster();
        Mod.RequestStartGame();
        // The start-of-run reply to the guest begins with the run seed.
        seed = guest.Next(2).ReadInt();
        TestGame.FramesUntil(() => Session.LocalGameplayReady);
        return guest;
    }

    [Fact]
    public void StartGameStartsTheRunForEveryoneAndOtherLocalStartsAreRefused()
    {
        int port = TestGame.Host();
        // Starting a map from the menu while hosting does nothing: after a frame the game is still
        // in the main menu.
        Object.FindObjectOfType<MainMenu>().GoToMapSelection();
        Object.FindObjectOfType<MapSelectionUi>().StartMap();
        TestGame.FramesUntil(() => true);
        Assert.True(MapController.IsMainMenu());

        var guest = Join(port, "guest");
        guest.NextRoster();
        Mod.RequestStartGame();
        int seed = guest.Next(2).ReadInt();
        // The seed sent to the guest equals the session's run seed.
        Assert.Equal(Session.RunSeed, seed);
        TestGame.FramesUntil(() => Session.LocalGameplayReady);
        Assert.False(MapController.IsMainMenu());
        // Once the run has begun, another local start is refused.
        Assert.False(Session.LocalRunStartAllowed());
    }

    [Fact]
    public void ClientCountsAsLoadedOnlyOnceItReportsTheHostsWorld()
    {
        var guest = StartRunWithGuest(out _);
        var loaded = new List<ushort>();
        Action<LobbyPlayer> onLoaded = p => loaded.Add(p.Uuid);
        Session.PlayerGameLoaded += onLoaded;
        try
        {
            // A report of a different stage does not count as loaded.
            var elsewhere = TestGame.World();
            elsewhere.Stage++;
            guest.Send(elsewhere);
            TestGame.FramesUntil(() => true);
            Assert.False(Session.IsPlayerGameLoaded(2));

            // A matching report is answered with a spawn position equal to where the host player
            // stands, here (5, 0, 6).
            MyPlayer.Instance.transform.position = new Vector3(5f, 0f, 6f);
            guest.Send(TestGame.World());
            var spawn = guest.Next(34);
            Assert.Equal((5f, 0f, 6f), (spawn.ReadFloat(), spawn.ReadFloat(), spawn.ReadFloat()));
            Assert.True(Session.IsPlayerGameLoaded(2));
            // The loaded event fires once, for uuid 2 only.
            Assert.Equal(new ushort[] { 2 }, loaded);

            // A new stage is a new world: the guest has to report again.
            MapController.LoadNextStage();
            Assert.False(Session.IsPlayerGameLoaded(2) || Session.LocalGameplayReady);
        }
        finally { Session.PlayerGameLoaded -= onLoaded; }
    }

    [Fact]
    public void MovementGoesThroughTheHostToEveryLoadedPeer()
    {
        var mover = StartRunWithGuest(out _);
        // The watcher joins after the mover and so gets uuid 3.
        var watcher = Join(HostConfiguration.Current.Port, "watcher");
        mover.Send(TestGame.World());
        watcher.Send(TestGame.World());
        TestGame.FramesUntil(() => Session.IsPlayerGameLoaded(2) && Session.IsPlayerGameLoaded(3));

        mover.Send(new PlayerMovePacket(new Vector3(3f, 0f, 4f)));
        mover.Send(new PlayerRotatePacket(new Vector3(0f, 90f, 0f)));
        var relayed = watcher.Next(7);
        // The watcher receives the mover's move tagged with uuid 2 and the same position.
        Assert.Equal((2, 3f, 0f, 4f), (relayed.ReadUShort(), relayed.ReadFloat(), relayed.ReadFloat(), relayed.ReadFloat()));
        var turned = watcher.Next(8);
        Assert.Equal((2, 0, 63, 0), (turned.ReadUShort(), turned.ReadByte(), turned.ReadByte(), turned.ReadByte()));

        PlayerSyncModule.ServerPlayerProxy proxy = null;
        // proxy is assigned inside the condition, so it holds the last proxy found for uuid 2 once
        // the loop ends.
        TestGame.FramesUntil(() => (proxy = ModuleHost.PlayerSync.ServerPlayerProxies().FirstOrDefault(p => p.Uuid == 2)) != null
            && proxy.Transform.position == new Vector3(3f, 0f, 4f));
        // The precision of 1 compares the yaw rounded to one decimal place.
        Assert.Equal(90f, proxy.Transform.eulerAngles.y, 1);
        Assert.Equal(new Vector3(3f, 0f, 4f), ModuleHost.PlayerSync.GetLatestPosition(2));

        MyPlayer.Instance.transform.position = new Vector3(-1f, 0f, 2f);
        ushort uuid;
        NetReader moved;
        // Skips the mover's incoming packets until one is from uuid 1 with x = -1. The x is read
        // only for uuid 1 packets.
        do { moved = mover.Next(7); uuid = moved.ReadUShort(); } while (uuid != 1 || moved.ReadFloat() != -1f);

        // A dead remote player loses its server proxy, and reviving restores it.
        ModuleHost.PlayerSync.MarkRemoteDead(2);
        Assert.DoesNotContain(ModuleHost.PlayerSync.ServerPlayerProxies(), p => p.Uuid == 2);
        ModuleHost.PlayerSync.ReviveRemote(2);
        Assert.Contains(ModuleHost.PlayerSync.ServerPlayerProxies(), p => p.Uuid == 2);
    }
}
