/*
 * Outgoing time-sync packets: pause (3) and unpause (4) have empty bodies, time scale (35) is two
 * floats, and the clock (27) is stage timer, run timer and pause flag. The field order must match
 * the reads in the TimeSyncModule handlers.
 */
using Multibonk.Net;

namespace Multibonk.Modules.TimeSync;

internal sealed class PauseGamePacket : IPacket
{
    public byte Id => 3;

    public void Write(NetWriter writer)
    {
    }
}

internal sealed class UnpauseGamePacket : IPacket
{
    public byte Id => 4;

    public void Write(NetWriter writer)
    {
    }
}

internal sealed class TimeScalePacket : IPacket
{
    private readonly float _scale;
    private readonly float _duration;
    public byte Id => 35;
    public TimeScalePacket(float scale, float duration)
    {
        _scale = scale;
        _duration = duration;
    }
    public void Write(NetWriter writer)
    {
        writer.WriteFloat(_scale);
        writer.WriteFloat(_duration);
    }
}

/// <summary>
/// The pause flag lets a client that missed a pause or unpause packet catch up.
/// </summary>
internal sealed class TimeSyncPacket : IPacket
{
    private readonly float _stageTime;
    private readonly float _runTime;
    private readonly bool _paused;

    public byte Id => 27;

    public TimeSyncPacket(float stageTime, float runTime, bool paused)
    {
        _stageTime = stageTime;
        _runTime = runTime;
        _paused = paused;
    }

    public void Write(NetWriter writer)
    {
        writer.WriteFloat(_stageTime);
        writer.WriteFloat(_runTime);
        writer.WriteBool(_paused);
    }
}
