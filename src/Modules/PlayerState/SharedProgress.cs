/*
 * Tracks shared run XP and gold. A float carry keeps fractional XP between gains, and running
 * totals record gold earned and spent. Every accepted XP or gold change increments Revision;
 * rejected input returns false and leaves all state untouched. SharedProgressSnapshot writes a
 * world stamp, the revision and the values. Its Read method reverses that order and throws on
 * trailing bytes or out-of-range fields.
 */
using System;
using Multibonk.Modules.Session;
using Multibonk.Net;

namespace Multibonk.Modules.PlayerState;

public sealed class SharedProgress
{
    /// <summary>
    /// Upper bound on the size of any single XP gain or gold change; both methods reject larger
    /// values.
    /// </summary>
    public const float MaxGain = 1_000_000f;

    public int Xp { get; private set; }
    /// <summary>
    /// The fractional XP left over from earlier gains. It always stays in [0, 1) and is added to
    /// the next gain.
    /// </summary>
    public float Carry { get; private set; }
    public float Gold { get; private set; }
    public long Revision { get; private set; }
    public double GoldEarned { get; private set; }
    public double GoldSpent { get; private set; }

    public SharedProgress(int xp, float carry, float gold)
    {
        // The initial values must match the ranges the snapshot reader accepts: non-negative XP,
        // carry in [0, 1), and gold between 0 and 2,000,000,000.
        if (xp < 0 || !Finite(carry) || carry < 0f || carry >= 1f ||
            !Finite(gold) || gold < 0f || gold > 2_000_000_000f)
            throw new ArgumentException("Invalid initial shared progression.");
        Xp = xp;
        Carry = carry;
        Gold = gold;
        // Revision starts at 1, which is also the lowest value SharedProgressSnapshot.Read
        // accepts.
        Revision = 1;
    }

    public bool AddXp(float effectiveGain)
    {
        if (!Finite(effectiveGain) || effectiveGain <= 0f || effectiveGain > MaxGain) return false;
        // Example: Carry 0.6 plus a gain of 2.7 gives 3.3. The whole part 3 is added to Xp and
        // about 0.3 is kept as the new Carry.
        var exactGain = Carry + effectiveGain;
        var whole = (int)Math.Floor(exactGain);
        // The overflow check runs before any field is assigned, so a rejected gain changes neither
        // Xp nor Carry.
        if (Xp > int.MaxValue - whole) return false;
        Xp += whole;
        Carry = exactGain - whole;
        Revision++;
        return true;
    }

    public bool ChangeGold(float effectiveChange)
    {
        // Zero, non-finite and over-cap changes are rejected. Negative values spend gold.
        if (!Finite(effectiveChange) || effectiveChange == 0f || Math.Abs(effectiveChange) > MaxGain) return false;
        var next = Gold + effectiveChange;
        // Rejected when the result would drop below zero or go past the gold ceiling.
        if (next < 0f || !Finite(next) || next > 2_000_000_000f) return false;
        // Delta is taken from the float result actually stored, so the totals follow float
        // rounding. For example, Gold 100 with a change of -30 adds 30 to GoldSpent.
        var delta = (double)next - Gold;
        if (delta > 0d) GoldEarned += delta; else GoldSpent -= delta;
        Gold = next;
        Revision++;
        return true;
    }

    public static bool Finite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
}

public sealed class SharedProgressSnapshot : IPacket
{
    public RunWorldStamp World;
    public long Revision;
    public int Xp;
    public int Level;
    public float Carry;
    public float Gold;

    public byte Id => 46;

    public void Write(NetWriter writer)
    {
        writer.WriteInt(World.Seed);
        writer.WriteInt(World.Stage);
        writer.WriteBool(World.FinalStage);
        writer.WriteLong(Revision);
        writer.WriteInt(Xp);
        writer.WriteInt(Level);
        writer.WriteFloat(Carry);
        writer.WriteFloat(Gold);
    }

    public static SharedProgressSnapshot Read(NetReader reader)
    {
        // Object initializers evaluate in written order, so the fields are read in exactly the
        // sequence Write emits them.
        var value = new SharedProgressSnapshot { World = new RunWorldStamp(reader.ReadInt(), reader.ReadInt(), reader.ReadBool()),
            Revision = reader.ReadLong(), Xp = reader.ReadInt(), Level = reader.ReadInt(), Carry = reader.ReadFloat(), Gold = reader.ReadFloat() };
        // Remaining must be zero to reject trailing bytes. Stage is limited to 0..64, Level to
        // 0..100,000, and Revision must be at least 1. Carry and gold use the same ranges as the
        // SharedProgress constructor.
        if (reader.Remaining != 0 || value.World.Stage < 0 || value.World.Stage > 64 || value.Revision < 1 ||
            value.Xp < 0 || value.Level < 0 || value.Level > 100_000 || !SharedProgress.Finite(value.Carry) ||
            value.Carry < 0f || value.Carry >= 1f || !SharedProgress.Finite(value.Gold) || value.Gold < 0f ||
            value.Gold > 2_000_000_000f)
            throw new ArgumentException("Invalid shared progression snapshot.");
        return value;
    }
}
