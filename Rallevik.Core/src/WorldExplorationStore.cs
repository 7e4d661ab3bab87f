/*
 * Keeps one exploration map per world id as a binary snapshot: a 32-byte header (signature, format
 * version, world id, width, height, payload length), then the map bytes, then a SHA-256 of
 * everything before it. Save writes a uniquely named temp file, forces it to disk, then moves or
 * swaps it into place. The old primary becomes the ".bak" only if it still reads back cleanly.
 * Load tries the primary, then the backup, then falls back to an empty map, reporting the source
 * and any errors. TryRead does every check and is shared by both paths.
 */
using System;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;

namespace Rallevik.Core
{
    /// <summary>
    /// Stores the additive Shared World exploration overlay as checksummed snapshots
    /// with a backup copy; native player exploration is left untouched.
    /// </summary>
    public sealed class WorldExplorationStore
    {
        private const int FormatVersion = 1;
        /// <summary>
        /// 8 signature bytes + 4 version + 8 world id + 4 width + 4 height + 4 payload length = 32,
        /// matching the writes in Encode.
        /// </summary>
        private const int HeaderBytes = 32;
        private const int HashBytes = 32;
        private static readonly byte[] Magic = System.Text.Encoding.ASCII.GetBytes("RAVENBND");
        private readonly string _directory;

        public WorldExplorationStore(string directory)
        {
            if (string.IsNullOrWhiteSpace(directory))
                throw new ArgumentException("A save directory is required.", nameof(directory));
            // Resolving to a full path once means later changes of the process working directory
            // do not move where snapshots go.
            _directory = Path.GetFullPath(directory);
        }

        public string GetPath(long worldId)
        {
            // Fixed-width hex gives each id its own name, e.g. world 255 becomes
            // "world-00000000000000FF.rbmap"; negative ids appear in two's-complement hex.
            return Path.Combine(_directory,
                string.Concat("world-", worldId.ToString("X16", CultureInfo.InvariantCulture), ".rbmap"));
        }

        public ExplorationLoadResult Load(long worldId, int width = ExplorationMap.DefaultSize, int height = ExplorationMap.DefaultSize)
        {
            var empty = new ExplorationMap(width, height);
            string path = GetPath(worldId);
            if (TryRead(path, worldId, width, height, out ExplorationMap primary, out string primaryError))
                return new ExplorationLoadResult(primary, ExplorationLoadSource.Primary, null);

            string backup = path + ".bak";
            if (TryRead(backup, worldId, width, height, out ExplorationMap fallback, out string backupError))
            {
                return new ExplorationLoadResult(fallback, ExplorationLoadSource.Backup,
                    "Recovered shared exploration from backup. " + (primaryError ?? "Primary snapshot was missing."));
            }

            // A missing file makes TryRead fail with a null error, so a world with neither file
            // loads empty without any message.
            string message = primaryError == null && backupError == null ? null :
                "Shared exploration could not be loaded; native player exploration is unaffected. " + primaryError + " " + backupError;
            return new ExplorationLoadResult(empty, ExplorationLoadSource.Empty, message);
        }

        public void Save(long worldId, ExplorationMap map)
        {
            if (map == null) throw new ArgumentNullException(nameof(map));
            Directory.CreateDirectory(_directory);
            string path = GetPath(worldId);
            // The random suffix keeps concurrent saves from sharing a temp file, and CreateNew
            // fails instead of overwriting one that exists.
            string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            byte[] data = Encode(worldId, map);
            try
            {
                using (var output = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    output.Write(data, 0, data.Length);
                    // Flushing through to disk before the rename means a crash cannot leave the
                    // primary name pointing at partly written data.
                    output.Flush(true);
                }
                if (File.Exists(path))
                {
                    // Checking the current primary first keeps a corrupt primary from overwriting
                    // a good backup. Passing null to File.Replace discards it instead.
                    bool hadReadablePrevious = TryRead(path, worldId, map.Width, map.Height,
                        out _, out _);
                    File.Replace(temp, path, hadReadablePrevious ? path + ".bak" : null, true);
                }
                else
                {
                    File.Move(temp, path);
                }
            }
            finally
            {
                // After a successful move or replace the temp name no longer exists, so this only
                // removes leftovers from a failed write or swap.
                if (File.Exists(temp)) File.Delete(temp);
            }
        }

        private static byte[] Encode(long worldId, ExplorationMap map)
        {
            byte[] payload = map.CopyBytes();
            using (var memory = new MemoryStream(HeaderBytes + payload.Length + HashBytes))
            {
                using (var writer = new BinaryWriter(memory, System.Text.Encoding.UTF8, true))
                {
                    writer.Write(Magic);
                    writer.Write(FormatVersion);
                    writer.Write(worldId);
                    writer.Write(map.Width);
                    writer.Write(map.Height);
                    writer.Write(payload.Length);
                    writer.Write(payload);
                    writer.Flush();
                }
                using (var sha = SHA256.Create())
                {
                    // GetBuffer avoids a copy, but the underlying array can be longer than the
                    // data written, so the hash is bounded by Length.
                    byte[] hash = sha.ComputeHash(memory.GetBuffer(), 0, (int)memory.Length);
                    memory.Write(hash, 0, hash.Length);
                }
                return memory.ToArray();
            }
        }

        private static bool TryRead(string path, long worldId, int width, int height,
            out ExplorationMap map, out string error)
        {
            map = null;
            error = null;
            try
            {
                if (!File.Exists(path)) return false;
                // One bit per cell rounded up to whole bytes, e.g. 10×10 = 100 bits gives
                // (100+7)/8 = 13 bytes. checked makes an oversized product throw rather than wrap.
                int expectedPayload = checked(width * height + 7) / 8;
                byte[] data;
                using (var input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    // Checking the exact total length first bounds the allocation below to the
                    // size this map needs.
                    if (input.Length != HeaderBytes + expectedPayload + HashBytes)
                        throw new InvalidDataException("Snapshot length or map dimensions do not match.");
                    data = new byte[(int)input.Length];
                    int offset = 0;
                    while (offset < data.Length)
                    {
                        int read = input.Read(data, offset, data.Length - offset);
                        if (read == 0) throw new EndOfStreamException("Snapshot was truncated.");
                        offset += read;
                    }
                }

                using (var sha = SHA256.Create())
                {
                    byte[] actual = sha.ComputeHash(data, 0, data.Length - HashBytes);
                    // OR-ing every byte's XOR compares the whole digest without stopping at the
                    // first mismatch.
                    int difference = 0;
                    for (int i = 0; i < HashBytes; i++)
                        difference |= actual[i] ^ data[data.Length - HashBytes + i];
                    if (difference != 0) throw new InvalidDataException("Snapshot checksum does not match.");
                }

                // Header fields are parsed only after the checksum has passed, so each rejection
                // below is a real mismatch and not damaged bytes.
                using (var reader = new BinaryReader(new MemoryStream(data, false), System.Text.Encoding.UTF8, false))
                {
                    for (int i = 0; i < Magic.Length; i++)
                        if (reader.ReadByte() != Magic[i]) throw new InvalidDataException("Unknown snapshot signature.");
                    if (reader.ReadInt32() != FormatVersion) throw new InvalidDataException("Unsupported snapshot version.");
                    if (reader.ReadInt64() != worldId) throw new InvalidDataException("Snapshot belongs to a different world.");
                    if (reader.ReadInt32() != width || reader.ReadInt32() != height)
                        throw new InvalidDataException("Snapshot map dimensions do not match.");
                    int payloadLength = reader.ReadInt32();
                    if (payloadLength != expectedPayload) throw new InvalidDataException("Snapshot bitmap length does not match.");
                    byte[] payload = reader.ReadBytes(payloadLength);
                    map = ExplorationMap.FromBytes(width, height, payload);
                }
                return true;
            }
            catch (Exception ex) when (ex is InvalidDataException || ex is IOException ||
                                       ex is UnauthorizedAccessException || ex is ArgumentException)
            {
                // Prefixing the file name lets Load's combined message tell a primary failure from
                // a backup failure.
                error = Path.GetFileName(path) + ": " + ex.Message;
                return false;
            }
        }
    }

    /// <summary>
    /// Empty covers both "no snapshot existed" and "every snapshot failed"; the load result's
    /// message is what tells them apart.
    /// </summary>
    public enum ExplorationLoadSource
    {
        Empty,
        Primary,
        Backup
    }
}
