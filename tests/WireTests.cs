/*
 * Tests the binary codec in Wire and the two resend channels built on it. Round trips compare
 * packets through Dump, which walks every instance field by reflection, so any field lost in
 * encoding shows up. Malformed inputs come from patching single bytes of a valid encoding or from
 * a hand-written oversized roster. The channel tests step a clock argument to show when a packet
 * is resent and which acknowledgements clear it.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using Rallevik.Core;
using Rallevik.Networking;

namespace Rallevik.Tests
{
    public sealed class WireTests
    {
        [Theory]
        [InlineData(1)]
        [InlineData(2)]
        [InlineData(3)]
        [InlineData(4)]
        [InlineData(5)]
        [InlineData(6)]
        [InlineData(7)]
        [InlineData(8)]
        [InlineData(9)]
        [InlineData(10)]
        public void Wire_EachMessageKindRoundTrips(int kind)
        {
            // Sample fills the fields each kind carries, using negative, fractional and non-ASCII
            // values.
            var packet = Sample((MessageKind)kind);
            byte[] bytes = Wire.Encode(packet);
            var decoded = Wire.Decode(bytes);
            Assert.NotNull(decoded);
            Assert.Equal(Dump(packet), Dump(decoded));
        }

        [Theory]
        [InlineData("truncated")]
        [InlineData("trailing")]
        [InlineData("protocol")]
        [InlineData("oversized")]
        [InlineData("nameChar")]
        [InlineData("nameUtf8")]
        [InlineData("nameLength")]
        public void Wire_MalformedPacketsDecodeToNull(string fault)
        {
            byte[] good = Wire.Encode(Sample(MessageKind.PinEdit));
            Assert.NotNull(Wire.Decode(good));
            // The PinEdit name length sits at byte 57, after the 37-byte header, id, revision and type.
            byte[] bad = fault switch
            {
                "truncated" => good[..^1],
                "trailing" => good.Append((byte)0).ToArray(),
                "protocol" => Patch(good, 0, Wire.Protocol + 1),
                "oversized" => LargeRoster(),
                "nameChar" => Patch(good, 59, '<'),
                "nameUtf8" => Patch(good, 59, 0xFF),
                _ => Patch(good, 57, 145)
            };
            // The cases cut the last byte, add a zero byte, raise the protocol byte, exceed the
            // size limit, put a '<' or the invalid UTF-8 byte 0xFF inside the name Camp at byte
            // 59, or set the name length to 145 for a four-byte name.
            Assert.Null(Wire.Decode(bad));
        }

        [Theory]
        [InlineData(new long[] { 1, 2, 3 }, new long[] { 3, 3, 9 })]
        [InlineData(new long[] { 1, 2 }, new long[] { 3, 8 })]
        [InlineData(new long[] { 1, 1 }, new long[] { 3, 9 })]
        public void Wire_BadPinBatchesDecodeToNull(long[] ids, long[] revisions)
        {
            // Each row differs from the valid sample batch (sequence 9, revisions 3 and 9,
            // distinct ids) in one way: a repeated revision, a top revision of 8 below the
            // sequence, or a repeated id.
            var packet = new Packet { Kind = MessageKind.PinBatch, Sequence = 9 };
            packet.Pins = ids.Select((id, i) => Pin(id, revisions[i])).ToArray();
            Assert.Null(Wire.Decode(Wire.Encode(packet)));
        }

        [Fact]
        public void ChunkChannel_SendsOneChunkAtATimeUntilItsAcknowledgement()
        {
            var map = new ExplorationMap(256, 512);
            var channel = new ChunkChannel(map.ChunkCount);
            // An untouched map gives the channel nothing to send.
            Assert.Null(channel.Next(map, 0F));
            // These reveals dirty chunks 0 and 1, as the chunk numbers sent below show.
            map.Reveal(0);
            map.Reveal(65536);

            var sent = channel.Next(map, 0F);
            // Sequences count up across chunks: chunk 0 goes out as 1 and chunk 1 later as 2.
            Assert.Equal((0, 1L), (sent.Chunk, sent.Sequence));
            Assert.Equal(map.CopyChunk(0), sent.Data);
            // Nothing is resent before two seconds pass, and at 2 the same packet object comes
            // back.
            Assert.Null(channel.Next(map, 1.9F));
            Assert.Same(sent, channel.Next(map, 2F));
            // An acknowledgement for the wrong chunk or with the wrong sequence is ignored, so the
            // retry at 4 still happens.
            channel.Acknowledge(1, 1);
            channel.Acknowledge(0, 2);
            Assert.Null(channel.Next(map, 3.9F));
            Assert.Same(sent, channel.Next(map, 4F));

            // The matching acknowledgement frees the channel at once, and chunk 1 goes out at 4.1
            // without waiting.
            channel.Acknowledge(0, 1);
            sent = channel.Next(map, 4.1F);
            Assert.Equal((1, 2L), (sent.Chunk, sent.Sequence));
            // A chunk that changes while in flight is sent again after its acknowledgement.
            map.Reveal(65537);
            channel.Acknowledge(1, 2);
            sent = channel.Next(map, 4.2F);
            // The resend takes the new sequence 3 and copies the chunk's current data, including
            // the added pixel.
            Assert.Equal((1, 3L), (sent.Chunk, sent.Sequence));
            Assert.Equal(map.CopyChunk(1), sent.Data);
            channel.Acknowledge(1, 3);
            // Once everything is acknowledged, even a late time returns nothing.
            Assert.Null(channel.Next(map, 10F));
        }

        [Fact]
        public void PinChannel_SendsBatchesUntilTheMatchingAcknowledgement()
        {
            var board = new SharedPinBoard();
            var channel = new PinChannel();
            Assert.Null(channel.Next(board, 0F));
            for (long id = 1; id <= 33; id++)
                board.TryApply(new PinEdit { Id = id, Name = "P", Type = 0 }, 5, "E", out _);

            var sent = channel.Next(board, 1F);
            // The first batch holds 32 of the 33 pins, and its sequence 33 is the value
            // Acknowledge has to match.
            Assert.Equal(32, sent.Pins.Length);
            Assert.Equal(33, sent.Sequence);
            Assert.NotNull(Wire.Decode(Wire.Encode(sent)));
            Assert.Null(channel.Next(board, 2.9F));
            Assert.Same(sent, channel.Next(board, 3F));
            // Acknowledge(32) does not match the sequence, so the batch is resent at 5.
            channel.Acknowledge(32);
            Assert.Same(sent, channel.Next(board, 5F));

            channel.Acknowledge(33);
            sent = channel.Next(board, 5.1F);
            // The remaining pin goes out alone, and its revision 34 serves as the batch sequence.
            Assert.Equal(34, Assert.Single(sent.Pins).Revision);
            Assert.Equal(34, sent.Sequence);
            channel.Acknowledge(34);
            Assert.Null(channel.Next(board, 10F));
        }

        /// <summary>
        /// Builds one packet per kind with shared header values plus that kind's own fields; kinds
        /// without a case keep only the header.
        /// </summary>
        private static Packet Sample(MessageKind kind)
        {
            var packet = new Packet { Kind = kind, World = -5, Epoch = 6, Client = 7, Sequence = 9 };
            switch (kind)
            {
                case MessageKind.Welcome:
                    packet.Range = 300F;
                    packet.ColorIndex = 12;
                    break;
                case MessageKind.MapChunk:
                    packet.Chunk = 63;
                    packet.Data = Enumerable.Range(0, 8192).Select(i => (byte)i).ToArray();
                    break;
                case MessageKind.MapAck:
                    packet.Chunk = 5;
                    break;
                case MessageKind.Position:
                case MessageKind.Roster:
                    int count = kind == MessageKind.Position ? 1 : 3;
                    packet.Friends = Enumerable.Range(1, count).Select(i => new Presence
                        { Id = i, OwnerId = 10 + i, Name = "Åsa" + i, X = i, Y = -i, Z = 0.5F, Dead = i == 2, ColorIndex = i }).ToArray();
                    break;
                case MessageKind.PinEdit:
                    packet.PinEdit = new PinEdit { Id = 4, ExpectedRevision = 2, Name = "Camp", Type = 3, X = 1, Y = 2, Z = -3, Checked = true };
                    break;
                case MessageKind.PinResult:
                    packet.Accepted = true;
                    packet.Pins = new[] { Pin(4, 3) };
                    break;
                case MessageKind.PinBatch:
                    packet.Pins = new[] { Pin(4, 3), Pin(2, 9) };
                    break;
            }
            return packet;
        }

        private static SharedPin Pin(long id, long revision)
        {
            // Revision 9 marks the pin deleted, and the name holds a multi-byte character.
            return new SharedPin { Id = id, OwnerId = 11, Revision = revision, Type = 9, ColorIndex = 1, Name = "Ore €",
                OwnerName = "Bo", X = 10, Y = 20, Z = 30, Deleted = revision == 9 };
        }

        private static string Dump(object value)
        {
            // Arrays recurse element by element; null, strings, primitives and enums print with
            // the invariant culture; any other object lists every instance field, public or not,
            // by name.
            if (value is Array array) return "[" + string.Join(",", array.Cast<object>().Select(Dump)) + "]";
            if (value == null || value is string || value.GetType().IsPrimitive || value.GetType().IsEnum)
                return Convert.ToString(value, CultureInfo.InvariantCulture);
            var fields = value.GetType().GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            return "{" + string.Join(",", fields.Select(f => f.Name + "=" + Dump(f.GetValue(value)))) + "}";
        }

        private static byte[] Patch(byte[] source, int offset, int value)
        {
            // Works on a clone so the valid encoding stays intact for the other cases, and the
            // value is cut to its low byte.
            byte[] copy = (byte[])source.Clone();
            copy[offset] = (byte)value;
            return copy;
        }

        // A roster that would be valid but for its size: 64 friends with 192-byte names.
        private static byte[] LargeRoster()
        {
            using var stream = new MemoryStream();
            using var writer = new BinaryWriter(stream);
            writer.Write(Wire.Protocol);
            writer.Write((byte)MessageKind.Roster);
            // These 32 zero bytes fill the rest of the header.
            writer.Write(new byte[32]);
            writer.Write(Wire.MaxFriends);
            for (int i = 0; i < Wire.MaxFriends; i++)
            {
                writer.Write((long)i + 1);
                writer.Write(1L);
                // Each name length is written as a ushort ahead of its 192 bytes, and 17 zero
                // bytes fill the entry's remaining fields.
                writer.Write((ushort)192);
                writer.Write(Enumerable.Repeat((byte)'a', 192).ToArray());
                writer.Write(new byte[17]);
            }
            return stream.ToArray();
        }
    }
}
