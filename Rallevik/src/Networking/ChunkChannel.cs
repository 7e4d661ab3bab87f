/*
 * Streams changed map chunks to one peer, keeping at most one packet in flight. Next resends the
 * pending packet every two seconds, or scans the chunks round-robin for one whose revision is
 * above its acknowledged one. Acknowledge records that revision only when both chunk and sequence
 * match the pending packet.
 */
using Rallevik.Core;

namespace Rallevik.Networking
{
    internal sealed class ChunkChannel
    {
        private readonly long[] _acknowledged;
        private int _cursor;
        private long _sequence;
        private long _pendingRevision;
        private float _retryAt;
        private Packet? _pending;

        internal ChunkChannel(int chunks) { _acknowledged = new long[chunks]; }
        internal Packet? Next(ExplorationMap map, float now)
        {
            if (_pending != null) { if (now < _retryAt) return null; _retryAt = now + 2f; return _pending; }
            for (var scanned = 0; scanned < _acknowledged.Length; scanned++)
            {
                var chunk = _cursor; _cursor = (_cursor + 1) % _acknowledged.Length;
                var revision = map.GetChunkRevision(chunk);
                if (revision > _acknowledged[chunk])
                {
                    // The revision is kept now because the map may advance before the reply
                    // arrives, and only the revision actually sent may be confirmed.
                    _pendingRevision = revision;
                    _retryAt = now + 2f;
                    return _pending = new Packet { Kind = MessageKind.MapChunk, Sequence = ++_sequence, Chunk = chunk, Data = map.CopyChunk(chunk) };
                }
            }
            return null;
        }
        internal void Acknowledge(int chunk, long sequence) { if (_pending != null && _pending.Chunk == chunk && _pending.Sequence == sequence) { _acknowledged[chunk] = _pendingRevision; _pending = null; } }
    }
}
