#nullable enable
using System.Collections.Generic;
using System.Linq;
using Multibonk.Net;

namespace Multibonk.Modules.Session
{
    /// <summary>
    /// Per <see cref="Connection"/> join lifecycle without any Unity scene knowledge.
    /// Mutations are serialised via a private lock — callers may invoke from any thread.
    /// </summary>
    public sealed class LobbyPlayerRegistry
    {
        private readonly object _lock = new object();
        /// <summary>
        /// Keyed by Uuid, so at most one record per Uuid; a second Add with the same Uuid replaces
        /// the first rather than adding a duplicate.
        /// </summary>
        private readonly Dictionary<ushort, LobbyPlayer> _players = new Dictionary<ushort, LobbyPlayer>();

        /// <summary>
        /// Record a handshake. Later lifecycle packets referencing this Uuid resolve via <see cref="Get"/>.
        /// </summary>
        public void Add(LobbyPlayer player)
        {
            lock (_lock)
            {
                // Indexer assignment, not Add, so a repeated handshake overwrites the earlier
                // record instead of throwing.
                _players[player.Uuid] = player;
            }
        }

        /// <summary>
        /// Look up a player by Uuid.
        /// </summary>
        public LobbyPlayer? Get(ushort uuid)
        {
            lock (_lock)
            {
                return _players.TryGetValue(uuid, out var p) ? p : null;
            }
        }

        /// <summary>
        /// Returns the player currently bound to <paramref name="conn"/>, or null.
        /// </summary>
        public LobbyPlayer? GetByConnection(Connection conn)
        {
            lock (_lock)
            {
                // Linear scan matching by reference identity, not equality; returns null when no
                // player holds this connection.
                return _players.Values.FirstOrDefault(p => ReferenceEquals(p.Connection, conn));
            }
        }

        /// <summary>
        /// Drops the player bound to <paramref name="conn"/> (if any) and returns the removed record.
        /// </summary>
        public LobbyPlayer? RemoveByConnection(Connection conn)
        {
            lock (_lock)
            {
                var existing = _players.Values.FirstOrDefault(p => ReferenceEquals(p.Connection, conn));
                // Removal goes through the found record's Uuid, so only the first player bound to
                // the connection is dropped.
                if (existing != null) _players.Remove(existing.Uuid);
                return existing;
            }
        }

        /// <summary>
        /// Snapshot of all currently registered players. Iteration is over a copy so the
        /// caller may freely mutate the registry afterwards.
        /// </summary>
        public List<LobbyPlayer> All()
        {
            lock (_lock)
            {
                // Copying inside the lock means the caller never enumerates the live dictionary
                // while another thread mutates it.
                return _players.Values.ToList();
            }
        }

        /// <summary>
        /// Drop every player. Used when the session ends or the server stops.
        /// </summary>
        public void Clear()
        {
            lock (_lock)
            {
                _players.Clear();
            }
        }
    }
}
