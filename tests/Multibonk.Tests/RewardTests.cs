/*
 * Tests of reward-choice pausing, shared encounter rewards and the state digest check. The first
 * two run in a hosted game with RawPeer guests. The third checks RewardChoiceState and packet
 * validation directly. The last makes this process the client of a RawHost and reads the SyncCheck
 * status line.
 */
using System;
using System.Linq;
using Il2CppAssets.Scripts.Managers;
using Il2CppAssets.Scripts.UI.InGame.Levelup;
using Il2CppAssets.Scripts.UI.InGame.Rewards;
using Il2CppAssets.Scripts.Utility;
using Multibonk.Modules;
using Multibonk.Modules.Diagnostics;
using Multibonk.Modules.RewardChoices;
using Multibonk.Modules.SharedRewards;
using Multibonk.Net;

namespace Multibonk.Tests;

public sealed class RewardTests : GameTest
{
    [Fact]
    public void AGuestsOpenRewardHoldsTheHostPausedAndShowsWhoItWaitsFor()
    {
        Guests = TestGame.HostRunWithGuests(1);
        int seed = ModuleHost.Session.RunSeed;
        // The third value orders reports: 4 after 5 is ignored and 6 is applied. A last value of 4
        // shows up as a chest reward in the GUI text, and the last report's 0 releases the pause.
        Guests[0].Send(new RewardChoiceReport(seed, 0, 5, 4));
        TestGame.FramesUntil(() => ModuleHost.RewardChoices.HoldsPause && MyTime.paused);
        // The GUI text is captured between BeginGui and the mod's OnGUI call.
        StandIn.Engine.BeginGui();
        TestGame.Mod.OnGUI();
        Assert.Contains("Waiting for guest0 choosing a chest reward", StandIn.Engine.GuiText);
        Guests[0].Send(new RewardChoiceReport(seed, 0, 4, 0));   // older: ignored
        TestGame.FramesUntil(() => true);
        Assert.True(ModuleHost.RewardChoices.HoldsPause);
        Guests[0].Send(new RewardChoiceReport(seed, 0, 6, 0));
        TestGame.FramesUntil(() => !ModuleHost.RewardChoices.HoldsPause && !MyTime.paused);
    }

    [Fact]
    public void AnEncounterEarnedByOnePlayerOpensForTheOtherEligiblePlayers()
    {
        Guests = TestGame.HostRunWithGuests(2);
        var world = new SharedRewardWorld(ModuleHost.Session.RunSeed, 0, (int)MapController.currentMap.eMap, false);
        // The second guest receives the shared encounter as packet 58 with a matching world, and
        // this process opens the chest window as well.
        Guests[0].Send(new SharedRewardRequestPacket(world, 1, (int)EEncounter.ChestNormal));
        var shared = SharedRewardPacket.Read(Guests[1].Next(58));
        Assert.Equal((int)EEncounter.ChestNormal, shared.Encounter);
        Assert.True(shared.World.Matches(world));
        TestGame.FramesUntil(() => UnityEngine.Object.FindObjectOfType<EncounterWindows>().activeEncounterWindow is Il2Cpp.ChestWindowUi);

        // A request for another world, or for an encounter that is not shared, opens nothing.
        UnityEngine.Object.FindObjectOfType<EncounterWindows>().activeEncounterWindow.OnClose();
        // A request for another seed opens nothing. A request for the merchant, which is not
        // shared, makes the host drop the requesting guest.
        Guests[0].Send(new SharedRewardRequestPacket(new SharedRewardWorld(world.Seed + 1, 0, world.Map, false), 2, (int)EEncounter.ChestNormal));
        TestGame.FramesUntil(() => true);
        Assert.Null(UnityEngine.Object.FindObjectOfType<EncounterWindows>().activeEncounterWindow);
        Guests[0].Send(new SharedRewardRequestPacket(world, 3, (int)EEncounter.Merchant));
        TestGame.FramesUntil(() => Guests[0].Dropped);
    }

    [Fact]
    public void ChoiceTablesKeepTheNewestReportAndRejectMalformedPackets()
    {
        var state = new RewardChoiceState();
        // A repeated second value is refused, as are a first value of 0 and a last value of 13. A
        // newer report with 0 closes the entry, so nothing stays open.
        Assert.True(state.Apply(2, 1, 4));
        Assert.False(state.Apply(2, 1, 0));
        Assert.False(state.Apply(0, 5, 1));
        Assert.False(state.Apply(3, 1, 13));
        Assert.True(state.AnyOpen);
        Assert.True(state.Apply(2, 2, 0));
        Assert.False(state.AnyOpen);
        Assert.True(RewardChoiceState.HoldsClientPause(0, 3, 2, Array.Empty<RewardChoiceState.Entry>()));
        Assert.False(RewardChoiceState.HoldsClientPause(0, 2, 2, Array.Empty<RewardChoiceState.Entry>()));
        Assert.True(RewardChoiceState.HoldsClientPause(0, 2, 2, new[] { new RewardChoiceState.Entry(3, 1, 1) }));
        Assert.Equal("a merchant reward", RewardChoiceState.Label(8));

        var w = new NetWriter();
        // A snapshot listing the same first value twice fails on Read, and so does a report whose
        // last value is 13.
        new RewardChoiceSnapshot(1, 0, 2, 1, new[] { new RewardChoiceState.Entry(2, 1, 4), new RewardChoiceState.Entry(2, 2, 4) }).Write(w);
        Assert.Throws<ArgumentException>(() => RewardChoiceSnapshot.Read(new NetReader(w.ToArray())));
        var r = new NetWriter();
        new RewardChoiceReport(1, 0, 1, 13).Write(r);
        Assert.Throws<ArgumentException>(() => RewardChoiceReport.Read(new NetReader(r.ToArray())));
    }

    [Fact]
    public void ClientReportsWhetherItsStateMatchesTheHostDigest()
    {
        using var host = new RawHost();
        host.StartRun(seed: 9);
        var gold = Il2CppAssets.Scripts.Actors.Player.MyPlayer.Instance.inventory.goldInt;
        // The first digest copies this client's own timers and gold, so sequence 0 is logged as
        // OK.
        host.Send(new StateDigestPacket { Sequence = 0, StageTime = MyTime.stageTimer, RunTime = MyTime.runTimer, Gold = gold, Level = 1, EngineEnemies = -1 });
        TestGame.FramesUntil(() => Log.LastStatus.Contains("[SyncCheck] #0 OK"));
        // The second digest skips sequence 1 and moves the stage clock and the gold away from the
        // local values, so the drift line names the sequence jump, the clock and the host's gold.
        host.Send(new StateDigestPacket { Sequence = 2, StageTime = MyTime.stageTimer + 30f, RunTime = MyTime.runTimer, Gold = gold + 5, Level = -1, EngineEnemies = -1 });
        TestGame.FramesUntil(() => Log.LastStatus.Contains("[SyncCheck] #2 drift"));
        Assert.Contains("sequence jumped 0->2", Log.LastStatus);
        Assert.Contains("stage clock drift", Log.LastStatus);
        Assert.Contains($"gold host={gold + 5}", Log.LastStatus);
    }
}
