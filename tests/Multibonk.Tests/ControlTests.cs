/*
 * Drives a separate game process started with -multibonk-bots through its line-based JSON control
 * socket, using the GameProcess helper. Each line gets one reply carrying its id, and failures
 * come back as replies with ok false. Run returns a command's result, Command returns the whole
 * reply, Line sends raw text, and Status and WaitFor read the status object.
 */
using System;
using System.Text.Json;
using System.Threading;

namespace Multibonk.Tests;

/// <summary>The control socket of a game process, as a script drives it.</summary>
public sealed class ControlTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for each test, so each test drives its own process, and Dispose
    /// ends it.
    /// </summary>
    private readonly GameProcess _game = new GameProcess("-multibonk-bots");

    public void Dispose() => _game.Dispose();

    [Fact]
    public void EachLineGetsOneReplyWithItsIdAndErrorsComeBackAsReplies()
    {
        Assert.True(_game.Run("ping").GetProperty("pong").GetBoolean());
        var status = _game.Status();
        Assert.True(status.GetProperty("isMainMenu").GetBoolean());
        Assert.False(status.GetProperty("inSession").GetBoolean());
        var unknown = _game.Command("fly");
        Assert.False(unknown.GetProperty("ok").GetBoolean());
        // An error reply names the exception type, then a colon and its message.
        Assert.Equal("ArgumentException: unknown cmd 'fly'", unknown.GetProperty("error").GetString());
        Assert.Equal("ArgumentException: unknown character 'Nobody'", _game.Command("select_character", new { name = "Nobody" }).GetProperty("error").GetString());

        // A blank line gets no reply, and a line without an id is answered with an empty id.
        _game.Line("   ");
        var reply = _game.Line("{\"cmd\":\"ping\"}");
        Assert.Equal("", reply.GetProperty("id").GetString());
        Assert.True(reply.GetProperty("ok").GetBoolean());

        // A stat past a float's range is left out of status, and status still answers.
        _game.Run("start_run", new { character = "Warrior" });
        // Either flag counts as ready, so the test goes on as soon as gameplay can be driven.
        _game.WaitFor(s => s.GetProperty("localGameplayReady").GetBoolean() || s.GetProperty("isPlaying").GetBoolean());
        // 1e39 is above float's maximum of about 3.4e38, so this stat cannot be stored as a float.
        _game.Act("xp_bonus", new { amount = 1e39 });
        Assert.False(_game.Status().GetProperty("stats").TryGetProperty("EXPERIENCE", out _));
    }

    [Fact]
    public void MoveSteersThePlayerThroughItsInputForItsDurationOnly()
    {
        // Durations of 2 and 0 are both refused, while 0.5 below is accepted.
        Assert.Contains("Finite direction and duration", _game.Command("move", new { x = 1, z = 0, duration = 2 }).GetProperty("error").GetString());
        Assert.Contains("Finite direction and duration", _game.Command("move", new { x = 1, z = 0, duration = 0 }).GetProperty("error").GetString());
        _game.Run("start_run", new { character = "Warrior" });
        var before = _game.WaitFor(s => s.GetProperty("localGameplayReady").GetBoolean() || s.GetProperty("isPlaying").GetBoolean());
        _game.Run("move", new { x = 3, z = 0, duration = 0.5 });
        // Waits more than twice the 0.5 s move, so the input has ended before status is read.
        Thread.Sleep(1200);
        var after = _game.Status();
        // About 6 × 0.5 = 3 units along x is expected; the range of 2 to 4 leaves room for frame
        // timing.
        float x = after.GetProperty("playerPos")[0].GetSingle();
        Assert.InRange(x, 2f, 4f);                       // 6 units a second, direction clamped to length 1, for 0.5 s
        var input = after.GetProperty("botInput");
        Assert.True(input.GetProperty("appliedInputs").GetInt64() > 0);
        // More input calls than applied inputs shows the bot input is applied only while the move
        // lasts.
        Assert.True(input.GetProperty("inputCalls").GetInt64() > input.GetProperty("appliedInputs").GetInt64());
        Assert.False(input.GetProperty("active").GetBoolean());
        // stop_move still reports stopped after the move has already run out.
        Assert.True(_game.Run("stop_move").GetProperty("stopped").GetBoolean());
    }
}
