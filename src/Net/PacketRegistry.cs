/*
 * Maps one-byte packet ids to handlers in two separate tables, one for packets a host receives and
 * one for packets a client receives, so each direction holds at most 256 ids. Registration happens
 * under one lock, refuses duplicates and, after Disable, refuses everything. Dispatch looks up the
 * handler under the lock and runs it outside, warns once per unknown id, and closes the sending
 * connection if the handler throws. An optional gate can filter client-incoming ids before the
 * lookup.
 */
using System;
using System.Collections.Generic;

namespace Multibonk.Net
{
    /// <summary>
    /// Packet dispatch borders. Features register one handler per packet id for each
    /// host-incoming and client-incoming direction. Duplicate registrations are startup errors.
    /// </summary>
    public sealed class PacketRegistry
    {
        /// <summary>
        /// Net.PumpReceive passes a reader already positioned after the id byte.
        /// </summary>
        public delegate void Handler(NetReader reader, Connection from);

        private readonly object _gate = new object();
        private readonly Dictionary<byte, Handler> _incomingHostHandlers = new Dictionary<byte, Handler>();
        private readonly Dictionary<byte, Handler> _incomingClientHandlers = new Dictionary<byte, Handler>();
        /// <summary>
        /// Ids that have already logged a missing-handler warning, kept per direction so each id
        /// warns once until it is registered.
        /// </summary>
        private readonly HashSet<byte> _warnedMissingHostIds = new HashSet<byte>();
        private readonly HashSet<byte> _warnedMissingClientIds = new HashSet<byte>();
        /// <summary>
        /// When null, client-incoming ids are not filtered.
        /// </summary>
        private Func<byte, bool> _incomingClientGate;
        private bool _disabled;

        public void Disable()
        {
            lock (_gate)
            {
                // After this, registration throws in CheckAvailable and Dispatch drops every
                // packet without logging.
                _disabled = true;
                _incomingHostHandlers.Clear();
                _incomingClientHandlers.Clear();
            }
        }

        public void SetIncomingClientGate(Func<byte, bool> gate)
        {
            // Passing null removes the filter.
            lock (_gate) _incomingClientGate = gate;
        }

        /// <summary>
        /// Registers one handler receiving packets from peers in both host and client sessions.
        /// </summary>
        public void Register(byte id, Handler handler)
        {
            if (handler == null) throw new ArgumentNullException(nameof(handler));
            lock (_gate)
            {
                // Both tables are checked before either is written, so a duplicate in one
                // direction leaves the other unchanged; the nested Register calls take the same
                // lock again, which Monitor allows.
                CheckAvailable(_incomingHostHandlers, "host", id);
                CheckAvailable(_incomingClientHandlers, "client", id);
                RegisterIncomingHost(id, handler);
                RegisterIncomingClient(id, handler);
            }
        }

        private void CheckAvailable(Dictionary<byte, Handler> table, string role, byte id)
        {
            if (_disabled) throw new InvalidOperationException("PacketRegistry: composition failed; registry disabled.");
            if (table.ContainsKey(id)) throw new InvalidOperationException($"PacketRegistry: duplicate incoming-{role} handler for id {id}.");
        }

        public void RegisterIncomingHost(byte id, Handler handler) => Register(_incomingHostHandlers, _warnedMissingHostIds, "host", id, handler);

        public void RegisterIncomingClient(byte id, Handler handler) => Register(_incomingClientHandlers, _warnedMissingClientIds, "client", id, handler);

        private void Register(Dictionary<byte, Handler> table, HashSet<byte> warnedMissingIds, string role, byte id, Handler handler)
        {
            if (handler == null) throw new ArgumentNullException(nameof(handler));
            lock (_gate)
            {
                CheckAvailable(table, role, id);
                // A registration made after a missing-handler warning clears that id from the
                // warned set.
                table[id] = handler;
                // A late registration supersedes a previous "missing handler" warning.
                warnedMissingIds.Remove(id);
            }
        }

        public void DispatchIncomingHost(byte id, NetReader reader, Connection from) => Dispatch(_incomingHostHandlers, _warnedMissingHostIds, "host", id, reader, from);

        /// <summary>
        /// Client-incoming dispatch is gated while the client gate is set: packet ids the gate
        /// rejects are dropped. The handler runs outside the registry lock.
        /// </summary>
        public void DispatchIncomingClient(byte id, NetReader reader, Connection from)
        {
            Func<byte, bool> gate;
            lock (_gate) gate = _incomingClientGate;
            // The gate runs outside the lock, and an id it rejects is dropped without a warning.
            if (gate != null && !gate(id)) return;
            Dispatch(_incomingClientHandlers, _warnedMissingClientIds, "client", id, reader, from);
        }

        private void Dispatch(
            Dictionary<byte, Handler> table,
            HashSet<byte> warnedMissingIds,
            string role,
            byte id,
            NetReader reader,
            Connection from)
        {
            Handler handler;
            lock (_gate)
            {
                if (_disabled) return;
                if (!table.TryGetValue(id, out handler))
                {
                    // HashSet.Add returns false for an id already warned, so repeats stay silent.
                    if (warnedMissingIds.Add(id))
                        Log.Warn($"PacketRegistry: no incoming-{role} handler for packet id {id}, skipping further repeats silently.");
                    return;
                }
            }

            // The handler runs after the lock is released, so a slow handler does not block
            // registration or other dispatches.
            try { handler(reader, from); }
            catch (Exception e)
            {
                Log.Error($"PacketRegistry: incoming-{role} handler for id {id} rejected malformed packet: {e}");
                // from may be null here, in which case the error is only logged.
                from?.Close();
            }
        }
    }
}
