/*
 * Ties a cost to an owner id, where zero means unbound. Bind sets the owner once; binding the same
 * id again succeeds. Consume succeeds a single time, and only for the bound owner with an amount
 * equal to minus the cost: a cost of 50 needs an amount of -50.
 */
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Multibonk.Modules.Purchases
{
    /// <summary>Tracks one client-side purchase through separate debit and payout boundaries.</summary>
    internal sealed class PurchaseReceipt
    {
        public readonly int Cost;
        public long Owner { get; private set; }
        public bool Consumed { get; private set; }

        public PurchaseReceipt(int cost, long owner = 0)
        {
            Cost = cost;
            Owner = owner;
        }

        public bool Bind(long owner)
        {
            if (owner == 0 || (Owner != 0 && Owner != owner)) return false;
            Owner = owner;
            return true;
        }

        public bool Matches(long owner, int amount)
            => Owner != 0 && Owner == owner && amount == -Cost;

        public bool Consume(long owner, int amount)
        {
            if (Consumed || !Matches(owner, amount)) return false;
            Consumed = true;
            return true;
        }
    }
}
