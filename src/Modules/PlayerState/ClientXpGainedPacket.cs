/*
 * Builds the outgoing packet that reports an XP amount together with a run world stamp (seed,
 * stage, final-stage flag), so the amount is tied to a specific run and stage.
 */
using Multibonk.Modules.Session;
using Multibonk.Net;

namespace Multibonk.Modules.PlayerState;

internal sealed class ClientXpGainedPacket : IPacket
{
    private readonly RunWorldStamp _world;
    private readonly float _amount;

    public byte Id => 5;

    public ClientXpGainedPacket(RunWorldStamp world, float amount)
    {
        _world = world;
        _amount = amount;
    }

    public void Write(NetWriter writer)
    {
        // The stamp is written as seed, stage and final-stage flag, followed by the float amount,
        // which keeps any fractional XP.
        writer.WriteInt(_world.Seed);
        writer.WriteInt(_world.Stage);
        writer.WriteBool(_world.FinalStage);
        writer.WriteFloat(_amount);
    }
}
