/*
 * Encodes game packets into a compact little-endian binary form and parses them back, enforcing
 * limits on size, ranges and record consistency. Every packet starts with a 37-byte header: the
 * protocol int, the kind byte, then world, epoch, client and sequence as longs. A body chosen by
 * the kind follows. Encode throws InvalidDataException when a packet cannot be sent. Decode
 * returns null for any malformed, oversized or out-of-range input, and succeeds only when it
 * consumes the whole buffer. Pin checks and name cleaning go through SharedPinRules, so both
 * directions apply the same rules.
 */
using System;
using System.IO;
using System.Text;
using Rallevik.Core;

namespace Rallevik.Networking;

/// <summary>
/// Each member's value is the single kind byte written after the protocol number, so renumbering
/// changes the wire format; Decode drops any byte not listed here.
/// </summary>
internal enum MessageKind : byte
{
    Hello = 1,
    Welcome = 2,
    MapChunk = 3,
    MapAck = 4,
    Position = 5,
    Roster = 6,
    PinEdit = 7,
    PinResult = 8,
    PinBatch = 9,
    PinAck = 10
}

internal static class Wire
{
    /// <summary>
    /// Written as the first four bytes of every packet; Decode drops any packet whose first int
    /// differs, so both ends need the same value.
    /// </summary>
    internal const int Protocol = 2;
    /// <summary>
    /// A 12 KiB (12,288-byte) cap, checked on the finished encoding in Encode and before any
    /// parsing in Decode.
    /// </summary>
    internal const int MaxBytes = 12 * 1024;
    /// <summary>
    /// Besides capping roster records, Decode also uses this to bound map chunk indexes to 0
    /// through 63.
    /// </summary>
    internal const int MaxFriends = 64;
    private const int MaxBatchRecords = SharedPinRules.MaximumBatch;
    /// <summary>
    /// Limit for pin names and owner names read through ReadName; friend names in presence records
    /// use a separate 192-byte limit.
    /// </summary>
    private const int MaxEncodedNameBytes = 144;
    /// <summary>
    /// No byte-order mark, and invalid bytes throw, so malformed UTF-8 in a name raises an
    /// ArgumentException-derived error that Decode turns into null.
    /// </summary>
    private static readonly UTF8Encoding Utf8 = new(false, true);

    internal static byte[] Encode(Packet packet)
    {
        using var output = new MemoryStream();
        using var writer = new BinaryWriter(output, Utf8, true);
        writer.Write(Protocol);
        writer.Write((byte)packet.Kind);
        writer.Write(packet.World);
        writer.Write(packet.Epoch);
        writer.Write(packet.Client);
        writer.Write(packet.Sequence);
        // Each body layout must mirror the matching case in Decode field for field, because
        // nothing on the wire marks where fields begin or end.
        switch (packet.Kind)
        {
            case MessageKind.Hello:
            case MessageKind.PinAck:
                break;
            case MessageKind.Welcome:
                writer.Write(packet.Range);
                writer.Write(packet.ColorIndex);
                break;
            case MessageKind.MapChunk:
                writer.Write(packet.Chunk);
                // The length prefix lets Decode compare the chunk size against
                // ExplorationMap.ChunkBytes before reading the data; Encode does not check the
                // size itself.
                writer.Write(packet.Data.Length);
                writer.Write(packet.Data);
                break;
            case MessageKind.MapAck:
                writer.Write(packet.Chunk);
                break;
            case MessageKind.Position:
            case MessageKind.Roster:
                writer.Write(packet.Friends.Length);
                foreach (var friend in packet.Friends)
                {
                    writer.Write(friend.Id);
                    writer.Write(friend.OwnerId);
                    // Names are cleaned and prefixed with a 16-bit byte count; Decode rejects a
                    // count above 192.
                    var name = Utf8.GetBytes(CleanName(friend.Name));
                    writer.Write((ushort)name.Length);
                    writer.Write(name);
                    writer.Write(friend.X);
                    writer.Write(friend.Y);
                    writer.Write(friend.Z);
                    writer.Write(friend.Dead);
                    writer.Write(friend.ColorIndex);
                }
                break;
            case MessageKind.PinEdit:
                var edit = packet.PinEdit ?? throw new InvalidDataException("Missing pin edit.");
                writer.Write(edit.Id);
                writer.Write(edit.ExpectedRevision);
                writer.Write(edit.Type);
                WriteName(writer, edit.Name);
                writer.Write(edit.X);
                writer.Write(edit.Y);
                writer.Write(edit.Z);
                writer.Write(edit.Checked);
                writer.Write(edit.Deleted);
                break;
            case MessageKind.PinResult:
                // A result carries at most one pin; Decode also requires exactly one when Accepted
                // is true.
                if (packet.Pins.Length > 1) throw new InvalidDataException("Too many pin result records.");
                writer.Write(packet.Accepted);
                writer.Write(packet.Pins.Length);
                foreach (var pin in packet.Pins) WritePin(writer, pin);
                break;
            case MessageKind.PinBatch:
                if (packet.Pins.Length > MaxBatchRecords) throw new InvalidDataException("Too many pin batch records.");
                writer.Write(packet.Pins.Length);
                foreach (var pin in packet.Pins) WritePin(writer, pin);
                break;
            default:
                throw new InvalidDataException("Unknown message.");
        }
        writer.Flush();
        // The limit is checked only after the whole body is written, using the same 12 KiB cap
        // that Decode applies on receipt.
        if (output.Length > MaxBytes) throw new InvalidDataException("Packet exceeds budget.");
        return output.ToArray();
    }

    internal static Packet Decode(byte[] bytes)
    {
        // 37 bytes is the header alone: 4 for the protocol int, 1 for the kind and 4 × 8 for the
        // longs, so a shorter buffer cannot hold any packet.
        if (bytes.Length > MaxBytes || bytes.Length < 37) return null;
        try
        {
            using var input = new MemoryStream(bytes, false);
            using var reader = new BinaryReader(input, Utf8, true);
            if (reader.ReadInt32() != Protocol) return null;
            var packet = new Packet
            {
                Kind = (MessageKind)reader.ReadByte(),
                World = reader.ReadInt64(),
                Epoch = reader.ReadInt64(),
                Client = reader.ReadInt64(),
                Sequence = reader.ReadInt64()
            };
            switch (packet.Kind)
            {
                case MessageKind.Hello:
                    break;
                case MessageKind.Welcome:
                    packet.Range = reader.ReadSingle();
                    packet.ColorIndex = reader.ReadInt32();
                    // Range must be finite and between 25 and 2000 inclusive.
                    if (!Finite(packet.Range) || packet.Range < 25 || packet.Range > 2000 || !ValidColor(packet.ColorIndex)) return null;
                    break;
                case MessageKind.MapChunk:
                    packet.Chunk = reader.ReadInt32();
                    var count = reader.ReadInt32();
                    // The count must equal the fixed chunk size and also the exact number of bytes
                    // left, so chunk data always ends the packet; for example, with 10 bytes left
                    // and a count of 12 the packet is dropped rather than short-read.
                    if (packet.Chunk < 0 || packet.Chunk >= MaxFriends || count != ExplorationMap.ChunkBytes || input.Length - input.Position != count) return null;
                    packet.Data = reader.ReadBytes(count);
                    break;
                case MessageKind.MapAck:
                    packet.Chunk = reader.ReadInt32();
                    if (packet.Chunk < 0 || packet.Chunk >= MaxFriends) return null;
                    break;
                case MessageKind.Position:
                case MessageKind.Roster:
                    var friendCount = reader.ReadInt32();
                    // A Position packet must carry exactly one record, while a Roster may carry
                    // between 0 and 64.
                    if (friendCount < 0 || friendCount > MaxFriends || (packet.Kind == MessageKind.Position && friendCount != 1)) return null;
                    packet.Friends = new Presence[friendCount];
                    for (var index = 0; index < friendCount; index++)
                    {
                        var friend = new Presence { Id = reader.ReadInt64(), OwnerId = reader.ReadInt64() };
                        var length = reader.ReadUInt16();
                        // The remaining length is checked first because ReadBytes returns a
                        // shorter array instead of throwing when the stream ends early.
                        if (length > 192 || length > input.Length - input.Position) return null;
                        // Unlike pin names, friend names are normalized with CleanName instead of
                        // being rejected when they are not already clean.
                        friend.Name = CleanName(Utf8.GetString(reader.ReadBytes(length)));
                        friend.X = reader.ReadSingle();
                        friend.Y = reader.ReadSingle();
                        friend.Z = reader.ReadSingle();
                        friend.Dead = ReadFlag(reader);
                        friend.ColorIndex = reader.ReadInt32();
                        // Each coordinate must be finite and within ±100000, and the color index
                        // must be below SharedPinRules.MaximumOwners.
                        if (!Coordinate(friend.X) || !Coordinate(friend.Y) || !Coordinate(friend.Z) || !ValidColor(friend.ColorIndex)) return null;
                        packet.Friends[index] = friend;
                    }
                    break;
                case MessageKind.PinEdit:
                    packet.PinEdit = new PinEdit
                    {
                        Id = reader.ReadInt64(),
                        ExpectedRevision = reader.ReadInt64(),
                        Type = reader.ReadInt32(),
                        Name = ReadName(reader),
                        X = reader.ReadSingle(),
                        Y = reader.ReadSingle(),
                        Z = reader.ReadSingle(),
                        Checked = ReadFlag(reader),
                        Deleted = ReadFlag(reader)
                    };
                    // An edit needs a positive sequence and must pass SharedPinRules.ValidEdit.
                    if (packet.Sequence <= 0 || !SharedPinRules.ValidEdit(packet.PinEdit)) return null;
                    break;
                case MessageKind.PinResult:
                    if (packet.Sequence <= 0) return null;
                    packet.Accepted = ReadFlag(reader);
                    var resultCount = reader.ReadInt32();
                    // A rejected result may carry zero or one pin; an accepted result must carry
                    // exactly one.
                    if (resultCount < 0 || resultCount > 1 || (packet.Accepted && resultCount != 1)) return null;
                    packet.Pins = new SharedPin[resultCount];
                    for (var index = 0; index < resultCount; index++) packet.Pins[index] = ReadPin(reader);
                    break;
                case MessageKind.PinBatch:
                    if (packet.Sequence <= 0) return null;
                    var batchCount = reader.ReadInt32();
                    if (batchCount < 1 || batchCount > MaxBatchRecords) return null;
                    packet.Pins = new SharedPin[batchCount];
                    var lastRevision = 0L;
                    var seenPins = new System.Collections.Generic.HashSet<long>();
                    for (var index = 0; index < batchCount; index++)
                    {
                        var pin = ReadPin(reader);
                        // Revisions must strictly increase, none may exceed the packet sequence,
                        // and each pin id may appear only once. With sequence 7, revisions 3, 5, 7
                        // pass, while 3, 5, 5 fail on order.
                        if (pin.Revision <= lastRevision || pin.Revision > packet.Sequence || !seenPins.Add(pin.Id)) return null;
                        lastRevision = pin.Revision;
                        packet.Pins[index] = pin;
                    }
                    // The last revision must equal the sequence exactly, so with sequence 7 a
                    // batch ending at revision 6 is dropped.
                    if (lastRevision != packet.Sequence) return null;
                    break;
                case MessageKind.PinAck:
                    if (packet.Sequence <= 0) return null;
                    break;
                default:
                    return null;
            }
            // Any bytes left after the expected body make the whole packet invalid.
            return input.Position == input.Length ? packet : null;
        }
        catch (Exception ex) when (ex is InvalidDataException || ex is IOException || ex is ArgumentException)
        {
            // Short reads raise EndOfStreamException, an IOException; strict UTF-8 failures raise
            // an ArgumentException; the helpers throw InvalidDataException; every one of these
            // becomes null, so callers only test for null.
            return null;
        }
    }

    private static bool Finite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
    private static bool Coordinate(float value) => Finite(value) && Math.Abs(value) <= 100000;
    private static bool ValidColor(int value) => value >= 0 && value < SharedPinRules.MaximumOwners;
    /// <summary>
    /// Accepts only the bytes 0 and 1 that BinaryWriter writes for a bool; any other value throws,
    /// and Decode turns that into null.
    /// </summary>
    private static bool ReadFlag(BinaryReader reader)
    {
        var value = reader.ReadByte();
        if (value > 1) throw new InvalidDataException("Invalid boolean.");
        return value == 1;
    }

    private static void WriteName(BinaryWriter writer, string value)
    {
        var bytes = Utf8.GetBytes(CleanName(value));
        writer.Write((ushort)bytes.Length);
        writer.Write(bytes);
    }

    /// <summary>
    /// Reads a name with a 16-bit length prefix of at most 144 bytes and rejects it unless
    /// CleanName would leave it unchanged, so pin names must arrive already clean.
    /// </summary>
    private static string ReadName(BinaryReader reader)
    {
        var length = reader.ReadUInt16();
        if (length > MaxEncodedNameBytes || length > reader.BaseStream.Length - reader.BaseStream.Position)
            throw new InvalidDataException("Invalid pin name length.");
        var value = Utf8.GetString(reader.ReadBytes(length));
        if (value != CleanName(value)) throw new InvalidDataException("Invalid pin name.");
        return value;
    }

    /// <summary>
    /// The field order here must match ReadPin exactly, since neither side writes field markers.
    /// </summary>
    private static void WritePin(BinaryWriter writer, SharedPin pin)
    {
        writer.Write(pin.Id);
        writer.Write(pin.OwnerId);
        writer.Write(pin.Revision);
        writer.Write(pin.Type);
        writer.Write(pin.ColorIndex);
        WriteName(writer, pin.Name);
        WriteName(writer, pin.OwnerName);
        writer.Write(pin.X);
        writer.Write(pin.Y);
        writer.Write(pin.Z);
        writer.Write(pin.Checked);
        writer.Write(pin.Deleted);
    }

    /// <summary>
    /// Reads fields in WritePin's order and throws when SharedPinRules.ValidRecord rejects the
    /// record; Decode catches that and returns null.
    /// </summary>
    private static SharedPin ReadPin(BinaryReader reader)
    {
        var pin = new SharedPin
        {
            Id = reader.ReadInt64(),
            OwnerId = reader.ReadInt64(),
            Revision = reader.ReadInt64(),
            Type = reader.ReadInt32(),
            ColorIndex = reader.ReadInt32(),
            Name = ReadName(reader),
            OwnerName = ReadName(reader),
            X = reader.ReadSingle(),
            Y = reader.ReadSingle(),
            Z = reader.ReadSingle(),
            Checked = ReadFlag(reader),
            Deleted = ReadFlag(reader)
        };
        if (!SharedPinRules.ValidRecord(pin)) throw new InvalidDataException("Invalid pin record.");
        return pin;
    }

    /// <summary>
    /// Encoding, decoding and outside callers all route through here, so they apply SharedPinRules'
    /// cleaning identically.
    /// </summary>
    internal static string CleanName(string value) => SharedPinRules.CleanName(value);
}
