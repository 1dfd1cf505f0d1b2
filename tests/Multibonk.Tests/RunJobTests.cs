/*
 * Drives two game processes, A and B, shared by the whole class through one TwoGamesInRun fixture,
 * and checks the JSON status each reports. Act and Run send commands over a control socket, Status
 * reads a snapshot, and WaitFor returns the first snapshot that meets a condition. Each test does
 * something on one peer and waits for its effect on the other. A holds authority, while B's
 * authority-only commands come back with an "Authority only" error. All tests share the same run,
 * so most checks compare against a snapshot taken first rather than fixed values.
 */
using System;
using System.Linq;
using System.Text.Json;
using System.Threading;

namespace Multibonk.Tests;

/// <summary>Jobs inside one run, between two game processes driven through their control sockets.</summary>
public sealed class RunJobTests : IClassFixture<TwoGamesInRun>
{
    /// <summary>
    /// The fixture's two peers, copied once so every test in the class talks to the same pair of
    /// processes.
    /// </summary>
    private readonly GameProcess A, B;

    public RunJobTests(TwoGamesInRun games)
    {
        A = games.A;
        B = games.B;
    }

    /// <summary>
    /// Reads a float field from a status snapshot; a missing or non-numeric field throws, which
    /// fails the test.
    /// </summary>
    private static float F(JsonElement status, string name) => status.GetProperty(name).GetSingle();

    [Fact]
    public void HostPauseAndClocksReachTheClient()
    {
        // The host pauses, and the client must show the same paused flag before the host resumes.
        Assert.True(A.Act("pause").GetProperty("ok").GetBoolean());
        B.WaitFor(s => s.GetProperty("paused").GetBoolean());
        A.Act("resume");
        var b = B.WaitFor(s => !s.GetProperty("paused").GetBoolean());
        var a = A.Status();
        // B's snapshot is taken before A's, so the clocks may differ by the time between them; 1.5
        // seconds allows for that.
        Assert.InRange(Math.Abs(F(a, "stageTimer") - F(b, "stageTimer")), 0f, 1.5f);
        Assert.InRange(Math.Abs(F(a, "runTimer") - F(b, "runTimer")), 0f, 1.5f);
        Assert.Contains("Authority only", B.Act("pause").GetProperty("error").GetString());
    }

    [Fact]
    public void EveryPeerBuildsOneLayoutAndSharesExploredFog()
    {
        // Both peers must report the same chest layout, compared as the raw JSON text of the
        // array.
        Assert.Equal(A.Status().GetProperty("chests").ToString(), B.Status().GetProperty("chests").ToString());
        // A shrine used here is hidden on the host and kept as done by its user.
        string unused(GameProcess game) => string.Join(";", game.Status().GetProperty("shrines").EnumerateArray()
            .Where(x => x.GetProperty("done").ValueKind != JsonValueKind.True).Select(x => x.GetProperty("kind") + "@" + x.GetProperty("pos")));
        // Unused shrines are compared as "kind@pos" strings joined with ';', so the order of the
        // arrays must match as well as their content.
        Assert.Equal(unused(A), unused(B));
        // B walks forward for one second, and the 1.2 second sleep lets the move finish before the
        // counts are read.
        B.Run("move", new { x = 0, z = 1, duration = 1 });
        Thread.Sleep(1200);
        int visited(GameProcess game) => game.Status().GetProperty("mapSync").GetProperty("visitedCount").GetInt32();
        // Waits up to 8 seconds for the two visited counts to match; if they never do, the assert
        // below reports the difference.
        var deadline = DateTime.UtcNow.AddSeconds(8);
        while (visited(A) != visited(B) && DateTime.UtcNow < deadline) Thread.Sleep(200);
        Assert.Equal(visited(A), visited(B));
    }

    [Fact]
    public void HostEnemiesAppearOnTheClientTakeItsHitsAndDieThere()
    {
        A.Run("spawn_boss");
        // Takes the first listed boss on the host; its hostId is the key that links it to its
        // replica on the client.
        var boss = A.Status().GetProperty("bossHealth").GetProperty("bosses")[0];
        int bossId = boss.GetProperty("hostId").GetInt32();
        // Waits until B lists a boss with the same hostId, then takes that entry to compare its
        // name.
        var replica = B.WaitFor(s => s.GetProperty("bossHealth").GetProperty("bosses").EnumerateArray().Any(b => b.GetProperty("hostId").GetInt32() == bossId))
            .GetProperty("bossHealth").GetProperty("bosses").EnumerateArray().First(b => b.GetProperty("hostId").GetInt32() == bossId);
        Assert.Equal(boss.GetProperty("enemyName").GetString(), replica.GetProperty("enemyName").GetString());

        // A client's hit on an ordinary enemy is applied by the host.
        A.WaitFor(s => s.GetProperty("hostEnemyCount").GetInt32() > 1, seconds: 20);
        // Picks the first host enemy whose id is not the boss, once the host has more than one.
        var ordinary = A.Status().GetProperty("hostEnemies").EnumerateArray().Select(e => e.GetProperty("id").GetInt32()).First(id => id != bossId);
        // The client has to know the enemy before it can hit it, so the test waits for its replica
        // first.
        B.WaitFor(s => s.GetProperty("replicatedEnemies").EnumerateArray().Any(e => e.GetProperty("id").GetInt32() == ordinary));
        // execute is false, so this is a plain hit; the host then records it as its last remote
        // hit with this id.
        var hit = B.Act("native_client_hit", new { hostId = ordinary, execute = false });
        Assert.True(hit.GetProperty("ok").GetBoolean(), hit.ToString());
        A.WaitFor(s => s.GetProperty("lastRemoteHit").ValueKind == JsonValueKind.Object
            && s.GetProperty("lastRemoteHit").GetProperty("hostId").GetInt32() == ordinary);

        A.Act("kill_enemies");
        // After the host kills everything, neither the boss nor the ordinary enemy may remain in
        // the client's replicated list.
        B.WaitFor(s => !s.GetProperty("replicatedEnemies").EnumerateArray().Any(e => e.GetProperty("id").GetInt32() is var id && (id == bossId || id == ordinary)));
        Assert.Contains("Authority only", B.Act("kill_enemies").GetProperty("error").GetString());
    }

    [Fact]
    public void HostPickupsAppearOnTheClientAndTheFirstClaimantTakesThem()
    {
        // Host snapshot before spawning, used as the base for the exact gains checked below.
        var before = A.Status();
        A.Act("spawn_xp", new { x = 20, y = 0, z = -20, amount = 3 });
        A.Act("spawn_gold", new { x = 24, y = 0, z = -20, amount = 4 });
        // Both pickups must reach the client before it walks onto them.
        B.WaitFor(s => s.GetProperty("pickups").GetArrayLength() >= 2);
        Assert.Contains("Authority only", B.Act("spawn_xp").GetProperty("error").GetString());
        // B steps onto the xp pickup and then the gold pickup, half a second apart, so each is
        // claimed by walking over it.
        B.Run("teleport", new { x = 20, y = 0, z = -20 });
        Thread.Sleep(500);
        B.Run("teleport", new { x = 24, y = 0, z = -20 });
        // The host's xp must rise by exactly 3 and its gold by exactly 4. A pickup applied twice
        // would overshoot, and the wait would run out.
        var a = A.WaitFor(s => s.GetProperty("xp").GetInt32() == before.GetProperty("xp").GetInt32() + 3
            && F(s, "gold") == F(before, "gold") + 4);
        // The client must end with the same xp and gold as that host snapshot.
        var b = B.WaitFor(s => s.GetProperty("xp").GetInt32() == a.GetProperty("xp").GetInt32() && F(s, "gold") == F(a, "gold"));
        // The xp pickup sat at x = 20, so no pickup with that x may be left on either peer.
        Assert.DoesNotContain(a.GetProperty("pickups").EnumerateArray(), p => p.GetProperty("pos")[0].GetSingle() == 20f);
        Assert.DoesNotContain(b.GetProperty("pickups").EnumerateArray(), p => p.GetProperty("pos")[0].GetSingle() == 20f);
    }

    [Fact]
    public void ClientChestIsApprovedByTheHostAndItsRewardHoldsThePauseForEveryone()
    {
        // Adds 100 gold on the host and waits until both peers report the same balance before
        // spending.
        A.Act("gold", new { amount = 100 });
        var before = A.WaitFor(s => F(s, "gold") >= 100);
        B.WaitFor(s => F(s, "gold") == F(before, "gold"));
        // The first chest's position is read as an [x, y, z] array, and the client is placed on
        // its x and z at ground height.
        var chest = before.GetProperty("chests")[0];
        B.Run("teleport", new { x = chest[0].GetSingle(), y = 0, z = chest[2].GetSingle() });
        // interacted is false because the client's interaction only sends a request to the host.
        Assert.False(B.Run("interact", new { target = "chest" }).GetProperty("interacted").GetBoolean());   // a request to the host
        B.WaitFor(s => s.GetProperty("rewardWindowOpen").GetBoolean());
        // The chest's reward is shared: the host gets one too, and waits paused while the client chooses.
        A.WaitFor(s => s.GetProperty("rewardWindowOpen").GetBoolean() && s.GetProperty("paused").GetBoolean());
        B.Act("open_reward");
        B.Act("take_reward");
        A.Act("open_reward");
        A.Act("take_reward");
        // The host's pause must lift, and its purchase count must rise by exactly one, after both
        // players have taken their reward.
        var a = A.WaitFor(s => !s.GetProperty("paused").GetBoolean() && s.GetProperty("chestsPurchased").GetInt32() == before.GetProperty("chestsPurchased").GetInt32() + 1);
        // The client must match the host's purchase count, gold and remaining chest count.
        var b = B.WaitFor(s => s.GetProperty("chestsPurchased").GetInt32() == a.GetProperty("chestsPurchased").GetInt32()
            && F(s, "gold") == F(a, "gold") && s.GetProperty("chests").GetArrayLength() == a.GetProperty("chests").GetArrayLength());
        // The chest was paid from the shared gold, so the host's balance falls below its balance
        // before the purchase.
        Assert.True(F(a, "gold") < F(before, "gold"));
        Assert.Equal(before.GetProperty("chests").GetArrayLength() - 1, b.GetProperty("chests").GetArrayLength());
        // The host must have logged that it waited for the other player.
        Assert.True(A.Logged("Waiting for"));

        // Uses the position of the first cursed shrine in the host's snapshot a.
        var cursed = a.GetProperty("shrines").EnumerateArray().First(x => x.GetProperty("kind").GetString() == "cursed").GetProperty("pos");
        B.Run("teleport", new { x = cursed[0].GetSingle(), y = 0, z = cursed[2].GetSingle() });
        B.Run("interact", new { target = "cursed" });
        // bossCurses must be one above the count in snapshot a on both peers.
        A.WaitFor(s => s.GetProperty("bossCurses").GetInt32() == a.GetProperty("bossCurses").GetInt32() + 1);
        B.WaitFor(s => s.GetProperty("bossCurses").GetInt32() == a.GetProperty("bossCurses").GetInt32() + 1);
    }

    [Fact]
    public void MerchantBuyIsPaidOnceFromTheSharedGoldAndRefusedWhenItCannotBePaid()
    {
        // Adds 20 gold and waits until the client sees the same balance before it opens the
        // merchant.
        A.Act("gold", new { amount = 20 });
        var before = A.WaitFor(s => F(s, "gold") >= 20);
        B.WaitFor(s => F(s, "gold") == F(before, "gold"));
        B.Act("spawn_merchant", new { x = -20, y = 0, z = 20 });
        B.Run("teleport", new { x = -20, y = 0, z = 20 });
        B.Act("open_merchant");
        // Waits for the merchant to list three priced offers, then reads the price of the first.
        var offers = B.WaitFor(s => s.GetProperty("purchaseFixture").GetProperty("priced").GetArrayLength() == 3)
            .GetProperty("purchaseFixture").GetProperty("priced");
        int price = offers[0].GetProperty("price").GetInt32();
        Thread.Sleep(700);   // the banish cooldown after opening
        B.Act("choose_priced_offer", new { index = 0 });
        // Both peers must drop by exactly that price; paying twice would skip past the value the
        // wait looks for.
        A.WaitFor(s => F(s, "gold") == F(before, "gold") - price);
        var b = B.WaitFor(s => F(s, "gold") == F(before, "gold") - price);

        // Spend what is left, then one offer more is refused.
        A.Act("gold", new { amount = -(int)F(b, "gold") });
        B.WaitFor(s => F(s, "gold") == 0f);
        // A second purchase at zero gold must be refused: one second later the host still has 0.
        B.Act("choose_priced_offer", new { index = 0 });
        Thread.Sleep(1000);
        Assert.Equal(0f, F(A.Status(), "gold"));
        // Closes the merchant encounter opened by this test.
        B.Run("test_action", new { action = "close_encounter" });
    }

    [Fact]
    public void ClientWeaponVisualsAppearAsCosmeticCopiesOnTheHost()
    {
        // Gives the client a weapon loadout; the host must then count more than zero projectiles
        // that came from the remote player.
        B.Act("grant_visual_loadout");
        A.WaitFor(s => s.GetProperty("combatVisuals").GetProperty("remoteProjectiles").GetInt32() > 0);
    }

    [Fact]
    public void ClientChecksItsStateAgainstTheHostDigest()
    {
        // The client must have logged sync checks, and at least one of them must report OK at a
        // stage time.
        Assert.True(B.Logged("[SyncCheck] #", 12));
        Assert.Contains(B.Logs("[SyncCheck] #"), l => l.Contains(" OK at stageTime="));
    }
}
