/*
 * One-shot latch: TryIssue succeeds once, only when a participant is selected, until Reset reopens
 * it.
 */
namespace Multibonk.Net;

public sealed class DedicatedLaunchGate
{
    public bool Issued { get; private set; }
    public bool TryIssue(bool hasSelectedParticipant)
    {
        if (Issued || !hasSelectedParticipant) return false;
        Issued = true;
        return true;
    }
    public void Reset() => Issued = false;
}
