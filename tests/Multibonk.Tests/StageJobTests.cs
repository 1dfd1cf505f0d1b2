using System;
using System.Linq;
using System.Text.Json;
using System.Threading;

namespace Multibonk.Tests;

/// <summary>Jobs that move the run on: waves, the boss arena and portal, the final fight, and the end of the run.</summary>
public sealed class StageJobTests
{
    private static int Int(JsonElement status, string name) => status.GetProperty(name).GetInt32();

    [Fact]
    public void HostTimelineBossArenaAndPortalTakeEveryoneToTheFinalFight()
    {
        using var games = new TwoGamesInRun();
        var (A, B) = (games.A, games.B);
        // The first wave of the host's timeline is replayed on the client.
        B.WaitFor(s => s.GetProperty("nativeTimeline").GetProperty("eventIndex").GetInt32() >= 0, seconds: 20);
        A.Act("kill_enemies");

        var spawner = A.Status().GetProperty("bossSpawners")[0];
        B.Run("teleport", new { x = spawner[0].GetSingle(), y = 0, z = spawner[2].GetSingle() });
        Assert.False(B.Run("interact", new { target = "boss" }).GetProperty("interacted").GetBoolean());
        A.WaitFor(s => s.GetProperty("bossStates")[0].GetProperty("remaining").GetInt32() == 1);
        B.WaitFor(s => s.GetProperty("bossStates")[0].GetProperty("remaining").GetInt32() == 1);
        A.Act("kill_enemies");
        B.WaitFor(s => s.GetProperty("bossStates")[0] is var b && b.GetProperty("defeated").GetInt32() == 1 && b.GetProperty("portalObject").GetBoolean());

        B.Run("teleport", new { x = 30, y = 0, z = 36 });
        B.Run("interact", new { target = "portal" });
        A.WaitFor(s => Int(s, "stageIndex") == 1 && s.GetProperty("localGameplayReady").GetBoolean());
        B.WaitFor(s => Int(s, "stageIndex") == 1 && s.GetProperty("localGameplayReady").GetBoolean());

        Assert.Contains("Authority only", B.Act("complete_stage_timer").GetProperty("error").GetString());
        A.Act("complete_stage_timer");
        B.WaitFor(s => s.GetProperty("nativeTimeline").GetProperty("finalSwarmStarted").GetBoolean());

        // The final fight: the host's phase, shield and pylon charge reach the client.
        A.Act("load_final_stage");
        B.Act("load_final_stage");
        A.WaitFor(s => s.GetProperty("isFinalBossStage").GetBoolean() && s.GetProperty("localGameplayReady").GetBoolean());
        B.WaitFor(s => s.GetProperty("isFinalBossStage").GetBoolean() && s.GetProperty("localGameplayReady").GetBoolean());
        A.Act("kill_enemies");
        A.Run("interact", new { target = "final_boss" });
        var fight = A.WaitFor(s => s.GetProperty("finalFight").GetProperty("phase").GetInt32() == 1).GetProperty("finalFight");
        Assert.True(fight.GetProperty("invulnerable").GetBoolean());
        B.WaitFor(s => s.GetProperty("finalFight") is var f && f.GetProperty("phase").GetInt32() == 1 && f.GetProperty("invulnerable").GetBoolean());
        foreach (var pylon in fight.GetProperty("pylons").EnumerateArray().Where(p => p.GetProperty("selected").GetBoolean()))
        {
            A.Run("teleport", new { x = pylon.GetProperty("x").GetSingle(), y = 0, z = pylon.GetProperty("z").GetSingle() });
            A.WaitFor(s => s.GetProperty("finalFight").GetProperty("pylons")[pylon.GetProperty("i").GetInt32()].GetProperty("completed").GetBoolean());
        }
        A.WaitFor(s => !s.GetProperty("finalFight").GetProperty("invulnerable").GetBoolean());
        B.WaitFor(s => !s.GetProperty("finalFight").GetProperty("invulnerable").GetBoolean());
    }

    [Fact]
    public void SharedProgressAndDowningReachEveryPeerAndEveryoneDownEndsTheRun()
    {
        using var games = new TwoGamesInRun();
        var (A, B) = (games.A, games.B);
        A.Act("kill_enemies");
        var before = A.Status();
        B.Act("gold", new { amount = 30 });
        A.Act("grant_xp");
        var a = A.WaitFor(s => Int(s, "goldInt") == Int(before, "goldInt") + 30 && Int(s, "xp") == Int(before, "xp") + 10);
        B.WaitFor(s => Int(s, "goldInt") == Int(a, "goldInt") && Int(s, "xp") == Int(a, "xp") && Int(s, "level") == Int(a, "level"));
        // A spend past the balance is refused as a whole.
        B.Act("gold", new { amount = -1000 });
        Thread.Sleep(800);
        Assert.Equal(Int(a, "goldInt"), Int(A.Status(), "goldInt"));
        Assert.True(A.Logged("Rejected shared spend/gain outside pool balance/bounds."));

        B.Act("down");
        var downed = B.WaitFor(s => s.GetProperty("localDowned").GetBoolean());
        Assert.False(downed.GetProperty("isGameOver").GetBoolean());
        Assert.True(A.Logged("Client uuid=2 reported death (downed)."));
        A.Act("down");
        A.WaitFor(s => s.GetProperty("isGameOver").GetBoolean());
        B.WaitFor(s => s.GetProperty("isGameOver").GetBoolean() && s.GetProperty("runSummaryVisible").GetBoolean());
    }
}
