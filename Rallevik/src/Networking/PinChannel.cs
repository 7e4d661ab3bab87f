/*
 * Sends shared pin changes made after the last acknowledged revision, in batches capped by
 * SharedPinRules.MaximumBatch. One batch stays pending and is resent every two seconds until
 * Acknowledge receives its last revision.
 */
using System.Linq;
using Rallevik.Core;

namespace Rallevik.Networking
{
    internal sealed class PinChannel
    {
        private long _acknowledged;
        private long _idleRevision = -1;
        private float _retryAt;
        private Packet? _pending;

        internal Packet? Next(SharedPinBoard board, float now)
        {
            if (_pending != null) { if (now < _retryAt) return null; _retryAt = now + 2; return _pending; }
            // _idleRevision holds a board revision that produced no changes, so the board is not
            // asked again until its Revision moves.
            if (board.Revision == _idleRevision) return null;
            var changes = board.ChangesAfter(_acknowledged, SharedPinRules.MaximumBatch);
            if (changes.Count == 0) { _idleRevision = board.Revision; return null; }
            _retryAt = now + 2;
            return _pending = new Packet { Kind = MessageKind.PinBatch, Sequence = changes[changes.Count - 1].Revision, Pins = changes.ToArray() };
        }
        internal void Acknowledge(long revision) { if (_pending != null && _pending.Sequence == revision) { _acknowledged = revision; _pending = null; } }
    }
}
