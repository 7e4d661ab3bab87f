/*
 * Keeps a per-world board of shared map pins that several owners can add, edit and delete under
 * optimistic revision checks, and stores it as a checksummed binary snapshot with a backup.
 * SharedPinBoard holds pins by id and gives each owner a color index in first-seen order. Each pin
 * change and each new owner takes the next value of one board-wide revision counter, and pins
 * carry that value, so ChangesAfter can return what changed since a revision a client last saw.
 * Deleted pins stay as flagged records, so deletions still travel through ChangesAfter. Restore
 * checks loaded snapshots against the same SharedPinRules limits that edits must meet.
 * SharedPinStore writes through a temporary file and keeps the previous verified snapshot as .bak.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Rallevik.Core
{
    public sealed class SharedPin
    {
        /// <summary>
        /// Revision is the board revision at this pin's last change, and it is the value an edit
        /// must quote as ExpectedRevision.
        /// </summary>
        public long Id, OwnerId, Revision;
        public string Name = "", OwnerName = "";
        public int Type, ColorIndex; public float X, Y, Z; public bool Checked, Deleted;
        /// <summary>
        /// A shallow copy is enough because every field is a value type or an immutable string.
        /// </summary>
        public SharedPin Clone() { return (SharedPin)MemberwiseClone(); }
    }

    public sealed class PinEdit
    {
        /// <summary>
        /// An ExpectedRevision of 0 requests a new pin; any other value must equal the pin's
        /// current revision.
        /// </summary>
        public long Id, ExpectedRevision; public string Name = ""; public int Type;
        public float X, Y, Z; public bool Checked, Deleted;
    }

    public static class SharedPinRules
    {
        public const int MaximumRecords = 4096, MaximumOwners = 4096, MaximumBatch = 32;
        public static bool ValidType(int type) { return type==0 || type==1 || type==2 || type==3 || type==4
            || type==6 || type==9 || type==14 || type==15 || type==16; }
        /// <summary>
        /// Rejects NaN, infinities, and magnitudes above 100000.
        /// </summary>
        public static bool ValidCoordinate(float value) { return !float.IsNaN(value) && !float.IsInfinity(value) && Math.Abs(value) <= 100000F; }
        /// <summary>
        /// Drops control characters, surrogate halves (so characters outside the Basic Multilingual
        /// Plane vanish entirely), and '&lt;', '&gt;' and '$'. It keeps at most 48 characters and
        /// trims afterwards, so "  a&lt;b&gt;$ " becomes "ab". Running it on its own output changes
        /// nothing, which is why ValidRecord and ReadName treat a name as valid exactly when
        /// cleaning leaves it unchanged.
        /// </summary>
        public static string CleanName(string value)
        {
            var builder = new StringBuilder(48); string source = value ?? "";
            for (int i = 0; i < source.Length; i++) { char ch = source[i]; if (builder.Length == 48) break; if (!char.IsControl(ch) && !char.IsSurrogate(ch) && ch!='<' && ch!='>' && ch!='$') builder.Append(ch); }
            return builder.ToString().Trim();
        }
        /// <summary>
        /// The name is not checked here because TryApply cleans it when the edit is applied.
        /// </summary>
        public static bool ValidEdit(PinEdit edit)
        {
            return edit != null && edit.Id > 0 && edit.ExpectedRevision >= 0 && ValidType(edit.Type)
                && ValidCoordinate(edit.X) && ValidCoordinate(edit.Y) && ValidCoordinate(edit.Z);
        }
        public static bool ValidRecord(SharedPin pin)
        {
            return pin != null && pin.Id > 0 && pin.OwnerId != 0 && pin.Revision > 0 && pin.ColorIndex >= 0
                && pin.ColorIndex < MaximumOwners && ValidType(pin.Type) && ValidCoordinate(pin.X)
                && ValidCoordinate(pin.Y) && ValidCoordinate(pin.Z) && pin.Name == CleanName(pin.Name)
                && pin.OwnerName == CleanName(pin.OwnerName);
        }
    }

    public sealed class SharedPinBoard
    {
        private readonly Dictionary<long, SharedPin> _records = new Dictionary<long, SharedPin>();
        /// <summary>
        /// Maps an owner id to its color index; the indexes are always 0 through n-1 with no gaps.
        /// </summary>
        private readonly Dictionary<long, int> _colors = new Dictionary<long, int>();
        public long Revision { get; private set; }
        /// <summary>
        /// Counts pins that are not flagged Deleted.
        /// </summary>
        public int Count { get; private set; }
        public IReadOnlyCollection<SharedPin> Records
        {
            // Includes deleted pins and returns clones, so callers cannot change the board's
            // records.
            get { return new ReadOnlyCollection<SharedPin>(new List<SharedPin>(System.Linq.Enumerable.Select(_records.Values, pin => pin.Clone()))); }
        }
        /// <summary>
        /// An unseen owner gets the next index, so owners A then B receive 0 and 1. Registering an
        /// owner also raises Revision.
        /// </summary>
        public int GetColorIndex(long ownerId)
        {
            if (ownerId == 0) throw new ArgumentOutOfRangeException("ownerId");
            int color;
            if (_colors.TryGetValue(ownerId, out color)) return color;
            if (_colors.Count >= SharedPinRules.MaximumOwners || Revision == long.MaxValue) throw new InvalidOperationException("The shared pin owner limit has been reached.");
            color = _colors.Count; _colors.Add(ownerId, color); Revision++; return color;
        }
        public bool TryApply(PinEdit edit, long ownerId, string ownerName, out SharedPin current)
        {
            current = null; if (edit == null) return false;
            // The current pin is captured before validation, so a rejected edit still hands the
            // caller the board's version to reconcile against, or null for an unknown id.
            SharedPin existing; _records.TryGetValue(edit.Id, out existing); current = existing?.Clone();
            // Refusing at long.MaxValue keeps the revision counter from overflowing.
            if (ownerId == 0 || !SharedPinRules.ValidEdit(edit) || Revision == long.MaxValue) return false;
            if (existing == null)
            {
                // A new pin needs ExpectedRevision 0, must not be a delete, and needs room under
                // the record limit. A new owner also needs owner room and two revision steps, one
                // for registration and one for the pin. Checking this first means GetColorIndex
                // cannot throw below.
                if (edit.ExpectedRevision != 0 || edit.Deleted || _records.Count >= SharedPinRules.MaximumRecords
                    || (!_colors.ContainsKey(ownerId) && (_colors.Count >= SharedPinRules.MaximumOwners || Revision>=long.MaxValue-1)))
                    return false;
                int color = GetColorIndex(ownerId);
                var pin = new SharedPin { Id=edit.Id, OwnerId=ownerId, OwnerName=SharedPinRules.CleanName(ownerName), ColorIndex=color };
                // With a board at revision 5 and a new owner, the owner takes 6 and the pin takes
                // 7.
                CopyEdit(edit, pin); pin.Revision = ++Revision; _records.Add(pin.Id, pin); Count++; current = pin.Clone(); return true;
            }
            // A deleted pin cannot be revived or edited, and an edit quoting an old revision loses
            // to whatever changed the pin since.
            if (existing.Deleted || edit.ExpectedRevision != existing.Revision) return false;
            // A delete only sets the flag and lowers Count; the other fields stay as they were.
            if (edit.Deleted) { existing.Deleted=true; Count--; }
            else
            {
                string name=SharedPinRules.CleanName(edit.Name);
                // An edit identical to the stored pin succeeds without a new revision, so a resent
                // edit is not broadcast again.
                if (existing.Name==name && existing.Type==edit.Type && existing.X==edit.X && existing.Y==edit.Y
                    && existing.Z==edit.Z && existing.Checked==edit.Checked) return true;
                CopyEdit(edit, existing);
            }
            existing.Revision=++Revision; current=existing.Clone(); return true;
        }
        /// <summary>
        /// Returns pins whose revision is above the given one, in ascending revision order, capped
        /// at maximum. Pin revisions are unique, so paging with the last returned revision neither
        /// skips nor repeats a pin. Owner registrations leave gaps; with pins at 2, 5 and 9,
        /// ChangesAfter(2) returns 5 then 9.
        /// </summary>
        public IReadOnlyList<SharedPin> ChangesAfter(long revision, int maximum = SharedPinRules.MaximumBatch)
        {
            if (revision < 0) throw new ArgumentOutOfRangeException("revision");
            if (maximum < 1 || maximum > SharedPinRules.MaximumBatch) throw new ArgumentOutOfRangeException("maximum");
            return new ReadOnlyCollection<SharedPin>(new List<SharedPin>(System.Linq.Enumerable.Select(
                System.Linq.Enumerable.Take(System.Linq.Enumerable.OrderBy(System.Linq.Enumerable.Where(_records.Values,
                    pin => pin.Revision > revision), pin => pin.Revision), maximum), pin => pin.Clone())));
        }
        /// <summary>
        /// A deep copy: the pins are cloned, so changes to either board do not reach the other.
        /// </summary>
        public SharedPinBoard Clone()
        {
            var result = new SharedPinBoard { Revision=Revision, Count=Count };
            foreach (KeyValuePair<long,int> pair in _colors) result._colors.Add(pair.Key,pair.Value);
            foreach (KeyValuePair<long,SharedPin> pair in _records) result._records.Add(pair.Key,pair.Value.Clone());
            return result;
        }
        internal IEnumerable<KeyValuePair<long,int>> Colors { get { return _colors; } }
        /// <summary>
        /// Rebuilds a board from loaded data and throws ArgumentException on anything an edit
        /// sequence could not have produced.
        /// </summary>
        internal static SharedPinBoard Restore(long revision, IEnumerable<KeyValuePair<long,int>> colors, IEnumerable<SharedPin> records)
        {
            if (revision < 0) throw new ArgumentException("Invalid board revision.");
            var result = new SharedPinBoard { Revision=revision };
            var usedColors = new HashSet<int>(); foreach (KeyValuePair<long,int> pair in colors)
            {
                if (result._colors.Count>=SharedPinRules.MaximumOwners || pair.Key==0 || pair.Value<0
                    || pair.Value>=SharedPinRules.MaximumOwners || result._colors.ContainsKey(pair.Key)
                    || !usedColors.Add(pair.Value)) throw new ArgumentException("Invalid owner color assignment.");
                result._colors.Add(pair.Key,pair.Value);
            }
            // With distinct values, requiring every value below the count means the indexes are
            // exactly 0..n-1; {0, 2} fails because 1 is missing.
            for (int i=0;i<usedColors.Count;i++) if (!usedColors.Contains(i)) throw new ArgumentException("Non-consecutive owner colors.");
            var revisions = new HashSet<long>();
            foreach (SharedPin source in records)
            {
                int color;
                // Pin revisions must be unique and no later than the board revision. Each pin's
                // owner must be registered with the same color the pin carries.
                if (result._records.Count>=SharedPinRules.MaximumRecords || !SharedPinRules.ValidRecord(source)
                    || source.Revision>revision || result._records.ContainsKey(source.Id) || !revisions.Add(source.Revision)
                    || !result._colors.TryGetValue(source.OwnerId, out color) || color!=source.ColorIndex)
                    throw new ArgumentException("Invalid shared pin record.");
                result._records.Add(source.Id,source.Clone()); if(!source.Deleted) result.Count++;
            }
            // Each owner and each pin took at least one revision, so 2 owners and 3 pins need a
            // board revision of at least 5.
            if (revision < result._colors.Count + result._records.Count) throw new ArgumentException("Board revision precedes its state.");
            return result;
        }
        private static void CopyEdit(PinEdit edit, SharedPin pin)
        {
            pin.Name=SharedPinRules.CleanName(edit.Name); pin.Type=edit.Type; pin.X=edit.X; pin.Y=edit.Y;
            pin.Z=edit.Z; pin.Checked=edit.Checked;
        }
    }

    public sealed class SharedPinLoadResult
    {
        internal SharedPinLoadResult(SharedPinBoard board, ExplorationLoadSource source, string warning)
        { Board=board; Source=source; Warning=warning; }
        public SharedPinBoard Board { get; private set; }
        public ExplorationLoadSource Source { get; private set; }
        public bool RecoveredFromBackup { get { return Source==ExplorationLoadSource.Backup; } }
        public string Warning { get; private set; }
    }

    public sealed class SharedPinStore
    {
        private static readonly byte[] Magic = Encoding.ASCII.GetBytes("RBPINS01");
        /// <summary>
        /// No byte-order mark is written, and invalid UTF-8 throws on decode, which TryRead reports
        /// as a failed read.
        /// </summary>
        private static readonly UTF8Encoding Utf8 = new UTF8Encoding(false,true);
        /// <summary>
        /// A 2 MiB cap on snapshot size, checked before the file is read into memory.
        /// </summary>
        private const int FormatVersion=1, MaximumBytes=2097152;
        private readonly string _directory;
        public SharedPinStore(string directory)
        {
            if (string.IsNullOrWhiteSpace(directory)) throw new ArgumentException("A save directory is required.","directory");
            _directory=Path.GetFullPath(directory);
        }
        /// <summary>
        /// The world id becomes 16 uppercase hex digits, so 255 maps to
        /// world-00000000000000FF.rbpins.
        /// </summary>
        public string GetPath(long worldId) { return Path.Combine(_directory,"world-"+worldId.ToString("X16",System.Globalization.CultureInfo.InvariantCulture)+".rbpins"); }
        /// <summary>
        /// Tries the primary snapshot, then the backup, then falls back to an empty board. TryRead
        /// leaves the error null for a missing file, so the empty result carries a warning only
        /// when a file existed but failed to load.
        /// </summary>
        public SharedPinLoadResult Load(long worldId)
        {
            string primary=GetPath(worldId); SharedPinBoard restored; string primaryError, backupError;
            if(TryRead(primary,worldId,out restored,out primaryError)) return new SharedPinLoadResult(restored,ExplorationLoadSource.Primary,null);
            if(TryRead(primary+".bak",worldId,out restored,out backupError)) return new SharedPinLoadResult(restored,ExplorationLoadSource.Backup,"Recovered shared pins from backup. "+(primaryError ?? "Primary snapshot was missing."));
            return new SharedPinLoadResult(new SharedPinBoard(),ExplorationLoadSource.Empty,primaryError==null && backupError==null?null:"Shared pin storage could not be loaded; existing files must be preserved. "+primaryError+" "+backupError);
        }
        /// <summary>
        /// Before replacing anything, at least one existing snapshot must verify; otherwise
        /// unreadable files are kept rather than overwritten.
        /// </summary>
        public void Save(long worldId, SharedPinBoard board)
        {
            if(board==null) throw new ArgumentNullException("board"); Directory.CreateDirectory(_directory);
            string path=GetPath(worldId),backup=path+".bak"; bool hadPrimary=File.Exists(path), hadBackup=File.Exists(backup);
            SharedPinBoard existing; string primaryError,backupError;
            bool primaryVerified=TryRead(path,worldId,out existing,out primaryError);
            if(!primaryVerified && (hadPrimary||hadBackup) && !TryRead(backup,worldId,out existing,out backupError))
                throw new InvalidDataException("Existing shared pin snapshots cannot be verified; refusing to overwrite them.");
            // A unique temporary name keeps concurrent or leftover writes from colliding, and
            // CreateNew refuses to reuse an existing file.
            byte[] data=Encode(worldId,board); string temporary=path+"."+Guid.NewGuid().ToString("N")+".tmp";
            try
            {
                // The data is flushed to disk before the swap, so the primary is never replaced by
                // a partly written file.
                using(FileStream output=new FileStream(temporary,FileMode.CreateNew,FileAccess.Write,FileShare.None)) { output.Write(data,0,data.Length); output.Flush(true); }
                // The old primary becomes the backup only if it verified; otherwise the backup
                // that was verified above is kept as it is.
                if(hadPrimary) File.Replace(temporary,path,primaryVerified?backup:null,true);
                else File.Move(temporary,path);
            }
            finally { if(File.Exists(temporary)) File.Delete(temporary); }
        }
        /// <summary>
        /// The layout is magic, version, world id and board revision, then the owner pairs sorted
        /// by color and the records sorted by id, then a SHA-256 of every preceding byte. The
        /// sorting makes the same board always encode to the same bytes.
        /// </summary>
        private static byte[] Encode(long worldId, SharedPinBoard board)
        {
            using(var memory=new MemoryStream()) { using(var output=new BinaryWriter(memory,Utf8,true))
            {
                output.Write(Magic); output.Write(FormatVersion); output.Write(worldId); output.Write(board.Revision);
                var colors=System.Linq.Enumerable.ToArray(System.Linq.Enumerable.OrderBy(board.Colors,pair=>pair.Value));
                output.Write(colors.Length);
                foreach(KeyValuePair<long,int> pair in colors){output.Write(pair.Key);output.Write(pair.Value);}
                var records=System.Linq.Enumerable.ToArray(System.Linq.Enumerable.OrderBy(board.Records,pin=>pin.Id));
                output.Write(records.Length);
                foreach(SharedPin pin in records)
                {
                    output.Write(pin.Id);output.Write(pin.OwnerId);output.Write(pin.Revision);output.Write(pin.Type);
                    output.Write(pin.ColorIndex);WriteName(output,pin.Name);WriteName(output,pin.OwnerName);
                    output.Write(pin.X);output.Write(pin.Y);output.Write(pin.Z);output.Write(pin.Checked);output.Write(pin.Deleted);
                }
                output.Flush();
            } using(var hash=SHA256.Create()) { byte[] digest=hash.ComputeHash(memory.GetBuffer(),0,(int)memory.Length);memory.Write(digest,0,digest.Length);} return memory.ToArray(); }
        }
        private static void WriteName(BinaryWriter writer,string value)
        {
            byte[] bytes=Utf8.GetBytes(value);
            // A clean name is at most 48 characters, each at most 3 UTF-8 bytes, so the length
            // fits the ushort and the 144-byte read limit.
            writer.Write((ushort)bytes.Length);writer.Write(bytes);
        }
        private static string ReadName(BinaryReader reader)
        {
            int length=reader.ReadUInt16(); if(length>144) throw new InvalidDataException("Pin name exceeds its limit.");
            byte[] bytes=reader.ReadBytes(length); if(bytes.Length!=length) throw new EndOfStreamException();
            string value=Utf8.GetString(bytes); if(value!=SharedPinRules.CleanName(value)) throw new InvalidDataException("Invalid pin name.");
            return value;
        }
        /// <summary>
        /// Only 0 and 1 are accepted, which are the two values BinaryWriter writes for a bool.
        /// </summary>
        private static bool ReadBool(BinaryReader reader) { byte value=reader.ReadByte(); if(value>1) throw new InvalidDataException("Invalid boolean."); return value==1; }
        /// <summary>
        /// Returns false with a null error for a missing file and false with a file-prefixed
        /// message for a malformed one. Exception types other than those in the filter propagate.
        /// </summary>
        private static bool TryRead(string path,long worldId,out SharedPinBoard board,out string error)
        {
            board=null;error=null;
            try
            {
                if(!File.Exists(path)) return false;
                byte[] blob; using(var input=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read))
                { if(input.Length<68 || input.Length>MaximumBytes) throw new InvalidDataException("Invalid pin snapshot length.");
                    // Read may return fewer bytes than asked, so it loops until the buffer is
                    // full.
                    blob=new byte[(int)input.Length];int offset=0;while(offset<blob.Length){int n=input.Read(blob,offset,blob.Length-offset);if(n==0)throw new EndOfStreamException();offset+=n;} }
                // The digest covers everything but its own last 32 bytes. All 32 bytes are
                // compared before deciding, without stopping at the first difference.
                using(var hash=SHA256.Create()) { byte[] digest=hash.ComputeHash(blob,0,blob.Length-32);int diff=0;for(int i=0;i<32;i++) diff|=digest[i]^blob[blob.Length-32+i];if(diff!=0) throw new InvalidDataException("Pin snapshot checksum does not match."); }
                // The reader sees only the body, so the position check below ends exactly where
                // the digest starts.
                using(var reader=new BinaryReader(new MemoryStream(blob,0,blob.Length-32,false),Utf8,false))
                {
                    foreach(byte expected in Magic) if(reader.ReadByte()!=expected) throw new InvalidDataException("Unknown pin snapshot signature.");
                    if(reader.ReadInt32()!=FormatVersion) throw new InvalidDataException("Unsupported pin snapshot version.");
                    if(reader.ReadInt64()!=worldId) throw new InvalidDataException("Pin snapshot belongs to another world.");
                    long revision=reader.ReadInt64();int colorCount=reader.ReadInt32();if(colorCount<0||colorCount>SharedPinRules.MaximumOwners)throw new InvalidDataException("Invalid pin owner count.");
                    var colors=new List<KeyValuePair<long,int>>(colorCount);for(int i=0;i<colorCount;i++)colors.Add(new KeyValuePair<long,int>(reader.ReadInt64(),reader.ReadInt32()));
                    int count=reader.ReadInt32();if(count<0||count>SharedPinRules.MaximumRecords)throw new InvalidDataException("Invalid pin count.");
                    var records=new List<SharedPin>(count);
                    for(int i=0;i<count;i++)records.Add(new SharedPin{Id=reader.ReadInt64(),OwnerId=reader.ReadInt64(),Revision=reader.ReadInt64(),Type=reader.ReadInt32(),ColorIndex=reader.ReadInt32(),Name=ReadName(reader),OwnerName=ReadName(reader),X=reader.ReadSingle(),Y=reader.ReadSingle(),Z=reader.ReadSingle(),Checked=ReadBool(reader),Deleted=ReadBool(reader)});
                    // Extra bytes between the last record and the digest are rejected, even though
                    // the checksum matched.
                    if(reader.BaseStream.Position!=reader.BaseStream.Length) throw new InvalidDataException("Trailing pin snapshot data.");
                    board=SharedPinBoard.Restore(revision,colors,records);
                }
                return true;
            }
            catch(Exception ex) when(ex is InvalidDataException||ex is IOException||ex is UnauthorizedAccessException||ex is ArgumentException) { error=Path.GetFileName(path)+": "+ex.Message;return false; }
        }
    }
}
