/*
 * A single message body for every kind; arrays start empty rather than null, so a sender fills
 * only the fields its Kind uses.
 */
using System;
using Rallevik.Core;

namespace Rallevik.Networking
{
    internal sealed class Packet
    {
        internal MessageKind Kind; internal long World, Epoch, Client, Sequence; internal int Chunk; internal byte[] Data = Array.Empty<byte>();
        internal int ColorIndex; internal Presence[] Friends = Array.Empty<Presence>(); internal float Range = 200; internal SharedPin[] Pins = Array.Empty<SharedPin>();
        internal PinEdit PinEdit; internal bool Accepted;
    }
}
