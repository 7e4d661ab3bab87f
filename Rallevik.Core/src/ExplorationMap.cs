/*
 * Tracks which pixels of a width-by-height map are explored, one bit per pixel in row-major order,
 * with the lowest bit of each byte holding the lowest pixel index. The bits are grouped into
 * 8192-byte chunks. Each chunk has a revision counter that rises when a pixel in it turns from
 * unexplored to explored, so callers can compare revisions to find chunks to copy. No method
 * clears a bit; ExploredCount follows the number of set bits. ImportExplored and ApplyTo step a
 * caller-held cursor over a same-sized bool array or BitArray, a bounded number of pixels per
 * call, so a large map can be synced over several calls.
 */
using System;
using System.Collections;

namespace Rallevik.Core
{
    public sealed class ExplorationMap
    {
        public const int DefaultSize = 2048;
        public const int ChunkBytes = 8192;
        /// <summary>
        /// 4096 squared; at one bit per pixel the largest bitmap is 2097152 bytes, which is 256
        /// chunks.
        /// </summary>
        public const int MaximumPixelCount = 16777216;

        /// <summary>
        /// Lookup of set-bit counts for every byte value, so MergeChunk can add newly explored
        /// pixels to ExploredCount without looping over bits.
        /// </summary>
        private static readonly byte[] PopCounts = BuildPopCounts();
        private readonly byte[] _bits;
        /// <summary>
        /// One counter per chunk, indexed like the chunks of _bits.
        /// </summary>
        private readonly long[] _revisions;

        public ExplorationMap(int width = DefaultSize, int height = DefaultSize)
        {
            if (width < 1 || width > ChunkBytes) throw new ArgumentOutOfRangeException("width");
            // The long cast keeps the product from overflowing before the limit check; 8192 x 2048
            // passes, while 8192 x 8192 is rejected.
            if (height < 1 || height > ChunkBytes || (long)width * height > MaximumPixelCount)
                throw new ArgumentOutOfRangeException("height");
            Width = width;
            Height = height;
            PixelCount = checked(width * height);
            // Rounds up to whole bytes; for example 2048 x 2048 is 4194304 pixels, which gives
            // 524288 bytes and 64 full chunks.
            _bits = new byte[(PixelCount + 7) / 8];
            // A 10 x 10 map has 100 pixels, so 13 bytes and one short chunk.
            _revisions = new long[(_bits.Length + ChunkBytes - 1) / ChunkBytes];
        }

        public int Width { get; }
        public int Height { get; }
        public int PixelCount { get; }
        public int ByteLength { get { return _bits.Length; } }
        public int ChunkCount { get { return _revisions.Length; } }
        public int ExploredCount { get; private set; }

        public bool IsExplored(int pixelIndex)
        {
            ValidatePixel(pixelIndex);
            // Pixel 13 lives in byte 1, bit 5.
            return (_bits[pixelIndex >> 3] & (1 << (pixelIndex & 7))) != 0;
        }

        public bool Reveal(int pixelIndex)
        {
            ValidatePixel(pixelIndex);
            int byteIndex = pixelIndex >> 3; byte mask = (byte)(1 << (pixelIndex & 7));
            // A pixel that is already set returns false and changes neither the count nor a
            // revision, so the result tells callers whether the pixel is new.
            if ((_bits[byteIndex] & mask) != 0) return false;
            // The chunk is found from the byte index; pixel 65536 is byte 8192, which is in chunk
            // 1.
            _bits[byteIndex] |= mask; ExploredCount++; _revisions[byteIndex / ChunkBytes]++; return true;
        }

        public bool Reveal(int x, int y)
        {
            // The unsigned cast also rejects negative coordinates.
            if ((uint)x >= (uint)Width) throw new ArgumentOutOfRangeException("x");
            if ((uint)y >= (uint)Height) throw new ArgumentOutOfRangeException("y");
            return Reveal(y * Width + x);
        }

        public long GetChunkRevision(int chunkIndex) { ValidateChunk(chunkIndex); return _revisions[chunkIndex]; }
        /// <summary>
        /// Every chunk but the last is full; in the 10 x 10 example, chunk 0 is 13 bytes long.
        /// </summary>
        public int GetChunkByteLength(int chunkIndex) { ValidateChunk(chunkIndex); return Math.Min(ChunkBytes, _bits.Length - chunkIndex * ChunkBytes); }

        public byte[] CopyChunk(int chunkIndex)
        {
            var data = new byte[GetChunkByteLength(chunkIndex)];
            Buffer.BlockCopy(_bits, chunkIndex * ChunkBytes, data, 0, data.Length);
            return data;
        }

        /// <summary>
        /// Returns the whole bitmap in the same layout that FromBytes accepts.
        /// </summary>
        public byte[] CopyBytes() { return (byte[])_bits.Clone(); }

        // ORs the supplied data into the chunk; already explored pixels are never cleared.
        public bool MergeChunk(int chunkIndex, byte[] data)
        {
            if (data == null) throw new ArgumentNullException("data");
            int length = GetChunkByteLength(chunkIndex);
            if (data.Length != length) throw new ArgumentException("Unexpected exploration chunk length.", "data");
            // When the pixel count is not a multiple of 8, the high bits of the final byte lie
            // outside the map. With 100 pixels, 100 & 7 is 4, so the last byte must be below 16.
            // The check runs before any bit changes, so rejected data leaves the map untouched.
            if (chunkIndex == ChunkCount - 1 && (PixelCount & 7) != 0
                && (data[data.Length - 1] >> (PixelCount & 7)) != 0)
                throw new ArgumentException("Exploration chunk contains pixels outside the map.", "data");

            int offset = chunkIndex * ChunkBytes, added = 0;
            for (int i = 0; i < length; i++)
            {
                byte old = _bits[offset + i];
                // Keeps only bits that are set in the data but not yet in the map, so the count
                // grows exactly by the newly explored pixels.
                byte add = (byte)(data[i] & (byte)~old);
                if (add != 0) { _bits[offset + i] = (byte)(old | add); added += PopCounts[add]; }
            }
            // Merging data that adds nothing leaves the revision alone, so sending the same chunk
            // again does not mark it as changed.
            if (added == 0) return false;
            ExploredCount += added; _revisions[chunkIndex]++;
            return true;
        }

        // Advances the supplied cursor by at most the budget, wrapping at the end of the map.
        public int ImportExplored(bool[] source, ref int cursor, int pixelBudget)
        {
            if (source == null) throw new ArgumentNullException("source");
            // The budget is capped at PixelCount, so one call covers at most one full lap; a
            // budget of 0 does nothing and leaves the cursor as it is.
            int count = ValidateScan(source.Length, cursor, pixelBudget), added = 0;
            for (int n = 0; n < count; n++)
            {
                // Reveal bumps the affected chunk revisions, so imported pixels show up as changed
                // chunks just like local reveals.
                if (source[cursor] && Reveal(cursor)) added++;
                if (++cursor == PixelCount) cursor = 0;
            }
            return added;
        }

        public int ImportExplored(BitArray source, ref int cursor, int pixelBudget)
        {
            if (source == null) throw new ArgumentNullException("source");
            int count = ValidateScan(source.Length, cursor, pixelBudget), added = 0;
            for (int n = 0; n < count; n++)
            {
                if (source[cursor] && Reveal(cursor)) added++;
                if (++cursor == PixelCount) cursor = 0;
            }
            return added;
        }

        /// <summary>
        /// Copies explored pixels into the destination but never clears a set destination pixel;
        /// returns how many destination pixels changed from false to true.
        /// </summary>
        public int ApplyTo(bool[] destination, ref int cursor, int pixelBudget)
        {
            if (destination == null) throw new ArgumentNullException("destination");
            int count = ValidateScan(destination.Length, cursor, pixelBudget), applied = 0;
            for (int n = 0; n < count; n++)
            {
                if (!destination[cursor] && IsExplored(cursor)) { destination[cursor] = true; applied++; }
                if (++cursor == PixelCount) cursor = 0;
            }
            return applied;
        }

        public int ApplyTo(BitArray destination, ref int cursor, int pixelBudget)
        {
            if (destination == null) throw new ArgumentNullException("destination");
            int count = ValidateScan(destination.Length, cursor, pixelBudget), applied = 0;
            for (int n = 0; n < count; n++)
            {
                if (!destination[cursor] && IsExplored(cursor)) { destination[cursor] = true; applied++; }
                if (++cursor == PixelCount) cursor = 0;
            }
            return applied;
        }

        /// <summary>
        /// Loads the data through MergeChunk rather than copying it, so the trailing-bit check runs
        /// and ExploredCount is rebuilt. Each chunk that holds any explored pixel starts at
        /// revision 1, and empty chunks stay at 0.
        /// </summary>
        public static ExplorationMap FromBytes(int width, int height, byte[] data)
        {
            if (data == null) throw new ArgumentNullException("data");
            var map = new ExplorationMap(width, height);
            if (data.Length != map.ByteLength) throw new ArgumentException("Unexpected exploration bitmap length.", "data");
            for (int chunk = 0; chunk < map.ChunkCount; chunk++)
            {
                var part = new byte[map.GetChunkByteLength(chunk)];
                Buffer.BlockCopy(data, chunk * ChunkBytes, part, 0, part.Length);
                map.MergeChunk(chunk, part);
            }
            return map;
        }

        private int ValidateScan(int length, int cursor, int budget)
        {
            // Both scan sources must cover exactly this map's pixels, since the cursor indexes
            // both of them.
            if (length != PixelCount) throw new ArgumentException("Native exploration dimensions do not match this world map.");
            if ((uint)cursor >= (uint)PixelCount) throw new ArgumentOutOfRangeException("cursor");
            if (budget < 0) throw new ArgumentOutOfRangeException("budget");
            return Math.Min(budget, PixelCount);
        }
        private void ValidatePixel(int index) { if ((uint)index >= (uint)PixelCount) throw new ArgumentOutOfRangeException("index"); }
        private void ValidateChunk(int index) { if ((uint)index >= (uint)ChunkCount) throw new ArgumentOutOfRangeException("index"); }
        private static byte[] BuildPopCounts()
        { var counts = new byte[256]; for (int i = 1; i < counts.Length; i++) counts[i] = (byte)(counts[i >> 1] + (i & 1)); return counts; }
    }
}
