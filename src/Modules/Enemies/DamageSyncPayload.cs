/*
 * Serializes and checks damage data sent over the network. DamageDetails holds a hit's vector,
 * knockback, flags, armor value and source text. DeathCredit adds damage, crit, element, effect
 * and proc coefficient, and writes its Details last. Both types validate before writing and after
 * reading, so out-of-range values throw ArgumentException on either side. DamageRequestValidation
 * gives separate non-throwing checks for a damage request.
 */
using Multibonk.Net;
using System; using System.Collections.Generic; using System.Linq;

namespace Multibonk.Modules.Enemies;

public sealed class DamageDetails
{
    public float X, Y, Z, Knockback;
    public bool Execute;
    public bool CanProcJoe = true;
    public int Flags, BlockedByArmor;
    public string Source = "network";
    public void Validate()
    {
        // Each component must be finite and within ±1,000,000, so a Knockback of 2,000,000 throws.
        foreach (float c in new[] { X, Y, Z, Knockback }) if (!float.IsFinite(c) || Math.Abs(c) > 1_000_000f) throw new ArgumentException("Invalid native hit vector/knockback.");
        // Source is null-tested before GetByteCount and the Any call below, so a null throws here
        // first. The 256 limit counts UTF-8 bytes, not characters. The mask allows only the low
        // five flag bits: 0x1F passes, 0x20 throws.
        if (BlockedByArmor < 0 || BlockedByArmor > 1_000_000_000 || Source == null || System.Text.Encoding.UTF8.GetByteCount(Source) > 256 || (Flags & ~0x1F) != 0) throw new ArgumentException("Invalid native hit source/armor metadata.");
        if (Source.Any(char.IsControl)) throw new ArgumentException("Invalid hit source control character.");
    }
    public void Write(NetWriter w)
    {
        // The field order must match Read exactly.
        Validate(); w.WriteFloat(X); w.WriteFloat(Y); w.WriteFloat(Z); w.WriteFloat(Knockback); w.WriteBool(Execute); w.WriteBool(CanProcJoe); w.WriteInt(Flags); w.WriteInt(BlockedByArmor); w.WriteString(Source);
    }
    public static DamageDetails Read(NetReader r)
    {
        var d = new DamageDetails { X = r.ReadFloat(), Y = r.ReadFloat(), Z = r.ReadFloat(), Knockback = r.ReadFloat(), Execute = r.ReadBool(), CanProcJoe = r.ReadBool(), Flags = r.ReadInt(), BlockedByArmor = r.ReadInt(), Source = r.ReadString() };
        d.Validate();
        // Leftover bytes throw, so these details must be last in the buffer, which
        // DeathCredit.Read relies on.
        if (r.Remaining != 0) throw new ArgumentException("Trailing native hit data.");
        return d;
    }
}
public sealed class DeathCredit
{
    public DamageDetails Details = new();
    public float Damage, ProcCoefficient;
    public bool Critical;
    public int Element, Effect;
    public void Validate()
    {
        // Element and Effect may span 0–255 here, wider than the request limits below.
        if (!float.IsFinite(Damage) || Damage < 0 || Damage > 1_000_000_000f || !float.IsFinite(ProcCoefficient) || ProcCoefficient < 0 || ProcCoefficient > 1_000_000f || Element < 0 || Element > byte.MaxValue || Effect < 0 || Effect > byte.MaxValue || Details == null) throw new ArgumentException("Invalid native death credit.");
        Details.Validate();
    }
    public void Write(NetWriter w) { Validate(); w.WriteFloat(Damage); w.WriteBool(Critical); w.WriteInt(Element); w.WriteInt(Effect); w.WriteFloat(ProcCoefficient); Details.Write(w); }
    public static DeathCredit Read(NetReader r) { var c = new DeathCredit { Damage = r.ReadFloat(), Critical = r.ReadBool(), Element = r.ReadInt(), Effect = r.ReadInt(), ProcCoefficient = r.ReadFloat(), Details = DamageDetails.Read(r) }; c.Validate(); return c; }
}
public static class DamageRequestValidation
{
    public const float MaxAmount = 1_000_000_000f;
    public const int MinElement = 0; public const int MaxElement = 4;
    public const int MinDamageEffect = 0; public const int MaxDamageEffect = 9;
    public static bool TryParse(string enemyIdText, float amount, out int enemyId)
    {
        enemyId = 0;
        // enemyId keeps the parsed value even if the amount check fails: "12" with amount 0
        // returns false with enemyId 12.
        if (!int.TryParse(enemyIdText, out enemyId)) return false;
        if (float.IsNaN(amount) || float.IsInfinity(amount)) return false;
        if (amount <= 0 || amount > MaxAmount) return false;
        return true;
    }
    public static bool IsValidMetadata(int element, int damageEffect, float procCoefficient)
    {
        if (element < MinElement || element > MaxElement) return false;
        if (damageEffect < MinDamageEffect || damageEffect > MaxDamageEffect) return false;
        if (float.IsNaN(procCoefficient) || float.IsInfinity(procCoefficient)) return false;
        // Any finite nonnegative value passes, with no upper bound.
        if (procCoefficient < 0) return false;
        return true;
    }
}
