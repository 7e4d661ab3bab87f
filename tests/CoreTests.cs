/*
 * Tests the exploration and pin-sharing core. ExplorationMap packs revealed pixels row-major, one
 * bit per pixel with the lowest bit first, and keeps a revision per chunk that rises only when
 * bits change. WorldExplorationStore and SharedPinStore save one file per world id with a backup,
 * and fall back or refuse on checksum, world or layout mismatches. SharedPinBoard accepts a pin
 * edit only when its expected revision matches and reports changes in bounded batches. Each test
 * instance works in its own temporary directory, which Dispose deletes with everything in it.
 */
using System;
using System.Buffers.Binary;
using System.Collections;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Rallevik.Core;

namespace Rallevik.Tests
{
    public sealed class CoreTests : IDisposable
    {
        private readonly string _directory = Path.Combine(Path.GetTempPath(), "rallevik-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            if (Directory.Exists(_directory)) Directory.Delete(_directory, true);
        }

        /// <summary>
        /// With 8192 bytes per chunk, each chunk holds 65536 pixels.
        /// </summary>
        [Fact]
        public void ExplorationMap_RevealIsRowMajorAndBumpsOnlyItsChunkOnChange()
        {
            // 256 x 512 pixels = 16384 bytes = two chunks; pixel 65536 opens chunk 1.
            var map = new ExplorationMap(256, 512);
            // Reveal(x, y) maps to y * width + x, so (3, 256) is pixel 65539 in chunk 1; true
            // means the bit was newly set, and only chunk 1's revision moves.
            Assert.True(map.Reveal(3, 256));
            Assert.True(map.IsExplored(256 * 256 + 3));
            Assert.Equal(new long[] { 0, 1 }, new[] { map.GetChunkRevision(0), map.GetChunkRevision(1) });
            // Revealing the same pixel again by index returns false and leaves the revision at 1,
            // so unchanged bits never bump a chunk.
            Assert.False(map.Reveal(256 * 256 + 3));
            Assert.Equal(1, map.GetChunkRevision(1));
            Assert.Equal(1, map.ExploredCount);
            // An x equal to the width is refused rather than wrapping onto the next row.
            Assert.Throws<ArgumentOutOfRangeException>(() => map.Reveal(256, 0));
            Assert.Throws<ArgumentOutOfRangeException>(() => map.Reveal(map.PixelCount));
        }

        [Fact]
        public void ExplorationMap_MergeChunkOrsAndRejectsPaddingAndWrongLength()
        {
            // 10 pixels: two bytes, bits 2..7 of the second byte are padding.
            var map = new ExplorationMap(10, 1);
            map.Reveal(0);
            // The merge ORs byte by byte: byte 0 becomes 0x01 | 0x02 = 0x03 (pixels 0 and 1) and
            // byte 1 gives pixels 8 and 9, so four pixels and one more revision.
            Assert.True(map.MergeChunk(0, new byte[] { 0x02, 0x03 }));
            Assert.Equal(4, map.ExploredCount);
            Assert.Equal(2, map.GetChunkRevision(0));
            // Bits already set add nothing, so the merge reports false and the revision stays at
            // 2.
            Assert.False(map.MergeChunk(0, new byte[] { 0x00, 0x01 }));
            Assert.Equal(2, map.GetChunkRevision(0));
            Assert.True(map.IsExplored(0));
            // 0x04 in byte 1 is pixel 10, past the end; the whole merge is refused, since byte 0
            // is still 0x03 afterwards despite the 0xFF offered with it.
            Assert.Throws<ArgumentException>(() => map.MergeChunk(0, new byte[] { 0xFF, 0x04 }));
            Assert.Throws<ArgumentException>(() => map.MergeChunk(0, new byte[3]));
            Assert.Equal(new byte[] { 0x03, 0x03 }, map.CopyBytes());
            Assert.Equal(4, map.ExploredCount);
        }

        /// <summary>
        /// Runs once with bool arrays and once with BitArray to show both overloads behave alike.
        /// </summary>
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void ExplorationMap_ScansWrapTheCursorAndRespectTheBudget(bool bitArray)
        {
            var map = new ExplorationMap(4, 1);
            bool[] source = { true, false, true, true };
            int cursor = 3;
            // From cursor 3 a budget of 2 scans pixels 3 and 0 (wrapping), imports both and leaves
            // the cursor at 1; pixel 2 is not reached.
            Assert.Equal(2, Import(map, source, ref cursor, 2, bitArray));
            Assert.Equal(1, cursor);
            Assert.False(map.IsExplored(2));
            // A budget beyond the map scans one pass only, so the cursor returns to where it began.
            Assert.Equal(1, Import(map, source, ref cursor, 6, bitArray));
            Assert.Equal(1, cursor);
            Assert.Equal(0, Import(map, source, ref cursor, 0, bitArray));
            Assert.Equal(3, map.ExploredCount);

            var destination = new[] { true, false, false, false };
            cursor = 3;
            // Scanning pixels 3, 0 and 1 sets destination 3 (explored, was false); 0 is already
            // true and 1 is unexplored, so one change and the cursor moves to (3 + 3) % 4 = 2.
            Assert.Equal(1, Apply(map, destination, ref cursor, 3, bitArray));
            Assert.Equal(new[] { true, false, false, true }, destination);
            Assert.Equal(2, cursor);
            Assert.Equal(1, Apply(map, destination, ref cursor, 6, bitArray));
            Assert.Equal(new[] { true, false, true, true }, destination);
            Assert.Equal(2, cursor);

            // The source must have exactly one entry per pixel, and a cursor must be below the
            // pixel count.
            Assert.Throws<ArgumentException>(() => Import(map, new bool[5], ref cursor, 1, bitArray));
            Assert.Throws<ArgumentOutOfRangeException>(() => { int c = 4; Apply(map, new bool[4], ref c, 1, bitArray); });
            Assert.Throws<ArgumentOutOfRangeException>(() => Import(map, source, ref cursor, -1, bitArray));
        }

        [Fact]
        public void ExplorationMap_FromBytesCountsPixelsAndChecksLayout()
        {
            var data = new byte[16384];
            // Pixel 0, then 0x81 at byte 8192 sets pixels 65536 and 65543 at the start of chunk 1,
            // giving three explored pixels.
            data[0] = 0x01;
            data[8192] = 0x81;
            var map = ExplorationMap.FromBytes(256, 512, data);
            Assert.Equal(3, map.ExploredCount);
            Assert.Equal(1, map.GetChunkRevision(1));
            Assert.True(map.IsExplored(65536 + 7));
            Assert.Equal(data, map.CopyBytes());
            Assert.Throws<ArgumentException>(() => ExplorationMap.FromBytes(256, 512, new byte[16385]));
            // 0x04 in the second byte of a 10-pixel map is padding, so the layout check refuses
            // it.
            Assert.Throws<ArgumentException>(() => ExplorationMap.FromBytes(10, 1, new byte[] { 0, 0x04 }));
        }

        [Fact]
        public void WorldExplorationStore_RoundTripsRecoversBackupAndRefusesOtherWorlds()
        {
            var store = new WorldExplorationStore(_directory);
            // A world with no file loads as an empty map without a warning.
            var empty = store.Load(7, 10, 1);
            Assert.Equal(ExplorationLoadSource.Empty, empty.Source);
            Assert.Null(empty.Warning);

            var first = new ExplorationMap(10, 1);
            first.Reveal(0);
            store.Save(7, first);
            var second = ExplorationMap.FromBytes(10, 1, new byte[] { 0x01, 0x02 });
            store.Save(7, second);

            var loaded = store.Load(7, 10, 1);
            Assert.Equal(ExplorationLoadSource.Primary, loaded.Source);
            Assert.Null(loaded.Warning);
            Assert.Equal(second.CopyBytes(), loaded.Map.CopyBytes());
            // The second save holds 0x01 (pixel 0) and 0x02 (pixel 9), so two pixels.
            Assert.Equal(2, loaded.Map.ExploredCount);

            File.Copy(store.GetPath(7), store.GetPath(8));
            // Wrong world, same-size but different dimensions, and a different size are all refused.
            foreach (var refused in new[] { store.Load(8, 10, 1), store.Load(7, 5, 2), store.Load(7, 20, 1) })
            {
                Assert.Equal(ExplorationLoadSource.Empty, refused.Source);
                Assert.NotNull(refused.Warning);
                Assert.Equal(0, refused.Map.ExploredCount);
            }

            // Flipping one bit at offset 33 breaks the primary's checksum; the backup holds the
            // save before the last one, so first comes back rather than second.
            FlipByte(store.GetPath(7), 33);
            var recovered = store.Load(7, 10, 1);
            Assert.True(recovered.RecoveredFromBackup);
            Assert.Contains("checksum", recovered.Warning);
            Assert.Equal(first.CopyBytes(), recovered.Map.CopyBytes());

            // Saving over an unreadable primary keeps the good backup instead of the damaged file.
            store.Save(7, second);
            FlipByte(store.GetPath(7), 33);
            Assert.Equal(first.CopyBytes(), store.Load(7, 10, 1).Map.CopyBytes());
        }

        [Fact]
        public void SharedPinStore_RoundTripsRecoversBackupAndRefusesUnverifiableSnapshots()
        {
            var store = new SharedPinStore(_directory);
            var board = SampleBoard();
            // The empty board saved first is what the backup holds after the second save.
            store.Save(3, new SharedPinBoard());
            store.Save(3, board);

            var loaded = store.Load(3);
            Assert.Equal(ExplorationLoadSource.Primary, loaded.Source);
            Assert.Equal(board.Revision, loaded.Board.Revision);
            Assert.Equal(1, loaded.Board.Count);
            Assert.Equal(Describe(board), Describe(loaded.Board));
            // Owner 200 already has colour 1 in the loaded board, so asking for it assigns nothing
            // and the revision stays at 6.
            Assert.Equal(1, loaded.Board.GetColorIndex(200));
            Assert.Equal(board.Revision, loaded.Board.Revision);

            var other = store.Load(4);
            Assert.Equal(ExplorationLoadSource.Empty, other.Source);
            Assert.Null(other.Warning);
            File.Copy(store.GetPath(3), store.GetPath(4));
            // A file copied from world 3 is refused for world 4 because the file records the world
            // it belongs to.
            Assert.Contains("another world", store.Load(4).Warning);

            FlipByte(store.GetPath(3), 30);
            var recovered = store.Load(3);
            Assert.True(recovered.RecoveredFromBackup);
            Assert.NotNull(recovered.Warning);
            // The recovered backup is the empty board, hence revision 0.
            Assert.Equal(0, recovered.Board.Revision);

            FlipByte(store.GetPath(3) + ".bak", 30);
            byte[] before = File.ReadAllBytes(store.GetPath(3));
            // With both primary and backup damaged, Save throws and leaves the primary file byte
            // for byte as it was, so nothing is overwritten while unverified.
            Assert.Throws<InvalidDataException>(() => store.Save(3, board));
            Assert.Equal(before, File.ReadAllBytes(store.GetPath(3)));
            Assert.Equal(ExplorationLoadSource.Empty, store.Load(3).Source);
        }

        // Offsets into the snapshot of SampleBoard: revision at 20, owner colours at 40 and 52.
        [Theory]
        [InlineData(20, 5L, "Invalid shared pin record")]
        [InlineData(52, 5L, "Non-consecutive owner colors")]
        [InlineData(52, 0L, "Invalid owner color assignment")]
        public void SharedPinStore_RefusesInconsistentBoardWithValidChecksum(int offset, long value, string message)
        {
            var store = new SharedPinStore(_directory);
            store.Save(1, SampleBoard());
            string path = store.GetPath(1);
            byte[] blob = File.ReadAllBytes(path);
            if (offset == 20) BinaryPrimitives.WriteInt64LittleEndian(blob.AsSpan(offset), value);
            else BinaryPrimitives.WriteInt32LittleEndian(blob.AsSpan(offset), (int)value);
            // SHA-256 over everything but the trailing 32 bytes is written back into them, so the
            // checksum passes and only the board's own consistency checks can refuse the file.
            SHA256.HashData(blob.AsSpan(0, blob.Length - 32)).CopyTo(blob, blob.Length - 32);
            File.WriteAllBytes(path, blob);

            var result = store.Load(1);
            Assert.Equal(ExplorationLoadSource.Empty, result.Source);
            Assert.Contains(message, result.Warning);
        }

        [Fact]
        public void SharedPinBoard_AppliesEditsOptimistically()
        {
            var board = new SharedPinBoard();
            // A pin that does not exist yet needs expected revision 0; the failed attempt yields
            // no current record.
            Assert.False(board.TryApply(Edit(1, 1, "Camp"), 100, "Ann", out var current));
            Assert.Null(current);
            Assert.False(board.TryApply(Edit(1, 0, "Camp", deleted: true), 100, "Ann", out _));
            // Owner id 0 is refused, and none of these failures moves the board revision.
            Assert.False(board.TryApply(Edit(1, 0, "Camp"), 0, "Ann", out _));
            Assert.Equal(0, board.Revision);

            // Revision 1 goes to giving owner 100 a colour and revision 2 to the pin; the angle
            // brackets are stripped from the owner name.
            Assert.True(board.TryApply(Edit(1, 0, "Camp"), 100, "<Ann>", out current));
            Assert.Equal(2, current.Revision);
            Assert.Equal("Ann", current.OwnerName);
            Assert.False(board.TryApply(Edit(1, 0, "Other"), 100, "Ann", out _));

            Assert.True(board.TryApply(Edit(1, 2, "Mine"), 100, "Ann", out current));
            Assert.Equal(3, current.Revision);
            // Bob expects revision 2 but the pin is at 3, so the edit loses and current hands back
            // the stored record for the caller to show.
            Assert.False(board.TryApply(Edit(1, 2, "Stale"), 200, "Bob", out current));
            Assert.Equal("Mine", current.Name);
            Assert.Equal(3, current.Revision);

            // After trimming, the name equals the stored one, so the edit succeeds without a new
            // revision for the board or the pin.
            Assert.True(board.TryApply(Edit(1, 3, "  Mine "), 100, "Ann", out current));
            Assert.Equal(3, board.Revision);
            Assert.Equal(3, current.Revision);

            // A delete is a new revision; the record stays in Records with Deleted set, leaves
            // Count, and appears in the changes after 3.
            Assert.True(board.TryApply(Edit(1, 3, "Mine", deleted: true), 100, "Ann", out current));
            Assert.Equal(4, current.Revision);
            Assert.Equal(0, board.Count);
            Assert.True(Assert.Single(board.ChangesAfter(3)).Deleted);
            // A deleted pin cannot be edited back, even with its current revision.
            Assert.False(board.TryApply(Edit(1, 4, "Back"), 100, "Ann", out _));
            Assert.Single(board.Records);
        }

        [Fact]
        public void SharedPinBoard_ColoursInFirstSeenOrderAndChangesComeOldestFirstInBatches()
        {
            var board = new SharedPinBoard();
            // Colours follow the order owners are first seen: 7 gets 0, 3 gets 1, and each new
            // owner takes one revision.
            Assert.Equal(0, board.GetColorIndex(7));
            Assert.Equal(1, board.GetColorIndex(3));
            Assert.Equal(0, board.GetColorIndex(7));
            Assert.Equal(2, board.Revision);
            Assert.Throws<ArgumentOutOfRangeException>(() => board.GetColorIndex(0));

            // Pin k lands at revision k + 2, so pins 1 to 40 take revisions 3 to 42 and the edit
            // of pin 1 takes 43.
            for (long id = 1; id <= 40; id++) Assert.True(board.TryApply(Edit(id, 0, "P"), 3, "C", out _));
            Assert.True(board.TryApply(Edit(1, 3, "Moved"), 3, "C", out _));

            // Each pin appears once, at its latest revision, oldest first; pin 1 left revision 3,
            // so the default batch of 32 runs from 4 to 35.
            var first = board.ChangesAfter(0);
            Assert.Equal(Enumerable.Range(4, 32).Select(r => (long)r), first.Select(p => p.Revision));
            Assert.All(first, p => Assert.Equal(1, p.ColorIndex));
            var rest = board.ChangesAfter(first[^1].Revision);
            // The rest are revisions 36 to 42 (pins 34 to 40) plus pin 1 at 43, eight in all.
            Assert.Equal(8, rest.Count);
            Assert.Equal(1, rest[^1].Id);
            Assert.Equal(43, rest[^1].Revision);
            // A batch larger than 32 and a negative revision are both refused.
            Assert.Throws<ArgumentOutOfRangeException>(() => board.ChangesAfter(0, 33));
            Assert.Throws<ArgumentOutOfRangeException>(() => board.ChangesAfter(-1));
        }

        // Owner 100 takes colour 0 (revision 1), pin 1 at 2; owner 200 colour 1 (3), pin 2 at 4;
        // pin 1 edited (5), pin 2 deleted (6).
        private static SharedPinBoard SampleBoard()
        {
            var board = new SharedPinBoard();
            board.TryApply(Edit(1, 0, "Camp"), 100, "Ann", out _);
            board.TryApply(Edit(2, 0, "Ore"), 200, "Bob", out _);
            board.TryApply(Edit(1, 2, "Base"), 100, "Ann", out _);
            board.TryApply(Edit(2, 4, "Ore", deleted: true), 200, "Bob", out _);
            Assert.Equal(6, board.Revision);
            return board;
        }

        private static PinEdit Edit(long id, long expected, string name, bool deleted = false)
        {
            // Every edit carries the same type and coordinates, so only id, expected revision,
            // name and deletion vary.
            return new PinEdit { Id = id, ExpectedRevision = expected, Name = name, Type = 3, X = 1.5F, Y = -2F, Z = 40F, Deleted = deleted };
        }

        private static string Describe(SharedPinBoard board)
        {
            // Joins every field of every record, ordered by id, so one string comparison checks
            // the whole board.
            return string.Join(";", board.Records.OrderBy(p => p.Id).Select(p => string.Join(",", p.Id, p.OwnerId, p.Revision,
                p.Type, p.ColorIndex, p.Name, p.OwnerName, p.X, p.Y, p.Z, p.Checked, p.Deleted)));
        }

        private static void FlipByte(string path, int offset)
        {
            byte[] data = File.ReadAllBytes(path);
            // XOR with 0x40 flips one bit, enough to fail a checksum.
            data[offset] ^= 0x40;
            File.WriteAllBytes(path, data);
        }

        private static int Import(ExplorationMap map, bool[] source, ref int cursor, int budget, bool bitArray)
        {
            return bitArray ? map.ImportExplored(new BitArray(source), ref cursor, budget) : map.ImportExplored(source, ref cursor, budget);
        }

        private static int Apply(ExplorationMap map, bool[] destination, ref int cursor, int budget, bool bitArray)
        {
            if (!bitArray) return map.ApplyTo(destination, ref cursor, budget);
            // The BitArray is copied back into the bool array so both variants can be checked with
            // the same assertions.
            var bits = new BitArray(destination);
            int applied = map.ApplyTo(bits, ref cursor, budget);
            bits.CopyTo(destination, 0);
            return applied;
        }
    }
}
