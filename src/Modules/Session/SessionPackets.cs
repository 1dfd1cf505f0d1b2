// no-test: stable wire packet ids and framed codecs; two completely distinct host/client
//          runtimes must agree on bytes even when peer versions differ.
#nullable enable
using System.Diagnostics.CodeAnalysis;
using System.Text.Json.Serialization;
using Multibonk.Net;
using UnityEngine;

namespace Multibonk.Modules.Session
{
    /// <summary>
    /// First packet the client sends: announces its mod version + display name.
    /// Body: <c>[version:int][name:string]</c>.
    /// </summary>
    // Body: [version:int][name:string].
    public sealed class JoinLobbyPacket : IPacket
    {
        /// <summary>
        /// Ids are only unique within one direction: this shares 0 with LobbyPlayerListPacket,
        /// which travels the other way.
        /// </summary>
        public byte Id => 0;
        private readonly int _modVersion;
        private readonly string _playerName;

        public JoinLobbyPacket(int modVersion, string playerName)
        {
            _modVersion = modVersion;
            _playerName = playerName;
        }

        public void Write(NetWriter w)
        {
            // Field order is the wire order; the reader on the other side must take the int before
            // the string.
            w.WriteInt(_modVersion);
            w.WriteString(_playerName);
        }
    }

    /// <summary>
    /// Client asks the server to spawn it as the named character once the run starts.
    /// Body: <c>[characterName:string]</c> (empty string = use vanilla default).
    /// </summary>
    // Body: [characterName:string]; empty string means use the vanilla default character.
    public sealed class SelectCharacterPacket : IPacket
    {
        public byte Id => 1;
        private readonly string _characterName;
        public SelectCharacterPacket(string characterName) => _characterName = characterName;
        public void Write(NetWriter w) => w.WriteString(_characterName);
    }

    /// <summary>
    /// Server's full snapshot of the lobby — sent to a freshly joined client after
    /// <see cref="JoinLobbyPacket"/>.
    /// Body: <c>[count:byte] (uuid:ushort,name:string,character:string,participant:bool)×count</c>.
    /// </summary>
    // Body: [count:byte] then repeated [uuid:ushort][name:string][character:string][participant:bool].
    public sealed class LobbyPlayerListPacket : IPacket
    {
        /// <summary>
        /// Shares id 0 with JoinLobbyPacket, so this can only be told apart by which side receives
        /// it.
        /// </summary>
        public byte Id => 0;
        private readonly System.Collections.Generic.IReadOnlyList<LobbyPlayer> _players;
        public LobbyPlayerListPacket(System.Collections.Generic.IReadOnlyList<LobbyPlayer> players) => _players = players;

        public void Write(NetWriter w)
        {
            // The count is written as a byte, so it carries 0 to 255 players; a larger count would
            // be cut down to its low byte while every entry is still written.
            w.WriteByte((byte)_players.Count);
            foreach (var p in _players)
            {
                w.WriteUShort(p.Uuid);
                // Null names and characters go out as empty strings, so the reader always gets a
                // string field.
                w.WriteString(p.Name ?? string.Empty);
                w.WriteString(p.Character ?? string.Empty);
                w.WriteBool(p.IsParticipant);
            }
        }
    }

    /// <summary>
    /// Server broadcast when one player picks their character. Clients render a
    /// nameplate for the matching <see cref="GameObject"/>.
    /// Body: <c>[uuid:ushort][character:string]</c>.
    /// </summary>
    // Body: [uuid:ushort][character:string].
    public sealed class PlayerSelectedCharacterPacket : IPacket
    {
        /// <summary>
        /// Shares id 1 with SelectCharacterPacket; the direction of travel keeps them apart.
        /// </summary>
        public byte Id => 1;
        private readonly ushort _playerId;
        private readonly string _characterName;

        public PlayerSelectedCharacterPacket(ushort playerId, string characterName)
        {
            _playerId = playerId;
            _characterName = characterName;
        }

        public void Write(NetWriter w)
        {
            w.WriteUShort(_playerId);
            w.WriteString(_characterName);
        }
    }

    /// <summary>
    /// Server's signal to "go" — both sides start the run and spawn their characters.
    /// Body: <c>[seed:int]</c>.
    /// </summary>
    // Body: [seed:int].
    public sealed class StartGamePacket : IPacket
    {
        public byte Id => 2;
        private readonly int _seed;
        public StartGamePacket(int seed) => _seed = seed;

        /// <summary>
        /// The seed is the only thing in the body, so every other part of the run must come from
        /// state both sides already share.
        /// </summary>
        public void Write(NetWriter w) => w.WriteInt(_seed);
    }

    // Body: [x:float][y:float][z:float].
    public sealed class SpawnLocalPlayerAtPacket : IPacket
    {
        /// <summary>
        /// Ids are not sequential; this value has to match whatever the receiving side dispatches
        /// on.
        /// </summary>
        public byte Id => 34;
        private readonly float _x;
        private readonly float _y;
        private readonly float _z;

        public SpawnLocalPlayerAtPacket(Vector3 pos)
        {
            _x = pos.x;
            _y = pos.y;
            _z = pos.z;
        }

        public void Write(NetWriter w)
        {
            w.WriteFloat(_x);
            w.WriteFloat(_y);
            w.WriteFloat(_z);
        }
    }

    /// <summary>Stable three-part key for exactly one generated world.</summary>
    public readonly struct RunWorldStamp
    {
        public readonly int Seed;
        public readonly int Stage;
        public readonly bool FinalStage;
        public RunWorldStamp(int seed, int stage, bool finalStage)
        { Seed = seed; Stage = stage; FinalStage = finalStage; }
        /// <summary>
        /// All three parts must match: the same seed and stage with a different FinalStage counts
        /// as a different world.
        /// </summary>
        public bool Matches(int seed, int stage, bool finalStage)
            => Seed == seed && Stage == stage && FinalStage == finalStage;
    }

    /// <summary>
    /// Player-independent world identity. Seed + current stage/map is deliberately
    /// insufficient during intro/boss transitions because an older stage can reach the same
    /// pair while Tier, Music or an intro object is still pending.
    /// </summary>
    public sealed class RunJoinContext : IPacket
    { public int Seed, Map, Tier, Stage, Music; public bool FinalStage;
      /// <summary>
      /// The write order is Seed, Map, Tier, Stage, FinalStage, Music, Challenge, and Read must use
      /// exactly the same order.
      /// </summary>
      public byte Id => 38;
      public void Write(NetWriter writer)
      { writer.WriteInt(Seed); writer.WriteInt(Map); writer.WriteInt(Tier);
        writer.WriteInt(Stage); writer.WriteBool(FinalStage); writer.WriteInt(Music); writer.WriteString(Challenge); }
      [SuppressMessage("Reliability", "CA2000:Dispose should be called on allocated IDisposable objects", Justification = "Plain reader-local snapshot")]
      public static RunJoinContext Read(NetReader reader)
      { var value = new RunJoinContext { Seed = reader.ReadInt(), Map = reader.ReadInt(), Tier = reader.ReadInt(),
          Stage = reader.ReadInt(), FinalStage = reader.ReadBool(), Music = reader.ReadInt(), Challenge = reader.ReadString() };
        // Range checks plus Remaining == 0 reject both out-of-range values and any trailing bytes;
        // for example Music = -1 passes but Tier = 65 throws.
        if (value.Stage < 0 || value.Stage > 64 || value.Tier < 0 || value.Tier > 64 ||
            value.Music < -1 || value.Music > 10000 || value.Challenge.Length > 128 || reader.Remaining != 0)
            throw new System.ArgumentException("Invalid run join context.");
        return value; }
      /// <summary>
      /// Compares all seven fields, so two contexts with the same seed and stage but a different
      /// Tier or Music are not the same world.
      /// </summary>
      public bool SameWorld(RunJoinContext? other) => other != null &&
        Seed == other.Seed && Map == other.Map && Tier == other.Tier && Stage == other.Stage &&
        FinalStage == other.FinalStage && Music == other.Music && Challenge == other.Challenge;
      /// <summary>
      /// Starts as an empty string so Write never sends null and SameWorld can compare it with ==.
      /// </summary>
      public string Challenge = string.Empty;
    }
}
