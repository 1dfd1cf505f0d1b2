/*
 * Defines the host's final-fight snapshot and the clients' weapon receipts as wire packets, plus
 * the bookkeeping that decides which of them to take. Each packet validates in Write and again in
 * Read, so a malformed value is never serialized and a malformed payload throws ArgumentException
 * instead of yielding an object. FinalFightSequence accepts a snapshot only if it moves the epoch,
 * revision, phase and weapon journal forward. FinalWeaponReceiptLedger checks each receipt against
 * a journal and takes it at most once per player and event.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using MelonLoader;
using Multibonk.Modules.Session;
using Multibonk.Net;

namespace Multibonk.Modules.FinalFight;

/// <summary>
/// One pylon row of a snapshot. FinalFightSnapshot.Validate requires Index in 0..31 and Progress in
/// 0..1. ChargeTime must be in 0..3600 and above zero whenever Progress is. Selected is allowed
/// only when Active, and Completed never together with Charging.
/// </summary>
internal readonly struct PylonState
{
    public readonly int Index;
    public readonly bool Active;
    public readonly bool Selected;
    public readonly bool Charging;
    public readonly bool Completed;
    public readonly float Progress;
    public readonly float ChargeTime;

    public PylonState(
        int index,
        bool active,
        bool selected,
        bool charging,
        bool completed,
        float progress,
        float chargeTime = 0f)
    {
        Index = index;
        Active = active;
        Selected = selected;
        Charging = charging;
        Completed = completed;
        Progress = progress;
        ChargeTime = chargeTime;
    }
}

/// <summary>
///     The host's final-fight state: phase, invulnerability, defeat, pylon rows and the
///     weapon event journal.
/// </summary>
internal sealed class FinalFightSnapshot : IPacket
{
    public RunWorldStamp World;
    public long Epoch;
    public long Revision;
    public int Phase;
    public bool Invulnerable;
    public bool Defeated;
    public PylonState[] Pylons = Array.Empty<PylonState>();
    public FinalWeaponEvent[] WeaponEvents = Array.Empty<FinalWeaponEvent>();

    public byte Id => 51;

    public void Validate()
    {
        if (!World.FinalStage || World.Stage < 0 || World.Stage > 64 ||
            Epoch <= 0 || Revision <= 0 || Phase < 0 ||
            Phase > 3 || Pylons == null || Pylons.Length > 32)
            throw new ArgumentException("Invalid final-fight snapshot header.");
        // Bit n records that pylon index n has been seen, and the index is range-checked before
        // the shift. For indices 0, 3, 3 the mask is 0b1001 after two rows, so the third row finds
        // bit 3 set and throws as a duplicate.
        uint seen = 0;
        var selected = 0;
        foreach (var pylon in Pylons)
        {
            if (pylon.Index < 0 || pylon.Index >= 32 || (seen & (1u << pylon.Index)) != 0 ||
                !float.IsFinite(pylon.Progress) || pylon.Progress < 0 || pylon.Progress > 1 ||
                !float.IsFinite(pylon.ChargeTime) || pylon.ChargeTime < 0 ||
                pylon.ChargeTime > 3600 || (pylon.Progress > 0 && pylon.ChargeTime <= 0) ||
                (pylon.Selected && !pylon.Active) || (pylon.Completed && pylon.Charging))
                throw new ArgumentException("Invalid final-fight pylon.");
            seen |= 1u << pylon.Index;
            // The counter rises only for selected rows, so a fourth selected row throws.
            if (pylon.Selected && ++selected > 3)
                throw new ArgumentException("Too many selected final-fight pylons.");
        }

        if (WeaponEvents == null || WeaponEvents.Length > 64)
            throw new ArgumentException("Invalid final weapon journal.");
        // Event kinds are limited to 0 and 1, and no event may claim a phase later than the
        // snapshot's own.
        foreach (var weaponEvent in WeaponEvents)
            if (weaponEvent.Kind > 1 ||
                weaponEvent.Phase > Phase)
                throw new ArgumentException("Invalid final weapon event.");
    }

    public void Write(NetWriter w)
    {
        // Validating first keeps the byte casts below exact, since pylons are capped at 32 and
        // events at 64.
        Validate();
        w.WriteInt(World.Seed);
        w.WriteInt(World.Stage);
        w.WriteBool(World.FinalStage);
        w.WriteLong(Epoch);
        w.WriteLong(Revision);
        w.WriteInt(Phase);
        w.WriteBool(Invulnerable);
        w.WriteBool(Defeated);
        w.WriteByte((byte)Pylons.Length);
        foreach (var pylon in Pylons)
        {
            w.WriteByte((byte)pylon.Index);
            w.WriteBool(pylon.Active);
            w.WriteBool(pylon.Selected);
            w.WriteBool(pylon.Charging);
            w.WriteBool(pylon.Completed);
            w.WriteFloat(pylon.Progress);
            w.WriteFloat(pylon.ChargeTime);
        }
        w.WriteByte((byte)WeaponEvents.Length);
        foreach (var weaponEvent in WeaponEvents)
        {
            w.WriteByte(weaponEvent.Kind);
            w.WriteByte(weaponEvent.Phase);
        }
    }

    public static FinalFightSnapshot Read(NetReader r)
    {
        var snapshot = new FinalFightSnapshot
        {
            World = new RunWorldStamp(r.ReadInt(), r.ReadInt(), ReadFlag(r)),
            Epoch = r.ReadLong(), Revision = r.ReadLong(), Phase = r.ReadInt(),
            Invulnerable = ReadFlag(r), Defeated = ReadFlag(r),
        };
        // Budgets 13 bytes per pylon (index byte, four flag bytes, two floats) plus one for the
        // event-count byte, so a short payload fails before any array is allocated. For example, 2
        // pylons need at least 27 remaining bytes.
        var count = r.ReadByte();
        if (count > 32 || r.Remaining < count * 13 + 1)
            throw new ArgumentException("Invalid final-fight snapshot length.");
        snapshot.Pylons = new PylonState[count];
        for (var i = 0; i < count; i++)
            snapshot.Pylons[i] = new PylonState(
                r.ReadByte(), ReadFlag(r), ReadFlag(r), ReadFlag(r), ReadFlag(r),
                r.ReadFloat(), r.ReadFloat());
        var events = r.ReadByte();
        // The journal must fill the rest of the payload exactly, at two bytes per event, so
        // trailing bytes are rejected as well.
        if (events > 64 || r.Remaining != events * 2)
            throw new ArgumentException("Invalid final weapon journal length.");
        snapshot.WeaponEvents = new FinalWeaponEvent[events];
        for (var i = 0; i < events; i++)
            snapshot.WeaponEvents[i] = new FinalWeaponEvent(r.ReadByte(), r.ReadByte());
        snapshot.Validate();
        return snapshot;
    }

    /// <summary>
    /// Only 0 and 1 are accepted; any other byte throws rather than being read as true.
    /// </summary>
    internal static bool ReadFlag(NetReader r)
    {
        var f = r.ReadByte();
        if (f > 1) throw new ArgumentException("Invalid final-fight boolean.");
        return f == 1;
    }
}

/// <summary>One journaled weapon event: its kind and the phase it happened in.</summary>
internal readonly struct FinalWeaponEvent
{
    public readonly byte Kind;
    public readonly byte Phase;

    public FinalWeaponEvent(byte kind, byte phase)
    {
        Kind = kind;
        Phase = phase;
    }
}

/// <summary>A client's receipt for one weapon event of the final fight.</summary>
internal sealed class FinalWeaponReceipt : IPacket
{
    public RunWorldStamp World;
    public long Epoch;
    /// <summary>
    /// A 1-based position in the host's weapon journal, which is how FinalWeaponReceiptLedger
    /// indexes it.
    /// </summary>
    public int Event;
    public int Phase;
    public int Total;
    public int Active;
    public int Selected = -1;

    public byte Id => 22;

    public void Validate()
    {
        if (!World.FinalStage || World.Stage < 0 || World.Stage > 64 ||
            Epoch <= 0 || Event < 1 || Event > 64 || Phase < 0 || Phase > 3 ||
            Total < 1 || Total > 32 || Active < 0 ||
            Active > Total || Selected < -1 || Selected > 30)
            throw new ArgumentException("Invalid native final weapon receipt.");
    }

    public void Write(NetWriter w)
    {
        Validate();
        w.WriteInt(World.Seed);
        w.WriteInt(World.Stage);
        w.WriteBool(World.FinalStage);
        w.WriteLong(Epoch);
        w.WriteInt(Event);
        w.WriteInt(Phase);
        w.WriteInt(Total);
        w.WriteInt(Active);
        w.WriteInt(Selected);
    }

    public static FinalWeaponReceipt Read(NetReader r)
    {
        var reward = new FinalWeaponReceipt
        {
            World = new RunWorldStamp(r.ReadInt(), r.ReadInt(), FinalFightSnapshot.ReadFlag(r)),
            Epoch = r.ReadLong(), Event = r.ReadInt(), Phase = r.ReadInt(),
            Total = r.ReadInt(), Active = r.ReadInt(), Selected = r.ReadInt(),
        };
        reward.Validate();
        // Field validation runs first, so bad fields and extra bytes both end in
        // ArgumentException, but with different messages.
        if (r.Remaining != 0) throw new ArgumentException("Trailing final weapon receipt.");
        return reward;
    }
}

/// <summary>Owns the monotonic fight epoch, the most recent revision and the weapon journal.</summary>
internal sealed class FinalFightSequence
{
    /// <summary>
    /// Highest epoch retired in this session. Accept refuses any snapshot epoch at or below it, so
    /// a late packet cannot revive a retired fight.
    /// </summary>
    private long retired;

    private int phase;

    public long Epoch { get; private set; }
    public long Revision { get; private set; }

    private FinalWeaponEvent[] journal = Array.Empty<FinalWeaponEvent>();

    public void ClearSession()
    {
        // Resetting retired too means epochs from the previous session are no longer blocked.
        Revision = Epoch = retired = 0;
        phase = 0;
        journal = Array.Empty<FinalWeaponEvent>();
    }

    public void RetireWorld()
    {
        // Max keeps the bar from falling if RetireWorld runs again after Epoch was already zeroed.
        retired = Math.Max(retired, Epoch);
        Epoch = Revision = 0;
        journal = Array.Empty<FinalWeaponEvent>();
    }

    /// <summary>
    /// Returns false and changes nothing when refused. With retired below 5, take a state of epoch
    /// 5, revision 7 and journal [(0,1)]. A snapshot at epoch 5, revision 8 with events
    /// [(0,1),(1,2)] is taken, while one starting with (1,1) is refused. A higher epoch is taken
    /// with whatever journal it carries.
    /// </summary>
    public bool Accept(FinalFightSnapshot s, int seed, int stage, bool final)
    {
        if (!s.World.Matches(seed, stage, final) || s.Epoch <= retired || s.Epoch < Epoch ||
            (s.Epoch == Epoch && (s.Revision <= Revision || s.Phase < phase)))
            return false;
        if (s.Epoch == Epoch &&
            (s.WeaponEvents.Length < journal.Length || !StartsWith(s.WeaponEvents)))
            return false;
        Epoch = s.Epoch;
        Revision = s.Revision;
        phase = s.Phase;
        // Cloning keeps later writes to the snapshot's array from altering the stored journal.
        journal = (FinalWeaponEvent[])s.WeaponEvents.Clone();
        return true;
    }

    /// <summary>
    /// Accept checks that prefix is at least as long as journal before calling this, which keeps
    /// prefix[i] in range.
    /// </summary>
    private bool StartsWith(FinalWeaponEvent[] prefix)
    {
        for (var i = 0; i < journal.Length; i++)
            if (journal[i].Kind != prefix[i].Kind || journal[i].Phase != prefix[i].Phase)
                return false;
        return true;
    }
}

/// <summary>Takes each player's receipt for a weapon event at most once.</summary>
internal sealed class FinalWeaponReceiptLedger
{
    private readonly HashSet<long> accepted = new();

    public void Clear()
    {
        accepted.Clear();
    }

    // a receipt names an event the host has itself journaled: it is taken only for the
    // current epoch and world, when its phase matches, and once per player and event
    public bool Accept(
        ushort owner,
        FinalWeaponReceipt p,
        long epoch,
        RunWorldStamp world,
        IList<FinalWeaponEvent> events)
    {
        // Validate throws for an out-of-range receipt instead of returning false. It guarantees
        // Event is at least 1, and the Count check comes first, so events[p.Event - 1] is in
        // range.
        p.Validate();
        if (owner == 0 || p.Epoch != epoch || !p.World.Matches(
            world.Seed, world.Stage, world.FinalStage) || p.Event > events.Count ||
            p.Phase != events[p.Event - 1].Phase) return false;
        // Owner fills the upper 32 bits and the event the lower; owner 3 and event 2 give
        // 0x0000000300000002. HashSet.Add returns false on a repeat, so a player's second receipt
        // for the same event is refused.
        return accepted.Add((long)owner << 32 | (uint)p.Event);
    }
}
