/*
 * Runs the mod inside this process's game and plays the other side by hand. A RawHost feeds
 * packets to the local client, or guests from TestGame.HostRunWithGuests send them to the local
 * host. TestGame.FramesUntil then advances frames until the effect shows on MyTime or on the
 * RunState module. GameTest's Dispose drops Guests and returns to the main menu after each test.
 */
using System;
using Il2Cpp;
using Il2CppAssets.Scripts.Utility;
using Multibonk.Modules;
using Multibonk.Modules.RunState;
using Multibonk.Modules.TimeSync;
using Multibonk.Net;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Multibonk.Tests;

public sealed class RunStateTests : GameTest
{
    [Fact]
    public void ClientTakesTheHostClockOnlyPastTheDriftToleranceAndFollowsItsPauseAndTimeScale()
    {
        // Disposed at the end of the test, before GameTest resets the game.
        using var host = new RawHost();
        host.StartRun(seed: 3);
        float stage = MyTime.stageTimer;
        // A clock 0.2 seconds ahead should stay under the drift tolerance. After one frame of 1/30
        // second, the stage timer may only have advanced locally and stays within stage + 0.15.
        host.Send(new TimeSyncPacket(stage + 0.2f, MyTime.runTimer + 0.2f, false));
        TestGame.FramesUntil(() => true);
        Assert.InRange(MyTime.stageTimer, stage, stage + 0.15f);

        // A far-off clock with the pause flag is taken exactly, and it pauses the client.
        host.Send(new TimeSyncPacket(100f, 200f, true));
        TestGame.FramesUntil(() => MyTime.paused);
        Assert.Equal((100f, 200f), (MyTime.stageTimer, MyTime.runTimer));
        host.Send(new UnpauseGamePacket());
        TestGame.FramesUntil(() => !MyTime.paused);
        // A NaN stage timer marked as paused is ignored: the client stays unpaused.
        host.Send(new TimeSyncPacket(float.NaN, 1f, true));
        TestGame.FramesUntil(() => true);
        Assert.False(MyTime.paused);

        // A slow-down with a 3 second duration is applied.
        host.Send(new TimeScalePacket(0.5f, 3f));
        TestGame.FramesUntil(() => MyTime.timeScale == 0.5f);
        // A speed-up without a duration is applied, not taken for a reset.
        host.Send(new TimeScalePacket(2f, 0f));
        TestGame.FramesUntil(() => MyTime.timeScale == 2f);
    }

    [Fact]
    public void ClientWorldUsesBecomeRequestsToTheHostAndItsTimelineWaitsForTheHost()
    {
        using var host = new RawHost();
        host.StartRun(seed: 4);
        // As a client, the local game must not start timeline events or world interactions by
        // itself.
        Assert.False(ModuleHost.RunState.ShouldAllowTimelineEvent());
        Assert.False(ModuleHost.RunState.ShouldAllowWorldInteraction());
        var spawner = Object.FindObjectOfType<InteractableBossSpawner>();
        MyPlayerAt(spawner.transform.position);
        // Using the boss spawner returns false and leaves it inactive; a request goes to the host
        // instead.
        Assert.False(spawner.Interact());
        Assert.False(spawner.activated);
        var request = host.Next(16);
        // The request holds three floats, the position the player was placed at on the spawner.
        Assert.Equal((30f, 0f, 30f), (request.ReadFloat(), request.ReadFloat(), request.ReadFloat()));

        // The host's wave is replayed here.
        host.Send(new WaveStartPacket(0));
        // Replaying wave 0 from the host moves the local summoner's timeline to event 0.
        TestGame.FramesUntil(() => EnemyManagerTimeline() == 0);
    }

    [Fact]
    public void LevelUpHoldsTheHostPausedUntilEveryLoadedPlayerHasChosen()
    {
        // One guest joins as uuid 2 and reports the host's world, so it counts as loaded.
        Guests = TestGame.HostRunWithGuests(1);
        Guests[0].Send(new LevelupStartedPacket());
        // The guest's level-up holds the host paused and shows a waiting overlay.
        TestGame.FramesUntil(() => ModuleHost.RunState.HoldsLevelUpPause && MyTime.paused);
        Assert.StartsWith("Waiting for other players to choose", ModuleHost.RunState.LevelUpOverlayText());
        Guests[0].Send(new LevelupDonePacket());
        // Once the guest is done, the host sends it a reply whose first int must be positive. The
        // pause and overlay are then released.
        int cycle = Guests[0].Next(31).ReadInt();
        Assert.True(cycle > 0);
        TestGame.FramesUntil(() => !ModuleHost.RunState.HoldsLevelUpPause && !MyTime.paused);
        Assert.Null(ModuleHost.RunState.LevelUpOverlayText());

        // The host has chosen and holds the pause for the guest when the session ends: the game runs again.
        Guests[0].Send(new LevelupStartedPacket());
        TestGame.FramesUntil(() => ModuleHost.RunState.HoldsLevelUpPause);
        // The host opens and closes its own level-up screen while the guest is still choosing, so
        // the pause stays held.
        var screen = Object.FindObjectOfType<LevelupScreen>();
        screen.ShowLevelupScreen();
        screen.CloseLevelupScreen();
        TestGame.FramesUntil(() => ModuleHost.RunState.LevelUpOverlayText() != null && MyTime.paused);
        // Ending the session has to release the held pause.
        Net.Net.StopAll();
        TestGame.FramesUntil(() => !MyTime.paused);
    }

    /// <summary>
    /// Moves the local player, so the spawner's interaction happens where the spawner stands.
    /// </summary>
    private static void MyPlayerAt(Vector3 position) => Il2CppAssets.Scripts.Actors.Player.MyPlayer.Instance.transform.position = position;

    private static int EnemyManagerTimeline() => Il2CppAssets.Scripts.Managers.EnemyManager.Instance.summonerController.currentTimelineEvent;
}
