/*
 * Encodes and decodes one owner's additive cosmetic state. The state is a byte-counted list of
 * entries, each with an id, a tagged key, a ten-float transform and up to 16 renderer states. Each
 * renderer state carries line points, appearance floats, particles and shader values. Write emits
 * fields in a fixed order, and each Read consumes exactly that order, then checks limits and
 * ranges and throws FormatException on any violation. The packet Id is chosen from the direction
 * flag passed to the constructor or to Read.
 */
using Multibonk.Net;
using UnityEngine;

namespace Multibonk.Modules.CombatVisuals;

/// <summary>Versioned additive-cosmetic state for one affected core. 37 is host-authored;
/// 18 is owner-authored and valid only from that owner to the host.</summary>
internal sealed class CosmeticSnapshot : IPacket
{
    /// <summary>
    /// The constructor takes ClientId when toHost is true and ServerId otherwise.
    /// </summary>
    internal const byte ClientId = 18, ServerId = 37;
    /// <summary>
    /// Read rejects a payload that still has 16384 or more bytes left when it starts; MaxRenderers
    /// also caps the shader values per renderer.
    /// </summary>
    internal const int MaxEntries = 64, MaxPayloadBytes = 16 * 1024, MaxRenderers = 16,
        MaxLinePoints = 64, MaxParticlesPerRenderer = 8, MaxParticlesPerEntry = 32;
    /// <summary>
    /// A key keeps its tag in bits 29–31 and its value in the low 29 bits; for 0x20000005, IsHeld
    /// is true and WeaponValue gives 5.
    /// </summary>
    internal const int HeldWeaponTag = 0x20000000, ItemEffectTag = 0x40000000;
    private const int ValueMask = 0x1FFFFFFF;
    internal static bool IsHeld(int key) => (key & ~ValueMask) == HeldWeaponTag;
    internal static bool IsItem(int key) => (key & ~ValueMask) == ItemEffectTag;
    internal static int WeaponValue(int key) => key & ValueMask;
    internal enum ParticlePlayback { Clear, Play, Pause, InitializeAndPlay, InitializeAndPause }
    /// <summary>
    /// Returns Clear unless bit 0 and at least one of bits 2 or 3 are set; bit 3 then chooses pause
    /// over play, and an uninitialized system is initialized first. Flags 5 when not initialized
    /// gives InitializeAndPlay, flags 9 when initialized gives Pause, and flags 4 gives Clear.
    /// </summary>
    internal static ParticlePlayback ParticleDecision(byte flags, bool initialized)
    {
        if ((flags & 1) == 0 || (flags & 12) == 0) return ParticlePlayback.Clear;
        return (flags & 8) != 0 ? (initialized ? ParticlePlayback.Pause : ParticlePlayback.InitializeAndPause) : (initialized ? ParticlePlayback.Play : ParticlePlayback.InitializeAndPlay);
    }
    /// <summary>
    /// Requiring a non-negative key keeps bit 31 clear, which leaves the tags none, held or item;
    /// 0x60000000, with both tag bits set, is rejected.
    /// </summary>
    internal static bool ValidKey(int key) => key >= 0 && ((key & ~ValueMask) == 0 || IsHeld(key) || IsItem(key));
    /// <summary>
    /// Computes 32-bit FNV-1a over the name's UTF-16 chars, masks it to 29 bits and adds the item
    /// tag, so the result always passes ValidKey and IsItem.
    /// </summary>
    internal static int ItemKey(string prefabName)
    {
        var hash = 2166136261u; foreach (var c in prefabName) unchecked { hash ^= c; hash *= 16777619u; }
        return ItemEffectTag | ((int)hash & ValueMask);
    }
    public byte Id {get;}
    internal ushort Owner {get;}
    internal List<Entry> Entries {get;}
    /// <summary>
    /// Keeps the given list itself as Entries; no validation happens here, only in Read.
    /// </summary>
    internal CosmeticSnapshot(bool toHost, ushort owner, List<Entry> entries) { Id =toHost ? ClientId:ServerId; Owner=owner; Entries=entries; }
    /// <summary>
    /// Writes the owner, an entry-count byte, then per entry the id, key, ten transform floats, a
    /// renderer-count byte and each renderer's own Write; Read must mirror this field for field.
    /// </summary>
    public void Write(NetWriter writer)
    {
        writer.WriteUShort(Owner); writer.WriteByte((byte)Entries.Count);
        foreach (var e in Entries)
        {
            writer.WriteInt(e.Id); writer.WriteInt(e.Weapon);
            foreach (var v in e.Transform) writer.WriteFloat(v);
            writer.WriteByte((byte)e.Renderers.Count);
            foreach (var r in e.Renderers) r.Write(writer);
        }
    }
    internal sealed class RendererState
    {
        internal ushort Index;
        internal byte Flags;
        /// <summary>
        /// Counts the bytes Write emits: 146 fixed (Index 2, Flags 1, Transform 40, point count 1,
        /// Appearance 88, time, seed and mesh key 12, and two count bytes); each point float adds
        /// 4, each shader value 24 and each particle 104.
        /// </summary>
        internal int WireSize {get => 146 + Points.Length * 4 + ShaderValues.Count * 24 + Particles.Count * 104;}
        /// <summary>
        /// Transform holds ten floats checked by Entry.Valid, Points is flat triples with one per
        /// line vertex, and Appearance must stay exactly 22 long.
        /// </summary>
        internal float[] Transform = new float[10], Points = Array.Empty<float>(), Appearance = new float[22];
        internal float ParticleTime; internal int ParticleSeed, MeshKey;
        internal List<ParticleValue> Particles = new();
        internal List<ShaderValue> ShaderValues = new();
        internal bool Valid()
        {
            // Flags may use only bits 0–6 and must not set bits 1 and 5 together. Line points are
            // allowed only when one of those two bits is set, with at most 64 points, and
            // ParticleTime must lie between 0 and 1e6.
            if (Index > 1023 || (Flags & ~0x7F) != 0 || (Flags & 34) == 34 || !Entry.Valid(Transform) || Points.Length % 3 != 0
                || Points.Length > MaxLinePoints * 3 || ((Flags & 34) == 0 && Points.Length != 0) || Appearance.Length != 22 || !Finite(ParticleTime,1e6f) || ParticleTime < 0) return false;
            // The first three transform values get a tighter bound of ±200 here than the ±1e6 in
            // Entry.Valid.
            for (var i = 0; i < 3; i++) if (!Finite(Transform[i],200)) return false;
            foreach (var point in Points) if (!Finite(point,200)) return false;
            foreach (var value in Appearance) if (!Finite(value,1000)) return false;
            // Particles need flag bit 6 and are capped at 8.
            if (Particles.Count > MaxParticlesPerRenderer || ((Flags & 64) == 0 && Particles.Count != 0)) return false;
            foreach (var particle in Particles) if (!particle.Valid()) return false;
            if (ShaderValues.Count > MaxRenderers) return false;
            // Slot is at most 3 and Index at most 255, so Slot << 8 | Index is unique per pair.
            // Slot 2 with index 5 gives 517, and a second value with the same pair fails.
            var keys = new HashSet<int>();
            foreach (var value in ShaderValues)
            {
                if (value.Slot > 3 || value.Index > 255 || value.Kind > 4 || value.Values.Length != 4 || !keys.Add(value.Slot << 8 | value.Index)) return false;
                foreach (var scalar in value.Values) if (!Finite(scalar,1000)) return false;
            }
            // The first two appearance values may not be negative.
            return Appearance[0] >= 0 && Appearance[1] >= 0;
        }
        private static bool Finite(float v, float max) => !float.IsNaN(v) && !float.IsInfinity(v) && Math.Abs(v) <= max;
        internal void Write(NetWriter w)
        {
            w.WriteUShort(Index); w.WriteByte(Flags);
            // The vertex count goes out as one byte, Points.Length / 3, which Valid caps at 64.
            foreach (var v in Transform) w.WriteFloat(v); w.WriteByte((byte)(Points.Length / 3));
            foreach (var v in Points) w.WriteFloat(v);
            foreach (var v in Appearance) w.WriteFloat(v);
            w.WriteFloat(ParticleTime); w.WriteInt(ParticleSeed); w.WriteInt(MeshKey);
            w.WriteByte((byte)Particles.Count); foreach (var v in Particles) v.Write(w);
            w.WriteByte((byte)ShaderValues.Count);
            // Writes each shader value as a slot byte, an index ushort, a kind byte, a texture key
            // int and four floats, the order Read expects.
            foreach (var v in ShaderValues) { w.WriteByte(v.Slot); w.WriteUShort(v.Index); w.WriteByte(v.Kind); w.WriteInt(v.TextureKey); foreach (var x in v.Values) w.WriteFloat(x); }
        }
        /// <summary>
        /// Checks each count against its cap before anything is allocated or read for it. The
        /// finished state must then pass Valid, so any bad field throws FormatException.
        /// </summary>
        internal static RendererState Read(NetReader r)
        {
            var v = new RendererState{Index=r.ReadUShort(),Flags=r.ReadByte()};
            for (var i=0;i<10;i++) v.Transform[i]=r.ReadFloat();
            var points=r.ReadByte(); if (points>MaxLinePoints) throw new FormatException("Too many line vertices."); v.Points=new float[points*3];
            for (var i=0;i<v.Points.Length;i++) v.Points[i]=r.ReadFloat();
            for (var i=0;i<22;i++) v.Appearance[i]=r.ReadFloat();
            v.ParticleTime=r.ReadFloat(); v.ParticleSeed=r.ReadInt(); v.MeshKey=r.ReadInt();
            var particles=r.ReadByte(); if (particles>MaxParticlesPerRenderer) throw new FormatException("Too many native particles.");
            for (var i=0;i<particles;i++) v.Particles.Add(ParticleValue.Read(r));
            var values=r.ReadByte(); if (values>MaxRenderers) throw new FormatException("Too many material properties.");
            for (var i=0;i<values;i++) { var value=new ShaderValue{Slot=r.ReadByte(),Index=r.ReadUShort(),Kind=r.ReadByte()}; value.TextureKey=r.ReadInt(); for (var j=0;j<4;j++) value.Values[j]=r.ReadFloat(); v.ShaderValues.Add(value); }
            if (!v.Valid()) throw new FormatException("Invalid renderer state."); return v;
        }
    }
    internal sealed class ShaderValue { internal byte Slot, Kind; internal ushort Index; internal int TextureKey; internal float[] Values=new float[4]; }
    internal sealed class ParticleValue
    {
        /// <summary>
        /// Goes out as twenty floats followed by six ints; WireSize 104 matches the per-particle
        /// term in RendererState.WireSize.
        /// </summary>
        internal const int WireSize = 104; internal int Color, Seed, ParentSeed, Flags, MeshIndex, Reserved; internal float[] Values=new float[20];
        internal bool Valid()
        {
            // Values[19] must be positive, and Values[18] must be non-negative and at most
            // Values[19] + 0.1, so 2.05 against 2 passes and 2.2 against 2 fails. The first three
            // values are held to ±200 and the rest to ±10000.
            if (Values.Length!=20 || MeshIndex<0 || MeshIndex>65535) return false;
            foreach (var v in Values) if (float.IsNaN(v) || float.IsInfinity(v) || Math.Abs(v)>10000) return false;
            for (var i=0;i<3;i++) if (Math.Abs(Values[i])>200) return false;
            return Values[18]>=0 && Values[19]>0 && Values[18]<=Values[19]+.1f;
        }
        internal void Write(NetWriter writer)
        {
            foreach (var value in Values) writer.WriteFloat(value);
            writer.WriteInt(Color); writer.WriteInt(Seed); writer.WriteInt(ParentSeed); writer.WriteInt(Flags); writer.WriteInt(MeshIndex); writer.WriteInt(Reserved);
        }
        internal static ParticleValue Read(NetReader reader)
        {
            var value = new ParticleValue(); for (var i=0;i<20;i++) value.Values[i]=reader.ReadFloat();
            value.Color=reader.ReadInt(); value.Seed=reader.ReadInt(); value.ParentSeed=reader.ReadInt(); value.Flags=reader.ReadInt(); value.MeshIndex=reader.ReadInt(); value.Reserved=reader.ReadInt();
            if (!value.Valid()) throw new FormatException("Invalid native particle state."); return value;
        }
    }
    internal sealed class Entry
    {
        /// <summary>
        /// A null renderer list becomes an empty one, so Renderers is never null.
        /// </summary>
        internal Entry(int id, int weapon, float[] transform, List<RendererState>? renderers=null)
        {
            Id=id; Weapon=weapon; Transform=transform; Renderers=renderers??new();
        }
        internal int Id {get;}
        internal int Weapon {get;}
        internal float[] Transform {get;}
        internal List<RendererState> Renderers {get;}
        /// <summary>
        /// Bounds each value by index: 0–2 within ±1e6, 3–6 within ±1.01 and 7–9 within ±1000. The
        /// squared length of elements 3–6 must then lie strictly between 0.98 and 1.02: (0,0,0,1)
        /// and (0.5,0.5,0.5,0.5) both give 1 and pass, while (0,0,0,0.9) gives 0.81 and fails.
        /// </summary>
        internal static bool Valid(float[] t)
        {
            if (t.Length != 10) return false;
            for (var i = 0; i < 10; i++) if (float.IsNaN(t[i]) || float.IsInfinity(t[i]) || Math.Abs(t[i]) > (i < 3 ? 1_000_000f : i < 7 ? 1.01f : 1000f)) return false;
            var q = t[3] * t[3] + t[4] * t[4] + t[5] * t[5] + t[6] * t[6]; return q > .98f && q < 1.02f;
        }
    }
    /// <summary>
    /// Reads the layout Write produces. An IndexOutOfRangeException while reading is rethrown as
    /// FormatException, so truncation and failed checks both reach the caller as FormatException.
    /// </summary>
    internal static CosmeticSnapshot Read(NetReader reader, bool toHost)
    {
        try
        {
            // The budget check runs on the bytes still left in the reader, before anything is
            // read.
            if (reader.Remaining > MaxPayloadBytes - 1) throw new FormatException("Cosmetic payload budget exceeded.");
            var owner = reader.ReadUShort(); var count = reader.ReadByte();
            if (count > MaxEntries) throw new FormatException("Invalid cosmetic snapshot size.");
            // The ids set catches a repeated entry id anywhere in the snapshot.
            var entries = new List<Entry>(count); var ids = new HashSet<int>();
            for (var i = 0; i < count; i++)
            {
                var id = reader.ReadInt(); var weapon = reader.ReadInt(); var t = new float[10];
                for (var j = 0; j < 10; j++) t[j] = reader.ReadFloat();
                // One message covers a duplicate id, an invalid key and a bad transform.
                if (!ids.Add(id) || !ValidKey(weapon) || !Entry.Valid(t)) throw new FormatException("Invalid cosmetic transform.");
                var renderers = reader.ReadByte();
                if (renderers > MaxRenderers) throw new FormatException("Invalid renderer count.");
                // Renderer indexes need only be unique within their own entry, so two entries may
                // both use index 0.
                var states = new List<RendererState>(renderers); var indexes = new HashSet<ushort>();
                for (var j = 0; j < renderers; j++) { var value = RendererState.Read(reader); if (!indexes.Add(value.Index)) throw new FormatException("Duplicate renderer index."); states.Add(value); }
                entries.Add(new(id, weapon, t, states));
            }
            // The payload must end exactly after the last entry.
            if (reader.Remaining != 0) throw new FormatException("Trailing cosmetic bytes.");
            return new(toHost, owner, entries);
        }
        catch (IndexOutOfRangeException ex) { throw new FormatException("Truncated cosmetic snapshot.", ex); }
    }
}
