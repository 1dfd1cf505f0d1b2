/*
 * Tracks one-time reward tokens: Expect registers a positive token against a position id, and
 * TryClaim succeeds once only when that token arrives with an ordinally equal id, then moves it to
 * the claimed set. Expect silently ignores empty ids, duplicates, already-claimed tokens and
 * anything past 1024 tracked tokens.
 */
using System.Collections.Generic;

namespace Multibonk.Modules.Interactables;

/// <summary>Single-authority reward tokens.</summary>
internal sealed class ChallengeRewardClaims
{
    private readonly Dictionary<long, string> _expected = new Dictionary<long, string>();
    private readonly HashSet<long> _claimed = new HashSet<long>();

    public void Expect(long token, string positionId)
    {
        if (token <= 0 || string.IsNullOrEmpty(positionId) || _claimed.Contains(token) || _expected.ContainsKey(token) ||
            _expected.Count + _claimed.Count >= 1024) return;
        _expected[token] = positionId;
    }

    public bool TryClaim(long token, string positionId)
    {
        if (!_expected.TryGetValue(token, out var expected) || !string.Equals(expected, positionId, System.StringComparison.Ordinal)) return false;
        _expected.Remove(token);
        _claimed.Add(token);
        return true;
    }

    public void Clear() { _expected.Clear(); _claimed.Clear(); }
}
