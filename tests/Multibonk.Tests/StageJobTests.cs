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
        // Each phase shields the boss until its lit pylons are charged: A stands on one and B on the other.
        void BreakShield(int phase)
        {
            Func<JsonElement, bool> shielded = s => s.GetProperty("finalFight") is var f && f.GetProperty("phase").GetInt32() == phase && f.GetProperty("invulnerable").GetBoolean();
            var fight = A.WaitFor(shielded).GetProperty("finalFight");
            B.WaitFor(shielded);
            var players = new[] { A, B };
            int n = 0;
            foreach (var pylon in fight.GetProperty("pylons").EnumerateArray().Where(p => p.GetProperty("selected").GetBoolean()))
                players[n++ % 2].Run("teleport", new { x = pylon.GetProperty("x").GetSingle(), y = 0, z = pylon.GetProperty("z").GetSingle() });
            A.WaitFor(s => !s.GetProperty("finalFight").GetProperty("invulnerable").GetBoolean());
            B.WaitFor(s => !s.GetProperty("finalFight").GetProperty("invulnerable").GetBoolean());
        }
        BreakShield(1);

        // The host beats the boss through its other phases; the players' weapons land the last hit.
        JsonElement Boss() => A.Status().GetProperty("bossHealth").GetProperty("bosses")[0];
        int bossId = Boss().GetProperty("hostId").GetInt32();
        foreach (var (phase, left) in new[] { (2, 900f), (3, 400f) })
        {
            A.Act("native_boss_hit", new { hostId = bossId, amount = Boss().GetProperty("hp").GetSingle() - left });
            BreakShield(phase);
        }
        // The hit leaves the boss one point of health; it is taken again when a weapon hit came between.
        JsonElement boss;
        do boss = Boss();
        while (!A.Act("native_boss_hit", new { hostId = bossId, amount = boss.GetProperty("hp").GetSingle() - 1 }).GetProperty("ok").GetBoolean());
        A.Run("teleport", new { x = boss.GetProperty("pos")[0].GetSingle(), y = 0, z = boss.GetProperty("pos")[2].GetSingle() });
        A.WaitFor(s => s.GetProperty("finalFight").GetProperty("defeated").GetBoolean());

        // The guest leaves through the ending portal the host sent it, and the run ends in victory on both.
        var exit = B.WaitFor(s => s.GetProperty("finalPortals").GetArrayLength() == 1).GetProperty("finalPortals")[0];
        B.Run("teleport", new { x = exit[0].GetSingle(), y = 0, z = exit[2].GetSingle() - 2 });
        B.Run("interact", new { target = "final_portal" });
        A.WaitFor(s => s.GetProperty("isGameOver").GetBoolean() && s.GetProperty("victoryVisible").GetBoolean());
        B.WaitFor(s => s.GetProperty("isGameOver").GetBoolean() && s.GetProperty("victoryVisible").GetBoolean());
        Assert.True(A.Logged("Ran server portal interaction on behalf of uuid=2."));
        Assert.True(B.Logged("Replayed host stage transition through the local portal."));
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
