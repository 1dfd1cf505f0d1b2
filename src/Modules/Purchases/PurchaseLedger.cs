/*
 * Reserves purchase grants per connection and request id, debits their cost through a callback the
 * caller supplies, and later completes or retires them. Reserve records each (connection, request)
 * pair in seen, so a repeated request gets the same live grant back instead of a second debit.
 * Grants waiting for Complete sit in active, keyed by a token counted up from 1. A connection may
 * hold only one active grant at a time. Complete refunds only when cancelledBeforeInvoke is set;
 * Retire drops a connection's grants without a refund.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Multibonk.Modules.Purchases
{
    internal sealed class PurchaseLedger
    {
        internal sealed class Grant
        {
            public long Request, Token;
            public int Connection, Cost, Kind;
            public ushort Player;
        }

        private readonly Dictionary<(int connection, long request), Grant> seen = new();
        private readonly Dictionary<long, Grant> active = new();
        private long nextToken;
        /// <summary>
        /// Returns a copy, so callers can Complete or Retire while they iterate over it.
        /// </summary>
        public IEnumerable<Grant> Active => new List<Grant>(active.Values);
        public int Count => active.Count;

        public Grant Reserve(int connection, ushort player, long request, int kind, int cost,
            System.Func<int, bool> debit)
        {
            if (player == 0 || request <= 0 || kind < 0 || kind > 1 || cost <= 0
                || cost > 1000000) return null;
            // A repeat returns the grant only if cost, kind and player all match and the grant is
            // still active; a completed or retired grant, or an earlier failed debit, yields null.
            if (seen.TryGetValue((connection, request), out var previous))
                return previous != null && previous.Cost == cost && previous.Kind == kind
                    && previous.Player == player && active.ContainsKey(previous.Token) ? previous : null;
            if (seen.Count >= 4096
                || active.Count >= 64) return null;
            foreach (var grant in active.Values) if (grant.Connection == connection) return null;
            // The pair is marked before the debit, so if the debit fails it stays mapped to null
            // and a retry of that request returns null without debiting again.
            seen[(connection, request)] = null;
            if (!debit(cost)) return null;
            var accepted = new Grant { Connection = connection, Player = player, Request = request,
                Kind = kind, Cost = cost, Token = ++nextToken };
            active[accepted.Token] = accepted;
            seen[(connection, request)] = accepted;
            return accepted;
        }

        public bool Complete(int connection, ushort player, long token, bool cancelledBeforeInvoke,
            System.Action<int> refund)
        {
            if (!active.TryGetValue(token, out var grant) || grant.Connection != connection
                || grant.Player != player) return false;
            active.Remove(token);
            if (cancelledBeforeInvoke) refund(grant.Cost);
            return true;
        }

        public void Retire(int connection)
        {
            // Entries stay in seen, so a retired request cannot be reserved again.
            foreach (var grant in new List<Grant>(active.Values))
                if (grant.Connection == connection) active.Remove(grant.Token);
        }

        public void Clear()
        {
            active.Clear();
            seen.Clear();
        }
    }
}
