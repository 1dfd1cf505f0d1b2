/*
 * Carries every purchase message (ids 20, 21, 49 and 50) in one fixed field order shared by Write
 * and Read.
 */
using System;
using Multibonk.Net;

namespace Multibonk.Modules.Purchases;

internal sealed class PurchasePacket : IPacket
{
    public byte Id { get; }
    public int Seed,Stage,Kind,Cost;public bool Final;public long Epoch,Request,Token;public byte Result;
    public PurchasePacket(byte id){Id=id;}
    public void Write(NetWriter w){w.WriteInt(Seed);w.WriteInt(Stage);w.WriteBool(Final);w.WriteLong(Epoch);w.WriteLong(Request);w.WriteLong(Token);w.WriteInt(Kind);w.WriteInt(Cost);w.WriteByte(Result);}
    /// <summary>
    /// Throws on trailing bytes or out-of-range fields: epoch at or below 0, stage outside 0..64,
    /// kind outside 0..1, cost outside 0..1000000, a negative request or token, or a result above
    /// 2.
    /// </summary>
    public static PurchasePacket Read(byte id,NetReader r){var p=new PurchasePacket(id){Seed=r.ReadInt(),Stage=r.ReadInt(),Final=r.ReadBool(),Epoch=r.ReadLong(),Request=r.ReadLong(),Token=r.ReadLong(),Kind=r.ReadInt(),Cost=r.ReadInt(),Result=r.ReadByte()};if(r.Remaining!=0||p.Epoch<=0||p.Stage is<0 or>64||p.Kind is<0 or>1||p.Cost is<0 or>1000000||p.Request<0||p.Token<0||p.Result>2)throw new ArgumentException("Invalid purchase packet");return p;}
}
